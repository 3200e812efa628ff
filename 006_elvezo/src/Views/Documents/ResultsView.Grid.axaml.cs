using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using elvezo.Helper;
using elvezo.ViewModels.Documents;

namespace elvezo.Views.Documents;

public partial class ResultsView : UserControl
{
    /// <summary>
    /// The metadata columns of the results grid take their cells and editors from the per-column builders; the fields
    /// panel lists the columns with the column-list builders.
    /// </summary>
    protected override void OnInitialized()
    {
        base.OnInitialized();
        var grid = this.FindControl<BHDataGrid>("dataGridResults");
        SetColumnTemplates(grid, "description", CreateDescriptionText, CreateDescriptionEditor);
        SetColumnTemplates(grid, "category", CreateCategoryText, CreateCategoryEditor);
        SetColumnTemplates(grid, "subcategory", CreateSubcategoryText, CreateSubcategoryEditor);
        SetColumnTemplates(grid, "library", BuildLibraryCell, BuildLibraryEditor);
        // An Alt-press on a selected row starts a drag of the whole selection (its drop on a group or collection adds
        // the rows): the grid keeps the selection instead of narrowing it to the pressed row, and once the cell has
        // had the press the view model arms the drag (the grid handles a cell's press, so the grid-level press the
        // view model listens to never comes).
        bool AltPressOnSelection(PointerPressedEventArgs e) => Utils.IsAltKeyDown()
            && e.GetCurrentPoint(grid).Properties.IsLeftButtonPressed
            && (e.Source as Visual)?.FindAncestorOfType<DataGridRow>(true) is { } row && grid.SelectedItems.Contains(row.DataContext);
        grid.AddHandler(PointerPressedEvent, (_, e) => e.Handled |= AltPressOnSelection(e), RoutingStrategies.Tunnel);
        grid.AddHandler(PointerPressedEvent, (_, e) =>
        {
            if (AltPressOnSelection(e))
                (DataContext as ResultsViewModel)?.dataGridResults_PointerPressed.Execute(e);
        }, RoutingStrategies.Bubble, handledEventsToo: true);
        var fields = this.FindControl<ItemsControl>("listFields");
        fields.ItemsPanel = ColumnListItemsPanel;
        fields.ItemTemplate = ColumnListItemTemplate;
    }

    /// <summary>The view model opens the fields panel at the header that was right-clicked.</summary>
    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is ResultsViewModel vm)
            vm.PopUpFieldsPanel = this.FindControl<Popup>("popupFieldsPanel");
    }

    /// <summary>
    /// The column shows the field with <paramref name="cell"/> and edits it with <paramref name="editor"/>, whose focus
    /// the view model hears (playback pauses and the keys type into the editor while it has it).
    /// </summary>
    private void SetColumnTemplates(BHDataGrid grid, string field, Func<Control> cell, Func<Control> editor)
    {
        var column = (DataGridTemplateColumn)grid.Columns.First(c => (string)c.Header == field);
        column.CellTemplate = new FuncDataTemplate<object>((_, _) => cell());
        column.CellEditingTemplate = new FuncDataTemplate<object>((_, _) =>
        {
            var box = editor();
            box.GotFocus += (_, e) => (DataContext as ResultsViewModel)?.DataGridCellTextBoxGotFocusCommand.Execute(e);
            box.LostFocus += (_, e) => (DataContext as ResultsViewModel)?.DataGridCellTextBoxLostFocusCommand.Execute(e);
            return box;
        });
    }
}
