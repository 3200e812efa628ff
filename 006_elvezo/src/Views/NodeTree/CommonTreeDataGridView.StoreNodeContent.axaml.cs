/*
 * Builds in code, not XAML, the row shown for a store node in the tree grid, and supplies the item
 * template for SESChildItem children. BuildStoreNodeContent creates a two-row grid with four
 * parts: an icon cell spanning both rows, where an enable button is overlaid by a busy bar; the
 * title; a processing subtitle under it; and a re-login button. Every shown value comes from
 * bindings on the control's DataContext, so any node object exposing these property names can
 * drive it. Converters are looked up by resource key while the method runs, so those resources
 * must be reachable from this control at that moment.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using elvezo.Models.NodeTree;

namespace elvezo.Views.NodeTree
{
    public partial class CommonTreeDataGridView : GlobalUserControl
    {
        /// <summary>
        /// Returns a new control on each call and caches nothing, so each row gets its own element
        /// instances and bindings.
        /// </summary>
        private Control BuildStoreNodeContent()
        {
            // The columns hold the icon, the stretching text, the re-login button and one more
            // Auto column. The title row takes the remaining height and the subtitle row takes
            // only its natural height.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
                Margin = new Thickness(0, 0, 16, 2),
                RowDefinitions = new RowDefinitions("*,Auto")
            };
            grid.Bind(InputElement.IsEnabledProperty, new Binding("IsEnabled"));
            // If a resource key is not found, the as cast yields null and the binding runs with no
            // converter. The value "0.4" reaches the converter as a string parameter.
            grid.Bind(Visual.OpacityProperty, new Binding("IsShowHide")
            {
                Converter = this.FindResource("BooleanToOpacity") as IValueConverter,
                ConverterParameter = "0.4"
            });

            // A fixed 32 by 28 cell. The enable button and the progress bar overlap in it because
            // both are added with no row or column set.
            var iconGrid = new Grid
            {
                Width = 32,
                Height = 28
            };
            grid.Children.Add(iconGrid);
            Grid.SetRow(iconGrid, 0);
            Grid.SetRowSpan(iconGrid, 2);
            Grid.SetColumn(iconGrid, 0);

            var enableButton = new Button
            {
                Width = 24,
                Height = 24,
                BorderBrush = Brushes.Transparent,
                Padding = new Thickness(1),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            iconGrid.Children.Add(enableButton);
            enableButton.Classes.Add("img");
            enableButton.Background = Brushes.Transparent;
            // With Focusable set to false, keyboard focus navigation skips this button.
            enableButton.Focusable = false;
            enableButton.Bind(Button.CommandProperty, new Binding("EnableDisableCommand"));

            var image = new Image();
            enableButton.Content = image;
            image.Bind(Image.SourceProperty, new Binding("ImgUrl")
            {
                Converter = this.FindResource("ImageSourceConverter") as IValueConverter
            });
            image.HorizontalAlignment = HorizontalAlignment.Center;
            image.ZIndex = -1;
            image.VerticalAlignment = VerticalAlignment.Center;

            var progressBar = new ProgressBar();
            iconGrid.Children.Add(progressBar);
            // The indeterminate bar sits at the bottom of the icon cell and shows only while
            // IsProcessing is true.
            progressBar.IsIndeterminate = true;
            progressBar.Width = 24;
            // MinWidth holds the bar to the icon width over the theme's default minimum width.
            progressBar.MinWidth = 24;
            progressBar.VerticalAlignment = VerticalAlignment.Bottom;
            progressBar.HorizontalAlignment = HorizontalAlignment.Left;
            progressBar.Bind(Visual.IsVisibleProperty, new Binding("IsProcessing"));

            var titleText = new TextBlock();
            grid.Children.Add(titleText);
            titleText.Bind(TextBlock.TextProperty, new Binding("Title"));
            Grid.SetColumn(titleText, 1);
            titleText.Bind(TextBlock.FontSizeProperty, new Binding("FontSize"));
            titleText.Bind(ToolTip.TipProperty, new Binding("ToolTip"));
            // The leading ! negates IsShowHide before the converter sees it, so a hidden node
            // passes true to FontStyleConverter.
            titleText.Bind(TextBlock.FontStyleProperty, new Binding("!IsShowHide")
            {
                Converter = this.FindResource("FontStyleConverter") as IValueConverter
            });
            titleText.Margin = new Thickness(4, 0, 4, 0);
            titleText.TextTrimming = TextTrimming.CharacterEllipsis;
            titleText.VerticalAlignment = VerticalAlignment.Center;

            var processingText = new TextBlock();
            grid.Children.Add(processingText);
            processingText.Bind(TextBlock.TextProperty, new Binding("ProcessingTitle"));
            processingText.Opacity = 0.6;
            processingText.Bind(TextBlock.FontSizeProperty, new Binding("DescFontSize"));
            Grid.SetColumn(processingText, 1);
            Grid.SetRow(processingText, 1);
            processingText.Margin = new Thickness(6, 0, 4, 0);
            // The subtitle shows only while IsExpired is false. When it is hidden, the Auto row
            // collapses to zero height and the star row gives the title the full height.
            processingText.Bind(Visual.IsVisibleProperty, new Binding("!IsExpired"));
            processingText.TextTrimming = TextTrimming.CharacterEllipsis;
            processingText.VerticalAlignment = VerticalAlignment.Center;

            var reLoginButton = new Button
            {
                Width = 22,
                Height = 22
            };
            grid.Children.Add(reLoginButton);
            Grid.SetColumn(reLoginButton, 2);
            reLoginButton.Bind(Button.CommandProperty, new Binding("ReLoginCommand"));
            reLoginButton.Opacity = 0.7;
            reLoginButton.Classes.Add("img");
            reLoginButton.Focusable = false;
            // Visible only while IsIdentify is true. It takes row 0 by default, beside the title.
            reLoginButton.Bind(Visual.IsVisibleProperty, new Binding("IsIdentify"));
            reLoginButton.Bind(ToolTip.TipProperty, new Binding("ButtonToolTips"));
            reLoginButton.VerticalAlignment = VerticalAlignment.Center;
            reLoginButton.BorderBrush = Brushes.Transparent;
            reLoginButton.Padding = new Thickness(0);
            // The Svg gets the assembly's avares base URI, and the relative Path is resolved
            // against that base.
            reLoginButton.Content = new Avalonia.Svg.Skia.Svg(new Uri("avares://elvezo/"))
            {
                Path = "/Assets/NodeTree/BHStoreActivate.svg"
            };
            reLoginButton.Background = Brushes.Transparent;

            return grid;
        }

        private IDataTemplate CreateChildItemTemplate()
        {
            // The scope argument is ignored, and each SESChildItem gets a fresh control from
            // BuildStoreItemContent rather than a shared one.
            return new FuncDataTemplate<SESChildItem>((item, scope) => BuildStoreItemContent());
        }
    }
}
