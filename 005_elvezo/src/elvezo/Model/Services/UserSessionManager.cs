using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using elvezo.Model.Enums;
using Utils = elvezo.Helper.Utils;

namespace elvezo.Model.Services
{
    /// <summary>
    /// Singleton service to manage session-level permissions
    /// </summary>
    public class UserSessionManager
    {
        private static readonly object _lock = new object();
        private static UserSessionManager? _instance;

        public static UserSessionManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        _instance ??= new UserSessionManager();
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Current session token
        /// </summary>
        public string? SessionToken { get; private set; }

        /// <summary>
        /// Current user's permission level
        /// </summary>
        public PermissionLevel CurrentPermissionLevel { get; private set; }

        /// <summary>
        /// Current user's username
        /// </summary>
        public string? CurrentUsername { get; private set; }

        /// <summary>
        /// Current user's email
        /// </summary>
        public string? CurrentEmail { get; private set; }

        /// <summary>
        /// Current user's ID
        /// </summary>
        public long CurrentUserId { get; private set; }

        /// <summary>
        /// Whether user is authenticated
        /// </summary>
        public bool IsAuthenticated { get; private set; }

        /// <summary>
        /// Whether permissions are enabled for this database
        /// </summary>
        public bool PermissionsEnabled { get; private set; }


        /// <summary>
        /// Whether password changing is disabled for this database
        /// </summary>
        public bool PasswordChangingDisabled { get; private set; }

        /// <summary>
        /// Whether Teams Addon is enabled on the server
        /// </summary>
        public bool TeamsAddonEnabled { get; private set; }

        /// <summary>
        /// Whether user has import permissions
        /// </summary>
        public bool CanImport { get; private set; }

        /// <summary>
        /// User's teams (populated if Teams Addon is active)
        /// </summary>
        public List<string> UserTeams { get; private set; }

        /// <summary>
        /// Whether current database is shared (has shares in collection)
        /// Set by database manager when current database changes
        /// </summary>
        public bool IsCurrentDatabaseShared { get; set; }

        /// <summary>
        /// Event fired when login is successful
        /// </summary>
        public event EventHandler<LoginEventArgs>? LoginSuccess;

        /// <summary>
        /// Event fired when logout occurs
        /// </summary>
        public event EventHandler? LogoutSuccess;

        /// <summary>
        /// Event fired when session is reestablished after database switch
        /// </summary>
        public event EventHandler<LoginEventArgs>? ReconnectSuccess;

        private UserSessionManager()
        {
            // Initialize with default admin permissions (until server tells us otherwise)
            CurrentPermissionLevel = PermissionLevel.Admin;
            IsAuthenticated = false;
            
            // Default values - will be updated by server response
            PermissionsEnabled = false;
            PasswordChangingDisabled = false;
            CanImport = true;
            UserTeams = new List<string>();
        }

        /// <summary>
        /// Sets login success with user data from server
        /// </summary>
        public void SetLoginSuccess(long userId, string username, string email, int permissionLevel, string sessionToken, string? teams, bool isAutoLogin = false)
        {
            CurrentUserId = userId;
            CurrentUsername = username;
            CurrentEmail = email;
            CurrentPermissionLevel = (PermissionLevel)permissionLevel;
            CanImport = true; // Allow imports for any logged in user
            SessionToken = sessionToken;
            IsAuthenticated = true;

            // Parse teams
            UserTeams.Clear();
            if (!string.IsNullOrEmpty(teams))
            {
                var teamArray = teams.Split(new[] { ", " }, StringSplitOptions.RemoveEmptyEntries);
                UserTeams.AddRange(teamArray);
            }

            Utils.DeepLogWrite($"User logged in: {username} ({permissionLevel})", "UserSessionManager", "SetLoginSuccess");
            
            // Fire login success event
            LoginSuccess?.Invoke(this, new LoginEventArgs
            {
                Username = username,
                PermissionLevel = (PermissionLevel)permissionLevel,
                IsAutoLogin = isAutoLogin
            });
        }

