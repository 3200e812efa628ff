/*
 * Handles main-window menu commands, edition gating and switching the active database.
 * SetVersionControl pushes the current edition to the other view-model singletons and rebuilds the
 * menu. New, opened and dropped database files go through ProcessHotSwapDBBox(string), which calls
 * the three-argument ProcessOlderDB. That method copies or converts the file into the app database
 * folder and reports the final path back, and then SelectedHotSwapDB is set. OpenDB re-registers
 * services, waits on a pool thread, then reloads the node tree on the UI thread.
 * IsProcessingOldDB, IsFromDnD, IsUpgraded and IsNewCreateDB are shared flags set along this path.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Reactive.Linq;
using System.Threading;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using elvezo.Models;
using elvezo.Views;
using elvezo.MenuBinding;
using elvezo.Models.Options;
using elvezo.Database;
using elvezo.Database.Domain.Entities;
using elvezo.Helper;
using Dock.Avalonia.Controls;
using Dock.Model;
using Dock.Model.Controls;
using Dock.Model.Core;
using FluentAvalonia.UI.Controls;
using ReactiveUI;
using Un4seen.Bass;
using Un4seen.Bass.AddOn.Tags;
using elvezo.Model.Menu;
using elvezo.Model.Services;
using elvezo.Model.Enums;
using System.Reactive.Concurrency;
using Avalonia.Controls.Presenters;
using Avalonia.Metadata;
using elvezo.Services;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.NodeTree;
using elvezo.Views.Documents;
using System.IO.Compression;
using System.Collections.Immutable;
using System.Security.Policy;
using Avalonia.Media.Immutable;
using Avalonia.Remote.Protocol;
using ReactiveUI;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using elvezo.Database;
using elvezo.Database.Domain.Entities;
using elvezo.MenuBinding;
using elvezo.Models;
using elvezo.Models.Options;
using elvezo.ViewModels.Options;
using elvezo.ViewModels.Tools;
using elvezo.Views;
using elvezo.Views.Options;
using elvezo.Views.Tools;
using Dock.Model.Mvvm.Controls;
using FluentAvalonia.UI.Controls;
using Microsoft.Extensions.DependencyInjection;
using elvezo.MenuBinding;
using elvezo.Model.Enum;
using Avalonia.Threading;
using elvezo.Model.Menu;
using elvezo.License;
using elvezo.Model.Services;
using elvezo.Model.Enums;
using FluentAvalonia.UI.Controls;

namespace elvezo.ViewModels;

public partial class MainWindowViewModel : ReactiveObject
{
    #region Events

	private void OnGotoManageDBOption()
	{
		// Does nothing while a database operation is running, so the options page can't open on
		// database management mid-operation.
		if (Instance.IsDBProcessing())
			return;
        
        // The tab is recorded before the page is shown. The explicit navigation is skipped when no
        // OptionsView instance exists yet.
        elvezoOptions.Instance.MainOption.LastOpenedOptionTab = OptionTabs.ManageDatabase;
        
        elvezoFactory.Instance.ShowOptionsPage();
        OptionsView.Instance?.OptionNavigate(typeof(ManageDatabaseOptionView));
	}

	private void OnCopyFile()
	{
		CopyFile();
	}


	private void OnAddMarkers()
	{
		// With the yellow marker visible the new marker is a region; otherwise it is a single cue
		// point.
		if (WaveformViewModel.Instance.mrkInYellowVisible)
		{
			MarkersViewModel.Instance.OnAddRegion();
		}
		else
		{
			MarkersViewModel.Instance.OnAddCue();
		}
	}

	private void OnAddLoopPoint()
	{
		// A loop needs the yellow marker; without it the command does nothing.
		if (WaveformViewModel.Instance.mrkInYellowVisible)
		{
			MarkersViewModel.Instance.OnAddLoop();
		}
	}

	#endregion

	/// <summary>
	/// Applies the current edition everywhere: first the local feature switches, then each view
	/// model's UpdateVersion, then the menu, title flags and server tab. Several singletons are
	/// dereferenced without a null check, so they must exist before this runs, unlike the ones
	/// called with ?.
	/// </summary>
	public void SetVersionControl()
	{
		SearchBarViewModel.Instance.IsAutoComplete = true;

		// Every edition except Premium disables the internal thesaurus and hides the waveform edit
		// menu and buttons. Premium only re-shows the menu; bShowEditBtns is left as it was.
		if (Version != VersionControl.Premium)
		{
			if (ThesaurusOptionViewModel.Instance != null) ThesaurusOptionViewModel.Instance.IsInternalDisable = true;
            if (WaveformViewModel.Instance != null) WaveformViewModel.Instance.IsMnuEditVisible = false;
            if (WaveformViewModel.Instance != null) WaveformViewModel.Instance.bShowEditBtns = false;
		}
		else
		{
            if (WaveformViewModel.Instance != null) WaveformViewModel.Instance.IsMnuEditVisible = true;
		}

        ResultsViewModel.Instance.UpdateVersion(Version);
		DetailsViewModel.Instance.UpdateVersion(Version);
		NodeTreeViewModel.Instance.UpdateVersion(Version);
		WaveformViewModel.Instance.UpdateVersion(Version);
		WaveformOptionViewModel.Instance?.UpdateVersion(Version);
		MetadataOptionViewModel.Instance?.UpdateVersion(Version);
		GeneralOptionViewModel.Instance?.UpdateVersion(Version);
		TargetAppsOptionViewModel.Instance?.UpdateVersion(Version);
		SearchBarViewModel.Instance?.UpdateVersion(Version);
		CommandBarViewModel.Instance?.UpdateVersion(Version);
        UCSTreeViewModel.Instance?.UpdateVersion(Version);
        RenameViewModel.Instance.UpdateVersion(Version);
        ManageDBOptionViewModel.Instance?.UpdateVersion(Version);
        ProcessViewModel.Instance?.UpdateVersion(Version);
		InfoStripViewModel.Instance?.UpdateVersion(Version);
		KeyBindingService.Instance.UpdateVersion(Version);
		ImportWindowViewModel.Instance.UpdateVersion(Version);
		TeamsOptionViewModel.Instance.UpdateVersion(Version);

		// Main Menus
		MenuViewModel = MainMenuService.Instance.GetMainMenu();
		MenuItems = MenuViewModel.Items;

		// Title
		if (Version == VersionControl.Free)
		{
			// For a trial licence only IsTrialVersion is set; TitleInfo and IsFreeVersion keep
			// their earlier values.
			TitleInfo = "FREE Edition";
			IsFreeVersion = true;
		}
		else if (LicenseWindowViewModel.Instance != null && LicenseWindowViewModel.Instance.ActivatedLicense != null && LicenseWindowViewModel.Instance.ActivatedLicense.GetLicense() is TrialLicense)
		{
			IsTrialVersion = true;
		}
		else
		{
			TitleInfo = "";
			IsFreeVersion = false;
			IsTrialVersion = false;
		}

		// Server Tab Control
		if (Version > 0)
		{
			// Any edition whose enum value is above zero shows the server tab; nothing here hides
			// it again.
			LicenseWindowViewModel.Instance.IsVisibleServerTab = true;
		}
	}

	/// <summary>
	/// Creates the factory and root layout only when they are missing. It then reloads and
	/// initialises the layout and navigates it to "Home". AddFactoryEvents runs on every call, not
	/// only when the factory is new.
	/// </summary>
	public void ReloadFactory()
	{
		if (Factory == null)
        {
		   Factory = new elvezoFactory(elvezoOptions.Instance);
        }    
		
        AddFactoryEvents(Factory);

		if (Layout == null)
		{
			Layout = Factory?.CreateLayout() as IRootDock;
		}

		// Reload, init and navigation all need a layout, so a failed CreateLayout cast leaves the
		// layout untouched.
		if (Layout != null)
		{
			((elvezoFactory) Factory)?.ReloadLayout();
			
            Factory?.InitLayout(Layout);
			
            Layout?.Navigate.Execute("Home");
		}
	}

    private void OnShowTaglistPage()
    {
        elvezoFactory.Instance.ShowTaglistPage();
    }

	private void OnShowOptionsPage()
	{
        elvezoFactory.Instance.ShowOptionsPage();
	}

    public void CheckForUpdates()
    {
	    Utils.OpenUrl("https://vendor.example/latest-builds/");
    }
    
    private void OpenOnlineUserManual()
    {
        Utils.OpenUrl("https://vendor.example/kb/intro/");
    }
    
    private void OpenOnlineGetSupport()
    {
	    // The Free edition gets a warning message instead of the support page.
	    if (Instance.Version == VersionControl.Free)
		    Utils.ShowMessage(LogEventType.Warning, "elvezo FREE Does NOT Have Support:",  "UNLESS you are having troubles launching the program.  Upgrade to a 'Premium Edition to get full Support for other issues you run into."); 
	    else
			Utils.OpenUrl("https://vendor.example/my-account/get-support/");
    }

    private void OnNewDB(bool bSharedDB)
    {
	    NewDB(bSharedDB, null);
    }
    
    /// <summary>
    /// Asks for a name, builds a unique path in the local or shared database folder, and creates
    /// the file while a progress dialog shows. A local database is then activated. A shared one is
    /// only handed to completedAction, which may be null.
    /// </summary>
    public async void NewDB(bool bSharedDB, Action<string> completedAction)
	{
		if (Instance.IsDBProcessing())
			return;

		var dbPath = "";
		if (bSharedDB)
		{
			dbPath = Utils.GetAppSharedDatabasePath();
		}
		else
		{
			dbPath = Utils.GetAppDatabasePath();
		}

		var res = await Utils.ShowInputDialog("Create Database", "", "/Assets/BHDatabaseDouble.svg");
		// A null or empty answer means the dialog was cancelled.
		if (res == null || res.Length == 0)
			return;

		if (Utils.ContainsInvalidChars(res))
		{
			Utils.ShowMessage(LogEventType.Warning, "That File Name Contained Invalid Characters", "The database was not createad.  Try again with non-illegal chars.  ;-)");
			return;
		}

		// The extension check ignores case: "Foley" becomes "Foley.db", while "Foley.DB" is kept.
		if (!res.ToLower().EndsWith(".db"))
			res = res + ".db";
		// Shared databases get the prefix in front of the whole name, so "Foley" ends up as
		// "(S)Foley.db".
		if (bSharedDB)
			res = "(S)" + res;

		dbPath = Path.Combine(dbPath, res);
		// An existing file is never overwritten; the user has to pick another name.
		if (File.Exists(dbPath))
		{
			Utils.ShowMessage(LogEventType.Error, "Duplicate Database:", res + " already Exists!\nPlease choose another name.");
			return;
		}
		
	    ShowProgressDialog($"Creating New Database '{res}'", "Please Wait...", "", true);

        DBUtils.CreateDatabase(dbPath, bSharedDB, () =>
		{
			HideProgressDialog();
			Utils.ShowInfoMessage(LogEventType.Debug, "Create Database:", "New Database created...Preparing to activate it.", 3000);

			if (!bSharedDB)
			{
				// The path lies inside the app database folder, so ProcessOlderDB calls back
				// synchronously. The selection therefore happens while IsNewCreateDB is true, and
				// the flag is cleared right after.
				IsNewCreateDB = true;
				ProcessHotSwapDBBox(dbPath);
				IsNewCreateDB = false;
			}
			else
			{
				if (completedAction != null)
		            completedAction(dbPath);
			}
		});
	}

    private async void OnOpenDB()
    {
		if (Instance.IsDBProcessing())
			return;

		var window = MainWindow.Instance;
		var storageProvider = window.StorageProvider;

		// Only a single file with the .db pattern can be picked.
		var options = new FilePickerOpenOptions { AllowMultiple = false, FileTypeFilter = new List<FilePickerFileType> { new FilePickerFileType("Database File") { Patterns = new[] { "*.db" } } } }; 
		var files = await storageProvider.OpenFilePickerAsync(options);

		if (files != null && files.Count == 1)
		{
			// The unescaped URI path is used by default. For a URI whose host type isn't Basic,
			// such as one naming a server, LocalPath gives the usable file path instead.
			string path = Helper.Utils.UnescapeDataString(files[0].Path.AbsolutePath);
			if (files[0].Path.HostNameType != UriHostNameType.Basic)
				path = files[0].Path.LocalPath;
			ProcessHotSwapDBBox(path);
		}
    }

    /// <summary>
    /// Acts only on files in the old format; for any other file completedAction is never called.
    /// The user may decline, and then the original path is reported with false. Otherwise the file
    /// is converted into the app database folder on a background worker. Exceptions thrown before
    /// the worker starts are swallowed.
    /// </summary>
    public async void ProcessOlderDB(string olderDbPath, Action<string, bool> completedAction)
    {
		try
		{
			var defaultDBPath = Utils.GetAppDatabasePath();

			if (DBUtils.IsOldDB(olderDbPath))
			{
				var asked = await Utils.ShowQuestion("Old Database Format Detected:", "Convert and replace this database to new 6.x format?", false);
				if (asked != FluentAvalonia.UI.Controls.ContentDialogResult.Primary)
				{
					completedAction.Invoke(olderDbPath, false);
					return;
				}

				var filename = Path.GetFileNameWithoutExtension(olderDbPath);
				// Name example: "Library.db" becomes "Library (6.x).db", then "Library
				// (6.x)-1.db", "-2" and so on while those exist. A name already ending in "(6.x)"
				// gets no second suffix.
				var six = " (6.x)";
				if (filename.EndsWith("(6.x)"))
					six = "";
				var defdbname = filename + six + ".db";

				var newFilePath = Path.Combine(defaultDBPath, defdbname);
				int cnt = 1;
				while (File.Exists(newFilePath))
				{
					defdbname = filename + six + "-"+cnt+".db";
					newFilePath = Path.Combine(defaultDBPath, defdbname);
					cnt++;
				}
				ShowProgressDialog("Converting Database...", "Converting '" + Path.GetFileNameWithoutExtension(olderDbPath) + "' to the newer 6.x format", "Please Wait...", true);

				// The conversion runs on the worker thread. The completion handler hides the
				// dialog and invokes the callback once, with either the new path or the original
				// one.
				var worker = new BackgroundWorker();
				worker.DoWork += delegate (object sender, DoWorkEventArgs e)
				{
					e.Result = DBUtils.ConvertOldDB(olderDbPath, newFilePath);
				};
				worker.RunWorkerCompleted += delegate (object sender, RunWorkerCompletedEventArgs e)
				{
					HideProgressDialog();
					// A failed conversion is reported and keeps the original, as not upgraded.
					bool isUpgraded = e.Error == null && (bool)e.Result;
					if (!isUpgraded)
						Utils.ShowInfoMessage(LogEventType.Error, "Couldn't Convert Database:", "'" + Path.GetFileName(olderDbPath) + "' could not be converted to the newer 6.x format");
					completedAction.Invoke(isUpgraded ? newFilePath : olderDbPath, isUpgraded);
				};
				worker.RunWorkerAsync();
			}
		}
		catch
		{
			// ignored
		}
    }

    /// <summary>
    /// A path already under the app database folder (prefix compared case-insensitively) is
    /// reported back at once, unchanged and with false. Any other file is either copied there, for
    /// the current format, or converted, for the old format. In both cases the new path is
    /// reported.
    /// </summary>
    public async void ProcessOlderDB(string olderDbPath, bool isRename, Action<string, bool> completedAction)
    {
		var defaultDBPath = Utils.GetAppDatabasePath();
		var newFilePath = olderDbPath;

		if (!olderDbPath.ToLower().StartsWith(defaultDBPath.ToLower()))
		{
			// Any exception in here is reported and clears IsProcessingOldDB; completedAction is
			// then never called.
			try
			{
				// copy db to default db path
				if (!DBUtils.IsOldDB(olderDbPath))
				{
					// The notice is awaited, so copying starts only after the dialog is closed.
					await Utils.ShowDialog("This DB will be copied to the 'Databases' folder", "Once copied it will be loaded from this location. To view where, select 'Manage Databases' from the Database menu.", true);
					var filename = Path.GetFileNameWithoutExtension(olderDbPath);
					// A copy keeps its name: "Library.db", or "Library-1.db", "Library-2.db" when
					// taken.
					var six = "";
					var defdbname = filename + six + ".db";                    
                    newFilePath = Path.Combine(defaultDBPath, defdbname);
					int cnt = 1;
					while (File.Exists(newFilePath))
					{
						defdbname = filename + six + "-" + cnt + ".db";
						newFilePath = Path.Combine(defaultDBPath, defdbname);
						cnt++;
					}

					// The loop above already chose a free name, so overwrite never replaces an
					// existing database here.
					File.Copy(olderDbPath, newFilePath, true);
					// Blocks the calling thread for one second before the callback. The copy is
					// reported with false, because nothing was upgraded.
					System.Threading.Thread.Sleep(1000);
					completedAction.Invoke(newFilePath, false);
				}
				else // converting older db format
				{
                    var filename = Path.GetFileNameWithoutExtension(olderDbPath);
					var six = " (6.x)";
					if (filename.EndsWith("(6.x)"))
						six = "";
					// Without isRename the converted file keeps the plain name, so the same
					// numbering as for copies applies.
					if (!isRename) six="";
					var defdbname = filename + six + ".db";
                    
                    newFilePath = Path.Combine(defaultDBPath, defdbname);
					int cnt = 1;
					while (File.Exists(newFilePath))
					{
						defdbname = filename + six + "-"+cnt+".db";
						newFilePath = Path.Combine(defaultDBPath, defdbname);
						cnt++;
					}
					ShowProgressDialog("Converting Database...", "Converting '" + Path.GetFileNameWithoutExtension(olderDbPath) + "' to the newer 6.x format", "Please Wait...", true);

					var worker = new BackgroundWorker();
					worker.DoWork += delegate (object sender, DoWorkEventArgs e)
					{
						e.Result = DBUtils.ConvertOldDB(olderDbPath, newFilePath);
					};
					worker.RunWorkerCompleted += delegate (object sender, RunWorkerCompletedEventArgs e)
					{
						Instance.HideProgressDialog();
						// A failed conversion is reported and opens nothing; the flag the
						// callback would clear is cleared here.
						if (e.Error != null || !(bool)e.Result)
						{
							Utils.ShowInfoMessage(LogEventType.Error, "Couldn't Convert Database:", "'" + Path.GetFileName(olderDbPath) + "' could not be converted to the newer 6.x format");
							IsProcessingOldDB = false;
							return;
						}
						completedAction.Invoke(newFilePath, true);
					};
					worker.RunWorkerAsync();
				}
			}
            catch (Exception ex)
            {
				Utils.ShowInfoMessage(LogEventType.Error, "Couldn't Open Database:", "'" + Path.GetFileName(olderDbPath) + "': " + ex.Message);
				IsProcessingOldDB = false;
            }
		}
		else
		{
			completedAction.Invoke(newFilePath, false);
		}
    }

	/// <summary>
	/// On macOS the stored path is used as is. Elsewhere the path is rebuilt from folder and file
	/// name.
	/// </summary>
	private string GetFilePath(Sound sound)
	{
		var filePath = sound.path;
		if (!Utils.IsMacOS())
			filePath = Path.Combine(sound.folder, sound.filename);
		return filePath;
	}
    
    /// <summary>
    /// Opens a database file by path. The flag raised here is cleared in the callback, or by
    /// ProcessOlderDB when it reports a failure. A file already under the app folder is selected
    /// synchronously; others go through copy or conversion first.
    /// </summary>
    public void ProcessHotSwapDBBox(string dbPath)
    {
	    // Stays true until the callback runs, or until ProcessOlderDB reports a failure and
	    // clears it.
	    IsProcessingOldDB = true;
	    
		ProcessOlderDB(dbPath, true, (dbNewPath, isUpgraded) =>
        {
			// An existing list entry is reused on an exact, case-sensitive path match. A new entry
			// is built as a local database but is not added to HotSwapDBList here.
			HotSwapDBViewModel dbVM = HotSwapDBList.Where(x => x.FullPath == dbNewPath).FirstOrDefault();
			if (dbVM == null)
			{
				var fileName = Path.GetFileNameWithoutExtension(dbNewPath);
				dbVM = new HotSwapDBViewModel
				{
					Name = fileName,
					FullPath = dbNewPath,
					ConnectionString = dbNewPath,
					IsLocalDB = true
				};
			}
			
			IsUpgraded = isUpgraded;
            // The split-detection parameters take their drag-and-drop and upgrade state from the
            // shared flags before the selection changes.
            DetectSplitParams.IsNoException = true;
            DetectSplitParams.IsFromDnD = IsFromDnD;
			DetectSplitParams.IsOlderDB = isUpgraded;
            
			string fileName2 = Path.GetFileNameWithoutExtension(dbNewPath);
            SelectedHotSwapDB = dbVM;
			
			if (isUpgraded)
			{
				Utils.ShowInfoMessage(LogEventType.Information, "The Database was Upgraded:", $"'{fileName2}.db' was converted to the new (6.x) format and a copy was saved in the 'Databases' folder", 60000);
			}
			
			// Both flags are cleared only after the selection and the upgrade notice.
			IsProcessingOldDB = false; 
			IsFromDnD = false;
		});
    }

	/// <summary>
	/// Selects a database entry directly, with no copy or conversion. A remote database that fails
	/// the permission check is ignored. The entry is added to HotSwapDBList if that exact instance
	/// isn't there yet. All upgrade and drag-and-drop flags are reset.
	/// </summary>
	public void ProcessHotSwapDBBox(HotSwapDBViewModel vm)
	{
		// Check database access for shared databases
		if (vm.IsRemoteDB && !CanAccessRemoteDatabase(vm.Name))
		{
			return;
		}

		var foundVM = HotSwapDBList.Where(x => x == vm).FirstOrDefault();
		if (foundVM == null)
		{
			HotSwapDBList.Add(vm);
		}        
        
        IsUpgraded = false;
        DetectSplitParams.IsNoException = true;
        DetectSplitParams.IsFromDnD = false;
        DetectSplitParams.IsOlderDB = false;
		SelectedHotSwapDB = vm;
		IsProcessingOldDB = false; 
		IsFromDnD = false; 
	}
    
	/// <summary>
	/// Checks run in order: permissions or Teams off allows everything; no login denies; then the
	/// database must be listed and have HasAccess. Each denial shows its own warning.
	/// </summary>
	private bool CanAccessRemoteDatabase(string databaseName)
	{
		var session = UserSessionManager.Instance;
		
		// If permissions aren't enabled or Teams addon isn't enabled, allow all databases
		if (!session.PermissionsEnabled || !session.TeamsAddonEnabled)
		{
			return true; // Allow all databases if Teams addon isn't enabled
		}
		
		// If not authenticated, can't access remote databases when Teams is enabled
		if (!session.IsAuthenticated)
		{
			Utils.ShowInfoMessage(LogEventType.Warning, "Login Required:", $"Please login to access the remote database '{databaseName}'.");
			return false;
		}
		
		// Check if user has permission for this specific database
		var databases = TeamsOptionViewModel.Instance.SharedDatabases;
		// Names are matched case-insensitively, and the first match decides.
		var dbModel = databases.FirstOrDefault(d => d.DatabaseName.Equals(databaseName, StringComparison.OrdinalIgnoreCase));
		
		if (dbModel == null)
		{
			Utils.ShowInfoMessage(LogEventType.Warning, "Access Denied:", $"You don't have team access to the database '{databaseName}'.\nContact your administrator to request access.");
			return false;
		}
		
		if (!dbModel.HasAccess)
		{
			Utils.ShowInfoMessage(LogEventType.Warning, "Access Denied:", $"You don't have permission to access the database '{databaseName}'.\nContact your administrator to request access.");
			return false;
		}

		return true;
	}

	/// <summary>
	/// Re-registers the application services for the selected database, then loads it in stages.
	/// CollectActivatedCPs runs before UnConfigureService, while the old services are still in
	/// place. The shared state is set before any loading, and the wait dialog names LastDBItem from
	/// the options rather than the selected entry.
	/// </summary>
	public void OpenDB(bool bShowMessge = true)
	{
		try
		{
			NodeTreeViewModel.Instance.CollectActivatedCPs();
			((App)Application.Current).UnConfigureService();
			Application.Current.RegisterServices();
			
			// Set shared database state based on selected database
			UserSessionManager.Instance.IsCurrentDatabaseShared = SelectedHotSwapDB?.IsRemoteDB == true || SelectedHotSwapDB?.IsShareDB == true;
			
			ShowWaitDialog("Loading '" + Path.GetFileNameWithoutExtension(elvezoOptions.Instance.MainOption.LastDBItem.Name) + "' Database...", "Please wait...", false);
			// On a pool thread a remote provider is polled every 300 ms until it is ready, with no
			// time limit. Then 300 ms more pass before the tree reload and search run on the UI
			// thread.
			Scheduler.Schedule(RxApp.TaskpoolScheduler, () =>
			{
				// Wait for remote database provider to be ready before accessing trees
				if (SelectedHotSwapDB.IsRemoteDB)
				{
					var dbProvider = ((App)Application.Current).GetDBProvider();
					// Wait until provider is ready (doesn't require root trees anymore)
					while (!dbProvider.IsReady())
					{
						Thread.Sleep(300);
					}
				}
                Thread.Sleep(300);
                
                Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                {
                    // Errors while reloading are swallowed, so the wait dialog is still hidden and
                    // the registration check still runs.
                    try
                    {
                        NodeTreeViewModel.Instance.ReloadNodeTree(IsNewCreateDB);
                        ResultsViewModel.Instance.DoSearchWhenOpenDB();
			            SelectedHotSwapDB.IsOpened = true;
                    }
                    catch
                    {}

                    if (bShowMessge)
                    {
                        // The activation message is delayed 100 ms and reads IsFromDnD and
                        // IsUpgraded only when it runs, skipping it for dropped or upgraded
                        // databases.
                        Scheduler.Schedule(RxApp.TaskpoolScheduler, () =>
			            {
                            System.Threading.Thread.Sleep(100);
                            Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                            {
                                if (!IsFromDnD && !IsUpgraded)
                                {
                                    Utils.ShowMessage(LogEventType.Information, "Open Database:", "'" + Path.GetFileNameWithoutExtension(elvezoOptions.Instance.MainOption.LastDBItem.Name) + "' is now activated.");
                                }
                            });
                        });
                    }

                    HideWaitDialog();
                    
                    // Check if the newly opened database is shared but not registered with LLS
                    CheckSharedDatabaseRegistration();
                });
			});
		}
		catch
		{
			// ignored
		}
	}

	/// <summary>
	/// Warns when a local shared database is missing from the Teams shared-database list. The check
	/// is skipped for remote or non-shared databases, when Teams is off, or when that list is null
	/// or empty. The database UUID read from the file is compared with the registered UUIDs. Any
	/// error is only logged.
	/// </summary>
	private void CheckSharedDatabaseRegistration()
	{
		try
		{
			// Skip if not a shared database
			if (SelectedHotSwapDB == null || !SelectedHotSwapDB.IsShareDB || SelectedHotSwapDB.IsRemoteDB)
				return;

			// Skip if Teams addon not enabled
			if (!UserSessionManager.Instance.TeamsAddonEnabled)
				return;

			// Check if this database is in the shared databases list
			var sharedDBs = TeamsOptionViewModel.Instance?.SharedDatabases;
			if (sharedDBs == null || sharedDBs.Count == 0)
				return;

			var dbUUID = Utils.GetDatabaseUUID(SelectedHotSwapDB.FullPath);
			var dbName = Path.GetFileNameWithoutExtension(SelectedHotSwapDB.FullPath);

			var isRegistered = sharedDBs.Any(d => d.DatabaseUUID == dbUUID);
			if (!isRegistered)
			{
				Utils.DeepLogWrite($"Warning: Shared database '{dbName}' (UUID: {dbUUID}) is not registered with LLS");
				
				// Show user-friendly message
				Utils.ShowMessage(LogEventType.Warning, 
					"Database Not Registered:", 
					$"The shared database '(S){dbName}' is not registered with the License Server.\n\n" +
					"Team members won't see this database in their Remote tab.\n\n" +
					"To register it: Deactivate and re-activate the share on the 'Shared' tab while logged into Teams.");
			}
		}
		catch (Exception ex)
		{
			Utils.DeepLogWrite($"CheckSharedDatabaseRegistration error: {ex.Message}");
		}
	}


	private void OnFocusSearchBox()
	{
		// Playback is paused before the search box takes focus.
		soundPlayer.Pause();
		SearchBarViewModel.Instance.OnGotFocusSearchBox?.Invoke();
	}

	public void StartUpdateTimer()
	{
		_updateTimer.Start();
    }
    
    public void StopUpdateTimer()
    {
		_updateTimer.Stop();
    }

	/// <summary>
	/// Copies the two bundled Lua scripts into the Reaper script folder. Each is written only if
	/// missing, so existing files stay as they are. Copy failures are ignored. As async void, the
	/// caller continues without waiting for the copies.
	/// </summary>
	public async void CopyReaperScripts()
	{
		var desPath = Path.Combine(Utils.GetScriptReaperFolder(), "OpenAssociatedReaperProject_Script.lua");
		var utilPath = Path.Combine(Utils.GetScriptReaperFolder(), "Utilities.lua");
		
		if (!File.Exists(desPath))
		{
			try
			{
				using Stream inStream = AssetLoader.Open(new Uri("avares://elvezo/Assets/ReaperScripts/OpenAssociatedReaperProject_Script.lua"));
				using StreamWriter writer = File.CreateText(desPath);
				await inStream.CopyToAsync(writer.BaseStream);
				await writer.FlushAsync();  // Ensure all data is flushed
				
			}catch{}
		}
		
		if (!File.Exists(utilPath))
		{
			try
			{
				using Stream inStream = AssetLoader.Open(new Uri("avares://elvezo/Assets/ReaperScripts/Utilities.lua"));
				using StreamWriter writer = File.CreateText(utilPath);
				await inStream.CopyToAsync(writer.BaseStream);
				await writer.FlushAsync();  // Ensure all data is flushed
			}catch{}
		}
	}

	/// <summary>
	/// Startup for the loaded window, in this order: update timer, pitch reset, optional audio
	/// question, worker handlers, stream callback, backup timer and window hook. IsInitializing
	/// becomes false before the scripts are copied and the watcher starts.
	/// </summary>
	private void OnMainWindow_Loaded(EventArgs e)
	{
		Utils.LogWrite(LogEventType.Debug, "Boot - 13");
		// _updateTimer is created here, so StartUpdateTimer and StopUpdateTimer rely on the window
		// having loaded.
		_updateTimer = new BASSTimer(_updateInterval);
		_updateTimer.Tick += timerUpdate_Tick;
		_updateTimer.Start();

		PitchSliderViewModel.Instance.SetSliderPitch(0);
		Utils.LogWrite(LogEventType.Debug, $"Boot - 14");
		if (elvezoOptions.Instance.isAudioSettingMissed)
		{
			ShowAudioDeviceQuestion();
		}
		
		// Worker
		buildWaveformWorker.DoWork += buildWaveformWorker_DoWork;
		buildWaveformWorker.RunWorkerCompleted += buildWaveformWorker_RunWorkerCompleted;
		buildWaveformWorker.WorkerSupportsCancellation = true;

		restoreWorker.DoWork += restoreWorker_DoWork;
		restoreWorker.RunWorkerCompleted += restoreWorker_RunWorkerCompleted;
		Utils.LogWrite(LogEventType.Debug, $"Boot - 15");
		// The BASS download callback is kept in a field so the delegate stays reachable while
		// native code may call it.
		streamCreateUrlProc = StreamDownloadProc;

		StartBackupTimer();

		RegisterWndProcHander();
		Utils.LogWrite(LogEventType.Debug, $"Boot - 16");
		IsInitializing = false;


		// Reaper-Project Scripts
		this.CopyReaperScripts();
		Utils.LogWrite(LogEventType.Debug, $"Boot - 17");

		StartPTWatcher();
	}

    public void ShowAudioDeviceQuestion()
    {}

	private void OnMainWindow_Deactivated(EventArgs e)
	{
		// With the release-driver option on and no transfer running, playback pauses and its
		// position is stored as the deactivation position.
		if (_AudioOption.IsReleaseDriver && !IsTransfering)
		{
			soundPlayer.Pause();
			var pos = soundPlayer._PausePos;
			soundPlayer._DeActivePos = pos;
		}

		// Stored key state is cleared on every deactivation, so a key released outside the window
		// doesn't stay pressed.
		Utils.LastKeyDown = Key.None;
		Utils.LastSpecialKeyDown = Key.None;
	}
}
