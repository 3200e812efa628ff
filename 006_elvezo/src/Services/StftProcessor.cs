using System;
using System.Numerics;

namespace elvezo.Services;

/// <summary>
/// Short-Time Fourier Transform processor for RX-style spectral editing.
/// Handles FFT/IFFT with proper windowing and overlap-add reconstruction.
/// </summary>
public class StftProcessor
{
    /// <summary>
    /// All sizes are in samples; FftSize must be a power of two, because Fft only handles radix-2
    /// lengths.
    /// </summary>
    private readonly int _fftSize;
    private readonly int _hopSize;
    private readonly float[] _window;
    private readonly int _sampleRate;
    /// <summary>
    /// ComputeFrame writes into this one buffer, so calls on one instance must not overlap.
    /// </summary>
    private readonly Complex[] _fftBuffer;
    private readonly float[] _windowedFrame;

    public int FftSize => _fftSize;
    public int HopSize => _hopSize;
    public int SampleRate => _sampleRate;
    /// <summary>
    /// A real input has a conjugate-symmetric spectrum, so only bins 0..N/2 inclusive are kept. For
    /// example, 4096 gives 2049 bins.
    /// </summary>
    public int FrequencyBins => _fftSize / 2 + 1;

    /// <summary>
    /// Creates an STFT processor.
    /// Common FFT sizes: 4096 (good balance), 8192 (high frequency resolution), 1024 (fast)
    /// Hop size should be 25-75% of FFT size for good overlap.
    /// </summary>
    public StftProcessor(int fftSize = 4096, int hopSize = 1024, int sampleRate = 48000)
    {
        _fftSize = fftSize;
        _hopSize = hopSize;
        _sampleRate = sampleRate;
        _window = GenerateHannWindow(fftSize);
        _fftBuffer = new Complex[fftSize];
        _windowedFrame = new float[fftSize];
    }

    /// <summary>
    /// Performs forward STFT on audio samples.
    /// Returns magnitude and phase for each frame.
    /// </summary>
    public StftResult ComputeStft(float[] samples)
    {
        // Only whole frames are counted, so trailing samples past the last full frame are not
        // analysed. For example, 48000 samples with 4096/1024 give 42 + 1 = 43 frames.
        int numFrames = (samples.Length - _fftSize) / _hopSize + 1;
        // Input shorter than one frame can make the count zero or negative; it still gets a single
        // zero-padded frame.
        if (numFrames <= 0) numFrames = 1;

        float[][] magnitude = new float[numFrames][];
        float[][] phase = new float[numFrames][];

        for (int frame = 0; frame < numFrames; frame++)
        {
            int offset = frame * _hopSize;
            ComputeFrame(samples, offset, out magnitude[frame], out phase[frame]);
        }

        return new StftResult
        {
            Magnitude = magnitude,
            Phase = phase,
            NumFrames = numFrames,
            NumBins = FrequencyBins,
            FftSize = _fftSize,
            HopSize = _hopSize,
            SampleRate = _sampleRate
        };
    }

    /// <summary>
    /// Computes a single STFT frame (magnitude and phase) without modifying any buffer state.
    /// Use this for computing original spectrogram without affecting modified spectrogram.
    /// </summary>
    public void ComputeFrame(float[] samples, int offset, out float[] magnitude, out float[] phase)
    {
        int numBins = FrequencyBins;
        magnitude = new float[numBins];
        phase = new float[numBins];

        for (int i = 0; i < _fftSize; i++)
        {
            int sampleIndex = offset + i;
            // Indices outside the input read as silence, which zero-pads short or trailing frames.
            float sample = sampleIndex >= 0 && sampleIndex < samples.Length ? samples[sampleIndex] : 0f;
            _fftBuffer[i] = new Complex(sample * _window[i], 0);
        }

        Fft(_fftBuffer, false);

        for (int i = 0; i < numBins; i++)
        {
            magnitude[i] = (float)_fftBuffer[i].Magnitude;
            phase[i] = (float)_fftBuffer[i].Phase;
        }
    }

    /// <summary>
    /// Converts magnitude to dB scale.
    /// </summary>
    public static float[] MagnitudeToDb(float[] magnitude, float floor = -120f)
    {
        float[] db = new float[magnitude.Length];
        for (int i = 0; i < magnitude.Length; i++)
        {
            // A magnitude of 1 gives 0 dB and 0.001 gives -60 dB. Zero is sent straight to the
            // floor, since Log10(0) is -infinity.
            db[i] = magnitude[i] > 0
                ? MathF.Max(20f * MathF.Log10(magnitude[i]), floor)
                : floor;
        }
        return db;
    }

