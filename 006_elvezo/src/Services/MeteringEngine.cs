using System;
using System.Collections.Generic;
using System.Linq;


namespace elvezo.Services
{
    /// <summary>
    /// Core metering engine — computes metrics from raw audio + FFT data.
    /// </summary>
    public class MeteringEngine
    {
        /// <summary>
        /// The bin width used by every spectral method is _sampleRate / _fftSize. With the defaults
        /// that is 48000 / 4096 ≈ 11.72 Hz per bin.
        /// </summary>
        private readonly int _sampleRate;
        private readonly int _fftSize;

        public MeteringEngine(int sampleRate = 48000, int fftSize = 4096)
        {
            _sampleRate = sampleRate;
            _fftSize = fftSize;
        }

        // ── Spectral Centroid ──────────────────────────────────────────────
        /// <summary>
        /// Computes spectral centroid from a single FFT frame.
        /// Returns the "center of mass" of the spectrum in Hz.
        /// </summary>
        public float ComputeSpectralCentroid(float[] fftMagnitudes)
        {
            float weightedSum = 0f;
            float magnitudeSum = 0f;
            float binHz = (float)_sampleRate / _fftSize;

            // Bin 0 (DC) is skipped, so a constant offset does not pull the centroid toward 0 Hz.
            for (int i = 1; i < fftMagnitudes.Length; i++)
            {
                float freq = i * binHz;
                float mag = fftMagnitudes[i];
                weightedSum += freq * mag;
                magnitudeSum += mag;
            }

            // If every bin from 1 up is zero, the result is 0 Hz instead of a division by zero.
            return magnitudeSum > 0 ? weightedSum / magnitudeSum : 0f;
        }

        /// <summary>
        /// Computes spectral centroid across all frames.
        /// </summary>
        public float[] ComputeSpectralCentroidSeries(float[][] fftFrames)
        {
            return fftFrames.Select(ComputeSpectralCentroid).ToArray();
        }

        // ── Energy Bands ───────────────────────────────────────────────────
        public static readonly (string Name, float FreqLow, float FreqHigh, string Color)[] StandardBands = new[]
        {
            ("Sub",     20f,    80f,   "#FF4444"),
            ("Low",     80f,    300f,  "#FF8844"),
            ("Low-Mid", 300f,   1000f, "#FFCC44"),
            ("Mid",     1000f,  4000f, "#44CC44"),
            ("High-Mid",4000f,  8000f, "#4488FF"),
            ("High",    8000f,  20000f,"#AA44FF"),
        };

        /// <summary>
        /// Computes energy in frequency bands for a single FFT frame.
        /// </summary>
        public float[] ComputeEnergyBands(float[] fftMagnitudes)
        {
            var bands = new float[StandardBands.Length];
            float binHz = (float)_sampleRate / _fftSize;

            for (int b = 0; b < StandardBands.Length; b++)
            {
                // Band edges are truncated to whole bins. For example, Sub at 20–80 Hz covers bins
                // 1..6. If the spectrum ends below a band's start, count stays 0 and that band
                // reads 0.
                int binLow = Math.Max(1, (int)(StandardBands[b].FreqLow / binHz));
                int binHigh = Math.Min(fftMagnitudes.Length - 1, (int)(StandardBands[b].FreqHigh / binHz));

                float sumSq = 0;
                int count = 0;
                for (int i = binLow; i <= binHigh; i++)
                {
                    sumSq += fftMagnitudes[i] * fftMagnitudes[i];
                    count++;
                }
                // This is the RMS magnitude per bin, not a sum, so wide bands are not favoured
                // just for holding more bins.
                bands[b] = count > 0 ? MathF.Sqrt(sumSq / count) : 0f;
            }
            return bands;
        }

        /// <summary>
        /// Computes energy bands across all frames.
        /// </summary>
        public float[][] ComputeEnergyBandSeries(float[][] fftFrames)
        {
            return fftFrames.Select(ComputeEnergyBands).ToArray();
        }

