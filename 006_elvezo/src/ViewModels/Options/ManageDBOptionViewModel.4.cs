/*
 * Shares a local SQLite database as the primary database, reconnects to a remote one, and stops
 * sharing again. OnReconnectServer pings the server, then asks it whether the database is online,
 * and only after both checks pass does it schedule ConnectAndPullServerDB. SharePrimaryDB backs up
 * the file, opens a connection, and stores it under the file path. It then moves to the main
 * thread to update the list, record the path in LastPrimaryDBItems, offer a localhost connection
 * to itself and register with LLS. StopSharePrimaryDB removes that persisted record, unregisters
 * from LLS and saves the options. Dialogs, messages and bound properties are changed through
 * RxApp.MainThreadScheduler.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Immutable;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Reactive.Concurrency;
using System.Xml.Serialization;
using Avalonia;
using Avalonia.Platform.Storage;
using SQLite;
using elvezo.Helper.Compression;
using elvezo.Helper.Security;
using FluentAvalonia.UI.Controls;
using ReactiveUI;
using ProcessHotSwapDBMessage = elvezo.Event.Messages.ProcessHotSwapDBMessage;
using UpdateViewDBStatusMessage = elvezo.Event.Messages.UpdateViewDBStatusMessage;
using RemoteDBDeleteMessage = elvezo.Event.Messages.RemoteDBDeleteMessage;
using RemoteDBDownloadMessage = elvezo.Event.Messages.RemoteDBDownloadMessage;
using OpenServerPortMessage = elvezo.Event.Messages.OpenServerPortMessage;
using LogEventType = elvezo.Helper.LogEventType;
using HotSwapDBModel = elvezo.Models.Options.HotSwapDBModel;
using elvezoOptions = elvezo.Models.elvezoOptions;

namespace elvezo.ViewModels.Options;

public partial class ManageDBOptionViewModel : ReactiveObject
    {
        /// <summary>
        /// Because this is async void, the try/catch is the only thing that handles errors; an
        /// exception from either check or from scheduling ends in the catch below. Each failure
        /// path hides the progress dialog before showing its message, and the success path does not
        /// hide it here.
        /// </summary>
        private async void OnReconnectServer()
        {
            try
            {
                // The status is captured only so the deep log shows the sync state from before the
                // reconnect.
                var oldStatus = GetLiteSyncStatus();
                Helper.Utils.DeepLogWrite($"OnReconnectServer: Sync status before reconnect:\n{oldStatus}");

                // Build server address
                string ipPort = $"{GetRemoteIPAddress()}:{RemotePort}";

                // Check if server is reachable first
                if (!Utils.PingHost(ipPort))
                {
                    // The reachability check comes before the database check, so an unreachable
                    // host reports an Error and returns without asking the server anything.
                    RxApp.MainThreadScheduler.Schedule(() =>
                    {
                        MainWindowViewModel.Instance!.HideProgressDialog();
                        Utils.ShowInfoMessage(LogEventType.Error, "Cannot Connect to Server:",
                            $"Server at {ipPort} is not reachable.\n\n" +
                            "Please check:\n• Server is running\n• IP address is correct\n• Firewall allows the connection", 0, false, true);
                    });
                    return;
                }

                // Check if database is active on server
                string? errMsg = null;
                // errMsg is filled through the out parameter and captured by the lambda below. For
                // example, a reachable host whose database is not activated produces a Warning
                // that includes this reason.
                if (!Utils.IsOnlineDSServer(ipPort, out errMsg))
                {
                    RxApp.MainThreadScheduler.Schedule(() =>
                    {
                        MainWindowViewModel.Instance!.HideProgressDialog();
                        Utils.ShowInfoMessage(LogEventType.Warning, "Database Not Active on Server:",
                            $"Server is reachable but database is not active.\n\nReason: {errMsg}\n\n" +
                            "Make sure the database is 'Activated' in the Shared tab on the server.", 0, false, true);
                    });
                    return;
                }

                // Reconnect and sync (pass true for isReconnect to use reconnection approach)
                RxApp.MainThreadScheduler.Schedule(() =>
                {
                    // isReconnect: true makes ConnectAndPullServerDB take its reconnection path
                    // instead of a first-time connection.
                    ConnectAndPullServerDB(isReconnect: true);
                });
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, not the stack trace.
                Helper.Utils.LogWrite(LogEventType.Error, $"OnReconnectServer error: {ex.Message}");
                RxApp.MainThreadScheduler.Schedule(() =>
                {
                    MainWindowViewModel.Instance!.HideProgressDialog();
                    Utils.ShowInfoMessage(LogEventType.Error, "Reconnection Failed:", ex.Message, 0, false, true);
                });
            }
        }

        /// <summary>
        /// isForceOpen skips the activation question and is also the only case in which
        /// localFilePath gets deleted. isMsg controls only the completion message. Since the method
        /// is async void, callers cannot await it or see its exceptions.
        /// </summary>
        public async void SharePrimaryDB(string dbPath, string connectionString, string dbName, bool isForceOpen = false, string? localFilePath = null, bool isMsg = true)
        {

            try
            {
                // Backup the database before sharing
                MainWindowViewModel.BackupDatabase(dbPath, true);

                // Open connection
                var sqliteConnection = new SQLiteConnection(connectionString, true);

                // Store in dictionaries as primary database
                _PrimaryDBConnections[dbPath] = sqliteConnection;
                // Indexer assignment means sharing the same dbPath again replaces the stored
                // connection and connection string instead of adding duplicates.
                _PrimaryConnectionStrings[dbPath] = connectionString;

                // Wait briefly for file lock to settle
                await Task.Delay(1000);

                // Everything after this point runs later on the main thread. Exceptions thrown
                // inside this async lambda happen after the outer try has already finished, so the
                // outer catch does not see them.
                RxApp.MainThreadScheduler.Schedule(async () =>
                {
                    ResetShareDBListStatus(dbPath);

                    // Update the selected Share DB item to keep UI in sync
                    if (SelectedShareDB != null && SelectedShareDB.FullPath == dbPath)
                    {
                        SelectedShareDB.ConnectionString = connectionString;
                        SelectedShareDB.IsPrimaryDBActivated = true; // change status to match
                    }

                    // Replace entry in LastPrimaryDBItems for activation restoration
                    var fileName = dbName;
                    // RemoveAll followed by Add keeps at most one entry per FullPath. If the list
                    // is null, both calls are skipped through ?. and nothing is recorded, but the
                    // options are still saved.
                    elvezoOptions.Instance.MainOption.LastPrimaryDBItems?.RemoveAll(x => x.FullPath == dbPath);
                    elvezoOptions.Instance.MainOption.LastPrimaryDBItems?.Add(new HotSwapDBModel
                    {
                        Name = fileName,
                        FullPath = dbPath,
                        ConnectionString = connectionString
                    });

                    elvezoOptions.Instance.SaveMainOption();
                    IsVisibleDeactiveButton = true;

                    // Auto-add remote entry and connect for Shared tab's own DB
                    var existingRemote = RemoteDBNameList.Where(x => x.Name == dbName && x.IsRemoteDB).FirstOrDefault();
                    // Remote entries are matched only by Name equal to dbName and the IsRemoteDB
                    // flag. An entry that already exists but is not opened still leads to the
                    // question.
                    if (existingRemote != null && existingRemote.IsOpened)
                    {
                        // Already connected and open - skip the prompt entirely
                    }
                    else
                    {
                        // Ask the user whether to also activate the remote connection,
                        // unless opening is forced.
                        var res = isForceOpen
                            ? ContentDialogResult.Primary
                            : await Utils.ShowQuestion("Database Shared:",
                                "Do you want to also 'Activate' the database and connect to it via the 'Remote' Tab on this system?", false);

                        // Primary means the user agreed, or isForceOpen supplied that result
                        // without asking.
                        if (res == FluentAvalonia.UI.Controls.ContentDialogResult.Primary)
                        {
                            // Set IP/Port for localhost connection
                            RemoteIP = "localhost";
                            // Pointing RemoteIP at localhost and RemotePort at LocalPort makes
                            // this machine connect to its own shared database.
                            RemotePort = LocalPort;
                            RemoteDBName = dbName;

                            // This callback is handed to ConnectAndPullServerDB and gets the
                            // completion result; when the result is false it does nothing.
                            Action<bool> StartProgressBarAction = async (compltedResult) =>
                            {
                                // Wait a short moment for server to be ready after import/save
                                if (compltedResult)
                                {
                                    await Task.Delay(1000);

                                    try
                                    {
                                        // Find the remote DB we just added
                                        var remoteDB = RemoteDBNameList?.Where(x => x.Name == dbName && x.IsRemoteDB).FirstOrDefault();

                                        // The remote entry is looked up again by name after the
                                        // connect. If it is not found, no activation happens and
                                        // the temporary file is not removed.
                                        if (remoteDB != null)
                                        {
                                            // First, deselect all other databases to avoid Avalonia selection conflicts
                                            SetOpenStateForAllDBList(false);
                                            SelectedRemoteDB = remoteDB;

                                            await Task.Delay(500); // Wait for selection to stabilize

                                            // Then activate the remote database connection
                                            MainWindowViewModel.Instance?.ProcessHotSwapDBBox(SelectedRemoteDB);

                                            // Mark as opened AFTER connection attempt
                                            SelectedRemoteDB.IsOpened = true;
                                            await Task.Delay(500); // Wait for UI update
                                            SelectedTabIndex = 1; // Switch to Remote tab to show the connection

                                            // Clean up temporary file after DB is opened by Avalonia
                                            RxApp.TaskpoolScheduler.Schedule(async () =>
                                            {
                                                // Cleanup runs on the task pool only for a forced
                                                // open with an existing local file. It waits 2.5
                                                // seconds, then retries the delete every second
                                                // until it succeeds, with no attempt limit.
                                                if (isForceOpen && !string.IsNullOrEmpty(localFilePath) && File.Exists(localFilePath))
                                                {
                                                    await Task.Delay(2500); // Wait a bit before cleanup
                                                    bool isRemoved;
                                                    do
                                                    {
                                                        isRemoved = false;
                                                        try
                                                        {
                                                            if (File.Exists(localFilePath))
                                                            {
                                                                File.Delete(localFilePath);
                                                            }
                                                            // This is also set when the file has already
                                                            // disappeared, which ends the loop.
                                                            isRemoved = true;
                                                        }
                                                        catch (Exception)
                                                        {
                                                            isRemoved = false;
                                                            await Task.Delay(1000);
                                                        }
                                                    } while (!isRemoved);
                                                }
                                            });
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // A failure here is logged and shown, but the share itself
                                        // has already been recorded and is not undone.
                                        Helper.Utils.LogWrite(LogEventType.Error, $"SharePrimaryDB remote activation error: {ex.Message}");
                                        RxApp.MainThreadScheduler.Schedule(() =>
                                        {
                                            Utils.ShowInfoMessage(LogEventType.Error, "An error occurred while activating the remote DB:", ex.Message);
                                        });
                                    }
                                }
                            };

                            // Connect and pull from localhost server
                            ConnectAndPullServerDB(StartProgressBarAction);
                        }
                    }

                    // This message is shown whether or not the remote activation was chosen.
                    if(isMsg) Utils.ShowInfoMessage(LogEventType.Info, "Database Share Completed:", 
                        "Copy and paste the following IP and Port into the 'Remote' tab of elvezo clients to connect to this 'Shared' database.");

                    // Register with LLS
                    var dbUUID = Helper.Utils.GetDatabaseUUID(dbPath);
                    // LLS registration needs a numeric port. For example, LocalPort "5000"
                    // registers on 5000, while an empty or non-numeric value skips registration
                    // without any message.
                    if (int.TryParse(LocalPort, out var portNum))
                    {
                        RegisterDatabaseWithLLS(dbUUID, dbName, portNum);
                    }
                    // Sharing switches weekly backups on if they are off; it never switches them
                    // off.
                    if(!IsWeeklyDatabaseBackups) IsWeeklyDatabaseBackups = true;
                });
            }
            catch (Exception ex)
            {
            
                // This catch covers only the backup, the opening of the connection and the delay,
                // the steps before the UI work is scheduled.
                Helper.Utils.LogWrite(LogEventType.Error, ex.Message);
                    RxApp.MainThreadScheduler.Schedule(() =>
                    {
                        Utils.ShowInfoMessage(LogEventType.Error,
                            "An error occurred while sharing the DB:",
                            ex.Message);
                    });
            }
            
        }
        
         /// <summary>
         /// dbPath is normalised with Path.GetFullPath before matching FullPath values, so a
         /// relative path resolves against the current directory. A stored entry is removed only if
         /// it was saved in the same absolute form.
         /// </summary>
         private void StopSharePrimaryDB(string dbPath)
        {
            var fileName = dbPath;
            var sharedDbFullPath = Path.GetFullPath(fileName);
            // For example, C:\db\shop.db gives "shop.db", and that name is compared with the Name
            // of the remote entries.
            var baseDbName = Path.GetFileName(fileName); // Extract just the filename from the path
            // Both flags are computed before any state is changed, so they describe the situation
            // from before the stop.
            var hasRemoteEntry = RemoteDBNameList?.Any(x => x.Name == baseDbName && x.IsRemoteDB) ?? false;
            // Only emptiness is checked here; the port is not parsed.
            var hasValidPort = !string.IsNullOrEmpty(LocalPort);
            
            // Update UI state for the PrimaryDB by dbPath
            ResetShareDBListStatus(sharedDbFullPath);
            IsVisibleDeactiveButton = false;

            // Remove from LastPrimaryDBItems
            if (elvezoOptions.Instance.MainOption.LastPrimaryDBItems != null)
            {
                elvezoOptions.Instance.MainOption.LastPrimaryDBItems.RemoveAll(x => x.FullPath == sharedDbFullPath);
            }
            // The options are saved here once and again at the end of the method.
            elvezoOptions.Instance.SaveMainOption();
            
            // Skip LLS unregistration if Teams addon is disabled (skip all LLS operations)
            if (Model.Services.UserSessionManager.Instance.TeamsAddonEnabled)
            {
                var dbUUID = Helper.Utils.GetDatabaseUUID(sharedDbFullPath);
                // If the database has no UUID, unregistration is skipped without any message.
                if (!string.IsNullOrEmpty(dbUUID))
                {
                    UnregisterDatabaseFromLLS(dbUUID);
                }
            }

            // When a remote entry for this file exists, RemotePort is set to LocalPort so the
            // remote form still targets this machine's port.
            if (hasValidPort && hasRemoteEntry)
            {
                // Keep the Port number
                RemotePort = LocalPort;
            }
            
            // Check and clean up HotSwapDBModel in LastPrimaryDBItems by dbPath
            if (elvezoOptions.Instance.MainOption.LastPrimaryDBItems != null)
            {
                var primaryDBModel = elvezoOptions.Instance.MainOption.LastPrimaryDBItems.FirstOrDefault(x => x.FullPath == sharedDbFullPath);
                if (primaryDBModel != null)
                {
                    // Remove any remaining entry for this path
                    elvezoOptions.Instance.MainOption.LastPrimaryDBItems.RemoveAll(x => x.FullPath == sharedDbFullPath);
                }
            }
            
            // Save the updated options
            elvezoOptions.Instance.SaveMainOption();
        }

    }
