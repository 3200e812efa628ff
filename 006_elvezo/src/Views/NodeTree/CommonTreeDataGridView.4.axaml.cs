/*
 * Builds this view's visual tree and resources in code. It creates a XAML runtime context rooted
 * at the view, then registers lazily built converters, data templates for menu item types and cell
 * templates for the tree's node kinds. It places a TreeDataGrid inside a Grid as the view's
 * content. The context keeps a parent stack, so every PushParent must be matched by a PopParent in
 * reverse order, and each control is wrapped in BeginInit/EndInit so its property changes settle
 * together. Pointer events on the grid go to bound commands, and row selection is bound both ways
 * to each item's IsSelected.
 */
using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Styling;
using Avalonia.Xaml.Interactions.Core;
using Avalonia.Xaml.Interactivity;
using CompiledAvaloniaXaml;
using elvezo.Model.Menu;

namespace elvezo.Views.NodeTree;

public partial class CommonTreeDataGridView : GlobalUserControl
{
    private static unsafe void PopulateLayout(IServiceProvider serviceProvider, CommonTreeDataGridView view)
    {
        // The context carries the service provider, the extra root object providers and the base
        // URI that relative resource paths inside the deferred builders resolve against.
        var context = new XamlIlContext.Context<CommonTreeDataGridView>(serviceProvider, new object[] { baa.baq.Singleton }, "avares://elvezo/Views/NodeTree/CommonTreeDataGridView.axaml");
        // RootObject and IntermediateRoot are both the view, so the deferred builders that run
        // later still resolve names and resources against this instance.
        context.RootObject = view;
        context.IntermediateRoot = view;
        ((ISupportInitialize)view).BeginInit();
        // The view is the first entry on the parent stack, and it is the last one popped before
        // its EndInit.
        context.PushParent(view);

        // Only factories are stored here; each converter object is built the first time its key is
        // looked up, not while the layout is populated.
        AddDeferredResource(view.Resources, "EnumToImageSource", &XamlClosure_12.Build_1, context);
        AddDeferredResource(view.Resources, "BooleanToOpacity", &XamlClosure_12.Build_2, context);
        AddDeferredResource(view.Resources, "AddEditModeImage", &XamlClosure_12.Build_3, context);
        AddDeferredResource(view.Resources, "GestureConvert", &XamlClosure_12.Build_4, context);
        AddDeferredResource(view.Resources, "ImageSourceConverter", &XamlClosure_12.Build_5, context);

        // Avalonia uses the first template whose DataType matches an item, so a more specific type
        // has to stay ahead of any base type it derives from.
        AddDataTemplate(view, typeof(BHRadioMenuItem), &XamlClosure_12.Build_6, context);
        AddDataTemplate(view, typeof(BHMenuItem), &XamlClosure_12.Build_7, context);
        // This template is built inline without a PushParent around it, unlike the ones added
        // through AddDataTemplate, but its content factory captures the same context.
        view.DataTemplates.Add(new DataTemplate
        {
            DataType = typeof(BHMenuSeparator),
            Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Control>((nint)(delegate*<IServiceProvider, object>)&XamlClosure_12.Build_8, context)
        });
        AddDataTemplate(view, typeof(BHMenuSubItem), &XamlClosure_12.Build_9, context);

        var grid = new Grid();
        ((ISupportInitialize)grid).BeginInit();
        // The grid becomes the view's content before its child is added and before its EndInit
        // runs.
        view.Content = grid;
        context.PushParent(grid);
        grid.Focusable = false;

        var treeDataGrid = new TreeDataGrid();
        ((ISupportInitialize)treeDataGrid).BeginInit();
        grid.Children.Add(treeDataGrid);
        context.PushParent(treeDataGrid);
        // Source follows the NodeTreeData property of the inherited DataContext, so the grid stays
        // empty until a data context with that property is present.
        treeDataGrid.Bind(TreeDataGrid.SourceProperty, new Binding("NodeTreeData"));
        treeDataGrid.Name = "treeDataGrid";
        // The name must also be registered in the context's name scope, which is attached to the
        // view only after the whole tree is built.
        context.AvaloniaNameScope.Register("treeDataGrid", treeDataGrid);
        treeDataGrid.ShowColumnHeaders = false;
        treeDataGrid.Focusable = false;
        // With horizontal scrolling disabled, the grid's content is limited to the available width
        // instead of scrolling sideways.
        ScrollViewer.SetHorizontalScrollBarVisibility(treeDataGrid, ScrollBarVisibility.Disabled);

        // Each of these events invokes its own command from the data context, with the event args
        // passed as the parameter.
        AddCommandTrigger(treeDataGrid, "PointerPressed", "PointerPressedCommand");
        AddCommandTrigger(treeDataGrid, "PointerReleased", "PointerReleasedCommand");
        AddCommandTrigger(treeDataGrid, "PointerMoved", "PointerMovedCommand");
        AddCommandTrigger(treeDataGrid, "PointerExited", "PointerExitedCommand");

        // The selector matches every TreeDataGridRow under any TreeDataGrid. Because the style
        // sits in this grid's Styles, it only reaches rows of this grid.
        var rowStyle = new Style
        {
            Selector = default(Selector).OfType<TreeDataGrid>().Descendant().OfType<TreeDataGridRow>()
        };
        // TwoWay keeps the row and the item in step: clicking a row sets the item's IsSelected,
        // and setting IsSelected in code selects the row.
        rowStyle.Add(new Setter
        {
            Property = TreeDataGridRow.IsSelectedProperty,
            Value = new Binding("IsSelected") { Mode = BindingMode.TwoWay }
        });
        treeDataGrid.Styles.Add(rowStyle);

        // Cell templates live in the grid's own resources, so a lookup that starts inside the grid
        // finds them before it reaches the view's resources.
        var cells = treeDataGrid.Resources;
        AddDeferredResource(cells, "UCSModelCell", &XamlClosure_12.Build_10, context);
        AddDeferredResource(cells, "UCSRootCell", &XamlClosure_12.Build_12, context);
        AddDeferredResource(cells, "UCSItemCell", &XamlClosure_12.Build_14, context);
        AddDeferredResource(cells, "GroupRootCell", &XamlClosure_12.Build_16, context);
        AddDeferredResource(cells, "ImportRootCell", &XamlClosure_12.Build_18, context);
        AddDeferredResource(cells, "StoreRootCell", &XamlClosure_12.Build_20, context);
        AddDeferredResource(cells, "CloudPackRootCell", &XamlClosure_12.Build_22, context);
        AddDeferredResource(cells, "FavoriteSearchRootCell", &XamlClosure_12.Build_24, context);
        AddDeferredResource(cells, "RecentSearchRootCell", &XamlClosure_12.Build_26, context);
        AddDeferredResource(cells, "HistoryRootCell", &XamlClosure_12.Build_28, context);
        AddDeferredResource(cells, "PathRootCell", &XamlClosure_12.Build_30, context);
        AddDeferredResource(cells, "XferRootCell", &XamlClosure_12.Build_32, context);
        AddDeferredResource(cells, "WwiseRootCell", &XamlClosure_12.Build_34, context);
        AddDeferredResource(cells, "ModuleRootCell", &XamlClosure_12.Build_36, context);
        AddDeferredResource(cells, "BrowserModelCell", &XamlClosure_12.Build_38, context);
        AddDeferredResource(cells, "BrowserFolderItemCell", &XamlClosure_12.Build_40, context);
        AddDeferredResource(cells, "BrowserFileItemCell", &XamlClosure_12.Build_42, context);
        AddDeferredResource(cells, "CollectionModelCell", &XamlClosure_12.Build_44, context);
        AddDeferredResource(cells, "CollectionRootCell", &XamlClosure_12.Build_46, context);
        AddDeferredResource(cells, "CollectionRootEditCell", &XamlClosure_12.Build_48, context);
        AddDeferredResource(cells, "CollectionFolderItemCell", &XamlClosure_12.Build_50, context);
        AddDeferredResource(cells, "CollectionFolderEditCell", &XamlClosure_12.Build_52, context);
        AddDeferredResource(cells, "CollectionFileItemCell", &XamlClosure_12.Build_54, context);
        AddDeferredResource(cells, "ImportItemCell", &XamlClosure_12.Build_56, context);
        AddDeferredResource(cells, "ImportItemEditCell", &XamlClosure_12.Build_58, context);
        AddDeferredResource(cells, "ImportFolderCell", &XamlClosure_12.Build_60, context);
        AddDeferredResource(cells, "GroupItemCell", &XamlClosure_12.Build_62, context);
        AddDeferredResource(cells, "GroupItemEditCell", &XamlClosure_12.Build_64, context);
        AddDeferredResource(cells, "PSEChildItemCell", &XamlClosure_12.Build_66, context);
        AddDeferredResource(cells, "PSEItemCell", &XamlClosure_12.Build_68, context);
        AddDeferredResource(cells, "SESChildItemCell", &XamlClosure_12.Build_70, context);
        AddDeferredResource(cells, "SESItemCell", &XamlClosure_12.Build_72, context);
        AddDeferredResource(cells, "CloudPackItemCell", &XamlClosure_12.Build_74, context);
        AddDeferredResource(cells, "StoreItemCell", &XamlClosure_12.Build_76, context);
        AddDeferredResource(cells, "FavoriteSearchItemCell", &XamlClosure_12.Build_78, context);
        AddDeferredResource(cells, "RecentSearchItemCell", &XamlClosure_12.Build_80, context);
        AddDeferredResource(cells, "HistoryItemCell", &XamlClosure_12.Build_82, context);
        AddDeferredResource(cells, "PathItemCell", &XamlClosure_12.Build_84, context);
        AddDeferredResource(cells, "XferItemCell", &XamlClosure_12.Build_86, context);
        AddDeferredResource(cells, "WwiseItemCell", &XamlClosure_12.Build_88, context);
        AddDeferredResource(cells, "ModuleItemCell", &XamlClosure_12.Build_90, context);
        AddDeferredResource(cells, "TweakerRootCell", &XamlClosure_12.Build_92, context);
        AddDeferredResource(cells, "TweakerSlotItemCell", &XamlClosure_12.Build_95, context);

        // The pops run in reverse order of the pushes (tree grid, grid, view), and each EndInit
        // follows its pop.
        context.PopParent();
        ((ISupportInitialize)treeDataGrid).EndInit();
        context.PopParent();
        ((ISupportInitialize)grid).EndInit();
        context.PopParent();
        ((ISupportInitialize)view).EndInit();

        // The name scope is attached to the view and then completed, so names registered earlier
        // become findable from the view.
        NameScope.SetNameScope(view, context.AvaloniaNameScope);
        context.AvaloniaNameScope.Complete();
    }

