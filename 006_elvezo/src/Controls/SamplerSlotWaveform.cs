/*
 * Draws a compact peak waveform of an audio file and lets the user set a trigger position or a
 * play region on it with the mouse. Setting FilePath starts a background decode through BASS that
 * reduces the file to 200 normalized peak values, which Render mirrors around the vertical centre
 * as one filled shape. The playhead, trigger marker, play region and a second tinted region are
 * all styled properties holding fractions 0..1 of the control width, so Render multiplies them by
 * the current width on every pass. The pointer handlers keep drag state in private fields from
 * press through move to release, preview the region while dragging and commit it only on release.
 * After committing they raise RegionChanged and TrigPositionChanged so the owner can store the new
 * values.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Un4seen.Bass;
using static elvezo.Helper.Utils;

namespace elvezo.Controls;

/// <summary>
/// A custom waveform control for displaying sampler slot audio waveforms.
/// Responds to mouse input to set/adjust the TRIG-POS marker and arbitrary play regions.
/// </summary>
public class SamplerSlotWaveform : Control
{
    /// <summary>
    /// Peak amplitude per column, scaled so the loudest column is 1.0; null when no file is set or
    /// loading failed.
    /// </summary>
    private float[]? _waveformData;
    /// <summary>
    /// Kept equal to the length of _waveformData, or 0 when it is null; Render draws the waveform
    /// only when this is above zero.
    /// </summary>
    private int _sampleCount;
    /// <summary>
    /// Path of the most recent load request, set before the background decode starts so that a
    /// finished decode can tell whether a newer request has replaced it.
    /// </summary>
    private string? _filePath;
    /// <summary>
    /// True while a decode is running; Render shows the loading text only when this is set and no
    /// waveform data exists yet.
    /// </summary>
    private bool _isLoading;

    // Drag state for setting/adjusting trigger position or region
    private bool _isDragging;
    /// <summary>
    /// For handle drags this holds the edge's position at press time rather than the pointer
    /// position. After a plain click it becomes the trigger position.
    /// </summary>
    private double _dragStartX;      // Starting X position (normalized 0-1)
    private double _dragCurrentX;    // Current X position (normalized 0-1)
    /// <summary>
    /// A fraction of the control width: on a 400 px wide control, 0.02 is 8 px. It is both the
    /// smallest region a drag creates and the gap the handles keep between start and end.
    /// </summary>
    private const double MinDragThreshold = 0.02; // Minimum drag distance to create a region (2%)
    /// <summary>
    /// NewRegion covers both a fresh drag and a plain click; release decides which one it was from
    /// the distance travelled.
    /// </summary>
    private enum DragMode { None, NewRegion, StartHandle, EndHandle }
    private DragMode _dragMode = DragMode.None;
    /// <summary>
    /// Unlike the other drag values this is in pixels, so the grab zone around each edge stays 8 px
    /// wide whatever the control width.
    /// </summary>
    private const double HandleHitDistance = 8; // pixels

    // Brushes
    private IBrush? _waveformBrush;
    private IBrush? _playheadBrush;
    private IBrush? _trigMarkerBrush;
    private IBrush? _backgroundBrush;
    private IBrush? _regionBrush;
    private IBrush? _regionOutsideBrush;
    private IBrush? _rrRegionBrush;
    /// <summary>
    /// All pens and brushes are rebuilt together by UpdateBrushes; only the waveform fill depends
    /// on WaveformColor.
    /// </summary>
    private Pen? _playheadPen;
    private Pen? _trigMarkerPen;
    private Pen? _regionBorderPen;
    private Pen? _rrRegionBorderPen;

    /// <summary>
    /// Base colour. The waveform is filled 40 brighter per channel, so the default (100,100,110)
    /// draws as (140,140,150).
    /// </summary>
    public static readonly StyledProperty<Color> WaveformColorProperty =
        AvaloniaProperty.Register<SamplerSlotWaveform, Color>(nameof(WaveformColor), Color.FromRgb(100, 100, 110));

    /// <summary>
    /// Changing this starts LoadWaveformAsync; a null, empty or missing path clears the waveform.
    /// </summary>
    public static readonly StyledProperty<string?> FilePathProperty =
        AvaloniaProperty.Register<SamplerSlotWaveform, string?>(nameof(FilePath));

    /// <summary>
    /// Fraction 0..1 of the width; drawn only while IsPlaying is true and the value lies within
    /// 0..1 inclusive.
    /// </summary>
    public static readonly StyledProperty<double> PlayheadPositionProperty =
        AvaloniaProperty.Register<SamplerSlotWaveform, double>(nameof(PlayheadPosition), 0.0);

    public static readonly StyledProperty<bool> IsPlayingProperty =
        AvaloniaProperty.Register<SamplerSlotWaveform, bool>(nameof(IsPlaying), false);

    /// <summary>
    /// Fraction 0..1, written by the pointer handlers; drawn only when strictly between 0 and 1 and
    /// no region is set.
    /// </summary>
    public static readonly StyledProperty<double> TrigPositionProperty =
        AvaloniaProperty.Register<SamplerSlotWaveform, double>(nameof(TrigPosition), 0.0);

    public static readonly StyledProperty<bool> HasTrigMarkerProperty =
        AvaloniaProperty.Register<SamplerSlotWaveform, bool>(nameof(HasTrigMarker), false);

    // Region bracket properties (arbitrary play region)
    public static readonly StyledProperty<double> RegionStartProperty =
        AvaloniaProperty.Register<SamplerSlotWaveform, double>(nameof(RegionStart), 0.0);

    /// <summary>
    /// Defaults to 1, so RegionStart..RegionEnd spans the whole sample when no region is set; the
    /// handlers also reset it to 1 when clearing.
    /// </summary>
    public static readonly StyledProperty<double> RegionEndProperty =
        AvaloniaProperty.Register<SamplerSlotWaveform, double>(nameof(RegionEnd), 1.0);

    public static readonly StyledProperty<bool> HasRegionProperty =
        AvaloniaProperty.Register<SamplerSlotWaveform, bool>(nameof(HasRegion), false);

    /// <summary>
    /// A second region that the mouse handlers never change; it is only drawn, as a tinted
    /// rectangle, when HasRRRegion is set and its end lies past its start.
    /// </summary>
    public static readonly StyledProperty<double> RRRegionStartProperty =
        AvaloniaProperty.Register<SamplerSlotWaveform, double>(nameof(RRRegionStart), 0.0);

    public static readonly StyledProperty<double> RRRegionEndProperty =
        AvaloniaProperty.Register<SamplerSlotWaveform, double>(nameof(RRRegionEnd), 0.0);

    public static readonly StyledProperty<bool> HasRRRegionProperty =
        AvaloniaProperty.Register<SamplerSlotWaveform, bool>(nameof(HasRRRegion), false);

    public Color WaveformColor
    {
        get => GetValue(WaveformColorProperty);
        set => SetValue(WaveformColorProperty, value);
    }

    public string? FilePath
    {
        get => GetValue(FilePathProperty);
        set => SetValue(FilePathProperty, value);
    }

    public double PlayheadPosition
    {
        get => GetValue(PlayheadPositionProperty);
        set => SetValue(PlayheadPositionProperty, value);
    }

    public bool IsPlaying
    {
        get => GetValue(IsPlayingProperty);
        set => SetValue(IsPlayingProperty, value);
    }

    public double TrigPosition
    {
        get => GetValue(TrigPositionProperty);
        set => SetValue(TrigPositionProperty, value);
    }

    public bool HasTrigMarker
    {
        get => GetValue(HasTrigMarkerProperty);
        set => SetValue(HasTrigMarkerProperty, value);
    }

    public double RegionStart
    {
        get => GetValue(RegionStartProperty);
        set => SetValue(RegionStartProperty, value);
    }

    public double RegionEnd
    {
        get => GetValue(RegionEndProperty);
        set => SetValue(RegionEndProperty, value);
    }

    public bool HasRegion
    {
        get => GetValue(HasRegionProperty);
        set => SetValue(HasRegionProperty, value);
    }

    public double RRRegionStart
    {
        get => GetValue(RRRegionStartProperty);
        set => SetValue(RRRegionStartProperty, value);
    }

    public double RRRegionEnd
    {
        get => GetValue(RRRegionEndProperty);
        set => SetValue(RRRegionEndProperty, value);
    }

    public bool HasRRRegion
    {
        get => GetValue(HasRRRegionProperty);
        set => SetValue(HasRRRegionProperty, value);
    }

    static SamplerSlotWaveform()
    {
        // A change to any listed property invalidates the visual. This also covers the region
        // properties that OnPropertyChanged does not handle.
        AffectsRender<SamplerSlotWaveform>(
            WaveformColorProperty,
            FilePathProperty,
            PlayheadPositionProperty,
            IsPlayingProperty,
            TrigPositionProperty,
            HasTrigMarkerProperty,
            RegionStartProperty,
            RegionEndProperty,
            HasRegionProperty,
            RRRegionStartProperty,
            RRRegionEndProperty,
            HasRRRegionProperty);
    }

    public SamplerSlotWaveform()
    {
        // The brushes must exist before the first Render, which dereferences the pens with the
        // null-forgiving operator.
        UpdateBrushes();
        
        // Subscribe to property changes
        PropertyChanged += OnPropertyChanged;
    }

    /// <summary>
    /// Handles the side effects beyond a redraw: a colour change rebuilds the brushes, and a new
    /// FilePath starts an asynchronous load.
    /// </summary>
    private void OnPropertyChanged(object? sender, Avalonia.AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == WaveformColorProperty)
        {
            UpdateBrushes();
            InvalidateVisual();
        }
        else if (e.Property == FilePathProperty)
        {
            // Not awaited. LoadWaveformAsync is async void and logs its own errors, so a failed
            // load cannot throw back into the property system.
            LoadWaveformAsync(e.NewValue as string);
        }
        else if (e.Property == PlayheadPositionProperty || e.Property == IsPlayingProperty ||
                 e.Property == TrigPositionProperty || e.Property == HasTrigMarkerProperty)
        {
            InvalidateVisual();
        }
    }

    private void UpdateBrushes()
    {
        var color = WaveformColor;
        // Each channel gains 40 and is capped at 255 before the byte cast, so it cannot wrap: 230
        // becomes 255, not 14.
        var brighterColor = Color.FromRgb(
            (byte)Math.Min(255, color.R + 40),
            (byte)Math.Min(255, color.G + 40),
            (byte)Math.Min(255, color.B + 40));
        
        _waveformBrush = new SolidColorBrush(brighterColor);
        _playheadBrush = new SolidColorBrush(Colors.White);
        _trigMarkerBrush = new SolidColorBrush(Color.FromRgb(255, 200, 100)); // Orange for TRIG marker
        _backgroundBrush = new SolidColorBrush(Color.FromArgb(80, 0, 0, 0));
        _regionBrush = new SolidColorBrush(Color.FromArgb(60, 255, 200, 100)); // Semi-transparent orange for region
        _regionOutsideBrush = new SolidColorBrush(Color.FromArgb(120, 0, 0, 0)); // Dimmed outside region
        _playheadPen = new Pen(_playheadBrush, 2);
        _trigMarkerPen = new Pen(_trigMarkerBrush, 2);
        _regionBorderPen = new Pen(new SolidColorBrush(Color.FromRgb(255, 200, 100)), 1);
        _rrRegionBrush = new SolidColorBrush(Color.FromArgb(48, 205, 160, 160)); // Mellow dusty mauve-red for RR region
        _rrRegionBorderPen = new Pen(new SolidColorBrush(Color.FromArgb(128, 205, 160, 160)), 1);
    }

    /// <summary>
    /// Loads peaks off the UI thread. A later call with another path overwrites _filePath, and the
    /// earlier decode's result is then dropped by the check after the await. Only the latest
    /// request's data is stored, and the previous waveform stays on screen until the new one
    /// arrives.
    /// </summary>
    private async void LoadWaveformAsync(string? filePath)
    {
        // A null, empty or non-existent path clears the cached data and the remembered path, then
        // redraws at once without decoding.
        if (string.IsNullOrEmpty(filePath) || !System.IO.File.Exists(filePath))
        {
            _waveformData = null;
            _sampleCount = 0;
            _filePath = null;
            InvalidateVisual();
            return;
        }

        // Setting the same path again after a successful load skips the decode; after a failed
        // load, data is null and the file is decoded again.
        if (_filePath == filePath && _waveformData != null)
            return;

        _isLoading = true;
        _filePath = filePath;

        try
        {
            var data = await Task.Run(() => GenerateWaveformData(filePath));
            // Compares with the field, which a newer call may have changed while this one awaited.
            if (_filePath == filePath) // Still the same file
            {
                _waveformData = data;
                _sampleCount = data?.Length ?? 0;
            }
        }
        catch (Exception ex)
        {
            DeepLogWrite($"SamplerSlotWaveform: Error loading waveform: {ex.Message}");
            _waveformData = null;
            _sampleCount = 0;
        }
        finally
        {
            _isLoading = false;
            // The redraw is marshalled to the UI thread and runs on success, on failure and on a
            // dropped stale result.
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => InvalidateVisual());
        }
    }

    /// <summary>
    /// Decodes the whole file as mono 32-bit floats and splits it into 200 equal chunks, keeping
    /// the absolute peak of each. Example: a length of 1,000,000 bytes is 250,000 samples, so each
    /// point covers 1,250 samples. Returns null when the stream cannot be created, the length is
    /// not positive, or an exception is thrown.
    /// </summary>
    private float[]? GenerateWaveformData(string filePath)
    {
        try
        {
            // The decode flag makes BASS produce data only through ChannelGetData. The float and
            // mono flags let the code treat the byte length as one 4-byte value per frame.
            int stream = Bass.BASS_StreamCreateFile(filePath, 0, 0, 
                BASSFlag.BASS_STREAM_DECODE | BASSFlag.BASS_SAMPLE_FLOAT | BASSFlag.BASS_SAMPLE_MONO);
            
            if (stream == 0)
            {
                DeepLogWrite($"SamplerSlotWaveform: Failed to create stream for {filePath}: {Bass.BASS_ErrorGetCode()}");
                return null;
            }

            try
            {
                long length = Bass.BASS_ChannelGetLength(stream);
                if (length <= 0)
                    return null;

                BASS_CHANNELINFO chanInfo = new BASS_CHANNELINFO();
                Bass.BASS_ChannelGetInfo(stream, chanInfo);

                int bytesPerSample = 4; // 32-bit float
                // ChannelGetLength returns bytes, so dividing by 4 gives the number of float
                // samples.
                long totalSamples = length / bytesPerSample;
                
                // Sample ~200 points across the file
                int targetSamples = 200;
                // Math.Max keeps at least one sample per point. A file shorter than 200 samples
                // yields one sample per point, and the points after the data runs out stay zero.
                int samplesPerPoint = (int)Math.Max(1, totalSamples / targetSamples);

                var resultData = new float[targetSamples];
                var buffer = new float[samplesPerPoint];

                for (int p = 0; p < targetSamples; p++)
                {
                    // Each call continues where the previous one stopped, so successive points
                    // cover consecutive chunks. The length argument is in bytes.
                    int bytesRead = Bass.BASS_ChannelGetData(stream, buffer, samplesPerPoint * bytesPerSample);
                    // Zero or a negative result ends reading; points not yet filled keep their
                    // initial zero.
                    if (bytesRead <= 0)
                        break;

                    int floatSamples = bytesRead / bytesPerSample;
                    float peak = 0;

                    for (int i = 0; i < floatSamples; i++)
                    {
                        float val = Math.Abs(buffer[i]);
                        if (val > peak)
                            peak = val;
                    }

                    resultData[p] = peak;
                }

                // Normalize
                float maxVal = 0;
                foreach (var val in resultData)
                {
                    if (val > maxVal)
                        maxVal = val;
                }

                // An all-silent file has a maximum of 0 and is returned unscaled, which avoids
                // dividing by zero.
                if (maxVal > 0)
                {
                    for (int i = 0; i < resultData.Length; i++)
                        resultData[i] /= maxVal;
                }

                return resultData;
            }
            finally
            {
                // Frees the stream on every exit from the inner block, including the early null
                // return for an empty length.
                Bass.BASS_StreamFree(stream);
            }
        }
        catch (Exception ex)
        {
            DeepLogWrite($"SamplerSlotWaveform: Error generating waveform data: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Draws in layers: background, waveform, region shading and borders, RR region, trigger
    /// marker, then playhead, so each later layer covers the earlier ones. Every position is a
    /// fraction multiplied by the current width, so a resize needs no recalculation.
    /// </summary>
    public override void Render(DrawingContext context)
    {
        base.Render(context);

        var bounds = Bounds;
        double width = bounds.Width;
        double height = bounds.Height;

        // A control with no layout size draws nothing.
        if (width <= 0 || height <= 0)
            return;

        // Draw background
        context.DrawRectangle(_backgroundBrush, null, 
            new Avalonia.Rect(0, 0, width, height), 4, 4);

        // Draw waveform
        if (_waveformData != null && _sampleCount > 0)
        {
            double midY = height / 2;
            // Leaves a 2 px margin so that a peak of 1.0 stays inside the top and bottom edges.
            double amplitude = height / 2 - 2;
            // Example: a width of 400 and 200 points give a step of 2 px, so the last point sits
            // at x = 398.
            double step = width / _sampleCount;

            var geometry = new StreamGeometry();
            using (var ctx = geometry.Open())
            {
                bool first = true;

                // Draw top half
                for (int i = 0; i < _sampleCount; i++)
                {
                    double x = i * step;
                    double y = midY - (_waveformData[i] * amplitude);

                    if (first)
                    {
                        // The figure begins on the centre line at the first point's x, so the
                        // filled shape starts and ends on the axis.
                        ctx.BeginFigure(new Point(x, midY), true);
                        first = false;
                    }
                    ctx.LineTo(new Point(x, y));
                }

                // Draw bottom half (mirrored)
                for (int i = _sampleCount - 1; i >= 0; i--)
                {
                    // The bottom edge walks the same points right to left, mirrored below the
                    // centre, so the top and bottom edges join into one closed outline.
                    double x = i * step;
                    double y = midY + (_waveformData[i] * amplitude);
                    ctx.LineTo(new Point(x, y));
                }

                // Closing the figure joins the last bottom point back to the starting centre
                // point.
                ctx.EndFigure(true);
            }

            context.DrawGeometry(_waveformBrush, null, geometry);
        }
        else if (_isLoading)
        {
            // Loading indicator
            var brush = new SolidColorBrush(Color.FromArgb(128, 255, 255, 255));
            // This text appears only while a decode runs and there is no data yet, so it shows on
            // the first load, not when switching files.
            var typeface = new Typeface("Segoe UI");
            var text = new FormattedText(
                "Loading...",
                System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                typeface,
                10.0,
                brush);
            
            context.DrawText(text, new Point(
                (width - text.Width) / 2,
                (height - text.Height) / 2));
        }

        // Draw region with handles (arbitrary play region)
        bool showRegion = false;
        double regionStart = 0, regionEnd = 1;
        // During a drag the preview comes from the drag fields; the region properties change only
        // on release.
        if (_isDragging)
        {
            if (_dragMode == DragMode.StartHandle)
            {
                // The preview keeps the start at least MinDragThreshold left of the end, the same
                // limit applied on release.
                regionStart = Math.Min(_dragCurrentX, RegionEnd - MinDragThreshold);
                regionEnd = RegionEnd;
                showRegion = true;
            }
            else if (_dragMode == DragMode.EndHandle)
            {
                regionStart = RegionStart;
                regionEnd = Math.Max(_dragCurrentX, RegionStart + MinDragThreshold);
                showRegion = true;
            }
            else
            {
                regionStart = Math.Min(_dragStartX, _dragCurrentX);
                regionEnd = Math.Max(_dragStartX, _dragCurrentX);
                // A fresh drag shows nothing until the pointer has moved more than 2% of the
                // width, so a plain click draws no region.
                showRegion = Math.Abs(_dragCurrentX - _dragStartX) > MinDragThreshold;
            }
        }
        else if (HasRegion && RegionEnd > RegionStart)
        {
            regionStart = RegionStart;
            regionEnd = RegionEnd;
            showRegion = true;
        }
        else
        {
            regionStart = 0;
            regionEnd = 1;
        }
        // Outside a drag, a region is drawn only when HasRegion is set and its end lies past its
        // start; the default 0..1 span is never shaded.
        if (showRegion)
        {
            double startX = regionStart * width;
            double endX = regionEnd * width;

            // Draw shaded areas outside region
            if (startX > 0)
                context.DrawRectangle(_regionOutsideBrush, null, new Avalonia.Rect(0, 0, startX, height));
            // A side is shaded only when the region leaves some width there.
            if (endX < width)
                context.DrawRectangle(_regionOutsideBrush, null, new Avalonia.Rect(endX, 0, width - endX, height));

            // Draw region borders
            context.DrawLine(_regionBorderPen!, new Point(startX, 0), new Point(startX, height));
            context.DrawLine(_regionBorderPen!, new Point(endX, 0), new Point(endX, height));
        }

        // Draw RR region as a tinted underlay
        if (HasRRRegion && RRRegionEnd > RRRegionStart)
        {
            // Drawn after the region shading, so the tint appears on top of it.
            double rrStartX = RRRegionStart * width;
            double rrEndX = RRRegionEnd * width;
            double rrWidth = rrEndX - rrStartX;
            if (rrWidth > 0)
            {
                context.DrawRectangle(_rrRegionBrush, _rrRegionBorderPen, new Avalonia.Rect(rrStartX, 0, rrWidth, height), 2, 2);
            }
        }

        // Draw TRIG marker if set
        if (HasTrigMarker && TrigPosition > 0 && TrigPosition < 1 && !HasRegion)
        {
            // Hidden whenever a region exists, because the handlers place the trigger at the
            // region's start, where the left border already sits. Positions of exactly 0 or 1 are
            // not drawn.
            double trigX = TrigPosition * width;
            context.DrawLine(_trigMarkerPen!, 
                new Point(trigX, 0), 
                new Point(trigX, height));
        }

        // Draw playhead
        if (IsPlaying && PlayheadPosition >= 0 && PlayheadPosition <= 1)
        {
            // The playhead is drawn last, so it stays visible over every marker.
            double playheadX = PlayheadPosition * width;
            context.DrawLine(_playheadPen!, 
                new Point(playheadX, 0), 
                new Point(playheadX, height));
        }
    }

    /// <summary>
    /// Handles pointer press to start setting the trigger position or drag a region.
    /// </summary>
    protected override void OnPointerPressed(Avalonia.Input.PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);

        var point = e.GetPosition(this);
        // Converted to a fraction of the width and clamped, so a press at or beyond an edge maps
        // to 0 or 1.
        var relativeX = Math.Clamp(point.X / Bounds.Width, 0, 1);
        double pixelX = point.X;

        var properties = e.GetCurrentPoint(this).Properties;
        if (properties.IsLeftButtonPressed)
        {
            // Check if near handles first
            if (HasRegion && RegionEnd > RegionStart)
            {
                // Hit-testing uses pixels. The start handle is tested first, so when both edges
                // lie within 8 px of the pointer, as on a very narrow region, the start handle is
                // grabbed.
                double startPx = RegionStart * Bounds.Width;
                double endPx = RegionEnd * Bounds.Width;
                if (Math.Abs(pixelX - startPx) <= HandleHitDistance)
                {
                    _dragMode = DragMode.StartHandle;
                    _isDragging = true;
                    _dragStartX = RegionStart;
                    _dragCurrentX = relativeX;
                    // Capturing keeps move and release events coming to this control even when the
                    // pointer leaves it during a drag.
                    e.Pointer.Capture(this);
                    e.Handled = true;
                    InvalidateVisual();
                    return;
                }
                if (Math.Abs(pixelX - endPx) <= HandleHitDistance)
                {
                    _dragMode = DragMode.EndHandle;
                    _isDragging = true;
                    _dragStartX = RegionEnd;
                    _dragCurrentX = relativeX;
                    e.Pointer.Capture(this);
                    e.Handled = true;
                    InvalidateVisual();
                    return;
                }
            }

            // Not near a handle: start new region drag
            _dragMode = DragMode.NewRegion;
            _isDragging = true;
            // Start and current are both the press point; release decides from the distance
            // travelled whether this was a click or a drag.
            _dragStartX = relativeX;
            _dragCurrentX = relativeX;
            e.Pointer.Capture(this);
            e.Handled = true;
        }
        else if (properties.IsRightButtonPressed)
        {
            // Right-click clears the region and trigger marker
            RegionStart = 0;
            // Right-click resets to the whole sample and raises both events, even when nothing was
            // set.
            RegionEnd = 1;
            HasRegion = false;
            TrigPosition = 0;
            HasTrigMarker = false;
            OnRegionChanged();
            OnTrigPositionChanged();
            e.Handled = true;
        }

        // Redraws after either button; other buttons cause only this redraw.
        InvalidateVisual();
    }

    /// <summary>
    /// Handles pointer move for drag and handle hover cursor changes.
    /// </summary>
    protected override void OnPointerMoved(Avalonia.Input.PointerEventArgs e)
    {
        base.OnPointerMoved(e);

        var point = e.GetPosition(this);
        double pixelX = point.X;

        if (_isDragging)
        {
            // While dragging, only the current position changes; the properties stay as they were
            // until release.
            _dragCurrentX = Math.Clamp(point.X / Bounds.Width, 0, 1);
            InvalidateVisual();
            return;
        }

        // Not dragging: adjust cursor if near region edges
        if (HasRegion && RegionEnd > RegionStart)
        {
            double startPx = RegionStart * Bounds.Width;
            double endPx = RegionEnd * Bounds.Width;
            // Uses the same 8 px zone as the press hit-test, so the resize cursor appears exactly
            // where a press would grab a handle.
            if (Math.Abs(pixelX - startPx) <= HandleHitDistance || Math.Abs(pixelX - endPx) <= HandleHitDistance)
            {
                Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.SizeWestEast);
            }
            else
            {
                Cursor = Avalonia.Input.Cursor.Default;
            }
        }
        else
        {
            Cursor = Avalonia.Input.Cursor.Default;
        }
    }

    /// <summary>
    /// Resets cursor when pointer exits to default state.
    /// </summary>
    protected override void OnPointerExited(Avalonia.Input.PointerEventArgs e)
    {
        base.OnPointerExited(e);
        Cursor = Avalonia.Input.Cursor.Default;
    }

    /// <summary>
    /// Handles pointer release to finish region drag or handle adjustment.
    /// </summary>
    protected override void OnPointerReleased(Avalonia.Input.PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);

        if (_isDragging)
        {
            _isDragging = false;
            // The drag flag is cleared before capture is released, so OnPointerCaptureLost, if it
            // runs for this release, finds no drag to cancel.
            e.Pointer.Capture(null);

            var point = e.GetPosition(this);
            // The committed value comes from the release position, not from the last move.
            var relativeX = Math.Clamp(point.X / Bounds.Width, 0, 1);

            if (_dragMode == DragMode.StartHandle)
            {
                // Adjust start while respecting end
                double adjusted = Math.Min(relativeX, RegionEnd - MinDragThreshold);
                // Example: with RegionEnd at 0.5, a release at 0.49 gives min(0.49, 0.48) = 0.48.
                adjusted = Math.Max(0, adjusted);
                RegionStart = adjusted;
                // TRIG-POS should align to region start
                TrigPosition = RegionStart;
                // Moving the start also moves the trigger marker to the new start.
                HasTrigMarker = true;
                OnRegionChanged();
                // Both events fire after every property is set, so handlers read the final values.
                OnTrigPositionChanged();
                DeepLogWrite($"SamplerSlotWaveform: Region start adjusted to {RegionStart:F3}");
            }
            else if (_dragMode == DragMode.EndHandle)
            {
                // Adjust end while respecting start
                double adjusted = Math.Max(relativeX, RegionStart + MinDragThreshold);
                // Example: with RegionStart at 0.3, a release at 0.31 gives 0.32. The trigger
                // position is left unchanged.
                adjusted = Math.Min(1, adjusted);
                RegionEnd = adjusted;
                OnRegionChanged();
                DeepLogWrite($"SamplerSlotWaveform: Region end adjusted to {RegionEnd:F3}");
            }
            else if (Math.Abs(relativeX - _dragStartX) >= MinDragThreshold)
            {
                // New region created by drag
                double startPos = Math.Min(_dragStartX, relativeX);
                // The drag direction does not matter: dragging from 0.6 back to 0.2 gives the
                // region 0.2..0.6.
                double endPos = Math.Max(_dragStartX, relativeX);

                RegionStart = startPos;
                RegionEnd = endPos;
                HasRegion = true;

                // TRIG-POS aligns to region start
                TrigPosition = RegionStart;
                HasTrigMarker = true;

                OnRegionChanged();
                OnTrigPositionChanged();
                DeepLogWrite($"SamplerSlotWaveform: Region set {RegionStart:F3} to {RegionEnd:F3}");
            }
            else
            {
                // Single click without drag - set TRIG-POS only
                TrigPosition = _dragStartX;
                // The trigger goes to the press point, not the release point, so small pointer
                // jitter during the click is ignored.
                HasTrigMarker = true;
                // Clear region when setting trigger point
                if (HasRegion)
                {
                    // Setting a lone trigger removes any region and restores the full 0..1 span.
                    RegionStart = 0;
                    RegionEnd = 1;
                    HasRegion = false;
                    OnRegionChanged();
                }
                OnTrigPositionChanged();
            }

            _dragMode = DragMode.None;
            e.Handled = true;
            InvalidateVisual();
        }
    }

    /// <summary>
    /// Handles pointer capture lost to clean up state.
    /// </summary>
    protected override void OnPointerCaptureLost(Avalonia.Input.PointerCaptureLostEventArgs e)
    {
        // Losing capture mid-drag abandons the drag. No property changes and no event fires, so
        // the next redraw shows the last committed region.
        base.OnPointerCaptureLost(e);
        if (_isDragging)
        {
            _isDragging = false;
            _dragMode = DragMode.None;
            Cursor = Avalonia.Input.Cursor.Default;
            InvalidateVisual();
        }
    }

    /// <summary>
    /// Fires when the TRIG-POS position changes from user interaction.
    /// </summary>
    public event EventHandler<TrigPositionChangedEventArgs>? TrigPositionChanged;

    /// <summary>
    /// Within this class only the pointer handlers call this, so setting TrigPosition from code or
    /// a binding does not raise the event.
    /// </summary>
    protected virtual void OnTrigPositionChanged()
    {
        TrigPositionChanged?.Invoke(this, new TrigPositionChangedEventArgs(TrigPosition, HasTrigMarker));
    }

    /// <summary>
    /// Fires when the play region changes from user interaction.
    /// </summary>
    public event EventHandler<RegionChangedEventArgs>? RegionChanged;

    /// <summary>
    /// HasRegion is not in the arguments; after a region is cleared, receivers get Start 0 and End
    /// 1.
    /// </summary>
    protected virtual void OnRegionChanged()
    {
        RegionChanged?.Invoke(this, new RegionChangedEventArgs(RegionStart, RegionEnd));
    }

    /// <summary>
    /// Clears the waveform data.
    /// </summary>
    public void Clear()
    {
        // Resets the loaded data, the playback state and the user's marks. It leaves the RR region
        // and the FilePath property unchanged and raises no events.
        _waveformData = null;
        _sampleCount = 0;
        _filePath = null;
        _isDragging = false;
        PlayheadPosition = 0;
        IsPlaying = false;
        TrigPosition = 0;
        HasTrigMarker = false;
        RegionStart = 0;
        RegionEnd = 1;
        HasRegion = false;
        InvalidateVisual();
    }
}

/// <summary>
/// Event args for TRIG-POS position changes.
/// </summary>
public class TrigPositionChangedEventArgs : EventArgs
{
    /// <summary>
    /// The TrigPosition value, as a fraction 0..1 of the width, at the moment the event was raised.
    /// </summary>
    public double Position { get; }
    public bool HasMarker { get; }

    public TrigPositionChangedEventArgs(double position, bool hasMarker)
    {
        Position = position;
        HasMarker = hasMarker;
    }
}

/// <summary>
/// Event args for play region bracket changes.
/// </summary>
public class RegionChangedEventArgs : EventArgs
{
    /// <summary>
    /// Fractions 0..1 of the width; 0 and 1 also mean that the region was cleared.
    /// </summary>
    public double Start { get; }
    public double End { get; }

    public RegionChangedEventArgs(double start, double end)
    {
        Start = start;
        End = end;
    }
}
