/*
 * Holds generator settings, with defaults set by property initializers. The constructor also picks
 * an output folder, first from Utils and then from a folder under the user's documents if that
 * call throws.
 */
using System;
using System.IO;
using elvezo.Helper;

namespace elvezo.Models.Options
{
    public class GeneratorOption
    {
        public int GenerationType { get; set; }

        public string LastSelectedVoiceId { get; set; }

        public double VoiceExpression { get; set; }

        public bool SpeakerBoost { get; set; }

        public int SeedValue { get; set; }

        public bool UseCustomPath { get; set; }

        public double DurationSeconds { get; set; } = 0.5;

        public double PromptInfluence { get; set; } = 0.3;

        public int Variations { get; set; } = 4;

        public double VoiceStability { get; set; } = 0.5;

        public double VoiceSimilarity { get; set; } = 0.5;

        public string SelectedModel { get; set; } = "eleven_monolingual_v1";

        public string SelectedAudioFormat { get; set; } = "mp3";

        public string LastSpeechAudioFormat { get; set; } = "wav";

        public string ApiKey { get; set; } = string.Empty;

        public bool UploadToWasabi { get; set; } = true;

        public bool AutoImport { get; set; } = true;

        public string OutputFolder { get; set; } = string.Empty;

        public string DefaultVoiceId { get; set; } = string.Empty;

        public GeneratorOption()
        {
            // The initializer has already set OutputFolder to string.Empty, so this branch runs on
            // every construction. A value loaded later replaces the folder chosen here.
            if (string.IsNullOrEmpty(OutputFolder))
            {
                try
                {
                    OutputFolder = Utils.GetTransferPathFolder();
                }
                catch
                {
                    // Fall back to a folder in the user's documents
                    OutputFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "elvezo", "Generated");
                    // CreateDirectory does nothing when the folder already exists. If it fails,
                    // the exception leaves the constructor.
                    Directory.CreateDirectory(OutputFolder);
                }
            }
        }
    }
}
