/*
 * Backs a dockable document that lists sounds in a BHDataGrid: SoundTable is the bound row
 * collection, SelectedSounds and SelectedIdx hold the selection, and a set of flags and computed
 * brushes drive column visibility, mini waveform colors and the font size menu. The constructor
 * turns each grid event into a ReactiveCommand, applies the stored font size, adds the instance to
 * Inst_List and makes it Instance. Font size and waveform colors live in the shared elvezoOptions.
 * A font size change is pushed to every instance in Inst_List, while brush changes reach the view
 * only through RefreshMiniWaveformBrushes. A SoundTable change handler finds the grid's horizontal
 * scrollbar once it exists. When that scrollbar nears its right end with auto paging off, the
 * handler requests the next page for PSENextSearchItem.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Models.TreeDataGrid;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using elvezo.Helper;
using elvezo.Model.Enum;
using elvezo.Models;
using elvezo.Services;
using Dock.Model.Mvvm.Controls;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Input;
using static elvezo.Helper.Utils;
namespace elvezo.ViewModels.Documents;

public partial class ResultsViewModel:Document
{
    public string PrevTitle = "";
    public BHDataGrid DataGrid;
    public Popup PopUpFieldsPanel;
    private Stopwatch _sw;
    public bool IsFromCollection = false;
    /// <summary>
    /// Starts at -1, before any entry of _SearchingHistory has a position.
    /// </summary>
    private int _SearchingHistoryPos = -1;
    private List<SearchHistoryModel> _SearchingHistory = new List<SearchHistoryModel>();
    private ObservableCollection<SoundViewModel> _SoundTable;
    private ObservableCollection<SoundViewModel> _BackSoundTable = new ObservableCollection<SoundViewModel>();
    private bool _IsEmptyDatabase = false;
    /// <summary>
    /// ResultsGrid Binding
    /// </summary>
    public ObservableCollection<SoundViewModel> SoundTable
    {
        get => _SoundTable;
        set { SetProperty(ref _SoundTable, value); }
    }
    /// <summary>
    /// Starts true, while IsEmptyDatabase starts false; they are separate flags and nothing here
    /// ties them together.
    /// </summary>
    private bool _IsVisibleEmptyDatabase = true;
    
    public bool IsVisibleEmptyDatabase
    {
        get => _IsVisibleEmptyDatabase;
        set { SetProperty(ref _IsVisibleEmptyDatabase, value); }
    }
    public bool IsEmptyDatabase
    {
        get => _IsEmptyDatabase;
        set { SetProperty(ref _IsEmptyDatabase, value); }
    }
    public bool bPreventPlay = false;
    public int columnIndex = 7;  // Always the actual WaveformColumn position in the BHDataGrid

    public bool bMiniWaveformSeekPending = false;
    public double dMiniWaveformPendingSeekRatio = -1;

    private int _PrevSelectedIdx = -1;
    private int _SelectedIdx = -1;
    /// <summary>
    /// Each assignment calls ClearMark, even when the value is unchanged. _PrevSelectedIdx keeps
    /// the last non-negative index, so setting 5 and then -1 to clear the selection leaves
    /// _PrevSelectedIdx at 5.
    /// </summary>
    public int SelectedIdx
    {
        get => _SelectedIdx;
        set
        {
            SetProperty(ref _SelectedIdx, value);
            ClearMark();
            if (value > -1)
            {
                _PrevSelectedIdx = value;
            }
        }
    }

    /// <summary>
    /// Ordered list of the selected sounds; element 0 is what SelectedSound reads and writes.
    /// </summary>
    public List<SoundViewModel> SelectedSounds = new List<SoundViewModel>();
    /// <summary>
    /// Works on element 0 only. With [A, B], setting null removes A and leaves [B], so
    /// SelectedSound then returns B. A non-null value overwrites index 0, or is added when the list
    /// is empty; other selected items are never touched.
    /// </summary>
    public SoundViewModel? SelectedSound
    {
        get => SelectedSounds == null || SelectedSounds.Count == 0 ? null : SelectedSounds![0];
        set
        {
            if (value == null)
            {
                if (SelectedSounds.Count > 0)
                {
                    SelectedSounds.Remove(SelectedSound);
                }
            }
            else
            {
                if (SelectedSounds.Count == 0)
                {
                    SelectedSounds.Add(value);
                }
                else
                {
                    SelectedSounds[0] = value;
                }
            }
        }
    }

    /// <summary>
    /// Returns early with no grid attached or a null sound. Scrolling happens only when the sound
    /// is in SoundTable and its index is within the grid's slots. SelectedItem is assigned either
    /// way, so a sound missing from the table (IndexOf gives -1) is still handed to the grid.
    /// </summary>
    public void SelectRowInDataGrid(SoundViewModel soundViewModel)
    {
        if (DataGrid == null || soundViewModel == null) return;
        int idx = SoundTable.IndexOf(soundViewModel);
        // Scroll to the row in a single call using its index.
        if (idx >= 0 && !DataGrid.IsSlotOutOfBounds(idx))
            DataGrid.ScrollSlotIntoView(0, idx, wantToBeFirst: false, isCheckVisible: false);
        // Set SelectedItem directly — BHDataGrid.DataGridNavigation handles row selection internally.
        DataGrid.SelectedItem = soundViewModel;
    }

    /// <summary>
    /// Last sort reported by the grid, stored by OnDataGridResult_Sorted; all three stay null until
    /// the first sort.
    /// </summary>
    ListSortDirection? _sortedDirection = null;
    BHDataGridColumn _sortedDataGridColumn = null;
    BHDataGridColumnHeader _sortedDataGridColumnHeader = null;

    /// <summary>
    /// Read from the options on every get, so a changed color reaches the view only after
    /// RefreshMiniWaveformBrushes raises a change notification.
    /// </summary>
    public IBrush MiniWaveformBrush => elvezoOptions.Instance.PersonalizeOption.GetWaveformColorBrush();
    public IBrush MiniWaveformStrokeBrush
    {
        get
        {
            IBrush fill = MiniWaveformBrush;
            if (fill is SolidColorBrush sfill)
            {
                Color c = sfill.Color;
                // Each channel moves 40% of the way to white: R=100 gives 100 + 155*0.4 = 162, and
                // 255 stays 255. The cast truncates, Math.Min caps at 255, and alpha is forced
                // opaque. A brush that is not a SolidColorBrush comes back unchanged.
                byte r = (byte)Math.Min(255, c.R + (255 - c.R) * 0.4);
                byte g = (byte)Math.Min(255, c.G + (255 - c.G) * 0.4);
                byte b = (byte)Math.Min(255, c.B + (255 - c.B) * 0.4);
                return new SolidColorBrush(Color.FromArgb(255, r, g, b), 1.0);
            }
            return fill;
        }
    }
    // Lighter version of the meter color for the playhead
    public IBrush MiniWaveformPlayheadBrush
    {
        get
        {
            IBrush meter = elvezoOptions.Instance.PersonalizeOption.GetMeterColorBrush();
            if (meter is SolidColorBrush sm)
            {
                Color c = sm.Color;
                // Same lightening at 50%: R=100 gives 100 + 155*0.5 = 177.5, truncated to 177.
                // Alpha is again forced to 255, and a brush that is not a SolidColorBrush is
                // returned as is.
                byte r = (byte)Math.Min(255, c.R + (255 - c.R) * 0.5);
                byte g = (byte)Math.Min(255, c.G + (255 - c.G) * 0.5);
                byte b = (byte)Math.Min(255, c.B + (255 - c.B) * 0.5);
                return new SolidColorBrush(Color.FromArgb(255, r, g, b), 1.0);
            }
            return meter;
        }
    }

    public bool IsArtworkColumnVisible
    {
        get
        {
            // The free version always hides the column. Otherwise a missing option object, header
            // list or "art" entry counts as visible, and only an entry with IsVisible false hides
            // it.
            if (MainWindowViewModel.Instance.IsFreeVersion) return false;
            var art = elvezoOptions.Instance.ResultListHeaderOption?
                .HeaderOptions?.FirstOrDefault(x => x.Name == "art");
            return art == null ? true : art.IsVisible;
        }
    }

    public bool IsMiniWaveformColumnVisible
    {
        get
        {
            // Same rule as IsArtworkColumnVisible, keyed on the "waveform" header entry.
            if (MainWindowViewModel.Instance.IsFreeVersion) return false;
            var waveform = elvezoOptions.Instance.ResultListHeaderOption?
                .HeaderOptions?.FirstOrDefault(x => x.Name == "waveform");
            return waveform == null ? true : waveform.IsVisible;
        }
    }

    /// <summary>
    /// The three brush properties have no backing fields or setters, so bindings re-read them only
    /// when these notifications fire; call this after the personalize colors change.
    /// </summary>
    public void RefreshMiniWaveformBrushes()
    {
        OnPropertyChanged("MiniWaveformBrush");
        OnPropertyChanged("MiniWaveformStrokeBrush");
        OnPropertyChanged("MiniWaveformPlayheadBrush");
    }

    private Control _TargetControl;
    private Avalonia.Point _leftDownPos = new Avalonia.Point(0, 0);
    public POINTER_STATUS MouseStatusOnDataGrid;
    public Control TargetControl
    {
        get => _TargetControl;
        set { SetProperty(ref _TargetControl, value); }
    }
    private bool _IsVisibleFieldsPanel = false;
    /// <summary>
    /// The overlay flag is written on every assignment, even when SetProperty finds the value
    /// unchanged, so the overlay always follows the last value set here.
    /// </summary>
    public bool IsVisibleFieldsPanel
    {
        get => _IsVisibleFieldsPanel;
        set {
            SetProperty(ref _IsVisibleFieldsPanel, value);
            MainWindowViewModel.Instance.IsVisibleOverlay = value;
        }
    }

    private bool _IsResultsFocusable = true;
    public bool IsResultsFocusable
    {
        get => _IsResultsFocusable;
        set{ SetProperty(ref _IsResultsFocusable, value); }
    }

    public double ResultsListFontSize
    {
        get => elvezoOptions.Instance.MainOption.ResultsListFontSize;
        // SetProperty takes a ref here, so the value is written straight into the option object.
        // This requires ResultsListFontSize to be a field, not a property. Every results list shows
        // that one option, so each is told of a change (SetProperty tells only this one).
        set
        {
            // Inst_List includes this instance too, so it receives the notification a second time
            // from the loop.
            if (SetProperty(ref elvezoOptions.Instance.MainOption.ResultsListFontSize, value))
                foreach (var vm in Inst_List) vm.OnPropertyChanged(nameof(ResultsListFontSize));
        }
    }

    private bool _IsCheckedFontSize10 = false;
    /// <summary>
    /// Nine independent flags, one per menu size; OnChangeFontSize clears them all and then sets
    /// exactly one.
    /// </summary>
    public bool IsCheckedFontSize10
    {
        get => _IsCheckedFontSize10;
        set { SetProperty(ref _IsCheckedFontSize10, value); }
    }
    private bool _IsCheckedFontSize11 = false;
    public bool IsCheckedFontSize11
    {
        get => _IsCheckedFontSize11;
        set { SetProperty(ref _IsCheckedFontSize11, value); }
    }
    private bool _IsCheckedFontSize12 = false;
    public bool IsCheckedFontSize12
    {
        get => _IsCheckedFontSize12;
        set { SetProperty(ref _IsCheckedFontSize12, value); }
    }
    private bool _IsCheckedFontSize14 = false;
    public bool IsCheckedFontSize14
    {
        get => _IsCheckedFontSize14;
        set { SetProperty(ref _IsCheckedFontSize14, value); }
    }
    private bool _IsCheckedFontSize16 = false;
    public bool IsCheckedFontSize16
    {
        get => _IsCheckedFontSize16;
        set { SetProperty(ref _IsCheckedFontSize16, value); }
    }
    private bool _IsCheckedFontSize18 = false;
    public bool IsCheckedFontSize18
    {
        get => _IsCheckedFontSize18;
        set { SetProperty(ref _IsCheckedFontSize18, value); }
    }
    private bool _IsCheckedFontSize20 = false;
    public bool IsCheckedFontSize20
    {
        get => _IsCheckedFontSize20;
        set { SetProperty(ref _IsCheckedFontSize20, value); }
    }
    private bool _IsCheckedFontSize22 = false;
    public bool IsCheckedFontSize22
    {
        get => _IsCheckedFontSize22;
        set { SetProperty(ref _IsCheckedFontSize22, value); }
    }
    private bool _IsCheckedFontSize24 = false;
    public bool IsCheckedFontSize24
    {
        get => _IsCheckedFontSize24;
        set { SetProperty(ref _IsCheckedFontSize24, value); }
    }
    /// <summary>
    /// Read once, when the view model is created: 30 when the general option is on, otherwise 1. A
    /// later change of the option does not update this field.
    /// </summary>
    int _IsExpandRowsDynamically = elvezoOptions.Instance.GeneralOption.IsExpandRowsDynamically? 30: 1;
    public int IsExpandRowsDynamically
    {
        get => _IsExpandRowsDynamically;
        set
        {
            SetProperty(ref _IsExpandRowsDynamically, value);
        }
    }
    public ICommand ShowAllFieldsCommand { get; }
    public ICommand ResetToDefaultsCommand { get; }
    private string _showFolderContents = "";
    /// <summary>
    /// Bound from the view. The constructor assigns each get-only command, and the grid passes its
    /// event args as the command parameter.
    /// </summary>
    public ICommand dataGridResults_Sorted { get; }
    public ICommand dataGridResults_SelectionChanged { get; }
    public ICommand dataGridResults_SelectionPrevChanged { get; }
    public ICommand dataGridResults_SelectionPostChanged { get; }
    public ICommand dataGridResults_CellPointerPressed { get; }
    public ICommand dataGridResults_CellPointerReleased { get; }
    public ICommand dataGridResults_ColumnDisplayIndexChanged { get; }
    public ICommand dataGridResults_ColumnResizingCommand { get; }
    public ICommand dataGridResults_ColumnReordered { get; }
    public ICommand dataGridResults_KeyUpCommand { get; }
    public ICommand dataGridResults_PointerPressed { get; }
    public ICommand dataGridResults_PointerMoved { get; }
    public ICommand dataGridResults_PointerReleased { get; }
    public ICommand dataGridResults_PointerExited { get; }
    public ICommand DataGridCanCellEditingCommand { get; set; }
    public ICommand DataGridBeginningEditCommand { get; set; }
    public ICommand DataGridCellEditEndedCommand { get; set; }
    public ICommand DataGridCellEditEndingCommand { get; set; }
    public ICommand CellPreparingCellForEditCommand { get; set; }
    public ICommand DataGridCellTextBoxGotFocusCommand { get; set; }
    public ICommand DataGridCellTextBoxLostFocusCommand { get; set; }
    public ICommand LoadedCommand { get; }
    public ICommand ChangeFontCommand { get; }

    /// <summary>
    /// Found lazily in the SoundTable change handler; stays null until a horizontal scrollbar
    /// exists in the grid's visual tree.
    /// </summary>
    ScrollBar? _dataGridHScrollViewer = null;
    /// <summary>
    /// Last horizontal scroll value above 10; stays -1 until such a value is seen.
    /// </summary>
    double _prevDataGridHScrollValue = -1;

    /// <summary>
    /// Guards automatic paging. It is set before a PSE request starts and cleared by that request's
    /// completion callback, so repeated scroll events near the edge start only one request.
    /// </summary>
    bool _IsNextSearching = false;

    private ObservableCollection<ResultsListHeaderOptionViewModel> _FieldItems = new();
    /// <summary>
    /// BHDataGrid Configuration Binding
    /// </summary>
    public ObservableCollection<ResultsListHeaderOptionViewModel> FieldItems
    {
        get => _FieldItems;
        set { SetProperty(ref _FieldItems, value); }
    }
    /// <summary>
    /// Only records the column, direction and header; SoundTable itself is not re-sorted here.
    /// </summary>
    private void OnDataGridResult_Sorted(BHDataGridColumnSortEventArgs args)
    {
        _sortedDataGridColumn = args.Column;
        _sortedDirection = args.SortDirection;
        _sortedDataGridColumnHeader = args.ColumnHeader;
    }

    private SoundViewModel? _PrevSoundViewModel = null;
    private SoundViewModel? _PlayingSoundVM = null;
    public bool IsDragging = false;
    int _prevLastVisibleSlot = 0;
    public bool IsDnDFromResults = false;

    public bool IsFromUCS = false;
    bool _isGroupContextMenuOpened = false;

    public bool IsRemoveRecords = false;
    public bool IsPSESearch = false;
    bool _isForceSearch = false;
    CancellationTokenSource? _CancellationToken = null;
    long _currentSearchId = 0;
    public elvezo.Models.NodeTree.StoreItem? PSENextSearchItem = null;
    long _cloudRecords = 0;
    public long LocalRecordCount = 0;
    /// <summary>
    /// Does nothing while no grid is attached.
    /// </summary>
    public void SelectAllRecords()
    {
        if (DataGrid != null)
            DataGrid.SelectAll();
    }
    /// <summary>
    /// Resets all font size selection checkbox values to FALSE
    /// </summary>
    private void ResetFontSize()
    {
        IsCheckedFontSize10 = false;
        IsCheckedFontSize11 = false;
        IsCheckedFontSize12 = false;
        IsCheckedFontSize14 = false;
        IsCheckedFontSize16 = false;
        IsCheckedFontSize18 = false;
        IsCheckedFontSize20 = false;
        IsCheckedFontSize22 = false;
        IsCheckedFontSize24 = false;
    }
    /// <summary>
    /// Stores the size in the shared option through ResultsListFontSize, then checks the matching
    /// flag. The switch compares the double with whole-number constants, so 13 or 10.5 fall to
    /// default. In that case the 12 box is checked while the stored size stays 13 or 10.5.
    /// </summary>
    private void OnChangeFontSize(double fontSize)
    {
        ResultsListFontSize = fontSize;
        ResetFontSize();
        switch (fontSize)
        {
            case 10:
                IsCheckedFontSize10 = true;
                break;
            case 11:
                IsCheckedFontSize11 = true;
                break;
            case 12:
                IsCheckedFontSize12 = true;
                break;
            case 14:
                IsCheckedFontSize14 = true;
                break;
            case 16:
                IsCheckedFontSize16 = true;
                break;
            case 18:
                IsCheckedFontSize18 = true;
                break;
            case 20:
                IsCheckedFontSize20 = true;
                break;
            case 22:
                IsCheckedFontSize22 = true;
                break;
            case 24:
                IsCheckedFontSize24 = true;
                break;
            default:
                IsCheckedFontSize12 = true;
                break;
        }
    }

    /// <summary>
    /// Pre-order depth-first walk of every visual below the one passed in, excluding that visual
    /// itself. Each level is a nested lazy iterator, so a FirstOrDefault over it stops at the first
    /// match without visiting the rest of the tree.
    /// </summary>
    private IEnumerable<Avalonia.Visual> GetVisualDescendants(Avalonia.Visual visual)
    {
        foreach (Avalonia.Visual child in visual.GetVisualChildren())
        {
            yield return child;
            foreach (Avalonia.Visual descendant in GetVisualDescendants(child))
            {
                yield return descendant;
            }
        }
    }

    /// <summary>
    /// Initial and maximum count are both 1, so at most one caller holds it at a time.
    /// </summary>
    private readonly System.Threading.SemaphoreSlim _updateLock
        = new System.Threading.SemaphoreSlim(1, 1);

    private BHDataGrid _resultsGrid = null;

    /// <summary>
    /// SoundTable is created first so that the CollectionChanged handler at the end attaches to it.
    /// A collection assigned later through SoundTable gets no such handler.
    /// </summary>
    public ResultsViewModel()
    {
        SoundTable = new ObservableCollection<SoundViewModel>();

        // ReactiveCommand.Create wraps each handler as a synchronous command whose parameter is
        // the grid's event args.
        dataGridResults_Sorted = ReactiveCommand.Create<BHDataGridColumnSortEventArgs>(OnDataGridResult_Sorted);
        dataGridResults_SelectionChanged = ReactiveCommand.Create<SelectionChangedEventArgs>(OnDataGridResult_SelectionChanged);
        dataGridResults_SelectionPrevChanged = ReactiveCommand.Create<SelectionChangedEventArgs>(OnDataGridResult_SelectionPrevChanged);
        dataGridResults_SelectionPostChanged = ReactiveCommand.Create<SelectionChangedEventArgs>(OnDataGridResult_SelectionPostChanged);
        dataGridResults_CellPointerPressed = ReactiveCommand.Create<BHDataGridCellPointerPressedEventArgs>(OnDataGridResult_CellPointerPressed);
        dataGridResults_CellPointerReleased = ReactiveCommand.Create<BHDataGridCellPointerReleasedEventArgs>(OnDataGridResult_CellPointerReleased);
        dataGridResults_ColumnDisplayIndexChanged = ReactiveCommand.Create<BHDataGridColumnEventArgs>(OnDataGridResult_ColumnDisplayIndexChanged);
        dataGridResults_ColumnReordered = ReactiveCommand.Create<BHDataGridColumnEventArgs>(OnDataGridResult_ColumnReordered);
        dataGridResults_ColumnResizingCommand = ReactiveCommand.Create<BHDataGridColumnResizingEventArgs>(OnDataGridResult_ColumnResizing);
        dataGridResults_KeyUpCommand = ReactiveCommand.Create<KeyEventArgs>(OnDataGridResult_KeyUp);
        dataGridResults_PointerPressed = ReactiveCommand.Create<PointerPressedEventArgs>(OnDataGridResult_PointerPressed);
        dataGridResults_PointerMoved = ReactiveCommand.Create<PointerEventArgs>(OnDataGridResult_PointerMoved);
        dataGridResults_PointerExited = ReactiveCommand.Create<PointerEventArgs>(OnDataGridResult_PointerExited);
        dataGridResults_PointerReleased = ReactiveCommand.Create<PointerReleasedEventArgs>(OnDataGridResult_PointerReleased);
        LoadedCommand = ReactiveCommand.Create<Avalonia.Interactivity.RoutedEventArgs>(OnLoaded);
        DataGridCanCellEditingCommand = ReactiveCommand.Create<BHDataGridBeginningEditEventArgs>(OnDataGridCanCellEditing);
        DataGridBeginningEditCommand = ReactiveCommand.Create<BHDataGridBeginningEditEventArgs>(OnDataGridBeginningEdit);
        DataGridCellEditEndedCommand = ReactiveCommand.Create<BHDataGridCellEditEndedEventArgs>(OnDataGridCellEditEnded);
        DataGridCellEditEndingCommand = ReactiveCommand.Create<BHDataGridCellEditEndingEventArgs>(OnDataGridCellEditEnding);
        CellPreparingCellForEditCommand = ReactiveCommand.Create<BHDataGridPreparingCellForEditEventArgs>(OnCellPreparingCellForEdit);
        // Focus in a cell text box pauses playback and resets the key gestures for typing. The
        // lost-focus command sets them again, so the two are meant to fire as a pair.
        DataGridCellTextBoxGotFocusCommand = ReactiveCommand.Create<object>((ee) =>
        {
            SoundPlayer.Instance.Pause();
            HasFocus = true;
            MainWindowViewModel.Instance.KeyBindingService.ResetGestureForTextBox();
        }); 
        DataGridCellTextBoxLostFocusCommand = ReactiveCommand.Create<object>((ee) =>
        {
            HasFocus = false;
            MainWindowViewModel.Instance.KeyBindingService.SetGestureForTextBox();
        });
        ShowAllFieldsCommand = ReactiveCommand.Create(OnShowAllFields);
        ResetToDefaultsCommand = ReactiveCommand.Create(OnResetToDefault);
        ChangeFontCommand = ReactiveCommand.Create<double>(OnChangeFontSize);
        // Applies the stored size so that the matching checkbox starts checked; the size itself is
        // written back with the same value.
        OnChangeFontSize(elvezoOptions.Instance.MainOption.ResultsListFontSize);

        // Registering here lets the ResultsListFontSize setter reach this instance. Instance then
        // refers to the most recently constructed results view model.
        Inst_List.Add(this);
        _sw = new Stopwatch();
        _sw.Start();
        Instance = this;
        // Runs on every add, remove, replace, move or reset in this SoundTable.
        SoundTable.CollectionChanged += (s, e) =>
        {
            // Any change to the rows resets the pointer state on the grid.
            MouseStatusOnDataGrid = POINTER_STATUS.None;
            // Only ever clears IsEmptyDatabase; a table that becomes empty does not set it back to
            // true here.
            if (SoundTable.Count > 0)
            {
                IsEmptyDatabase = false;
            }

            // The scrollbar lookup runs lazily on collection changes, because DataGrid may still
            // be null when the constructor runs. Once a scrollbar is found the field is non-null,
            // so the value handler is attached once per grid. If none is found, the search repeats on
            // each later change.
            if (_dataGridHScrollViewer == null && DataGrid != null)
            {
                // Find the horizontal scrollbar by orientation
                // BHDataGrid contains 2 ScrollBars: vertical and horizontal
                _dataGridHScrollViewer = GetVisualDescendants(DataGrid).OfType<ScrollBar>()
                    .FirstOrDefault(sb => sb.Orientation == Orientation.Horizontal);

                // If no horizontal scrollbar is found yet, the field stays null and the search is
                // retried on the next collection change.
                if (_dataGridHScrollViewer != null)
                {
                    _dataGridHScrollViewer.PropertyChanged += (sender, a) =>
                    {
                        // Reacts only to Value changes, not to other scrollbar properties such as
                        // Maximum.
                        if (a.Property == ScrollBar.ValueProperty)
                        {
                            var currentValue = _dataGridHScrollViewer.Value;
                            var maxValue = _dataGridHScrollViewer.Maximum;

                            // Remember the previous value if it's not near the edge
                            if (currentValue > 10)
                            {
                                _prevDataGridHScrollValue = currentValue;
                            }

                            // Only trigger auto-search if:
                            // 1. Near the edge (>90%)
                            // 2. Not already searching
                            // 3. PSENextSearchItem exists
                            if (currentValue >= maxValue - (maxValue / 10) &&
                                !_IsNextSearching && PSENextSearchItem != null )
                            {
                                // Both branches run only with auto paging off. The child item type
                                // is tested first, so an item matching both types takes the child
                                // search. For any other item type neither branch runs, and
                                // _IsNextSearching stays false.
                                if (PSENextSearchItem is elvezo.Models.NodeTree.PSEChildItem childItem && !elvezoOptions.Instance.CPMOption.IsAutoPaging)
                                {
                                    _IsNextSearching = true;
                                    // The completion callback clears the guard, so the next scroll
                                    // to the edge can page again.
                                    DoPSEChildSearch(childItem, false, true, () => _IsNextSearching = false);
                                }
                                else if (PSENextSearchItem is elvezo.Models.NodeTree.PSEItem cItem && !elvezoOptions.Instance.CPMOption.IsAutoPaging)
                                {
                                    _IsNextSearching = true;
                                    // Passes the current row count of SoundTable along with the
                                    // item, and the callback clears the guard when the search
                                    // completes.
                                    DoPSESearch(cItem, true, () => _IsNextSearching = false, SoundTable.Count);
                                }
                            }
                        }
                    };
                }
            }
        };
    }

}
