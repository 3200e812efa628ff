using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Models;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using OSVersionHelper = FluentAvalonia.Interop.OSVersionHelper;

namespace elvezo.Models
{
    /// <summary>
    /// Singleton class to manage external settings functionality
    /// </summary>
    public class ExternalSettingsManager
    {
        // Name of the settings root folder
        private const string SETTINGS_ROOT_FOLDER = "elvezo.settings";

        // Subfolder names
        private const string APPDATA_SUBFOLDER = "AppData";
        private const string DOCUMENTS_SUBFOLDER = "Documents";
        private const string PRESETS_SUBFOLDER = "Presets";
        private const string TEMPLATES_SUBFOLDER = "Templates";
        
        // Flag file name to indicate external settings are enabled
        private const string EXT_SETTINGS_FLAG_FILE = "EXT.settings";

        // Flag file name to indicate preferences should be wiped
        private const string PREFS_WIPE_FLAG_FILE = "PrefsWipe.settings";

        // Singleton implementation
        private static ExternalSettingsManager _Instance;
        public static ExternalSettingsManager Instance
        {
            get
            {
                if (_Instance == null)
                {
                    _Instance = new ExternalSettingsManager();
                }
                return _Instance;
            }
        }

        // Status properties
        public bool IsUsingExternalSettings
        {
            get { return _IsUsingExternalSettings; }
        }

        public string ActiveLocationPath
        {
            get { return _ActiveLocation?.Path; }
        }

        // Private fields
        private volatile ExternalSettingsLocation _ActiveLocation;
        private volatile bool _IsUsingExternalSettings = false;
        private List<ExternalSettingsLocation> _DetectedLocations = new List<ExternalSettingsLocation>();
        private DriveWatcher _DriveWatcher;
        private readonly object _Lock = new object();

        // Private constructor for singleton pattern
        private ExternalSettingsManager()
        {
            _DriveWatcher = new DriveWatcher();
            _DriveWatcher.DriveChanged += OnDriveChanged;
        }

