/*
 * Builds the WaveformView's item controls in code: a submenu entry, a wrapping panel for buttons,
 * an extract-channel toggle and an edit toggle. Each control binds by name to properties of its
 * own DataContext, which is the item being shown. Each button's command is taken from the
 * DataContext of its nearest ItemsControl ancestor, so both toggles only get a command when placed
 * inside an ItemsControl. The factories are static and share no state.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Svg.Skia;
using FluentAvalonia.UI.Controls;

namespace elvezo.Views.Tools
{
    public partial class WaveformView : UserControl
    {
        /// <summary>
        /// Nested menus come from the data: ItemsSource binds to the item's SubItems and the label
        /// to its Text.
        /// </summary>
        private static MenuFlyoutSubItem CreateSubMenuItem()
        {
            var item = new MenuFlyoutSubItem();
            item[!MenuFlyoutSubItem.ItemsSourceProperty] = new Binding("SubItems");
            item[!MenuFlyoutSubItem.TextProperty] = new Binding("Text");
            return item;
        }

        /// <summary>
        /// A WrapPanel lets buttons flow onto a new row when the width runs out.
        /// </summary>
        private static Panel CreateButtonsPanel()
        {
            return new WrapPanel();
        }

        private static ToggleButton CreateExtractChannelButton(IServiceProvider serviceProvider)
        {
            // 0x00FFFFFF is ARGB with alpha 0, so the button's own fill and border are invisible
            // and the visible fill comes from the inner border's Background binding.
            var button = new ToggleButton
            {
                Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
                Cursor = new Cursor(StandardCursorType.Arrow),
                Focusable = false
            };
            button[!Visual.OpacityProperty] = new Binding("Opacity");
            button.VerticalContentAlignment = VerticalAlignment.Center;
            button.VerticalAlignment = VerticalAlignment.Center;
            button[!InputElement.IsEnabledProperty] = new Binding("IsEnabled");
            button[!Visual.IsVisibleProperty] = new Binding("IsVisible");
            // The item's channel number is what ExtractChannelClick receives when the toggle is
            // clicked.
            button[!Button.CommandParameterProperty] = new Binding("nChannelNum");
            button[!Layoutable.HeightProperty] = new Binding("extractChanBtnPanelHeight") { Mode = BindingMode.OneWay };
            // The command lives on the list's DataContext, not the item's, so the binding climbs
            // to the nearest ItemsControl; without one it resolves to nothing and clicks do
            // nothing.
            button[!Button.CommandProperty] = new Binding("DataContext.ExtractChannelClick") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) } };
            button.BorderBrush = new ImmutableSolidColorBrush(0x00FFFFFFu);
            button.Padding = new Thickness(0, 0, 0, 0);
            // A left margin of -2 pulls each button 2 pixels over its left neighbour in the panel.
            button.Margin = new Thickness(-2, 0, 0, 0);

            var border = new Border { Name = "border" };
            button.Content = border;
            // A dynamic resource keeps the border colour in step with theme changes.
            border.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("SolidBackgroundFillColorQuarternaryBrush"));
            border[!Border.BorderThicknessProperty] = new Binding("BorderThickness");
            border[!Border.CornerRadiusProperty] = new Binding("extractChanBtnRadius");
            border[!Border.BackgroundProperty] = new Binding("Background");
            border.Padding = new Thickness(0, 0, 0, 0);
            border.VerticalAlignment = VerticalAlignment.Center;
            // This fixed 24 matches the edit button's height.
            border.Height = 24;

            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(4, 0, 4, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            border.Child = panel;

            var image = new Image();
            panel.Children.Add(image);
            // The icon is read from the app's own assets.
            image.Source = new SvgImage { Source = SvgSource.Load("/Assets/BHMerge.svg", new Uri("avares://elvezo/")) };
            image.Margin = new Thickness(0, 0, 0, 0);
            image.Height = 20;
            // The image and the text bind to the same IsVisbleImage flag, with the text negated,
            // so one of the two shows: the icon when the flag is true, the channel name when
            // false.
            image[!Visual.IsVisibleProperty] = new Binding("IsVisbleImage");
            image[!Visual.OpacityProperty] = new Binding("MonoBtnOpacity");
            ToolTip.SetTip(image, "Sum to Mono (Shift+M)");
            image.VerticalAlignment = VerticalAlignment.Center;

            var text = new TextBlock { HorizontalAlignment = HorizontalAlignment.Stretch };
            panel.Children.Add(text);
            text[!Visual.IsVisibleProperty] = new Binding("!IsVisbleImage");
            text.VerticalAlignment = VerticalAlignment.Center;
            // 0xE0D0D0D0 is a light grey with alpha 0xE0, that is 224 of 255, about 88% opaque.
            text.Foreground = new ImmutableSolidColorBrush(0xE0D0D0D0u);
            text.Margin = new Thickness(4, 0, 4, 0);
            text.FontWeight = FontWeight.Bold;
            text.Padding = new Thickness(0, 0, 0, 0);
            text[!TextBlock.TextProperty] = new Binding("strChannelName");
            text.FontSize = 13;

            return button;
        }

        private static ToggleButton CreateEditButton()
        {
            var button = new ToggleButton
            {
                Cursor = new Cursor(StandardCursorType.Arrow)
            };
            button.Classes.Add("EditBtn");
            button.Focusable = false;
            button.VerticalContentAlignment = VerticalAlignment.Center;
            button.VerticalAlignment = VerticalAlignment.Center;
            // The tooltip, the command parameter and the label all come from the item, so one
            // template serves every save slot.
            button[!ToolTip.TipProperty] = new Binding("strSaveToolTip");
            button[!Button.CommandParameterProperty] = new Binding("nSaveNum");
            button[!InputElement.IsEnabledProperty] = new Binding("IsEnabled");
            button[!Visual.IsVisibleProperty] = new Binding("IsVisible");
            button.Height = 24;
            button[!Button.CommandProperty] = new Binding("DataContext.EditButtonsClick") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) } };
            button.Padding = new Thickness(0, 0, 0, 0);
            button[!ContentControl.ContentProperty] = new Binding("strSaveName");
            return button;
        }
    }
}
