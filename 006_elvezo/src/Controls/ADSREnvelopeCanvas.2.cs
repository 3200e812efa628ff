using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Controls.Shapes;
using elvezo.ViewModels.Tools;

namespace elvezo.Controls
{
    /// <summary>
    /// A Control that renders the ADSR envelope curve with draggable control points
    /// </summary>
    public class ADSREnvelopeCanvas : Control
    {
        /// <summary>
        /// Radius for control point rendering (in pixels)
        /// </summary>
        private const double ControlPointRadius = 6;

        /// <summary>
        /// Radius for control point hit detection
        /// </summary>
        private const double ControlPointHitRadius = 12;

        /// <summary>
        /// Currently dragged control point index (null if none)
        /// </summary>
        private int? _draggedPointIndex = null;

        /// <summary>
        /// Last mouse position for drag calculations
        /// </summary>
        private Point _lastMousePosition;

        // Styled properties
        public static readonly StyledProperty<IBrush> EnvelopeStrokeProperty =
            AvaloniaProperty.Register<ADSREnvelopeCanvas, IBrush>(
                nameof(EnvelopeStroke),
                defaultValue: Brushes.LimeGreen,
                defaultBindingMode: Avalonia.Data.BindingMode.OneWay);

        public static readonly StyledProperty<double> EnvelopeStrokeThicknessProperty =
            AvaloniaProperty.Register<ADSREnvelopeCanvas, double>(
                nameof(EnvelopeStrokeThickness),
                defaultValue: 2.0,
                defaultBindingMode: Avalonia.Data.BindingMode.OneWay);

        public static readonly StyledProperty<IBrush> GridStrokeProperty =
            AvaloniaProperty.Register<ADSREnvelopeCanvas, IBrush>(
                nameof(GridStroke),
                defaultValue: new SolidColorBrush(Avalonia.Media.Color.FromArgb(40, 255, 255, 255)),
                defaultBindingMode: Avalonia.Data.BindingMode.OneWay);

        public static readonly StyledProperty<IBrush> ControlPointFillProperty =
            AvaloniaProperty.Register<ADSREnvelopeCanvas, IBrush>(
                nameof(ControlPointFill),
                defaultValue: Brushes.White,
                defaultBindingMode: Avalonia.Data.BindingMode.OneWay);

        public static readonly StyledProperty<IBrush> ControlPointStrokeProperty =
            AvaloniaProperty.Register<ADSREnvelopeCanvas, IBrush>(
                nameof(ControlPointStroke),
                defaultValue: Brushes.LimeGreen,
                defaultBindingMode: Avalonia.Data.BindingMode.OneWay);

        /// <summary>
        /// Stroke brush for the ADSR envelope curve
        /// </summary>
        public IBrush EnvelopeStroke
        {
            get => GetValue(EnvelopeStrokeProperty);
            set => SetValue(EnvelopeStrokeProperty, value);
        }

        /// <summary>
        /// Stroke thickness for the ADSR envelope curve
        /// </summary>
        public double EnvelopeStrokeThickness
        {
            get => GetValue(EnvelopeStrokeThicknessProperty);
            set => SetValue(EnvelopeStrokeThicknessProperty, value);
        }

        /// <summary>
        /// Stroke brush for the grid lines
        /// </summary>
        public IBrush GridStroke
        {
            get => GetValue(GridStrokeProperty);
            set => SetValue(GridStrokeProperty, value);
        }

        /// <summary>
        /// Fill brush for control points
        /// </summary>
        public IBrush ControlPointFill
        {
            get => GetValue(ControlPointFillProperty);
            set => SetValue(ControlPointFillProperty, value);
        }

        /// <summary>
        /// Stroke brush for control points
        /// </summary>
        public IBrush ControlPointStroke
        {
            get => GetValue(ControlPointStrokeProperty);
            set => SetValue(ControlPointStrokeProperty, value);
        }

        static ADSREnvelopeCanvas()
        {
            // Trigger re-render when visual properties change
            AffectsRender<ADSREnvelopeCanvas>(
                EnvelopeStrokeProperty,
                EnvelopeStrokeThicknessProperty,
                GridStrokeProperty,
                ControlPointFillProperty,
                ControlPointStrokeProperty);
        }

