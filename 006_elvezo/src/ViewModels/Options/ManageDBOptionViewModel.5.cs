/*
 * Moves a shared database between the shared, local and remote folders and sets up the network
 * links that keep copies in step. OnDropCommand returns a shared database to the local folder,
 * either by a plain file move when the port is invalid or by opening a primary and a secondary
 * SQLite connection from TCP URIs. Once the drop succeeds it deletes leftover shared and local
 * side files (and remote files when hasRemoteEntry is set), prunes list entries and saved options,
 * and may offer to remove backups. SharePrimaryDB records a database in primaryPanels and, for the
 * one named baseDbName, sets ConnectionState and reports it to client monitors.
 * ConnectAndPullServerDB connects to the server, re-requests the database until a paired primary
 * entry appears, then binds the TCP client to the SingleDBViewModel's refresh model, and all these
 * methods share fields such as sharedDbFullPath, dbPath, baseDbName, LocalPort and hasValidPort
 * while pushing UI work through RxApp.MainThreadScheduler.
 */
using Avalonia.Threading;
using elvezo.Database.Wrapper;
using Concurrency = System.Reactive.Concurrency;
using elvezo.Helper;
using elvezo.LanguageCenter;
using elvezo.Models;
using elvezo.Models.Options;
using elvezo.Models.Options.DatabasesSubOptions;
using elvezo.Tcp;
using elvezo.ViewModels.Options.Management;
using FluentAvalonia.UI.Windowing;
using ReactiveUI;
using SQLite;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.JavaScript;
using System.Threading;
using System.Threading.Tasks;
using Usb.Events;
using WatsonTcp;
using FluentAvalonia.UI.Controls;
using DynamicData;
using Avalonia.Controls.Notifications;
using elvezo.Views.Options.DatabasesSubViews.Editor;
using Avalonia.Platform.Storage;
using elvezo.Theme.Controls.Fluent.Models;
using Dock.Model.Controls;
using Usb;
using Avalonia.Platform;


namespace elvezo.ViewModels.Options
{
    public partial class ManageDBOptionViewModel : ReactiveObject
    {

