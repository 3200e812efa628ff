/*
 * Code-behind for the main window. The constructor sets things up in a fixed order.
 * InitialiseDbComboboxValues runs before InitializeComponent and creates the per-user `settings`,
 * picks the active database and sets the static connection fields. Later steps (LoadSettings,
 * FillVolumes, the peek tree and TreeItemDelete) read that `settings` object. After the XAML
 * loads, the constructor restores the window geometry, hides optional controls, binds the grids to
 * their DataTables, lists drives and WASAPI output devices, registers which control properties get
 * persisted, fills the peek tree and runs the activation check, updating the splash label as it
 * goes. The slider handlers pass their values to the one shared `_SoundPlayer` and echo a readout
 * into `lblTimeDisplay`. The import menu hands the chosen folder to a BackgroundWorker, and
 * substPath rewrites path prefixes using the settings.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows;
using System.Data;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Windows.Input;
using System.Windows.Data;
using System.Windows.Interop;
using Un4seen.Bass;
using Un4seen.BassWasapi;
using ElveZo.Configuration;


namespace ElveZo
{
    /// <summary>
    /// Interaction logic for WindowMain.xaml
    /// </summary>
	public partial class WindowMain : System.Windows.Window, System.Windows.Forms.IWin32Window
    {
        /// <summary>
        /// Lets WinForms dialogs take this WPF window as their owner. WindowInteropHelper must be
        /// used on the window's own thread, so the lookup is marshalled through the dispatcher of
        /// `self`, which the constructor sets. Dispatcher.Invoke is synchronous, so the captured
        /// local is filled before the getter returns. Until the window has a native source, the
        /// result stays IntPtr.Zero.
        /// </summary>
        public IntPtr Handle 
        { 
            get
            {
                IntPtr mainWindowPtr = IntPtr.Zero;
                self.Dispatcher.Invoke(new Action(() =>{
                    WindowInteropHelper mainWindow = new WindowInteropHelper(this);                   
                    mainWindowPtr = mainWindow.Handle;
                }));
                return mainWindowPtr;
            }
        }

        private string _LogSource = System.Windows.Forms.Application.ProductName;
        public DataTable _SoundDataTable = new DataTable();       
        private Dictionary<int, PlaybackRegion> _SoundTimes = new Dictionary<int, PlaybackRegion>();
        /// <summary>
        /// This single player instance is shared: the volume, pan, pitch and buffer sliders write
        /// to it, and the constructor registers it with the spectrum analyzer.
        /// </summary>
        public SoundPlayer _SoundPlayer = new SoundPlayer();
        private bool bPitch = true;
        private bool IsPro = true;

        public string sChunkList = "";
        private string sOutpuDir = "";

        bool bInit = true;
        bool bFill = true;

        public DatabaseController_New dbc = new DatabaseController_New();
        private DataTable detailsTable = new DataTable();

        private string sFileWithoutRegionName = "";

        private string sExecutableFileName = "";

        // Splash screen file which will display on startup of application.
        WindowSplashScreen splash = new WindowSplashScreen();

        public string importedFileIds = "";

        /// <summary>
        /// The constructor hands this handler the tree control and the settings before any Build
        /// call, and passes it to TreeItemDelete.
        /// </summary>
        private PeekTreeHandler ptH = new PeekTreeHandler();

        /// <summary>
        /// File name with full path.
        /// </summary>
        String _fileName = String.Empty;

        // The default interval in milliseconds to check for the waveform zoom view length. 
        int _updateInterval = 15;

        int _zoomStart = -1;
        int _zoomEnd = -1;

        long _zoomStartBytes = -1;
        long _zoomEndBytes = -1;
        long _rangeStart = -1;
        long _rangeEnd = -1;

        /// <summary>
        /// A field initializer runs on the thread that constructs the window, so this captures that
        /// thread's dispatcher.
        /// </summary>
        System.Windows.Threading.Dispatcher _mainDispatcher =
  System.Windows.Threading.Dispatcher.CurrentDispatcher;

        public string strShowFolderContent { get; set; }
        public bool bShowAllHiddenRecords { get; set; }

        /// <summary>
        /// Writes a minimal XML configuration whose appSettings section holds one add entry, so
        /// that ReadSettings has a well-formed file to parse. The StreamWriter overwrites any
        /// existing file, which is why the caller invokes this only when the file is absent. A
        /// write failure is only logged, so the caller then goes on to read a file that may not
        /// exist.
        /// </summary>
        private static void CreateSettings(string sPath)
        {
            try
            {
                using (System.IO.StreamWriter sw = new System.IO.StreamWriter(sPath))
                {
                    // The using block disposes the writer, so the file is flushed and closed even
                    // if a later WriteLine throws.
                    sw.WriteLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
                    sw.WriteLine("<configuration>");

                    sw.WriteLine("\t<appSettings>"); // <appSettings>
                    sw.WriteLine("<add key=\"dummy\" value=\"\" />");
                    sw.WriteLine("\t</appSettings>"); // </appSettings>
                    sw.WriteLine("</configuration>");
                }                
            }
            catch (Exception e)
            {
                Utils.LogWrite(LogEventType.Error , "Error creation settings");
                Utils.LogWrite(LogEventType.Error , e.Message);
            }
        }

        /// <summary>
        /// Registers the four details-grid context-menu commands on the given window, each with its
        /// own Executed and CanExecute handler. Commands routed up from the grid's menu then find a
        /// binding on the window. Calling this twice on the same window adds duplicate bindings.
        /// </summary>
        public static void BindCommandsToWindow(System.Windows.Window window)
        {
            window.CommandBindings.Add(new CommandBinding(DetailsGridContextMenuCommands.RemoveEntitiesWith, DetailsGridContextMenuCommands.RemoveEntitiesWith_Executed, DetailsGridContextMenuCommands.RemoveEntitiesWith_CanExecute));
            window.CommandBindings.Add(new CommandBinding(DetailsGridContextMenuCommands.HideEntitiesWith, DetailsGridContextMenuCommands.HideEntitiesWith_Executed, DetailsGridContextMenuCommands.HideEntitiesWith_CanExecute));
            window.CommandBindings.Add(new CommandBinding(DetailsGridContextMenuCommands.ShowEntitiesWith, DetailsGridContextMenuCommands.ShowEntitiesWith_Executed, DetailsGridContextMenuCommands.ShowEntitiesWith_CanExecute));
            window.CommandBindings.Add(new CommandBinding(DetailsGridContextMenuCommands.SearchEntitiesWith, DetailsGridContextMenuCommands.SearchEntitiesWith_Executed, DetailsGridContextMenuCommands.SearchEntitiesWith_CanExecute));
        }

        public bool bDrawWaveForm
        {
            get;
            set;
        }

        private float WFGain = 1;
        public bool bDrawWaveFormFinish { get; set; }

        private List<int> zoomList = new List<int>();

        private double mrkEndTime = -1;


        /// <summary>
        /// The order of steps matters. InitialiseDbComboboxValues must come first because it
        /// creates `settings` and may close the splash, show the missing-database dialog or request
        /// shutdown. InitializeComponent must come before any access to named XAML controls.
        /// </summary>
        public WindowMain()
        {
            // Displaying Splash Screen

            if (IsV4)
            {
          
                // The splash screen is shown only when IsV4 is true, but its status label is still
                // updated in every case.
                splash.Show();
                splash.Topmost = true;

                //Update Splash window status 
                splash.lblStatus.Content = "Initializing: ...";
                
            }

            //Populating Database Combobox values with database name and its path
            InitialiseDbComboboxValues();            
            
            // Saved window geometry and state are applied right after the XAML loads, before any
            // control is hidden or filled.
            InitializeComponent();

            //Setting window position, size and state.
            UserPreferences u = new UserPreferences();
            this.Height = u.WindowHeight;
            this.Width = u.WindowWidth;
            this.Top = u.WindowTop;
            this.Left = u.WindowLeft;
            this.WindowState = u.WindowState;            
                   
            lRegisteredUsers = new List<UserItem>();
            
            // `self` must be set before the Handle getter or TreeItemDelete.wmMain is used,
            // because both read it.
            self = this;

            bShowAllHiddenRecords = false;
            strShowFolderContent = "";

            dgdBrowser.AutoGeneratingColumn += new EventHandler<Microsoft.Windows.Controls.DataGridAutoGeneratingColumnEventArgs>(dbdBrowser_AutoGeneratingColumn);

            dataGridResults.Visibility = Visibility.Hidden;

            splash.lblStatus.Content = "Initializing: Loading Automatic Updater";
           
            // LoadSettings is skipped while the updater is closing the application to install an
            // update.
            if (automaticUpdater.ClosingForInstall == false)
            {            
                LoadSettings();            
            }
          
            automaticUpdater.MenuItem = mnuCheckForUpdates;            

            // This is a class handler, so it catches access-key presses for every UIElement type,
            // not just this window's. A new handler is registered each time a WindowMain is
            // constructed.
            EventManager.RegisterClassHandler(typeof(UIElement), AccessKeyManager.AccessKeyPressedEvent, new AccessKeyPressedEventHandler(OnAccessKeyPressed));

            splash.lblStatus.Content = "Initializing: Hiding Controls";

            grdImport.Visibility = Visibility.Hidden;
            grdCommandBar.Visibility = Visibility.Hidden;
            grdTransport.Opacity = 0.4;
            lblMarker.Visibility = Visibility.Hidden;
            grdPeekTree.Visibility = Visibility.Hidden;
            lbThesaurus.Visibility = Visibility.Hidden;
            lblTimeDisplay.Content = "00:00.00";

            selectionRange.Visibility = Visibility.Hidden;
            mrkPlayHead.Visibility = Visibility.Hidden;
            mrkStart.Visibility = Visibility.Hidden;
            mrkEnd.Visibility = Visibility.Hidden;
            mrkIn.Visibility = Visibility.Hidden;
            mrkOut.Visibility = Visibility.Hidden;
            mrkSync.Visibility = Visibility.Hidden;
            mrkInYellow.Visibility = Visibility.Hidden;
            mrkOutYellow.Visibility = Visibility.Hidden;

            bradavanSearch3.Visibility = Visibility.Hidden;
            bradavanSearch4.Visibility = Visibility.Hidden;

            expLeft.Visibility = Visibility.Hidden;

            automaticUpdater.Visibility = Visibility.Hidden;

            btnBack.Visibility = Visibility.Hidden;

            mnuLocalCache.Opacity = 0.2;
            cmbLocalCache.Opacity = 0.2;

            lblPrePostWarning.Visibility = Visibility.Hidden;

            grdDriveMapping.Visibility = Visibility.Hidden;
            btnReWire.Visibility = Visibility.Hidden;
            lbSuggestion.Visibility = Visibility.Hidden;

            chkThesaurus.Visibility = Visibility.Hidden;

            // When IsPro is false, the process tab, the server controls and the server checkbox
            // are hidden. The checkbox is also unchecked, and the right tab strip is narrowed to
            // 105 to fit the remaining tabs.
            if (IsPro == false) // Hiding Process tabs
            {
                grdProcess.Visibility = Visibility.Hidden;
                tabProcess.Visibility = Visibility.Hidden;
                rctRightTabs.Width = 105;
                lblServer.Visibility = Visibility.Hidden;
                rctServer.Visibility = Visibility.Hidden;
                chkServerEnable.Visibility = Visibility.Hidden;
                chkServerEnable.IsChecked = false;
                grdServer.Visibility = Visibility.Hidden;
                btnReWire.Visibility = Visibility.Hidden;
            }

            // When IsV4 is false, the spot checkboxes are hidden and the database-management menu
            // items are collapsed, so they take no space in the menu.
            if (IsV4 == false)// Hiding controls for V4(Version 3.7) in v3
            {
                chkSpotInLine.Visibility = Visibility.Hidden;
                chkSpotWithHandles.Visibility = Visibility.Hidden;
                mnuDimPlayedRecords.Visibility = Visibility.Collapsed;
                mnuDeleteCurrentDatabase.Visibility = Visibility.Collapsed;
                mnuClearDatabaseRecords.Visibility = Visibility.Collapsed;
                mnuRenameCurrentDatabase.Visibility = Visibility.Collapsed;

                mnuSaveCurrentDatabaseAs.Visibility = Visibility.Collapsed;
            }        

            //Check for onscreen keyboard
            splash.lblStatus.Content = "Initializing: Checking for onscreen keyboard ...";
            CheckForOnScreenKeyboard();

            //Getting version of ElveZo from Assembly version 3.0.*
            Version ver = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;          
            String verStr = ver.ToString();
            lblBuildNumber.Content = "ElveZo Version 3.x   Build: " + verStr;                      

            // Registering the same player instance lets the analyzer read from whatever that
            // player is playing.
            spectrumAnalyzer.RegisterSoundPlayer(_SoundPlayer);


            splash.lblStatus.Content = "Initializing: Rehab init begin ...";

            // The import file table: every column holds a string except the last one, named "_",
            // which holds a Boolean.
            Files = new DataTable();
            Files.Columns.Add("FileName", typeof(String));
            Files.Columns.Add("Description", typeof(String));
            Files.Columns.Add("Length", typeof(String));
            Files.Columns.Add("Channels", typeof(String));
            Files.Columns.Add("Size", typeof(String));
            Files.Columns.Add("AXML", typeof(String));
            Files.Columns.Add("SaveName", typeof(String));
            Files.Columns.Add("SameName", typeof(String));
            Files.Columns.Add("Chunks", typeof(String));
            Files.Columns.Add("_", typeof(Boolean));

            taglistFiles = CreateTagListTable();           

            bradavanTaglist.DataContext = taglistFiles;

            //Populating Search results
            Binding binding = new Binding();
            // A Binding with no Path binds ItemsSource to the DataContext itself. The grid
            // therefore shows the rows of `_SoundDataTable`, whose columns CreateResultsColumns
            // builds just before.
            CreateResultsColumns();
            dataGridResults.DataContext = _SoundDataTable;
            dataGridResults.SetBinding(ItemsControl.ItemsSourceProperty, binding);

            //Populating Details Table
            Binding bindingDetails = new Binding();
            CreateDetailsColumns();
            dgdDetails.DataContext = detailsTable;
            dgdDetails.SetBinding(ItemsControl.ItemsSourceProperty, bindingDetails);
            // FindResource throws if the named style is not among the window or application
            // resources.
            dgdDetails.CellStyle = (Style)FindResource("DataGridCellStyleGreen");            

            splash.lblStatus.Content = "Initializing: Rehab init end ...";
            Utils.LogWrite(LogEventType.Information , System.Windows.Forms.Application.ProductName + " " + System.Windows.Forms.Application.ProductVersion + " started");
            // The {0:x} format writes the BASS version number in hexadecimal.
            Utils.LogWrite(LogEventType.Information , String.Format("Bass.BASS_GetVersion: {0:x}",Bass.BASS_GetVersion()));
            Utils.LogWrite(LogEventType.Information, String.Format("BASSVERSION: {0:x}", 0x204));
            
            splash.lblStatus.Content = "Initializing: Filling Volumes...";
            // FillVolumes reads the drive-mapping and cache-drive values from `settings`, so it
            // must run after InitialiseDbComboboxValues.
            FillVolumes();

            
            //FILL AUDIO DEVICES
            splash.lblStatus.Content = "Initializing: Populating Audio Devices...";
            BASS_WASAPI_DEVICEINFO info = new BASS_WASAPI_DEVICEINFO();
            // Indices are tried from 0 upward until BASS_WASAPI_GetDeviceInfo returns false. The
            // same info object is reused and overwritten on every call. Only enabled output
            // devices are listed, and DeviceID keeps the raw WASAPI index. For example, if device
            // 0 is an input and device 1 is an output, each combo gets one item whose DeviceID is
            // 1. The same item object goes into all three combos.
            for (int i = 0; BassWasapi.BASS_WASAPI_GetDeviceInfo(i, info); i++)
            {
                SoundPlayer.AudioDevice item = new SoundPlayer.AudioDevice();
                item.DeviceName = info.name;
                if (info.IsInput == false && info.IsEnabled)// if is a output device.
                {
                    item.DeviceID = i;
                    cmbAudio1.Items.Add(item);
                    cmbAudio2.Items.Add(item);
                    cmbAudio3.Items.Add(item);
                }
            }

            // Creating configuration settings path.
            string personal = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);

            // Builds the Documents folder path plus "Elvezo 3.x", with a trailing backslash so
            // that file names can be appended directly. The folder is created if it is missing.
            if (!personal.EndsWith("\\"))
                personal += "\\";

            personal = personal + "Elvezo 3.x";
            if (!personal.EndsWith("\\"))
                personal += "\\";

            if (!Directory.Exists(personal))
            {
                Directory.CreateDirectory(personal);
            }
                

            string logFilename = "Elvezo.log";
            // Path.GetFileName returns the bare literal unchanged, so the result is the folder
            // path followed by "Elvezo.log".
            logFilename = personal + Path.GetFileName(logFilename);

            string configFilename = "Elvezo.config";
            configFilename = personal + Path.GetFileName(configFilename);
            
            /*
             * Saving Settings according to user preferences.
             * The setting are saved in file with the username of current user 
             */

            windowSettings = new ElveZo.Configuration.WindowSettings(this);
            // The handler below may cancel persistence for each element before its value is
            // collected.
            windowSettings.CollectingSetting += new SettingCollectorCancelEventHandler(WindowSettingsCollectingSetting);

            // These four collectors persist toggle and checkbox state, selector indices, menu
            // check marks and slider or range values for the elements in this window.
            windowSettings.SettingCollectors.Add(new DependencyPropertySettingCollector(this, ToggleButton.IsCheckedProperty));
            windowSettings.SettingCollectors.Add(new DependencyPropertySettingCollector(this, Selector.SelectedIndexProperty));
            windowSettings.SettingCollectors.Add(new DependencyPropertySettingCollector(this, MenuItem.IsCheckedProperty));
            windowSettings.SettingCollectors.Add(new DependencyPropertySettingCollector(this, RangeBase.ValueProperty));

            windowSettings.Settings.Add(new ListViewSetting(bradavanTaglist));

            splash.lblStatus.Content = "Initializing: Setting up PeekTree...";

            InitialiseComboBoxValues();
            
            // The tree and settings are set before the tree is emptied and rebuilt. The sections
            // are then built in order: recent items, favourites, playlists, recently transferred
            // files and transfer paths.
            ptH.SetPeekTree(treePeekTree);
            ptH.SetSettings(settings);

            // TreeItemDelete works through these static fields, so they must be assigned before
            // any tree item can be deleted.
            TreeItemDelete.wmMain = self;
            TreeItemDelete.ptH = ptH;
            TreeItemDelete.settings = settings;
            TreeItemDelete.treePeekTree = treePeekTree;

            ptH.EmptyPeekTrees();
            ptH.BuildPeekTreeRecentItems();
            ptH.BuildPeekTreeFaveItems();
            ptH.BuildPeekTreePlaylistItems();
            ptH.BuildPeekTreeRecentTransferedFiles();
            ptH.BuildPeekTreeRecentXferPaths();

            splash.lblStatus.Content = "Initializing: PeekTree Initialized...";

            automaticUpdater.Translation.CheckForUpdatesMenu = "Check for updates";
            automaticUpdater.Translation.DownloadUpdateMenu = "Download and Update now";
            automaticUpdater.Translation.InstallUpdateMenu = "Install update now";
            automaticUpdater.Translation.CancelUpdatingMenu = "Cancel updating";
            automaticUpdater.Translation.CancelCheckingMenu = "Cancel update checking";

            // Check whether the application has been activated.


            string appFilename = Assembly.GetExecutingAssembly().ManifestModule.FullyQualifiedName;

            // The running executable is already open, so it is opened here read-only with
            // FileShare.ReadWrite to read its length without a sharing conflict.
            using (var _stream = new System.IO.FileStream(appFilename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                lExecutableFileSize = _stream.Length;

            
            // The activation check runs only when the executable is smaller than lDemoFileSize.
            if (lExecutableFileSize < lDemoFileSize)
            {
                TurboActivate.VersionGUID = "YOUR-TURBOACTIVATE-VERSION-GUID";

                // If activated, the trial UI is hidden. Otherwise the trial is started or
                // continued and the remaining days decide the outcome: 0 disables features, 1 to
                // 14 shows a reminder (for example, 10 gives "You have 10 days remaining..."), and
                // 15 or more shows nothing.
                if (TurboActivate.IsActivated())
                {
                    isActivated = true;
                    ShowTrial(false);
                }
                else
                {
                    //WE ARE NOT ACTIVATED
                    isActivated = false;
                    ShowTrial(true);
                    TurboActivate.UseTrial();

                    int iDays = TurboActivate.TrialDaysRemaining();

                    if (iDays == 0)//Trial ended               
                    {
                        DisableAppFeatures();
                    }
                    else if (iDays < 15)
                    {
                        ShowMessageBox(true, "You have " + iDays + " days remaining to evaluate ElveZo!!\r\nSend an email to support@vendor.example\r\nfor an bonus 14 day extension if you have not already.", false);
                    }
                }
            }

            // Waveform drawing is switched on only as the last step, after all the setup above has
            // finished.
            bDrawWaveForm = true;
        }

        /// <summary>
        /// Stops the settings framework from saving or restoring the selection and check state of
        /// the main tabs, the database, cache, browser and audio-device combos, and the four search
        /// combos. Cancelling is done by setting e.Cancel. Every other element falls through and is
        /// collected. The browser, cache and audio-device combos are refilled at startup from the
        /// current drives and devices.
        /// </summary>
        void WindowSettingsCollectingSetting(object sender, SettingCollectorCancelEventArgs e)
        {
            if (e.Element == tabBrowser || e.Element == tabOptions || e.Element == tabResults || e.Element == tabTaglist || e.Element == tabDetails || e.Element == tabRename || e.Element == tabProcess)// tabs
            {
                e.Cancel = true;
            }
            else if (e.Element == cmbDBHotSwap || e.Element == cmbLocalCache || e.Element == cmbAudio1 || e.Element == cmbAudio2 || e.Element == cmbAudio3 || e.Element == cmbBrowser)// combo folders
            {
                e.Cancel = true;
            }
            else if (e.Element == cboSearch1 || e.Element == cboSearch2 || e.Element == cboSearch3 || e.Element == cboSearch4)
            {
                e.Cancel = true;
            }
        }


        /// <summary>
        /// Sets up the per-user log and the settings file, makes sure the transfer folder exists,
        /// and chooses the active database from the recently-used list. It then sets
        /// clsGetConnection for either a server ("cube") or a local ("sqlite") connection. whichCon
        /// is cleared first, so a cancelled or failed choice leaves no connection kind set.
        /// </summary>
        private void InitialiseDbComboboxValues()
        {
            clsGetConnection.whichCon = "";
            // Creating configuration settings path.
            string personal = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);

            if (!personal.EndsWith("\\"))
                personal += "\\";

            personal = personal + "ElveZo 3.x";
            if (!personal.EndsWith("\\"))
                personal += "\\";

            if (!Directory.Exists(personal))
            {
                Directory.CreateDirectory(personal);
            }


            string logFilename = "ElveZo." + System.Security.Principal.WindowsIdentity.GetCurrent().Name.Split('\\')[1] + ".Log";
            logFilename = personal + Path.GetFileName(logFilename);

            // The log path is set before the first LogWrite, so even the startup message goes to
            // the per-user file.
            Utils.LogPath(logFilename);

            Utils.LogWrite(LogEventType.Information, System.Windows.Forms.Application.ProductName + " " + System.Windows.Forms.Application.ProductVersion + " started");

            string configFilename = "ElveZo." + System.Security.Principal.WindowsIdentity.GetCurrent().Name.Split('\\')[1] + ".config";
            configFilename = personal + Path.GetFileName(configFilename);

            // This is the `settings` instance that the constructor, the peek tree and
            // TreeItemDelete all use later.
            settings = new SettingsProgram();
            settings.sPath = configFilename;
            if (!File.Exists(settings.sPath))
            {
                CreateSettings(settings.sPath);
            }            

            // A read failure is only logged, and startup continues with whatever values the
            // settings object holds.
            if(!settings.ReadSettings(true))
            {
                Utils.LogWrite(LogEventType.Error, "Error reading settings");
            }
            
            //Transfer Settings, Setting new path if no transfer path setting.
            if (settings.strTransferPath.Length == 0)
            {
                if (!personal.EndsWith("\\"))
                    personal += "\\";

                personal = personal + "Transfer";
            }
            else
            {
                personal = settings.strTransferPath;
            }
            try
            {
                if (!Directory.Exists(personal))
                {
                    Directory.CreateDirectory(personal);
                }
            }
            catch
            {
                Utils.LogWrite(LogEventType.Error, "Error creating '" + personal.ToString() + "'");
            }

            settings.strTransferPath = personal;

            

            //Database Populating Code*************************************************************

            //Populating HotSwap combobox in case of more than one Databases.
            int iDbNum = -1;
            
            try
            {
                if (settings.MRUDatabases.Count > 0)
                {
                    //Checking for Trial server insights
                    DateTime todayDate = System.DateTime.Now.Date;
                    // The difference in whole days between today and the stored CheckDate. Both
                    // dates are truncated to midnight, so the time of day does not matter.
                    TimeSpan diff = todayDate.Subtract(Convert.ToDateTime(settings.CheckDate).Date);

                    // Server databases are marked by a "(S)" name prefix. They are dropped from
                    // the list if the server feature is off, the key is invalid, or the last check
                    // was more than 7 days ago. For example, a CheckDate 8 days back gives
                    // diff.Days 8, so the entries are removed. After each RemoveAt, z-- makes the
                    // loop re-examine the entry that moved into the freed slot.
                    if (settings.EnableServerDB == 0 || settings.isValidKey == 0 || diff.Days > 7)
                    {
                        for (int z = 0; z < settings.MRUDatabases.Count; z++)
                        {
                            if (settings.MRUDatabases[z].Name.StartsWith("(S)"))
                            {
                                settings.MRUDatabases.RemoveAt(z);
                                z--;
                            }
                        }
                    }

                    // Finds the current database in the list by a case-insensitive path
                    // comparison. iDbNum stays -1 if it is not found.
                    for (int i = 0; i < settings.MRUDatabases.Count; i++)
                    {
                        if (settings.MRUDatabases[i].Path.ToLower().CompareTo(settings.strDatabase.ToLower()) == 0)
                        {
                            iDbNum = i;
                            break;
                        }
                    }

                    // For an enabled server database, the choice is kept if the server still has a
                    // database. Otherwise the user picks one in the missing-database dialog.
                    if (iDbNum != -1 && settings.strDatabase.StartsWith("(S)") && settings.EnableServerDB == 1)// if server db is enable
                    {
                        if (CheckServerDbExist(settings.strServerIP, settings.strServerUser, settings.strServerPass))// if database count is greater than 0
                        {
                            //do nothing=>Server db is enable AND atleast one database exist on server
                        }
                        else
                        {
                            splash.Close();
                            // initialize dialog for user to select local db or create new
                            WindowMissingDatabase dbMissing = new WindowMissingDatabase(this);
                            dbMissing.Owner = null;
                            dbMissing.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
                            dbMissing.ShowDialog();

                            // Cancelling gives -2, which leaves strDatabase empty and leads to the
                            // Shutdown call below.
                            if (dbMissing.isCancel == true)
                                iDbNum = -2;
                            else
                                iDbNum = dbMissing.indexDatabase;
                        }
                    }
                    else if (iDbNum == -1 || File.Exists(settings.strDatabase) == false) // if database path dont exist, database file may be deleted
                    {
                        splash.Close();
                        // initialize dialog for user to select local db or create new
                        WindowMissingDatabase dbMissing = new WindowMissingDatabase(this);
                        dbMissing.Owner = null;
                        dbMissing.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
                        dbMissing.ShowDialog();

                        if (dbMissing.isCancel == true)
                            iDbNum = -2;
                        else
                            iDbNum = dbMissing.indexDatabase;
                    }
                }
                else// No database exist in settings then a new database is created.
                {
                    // With an empty list, the default database is created and added as the only
                    // entry, so index 0 selects it.
                    splash.Close();
                    
                    settings.strDatabase = settings.strDefDatabase;
                    WindowMissingDatabase.CreateDatabase(settings.strDatabase);

                    cmbDBHotSwapItem i = new cmbDBHotSwapItem();
                    i.Name = Path.GetFileName(settings.strDatabase);
                    i.Path = settings.strDatabase;
                    settings.MRUDatabases.Add(i);

                    iDbNum = 0;
                }
            
                // Any negative index (-1 or -2) clears strDatabase. This empty value is the signal
                // checked at the end of the try block.
                settings.strDatabase = (iDbNum >= 0) ? settings.MRUDatabases[iDbNum].Path : "";


                // Server entries connect as "cube", using the name without its "(S)" prefix and
                // the stored server address and credentials. Local entries connect as "sqlite",
                // using the file path.
                if (iDbNum >= 0 && settings.MRUDatabases[iDbNum].Name.StartsWith("(S)"))
                {
                    clsGetConnection.whichCon = "cube";
                    clsGetConnection.dbName = settings.MRUDatabases[iDbNum].Name.Replace("(S)", "");
                    clsGetConnection.ipAddress = settings.strServerIP;
                    clsGetConnection.userName = settings.strServerUser;
                    clsGetConnection.pass = settings.strServerPass;
                }
                else if (iDbNum >= 0)
                {
                    clsGetConnection.whichCon = "sqlite";
                    clsGetConnection.dbName = settings.MRUDatabases[iDbNum].Path;
                }

                

                if (settings.strDatabase.Length == 0)
                    System.Windows.Application.Current.Shutdown();
            }
            catch (Exception e)
            {
                // Any exception in the database selection is reported through ShowError, tagged
                // with this method's name, and startup continues.
                ShowError("InitialiseDbComboboxValues", e.Message);
            }            
        }

        // Get all volume to sellect the cache volume
        // vol  collection of avaialble volumes. This volume is used in cacheloader  
        private int FillVolumes()
        {
            //Get drive Mapping
            int mounted = (settings.bDriveMapping && settings.substSerial.Length > 0 ? 1 : 0);

            // The lock serialises access to the shared `volumes` list while it is cleared and
            // refilled.
            lock (volumes)
            {
                volumes.Clear();
                // local caches
                int iLocalCache = 0;
                int iDefaultCache = -1;
                int iDefaultItem = -1;

                DriveInfo[] arrdi = DriveInfo.GetDrives();
                for(int i=0; i<arrdi.Length; i++)
                {
                    DriveInfo di = arrdi[i];
                    // Every drive is added to `volumes` and to the browser combo. When drive
                    // mapping is active (`mounted` is 1), the drive named in substDrive takes the
                    // mapped serial from settings instead of its own.
                    MountedVolume mv = new MountedVolume(di.Name, di.DriveType);


                    //If drive mapping is enabled, use the mapped serial for the substituted drive
                    if ((mounted == 1) && (di.Name.CompareTo(settings.substDrive) == 0))
                        mv.Serial = settings.substSerial;

                    volumes.Add(mv);
                    cmbBrowser.Items.Add(di.Name);

                    if (di.Name.CompareTo(settings.sBrowserDrive) == 0)
                        iDefaultItem = i;

                    // HDD and Network
                    if (di.DriveType != DriveType.NoRootDirectory)
                        if (di.DriveType == DriveType.Fixed || di.DriveType == DriveType.Network)
                        {
                            if (di.Name.CompareTo(settings.sCacheDrive) == 0)
                                iDefaultCache = iLocalCache;

                            cmbLocalCache.Items.Add(di.Name);
                            iLocalCache++;
                        }
                }

                // If the saved drive name matches nothing, the first entry is selected.
                cmbBrowser.SelectedIndex = iDefaultItem == -1 ? 0 : iDefaultItem;
                cmbLocalCache.SelectedIndex = iDefaultCache == -1 ? 0 : iDefaultCache;


                return volumes.Count;
            }
        }

        // Import Files from folder into the current Database 
        private void mnuImportFiles_Click(object sender, RoutedEventArgs e)
        {
            // The import is refused without INSERT privilege on the database. A second import
            // cannot start while the previous worker is still busy.
            if (ChkPrevileges("INSERT", dbc) == false)
                return;
            else
            {

                if (ImportWorker != null && ImportWorker.IsBusy)
                    return;

                HideMainMenu_BeginStoryboard.Storyboard.Begin();

                _SoundPlayer.Stop();

                // A WinForms folder dialog is used. Focus returns to this window afterwards, and
                // any result other than OK cancels the import.
                System.Windows.Forms.FolderBrowserDialog fb = new System.Windows.Forms.FolderBrowserDialog();
                fb.Description = "Browse for Folder with Audio Files to Import in the current Database";
                fb.ShowNewFolderButton = false;
                System.Windows.Forms.DialogResult result = fb.ShowDialog();
                this.Focus();
                if (result != System.Windows.Forms.DialogResult.OK)
                    return;

                ImportResults importResults = new ImportResults();
                importResults.folder = fb.SelectedPath;
                importResults.ImportItems.Add(fb.SelectedPath);
                // A fresh worker is created for each import, with the chosen folder passed as the
                // ImportResults argument. Because it is started from the UI thread, its progress
                // and completion handlers run on the UI thread.
                ImportWorker = new BackgroundWorker();
                ImportWorker.WorkerSupportsCancellation = true;
                ImportWorker.WorkerReportsProgress = true;
                ImportWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(ImportWorker_ImportSoundFiles);
                ImportWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(ImportWorker_ImportSoundFilesCompleted);
                ImportWorker.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(
                    ImportWorker_ProgressChangedEventHandler);
                grdImport.Visibility = Visibility.Visible;
                automaticUpdater.Visibility = Visibility.Hidden;
                ImportWorker.RunWorkerAsync(importResults);
            }
        }

        private void sliderVolume_ValueChanged(object sender, RoutedEventArgs e)
        {
            // Both player fields receive the value. The readout is the fraction of the slider's
            // Maximum: a value of 0.8 with a Maximum of 1 shows "Vol:80%".
            _SoundPlayer.Volume = (float)sliderVolume.Value;
            _SoundPlayer._Volume = (float)sliderVolume.Value;
            lblTimeDisplay.Content = "Vol:" + Math.Round(sliderVolume.Value / sliderVolume.Maximum * 100, 0) + "%";
        }



        private void sliderPan_ValueChanged(object sender, RoutedEventArgs e)
        {
            _SoundPlayer.Pan = (float)sliderPan.Value;
            _SoundPlayer._Pan = (float)sliderPan.Value;
            // Only the exact values -1, 0 and 1 get a name. Any other value shows a percentage of
            // Maximum; for example, 0.25 with a Maximum of 1 shows "Pan:25".
            if (sliderPan.Value == -1)
            {
                lblTimeDisplay.Content = "Left";
                return;
            }
            if (sliderPan.Value == 0)
            {
                lblTimeDisplay.Content = "Center";
                return;
            }
            if (sliderPan.Value == 1)
            {
                lblTimeDisplay.Content = "Right";
                return;
            }
            lblTimeDisplay.Content = "Pan:" + Math.Round(sliderPan.Value / sliderPan.Maximum * 100);
        }

        private void sliderPitch_ValueChanged(object sender, RoutedEventArgs e)
        {
            _SoundPlayer.Pitch = (float)sliderPitch.Value;                                    
            // The readout scales the value against Maximum onto 192000 Hz, so a slider at its
            // Maximum shows "192000 Hz".
            lblTimeDisplay.Content = (Math.Round(sliderPitch.Value / sliderPitch.Maximum * 192000, 0)) + " Hz";

        }

        private void sliderVolume_GotMouseCapture(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Ctrl-clicking a slider resets it: volume to 0.8, pan to 0 (centre) and pitch to the
            // current file's sample rate. The comparison is an exact equality, so Ctrl held
            // together with another modifier key does not trigger the reset.
            if (System.Windows.Forms.Control.ModifierKeys == System.Windows.Forms.Keys.Control)
            {
                sliderVolume.Value = 0.8;

            }
        }

        private void sliderPan_GotMouseCapture(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (System.Windows.Forms.Control.ModifierKeys == System.Windows.Forms.Keys.Control)
            {
                sliderPan.Value = 0;
            }
        }
        private void sliderPitch_GotMouseCapture(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (System.Windows.Forms.Control.ModifierKeys == System.Windows.Forms.Keys.Control)// Normlaize pitch
            {
                SelectedRow s = GetFileInfo();
                try
                {
                    // Outside the DROPLOCAL tab, the sample rate is read first. In DROPLOCAL the
                    // samplerate already on the row is used. Any failure, including a missing row,
                    // is logged and leaves the slider unchanged.
                    if (this.TabState != TABSTATE.DROPLOCAL)
                    {
                        s.getSampleRate();
                    }
                    sliderPitch.Value = s.samplerate ;
                }
                catch (Exception ex)
                {
                    Utils.LogWrite(LogEventType.Error, "GettingSampleRate: " + ex.Message);
                }
                
            }
        }

        private void sliderDelay_ValueChanged(object sender, RoutedEventArgs e)
        {
            // The cast truncates the slider value. The label is checked for null because the XAML
            // can set the slider's value, and so raise this event, before the label element
            // exists.
            iDelay = (int)sliderDelay.Value;
            if (lblDelay != null)
                lblDelay.Content = Math.Round((iDelay / sliderDelay.Maximum) * 500, 0) + "ms";
        }

        // buffer size used to specify the size of the data resampling.        
        private void sliderBuffer_ValueChanged(object sender, RoutedEventArgs e)
        {
            _SoundPlayer._Buffer = (float)sliderBuffer.Value;
            
            if (lblBuffer != null)
                lblBuffer.Content = Math.Round((_SoundPlayer._Buffer / sliderBuffer.Maximum) * 100, 0) + "ms";
        }

        private void sliderBuffer_LostFocus(object sender, RoutedEventArgs e)
        {
            lblBuffer.Content = "latency";
        }

        /// <summary>
        /// In the DROPLOCAL tab with drive mapping off, paths are returned unchanged. Otherwise the
        /// four from/to pairs are tried in order. The first non-empty "from" that matches the start
        /// of the path, ignoring case, has its prefix replaced by the matching "to". For example,
        /// from "X:\Audio" and to "Y:\Lib" turn "x:\audio\a.wav" into "Y:\Lib\a.wav". A path with
        /// no match is returned as it is.
        /// </summary>
        private string substPath(string sPath)
        {
            if (!settings.bDriveMapping && TabState == TABSTATE.DROPLOCAL)
            {
                return sPath;
            }

            for (int iSubst = 0; iSubst < 4; iSubst++)
            {
                if (settings.sSubstPathsFrom[iSubst].Length > 0 &&
                    sPath.ToUpper().StartsWith(settings.sSubstPathsFrom[iSubst].ToUpper()))
                {
                    return settings.sSubstPathsTo[iSubst] + sPath.Substring(settings.sSubstPathsFrom[iSubst].Length, sPath.Length - settings.sSubstPathsFrom[iSubst].Length);
                }
            }
            return sPath;
        }
    }
}
