/*
 * Provides app-wide voice search. A single lazily created instance records mono 16 kHz microphone
 * audio through BASS and feeds it to a Vosk recognizer. Before listening, InitializeModelAsync
 * downloads and extracts the model for the configured language into the app data folder if it is
 * missing, then loads it, and StartListening awaits that step. The recording callback reports
 * partial text through OnPartialResult and hands final text to ProcessRecognizedText, which
 * filters words and handles negation, reset and trigger commands. A search fires when the trigger
 * word follows at least one kept word or after two seconds without new speech; in both cases
 * listening stops and OnSearchTriggered receives the kept words joined by spaces.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Timer = System.Timers.Timer;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using Un4seen.Bass;
using Vosk;
using Avalonia.Controls;
using elvezo.Helper;

namespace elvezo.Services;

public class SpeechToTextService : IDisposable
{
    /// <summary>
    /// Created on first access to Instance; the constructor is private.
    /// </summary>
    private static SpeechToTextService _instance;
    public static SpeechToTextService Instance => _instance ??= new SpeechToTextService();

    public event Action<string> OnPartialResult;
    public event Action<string> OnSearchTriggered;
    public event Action OnReset;
    public event Action<bool> OnListeningChanged;
    public event Action<string> OnError;
    public event Action<int> OnModelDownloadProgress;

    /// <summary>
    /// Saying this word after at least one kept word ends listening and fires the search at once.
    /// </summary>
    private const string TriggerWord = "search";
    private const string ResetPhrase = "start over";
    /// <summary>
    /// Milliseconds without new final or partial text, after which the collected words are
    /// submitted.
    /// </summary>
    private const int SilenceTimeoutMs = 2000;
    /// <summary>
    /// Used both as the recording rate and as the rate the recognizer expects, so the two always
    /// match.
    /// </summary>
    private const int SampleRate = 16000;
    private const string ModelFolderName = "VoiceModel";
    private const string ModelBaseUrl = "https://alphacephei.com/vosk/models/";

    /// <summary>
    /// Maps a culture name to the archive to download and the folder it extracts to; zh-CN and
    /// zh-TW share one model.
    /// </summary>
    private static readonly Dictionary<string, (string zipName, string dirName)> LanguageModels = new()
    {
        ["en-US"] = ("vosk-model-small-en-us-0.15.zip", "vosk-model-small-en-us-0.15"),
        ["de-DE"] = ("vosk-model-small-de-0.15.zip", "vosk-model-small-de-0.15"),
        ["fr-FR"] = ("vosk-model-small-fr-0.22.zip", "vosk-model-small-fr-0.22"),
        ["es-ES"] = ("vosk-model-small-es-0.42.zip", "vosk-model-small-es-0.42"),
        ["ja-JP"] = ("vosk-model-small-ja-0.22.zip", "vosk-model-small-ja-0.22"),
        ["zh-CN"] = ("vosk-model-small-cn-0.22.zip", "vosk-model-small-cn-0.22"),
        ["zh-TW"] = ("vosk-model-small-cn-0.22.zip", "vosk-model-small-cn-0.22"),
        ["ko-KR"] = ("vosk-model-small-ko-0.22.zip", "vosk-model-small-ko-0.22"),
        ["it-IT"] = ("vosk-model-small-it-0.22.zip", "vosk-model-small-it-0.22"),
        ["pt-BR"] = ("vosk-model-small-pt-0.3.zip", "vosk-model-small-pt-0.3"),
        ["ru-RU"] = ("vosk-model-small-ru-0.22.zip", "vosk-model-small-ru-0.22"),
        ["nl-NL"] = ("vosk-model-small-nl-0.22.zip", "vosk-model-small-nl-0.22"),
    };

    /// <summary>
    /// Falls back to en-US when the options or the language are not set.
    /// </summary>
    private static string GetLanguage() =>
        elvezo.Models.elvezoOptions.Instance?.GeneralOption?.Language ?? "en-US";

    /// <summary>
    /// An unknown language falls back to the en-US model, so a URL and folder are always returned.
    /// </summary>
    private static (string url, string dirName) GetModelInfo(string language)
    {
        if (!LanguageModels.TryGetValue(language, out var model))
            model = LanguageModels["en-US"];
        return ($"{ModelBaseUrl}{model.zipName}", model.dirName);
    }

    /// <summary>
    /// Unknown codes show as English, which matches the model fallback.
    /// </summary>
    public static string GetLanguageDisplayName(string language) => language switch
    {
        "en-US" => "English",
        "de-DE" => "German",
        "fr-FR" => "French",
        "es-ES" => "Spanish",
        "ja-JP" => "Japanese",
        "zh-CN" => "Chinese (Simplified)",
        "zh-TW" => "Chinese (Traditional)",
        "ko-KR" => "Korean",
        "it-IT" => "Italian",
        "pt-BR" => "Portuguese",
        "ru-RU" => "Russian",
        "nl-NL" => "Dutch",
        _ => "English"
    };

    /// <summary>
    /// Language of the loaded model. InitializeModelAsync compares it with the current setting to
    /// decide whether to reload.
    /// </summary>
    private string _currentModelLanguage;
    /// <summary>
    /// Resolves to the app data path, then VoiceModel, then the model folder. Archives are
    /// extracted into the VoiceModel folder, so each archive is expected to hold that model folder
    /// at its root.
    /// </summary>
    private string GetModelPath()
    {
        var (_, dirName) = GetModelInfo(GetLanguage());
        return Path.Combine(Helper.Utils.GetAppDataPath(), ModelFolderName, dirName);
    }

    private bool _isListening;
    private bool _isStarting;
    private Timer _silenceTimer;
    private List<string> _recognizedWords = new();
    /// <summary>
    /// Set by a negation word and consumed by the next kept word, which then gets a leading minus.
    /// </summary>
    private bool _negateNext;

    private Vosk.Model _model;
    private VoskRecognizer _recognizer;
    /// <summary>
    /// The BASS recording channel; 0 means no recording is running.
    /// </summary>
    private int _recordHandle;
    /// <summary>
    /// The delegate is kept in a field so it stays reachable while native BASS code may still call
    /// it.
    /// </summary>
    private RECORDPROC _recordProc;
    private bool _modelReady;

    public bool IsListening => _isListening;
    public bool IsModelReady => _modelReady;

    private SpeechToTextService()
    {
        _silenceTimer = new Timer(SilenceTimeoutMs);
        // The timer fires once per Start. Every new speech restarts it, so it measures silence
        // since the last words.
        _silenceTimer.AutoReset = false;
        _silenceTimer.Elapsed += (s, e) =>
        {
            // Elapsed runs on a thread-pool thread, so OnSearchTriggered handlers called from here
            // are not on the UI thread. Silence with no collected words does nothing, and
            // listening continues.
            if (_isListening && _recognizedWords.Count > 0)
            {
                string search = string.Join(" ", _recognizedWords);
                // The words are joined before StopListening, because StopListening clears the
                // list.
                StopListening();
                OnSearchTriggered?.Invoke(search);
            }
        };

        _recordProc = RecordCallback;
    }

    public Task InitializeModelAsync() =>
        InitializeModelAsync(CancellationToken.None);

    public async Task InitializeModelAsync(CancellationToken cancellationToken)
    {
        // Check if language changed — need to reload model
        string language = GetLanguage();
        // A model loaded for a different language is disposed and marked not ready, so the steps
        // below fetch and load the right one.
        if (_modelReady && _currentModelLanguage != language)
        {
            if (_model != null)
            {
                try { _model.Dispose(); } catch { }
                _model = null;
            }
            _modelReady = false;
        }

        if (_modelReady) return;

        var (url, dirName) = GetModelInfo(language);
        string modelPath = GetModelPath();
        // The download runs only when the model folder is absent; an existing folder is loaded as
        // it is.
        if (!Directory.Exists(modelPath))
        {
            string modelDir = Path.GetDirectoryName(modelPath);
            Directory.CreateDirectory(modelDir);

            // The archive is written next to the model folders and deleted after extraction.
            string zipPath = Path.Combine(modelDir, "model.zip");
            try
            {
                Utils.DeepLogWrite($"SpeechToText: Downloading Vosk model for {GetLanguageDisplayName(language)}...");
                OnModelDownloadProgress?.Invoke(0);

                using var httpClient = new System.Net.Http.HttpClient();
                // ResponseHeadersRead lets the body be streamed in chunks instead of buffered
                // whole, which the progress reporting relies on.
                using var response = await httpClient.GetAsync(url, System.Net.Http.HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                response.EnsureSuccessStatusCode();

                // This is -1 when the server sends no length, and progress then stays at the
                // initial 0.
                long totalBytes = response.Content.Headers.ContentLength ?? -1;
                long receivedBytes = 0;

                using var stream = await response.Content.ReadAsStreamAsync();
                using var fileStream = new FileStream(zipPath, FileMode.Create, FileAccess.Write, FileShare.None);

                byte[] buffer = new byte[81920];
                int bytesRead;
                while ((bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    await fileStream.WriteAsync(buffer, 0, bytesRead, cancellationToken);
                    receivedBytes += bytesRead;

                    if (totalBytes > 0)
                    {
                        // Multiplying before dividing keeps integer precision: 5,000,000 of
                        // 20,000,000 bytes gives 25.
                        int percent = (int)(receivedBytes * 100 / totalBytes);
                        OnModelDownloadProgress?.Invoke(percent);
                    }
                }

                // The file is closed explicitly because the using declaration would only close it
                // at the end of the try block, leaving the archive open for writing during
                // extraction.
                fileStream.Dispose();

                Utils.DeepLogWrite("SpeechToText: Extracting Vosk model...");
                // The true argument lets extraction overwrite files already present in the folder.
                System.IO.Compression.ZipFile.ExtractToDirectory(zipPath, modelDir, true);

                try { File.Delete(zipPath); } catch { }
                Utils.DeepLogWrite("SpeechToText: Model ready");
            }
            catch (OperationCanceledException)
            {
                Utils.DeepLogWrite("SpeechToText: Download cancelled by user");
                // Cancellation deletes the whole VoiceModel folder and returns without raising
                // OnError.
                CleanupModelFiles();
                return;
            }
            catch (Exception ex)
            {
                Utils.DeepLogWrite($"SpeechToText: Model download failed - {ex.Message}");
                OnError?.Invoke($"Failed to download voice model: {ex.Message}");
                CleanupModelFiles();
                return;
            }
        }

        try
        {
            // Turns off Vosk's own log output before the model is loaded.
            Vosk.Vosk.SetLogLevel(-1);
            // If loading throws, _modelReady stays false, and StartVoskListening then reports the
            // model as unavailable.
            _model = new Vosk.Model(modelPath);
            _modelReady = true;
            _currentModelLanguage = language;
            Utils.DeepLogWrite($"SpeechToText: Vosk model loaded ({GetLanguageDisplayName(language)})");
        }
        catch (Exception ex)
        {
            Utils.DeepLogWrite($"SpeechToText: Model load failed - {ex.Message}");
            OnError?.Invoke($"Failed to load voice model: {ex.Message}");
        }
    }

    /// <summary>
    /// Recursively deletes the parent VoiceModel folder, which holds every language's model, not
    /// only the current one. Failures are logged and swallowed.
    /// </summary>
    public void CleanupModelFiles()
    {
        try
        {
            string modelDir = Path.GetDirectoryName(GetModelPath());
            if (Directory.Exists(modelDir))
                Directory.Delete(modelDir, true);
            Utils.DeepLogWrite("SpeechToText: Cleaned up model files");
        }
        catch (Exception ex)
        {
            Utils.DeepLogWrite($"SpeechToText: Cleanup failed - {ex.Message}");
        }
    }

    /// <summary>
    /// Callers cannot await this. Listening begins only after any needed model download and load
    /// have finished; a call made while a start is still under way does nothing.
    /// </summary>
    public async void StartListening()
    {
        if (_isListening || _isStarting) return;
        _isStarting = true;
        try { await StartVoskListening(); }
        finally { _isStarting = false; }
    }

    /// <summary>
    /// Does nothing unless listening. Otherwise it stops the silence timer, frees the recording and
    /// recognizer, and clears the collected words and pending negation.
    /// </summary>
    public void StopListening()
    {
        if (!_isListening) return;

        _silenceTimer.Stop();
        // Cleared before teardown so that RecordCallback, which checks it, stops handling data and
        // returns false.
        _isListening = false;
        CleanupVoskRecording();
        _recognizedWords.Clear();
        _negateNext = false;
        OnListeningChanged?.Invoke(false);
        Utils.DeepLogWrite("SpeechToText: Stopped listening");
    }

    private async Task StartVoskListening()
    {
        if (!_modelReady)
        {
            // This may download and extract the model, so the first start can take a while.
            // Failures inside it are reported through OnError, followed by the message below.
            await InitializeModelAsync();
            if (!_modelReady)
            {
                OnError?.Invoke("Voice model not available. Please try again.");
                return;
            }
        }

        try
        {
            _recognizedWords.Clear();

            // A fresh recognizer is created for each session at the recording rate;
            // CleanupVoskRecording disposes it.
            _recognizer = new VoskRecognizer(_model, SampleRate);
            // No alternatives and no per-word details keep the result JSON in the plain text form
            // that ExtractText scans for.
            _recognizer.SetMaxAlternatives(0);
            _recognizer.SetWords(false);

            // -1 selects the default recording device.
            if (!Bass.BASS_RecordInit(-1))
            {
                var err = Bass.BASS_ErrorGetCode();
                Utils.DeepLogWrite($"SpeechToText: BASS_RecordInit failed - error: {err}");
                OnError?.Invoke($"No microphone detected (BASS error: {err}). Please connect a microphone.");
                return;
            }

            // Records mono at 16 kHz with default 16-bit samples and delivers blocks to
            // _recordProc; a handle of 0 means failure.
            _recordHandle = Bass.BASS_RecordStart(SampleRate, 1, BASSFlag.BASS_DEFAULT, _recordProc, IntPtr.Zero);
            if (_recordHandle == 0)
            {
                var err = Bass.BASS_ErrorGetCode();
                Utils.DeepLogWrite($"SpeechToText: BASS_RecordStart failed - error: {err}");
                Bass.BASS_RecordFree();
                OnError?.Invoke($"Failed to start microphone recording (BASS error: {err}).");
                return;
            }

            _isListening = true;
            OnListeningChanged?.Invoke(true);
            Utils.DeepLogWrite("SpeechToText: Started listening (Vosk)");
        }
        catch (Exception ex)
        {
            Utils.DeepLogWrite($"SpeechToText: Error starting Vosk - {ex.Message}");
            OnError?.Invoke($"Voice search error: {ex.Message}");
            CleanupVoskRecording();
        }
    }

    /// <summary>
    /// BASS calls this with each block of captured audio, which is copied to a managed array for
    /// Vosk. A completed utterance goes to ProcessRecognizedText. Otherwise the partial text,
    /// prefixed by the words already kept, is shown through OnPartialResult and restarts the
    /// silence timer.
    /// </summary>
    private bool RecordCallback(int handle, IntPtr buffer, int length, IntPtr user)
    {
        if (!_isListening || _recognizer == null) return false;

        try
        {
            byte[] data = new byte[length];
            Marshal.Copy(buffer, data, 0, length);

            if (_recognizer.AcceptWaveform(data, length))
            {
                string result = _recognizer.Result();
                string text = ExtractText(result);
                if (!string.IsNullOrWhiteSpace(text))
                    ProcessRecognizedText(text);
            }
            else
            {
                string partial = _recognizer.PartialResult();
                string pText = ExtractPartialText(partial);
                if (!string.IsNullOrWhiteSpace(pText))
                {
                    _silenceTimer.Stop();
                    _silenceTimer.Start();
                    string full = _recognizedWords.Count > 0
                        ? string.Join(" ", _recognizedWords) + " " + pText
                        : pText;
                    OnPartialResult?.Invoke(full);
                }
            }
        }
        catch (Exception ex)
        {
            Utils.DeepLogWrite($"SpeechToText: Record callback error - {ex.Message}");
        }

        // Returning false tells BASS to stop recording, so capture ends once listening has been
        // turned off.
        return _isListening;
    }

    /// <summary>
    /// Stops and frees the recording only when a handle exists, then disposes the recognizer.
    /// Errors from either step are ignored, and both fields are reset.
    /// </summary>
    private void CleanupVoskRecording()
    {
        if (_recordHandle != 0)
        {
            try
            {
                Bass.BASS_ChannelStop(_recordHandle);
                Bass.BASS_RecordFree();
            }
            catch { }
            _recordHandle = 0;
        }

        if (_recognizer != null)
        {
            try { _recognizer.Dispose(); } catch { }
            _recognizer = null;
        }
    }

    /// <summary>
    /// Pulls the value of the text field out of Vosk's JSON by string search, which depends on its
    /// key, space, colon, space, value layout. The value ends at the next quote character. A
    /// missing key or an empty value gives an empty string.
    /// </summary>
    private static string ExtractText(string json)
    {
        int start = json.IndexOf("\"text\" : \"", StringComparison.Ordinal);
        if (start < 0) return "";
        start += "\"text\" : \"".Length;
        int end = json.IndexOf('"', start);
        if (end <= start) return "";
        return json.Substring(start, end - start);
    }

    /// <summary>
    /// Applies the same scan to the partial field of a partial result.
    /// </summary>
    private static string ExtractPartialText(string json)
    {
        int start = json.IndexOf("\"partial\" : \"", StringComparison.Ordinal);
        if (start < 0) return "";
        start += "\"partial\" : \"".Length;
        int end = json.IndexOf('"', start);
        if (end <= start) return "";
        return json.Substring(start, end - start);
    }

    /// <summary>
    /// Any final text restarts the silence timer, and then each word is handled in order. A reset
    /// or a trigger stops processing of the remaining words.
    /// </summary>
    private void ProcessRecognizedText(string text)
    {
        _silenceTimer.Stop();
        _silenceTimer.Start();

        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        // Words are matched case-insensitively, in this order. Unknown-word tokens and a fixed
        // list of filler words are skipped. The words no, not, know, minus and without set
        // _negateNext. Cancel resets, and over following a kept start also resets. Start is kept
        // for now, and the trigger word submits. Any other word is kept, with a leading minus if
        // negation is pending. For example, red without drums search yields red -drums.
        foreach (var word in words)
        {
            if (word == "[unk]")
                continue;
            else if (word.Equals("with", StringComparison.OrdinalIgnoreCase) ||
                     word.Equals("and", StringComparison.OrdinalIgnoreCase) ||
                     word.Equals("a", StringComparison.OrdinalIgnoreCase) ||
                     word.Equals("the", StringComparison.OrdinalIgnoreCase) ||
                     word.Equals("to", StringComparison.OrdinalIgnoreCase) ||
                     word.Equals("um", StringComparison.OrdinalIgnoreCase) ||
                     word.Equals("uh", StringComparison.OrdinalIgnoreCase) ||
                     word.Equals("uhh", StringComparison.OrdinalIgnoreCase) ||
                     word.Equals("hmm", StringComparison.OrdinalIgnoreCase) ||
                     word.Equals("of", StringComparison.OrdinalIgnoreCase) ||
                     word.Equals("on", StringComparison.OrdinalIgnoreCase) ||
                     word.Equals("for", StringComparison.OrdinalIgnoreCase) ||
                     word.Equals("is", StringComparison.OrdinalIgnoreCase) ||
                     word.Equals("it", StringComparison.OrdinalIgnoreCase) ||
                     word.Equals("that", StringComparison.OrdinalIgnoreCase) ||
                     word.Equals("like", StringComparison.OrdinalIgnoreCase) ||
                     word.Equals("just", StringComparison.OrdinalIgnoreCase) ||
                     word.Equals("some", StringComparison.OrdinalIgnoreCase) ||
                     word.Equals("me", StringComparison.OrdinalIgnoreCase) ||
                     word.Equals("i", StringComparison.OrdinalIgnoreCase) ||
                     word.Equals("my", StringComparison.OrdinalIgnoreCase) ||
                     word.Equals("find", StringComparison.OrdinalIgnoreCase) ||
                     word.Equals("get", StringComparison.OrdinalIgnoreCase) ||
                     word.Equals("play", StringComparison.OrdinalIgnoreCase))
                continue;
            else if (word.Equals("no", StringComparison.OrdinalIgnoreCase) ||
                     word.Equals("not", StringComparison.OrdinalIgnoreCase) ||
                     word.Equals("know", StringComparison.OrdinalIgnoreCase) ||
                     word.Equals("minus", StringComparison.OrdinalIgnoreCase) ||
                     word.Equals("without", StringComparison.OrdinalIgnoreCase))
                _negateNext = true;
            else if (word.Equals("cancel", StringComparison.OrdinalIgnoreCase))
            {
                // Discards all collected words, clears pending negation and stops the timer, but
                // listening continues.
                _recognizedWords.Clear();
                _negateNext = false;
                _silenceTimer.Stop();
                OnReset?.Invoke();
                Utils.DeepLogWrite("SpeechToText: Reset triggered (cancel)");
                return;
            }
            else if (word.Equals("over", StringComparison.OrdinalIgnoreCase) &&
                     _recognizedWords.Count > 0 &&
                     _recognizedWords[^1].Equals("start", StringComparison.OrdinalIgnoreCase))
            {
                // The same reset happens when over follows a kept start, so saying start over
                // clears the query, including the start word itself.
                _recognizedWords.Clear();
                _negateNext = false;
                _silenceTimer.Stop();
                OnReset?.Invoke();
                Utils.DeepLogWrite("SpeechToText: Reset triggered (start over)");
                return;
            }
            else if (word.Equals("start", StringComparison.OrdinalIgnoreCase))
            {
                // Kept so that a following over can be recognized. If search follows instead, it
                // is stripped before submitting; otherwise it stays in the query.
                _recognizedWords.Add(word);
            }
            else if (word.Equals(TriggerWord, StringComparison.OrdinalIgnoreCase))
            {
                _negateNext = false;
                // Strip "start" from trigger: "start search" -> "search"
                _recognizedWords.RemoveAll(w => w.Equals("start", StringComparison.OrdinalIgnoreCase));

                // If no words remain, the trigger word is ignored and listening continues.
                if (_recognizedWords.Count > 0)
                {
                    string search = string.Join(" ", _recognizedWords);
                    _silenceTimer.Stop();
                    // StopListening runs before the event is raised. The query is joined first
                    // because StopListening clears the list.
                    StopListening();
                    OnSearchTriggered?.Invoke(search);
                    Utils.DeepLogWrite($"SpeechToText: Search triggered with '{search}'");
                    return;
                }
            }
            else if (_negateNext)
            {
                // Negation applies only to the next kept word. Filler words in between do not
                // consume it, so not the drums gives -drums, and the flag persists across separate
                // results until it is used.
                _recognizedWords.Add($"-{word}");
                _negateNext = false;
            }
            else
            {
                _recognizedWords.Add(word);
            }
        }

        // After each final result that neither resets nor submits, the kept words are shown as the
        // current query.
        if (_recognizedWords.Count > 0)
            OnPartialResult?.Invoke(string.Join(" ", _recognizedWords));
    }

    /// <summary>
    /// Stops any recording, then releases the timer and the loaded model.
    /// </summary>
    public void Dispose()
    {
        StopListening();
        _silenceTimer?.Dispose();

        if (_model != null)
        {
            try { _model.Dispose(); } catch { }
            _model = null;
        }
    }
}
