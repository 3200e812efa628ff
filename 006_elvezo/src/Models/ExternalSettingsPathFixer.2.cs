using System.IO;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Models;

namespace elvezo.Models
{
    /// <summary>
    /// Helper class to fix external settings path
    /// </summary>
    public static class ExternalSettingsPathFixer
    {
        /// <summary>
        /// Sets external settings path manually
        /// </summary>
        /// <param name="instance">The elvezoOptions instance</param>
        /// <param name="path">The external settings path to set</param>
        public static void SetExternalSettingsPath(elvezoOptions instance, string path)
        {
            // Validate the path
            if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
            {
                Utils.LogWrite(LogEventType.Error, $"Cannot set external settings path: {path} - path is invalid or doesn't exist");
                return;
            }
            
            // Mark external settings as enabled
            instance.GeneralOption.IsExternalSettings = true;
            
            // Check if the path already has a settings identifier
            if (!SettingsIdentifier.IsValidSettingsLocation(path))
            {
                // Create a new identifier for the selected path
                SettingsIdentifier.CreateIdentifierFile(path);
            }
            
            // Scan for external settings
            ExternalSettingsManager.Instance.ScanForExternalSettings();
            
            // Initialize external settings
            ExternalSettingsManager.Instance.InitializeExternalSettings(false);
            
            // Save the settings
            instance.SaveWhenPanelChanged();
            
            Utils.LogWrite(LogEventType.Info, $"Set external settings path to: {path}");
        }
    }
}
