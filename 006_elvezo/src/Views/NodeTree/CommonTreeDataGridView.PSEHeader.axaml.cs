/*
 * Builds the header row of a tree node entirely in code, as a grid of an icon button with a busy
 * bar, a title, a second line and a sign-in-again button. Every binding here names only a property
 * path, so all values come from the DataContext the returned grid inherits. The second line holds
 * either the processing description or the expired notice, chosen by opposite bindings to
 * IsExpired. Converters are looked up by resource key before each binding that needs one.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Svg.Skia;
using elvezo.ViewModels.NodeTree;
using System;

namespace elvezo.Views.NodeTree
{
    public partial class CommonTreeDataGridView : GlobalUserControl
    {
        /// <summary>
        /// Resolves a converter by resource key from this control's reachable resources; a missing
        /// key, or a resource that is not an IValueConverter, gives null, and the binding then
        /// passes values through unconverted.
        /// </summary>
        private IValueConverter? FindPSEConverter(string key)
        {
            return this.FindResource(key) as IValueConverter;
        }

        /// <summary>
        /// Columns are Auto, star, Auto, Auto and rows are star, Auto. The star column lets the
        /// title and second line shrink and trim, while the icon and button keep their natural
        /// widths. Each call builds a new, separate tree.
        /// </summary>
        private Grid BuildPSENodeHeader()
        {
            var root = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
                Margin = new Thickness(0, 0, 16, 2),
                RowDefinitions = new RowDefinitions("*,Auto")
            };
            // These bindings have no source, so they track whatever DataContext the grid has once
            // it is placed in the tree.
            root.Bind(IsEnabledProperty, new Binding("IsEnabled"));
            // The converter receives the string "0.4" as its parameter, and its result dims the
            // whole header, children included.
            root.Bind(OpacityProperty, new Binding("IsShowHide")
            {
                Converter = FindPSEConverter("BooleanToOpacity"),
                ConverterParameter = "0.4"
            });

            // Icon with busy indicator
            var iconGrid = new Grid
            {
                Width = 32,
                Height = 28
            };
            root.Children.Add(iconGrid);
            Grid.SetRow(iconGrid, 0);
            // Spanning both rows keeps the icon beside both the title and the second line.
            Grid.SetRowSpan(iconGrid, 2);
            Grid.SetColumn(iconGrid, 0);

            // The ZIndex of -1 keeps this button drawn beneath the progress bar that shares its
            // cell.
            var iconButton = new Button
            {
                Width = 24,
                Height = 24,
                BorderBrush = Brushes.Transparent,
                Padding = new Thickness(1),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left,
                Background = Brushes.Transparent,
                Focusable = false,
                ZIndex = -1
            };
            iconGrid.Children.Add(iconButton);
            iconButton.Classes.Add("img");
            iconButton.Bind(Button.CommandProperty, new Binding("EnableDisableCommand"));

            var iconImage = new Image();
            iconButton.Content = iconImage;
            iconImage.Bind(Image.SourceProperty, new Binding("ImgUrl")
            {
                Converter = FindPSEConverter("ImageSourceConverter")
            });
            iconImage.HorizontalAlignment = HorizontalAlignment.Center;
            iconImage.VerticalAlignment = VerticalAlignment.Center;

            // The grid is 28 high and the button 24, so a bottom-aligned bar sits over the lower
            // edge of the icon.
            var processingBar = new ProgressBar
            {
                IsIndeterminate = true,
                Width = 24,
                MinWidth = 24,
                VerticalAlignment = VerticalAlignment.Bottom,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            iconGrid.Children.Add(processingBar);
            processingBar.Bind(IsVisibleProperty, new Binding("IsProcessing"));

            // Title
            var title = new TextBlock();
            root.Children.Add(title);
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            Grid.SetColumn(title, 1);
            title.Bind(TextBlock.FontSizeProperty, new Binding("FontSize"));
            title.Bind(ToolTip.TipProperty, new Binding("ToolTip"));
            // The leading "!" negates IsShowHide before the converter sees it, so the converter
            // gets the opposite of what the opacity binding gets.
            title.Bind(TextBlock.FontStyleProperty, new Binding("!IsShowHide")
            {
                Converter = FindPSEConverter("FontStyleConverter")
            });
            title.Margin = new Thickness(4, 0, 4, 0);
            // Without trimming, a long title would be clipped at the star column's edge instead of
            // ending in an ellipsis.
            title.TextTrimming = TextTrimming.CharacterEllipsis;
            title.VerticalAlignment = VerticalAlignment.Center;

            // Processing description
            var processingTitle = new TextBlock();
            // This text and the expired border share row 1, column 1, and their IsVisible bindings
            // (!IsExpired and IsExpired) show only one at a time.
            root.Children.Add(processingTitle);
            processingTitle.Bind(TextBlock.TextProperty, new Binding("ProcessingTitle"));
            processingTitle.Opacity = 0.6;
            processingTitle.Bind(TextBlock.FontSizeProperty, new Binding("DescFontSize"));
            Grid.SetColumn(processingTitle, 1);
            Grid.SetRow(processingTitle, 1);
            processingTitle.Margin = new Thickness(6, 0, 4, 0);
            processingTitle.Bind(IsVisibleProperty, new Binding("!IsExpired"));
            processingTitle.TextTrimming = TextTrimming.CharacterEllipsis;
            processingTitle.VerticalAlignment = VerticalAlignment.Center;

            // Expired notice
            var expiredBorder = new Border
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4)
            };
            root.Children.Add(expiredBorder);
            Grid.SetRow(expiredBorder, 1);
            Grid.SetColumn(expiredBorder, 1);
            // A dynamic resource reference keeps the border colour following theme or accent
            // changes after the header is built.
            expiredBorder.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("SystemAccentColor"));
            expiredBorder.Padding = new Thickness(2);
            expiredBorder.Margin = new Thickness(2, 0, 2, 0);
            expiredBorder.Bind(IsVisibleProperty, new Binding("IsExpired"));

            var expiredBackground = new SolidColorBrush();
            // The brush colour follows the resource observable, so it also updates when the
            // resource changes. The 0.15 opacity below fades only this background, not the text on
            // it.
            expiredBackground.Bind(SolidColorBrush.ColorProperty, expiredBorder.GetResourceObservable("SystemAccentColorLight3"));
            expiredBackground.Opacity = 0.15;
            expiredBorder.Background = expiredBackground;

            var expiredPanel = new StackPanel();
            expiredBorder.Child = expiredPanel;

            // The text and foreground colour are fixed literals, so unlike the border they do not
            // change with the theme.
            var expiredText = new TextBlock
            {
                Text = "Maintenance/Streaming Ended",
                Foreground = new ImmutableSolidColorBrush(0xFFD0C09Au),
                HorizontalAlignment = HorizontalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                FontWeight = FontWeight.Medium
            };
            expiredPanel.Children.Add(expiredText);

            // Sign-in again button
            var reLoginButton = new Button
            {
                Width = 22,
                Height = 22
            };
            // No row is set, so the button sits in row 0 beside the title only.
            root.Children.Add(reLoginButton);
            Grid.SetColumn(reLoginButton, 2);
            reLoginButton.Bind(Button.CommandProperty, new Binding("ReLoginCommand"));
            reLoginButton.Opacity = 0.7;
            reLoginButton.Classes.Add("img");
            reLoginButton.Focusable = false;
            reLoginButton.Bind(IsVisibleProperty, new Binding("IsIdentify"));
            reLoginButton.Bind(ToolTip.TipProperty, new Binding("ButtonToolTips"));
            reLoginButton.VerticalAlignment = VerticalAlignment.Center;
            reLoginButton.BorderBrush = Brushes.Transparent;
            reLoginButton.Padding = new Thickness(0);
            // The SVG asset is loaded on every call, giving each header its own image instance.
            reLoginButton.Content = new Image
            {
                Source = new SvgImage
                {
                    Source = SvgSource.Load("avares://elvezo/Assets/NodeTree/BHStoreActivate.svg", null)
                }
            };
            reLoginButton.Background = Brushes.Transparent;

            // The grid is returned unattached, so the caller must add it to a parent for its
            // bindings to receive a DataContext.
            return root;
        }
    }
}
