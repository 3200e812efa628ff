// Stand-in for the FluentAvalonia 2.x numeric spinner base that the app's own ButtonSpinner
// (FluentAvalonia/UI/Controls/ButtonSpinner.cs) derives from: Avalonia's NumericUpDown with a spinner location that
// can also be above or below the text, wrap-around, and the up/down steps.
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;

namespace FluentAvalonia.UI.Controls
{
    public enum SpinnerLocation
    {
        Right,
        Left,
        Top,
        Bottom,
        Hidden
    }

    public class NumericUpDown : Avalonia.Controls.NumericUpDown
    {
        public new static readonly StyledProperty<SpinnerLocation> ButtonSpinnerLocationProperty =
            AvaloniaProperty.Register<NumericUpDown, SpinnerLocation>(nameof(ButtonSpinnerLocation));
        public static readonly StyledProperty<bool> IsShowSpinnerProperty =
            AvaloniaProperty.Register<NumericUpDown, bool>(nameof(IsShowSpinner), true);
        public static readonly StyledProperty<bool> IsWrapEnabledProperty =
            AvaloniaProperty.Register<NumericUpDown, bool>(nameof(IsWrapEnabled));

        /// <summary>The increase and decrease buttons of the template (named PART_IncreaseButton and
        /// PART_DecreaseButton), when it has them.</summary>
        protected Button _upButton;
        protected Button _downButton;
        /// <summary>The location the buttons were last laid out for.</summary>
        protected SpinnerLocation _spinnerLocation;

        public new SpinnerLocation ButtonSpinnerLocation { get => GetValue(ButtonSpinnerLocationProperty); set => SetValue(ButtonSpinnerLocationProperty, value); }
        public bool IsShowSpinner { get => GetValue(IsShowSpinnerProperty); set => SetValue(IsShowSpinnerProperty, value); }
        public bool IsWrapEnabled { get => GetValue(IsWrapEnabledProperty); set => SetValue(IsWrapEnabledProperty, value); }

        protected override Type StyleKeyOverride => typeof(Avalonia.Controls.NumericUpDown);

        /// <summary>One step up (true) or down (false).</summary>
        protected void Spin(bool up)
        {
            if (up)
                SpinUp();
            else
                SpinDown();
        }

        /// <summary>Adds one increment; past the maximum it wraps to the minimum when wrapping is on.</summary>
        protected void SpinUp()
        {
            var value = (Value ?? Minimum) + Increment;
            SetCurrentValue(ValueProperty, value > Maximum ? (IsWrapEnabled ? Minimum : Maximum) : value);
        }

        /// <summary>Takes one increment off; below the minimum it wraps to the maximum when wrapping is on.</summary>
        protected void SpinDown()
        {
            var value = (Value ?? Maximum) - Increment;
            SetCurrentValue(ValueProperty, value < Minimum ? (IsWrapEnabled ? Maximum : Minimum) : value);
        }

        protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
        {
            base.OnApplyTemplate(e);
            _upButton = e.NameScope.Find<Button>("PART_IncreaseButton");
            _downButton = e.NameScope.Find<Button>("PART_DecreaseButton");
            _spinnerLocation = ButtonSpinnerLocation;
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            // Left and Right are the base control's own locations.
            if (change.Property == ButtonSpinnerLocationProperty)
                base.ButtonSpinnerLocation = ButtonSpinnerLocation == SpinnerLocation.Left ? Location.Left : Location.Right;
        }
    }
}
