using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Principal;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Controls;
using elvezo.Helper;
using elvezo.License;
using elvezo.Models;
using elvezo.Tcp;
using elvezo.ViewModels.Options;

namespace elvezo.ViewModels
{
    public partial class LicenseWindowViewModel
    {
        #region Share Database - Receiver by License Server

        /// <summary>
        /// Called when License Server responds to share/update database registration
        /// </summary>
        private void OnDatabaseShareResponse(Dictionary<string, object> metadata)
        {
            int status = int.Parse(metadata["status"].ToString());

            // 201 means a new registration and 200 means an existing one was updated. Both refresh
            // the list and the port.
            if (status == 200 || status == 201) // Created or Updated
            {
                string message = status == 201
                    ? "Database has been registered with the License Server for team access control."
                    : "Database registration updated with the License Server.";

                Utils.ShowMessage(LogEventType.INFORMATION,
                    "Database Registered:",
                    message);

                // Refresh the database list
                TeamsOptionViewModel.Instance.RefreshSharedDatabases(forceTeamsHttpLogin: true);

                // Update port field to match server-assigned port
                ManageDBOptionViewModel.Instance?.RefreshSelectedShareDBPort();
            }
            else
            {
                // The server message is read from the "Message" key, capital M. If it is absent, a
                // generic text is used.
                string errorMessage = metadata.ContainsKey("Message")
                    ? metadata["Message"].ToString()
                    : "Unknown error";

                // A 409 always replaces the server's message with this port-conflict text.
                if (status == 409)
                {
                    // Sharing again requests a fresh port from the server.
                    errorMessage = "The assigned port is already in use by another shared database. Please try sharing again to get a new port.";
                }

                Utils.ShowMessage(LogEventType.ERROR,
                    "Registration Failed:",
                    errorMessage);
            }
        }

        /// <summary>
        /// Called when License Server responds to unregister database
        /// </summary>
        private void OnDatabaseUnshareResponse(Dictionary<string, object> metadata)
        {
            int status = int.Parse(metadata["status"].ToString());

            // Only 200 counts as success here. A 201 goes to the error branch.
            if (status == 200)
            {
                Utils.ShowMessage(LogEventType.INFORMATION,
                    "Database Unregistered:",
                    "Database has been unregistered from the License Server.");

                // Refresh the database list
                TeamsOptionViewModel.Instance.RefreshSharedDatabases(forceTeamsHttpLogin: true);
            }
            else
            {
                string errorMessage = metadata.ContainsKey("Message")
                    ? metadata["Message"].ToString()
                    : "Unknown error";

                Utils.ShowMessage(LogEventType.ERROR,
                    "Unregistration Failed:",
                    errorMessage);
            }
        }

        /// <summary>
        /// Called when License Server responds to assign team to database
        /// </summary>
        private void OnDatabaseTeamAssignResponse(Dictionary<string, object> metadata)
        {
            int status = int.Parse(metadata["status"].ToString());

            if (status == 200)
            {
                // Use the team name stored when the request was sent — not SelectedTeam,
                // which may have changed to a different item while the request was in flight
                var teamName = TeamsOptionViewModel.Instance.LastDatabaseTeamActionName ?? "Team";
                // If no name was stored, the generic "Team" is shown.
                Utils.ShowMessage(LogEventType.MODIFY,
                    "Team Assigned:",
                    $"'{teamName}' has been granted access to this database.");

                // Refresh the teams for the current database selection
                TeamsOptionViewModel.Instance.RefreshDatabaseTeamsForCurrentSelection();
            }
            else
            {
                string errorMessage = metadata.ContainsKey("Message")
                    ? metadata["Message"].ToString()
                    : "Unknown error";

                Utils.ShowMessage(LogEventType.ERROR,
                    "Assignment Failed:",
                    errorMessage);
            }
        }

