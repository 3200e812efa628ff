/*
 * Draws audio-analysis overlays on a scrollable, zoomable timeline: single curves, filled curves,
 * stacked band areas, onset ticks, and a playhead with a readout of values at its position.
 * Callers set the Show flags and data arrays, then call DrawOverlays for each frame. A data index
 * i maps to screen x as (i - scrollOffset) * zoomX, where scrollOffset and zoomX are in FFT-frame
 * units. Each drawn label pushes the next one 14 px lower until ResetLabelPositions zeroes the
 * shared offset. The PlayheadFraction setter records when playback stops, and DrawOverlays then
 * holds the playhead, fades it out, and raises NeedsFadeRepaint while that is under way.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Media;
using elvezo.Services;

namespace elvezo.Controls;

/// <summary>
/// Besides the overlay settings, each instance keeps mutable state between frames: the playhead
/// position, the time playback stopped, and the label stacking offset.
/// </summary>
public class MeteringOverlayRenderer
{
    // Cached rendering resources — allocated once, reused on every frame
    private static readonly Typeface CachedTypeface = new("Segoe UI", FontStyle.Normal, FontWeight.Normal);
    private static readonly Typeface CachedTypefaceBold = new("Segoe UI", FontStyle.Normal, FontWeight.SemiBold);
    private static readonly IBrush BgBrush = new SolidColorBrush(Color.FromArgb(160, 0, 0, 0)).ToImmutable();
    private static readonly SolidColorBrush _legendTextBrush = new(Colors.LightGray);

    /// <summary>
    /// Every base alpha passes through Alpha and is scaled by this value. For example, a base of
    /// 220 at 0.9 becomes 198.
    /// </summary>
    public float OverlayOpacity { get; set; } = 0.9f;
    public int Channels { get; set; } = 1;
    public bool ShowSpectralCentroid { get; set; }
    public bool ShowEnergyBands { get; set; }
    public bool ShowOnsets { get; set; }
    public bool ShowPeakFrequency { get; set; }
    public bool ShowCrestFactor { get; set; }
    public bool ShowZeroCrossingRate { get; set; }
    public bool ShowLoudness { get; set; }
    public bool ShowSpectralFlatness { get; set; }
    public bool ShowSpectralRolloff { get; set; }
    public float[]? SpectralCentroidData { get; set; }
    public float[][]? EnergyBandData { get; set; }
    public System.Collections.Generic.List<OnsetMarker>? OnsetData { get; set; }
    public float[]? PeakFrequencyData { get; set; }
    public float[]? CrestFactorData { get; set; }
    public float[]? ZeroCrossingRateData { get; set; }
    public float[]? LoudnessData { get; set; }
    public float[]? SpectralFlatnessData { get; set; }
    public float[]? SpectralRolloffData { get; set; }
    /// <summary>
    /// Frame count of the timeline that scrollOffset and zoomX refer to. When it is 0, the length
    /// of SpectralCentroidData is used in its place.
    /// </summary>
    public int TotalFftFrames { get; set; }
    public int SampleRate { get; set; }
    public double DurationSeconds { get; set; }

    // Playhead fades out over 0.9s in rendering.
    // Stopped → holds 1.2s then fades 0.9s.
    // During fade, repaint is called via NeedsFadeRepaint flag.

    private double _playheadFraction = -1;
    /// <summary>
    /// Last non-negative playhead position. It is kept after playback stops so the hold and fade
    /// can still draw there. A value of -1 means there is nothing to fade.
    /// </summary>
    private double _lastPlayheadFraction = -1;
    /// <summary>
    /// DateTime.MinValue means playback has not stopped, or the fade has already finished.
    /// </summary>
    private DateTime _playheadStoppedAt = DateTime.MinValue;
    private const double HoldSeconds = 1.2;
    private const double FadeOutSeconds = 0.9;
    /// <summary>
    /// Grows by 14 for each overlay label, and the playhead readout starts below it, so readout
    /// rows never cover the labels.
    /// </summary>
    private int _labelYOffset;

    /// <summary>
    /// Set when the last DrawOverlays call drew a hold or fade frame. Nothing else changes during a
    /// fade, so the caller has to schedule another paint.
    /// </summary>
    public bool NeedsFadeRepaint { get; private set; }

    public double PlayheadFraction
    {
        get => _playheadFraction;
        set
        {
            // A negative value means stopped. Any valid position cancels a pending fade.
            if (value >= 0)
            {
                _lastPlayheadFraction = value; // update scrub position
                _playheadStoppedAt = DateTime.MinValue;
            }
            else if (_playheadFraction >= 0 && value < 0)
                _playheadStoppedAt = DateTime.UtcNow;
            // The stop time is stamped only on the change from playing to stopped, so further
            // negative sets do not restart the hold.
            _playheadFraction = value;
        }
    }

    /// <summary>
    /// Draw order sets the stacking: energy bands go first so the curves sit above them, and onsets
    /// and the playhead go last. Labels stack in the order their series are drawn. The sampleRate
    /// argument, not the SampleRate property, sets the frequency ceiling: 48000 gives a top of
    /// 24000 Hz.
    /// </summary>
    public void DrawOverlays(DrawingContext context, Rect bounds, double scrollOffset, double zoomX, int sampleRate = 48000)
    {
        if (ShowEnergyBands && EnergyBandData != null)
            DrawEnergyBands(context, bounds, scrollOffset, zoomX);

        if (ShowSpectralCentroid && SpectralCentroidData != null)
            DrawLineSeries(context, bounds, SpectralCentroidData, scrollOffset, zoomX,
                Color.FromArgb(Alpha(220), 150, 130, 82), "Centroid", 0, sampleRate / 2f);

        if (ShowPeakFrequency && PeakFrequencyData != null)
            DrawLineSeries(context, bounds, PeakFrequencyData, scrollOffset, zoomX,
                Color.FromArgb(Alpha(220), 82, 130, 118), "Peak Freq", 0, sampleRate / 2f);

        if (ShowCrestFactor && CrestFactorData != null)
        {
            // Crest data can hold a different number of entries than the FFT timeline. This maps
            // scroll and zoom into its own index space so its entries line up in time.
            RescaledCoords(CrestFactorData.Length, scrollOffset, zoomX, out var rs, out var rz);
            // Crest values are plotted over a range of 1 to 20.
            DrawFilledSeries(context, bounds, CrestFactorData, rs, rz,
                Color.FromArgb(Alpha(50), 184, 134, 87),
                Color.FromArgb(Alpha(180), 184, 134, 87),
                "Crest", 1, 20);
        }

        if (ShowZeroCrossingRate && ZeroCrossingRateData != null)
        {
            RescaledCoords(ZeroCrossingRateData.Length, scrollOffset, zoomX, out var rs, out var rz);
            // Zero-crossing rate is plotted over a fixed range of 0 to 20000.
            DrawLineSeries(context, bounds, ZeroCrossingRateData, rs, rz,
                Color.FromArgb(Alpha(180), 88, 129, 87), "ZCR", 0, 20000);
        }

        if (ShowLoudness && LoudnessData != null)
            DrawLineSeries(context, bounds, LoudnessData, scrollOffset, zoomX,
                Color.FromArgb(Alpha(200), 130, 82, 82), "LUFS", -60, 0);

        if (ShowSpectralFlatness && SpectralFlatnessData != null)
            DrawFilledSeries(context, bounds, SpectralFlatnessData, scrollOffset, zoomX,
                Color.FromArgb(Alpha(40), 82, 109, 130),
                Color.FromArgb(Alpha(160), 82, 109, 130),
                "Flatness", 0, 1);

        if (ShowSpectralRolloff && SpectralRolloffData != null)
            DrawLineSeries(context, bounds, SpectralRolloffData, scrollOffset, zoomX,
                Color.FromArgb(Alpha(180), 139, 105, 155), "Rolloff", 0, sampleRate / 2f);

        if (ShowOnsets && OnsetData != null)
            DrawOnsets(context, bounds, scrollOffset, zoomX);

        // Cleared before the playhead logic so the flag only reflects what this frame drew.
        NeedsFadeRepaint = false;

        // While playing, the fraction lies in [0, 1]. A fraction above 1 leaves the stop time at
        // MinValue, so neither branch draws anything.
        if (PlayheadFraction >= 0 && PlayheadFraction <= 1.0)
        {
            // Live playhead (playing or recently paused)
            DrawPlayheadIndicator(context, bounds, scrollOffset, zoomX, sampleRate);
        }
        else if (_lastPlayheadFraction >= 0 && _playheadStoppedAt != DateTime.MinValue)
        {
            // Stopped — hold then fade
            var elapsed = (DateTime.UtcNow - _playheadStoppedAt).TotalSeconds;
            if (elapsed < HoldSeconds)
            {
                DrawPlayheadIndicator(context, bounds, scrollOffset, zoomX, sampleRate, 1.0, _lastPlayheadFraction);
                NeedsFadeRepaint = true;
            }
            else if (elapsed < HoldSeconds + FadeOutSeconds)
            {
                // Opacity falls linearly from 1 to 0 over the fade. With 1.65 s elapsed it is 1 -
                // 0.45 / 0.9 = 0.5.
                var opacity = 1.0 - (elapsed - HoldSeconds) / FadeOutSeconds;
                DrawPlayheadIndicator(context, bounds, scrollOffset, zoomX, sampleRate, opacity, _lastPlayheadFraction);
                NeedsFadeRepaint = true;
            }
            else
            {
                // Once the fade has ended, both fields are cleared, so later frames skip this
                // branch and stop asking for repaints.
                _playheadStoppedAt = DateTime.MinValue;
                _lastPlayheadFraction = -1;
            }
        }
    }

    /// <summary>
    /// Draws only the visible samples as one open polyline. The window starts at
    /// floor(scrollOffset) and ends one index past the last visible column. With scroll 10.5, width
    /// 400 and zoom 2, it covers indices 10 to 210, and the first point sits at x = -1, so the line
    /// enters from the left edge. Arrays with fewer than two values draw nothing, not even their
    /// label.
    /// </summary>
    private void DrawLineSeries(DrawingContext context, Rect bounds, float[] data,
        double scrollOffset, double zoomX, Color color, string label, float minValue, float maxValue)
    {
        if (data.Length < 2) return;

        var pen = new Pen(new SolidColorBrush(color, 1.0).ToImmutable(), 1.5);
        var geo = new StreamGeometry();
        using (var geoContext = geo.Open())
        {
            bool first = true;
            int visibleStart = Math.Max(0, (int)scrollOffset);
            int visibleEnd = Math.Min(data.Length, (int)(scrollOffset + bounds.Width / zoomX) + 1);
            for (int i = visibleStart; i < visibleEnd; i++)
            {
                var x = (i - scrollOffset) * zoomX;
                // Values are clamped into the range and y is flipped so larger values sit higher.
                // On LUFS (-60 to 0), -15 gives norm 0.75, so y is a quarter of the height from
                // the top.
                float norm = (data[i] - minValue) / (maxValue - minValue);
                norm = Math.Clamp(norm, 0, 1);
                var y = bounds.Height * (1.0 - norm);
                if (first)
                {
                    geoContext.BeginFigure(new Point(x, y), false);
                    first = false;
                }
                else
                {
                    geoContext.LineTo(new Point(x, y));
                }
            }
            geoContext.EndFigure(false);
        }
        context.DrawGeometry(null, pen, geo);
        DrawOverlayLabel(context, bounds, label, color);
    }

    /// <summary>
    /// Builds a closed shape: up from the bottom edge at the first visible sample, along the data,
    /// then straight down from the last sample. The shape is filled and then outlined.
    /// </summary>
    private void DrawFilledSeries(DrawingContext context, Rect bounds, float[] data,
        double scrollOffset, double zoomX, Color fillColor, Color lineColor, string label,
        float minValue, float maxValue)
    {
        if (data.Length < 2) return;

        var pen = new Pen(new SolidColorBrush(lineColor, 1.0).ToImmutable(), 1.0);
        var brush = new SolidColorBrush(fillColor, 1.0).ToImmutable();
        var geo = new StreamGeometry();
        using (var geoContext = geo.Open())
        {
            int visibleStart = Math.Max(0, (int)scrollOffset);
            int visibleEnd = Math.Min(data.Length, (int)(scrollOffset + bounds.Width / zoomX) + 1);
            var firstX = (visibleStart - scrollOffset) * zoomX;
            geoContext.BeginFigure(new Point(firstX, bounds.Height), true);
            for (int i = visibleStart; i < visibleEnd; i++)
            {
                var x = (i - scrollOffset) * zoomX;
                float norm = (data[i] - minValue) / (maxValue - minValue);
                norm = Math.Clamp(norm, 0, 1);
                var y = bounds.Height * (1.0 - norm);
                geoContext.LineTo(new Point(x, y));
            }
            // Uses the x of the last sample drawn, so the closing edge drops straight down.
            var lastX = (visibleEnd - 1 - scrollOffset) * zoomX;
            geoContext.LineTo(new Point(lastX, bounds.Height));
            geoContext.EndFigure(true);
        }
        context.DrawGeometry(brush, pen, geo);
        DrawOverlayLabel(context, bounds, label, lineColor);
    }

    /// <summary>
    /// Stacks each band's area on top of the bands before it. Each row of EnergyBandData is indexed
    /// in StandardBands order and needs at least that many entries. Heights are scaled so the
    /// tallest visible stack fills 80% of the height. With a maximum total of 10, a band energy of
    /// 2 and a height of 200, the band is 32 px tall.
    /// </summary>
    private void DrawEnergyBands(DrawingContext context, Rect bounds, double scrollOffset, double zoomX)
    {
        if (EnergyBandData.Length < 2)
            return;
        int numBands = MeteringEngine.StandardBands.Length;

        int visibleStart = Math.Max(0, (int)scrollOffset);
        int visibleEnd = Math.Min(EnergyBandData.Length, (int)(scrollOffset + bounds.Width / zoomX) + 1);

        float maxTotalEnergy = 0;
        for (int i = visibleStart; i < visibleEnd; i++)
        {
            float total = 0;
            for (int b = 0; b < numBands; b++)
                total += EnergyBandData[i][b];
            if (total > maxTotalEnergy)
                maxTotalEnergy = total;
        }
        // An all-zero window would divide by zero when scaling, so nothing is drawn, not even the
        // legend.
        if (maxTotalEnergy == 0) return;

        // Holds the current top of the stack for each visible column. It starts at the bottom
        // edge.
        float[] bottomValues = new float[visibleEnd - visibleStart];
        for (int i = 0; i < bottomValues.Length; i++)
            bottomValues[i] = (float)bounds.Height;

        for (int b = 0; b < numBands; b++)
        {
            var (name, _, _, hexColor) = MeteringEngine.StandardBands[b];
            var color = ParseHexColor(hexColor, Alpha(50));
            var borderColor = ParseHexColor(hexColor, Alpha(120));

            var brush = new SolidColorBrush(color, 1.0).ToImmutable();
            var pen = new Pen(new SolidColorBrush(borderColor, 1.0).ToImmutable(), 0.5);

            var geo = new StreamGeometry();
            using (var geoContext = geo.Open())
            {
                var firstX = (visibleStart - scrollOffset) * zoomX;
                // Each band's outline runs forward along the old top of the stack, then backward
                // along the new one, closing into that band's strip.
                geoContext.BeginFigure(new Point(firstX, bottomValues[0]), true);

                for (int i = visibleStart; i < visibleEnd; i++)
                {
                    var x = (i - scrollOffset) * zoomX;
                    geoContext.LineTo(new Point(x, bottomValues[i - visibleStart]));
                }

                var newBottom = new float[visibleEnd - visibleStart];
                for (int i = visibleEnd - visibleStart - 1; i >= 0; i--)
                {
                    int idx = visibleStart + i;
                    var bandEnergy = EnergyBandData[idx][b];
                    float bandHeight = (bandEnergy / maxTotalEnergy) * (float)bounds.Height * 0.8f;
                    newBottom[i] = bottomValues[i] - bandHeight;
                    var x = (idx - scrollOffset) * zoomX;
                    geoContext.LineTo(new Point(x, newBottom[i]));
                }

                geoContext.EndFigure(true);
                // This band's top becomes the base for the next band.
                Array.Copy(newBottom, bottomValues, newBottom.Length);
            }
            context.DrawGeometry(brush, pen, geo);
        }

        // The legend is drawn only after bands were actually stacked.
        DrawBandLegend(context, bounds);
    }

    private void DrawOnsets(DrawingContext context, Rect bounds, double scrollOffset, double zoomX)
    {
        foreach (var onset in OnsetData)
        {
            // FrameIndex uses the same frame units as scrollOffset, and ticks outside the view are
            // skipped. Tick length is 8 px plus Strength times 35% of the height, and base alpha
            // is 140 + Strength * 115 (255 at strength 1). Ticks are drawn from both the top and
            // bottom edges.
            var x = (onset.FrameIndex - scrollOffset) * zoomX;
            if (x < 0 || x > bounds.Width)
                continue;

            var markerHeight = bounds.Height * 0.35;
            var markerPenHeight = 8 + onset.Strength * markerHeight;
            var pen = new Pen(
                new SolidColorBrush(Color.FromArgb(Alpha((byte)(140f + onset.Strength * 115f)), 255, 200, 100), 1.0).ToImmutable(),
                1.5);
            context.DrawLine(pen, new Point(x, 0), new Point(x, markerPenHeight));
            context.DrawLine(pen, new Point(x, bounds.Height), new Point(x, bounds.Height - markerPenHeight));
        }
    }

    /// <summary>
    /// Each call moves the next label down 14 px. The offset carries across frames until
    /// ResetLabelPositions.
    /// </summary>
    private void DrawOverlayLabel(DrawingContext context, Rect bounds, string label, Color color)
    {
        var brush = new SolidColorBrush(color, 1.0).ToImmutable();
        var text = new FormattedText(label, CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight, CachedTypefaceBold, 10, brush);
        double y = 4 + _labelYOffset;
        _labelYOffset += 14;
        var rect = new Rect(4, y - 1, text.Width + 8, text.Height + 2);
        context.DrawRectangle(BgBrush, null, rect, 3, 3);
        context.DrawText(text, new Point(8, y));
    }

    private void DrawBandLegend(DrawingContext context, Rect bounds)
    {
        // Legend rows sit 80 px in from the right edge, 13 px apart. Their alpha of 200 is not
        // scaled by OverlayOpacity.
        double x = bounds.Width - 80;
        double y = 4;
        for (int i = 0; i < MeteringEngine.StandardBands.Length; i++)
        {
            var (name, _, _, hexColor) = MeteringEngine.StandardBands[i];
            var brush = new SolidColorBrush(ParseHexColor(hexColor, 200), 1.0).ToImmutable();
            context.DrawRectangle(brush, null, new Rect(x, y, 10, 10), 2, 2);
            var text = new FormattedText(name, CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight, CachedTypeface, 9,
                _legendTextBrush);
            context.DrawText(text, new Point(x + 14, y - 1));
            y += 13;
        }
    }

    /// <summary>
    /// The offset only grows, so callers reset it before each frame; otherwise labels drift further
    /// down on every repaint.
    /// </summary>
    public void ResetLabelPositions()
    {
        _labelYOffset = 0;
    }

    /// <summary>
    /// Turns the fraction into a frame position and then into x. With fraction 0.25 and 1000
    /// frames, framePos is 250; with scroll 200 and zoom 2, x is 100. The method draws nothing when
    /// the line is off screen, or when there is no frame count.
    /// </summary>
    private void DrawPlayheadIndicator(DrawingContext context, Rect bounds, double scrollOffset, double zoomX, int sampleRate, double opacity = 1.0, double overrideFraction = -1)
    {
        int totalFrames = TotalFftFrames > 0 ? TotalFftFrames : (SpectralCentroidData?.Length ?? 0);
        if (totalFrames == 0) return;

        double fraction = overrideFraction >= 0 ? overrideFraction : PlayheadFraction;
        double framePos = fraction * totalFrames;
        var x = (framePos - scrollOffset) * zoomX;
        if (x < 0 || x > bounds.Width) return;

        // The fade opacity scales the line alpha first, and Alpha then applies OverlayOpacity on
        // top.
        var fadedAlpha = (byte)(200 * opacity);
        var pen = new Pen(new SolidColorBrush(Color.FromArgb(Alpha(fadedAlpha), 255, 255, 255), 1.0).ToImmutable(), 1.0);
        context.DrawLine(pen, new Point(x, 0), new Point(x, bounds.Height));

        var entries = new System.Collections.Generic.List<(string label, string value, Color color)>();
        // The index is clamped to the timeline, and each array is also bounds-checked because it
        // may be shorter than the timeline.
        int frameIdx = Math.Clamp((int)framePos, 0, totalFrames - 1);

        if (ShowSpectralCentroid && SpectralCentroidData != null && frameIdx < SpectralCentroidData.Length)
            entries.Add(("Centroid", $"{SpectralCentroidData[frameIdx]:F0} Hz", Color.FromArgb(255, 150, 130, 82)));
        if (ShowPeakFrequency && PeakFrequencyData != null && frameIdx < PeakFrequencyData.Length)
            entries.Add(("Peak", $"{PeakFrequencyData[frameIdx]:F0} Hz", Color.FromArgb(255, 82, 130, 118)));
        if (ShowLoudness && LoudnessData != null && frameIdx < LoudnessData.Length)
            entries.Add(("LUFS", $"{LoudnessData[frameIdx]:F1} dB", Color.FromArgb(255, 130, 82, 82)));
        if (ShowSpectralRolloff && SpectralRolloffData != null && frameIdx < SpectralRolloffData.Length)
            entries.Add(("Rolloff", $"{SpectralRolloffData[frameIdx]:F0} Hz", Color.FromArgb(255, 139, 105, 155)));

        if (ShowCrestFactor && CrestFactorData != null)
        {
            // Crest uses a fraction of its own length instead, for the same reason RescaledCoords
            // exists.
            int cfIdx = (int)(fraction * CrestFactorData.Length);
            cfIdx = Math.Clamp(cfIdx, 0, CrestFactorData.Length - 1);
            entries.Add(("Crest", $"{CrestFactorData[cfIdx]:F1}", Color.FromArgb(255, 184, 134, 87)));
        }

        if (entries.Count > 0)
        {
            double tooltipX = x + 6;
            // Readout rows start below the stacked labels but do not advance _labelYOffset.
            double nextY = 4 + _labelYOffset;
            // If a 120 px-wide box would overflow the right edge, the readout flips to the left
            // side of the line.
            if (tooltipX + 120 > bounds.Width) tooltipX = x - 126;

            foreach (var (label, value, c) in entries)
            {
                // Row text fades with the playhead opacity only. OverlayOpacity is not applied
                // here.
                var brush = new SolidColorBrush(Color.FromArgb((byte)(c.A * opacity), c.R, c.G, c.B), 1.0).ToImmutable();
                var text = new FormattedText($"{label}: {value}", CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight, CachedTypefaceBold, 10, brush);
                var rect = new Rect(tooltipX - 2, nextY - 1, text.Width + 8, text.Height + 2);
                var bg = new SolidColorBrush(Color.FromArgb((byte)(200 * opacity), 0, 0, 0), 1.0).ToImmutable();
                context.DrawRectangle(bg, null, rect, 3, 3);
                context.DrawText(text, new Point(tooltipX + 2, nextY));
                nextY += 14;
            }
        }
    }

    /// <summary>
    /// Converts timeline scroll and zoom into a shorter or longer array's index space. With 1000
    /// frames and 250 crest entries, the ratio is 0.25: scroll 400 becomes 100 and zoom 2 becomes 8
    /// px per entry, so entry 100 lands at the same x as frame 400.
    /// </summary>
    private void RescaledCoords(int dataLength, double fftScrollOffset, double fftZoomX,
        out double rescaledScroll, out double rescaledZoom)
    {
        int totalFrames = TotalFftFrames > 0 ? TotalFftFrames : (SpectralCentroidData?.Length ?? dataLength);
        if (totalFrames == 0 || dataLength == 0)
        {
            rescaledScroll = fftScrollOffset;
            rescaledZoom = fftZoomX;
            return;
        }
        double ratio = (double)dataLength / totalFrames;
        rescaledScroll = fftScrollOffset * ratio;
        rescaledZoom = fftZoomX / ratio;
    }

    /// <summary>
    /// Both overloads multiply in float and truncate to a byte. The byte overload serves the onset
    /// alpha, which is already a byte.
    /// </summary>
    private byte Alpha(int baseAlpha) => (byte)(baseAlpha * OverlayOpacity);
    private byte Alpha(byte baseAlpha) => (byte)(baseAlpha * OverlayOpacity);

    /// <summary>
    /// Expects six hex digits in RRGGBB order after an optional leading '#'; any characters beyond
    /// the sixth are ignored. Shorter strings make Substring throw, and non-hex digits make
    /// Convert.ToByte throw.
    /// </summary>
    private static Color ParseHexColor(string hex, byte alpha)
    {
        hex = hex.TrimStart('#');
        byte r = Convert.ToByte(hex.Substring(0, 2), 16);
        byte g = Convert.ToByte(hex.Substring(2, 2), 16);
        byte b = Convert.ToByte(hex.Substring(4, 2), 16);
        return Color.FromArgb(alpha, r, g, b);
    }
}
