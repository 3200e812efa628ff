/*
 * Keeps the taglist pane: a set of named lists of sound records, each stored as an XML file in the
 * taglist folder. TagList holds one TagItemViewModel per file, with the "(default)" list placed
 * first. SelectedTag exposes the chosen list's rows through TagChildren, and the grid's selection
 * fills SelectedSounds, which the row commands, recall and Update methods read. Each edit calls
 * Save, which rewrites the list's whole file under a static reader/writer lock while a
 * FileSystemWatcher is paused, and the watcher otherwise reloads every list when XML files are
 * created, deleted or renamed. AddTag and AddTagForCollection build new rows from the current
 * results selection and waveform state, and the legacy import writes converted files straight into
 * the folder for the watcher to pick up.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Svg.Skia;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.Model.Enums;
using elvezo.Model.Services;
using elvezo.Models;
using elvezo.Models.NodeTree;
using elvezo.Models.Tools;
using elvezo.Services;
using elvezo.ViewModels.Docks;
using elvezo.ViewModels.NodeTree;
using elvezo.ViewModels.Tools;
using elvezo.Views;
using elvezo.WPFSoundVisualizationLib;
using Dock.Model.Mvvm.Controls;
using FluentAvalonia.UI.Controls;
using ReactiveUI;
using Un4seen.Bass;

namespace elvezo.ViewModels.Documents
{
    /// <summary>
    /// Dock document whose Title and badge follow the selected list through RefreshTitle. The
    /// constructor stores itself in the static Instance, so code that reaches this pane through
    /// Instance sees the most recently constructed object.
    /// </summary>
    public class TaglistViewModel : Document
    {
        /// <summary>
        /// Assigned in the constructor; GetTagCount and AddTag read TagChildren through this field
        /// rather than through this, so both depend on a constructed instance.
        /// </summary>
        public static TaglistViewModel Instance = null;
        /// <summary>
        /// Static, so every instance shares it. Open reads under a reader lock and Save writes
        /// under the writer lock, each waiting up to 1000 ms, which keeps a reload from reading a
        /// file while a save is rewriting it.
        /// </summary>
        private static ReaderWriterLock _FileLock = new ReaderWriterLock();

        private ObservableCollection<LegacyTaglistItem> _items = new ObservableCollection<LegacyTaglistItem>();
        public ObservableCollection<LegacyTaglistItem> Items
        {
            get => _items;
            set => this.SetProperty(ref _items, value);
        }
        /// <summary>
        /// Created by CreateFileWatcher during construction. Save switches EnableRaisingEvents off
        /// before writing and back on afterwards, so the view model's own writes do not trigger a
        /// reload; Start/StopFileWatcher assume the watcher already exists.
        /// </summary>
        private FileSystemWatcher? _fileSystemWatcher = null;


        /// <summary>
        /// Points at the list shown as "(default)". LoadTaglist sets it either from default.xml or,
        /// when no such file loaded, to a new empty list that it saves at once, so after the
        /// constructor it is not null. DoWhenAppIsClosed empties it.
        /// </summary>
        TagItemViewModel? _defaultTagItem = null;

        /// <summary>
        /// The setter passes the options field by ref to SetProperty, so the value lives in
        /// elvezoOptions rather than in this object and persists with the other options;
        /// DoWhenAppIsClosed reads it.
        /// </summary>
        public bool IsRetainDefaultList {
            get => elvezoOptions.Instance.TaglistOption.IsRetainDefaultList;
            set => this.SetProperty(ref elvezoOptions.Instance.TaglistOption.IsRetainDefaultList, value); 
        }

        /// <summary>
        /// SelectionChanged sets this for a fresh row selection and RecallTaglistFile consumes it:
        /// recall runs only while it is true, and every path that does not recall sets it back to
        /// false.
        /// </summary>
        public bool IsNewRecord = false;

        /// <summary>
        /// Rebuilt by LoadTaglist, which clears it and creates new TagItemViewModel objects, so
        /// references to lists held across a reload point at objects that are no longer in the
        /// collection.
        /// </summary>
        public ObservableCollection<TagItemViewModel> TagList
        {
            get => _TagList;
            set => this.SetProperty(ref _TagList, value);
        }

        ObservableCollection<TagItemViewModel> _TagList = new ObservableCollection<TagItemViewModel>();


        /// <summary>
        /// The SelectedTag setter assigns the selected list's own TagChildren collection, so this
        /// and SelectedTag.TagChildren are the same object and edits through either show in both.
        /// GetTagCount counts this collection.
        /// </summary>
        public ObservableCollection<TagViewModel> TagChildren
        {
            get => _TagChildren;
            set => this.SetProperty(ref _TagChildren, value);
        }

        ObservableCollection<TagViewModel> _TagChildren = new ObservableCollection<TagViewModel>();

        private TagItemViewModel _SelectedTagList = null;

        /// <summary>
        /// Assigning a list stores its title as the last selection, stores an empty string for
        /// "(default)", points TagChildren at its rows, ends any open rename unless isFinishEditing
        /// is false, and refreshes the title and badge. Assigning null still runs the rename
        /// cleanup and RefreshTitle, but leaves TagChildren and the stored selection as they were.
        /// </summary>
        public TagItemViewModel? SelectedTag
        {
            get => _SelectedTagList;
            set
            {
                this.SetProperty(ref _SelectedTagList, value);
                if (value != null)
                {
                    if (value.Title != "(default)")
                    {
                        elvezoOptions.Instance.TaglistOption.LastSelectedTagItem = value.Title;
                    }
                    else {
                        // An empty stored name makes the next LoadTaglist select _defaultTagItem
                        // directly instead of searching by title.
                        elvezoOptions.Instance.TaglistOption.LastSelectedTagItem = "";
                    }
                    TagChildren = value.TagChildren;
                }
                // OnNewTagList clears this flag around its own assignment, so selecting the list
                // it just created does not go through FinishAllEditing a second time.
                if (isFinishEditing)
                {
                    FinishAllEditing();
                }
                RefreshTitle();
            }
        }

        /// <summary>
        /// Only OnNewTagList toggles this flag; every other assignment to SelectedTag ends open
        /// renames.
        /// </summary>
        bool isFinishEditing = true;
        /// <summary>
        /// Commands bound from the view. Each is created in the constructor and forwards to the
        /// On... handler of the same name; ImportLegacyTaglistCommand is the only one built from a
        /// task.
        /// </summary>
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

        public ICommand TagList_SelectionPrevChanged { get; }
        public ICommand TagList_PointerPressed { get; }
        public ICommand TagList_PointerMoved { get; }
        public ICommand TagList_PointerReleased { get; }
        public ICommand TagList_PointerExited { get; }
        public ICommand TagList_CellPointerPressed { get; }
        public ICommand TagList_CellPointerReleased { get; }


        /// <summary>
        /// Pointer position at the last left press that found selected rows; OnTagList_PointerMoved
        /// measures the drag distance from this point.
        /// </summary>
        Point _leftDownPos = new Point(0, 0);
        /// <summary>
        /// SelectionChanged replaces this with a new list of the grid's selected rows instead of
        /// changing the existing list. The remove, delete and un-check handlers act on every entry,
        /// while RecallTaglistFile and the Update methods read only the first.
        /// </summary>
        public List<TagViewModel> SelectedSounds = new List<TagViewModel>();

        /// <summary>
        /// Wires every command, publishes the instance, loads all lists and only then creates the
        /// watcher. Because LoadTaglist runs first, its Save of a missing default list finds no
        /// watcher and skips the pause and resume.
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
            ImportLegacyTaglistCommand = ReactiveCommand.CreateFromTask(() => ImportLegacyTaglistAsync());

            Instance = this;
            LoadTaglist(false);
            CreateFileWatcher();
        }

        private bool IsDragging;

        private void OnTagList_CellPointerReleased(BHDataGridCellPointerReleasedEventArgs e)
        {
        }

        /// <summary>
        /// A left press on a real cell marks a possible drag start and records the position only
        /// when rows are already selected. A right press pauses playback and attaches a new context
        /// flyout to that cell, built from the column header, the cell text and the row's
        /// TagViewModel.
        /// </summary>
        private void OnTagList_CellPointerPressed(BHDataGridCellPointerPressedEventArgs e)
        {
            var pp = e.PointerPressedEventArgs.GetCurrentPoint((Visual)e.PointerPressedEventArgs.Source);
            if (pp.Properties.IsLeftButtonPressed)
            {
                var cell = e.Cell;
                var column = e.Column;
                if (cell != null && column != null)
                {
                    MouseStatusOnDataGrid = POINTER_STATUS.LeftDownOnDataGrid;
                    // This handler checks SelectedSounds, while OnTagList_PointerPressed checks
                    // the grid's SelectedItems. Both record the same start position that
                    // PointerMoved measures from.
                    if (SelectedSounds.Count > 0)
                    {
                        _leftDownPos = pp.Position;
                    }
                }
            }
            else if (pp.Properties.IsRightButtonPressed)
            {
                var cell = e.Cell;
                var column = e.Column;
                if (cell != null && column != null)
                {
                    elvezo.Services.SoundPlayer.Instance.Pause();
                    // Only cells whose content is a TextBlock get a new menu; for other cells
                    // ContextFlyout is left as it was.
                    var textBlock = cell.Content as TextBlock;
                    if(textBlock != null)
                    {
                        // The header is cast directly to string, so this path expects every column
                        // header to be plain text.
                        var headerTitle = (string)column.Header;
                        var textValue = textBlock.Text;
                        cell.ContextFlyout = CreateCellContextMenu(headerTitle, textValue, (TagViewModel)e.Row.DataContext);
                    }
                }
            }
        }

        private SvgImage GetIconSource(string url)
        {
            var stream = AssetLoader.Open(new Uri(url));
            var svgSource = SvgSource.LoadFromStream(stream);
            return new SvgImage() { Source = svgSource };
        }


        /// <summary>
        /// Returns null when there is no row, so the cell gets no menu. Otherwise it builds a
        /// two-action flyout, remove from list and delete from disk, separated by a line. Both
        /// actions call the list-wide handlers, so they act on SelectedSounds, the grid's current
        /// selection, and not only on the clicked row.
        /// </summary>
        private FAMenuFlyout? CreateCellContextMenu(string field, string value, TagViewModel? tvm)
        {
            if (tvm == null) return null;

            var flyout = new FAMenuFlyout
            {
                Placement = PlacementMode.Right,
                ShowMode = FlyoutShowMode.Standard
            };
            var items = new List<MenuFlyoutItemBase>();

            var removeFromListItem = new MenuFlyoutItem
            {
                Text = "Remove from List"
                , IconSource = new ImageIconSource() { Source = GetIconSource("avares://elvezo/Assets/BHDeleteXThin.svg") }
            };
            removeFromListItem.Click += (s, e) => OnRemoveSelectedFromList();
            items.Add(removeFromListItem);
            items.Add(new MenuFlyoutSeparator());

            var deleteFromDiskItem = new MenuFlyoutItem
            {
                Text = "Delete from Disk"
                , IconSource = new ImageIconSource() { Source = GetIconSource("avares://elvezo/Assets/BHTrashCan.svg") }
            };
            deleteFromDiskItem.Click += (s, e) => OnDeleteSelectedFromDisk();
            items.Add(deleteFromDiskItem);

            flyout.ItemsSource = items;
            return flyout;
        }

        private void OnTagList_SelectionPrevChanged(SelectionChangedEventArgs obj)
        {
        }

        /// <summary>
        /// Toggles raising events on the existing watcher. Save switches raising back on after
        /// every write, so a stop made through StopFileWatcher lasts only until the next Save.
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
        /// Watches only top-level *.xml files in the taglist folder. Created, Deleted and Renamed
        /// events are merged and handled on the UI thread, because the handler rebuilds bound
        /// collections. Changed events are not subscribed, so a file rewritten in place by another
        /// program does not cause a reload.
        /// </summary>
        private void CreateFileWatcher()
        {
            _fileSystemWatcher = new FileSystemWatcher();
            _fileSystemWatcher.Path = Helper.Utils.GetTaglistFolder();
            _fileSystemWatcher.Filter = "*.xml";
            _fileSystemWatcher.IncludeSubdirectories = false;



            // File Created Event
            var createdObservable = Observable
                .FromEventPattern<FileSystemEventHandler, FileSystemEventArgs>(
                    handler => _fileSystemWatcher.Created += handler,
                    handler => _fileSystemWatcher.Created -= handler)
                .Select(eventPattern => eventPattern.EventArgs);

            // File Deleted Event
            var deletedObservable = Observable
                .FromEventPattern<FileSystemEventHandler, FileSystemEventArgs>(
                    handler => _fileSystemWatcher.Deleted += handler,
                    handler => _fileSystemWatcher.Deleted -= handler)
                .Select(eventPattern => eventPattern.EventArgs);

            // File Renamed Event
            var renamedObservable = Observable
                .FromEventPattern<RenamedEventHandler, RenamedEventArgs>(
                    handler => _fileSystemWatcher.Renamed += handler,
                    handler => _fileSystemWatcher.Renamed -= handler)
                .Select(eventPattern => eventPattern.EventArgs);

            // RenamedEventArgs derives from FileSystemEventArgs, so the three streams merge under
            // the base type and the subscriber tells a rename apart with a type test.
            var allEventsObservable = Observable.Merge<FileSystemEventArgs>(createdObservable, deletedObservable, renamedObservable);

            // FileSystemWatcher raises its events on pool threads; ObserveOn moves the handler to
            // the UI thread before it touches TagList and SelectedTag.
            allEventsObservable
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(e =>
                {
                    // Each event causes one full silent reload, so a burst of events, such as
                    // several files copied in at once, reloads the lists once per file.
                    LoadTaglist(false);
                    // After RenameTaglist moves a file, the reload looks for the stored
                    // last-selected title, which is still the old name. For example, renaming
                    // "Drums" to "Drums2" finds no "Drums", falls back to the first list, and this
                    // lookup then re-selects "Drums2" by the title held in _rename_item.
                    if (e is RenamedEventArgs && _rename_item != null)
                    {
                        var item = TagList.Where(x => x.Title == _rename_item.Title).FirstOrDefault();
                        if(item != null)
                        {
                            SelectedTag = item;
                        }
                    }
                });
              


            // Starts watching only after the subscription exists, so no event arrives without a
            // handler.
            _fileSystemWatcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Raised while OnRemoveSelectedFromList removes rows. Removing rows changes the grid
        /// selection, and SelectionChanged then returns after its clearing steps, before it flags a
        /// new record or loads details.
        /// </summary>
        private bool _isRemovingTag = false;

        /// <summary>
        /// Used as a bit set: handlers test LeftDownOnDataGrid with a mask and OR in
        /// MovedOnResultsTable, so several states can be set together.
        /// </summary>
        private POINTER_STATUS MouseStatusOnDataGrid;

        /// <summary>
        /// Resets the pointer state on every press. A left press outside any column header marks a
        /// grid press, and the drag start point is recorded only when the grid already has selected
        /// TagViewModel rows.
        /// </summary>
        private void OnTagList_PointerPressed(PointerPressedEventArgs args)
        {
            MouseStatusOnDataGrid = POINTER_STATUS.None;

            var pp = args.GetCurrentPoint(args.Source as Control);

            if (pp.Properties.IsLeftButtonPressed)
            {
                var column_header = ResultsViewModel.GetDataGridColumnHeaderFromChild(args.Source);
                // Presses for which a column header is found, such as those used to sort or
                // resize, leave the state at None, so they cannot start a drag.
                if (column_header == null)
                { // grid
                    MouseStatusOnDataGrid = POINTER_STATUS.LeftDownOnDataGrid;
                    var view = ResultsViewModel.GetDataGridFromChild(args.Source);
                    if (view != null)
                    {
                        var selectedTags = view.SelectedItems.OfType<TagViewModel>().ToList();
                        if (selectedTags.Count > 0)
                        {
                            _leftDownPos = pp.Position;
                        }
                    }
                }
            }
        }

        // mouse up event sometimes doesn't get.... using mouse moved event
        private void OnTagList_PointerMoved(PointerEventArgs args) {
            // A drag starts once the pointer is more than 60 units from the press point while the
            // left-down bit is set. For example, a press at (100,100) and a move to (140,150)
            // gives a distance of the square root of 4100, about 64, which starts the drag; a move
            // to (130,140) gives 50 and does not.
            if ((MouseStatusOnDataGrid & POINTER_STATUS.LeftDownOnDataGrid) == POINTER_STATUS.LeftDownOnDataGrid)
            {
                var pp = args.GetCurrentPoint(args.Source as Control);



                var cur = pp.Position;

                var distance = Point.Distance(_leftDownPos, cur);
                // DnD
                if (distance > 60)
                {
                    var view = ResultsViewModel.GetDataGridFromChild(args.Source);
                    if (view != null)
                    {
                        var selectedTags = view.SelectedItems.OfType<TagViewModel>().ToList();
                        if (selectedTags.Count > 0)
                        {
                            DoDnD(args);
                            // Clearing the state after a drag starts keeps further moves from
                            // launching a second drag until the next press.
                            MouseStatusOnDataGrid = POINTER_STATUS.None;
                        }
                    }
                }
            }
            
            // OR-ed in on every move, even right after a drag reset the state to None, so after a
            // drag the status holds only MovedOnResultsTable.
            MouseStatusOnDataGrid |= POINTER_STATUS.MovedOnResultsTable;
        }

        /// <summary>
        /// Leaving the grid with the left button down keeps the press state, so a drag that began
        /// inside can still be recognised if movement events keep arriving; otherwise the status
        /// becomes PointerOutside.
        /// </summary>
        private void OnTagList_PointerExited(PointerEventArgs args)
        {
            if ((MouseStatusOnDataGrid & POINTER_STATUS.LeftDownOnDataGrid) == POINTER_STATUS.LeftDownOnDataGrid)
            {
                return;
            }
            MouseStatusOnDataGrid = POINTER_STATUS.PointerOutside;
            IsDragging = false;
        }

        /// <summary>
        /// Any button release sets the status outright, which clears the left-down bit and ends
        /// drag detection.
        /// </summary>
        private void OnTagList_PointerReleased(PointerReleasedEventArgs args)
        {
            MouseStatusOnDataGrid = POINTER_STATUS.LeftUpOnDataGrid;
            IsDragging = false;
        }

        /// <summary>
        /// async void, so its try/catch is the only handler for failures after the first await;
        /// errors are logged. It pauses playback, clears the spotting and transfer flags, and stops
        /// unless every selected file exists. When GetKeyStateForMac(1) returns true it starts an
        /// in-app copy drag, otherwise it puts the files on the clipboard, and then it brings the
        /// main window forward.
        /// </summary>
        private async void DoDnD(PointerEventArgs e) {

            MainWindowViewModel.Instance.soundPlayer.Pause();
            try
            {
                MainWindowViewModel.Instance.IsSpotting = false;
                MainWindowViewModel.Instance.IsXfering = false;

                var view = ResultsViewModel.GetDataGridFromChild(e.Source);
                if(view == null)
                {
                    return;
                }

                var selectedSounds = view.SelectedItems.OfType<TagViewModel>().ToList();
                var fileItems = selectedSounds.Select(x => x.TagModel.sFullPath).ToList();
                // One missing file cancels the whole operation; nothing is dragged or copied.
                if (!MainWindowViewModel.Instance.DoAllFilesExist(fileItems))
                {
                    return;
                }

                

                if (Permission.Permission.GetKeyStateForMac(1))
                { // copy file

                    Action<DataObject> dataHandler = (d) =>
                    {
                        try { 
                            // Joins the prefix and each path with "---". For example, paths
                            // /a/x.wav and /b/y.wav produce "ResultsList---/a/x.wav---/b/y.wav",
                            // so a drop target that splits on "---" gets the prefix followed by
                            // each path.
                            d.Set(DataFormats.Text, "ResultsList---" + String.Join("---", fileItems.ToArray())); // same as results
                        }
                        catch (Exception _e) { }
                    };
                    var dataObject = new DataObject();
                    dataHandler(dataObject);
                    // Awaits the end of the drag and drop, so BringToForeground runs only after
                    // the drop finishes or is cancelled.
                    await DragDrop.DoDragDrop(e, dataObject, DragDropEffects.Copy);
                }
                else
                { // clipboard
                    // The clipboard calls run in a fixed order: one clear, one set per file path
                    // in selection order, then one push.
                    Permission.Permission.ClearCliboardFile();
                    for (int i = 0; i < fileItems.Count; i++)
                    {
                        Permission.Permission.SetClipboardFile(fileItems[i]);
                    }
                    Permission.Permission.PushClipboardFile();
                }
                MainWindowViewModel.Instance.BringToForeground();
            }
            catch (Exception err)
            {
                Helper.Utils.LogWrite(LogEventType.Error, "DoDnD: " + err.Message);
                IsDragging = false;
            }
        }

        private void OnFlyoutMenuOpened(EventArgs args)
        {
            elvezo.Services.SoundPlayer.Instance.Pause();
        }

        /// <summary>
        /// The badge shows the number of unchecked rows, so clicking it checks every row;
        /// RefreshTitle then counts zero and hides the badge.
        /// </summary>
        public override void OnBadgeClick()
        {
            OnMarkAllAsXfered();
        }

        private void OnTaglist_KeyUp(KeyEventArgs e)
        {
        }

        /// <summary>
        /// async void. It asks for confirmation worded for the count, so three rows give "Delete 3
        /// Records from TagList?" and one row gives "Delete 1 Record from TagList?". It then
        /// removes the rows from SelectedTag, rewrites that list's file and refreshes the badge.
        /// SelectedTag must be the list the rows came from.
        /// </summary>
        public async void OnRemoveSelectedFromList()
        {
            if (SelectedSounds == null || SelectedSounds.Count == 0)
            {
                return;
            }
            string postfix = " Records";
            if (SelectedSounds.Count == 1) postfix = " Record";

             

            if (await Utils.ShowQuestion("Delete " + SelectedSounds.Count.ToString() + postfix + " from TagList?", "Are you sure you want to Delete these" + postfix + " from the TagList?") == ContentDialogResult.Primary)
            {
                _isRemovingTag = true;
                // foreach reads SelectedSounds once. Because SelectionChanged assigns a new list
                // rather than changing this one, the loop keeps walking the original selection
                // even if removing rows changes the grid's selection.
                foreach (var item in SelectedSounds)
                {
                    SelectedTag.TagChildren.Remove(item);
                }

                Save(SelectedTag);
                RefreshTitle();
                _isRemovingTag = false;
            }
        }

        /// <summary>
        /// Requires permission for OperationType.Results. It stops playback, warns that deletion
        /// cannot be undone, then deletes each selected file through the storage provider when the
        /// path resolves, or with File.Delete when it does not. A row leaves the list only when its
        /// file existed and deletion did not throw. Rows whose files were already gone stay in the
        /// list and are not reported.
        /// </summary>
        public async void OnDeleteSelectedFromDisk()
        {
   


            if (!UserSessionManager.Instance.CanPerformOperation(OperationType.Results))
            {
                var _msg = UserSessionManager.Instance.GetPermissionDeniedMessage(OperationType.Results);
                Utils.ShowInfoMessage(LogEventType.Warning, "Permission Denied:", _msg, 0, false, true);
                return;
            }
            if (SelectedSounds == null || SelectedSounds.Count == 0)
            {
                return;
            }
            elvezo.Services.SoundPlayer.Instance.Stop();
            int filesCount = SelectedSounds.Count;
            string message = filesCount == 1 ?
    "Are you sure you want to delete this file?" :
    $"Are you sure you want to delete these {filesCount} files?";

            if (await Utils.ShowQuestion("Delete Files:", $"{message}\n\nWARNING: This operation can NOT be Undone!\n\nNOTE: This will NOT remove the records from the database, so you'll need to run (Database/'Remove Offline Media') to clean up orphaned records.") == ContentDialogResult.Primary)
            {
                var failedFiles = new List<string>();
                // Works on a snapshot because the awaits inside the loop let SelectionChanged run
                // and assign a new SelectedSounds.
                foreach (var sound in SelectedSounds.ToList())
                {
                    try
                    {
                        string? filePath = sound.TagModel.sFullPath;

                        if(File.Exists(filePath)) { 
                            var dd = await TopLevel.GetTopLevel(MainWindow.Instance).StorageProvider.TryGetFileFromPathAsync(filePath);
                            if(dd != null) { 
                                await dd.DeleteAsync();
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
                        // Failures are collected by display file name and reported together in one
                        // message after the loop, so one failing file does not stop the others.
                        failedFiles.Add(sound.FileName);
                        Helper.Utils.LogWrite(LogEventType.Error, $"Failed to delete file: {ex.Message}");
                    }
                }
                // Saves even when some deletions failed, so the file matches the rows that were
                // actually removed.
                Save(SelectedTag); // save proper counter info
                RefreshTitle();

                if (failedFiles.Count > 0)
                {
                    string failedList = string.Join("\n", failedFiles);
                    Utils.ShowMessage(LogEventType.Error, "Failed to delete some files:", $"The following files could not be deleted:\n{failedList}");
                }
            }
        }

        /// <summary>
        /// Removes every checked row from the selected list without asking. Rows are collected
        /// first and removed afterwards, because removing from an ObservableCollection inside its
        /// own foreach throws InvalidOperationException.
        /// </summary>
        private void OnRemoveAllCheckedFromList()
        {
            if (SelectedTag == null) return;
            List<TagViewModel> checkedItems = new List<TagViewModel>();
            foreach (var child in SelectedTag.TagChildren)
            {
                if (child.IsChecked)
                {
                    checkedItems.Add(child);
                }
            }
            foreach (var item in checkedItems)
            {
                SelectedTag.TagChildren.Remove(item);
            }
            Save(SelectedTag);
            RefreshTitle();
        }

        /// <summary>
        /// Same two-pass removal as the checked case, but keeps only the checked rows; no
        /// confirmation is shown.
        /// </summary>
        private void OnRemoveAllUncheckedFromList()
        {
            if (SelectedTag == null) return;
            List<TagViewModel> uncheckedItems = new List<TagViewModel>();
            foreach (var child in SelectedTag.TagChildren)
            {
                if (!child.IsChecked)
                {
                    uncheckedItems.Add(child);
                }
            }
            foreach (var item in uncheckedItems)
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
        /// Requires SelectedTag. Each row's IsChecked and TagModel.isChecked are both set, because
        /// Save writes the TagModel objects; IsPreventSave brackets each row's change, and one Save
        /// writes the whole list at the end.
        /// </summary>
        private void OnMarkAllAsXfered()
        {
            foreach (var item in SelectedTag.TagChildren)
            {
                item.IsPreventSave = true;
                item.IsChecked = true;
                item.TagModel.isChecked = true;
                item.IsPreventSave = false;
            }
            Save(SelectedTag);
            RefreshTitle();
        }

        /// <summary>
        /// Inverse of OnMarkAllAsXfered: clears both check fields on every row of SelectedTag
        /// inside the same IsPreventSave bracket, then saves once. Requires SelectedTag.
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
        /// Clears only the view-model IsChecked of the selected rows. The saved file receives
        /// whatever TagModel.isChecked holds when Save serializes the models.
        /// </summary>
        private void OnSetSelectedToUnXfered()
        {
            if (SelectedSounds == null || SelectedSounds.Count == 0)
            {
                return;
            }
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
        /// The rename TextBox carries its TagItemViewModel in Tag. On Enter, item.Title is read as
        /// the new name, so it must already hold the edited text. An empty name or invalid
        /// characters revert to OldTitle; otherwise RenameTaglist runs. Escape always reverts.
        /// </summary>
        private void OnRenameBox_KeyDown(KeyEventArgs e)
        {
            var textBox = e.Source as TextBox;
            var item = textBox.Tag as TagItemViewModel;
            if (item != null)
            {
                if (e.Key == Key.Enter)
                {
                    if (item.Title.Length == 0 || Utils.ContainsInvalidChars(item.Title))
                    {
                        Utils.ShowMessage(LogEventType.Warning, "Illegal Characters in Filename!", "The name contained characters that are NOT allowed and it was reverted.", "/Assets/BHNoPasteChar.svg");
                        EscapeRenameTaglist(item);
                    }
                    else
                    {
                        RenameTaglist(item);
                    }
                }
                else if (e.Key == Key.Escape)
                {
                    EscapeRenameTaglist(item);
                }
            }
        }

        /// <summary>
        /// Empties the default list and rewrites default.xml unless the retain option is set. It
        /// relies on LoadTaglist having set _defaultTagItem, which happens during construction.
        /// </summary>
        public void DoWhenAppIsClosed() {
            if (!IsRetainDefaultList) {
                _defaultTagItem.TagChildren.Clear();
                Save(_defaultTagItem);
            }
        }

        /// <summary>
        /// Empties the selected list without asking and saves it, so its file remains with an empty
        /// TagList instead of being deleted.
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
            elvezo.Services.SoundPlayer.Instance.Pause();
        }

        public void OnRemoveTaglist()
        {
            OnRemoveTaglist(SelectedTag);
        }
        /// <summary>
        /// async void. A null list and the "(default)" list both fall into the warning branch. Any
        /// other list is removed only after the user confirms.
        /// </summary>
        public async void OnRemoveTaglist(TagItemViewModel tagListItem)
        {
            if (tagListItem != null &&  tagListItem.Title != "(default)")
            {
                if ( await  Utils.ShowQuestion("Delete TagList '" + tagListItem.Title + "'?", "Are you sure you want to Delete Taglist '" + tagListItem.Title + "'?") == ContentDialogResult.Primary)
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
        /// Removes the list from the collection, clears the selection, then deletes Title.xml. The
        /// Deleted event makes the watcher reload; because assigning null left the stored name as
        /// the removed list's title, that reload cannot find it and selects the first list.
        /// </summary>
        public void RemoveTaglist(TagItemViewModel item)
        {
            TagList.Remove(item);
            SelectedTag = null;
            RemoveTaglistFile(item.Title);
        }

        /// <summary>
        /// Counts each row of the selected list as existing when it belongs to a cloud pack
        /// (is_cloudpack above 0), without checking the disk, or when its local file exists; every
        /// other row is missing. For example, 10 rows with 2 cloud rows, 6 found files and 2 absent
        /// files report 10 total, 8 existing and 2 missing.
        /// </summary>
        private void OnRemoveTaglistOfflineMedia()
        {
            if (SelectedTag == null || SelectedTag.TagChildren == null || SelectedTag.TagChildren.Count == 0)
            {
                Utils.ShowInfoMessageOnTaglist(LogEventType.Warning, "", "No files in the current taglist.");
                return;
            }

            int totalFiles = SelectedTag.TagChildren.Count;
            int existingFiles = 0;
            int missingFiles = 0;
            List<TagViewModel> missingTags = new List<TagViewModel>();

            foreach (var tagItem in SelectedTag.TagChildren)
            {
                string filePath = tagItem.TagModel.sFullPath;
                if (tagItem.TagModel.is_cloudpack != null && tagItem.TagModel.is_cloudpack > 0)
                {
                    existingFiles++;
                    continue;
                }
                else if (File.Exists(filePath))
                {
                    existingFiles++;
                }
                else
                {
                    missingFiles++;
                    missingTags.Add(tagItem);
                }
            }

            Utils.ShowInfoMessageOnTaglist(LogEventType.Message, "Media Status", $"Total files: {totalFiles}\nExisting files: {existingFiles}\nMissing files: {missingFiles}");

            if (missingFiles > 0)
            {
                // The question runs as a separately scheduled UI-thread action, so this method
                // returns before the user answers. The missing rows collected above are removed
                // from whatever SelectedTag holds when the answer arrives.
                RxApp.MainThreadScheduler.Schedule(async () =>
                {
                    try
                    {
                        if (await Utils.ShowQuestion("Remove Missing Files", $"Do you want to remove the {missingFiles} missing files from the taglist?") == ContentDialogResult.Primary)
                        {
                            foreach (var tagItem in missingTags)
                            {
                                SelectedTag.TagChildren.Remove(tagItem);
                            }

                            Save(SelectedTag);
                            RefreshTitle();
                            Utils.ShowInfoMessageOnTaglist(LogEventType.Message, "", $"Removed {missingFiles} offline files from the taglist.");
                        }
                    }
                    catch (Exception ex)
                    {
                        Utils.ShowMessage(LogEventType.Error, "Error removing offline media:", ex.Message.ToString());
                    }
                });
            }
        }

        // from results
        public void AddTag() {

            // Adding from the results is refused while the taglist tab is active, with a notice
            // shown through SetMark.
            if (MainWindowViewModel.Instance.TabState == TabStateEnum.TagList) { 
                Utils.SetMark("Not Allowed on Taglist.", true);
                return;
            }


            // Needs both a results selection and a target list, and Version above LOAD_FILE;
            // otherwise it returns without a message.
            if (ResultsViewModel.Instance.SelectedSounds != null && SelectedTag != null)
            { 
                if (MainWindowViewModel.Instance.Version > GetVersionEnum.LOAD_FILE) {
                    int selCount = ResultsViewModel.Instance.SelectedSounds.Count;
                    int extractedChanCount = WaveformViewModel.Instance.extractedChans.Count;
                    int[]? extractedChanNums = null;
                    // Waveform-derived state applies only when one sound is selected: selection
                    // range, reverse flags, extraction, solo, mono and stereo mixes, and frame
                    // count. With several sounds those fields get defaults, while pitch, speed,
                    // marker positions, totalBytes and the 16 mute flags are copied into every new
                    // row.
                    bool isSingleSelected = MainWindowViewModel.Instance.isSingleSelected();
                    int totalFrameCount = -1;
                    // The frame count is the length of the first channel of the loaded waveform,
                    // or -1 when no waveform is loaded.
                    if (MyWaveForm.Instance.Wave != null && MyWaveForm.Instance.Wave[0].Count() > 0) {
                        totalFrameCount = MyWaveForm.Instance.Wave[0].Count();
                    }

                    if (isSingleSelected)
                    { 
                        // A reversed region must be made after any zoom or yellow marker;
                        // otherwise the add is refused with that instruction and no row is
                        // created.
                        if (MainWindowViewModel.Instance.IsReversedRegion)
                        {
                            if (WaveformViewModel.Instance.zoomed ||
                                WaveformViewModel.Instance.mrkInYellowVisible)
                            {
                                Utils.ShowInfoMessageOnResults(LogEventType.Warning, "", "Reverse after all zooming always, and then press T.");
                                return;
                            }
                        }
                        // Extracted channel numbers are copied only for a single selection; with
                        // several sounds extractedChannels stays null.
                        extractedChanNums = new int[extractedChanCount];
                        for (int i = 0; i < extractedChanCount; i++)
                        {
                            extractedChanNums[i] =
                                WaveformViewModel.Instance.extractedChans[i].nChannelNum;
                        }
                    }

                    // New rows get consecutive tagId values after the current row count. For
                    // example, a list with 4 rows that receives 3 sounds gives them tagId 5, 6 and
                    // 7.
                    int nth = TaglistViewModel.Instance.GetTagCount();
                    foreach (var item in ResultsViewModel.Instance.SelectedSounds) {
                        var _isPSESound = item.is_cloudpack == CloudPackType.PSE;
                        var _filename = item.filename;
                        var _folder = "";
                        // Local sounds take their folder from the directory of path on macOS and
                        // from folder elsewhere. Cloud sounds are decrypted with a key chosen by
                        // pack type when the value is encrypted; an encrypted value of any other
                        // pack type leaves _folder empty.
                        if (item.is_cloudpack == CloudPackType.None)
                        {
                            _folder = Helper.Utils.IsMacOS() ? Path.GetDirectoryName(item.path) : item.folder;
                        }
                        else
                        {
                            var _target = Helper.Utils.IsMacOS() ? item.path : item.folder;
                            if (Encryption.IsEncrypt(_target))
                            {
                                if (item.is_cloudpack == CloudPackType.WasabiPublic)
                                {
                                    // Public cloud-pack values use the constant key shown here,
                                    // while the user's own cloud files use the user's ID, so the
                                    // same encrypted string only decrypts under the matching key.
                                    var _decrypted = Encryption.Decrypt(_target, (string)"bh-000");
                                    _folder = _decrypted;
                                }
                                else if (item.is_cloudpack == CloudPackType.CloudFiles)
                                {
                                    var _decrypted = Encryption.Decrypt(_target, MainWindowViewModel.Instance.strUserID);
                                    _folder = _decrypted;
                                }
                            }
                            else
                            {
                                _folder = item.folder;
                            }
                        }

                        // Split paths are gathered only when is_split is exactly -2 and the sound
                        // has a SplitSounds list; their count becomes splitCount.
                        bool _isSplit = item.is_split == -2;
                        int _splitCount = 0;
                        var _splitPaths = new List<string>();

                        if (_isSplit)
                        {
                            var _splits = item.SplitSounds;
                            if (_splits != null)
                            {
                                _splitCount = _splits.Count;
                                foreach (var _split in _splits)
                                {
                                    _splitPaths.Add(_split.GetFullPath());
                                }
                            }
                        }

                        bool _is_sel_used = WaveformViewModel.Instance.mrkInYellowVisible || WaveformViewModel.Instance.zoomed || MainWindowViewModel.Instance.IsReversedRegion;
                        long _sel_starts = -1;
                        long _sel_ends = -1;
                        double _sel_start_secs = -1;
                        double _sel_end_secs = -1;
                        // Start and end seconds are parsed from the info strip text, and empty
                        // text gives 0. The byte range comes from the reversed-zoom fields for a
                        // reversed region, from the range fields when the yellow markers show, and
                        // from the zoom fields otherwise. With several sounds, the seconds and
                        // bytes stay -1.
                        if (isSingleSelected) { 
                            _sel_start_secs = InfoStripViewModel.Instance.StartSec == "" ? 0 : Utils.ConvertStringToRangeTime(InfoStripViewModel.Instance.StartSec);
                            _sel_end_secs = InfoStripViewModel.Instance.EndSec == "" ? 0 : Utils.ConvertStringToRangeTime(InfoStripViewModel.Instance.EndSec);

                            if (MainWindowViewModel.Instance.IsReversedRegion)
                            {
                                _sel_starts = WaveformViewModel.Instance._zoomStartBytesForRev;
                                _sel_ends = WaveformViewModel.Instance._zoomEndBytesForRev;
                            } else if (WaveformViewModel.Instance.mrkInYellowVisible){
                                _sel_starts = WaveformViewModel.Instance._rangeStart;
                                _sel_ends = WaveformViewModel.Instance._rangeEnd;
                            }
                            else
                            {
                                _sel_starts = WaveformViewModel.Instance._zoomStartBytes;
                                _sel_ends = WaveformViewModel.Instance._zoomEndBytes;
                            }
                        }

                        // For cloud-pack sounds, the resolved _folder value replaces the combined
                        // local path as the path; PSE rows then store an empty sFullPath anyway.
                        string _PS_Path = Helper.Utils.IsMacOS() ? item.path : Path.Combine(item.folder, item.filename);
                        if (item.is_cloudpack != CloudPackType.None)
                        {
                            _PS_Path = _folder;
                        }

                         
                        // PSE rows are named with an .ogg extension, so "rain.wav" becomes
                        // "rain.ogg" in both the model and the visible row.
                        if (_isPSESound) { 
                            _filename = Path.ChangeExtension(_filename, "ogg");
                        }


                        // Built from the main window's TagModel passed to the constructor, with
                        // the initializer setting the listed fields. PSE identifiers are encrypted
                        // with the login ID, which SelectionChanged uses to decrypt them, and the
                        // cast requires PSE items to be PSESoundViewModel. Missing channel, rate
                        // and depth values default to 2, 48000 and 16.
                        TagModel newtagModel = new TagModel(MainWindowViewModel.Instance.TagModel)
                        {
                            id = (long)item.id,
                            sFullPath = (_isPSESound) ? "" : _PS_Path,
                            sFilename = _filename, // encrypt in side
                            tagId = nth+1,
                            soundId = _isPSESound ? Helper.Encryption.Encrypt(((PSESoundViewModel)item).qId, LicenseWindowViewModel.Instance.LoginId, false) : "",
                            libPSEId = _isPSESound ? Helper.Encryption.Encrypt(((PSESoundViewModel)item).unique_id, LicenseWindowViewModel.Instance.LoginId, false) : "",
                            library = item.library,
                            folder = (_isPSESound) ? "" : _folder,
                            length = (double)item.length,
                            channels = (int)(item.channels ?? 2),
                            description = item.description,
                            category = item.category,
                            subcategory = item.subcategory,
                            sample_rate = (int)(item.sample_rate ?? 48000),
                            bit_depth = (int)(item.bit_depth ?? 16),
                            comments = item.comments,
                            sync_point = (long)item.sync_point,
                            pitch = elvezo.Services.SoundPlayer.Instance.Pitch,
                            pitchFx = elvezo.Services.SoundPlayer.Instance.PitchFX,
                            speed = elvezo.Services.SoundPlayer.Instance.Speed,
                            isChecked = true,

                            startSec = _sel_start_secs,
                            endSec = _sel_end_secs,
                            startPos = WaveformViewModel.Instance.mrkInYellowMargin.Left,
                            endPos = WaveformViewModel.Instance.mrkOutYellowMargin.Left + WaveformViewModel.Instance.mrkOutYellowMarginOffset,
                            zoomStartBytes = _sel_starts,
                            zoomEndBytes = _sel_ends,
                            extractedChanNum = 0,
                            isSummed2Mono = isSingleSelected? MainWindowViewModel.Instance.IsSummed2Mono : false,
                            isDMixMono = isSingleSelected? MainWindowViewModel.Instance.IsDmixMono : false,
                            isReversed = isSingleSelected? MainWindowViewModel.Instance.IsReversed : false,
                            isReversedRegion = isSingleSelected ? MainWindowViewModel.Instance.IsReversedRegion : false,
                            isSplitFiles = _isSplit,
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
                            isExtracted = isSingleSelected ? WaveformViewModel.Instance.IsExtracted : false,
                            solo = isSingleSelected ? MainWindowViewModel.Instance.iSoloed : 0,
                                    splitCount = _isSplit ? _splitCount : 0,
                                    isDMixStereo = isSingleSelected ? QAPViewModel.Instance.IsDmixStereo : false,
                                    isFalseModel = false,
                                    totalBytes = MyWaveForm.Instance.TotalSampleCount * sizeof(short),
                                    frameCount = isSingleSelected ? totalFrameCount : 0,
                            tempReversedFile = isSingleSelected && MainWindowViewModel.Instance.IsReversed ? MainWindowViewModel.Instance.strTempReversedFile : "",
                            is_split = item.is_split,
                            is_cloudpack = (int)item.is_cloudpack,
                            extractedChannels = extractedChanNums,
                            splitPaths = _splitPaths.ToArray(),
                                    trackTitle = item.track_title,
                            mrkYellowVisible = (WaveformViewModel.Instance.mrkInYellowVisible && WaveformViewModel.Instance.mrkOutYellowVisible)
                        };

                        // The visible Path column shows "PSE" for PSE sounds, "Cloud" for
                        // encrypted values or values starting with "http", and the plain folder
                        // for local files.
                        var __folder = Helper.Utils.IsMacOS() ? Path.GetDirectoryName(item.path) : item.folder;
                        if (item.is_cloudpack == CloudPackType.PSE) {
                            __folder = "PSE";
                        } else if (Encryption.IsEncrypt(__folder) || __folder.ToLower().StartsWith("http")) {
                            __folder = "Cloud";
                        }

                        // Object initializer assignments run in the order written, so
                        // IsPreventSave is true while the other properties are set and false only
                        // at the end. Length is the region span for regions: start 1.5 and end 4.0
                        // give 2.5.
                        TagViewModel newTagItem = new TagViewModel(newtagModel)
                        {
                            IsPreventSave = true,
                            FileName = _filename,
                            Path = __folder,
                            Description = item.description,
                            Category = item.category,
                            SubCategory = item.subcategory,
                            Channels = (int)(item.channels ?? 2),
                            Length = newtagModel.IsRegion() ? newtagModel.endSec - newtagModel.startSec : (double)item.length,
                            IsRegion = newtagModel.IsRegion(),
                            Start = newtagModel.startSec,
                            End = newtagModel.IsRegion() ? newtagModel.endSec : (double)item.length,
                            IsChecked = false,
                            IsPreventSave = false
                        };
                        SelectedTag.TagChildren.Add(newTagItem);
                        nth++;
                    }
                    // Each new row starts unchecked, so the badge rises by the number added; a
                    // list with 2 unchecked rows that receives 3 sounds shows 5.
                    RefreshTitle();
                    Save(SelectedTag);

                    // The confirmation reports the results selection count: "Added to Taglist" for
                    // one sound and "Added N files to Taglist" for more.
                    if (selCount > 0)
                    {
                        if (selCount == 1)
                        {
                            Utils.ShowInfoMessageOnResults(LogEventType.Message, "", String.Format("Added to Taglist"), 2000);
                        }
                        else
                        {
                            Utils.ShowInfoMessageOnResults(LogEventType.Message, "", String.Format("Added {0} files to Taglist", selCount), 2000);
                        }
                    }
                    ResultListDocumentDock.Instance.CreateTaglist();        // recreate tags

                }
            }
        }

        /// <summary>
        /// Adds one row from the node selected in the common tree: a collection file converted to a
        /// sound, or the Sound of a history or transfer node. The waveform state is always applied
        /// as for a single sound, id is 0, and splitting is never recorded.
        /// </summary>
        public void AddTagForCollection() {
            if (MainWindowViewModel.Instance.TabState == TabStateEnum.TagList) { 
                Utils.SetMark("Not Allowed on Taglist.", true);
                return;
            }
            if(SelectedTag == null) return;

            SoundViewModel? item = null;
            var collectionNode = CommonTreeDataGridViewModel.Instance.SelectedItem as CollectionFileItem;
            if (collectionNode != null)
            {
                item = CommonTreeDataGridViewModel.Instance.ConvertCollectionFileToSoundViewModel(collectionNode);
            }
            else {
                var historyNode = CommonTreeDataGridViewModel.Instance.SelectedItem as HistoryItem;
                if (historyNode != null)
                {
                    item = historyNode.Sound;
                }
                else {
                    var xferNode = CommonTreeDataGridViewModel.Instance.SelectedItem as XferItem;
                    if (xferNode != null)
                    {
                        item = xferNode.Sound;
                    }
                }
            }
            if (item == null) return;

            if (MainWindowViewModel.Instance.Version > GetVersionEnum.LOAD_FILE)
            {
                int extractedChanCount = WaveformViewModel.Instance.extractedChans.Count;
                int[]? extractedChanNums = null;
                int totalFrameCount = -1;
                if (MyWaveForm.Instance.Wave != null && MyWaveForm.Instance.Wave[0].Count() > 0)
                {
                    totalFrameCount = MyWaveForm.Instance.Wave[0].Count();
                }

                // Same reverse-region guard as AddTag: a reversed region combined with zoom or
                // visible yellow markers refuses the add.
                if (MainWindowViewModel.Instance.IsReversedRegion)
                {
                    if (WaveformViewModel.Instance.zoomed ||
                        WaveformViewModel.Instance.mrkInYellowVisible)
                    {
                        Utils.ShowInfoMessageOnResults(LogEventType.Warning, "", "Reverse after all zooming always, and then press T.");
                        return;
                    }
                }
                extractedChanNums = new int[extractedChanCount];
                for (int i = 0; i < extractedChanCount; i++)
                {
                    extractedChanNums[i] =
                        WaveformViewModel.Instance.extractedChans[i].nChannelNum;
                }

                int nth = TaglistViewModel.Instance.GetTagCount();
                var _filename = item.filename;
                var _folder = item.folder;
                var _path = item.path;


                // Path and folder are passed through Encryption.Decrypt for every sound, with the
                // key chosen by pack type alone. On macOS the folder is derived from the decrypted
                // path, and elsewhere the path is combined from the decrypted folder and the file
                // name.
                if (Helper.Utils.IsMacOS())
                {
                    if (item.is_cloudpack == CloudPackType.WasabiPublic)
                    {
                        _path = Encryption.Decrypt(item.path, (string)"bh-000");
                    }
                    else
                    {
                        _path = Encryption.Decrypt(item.path, MainWindowViewModel.Instance.strUserID);
                    }
                    _folder = Path.GetDirectoryName(_path);

                }
                else
                {
                    if (item.is_cloudpack == CloudPackType.WasabiPublic)
                    {
                        _folder = Encryption.Decrypt(item.folder, (string)"bh-000");
                    }
                    else
                    {
                        _folder = Encryption.Decrypt(item.folder, MainWindowViewModel.Instance.strUserID);
                    }
                    _path = Path.Combine(_folder, _filename);
                }


                bool _is_sel_used = WaveformViewModel.Instance.mrkInYellowVisible || WaveformViewModel.Instance.zoomed || MainWindowViewModel.Instance.IsReversedRegion;
                long _sel_starts = -1;
                long _sel_ends = -1;
                double _sel_start_secs = -1;
                double _sel_end_secs = -1;

                _sel_start_secs = InfoStripViewModel.Instance.StartSec == "" ? 0 : Utils.ConvertStringToRangeTime(InfoStripViewModel.Instance.StartSec);
                _sel_end_secs = InfoStripViewModel.Instance.EndSec == "" ? 0 : Utils.ConvertStringToRangeTime(InfoStripViewModel.Instance.EndSec);

                // Chooses the byte range by the same precedence as AddTag: reversed region first,
                // then the yellow-marker range, then the zoom fields.
                if (MainWindowViewModel.Instance.IsReversedRegion)
                {
                    _sel_starts = WaveformViewModel.Instance._zoomStartBytesForRev;
                    _sel_ends = WaveformViewModel.Instance._zoomEndBytesForRev;
                }
                else if (WaveformViewModel.Instance.mrkInYellowVisible)
                {
                    _sel_starts = WaveformViewModel.Instance._rangeStart;
                    _sel_ends = WaveformViewModel.Instance._rangeEnd;
                }
                else
                {
                    _sel_starts = WaveformViewModel.Instance._zoomStartBytes;
                    _sel_ends = WaveformViewModel.Instance._zoomEndBytes;
                }


                // Unlike AddTag, this model records mrkSyncVisible and takes mrkYellowVisible from
                // the in-marker alone.
                TagModel newtagModel = new TagModel(MainWindowViewModel.Instance.TagModel)
                {
                    id = 0,
                    sFullPath = _path,
                    sFilename = item.filename, // encrypt in side
                    tagId = nth + 1,
                    folder = _folder,
                    length = (double)item.length,
                    channels = (int)(item.channels ?? 2),
                    description = item.description,
                    category = item.category,
                    subcategory = item.subcategory,
                    sample_rate = (int)(item.sample_rate ?? 48000),
                    bit_depth = (int)(item.bit_depth ?? 16),
                    comments = item.comments,
                    sync_point = (long)item.sync_point,
                    pitch = elvezo.Services.SoundPlayer.Instance.Pitch,
                    pitchFx = elvezo.Services.SoundPlayer.Instance.PitchFX,
                    speed = elvezo.Services.SoundPlayer.Instance.Speed,
                    isChecked = true,

                    mrkYellowVisible = WaveformViewModel.Instance.mrkInYellowVisible,
                    mrkSyncVisible = WaveformViewModel.Instance.mrkSyncVisible,
                    startSec = _sel_start_secs,
                    endSec = _sel_end_secs,
                    startPos = WaveformViewModel.Instance.mrkInYellowMargin.Left,
                    endPos = WaveformViewModel.Instance.mrkOutYellowMargin.Left + WaveformViewModel.Instance.mrkOutYellowMarginOffset,
                    zoomStartBytes = _sel_starts,
                    zoomEndBytes = _sel_ends,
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
                            splitCount =  0,
                            isDMixStereo = QAPViewModel.Instance.IsDmixStereo,
                            isFalseModel = false,
                            totalBytes = MyWaveForm.Instance.TotalSampleCount * sizeof(short),
                            frameCount = totalFrameCount,
                    tempReversedFile = MainWindowViewModel.Instance.IsReversed ? MainWindowViewModel.Instance.strTempReversedFile : "",
                    is_split = item.is_split,
                    is_cloudpack = (int)item.is_cloudpack,
                    extractedChannels = extractedChanNums,
                    splitPaths = new string[] { },
                    trackTitle = item.track_title
                };


                TagViewModel newTagItem = new TagViewModel(newtagModel)
                {
                    FileName = item.filename,
                    Path = Helper.Utils.IsMacOS() ? Path.GetDirectoryName(item.path) : item.folder,
                    Description = item.description,
                    Category = item.category,
                    SubCategory = item.subcategory,
                    Length = newtagModel.IsRegion() ? newtagModel.endSec - newtagModel.startSec : (double)item.length,
                    IsRegion = newtagModel.IsRegion(),
                    Start = newtagModel.startSec,
                    End = newtagModel.IsRegion() ? newtagModel.endSec : (double)item.length,
                    Channels = (int)(item.channels ?? 2),
                    IsChecked = false
                };
                // The row joins the selected list, the badge is refreshed and the list file is
                // rewritten before the notice appears.
                SelectedTag.TagChildren.Add(newTagItem);
                nth++;

                RefreshTitle();
                Save(SelectedTag);

                Utils.ShowInfoMessageOnResults(LogEventType.Message, "", String.Format("Added to Taglist"), 2000);

                ResultListDocumentDock.Instance.CreateTaglist();        // recreate tags

            }
        }

        /// <summary>
        /// Sets the pane title from the selected list and the badge from its unchecked rows. For
        /// example, list "Drums" with 3 unchecked rows gives "Taglist - Drums" with badge 3, and
        /// the default list with 0 unchecked rows gives "Taglist" with the badge hidden.
        /// </summary>
        public void RefreshTitle()
        {
            if (SelectedTag == null) return;
            var _default_tag_name = SelectedTag.Title == "(default)" ? "" : SelectedTag.Title;
            int _unchecked_cnt = SelectedTag.TagChildren.Where(x => !x.IsChecked).Count();

            RenameTitleOnTagListPage(_default_tag_name,_unchecked_cnt);
        }

        /// <summary>
        /// Opens the taglist folder through Utils.OpenUrl.
        /// </summary>
        private void OnOpenFolder()
        {
            var path = Helper.Utils.GetTaglistFolder();
            Utils.OpenUrl(path);
        }

        /// <summary>
        /// Acts only when exactly one row is selected. It pauses playback, joins the row's visible
        /// Path and FileName, skips values that are encrypted or start with "http", and opens the
        /// folder on the task pool so the UI thread does not wait.
        /// </summary>
        public void OpenContainingFolder() {
            if (SelectedSounds != null && SelectedSounds.Count == 1) {
                elvezo.Services.SoundPlayer.Instance.Pause();
                var _item = SelectedSounds[0];
                var full_path = Path.Combine(_item.Path, _item.FileName);
                if(Helper.Encryption.IsEncrypt(full_path) || full_path.StartsWith("http")) { 
                    return;
                }

                RxApp.TaskpoolScheduler.Schedule(() =>
                {
                    Helper.Utils.OpenFolder(full_path);
                });
            }
        }
        /// <summary>
        /// Rebuilds TagList from every *.xml in the taglist folder. Each file that deserializes
        /// becomes a list titled by its file name, with default.xml titled "(default)" and placed
        /// first. Any exception ends the scan silently and keeps the lists read so far. Afterwards
        /// a missing default list is created and saved, and the stored selection is restored.
        /// </summary>
        public void LoadTaglist(bool isShowMsg = true)
        {
            TagList.Clear();

            try
            {
                // load *.xml 
                var path = Helper.Utils.GetTaglistFolder();
                var files = Directory.GetFiles(path, "*.xml");
                foreach (var file in files)
                {
                    var tags = Open(file);
                    if (tags != null)
                    {
                        var item = new TagItemViewModel()
                        {
                            FullPath = file
                        };

                        // Directory.GetFiles returns files in no guaranteed order, so the default
                        // list is inserted at position 0 whenever it turns up.
                        if (Path.GetFileNameWithoutExtension(file) == "default")
                        {
                            _defaultTagItem = item;
                            item.Title = "(default)";
                            if (TagList.Count == 0)
                            {
                                TagList.Add(item);
                            }
                            else
                            {
                                TagList.Insert(0, item); // default first
                            }
                        }
                        else
                        {
                            item.Title = Path.GetFileNameWithoutExtension(file);
                            TagList.Add(item);
                        }
                        // Cloud-pack rows show a label instead of their folder: "PSE", "Free
                        // Cloud" or "Cloud", chosen by is_cloudpack.
                        foreach (var tag in tags.TagList)
                        {
                            var _path = tag.folder;
                            if (tag.is_cloudpack == (int)CloudPackType.PSE)
                            {
                                _path = "PSE";
                            }
                            else if (tag.is_cloudpack == (int)CloudPackType.WasabiPublic)
                            {
                                _path = "Free Cloud";
                            }
                            else if (tag.is_cloudpack == (int)CloudPackType.CloudFiles)
                            {
                                _path = "Cloud";
                            }
                            // IsExistsFile checks the disk for every row during loading, so a
                            // reload touches each stored path once.
                            TagViewModel tagitem = new TagViewModel(tag)
                            {
                                FileName = tag.sFilename,
                                Path = _path,
                                Description = tag.description,
                                Category = tag.category,
                                SubCategory = tag.subcategory,
                                Length = tag.IsRegion() ? tag.endSec - tag.startSec : tag.length,
                                IsRegion = tag.IsRegion(),
                                Start = tag.startSec,
                                End = tag.IsRegion() ? tag.endSec : tag.length,
                                Channels = tag.channels,
                                IsChecked = tag.isChecked,
                                IsExistsFile = File.Exists(tag.sFullPath)
                            };
                            // Rows with zero Length are not loaded. A region with start 2.0 and
                            // end 2.0, or a non-region with length 0, is dropped. Because Save
                            // writes only TagChildren, such rows leave the file at the next save
                            // of that list; the -1 length used by AddGeneratedFilesToTaglist
                            // passes this test.
                            if (tagitem.Length != 0)
                            {
                                item.TagChildren.Add(tagitem);
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            // Creates the default list when nothing loaded or when no default.xml was among the
            // loaded files, and writes it so the file exists from then on.
            if (TagList.Count == 0 || _defaultTagItem == null)
            {
                _defaultTagItem = new TagItemViewModel()
                {
                    Title = "(default)"
                };

                if (TagList.Count == 0)
                {
                    TagList.Add(_defaultTagItem);
                }
                else
                {
                    TagList.Insert(0, _defaultTagItem); // default first
                }

                Save(_defaultTagItem);
            }

            // No stored name selects the default list. A stored name that matches no list falls
            // back to the first list, which exists because the default list was ensured above.
            if (elvezoOptions.Instance.TaglistOption.LastSelectedTagItem.Length == 0)
            {
                SelectedTag = _defaultTagItem;
            }
            else {
                var item = TagList.Where(x => x.Title == elvezoOptions.Instance.TaglistOption.LastSelectedTagItem).FirstOrDefault();
                if(item != null)
                {
                    SelectedTag = item;
                }
                else
                {
                    SelectedTag = TagList[0];
                }
            }
            
            if(isShowMsg) Utils.ShowMessage(LogEventType.Message, "Taglist Refresh is Completed", "");                    
        }

        /// <summary>
        /// Returns null when the file does not exist. Any exception while reading or deserializing
        /// deletes the file and returns null, so LoadTaglist skips that list and it is gone from
        /// disk. The nested types of TaggedFileModel are passed to the serializer as extra types.
        /// </summary>
        private TaggedFileModel? Open(string path)
        {
            if (File.Exists(path))
            {
                try
                {
                    _FileLock.AcquireReaderLock(1000);

                    XmlSerializer serializer = new XmlSerializer(typeof(TaggedFileModel), typeof(TaggedFileModel).GetNestedTypes());

                    using (TextReader reader = new StreamReader(path)) { 
                        TaggedFileModel? convertedSource = (TaggedFileModel)serializer.Deserialize(reader);
                        return convertedSource;
                    }
                }
                catch (Exception) // corrupt file
                {
                    File.Delete(path);
                    return null;
                }
                finally
                {
                    _FileLock.ReleaseReaderLock();
                }
            }
            // doesn't exist
            return null;
        }

        /// <summary>
        /// The file name comes from Title, with "(default)" mapped to "default", so "(default)"
        /// writes default.xml and "Drums" writes Drums.xml; FullPath is not used. The rows'
        /// TagModel objects are written in the order they appear in the list.
        /// </summary>
        public void Save(TagItemViewModel obj)
        {
            if (obj == null) return;

            var path = Helper.Utils.GetTaglistFolder();
            var name = obj.Title;
            if (name == "(default)") name = "default";

            var i_filename = Path.Combine(path, name + ".xml");

            TaggedFileModel result = new TaggedFileModel();

            foreach (var item in obj.TagChildren)
            {
                result.TagList.Add(item.TagModel);
            }

            Save(result, i_filename);
        }

        /// <summary>
        /// Pauses the watcher, deletes any existing file and serializes the model with indentation
        /// under the writer lock. Failures are swallowed without a message. The watcher is switched
        /// back on afterwards even if StopFileWatcher had switched it off.
        /// </summary>
        public void Save(TaggedFileModel obj, string path)
        {
            if(_fileSystemWatcher != null)
            {
                _fileSystemWatcher.EnableRaisingEvents = false; // turn off to prevent double action  
            }

            try
            {
                _FileLock.AcquireWriterLock(1000);

                Type t = obj.GetType();
                if (File.Exists(path))
                {
                    File.Delete(path);
                }

                XmlSerializer serializer = new XmlSerializer(type: t, extraTypes: t.GetNestedTypes());


                using (XmlTextWriter writer = new XmlTextWriter(path, null))
                {
                    writer.Formatting = Formatting.Indented;
                    serializer.Serialize(writer, obj);
                }
            }
            catch
            {
                // nothing
            }
            finally { 
                _FileLock.ReleaseWriterLock();
            }

            if (_fileSystemWatcher != null)
            {
                _fileSystemWatcher.EnableRaisingEvents = true; // turn on again
            }
        }

        /// <summary>
        /// A list left in edit mode, other than the default list, gets its old title back, so a
        /// rename not confirmed with Enter is discarded; every list then leaves edit mode.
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
        /// Counts the rows of the selected list through the static Instance rather than this
        /// object.
        /// </summary>
        public int GetTagCount() {
            var nth = Instance.TagChildren.Count();
            return nth;
        }

        /// <summary>
        /// async void. It ends open renames, asks for a name, and does nothing on cancel or empty
        /// input. It appends ".xml" unless the name already ends with it, ignoring case, so "Drums"
        /// is checked and saved as Drums.xml. A name with invalid characters or an existing file
        /// shows a message and creates nothing.
        /// </summary>
        private async void OnNewTagList()
        {
            FinishAllEditing();
            var newItem = await Utils.ShowInputDialog("Create New Taglist","");


            MainWindow.Instance.Focus();
            if(newItem == null || newItem.Length == 0)
            {
                return;
            }
            var file = newItem;
            if (Utils.ContainsInvalidChars(file))
            {
                Utils.ShowMessage(LogEventType.Warning, "That File Name Contained Invalid Characters", "The taglist was not createad.  Try again with non-illegal chars.  ;-)");
            }
            else
            {
                var path = Helper.Utils.GetTaglistFolder();
                if (!file.ToLower().EndsWith(".xml")) file = file + ".xml";
                path = Path.Combine(path, file);
                if (File.Exists(path))
                {
                    Utils.ShowMessage(LogEventType.Error, "Duplicate Taglist:", newItem + " already Exists!\nPlease choose another name.");
                }
                else
                {
                    var item = new TagItemViewModel()
                    {
                        Title = newItem,
                        IsEditing = false,
                        FullPath = path
                    };
                    TagList.Add(item);
                    isFinishEditing = false;
                    SelectedTag = item;
                    isFinishEditing = true;
                    // Save pauses the watcher, so creating the file does not trigger a reload that
                    // would rebuild the list just added.
                    Save(item);
                }
            }
        }

        /// <summary>
        /// Deletes &lt;name&gt;.xml from the taglist folder when it exists; any error is ignored.
        /// </summary>
        public void RemoveTaglistFile(string name) {
            try
            {
                var path = Helper.Utils.GetTaglistFolder();
                var i_filename = Path.Combine(path,name+".xml");
                if (File.Exists(i_filename))
                {
                    File.Delete(i_filename);
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Remembered after a successful file rename so the watcher's reload can re-select the
        /// renamed list by its new title.
        /// </summary>
        private TagItemViewModel? _rename_item = null; // used for reloading
        /// <summary>
        /// Compares the new title against every other list. When no other list has that title, it
        /// leaves edit mode and moves the file from OldTitle to Title, remembering the item on
        /// success. A duplicate shows a warning and keeps the item in edit mode with the typed
        /// title. Requires a non-null item.
        /// </summary>
        public void RenameTaglist(TagItemViewModel? item)
        {
            bool bExit = false;
            foreach (var i in TagList)
            {
                if (i != item)
                {
                    if (i.Title == item.Title)
                    {
                        bExit = true;
                        break;
                    }
                }
            }
            if (!bExit)
            {
                item.IsEditing = false;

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
        /// Leaves edit mode and restores OldTitle; nothing on disk changes. Requires a non-null
        /// item.
        /// </summary>
        public void EscapeRenameTaglist(TagItemViewModel? item)
        {
            item.IsEditing = false;
            item.Title = item.OldTitle;
        }

        /// <summary>
        /// Returns true only when the old file existed and the move succeeded. The two-argument
        /// File.Move throws when the target already exists, and that lands in the catch, so the
        /// call returns false.
        /// </summary>
        public bool RenameTaglistFileName(string oldName, string newName)
        {
            try
            {
                var path = Helper.Utils.GetTaglistFolder();    
                var i_oldName = Path.Combine(path , oldName + ".xml");
                var i_newName = Path.Combine(path , newName + ".xml");
                if (File.Exists(i_oldName))
                {
                    File.Move(i_oldName, i_newName);
                    return true;
                }
            }
            catch
            {
            }
            return false;
        }


        private void OnTagList_SelectionChanged(SelectionChangedEventArgs obj)
        {
            SelectionChanged(obj);
        }


        /// <summary>
        /// Copies the grid selection into SelectedSounds, and an empty selection returns at once
        /// with player and waveform untouched. Otherwise it clears the waveform, markers and
        /// reverse state, stops playback and leaves trigger and sampler modes. Unless a removal is
        /// in progress, it flags a new record, switches to the taglist tab and loads the first
        /// row's details.
        /// </summary>
        private void SelectionChanged(SelectionChangedEventArgs obj)
        {
            // The event source must be a BHDataGrid, since SelectedItems is read from it without a
            // check.
            var dg = obj.Source as BHDataGrid;

            var items = dg.SelectedItems;
            SelectedSounds = items.OfType<TagViewModel>().ToList();

            if (SelectedSounds.Count == 0)
            {
                return;
            }
            try
            {
                Utils.ClearSearchTimeInfo();
                Utils.ClearMark();
                MainWindowViewModel.Instance.bReverseAfterCopy = false;
                WaveformTimelineViewModel.Instance.ClearWaveForm();
                MainWindowViewModel.Instance.ClearAllMarkers();
                MainWindowViewModel.Instance.IsReversed = false;
                MainWindowViewModel.Instance.strTempExtractedFile = "";

                elvezo.Services.SoundPlayer.Instance.Stop();

                if (InfoStripViewModel.Instance.IsTriggerMode)
                {
                    InfoStripViewModel.Instance.IsTriggerMode = false;
                    Helper.Utils.DeepLogWrite("TaglistViewModel: Auto-exited Trigger Mode on new record selection");
                }

                if (InfoStripViewModel.Instance.IsSamplerMode)
                {
                    InfoStripViewModel.Instance.IsSamplerMode = false;
                    Helper.Utils.DeepLogWrite("TaglistViewModel: Auto-exited Sampler Mode on new record selection");
                }

                // During OnRemoveSelectedFromList the clearing above still happens, but no record
                // is flagged and no details are loaded.
                if (_isRemovingTag)
                {
                    return;
                }

                IsNewRecord = true;
                MainWindowViewModel.Instance.TabState = TabStateEnum.TagList;
                if (SelectedSounds.Count == 1)
                {
                    MainWindowViewModel.Instance.IsReversed = SelectedSounds[0].TagModel.isReversed;
                }

                // Rows whose is_cloudpack equals 2 are resolved on the task pool; all other rows
                // take the local branch below.
                if (SelectedSounds[0].TagModel.is_cloudpack == 2)
                {
                    // Get Item from PSE.
                    RxApp.TaskpoolScheduler.Schedule(() =>
                {
                    // A sound resolved earlier is kept in SVM and reused. Otherwise both
                    // identifiers are decrypted with the login ID, and an empty result, or one
                    // equal to the stored text, is treated as a failure. In that case the waveform
                    // is cleared and labelled "Wrong User Account".
                    var svm = SelectedSounds[0].SVM;
                    if (svm == null)
                    {
                        var _qid = Encryption.DecryptWithoutPrefix(SelectedSounds[0].TagModel.soundId, LicenseWindowViewModel.Instance.LoginId);
                        var _lib_id = Encryption.DecryptWithoutPrefix(SelectedSounds[0].TagModel.libPSEId, LicenseWindowViewModel.Instance.LoginId);
                        if (_qid == "" || _qid == SelectedSounds[0].TagModel.soundId || _lib_id == "" || _lib_id == SelectedSounds[0].TagModel.libPSEId)
                        {
                            RxApp.MainThreadScheduler.Schedule(() =>
                            {
                                Utils.ClearWaveform();
                                Utils.SetWaveformLabel("Wrong User Account");
                                MyWaveForm.Instance = null;
                                WaveformEngine.Instance.ClearWaveformData();
                            });
                            return;
                        }

                        var _orgstr = NodeTreeViewModel.Instance.PSELibrary.OnSearchSound(_qid, _lib_id);
                        if (_orgstr != null)
                        {
                            // Only the first sound returned by the search is used. A sample rate
                            // of 0 from that result is replaced by the rate saved in the row's
                            // model.
                            var _list = ResultsViewModel.Instance.ApplyPSESounds(_orgstr);
                            if (_list.Count > 0)
                            {
                                svm = _list[0];
                                if (svm.sample_rate == 0)
                                {
                                    // db provider sample rate issue 
                                    svm.sample_rate = (long)SelectedSounds[0].TagModel.sample_rate;
                                }
                            }
                        }
                    }


                    if (svm != null)
                    {
                        SelectedSounds[0].SVM = svm;

                        // Details and the row change are applied on the UI thread, after the real
                        // path is set from the row's saved reverse state.
                        RxApp.MainThreadScheduler.Schedule(() =>
                        {
                            var _item = svm as PSESoundViewModel;
                            var _m = SelectedSounds[0].TagModel;
                            _item.UpdateRealPath(_m.isReversed, _m.tempReversedFile, "", false, false);
                            ResultsViewModel.Instance.FillDetailsPanel(_item, true);
                            MainWindowViewModel.Instance.dgdGlobalRowChanged(_item);
                        });
                    }
                });
                }
                else
                {

                    // Local rows clear the global row, and the details panel is filled only when
                    // exactly one row is selected.
                    MainWindowViewModel.Instance.dgdGlobalRowChanged(null);
                     

                    if (SelectedSounds.Count == 1)
                    {
                        FillDetailsPanel(SelectedSounds[0]);
                    }
                    }
            }
            catch (Exception _e)
            {
                // Any exception in the steps above clears IsNewRecord, so a following
                // RecallTaglistFile does nothing.
                IsNewRecord = false;
            }
        }

        /// <summary>
        /// Replaces the details panel with seven fields taken from the row: channels, category,
        /// subcategory, description, filename, length, and then "path" on macOS or "folder"
        /// elsewhere, both filled from the row's visible Path.
        /// </summary>
        public void FillDetailsPanel(TagViewModel soundItem)
        {
            if (DetailsViewModel.Instance.DetailsItem == null) DetailsViewModel.Instance.DetailsItem = new ObservableCollection<DetailPanelModel>();
            var details = DetailsViewModel.Instance.DetailsItem;
            details.Clear();

            string[] list = new string[] { "channels", "category", "subcategory", "description", "filename", "folder", "length" };
            if (Helper.Utils.IsMacOS())
            {
                list = new string[] { "channels", "category", "subcategory", "description", "filename", "path", "length" };
            }

            details.Add(new DetailPanelModel() { field = "channels", value = soundItem.Channels });
            details.Add(new DetailPanelModel() { field = "category", value = soundItem.Category });
            details.Add(new DetailPanelModel() { field = "subcategory", value = soundItem.SubCategory });
            details.Add(new DetailPanelModel() { field = "description", value = soundItem.Description });
            details.Add(new DetailPanelModel() { field = "filename", value = soundItem.FileName });
            details.Add(new DetailPanelModel() { field = "length", value = LengthConvert(soundItem.Length) });
            if (Helper.Utils.IsMacOS())
            {
                details.Add(new DetailPanelModel() { field = "path", value = soundItem.Path });
            }
            else
            {
                details.Add(new DetailPanelModel() { field = "folder", value = soundItem.Path });
            }
        }

        /// <summary>
        /// Formats seconds as MM:SS.cc, with hours added only when present, and hundredths taken
        /// from the milliseconds divided by 10. For example, 75.456 gives "01:15.45" and 3725.5
        /// gives "01:02:05.50".
        /// </summary>
        public string LengthConvert(Object value)
        {
            double totalSeconds = Convert.ToDouble(value);
            TimeSpan time = TimeSpan.FromSeconds(totalSeconds);
            if (time.Hours == 0)
            {
                return string.Format("{0:D2}:{1:D2}.{2:D2}", time.Minutes, time.Seconds, time.Milliseconds / 10);
            }
            else
            {
                return string.Format("{0:D2}:{1:D2}:{2:D2}.{3:D2}", time.Hours, time.Minutes, time.Seconds, time.Milliseconds / 10);
            }
        }


        /// <summary>
        /// When this pane is selected, playback pauses and the waveform is shown at full opacity;
        /// nothing happens before the main window view model exists.
        /// </summary>
        public override void OnSelected()
        {
            if (MainWindowViewModel.Instance != null)
            {
                elvezo.Services.SoundPlayer.Instance.Pause();
                WaveformViewModel.Instance.grdWFOpacity = 1.0f;
            }
        }

        /// <summary>
        /// An empty name gives the plain "Taglist" title; the badge shows the count as text and is
        /// visible only for counts above zero.
        /// </summary>
        private void RenameTitleOnTagListPage(string newName, int count = 0)
        {
            if (newName == "(default)") newName = "";
            string menutitle = "";
            if (newName.Length > 0)
            {
                menutitle = "Taglist - " + newName;
            }
            else
            {
                menutitle = "Taglist";
            }
            Title = menutitle;
            BadgeValue = count.ToString();
            IsVisibleBadge = count > 0;
        }

        /// <summary>
        /// Recalls only the first selected row, only when it has a model, only for is_cloudpack 0,
        /// and only while IsNewRecord is set. With noThread it uses RecallWithoutThread instead of
        /// Recall. A successful recall returns true and leaves IsNewRecord set.
        /// </summary>
        public bool RecallTaglistFile(bool noThread = false)
        {
            if (SelectedSounds.Count == 0)
            {
                IsNewRecord = false;
                return false;
            }

            var _item = SelectedSounds[0];
            if (_item.TagModel == null)
            {
                IsNewRecord = false;
                return false;
            }

            if (_item.TagModel.is_cloudpack != 0)
            {
                IsNewRecord = false;
                return false;
            }

            RecallService rc = new RecallService(SelectedSounds[0].TagModel);
            if (IsNewRecord)
            { 
                if (!noThread) { 
                    rc.Recall();
                }
                else
                {
                    rc.RecallWithoutThread();
                }
                return true;
            }
            IsNewRecord = false;
            return false;
        }

        /// <summary>
        /// Shows the explanation dialog, then opens a picker for one *.taglist file starting in the
        /// user's Documents folder. The picked URI becomes a path from the unescaped AbsolutePath,
        /// or from LocalPath when the URI's host type is not Basic, such as a URI that names a
        /// server.
        /// </summary>
        private async Task ImportLegacyTaglistAsync()
        {
            var res = await Utils.ShowDialog(
                "Import Legacy Taglist:"
                ,"This will convert a selected Pre-2024 .taglist file to the new format and add it to the list at the right. It will also copy it into the global Taglist folder."
                , true
                );


            var result = await MainWindow.Instance.StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
            {
                Title = "Select Legacy .taglist file",
                AllowMultiple = false,
                FileTypeFilter = new List<FilePickerFileType>
                {
                    new FilePickerFileType("Legacy Taglist File")
                    {
                        Patterns = new[] { "*.taglist" }
                    }
                },
                SuggestedStartLocation = await MainWindow.Instance.StorageProvider.TryGetFolderFromPathAsync(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments))
            });

            if (result != null && result.Count > 0)
            {
                string filePath = Helper.Utils.UnescapeDataString(result[0].Path.AbsolutePath);
                if (result[0].Path.HostNameType != UriHostNameType.Basic)
                {
                    filePath = result[0].Path.LocalPath;
                }
                await ImportLegacyTaglistFile(filePath);
            }
        }

        /// <summary>
        /// Chooses the parser by checking the file for TagList/Item nodes, converts the file and
        /// writes it into the taglist folder. Any failure is only logged, so the user sees no
        /// message when an import fails.
        /// </summary>
        private async Task ImportLegacyTaglistFile(string filePath)
        {
            try
            {
                Helper.Utils.DeepLogWrite("Starting Legacy Taglist Import Process...");
                                
                XDocument taggedFileModel;
                
                bool isMacFormat = await IsLegacyMacFormat(filePath);
                                
                if (isMacFormat)
                {
                    taggedFileModel = await ParseMacFormat(filePath);
                }
                else
                {
                    taggedFileModel = await ParseWindowsFormat(filePath);
                }
            
                // The file is written directly rather than through Save, so the watcher stays on
                // and its Created event reloads the lists. When a file of that name already
                // exists, overwriting it raises no Created event and no reload follows.
                await SaveTaggedFileModel(filePath, taggedFileModel);
                Helper.Utils.DeepLogWrite("Import completed successfully");
                Utils.SetMark("Taglist Imported Successfully.", true);
            }
            catch (Exception ex)
            {
                Helper.Utils.DeepLogWrite($"Import error: {ex.Message}");
            }
        }
        /// <summary>
        /// Loads the file as XML on a pool thread and reports true when any TagList/Item node
        /// exists. A file that fails to parse returns false, so it goes to the Windows parser,
        /// which will then throw and be logged.
        /// </summary>
        private async Task<bool> IsLegacyMacFormat(string filePath)
        {
            return await Task.Run(() =>
            {
                try
                {
                    XmlDocument doc = new XmlDocument();
                    doc.Load(filePath);
                    
                    XmlNodeList? tagNodes = doc.SelectNodes("//TagList/Item");
                    return tagNodes != null && tagNodes.Count > 0;
                }
                catch
                {
                    return false;
                }
            });
        }
        
        /// <summary>
        /// Each Item's Path text becomes one entry with an empty description, and items with no
        /// path are skipped. The projection is lazy and runs when the XElement constructor inside
        /// CreateTaggedFileModel enumerates it, so the audio probing also happens inside Task.Run.
        /// </summary>
        private async Task<XDocument> ParseMacFormat(string filePath)
        {
            Helper.Utils.DeepLogWrite("Processing macOS format taglist");
            
            var taggedFileModel = await Task.Run(() =>
            {
                XmlDocument taglistDoc = new();
                taglistDoc.Load(filePath);

                var tagList = taglistDoc.SelectNodes("//TagList/Item")?
                    .Cast<XmlNode>()
                    .Select(item => new {
                        item,
                        path = item.SelectSingleNode("Path")?.InnerText
                    })
                    .Where(x => !string.IsNullOrEmpty(x.path))
                    .Select(x => CreateTagModelFromLegacy(x.path, ""));
                
                return CreateTaggedFileModel(tagList);
            });
            
            return taggedFileModel;
        }
        
        /// <summary>
        /// Loads the settings document, then builds entries from TagFile keys that have a non-empty
        /// value, each with the description from the matching TagDesc key, or empty when none
        /// matches. As with the macOS parser, the lazy query runs inside the second Task.Run when
        /// the result document is built.
        /// </summary>
        private async Task<XDocument> ParseWindowsFormat(string filePath)
        {
            var oldDoc = await Task.Run(() => XDocument.Load(filePath));
            
            var taggedFileModel = await Task.Run(() =>
            {
                // Windows entries are "add" settings keyed Elvezo.TagFile plus an index. The
                // description comes from the matching Elvezo.TagDesc key. For example, key
                // Elvezo.TagFile3 pairs with Elvezo.TagDesc3.
                var tagList = oldDoc.Descendants("add")
                    .Where(setting => setting.Attribute("key")?.Value.StartsWith("Elvezo.TagFile") ?? false)
                    .Select(setting => new
                    {
                        setting,
                        index = setting.Attribute("key")?.Value.Substring("Elvezo.TagFile".Length)
                    })
                    .Select(a => new
                    {
                        a.setting,
                        a.index,
                        tagFilePath = a.setting.Attribute("value")?.Value ?? string.Empty
                    })
                    .Select(a => new
                    {
                        a.setting,
                        a.tagFilePath,
                        description = oldDoc.Descendants("add")
                            .FirstOrDefault(x => x.Attribute("key")?.Value == "Elvezo.TagDesc" + a.index)?.Attribute("value")?.Value ?? string.Empty
                    })
                    .Where(a => !string.IsNullOrEmpty(a.tagFilePath))
                    .Select(a => CreateTagModelFromLegacy(a.tagFilePath, a.description));
                
                return CreateTaggedFileModel(tagList);
            });
            
            return taggedFileModel;
        }
        
        /// <summary>
        /// Wraps the entries in a TaggedFileModel root with the xsi and xsd namespace declarations
        /// and a TagList element, the same outer shape that Open deserializes.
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
        /// Names the output after the legacy file, so "Car Chase.taglist" becomes "Car Chase.xml"
        /// in the taglist folder, replacing any file of that name.
        /// </summary>
        private async Task SaveTaggedFileModel(string originalPath, XDocument model)
        {
            string taglistFileName = Path.GetFileNameWithoutExtension(originalPath) + ".xml";
            string taglistPath = Path.Combine(Helper.Utils.GetTaglistFolder(), taglistFileName);
            
            Helper.Utils.DeepLogWrite($"Saving to: {taglistPath}");
            await Task.Run(() => model.Save(taglistPath));
        }
        
        /// <summary>
        /// Opens a decode-only BASS stream to read channels, rate, bit depth and length, and frees
        /// it afterwards. When the stream cannot be created, BASS returns 0 instead of throwing,
        /// and the entry keeps 0 channels, 0 seconds, 44100 Hz and 16 bits. The folder and file
        /// name are taken from the given path.
        /// </summary>
        private XElement CreateTagModelFromLegacy(string filePath, string description)
        {
            int chans = 0;
            double length = 0.0;
            int sampleRate = 44100;
            int bits = 16;
            
            try
            {
                int stream = Bass.BASS_StreamCreateFile(filePath, 0L, 0L, BASSFlag.BASS_SAMPLE_FLOAT | BASSFlag.BASS_STREAM_DECODE);
                if (stream != 0)
                {
                    var info = Bass.BASS_ChannelGetInfo(stream);
                    chans = info.chans;
                    sampleRate = info.freq;
                    bits = info.flags.HasFlag(BASSFlag.BASS_SAMPLE_8BITS) ? 8 : 
                           info.flags.HasFlag(BASSFlag.BASS_SAMPLE_FLOAT) ? 32 : 16;
                    length = Bass.BASS_ChannelBytes2Seconds(stream, Bass.BASS_ChannelGetLength(stream));
                    Bass.BASS_StreamFree(stream);
                    
                    Helper.Utils.DeepLogWrite($"Audio file info - Length: {length}s, Channels: {chans}, Sample Rate: {sampleRate}Hz, Bits: {bits}");
                }
            }
            catch (Exception ex)
            {
                Helper.Utils.DeepLogWrite($"Error reading audio file: {ex.Message}");
            }
            
            return new XElement("TagModel",
                new XElement("srcDBId", 0),
                new XElement("rowId", 0),
                new XElement("originalFile", filePath),
                new XElement("description", description),
                new XElement("category", string.Empty),
                new XElement("subcategory", string.Empty),
                new XElement("length", length),
                new XElement("channels", chans),
                new XElement("srcFile", Path.GetFileName(filePath)),
                new XElement("sampleRate", sampleRate),
                new XElement("bits", bits),
                new XElement("folder", Path.GetDirectoryName(filePath))
            );
        }

        /// <summary>
        /// Adds one unchecked row per generated file to the selected list, then saves once and
        /// refreshes the badge. Names starting with "Speech-", ignoring case, get 1 channel and all
        /// others 2. For example, "speech-intro.wav" gets description "speech-intro" and 1 channel.
        /// Rate and depth are fixed at 44100 and 16, and length is -1.
        /// </summary>
        public void AddGeneratedFilesToTaglist(IEnumerable<string> generatedFilePaths)
        {
            if (SelectedTag == null || generatedFilePaths == null) return;

            foreach (var filePath in generatedFilePaths)
            {
                string fileName = Path.GetFileName(filePath);
                string description = Path.GetFileNameWithoutExtension(fileName);
                bool isSpeechFile = fileName.StartsWith("Speech-", StringComparison.OrdinalIgnoreCase);
                int channelCount = isSpeechFile ? 1 : 2;

                TagViewModel newTagItem = new TagViewModel(new TagModel() { 
                            sFullPath = filePath,
                            sFilename = fileName,
                            description = description,
                            category = string.Empty,
                            subcategory = string.Empty,
                            channels = channelCount,
                            sample_rate = 44100,
                            bit_depth = 16,
                            folder = Path.GetDirectoryName(filePath),
                            length = -1,
                            isChecked = false
                        }
                    )
                {
                    FileName = fileName,
                    Path = Path.GetDirectoryName(filePath),
                    Description = description,
                    Category = string.Empty,
                    SubCategory = string.Empty,
                    Channels = channelCount,
                    Start = -1.0,
                    End = 10.0,
                    IsRegion = false
                };
                SelectedTag.TagChildren.Add(newTagItem);
            }

            Save(SelectedTag);
            RefreshTitle();
        }

        /// <summary>
        /// Writes the mute state into the first selected row's model only. No Save follows, so the
        /// change reaches disk at the next save of that list.
        /// </summary>
        internal void UpdateTagListMuteState(int v, bool value)
        {
            if(SelectedSounds.Count > 0) SelectedSounds[0].TagModel.SetMuteChan(v, value);
        }

        /// <summary>
        /// Stores the solo value in the first selected row's model; it is written to disk with the
        /// next Save of the list.
        /// </summary>
        internal void UpdateTagListSoloState(int value)
        {
            if (SelectedSounds.Count > 0) SelectedSounds[0].TagModel.solo = value;
        }

        /// <summary>
        /// Stores the pitch slider value in the first selected row's model, to be written by the
        /// next Save.
        /// </summary>
        internal void UpdateTagListPitchSliderValue(float value)
        {
            if (SelectedSounds.Count > 0) SelectedSounds[0].TagModel.sliderPitchValue = value;
        }

        /// <summary>
        /// Stores the pitch slider mode in the first selected row's model, to be written by the
        /// next Save.
        /// </summary>
        internal void UpdateTaglistPitchSliderMode(int v)
        {
            if (SelectedSounds.Count > 0) SelectedSounds[0].TagModel.pitchSliderMode = v;
        }

        /// <summary>
        /// Copies the current zoom, markers and selection times into the first selected row's
        /// model. Unlike AddTag, the byte range always comes from the range fields, whatever the
        /// zoom or reverse state, and nothing is saved here.
        /// </summary>
        internal void UpdateTagListWaveformInfo()
        {
            if (SelectedSounds.Count > 0) {

                SelectedSounds[0].TagModel.isZoomed = WaveformViewModel.Instance.zoomed;
                SelectedSounds[0].TagModel.mrkYellowVisible = (WaveformViewModel.Instance.mrkInYellowVisible && WaveformViewModel.Instance.mrkOutYellowVisible);
                SelectedSounds[0].TagModel.startPos = WaveformViewModel.Instance.mrkInYellowMargin.Left;
                SelectedSounds[0].TagModel.endPos = WaveformViewModel.Instance.mrkOutYellowMargin.Left + WaveformViewModel.Instance.mrkOutYellowMarginOffset;

                // Empty start or end text gives 0; any other text is parsed by
                // ConvertStringToRangeTime.
                var _sel_start_secs = InfoStripViewModel.Instance.StartSec == "" ? 0 : Utils.ConvertStringToRangeTime(InfoStripViewModel.Instance.StartSec);
                var _sel_end_secs = InfoStripViewModel.Instance.EndSec == "" ? 0 : Utils.ConvertStringToRangeTime(InfoStripViewModel.Instance.EndSec);
                SelectedSounds[0].TagModel.startSec = _sel_start_secs;
                SelectedSounds[0].TagModel.endSec = _sel_end_secs;

                SelectedSounds[0].TagModel.zoomStartBytes = WaveformViewModel.Instance._rangeStart;
                SelectedSounds[0].TagModel.zoomEndBytes = WaveformViewModel.Instance._rangeEnd;

                SelectedSounds[0].TagModel.mrkSyncVisible = WaveformViewModel.Instance.mrkSyncVisible;
            }
        }
    }
}