        private readonly System.ComponentModel.PropertyChangedEventHandler _envelopeChangedHandler;

        /// <summary>
        /// The handler is attached to a shared singleton while the canvas is in the visual tree
        /// and detached when it leaves. InvokeAsync lets the change be raised from any
        /// thread.
        /// </summary>
        public ADSREnvelopeCanvas()
        {
            // Handle ViewModel's EnvelopePoints changes to trigger redraw
            _envelopeChangedHandler = (s, e) =>
            {
                if (e.PropertyName == nameof(ADSRViewModel.EnvelopePoints))
                {
                    // Trigger re-render when envelope points change
                    Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => InvalidateVisual());
                }
            };
        }

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            ADSRViewModel.Instance.PropertyChanged += _envelopeChangedHandler;
        }

        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnDetachedFromVisualTree(e);
            ADSRViewModel.Instance.PropertyChanged -= _envelopeChangedHandler;
        }

        /// <summary>
        /// Renders the ADSR envelope curve and control points
        /// </summary>
        public override void Render(DrawingContext context)
        {
            base.Render(context);

            // Below ten pixels in either direction there is no room for the grid, labels and
            // points, so nothing is drawn at all.
            if (Bounds.Width < 10 || Bounds.Height < 10)
                return;

            var viewModel = ADSRViewModel.Instance;
            var envelopePoints = viewModel.EnvelopePoints;

            // A curve needs at least two points; a null or shorter list leaves the control blank,
            // including the grid.
            if (envelopePoints == null || envelopePoints.Count < 2)
                return;

            // === REQUIREMENT: Background Grid ===
            DrawGrid(context);

            // === REQUIREMENT: The Envelope Curve ===
            DrawEnvelopeCurve(context, envelopePoints);

            // Draw release path hint
            DrawReleaseHint(context, envelopePoints);

            // === REQUIREMENT: Phase Labels ===
            DrawPhaseLabels(context, envelopePoints);

            // === REQUIREMENT: Interactive Points ===
            DrawControlPoints(context, envelopePoints);
        }

        /// <summary>
        /// Draws subtle background grid guides to help visual user identify time and volume boundaries.
        /// </summary>
        private void DrawGrid(DrawingContext context)
        {
            if (GridStroke == null) return;

            var pen = new Avalonia.Media.Pen(GridStroke, 1);

            // Horizontal lines (Dividing by 4)
            for (var i = 0; i <= 4; i++)
            {
                var y = (Bounds.Height / 4.0) * i;
                context.DrawLine(pen, new Point(0, y), new Point(Bounds.Width, y));
            }

            // Vertical lines (Dividing by 8)
            for (var i = 0; i <= 8; i++)
            {
                var x = (Bounds.Width / 8.0) * i;
                context.DrawLine(pen, new Point(x, 0), new Point(x, Bounds.Height));
            }
        }

        /// <summary>
        /// Draws the primary envelope line and subtle under-curve volume gradients.
        /// </summary>
        private void DrawEnvelopeCurve(DrawingContext context, List<Point> envelopePoints)
        {
            if (EnvelopeStroke == null || envelopePoints.Count < 2)
                return;

            var pen = new Avalonia.Media.Pen(EnvelopeStroke, EnvelopeStrokeThickness);
            var scaledPoints = envelopePoints.Select(p => new Point(p.X * Bounds.Width, p.Y * Bounds.Height)).ToList();

            // 1. Draw the semi-transparent under-curve volume gradient using manual polygon trapezoids
            DrawGradientFill(context, scaledPoints);

            // 2. Draw the primary solid curve string geometry line
            for (var i = 0; i < scaledPoints.Count - 1; i++)
            {
                context.DrawLine(pen, scaledPoints[i], scaledPoints[i + 1]);
            }
        }

        /// <summary>
        /// Fills a dimmed linear gradient underneath the active envelope curve line segment to signify active energy level.
        /// </summary>
        private void DrawGradientFill(DrawingContext context, List<Point> scaledPoints)
        {
            if (EnvelopeStroke == null || scaledPoints.Count < 2) return;

            var fillPoints = new List<Point>();
            // The bottom corners close the polygon down to the floor, so the fill covers
            // everything beneath the curve.
            fillPoints.Add(new Point(0, Bounds.Height)); // Bottom-left anchor
            fillPoints.AddRange(scaledPoints);
            fillPoints.Add(new Point(Bounds.Width, Bounds.Height)); // Bottom-right anchor

            var geometry = new StreamGeometry();
            using (var ctx = geometry.Open())
            {
                ctx.BeginFigure(fillPoints[0], isFilled: true);
                foreach (var pt in fillPoints.Skip(1))
                {
                    ctx.LineTo(pt);
                }
                ctx.EndFigure(isClosed: true);
            }

            // Resolve semi-transparent wash colors from base stroke color
            var baseColor = Avalonia.Media.Colors.White;
            // The wash takes its hue from a solid stroke. Any other brush type falls back to
            // white.
            if (EnvelopeStroke is Avalonia.Media.ISolidColorBrush sb)
            {
                baseColor = sb.Color;
            }

            var gradient = new Avalonia.Media.LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Avalonia.Media.Color.FromArgb(60, baseColor.R, baseColor.G, baseColor.B), 0),
                    new GradientStop(Avalonia.Media.Color.FromArgb(10, baseColor.R, baseColor.G, baseColor.B), 1)
                }
            };

            context.DrawGeometry(gradient, null, geometry);
        }

        /// <summary>
        /// Renders a visual indication dashed guide line along the interpolation connecting Sustain to Release zero floor.
        /// </summary>
        private void DrawReleaseHint(DrawingContext context, List<Point> envelopePoints)
        {
            if (EnvelopeStroke == null || envelopePoints.Count < 2)
                return;

            // The dashed line runs from the final envelope point to the bottom-right corner,
            // whatever stage that final point belongs to.
            var lastPoint = envelopePoints.Last();
            var scaledLastPoint = new Point(lastPoint.X * Bounds.Width, lastPoint.Y * Bounds.Height);
            var zeroPoint = new Point(Bounds.Width, Bounds.Height);

            var dashPen = new Avalonia.Media.Pen(
                EnvelopeStroke,
                1.5,
                dashStyle: new DashStyle(new double[] { 4, 4 }, 0));

            context.DrawLine(dashPen, scaledLastPoint, zeroPoint);

            // Draw small text annotation indicating the floor line represents the release event
            var typeface = new Typeface("Segoe UI", FontStyle.Normal, FontWeight.Normal);
            var formattedText = new FormattedText(
                "R",
                System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                typeface,
                10,
                EnvelopeStroke);
            context.DrawText(formattedText, new Point(Bounds.Width - 15, Bounds.Height - 15));
        }

        /// <summary>
        /// Draws compact stage tags ("A", "H", "D", "S") along the axis to instruct timeline durations.
        /// </summary>
        private void DrawPhaseLabels(DrawingContext context, List<Point> envelopePoints)
        {
            if (EnvelopeStroke == null)
                return;

            var viewModel = ADSRViewModel.Instance;
            // The extra 100 ms is a fixed width reserved for the sustain segment, so decay never
            // reaches the right edge. For example, attack 100, hold 0 and decay 200 give a total
            // of 400 ms, and decay then ends at 75% of the width.
            var totalDurationMs = viewModel.AttackMs + viewModel.HoldMs + viewModel.DecayMs + 100.0; // Added sustain visual footprint
            // This guards the divisions below against a zero or negative total.
            if (totalDurationMs < 1) totalDurationMs = 1;

            var attackEndX = (viewModel.AttackMs / totalDurationMs) * Bounds.Width;
            var holdEndX = ((viewModel.AttackMs + viewModel.HoldMs) / totalDurationMs) * Bounds.Width;
            var decayEndX = ((viewModel.AttackMs + viewModel.HoldMs + viewModel.DecayMs) / totalDurationMs) * Bounds.Width;

            var typeface = new Typeface("Segoe UI", FontStyle.Normal, FontWeight.Normal);
            var textBrush = new SolidColorBrush(Avalonia.Media.Color.FromArgb(180, 255, 255, 255));

            // Only draw labels if there is reasonable horizontal spacing
            if (attackEndX > 15)
            {
                var attackLabel = new FormattedText("A", System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, 10, textBrush);
                context.DrawText(attackLabel, new Point(attackEndX / 2 - 5, 5));
            }

            // Hold gets a label only when it has a duration; the 15-pixel gap rule applies as it
            // does for the other stages.
            if (viewModel.HoldMs > 0 && (holdEndX - attackEndX) > 15)
            {
                var holdLabel = new FormattedText("H", System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, 10, textBrush);
                context.DrawText(holdLabel, new Point((attackEndX + holdEndX) / 2 - 5, 5));
            }

            if ((decayEndX - holdEndX) > 15)
            {
                var decayLabel = new FormattedText("D", System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, 10, textBrush);
                context.DrawText(decayLabel, new Point((holdEndX + decayEndX) / 2 - 5, 5));
            }

            // The sustain label is always drawn, just right of the decay end, with no spacing
            // check.
            var sustainLabel = new FormattedText("S", System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, 10, textBrush);
            context.DrawText(sustainLabel, new Point(decayEndX + 10, 5));
        }

        /// <summary>
        /// Draws circle targets for Attack Apex, Hold/Sustain intersection, and Decay nadir along the curve.
        /// </summary>
        private void DrawControlPoints(DrawingContext context, List<Point> envelopePoints)
        {
            if (ControlPointFill == null || ControlPointStroke == null)
                return;

            var fillBrush = ControlPointFill;
            var pen = new Avalonia.Media.Pen(ControlPointStroke, 2);

            var scaledPoints = envelopePoints.Select(p => new Point(p.X * Bounds.Width, p.Y * Bounds.Height)).ToList();

            // Identify the three primary movable points: Attack Apex, Hold end, Decay end
            var interactivePointIndices = new List<int>();

            // 1. Attack Apex: peak volume (Y = 1.0)
            var attackEndPointIndex = GetAttackEndPointIndex(envelopePoints);
            if (attackEndPointIndex >= 0) interactivePointIndices.Add(attackEndPointIndex);

            // 2. Hold Completion: intermediate sustain start breakpoint
            var holdEndPointIndex = GetHoldEndPointIndex(envelopePoints);
            // With hold and attack resolving to the same point, it is skipped here so that point
            // is not drawn twice.
            if (holdEndPointIndex >= 0 && holdEndPointIndex != attackEndPointIndex) interactivePointIndices.Add(holdEndPointIndex);

            // 3. Decay Completion: sustain baseline target value
            var decayEndPointIndex = GetDecayEndPointIndex(envelopePoints);
            if (decayEndPointIndex >= 0) interactivePointIndices.Add(decayEndPointIndex);

            foreach (var idx in interactivePointIndices)
            {
                if (idx < scaledPoints.Count)
                {
                    var pt = scaledPoints[idx];
                    // The width and height use the hit radius (12) rather than the diameter (2 ×
                    // 6). The circle therefore spans from centre−6 to centre+6 on each axis and
                    // stays centred.
                    context.DrawEllipse(fillBrush, pen, new Rect(pt.X - ControlPointRadius, pt.Y - ControlPointRadius, ControlPointHitRadius, ControlPointHitRadius));
                }
            }
        }

        /// <summary>
        /// Handles pointer pressed events to detect start of control point drags
        /// </summary>
        protected override void OnPointerPressed(PointerPressedEventArgs e)
        {
            base.OnPointerPressed(e);

            var point = e.GetPosition(this);
            _lastMousePosition = point;

            var viewModel = ADSRViewModel.Instance;
            var envelopePoints = viewModel.EnvelopePoints;

            if (envelopePoints == null || envelopePoints.Count < 2)
                return;

            // Find which control point was clicked
            var scaledPoints = envelopePoints.Select(p => new Point(p.X * Bounds.Width, p.Y * Bounds.Height)).ToList();
            // Order matters: the first match within the hit radius wins, so attack takes priority
            // over hold, and hold over decay, when points overlap.
            var interactivePointIndices = new List<int>
            {
                GetAttackEndPointIndex(envelopePoints),
                GetHoldEndPointIndex(envelopePoints),
                GetDecayEndPointIndex(envelopePoints)
            };

            foreach (var index in interactivePointIndices)
            {
                if (index >= 0 && index < scaledPoints.Count)
                {
                    var pt = scaledPoints[index];
                    var distance = Math.Sqrt(Math.Pow(point.X - pt.X, 2) + Math.Pow(point.Y - pt.Y, 2));
                    if (distance <= ControlPointHitRadius)
                    {
                        _draggedPointIndex = index;
                        e.Handled = true;
                        Cursor = new Cursor(StandardCursorType.Hand);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Handles pointer moved events to update ADSR values during drag operations
        /// </summary>
        protected override void OnPointerMoved(PointerEventArgs e)
        {
            base.OnPointerMoved(e);

            var currentPos = e.GetPosition(this);

            if (_draggedPointIndex.HasValue)
            {
                // We are dragging a point
                var normalizedX = Math.Clamp(currentPos.X / Bounds.Width, 0.0, 1.0);
                var normalizedY = Math.Clamp(currentPos.Y / Bounds.Height, 0.0, 1.0);

                UpdateADSRFromDrag(_draggedPointIndex.Value, normalizedX, normalizedY);

                e.Handled = true;
            }
            else
            {
                // Not dragging, update cursor based on proximity to control points
                var viewModel = ADSRViewModel.Instance;
                var envelopePoints = viewModel.EnvelopePoints;

                if (envelopePoints != null && envelopePoints.Count >= 2)
                {
                    var scaledPoints = envelopePoints.Select(p => new Point(p.X * Bounds.Width, p.Y * Bounds.Height)).ToList();
                    var interactivePointIndices = new List<int>
                    {
                        GetAttackEndPointIndex(envelopePoints),
                        GetHoldEndPointIndex(envelopePoints),
                        GetDecayEndPointIndex(envelopePoints)
                    };

                    var isNearPoint = false;
                    foreach (var index in interactivePointIndices)
                    {
                        if (index >= 0 && index < scaledPoints.Count)
                        {
                            var pt = scaledPoints[index];
                            var distance = Math.Sqrt(Math.Pow(currentPos.X - pt.X, 2) + Math.Pow(currentPos.Y - pt.Y, 2));
                            if (distance <= ControlPointHitRadius)
                            {
                                isNearPoint = true;
                                break;
                            }
                        }
                    }

                    Cursor = isNearPoint ? new Cursor(StandardCursorType.Hand) : new Cursor(StandardCursorType.Arrow);
                }
            }

            _lastMousePosition = currentPos;
        }

        /// <summary>
        /// Handles pointer released events to end drag operations
        /// </summary>
        protected override void OnPointerReleased(PointerReleasedEventArgs e)
        {
            base.OnPointerReleased(e);

            if (_draggedPointIndex.HasValue)
            {
                _draggedPointIndex = null;
                Cursor = new Cursor(StandardCursorType.Arrow);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Updates ADSRViewModel properties based on dragging a control point
        /// </summary>
        private void UpdateADSRFromDrag(int pointIndex, double normalizedX, double normalizedY)
        {
            var viewModel = ADSRViewModel.Instance;
            var envelopePoints = viewModel.EnvelopePoints;

            var attackEndPointIndex = GetAttackEndPointIndex(envelopePoints);
            var holdEndPointIndex = GetHoldEndPointIndex(envelopePoints);
            var decayEndPointIndex = GetDecayEndPointIndex(envelopePoints);

            // Indices are looked up again from the current envelope, and the first matching branch
            // wins. After a drag changes the timings, the stored index may match a different stage
            // or none at all.
            if (pointIndex == attackEndPointIndex)
            {
                // Attack Apex drag
                var totalDurationMs = viewModel.AttackMs + viewModel.HoldMs + viewModel.DecayMs + 100.0;
                // X is read as a fraction of the current total. Since the total includes AttackMs
                // itself, the result changes the scale it was measured against.
                var newAttackMs = normalizedX * totalDurationMs;
                viewModel.AttackMs = Math.Clamp(newAttackMs, 1.0, 5000.0);
            }
            else if (pointIndex == holdEndPointIndex && holdEndPointIndex != attackEndPointIndex)
            {
                // Hold Completion drag
                var totalDurationMs = viewModel.AttackMs + viewModel.HoldMs + viewModel.DecayMs + 100.0;
                var attackPercent = viewModel.AttackMs / totalDurationMs;
                var normalizedPointX = normalizedX;
                // Hold is the distance from the attack end to the pointer. A pointer left of the
                // attack end gives a negative value, which clamps to 0.
                var holdDurationMs = (normalizedPointX - attackPercent) * totalDurationMs;
                viewModel.HoldMs = Math.Clamp(holdDurationMs, 0.0, 5000.0);
            }
            else if (pointIndex == decayEndPointIndex)
            {
                // Decay Completion drag (alters Sustain Level and Decay Window)
                var newSustainLevel = (1.0 - normalizedY) * 100.0;
                viewModel.SustainPercent = Math.Clamp(newSustainLevel, 0.0, 100.0);

                var totalDurationMs = viewModel.AttackMs + viewModel.HoldMs + viewModel.DecayMs + 100.0;
                // This total is computed after SustainPercent is set. It uses AttackMs, HoldMs and
                // DecayMs, so the sustain change does not affect it.
                var attackHoldPercent = (viewModel.AttackMs + viewModel.HoldMs) / totalDurationMs;
                var normalizedPointX = normalizedX;
                var decayDurationMs = (normalizedPointX - attackHoldPercent) * totalDurationMs;
                // Decay is kept at 1 ms or more, so the decay end never coincides with the hold
                // end.
                viewModel.DecayMs = Math.Clamp(decayDurationMs, 1.0, 5000.0);
            }
        }

        /// <summary>
        /// Gets the index of the attack end point (peak, normalized Y at or below 0.01)
        /// </summary>
        private int GetAttackEndPointIndex(List<Point> envelopePoints)
        {
            // Y is top-down and normalised, so Y ≤ 0.01 means full level. The first such point is
            // taken as the attack apex, and -1 is returned when the curve never reaches the top.
            for (var i = 0; i < envelopePoints.Count; i++)
            {
                if (envelopePoints[i].Y <= 0.01) return i;
            }
            return -1;
        }

        /// <summary>
        /// Gets the index of the hold end point (coincides with sustain start X coordinate)
        /// </summary>
        private int GetHoldEndPointIndex(List<Point> envelopePoints)
        {
            var viewModel = ADSRViewModel.Instance;
            // Hold under 1 ms counts as absent, and then no hold point can be hit.
            if (viewModel.HoldMs < 1.0) return -1;

            var totalDurationMs = viewModel.AttackMs + viewModel.HoldMs + viewModel.DecayMs + 100.0;
            var holdEndX = (viewModel.AttackMs + viewModel.HoldMs) / totalDurationMs;

            for (var i = 0; i < envelopePoints.Count; i++)
            {
                // The match tolerance is 1% of the width. Two stage ends closer than that resolve
                // to the same index.
                if (Math.Abs(envelopePoints[i].X - holdEndX) < 0.01) return i;
            }
            return -1;
        }

        /// <summary>
        /// Gets the index of the decay endpoint / sustain start point
        /// </summary>
        private int GetDecayEndPointIndex(List<Point> envelopePoints)
        {
            var viewModel = ADSRViewModel.Instance;
            var totalDurationMs = viewModel.AttackMs + viewModel.HoldMs + viewModel.DecayMs + 100.0;
            var decayEndX = (viewModel.AttackMs + viewModel.HoldMs + viewModel.DecayMs) / totalDurationMs;

            for (var i = 0; i < envelopePoints.Count; i++)
            {
                if (Math.Abs(envelopePoints[i].X - decayEndX) < 0.01) return i;
            }

            // Fallback to penultimate point index if decay track has zero width
            return envelopePoints.Count > 2 ? envelopePoints.Count - 2 : -1;
        }
    }
}
