using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Models;
using FluentAvalonia.Interop;
using FluentAvalonia.UI.Controls;
using Avalonia.Threading;
using elvezo.Theme;
using FluentAvalonia.Core;
using SharpHook.Data;

namespace elvezo.Models
{
    /// <summary>
    /// Singleton class that manages external settings functionality for all platforms
    /// </summary>
    public class ExternalSettingsManager
    {
        /// <summary>
        /// Lazily created and not thread-safe: concurrent first access could build two instances,
        /// each with its own DriveWatcher.
        /// </summary>
        private static ExternalSettingsManager _Instance;
        private volatile ExternalSettingsLocation _ActiveLocation;
        private volatile bool _IsUsingExternalSettings = false;
        private DriveWatcher _DriveWatcher;
        private readonly object _Lock = new object();

        // Constants for folder and file names
        private const string SETTINGS_ROOT_FOLDER = "elvezo.settings";
        /// <summary>
        /// Subfolder names created by CreateExternalSettings under SETTINGS_ROOT_FOLDER.
        /// </summary>
        private const string APPDATA_SUBFOLDER = "AppData";
        private const string DOCUMENTS_SUBFOLDER = "Documents";
        private const string PRESETS_SUBFOLDER = "Presets";
        private const string TEMPLATES_SUBFOLDER = "Templates";
        /// <summary>
        /// Marker kept in the local app-data folder, not on the drive; its presence alone enables
        /// external settings at startup.
        /// </summary>
        private const string EXT_SETTINGS_FLAG_FILE = "EXT.settings";
        private const string PREFS_WIPE_FLAG_FILE = "PrefsWipe.settings";

        /// <summary>
        /// Gets the singleton instance of the ExternalSettingsManager
        /// </summary>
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

        /// <summary>
        /// Gets a value indicating whether the application is currently using external settings
        /// </summary>
        public bool IsUsingExternalSettings
        {
            get { return _IsUsingExternalSettings; }
        }

        /// <summary>
        /// Gets the path to the active external settings location, if any
        /// </summary>
        public string ActiveLocationPath
        {
            get { return _ActiveLocation?.Path; }
        }

        /// <summary>
        /// List of detected external settings locations, sorted by LastModified DateTime
        /// </summary>
        private List<ExternalSettingsLocation> _DetectedLocations = new List<ExternalSettingsLocation>();

        /// <summary>
        /// Private constructor to enforce singleton pattern
        /// </summary>
        private ExternalSettingsManager()
        {
            _DriveWatcher = new DriveWatcher();
            _DriveWatcher.DriveChanged += OnDriveChanged;
        }