        /// <summary>
        /// Handles drive change events from the DriveWatcher
        /// </summary>
        private async void OnDriveChanged(object sender, DriveChangedEventArgs e)
        {
            // Rescan for external settings when drives change
            ScanForExternalSettings();

            // If the currently active external drive was removed
            if (_IsUsingExternalSettings && _ActiveLocation != null && 
                !Directory.Exists(_ActiveLocation.Path))
            {
                // Fall back gracefully to local settings
                _IsUsingExternalSettings = false;
                // State is reset before the dialog opens, so GetSettingsPath returns local paths
                // from here on. This runs on the watcher's thread-pool thread. Any drive added or
                // removed triggers a full rescan; the fallback applies only when the active
                // settings folder is gone.
                _ActiveLocation = null;

                // Show notification dialog on UI thread
                await Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    var dialog = new FluentAvalonia.UI.Controls.ContentDialog()
                    {
                        Title = "External Settings Drive Removed:",
                        Content = "The drive containing your external settings has been disconnected." + "\r\n" +
                                  "Press 'OK' to Shutdown to correct the disconnected drive and re-select OR it will use local settings.",
                        PrimaryButtonText = "OK",
                        DefaultButton = FluentAvalonia.UI.Controls.ContentDialogButton.Primary
                    };

                    var result = await dialog.ShowAsync();
                    // Both OK and closing the dialog without a button (None) end the process with
                    // exit code 0.
                    if (result == FluentAvalonia.UI.Controls.ContentDialogResult.Primary || 
                        result == FluentAvalonia.UI.Controls.ContentDialogResult.None)
                    {
                        // Shutdown the application
                        Environment.Exit(0);
                    }
                });
            }
        }

        /// <summary>
        /// Scans for external setting locations on all drives
        /// </summary>
        public void ScanForExternalSettings()
        {
            // Each scan rebuilds the list from empty. An exception inside a platform scan is
            // logged and leaves only the locations found before it. Neither branch runs on other
            // platforms, so the list stays empty there. Afterwards the newest LastModified comes
            // first.
            lock (_Lock)
            {
                _DetectedLocations.Clear();

                // Scan platform-specific drives
                if (OSVersionHelper.IsWindows())
                {
                    ScanWindowsDrives();
                }
                else if (OSVersionHelper.IsMacOS())
                {
                    ScanMacVolumes();
                }

                // Sort by most recent first
                _DetectedLocations = _DetectedLocations.OrderByDescending(loc => loc.LastModified).ToList();
            }
        }

        /// <summary>
        /// Scans Windows drives for external settings
        /// </summary>
        private void ScanWindowsDrives()
        {
            try
            {
                // Drives that are not ready, such as an empty card reader, are left out.
                var drives = DriveInfo.GetDrives().Where(d => d.IsReady);

                foreach (var drive in drives)
                {
                    // Skip system drive
                    if (drive.Name.StartsWith(Environment.GetEnvironmentVariable("SystemDrive") ?? "C:", StringComparison.OrdinalIgnoreCase) &&
                        drive.Name.Length <= 3)
                        continue;

                    // Skip CD/DVD drives
                    if (drive.DriveType == DriveType.CDRom)
                        continue;

                    // The system drive is skipped when its name starts with %SystemDrive% (or "C:"
                    // if unset) and is at most 3 characters, as "C:\" is. Settings are looked for
                    // in "<root>\elvezo.settings", e.g. "E:\elvezo.settings".
                    string baseDir = Path.Combine(drive.RootDirectory.FullName, SETTINGS_ROOT_FOLDER);

                    if (Directory.Exists(baseDir) && elvezo.Model.SettingsIdentifier.ValidateSettingsIdentifier(baseDir))
                    {
                        _DetectedLocations.Add(new ExternalSettingsLocation(baseDir));
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, $"Error scanning Windows drives: {ex.Message}");
            }
        }

        /// <summary>
        /// Scans Mac volumes for external settings
        /// </summary>
        private void ScanMacVolumes()
        {
            try
            {
                // Scan volumes directory on macOS
                string volumesPath = "/Volumes";

                if (Directory.Exists(volumesPath))
                {
                    var volumes = Directory.GetDirectories(volumesPath);

                    foreach (var volumePath in volumes)
                    {
                        // Skip Google Drive, OneDrive, Dropbox, etc.
                        string volumeName = Path.GetFileName(volumePath).ToLowerInvariant();
                        // Names are compared lower-cased, so "GoogleDrive" is skipped, as is any
                        // name containing "@".
                        if (volumeName.Contains("google") ||
                            volumeName.Contains("onedrive") ||
                            volumeName.Contains("dropbox") ||
                            volumeName.Contains("@"))
                            continue;

                        string baseDir = Path.Combine(volumePath, SETTINGS_ROOT_FOLDER);

                        if (Directory.Exists(baseDir) && elvezo.Model.SettingsIdentifier.ValidateSettingsIdentifier(baseDir))
                        {
                            _DetectedLocations.Add(new ExternalSettingsLocation(baseDir));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, $"Error scanning Mac volumes: {ex.Message}");
            }
        }

        /// <summary>
        /// Initializes external settings if they exist and are enabled
        /// </summary>
        public bool InitializeExternalSettings(bool isExternalSettingsEnabled = false)
        {
            Utils.LogWrite(LogEventType.Debug, "Beginning external settings initialization...");

            // Check if external settings are enabled (either from option or flag file)
            bool shouldEnableExternalSettings = isExternalSettingsEnabled || ExternalSettingsFlagExists();
            
            // Either the caller's option or the local EXT.settings flag is enough to proceed; with
            // neither, nothing is scanned.
            if (!shouldEnableExternalSettings)
            {
                Utils.LogWrite(LogEventType.Debug, "External settings are not enabled (no EXT.settings flag found)");
                return false;
            }
            
            // Retry logic with progressive delays for slow drives
            const int MaxAttempts = 3;
            // Up to three scans with 1 s and then 2 s sleeps between them. This blocks the calling
            // thread for up to 3 s plus scan time.
            for (int attempt = 0; attempt < MaxAttempts; attempt++)
            {
                ScanForExternalSettings();
                Utils.LogWrite(LogEventType.Debug, $"Found {_DetectedLocations.Count} external settings locations (attempt {attempt + 1}/{MaxAttempts})");
                
                // If locations found, break out of retry loop
                if (_DetectedLocations.Count > 0)
                {
                    break;
                }
                
                // If not last attempt, wait with increasing delay for slow drives
                if (attempt < MaxAttempts - 1)
                {
                    int delayMs = 1000 * (attempt + 1); // 1s, 2s
                    Utils.LogWrite(LogEventType.Debug, $"Waiting {delayMs / 1000} seconds for slow drives before retry {attempt + 2}/{MaxAttempts}...");
                    Thread.Sleep(delayMs);
                }
            }
            
            // If still no locations found but flag file exists, there's a problem - flag file should be moved with settings
            if (_DetectedLocations.Count == 0 && ExternalSettingsFlagExists())
            {
                // The flag is removed only when it exists and nothing was found. The next start
                // then skips scanning unless the option is passed.
                Utils.LogWrite(LogEventType.Warning, "No valid external settings found but flag file exists. Deleting flag file.");
                DeleteExternalSettingsFlag();
                return false;
            }
            
            if (_DetectedLocations.Count == 0)
            {
                Utils.LogWrite(LogEventType.Debug, "No external settings locations detected on connected drives after multiple attempts");
                return false;
            }
            
            // Safety check to prevent index out of range
            try
            {
                // Get the most recently modified settings location
                _ActiveLocation = _DetectedLocations[0];
                
                // Mark as using external settings
                _IsUsingExternalSettings = true;
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, $"Error setting active external settings location: {ex.Message}");
                return false;
            }
            
            // Index 0 was taken, which after sorting is the location with the newest identifier
            // time.
            Utils.LogWrite(LogEventType.Debug, $"Using external settings from: {_ActiveLocation.Path} (Last modified: {_ActiveLocation.LastModified})");
            return true;
        }

        /// <summary>
        /// Creates a new external settings location on the selected drive
        /// </summary>
        public bool CreateExternalSettings(string drivePath)
        {
            try
            {
                // Directory.CreateDirectory does nothing for folders that already exist, so repeat
                // calls leave existing folders as they are.
                string settingsRoot = Path.Combine(drivePath, SETTINGS_ROOT_FOLDER);
                
                // Create the main directories
                if (!Directory.Exists(settingsRoot))
                {
                    Directory.CreateDirectory(settingsRoot);
                }
                
                // Create all required subfolders
                string appDataDir = Path.Combine(settingsRoot, APPDATA_SUBFOLDER);
                if (!Directory.Exists(appDataDir))
                {
                    Directory.CreateDirectory(appDataDir);
                }
                
                // Create Documents subfolder
                string documentsDir = Path.Combine(settingsRoot, DOCUMENTS_SUBFOLDER);
                if (!Directory.Exists(documentsDir))
                {
                    Directory.CreateDirectory(documentsDir);
                }
                
                // Create Presets subfolder
                string presetsDir = Path.Combine(settingsRoot, PRESETS_SUBFOLDER);
                if (!Directory.Exists(presetsDir))
                {
                    Directory.CreateDirectory(presetsDir);
                }
                
                // Create Templates subfolder
                string templatesDir = Path.Combine(settingsRoot, TEMPLATES_SUBFOLDER);
                if (!Directory.Exists(templatesDir))
                {
                    Directory.CreateDirectory(templatesDir);
                }
                
                // Create the identifier file
                if (!SettingsIdentifier.CreateSettingsIdentifier(settingsRoot))
                {
                    // Folders already created stay in place when the identifier cannot be written.
                    return false;
                }
                
                // Rescan for the new location
                ScanForExternalSettings();
                
                // The rescan refreshes the detected list only; it does not make the new location
                // active.
                return true;
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, $"Error creating external settings: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Gets the path for a settings file, applying external settings redirection if needed
        /// </summary>
        public string GetSettingsPath(string localPath)
        {
            // If not using external settings, return original path
            var activeLocation = _ActiveLocation;
            if (!_IsUsingExternalSettings || activeLocation == null)
            {
                return localPath;
            }
            
            // Calculate relative path from base folder to the settings file
            string baseFolderPath = elvezoOptions.GetBaseFolderPath(); // Application base folder
            
            // If path is not within our application folder, return original
            if (!localPath.StartsWith(baseFolderPath, StringComparison.OrdinalIgnoreCase))
            {
                // The prefix test is a plain case-insensitive StartsWith on the strings.
                return localPath;
            }
            
            // Remove the base path to get the relative path
            string relativePath = localPath.Substring(baseFolderPath.Length).TrimStart(Path.DirectorySeparatorChar);
            
            // Now build the new path on the external drive
            string externalPath = Path.Combine(activeLocation.Path, relativePath);
            
            // If the external path is at the settings root level, add the AppData subfolder 
            // unless we're already pointing to a specific folder
            if (!activeLocation.Path.EndsWith(APPDATA_SUBFOLDER, StringComparison.OrdinalIgnoreCase))
            {
                // Check if the path doesn't already include a specific subfolder
                string appDataPath = Path.Combine(activeLocation.Path, APPDATA_SUBFOLDER);
                if (Directory.Exists(appDataPath))
                {
                    // With base "/opt/app", local "/opt/app/prefs/a.json" and active
                    // "/Vol/elvezo.settings" holding an AppData folder, the result is
                    // "/Vol/elvezo.settings/AppData/prefs/a.json". Without AppData it is
                    // "/Vol/elvezo.settings/prefs/a.json".
                    externalPath = Path.Combine(appDataPath, relativePath);
                }
            }
            
            // Ensure the directory exists
            string directory = Path.GetDirectoryName(externalPath);
            if (!Directory.Exists(directory))
            {
                // Asking for a path creates its folder on the external drive, even if nothing is
                // later written there.
                Directory.CreateDirectory(directory);
            }
            
            return externalPath;
        }

        /// <summary>
        /// Updates the last modified time for the active external settings
        /// </summary>
        public void UpdateLastModifiedTime()
        {
            if (_IsUsingExternalSettings && _ActiveLocation != null)
            {
                // The identifier time written here decides which location is picked at the next
                // start.
                SettingsIdentifier.UpdateLastModifiedTime(_ActiveLocation.Path);
            }
        }

        /// <summary>
        /// Starts monitoring drive changes
        /// </summary>
        public void StartWatching()
        {
            _DriveWatcher.Start();
        }

        /// <summary>
        /// Stops monitoring drive changes
        /// </summary>
        public void StopWatching()
        {
            _DriveWatcher.Stop();
        }
        
        /// <summary>
        /// Disables external settings and falls back to local settings
        /// </summary>
        public void DisableExternalSettings()
        {
            Utils.LogWrite(LogEventType.Debug, "Disabling external settings, falling back to local settings");
            // With the flag deleted, the next InitializeExternalSettings call without the option
            // returns false.
            _ActiveLocation = null;
            _IsUsingExternalSettings = false;
            
            // Delete flag file when shutting down to prevent re-enabling on restart
            DeleteExternalSettingsFlag();
        }
        
        /// <summary>
        /// Creates the flag file that has CheckAndProcessPrefsWipeFlag wipe the preferences at the next start
        /// </summary>
        public void CreatePrefsWipeFlag()
        {
            File.WriteAllText(Path.Combine(GetLocalAppDataPath(), PREFS_WIPE_FLAG_FILE), DateTime.Now.ToString());
        }

        /// <summary>
        /// Makes an external settings location on the drive and copies the settings in use into its AppData folder
        /// </summary>
        public bool CloneSettings(string drivePath)
        {
            if (!CreateExternalSettings(drivePath))
                return false;
            try
            {
                string appData = Path.Combine(drivePath, SETTINGS_ROOT_FOLDER, APPDATA_SUBFOLDER);
                foreach (var file in Directory.GetFiles(elvezoOptions.GetBaseFolderPath(), "*.settings"))
                {
                    string name = Path.GetFileName(file);
                    if (name != EXT_SETTINGS_FLAG_FILE && name != PREFS_WIPE_FLAG_FILE)
                        File.Copy(file, Path.Combine(appData, name), true);
                }
                return true;
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, $"Error cloning settings: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Creates the flag file to indicate external settings are enabled
        /// </summary>
        public void CreateExternalSettingsFlag()
        {
            try
            {
                string appDataPath = GetLocalAppDataPath();
                string flagFilePath = Path.Combine(appDataPath, EXT_SETTINGS_FLAG_FILE);
                
                // Only the file's existence is checked; its text is not read.
                File.WriteAllText(flagFilePath, DateTime.Now.ToString());
                Utils.LogWrite(LogEventType.Debug, $"External settings flag file created at: {flagFilePath}");
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, $"Error creating external settings flag file: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Deletes the flag file to indicate external settings are disabled
        /// </summary>
        public void DeleteExternalSettingsFlag()
        {
            try
            {
                string appDataPath = GetLocalAppDataPath();
                string flagFilePath = Path.Combine(appDataPath, EXT_SETTINGS_FLAG_FILE);
                
                if (File.Exists(flagFilePath))
                {
                    File.Delete(flagFilePath);
                    Utils.LogWrite(LogEventType.Debug, $"External settings flag file deleted: {flagFilePath}");
                }
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, $"Error deleting external settings flag file: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Checks if the flag file exists
        /// </summary>
        public bool ExternalSettingsFlagExists()
        {
            string appDataPath = GetLocalAppDataPath();
            string flagFilePath = Path.Combine(appDataPath, EXT_SETTINGS_FLAG_FILE);
            // Errors from creating the folder or checking the file reach the caller, since nothing
            // here catches them.
            return File.Exists(flagFilePath);
        }

        /// <summary>
        /// Checks for preferences wipe flag and processes it if found
        /// </summary>
        public bool CheckAndProcessPrefsWipeFlag()
        {
            try
            {
                string appDataPath = GetLocalAppDataPath();
                string prefsWipeFlagPath = Path.Combine(appDataPath, PREFS_WIPE_FLAG_FILE);
                
                if (!File.Exists(prefsWipeFlagPath))
                {
                    return false; // No wipe flag found
                }
                
                // EXT.settings is spared so external mode survives a wipe. PrefsWipe.settings also
                // matches "*.settings" and goes in the first loop. File.Delete does not throw on a
                // missing file, so the final delete still succeeds.
                Utils.LogWrite(LogEventType.Debug, $"Found preferences wipe flag file: {prefsWipeFlagPath}");
                
                // Get all files in local AppData folder
                var settingsFiles = Directory.GetFiles(appDataPath, "*.settings")
                    .Where(file => !Path.GetFileName(file).Equals(EXT_SETTINGS_FLAG_FILE, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                
                // Delete each settings file except the external settings flag
                foreach (string settingsFile in settingsFiles)
                {
                    // A file that cannot be deleted is logged and skipped; the method still
                    // returns true.
                    try
                    {
                        Utils.LogWrite(LogEventType.Debug, $"Deleting settings file: {settingsFile}");
                        File.Delete(settingsFile);
                    }
                    catch (Exception ex)
                    {
                        Utils.LogWrite(LogEventType.Error, $"Error deleting settings file {settingsFile}: {ex.Message}");
                    }
                }
                
                // Also delete any .json settings files that might exist
                var jsonFiles = Directory.GetFiles(appDataPath, "*.json").ToList();
                foreach (string jsonFile in jsonFiles)
                {
                    try
                    {
                        Utils.LogWrite(LogEventType.Debug, $"Deleting preferences file: {jsonFile}");
                        File.Delete(jsonFile);
                    }
                    catch (Exception ex)
                    {
                        Utils.LogWrite(LogEventType.Error, $"Error deleting preferences file {jsonFile}: {ex.Message}");
                    }
                }
                
                // Finally, delete the wipe flag file itself
                try
                {
                    File.Delete(prefsWipeFlagPath);
                    Utils.LogWrite(LogEventType.Debug, "Deleted preferences wipe flag file after processing");
                }
                catch (Exception ex)
                {
                    Utils.LogWrite(LogEventType.Error, $"Error deleting preferences wipe flag file: {ex.Message}");
                }
                
                return true; // Preferences were wiped
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, $"Error checking for preferences wipe flag: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Gets the local AppData path without redirection
        /// Always returns the actual local AppData folder, even when external settings are active
        /// </summary>
        private string GetLocalAppDataPath()
        {
            // On macOS this uses LocalApplicationData and elsewhere ApplicationData, each with a
            // "elvezo" subfolder. It is never redirected, and it creates the folder if missing.
            string basePath = "";

            // Calculate the base AppData path based on platform
            if (Utils.IsMacOS())
            {
                basePath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                basePath = Path.Combine(basePath, "elvezo");
            }
            else
            {
                basePath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                basePath = Path.Combine(basePath, "elvezo");
            }

            // Create directory if it doesn't exist
            if (!Directory.Exists(basePath))
            {
                Directory.CreateDirectory(basePath);
            }

            return basePath;
        }

        /// <summary>
        /// Represents an external settings location
        /// </summary>
        private class ExternalSettingsLocation
        {
            /// <summary>
            /// Path is the settings root folder, e.g. "E:\elvezo.settings", not the drive root.
            /// </summary>
            public string Path { get; set; }
            public DateTime LastModified { get; set; }
            public string DisplayName { get; set; }

            public ExternalSettingsLocation(string path)
            {
                Path = path;
                
                // Get the last modified time from settings identifier file
                DateTime? lastModified = SettingsIdentifier.GetLastModifiedTime(path);
                // A missing identifier time becomes MinValue, which sorts the location last.
                LastModified = lastModified ?? DateTime.MinValue;

                // Create a friendly display name
                if (OSVersionHelper.IsWindows())
                {
                    try
                    {
                        // Only the first character is used, so "E:\elvezo.settings" gives "E:",
                        // or "E: (BACKUP)" with a volume label. Any failure falls back to the full
                        // path.
                        string driveLetter = path.Substring(0, 1) + ":";
                        DriveInfo drive = new DriveInfo(driveLetter);
                        
                        if (!string.IsNullOrEmpty(drive.VolumeLabel))
                        {
                            DisplayName = $"{driveLetter} ({drive.VolumeLabel})";
                        }
                        else
                        {
                            DisplayName = driveLetter;
                        }
                    }
                    catch
                    {
                        DisplayName = path;
                    }
                }
                else
                {
                    // For macOS, extract volume name from path
                    DisplayName = System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(path));
                    // GetFileName returns empty for a path ending in a separator; the full path is
                    // shown then.
                    if (string.IsNullOrEmpty(DisplayName))
                    {
                        DisplayName = path;
                    }
                }
            }
        }
    }
}