        // ── Onset Detection ────────────────────────────────────────────────
        /// <summary>
        /// Detects onsets using spectral flux (positive half-wave rectification).
        /// Returns a list of frame indices where onsets occur.
        /// </summary>
        public List<OnsetMarker> DetectOnsets(float[][] fftFrames, float sensitivity = 3f)
        {
            var onsets = new List<OnsetMarker>();
            // Flux needs a previous frame, so one frame or none gives no onsets.
            if (fftFrames.Length < 2) return onsets;

            // Compute spectral flux (positive half-wave rectification of magnitude change)
            float[] flux = new float[fftFrames.Length];
            for (int i = 1; i < fftFrames.Length; i++)
            {
                float sum = 0;
                for (int j = 0; j < fftFrames[i].Length; j++)
                {
                    // Each frame is indexed by the current frame's length. The previous frame must
                    // have at least as many bins, or this throws.
                    float diff = fftFrames[i][j] - fftFrames[i - 1][j];
                    if (diff > 0) sum += diff;
                }
                // flux[0] stays 0, which gives the first frame no onset of its own.
                flux[i] = sum;
            }

            // Normalize flux
            float maxFlux = 0;
            for (int i = 0; i < flux.Length; i++)
                if (flux[i] > maxFlux) maxFlux = flux[i];
            // Static or near-silent input yields no onsets. This also keeps the later division by
            // maxFlux away from zero.
            if (maxFlux < 0.0001f) return onsets;

            // Adaptive threshold + peak picking
            int medianWindow = 30; // frames
            // Starting far below 0 lets an onset fire as early as frame 1.
            int lastOnset = -999;
            int minDistance = 15;

            for (int i = 1; i < flux.Length; i++)
            {
                // Local mean threshold
                int lo = Math.Max(0, i - medianWindow);
                // The window spans up to 61 frames (±30) and shrinks at both ends of the series.
                int hi = Math.Min(flux.Length - 1, i + medianWindow);
                float localMean = 0;
                for (int k = lo; k <= hi; k++) localMean += flux[k];
                localMean /= (hi - lo + 1);

                float threshold = localMean * sensitivity;

                // An onset needs three things: flux above sensitivity × local mean, flux still
                // rising from the previous frame, and at least 15 frames since the last onset.
                // Raising sensitivity yields fewer onsets.
                if (flux[i] > threshold && flux[i] > flux[i - 1] && (i - lastOnset) >= minDistance)
                {
                    // Strength is relative to the largest flux in this call, so values compare
                    // only within one series.
                    float strength = flux[i] / maxFlux;
                    onsets.Add(new OnsetMarker
                    {
                        FrameIndex = i,
                        Strength = Math.Clamp(strength, 0f, 1f),
                        SpectralFlux = flux[i]
                    });
                    lastOnset = i;
                }
            }

            return onsets;
        }

        // ── Peak Frequency ─────────────────────────────────────────────────
        /// <summary>
        /// Finds the frequency of the loudest spectral bin with parabolic interpolation.
        /// </summary>
        public float ComputePeakFrequency(float[] fftMagnitudes)
        {
            float binHz = (float)_sampleRate / _fftSize;
            // An all-zero spectrum keeps peakBin at 1. The interpolation denominator is then 0, so
            // the result is one bin width (≈11.72 Hz by default).
            int peakBin = 1;
            float peakMag = 0;

            for (int i = 1; i < fftMagnitudes.Length; i++)
            {
                // Strict comparison keeps the lowest bin among equal peaks.
                if (fftMagnitudes[i] > peakMag)
                {
                    peakMag = fftMagnitudes[i];
                    peakBin = i;
                }
            }

            // Parabolic interpolation for sub-bin accuracy
            if (peakBin > 0 && peakBin < fftMagnitudes.Length - 1)
            {
                float alpha = fftMagnitudes[peakBin - 1];
                float beta = fftMagnitudes[peakBin];
                float gamma = fftMagnitudes[peakBin + 1];
                float denominator = alpha - 2f * beta + gamma;
                if (denominator != 0f)
                {
                    // Worked example: neighbours 1, 3, 2 give denominator −3 and p ≈ 0.17,
                    // shifting the peak toward the louder side. Bin 0 serves as the left neighbour
                    // when the peak is at bin 1.
                    float p = 0.5f * (alpha - gamma) / denominator;
                    return (peakBin + p) * binHz;
                }
            }

            return peakBin * binHz;
        }

