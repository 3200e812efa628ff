/*
 * Builds, in code, the visual row used for store items in the tree grid. Each row is a two-row
 * grid: an icon button with a busy indicator on the left spanning both rows, the title on top, and
 * the processing text beneath it. The template factories wrap the builders in FuncDataTemplate,
 * and every value reaches the controls only through bindings resolved against the row's
 * DataContext. Converters are looked up with FindResource from this control, so they must be in
 * its resource scope when a row is built.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using elvezo.Models.NodeTree;

namespace elvezo.Views.NodeTree;

public partial class CommonTreeDataGridView : GlobalUserControl
{
    private IDataTemplate CreateStoreItemTemplate()
    {
        // The lambda ignores both of its arguments and builds a new control tree on each call, so
        // rows never share controls.
        return new FuncDataTemplate<StoreItem>((_, _) => BuildStoreItemContent());
    }

    private IDataTemplate CreateFavoriteSearchItemTemplate()
    {
        // Same pattern as the store template, but for FavoriteSearchItem, delegating to
        // CreateFavoriteItemContent.
        return new FuncDataTemplate<FavoriteSearchItem>((_, _) => CreateFavoriteItemContent());
    }

    private Control BuildStoreItemContent()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
            Margin = new Thickness(0, 0, 16, 2),
            RowDefinitions = new RowDefinitions("*,Auto")
        };
        // IsEnabled on the root grid disables the whole row, the icon button included.
        grid.Bind(InputElement.IsEnabledProperty, new Binding("IsEnabled"));
        // The "0.4" parameter reaches the BooleanToOpacity converter as a string, not a number.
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
        // Spanning both rows keeps the icon centred beside the title and description together.
        Grid.SetRowSpan(iconGrid, 2);
        Grid.SetColumn(iconGrid, 0);
        grid.Children.Add(iconGrid);

        var image = new Image
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        image.Bind(Image.SourceProperty, new Binding("ImgUrl")
        {
            Converter = (IValueConverter)this.FindResource("ImageSourceConverter")
        });

        var button = new Button
        {
            Width = 24,
            Height = 24,
            BorderBrush = new ImmutableSolidColorBrush(0x00FFFFFFu),
            Padding = new Thickness(1),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
            Focusable = false,
            Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
            Content = image
        };
        // The "img" class lets styles target this button.
        button.Classes.Add("img");
        iconGrid.Children.Add(button);

        // Shares the 32x28 cell with the button and is bottom-aligned, so it sits under the icon;
        // it shows only while IsProcessing is true.
        var progressBar = new ProgressBar
        {
            IsIndeterminate = true,
            Margin = new Thickness(0, 2, 0, 0),
            Width = 24,
            MinWidth = 24,
            VerticalAlignment = VerticalAlignment.Bottom,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        progressBar.Bind(Visual.IsVisibleProperty, new Binding("IsProcessing"));
        iconGrid.Children.Add(progressBar);

        var titleText = new TextBlock
        {
            Margin = new Thickness(4, 0, 4, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        titleText.Bind(TextBlock.TextProperty, new Binding("Title"));
        Grid.SetColumn(titleText, 1);
        titleText.Bind(TextBlock.FontSizeProperty, new Binding("FontSize"));
        titleText.Bind(ToolTip.TipProperty, new Binding("ToolTip"));
        // The "!" negates IsShowHide before FontStyleConverter receives it, so the converter gets
        // true for hidden items.
        titleText.Bind(TextBlock.FontStyleProperty, new Binding("!IsShowHide")
        {
            Converter = (IValueConverter)this.FindResource("FontStyleConverter")
        });
        grid.Children.Add(titleText);

        // Column 1, row 1 shows ProcessingTitle beneath the title, dimmed to 0.6 opacity.
        var descriptionText = new TextBlock
        {
            Opacity = 0.6,
            Margin = new Thickness(6, 0, 4, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        descriptionText.Bind(TextBlock.TextProperty, new Binding("ProcessingTitle"));
        descriptionText.Bind(TextBlock.FontSizeProperty, new Binding("DescFontSize"));
        Grid.SetColumn(descriptionText, 1);
        Grid.SetRow(descriptionText, 1);
        grid.Children.Add(descriptionText);

        return grid;
    }
}