    /// <summary>
    /// The dictionary is cast to ResourceDictionary, so any other IResourceDictionary
    /// implementation makes this throw an InvalidCastException. The builder is stored as a raw
    /// function pointer inside a factory that calls it on first lookup.
    /// </summary>
    private static unsafe void AddDeferredResource(IResourceDictionary resources, string key, delegate*<IServiceProvider, object> build, IServiceProvider context)
    {
        ((ResourceDictionary)resources).AddDeferred(key, XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)build, context));
    }

    /// <summary>
    /// The template is on the parent stack while its deferred content factory is created from the
    /// context, and it comes off the stack before it is added to the view, which keeps the stack
    /// balanced.
    /// </summary>
    private static unsafe void AddDataTemplate(CommonTreeDataGridView view, Type dataType, delegate*<IServiceProvider, object> build, XamlIlContext.Context<CommonTreeDataGridView> context)
    {
        var template = new DataTemplate();
        context.PushParent(template);
        template.DataType = dataType;
        template.Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Control>((nint)build, context);
        context.PopParent();
        view.DataTemplates.Add(template);
    }

    /// <summary>
    /// Attaches an event trigger with a single InvokeCommandAction to the target, so the named
    /// event runs the command found at commandPath.
    /// </summary>
    private static void AddCommandTrigger(Control target, string eventName, string commandPath)
    {
        var trigger = new EventTriggerBehavior();
        ((ISupportInitialize)trigger).BeginInit();
        trigger.EventName = eventName;
        var action = new InvokeCommandAction();
        ((ISupportInitialize)action).BeginInit();
        // The command binding resolves against the DataContext that the action sees through the
        // control it is attached to.
        action.Bind(InvokeCommandActionBase.CommandProperty, new Binding(commandPath));
        // The event args, for example the pointer args of a press, become the command parameter.
        action.PassEventArgsToCommand = true;
        ((ISupportInitialize)action).EndInit();
        trigger.Actions.Add(action);
        ((ISupportInitialize)trigger).EndInit();
        // The trigger is finished with EndInit before it joins the target's behavior collection.
        Interaction.GetBehaviors(target).Add(trigger);
    }
}