        /// <summary>
        /// Computes peak frequency across all frames.
        /// </summary>
        public float[] ComputePeakFrequencySeries(float[][] fftFrames)
        {
            return fftFrames.Select(ComputePeakFrequency).ToArray();
        }

        // ── Crest Factor ───────────────────────────────────────────────────
        /// <summary>
        /// Computes crest factor (peak / RMS) for a sample window.
        /// </summary>
        public float ComputeCrestFactor(float[] samples, int startSample, int windowSize)
        {
            float peak = 0, sumSq = 0;
            // The window is clipped at the end of the sample array.
            int end = Math.Min(startSample + windowSize, samples.Length);

            for (int i = startSample; i < end; i++)
            {
                float abs = MathF.Abs(samples[i]);
                if (abs > peak) peak = abs;
                sumSq += samples[i] * samples[i];
            }

            int count = end - startSample;
            float rms = MathF.Sqrt(sumSq / count);
            // A window that is near-silent, or empty (0/0 gives NaN), returns 1, the ratio of a
            // constant signal.
            return rms > 0.0001f ? peak / rms : 1f;
        }

        /// <summary>
        /// Computes crest factor across the waveform at hop intervals.
        /// </summary>
        public float[] ComputeCrestFactorSeries(float[] samples, int hopSize = 1024)
        {
            // Windows are hopSize × 2 long and start every hopSize, so they overlap by 50%. For
            // 10240 samples at hop 1024, that gives 9 windows, the last ending exactly at sample
            // 10240. Integer division truncates toward zero, so input shorter than two hops gives
            // 0 windows. An empty array also gives 0 windows.
            int numWindows = Math.Max(0, (samples.Length - hopSize) / hopSize);
            float[] result = new float[numWindows];
            for (int w = 0; w < numWindows; w++)
            {
                result[w] = ComputeCrestFactor(samples, w * hopSize, hopSize * 2);
            }
            return result;
        }

        // ── Zero-Crossing Rate ─────────────────────────────────────────────
        public float ComputeZeroCrossingRate(float[] samples, int startSample, int windowSize)
        {
            int crossings = 0;
            int end = Math.Min(startSample + windowSize, samples.Length);
            for (int i = startSample + 1; i < end; i++)
            {
                // A sample of exactly 0 counts as positive, so touching zero from below is one
                // crossing.
                if ((samples[i] >= 0f && samples[i - 1] < 0f) ||
                    (samples[i] < 0f && samples[i - 1] >= 0f))
                {
                    crossings++;
                }
            }
            // Convert to Hz: crossings per second
            return (float)crossings / windowSize * _sampleRate;
        }

        public float[] ComputeZeroCrossingRateSeries(float[] samples, int hopSize = 1024)
        {
            // These windows do not overlap. Any tail shorter than one hop after the last full
            // window is not measured.
            int numWindows = samples.Length / hopSize;
            float[] result = new float[numWindows];
            for (int w = 0; w < numWindows; w++)
            {
                result[w] = ComputeZeroCrossingRate(samples, w * hopSize, hopSize);
            }
            return result;
        }

