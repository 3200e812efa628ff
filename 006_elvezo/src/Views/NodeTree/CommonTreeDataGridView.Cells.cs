using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;
using Avalonia.Svg.Skia;
using elvezo.Model.Menu;
using elvezo.Models.NodeTree;
using FluentAvalonia.UI.Controls;

namespace elvezo.Views.NodeTree;

/// <summary>
/// Puts the code-built cell of each node type under the key MyTemplateColumn looks up, so every
/// row shows its header, buttons and menus; a key with no builder keeps its template in the XAML.
/// </summary>
public partial class CommonTreeDataGridView
{
    public DataTemplate NameColumnTemplate
    {
        get => GetValue(NameColumnTemplateProperty);
        set => SetValue(NameColumnTemplateProperty, value);
    }

    private void RegisterNodeCellTemplates()
    {
        IServiceProvider sp = new CellServices(this);
        var cells = new Dictionary<string, IDataTemplate>
        {
            ["UCSModelCell"] = CreateUcsModelTemplate(),
            ["UCSRootCell"] = CreateUcsRootTemplate(),
            ["UCSItemCell"] = CreateUcsItemTemplate(),
            ["GroupRootCell"] = BuildGroupRootTemplate(sp),
            ["ImportRootCell"] = CreateImportRootTemplate(),
            ["ImportItemCell"] = CreateImportItemTemplate(sp),
            ["ImportFolderCell"] = new FuncDataTemplate<ImportFolder>((_, _) => BuildImportFolderContent()),
            ["StoreRootCell"] = CreateStoreRootTemplate(),
            ["StoreItemCell"] = CreateStoreItemTemplate(),
            ["CloudPackRootCell"] = BuildCloudPackRootTemplate(sp),
            ["CloudPackItemCell"] = CreateCloudPackItemTemplate(),
            ["FavoriteSearchRootCell"] = BuildFavoriteSearchRootTemplate(),
            ["FavoriteSearchItemCell"] = CreateFavoriteSearchItemTemplate(),
            ["RecentSearchRootCell"] = new FuncDataTemplate<RecentSearchRoot>((_, _) => BuildRecentSearchHeader(sp)),
            ["RecentSearchItemCell"] = CreateRecentSearchItemTemplate(),
            ["HistoryRootCell"] = (IDataTemplate)BuildHistoryRootTemplate(sp),
            ["HistoryItemCell"] = CreateHistoryItemTemplate(),
            ["PathRootCell"] = CreatePathRootTemplate(),
            ["XferRootCell"] = CreateXferRootTemplate(sp),
            ["WwiseRootCell"] = CreateWwiseRootTemplate(sp),
            ["ModuleRootCell"] = CreateModuleRootTemplate(),
            ["ModuleItemCell"] = CreateModuleItemTemplate(sp),
            ["BrowserModelCell"] = CreateBrowserTemplate(),
            ["BrowserFolderItemCell"] = CreateBrowserFolderTemplate(),
            ["BrowserFileItemCell"] = CreateBrowserFileTemplate(),
            ["CollectionModelCell"] = CreateCollectionTemplate(),
            ["CollectionRootCell"] = CreateCollectionRootTemplate(),
            ["CollectionFolderItemCell"] = CreateCollectionFolderItemTemplate(sp),
            ["CollectionFileItemCell"] = CreateCollectionFileItemTemplate(),
            ["PSEItemCell"] = new FuncDataTemplate<PSEItem>((_, _) => BuildPSENodeHeader()),
            ["SESItemCell"] = BuildSesItemTemplate(),
            ["SESChildItemCell"] = CreateChildItemTemplate(),
            ["TweakerRootCell"] = CreateTweakerRootTemplate(sp),
            ["TweakerSlotItemCell"] = BuildTweakerSlotTemplate(),
        };
        foreach (var cell in cells)
            treeDataGrid.Resources[cell.Key] = cell.Value;
        // The roots' options menus list their OptionMenuItems with the peek tree's menu templates.
        DataTemplates.Add(new FuncDataTemplate<BHRadioMenuItem>(PeekTree.CommonTreeDataGridView.BuildRadioMenuItemTemplate));
        DataTemplates.Add(new FuncDataTemplate<BHMenuItem>(PeekTree.CommonTreeDataGridView.BuildMenuItemTemplate));
        DataTemplates.Add(new FuncDataTemplate<BHMenuSeparator>(PeekTree.CommonTreeDataGridView.BuildMenuSeparatorTemplate));
        DataTemplates.Add(new FuncDataTemplate<BHMenuSubItem>(PeekTree.CommonTreeDataGridView.BuildMenuSubItemTemplate));
    }

    /// <summary>
    /// Moves the entries already added to an options menu behind the node's OptionMenuItems, all in its
    /// ItemsSource: a menu takes either its Items or an ItemsSource, not both.
    /// </summary>
    private void BindOptionMenuItems(FAMenuFlyout menu, Control source)
    {
        var entries = menu.Items.ToList();
        menu.Items.Clear();
        menu.Bind(FAMenuFlyout.ItemsSourceProperty, new Binding("DataContext.OptionMenuItems")
        {
            Source = source,
            Converter = new FuncValueConverter<IEnumerable, IEnumerable>(items => MenuEntries(items).Concat(entries).ToList())
        });
    }

    /// <summary>
    /// The menu entries the menu templates make of the menu models, a sub-menu's models too: an entry is its own
    /// container in the menu, where a model would be put in a menu item of its own around the entry.
    /// </summary>
    private List<object> MenuEntries(IEnumerable items) => items?.Cast<object>().Select(item =>
    {
        var entry = DataTemplates.First(t => t.Match(item)).Build(item);
        entry.DataContext = item;
        if (entry is MenuFlyoutSubItem)
            entry.Bind(MenuFlyoutSubItem.ItemsSourceProperty, new Binding("SubItems") { Converter = new FuncValueConverter<IEnumerable, IEnumerable>(MenuEntries) });
        return (object)entry;
    }).ToList() ?? new List<object>();

