/*
 * Marks a directory as a settings location by writing a small indented JSON file named
 * settings.identifier. The file holds UTC creation and modification times, the assembly version
 * and the machine name. Creating the file overwrites any existing one, validating only checks that
 * the file exists, and updating reads the JSON, changes the modification time and writes every
 * field back. Create and update log their failures and return false, while validate and get return
 * false or null without logging. The two wrapper methods forward to a class of the same name in
 * the elvezo.Model namespace, not to the methods here.
 */
using System;
using System.IO;
using System.Text.Json;

namespace elvezo.Models
{
    /// <summary>
    /// Reads and writes a settings identifier file that marks a directory as a valid settings location.
    /// </summary>
    public static class SettingsIdentifier
    {
        /// <summary>
        /// Every method combines this exact name with the given directory, so a marker saved under
        /// any other name is not found by validation or reads.
        /// </summary>
        private const string IDENTIFIER_FILENAME = "settings.identifier";
        /// <summary>
        /// No naming policy is passed to the serializer, so these property names become the JSON
        /// keys exactly as written; on reading, a key that is absent leaves its default, such as
        /// DateTime.MinValue or null.
        /// </summary>
        private class SettingsIdentifierData
        {
            public DateTime CreatedTimestamp { get; set; }
            public DateTime LastModifiedTimestamp { get; set; }
            public string Version { get; set; }
            public string MachineName { get; set; }
        }
        
        /// <summary>
        /// Creates a settings identifier file in the specified directory.
        /// </summary>
        public static bool CreateSettingsIdentifier(string directoryPath)
        {
            try
            {
                string identifierPath = Path.Combine(directoryPath, IDENTIFIER_FILENAME);
                // The two timestamps come from separate UtcNow calls, so they can differ by a few
                // ticks.
                var data = new SettingsIdentifierData
                {
                    CreatedTimestamp = DateTime.UtcNow,
                    LastModifiedTimestamp = DateTime.UtcNow,
                    Version = typeof(SettingsIdentifier).Assembly.GetName().Version.ToString(),
                    MachineName = Environment.MachineName
                };

                string json = JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true });
                // WriteAllText replaces an existing marker, so calling this again resets
                // CreatedTimestamp as well as the other fields.
                File.WriteAllText(identifierPath, json);
                return true;
            }
            catch (Exception ex)
            {
                // A null path (Path.Combine throws) or a missing directory (the write throws) both
                // end here, returning false after logging.
                elvezo.Helper.Utils.LogWrite(elvezo.Helper.LogEventType.Error, $"Error creating settings identifier: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Validates whether a directory contains a settings identifier file.
        /// </summary>
        public static bool ValidateSettingsIdentifier(string directoryPath)
        {
            try
            {
                string identifierPath = Path.Combine(directoryPath, IDENTIFIER_FILENAME);
                // Only presence is tested: an empty or unreadable JSON file still makes the
                // directory count as valid.
                return File.Exists(identifierPath);
            }
            catch
            {
                // Any exception, for example a null path, counts as "not a settings location" and
                // is not logged.
                return false;
            }
        }

        /// <summary>
        /// Updates the last modified timestamp in the settings identifier file.
        /// </summary>
        public static bool UpdateLastModifiedTime(string directoryPath)
        {
            try
            {
                string identifierPath = Path.Combine(directoryPath, IDENTIFIER_FILENAME);
                // A missing file returns false without a log entry, unlike the exception path
                // below.
                if (!File.Exists(identifierPath))
                    return false;

                string json = File.ReadAllText(identifierPath);
                // A file whose JSON is the literal null yields a null object; the next line then
                // throws, and the catch returns false.
                var data = JsonSerializer.Deserialize<SettingsIdentifierData>(json);
                data.LastModifiedTimestamp = DateTime.UtcNow;

                // The other fields are read and written back unchanged, so CreatedTimestamp,
                // Version and MachineName survive the update.
                json = JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(identifierPath, json);
                return true;
            }
            catch (Exception ex)
            {
                elvezo.Helper.Utils.LogWrite(elvezo.Helper.LogEventType.Error, $"Error updating settings identifier: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Gets the last modified timestamp from the settings identifier file.
        /// </summary>
        public static DateTime? GetLastModifiedTime(string directoryPath)
        {
            try
            {
                string identifierPath = Path.Combine(directoryPath, IDENTIFIER_FILENAME);
                if (!File.Exists(identifierPath))
                    return null;

                string json = File.ReadAllText(identifierPath);
                var data = JsonSerializer.Deserialize<SettingsIdentifierData>(json);
                // If the file exists but lacks this key, the result is DateTime.MinValue rather
                // than null.
                return data.LastModifiedTimestamp;
            }
            catch
            {
                // Unreadable or malformed JSON gives the same null as a missing file, so callers
                // cannot tell the two apart.
                return null;
            }
        }

        /// <summary>
        /// Delegates to elvezo.Model.SettingsIdentifier.ValidateSettingsIdentifier.
        /// </summary>
        public static bool IsValidSettingsLocation(string path)
        {
            return elvezo.Model.SettingsIdentifier.ValidateSettingsIdentifier(path);
        }

        /// <summary>
        /// Delegates to elvezo.Model.SettingsIdentifier.CreateSettingsIdentifier.
        /// </summary>
        public static bool CreateIdentifierFile(string path)
        {
            return elvezo.Model.SettingsIdentifier.CreateSettingsIdentifier(path);
        }
    }
}
