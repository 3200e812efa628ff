using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using elvezo.Services;

namespace elvezo.Controls
{
    /// <summary>
    /// Renders 64-band log-scaled FFT spectrum for the Details tab.
    /// Subscribes to <see cref="RealTimeMeterService.MeterDataUpdated"/> and invalidates
    /// on every tick once <see cref="RealTimeMeterService.SetDetailsFFTActive"/> is on.
    /// Registers only while attached to the visual tree and enabled, with a single subscription.
    /// </summary>
    public class DetailsFFTCanvas : Control
    {
        private bool _enabled = true;
        private bool _attached;
        private bool _registered;
        private readonly SolidColorBrush _barBrush = new();

        /// <summary>
        /// Optional user toggle. When false, the canvas deregisters from
        /// the meter service regardless of attach state.
        /// </summary>
        public void SetEnabled(bool enabled)
        {
            // Disabling stops further updates. The invalidation redraws at once, and Render
            // returns early while unregistered.
            _enabled = enabled;
            UpdateRegistration();
            InvalidateVisual();
        }

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            _attached = true;
            UpdateRegistration();
        }

        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            // Clearing the flag before the base call unregisters from the meter service while the
            // control is still in the tree.
            _attached = false;
            UpdateRegistration();
            base.OnDetachedFromVisualTree(e);
        }

        private void UpdateRegistration()
        {
            var shouldBeOn = _attached && _enabled;
            // The _registered flag guards against adding a second handler when attach and enable
            // change in any order.
            if (shouldBeOn && !_registered)
            {
                _registered = true;
                RealTimeMeterService.Instance.SetDetailsFFTActive(true);
                RealTimeMeterService.Instance.MeterDataUpdated += OnMeterDataUpdated;
            }
            else if (!shouldBeOn && _registered)
            {
                _registered = false;
                RealTimeMeterService.Instance.MeterDataUpdated -= OnMeterDataUpdated;
                RealTimeMeterService.Instance.SetDetailsFFTActive(false);
            }
        }

        private void OnMeterDataUpdated()
        {
            // Posts the invalidation to the UI thread, whichever thread raises the meter event.
            Dispatcher.UIThread.InvokeAsync(InvalidateVisual);
        }

        public override void Render(DrawingContext dc)
        {
            base.Render(dc);

            double w = Bounds.Width;
            double h = Bounds.Height;
            if (w <= 0 || h <= 0) return;

            // Only render FFT data while registered with the meter service.
            if (!_registered) return;

            var fft = RealTimeMeterService.Instance.CurrentFFT;
            if (fft == null || fft.Length == 0) return;

            double barWidth = w / 64.0;
            double gap = Math.Max(1.0, barWidth * 0.12);
            double fill = barWidth - gap;
            if (fill < 1.0) fill = 1.0;

            int fftSize = fft.Length;
            double logMin = Math.Log10(20.0);
            double logMax = Math.Log10(20000.0);
            // Hz per FFT bin
            const double binHz = 11.71875;

            _barBrush.Color = Color.FromArgb(170, 97, 107, 122);

            for (int i = 0; i < 64; i++)
            {
                // Log-frequency range for this band (20 Hz..20 kHz across 64 bands).
                double logFrom = logMin + (logMax - logMin) * i / 64.0;
                double logTo = logMin + (logMax - logMin) * (i + 1) / 64.0;

                // Bin 0 is always skipped. The lowest bands are narrower than one bin, so several
                // of them read the same single bin.
                int binFrom = Math.Max(1, (int)(Math.Pow(10.0, logFrom) / binHz));
                int binTo = Math.Min(fftSize - 1, (int)(Math.Pow(10.0, logTo) / binHz));
                if (binTo < binFrom) binTo = binFrom;

                // Mean magnitude across the band's bin range.
                float peak = 0f;
                int count = 0;
                for (int k = binFrom; k <= binTo; k++)
                {
                    peak += fft[k];
                    count++;
                }
                var meanMag = count > 0 ? peak / count : 0f;
                // Empty bands map to -90 dB. The range -90..0 dB maps linearly to bar height, so a
                // mean of 0.001 (-60 dB) fills one third.
                var amp = meanMag > 0f ? 20f * MathF.Log10(meanMag) : -90f;
                var heightRatio = Math.Clamp((amp + 90f) / 90f, 0f, 1f);
                var barH = heightRatio * h;

                var x = i * barWidth + gap / 2.0;
                dc.DrawRectangle(_barBrush, null, new Rect(x, h - barH, fill, barH));
            }
        }
    }
}
