/*
 * Backs a Teams options page as a single shared view model: it holds the login state for the
 * license server and gives admins commands to manage users, teams, team membership, team access to
 * shared databases, and offline settings. Each command checks the session and permission level,
 * may ask for input through dialogs, and then sends one message through the license window's TCP
 * client with the current session token; nothing here waits for a reply. Login and logout results
 * come back through the session manager's LoginSuccess and LogoutSuccess events, whose handlers
 * save or clear credentials and re-raise change notifications for the computed properties. This
 * class only clears Users, Teams, SharedDatabases and DatabaseTeams, so callers must fill them and
 * then call members such as NotifyUsersChanged, RestorePendingTeamSelection or
 * SetServerOfflineModeFromServer. Saved credentials are encrypted into the main options with a key
 * taken from the activated license.
 */
using Avalonia.Threading;
using elvezo.Helper;
using elvezo.License;
using elvezo.Model.Enums;
using elvezo.Model.Enum;
using elvezo.Model.Services;
using elvezo.Models;
using elvezo.Theme.UI.Controls;
using elvezo.Views.Dialogs;
using elvezo.ViewModels.Dialogs;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using elvezo.Tcp;
using System.Collections.ObjectModel;
using System.Windows.Input;
using FluentAvalonia.UI.Controls;
using Avalonia.Media;
using Avalonia.Layout;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;

namespace elvezo.ViewModels.Options
{
    /// <summary>
    /// Most state lives elsewhere: login status and permission level are read live from
    /// UserSessionManager, and license facts from LicenseWindowViewModel, so the getters below
    /// recompute on each read and only raise change notifications when a method here raises them by
    /// name.
    /// </summary>
    public class TeamsOptionViewModel : ReactiveObject
    {
        // Tab indices
        public const int TAB_LOGIN = 0;
        public const int TAB_USERS = 1;
        public const int TAB_TEAMS = 2;
        public const int TAB_SETTINGS = 3;

        private const int CONNECTION_ERROR_THROTTLE_SECONDS = 30;

        /// <summary>
        /// Backing field for Instance; it stays null until the first read of Instance.
        /// </summary>
        private static TeamsOptionViewModel _Inst = null;

        /// <summary>
        /// Created on first read and reused afterwards. The constructor is public, so other
        /// instances can still be built, and each one subscribes its own login and logout handlers
        /// in its constructor.
        /// </summary>
        public static TeamsOptionViewModel Instance
        {
            get
            {
                if (_Inst == null)
                {
                    _Inst = new TeamsOptionViewModel();
                }
                return _Inst;
            }
        }

        #region Login State

        /// <summary>
        /// Reads and writes the field on the shared main options object by reference, so a change
        /// here changes the stored options in memory at once; the setter does not call
        /// SaveMainOption.
        /// </summary>
        public string LSIPAddress
        {
            get { return elvezoOptions.Instance.MainOption.LSIPAddress; }
            // RaiseAndSetIfChanged takes the options field by ref, which needs
            // MainOption.LSIPAddress to be a field, not a property.
            set { this.RaiseAndSetIfChanged(ref elvezoOptions.Instance.MainOption.LSIPAddress, value); }
        }

        public int LSPort
        {
            get { return elvezoOptions.Instance.MainOption.LSPort; }
            // Same by-reference write into the main options as LSIPAddress, without saving them.
            set { this.RaiseAndSetIfChanged(ref elvezoOptions.Instance.MainOption.LSPort, value); }
        }

        /// <summary>
        /// Holds the username typed or restored for login; LoadSavedCredentials fills it from the
        /// decrypted stored value, and OnLoginSuccess overwrites it with the username from the
        /// login event.
        /// </summary>
        private string _LSUserName = "";
        public string LSUserName
        {
            get { return _LSUserName; }
            set { this.RaiseAndSetIfChanged(ref _LSUserName, value); }
        }

        /// <summary>
        /// Holds the plain password in memory; OnLoginSuccess encrypts this value into the options,
        /// and OnLogoutSuccess empties it while leaving LSUserName in place.
        /// </summary>
        private string _LSPassword = "";
        public string LSPassword
        {
            get { return _LSPassword; }
            set { this.RaiseAndSetIfChanged(ref _LSPassword, value); }
        }

        private bool _IsLoginButtonEnabled = true;
        public bool IsLoginButtonEnabled
        {
            get { return _IsLoginButtonEnabled; }
            set { this.RaiseAndSetIfChanged(ref _IsLoginButtonEnabled, value); }
        }

        /// <summary>
        /// These permission flags never raise change notifications themselves; OnLoginSuccess and
        /// OnLogoutSuccess raise them by name, so a new derived flag must be added to both lists or
        /// the view will show stale values.
        /// </summary>
        public bool IsAuthenticated => UserSessionManager.Instance.IsAuthenticated;
        public bool IsAdmin => UserSessionManager.Instance.CurrentPermissionLevel == PermissionLevel.Admin;
        public bool IsCurator => UserSessionManager.Instance.CurrentPermissionLevel == PermissionLevel.Curator;
        public bool IsEditor => UserSessionManager.Instance.CurrentPermissionLevel == PermissionLevel.Editor;
        public bool IsReader => UserSessionManager.Instance.CurrentPermissionLevel == PermissionLevel.Reader;
        /// <summary>
        /// Only Admin and Curator count; Editor and Reader give false.
        /// </summary>
        public bool IsCuratorOrHigher => IsAdmin || IsCurator;
        public bool IsAdminLoggedIn => IsAuthenticated && IsAdmin;

        public string CurrentUsername => UserSessionManager.Instance.CurrentUsername ?? "";

        /// <summary>
        /// Maps the session's permission level to a label, and returns an empty string when not
        /// logged in or when the level is none of the four listed.
        /// </summary>
        public string CurrentPermissionText
        {
            get
            {
                if (!IsAuthenticated)
                    return "";

                return UserSessionManager.Instance.CurrentPermissionLevel switch
                {
                    PermissionLevel.Reader => "Reader",
                    PermissionLevel.Editor => "Editor",
                    PermissionLevel.Curator => "Curator",
                    PermissionLevel.Admin => "Admin",
                    _ => ""
                };
            }
        }

        /// <summary>
        /// Builds, for example, "user1 (Editor)" for an Editor session; when the permission text is
        /// empty the brackets are still shown, as in "user1 ()".
        /// </summary>
        public string CurrentUserDisplay => IsAuthenticated ? CurrentUsername + " (" + CurrentPermissionText + ")" : "Not logged in";

        public string LoginButtonText => IsAuthenticated ? "Logout" : "Login";

        public bool ShowCurrentUserInfo => IsAuthenticated;

        public bool ShowAdminTabs => IsAdminLoggedIn;

        /// <summary>
        /// Joins the session's team names with ", ", so the teams Alpha and Beta show as "Alpha,
        /// Beta"; a null or empty list gives the "No team memberships" text.
        /// </summary>
        public string UserTeamsDisplay
        {
            get
            {
                if (!IsAuthenticated)
                    return "";

                var teams = UserSessionManager.Instance.UserTeams;
                if (teams == null || teams.Count == 0)
                    return "No team memberships";

                return string.Join(", ", teams);
            }
        }

        /// <summary>
        /// Builds one display item per team the current user belongs to, each with a color index,
        /// for the team badges; it is rebuilt on every read.
        /// </summary>
        public List<UserTeamDisplayItem> UserTeamsWithColors
        {
            get
            {
                var items = new List<UserTeamDisplayItem>();
                if (!IsAuthenticated)
                    return items;

                // Prefer the freshest team list from the users collection
                List<string> teamNames = null;
                // The matching row in Users is found by case-insensitive username comparison, and
                // its comma-joined Teams text is preferred over the session manager's list.
                if (Users != null && Users.Count > 0)
                {
                    var currentUser = Users.FirstOrDefault(u => u.Username.Equals(UserSessionManager.Instance.CurrentUsername, StringComparison.OrdinalIgnoreCase));
                    if (currentUser != null && !string.IsNullOrEmpty(currentUser.Teams))
                    {
                        // Splits only on comma plus space, so "Alpha, Beta" gives two names while
                        // "Alpha,Beta" stays as one name.
                        teamNames = currentUser.Teams.Split(new[] { ", " }, StringSplitOptions.RemoveEmptyEntries).ToList();
                    }
                }

                // Falls back to the session's team list when Users is empty, has no row for the
                // current user, or that row has no Teams text.
                if (teamNames == null || teamNames.Count == 0)
                {
                    teamNames = UserSessionManager.Instance.UserTeams;
                }

                if (teamNames == null || teamNames.Count == 0)
                    return items;

                foreach (var teamName in teamNames)
                {
                    // Team lookup here ignores case, while IsTeamInList, used for membership
                    // checks, compares names exactly.
                    var team = Teams?.FirstOrDefault(t => t.Name.Equals(teamName, StringComparison.OrdinalIgnoreCase));
                    // The color index is TeamId % 12 for a known team, so TeamId 14 gives 2 and
                    // TeamId 12 gives 0; a name with no matching team takes its position in the
                    // list instead, so the third name gets 2.
                    items.Add(new UserTeamDisplayItem
                    {
                        TeamName = teamName,
                        ColorIndex = team != null ? (int)(team.TeamId % 12) : items.Count
                    });
                }

                return items;
            }
        }

        /// <summary>
        /// Uses the same two sources in the same order as UserTeamsWithColors, so the two agree on
        /// whether any badge would be shown.
        /// </summary>
        public bool HasTeamMemberships
        {
            get
            {
                if (!IsAuthenticated)
                    return false;

                if (Users != null && Users.Count > 0)
                {
                    var currentUser = Users.FirstOrDefault(u => u.Username.Equals(UserSessionManager.Instance.CurrentUsername, StringComparison.OrdinalIgnoreCase));
                    if (currentUser != null && !string.IsNullOrEmpty(currentUser.Teams))
                        return true;
                }

                return UserSessionManager.Instance.UserTeams != null && UserSessionManager.Instance.UserTeams.Count > 0;
            }
        }

        private int _SelectedServerTabIndex;
        public int SelectedServerTabIndex
        {
            get { return _SelectedServerTabIndex; }
            set
            {
                // The old index is captured before the assignment so the side effects below run
                // only when the tab really changes, not when the same tab is assigned again.
                var previousIndex = _SelectedServerTabIndex;
                this.RaiseAndSetIfChanged(ref _SelectedServerTabIndex, value);

                // Entering the Teams tab recomputes IsMemberOfSelectedTeam for all users from the
                // current Users and SelectedTeam.
                if (value == TAB_TEAMS && previousIndex != TAB_TEAMS)
                {
                    UpdateUserTeamMembership();
                }

                // Entering the tab at index 4 asks the server for the shared databases and shows a
                // warning if not logged in.
                if (value == 4 && previousIndex != 4)
                {
                    RefreshSharedDatabases(true);
                }
            }
        }

        #endregion

        /// <summary>
        /// Every command is bound to its handler here; the handlers are async void, so the command
        /// completes as soon as the handler reaches its first await and any later result arrives
        /// through events or other callers.
        /// </summary>
        public TeamsOptionViewModel()
        {
            // Initialize commands
            UnlockTeamsCommand = ReactiveCommand.Create(OnUnlockTeams);
            LSLoginCommand = ReactiveCommand.Create(OnLSLogin);
            ChangeMyPasswordCommand = ReactiveCommand.Create(OnChangeMyPassword);
            RefreshUsersCommand = ReactiveCommand.Create(OnRefreshUsers);
            RefreshTeamsCommand = ReactiveCommand.Create(OnRefreshTeams);
            AddUserCommand = ReactiveCommand.Create(OnAddUser);
            EditUserCommand = ReactiveCommand.Create(OnEditUser);
            DeleteUserCommand = ReactiveCommand.Create(OnDeleteUser);
            ChangePasswordCommand = ReactiveCommand.Create(OnChangePassword);
            ManageUserTeamsCommand = ReactiveCommand.Create<UserDisplayModel>(OnManageUserTeams);
            AddTeamCommand = ReactiveCommand.Create(OnAddTeam);
            EditTeamCommand = ReactiveCommand.Create(OnEditTeam);
            DeleteTeamCommand = ReactiveCommand.Create(OnDeleteTeam);
            ManageMembersCommand = ReactiveCommand.Create(OnManageMembers);
            TogglePermissionsCommand = ReactiveCommand.Create(OnTogglePermissions);
            ToggleDisablePasswordChangingCommand = ReactiveCommand.Create(OnToggleDisablePasswordChanging);
            ToggleClientsOfflineCommand = ReactiveCommand.Create(OnToggleClientsOffline);
            ToggleServerOfflineModeCommand = ReactiveCommand.Create(OnToggleServerOfflineMode);
            RefreshSharedDatabasesCommand = ReactiveCommand.Create(OnRefreshSharedDatabases);
            AssignTeamToDatabaseCommand = ReactiveCommand.Create(OnAssignTeamToDatabase);
            RemoveTeamFromDatabaseCommand = ReactiveCommand.Create(OnRemoveTeamFromDatabase);
            UnregisterDatabaseCommand = ReactiveCommand.Create(OnUnregisterDatabase);

            // Subscribe to UserSessionManager events
            UserSessionManager.Instance.LoginSuccess -= OnLoginSuccess;
            UserSessionManager.Instance.LogoutSuccess -= OnLogoutSuccess;
            // These two handlers are what keep the view's login-dependent properties, saved
            // credentials and cleared lists in step with the session manager.
            UserSessionManager.Instance.LoginSuccess += OnLoginSuccess;
            UserSessionManager.Instance.LogoutSuccess += OnLogoutSuccess;

            // Load saved credentials
            LoadSavedCredentials();
        }

