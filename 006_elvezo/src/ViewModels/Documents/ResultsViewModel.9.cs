/*
 * Backs the results grid of a document tab: it holds the sound rows in SoundTable, turns grid
 * events into ReactiveUI commands, and runs cell editing, including file renames and database and
 * metadata writes. The constructor wires every command and then attaches a CollectionChanged
 * handler. That handler finds a vertical scrollbar in the grid's visual tree and requests the next
 * page of PSE results when the user scrolls near the bottom. Cell editing runs in order: the
 * can-edit check, then the beginning-edit snapshot, then the edit-ended commit. Font-size check
 * marks are kept in step with the font size stored in the shared options object.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Threading;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using elvezo.Database;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.Model.Enums;
using elvezo.Model.Services;
using elvezo.Models;
using elvezo.Models.NodeTree;
using elvezo.Services;
using elvezo.Views;
using elvezo.Views.AJA;
using elvezo.Views.Documents;
using Dock.Model.Mvvm.Controls;
using ReactiveUI;
using static elvezo.Helper.Utils;
using static elvezo.Models.fsJob;
using static elvezo.ViewModels.Documents.MessageBoxInfoViewModel;
using static elvezo.ViewModels.MainWindowViewModel;
using static elvezo.ViewModels.TagEditorViewModel;

namespace elvezo.ViewModels.Documents;

public partial class ResultsViewModel : Document
{
    public string PrevTitle = "";

    public bool IsFromCollection;
    private List<SearchHistoryModel> _SearchingHistory = new();
    /// <summary>
    /// Current position within _SearchingHistory.
    /// </summary>
    private int _SearchingHistoryPos;
    private ObservableCollection<SoundViewModel> _SoundTable = new();
    /// <summary>
    /// A second row collection kept beside SoundTable.
    /// </summary>
    private ObservableCollection<SoundViewModel> _BackSoundTable = new();

    private bool _IsEmptyDatabase;
    private bool _IsVisibleEmptyDatabase = true;

    /// <summary>
    /// Flag that blocks playback.
    /// </summary>
    private bool bPreventPlay;

    /// <summary>
    /// Grid the view hands in; the scrollbar lookup in the constructor waits until this is set.
    /// </summary>
    public BHDataGrid DataGrid;

    private Control _TargetControl;
    private bool _IsVisibleFieldsPanel;

    public Popup PopUpFieldsPanel;

    private Stopwatch _sw;

    private bool _IsNextSearching;
    /// <summary>
    /// Holds the first vertical ScrollBar found under DataGrid; null until the lookup succeeds.
    /// </summary>
    private ScrollBar _dataGridHScrollViewer;
    /// <summary>
    /// Last scroll value above 10, so values near the top are never recorded.
    /// </summary>
    private double _prevDataGridHScrollValue;

    private SoundViewModel _PlayingSoundVM;
    public POINTER_STATUS MouseStatusOnDataGrid;
    public bool IsDragging;
    private int _prevLastVisibleSlot;
    public bool IsDnDFromResults;
    public bool IsFromUCS;
    private bool _isGroupContextMenuOpened;
    public bool IsRemoveRecords;
    public bool IsPSESearch;
    private bool _isForceSearch;
    /// <summary>
    /// Cancellation source for asynchronous work on this view model.
    /// </summary>
    private CancellationTokenSource _CancellationToken;
    /// <summary>
    /// The PSE item whose next page is loaded when scrolling reaches the bottom; null turns scroll
    /// paging off.
    /// </summary>
    public StoreItem PSENextSearchItem;
    private long _cloudRecords;
    public long LocalRecordCount;
    private BHDataGrid _resultsGrid;

    /// <summary>
    /// Each grid event gets its own command so the view can bind to it; every handler is a private
    /// On... method.
    /// </summary>
    public ResultsViewModel()
    {
        SoundTable = new ObservableCollection<SoundViewModel>();
        dataGridResults_Sorted = ReactiveCommand.Create<BHDataGridColumnSortEventArgs>(OnDataGridResult_Sorted);
        dataGridResults_SelectionChanged =
            ReactiveCommand.Create<SelectionChangedEventArgs>(OnDataGridResult_SelectionChanged);
        dataGridResults_SelectionPrevChanged =
            ReactiveCommand.Create<SelectionChangedEventArgs>(OnDataGridResult_SelectionPrevChanged);
        dataGridResults_SelectionPostChanged =
            ReactiveCommand.Create<SelectionChangedEventArgs>(OnDataGridResult_SelectionPostChanged);
        dataGridResults_CellPointerPressed =
            ReactiveCommand.Create<BHDataGridCellPointerPressedEventArgs>(OnDataGridResult_CellPointerPressed);
        dataGridResults_CellPointerReleased =
            ReactiveCommand.Create<BHDataGridCellPointerReleasedEventArgs>(OnDataGridResult_CellPointerReleased);
        dataGridResults_ColumnDisplayIndexChanged =
            ReactiveCommand.Create<BHDataGridColumnEventArgs>(OnDataGridResult_ColumnDisplayIndexChanged);
        dataGridResults_ColumnReordered = ReactiveCommand.Create<BHDataGridColumnEventArgs>(OnDataGridResult_ColumnReordered);
        dataGridResults_ColumnResizingCommand =
            ReactiveCommand.Create<BHDataGridColumnResizingEventArgs>(OnDataGridResult_ColumnResizing);
        dataGridResults_KeyUpCommand = ReactiveCommand.Create<KeyEventArgs>(OnDataGridResult_KeyUp);
        dataGridResults_PointerPressed = ReactiveCommand.Create<PointerPressedEventArgs>(OnDataGridResult_PointerPressed);
        dataGridResults_PointerMoved = ReactiveCommand.Create<PointerEventArgs>(OnDataGridResult_PointerMoved);
        dataGridResults_PointerExited = ReactiveCommand.Create<PointerEventArgs>(OnDataGridResult_PointerExited);
        dataGridResults_PointerReleased = ReactiveCommand.Create<PointerReleasedEventArgs>(OnDataGridResult_PointerReleased);
        LoadedCommand = ReactiveCommand.Create<RoutedEventArgs>(OnLoaded);
        DataGridCanCellEditingCommand = ReactiveCommand.Create<BHDataGridBeginningEditEventArgs>(OnDataGridCanCellEditing);
        DataGridBeginningEditCommand = ReactiveCommand.Create<BHDataGridBeginningEditEventArgs>(OnDataGridBeginningEdit);
        DataGridCellEditEndedCommand = ReactiveCommand.Create<BHDataGridCellEditEndedEventArgs>(OnDataGridCellEditEnded);
        DataGridCellEditEndingCommand = ReactiveCommand.Create<BHDataGridCellEditEndingEventArgs>(OnDataGridCellEditEnding);
        CellPreparingCellForEditCommand =
            ReactiveCommand.Create<BHDataGridPreparingCellForEditEventArgs>(OnCellPreparingCellForEdit);
        // Pauses playback and marks the view model as focused while a cell text box is being
        // edited.
        DataGridCellTextBoxGotFocusCommand = ReactiveCommand.Create<object>(ee =>
        {
            SoundPlayer.Instance.Pause();
            HasFocus = true;
            MainWindowViewModel.Instance.KeyBindingService.ResetGestureForTextBox();
        });
        // Paired with the got-focus command, so the key binding service is switched back when cell
        // text editing ends; keep the two calls matched.
        DataGridCellTextBoxLostFocusCommand = ReactiveCommand.Create<object>(ee =>
        {
            HasFocus = false;
            MainWindowViewModel.Instance.KeyBindingService.SetGestureForTextBox();
        });
        ShowAllFieldsCommand = ReactiveCommand.Create(OnShowAllFields);
        ResetToDefaultsCommand = ReactiveCommand.Create(OnResetToDefault);
        ChangeFontCommand = ReactiveCommand.Create<double>(OnChangeFontSize);

        // Runs once at construction so the check marks match the font size already stored in the
        // options.
        OnChangeFontSize(elvezoOptions.Instance.MainOption.ResultsListFontSize);

        Inst_List.Add(this);

        _sw = new Stopwatch();
        _sw.Start();

        // Each newly built instance replaces Instance; earlier ones stay reachable through
        // Inst_List.
        Instance = this;

        // Runs on every add, remove or reset of SoundTable, and only while the constructor's
        // collection is still the one assigned.
        SoundTable.CollectionChanged += (s, e) =>
        {
            MouseStatusOnDataGrid = elvezo.Model.Enum.POINTER_STATUS.NORMAL;

            if (SoundTable.Count > 0)
            {
                // Only ever clears the empty flag here; an emptied table does not set it back to
                // true.
                IsEmptyDatabase = false;
            }

            // The scrollbar exists only once the grid's visual tree is built, so the lookup is
            // retried on each collection change until it finds one; the scroll handler is then
            // attached just once.
            if (_dataGridHScrollViewer == null)
            {
                if (DataGrid != null)
                {
                    _dataGridHScrollViewer = GetVisualDescendants(DataGrid)
                        .OfType<ScrollBar>()
                        .FirstOrDefault(sb => sb.Orientation == Avalonia.Layout.Orientation.Vertical);

                    if (_dataGridHScrollViewer != null)
                    {
                        // Subscribe to ScrollBar.ValueProperty to detect scrolling
                        _dataGridHScrollViewer.PropertyChanged += (sender, a) =>
                        {
                            if (a.Property == RangeBase.ValueProperty)
                            {
                                if (_dataGridHScrollViewer.Value > 10)
                                {
                                    _prevDataGridHScrollValue = _dataGridHScrollViewer.Value;
                                }

                                // Fires in the last tenth of the range; with Maximum 1000 any
                                // value from 900 up qualifies.
                                if (_dataGridHScrollViewer.Value >=
                                    _dataGridHScrollViewer.Maximum - _dataGridHScrollViewer.Maximum / 10)
                                {
                                    // _IsNextSearching stops repeated scroll events from starting
                                    // a second page request while one is still running; each
                                    // search callback clears it.
                                    if (!_IsNextSearching && PSENextSearchItem != null)
                                    {
                                        // A child item is checked first and returns at once. Both
                                        // branches run only when auto paging is off.
                                        if (PSENextSearchItem is PSEChildItem pSEChild &&
                                            !elvezoOptions.Instance.CPMOption.IsAutoPaging)
                                        {
                                            _IsNextSearching = true;
                                            DoPSEChildSearch(pSEChild, false, true, () => { _IsNextSearching = false; });
                                            return;
                                        }

                                        if (PSENextSearchItem is PSEItem pSE && !elvezoOptions.Instance.CPMOption.IsAutoPaging)
                                        {
                                            _IsNextSearching = true;
                                            // Passes the current row count along with the item.
                                            DoPSESearch(pSE, true,
                                                () => { _IsNextSearching = false; }, SoundTable.Count);
                                        }
                                    }
                                }
                            }
                        };
                    }
                }
            }
        };
    }

    /// <summary>
    /// Walks the visual tree depth first, yielding each child before its own descendants, and does
    /// so lazily, so FirstOrDefault stops at the first match.
    /// </summary>
    private IEnumerable<Avalonia.Visual> GetVisualDescendants(Avalonia.Visual visual)
    {
        foreach (var child in visual.GetVisualChildren())
        {
            yield return child;
            foreach (var descendant in GetVisualDescendants(child))
            {
                yield return descendant;
            }
        }
    }

    public ObservableCollection<SoundViewModel> SoundTable
    {
        get => _SoundTable;
        set => SetProperty(ref _SoundTable, value);
    }

    public bool IsVisibleEmptyDatabase
    {
        get => _IsVisibleEmptyDatabase;
        set => SetProperty(ref _IsVisibleEmptyDatabase, value);
    }

    public bool IsEmptyDatabase
    {
        get => _IsEmptyDatabase;
        set => SetProperty(ref _IsEmptyDatabase, value);
    }

    private int _PrevSelectedIdx = -1;
    private int _SelectedIdx = -1;

    public int SelectedIdx
    {
        get { return _SelectedIdx; }
        set
        {
            // _PrevSelectedIdx keeps the last non-negative index, so clearing the selection to -1
            // does not lose it.
            SetProperty(ref _SelectedIdx, value);
            Utils.ClearMark();
            if (value > -1)
                _PrevSelectedIdx = value;
        }
    }

    public List<SoundViewModel> SelectedSounds = new();

    public int columnIndex = 7;

    /// <summary>
    /// Treats the first entry of SelectedSounds as the current sound; null when the list is empty.
    /// </summary>
    public SoundViewModel SelectedSound
    {
        get
        {
            if (SelectedSounds == null || SelectedSounds.Count == 0)
                return null;
            return SelectedSounds[0];
        }

        set
        {
            // Setting null removes the first entry and leaves any further selected sounds in
            // place.
            if (value == null)
            {
                if (SelectedSounds.Count > 0)
                    SelectedSounds.Remove(SelectedSound);
                return;
            }

            // A non-null value replaces the first entry, or becomes the only entry when the list
            // is empty; the rest of the list is unchanged.
            if (SelectedSounds.Count == 0)
                SelectedSounds.Add(value);
            else
                SelectedSounds[0] = value;
        }
    }

    public Control TargetControl
    {
        get => _TargetControl;
        set => SetProperty(ref _TargetControl, value);
    }

    public bool IsVisibleFieldsPanel
    {
        get => _IsVisibleFieldsPanel;
        set
        {
            SetProperty(ref _IsVisibleFieldsPanel, value);
            // The main window overlay is shown and hidden together with the fields panel.
            MainWindowViewModel.Instance.IsVisibleOverlay = value;
        }
    }

    private bool _IsResultsFocusable = true;

    public bool IsResultsFocusable
    {
        get => _IsResultsFocusable;
        set => SetProperty(ref _IsResultsFocusable, value);
    }

    public double ResultsListFontSize
    {
        get => elvezoOptions.Instance.MainOption.ResultsListFontSize;
        // Passes the options field by ref, so the new size is written straight into the shared
        // options and a change notification is raised.
        set => SetProperty(ref elvezoOptions.Instance.MainOption.ResultsListFontSize, value);
    }

    private bool _IsCheckedFontSize10;

    public bool IsCheckedFontSize10
    {
        get => _IsCheckedFontSize10;
        set => SetProperty(ref _IsCheckedFontSize10, value);
    }

    private bool _IsCheckedFontSize11;

    public bool IsCheckedFontSize11
    {
        get => _IsCheckedFontSize11;
        set => SetProperty(ref _IsCheckedFontSize11, value);
    }

    private bool _IsCheckedFontSize12;

    public bool IsCheckedFontSize12
    {
        get => _IsCheckedFontSize12;
        set => SetProperty(ref _IsCheckedFontSize12, value);
    }

    private bool _IsCheckedFontSize14;

    public bool IsCheckedFontSize14
    {
        get => _IsCheckedFontSize14;
        set => SetProperty(ref _IsCheckedFontSize14, value);
    }

    private bool _IsCheckedFontSize16;

    public bool IsCheckedFontSize16
    {
        get => _IsCheckedFontSize16;
        set => SetProperty(ref _IsCheckedFontSize16, value);
    }

    private bool _IsCheckedFontSize18;

    public bool IsCheckedFontSize18
    {
        get => _IsCheckedFontSize18;
        set => SetProperty(ref _IsCheckedFontSize18, value);
    }

    private bool _IsCheckedFontSize20;

    public bool IsCheckedFontSize20
    {
        get => _IsCheckedFontSize20;
        set => SetProperty(ref _IsCheckedFontSize20, value);
    }

    private bool _IsCheckedFontSize22;

    public bool IsCheckedFontSize22
    {
        get => _IsCheckedFontSize22;
        set => SetProperty(ref _IsCheckedFontSize22, value);
    }

    private bool _IsCheckedFontSize24;

    public bool IsCheckedFontSize24
    {
        get => _IsCheckedFontSize24;
        set => SetProperty(ref _IsCheckedFontSize24, value);
    }

    public ICommand ShowAllFieldsCommand { get; }
    public ICommand ResetToDefaultsCommand { get; }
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
    /// Row expansion as a count: 30 when the option is on, 1 when it is off, read once when the
    /// field is initialized.
    /// </summary>
    private int _IsExpandRowsDynamically =
        elvezoOptions.Instance.GeneralOption.IsExpandRowsDynamically ? 30 : 1;

    public int IsExpandRowsDynamically
    {
        get => _IsExpandRowsDynamically;
        set => SetProperty(ref _IsExpandRowsDynamically, value);
    }

    private ObservableCollection<ResultsListHeaderOptionViewModel> _FieldItems = new();

    public ObservableCollection<ResultsListHeaderOptionViewModel> FieldItems
    {
        get => _FieldItems;
        set => SetProperty(ref _FieldItems, value);
    }

    private string _showFolderContents = "";

    private BHDataGridColumn _sortedDataGridColumn;
    private BHDataGridColumnHeader _sortedDataGridColumnHeader;
    private ListSortDirection? _sortedDirection;

    /// <summary>
    /// Only records the last sort column, header and direction; the grid does the sorting.
    /// </summary>
    private void OnDataGridResult_Sorted(BHDataGridColumnSortEventArgs args)
    {
        _sortedDataGridColumn = args.Column;
        _sortedDirection = args.SortDirection;
        _sortedDataGridColumnHeader = args.ColumnHeader;
    }


    public void SelectAllRecords()
    {
        DataGrid?.SelectAll();
    }

    /// <summary>
    /// Clears every size check mark before OnChangeFontSize sets exactly one.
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
    /// Stores the size first, then marks the matching menu entry. A size with no entry, such as 13,
    /// stays 13 while the 12 entry is the one checked.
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
    /// Decides whether a cell may enter edit mode by setting args.Cancel. The modify permission is
    /// checked before the cell lock, and rows that are not sound rows are never editable.
    /// </summary>
    private void OnDataGridCanCellEditing(BHDataGridBeginningEditEventArgs args)
    {
        // 1. Check permission first - fail fast if user doesn't have permission
        if (!UserSessionManager.Instance.CanPerformOperation(OperationType.Modify))
        {
            string denialMessage = UserSessionManager.Instance.GetPermissionDeniedMessage(OperationType.Modify);
            
            Utils.ShowInfoMessage(LogEventType.Warning, "Permission Denied:", denialMessage);
            
            args.Cancel = true; // This disables the editing
            return; // Exit the method - no need to check cell lock
        }

        var ee1 = args.EditingEventArgs as KeyEventArgs;
        // A Tab key edit is reported to CanEditCell separately, so it can be judged apart from a
        // click or a typed key.
        bool isTab = (ee1 != null && ee1.Key == Key.Tab);

        // 2. Only reach here if user HAS permission to modify
        if (args.Row.DataContext is SoundViewModel soundModel)
        {
            var field = args.Column.Header as string;
            // The column header text is used as the field name for GetValue, SetValue and the lock
            // check.
            var value = soundModel.GetValue(field);

            // This checks the lock state of the specific cell
            args.Cancel = !MainWindowViewModel.Instance.CanEditCell(field, value, soundModel, isTab);
        }
        else
        {
            args.Cancel = true;
        }
    }

    SoundViewModel _PrevSoundViewModel;

    /// <summary>
    /// Runs after the can-edit check allows the edit. It pauses playback and saves the row's state
    /// for OnDataGridCellEditEnded.
    /// </summary>
    private void OnDataGridBeginningEdit(BHDataGridBeginningEditEventArgs args)
    {
        SoundPlayer.Instance.Pause();

        var vm = args.Row.DataContext as SoundViewModel;
        var field = args.Column.Header as string;
        var value = vm.GetValue(field) as string;

        // OnDataGridCellEditEnded reads the pre-edit value and full path from this second view
        // model, to restore, compare and rename.
        _PrevSoundViewModel = new SoundViewModel(vm.Model);

        // Filenames are edited without their extension; the end-of-edit handler adds it back.
        if (field == "filename")
        {
            vm.SetValue(field, Path.GetFileNameWithoutExtension(value));
        }
    }

    /// <summary>
    /// Commits an edit. Escape restores the saved value; a changed value may rename the file, then
    /// goes to the database, the details panel, the autocomplete list and, unless database-only
    /// editing is on, the file's metadata.
    /// </summary>
    private async void OnDataGridCellEditEnded(BHDataGridCellEditEndedEventArgs args)
    {
        var vm = args.Row.DataContext as SoundViewModel;
        var field = args.Column.Header as string;
        var value = vm.GetValue(field) as string;
        var path = _PrevSoundViewModel.GetFullPath();

        if (args.EditAction == BHDataGridEditAction.Cancel)
        {
            // Cancel caused by keyborad ESC button
            var restoredValue = _PrevSoundViewModel.GetValue(field) as string;
            vm.SetValue(field, restoredValue);
            return;
        }

        // Adds the extension back when the user typed none. With old path kick.wav and typed text
        // snare, the value becomes snare.wav. If the old path has no extension, one is taken from
        // the sound's type. A typed extension, as in snare.mp3, is kept.
        if (field == "filename" && Path.GetExtension(value).Length == 0)
        {
            var ext = Path.GetExtension(path);
            if (ext == "")
            {
                ext = Utils.GetExtensionFromType(_PrevSoundViewModel.type);
                value += ext;
                vm.SetValue(field, value);
            }
            else
            {
                value += ext;
                vm.SetValue(field, value);
            }
        }

        if (_PrevSoundViewModel != null)
        {
            // Compares the text form of the old and new values, so nothing is written when the
            // value ends up the same.
            if (_PrevSoundViewModel.GetValue(field).ToString() != vm.GetValue(field).ToString())
            {
                var should_diabled_update = false;
                if (field == "filename")
                {
                    try
                    {
                        // A missing file is not renamed, yet the new name is still written to the
                        // database below.
                        if (File.Exists(path))
                        {
                            File.Move(path, vm.GetFullPath());
                        }
                    }
                    catch (Exception ee)
                    {
                        should_diabled_update = true;
                        vm.SetValue(field, _PrevSoundViewModel.GetValue(field));
                        Utils.ShowMessage(LogEventType.Error, "File Renaming Error", ee.Message);
                    }
                }

                if (!should_diabled_update)
                {
                    // With no database provider, the edited value stays only in the view model.
                    var provider = ((App)Application.Current).GetDBProvider();
                    if (provider != null)
                    {
                        // 这里先把is_edited = 1, 因为批量替换之类的操作不会执行OnDataGridCellEditEnded, 这就导致搜索出来的item相较于database，可能会有不一样数值
                        if (elvezoOptions.Instance.MetadataUCSOption.IsEditDatabaseOnly)
                        {
                            // 确认是修改数据库条目就为1
                            vm.is_edited = 1;
                        }

                        Utils.DeepLogWrite(
                            $"Edit Metadata: {Environment.NewLine} Only Database {elvezoOptions.Instance.MetadataUCSOption.IsEditDatabaseOnly}{Environment.NewLine}" +
                            $"Editing field: {field} with value: {value} for sound ID: {vm.id}");

                        await provider.OnUpdateSound(vm.Model);

                        // 此处编辑标签会保存所有信息, 所以需要刷新Detail Panel label，从而确保画面上所有要素和按照预设配置的一致

                        FillDetailsPanel(vm, true);

                        // Add new value to AutoCompleteFieldValues if provided and field exists in source
                        if (MainWindowViewModel.Instance.AutoCompleteFieldValuesPair.ContainsKey(field) &&
                            !MainWindowViewModel.Instance.AutoCompleteFieldValuesPair[field].Contains(value))
                        {
                            MainWindowViewModel.Instance.AutoCompleteFieldValuesPair[field].Add(value);
                        }

                        try
                        {
                            // A failed metadata write is only logged; the database has already
                            // been updated by then.
                            if (!elvezoOptions.Instance.MetadataUCSOption.IsEditDatabaseOnly)
                                MainWindowViewModel.Instance.ApplyMetadata(vm.GetFullPath(), vm.id.ToString(), field, value);
                        }
                        catch (Exception ex)
                        {
                            Utils.LogWrite(LogEventType.Error, ex.Message);
                        }
                    }
                }
            }
        }
    }

    private void OnDataGridCellEditEnding(BHDataGridCellEditEndingEventArgs args)
    {
    }

    /// <summary>
    /// Clicking the tab badge clears the dimmed state in the main window.
    /// </summary>
    public override void OnBadgeClick()
    {
        MainWindowViewModel.Instance.ClearDimmed();
    }

    private Point _leftDownPos = new(0, 0);
    /// <summary>
    /// Semaphore that lets only one holder in at a time.
    /// </summary>
    private readonly SemaphoreSlim _updateLock = new(1, 1);

    /// <summary>
    /// On macOS the key is left unhandled. Elsewhere every key-up is marked handled, and
    /// FnDownArrow also clears the art image from the panel.
    /// </summary>
    private void OnDataGridResult_KeyUp(KeyEventArgs e)
    {
        if (IsMacOS())
            return;

        if (e.Key == Key.FnDownArrow)
        {
            Instance.ClearArtImageFromPanel();
        }

        e.Handled = true;
    }
}
