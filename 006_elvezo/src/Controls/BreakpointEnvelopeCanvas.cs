/*
 * Draws and edits a breakpoint envelope: a list of points in normalized 0..1 space, where X runs
 * left to right and Y runs bottom to top, joined by straight segments. Render scales the points to
 * pixels and draws layers in order: grid, dashed center line, gradient fill and curve,
 * control-point handles, then a playhead marker. The pointer handlers add, drag and remove points
 * by replacing Points with an edited copy and then raising PointsChanged. InterpolateValue is
 * static and linear, so other code can read the envelope's value at any X the same way the
 * playhead does.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using System;
using System.Collections.Generic;
using System.Linq;

namespace elvezo.Controls
{
    public class BreakpointEnvelopeCanvas : Control
    {
        /// <summary>
        /// Handles are drawn 6 pixels from their centre, while FindHitPoint accepts presses up to
        /// 12 pixels away, so the grab area is larger than the visible dot.
        /// </summary>
        private const double ControlPointRadius = 6.0;
        private const double ControlPointHitRadius = 12.0;
        /// <summary>
        /// Index of the point being dragged, set on press and cleared on release; null means
        /// OnPointerMoved only updates the cursor.
        /// </summary>
        private int? _draggedPointIndex = null;

        public static readonly StyledProperty<IBrush> EnvelopeStrokeProperty =
            AvaloniaProperty.Register<BreakpointEnvelopeCanvas, IBrush>(nameof(EnvelopeStroke), Brushes.LimeGreen);

        public static readonly StyledProperty<double> EnvelopeStrokeThicknessProperty =
            AvaloniaProperty.Register<BreakpointEnvelopeCanvas, double>(nameof(EnvelopeStrokeThickness), 2.0);

        public static readonly StyledProperty<IBrush> GridStrokeProperty =
            AvaloniaProperty.Register<BreakpointEnvelopeCanvas, IBrush>(
                nameof(GridStroke),
                new SolidColorBrush(Color.FromArgb(40, 255, 255, 255), 1.0));

        public static readonly StyledProperty<IBrush> ControlPointFillProperty =
            AvaloniaProperty.Register<BreakpointEnvelopeCanvas, IBrush>(nameof(ControlPointFill), Brushes.White);

        public static readonly StyledProperty<IBrush> ControlPointStrokeProperty =
            AvaloniaProperty.Register<BreakpointEnvelopeCanvas, IBrush>(nameof(ControlPointStroke), Brushes.LimeGreen);

        /// <summary>
        /// The default list is one instance held by the property metadata, so the editing handlers
        /// build a new list instead of writing into it.
        /// </summary>
        public static readonly StyledProperty<List<Point>> PointsProperty =
            AvaloniaProperty.Register<BreakpointEnvelopeCanvas, List<Point>>(
                nameof(Points),
                new List<Point> { new Point(0, 0), new Point(1, 0) });

        public static readonly StyledProperty<double> CenterLineYProperty =
            AvaloniaProperty.Register<BreakpointEnvelopeCanvas, double>(nameof(CenterLineY), 0.0);

        /// <summary>
        /// The default of -1 lies outside 0..1, so DrawPlayhead skips the playhead until a real
        /// position is set.
        /// </summary>
        public static readonly StyledProperty<double> PlayheadXProperty =
            AvaloniaProperty.Register<BreakpointEnvelopeCanvas, double>(nameof(PlayheadX), -1.0);

        public static readonly StyledProperty<bool> IsPlayheadVisibleProperty =
            AvaloniaProperty.Register<BreakpointEnvelopeCanvas, bool>(nameof(IsPlayheadVisible), false);

        public static readonly StyledProperty<bool> IsReadOnlyProperty =
            AvaloniaProperty.Register<BreakpointEnvelopeCanvas, bool>(nameof(IsReadOnly), false);

        public IBrush EnvelopeStroke
        {
            get => GetValue(EnvelopeStrokeProperty);
            set => SetValue(EnvelopeStrokeProperty, value);
        }

        public double EnvelopeStrokeThickness
        {
            get => GetValue(EnvelopeStrokeThicknessProperty);
            set => SetValue(EnvelopeStrokeThicknessProperty, value);
        }

        public IBrush GridStroke
        {
            get => GetValue(GridStrokeProperty);
            set => SetValue(GridStrokeProperty, value);
        }

        public IBrush ControlPointFill
        {
            get => GetValue(ControlPointFillProperty);
            set => SetValue(ControlPointFillProperty, value);
        }

        public IBrush ControlPointStroke
        {
            get => GetValue(ControlPointStrokeProperty);
            set => SetValue(ControlPointStrokeProperty, value);
        }

        public List<Point> Points
        {
            get => GetValue(PointsProperty);
            set => SetValue(PointsProperty, value);
        }

        public double CenterLineY
        {
            get => GetValue(CenterLineYProperty);
            set => SetValue(CenterLineYProperty, value);
        }

        public double PlayheadX
        {
            get => GetValue(PlayheadXProperty);
            set => SetValue(PlayheadXProperty, value);
        }

        public bool IsPlayheadVisible
        {
            get => GetValue(IsPlayheadVisibleProperty);
            set => SetValue(IsPlayheadVisibleProperty, value);
        }

        public bool IsReadOnly
        {
            get => GetValue(IsReadOnlyProperty);
            set => SetValue(IsReadOnlyProperty, value);
        }

        /// <summary>
        /// Raised after each insert, removal and drag step, once Points already holds the new list.
        /// </summary>
        public event EventHandler? PointsChanged;

        static BreakpointEnvelopeCanvas()
        {
            // Every listed property triggers a redraw when it changes, so setters need no
            // InvalidateVisual of their own.
            AffectsRender<BreakpointEnvelopeCanvas>(
                EnvelopeStrokeProperty,
                EnvelopeStrokeThicknessProperty,
                GridStrokeProperty,
                ControlPointFillProperty,
                ControlPointStrokeProperty,
                PointsProperty,
                CenterLineYProperty,
                PlayheadXProperty,
                IsPlayheadVisibleProperty,
                IsReadOnlyProperty);
        }

        public override void Render(DrawingContext context)
        {
            base.Render(context);

            // A control under 10 pixels in either direction, or fewer than two points, draws
            // nothing at all, not even the grid.
            if (Bounds.Width < 10 || Bounds.Height < 10)
                return;

            var points = Points;
            if (points == null || points.Count < 2)
                return;

            // The call order sets the stacking: later layers paint over earlier ones, so handles
            // and the playhead sit on top of the curve.
            DrawGrid(context);
            DrawCenterLine(context);
            DrawEnvelopeCurve(context, points);
            DrawControlPoints(context, points);
            DrawPlayhead(context, points);
        }

        private void DrawGrid(DrawingContext context)
        {
            var gridPen = GridStroke is { } brush
                ? new Pen(brush, 1.0)
                : null;
            if (gridPen == null)
                return;

            // Five horizontal lines at 0, 1/4, 1/2, 3/4 and the full height; at 200 pixels tall
            // that gives y = 0, 50, 100, 150 and 200.
            for (int i = 0; i <= 4; i++)
            {
                double y = (Bounds.Height / 4.0) * i;
                context.DrawLine(gridPen, new Point(0, y), new Point(Bounds.Width, y));
            }

            // Nine vertical lines split the width into eighths; at 800 pixels wide they fall every
            // 100 pixels, from 0 to 800.
            for (int i = 0; i <= 8; i++)
            {
                double x = (Bounds.Width / 8.0) * i;
                context.DrawLine(gridPen, new Point(x, 0), new Point(x, Bounds.Height));
            }
        }

        private void DrawCenterLine(DrawingContext context)
        {
            double centerY = CenterLineY;
            // Values at or outside the 0 and 1 edges are skipped, since the line would lie on the
            // border.
            if (centerY <= 0.0 || centerY >= 1.0)
                return;

            // Y is flipped because screen coordinates grow downward; CenterLineY 0.25 on a
            // 200-pixel height gives y = 150.
            double y = (1.0 - centerY) * Bounds.Height;
            var centerLinePen = new Pen(
                new SolidColorBrush(Color.FromArgb(80, 255, 255, 255), 1.0),
                1.0,
                new DashStyle(new double[] { 4, 4 }, 0));

            context.DrawLine(centerLinePen, new Point(0, y), new Point(Bounds.Width, y));
        }

        private void DrawEnvelopeCurve(DrawingContext context, List<Point> points)
        {
            if (EnvelopeStroke == null || points.Count < 2)
                return;

            // Same mapping as the handles and hit test: point (0.5, 0.75) on an 800×200 control
            // lands at pixel (400, 50).
            var scaledPoints = points.Select(p => new Point(
                p.X * Bounds.Width,
                (1.0 - p.Y) * Bounds.Height)).ToList();

            // The fill is painted before the stroke so the line stays visible over it.
            DrawGradientFill(context, scaledPoints);

            var envelopePen = new Pen(EnvelopeStroke, EnvelopeStrokeThickness);

            for (int i = 0; i < scaledPoints.Count - 1; i++)
            {
                context.DrawLine(envelopePen, scaledPoints[i], scaledPoints[i + 1]);
            }
        }

        private void DrawGradientFill(DrawingContext context, List<Point> scaledPoints)
        {
            if (EnvelopeStroke == null || scaledPoints.Count < 2)
                return;

            var geometry = new StreamGeometry();
            using (var ctx = geometry.Open())
            {
                // The polygon drops from the bottom edge under the first point, follows the curve,
                // then returns to the bottom under the last point; closing it fills the whole area
                // under the envelope.
                var fillPoints = new List<Point>();
                fillPoints.Add(new Point(scaledPoints[0].X, Bounds.Height));
                fillPoints.AddRange(scaledPoints);
                fillPoints.Add(new Point(scaledPoints[scaledPoints.Count - 1].X, Bounds.Height));

                ctx.BeginFigure(fillPoints[0], isFilled: true);
                for (int i = 1; i < fillPoints.Count; i++)
                    ctx.LineTo(fillPoints[i]);
                ctx.EndFigure(isClosed: true);
            }

            // A non-solid stroke brush has no single colour to tint from, so the fill falls back
            // to lime green.
            var color = Colors.LimeGreen;
            if (EnvelopeStroke is SolidColorBrush solid)
                color = solid.Color;

            // The gradient is relative to the filled shape's own bounds, fading from alpha 60 at
            // its top to alpha 5 at its bottom.
            var gradientBrush = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                GradientStops = new GradientStops
                {
                    new GradientStop(Color.FromArgb(60, color.R, color.G, color.B), 0.0),
                    new GradientStop(Color.FromArgb(5, color.R, color.G, color.B), 1.0)
                }
            };

            context.DrawGeometry(gradientBrush, null, geometry);
        }

        private void DrawControlPoints(DrawingContext context, List<Point> points)
        {
            // Read-only mode hides the handles, matching the pointer handlers, which ignore input
            // when IsReadOnly is set.
            if (IsReadOnly)
                return;

            var fill = ControlPointFill ?? Brushes.White;
            // Null brushes fall back in turn: the handle stroke, then the envelope stroke, then
            // lime green.
            var stroke = ControlPointStroke ?? EnvelopeStroke ?? Brushes.LimeGreen;
            var pointPen = new Pen(stroke, 2.0);

            for (int i = 0; i < points.Count; i++)
            {
                double px = points[i].X * Bounds.Width;
                double py = (1.0 - points[i].Y) * Bounds.Height;
                // The box starts 6 pixels up and left of the point and is 12 pixels square, so
                // each handle is centred on its point.
                context.DrawEllipse(fill, pointPen, new Rect(px - ControlPointRadius, py - ControlPointRadius, ControlPointHitRadius, ControlPointHitRadius));
            }
        }

        private void DrawPlayhead(DrawingContext context, List<Point> points)
        {
            if (!IsPlayheadVisible)
                return;

            double x = PlayheadX;
            if (x < 0.0 || x > 1.0)
                return;

            // The marker sits on the curve, not under the pointer: it uses the same linear
            // interpolation that code outside the control can call.
            double value = InterpolateValue(points, x);

            double px = x * Bounds.Width;
            double py = (1.0 - value) * Bounds.Height;

            var playheadPen = new Pen(new SolidColorBrush(Color.FromArgb(160, 255, 255, 255), 1.0), 1.0);
            context.DrawLine(playheadPen, new Point(px, 0), new Point(px, Bounds.Height));

            var markerPen = new Pen(EnvelopeStroke ?? Brushes.LimeGreen, 2.0);
            context.DrawEllipse(Brushes.White, markerPen, new Rect(px - 5, py - 5, 10, 10));
        }

        private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            if (IsReadOnly)
                return;

            var pos = e.GetPosition(this);
            var points = Points;
            if (points == null || Bounds.Width < 10 || Bounds.Height < 10)
                return;

            // The pixel position is turned into envelope space, with Y flipped, and clamped so
            // presses at the edge still give values in 0..1.
            double normX = pos.X / Bounds.Width;
            double normY = 1.0 - (pos.Y / Bounds.Height);
            normX = Math.Clamp(normX, 0.0, 1.0);
            normY = Math.Clamp(normY, 0.0, 1.0);

            if (e.GetCurrentPoint(this).Properties.IsRightButtonPressed)
            {
                int hitIndex = FindHitPoint(pos, points);
                // Only interior points can be removed; index 0, the last index and a miss (-1) are
                // left alone, so the envelope keeps at least its two end points.
                if (hitIndex > 0 && hitIndex < points.Count - 1)
                {
                    var newPoints = new List<Point>(points);
                    newPoints.RemoveAt(hitIndex);
                    Points = newPoints;
                    PointsChanged?.Invoke(this, EventArgs.Empty);
                    InvalidateVisual();
                }
                e.Handled = true;
                return;
            }

            // A press on an existing handle starts dragging it without adding a point.
            int dragIndex = FindHitPoint(pos, points);
            if (dragIndex >= 0)
            {
                _draggedPointIndex = dragIndex;
                e.Pointer.Capture(this);
                Cursor = new Cursor(StandardCursorType.Hand);
                e.Handled = true;
                return;
            }

            // The new point goes after the last point whose X is below the press. With points at X
            // 0, 0.5 and 1 and a press at 0.7, insertIndex becomes 2 and the order stays sorted.
            var newPts = new List<Point>(points);
            int insertIndex = 0;
            for (int i = 0; i < newPts.Count; i++)
            {
                if (newPts[i].X < normX)
                    insertIndex = i + 1;
            }

            newPts.Insert(insertIndex, new Point(normX, normY));
            Points = newPts;
            PointsChanged?.Invoke(this, EventArgs.Empty);

            // The new point is dragged at once, so one press and move both places and positions
            // it.
            _draggedPointIndex = insertIndex;
            // Capturing the pointer keeps move and release events coming to this control even when
            // the cursor leaves it mid-drag.
            e.Pointer.Capture(this);
            Cursor = new Cursor(StandardCursorType.Hand);

            InvalidateVisual();
            e.Handled = true;
        }

        private void OnPointerMoved(object? sender, PointerEventArgs e)
        {
            if (IsReadOnly)
                return;

            var pos = e.GetPosition(this);
            var points = Points;
            if (points == null)
                return;

            // With no drag in progress, moving only shows a hand over a handle and an arrow
            // elsewhere.
            if (!_draggedPointIndex.HasValue)
            {
                int hitIndex = FindHitPoint(pos, points);
                Cursor = hitIndex >= 0 ? new Cursor(StandardCursorType.Hand) : new Cursor(StandardCursorType.Arrow);
                return;
            }

            int index = _draggedPointIndex.Value;
            double normX = Math.Clamp(pos.X / Bounds.Width, 0.0, 1.0);
            double normY = Math.Clamp(1.0 - (pos.Y / Bounds.Height), 0.0, 1.0);

            // The end points are pinned to X = 0 and X = 1 and can only move up or down, so the
            // envelope always spans the full width.
            if (index == 0)
            {
                normX = 0.0;
            }
            else if (index == points.Count - 1)
            {
                normX = 1.0;
            }
            else
            {
                // Interior points stay 0.001 inside their neighbours, so X values stay strictly
                // increasing, which the segment search in InterpolateValue depends on.
                double minX = points[index - 1].X + 0.001;
                double maxX = points[index + 1].X - 0.001;
                normX = Math.Clamp(normX, minX, maxX);
            }

            // Each drag step assigns a fresh copy so Points gets a new reference and the change is
            // reported.
            var newPts = new List<Point>(points);
            newPts[index] = new Point(normX, normY);
            Points = newPts;
            PointsChanged?.Invoke(this, EventArgs.Empty);
            InvalidateVisual();
        }

        private void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
        {
            if (_draggedPointIndex.HasValue)
            {
                _draggedPointIndex = null;
                // Capture is released only when a drag was active, so a plain click that hit
                // nothing is unaffected.
                e.Pointer.Capture(null);
                Cursor = new Cursor(StandardCursorType.Arrow);
            }
        }

        /// <summary>
        /// The search returns the first point within 12 pixels, so when handles overlap, the one
        /// with the lower index wins.
        /// </summary>
        private int FindHitPoint(Point pixelPos, List<Point> points)
        {
            for (int i = 0; i < points.Count; i++)
            {
                double px = points[i].X * Bounds.Width;
                double py = (1.0 - points[i].Y) * Bounds.Height;
                // The distance is measured in pixels, so the grab area does not change size when
                // the control is resized.
                double dist = Math.Sqrt(Math.Pow(pixelPos.X - px, 2) + Math.Pow(pixelPos.Y - py, 2));
                if (dist <= ControlPointHitRadius)
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// X values outside the points' range return the nearest end value. For points (0.2, 0.4)
        /// and (0.6, 0.8) at X 0.3: t = 0.1 / 0.4 = 0.25, so the result is 0.4 + 0.25 × 0.4 = 0.5.
        /// </summary>
        public static double InterpolateValue(List<Point> points, double normalizedX)
        {
            if (points == null || points.Count == 0)
                return 0.0;

            if (points.Count == 1)
                return points[0].Y;

            if (normalizedX <= points[0].X)
                return points[0].Y;
            if (normalizedX >= points[points.Count - 1].X)
                return points[points.Count - 1].Y;

            for (int i = 0; i < points.Count - 1; i++)
            {
                if (normalizedX >= points[i].X && normalizedX <= points[i + 1].X)
                {
                    double range = points[i + 1].X - points[i].X;
                    // Points with almost the same X would make t divide by nearly zero, so the
                    // left point's value is returned instead.
                    if (range < 0.0001)
                        return points[i].Y;

                    double t = (normalizedX - points[i].X) / range;
                    return points[i].Y + t * (points[i + 1].Y - points[i].Y);
                }
            }

            // This is reached only if no segment matched, which can happen if the points are not
            // sorted by X.
            return points[points.Count - 1].Y;
        }
    }
}