    /// <summary>The content of a template built in code, with the name scope its controls register in.</summary>
    private static TemplateResult<Control> CellResult(Func<INameScope, Control> build)
    {
        var scope = new NameScope();
        return new TemplateResult<Control>(build(scope), scope);
    }

    /// <summary>
    /// A root folder of an import: folder icon and title; its menu relocates or removes the folder or
    /// shows it in the file manager.
    /// </summary>
    private Control BuildImportFolderContent()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Margin = new Thickness(0, 0, 16, 0),
            Background = Brushes.Transparent
        };
        var menu = new FAMenuFlyout();
        menu.Opened += MoreOptionMenu_Opened;
        menu.Closed += MoreOptionMenu_Closed;
        menu.Items.Add(CreateImportMenuItem("Relocate Root Folder", "RelocateRootFolderCommand"));
        menu.Items.Add(CreateImportMenuItem("Remove Root Folder", "RemoveRootFolderCommand"));
        menu.Items.Add(new MenuFlyoutSeparator());
        menu.Items.Add(CreateImportMenuItem("Show in File Manager", "OpenFolderInExplorerCommand"));
        grid.ContextFlyout = menu;
        grid.Children.Add(new Image { Width = 20, Height = 20, Opacity = 0.7, Source = LoadImportSvgImage("/Assets/BHFolder.svg") });
        var title = new TextBlock { Margin = new Thickness(4, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.Bind(ToolTip.TipProperty, new Binding("ToolTip"));
        title.Bind(TextBlock.FontSizeProperty, new Binding("FontSize"));
        Grid.SetColumn(title, 1);
        grid.Children.Add(title);
        return grid;
    }

    /// <summary>The categories node: icon and title; its menu lists the records with or without a UCS category.</summary>
    private static Control CreateUcsModelContent(INameScope scope) =>
        CreateUcsContent("/Assets/NodeTree/BHCategories.svg",
            ("Display UCS Records", "DisplayUCSRecordsCommand"), ("Display Non-UCS Records", "DisplayNonUCSRecordsCommand"));

    /// <summary>A subcategory: icon and title; its menu makes a filter block of the subcategory.</summary>
    private static Control CreateUcsItemContent(INameScope scope) =>
        CreateUcsContent("/Assets/NodeTree/BHCategoriesSub.svg", ("Create Subcategory Filter Block", "CreateSubcategoryFilterBlockCommand"));

    private static Control CreateUcsContent(string icon, params (string Text, string Command)[] menuItems)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), Background = Brushes.Transparent, HorizontalAlignment = HorizontalAlignment.Stretch };
        DragDrop.SetAllowDrop(grid, true);
        var menu = new FAMenuFlyout();
        foreach (var (text, command) in menuItems)
            menu.Items.Add(CreateImportMenuItem(text, command));
        grid.ContextFlyout = menu;
        grid.Children.Add(new Image { Width = 22, Height = 22, Opacity = 0.7, Source = LoadImportSvgImage(icon) });
        var title = new TextBlock { Margin = new Thickness(4, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.Bind(ToolTip.TipProperty, new Binding("ToolTip"));
        title.Bind(TextBlock.FontSizeProperty, new Binding("FontSize"));
        Grid.SetColumn(title, 1);
        grid.Children.Add(title);
        return grid;
    }

    /// <summary>A cloud pack: title; its menu makes a filter block of the pack.</summary>
    private static Control BuildCloudPackItemContent()
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 0, 16, 0), Background = Brushes.Transparent };
        var menu = new FAMenuFlyout();
        menu.Items.Add(CreateImportMenuItem("Create CloudPack Filter Block", "CreateCloudPackFilterBlockCommand"));
        grid.ContextFlyout = menu;
        var title = new TextBlock { Margin = new Thickness(4, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.Bind(ToolTip.TipProperty, new Binding("ToolTip"));
        title.Bind(TextBlock.FontSizeProperty, new Binding("FontSize"));
        grid.Children.Add(title);
        var remove = new Button { Width = 18, Height = 18, Padding = new Thickness(0), Opacity = 0.6, Focusable = false, Background = Brushes.Transparent, BorderBrush = Brushes.Transparent, Content = new Image { Source = LoadImportSvgImage("/Assets/BHDeleteXBlue.svg") } };
        remove.Classes.Add("img");
        Grid.SetColumn(remove, 1);
        remove.Bind(Button.CommandProperty, new Binding("RemoveCommand"));
        remove.Bind(Visual.IsVisibleProperty, new Binding("IsVisibleRemove"));
        grid.Children.Add(remove);
        return grid;
    }

    /// <summary>
    /// The services the builders written as compiled XAML ask for: the view as root object, value
    /// target and resource parent, and the app's asset folder as base address of relative asset paths.
    /// </summary>
    private sealed class CellServices(CommonTreeDataGridView view) : IServiceProvider, IRootObjectProvider, IUriContext,
        IAvaloniaXamlIlParentStackProvider, IProvideValueTarget
    {
        public object TargetObject => view;
        public object TargetProperty => null;
        public object GetService(Type serviceType) => serviceType.IsInstanceOfType(this) ? this : null;
        public object RootObject => view;
        public object IntermediateRootObject => view;
        public Uri BaseUri { get; set; } = new Uri("avares://elvezo/");
        public IEnumerable<object> Parents => new object[] { view, Application.Current };
    }
}
