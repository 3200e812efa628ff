/*
 * Turns database sharing into clipboard strings, file moves and TCP broadcasts. A server copies
 * its "LocalIP:LocalPort:Name" text for a client to paste, and PasteLocalIP splits that text into
 * RemoteIP, RemotePort and RemoteDBName. Sharing copies or moves a local database into a "Shared"
 * subfolder under a "(S)" prefix, and dropping moves it back. Pulling fills the Remote fields
 * first and only then calls ConnectAndPullServerDB, whose callback opens the pulled copy.
 * SelectedTabIndex is read and set as 0 for Local, 1 for Remote and 2 for Shared. Slow file and
 * network work runs on the task pool, and messages and list changes are pushed back through the
 * main-thread scheduler.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using elvezo.Helper;
using elvezo.Models;
using elvezo.Tcp;
using elvezo.Views;
using FluentAvalonia.UI.Controls;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Runtime.ConstrainedExecution;
using System.Text.Json;
using System.Threading.Tasks;
using System.Web;
using static elvezo.Helper.Utils;

namespace elvezo.ViewModels.Options
{
    public partial class ManageDBOptionViewModel : ReactiveUI.ReactiveObject
    {
        #region SERVER CONNECTION
        private async Task<bool> PasteLocalIP()
        {
            Utils.LogWrite(LogEventType.Debug, "Pasting Server Info from Clipboard...");
            
            try
            {
                Utils.LogWrite(LogEventType.Debug, "Pasting Server Info from Clipboard... -------00------");
                IPHostEntry entry = Dns.GetHostEntry("localhost");
                Utils.LogWrite(LogEventType.Debug, "Pasting Server Info from Clipboard... -------01------");
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Debug, $"Pasting Server Info from Clipboard... {ex}");

            }

            // Declared outside the try so the outer catch can show the raw clipboard value in its
            // error message.
            string? token = null;
            try
            {
                // The clipboard is reached through the TopLevel of the main window, and a missing
                // TopLevel is handled the same way as a missing clipboard.
                var topLevel = TopLevel.GetTopLevel(MainWindow.Instance);
                if (topLevel?.Clipboard == null)
                {
                    Utils.ShowInfoMessage(LogEventType.Error, "Cannot access system clipboard:", "Try again later");
                    Utils.LogWrite(LogEventType.Error, "Clipboard is null");
                    SelectedRemoteDB = null;
                    return false;
                }
                Utils.LogWrite(LogEventType.Debug, "Pasting Server Info from Clipboard 02");

                // A separate try gives read failures their own message, apart from the parsing
                // failures that the outer catch reports.
                try
                {
                    token = await topLevel.Clipboard.GetTextAsync();
                }
                catch (Exception ex)
                {
                    Utils.ShowInfoMessage(LogEventType.Error, "Failed to read clipboard:", ex.Message ?? "");
                    Utils.LogWrite(LogEventType.Error, "Error reading clipboard: " + ex.Message);
                    SelectedRemoteDB = null;
                    return false;
                }
                Utils.LogWrite(LogEventType.Debug, "Pasting Server Info from Clipboard 03");

                if (string.IsNullOrWhiteSpace(token))
                {
                    Utils.ShowInfoMessage(LogEventType.Warning, "Server Info Missing from Clipboard:", "Press 'Copy info' on the server's 'Shared' tab and paste that info into each client by clicking 'Pull' will it first loaded in the clipboard.");
                    Utils.LogWrite(LogEventType.Warning, "Clipboard content is empty or whitespace");
                    SelectedRemoteDB = null;
                    return false;
                }
                Utils.LogWrite(LogEventType.Debug, "Pasting Server Info from Clipboard 04");

                if (!IsValidIpPort(token))
                {
                    Utils.ShowInfoMessage(LogEventType.Warning, "Invalid Server Info:", "Click 'Copy Info' on the Server 'Shared Tab with the (S)erver Database you want to remotely sync to to get the correct info.");
                    Utils.LogWrite(LogEventType.Warning, "Clipboard content is not in valid IP:Port format");
                    SelectedRemoteDB = null;
                    return false;
                }
                Utils.LogWrite(LogEventType.Debug, "Pasting Server Info from Clipboard 05");

                string[] arr = token.Split(":", StringSplitOptions.RemoveEmptyEntries);
                Utils.LogWrite(LogEventType.Debug, "Pasting Server Info from Clipboard 06");

                if (arr.Length < 2)
                {
                    Utils.ShowInfoMessage(LogEventType.Warning, "Invalid Format:", "Server info must contain at least IP and Port separated by ':'");
                    Utils.LogWrite(LogEventType.Warning, "Clipboard content does not contain at least IP and Port");
                    SelectedRemoteDB = null;
                    return false;
                }
                Utils.LogWrite(LogEventType.Debug, "Pasting Server Info from Clipboard 07");

                // When the pasted address equals this machine's own LocalIP, for example after
                // pasting info copied on the same machine, the connection target becomes
                // "localhost".
                RemoteIP = arr[0] == LocalIP ? "localhost" : arr[0];
                RemotePort = arr[1];
                Utils.LogWrite(LogEventType.Debug, "Pasting Server Info from Clipboard 08");

                // Only exactly three parts set a database name. Two parts, or more than three, go
                // to the else branch and leave the name empty.
                if (arr.Length == 3)
                {
                    Utils.LogWrite(LogEventType.Debug, "Pasting Server Info from Clipboard 09");
                    if (string.IsNullOrWhiteSpace(arr[2]))
                    {
                        Utils.ShowInfoMessage(LogEventType.Error, "Database Name can NOT be Empty:", "");
                        Utils.LogWrite(LogEventType.Error, "Database name in clipboard content is empty or whitespace");
                        SelectedRemoteDB = null;
                        return false;
                    }
                    Utils.LogWrite(LogEventType.Debug, "Pasting Server Info from Clipboard 10");
                    RemoteDBName = arr[2];
                }
                else
                {
                    Utils.LogWrite(LogEventType.Debug, "Pasting Server Info from Clipboard 11");
                    // Cleared so that a name left from an earlier paste is not reused with a new
                    // address.
                    RemoteDBName = string.Empty;
                    Utils.LogWrite(LogEventType.Debug, "No Database Name provided in clipboard content");
                }

                Utils.LogWrite(LogEventType.Debug, "Pasting Server Info from Clipboard : Done ");
                Utils.LogWrite(LogEventType.Debug, $"[DEBUG] RemoteIP={RemoteIP}, RemotePort={RemotePort}, RemoteDBName={RemoteDBName}");

                return true;
            }
            catch (Exception ex)
            {
                // Catches anything not handled above, and like the other failure paths it clears
                // SelectedRemoteDB and returns false.
                SelectedRemoteDB = null;
                var clipContent = string.IsNullOrEmpty(token) ? "Empty/Null" : $"'{token}'";

                Utils.ShowInfoMessage(LogEventType.Error,
                    $"Error Processing Server Info:",
                    $"Failed to process clipboard content\n\r\n\rClipboard Value: {clipContent}\n\r\n\r{ex.Message}");

                Utils.LogWrite(LogEventType.Error, $"Error reading clipboard: {ex}");
                return false;
            }
        }

        /// <summary>
        /// An async void wrapper so the command can run PasteLocalIP and discard its bool result.
        /// </summary>
        private async void OnPasteLocalIP() => await PasteLocalIP();
        private async void OnCopyLocalIP()
        {
            // share curr DB name
            var dbName = string.Empty;
            if (SelectedShareDB != null)
                dbName = Path.GetFileNameWithoutExtension(SelectedShareDB.FullPath);

            DataObject data = new DataObject();
            data.Set(DataFormats.Text, string.Format("{0}:{1}:{2}", LocalIP, LocalPort, dbName));
            await TopLevel.GetTopLevel(MainWindow.Instance).Clipboard.SetDataObjectAsync(data);
            Utils.ShowMessage(LogEventType.Information,
                "Database Sharing Info Copied:",
                "Click 'Paste/Pull' on a clients 'Remote' tab to sync to this database.");
        }

        /// <summary>
        /// Does nothing while MainWindowViewModel reports that database work is in progress.
        /// Otherwise it hands off to the main window's open-database command.
        /// </summary>
        private void OnAddDatabase()
        {
            if (MainWindowViewModel.Instance.IsDBProcessing(true))
            {
                return;
            }

            MainWindowViewModel.Instance.OpenDBCommand.Execute(null);
        }

        /// <summary>
        /// Passes the backup folder path straight to Utils.OpenUrl.
        /// </summary>
        private void OnBrowseBackupFolder(string path) => Utils.OpenUrl(path);
        /// <summary>
        /// Lets the user pick one folder and stores it in BackupPath. If the picker is cancelled or
        /// returns nothing, BackupPath stays as it was.
        /// </summary>
        private async void OnOpenBackupFolder()
        {
            var storageProvider = MainWindow.Instance.StorageProvider;
            var options = new FolderPickerOpenOptions { AllowMultiple = false };
            options.Title = $"Select A Folder";

            var folder = await storageProvider.OpenFolderPickerAsync(options);
            if (folder is null || folder.Count == 0)
                return;
            // AbsolutePath is percent-encoded, so it is unescaped first, and "My%20Backups"
            // becomes "My Backups". When the URI's host type is not Basic, LocalPath replaces that
            // value.
            BackupPath = Utils.UnescapeDataString(folder[0].Path.AbsolutePath);
            if (folder[0].Path.HostNameType != UriHostNameType.Basic)
                BackupPath = folder[0].Path.LocalPath;
        }
        private async void OnShareCommand()
        {
            // DB's can NOT use the DEFAULT elvezo.database name
   
            LicenseViewModel lvm = LicenseWindowViewModel.Instance.ActivatedLicense;
            // The trial check comes before the license check, so a trial user sees the trial
            // message whether or not a license is present.
            if (lvm != null && lvm.Version == elvezo.License.LICENSE_VERSION.TRIAL)
            {
                Utils.ShowInfoMessage(LogEventType.Warning, "Database Sharing:", "This is NOT on by default in the Trial as it's a separate add-on.  Contact us if you need us to toggle this option on so you can try it out in your facility.");
                return;
            }
            else if (CheckDSSLicense() == false)
            {
                Utils.ShowInfoMessageWithAction(LogEventType.Warning, "Database Server License NOT Found:", "Click below for how to obtain one to Share/Sync databases.", "Get Database Server License", false, 0, true, false, new Action(() =>
                {
                    Utils.OpenUrl("https://vendor.example/kb/database-sharing-and-sync/");
                }));
                return;
            }

            // ===== PERMISSION CHECK: Curator/Admin can share databases when Teams is enabled =====
            if (Model.Services.UserSessionManager.Instance.TeamsAddonEnabled)
            {
                if (!Model.Services.UserSessionManager.Instance.IsAuthenticated)
                {
                    Utils.ShowMessage(LogEventType.Error, "Login Required:", "You must be logged in to share databases when Teams is enabled.");
                    return;
                }
                // This relies on the ordering of PermissionLevel: any level below Curator is
                // refused, and Curator or higher may share.
                if (Model.Services.UserSessionManager.Instance.CurrentPermissionLevel < Model.Enums.PermissionLevel.Curator)
                {
                    Utils.ShowMessage(LogEventType.Error, "Permission Denied:", "Only 'Curators' and 'Admins' can share databases.");
                    return;
                }
            }
            // ===== END PERMISSION CHECK =====

            if (SelectedLocalDB == null)
            {
                Utils.ShowInfoMessage(LogEventType.Warning, "Select a Database to Share:", "Currently, no DB is selected on the 'Remote' tab.");
                return;
            }

            var localdbPath = SelectedLocalDB.FullPath;
            var dbName = Path.GetFileNameWithoutExtension(SelectedLocalDB.FullPath);
            // The name is compared without its extension, so this blocks the reserved default
            // database file from being shared.
            if (dbName.Equals("elvezo"))
            {
                Utils.ShowInfoMessage(LogEventType.Error, "Sharing Issue:", "Sharing a Database with the default name elvezo.db is not allowed. Please give it a unique name.");
                return;
            }

            // make sure we don't have a duplicate db name being shared
            foreach (var db in ShareDBNameList)
            {
                // Entries on the Shared tab carry the "(S)" prefix, so the check compares against
                // the prefixed name. For example, sharing Stock.db is blocked while "(S)Stock" is
                // listed.
                if (db.Name.Equals("(S)" + dbName))
                {
                    Utils.ShowInfoMessage(LogEventType.Error, "Sharing Issue:", $"Give this Database a Unique name before sharing it.");
                    return;
                }
            }

            MainWindowViewModel.Instance.ShowWaitDialog($"Preparing Database '{SelectedLocalDB.Name}' to be Shared:", "Please wait...");

            var newDBPath = Path.GetDirectoryName(SelectedLocalDB.FullPath);
            // dbName now holds the file name with its extension, so the target becomes, for
            // example, <folder>/Shared/(S)Stock.db.
            dbName = Path.GetFileName(SelectedLocalDB.FullPath);

            newDBPath = Path.Combine(newDBPath, "Shared");
            newDBPath = Path.Combine(newDBPath, "(S)" + dbName);
            // An existing target only produces a warning. Nothing is copied, and the code falls
            // through to hide the wait dialog.
            if (File.Exists(newDBPath))
            {
                Utils.ShowInfoMessage(LogEventType.Warning, "Shared Database Already Exists:", $"A database named '{dbName}' already exists in the Shared tab.");
            }
            else
            {
                await Task.Delay(1000);
                try
                {
                    var isForceOpen = false;
                    // An open database is copied so the original file stays where it is, and
                    // IsForceOpen records that case. A closed database is moved. LocalFilePath
                    // keeps the original location either way.
                    if (SelectedLocalDB.IsOpened)
                    {
                        File.Copy(localdbPath, newDBPath);
                        isForceOpen = true;
                    }
                    else
                        File.Move(localdbPath, newDBPath);

                    await Task.Delay(500);
                    SelectedTabIndex = 2;
                    await Task.Delay(1000);

                    // The new entry is found by its full path on the Shared tab. If the list does
                    // not hold it, SharePrimaryDB is not called and no message is shown.
                    var db = ShareDBNameList.Where(x => x.FullPath == newDBPath).FirstOrDefault();
                    if (db != null)
                    {
                        SelectedShareDB = db;
                        SelectedShareDB.IsForceOpen = isForceOpen;
                        SelectedShareDB.LocalFilePath = localdbPath;
                        SharePrimaryDB(true);
                    }
                }
                catch (Exception ex)
                {
                    Utils.LogWrite(LogEventType.Error, ex.Message);
                    // The error message is scheduled onto the main thread. The log entry written
                    // above keeps only the exception message.
                    Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                    {
                        Utils.ShowInfoMessage(LogEventType.Error, "Database Sharing Failed:", "Reason: " + ex.Message);
                    });
                }
            }

            MainWindowViewModel.Instance.HideWaitDialog();
        }
        #endregion

        /// <summary>
        /// Unshares SelectedShareDB after the user confirms. It clears leftovers at the restore
        /// target, tells clients over TCP when the port is usable, and puts the file back beside
        /// the Shared folder without its "(S)" prefix. It also deletes the Remote copy with the
        /// same base name and updates the Remote and Shared lists on the main thread.
        /// </summary>
        private async void OnDropCommand()
        {
            if (SelectedShareDB == null)
            {
                Utils.ShowInfoMessage(LogEventType.Warning, "Select One DB to Drop:", "");
                return;
            }

            int portValue;
            // The port counts as usable only if it is non-empty, not "---", parses as an int and
            // is above zero. "---" or "0" therefore lets the drop go ahead locally without any
            // client broadcast.
            var hasValidPort = !string.IsNullOrEmpty(LocalPort) && LocalPort != "---" && int.TryParse(LocalPort, out portValue) && portValue > 0;
            if (!hasValidPort)
            {
                Utils.DeepLogWrite("OnDropCommand: Port is invalid ('" + LocalPort + "'), will drop without network cleanup");
            }

            var sharedDbNameWithPrefix = SelectedShareDB.Name;
            // Removing the "(S)" prefix gives the name used on the Remote tab, so "(S)Stock" is
            // matched against "Stock".
            var baseDbName = sharedDbNameWithPrefix.StartsWith("(S)") ? sharedDbNameWithPrefix.Substring(3) : sharedDbNameWithPrefix;

            var matchingRemoteEntry = RemoteDBNameList.FirstOrDefault(x => x.Name == baseDbName);
            var hasRemoteEntry = matchingRemoteEntry != null;

            // A drop is refused while the same-named Remote entry is open, because the Remote copy
            // is deleted later in this method.
            if (matchingRemoteEntry?.IsOpened == true)
            {
                Utils.ShowInfoMessage(LogEventType.Error, "Cannot Drop Database:", "The database '" + baseDbName + "' is currently active in the Remote tab.\n\nPlease switch to a different database in the Remote tab before dropping the Shared version.");
                return;
            }

            var dropResult = Utils.ShowQuestion("'Drop' the Shared DB?", "IMPORTANT: This will break syncing with ALL clients that are using it.\nYou can still reshare it if you choose to do so." + (hasRemoteEntry ? "\n\nNOTE: The Remote tab entry '" + baseDbName + "' will also be removed once the database is successfully dropped." : ""), false);
            // Only the primary dialog button continues. Any other result leaves everything
            // unchanged.
            if (await dropResult != ContentDialogResult.Primary)
                return;

            var sharedDbFullPath = SelectedShareDB.FullPath;
            // Captured before the background work starts, because later steps use it to decide how
            // to move the file and whether to hot-swap back to the default database.
            var wasActivated = SelectedShareDB.IsPrimaryDBActivated;
            var dbFileName = Path.GetFileName(sharedDbFullPath);
            // Removes the first three characters, which are the "(S)" prefix that sharing added.
            // "(S)Stock.db" becomes "Stock.db".
            dbFileName = dbFileName.Substring(3);

            // The restore target is one level above the Shared folder. For example,
            // <folder>/Shared/(S)Stock.db is restored to <folder>/Stock.db, where OnShareCommand
            // took it from.
            DirectoryInfo parentDir = new DirectoryInfo(Path.GetDirectoryName(sharedDbFullPath));
            string dirPath = parentDir.Parent.FullName;
            var dbPath = Path.Combine(dirPath, dbFileName);
            
            // When a file already sits at the target and the port is usable, it and its side files
            // are deleted as leftovers of an earlier drop. With an unusable port the existing file
            // is kept, and the shared file is deleted later instead of being moved back.
            if (File.Exists(dbPath))
            {
                if (!hasValidPort)
                {
                    Utils.DeepLogWrite("OnDropCommand: Local DB already exists and port is invalid, cleaning up shared file only");
                }
                else
                {
                    try
                    {
                        // Each suffix is appended to the full database path, for example
                        // "<folder>/Stock.db-wal".
                        var junkExtensions = new[] { "-loc", "-rem", "-shm", "-wal", "-lock", "-journal" };
                        foreach (var ext in junkExtensions)
                        {
                            var junkFile = dbPath + ext;
                            if (File.Exists(junkFile))
                            {
                                File.Delete(junkFile);
                                Utils.DeepLogWrite("OnDropCommand: Cleaned up junk file '" + junkFile + "' from previous failed drop");
                            }
                        }

                        File.Delete(dbPath);
                        Utils.DeepLogWrite("OnDropCommand: Cleaned up partial local DB '" + dbPath + "' from previous failed drop");
                    }
                    catch (Exception ex)
                    {
                        // If the leftovers cannot be removed, the drop stops here, before the wait
                        // dialog is shown.
                        Utils.ShowInfoMessage(LogEventType.Warning, "Local Database Already Exists:", $"A database named '{dbFileName}' already exists in the Local tab and could not be removed: {ex.Message}");
                        return;
                    }
                }
            }
            var message = $"Dropping Database '{dbFileName}':";
            MainWindowViewModel.Instance.ShowWaitDialog(message, "Please wait...");

            // The background work uses only values captured above, such as the paths, wasActivated
            // and hasRemoteEntry, and does not read SelectedShareDB again.
            Scheduler.Schedule(RxApp.TaskpoolScheduler, async () =>
            {
                try
                {
                    var drop = new DropSharedDatabase(sharedDbFullPath, dbPath, LocalIP, LocalPort);
                    var cmd = JsonSerializer.Serialize<DropSharedDatabase>(drop);
                    if (hasValidPort)
                    {
                        // Clients are told about the drop before any local file is touched, and
                        // only when the port passed the check above.
                        await TcpClass.SendMessageToAllClients(TcpClass.REQUEST_TYPE.DropSharedDatabase, cmd);
                    }

                    // When both files exist, the restored local file is kept and the shared copy
                    // is deleted.
                    if (File.Exists(sharedDbFullPath) && File.Exists(dbPath))
                        File.Delete(sharedDbFullPath);

                    // An activated database is moved back at once. Otherwise the file that is
                    // still present is moved after a one-second pause, so both branches end with
                    // the same move.
                    if (wasActivated && File.Exists(sharedDbFullPath))
                        File.Move(sharedDbFullPath, dbPath);

                    await Task.Delay(1000);
                    if (File.Exists(sharedDbFullPath))
                        File.Move(sharedDbFullPath, dbPath);

                    await Task.Delay(500);

                    if (hasRemoteEntry)
                    {
                        // The Remote copy is looked for at <remote folder>/<base name>.db. A
                        // failed delete is only logged and does not stop the drop.
                        var remoteDbFullPath = Path.Combine(Utils.GetAppRemoteDatabasePath(), baseDbName + ".db");
                        
                        if (File.Exists(remoteDbFullPath))
                        {
                            try
                            {
                                File.Delete(remoteDbFullPath);
                                Utils.DeepLogWrite("OnDropCommand: Successfully removed old remote database file: " + remoteDbFullPath);
                            }
                            catch (Exception ex)
                            {
                                Utils.DeepLogWrite("OnDropCommand: Warning - Could not delete remote database file '" + remoteDbFullPath + "': " + ex.Message);
                            }
                        }
                        else
                        {
                            Utils.DeepLogWrite("OnDropCommand: Remote database file not found: " + remoteDbFullPath);
                        }
                    }

                    // RemoteDBNameList is a UI-bound collection, so the entry is removed on the
                    // main thread.
                    Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                    {
                        var db = RemoteDBNameList.FirstOrDefault(x => x.Name == baseDbName);
                        if (db != null)
                        {
                            RemoteDBNameList.Remove(db);
                        }
                    });
                   
                    Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                     {
                         MainWindowViewModel.Instance.HideWaitDialog();

                        // update UI
                        if (sharedDbFullPath.StartsWith(Utils.GetAppSharedDatabasePath()))
                         {
                             if (wasActivated)
                             {
                                 var defaultDB = LocalDBNameList.Where((x) => { return x.Name.Equals(Utils.GetXmlValue("XMLConfig/add[@key='DBName']")); }).FirstOrDefault();
                                 MainWindowViewModel.Instance.ProcessHotSwapDBBox(defaultDB);
                             }
                             ShareDBNameList.Remove(ShareDBNameList.Where(x => { return x.FullPath == sharedDbFullPath; }).FirstOrDefault());
                         }
                     });
                }

                catch (Exception ex)
                {
                    // Every exception in the background work, not only TCP failures, shows this
                    // offline message. The finally block then hides the wait dialog on the main
                    // thread in all cases.
                    Utils.ShowInfoMessage(LogEventType.Error, "Client May be Offline:", $"Couldn't communicate with the client to drop '{dbPath}':\n\r{ex.Message}");
                }
                finally
                {
                    Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                    {
                        MainWindowViewModel.Instance.HideWaitDialog();
                    });
                }
            });
        }


        /// <summary>
        /// Pulls a shared database from a server. Teams mode takes its target from the selected
        /// Teams entry, and otherwise the target comes from the clipboard. After success the
        /// callback opens the pulled copy and shows the Remote tab.
        /// </summary>
        private async void OnPullCommand()
        {
            if (CheckDSSLicense() == false)
            {
                Utils.ShowInfoMessageWithAction(LogEventType.Warning, "Pulling Remote DB's NOT possible:", "Click below for how to obtain a license to sync to shared databases.", "Get Database Sync Addon License", false, 0, true, false, new Action(() =>
                {
                    Utils.OpenUrl("https://vendor.example/kb/database-sharing-and-sync/");
                }));
                return;
            }

            if (IsTeamsRemoteModeEnabled)
            {
                await OnPullTeamsDatabase();
                return;
            }

            // The pull goes ahead only if PasteLocalIP set RemoteIP, RemotePort and RemoteDBName.
            var result = await PasteLocalIP();
            if (result != true)
                return;
            var fullPath = Path.Combine(Utils.GetAppRemoteDatabasePath(), RemoteDBName + ".db");
            // Existing files with the target name are deleted only after the user confirms.
            // Declining stops the pull.
            if (HasDatabaseOrRelatedFiles(fullPath))
            {
                if (await Utils.ShowQuestion($"'{RemoteDBName}' Already Exists:", "A 'Remote' database or leftover sync files of the same name already exist on this system.\nDo you want to delete them and Re-Pull it over Fresh?") != FluentAvalonia.UI.Controls.ContentDialogResult.Primary)
                    return;

                CleanupDatabaseAndRelatedFiles(fullPath);
            }

            // ConnectAndPullServerDB is called only after the Remote fields are filled. Its
            // callback receives true on success, and nothing happens for any other result.
            ConnectAndPullServerDB(async (bool result) =>
            {
                if (result == true)
                {
                    await Task.Delay(1000);

                    try
                    {
                        // The match also requires IsRemoteDB, so a local entry with the same name
                        // is never picked.
                        var db = RemoteDBNameList.Where(x => { return x.Name == RemoteDBName && x.IsRemoteDB == true; }).FirstOrDefault();
                        if (db != null)
                        {
                            // All open flags are cleared first, so after the hot-swap only the
                            // pulled database is marked as opened.
                            SetOpenStateForAllDBList(false);

                            SelectedRemoteDB = db;
                            await Task.Delay(500);
                            MainWindowViewModel.Instance.ProcessHotSwapDBBox(SelectedRemoteDB);
                            SelectedRemoteDB.IsOpened = true;
                            await Task.Delay(500);
                            SelectedTabIndex = 1;
                        }
                    }
                    catch (Exception ex)
                    {
                        Utils.LogWrite(LogEventType.Error, ex.Message);
                        Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                        {
                            Utils.ShowInfoMessage(LogEventType.Error, "Database Pull Failed:", "Reason: " + ex.Message);
                        });
                    }
                }
            });
        }

        /// <summary>
        /// Does the same as the clipboard pull, except that host, port and name come from
        /// SelectedTeamsRemoteDB. The int port is converted to a string to match RemotePort.
        /// </summary>
        private async Task OnPullTeamsDatabase()
        {
            if (SelectedTeamsRemoteDB == null)
            {
                Utils.ShowMessage(LogEventType.Warning, "No Database Selected:", "Please select a database from the list to pull.");
                return;
            }

            var teamsDB = SelectedTeamsRemoteDB;
            Utils.DeepLogWrite($"OnPullTeamsDatabase: Pulling '{teamsDB.DatabaseName}' from {teamsDB.HostIP}:{teamsDB.Port}");

            RemoteIP = teamsDB.HostIP;
            RemotePort = teamsDB.Port.ToString();
            RemoteDBName = teamsDB.DatabaseName;

            var fullPath = Path.Combine(Utils.GetAppRemoteDatabasePath(), RemoteDBName + ".db");
            if (HasDatabaseOrRelatedFiles(fullPath))
            {
                if (await Utils.ShowQuestion($"'{RemoteDBName}' Already Exists:", "A 'Remote' database or leftover sync files of the same name already exist on this system.\nDo you want to delete them and Re-Pull it over Fresh?") != FluentAvalonia.UI.Controls.ContentDialogResult.Primary)
                    return;

                CleanupDatabaseAndRelatedFiles(fullPath);
            }

            ConnectAndPullServerDB(async (bool result) =>
            {
                if (result == true)
                {
                    await Task.Delay(1000);

                    try
                    {
                        var db = RemoteDBNameList.Where(x => { return x.Name == RemoteDBName && x.IsRemoteDB == true; }).FirstOrDefault();
                        if (db != null)
                        {
                            SetOpenStateForAllDBList(false);

                            SelectedRemoteDB = db;
                            await Task.Delay(500);
                            MainWindowViewModel.Instance.ProcessHotSwapDBBox(SelectedRemoteDB);
                            SelectedRemoteDB.IsOpened = true;
                            await Task.Delay(500);
                            SelectedTabIndex = 1;

                            // After a successful pull the Teams list is refreshed, and the
                            // selection is set again by DatabaseName so it points at an entry of
                            // the refreshed list.
                            if (IsTeamsRemoteModeEnabled)
                            {
                                 RefreshTeamsRemoteDatabases();
                                 var refreshedDB = TeamsRemoteDatabases.FirstOrDefault(x => x.DatabaseName == RemoteDBName);
                                 if (refreshedDB != null)
                                 {
                                 SelectedTeamsRemoteDB = refreshedDB;
                                 }
                             }
                        }
                    }
                    catch (Exception ex)
                    {
                        Utils.LogWrite(LogEventType.Error, ex.Message);
                        Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                        {
                            Utils.ShowInfoMessage(LogEventType.Error, "Database Pull Failed:", "Reason: " + ex.Message);
                        });
                    }
                }
            });
        }



        /// <summary>
        /// Re-reads imports, groups and cloud packs through the NodeTreeViewModel singleton, in
        /// that order.
        /// </summary>
        private void OnSyncCommand()
        {
            ViewModels.Tools.NodeTreeViewModel.Instance.ReadImports();
            ViewModels.Tools.NodeTreeViewModel.Instance.ReadGroups();
            ViewModels.Tools.NodeTreeViewModel.Instance.ReadCloudPacks();

        }

        /// <summary>
        /// Returns null for a null or empty name. Otherwise it returns the path under the remote
        /// folder, so "Stock" gives "&lt;remote folder&gt;/Stock.db".
        /// </summary>
        private string? GetTeamsRemoteDBLocalPath(string? dbName)
        {
            if (string.IsNullOrEmpty(dbName))
                return null;

            return System.IO.Path.Combine(Utils.GetAppRemoteDatabasePath(), dbName + ".db");
        }

        /// <summary>
        /// Returns the active hot-swap database's file name without its extension, but only if its
        /// path starts with the remote folder, compared case-insensitively. For example,
        /// "&lt;remote folder&gt;/Stock.db" gives "Stock". Any other path, or none, gives null.
        /// </summary>
        private string? GetActiveTeamsRemoteDBName()
        {
            var hotSwapDB = MainWindowViewModel.Instance?.SelectedHotSwapDB;
            var fullPath = hotSwapDB?.FullPath;

            if (string.IsNullOrEmpty(fullPath))
                return null;

            var remoteDBPath = Utils.GetAppRemoteDatabasePath();
            if (!fullPath.StartsWith(remoteDBPath, StringComparison.OrdinalIgnoreCase))
                return null;

            return System.IO.Path.GetFileNameWithoutExtension(fullPath);
        }

        /// <summary>
        /// Tab 0 creates a local database. Tab 2 creates a shared one, and its callback broadcasts
        /// the new path to every client from the task pool. Tab 1 does nothing.
        /// </summary>
        private void OnNew()
        {
            if (MainWindowViewModel.Instance.IsDBProcessing(true))
            {
                return;
            }

            if (SelectedTabIndex == 0)
            {
                MainWindowViewModel.Instance.NewDB(false, null);
            }
            else if (SelectedTabIndex == 2)
            {
                MainWindowViewModel.Instance.NewDB(true, (newPath) =>
                {
                    Scheduler.Schedule(RxApp.TaskpoolScheduler, async () =>
                    {
                        try
                        {
                            var create = new CreateSharedDatabase(newPath);
                            var cmd = JsonSerializer.Serialize<CreateSharedDatabase>(create);
                            await TcpClass.SendMessageToAllClients(TcpClass.REQUEST_TYPE.CreatedSharedDatabase, cmd);
                        }
                        catch (Exception ex)
                        {
                            Utils.ShowInfoMessage(LogEventType.Error, "Client May be Offline:", $"Couldn't communicate with the client to create '{newPath}':\n\r{ex.Message}");
                        }
                    });
                });
            }
        }

        private void OnFolder()
        {
            // The Local folder is the default, and tabs 2 and 1 switch to the Shared and Remote
            // folders.
            var strFolder = Utils.GetAppDatabasePath();
            if (SelectedTabIndex == 2)
                strFolder = Utils.GetAppSharedDatabasePath();
            else if (SelectedTabIndex == 1)
                strFolder = Utils.GetAppRemoteDatabasePath();

            Utils.OpenFolder(strFolder);
        }


        /// <summary>
        /// Deletes the database file and then every file in the same folder whose path starts with
        /// the database path, such as "Stock.db-wal" or "Stock.db-shm". It offers to remove
        /// matching backups and then refreshes the hot-swap list.
        /// </summary>
        public async void RemoveDatabase(HotSwapDBViewModel vm)
        {
            var dbPath = vm.FullPath;
            try
            {
                System.IO.File.Delete(dbPath);

                // now delete all the related wal and db files
                var direct = System.IO.Path.GetDirectoryName(dbPath);
                string[] fileArray = System.IO.Directory.GetFiles(direct, "*.*", System.IO.SearchOption.TopDirectoryOnly);
                foreach (string fileName in fileArray)
                {
                    // Both sides are lower-cased so the prefix match ignores case.
                    if (fileName.ToLower().StartsWith(dbPath.ToLower()))
                        System.IO.File.Delete(fileName);
                }

                // The backup prompt appears only if backup history is found for this path under
                // BackupPath. The dialog's primary button removes that history.
                if (elvezoOptions.Instance.FindBackupHistory(dbPath, BackupPath))
                {
                    var result = await Utils.ShowQuestion($"Database Backups were Found:", "Would you like to clean these up also from the 'Backups/Databases' folder for the Database that was just Deleted?.");
                    if (result == FluentAvalonia.UI.Controls.ContentDialogResult.Primary)
                        elvezoOptions.Instance.RemoveBackupHistory(dbPath, BackupPath, true);
                }

                if (MainWindowViewModel.Instance != null)
                    MainWindowViewModel.Instance.UpdateHotSwapDB();
            }
            catch (Exception)
            {
                // Every exception in the block, including those from the backup steps, shows this
                // locked-file message.
                Utils.ShowDialogAsync($"Delete Database:", $"The '{System.IO.Path.GetFileName(dbPath)}' Database is currently locked cuz it was just used last.  Wait 1 minute and try again for your OS to release it.  8)");
            }

        }
    }
}