        /// <summary>
        /// Logs out and clears session
        /// </summary>
        public void Logout()
        {
            try
            {
                // Clear stored credentials
                ClearStoredCredentials();

                // Clear session state
                SessionToken = null;
                CurrentUsername = null;
                CurrentEmail = null;
                CurrentUserId = 0;
                CurrentPermissionLevel = PermissionLevel.Admin; // Back to legacy admin mode
                CanImport = true;
                IsAuthenticated = false;
                UserTeams.Clear();
                
                Utils.DeepLogWrite("User logged out", "UserSessionManager", "Logout");
                
                // Fire logout event
                LogoutSuccess?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                Utils.DeepLogWrite($"Logout error: {ex.Message}", "UserSessionManager", "Logout");
            }
        }

        /// <summary>
        /// Sets whether permissions are enabled for this database
        /// </summary>
        public void SetPermissionsEnabled(bool enabled)
        {
            PermissionsEnabled = enabled;
            if (!enabled)
            {
                // If permissions disabled, grant admin-level access
                CurrentPermissionLevel = PermissionLevel.Admin;
                CanImport = true;
                IsAuthenticated = true;
                Utils.DeepLogWrite("Permissions disabled - legacy mode active", "UserSessionManager", "SetPermissionsEnabled");
            }
            else
            {
                if (CurrentUsername == null)
                {
                    IsAuthenticated = false;
                }
                Utils.DeepLogWrite("Permissions enabled - authentication required", "UserSessionManager", "SetPermissionsEnabled");
            }
        }

        /// <summary>
        /// Updates permissions enabled state - called by database manager when current database changes
        /// </summary>
        public void UpdatePermissionsEnabledState(bool enabled)
        {
            SetPermissionsEnabled(enabled);
        }

        /// <summary>
        /// Sets whether password changing is disabled for this database
        /// </summary>
        public void SetPasswordChangingDisabled(bool disabled)
        {
            PasswordChangingDisabled = disabled;
            Utils.DeepLogWrite($"Password changing disabled: {disabled}", "UserSessionManager", "SetPasswordChangingDisabled");
        }

        /// <summary>
        /// Sets whether Teams Addon is enabled
        /// </summary>
        public void SetTeamsAddonEnabled(bool enabled)
        {
            TeamsAddonEnabled = enabled;
            Utils.DeepLogWrite($"Teams Addon enabled: {enabled}", "UserSessionManager", "SetTeamsAddonEnabled");
        }

        /// <summary>
        /// Sets reconnect success with user data from server
        /// </summary>
        public void SetReconnectSuccess(long userId, string username, string email, int permissionLevel, string? teams)
        {
            CurrentUserId = userId;
            CurrentUsername = username;
            CurrentEmail = email;
            CurrentPermissionLevel = (PermissionLevel)permissionLevel;
            CanImport = true;
            IsAuthenticated = true;

            // Parse teams
            UserTeams.Clear();
            if (!string.IsNullOrEmpty(teams))
            {
                var teamArray = teams.Split(new[] { ", " }, StringSplitOptions.RemoveEmptyEntries);
                UserTeams.AddRange(teamArray);
            }

            Utils.DeepLogWrite($"Session reconnected: {username} ({permissionLevel})", "UserSessionManager", "SetReconnectSuccess");
            
            // Fire reconnect event
            ReconnectSuccess?.Invoke(this, new LoginEventArgs
            {
                Username = username,
                PermissionLevel = (PermissionLevel)permissionLevel
            });
        }

        /// <summary>
        /// Sets up offline access based on certificate validation
        /// </summary>
        public void SetOfflineUserFromCert(string username, int permissionLevel)
        {
            CurrentUserId = 0;
            CurrentEmail = null;
            UserTeams.Clear();
            CurrentUsername = username;
            CurrentPermissionLevel = (PermissionLevel)permissionLevel;
            CanImport = true;
            IsAuthenticated = true;
            SessionToken = null; // No token for offline access

            Utils.DeepLogWrite($"Offline user set from cert: {username} (Permission: {permissionLevel})", "UserSessionManager", "SetOfflineUserFromCert");

            // Fire login success event
            LoginSuccess?.Invoke(this, new LoginEventArgs
            {
                Username = username,
                PermissionLevel = (PermissionLevel)permissionLevel,
                IsAutoLogin = true
            });
        }

        /// <summary>
        /// Gets whether the current session is in offline mode
        /// </summary>
        public bool IsOfflineMode => IsAuthenticated && SessionToken == null;

        /// <summary>
        /// Whether the current database is a shared or remote one, whose records mix with the
        /// local ones
        /// </summary>
        public bool IsMixedDatabaseMode()
        {
            return IsCurrentDatabaseShared;
        }

