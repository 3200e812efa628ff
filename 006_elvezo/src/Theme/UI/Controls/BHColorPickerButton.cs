/*
 * Shows a button whose content is a swatch painted with its Color. A click first raises CanOpen,
 * and unless a handler sets Cancel, opens a fresh ColorView in a flyout under the button. Each
 * colour picked there is written back to Color and, if the command accepts it, passed to
 * ColorChangedCommand. The swatch is repainted from OnPropertyChanged whenever Color changes,
 * whether the change comes from the view or from a binding.
 */
using System;
using System.ComponentModel;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;

namespace elvezo.Theme.UI.Controls
{
    /// <summary>Raised before a picker opens; Cancel keeps it closed.</summary>
    public class BHCanOpenEventArgs : CancelEventArgs
    {
    }

    /// <summary>
    /// A colour swatch button: clicking it (unless CanOpen is cancelled) opens a colour view; each colour
    /// chosen there is written to Color and passed to ColorChangedCommand.
    /// </summary>
    public class BHColorPickerButton : Button
    {
        /// <summary>
        /// Two-way by default, so a picked colour reaches the bound view model without a binding
        /// mode in markup; the colour is white until something sets it.
        /// </summary>
        public static readonly StyledProperty<Color> ColorProperty =
            AvaloniaProperty.Register<BHColorPickerButton, Color>(nameof(Color), Colors.White, defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);
        public static readonly StyledProperty<ICommand> ColorChangedCommandProperty =
            AvaloniaProperty.Register<BHColorPickerButton, ICommand>(nameof(ColorChangedCommand));

        private readonly Border _swatch;

        public BHColorPickerButton()
        {
            // The swatch must exist before UpdateSwatch runs; its 16x16 minimum keeps it visible,
            // and the stretch alignments let it fill the button.
            _swatch = new Border { MinWidth = 16, MinHeight = 16 };
            Content = _swatch;
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Stretch;
            VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Stretch;
            // The default white raises no property change, so the swatch is painted once here.
            UpdateSwatch();
        }

        protected override Type StyleKeyOverride => typeof(Button);

        public Color Color { get => GetValue(ColorProperty); set => SetValue(ColorProperty, value); }
        /// <summary>Run with the new colour each time the user changes it.</summary>
        public ICommand ColorChangedCommand { get => GetValue(ColorChangedCommandProperty); set => SetValue(ColorChangedCommandProperty, value); }

        /// <summary>Raised before the picker opens.</summary>
        public event EventHandler<BHCanOpenEventArgs> CanOpen;

        protected override void OnClick()
        {
            base.OnClick();
            // A new args object each click, so a Cancel set during an earlier click never carries
            // over.
            var args = new BHCanOpenEventArgs();
            CanOpen?.Invoke(this, args);
            if (args.Cancel)
                return;

            var view = new ColorView { Color = Color };
            view.ColorChanged += (_, e) =>
            {
                Color = e.NewColor;
                // When the command is null or refuses the colour, Color is still updated and only
                // the command is skipped.
                if (ColorChangedCommand?.CanExecute(e.NewColor) == true)
                    ColorChangedCommand.Execute(e.NewColor);
            };
            var flyout = new Flyout { Content = view, Placement = PlacementMode.Bottom };
            flyout.ShowAt(this);
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            if (change.Property == ColorProperty)
                UpdateSwatch();
        }

        private void UpdateSwatch() => _swatch.Background = new SolidColorBrush(Color);
    }
}
