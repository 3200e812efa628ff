/*
 * Turns messages from the license server connection into view-model state and user notices.
 * MessageReceived reads the "Message" entry of a string-keyed payload and runs the matching block.
 * The blocks parse keys such as "Status", "Log" and "Clients" and push results into properties
 * here and into the TeamsOptionViewModel, UserSessionManager, ManageDBOptionViewModel and
 * MainWindowViewModel singletons. User, team and setting replies treat status 200 as success and
 * refresh the related lists; other statuses get a failure notice. A database download reply is
 * hash-checked, acknowledged over _client, saved under Exports and then imported.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Timers;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Threading;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Model.Services;
using elvezo.Models.Settings;
using elvezo.License;
using elvezo.Tcp;
using ReactiveUI;
using elvezo.Models.Tools;
using elvezo.ViewModels.Options;
using Avalonia.Platform.Storage;
using elvezo.Model.Helpers;
using System.IO;
using System.Security.Cryptography;

namespace elvezo.ViewModels
{
    #region License Server Client Code
    public partial class LicenseWindowViewModel
    {
        /// <summary>
        /// Counts taken from the most recent ResponseClientInfo message.
        /// </summary>
        public int Connections { get; private set; }
        public int AvailableLicenses { get; private set; }
        public int InUseLicenses { get; private set; }
        /// <summary>
        /// Rebuilt from the "Clients" array on every ResponseClientInfo, with each IpPort cut down
        /// to the part before the colon.
        /// </summary>
        public AvaloniaList<ClientInfo> ClientInfos { get; private set; } = new AvaloniaList<ClientInfo>();
        /// <summary>
        /// MessageReceived only appends to this list, one entry per non-empty server log line, so
        /// it grows across replies.
        /// </summary>
        private ObservableCollection<ExtraLogModel> serverLogList = new ObservableCollection<ExtraLogModel>();
        public ObservableCollection<ExtraLogModel> ServerLogList 
        { 
            get { return serverLogList; } 
            set { this.RaiseAndSetIfChanged(ref serverLogList, value); } 
        }

        #region Receive Response
        /// <summary>
        /// Dispatches one server message. The casts expect a TcpSocketClient sender and a
        /// Dictionary&lt;string, object&gt; payload; another payload type throws here, and a null
        /// payload is logged and ignored. Every block compares the same msg string, so at most one
        /// block runs. Several int.Parse and bool.Parse calls sit outside any try, so a missing key
        /// or a bad value there throws out of this method.
        /// </summary>
        public void MessageReceived(object sender, object e)
        {
            
            var client = (TcpSocketClient)sender;
            Dictionary<string, object> metadata = (Dictionary<string, object>)e;
            if (metadata == null)
            {
                elvezo.Helper.Utils.DeepLogWrite(": 01 - No metadata received from LLS", "ViewModels/LicenseWindowViewModel_LicenseServer.cs", "MessageReceived");
                return;
            }

            // A payload without a Message key is logged together with the keys it does have, then
            // dropped.
            if (!metadata.ContainsKey("Message"))
            {
                elvezo.Helper.Utils.DeepLogWrite($": 02 - No Message property in metadata. Keys: {string.Join(", ", metadata.Keys)}", "ViewModels/LicenseWindowViewModel_LicenseServer.cs", "MessageReceived");
                return;
            }

            string msg = metadata["Message"].ToString();

            
            // ServerLogList is recreated if it was set to null, so the appends below always have a
            // list to add to.
            if (msg == "ResponseClientInfo")
            {
                /////////////////////////
                // Show server side log
                if (ServerLogList == null)
                    ServerLogList = new ObservableCollection<ExtraLogModel>();
                try
                {
                    // The log text is split on Environment.NewLine with empty pieces removed; for
                    // example "a", newline, "b", newline, newline gives two entries. Failures here
                    // are only logged, so the counts and client list below are still processed.
                    if (metadata.ContainsKey("Log"))
                    {
                        //sift through all logs and add to list
                        var logs = metadata["Log"].ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
                        foreach (var log in logs)
                        {
                            if (log.Length > 0)
                            {
                                ExtraLogModel extraLogModl = new ExtraLogModel() { Log = log };
                                ServerLogList.Add(extraLogModl);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    elvezo.Helper.Utils.DeepLogWrite("MessageReceived : 03 - Error Adding Log: " + ex.Message);
                }
                /////////////////////////

                AvailableLicenses = int.Parse(metadata["Available"].ToString());
                // These parses are outside any try: a missing or non-numeric value throws out of
                // MessageReceived before ClientInfos is rebuilt.
                InUseLicenses = int.Parse(metadata["InUse"].ToString());
                Connections = int.Parse(metadata["Connections"].ToString());

                elvezo.Helper.Utils.DeepLogWrite("MessageReceived : 04 - Response Client Info"); 

                // Cleared before parsing, so a failure part-way leaves the list empty or holding
                // only the clients read so far.
                ClientInfos.Clear();
                try
                {
                    // The cast works only when "Clients" holds a JsonElement array; otherwise it
                    // throws and the outer catch logs it, with the list left empty.
                    var clientsJsonObj = (JsonElement)metadata["Clients"];
                    // Wrapping each element as JsonElement? makes ToString below return the
                    // element's raw JSON text, which JsonSerializer.Deserialize then reads.
                    var clients = clientsJsonObj.EnumerateArray().Select(x => x as JsonElement?).ToList();

                    elvezo.Helper.Utils.DeepLogWrite("MessageReceived : 05 - Response Client Info");

                    foreach (var clientObj in clients)
                    {
                        var clientObjStr = clientObj.ToString();
                        try
                        {
                            // A client entry that fails to parse is logged and skipped, so the
                            // others still appear.
                            var clientInfo = JsonSerializer.Deserialize<ClientInfo>(clientObjStr);
                            var ipPort = clientInfo.IpPort.Split(':', StringSplitOptions.RemoveEmptyEntries);
                            if (ipPort.Length > 1)
                                clientInfo.IpPort = ipPort[0];
                            ClientInfos.Add(clientInfo);
                        }
                        catch (Exception ex)
                        {
                            elvezo.Helper.Utils.DeepLogWrite("MessageReceived : 06 - Response Client Info " + ex.Message); 
                        }
                    }

                    elvezo.Helper.Utils.DeepLogWrite("MessageReceived : 07 - Response Client Info"); 
                }
                catch (Exception ex)
                {
                    elvezo.Helper.Utils.DeepLogWrite("MessageReceived : 08 - Response Client Info " + ex.Message);
                }
            }

            if (msg == "ResponseLicensingUpdated")
            {
                // Determine display message
                int status = int.Parse(metadata["Status"].ToString());
                string displayMessage = metadata["Message"].ToString();

                // Two separate choices follow: the text prefix comes from the
                // LicensingResponseStatus value, and the notice level comes from the raw codes in
                // the switch.
                if (status == (int)LicensingResponseStatus.Unexpected)
                {
                    displayMessage = $"License synchronization failed: { displayMessage}";
                }
                else if (status == (int)LicensingResponseStatus.Unchanged)
                {
                    displayMessage = $"License synchronization incomplete: { displayMessage}";
                }
                else if (status == (int)LicensingResponseStatus.Updated)
                {
                    displayMessage = $"License synchronized successfully:  {displayMessage}";
                }
                
                // Status 200 shows a Warning-level notice and 314 a Success-level one; every other
                // code shows an Error notice.
                switch(status) 
                {
                    case 314: // Renew License
                        Utils.ShowInfoMessage(LogEventType.Success, "License Syncing: ", displayMessage, 0, false);
                        break;
                    case 200: // Success
                        Utils.ShowInfoMessage(LogEventType.Warning, "License Syncing: ", displayMessage, 0, false);
                        break;
                    default: 
                        Utils.ShowInfoMessage(LogEventType.Error, "License Syncing: ", displayMessage, 0, false);
                        break;
                }
            }
                          
            // User create, update and delete replies share one shape: 200 shows a success notice
            // and calls RefreshUsers so the user list is reloaded, anything else shows an error
            // notice.
            if (msg == "ResponseCreateUser")
            {
                int status = int.Parse(metadata["Status"].ToString());
                if (status == 200)
                {
                    Utils.ShowMessage(LogEventType.Success, "User Created", "User created successfully");
                    TeamsOptionViewModel.Instance.RefreshUsers();
                }
                else
                {
                    string message = metadata.ContainsKey("Message") ? metadata["Message"].ToString() : "Unknown error";
                    Utils.ShowMessage(LogEventType.Error, "Create Failed", message);
                }
            }

            if (msg == "ResponseUpdateUser")
            {
                int status = int.Parse(metadata["Status"].ToString());
                if (status == 200)
                {
                    Utils.ShowMessage(LogEventType.Success, "User Updated:", "User updated successfully");
                    TeamsOptionViewModel.Instance.RefreshUsers();
                }
                else
                {
                    string message = metadata.ContainsKey("Message") ? metadata["Message"].ToString() : "Unknown error";
                    Utils.ShowMessage(LogEventType.Error, "Update Failed", message);
                }
            }

            if (msg == "ResponseDeleteUser")
            {
                int status = int.Parse(metadata["Status"].ToString());
                if (status == 200)
                {
                    Utils.ShowMessage(LogEventType.Success, "User Deleted", "User deleted successfully");
                    TeamsOptionViewModel.Instance.RefreshUsers();
                }
                else
                {
                    string message = metadata.ContainsKey("Message") ? metadata["Message"].ToString() : "Unknown error";
                    Utils.ShowMessage(LogEventType.Error, "Delete Failed", message);
                }
            }

            // Password replies only show a notice; no list is reloaded.
            if (msg == "ResponseChangePassword")
            {
                int status = int.Parse(metadata["Status"].ToString());
                if (status == 200)
                {
                    Utils.ShowMessage(LogEventType.Success, "Password Changed", "Password changed successfully");
                }
                else
                {
                    string message = metadata.ContainsKey("Message") ? metadata["Message"].ToString() : "Unknown error";
                    Utils.ShowMessage(LogEventType.Error, "Password Change Failed", message);
                }
            }

            if (msg == "ResponseSetPassword")
            {
                int status = int.Parse(metadata["Status"].ToString());
                if (status == 200)
                {
                    Utils.ShowMessage(LogEventType.Success, "Password Changed", "Your password has been changed successfully");
                }
                else
                {
                    string message = metadata.ContainsKey("Message") ? metadata["Message"].ToString() : "Unknown error";
                    Utils.ShowMessage(LogEventType.Error, "Password Change Failed", message);
                }
            }

            // Teams is cleared only after the deserialize succeeds and is then refilled;
            // RestorePendingTeamSelection is called after the refill so it runs against the new
            // items. Parse failures are logged as errors.
            if (msg == "ResponseTeamList")
            {
                try
                {
                    var teamsJson = metadata["Teams"].ToString();
                    var teams = JsonSerializer.Deserialize<List<TeamDisplayModel>>(teamsJson);
                    
                    TeamsOptionViewModel.Instance.Teams.Clear();
                    foreach (var team in teams)
                    {
                        TeamsOptionViewModel.Instance.Teams.Add(team);
                    }
                    elvezo.Helper.Utils.DeepLogWrite($"Loaded {teams.Count} teams from LLS");
                    TeamsOptionViewModel.Instance.RestorePendingTeamSelection();
                }
                catch (Exception exc)
                {
                    elvezo.Helper.Utils.LogWrite(LogEventType.Error, "Error parsing team list: " + exc.Message);
                }
            }
           
            // Team create, update and delete follow the user pattern but reload through
            // RefreshTeams.
            if (msg == "ResponseCreateTeam")
            {
                int status = int.Parse(metadata["Status"].ToString());
                if (status == 200)
                {
                    Utils.ShowMessage(LogEventType.Success, "Team Created", "Team created successfully");
                    TeamsOptionViewModel.Instance.RefreshTeams();
                }
                else
                {
                    string message = metadata.ContainsKey("Message") ? metadata["Message"].ToString() : "Unknown error";
                    Utils.ShowMessage(LogEventType.Error, "Create Failed", message);
                }
            }

            if (msg == "ResponseUpdateTeam")
            {
                int status = int.Parse(metadata["Status"].ToString());
                if (status == 200)
                {
                    Utils.ShowMessage(LogEventType.Success, "Team Updated", "Team updated successfully");
                    TeamsOptionViewModel.Instance.RefreshTeams();
                }
                else
                {
                    string message = metadata.ContainsKey("Message") ? metadata["Message"].ToString() : "Unknown error";
                    Utils.ShowMessage(LogEventType.Error, "Update Failed", message);
                }
            }

            if (msg == "ResponseDeleteTeam")
            {
                int status = int.Parse(metadata["Status"].ToString());
                if (status == 200)
                {
                    Utils.ShowMessage(LogEventType.Success, "Team Deleted", "Team deleted successfully");
                    TeamsOptionViewModel.Instance.RefreshTeams();
                }
                else
                {
                    string message = metadata.ContainsKey("Message") ? metadata["Message"].ToString() : "Unknown error";
                    Utils.ShowMessage(LogEventType.Error, "Delete Failed", message);
                }
            }

            // Adding or removing a member changes both lists, so success reloads users and teams
            // while keeping the current selection; the message text, or an empty string, is shown
            // either way.
            if (msg == "ResponseAddUserToTeam")
            {
                int status = int.Parse(metadata["Status"].ToString());
                string message = metadata.ContainsKey("Message") ? metadata["Message"].ToString() : "";
                if (status == 200)
                {
                    Utils.ShowMessage(LogEventType.Success, "User Added:", message);
                    TeamsOptionViewModel.Instance.RefreshUsersAndTeamsPreservingSelection();
                }
                else
                {
                    Utils.ShowMessage(LogEventType.Error, "Add Failed", message);
                }
            }

            if (msg == "ResponseRemoveUserFromTeam")
            {
                int status = int.Parse(metadata["Status"].ToString());
                string message = metadata.ContainsKey("Message") ? metadata["Message"].ToString() : "";
                if (status == 200)
                {
                    Utils.ShowMessage(LogEventType.Information, "User Removed:", message);
                    TeamsOptionViewModel.Instance.RefreshUsersAndTeamsPreservingSelection();
                }
                else
                {
                    Utils.ShowMessage(LogEventType.Error, "Remove Failed", message);
                }
            }

            // Members is parsed as a list of names and shown one per line, so ["a","b"] shows two
            // lines; an empty list shows "No members".
            if (msg == "ResponseTeamMembers")
            {
                try
                {
                    var members = JsonSerializer.Deserialize<List<string>>(metadata["Members"].ToString());
                    string memberList = members.Count > 0 ? string.Join("\n", members) : "No members";
                    Utils.ShowMessage(LogEventType.Information, "Team Members", memberList);
                }
                catch (Exception exc)
                {
                    elvezo.Helper.Utils.LogWrite(LogEventType.Error, "Error parsing team members: " + exc.Message);
                }
            }

            // On 200 the PermissionsEnabled flag is parsed with bool.Parse, which accepts "True"
            // or "false" in any letter case, and pushed to UserSessionManager; on a failure the
            // session state is left unchanged.
            if (msg == "ResponseTogglePermissions")
            {
                int status = int.Parse(metadata["Status"].ToString());
                if (status == 200)
                {
                    var state = bool.Parse(metadata["PermissionsEnabled"].ToString());
                    elvezo.Helper.Utils.DeepLogWrite($"Permissions toggled to: {state}");
                    Utils.ShowMessage(LogEventType.Success, "Permissions Updated:", 
                        state ? "User permissions enabled" : "User permissions disabled");
                    elvezo.Model.Services.UserSessionManager.Instance.UpdatePermissionsEnabledState(state);
                }
                else
                {
                    string message = metadata.ContainsKey("Message") ? metadata["Message"].ToString() : "Unknown error";
                    elvezo.Helper.Utils.DeepLogWrite($"Toggle failed with status {status}: {message}");
                    Utils.ShowMessage(LogEventType.Error, "Toggle Failed", message);
                }
            }

            // Same flow for DisablePasswordChanging: the value is stored in UserSessionManager and
            // also copied to TeamsOptionViewModel's bound property, so the option view matches.
            if (msg == "ResponseTogglePasswordChanging")
            {
                int status = int.Parse(metadata["Status"].ToString());
                if (status == 200)
                {
                    var state = bool.Parse(metadata["DisablePasswordChanging"].ToString());
                    elvezo.Helper.Utils.DeepLogWrite($"Password changing disabled toggled to: {state}");
                    Utils.ShowMessage(LogEventType.Success, "Setting Updated", 
                        state ? "Password changing disabled for non-Admin users" : "Password changing enabled for all users");
                    UserSessionManager.Instance.SetPasswordChangingDisabled(state);
                    // Update the UI binding in TeamsOptionViewModel
                    TeamsOptionViewModel.Instance.DisablePasswordChanging = state;
                }
                else
                {
                    string message = metadata.ContainsKey("Message") ? metadata["Message"].ToString() : "Unknown error";
                    elvezo.Helper.Utils.DeepLogWrite($"Toggle failed with status {status}: {message}");
                    Utils.ShowMessage(LogEventType.Error, "Toggle Failed", message);
                }
            }

            // A missing ServerOfflineOverride counts as false. On failure the checkbox is set back
            // from IsOfflineAll, so it does not keep a value the server rejected.
            if (msg == "ResponseSetServerOffline")
            {
                int status = int.Parse(metadata["Status"].ToString());
                if (status == 200)
                {
                    var state = metadata.ContainsKey("ServerOfflineOverride") ? bool.Parse(metadata["ServerOfflineOverride"].ToString()) : false;
                    elvezo.Helper.Utils.DeepLogWrite($"Server offline override set to: {state}");
                    Utils.ShowMessage(LogEventType.Success, "Setting Updated", "Server internet checks enabled (overriding license setting)");
                    TeamsOptionViewModel.Instance.ServerOfflineMode = state;
                }
                else
                {
                    string message = metadata.ContainsKey("Message") ? metadata["Message"].ToString() : "Unknown error";
                    elvezo.Helper.Utils.DeepLogWrite($"Set server offline failed with status {status}: {message}");
                    Utils.ShowMessage(LogEventType.Error, "Setting Failed", message);
                    // Revert checkbox to actual state on failure
                    TeamsOptionViewModel.Instance.ServerOfflineMode = TeamsOptionViewModel.Instance.IsOfflineAll;
                }
            }

            // Mirrors the server case for clients: a missing ClientsOfflineOverride counts as
            // false, and a failure resets ClientsOffline from IsClientsOfflineLicense.
            if (msg == "ResponseSetClientsOffline")
            {
                int status = int.Parse(metadata["Status"].ToString());
                if (status == 200)
                {
                    var state = metadata.ContainsKey("ClientsOfflineOverride") ? bool.Parse(metadata["ClientsOfflineOverride"].ToString()) : false;
                    elvezo.Helper.Utils.DeepLogWrite($"Clients offline override set to: {state}");
                    Utils.ShowMessage(LogEventType.Success, "Setting Updated", 
                        state ? "Clients offline mode enabled" : "Clients offline mode disabled");
                    TeamsOptionViewModel.Instance.ClientsOffline = state;
                }
                else
                {
                    string message = metadata.ContainsKey("Message") ? metadata["Message"].ToString() : "Unknown error";
                    elvezo.Helper.Utils.DeepLogWrite($"Set clients offline failed with status {status}: {message}");
                    Utils.ShowMessage(LogEventType.Error, "Setting Failed", message);
                    // Revert checkbox to actual state on failure
                    TeamsOptionViewModel.Instance.ClientsOffline = TeamsOptionViewModel.Instance.IsClientsOfflineLicense;
                }
            }

            // SharedDatabases is refilled first, then UserSessionManager.UserTeams, then the
            // current-database check, the hot-swap controls and the Teams dropdown, so each later
            // step runs after both lists are updated. A parse failure skips all the later steps.
            if (msg == "ResponseDatabaseList")
            {
                try
                {
                    var databasesJson = metadata["Databases"].ToString();
                    var databases = JsonSerializer.Deserialize<List<SharedDatabaseDisplayModel>>(databasesJson);

                    TeamsOptionViewModel.Instance.SharedDatabases.Clear();
                    foreach (var database in databases)
                    {
                        TeamsOptionViewModel.Instance.SharedDatabases.Add(database);
                    }
                    elvezo.Helper.Utils.DeepLogWrite($"Loaded {databases.Count} shared databases from LLS");
                    
                    // Extract user teams if present and update UserSessionManager
                    if (metadata.ContainsKey("UserTeams"))
                    {
                        // A null value becomes an empty string. UserTeams is cleared either way,
                        // so an empty value leaves the user in no teams; otherwise the text is
                        // split on ", ", so "Sales, Ops" gives "Sales" and "Ops".
                        var userTeamsString = metadata["UserTeams"]?.ToString() ?? "";
                        UserSessionManager.Instance.UserTeams.Clear();
                        if (!string.IsNullOrEmpty(userTeamsString))
                        {
                            var teams = userTeamsString.Split(new[] { ", " }, StringSplitOptions.RemoveEmptyEntries);
                            UserSessionManager.Instance.UserTeams.AddRange(teams);
                        }
                        elvezo.Helper.Utils.DeepLogWrite($"Updated user teams from LLS: {userTeamsString}");
                        // Refresh the list box with new teams info
                        ManageDBOptionViewModel.Instance?.RefreshUserTeamsForRemoteTab();
                    }
                    
                    // Check if current database is now in available teams
                    CheckCurrentDatabaseAccess(databases);
                    
                    // Call MainWindowViewModel to update HotSwapDB controls and dropdown
                    MainWindowViewModel.Instance?.UpdateHotSwapDB();
                    
                    // Refresh the Teams dropdown in database management
                    ManageDBOptionViewModel.Instance?.RefreshTeamsRemoteDatabases();
                }
                catch (Exception exc)
                {
                    elvezo.Helper.Utils.LogWrite(LogEventType.Error, "Error parsing shared database list: " + exc.Message);
                }
            }

            // Download reply flow: decode the Base64 Data, compare its hash with the Hash entry,
            // and on a match queue a UI-thread step that acknowledges the download, writes the
            // file under Exports and starts the import.
            if (msg == "ResponseGetBHData")
            {
                int status = int.Parse(metadata["Status"].ToString());
                if (status == 200)
                {
                    try
                    {
                        var base64Data = metadata["Data"].ToString();
                        // Invalid Base64 throws FormatException here, which the catch below
                        // reports as a processing error.
                        var fileData = Convert.FromBase64String(base64Data);
                        var expectedHash = metadata["Hash"].ToString();
                        var fileName = metadata["FileName"].ToString();

                        // Verify hash
                        string actualHash = CalculateSHA256Hash(fileData);
                        elvezo.Helper.Utils.DeepLogWrite($"MessageReceived : File data size: {fileData.Length} bytes", "ViewModels/LicenseWindowViewModel_LicenseServer.cs", "MessageReceived");
                        elvezo.Helper.Utils.DeepLogWrite($"MessageReceived : Expected hash: {expectedHash}", "ViewModels/LicenseWindowViewModel_LicenseServer.cs", "MessageReceived");
                        elvezo.Helper.Utils.DeepLogWrite($"MessageReceived : Actual hash: {actualHash}", "ViewModels/LicenseWindowViewModel_LicenseServer.cs", "MessageReceived");

                        if (actualHash != expectedHash)
                        {
                            // On a mismatch only a warning is posted; nothing is saved and no
                            // completion message is sent.
                            Dispatcher.UIThread.Post(() => 
                                Utils.ShowMessage(LogEventType.Warning, "Data Corruption", "Downloaded database file is corrupted. Hash verification failed.")
                            );
                            return;
                        }

                        // Save to the exports folder
                        Dispatcher.UIThread.Post(async () =>
                        {
                            // This step runs later on the UI thread, after MessageReceived has
                            // returned; its own failures are logged and shown in a Save Failed
                            // dialog.
                            try
                            {
                                var transferDir = Path.Combine(Globals.AppFolder(), "Exports");

                                if (!Directory.Exists(transferDir))
                                {
                                    Directory.CreateDirectory(transferDir);
                                    elvezo.Helper.Utils.DeepLogWrite($"MessageReceived : Created transfer directory: {transferDir}", "ViewModels/LicenseWindowViewModel_LicenseServer.cs", "MessageReceived");
                                }

                                //get datetime to append to filename
                                var dateTimeStr = DateTime.Now.ToString("yyyyMMddHHmmss");
                                // The Downloader value is sent back unchanged in the completion
                                // message.
                                var downObj = metadata["Downloader"];

                                //send client message
                                var newMetadata = new Dictionary<string, object>
                                {
                                    { "Message", "RequestGetBHDataComplete" },
                                    { "License", LicenseViewModel.GetLicenseMetaData(MainWindowViewModel.Instance.ActivatedLicense) },
                                    { "Downloader", downObj }
                                };

                                // Send the details to the query server
                                _client.Send(newMetadata);

                                // The completion message has already gone out at this point, so it
                                // is sent even if writing the file fails. Example: FileName
                                // "team.db" becomes team_<yyyyMMddHHmmss>.bhdx in the Exports
                                // folder.
                                var localfilePath = Path.Combine(transferDir, $"{Path.GetFileNameWithoutExtension(fileName)}_{dateTimeStr}.bhdx");

                                //save file to path
                                string download = Utils.DecodeOutput(Convert.FromBase64String(base64Data));
                                // The file holds the text DecodeOutput makes from the decoded
                                // bytes, not the bytes the hash was checked on; WriteAllText
                                // replaces any file of the same name.
                                File.WriteAllText(localfilePath, download);

                                Globals.OpenFolder(transferDir);
                                Utils.ShowInfoMessage(LogEventType.Success, "Database Retrieved:", $"The remote BH Datbase was copied to {localfilePath} successfully.");

                                // The import starts only after the file is written, the folder
                                // opened and the success notice shown.
                                MainWindowViewModel.Instance.ImportBHDatabaseCLI(localfilePath); // This will trigger the import process
                            }
                            catch (Exception saveEx)
                            {
                                elvezo.Helper.Utils.LogWrite(LogEventType.Warning, $"Error saving downloaded file: {saveEx.Message}");
                                ViewModels.Message.Show("Save Failed", $"Failed to save file: {saveEx.Message}", "OK");
                            }
                        });
                    }
                    catch (Exception ex)
                    {
                        // Covers decoding, missing keys and hashing; the warning is posted to the
                        // UI thread.
                        elvezo.Helper.Utils.LogWrite(LogEventType.Warning, $"Error processing downloaded BH data: {ex.Message}");
                        Dispatcher.UIThread.Post(() => 
                            Utils.ShowMessage(LogEventType.Warning, "Processing Error", $"Failed to process downloaded BH data: {ex.Message}")
                        );
                    }
                }
                else
                {
                    // A non-200 reply is only written to the deep log; the user sees no notice.
                    string message = metadata.ContainsKey("Message") ? metadata["Message"].ToString() : "Unknown error";
                    elvezo.Helper.Utils.DeepLogWrite($"Error response to client: {status}, {message}", "ViewModels/LicenseWindowViewModel_LicenseServer.cs", "MessageReceived");
                }
            }
        }
        #endregion
    }
    #endregion
}
