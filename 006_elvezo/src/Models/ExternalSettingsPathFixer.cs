using System.IO;
using elvezo.Helper;
using elvezo.Model;

namespace elvezo.Models
{
    /// <summary>
    /// Utility class to ensure external settings paths are correctly applied
    /// </summary>
    public static class ExternalSettingsPathFixer
    {
        /// <summary>
        /// Fix the export path to use external settings if enabled
        /// </summary>
        /// <param name="instance">The elvezoOptions instance</param>
        /// <param name="path">The drive path selected by the user</param>
        public static void SetExternalSettingsPath(elvezoOptions instance, string path)
        {
            // For a null, empty or missing path, the error is logged and nothing changes, not even
            // the option.
            if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
            {
                Utils.LogWrite(LogEventType.Error, $"Cannot set external settings path: {path} - path is invalid or doesn't exist");
                return;
            }
            
            // Force external settings to be enabled
            instance.GeneralOption.IsExternalSettings = true;
            
            // Validate identifier - create if not valid, but don't show dialog
            if (!SettingsIdentifier.IsValidSettingsLocation(path))
            {
                // The option is already set here and stays set even if later steps fail. The
                // identifier goes directly into path, with no dialog.
                SettingsIdentifier.CreateIdentifierFile(path);
            }
            
            // Force a rescan to make sure our settings are detected
            ExternalSettingsManager.Instance.ScanForExternalSettings();
            
            // Initialize external settings now that we've set up the path
            ExternalSettingsManager.Instance.InitializeExternalSettings(false);
            
            // Save the options with external settings enabled
            instance.SaveWhenPanelChanged();
            
            // Initialization above was given false, so it proceeds only if the local EXT.settings
            // flag already exists. This line is logged whatever that result was.
            Utils.LogWrite(LogEventType.Debug, $"Set external settings path to: {path}");
        }
    }
}
