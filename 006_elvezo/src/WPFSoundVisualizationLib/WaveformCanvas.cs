/*
 * Draws an Avalonia control that shows either a multi-channel audio waveform or a pre-rendered
 * spectrogram, with optional real-time FFT bars and metering overlays on top. Render picks the
 * mode from showSpectrogram. In waveform mode it reads per-channel polygon point lists held in
 * public fields and lays each channel out in a lane 2·height tall. It draws either filled gradient
 * envelopes or, when a temporary detail view is active and few points are visible, one smoothed
 * curve per channel. Layout relies on shared singletons: WaveformViewModel for the extract-button
 * panel, zoom window and deleted regions, the options object for button placement, MyWaveForm for
 * the point count and WaveformTimeline for margin and width. After drawing, it posts
 * bookmark-margin updates to the UI thread only when layout inputs change, and the metering
 * overlay can schedule further repaints while its fades run.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace elvezo.WPFSoundVisualizationLib
{
    /// <summary>
    /// A waveform-mode render draws nothing beyond the base control unless both polygon lists hold
    /// at least one polygon with points and soundPlayer is set.
    /// </summary>
    public class WaveformCanvas : Control
    {
        //data
        public List<Avalonia.Controls.Shapes.Polygon> plgTopList = new List<Avalonia.Controls.Shapes.Polygon>();
        /// <summary>
        /// Index i of plgTopList and plgBottomList holds channel i's upper and lower envelope, with
        /// Y values in lane space centred on (2i+1)·height; Render adds the extract-button offset
        /// when drawing. Every polygon is read up to the point count of plgTopList[0], so each must
        /// have at least that many points, or the frame ends in Render's catch.
        /// </summary>
        public List<Avalonia.Controls.Shapes.Polygon> plgBottomList = new List<Avalonia.Controls.Shapes.Polygon>();
        

        //player
        public IWaveformPlayer soundPlayer;

        public bool bMouseWheelZooming = false;
        /// <summary>
        /// Multiplies the lane half-height to give maxheight, which in this file sets only the span
        /// of the envelope gradients; the polygon points are not scaled here. Example: height 50
        /// and gain 2 give a 100-pixel gradient span.
        /// </summary>
        public double gain = 1;

        //colors

        public Avalonia.Media.Color _colorMargin;
        /// <summary>
        /// Base envelope colours. Render copies them into locals each frame and derives variants
        /// with alpha forced to 65 for dimmed channels.
        /// </summary>
        public Color _colorCenter;
        public Color _colorEnvelopPos;
        public Color _colorEnvelopNeg;

        /// <summary>
        /// 1-based channel numbers drawn with the faded alpha-65 pens and brushes; consulted only
        /// while highlightSelChannel is 0.
        /// </summary>
        public List<int> dimSelChannels = new List<int>();
        /// <summary>
        /// 1-based channel to emphasise. Any value above 0 dims every other channel and overrides
        /// dimSelChannels, and 0 means no single highlight. Example: 2 keeps channel index 1 at
        /// full colour.
        /// </summary>
        public Int32 highlightSelChannel = 0;

        /// <summary>
        /// Reference to the metering overlay renderer for drawing FFT spectrum,
        /// panning indicators, phase correlation, and peak dots on waveform lanes.
        /// </summary>
        public elvezo.Controls.MeteringOverlayRenderer meteringOverlay;

        /// <summary>Whether to show the real-time FFT spectrum overlay at the bottom of the waveform.</summary>
        public bool showRealtimeFFT = false;

        /// <summary>Opacity of the real-time FFT overlay (0-255). 100 ≈ 39%.</summary>
        public byte realtimeFFTOpacity = 100;

        /// <summary>
        /// Nyquist frequency (sample_rate / 2) used to place the frequency labels
        /// of the spectrogram view.
        /// </summary>
        public float nyquistFrequency = 24000f;

        // Reusable font/text resources to avoid per-frame allocations
        private static readonly Typeface _freqLabelTypeface = new Typeface("Segoe UI", FontStyle.Normal, FontWeight.Normal, FontStretch.Normal);
        /// <summary>
        /// Shared by all instances; the label and background brushes are semi-transparent (alpha
        /// 180 and 120) so labels stay readable over a bright spectrogram.
        /// </summary>
        private static readonly SolidColorBrush _freqLabelBrush = new SolidColorBrush(Avalonia.Media.Color.FromArgb(180, 200, 200, 200));
        private static readonly SolidColorBrush _freqBgBrush = new SolidColorBrush(Avalonia.Media.Color.FromArgb(120, 0, 0, 0));
        /// <summary>
        /// Guide lines are nearly transparent (alpha 30) and half a pixel wide.
        /// </summary>
        private static readonly IPen _freqTickPen = new Pen(new SolidColorBrush(Avalonia.Media.Color.FromArgb(30, 200, 200, 200)).ToImmutable(), 0.5);

        // Reusable brush for FFT bar fill (avoids per-frame allocation in DrawRealtimeFFTOverlay)
        private readonly SolidColorBrush _fftBarBrush = new SolidColorBrush();

        // Cached extract-button values to avoid per-frame object allocations
        private double _lastExtractHeight;
        /// <summary>
        /// Layout inputs from the last bookmark-margin dispatch. Render compares these with the
        /// current values and posts an update only on a change. The first frame that reaches that
        /// check always dispatches, because the channel count there is at least 1 and the stored
        /// count starts at 0.
        /// </summary>
        private double _lastExtractDiff;
        private float _lastExtractBtnHalfHeight;
        private int _lastExtractChanCount;

        /// <summary>
        /// Pre-rendered spectrogram bitmap, set by the spectrogram render task
        /// from the UI thread before enabling showSpectrogram.
        /// </summary>
        public Avalonia.Media.Imaging.Bitmap? spectrogramBitmap;

        /// <summary>
        /// When true, draw the spectrogram bitmap instead of the waveform.
        /// </summary>
        public bool showSpectrogram;

        /// <summary>
        /// Fired by Render when showSpectrogram is true but no
        /// spectrogram bitmap is available yet. The view-model can subscribe
        /// to regenerate the spectrogram.
        /// </summary>
        public Action? RequestSpectrogramGeneration;

        /// <summary>
        /// Draws one frame. Spectrogram mode returns early. Waveform mode computes the lane layout,
        /// draws envelopes per channel, then dashed deleted-region markers, then the FFT and
        /// metering overlays, and finally queues the bookmark-margin update. Every exception inside
        /// is caught and discarded, so a failure anywhere ends the frame with whatever was already
        /// drawn.
        /// </summary>
        public override void Render(Avalonia.Media.DrawingContext drawingContext)
        {
            base.Render(drawingContext);
            
            
            try
            {
                // --- Spectrogram mode: draw the bitmap (no Gain, scrolling, FFT boost) ---
                if (showSpectrogram)
                {
                    // Layers are drawn as bitmap, frequency labels, FFT bars, then metering
                    // overlays, so each later layer paints over the earlier ones.
                    if (spectrogramBitmap != null)
                    {
                        DrawSpectrogramBitmap(drawingContext);
                        DrawFrequencyLabels(drawingContext);
                        DrawRealtimeFFTOverlay(drawingContext);
                        DrawMeteringOverlays(drawingContext);
                    }
                    else
                    {
                        // Draw a blank background while the spectrogram generates
                        drawingContext.DrawRectangle(
                            Avalonia.Media.Brushes.Black, null,
                            new Rect(base.Bounds.Size));
                        // This fires on every frame that arrives here without a bitmap, so a
                        // subscriber can receive repeated requests while generation is still
                        // running.
                        RequestSpectrogramGeneration?.Invoke();
                    }
                    return;
                }

                // The waveform path needs a non-empty first polygon in each list, because the
                // point count and index 0 are read from them below.
                if (plgTopList.Count == 0 || plgBottomList.Count == 0)
                {
                    return;
                }
                if (plgTopList[0].Points.Count == 0 || plgBottomList[0].Points.Count == 0)
                {
                    return;
                }
                // Per-frame local copies of the configured colours. The Gradient variants keep the
                // RGB values but force alpha to 65 for dimmed channels and the detail centre line.
                Avalonia.Media.Color colorMargin = Avalonia.Media.Color.FromArgb(_colorMargin.A, _colorMargin.R, _colorMargin.G, _colorMargin.B);
                Avalonia.Media.Color colorCenter = Avalonia.Media.Color.FromArgb(_colorCenter.A, _colorCenter.R, _colorCenter.G, _colorCenter.B);
                Avalonia.Media.Color colorEnvelopPos = Avalonia.Media.Color.FromArgb(_colorEnvelopPos.A, _colorEnvelopPos.R, _colorEnvelopPos.G, _colorEnvelopPos.B);
                Avalonia.Media.Color colorEnvelopNeg = Avalonia.Media.Color.FromArgb(_colorEnvelopNeg.A, _colorEnvelopNeg.R, _colorEnvelopNeg.G, _colorEnvelopNeg.B);
                Avalonia.Media.Color colorMarginGradient = Avalonia.Media.Color.FromArgb((byte)65, _colorMargin.R, _colorMargin.G, _colorMargin.B);
                Avalonia.Media.Color colorCenterGradient = Avalonia.Media.Color.FromArgb((byte)65, _colorCenter.R, _colorCenter.G, _colorCenter.B);
                Avalonia.Media.Color colorEnvelopPosGradient = Avalonia.Media.Color.FromArgb((byte)65, _colorEnvelopPos.R, _colorEnvelopPos.G, _colorEnvelopPos.B);
                Avalonia.Media.Color colorEnvelopNegGradient = Avalonia.Media.Color.FromArgb((byte)65, _colorEnvelopNeg.R, _colorEnvelopNeg.G, _colorEnvelopNeg.B);
                Avalonia.Media.Color colorMidGradient = Avalonia.Media.Color.FromArgb((byte)65, _colorEnvelopPos.R, _colorEnvelopPos.G, _colorEnvelopPos.B);
                // Half of the 20-pixel gap around the extract buttons; it feeds the vertical
                // offset and the bookmark margins.
                float extractChanBtnHalfHeight = (float)10; //-10px height 20px margin 

                // height is half of one channel's lane: the space left after the extract-button
                // panel and timeline margin, split per channel and halved, so channel i's centre
                // line is at (2i+1)·height. Example: 400 px bounds, a 30 px panel, a 10 px margin
                // and 2 channels give (400-30-10)/2/2 = 90, with centres at 90 and 270 before the
                // offset.
                double height = (base.Bounds.Height - elvezo.ViewModels.Tools.WaveformViewModel.Instance.extractChanBtnPanelHeight - WPFSoundVisualizationLib.WaveformTimeline.Instance.extractButtonMargin) / soundPlayer.channels / 2;
                // Called for its side effect; any return value is not used here.
                elvezo.ViewModels.Tools.WaveformViewModel.Instance.GetGrdWaveformHeight.Invoke();

                double height1 = base.Bounds.Height;


                // diff and heightMinusExtractButtons both start as the panel height plus 10.
                // heightMinusExtractButtons shifts every drawn Y below buttons placed above the
                // waveform, and diff feeds the first bookmark margin.
                float diff = elvezo.ViewModels.Tools.WaveformViewModel.Instance.extractChanBtnPanelHeight + extractChanBtnHalfHeight;
                float heightMinusExtractButtons = elvezo.ViewModels.Tools.WaveformViewModel.Instance.extractChanBtnPanelHeight + extractChanBtnHalfHeight;
                // ExtractButtons is compared as an exact string. Hidden gives the lanes the full
                // bounds and no offset. Top keeps the offset and forces the extract buttons
                // visible. Bottom removes the offset but keeps the reduced lane height. Any other
                // value behaves like Top without touching bShowExtractChanBtns.
                if (elvezo.Models.elvezoOptions.Instance.WaveformOption.ExtractButtons.Equals("Hidden"))
                {
                    height = base.Bounds.Height / soundPlayer.channels / 2;
                    diff = 0;
                    heightMinusExtractButtons = 0;
                }
                else if (elvezo.Models.elvezoOptions.Instance.WaveformOption.ExtractButtons.Equals("Top"))
                {
                    if (!elvezo.ViewModels.Tools.WaveformViewModel.Instance.bShowExtractChanBtns)
                        elvezo.ViewModels.Tools.WaveformViewModel.Instance.bShowExtractChanBtns = true;
                }
                else if (elvezo.Models.elvezoOptions.Instance.WaveformOption.ExtractButtons.Equals("Bottom"))
                {
                    diff = 0;
                    heightMinusExtractButtons = 0;
                }

                // Gradient span in pixels, measured from the lane centre.
                double maxheight = height * (float)gain;

                SolidColorBrush dashLineBrushEnvelopPos = new SolidColorBrush();
                dashLineBrushEnvelopPos.Color = colorEnvelopPos;
                SolidColorBrush dashLineBrushEnvelopNeg = new SolidColorBrush();
                dashLineBrushEnvelopNeg.Color = colorEnvelopNeg;
                Avalonia.Media.Pen dashLinePenEnvelopPos = new Avalonia.Media.Pen(dashLineBrushEnvelopNeg, thickness: 0.7, dashStyle: null, lineCap: PenLineCap.Flat, lineJoin: PenLineJoin.Miter, miterLimit: 10);
                Avalonia.Media.Pen dashLinePenEnvelopNeg = new Avalonia.Media.Pen(dashLineBrushEnvelopPos, thickness: 0.7, dashStyle: null, lineCap: PenLineCap.Flat, lineJoin: PenLineJoin.Miter, miterLimit: 10);


                // Faded counterparts built from the alpha-65 colours; the constructor colour is
                // overwritten on the next line, so only the gradient colour takes effect.
                SolidColorBrush dashLineBrushEnvelopPosSel = new SolidColorBrush(colorEnvelopPos);
                dashLineBrushEnvelopPosSel.Color = colorEnvelopPosGradient;
                SolidColorBrush dashLineBrushsEnvelopNegSel = new SolidColorBrush(colorEnvelopNeg);
                dashLineBrushsEnvelopNegSel.Color = colorEnvelopNegGradient;
                Avalonia.Media.Pen dashLinePenEnvelopPosSel = new Avalonia.Media.Pen(dashLineBrushsEnvelopNegSel, thickness: 0.7, dashStyle: null, lineCap: PenLineCap.Flat, lineJoin: PenLineJoin.Miter, miterLimit: 10);
                Avalonia.Media.Pen dashLinePenEnvelopNegSel = new Avalonia.Media.Pen(dashLineBrushEnvelopPosSel, thickness: 0.7, dashStyle: null, lineCap: PenLineCap.Flat, lineJoin: PenLineJoin.Miter, miterLimit: 10);

                // Thin 0.5 px pen for the horizontal centre line drawn in detail mode.
                var detailDashLineBrush = new SolidColorBrush { Color = colorEnvelopNegGradient };
                Avalonia.Media.Pen detailDashLinePen = new Avalonia.Media.Pen(detailDashLineBrush, thickness: 0.5, dashStyle: null, lineCap: PenLineCap.Flat, lineJoin: PenLineJoin.Miter, miterLimit: 10);


                // Gray pen for the dashed deleted-region markers.
                var lineBrush = new SolidColorBrush { Color = Avalonia.Media.Colors.Gray };
                Avalonia.Media.Pen lineDynPen = new Avalonia.Media.Pen(lineBrush, thickness: 0.7, dashStyle: null, lineCap: PenLineCap.Flat, lineJoin: PenLineJoin.Miter, miterLimit: 10);
                // Point count of the first top polygon, used as the number of points read from
                // every channel's polygons.
                int pntCountPer256 = 0;
                if (plgTopList.Count > 0)
                {
                    pntCountPer256 = plgTopList[0].Points.Count;
                }
                int compressPntCounnt = (int)MyWaveForm.Instance.CompressedPointCount;
                // Detail mode applies when the temporary-wave flag is set and fewer points are
                // visible than a quarter of the compressed point count minus 30; each channel is
                // then drawn as one smoothed line instead of filled envelopes. Example:
                // CompressedPointCount 4000 gives a threshold of 970, so 500 visible points select
                // detail mode.
                if (elvezo.ViewModels.Tools.WaveformViewModel.Instance.bShowWaveTemp && pntCountPer256 < compressPntCounnt / 4 - 30)
                {
                    for (int i = 0; i < plgTopList.Count; i++)
                    {
                        System.Drawing.PointF[] noiseShapedPoints = new System.Drawing.PointF[pntCountPer256];


                        for (int j = 0; j < pntCountPer256; j++)
                        {
                            float dMatch = 0.0f;
                            // Top and bottom merge into one trace. If both sit exactly on the
                            // centre line, the point stays there. Otherwise it takes whichever
                            // envelope lies farther from the centre, and ties go to the bottom.
                            // Example: centre 90, top 70 (20 away) and bottom 100 (10 away) give
                            // 70.
                            if ((plgTopList[i].Points[j].Y == (2 * i + 1) * height) && (plgBottomList[i].Points[j].Y == (2 * i + 1) * height))
                                dMatch = (float)((2 * i + 1) * height);
                            else if (Math.Abs(plgTopList[i].Points[j].Y - (2 * i + 1) * height) > Math.Abs((2 * i + 1) * height - plgBottomList[i].Points[j].Y))
                                dMatch = dMatch = (float)(plgTopList[i].Points[j].Y);
                            else
                                dMatch = (float)(plgBottomList[i].Points[j].Y);
                            noiseShapedPoints[j].X = (float)plgTopList[i].Points[j].X;
                            // Shift into canvas space below the extract-button area.
                            noiseShapedPoints[j].Y = dMatch + heightMinusExtractButtons;
                        }
                        var pathGeometry = new PathGeometry();
                        using (StreamGeometryContext ctx = ((StreamGeometry)pathGeometry).Open())
                        {
                            // The curve is stroked only; isFilled false leaves its area unpainted.
                            ctx.BeginFigure(new Point(noiseShapedPoints[0].X, noiseShapedPoints[0].Y), isFilled: false);
                            for (int j = 1; j < pntCountPer256; j++)
                            {
                                float dMargin = 0.0f;
                                // Each segment is a quadratic Bézier with its control point
                                // halfway along X. In Y, the control point sits on the endpoint
                                // farther from the centre on the segment's side: the larger Y when
                                // the segment's average lies below the centre (screen Y grows
                                // downward), otherwise the smaller Y. Example: centre 90 and
                                // points at 100 and 110 average 105 > 90, so the control Y is 110
                                // and the curve bows outward.
                                if ((noiseShapedPoints[j - 1].Y + noiseShapedPoints[j].Y) / 2 > (2 * i + 1) * height + heightMinusExtractButtons)
                                    dMargin = Math.Max(noiseShapedPoints[j - 1].Y, noiseShapedPoints[j].Y);
                                else
                                    dMargin = Math.Min(noiseShapedPoints[j - 1].Y, noiseShapedPoints[j].Y);
                                ctx.QuadraticBezierTo(new Point((noiseShapedPoints[j - 1].X + noiseShapedPoints[j].X) / 2, dMargin), new Point(noiseShapedPoints[j].X, noiseShapedPoints[j].Y));
                            }
                            ctx.EndFigure(isClosed: false);
                        }
                        // Dimming rule used by all three drawing loops: a positive
                        // highlightSelChannel dims every other channel; otherwise a channel is
                        // dimmed if its 1-based number is in dimSelChannels.
                        bool bDim = false;
                        if (highlightSelChannel > 0 && i != (highlightSelChannel - 1))
                            bDim = true;
                        else if (highlightSelChannel == 0 && dimSelChannels.Count > 0)
                        {
                            foreach (int channel in dimSelChannels)
                            {
                                if (i == channel - 1)
                                    bDim = true;
                            }
                        }
                        if (bDim)
                            drawingContext.DrawGeometry(null, dashLinePenEnvelopPosSel, pathGeometry);
                        else
                            drawingContext.DrawGeometry(null, dashLinePenEnvelopPos, pathGeometry);
                        // Centre reference line across the full width for this channel, offset
                        // like the curve.
                        drawingContext.DrawLine(detailDashLinePen, new Point(0, (2 * i + 1) * height + heightMinusExtractButtons), new Point(base.Bounds.Width, (2 * i + 1) * height + heightMinusExtractButtons));
                    }
                }
                else
                {
                    for (int i = 0; i < plgTopList.Count; i++)
                    {
                        // Filled-envelope mode draws the top polygons for every channel first,
                        // then the bottom polygons in a second loop.
                        System.Drawing.PointF[] dpoints = new System.Drawing.PointF[pntCountPer256];
                        bool bDim = false;
                        if (highlightSelChannel > 0 && i != (highlightSelChannel - 1))
                            bDim = true;
                        else if (highlightSelChannel == 0 && dimSelChannels.Count > 0)
                        {
                            foreach (int channel in dimSelChannels)
                            {
                                if (i == channel - 1)
                                    bDim = true;
                            }
                        }
                        LinearGradientBrush gradientBrush;
                        if (bDim)
                        {
                            // The gradient axis is vertical in absolute pixels. It starts on the
                            // channel's centre line at stop 0 with the centre colour and runs
                            // maxheight downward to stop 1 with the margin colour. Dimmed channels
                            // use the alpha-65 colours.
                            gradientBrush = new LinearGradientBrush
                            {
                                StartPoint = new RelativePoint(0, (i * 2 + 1) * height + heightMinusExtractButtons, RelativeUnit.Absolute),
                                EndPoint = new RelativePoint(0, (i * 2 + 1) * height + heightMinusExtractButtons + maxheight, RelativeUnit.Absolute)
                            };
                            gradientBrush.GradientStops.Add(new GradientStop(colorCenterGradient, 0));
                            gradientBrush.GradientStops.Add(new GradientStop(colorMarginGradient, 1));
                        }
                        else
                        {
                            gradientBrush = new LinearGradientBrush
                            {
                                StartPoint = new RelativePoint(0, (i * 2 + 1) * height + heightMinusExtractButtons, RelativeUnit.Absolute),
                                EndPoint = new RelativePoint(0, (i * 2 + 1) * height + heightMinusExtractButtons + maxheight, RelativeUnit.Absolute)
                            };
                            gradientBrush.GradientStops.Add(new GradientStop(colorCenter, 0));
                            gradientBrush.GradientStops.Add(new GradientStop(colorMargin, 1));
                        }



                        // Repeat makes the colour ramp cycle outside the start–end span instead of
                        // clamping, which colours envelope pixels above the centre line and beyond
                        // maxheight.
                        gradientBrush.SpreadMethod = GradientSpreadMethod.Repeat;

                        for (int j = 0; j < pntCountPer256; j++)
                        {
                            dpoints[j].X = (float)plgTopList[i].Points[j].X;
                            // Top envelope points get the same extract-button offset as the rest
                            // of the layout.
                            dpoints[j].Y = (float)plgTopList[i].Points[j].Y + heightMinusExtractButtons;
                        }
                        var pathGeometry = new PathGeometry();
                        using (StreamGeometryContext ctx = ((StreamGeometry)pathGeometry).Open())
                        {
                            ctx.BeginFigure(new Point(dpoints[0].X, dpoints[0].Y), isFilled: true);

                            for (int j = 1; j < pntCountPer256; j++)
                            {
                                ctx.LineTo(new Point(dpoints[j].X, dpoints[j].Y));
                            }
                            ctx.EndFigure(isClosed: false);
                        }
                        if (bDim)
                        {
                            drawingContext.DrawGeometry(gradientBrush, dashLinePenEnvelopPosSel, pathGeometry);
                        }
                        else
                        {
                            drawingContext.DrawGeometry(gradientBrush, dashLinePenEnvelopPos, pathGeometry);
                        }
                    }

                    for (int i = 0; i < plgBottomList.Count; i++)
                    {
                        System.Drawing.PointF[] dpoints = new System.Drawing.PointF[pntCountPer256];
                        bool bDim = false;
                        if (highlightSelChannel > 0 && i != (highlightSelChannel - 1))
                            bDim = true;
                        else if (highlightSelChannel == 0 && dimSelChannels.Count > 0)
                        {
                            foreach (int channel in dimSelChannels)
                            {
                                if (i == channel - 1)
                                    bDim = true;
                            }
                        }
                        LinearGradientBrush gradientBrush;
                        if (bDim)
                        {
                            // Bottom envelopes mirror the top ones: the gradient runs from the
                            // centre line upward by maxheight, and strokes use the Neg pens.
                            gradientBrush = new LinearGradientBrush
                            {
                                StartPoint = new RelativePoint(0, (i * 2 + 1) * height + heightMinusExtractButtons, RelativeUnit.Absolute),
                                EndPoint = new RelativePoint(0, (i * 2 + 1) * height + heightMinusExtractButtons - maxheight, RelativeUnit.Absolute)
                            };
                            gradientBrush.GradientStops.Add(new GradientStop(colorCenterGradient, 0));
                            gradientBrush.GradientStops.Add(new GradientStop(colorMarginGradient, 1));
                        }
                        else
                        {
                            gradientBrush = new LinearGradientBrush
                            {
                                StartPoint = new RelativePoint(0, (i * 2 + 1) * height + heightMinusExtractButtons, RelativeUnit.Absolute),
                                EndPoint = new RelativePoint(0, (i * 2 + 1) * height + heightMinusExtractButtons - maxheight, RelativeUnit.Absolute)
                            };
                            gradientBrush.GradientStops.Add(new GradientStop(colorCenter, 0));
                            gradientBrush.GradientStops.Add(new GradientStop(colorMargin, 1));
                        }
                        gradientBrush.SpreadMethod = GradientSpreadMethod.Repeat;

                        for (int j = 0; j < pntCountPer256; j++)
                        {
                            dpoints[j].X = (float)plgBottomList[i].Points[j].X;
                            dpoints[j].Y = (float)plgBottomList[i].Points[j].Y + heightMinusExtractButtons;
                        }
                        var pathGeometry = new PathGeometry();
                        using (StreamGeometryContext ctx = ((StreamGeometry)pathGeometry).Open())
                        {
                            ctx.BeginFigure(new Point(dpoints[0].X, dpoints[0].Y), isFilled: true);

                            for (int j = 1; j < pntCountPer256; j++)
                            {
                                ctx.LineTo(new Point(dpoints[j].X, dpoints[j].Y));
                            }
                            ctx.EndFigure(isClosed: false);
                        }
                        if (bDim)
                            drawingContext.DrawGeometry(gradientBrush, dashLinePenEnvelopNegSel, pathGeometry);
                        else
                            drawingContext.DrawGeometry(gradientBrush, dashLinePenEnvelopNeg, pathGeometry);
                    }
                }

                // delRgnList is read as flat start/end pairs. deletedLen is the sum of all pair
                // lengths and serves as the denominator for marker positions below.
                double deletedLen = 0;
                for (int i = 0; i < elvezo.ViewModels.Tools.WaveformViewModel.Instance.delRgnList.Count; i += 2)
                {
                    deletedLen += (elvezo.ViewModels.Tools.WaveformViewModel.Instance.delRgnList[i + 1] - elvezo.ViewModels.Tools.WaveformViewModel.Instance.delRgnList[i]);
                }
                double targetPos = 0;
                // A dashed marker is drawn after each pair except the last, at the running total
                // of pair lengths as a share of the canvas width. Example: pairs (0,100) and
                // (200,500) give lengths 100 and 300 and a total of 400, so one marker lands at
                // 0.25 of the width; the last pair would fall on the right edge and is skipped.
                for (int i = 0; i < elvezo.ViewModels.Tools.WaveformViewModel.Instance.delRgnList.Count - 2; i += 2)
                {
                    double drawPos = 0;
                    targetPos += ((elvezo.ViewModels.Tools.WaveformViewModel.Instance.delRgnList[i + 1] - elvezo.ViewModels.Tools.WaveformViewModel.Instance.delRgnList[i]) / deletedLen) * this.Bounds.Width;
                    // When zoomed, the marker's full-width position is mapped into the zoom
                    // window. The window edges come from the zoomList entries at zoomLevel and
                    // zoomLevel+1, scaled by timeline width over the compressed point count.
                    // Markers outside the window are not drawn.
                    if (elvezo.ViewModels.Tools.WaveformViewModel.Instance._zoomed)
                    {
                        double measureZoomLow = elvezo.ViewModels.Tools.WaveformViewModel.Instance.zoomList[elvezo.ViewModels.Tools.WaveformViewModel.Instance.zoomLevel];
                        double measureZoomHigh = elvezo.ViewModels.Tools.WaveformViewModel.Instance.zoomList[elvezo.ViewModels.Tools.WaveformViewModel.Instance.zoomLevel + 1];
                        double lowLimitPos = measureZoomLow / MyWaveForm.Instance.CompressedPointCount * WPFSoundVisualizationLib.WaveformTimeline.Instance.Width;
                        double highLimitPos = measureZoomHigh / MyWaveForm.Instance.CompressedPointCount * WPFSoundVisualizationLib.WaveformTimeline.Instance.Width;
                        if (highLimitPos > lowLimitPos && targetPos > lowLimitPos && targetPos < highLimitPos)
                        {
                            double xPos = targetPos - lowLimitPos;
                            // Linear remap into the canvas. Example: a 200–400 px window, a marker
                            // at 250 and a 1000 px canvas give (250-200)·1000/200 = 250.
                            double xDraw = xPos * this.Bounds.Width / (highLimitPos - lowLimitPos);
                            // Dashes are 5 px long, repeated every 10 px down the full control
                            // height.
                            while (drawPos <= this.Bounds.Height - 5)
                            {
                                drawingContext.DrawLine(lineDynPen, new Point(xDraw, drawPos), new Point(xDraw, drawPos + 5));
                                drawPos += 10;
                            }
                        }
                        // Skips the unzoomed drawing below, which would otherwise draw the marker
                        // a second time at its unmapped position.
                        continue;
                    }
                    while (drawPos <= this.Bounds.Height - 5)
                    {
                        drawingContext.DrawLine(lineDynPen, new Point(targetPos, drawPos), new Point(targetPos, drawPos + 5));
                        drawPos += 10;
                    }
                }

                // Overlays come after envelopes and markers so they paint on top.
                DrawRealtimeFFTOverlay(drawingContext);
                DrawMeteringOverlays(drawingContext);

                // Update extracted-channel bookmark positions on the UI thread.
                // Guard: only dispatch when height, diff or extraction parameters have changed
                // to avoid allocating ~10 objects 30x/second on an idle panel.
                if (_lastExtractHeight != height || _lastExtractDiff != diff
                    || _lastExtractBtnHalfHeight != extractChanBtnHalfHeight
                    || _lastExtractChanCount != plgTopList.Count)
                {
                    // The new inputs are stored before dispatching. If the posted check finds no
                    // stacked extraction or a channel-count mismatch, nothing retries until one of
                    // these values changes again.
                    _lastExtractHeight = height;
                    _lastExtractDiff = diff;
                    _lastExtractBtnHalfHeight = extractChanBtnHalfHeight;
                    _lastExtractChanCount = plgTopList.Count;

                    // The lambda captures this frame's height and diff and runs later on the UI
                    // thread.
                    Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        // Evaluated when the posted work runs, so it sees the view-model state at
                        // that moment. Margins are set only with stacked extraction and one
                        // extracted entry per channel, and null entries are skipped.
                        if (elvezo.ViewModels.Tools.WaveformViewModel.Instance != null
                            && elvezo.ViewModels.Tools.WaveformViewModel.Instance.IsStackExtract
                            && elvezo.ViewModels.Tools.WaveformViewModel.Instance.extractedChans.Count == plgTopList.Count)
                        {
                            for (int i = 0; i < plgTopList.Count; i++)
                            {
                                // The first bookmark is offset by a full half-lane plus the button
                                // area; the others use a fixed step of 2·height − 18. Example:
                                // height 90 and diff 40 give 90+40+10 = 140 for the first and 162
                                // for each other.
                                if (i == 0)
                                {
                                    if (elvezo.ViewModels.Tools.WaveformViewModel.Instance.extractedChans[i] != null)
                                        elvezo.ViewModels.Tools.WaveformViewModel.Instance.extractedChans[i].extractedChansMargin = new Avalonia.Thickness(2, height + diff + extractChanBtnHalfHeight, 0, 0);
                                }
                                else
                                {
                                    if (elvezo.ViewModels.Tools.WaveformViewModel.Instance.extractedChans[i] != null)
                                        elvezo.ViewModels.Tools.WaveformViewModel.Instance.extractedChans[i].extractedChansMargin = new Avalonia.Thickness(2, height * 2 - ((float)extractChanBtnHalfHeight - 1) * 2, 0, 0);
                                }
                            }
                        }
                    });
                }
            }
            catch (Exception ex)
            {
            }
        }

        // ─────────────────────────────────────────────────────────────
        // Spectrogram rendering
        // ─────────────────────────────────────────────────────────────

        /// <summary>
        /// Draws the pre-rendered spectrogram bitmap, scaled to fit the canvas bounds.
        /// </summary>
        private void DrawSpectrogramBitmap(Avalonia.Media.DrawingContext drawingContext)
        {
            // Render checks this too before calling, but the method stays callable on its own.
            if (spectrogramBitmap == null)
                return;

            int bmpW = spectrogramBitmap.PixelSize.Width;
            int bmpH = spectrogramBitmap.PixelSize.Height;

            // Source rect – entire bitmap, or a time window when zoomed.
            var sourceRect = new Avalonia.Rect(0, 0, bmpW, bmpH);

            // Destination rect – fill the entire canvas.
            var destRect = new Avalonia.Rect(0, 0, this.Bounds.Width, this.Bounds.Height);

            // When zoomed, compute a sub-rect of the bitmap corresponding to the
            // visible zoom window.  The spectrogram bitmap always covers the whole
            // file, so we map the zoom byte window to a pixel fraction.
            if (elvezo.ViewModels.Tools.WaveformViewModel.Instance != null
                && elvezo.ViewModels.Tools.WaveformViewModel.Instance._zoomed
                && elvezo.ViewModels.Tools.WaveformViewModel.Instance._zoomStartBytes >= 0
                && elvezo.ViewModels.Tools.WaveformViewModel.Instance._zoomEndBytes
                    > elvezo.ViewModels.Tools.WaveformViewModel.Instance._zoomStartBytes)
            {
                // Zoom cropping needs the first stream's handle; a missing player or a zero handle
                // leaves the whole bitmap as the source.
                var streamHandle =
                    elvezo.Services.SoundPlayer.Instance?.Streams[0] ?? 0;
                if (streamHandle != 0)
                {
                    // Length in bytes (mode 0 is BASS's byte position mode), the same unit as the
                    // zoom window.
                    long streamLen = elvezo.Services.bass
                        .BASS_ChannelGetLength(streamHandle, 0);
                    if (streamLen > 0)
                    {
                        double zoomStartPortion = (double)
                            elvezo.ViewModels.Tools.WaveformViewModel.Instance
                                ._zoomStartBytes / streamLen;
                        double zoomEndPortion = (double)
                            elvezo.ViewModels.Tools.WaveformViewModel.Instance
                                ._zoomEndBytes / streamLen;

                        // Byte fractions become bitmap columns on the basis that the bitmap spans
                        // the whole stream. Example: a 1,000,000-byte length, a 250,000–500,000
                        // window and a 2000 px bitmap give srcX 500 and srcW 500.
                        double srcX = zoomStartPortion * bmpW;
                        double srcW = (zoomEndPortion - zoomStartPortion) * bmpW;
                        sourceRect = new Avalonia.Rect(srcX, 0, srcW, bmpH);
                    }
                }
            }

            // The source slice is stretched over the whole canvas, so zoom magnifies horizontally
            // while the full frequency height stays visible.
            drawingContext.DrawImage(spectrogramBitmap, sourceRect, destRect);
        }

        /// <summary>
        /// Draws frequency tick labels along the right edge of the
        /// spectrogram view on a linear scale from 0 Hz (bottom) to the
        /// Nyquist frequency (top).
        /// </summary>
        private void DrawFrequencyLabels(Avalonia.Media.DrawingContext drawingContext)
        {
            // Labels use a linear axis from 0 Hz at the bottom to nyquistFrequency at the top.
            double nq = nyquistFrequency;
            double h = this.Bounds.Height;
            double w = this.Bounds.Width;

            // The list is ascending, so the loop can stop at the first frequency above Nyquist.
            // Example: with 24000 all eight labels show; with 8000 the loop stops after 5000.
            int[] freqs = { 100, 200, 500, 1000, 2000, 5000, 10000, 20000 };
            foreach (int freq in freqs)
            {
                if (freq > nq) break;
                // Example: Nyquist 24000 and height 480 put 1000 Hz at (1 − 1000/24000)·480 = 460
                // and 20000 Hz at 80.
                double yPos = (1.0 - (freq / nq)) * h;

                // Integer division gives whole-kilo text, so 1000 becomes 1k and 20000 becomes
                // 20k, while values below 1000 print as plain numbers. A new FormattedText is
                // built for each label every frame.
                var label = new Avalonia.Media.FormattedText(
                    freq >= 1000 ? $"{freq / 1000}k" : $"{freq}",
                    System.Globalization.CultureInfo.CurrentCulture,
                    Avalonia.Media.FlowDirection.LeftToRight,
                    _freqLabelTypeface, 9, _freqLabelBrush);

                // Right-aligned 4 px from the edge. The background pads 2 px on each side with a 2
                // px corner radius, and the guide line stops 4 px before the text.
                double textX = w - label.Width - 4;

                // Subtle background behind text for readability over bright spectrogram.
                var bgRect = new Avalonia.Rect(textX - 2, yPos - label.Height / 2 - 1,
                    label.Width + 4, label.Height + 2);
                drawingContext.DrawRectangle(_freqBgBrush, null, bgRect, 2, 2);

                // Faint guide line from the left edge up to the label.
                drawingContext.DrawLine(_freqTickPen,
                    new Avalonia.Point(0, yPos), new Avalonia.Point(textX - 4, yPos));

                drawingContext.DrawText(label, new Avalonia.Point(textX, yPos - label.Height / 2));
            }
        }

        /// <summary>
        /// Draws the real-time FFT overlay at the bottom of the waveform
        /// as 64 filled bars on a logarithmic frequency axis.
        /// </summary>
        private void DrawRealtimeFFTOverlay(Avalonia.Media.DrawingContext drawingContext)
        {
            // Off by default; when on, the bars are drawn in both spectrogram and waveform modes.
            if (!showRealtimeFFT) return;

            // Get current FFT data from RealTimeMeterService
            float[] fftData = elvezo.Services.RealTimeMeterService.Instance.CurrentFFT;

            // The array is read live from the meter service each frame; missing or empty data
            // draws nothing.
            if (fftData == null || fftData.Length == 0)
                return;

            double canvasWidth = this.Bounds.Width;
            double canvasHeight = this.Bounds.Height;
            if (canvasWidth <= 0 || canvasHeight <= 0)
                return;

            // Purple-grey color: RGB(97, 107, 122) with the configured alpha
            double barSpacing = canvasWidth / 64;
            _fftBarBrush.Color = Avalonia.Media.Color.FromArgb(realtimeFFTOpacity, 97, 107, 122);
            // Each of the 64 slots is barSpacing wide, with a gap of 12% of that (at least 1 px);
            // startX centres the gap. Example: a 640 px width gives spacing 10, gap 1.2, bar width
            // 8.8 and startX 0.6.
            double gapWidth = Math.Max(1, barSpacing * 0.12);
            double barWidth = barSpacing - gapWidth;
            if (barWidth < 1) barWidth = 1;
            double startX = gapWidth / 2;

            // Bars are spaced logarithmically from 20Hz to 20kHz.
            int numBins = fftData.Length;
            // 20 Hz to 20 kHz spans three decades, so each bar covers 3/64 of a decade, a
            // frequency ratio of about 1.114.
            double minFreq = 20.0, maxFreq = 20000.0;
            double logMin = Math.Log10(minFreq);
            double logMax = Math.Log10(maxFreq);
            // A fixed bin width, used whatever the sample rate or FFT length behind fftData.
            double hzPerBin = 11.71875; // 48000 / 4096

            for (int b = 0; b < 64; b++)
            {
                // Calculate continuous frequency range for this bar
                double logStart = logMin + (logMax - logMin) * (b / 64.0);
                double logEnd = logMin + (logMax - logMin) * ((b + 1) / 64.0);
                double startFreq = Math.Pow(10.0, logStart);
                double endFreq = Math.Pow(10.0, logEnd);

                // Convert Hz back to FFT bins
                int startBin = Math.Max(1, (int)(startFreq / hzPerBin));
                // startBin skips bin 0 and endBin is clipped to the last bin. Example: bar 0 spans
                // 20–22.3 Hz, or 1.71–1.90 bins, so both truncate to bin 1; neighbouring low bars
                // therefore share bins.
                int endBin = Math.Min(numBins - 1, (int)(endFreq / hzPerBin));
                
                // Guarantee at least 1 bin per bar for low frequencies
                if (endBin < startBin) endBin = startBin;

                float sumMag = 0.0f;
                int binCount = 0;
                
                // Average the magnitudes within this bar's bin range
                for (int bin = startBin; bin <= endBin; bin++)
                {
                    sumMag += fftData[bin];
                    binCount++;
                }
                // Mean linear magnitude over the bar's bins; binCount is at least 1 because endBin
                // is never below startBin here.
                float avgMag = binCount > 0 ? sumMag / binCount : 0.0f;

                // Zero or negative averages map to the -90 dB floor. The result is clamped to
                // -90…0 and mapped linearly onto 85% of the canvas height. Example: an average of
                // 0.1 gives -20 dB, a fraction of 70/90 ≈ 0.78 and a bar 0.66 of the height tall.
                double dBValue = avgMag > 0 ? 20.0 * Math.Log10(avgMag) : -90.0;
                
                // Clamp to a fixed -90dB floor and scale linearly to the bar height.
                double clampedMagDB = Math.Clamp(dBValue, -90.0, 0.0);
                double fraction = (clampedMagDB + 90.0) / 90.0; // 0.0 to 1.0
                
                double barHeight = fraction * canvasHeight * 0.85;

                double x = b * barSpacing + startX;
                // Bars rise from the bottom edge.
                double y = canvasHeight - barHeight;

                var barRect = new Avalonia.Rect(x, y, barWidth, barHeight);
                drawingContext.DrawRectangle(
                    _fftBarBrush,
                    null,
                    barRect);
            }
        }

        /// <summary>
        /// Draws metering overlays (FFT spectrum, panning, phase correlation, and peak dots)
        /// on top of waveform lane backgrounds. Called at the end of the render method so
        /// overlays appear above the waveform lanes but below chrome elements.
        /// </summary>
        private void DrawMeteringOverlays(Avalonia.Media.DrawingContext drawingContext)
        {
            // Without an overlay renderer no metering is drawn.
            if (meteringOverlay == null)
                return;

            try
            {
                // Reset label boundary tracking at start of each render frame
                meteringOverlay.ResetLabelPositions();

                // Determine number of time-domain entries to align data index to canvas X positions.
                int entryCount = meteringOverlay.TotalFftFrames > 0
                    ? meteringOverlay.TotalFftFrames
                    : (meteringOverlay.SpectralCentroidData?.Length ?? 0);

                // Frames are counted from TotalFftFrames, or from the spectral-centroid array
                // length when that is 0; with no frames or no duration nothing is drawn.
                if (entryCount > 0 && meteringOverlay.DurationSeconds > 0)
                {
                    // Compute duration per FFT frame from the same data our overlay uses
                    double secondsPerFrame = meteringOverlay.DurationSeconds / entryCount;

                    var waveformVM = elvezo.ViewModels.Tools.WaveformViewModel.Instance;
                    // Width comes from the view-model's grid-width callback minus 1, or from this
                    // control's width when the view-model or callback is missing.
                    double canvasWidth = waveformVM?.GetGrdWaveformWidth?.Invoke() - 1 ?? base.Bounds.Width;

                    // Compute timeOffset and pixelsPerFrame in one consistent pixel space.
                    // Full-track: fills canvasWidth with all overlay frames.
                    // Zoomed: fills canvasWidth with only the frames in the zoom window.
                    double overlayTimeOffset = 0;
                    double overlayPixelsPerFrame;

                    // Zoom mapping applies only while zoomLevel is not the last zoomList index;
                    // otherwise the full track is spread across the width.
                    if (waveformVM != null
                        && waveformVM._zoomed
                        && waveformVM.zoomList != null
                        && waveformVM.zoomLevel < waveformVM.zoomList.Count - 1)
                    {
                        var zoomStream = elvezo.Services.SoundPlayer.Instance?.Streams[0] ?? 0;
                        if (zoomStream != 0)
                        {
                            // The byte window is converted to seconds and then to fractional frame
                            // indices. Example: 60 s and 6000 frames give 0.01 s per frame, so a
                            // 10–20 s window gives offset 1000 and 1000 visible frames, and a 1000
                            // px canvas draws 1 px per frame.
                            double zoomStartSec = elvezo.Services.bass.BASS_ChannelBytes2Seconds(zoomStream, waveformVM._zoomStartBytes);
                            double zoomEndSec = elvezo.Services.bass.BASS_ChannelBytes2Seconds(zoomStream, waveformVM._zoomEndBytes);

                            double startFrame = zoomStartSec / secondsPerFrame;
                            double endFrame = zoomEndSec / secondsPerFrame;

                            overlayTimeOffset = startFrame;
                            double visibleFrames = endFrame - startFrame;
                            // An empty or reversed window falls back to 1 px per frame.
                            overlayPixelsPerFrame = visibleFrames > 0 ? canvasWidth / visibleFrames : 1.0;
                        }
                        else
                        {
                            overlayPixelsPerFrame = canvasWidth / entryCount;
                        }
                    }
                    else
                    {
                        // Full track: width divided by frame count. Example: 6000 frames on 1200
                        // px give 0.2 px per frame.
                        overlayPixelsPerFrame = canvasWidth / entryCount;
                    }

                    // Falls back to 48000 when the overlay reports no sample rate.
                    int sampleRate = meteringOverlay.SampleRate > 0 ? meteringOverlay.SampleRate : 48000;
                    meteringOverlay.DrawOverlays(drawingContext, new Rect(base.Bounds.Size),
                        overlayTimeOffset, overlayPixelsPerFrame, sampleRate);

                    // Trigger a repaint if any fade-out transitions are still active so
                    // that FFT colours, horizontal fade lines, and peak dots finish
                    // fading to black after the user turns a metering type off.
                    if (meteringOverlay.NeedsFadeRepaint)
                    {
                        // Posting InvalidateVisual at Background priority makes Render run again,
                        // which calls back here, so repaints repeat each frame until
                        // NeedsFadeRepaint turns false.
                        Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            InvalidateVisual();
                        }, Avalonia.Threading.DispatcherPriority.Background);
                    }
                }
            }
            catch (Exception)
            {
                // Silently fail overlay rendering to avoid disrupting waveform display
            }
        }
    }
}
