/*
 * Renders a multi-channel audio waveform as a custom Avalonia control. The vertical space is split
 * into equal bands, one per channel. Each channel's upper and lower envelope polygons are drawn
 * either as a single curved outline or as two gradient-filled shapes, and some channels can be
 * drawn translucent. Dashed vertical lines are then drawn at the joins between the kept regions in
 * the view model's region list, remapped when zoomed. A deferred UI-thread update finally
 * positions the extracted-channel controls to match the band layout.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Threading;
using System.Collections.Generic;
using System;
using elvezo.ViewModels.Tools;
using elvezo.Models;
using PointF = System.Drawing.PointF;

namespace elvezo.WPFSoundVisualizationLib
{
    /// <summary>
    /// Draws from polygon point lists filled in elsewhere and does no geometry building of its own;
    /// it reads layout and options state from several singletons on every render.
    /// </summary>
    public class WaveformCanvas : Control
    {
        /// <summary>
        /// Supplies the channel count that divides the height into bands. If it is null when Render
        /// runs, the exception is swallowed and nothing more is drawn.
        /// </summary>
        public IWaveformPlayer soundPlayer = null;

        public bool bMouseWheelZooming;

        /// <summary>
        /// Holds one polygon per channel, with index i being channel i. Render reads only their
        /// Points. Both lists must hold the same number of polygons, and each polygon needs at
        /// least as many points as plgTopList[0]. Otherwise indexing throws and rendering stops
        /// silently.
        /// </summary>
        public List<Polygon> plgTopList = new List<Polygon>();
        public List<Polygon> plgBottomList = new List<Polygon>();

        /// <summary>
        /// Color at the band edge, used at gradient offset 1; _colorCenter is the color at offset
        /// 0, on the channel's center line.
        /// </summary>
        public Color _colorMargin;
        public Color _colorCenter;

        /// <summary>
        /// Stroke colors: the negative color outlines the upper polygons and the outline mode, and
        /// the positive color outlines the lower polygons.
        /// </summary>
        public Color _colorEnvelopPos;
        public Color _colorEnvelopNeg;

        /// <summary>
        /// Scales the length of the fill gradient. With half-band height 90 and gain 0.5, the
        /// gradient reaches the edge color 45 px from center and then repeats.
        /// </summary>
        public double gain = 1f;
        /// <summary>
        /// A 1-based channel number. When it is above zero, every other channel is drawn
        /// translucent. At zero, dimSelChannels decides instead, and negative values dim nothing.
        /// </summary>
        public int highlightSelChannel = 0;

        /// <summary>
        /// 1-based channel numbers that are drawn translucent, used only while highlightSelChannel
        /// is zero.
        /// </summary>
        public List<int> dimSelChannels = new List<int> ();

        public WaveformCanvas()
        {
        }

        public override void Render(DrawingContext drawingContext)
        {
            base.Render(drawingContext);


            try
            {

                // Nothing is drawn until both polygon lists exist and their first polygons have
                // points.
                if (plgTopList.Count == 0 || plgBottomList.Count == 0)
                {
                    return;
                }

                if (plgTopList[0].Points.Count == 0 || plgBottomList[0].Points.Count == 0)
                {
                    return;
                }

                // Copies the four configured colors channel by channel at full alpha.
                Color chanTopColor = Color.FromArgb(_colorMargin.A, _colorMargin.R, _colorMargin.G, _colorMargin.B);
                Color chanBottomColor = Color.FromArgb(_colorCenter.A, _colorCenter.R, _colorCenter.G, _colorCenter.B);

                Color envPosColor = Color.FromArgb(_colorEnvelopPos.A, _colorEnvelopPos.R, _colorEnvelopPos.G, _colorEnvelopPos.B);
                Color envNegColor = Color.FromArgb(_colorEnvelopNeg.A, _colorEnvelopNeg.R, _colorEnvelopNeg.G, _colorEnvelopNeg.B);

                // These versions use alpha 65 out of 255, roughly a quarter opacity, and serve for
                // the translucent channels.
                Color chanTopColorTrans = Color.FromArgb(65, _colorMargin.R, _colorMargin.G, _colorMargin.B);
                Color chanBottomColorTrans = Color.FromArgb(65, _colorCenter.R, _colorCenter.G, _colorCenter.B);

                Color _colorEnvelopPosTrans = Color.FromArgb(65, _colorEnvelopPos.R, _colorEnvelopPos.G, _colorEnvelopPos.B);
                Color _colorEnvelopNegTrans = Color.FromArgb(65, _colorEnvelopNeg.R, _colorEnvelopNeg.G, _colorEnvelopNeg.B);

                Color envColorTrans = Color.FromArgb(65, _colorEnvelopPos.R, _colorEnvelopPos.G, _colorEnvelopPos.B);

                float extractChanBtnHalfHeight = 10f;
                // Gives half the height of one channel band after the extract-button panel and
                // margin are taken off. For example, height 400, panel 30, margin 10 and 2
                // channels give (400-30-10)/2/2 = 90, so the centers lie at 90 and 270. Channel
                // i's center is always (2i+1)*height.
                double height = (Bounds.Height - WaveformViewModel.Instance.extractChanBtnPanelHeight - WaveformTimeline.Instance.extractButtonMargin) / soundPlayer.channels / 2f;

                float newSpace = (float)(WaveformViewModel.Instance.GetGrdWaveformHeight.Invoke() - Bounds.Height);

                // diff is the vertical offset added to every drawn y so the waveform clears the
                // button panel at the top: the panel height plus the 10 px button half-height.
                float diff = WaveformViewModel.Instance.extractChanBtnPanelHeight + extractChanBtnHalfHeight;
                float diffBottom = WaveformViewModel.Instance.extractChanBtnPanelHeight + extractChanBtnHalfHeight;

                string btnPos = elvezoOptions.Instance.WaveformOption.ExtractButtons;
                // With "Hidden", the full control height is split into bands and no offset
                // applies. With "Bottom", the offset is dropped but the panel height is still
                // subtracted from the bands. Any other value keeps the top offset; only "Top" also
                // forces the buttons to show.
                if (btnPos.Equals("Hidden"))
                {
                    height = Bounds.Height / soundPlayer.channels / 2f;
                    diff = 0f;
                    diffBottom = 0f;
                }
                else
                {
                    if (elvezoOptions.Instance.WaveformOption.ExtractButtons.Equals("Top"))
                    {
                        if (!WaveformViewModel.Instance.bShowExtractChanBtns)
                        {
                            WaveformViewModel.Instance.bShowExtractChanBtns = true;
                        }

                    }
                    else if (elvezoOptions.Instance.WaveformOption.ExtractButtons.Equals("Bottom"))
                    {
                        diff = 0f;
                        diffBottom = 0f;
                    }

                }

                DrawingContext dc = drawingContext;

                // Sets the pixel distance from the center line over which the fill gradient runs
                // once from center color to edge color.
                double gradientHeight = height * (float)this.gain;

                Pen envPenNeg = new Pen() { Brush = new SolidColorBrush() { Color = envNegColor }, Thickness = 0.7 };
                Pen envPenPos = new Pen() { Brush = new SolidColorBrush() { Color = envPosColor }, Thickness = 0.7 };

                Pen transenvPenNeg = new Pen() { Brush = new SolidColorBrush() { Color = _colorEnvelopNegTrans }, Thickness = 0.7 };
                Pen transenvPenPos = new Pen() { Brush = new SolidColorBrush() { Color = _colorEnvelopPosTrans }, Thickness = 0.7 };
                Pen transenvPenMed = new Pen() { Brush = new SolidColorBrush() { Color = _colorEnvelopNegTrans }, Thickness = 0.5 };

                Pen dashedLinePen = new Pen() { Brush = new SolidColorBrush() { Color = Colors.Gray }, Thickness=0.7 };

                // Every channel uses this point count, which is taken from the first upper
                // polygon.
                int pointsCount = 0;
                if (plgTopList.Count > 0)
                {
                    pointsCount = plgTopList[0].Points.Count;
                }

                int countCompression = MyWaveForm.Instance.CompressedPointCount;


                // The outline mode is used only when the view model asks for it and the polygons
                // are sparse. With CompressedPointCount 4000, the integer limit is 4000/4-30 = 970
                // points, and denser data falls back to the filled mode.
                if (WaveformViewModel.Instance.bShowWaveTemp && pointsCount < countCompression / 4 - 30)
                {
                    for (int i = 0; i < plgTopList.Count; i++)
                    {

                        // Folds the upper and lower envelopes into one line by taking, at each x,
                        // whichever envelope point lies farther from the channel center.
                        PointF[] PointList = new PointF[pointsCount];
                        for (int j = 0; j < pointsCount; j++)
                        {
                            Point pt = plgTopList[i].Points[j];
                            float pointX = (float)pt.X;

                            float pointY = 0;
                            bool bOnCenter = false;
                            pt = plgTopList[i].Points[j];
                            // Exact floating-point comparison: a sample counts as silent only when
                            // both envelope points sit exactly on the center line.
                            if (pt.Y == ((i * 2 + 1) * height))
                            {
                                pt = plgBottomList[i].Points[j];
                                if (pt.Y == ((i * 2 + 1) * height))
                                {
                                    pointY = (float)((i * 2 + 1) * height);
                                    bOnCenter = true;
                                }
                            }

                            if (!bOnCenter)
                            {
                                pt = plgTopList[i].Points[j];
                                // Gives the distances of the upper and lower points from the
                                // center. The upper point wins only when it is strictly farther,
                                // so equal distances pick the lower point.
                                double diffTop = pt.Y - (2 * i + 1) * height;

                                double dist = (i * 2 + 1) * height;

                                pt = plgBottomList[i].Points[j];
                                double diffBottomPoint = dist - pt.Y;

                                if (Math.Abs(diffTop) > Math.Abs(diffBottomPoint))
                                {
                                    pt = plgTopList[i].Points[j];
                                    pointY = pointY = (float)pt.Y;
                                }
                                else
                                {
                                    pt = plgBottomList[i].Points[j];
                                    pointY = (float)pt.Y;
                                }
                            }

                            // X always comes from the upper polygon. Y is shifted by the panel
                            // offset so it matches the band positions used for drawing.
                            PointList[j].X = (float)plgTopList[i].Points[j].X;
                            PointList[j].Y = pointY + diff;
                        }

                        PathGeometry myPathGeometry = new PathGeometry();

                        using (StreamGeometryContext ctx = myPathGeometry.Open())
                        {
                            // The figure is opened unfilled, so this mode only strokes the curve.
                            ctx.BeginFigure(new Avalonia.Point(PointList[0].X, PointList[0].Y), false);

                            // The loop runs through the last point, so the final sample is
                            // joined into the outline.
                            for (int l = 1; l < pointsCount; l++)
                            {

                                float pointY = 0;
                                // Sets the control point's y to the more extreme of the two
                                // neighbors, on the side of the center line where their average
                                // lies, so each segment bulges away from center. For example, with
                                // ys 100 and 120 and a center of 90, the average 110 is below the
                                // center, so the control y is 120.
                                if ((PointList[l - 1].Y + PointList[l].Y) / 2 > (2 * i + 1) * height + diff)
                                {
                                    pointY = Math.Max(PointList[l - 1].Y, PointList[l].Y);
                                }
                                else
                                {
                                    pointY = Math.Min(PointList[l - 1].Y, PointList[l].Y);
                                }


                                // The control point sits halfway between the two samples in x.
                                PointF controlPoint = new PointF((PointList[l - 1].X + PointList[l].X) / 2, pointY);

                                ctx.QuadraticBezierTo(new Avalonia.Point(controlPoint.X, controlPoint.Y), new Avalonia.Point(PointList[l].X, PointList[l].Y));

                            }


                            // Left open, so the last point is not joined back to the first.
                            ctx.EndFigure(false);

                        }

                        bool bHighlighted = false;

                        // This selection logic is repeated in each drawing loop, and all copies
                        // must stay in step. Despite its name, bHighlighted set to true means the
                        // channel gets the translucent pen.
                        if (this.highlightSelChannel > 0)
                        {
                            if (i != highlightSelChannel - 1)
                            {
                                bHighlighted = true;
                            }
                        }
                        else if (this.highlightSelChannel == 0 && dimSelChannels.Count > 0)
                        {
                            foreach (int id in dimSelChannels)
                            {
                                if (i == id - 1)
                                {
                                    bHighlighted = true;
                                }
                            }

                        }

                        if (bHighlighted)
                        {
                            // Only a stroke and no fill is drawn here, translucent for dimmed
                            // channels.
                            dc.DrawGeometry(null, transenvPenNeg, myPathGeometry);
                        }
                        else
                        {
                            dc.DrawGeometry(null, envPenNeg, myPathGeometry);
                        }


                        // Gridlines
                        dc.DrawLine(transenvPenMed, new Point(0, (2 * i + 1) * height + diff), new Point(Bounds.Width, (2 * i + 1) * height + diff));
                    }
                }
                else
                {
                    for (int i = 0; i < plgTopList.Count; i++)
                    {

                        // The filled mode draws each channel's upper polygon first; a second loop
                        // then draws all lower polygons.
                        PointF[] PointList = new PointF[pointsCount];

                        bool bHighlighted = false;

                        if (this.highlightSelChannel > 0)
                        {
                            if (i != highlightSelChannel - 1)
                            {
                                bHighlighted = true;
                            }
                        }
                        else if (this.highlightSelChannel == 0 && dimSelChannels.Count>0)
                        {
                            foreach ( int id in dimSelChannels)
                            {
                                if (i == id - 1)
                                {
                                    bHighlighted = true;
                                }
                            }
       
                        }


                        LinearGradientBrush brush;
                        if (bHighlighted)
                        {
                            // The gradient runs in absolute pixels from the channel center
                            // downward by gradientHeight. Repeat makes it restart beyond that
                            // distance rather than clamping at the edge color.
                            LinearGradientBrush highlightBrush = new LinearGradientBrush()
                            {
                                StartPoint = new RelativePoint(0, (i * 2 + 1) * height + diff, RelativeUnit.Absolute),
                                EndPoint = new RelativePoint(0, (i * 2 + 1) * height + diff + gradientHeight, RelativeUnit.Absolute)
                            };
                            highlightBrush.GradientStops.Add(new GradientStop(chanBottomColorTrans, 0));
                            highlightBrush.GradientStops.Add(new GradientStop(chanTopColorTrans, 1));
                            brush = highlightBrush;
                            brush.SpreadMethod = GradientSpreadMethod.Repeat;
                        }
                        else
                        {
                            LinearGradientBrush chanColorBrush = new LinearGradientBrush()
                            {
                                StartPoint = new RelativePoint(0, (i * 2 + 1) * height + diff, RelativeUnit.Absolute),
                                EndPoint = new RelativePoint(0, (i * 2 + 1) * height + diff + gradientHeight, RelativeUnit.Absolute)
                            };
                            chanColorBrush.GradientStops.Add(new GradientStop(chanBottomColor, 0));
                            chanColorBrush.GradientStops.Add(new GradientStop(chanTopColor, 1));
                            brush = chanColorBrush;
                            brush.SpreadMethod = GradientSpreadMethod.Repeat;
                        }


                        // Copies the upper polygon's points, shifted down by the panel offset.
                        for (int j = 0; j < pointsCount; j++)
                        {
                            Point pt = plgTopList[i].Points[j];
                            PointList[j].X = (float)pt.X;
                            pt = plgTopList[i].Points[j];
                            PointList[j].Y = (float)pt.Y + diff;
                        }

                        PathGeometry myPathGeometry = new PathGeometry();

                        using (StreamGeometryContext ctx = myPathGeometry.Open())
                        {
                            // Opened as a filled figure of straight segments. It is left unclosed,
                            // and the fill still covers the enclosed area.
                            ctx.BeginFigure(new Avalonia.Point(PointList[0].X, PointList[0].Y), true);

                            for (int j = 1; j < pointsCount; j++)
                            {
                                ctx.LineTo(new Avalonia.Point(PointList[j].X, PointList[j].Y));
                            }

                            ctx.EndFigure(false);

                        }

                        if (bHighlighted)
                        {
                            // Upper polygons are stroked with the negative envelope pen,
                            // translucent when dimmed.
                            dc.DrawGeometry(brush, transenvPenNeg, myPathGeometry);
                        }
                        else
                        {
                            dc.DrawGeometry(brush, envPenNeg, myPathGeometry);
                        }
                    }



                    for (int i = 0; i < plgBottomList.Count; i++)
                    {

                        // Lower polygons repeat the same steps, but their gradient runs from the
                        // center upward by gradientHeight.
                        PointF[] PointList = new PointF[pointsCount];

                        bool bHighlighted = false;

                        if (this.highlightSelChannel > 0)
                        {
                            if (i != highlightSelChannel - 1)
                            {
                                bHighlighted = true;
                            }
                        }
                        else if (this.highlightSelChannel == 0 && dimSelChannels.Count > 0)
                        {
                            foreach (int id in dimSelChannels)
                            {
                                if (i == id - 1)
                                {
                                    bHighlighted = true;
                                }
                            }

                        }


                        LinearGradientBrush brush;
                        if (bHighlighted)
                        {
                            LinearGradientBrush highlightBrush = new LinearGradientBrush()
                            {
                                StartPoint = new RelativePoint(0, (i * 2 + 1) * height + diff, RelativeUnit.Absolute),
                                EndPoint = new RelativePoint(0, (i * 2 + 1) * height + diff - gradientHeight, RelativeUnit.Absolute)
                            };
                            highlightBrush.GradientStops.Add(new GradientStop(chanBottomColorTrans, 0));
                            highlightBrush.GradientStops.Add(new GradientStop(chanTopColorTrans, 1));
                            brush = highlightBrush;
                            brush.SpreadMethod = GradientSpreadMethod.Repeat;
                        }
                        else
                        {
                            LinearGradientBrush chanColorBrush = new LinearGradientBrush()
                            {
                                StartPoint = new RelativePoint(0, (i * 2 + 1) * height + diff, RelativeUnit.Absolute),
                                EndPoint = new RelativePoint(0, (i * 2 + 1) * height + diff - gradientHeight, RelativeUnit.Absolute)
                            };
                            chanColorBrush.GradientStops.Add(new GradientStop(chanBottomColor, 0));
                            chanColorBrush.GradientStops.Add(new GradientStop(chanTopColor, 1));
                            brush = chanColorBrush;
                            brush.SpreadMethod = GradientSpreadMethod.Repeat;
                        }



                        for (int j = 0; j < pointsCount; j++)
                        {
                            Point pt = plgBottomList[i].Points[j];
                            PointList[j].X = (float)pt.X;
                            pt = plgBottomList[i].Points[j];
                            PointList[j].Y = (float)pt.Y + diff;
                        }

                        PathGeometry myPathGeometry = new PathGeometry();

                        using (StreamGeometryContext ctx = myPathGeometry.Open())
                        {
                            ctx.BeginFigure(new Avalonia.Point(PointList[0].X, PointList[0].Y), true);

                            for (int j = 1; j < pointsCount; j++)
                            {
                                ctx.LineTo(new Avalonia.Point(PointList[j].X, PointList[j].Y));
                            }

                            ctx.EndFigure(false);

                        }

                        if (bHighlighted)
                        {
                            // Lower polygons are stroked with the positive envelope pen, so the
                            // two halves of a channel can be told apart.
                            dc.DrawGeometry(brush, transenvPenPos, myPathGeometry);
                        }
                        else
                        {
                            dc.DrawGeometry(brush, envPenPos, myPathGeometry);
                        }

                    }

                }



                // delRgnList is read as start/end pairs. This sums their lengths. An odd count
                // makes the last i+1 index throw, which ends rendering through the catch.
                double totalSecondsOutput = 0;
                for (int i = 0; i < WaveformViewModel.Instance.delRgnList.Count; i += 2)
                {
                    totalSecondsOutput += (WaveformViewModel.Instance.delRgnList[i + 1] - WaveformViewModel.Instance.delRgnList[i]);
                }

                double curOutSec = 0;
                // Stops one pair early, so lines mark only the joins between consecutive regions
                // and never the far end. For example, lengths 2, 3 and 5 (total 10) on a 500 px
                // width give lines at x = 100 and x = 250.
                for (int i = 0; i < WaveformViewModel.Instance.delRgnList.Count - 2; i += 2)
                {
                    double prevOutSec = 0;
                    // Holds the cumulative x of the current join, in pixels, scaled by this
                    // control's width.
                    curOutSec += (WaveformViewModel.Instance.delRgnList[i + 1] - WaveformViewModel.Instance.delRgnList[i]) / totalSecondsOutput * this.Bounds.Width;


                    if (WaveformViewModel.Instance._zoomed)
                    {
                        // The view window's left and right bounds come from consecutive zoomList
                        // entries at zoomLevel. They are converted to pixels against
                        // CompressedPointCount and the timeline's width.
                        double l_Viewable_Time = WaveformViewModel.Instance.zoomList[WaveformViewModel.Instance.zoomLevel];
                        double r_Viewable_Time = WaveformViewModel.Instance.zoomList[WaveformViewModel.Instance.zoomLevel + 1];
                        double l_viewable_Pixel = l_Viewable_Time / MyWaveForm.Instance.CompressedPointCount * WaveformTimeline.Instance.Width;
                        double r_viewable_Pixel = r_Viewable_Time / MyWaveForm.Instance.CompressedPointCount * WaveformTimeline.Instance.Width;
                        // A join is drawn only when it lies strictly inside the view window. It is
                        // then remapped onto the full control width; for example, a window of 100
                        // to 300 px, a width of 500 and a join at 250 give x = 375.
                        if (r_viewable_Pixel > l_viewable_Pixel && curOutSec > l_viewable_Pixel && curOutSec < r_viewable_Pixel)
                        {
                            double zoomed_delRgn = (curOutSec - l_viewable_Pixel) * this.Bounds.Width / (r_viewable_Pixel - l_viewable_Pixel);

                            // Draws the dashed line as 5 px dashes with 5 px gaps from the top of
                            // the control, stopping once a full dash would no longer fit.
                            while (prevOutSec <= this.Bounds.Height - 5)
                            {
                                dc.DrawLine(dashedLinePen, new Point(zoomed_delRgn, prevOutSec), new Point(zoomed_delRgn, prevOutSec + 5));
                                prevOutSec = prevOutSec + 10;
                            }

                        }

                    }
                    else
                    {
                        while (prevOutSec <= this.Bounds.Height - 5)
                        {
                            dc.DrawLine(dashedLinePen, new Point(curOutSec, prevOutSec), new Point(curOutSec, prevOutSec + 5));
                            prevOutSec = prevOutSec + 10;
                        }


                    }



                }






                // Posting through the dispatcher moves the margin changes out of the current
                // Render call, so they take effect after this render pass. The lambda uses this
                // render's height and diff.
                Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // IF STACK EXTRACT, then shift the EXTRACT locations
                    if (WaveformViewModel.Instance != null && WaveformViewModel.Instance.IsStackExtract && WaveformViewModel.Instance.extractedChans.Count == plgTopList.Count)
                    {
                        for (int i = 0; i < plgTopList.Count; i++)
                        {


                            if (i == 0)
                            {
                                // First channel 
                                if (WaveformViewModel.Instance.extractedChans[i] != null)
                                {
                                    // The first extracted control sits at the first band's center
                                    // plus the panel offset and button half-height. For example,
                                    // height 90 and diff 40 give a top margin of 90 + 40 + 10 =
                                    // 140.
                                    WaveformViewModel.Instance.extractedChans[i].extractedChansMargin = new Thickness(2, height + diff + extractChanBtnHalfHeight, 0, 0);
                                }

                            }
                            else
                            {
                                // each of remaining channels 
                                if (WaveformViewModel.Instance.extractedChans[i] != null)
                                {
                                    // Each later control gets a top margin of one full band minus
                                    // 18 px, (10-1)*2. This spacing holds only when those controls
                                    // are laid out one after another in a stack.
                                    WaveformViewModel.Instance.extractedChans[i].extractedChansMargin = new Thickness(2, height * 2.0 - (extractChanBtnHalfHeight - 1) * 2, 0, 0);
                                }
                            }
                        }
                    }
                });


            }
            catch (Exception)
            {
                return;
            }
            return;
        }

    }
}