    /// <summary>
    /// Performs inverse STFT to reconstruct audio from STFT result.
    /// Uses overlap-add with window normalization.
    /// </summary>
    public float[] InverseStft(StftResult stft)
    {
        // For example, 43 frames of 4096/1024 give 42 * 1024 + 4096 = 47104 samples. This can be
        // shorter than the analysed input.
        int outputLength = (stft.NumFrames - 1) * _hopSize + _fftSize;
        float[] output = new float[outputLength];
        float[] windowSum = new float[outputLength];

        Complex[] complexBuffer = new Complex[_fftSize];

        for (int frame = 0; frame < stft.NumFrames; frame++)
        {
            // Reconstruct complex spectrum
            for (int i = 0; i < stft.NumBins; i++)
            {
                double re = stft.Magnitude[frame][i];
                // The Phase array holds angles in radians, so each bin is rebuilt as a polar
                // value.
                double im = stft.Phase[frame][i];
                complexBuffer[i] = Complex.FromPolarCoordinates(re, im);
            }

            // Mirror for negative frequencies
            for (int i = stft.NumBins; i < _fftSize; i++)
            {
                // Filling bins above N/2 with conjugates makes the inverse real. fftSize - i runs
                // from N/2 - 1 down to 1, so it only reads bins that are already set.
                complexBuffer[i] = Complex.Conjugate(complexBuffer[_fftSize - i]);
            }

            // Inverse FFT
            Fft(complexBuffer, true);

            // Overlap-add with synthesis window
            int offset = frame * _hopSize;
            for (int i = 0; i < _fftSize; i++)
            {
                if (offset + i < outputLength)
                {
                    // The window is applied again on synthesis. Dividing by the summed squared
                    // windows below undoes both windowings.
                    output[offset + i] += (float)complexBuffer[i].Real * _window[i];
                    windowSum[offset + i] += _window[i] * _window[i];
                }
            }
        }

        // Normalize by window overlap
        for (int i = 0; i < outputLength; i++)
        {
            // The Hann ends are zero, so positions no frame weights (such as sample 0) are left
            // undivided rather than divided by almost nothing.
            if (windowSum[i] > 1e-8f)
            {
                output[i] /= windowSum[i];
            }
        }

        return output;
    }

    /// <summary>
    /// Applies spectral suppression to a region of the STFT.
    /// Used for RX-style "attenuate selection" operations.
    /// </summary>
    public static void SuppressRegion(StftResult stft, int startFrame, int endFrame, 
        int startBin, int endBin, float attenuation = -80f, int featherFrames = 4, int featherBins = 2)
    {
        // For example, -80 dB gives a linear gain of 0.0001 and -6 dB gives about 0.5.
        float gainFactor = MathF.Pow(10f, attenuation / 20f); // Convert dB to linear

        for (int frame = startFrame - featherFrames; frame <= endFrame + featherFrames; frame++)
        {
            if (frame < 0 || frame >= stft.NumFrames) continue;

            // Calculate time feathering factor
            float timeFeather = 1f;
            if (frame < startFrame)
            {
                // With featherFrames 4, the frames 1-4 outside the selection get 0.8, 0.6, 0.4 and
                // 0.2. Gain ramps back toward unity, and a feather of 0 leaves the bin unchanged.
                timeFeather = 1f - (float)(startFrame - frame) / (featherFrames + 1);
            }
            else if (frame > endFrame)
            {
                timeFeather = 1f - (float)(frame - endFrame) / (featherFrames + 1);
            }

            for (int bin = startBin - featherBins; bin <= endBin + featherBins; bin++)
            {
                if (bin < 0 || bin >= stft.NumBins) continue;

                // Calculate frequency feathering factor
                float freqFeather = 1f;
                if (bin < startBin)
                {
                    freqFeather = 1f - (float)(startBin - bin) / (featherBins + 1);
                }
                else if (bin > endBin)
                {
                    freqFeather = 1f - (float)(bin - endBin) / (featherBins + 1);
                }

                // Combined feathering
                float feather = timeFeather * freqFeather;
                
                // Interpolate between original and attenuated
                float currentGain = 1f + feather * (gainFactor - 1f);
                
                // Only magnitude is scaled; the original phase is kept for resynthesis.
                stft.Magnitude[frame][bin] *= currentGain;
            }
        }
    }

