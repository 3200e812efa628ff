/*
 * Provides the view model behind the team, user and license server settings. Each button command
 * first checks login state and the Admin level, may ask for input through dialogs, and then sends
 * one typed message over the license server TCP client. Replies are handled elsewhere, so nothing
 * here changes the Users, Teams or database lists directly. The class tracks login through the
 * session manager's LoginSuccess and LogoutSuccess events, raising change notices for every
 * derived property and storing encrypted credentials for auto-login. Offline and license display
 * values are read from the activated license, while server-reported offline values take precedence
 * once received.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;
using elvezo.Helper;
using elvezo.Helper.Extensions;
using elvezo.Model.Enums;
using elvezo.Model.Services;
using elvezo.Models;
using elvezo.Services.Notification;
using elvezo.Theme.UI.Controls;
using elvezo.ViewModels.Dialogs;
using elvezo.ViewModels.SelectFile;
using elvezo.Views.Dialogs;
using FluentAvalonia.UI.Controls;
using FluentAvalonia.UI.ViewModels.Base;
using Newtonsoft.Json.Linq;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace elvezo.ViewModels.Options
{
    public class TeamsOptionViewModel : ReactiveObject
    {
        /// <summary>
        /// Backing store for the lazily created shared instance used by Instance.
        /// </summary>
        private static TeamsOptionViewModel? _Inst;
        public static TeamsOptionViewModel Instance
        {
            // Creates the instance on the first read and returns the same object afterwards. The
            // constructor is still public, so an object made with new is separate from this one
            // and runs its own event subscriptions and credential load.
            get
            {
                _Inst ??= new TeamsOptionViewModel();
                return _Inst!;
            }
        }

        /// <summary>
        /// Holds the username typed or loaded for license server login. Unlike the IP address and
        /// port, it is not written to the options here; OnLoginSuccess stores an encrypted copy.
        /// </summary>
        private string _LSUserName = "";
        public string LSIPAddress
        {
            get { return elvezoOptions.Instance.MainOption.LSIPAddress; }
            // The ref points at the field inside the shared main options object, so an edit
            // changes the live option at once. Nothing here saves the options to disk.
            set { this.RaiseAndSetIfChanged(ref elvezoOptions.Instance.MainOption.LSIPAddress, value); }
        }

        public int LSPort
        {
            get { return elvezoOptions.Instance.MainOption.LSPort; }
            // Same pass-through to the shared main options as LSIPAddress, with the same rule that
            // saving happens elsewhere.
            set { this.RaiseAndSetIfChanged(ref elvezoOptions.Instance.MainOption.LSPort, value); }
        }

        /// <summary>
        /// Plain-text password kept only in memory. LoadSavedCredentials fills it from the
        /// decrypted option, OnLoginSuccess encrypts it back, and OnLogoutSuccess clears it.
        /// </summary>
        private string _LSPassword = "";
        public string LSUserName
        {
            get { return _LSUserName; }
            set { this.RaiseAndSetIfChanged(ref _LSUserName, value); }
        }
        public string LSPassword
        {
            get { return _LSPassword; }
            set { this.RaiseAndSetIfChanged(ref _LSPassword, value); }
        }

        private bool _IsLoginButtonEnabled = true;
        /// <summary>
        /// Bindable flag for the login button. Nothing in the shown methods changes it from its
        /// initial true.
        /// </summary>
        public bool IsLoginButtonEnabled
        {
            get { return _IsLoginButtonEnabled; }
            set { this.RaiseAndSetIfChanged(ref _IsLoginButtonEnabled, value); }
        }

        /// <summary>
        /// These role and session properties read the session manager on every get and raise no
        /// notices of their own. OnLoginSuccess and OnLogoutSuccess raise them by name, so any new
        /// property derived from the session must be added to both lists or the view will show
        /// stale values.
        /// </summary>
        public bool IsAuthenticated => UserSessionManager.Instance.IsAuthenticated;
        public bool IsAdmin => UserSessionManager.Instance.CurrentPermissionLevel == PermissionLevel.Admin;
        public bool IsCurator => UserSessionManager.Instance.CurrentPermissionLevel == PermissionLevel.Curator;
        public bool IsEditor => UserSessionManager.Instance.CurrentPermissionLevel == PermissionLevel.Editor;
        public bool IsReader => UserSessionManager.Instance.CurrentPermissionLevel == PermissionLevel.Reader;
        /// <summary>
        /// Editor and Reader are excluded, so this is true only for the two highest levels checked
        /// here.
        /// </summary>
        public bool IsCuratorOrHigher => IsAdmin || IsCurator;
        public bool IsAdminLoggedIn => IsAuthenticated && IsAdmin;
        public string CurrentUsername => UserSessionManager.Instance.CurrentUsername ?? "";
        public string CurrentPermissionText
        {
            get
            {
                // Returns an empty string when logged out, so an unauthenticated session never
                // shows a stale level name. Any level outside the four listed cases also maps to
                // empty.
                if (!IsAuthenticated) return "";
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
        /// For example, user "user1" at Curator level shows "user1 (Curator)". When logged out the
        /// whole text is replaced, without an empty pair of parentheses.
        /// </summary>
        public string CurrentUserDisplay => IsAuthenticated ? $"{CurrentUsername} ({CurrentPermissionText})" : "Not logged in";
        /// <summary>
        /// The same command, LSLoginCommand, serves both actions, and OnLSLogin branches on
        /// IsAuthenticated in the same way this text does.
        /// </summary>
        public string LoginButtonText => IsAuthenticated ? "Logout" : "Login";
        public bool ShowCurrentUserInfo => IsAuthenticated;
        public bool ShowAdminTabs => IsAdminLoggedIn;

        /// <summary>
        /// These lists are filled by code that handles the server's replies. This class only clears
        /// them on logout and reads them for filtering, membership flags and dialogs.
        /// </summary>
        public ObservableCollection<UserDisplayModel> Users { get; } = new();

        public ObservableCollection<TeamDisplayModel> Teams { get; } = new();
        public ObservableCollection<SharedDatabaseDisplayModel> SharedDatabases { get; } = new();
        /// <summary>
        /// Teams that currently have access to the selected shared database. OnAssignTeamToDatabase
        /// uses it to leave those teams out of the choices.
        /// </summary>
        public ObservableCollection<TeamDisplayModel> DatabaseTeams { get; } = new();

        /// <summary>
        /// Starts on the login tab. Tab index 4 has no named constant but is checked in the setter
        /// below.
        /// </summary>
        private int _SelectedServerTabIndex = 0;

        public const int TAB_LOGIN = 0;
        public const int TAB_USERS = 1;
        public const int TAB_TEAMS = 2;
        public const int TAB_SETTINGS = 3;

        public int SelectedServerTabIndex
        {
            get { return _SelectedServerTabIndex; }
            // The old index is captured before the set so the refresh runs only on entering a tab.
            // Selecting the teams tab again while already on it does nothing.
            set
            {
                int previousIndex = _SelectedServerTabIndex;
                this.RaiseAndSetIfChanged(ref _SelectedServerTabIndex, value);

                if (value == TAB_TEAMS && previousIndex != TAB_TEAMS)
                {
                    // Recomputes each user's IsMemberOfSelectedTeam from the current Users data,
                    // so the check marks match the selected team when the tab appears.
                    UpdateUserTeamMembership();
                }

                if (value == 4 && previousIndex != 4)
                {
                    // Entering index 4 requests the shared database list. The request sends
                    // nothing unless the user is logged in, because OnRefreshSharedDatabases
                    // checks that first.
                    RefreshSharedDatabases();
                }
            }
        }

        /// <summary>
        /// Called after Users changes outside this class. FilteredTeamMembers is computed from
        /// Users on each read, so it needs its own notice to make bound lists query it again.
        /// </summary>
        public void NotifyUsersChanged()
        {
            this.RaisePropertyChanged(nameof(Users));
            this.RaisePropertyChanged(nameof(FilteredTeamMembers));
        }

        private string _TeamMemberFilter = "";
        public string TeamMemberFilter
        {
            get { return _TeamMemberFilter; }
            set
            {
                // FilteredTeamMembers depends on this text, so its notice follows every change of
                // the filter.
                this.RaiseAndSetIfChanged(ref _TeamMemberFilter, value);
                this.RaisePropertyChanged(nameof(FilteredTeamMembers));
            }
        }

        public IEnumerable<UserDisplayModel> FilteredTeamMembers
        {
            get
            {
                // An empty or whitespace-only filter returns the Users collection itself rather
                // than a filtered copy.
                if (string.IsNullOrWhiteSpace(TeamMemberFilter))
                {
                    return Users;
                }

                // The filter is trimmed and lowercased once, and each username and email is
                // lowercased before a substring test. For example, " AD " becomes "ad" and matches
                // a username of "Admin2". A null username or email counts as no match. The result
                // is a deferred query that runs again each time it is enumerated.
                var filter = TeamMemberFilter.Trim().ToLowerInvariant();
                return Users.Where(u =>
                    (u.Username?.ToLowerInvariant().Contains(filter) ?? false) ||
                    (u.Email?.ToLowerInvariant().Contains(filter) ?? false)
                );
            }
        }

        private UserDisplayModel? _SelectedUser;
        /// <summary>
        /// The single focused user that the edit, password and permission actions work on.
        /// </summary>
        public UserDisplayModel? SelectedUser
        {
            get { return _SelectedUser; }
            set { this.RaiseAndSetIfChanged(ref _SelectedUser, value); }
        }

        private ObservableCollection<UserDisplayModel> _SelectedUsers = new();
        /// <summary>
        /// Multi-selection used by OnDeleteUser. When it has any items it takes priority over
        /// SelectedUser. The whole collection can be replaced, and the setter raises a notice when
        /// that happens.
        /// </summary>
        public ObservableCollection<UserDisplayModel> SelectedUsers
        {
            get { return _SelectedUsers; }
            set { this.RaiseAndSetIfChanged(ref _SelectedUsers, value); }
        }

        private TeamDisplayModel? _SelectedTeam;
        public TeamDisplayModel? SelectedTeam
        {
            get { return _SelectedTeam; }
            set
            {
                // The lines after this one run even when the same team is assigned again.
                // Reassigning a team therefore still refreshes the two flags and recomputes
                // membership for every user.
                this.RaiseAndSetIfChanged(ref _SelectedTeam, value);
                this.RaisePropertyChanged(nameof(HasSelectedTeam));
                this.RaisePropertyChanged(nameof(NoTeamSelected));
                UpdateUserTeamMembership();
            }
        }

        /// <summary>
        /// Both flags read the backing field and are raised by the SelectedTeam setter, so they
        /// change together.
        /// </summary>
        public bool HasSelectedTeam => _SelectedTeam != null;
        public bool NoTeamSelected => _SelectedTeam == null;

        private bool _PermissionsEnabled = false;
        public bool PermissionsEnabled
        {
            get { return _PermissionsEnabled; }
            set
            {
                // PermissionsNotEnabled is derived from this value, so it gets its own change
                // notice.
                this.RaiseAndSetIfChanged(ref _PermissionsEnabled, value);
                this.RaisePropertyChanged(nameof(PermissionsNotEnabled));
            }
        }
        /// <summary>
        /// True only for an Admin session while permissions are off. Other levels never see it,
        /// whatever the setting.
        /// </summary>
        public bool PermissionsNotEnabled => !PermissionsEnabled && UserSessionManager.Instance.CurrentPermissionLevel == PermissionLevel.Admin;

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
        /// Admins can always change their password. Other users can change theirs only while
        /// DisablePasswordChanging is false, and nobody can while logged out. For example, an
        /// Editor with the setting on gets false.
        /// </summary>
        public bool CanChangePassword => IsAuthenticated && (IsAdmin || !DisablePasswordChanging);

        private bool _TeamsAddonEnabled = false;
        public bool TeamsAddonEnabled
        {
            get { return _TeamsAddonEnabled; }
            set
            {
                // The unlock message and feature gate both depend on this flag, so both are raised
                // here.
                this.RaiseAndSetIfChanged(ref _TeamsAddonEnabled, value);
                this.RaisePropertyChanged(nameof(ShowTeamsUnlockMessage));
                this.RaisePropertyChanged(nameof(CanUseTeamsFeatures));
            }
        }

        public bool IsLANLicense
        {
            get
            {
                // Checks the activated license's Type for the host license value. A missing view
                // model or license gives false rather than an exception.
                var licenseVM = LicenseWindowViewModel.Instance;
                return licenseVM?.ActivatedLicense?.Type == License.DEVICE_TYPE.HOST_LICENSE;
            }
        }

        /// <summary>
        /// With a LAN license these two are opposites. Without one, both are false, so neither the
        /// unlock message nor the team features appear.
        /// </summary>
        public bool ShowTeamsUnlockMessage => IsLANLicense && !TeamsAddonEnabled;
        public bool CanUseTeamsFeatures => IsLANLicense && TeamsAddonEnabled;

        // License Tab Properties
        public string LicenseType
        {
            // Reads the license on every get. With no activated license it shows "N/A". A device
            // type with no case here falls back to the enum member's name.
            get
            {
                var license = LicenseWindowViewModel.Instance?.ActivatedLicense?.GetLicense();
                if (license == null) return "N/A";
                return license.DeviceType switch
                {
                    License.DEVICE_TYPE.HOST_LICENSE => "LAN License",
                    License.DEVICE_TYPE.CLOUD_LICENSE => "Cloud License",
                    License.DEVICE_TYPE.SYSTEM_LICENSE => "System License",
                    License.DEVICE_TYPE.USB_LICENSE => "USB License",
                    License.DEVICE_TYPE.ILOK_LICENSE => "iLok License",
                    License.DEVICE_TYPE.TRIAL_LICENSE => "Trial License",
                    License.DEVICE_TYPE.FREE_LICENSE => "Free License",
                    _ => license.DeviceType.ToString()
                };
            }
        }

        public string LicenseSerial
        {
            get
            {
                // Each license property below rebuilds its value on every get and has no change
                // notice of its own. RefreshLicenseInfo raises them after the license changes.
                var license = LicenseWindowViewModel.Instance?.ActivatedLicense?.GetLicense();
                return license?.DeviceSerial ?? "N/A";
            }
        }

        public string TotalLicenses
        {
            get
            {
                var license = LicenseWindowViewModel.Instance?.ActivatedLicense?.GetLicense();
                // When no license exists, the null-conditional makes the whole expression null, so
                // the text becomes "N/A".
                return license?.TotalQuantity.ToString() ?? "N/A";
            }
        }

        public string ActiveLicenses
        {
            get
            {
                var license = LicenseWindowViewModel.Instance?.ActivatedLicense?.GetLicense();
                return license?.Quantity.ToString() ?? "N/A";
            }
        }

        public bool IsOfflineAll
        {
            get
            {
                var license = LicenseWindowViewModel.Instance?.ActivatedLicense?.GetLicense();
                // True only for the value covering both server and clients. With no license this
                // is false, because a null compared to the enum value fails.
                return license?.IsOffline == License.OFFLINE_TYPE.SERVER_AND_CLIENTS;
            }
        }

        public bool IsClientsOfflineLicense
        {
            get
            {
                var license = LicenseWindowViewModel.Instance?.ActivatedLicense?.GetLicense();
                // True for either offline value that includes clients, so IsOfflineAll being true
                // implies this is true as well.
                return license?.IsOffline == License.OFFLINE_TYPE.ONLY_CLIENTS ||
                       license?.IsOffline == License.OFFLINE_TYPE.SERVER_AND_CLIENTS;
            }
        }

        private bool _ServerOfflineMode = false;
        /// <summary>
        /// The settings toggle binds to this value. Setting it never sends anything by itself; only
        /// the toggle command sends a request.
        /// </summary>
        public bool ServerOfflineMode
        {
            get { return _ServerOfflineMode; }
            set { this.RaiseAndSetIfChanged(ref _ServerOfflineMode, value); }
        }
        public ICommand ToggleServerOfflineModeCommand { get; }

        private bool _ClientsOffline = false;
        public bool ClientsOffline
        {
            get { return _ClientsOffline; }
            set { this.RaiseAndSetIfChanged(ref _ClientsOffline, value); }
        }
        public ICommand ToggleClientsOfflineCommand { get; }

        /// <summary>
        /// Once set, these flags stop RefreshLicenseInfo from replacing the matching offline toggle
        /// with the license-derived value. They stay set until ResetOfflineOverrideFlags runs.
        /// </summary>
        private bool _ServerOfflineModeSetFromServer = false;
        private bool _ClientsOfflineModeSetFromServer = false;

        public void SetServerOfflineModeFromServer(bool value)
        {
            // The flag is set before the assignment so that a RefreshLicenseInfo call afterwards
            // keeps this value. Assigning the property sends no request.
            _ServerOfflineModeSetFromServer = true;
            ServerOfflineMode = value;
        }

        public void SetClientsOfflineModeFromServer(bool value)
        {
            // Same ordering as SetServerOfflineModeFromServer, applied to the clients toggle.
            _ClientsOfflineModeSetFromServer = true;
            ClientsOffline = value;
        }

        // Notify that license info has changed
        public void RefreshLicenseInfo()
        {
            // The notices are raised first, then the toggles are seeded from the current license.
            // For example, a license whose offline value is only clients sets ClientsOffline to
            // true and ServerOfflineMode to false, unless the server already reported either
            // value.
            this.RaisePropertyChanged(nameof(LicenseType));
            this.RaisePropertyChanged(nameof(LicenseSerial));
            this.RaisePropertyChanged(nameof(TotalLicenses));
            this.RaisePropertyChanged(nameof(ActiveLicenses));
            this.RaisePropertyChanged(nameof(IsOfflineAll));
            this.RaisePropertyChanged(nameof(IsClientsOfflineLicense));

            // Only override server-reported values if we haven't received one from server
            if (!_ServerOfflineModeSetFromServer)
            {
                ServerOfflineMode = IsOfflineAll;
            }
            if (!_ClientsOfflineModeSetFromServer)
            {
                ClientsOffline = IsClientsOfflineLicense;
            }
        }

        public void ResetOfflineOverrideFlags()
        {
            // Clearing both flags lets the next RefreshLicenseInfo copy the license values into
            // the toggles again.
            _ServerOfflineModeSetFromServer = false;
            _ClientsOfflineModeSetFromServer = false;
        }

        // Shared Databases Tab Properties
        private SharedDatabaseDisplayModel? _SelectedSharedDatabase;
        /// <summary>
        /// Selecting a database asks the server for its teams, but only for admins. Clearing the
        /// selection leaves DatabaseTeams as it was.
        /// </summary>
        public SharedDatabaseDisplayModel? SelectedSharedDatabase
        {
            get { return _SelectedSharedDatabase; }
            set
            {
                this.RaiseAndSetIfChanged(ref _SelectedSharedDatabase, value);
                this.RaisePropertyChanged(nameof(HasSelectedSharedDatabase));
                if (value != null && IsAdmin)
                {
                    RefreshDatabaseTeams();
                }
            }
        }
        public bool HasSelectedSharedDatabase => _SelectedSharedDatabase != null;

        private TeamDisplayModel? _SelectedDatabaseTeam;
        /// <summary>
        /// The row chosen in DatabaseTeams, used only by OnRemoveTeamFromDatabase.
        /// </summary>
        public TeamDisplayModel? SelectedDatabaseTeam
        {
            get { return _SelectedDatabaseTeam; }
            set { this.RaiseAndSetIfChanged(ref _SelectedDatabaseTeam, value); }
        }

        public ICommand UnlockTeamsCommand { get; }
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
        public ICommand RefreshSharedDatabasesCommand { get; }
        public ICommand AssignTeamToDatabaseCommand { get; }
        public ICommand RemoveTeamFromDatabaseCommand { get; }

        /// <summary>
        /// Each command wraps one handler. Many handlers are async void, so an exception not caught
        /// inside one is not observed by the command.
        /// </summary>
        public TeamsOptionViewModel()
        {
            UnlockTeamsCommand = ReactiveCommand.Create(OnUnlockTeams);
            LSLoginCommand = ReactiveCommand.Create(OnLSLogin);
            ChangeMyPasswordCommand = ReactiveCommand.Create(OnChangeMyPassword);
            RefreshUsersCommand = ReactiveCommand.Create(OnRefreshUsers);
            RefreshTeamsCommand = ReactiveCommand.Create(OnRefreshTeams);
            AddUserCommand = ReactiveCommand.Create(OnAddUser);
            EditUserCommand = ReactiveCommand.Create(OnEditUser);
            DeleteUserCommand = ReactiveCommand.Create(OnDeleteUser);
            ChangePasswordCommand = ReactiveCommand.Create(OnChangePassword);
            ManageUserTeamsCommand = ReactiveCommand.Create<UserDisplayModel?>(OnManageUserTeams);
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

            // Removing before adding keeps this object's handlers from being attached twice to the
            // shared session manager. The manager then holds this object through these handlers.
            UserSessionManager.Instance.LoginSuccess -= OnLoginSuccess;
            UserSessionManager.Instance.LogoutSuccess -= OnLogoutSuccess;

            UserSessionManager.Instance.LoginSuccess += OnLoginSuccess;
            UserSessionManager.Instance.LogoutSuccess += OnLogoutSuccess;

            // Fills LSUserName and LSPassword from the stored options so the login form opens
            // pre-filled.
            LoadSavedCredentials();
        }

        private void LoadSavedCredentials()
        {
            try
            {
                string savedUsername = elvezoOptions.Instance.MainOption.LLSUserName;
                string savedPassword = elvezoOptions.Instance.MainOption.LLSPassword;
                // The key comes from the activated license, so credentials saved under one
                // license's UserID can only be read back with that same UserID.
                string key = GetKey();

                Utils.DeepLogWrite($"LoadSavedCredentials: HasStoredUsername={!string.IsNullOrEmpty(savedUsername)}, HasStoredPassword={!string.IsNullOrEmpty(savedPassword)}");

                if (!string.IsNullOrEmpty(savedUsername))
                {
                    // The username uses the plain key and the password uses the key plus the salt.
                    // OnLoginSuccess encrypts with the same pairs, and changing one side alone
                    // would stop the stored values from decrypting.
                    string decryptedUsername = Encryption.DecryptWithoutPrefix(savedUsername, key);
                    Utils.DeepLogWrite($"LoadSavedCredentials: Decrypted username='{decryptedUsername}' (length={decryptedUsername?.Length ?? 0})");
                    // Each field is assigned as soon as it is decrypted. If the password step
                    // throws, the username stays loaded and the catch below only logs the error.
                    LSUserName = decryptedUsername;
                }
                if (!string.IsNullOrEmpty(savedPassword))
                {
                    string decryptedPassword = Encryption.DecryptWithoutPrefix(savedPassword, key + GetSalt());
                    Utils.DeepLogWrite($"LoadSavedCredentials: Decrypted password length={decryptedPassword?.Length ?? 0}");
                    LSPassword = decryptedPassword;
                }
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, $"Error loading saved credentials: {ex.Message}");
            }
        }

        public void TryAutoLogin()
        {
            // Each guard in turn needs a LAN license, the Teams addon, and no active session, and
            // every skip is logged with its reason. Only then are the credentials loaded.
            if (IsLANLicense == false)
            {
                Utils.DeepLogWrite("TryAutoLogin: Skipped - not running with LAN license");
                return;
            }

            if (!TeamsAddonEnabled)
            {
                Utils.DeepLogWrite("TryAutoLogin: Skipped - Teams Addon not enabled");
                return;
            }

            if (UserSessionManager.Instance.IsAuthenticated)
            {
                Utils.DeepLogWrite("TryAutoLogin: Skipped - already authenticated");
                return;
            }

            // Reloading here overwrites anything typed into the username and password fields since
            // construction with the stored values.
            LoadSavedCredentials();

            if (string.IsNullOrEmpty(LSUserName) || string.IsNullOrEmpty(LSPassword))
            {
                Utils.DeepLogWrite("TryAutoLogin: Skipped - no saved credentials");
                return;
            }

            Utils.DeepLogWrite("TryAutoLogin: Attempting auto-login for user: " + LSUserName);

            // Runs on a thread-pool thread without awaiting, so TryAutoLogin returns at once. The
            // 500 ms delay comes before the request, and the outcome only shows up later through
            // OnLoginSuccess or the error messages in SendUserLoginRequest.
            _ = Task.Run(async () =>
            {
                await Task.Delay(500);
                await SendUserLoginRequest(LSUserName, LSPassword, isAutoLogin: true);
            });
        }

        private string GetKey()
        {
            // Fixed fallback key used when no license is activated. Once a license is active, its
            // UserID takes over, so values encrypted before activation no longer decrypt with the
            // key in use.
            string key = "20251031";
            if (LicenseWindowViewModel.Instance.ActivatedLicense != null)
            {
                key = LicenseWindowViewModel.Instance.ActivatedLicense.GetLicense().UserID;
            }
            return key;
        }

        private string GetSalt()
        {
            // Appended to the key only for the password, which gives it a different key from the
            // username.
            return "elvezo";
        }

        private async void OnLSLogin()
        {
            // The command toggles between login and logout. Logout awaits the server request
            // first, because SendUserLogoutRequest reads the session token from the session
            // manager while the session is still active.
            if (IsAuthenticated)
            {
                // Logout - send the request before clearing saved credentials
                await SendUserLogoutRequest();
                UserSessionManager.Instance.Logout();
                // Blanking and saving the stored credentials makes the next TryAutoLogin stop at
                // its no-saved-credentials check.
                elvezoOptions.Instance.MainOption.LLSUserName = string.Empty;
                elvezoOptions.Instance.MainOption.LLSPassword = string.Empty;
                elvezoOptions.Instance.SaveMainOption();
                Utils.DeepLogWrite("Cleared saved login credentials");
            }
            else
            {
                // Both fields must be non-empty. A whitespace-only value passes this check and is
                // sent as is.
                if (string.IsNullOrEmpty(LSUserName) || string.IsNullOrEmpty(LSPassword))
                {
                    Utils.ShowMessage(LogEventType.Warning, "Login Failed", "Username and password are required.");
                    return;
                }

                // The request only sends the credentials. Success arrives through the session
                // manager's LoginSuccess event, which runs OnLoginSuccess.
                await SendUserLoginRequest(LSUserName, LSPassword, isAutoLogin: false);
            }
        }

        private async Task SendUserLoginRequest(string username, string password, bool isAutoLogin = false)
        {
            Utils.DeepLogWrite("SendUserLoginRequest: Checking connection to LLS");

            // Tries to establish the connection before the client is fetched. The second check
            // below still catches a client that is missing or disconnected after that attempt.
            if (!LicenseWindowViewModel.Instance.TryConnectToLLS())
            {
                Utils.LogWrite(LogEventType.Warning, "SendUserLoginRequest: Failed to connect to License Server");
                Utils.ShowMessage(LogEventType.Warning, "Connection Error", "Could not connect to License Server. Please check that the License Server is running and the IP address is correct.");
                return;
            }

            var lsClient = GetLSClient();
            if (lsClient == null || !lsClient.Connected)
            {
                Utils.ShowMessage(LogEventType.Warning, "Connection Error", "Not connected to License Server");
                return;
            }

            try
            {
                // Sends the message type's enum name with a dictionary payload. IsAutoLogin
                // travels with the request and comes back on the login event, which OnLoginSuccess
                // uses to choose the log level.
                await lsClient.SendAsync(License.MESSAGE_TYPE.REQUEST_USER_LOGIN.ToString(), new Dictionary<string, object>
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
                Utils.LogWrite(LogEventType.Error, $"Error sending login request: {ex.Message}");
                Utils.ShowMessage(LogEventType.Error, "Login Failed", $"Failed to send login request: {ex.Message}");
            }
        }

        private async Task SendUserLogoutRequest()
        {
            // Unlike most senders, this one returns silently when there is no connection or no
            // session token. A failure is logged but not shown, so logout goes on locally in every
            // case.
            var lsClient = GetLSClient();
            if (lsClient == null || !lsClient.Connected)
                return;

            try
            {
                string sessionToken = UserSessionManager.Instance.SessionToken;
                if (!string.IsNullOrEmpty(sessionToken))
                {
                    await lsClient.SendAsync(License.MESSAGE_TYPE.REQUEST_USER_LOGOUT.ToString(), new Dictionary<string, object>
                    {
                        { "SessionToken", sessionToken }
                    });
                    Utils.DeepLogWrite("Sent REQUEST_USER_LOGOUT");
                }
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, $"Error sending logout request: {ex.Message}");
            }
        }

        private Tcp.BHTcpClient GetLSClient()
        {
            return LicenseWindowViewModel.Instance.GetLSClient();
        }

        private async void OnChangeMyPassword()
        {
            if (!IsAuthenticated)
            {
                Utils.ShowMessage(LogEventType.Warning, "Not Logged In", "You must be logged in to change your password.");
                return;
            }

            Utils.DeepLogWrite("Change My Password clicked");

            // Any of the first two prompts that comes back empty or whitespace cancels without a
            // message. The confirm prompt is compared exactly, so leaving it empty after typing a
            // new password counts as a mismatch.
            string currentPassword = await Utils.ShowInputDialog("Change Password", "Enter your current password:", "", "", false);
            if (string.IsNullOrWhiteSpace(currentPassword)) return;

            string newPassword = await Utils.ShowInputDialog("Change Password", "Enter new password:", "", "", false);
            if (string.IsNullOrWhiteSpace(newPassword)) return;

            string confirmPassword = await Utils.ShowInputDialog("Change Password", "Confirm new password:", "", "", false);
            if (newPassword != confirmPassword)
            {
                Utils.ShowMessage(LogEventType.Warning, "Password Mismatch", "Passwords do not match. Please try again.");
                return;
            }

            // The current password goes to the server for checking. Nothing is verified locally.
            await SendChangeMyPasswordRequest(currentPassword, newPassword);
        }

        /// <summary>
        /// Sends the user's own session token with both passwords. The server's accept or reject
        /// reply is handled outside this method.
        /// </summary>
        private async Task SendChangeMyPasswordRequest(string currentPassword, string newPassword)
        {
            var lsClient = GetLSClient();
            if (lsClient == null || !lsClient.Connected)
            {
                Utils.ShowMessage(LogEventType.Warning, "Connection Error", "Not connected to License Server");
                return;
            }

            try
            {
                string sessionToken = UserSessionManager.Instance.SessionToken;
                await lsClient.SendAsync(License.MESSAGE_TYPE.REQUEST_CHANGE_MY_PASSWORD.ToString(), new Dictionary<string, object>
                {
                    { "SessionToken", sessionToken },
                    { "CurrentPassword", currentPassword },
                    { "NewPassword", newPassword }
                });

                Utils.DeepLogWrite("Sent REQUEST_CHANGE_MY_PASSWORD");
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, $"Error changing password: {ex.Message}");
                Utils.ShowMessage(LogEventType.Error, "Change Password Failed", $"Failed to change password: {ex.Message}");
            }
        }

        private async void OnAddUser()
        {
            // Each admin action repeats the login and Admin check in the handler itself, so it
            // holds even when the command is invoked while the button should be hidden.
            if (!IsAuthenticated || !IsAdmin)
            {
                Utils.ShowMessage(LogEventType.Warning, "Permission Denied:", "Only administrators can add users.");
                return;
            }

            Utils.DeepLogWrite("Add User clicked");

            string username = await Utils.ShowInputDialog("Create New User:", "Enter username:", "", "", false);
            // An empty username cancels quietly, while an empty password shows a warning, because
            // the password is required and there is no other way back out.
            if (string.IsNullOrWhiteSpace(username)) return;

            string password = await Utils.ShowInputDialog("Create New User:", $"Enter password for '{username}':", "", "", false);
            if (string.IsNullOrWhiteSpace(password))
            {
                Utils.ShowMessage(LogEventType.Warning, "Password Required", "Password is required.");
                return;
            }

            string? email = await Utils.ShowInputDialog("Create New User:", $"Enter email for '{username}': (Optional)", "", "", false);
            // A null reply cancels the whole flow, while an empty string is accepted as no email.
            if (email == null) return;

            if (!IsValidEmailOrEmpty(email))
            {
                Utils.ShowMessage(LogEventType.Warning, "Invalid Email:", "Email must contain '@' symbol.");
                return;
            }

            // Offers "1" as the default answer. Only the whole numbers 0 through 3 pass. For
            // example, "4", "-1" and "two" all show the invalid-input warning and create nothing.
            string permissionInput = await Utils.ShowInputDialog("Create New User", "Enter permission level:\n0 = Reader (read-only)\n1 = Editor (can edit metadata/groups)\n2 = Curator (can add/remove files)\n3 = Admin (full access)", "", "1", false);
            if (!int.TryParse(permissionInput, out int permission) || permission < 0 || permission > 3)
            {
                Utils.ShowMessage(LogEventType.Warning, "Invalid Input", "Permission level must be 0, 1, 2, or 3.");
                return;
            }

            Utils.DeepLogWrite($"Creating user: {username}");
            // By this point email cannot be null, so the coalesce only satisfies the nullable
            // type.
            await SendUserCreateRequest(username, email ?? "", password, permission);
        }

        private async void OnEditUser()
        {
            // The selection check comes before the permission check, so a non-admin with nothing
            // selected sees the selection warning.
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

            Utils.DeepLogWrite($"Edit User clicked: {SelectedUser.Username}");

            string? username = await Utils.ShowInputDialog("Edit User", "Username:", "", SelectedUser.Username, false);
            // Only a null reply cancels. The username and email prompts are pre-filled with the
            // current values, so accepting both unchanged still sends an update.
            if (username == null) return;

            string? email = await Utils.ShowInputDialog("Edit User", $"Email for '{username}' (Optional):", "", SelectedUser.Email, false);
            if (email == null) return;

            if (!IsValidEmailOrEmpty(email))
            {
                Utils.ShowMessage(LogEventType.Warning, "Invalid Email:", "Email must contain '@' symbol.");
                return;
            }

            // Maps the displayed level name back to its enum value so the update leaves the
            // permission as it was. Any other text falls back to 1, the same default the add
            // dialog offers.
            int currentPermission = SelectedUser.Permission switch
            {
                "Reader" => (int)PermissionLevel.Reader,
                "Editor" => (int)PermissionLevel.Editor,
                "Curator" => (int)PermissionLevel.Curator,
                "Admin" => (int)PermissionLevel.Admin,
                _ => 1
            };

            await SendUserUpdateRequest(SelectedUser.UserId, username, email ?? "", currentPermission);
        }

        /// <summary>
        /// Changes only the username and sends the stored email and permission back unchanged. An
        /// unchanged name or a cancel returns without a request.
        /// </summary>
        public async void EditUserUsername()
        {
            if (SelectedUser == null) return;

            if (!IsAuthenticated || !IsAdmin)
            {
                Utils.ShowMessage(LogEventType.Warning, "Permission Denied:", "Only administrators can edit users.");
                return;
            }

            Utils.DeepLogWrite($"Edit Username clicked: {SelectedUser.Username}");

            string? username = await Utils.ShowInputDialog("Edit Username:", "", "", SelectedUser.Username, false);
            // The equality check is case-sensitive, so changing only letter case still sends an
            // update.
            if (username == null || username == SelectedUser.Username) return;

            int currentPermission = SelectedUser.Permission switch
            {
                "Reader" => (int)PermissionLevel.Reader,
                "Editor" => (int)PermissionLevel.Editor,
                "Curator" => (int)PermissionLevel.Curator,
                "Admin" => (int)PermissionLevel.Admin,
                _ => 1
            };

            await SendUserUpdateRequest(SelectedUser.UserId, username, SelectedUser.Email, currentPermission);
        }

        /// <summary>
        /// Like EditUserUsername, but for the email, with the same '@' check used in the add and
        /// edit flows.
        /// </summary>
        public async void EditUserEmail()
        {
            if (SelectedUser == null) return;

            if (!IsAuthenticated || !IsAdmin)
            {
                Utils.ShowMessage(LogEventType.Warning, "Permission Denied:", "Only administrators can edit users.");
                return;
            }

            Utils.DeepLogWrite($"Edit Email clicked for: {SelectedUser.Username}");

            string? email = await Utils.ShowInputDialog("Edit Email:", $"Change email for '{SelectedUser.Username}'", "", SelectedUser.Email, false);
            if (email == null || email == SelectedUser.Email) return;

            if (!IsValidEmailOrEmpty(email))
            {
                Utils.ShowMessage(LogEventType.Warning, "Invalid Emai:l", "Email must contain '@' symbol.");
                return;
            }

            int currentPermission = SelectedUser.Permission switch
            {
                "Reader" => (int)PermissionLevel.Reader,
                "Editor" => (int)PermissionLevel.Editor,
                "Curator" => (int)PermissionLevel.Curator,
                "Admin" => (int)PermissionLevel.Admin,
                _ => 1
            };

            await SendUserUpdateRequest(SelectedUser.UserId, SelectedUser.Username, email, currentPermission);
        }

        /// <summary>
        /// Rules: null or empty passes. Any other value needs an '@'. For example, "a" and "ab"
        /// fail and "a@b" passes.
        /// </summary>
        private bool IsValidEmailOrEmpty(string? email)
        {
            if (string.IsNullOrEmpty(email)) return true;
            if (!email.Contains('@')) return false;
            return true;
        }

        /// <summary>
        /// Looks the user up in the current Users list, so an ID not present there returns quietly.
        /// </summary>
        public async void UpdateUserPermission(long userId, int newPermissionLevel)
        {
            if (!IsAuthenticated || !IsAdmin)
            {
                Utils.ShowMessage(LogEventType.Warning, "Permission Denied:", "Only administrators can change user permissions.");
                return;
            }

            var user = Users.FirstOrDefault(u => u.UserId == userId);
            if (user == null) return;

            // Blocks an admin from setting their own account to any level numerically below Admin.
            // Keeping Admin is allowed.
            if (userId == UserSessionManager.Instance.CurrentUserId && newPermissionLevel < (int)PermissionLevel.Admin)
            {
                Utils.ShowMessage(LogEventType.Warning, "Cannot Demote Self", "You cannot change your own permission level. Have another administrator change it if needed.");
                // After the short pause the user list is reloaded, so the server's data replaces
                // whatever level the UI had already shown.
                await Task.Delay(100);
                OnRefreshUsers();
                return;
            }

            try
            {
                // Username and email are taken from the cached list entry, so only the permission
                // changes on the server.
                await SendUserUpdateRequest(userId, user.Username, user.Email, newPermissionLevel);
                Utils.DeepLogWrite($"Updated permission for user {user.Username} to level {newPermissionLevel}");
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, $"Error updating user permission: {ex.Message}");
            }
        }

        /// <summary>
        /// Checks permission, then only points the admin to the Teams tab. Membership is edited
        /// through ManageMembersCommand or ToggleUserTeamMembership.
        /// </summary>
        private void OnManageUserTeams(UserDisplayModel? user)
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
        /// Assigned in the constructor like the get-only commands. It also has a setter, so code
        /// outside can replace it.
        /// </summary>
        public ICommand LSLoginCommand { get; set; }

        private async void OnDeleteUser()
        {
            // A non-empty multi-selection wins over SelectedUser. ToList takes a snapshot, so
            // selection changes while the dialog is open don't alter the set being deleted.
            var usersToDelete = SelectedUsers != null && SelectedUsers.Count > 0
                ? SelectedUsers.ToList()
                : (SelectedUser != null ? new List<UserDisplayModel> { SelectedUser } : new List<UserDisplayModel>());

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
                var usernames = string.Join("\n• ", usersToDelete.Select(u => u.Username));
                // For three users the text counts 3 and lists each username on its own line,
                // prefixed with a bullet.
                message = $"Are you sure you want to delete {usersToDelete.Count} users?\n\n• {usernames}\n\nThis action cannot be undone.";
            }

            var dialog = new BHContentDialog()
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

            // Requests go out one at a time in selection order. A missing connection shows a
            // warning for each user rather than stopping the loop.
            foreach (var user in usersToDelete)
            {
                Utils.DeepLogWrite($"Deleting user: {user.Username} (ID: {user.UserId})");
                await SendUserDeleteRequest(user.UserId);
            }
        }

        /// <summary>
        /// Admin reset of another user's password. Unlike OnChangeMyPassword, no current password
        /// is asked for or sent.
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

            Utils.DeepLogWrite($"Change Password clicked: {SelectedUser.Username}");

            string password = await Utils.ShowInputDialog("Change Password", $"Enter new password for '{SelectedUser.Username}':", "", "", false);
            if (string.IsNullOrWhiteSpace(password)) return;

            string confirmPassword = await Utils.ShowInputDialog("Change Password", "Confirm new password:", "", "", false);
            if (password != confirmPassword)
            {
                Utils.ShowMessage(LogEventType.Warning, "Password Mismatch", "Passwords do not match. Please try again.");
                return;
            }

            await SendChangePasswordRequest(SelectedUser.UserId, password);
        }

        private async void OnRefreshUsers()
        {
            // Fails silently, with a log entry only, because this also runs after login and from
            // other refresh paths where a warning would be noise.
            if (!IsAuthenticated || !IsAdmin)
            {
                Utils.DeepLogWrite("Refresh Users: Not authenticated or not admin");
                return;
            }

            Utils.DeepLogWrite("Refreshing user list from LLS");
            await SendUserListRequest();
        }

        /// <summary>
        /// Public entry for code outside this class. It is fire-and-forget, because the handler is
        /// async void.
        /// </summary>
        public void RefreshUsers() => OnRefreshUsers();

        private async void OnAddTeam()
        {
            if (!IsAuthenticated || !IsAdmin)
            {
                Utils.ShowMessage(LogEventType.Warning, "Permission Denied!", "Only admins can add teams.");
                return;
            }

            Utils.DeepLogWrite($"Create Team Clicked...");

            // Only the name is asked for. SendTeamCreateRequest adds a fixed default permission
            // level.
            string? teamName = await Utils.ShowInputDialog("Create Team:", "", "", "", false);
            if (string.IsNullOrWhiteSpace(teamName)) return;

            Utils.DeepLogWrite($"Creating Team: {teamName}");
            await SendTeamCreateRequest(teamName);
        }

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

            Utils.DeepLogWrite($"Edit Team clicked: {SelectedTeam.Name}");

            // The prompt is pre-filled with the current name. An empty or whitespace result
            // cancels, while an unchanged name still sends an update.
            string? teamName = await Utils.ShowInputDialog("Rename Team:", "", "", SelectedTeam.Name, false);
            if (string.IsNullOrWhiteSpace(teamName)) return;

            await SendTeamUpdateRequest(SelectedTeam.TeamId, teamName);
        }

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

            var dialog = new BHContentDialog()
            {
                Title = "Delete Team:",
                Content = $"Are you sure you want to delete '{SelectedTeam.Name}'? \r\n\r\nThis action cannot be undone.",
                PrimaryButtonText = "Delete",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Close
            };

            var result = await dialog.ShowAsync();
            if (result != ContentDialogResult.Primary) return;

            Utils.DeepLogWrite($"Deleting team: {SelectedTeam.Name} (ID: {SelectedTeam.TeamId})");
            await SendTeamDeleteRequest(SelectedTeam.TeamId);
        }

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

            Utils.DeepLogWrite($"Manage Members clicked: {SelectedTeam.Name}");

            // Opens the team member dialog. Its add and remove actions go to the server as each
            // change is made.
            await ShowTeamMemberManagementDialog();
        }

        private async Task ShowTeamMemberManagementDialog()
        {
            try
            {
                // Membership is decided by team name inside each user's comma-separated Teams
                // text, not by team id.
                var teamMembers = Users.Where(u => IsTeamInList(u.Teams, SelectedTeam!.Name)).ToList();

                var viewModel = new TeamMemberManagementViewModel();
                viewModel.Initialize(SelectedTeam!.Name, Users.ToList(), teamMembers);

                // Handle UserAddedToTeam event
                viewModel.UserAddedToTeam += async (sender, e) =>
                {
                    // Each add or remove inside the dialog sends its request right away, using the
                    // team selected when the event fires.
                    await SendAddUserToTeamRequest(e.User.UserId, SelectedTeam!.TeamId);
                };

                // Handle UserRemovedFromTeam event
                viewModel.UserRemovedFromTeam += async (sender, e) =>
                {
                    await SendRemoveUserFromTeamRequest(e.User.UserId, SelectedTeam!.TeamId);
                };

                var dialog = new BHContentDialog
                {
                    Title = "",
                    Content = new TeamMemberManagementDialog
                    {
                        DataContext = viewModel
                    },
                    CloseButtonText = "",
                    DefaultButton = ContentDialogButton.None,
                    MaxWidth = 1000,
                    MaxHeight = 700
                };

                // Track if close was requested from inside the dialog
                bool dialogClosed = false;
                // The flag makes repeated close requests hide the dialog only once. Hide is posted
                // to the UI thread because the event may be raised elsewhere.
                viewModel.CloseRequested += (sender, e) =>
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

                await dialog.ShowAsync();
                // Once the dialog closes for any reason, the user list is requested again so the
                // Teams text reflects the changes made inside it.
                OnRefreshUsers();
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, $"Error showing team member management dialog: {ex.Message}");
                Utils.ShowMessage(LogEventType.Error, "Error", $"Failed to show team member dialog: {ex.Message}");
            }
        }

        /// <summary>
        /// Text-based fallback for adding a member. Users are listed with 1-based numbers.
        /// </summary>
        private async Task ShowAddUserToTeamDialog()
        {
            if (Users == null || Users.Count == 0)
            {
                Utils.ShowMessage(LogEventType.Warning, "No Users", "No users available to add.");
                return;
            }

            var userListDisplay = string.Join("\n", Users.Select((u, index) => $"{index + 1}. {u.Username} ({u.Permission})"));
            var message = $"Team: {SelectedTeam!.Name}\n\nAvailable users:\n{userListDisplay}\n\nEnter user number or username:";

            string? input = await Utils.ShowInputDialog("Add User to Team", message, "", "", false);
            if (string.IsNullOrWhiteSpace(input)) return;

            UserDisplayModel? selectedUser = null;

            // A number in range wins. For example, "2" picks Users[1]. Anything else is matched as
            // a username, ignoring case. A numeric username can therefore only be picked by its
            // list number when that number is in range.
            if (int.TryParse(input, out int selection) && selection >= 1 && selection <= Users.Count)
            {
                selectedUser = Users[selection - 1];
            }
            else
            {
                selectedUser = Users.FirstOrDefault(u => u.Username.Equals(input, StringComparison.OrdinalIgnoreCase));
            }

            if (selectedUser != null)
            {
                await SendAddUserToTeamRequest(selectedUser.UserId, SelectedTeam!.TeamId);
            }
            else
            {
                Utils.ShowMessage(LogEventType.Warning, "Invalid Selection", $"Could not find user '{input}'.");
            }
        }

        private async Task ShowRemoveUserFromTeamDialog()
        {
            try
            {
                // The numbers shown and accepted here count only the team's current members, not
                // all users, so "1" means the first member listed.
                var teamMembers = Users.Where(u => IsTeamInList(u.Teams, SelectedTeam!.Name)).ToList();

                if (teamMembers.Count == 0)
                {
                    Utils.ShowMessage(LogEventType.Info, "No Members", $"Team '{SelectedTeam!.Name}' has no members.");
                    return;
                }

                var memberListDisplay = string.Join("\n", teamMembers.Select((u, index) => $"{index + 1}. {u.Username} ({u.Permission})"));
                var message = $"Team: {SelectedTeam!.Name}\n\nCurrent members:\n{memberListDisplay}\n\nEnter user number or username to remove:";

                string? input = await Utils.ShowInputDialog("Remove User from Team", message, "", "", false);
                if (string.IsNullOrWhiteSpace(input)) return;

                UserDisplayModel? selectedUser = null;

                if (int.TryParse(input, out int selection) && selection >= 1 && selection <= teamMembers.Count)
                {
                    selectedUser = teamMembers[selection - 1];
                }
                else
                {
                    selectedUser = teamMembers.FirstOrDefault(u => u.Username.Equals(input, StringComparison.OrdinalIgnoreCase));
                }

                if (selectedUser != null)
                {
                    await SendRemoveUserFromTeamRequest(selectedUser.UserId, SelectedTeam!.TeamId);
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

        private async void OnRefreshTeams()
        {
            // Same silent guard as OnRefreshUsers, for the same reason.
            if (!IsAuthenticated || !IsAdmin)
            {
                Utils.DeepLogWrite("Refresh Teams: Not authenticated or not admin");
                return;
            }

            Utils.DeepLogWrite("Refreshing team list from LLS");
            await SendTeamListRequest();
        }

        public void RefreshTeams() => OnRefreshTeams();

        /// <summary>
        /// Stores the team ID that should be preserved after refresh.
        /// </summary>
        public long? PendingSelectedTeamId { get; set; }

        /// <summary>
        /// Refreshes users and teams while preserving the selected team.
        /// </summary>
        public void RefreshUsersAndTeamsPreservingSelection()
        {
            // The id is saved before the requests go out, because the replies arrive later and may
            // replace Teams and the selection. The code handling the team list reply is expected
            // to call RestorePendingTeamSelection.
            PendingSelectedTeamId = SelectedTeam?.TeamId;
            Utils.DeepLogWrite($"RefreshUsersAndTeamsPreservingSelection: Saving TeamId={PendingSelectedTeamId}");
            RefreshUsers();
            RefreshTeams();
        }

        /// <summary>
        /// Restores the selected team after refresh using the pending team ID.
        /// </summary>
        public void RestorePendingTeamSelection()
        {
            // One-shot: the pending id is cleared whether or not a matching team is found. A later
            // refresh without a new save restores nothing.
            if (PendingSelectedTeamId.HasValue)
            {
                var teamToRestore = Teams.FirstOrDefault(t => t.TeamId == PendingSelectedTeamId.Value);
                if (teamToRestore != null)
                {
                    // Assigning through the property also recomputes every user's membership flag
                    // for the restored team.
                    SelectedTeam = teamToRestore;
                    Utils.DeepLogWrite($"RestorePendingTeamSelection: Restored selection to {teamToRestore.Name}");
                }
                PendingSelectedTeamId = null;
            }
        }

        public void UpdateUserTeamMembership()
        {
            // With no team selected every flag is cleared, so no user shows as a member of a stale
            // team.
            if (SelectedTeam == null)
            {
                foreach (var user in Users)
                {
                    user.IsMemberOfSelectedTeam = false;
                }
                return;
            }

            foreach (var user in Users)
            {
                user.IsMemberOfSelectedTeam = IsTeamInList(user.Teams, SelectedTeam.Name);
            }
        }

        private static bool IsTeamInList(string? teams, string teamName)
        {
            // Splits on the exact separator ", " and compares whole entries with case. For
            // example, "Alpha, Beta" contains "Beta", but "Alpha,Beta" and "beta" do not match,
            // and "Be" never matches as a part.
            return teams != null && teams.Split(new[] { ", " }, StringSplitOptions.RemoveEmptyEntries).Contains(teamName);
        }

        public async void ToggleUserTeamMembership(UserDisplayModel? user)
        {
            // Returns quietly without a user or a team, since the membership toggle only makes
            // sense against a selected team.
            if (user == null || SelectedTeam == null)
                return;

            if (!IsAuthenticated || !IsAdmin)
            {
                Utils.ShowMessage(LogEventType.Warning, "Permission Denied:", "Only administrators can manage team members.");
                return;
            }

            // Save team selection before making changes
            var savedTeamForToggle = SelectedTeam;
            // The team and its id are captured before any await, so the request targets the team
            // selected when the toggle was clicked, even if the selection changes during the call.
            var savedTeamIdForToggle = SelectedTeam.TeamId;

            try
            {
                // The direction comes from the cached flag set by UpdateUserTeamMembership, not
                // from the server. A stale flag sends the opposite request.
                if (user.IsMemberOfSelectedTeam)
                {
                    await SendRemoveUserFromTeamRequest(user.UserId, savedTeamIdForToggle);
                    Utils.DeepLogWrite($"Toggled: Removed {user.Username} from {savedTeamForToggle.Name}");
                }
                else
                {
                    await SendAddUserToTeamRequest(user.UserId, savedTeamIdForToggle);
                    Utils.DeepLogWrite($"Toggled: Added {user.Username} to {savedTeamForToggle.Name}");
                }

                // Ensure team selection is preserved after refresh from LLS
                if (SelectedTeam == null && savedTeamForToggle != null)
                {
                    SelectedTeam = savedTeamForToggle;
                }
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, $"Error toggling team membership: {ex.Message}");
                Utils.ShowMessage(LogEventType.Error, "Error", $"Failed to update team membership: {ex.Message}");
            }
        }

        private async void OnTogglePermissions()
        {
            if (!IsAdmin)
            {
                Utils.ShowMessage(LogEventType.Warning, "Permission Denied:", "Only administrators can toggle permissions.");
                return;
            }

            // Sends the current value of PermissionsEnabled, so the bound toggle must already have
            // changed it when the command runs. Non-admins get a message, and the value is not
            // reverted here.
            bool newValue = PermissionsEnabled;
            Utils.DeepLogWrite($"Toggling permissions to: {newValue}");
            await SendTogglePermissionsRequest(newValue);
        }

        private async void OnToggleDisablePasswordChanging()
        {
            if (!IsAdmin)
            {
                Utils.ShowMessage(LogEventType.Warning, "Permission Denied:", "Only administrators can change this setting.");
                return;
            }

            // Same pattern as OnTogglePermissions. The bound value is taken as the new setting and
            // sent to the server.
            bool newValue = DisablePasswordChanging;
            Utils.DeepLogWrite($"Toggling disable password changing to: {newValue}");
            await SendTogglePasswordChangingRequest(newValue);
        }

        private void OnUnlockTeams()
        {
            try
            {
                var url = "https://teams-info.example/kb/teams/";
                // UseShellExecute lets the operating system open the link in its default handler.
                // Failures are only logged.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = url, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, $"Failed to open unlock URL: {ex.Message}");
            }
        }

        private async void OnToggleClientsOffline()
        {
            if (!IsAdmin)
            {
                Utils.ShowMessage(LogEventType.Warning, "Permission Denied:", "Only administrators can change this setting.");
                // For non-admins the toggle has already flipped, so it is flipped back. Setting
                // the property does not run the command again.
                ClientsOffline = !ClientsOffline;
                return;
            }

            // Admins send the value the toggle now holds. The local value is not rolled back if
            // the request fails.
            bool newValue = ClientsOffline;
            Utils.DeepLogWrite($"Clients offline mode changed to: {newValue}");
            await SendSetClientsOfflineRequest(newValue);
        }

        private async void OnToggleServerOfflineMode()
        {
            if (!IsAdmin)
            {
                Utils.ShowMessage(LogEventType.Warning, "Permission Denied:", "Only administrators can change this setting.");
                // Non-admins get the flipped toggle undone, as with the clients toggle.
                ServerOfflineMode = !ServerOfflineMode;
                return;
            }

            // Only turning offline mode off is sent. An attempt to turn it on is reverted locally
            // and explained, and no request goes out.
            bool newValue = ServerOfflineMode;
            // Check if user is trying to enable offline mode without license permission
            if (newValue == true)
            {
                // User is trying to enable offline mode - not allowed unless license specifies it
                // Reset the toggle and show message
                ServerOfflineMode = false;

                Utils.ShowMessage(LogEventType.Warning, "Cannot Enable Offline Mode",
                    "Offline mode can only be enabled in your license by ElveZo Support.\n\n" +
                    "Please contact support@support-desk.example if you need this feature enabled.");

                Utils.DeepLogWrite("User tried to enable server offline mode - prevented (requires license change)");
                return;
            }

            // User is trying to disable offline mode (or already disabled)
            // Allow admin to override - this will set server_offline back to "false"
            Utils.DeepLogWrite($"Server offline mode disabled by admin (overriding license setting)");
            // Always sends false, because the enabling case has already returned above.
            await SendSetServerOfflineRequest(false);
        }

        /// <summary>
        /// The sender methods from here down share one shape: fetch the client, stop with a warning
        /// if it is missing or disconnected, send the message name with the session token and
        /// arguments, then log. Exceptions are caught, logged and shown. Replies are handled
        /// outside this class.
        /// </summary>
        private async Task SendUserListRequest()
        {
            var lsClient = GetLSClient();
            if (lsClient == null || !lsClient.Connected)
            {
                // This and the team list sender also write a log entry when not connected, because
                // they are reached from background refreshes.
                Utils.LogWrite(LogEventType.Warning, "Cannot refresh users: Not connected to License Server");
                Utils.ShowMessage(LogEventType.Warning, "Connection Error", "Not connected to License Server");
                return;
            }

            try
            {
                string sessionToken = UserSessionManager.Instance.SessionToken;
                await lsClient.SendAsync(License.MESSAGE_TYPE.REQUEST_LIST_USERS.ToString(), new Dictionary<string, object>
                {
                    { "SessionToken", sessionToken }
                });

                Utils.DeepLogWrite("Sent REQUEST_LIST_USERS to LLS");
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, $"Error sending user list request: {ex.Message}");
                Utils.ShowMessage(LogEventType.Error, "Request Failed", $"Failed to request user list: {ex.Message}");
            }
        }

        private async Task SendUserCreateRequest(string username, string email, string password, int permission)
        {
            var lsClient = GetLSClient();
            if (lsClient == null || !lsClient.Connected)
            {
                Utils.ShowMessage(LogEventType.Warning, "Connection Error", "Not connected to License Server");
                return;
            }

            try
            {
                string sessionToken = UserSessionManager.Instance.SessionToken;
                // The permission travels as the raw 0 to 3 number chosen in OnAddUser.
                await lsClient.SendAsync(License.MESSAGE_TYPE.REQUEST_CREATE_USER.ToString(), new Dictionary<string, object>
                {
                    { "SessionToken", sessionToken },
                    { "Username", username },
                    { "Email", email },
                    { "Password", password },
                    { "PermissionLevel", permission }
                });

                Utils.DeepLogWrite($"Sent REQUEST_CREATE_USER for {username}");
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, $"Error creating user: {ex.Message}");
                Utils.ShowMessage(LogEventType.Error, "Create Failed", $"Failed to create user: {ex.Message}");
            }
        }

        private async Task SendUserUpdateRequest(long userId, string username, string email, int permission)
        {
            var lsClient = GetLSClient();
            if (lsClient == null || !lsClient.Connected)
            {
                Utils.ShowMessage(LogEventType.Warning, "Connection Error", "Not connected to License Server");
                return;
            }

            try
            {
                string sessionToken = UserSessionManager.Instance.SessionToken;
                // Sends every editable field each time, so each edit path must pass the unchanged
                // fields with their current values.
                await lsClient.SendAsync(License.MESSAGE_TYPE.REQUEST_UPDATE_USER.ToString(), new Dictionary<string, object>
                {
                    { "SessionToken", sessionToken },
                    { "UserId", userId },
                    { "Username", username },
                    { "Email", email },
                    { "PermissionLevel", permission }
                });

                Utils.DeepLogWrite($"Sent REQUEST_UPDATE_USER for userId {userId}");
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, $"Error updating user: {ex.Message}");
                Utils.ShowMessage(LogEventType.Error, "Update Failed", $"Failed to update user: {ex.Message}");
            }
        }

        private async Task SendUserDeleteRequest(long userId)
        {
            var lsClient = GetLSClient();
            if (lsClient == null || !lsClient.Connected)
            {
                Utils.ShowMessage(LogEventType.Warning, "Connection Error", "Not connected to License Server");
                return;
            }

            try
            {
                string sessionToken = UserSessionManager.Instance.SessionToken;
                // One request per user. OnDeleteUser calls this in a loop for multi-deletes.
                await lsClient.SendAsync(License.MESSAGE_TYPE.REQUEST_DELETE_USER.ToString(), new Dictionary<string, object>
                {
                    { "SessionToken", sessionToken },
                    { "UserId", userId }
                });

                Utils.DeepLogWrite($"Sent REQUEST_DELETE_USER for userId {userId}");
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, $"Error deleting user: {ex.Message}");
                Utils.ShowMessage(LogEventType.Error, "Delete Failed", $"Failed to delete user: {ex.Message}");
            }
        }

        private async Task SendChangePasswordRequest(long userId, string newPassword)
        {
            var lsClient = GetLSClient();
            if (lsClient == null || !lsClient.Connected)
            {
                Utils.ShowMessage(LogEventType.Warning, "Connection Error", "Not connected to License Server");
                return;
            }

            try
            {
                string sessionToken = UserSessionManager.Instance.SessionToken;
                // Sends no current password, because this is the admin path.
                await lsClient.SendAsync(License.MESSAGE_TYPE.REQUEST_CHANGE_USER_PASSWORD.ToString(), new Dictionary<string, object>
                {
                    { "SessionToken", sessionToken },
                    { "UserId", userId },
                    { "NewPassword", newPassword }
                });

                Utils.DeepLogWrite($"Sent REQUEST_CHANGE_USER_PASSWORD for userId {userId}");
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, $"Error changing password: {ex.Message}");
                Utils.ShowMessage(LogEventType.Error, "Password Change Failed", $"Failed to change password: {ex.Message}");
            }
        }

        private async Task SendTeamListRequest()
        {
            var lsClient = GetLSClient();
            if (lsClient == null || !lsClient.Connected)
            {
                Utils.LogWrite(LogEventType.Warning, "Cannot refresh teams: Not connected to License Server");
                Utils.ShowMessage(LogEventType.Warning, "Connection Error", "Not connected to License Server");
                return;
            }

            try
            {
                // The only request here sent with no payload, so it carries no session token.
                await lsClient.SendAsync(License.MESSAGE_TYPE.REQUEST_LIST_TEAMS.ToString());

                Utils.DeepLogWrite("Sent REQUEST_LIST_TEAMS to LLS");
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, $"Error sending team list request: {ex.Message}");
                Utils.ShowMessage(LogEventType.Error, "Request Failed", $"Failed to request team list: {ex.Message}");
            }
        }

        private async Task SendTeamCreateRequest(string teamName)
        {
            var lsClient = GetLSClient();
            if (lsClient == null || !lsClient.Connected)
            {
                Utils.ShowMessage(LogEventType.Warning, "Connection Error", "Not connected to License Server");
                return;
            }

            try
            {
                string sessionToken = UserSessionManager.Instance.SessionToken;
                // Every new team is created with default permission level 1, because OnAddTeam
                // never asks for one.
                await lsClient.SendAsync(License.MESSAGE_TYPE.REQUEST_CREATE_TEAM.ToString(), new Dictionary<string, object>
                {
                    { "SessionToken", sessionToken },
                    { "TeamName", teamName },
                    { "DefaultPermissionLevel", 1 }
                });

                Utils.DeepLogWrite($"Sent REQUEST_CREATE_TEAM for {teamName}");
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, $"Error creating team: {ex.Message}");
                Utils.ShowMessage(LogEventType.Error, "Create Failed", $"Failed to create team: {ex.Message}");
            }
        }

        private async Task SendTeamUpdateRequest(long teamId, string teamName)
        {
            var lsClient = GetLSClient();
            if (lsClient == null || !lsClient.Connected)
            {
                Utils.ShowMessage(LogEventType.Warning, "Connection Error", "Not connected to License Server");
                return;
            }

            try
            {
                string sessionToken = UserSessionManager.Instance.SessionToken;
                await lsClient.SendAsync(License.MESSAGE_TYPE.REQUEST_UPDATE_TEAM.ToString(), new Dictionary<string, object>
                {
                    { "SessionToken", sessionToken },
                    { "TeamId", teamId },
                    { "TeamName", teamName }
                });

                Utils.DeepLogWrite($"Sent REQUEST_UPDATE_TEAM for teamId {teamId}");
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, $"Error updating team: {ex.Message}");
                Utils.ShowMessage(LogEventType.Error, "Update Failed", $"Failed to update team: {ex.Message}");
            }
        }

        private async Task SendTeamDeleteRequest(long teamId)
        {
            var lsClient = GetLSClient();
            if (lsClient == null || !lsClient.Connected)
            {
                Utils.ShowMessage(LogEventType.Warning, "Connection Error", "Not connected to License Server");
                return;
            }

            try
            {
                string sessionToken = UserSessionManager.Instance.SessionToken;
                await lsClient.SendAsync(License.MESSAGE_TYPE.REQUEST_DELETE_TEAM.ToString(), new Dictionary<string, object>
                {
                    { "SessionToken", sessionToken },
                    { "TeamId", teamId }
                });

                Utils.DeepLogWrite($"Sent REQUEST_DELETE_TEAM for teamId {teamId}");
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, $"Error deleting team: {ex.Message}");
                Utils.ShowMessage(LogEventType.Error, "Delete Failed", $"Failed to delete team: {ex.Message}");
            }
        }

        private async Task SendTeamMembersRequest(long teamId)
        {
            var lsClient = GetLSClient();
            if (lsClient == null || !lsClient.Connected)
            {
                Utils.ShowMessage(LogEventType.Warning, "Connection Error", "Not connected to License Server");
                return;
            }

            try
            {
                string sessionToken = UserSessionManager.Instance.SessionToken;
                // Failures here are only logged and never shown.
                await lsClient.SendAsync(License.MESSAGE_TYPE.REQUEST_GET_TEAM_MEMBERS.ToString(), new Dictionary<string, object>
                {
                    { "SessionToken", sessionToken },
                    { "TeamId", teamId }
                });

                Utils.DeepLogWrite($"Sent REQUEST_GET_TEAM_MEMBERS for teamId {teamId}");
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, $"Error getting team members: {ex.Message}");
            }
        }

        private async Task SendAddUserToTeamRequest(long userId, long teamId)
        {
            var lsClient = GetLSClient();
            if (lsClient == null || !lsClient.Connected)
            {
                Utils.ShowMessage(LogEventType.Warning, "Connection Error", "Not connected to License Server");
                return;
            }

            try
            {
                string sessionToken = UserSessionManager.Instance.SessionToken;
                // Both OnManageMembers and ToggleUserTeamMembership reach this method. The Teams
                // text in Users changes only after a new user list comes back from the server.
                await lsClient.SendAsync(License.MESSAGE_TYPE.REQUEST_ADD_USER_TO_TEAM.ToString(), new Dictionary<string, object>
                {
                    { "SessionToken", sessionToken },
                    { "UserId", userId },
                    { "TeamId", teamId }
                });

                Utils.DeepLogWrite($"Sent REQUEST_ADD_USER_TO_TEAM userId:{userId} teamId:{teamId}");
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, $"Error adding user to team: {ex.Message}");
                Utils.ShowMessage(LogEventType.Error, "Add Failed", $"Failed to add user to team: {ex.Message}");
            }
        }

        private async Task SendRemoveUserFromTeamRequest(long userId, long teamId)
        {
            var lsClient = GetLSClient();
            if (lsClient == null || !lsClient.Connected)
            {
                Utils.ShowMessage(LogEventType.Warning, "Connection Error", "Not connected to License Server");
                return;
            }

            try
            {
                string sessionToken = UserSessionManager.Instance.SessionToken;
                await lsClient.SendAsync(License.MESSAGE_TYPE.REQUEST_REMOVE_USER_FROM_TEAM.ToString(), new Dictionary<string, object>
                {
                    { "SessionToken", sessionToken },
                    { "UserId", userId },
                    { "TeamId", teamId }
                });

                Utils.DeepLogWrite($"Sent REQUEST_REMOVE_USER_FROM_TEAM userId:{userId} teamId:{teamId}");
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, $"Error removing user from team: {ex.Message}");
                Utils.ShowMessage(LogEventType.Error, "Remove Failed", $"Failed to remove user from team: {ex.Message}");
            }
        }

        private async Task SendTogglePermissionsRequest(bool enabled)
        {
            var lsClient = GetLSClient();
            if (lsClient == null || !lsClient.Connected)
            {
                Utils.ShowMessage(LogEventType.Warning, "Connection Error", "Not connected to License Server");
                return;
            }

            try
            {
                string sessionToken = UserSessionManager.Instance.SessionToken;
                // The setting goes out as given. The local flag is not changed here and is not
                // reverted on failure.
                await lsClient.SendAsync(License.MESSAGE_TYPE.REQUEST_TOGGLE_PERMISSIONS.ToString(), new Dictionary<string, object>
                {
                    { "SessionToken", sessionToken },
                    { "Enabled", enabled }
                });

                Utils.DeepLogWrite($"Sent REQUEST_TOGGLE_PERMISSIONS: {enabled}");
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, $"Error toggling permissions: {ex.Message}");
                Utils.ShowMessage(LogEventType.Error, "Toggle Failed", $"Failed to toggle permissions: {ex.Message}");
            }
        }

        private async Task SendTogglePasswordChangingRequest(bool disabled)
        {
            var lsClient = GetLSClient();
            if (lsClient == null || !lsClient.Connected)
            {
                Utils.ShowMessage(LogEventType.Warning, "Connection Error", "Not connected to License Server");
                return;
            }

            try
            {
                string sessionToken = UserSessionManager.Instance.SessionToken;
                // The key is "Disabled", so true means password changing is turned off.
                await lsClient.SendAsync(License.MESSAGE_TYPE.REQUEST_TOGGLE_PASSWORD_CHANGING.ToString(), new Dictionary<string, object>
                {
                    { "SessionToken", sessionToken },
                    { "Disabled", disabled }
                });

                Utils.DeepLogWrite($"Sent REQUEST_TOGGLE_PASSWORD_CHANGING: {disabled}");
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, $"Error toggling password changing: {ex.Message}");
                Utils.ShowMessage(LogEventType.Error, "Toggle Failed", $"Failed to toggle password changing: {ex.Message}");
            }
        }

        private async Task SendSetServerOfflineRequest(bool offline)
        {
            var lsClient = GetLSClient();
            if (lsClient == null || !lsClient.Connected)
            {
                Utils.ShowMessage(LogEventType.Warning, "Connection Error", "Not connected to License Server");
                return;
            }

            try
            {
                string sessionToken = UserSessionManager.Instance.SessionToken;
                // OnToggleServerOfflineMode only ever passes false.
                await lsClient.SendAsync(License.MESSAGE_TYPE.REQUEST_SET_SERVER_OFFLINE.ToString(), new Dictionary<string, object>
                {
                    { "SessionToken", sessionToken },
                    { "Offline", offline }
                });

                Utils.DeepLogWrite($"Sent REQUEST_SET_SERVER_OFFLINE: {offline}");
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, $"Error setting server offline mode: {ex.Message}");
                Utils.ShowMessage(LogEventType.Error, "Setting Failed", $"Failed to set server offline mode: {ex.Message}");
            }
        }

        private async Task SendSetClientsOfflineRequest(bool offline)
        {
            var lsClient = GetLSClient();
            if (lsClient == null || !lsClient.Connected)
            {
                Utils.ShowMessage(LogEventType.Warning, "Connection Error", "Not connected to License Server");
                return;
            }

            try
            {
                string sessionToken = UserSessionManager.Instance.SessionToken;
                await lsClient.SendAsync(License.MESSAGE_TYPE.REQUEST_SET_CLIENTS_OFFLINE.ToString(), new Dictionary<string, object>
                {
                    { "SessionToken", sessionToken },
                    { "Offline", offline }
                });

                Utils.DeepLogWrite($"Sent REQUEST_SET_CLIENTS_OFFLINE: {offline}");
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, $"Error setting clients offline mode: {ex.Message}");
                Utils.ShowMessage(LogEventType.Error, "Setting Failed", $"Failed to set clients offline mode: {ex.Message}");
            }
        }

        private void OnRefreshSharedDatabases()
        {
            // Any logged-in level may list shared databases, unlike the team and user lists, which
            // need Admin.
            if (!IsAuthenticated)
            {
                Utils.ShowMessage(LogEventType.Warning, "Not Logged In:", "You must be logged in to view shared databases.");
                return;
            }

            Utils.DeepLogWrite("Refreshing shared databases list");
            // The request is started without being awaited, so this method returns before the
            // request is sent.
            SendListSharedDatabasesRequest();
        }

        public void RefreshSharedDatabases() => OnRefreshSharedDatabases();

        private void RefreshDatabaseTeams()
        {
            // Assigning a database already checks IsAdmin, and this repeats the check for every
            // caller.
            if (!IsAdmin || SelectedSharedDatabase == null)
                return;

            Utils.DeepLogWrite($"Refreshing teams for database: {SelectedSharedDatabase.DatabaseName}");
            SendListDatabaseTeamsRequest(SelectedSharedDatabase.Id);
        }

        /// <summary>
        /// Public refresh that skips the Admin check, so the code handling replies can reload the
        /// team list after an assign or remove.
        /// </summary>
        public void RefreshDatabaseTeamsForCurrentSelection()
        {
            if (SelectedSharedDatabase != null)
            {
                Utils.DeepLogWrite($"RefreshDatabaseTeamsForCurrentSelection: Refreshing teams for {SelectedSharedDatabase.DatabaseName}");
                SendListDatabaseTeamsRequest(SelectedSharedDatabase.Id);
            }
        }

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

            // Get teams that are NOT already assigned to this database
            var existingTeamIds = DatabaseTeams.Select(t => t.TeamId).ToHashSet();
            var unassignedTeams = Teams.Where(t => !existingTeamIds.Contains(t.TeamId)).ToList();

            // When every known team already has access, an info message replaces the empty
            // dropdown.
            if (unassignedTeams.Count == 0)
            {
                Utils.ShowMessage(LogEventType.Info, "No More Teams Available:", "All teams already have access to this database.");
                return;
            }

            // Show unassigned teams in dropdown
            var comboBox = new ComboBox
            {
                ItemsSource = unassignedTeams,
                SelectedIndex = 0,
                Width = 300,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<TeamDisplayModel>((team, _) =>
                {
                    // Each item shows the team name followed by a dimmer member count, with 0 for
                    // a missing count.
                    var text = new Avalonia.Controls.TextBlock { Text = team?.Name ?? "", VerticalAlignment = VerticalAlignment.Center };
                    var count = new Avalonia.Controls.TextBlock { Text = $"({team?.MemberCount ?? 0} members)", Opacity = 0.6, FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
                    return new Avalonia.Controls.StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        Children = { text, count }
                    };
                }, supportsRecycling: false)
            };

            var dialog = new FluentAvalonia.UI.Controls.ContentDialog
            {
                Title = "Assign Team to Database",
                Content = new Avalonia.Controls.StackPanel
                {
                    Spacing = 10,
                    Children =
                    {
                        new Avalonia.Controls.TextBlock { Text = $"Select a team to grant access to '{SelectedSharedDatabase.DatabaseName}':", TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                        comboBox
                    }
                },
                PrimaryButtonText = "Assign",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary
            };

            var result = await dialog.ShowAsync();
            if (result == FluentAvalonia.UI.Controls.ContentDialogResult.Primary)
            {
                var selectedTeam = comboBox.SelectedItem as TeamDisplayModel;
                if (selectedTeam != null)
                {
                    // The database id is read after the dialog closes, so it uses the database
                    // selected at that moment.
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

            // Removing needs a database and a team picked from that database's list. The checks
            // run in that order.
            if (SelectedDatabaseTeam == null)
            {
                Utils.ShowMessage(LogEventType.Warning, "No Team Selected:", "Please select a team from the list to remove.");
                return;
            }

            await SendRemoveTeamFromDatabaseRequest(SelectedSharedDatabase.Id, SelectedDatabaseTeam.TeamId);
        }

        /// <summary>
        /// Async void, so callers cannot wait for the send or see its errors, which are handled
        /// here.
        /// </summary>
        private async void SendListSharedDatabasesRequest()
        {
            var lsClient = GetLSClient();
            if (lsClient == null || !lsClient.Connected)
            {
                Utils.ShowMessage(LogEventType.Warning, "Connection Error:", "Not connected to License Server");
                return;
            }

            try
            {
                string sessionToken = UserSessionManager.Instance.SessionToken;
                await lsClient.SendAsync(License.MESSAGE_TYPE.REQUEST_LIST_SHARED_DATABASES.ToString(), new Dictionary<string, object>
                {
                    { "SessionToken", sessionToken }
                });

                Utils.DeepLogWrite("Sent REQUEST_LIST_SHARED_DATABASES");
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, $"Error requesting shared databases list: {ex.Message}");
                Utils.ShowMessage(LogEventType.Error, "Request Failed:", $"Failed to get shared databases: {ex.Message}");
            }
        }

        private async void SendListDatabaseTeamsRequest(long databaseId)
        {
            var lsClient = GetLSClient();
            if (lsClient == null || !lsClient.Connected)
            {
                // Returns silently without a warning, because this runs automatically when a
                // database is selected.
                return;
            }

            try
            {
                string sessionToken = UserSessionManager.Instance.SessionToken;
                await lsClient.SendAsync(License.MESSAGE_TYPE.REQUEST_LIST_DATABASE_TEAMS.ToString(), new Dictionary<string, object>
                {
                    { "SessionToken", sessionToken },
                    { "DatabaseId", databaseId }
                });

                Utils.DeepLogWrite($"Sent REQUEST_LIST_DATABASE_TEAMS for database {databaseId}");
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, $"Error requesting database teams: {ex.Message}");
            }
        }

        private async Task SendAssignTeamToDatabaseRequest(long databaseId, long teamId)
        {
            var lsClient = GetLSClient();
            if (lsClient == null || !lsClient.Connected)
            {
                Utils.ShowMessage(LogEventType.Warning, "Connection Error:", "Not connected to License Server");
                return;
            }

            try
            {
                string sessionToken = UserSessionManager.Instance.SessionToken;
                await lsClient.SendAsync(License.MESSAGE_TYPE.REQUEST_ASSIGN_TEAM_TO_DATABASE.ToString(), new Dictionary<string, object>
                {
                    { "SessionToken", sessionToken },
                    { "DatabaseId", databaseId },
                    { "TeamId", teamId }
                });

                Utils.DeepLogWrite($"Sent REQUEST_ASSIGN_TEAM_TO_DATABASE: DB={databaseId}, Team={teamId}");
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, $"Error assigning team to database: {ex.Message}");
                Utils.ShowMessage(LogEventType.Error, "Request Failed:", $"Failed to assign team: {ex.Message}");
            }
        }

        private async Task SendRemoveTeamFromDatabaseRequest(long databaseId, long teamId)
        {
            var lsClient = GetLSClient();
            if (lsClient == null || !lsClient.Connected)
            {
                Utils.ShowMessage(LogEventType.Warning, "Connection Error:", "Not connected to License Server");
                return;
            }

            try
            {
                string sessionToken = UserSessionManager.Instance.SessionToken;
                await lsClient.SendAsync(License.MESSAGE_TYPE.REQUEST_REMOVE_TEAM_FROM_DATABASE.ToString(), new Dictionary<string, object>
                {
                    { "SessionToken", sessionToken },
                    { "DatabaseId", databaseId },
                    { "TeamId", teamId }
                });

                Utils.DeepLogWrite($"Sent REQUEST_REMOVE_TEAM_FROM_DATABASE: DB={databaseId}, Team={teamId}");
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, $"Error removing team from database: {ex.Message}");
                Utils.ShowMessage(LogEventType.Error, "Request Failed:", $"Failed to remove team: {ex.Message}");
            }
        }

        private void OnLoginSuccess(object? sender, LoginEventArgs e)
        {
            // Each derived property reads the session manager live, so all of them are raised once
            // the manager reports a login. The list matches OnLogoutSuccess.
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
            this.RaisePropertyChanged(nameof(PermissionsNotEnabled));

            // Always log the successful login
            if (!e.IsAutoLogin)
            {
                Utils.LogWrite(LogEventType.Info, $"User logged in: {CurrentUsername} ({CurrentPermissionText})");
            }
            else
            {
                Utils.DeepLogWrite($"OnLoginSuccess handler: Auto-login completed for {CurrentUsername} ({CurrentPermissionText})");
            }

            string key = GetKey();
            // The name echoed back in the login event is stored and shown instead of the typed
            // one, so later auto-logins use the server's form of the name.
            string serverUsername = e.Username;
            Utils.DeepLogWrite($"OnLoginSuccess: Saving credentials with Username='{serverUsername}', PasswordLength={LSPassword?.Length ?? 0}");

            if (!string.IsNullOrEmpty(serverUsername))
            {
                elvezoOptions.Instance.MainOption.LLSUserName = Encryption.Encrypt(serverUsername, key, false);
                LSUserName = serverUsername;
            }
            // The password comes from the in-memory LSPassword field, so whatever was last typed
            // or loaded is what gets encrypted and saved for auto-login.
            if (!string.IsNullOrEmpty(LSPassword))
            {
                elvezoOptions.Instance.MainOption.LLSPassword = Encryption.Encrypt(LSPassword, key + GetSalt(), false);
            }
            // The options are saved after both fields are written, so a single save stores both.
            elvezoOptions.Instance.SaveMainOption();
            Utils.DeepLogWrite("Saved login credentials for auto-login");

            // Only admins fetch the user and team lists, because those requests need Admin and
            // other roles cannot use them.
            if (IsAdmin)
            {
                OnRefreshUsers();
                OnRefreshTeams();
            }
        }

        private void OnLogoutSuccess(object? sender, EventArgs e)
        {
            // Server-provided lists are cleared so a later login under another account never shows
            // the previous session's data.
            Users.Clear();
            Teams.Clear();
            // The database selection is cleared before the lists are emptied, so no selection
            // points at an item that has been removed.
            SelectedSharedDatabase = null;
            SelectedDatabaseTeam = null;
            SharedDatabases.Clear();
            DatabaseTeams.Clear();
            // Only the password is wiped. The username stays in the field for the next login, and
            // stored credentials are cleared by OnLSLogin instead.
            LSPassword = string.Empty;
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
            this.RaisePropertyChanged(nameof(PermissionsNotEnabled));
            Utils.LogWrite(LogEventType.Info, "User logged out");
        }

        public void UpdateVersion(elvezo.Model.Enum.VersionControl version) { }
        public void UpdateUserPassword() { }
        public void UpdateNewUserPassword() { }
        public void GoToAdminInfoPanel() { }
        public void GoToLoginPanel() { }
    }
}
