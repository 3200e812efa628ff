/*
 * Marks a directory as a settings location by writing a JSON file of fixed name that holds UTC
 * creation and last-modified times, the assembly version and the machine name. Creating writes a
 * fresh file. Validating only checks that the file exists. Updating reads the file, replaces the
 * last-modified time and writes it back, and reading returns that time. Every method catches
 * exceptions and answers false or null instead of throwing; only create and update log the
 * message.
 */
using System;
using System.IO;
using System.Text.Json;
using elvezo.Helper;

namespace elvezo.Models;

public static class SettingsIdentifier
{
    /// <summary>
    /// Every method looks for this name directly inside the directory it is given, with no
    /// subfolder.
    /// </summary>
    private const string IDENTIFIER_FILENAME = "settings.identifier";
    
    /// <summary>
    /// Only this type goes to and from JSON, and its property names are the keys; with default
    /// options an unmatched key is ignored, so renaming a property makes existing files read back a
    /// default value for it.
    /// </summary>
    private class SettingsIdentifierData
    {
        public DateTime CreatedTimestamp { get; set; }
        public DateTime LastModifiedTimestamp { get; set; }
        public string Version { get; set; }
        public string MachineName { get; set; }
    }
    
    /// <summary>
    /// An existing identifier is overwritten, so both timestamps restart at the current time; a
    /// missing directory or failed write is logged and gives false.
    /// </summary>
    public static bool CreateSettingsIdentifier(string directoryPath)
    {
        try
        {
            string identifierPath = Path.Combine(directoryPath, IDENTIFIER_FILENAME);
            
            var identifierData = new SettingsIdentifierData
            {
                CreatedTimestamp = DateTime.UtcNow,
                LastModifiedTimestamp = DateTime.UtcNow,
                Version = typeof(SettingsIdentifier).Assembly.GetName().Version.ToString(),
                MachineName = Environment.MachineName,
            };
            
            // Indentation only affects how the file looks, not how it deserializes later.
            string jsonContent = JsonSerializer.Serialize(identifierData, new JsonSerializerOptions
            {
                WriteIndented = true
            });
            
            File.WriteAllText(identifierPath, jsonContent);
            return true;
        }
        catch (Exception ex)
        {
            Utils.LogWrite(LogEventType.Error, "Error creating settings identifier: " + ex.Message);
            return false;
        }
    }
    
    /// <summary>
    /// A file that exists counts as valid even if it is empty or not JSON; a null path makes
    /// Path.Combine throw, which also gives false.
    /// </summary>
    public static bool ValidateSettingsIdentifier(string directoryPath)
    {
        try
        {
            string identifierPath = Path.Combine(directoryPath, IDENTIFIER_FILENAME);
            return File.Exists(identifierPath);
        }
        catch
        {
            return false;
        }
    }
    
    /// <summary>
    /// Returns false without logging when the file is absent; malformed JSON throws JsonException,
    /// which is logged and also gives false.
    /// </summary>
    public static bool UpdateLastModifiedTime(string directoryPath)
    {
        try
        {
            string identifierPath = Path.Combine(directoryPath, IDENTIFIER_FILENAME);
            
            if (!File.Exists(identifierPath))
            {
                return false;
            }
            
            string jsonContent = File.ReadAllText(identifierPath);
            var identifierData = JsonSerializer.Deserialize<SettingsIdentifierData>(jsonContent);
            
            // The other properties round-trip unchanged, so CreatedTimestamp keeps its original
            // value.
            identifierData.LastModifiedTimestamp = DateTime.UtcNow;
            
            string updatedJsonContent = JsonSerializer.Serialize(identifierData, new JsonSerializerOptions
            {
                WriteIndented = true
            });
            
            File.WriteAllText(identifierPath, updatedJsonContent);
            return true;
        }
        catch (Exception ex)
        {
            Utils.LogWrite(LogEventType.Error, "Error updating settings identifier: " + ex.Message);
            return false;
        }
    }
    
    /// <summary>
    /// Gives null when the file is absent, unreadable or invalid, or holds the JSON literal null.
    /// </summary>
    public static DateTime? GetLastModifiedTime(string directoryPath)
    {
        try
        {
            string identifierPath = Path.Combine(directoryPath, IDENTIFIER_FILENAME);
            
            if (!File.Exists(identifierPath))
            {
                return null;
            }
            
            string jsonContent = File.ReadAllText(identifierPath);
            var identifierData = JsonSerializer.Deserialize<SettingsIdentifierData>(jsonContent);
            
            return identifierData?.LastModifiedTimestamp;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Calls SettingsIdentifier in the elvezo.Model namespace, not ValidateSettingsIdentifier of
    /// this class.
    /// </summary>
    public static bool IsValidSettingsLocation(string path)
    {
        // Use our unified identifier system
        return Model.SettingsIdentifier.ValidateSettingsIdentifier(path);
    }

    /// <summary>
    /// Calls SettingsIdentifier in the elvezo.Model namespace, not CreateSettingsIdentifier of this
    /// class.
    /// </summary>
    public static bool CreateIdentifierFile(string path)
    {
        // Use our unified identifier system
        return Model.SettingsIdentifier.CreateSettingsIdentifier(path);
    }
}
