using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using elvezo.Models;
using elvezo.Services;
using elvezo.Theme.Styling;
using elvezo.ViewModels.Tools;
using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace elvezo.Controls
{
    /// <summary>
    /// Universal real-time meter panel — supports mono, stereo, and multi-channel sources.
    /// Subscribes to RealTimeMeterService.MeterDataUpdated for reactive forced repaint
    /// (not tied to the render loop — refreshes as fast as audio data arrives).
    /// </summary>
    public class MeterPanelCanvas : Control
    {
        /// <summary>
        /// One slot per spectrum bar; DrawFFTSpectrum always draws 64 bars, so these lengths must
        /// stay 64.
        /// </summary>
        private readonly float[] _smoothedBars = new float[64];
        private readonly float[] _peakHold = new float[64];
        private readonly int[] _peakHoldTimer = new int[64];
        /// <summary>
        /// Ring buffers of RadarSamples (360) entries, one per degree; _radarHead is the next write
        /// position.
        /// </summary>
        private readonly float[] _radarHistory = Enumerable.Repeat(float.NegativeInfinity, 360).ToArray();
        private readonly float[] _radarPeak = new float[360];

        /// <summary>
        /// Per-instance flag tracking whether this control is currently subscribed
        /// to MeterDataUpdated. Prevents double subscription.
        /// </summary>
        private bool _subscribed;

        // ── Cached rendering resources (rebuilt each frame for live theme updates) ──
        private IBrush _cachedSectionBg;
        private IBrush _cachedTrackBg;
        private Color _cachedMeterColor;
        private SolidColorBrush _cachedBarBrush;
        private SolidColorBrush _cachedPeakBrush;
        private Pen _cachedPeakPen;

        // ── VU dial frozen resources (theme-independent) ─────────────────
        private Pen _vuNeedlePen;
        private SolidColorBrush _vuFaceBrush;
        private Pen _vuArcPen;
        private Pen _vuRedArcPen;
        private Pen _vuTickPen;
        private Pen _vuRedTickPen;
        private SolidColorBrush _vuTickBrush;
        private SolidColorBrush _vuRedTickBrush;
        private Pen _vuFramePen;
        private SolidColorBrush _vuPivotBrush;
        private FormattedText[] _vuScaleLabelTexts;
        private FormattedText[] _vuScaleLabelTextsRed;
        private FormattedText _vuLabelL;
        private FormattedText _vuLabelR;
        private FormattedText _vuLabelVU;

        // ── Radar outline pen (created on first use) ─────────────────────
        private Pen _radarOutlinePen;


        // Theme accent colors (fixed outside of theme color scheme)
        private static readonly Color HotZone = Color.FromRgb(0xE8, 0xA0, 0x70);      // warm coral
        private static readonly Color LabelColor = Color.FromArgb(0xB3, 0xC8, 0xC8, 0xD2);
        private static readonly Color ValueColor = Color.FromArgb(0xDB, 0xE6, 0xE6, 0xF0);
        private static readonly Color GridLineColor = Color.FromArgb(0x1F, 0xC8, 0xC8, 0xC8);

        // Frozen brushes and pens (theme-independent)
        private static readonly IBrush LabelBrush = new SolidColorBrush(LabelColor).ToImmutable();
        private static readonly IBrush ValueBrush = new SolidColorBrush(ValueColor).ToImmutable();
        private static readonly IPen GridPen = new Pen(new SolidColorBrush(GridLineColor).ToImmutable(), 1);

        // Frozen fonts
        private static readonly Typeface LabelTypeface = new("Segoe UI", FontStyle.Normal, FontWeight.Normal);
        private static readonly Typeface ValueTypeface = new("Segoe UI", FontStyle.Normal, FontWeight.SemiBold);

        // ── VU dial constants ───────────────────────────────────────────
        /// <summary>
        /// dBu → arc fraction control points. 0 dB lands at the 63% mark.
        /// The arc is NOT linear in dB — the lower portion (-20 to 0 dB) is compressed into
        /// 0–0.63 of the sweep, while 0–+3 dB occupies the remaining 0.63–1.0 range.
        /// </summary>
        private static readonly (float dbuLevel, float fraction)[] VuScaleMap = new[]
        {
            (-20f, 0f),        // -20 dB  → start of sweep
            (-10f, 0.15f),     // -10 dB
            (-7f, 0.23f),      //  -7 dB
            (-5f, 0.31f),      //  -5 dB
            (-3f, 0.42f),      //  -3 dB
            (-2f, 0.48f),      //  -2 dB
            (-1f, 0.55f),      //  -1 dB
            (0f, 0.63f),       //   0 dB  ← reference
            (1f, 0.73f),       //  +1 dB
            (2f, 0.83f),       //  +2 dB
            (3f, 1.0f),        //  +3 dB  → end of sweep
        };
        /// <summary>
        /// Indexed in step with VuScaleMap, so both arrays must keep the same length and order.
        /// Labels show the magnitude only; the sign follows from which side of 0 they sit.
        /// </summary>
        private static readonly string[] VuScaleLabels = new[] { "20", "10", "7", "5", "3", "2", "1", "0", "1", "2", "3" };
        /// <summary>
        /// Pen for the radar scope LUT grid circles.
        /// Extracted to static readonly to avoid per-paint GC allocation.
        /// </summary>
        private static readonly IPen RadarGridPen = new Pen(
            new SolidColorBrush(Color.FromArgb(40, 180, 180, 190), 1).ToImmutable(), 0.5);

        /// <summary>
        /// Pen for the radar scope sweep (zero-point) line.
        /// Extracted to static readonly to avoid per-paint GC allocation.
        /// </summary>
        private static readonly IPen RadarSweepPen = new Pen(
            new SolidColorBrush(Color.FromArgb(200, 255, 255, 255), 1).ToImmutable(), 1.5);

        /// <summary>
        /// Radar scope concentric level ring brushes from outer (loudest) to inner (quietest).
        /// Outer = dark goldenrod, inner = dark blue.
        /// </summary>
        private static readonly IBrush[] RadarRingBrushes = new IBrush[]
        {
            new SolidColorBrush(Color.FromArgb(190, 210, 150,  30), 1).ToImmutable(), // dark goldenrod
            new SolidColorBrush(Color.FromArgb(180, 185, 185,  20), 1).ToImmutable(), // dark yellow
            new SolidColorBrush(Color.FromArgb(170,  90, 195,  30), 1).ToImmutable(), // dark chartreuse
            new SolidColorBrush(Color.FromArgb(160,  30, 180,  80), 1).ToImmutable(), // dark spring green
            new SolidColorBrush(Color.FromArgb(150,   0, 155, 140), 1).ToImmutable(), // dark turquoise
            new SolidColorBrush(Color.FromArgb(140,   0, 120, 170), 1).ToImmutable(), // dark dodger blue
        };

        /// <summary>Matching RMS-level radii as fractions of dialR for each ring.</summary>
        private static readonly double[] RadarRingFracs = { 1.0, 0.8, 0.6, 0.4, 0.2, 0.05 };

        // ── Geometry constants ──────────────────────────────────────────
        private const float BarAttackCoeff = 0.5f;
        private const float BarReleaseCoeff = 0.12f;
        private const float PeakDecayRate = 0.025f;
        private const int PeakHoldFrames = 15;
        private const int RadarSamples = 360;
        private int _radarHead;
        private const double SectionPadding = 6;
        private const double SectionMargin = 4;
        private const double LabelHeight = 16;
        private const double MeterBarHeight = 20;

        /// <summary>VU dial needs a bit more vertical room: scale arc + pivot + label.</summary>
        private const double VuMinSectionH = 120;

        /// <summary>Fixed ceiling for VU dial section height — preserves canvas space for higher FFT detail.</summary>
        private const double VuMaxSectionH = 300;

        /// <summary>Gap between the L and R dials.</summary>
        private const double VuDialGap = 8;

        /// <summary>Angular arc start in degrees (East = 0°, increases clockwise). 210 = upper-left.</summary>
        private const double VuArcStartDeg = 210;

        /// <summary>Angular sweep in degrees: 210° → 330° (upper-left → upper-right through top).
        /// Restricts the needle to a circular segment above the horizontal pivot line,
        /// so the channel label (below pivot) and scale labels (inside arc) don't overlap.
        /// </summary>
        private const double VuArcSweepDeg = 120;

        /// <summary>
        /// Subscribe to meter updates so InvalidateVisual() is called reactively.
        /// Uses a per-instance flag (_subscribed) to guard against double-subscription.
        /// </summary>
        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            // Re-attaching without a detach in between would otherwise add a second handler and
            // double the repaints.
            if (!_subscribed)
            {
                _subscribed = true;
                // The service singleton holds a delegate to this control; the matching removal on
                // detach lets a detached control be collected.
                RealTimeMeterService.Instance.MeterDataUpdated += OnMeterDataUpdated;
            }
        }

        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            if (_subscribed)
            {
                _subscribed = false;
                RealTimeMeterService.Instance.MeterDataUpdated -= OnMeterDataUpdated;
            }
            base.OnDetachedFromVisualTree(e);
        }

        private void OnMeterDataUpdated()
        {
            // Marshal to UI thread
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                InvalidateVisual();
            });
        }

        /// <summary>
        /// Get the section-level background brush from the active theme.
        /// </summary>
        private static IBrush GetSectionBgBrush()
        {
            var theme = elvezoTheme.Instance;
            if (theme == null)
                return new SolidColorBrush(Color.FromArgb(255, 21, 24, 28), 1);

            // Lightness 10 here against 7 in GetTrackBgBrush keeps tracks darker than their
            // sections; the theme's saturation and lightness offsets then apply to both. A new
            // brush is built on every call.
            var color = FluentAvalonia.UI.Media.Color2.FromHSL(theme.Hue, 12, 10).SaturatePercent(theme.Saturation).LightenPercent(theme.Light);
            return new SolidColorBrush(color, 1);
        }

        /// <summary>
        /// Get the meter track background brush from the active theme.
        /// Slightly darker than section background for meter bar tracks.
        /// </summary>
        private static IBrush GetTrackBgBrush()
        {
            var theme = elvezoTheme.Instance;
            if (theme == null)
                return new SolidColorBrush(Color.FromArgb(255, 17, 19, 22), 1);

            var color = FluentAvalonia.UI.Media.Color2.FromHSL(theme.Hue, 10, 7).SaturatePercent(theme.Saturation).LightenPercent(theme.Light);
            return new SolidColorBrush(color, 1);
        }

        /// <summary>
        /// Get the meter color from the current personalization settings.
        /// </summary>
        private static Color GetMeterColor()
        {
            // "as" yields null for any brush that is not a SolidColorBrush, so a missing setting
            // or another brush type falls back to the default colour.
            var brush = elvezoOptions.Instance?.PersonalizeOption?.GetMeterColorBrush() as SolidColorBrush;
            return brush?.Color ?? Color.FromRgb(0x9A, 0xA7, 0x8B); // fallback
        }

        /// <summary>
        /// Scale a color's brightness for bar gradient end.
        /// </summary>
        private static Color ScaleMeterColor(Color baseColor, float brightness)
        {
            // Channels are clamped at 255 so brightness above 1 saturates instead of wrapping;
            // alpha is dropped and the result is always opaque. Example: 0x9A (154) * 1.3 = 200.2,
            // stored as 200; * 0.8 gives 123.
            return Color.FromRgb(
                (byte)Math.Min(255f, baseColor.R * brightness),
                (byte)Math.Min(255f, baseColor.G * brightness),
                (byte)Math.Min(255f, baseColor.B * brightness));
        }


        /// <summary>
        /// Cache frequently-used theme values once per frame to avoid repeated lookups.
        /// Called at the start of Render(). Also pre-create mutable brushes so their
        /// Color properties can be updated in-place each frame, avoiding per-frame allocations.
        /// </summary>
        private void CacheFrameValues()
        {
            // Rebuilt on every call so theme changes show on the next repaint.
            _cachedSectionBg = GetSectionBgBrush();
            _cachedTrackBg = GetTrackBgBrush();
            _cachedMeterColor = GetMeterColor();

            // These are reused across draws with only their Color changed, so they are created
            // once.
            if (_cachedBarBrush == null)
                _cachedBarBrush = new SolidColorBrush();
            if (_cachedPeakBrush == null)
                _cachedPeakBrush = new SolidColorBrush();
            if (_cachedPeakPen == null)
                _cachedPeakPen = new Pen(_cachedPeakBrush, 2, null, PenLineCap.Flat, PenLineJoin.Miter, 10);

            // ── VU dial resources (created once, never change) ──
            if (_vuNeedlePen == null)
                _vuNeedlePen = new Pen(new SolidColorBrush(), 2, null, PenLineCap.Flat, PenLineJoin.Miter, 10);
            if (_vuFaceBrush == null)
                _vuFaceBrush = new SolidColorBrush(Color.FromRgb(0x1A, 0x1C, 0x20));
            if (_vuArcPen == null)
                _vuArcPen = new Pen(new SolidColorBrush(Color.FromArgb(200, 200, 200, 210), 1), 1.5, null, PenLineCap.Flat, PenLineJoin.Miter, 10);
            if (_vuRedArcPen == null)
                _vuRedArcPen = new Pen(new SolidColorBrush(HotZone, 1), 1.5, null, PenLineCap.Flat, PenLineJoin.Miter, 10);
            if (_vuTickPen == null)
                _vuTickPen = new Pen(new SolidColorBrush(Color.FromArgb(200, 200, 200, 210), 1), 1, null, PenLineCap.Flat, PenLineJoin.Miter, 10);
            if (_vuRedTickPen == null)
                _vuRedTickPen = new Pen(new SolidColorBrush(HotZone, 1), 1, null, PenLineCap.Flat, PenLineJoin.Miter, 10);
            if (_vuTickBrush == null)
                _vuTickBrush = new SolidColorBrush(LabelColor, 1);
            if (_vuRedTickBrush == null)
                _vuRedTickBrush = new SolidColorBrush(HotZone, 1);
            if (_vuFramePen == null)
                _vuFramePen = new Pen(new SolidColorBrush(Color.FromArgb(60, 180, 180, 190), 1), 1, null, PenLineCap.Flat, PenLineJoin.Miter, 10);
            if (_vuPivotBrush == null)
                _vuPivotBrush = new SolidColorBrush(Color.FromRgb(0x50, 0x50, 0x50));

            // Pre-build FormattedText for each scale label (numbers don't change)
            if (_vuScaleLabelTexts == null)
            {
                // The red label set and the L, R and VU labels are created in this same block, so
                // checking _vuScaleLabelTexts alone covers all of them.
                _vuScaleLabelTexts = new FormattedText[VuScaleLabels.Length];
                _vuScaleLabelTextsRed = new FormattedText[VuScaleLabels.Length];
                for (int i = 0; i < VuScaleLabels.Length; i++)
                {
                    _vuScaleLabelTexts[i] = new FormattedText(
                        VuScaleLabels[i], CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                        LabelTypeface, 9, _vuTickBrush);
                    _vuScaleLabelTextsRed[i] = new FormattedText(
                        VuScaleLabels[i], CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                        LabelTypeface, 9, _vuRedTickBrush);
                }
                _vuLabelL = new FormattedText("L", CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                    ValueTypeface, 10, ValueBrush);
                _vuLabelR = new FormattedText("R", CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                    ValueTypeface, 10, ValueBrush);
                _vuLabelVU = new FormattedText("VU", CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                    LabelTypeface, 9, LabelBrush);
            }
        }

        public override void Render(DrawingContext dc)
        {
            base.Render(dc);
            var bw = Bounds.Width;
            var bh = Bounds.Height;
            if (bw <= 0 || bh <= 0) return;

            var vm = MeterPanelViewModel.Instance;
            if (vm == null) return;

            // Must run before any Draw* call: they read the cached brushes and colour, and the VU
            // helpers rely on the lazily created pens, brushes and label texts.
            CacheFrameValues();

            var service = RealTimeMeterService.Instance;
            double y = SectionMargin;

            if (!vm.AnyMeterEnabled)
                return;

            // Compute the total height of the text/bar sections (52px each)
            double textLines = ((vm.ShowPeak ? 1 : 0) + (vm.ShowRMS ? 1 : 0) + (vm.ShowLUFS ? 1 : 0)) * 52;

            // ── VU dial section ──
            // Height is capped at VuMaxSectionH so the freed canvas space goes to
            // the FFT/radar sections (which benefit from extra vertical detail).
            double vuH = 0;
            if (vm.ShowVU)
            {
                // (bw - MeterBarHeight - 8) / 2 equals the width of one dial in DrawVUDials
                // (barWidth minus VuDialGap, halved), so the dial area is 70% of a dial's width
                // plus 12 for top and bottom SectionPadding. Example: bw 300 gives 136 * 0.7 + 12
                // = 107.2, raised to VuMinSectionH 120.
                vuH = Math.Clamp(
                    (bw - MeterBarHeight - 8) / 2.0 * 0.7 + 12,
                    VuMinSectionH, VuMaxSectionH);
            }

            int vizCount = (vm.ShowFFTSpectrum ? 1 : 0) + (vm.ShowRadar ? 1 : 0);
            double usedHeight = textLines + 8 + vuH;
            if (vm.ShowVU) usedHeight += SectionMargin;
            double availH = bh - usedHeight;
            // The remaining height is split evenly between the FFT and radar sections, never below
            // 80 px each; when space is short, sections run past the bottom of the control.
            // Example: bh 600 with PEAK, RMS, LUFS and a 120 px VU uses 156 + 8 + 120 + 4 = 288,
            // leaving 312, so 156 per section.
            double eachViz = vizCount > 0 ? Math.Max(80, availH / vizCount) : 0;

            // FFT Spectrum
            if (vm.ShowFFTSpectrum)
            {
                DrawFFTSpectrum(dc, service, y, bw, eachViz);
                y += eachViz + SectionMargin;
            }

            // PEAK
            if (vm.ShowPeak)
            {
                DrawLevelBar(dc, "PEAK", service.CurrentPeakL, service.CurrentPeakR, y, bw);
                y += 52;
            }

            // RMS
            if (vm.ShowRMS)
            {
                DrawLevelBar(dc, "RMS", service.CurrentRmsL, service.CurrentRmsR, y, bw);
                y += 52;
            }

            // VU (dual analog dials — L left, R right)
            if (vm.ShowVU)
            {
                DrawVUDials(dc, service.CurrentVuL, service.CurrentVuR, y, bw, vuH);
                y += vuH + SectionMargin;
            }

            // LUFS
            if (vm.ShowLUFS)
            {
                DrawLUFS(dc, service.CurrentApproxLUFS, y, bw);
                y += 52;
            }

            // Radar loudness
            if (vm.ShowRadar)
            {
                DrawRadarLoudness(dc, service, y, bw, eachViz);
                y += eachViz + SectionMargin;
            }

        }

        /// <summary>
        /// Draw real-time FFT spectrum as 64 log-spaced, smoothed bars with peak hold.
        /// </summary>
        private void DrawFFTSpectrum(DrawingContext dc, RealTimeMeterService service, double y, double w, double sectionHeight)
        {
            // Section background
            dc.DrawRectangle(_cachedSectionBg, null,
                new Rect(SectionMargin, y, w - SectionMargin * 2, sectionHeight));

            var fft = service.CurrentFFT;
            if (fft == null || fft.Length == 0)
                return;

            var meterColor = _cachedMeterColor;

            double plotX = 10; // Left edge with padding
            double plotW = w - MeterBarHeight; // Total width minus margins
            double plotTop = y + SectionPadding; // Top edge with padding
            // The plot height leaves out top and bottom padding and the 16 px row for frequency
            // labels.
            double plotH = sectionHeight - SectionPadding * 2 - LabelHeight; // Height minus padding and labels

            if (plotW <= 0 || plotH <= 0)
                return;

            // 64 bar slots with a small gap between bars
            double barSlot = plotW / 64;
            // The gap is at least 1 px. Example: w 300 gives plotW 280, slot 4.375, gap 1, bar
            // 3.375.
            double barGap = Math.Max(1, barSlot * 0.15);
            double barWidth = barSlot - barGap;
            if (barWidth < 1) barWidth = 1;

            // dB grid lines: map [-90, 0] dB to the plot height
            foreach (double dB in new double[] { -60, -40, -20, 0 })
            {
                // Example: -60 dB lands a third of the way up the plot.
                float ampNorm = Math.Clamp((float)(dB + 90) / 90f, 0f, 1f);
                double gy = plotTop + plotH - (ampNorm * plotH);
                dc.DrawLine(GridPen,
                    new Point(plotX, gy),
                    new Point(plotX + plotW, gy));
                var gl = new FormattedText($"{dB}dB",
                    CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight,
                    LabelTypeface,
                    9,
                    LabelBrush);
                dc.DrawText(gl, new Point(plotX + 2, gy - 10));
            }

            int fftSize = fft.Length;
            double minFreq = 20.0;        // 20 Hz floor
            double maxFreq = 20000.0;     // 20 kHz ceiling
            double logMin = Math.Log10(minFreq);
            double logMax = Math.Log10(maxFreq);
            // Bin width is fixed at 48000 / 4096 whatever fft.Length is; fftSize below only caps
            // the highest bin index.
            double binFreq = 48000.0 / 4096.0;        // 11.71875 Hz per FFT bin

            // 64 log-spaced bars from 20 Hz to 20 kHz
            for (int bin = 0; bin < 64; bin++)
            {
                double startFrequency = logMin + (logMax - logMin) * bin / 64;
                double endFrequency = logMin + (logMax - logMin) * (bin + 1) / 64;

                // Bin 0 is never read. At the low end a bar is narrower than one bin: bar 0 spans
                // 20–22.3 Hz, bins 1.7–1.9, so it and its neighbours all read bin 1 alone.
                int lowNoBin = Math.Max(1, (int)(Math.Pow(10, startFrequency) / binFreq));
                int highNobin = Math.Min(fftSize - 1, (int)(Math.Pow(10, endFrequency) / binFreq));
                // When truncation leaves the upper edge below the lower one, the bar reads the
                // single lower bin, so count is at least 1.
                if (highNobin < lowNoBin) highNobin = lowNoBin;

                // Average all FFT bins within this log range
                float sum = 0;
                int count = 0;
                for (int k = lowNoBin; k <= highNobin; k++)
                {
                    sum += fft[k];
                    count++;
                }
                float avg = count > 0 ? sum / count : 0f;

                // Map [-90, 0] dB to [0, 1]
                float db = avg > 0f ? 20f * MathF.Log10(avg) : -90f;
                float ampNorm = Math.Clamp((db + 90f) / 90f, 0f, 1f);

                // Update peak hold
                if (ampNorm > _peakHold[bin])
                {
                    _peakHold[bin] = ampNorm;
                    _peakHoldTimer[bin] = PeakHoldFrames;
                }
                else if (_peakHoldTimer[bin] > 0)
                {
                    _peakHoldTimer[bin]--;
                }
                else
                {
                    _peakHold[bin] = Math.Max(0, _peakHold[bin] - PeakDecayRate);
                }

                // Smooth bar transitions
                if (ampNorm > _smoothedBars[bin])
                {
                    // Attack closes half the remaining gap per render, release only 12%
                    // (BarReleaseCoeff), so bars rise fast and fall slowly. Both steps are per
                    // repaint, so their speed follows the repaint rate. From 0 towards 1.0 a bar
                    // reaches 0.75 after two renders.
                    _smoothedBars[bin] += 0.5f * (ampNorm - _smoothedBars[bin]);
                }
                else
                {
                    _smoothedBars[bin] += BarReleaseCoeff * (ampNorm - _smoothedBars[bin]);
                }

                float amp = _smoothedBars[bin];
                double barH = amp * plotH;

                // Calculate the x-coordinate for the bar
                double xStart = plotX + bin * barSlot + barGap / 2; // Start of the bar slot
                double barY = plotTop + plotH - barH; // Top of the bar

                // 0.85 on this -90..0 dB scale is -13.5 dB.
                Color barColor = amp > 0.85f ? HotZone : ScaleMeterColor(meterColor, 0.8f);
                _cachedBarBrush.Color = barColor;
                dc.DrawRectangle(_cachedBarBrush, null,
                    new Rect(xStart, barY, barWidth, barH));

                // Draw the peak hold
                if (_peakHold[bin] > 0.01f)
                {
                    double peakY = plotTop + plotH - _peakHold[bin] * plotH;
                    _cachedPeakBrush.Color = ScaleMeterColor(meterColor, 1.3f);
                    dc.DrawLine(_cachedPeakPen,
                        new Point(xStart, peakY),
                        new Point(xStart + barWidth, peakY));
                }
            }

            // Frequency axis labels — log10 positions for hierarchy
            double axisY = plotTop + plotH + 2;
            var freqLabels = new[]
            {
                "50", "100", "500", "1k", "5k", "10k", "20k"
            };
            var freqHz = new[]
            {
                50, 100, 500, 1000, 5000, 10000, 20000
            };
            for (int fi = 0; fi < freqLabels.Length; fi++)
            {
                // Labels use the same log mapping as the bars; 1 kHz sits at (3 - 1.301) / 3 =
                // 56.6% of the plot width.
                double freqNorm = (Math.Log10(freqHz[fi]) - logMin) / (logMax - logMin);
                double x = plotX + freqNorm * plotW;
                var fl = new FormattedText(freqLabels[fi],
                    CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight,
                    LabelTypeface,
                    9,
                    LabelBrush);
                dc.DrawText(fl, new Point(x - fl.Width / 2, axisY));
            }

        }

        /// <summary>
        /// Draw a horizontal PEAK or RMS bar with L/R rows.
        /// </summary>
        private void DrawLevelBar(DrawingContext dc, string label, float levelL, float levelR, double y, double w)
        {
            // Render advances 52 past this 48 px section, leaving a 4 px gap.
            double h = 48; // ~2 lines of text + bar
            // Section background
            dc.DrawRectangle(_cachedSectionBg, null,
                new Rect(SectionMargin, y, w - SectionMargin * 2, h));

            double barPadding = 10;
            // The bar runs from x 10 to w - 10, the same horizontal span as the other sections.
            double barWidth = w - MeterBarHeight;

            // Label
            var labelText = new FormattedText(label,
                CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                LabelTypeface,
                10,
                LabelBrush);
            dc.DrawText(labelText, new Point(barPadding, y + 6));

            // dB value on same line
            float db_l = levelL > 0 ? 20f * MathF.Log10(levelL) : -60f;
            float db_r = levelR > 0 ? 20f * MathF.Log10(levelR) : -60f;
            var valueText = new FormattedText(
                $"L:{db_l:F1}dB  R:{db_r:F1}dB",
                CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                ValueTypeface,
                10,
                ValueBrush);
            dc.DrawText(valueText, new Point(barPadding + barWidth - valueText.Width, y + 6));

            // Two 9 px rows with a 2 px gap end at y + 42, inside the 48 px section.
            double barTop = y + 6 + LabelHeight;
            double rowH = 9;

            DrawHorizontalBar(dc, levelL, barPadding, barTop, barWidth, rowH);
            DrawHorizontalBar(dc, levelR, barPadding, barTop + rowH + 2, barWidth, rowH);
        }

        /// <summary>
        /// Draw a single horizontal meter bar over its track.
        /// </summary>
        private void DrawHorizontalBar(DrawingContext dc, float level, double x, double y, double maxW, double h)
        {
            // Levels above 1 fill the whole track.
            float norm = Math.Clamp(level, 0f, 1f);
            double barW = norm * maxW;

            // Track background
            dc.DrawRectangle(_cachedTrackBg, null,
                new Rect(x, y, maxW, h));

            if (barW <= 0) return;

            // Here the level is linear, so the hot threshold of 0.85 is about -1.4 dBFS.
            Color barColor = norm > 0.85f ? HotZone : ScaleMeterColor(_cachedMeterColor, 0.8f);
            _cachedBarBrush.Color = barColor;
            dc.DrawRectangle(_cachedBarBrush, null,
                new Rect(x, y, barW, h));
        }

        /// <summary>
        /// Draw LUFS value and bar.
        /// Bar maps LUFS [-60, -20] to width [0, maxW].
        /// </summary>
        private void DrawLUFS(DrawingContext dc, float lufs, double y, double w)
        {
            double sectionHeight = 48;
            dc.DrawRectangle(_cachedSectionBg, null,
                new Rect(SectionMargin, y, w - SectionMargin * 2, sectionHeight));

            double barPadding = 10;
            double barWidth = w - MeterBarHeight;

            // Label
            var labelText = new FormattedText("LUFS",
                CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                LabelTypeface,
                10,
                LabelBrush);
            dc.DrawText(labelText, new Point(barPadding, y + 6));

            // Value on same line
            var valueText = new FormattedText(
                lufs > -120f ? $"{lufs:F1} LUFS" : "--- LUFS",
                CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                ValueTypeface,
                10,
                ValueBrush);
            dc.DrawText(valueText, new Point(barPadding + barWidth - valueText.Width, y + 6));

            double barTop = y + 6 + LabelHeight;

            // Map LUFS [-60, -20] to [0, 1]
            float norm = Math.Clamp((lufs + 60f) / 40f, 0f, 1f);

            double barH = MeterBarHeight;

            // Draw track background first
            dc.DrawRectangle(_cachedTrackBg, null,
                new Rect(barPadding, barTop, barWidth, barH));

            // Draw filled bar ON TOP of track background
            if (norm > 0f)
            {
                Color meterColor = _cachedMeterColor;
                double barW = norm * barWidth;

                // 0.85 of the -60..-20 range is -26 LUFS.
                Color barColor = norm > 0.85f ? HotZone : ScaleMeterColor(meterColor, 0.8f);
                _cachedBarBrush.Color = barColor;
                dc.DrawRectangle(_cachedBarBrush, null,
                    new Rect(barPadding, barTop, barW, barH));
            }

            // Tick marks
            float[] ticks = { -50f, -40f, -30f, -20f };
            foreach (float t in ticks)
            {
                float tickNorm = Math.Clamp((t + 60f) / 40f, 0f, 1f);
                double tickX = barPadding + tickNorm * barWidth;
                dc.DrawLine(GridPen,
                    new Point(tickX, barTop),
                    new Point(tickX, barTop + barH));
            }

        }

        /// <summary>
        /// Draw radar scope loudness history.
        /// Concentric circles at -50, -40, -30 and -20 LUFS with horizontal
        /// and vertical axis lines forming a cross.
        /// </summary>
        private void DrawRadarLoudness(DrawingContext dc, RealTimeMeterService service, double y, double w, double sectionH)
        {
            dc.DrawRectangle(_cachedSectionBg, null,
                new Rect(SectionMargin, y, w - SectionMargin * 2, sectionH));

            float lufs = service.CurrentApproxLUFS;
            float peak = System.Math.Max(service.CurrentPeakL, service.CurrentPeakR);

            // One sample is written per Render call, not per audio update, so the history advances
            // once per repaint and a full turn of the radar covers the last 360 repaints.
            _radarHistory[_radarHead] = lufs;
            _radarPeak[_radarHead] = peak;
            // The head always points at the slot to write next, one past the newest sample.
            _radarHead = (_radarHead + 1) % RadarSamples;

            // Inset outer circle by cross-label space on all sides
            double crossLabelSpace = 24;
            // This value is a diameter: the smaller of the usable width and height after reserving
            // 24 px for labels on every side. Example: w 300, sectionH 156 gives min(244, 108) =
            // 108, a 54 px radius. Below 40 px nothing but the background is drawn.
            double dialR = Math.Min(w - SectionMargin * 2 - crossLabelSpace * 2,
                                     sectionH - crossLabelSpace * 2);
            // The history above is written before this size check, so it keeps advancing even
            // while the radar is too small to draw.
            if (dialR < 40) return;

            double cx = w / 2.0;
            double cy = y + sectionH / 2.0;
            double dialRadius = dialR / 2;

            // Clip everything to the section bounds
            using (dc.PushClip(new Rect(SectionMargin, y, w - SectionMargin * 2, sectionH)))
            {
                // ── LUFS reference circles (-50, -40, -30) with dB labels ──
                bool isWideRadar = dialRadius >= 80;
                foreach (double lufsRef in new[] { -50.0, -40.0, -30.0 })
                {
                    // Same -60..-20 LUFS mapping as the LUFS bar: -50, -40 and -30 sit at 25%, 50%
                    // and 75% of the radius.
                    double r = Math.Clamp((float)(lufsRef + 60) / 40f, 0f, 1f) * dialRadius;
                    dc.DrawEllipse(null, RadarGridPen, new Point(cx, cy), r, r);
                    if (isWideRadar)
                    {
                        var rl = new FormattedText($"{lufsRef}",
                            CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                            LabelTypeface, 8, LabelBrush);
                        dc.DrawText(rl, new Point(cx + 2, cy - r - 9));
                    }
                }

                // ── Outer circle (LUFS = -20 dB) ──
                dc.DrawEllipse(null, RadarGridPen, new Point(cx, cy), dialRadius, dialRadius);
                if (isWideRadar)
                {
                    var rl20 = new FormattedText("-20",
                        CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                        LabelTypeface, 8, LabelBrush);
                    dc.DrawText(rl20, new Point(cx + 2, cy - dialRadius - 9));
                }

                // ── Cross (vertical + horizontal through center) ──
                dc.DrawLine(RadarGridPen,
                    new Point(cx - dialRadius, cy), new Point(cx + dialRadius, cy));
                dc.DrawLine(RadarGridPen,
                    new Point(cx, cy - dialRadius), new Point(cx, cy + dialRadius));

                // Concentric level rings built from the loudness history:
                // one sample per degree, starting at 12 o'clock and going clockwise.
                if (_radarOutlinePen == null)
                    _radarOutlinePen = new Pen(new SolidColorBrush(Color.FromArgb(60, 200, 200, 210), 1).ToImmutable(), 0.5);

                // Normalize the history (newest first) to [0, 1]
                bool hasData = false;
                float[] wfFrac = new float[RadarSamples];
                for (int i = 0; i < RadarSamples; i++)
                {
                    // Walks the ring buffer backwards from the newest sample, so wfFrac[0] is the
                    // latest one. The extra "+ RadarSamples) % RadarSamples" keeps the index
                    // non-negative: with _radarHead 0 and i 0, -1 % 360 is -1, which becomes 359.
                    int idx = ((_radarHead - 1 - i) % RadarSamples + RadarSamples) % RadarSamples;
                    float lufsRaw = _radarHistory[idx];
                    wfFrac[i] = Math.Clamp((lufsRaw + 60f) / 40f, 0f, 1f);
                    // Stays false while every sample is at or below about -60 LUFS (a fraction of
                    // 0.001 is -59.96); then no rings are drawn.
                    if (wfFrac[i] > 0.001f) hasData = true;
                }

                if (hasData)
                {
                    // Rings are drawn outermost first; each later ring caps the same outline at a
                    // smaller radius and paints over the centre, giving coloured bands by level.
                    // RadarRingFracs is indexed by the brush index, so both arrays must keep the
                    // same length. The fractions 0.8, 0.6, 0.4, 0.2 and 0.05 correspond to -28,
                    // -36, -44, -52 and -58 LUFS.
                    for (int ring = 0; ring < RadarRingBrushes.Length; ring++)
                    {
                        double ringFrac = RadarRingFracs[ring];

                        var geo = new StreamGeometry();
                        using (var ctx = geo.Open())
                        {
                            double maxR = Math.Min(wfFrac[0], ringFrac) * dialRadius;
                            // 270° = 12 o'clock
                            double prevAngle = 270.0 * Math.PI / 180.0;
                            ctx.BeginFigure(new Point(cx + maxR * Math.Cos(prevAngle),
                                                       cy + maxR * Math.Sin(prevAngle)), true);

                            // One degree per history sample
                            for (int i = 1; i < RadarSamples; i++)
                            {
                                double barR = Math.Min(wfFrac[i], ringFrac) * dialRadius;
                                // In screen coordinates, adding degrees to 270° moves clockwise,
                                // so older samples trail clockwise from 12 o'clock; the closed
                                // figure joins the oldest sample back to the newest.
                                double curAngle = (270.0 + i * 1) * Math.PI / 180.0;
                                ctx.LineTo(new Point(cx + barR * Math.Cos(curAngle),
                                                      cy + barR * Math.Sin(curAngle)));
                            }

                            ctx.EndFigure(true);
                        }

                        // Outline drawn only on the outermost ring (ring == 0)
                        dc.DrawGeometry(RadarRingBrushes[ring], ring == 0 ? _radarOutlinePen : null, geo);
                    }
                }

                // ── Sweep line (12 o'clock) ──
                dc.DrawLine(RadarSweepPen,
                    new Point(cx, cy),
                    new Point(cx, cy - dialRadius));

                // ── LUFS readout in center ──
                var valText = new FormattedText(
                    lufs > -120f ? $"{lufs:F1}" : "---",
                    CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight,
                    ValueTypeface,
                    14,
                    ValueBrush);
                dc.DrawText(valText, new Point(cx - valText.Width / 2, cy - 8));
                var lufsUnit = new FormattedText("LUFS",
                    CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight,
                    LabelTypeface,
                    9,
                    LabelBrush);
                dc.DrawText(lufsUnit, new Point(cx - lufsUnit.Width / 2, cy + 6));
            }

        }

        // ── VU Dial Geometry Helpers ─────────────────────────────────────

        /// <summary>
        /// Convert a linear RMS level to an arc angle in radians.
        /// Same piecewise-linear VU scale mapping. 0° = East, increases clockwise.
        /// </summary>
        private static double VuLevelToAngleRad(float linear)
        {
            // Levels at or below 1e-5 (-100 dB) count as silence; the -60 is then clamped to -20,
            // so the needle rests at the start of the sweep.
            float dbu = linear > 1e-5f ? 20f * MathF.Log10(linear) : -60f;
            // Keeping dbu inside the map's range means the loop below always finds a segment and
            // breaks.
            dbu = Math.Clamp(dbu, VuScaleMap[0].dbuLevel, VuScaleMap[^1].dbuLevel);

            float fraction = 0f;
            // Piecewise-linear interpolation between neighbouring control points. Example: linear
            // 0.5 is -6.02 dB, t = 0.49 between -7 (0.23) and -5 (0.31), fraction 0.269, angle 210
            // + 32.3 = 242.3°. Linear 1.0 gives 0 dB, fraction 0.63, 285.6°.
            for (int i = 1; i < VuScaleMap.Length; i++)
            {
                if (dbu <= VuScaleMap[i].dbuLevel)
                {
                    float t = (dbu - VuScaleMap[i - 1].dbuLevel) /
                              (VuScaleMap[i].dbuLevel - VuScaleMap[i - 1].dbuLevel);
                    fraction = VuScaleMap[i - 1].fraction + t * (VuScaleMap[i].fraction - VuScaleMap[i - 1].fraction);
                    break;
                }
            }
            // With Y pointing down, 270° points straight up, so 210°–330° is the upper arc above
            // the pivot.
            return (VuArcStartDeg + fraction * VuArcSweepDeg) * Math.PI / 180.0;
        }

        /// <summary>
        /// Draw a pair of analog VU meter dials, one for L and one for R channel.
        /// </summary>
        private void DrawVUDials(DrawingContext dc, float vuL, float vuR, double y, double w, double sectionH)
        {
            // Section background (same as other meter sections)
            dc.DrawRectangle(_cachedSectionBg, null,
                new Rect(SectionMargin, y, w - SectionMargin * 2, sectionH));

            double barPadWidth = 10;
            double barWidth = w - MeterBarHeight;

            double dialAreaTop = y + SectionPadding; // inset for symmetric chrome: top=6px
            double dialAreaH = sectionH - SectionPadding * 2; // total height minus paddings

            // Below 60 px of width or dial height neither dial is drawn.
            if (barWidth < 60 || dialAreaH < 60) return;

            // Two sub-sections: L (left half) and R (right half)
            double subW = (barWidth - VuDialGap) / 2;

            // L dial
            DrawSingleVUDial(dc, vuL, "L",
                barPadWidth, dialAreaTop, subW, dialAreaH);

            // R dial
            DrawSingleVUDial(dc, vuR, "R",
                barPadWidth + subW + VuDialGap, dialAreaTop, subW, dialAreaH);
        }

        /// <summary>
        /// Draw a single analog VU meter dial (arc + scale + needle + label).
        /// </summary>
        private void DrawSingleVUDial(DrawingContext dc, float level, string channel,
            double x, double y, double dialW, double dialH)
        {
            double labelH = 18.0; // room for "VU" + L/R labels
            double pivotX = x + dialW / 2;
            double pivotY = y + dialH - labelH;

            // The radius fits both half the width (less 4 px for the face inset) and 88% of the
            // height above the pivot. Example: dialW 130, dialH 108 gives min(61, 90 * 0.88 =
            // 79.2) = 61.
            double arcR = Math.Min(dialW / 2 - 4, (dialH - labelH) * 0.88);
            // Dials with a radius under 20 px (MeterBarHeight) are skipped entirely.
            if (arcR < MeterBarHeight) return;

            // The dial face is a rectangle whose top edge is slightly above pivotY - arcR.
            double faceTop = pivotY - arcR - 6;
            double faceH = arcR + 10;

            // Dial face background — update existing brush instead of allocating new
            _vuFaceBrush.Color = Color.FromRgb(0x1A, 0x1C, 0x20);
            dc.DrawRectangle(_vuFaceBrush, _vuFramePen,
                new Rect(x + 2, faceTop, dialW - 4, faceH));

            // ── VU scale arc ──
            DrawVuScaleArc(dc, pivotX, pivotY, arcR);

            // ── Tick marks ──
            DrawVuTickMarks(dc, pivotX, pivotY, arcR);

            // ── Needle ──
            DrawVuNeedle(dc, level, pivotX, pivotY, arcR);

            // ── Pivot point ──
            _vuPivotBrush.Color = Color.FromRgb(0x50, 0x50, 0x50);
            dc.DrawEllipse(_vuPivotBrush, null,
                new Point(pivotX, pivotY),
                3, 3);

            // ── Channel label — below the pivot point ──
            var chText = channel == "L" ? _vuLabelL : _vuLabelR;
            dc.DrawText(chText,
                new Point(pivotX - chText.Width / 2, pivotY + 4));

            // VU label at top of dial face
            if (arcR >= 40)
            {
                dc.DrawText(_vuLabelVU,
                    new Point(pivotX - _vuLabelVU.Width / 2, faceTop + 3));
            }

        }

        /// <summary>
        /// Draw the VU scale arc: 20 segments from -20 to 0 dB, then 10 hot-zone segments up to +3 dB.
        /// Drawn as short line segments — no Path geometry allocation.
        /// The arc spans 120° (210° → 330°) around the pivot.
        /// </summary>
        private void DrawVuScaleArc(DrawingContext dc, double pivotX, double pivotY, double arcR)
        {
            // Dim arc — 20 segments, dim white
            double arcOuterR = arcR * 0.92;
            // Must match the fraction of the 0 dB entry in VuScaleMap, or the colour change would
            // not line up with the 0 tick. 0.63 * 120 puts the boundary at 285.6°, so the dim part
            // is 20 steps of 3.78°.
            double pivotY_arcFactor = 0.63; // needle fraction at 0 dB
            // Start angle of the dim arc, 210°.
            double arcSweep = VuArcStartDeg;
            double arcEndAngle = VuArcStartDeg + pivotY_arcFactor * VuArcSweepDeg;

            for (int i = 0; i < 20; i++)
            {
                double angA = (arcSweep + (arcEndAngle - arcSweep) * i / 20.0) * Math.PI / 180.0;
                double angB = (arcSweep + (arcEndAngle - arcSweep) * (i + 1) / 20.0) * Math.PI / 180.0;
                dc.DrawLine(_vuArcPen,
                    new Point(pivotX + arcOuterR * Math.Cos(angA), pivotY + arcOuterR * Math.Sin(angA)),
                    new Point(pivotX + arcOuterR * Math.Cos(angB), pivotY + arcOuterR * Math.Sin(angB)));
            }

            // Hot zone arc (0 to +3 dB = fraction 0.63 → 1.0)
            double hotStart = arcEndAngle;
            // Equals VuArcStartDeg + VuArcSweepDeg; the hot part is 10 steps of 4.44°.
            double hotEnd = 330.0;
            for (int i = 0; i < 10; i++)
            {
                double angA = (hotStart + (hotEnd - hotStart) * i / 10.0) * Math.PI / 180.0;
                double angB = (hotStart + (hotEnd - hotStart) * (i + 1) / 10.0) * Math.PI / 180.0;
                dc.DrawLine(_vuRedArcPen,
                    new Point(pivotX + arcOuterR * Math.Cos(angA), pivotY + arcOuterR * Math.Sin(angA)),
                    new Point(pivotX + arcOuterR * Math.Cos(angB), pivotY + arcOuterR * Math.Sin(angB)));
            }
        }

        /// <summary>
        /// Draw tick marks and labels along the VU scale arc.
        /// </summary>
        private void DrawVuTickMarks(DrawingContext dc, double pivotX, double pivotY, double arcR)
        {
            for (int i = 0; i < VuScaleMap.Length; i++)
            {
                float dbLevel = VuScaleMap[i].dbuLevel;
                float fraction = VuScaleMap[i].fraction;
                double angle = (VuArcStartDeg + fraction * VuArcSweepDeg) * Math.PI / 180.0;

                double cos = Math.Cos(angle);
                double sin = Math.Sin(angle);

                // Only the +1, +2 and +3 dB ticks use the hot colour; the 0 dB tick keeps the
                // normal colour.
                bool isRed = dbLevel > 0;
                var tickPen = isRed ? _vuRedTickPen : _vuTickPen;

                // Major ticks: -20, -10, -7, -5, -3, 0, +3 dB
                bool isMajor = dbLevel == -20 || dbLevel == -10 || dbLevel == -7 ||
                               dbLevel == -5 || dbLevel == -3 || dbLevel == 0 || dbLevel == 3;

                // Major ticks start further in (82% against 87% of arcR) so they are longer; all
                // end at 95%, just outside the arc line drawn at 92%.
                double tickInner = isMajor ? 0.82 : 0.87;
                double tickOuter = 0.95;

                double x1 = pivotX + arcR * tickInner * cos;
                double y1 = pivotY + arcR * tickInner * sin;
                double x2 = pivotX + arcR * tickOuter * cos;
                double y2 = pivotY + arcR * tickOuter * sin;

                dc.DrawLine(tickPen, new Point(x1, y1), new Point(x2, y2));

                // Scale labels (skip if dial too small)
                if (arcR >= 50)
                {
                    var labelSrc = isRed ? _vuScaleLabelTextsRed[i] : _vuScaleLabelTexts[i];
                    // Labels sit at 73% of arcR, inside the ticks.
                    double labelR = arcR * 0.73;
                    double labelX = pivotX + labelR * cos - labelSrc.Width / 2;
                    double labelY = pivotY + labelR * sin - labelSrc.Height / 2;

                    dc.DrawText(labelSrc, new Point(labelX, labelY));
                }
            }
        }

        /// <summary>
        /// Draw the VU needle: a thin line from pivot to needle tip.
        /// The needle color matches the current meter color from the personalization settings.
        /// </summary>
        private void DrawVuNeedle(DrawingContext dc, float level, double pivotX, double pivotY, double arcR)
        {
            double angle = VuLevelToAngleRad(level);

            double needleLen = arcR * 0.93;
            double tipX = pivotX + needleLen * Math.Cos(angle);
            double tipY = pivotY + needleLen * Math.Sin(angle);

            // Update needle color to match current meter color setting
            ((SolidColorBrush)_vuNeedlePen.Brush).Color = _cachedMeterColor;

            dc.DrawLine(_vuNeedlePen, new Point(pivotX, pivotY), new Point(tipX, tipY));
        }
    }
}
