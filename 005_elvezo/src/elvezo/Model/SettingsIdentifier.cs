/*
 * Marks a folder as a settings location by writing a file named settings.identity, and later
 * checks for that file or reads it. The file holds the current UTC time in round-trip ("o")
 * format. A folder counts as valid as soon as the file exists; the file's contents are never
 * checked for validity. The create, check and update paths return false instead of throwing, both
 * for an empty path and for any exception. The two wrapper methods simply delegate, and the update
 * and read methods reuse the same file name, so changing that constant moves every check at once.
 */
using System;
using System.Globalization;
using System.IO;


namespace elvezo.Model
{
    public class SettingsIdentifier
    {
        private const string SETTINGS_IDENTIFIER_FILENAME = "settings.identity";
        public static bool CreateSettingsIdentifier(string path)
        {
            // Null and "" are both rejected here, before any file access.
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }

            try
            {
                string filePath = Path.Combine(path, SETTINGS_IDENTIFIER_FILENAME);
                // This overwrites any existing marker. The "o" format keeps the UTC kind, so
                // GetLastModifiedTime can parse it back with RoundtripKind.
                File.WriteAllText(filePath, DateTime.UtcNow.ToString("o"));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool ValidateSettingsIdentifier(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }

            try
            {
                string filePath = Path.Combine(path, SETTINGS_IDENTIFIER_FILENAME);
                // Only the file's presence is tested here, not its content.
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

        public static bool CreateIdentifierFile(string path)
        {
            return CreateSettingsIdentifier(path);
        }

        /// <summary>
        /// Rewrites the marker with the current UTC time; returns false when the folder holds no
        /// marker, so a folder is never marked by this call.
        /// </summary>
        public static bool UpdateLastModifiedTime(string path)
        {
            // The existence check comes first, so a folder without a marker gets no new marker
            // from this call.
            if (!ValidateSettingsIdentifier(path))
            {
                return false;
            }

            return CreateSettingsIdentifier(path);
        }

        /// <summary>
        /// The time written in the marker; null when the marker is missing or unreadable.
        /// </summary>
        public static DateTime? GetLastModifiedTime(string path)
        {
            // There is no explicit null check on the path here. If Path.Combine throws on a null
            // path, the catch turns it into a null result.
            try
            {
                string filePath = Path.Combine(path, SETTINGS_IDENTIFIER_FILENAME);
                if (!File.Exists(filePath))
                {
                    return null;
                }

                // RoundtripKind keeps the kind written by "o", so a trailing Z reads back as a UTC
                // time. Text that cannot be parsed throws, and the catch below returns null.
                return DateTime.Parse(File.ReadAllText(filePath), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