        /// <summary>
        /// Drops the shared database at sharedDbFullPath back to dbPath, then runs cleanup only if
        /// a drop branch reached its end. Every exit except the readiness timeout reaches the final
        /// HideProgressDialog; the timeout path hides the dialogs itself before returning.
        /// </summary>
        private async Task OnDropCommand(MenuItemModel param)
        {
            // Set true only as the last step of each drop branch, so any exception caught below
            // leaves it false and skips the whole cleanup block.
            bool hasDropped = false;
            // Stays null unless this method opens its own primary node (when wasActivated is
            // false); closed after the try block so it is released on success and on caught
            // errors.
            SQLiteConnection hsqlConnPrimary = null;

            try
            {
                Utils.DeepLogWrite($"OnDropCommand: Starting drop for '{sharedDbFullPath}' (port={LocalPort}, validPort={hasValidPort})");
                // Without a valid port no TCP node can be bound, so the drop is done purely by
                // moving or deleting files.
                if (!hasValidPort)
                {
                    // Invalid port — just move the file back, no TCP/sqlite-wrapper needed
                    Utils.DeepLogWrite($"OnDropCommand: Invalid port, performing file-based drop for '{sharedDbFullPath}'");
                    if (File.Exists(sharedDbFullPath))
                    {
                        // When a local copy already exists it is kept and the shared copy is
                        // discarded instead of overwriting it.
                        if (File.Exists(dbPath))
                        {
                            File.Delete(sharedDbFullPath);
                            Utils.DeepLogWrite($"OnDropCommand: Local DB exists, deleted shared file '{sharedDbFullPath}'");
                        }
                        else
                        {
                            // Move can fail where copy works, for example across volumes; the
                            // fallback then copies and deletes the source.
                            try
                            {
                                File.Move(sharedDbFullPath, dbPath);
                                Utils.DeepLogWrite($"OnDropCommand: Moved '{sharedDbFullPath}' to '{dbPath}'");
                            }
                            catch (Exception moveEx)
                            {
                                Utils.DeepLogWrite($"OnDropCommand: Move failed ({moveEx.Message}), trying copy+delete");
                                // overwrite:false means that if dbPath appeared in the meantime
                                // the copy throws, the outer catch shows the error, and hasDropped
                                // stays false.
                                File.Copy(sharedDbFullPath, dbPath, overwrite: false);
                                File.Delete(sharedDbFullPath);
                            }
                        }
                    }

                    // The message is queued on the main thread because this method may continue on
                    // a worker thread after its awaits.
                    RxApp.MainThreadScheduler.Schedule(() =>
                    {
                        Utils.ShowInfoMessage(LogEventType.Notify, "Database Dropped:",
                                        $"It has been moved back to your local tab.");
                    });

                    hasDropped = true;
                }
                else
                {
                    // If the database was not already activated, no primary node serves it yet, so
                    // one is opened here on the shared file for the secondary below to connect to.
                    if (!wasActivated)
                    {
                        string connectionUriPrimaryBase = "file:" + sharedDbFullPath;
                        connectionUriPrimaryBase += $"?node=primary&";

                        connectionUriPrimaryBase += $"bind=tcp://0.0.0.0:{LocalPort}";

                        hsqlConnPrimary = new SQLiteConnection(connectionUriPrimaryBase, true);
                        // Gives the primary node a second to start before the secondary tries to
                        // connect to it.
                        await Task.Delay(1000);
                    }

                    string connectionUri = "file:" + dbPath;
                    connectionUri += $"?node=secondary&";
                    connectionUri += $"connect=tcp://{LocalIP}:{LocalPort}";

                    var hsqlConn = new SQLiteConnection(connectionUri, true);

                    if (hsqlConn != null)
                    {
                        // Polls IsReady every 500 ms up to a 30000 ms budget, i.e. at most 60
                        // polls.
                        int maxReadyWaitMs = 30000;
                        int elapsedReadyWaitMs = 0;
                        while (!hsqlConn.IsReady(out _) && elapsedReadyWaitMs < maxReadyWaitMs)
                        {
                            await Task.Delay(500);
                            elapsedReadyWaitMs += 500;
                        }

                        // Reached only when the budget was used up; both connections are closed so
                        // the shared and local files are not left open.
                        if (elapsedReadyWaitMs >= maxReadyWaitMs)
                        {
                            RxApp.MainThreadScheduler.Schedule(() =>
                            {
                                MainWindowViewModel.Instance.HideWaitDialog();
                                MainWindowViewModel.Instance.HideProgressDialog();
                                Utils.ShowInfoMessage(LogEventType.Error, "Database Drop Timeout:",
                                                $"Could not complete the drop operation. Please check that the database server is running.");
                            });

                            hsqlConn.Close();
                            hsqlConnPrimary?.Close();
                            // This return leaves the method at once, so the file cleanup further
                            // down does not run on this path.
                            return;
                        }

                        // Pause after readiness before the success message and closing the
                        // secondary.
                        await Task.Delay(1000);

                        RxApp.MainThreadScheduler.Schedule(() =>
                        {
                            Utils.ShowInfoMessage(LogEventType.Notify, "Database Dropped:",
                                            $"It has been moved back to your local tab.");
                        });

                        // The secondary is closed before ClosePrimaryDBConnection is called and
                        // before the next one-second pause, which precedes any pull from the
                        // server.
                        hsqlConn.Close();

                        ClosePrimaryDBConnection(sharedDbFullPath);

                        await Task.Delay(1000);

                        // Inside this branch hasValidPort is already true, so only wasActivated
                        // decides whether the database is pulled back from the server via
                        // ConnectAndPullServerDB.
                        if (wasActivated && hasValidPort)
                        {
                            RxApp.MainThreadScheduler.Schedule(() =>
                            {
                                ConnectAndPullServerDB(baseDbName, dbPath);
                            });
                        }

                        hasDropped = true;
                    }
                }

            }
            catch (Exception ex)
            {
                // Errors from either branch end up here; the wait dialog is hidden and the message
                // shown, while hasDropped stays false so no files are removed.
                RxApp.MainThreadScheduler.Schedule(() =>
                {
                    MainWindowViewModel.Instance.HideWaitDialog();
                    Utils.ShowInfoMessage(LogEventType.Error, "Database Dropping Error: ",
                                    $"{ex.Message}");
                });
            }

            // Releases the primary node this method opened, whether the drop succeeded or an
            // exception was caught; the timeout path has already closed it and returned.
            if (hsqlConnPrimary != null)
            {
                hsqlConnPrimary.Close();
            }

            if (hasDropped)
            {
                // tryCnt1 doubles as a result flag: 100 means the shared file is gone, any value
                // up to 10 counts failed deletes. Example: three failures then a success ends at
                // 100; ten failures end at 10 and trigger the warning further down.
                int tryCnt1 = 0;

                if (!File.Exists(sharedDbFullPath))
                {
                    tryCnt1 = 100;
                }

                // Each attempt waits 500 ms before deleting, so the retries last at most about
                // five seconds.
                while (tryCnt1 < 10 && File.Exists(sharedDbFullPath))
                {
                    try
                    {
                        await Task.Delay(500);
                        File.Delete(sharedDbFullPath);
                        tryCnt1 = 100;
                    }
                    catch (Exception ex)
                    {
                        tryCnt1++;
                        Utils.DeepLogWrite(ex.Message);
                    }
                }

                // Same 100-as-done pattern: up to 10 attempts, with no delay between them, to
                // remove the leftover files whose names start with the shared file name, e.g.
                // "Data.db*" in the shared folder.
                for (int i = 0; i < 10;)
                {
                    try
                    {
                        string baseFolder = Utils.GetAppSharedDatabasePath();
                        Utils.RemoveJunkDBFiles(baseFolder, Path.GetFileName(sharedDbFullPath) + "*");

                        i = 100;
                    }
                    catch (Exception ex)
                    {
                        i += 1;
                        Utils.DeepLogWrite(ex.Message);
                    }
                }

                await Task.Delay(500);

                try
                {
                    // Deletes only the side files next to the local database, never dbPath itself;
                    // each failure is ignored so one locked file does not stop the rest.
                    var suffixes = new string[] { "-loc", "-rem", "-shm", "-wal", "-lock", "-journal" };
                    foreach (var suffix in suffixes)
                    {
                        var p = dbPath + suffix;
                        if (File.Exists(p))
                        {
                            try { File.Delete(p); } catch { }
                        }
                    }
                }
                catch { }

                // The remaining cleanup runs on the main thread because it changes UI-bound lists
                // and may show dialogs.
                RxApp.MainThreadScheduler.Schedule(async () =>
                {
                    // Any value other than 100 means the shared file could not be deleted within
                    // the retries.
                    if (tryCnt1 != 100)
                    {
                        Utils.ShowInfoMessage(LogEventType.Warning, "Database Dropping Warning: ",
                                    $"Occur the Errors when Removing the DB file on Server Folder. Please see the User.log");
                    }

                    // A Remote tab copy of the same database is removed with the drop, including
                    // the base file (the empty suffix) and the -previous and -failed copies.
                    if (hasRemoteEntry)
                    {
                        try
                        {
                            var remoteBase = Utils.GetAppRemoteDatabasePath();
                            var remoteDbPath = Path.Combine(remoteBase, baseDbName + ".db");
                            var suffixes = new string[] { "", "-loc", "-rem", "-shm", "-wal", "-lock", "-journal", "-previous", "-failed" };
                            foreach (var suffix in suffixes)
                            {
                                var p = remoteDbPath + suffix;
                                if (File.Exists(p))
                                {
                                    var removed = false;
                                    // Up to five delete attempts per file, 200 ms apart; a file
                                    // still locked after that is left in place without a message.
                                    int attempts = 5;
                                    while (!removed && attempts > 0 && File.Exists(p))
                                    {
                                        try
                                        {
                                            File.Delete(p);
                                            removed = true;
                                            Utils.DeepLogWrite($"Deleted Remote file: {Path.GetFileName(p)}");
                                        }
                                        catch
                                        {
                                            attempts--;
                                            await Task.Delay(200);
                                        }
                                    }
                                }
                            }
                            Utils.RemoveJunkDBFiles(remoteBase, baseDbName + ".db*");

                            // Only the entry with the same name that is marked IsRemoteDB is
                            // removed; primary or local entries with that name stay.
                            var remoteEntry = MainWindowViewModel.Instance.AllDBNameList.FirstOrDefault(x => x.Name == baseDbName && x.IsRemoteDB);
                            if (remoteEntry != null)
                            {
                                MainWindowViewModel.Instance.AllDBNameList.Remove(remoteEntry);
                                Utils.DeepLogWrite($"Removed Remote tab entry '{baseDbName}' after dropping Shared database");
                            }
                            UpdateDBNameList();
                        }
                        catch (Exception ex)
                        {
                            Utils.DeepLogWrite($"Error cleaning up Remote entry: {ex.Message}");
                        }
                    }

                    // Runs whether or not a remote entry existed, so the list refreshes after
                    // every successful drop.
                    UpdateDBNameList();

                    // Remove from LastPrimaryDBItems so Activate All doesn't recreate the deleted database
                    var primaryDBItems = elvezoOptions.Instance.MainOption.LastPrimaryDBItems;
                    if (primaryDBItems != null)
                    {
                        // Matches on the exact full path; the options are saved whenever the list
                        // exists, even if nothing matched.
                        primaryDBItems.RemoveAll(x => x.FullPath == sharedDbFullPath);
                        elvezoOptions.Instance.SaveMainOption();
                    }

                    //also remove the backup history if it exists for this shared database
                    string backupFolder = Utils.GetBackupSharedDatabaseFolder();
                    var foundBackupHistory = elvezoOptions.Instance.FindBackupHistory(sharedDbFullPath, backupFolder);
                    if (foundBackupHistory)
                    {
                        // Backups are removed only if the user picks the primary answer; any other
                        // result keeps them.
                        var clearResponse = await Utils.ShowQuestion("Database Backups were Found:", "Would you like to clean these up also from the 'Backups/Databases/Shared' folder for the Database that was just Dropped?.", false);

                        if (clearResponse == FluentAvalonia.UI.Controls.ContentDialogResult.Primary)
                        {
                            elvezoOptions.Instance.RemoveBackupHistory(sharedDbFullPath, backupFolder, true);
                        }
                    }
                });
            }

            // Hides the progress dialog after every outcome that did not return early.
            RxApp.MainThreadScheduler.Schedule(() =>
            {
                MainWindowViewModel.Instance.HideProgressDialog();
            });
        }







