/*
 * Builds the content of a collection root cell in code: a left-aligned icon and title, plus a
 * right-aligned strip of icon buttons and an options menu. Every text, font size, visibility and
 * command is a path binding, so the values come from whatever DataContext the returned grid
 * inherits. Static helpers load SVG assets against one base URI, make flat icon buttons and make
 * menu items whose commands are bound by name. The menu's Opened and Closed events go to
 * MoreOptionMenu_Opened and MoreOptionMenu_Closed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Svg.Skia;
using Avalonia.VisualTree;
using FluentAvalonia.UI.Controls;
using System;
using System.Linq;

namespace elvezo.Views.NodeTree;
public partial class CommonTreeDataGridView : GlobalUserControl
{
    /// <summary>
    /// SvgSource.Load resolves relative paths such as "/Assets/BHFolderAdd.svg" against this avares
    /// URI, so the assets are read from the elvezo assembly's resources.
    /// </summary>
    private static readonly Uri CollectionRootSvgBaseUri = new Uri("avares://elvezo/Views/NodeTree/CommonTreeDataGridView.axaml");

    private static SvgImage LoadCollectionRootSvgImage(string path)
    {
        return new SvgImage { Source = SvgSource.Load(path, CollectionRootSvgBaseUri) };
    }

    /// <summary>
    /// 0x00FFFFFF is white with zero alpha, so the background and border draw nothing, yet the
    /// non-null background still lets the whole 20 by 20 area take clicks. Focusable false stops a
    /// click from moving keyboard focus onto the button.
    /// </summary>
    private static Button CreateImageButton(string svgPath)
    {
        var button = new Button
        {
            Content = new Image { Source = LoadCollectionRootSvgImage(svgPath) },
            Focusable = false,
            Height = 20d,
            Width = 20d,
            Opacity = 0.7,
            Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
            Padding = new Thickness(4d, 4d, 4d, 4d),
            BorderBrush = new ImmutableSolidColorBrush(0x00FFFFFFu),
            BorderThickness = new Thickness(0d, 0d, 0d, 0d)
        };
        // The "img" class lets styles target these icon buttons apart from other buttons.
        button.Classes.Add("img");
        return button;
    }

    /// <summary>
    /// The command is bound by path rather than set, so it resolves against the item's data context
    /// once the menu is shown.
    /// </summary>
    private static MenuFlyoutItem CreateCollectionRootMenuItem(string text, string commandPath)
    {
        var item = new MenuFlyoutItem { Text = text };
        item.Bind(MenuFlyoutItem.CommandProperty, new Binding(commandPath));
        return item;
    }

    private Grid BuildCollectionRoot()
    {
        var grdCollectionRoot = new Grid
        {
            Name = "grdCollectionRoot",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Focusable = true
        };
        // Lets items be dropped onto the collection root row.
        DragDrop.SetAllowDrop(grdCollectionRoot, true);

        var titlePanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        titlePanel.Children.Add(new Image
        {
            Width = 22d,
            Height = 22d,
            Opacity = 0.7,
            Source = LoadCollectionRootSvgImage("/Assets/NodeTree/BHCollections.svg")
        });

        var titleText = new TextBlock
        {
            Margin = new Thickness(8d, 0d, 8d, 0d),
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Title and FontSize come from the row's data context, and CharacterEllipsis cuts long
        // titles that would overlap the action buttons.
        titleText.Bind(TextBlock.TextProperty, new Binding("Title"));
        titleText.Bind(TextBlock.FontSizeProperty, new Binding("FontSize"));
        titlePanel.Children.Add(titleText);
        grdCollectionRoot.Children.Add(titlePanel);

        var actionPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0d, 0d, 8d, 0d),
            HorizontalAlignment = HorizontalAlignment.Right
        };
        // The buttons show only while the data context's IsMouseOver is true; this reads a bound
        // value, not the grid's own pointer state.
        actionPanel.Bind(Visual.IsVisibleProperty, new Binding("IsMouseOver"));

        var addFolderButton = CreateImageButton("/Assets/BHFolderAdd.svg");
        addFolderButton.Bind(Button.CommandProperty, new Binding("AddFolderCommand"));
        ToolTip.SetTip(addFolderButton, "Create 'Folder'");
        actionPanel.Children.Add(addFolderButton);

        var removeRootButton = CreateImageButton("/Assets/BHDeleteXThin.svg");
        removeRootButton.Bind(Button.CommandProperty, new Binding("RemoveRootCommand"));
        // This button has no tooltip, unlike the add-folder button.
        actionPanel.Children.Add(removeRootButton);

        var moreOptionButton = CreateImageButton("/Assets/BHMoreSimple.svg");
        var moreOptionMenu = new FAMenuFlyout
        {
            Placement = PlacementMode.Bottom,
            ShowMode = FlyoutShowMode.Standard
        };
        // These handlers are attached once per built cell, so each BuildCollectionRoot call wires
        // its own menu.
        moreOptionMenu.Opened += MoreOptionMenu_Opened;
        moreOptionMenu.Closed += MoreOptionMenu_Closed;

        moreOptionMenu.Items.Add(CreateCollectionRootMenuItem("Create Sub Folder", "AddFolderCommand"));
        moreOptionMenu.Items.Add(CreateCollectionRootMenuItem("Show Contents (if in current DB)", "ShowContentsCommand"));
        moreOptionMenu.Items.Add(CreateCollectionRootMenuItem("Sort 'Collection'", "SortFolderCommand"));
        moreOptionMenu.Items.Add(CreateCollectionRootMenuItem("Mark All UnTransferred", "MarkAsUnTransferedCommand"));
        moreOptionMenu.Items.Add(new MenuFlyoutSeparator());
        moreOptionMenu.Items.Add(CreateCollectionRootMenuItem("Import Folder Structure", "ImportFolderStructureCommand"));
        moreOptionMenu.Items.Add(CreateCollectionRootMenuItem("Export 'Collection'", "ExportCollectionCommand"));
        moreOptionMenu.Items.Add(new MenuFlyoutSeparator());

        // Its label comes from RemoveCollectionTitle, and it runs the same RemoveRootCommand as
        // the delete icon button.
        var removeCollectionItem = new MenuFlyoutItem();
        removeCollectionItem.Bind(MenuFlyoutItem.TextProperty, new Binding("RemoveCollectionTitle"));
        removeCollectionItem.Bind(MenuFlyoutItem.CommandProperty, new Binding("RemoveRootCommand"));
        moreOptionMenu.Items.Add(removeCollectionItem);

        var createDatabaseItem = CreateCollectionRootMenuItem("Create Database from 'Collection'", "CreateDBFromCollectionCommand");
        // The item is hidden but keeps its command binding, so showing it needs only IsVisible set
        // to true.
        createDatabaseItem.IsVisible = false;
        moreOptionMenu.Items.Add(createDatabaseItem);

        moreOptionMenu.Items.Add(CreateCollectionRootMenuItem("Remove 'Offline Media'", "RemoveOfflineMediaCommand"));

        // Assigning the flyout makes a click on the button open the menu below it, as set by
        // Placement Bottom.
        moreOptionButton.Flyout = moreOptionMenu;
        actionPanel.Children.Add(moreOptionButton);
        grdCollectionRoot.Children.Add(actionPanel);

        return grdCollectionRoot;
    }
}
