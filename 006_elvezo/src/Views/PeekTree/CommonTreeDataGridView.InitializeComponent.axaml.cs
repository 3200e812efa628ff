/*
 * Builds the peek tree view in code. Converters and keyed cell templates are registered as
 * deferred resources, and the menu model types get data templates. A header-less tree grid bound
 * to PeekTreeData forwards four pointer events to view-model commands and binds each row's
 * selection two-way to IsSelected.
 */
using System.Linq;
using System.Reactive.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using Avalonia.Xaml.Interactions.Core;
using Avalonia.Xaml.Interactivity;

using elvezo.Model.Menu;

namespace elvezo.Views.PeekTree;

public partial class CommonTreeDataGridView : UserControl
{
    private TreeDataGrid treeDataGrid;

    /// <summary>
    /// Builds the view in code; the name scope is completed last so "treeDataGrid" resolves only
    /// after all registrations.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        if (Resources is ResourceDictionary resources)
        {
            resources.AddDeferred("EnumToImageSource", BuildEnumToImageSource);
            resources.AddDeferred("BooleanToOpacity", BuildBooleanToOpacity);
            resources.AddDeferred("AddEditModeImage", BuildAddEditModeImage);
            resources.AddDeferred("GestureConvert", BuildGestureConvert);
            resources.AddDeferred("ImageSourceConverter", BuildImageSourceConverter);
        }

        DataTemplates.Add(new FuncDataTemplate<BHRadioMenuItem>(BuildRadioMenuItemTemplate));
        DataTemplates.Add(new FuncDataTemplate<BHMenuItem>(BuildMenuItemTemplate));
        DataTemplates.Add(new FuncDataTemplate<BHMenuSeparator>(BuildMenuSeparatorTemplate));
        DataTemplates.Add(new FuncDataTemplate<BHMenuSubItem>(BuildMenuSubItemTemplate));

        var grid = new Grid { Focusable = false };
        Content = grid;

        treeDataGrid = new TreeDataGrid();
        grid.Children.Add(treeDataGrid);
        treeDataGrid.Bind(TreeDataGrid.SourceProperty, new Binding("PeekTreeData"));
        treeDataGrid.Name = "treeDataGrid";
        nameScope.Register("treeDataGrid", treeDataGrid);
        treeDataGrid.ShowColumnHeaders = false;
        treeDataGrid.Focusable = false;
        ScrollViewer.SetHorizontalScrollBarVisibility(treeDataGrid, ScrollBarVisibility.Disabled);

        var behaviors = Interaction.GetBehaviors(treeDataGrid);
        behaviors.Add(CreateCommandTrigger("PointerPressed", "PointerPressedCommand"));
        behaviors.Add(CreateCommandTrigger("PointerReleased", "PointerReleasedCommand"));
        behaviors.Add(CreateCommandTrigger("PointerMoved", "PointerMovedCommand"));
        behaviors.Add(CreateCommandTrigger("PointerExited", "PointerExitedCommand"));

        treeDataGrid.Styles.Add(new Style(x => x.OfType<TreeDataGrid>().Descendant().OfType<TreeDataGridRow>())
        {
            Setters =
            {
                new Setter(TreeDataGridRow.IsSelectedProperty, new Binding("IsSelected") { Mode = BindingMode.TwoWay })
            }
        });

        if (treeDataGrid.Resources is ResourceDictionary cells)
        {
            cells.AddDeferred("UCSModelCell", BuildUCSModelCell);
            cells.AddDeferred("UCSRootCell", BuildUCSRootCell);
            cells.AddDeferred("UCSItemCell", BuildUCSItemCell);
            cells.AddDeferred("GroupRootCell", BuildGroupRootCell);
            cells.AddDeferred("ImportRootCell", BuildImportRootCell);
            cells.AddDeferred("CloudPackRootCell", BuildCloudPackRootCell);
            cells.AddDeferred("FavoriteSearchRootCell", BuildFavoriteSearchRootCell);
            cells.AddDeferred("RecentSearchRootCell", BuildRecentSearchRootCell);
            cells.AddDeferred("HistoryRootCell", BuildHistoryRootCell);
            cells.AddDeferred("PathRootCell", BuildPathRootCell);
            cells.AddDeferred("XferRootCell", BuildXferRootCell);
            cells.AddDeferred("WwiseRootCell", BuildWwiseRootCell);
            cells.AddDeferred("ModuleRootCell", BuildModuleRootCell);
            cells.AddDeferred("BrowserModelCell", BuildBrowserModelCell);
            cells.AddDeferred("BrowserFolderItemCell", BuildBrowserFolderItemCell);
            cells.AddDeferred("BrowserFileItemCell", BuildBrowserFileItemCell);
            cells.AddDeferred("CollectionModelCell", BuildCollectionModelCell);
            cells.AddDeferred("CollectionRootCell", BuildCollectionRootCell);
            cells.AddDeferred("CollectionRootEditCell", BuildCollectionRootEditCell);
            cells.AddDeferred("CollectionFolderItemCell", BuildCollectionFolderItemCell);
            cells.AddDeferred("CollectionFolderEditCell", BuildCollectionFolderEditCell);
            cells.AddDeferred("CollectionFileItemCell", BuildCollectionFileItemCell);
            cells.AddDeferred("ImportItemCell", BuildImportItemCell);
            cells.AddDeferred("ImportItemEditCell", BuildImportItemEditCell);
            cells.AddDeferred("ImportFolderCell", BuildImportFolderCell);
            cells.AddDeferred("GroupItemCell", BuildGroupItemCell);
            cells.AddDeferred("GroupItemEditCell", BuildGroupItemEditCell);
            cells.AddDeferred("SoundQItemCell", BuildSoundQItemCell);
            cells.AddDeferred("CloudPackItemCell", BuildCloudPackItemCell);
            cells.AddDeferred("FavoriteSearchItemCell", BuildFavoriteSearchItemCell);
            cells.AddDeferred("RecentSearchItemCell", BuildRecentSearchItemCell);
            cells.AddDeferred("HistoryItemCell", BuildHistoryItemCell);
            cells.AddDeferred("PathItemCell", BuildPathItemCell);
            cells.AddDeferred("XferItemCell", BuildXferItemCell);
            cells.AddDeferred("WwiseItemCell", BuildWwiseItemCell);
            cells.AddDeferred("ModuleItemCell", BuildModuleItemCell);
        }

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Wraps one named grid event in a trigger whose action invokes the command bound at
    /// commandPath each time the event fires.
    /// </summary>
    private static EventTriggerBehavior CreateCommandTrigger(string eventName, string commandPath)
    {
        var trigger = new EventTriggerBehavior { EventName = eventName };
        var action = new InvokeCommandAction();
        action.Bind(InvokeCommandAction.CommandProperty, new Binding(commandPath));
        // Each pointer command receives the raw event args, so handlers can read position and
        // button state; without this the command gets null.
        action.PassEventArgsToCommand = true;
        trigger.Actions.Add(action);
        return trigger;
    }
}
