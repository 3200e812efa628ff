/*
 * Keeps named lists of tagged sounds, one XML file per list in the taglist folder, with the
 * "(default)" list stored as default.xml and placed first when lists are loaded. LoadTaglist
 * rebuilds TagList from disk and SelectedTag swaps which TagChildren the grid shows. Edits such as
 * add, remove, mark, clear and delete from disk end with Save, which rewrites that list's file,
 * and RefreshTitle, which updates the tab title and the badge of unchecked entries. A
 * FileSystemWatcher reloads every list when an XML file is created, deleted or renamed, and Save
 * mutes the watcher while it writes. Grid events fill SelectedSounds, which drives playback, drag
 * or clipboard export, the details panel and recall of stored waveform state, while legacy taglist
 * files are converted into the same folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Reactive;
using System.Reactive.Linq;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;

using ReactiveUI;

using FluentAvalonia.UI.Controls;

using Dock.Model.Controls;
using Dock.Model.Mvvm.Controls;

using elvezo.Models;
using elvezo.Models.NodeTree;
using elvezo.Helper;
using elvezo.Services;

using elvezo.ViewModels;
using elvezo.Views;
using elvezo.ViewModels.Tools;
using elvezo.ViewModels.Docks;
using elvezo.ViewModels.NodeTree;

using System.Xml;

using elvezo.Permission;
using elvezo.Models.Tools;
using elvezo.Model.Enums;
using System.Reactive.Concurrency;
using System.Diagnostics;
using Avalonia.Svg.Skia;
using Svg;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform;
using System.ComponentModel;
using elvezo.Model;
using Avalonia.Controls.Primitives;
using elvezo.Model.Enum;
using elvezo.Model.Services;
using System.Xml.Serialization;
using System.Xml.Linq;
using System.Collections;
using elvezo.WPFSoundVisualizationLib;
using Un4seen.Bass;

namespace elvezo.ViewModels.Documents
{
    public class TaglistViewModel : Document
    {
        /// <summary>
        /// Static handle assigned in the constructor. GetTagCount, AddTag and
        /// AddSingleTagForCollection read the current list through it, so static callers see
        /// whichever instance was constructed last.
        /// </summary>
        public static TaglistViewModel Instance = null;

        private ObservableCollection<LegacyTaglistItem> _items = new ObservableCollection<LegacyTaglistItem>();
        public ObservableCollection<LegacyTaglistItem> Items
        {
            get => _items;
            set => SetProperty(ref _items, value);
        }

        /// <summary>
        /// Reads and writes the options field by ref, so the checkbox and the stored option can
        /// never disagree. DoWhenAppIsClosed reads this value to decide whether the default list is
        /// emptied at exit.
        /// </summary>
        public bool IsRetainDefaultList
        {
            get => elvezoOptions.Instance.TaglistOption.IsRetainDefaultList;
            set => SetProperty(ref elvezoOptions.Instance.TaglistOption.IsRetainDefaultList, value);
        }

        /// <summary>
        /// Watches the taglist folder so that files added, removed or renamed from outside are
        /// picked up. Save switches its events off around every write so the view model's own saves
        /// do not trigger a reload.
        /// </summary>
        private FileSystemWatcher _fileSystemWatcher;

        private ObservableCollection<TagItemViewModel> _TagList = new ObservableCollection<TagItemViewModel>();
        public ObservableCollection<TagItemViewModel> TagList
        {
            get => _TagList;
            set => SetProperty(ref _TagList, value);
        }

        /// <summary>
        /// The list shown as "(default)". LoadTaglist sets it from default.xml, or creates and
        /// saves an empty one when none was loaded. DoWhenAppIsClosed clears this list directly.
        /// </summary>
        private TagItemViewModel _defaultTagItem = null;

        private ObservableCollection<TagViewModel> _TagChildren = new ObservableCollection<TagViewModel>();
        public ObservableCollection<TagViewModel> TagChildren
        {
            get => _TagChildren;
            set => SetProperty(ref _TagChildren, value);
        }

        /// <summary>
        /// Set by OnTagList_SelectionChanged when a row is chosen and consumed by
        /// RecallTaglistFile, so the stored state of a record is recalled at most once per
        /// selection.
        /// </summary>
        public bool IsNewRecord = false;
        private TagItemViewModel _SelectedTagList = null;
        public TagItemViewModel SelectedTag
        {
            get => _SelectedTagList;
            // Besides storing the value, the setter remembers the list's title for the next start,
            // shows that list's entries, closes rename boxes and refreshes the tab title. Setting
            // null leaves TagChildren and the remembered title unchanged, and RefreshTitle then
            // returns early.
            set
            {
                SetProperty(ref _SelectedTagList, value);

                if (value != null)
                {
                    // The default list is remembered as an empty string, which LoadTaglist reads
                    // as "select _defaultTagItem"; any other title is matched against TagList on
                    // the next load.
                    if (value.Title != "(default)")
                    {
                        elvezoOptions.Instance.TaglistOption.LastSelectedTagItem = value.Title;
                    }
                    else
                    {
                        elvezoOptions.Instance.TaglistOption.LastSelectedTagItem = "";
                    }
                    // The grid binds to TagChildren, so switching lists replaces the whole
                    // collection reference instead of copying entries. GetTagCount counts this
                    // same collection.
                    TagChildren = value.TagChildren;
                }

                // OnNewTagList clears isFinishEditing around its own assignment so that selecting
                // the new list does not run FinishAllEditing a second time.
                if (isFinishEditing)
                {
                    FinishAllEditing();
                }

                RefreshTitle();
            }
        }

        /// <summary>
        /// Bit flags combined with | and tested with &amp;. LeftDown arms a drag in
        /// OnTagList_PointerMoved, and ON_DATAGRID is OR-ed in on every move without clearing
        /// LeftDown.
        /// </summary>
        private POINTER_STATUS MouseStatusOnDataGrid;
        /// <summary>
        /// Where the left button went down over a non-empty selection. OnTagList_PointerMoved
        /// measures from here to decide when a drag starts.
        /// </summary>
        private Point _leftDownPos = new Point(0, 0);
        private bool IsDragging = false;
        public ReactiveCommand<SelectionChangedEventArgs, Unit> TagList_SelectionChanged { get; }
        public ICommand TagList_KeyUp { get; }
        public ICommand NewCommand { get; }
        public ICommand FolderCommand { get; }
        public ICommand DeleteCommand { get; }
        public ICommand ClearTaglistCommand { get; }
        public ICommand PauseCommand { get; }
        public ICommand RenameBoxKeyDownCommand { get; }
        public ICommand ResetListCommand { get; }
        public ICommand MarkAllAsXferedCommand { get; }
        public ICommand SetSelectedToUnXferedCommand { get; }
        public ICommand RemoveSelectedFromListCommand { get; }
        public ICommand DeleteSelectedFromDiskCommand { get; }
        public ICommand RemoveAllCheckedFromListCommand { get; }
        public ICommand RemoveAllUncheckedFromListCommand { get; }
        public ICommand DeleteAllCheckedFromDiskCommand { get; }
        public ICommand RemoveTaglistOfflineMedia { get; }
        public ICommand FlyoutMenuOpenedCommand { get; }

        public ICommand ImportLegacyTaglistCommand { get; }

        /// <summary>
        /// True except during OnNewTagList's own assignment of SelectedTag, when the setter must
        /// skip FinishAllEditing.
        /// </summary>
        private bool isFinishEditing = true;
        /// <summary>
        /// Snapshot of the grid's selected rows, replaced on every selection change. The remove,
        /// delete, mark, recall and Update* methods act on this list; the Update* methods touch
        /// only its first entry.
        /// </summary>
        public List<TagViewModel> SelectedSounds = new List<TagViewModel>();

        /// <summary>
        /// Wires each grid event and menu item to a command, then loads the lists before the
        /// watcher exists. Save tests _fileSystemWatcher for null, so the save of a newly created
        /// default list during this first load leaves the watcher alone.
        /// </summary>
        public TaglistViewModel()
        {
            TagList_SelectionChanged = ReactiveCommand.Create<SelectionChangedEventArgs>(OnTagList_SelectionChanged);
            TagList_KeyUp = ReactiveCommand.Create<KeyEventArgs>(OnTaglist_KeyUp);
            NewCommand = ReactiveCommand.Create(OnNewTagList);
            FolderCommand = ReactiveCommand.Create(OnOpenFolder);
            DeleteCommand = ReactiveCommand.Create(OnRemoveTaglist);
            ClearTaglistCommand = ReactiveCommand.Create(OnClearTaglist);
            RenameBoxKeyDownCommand = ReactiveCommand.Create<KeyEventArgs>(OnRenameBox_KeyDown);
            PauseCommand = ReactiveCommand.Create(OnPause);
            ResetListCommand = ReactiveCommand.Create(OnResetList);
            MarkAllAsXferedCommand = ReactiveCommand.Create(OnMarkAllAsXfered);
            SetSelectedToUnXferedCommand = ReactiveCommand.Create(OnSetSelectedToUnXfered);
            RemoveSelectedFromListCommand = ReactiveCommand.Create(OnRemoveSelectedFromList);
            DeleteSelectedFromDiskCommand = ReactiveCommand.Create(OnDeleteSelectedFromDisk);
            RemoveAllCheckedFromListCommand = ReactiveCommand.Create(OnRemoveAllCheckedFromList);
            RemoveAllUncheckedFromListCommand = ReactiveCommand.Create(OnRemoveAllUncheckedFromList);
            DeleteAllCheckedFromDiskCommand = ReactiveCommand.Create(OnDeleteAllCheckedFromDisk);
            RemoveTaglistOfflineMedia = ReactiveCommand.Create(OnRemoveTaglistOfflineMedia);
            FlyoutMenuOpenedCommand = ReactiveCommand.Create<EventArgs>(OnFlyoutMenuOpened);

            TagList_SelectionPrevChanged = ReactiveCommand.Create<SelectionChangedEventArgs>(OnTagList_SelectionPrevChanged);
            TagList_PointerPressed = ReactiveCommand.Create<PointerPressedEventArgs>(OnTagList_PointerPressed);
            TagList_PointerMoved = ReactiveCommand.Create<PointerEventArgs>(OnTagList_PointerMoved);
            TagList_PointerExited = ReactiveCommand.Create<PointerEventArgs>(OnTagList_PointerExited);
            TagList_PointerReleased = ReactiveCommand.Create<PointerReleasedEventArgs>(OnTagList_PointerReleased);
            TagList_CellPointerPressed = ReactiveCommand.Create<BHDataGridCellPointerPressedEventArgs>(OnTagList_CellPointerPressed);
            TagList_CellPointerReleased = ReactiveCommand.Create<BHDataGridCellPointerReleasedEventArgs>(OnTagList_CellPointerReleased);

            ImportLegacyTaglistCommand = ReactiveCommand.CreateFromTask(ImportLegacyTaglistAsync);

            // Instance is assigned before LoadTaglist because loading sets SelectedTag, and code
            // reached from there, such as GetTagCount, reads the list through Instance.
            Instance = this;
            LoadTaglist(false);
            CreateFileWatcher();
        }

        private void OnTagList_CellPointerReleased(BHDataGridCellPointerReleasedEventArgs e)
        {
            return;
        }

        /// <summary>
        /// A left press on a cell arms a drag, and a press on the row that is already the only
        /// selection plays it from the beginning. A right press pauses playback and attaches the
        /// remove or delete menu to the clicked cell.
        /// </summary>
        private void OnTagList_CellPointerPressed(BHDataGridCellPointerPressedEventArgs e)
        {
            var pt = e.PointerPressedEventArgs.GetCurrentPoint(e.PointerPressedEventArgs.Source as Visual);

            if (pt.Properties.IsLeftButtonPressed == true)
            {
                if (e.Cell != null && e.Column != null)
                {
                    MouseStatusOnDataGrid = POINTER_STATUS.LeftDown;

                    var tvm = e.Row?.DataContext as TagViewModel;
                    if (tvm != null)
                    {
                        // Replays only when exactly one row is selected and it is the clicked row,
                        // so the first click selects and the second click plays. Resetting
                        // _PausePos first makes playback start from position 0 rather than resume.
                        if (SelectedSounds.Count == 1 && SelectedSounds[0] == tvm)
                        {
                            // Already selected, so play the file now
                            SoundPlayer.Instance._PausePos = 0;
                            SoundPlayer.Instance.Play(tvm.TagModel.sFullPath);
                        }
                    }
                                
                    // The start position is recorded only when something is selected. With an
                    // empty selection the method returns and the previous position is kept.
                    if (SelectedSounds.Count > 0)
                    {
                        _leftDownPos = pt.Position;
                    }
                    else
                    {
                        return;
                    }
                }
            }
            else if (pt.Properties.IsRightButtonPressed == true)
            {
                var cell = e.Cell;
                if (cell != null)
                {
                    var column = e.Column;
                    if (column != null)
                    {
                        // Pausing before the menu opens keeps audio from playing while a
                        // destructive choice is pending. OnFlyoutMenuOpened pauses for the same
                        // reason.
                        SoundPlayer.Instance.Pause();

                        // Show context flyout with column name and cell text
                        TextBlock? text = cell.Content as TextBlock;
                        // The flyout is attached only when the cell shows a TextBlock. Cells with
                        // any other content get no menu from this path.
                        if (text != null)
                        {
                            string field = (string)column.Header;
                            string value = text.Text;
                            cell.ContextFlyout = CreateCellContextMenu(field, value, (TagViewModel)e.Row.DataContext);
                        }
                    }
                }
            }
        }

        private Avalonia.Svg.Skia.SvgImage GetIconSource(string url)
        {
            var svg = SvgSource.LoadFromStream(AssetLoader.Open(new Uri(url)));
            return new Avalonia.Svg.Skia.SvgImage
            { 
                Source = svg 
            };
        }

        /// <summary>
        /// Builds a two-entry right-click menu. Both entries act on SelectedSounds, not only the
        /// clicked row, so the menu works on a multi-row selection. Returns null when the row has
        /// no TagViewModel.
        /// </summary>
        private FAMenuFlyout CreateCellContextMenu(string field, string value, TagViewModel tvm)
        {
            if (tvm == null)
                return null;

            // Create Flyout
            FAMenuFlyout fam = new FAMenuFlyout();
            fam.Placement = PlacementMode.Right;
            fam.ShowMode = FlyoutShowMode.Standard;

            List < MenuFlyoutItemBase> list = new List<MenuFlyoutItemBase>();

            MenuFlyoutItem mfiShow = new MenuFlyoutItem()
            {
                Text = "Remove from List",
                IconSource = new ImageIconSource()
                {
                    Source = GetIconSource("avares://elvezo/Assets/BHDeleteXThin.svg")
                },
            };
            // The handler calls the same confirmed removal used by the toolbar command, so the
            // context menu also asks before anything is removed.
            mfiShow.Click += (sender, e) => { OnRemoveSelectedFromList(); };

            list.Add(mfiShow);
            list.Add(new MenuFlyoutSeparator());

            MenuFlyoutItem mfiExplore = new MenuFlyoutItem()
            {
                Text = "Delete from Disk",
                IconSource = new ImageIconSource()
                {
                    Source = GetIconSource("avares://elvezo/Assets/BHTrashCan.svg")
                },
            };
            mfiExplore.Click += (sender, e) => { OnDeleteSelectedFromDisk(); };

            list.Add(mfiExplore);

            fam.ItemsSource = list;
            return fam;
        }

        private void OnTagList_SelectionPrevChanged(SelectionChangedEventArgs obj)
        {
            return;
        }

        /// <summary>
        /// StartFileWatcher and StopFileWatcher let other code suspend reloading during bulk
        /// changes. Save sets EnableRaisingEvents back to true after every write, so a stop does
        /// not outlast the next save.
        /// </summary>
        public void StartFileWatcher()
        {
            Console.WriteLine("Start Taglist File Watcher");
            _fileSystemWatcher.EnableRaisingEvents = true;
        }

        public void StopFileWatcher()
        {
            Console.WriteLine("Stop Taglist File Watcher");
            _fileSystemWatcher.EnableRaisingEvents = false;
        }

        /// <summary>
        /// Watches only *.xml files directly inside the taglist folder. Created, Deleted and
        /// Renamed events are merged into one stream, and Changed is not watched, so edits made
        /// inside an existing file are not picked up.
        /// </summary>
        private void CreateFileWatcher()
        {
            _fileSystemWatcher = new FileSystemWatcher();
            _fileSystemWatcher.Path = elvezo.Helper.Utils.GetTaglistFolder();
            _fileSystemWatcher.Filter = "*.xml";
            _fileSystemWatcher.IncludeSubdirectories = false;

            var createdObservable = Observable.FromEventPattern<FileSystemEventHandler, FileSystemEventArgs>(
                handler => _fileSystemWatcher.Created += handler,
                handler => _fileSystemWatcher.Created -= handler)
                .Select(eventPattern => eventPattern.EventArgs);

            var deletedObservable = Observable.FromEventPattern<FileSystemEventHandler, FileSystemEventArgs>(
                handler => _fileSystemWatcher.Deleted += handler,
                handler => _fileSystemWatcher.Deleted -= handler)
                .Select(eventPattern => eventPattern.EventArgs);

            var renamedObservable = Observable.FromEventPattern<RenamedEventHandler, RenamedEventArgs>(
                handler => _fileSystemWatcher.Renamed += handler,
                handler => _fileSystemWatcher.Renamed -= handler)
                .Select(eventPattern => eventPattern.EventArgs);

            // Watcher events arrive on a thread-pool thread, so they are moved to the UI scheduler
            // before TagList, which the UI binds to, is rebuilt.
            Observable.Merge(createdObservable, deletedObservable, renamedObservable)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(e =>
                {
                    // Any matching change rebuilds every list from disk instead of patching one
                    // entry. The rebuild creates new TagItemViewModel objects, so earlier
                    // references to list items no longer belong to TagList.
                    LoadTaglist(false);

                    // After a rename, the reload has already chosen a selection from the
                    // remembered title. This step selects the renamed list again by its new title,
                    // because RenameTaglist stored the old object in _rename_item and that object
                    // is no longer in TagList.
                    if (e is RenamedEventArgs)
                    {
                        if (_rename_item != null)
                        {
                            TagItemViewModel res = TagList.Where(x => x.Title == _rename_item.Title).FirstOrDefault();
                            if (res != null)
                            {
                                SelectedTag = res;
                            }
                        }
                    }
                });

            _fileSystemWatcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// A left press outside a column header arms a drag. The start point is stored only when
        /// the grid already has selected rows. Every press first resets the state to NORMAL, so a
        /// right press disarms any earlier drag.
        /// </summary>
        private void OnTagList_PointerPressed(PointerPressedEventArgs args)
        {
            MouseStatusOnDataGrid = POINTER_STATUS.NORMAL;

            var pt = args.GetCurrentPoint(args.Source as Control);
            if (pt.Properties.IsLeftButtonPressed == true)
            {
                // Presses on the header are excluded so that sorting or resizing a column never
                // starts a file drag.
                var header = ResultsViewModel.GetDataGridColumnHeaderFromChild(args.Source);
                if (header == null)
                {
                    MouseStatusOnDataGrid = POINTER_STATUS.LeftDown;
                    Avalonia.Controls.BHDataGrid dataGrid = ResultsViewModel.GetDataGridFromChild(args.Source);
                    if (dataGrid != null)
                    {
                        List<TagViewModel> selectedItems = dataGrid.SelectedItems.OfType<TagViewModel>().ToList();
                        if (selectedItems.Count > 0)
                        {
                            _leftDownPos = pt.Position;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Starts the drag once the pointer has moved far enough from the press point with the left
        /// button state armed. The drag runs only when rows are selected, and the state is reset so
        /// that one gesture starts one drag.
        /// </summary>
        private void OnTagList_PointerMoved(PointerEventArgs args)
        {
            if ((MouseStatusOnDataGrid & POINTER_STATUS.LeftDown) == POINTER_STATUS.LeftDown)
            {
                PointerPoint pt = args.GetCurrentPoint(args.Source as Control);

                Point pos = pt.Position;
                var distance = Point.Distance(_leftDownPos, pos);
                // The distance is Euclidean in the control's coordinates. With a press at (10,10),
                // a move to (70,10) gives 60, which does not start a drag; (71,10) gives 61, which
                // does.
                if (distance > 60)
                {
                    Avalonia.Controls.BHDataGrid dataGrid = ResultsViewModel.GetDataGridFromChild(args.Source);
                    if (dataGrid != null)
                    {
                        List<TagViewModel> selectedItems = dataGrid.SelectedItems.OfType<TagViewModel>().ToList();
                        if (selectedItems.Count > 0)
                        {
                            DoDnD(args);
                            MouseStatusOnDataGrid = POINTER_STATUS.NORMAL;
                        }
                    }
                }
            }

            // OR-ing keeps LeftDown set while the pointer is over the grid, so a drag can still
            // begin on a later move.
            MouseStatusOnDataGrid |= POINTER_STATUS.ON_DATAGRID;
        }

        /// <summary>
        /// While a drag is armed, leaving the grid keeps the state, so a press that moves outside
        /// the grid can still drag. Otherwise the state becomes OFF_DATAGRID and replaces every
        /// other flag.
        /// </summary>
        private void OnTagList_PointerExited(PointerEventArgs args)
        {
            if ((MouseStatusOnDataGrid & POINTER_STATUS.LeftDown) == POINTER_STATUS.LeftDown)
            {
                return;
            }
            MouseStatusOnDataGrid = POINTER_STATUS.OFF_DATAGRID;
            IsDragging = false;
        }

        /// <summary>
        /// Releasing any button ends the gesture and disarms the drag.
        /// </summary>
        private void OnTagList_PointerReleased(PointerReleasedEventArgs args)
        {
            MouseStatusOnDataGrid = POINTER_STATUS.LEFT_UP;
            IsDragging = false;
        }

        /// <summary>
        /// Hands the selected files to other applications. Playback pauses and the spotting and
        /// transfer flags are cleared first. The method is async void, so its catch block is the
        /// only place its exceptions are handled; they are logged.
        /// </summary>
        private async void DoDnD(PointerEventArgs e)
        {
            MainWindowViewModel.Instance.soundPlayer.Pause();
            try
            {
                MainWindowViewModel.Instance.IsSpotting = false;
                MainWindowViewModel.Instance.IsXfering = false;

                Avalonia.Controls.BHDataGrid dataGrid = ResultsViewModel.GetDataGridFromChild(e.Source);
                if (dataGrid == null)
                    return;

                List<TagViewModel> selectedItems = dataGrid.SelectedItems.OfType<TagViewModel>().ToList();
                List<string> fileItems = selectedItems.Select(x => x.TagModel.sFullPath).ToList();
                // If any selected file is absent, nothing is exported at all rather than a partial
                // set.
                if (!MainWindowViewModel.Instance.DoAllFilesExist(fileItems))
                {
                    return;
                }

                // The platform key state decides the mechanism. When GetKeyStateForMac(1) is true,
                // a real drag-and-drop runs with a text payload; otherwise the file paths go to
                // the clipboard and no drag takes place.
                if (Permission.Permission.GetKeyStateForMac(1) == true)
                {
                    Action<DataObject> UpdatePseudoClasses = (DataObject d) =>
                    {
                        try
                        {
                            // The payload joins a fixed prefix and the paths with "---". For
                            // /a/x.wav and /b/y.wav the text is
                            // "ResultsList---/a/x.wav---/b/y.wav". Any exception while setting the
                            // data is swallowed, which leaves the drag with no payload.
                            d.Set(DataFormats.Text, "ResultsList" + "---" + string.Join("---", fileItems.ToArray()));
                        }
                        catch { }
                    };

                    var dragData = new DataObject();
                    UpdatePseudoClasses(dragData);

                    await DragDrop.DoDragDrop(e, dragData, DragDropEffects.Copy);
                }
                else
                {
                    // The clipboard is cleared, every path is queued, and the queue is pushed once
                    // at the end, so it receives all files in one operation.
                    Permission.Permission.ClearCliboardFile();
                    for (int i = 0; i < fileItems.Count; i++)
                    {
                        Permission.Permission.SetClipboardFile(fileItems[i]);
                    }

                    Permission.Permission.PushClipboardFile();
                }

                // Runs after the drag or clipboard step finishes, because DoDragDrop is awaited
                // until the drop completes.
                MainWindowViewModel.Instance.BringToForeground();
            }
            catch (Exception ex)
            {
                elvezo.Helper.Utils.LogWrite(LogEventType.Error, "DoDnD: " + ex.Message);
                IsDragging = false;
            }
        }

        private void OnFlyoutMenuOpened(EventArgs args)
        {
            SoundPlayer.Instance.Pause();
        }

        /// <summary>
        /// A click on the badge marks every entry as transferred, which brings the unchecked count
        /// shown in the badge to zero.
        /// </summary>
        public override void OnBadgeClick()
        {
            OnMarkAllAsXfered();
        }

        private void OnTaglist_KeyUp(KeyEventArgs e)
        {
        }

        /// <summary>
        /// The list most recently renamed on disk. The watcher's Renamed handler uses its title to
        /// select the list again after the reload.
        /// </summary>
        private TagItemViewModel _rename_item = null;

        /// <summary>
        /// Asks for confirmation, then removes the selected entries from the current list and saves
        /// it. The audio files on disk are kept.
        /// </summary>
        public async void OnRemoveSelectedFromList()
        {
            if (SelectedSounds == null || SelectedSounds.Count == 0)
                return;

            // Used to build the wording of the confirmation: one entry gives "Delete 1 Record from
            // TagList?", three give "Delete 3 Records from TagList?".
            string csReviews = " Records";
            if (SelectedSounds.Count == 1)
            {
                csReviews = " Record";
            }

            string strMsg = "Are you sure you want to Delete these" + csReviews + " from the TagList?";
            ContentDialogResult result = await Utils.ShowQuestion("Delete " + SelectedSounds.Count.ToString() + csReviews + " from TagList?", strMsg, false);
            if (result != ContentDialogResult.Primary)
            {
                return;
            }

            // While this flag is set, grid selection changes caused by the removals stop in
            // OnTagList_SelectionChanged before they reach recall and tab switching. The earlier
            // clearing steps there still run.
            _isRemovingTag = true;

            foreach (var item in SelectedSounds)
            {
                SelectedTag.TagChildren.Remove(item);
            }

            // Save runs after all removals so the file is written once with the final contents.
            Save(SelectedTag);

            RefreshTitle();
            _isRemovingTag = false;
        }

        /// <summary>
        /// The entry of the selected list that holds the given model, or null.
        /// </summary>
        public TagViewModel FindTag(TagModel model)
        {
            return SelectedTag?.TagChildren.FirstOrDefault(x => x.TagModel == model);
        }

        /// <summary>
        /// Takes one entry out of the selected list and saves the list.
        /// </summary>
        public void RemoveFromTag(TagViewModel tag)
        {
            if (SelectedTag == null || tag == null)
                return;
            // Set for the same reason as in OnRemoveSelectedFromList, so removing the row does not
            // make the grid's selection change start a recall.
            _isRemovingTag = true;
            SelectedTag.TagChildren.Remove(tag);
            Save(SelectedTag);
            RefreshTitle();
            _isRemovingTag = false;
        }

        /// <summary>
        /// Deletes the selected files from disk, after a permission check and a confirmation, and
        /// takes each deleted entry out of the list. Database records stay, as the confirmation
        /// text tells the user.
        /// </summary>
        public async void OnDeleteSelectedFromDisk()
        {
            // Check permission before allowing the operation
            if (!UserSessionManager.Instance.CanPerformOperation(OperationType.Delete))
            {
                string permissionMessage = UserSessionManager.Instance.GetPermissionDeniedMessage(OperationType.Delete);
                Utils.ShowInfoMessage(LogEventType.Warning, "Permission Denied:", permissionMessage, 0, false, true);
                return;
            }

            if (SelectedSounds == null || SelectedSounds.Count == 0)
                return;

            // Playback stops rather than pauses, so the player releases the file it was playing
            // before the deletion starts.
            SoundPlayer.Instance.Stop();

            int filesToDelete = SelectedSounds.Count;
            string deleteMessage = filesToDelete == 1 
                ? "Are you sure you want to delete this file?" 
                : $"Are you sure you want to delete these {filesToDelete} files?";

            ContentDialogResult result = await Utils.ShowQuestion("Delete Files:", deleteMessage + "\n\nWARNING: This operation can NOT be Undone!\n\nNOTE: This will NOT remove the records from the database, so you'll need to run (Database/'Remove Offline Media') to clean up orphaned records.", false);
            if (result == ContentDialogResult.Primary)
            {
                var failedFiles = new List<string>();

                // Iterates a copy of the selection, so each removal from TagChildren, and any
                // selection change that replaces SelectedSounds, leaves the loop unaffected.
                foreach (var sound in SelectedSounds.ToList())
                {
                    try
                    {
                        string filePath = sound.TagModel.sFullPath;
                        // An entry whose file is already absent is neither deleted nor removed and
                        // stays in the list; no error is reported for it.
                        if (File.Exists(filePath))
                        {                                            
                            // Deletion goes through Avalonia's storage provider first and falls
                            // back to File.Delete when the provider cannot resolve the path. An
                            // exception from either adds the file name to the failure report and
                            // leaves the entry in the list.
                            var file = await MainWindow.Instance.StorageProvider.TryGetFileFromPathAsync(filePath);
                            if (file != null)
                            {
                                await file.DeleteAsync();
                                SelectedTag.TagChildren.Remove(sound);
                            }
                            else
                            {
                                File.Delete(filePath);
                                SelectedTag.TagChildren.Remove(sound);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        failedFiles.Add(sound.FileName);
                        elvezo.Helper.Utils.LogWrite(LogEventType.Error, "Failed to delete file: " + ex.Message);
                    }
                }

                // Saved even when every deletion failed, which rewrites an unchanged file.
                Save(SelectedTag);

                RefreshTitle();

                if (failedFiles.Count > 0)
                {
                    string failedList = string.Join("\n", failedFiles);
                    Utils.ShowMessage(LogEventType.Error, "Failed to delete some files:", $"The following files could not be deleted:\n{failedList}");
                }
            }
        }

        /// <summary>
        /// Removes every entry marked as transferred. Matches are collected first and removed
        /// afterwards, because removing items from an ObservableCollection during its own foreach
        /// throws.
        /// </summary>
        private void OnRemoveAllCheckedFromList()
        {
            if (SelectedTag == null)
                return;

            List<TagViewModel> childrenToRemove = new List<TagViewModel>();
            foreach (var item in SelectedTag.TagChildren)
            {
                if (item.IsChecked == true)
                {
                    childrenToRemove.Add(item);
                }
            }

            foreach (var item in childrenToRemove)
            {
                SelectedTag.TagChildren.Remove(item);
            }

            Save(SelectedTag);

            RefreshTitle();
        }

        /// <summary>
        /// The reverse of OnRemoveAllCheckedFromList. Entries not marked as transferred are
        /// removed, using the same collect-then-remove steps and one save at the end.
        /// </summary>
        private void OnRemoveAllUncheckedFromList()
        {
            if (SelectedTag == null)
                return;

            List<TagViewModel> childrenToRemove = new List<TagViewModel>();
            foreach (var item in SelectedTag.TagChildren)
            {
                if (item.IsChecked == false)
                {
                    childrenToRemove.Add(item);
                }
            }

            foreach (var item in childrenToRemove)
            {
                SelectedTag.TagChildren.Remove(item);
            }

            Save(SelectedTag);

            RefreshTitle();
        }

        private void OnDeleteAllCheckedFromDisk()
        {
          
        }

        /// <summary>
        /// Marks every entry in the selected list as transferred and saves once. The badge then
        /// shows zero.
        /// </summary>
        private void OnMarkAllAsXfered()
        {
            foreach (var item in SelectedTag.TagChildren)
            {
                // IsPreventSave is raised while the flags change and lowered afterwards, so the
                // single Save below writes the file once instead of once per entry.
                item.IsPreventSave = true;
                item.IsChecked = true;
                item.TagModel.isChecked = true;
                item.IsPreventSave = false;
            }

            // Setting both the view model flag and TagModel.isChecked matters, because Save writes
            // only the TagModel objects.
            Save(SelectedTag);

            RefreshTitle();
        }

        /// <summary>
        /// Clears the transferred mark on every entry, using the same IsPreventSave wrapping and
        /// single save as OnMarkAllAsXfered. The badge then counts every entry.
        /// </summary>
        private void OnResetList()
        {
            foreach (var item in SelectedTag.TagChildren)
            {
                item.IsPreventSave = true;
                item.IsChecked = false;
                item.TagModel.isChecked = false;
                item.IsPreventSave = false;
            }

            Save(SelectedTag);

            RefreshTitle();
        }

        /// <summary>
        /// Clears the transferred mark only on the selected rows and saves the list.
        /// </summary>
        private void OnSetSelectedToUnXfered()
        {
            if (SelectedSounds == null || SelectedSounds.Count == 0)
                return;

            foreach (var item in SelectedSounds)
            {
                item.IsPreventSave = true;
                item.IsChecked = false;
                item.IsPreventSave = false;
            }

            Save(SelectedTag);

            RefreshTitle();
        }

        /// <summary>
        /// Handles keys in a list's rename box. Enter commits the new title, or reverts it when it
        /// is empty or contains characters ContainsInvalidChars rejects. Escape always reverts. The
        /// box's Tag must hold the TagItemViewModel being renamed.
        /// </summary>
        private void OnRenameBox_KeyDown(KeyEventArgs e)
        {
            TextBox tb = e.Source as TextBox;
            var titem = tb.Tag as TagItemViewModel;
            if (titem != null)
            {
                if (e.Key == Avalonia.Input.Key.Enter)
                {
                    // An empty title is rejected as well, because it would produce a file named
                    // only ".xml".
                    if (titem.Title.Length == 0 || Utils.ContainsInvalidChars(titem.Title))
                    {
                        Utils.ShowMessage(LogEventType.Warning, "Illegal Characters in Filename!", "The name contained characters that are NOT allowed and it was reverted.", "");

                        EscapeRenameTaglist(titem);
                        return;
                    }

                    RenameTaglist(titem);
                }
                else if (e.Key == Avalonia.Input.Key.Escape)
                {
                    EscapeRenameTaglist(titem);
                }
            }
        }

        /// <summary>
        /// At exit, unless the user chose to keep it, the default list is emptied and written back,
        /// so it starts empty next time. Other lists are left untouched.
        /// </summary>
        public void DoWhenAppIsClosed()
        {
            if(IsRetainDefaultList == false)
            {
                _defaultTagItem.TagChildren.Clear();
                Save(_defaultTagItem);
            }
        }

        /// <summary>
        /// Empties the selected list and writes the empty list to its file. The file itself is
        /// kept.
        /// </summary>
        private void OnClearTaglist()
        {
            if (SelectedTag != null)
            {
                SelectedTag.TagChildren.Clear();

                Save(SelectedTag);

                RefreshTitle();
            }
        }

        private void OnPause()
        {
            SoundPlayer.Instance.Pause();
        }

        public void OnRemoveTaglist()
        {
            OnRemoveTaglist(SelectedTag);
        }

        /// <summary>
        /// The default list cannot be removed. Any other list is removed only after the user
        /// confirms. A null argument takes the else branch and shows the same warning as the
        /// default list.
        /// </summary>
        public async void OnRemoveTaglist(TagItemViewModel tagListItem)
        {
            if (tagListItem != null && tagListItem.Title != "(default)")
            {
                ContentDialogResult result = await Utils.ShowQuestion("Delete TagList '" + tagListItem.Title + "'?", "Are you sure you want to Delete Taglist '" + tagListItem.Title + "'?", false);
                if (result == ContentDialogResult.Primary)
                {
                    RemoveTaglist(tagListItem);
                }
            }
            else
            {
                Utils.ShowInfoMessageOnTaglist(LogEventType.Warning, "", "You can't remove the 'Default' Taglist!");
            }
        }

        /// <summary>
        /// Removes the list from TagList, clears the selection and deletes its file. The watcher
        /// then sees the deletion and reloads. The remembered title still names the removed list,
        /// so the reload finds no match and selects TagList[0], which is the default list.
        /// </summary>
        public void RemoveTaglist(TagItemViewModel item)
        {
            TagList.Remove(item);
            SelectedTag = null;

            // Remove the Taglist file from the taglist folder
            RemoveTaglistFile(item.Title);
        }

        // Remove from the list the records whose files are no longer available, and save the taglist file
        private void OnRemoveTaglistOfflineMedia()
        {
            // A missing or empty list gets a warning and no scan.
            if (SelectedTag == null || SelectedTag.TagChildren == null || SelectedTag.TagChildren.Count == 0)
            {
                Utils.ShowInfoMessageOnTaglist(LogEventType.Warning, "", "No files in the current taglist.");
                return;
            }

            // The count of files in the taglist who's file is available
            int result = 0;
            var missingTags = new List<TagViewModel>();
            int totalFiles = SelectedTag.TagChildren.Count;
            int missingFiles = 0;
            
            // Check each file for existence
            foreach (var tag in SelectedTag.TagChildren)
            {
                string filePath = tag.TagModel.sFullPath;
                // Cloud entries count as available without a disk check, because their path is not
                // a local file. Only local entries can be reported as missing.
                if (tag.TagModel.is_cloudpack > 0)
                {
                    result++;
                }
                else if (File.Exists(filePath))
                {
                    result++;
                }
                else
                {
                    missingFiles++;
                    missingTags.Add(tag);
                }
            }

            // Show report of missing files
            Utils.ShowInfoMessageOnTaglist(LogEventType.Information, "Media Status", 
                $"Total files: {totalFiles}\n" +
                $"Existing files: {result}\n" +
                $"Missing files: {missingFiles}");

            // The report is shown first and the question follows only if something is missing. For
            // 10 entries with 2 cloud, 6 present and 2 absent, the report reads Total 10, Existing
            // 8, Missing 2, and then the user is asked about 2 files.
            if (missingFiles > 0)
            {
                // Ask user if they want to remove missing files
                RxApp.MainThreadScheduler.Schedule(async () =>
                {
                    // The question runs later on the UI scheduler and is awaited there.
                    // missingTags is captured from the scan, so a list changed in the meantime
                    // still only loses those exact entries.
                    try
                    {
                        var questionResult = await Utils.ShowQuestion("Remove Missing Files", 
                            $"Do you want to remove the {missingFiles} missing files from the taglist?", false);
                        
                        if (questionResult == ContentDialogResult.Primary)
                        {
                            // Remove missing files from taglist
                            foreach (var tag in missingTags)
                            {
                                // Entries already gone from the list are skipped, because
                                // ObservableCollection.Remove returns false for them instead of
                                // throwing.
                                SelectedTag.TagChildren.Remove(tag);
                            }

                            Save(SelectedTag);
                            RefreshTitle();

                            Utils.ShowInfoMessageOnTaglist(LogEventType.Information, "", 
                                $"Removed {missingFiles} offline files from the taglist.");
                        }
                    }
                    catch (Exception ex)
                    {
                        Utils.ShowMessage(LogEventType.Error, "Error removing offline media:", ex.Message.ToString());
                    }
                });
            }
        }

        /// <summary>
        /// Appends every sound selected in the results view to the selected list and then saves it.
        /// Adding is refused while the taglist tab is active, and nothing happens unless the
        /// product version value exceeds 1 and a list is selected.
        /// </summary>
        public void AddTag()
        {
            if (MainWindowViewModel.Instance.TabState == TabStateEnum.TagList)
            {
                Utils.SetMark("Not Allowed on Taglist.");
                return;
            }

            // Version is cast to int and compared with 1, so only versions above 1 can add
            // entries.
            if (ResultsViewModel.Instance.SelectedSounds != null && (int)MainWindowViewModel.Instance.Version > 1)
            {
                if (SelectedTag == null)
                    return;

                int selCnt = ResultsViewModel.Instance.SelectedSounds.Count;

                int xChanCount = WaveformViewModel.Instance.extractedChans.Count;
                int[] xChanNumArray = null;

                bool bSingleSelected = MainWindowViewModel.Instance.isSingleSelected();

                if (bSingleSelected == true)
                {
                    // With a single sound selected, a reversed region cannot be tagged while the
                    // view is zoomed or the yellow region markers are shown, because the stored
                    // byte range would not match the reversed audio. The user is told to reverse
                    // after zooming.
                    if (MainWindowViewModel.Instance.IsReversedRegion == true)
                    {
                        if (WaveformViewModel.Instance.zoomed == true || WaveformViewModel.Instance.mrkInYellowVisible == true)
                        {
                            Utils.ShowInfoMessageOnResults(LogEventType.Warning, "", "Reverse after all zooming always, and then press T.");
                            return;
                        }
                    }

                    xChanNumArray = new int[xChanCount];
                    for (int iChanIndex = 0; iChanIndex < xChanCount; iChanIndex++)
                    {
                        xChanNumArray[iChanIndex] = WaveformViewModel.Instance.extractedChans[iChanIndex].nChannelNum;
                    }
                }

                // Tag ids continue from the current entry count and rise by one per added sound. A
                // list holding 5 entries that receives 3 sounds assigns ids 5, 6 and 7.
                int tagId = Instance.GetTagCount();

                foreach (var sound in ResultsViewModel.Instance.SelectedSounds)
                {
                    TagModel tagModel = CreateTagModel(sound, tagId);

                    // The Path column shows a label rather than a folder for non-local sounds:
                    // "PSE" for CloudPackView sounds and "Cloud" for encrypted folders or http
                    // addresses. On macOS the folder comes from the sound's path, elsewhere from
                    // its folder field.
                    string folder = elvezo.Helper.Utils.IsMacOS() ? Path.GetDirectoryName(sound.path) : sound.folder;
                    if (sound.is_cloudpack == CloudPackType.CloudPackView)
                    {
                        folder = "PSE";
                    }
                    else if (Encryption.IsEncrypt(folder) || folder.ToLower().StartsWith("http"))
                    {
                        folder = "Cloud";
                    }

                    // IsPreventSave stays true while the initializer sets the properties, so
                    // assigning them does not trigger per-property saving; it is cleared once the
                    // object is complete.
                    TagViewModel tvm = new TagViewModel(tagModel)
                    {
                        IsPreventSave = true,
                        FileName = tagModel.sFilename,
                        Path = folder,
                        Description = sound.description,
                        Category = sound.category,
                        SubCategory = sound.subcategory,
                        Channels = (int)sound.channels.GetValueOrDefault(2),
                        Length = tagModel.IsRegion() ? tagModel.endSec - tagModel.startSec : sound.length.GetValueOrDefault(),
                        IsRegion = tagModel.IsRegion(),
                        Start = tagModel.startSec,
                        End = tagModel.IsRegion() ? tagModel.endSec : sound.length.GetValueOrDefault(),
                        IsChecked = false
                    };
                    tvm.IsPreventSave = false;

                    SelectedTag.TagChildren.Add(tvm);
                    tagId++;
                }

                // All sounds are added before the one save, so the file is written once per
                // command.
                RefreshTitle();

                Save(SelectedTag);

                if (selCnt > 0)
                {
                    if (selCnt == 1)
                    {
                        Utils.ShowInfoMessageOnResults(LogEventType.Information, "", $"Added to Taglist", 2000);
                    }
                    else
                    {
                        Utils.ShowInfoMessageOnResults(LogEventType.Information, "", $"Added {selCnt} files to Taglist", 2000);
                    }
                }

                // Asks the document dock to show the taglist after an add.
                ResultListDocumentDock.Instance.CreateTaglist();
            }
        }

        // Create a taglist model from the new sound model.
        public static TagModel CreateTagModel(SoundViewModel sound, int tagId)
        {
            // Builds a TagModel that records the sound together with the current player, waveform
            // and channel state, so the entry can restore that state later. Values that describe a
            // single open waveform (range, reversal, extraction, solo, mixing) are kept only when
            // exactly one sound is selected and reset otherwise.
            int iCount = WaveformViewModel.Instance.extractedChans.Count;
            int[] xChanNumArray = null;
            int totalSampleCount = -1;
            bool bSingleSelected = MainWindowViewModel.Instance.isSingleSelected();

            // Frame count comes from the first channel of the loaded waveform. It stays -1 when no
            // waveform is loaded or the channel is empty.
            if (MyWaveForm.Instance.Wave != null)
            {
                if (MyWaveForm.Instance.Wave[0].Count() > 0)
                    totalSampleCount = MyWaveForm.Instance.Wave[0].Count();
            }

            // Copies the channel numbers of the extracted channels in order, for example channels
            // 3 and 4 give [3, 4]. An empty extraction list gives an empty array.
            xChanNumArray = new int[iCount];
            for (int iChanIndex = 0; iChanIndex < iCount; iChanIndex++)
            {
                xChanNumArray[iChanIndex] = WaveformViewModel.Instance.extractedChans[iChanIndex].nChannelNum;
            }

            bool isPSESound = sound.is_cloudpack == CloudPackType.CloudPackView;

            string folder = sound.sFolder;
            string filename = sound.sFilename;

            bool isSplitFiles = false;
            int xSplitCount = 0;
            List<string> xSplitPaths = new List<string>();
            // An is_split value of -2 marks a sound made of several split files; their full paths
            // are collected in order and their count is stored. Any other value leaves the split
            // fields empty.
            if (sound.is_split == -2)
            {
                isSplitFiles = true;
                List<SoundViewModel> splitSounds = sound.SplitSounds;
                if (splitSounds != null)
                {
                    xSplitCount = splitSounds.Count;
                    foreach (SoundViewModel splitSnd in splitSounds)
                    {
                        xSplitPaths.Add(splitSnd.GetFullPath());
                    }
                }
            }

            // -1 marks "not set" for ranges and times. These values are kept whenever more than
            // one sound is selected.
            long rangeStart = -1;
            long rangeEnd = -1;
            double selectedStart = -1;
            double selectedEnd = -1;
            if (bSingleSelected == true)
            {
                // An empty time field in the info strip counts as 0 seconds; other text goes
                // through ConvertStringToRangeTime.
                selectedStart = InfoStripViewModel.Instance.StartSec == "" ? 0 : Utils.ConvertStringToRangeTime(InfoStripViewModel.Instance.StartSec);
                selectedEnd = InfoStripViewModel.Instance.EndSec == "" ? 0 : Utils.ConvertStringToRangeTime(InfoStripViewModel.Instance.EndSec);

                // Chooses the byte range in priority order: the reversed-region range, then the
                // yellow marker range when the markers are shown, then the current zoom range.
                if (MainWindowViewModel.Instance.IsReversedRegion == true)
                {
                    rangeStart = WaveformViewModel.Instance._zoomStartBytesForRev;
                    rangeEnd = WaveformViewModel.Instance._zoomEndBytesForRev;
                }
                else if(WaveformViewModel.Instance.mrkInYellowVisible == true)
                {
                    rangeStart = WaveformViewModel.Instance._rangeStart;
                    rangeEnd = WaveformViewModel.Instance._rangeEnd;
                }
                else
                {
                    rangeStart = WaveformViewModel.Instance._zoomStartBytes;
                    rangeEnd = WaveformViewModel.Instance._zoomEndBytes;
                }
            }

            string path = sound.sFullPath;
            // PSE entries are stored under an .ogg name. For example "rain.wav" becomes
            // "rain.ogg", while sFullPath keeps the sound's own path.
            if (isPSESound)
            {
                filename = Path.ChangeExtension(filename, "ogg");
            }

            // A single sound that is currently reversed points to the temporary reversed file in
            // the app data folder, so recall plays the reversed audio.
            if (bSingleSelected == true && MainWindowViewModel.Instance.IsReversed == true)
            {
                path = Path.Combine(MainWindowViewModel.Instance.appDataTemp, MainWindowViewModel.Instance.strTempReversedFile);
            }

            // Starts from a copy of the main window's current TagModel, so fields not overwritten
            // below carry over from it. The two other factory methods start from an empty TagModel
            // instead.
            TagModel do_model = new TagModel(MainWindowViewModel.Instance.TagModel);
            do_model.id = sound.id.GetValueOrDefault();
            do_model.sFullPath = path;
            do_model.sFilename = filename;
            do_model.folder = (isPSESound == true) ? "" : folder;
            do_model.tagId = tagId;
            // PSE ids are stored encrypted with the login id. OnTagList_SelectionChanged decrypts
            // them with the same id and shows "Wrong User Account" when decryption fails.
            do_model.soundId = isPSESound == true ? Encryption.Encrypt(((PSESoundViewModel)sound).qId, LicenseWindowViewModel.Instance.LoginId) : "";
            do_model.libPSEId = isPSESound == true ? Encryption.Encrypt(((PSESoundViewModel)sound).unique_id, LicenseWindowViewModel.Instance.LoginId) : "";
            do_model.library = sound.library;
            do_model.length = sound.length.GetValueOrDefault();
            do_model.channels = (int)sound.channels.GetValueOrDefault(2);
            do_model.description = sound.description;
            do_model.category = sound.category;
            do_model.subcategory = sound.subcategory;
            do_model.sample_rate = (int)sound.sample_rate.GetValueOrDefault(48000);
            do_model.bit_depth = (int)sound.bit_depth.GetValueOrDefault(16);
            do_model.comments = sound.comments;
            do_model.sync_point = sound.sync_point.GetValueOrDefault();
            do_model.pitch = SoundPlayer.Instance.Pitch;
            do_model.pitchFx = SoundPlayer.Instance.PitchFX;
            do_model.speed = SoundPlayer.Instance.Speed;
            do_model.isChecked = true; // default marked as xfered
            do_model.startSec = selectedStart;
            do_model.endSec = selectedEnd;
            do_model.startPos = WaveformViewModel.Instance.mrkInYellowMargin.Left;
            do_model.endPos = WaveformViewModel.Instance.mrkOutYellowMargin.Left + WaveformViewModel.Instance.mrkOutYellowMarginOffset;
            do_model.zoomStartBytes = rangeStart;
            do_model.zoomEndBytes = rangeEnd;
            // The count of extracted channels is stored, while extractedChannels below holds the
            // channel numbers themselves.
            do_model.extractedChanNum = xChanNumArray.Length; // default all chan extracted
            // Each mixing and reversal flag reads the live main-window state only when one sound
            // is selected; otherwise it is false.
            do_model.isSummed2Mono = bSingleSelected == false ? false : MainWindowViewModel.Instance.IsSummed2Mono;
            do_model.isDMixMono = bSingleSelected == false ? false : MainWindowViewModel.Instance.IsDmixMono;
            do_model.isReversed = bSingleSelected == false ? false : MainWindowViewModel.Instance.IsReversed;
            do_model.isReversedRegion = bSingleSelected == false ? false : MainWindowViewModel.Instance.IsReversedRegion;
            do_model.isSplitFiles = isSplitFiles;
            do_model.isMuteChans01 = QAPViewModel.Instance.chkMute01;
            do_model.isMuteChans02 = QAPViewModel.Instance.chkMute02;
            do_model.isMuteChans03 = QAPViewModel.Instance.chkMute03;
            do_model.isMuteChans04 = QAPViewModel.Instance.chkMute04;
            do_model.isMuteChans05 = QAPViewModel.Instance.chkMute05;
            do_model.isMuteChans06 = QAPViewModel.Instance.chkMute06;
            do_model.isMuteChans07 = QAPViewModel.Instance.chkMute07;
            do_model.isMuteChans08 = QAPViewModel.Instance.chkMute08;
            do_model.isMuteChans09 = QAPViewModel.Instance.chkMute09;
            do_model.isMuteChans10 = QAPViewModel.Instance.chkMute10;
            do_model.isMuteChans11 = QAPViewModel.Instance.chkMute11;
            do_model.isMuteChans12 = QAPViewModel.Instance.chkMute12;
            do_model.isMuteChans13 = QAPViewModel.Instance.chkMute13;
            do_model.isMuteChans14 = QAPViewModel.Instance.chkMute14;
            do_model.isMuteChans15 = QAPViewModel.Instance.chkMute15;
            do_model.isMuteChans16 = QAPViewModel.Instance.chkMute16;
            do_model.isExtracted = bSingleSelected == false ? false : WaveformViewModel.Instance.IsExtracted;
            do_model.solo = bSingleSelected == false ? 0 : MainWindowViewModel.Instance.iSoloed;
            do_model.splitCount = isSplitFiles == true ? xSplitCount : 0;
            do_model.isDMixStereo = bSingleSelected == false ? false : QAPViewModel.Instance.IsDmixStereo;
            do_model.isFalseModel = false;
            // Total bytes are derived as the waveform's sample count times two. For example 48,000
            // samples give 96,000.
            do_model.totalBytes = MyWaveForm.Instance.TotalSampleCount * 2;
            do_model.frameCount = bSingleSelected == true ? totalSampleCount : 0;
            do_model.tempReversedFile = bSingleSelected == true && MainWindowViewModel.Instance.IsReversed == true ? MainWindowViewModel.Instance.strTempReversedFile : "";
            do_model.is_split = sound.is_split;
            do_model.is_cloudpack = (long)sound.is_cloudpack;
            do_model.extractedChannels = xChanNumArray;
            do_model.splitPaths = xSplitPaths.ToArray();
            do_model.trackTitle = sound.track_title;
            do_model.mrkYellowVisible = WaveformViewModel.Instance.mrkInYellowVisible && WaveformViewModel.Instance.mrkOutYellowVisible;

            return do_model;
        }

        /// <summary>
        /// Builds a TagModel for one extracted channel from the caller's arguments. Unlike
        /// CreateTagModel it starts from an empty TagModel and does not set isChecked. isFalseModel
        /// becomes true for every loop index above 0, so when a sound is split into several models
        /// only the first counts as the real one.
        /// </summary>
        public static TagModel CreateTagModelForExtractedChannel(SoundViewModel sound, int tagId, string path, string filename, string sFolder,
            int extractChan, bool isExtracted, int soloed, int loopIndex, bool isSplit, int splitCount, string[] splitPaths, int[] extractedChannels,
            bool bSingleSelected)
        {
            SoundPlayer soundPlayer = SoundPlayer.Instance;

            long rangeStart = -1;
            long rangeEnd = -1;
            double selectedStart = -1;
            double selectedEnd = -1;
            if (bSingleSelected == true)
            {
                selectedStart = InfoStripViewModel.Instance.StartSec == "" ? 0 : Utils.ConvertStringToRangeTime(InfoStripViewModel.Instance.StartSec);
                selectedEnd = InfoStripViewModel.Instance.EndSec == "" ? 0 : Utils.ConvertStringToRangeTime(InfoStripViewModel.Instance.EndSec);

                if (MainWindowViewModel.Instance.IsReversedRegion == true)
                {
                    rangeStart = WaveformViewModel.Instance._zoomStartBytesForRev;
                    rangeEnd = WaveformViewModel.Instance._zoomEndBytesForRev;
                }
                else if (WaveformViewModel.Instance.mrkInYellowVisible == true)
                {
                    rangeStart = WaveformViewModel.Instance._rangeStart;
                    rangeEnd = WaveformViewModel.Instance._rangeEnd;
                }
                else
                {
                    rangeStart = WaveformViewModel.Instance._zoomStartBytes;
                    rangeEnd = WaveformViewModel.Instance._zoomEndBytes;
                }
            }

            int totalSampleCount = -1;
            if (MyWaveForm.Instance.Wave != null)
            {
                if (MyWaveForm.Instance.Wave[0].Count() > 0)
                    totalSampleCount = MyWaveForm.Instance.Wave[0].Count();
            }
            // Range, time and marker fields follow the same rules as in CreateTagModel; solo,
            // extraction and the split data come from the arguments rather than from the live
            // view.
            TagModel do_model = new TagModel()
            {
                id = sound.id.GetValueOrDefault(),
                tagId = tagId,
                sFullPath = path,
                sFilename = filename,
                folder = sFolder,
                length = sound.length.GetValueOrDefault(),
                channels = (int)sound.channels.GetValueOrDefault(2),
                description = sound.description,
                category = sound.category,
                subcategory = sound.subcategory,
                sample_rate = (int)sound.sample_rate.GetValueOrDefault(48000),
                bit_depth = (int)sound.bit_depth.GetValueOrDefault(16),
                comments = sound.comments,
                sync_point = sound.sync_point.GetValueOrDefault(),
                pitch = soundPlayer.Pitch,
                pitchFx = soundPlayer.PitchFX,
                speed = soundPlayer.Speed,
                mrkYellowVisible = WaveformViewModel.Instance.mrkInYellowVisible && WaveformViewModel.Instance.mrkOutYellowVisible,
                mrkSyncVisible = WaveformViewModel.Instance.mrkSyncVisible,
                startSec = selectedStart,
                endSec = selectedEnd,
                startPos = WaveformViewModel.Instance.mrkInYellowMargin.Left,
                endPos = WaveformViewModel.Instance.mrkOutYellowMargin.Left + WaveformViewModel.Instance.mrkOutYellowMarginOffset,
                zoomStartBytes = rangeStart,
                zoomEndBytes = rangeEnd,
                extractedChanNum = extractChan,
                isSummed2Mono = bSingleSelected == false ? false : MainWindowViewModel.Instance.IsSummed2Mono,
                isDMixMono = bSingleSelected == false ? false : MainWindowViewModel.Instance.IsDmixMono,
                isReversed = bSingleSelected == false ? false : MainWindowViewModel.Instance.IsReversed,
                isReversedRegion = bSingleSelected == false ? false : MainWindowViewModel.Instance.IsReversedRegion,
                isSplitFiles = isSplit,
                isExtracted = isExtracted,
                solo = soloed,
                splitCount = isSplit == true ? splitCount : 0,
                isFalseModel = loopIndex > 0 ? true : false,
                totalBytes = MyWaveForm.Instance.TotalSampleCount * 2,
                frameCount = bSingleSelected == true ? totalSampleCount : 0,
                tempReversedFile = bSingleSelected == true && MainWindowViewModel.Instance.IsReversed == true ? MainWindowViewModel.Instance.strTempReversedFile : "",
                is_split = sound.is_split,
                is_cloudpack = (long)sound.is_cloudpack,
                extractedChannels = extractedChannels,
                splitPaths = splitPaths,
                isMashed = QAPViewModel.Instance.IsMashed,
                trackTitle = sound.track_title,
                isZoomed = bSingleSelected == true ? WaveformViewModel.Instance._zoomed : false,
                isMuteChans01 = QAPViewModel.Instance.chkMute01,
                isMuteChans02 = QAPViewModel.Instance.chkMute02,
                isMuteChans03 = QAPViewModel.Instance.chkMute03,
                isMuteChans04 = QAPViewModel.Instance.chkMute04,
                isMuteChans05 = QAPViewModel.Instance.chkMute05,
                isMuteChans06 = QAPViewModel.Instance.chkMute06,
                isMuteChans07 = QAPViewModel.Instance.chkMute07,
                isMuteChans08 = QAPViewModel.Instance.chkMute08,
                isMuteChans09 = QAPViewModel.Instance.chkMute09,
                isMuteChans10 = QAPViewModel.Instance.chkMute10,
                isMuteChans11 = QAPViewModel.Instance.chkMute11,
                isMuteChans12 = QAPViewModel.Instance.chkMute12,
                isMuteChans13 = QAPViewModel.Instance.chkMute13,
                isMuteChans14 = QAPViewModel.Instance.chkMute14,
                isMuteChans15 = QAPViewModel.Instance.chkMute15,
                isMuteChans16 = QAPViewModel.Instance.chkMute16
            };

            return do_model;
        }

        /// <summary>
        /// Like CreateTagModelForExtractedChannel, but for transferring a whole sound. Split
        /// sources are recorded as one channel each, extractedChanNum is always 0, and extraction
        /// and solo are kept only for a single selection.
        /// </summary>
        public static TagModel CreateTagModelForTransfer(SoundViewModel sound, int tagId,
            string path, string filename, string sFolder, bool isSplit, int splitCount, string[] splitPaths,
            int[] extractedChannels, bool bSingleSelected, int soloed)
        {
            SoundPlayer soundPlayer = SoundPlayer.Instance;

            long rangeStart = -1;
            long rangeEnd = -1;
            double selectedStart = -1;
            double selectedEnd = -1;
            if (bSingleSelected == true)
            {
                selectedStart = InfoStripViewModel.Instance.StartSec == "" ? 0 : Utils.ConvertStringToRangeTime(InfoStripViewModel.Instance.StartSec);
                selectedEnd = InfoStripViewModel.Instance.EndSec == "" ? 0 : Utils.ConvertStringToRangeTime(InfoStripViewModel.Instance.EndSec);

                if (MainWindowViewModel.Instance.IsReversedRegion == true)
                {
                    rangeStart = WaveformViewModel.Instance._zoomStartBytesForRev;
                    rangeEnd = WaveformViewModel.Instance._zoomEndBytesForRev;
                }
                else if (WaveformViewModel.Instance.mrkInYellowVisible == true)
                {
                    rangeStart = WaveformViewModel.Instance._rangeStart;
                    rangeEnd = WaveformViewModel.Instance._rangeEnd;
                }
                else
                {
                    rangeStart = WaveformViewModel.Instance._zoomStartBytes;
                    rangeEnd = WaveformViewModel.Instance._zoomEndBytes;
                }
            }

            int totalSampleCount = -1;
            if (MyWaveForm.Instance.Wave != null)
            {
                if (MyWaveForm.Instance.Wave[0].Count() > 0)
                    totalSampleCount = MyWaveForm.Instance.Wave[0].Count();
            }
            // channels is forced to 1 for split files, since each split file holds one channel;
            // otherwise it falls back to 2 when the sound has no channel count.
            TagModel do_model = new TagModel()
            {
                id = sound.id.GetValueOrDefault(),
                tagId = tagId,
                sFullPath = path,
                sFilename = filename,
                folder = sFolder,
                length = sound.length.GetValueOrDefault(),
                channels = (isSplit == true) ? 1 : (int)sound.channels.GetValueOrDefault(2),
                description = sound.description,
                category = sound.category,
                subcategory = sound.subcategory,
                sample_rate = (int)sound.sample_rate.GetValueOrDefault(48000),
                bit_depth = (int)sound.bit_depth.GetValueOrDefault(16),
                comments = sound.comments,
                sync_point = sound.sync_point.GetValueOrDefault(),
                pitch = soundPlayer.Pitch,
                pitchFx = soundPlayer.PitchFX,
                speed = soundPlayer.Speed,
                mrkYellowVisible = WaveformViewModel.Instance.mrkInYellowVisible && WaveformViewModel.Instance.mrkOutYellowVisible,
                mrkSyncVisible = WaveformViewModel.Instance.mrkSyncVisible,
                startSec = selectedStart,
                endSec = selectedEnd,
                startPos = WaveformViewModel.Instance.mrkInYellowMargin.Left,
                endPos = WaveformViewModel.Instance.mrkOutYellowMargin.Left + WaveformViewModel.Instance.mrkOutYellowMarginOffset,
                zoomStartBytes = rangeStart,
                zoomEndBytes = rangeEnd,
                extractedChanNum = 0,
                isSummed2Mono = bSingleSelected == false ? false : MainWindowViewModel.Instance.IsSummed2Mono,
                isDMixMono = bSingleSelected == false ? false : MainWindowViewModel.Instance.IsDmixMono,
                isReversed = bSingleSelected == false ? false : MainWindowViewModel.Instance.IsReversed,
                isReversedRegion = bSingleSelected == false ? false : MainWindowViewModel.Instance.IsReversedRegion,
                isSplitFiles = isSplit,
                isExtracted = bSingleSelected == false ? false : WaveformViewModel.Instance.IsExtracted,
                solo = bSingleSelected == true ? soloed : 0,
                splitCount = isSplit == true ? splitCount : 0,
                isDMixStereo = bSingleSelected == false ? false :QAPViewModel.Instance.IsDmixStereo,
                isFalseModel = false,
                totalBytes = MyWaveForm.Instance.TotalSampleCount * 2,
                frameCount = bSingleSelected == true ? totalSampleCount : 0,
                tempReversedFile = bSingleSelected == true && MainWindowViewModel.Instance.IsReversed == true ? MainWindowViewModel.Instance.strTempReversedFile : "",
                is_split = sound.is_split,
                is_cloudpack = (long)sound.is_cloudpack,
                extractedChannels = extractedChannels,
                splitPaths = splitPaths,
                isMashed = QAPViewModel.Instance.IsMashed,
                trackTitle = sound.track_title,
                isZoomed = bSingleSelected == true ? WaveformViewModel.Instance._zoomed : false,
                isMuteChans01 = QAPViewModel.Instance.chkMute01,
                isMuteChans02 = QAPViewModel.Instance.chkMute02,
                isMuteChans03 = QAPViewModel.Instance.chkMute03,
                isMuteChans04 = QAPViewModel.Instance.chkMute04,
                isMuteChans05 = QAPViewModel.Instance.chkMute05,
                isMuteChans06 = QAPViewModel.Instance.chkMute06,
                isMuteChans07 = QAPViewModel.Instance.chkMute07,
                isMuteChans08 = QAPViewModel.Instance.chkMute08,
                isMuteChans09 = QAPViewModel.Instance.chkMute09,
                isMuteChans10 = QAPViewModel.Instance.chkMute10,
                isMuteChans11 = QAPViewModel.Instance.chkMute11,
                isMuteChans12 = QAPViewModel.Instance.chkMute12,
                isMuteChans13 = QAPViewModel.Instance.chkMute13,
                isMuteChans14 = QAPViewModel.Instance.chkMute14,
                isMuteChans15 = QAPViewModel.Instance.chkMute15,
                isMuteChans16 = QAPViewModel.Instance.chkMute16
            };

            return do_model;
        }

        // Add New Tag from Database collection panel
        public void AddTagForCollection()
        {
            // Adding from a collection is refused while the taglist tab is active, and needs a
            // selected list.
            if (MainWindowViewModel.Instance.TabState == TabStateEnum.TagList)
            {
                Utils.SetMark("Not Allowed on Taglist.");
                return;
            }

            if (SelectedTag == null)
                return;

            // Get the selected items from CommonTreeDataGridViewModel
            var selectedItems = CommonTreeDataGridViewModel.Instance.NodeTreeData?.RowSelection?.SelectedItems?.ToList();
            // With more than one row selected in the tree, every row is converted. A single
            // selection falls to the else branch, which reads SelectedItem instead of the row
            // selection.
            if (selectedItems != null && selectedItems.Count > 1)
            {
                // Add all selected items
                int itemCount = 0;
                foreach (var item in selectedItems)
                {
                    // Three row types are understood: collection files are converted to a sound,
                    // and history and transfer rows carry one. Rows of any other type are skipped
                    // and not counted.
                    SoundViewModel sound = null;
                    if (item is CollectionFileItem collectionFileItem)
                    {
                        sound = CommonTreeDataGridViewModel.Instance.ConvertCollectionFileToSoundViewModel(collectionFileItem);
                    }
                    else if (item is HistoryItem historyItem)
                    {
                        sound = historyItem.Sound;
                    }
                    else if (item is XferItem xferItem)
                    {
                        sound = xferItem.Sound;
                    }

                    if (sound != null)
                    {
                        AddSingleTagForCollection(sound);
                        itemCount++;
                    }
                }

                // Saving, the message and showing the taglist happen only when at least one row
                // produced a sound.
                if (itemCount > 0)
                {
                    RefreshTitle();
                    Save(SelectedTag);
                    Utils.ShowInfoMessageOnResults(LogEventType.Information, "", $"Added {itemCount} files to Taglist", 2000);
                    ResultListDocumentDock.Instance.CreateTaglist();
                }
            }
            else
            {
                // Single item selected, add just that one
                SoundViewModel sound = null;
                // The row types are tried in the same order as in the multi-row branch.
                CollectionFileItem? collectionFileItem = CommonTreeDataGridViewModel.Instance.SelectedItem as CollectionFileItem;
                if (collectionFileItem != null)
                {
                    sound = CommonTreeDataGridViewModel.Instance.ConvertCollectionFileToSoundViewModel(collectionFileItem);
                }
                else
                {
                    HistoryItem? historyItem = CommonTreeDataGridViewModel.Instance.SelectedItem as HistoryItem;
                    if (historyItem != null)
                    {
                        sound = historyItem.Sound;
                    }
                    else
                    {
                        XferItem? xferItem = CommonTreeDataGridViewModel.Instance.SelectedItem as XferItem;
                        if (xferItem != null)
                        {
                            sound = xferItem.Sound;
                        }
                    }
                }

                // A selection of any other type adds nothing and shows no message.
                if (sound == null)
                    return;

                AddSingleTagForCollection(sound);

                RefreshTitle();

                Save(SelectedTag);

                Utils.ShowInfoMessageOnResults(LogEventType.Information, "", "Added to Taglist", 2000);

                ResultListDocumentDock.Instance.CreateTaglist();
            }
        }

        // Helper method to add a single tag for collection
        private void AddSingleTagForCollection(SoundViewModel sound)
        {
            // Builds one entry from a collection sound and appends it to the selected list. The
            // caller saves. As in AddTag, nothing happens unless the version value exceeds 1.
            if ((int)MainWindowViewModel.Instance.Version > 1)
            {
                int iCount = WaveformViewModel.Instance.extractedChans.Count;
                int[] xChanNumArray = null;
                int totalSampleCount = -1;

                if (MyWaveForm.Instance.Wave != null)
                {
                    if (MyWaveForm.Instance.Wave[0].Count() > 0)
                        totalSampleCount = MyWaveForm.Instance.Wave[0].Count();
                }

                // Same guard as in AddTag: a reversed region cannot be tagged while zoomed or
                // while the yellow markers are shown. The method returns after the warning, but
                // callers continue with their save and message.
                if (MainWindowViewModel.Instance.IsReversedRegion == true)
                {
                    if (WaveformViewModel.Instance.zoomed == true || WaveformViewModel.Instance.mrkInYellowVisible == true)
                    {
                        Utils.ShowInfoMessageOnResults(LogEventType.Warning, "", "Reverse after all zooming always, and then press T.");
                        return;
                    }
                }

                xChanNumArray = new int[iCount];
                for (int iChanIndex = 0; iChanIndex < iCount; iChanIndex++)
                {
                    xChanNumArray[iChanIndex] = WaveformViewModel.Instance.extractedChans[iChanIndex].nChannelNum;
                }

                // Each call reads the current count. The previous call has already appended its
                // entry, so a batch gets ids that rise by one, for example 4, 5, 6.
                int tagId = Instance.GetTagCount();

                // Extract required parameters from SoundViewModel
                string folder = sound.folder;
                string path = sound.path;

                // Collection paths are stored encrypted. Direct cloud sounds are decrypted with a
                // fixed key and all others with the current user id.
                if (sound.is_cloudpack == CloudPackType.CloudPackDirect)
                {
                    path = Encryption.Decrypt(sound.path, "bh-000");
                }
                else
                {
                    path = Encryption.Decrypt(sound.path, MainWindowViewModel.Instance.strUserID);
                }

                if (path.ToLower().StartsWith("http"))
                {
                    folder = path.Substring(0, path.LastIndexOf('/'));
                }
                else
                {
                    folder = System.IO.Path.GetDirectoryName(path);
                }

                long rangeStart = -1;
                long rangeEnd = -1;
                double selectedStart = -1;
                double selectedEnd = -1;

                // Unlike CreateTagModel, the info strip times and the byte range are always read,
                // because this path treats the sound as the single selected one.
                selectedStart = InfoStripViewModel.Instance.StartSec == "" ? 0 : Utils.ConvertStringToRangeTime(InfoStripViewModel.Instance.StartSec);
                selectedEnd = InfoStripViewModel.Instance.EndSec == "" ? 0 : Utils.ConvertStringToRangeTime(InfoStripViewModel.Instance.EndSec);

                if (MainWindowViewModel.Instance.IsReversedRegion == true)
                {
                    rangeStart = WaveformViewModel.Instance._zoomStartBytesForRev;
                    rangeEnd = WaveformViewModel.Instance._zoomEndBytesForRev;
                }
                else if (WaveformViewModel.Instance.mrkInYellowVisible == true)
                {
                    rangeStart = WaveformViewModel.Instance._rangeStart;
                    rangeEnd = WaveformViewModel.Instance._rangeEnd;
                }
                else
                {
                    rangeStart = WaveformViewModel.Instance._zoomStartBytes;
                    rangeEnd = WaveformViewModel.Instance._zoomEndBytes;
                }

                // Starts from a copy of the main window's TagModel, with id 0. It is marked as
                // transferred and stores only the yellow in-marker visibility, where
                // CreateTagModel requires both markers to be visible.
                TagModel do_model = new TagModel(MainWindowViewModel.Instance.TagModel)
                {
                    id = 0,
                    sFullPath = path,
                    sFilename = sound.filename,
                    tagId = tagId,
                    folder = folder,
                    length = sound.length.GetValueOrDefault(),
                    channels = (int)sound.channels.GetValueOrDefault(2),
                    description = sound.description,
                    category = sound.category,
                    subcategory = sound.subcategory,
                    sample_rate = (int)sound.sample_rate.GetValueOrDefault(48000),
                    bit_depth = (int)sound.bit_depth.GetValueOrDefault(16),
                    comments = sound.comments,
                    sync_point = sound.sync_point.GetValueOrDefault(),
                    pitch = SoundPlayer.Instance.Pitch,
                    pitchFx = SoundPlayer.Instance.PitchFX,
                    speed = SoundPlayer.Instance.Speed,
                    isChecked = true, // default marked as xfered
                    mrkYellowVisible = WaveformViewModel.Instance.mrkInYellowVisible,
                    mrkSyncVisible = WaveformViewModel.Instance.mrkSyncVisible,
                    startSec = selectedStart,
                    endSec = selectedEnd,
                    startPos = WaveformViewModel.Instance.mrkInYellowMargin.Left,
                    endPos = WaveformViewModel.Instance.mrkOutYellowMargin.Left + WaveformViewModel.Instance.mrkOutYellowMarginOffset,
                    zoomStartBytes = rangeStart,
                    zoomEndBytes = rangeEnd,
                    extractedChanNum = 0,
                    isSummed2Mono = MainWindowViewModel.Instance.IsSummed2Mono,
                    isDMixMono = MainWindowViewModel.Instance.IsDmixMono,
                    isReversed = MainWindowViewModel.Instance.IsReversed,
                    isReversedRegion = MainWindowViewModel.Instance.IsReversedRegion,
                    isSplitFiles = false,
                    isMuteChans01 = QAPViewModel.Instance.chkMute01,
                    isMuteChans02 = QAPViewModel.Instance.chkMute02,
                    isMuteChans03 = QAPViewModel.Instance.chkMute03,
                    isMuteChans04 = QAPViewModel.Instance.chkMute04,
                    isMuteChans05 = QAPViewModel.Instance.chkMute05,
                    isMuteChans06 = QAPViewModel.Instance.chkMute06,
                    isMuteChans07 = QAPViewModel.Instance.chkMute07,
                    isMuteChans08 = QAPViewModel.Instance.chkMute08,
                    isMuteChans09 = QAPViewModel.Instance.chkMute09,
                    isMuteChans10 = QAPViewModel.Instance.chkMute10,
                    isMuteChans11 = QAPViewModel.Instance.chkMute11,
                    isMuteChans12 = QAPViewModel.Instance.chkMute12,
                    isMuteChans13 = QAPViewModel.Instance.chkMute13,
                    isMuteChans14 = QAPViewModel.Instance.chkMute14,
                    isMuteChans15 = QAPViewModel.Instance.chkMute15,
                    isMuteChans16 = QAPViewModel.Instance.chkMute16,
                    isExtracted = WaveformViewModel.Instance.IsExtracted,
                    solo = MainWindowViewModel.Instance.iSoloed,
                    splitCount = 0,
                    isDMixStereo = QAPViewModel.Instance.IsDmixStereo,
                    isFalseModel = false,
                    totalBytes = MyWaveForm.Instance.TotalSampleCount * 2,
                    frameCount = totalSampleCount,
                    tempReversedFile = (bool)MainWindowViewModel.Instance.IsReversed ? MainWindowViewModel.Instance.strTempReversedFile : "",
                    is_split = sound.is_split,
                    is_cloudpack = (long)sound.is_cloudpack,
                    extractedChannels = xChanNumArray,
                    splitPaths = new string[0],
                    trackTitle = sound.track_title
                };

                // Create TagViewModel from TagModel
                TagViewModel tvm = new TagViewModel(do_model)
                {
                    FileName = sound.filename,
                    Path = elvezo.Helper.Utils.IsMacOS() ? Path.GetDirectoryName(sound.path) : sound.folder,
                    Description = sound.description,
                    Category = sound.category,
                    SubCategory = sound.subcategory,
                    Length = do_model.IsRegion() ? do_model.endSec - do_model.startSec : sound.length.GetValueOrDefault(),
                    IsRegion = do_model.IsRegion(),
                    Start = do_model.startSec,
                    End = do_model.IsRegion() ? do_model.endSec : sound.length.GetValueOrDefault(),
                    Channels = (int)sound.channels.GetValueOrDefault(2),
                    IsChecked = false
                };

                // Added without saving; AddTagForCollection saves once after all entries are in.
                SelectedTag.TagChildren.Add(tvm);
            }
        }

        /// <summary>
        /// Sets the tab title from the selected list and the badge from the count of entries not
        /// yet marked as transferred. Does nothing when no list is selected.
        /// </summary>
        public void RefreshTitle()
        {
            if (SelectedTag == null)
                return;

            string strNewName = SelectedTag.Title == "(default)" ? "" : SelectedTag.Title;
            // A list of 5 entries with 2 marked gives a count of 3, which RenameTitleOnTagListPage
            // shows in the badge.
            int count = (from x in SelectedTag.TagChildren where x.IsChecked == false select x).Count();

            RenameTitleOnTagListPage(strNewName, count);
        }

        // Here, folder path will be opened, not container folder path
        private void OnOpenFolder()
        {
            // Opens the taglist folder itself; OpenContainingFolder opens the folder of a selected
            // sound instead.
            string filePath = elvezo.Helper.Utils.GetTaglistFolder();
            Utils.OpenUrl(filePath);
        }

        /// <summary>
        /// Opens the folder holding the one selected sound. It does nothing for a multi-row
        /// selection, for encrypted paths or for paths starting with "http". The open runs on the
        /// task pool so the UI is not blocked.
        /// </summary>
        public void OpenContainingFolder()
        {
            if (SelectedSounds != null && SelectedSounds.Count == 1)
            {
                SoundPlayer.Instance.Pause();

                string filePath = Path.Combine(SelectedSounds[0].Path, SelectedSounds[0].FileName);
                if (Encryption.IsEncrypt(filePath) || filePath.StartsWith("http"))
                {
                    return;
                }

                RxApp.TaskpoolScheduler.Schedule(() =>
                {
                    elvezo.Helper.Utils.OpenFolder(filePath);
                });
            }
        }

        // Load the Taglist files from Taglist folder
        public void LoadTaglist(bool isShowMsg = true)
        {
            // Rebuilds every list from the XML files. TagList is cleared first, so all list
            // objects are new after each call, including calls made by the watcher.
            TagList.Clear();

            try
            {
                // Lists follow the order Directory.GetFiles returns, except the default list,
                // which is inserted at index 0. Any exception while scanning ends the scan
                // quietly, keeping the lists loaded so far.
                string[] files = Directory.GetFiles(elvezo.Helper.Utils.GetTaglistFolder(), "*.xml");
                foreach (var file in files)
                {
                    TaggedFileModel taggedFileModel = Open(file);
                    if (taggedFileModel != null)
                    {
                        TagItemViewModel tagItem = new TagItemViewModel();
                        tagItem.FullPath = file;

                        // The file default.xml becomes the "(default)" list. Every other file
                        // becomes a list titled with its file name without the extension, so
                        // "Foley.xml" is titled "Foley".
                        if (Path.GetFileNameWithoutExtension(file) == "default")
                        {
                            _defaultTagItem = tagItem;
                            tagItem.Title = "(default)";
                            if (TagList.Count == 0)
                            {
                                TagList.Add(tagItem);
                            }
                            else
                            {
                                TagList.Insert(0, tagItem);
                            }
                        }
                        else
                        {
                            tagItem.Title = Path.GetFileNameWithoutExtension(file);
                            TagList.Add(tagItem);
                        }

                        // Rebuilds each entry's grid row from its stored model.
                        foreach (var tm in taggedFileModel.TagList)
                        {
                            string folder = tm.folder;
                            // The Path column shows a label for cloud entries: "PSE", "Free Cloud"
                            // or "Cloud", depending on the cloud pack type. Local entries show
                            // their stored folder.
                            if (tm.is_cloudpack == (long)CloudPackType.CloudPackView)
                            {
                                folder = "PSE";
                            }
                            else if (tm.is_cloudpack == (long)CloudPackType.CloudPackDirect)
                            {
                                folder = "Free Cloud";
                            }
                            else if (tm.is_cloudpack == (long)CloudPackType.CloudPackTube)
                            {
                                folder = "Cloud";
                            }

                            TagViewModel tvm = new TagViewModel(tm)
                            {
                                FileName = tm.sFilename,
                                Path = folder,
                                Description = tm.description,
                                Category = tm.category,
                                SubCategory = tm.subcategory,
                            };

                            // Region entries show the region length. With startSec 2.5 and endSec
                            // 7.0 the length is 4.5 and End is 7.0; non-region entries show the
                            // whole length and end at it.
                            tvm.Length = tm.IsRegion() ? tm.endSec - tm.startSec : tm.length;
                            tvm.IsRegion = tm.IsRegion();
                            tvm.Start = tm.startSec;
                            tvm.End = tm.IsRegion() ? tm.endSec : tm.length;
                            tvm.Channels = tm.channels;
                            tvm.IsChecked = tm.isChecked;
                            // Cloud entries count as present. For split files with more than one
                            // path, the second path is checked, otherwise the full path. The flag
                            // only marks the row and removes nothing.
                            tvm.IsExistsFile = tm.is_cloudpack != 0 || ((tm.isSplitFiles && tm.splitPaths != null && tm.splitPaths.Length > 1) ? File.Exists(tm.splitPaths[1]) : File.Exists(tm.sFullPath));

                            // Entries with a displayed length of zero are left out of the list.
                            // They remain in the file until the list is next saved.
                            if (tvm.Length != 0)
                            {
                                tagItem.TagChildren.Add(tvm);
                            }
                        }
                    }
                }
            }
            catch { }

            // When no files were read or no default.xml was found, a new empty default list is
            // created, placed first and saved, so there is always a default list to fall back on.
            if (TagList.Count == 0 || _defaultTagItem == null)
            {
                _defaultTagItem = new TagItemViewModel();
                _defaultTagItem.Title = "(default)";
                if (TagList.Count == 0)
                {
                    TagList.Add(_defaultTagItem);
                }
                else
                {
                    TagList.Insert(0, _defaultTagItem);
                }

                Save(_defaultTagItem);
            }

            // Restores the list the user last had selected. An empty remembered title selects the
            // default list, and a title with no matching list selects TagList[0], which is the
            // default list.
            if (elvezoOptions.Instance.TaglistOption.LastSelectedTagItem.Length == 0)
            {
                SelectedTag = _defaultTagItem;
            }
            else
            {
                TagItemViewModel? item = TagList.Where(x => x.Title == elvezoOptions.Instance.TaglistOption.LastSelectedTagItem).FirstOrDefault();
                if (item != null)
                {
                    SelectedTag = item;
                }
                else
                {
                    SelectedTag = TagList[0];
                }
            }

            if (isShowMsg == true)
            {
                Utils.ShowMessage(LogEventType.Information, "Taglist Refresh is Completed", "");
            }
        }

        /// <summary>
        /// Static, so every instance shares one reader/writer lock around taglist file access. Open
        /// takes the reader side and Save takes the writer side, each waiting up to one second.
        /// </summary>
        private static ReaderWriterLock _FileLock = new ReaderWriterLock();
        /// <summary>
        /// Reads one taglist file into a TaggedFileModel. The serializer is built with the model's
        /// nested types so entries of those types can be read.
        /// </summary>
        private TaggedFileModel Open(string path)
        {
            if (File.Exists(path))
            {
                try
                {
                    _FileLock.AcquireReaderLock(1000);

                    var tagSerializer = new XmlSerializer(typeof(TaggedFileModel), typeof(TaggedFileModel).GetNestedTypes());
                    using (TextReader reader = new StreamReader(path))
                    {
                        return (TaggedFileModel)tagSerializer.Deserialize(reader);
                    }
                }
                catch (Exception ex)
                {
                    // Any failure to read or deserialize deletes the file, and the method then
                    // returns null, so LoadTaglist skips it.
                    File.Delete(path);
                }
                finally
                {
                    _FileLock.ReleaseReaderLock();
                }
            }

            return null;
        }

        /// <summary>
        /// Writes one list to its file. The default list goes to default.xml and every other list
        /// to its title plus ".xml". Only the TagModel of each entry is written, so changes that
        /// exist only on the view model are not stored.
        /// </summary>
        public void Save(TagItemViewModel obj)
        {
            if (obj == null)
                return;

            string folder = elvezo.Helper.Utils.GetTaglistFolder();

            // The title is mapped back to the file name LoadTaglist reads, so "(default)" saves to
            // default.xml.
            string name = obj.Title == "(default)" ? "default" : obj.Title;

            string path = Path.Combine(folder, name + ".xml");

            TaggedFileModel taggedFileModel = new TaggedFileModel();
            foreach (var tag in obj.TagChildren)
            {
                taggedFileModel.TagList.Add(tag.TagModel);
            }

            Save(taggedFileModel, path);
        }

        /// <summary>
        /// Serializes a model to the given path while holding the writer lock. The watcher is
        /// switched off during the write so this own change does not reload every list, and
        /// exceptions are swallowed.
        /// </summary>
        public void Save(TaggedFileModel obj, string path)
        {
            if (_fileSystemWatcher != null)
            {
                _fileSystemWatcher.EnableRaisingEvents = false;
            }

            try
            {
                _FileLock.AcquireWriterLock(1000);

                var tagType = obj.GetType();
                // The old file is deleted before the new one is written, so a failed write leaves
                // no file at that path.
                if (File.Exists(path))
                    File.Delete(path);

                var tagSerializer = new XmlSerializer(tagType, tagType.GetNestedTypes());
                using (XmlTextWriter writer = new XmlTextWriter(path, null))
                {
                    writer.Formatting = System.Xml.Formatting.Indented;
                    tagSerializer.Serialize(writer, obj);
                }
            }
            catch { }
            finally
            {
                _FileLock.ReleaseWriterLock();
            }

            // Events are switched back on whenever a watcher exists, whatever state they had
            // before the call.
            if (_fileSystemWatcher != null)
            {
                _fileSystemWatcher.EnableRaisingEvents = true;
            }
        }

        /// <summary>
        /// Closes every open rename box. Lists other than the default one that were being edited
        /// get their old title back, so an unfinished rename is discarded rather than committed.
        /// </summary>
        private void FinishAllEditing()
        {
            foreach (var item in TagList)
            {
                if (item.IsEditing && item.Title != "(default)")
                {
                    EscapeRenameTaglist(item);
                }
                item.IsEditing = false;
            }
        }

        /// <summary>
        /// Counts the entries of the list currently shown. AddTag and AddSingleTagForCollection use
        /// it as the next tag id, and it returns 0 when no list is shown.
        /// </summary>
        public int GetTagCount()
        {
            ObservableCollection<TagViewModel> node = Instance.TagChildren;
            if (node != null)
            {
                return node.Count();
            }

            return 0;
        }

        // Add the new taglist item
        private async void OnNewTagList()
        {
            // Open rename boxes are closed before the dialog so that their edits do not stay
            // pending behind it.
            FinishAllEditing();

            string tagListName = await Utils.ShowInputDialog("Create Taglist:", "", "/Assets/BHDatabaseDouble.svg", "", false);
            // Focus is returned to the main window after the input dialog closes.
            MainWindow.Instance.Focus();

            if (tagListName != null && tagListName.Length > 0)
            {
                if (Utils.ContainsInvalidChars(tagListName))
                {
                    Utils.ShowMessage(LogEventType.Warning, "That File Name Contained Invalid Characters", "The taglist was not createad.  Try again with non-illegal chars.  ;-)");
                    return;
                }

                string strManagedPath = elvezo.Helper.Utils.GetTaglistFolder();
                string tagListFileName = tagListName;
                // The ".xml" suffix is added only when missing, compared without case: "Foley"
                // becomes "Foley.xml".
                if (tagListFileName.ToLower().EndsWith(".xml") == false)
                {
                    tagListFileName = tagListFileName + ".xml";
                }

                strManagedPath = Path.Combine(strManagedPath, tagListFileName);

                // Duplicates are detected by an existing file on disk, not by titles in TagList.
                if (File.Exists(strManagedPath))
                {
                    Utils.ShowMessage(LogEventType.Error, "Duplicate Taglist:", tagListName + " already Exists!" + "\n" + "Please choose another name.");
                    return;
                }

                TagItemViewModel vm = new TagItemViewModel()
                {
                    Title = tagListName,
                    IsEditing = false,
                    FullPath = strManagedPath
                };

                TagList.Add(vm);

                // The flag stops the SelectedTag setter from calling FinishAllEditing, which
                // already ran at the start of this method.
                isFinishEditing = false;
                SelectedTag = vm;
                isFinishEditing = true;

                // Saving creates the empty file. The watcher is muted during the save, so the new
                // list object in TagList stays as it is.
                Save(vm);
            }
        }

        /// <summary>
        /// Deletes title plus ".xml" from the taglist folder. Missing files and errors are ignored.
        /// </summary>
        public void RemoveTaglistFile(string name)
        {
            try
            {
                string taggedPath = elvezo.Helper.Utils.GetTaglistFolder();
                taggedPath = Path.Combine(taggedPath, name + ".xml");
                if (File.Exists(taggedPath))
                    File.Delete(taggedPath);
            }
            catch { }
        }

        /// <summary>
        /// Commits a rename when no other list has the same title; otherwise it warns and leaves
        /// the edit box open. The file is moved from the old name to the new name, and the
        /// watcher's Renamed event then reloads and selects the list again.
        /// </summary>
        public void RenameTaglist(TagItemViewModel item)
        {
            // Check file name if it is not duplicated
            bool isFound = false;
            // The item itself is skipped, so keeping the title unchanged does not count as a
            // duplicate.
            foreach (var file in TagList)
            {
                if (file == item)
                    continue;

                if (file.Title == item.Title)
                {
                    isFound = true;
                    break;
                }
            }

            if (isFound == false)
            {
                item.IsEditing = false;
                // _rename_item is set only when the file was moved. A failed move leaves the new
                // title on screen while the file keeps the old name.
                if (RenameTaglistFileName(item.OldTitle, item.Title))
                {
                    _rename_item = item;
                }                    
            }
            else
            {
                Utils.ShowMessage(LogEventType.Warning, "The taglist with the same name already exists!", "");
            }

            RefreshTitle();
        }

        /// <summary>
        /// Leaves edit mode and puts back OldTitle.
        /// </summary>
        public void EscapeRenameTaglist(TagItemViewModel item)
        {
            item.IsEditing = false;
            item.Title = item.OldTitle;
        }

        /// <summary>
        /// Moves oldName.xml to newName.xml in the taglist folder. Returns true only when the
        /// source existed and the move succeeded; a missing source or an exception, for example
        /// when the target already exists, returns false.
        /// </summary>
        public bool RenameTaglistFileName(string oldName, string newName)
        {
            try
            {
                string strManagedPath = elvezo.Helper.Utils.GetTaglistFolder();

                string oldPath = Path.Combine(strManagedPath, oldName + ".xml");
                string newPath = Path.Combine(strManagedPath, newName + ".xml");

                if (File.Exists(oldPath))
                {
                    File.Move(oldPath, newPath);

                    return true;
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Reacts to a new row selection in the grid. It clears the waveform, markers and player,
        /// and sets IsNewRecord and the tab state so a later RecallTaglistFile restores the record.
        /// Cloud entries are then looked up on a background thread and other entries are handed
        /// straight to the main window.
        /// </summary>
        private void OnTagList_SelectionChanged(SelectionChangedEventArgs obj)
        {
            IList items = ((obj.Source as Avalonia.Controls.BHDataGrid).SelectedItems);
            // SelectedSounds is replaced on every change. An empty selection returns here, before
            // any of the clearing below runs.
            SelectedSounds = items.OfType<TagViewModel>().ToList();
            if (SelectedSounds.Count == 0)
            {
                return;
            }

            try
            {
                // These resets run even while entries are being removed, because the
                // _isRemovingTag check comes after them.
                Utils.ClearSearchTimeInfo();
                Utils.ClearMark();
                MainWindowViewModel.Instance.bReverseAfterCopy = false;
                WaveformTimelineViewModel.Instance.ClearWaveForm();
                MainWindowViewModel.Instance.ClearAllMarkers();
                MainWindowViewModel.Instance.IsReversed = false;
                MainWindowViewModel.Instance.strTempExtractedFile = "";

                elvezo.Services.SoundPlayer.Instance.Stop();

                // Auto-exit Trigger Mode when a new record is selected
                if (elvezo.ViewModels.Tools.InfoStripViewModel.Instance.IsTriggerMode)
                {
                    elvezo.ViewModels.Tools.InfoStripViewModel.Instance.IsTriggerMode = false;
                    elvezo.Helper.Utils.DeepLogWrite("TaglistViewModel: Auto-exited Trigger Mode on new record selection");
                }

                // During removals the method stops here, so no recall is set up and the tab state
                // is left alone.
                if (_isRemovingTag == true)
                {
                    return;
                }

                // Marks the selection as new so the next RecallTaglistFile call restores it
                // exactly once.
                IsNewRecord = true;
                MainWindowViewModel.Instance.TabState = TabStateEnum.TagList;

                if (SelectedSounds.Count == 1)
                {
                    MainWindowViewModel.Instance.IsReversed = SelectedSounds[0].TagModel.isReversed;
                }

                // Only the first selected entry is looked at for the cloud pack type, so a mixed
                // selection follows whichever entry is first.
                if (SelectedSounds[0].TagModel.is_cloudpack == (long)CloudPackType.CloudPackView)
                {
                    RxApp.TaskpoolScheduler.Schedule(() =>
                    {
                        // The looked-up sound is cached on the entry as SVM, so choosing it again
                        // skips the database lookup.
                        SoundViewModel svm = SelectedSounds[0].SVM;
                        if (svm == null)
                        {
                            // Try to read from PSE database
                            string soundID = Encryption.DecryptWithoutPrefix(SelectedSounds[0].TagModel.soundId, LicenseWindowViewModel.Instance.LoginId);
                            string uniqueID = Encryption.DecryptWithoutPrefix(SelectedSounds[0].TagModel.libPSEId, LicenseWindowViewModel.Instance.LoginId);
                            // Decryption is treated as failed when it returns an empty string or
                            // the input unchanged. The waveform is then cleared and labelled
                            // "Wrong User Account", since the ids were encrypted with a different
                            // login.
                            if (soundID == "" || soundID == SelectedSounds[0].TagModel.soundId || uniqueID == "" || uniqueID == SelectedSounds[0].TagModel.libPSEId)
                            {
                                RxApp.MainThreadScheduler.Schedule(() =>
                                {
                                    Utils.ClearWaveform();
                                    Utils.SetWaveformLabel("Wrong User Account");
                                    MyWaveForm.Instance = null;
                                    WaveformEngine.Instance.ClearWaveformData();
                                });
                            }
                            else
                            {
                                string strJson = NodeTreeViewModel.Instance.PSELibrary.OnSearchSound(soundID, uniqueID);
                                if (strJson != null)
                                {
                                    List<PSESoundViewModel> pseSounds = ResultsViewModel.Instance.ApplyPSESounds(strJson);
                                    if (pseSounds.Count > 0)
                                    {
                                        svm = pseSounds[0];
                                        if (svm.sample_rate == 0)
                                        {
                                            svm.sample_rate = SelectedSounds[0].TagModel.sample_rate;
                                        }
                                    }
                                }
                            }
                        }

                        if (svm != null)
                        {
                            // The cache is filled on the background thread, while the UI changes
                            // are posted back to the main thread scheduler.
                            SelectedSounds[0].SVM = svm;
                            
                            RxApp.MainThreadScheduler.Schedule(() =>
                            {
                                PSESoundViewModel pve = svm as PSESoundViewModel;

                                TagModel tagModel = SelectedSounds[0].TagModel;
                                pve.UpdateRealPath(tagModel.isReversed, tagModel.tempReversedFile, "", false, false);

                                ResultsViewModel.Instance.FillDetailsPanel(pve, true);
                                MainWindowViewModel.Instance.SelectedSounds = new List<SoundViewModel>() { pve };
                                MainWindowViewModel.Instance.dgdGlobalRowChanged(pve);
                            });
                        }
                    });
                }
                else
                {
                    // Local entries go straight to the main window. The details panel is filled
                    // only for a single selection.
                    MainWindowViewModel.Instance.UpdateSelectedSoundsFromTaglist();
                    MainWindowViewModel.Instance.dgdGlobalRowChanged(null);
                    if (SelectedSounds.Count == 1)
                    {
                        FillDetailsPanel(SelectedSounds[0]);
                    }
                }
            }
            catch (Exception ex)
            {
                IsNewRecord = false;
            }
        }

        /// <summary>
        /// Rebuilds the details panel with seven rows for one entry: channels, category,
        /// subcategory, description, filename, formatted length and the folder. An existing list is
        /// cleared and reused, so the panel keeps its bound collection.
        /// </summary>
        public void FillDetailsPanel(TagViewModel soundItem)
        {
            if (DetailsViewModel.Instance.DetailsItem == null)
            {
                DetailsViewModel.Instance.DetailsItem = new ObservableCollection<DetailPanelModel>();
            }

            var DetailsItem = DetailsViewModel.Instance.DetailsItem;
            DetailsItem.Clear();

            DetailsItem.Add(new DetailPanelModel()
            {
                field = "channels",
                value = soundItem.Channels
            });

            DetailsItem.Add(new DetailPanelModel()
            {
                field = "category",
                value = soundItem.Category
            });
            DetailsItem.Add(new DetailPanelModel()
            {
                field = "subcategory",
                value = soundItem.SubCategory
            });
            DetailsItem.Add(new DetailPanelModel()
            {
                field = "description",
                value = soundItem.Description
            });
            DetailsItem.Add(new DetailPanelModel()
            {
                field = "filename",
                value = soundItem.FileName
            });
            DetailsItem.Add(new DetailPanelModel()
            {
                field = "length",
                value = LengthConvert(soundItem.Length)
            });

            // The last row is labelled "path" on macOS and "folder" elsewhere; both show the same
            // Path value.
            if (elvezo.Helper.Utils.IsMacOS())
            {
                DetailsItem.Add(new DetailPanelModel()
                {
                    field = "path",
                    value = soundItem.Path
                });
            }
            else
            {
                DetailsItem.Add(new DetailPanelModel()
                {
                    field = "folder",
                    value = soundItem.Path
                });
            }
        }

        public string LengthConvert(object value)
        {
            TimeSpan ts = TimeSpan.FromSeconds(Convert.ToDouble(value));

            if (ts.Hours == 0)
            {
                // Hours are left out only when zero. Milliseconds divided by 10 with integer
                // division turns 250 ms into 25 hundredths.
                string formattedTime = String.Format("{0:D2}:{1:D2}.{2:D2}", ts.Minutes, ts.Seconds, ts.Milliseconds / 10);
                return formattedTime;
            }

            string formattedTime2 = String.Format("{0:D2}:{1:D2}:{2:D2}.{3:D2}", ts.Hours, ts.Minutes, ts.Seconds, ts.Milliseconds / 10);
            return formattedTime2;
        }

        /// <summary>
        /// Called when the taglist document becomes active. It pauses playback and makes the
        /// waveform fully opaque.
        /// </summary>
        public override void OnSelected()
        {
            if (MainWindowViewModel.Instance != null)
            {
                SoundPlayer.Instance.Pause();

                WaveformViewModel.Instance.grdWFOpacity = 1;
            }
        }

        /// <summary>
        /// "(default)" and an empty name both give the plain title "Taglist"; any other name gives
        /// "Taglist - " plus the name.
        /// </summary>
        private void RenameTitleOnTagListPage(string newName, int count = 0)
        {
            if (newName == "(default)")
            {
                newName = "";
            }

            string strTabItemName = "";
            if (newName.Length > 0)
            {
                strTabItemName = "Taglist - " + newName;
            }
            else
            {
                strTabItemName = "Taglist";
            }

            Title = strTabItemName;

            // The badge shows the count, and it is hidden at zero. A count of 3 shows "3".
            BadgeValue = count.ToString();
            IsVisibleBadge = count > 0;
        }

        /// <summary>
        /// True only while entries are being removed, so selection changes caused by the removal do
        /// not start a recall.
        /// </summary>
        private bool _isRemovingTag = false;

        /// <summary>
        /// Restores the stored state of the first selected entry. It recalls only when IsNewRecord
        /// is set, and clears the flag in every path. Selecting a row then calling twice recalls
        /// once and returns true, then returns false.
        /// </summary>
        public bool RecallTaglistFile(bool noThread = false)
        {
            if (SelectedSounds.Count == 0)
            {
                IsNewRecord = false;
                return false;
            }

            if (SelectedSounds[0].TagModel == null)
            {
                IsNewRecord = false;
                return false;
            }

            RecallService rs = new RecallService(SelectedSounds[0].TagModel);

            // noThread picks the synchronous recall; otherwise the recall service's own Recall
            // method is used.
            if (IsNewRecord == true)
            {
                IsNewRecord = false;

                if (noThread == false)
                {
                    rs.Recall();
                }
                else
                {
                    rs.RecallWithoutThread();
                }

                return true;
            }
            else
            {
                IsNewRecord = false;
                return false;
            }
        }

        /// <summary>
        /// Pointer and selection commands bound by the grid. They are assigned in the constructor.
        /// </summary>
        public ICommand TagList_SelectionPrevChanged { get; }
        public ICommand TagList_PointerPressed { get; }
        public ICommand TagList_PointerMoved { get; }
        public ICommand TagList_PointerReleased { get; }
        public ICommand TagList_PointerExited { get; }
        public ICommand TagList_CellPointerPressed { get; }
        public ICommand TagList_CellPointerReleased { get; }

        /// <summary>
        /// Shows an explanation, lets the user pick one .taglist file starting in the Documents
        /// folder, and converts it.
        /// </summary>
        private async Task ImportLegacyTaglistAsync()
        {
            await Utils.ShowDialog("Import Legacy Taglist:", "This will convert a selected Pre-2024 .taglist file to the new format and add it to the list at the right. It will also copy it into the global Taglist folder.", true, false);

            var options = new FilePickerOpenOptions
            {
                Title = "Select Legacy .taglist file",
                AllowMultiple = false,
                FileTypeFilter = new[]
                {
                   new FilePickerFileType("Legacy Taglist File")
                   {
                       Patterns = new[] { "*.taglist" }
                   }
                },
                SuggestedStartLocation = await MainWindow.Instance.StorageProvider.TryGetFolderFromPathAsync(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments))
            };

            var files = await MainWindow.Instance.StorageProvider.OpenFilePickerAsync(options);
            if (files != null && files.Count > 0)
            {
                // The path is taken from the URI's unescaped absolute path. When the URI's host
                // name type is not Basic, its LocalPath is used instead.
                var filePath = elvezo.Helper.Utils.UnescapeDataString(files[0].Path.AbsolutePath);
                if (files[0].Path.HostNameType != UriHostNameType.Basic)
                {
                    filePath = files[0].Path.LocalPath;
                }

                await ImportLegacyTaglistFile(filePath);
            }
        }

        /// <summary>
        /// Chooses a parser by the file's layout, writes the converted XML into the taglist folder
        /// under the original name and sets a success mark. Failures are only logged, so the user
        /// sees no message when an import fails.
        /// </summary>
        private async Task ImportLegacyTaglistFile(string filePath)
        {
            try
            {
                elvezo.Helper.Utils.DeepLogWrite("Starting Legacy Taglist Import Process...");

                XDocument convertedModel;
                // The file counts as the Mac layout when it contains //TagList/Item nodes;
                // everything else, including a file that fails to load, goes to the Windows
                // parser.
                bool isMacFormat = await IsLegacyMacFormat(filePath);

                if (isMacFormat)
                {
                    convertedModel = await ParseMacFormat(filePath);
                }
                else
                {
                    convertedModel = await ParseWindowsFormat(filePath);
                }

                // The file is written without muting the watcher, so its Created event reloads
                // every list and the imported list appears.
                await SaveTaggedFileModel(filePath, convertedModel);
                elvezo.Helper.Utils.DeepLogWrite("Import completed successfully");
                Utils.SetMark("Taglist Imported Successfully.");

            }
            catch (Exception ex)
            {
                elvezo.Helper.Utils.DeepLogWrite($"Import error: {ex.Message}");
            }
        }

        /// <summary>
        /// Loads the file on the task pool and checks for TagList/Item nodes. Any load or parse
        /// error returns false.
        /// </summary>
        private async Task<bool> IsLegacyMacFormat(string filePath)
        {
            return await Task.Run(() =>
            {
                try
                {
                    var doc = new XmlDocument();
                    doc.Load(filePath);
                    var tagListNodes = doc.SelectNodes("//TagList/Item");
                    return tagListNodes != null && tagListNodes.Count > 0;
                }
                catch
                {
                    return false;
                }
            });
        }

        /// <summary>
        /// Reads one entry per TagList/Item, taking the text of its Path child. Items with a
        /// missing or empty path are dropped, and entries get an empty description.
        /// </summary>
        private async Task<XDocument> ParseMacFormat(string filePath)
        {
            elvezo.Helper.Utils.DeepLogWrite("Processing macOS format taglist");

            return await Task.Run(() =>
            {
                var doc = new XmlDocument();
                doc.Load(filePath);
                var tagListNodes = doc.SelectNodes("//TagList/Item");

                // The query is lazy. It runs when CreateTaggedFileModel enumerates it, still
                // inside Task.Run, so each file is probed with BASS on the background thread.
                var tagList = from XmlNode item in tagListNodes.Cast<XmlNode>()
                              let path = item.SelectSingleNode("Path")?.InnerText
                              where !string.IsNullOrEmpty(path)
                              select CreateTagModelFromLegacy(path);

                return CreateTaggedFileModel(tagList);
            });
        }

        /// <summary>
        /// Legacy entries are add elements keyed "Elvezo.TagFile&lt;n&gt;". Each is paired with
        /// "Elvezo.TagDesc&lt;n&gt;" by its suffix. For example, key "Elvezo.TagFile3" takes
        /// its description from "Elvezo.TagDesc3". Entries with an empty path are dropped.
        /// </summary>
        private async Task<XDocument> ParseWindowsFormat(string filePath)
        {
            // Loading and querying both run on the task pool to keep file work off the UI thread.
            var oldDoc = await Task.Run(() => XDocument.Load(filePath));
            return await Task.Run(() =>
            {
                // For each TagFile entry, every add element is searched again for its description,
                // so the work grows with the square of the entry count.
                var tagList = from setting in oldDoc.Descendants("add")
                              where setting.Attribute("key")?.Value.StartsWith("Elvezo.TagFile") == true
                              let index = setting.Attribute("key")?.Value.Substring("Elvezo.TagFile".Length)
                              let path = setting.Attribute("value")?.Value ?? string.Empty
                              let description = oldDoc.Descendants("add")
                                  .FirstOrDefault(x => x.Attribute("key")?.Value == "Elvezo.TagDesc" + index)?.Attribute("value")?.Value ?? string.Empty
                              where !string.IsNullOrEmpty(path)
                              select CreateTagModelFromLegacy(path, description);

                return CreateTaggedFileModel(tagList);
            });
        }

        /// <summary>
        /// Wraps the converted entries in a TaggedFileModel root with a TagList element, and
        /// declares the xsi and xsd namespaces on the root.
        /// </summary>
        private XDocument CreateTaggedFileModel(IEnumerable<XElement> tagList)
        {
            XNamespace xsi = "http://www.w3.org/2001/XMLSchema-instance";
            XNamespace xsd = "http://www.w3.org/2001/XMLSchema";

            return new XDocument(
                new XElement("TaggedFileModel",
                    new XAttribute(XNamespace.Xmlns + "xsi", xsi.NamespaceName),
                    new XAttribute(XNamespace.Xmlns + "xsd", xsd.NamespaceName),
                    new XElement("TagList", tagList)
                )
            );
        }

        /// <summary>
        /// The target is the original file name with an .xml extension, so "Foley.taglist" becomes
        /// "Foley.xml". An existing list of that name is overwritten without a question.
        /// </summary>
        private async Task SaveTaggedFileModel(string originalPath, XDocument model)
        {
            string fileName = Path.GetFileNameWithoutExtension(originalPath) + ".xml";
            string taglistPath = Path.Combine(elvezo.Helper.Utils.GetTaglistFolder(), fileName);

            elvezo.Helper.Utils.DeepLogWrite($"Saving to: {taglistPath}");
            await Task.Run(() => model.Save(taglistPath));
        }

        /// <summary>
        /// Builds one entry element for a legacy path, filling audio properties from the file
        /// itself. When the file cannot be opened, channels and length stay 0 and the rate and bits
        /// keep 44100 and 16.
        /// </summary>
        private XElement CreateTagModelFromLegacy(string filePath, string description = "")
        {
            // Get audio properties from the file using BASS
            int channels = 0;
            double length = 0;
            int sampleRate = 44100;
            int bitsPerSample = 16;
            try
            {
                // The stream is opened only for decoding and is never played. It is freed right
                // after its properties are read.
                int hStream = Un4seen.Bass.Bass.BASS_StreamCreateFile(filePath, 0, 0, BASSFlag.BASS_STREAM_DECODE | BASSFlag.BASS_SAMPLE_FLOAT);
                if (hStream != 0)
                {
                    var info = Un4seen.Bass.Bass.BASS_ChannelGetInfo(hStream);
                    channels = info.chans;
                    sampleRate = info.freq;
                    // Sample size is read from the channel flags: 8 bits when the 8-bit flag is
                    // set, 32 when the float flag is set, otherwise 16. The stream is opened with
                    // the float flag.
                    bitsPerSample = info.flags.HasFlag(BASSFlag.BASS_SAMPLE_8BITS) ? 8 : 
                                   info.flags.HasFlag(BASSFlag.BASS_SAMPLE_FLOAT) ? 32 : 16;
                    // Length in seconds comes from converting the stream's length in bytes with
                    // the channel's own format.
                    length = Un4seen.Bass.Bass.BASS_ChannelBytes2Seconds(hStream, Un4seen.Bass.Bass.BASS_ChannelGetLength(hStream));
                    Un4seen.Bass.Bass.BASS_StreamFree(hStream);
                    
                    elvezo.Helper.Utils.DeepLogWrite($"Audio file info - Length: {length}s, Channels: {channels}, Sample Rate: {sampleRate}Hz, Bits: {bitsPerSample}");
                }
            }
            catch (Exception ex)
            {
                elvezo.Helper.Utils.DeepLogWrite($"Error reading audio file: {ex.Message}");
            }

            // Database ids are written as 0, and category and subcategory as empty, because the
            // legacy entry holds only a path and an optional description.
            return new XElement("TagModel",
                new XElement("srcDBId", 0),
                new XElement("rowId", 0),
                new XElement("originalFile", filePath),
                new XElement("description", description),
                new XElement("category", string.Empty),
                new XElement("subcategory", string.Empty),
                new XElement("length", length),
                new XElement("channels", channels),
                new XElement("srcFile", Path.GetFileName(filePath)),
                new XElement("sampleRate", sampleRate),
                new XElement("bits", bitsPerSample),
                new XElement("folder", Path.GetDirectoryName(filePath))
            );
        }

        /// <summary>
        /// Appends newly generated audio files to the selected list and saves once. Nothing happens
        /// when no list is selected or the argument is null.
        /// </summary>
        public void AddGeneratedFilesToTaglist(IEnumerable<string> generatedFilePaths)
        {
            if (SelectedTag == null || generatedFilePaths == null) return;

            foreach (var filePath in generatedFilePaths)
            {
                // Properties are set from the file name alone, with no file probe. Names starting
                // with "Speech-", in any case, get 1 channel and all others 2; length is stored as
                // -1.
                var tm = new TagModel()
                {
                    sFullPath = filePath,
                    sFilename = Path.GetFileName(filePath),
                    description = Path.GetFileNameWithoutExtension(filePath),
                    category = string.Empty,
                    subcategory = string.Empty,
                    channels = Path.GetFileName(filePath).StartsWith("Speech-", StringComparison.OrdinalIgnoreCase) ? 1 : 2,
                    sample_rate = 44100,
                    bit_depth = 16,
                    folder = Path.GetDirectoryName(filePath),
                    length = -1,
                    isChecked = false
                };
                TagViewModel tvm = new TagViewModel(tm);

                tvm.FileName = Path.GetFileName(filePath);
                tvm.Path = Path.GetDirectoryName(filePath);
                tvm.Description = Path.GetFileNameWithoutExtension(filePath);
                tvm.Category = string.Empty;
                tvm.SubCategory = string.Empty;
                tvm.Channels = tm.channels;
                // The grid row shows a start of -1 and an end of 10 regardless of the file's real
                // length.
                tvm.Start = -1;
                tvm.End = 10;

                tvm.IsRegion = false;

                SelectedTag.TagChildren.Add(tvm);
            }

            // One save after the loop writes all added files at once.
            Save(SelectedTag);
            RefreshTitle();
        }

        /// <summary>
        /// The Update* methods write live playback and waveform settings into the first selected
        /// entry's model. None of them saves, so the change reaches disk only with the next Save of
        /// that list.
        /// </summary>
        internal void UpdateTagListMuteState(int v, bool value)
        {
            if (SelectedSounds.Count > 0)
            {
                SelectedSounds[0].TagModel.SetMuteChan(v, value);
            }
        }

        internal void UpdateTagListSoloState(int value)
        {
            if (SelectedSounds.Count > 0)
            {
                SelectedSounds[0].TagModel.solo = value;
            }
        }

        internal void UpdateTagListPitchSliderValue(float value)
        {
            if (SelectedSounds.Count > 0)
            {
                SelectedSounds[0].TagModel.sliderPitchValue =value;
            }
        }

        internal void UpdateTaglistPitchSliderMode(int v)
        {
            if (SelectedSounds.Count > 0)
            {
                SelectedSounds[0].TagModel.pitchSliderMode= v;
            }
        }

        /// <summary>
        /// Copies the current zoom, marker and range state into the first selected entry's model.
        /// The byte range always comes from the yellow marker range, whatever the zoom or reversal
        /// state.
        /// </summary>
        internal void UpdateTagListWaveformInfo()
        {
            if (SelectedSounds.Count > 0)
            {
                SelectedSounds[0].TagModel.isZoomed = WaveformViewModel.Instance.zoomed;
                SelectedSounds[0].TagModel.mrkYellowVisible = WaveformViewModel.Instance.mrkInYellowVisible && WaveformViewModel.Instance.mrkOutYellowVisible;
                SelectedSounds[0].TagModel.startPos = WaveformViewModel.Instance.mrkInYellowMargin.Left;
                SelectedSounds[0].TagModel.endPos = WaveformViewModel.Instance.mrkOutYellowMargin.Left + WaveformViewModel.Instance.mrkOutYellowMarginOffset;

                double selectedStart = InfoStripViewModel.Instance.StartSec == "" ? 0 : Utils.ConvertStringToRangeTime(InfoStripViewModel.Instance.StartSec);
                double selectedEnd = InfoStripViewModel.Instance.EndSec == "" ? 0 : Utils.ConvertStringToRangeTime(InfoStripViewModel.Instance.EndSec);
                SelectedSounds[0].TagModel.startSec = selectedStart;
                SelectedSounds[0].TagModel.endSec = selectedEnd;

                // This method does not use the reversed or zoom byte ranges that CreateTagModel
                // may choose.
                SelectedSounds[0].TagModel.zoomStartBytes = WaveformViewModel.Instance._rangeStart;
                SelectedSounds[0].TagModel.zoomEndBytes = WaveformViewModel.Instance._rangeEnd;

                SelectedSounds[0].TagModel.mrkSyncVisible = WaveformViewModel.Instance.mrkSyncVisible;
            }
        }
    }
}
