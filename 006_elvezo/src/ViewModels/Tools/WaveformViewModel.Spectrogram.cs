/*
 * Builds the spectrogram bitmap and the spectral overlay series that the waveform canvas draws for
 * the selected sound. RunSpectralAnalysis analyzes a local file, or its split parts, and stores
 * the result in _currentAnalysis. On the UI thread it then copies that result's series onto the
 * canvas metering overlay and starts a spectrogram if one is shown. TriggerSpectrogramGeneration
 * reuses those cached FFT frames, or falls back to a quick FFT pass, and renders a fixed-height
 * bitmap on a worker before handing it to the canvas through the dispatcher. The
 * _spectrogramGenerating flag stops a second generation from starting while one runs, and
 * _lastAnalyzedPath drops an analysis result for a file that is no longer current.
 * ClearSpectralAnalysis resets this state when the selection changes and, when an overlay is
 * enabled, schedules a new analysis after a 300 ms debounce.
 */
using Avalonia.Threading;
using elvezo.ViewModels.Documents;
using elvezo.WPFSoundVisualizationLib;
using Dock.Model.Mvvm.Controls;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static elvezo.Helper.Utils;

namespace elvezo.ViewModels.Tools
{
    public partial class WaveformViewModel : Tool
    {
        /// <summary>
        /// Puts the view into a loading state by clearing the timeline waveform and the markers,
        /// then showing an info text with its display flag set.
        /// </summary>
        private void ShowReadingFileState()
        {
            WaveformTimelineViewModel.Instance.ClearWaveForm();
            MainWindowViewModel.Instance.ClearAllMarkers();
            WaveformInfo = "Reading File...";
            bShowWaveformInfo = true;
        }

        private void RunMakeWaveformTempWheel()
        {
            makeWaveformTempWheel();
        }

        /// <summary>
        /// Triggers spectrogram bitmap generation — called from WaveformCanvas.Render()
        /// when the spectrogram needs to render but no bitmap exists yet.
        /// </summary>
        private void OnSpectrogramRequested()
        {
            DeepLogWrite($"[SPECTROGRAM] OnSpectrogramRequested called. _spectrogramGenerating={_spectrogramGenerating}");
            // The canvas callback goes through the same guard as direct calls, so a render that
            // asks for a bitmap while one is being built does nothing.
            TriggerSpectrogramGeneration();
        }