        /// <summary>
        /// Checks if user can perform a specific operation
        /// </summary>
        public bool CanPerformOperation(OperationType operation)
        {
            // SECURITY CHECK: Only apply permissions restrictions when BOTH conditions met:
            // 1. Permissions are enabled AND
            // 2. Current database is shared (has shares in collection)
            if (!PermissionsEnabled)
                return true; // Legacy mode - permissions disabled
                
            // If current database is not shared, ignore all permissions restrictions
            if (!IsCurrentDatabaseShared)
                return true; // No restrictions on non-shared databases

            // Not logged in - only search allowed
            if (!IsAuthenticated && operation != OperationType.SearchAndPlay)
                return false;

            return operation switch
            {
                OperationType.SearchAndPlay => true, // Always allowed
                OperationType.EditMetadata or OperationType.MetadataEdit or OperationType.MetadataCellEdit
                    or OperationType.MarkerEdit or OperationType.Modify or OperationType.SoundOperations
                    or OperationType.Sound_Update or OperationType.ApplyUCSToFiles or OperationType.BurnInMetadata
                    or OperationType.SplitFileManagement or OperationType.MultiTrackDetection => CurrentPermissionLevel >= PermissionLevel.Staff,
                OperationType.DestructiveEdit => CurrentPermissionLevel >= PermissionLevel.Staff,
                OperationType.AddFiles or OperationType.Import or OperationType.ImportExportData
                    or OperationType.AddCloudPack => CurrentPermissionLevel >= PermissionLevel.Curator,
                OperationType.CreateGroup or OperationType.CreateGroups or OperationType.CreateData
                    or OperationType.CreateGroupFromSearchSelection or OperationType.Collection_Create => CurrentPermissionLevel >= PermissionLevel.Staff,
                OperationType.RenameGroup or OperationType.EditGroups or OperationType.UpdateGroup or OperationType.UpdateData
                    or OperationType.Write or OperationType.Collection_Update => CurrentPermissionLevel >= PermissionLevel.Staff,
                OperationType.DeleteGroup or OperationType.DeleteGroups or OperationType.DeleteData
                    or OperationType.Collection_Delete => CurrentPermissionLevel >= PermissionLevel.Staff,
                OperationType.DeleteRecords => CurrentPermissionLevel >= PermissionLevel.Curator,
                OperationType.DeleteFiles or OperationType.Delete or OperationType.Results => CurrentPermissionLevel >= PermissionLevel.Curator,
                OperationType.ManageImports or OperationType.ImportOperations or OperationType.Import_Create
                    or OperationType.CreateImport or OperationType.RescanFiles or OperationType.Toggle => CurrentPermissionLevel >= PermissionLevel.Curator,
                OperationType.ManageUsers => CurrentPermissionLevel == PermissionLevel.Admin, // Admin only
                OperationType.ManageTeams => CurrentPermissionLevel == PermissionLevel.Admin, // Admin only
                OperationType.ManageSettings or OperationType.EditOptions or OperationType.EditDatabase
                    or OperationType.DatabaseEdit or OperationType.ManageRemapping or OperationType.ReMapping
                    or OperationType.CreateWorkspace or OperationType.ShareDatabases => CurrentPermissionLevel == PermissionLevel.Admin, // Admin only
                _ => false
            };
        }

        /// <summary>
        /// Gets a user-friendly message explaining why an operation is not allowed
        /// </summary>
        public string GetPermissionDeniedMessage(OperationType operation)
        {
            if (!PermissionsEnabled)
                return "Operation not allowed";

            return operation switch
            {
                OperationType.EditMetadata => "You don't have permission to edit metadata. Contact your administrator for more information.",
                OperationType.DestructiveEdit => "You don't have permission to perform destructive editing. Contact your administrator for more information.",
                OperationType.AddFiles => "You don't have permission to add files to the database. Curator or higher required. Contact your administrator for more information.",
                OperationType.CreateGroup => "You don't have permission to manage groups. Contact your administrator for more information.",
                OperationType.RenameGroup => "You don't have permission to manage groups. Contact your administrator for more information.",
                OperationType.DeleteGroup => "You don't have permission to manage groups. Contact your administrator for more information.",
                OperationType.DeleteRecords => "You don't have permission to delete records from the database. Curator or higher required. Contact your administrator for more information.",
                OperationType.DeleteFiles => "You don't have permission to delete files. Curator or higher required. Contact your administrator for more information.",
                OperationType.ManageImports => "You don't have permission to manage import folders. Curator or higher required. Contact your administrator for more information.",
                OperationType.ManageUsers => "You don't have permission to manage users or teams. Contact your administrator for more information.",
                OperationType.ManageTeams => "You don't have permission to manage users or teams. Contact your administrator for more information.",
                OperationType.ManageSettings => "You don't have permission to change system settings. Contact your administrator for more information.",
                _ => "You don't have permission to perform this action. Contact your administrator for more information."
            };
        }

