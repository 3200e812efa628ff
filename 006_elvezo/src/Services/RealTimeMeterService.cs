/*
 * Polls the shared SoundPlayer about thirty times a second while audio plays and at least one
 * meter view is active. Each poll becomes FFT data, energy bands, an approximate loudness figure,
 * and per-channel peak, smoothed RMS and VU values, after which MeterDataUpdated fires so views
 * can read the Current properties. The three Set...Active methods and OnPlaybackStateChanged all
 * go through UpdateTimerState, the only place the timer starts. Whenever polling stops, by that
 * method or by a tick that finds playback over, every reading resets to rest and one last update
 * is raised.
 */
using Avalonia.Threading;
using System;
using System.Runtime.InteropServices;
using System.Reactive.Disposables;

namespace elvezo.Services
{
    public class RealTimeMeterService
    {
        private bool _waveformOverlayActive;
        private bool _meterPanelActive;
        private bool _detailsFFTActive;
        private readonly DispatcherTimer _timer;
        private readonly MeteringEngine _engine;

        private float _rmsSquaredL;
        private float _rmsSquaredR;
        /// <summary>
        /// One-pole smoothing factors applied per tick: RMS tracks the squared peak, and VU rises
        /// with the attack factor and falls with the smaller release factor, so it climbs faster
        /// than it decays.
        /// </summary>
        private const float RmsCoeff = 0.15f;
        private const float VuAttackCoeff = 0.15f;
        private const float VuReleaseCoeff = 0.06f;

        public event Action? MeterDataUpdated;

        public static RealTimeMeterService Instance { get; } =
            new RealTimeMeterService();

        /// <summary>
        /// The FFT array keeps its identity, since ticks copy into it and ZeroAll clears it in
        /// place, while CurrentBandLevels is replaced by a new array each time.
        /// </summary>
        public float[] CurrentFFT { get; private set; } = new float[2048];
        public float[] CurrentBandLevels { get; private set; } = new float[6];
        public float CurrentApproxLUFS { get; private set; } = -120;

        public float CurrentPeakL { get; private set; }
        public float CurrentPeakR { get; private set; }
        public float CurrentRmsL { get; private set; }
        public float CurrentRmsR { get; private set; }
        public float CurrentVuL { get; private set; }
        public float CurrentVuR { get; private set; }

        private readonly float[] _fftBuffer = new float[2048];

        private RealTimeMeterService()
        {
            _engine = new MeteringEngine(48000, 4096);
            // 33 ms gives roughly 30 ticks per second; a DispatcherTimer ticks on the UI
            // dispatcher, so the Current values are written on the UI thread.
            _timer = new DispatcherTimer(DispatcherPriority.Render)
            {
                Interval = TimeSpan.FromMilliseconds(33)
            };
            _timer.Tick += OnTimerTick;
        }

        public void SetWaveformOverlayActive(bool active)
        {
            _waveformOverlayActive = active;
            UpdateTimerState();
        }

        public void SetMeterPanelActive(bool active)
        {
            _meterPanelActive = active;
            UpdateTimerState();
        }

        public void SetDetailsFFTActive(bool active)
        {
            _detailsFFTActive = active;
            UpdateTimerState();
        }

        public void OnPlaybackStateChanged()
        {
            UpdateTimerState();
        }

        /// <summary>
        /// Polling is wanted only when some view is active and the player exists and is playing;
        /// each branch acts only on a change, so repeated calls with the same outcome do nothing.
        /// </summary>
        private void UpdateTimerState()
        {
            bool shouldBeRunning =
                (_waveformOverlayActive || _meterPanelActive || _detailsFFTActive) &&
                SoundPlayer.Instance != null &&
                SoundPlayer.Instance.IsPlaying();

            if (shouldBeRunning && !_timer.IsEnabled)
            {
                _timer.Start();
            }
            else if (!shouldBeRunning && _timer.IsEnabled)
            {
                _timer.Stop();
                ZeroAll();
                MeterDataUpdated?.Invoke();
            }
        }

