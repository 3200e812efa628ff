using System;
using System.IO;

namespace elvezo.Helper
{
    /// <summary>
    /// The app's folders. Each getter makes its folder when it is missing. The data folder is
    /// ApplicationData/elvezo (LocalApplicationData/elvezo on macOS), the document folder
    /// Documents/elvezo, the cloud-pack folder ApplicationData/ElveZo Inc/CPM; while the app uses
    /// external settings (IsUsingExternalSettings), data and documents come from that location.
    /// </summary>
    public static partial class Utils
    {
        /// <summary>Set by the app: whether its settings come from an external drive.</summary>
        public static Func<bool> IsUsingExternalSettings { get; set; }

        /// <summary>Set by the app: the active external settings location.</summary>
        public static Func<string> GetExternalSettingsPath { get; set; }

        /// <summary>Called with the message when a folder can't be made; set by the app.</summary>
        public static Action<string> OnDirectoryCreationError { get; set; }

        private static string ExternalPath(string sub)
        {
            try
            {
                if (IsUsingExternalSettings != null && IsUsingExternalSettings() && GetExternalSettingsPath != null)
                {
                    string root = GetExternalSettingsPath();
                    if (!string.IsNullOrEmpty(root))
                    {
                        return Path.Combine(root, sub);
                    }
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>Makes the folder when it is missing and returns it.</summary>
        private static string EnsureFolder(string path)
        {
            try
            {
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
            }
            catch (Exception ex)
            {
                // The log may live in this very folder: the failure is told on the console.
                Console.Error.WriteLine("Can't create folder " + path + ": " + ex.Message);
                OnDirectoryCreationError?.Invoke(ex.Message);
            }
            return path;
        }

        /// <summary>The local data folder, never redirected.</summary>
        private static string GetLocalAppDataPath()
        {
            var folder = IsMacOS() ? Environment.SpecialFolder.LocalApplicationData : Environment.SpecialFolder.ApplicationData;
            return EnsureFolder(Path.Combine(Environment.GetFolderPath(folder, Environment.SpecialFolderOption.DoNotVerify), "elvezo"));
        }

        /// <summary>The app's data folder (settings, databases, caches).</summary>
        public static string GetAppDataPath()
        {
            string ext = ExternalPath("AppData");
            return ext != null ? EnsureFolder(ext) : GetLocalAppDataPath();
        }

        /// <summary>The data folder with a trailing separator.</summary>
        public static string appDataFolder => GetAppDataPath() + Path.DirectorySeparatorChar;

        /// <summary>The folder the program runs from (its Assets are there).</summary>
        public static string GetAppLocalPath()
        {
            return AppContext.BaseDirectory;
        }

        /// <summary>The app's document folder (logs, licences, backups, collections...).</summary>
        public static string GetDocumentFolder()
        {
            string ext = ExternalPath("Documents");
            if (ext != null)
            {
                return EnsureFolder(ext);
            }
            string docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.DoNotVerify);
            if (string.IsNullOrEmpty(docs))
            {
                docs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Documents");
            }
            return EnsureFolder(Path.Combine(docs, "elvezo"));
        }

        /// <summary>The document folder of the older versions (Documents/ElveZo).</summary>
        public static string GetOldDocumentFolder()
        {
            string docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.DoNotVerify);
            return Path.Combine(docs, "ElveZo");
        }

        public static string GetAppDatabasePath() => EnsureFolder(Path.Combine(GetAppDataPath(), "Database"));

        public static string GetAppSharedDatabasePath() => EnsureFolder(Path.Combine(GetAppDataPath(), "SharedDatabase"));

        public static string GetAppRemoteDatabasePath() => EnsureFolder(Path.Combine(GetAppDataPath(), "RemoteDatabase"));

        public static string GetLicenseFolder() => EnsureFolder(Path.Combine(GetDocumentFolder(), "Licenses"));

        public static string GetDeactivatedLicenseFolder() => EnsureFolder(Path.Combine(GetLicenseFolder(), "Deactivated"));

        public static string GetCertificatesFolder() => EnsureFolder(Path.Combine(GetDocumentFolder(), "Certificates"));

        public static string GetBackupDatabaseFolder() => EnsureFolder(Path.Combine(GetDocumentFolder(), "Backup"));

        public static string GetBackupSharedDatabaseFolder() => EnsureFolder(Path.Combine(GetBackupDatabaseFolder(), "Shared"));

        public static string GetBackupRemoteDatabaseFolder() => EnsureFolder(Path.Combine(GetBackupDatabaseFolder(), "Remote"));

        public static string GetBackupServerDatabaseFolder() => EnsureFolder(Path.Combine(GetBackupDatabaseFolder(), "Server"));

        #region // Cloud packs

        /// <summary>The cloud-pack folder: ApplicationData/ElveZo Inc/CPM.</summary>
        public static string GetAppCPMPath()
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify);
            return EnsureFolder(Path.Combine(appData, "ElveZo Inc", "CPM"));
        }

        public static string GetAppCPMDataPath() => EnsureFolder(Path.Combine(GetAppCPMPath(), "Data"));

        public static string GetAppCPMImagesPath() => EnsureFolder(Path.Combine(GetAppCPMPath(), "Images"));

        public static string GetAppCPMIconsPath() => EnsureFolder(Path.Combine(GetAppCPMPath(), "Icons"));

        public static string GetAppCPMTempPath() => EnsureFolder(Path.Combine(GetAppCPMPath(), "Temp"));

        public static string GetAppCPMLocalPath() => EnsureFolder(Path.Combine(GetAppCPMPath(), "Local"));

        public static string GetAppPSEImagesPath() => EnsureFolder(Path.Combine(GetAppCPMPath(), "PSE", "Images"));

        public static string GetAppSESImagesPath() => EnsureFolder(Path.Combine(GetAppCPMPath(), "SES", "Images"));

        /// <summary>The signed-in user's cloud-pack folder: CPM/Users/USER_{id} (CPManager.db is there).</summary>
        private static string GetAppCPMUserPath(string userId) => EnsureFolder(Path.Combine(GetAppCPMPath(), "Users", "USER_" + userId));

        public static string GetAppCPMUserDBPath(string userId) => EnsureFolder(Path.Combine(GetAppCPMUserPath(userId), "DB"));

        public static string GetAppCPMUserFreeDBPath(string userId) => EnsureFolder(Path.Combine(GetAppCPMUserPath(userId), "FreeDB"));

        public static string GetAppCPMUserEULAPath(string userId) => EnsureFolder(Path.Combine(GetAppCPMUserPath(userId), "EULA"));

        #endregion
    }
}