        // ── Approximate Loudness ──────────────────────────────────────────
        /// <summary>
        /// Approximate perceptual loudness using A-weighted power in LUFS-like units.
        /// Not a full BS.1770 implementation — uses simplified A-weighting.
        /// </summary>
        public float ComputeApproxLoudness(float[] fftMagnitudes)
        {
            float binHz = (float)_sampleRate / _fftSize;
            float sumPower = 0;

            for (int i = 1; i < fftMagnitudes.Length; i++)
            {
                float freq = i * binHz;
                float mag = fftMagnitudes[i];

                // Simplified A-weighting approximation
                float aWeight = 1.0f;
                // 1.58 in amplitude is about +4 dB, and 0.01 is −40 dB.
                if (freq > 1500f) aWeight = 1.58f; // +4dB boost region
                else if (freq < 60f) aWeight = 0.01f; // heavy rolloff

                // The weight is squared together with the magnitude, so it acts on power.
                sumPower += mag * aWeight * (mag * aWeight);
            }

            // Power is averaged over all bins, including the skipped DC bin, then offset by −0.691
            // dB. For example, unit magnitudes at weight 1 give about −0.69. Silence is floored at
            // −120.
            return sumPower > 0
                ? -0.691f + 10f * MathF.Log10(sumPower / fftMagnitudes.Length)
                : -120f;
        }

        public float[] ComputeApproxLoudnessSeries(float[][] fftFrames)
        {
            return fftFrames.Select(ComputeApproxLoudness).ToArray();
        }

        // ── Spectral Flatness ──────────────────────────────────────────────
        /// <summary>
        /// Wiener entropy: geometric mean / arithmetic mean of spectrum.
        /// 0 = tonal, 1 = noise-like.
        /// </summary>
        public float ComputeSpectralFlatness(float[] fftMagnitudes)
        {
            double geoMeanLog = 0;
            float arithMean = 0;
            int count = 0;

            for (int i = 1; i < fftMagnitudes.Length; i++)
            {
                // Bins at or below 1e-10 are floored at 1e-10 so Log never sees 0. A spectrum with
                // a single non-zero bin therefore returns close to 0, as a tonal signal should.
                geoMeanLog += Math.Log(Math.Max(fftMagnitudes[i], 1e-10f));
                arithMean += fftMagnitudes[i];
                count++;
            }

            if (count == 0 || arithMean == 0) return 0f;

            double geoMean = Math.Exp(geoMeanLog / count);
            double arith = arithMean / count;
            return (float)(geoMean / arith);
        }

        public float[] ComputeSpectralFlatnessSeries(float[][] fftFrames)
        {
            return fftFrames.Select(ComputeSpectralFlatness).ToArray();
        }

        // ── Spectral Rolloff ───────────────────────────────────────────────
        /// <summary>
        /// Frequency below which `percentage` (default 85%) of spectral energy lies.
        /// </summary>
        public float ComputeSpectralRolloff(float[] fftMagnitudes, float percentage = 0.85f)
        {
            float binHz = (float)_sampleRate / _fftSize;
            float totalEnergy = 0;

            for (int i = 1; i < fftMagnitudes.Length; i++)
                totalEnergy += fftMagnitudes[i] * fftMagnitudes[i];

            // Worked example: energy split evenly between bins 10 and 100 reaches 85% only at bin
            // 100, giving ≈1171.9 Hz.
            float threshold = totalEnergy * percentage;
            float cumEnergy = 0;

            for (int i = 1; i < fftMagnitudes.Length; i++)
            {
                cumEnergy += fftMagnitudes[i] * fftMagnitudes[i];
                // With an all-zero spectrum the threshold is 0 and bin 1 already satisfies it, so
                // silence returns one bin width.
                if (cumEnergy >= threshold)
                    return i * binHz;
            }

            // Reached when the spectrum has fewer than two bins, or when float rounding keeps the
            // sum just under the threshold.
            return _sampleRate / 2f;
        }

        public float[] ComputeSpectralRolloffSeries(float[][] fftFrames)
        {
            return fftFrames.Select(f => ComputeSpectralRolloff(f, 0.85f)).ToArray();
        }
    }

    /// <summary>
    /// An onset detection result with frame location and strength.
    /// </summary>
    public class OnsetMarker
    {
        /// <summary>
        /// FrameIndex indexes the fftFrames passed to DetectOnsets. SpectralFlux is the raw,
        /// unnormalised value.
        /// </summary>
        public int FrameIndex { get; set; }
        public float Strength { get; set; } // 0-1 normalized
        public float SpectralFlux { get; set; }
    }
}