        /// <summary>
        /// Called when License Server responds to remove team from database
        /// </summary>
        private void OnDatabaseTeamRemoveResponse(Dictionary<string, object> metadata)
        {
            int status = int.Parse(metadata["status"].ToString());

            if (status == 200)
            {
                // Use the team name stored when the request was sent — not SelectedTeam,
                // which may have changed to a different item while the request was in flight
                var teamName = TeamsOptionViewModel.Instance.LastDatabaseTeamActionName ?? "Team";
                // If no name was stored, the generic "Team" is shown.
                Utils.ShowMessage(LogEventType.MODIFY,
                    "Team Removed:",
                    $"'{teamName}' access to this database has been revoked.");

                // Refresh the teams for the current database selection
                TeamsOptionViewModel.Instance.RefreshDatabaseTeamsForCurrentSelection();
            }
            else
            {
                string errorMessage = metadata.ContainsKey("Message")
                    ? metadata["Message"].ToString()
                    : "Unknown error";

                Utils.ShowMessage(LogEventType.ERROR,
                    "Removal Failed:",
                    errorMessage);
            }
        }

        /// <summary>
        /// Called when License Server responds with teams for selected database
        /// </summary>
        private void OnDatabaseTeamsResponse(Dictionary<string, object> metadata)
        {
            try
            {
                var teamsJson = metadata["Teams"].ToString();
                // Parsing happens before Clear. A malformed payload throws first and leaves the
                // previous team list intact.
                var teams = System.Text.Json.JsonSerializer.Deserialize<System.Collections.Generic.List<Options.TeamDisplayModel>>(
                    teamsJson,
                    (JsonSerializerOptions)null);

                // Clearing here, after a successful parse, means the list holds only this reply's
                // teams, with no duplicates from an earlier load.
                TeamsOptionViewModel.Instance.DatabaseTeams.Clear();
                foreach (var team in teams)
                {
                    TeamsOptionViewModel.Instance.DatabaseTeams.Add(team);
                }

                Utils.DeepLogWrite($"Loaded {teams.Count} teams for selected database");
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.ERROR, "Error parsing database teams: " + ex.Message);
            }
        }

