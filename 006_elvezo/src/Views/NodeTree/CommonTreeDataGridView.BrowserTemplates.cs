/*
 * Builds the tree's row and header templates in code rather than markup: each Create…Template
 * method returns a FuncDataTemplate that matches one model type and calls a Build… method to make
 * a fresh control tree for every item it shows. The built controls never read the item directly.
 * Instead they bind by path (Title, FontSize, IsMouseOver) to the DataContext Avalonia assigns.
 * Icons come from embedded SVG resources that resolve through one shared base URI.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Svg.Skia;
using elvezo.Models.NodeTree;

namespace elvezo.Views.NodeTree;

public partial class CommonTreeDataGridView : GlobalUserControl
{
    /// <summary>
    /// The avares scheme addresses resources embedded in the named assembly, so every icon path
    /// below is looked up inside elvezo.
    /// </summary>
    private static readonly Uri BrowserSvgBaseUri = new Uri("avares://elvezo/");

    /// <summary>
    /// A new SvgImage is constructed on each call, so every built row or header holds its own image
    /// object.
    /// </summary>
    private static SvgImage LoadBrowserSvg(string path)
    {
        // Relative asset paths such as "/Assets/BHFolder.svg" resolve against the avares base URI,
        // so they must name resources in the elvezo assembly.
        return new SvgImage { Source = SvgSource.Load(path, BrowserSvgBaseUri) };
    }

    private IDataTemplate CreateBrowserTemplate()
    {
        // The builder ignores the item argument, so the header shows BrowserModel data only
        // through the bindings resolved against its DataContext.
        return new FuncDataTemplate<BrowserModel>((_, scope) => BuildBrowserHeader(scope));
    }

    private Control BuildBrowserHeader(INameScope scope)
    {
        var grid = new Grid
        {
            Height = 32,
            Name = "grdBrowser",
            Focusable = false
        };
        // Setting Name alone does not make the grid findable by name within the templated item;
        // registering it in the template's name scope does.
        scope.Register("grdBrowser", grid);
        // A dynamic resource rather than a fixed brush lets the header background follow theme or
        // resource changes after it is built.
        grid.Bind(Panel.BackgroundProperty, new DynamicResourceExtension("SolidBackgroundFillColorBaseBrush"));

        var titlePanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        grid.Children.Add(titlePanel);

        titlePanel.Children.Add(new Image
        {
            Width = 24,
            Height = 24,
            Opacity = 0.7,
            Source = LoadBrowserSvg("/Assets/NodeTree/BHBrowser.svg")
        });

        var title = new TextBlock
        {
            Margin = new Thickness(10, 0, 10, 0),
            Opacity = 0.7,
            VerticalAlignment = VerticalAlignment.Center
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.Bind(TextBlock.FontSizeProperty, new Binding("FontSize"));
        titlePanel.Children.Add(title);

        var moreButton = new Button
        {
            Content = new Image { Source = LoadBrowserSvg("/Assets/BHMoreSimple.svg") },
            Focusable = false,
            Height = 20,
            Width = 20,
            Opacity = 0.7,
            VerticalAlignment = VerticalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 0, 10, 0),
            Background = Brushes.Transparent,
            Padding = new Thickness(4, 4, 4, 4),
            BorderBrush = Brushes.Transparent,
            BorderThickness = new Thickness(0, 0, 0, 0)
        };
        // The path resolves on the data item, so the button shows only while the model's
        // IsMouseOver is true, not the button's own hover state.
        moreButton.Bind(Visual.IsVisibleProperty, new Binding("IsMouseOver"));
        moreButton.Classes.Add("img");

        var moreMenu = new FluentAvalonia.UI.Controls.FAMenuFlyout
        {
            Placement = PlacementMode.Bottom,
            ShowMode = FlyoutShowMode.Standard
        };
        // Each built header gets its own flyout, so these handlers are attached once per header
        // instance.
        moreMenu.Opened += MoreOptionMenu_Opened;
        moreMenu.Closed += MoreOptionMenu_Closed;
        moreMenu.Items.Add(new FluentAvalonia.UI.Controls.ToggleMenuFlyoutItem { Text = "Ignore Key Commands" });
        moreMenu.Items.Add(new FluentAvalonia.UI.Controls.ToggleMenuFlyoutItem { Text = "Show All File Types" });
        moreMenu.Items.Add(new FluentAvalonia.UI.Controls.ToggleMenuFlyoutItem { Text = "Auto-Store Last Drive Location" });
        moreMenu.Items.Add(new FluentAvalonia.UI.Controls.ToggleMenuFlyoutItem { Text = "Include Subfolders" });
        moreMenu.Items.Add(new FluentAvalonia.UI.Controls.ToggleMenuFlyoutItem { Text = "Retain Filter Search" });
        // Assigning the flyout lets a click on the button open the menu below it.
        moreButton.Flyout = moreMenu;

        grid.Children.Add(moreButton);
        return grid;
    }

    private IDataTemplate CreateBrowserFolderTemplate()
    {
        // Both lambda arguments are discarded, and no names are registered for folder rows.
        return new FuncDataTemplate<BrowserFolderItem>((_, _) => BuildBrowserFolderItem());
    }

    private Control BuildBrowserFolderItem()
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal
        };

        panel.Children.Add(new Image
        {
            Width = 22,
            Height = 22,
            Opacity = 0.7,
            Source = LoadBrowserSvg("/Assets/BHFolder.svg")
        });

        var title = new TextBlock
        {
            Margin = new Thickness(4, 0, 4, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.Bind(TextBlock.FontSizeProperty, new Binding("FontSize"));
        panel.Children.Add(title);

        return panel;
    }

    private IDataTemplate CreateBrowserFileTemplate()
    {
        return new FuncDataTemplate<BrowserFileItem>((_, _) => BuildBrowserFileItem());
    }

    private Control BuildBrowserFileItem()
    {
        var title = new TextBlock
        {
            Margin = new Thickness(4, 0, 4, 0)
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.Bind(TextBlock.FontSizeProperty, new Binding("FontSize"));
        return title;
    }

    private IDataTemplate CreateCollectionTemplate()
    {
        // Collection items are built by BuildCollectionsHeader, which takes no name scope, so the
        // scope passed here goes unused.
        return new FuncDataTemplate<CollectionModel>((_, scope) => BuildCollectionsHeader());
    }
}