        /// <summary>
        /// Restores the encrypted username and password from the main options into LSUserName and
        /// LSPassword; an empty stored value leaves the matching property unchanged.
        /// </summary>
        private void LoadSavedCredentials()
        {
            try
            {
                var storedUsername = elvezoOptions.Instance.MainOption.LLSUserName;
                var storedPassword = elvezoOptions.Instance.MainOption.LLSPassword;
                // The key depends on whether a license is activated at the time of the call, so
                // values saved under one license's UserID only decrypt with that same key.
                var key = GetKey();
                Utils.DeepLogWrite($"LoadSavedCredentials: HasStoredUsername={!string.IsNullOrEmpty(storedUsername)}, HasStoredPassword={!string.IsNullOrEmpty(storedPassword)}");
                
                if (!string.IsNullOrEmpty(storedUsername))
                {
                    var decryptedUser = Encryption.DecryptWithoutPrefix(storedUsername, key);
                    Utils.DeepLogWrite($"LoadSavedCredentials: Decrypted username='{decryptedUser}' (length={decryptedUser?.Length ?? 0})");
                    LSUserName = decryptedUser;
                }
                
                if (!string.IsNullOrEmpty(storedPassword))
                {
                    // The password uses the key with the salt appended, which must match the key
                    // built in OnLoginSuccess when it is saved.
                    var decryptedPass = Encryption.DecryptWithoutPrefix(storedPassword, key + GetSalt());
                    Utils.DeepLogWrite($"LoadSavedCredentials: Decrypted password length={decryptedPass?.Length ?? 0}");
                    LSPassword = decryptedPass;
                }
            }
            catch (Exception ex)
            {
                // Any failure, such as a value that does not decrypt, is logged and leaves the
                // properties as they were; the remaining value is not loaded after the failing
                // one.
                Utils.LogWrite(LogEventType.Error, "Error loading saved credentials: " + ex.Message);
            }
        }

        /// <summary>
        /// Attempt to automatically log in with saved credentials.
        /// Should be called after connection to License Server is established.
        /// Only works when running with a LAN License and Teams Addon is enabled.
        /// </summary>
        public void TryAutoLogin()
        {
            // Check if running LAN License
            if (!IsLANLicense)
            {
                Utils.DeepLogWrite("TryAutoLogin: Skipped - not running with LAN license");
                return;
            }

            // Check if Teams Addon is enabled
            if (!TeamsAddonEnabled)
            {
                Utils.DeepLogWrite("TryAutoLogin: Skipped - Teams Addon not enabled");
                return;
            }

            // Check if already logged in
            if (UserSessionManager.Instance.IsAuthenticated)
            {
                Utils.DeepLogWrite("TryAutoLogin: Skipped - already authenticated");
                return;
            }

            // Ensure credentials are freshly loaded from storage (in case they weren't loaded yet)
            LoadSavedCredentials();

            // Check if we have saved credentials
            if (string.IsNullOrEmpty(LSUserName) || string.IsNullOrEmpty(LSPassword))
            {
                Utils.DeepLogWrite("TryAutoLogin: Skipped - no saved credentials");
                return;
            }

            // Reaching this point means a LAN license, the Teams addon enabled, no active session,
            // and a username and password both present after reloading them from the options.
            Utils.DeepLogWrite($"TryAutoLogin: Attempting auto-login for user: {LSUserName}");

            // Perform the login with IsAutoLogin flag set
            Task.Run(async () =>
            {
                // Small delay to ensure connection is fully ready
                await Task.Delay(500);
                // The task is started and not awaited, so this method returns at once; the login
                // result arrives later through the session manager's LoginSuccess event, and
                // isAutoLogin makes OnLoginSuccess write only to the deep log.
                await SendUserLoginRequest(LSUserName, LSPassword, isAutoLogin: true);
            });
        }

        /// <summary>
        /// Returns the activated license's UserID as the encryption key, or a fixed constant when
        /// no license is activated.
        /// </summary>
        private string GetKey()
        {
            // Use the license's user ID as the encryption key
            var key = "KEY_PLACEHOLDER";
            if (LicenseWindowViewModel.Instance.ActivatedLicense != null)
            {
                key = LicenseWindowViewModel.Instance.ActivatedLicense.GetLicense().UserID;
            }
            return key;
        }

        /// <summary>
        /// Returns a fixed string that is appended to the key for password encryption and
        /// decryption.
        /// </summary>
        private string GetSalt()
        {
            return "SALT_PLACEHOLDER";
        }

        /// <summary>
        /// A single button both logs in and out: with a session it sends logout, ends the local
        /// session and wipes saved credentials; without one it checks that both fields are filled
        /// and sends a login request.
        /// </summary>
        private async void OnLSLogin()
        {
            if (IsAuthenticated)
            {
                // Logout
                await SendUserLogoutRequest();
                // The logout message reads the session manager's current token, so it is sent
                // before Logout is called on that manager.
                UserSessionManager.Instance.Logout();
                
                // Clear saved credentials on logout
                elvezoOptions.Instance.MainOption.LLSUserName = string.Empty;
                elvezoOptions.Instance.MainOption.LLSPassword = string.Empty;
                // Clearing the stored values and saving them stops TryAutoLogin from finding
                // credentials on the next start.
                elvezoOptions.Instance.SaveMainOption();
                Utils.DeepLogWrite("Cleared saved login credentials");
            }
            else
            {
                // Validate LS Credentials
                if (string.IsNullOrEmpty(LSUserName) || string.IsNullOrEmpty(LSPassword))
                {
                    Utils.ShowMessage(LogEventType.Warning, "Login Failed", "Username and password are required.");
                    return;
                }
                // Only sends the request; saving credentials and updating the view happen in
                // OnLoginSuccess when the session manager raises LoginSuccess.
                await SendUserLoginRequest(LSUserName, LSPassword);
            }
        }

        /// <summary>
        /// Unlike the other request senders, this one first asks the license window to connect, so
        /// a login can start the connection to the license server.
        /// </summary>
        private async Task SendUserLoginRequest(string username, string password, bool isAutoLogin = false)
        {
            Utils.DeepLogWrite("SendUserLoginRequest: Checking connection to LLS");
            
            // Actively try to connect first
            if (!LicenseWindowViewModel.Instance.TryConnectToLLS())
            {
                Utils.LogWrite(LogEventType.Warning, "SendUserLoginRequest: Failed to connect to License Server");
                ShowConnectionError("Connection Error", "Could not connect to License Server. Please check that the License Server is running and the IP address is correct.");
                return;
            }

            // The client is checked again after connecting, because TryConnectToLLS reporting
            // success is not taken as proof that a client object exists and is connected.
            var client = GetLSClient();
            if (client == null || !client.Connected)
            {
                ShowConnectionError("Connection Error", "Not connected to License Server");
                return;
            }

            try
            {
                // The login carries the MAC and local IP address along with the credentials, and
                // the auto-login flag is passed through unchanged.
                await client.SendAsync(MESSAGE_TYPE.REQUEST_USER_LOGIN.ToString(), new Dictionary<string, object>
                {
                    { "Username", username },
                    { "Password", password },
                    { "MACAddress", Utils.GetMACAddress() },
                    { "IPAddress", Utils.GetLocalIPAddress() },
                    { "IsAutoLogin", isAutoLogin }
                });

                Utils.DeepLogWrite($"Sent REQUEST_USER_LOGIN for {username} (AutoLogin: {isAutoLogin})");
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "Error sending login request: " + ex.Message);
                Utils.ShowMessage(LogEventType.Error, "Login Failed", "Failed to send login request: " + ex.Message);
            }
        }

