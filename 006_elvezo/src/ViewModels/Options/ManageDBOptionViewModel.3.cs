/*
 * Handles the database management actions of the options view: renaming a catalogue file, deleting
 * local catalogues and local copies of remote ones, running maintenance commands (backup, table
 * info, clearing records, VACUUM, junk removal, index rebuild, repair), refreshing the catalogue
 * lists, and sending database registration messages to the Local License Server. Most long work is
 * scheduled on RxApp.TaskpoolScheduler, and its completion is posted back through
 * RxApp.MainThreadScheduler to hide the wait or progress dialog shown before it started. The
 * selected catalogue comes from SelectedTabIndex: 0 for local, 1 for remote, and 2 (or any other
 * index, when removing) for shared. When the selected catalogue is the open one, the work goes
 * through the app's provider or through UnConfigureService and SwitchDB. Any other catalogue gets
 * its own provider, which is opened on its file and closed afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ReactiveUI;
using SQLite;
using System.Reactive.Concurrency;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.Input;
using elvezo.Database;
using elvezo.Helper;
using elvezo.Models;
using elvezo.Views;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Tools;
using Newtonsoft.Json;
using FluentAvalonia.UI.Controls;
using elvezo.Model.Enum;

namespace elvezo.ViewModels.Options
{
    public partial class ManageDBOptionViewModel : ReactiveObject
    {
        #region Functions
        /// <summary>
        /// Called when a rename edit ends. vm.Name holds the typed name and vm.FullPath still holds
        /// the old path. With isEscape the edit is dropped. Otherwise the file is moved within its
        /// folder, so "C:\dbs\old.db" with Name "new" becomes "C:\dbs\new.db". The backup history,
        /// path, connection string and, for the open catalogue, the saved LastDBItem then follow
        /// the new path.
        /// </summary>
        public void RenameDatabase(HotSwapDBViewModel vm, bool isEscape = false)
        {
            if (!isEscape)
            {
                // The open catalogue is closed for the move and opened again under its new name.
                bool isOpen = vm.FullPath == elvezoOptions.Instance.MainOption.LastDBItem?.FullPath;
                try
                {
                    // The old path is kept because vm.FullPath is overwritten after the move,
                    // while the backup history and the connection string comparison still need the
                    // old value.
                    string oldFullPath = vm.FullPath;
                    // The typed name is used as it stands. If it contains characters a path cannot
                    // hold, Combine or Move throws, and the catch below resets the name.
                    string newFullPath = Path.Combine(Path.GetDirectoryName(vm.FullPath), (vm.Name) + ".db");
                    // For the open catalogue, the app's services are unconfigured before the file
                    // is moved. SwitchDB after the try/catch configures them again.
                    if (isOpen)
                        ((App)Application.Current).UnConfigureService();
                    // File.Move throws if the target file already exists or the source is gone. In
                    // that case nothing after it runs, so the backup history, FullPath and the
                    // options keep the old path.
                    File.Move(oldFullPath, newFullPath);
                    // Backup history entries kept under BackupPath are renamed to match the new
                    // file, so backups stay linked to the renamed catalogue.
                    elvezoOptions.Instance.RenameBacupHistory(oldFullPath, newFullPath, BackupPath);
                    vm.FullPath = newFullPath;
                    // A local catalogue's connection string is its path.
                    if (vm.ConnectionString == oldFullPath)
                        vm.ConnectionString = newFullPath;
                    if (isOpen)
                    {
                        // The saved last database is replaced with the renamed model and written
                        // out, so SwitchDB below and the next start both use the new path.
                        elvezoOptions.Instance.MainOption.LastDBItem = vm.GetModel();
                        elvezoOptions.Instance.SaveMainOption();
                    }

                    // The hot-swap list in the main window is refreshed only when a main window
                    // view model exists.
                    if (MainWindowViewModel.Instance is not null)
                    {
                        MainWindowViewModel.Instance.UpdateHotSwapDB();
                    }
                }
                catch (Exception) // never deleted before error happens
                {
                    // The shown name is reset from FullPath. If the failure came before FullPath
                    // was reassigned, this restores the old name. If it came after, the new name
                    // stays.
                    vm.Name = Path.GetFileNameWithoutExtension(vm.FullPath);
                }
                // This runs whether the try finished or failed, so an open catalogue is always
                // reopened from whatever LastDBItem holds at that point.
                if (isOpen)
                    ((App)Application.Current).SwitchDB(elvezoOptions.Instance.MainOption.LastDBItem.ConnectionString);

            }
            else // escape pressed, reset to the saved name (minues .db)
            {
                // Drops the typed text and shows the file name again without its extension, so
                // "C:\dbs\old.db" shows as "old".
                vm.Name = Path.GetFileNameWithoutExtension(vm.FullPath);
            }
        }

        /// <summary>
        /// Nothing is done while IsDBProcessing(true) returns true. Otherwise, the selection of the
        /// current tab is passed on for the confirmed delete.
        /// </summary>
        public void OnRemoveDatabase()
        {
            if (MainWindowViewModel.Instance.IsDBProcessing(true))
            {
                return;
            }

            if (SelectedTabIndex == 0)
            {
                OnRemoveDatabase(SelectedLocalDB);
            }
            else if (SelectedTabIndex == 1)
            {
                OnRemoveDatabase(SelectedRemoteDB);
            }
            else
            {
                // Any tab index other than 0 or 1 falls through to the shared selection.
                OnRemoveDatabase(SelectedShareDB);
            }
        }
        /// <summary>
        /// A null item does nothing. The open catalogue only gets a warning. Any other catalogue is
        /// deleted by RemoveDatabase, but only after the user picks the primary (confirm) button in
        /// the question dialog.
        /// </summary>
        public async void OnRemoveDatabase(HotSwapDBViewModel item)
        {
            if (item != null)
            {
                if (!item.IsOpened)
                {
                    var selResult = await Utils.ShowQuestion("Delete '" + item.Name + "' ?", "This will Delete this Database Permanently and can NOT be Undone!");
                    if (selResult == ContentDialogResult.Primary)
                    {
                        RemoveDatabase(item);
                    }
                }
                else
                {
                            Utils.ShowInfoMessage(LogEventType.Warning, "This Database is currently Active:", "Active Databases can NOT be Deleted.  Make another active first and try again.", 1500);
                }
            }
        }
        /// <summary>
        /// Deletes the local copy of a remote catalogue from the app's remote database folder. It
        /// also updates the row's IsPulled flag and the remote list, and can optionally remove the
        /// matching backups.
        /// </summary>
        public async void OnDeleteTeamsRemoteDB(SharedDatabaseDisplayModel db)
        {
            if (db == null) return;

            // Check if this is the active database
            var selectedActive = MainWindowViewModel.Instance.SelectedHotSwapDB;
            // The active check compares names only. A different catalogue that shares its name
            // with the selected hot-swap database is also refused.
            if (selectedActive != null && selectedActive.Name == db.DatabaseName)
            {
                Utils.ShowInfoMessage(LogEventType.Warning, "This Database is currently Active:", "Active Databases can NOT be Deleted. Make another active first and try again.", 1500);
                return;
            }

            // Any answer other than the primary button ends here, with nothing changed.
            var selResult = await Utils.ShowQuestion("Delete '" + db.DatabaseName + "' ?", "This will delete the local copy of this remote database. You can pull it again from the server if needed.");
            if (selResult != ContentDialogResult.Primary)
                return;

            try
            {
                // Find and delete the local database file
                string remoteDbPath = elvezo.Helper.Utils.GetAppRemoteDatabasePath();
                // The file is found by name alone, for example DatabaseName "Foley" maps to
                // "<remote folder>\Foley.db".
                string dbFilePath = System.IO.Path.Combine(remoteDbPath, db.DatabaseName + ".db");

                // Clean up database and related files with retry logic
                CleanupDatabaseAndRelatedFiles(dbFilePath);

                // Update the shared database list to reflect deletion
                db.IsPulled = false; // Hide delete and launch buttons for deleted databases
                // Only the first remote list entry whose Name equals DatabaseName is removed. If
                // none matches, the list is left as it is.
                var dbModel = RemoteDBNameList.FirstOrDefault(x => x.Name == db.DatabaseName);

                if (dbModel != null)
                {
                    RemoteDBNameList.Remove(dbModel);
                }

                string remoteBackupPath = elvezo.Helper.Utils.GetBackupRemoteDatabaseFolder();
                // Backups are offered for removal only when FindBackupHistory reports entries for
                // this file in the remote backup folder, and a second confirmation is asked first.
                if (elvezoOptions.Instance.FindBackupHistory(dbFilePath, remoteBackupPath))
                {
                    var selResult2 = await Utils.ShowQuestion("Database Backups were Found:", "Would you like to clean these up also from the 'Backups/Databases/Remote' folder for the Database that was just Deleted?.");
                    if (selResult2 == ContentDialogResult.Primary)
                    {
                        elvezoOptions.Instance.RemoveBackupHistory(dbFilePath, remoteBackupPath, true);
                    }
                }

                Utils.ShowInfoMessage(LogEventType.Information, "Database Deleted:", "'" + db.DatabaseName + "' has been removed.", 2000);
            }
            catch (Exception ex)
            {
                // A failure at any step is logged and shown. Steps done before the failure, such
                // as clearing IsPulled, are not rolled back.
                elvezo.Helper.Utils.LogWrite(LogEventType.Error, "Error deleting remote database: " + ex.Message);
                Utils.ShowInfoMessage(LogEventType.Error, "Delete Failed:", ex.Message, 3000);
            }
        }

        /// <summary>
        /// Runs one maintenance command on the database selected in the current tab. Each command
        /// shows a dialog, schedules its work, and hides the dialog from the main thread when it
        /// finishes.
        /// </summary>
        private async void OnManagedCommandButtonClick(ManageDbCommand command)
        {
            try
            {
                if (MainWindowViewModel.Instance.IsDBProcessing(true))
                {
                    return;
                }

                HotSwapDBViewModel selectedDB = null;
                // Tab indexes 0, 1 and 2 map to local, remote and shared. Any other index leaves
                // selectedDB null, which is reported below.
                if (SelectedTabIndex == 0)
                {
                    selectedDB = SelectedLocalDB;
                }
                else if (SelectedTabIndex == 1)
                {
                    selectedDB = SelectedRemoteDB;
                }
                else if (SelectedTabIndex == 2)
                {
                    selectedDB = SelectedShareDB;
                }

                if (selectedDB == null)
                {
                    Utils.ShowInfoMessage(LogEventType.Error, "No Database Selected:", "Please select a DB from the the list first and try again.", 0);

                    return;
                }

                // Whether the selection is the open catalogue is read once, before any await. The
                // background lambdas therefore act on the state at the moment of the click, even
                // if the active database changes later.
                bool isSelectedDBActivated = selectedDB.IsOpened;
                switch (command)
                {
                    case ManageDbCommand.BackupDatabase:
                        {
                            var selResult = await Utils.ShowQuestion("Backup Database '" + selectedDB.Name + "'?", "Are you sure you want to Backup the Database?");
                            if (selResult != ContentDialogResult.Primary)
                            {
                                return;
                            }

                            // The target is chosen with an open-file picker filtered to "*.db", so
                            // the backup is written over an existing database file that the user
                            // picks.
                            var files = await MainWindow.Instance.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
                            {
                                AllowMultiple = false,
                                FileTypeFilter = new List<FilePickerFileType>
                            {
                                new FilePickerFileType("Database File") { Patterns = new[] { "*.db" } }
                            }
                            });

                            if (files == null || files.Count == 0)
                            {
                                return;
                            }

                            // The picked file URI is turned into a path, and percent escapes are
                            // decoded along the way, for example "%20" becomes a space.
                            string backupPath = Uri.UnescapeDataString(files[0].Path.AbsolutePath);
                            if (backupPath == null)
                            {
                                return;
                            }

                            MainWindowViewModel.Instance.ShowProgressDialog("Backing up Database:", "Please Wait...");

                            // The backup runs on the task pool. Its result is not inspected, and
                            // the callback only hides the progress dialog on the main thread.
                            Scheduler.Schedule(RxApp.TaskpoolScheduler, () =>
                            {
                                // Run on a background thread
                                DBUtils.BackupDatabase(selectedDB.FullPath, backupPath, result =>
                                {
                                    // Hide wait dialog on main thread
                                    Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                                    {
                                        MainWindowViewModel.Instance.HideProgressDialog();
                                    });
                                });
                            });
                        }
                        break;
                    case ManageDbCommand.ShowTableInfo:
                        {
                            // No wait dialog is shown. The callback receives the table names
                            // separated by spaces.
                            DBUtils.ShowTableInfo(selectedDB.FullPath, result =>
                            {
                                // Empty entries from repeated spaces are dropped, and the names
                                // are sorted with the default string comparer. For example,
                                // "sounds  imports groups" becomes groups, imports, sounds, one
                                // per line in the dialog.
                                var tables = result.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                                    .OrderBy(x => x) // sort names
                                    .ToList();

                                // The dialog task is discarded, so the callback returns without
                                // waiting for the dialog to close.
                                _ = Utils.ShowDialogAsync(
                                    $"'{selectedDB.Name}' Table Info",
                                    string.Join(Environment.NewLine, tables),
                                    true,
                                    false
                                );
                            });
                        }
                        break;
                    case ManageDbCommand.ClearRecords:
                        {
                            var selResult = await Utils.ShowQuestion("Clear Local Records in '" + selectedDB.Name + ".db'?", "This will DELETE ALL the local =records from the selected database and can NOT be undone!");
                            if (selResult != ContentDialogResult.Primary)
                            {
                                return;
                            }

                            MainWindowViewModel.Instance.ShowWaitDialog("Clearing Local Records:", "Please wait...");
                            // Three routes are taken here. The primary database uses its cached
                            // connection. The open catalogue uses the app's provider and then
                            // clears the UI lists. Any other file is cleared through DBUtils on
                            // its path.
                            if (selectedDB.IsPrimaryDBActivated)
                            {
                                SQLiteConnection conn;
                                // The lock covers only the dictionary lookup. The connection it
                                // returns is used afterwards on the task pool, outside the lock.
                                lock (_PrimaryDBLock)
                                {
                                    // Without a cached connection for this path, the command
                                    // returns without clearing anything.
                                    if (!_PrimaryDBConnections.TryGetValue(selectedDB.FullPath, out conn)) // check if contains wasn't working correctly
                                    {
                                        return;
                                    }
                                }

                                Scheduler.Schedule(RxApp.TaskpoolScheduler, async () =>
                                {
                                    // The clear is awaited inside the task pool lambda, so the
                                    // dialog is hidden only after it completes.
                                    await LSDBProvider.ClearAllLocalRecords(conn); 

                                    Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                                    {
                                        // ✅ Hide wait dialog on main thread
                                        MainWindowViewModel.Instance.HideWaitDialog();
                                        Utils.ShowInfoMessage(LogEventType.Information, "Local Records Removed:", "To remove any CloudPacks also, do so from the CloudPacks node.", 9000);
                                    });
                                });
                            }
                            else if (selectedDB.IsOpened)
                            {
                                IDBProvider dbProvider = ((App)Application.Current).GetDBProvider();
                                // Without an app provider, the command returns without clearing
                                // anything.
                                if (dbProvider is null)
                                {
                                    return;
                                }

                                Scheduler.Schedule(RxApp.TaskpoolScheduler, async () =>
                                {
                                    await dbProvider.ClearAllLocalRecords(); // can block UI if not done like this

                                    Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                                    {
                                        // ✅ Hide wait dialog on main thread
                                        MainWindowViewModel.Instance.HideWaitDialog();
                                        Utils.ShowInfoMessage(LogEventType.Information, "All Local Records Removed:", "To remove any CloudPacks also, do so from the CloudPacks node.", 9000);

                                        // After the open catalogue is cleared, the Imports node
                                        // children and every results list's SoundTable are
                                        // emptied, so the views no longer show the removed
                                        // records.
                                        NodeTreeViewModel.Instance.Imports.Children.Clear();
                                        foreach (var item in ResultsViewModel.Inst_List)
                                        {
                                            item.SoundTable.Clear();
                                        }
                                    });
                                });
                            }
                            else // not primary, but need to use sqlite4 to open correct db's
                            {
                                // The callback hides the dialog directly, without scheduling onto
                                // the main thread the way the other two routes do.
                                DBUtils.ClearAllLocalRecords(selectedDB.FullPath, () =>
                                {
                                    MainWindowViewModel.Instance.HideWaitDialog();
                                    Utils.ShowInfoMessage(LogEventType.Information, "Clear Local Records:", "All local records were removed", 9000);
                                });
                            }
                        }
                        break;
                    case ManageDbCommand.RunVacuum:
                        {
                            // The third argument is passed as false here, unlike the other wait
                            // dialogs in this method.
                            MainWindowViewModel.Instance.ShowWaitDialog("Running 'VACUUM' Command...", "Please Wait...", false);

                            Scheduler.Schedule(RxApp.TaskpoolScheduler, async () =>
                            {
                                try
                                {
                                    // The completion source turns the callback-based RunVacuum
                                    // into an awaitable task. The junk cleanup below starts only
                                    // after SetResult is called.
                                    var tcs = new TaskCompletionSource<bool>();

                                    DBUtils.RunVacuum(selectedDB.FullPath, () =>
                                    {
                                        // ✅ Return on background thread!
                                        tcs.SetResult(true);
                                    });

                                    await tcs.Task; // 🔒 Wait for DB work to complete

                                    // The junk goes from the vacuumed database: the open one through the
                                    // app's provider, any other through a provider opened on its file.
                                    IDBProvider dbProvider = isSelectedDBActivated ? ((App)Application.Current).GetDBProvider() : new LSDBProvider();
                                    // A provider is opened only when this is not the open
                                    // catalogue, and it is closed again further down. The app's
                                    // own provider stays open.
                                    if (!isSelectedDBActivated)
                                        dbProvider.Open(selectedDB.FullPath);
                                    // The value returned by GetJunkIDs is used as a count. It
                                    // decides whether removal runs and is shown in the message.
                                    long junkIds = await dbProvider.GetJunkIDs();
                                    if (junkIds > 0)
                                    {
                                        await dbProvider.RemoveJunkRecords();
                                    }
                                    if (!isSelectedDBActivated)
                                        dbProvider.Close();

                                    Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                                    {
                                        MainWindowViewModel.Instance.HideWaitDialog();
                                        // With 4 junk records the message ends with "Removed 4
                                        // junk record(s).", and with 0 it says none were found.
                                        string junkMsg = junkIds > 0 ? $"\n\nRemoved {junkIds} junk record(s)." : "\n\nNo junk records found.";
                                        Utils.ShowInfoMessage(LogEventType.Information, "VACUUM Completed:", $"The selected DB was condensed along with it's fat trimmed off.{junkMsg}", 3000);
                                    });
                                }
                                catch (Exception ex)
                                {
                                    // A failed database call ends the job here: the wait dialog is hidden and the
                                    // failure shown, as a failed repair is.
                                    Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                                    {
                                        MainWindowViewModel.Instance.HideWaitDialog();
                                        Utils.ShowInfoMessage(LogEventType.Error, "VACUUM Failed:", $"'{selectedDB.Name}': {ex.Message}", 3000);
                                    });
                                }
                            });
                        }
                        break;
                    // Counting happens right away, before the confirmation. The provider stays
                    // open while the question is shown, and it is closed on every path: when
                    // nothing is found, when the user declines, or after the removal.
                    case ManageDbCommand.RemoveJunkRecords:
                        {
                            // The selected database: the open one through the app's provider, any
                            // other through a provider opened on its file, closed once done with.
                            IDBProvider dbProvider = isSelectedDBActivated ? ((App)Application.Current).GetDBProvider() : new LSDBProvider();
                            if (!isSelectedDBActivated)
                                dbProvider.Open(selectedDB.FullPath);
                            long junkCount = await dbProvider.GetJunkIDs();
                            // With no junk found, the file's own provider is closed and the
                            // command ends without asking anything.
                            if (junkCount == 0)
                            {
                                if (!isSelectedDBActivated)
                                    dbProvider.Close();
                                Utils.ShowInfoMessage(LogEventType.None, "Remove Junk Records:", "No junk records found in the selected database.", 3000);
                                return;
                            }
                            var selResult = await Utils.ShowQuestion("Remove Junk Records from '" + selectedDB.Name + "'?", $"{junkCount} junk record(s) found. These are records not linked to any Import, Group, or Cloud Pack and will be permanently deleted.");
                            if (selResult == ContentDialogResult.Primary)
                            {
                                MainWindowViewModel.Instance.ShowProgressDialog("Removing Junk Records:", "Please Wait...");
                                Scheduler.Schedule(RxApp.TaskpoolScheduler, async () =>
                                {
                                    // The count returned by the removal, not the earlier count, is
                                    // what the message reports.
                                    var removed = await dbProvider.RemoveJunkRecords();
                                    if (!isSelectedDBActivated)
                                        dbProvider.Close();
                                    Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                                    {
                                        MainWindowViewModel.Instance.HideProgressDialog();
                                        Utils.ShowInfoMessage(LogEventType.Information, "Remove Junk Records:", $"{removed} junk record(s) removed from the database.");
                                    });
                                });
                            }
                            else if (!isSelectedDBActivated)
                                dbProvider.Close();
                        }
                        break;
                    case ManageDbCommand.RebuildIndexes:
                        {
                            // Any answer other than the primary button ends the command with
                            // nothing done.
                            var result = await Utils.ShowQuestion($"Rebuild Database '{selectedDB.Name}' Indexes?", $"Rebuilding the indexes will improve search performance.");
                            if (result == ContentDialogResult.Primary)
                            {
                                MainWindowViewModel.Instance.ShowProgressDialog("Rebuild Indexes", "Please Wait...");

                                Scheduler.Schedule(RxApp.TaskpoolScheduler, async () =>
                                {
                                    // The rebuild always goes through the app's provider, with the
                                    // selected file's path passed in, whether or not that file is
                                    // the open catalogue.
                                    await ((App)Application.Current).GetDBProvider().RebuildIndex(selectedDB.FullPath);

                                    Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                                    {
                                        MainWindowViewModel.Instance.HideProgressDialog();

                                        Utils.ShowInfoMessage(LogEventType.Information, "", "Database Index Rebuild Completed!", 3000);
                                    });
                                });
                            }
                        }
                        break;
                    case ManageDbCommand.RepairDatabase:
                        {
                            // A repair runs only after confirmation. The repair result string
                            // tells success from failure by whether it starts with "Error".
                            var result = await Utils.ShowQuestion($"Repair the Database '{selectedDB.Name}'?", "This will detect and try to fix problems in this database.");
                            if (result == ContentDialogResult.Primary)
                            {


                                MainWindowViewModel.Instance.ShowProgressDialog("Repairing Database:", "Please Wait...");

                                Scheduler.Schedule(RxApp.TaskpoolScheduler, async () =>
                                {
                                    // Create a TaskCompletionSource to wait for completion
                                    var tcs = new TaskCompletionSource<string>();
                                    
                                    // As with VACUUM, the completion source lets the task pool
                                    // lambda await the callback-based repair before anything else
                                    // runs.
                                    DBUtils.RepairDatabase(selectedDB.FullPath, repairResult =>
                                    {
                                        // Repair completed
                                        tcs.SetResult(repairResult);
                                    });
                                    
                                    // Wait for repair to complete
                                    string repaired = await tcs.Task;
                                    // The open catalogue's file was replaced: the app opens the repaired one.
                                    if (isSelectedDBActivated)
                                        ((App)Application.Current).SwitchDB(elvezoOptions.Instance.MainOption.LastDBItem.ConnectionString);
                                    
                                    // Now clean up junk records of the repaired database: the open one
                                    // through the app's provider, any other through a provider opened
                                    // on its file once repaired (a failed repair left it as it was).
                                    bool isOtherRepaired = !isSelectedDBActivated && !repaired.StartsWith("Error");
                                    // For the open catalogue, the provider is taken after
                                    // SwitchDB, so the junk cleanup runs against the reopened,
                                    // repaired file.
                                    IDBProvider dbProvider = isSelectedDBActivated ? ((App)Application.Current).GetDBProvider() : new LSDBProvider();
                                    if (isOtherRepaired)
                                        dbProvider.Open(selectedDB.FullPath);
                                    // Junk is counted only for the open catalogue or for another
                                    // catalogue whose repair succeeded. A failed repair of another
                                    // file skips the count, which leaves it at 0.
                                    long junkIds = isSelectedDBActivated || isOtherRepaired ? await dbProvider.GetJunkIDs() : 0;
                                    if (junkIds > 0)
                                    {
                                        await dbProvider.RemoveJunkRecords();
                                    }
                                    if (isOtherRepaired)
                                        dbProvider.Close();

                                    Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                                    {
                                        MainWindowViewModel.Instance.HideProgressDialog();
                                        string junkMsg = junkIds > 0 ? $"\n\nRemoved {junkIds} junk record(s)." : "\n\nNo junk records found.";
                                        // A result starting with "Error" is shown as the failure
                                        // text itself, and the junk message is left out. Otherwise
                                        // the success message includes the junk outcome.
                                        if (repaired.StartsWith("Error"))
                                            Utils.ShowInfoMessage(LogEventType.Error, "Database Repair Failed:", $"'{selectedDB.Name}': {repaired}", 3000);
                                        else
                                            Utils.ShowInfoMessage(LogEventType.Information, "Database Repair:", $"The selected DB '{selectedDB.Name}' was just repaired.{junkMsg}", 3000);
                                    });
                                });
                            }
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                // This catch covers only the code that runs inside this method and its awaits.
                // Exceptions thrown later inside the scheduled lambdas are not caught here.
                Utils.ShowMessage(LogEventType.Error, "OnManagedCommandButtonClick:", ex.ToString());
            }
        }

        /// <summary>
        /// The three lists are rebuilt first, and change notifications for all three are raised
        /// after that, so bindings re-read them only once they are all refreshed.
        /// </summary>
        public void UpdateDBNameList()
        {
            RefreshLocalDBNameList();
            RefreshShareDBNameList();
            RefreshRemoteDBNameList();

            this.RaisePropertyChanged("LocalDBNameList");
            this.RaisePropertyChanged("ShareDBNameList");
            this.RaisePropertyChanged("RemoteDBNameList");

            // The share tab visibility is recomputed from CheckDSSLicense only in the DSS version.
            // In other versions it is left as it is.
            if (MainWindowViewModel.Instance.Version == VersionControl.DSS)
            {
                IsVisibleShareTab = CheckDSSLicense();
            }
        }

        private bool IsValidIpPort(string input)
        {
            try
            {
                string pattern = @"^((25[0-5]|2[0-4][0-9]|1[0-9]{2}|[1-9]?[0-9])\.){3}(25[0-5]|2[0-4][0-9]|1[0-9]{2}|[1-9]?[0-9]):(6553[0-5]|655[0-2][0-9]|65[0-4][0-9]{2}|6[0-4][0-9]{3}|[1-5][0-9]{4}|[0-9]{1,4})(:[^<>:\""/\\|?*]+)?$";
                // Match the input with the pattern
                return System.Text.RegularExpressions.Regex.IsMatch(input, pattern);
            }
            catch (Exception ex)
            {
                // A null input makes Regex.IsMatch throw. It ends up here, is logged, and counts
                // as not valid.
                elvezo.Helper.Utils.LogWrite(LogEventType.Error, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Registers database with Local License Server for remote access
        /// </summary>
        /// <param name="databaseUUID">Unique database identifier</param>
        /// <param name="databaseName">Database name</param>
        /// <param name="port">Database server port</param>
        public async Task RegisterDatabaseWithLLS(string databaseUUID, string databaseName, int port)
        {
            // Four guards run in order: Teams addon enabled, signed in, ShareDatabases permission,
            // and a connected license server client. Each failed guard writes a deep log line and
            // returns without an error, so callers cannot tell a skip from a send.
            if (!elvezo.Model.Services.UserSessionManager.Instance.TeamsAddonEnabled)
            {
                elvezo.Helper.Utils.DeepLogWrite("RegisterDatabaseWithLLS: Teams addon not enabled, skipping");
                return;
            }

            if (!elvezo.Model.Services.UserSessionManager.Instance.IsAuthenticated)
            {
                elvezo.Helper.Utils.DeepLogWrite("RegisterDatabaseWithLLS: User not authenticated, skipping");
                return;
            }

            // Check if user has Curator or higher permission to share databases
            if (!elvezo.Model.Services.UserSessionManager.Instance.CanPerformOperation(elvezo.Model.Enums.OperationType.ShareDatabases))
            {
                elvezo.Helper.Utils.DeepLogWrite("RegisterDatabaseWithLLS: User doesn't have Curator+ permission, skipping");
                return;
            }

            var lsClient = LicenseWindowViewModel.Instance.GetLSClient();
            if (lsClient == null || !lsClient.Connected)
            {
                elvezo.Helper.Utils.DeepLogWrite("RegisterDatabaseWithLLS: Not connected to LLS");
                return;
            }

            try
            {
                string sessionToken = elvezo.Model.Services.UserSessionManager.Instance.SessionToken;
                // The host IP sent to the server is this machine's address as reported by
                // GetLocalIPAddress2 at the time of the call.
                string hostIP = elvezo.Helper.Utils.GetLocalIPAddress2();

                // The message type is sent as the text of the REQUEST_REGISTER_DATABASE value,
                // together with the session token, database identity, port and host IP.
                await lsClient.SendAsync($"{elvezo.License.MESSAGE_TYPE.REQUEST_REGISTER_DATABASE}", new Dictionary<string, object>
                {
                    ["SessionToken"] = sessionToken,
                    ["DatabaseUUID"] = databaseUUID,
                    ["DatabaseName"] = databaseName,
                    ["Port"] = port,
                    ["HostIP"] = hostIP
                });

                elvezo.Helper.Utils.DeepLogWrite($"Sent REQUEST_REGISTER_DATABASE: {databaseName} on port {port} with HostIP {hostIP}");
            }
            catch (Exception ex)
            {
                // A failed send is only logged. The task still completes normally.
                elvezo.Helper.Utils.LogWrite(LogEventType.Error, $"Error registering database with LLS: {ex.Message}");
            }
        }

        /// <summary>
        /// Unregisters database from Local License Server
        /// </summary>
        /// <param name="databaseUUID">Unique database identifier</param>
        public async Task UnregisterDatabaseFromLLS(string databaseUUID)
        {
            // Unlike registration, no ShareDatabases permission check is made here, and skipped
            // calls leave no log line.
            if (!elvezo.Model.Services.UserSessionManager.Instance.TeamsAddonEnabled)
            {
                return;
            }

            if (!elvezo.Model.Services.UserSessionManager.Instance.IsAuthenticated)
            {
                return;
            }

            var lsClient = LicenseWindowViewModel.Instance.GetLSClient();
            if (lsClient == null || !lsClient.Connected)
            {
                return;
            }

            try
            {
                string sessionToken = elvezo.Model.Services.UserSessionManager.Instance.SessionToken;

                // Only the session token and the UUID are sent, so the server identifies the
                // database by UUID alone.
                await lsClient.SendAsync($"{elvezo.License.MESSAGE_TYPE.REQUEST_UNREGISTER_DATABASE}", new Dictionary<string, object>
                {
                    ["SessionToken"] = sessionToken,
                    ["DatabaseUUID"] = databaseUUID
                });

                elvezo.Helper.Utils.DeepLogWrite($"Sent REQUEST_UNREGISTER_DATABASE: {databaseUUID}");
            }
            catch (Exception ex)
            {
                elvezo.Helper.Utils.LogWrite(LogEventType.Error, $"Error unregistering database from LLS: {ex.Message}");
            }
        }

        /// <summary>
        /// Sends this machine's current IP for an already known database UUID. It uses the same
        /// silent guards as unregistering, and a failed send is only logged.
        /// </summary>
        public async Task UpdateDatabaseIPWithLLS(string databaseUUID)
        {
            if (!elvezo.Model.Services.UserSessionManager.Instance.TeamsAddonEnabled)
            {
                return;
            }

            if (!elvezo.Model.Services.UserSessionManager.Instance.IsAuthenticated)
            {
                return;
            }

            var lsClient = LicenseWindowViewModel.Instance.GetLSClient();
            if (lsClient == null || !lsClient.Connected)
            {
                return;
            }

            try
            {
                string sessionToken = elvezo.Model.Services.UserSessionManager.Instance.SessionToken;
                string hostIP = elvezo.Helper.Utils.GetLocalIPAddress2();

                await lsClient.SendAsync($"{elvezo.License.MESSAGE_TYPE.REQUEST_UPDATE_DATABASE_IP}", new Dictionary<string, object>
                {
                    ["SessionToken"] = sessionToken,
                    ["DatabaseUUID"] = databaseUUID,
                    ["HostIP"] = hostIP
                });

                elvezo.Helper.Utils.DeepLogWrite($"Sent REQUEST_UPDATE_DATABASE_IP: UUID={databaseUUID}, HostIP={hostIP}");
            }
            catch (Exception ex)
            {
                elvezo.Helper.Utils.LogWrite(LogEventType.Error, $"Error updating database IP with LLS: {ex.Message}");
            }
        }

        /// <summary>
        /// Gets shared databases from Local License Server
        /// </summary>
        /// <returns>List of shared databases</returns>
        public async Task<List<SharedDatabaseDisplayModel>> GetSharedDatabasesFromLLS()
        {
            // Returns a new empty list when Teams is off or no user is signed in. No license
            // server connection check is made here.
            if (!elvezo.Model.Services.UserSessionManager.Instance.TeamsAddonEnabled)
            {
                // An empty list is returned rather than null, so callers can enumerate the result
                // without a null check.
                return [];
            }

            if (!elvezo.Model.Services.UserSessionManager.Instance.IsAuthenticated)
            {
                // Same as above: a new empty list is returned when the user is not signed in.
                return [];
            }

            // Refresh shared databases from LLS
            TeamsOptionViewModel.Instance.RefreshSharedDatabases(true);
            
            // Return the current list of shared databases
            return TeamsOptionViewModel.Instance.SharedDatabases.ToList();
        }
        
        #endregion
    }
}