        private void OnTimerTick(object? sender, EventArgs e)
        {
            var sp = SoundPlayer.Instance;
            // Playback can end between calls to UpdateTimerState, so each tick checks again and
            // shuts itself down with the same reset.
            if (sp == null || !sp.IsPlaying())
            {
                _timer.Stop();
                ZeroAll();
                MeterDataUpdated?.Invoke();
                return;
            }
            // When the player returns no FFT data, the previous spectrum, bands and loudness stay
            // in place while levels still update.
            if (sp.GetFFTData(_fftBuffer) > 0)
            {
                Array.Copy(_fftBuffer, CurrentFFT, _fftBuffer.Length);
                CurrentBandLevels = _engine.ComputeEnergyBands(_fftBuffer);
                CurrentApproxLUFS = _engine.ComputeApproxLoudness(_fftBuffer);
            }
            ReadLevels(sp);
            ApplyVuBallistics();
            MeterDataUpdated?.Invoke();
        }

        private void ReadLevels(SoundPlayer sp)
        {
            try
            {
                // Sixteen floats are requested over a 0.12 s window, but only the first two are
                // used, as left and right.
                const int req = 16;
                const float timeSec = 0.12f;
                float[] levels = new float[req];
                int size = System.Runtime.InteropServices.Marshal.SizeOf(typeof(float)) * req;
                IntPtr ptr = System.Runtime.InteropServices.Marshal.AllocHGlobal(size);

                // On failure the native buffer is freed and all level values keep their last
                // readings.
                if (!bassmix.BASS_Mixer_ChannelGetLevelEx(sp.MixerVST, ptr, timeSec, 0))
                {
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(ptr);
                    return;
                }

                System.Runtime.InteropServices.Marshal.Copy(ptr, levels, 0, req);
                System.Runtime.InteropServices.Marshal.FreeHGlobal(ptr);

                if (levels != null && levels.Length >= 2)
                {
                    CurrentPeakL = levels[0];
                    CurrentPeakR = levels[1];

                    // Exponential average of the squared peak: from rest with a steady peak of
                    // 1.0, the squared value becomes 0.15, so RMS reads about 0.387, then 0.2775
                    // and about 0.527 on the next tick.
                    _rmsSquaredL += RmsCoeff * (CurrentPeakL * CurrentPeakL - _rmsSquaredL);
                    _rmsSquaredR += RmsCoeff * (CurrentPeakR * CurrentPeakR - _rmsSquaredR);

                    CurrentRmsL = MathF.Sqrt(_rmsSquaredL);
                    CurrentRmsR = MathF.Sqrt(_rmsSquaredR);
                }
            }
            catch { }
        }

        private void ApplyVuBallistics()
        {
            CurrentVuL = SmoothVu(CurrentVuL, CurrentRmsL);
            CurrentVuR = SmoothVu(CurrentVuR, CurrentRmsR);
        }

        /// <summary>
        /// Chooses the attack factor when the target is above the current value; from 0 towards 0.5
        /// it moves to 0.075, while from 0.5 towards 0 it moves to 0.47.
        /// </summary>
        private static float SmoothVu(float current, float target)
        {
            float coeff = target > current ? VuAttackCoeff : VuReleaseCoeff;
            return current + coeff * (target - current);
        }

        /// <summary>
        /// Public reset that also notifies listeners; it does not stop the timer, so the next tick
        /// during playback fills the values again.
        /// </summary>
        public void ZeroAllMeters()
        {
            ZeroAll();
            MeterDataUpdated?.Invoke();
        }

        private void ZeroAll()
        {
            // -120 is the loudness value used when nothing is measured; the running RMS sums are
            // cleared too, so the next measurement starts from rest.
            Array.Clear(CurrentFFT);
            CurrentBandLevels = new float[6];
            CurrentApproxLUFS = -120;
            CurrentPeakL = CurrentPeakR = 0;
            CurrentRmsL = CurrentRmsR = 0;
            _rmsSquaredL = _rmsSquaredR = 0;
            CurrentVuL = CurrentVuR = 0;
        }
    }
}
