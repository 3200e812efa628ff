// Stand-in for FluentAvalonia 2.x CommandBarButton (FluentAvalonia.UI.Controls): a button that shows an icon from
// an IconSource above its label and opens its Flyout when clicked.
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace FluentAvalonia.UI.Controls
{
    public class CommandBarButton : Button
    {
        public static readonly StyledProperty<string> LabelProperty =
            AvaloniaProperty.Register<CommandBarButton, string>(nameof(Label));
        public static readonly StyledProperty<IconSource> IconSourceProperty =
            AvaloniaProperty.Register<CommandBarButton, IconSource>(nameof(IconSource));

        public string Label { get => GetValue(LabelProperty); set => SetValue(LabelProperty, value); }
        public IconSource IconSource { get => GetValue(IconSourceProperty); set => SetValue(IconSourceProperty, value); }

        /// <summary>
        /// Uses Button's own theme, with the icon and label built as Content below.
        /// FluentAvalonia's CommandBarButton instead has its own theme that lays out icon and label
        /// in its template.
        /// </summary>
        protected override Type StyleKeyOverride => typeof(Button);

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            if (change.Property == LabelProperty || change.Property == IconSourceProperty)
            {
                var panel = new StackPanel { Spacing = 2, HorizontalAlignment = HorizontalAlignment.Center };
                if (IconSource?.CreateIconElement() is Control icon)
                {
                    icon.Width = icon.Height = 16;
                    panel.Children.Add(icon);
                }
                if (!string.IsNullOrEmpty(Label))
                    panel.Children.Add(new TextBlock { Text = Label, FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center });
                Content = panel;
                ToolTip.SetTip(this, Label);
            }
        }
    }
}
