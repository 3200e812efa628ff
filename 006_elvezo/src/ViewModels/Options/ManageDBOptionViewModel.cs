using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using SQLite;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using FluentAvalonia.UI.Controls;
using ReactiveUI;
using elvezo.Helper;
using elvezo.Models;
using elvezo.Models.Options;
using elvezo.Tcp;
using elvezo.Database;
using elvezo.Model.Services;
using elvezo.Services;

namespace elvezo.ViewModels.Options
{
    public partial class ManageDBOptionViewModel : ReactiveObject
    {
        /// <summary>
        /// Publishes this object as the static Instance, builds all commands, and picks the backup
        /// path from SelectedLocationIdx. Index 0 means the default backup folder: the path is
        /// shown at half opacity with the folder button hidden. Any other index uses the path saved
        /// in ManageDatabaseOption at full opacity.
        /// </summary>
        public ManageDBOptionViewModel()
        {
            // Assigned first, so a later construction replaces the previously published instance.
            Instance = this;
            ManagedCommandButtonCommand = ReactiveCommand.Create<ManageDbCommand>(OnManagedCommandButtonClick);
            AddDatabaseCommand = ReactiveCommand.Create(OnAddDatabase);
            NewCommand = ReactiveCommand.Create(OnNew);
            FolderCommand = ReactiveCommand.Create(OnFolder);
            DeleteDBCommand = ReactiveCommand.Create(OnRemoveDatabase);
            DeleteTeamsRemoteDBCommand = ReactiveCommand.Create<SharedDatabaseDisplayModel>(OnDeleteTeamsRemoteDB);
            OpenBackupFolderCommand = ReactiveCommand.Create(OnOpenBackupFolder);
            BrowseBackupFolderCommand = ReactiveCommand.Create<string>(OnBrowseBackupFolder);
            ShareCommand = ReactiveCommand.Create(OnShareCommand);

            DropCommand = ReactiveCommand.Create(OnDropCommand);
            SyncCommand = ReactiveCommand.Create(OnSyncCommand);
            PullCommand = ReactiveCommand.Create(OnPullCommand);
            CopyLocalIPCommand = ReactiveCommand.Create(OnCopyLocalIP);
            PasteLocalIPCommand = ReactiveCommand.Create(OnPasteLocalIP);
            SetAsActiveCommand = ReactiveCommand.Create(OnSetAsActive);
            SetAsDeactiveCommand = ReactiveCommand.Create(OnSetAsDeactive);
            if (SelectedLocationIdx == 0)
            {
                IsVisibleFolder = false;
                BackupPath = elvezo.Helper.Utils.GetBackupDatabaseFolder();
                BackupPathOpacity = 0.5;
            }
            else
            {
                IsVisibleFolder = true;
                BackupPath = elvezoOptions.Instance.ManageDatabaseOption.BackupPath;
                BackupPathOpacity = 1;
            }

            PingServerCommand = ReactiveCommand.Create(OnPingServer);
            ReconnectServerCommand = ReactiveCommand.Create(OnReconnectServer);
            SyncDiagnosticsCommand = ReactiveCommand.Create(ShowSyncDiagnostics);
            GoToTeamsDatabasesCommand = ReactiveCommand.Create(GoToTeamsDatabases);
            // Starts the Local selection on whatever database the main window currently has
            // hot-swapped in.
            SelectedLocalDB = MainWindowViewModel.Instance.SelectedHotSwapDB;
        }