        /// <summary>
        /// Generates spectrogram bitmap from cached FFT data or by running a quick analysis.
        /// </summary>
        private void TriggerSpectrogramGeneration()
        {
            // A call that arrives while the flag is set returns at once and relies on the running
            // job to deliver the bitmap.
            if (_spectrogramGenerating)
            {
                DeepLogWrite("[SPECTROGRAM] TriggerSpectrogramGeneration SKIPPED - already generating");
                return;
            }

            // Check if we have cached analysis data
            if (_currentAnalysis?.FftFrames != null && _currentAnalysis.FftFrames.Length > 0)
            {
                DeepLogWrite($"[SPECTROGRAM] Using cached analysis data ({_currentAnalysis.FftFrames.Length} frames)");
                // The flag is set before Task.Run so a call arriving before the task starts is
                // rejected. The field is copied to a local so that ClearSpectralAnalysis nulling
                // _currentAnalysis does not affect the running job.
                _spectrogramGenerating = true;
                var analysis = _currentAnalysis;
                Task.Run(() =>
                {
                    try
                    {
                        GenerateSpectrogramBitmap(analysis.FftFrames, analysis.SampleRate);
                    }
                    finally
                    {
                        // The finally clears the flag on every exit from the job, including a
                        // throw.
                        _spectrogramGenerating = false;
                    }
                });
                return;
            }

            // Fallback: run a quick analysis using the currently selected sound (async to avoid blocking UI)
            var selectedSound = ResultsViewModel.Instance?.SelectedSound;
            DeepLogWrite($"[SPECTROGRAM] No cached data. SelectedSound={selectedSound?.sFilenameOnly ?? "null"}, path={selectedSound?.sFullPath ?? "null"}");
            if (selectedSound != null && !string.IsNullOrEmpty(selectedSound.sFullPath) &&
                !selectedSound.sFullPath.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                _spectrogramGenerating = true;

                DeepLogWrite($"[SPECTROGRAM] Starting QuickSpectrogram for: {Path.GetFileName(selectedSound.sFullPath)}");
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // The bridge is created on first use and shared with RunSpectralAnalysis
                        // and GenerateSpectrogramBitmap.
                        if (_spectralBridge == null)
                        {
                            _spectralBridge = new Services.BassSpectralBridge();
                        }

                        // Get sample rate before QuickSpectrogramAsync uses it
                        int decodeChan = Services.BassSpectralBridge.CreateDecodeChannel(selectedSound.sFullPath);
                        DeepLogWrite($"[SPECTROGRAM] Decode channel={decodeChan} for {Path.GetFileName(selectedSound.sFullPath)}");
                        if (decodeChan == 0)
                        {
                            _spectrogramGenerating = false;
                            return;
                        }

                        int sampleRate = Services.BassSpectralBridge.GetSampleRate(decodeChan);
                        Services.BassSpectralBridge.FreeChannel(decodeChan);

                        var fftFrames = await _spectralBridge.QuickSpectrogramAsync(selectedSound.sFullPath);
                        DeepLogWrite($"[SPECTROGRAM] QuickSpectrogram done: {fftFrames?.Length ?? 0} frames, SR={sampleRate}");
                        // A null or empty frame array leaves the canvas untouched, so any bitmap
                        // it already holds stays in place.
                        if (fftFrames == null || fftFrames.Length == 0)
                        {
                            _spectrogramGenerating = false;
                            return;
                        }

                        GenerateSpectrogramBitmap(fftFrames, sampleRate);
                    }
                    catch (Exception ex)
                    {
                        // The exception is logged and swallowed so the background task never
                        // faults, and the finally below resets the flag on every path.
                        DeepLogWrite($"[SPECTROGRAM] QuickAnalysis error: {ex.Message}");
                    }
                    finally
                    {
                        _spectrogramGenerating = false;
                    }
                });
            }
            else
            {
                DeepLogWrite($"[SPECTROGRAM] TriggerSpectrogramGeneration - no valid file to analyze");
            }
        }

        /// <summary>
        /// Renders the full spectrogram bitmap from FFT frames and sets it on the waveform canvas.
        /// </summary>
        private void GenerateSpectrogramBitmap(float[][] fftFrames, int sampleRate)
        {
            try
            {
                if (_spectralBridge == null)
                {
                    _spectralBridge = new Services.BassSpectralBridge();
                }

                // Convert magnitudes to dB — render at fixed 512 rows (GPU will scale)
                var magnitudeDb = new float[fftFrames.Length][];
                // Each magnitude becomes decibels with 20·log10, so 1.0 gives 0 dB, 0.1 gives -20
                // dB and 0.001 gives -60 dB. A zero or negative magnitude, where the log is
                // undefined, maps to a -120 dB floor. Each frame keeps its own bin count.
                for (int f = 0; f < fftFrames.Length; f++)
                {
                    magnitudeDb[f] = new float[fftFrames[f].Length];
                    for (int b = 0; b < fftFrames[f].Length; b++)
                    {
                        float mag = fftFrames[f][b];
                        magnitudeDb[f][b] = mag > 0 ? 20f * MathF.Log10(mag) : -120f;
                    }
                }

                // Fixed 512-row render — the GPU scales it to the actual canvas height
                int renderHeight = 512;
                // All frames are rendered at a fixed 512 rows, and the log line reports the size
                // as frame count × 512.
                var skBitmap = _spectralBridge.Renderer.RenderFull(magnitudeDb, renderHeight);

                try
                {
                    // The conversion runs while skBitmap is still alive. The finally disposes
                    // skBitmap afterwards, whether or not the conversion threw.
                    var avaloniaBitmap = Services.SpectrogramRenderer.ToAvaloniaBitmap(skBitmap);

                    // InvokeAsync is not awaited, so this method returns before the canvas is
                    // updated. The Nyquist value is half the sample rate, for example 44100 gives
                    // 22050 Hz. _showSpectrogram is read when the dispatch runs, so a toggle-off
                    // in the meantime keeps the spectrogram hidden.
                    Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        var canvas = WaveformTimeline.Instance?.waveformCanvas;
                        // If the canvas is gone by then, the converted bitmap is simply dropped.
                        if (canvas == null) return;

                        canvas.spectrogramBitmap = avaloniaBitmap;
                        canvas.nyquistFrequency = sampleRate / 2f;
                        canvas.showSpectrogram = _showSpectrogram;
                        canvas.InvalidateVisual();
                        DeepLogWrite($"[SPECTROGRAM] Bitmap generated: {magnitudeDb.Length}x{renderHeight}, SR={sampleRate}");
                    });
                }
                finally
                {
                    skBitmap?.Dispose();
                }
            }
            catch (Exception ex)
            {
                DeepLogWrite($"[SPECTROGRAM] Render error: {ex.Message}");
            }
        }

        /// <summary>
        /// Forgets the last analyzed path and the cached analysis so the next RunSpectralAnalysis,
        /// even for the same file, is not skipped.
        /// </summary>
        public void ClearSpectralAnalysis()
        {
            DeepLogWrite($"[SPECTROGRAM] ClearSpectralAnalysis called. showSpectrogram={_showSpectrogram}, AnyOverlay={AnyOverlayEnabled}");
            _lastAnalyzedPath = null;
            _currentAnalysis = null;
            // Cancelling stops a delayed analysis that is still waiting. One that has already
            // passed its delay runs on, but RunSpectralAnalysis discards its result once
            // _lastAnalyzedPath points elsewhere.
            _spectrogramCts?.Cancel();
            _spectrogramCts = null;

            var canvas = WaveformTimeline.Instance?.waveformCanvas;
            // Dropping the bitmap makes the canvas ask for a new one through
            // RequestSpectrogramGeneration when it next renders with the spectrogram on.
            if (canvas != null) canvas.spectrogramBitmap = null;
            if (canvas?.meteringOverlay != null)
            {
                canvas.meteringOverlay.SpectralCentroidData = null;
                canvas.meteringOverlay.EnergyBandData = null;
                canvas.meteringOverlay.OnsetData = null;
                canvas.meteringOverlay.PeakFrequencyData = null;
                canvas.meteringOverlay.CrestFactorData = null;
                canvas.meteringOverlay.ZeroCrossingRateData = null;
                canvas.meteringOverlay.LoudnessData = null;
                canvas.meteringOverlay.SpectralFlatnessData = null;
                canvas.meteringOverlay.SpectralRolloffData = null;
            }

            // With no overlay enabled, nothing is analyzed here, and the spectrogram relies on the
            // quick fallback in TriggerSpectrogramGeneration.
            if (AnyOverlayEnabled)
            {
                // Debounce: wait 300ms before running analysis to avoid
                // spamming when user clicks rapidly through files
                var cts = new CancellationTokenSource();
                _spectrogramCts = cts;

                _ = Task.Run(async () =>
                {
                    try
                    {
                        await Task.Delay(300, cts.Token);
                        // This also covers a cancellation that lands exactly as the delay
                        // completes. A cancellation during the delay throws TaskCanceledException,
                        // which is caught below.
                        if (cts.Token.IsCancellationRequested) return;

                        var filePath = GetAnalysisFilePath();
                        if (!string.IsNullOrEmpty(filePath))
                            await RunSpectralAnalysis(filePath);
                    }
                    catch (TaskCanceledException) { }
                });
            }
        }

        /// <summary>
        /// Keeps the canvas in step with _showSpectrogram. When the spectrogram is on, it registers
        /// the request callback and starts generation. When it is off, it unregisters the callback
        /// so a render without a bitmap cannot trigger generation again, drops the bitmap and
        /// redraws on the UI thread.
        /// </summary>
        private void UpdateSpectrogramDisplay()
        {
            var canvas = WaveformTimeline.Instance?.waveformCanvas;
            if (canvas == null) return;

            canvas.showSpectrogram = _showSpectrogram;

            if (_showSpectrogram)
            {
                canvas.RequestSpectrogramGeneration = OnSpectrogramRequested;
                TriggerSpectrogramGeneration();
            }
            else
            {
                canvas.RequestSpectrogramGeneration = null; // Break re-entry cycle
                canvas.spectrogramBitmap = null;
                Dispatcher.UIThread.InvokeAsync(() => canvas.InvalidateVisual());
            }
        }

        private async Task RunSpectralAnalysis(string filePath)
        {
            // _lastAnalyzedPath is set before the first await, so a repeat call for the same file
            // is skipped both after an analysis and while one is still running.
            if (string.IsNullOrEmpty(filePath) || filePath == _lastAnalyzedPath)
                return;
            if (filePath.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                return;

            try
            {
                if (_spectralBridge == null)
                {
                    _spectralBridge = new Services.BassSpectralBridge();
                }

                _lastAnalyzedPath = filePath;

                // Both branches below overwrite this initial value.
                var analysis = _currentAnalysis;
                var sel = ResultsViewModel.Instance?.SelectedSound;
                // Split parts are analyzed together when is_split is set, is not -2 and there is
                // more than one part. For example, three parts give three paths, and any part with
                // an empty path is left out.
                if (sel?.is_split != null && sel.is_split != -2 && sel.SplitSounds?.Count > 1)
                {
                    var splitPaths = sel.SplitSounds
                        .Select(s => s.GetFullPath())
                        .Where(p => !string.IsNullOrEmpty(p))
                        .ToArray();
                    analysis = await _spectralBridge.AnalyzeSplitFilesAsync(splitPaths);
                }
                else
                {
                    analysis = await _spectralBridge.AnalyzeFileAsync(filePath);
                }

                // A newer selection has replaced this path, so its result is dropped.
                if (filePath != _lastAnalyzedPath) return;
                // Publishing the result here lets TriggerSpectrogramGeneration take the
                // cached-frames path.
                _currentAnalysis = analysis;

                if (_currentAnalysis != null)
                {
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        var canvas = WaveformTimeline.Instance?.waveformCanvas;
                        // The path is checked again on the UI thread because the selection can
                        // change between the await and this dispatch. The overlay renderer is
                        // created on first use.
                        if (canvas == null || filePath != _lastAnalyzedPath) return;

                        if (canvas.meteringOverlay == null)
                            canvas.meteringOverlay = new elvezo.Controls.MeteringOverlayRenderer();

                        // The frame count, sample rate, channel count and duration are set on the
                        // overlay before its data series.
                        canvas.meteringOverlay.TotalFftFrames = _currentAnalysis.FftFrames?.Length ?? 0;
                        canvas.meteringOverlay.SampleRate = _currentAnalysis.SampleRate;
                        canvas.meteringOverlay.Channels = _currentAnalysis.Channels;
                        canvas.meteringOverlay.DurationSeconds = _currentAnalysis.DurationSeconds;
                        DeepLogWrite($"[SPECTRAL] FFT frames={_currentAnalysis.FftFrames?.Length}, " +
                            $"Channels={_currentAnalysis.Channels}, SR={_currentAnalysis.SampleRate}, " +
                            $"Duration={_currentAnalysis.DurationSeconds:F2}s, " +
                            $"CompressedPointCount={MyWaveForm.Instance?.CompressedPointCount}");
                        canvas.meteringOverlay.SpectralCentroidData = _currentAnalysis.SpectralCentroid;
                        canvas.meteringOverlay.EnergyBandData = _currentAnalysis.EnergyBands;
                        canvas.meteringOverlay.OnsetData = _currentAnalysis.Onsets;
                        canvas.meteringOverlay.PeakFrequencyData = _currentAnalysis.PeakFrequency;
                        canvas.meteringOverlay.CrestFactorData = _currentAnalysis.CrestFactor;
                        canvas.meteringOverlay.ZeroCrossingRateData = _currentAnalysis.ZeroCrossingRate;
                        canvas.meteringOverlay.LoudnessData = _currentAnalysis.Loudness;
                        canvas.meteringOverlay.SpectralFlatnessData = _currentAnalysis.SpectralFlatness;
                        canvas.meteringOverlay.SpectralRolloffData = _currentAnalysis.SpectralRolloff;
                        // Toggles are refreshed only after every series on the overlay has been
                        // replaced.
                        UpdateOverlayToggles();

                        // Pre-generate spectrogram bitmap if spectrogram is enabled
                        if (_showSpectrogram)
                        {
                            // On this UI-thread path, generation finds the cached FftFrames and
                            // renders on a worker. If a generation is already running, such as a
                            // quick-fallback pass, the request is skipped.
                            if (_currentAnalysis?.FftFrames != null)
                            {
                                TriggerSpectrogramGeneration();
                            }
                        }

                        canvas.InvalidateVisual();
                    });
                }
            }
            catch (Exception ex)
            {
                // _lastAnalyzedPath stays set to the failed path, so retries for that same file
                // are skipped until ClearSpectralAnalysis resets it.
                DeepLogWrite($"SpectralAnalysis error: {ex.Message}");
            }
        }
    }
}
