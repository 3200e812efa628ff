/*
 * Builds, in code, the controls that the waveform view's item templates produce: a save button, a
 * vertical channel panel and a channel button. Each button takes its text, state and layout from
 * bindings to the item it is generated for, so that item's data context must expose the bound
 * property names. The save button's command comes from the surrounding ItemsControl's data context
 * instead, and the channel button is registered in the caller's name scope.
 */
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using ReactiveUI;

namespace elvezo.Views.Tools;

public partial class WaveformView : UserControl
{
    // ===================== private/protected functions =====================

    private static class ItemTemplates
    {
        public static Control BuildSaveButton()
        {
            var button = new Button
            {
                Cursor = new Cursor(StandardCursorType.Arrow),
            };
            button.Classes.Add("SaveBtn");
            button.Bind(ToolTip.TipProperty, new Binding("strSaveToolTip"));
            button.Focusable = false;
            button.Bind(Visual.OpacityProperty, new Binding("Opacity"));
            button.VerticalContentAlignment = VerticalAlignment.Center;
            button.VerticalAlignment = VerticalAlignment.Center;
            // Each save button passes its own nSaveNum to the shared SaveButtonsClick command,
            // which lets one command tell the buttons apart.
            button.Bind(Button.CommandParameterProperty, new Binding("nSaveNum"));
            button.Bind(InputElement.IsEnabledProperty, new Binding("IsEnabled"));
            button.Bind(Visual.IsVisibleProperty, new Binding("IsVisible"));
            // The relative source skips the item's own data context and binds to the nearest
            // ItemsControl ancestor, whose data context holds the command.
            button.Bind(Button.CommandProperty, new Binding("DataContext.SaveButtonsClick")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ItemsControl)
                }
            });
            button.Height = 24d;
            // An alpha byte of zero makes the border fully transparent.
            button.BorderBrush = new ImmutableSolidColorBrush(0x00FFFFFFu);
            button.Padding = new Thickness(0d, 0d, 0d, 0d);
            button.Bind(ContentControl.ContentProperty, new Binding("strSaveName"));
            return button;
        }

        public static Panel BuildChannelPanel()
        {
            var panel = new StackPanel();
            // Template priority lets a local value set on the panel still override this
            // orientation.
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Vertical, BindingPriority.Template);
            return panel;
        }

        public static Control BuildChannelButton(INameScope nameScope)
        {
            var button = new Button
            {
                Name = "border",
            };
            // The name registered here matches Name, so lookups for "border" in this scope find
            // this button.
            nameScope.Register("border", button);
            button.Cursor = new Cursor(StandardCursorType.Arrow);
            button.Bind(Layoutable.MarginProperty, new Binding("extractedChansMargin"));
            // The resource observable re-applies the brush whenever the resource resolved for this
            // button changes.
            button.Bind(Button.BorderBrushProperty, button.GetResourceObservable("AccentFillColorDefaultBrush"));
            button.Bind(Button.BorderThicknessProperty, new Binding("BorderThickness"));
            button.Opacity = 1d;
            button.Bind(Button.BackgroundProperty, new Binding("Background"));
            button.Padding = new Thickness(0d, 0d, 0d, 0d);
            button.Classes.Add("ChannelBtn");
            button.VerticalContentAlignment = VerticalAlignment.Center;
            button.VerticalAlignment = VerticalAlignment.Center;
            button.Height = 24d;
            button.Bind(ContentControl.ContentProperty, new Binding("strChannelName"));
            return button;
        }
    }
}
