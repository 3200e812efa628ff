using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Concurrency;
using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Controls.Models.TreeDataGrid;
using Avalonia.Input;
using elvezo.Helper;
using elvezo.Model.Interface;
using elvezo.ViewModels.Documents;
using ReactiveUI;

namespace elvezo.ViewModels.PeekTree;

/// <summary>
/// The tree of the peek panel: the sections the panel shows, one row per node. Releasing the
/// pointer on a node puts it into the search bar as a block and runs the search.
/// </summary>
public class PeekTreeDataGridViewModel : ReactiveObject
{
    private readonly ObservableCollection<IChildItemBase> _items = new ObservableCollection<IChildItemBase>();

    /// <summary>
    /// The sections shown, in order.
    /// </summary>
    public ObservableCollection<IChildItemBase> Items => _items;

    public HierarchicalTreeDataGridSource<IChildItemBase> PeekTreeData { get; }

    public ICommand PointerPressedCommand { get; }
    public ICommand PointerReleasedCommand { get; }
    public ICommand PointerMovedCommand { get; }
    public ICommand PointerExitedCommand { get; }

    public PeekTreeDataGridViewModel()
    {
        var column = new MyTemplateColumn<IChildItemBase>(
            "Name",
            "",
            null,
            new GridLength(1, GridUnitType.Star),
            new TemplateColumnOptions<IChildItemBase> { IsTextSearchEnabled = false });

        PeekTreeData = new HierarchicalTreeDataGridSource<IChildItemBase>(_items)
        {
            Columns =
            {
                new HierarchicalExpanderColumn<IChildItemBase>(
                    column,
                    x => x.Children,
                    x => x.Children.Count > 0,
                    x => x.IsExpanded),
            }
        };
        PeekTreeData.RowSelection!.SingleSelect = true;

        PointerPressedCommand = ReactiveCommand.Create<PointerPressedEventArgs>(_ => { });
        PointerReleasedCommand = ReactiveCommand.Create<PointerReleasedEventArgs>(OnPointerReleased);
        PointerMovedCommand = ReactiveCommand.Create<PointerEventArgs>(_ => { });
        PointerExitedCommand = ReactiveCommand.Create<PointerEventArgs>(_ => { });
    }

    /// <summary>
    /// Shows a section; without Ctrl/Cmd held it replaces the sections shown.
    /// </summary>
    public void Show(IChildItemBase section)
    {
        if (section == null)
            return;
        if (!Utils.IsCtrlOrCMDKeyDown())
            _items.Clear();
        if (!_items.Contains(section))
            _items.Add(section);
    }

    private void OnPointerReleased(PointerReleasedEventArgs e)
    {
        if (e.InitialPressMouseButton != MouseButton.Left)
            return;
        IChildItemBase item = PeekTreeData.RowSelection?.SelectedItem;
        // The section headers are not search blocks.
        if (item == null || _items.Contains(item))
            return;
        item.PutIntoSearchBlock();
        RxApp.MainThreadScheduler.Schedule(() => ResultsViewModel.Instance?.DoSearch(false));
    }

    public void CheckPermissionForCloudPackMarketPlace()
    {
        RxApp.MainThreadScheduler.Schedule(() =>
        {
            Utils.ShowInfoMessage(LogEventType.WARNING, "CloudPacks Marketplace:", "Searching the CPM store is not available just yet.");
        });
    }
}
