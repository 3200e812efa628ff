using System;
using System.IO;


namespace elvezo.Model
{
    /// <summary>
    /// Marks a folder as a settings location by the presence of a marker file in it.
    /// </summary>
    public class SettingsIdentifier
    {
        private const string SETTINGS_IDENTIFIER_FILENAME = "settings.identity";
        /// <summary>
        /// Writes the current UTC time in round-trip format; returns false on an empty path or any
        /// write failure, never throws.
        /// </summary>
        public static bool CreateSettingsIdentifier(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }

            try
            {
                string filePath = Path.Combine(path, SETTINGS_IDENTIFIER_FILENAME);
                File.WriteAllText(filePath, DateTime.UtcNow.ToString("o"));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Only checks that the marker file exists, not its content; returns false on an empty path
        /// or any error.
        /// </summary>
        public static bool ValidateSettingsIdentifier(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }

            try
            {
                string filePath = Path.Combine(path, SETTINGS_IDENTIFIER_FILENAME);
                return File.Exists(filePath);
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool IsValidSettingsLocation(string path)
        {
            return ValidateSettingsIdentifier(path);
        }
    }
}
