/*
 * Generates sound effects or speech from a text prompt through a remote service and saves the
 * results as WAV files. Settings are read from and written to the shared generator option, which
 * is created on first use; SaveSettings stores it. LoadVoicesAsync fills the voice list and
 * restores the last voice chosen. GenerateCommand runs GenerateAsync, which sends JSON requests
 * carrying the API key, writes each response's bytes to the output folder and then raises
 * FilesGenerated with the paths written.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Threading;
using Dock.Model.Mvvm.Controls;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Models;
using elvezo.Models.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace elvezo.ViewModels.Tools
{
    /// <summary>What the generator makes from the prompt: a sound effect or speech in the chosen voice.</summary>
    public enum GenerationType
    {
        SoundEffect,
        Speech
    }

    /// <summary>A voice of the generation service's voice list.</summary>
    public class Voice
    {
        /// <summary>
        /// Maps the JSON key voice_id; the other properties bind by name.
        /// </summary>
        [JsonProperty("voice_id")]
        public string VoiceId { get; set; }

        public string Name { get; set; }

        public VoiceLabels Labels { get; set; } = new VoiceLabels();
    }

    public class VoiceLabels
    {
        public string Accent { get; set; }
        public string Age { get; set; }
        public string Gender { get; set; }
        public string Description { get; set; }
    }

    /// <summary>
    /// The sound/voice generator panel. Its settings live in the generator option and are saved
    /// when the view is left; generated files go to the taglist when AddToTaglist is on.
    /// </summary>
    public class GeneratorViewModel : Tool
    {
        /// <summary>
        /// Set by each constructor, so it refers to the most recently created instance.
        /// </summary>
        public static GeneratorViewModel Instance;

        // The generation service; ELVEZO_GENERATOR_URL points the app at another host (a stand-in).
        private const string ServiceUrl = "https://api.elevenlabs.io";
        /// <summary>
        /// One client is shared by every request, and a request that takes over two minutes fails.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };

        private Voice _selectedVoice;
        private string _prompt = string.Empty;
        private bool _isGenerating;

        public GeneratorViewModel()
        {
            Instance = this;
            // The command is disabled while a generation runs.
            GenerateCommand = new CommunityToolkit.Mvvm.Input.AsyncRelayCommand(GenerateAsync, () => !_isGenerating);
        }

        private GeneratorOption Option
        {
            // Creates the option on first access, so the properties never read a null option.
            get
            {
                var options = elvezoOptions.Instance;
                if (options.GeneratorOption == null)
                    options.GeneratorOption = new GeneratorOption();
                return options.GeneratorOption;
            }
        }

        /// <summary>Generated files are added to the taglist (AutoImport of the option).</summary>
        public bool AddToTaglist
        {
            get => Option.AutoImport;
            set
            {
                if (Option.AutoImport == value) return;
                Option.AutoImport = value;
                OnPropertyChanged();
            }
        }

        public ObservableCollection<Voice> Voices { get; } = new ObservableCollection<Voice>();

        public Voice SelectedVoice
        {
            get => _selectedVoice;
            set
            {
                // Only an actual change is stored as the last voice. Clearing the selection keeps
                // the stored id.
                if (!SetProperty(ref _selectedVoice, value)) return;
                if (value != null)
                    Option.LastSelectedVoiceId = value.VoiceId;
            }
        }

        public string Prompt
        {
            get => _prompt;
            set => SetProperty(ref _prompt, value);
        }

        public GenerationType GenerationType
        {
            // Stored as an int in enum order: 0 is SoundEffect and 1 is Speech.
            get => (GenerationType)Option.GenerationType;
            set
            {
                if (Option.GenerationType == (int)value) return;
                Option.GenerationType = (int)value;
                OnPropertyChanged();
            }
        }

        public ICommand GenerateCommand { get; }

        /// <summary>Raised on the UI thread with the files one generation wrote.</summary>
        public event Action<IEnumerable<string>> FilesGenerated;

        /// <summary>
        /// A non-empty environment variable replaces the host. A trailing slash is removed so that
        /// paths starting with / join cleanly.
        /// </summary>
        private static string BaseUrl() =>
            (Environment.GetEnvironmentVariable("ELVEZO_GENERATOR_URL") is { Length: > 0 } url ? url : ServiceUrl).TrimEnd('/');

        private HttpRequestMessage Request(HttpMethod method, string path, JObject body = null)
        {
            var request = new HttpRequestMessage(method, BaseUrl() + path);
            // Every request carries the key header; a null key sends an empty value.
            request.Headers.Add("xi-api-key", Option.ApiKey ?? string.Empty);
            if (body != null)
                request.Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");
            return request;
        }

        /// <summary>Reads the service's voice list and selects the last used (or default) voice.</summary>
        public async Task LoadVoicesAsync()
        {
            try
            {
                using var response = await Http.SendAsync(Request(HttpMethod.Get, "/v1/voices"));
                response.EnsureSuccessStatusCode();
                // A response without a voices array gives an empty list.
                var voices = JObject.Parse(await response.Content.ReadAsStringAsync())["voices"]?.ToObject<List<Voice>>() ?? new List<Voice>();
                // Voices is bound to the view, so it is filled on the UI thread.
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // The last voice chosen is preferred, then the default one. If neither is in
                    // the list, the first voice is selected, or none when the list is empty.
                    string wanted = string.IsNullOrEmpty(Option.LastSelectedVoiceId) ? Option.DefaultVoiceId : Option.LastSelectedVoiceId;
                    Voices.Clear();
                    foreach (var voice in voices)
                        Voices.Add(voice);
                    SelectedVoice = Voices.FirstOrDefault(v => v.VoiceId == wanted) ?? Voices.FirstOrDefault();
                });
            }
            catch (Exception ex)
            {
                // Failures are logged only; no message is shown.
                Utils.LogWrite(LogEventType.Error, $"Generator: voice list failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Asks the service for the prompt's sound (Variations of a sound effect, or one spoken take in the
        /// selected voice), saves each WAV in the output folder and hands the files on.
        /// </summary>
        private async Task GenerateAsync()
        {
            string prompt = Prompt?.Trim() ?? string.Empty;
            if (prompt.Length == 0)
            {
                await Utils.ShowInfoMessage(LogEventType.Warning, "AI Generator:", "Type a prompt first.", 2000);
                return;
            }
            if (GenerationType == GenerationType.Speech && SelectedVoice == null)
            {
                await Utils.ShowInfoMessage(LogEventType.Warning, "AI Generator:", "Choose a voice first.", 2000);
                return;
            }

            // Disables the command for the whole generation; finally re-enables it on every
            // outcome.
            _isGenerating = true;
            ((CommunityToolkit.Mvvm.Input.AsyncRelayCommand)GenerateCommand).NotifyCanExecuteChanged();
            var files = new List<string>();
            try
            {
                string folder = Option.OutputFolder;
                Directory.CreateDirectory(folder);
                // Names use the prompt's first five words joined by underscores, with invalid file
                // name characters removed; for example, "a door slams shut hard twice" gives
                // a_door_slams_shut_hard.
                string words = string.Join("_", prompt.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(5));
                words = string.Join("", words.Split(Path.GetInvalidFileNameChars()));
                // The timestamp, to the second, keeps the names of separate runs apart.
                string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");

                if (GenerationType == GenerationType.Speech)
                {
                    var body = new JObject
                    {
                        ["text"] = prompt,
                        ["model_id"] = Option.SelectedModel,
                        ["voice_settings"] = new JObject
                        {
                            ["stability"] = Option.VoiceStability,
                            ["similarity_boost"] = Option.VoiceSimilarity,
                            ["style"] = Option.VoiceExpression,
                            ["use_speaker_boost"] = Option.SpeakerBoost
                        }
                    };
                    string path = Path.Combine(folder, $"Speech-{SelectedVoice.Name}-{words}-{stamp}.wav");
                    await SaveAsync(Request(HttpMethod.Post, $"/v1/text-to-speech/{SelectedVoice.VoiceId}?output_format=wav_44100", body), path);
                    files.Add(path);
                }
                else
                {
                    // At least one variation is made even when the option is 0 or negative. Each
                    // variation is a separate request with the same body, numbered from 1 in its
                    // file name.
                    for (int i = 0; i < Math.Max(1, Option.Variations); i++)
                    {
                        var body = new JObject
                        {
                            ["text"] = prompt,
                            ["duration_seconds"] = Option.DurationSeconds,
                            ["prompt_influence"] = Option.PromptInfluence
                        };
                        string path = Path.Combine(folder, $"SFX-{words}-{stamp}-{i + 1}.wav");
                        await SaveAsync(Request(HttpMethod.Post, "/v1/sound-generation?output_format=wav_44100", body), path);
                        files.Add(path);
                    }
                }
                Utils.LogWrite(LogEventType.Information, $"Generator: {files.Count} file(s) written to {folder}");
            }
            catch (Exception ex)
            {
                // Files written before the failure stay in files and are still handed on below.
                Utils.LogWrite(LogEventType.Error, $"Generator: generation failed: {ex.Message}");
                await Utils.ShowInfoMessage(LogEventType.Error, "AI Generator:", $"Generation failed: {ex.Message}", 3000);
            }
            finally
            {
                _isGenerating = false;
                ((CommunityToolkit.Mvvm.Input.AsyncRelayCommand)GenerateCommand).NotifyCanExecuteChanged();
            }

            // Raised only after the command is enabled again, and only when some file was written.
            if (files.Count > 0)
                FilesGenerated?.Invoke(files);
        }

        /// <summary>
        /// Disposes the request and the response. A non-success status throws with its code and
        /// body, so no file is written for that request, and GenerateAsync reports the error.
        /// </summary>
        private static async Task SaveAsync(HttpRequestMessage request, string path)
        {
            using (request)
            using (var response = await Http.SendAsync(request))
            {
                if (!response.IsSuccessStatusCode)
                    throw new HttpRequestException($"{(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}");
                await File.WriteAllBytesAsync(path, await response.Content.ReadAsByteArrayAsync());
            }
        }

        public void SaveSettings()
        {
            // Stores the option values that the properties above have changed.
            elvezoOptions.Instance.SaveGeneratorOption();
        }
    }
}