        /// <summary>
        /// Forces a full reconnect of the active remote database by passing the same model back to
        /// ProcessHotSwapDBBox on the task pool. Without an active remote database it only warns.
        /// Success and failure messages are both scheduled onto the main thread, since the work
        /// finishes off the UI thread.
        /// </summary>
        private void OnReconnectServer()
        {
            // Check if we have an active remote (client) database
            var activedDB = MainWindowViewModel.Instance.SelectedHotSwapDB;
            if (activedDB == null || !activedDB.IsRemoteDB)
            {
                Utils.ShowInfoMessage(
                    LogEventType.Warning,
                    "No Remote Database Active:",
                    "Please activate a Remote database first.");
                return;
            }

            // Shown before the background work starts, because the reconnect itself may take a
            // while and reports its outcome later.
            Utils.ShowMessage(LogEventType.Information, "Reconnecting to Database Server:", "Forcing full reconnection...", "");

            Scheduler.Schedule(RxApp.TaskpoolScheduler, () =>
            {
                try
                {
                    // Re-running the hot-swap with the already active model reopens its connection
                    // rather than switching databases.
                    MainWindowViewModel.Instance.ProcessHotSwapDBBox(activedDB);
                    
                    // Reached only if ProcessHotSwapDBBox returned without throwing.
                    Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                    {
                        Utils.ShowInfoMessage(
                            LogEventType.Information,
                            "Reconnection Complete:",
                            "Database has been reconnected successfully.");
                    });
                }
                catch (Exception ex)
                {
                    // The caught exception is captured by the closure so its message can be shown
                    // on the UI thread.
                    Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                    {
                        Utils.ShowInfoMessage(
                            LogEventType.Error,
                            "Reconnection Failed:",
                            $"Error: {ex.Message}");
                    });
                }
            });
        }

        /// <summary>
        /// Gets LiteSync status via PRAGMA sync_status
        /// </summary>
        public string GetLiteSyncStatus()
        {
            try
            {
                var dbProvider = ((App)Application.Current!).GetDBProvider();
                if (dbProvider == null) return "Database provider not available";

                if (dbProvider is DBProvider sqliteProvider)
                {
                    var conn = sqliteProvider.GetSqliteConnection();
                    if (conn == null) return "Database connection not available";

                    // Ensure connection is open
                    if (conn.State != System.Data.ConnectionState.Open)
                        conn.Open();

                    // A connection that is not open is opened just above, because executing a
                    // command on a closed connection throws.
                    using var cmd = conn.CreateCommand();
                    cmd.CommandText = "pragma sync_status";
                    // ExecuteScalar returns the first column of the first row, or null when there
                    // is none, hence the fallback text.
                    var result = cmd.ExecuteScalar();
                    return result?.ToString() ?? "No sync status available";
                }

                return "Sync status not available for this database type";
            }
            catch (Exception ex)
            {
                // The error is both logged and returned, so the caller sees it in the dialog as
                // well.
                elvezo.Helper.Utils.DeepLogWrite($"GetLiteSyncStatus error: {ex.Message}");
                return $"Error getting sync status: {ex.Message}";
            }
        }

        /// <summary>
        /// Shows comprehensive sync diagnostics for remote database
        /// </summary>
        public async void ShowSyncDiagnostics()
        {
            // Async void command handler, so the outer try/catch is what keeps dialog or file
            // errors from escaping. Flow: read the status, append hints by plain substring tests,
            // ask whether to re-pull, confirm again, switch to a local database, then delete the
            // remote file and its companions. The fresh pull itself is left to the user.
            var activedDB = MainWindowViewModel.Instance?.SelectedHotSwapDB;
            if (activedDB == null || !activedDB.IsRemoteDB)
            {
                Utils.ShowInfoMessage(
                    LogEventType.Warning,
                    "No Remote Database Active:",
                    "Please activate a Remote database to view sync diagnostics.");
                return;
            }

            try
            {
                // Get LiteSync status
                string syncStatus = GetLiteSyncStatus();
                elvezo.Helper.Utils.DeepLogWrite($"Sync Diagnostics for {activedDB.Name}:\n{syncStatus}");

                // Parse for common issues
                string diagnosticInfo = $"Sync Status:\n{syncStatus}\n\n";

                // The test needs exact text including one space after the colon. A status
                // formatted differently matches neither branch, and no readiness line is added.
                if (syncStatus.Contains("\"db_is_ready\": false"))
                {
                    diagnosticInfo += "⚠️ DATABASE NOT READY\n";
                    diagnosticInfo += "The database is not in a ready state for syncing.\n\n";
                }
                else if (syncStatus.Contains("\"db_is_ready\": true"))
                {
                    diagnosticInfo += "✓ Database is ready\n\n";
                }

                // Either key reporting offline produces the same warning.
                if (syncStatus.Contains("\"sync_status\": \"offline\"") ||
                    syncStatus.Contains("\"state\": \"offline\""))
                {
                    diagnosticInfo += "⚠️ SYNC IS OFFLINE\n";
                    diagnosticInfo += "The sync connection is not active. Try the 'Reconnect' button.\n\n";
                }

                // Check for local changes pending sync
                if (syncStatus.Contains("\"local_changes\": ") || syncStatus.Contains("pending"))
                {
                    diagnosticInfo += "Note: There may be local changes pending sync.\n\n";
                }

                diagnosticInfo += "COMMON SYNC ISSUES:\n\n";
                diagnosticInfo += "1. Server DB was Dropped & Re-Shared:\n";
                diagnosticInfo += "   If the server's Shared database was dropped and re-shared,\n";
                diagnosticInfo += "   you need to re-pull the database fresh.\n\n";
                diagnosticInfo += "2. IP Address Changed:\n";
                // Current remote and local addresses are printed so the user can compare them with
                // what the server now uses.
                diagnosticInfo += $"   Current Remote IP: {GetRemoteIPAddress()}\n";
                diagnosticInfo += $"   Current Local IP: {LocalIP}\n\n";
                diagnosticInfo += "3. Connection String:\n";
                diagnosticInfo += $"   {activedDB.ConnectionString}\n";

                // Ask user if they want to re-pull
                var result = await Utils.ShowQuestion("Sync Diagnostics - Re-Pull Database?", diagnosticInfo);

                if (result == ContentDialogResult.Primary)
                {
                    // Second confirmation, because the next steps delete the local copy and any
                    // unsynced changes with it.
                    var confirmResult = await Utils.ShowQuestion("Re-Pull Database?", 
                        $"This will delete your local copy of '{activedDB.Name}' and pull a fresh copy from the server.\n\nAny local changes that haven't synced will be LOST.\n\nContinue?");

                    if (confirmResult == ContentDialogResult.Primary)
                    {
                        // Switch to a local database
                        var localDB = MainWindowViewModel.Instance.HotSwapDBList
                            .FirstOrDefault(d => d.IsLocalDB && !d.IsRemoteDB);
                        if (localDB != null)
                        {
                            MainWindowViewModel.Instance.ProcessHotSwapDBBox(localDB.FullPath);
                        }

                        // Delete the local Remote database file
                        string dbPath = activedDB.FullPath;
                        // Each suffix is appended to the full path. For example, "/data/x.db" with
                        // "-wal" gives "/data/x.db-wal". The empty suffix is the database file
                        // itself.
                        string[] extensions = { "", "-loc", "-rem", "-shm", "-wal", "-lock", "-journal", "-previous", "-failed" };
                        // One failed delete marks the whole result as failed, but the loop still
                        // tries the remaining files, so some companions may already be gone.
                        bool isDeleted = true;
                        foreach (string ext in extensions)
                        {
                            try
                            {
                                string fileToDelete = dbPath + ext;
                                // Absent files are skipped silently; only an exception counts as
                                // failure.
                                if (File.Exists(fileToDelete)) File.Delete(fileToDelete);
                            }
                            catch (Exception deleteEx)
                            {
                                isDeleted = false;
                                elvezo.Helper.Utils.DeepLogWrite($"Re-pull delete error for {dbPath + ext}: {deleteEx.Message}");
                            }
                        }

                        if (!isDeleted)
                        {
                            Utils.ShowInfoMessage(
                                LogEventType.Error,
                                "Database Not Deleted:",
                                "The local Remote database could not be fully deleted because a file is still in use. Please try again.");
                            return;
                        }

                        // Deletion is all this path does; pulling a fresh copy is left to the
                        // Remote tab.
                        Utils.ShowInfoMessage(
                            LogEventType.Information,
                            "Database Deleted:",
                            $"The local Remote database has been deleted.\n\nGo to the Remote tab and click 'Pull' to download a fresh copy from the server.");
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.ShowInfoMessage(
                    LogEventType.Error,
                    "Diagnostics Error:",
                    ex.Message);
            }
        }

        /// <summary>
        /// Backing field initialised to an empty string.
        /// </summary>
        private string _RemoteDBName = "";

        /* Teams-specific data collections */
        public ObservableCollection<SharedDatabaseDisplayModel> TeamsRemoteDatabases { get; } = new();
        /// <summary>
        /// Both Teams collections are get-only and created once; callers change their contents in
        /// place rather than replacing them.
        /// </summary>
        public ObservableCollection<TeamDisplayModel> UserTeamsForRemoteTab { get; } = new();

        /// <summary>
        /// Default port text. SharePrimaryDB overwrites it when it assigns a port, and it is always
        /// read through int.TryParse.
        /// </summary>
        private string _LocalPort = "9001";

        private bool _IsVisibleRemoteTab = true;

        private bool _IsVisibleShareButton = true;


        /// <summary>
        /// These visibility and enabled flags all start true.
        /// </summary>
        private bool _IsEnabledButton = true;

        private bool _IsVisibleToolButton = true;

        private bool _IsVisibleImportExternalDB = true;

        private bool _IsEnabledPullButton = true;

        private bool _IsVisibleFolderButton = true;

        private bool _IsVisibleNewButton = true;
        private bool _IsVisibleWeeklyDBBackup = true;
        /// <summary>
        /// Starts at the default backup folder; the constructor may replace it with the saved
        /// option path.
        /// </summary>
        private string _BackupPath = elvezo.Helper.Utils.GetBackupDatabaseFolder();

        /// <summary>
        /// Half opacity matches the default-folder case chosen in the constructor.
        /// </summary>
        private double _BackupPathOpacity = 0.5;

        /// <summary>
        /// Maps a database path to its open primary connection. OnSetAsDeactive ends a share by
        /// closing that connection and removing its entry here.
        /// </summary>
        private readonly Dictionary<string, SQLiteConnection> _PrimaryDBConnections =
            new Dictionary<string, SQLiteConnection>();

        /// <summary>
        /// Holds the exact connection string that opened each entry in _PrimaryDBConnections. Both
        /// share paths compare against it to skip reopening when nothing changed. Entries are added
        /// and removed together with the connection map.
        /// </summary>
        private readonly Dictionary<string, string> _PrimaryConnectionStrings =
            new Dictionary<string, string>();

        /// <summary>
        /// Guards both dictionaries. It is held only for lookups and swaps, never while a
        /// connection is being opened.
        /// </summary>
        private readonly object _PrimaryDBLock = new object();

        /// <summary>
        /// Dispatches on SelectedTabIndex: 0 is Local, 1 is Remote, 2 is Share. It does nothing
        /// while the main window reports database processing. With isMsg false, the
        /// already-activated checks are skipped, so an active database is processed again. The
        /// Share branch always calls SharePrimaryDB with messages on.
        /// </summary>
        private void SetAsActive(bool isMsg = true)
        {
            if (MainWindowViewModel.Instance.IsDBProcessing(true)) return;

            /* Local tab */
            if (SelectedTabIndex == 0 && SelectedLocalDB != null)
            {
                if (SelectedLocalDB.IsOpened && isMsg)
                {
                    Utils.ShowInfoMessage(
                        LogEventType.Warning,
                        "Selected Database Activated:",
                        "The selected database was already activated.");
                    return;
                }

                // Local databases are hot-swapped by file path.
                MainWindowViewModel.Instance.ProcessHotSwapDBBox(SelectedLocalDB.FullPath);
                return;
            }

            /* Share tab */
            if (SelectedTabIndex == 2 && SelectedShareDB != null)
            {
                // Sharing goes through SharePrimaryDB, which assigns a port and opens the primary
                // connection.
                if (SelectedShareDB.IsPrimaryDBActivated && isMsg)
                {
                    Utils.ShowInfoMessage(LogEventType.Warning, "Selected DB already Shared!", "");
                    return;
                }

                SharePrimaryDB(true);
                return;
            }

            /* Remote tab */
            if (SelectedTabIndex == 1)
            {
                // With the Teams addon enabled and a Teams entry selected, that entry wins.
                // Otherwise the classic remote selection below is used.
                if (elvezo.Model.Services.UserSessionManager.Instance.TeamsAddonEnabled && SelectedTeamsRemoteDB != null)
                {
                    if (SelectedTeamsRemoteDB.IsActive && isMsg)
                    {
                        Utils.ShowInfoMessage(
                            LogEventType.Warning,
                            "Selected Database Activated:",
                            "The selected database was already activated.");
                        return;
                    }

                    // A Teams database must exist locally before it can be activated, so unpulled
                    // entries are refused.
                    if (!SelectedTeamsRemoteDB.IsPulled)
                    {
                        Utils.ShowInfoMessage(
                            LogEventType.Warning,
                            "Database Not Pulled:",
                            "You must 'Pull' the database first before activating it.");
                        return;
                    }

                    // The local file location is derived from the database name. A missing file is
                    // reported instead of letting the hot-swap fail.
                    string localPath = GetTeamsRemoteDBLocalPath(SelectedTeamsRemoteDB.DatabaseName);
                    if (string.IsNullOrEmpty(localPath) || !File.Exists(localPath))
                    {
                        Utils.ShowInfoMessage(
                            LogEventType.Warning,
                            "Database Not Found:",
                            "The pulled database file could not be found. Please pull it again.");
                        return;
                    }

                    // Every entry is cleared first, so after this path exactly one Teams entry is
                    // marked active.
                    foreach (var teamsDB in TeamsRemoteDatabases)
                    {
                        teamsDB.IsActive = false;
                    }

                    SelectedTeamsRemoteDB.IsActive = true;
                    // The Teams database is activated by its local file path, like a local
                    // database.
                    MainWindowViewModel.Instance.ProcessHotSwapDBBox(localPath);
                    return;
                }

                if (SelectedRemoteDB != null)
                {
                    if (SelectedRemoteDB.IsOpened && isMsg)
                    {
                        Utils.ShowInfoMessage(
                            LogEventType.Warning,
                            "Selected Database Activated:",
                            "The selected database was already activated.");
                        return;
                    }

                    // Classic remote databases are hot-swapped by passing the model itself rather
                    // than a path.
                    MainWindowViewModel.Instance.ProcessHotSwapDBBox(SelectedRemoteDB);
                    return;
                }

                // Remote tab with neither a Teams nor a classic selection.
                Utils.ShowInfoMessage(
                    LogEventType.Warning,
                    "No Database Selected:",
                    "Choose one first before pressing 'Activate'.");
                return;
            }

            // Reached for the Local or Share tab with nothing selected, or for any other tab
            // index.
            Utils.ShowInfoMessage(
                LogEventType.Warning,
                "No Database Selected:",
                "Choose one first before pressing 'Activate'.");
        }

        /// <summary>
        /// Command handler; user clicks always get the already-activated warnings.
        /// </summary>
        private void OnSetAsActive()
        {
            SetAsActive(true);
        }

        /// <summary>
        /// A null path closes every primary connection; a path closes only that one. Close and
        /// Dispose exceptions are swallowed, so one failing connection doesn't stop the rest from
        /// being cleared. Both dictionaries are emptied or trimmed regardless. An unknown path
        /// changes nothing.
        /// </summary>
        public void ClosePrimaryDBConnection(string? dbPath = null)
        {
            lock (_PrimaryDBLock)
            {
                if (dbPath == null)
                {
                    /* Close all */
                    foreach (var conn in _PrimaryDBConnections.Values)
                    {
                        try
                        {
                            conn.Close();
                            conn.Dispose();
                        }
                        catch
                        {
                            /* ignore */
                        }
                    }

                    _PrimaryDBConnections.Clear();
                    _PrimaryConnectionStrings.Clear();
                }
                else
                {
                    // Removal happens only when a connection exists for the path, keeping both
                    // dictionaries in step.
                    if (_PrimaryDBConnections.TryGetValue(dbPath, out var conn))
                    {
                        try
                        {
                            conn.Close();
                            conn.Dispose();
                        }
                        catch
                        {
                            /* ignore */
                        }

                        _PrimaryDBConnections.Remove(dbPath);
                        _PrimaryConnectionStrings.Remove(dbPath);
                    }
                }
            }
        }

        /// <summary>
        /// A null path clears the shared flag on every Share-list entry. A path clears only entries
        /// whose FullPath is exactly equal, using ordinal string comparison, so "/A.db" and "/a.db"
        /// are different entries.
        /// </summary>
        private void ResetShareDBListStatus(string? dbPath = null)
        {
            if (dbPath == null)
            {
                foreach (var ext in ShareDBNameList)
                {
                    ext.IsPrimaryDBActivated = false;
                }
            }
            else
            {
                var target = ShareDBNameList.FirstOrDefault(x => x.FullPath == dbPath);
                if (target != null)
                {
                    target.IsPrimaryDBActivated = false;
                }
            }
        }

        /// <summary>
        /// Stops sharing the selected database. It clears the list flag, hides the deactivate
        /// button, closes the connection, drops the database from LastPrimaryDBItems, saves
        /// options, and in Teams mode unregisters by UUID. Any exception aborts the remaining steps
        /// silently, so the UI may already show it as unshared even if later steps did not run.
        /// </summary>
        private void OnSetAsDeactive()
        {
            if (SelectedShareDB == null) return;

            string dbPath = SelectedShareDB.FullPath;
            try
            {
                ResetShareDBListStatus(dbPath);
                IsVisibleDeactiveButton = false;

                ClosePrimaryDBConnection(dbPath);

                /* Remove from LastPrimaryDBItems */
                var items = elvezoOptions.Instance.MainOption.LastPrimaryDBItems;
                // A null item list is tolerated; every entry with a matching path is removed.
                items?.RemoveAll(x => x.FullPath == dbPath);

                /* Options save */
                elvezoOptions.Instance.SaveMainOption();
                
                /* Unregister from License Server when unsharing (Teams mode only) */
                if (elvezo.Model.Services.UserSessionManager.Instance.TeamsAddonEnabled)
                {
                    // Unregistration is skipped when no UUID can be read for the file.
                    string dbUuid = elvezo.Helper.Utils.GetDatabaseUUID(dbPath);
                    if (!string.IsNullOrEmpty(dbUuid))
                    {
                        UnregisterDatabaseFromLLS(dbUuid);
                    }
                }
            }
            catch
            {
                /* ignore */
            }
        }

        /* Check if the activated license has DSS */
        private bool CheckDSSLicense()
        {
            // True only when a license is activated and it reports DSS; no activated license gives
            // false.
            var activatedLicense = LicenseWindowViewModel.Instance.ActivatedLicense;
            return activatedLicense != null && activatedLicense.GetLicense().HasDss;
        }
        /// <summary>
        /// Re-shares a database from a saved model, using its ConnectionString exactly as stored;
        /// this is the session-restore path. In Teams mode the user must be logged in and at least
        /// Curator. isSilent hides only those two refusals, while open errors below are still
        /// shown. The Share entry is found by Name, not path.
        /// </summary>
        public void SharePrimaryDB(HotSwapDBModel hotSwapDBModel, bool isMsg = false, bool isSilent = false)
        {
            /* Teams Protocol: Only process if this is a Teams-licensed user */
            if (elvezo.Model.Services.UserSessionManager.Instance.TeamsAddonEnabled)
            {
                if (!elvezo.Model.Services.UserSessionManager.Instance.IsAuthenticated)
                {
                    if (!isSilent)
                        Utils.ShowMessage(LogEventType.Error, "Login Required:", "You must be logged in to share databases when Teams is enabled.", null);
                    return;
                }

                /* Team curators and admins can share (SharedAdmin >= 2) */
                if (elvezo.Model.Services.UserSessionManager.Instance.CurrentPermissionLevel < elvezo.Model.Enums.PermissionLevel.Curator)
                {
                    if (!isSilent)
                        Utils.ShowMessage(LogEventType.Error, "Permission Denied:", "Only 'Curators' and 'Admins' can share databases.", null);
                    return;
                }
            }

            /* (1) SelectedIndex? */
            var sharedDB = ShareDBNameList.FirstOrDefault(x => x.Name == hotSwapDBModel.Name);

            // No Share entry with that name means nothing to restore.
            if (sharedDB == null) return;

            // As a side effect, this moves the Share-tab selection to the restored database.
            SelectedShareDB = sharedDB;

            /* (2) StoredConnectionString(case of session restore) or connect (new connection)*/
            string connectionString = hotSwapDBModel.ConnectionString;
            string dbPath =  sharedDB.FullPath;

            /* If existing connection and same connection string, skip (unnecessary disconnect/connect) */
            lock (_PrimaryDBLock)
            {
                // The same path already open with an identical string is left alone. A different
                // string falls through and the old connection is closed first.
                if (_PrimaryDBConnections.TryGetValue(dbPath, out var existingConn) &&
                    _PrimaryConnectionStrings.TryGetValue(dbPath, out var existingConnStr) &&
                    existingConnStr == connectionString)
                {
                    return;
                }
            }

            /* connection will be closed if different */
            ClosePrimaryDBConnection(dbPath);
            // Background sequence: back up the file, open the connection, store it under the lock,
            // wait a second, then update the list on the UI thread.
            Scheduler.Schedule(RxApp.TaskpoolScheduler, () =>
            {
                try
                {
                    // The backup is taken before the connection is opened on the file.
                    MainWindowViewModel.BackupDatabase(sharedDB.FullPath, true);
                    /* Open with connection string as is (adding "node=primary" each time may cause issues) */
                    SQLiteConnection tempConn = new SQLiteConnection(connectionString, true);
                    /* Store new connection */
                    lock (_PrimaryDBLock)
                    {
                        // Stored under the lock because ClosePrimaryDBConnection may run
                        // concurrently from the UI thread.
                        _PrimaryDBConnections[dbPath] = tempConn;
                        _PrimaryConnectionStrings[dbPath] = connectionString;
                    }
                    // Blocks only this task-pool thread for one second before the entry is marked
                    // shared.
                    Thread.Sleep(1000);
                    UpdateCollectionOnUIThread();

                    void UpdateCollectionOnUIThread()
                    {
                        Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                        {
                            // Clears the flag on entries matching this path, then sets it on the
                            // restored entry.
                            ResetShareDBListStatus(dbPath);
                            // The name is captured before the entry is modified, for the message
                            // title.
                            var prevName = sharedDB.Name;
                            sharedDB.ConnectionString = connectionString;
                            sharedDB.IsPrimaryDBActivated = true;

                            /* Register with LLS if Teams mode */
                            string dbUuid = elvezo.Helper.Utils.GetDatabaseUUID(sharedDB.FullPath);
                            // Reports this database's UUID so its address is updated with LLS.
                            UpdateDatabaseIPWithLLS(dbUuid);

                            // Success is announced only when the caller asked for it.
                            if (isMsg)
                                Utils.ShowInfoMessage(
                                    LogEventType.Success, 
                                    $@"'{prevName}' is now Shared:", 
                                    $@"Copy and paste the following IP and Port into the 'Remote' tab of elvezo clients to connect to this 'Shared' database.");
                        });
                    }
                }
                catch (Exception ex)
                {
                    // Open failures are logged and shown; the dictionaries keep no entry for this
                    // path, since it was closed above.
                    elvezo.Helper.Utils.LogWrite(LogEventType.Error,  $"Error connecting to primary database: {ex.Message}");
                    Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                    {
                        Utils.ShowInfoMessage(LogEventType.Error, "Cannot Share Database:", ex.Message);
                    });
                }
            });
        }

        /// <summary>
        /// Shares the selected database on user request. Steps: the Teams login and permission
        /// gate, port assignment if needed, port validation, then building a connection string that
        /// binds the port on all interfaces. It skips the work if that exact share is already open;
        /// otherwise it opens the connection in the background and registers it. Being async void,
        /// errors before the background work are not caught here.
        /// </summary>
        private async void SharePrimaryDB(bool isMsg = false)
        {
            /* Teams Protocol: Check login status BEFORE sharing */
            if (elvezo.Model.Services.UserSessionManager.Instance.TeamsAddonEnabled)
            {
                if (!elvezo.Model.Services.UserSessionManager.Instance.IsAuthenticated)
                {
                    Utils.ShowMessage(LogEventType.Error, "Login Required:", "You must be logged in to share databases when Teams is enabled.", null);
                    return;
                }
                
                /* Check if user has permission to share (Curator or higher) */
                if (elvezo.Model.Services.UserSessionManager.Instance.CurrentPermissionLevel < elvezo.Model.Enums.PermissionLevel.Curator)
                {
                    Utils.ShowMessage(LogEventType.Error, "Permission Denied:", "Only 'Curators' and 'Admins' can share databases.", null);
                    return;
                }
            }
            
            /* assign port number in elvezo directly without asking user */
            if ((SelectedShareDB != null && SelectedShareDB.IsPrimaryDBActivated == false &&
                 string.IsNullOrEmpty(SelectedShareDB.ConnectionString)) ||
                !int.TryParse(LocalPort, out int port))
            {
                // A port is fetched when the selected database is inactive with no stored
                // connection string, or when LocalPort does not parse. Teams mode needs a
                // connected LLS client and asks it for a port. Otherwise the port comes from
                // GetUniquePort on the file name.
                var client = LicenseWindowViewModel.Instance.GetLSClient();
                
                if (elvezo.Model.Services.UserSessionManager.Instance.TeamsAddonEnabled)
                {
                    /* Teams mode: MUST have valid LLS connection before sharing */
                    if (client == null || !client.Connected)
                    {
                        Utils.ShowInfoMessage(
                            LogEventType.Error,
                            "Cannot Share Database:",
                            "Not connected to the License Server. Please check your LLS connection and try again.");
                        elvezo.Helper.Utils.DeepLogWrite("ShareDB: Teams mode but LLS not connected, aborting share");
                        return;
                    }

                    /* Teams mode: Request single port from LLS */
                    int llsPort = await RequestPortFromLLSAsync();
                    // Any positive port counts as success; zero or negative aborts the share.
                    if (llsPort > 0)
                    {
                        LocalPort = llsPort.ToString();
                        elvezo.Helper.Utils.DeepLogWrite($"ShareDB: Got port {llsPort} from LLS");
                    }
                    else
                    {
                        Utils.ShowInfoMessage(
                            LogEventType.Error,
                            "Cannot Share Database:",
                            "Failed to get an available port from the License Server. Please try again.");
                        elvezo.Helper.Utils.DeepLogWrite("ShareDB: Teams mode but RequestPortFromLLSAsync failed, aborting share");
                        return;
                    }
                }
                else
                {
                    // Derived from the file name only, without the directory.
                    port = elvezo.Helper.Utils.GetUniquePort(Path.GetFileName(SelectedShareDB.FullPath));
                    LocalPort = port.ToString();
                }
            }

            /* ADDITIONAL SAFETY: Ensure LocalPort is valid before proceeding */
            if (!int.TryParse(LocalPort, out int validatedPort))
            {
                // Catches any case where LocalPort still isn't numeric, such as a non-numeric
                // value left over when no new port was requested.
                Utils.ShowInfoMessage(
                    LogEventType.Error,
                    "Cannot Share Database:",
                    "No valid port assigned. Please try again.");
                elvezo.Helper.Utils.DeepLogWrite($"ShareDB: Aborting - LocalPort is '{LocalPort}', not a valid port number");
                return;
            }

            /* (1) selected Index? */
            var shareDB = SelectedShareDB!;
            // Details are copied into locals before the background work, so later selection
            // changes can't alter which database is shared.
            string dbPath = SelectedShareDB!.FullPath;
            string dbName = SelectedShareDB.Name;
            bool isForceOpen = SelectedShareDB.IsForceOpen;
            string localFilePath = SelectedShareDB.LocalFilePath;

            /* (2) connect string */
            string connectionString = $"file:{dbPath}?node=primary&bind=tcp://0.0.0.0:{LocalPort}";

            /* If existing connection and same connection string, skip (unnecessary disconnect/connect) */
            lock (_PrimaryDBLock)
            {
                if (_PrimaryDBConnections.TryGetValue(dbPath, out var existingConn) &&
                    _PrimaryConnectionStrings.TryGetValue(dbPath, out var existingConnStr) &&
                    existingConnStr == connectionString)
                {
                    return;
                }
            }

            /* connection will be closed if different */
            ClosePrimaryDBConnection(dbPath);
            // Same background sequence as the restore overload, but opened with ReadWrite and
            // SharedCache flags.
            Scheduler.Schedule(RxApp.TaskpoolScheduler, () =>
            {
                try
                {
                    /* Remove BACKUP Remote folder and copy local -> the remote is a copy of the local database file  */
                    MainWindowViewModel.BackupDatabase(dbPath, true);
                    /* Create a persistent SQLite connection (co-using elvezo server) */
                    SQLiteConnection tempConn = new SQLiteConnection(
                        connectionString, openFlags: SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.SharedCache);
                    /* Store new connection (stored per DB) */
                    lock (_PrimaryDBLock)
                    {
                        // Another share may have stored a connection for this path since the close
                        // above. That connection is closed before being replaced, so only one
                        // stays open per path.
                        if (_PrimaryDBConnections.TryGetValue(dbPath, out var oldConn) && oldConn != tempConn)
                        {
                            try
                            {
                                oldConn.Close();
                                oldConn.Dispose();
                            }
                            catch
                            {
                                /* ignore */
                            }
                        }

                        _PrimaryDBConnections[dbPath] = tempConn;
                        _PrimaryConnectionStrings[dbPath] = connectionString;
                    }

                    // Delays the UI update by one second on the background thread only.
                    Thread.Sleep(1000);
                    UpdateCollectionOnUIThread();

                    void UpdateCollectionOnUIThread()
                    {
                        Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                        {
                            ResetShareDBListStatus(dbPath); // IsPrimaryDBActivated="Yes" of another db-> reset"No"
                            /* Store share db information (which can be shared with other users) */
                            var prevName = dbName;
                            // The entry remembers the string it was shared with; the flag is set
                            // after the reset just above, so it ends up true.
                            shareDB.ConnectionString = connectionString;
                            shareDB.IsPrimaryDBActivated = true;
                            
                            /* Register with LiteSync-TCP if connected */
                            var dbUuid = elvezo.Helper.Utils.GetDatabaseUUID(dbPath);
                            // Registration is attempted for every share, whatever the Teams mode.
                            RegisterDatabaseWithLiteSync(dbUuid, dbName, isForceOpen, localFilePath);
                            
                            // Teams users get no success message here.
                            if (isMsg && !elvezo.Model.Services.UserSessionManager.Instance.TeamsAddonEnabled)
                                Utils.ShowInfoMessage(LogEventType.Warning,
                                    $@"'{prevName}' is now Shared:",
                                    $@"Copy and paste the following IP and Port into the 'Remote' tab of elvezo clients to connect to this 'Shared' database.");
                        });
                    }
                }
                catch (Exception ex)
                {
                    // Failures are logged, then shown on the UI thread.
                    elvezo.Helper.Utils.LogWrite(LogEventType.Error, $"Error connecting to primary database: {ex.Message}");
                    Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                    {
                        Utils.ShowInfoMessage(LogEventType.Error, "Cannot Share Database:", ex.Message);
                    });
                }
            });
        }

        /// <summary>
        /// Sets the same opened state on every entry in the main window's database list.
        /// </summary>
        private void SetOpenStateForAllDBList(bool isLoaded)
        {
            foreach (var ext in MainWindowViewModel.Instance.AllDBNameList)
            {
                ext.IsOpened = isLoaded;
            }
        }
    }
}
