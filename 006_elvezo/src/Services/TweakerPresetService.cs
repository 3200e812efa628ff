using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using elvezo.Models;
using elvezo.Models.NodeTree;
using elvezo.Helper;

namespace elvezo.Services;

/// <summary>
/// Service for managing TWEAKER plugin presets.
/// Handles saving and loading preset files in JSON format.
/// </summary>
public static class TweakerPresetService
{
    private const string PRESET_EXTENSION = ".json";
    /// <summary>
    /// The list marks this entry with IsDefault and an empty FullPath; it has no file behind it.
    /// </summary>
    private const string RESET_ALL_TEXT = "(-- reset all --)";

    /// <summary>
    /// Gets the presets folder path for TWEAKER.
    /// Uses the standard Utils.GetPresetsFolder() path and creates a Tweaker subfolder.
    /// </summary>
    public static string GetTweakerPresetsFolder()
    {
        // Get base presets folder from Utils
        string baseFolder = Utils.GetPresetsFolder();
        string tweakerFolder = Path.Combine(baseFolder, "Tweaker");
        
        // Ensure folder exists
        if (!Directory.Exists(tweakerFolder))
        {
            try
            {
                Directory.CreateDirectory(tweakerFolder);
            }
            catch (Exception ex)
            {
                // A creation failure is only logged, so the returned path may not exist.
                Utils.DeepLogWrite($"TweakerPresetService: Failed to create presets folder: {ex.Message}");
            }
        }
        
        return tweakerFolder;
    }

    /// <summary>
    /// Gets the list of available presets including reset entry.
    /// </summary>
    public static List<TweakerPresetItem> GetPresetList()
    {
        // The reset entry is always first, even when the folder cannot be read.
        var presets = new List<TweakerPresetItem>();
        
        // Add "reset all" entry first
        presets.Add(new TweakerPresetItem
        {
            Title = RESET_ALL_TEXT,
            FullPath = string.Empty,
            IsDefault = true
        });
        
        // Add saved presets
        try
        {
            string folderPath = GetTweakerPresetsFolder();
            if (Directory.Exists(folderPath))
            {
                var files = Directory.GetFiles(folderPath, $"*{PRESET_EXTENSION}");
                // Presets are listed by file name, ignoring case.
                foreach (var file in files.OrderBy(f => Path.GetFileNameWithoutExtension(f), StringComparer.OrdinalIgnoreCase))
                {
                    string name = Path.GetFileNameWithoutExtension(file);
                    presets.Add(new TweakerPresetItem
                    {
                        Title = name,
                        FullPath = file,
                        IsDefault = false
                    });
                }
            }
        }
        catch (Exception ex)
        {
            Utils.DeepLogWrite($"TweakerPresetService: Error reading preset list: {ex.Message}");
        }
        
        return presets;
    }

    /// <summary>
    /// Checks if a preset with the given name already exists.
    /// </summary>
    public static bool PresetExists(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return false;
            
        string folderPath = GetTweakerPresetsFolder();
        // The name is trimmed and passed through StripIllegals, as SavePreset does.
        string filePath = Path.Combine(folderPath, Utils.StripIllegals(name.Trim()) + PRESET_EXTENSION);
        return File.Exists(filePath);
    }

    /// <summary>
    /// Saves the current tweaker state to a preset file.
    /// </summary>
    public static string SavePreset(string name, TweakerRoot root)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Preset name cannot be empty", nameof(name));
            
        if (root == null)
            throw new ArgumentNullException(nameof(root));
        
        // Sanitize name
        string safeName = Utils.StripIllegals(name.Trim());
        string folderPath = GetTweakerPresetsFolder();
        // An existing file with this name is overwritten, but its stored CreatedDate is carried
        // over.
        string filePath = Path.Combine(folderPath, safeName + PRESET_EXTENSION);
        
        // Create preset data
        var preset = new TweakerPreset
        {
            PresetName = safeName,
            Version = "1.0",
            CreatedDate = File.Exists(filePath) ? GetPresetCreatedDate(filePath) : DateTime.Now,
            ModifiedDate = DateTime.Now,
            SelectedMidiDeviceIndex = root.SelectedMidiDevice?.DeviceIndex ?? -1,
            IsCompactMode = root.IsCompactMode,
            Slots = new List<TweakerSlotPresetData>()
        };
        
        // Export all slots
        foreach (var child in root.Children)
        {
            // Only TweakerSlotItem children are saved; other child types are skipped.
            if (child is TweakerSlotItem slot)
            {
                preset.Slots.Add(slot.ExportToPresetData());
            }
        }
        
        // Serialize to JSON
        try
        {
            string json = JsonConvert.SerializeObject(preset, Formatting.Indented);
            File.WriteAllText(filePath, json);
            
            Utils.DeepLogWrite($"TweakerPresetService: Saved preset '{safeName}' with {preset.Slots.Count} slots");
            return filePath;
        }
        catch (Exception ex)
        {
            Utils.LogWrite(LogEventType.Error, $"Failed to save TWEAKER preset: {ex.Message}");
            // The failure is logged and then rethrown, so the caller still sees it.
            throw;
        }
    }

    /// <summary>
    /// Loads a preset from file.
    /// </summary>
    public static TweakerPreset? LoadPreset(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return null;
            
        if (!File.Exists(path))
        {
            Utils.DeepLogWrite($"TweakerPresetService: Preset file not found: {path}");
            return null;
        }
        
        try
        {
            string json = File.ReadAllText(path);
            // A parse failure returns null through the catch below. A JSON literal null also
            // yields null.
            var preset = JsonConvert.DeserializeObject<TweakerPreset>(json);
            
            Utils.DeepLogWrite($"TweakerPresetService: Loaded preset '{preset?.PresetName}' with {preset?.Slots?.Count ?? 0} slots");
            return preset;
        }
        catch (Exception ex)
        {
            Utils.LogWrite(LogEventType.Error, $"Failed to load TWEAKER preset: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Deletes a preset file.
    /// </summary>
    public static bool DeletePreset(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;
            
        // A missing file returns false, the same as a failed delete.
        if (!File.Exists(path))
            return false;
            
        try
        {
            File.Delete(path);
            Utils.DeepLogWrite($"TweakerPresetService: Deleted preset: {path}");
            return true;
        }
        catch (Exception ex)
        {
            Utils.LogWrite(LogEventType.Error, $"Failed to delete TWEAKER preset: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Gets the creation date of an existing preset.
    /// </summary>
    private static DateTime GetPresetCreatedDate(string path)
    {
        // Any read or parse error is swallowed and falls back to the current time.
        try
        {
            if (File.Exists(path))
            {
                string json = File.ReadAllText(path);
                var preset = JsonConvert.DeserializeObject<TweakerPreset>(json);
                // An unset (default) date counts as missing.
                if (preset != null && preset.CreatedDate != default)
                {
                    return preset.CreatedDate;
                }
            }
        }
        catch { }
        
        return DateTime.Now;
    }

    /// <summary>
    /// Gets the default preset name text.
    /// </summary>
    public static string GetResetAllText() => RESET_ALL_TEXT;
}