        /// <summary>
        /// Wraps a plain model in a fresh HotSwapDBViewModel so both overloads share one
        /// implementation.
        /// </summary>
        private void SharePrimaryDB(HotSwapDBModel dbModel, bool requestPackets, bool ignoreFileCheck = false)
        {
            var hotSwapDBViewModel = new HotSwapDBViewModel();
            hotSwapDBViewModel.SetModel(dbModel);
            SharePrimaryDB(hotSwapDBViewModel, requestPackets, ignoreFileCheck);
        }

        /// <summary>
        /// Registers the database in primaryPanels and, only for the one named baseDbName, updates
        /// ConnectionState, notifies the client monitors and may refresh the views; any other name
        /// only demotes an ACTIVATED_LOCAL state to OFFLINE.
        /// </summary>
        private void SharePrimaryDB(HotSwapDBViewModel model, bool requestPackets, bool ignoreFileCheck = false)
        {
            // Compares each panel's DBModel with the passed view model using ==; when nothing
            // matches, a new view model built from model.GetModel() is added, not model itself.
            var primaryK = primaryPanels.FirstOrDefault(m => m.DBModel == model);
            if (primaryK == null)
            {
                primaryPanels.Add(new HotSwapDBViewModel(model.GetModel()));
            }

            if (model.Name == baseDbName)
            {
                dbWasActivated = true;

                // requestPackets takes precedence: with it set the port is not checked, and
                // without it this block needs a valid port.
                if (hasValidPort || requestPackets)
                {
                    if (requestPackets)
                    {
                        UpdateCurrentDBRefs(sharedDbFullPath);

                        // When not sharing, the activation flag set above is undone and the
                        // progress dialog is closed, so the state is left unchanged.
                        if (isSharing)
                        {
                            ConnectionState = ManageDBConnectionStates.WAITING_LOCAL;
                            AddToMonitorNameList(model.Name);
                            SendConnectionStateToClientDBMonitors(model.Name, ConnectionState);
                        }
                        else
                        {
                            dbWasActivated = false;
                            MainWindowViewModel.Instance.HideProgressDialog();
                        }
                    }
                    else
                    {
                        // Looks only at entries that are primary sources with the base name; its
                        // presence and IsRemoteDB flag choose the new connection state below.
                        var existsInNameList = MainWindowViewModel.Instance.AllDBNameList.FirstOrDefault(m => m.IsPrimaryDBSource && m.Name == baseDbName);

                        // With the file missing and no ignoreFileCheck, nothing is added, no state
                        // is sent and the progress dialog stays open.
                        if (File.Exists(sharedDbFullPath) || ignoreFileCheck)
                        {
                            primaryPanels.AddRange(SharePrimaryDBPanels(sharedDbFullPath));

                            //this is in case the user closed the existing database connection and wants to 
                            //re-accept the packets again
                            if (existsInNameList == null)
                            {
                                // No entry yet: one is added as a local primary source (IsRemoteDB
                                // false), the list refreshed, and the state set to WAITING_LOCAL.
                                MainWindowViewModel.Instance.AllDBNameList.Add(new HotSwapDBViewModel(new HotSwapDBModel()
                                {
                                    Name = baseDbName,
                                    FullPath = sharedDbFullPath,
                                    IsPrimaryDBSource = true,
                                    IsRemoteDB = false,
                                }));
                                UpdateDBNameList();

                                ConnectionState = ManageDBConnectionStates.WAITING_LOCAL;
                                AddToMonitorNameList(model.Name);
                                SendConnectionStateToClientDBMonitors(model.Name, ConnectionState);
                            }
                            else if (existsInNameList != null && existsInNameList.IsRemoteDB)
                            {
                                // An existing entry marked remote also leads to WAITING_LOCAL.
                                ConnectionState = ManageDBConnectionStates.WAITING_LOCAL;
                                AddToMonitorNameList(model.Name);
                                SendConnectionStateToClientDBMonitors(model.Name, ConnectionState);
                            }
                            else if (existsInNameList != null && !existsInNameList.IsRemoteDB)
                            {
                                // An existing local entry means the database is already active, so
                                // ACTIVATED_LOCAL is reported.
                                ConnectionState = ManageDBConnectionStates.ACTIVATED_LOCAL;
                                AddToMonitorNameList(model.Name);
                                SendConnectionStateToClientDBMonitors(model.Name, ConnectionState);
                            }

                            MainWindowViewModel.Instance.HideProgressDialog();
                        }
                    }
                }

                // This refresh runs even when isSharing was false or the port was invalid, as long
                // as requestPackets is set.
                if (requestPackets)
                {
                    {
                        // A separate thread sleeps 1200 ms so the caller is not blocked, then runs
                        // the refreshes on the UI thread in the order files, tables, columns,
                        // rows.
                        new Thread(() =>
                        {
                            Thread.Sleep(1200);
                            Dispatcher.UIThread.Invoke(async () =>
                            {
                                UpdateFiles();
                                UpdateTables();
                                UpdateColumns();
                                await UpdateRows();
                            });
                        }).Start();
                    }
                }
            }
            else
            {
                // For a different database only the ACTIVATED_LOCAL state is changed; other states
                // are left as they are.
                if (ConnectionState == ManageDBConnectionStates.ACTIVATED_LOCAL)
                {
                    ConnectionState = ManageDBConnectionStates.OFFLINE;
                }
            }
        }

