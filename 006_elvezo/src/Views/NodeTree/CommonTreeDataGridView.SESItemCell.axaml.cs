/*
 * Builds, in code, the header cell for each SESItem row of the tree data grid.
 * BuildSesItemTemplate wraps BuildSESNodeHeader in a FuncDataTemplate, so each realized item gets
 * a new control tree whose bindings resolve against that item as data context. The header is a
 * grid: an icon button with a progress bar over it on the left, spanning both rows, then the title
 * with a processing caption beneath it. Converters are looked up by resource key from this control
 * each time a header is built.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using System;
using elvezo.Models.NodeTree;
using elvezo.ViewModels;

namespace elvezo.Views.NodeTree
{
    public partial class CommonTreeDataGridView : GlobalUserControl
    {
        private Control BuildSESNodeHeader()
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                RowDefinitions = new RowDefinitions("*,Auto"),
                Margin = new Thickness(0, 0, 16, 2)
            };
            // Binding IsEnabled on the outer grid disables the whole header, including the icon
            // button.
            grid.Bind(InputElement.IsEnabledProperty, new Binding("IsEnabled"));
            // Opacity follows IsShowHide through the BooleanToOpacity resource, which receives the
            // string "0.4" as its parameter.
            grid.Bind(Visual.OpacityProperty, new Binding("IsShowHide")
            {
                Converter = (IValueConverter)this.FindResource("BooleanToOpacity"),
                ConverterParameter = "0.4"
            });

            var iconGrid = new Grid
            {
                Width = 32,
                Height = 28
            };
            Grid.SetRow(iconGrid, 0);
            // Spanning both rows keeps the icon beside the title and the caption. The Auto first
            // column sizes to the 32-pixel icon grid.
            Grid.SetRowSpan(iconGrid, 2);
            Grid.SetColumn(iconGrid, 0);
            grid.Children.Add(iconGrid);

            // Both brushes have alpha byte 0x00, so they are fully transparent and leave only the
            // image visible.
            var button = new Button
            {
                Width = 24,
                Height = 24,
                BorderBrush = new ImmutableSolidColorBrush(0x00FFFFFFu),
                Padding = new Thickness(1),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left,
                Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
                Focusable = false
            };
            button.Classes.Add("img");
            // Clicking the icon runs the bound item's EnableDisableCommand.
            button.Bind(Button.CommandProperty, new Binding("EnableDisableCommand"));

            var image = new Image
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            // ImgUrl is turned into an image source by the ImageSourceConverter resource.
            image.Bind(Image.SourceProperty, new Binding("ImgUrl")
            {
                Converter = (IValueConverter)this.FindResource("ImageSourceConverter")
            });
            button.Content = image;
            iconGrid.Children.Add(button);

            // The progress bar shares the icon cell and sits bottom-aligned beneath the 24-pixel
            // button. MinWidth holds it to the button width.
            var progressBar = new ProgressBar
            {
                IsIndeterminate = true,
                Width = 24,
                MinWidth = 24,
                VerticalAlignment = VerticalAlignment.Bottom,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            progressBar.Bind(Visual.IsVisibleProperty, new Binding("IsProcessing"));
            iconGrid.Children.Add(progressBar);

            var title = new TextBlock
            {
                Margin = new Thickness(4, 0, 4, 0),
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            };
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            Grid.SetColumn(title, 1);
            title.Bind(TextBlock.FontSizeProperty, new Binding("FontSize"));
            title.Bind(ToolTip.TipProperty, new Binding("ToolTip"));
            // The "!" prefix negates IsShowHide before FontStyleConverter sees it.
            title.Bind(TextBlock.FontStyleProperty, new Binding("!IsShowHide")
            {
                Converter = (IValueConverter)this.FindResource("FontStyleConverter")
            });
            grid.Children.Add(title);

            // The caption sits in the Auto-height second row under the title. Its font size comes
            // from DescFontSize, separate from the title.
            var processingTitle = new TextBlock
            {
                Opacity = 0.6,
                Margin = new Thickness(6, 0, 4, 0),
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            };
            processingTitle.Bind(TextBlock.TextProperty, new Binding("ProcessingTitle"));
            processingTitle.Bind(TextBlock.FontSizeProperty, new Binding("DescFontSize"));
            Grid.SetColumn(processingTitle, 1);
            Grid.SetRow(processingTitle, 1);
            grid.Children.Add(processingTitle);

            return grid;
        }

        private IDataTemplate BuildSesItemTemplate()
        {
            // The item and scope arguments are unused. The header's bindings take the item from
            // the inherited DataContext instead.
            return new FuncDataTemplate<SESItem>((item, scope) => BuildSESNodeHeader());
        }
    }
}
