using System;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace elvezo.Theme.UI.Controls
{
    /// <summary>Where a slider shows its value while dragged.</summary>
    public enum AutoToolTipPlacement
    {
        None,
        TopLeft,
        BottomRight
    }

    /// <summary>
    /// The app's slider: a Slider that runs ReleasedCommand when the user lets go of it and goes back to
    /// DefaultValue on a double click.
    /// </summary>
    public class BHSlider : Slider
    {
        public static readonly StyledProperty<double> DefaultValueProperty =
            AvaloniaProperty.Register<BHSlider, double>(nameof(DefaultValue));
        public static readonly StyledProperty<ICommand> ReleasedCommandProperty =
            AvaloniaProperty.Register<BHSlider, ICommand>(nameof(ReleasedCommand));
        public static readonly StyledProperty<AutoToolTipPlacement> AutoToolTipPlacementProperty =
            AvaloniaProperty.Register<BHSlider, AutoToolTipPlacement>(nameof(AutoToolTipPlacement));

        public BHSlider()
        {
            AddHandler(PointerReleasedEvent, (_, _) => RunReleasedCommand(), RoutingStrategies.Tunnel | RoutingStrategies.Bubble, true);
            AddHandler(DoubleTappedEvent, (_, _) =>
            {
                Value = DefaultValue;
                RunReleasedCommand();
            }, RoutingStrategies.Bubble, true);
        }

        protected override Type StyleKeyOverride => typeof(Slider);

        /// <summary>The value a double click puts back.</summary>
        public double DefaultValue { get => GetValue(DefaultValueProperty); set => SetValue(DefaultValueProperty, value); }
        /// <summary>Run (with the value) when the user releases the slider.</summary>
        public ICommand ReleasedCommand { get => GetValue(ReleasedCommandProperty); set => SetValue(ReleasedCommandProperty, value); }
        public AutoToolTipPlacement AutoToolTipPlacement { get => GetValue(AutoToolTipPlacementProperty); set => SetValue(AutoToolTipPlacementProperty, value); }

        private void RunReleasedCommand()
        {
            var command = ReleasedCommand;
            if (command == null)
                return;
            // The app's commands take no parameter or the value.
            if (command.CanExecute(Value))
                command.Execute(Value);
            else if (command.CanExecute(null))
                command.Execute(null);
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            base.OnKeyUp(e);
            if (e.Key is Key.Left or Key.Right or Key.Up or Key.Down or Key.PageUp or Key.PageDown or Key.Home or Key.End)
                RunReleasedCommand();
        }
    }
}
