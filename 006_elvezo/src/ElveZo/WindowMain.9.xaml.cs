/*
 * Keeps a per-user text file that maps a DAW session name to a transfer path, and polls the
 * running DAW's window titles on a timer so the saved path follows whichever session is active.
 * ReadPath, WritePath and RemoveDuplicatePath all share the file under GetMyDocPath(), with one
 * "key TAB path" line per session. The rest of the code shows or hides settings controls for each
 * target application, finds leading and trailing silence in a sound file through BASS decoding and
 * applies it to playback, and keeps the mutually exclusive record-display menu items in step
 * through settings.iHideMe. The entity actions each stop playback, open a DatabaseController_New,
 * run one hide, show, search or delete call, refresh the results grid when the call reports rows,
 * and close the controller in a finally block.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Odbc;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Resources;
using System.Security.Principal;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Resources;
using System.Windows.Threading;
using ElveZo.Configuration;
using ElveZo.ErrorHandling;
using ElveZo.Common;
using ElveZo.Custom;
using ElveZo.Database.Model;
using ElveZo.Database;
using ElveZo.Database.Import;
using ElveZo.Database.Export;
using ElveZo.Database.Interfaces;
using Un4seen.Bass;
using Forms = System.Windows.Forms;

namespace ElveZo
{
    /// <summary>
    /// Interaction logic for WindowMain.xaml
    /// </summary>
    public partial class WindowMain : Window
    {
        #region Misc functions
         

        /*-------------------------*/
        private void ReadPath()
        /*-------------------------*/
        {
            string currUser = WindowsIdentity.GetCurrent().Name.Split('\\')[1];
            int lineNumber = 0;
            string line;
            string myDocPath = GetMyDocPath();

            // With no paths file there is nothing saved yet, so returning leaves
            // settings.strTransferPath and the label as they were.
            if (!File.Exists(myDocPath + "TargetPaths." + currUser + ".txt"))
            {
                return;
            }

            try
            {
                string strSessionOrProjectName;

                // The session key comes from ProToolsProject for either of the two "protools" app
                // names and from nuendoProject.ProjectName for any other AppName. WritePath makes
                // the same choice, so the keys written and read match.
                if ((settings.AppName.ToLower().CompareTo("protools") == 0) || (settings.AppName.ToLower().CompareTo("protools10") == 0))
                {
                    strSessionOrProjectName = ProToolsProject;
                }
                else
                {
                    strSessionOrProjectName = nuendoProject.ProjectName;
                }

                //following block is to accommodate Cubase where we append the version number to the session.     Annoying.
                int cBPos = strSessionOrProjectName.LastIndexOf('-');
                int sessionNameLength = strSessionOrProjectName.Length;
                if ((sessionNameLength - cBPos) == 3)
                {
                    strSessionOrProjectName = strSessionOrProjectName.Remove(cBPos, 3);
                }
                else if ((sessionNameLength - cBPos) == 7)
                {
                    strSessionOrProjectName = strSessionOrProjectName.Remove(cBPos, 3);
                }

                // Each line that contains the key overwrites the path, so the last match in the
                // file wins. Contains is a substring test, so the key "Mix" also matches a line
                // saved for "Mix2".
                StreamReader file = new StreamReader(myDocPath + "TargetPaths." + currUser + ".txt");
                while ((line = file.ReadLine()) != null)
                {
                    // The empty-key test is needed because Contains("") is true for every line,
                    // which would otherwise load whatever path is on the last line.
                    if (strSessionOrProjectName.Length > 0 && line.Contains(strSessionOrProjectName))
                    {

                        // The path is the text after the last tab. A line with no tab gives -1,
                        // Remove(0,0) removes nothing, and the whole line becomes the path.
                        int tabPos = line.LastIndexOf('\t');
                        line = line.Remove(0, tabPos + 1);
                        settings.strTransferPath = line;

                        // The label shows at most 40 characters of the path, and the tooltip keeps
                        // the full path.
                        lblTransferPath.Content = Utils.TruncatePath(settings.strTransferPath, 40);
                        lblTransferPath.ToolTip = settings.strTransferPath;
                    }
                    lineNumber++;
                }
                file.Close();
            }
            catch (Exception ex)
            {
                // A read failure is shown to the user here, while WritePath and
                // RemoveDuplicatePath only log their failures.
                ShowError("Removing Duplicate Path Error:", ex.Message);
            }
        }

        /*---------------------------*/
        private void WritePath()
        /*---------------------------*/
        {
            // Nothing is saved unless at least one of the two project names is non-empty, so an
            // unnamed session never gets an entry.
            if ((nuendoProject.ProjectName != "") || ((ProToolsProject != "")))
            {

                if (chkAutoSwitchingPaths.IsChecked == true && chkAutoSwitchingPaths.IsChecked == true)
                {
                    string currUser = WindowsIdentity.GetCurrent().Name.Split('\\')[1];
                    string myDocPath = GetMyDocPath();

                    try
                    {
                        string strSessionOrProjectName;

                        if ((settings.AppName.ToLower().CompareTo("protools") == 0) || (settings.AppName.ToLower().CompareTo("protools10") == 0))
                        {
                            strSessionOrProjectName = ProToolsProject;
                        }
                        else
                        {
                            strSessionOrProjectName = nuendoProject.ProjectName;
                        }

                        //following block is to accommodate Cubase where we append the version number to the session.     Annoying.
                        int cBPos = strSessionOrProjectName.LastIndexOf('-');
                        int sessionNameLength = strSessionOrProjectName.Length;
                        if ((sessionNameLength - cBPos) == 3)
                        {
                            strSessionOrProjectName = strSessionOrProjectName.Remove(cBPos, 3);
                        }
                        else if ((sessionNameLength - cBPos) == 7)
                        {
                            strSessionOrProjectName = strSessionOrProjectName.Remove(cBPos, 3);
                        }
                        // Removing any existing line for this key before appending keeps one entry
                        // per session. On the first run the file does not exist yet, so the
                        // removal fails, logs an error, and the append below creates the file.
                        RemoveDuplicatePath(strSessionOrProjectName);

                        // The folder is created only after the removal attempt, so on a fresh
                        // profile the removal fails on the missing file first and the folder
                        // appears here.
                        if (!Directory.Exists(myDocPath))
                        {
                            Directory.CreateDirectory(myDocPath);
                        }

                        FileInfo fi = new FileInfo(myDocPath + "TargetPaths." + currUser + ".txt");
                        // AppendText creates the file if it is missing. The "key TAB path" format
                        // written here is what ReadPath and RemoveDuplicatePath split on the last
                        // tab.
                        StreamWriter sw = fi.AppendText();
                        sw.WriteLine(strSessionOrProjectName + "\t" + settings.strTransferPath);
                        sw.Close();
                    }
                    catch (Exception ex)
                    {
                        // Write failures are only logged, so the user sees no message when a path
                        // is not saved.
                        Utils.LogWrite(LogEventType.Error, "Writing Path Error:" + ex.Message);
                    }
                }
            }
        }

        /*------------------------------------*/
        private void RemoveDuplicatePath(string SessionName)
        /*------------------------------------*/
        {
            string line = null;
            string name = null;
            string currUser = WindowsIdentity.GetCurrent().Name.Split('\\')[1];

            try
            {
                // The file is rewritten through a ".tmp" sibling. Every line whose key differs
                // from SessionName is copied, and the copy then replaces the original.
                using (StreamReader file = new StreamReader(GetMyDocPath() + "TargetPaths." + currUser + ".txt"))
                {
                    using (StreamWriter outfile = new StreamWriter(GetMyDocPath() + "TargetPaths." + currUser + ".tmp"))
                    {
                        while ((line = file.ReadLine()) != null)
                        {
                            // The key is everything before the last tab. A line with no tab gives
                            // -1, Remove then throws, the catch logs it, and the original file
                            // stays in place.
                            int tabPos = line.LastIndexOf('\t');
                            name = line.Remove(tabPos, line.Length - tabPos);

                            // The match here is exact, unlike the substring match in ReadPath, so
                            // only lines for exactly this session are dropped.
                            if (name != SessionName)
                            {
                                outfile.WriteLine(line);
                            }
                        }
                        // Both streams are closed before Delete and Move because the files are
                        // still open inside the using blocks, and Windows will not delete or
                        // rename an open file. The Dispose at the end of each using block then has
                        // nothing left to release.
                        file.Close();
                        outfile.Close();
                        File.Delete(GetMyDocPath() + "TargetPaths." + currUser + ".txt");
                        File.Move(GetMyDocPath() + "TargetPaths." + currUser + ".tmp", GetMyDocPath() + "TargetPaths." + currUser + ".txt");
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "Removing Duplicate Path Error:" + ex.Message);
            }
        }

        //Callback vor ptTimer.
        /*---------------------*/
        private void PingProTools(object source, ElapsedEventArgs e)
        /*---------------------*/
        {
            // Elapsed fires on a thread-pool thread. Dispatcher.Invoke runs the body on the UI
            // thread and blocks the timer thread until it finishes, because the labels and the
            // checkbox are UI objects.
            this.Dispatcher.Invoke(DispatcherPriority.Normal, (Action)(() => 
            {
                FindProToolsEditWindow();
                lblActiveProject.Content = Utils.TruncatePath(ProToolsProject, 35);
                lblActiveProject.ToolTip = ProToolsProject;

                // Re-reading the paths file on each tick lets the transfer path switch as soon as
                // a different session window is found.
                if (chkAutoSwitchingPaths.IsChecked == true && chkAutoSwitchingPaths.IsChecked == true)
                {
                    ReadPath();
                }

                // FindProToolsEditWindow already writes "(none)" when nothing is found. This line
                // resets it after the active-project label has been rewritten above.
                if (ProToolsProject == "")
                {
                    lblActiveProject.Content = "(none)";
                }
            }));
        }

        //Use this timer to ping for PT active project
        /*------------------*/
        private void ptTimerStart()
        /*------------------*/
        {
            // Polling runs only for the two "protools" app names. For any other target, any
            // running timer is disposed instead.
            if ((settings.AppName.ToLower().CompareTo("protools") == 0) || (settings.AppName.ToLower().CompareTo("protools10") == 0))
            {
                if (chkAutoSwitchingPaths.IsChecked == true && chkAutoSwitchingPaths.IsChecked == true)
                {
                    // Reading and searching once right away updates the labels and path without
                    // waiting for the first 10-second tick.
                    ReadPath();

                    FindProToolsEditWindow();
                    // Each call builds a new timer and stores it in ptTimer. ptTimerStop is the
                    // place where it is disposed.
                    ptTimer = new System.Timers.Timer();
                    ptTimer.Elapsed += new System.Timers.ElapsedEventHandler(PingProTools);
                    // System.Timers.Timer has AutoReset true by default, so PingProTools repeats
                    // every 10000 ms until the timer is disposed.
                    ptTimer.Interval = 10000; //10 seconds      
                    ptTimer.Enabled = true;
                }
            }
            else
            {
                ptTimerStop();
            }
        }

        /*------------------*/
        private void ptTimerStop()
        /*------------------*/
        {
            // Disposing stops further Elapsed callbacks. ProToolsProject is cleared so that later
            // WritePath or ReadPath calls do not use the last polled session.
            if (ptTimer != null)
            {
                ptTimer.Dispose();
            }
            ProToolsProject = "";
        }

        /*------------------------------------*/
        private void CheckForOnScreenKeyboard()
        /*------------------------------------*/
        {
            // The name lookup only detects whether "TabTip" is running. The kill loop then tests
            // every process with StartsWith, so processes whose names begin with "TabTip" are
            // ended too.
            Process[] list = Process.GetProcessesByName("TabTip");

            if (list.Length != 0)
            {
                foreach (Process proc in Process.GetProcesses())
                {
                    if (proc.ProcessName.StartsWith("TabTip"))
                        proc.Kill();

                }
                // The WinForms message box is modal, so the application quits only after the user
                // dismisses it.
                System.Windows.Forms.MessageBox.Show("An On-Screen Keyboard was detected that can interfere with ElveZo or other WPF applications.   It will be closed now!!    Please relaunch ElveZo!!  \r\n\r\nTo Disable permanently go to:\r\nControl Panel\\Administrative Tools and click on the Services shortcut.\r\nThen find the service (Touch Keyboard and Handwriting Panel Service)  \r\nDouble Click it and change the Startup type: to (Disabled) ");
                // quit is called directly with null sender and args, as though its own event had
                // fired.
                this.quit(null, null);
            }
        }

        /*-----------------------------------------------*/
        private void btnSearchGlass_Click(object sender, RoutedEventArgs e)
        /*-----------------------------------------------*/
        {
            // Setting _zoomed makes SkipSilence take its else branch, so silence skipping and the
            // end marker are off from then on.
            _zoomed = true;
        }

        /*----------------------------------------*/
        private void btnRecall_Click(object sender, RoutedEventArgs e)
        /*----------------------------------------*/
        {
        }

        /*--------------------------------*/
        public string GetMyDocPath()
        /*--------------------------------*/
        {
            string smydocpath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

            if (smydocpath.EndsWith("\\") == false)
            {
                smydocpath = smydocpath + "\\";
            }

            smydocpath += "ElveZo 3.x";

            // The result always ends in a backslash, which every caller depends on when it appends
            // a file name such as "TargetPaths.<user>.txt" or "keysOverride.txt".
            if (smydocpath.EndsWith("\\") == false)
            {
                smydocpath = smydocpath + "\\";
            }

            return smydocpath;
        }


        /*---------------------------------------*/
        public string FindProToolsEditWindow()
        /*---------------------------------------*/
        {
            // strSession stays "" unless a matching window is found, so an empty return means no
            // active session.
            string strSession = "";

            //get all processes
            foreach (Process process in Process.GetProcesses())
            {
                //look for 'Pro Tools'
                if (process.MainWindowTitle == "Pro Tools")
                {
                    // Only a process whose main window title equals the literal exactly is
                    // examined, and its main window handle is what GetWindows receives.
                    IntPtr hWnd = process.MainWindowHandle;

                    //get all open windows for this process
                    EnumWindows oW = new EnumWindows();
                    oW.GetWindows(hWnd);

                    //look for one that start with (Edit*)
                    foreach (EnumWindowsItem thisItem in oW.Items)
                    {
                        // The prefix test is case-insensitive, and the first matching window in
                        // oW.Items wins.
                        if (thisItem.Text.ToUpper().StartsWith("EDIT:"))
                        {
                            // Remove(0,6) drops the five-character prefix plus the character after
                            // it. For example, "Edit: Song A" becomes "Song A".
                            strSession = thisItem.Text.Remove(0, 6);
                            ProToolsProject = strSession;
                            lblActiveProject.Content = Utils.TruncatePath(ProToolsProject, 35);
                            lblActiveProject.ToolTip = ProToolsProject;
                            return strSession;
                        }
                    }
                }
            }

            //The next block is required to keep the timer function functioning when PT project is closed.
            ProToolsProject = "";
            // When no window matches, both labels are reset as well as ProToolsProject, so the UI
            // does not keep showing a session that has closed.
            lblActiveProject.Content = "(none)";
            lblActiveProject.ToolTip = "";

            return strSession;
        }

        #endregion

        #region Events

        #region Menu Events

        /*--------------------------------------------*/
        private void mnuAddToDB_Click(object sender, RoutedEventArgs e)
        /*--------------------------------------------*/
        {
            // Ensure proper user privileges before allowing user to import a sound file

            if(ChkPrevileges("INSERT", dbc))
            {
                // The right browser menu is hidden and playback stopped before the import checks,
                // so these happen even when the method returns early below.
                HideBrowserMenuRight_BeginStoryboard.Storyboard.Begin();
                _SoundPlayer.Stop();

                // A click while an import is still running is ignored, so only one import worker
                // runs at a time.
                if (ImportWorker != null && ImportWorker.IsBusy)
                {
                    return;
                }

                ImportResults importResults = new ImportResults();

                // Each selected row contributes its full path. An empty selection returns below
                // before any worker is created or any UI is changed.
                foreach (SelectedRow sel in GetFilesInfo())
                {
                    importResults.ImportItems.Add(sel.sFullPath);
                }


                if (importResults.ImportItems.Count == 0)
                {
                    return;
                }


                // A new worker is built for each import with cancellation and progress enabled.
                // importResults reaches ImportWorker_ImportSoundFiles as DoWorkEventArgs.Argument
                // through RunWorkerAsync.
                ImportWorker = new BackgroundWorker();
                ImportWorker.WorkerSupportsCancellation = true;
                ImportWorker.WorkerReportsProgress = true;
                ImportWorker.DoWork += new DoWorkEventHandler(ImportWorker_ImportSoundFiles);
                ImportWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(ImportWorker_ImportSoundFilesCompleted);
                ImportWorker.ProgressChanged += new ProgressChangedEventHandler(ImportWorker_ProgressChangedEventHandler);

                // The import grid replaces the updater control while the worker runs.
                grdImport.Visibility = Visibility.Visible;
                automaticUpdater.Visibility = Visibility.Hidden;

                ImportWorker.RunWorkerAsync(importResults);
            }    
        }

        /*---------------------------------------------------------*/
        private void mnuCleanupBrokenDBLinks_Click(object sender, RoutedEventArgs e)
        /*---------------------------------------------------------*/
        {
            HideMainMenu_BeginStoryboard.Storyboard.Begin();

            IList<cmbDBHotSwapItem> cleaned = new List<cmbDBHotSwapItem>();

            // An entry is kept when its file exists. An entry whose file is missing is kept only
            // if its Name starts with "(S)".
            for (int i = 0; i < settings.MRUDatabases.Count; i++)
            {
                if (!File.Exists(settings.MRUDatabases[i].Path))
                {
                    if (settings.MRUDatabases[i].Name.StartsWith("(S)"))
                    {
                        cleaned.Add(settings.MRUDatabases[i]);
                    }
                }
                else
                {
                    cleaned.Add(settings.MRUDatabases[i]);
                }
            }

            // The same collection is cleared and refilled rather than replaced, so anything else
            // holding settings.MRUDatabases sees the cleaned list.
            settings.MRUDatabases.Clear();

            for (int j = 0; j < cleaned.Count; j++)
            {
                settings.MRUDatabases.Add(cleaned[j]);
            }

            // With nothing selected in the combo, the list is cleaned but the combo is not
            // rebound.
            if (cmbDBHotSwap.SelectedItem == null)
            {
                return;
            }

            cmbDBHotSwapItem order = (cmbDBHotSwapItem)cmbDBHotSwap.SelectedItem;
            // ItemsSource must be null before Items.Clear, because WPF throws
            // InvalidOperationException when Items is changed while an ItemsSource is set.
            cmbDBHotSwap.ItemsSource = null;
            cmbDBHotSwap.Items.Clear();
            cmbDBHotSwap.ItemsSource = settings.MRUDatabases;
            cmbDBHotSwap.DisplayMemberPath = "Name";
            // The previous selection is restored by reference. If that entry was dropped above, it
            // is no longer in the source and the selection does not stick.
            cmbDBHotSwap.SelectedItem = order;
        }

        // settings menu handlers
        /*--------------------------------------------*/
        private void cmbItemNoTargetApp_Selected(object sender, RoutedEventArgs e)
        /*--------------------------------------------*/
        {
            // For "no target app", only the region-name menu is hidden, and every other control
            // keeps its current state.
            mnuRegionName.Visibility = Visibility.Hidden;
        }

        /*--------------------------------------------*/
        private void cmbNuendoCubase_Selected(object sender, RoutedEventArgs e)
        /*--------------------------------------------*/
        {
            try
            {
                // This and the following lines show the session-folder, path-switching and
                // spotting options and hide the generic-DAW and Sonar-only controls.
                chkFollowSessionFolder.Visibility = Visibility.Visible;
                chkAutoSwitchingPaths.Visibility = Visibility.Visible;
                chkSpotWithHandles.Visibility = Visibility.Visible;
                lblTargetDAW.Visibility = Visibility.Hidden;
                cmbLanguage.Visibility = Visibility.Hidden;
                lblActiveProject.Visibility = Visibility.Visible;
                lblActiveTitle.Visibility = Visibility.Visible;
                sliderDelay.Visibility = Visibility.Hidden;
                lblDelay.Visibility = Visibility.Hidden;
                mnuRegionName.Visibility = Visibility.Visible;
                radioSonarProducer.Visibility = Visibility.Hidden;
                radioSonarEssential.Visibility = Visibility.Hidden;
                lblSKI.Visibility = Visibility.Visible;
                lblOverride.Visibility = Visibility.Hidden;
                chkSpotInLine.Visibility = Visibility.Visible;

                chkSpotWithHandles.Visibility = Visibility.Visible;

                // Without IsV4, the two spotting checkboxes stay Visible but are made fully
                // transparent and unchecked, so they keep their layout space while being unseen
                // and inactive. The region-name menu is hidden again, overriding the line above.
                if (!IsV4)
                {
                    chkSpotWithHandles.Opacity = 0.0;
                    chkSpotInLine.Opacity = 0.0;
                    chkSpotWithHandles.IsChecked = false;
                    chkSpotInLine.IsChecked = false;
                    mnuRegionName.Visibility = Visibility.Hidden;
                }

            }
            catch { }
        }

        /*--------------------------------------------*/
        private void cmbProTools_Selected(object sender, RoutedEventArgs e)
        /*--------------------------------------------*/
        {
            try
            {
                chkFollowSessionFolder.Visibility = Visibility.Hidden;
                chkAutoSwitchingPaths.Visibility = Visibility.Visible;


                // Opacity is restored to 1 here because the other handler may have set it to 0
                // when IsV4 was false.
                chkSpotWithHandles.Opacity = 1.0;


                lblTargetDAW.Visibility = Visibility.Hidden;
                cmbLanguage.Visibility = Visibility.Hidden;
                lblActiveProject.Visibility = Visibility.Visible;
                lblActiveTitle.Visibility = Visibility.Visible;
                sliderDelay.Visibility = Visibility.Hidden;
                lblDelay.Visibility = Visibility.Hidden;
                mnuRegionName.Visibility = Visibility.Visible;
                radioSonarProducer.Visibility = Visibility.Hidden;
                radioSonarEssential.Visibility = Visibility.Hidden;
                lblSKI.Visibility = Visibility.Hidden;
                lblOverride.Visibility = Visibility.Hidden;
                chkSpotInLine.Visibility = Visibility.Hidden;

                // The spot-with-handles checkbox is shown only while the protools10 item is the
                // selected one.
                if (cmbItemProTools10.IsSelected)
                {
                    chkSpotWithHandles.Visibility = Visibility.Visible;
                }
                else
                {
                    chkSpotWithHandles.Visibility = Visibility.Hidden;
                }


            }
            catch { }


        }

        /*--------------------------------------------*/
        private void cmbPyramix_IsSelected(object sender, RoutedEventArgs e)
        /*--------------------------------------------*/
        {
            try
            {
                // For this target every optional control is hidden, including the override label.
                chkFollowSessionFolder.Visibility = Visibility.Hidden;
                chkAutoSwitchingPaths.Visibility = Visibility.Hidden;
                chkSpotWithHandles.Visibility = Visibility.Hidden;
                lblTargetDAW.Visibility = Visibility.Hidden;
                cmbLanguage.Visibility = Visibility.Hidden;
                lblActiveProject.Visibility = Visibility.Hidden;
                lblActiveTitle.Visibility = Visibility.Hidden;
                sliderDelay.Visibility = Visibility.Hidden;
                lblDelay.Visibility = Visibility.Hidden;
                mnuRegionName.Visibility = Visibility.Hidden;
                radioSonarProducer.Visibility = Visibility.Hidden;
                radioSonarEssential.Visibility = Visibility.Hidden;
                lblSKI.Visibility = Visibility.Hidden;
                lblOverride.Visibility = Visibility.Hidden;
                chkSpotInLine.Visibility = Visibility.Hidden;
            }
            catch { }


        }

        /*--------------------------------------------*/
        private void cmbGenericvDAW_Selected(object sender, RoutedEventArgs e)
        /*--------------------------------------------*/
        {
            try
            {
                chkFollowSessionFolder.Visibility = Visibility.Hidden;
                chkAutoSwitchingPaths.Visibility = Visibility.Hidden;
                chkSpotWithHandles.Visibility = Visibility.Hidden;
                lblTargetDAW.Visibility = Visibility.Visible;
                cmbLanguage.Visibility = Visibility.Visible;
                lblActiveProject.Visibility = Visibility.Hidden;
                lblActiveTitle.Visibility = Visibility.Hidden;
                sliderDelay.Visibility = Visibility.Visible;
                lblDelay.Visibility = Visibility.Visible;
                mnuRegionName.Visibility = Visibility.Hidden;
                radioSonarProducer.Visibility = Visibility.Hidden;
                radioSonarEssential.Visibility = Visibility.Hidden;
                lblSKI.Visibility = Visibility.Hidden;
                chkSpotInLine.Visibility = Visibility.Hidden;

                // currUser holds the documents folder path, not a user name. lblOverride is shown
                // only when keysOverride.txt exists there; otherwise it keeps whatever visibility
                // it had before.
                string currUser = self.GetMyDocPath();
                if (File.Exists(currUser + "keysOverride.txt"))
                {
                    lblOverride.Visibility = Visibility.Visible;
                }
            }
            catch { }


        }

        /*--------------------------------------------*/
        private void cmbSonar_Selected(object sender, RoutedEventArgs e)
        /*--------------------------------------------*/
        {
            try
            {
                chkFollowSessionFolder.Visibility = Visibility.Hidden;
                chkAutoSwitchingPaths.Visibility = Visibility.Hidden;
                chkSpotWithHandles.Visibility = Visibility.Hidden;
                lblTargetDAW.Visibility = Visibility.Visible;
                cmbLanguage.Visibility = Visibility.Visible;
                lblActiveProject.Visibility = Visibility.Hidden;
                lblActiveTitle.Visibility = Visibility.Hidden;
                sliderDelay.Visibility = Visibility.Visible;
                lblDelay.Visibility = Visibility.Visible;
                mnuRegionName.Visibility = Visibility.Hidden;
                // The two Sonar radio buttons are the only difference from the generic-DAW
                // handler's visibility set.
                radioSonarProducer.Visibility = Visibility.Visible;
                radioSonarEssential.Visibility = Visibility.Visible;
                lblSKI.Visibility = Visibility.Hidden;
                chkSpotInLine.Visibility = Visibility.Hidden;

                string currUser = self.GetMyDocPath();
                if (File.Exists(currUser + "keysOverride.txt"))
                {
                    lblOverride.Visibility = Visibility.Visible;
                }


            }
            catch { }


        }

        /*-------------------------------------------*/
        private void ShuffleMode(bool bMinto)
        /*-------------------------------------------*/
        {
            try
            {
                // The results tab is checked first, then continuous play is turned on, before
                // random playback starts.
                if (tabResults.IsChecked == false)
                {
                    tabResults.IsChecked = true;
                }
                chkContinue.IsChecked = true;
                // btnPlayRandom_Clk is called directly with null event args. Shuffle is set only
                // after that call returns.
                btnPlayRandom_Clk(this, null);
                chkShuffle.IsChecked = true;

                if (bMinto)
                {

                    // Only bMinto mode shows the marker label with the escape hint and starts its
                    // storyboard.
                    lblMarker.Visibility = Visibility.Visible;

                    lblMarker.Content = "Minto Mode Enabled - (ESC to Exit)";
                    ShowMinto_BeginStoryboard1.Storyboard.Begin();
                }
            }
            catch { }
        }

        #endregion

        #endregion
        /*-------------------------------------------------------*/
        private Point GetSilence(string file, int threshold)
        /*------------------------------------------------------*/
        {
            // 50000 shorts equal 100000 bytes, which exactly fits the largest read below (the
            // 100000-byte backward read).
            short[] data = new short[50000];
            long n = 0;
            int stream = 0;
            long position = 0;
            Point point = new Point(-1, -1);
            try
            {
                // A decode-only stream lets samples be pulled without playing them. With no float
                // flag, BASS returns 16-bit samples, which is why the data is read into shorts and
                // byte counts are halved.
                stream = Bass.BASS_StreamCreateFile(
                  file,
                  0,
                  0,
                  BASSFlag.BASS_STREAM_DECODE);

                // A failed stream returns (-1,-1) from inside the try block, so SkipSilence at the
                // end is not reached. The finally block still runs but has no stream to free.
                if (stream == 0)
                {
                    Utils.LogWrite(
                      LogEventType.Error,
                      string.Format("GetSilenceLength: Couldn't create BASS stream (error = %{0})", Bass.BASS_ErrorGetCode()));
                    return point;
                }

                // The forward scan reads chunks until the stream stops or a sample louder than
                // threshold is found.
                while (Bass.BASS_ChannelIsActive(stream) != BASSActive.BASS_STOPPED)
                {
                    // Each read asks for 20000 bytes, which is 10000 samples. The returned byte
                    // count is turned into a sample count for the loops.
                    int bytes = Bass.BASS_ChannelGetData(stream, data, 20000);
                    bytes /= sizeof(short);
                    int i = 0;
                    // This counts the leading samples whose absolute value is at or below
                    // threshold.
                    while (i < bytes && Math.Abs(data[i]) <= threshold)
                    {
                        i++;
                    }

                    // n is a running byte offset, so a fully quiet chunk advances it by the whole
                    // chunk.
                    n += (i * sizeof(short));

                    // When a loud sample sits at index i, the code steps back while samples stay
                    // above threshold/4. For example, with threshold 400 and the first sample over
                    // 400 at i=300, n first grows by 600 and then drops 2 bytes for each preceding
                    // sample over 100.
                    if (i < bytes)
                    {
                        while (i > 0 && Math.Abs(data[i]) > (threshold / 4))
                        {
                            --i;
                            n -= sizeof(short);
                        }
                        break;
                    }
                }

                // X is the start byte offset. If no sample ever passed threshold, n equals all the
                // bytes decoded.
                point.X = (double)n;
                // BASS_ChannelGetLength returns the stream length in bytes, so the backward scan
                // and n use the same unit.
                position = Bass.BASS_ChannelGetLength(stream);

                // The backward scan walks 100000-byte windows down from the end and stops once a
                // window start reaches the start offset n. It always ends, because position
                // bottoms out at 0 and n is never negative.
                while (position > n)
                {
                    // Position is clamped at 0, so the last window may overlap one already read.
                    position = position < 100000 ? 0 : position - 100000;


                    Bass.BASS_ChannelSetPosition(stream, position);
                    if (_SoundPlayer._IsSplitStereo)
                    {
                        Bass.BASS_ChannelSetPosition(stream,position);
                    }
                    // The read after the seek returns up to 100000 bytes, the window that starts
                    // at position.
                    int bytes = Bass.BASS_ChannelGetData(stream, data, 100000);
                    bytes /= sizeof(short);
                    int i = bytes;
                    // This scans from the window's end for the last sample above threshold/2,
                    // which is looser than the forward threshold. With threshold 400, tail samples
                    // over 200 count as sound.
                    while (i > 0 && Math.Abs(data[i - 1]) <= (threshold / 2))
                    {
                        --i;
                    }

                    if (i > 0)
                    {
                        // The end offset is the window start plus the bytes through that sample.
                        // For example, position 900000 and i=3000 give n=906000.
                        n = position + (i * sizeof(short));
                        break;
                    }
                }

                // If no tail sample is found after the start offset, n stays at the start offset,
                // so Y equals X.
                point.Y = (double)n;
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "GetSilence:" + ex.Message);
            }
            finally
            {
                // The stream handle is freed only when one was created, and this runs on the
                // success path and after an exception alike.
                if (stream != 0)
                {
                    Bass.BASS_StreamFree(stream);
                }
            }

            // Offsets are truncated to int and applied even after a caught exception, using
            // whatever point holds at that time.
            SkipSilence((int)point.X, (int)point.Y);
            return point;
        }
        /*--------------------------------------------*/
        private void SkipSilence(int x, int y)
        /*--------------------------------------------*/
        {
            // Skipping applies only when the menu option is on, no in-marker is shown, and _zoomed
            // is false. Otherwise the end marker is cleared.
            if (mnuSkipSilence.IsChecked == true &&
                mrkIn.Visibility == Visibility.Hidden &&
                _zoomed == false)
            {
                SelectedRow sel = GetFileInfo();

                // When start equals end, the method returns without touching mrkEndTime, so any
                // earlier marker stays.
                if (x == y)
                {
                    return;
                }
                // The start is seeked only for uncompressed files and only when it is past 5000
                // bytes, so a very short leading silence is left to play. In split-stereo mode the
                // second stream is seeked to the same offset.
                if (sel.isUnCompressedFile() && x > 5000)
                {
                    Bass.BASS_ChannelSetPosition(_SoundPlayer.Stream, x);
                    if (_SoundPlayer._IsSplitStereo)
                    {
                        Bass.BASS_ChannelSetPosition(_SoundPlayer.Stream2,x);
                    }
                }
                // An end marker is set only when more than 55000 bytes lie between start and end.
                // It is converted to seconds with the player stream's format.
                if (y - x > 55000)
                {

                    mrkEndTime = Bass.BASS_ChannelBytes2Seconds(_SoundPlayer.Stream, y);
                }
                else
                {
                    mrkEndTime = -1;
                }
            }
            else
            {
                mrkEndTime = -1;
            }
        }

        /*-------------------------------------------------------------------*/

        #region DisplayCheckbox Events

        private void mnuDisplayAllRecords_Checked(object sender, RoutedEventArgs e)
        {
            /*----------------------------------------------------------*/
            if (mnuDisplayVisibleRecords != null)
            {
                // The null checks cover the handler running before the sibling menu items exist.
                // In that case the siblings are not unchecked and no mode is applied.
                mnuDisplayVisibleRecords.IsChecked = false;
            }

            if (mnuDisplayHiddenRecords != null)
            {
                mnuDisplayHiddenRecords.IsChecked = false;
            }

            // settings.iHideMe changes only when both siblings exist. These handlers use -1 for
            // all records, 0 for visible only and 1 for hidden only.
            if ((mnuDisplayVisibleRecords != null) && (mnuDisplayHiddenRecords != null))
            {
                settings.iHideMe = -1;
                mnuDisplayAllRecords.IsChecked = true;

                // The results are refreshed with the new filter only if a search has already run.
                if (bSearched == true)
                {
                    FillResults(true, 0);
                    lblInfo.Content = "ALL Records Shown!!";
                    InfoAnimation_BeginStoryboard.Storyboard.Begin();
                }
            }
        }

        private void mnuDisplayVisibleRecords_Checked(object sender, RoutedEventArgs e)
        {
            /*----------------------------------------------------------*/
            if (mnuDisplayAllRecords != null)
            {
                // Unchecking a sibling raises its Unchecked handler, which re-checks it only while
                // iHideMe still holds that sibling's value.
                mnuDisplayAllRecords.IsChecked = false;
            }

            if (mnuDisplayHiddenRecords != null)
            {
                mnuDisplayHiddenRecords.IsChecked = false;
            }

            if ((mnuDisplayAllRecords != null) && (mnuDisplayHiddenRecords != null))
            {
                // iHideMe is set to 0 before the item is re-checked, so the sibling Unchecked
                // handlers no longer see their own mode as current.
                settings.iHideMe = 0;
                mnuDisplayVisibleRecords.IsChecked = true;

                if (bSearched == true)
                {
                    FillResults(true, 0);
                    lblInfo.Content = "Visible Records Shown!!";
                    InfoAnimation_BeginStoryboard.Storyboard.Begin();
                }
            }
        }

        private void mnuDisplayHiddenRecords_Checked(object sender, RoutedEventArgs e)
        {
            /*---------------------------------------------------------*/
            if (mnuDisplayAllRecords != null)
            {
                mnuDisplayAllRecords.IsChecked = false;
            }

            if (mnuDisplayVisibleRecords != null)
            {
                mnuDisplayVisibleRecords.IsChecked = false;
            }

            if ((mnuDisplayAllRecords != null) && (mnuDisplayVisibleRecords != null))
            {
                // 1 selects hidden records only, and FillResults reads this setting when the
                // results are refreshed.
                settings.iHideMe = 1;
                mnuDisplayHiddenRecords.IsChecked = true;

                if (bSearched == true)
                {
                    FillResults(true, 0);
                    lblInfo.Content = "Hidden Records Shown!!";
                    InfoAnimation_BeginStoryboard.Storyboard.Begin();
                }
            }
        }

        private void mnuDisplayAllRecords_Unchecked(object sender, RoutedEventArgs e)
        {
            /*-------------------------------------------------------------*/
            if (settings.iHideMe == -1)
            {
                // Re-checking while this item's mode is still current means a click on the active
                // item cannot leave no display mode checked.
                mnuDisplayAllRecords.IsChecked = true;
            }
        }

        private void mnuDisplayVisibleRecords_Unchecked(object sender, RoutedEventArgs e)
        {
            /*-------------------------------------------------------------*/
            if (settings.iHideMe == 0)
            {
                // This is the same rule as for the all-records item, keyed on iHideMe value 0.
                mnuDisplayVisibleRecords.IsChecked = true;
            }
        }

        private void mnuDisplayHiddenRecords_Unchecked(object sender, RoutedEventArgs e)
        {
            /*-------------------------------------------------------------*/
            if (settings.iHideMe == 1)
            {
                // This is the same rule, keyed on iHideMe value 1.
                mnuDisplayHiddenRecords.IsChecked = true;
            }
        }

        #endregion

        #region SkipSilence Events

        /*--------------------------------------------------------*/
        private void mnuSkipSilence_Unchecked(object sender, RoutedEventArgs e)
        /*--------------------------------------------------------*/
        {
            // Turning skipping off clears the end marker right away rather than waiting for the
            // next GetSilence call.
            mrkEndTime = -1;

            if (mnuMainSkipSilence != null)
            {
                // The two skip-silence menu items mirror each other. WPF raises Checked or
                // Unchecked only when the value actually changes, so this mutual setting stops
                // after one round.
                mnuMainSkipSilence.IsChecked = false;
            }
        }

        /*--------------------------------------------------------*/
        private void mnuSkipSilence_Checked(object sender, RoutedEventArgs e)
        /*--------------------------------------------------------*/
        {
            if (mnuMainSkipSilence != null)
            {
                mnuMainSkipSilence.IsChecked = true;
            }
        }

        /*--------------------------------------------------------*/
        private void mnuMainSkipSilence_Checked(object sender, RoutedEventArgs e)
        /*--------------------------------------------------------*/
        {
            // This mirrors the main menu item onto mnuSkipSilence, whose own handlers then run.
            mnuSkipSilence.IsChecked = true;
        }

        /*--------------------------------------------------------*/
        private void mnuMainSkipSilence_UnChecked(object sender, RoutedEventArgs e)
        /*--------------------------------------------------------*/
        {
            mnuSkipSilence.IsChecked = false;
        }

        #endregion

        #region Entity Actions

        /*---------------------------------------------------------*/
        public void HideEntitiesWith(string field, string value)
        /*---------------------------------------------------------*/
        {
            // Playback is stopped first, so a hidden record is not left playing.
            _SoundPlayer.Stop();

            // This local dbc shadows the class field, unlike ShowEntitiesWith and
            // SearchEntitiesWith, which assign the field.
            DatabaseController_New dbc = new DatabaseController_New();



            try
            {
                // An early return here still runs the finally block, so Close is called even when
                // Open failed.
                if (!dbc.Open())
                {
                    ShowError("HideEntitiesWith", "Couldn't open current database");
                    return;
                }

                // result will be returned values if result returned 
                if (dbc.HideEntitiesWith(field, value) > 0)
                {
                    // The grid is refreshed and focused only when the controller reports a
                    // positive count, so a zero count leaves the current results as they are.
                    FillResults(true, 0);
                    Keyboard.Focus(dataGridResults);
                }
            }
            catch (Exception e)
            {
                ShowError("HideEntitiesWith", e.Message);
                return;
            }
            finally
            {
                dbc.Close();
            }
        }

        /*-------------------------------------------------------------*/
        public void ShowEntitiesWith(string field, string value)
        /*-------------------------------------------------------------*/
        {
            _SoundPlayer.Stop();
            // This assigns the class field dbc, so the finally block closes the shared controller.
            dbc = new DatabaseController_New();

            try
            {
                string strConnStringForDB = String.Format("Data Source={0}; Version=3; New=False; FailIfMissing=True", settings.strDatabase);
                if (!dbc.Open())
                {
                    ShowError("ShowEntitiesWith", "Couldn't open current database");
                    return;
                }

                // result will be returned values if result returned 
                if (dbc.ShowEntitiesWith(field, value) > 0)
                {
                    // A refresh happens only when the controller reports a positive count.
                    FillResults(true, 0);
                    Keyboard.Focus(dataGridResults);
                }
            }
            catch (Exception e)
            {
                ShowError("ShowEntitiesWith", e.Message);
                return;
            }
            finally
            {
                dbc.Close();
            }
        }


        /// <summary>
        /// Sets the search box values, and populates the search grid with the data.
        /// </summary>
        /// <param name="field">The name of the database field.</param>
        /// <param name="value">The value in the database field.</param>
        public void SearchEntitiesWith(string field, string value)
        {
            // All four search boxes are cleared first, so the new value is the only search term
            // used.
            txtBoxSearch1.Clear();
            txtBoxSearch2.Clear();
            txtBoxSearch3.Clear();
            txtBoxSearch4.Clear();

            // The field is capitalized so it can be compared with CapitalizeWords of each combo's
            // text.
            field = Utils.CapitalizeWords(field);
            _SoundPlayer.Stop();

            dbc = new DatabaseController_New();

            try
            {
                if (!dbc.Open())
                {
                    ShowError("ShowEntitiesWith", "Couldn't open current database");
                    return;
                }

                if (!string.IsNullOrEmpty(field) && !string.IsNullOrEmpty(value))
                {
                    bool isReady = false;

                    // Combos are checked in order 1 to 4, and the first whose capitalized text
                    // equals field receives the value.
                    if (Utils.CapitalizeWords(cboSearch1.Text) == field)
                    {
                        txtBoxSearch1.Text = value;
                        isReady = true;
                    }
                    else if (Utils.CapitalizeWords(cboSearch2.Text) == field)
                    {
                        txtBoxSearch2.Text = value;
                        isReady = true;
                    }
                    else if (Utils.CapitalizeWords(cboSearch3.Text) == field)
                    {
                        txtBoxSearch3.Text = value;
                        isReady = true;
                    }
                    else if (Utils.CapitalizeWords(cboSearch4.Text) == field)
                    {
                        txtBoxSearch4.Text = value;
                        isReady = true;
                    }
                    else if (cboSearch3.Items.Contains(field))
                    {
                        // When none of the four combos shows the field but cboSearch3's items
                        // contain it, the value goes into slot 4 and cboSearch4 is set to that
                        // field.
                        isReady = true;

                        txtBoxSearch4.Text = value;
                        cboSearch4.SelectedValue = field;
                    }

                    // result will be returned values if result returned 
                    if (isReady)
                    {
                        // FillResults runs only when some slot took the value. An empty or null
                        // field or value skips the search, though the controller is still opened
                        // and closed.
                        FillResults(true, 0);
                    }
                }
            }
            catch (Exception e)
            {
                ShowError("SearchEntitiesWith", e.Message);
                return;
            }
            finally
            {
                dbc.Close();
            }
        }

        #endregion

        #region Remove Entities

        /*-------------------------------------------------------------*/
        public void RemoveEntitiesWith(string field, string value)
        /*-------------------------------------------------------------*/
        {
            _SoundPlayer.Stop();

            // The user is asked to confirm before the database is opened, and any answer other
            // than Yes returns without deleting.
            MessageBoxResult confirmation = ShowQuestion("Are you sure you want to delete records?", "");

            if (confirmation != MessageBoxResult.Yes) return;

            // Like HideEntitiesWith, this uses a local controller that shadows the class field.
            DatabaseController_New dbc = new DatabaseController_New();
            try
            {

                if (!dbc.Open())
                {
                    ShowError("RemoveEntitiesWith", "Couldn't open current database");
                    return;
                }

                // result will be returned values if result returned 
                if (dbc.RemoveEntitiesWith(field, value) > 0)
                {
                    // After a positive delete count, the results are reloaded so the removed
                    // records disappear, and keyboard focus returns to the grid.
                    FillResults(true, 0);
                    Keyboard.Focus(dataGridResults);
                }
            }
            catch (Exception e)
            {
                ShowError("RemoveEntitiesWith", e.Message);
                return;
            }
            finally
            {
                dbc.Close();
            }
        }

        #endregion
        /*---------------*/
    }
}