        /// <summary>
        /// Sends the logout only when a client is connected and a token exists; otherwise it does
        /// nothing and shows no message, so a logout always proceeds locally.
        /// </summary>
        private async Task SendUserLogoutRequest()
        {
            var client = GetLSClient();
            if (client == null || !client.Connected)
                return;

            try
            {
                var token = UserSessionManager.Instance.SessionToken;
                if (!string.IsNullOrEmpty(token))
                {
                    await client.SendAsync(MESSAGE_TYPE.REQUEST_USER_LOGOUT.ToString(), new Dictionary<string, object>
                    {
                        { "SessionToken", token }
                    });
                    Utils.DeepLogWrite("Sent REQUEST_USER_LOGOUT");
                }
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "Error sending logout request: " + ex.Message);
            }
        }

        /// <summary>
        /// Every request in this class goes through the license window's single client, so there is
        /// one connection shared with the license code.
        /// </summary>
        private BHTcpClient GetLSClient()
        {
            // Access the LicenseWindowViewModel's LSClient
            return LicenseWindowViewModel.Instance.GetLSClient();
        }

        /// <summary>
        /// Shows a connection error popup, throttled to once per 30 seconds to prevent spamming
        /// </summary>
        private static DateTime _lastConnectionErrorShown = DateTime.MinValue;
        /// <summary>
        /// The timestamp and lock are static, so the 30-second limit applies across all instances
        /// and threads, including the background task used by auto-login.
        /// </summary>
        private static readonly object _connectionErrorLock = new object();

        /// <summary>
        /// Shows a warning only if at least 30 seconds have passed since the last one shown; the
        /// first call always shows because the timestamp starts at DateTime.MinValue.
        /// </summary>
        private void ShowConnectionError(string title = "Connection Error", string message = "Not connected to License Server")
        {
            lock (_connectionErrorLock)
            {
                var now = DateTime.Now;
                // With failures at 0 s, 10 s and 31 s, only the ones at 0 s and 31 s show a
                // message; the 10 s one is dropped without logging.
                if ((now - _lastConnectionErrorShown).TotalSeconds >= 30)
                {
                    _lastConnectionErrorShown = now;
                    Utils.ShowMessage(LogEventType.Warning, title, message);
                }
            }
        }

        /// <summary>
        /// Asks for the current password, the new one and a confirmation in turn; cancelling or
        /// blank input at either of the first two prompts stops silently.
        /// </summary>
        private async void OnChangeMyPassword()
        {
            if (!IsAuthenticated)
            {
                Utils.ShowMessage(LogEventType.Warning, "Not Logged In", "You must be logged in to change your password.");
                return;
            }

            Utils.DeepLogWrite("Change My Password clicked");

            var currentPassword = await Utils.ShowInputDialog("Change Password", "Enter your current password:");
            if (string.IsNullOrWhiteSpace(currentPassword)) return;

            var newPassword = await Utils.ShowInputDialog("Change Password", "Enter new password:");
            if (string.IsNullOrWhiteSpace(newPassword)) return;

            var confirmPassword = await Utils.ShowInputDialog("Change Password", "Confirm new password:");
            // A cancelled confirmation returns null, which never equals the non-empty new
            // password, so it is reported as a mismatch rather than a cancel.
            if (newPassword != confirmPassword)
            {
                Utils.ShowMessage(LogEventType.Warning, "Password Mismatch", "Passwords do not match. Please try again.");
                return;
            }

            await SendChangeMyPasswordRequest(currentPassword, newPassword);
        }

        /// <summary>
        /// The server checks the current password; the reply is not awaited here, so success or
        /// rejection is reported elsewhere.
        /// </summary>
        private async Task SendChangeMyPasswordRequest(string currentPassword, string newPassword)
        {
            var client = GetLSClient();
            if (client == null || !client.Connected)
            {
                ShowConnectionError("Connection Error", "Not connected to License Server");
                return;
            }

            try
            {
                var token = UserSessionManager.Instance.SessionToken;
                await client.SendAsync(MESSAGE_TYPE.REQUEST_CHANGE_MY_PASSWORD.ToString(), new Dictionary<string, object>
                {
                    { "SessionToken", token },
                    { "CurrentPassword", currentPassword },
                    { "NewPassword", newPassword }
                });

                Utils.DeepLogWrite("Sent REQUEST_CHANGE_MY_PASSWORD");
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "Error changing password: " + ex.Message);
                Utils.ShowMessage(LogEventType.Error, "Change Password Failed", "Failed to change password: " + ex.Message);
            }
        }

        #region User Management Commands

        /// <summary>
        /// Collects username, password, optional email and permission level through four prompts,
        /// stopping at the first cancel or invalid value, then sends one create request.
        /// </summary>
        private async void OnAddUser()
        {
            if (!IsAuthenticated || !IsAdmin)
            {
                Utils.ShowMessage(LogEventType.Warning, "Permission Denied:", "Only administrators can add users.");
                return;
            }

            Utils.DeepLogWrite("Add User clicked");

            var username = await Utils.ShowInputDialog("Create New User:", "Enter username:");
            if (string.IsNullOrWhiteSpace(username)) return;

            var password = await Utils.ShowInputDialog("Create New User:", $"Enter password for '{username}':");
            if (string.IsNullOrWhiteSpace(password))
            {
                Utils.ShowMessage(LogEventType.Warning, "Password Required", "Password is required.");
                return;
            }

            var email = await Utils.ShowInputDialog("Create New User:", $"Enter email for '{username}': (Optional)");
            // Only a cancel (null) stops here; an empty email is accepted and sent as empty.
            if (email == null) return; // User cancelled

            // Validate email format (basic validation - must contain @)
            if (!IsValidEmailOrEmpty(email))
            {
                Utils.ShowMessage(LogEventType.Warning, "Invalid Email:", "Email must contain '@' symbol.");
                return;
            }

            var permissionStr = await Utils.ShowInputDialog("Create New User",
                "Enter permission level:\n0 = Reader (read-only)\n1 = Editor (can edit metadata/groups)\n2 = Curator (can add/remove files)\n3 = Admin (full access)",
                inputValue: "1");

            int permission;
            // Accepts exactly 0 to 3; for example "4", "-1" or "two" are rejected, and the prompt
            // is prefilled with "1" so Enter gives Editor.
            if (!int.TryParse(permissionStr, out permission) || permission < 0 || permission > 3)
            {
                Utils.ShowMessage(LogEventType.Warning, "Invalid Input", "Permission level must be 0, 1, 2, or 3.");
                return;
            }

            Utils.DeepLogWrite("Creating user: " + username);
            await SendUserCreateRequest(username, email, password, permission);
        }

        /// <summary>
        /// Edits username and email of SelectedUser in two prompts, then sends an update that keeps
        /// the user's current permission level.
        /// </summary>
        private async void OnEditUser()
        {
            if (SelectedUser == null)
            {
                Utils.ShowMessage(LogEventType.Warning, "No Selection", "Please select a user to edit.");
                return;
            }

            if (!IsAuthenticated || !IsAdmin)
            {
                Utils.ShowMessage(LogEventType.Warning, "Permission Denied:", "Only administrators can edit users.");
                return;
            }

            Utils.DeepLogWrite("Edit User clicked: " + SelectedUser.Username);

            // Get new username
            var newUsername = await Utils.ShowInputDialog("Edit User", "Username:", inputValue: SelectedUser.Username);
            // Only a cancel stops here; a blank username is not rejected before sending.
            if (newUsername == null) return;

            // Get new email - prefill with existing email if available
            var newEmail = await Utils.ShowInputDialog("Edit User", $"Email for '{newUsername}' (Optional):", inputValue: SelectedUser.Email);
            if (newEmail == null) return; // User cancelled

            if (!IsValidEmailOrEmpty(newEmail))
            {
                Utils.ShowMessage(LogEventType.Warning, "Invalid Email:", "Email must contain '@' symbol.");
                return;
            }

            // Get permission level
            var currentPermissionValue = SelectedUser.Permission switch
            {
                "Reader" => 0,
                "Editor" => 1,
                "Curator" => 2,
                "Admin" => 3,
                _ => 1
            };

            // The level is mapped back from the display text, so "Curator" is sent as 2 unchanged;
            // any text outside the four names is sent as 1.
            int newPermission = currentPermissionValue;

            await SendUserUpdateRequest(SelectedUser.UserId, newUsername, newEmail, newPermission);
        }

        /// <summary>
        /// Edits only the username; the email and the level mapped from the display text are
        /// resent, because the update request always carries all three fields.
        /// </summary>
        public async void EditUserUsername()
        {
            if (SelectedUser == null)
                return;

            if (!IsAuthenticated || !IsAdmin)
            {
                Utils.ShowMessage(LogEventType.Warning, "Permission Denied:", "Only administrators can edit users.");
                return;
            }

            Utils.DeepLogWrite("Edit Username clicked: " + SelectedUser.Username);

            // Get new username
            var newUsername = await Utils.ShowInputDialog("Edit Username:", "", inputValue: SelectedUser.Username);
            if (newUsername == null)
                return;

            // An unchanged username sends nothing; the comparison is exact, so a change in letter
            // case alone is sent.
            if (newUsername == SelectedUser.Username)
                return;

            var newPermission = SelectedUser.Permission switch
            {
                "Reader" => 0,
                "Editor" => 1,
                "Curator" => 2,
                "Admin" => 3,
                _ => 1
            };

            // Preserve all current values except username
            await SendUserUpdateRequest(SelectedUser.UserId, newUsername, SelectedUser.Email, newPermission);
        }

        /// <summary>
        /// Edits only the email, resending the current username and level; an unchanged value sends
        /// nothing, and a new value must pass IsValidEmailOrEmpty.
        /// </summary>
        public async void EditUserEmail()
        {
            if (SelectedUser == null)
                return;

            if (!IsAuthenticated || !IsAdmin)
            {
                Utils.ShowMessage(LogEventType.Warning, "Permission Denied:", "Only administrators can edit users.");
                return;
            }

            Utils.DeepLogWrite("Edit Email clicked for: " + SelectedUser.Username);

            // Prefill with existing email if available
            var currentEmail = SelectedUser.Email;
            var newEmail = await Utils.ShowInputDialog("Edit Email:", $"Change email for '{SelectedUser.Username}'", inputValue: currentEmail);
            if (newEmail == null)
                return; // User cancelled

            if (newEmail == SelectedUser.Email)
                return; // No change

            if (!IsValidEmailOrEmpty(newEmail))
            {
                Utils.ShowMessage(LogEventType.Warning, "Invalid Emai:l", "Email must contain '@' symbol.");
                return;
            }

            var newPermission = SelectedUser.Permission switch
            {
                "Reader" => 0,
                "Editor" => 1,
                "Curator" => 2,
                "Admin" => 3,
                _ => 1
            };

            // Preserve all current values except email
            await SendUserUpdateRequest(SelectedUser.UserId, SelectedUser.Username, newEmail, newPermission);
        }

        /// <summary>
        /// Accepts null, empty, and any string containing '@'. For example, "@" passes, while "a"
        /// and "ab" fail. Nothing beyond the presence of '@' is checked.
        /// </summary>
        private bool IsValidEmailOrEmpty(string email)
        {
            if (string.IsNullOrEmpty(email))
                return true; // Empty email is valid

            // Basic check - must contain @
            if (!email.Contains('@'))
                return false;

            return true;
        }

        /// <summary>
        /// Public entry for changing one user's level, for example from a per-row control; the user
        /// must already be in Users, otherwise nothing is sent.
        /// </summary>
        public async void UpdateUserPermission(long userId, int newPermissionLevel)
        {
            if (!IsAuthenticated || !IsAdmin)
            {
                Utils.ShowMessage(LogEventType.Warning, "Permission Denied:", "Only administrators can change user permissions.");
                return;
            }

            // Find the user to get username and email for the update request
            var user = Users.FirstOrDefault(u => u.UserId == userId);
            if (user == null)
                return;

            // Prevent self-demotion
            if (userId == UserSessionManager.Instance.CurrentUserId && newPermissionLevel < 3)
            {
                // Levels below 3 (Reader, Editor, Curator) are refused for the signed-in account,
                // so only 3 passes this check. The list is then reloaded from the server so the
                // edited control shows the stored level again.
                Utils.ShowMessage(LogEventType.Warning, "Cannot Demote Self", "You cannot change your own permission level. Have another administrator change it if needed.");
                // Refresh the view to restore the correct value
                await Task.Delay(100);
                OnRefreshUsers();
                return;
            }

            // SendUserUpdateRequest catches its own send errors, so this catch only sees failures
            // before the send, such as an exception while building the request.
            try
            {
                // Send update request to LLS
                await SendUserUpdateRequest(userId, user.Username, user.Email, newPermissionLevel);
                Utils.DeepLogWrite($"Updated permission for user {user.Username} to level {newPermissionLevel}");
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "Error updating user permission: " + ex.Message);
            }
        }

        /// <summary>
        /// Does not change any membership; it only points the admin to the Teams tab, after the
        /// permission check and a null check on the row's user.
        /// </summary>
        private void OnManageUserTeams(UserDisplayModel user)
        {
            if (!IsAuthenticated || !IsAdmin)
            {
                Utils.ShowMessage(LogEventType.Warning, "Permission Denied:", "Only administrators can manage user teams.");
                return;
            }

            if (user == null) return;

            Utils.ShowMessage(LogEventType.Info, "Manage Teams", $"To manage teams for user '{user.Username}', please go to the Teams tab and use the 'Manage Members' button.");
            Utils.DeepLogWrite($"User clicked to manage teams for user {user.Username}");
        }

        /// <summary>
        /// Deletes every user in SelectedUsers when that list has entries, otherwise just
        /// SelectedUser; the list is copied first so later selection changes do not alter what is
        /// deleted.
        /// </summary>
        private async void OnDeleteUser()
        {
            var usersToDelete = (SelectedUsers != null && SelectedUsers.Count > 0)
                ? SelectedUsers.ToList()
                : SelectedUser != null ? new List<UserDisplayModel> { SelectedUser } : new List<UserDisplayModel>();

            if (usersToDelete.Count == 0)
            {
                Utils.ShowMessage(LogEventType.Warning, "No Selection", "Please select at least one user to delete.");
                return;
            }

            if (!IsAuthenticated || !IsAdmin)
            {
                Utils.ShowMessage(LogEventType.Warning, "Permission Denied:", "Only administrators can delete users.");
                return;
            }

            string message;
            if (usersToDelete.Count == 1)
            {
                message = $"Are you sure you want to delete user '{usersToDelete[0].Username}'?\n\nThis action cannot be undone.";
            }
            else
            {
                // Builds a bulleted list, so users a and b give the lines "• a" and "• b" under
                // the question.
                var names = string.Join("\n• ", usersToDelete.Select(u => u.Username));
                message = $"Are you sure you want to delete {usersToDelete.Count} users?\n\n• {names}\n\nThis action cannot be undone.";
            }

            // The default button is Cancel, so confirming needs an explicit click on Delete.
            var dialog = new BHContentDialog
            {
                Title = usersToDelete.Count == 1 ? "Delete User" : $"Delete {usersToDelete.Count} Users",
                Content = message,
                PrimaryButtonText = "Delete",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Close
            };

            var result = await dialog.ShowAsync();
            if (result != ContentDialogResult.Primary)
                return;

            // Deletes are sent one at a time in selection order, each awaited before the next; a
            // failed send shows its own error and the loop goes on with the rest.
            foreach (var user in usersToDelete)
            {
                Utils.DeepLogWrite($"Deleting user: {user.Username} (ID: {user.UserId})");
                await SendUserDeleteRequest(user.UserId);
            }
        }

        /// <summary>
        /// Sets a new password for SelectedUser after two matching prompts; unlike
        /// OnChangeMyPassword, no current password is asked for.
        /// </summary>
        private async void OnChangePassword()
        {
            if (SelectedUser == null)
            {
                Utils.ShowMessage(LogEventType.Warning, "No Selection", "Please select a user to change password.");
                return;
            }

            if (!IsAuthenticated || !IsAdmin)
            {
                Utils.ShowMessage(LogEventType.Warning, "Permission Denied:", "Only administrators can change user passwords.");
                return;
            }

            Utils.DeepLogWrite("Change Password clicked: " + SelectedUser.Username);

            var newPassword = await Utils.ShowInputDialog("Change Password", $"Enter new password for '{SelectedUser.Username}':");
            if (string.IsNullOrWhiteSpace(newPassword)) return;

            var confirmPassword = await Utils.ShowInputDialog("Change Password", "Confirm new password:");
            if (newPassword != confirmPassword)
            {
                Utils.ShowMessage(LogEventType.Warning, "Password Mismatch", "Passwords do not match. Please try again.");
                return;
            }

            await SendChangePasswordRequest(SelectedUser.UserId, newPassword);
        }

        /// <summary>
        /// Admin only; it sends the list request and returns, and a refused or disconnected state
        /// is only written to the deep log or the throttled warning.
        /// </summary>
        private async void OnRefreshUsers()
        {
            if (!IsAuthenticated || !IsAdmin)
            {
                Utils.DeepLogWrite("Refresh Users: Not authenticated or not admin");
                return;
            }

            Utils.DeepLogWrite("Refreshing user list from LLS");
            await SendUserListRequest();
        }

        /// <summary>
        /// Public wrapper so other classes can trigger the same admin-only refresh.
        /// </summary>
        public void RefreshUsers()
        {
            OnRefreshUsers();
        }

        #endregion

        #region Team Management Commands

        /// <summary>
        /// A blank or cancelled name sends nothing; the new team is created with default permission
        /// level 1.
        /// </summary>
        private async void OnAddTeam()
        {
            if (!IsAuthenticated || !IsAdmin)
            {
                Utils.ShowMessage(LogEventType.Warning, "Permission Denied!", "Only admins can add teams.");
                return;
            }

            Utils.DeepLogWrite("Create Team Clicked...");

            var teamName = await Utils.ShowInputDialog("Create Team:", "");
            if (string.IsNullOrWhiteSpace(teamName)) return;

            Utils.DeepLogWrite("Creating Team: " + teamName);
            await SendTeamCreateRequest(teamName);
        }

        /// <summary>
        /// Renames SelectedTeam; a blank or cancelled name sends nothing, and an unchanged name is
        /// still sent.
        /// </summary>
        private async void OnEditTeam()
        {
            if (SelectedTeam == null)
            {
                Utils.ShowMessage(LogEventType.Warning, "No Selection", "Please select a team to edit.");
                return;
            }

            if (!IsAuthenticated || !IsAdmin)
            {
                Utils.ShowMessage(LogEventType.Warning, "Permission Denied!", "Only administrators can edit teams.");
                return;
            }

            Utils.DeepLogWrite("Edit Team clicked: " + SelectedTeam.Name);

            var newName = await Utils.ShowInputDialog("Rename Team:", "", inputValue: SelectedTeam.Name);
            if (string.IsNullOrWhiteSpace(newName)) return;

            await SendTeamUpdateRequest(SelectedTeam.TeamId, newName);
        }

        /// <summary>
        /// Asks for confirmation with Cancel as the default button before sending the delete for
        /// SelectedTeam.
        /// </summary>
        private async void OnDeleteTeam()
        {
            if (SelectedTeam == null)
            {
                Utils.ShowMessage(LogEventType.Warning, "No Selection", "Please select a team to delete.");
                return;
            }

            if (!IsAuthenticated || !IsAdmin)
            {
                Utils.ShowMessage(LogEventType.Warning, "Permission Denied:", "Only administrators can delete teams.");
                return;
            }

            var dialog = new BHContentDialog
            {
                Title = "Delete Team:",
                Content = $"Are you sure you want to delete '{SelectedTeam.Name}'? \r\n\r\nThis action cannot be undone.",
                PrimaryButtonText = "Delete",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Close
            };

            var result = await dialog.ShowAsync();
            if (result != ContentDialogResult.Primary)
                return;

            // SelectedTeam is read again after the dialog, so the ID sent is whatever team is
            // selected when the user confirms.
            Utils.DeepLogWrite($"Deleting team: {SelectedTeam.Name} (ID: {SelectedTeam.TeamId})");
            await SendTeamDeleteRequest(SelectedTeam.TeamId);
        }

        /// <summary>
        /// Selection and admin checks run before the member dialog opens, so the dialog always
        /// starts with a team.
        /// </summary>
        private async void OnManageMembers()
        {
            if (SelectedTeam == null)
            {
                Utils.ShowMessage(LogEventType.Warning, "No Selection", "Please select a team to manage members.");
                return;
            }

            if (!IsAuthenticated || !IsAdmin)
            {
                Utils.ShowMessage(LogEventType.Warning, "Permission Denied:", "Only administrators can manage team members.");
                return;
            }

            Utils.DeepLogWrite("Manage Members clicked: " + SelectedTeam.Name);

            // Show team member management dialog
            await ShowTeamMemberManagementDialog();
        }

        /// <summary>
        /// Current members are found by matching the team name exactly against the entries of each
        /// user's comma-joined Teams text. UpdateUserTeamMembership uses the same test.
        /// </summary>
        private async Task ShowTeamMemberManagementDialog()
        {
            // Builds the member list from Users, opens the member dialog, sends one add or remove
            // request per change made in it, and then reloads the user list once it closes.
            try
            {
                // Get current team members
                var currentTeamMembers = Users.Where(u => IsTeamInList(u.Teams, SelectedTeam.Name)).ToList();

                // Create ViewModel for team member management
                var dialogViewModel = new TeamMemberManagementViewModel();
                // The dialog gets copies of the lists, so changes inside it do not alter Users;
                // the current members come from the exact team-name match.
                dialogViewModel.Initialize(
                    teamName: SelectedTeam.Name,
                    allUsers: Users.ToList(),
                    currentMembers: currentTeamMembers
                );

                // Handle dialog events
                dialogViewModel.UserAddedToTeam += async (sender, e) =>
                {
                    // The handler reads SelectedTeam when the event fires, not when the dialog
                    // opened, so it depends on the selection staying on the same team while the
                    // dialog is open.
                    await SendAddUserToTeamRequest(e.User.UserId, SelectedTeam.TeamId);
                };

                dialogViewModel.UserRemovedFromTeam += async (sender, e) =>
                {
                    await SendRemoveUserFromTeamRequest(e.User.UserId, SelectedTeam.TeamId);
                };

                // Create dialog using ContentDialog with ViewModel as DataContext
                var dialog = new BHContentDialog
                {
                    Title = "",
                    Content = new TeamMemberManagementDialog
                    {
                        DataContext = dialogViewModel
                    },
                    CloseButtonText = "",
                    DefaultButton = ContentDialogButton.None,
                    MaxWidth = 1000,
                    MaxHeight = 700
                };

                // Subscribe to CloseRequested event to close dialog from within
                bool dialogClosed = false;
                // The flag makes only the first close request hide the dialog; Hide is posted to
                // the UI thread so a request raised from another thread still closes it.
                dialogViewModel.CloseRequested += (sender, e) =>
                {
                    if (!dialogClosed)
                    {
                        dialogClosed = true;
                        Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            dialog.Hide();
                        });
                    }
                };

                // Show dialog (buttons will be none since we're handling them in the view)
                var result = await dialog.ShowAsync();

                // Refresh users list to show updated team memberships
                OnRefreshUsers();
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, $"Error showing team member management dialog: {ex.Message}");
                Utils.ShowMessage(LogEventType.Error, "Error", $"Failed to show team member dialog: {ex.Message}");
            }
        }

        /// <summary>
        /// Lets the admin pick a user by list number or by username and sends an add request for
        /// SelectedTeam.
        /// </summary>
        private async Task ShowAddUserToTeamDialog()
        {
            if (Users == null || Users.Count == 0)
            {
                Utils.ShowMessage(LogEventType.Warning, "No Users", "No users available to add.");
                return;
            }

            var userList = string.Join("\n", Users.Select((u, index) => $"{index + 1}. {u.Username} ({u.Permission})"));
            var message = $"Team: {SelectedTeam.Name}\n\nAvailable users:\n{userList}\n\nEnter user number or username:";

            var input = await Utils.ShowInputDialog("Add User to Team", message);
            if (string.IsNullOrWhiteSpace(input)) return;

            // Parse input - could be a number or username
            UserDisplayModel selectedUser = null;
            // Numbers are 1-based: "2" picks Users[1]; a number outside 1 to Count, such as "7"
            // with five users, is tried as a username instead.
            if (int.TryParse(input, out int userNumber) && userNumber >= 1 && userNumber <= Users.Count)
            {
                selectedUser = Users[userNumber - 1];
            }
            else
            {
                // Try to find by username
                selectedUser = Users.FirstOrDefault(u => u.Username.Equals(input, StringComparison.OrdinalIgnoreCase));
            }

            if (selectedUser != null)
            {
                await SendAddUserToTeamRequest(selectedUser.UserId, SelectedTeam.TeamId);
            }
            else
            {
                Utils.ShowMessage(LogEventType.Warning, "Invalid Selection", $"Could not find user '{input}'.");
            }
        }

        /// <summary>
        /// Same choice by number or name as adding, but limited to the current members of
        /// SelectedTeam, so the numbers refer to the member list, not to Users.
        /// </summary>
        private async Task ShowRemoveUserFromTeamDialog()
        {
            try
            {
                // Get current team members
                var teamMembers = Users.Where(u => IsTeamInList(u.Teams, SelectedTeam.Name)).ToList();

                if (teamMembers.Count == 0)
                {
                    Utils.ShowMessage(LogEventType.Info, "No Members", $"Team '{SelectedTeam.Name}' has no members.");
                    return;
                }

                var userList = string.Join("\n", teamMembers.Select((u, index) => $"{index + 1}. {u.Username} ({u.Permission})"));
                var message = $"Team: {SelectedTeam.Name}\n\nCurrent members:\n{userList}\n\nEnter user number or username to remove:";

                var input = await Utils.ShowInputDialog("Remove User from Team", message);
                if (string.IsNullOrWhiteSpace(input)) return;

                // Parse input - could be a number or username
                UserDisplayModel selectedUser = null;
                // With members a and b, "2" removes b; a name is only matched among the members,
                // so a user outside the team is reported as not found.
                if (int.TryParse(input, out int userNumber) && userNumber >= 1 && userNumber <= teamMembers.Count)
                {
                    selectedUser = teamMembers[userNumber - 1];
                }
                else
                {
                    // Try to find by username among team members
                    selectedUser = teamMembers.FirstOrDefault(u => u.Username.Equals(input, StringComparison.OrdinalIgnoreCase));
                }

                if (selectedUser != null)
                {
                    await SendRemoveUserFromTeamRequest(selectedUser.UserId, SelectedTeam.TeamId);
                }
                else
                {
                    Utils.ShowMessage(LogEventType.Warning, "Invalid Selection", $"Could not find member '{input}'.");
                }
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, $"Error showing remove user dialog: {ex.Message}");
                Utils.ShowMessage(LogEventType.Error, "Error", $"Failed to load team members: {ex.Message}");
            }
        }

        /// <summary>
        /// Same admin-only pattern as OnRefreshUsers, for the team list.
        /// </summary>
        private async void OnRefreshTeams()
        {
            if (!IsAuthenticated || !IsAdmin)
            {
                Utils.DeepLogWrite("Refresh Teams: Not authenticated or not admin");
                return;
            }

            Utils.DeepLogWrite("Refreshing team list from LLS");
            await SendTeamListRequest();
        }

        /// <summary>
        /// Public wrapper so other classes can trigger the admin-only team refresh.
        /// </summary>
        public void RefreshTeams()
        {
            OnRefreshTeams();
        }

        // Track team ID to restore after refresh (for re-login scenarios)
        public long? PendingSelectedTeamId { get; set; }

        /// <summary>
        /// Refreshes users and teams, preserving the currently selected team
        /// </summary>
        public void RefreshUsersAndTeamsPreservingSelection()
        {
            // Save current selection
            PendingSelectedTeamId = SelectedTeam?.TeamId;
            // The ID is kept rather than the team object, because the refresh replaces the team
            // objects and the old one would no longer be in Teams.
            Utils.DeepLogWrite($"RefreshUsersAndTeamsPreservingSelection: Saving TeamId={PendingSelectedTeamId}");

            // Trigger refreshes
            RefreshUsers();
            RefreshTeams();
        }

        /// <summary>
        /// Restores the pending team selection after teams list is updated
        /// </summary>
        public void RestorePendingTeamSelection()
        {
            // Call after Teams has been refilled; a team with the saved ID is selected again,
            // which also recomputes member flags through the SelectedTeam setter.
            if (PendingSelectedTeamId.HasValue)
            {
                var teamToSelect = Teams.FirstOrDefault(t => t.TeamId == PendingSelectedTeamId.Value);
                if (teamToSelect != null)
                {
                    SelectedTeam = teamToSelect;
                    Utils.DeepLogWrite($"RestorePendingTeamSelection: Restored selection to {teamToSelect.Name}");
                }
                // The saved ID is cleared even when no team matches, so a later refresh does not
                // restore an old selection.
                PendingSelectedTeamId = null;
            }
        }

        /// <summary>
        /// Sets IsMemberOfSelectedTeam on every user, false for all when no team is selected.
        /// Membership is an exact match of the team name against the entries of the joined Teams
        /// text.
        /// </summary>
        public void UpdateUserTeamMembership()
        {
            // Reset all users
            if (SelectedTeam == null)
            {
                // With no team selected, every user's flag is reset to false so no row shows as a
                // member.
                foreach (var user in Users)
                {
                    user.IsMemberOfSelectedTeam = false;
                }
                return;
            }

            // Update all users based on their team membership
            foreach (var user in Users)
            {
                // Runs for every user on each selection change, so its cost grows with the number
                // of users times the length of their team lists.
                user.IsMemberOfSelectedTeam = IsTeamInList(user.Teams, SelectedTeam.Name);
            }
        }

        /// <summary>
        /// Matches whole names case-sensitively: with "Alpha, Beta", "Beta" is found, while "beta"
        /// and "Alph" are not.
        /// </summary>
        private static bool IsTeamInList(string teams, string teamName)
        {
            return teams != null && teams.Split(new[] { ", " }, StringSplitOptions.RemoveEmptyEntries).Contains(teamName);
        }

        /// <summary>
        /// Adds or removes one user from SelectedTeam depending on the user's
        /// IsMemberOfSelectedTeam flag as read at entry, so that flag must still hold the state
        /// before the toggle.
        /// </summary>
        public async void ToggleUserTeamMembership(UserDisplayModel user)
        {
            if (user == null || SelectedTeam == null)
                return;

            if (!IsAuthenticated || !IsAdmin)
            {
                Utils.ShowMessage(LogEventType.Warning, "Permission Denied:", "Only administrators can manage team members.");
                return;
            }

            // Save values - the checkbox binding may reset SelectedTeam if user list changes
            var savedTeam = SelectedTeam;
            // Team and ID are copied before awaiting, so the request and log still use this team
            // if the selection changes during the send.
            var savedTeamId = SelectedTeam.TeamId;

            try
            {
                // True means the user is currently a member and is removed; false means the user
                // is added.
                if (user.IsMemberOfSelectedTeam)
                {
                    // Remove from team
                    await SendRemoveUserFromTeamRequest(user.UserId, savedTeamId);
                    Utils.DeepLogWrite($"Toggled: Removed {user.Username} from {savedTeam.Name}");
                }
                else
                {
                    // Add to team
                    await SendAddUserToTeamRequest(user.UserId, savedTeamId);
                    Utils.DeepLogWrite($"Toggled: Added {user.Username} to {savedTeam.Name}");
                }

                // Restore SelectedTeam if it was cleared by a list refresh
                if (SelectedTeam == null && savedTeam != null)
                {
                    // Selection is put back only when it became null; a change to a different team
                    // during the send is kept.
                    SelectedTeam = savedTeam;
                }
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, $"Error toggling team membership: {ex.Message}");
                Utils.ShowMessage(LogEventType.Error, "Error", $"Failed to update team membership: {ex.Message}");
            }
        }

        /// <summary>
        /// Only IsAdmin is checked here. The current PermissionsEnabled value is sent as the new
        /// setting, so the bound toggle must already have changed the property when the command
        /// runs.
        /// </summary>
        private async void OnTogglePermissions()
        {
            if (!IsAdmin)
            {
                Utils.ShowMessage(LogEventType.Warning, "Permission Denied:", "Only administrators can toggle permissions.");
                return;
            }

            var newValue = PermissionsEnabled;
            Utils.DeepLogWrite($"Toggling permissions to: {newValue}");
            await SendTogglePermissionsRequest(newValue);
        }

        /// <summary>
        /// Same pattern as OnTogglePermissions: the current DisablePasswordChanging value is sent
        /// as the new setting.
        /// </summary>
        private async void OnToggleDisablePasswordChanging()
        {
            if (!IsAdmin)
            {
                Utils.ShowMessage(LogEventType.Warning, "Permission Denied:", "Only administrators can change this setting.");
                return;
            }

            var newValue = DisablePasswordChanging;
            Utils.DeepLogWrite($"Toggling disable password changing to: {newValue}");
            await SendTogglePasswordChangingRequest(newValue);
        }

        // Opens the Teams knowledge base page in the default web browser
        private void OnUnlockTeams()
        {
            try
            {
                const string url = "https://help.example/kb/teams/";
                // Opening with shell execute lets the system pass the address to the default
                // browser; failures are only logged.
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, $"Failed to open unlock URL: {ex.Message}");
            }
        }

        /// <summary>
        /// The toggle has already flipped ClientsOffline, so a non-admin gets it flipped back; an
        /// admin's current value is sent as the new setting.
        /// </summary>
        private async void OnToggleClientsOffline()
        {
            if (!IsAdmin)
            {
                Utils.ShowMessage(LogEventType.Warning, "Permission Denied:", "Only administrators can change this setting.");
                ClientsOffline = !ClientsOffline; // Revert
                return;
            }

            var newValue = ClientsOffline;
            Utils.DeepLogWrite($"Clients offline mode changed to: {newValue}");
            await SendSetClientsOfflineRequest(newValue);
        }

        /// <summary>
        /// Only switching server offline mode off is sent to the server; switching it on is undone
        /// locally with a message, because here it can only come from the license.
        /// </summary>
        private async void OnToggleServerOfflineMode()
        {
            if (!IsAdmin)
            {
                Utils.ShowMessage(LogEventType.Warning, "Permission Denied:", "Only administrators can change this setting.");
                ServerOfflineMode = !ServerOfflineMode; // Revert
                return;
            }

            // If trying to TURN ON offline mode (user clicked to enable it)
            if (ServerOfflineMode)
            {
                // This is a user action trying to enable - not allowed
                ServerOfflineMode = false; // Revert
                Utils.ShowMessage(LogEventType.Warning, "Cannot Enable Offline Mode", "Offline mode can only be enabled in your license by ElveZo Support.\n\nPlease contact support@help.example if you need this feature enabled.");
                Utils.DeepLogWrite("User tried to enable server offline mode - prevented (requires license change)");
                return;
            }
            
            // Turning OFF offline mode - allowed (overrides license setting)
            Utils.DeepLogWrite("Server offline mode disabled by admin (overriding license setting)");
            // The request always carries false, matching the only direction this handler allows.
            await SendSetServerOfflineRequest(false);
        }

        #endregion

        #region LS Communication

        /// <summary>
        /// Every sender in this region follows the same steps: get the shared client, show the
        /// throttled warning and stop when it is missing or disconnected, send one named message
        /// with the session token, and log and show any send error. Replies are not awaited.
        /// </summary>
        private async Task SendUserListRequest()
        {
            var client = GetLSClient();
            if (client == null || !client.Connected)
            {
                Utils.LogWrite(LogEventType.Warning, "Cannot refresh users: Not connected to License Server");
                ShowConnectionError("Connection Error", "Not connected to License Server");
                return;
            }

            try
            {
                await client.SendAsync(MESSAGE_TYPE.REQUEST_LIST_USERS.ToString(), new Dictionary<string, object>
                {
                    { "SessionToken", UserSessionManager.Instance.SessionToken }
                });

                Utils.DeepLogWrite("Sent REQUEST_LIST_USERS to LLS");
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "Error sending user list request: " + ex.Message);
                Utils.ShowMessage(LogEventType.Error, "Request Failed", "Failed to request user list: " + ex.Message);
            }
        }

        /// <summary>
        /// The permission level is sent as the number 0 to 3 checked in OnAddUser.
        /// </summary>
        private async Task SendUserCreateRequest(string username, string email, string password, int permission)
        {
            var client = GetLSClient();
            if (client == null || !client.Connected)
            {
                ShowConnectionError("Connection Error", "Not connected to License Server");
                return;
            }

            try
            {
                await client.SendAsync(MESSAGE_TYPE.REQUEST_CREATE_USER.ToString(), new Dictionary<string, object>
                {
                    { "SessionToken", UserSessionManager.Instance.SessionToken },
                    { "Username", username },
                    { "Email", email },
                    { "Password", password },
                    { "PermissionLevel", permission }
                });

                Utils.DeepLogWrite("Sent REQUEST_CREATE_USER for " + username);
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "Error creating user: " + ex.Message);
                Utils.ShowMessage(LogEventType.Error, "Create Failed", "Failed to create user: " + ex.Message);
            }
        }

        /// <summary>
        /// Always sends username, email and level together; callers that change one field resend
        /// the others from the selected row.
        /// </summary>
        private async Task SendUserUpdateRequest(long userId, string username, string email, int permission)
        {
            var client = GetLSClient();
            if (client == null || !client.Connected)
            {
                ShowConnectionError("Connection Error", "Not connected to License Server");
                return;
            }

            try
            {
                await client.SendAsync(MESSAGE_TYPE.REQUEST_UPDATE_USER.ToString(), new Dictionary<string, object>
                {
                    { "SessionToken", UserSessionManager.Instance.SessionToken },
                    { "UserId", userId },
                    { "Username", username },
                    { "Email", email },
                    { "PermissionLevel", permission }
                });

                Utils.DeepLogWrite($"Sent REQUEST_UPDATE_USER for userId {userId}");
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "Error updating user: " + ex.Message);
                Utils.ShowMessage(LogEventType.Error, "Update Failed", "Failed to update user: " + ex.Message);
            }
        }

        /// <summary>
        /// Sends one delete per call; OnDeleteUser calls it once for each chosen user.
        /// </summary>
        private async Task SendUserDeleteRequest(long userId)
        {
            var client = GetLSClient();
            if (client == null || !client.Connected)
            {
                ShowConnectionError("Connection Error", "Not connected to License Server");
                return;
            }

            try
            {
                await client.SendAsync(MESSAGE_TYPE.REQUEST_DELETE_USER.ToString(), new Dictionary<string, object>
                {
                    { "SessionToken", UserSessionManager.Instance.SessionToken },
                    { "UserId", userId }
                });

                Utils.DeepLogWrite($"Sent REQUEST_DELETE_USER for userId {userId}");
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "Error deleting user: " + ex.Message);
                Utils.ShowMessage(LogEventType.Error, "Delete Failed", "Failed to delete user: " + ex.Message);
            }
        }

        /// <summary>
        /// Admin reset of another user's password; no current password is sent.
        /// </summary>
        private async Task SendChangePasswordRequest(long userId, string newPassword)
        {
            var client = GetLSClient();
            if (client == null || !client.Connected)
            {
                ShowConnectionError("Connection Error", "Not connected to License Server");
                return;
            }

            try
            {
                await client.SendAsync(MESSAGE_TYPE.REQUEST_CHANGE_USER_PASSWORD.ToString(), new Dictionary<string, object>
                {
                    { "SessionToken", UserSessionManager.Instance.SessionToken },
                    { "UserId", userId },
                    { "NewPassword", newPassword }
                });

                Utils.DeepLogWrite($"Sent REQUEST_CHANGE_USER_PASSWORD for userId {userId}");
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "Error changing password: " + ex.Message);
                Utils.ShowMessage(LogEventType.Error, "Password Change Failed", "Failed to change password: " + ex.Message);
            }
        }

        /// <summary>
        /// The only request here sent without a session token or any data besides the message name.
        /// </summary>
        private async Task SendTeamListRequest()
        {
            var client = GetLSClient();
            if (client == null || !client.Connected)
            {
                Utils.LogWrite(LogEventType.Warning, "Cannot refresh teams: Not connected to License Server");
                ShowConnectionError("Connection Error", "Not connected to License Server");
                return;
            }

            try
            {
                await client.SendAsync(MESSAGE_TYPE.REQUEST_LIST_TEAMS.ToString());
                Utils.DeepLogWrite("Sent REQUEST_LIST_TEAMS to LLS");
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "Error sending team list request: " + ex.Message);
                Utils.ShowMessage(LogEventType.Error, "Request Failed", "Failed to request team list: " + ex.Message);
            }
        }

        /// <summary>
        /// New teams are always created with default permission level 1.
        /// </summary>
        private async Task SendTeamCreateRequest(string teamName)
        {
            var client = GetLSClient();
            if (client == null || !client.Connected)
            {
                ShowConnectionError("Connection Error", "Not connected to License Server");
                return;
            }

            try
            {
                await client.SendAsync(MESSAGE_TYPE.REQUEST_CREATE_TEAM.ToString(), new Dictionary<string, object>
                {
                    { "SessionToken", UserSessionManager.Instance.SessionToken },
                    { "TeamName", teamName },
                    { "DefaultPermissionLevel", 1 }
                });

                Utils.DeepLogWrite("Sent REQUEST_CREATE_TEAM for " + teamName);
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "Error creating team: " + ex.Message);
                Utils.ShowMessage(LogEventType.Error, "Create Failed", "Failed to create team: " + ex.Message);
            }
        }

        /// <summary>
        /// Sends only the new name with the team ID.
        /// </summary>
        private async Task SendTeamUpdateRequest(long teamId, string teamName)
        {
            var client = GetLSClient();
            if (client == null || !client.Connected)
            {
                ShowConnectionError("Connection Error", "Not connected to License Server");
                return;
            }

            try
            {
                await client.SendAsync(MESSAGE_TYPE.REQUEST_UPDATE_TEAM.ToString(), new Dictionary<string, object>
                {
                    { "SessionToken", UserSessionManager.Instance.SessionToken },
                    { "TeamId", teamId },
                    { "TeamName", teamName }
                });

                Utils.DeepLogWrite($"Sent REQUEST_UPDATE_TEAM for teamId {teamId}");
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "Error updating team: " + ex.Message);
                Utils.ShowMessage(LogEventType.Error, "Update Failed", "Failed to update team: " + ex.Message);
            }
        }

        /// <summary>
        /// Sends the team ID with the token; the confirmation happened in OnDeleteTeam.
        /// </summary>
        private async Task SendTeamDeleteRequest(long teamId)
        {
            var client = GetLSClient();
            if (client == null || !client.Connected)
            {
                ShowConnectionError("Connection Error", "Not connected to License Server");
                return;
            }

            try
            {
                await client.SendAsync(MESSAGE_TYPE.REQUEST_DELETE_TEAM.ToString(), new Dictionary<string, object>
                {
                    { "SessionToken", UserSessionManager.Instance.SessionToken },
                    { "TeamId", teamId }
                });

                Utils.DeepLogWrite($"Sent REQUEST_DELETE_TEAM for teamId {teamId}");
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "Error deleting team: " + ex.Message);
                Utils.ShowMessage(LogEventType.Error, "Delete Failed", "Failed to delete team: " + ex.Message);
            }
        }

        /// <summary>
        /// Send errors are only logged here, with no popup.
        /// </summary>
        private async Task SendTeamMembersRequest(long teamId)
        {
            var client = GetLSClient();
            if (client == null || !client.Connected)
            {
                ShowConnectionError("Connection Error", "Not connected to License Server");
                return;
            }

            try
            {
                await client.SendAsync(MESSAGE_TYPE.REQUEST_GET_TEAM_MEMBERS.ToString(), new Dictionary<string, object>
                {
                    { "SessionToken", UserSessionManager.Instance.SessionToken },
                    { "TeamId", teamId }
                });

                Utils.DeepLogWrite($"Sent REQUEST_GET_TEAM_MEMBERS for teamId {teamId}");
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "Error getting team members: " + ex.Message);
            }
        }

        /// <summary>
        /// Used by the member dialog, the numbered picker and the per-row toggle alike.
        /// </summary>
        private async Task SendAddUserToTeamRequest(long userId, long teamId)
        {
            var client = GetLSClient();
            if (client == null || !client.Connected)
            {
                ShowConnectionError("Connection Error", "Not connected to License Server");
                return;
            }

            try
            {
                await client.SendAsync(MESSAGE_TYPE.REQUEST_ADD_USER_TO_TEAM.ToString(), new Dictionary<string, object>
                {
                    { "SessionToken", UserSessionManager.Instance.SessionToken },
                    { "UserId", userId },
                    { "TeamId", teamId }
                });

                Utils.DeepLogWrite($"Sent REQUEST_ADD_USER_TO_TEAM userId:{userId} teamId:{teamId}");
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "Error adding user to team: " + ex.Message);
                Utils.ShowMessage(LogEventType.Error, "Add Failed", "Failed to add user to team: " + ex.Message);
            }
        }

        /// <summary>
        /// Counterpart of SendAddUserToTeamRequest with the same fields.
        /// </summary>
        private async Task SendRemoveUserFromTeamRequest(long userId, long teamId)
        {
            var client = GetLSClient();
            if (client == null || !client.Connected)
            {
                ShowConnectionError("Connection Error", "Not connected to License Server");
                return;
            }

            try
            {
                await client.SendAsync(MESSAGE_TYPE.REQUEST_REMOVE_USER_FROM_TEAM.ToString(), new Dictionary<string, object>
                {
                    { "SessionToken", UserSessionManager.Instance.SessionToken },
                    { "UserId", userId },
                    { "TeamId", teamId }
                });

                Utils.DeepLogWrite($"Sent REQUEST_REMOVE_USER_FROM_TEAM userId:{userId} teamId:{teamId}");
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "Error removing user from team: " + ex.Message);
                Utils.ShowMessage(LogEventType.Error, "Remove Failed", "Failed to remove user from team: " + ex.Message);
            }
        }

        /// <summary>
        /// The flag sent is whatever OnTogglePermissions read from PermissionsEnabled.
        /// </summary>
        private async Task SendTogglePermissionsRequest(bool enabled)
        {
            var client = GetLSClient();
            if (client == null || !client.Connected)
            {
                ShowConnectionError("Connection Error", "Not connected to License Server");
                return;
            }

            try
            {
                await client.SendAsync(MESSAGE_TYPE.REQUEST_TOGGLE_PERMISSIONS.ToString(), new Dictionary<string, object>
                {
                    { "SessionToken", UserSessionManager.Instance.SessionToken },
                    { "Enabled", enabled }
                });

                Utils.DeepLogWrite($"Sent REQUEST_TOGGLE_PERMISSIONS: {enabled}");
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "Error toggling permissions: " + ex.Message);
                Utils.ShowMessage(LogEventType.Error, "Toggle Failed", "Failed to toggle permissions: " + ex.Message);
            }
        }

        /// <summary>
        /// Sends true to block non-admin password changes, matching the meaning used by
        /// CanChangePassword.
        /// </summary>
        private async Task SendTogglePasswordChangingRequest(bool disabled)
        {
            var client = GetLSClient();
            if (client == null || !client.Connected)
            {
                ShowConnectionError("Connection Error", "Not connected to License Server");
                return;
            }

            try
            {
                await client.SendAsync(MESSAGE_TYPE.REQUEST_TOGGLE_PASSWORD_CHANGING.ToString(), new Dictionary<string, object>
                {
                    { "SessionToken", UserSessionManager.Instance.SessionToken },
                    { "Disabled", disabled }
                });

                Utils.DeepLogWrite($"Sent REQUEST_TOGGLE_PASSWORD_CHANGING: {disabled}");
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "Error toggling password changing: " + ex.Message);
                Utils.ShowMessage(LogEventType.Error, "Toggle Failed", "Failed to toggle password changing: " + ex.Message);
            }
        }

        /// <summary>
        /// The only caller sends false.
        /// </summary>
        private async Task SendSetServerOfflineRequest(bool offline)
        {
            var client = GetLSClient();
            if (client == null || !client.Connected)
            {
                ShowConnectionError("Connection Error", "Not connected to License Server");
                return;
            }

            try
            {
                await client.SendAsync(MESSAGE_TYPE.REQUEST_SET_SERVER_OFFLINE.ToString(), new Dictionary<string, object>
                {
                    { "SessionToken", UserSessionManager.Instance.SessionToken },
                    { "Offline", offline }
                });

                Utils.DeepLogWrite($"Sent REQUEST_SET_SERVER_OFFLINE: {offline}");
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "Error setting server offline mode: " + ex.Message);
                Utils.ShowMessage(LogEventType.Error, "Setting Failed", "Failed to set server offline mode: " + ex.Message);
            }
        }

        /// <summary>
        /// Sends the admin's chosen clients offline value.
        /// </summary>
        private async Task SendSetClientsOfflineRequest(bool offline)
        {
            var client = GetLSClient();
            if (client == null || !client.Connected)
            {
                ShowConnectionError("Connection Error", "Not connected to License Server");
                return;
            }

            try
            {
                await client.SendAsync(MESSAGE_TYPE.REQUEST_SET_CLIENTS_OFFLINE.ToString(), new Dictionary<string, object>
                {
                    { "SessionToken", UserSessionManager.Instance.SessionToken },
                    { "Offline", offline }
                });

                Utils.DeepLogWrite($"Sent REQUEST_SET_CLIENTS_OFFLINE: {offline}");
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "Error setting clients offline mode: " + ex.Message);
                Utils.ShowMessage(LogEventType.Error, "Setting Failed", "Failed to set clients offline mode: " + ex.Message);
            }
        }

        #endregion

        #region Login/Logout Handlers

        /// <summary>
        /// Runs when the session manager reports a successful login: refreshes every
        /// login-dependent property, saves encrypted credentials, loads data for admins, and then
        /// restores shared databases and share tab visibility.
        /// </summary>
        private void OnLoginSuccess(object sender, LoginEventArgs e)
        {
            // These names must match every computed property that reads the session, including
            // those that also depend on local settings, such as CanChangePassword and
            // PermissionsNotEnabled.
            this.RaisePropertyChanged(nameof(IsAuthenticated));
            this.RaisePropertyChanged(nameof(IsAdmin));
            this.RaisePropertyChanged(nameof(IsCurator));
            this.RaisePropertyChanged(nameof(IsEditor));
            this.RaisePropertyChanged(nameof(IsReader));
            this.RaisePropertyChanged(nameof(IsCuratorOrHigher));
            this.RaisePropertyChanged(nameof(IsAdminLoggedIn));
            this.RaisePropertyChanged(nameof(CurrentUsername));
            this.RaisePropertyChanged(nameof(CurrentPermissionText));
            this.RaisePropertyChanged(nameof(CurrentUserDisplay));
            this.RaisePropertyChanged(nameof(LoginButtonText));
            this.RaisePropertyChanged(nameof(ShowCurrentUserInfo));
            this.RaisePropertyChanged(nameof(ShowAdminTabs));
            this.RaisePropertyChanged(nameof(CanChangePassword));
            this.RaisePropertyChanged(nameof(UserTeamsDisplay));
            this.RaisePropertyChanged(nameof(UserTeamsWithColors));
            this.RaisePropertyChanged(nameof(HasTeamMemberships));
            this.RaisePropertyChanged(nameof(ShowLoginRequiredBanner));
            this.RaisePropertyChanged(nameof(PermissionsNotEnabled));

            // Only log if this wasn't an auto-login
            if (!e.IsAutoLogin)
            {
                // A manual login goes to the main log; an auto-login only to the deep log, so
                // repeated automatic logins do not fill the main log.
                Utils.LogWrite(LogEventType.Info, $"User logged in: {CurrentUsername} ({CurrentPermissionText})");
            }
            else
            {
                Utils.DeepLogWrite($"OnLoginSuccess handler: Auto-login completed for {CurrentUsername} ({CurrentPermissionText})");
            }

            // Save credentials for auto-login
            var key = GetKey();
            // The username comes from the event, not the text box, so the stored and displayed
            // name match what the server accepted.
            var username = e.Username;
            Utils.DeepLogWrite($"OnLoginSuccess: Saving credentials with Username='{username}', PasswordLength={LSPassword?.Length ?? 0}");
            if (!string.IsNullOrEmpty(username))
            {
                elvezoOptions.Instance.MainOption.LLSUserName = Encryption.Encrypt(username, key, false);
                LSUserName = username;  // Update the displayed username in the UI
            }
            // The password comes from LSPassword, the value typed or restored before the request
            // was sent; when it is empty the stored password is left as it was.
            if (!string.IsNullOrEmpty(LSPassword))
            {
                elvezoOptions.Instance.MainOption.LLSPassword = Encryption.Encrypt(LSPassword, key + GetSalt(), false);
            }
            // Both values are saved together in one SaveMainOption call, so TryAutoLogin can use
            // them on the next start.
            elvezoOptions.Instance.SaveMainOption();
            Utils.DeepLogWrite("Saved login credentials for auto-login");

            // Refresh user/team data after login (only if admin - use PermissionLevel directly as UserSessionManager may not be updated yet)
            bool isAdminFromEvent = e.PermissionLevel == PermissionLevel.Admin;
            Utils.DeepLogWrite($"OnLoginSuccess: PermissionLevel from event = {e.PermissionLevel}, isAdminFromEvent = {isAdminFromEvent}");
            // Admin status comes from the event's level rather than from IsAdmin, and only admins
            // load the user and team lists.
            if (isAdminFromEvent)
            {
                OnRefreshUsers();
                OnRefreshTeams();
            }

            // Refresh shared databases after login (to get any shares the user has access to)
            Utils.DeepLogWrite($"OnLoginSuccess: Refreshing shared databases after login");
            // Passes false so a login that finds no session only writes to the deep log instead of
            // showing a warning.
            RefreshSharedDatabases(false);  // Don't show warning since we just logged in

            // Restore runs after the shared database request is sent, and the share tab visibility
            // is refreshed last.
            RestorePrimaryDBsAfterLogin();
            ManageDBOptionViewModel.Instance.RefreshShareTabVisibility();
        }

        /// <summary>
        /// Re-shares the primary databases saved in options, only when a license is activated and
        /// reports HasDss. Each saved item is shared silently (isSilent: true). Any exception stops
        /// the remaining items and goes only to the deep log.
        /// </summary>
        private void RestorePrimaryDBsAfterLogin()
        {
            try
            {
                // Stops quietly when no items are saved, when no license is activated, or when the
                // license does not report HasDss.
                var savedItems = elvezoOptions.Instance.MainOption.LastPrimaryDBItems;
                if (savedItems == null || savedItems.Count == 0)
                    return;

                var license = LicenseWindowViewModel.Instance.ActivatedLicense;
                if (license == null)
                    return;

                var hasDss = license.GetLicense().HasDss;

                if (!hasDss)
                    return;

                Utils.DeepLogWrite($"RestorePrimaryDBsAfterLogin: Restoring {savedItems.Count} primary DB(s) after login");
                foreach (var saved in savedItems)
                {
                    // Items are shared one by one in saved order with false for the second
                    // argument; an exception stops the rest.
                    ManageDBOptionViewModel.Instance.SharePrimaryDB(saved, false, isSilent: true);
                }
            }
            catch (Exception ex)
            {
                Utils.DeepLogWrite($"RestorePrimaryDBsAfterLogin error: {ex.Message}");
            }
        }

        private void OnLogoutSuccess(object sender, EventArgs e)
        {
            // Clear all team data immediately
            Users.Clear();
            // Lists and selections are cleared before the notifications, so the view never shows
            // one user's data after logout.
            Teams.Clear();
            SharedDatabases.Clear();
            DatabaseTeams.Clear();
            SelectedSharedDatabase = null;
            SelectedDatabaseTeam = null;

            // Clear the password but keep username for convenience
            LSPassword = string.Empty;

            // Notify UI of changes
            this.RaisePropertyChanged(nameof(IsAuthenticated));
            // Same notification list as in OnLoginSuccess, so both states refresh the same
            // bindings.
            this.RaisePropertyChanged(nameof(IsAdmin));
            this.RaisePropertyChanged(nameof(IsCurator));
            this.RaisePropertyChanged(nameof(IsEditor));
            this.RaisePropertyChanged(nameof(IsReader));
            this.RaisePropertyChanged(nameof(IsCuratorOrHigher));
            this.RaisePropertyChanged(nameof(IsAdminLoggedIn));
            this.RaisePropertyChanged(nameof(CurrentUsername));
            this.RaisePropertyChanged(nameof(CurrentPermissionText));
            this.RaisePropertyChanged(nameof(CurrentUserDisplay));
            this.RaisePropertyChanged(nameof(LoginButtonText));
            this.RaisePropertyChanged(nameof(ShowCurrentUserInfo));
            this.RaisePropertyChanged(nameof(ShowAdminTabs));
            this.RaisePropertyChanged(nameof(CanChangePassword));
            this.RaisePropertyChanged(nameof(UserTeamsDisplay));
            this.RaisePropertyChanged(nameof(UserTeamsWithColors));
            this.RaisePropertyChanged(nameof(HasTeamMemberships));
            this.RaisePropertyChanged(nameof(ShowLoginRequiredBanner));
            this.RaisePropertyChanged(nameof(PermissionsNotEnabled));

            // Update dependent UI elements
            MainWindowViewModel.Instance?.UpdateHotSwapDB();
            // Other views that depend on the session are told to refresh after the local state is
            // cleared.
            ManageDBOptionViewModel.Instance?.RefreshTeamsRemoteDatabases();
            ManageDBOptionViewModel.Instance?.RefreshShareTabVisibility();
            
            Utils.LogWrite(LogEventType.Info, "User logged out");
        }

        #endregion

        public void UpdateVersion(VersionControl version)
        {
        }

        public void UpdateUserPassword()
        {
        }

        public void UpdateNewUserPassword()
        {
        }

        public void GoToAdminInfoPanel()
        {
        }

        public void GoToLoginPanel()
        {
        }

        #region User Management Interface

        /// <summary>
        /// This class never adds to this list; it is filled by callers, who should then call
        /// NotifyUsersChanged so the derived values update.
        /// </summary>
        public ObservableCollection<UserDisplayModel> Users { get; } = new ObservableCollection<UserDisplayModel>();

        private string _TeamMemberFilter = "";
        /// <summary>
        /// Each change also re-raises FilteredTeamMembers, since that property is computed from
        /// this text.
        /// </summary>
        public string TeamMemberFilter
        {
            get { return _TeamMemberFilter; }
            set
            {
                this.RaiseAndSetIfChanged(ref _TeamMemberFilter, value);
                this.RaisePropertyChanged(nameof(FilteredTeamMembers));
            }
        }

        /// <summary>
        /// Returns Users itself when the filter is blank, otherwise a lazy filter on username or
        /// email, re-run whenever the result is enumerated.
        /// </summary>
        public IEnumerable<UserDisplayModel> FilteredTeamMembers
        {
            get
            {
                if (string.IsNullOrWhiteSpace(TeamMemberFilter))
                    return Users;
                // The filter is trimmed and lowercased, so " Ann " matches a username "joanna" or
                // an email containing "ann", ignoring case.
                var filter = TeamMemberFilter.Trim().ToLowerInvariant();
                return Users.Where(u =>
                    (u.Username?.ToLowerInvariant().Contains(filter) ?? false) ||
                    (u.Email?.ToLowerInvariant().Contains(filter) ?? false));
            }
        }

        private UserDisplayModel _SelectedUser;
        public UserDisplayModel SelectedUser
        {
            get { return _SelectedUser; }
            set { this.RaiseAndSetIfChanged(ref _SelectedUser, value); }
        }

        /// <summary>
        /// Multi-selection from the view; OnDeleteUser uses it in preference to SelectedUser when
        /// it has entries.
        /// </summary>
        private ObservableCollection<UserDisplayModel> _SelectedUsers = new();
        public ObservableCollection<UserDisplayModel> SelectedUsers
        {
            get { return _SelectedUsers; }
            set { this.RaiseAndSetIfChanged(ref _SelectedUsers, value); }
        }

        /// <summary>
        /// Filled by callers, like Users; OnAssignTeamToDatabase offers teams from this list and
        /// RestorePendingTeamSelection looks up IDs in it.
        /// </summary>
        public ObservableCollection<TeamDisplayModel> Teams { get; } = new ObservableCollection<TeamDisplayModel>();

        private TeamDisplayModel _SelectedTeam;

        /// <summary>
        /// Call after changing Users so the list, the filter result and the current user's team
        /// badges redraw.
        /// </summary>
        public void NotifyUsersChanged()
        {
            this.RaisePropertyChanged(nameof(Users));
            this.RaisePropertyChanged(nameof(FilteredTeamMembers));
            this.RaisePropertyChanged(nameof(UserTeamsWithColors));
            this.RaisePropertyChanged(nameof(HasTeamMemberships));
        }
        /// <summary>
        /// Every change, including clearing it, recomputes IsMemberOfSelectedTeam for all users and
        /// updates the two selection flags.
        /// </summary>
        public TeamDisplayModel SelectedTeam
        {
            get { return _SelectedTeam; }
            set
            {
                this.RaiseAndSetIfChanged(ref _SelectedTeam, value);
                this.RaisePropertyChanged(nameof(HasSelectedTeam));
                this.RaisePropertyChanged(nameof(NoTeamSelected));
                UpdateUserTeamMembership();
            }
        }

        public bool HasSelectedTeam => _SelectedTeam != null;
        public bool NoTeamSelected => _SelectedTeam == null;

        private bool _PermissionsEnabled = false;
        public bool PermissionsEnabled
        {
            get { return _PermissionsEnabled; }
            set
            {
                this.RaiseAndSetIfChanged(ref _PermissionsEnabled, value);
                this.RaisePropertyChanged(nameof(PermissionsNotEnabled));
                this.RaisePropertyChanged(nameof(ShowLoginRequiredBanner));
            }
        }

        /// <summary>
        /// True only for a logged-in admin while permissions are off, prompting that admin to
        /// enable them.
        /// </summary>
        public bool PermissionsNotEnabled => !PermissionsEnabled && IsAuthenticated && IsAdmin;
        /// <summary>
        /// True when permissions are on but no one is logged in, so the view can ask for a login
        /// first.
        /// </summary>
        public bool ShowLoginRequiredBanner => PermissionsEnabled && !IsAuthenticated;

        private bool _DisablePasswordChanging = false;
        public bool DisablePasswordChanging
        {
            get { return _DisablePasswordChanging; }
            set
            {
                this.RaiseAndSetIfChanged(ref _DisablePasswordChanging, value);
                this.RaisePropertyChanged(nameof(CanChangePassword));
            }
        }

        /// <summary>
        /// Admins can always change their password; other users only while DisablePasswordChanging
        /// is false.
        /// </summary>
        public bool CanChangePassword => IsAuthenticated && (IsAdmin || !DisablePasswordChanging);

        private bool _TeamsAddonEnabled = false;
        /// <summary>
        /// Each change re-raises the two properties that combine this flag with the license type.
        /// </summary>
        public bool TeamsAddonEnabled
        {
            get { return _TeamsAddonEnabled; }
            set
            {
                this.RaiseAndSetIfChanged(ref _TeamsAddonEnabled, value);
                this.RaisePropertyChanged(nameof(ShowTeamsUnlockMessage));
                this.RaisePropertyChanged(nameof(CanUseTeamsFeatures));
            }
        }

        // Show message when user has LAN License but Teams Addon is not unlocked
        public bool IsLANLicense
        {
            // Uses ActivatedLicense.Type; with no activated license the null-conditional gives
            // null, which is not LAN, so the result is false.
            get
            {
                var license = LicenseWindowViewModel.Instance;
                if (license == null) return false;
                return license.ActivatedLicense?.Type == DEVICE_TYPE.LAN;
            }
        }

        /// <summary>
        /// Shown only for a LAN license without the addon; other license types show neither this
        /// message nor the Teams features.
        /// </summary>
        public bool ShowTeamsUnlockMessage => IsLANLicense && !TeamsAddonEnabled;

        // Can use Teams features only if: has Teams Addon unlocked AND is running LAN License
        public bool CanUseTeamsFeatures => IsLANLicense && TeamsAddonEnabled;

        /// <summary>
        /// Maps the license device type to a label, "N/A" when no license is activated, and the
        /// enum name for any type not listed.
        /// </summary>
        public string LicenseType
        {
            get
            {
                var license = LicenseWindowViewModel.Instance?.ActivatedLicense?.GetLicense();
                if (license == null) return "N/A";

                return license.DeviceType switch
                {
                    DEVICE_TYPE.LAN => "LAN License",
                    DEVICE_TYPE.Cloud => "Cloud License",
                    DEVICE_TYPE.Machine => "System License",
                    DEVICE_TYPE.USB => "USB License",
                    DEVICE_TYPE.iLok => "iLok License",
                    DEVICE_TYPE.Trial => "Trial License",
                    DEVICE_TYPE.Free => "Free License",
                    _ => license.DeviceType.ToString()
                };
            }
        }

        public string LicenseSerial
        {
            get
            {
                var license = LicenseWindowViewModel.Instance?.ActivatedLicense?.GetLicense();
                return license?.DeviceSerial ?? "N/A";
            }
        }

        /// <summary>
        /// Returns the server-reported quantity text as is, or "N/A" when there is no info or the
        /// text is empty.
        /// </summary>
        public string TotalLicenses
        {
            get
            {
                var licenseServerInfo = LicenseWindowViewModel.Instance?.LicenseServerInfo;
                if (licenseServerInfo != null && !string.IsNullOrEmpty(licenseServerInfo.Quantity))
                {
                    return licenseServerInfo.Quantity;
                }

                return "N/A";
            }
        }

        /// <summary>
        /// Falls back to 0 when the license window instance is missing, so the result is "0" rather
        /// than "N/A".
        /// </summary>
        public string ActiveLicenses
        {
            get
            {
                // Use InUseLicenses from LicenseServerInfo updated by LLS
                var inUse = LicenseWindowViewModel.Instance?.InUseLicenses ?? 0;
                return inUse.ToString();
            }
        }

        /// <summary>
        /// True only for OfflineAll.
        /// </summary>
        public bool IsOfflineAll
        {
            get
            {
                var license = LicenseWindowViewModel.Instance?.ActivatedLicense?.GetLicense();
                if (license == null) return false;

                return license.IsOffline == OFFLINE_TYPE.OfflineAll;
            }
        }

        /// <summary>
        /// True for ClientsOfflineOnly and also for OfflineAll, since full offline includes
        /// clients; with no license it is false.
        /// </summary>
        public bool IsClientsOfflineLicense
        {
            get
            {
                var license = LicenseWindowViewModel.Instance?.ActivatedLicense?.GetLicense();
                if (license == null) return false;

                return license.IsOffline == OFFLINE_TYPE.ClientsOfflineOnly || license.IsOffline == OFFLINE_TYPE.OfflineAll;
            }
        }

        private bool _ServerOfflineMode = false;
        /// <summary>
        /// Set by the user toggle, by SetServerOfflineModeFromServer, or from the license in
        /// RefreshLicenseInfo.
        /// </summary>
        public bool ServerOfflineMode
        {
            get { return _ServerOfflineMode; }
            set { this.RaiseAndSetIfChanged(ref _ServerOfflineMode, value); }
        }

        public ICommand ToggleServerOfflineModeCommand { get; }

        private bool _ClientsOffline = false;
        /// <summary>
        /// Same three sources as ServerOfflineMode, through the clients counterparts.
        /// </summary>
        public bool ClientsOffline
        {
            get { return _ClientsOffline; }
            set { this.RaiseAndSetIfChanged(ref _ClientsOffline, value); }
        }

        public ICommand ToggleClientsOfflineCommand { get; }

        // Track whether offline settings were explicitly set by server (vs derived from license)
        private bool _ServerOfflineModeSetFromServer = false;
        /// <summary>
        /// Once a value has come from the server, these flags stop RefreshLicenseInfo from
        /// overwriting it with the license-derived value until ResetOfflineOverrideFlags clears
        /// them.
        /// </summary>
        private bool _ClientsOfflineModeSetFromServer = false;

        /// <summary>
        /// Explicitly sets server offline mode from the server's settings
        /// </summary>
        public void SetServerOfflineModeFromServer(bool value)
        {
            // The flag is set before the value, so a RefreshLicenseInfo afterwards keeps the
            // server's value.
            _ServerOfflineModeSetFromServer = true;
            ServerOfflineMode = value;
        }

        /// <summary>
        /// Explicitly sets clients offline mode from the server's settings
        /// </summary>
        public void SetClientsOfflineModeFromServer(bool value)
        {
            _ClientsOfflineModeSetFromServer = true;
            ClientsOffline = value;
        }

        /// <summary>
        /// Re-raises the license-derived properties, then fills each offline setting from the
        /// license unless the server has already set it.
        /// </summary>
        public void RefreshLicenseInfo()
        {
            // Force UI refresh for license-related properties
            this.RaisePropertyChanged(nameof(LicenseType));
            this.RaisePropertyChanged(nameof(LicenseSerial));
            this.RaisePropertyChanged(nameof(TotalLicenses));
            this.RaisePropertyChanged(nameof(ActiveLicenses));
            this.RaisePropertyChanged(nameof(IsOfflineAll));
            this.RaisePropertyChanged(nameof(IsClientsOfflineLicense));

            // Update Server Offline Mode from license (only if not already set by server)
            if (!_ServerOfflineModeSetFromServer)
            {
                // For example, a ClientsOfflineOnly license with nothing from the server gives
                // ServerOfflineMode false and ClientsOffline true.
                ServerOfflineMode = IsOfflineAll;
            }

            // Update Clients Offline from license (only if not already set by server)
            if (!_ClientsOfflineModeSetFromServer)
            {
                ClientsOffline = IsClientsOfflineLicense;
            }
        }

        /// <summary>
        /// Reset both offline mode flags - called when reconnecting to ensure fresh values
        /// </summary>
        public void ResetOfflineOverrideFlags()
        {
            // After a reset, the next RefreshLicenseInfo takes both offline values from the
            // license again, until the server sets them.
            _ServerOfflineModeSetFromServer = false;
            _ClientsOfflineModeSetFromServer = false;
        }

        #endregion

        public ICommand UnlockTeamsCommand { get; }
        /// <summary>
        /// Unlike the other commands, this one has a public setter, so the login command can be
        /// replaced from outside.
        /// </summary>
        public ICommand LSLoginCommand { get; set; }
        public ICommand ChangeMyPasswordCommand { get; }
        public ICommand RefreshUsersCommand { get; }
        public ICommand RefreshTeamsCommand { get; }

        public ICommand AddUserCommand { get; }
        public ICommand EditUserCommand { get; }
        public ICommand DeleteUserCommand { get; }
        public ICommand ChangePasswordCommand { get; }
        public ICommand ManageUserTeamsCommand { get; }

        public ICommand AddTeamCommand { get; }
        public ICommand EditTeamCommand { get; }
        public ICommand DeleteTeamCommand { get; }
        public ICommand ManageMembersCommand { get; }

        public ICommand TogglePermissionsCommand { get; }
        public ICommand ToggleDisablePasswordChangingCommand { get; }

        #region Shared Databases

        /// <summary>
        /// Cleared on logout; filled by callers after REQUEST_LIST_SHARED_DATABASES is answered.
        /// </summary>
        public ObservableCollection<SharedDatabaseDisplayModel> SharedDatabases { get; } = new ObservableCollection<SharedDatabaseDisplayModel>();
        public ObservableCollection<TeamDisplayModel> DatabaseTeams { get; } = new ObservableCollection<TeamDisplayModel>();

        private SharedDatabaseDisplayModel _SelectedSharedDatabase;
        /// <summary>
        /// Selecting a database as an admin immediately asks the server for the teams that can
        /// access it; clearing the selection sends nothing.
        /// </summary>
        public SharedDatabaseDisplayModel SelectedSharedDatabase
        {
            get { return _SelectedSharedDatabase; }
            set
            {
                this.RaiseAndSetIfChanged(ref _SelectedSharedDatabase, value);
                this.RaisePropertyChanged(nameof(HasSelectedSharedDatabase));

                // When a database is selected, fetch its team assignments
                if (value != null && IsAdmin)
                {
                    // Non-admins get no team request, so DatabaseTeams keeps whatever it held
                    // before.
                    RefreshDatabaseTeams();
                }
            }
        }

        public bool HasSelectedSharedDatabase => _SelectedSharedDatabase != null;

        private TeamDisplayModel _SelectedDatabaseTeam;
        public TeamDisplayModel SelectedDatabaseTeam
        {
            get { return _SelectedDatabaseTeam; }
            set { this.RaiseAndSetIfChanged(ref _SelectedDatabaseTeam, value); }
        }

        /// <summary>
        /// Stores the team name for the last assign/remove database-team operation (for status messages)
        /// </summary>
        public string LastDatabaseTeamActionName { get; set; }

        public ICommand RefreshSharedDatabasesCommand { get; }
        public ICommand AssignTeamToDatabaseCommand { get; }
        public ICommand RemoveTeamFromDatabaseCommand { get; }
        public ICommand UnregisterDatabaseCommand { get; }

        /// <summary>
        /// The button always shows a warning when not logged in, unlike the silent refresh after
        /// login.
        /// </summary>
        private void OnRefreshSharedDatabases()
        {
            RefreshSharedDatabases(true);
        }

        /// <summary>
        /// Refreshes the shared databases list from the License Server.
        /// </summary>
        /// <param name="showWarningIfNotAuthenticated">If true, shows a warning popup when not logged in. If false, silently skips the refresh.</param>
        public void RefreshSharedDatabases(bool showWarningIfNotAuthenticated = true)
        {
            // Not logged in: either a warning or a deep-log line, depending on the argument, and
            // no request.
            if (!IsAuthenticated)
            {
                if (showWarningIfNotAuthenticated)
                {
                    Utils.ShowMessage(LogEventType.Warning, "Not Logged In:", "You must be logged in to view shared databases.");
                }
                else
                {
                    Utils.DeepLogWrite("RefreshSharedDatabases: Skipping - not authenticated");
                }
                return;
            }

            Utils.DeepLogWrite("Refreshing shared databases list");
            // The sender is async void, so this method returns before the request is sent and
            // cannot see its errors.
            SendListSharedDatabasesRequest();
        }

        /// <summary>
        /// Admin only and needs a selected database; called from the SelectedSharedDatabase setter.
        /// </summary>
        private void RefreshDatabaseTeams()
        {
            if (!IsAdmin || SelectedSharedDatabase == null)
                return;

            Utils.DeepLogWrite($"Refreshing teams for database: {SelectedSharedDatabase.DatabaseName}");
            SendListDatabaseTeamsRequest(SelectedSharedDatabase.Id);
        }

        /// <summary>
        /// Refresh the teams list for the currently selected database
        /// </summary>
        public void RefreshDatabaseTeamsForCurrentSelection()
        {
            // Unlike RefreshDatabaseTeams, this skips the admin check and only needs a selected
            // database.
            if (SelectedSharedDatabase != null)
            {
                Utils.DeepLogWrite($"RefreshDatabaseTeamsForCurrentSelection: Refreshing teams for {SelectedSharedDatabase.DatabaseName}");
                SendListDatabaseTeamsRequest(SelectedSharedDatabase.Id);
            }
        }

        /// <summary>
        /// Offers the teams that do not yet have access to the selected database in a combo box
        /// dialog and sends an assign request for the chosen one.
        /// </summary>
        private async void OnAssignTeamToDatabase()
        {
            if (!IsAuthenticated || !IsAdmin)
            {
                Utils.ShowMessage(LogEventType.Warning, "Permission Denied:", "Only administrators can assign teams to databases.");
                return;
            }

            if (SelectedSharedDatabase == null)
            {
                Utils.ShowMessage(LogEventType.Warning, "No Database Selected:", "Please select a database first.");
                return;
            }

            // Get teams that don't already have access to this database
            var existingTeamIds = new HashSet<long>(DatabaseTeams.Select(t => t.TeamId));
            // Compares by team ID: with Teams 1, 2 and 3 and DatabaseTeams holding 2, the combo
            // offers 1 and 3.
            var availableTeams = Teams.Where(t => !existingTeamIds.Contains(t.TeamId)).ToList();

            if (availableTeams.Count == 0)
            {
                Utils.ShowMessage(LogEventType.Info, "No More Teams Available:", "All teams already have access to this database.");
                return;
            }

            // Create combobox with available teams
            var comboBox = new ComboBox
            {
                ItemsSource = availableTeams,

                ItemTemplate = new FuncDataTemplate<TeamDisplayModel>((team, _) =>
                {
                    var panel = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8 };
                    panel.Children.Add(new TextBlock
                    {
                        Text = team?.Name ?? "",
                        VerticalAlignment = VerticalAlignment.Center
                    });
                    panel.Children.Add(new TextBlock
                    {
                        Text = $"({team?.MemberCount ?? 0} members)",
                        Opacity = 0.6,
                        FontSize = 11,
                        VerticalAlignment = VerticalAlignment.Center
                    });
                    return panel;
                }),
                SelectedIndex = 0,
                Width = 300,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left
            };

            // The prompt names the database so the admin can see which one the team will get
            // access to.
            var panel_content = new StackPanel { Spacing = 10 };
            panel_content.Children.Add(new TextBlock
            {
                Text = $"Select a team to grant access to '{SelectedSharedDatabase.DatabaseName}':",
                TextWrapping = Avalonia.Media.TextWrapping.Wrap
            });
            panel_content.Children.Add(comboBox);

            // Assign is the default button and the first team is preselected, so pressing Enter
            // assigns that team.
            var dialog = new ContentDialog
            {
                Title = "Assign Team to Database",
                Content = panel_content,
                PrimaryButtonText = "Assign",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary
            };

            var result = await dialog.ShowAsync();
            if (result == ContentDialogResult.Primary)
            {
                // The selected item is read only after the dialog closes with Assign; a cleared
                // selection sends nothing.
                var selectedTeam = comboBox.SelectedItem as TeamDisplayModel;
                if (selectedTeam != null)
                {
                    // The name is stored before sending so status text for the result can name the
                    // team.
                    LastDatabaseTeamActionName = selectedTeam.Name;
                    await SendAssignTeamToDatabaseRequest(SelectedSharedDatabase.Id, selectedTeam.TeamId);
                }
            }
        }

        private async void OnRemoveTeamFromDatabase()
        {
            if (!IsAuthenticated || !IsAdmin)
            {
                Utils.ShowMessage(LogEventType.Warning, "Permission Denied:", "Only administrators can remove teams from databases.");
                return;
            }

            if (SelectedSharedDatabase == null)
            {
                Utils.ShowMessage(LogEventType.Warning, "No Database Selected:", "Please select a database first.");
                return;
            }

            if (SelectedDatabaseTeam == null)
            {
                Utils.ShowMessage(LogEventType.Warning, "No Team Selected:", "Please select a team from the list to remove.");
                return;
            }

            // Store team name before removal (will be used for status message on success)
            LastDatabaseTeamActionName = SelectedDatabaseTeam.Name;
            // The database's numeric Id and the team's ID are sent; the list refresh after success
            // is not done here.
            await SendRemoveTeamFromDatabaseRequest(SelectedSharedDatabase.Id, SelectedDatabaseTeam.TeamId);
        }

        /// <summary>
        /// Unregistering uses the database UUID, not the numeric Id used by the team assignment
        /// requests.
        /// </summary>
        private async void OnUnregisterDatabase()
        {
            if (!IsAuthenticated || !IsAdmin)
            {
                Utils.ShowMessage(LogEventType.Warning, "Permission Denied:", "Only administrators can unregister databases.");
                return;
            }

            if (SelectedSharedDatabase == null)
            {
                Utils.ShowMessage(LogEventType.Warning, "No Database Selected:", "Please select a database first.");
                return;
            }

            // Only the primary answer continues; closing or cancelling the question sends nothing.
            var confirm = await Utils.ShowQuestion(
                "Unregister Database?",
                $"Are you sure you want to unregister '{SelectedSharedDatabase.DatabaseName}' from the License Server?\n\n" +
                $"This will remove it from the Shared Databases list. Teams will no longer see this database as available.\n\n" +
                $"Note: If the database is still being actively shared, it will be re-registered when the sharing host restarts.");

            if (confirm != ContentDialogResult.Primary)
                return;

            var client = GetLSClient();
            if (client == null || !client.Connected)
            {
                ShowConnectionError("Connection Error", "Not connected to License Server");
                return;
            }

            try
            {
                var token = UserSessionManager.Instance.SessionToken;
                // The connection is checked only after confirmation, so the admin may confirm and
                // then get the throttled connection warning.
                await client.SendAsync(MESSAGE_TYPE.REQUEST_UNREGISTER_DATABASE.ToString(), new Dictionary<string, object>
                {
                    { "SessionToken", token },
                    { "DatabaseUUID", SelectedSharedDatabase.DatabaseUUID }
                });

                Utils.DeepLogWrite($"Sent REQUEST_UNREGISTER_DATABASE: {SelectedSharedDatabase.DatabaseName}");
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "Error unregistering database: " + ex.Message);
                Utils.ShowMessage(LogEventType.Error, "Error:", "Failed to unregister database: " + ex.Message);
            }
        }

        #region Shared Database LS Communication

        /// <summary>
        /// async void so RefreshSharedDatabases can call it without awaiting; errors are handled
        /// inside.
        /// </summary>
        private async void SendListSharedDatabasesRequest()
        {
            var client = GetLSClient();
            if (client == null || !client.Connected)
            {
                ShowConnectionError("Connection Error", "Not connected to License Server");
                return;
            }

            try
            {
                var token = UserSessionManager.Instance.SessionToken;
                await client.SendAsync(MESSAGE_TYPE.REQUEST_LIST_SHARED_DATABASES.ToString(), new Dictionary<string, object>
                {
                    { "SessionToken", token }
                });

                Utils.DeepLogWrite("Sent REQUEST_LIST_SHARED_DATABASES");
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "Error requesting shared databases list: " + ex.Message);
                Utils.ShowMessage(LogEventType.Error, "Request Failed:", "Failed to get shared databases: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs on each database selection, so a missing connection returns silently and failures
        /// are only logged, to avoid popups while the selection changes.
        /// </summary>
        private async void SendListDatabaseTeamsRequest(long databaseId)
        {
            var client = GetLSClient();
            if (client == null || !client.Connected)
                return;

            try
            {
                var token = UserSessionManager.Instance.SessionToken;
                await client.SendAsync(MESSAGE_TYPE.REQUEST_LIST_DATABASE_TEAMS.ToString(), new Dictionary<string, object>
                {
                    { "SessionToken", token },
                    { "DatabaseId", databaseId }
                });

                Utils.DeepLogWrite($"Sent REQUEST_LIST_DATABASE_TEAMS for database {databaseId}");
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "Error requesting database teams: " + ex.Message);
            }
        }

        /// <summary>
        /// Sends the numeric database Id and team ID; the team name is kept in
        /// LastDatabaseTeamActionName by the caller.
        /// </summary>
        private async Task SendAssignTeamToDatabaseRequest(long databaseId, long teamId)
        {
            var client = GetLSClient();
            if (client == null || !client.Connected)
            {
                ShowConnectionError("Connection Error", "Not connected to License Server");
                return;
            }

            try
            {
                var token = UserSessionManager.Instance.SessionToken;
                await client.SendAsync(MESSAGE_TYPE.REQUEST_ASSIGN_TEAM_TO_DATABASE.ToString(), new Dictionary<string, object>
                {
                    { "SessionToken", token },
                    { "DatabaseId", databaseId },
                    { "TeamId", teamId }
                });

                Utils.DeepLogWrite($"Sent REQUEST_ASSIGN_TEAM_TO_DATABASE: DB={databaseId}, Team={teamId}");
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "Error assigning team to database: " + ex.Message);
                Utils.ShowMessage(LogEventType.Error, "Request Failed:", "Failed to assign team: " + ex.Message);
            }
        }

        /// <summary>
        /// Counterpart of the assign request, with the same fields and error handling.
        /// </summary>
        private async Task SendRemoveTeamFromDatabaseRequest(long databaseId, long teamId)
        {
            var client = GetLSClient();
            if (client == null || !client.Connected)
            {
                ShowConnectionError("Connection Error", "Not connected to License Server");
                return;
            }

            try
            {
                var token = UserSessionManager.Instance.SessionToken;
                await client.SendAsync(MESSAGE_TYPE.REQUEST_REMOVE_TEAM_FROM_DATABASE.ToString(), new Dictionary<string, object>
                {
                    { "SessionToken", token },
                    { "DatabaseId", databaseId },
                    { "TeamId", teamId }
                });

                Utils.DeepLogWrite($"Sent REQUEST_REMOVE_TEAM_FROM_DATABASE: DB={databaseId}, Team={teamId}");
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "Error removing team from database: " + ex.Message);
                Utils.ShowMessage(LogEventType.Error, "Request Failed:", "Failed to remove team: " + ex.Message);
            }
        }

        #endregion

        #endregion
    }
}
