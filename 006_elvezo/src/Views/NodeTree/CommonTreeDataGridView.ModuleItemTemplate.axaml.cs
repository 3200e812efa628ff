/*
 * Builds in code the controls a tree grid view uses: a column header with a title, a delete button
 * and a refresh button, plus data templates that turn ModuleItem and TweakerRoot items into their
 * display controls. Titles and font sizes come from bindings to Title and FontSize, so each
 * control shows whatever object becomes its data context. SVG icons are resolved through the
 * passed service provider.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Svg.Skia;
using elvezo.Models.NodeTree;
using System;

namespace elvezo.Views.NodeTree;

public partial class CommonTreeDataGridView : GlobalUserControl
{
    /// <summary>
    /// The title column takes the remaining width and the two button columns size to their icons;
    /// the right margin keeps the buttons clear of the header's edge.
    /// </summary>
    private static Control BuildColumnHeader(IServiceProvider serviceProvider)
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            Margin = new Thickness(0, 0, 16, 0)
        };

        var title = new TextBlock
        {
            Margin = new Thickness(4, 0, 4, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        Grid.SetColumn(title, 0);
        title.Bind(TextBlock.FontSizeProperty, new Binding("FontSize"));
        grid.Children.Add(title);

        // The background and border brushes are fully transparent, so only the icon shows, dimmed
        // by the opacity.
        var deleteButton = new Button
        {
            Width = 18,
            Height = 18,
            Margin = new Thickness(0, 0, 2, 0),
            Opacity = 0.7,
            Focusable = false,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            BorderBrush = new ImmutableSolidColorBrush(0x00FFFFFFu),
            Padding = new Thickness(0),
            Content = new Image { Source = new SvgImageExtension("/Assets/BHDeleteXBlue.svg").ProvideValue(serviceProvider) as IImage },
            Background = new ImmutableSolidColorBrush(0x00FFFFFFu)
        };
        Grid.SetColumn(deleteButton, 1);
        // The binding reads IsMouseOver from the data context, not the button's own pointer state,
        // so the delete icon only appears while that value is true.
        deleteButton.Bind(Visual.IsVisibleProperty, new Binding("IsMouseOver"));
        deleteButton.Classes.Add("img");
        grid.Children.Add(deleteButton);

        var refreshButton = new Button
        {
            Width = 18,
            Height = 18,
            Opacity = 0.7,
            Focusable = false,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            BorderBrush = new ImmutableSolidColorBrush(0x00FFFFFFu),
            Padding = new Thickness(0),
            Content = new Image { Source = new SvgImageExtension("/Assets/BHRefresh.svg").ProvideValue(serviceProvider) as IImage },
            Background = new ImmutableSolidColorBrush(0x00FFFFFFu)
        };
        Grid.SetColumn(refreshButton, 2);
        refreshButton.Classes.Add("img");
        grid.Children.Add(refreshButton);

        return grid;
    }

    private static IDataTemplate CreateModuleItemTemplate(IServiceProvider serviceProvider)
    {
        // The item and name scope arguments are ignored; each call builds a new TextBlock whose
        // bindings resolve against the ModuleItem it displays.
        return new FuncDataTemplate<ModuleItem>((_, _) => BuildModuleItemContent(serviceProvider));
    }

    private static Control BuildModuleItemContent(IServiceProvider serviceProvider)
    {
        var title = new TextBlock
        {
            Margin = new Thickness(4, 0, 4, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        Grid.SetColumn(title, 1);
        title.Bind(TextBlock.FontSizeProperty, new Binding("FontSize"));
        return title;
    }

    private IDataTemplate CreateTweakerRootTemplate(IServiceProvider serviceProvider)
    {
        // Unlike the other builders this one is an instance method, because BuildTweakerHeader is
        // called without a service provider.
        return new FuncDataTemplate<TweakerRoot>((_, _) => BuildTweakerHeader());
    }
}
