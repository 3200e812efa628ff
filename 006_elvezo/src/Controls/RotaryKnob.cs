/*
 * Draws and drives a knob over RangeBase's Value. Drag, wheel and keys all end in Value being set
 * and clamped to Minimum..Maximum. AffectsRender then repaints, and Render turns Value into a
 * fraction of a 270° sweep for both the arc and the pointer line. A drag keeps its start point and
 * start value in _dragStart and _dragStartValue, and release or capture loss ends it by clearing
 * _dragStart.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;

namespace elvezo.Controls
{
    /// <summary>
    /// A round knob for a value between Minimum and Maximum (the ADSR envelope times and levels): dragging up /
    /// right, the mouse wheel and the arrow keys turn it; it shows its label, the value arc and the value with
    /// ValueFormat and ValueSuffix.
    /// </summary>
    public class RotaryKnob : RangeBase
    {
        public static readonly StyledProperty<string> LabelProperty =
            AvaloniaProperty.Register<RotaryKnob, string>(nameof(Label));
        public static readonly StyledProperty<string> ValueFormatProperty =
            AvaloniaProperty.Register<RotaryKnob, string>(nameof(ValueFormat), "F0");
        public static readonly StyledProperty<string> ValueSuffixProperty =
            AvaloniaProperty.Register<RotaryKnob, string>(nameof(ValueSuffix));
        public static readonly StyledProperty<IBrush> ValueArcBrushProperty =
            AvaloniaProperty.Register<RotaryKnob, IBrush>(nameof(ValueArcBrush), Brushes.DodgerBlue);

        /// <summary>
        /// Screen Y grows downward, so 135° is lower-left. The 270° sweep ends at 405°
        /// (lower-right), which leaves the gap at the bottom.
        /// </summary>
        private const double StartAngle = 135;   // degrees, clockwise from +X
        private const double SweepAngle = 270;
        private const double KnobSize = 44;
        /// <summary>Pixels of drag that turn the knob over its whole range.</summary>
        private const double DragRange = 200;

        /// <summary>
        /// Non-null only during a left-button drag; moves are ignored while it is null.
        /// </summary>
        private Point? _dragStart;
        private double _dragStartValue;

        static RotaryKnob()
        {
            // Focusable so OnKeyDown is reached. AffectsRender repaints on each listed property
            // change.
            FocusableProperty.OverrideDefaultValue<RotaryKnob>(true);
            AffectsRender<RotaryKnob>(ValueProperty, MinimumProperty, MaximumProperty, LabelProperty, ValueFormatProperty,
                ValueSuffixProperty, ValueArcBrushProperty, ForegroundProperty);
        }

        public string Label { get => GetValue(LabelProperty); set => SetValue(LabelProperty, value); }
        public string ValueFormat { get => GetValue(ValueFormatProperty); set => SetValue(ValueFormatProperty, value); }
        public string ValueSuffix { get => GetValue(ValueSuffixProperty); set => SetValue(ValueSuffixProperty, value); }
        public IBrush ValueArcBrush { get => GetValue(ValueArcBrushProperty); set => SetValue(ValueArcBrushProperty, value); }

        /// <summary>The value as shown under the knob.</summary>
        public string ValueText => Value.ToString(ValueFormat ?? "F0", CultureInfo.CurrentCulture) + (ValueSuffix ?? "");

        /// <summary>
        /// Always 64 wide (room for the text under the 44-pixel knob) by 78 high (the knob plus two
        /// text lines).
        /// </summary>
        protected override Size MeasureOverride(Size availableSize) => new Size(Math.Max(KnobSize, 64), KnobSize + 34);

        protected override void OnPointerPressed(PointerPressedEventArgs e)
        {
            base.OnPointerPressed(e);
            if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                return;
            // A double-click resets to Minimum instead of starting a drag.
            if (e.ClickCount == 2)
            {
                Value = Minimum;
                e.Handled = true;
                return;
            }
            _dragStart = e.GetPosition(this);
            _dragStartValue = Value;
            // Capture keeps moves arriving after the pointer leaves the knob.
            e.Pointer.Capture(this);
            Focus();
            e.Handled = true;
        }

        protected override void OnPointerMoved(PointerEventArgs e)
        {
            base.OnPointerMoved(e);
            if (_dragStart is not Point start)
                return;
            var p = e.GetPosition(this);
            // Up and right both count positive. The value is recomputed from the start value on
            // each move, not accumulated. With range 0..1000, moving 50 px up and 20 px right
            // gives 70/200*1000 = 350 above the start, and Shift makes it 35.
            var delta = (start.Y - p.Y) + (p.X - start.X);
            var fine = e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? 0.1 : 1.0;
            Value = Math.Clamp(_dragStartValue + delta / DragRange * (Maximum - Minimum) * fine, Minimum, Maximum);
        }

        protected override void OnPointerReleased(PointerReleasedEventArgs e)
        {
            base.OnPointerReleased(e);
            _dragStart = null;
            e.Pointer.Capture(null);
        }

        protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
        {
            // Losing capture ends the drag, so a later move does not resume it.
            base.OnPointerCaptureLost(e);
            _dragStart = null;
        }

        protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
        {
            base.OnPointerWheelChanged(e);
            // Delta.Y counts wheel notches, positive when rolled up, and each notch is one step.
            Step(e.Delta.Y, e.KeyModifiers.HasFlag(KeyModifiers.Shift));
            e.Handled = true;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            var fine = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
            switch (e.Key)
            {
                case Key.Up or Key.Right: Step(1, fine); break;
                case Key.Down or Key.Left: Step(-1, fine); break;
                case Key.Home: Value = Minimum; break;
                case Key.End: Value = Maximum; break;
                // Other keys stay unhandled and route on to parents.
                default: return;
            }
            e.Handled = true;
        }

        /// <summary>Turns the knob by steps of 1% (0.1% when fine) of its range.</summary>
        private void Step(double steps, bool fine)
        {
            // Range 0..1000 gives a step of 10, or 1 when fine. A zero range gives 0, and the
            // value stays put.
            var step = (Maximum - Minimum) / (fine ? 1000 : 100);
            Value = Math.Clamp(Value + steps * step, Minimum, Maximum);
        }

        public override void Render(DrawingContext context)
        {
            base.Render(context);
            var foreground = Foreground ?? Brushes.White;
            // The centre sits 2 px below the top and across the middle. A radius of 19 leaves room
            // for the 3 px stroke.
            var center = new Point(Bounds.Width / 2, 2 + KnobSize / 2);
            var radius = KnobSize / 2 - 3;
            var range = Maximum - Minimum;
            // A zero or negative range shows the knob at its start.
            var fraction = range > 0 ? (Value - Minimum) / range : 0;

            context.DrawEllipse(Brushes.Transparent, new Pen(new SolidColorBrush(Colors.Gray, 0.5), 3), center, radius, radius);
            // At fraction 0 the arc would have zero length, so it is skipped.
            if (fraction > 0)
                context.DrawGeometry(null, new Pen(ValueArcBrush ?? Brushes.DodgerBlue, 3, lineCap: PenLineCap.Round),
                    Arc(center, radius, StartAngle, SweepAngle * fraction));
            // The line ends 6 px inside the ring at the value's angle. At halfway that is 135 +
            // 135 = 270°, straight up.
            var pointer = PointAt(center, radius - 6, StartAngle + SweepAngle * fraction);
            context.DrawLine(new Pen(foreground, 2, lineCap: PenLineCap.Round), center, pointer);

            // The label is at y 48 and the value at y 62, each centred across the width; empty
            // text is skipped.
            DrawCentered(context, Label, foreground, KnobSize + 4, 11);
            DrawCentered(context, ValueText, foreground, KnobSize + 18, 10);
        }

        private void DrawCentered(DrawingContext context, string text, IBrush brush, double y, double size)
        {
            if (string.IsNullOrEmpty(text))
                return;
            var formatted = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Typeface.Default, size, brush);
            context.DrawText(formatted, new Point((Bounds.Width - formatted.Width) / 2, y));
        }

        private static Point PointAt(Point center, double radius, double degrees)
        {
            var a = degrees * Math.PI / 180;
            return new Point(center.X + radius * Math.Cos(a), center.Y + radius * Math.Sin(a));
        }

        private static Geometry Arc(Point center, double radius, double start, double sweep)
        {
            var geometry = new StreamGeometry();
            using (var ctx = geometry.Open())
            {
                ctx.BeginFigure(PointAt(center, radius, start), false);
                // The large-arc flag matters past 180°: at 75% the sweep is 202.5°, and without
                // the flag ArcTo would draw the short way round.
                ctx.ArcTo(PointAt(center, radius, start + sweep), new Size(radius, radius), 0, sweep > 180, SweepDirection.Clockwise);
                ctx.EndFigure(false);
            }
            return geometry;
        }
    }
}
