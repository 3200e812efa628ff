/*
 * Supplies the factories that InitializeComponent registers as deferred resources and data
 * templates. Each converter factory creates a new converter when its key is first resolved, except
 * GestureConvert, which is looked up in the application resources. The menu templates turn menu
 * model types into FluentAvalonia flyout items whose text, visibility, enabled state and commands
 * all come from bindings. Every cell factory reduces to TitleCell or TitleEditCell. Root cells and
 * the Browser and Collection model cells use semibold text, and the rest use normal weight; only
 * the CloudPacks root adds a context menu.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using elvezo.Converters;
using elvezo.Model.Menu;
using elvezo.ViewModels.Tools;
using FluentAvalonia.UI.Controls;

namespace elvezo.Views.PeekTree;

/// <summary>
/// The converters, menu templates and keyed cell templates the code-built peek tree
/// (InitializeComponent in CommonTreeDataGridView.InitializeComponent) registers: every node shows its title; the
/// renamable nodes edit it in a text box.
/// </summary>
public partial class CommonTreeDataGridView
{
    /// <summary>
    /// The converter factories ignore the service provider argument; each call returns a new
    /// instance.
    /// </summary>
    private static object BuildEnumToImageSource(IServiceProvider _) => new PeekItemTypeToImageSourceConverter();

    private static object BuildBooleanToOpacity(IServiceProvider _) => new BooleanToOpacityConverter();

    private static object BuildAddEditModeImage(IServiceProvider _) => new AddEditModeImageConverter();

    /// <summary>
    /// Reuses the application-wide resource instead of creating a converter; with no current
    /// application the result is null.
    /// </summary>
    private static object BuildGestureConvert(IServiceProvider _) => Application.Current?.FindResource("GestureConvert");

    private static object BuildImageSourceConverter(IServiceProvider _) => new StringToImageSourceConverter();

    /// <summary>
    /// Both parameters go unused; the flyout item takes its values from bindings against the menu
    /// model it is built for.
    /// </summary>
    internal static Control BuildRadioMenuItemTemplate(BHRadioMenuItem item, INameScope scope)
    {
        var menuItem = new RadioMenuFlyoutItem();
        BindMenuItemBase(menuItem);
        // Two-way, so checking the radio entry in the menu writes the new state back to the
        // model's IsChecked.
        menuItem.Bind(ToggleMenuFlyoutItem.IsCheckedProperty, new Binding("IsChecked") { Mode = BindingMode.TwoWay });
        return menuItem;
    }

    /// <summary>
    /// A click runs the model's Command with its CommandParameter.
    /// </summary>
    internal static Control BuildMenuItemTemplate(BHMenuItem item, INameScope scope)
    {
        var menuItem = new MenuFlyoutItem();
        BindMenuItemBase(menuItem);
        menuItem.Bind(MenuFlyoutItem.CommandProperty, new Binding("Command"));
        menuItem.Bind(MenuFlyoutItem.CommandParameterProperty, new Binding("CommandParameter"));
        return menuItem;
    }

    /// <summary>
    /// Separators carry no bindings at all.
    /// </summary>
    internal static Control BuildMenuSeparatorTemplate(BHMenuSeparator item, INameScope scope) => new MenuFlyoutSeparator();

    /// <summary>
    /// Unlike the other entries, submenus bind neither IsVisible nor IsEnabled; their entries come
    /// from the model's SubItems.
    /// </summary>
    internal static Control BuildMenuSubItemTemplate(BHMenuSubItem item, INameScope scope)
    {
        var menuItem = new MenuFlyoutSubItem();
        menuItem.Bind(MenuFlyoutSubItem.TextProperty, new Binding("Text"));
        menuItem.Bind(MenuFlyoutSubItem.ItemsSourceProperty, new Binding("SubItems"));
        return menuItem;
    }

    /// <summary>
    /// Accepts the radio entry too, because RadioMenuFlyoutItem derives from MenuFlyoutItem through
    /// ToggleMenuFlyoutItem.
    /// </summary>
    private static void BindMenuItemBase(MenuFlyoutItem menuItem)
    {
        menuItem.Bind(MenuFlyoutItem.TextProperty, new Binding("Text"));
        menuItem.Bind(Visual.IsVisibleProperty, new Binding("IsVisible"));
        menuItem.Bind(InputElement.IsEnabledProperty, new Binding("IsEnabled"));
    }

    /// <summary>
    /// Each cell factory returns a template, not a control, so a new TextBlock is built for each
    /// row that uses it.
    /// </summary>
    private static object BuildUCSRootCell(IServiceProvider _) => TitleCell(bold: true);
    private static object BuildGroupRootCell(IServiceProvider _) => TitleCell(bold: true);
    private static object BuildImportRootCell(IServiceProvider _) => TitleCell(bold: true);
    /// <summary>
    /// The CloudPacks title; its context menu (over the whole row) asks for a CPM activation code.
    /// </summary>
    private static object BuildCloudPackRootCell(IServiceProvider _) => new FuncDataTemplate<object>((item, scope) =>
    {
        // Builds the title block from TitleCell's template and adds to it; the cast holds because
        // TitleCell's builder returns a TextBlock.
        var cell = (TextBlock)TitleCell(bold: true).Build(item);
        // A non-null background keeps the empty parts of the block hit-testable, so the context
        // menu opens there too.
        cell.Background = Brushes.Transparent;
        var activateCode = new MenuFlyoutItem { Text = "Activate Code" };
        activateCode.Bind(MenuFlyoutItem.CommandProperty, new Binding("ActivateCodeCommand"));
        // A new flyout is created for each built cell, so rows never share one menu instance.
        cell.ContextFlyout = new FAMenuFlyout { Items = { activateCode } };
        return cell;
    });
    private static object BuildFavoriteSearchRootCell(IServiceProvider _) => TitleCell(bold: true);
    private static object BuildRecentSearchRootCell(IServiceProvider _) => TitleCell(bold: true);
    private static object BuildHistoryRootCell(IServiceProvider _) => TitleCell(bold: true);
    private static object BuildPathRootCell(IServiceProvider _) => TitleCell(bold: true);
    private static object BuildXferRootCell(IServiceProvider _) => TitleCell(bold: true);
    private static object BuildWwiseRootCell(IServiceProvider _) => TitleCell(bold: true);
    private static object BuildModuleRootCell(IServiceProvider _) => TitleCell(bold: true);
    private static object BuildBrowserModelCell(IServiceProvider _) => TitleCell(bold: true);
    private static object BuildCollectionModelCell(IServiceProvider _) => TitleCell(bold: true);
    private static object BuildCollectionRootCell(IServiceProvider _) => TitleCell(bold: true);
    /// <summary>
    /// The UCS model cell is the one model cell shown in normal weight.
    /// </summary>
    private static object BuildUCSModelCell(IServiceProvider _) => TitleCell(bold: false);
    private static object BuildUCSItemCell(IServiceProvider _) => TitleCell(bold: false);
    private static object BuildBrowserFolderItemCell(IServiceProvider _) => TitleCell(bold: false);
    private static object BuildBrowserFileItemCell(IServiceProvider _) => TitleCell(bold: false);
    private static object BuildCollectionFolderItemCell(IServiceProvider _) => TitleCell(bold: false);
    private static object BuildCollectionFileItemCell(IServiceProvider _) => TitleCell(bold: false);
    private static object BuildImportItemCell(IServiceProvider _) => TitleCell(bold: false);
    private static object BuildImportFolderCell(IServiceProvider _) => TitleCell(bold: false);
    private static object BuildGroupItemCell(IServiceProvider _) => TitleCell(bold: false);
    private static object BuildSoundQItemCell(IServiceProvider _) => TitleCell(bold: false);
    private static object BuildCloudPackItemCell(IServiceProvider _) => TitleCell(bold: false);
    private static object BuildFavoriteSearchItemCell(IServiceProvider _) => TitleCell(bold: false);
    private static object BuildRecentSearchItemCell(IServiceProvider _) => TitleCell(bold: false);
    private static object BuildHistoryItemCell(IServiceProvider _) => TitleCell(bold: false);
    private static object BuildPathItemCell(IServiceProvider _) => TitleCell(bold: false);
    private static object BuildXferItemCell(IServiceProvider _) => TitleCell(bold: false);
    private static object BuildWwiseItemCell(IServiceProvider _) => TitleCell(bold: false);
    private static object BuildModuleItemCell(IServiceProvider _) => TitleCell(bold: false);
    /// <summary>
    /// Edit cells for the renamable collection, import and group nodes all share TitleEditCell.
    /// </summary>
    private static object BuildCollectionRootEditCell(IServiceProvider _) => TitleEditCell();
    private static object BuildCollectionFolderEditCell(IServiceProvider _) => TitleEditCell();
    private static object BuildImportItemEditCell(IServiceProvider _) => TitleEditCell();
    private static object BuildGroupItemEditCell(IServiceProvider _) => TitleEditCell();

    /// <summary>
    /// The builder ignores the item and scope; title, tooltip and font size come from bindings on
    /// the row's data context, so one template serves every node type.
    /// </summary>
    private static IDataTemplate TitleCell(bool bold) => new FuncDataTemplate<object>((_, _) =>
    {
        var text = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            FontWeight = bold ? FontWeight.SemiBold : FontWeight.Normal
        };
        text.Bind(TextBlock.TextProperty, new Binding("Title"));
        // The tooltip follows the node's ToolTip property; a null value shows no tooltip.
        text.Bind(ToolTip.TipProperty, new Binding("ToolTip"));
        // Font size is bound per node rather than inherited from the grid.
        text.Bind(TextBlock.FontSizeProperty, new Binding("FontSize"));
        return text;
    });

    /// <summary>
    /// The two-way binding writes each edit back to the node's Title.
    /// </summary>
    private static IDataTemplate TitleEditCell() => new FuncDataTemplate<object>((_, _) =>
    {
        var box = new TextBox { Padding = new Thickness(2), VerticalAlignment = VerticalAlignment.Center };
        box.Bind(TextBox.TextProperty, new Binding("Title") { Mode = BindingMode.TwoWay });
        return box;
    });
}
