using System;
using System.Collections.Generic;
using Avalonia.Platform;
using elvezo.Helper;
using elvezo.Models;
using Newtonsoft.Json;

namespace elvezo.Services;

/// <summary>
/// The app's translated strings: one string table per language in Assets/Strings/&lt;language&gt;.json, chosen from
/// the general option's language. A key missing from the table (or a table missing for the language) falls back to
/// the English table, and then to the key itself.
/// </summary>
public class LocalizationService
{
    private const string DefaultLanguage = "en-US";
    private static LocalizationService _instance;
    public static LocalizationService Instance => _instance ??= new LocalizationService();

    private Dictionary<string, string> _strings = new();
    private Dictionary<string, string> _fallback;

    public string Language { get; private set; } = DefaultLanguage;

    /// <summary>The languages a string table is shipped for (Assets/Strings/&lt;language&gt;.json).</summary>
    public List<string> AvailableLanguages
    {
        get
        {
            var languages = new List<string>();
            foreach (var uri in AssetLoader.GetAssets(new Uri("avares://elvezo/Assets/Strings/"), null))
                if (uri.AbsolutePath.EndsWith(".json"))
                    languages.Add(System.IO.Path.GetFileNameWithoutExtension(uri.AbsolutePath));
            if (!languages.Contains(DefaultLanguage))
                languages.Insert(0, DefaultLanguage);
            return languages;
        }
    }

    /// <summary>Loads the table of the language the options hold.</summary>
    public void InitializeFromOptions()
    {
        var language = elvezoOptions.Instance?.GeneralOption?.Language;
        Language = string.IsNullOrEmpty(language) ? DefaultLanguage : language;
        _strings = Load(Language) ?? new Dictionary<string, string>();
    }

    public string GetString(string key)
    {
        if (_strings.TryGetValue(key, out var value))
            return value;
        _fallback ??= Load(DefaultLanguage) ?? new Dictionary<string, string>();
        return _fallback.TryGetValue(key, out value) ? value : key;
    }

    private static Dictionary<string, string> Load(string language)
    {
        try
        {
            var uri = new Uri($"avares://elvezo/Assets/Strings/{language}.json");
            if (!AssetLoader.Exists(uri))
                return null;
            using var reader = new System.IO.StreamReader(AssetLoader.Open(uri));
            return JsonConvert.DeserializeObject<Dictionary<string, string>>(reader.ReadToEnd());
        }
        catch (Exception ex)
        {
            Utils.LogWrite(LogEventType.Error, $"LocalizationService: can't load {language}: {ex.Message}");
            return null;
        }
    }
}