        /// <summary>
        /// Event handler for drive changes - checks if external settings drive was disconnected
        /// </summary>
        private async void OnDriveChanged(object sender, DriveChangedEventArgs e)
        {
            // Rescan for external settings when ANY drive is added or removed
            ScanForExternalSettings();

            // Check if we're using external settings and the drive path is no longer valid
            // This means the drive was actually disconnected (not just re-scanned)
            if (_IsUsingExternalSettings && _ActiveLocation != null)
            {
                // The rescan above does not clear _ActiveLocation, so a vanished folder is the
                // only sign the active drive went away.
                if (!Directory.Exists(_ActiveLocation.Path))
                {
                    // State is cleared before the dialog so GetSettingsPath falls back to local
                    // paths at once, even if the user never answers.
                    _IsUsingExternalSettings = false;
                    _ActiveLocation = null;
                    
                    // Show dialog to user on UI thread
                    await Dispatcher.UIThread.InvokeAsync(async () =>
                    {
                        var dialog = new ContentDialog {
                            Title = "External Settings Drive Removed:",
                            Content = "The drive containing your external settings has been disconnected.\r\n"+
                                "Press 'OK' to Shutdown to correct the disconnected drive and re-select OR it will use local settings.",
                            PrimaryButtonText = "OK",
                            DefaultButton = ContentDialogButton.Primary
                        };
                        var result = await dialog.ShowAsync();

                        // None covers the dialog being closed without the button; both outcomes
                        // exit the process.
                        if (result == ContentDialogResult.Primary || result == ContentDialogResult.None)
                        {
                            Environment.Exit(0);
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Scans for external settings locations on all connected drives
        /// </summary>
        public void ScanForExternalSettings()
        {
            // Always rebuilt from scratch; on platforms other than Windows and macOS the list
            // stays empty.
            lock (_Lock)
            {
                _DetectedLocations.Clear();

                if (OSVersionHelper.IsWindows())
                {
                    ScanWindowsDrives();
                }
                else if (OSVersionHelper.IsMacOS())
                {
                    ScanMacVolumes();
                }

                // Sort locations by LastModified DateTime (most recently saved first)
                _DetectedLocations = _DetectedLocations.OrderByDescending(loc => loc.LastModified).ToList();
            }
        }

        /// <summary>
        /// Scans all Windows drives for external settings locations
        /// </summary>
        private void ScanWindowsDrives()
        {
            try
            {
                DriveInfo[] drives = DriveInfo.GetDrives();

                foreach (DriveInfo drive in drives)
                {
                    // Skip if drive is not ready
                    if (!drive.IsReady)
                        continue;

                    // Skip C: drive or system drive
                    string systemDrive = Environment.GetEnvironmentVariable("SystemDrive") ?? "C:";
                    // Length <= 3 limits the skip to the root, e.g. "C:\" starts with "C:" and has
                    // length 3.
                    if (drive.Name.StartsWith(systemDrive, StringComparison.OrdinalIgnoreCase) && 
                        drive.Name.Length <= 3)
                        continue;

                    // Skip CD-ROM drives
                    if (drive.DriveType == DriveType.CDRom)
                        continue;

                    string potentialSettingsPath = Path.Combine(drive.RootDirectory.FullName, SETTINGS_ROOT_FOLDER);
                    
                    if (Directory.Exists(potentialSettingsPath) && 
                        elvezo.Model.SettingsIdentifier.ValidateSettingsIdentifier(potentialSettingsPath))
                    {
                        // ValidateSettingsIdentifier must pass too, so a bare folder with the
                        // right name is not accepted.
                        _DetectedLocations.Add(new ExternalSettingsLocation(potentialSettingsPath));
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, $"Error scanning Windows drives: {ex.Message}");
            }
        }

        /// <summary>
        /// Scans all Mac volumes for external settings locations
        /// </summary>
        private void ScanMacVolumes()
        {
            try
            {
                string volumesPath = "/Volumes";
                if (Directory.Exists(volumesPath))
                {
                    string[] volumes = Directory.GetDirectories(volumesPath);
                    
                    foreach (string volume in volumes)
                    {
                        // Skip cloud drives
                        string volumeName = Path.GetFileName(volume).ToLowerInvariant();
                        // Name filter over lowercased volume names; any volume containing "@" is
                        // also skipped.
                        if (volumeName.Contains("google") || 
                            volumeName.Contains("onedrive") || 
                            volumeName.Contains("dropbox") ||
                            volumeName.Contains("@"))
                        {
                            continue;
                        }
                        
                        string potentialSettingsPath = Path.Combine(volume, SETTINGS_ROOT_FOLDER);
                        
                        if (Directory.Exists(potentialSettingsPath) && 
                            elvezo.Model.SettingsIdentifier.ValidateSettingsIdentifier(potentialSettingsPath))
                        {
                            _DetectedLocations.Add(new ExternalSettingsLocation(potentialSettingsPath));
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
        /// Initializes external settings if available, using the most recently modified location
        /// </summary>
        /// <returns>True if external settings were initialized, false otherwise</returns>
        public bool InitializeExternalSettings(bool isExternalSettingsEnabled = false)
        {
            Utils.LogWrite(LogEventType.Info, "Beginning external settings initialization...");

            // First check if external settings are enabled either via the checkbox or flag file
            bool externalSettingsEnabled = isExternalSettingsEnabled || ExternalSettingsFlagExists();
            
            if (!externalSettingsEnabled)
            {
                Utils.LogWrite(LogEventType.Info, "External settings are not enabled (no EXT.settings flag found)");
                return false;
            }

            // Scan multiple times with increasing delays to catch slow drives
            int maxAttempts = 3;
            bool foundLocations = false;
            
            for (int attempt = 0; attempt < maxAttempts && !foundLocations; attempt++)
            {
                ScanForExternalSettings();
                Utils.LogWrite(LogEventType.Info, $"Found {_DetectedLocations.Count} external settings locations (attempt {attempt + 1}/{maxAttempts})");
                
                if (_DetectedLocations.Count > 0)
                {
                    foundLocations = true;
                }
                else if (attempt < maxAttempts - 1)
                {
                    // Wait a bit before next attempt to give slow drives time to mount
                    int delayMs = 1000 * (attempt + 1); // 1s, 2s
                    Utils.LogWrite(LogEventType.Info, $"Waiting {delayMs/1000} seconds for slow drives before retry {attempt + 2}/{maxAttempts}...");
                    System.Threading.Thread.Sleep(delayMs);
                }
            }
            
            // Only clean up flag if we're certain no external drives are available
            if (_DetectedLocations.Count == 0 && ExternalSettingsFlagExists())
            {
                Utils.LogWrite(LogEventType.Warning, "No valid external settings found but flag file exists. Deleting flag file.");
                DeleteExternalSettingsFlag();
                return false;
            }

            if (_DetectedLocations.Count == 0)
            {
                Utils.LogWrite(LogEventType.Info, "No external settings locations detected on connected drives after multiple attempts");
                return false;
            }

            // Use the most recently modified location (sorted by LastModified descending)
            try
            {
                // List is sorted newest first, so index 0 is the location with the latest
                // identifier time; ties keep scan order.
                _ActiveLocation = _DetectedLocations[0];
                _IsUsingExternalSettings = true;
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, $"Error setting active external settings location: {ex.Message}");
                return false;
            }

            // LastModified is DateTime.MinValue when the identifier gave no time.
            Utils.LogWrite(LogEventType.Info, $"Using external settings from: {_ActiveLocation.Path} (Last modified: {_ActiveLocation.LastModified})");
            return true;
        }

        /// <summary>
        /// Creates a new external settings structure on the specified drive
        /// </summary>
        /// <param name="drivePath">The path to the drive to use for external settings</param>
        /// <returns>True if successful, false otherwise</returns>
        public bool CreateExternalSettings(string drivePath)
        {
            try
            {
                // Create the settings root folder
                string settingsPath = Path.Combine(drivePath, SETTINGS_ROOT_FOLDER);
                if (!Directory.Exists(settingsPath))
                {
                    Directory.CreateDirectory(settingsPath);
                }

                // Create the AppData subfolder
                string appDataPath = Path.Combine(settingsPath, APPDATA_SUBFOLDER);
                if (!Directory.Exists(appDataPath))
                {
                    Directory.CreateDirectory(appDataPath);
                }

                // Create the Documents subfolder
                string documentsPath = Path.Combine(settingsPath, DOCUMENTS_SUBFOLDER);
                if (!Directory.Exists(documentsPath))
                {
                    Directory.CreateDirectory(documentsPath);
                }

                // Create the Presets subfolder
                string presetsPath = Path.Combine(settingsPath, PRESETS_SUBFOLDER);
                if (!Directory.Exists(presetsPath))
                {
                    Directory.CreateDirectory(presetsPath);
                }

                // Create the Templates subfolder
                string templatesPath = Path.Combine(settingsPath, TEMPLATES_SUBFOLDER);
                if (!Directory.Exists(templatesPath))
                {
                    Directory.CreateDirectory(templatesPath);
                }

                // Create the settings identifier file
                if (!SettingsIdentifier.CreateSettingsIdentifier(settingsPath))
                {
                    return false;
                }

                // Perform a scan to refresh our detection of external settings
                ScanForExternalSettings();

                return true;
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, $"Error creating external settings: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Returns the path to use for the specified settings directory, 
        /// considering external settings if active
        /// </summary>
        /// <param name="localPath">The original local path</param>
        /// <returns>Either the local path or the external equivalent if using external settings</returns>
        public string GetSettingsPath(string localPath)
        {
            // If not using external settings, return the local path unchanged
            var activeLocation = _ActiveLocation;
            if (!_IsUsingExternalSettings || activeLocation == null)
            {
                return localPath;
            }

            // Get the base local settings path
            string localBasePath = elvezoOptions.GetBaseFolderPath();
            
            // Skip if this isn't a settings path
            if (!localPath.StartsWith(localBasePath, StringComparison.OrdinalIgnoreCase))
            {
                return localPath;
            }

            // Extract the relative path from the local base path
            string relativePath = localPath.Substring(localBasePath.Length).TrimStart(Path.DirectorySeparatorChar);

            // Combine external settings path with the relative path
            string externalPath = Path.Combine(activeLocation.Path, relativePath);
            
            // If the external settings path doesn't end with the AppData subfolder,
            // use its AppData subfolder when that exists
            if (!activeLocation.Path.EndsWith(APPDATA_SUBFOLDER, StringComparison.OrdinalIgnoreCase))
            {
                string appDataPath = Path.Combine(activeLocation.Path, APPDATA_SUBFOLDER);
                if (Directory.Exists(appDataPath))
                {
                    externalPath = Path.Combine(appDataPath, relativePath);
                }
            }

            // Ensure the directory exists by creating it if necessary
            string directory = Path.GetDirectoryName(externalPath);
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
            
            return externalPath;
        }

        /// <summary>
        /// Updates the last modified time file for the active external settings
        /// This should be called whenever settings are saved or changed
        /// </summary>
        public void UpdateLastModifiedTime()
        {
            if (_IsUsingExternalSettings && _ActiveLocation != null)
            {
                SettingsIdentifier.UpdateLastModifiedTime(_ActiveLocation.Path);
            }
        }

        /// <summary>
        /// Starts the drive watcher to monitor for external settings drive changes
        /// </summary>
        public void StartWatching()
        {
            _DriveWatcher.Start();
        }

        /// <summary>
        /// Stops the drive watcher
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
            Utils.LogWrite(LogEventType.Info, "Disabling external settings, falling back to local settings");
            _ActiveLocation = null;
            _IsUsingExternalSettings = false;

            // Also removes the local flag, so the next start stays local.
            DeleteExternalSettingsFlag();
        }

        /// <summary>
        /// Creates the external settings flag file to indicate external settings should be used
        /// </summary>
        public void CreateExternalSettingsFlag()
        {
            try
            {
                string flagPath = GetLocalAppDataPath();
                string flagFile = Path.Combine(flagPath, EXT_SETTINGS_FLAG_FILE);
                // Content is only a timestamp; ExternalSettingsFlagExists checks for the file, not
                // its text.
                File.WriteAllText(flagFile, DateTime.Now.ToString());
                Utils.LogWrite(LogEventType.Info, "External settings flag file created at: " + flagFile);
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "Error creating external settings flag file: " + ex.Message);
            }
        }

        /// <summary>
        /// Deletes the external settings flag file to indicate external settings should no longer be used
        /// </summary>
        public void DeleteExternalSettingsFlag()
        {
            try
            {
                string flagPath = GetLocalAppDataPath();
                string flagFile = Path.Combine(flagPath, EXT_SETTINGS_FLAG_FILE);
                
                if (File.Exists(flagFile))
                {
                    File.Delete(flagFile);
                    Utils.LogWrite(LogEventType.Info, "External settings flag file deleted: " + flagFile);
                }
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "Error deleting external settings flag file: " + ex.Message);
            }
        }

        /// <summary>
        /// Checks if the external settings flag file exists
        /// </summary>
        /// <returns>True if the flag file exists, false otherwise</returns>
        public bool ExternalSettingsFlagExists()
        {
            string flagPath = GetLocalAppDataPath();
            string flagFile = Path.Combine(flagPath, EXT_SETTINGS_FLAG_FILE);
            return File.Exists(flagFile);
        }

        /// <summary>
        /// Checks if the preferences wipe flag file exists and processes it if found
        /// </summary>
        /// <returns>True if the flag file was found and processed, false otherwise</returns>
        public bool CheckAndProcessPrefsWipeFlag()
        {
            try
            {
                string flagPath = GetLocalAppDataPath();
                string wipeFlagFile = Path.Combine(flagPath, PREFS_WIPE_FLAG_FILE);
                
                if (!File.Exists(wipeFlagFile))
                {
                    return false;
                }

                Utils.LogWrite(LogEventType.Info, "Found preferences wipe flag file: " + wipeFlagFile);
                
                // Delete all settings files in the local AppData folder
                var settingsFiles = Directory.GetFiles(flagPath, "*.settings")
                    .Where(file => !Path.GetFileName(file).Equals(EXT_SETTINGS_FLAG_FILE, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                
                foreach (var file in settingsFiles)
                {
                    try
                    {
                        Utils.LogWrite(LogEventType.Info, "Deleting settings file: " + file);
                        File.Delete(file);
                    }
                    catch (Exception ex)
                    {
                        Utils.LogWrite(LogEventType.Error, "Error deleting settings file " + file + ": " + ex.Message);
                    }
                }
                
                // Also delete JSON preference files whenever we are wiping settings
                var jsonFiles = Directory.GetFiles(flagPath, "*.json").ToList();
                
                foreach (var file in jsonFiles)
                {
                    try
                    {
                        Utils.LogWrite(LogEventType.Info, "Deleting preferences file: " + file);
                        File.Delete(file);
                    }
                    catch (Exception ex)
                    {
                        Utils.LogWrite(LogEventType.Error, "Error deleting preferences file " + file + ": " + ex.Message);
                    }
                }
                
                // Delete the flag file itself after processing
                try
                {
                    // The wipe flag is normally already gone from the loop above; File.Delete on a
                    // missing file does not throw.
                    File.Delete(wipeFlagFile);
                    Utils.LogWrite(LogEventType.Info, "Deleted preferences wipe flag file after processing");
                }
                catch (Exception ex)
                {
                    Utils.LogWrite(LogEventType.Error, "Error deleting preferences wipe flag file: " + ex.Message);
                }
                
                return true;
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "Error checking for preferences wipe flag: " + ex.Message);
                return false;
            }
        }
        
        /// <summary>
        /// Gets the local AppData path for elvezo on the current platform
        /// </summary>
        /// <returns>The local AppData path</returns>
        private string GetLocalAppDataPath()
        {
            // macOS uses LocalApplicationData; everything else, including Linux, uses
            // ApplicationData.
            string localPath = "";
            if (Utils.IsMacOS())
            {
                localPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                localPath = Path.Combine(localPath, "elvezo");
            }
            else
            {
                // Windows
                localPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                localPath = Path.Combine(localPath, "elvezo");
            }

            // Ensure the directory exists
            if (!Directory.Exists(localPath))
            {
                Directory.CreateDirectory(localPath);
            }
            
            return localPath;
        }

        /// <summary>
        /// Represents a detected external settings location with metadata
        /// </summary>
        private class ExternalSettingsLocation
        {
            /// <summary>
            /// Gets or sets the path to the external settings location
            /// </summary>
            public string Path { get; set; }

            /// <summary>
            /// Gets or sets when the settings were last modified
            /// </summary>
            public DateTime LastModified { get; set; }

            /// <summary>
            /// Gets or sets a user-friendly display name for the location
            /// </summary>
            public string DisplayName { get; set; }

            /// <summary>
            /// Initializes a new instance of the ExternalSettingsLocation class
            /// </summary>
            /// <param name="path">The path to the external settings location</param>
            public ExternalSettingsLocation(string path)
            {
                Path = path;

                // Get last modified time from identifier file
                LastModified = SettingsIdentifier.GetLastModifiedTime(path) ?? DateTime.MinValue;

                // Create a display name appropriate for the platform
                if (OSVersionHelper.IsWindows())
                {
                    // On Windows, drive letters are most meaningful
                    try
                    {
                        // Assumes the path starts with a drive letter; any failure falls back to
                        // the full path.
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
                    // On Mac, the volume name is in the path
                    DisplayName = System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(path));
                    if (string.IsNullOrEmpty(DisplayName))
                    {
                        DisplayName = path;
                    }
                }
            }
        }
    }
}
