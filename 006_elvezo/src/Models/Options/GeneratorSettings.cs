/*
 * Holds the settings for generating ElevenLabs speech, with default values for the model,
 * stability and clarity, and records the last prompt, voice and model used. The constructor picks
 * the output folder once, when the object is created.
 */
using elvezo.Helper;
using System;
using System.IO;

namespace elvezo.Models.Options;

public class GeneratorSettings
{
    public string ElevenLabsApiKey { get; set; } = string.Empty;
    public string DefaultVoiceId { get; set; } = string.Empty;
    public double StyleExaggeration { get; set; }
    public string DefaultModelId { get; set; } = "eleven_multilingual_v2";
    public double Stability { get; set; } = 0.5;
    public double Clarity { get; set; } = 0.75;
    public string OutputFolder { get; set; } = string.Empty;
    public bool AutoImport { get; set; } = true;
    public bool KeepGeneratedFiles { get; set; } = true;
    public string LastPrompt { get; set; } = string.Empty;
    public string LastVoiceId { get; set; } = string.Empty;
    public string LastModelId { get; set; } = string.Empty;
    public int GenerationType {get;set; }

    public GeneratorSettings()
    {
        string tempFolder;
        try
        {
            // The transfer folder is used when Utils returns it; any exception it throws leads to
            // the fallback below.
            tempFolder = Utils.GetTransferPathFolder();
        }
        catch (Exception)
        {
            tempFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "elvezo",
                "Generated"
            );
            // Only the fallback path is created here. CreateDirectory does nothing if the folder
            // already exists.
            Directory.CreateDirectory(tempFolder);
        }

        OutputFolder = tempFolder;
    }

    /// <summary>
    /// An empty or whitespace-only key counts as no key.
    /// </summary>
    public bool HasApiKey => !string.IsNullOrWhiteSpace(ElevenLabsApiKey);
}