    /// <summary>
    /// Interpolates magnitude values across a region (spectral repair).
    /// Replaces anomalies with surrounding average.
    /// </summary>
    public static void SpectralRepair(StftResult stft, int startFrame, int endFrame, int startBin, int endBin)
    {
        for (int frame = startFrame; frame <= endFrame; frame++)
        {
            // This runs 0..1 across the selection, and a single-frame selection uses the midpoint
            // 0.5.
            float timeFrac = endFrame > startFrame 
                ? (float)(frame - startFrame) / (endFrame - startFrame) 
                : 0.5f;

            for (int bin = startBin; bin <= endBin; bin++)
            {
                float freqFrac = endBin > startBin 
                    ? (float)(bin - startBin) / (endBin - startBin) 
                    : 0.5f;

                // Get surrounding values
                float tBefore = startFrame > 0 ? stft.Magnitude[startFrame - 1][bin] : 0;
                // Neighbours are read from just outside the selection, so overwriting inside it
                // never feeds back. Neighbours past the spectrogram edge count as zero.
                float tAfter = endFrame < stft.NumFrames - 1 ? stft.Magnitude[endFrame + 1][bin] : 0;
                float fBefore = startBin > 0 ? stft.Magnitude[frame][startBin - 1] : 0;
                float fAfter = endBin < stft.NumBins - 1 ? stft.Magnitude[frame][endBin + 1] : 0;

                // Bilinear interpolation
                float timeInterp = tBefore * (1 - timeFrac) + tAfter * timeFrac;
                float freqInterp = fBefore * (1 - freqFrac) + fAfter * freqFrac;
                // This is the mean of a time ramp and a frequency ramp. For example, with tBefore
                // 2, tAfter 4, timeFrac 0.5, and both frequency neighbours 6, the result is (3 +
                // 6) / 2 = 4.5.
                stft.Magnitude[frame][bin] = (timeInterp + freqInterp) / 2;
            }
        }
    }

    /// <summary>
    /// This is an in-place radix-2 transform, and data.Length must be a power of two. Forward and
    /// inverse use opposite twiddle signs, so a round trip restores the input.
    /// </summary>
    private static void Fft(Complex[] data, bool inverse)
    {
        int n = data.Length;
        
        // Bit-reversal permutation
        int j = 0;
        for (int i = 1; i < n; i++)
        {
            int bit = n >> 1;
            // This advances j to the bit-reversed value of i.
            while ((j & bit) != 0)
            {
                j ^= bit;
                bit >>= 1;
            }
            j ^= bit;
            
            if (i < j)
            {
                (data[i], data[j]) = (data[j], data[i]);
            }
        }

        // Cooley-Tukey FFT
        for (int size = 2; size <= n; size <<= 1)
        {
            double angle = 2 * Math.PI / size * (inverse ? -1 : 1);
            Complex wn = Complex.FromPolarCoordinates(1, angle);

            for (int i = 0; i < n; i += size)
            {
                Complex w = Complex.One;
                for (int k = 0; k < size / 2; k++)
                {
                    Complex t = data[i + k];
                    Complex u = data[i + k + size / 2] * w;
                    data[i + k] = t + u;
                    data[i + k + size / 2] = t - u;
                    w *= wn;
                }
            }
        }

        // Scale for inverse
        if (inverse)
        {
            for (int i = 0; i < n; i++)
            {
                // Dividing by n makes inverse(forward(x)) equal x.
                data[i] /= n;
            }
        }
    }

    private static float[] GenerateHannWindow(int size)
    {
        float[] window = new float[size];
        for (int n = 0; n < size; n++)
        {
            // This is the symmetric form (size - 1), so window[0] and window[size - 1] are both
            // zero.
            window[n] = 0.5f * (1f - MathF.Cos(2 * MathF.PI * n / (size - 1)));
        }
        return window;
    }

    /// <summary>
    /// Converts frequency (Hz) to bin index.
    /// </summary>
    public int FrequencyToBin(float hz)
    {
        // The result truncates. For example, 1000 Hz at 4096/48000 gives 85.33, which becomes bin
        // 85.
        return (int)(hz * _fftSize / _sampleRate);
    }

    /// <summary>
    /// Converts bin index to frequency (Hz).
    /// </summary>
    public float BinToFrequency(int bin)
    {
        return bin * (float)_sampleRate / _fftSize;
    }

    /// <summary>
    /// Converts time (seconds) to frame index.
    /// </summary>
    public int TimeToFrame(double seconds)
    {
        // The result truncates to the frame whose hop starts at or before the time. For example,
        // 1.0 s at 48000/1024 gives 46.875, which becomes 46.
        return (int)(seconds * _sampleRate / _hopSize);
    }

    /// <summary>
    /// Converts frame index to time (seconds).
    /// </summary>
    public double FrameToTime(int frame)
    {
        // This returns the start time of the frame, not its centre.
        return (double)frame * _hopSize / _sampleRate;
    }
}

/// <summary>
/// Result of STFT computation containing magnitude and phase data.
/// </summary>
public class StftResult
{
    public float[][] Magnitude { get; set; } = null!;
    public float[][] Phase { get; set; } = null!;
    public int NumFrames { get; set; }
    public int NumBins { get; set; }
    public int FftSize { get; set; }
    public int HopSize { get; set; }
    public int SampleRate { get; set; }
}