        #endregion
    }

    #region Message parse from LicenseServer and more functions

    public partial class LicenseWindowViewModel
    {
        /// <summary>
        /// Metadata must be a Dictionary&lt;string, object&gt; holding "cmd". The as-cast yields
        /// null for any other type. The handler is async void, so it returns to the TCP caller at
        /// its first await.
        /// </summary>
        private async void MessageReceived(Tcp.MessageReceivedEventArgs args)
        {
            Dictionary<string, object> metadata = args.Metadata as Dictionary<string, object>;

            // Every message must carry a numeric "cmd", or int.Parse throws before any branch
            // runs.
            int cmd = int.Parse(metadata["cmd"].ToString());

            Utils.DeepLogWrite($"MessageReceived : 01 - {cmd}");

            // Shared message handlers (all platforms)
            if (IsCommand_SERVER_INFO(cmd))
            {
                // Response Server Status
                LicenseServerInfo licenseServerInfo = new LicenseServerInfo();


                // Each branch that reads "status" needs it to be numeric. None of them guard the
                // parse.
                int status = int.Parse(metadata["status"].ToString());

                Utils.DeepLogWrite($"MessageReceived : 04 - Response Server Info - {status}");

                if (status == 200) // HTTP_STATUS_CODE_OK
                {
                    Utils.DeepLogWrite($"MessageReceived : 05 - Response Server Info");

                    licenseServerInfo.ServerInfo = metadata["ServerInfo"].ToString(); // server version

                    licenseServerInfo.UserID = metadata["UserID"].ToString();
                    licenseServerInfo.UserEmail = metadata["UserEmail"].ToString();
                    // The email is only taken the first time. It needs a non-empty server value
                    // and no local email yet, so later SERVER_INFO replies never overwrite it.
                    if (licenseServerInfo.UserEmail != "" && this.UserEmail == "")
                    {
                        // Save email to LLS->user table
                        this.UserEmail = licenseServerInfo.UserEmail;
                        if(ActivatedLicense?.GetLicense() != null)
                            ActivatedLicense.GetLicense().Email = this.UserEmail;

                        //  Show login device info in the footer bar
                        elvezo.ViewModels.MainWindowViewModel.Instance.SignInOutToolTip = string.Format("Server: {0}\nEmail: {1}",
                            this.GetServerName(),
                            this.UserEmail);

                        // UserName is the text before the first '@'.
                        elvezo.ViewModels.MainWindowViewModel.Instance.UserName = this.UserEmail.Split("@")[0];
                        // UserShortName is the first two characters, upper-cased, so the email
                        // needs at least two characters.
                        elvezo.ViewModels.MainWindowViewModel.Instance.UserShortName = this.UserEmail.Substring(0,2).ToUpper();
                    }
                      
                    licenseServerInfo.UserName = metadata["UserName"].ToString();
                    licenseServerInfo.LicID = metadata["LicID"].ToString();
                    licenseServerInfo.LicVersion = metadata["LicVersion"].ToString();
                    licenseServerInfo.Subscription = metadata["LicSubscription"].ToString();
                    licenseServerInfo.EndDate = metadata["LicEndDate"].ToString();
                    // Build-in add-ons
                    if (metadata.ContainsKey("LicenseFlags") && int.TryParse(metadata["LicenseFlags"].ToString(), out int licenseFlags))
                    {
                        LICENSE_FLAGS flags = (LICENSE_FLAGS)licenseFlags;
                        licenseServerInfo.ServerAddOn = flags.ToString();
                    }
                    else
                    {
                        licenseServerInfo.ServerAddOn = ((LICENSE_FLAGS)0).ToString();
                    }

                    licenseServerInfo.Quantity = metadata["Quantity"].ToString();
                    licenseServerInfo.LicType = metadata["LicType"].ToString();
                    licenseServerInfo.LicStatus = metadata["LicStatus"].ToString(); // 0=not signed up, 1=trial, 2=subscribed
                    licenseServerInfo.IsOffline = metadata["IsOffline"].ToString();

                    Utils.DeepLogWrite($"MessageReceived : 06 - Response Server Info");

                    // Tab 1 is selected only on a 200 reply.
                    this.SelectedServerTabIndex = 1;
                    // Available, InUse and Connections must be present and numeric. A missing or
                    // non-numeric one throws out of the handler before any clients are loaded.
                    this.AvailableLicenses = int.Parse(metadata["Available"].ToString());
                    this.InUseLicenses = int.Parse(metadata["InUse"].ToString());
                    this.Connections = int.Parse(metadata["Connections"].ToString());
                    // The list is cleared before rebuilding. If "Clients" is not a JSON array, the
                    // outer catch leaves it empty rather than stale.
                    this.ClientInfos.Clear();

                    Utils.DeepLogWrite($"MessageReceived : 07 - Response Server Info");
                    try
                    {
                        // The cast requires "Clients" to arrive as a JsonElement. Anything else
                        // throws into the outer catch.
                        var jsonElement = (System.Text.Json.JsonElement)metadata["Clients"];
                        var jsonObjectList = jsonElement.EnumerateArray().Select(x => (System.Text.Json.JsonElement?)x).ToList();
                        Utils.DeepLogWrite($"MessageReceived : 08 - Response Server Info");
                        foreach (var jsonObject in jsonObjectList)
                        {
                            var jsonString = jsonObject.ToString();
                            // A client entry that fails to deserialize is skipped, and the
                            // remaining entries are still added.
                            try
                            {
                                ClientInfo clientInfo = JsonSerializer.Deserialize<ClientInfo>(jsonString);

                                // This keeps only the text before the first ':'. For example,
                                // "host:51234" becomes "host". A value without a colon is left as
                                // is.
                                var ipPortSplit = clientInfo.IpPort.Split(':', StringSplitOptions.RemoveEmptyEntries);
                                if (ipPortSplit.Length > 1)
                                {
                                    clientInfo.IpPort = ipPortSplit[0]; // remove port number from IP:Port
                                }
                                this.ClientInfos.Add(clientInfo);
                            }
                            catch { }
                        }
                    }
                    catch { }

                    Utils.DeepLogWrite($"MessageReceived : 09 - Response Server Info");
                }
                else
                {
                    // No field of licenseServerInfo is filled on this path. The empty object is
                    // still assigned below and replaces any earlier info.
                    if (status == (int)HttpStatusCode.Created)
                    {
                        // HTTP_STATUS_CODE_CREATED
                        // Only one connection is allowed at any time. The previous session has been dropped.
                        Utils.DeepLogWrite($"MessageReceived : 10 - Response Server Info");
                    }
                    else if (status == (int)HttpStatusCode.NotFound)
                    {
                        // HTTP_STATUS_CODE_NOT_FOUND // 404
                        // License Server is running but not activated !!! You can deactivate from the Server App.

                        Utils.DeepLogWrite($"MessageReceived : 11 - Response Server Info");
                    }
                    else
                    {
                        // HTTP_STATUS_CODE_NOT_ACCEPTABLE // 406
                        // License Server is running but not activated !!! You can deactivate from the Server App.

                        Utils.DeepLogWrite($"MessageReceived : 12 - Response Server Info");
                    }
                }

                // This runs for every status, so LicenseServerInfo always reflects the latest
                // reply.
                this.LicenseServerInfo = licenseServerInfo;
            }

            // Shared database message handlers (all platforms)

            else if (IsCommand_DATABASE_SHARE(cmd))
            {
                OnDatabaseShareResponse(metadata);
            }

            else if (IsCommand_DATABASE_UNSHARE(cmd))
            {
                OnDatabaseUnshareResponse(metadata);
            }

            else if (IsCommand_DATABASE_TEAM_ASSIGN(cmd))
            {
                OnDatabaseTeamAssignResponse(metadata);
            }

            else if (IsCommand_DATABASE_TEAM_REMOVE(cmd))
            {
                OnDatabaseTeamRemoveResponse(metadata);
            }

            else if (IsCommand_DATABASE_TEAMS(cmd))
            {
                OnDatabaseTeamsResponse(metadata);
            }

            else if (IsCommand_USER_REGISTER(cmd))
            {
                int status = int.Parse(metadata["status"].ToString());
                if (status == 200) // HTTP_STATUS_CODE_OK
                {
                    // The options are saved before the password update and the panel switch.
                    // Non-200 statuses are ignored here, with no message shown.
                    elvezoOptions.Instance.SaveMainOption();

                    TeamsOptionViewModel.Instance.UpdateNewUserPassword();

                    TeamsOptionViewModel.Instance.GoToAdminInfoPanel();
                }
            }

            else if (IsCommand_LICENSE(cmd)) // Response License && type=cert
            {
                // LAN License
                CertLANLicense license = new CertLANLicense(metadata);

                Utils.DeepLogWrite($"MessageReceived : 01 - Response License");
                // This is reset on the calling thread before the background work, so the
                // activating state ends even if that work throws.
                this.IsActivating = false;

                // The licence refresh and Teams auto-login run off the calling thread. The handler
                // resumes only after they finish.
                await Task.Run(() =>
                {
                    // Activation success
                    Utils.DeepLogWrite($"MessageReceived : 03 - Response License");
                    this.IsNoValidLicenseFound = false;

                    Utils.DeepLogWrite($"MessageReceived : 04 - Response License");
                    // The single LAN licence is wrapped in a one-item list for
                    // OnRefreshFromServer.
                    this.OnRefreshFromServer(new List<License.License>() { license }, false); //Response License

                    Utils.DeepLogWrite($"MessageReceived : 05 - Response License");

                    // Restore the online certificate file if we were in offline LAN mode
                    // Uses the LAN license's own encrypted code (not the cloud cert key)
                    // as the source of truth for detecting the switch from offline to online
                    if (_isOfflineLANCertKey)
                    {
                        Utils.DeepLogWrite($"MessageReceived : 06 - Response License");
                        Utils.ShowInfoMessage(LogEventType.INFORMATION, 
                            "LAN License Server Restored:",
                            "The License Server is back online and is being used again.");
                        // Clearing the flag means the restore message appears once per switch from
                        // offline to online.
                        _isOfflineLANCertKey = false;
                    }

                    // LAN License server connected — fire Teams auto-login now rather than
                    // relying on stale cache state at startup time
                    Utils.DeepLogWrite($"MessageReceived : 07 - Attempting Teams auto-login");
                    // Auto-login runs only after the licence refresh above has completed.
                    TeamsOptionViewModel.Instance.TryAutoLogin();
                });
            }

            else if (IsCommand_USER_LOGIN(cmd))
            {
                // Handle Teams login response from License Server
                var status = int.Parse(metadata["status"].ToString());

                Utils.DeepLogWrite($"MessageReceived : User Login Response - Status: {status}");

                if (status == (int)HttpStatusCode.OK) // 200 OK
                {
                    // Login successful
                    HandleTeamsLoginSuccess(metadata);
                }
                else
                {
                    // Login failed
                    var message = metadata.ContainsKey("Message") ? metadata["Message"].ToString() : "Invalid username or password";
                    Utils.ShowMessage(LogEventType.ERROR,
                        "Login Failed:",
                        message);
                }
            }
         
            else if (IsCommand_USERS_LIST(cmd))
            {
                // Handle user list response from License Server
                try
                {
                    var usersJson = metadata["Users"].ToString();
                    // Parsing precedes Clear, so bad JSON keeps the previous user list.
                    var users = System.Text.Json.JsonSerializer.Deserialize<System.Collections.Generic.List<Options.UserDisplayModel>>(
                        usersJson,
                        (JsonSerializerOptions)null);

                    // The list is rebuilt in full. The membership greyout and validation calls
                    // below depend on it being complete first.
                    TeamsOptionViewModel.Instance.Users.Clear();
                    foreach (var user in users)
                    {
                        TeamsOptionViewModel.Instance.Users.Add(user);
                    }

                    Utils.DeepLogWrite($"Loaded {users.Count} users from LLS");

                    // Apply team-based greyout for the currently selected team
                    TeamsOptionViewModel.Instance.UpdateUserTeamMembership();

                    // Refresh validation warnings now that users are loaded
                    TeamsOptionViewModel.Instance.NotifyUsersChanged();
                }
                catch (Exception ex)
                {
                    Utils.LogWrite(LogEventType.ERROR, "Error parsing user list: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// This is async void and MessageReceived calls it without awaiting. Dispatch carries on
        /// before the tokens are saved. Any exception, including a missing key, is caught below and
        /// shown as a login error.
        /// </summary>
        private async void HandleTeamsLoginSuccess(Dictionary<string, object> metadata)
        {
            try
            {
                // Extract auth data from metadata
                ActivatedLicense.GetLicense().Email = 
                    MainWindowViewModel.Instance.EmailAddress = MainWindowViewModel.Instance.LoginEmailAddress;

                // Every key from here to LastName is required. A missing one throws
                // KeyNotFoundException, which ends up in the catch below, and no tokens are saved.
                var loginToken = metadata["LoginToken"].ToString();
                var refreshToken = metadata["RefreshToken"].ToString();
                var userGuid = metadata["UserId"].ToString();  // UserId is already a GUID string in LicenseServer
                var username = metadata["Username"].ToString();
                var firstName = metadata["FirstName"].ToString();
                var lastName = metadata["LastName"].ToString();

                // Save tokens and user info to configuration
                var teamsLogin = TeamsOptionViewModel.Instance;

                // CRITICAL: Update ActivatedLicense.serverUserId FIRST
                // This ensures that subsequent OnLicenseServerResponseLogon calls
                // use the correct user ID for Teams tokens
                if (ActivatedLicense != null)
                {
                    // The old value is kept only for the log line.
                    var oldServerUserId = ActivatedLicense.serverUserId;
                    // The new GUID must be in place before OnLicenseServerResponseLogon runs,
                    // because that call reads it back from ActivatedLicense.
                    ActivatedLicense.serverUserId = userGuid;

                    // Log the update
                    elvezo.Helper.Utils.LogWrite(LogEventType.BLANK, 
                        $"[LicenseWindowViewModel_LicenseServer.cs][HandleTeamsLoginSuccess]: " +
                        $"Updated ActivatedLicense.serverUserId from {oldServerUserId} to {userGuid}");
                }

                // Save Teams tokens
                await elvezoOptions.Instance.OnLicenseServerResponseLogon(
                    ActivatedLicense?.serverUserId ?? "",  // Now uses the NEW guid, not old GUID from first login
                    username,
                    refreshToken);

                // Notify that user selection may have changed
                teamsLogin.NotifyUsersChanged();

                // Update TeamsOptionViewModel's currentUser and refresh UI
                teamsLogin.OnTeamsLoginSuccess(username, firstName, lastName, loginToken);

                // Update MainWindow footer with Teams user
                elvezo.ViewModels.MainWindowViewModel.Instance.LoginToTeamsUserName(username, firstName, lastName);

                // Show success message
                Utils.ShowMessage(LogEventType.MODIFY,
                    "Login Successful:",
                    $"Welcome, {username}!");
            }
            catch (System.Exception ex)
            {
                Utils.ShowMessage(LogEventType.ERROR, 
                    "Login Error", 
                    $"Failed to process login response: {ex.Message}");
            }
        }
    }

    #endregion
}