        /// <summary>
        /// Stores credentials securely for automatic login
        /// </summary>
        public void StoreCredentials(string username, string password)
        {
            try
            {
                var credPath = GetCredentialPath();
                var data = $"{username}|{password}|{SessionToken}";
                var bytes = Encoding.UTF8.GetBytes(data);

                byte[] encryptedBytes;
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                {
                    // Windows DPAPI
                    encryptedBytes = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
                }
                else
                {
                    // macOS/Linux - stored as plain bytes in a file that only the user can read
                    encryptedBytes = bytes;
                }

                File.WriteAllBytes(credPath, encryptedBytes);
                if (!OperatingSystem.IsWindows())
                    File.SetUnixFileMode(credPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                Utils.DeepLogWrite($"Credentials stored for user: {username}", "UserSessionManager", "StoreCredentials");
            }
            catch (Exception ex)
            {
                Utils.DeepLogWrite($"Failed to store credentials: {ex.Message}", "UserSessionManager", "StoreCredentials");
            }
        }

        /// <summary>
        /// Loads stored credentials and returns them if valid
        /// </summary>
        public (string? username, string? password, string? sessionToken) LoadStoredCredentials()
        {
            try
            {
                var credPath = GetCredentialPath();
                if (!File.Exists(credPath))
                {
                    return (null, null, null);
                }

                var encryptedBytes = File.ReadAllBytes(credPath);

                byte[] bytes;
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                {
                    // Windows DPAPI
                    bytes = ProtectedData.Unprotect(encryptedBytes, null, DataProtectionScope.CurrentUser);
                }
                else
                {
                    // macOS/Linux
                    bytes = encryptedBytes;
                }

                var data = Encoding.UTF8.GetString(bytes);
                var parts = data.Split('|');

                if (parts.Length >= 3)
                {
                    var token = parts[parts.Length - 1];
                    var password = string.Join("|", parts, 1, parts.Length - 2);
                    SessionToken = token; // Restore session token for validation
                    Utils.DeepLogWrite($"Loaded stored credentials for user: {parts[0]}", "UserSessionManager", "LoadStoredCredentials");
                    return (parts[0], password, token);
                }
            }
            catch (Exception ex)
            {
                Utils.DeepLogWrite($"Failed to load credentials: {ex.Message}", "UserSessionManager", "LoadStoredCredentials");
            }

            return (null, null, null);
        }

        /// <summary>
        /// Clears stored credentials
        /// </summary>
        public void ClearStoredCredentials()
        {
            try
            {
                var credPath = GetCredentialPath();
                if (File.Exists(credPath))
                {
                    File.Delete(credPath);
                    Utils.DeepLogWrite("Stored credentials cleared", "UserSessionManager", "ClearStoredCredentials");
                }
            }
            catch (Exception ex)
            {
                Utils.DeepLogWrite($"Failed to clear credentials: {ex.Message}", "UserSessionManager", "ClearStoredCredentials");
            }
        }

        private string GetCredentialPath()
        {
            var appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var basePath = Path.Combine(appDataPath, "elvezo");
            
            // Ensure directory exists
            if (!Directory.Exists(basePath))
            {
                Directory.CreateDirectory(basePath);
            }
            
            // Use fixed filename in local directory
            return Path.Combine(basePath, ".bhcreds");
        }
    }

    /// <summary>
    /// Event args for login success event
    /// </summary>
    public class LoginEventArgs : EventArgs
    {
        public string Username { get; set; } = string.Empty;
        public PermissionLevel PermissionLevel { get; set; }
        public bool IsAutoLogin { get; set; }
    }
}