        /// <summary>
        /// Pulls dbName from the server into newDBFullPath and reports the outcome through
        /// completedAction, true on success and false on failure or cancel, except that a failure
        /// in the first Task.Run step never reaches it.
        /// </summary>
        private void ConnectAndPullServerDB(string dbName, string newDBFullPath, Action<bool> completedAction = null, string specificIPAddress = null)
        {
            // Captured by the cancel handler and read by the wait loop and the failure branch; it
            // is never reset within one call.
            bool isCancelled = false;

            RxApp.MainThreadScheduler.Schedule(async () =>
            {
                // A caller-supplied address wins over RemoteIP, but the loopback marker below and
                // a server-name resolution can still replace it.
                string ipAddress = specificIPAddress ?? RemoteIP;

                // The check is on RemoteIP, not on specificIPAddress, so the marker forces
                // loopback even when an explicit address was given.
                if (RemoteIP == "+++127.0.0.1")
                {
                    ipAddress = "127.0.0.1";
                    Utils.DeepLogWrite($"ConnectAndPullServerDB: Development mode detected +++127.0.0.1 for '{dbName}', using loopback");
                }

                // A new cancellable dialog replaces the current progress dialog view model; its
                // CancelRequested only sets isCancelled.
                var newWaitDialog = new CancellableWaitDialogViewModel();
                MainWindowViewModel.Instance.ProgressDialogViewModel = newWaitDialog;
                newWaitDialog.CancelRequested += () =>
                {
                    isCancelled = true;
                };

                MainWindowViewModel.Instance.ShowWaitDialog(MsgboxWaitDialogTypes.ProcessNoReturnInfo);

                // The connection and waiting run on a worker thread, so UI changes inside are
                // queued back through the main-thread scheduler.
                await Task.Run(async () =>
                {
                    // In this mode no TCP connection is made: the database is activated locally, a
                    // Remote tab entry is added if missing, and the method finishes.
                    if (RemoteIP == "+++127.0.0.1")
                    {
                        newWaitDialog.InfoMessage = null;
                        newWaitDialog.ActionText = "Connecting to Database Server..";

                        // Find the model in ShareDBNameList that matches this name
                        var dbViewModel = ShareDBNameList.FirstOrDefault(x => x.Name == dbName || Path.GetFileNameWithoutExtension(x.FullPath) == dbName);
                        // Falls back to a model built from dbName and newDBFullPath when the
                        // shared list has no entry with that name or file name.
                        if (dbViewModel == null)
                        {
                            // Fallback if not refreshed yet
                            dbViewModel = new HotSwapDBViewModel(new HotSwapDBModel()
                            {
                                Name = dbName,
                                FullPath = newDBFullPath
                            });
                        }

                        // Start the SingleDBViewModel immediately
                        var singleDbVM = ActivateDB(dbViewModel.GetModel());

                        // Add Remote entry to AllDBNameList so the tab appears in culled view
                        var existingRemote = MainWindowViewModel.Instance.AllDBNameList.FirstOrDefault(x => x.Name == dbName && x.IsRemoteDB);
                        if (existingRemote == null)
                        {
                            MainWindowViewModel.Instance.AllDBNameList.Add(new HotSwapDBViewModel(new HotSwapDBModel()
                            {
                                Name = dbName,
                                FullPath = newDBFullPath,
                                IsPrimaryDBSource = false,
                                IsRemoteDB = true
                            }));
                            UpdateDBNameList();
                        }

                        RxApp.MainThreadScheduler.Schedule(() =>
                        {
                            MainWindowViewModel.Instance.HideProgressDialog();
                        });

                        // Unlike the other outcomes, the callback here is called directly on the
                        // worker thread, not through the main-thread scheduler.
                        if (completedAction != null)
                        {
                            completedAction.Invoke(true);
                        }

                        return;
                    }
                    else if (RemoteIP == "+++TEST")
                    {
                        // This marker only swaps in the loopback address and then continues with
                        // the normal connection path.
                        ipAddress = "127.0.0.1";
                        Utils.DeepLogWrite($"ConnectAndPullServerDB: Development mode detected +++TEST for '{dbName}', using loopback");
                    }
                    else if (cachedServerName != CurrentServerName)
                    {
                        // Runs when cachedServerName differs from CurrentServerName; the address
                        // is then resolved by server name and replaces any earlier choice.
                        newWaitDialog.InfoMessage = $"Waiting For Server To Respond With Database List\nfor Server: '{CurrentServerName}'";

                        // Resolve IP by name using the existing method
                        newWaitDialog.ActionText = $"Resolving IP for '{CurrentServerName}'...";
                        ipAddress = ResolveIPByPacket(CurrentServerName);

                        // A failed resolution ends the pull with an error and
                        // completedAction(false), without trying to connect.
                        if (ipAddress == null)
                        {
                            RxApp.MainThreadScheduler.Schedule(() =>
                            {
                                MainWindowViewModel.Instance.HideProgressDialog();
                                Utils.DeepLogWrite($"ConnectAndPullServerDB: Failed to resolve IP for '{CurrentServerName}'");
                                Utils.ShowMessage(LogEventType.Error, "Connect to Database Server:",
                                    "Failed to resolve IP for server '" + CurrentServerName + "'.", null);
                                if (completedAction != null)
                                {
                                    completedAction.Invoke(false);
                                }
                            });
                            return;
                        }
                    }
                    else
                    {
                        newWaitDialog.InfoMessage = "Making Connection...";
                        newWaitDialog.ActionText = $"Checking Server Address:\nIP -> '{ipAddress}', Port -> #'{LocalPort}'";
                    }

                    // ConnectToServer returns a success flag together with the client used for all
                    // later requests and messages.
                    var (isSuccess, client) = await Task.Run(() => ConnectToServer(ipAddress));

                    if (isSuccess)
                    {
                        newWaitDialog.ActionText = "Waiting for Server to Respond with Database...";
                        {
                            // Loops until PairedDBViewModels holds a primary-source entry with
                            // dbName, or until cancel; there is no time limit.
                            var dbWaitTask = Task.Run(async () =>
                            {
                                while (true)
                                {
                                    // Cancel is checked once per pass, so it can take up to the 3
                                    // s delay to take effect; if cancel was pressed during the
                                    // connect, the first pass throws at once.
                                    if (isCancelled)
                                    {
                                        throw new OperationCanceledException();
                                    }

                                    if (PairedDBViewModels.Any(m => m.DBModel.Name == dbName && m.DBModel.IsPrimaryDBSource))
                                    {
                                        break;
                                    }
                                    else
                                    {
                                        // The request is queued on the main thread and not
                                        // awaited, so it is sent again every 3 seconds until the
                                        // pairing appears.
                                        RxApp.MainThreadScheduler.Schedule(async () =>
                                        {
                                            await tcpServer.RequestPrimaryDatabaseFromServerAsync(client, dbName, newDBFullPath, false);
                                        });

                                        await Task.Delay(3000);
                                    }
                                }
                            });

                            // Wait blocks this worker thread. A cancel surfaces here as an
                            // AggregateException that wraps the OperationCanceledException and is
                            // handled right here.
                            try
                            {
                                // Blocks the worker until the loop breaks on pairing or throws on
                                // cancel.
                                dbWaitTask.Wait();
                            }
                            catch (AggregateException ex) when (ex.InnerException is OperationCanceledException)
                            {
                                RxApp.MainThreadScheduler.Schedule(() =>
                                {
                                    MainWindowViewModel.Instance.HideProgressDialog();
                                    Utils.ShowMessage(LogEventType.Warning, "Pull Request Cancelled:",
                                        "No database was saved on this client.");

                                    if (completedAction != null)
                                    {
                                        completedAction.Invoke(false);
                                    }
                                });
                                // After a cancel the method ends with completedAction(false) and
                                // no SingleDBViewModel change.
                                return;
                            }
                        }

                        //since the shared db is alredy fully loaded on the server, lets load the tables, columns, and first 100 rows
                        MainWindowViewModel.Instance.HideProgressDialog();

                        // An existing XMindMapViewModel is kept and only made visible; any other
                        // view is replaced by a new SingleDBViewModel for newDBFullPath.
                        if (this.SingleDBViewModel is XMindMapViewModel)
                        {
                            this.SingleDBViewModel.IsVisible = true;
                        }
                        else
                        {
                            this.SingleDBViewModel = new SingleDBViewModel(newDBFullPath);
                            this.SingleDBViewModel.IsVisible = true;
                        }

                        // The refresh model records name, path, connected address and LocalPort,
                        // with IsWatching starting as false.
                        this.SingleDBViewModel.BaseDBRefreshModel = new DBRefreshModel()
                        {
                            BaseName = dbName,
                            BaseFullPath = newDBFullPath,
                            BaseDBModel = new WrapperDBModel()
                            {
                                FullPath = newDBFullPath
                            },
                            ConnectedIP = ipAddress,
                            BasePort = LocalPort,
                            IsWatching = false,
                        };

                        this.SingleDBViewModel.BaseDBRefreshModel.PrimaryTCPClient = client;
                        // Subscribing here routes every message later received by this client to
                        // the refresh model's handler.
                        client.Events.MessageReceived += this.SingleDBViewModel.BaseDBRefreshModel.OnMessageReceived;

                        // Waits 3 seconds before reporting success and calling
                        // completedAction(true).
                        await Task.Delay(3000);

                        RxApp.MainThreadScheduler.Schedule(() =>
                        {
                            MainWindowViewModel.Instance.HideProgressDialog();
                            Utils.ShowMessage(LogEventType.Info, "Connected to (S)erver Database:",
                                "This 'Remote' database is syncing now to DB shared on the server.");

                            if (completedAction != null)
                            {
                                completedAction.Invoke(true);
                            }
                        });
                    }
                    else
                    {
                        // A failed connection is shown as a cancellation if cancel was pressed
                        // during the attempt, otherwise as an error; both report false.
                        if (isCancelled)
                        {
                            RxApp.MainThreadScheduler.Schedule(() =>
                            {
                                MainWindowViewModel.Instance.HideProgressDialog();
                                Utils.ShowMessage(LogEventType.Warning, "Pull Request Cancelled:",
                                    "No database was saved on this client.");

                                if (completedAction != null)
                                {
                                    completedAction.Invoke(false);
                                }
                            });
                        }
                        else
                        {
                            RxApp.MainThreadScheduler.Schedule(() =>
                            {
                                MainWindowViewModel.Instance.HideProgressDialog();
                                Utils.DeepLogWrite("Connect to Database Server:" + Environment.NewLine + "Failed to Connect. Make sure the Server IP is correct and currently turned on.");
                                Utils.ShowMessage(LogEventType.Error, "Connect to Database Server:",
                                    "Failed to Connect. Make sure the Server IP is correct and currently turned on.");

                                if (completedAction != null)
                                {
                                    completedAction.Invoke(false);
                                }
                            });
                        }
                    }

                });
            });
        }



    }
}
