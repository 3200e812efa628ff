/*
 * Decodes audio files through BASS into per-frame FFT magnitudes and raw float PCM, then feeds
 * both to a MeteringEngine to fill a FullAnalysisResult with spectral, loudness and onset series.
 * Each extraction pass opens its own decode stream, reads it to the end and frees it. FFT and PCM
 * reads therefore each need a fresh stream of the same file. The analysis methods run on the
 * thread pool and report fractional progress through AnalysisProgress. The split-file variant
 * merges FFT frames by per-bin maximum and sums PCM across files before metering.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Un4seen.Bass;

namespace elvezo.Services
{
    /// <summary>
    /// Bridge between BASS audio library and spectral analysis.
    /// Provides FFT frame extraction and PCM buffer access from BASS streams.
    /// </summary>
    public class BassSpectralBridge
    {
        /// <summary>
        /// FFT size used by the analysis methods; it also sizes the renderer and the engines built
        /// in the constructor.
        /// </summary>
        private readonly int _fftSize;
        private readonly SpectrogramRenderer _renderer;
        /// <summary>
        /// Built for a fixed 48000 Hz rate; the analysis methods build their own MeteringEngine
        /// from the decoded file's rate instead.
        /// </summary>
        private readonly MeteringEngine _metering;
        private readonly StftProcessor _stftProcessor;

        // Cached analysis data for current file
        private float[][] _cachedFftFrames;
        /// <summary>
        /// These fields hold the array returned by the latest extraction call. Each call replaces
        /// them, including calls from the split and preview paths.
        /// </summary>
        private float[] _cachedPcmSamples;
        private int _cachedSampleRate;

        public SpectrogramRenderer Renderer => _renderer;
        public MeteringEngine Metering => _metering;
        public StftProcessor StftProcessor => _stftProcessor;

        /// <summary>
        /// Sizes that are not powers of two reach these three objects unchanged, while
        /// ExtractFFTFrames falls back to 4096 for them.
        /// </summary>
        public BassSpectralBridge(int fftSize = 4096)
        {
            _fftSize = fftSize;
            _renderer = new SpectrogramRenderer(fftSize);
            _metering = new MeteringEngine(48000, fftSize);
            _stftProcessor = new StftProcessor(fftSize, 1024, 48000);
        }

        /// <summary>
        /// Create a decode stream from a file path.
        /// The returned handle can be used with BASS_ChannelGetData and BASS_ChannelGetInfo.
        /// </summary>
        public static int CreateDecodeChannel(string filePath)
        {
            // The path is turned into a native pointer through the shared SoundPlayer instance,
            // because the BASS call below takes the file name as an IntPtr.
            IntPtr path = SoundPlayer.Instance.GetIntPtrForPath(filePath);
            // Opens a decode-only, non-playing stream of 32-bit float samples over the whole file
            // (offset 0, length 0). BASS returns 0 when the file can't be opened, and each caller
            // in this class checks for that.
            return bass.BASS_StreamCreateFile(false, path, 0L, 0L,
                bass.BASS_STREAM_DECODE | bass.BASS_SAMPLE_FLOAT);
        }

        /// <summary>
        /// Free a BASS channel/stream handle.
        /// </summary>
        public static void FreeChannel(int handle)
        {
            // Zero is the failure handle from stream creation, so it is never passed to
            // BASS_StreamFree.
            if (handle != 0)
            {
                bass.BASS_StreamFree(handle);
            }
        }

        /// <summary>
        /// Get the sample rate of a BASS channel.
        /// </summary>
        public static int GetSampleRate(int handle)
        {
            bass.BASS_CHANNELINFO info = default;
            bass.BASS_ChannelGetInfo(handle, ref info);
            return (int)info.freq;
        }

        /// <summary>
        /// Extract FFT frames from a BASS channel using BASS_ChannelGetData with FFT mode.
        /// Returns frames with N/2 magnitudes per frame.
        /// </summary>
        public float[][] ExtractFFTFrames(int decodeChannel, int fftSize = 4096)
        {
            // Powers of two from 256 to 32768 have a matching flag; any other size requests the
            // 4096 FFT.
            int flags = fftSize switch
            {
                256 => unchecked((int)BASSData.BASS_DATA_FFT256),
                512 => unchecked((int)BASSData.BASS_DATA_FFT512),
                1024 => unchecked((int)BASSData.BASS_DATA_FFT1024),
                2048 => unchecked((int)BASSData.BASS_DATA_FFT2048),
                4096 => unchecked((int)BASSData.BASS_DATA_FFT4096),
                8192 => unchecked((int)BASSData.BASS_DATA_FFT8192),
                16384 => unchecked((int)BASSData.BASS_DATA_FFT16384),
                32768 => unchecked((int)BASSData.BASS_DATA_FFT32768),
                _ => unchecked((int)BASSData.BASS_DATA_FFT4096)
            };
            // Mirrors the flag choice so the bin count matches the FFT that BASS actually runs.
            // For example, fftSize 3000 selects BASS_DATA_FFT4096 and fftPoints 4096, so N = 2048.
            int fftPoints = fftSize switch
            {
                256 or 512 or 1024 or 2048 or 4096 or 8192 or 16384 or 32768 => fftSize,
                _ => 4096
            };

            // An FFT read from BASS yields half the FFT size in magnitude values, so one frame is
            // N floats.
            int N = fftPoints / 2; // magnitude bins count
            var frames = new List<float[]>();

            // This buffer is reused for every read, so each frame is copied out below; storing the
            // buffer itself would make every entry show the last frame.
            float[] buffer = new float[N];

            while (true)
            {
                // Each call decodes the next block and overwrites buffer with its magnitudes,
                // walking the stream to its end. The stream is left consumed afterwards.
                int ret = Bass.BASS_ChannelGetData(decodeChannel, buffer, flags);
                if (ret < 0) break; // EOF or error

                float[] frame = new float[N];
                Array.Copy(buffer, frame, N);
                frames.Add(frame);
            }

            // A stream that yields no frames gives an empty array, not null.
            _cachedFftFrames = frames.ToArray();
            return _cachedFftFrames;
        }

        /// <summary>
        /// Extract raw PCM samples from a BASS decode channel.
        /// Returns interleaved float32 samples.
        /// </summary>
        public float[] ExtractPCMSamples(int decodeChannel)
        {
            // Collects the whole decoded file in memory, interleaved across channels as BASS
            // delivers it.
            var samples = new List<float>();
            float[] buffer = new float[65536];
            // The length argument is in bytes: 65536 floats × 4 = 262144 bytes per read. It is
            // OR-ed with BASS_DATA_FLOAT below so the data arrives as floats.
            int flags = buffer.Length * 4;

            while (true)
            {
                int ret = Bass.BASS_ChannelGetData(decodeChannel, buffer,
                    unchecked((int)BASSData.BASS_DATA_FLOAT) | flags);
                // A zero-byte read ends extraction as well as the -1 result.
                if (ret <= 0) break;

                // Converts bytes to floats; a short final read of 1000 bytes adds 250 samples and
                // ignores the rest of the buffer.
                int count = ret / 4;
                for (int i = 0; i < count; i++)
                    samples.Add(buffer[i]);
            }

            _cachedPcmSamples = samples.ToArray();
            return _cachedPcmSamples;
        }

        /// <summary>
        /// Run full spectral analysis on a file.
        /// Returns spectrogram data, metering breakdown, and onset markers.
        /// </summary>
        public async Task<FullAnalysisResult> AnalyzeFileAsync(string filePath, IProgress<AnalysisProgress>? progress = null)
        {
            // Decoding and metering run on the thread pool, and progress Report calls are made
            // from that pool thread.
            return await Task.Run(() =>
            {
                FullAnalysisResult result = new();

                progress?.Report(new AnalysisProgress("Extracting FFT data...", 0.1f));

                // Create decode channel
                int decodeHandle = CreateDecodeChannel(filePath);
                if (decodeHandle == 0)
                    return null;

                result.SampleRate = GetSampleRate(decodeHandle);
                bass.BASS_CHANNELINFO info = default;
                bass.BASS_ChannelGetInfo(decodeHandle, ref info);
                result.Channels = (int)info.chans;

                // Get duration
                long len = bass.BASS_ChannelGetLength(decodeHandle, 0);
                // Mode 0 asks for the length in bytes, which BASS_ChannelBytes2Seconds converts
                // using the stream's format.
                result.DurationSeconds = bass.BASS_ChannelBytes2Seconds(decodeHandle, len);

                // Extract FFT frames
                result.FftFrames = ExtractFFTFrames(decodeHandle, _fftSize);
                // Freed right away because FFT extraction has read this stream to its end.
                FreeChannel(decodeHandle);

                progress?.Report(new AnalysisProgress("Extracting PCM data...", 0.2f));

                // Extract PCM samples
                int pcmHandle = CreateDecodeChannel(filePath);
                // PCM needs a fresh stream starting at the file's beginning. A failure here
                // discards the FFT data already gathered and returns null.
                if (pcmHandle == 0)
                    return null;
                result.PcmSamples = ExtractPCMSamples(pcmHandle);
                FreeChannel(pcmHandle);

                // With no FFT frames, the result holds only rate, channels, duration, FFT and PCM
                // data, and every metering series stays null.
                if (result.FftFrames == null || result.FftFrames.Length == 0)
                    return result;

                // Create metering engine for the actual sample rate
                MeteringEngine meter = new(result.SampleRate, _fftSize);

                // The meter built above uses the decoded rate, so frequency-based series match
                // this file rather than the constructor's 48000 Hz engine.
                progress?.Report(new AnalysisProgress("Computing spectral centroid...", 0.3f));
                result.SpectralCentroid = meter.ComputeSpectralCentroidSeries(result.FftFrames);

                progress?.Report(new AnalysisProgress("Computing energy bands...", 0.4f));
                result.EnergyBands = meter.ComputeEnergyBandSeries(result.FftFrames);

                progress?.Report(new AnalysisProgress("Detecting onsets...", 0.5f));
                result.Onsets = meter.DetectOnsets(result.FftFrames, 3f);

                progress?.Report(new AnalysisProgress("Computing peak frequency...", 0.6f));
                result.PeakFrequency = meter.ComputePeakFrequencySeries(result.FftFrames);

                progress?.Report(new AnalysisProgress("Computing loudness...", 0.7f));
                result.Loudness = meter.ComputeApproxLoudnessSeries(result.FftFrames);

                progress?.Report(new AnalysisProgress("Computing spectral flatness...", 0.8f));
                result.SpectralFlatness = meter.ComputeSpectralFlatnessSeries(result.FftFrames);

                progress?.Report(new AnalysisProgress("Computing spectral rolloff...", 0.85f));
                result.SpectralRolloff = meter.ComputeSpectralRolloffSeries(result.FftFrames);

                // PCM-dependent analysis
                if (result.PcmSamples != null && result.PcmSamples.Length > 0)
                {
                    // These two series come from PCM rather than FFT frames and stay null when no
                    // PCM was decoded.
                    progress?.Report(new AnalysisProgress("Computing crest factor...", 0.9f));
                    result.CrestFactor = meter.ComputeCrestFactorSeries(result.PcmSamples, 1024);

                    progress?.Report(new AnalysisProgress("Computing zero-crossing rate...", 0.95f));
                    result.ZeroCrossingRate = meter.ComputeZeroCrossingRateSeries(result.PcmSamples, 1024);
                }

                progress?.Report(new AnalysisProgress("Complete", 1.0f));

                return result;
            });
        }

        /// <summary>
        /// Analyze split files by decoding their individual spectral signatures
        /// and merging spectrogram frames. PCM sample arrays are mixed together
        /// if present. Returns the same FullAnalysisResult shape as AnalyzeFileAsync.
        /// </summary>
        public async Task<FullAnalysisResult> AnalyzeSplitFilesAsync(string[] filePaths, IProgress<AnalysisProgress>? progress = null)
        {
            // Null or empty input returns null without starting a task.
            if (filePaths == null || filePaths.Length == 0)
                return null;

            // For single file, just delegate to AnalyzeFileAsync
            if (filePaths.Length == 1)
                return await AnalyzeFileAsync(filePaths[0], progress);

            return await Task.Run(() =>
            {
                FullAnalysisResult result = new();

                progress?.Report(new AnalysisProgress("Extracting split FFT data...", 0.05f));

                // Process each file to get FFT frames
                float[][] mergedFrames = null;
                float[] mergedPcm = null;
                // Frame count of the first file that produced frames; later files are merged only
                // up to this count.
                int maxFrames = 0;

                for (int f = 0; f < filePaths.Length; f++)
                {
                    // Blank paths and files that fail to open are skipped, and the merge continues
                    // with whatever files decode.
                    if (string.IsNullOrEmpty(filePaths[f])) continue;

                    int decodeHandle = CreateDecodeChannel(filePaths[f]);
                    if (decodeHandle == 0) continue;

                    // Rate and duration are read from the first file that opens.
                    if (result.SampleRate == 0)
                    {
                        result.SampleRate = GetSampleRate(decodeHandle);
                        long len = bass.BASS_ChannelGetLength(decodeHandle, 0);
                        result.DurationSeconds = bass.BASS_ChannelBytes2Seconds(decodeHandle, len);
                    }

                    float[][] frames = ExtractFFTFrames(decodeHandle, _fftSize);
                    FreeChannel(decodeHandle);

                    // A file with no frames contributes nothing and cannot become the merge base.
                    if (frames == null || frames.Length == 0) continue;

                    // Merge frames: keep max magnitude per bin per frame
                    if (mergedFrames == null)
                    {
                        mergedFrames = new float[frames.Length][];
                        for (int i = 0; i < frames.Length; i++)
                        {
                            mergedFrames[i] = new float[frames[i].Length];
                            Array.Copy(frames[i], mergedFrames[i], frames[i].Length);
                        }
                        maxFrames = frames.Length;
                    }
                    else
                    {
                        // If the first file gave 100 frames and this one 80, frames 0–79 take the
                        // per-bin maximum of both and frames 80–99 keep the first file's values.
                        // If this one gave 120, its last 20 frames are dropped.
                        int commonFrames = Math.Min(maxFrames, frames.Length);
                        for (int i = 0; i < commonFrames; i++)
                        {
                            int bins = Math.Min(mergedFrames[i].Length, frames[i].Length);
                            for (int j = 0; j < bins; j++)
                            {
                                mergedFrames[i][j] = Math.Max(mergedFrames[i][j], frames[i][j]);
                            }
                        }
                    }

                    // Progress moves from 0.05 to 0.20 across files; with 4 paths, finishing the
                    // second gives 0.05 + 0.15 × 2 / 4 = 0.125.
                    progress?.Report(new AnalysisProgress($"FFT {f + 1}/{filePaths.Length}", 0.05f + 0.15f * (f + 1) / filePaths.Length));
                }

                if (mergedFrames == null)
                    return null;

                result.FftFrames = mergedFrames;
                // Here Channels counts the paths passed in, blank or failed ones included, not the
                // audio channels of any file.
                result.Channels = filePaths.Length;

                progress?.Report(new AnalysisProgress("Extracting split PCM data...", 0.25f));

                // Extract and mix PCM from all split files
                for (int f = 0; f < filePaths.Length; f++)
                {
                    if (string.IsNullOrEmpty(filePaths[f])) continue;

                    // Each file is opened again because the FFT pass consumed its earlier stream.
                    int decodeHandle = CreateDecodeChannel(filePaths[f]);
                    if (decodeHandle == 0) continue;

                    float[] pcm = ExtractPCMSamples(decodeHandle);
                    FreeChannel(decodeHandle);

                    if (pcm == null || pcm.Length == 0) continue;

                    // The first decoded PCM array fixes the mixed length. Longer later files are
                    // truncated to it, and shorter ones leave the tail holding only earlier files'
                    // samples.
                    if (mergedPcm == null)
                    {
                        mergedPcm = new float[pcm.Length];
                        Array.Copy(pcm, mergedPcm, pcm.Length);
                    }
                    else
                    {
                        // Sum mix
                        int count = Math.Min(mergedPcm.Length, pcm.Length);
                        // Samples are added without rescaling, so mixing two full-scale files can
                        // reach ±2.
                        for (int i = 0; i < count; i++)
                            mergedPcm[i] += pcm[i];
                    }
                }
                result.PcmSamples = mergedPcm;

                // Compute spectral parameters on merged FFT frames
                MeteringEngine meter = new(result.SampleRate, _fftSize);

                // Metering runs on the merged frames and mixed PCM as in AnalyzeFileAsync, using
                // the first opened file's sample rate.
                progress?.Report(new AnalysisProgress("Computing spectral centroid...", 0.4f));
                result.SpectralCentroid = meter.ComputeSpectralCentroidSeries(result.FftFrames);

                progress?.Report(new AnalysisProgress("Computing energy bands...", 0.5f));
                result.EnergyBands = meter.ComputeEnergyBandSeries(result.FftFrames);

                progress?.Report(new AnalysisProgress("Detecting onsets...", 0.6f));
                result.Onsets = meter.DetectOnsets(result.FftFrames, 3f);

                progress?.Report(new AnalysisProgress("Computing peak frequency...", 0.65f));
                result.PeakFrequency = meter.ComputePeakFrequencySeries(result.FftFrames);

                progress?.Report(new AnalysisProgress("Computing loudness...", 0.7f));
                result.Loudness = meter.ComputeApproxLoudnessSeries(result.FftFrames);

                progress?.Report(new AnalysisProgress("Computing spectral flatness...", 0.8f));
                result.SpectralFlatness = meter.ComputeSpectralFlatnessSeries(result.FftFrames);

                progress?.Report(new AnalysisProgress("Computing spectral rolloff...", 0.85f));
                result.SpectralRolloff = meter.ComputeSpectralRolloffSeries(result.FftFrames);

                if (result.PcmSamples != null && result.PcmSamples.Length > 0)
                {
                    progress?.Report(new AnalysisProgress("Computing crest factor...", 0.9f));
                    result.CrestFactor = meter.ComputeCrestFactorSeries(result.PcmSamples, 1024);

                    progress?.Report(new AnalysisProgress("Computing zero-crossing rate...", 0.95f));
                    result.ZeroCrossingRate = meter.ComputeZeroCrossingRateSeries(result.PcmSamples, 1024);
                }

                progress?.Report(new AnalysisProgress("Complete", 1.0f));

                return result;
            });
        }

        /// <summary>
        /// Quick spectrogram preview — returns FFT frames only (no full metering).
        /// </summary>
        public async Task<float[][]> QuickSpectrogramAsync(string filePath)
        {
            // Decodes FFT frames only, with no PCM pass or metering. Null means the file couldn't
            // be opened, and the FFT cache field is still replaced.
            return await Task.Run(() =>
            {
                int handle = CreateDecodeChannel(filePath);
                if (handle == 0) return null;
                float[][] frames = ExtractFFTFrames(handle, _fftSize);
                FreeChannel(handle);
                return frames;
            });
        }
    }

    /// <summary>Container for all analysis results.</summary>
    public class FullAnalysisResult
    {
        /// <summary>
        /// For split analysis these are per-bin maxima across files, limited to the first file's
        /// frame count.
        /// </summary>
        public float[][] FftFrames { get; set; }
        public float[] PcmSamples { get; set; }
        public int SampleRate { get; set; }
        /// <summary>
        /// This is the audio channel count for a single file, but the number of paths passed in for
        /// split analysis.
        /// </summary>
        public int Channels { get; set; }
        public double DurationSeconds { get; set; }

        public float[] SpectralCentroid { get; set; }
        public float[][] EnergyBands { get; set; }
        public List<OnsetMarker> Onsets { get; set; }
        public float[] PeakFrequency { get; set; }
        public float[] CrestFactor { get; set; }
        public float[] ZeroCrossingRate { get; set; }
        public float[] Loudness { get; set; }
        public float[] SpectralFlatness { get; set; }
        public float[] SpectralRolloff { get; set; }
    }

    /// <summary>Progress report for background analysis.</summary>
    public class AnalysisProgress
    {
        public string Message { get; }
        /// <summary>
        /// Fraction of work done; the analysis methods here report values from 0.05 or 0.1 up to
        /// 1.0.
        /// </summary>
        public float Progress { get; }

        public AnalysisProgress(string message, float progress)
        {
            Message = message;
            Progress = progress;
        }
    }

    /// <summary>
    /// Parameters for the spectral suppression engine.
    /// </summary>
    public class SpectralSuppressionParams
    {
        public float LowFrequency { get; set; }
        public float HighFrequency { get; set; }
        /// <summary>
        /// Defaults to -40; TransitionWidth defaults to 100.
        /// </summary>
        public float AttenuationDb { get; set; } = -40f;
        public float TransitionWidth { get; set; } = 100f;
    }
}
