/*
 * Backs the details tool panel: it turns a selected sound's field list into the rows the grid
 * shows, lets the user edit those rows, and writes the edits to the database and, unless
 * database-only mode is on, to the audio files. It also loads, embeds and removes the sound's
 * cover art. A caller hands the row list to SetData, and RefreshItems filters it into DetailsItem
 * through the field checklist in FieldItems, which RefreshFields builds from the stored options.
 * Cell edits pass from the grid commands through a queue of pending field edits into EditMetadata,
 * which runs on the task pool and returns UI changes to the main thread through
 * RxApp.MainThreadScheduler. Most settings read and write straight through elvezoOptions.Instance,
 * and the static Instance points at the last constructed object, which the image callbacks here
 * write to.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using elvezo.Helper;
using elvezo.Model.Services;
using elvezo.Services;
using elvezo.ViewModels.Documents;
using Dock.Avalonia;
using Dock.Model.Mvvm.Controls;
using FluentAvalonia.UI.Controls;
using ReactiveUI;
using Avalonia.Svg.Skia;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Windows.Input;
using Avalonia.Input;
using elvezo.Model;
using elvezo.Chunks.Writers;
using Avalonia.Controls.Primitives;
using elvezo.Theme.UI.Controls;
using elvezo.Database;
using System.Threading.Tasks;
using Un4seen.Bass;
using Avalonia;
using Avalonia.Data;
using Avalonia.Threading;
using System.Reactive.Concurrency;
using elvezo.Models;
using elvezo.Models.Options;
using elvezo.Model.Enum;
using elvezo.Model.Enums;

namespace elvezo.ViewModels.Tools
{
    /// <summary>
    /// Derives from the dock library's Tool, so it is hosted as a dockable tool pane. Long work is
    /// pushed off the UI thread through RxApp.TaskpoolScheduler or Task.Run, and results come back
    /// through RxApp.MainThreadScheduler.
    /// </summary>
    public class DetailsViewModel : Tool
    {
        /// <summary>
        /// The rows bound to the grid. RefreshItems clears and refills this same collection rather
        /// than replacing it, so bound views keep their reference; the setter is only needed when a
        /// whole new collection is assigned.
        /// </summary>
        public ObservableCollection<Models.Tools.DetailPanelModel> DetailsItem
        {
            get => _DetailsItem;
            set => SetProperty(ref _DetailsItem, value);
        }
        private ObservableCollection<Models.Tools.DetailPanelModel> _DetailsItem = new ObservableCollection<Models.Tools.DetailPanelModel>();
        /// <summary>
        /// Starts at 180 and nothing in this class changes it, whereas FieldCellWidth follows the
        /// font size.
        /// </summary>
        public BHDataGridLength ValueCellWidth
        {
            get => _ValueCellWidth;
            set => SetProperty(ref _ValueCellWidth, value);
        }
        private BHDataGridLength _ValueCellWidth = new BHDataGridLength(180);
        /// <summary>
        /// Label column width, kept in step with FontSize: 14 gives 100, 16 gives 120 and 18 gives
        /// 140. Any other size leaves the last width in place.
        /// </summary>
        public BHDataGridLength FieldCellWidth
        {
            get => _FieldCellWidth;
            set => SetProperty(ref _FieldCellWidth, value);
        }
        private BHDataGridLength _FieldCellWidth = new BHDataGridLength(100);

        /// <summary>
        /// Edits queued by field name while the user moves between cells. A second edit of the same
        /// field overwrites the first. The queue is emptied when Enter applies it, when Escape
        /// cancels an edit, and when ClearPendingEdits runs on a selection change.
        /// </summary>
        private Dictionary<string, object> _PendingFieldEdits = new Dictionary<string, object>();
        /// <summary>
        /// The sound whose details are shown. Cell editing is cancelled while it is null;
        /// single-cell edits and marker changes are applied to it, and the editable-only filter
        /// reads its path.
        /// </summary>
        public SoundViewModel CurSoundViewModel;

        /// <summary>
        /// Set by the constructor to the newest instance; the image-loading callbacks in this class
        /// assign art through it rather than through this.
        /// </summary>
        public static DetailsViewModel Instance;
        public bool IsDetailsFocusable
        {
            get => _IsDetailsFocusable;
            set => SetProperty(ref _IsDetailsFocusable, value);
        }
        private bool _IsDetailsFocusable;
        /// <summary>
        /// Stored in the shared DetailsPanelOption, so the size persists with the other panel
        /// options.
        /// </summary>
        public int FontSize
        {
            get => elvezoOptions.Instance.DetailsPanelOption.FontSize;
            set
            {
                SetProperty(ref elvezoOptions.Instance.DetailsPanelOption.FontSize, value);
                // Pushes the new size onto every row from the last SetData call, including rows
                // RefreshItems currently filters out, so they have the right size if they become
                // visible later.
                if (_OriginalItems != null)
                    foreach (var item in _OriginalItems)
                        item.FontSize = FontSize;
                // Example: choosing 16 sets the label column to 120; a size such as 15 would leave
                // the width at whatever it was before.
                if (value == 14) FieldCellWidth = new BHDataGridLength(100);
                else if (value == 16) FieldCellWidth = new BHDataGridLength(120);
                else if (value == 18) FieldCellWidth = new BHDataGridLength(140);
            }
        }
        /// <summary>
        /// Unfiltered row list from SetData. It is null until the first SetData call, and while it
        /// is null RefreshItems and the FontSize loop do nothing.
        /// </summary>
        List<Models.Tools.DetailPanelModel> _OriginalItems;

        //AlbumArt Properties
        public Bitmap ArtImage
        {
            get => _ArtImage;
            // Setting the image also recomputes the art area height, so assigning null collapses
            // the area to 0 even when a size is chosen.
            set
            {
                SetProperty(ref _ArtImage, value);
                UpdateAlbumArtVisibility();
            }
        }
        private Bitmap _ArtImage;
        /// <summary>
        /// Height of the art area, derived by UpdateAlbumArtVisibility; 0 hides it.
        /// </summary>
        public double ArtImageSPHeight
        {
            get => _ArtImageSPHeight;
            set => SetProperty(ref _ArtImageSPHeight, value);
        }
        private double _ArtImageSPHeight;

        /// <summary>
        /// Maps the chosen art size to a pixel height, with 0 meaning hidden. Both a zero size and
        /// a missing image give 0.
        /// </summary>
        private void UpdateAlbumArtVisibility()
        {
            // Automatically hide if size is 0 OR if image is null
            if (AlbumArtSize == 0 || _ArtImage == null)
            {
                ArtImageSPHeight = 0;
            }
            else
            {
                // Example: size 2 with an image loaded gives 192. A stored value outside 1 to 3,
                // such as 5, falls back to 128.
                ArtImageSPHeight = AlbumArtSize switch
                {
                    1 => 128,
                    2 => 192,
                    3 => 256,
                    _ => 128 // Default
                };
            }
        }

        /// <summary>
        /// Sets the art image without triggering size-based visibility updates.
        /// Used for split sound preview initialization to prevent switching between layered/single-track modes.
        /// </summary>
        /// <param name="value">The bitmap image to set</param>
        public void SetArtImageWithoutResize(Bitmap value)
        {
            // Direct field set + change notification only (no visibility update)
            SetProperty(ref _ArtImage, value);
        }

        public bool IsUserDefinedDisplay
        {
            get
            {
                // Below Ultimate the getter reports false whatever the stored option holds, so
                // RefreshItems uses the default non-empty-value filter instead of the checklist.
                if (Version < VersionControl.Ultimate) return false;
                return elvezoOptions.Instance.DetailsPanelOption.IsUserDefinedDisplay;
            }
            set
            {
                // Writes through to the stored option and rebuilds the rows at once, so the switch
                // takes effect without reselecting a sound.
                SetProperty(ref elvezoOptions.Instance.DetailsPanelOption.IsUserDefinedDisplay, value);
                RefreshItems();
            }
        }
        /// <summary>
        /// Read by OnCellPreparingCellForEdit each time an auto-complete editor opens, so a change
        /// applies from the next edit on.
        /// </summary>
        public bool IsAutoCompleteEditing
        {
            get => elvezoOptions.Instance.DetailsPanelOption.IsAutoCompleteEditing;
            set => SetProperty(ref elvezoOptions.Instance.DetailsPanelOption.IsAutoCompleteEditing, value);
        }
        /// <summary>
        /// Derived from AlbumArtSize, so it has no field of its own: true means size 0.
        /// </summary>
        public bool IsHideAlbumArt
        {
            get => AlbumArtSize == 0;
            set
            {
                if (value)
                {
                    AlbumArtSize = 0;
                }
                else
                {
                    // Clearing the hide flag only bumps the size to 1 when it was 0, so a size of
                    // 2 or 3 that is already set is kept.
                    if (AlbumArtSize == 0) AlbumArtSize = 1;
                }
            }
        }
        public int AlbumArtSize
        {
            get => elvezoOptions.Instance.DetailsPanelOption.AlbumArtSize;
            set
            {
                // The art height is recomputed and IsHideAlbumArt is raised by hand, because that
                // property only derives from this one.
                SetProperty(ref elvezoOptions.Instance.DetailsPanelOption.AlbumArtSize, value);
                UpdateAlbumArtVisibility();
                OnPropertyChanged(nameof(IsHideAlbumArt));
            }
        }

        /// <summary>
        /// Gets or sets whether to show the DetailsFFT visualization below the Artwork in the Details Panel
        /// </summary>
        public bool ShowDetailsFFT
        {
            get => elvezoOptions.Instance.DetailsPanelOption.ShowDetailsFFT;
            set
            {
                // The event fires after the option is stored, with the new value; when nothing is
                // subscribed, only the option changes.
                SetProperty(ref elvezoOptions.Instance.DetailsPanelOption.ShowDetailsFFT, value);
                // Notify the view to update the DetailsFFT visibility
                DetailsFFTToggled?.Invoke(value);
            }
        }

        public bool IsEditDatabaseOnly
        {
            get => elvezoOptions.Instance.MetadataUCSOption.IsEditDatabaseOnly;
            set
            {
                // The message sent next is also heard by this class's own constructor
                // subscription. That handler asks for confirmation when the value is true and
                // saves the options, so turning the mode on here triggers the dialog.
                SetProperty(ref elvezoOptions.Instance.MetadataUCSOption.IsEditDatabaseOnly, value);
                // Broadcast the change immediately so all bound controls update their visibility
                MessageBus.Current.SendMessage(new Models.Options.MetadataOptionChangedMessage { IsEditDatabaseOnly = value });
                // ShowDBOnlyBanner depends on this flag and on IsEditingCell, so it is raised by
                // hand from both setters.
                OnPropertyChanged(nameof(ShowDBOnlyBanner));
            }
        }

        /// <summary>
        /// Gets or sets whether the user is currently editing a cell in the DataGrid.
        /// Used to control visibility of DB-only mode indicator.
        /// </summary>
        public bool IsEditingCell
        {
            get => _IsEditingCell;
            set
            {
                SetProperty(ref _IsEditingCell, value);
                // Raised here as well, so the banner appears as soon as a cell enters editing and
                // disappears when it leaves.
                OnPropertyChanged(nameof(ShowDBOnlyBanner));
            }
        }
        private bool _IsEditingCell = false;

        /// <summary>
        /// Gets whether the DB-only mode banner should be visible.
        /// True only when EditDatabaseOnly is enabled AND user is actively editing a cell.
        /// </summary>
        public bool ShowDBOnlyBanner => IsEditDatabaseOnly && IsEditingCell;

        /// <summary>
        /// Below Ultimate the getter returns the fixed "Art Image" text. The stored text is
        /// replaced by ReadImageFromFile, for example with the visit-site text for SKU images, and
        /// only shows at Ultimate or higher. This check uses MainWindowViewModel's version, not
        /// this object's Version.
        /// </summary>
        public string ArtImageToolTip
        {
            get
            {
                if (MainWindowViewModel.Instance.Version >= VersionControl.Ultimate) return _ArtImageToolTip;
                return "Art Image";
            }
            set => SetProperty(ref _ArtImageToolTip, value);
        }
        private string _ArtImageToolTip = "Click to Remove the set Image.";

        public bool IsVisibleMoreOptionPanel
        {
            get => _IsVisibleMoreOptionPanel;
            set => SetProperty(ref _IsVisibleMoreOptionPanel, value);
        }
        private bool _IsVisibleMoreOptionPanel;

        /// <summary>
        /// Mirrors the value into the main window's overlay flag, so opening the field checklist
        /// also shows the overlay and closing it hides the overlay.
        /// </summary>
        public bool IsVisibleFieldsPanel
        {
            get => _IsVisibleFieldsPanel;
            set
            {
                SetProperty(ref _IsVisibleFieldsPanel, value);
                MainWindowViewModel.Instance.IsVisibleOverlay = value;
            }
        }
        private bool _IsVisibleFieldsPanel;

        /// <summary>
        /// Local copy of the edition, read by IsUserDefinedDisplay and CreateCellContextMenu. Other
        /// checks in this class read MainWindowViewModel.Instance.Version directly. UpdateVersion
        /// refreshes it.
        /// </summary>
        public VersionControl Version
        {
            get => _Version;
            set => SetProperty(ref _Version, value);
        }
        /// <summary>
        /// Read when the object is constructed, so MainWindowViewModel.Instance must already exist
        /// at that point.
        /// </summary>
        private VersionControl _Version = MainWindowViewModel.Instance.Version;

        /// <summary>
        /// Registers this object as Instance, wires each grid and menu command to its handler,
        /// builds the field checklist, sets the label width from the stored font size and
        /// subscribes to changes of the database-only option.
        /// </summary>
        public DetailsViewModel()
        {
            // Overwrites any earlier instance, so callbacks that write
            // DetailsViewModel.Instance.ArtImage target the object built last.
            Instance = this;

            DataGridCellPointerPressedCommand = ReactiveCommand.Create<BHDataGridCellPointerPressedEventArgs>(OnDataGridCell_PointerPressed);
            DataGridPointerPressedCommand = ReactiveCommand.Create<PointerPressedEventArgs>(OnDataGrid_PointerPressed);
            ArtImagePointerReleasedCommand = ReactiveCommand.Create<PointerReleasedEventArgs>(OnArtImagePointerReleasedCommand);
            DataGridCanCellEditingCommand = ReactiveCommand.Create<BHDataGridBeginningEditEventArgs>(OnDataGridCanCellEditing);
            DataGridBeginningEditCommand = ReactiveCommand.Create<BHDataGridBeginningEditEventArgs>(OnDataGridBeginningEdit);
            DataGridCellEditEndedCommand = ReactiveCommand.Create<BHDataGridCellEditEndedEventArgs>(OnDataGridCellEditEnded);
            DataGridCellEditEndingCommand = ReactiveCommand.Create<BHDataGridCellEditEndingEventArgs>(OnDataGridCellEditEnding);
            CellPreparingCellForEditCommand = ReactiveCommand.Create<BHDataGridPreparingCellForEditEventArgs>(OnCellPreparingCellForEdit);
            SelectAllCommand = ReactiveCommand.Create(OnSelectAllFields);
            UnSelectAllCommand = ReactiveCommand.Create(OnUnSelectAllFields);
            SelectAllEditableOnlyCommand = ReactiveCommand.Create<string>(OnSelectAllEditableOnly);
            ResetToDefaultsCommand = ReactiveCommand.Create(OnResetToDefaults);
            MirrorResultsListCommand = ReactiveCommand.Create(OnMirrorResultsList);
            // The checklist has to exist before any SetData call, because RefreshItems looks up
            // field visibility in FieldItems.
            RefreshFields();
            // Same size-to-width mapping as the FontSize setter; any other stored size keeps the
            // default of 100.
            if (elvezoOptions.Instance.DetailsPanelOption.FontSize == 14) FieldCellWidth = new BHDataGridLength(100);
            else if (elvezoOptions.Instance.DetailsPanelOption.FontSize == 16) FieldCellWidth = new BHDataGridLength(120);
            else if (elvezoOptions.Instance.DetailsPanelOption.FontSize == 18) FieldCellWidth = new BHDataGridLength(140);

            // Subscribe to metadata option changes to update visibility
            MessageBus.Current.Listen<MetadataOptionChangedMessage>().Subscribe(async _ =>
            {
                // Notify UI that the property has changed
                OnPropertyChanged(nameof(IsEditDatabaseOnly));

                // Runs for every MetadataOptionChangedMessage, including those this class sends.
                // When the option is now on, the user must confirm. A refusal turns it off and
                // sends a second message, which runs this handler again with the option off; that
                // run also saves.
                if (IsEditDatabaseOnly)
                {
                    // If turning on, show confirmation
                    if (!await ShowEditDatabaseOnlyConfirmation())
                    {
                        // User cancelled, revert to disabled
                        elvezoOptions.Instance.MetadataUCSOption.IsEditDatabaseOnly = false;
                        // Clears the backing option directly rather than through the property, and
                        // the message that follows tells every listener, this handler included,
                        // that the mode is off.
                        MessageBus.Current.SendMessage(new MetadataOptionChangedMessage { IsEditDatabaseOnly = false });
                    }
                }

                // Save to XML file
                elvezoOptions.Instance.SaveMetadataUCSOption();
            });
        }
        /// <summary>
        /// Returns true only when the user picks the dialog's primary button; any other result
        /// counts as a refusal.
        /// </summary>
        public async Task<bool> ShowEditDatabaseOnlyConfirmation()
        {
            return await Utils.ShowQuestion("Edits Update DB Only:", "Are you sure you want to Turn this ON?  Please Read Carefully...." + Environment.NewLine + Environment.NewLine +
                   "When enabled, the database and files will no longer be in sync as no metadata is written to the files." + Environment.NewLine + Environment.NewLine +
                   "NOTE:  You'll be able to edit files faster with this 'ON' and can use the BurnIn Panel later to update the metadata using the 'Changed files Only' option.") == ContentDialogResult.Primary;
        }
        /// <summary>
        /// Rebuilds the field checklist from the user-defined field options. Names starting with
        /// "user" are left out, as are names for which
        /// GeneralDataService.ContainsInVisibleHeaderForVersion returns true for the current
        /// edition. The rest are sorted by name, and subcategory is moved directly after category.
        /// </summary>
        public void RefreshFields()
        {
            var ls = new List<DetailsHeaderOptionViewModel>();
            foreach (var item in elvezoOptions.Instance.DetailsPanelOption.UserDefinedFields)
            {
                if (!item.Name.StartsWith("user") && !GeneralDataService.ContainsInVisibleHeaderForVersion(MainWindowViewModel.Instance.Version, item.Name))
                {
                    var model = new DetailsHeaderOptionViewModel(item);
                    ls.Add(model);
                }
            }
            // Sorts with string.CompareTo, which is culture-sensitive rather than ordinal.
            ls.Sort((DetailsHeaderOptionViewModel x, DetailsHeaderOptionViewModel y) => { return x.Name.CompareTo(y.Name); });
            var modelSubCat = ls.Where(x => x.Name == "subcategory").FirstOrDefault();
            var modelCat = ls.Where(x => x.Name == "category").FirstOrDefault();
            if (modelSubCat != null && modelCat != null)
            {
                // Example: the sorted list [category, description, filename, subcategory] becomes
                // [category, subcategory, description, filename]. The index of category is taken
                // before subcategory is removed. That is still right because subcategory sorts
                // after category, so removing it does not shift category.
                int index = ls.IndexOf(modelCat);
                ls.Remove(modelSubCat);
                ls.Insert(index + 1, modelSubCat);
            }
            // A new collection replaces the old one, so the grid's checklist rebinds to it.
            FieldItems = new ObservableCollection<DetailsHeaderOptionViewModel>(ls);
        }

        /// <summary>
        /// Called when the edition changes. Below Ultimate the tooltip text is reset and
        /// IsUserDefinedDisplay is forced off, which writes false into the stored option and
        /// rebuilds the rows; the checklist and rows are then rebuilt for the new edition.
        /// </summary>
        public void UpdateVersion(VersionControl version)
        {
            Version = version;

            if (version < VersionControl.Ultimate)
            {
                ArtImageToolTip = "Art Image";
                IsUserDefinedDisplay = false;
            }
            RefreshFields();
            RefreshItems();
        }
        /// <summary>
        /// async void, so callers get no task to await. It does nothing when no sound is current;
        /// otherwise it stores the markers on the view model and saves the sound's model through
        /// the database provider.
        /// </summary>
        public async void UpdateMarkerName(string markers)
        {
            if (CurSoundViewModel != null)
            {
                CurSoundViewModel.markers = markers;
                await ((App)Avalonia.Application.Current).GetDBProvider().OnUpdateSound(CurSoundViewModel.Model);
            }
        }
        /// <summary>
        /// Clears any pending field edits that haven't been committed yet.
        /// Should be called when selection changes to prevent stale edits from being applied.
        /// </summary>
        public void ClearPendingEdits()
        {
            // Only logs when there is something to drop, so repeated selection changes with an
            // empty queue stay silent.
            if (_PendingFieldEdits.Count > 0)
            {
                elvezo.Helper.Utils.DeepLogWrite($"Clearing {_PendingFieldEdits.Count} pending field edits due to selection change");
                _PendingFieldEdits.Clear();
            }
        }
        #region Commands

        public ICommand? DataGridCellPointerPressedCommand { get; }
        public ICommand? DataGridPointerPressedCommand { get; }
        public ICommand? ArtImagePointerReleasedCommand { get; }
        public ICommand? DataGridCanCellEditingCommand { get; set; }
        public ICommand? DataGridBeginningEditCommand { get; set; }
        public ICommand? DataGridCellEditEndedCommand { get; set; }
        public ICommand? DataGridCellEditEndingCommand { get; set; }
        public ICommand? CellPreparingCellForEditCommand { get; set; }
        public ICommand? SelectAllCommand { get; set; }
        public ICommand? UnSelectAllCommand { get; set; }
        public ICommand? SelectAllEditableOnlyCommand { get; set; }
        public ICommand? ResetToDefaultsCommand { get; set; }
        public ICommand? MirrorResultsListCommand { get; set; }
        /// <summary>
        /// One entry per offered field. RefreshItems matches rows to entries by comparing the
        /// entry's Name with the row's field, and the selection commands below toggle IsVisible on
        /// these entries.
        /// </summary>
        public ObservableCollection<DetailsHeaderOptionViewModel> FieldItems
        {
            get => _FieldItems;
            set => SetProperty(ref _FieldItems, value);
        }
        private ObservableCollection<DetailsHeaderOptionViewModel> _FieldItems = new ObservableCollection<DetailsHeaderOptionViewModel>();
        #endregion

        #region Command Functions
        /// <summary>
        /// Copies column visibility from the results list. Every field is hidden first, then shown
        /// again only when the results list has a column of the same name that is visible, so
        /// fields with no matching column end up hidden.
        /// </summary>
        private void OnMirrorResultsList()
        {
            var cols = ResultsViewModel.Instance.FieldItems;
            foreach (var field in FieldItems)
            {
                // Each visibility change in these commands is bracketed by clearing IsSkipRefresh
                // and setting it back to true, and each batch ends with a single RefreshItems
                // call.
                field.IsSkipRefresh = false;
                field.IsVisible = false;
                field.IsSkipRefresh = true;
                var colmodel = cols.Where(x => x.Name == field.Name).FirstOrDefault();
                if (colmodel != null)
                {
                    field.IsSkipRefresh = false;
                    field.IsVisible = colmodel.IsVisible;
                    field.IsSkipRefresh = true;
                }
            }
            RefreshItems();
        }
        /// <summary>
        /// Marks every field in the checklist visible, then rebuilds the rows once.
        /// </summary>
        private void OnSelectAllFields()
        {
            foreach (var field in FieldItems)
            {
                field.IsSkipRefresh = false;
                field.IsVisible = true;
                field.IsSkipRefresh = true;
            }
            RefreshItems();
        }
        /// <summary>
        /// Hides every field; in user-defined display mode this leaves the grid empty.
        /// </summary>
        private void OnUnSelectAllFields()
        {
            foreach (var field in FieldItems)
            {
                field.IsSkipRefresh = false;
                field.IsVisible = false;
                field.IsSkipRefresh = true;
            }
            RefreshItems();
        }
        /// <summary>
        /// Shows only the fields IsEditableField accepts for the current sound's path, passed with
        /// an empty value, so the track_title rule never applies here. The argument sets one of the
        /// three format flags for the length of the loop, and all three are false again before
        /// RefreshItems. PSE sounds return at once and leave the checklist unchanged.
        /// </summary>
        private void OnSelectAllEditableOnly(string arg)
        {
            if(CurSoundViewModel is PSESoundViewModel) return;
            _IsCheckedFLAC = arg == "FLAC";
            _IsCheckedID3 = arg == "ID3";
            _IsCheckediXML = arg == "iXML";
            foreach (var field in FieldItems)
            {
                field.IsSkipRefresh = false;
                field.IsVisible = false;
                field.IsSkipRefresh = true;
                // With no current sound the path is empty, so neither the MP3 nor the FLAC list
                // applies and only the general editable list decides.
                if (IsEditableField(
                    field.Name, "", CurSoundViewModel != null ? CurSoundViewModel.GetFullPath() : ""))
                {
                    field.IsSkipRefresh = false;
                    field.IsVisible = true;
                    field.IsSkipRefresh = true;
                }
            }
            _IsCheckedFLAC = false;
            _IsCheckedID3 = false;
            _IsCheckediXML = false;
            RefreshItems();
        }
        /// <summary>
        /// Unlike OnSelectAllEditableOnly, this only hides the fields that cannot be edited and
        /// leaves the editable ones as they were.
        /// </summary>
        private void OnUnSelectNonEditable()
        {
            foreach (var field in FieldItems)
            {
                if (!IsEditableField(field.Name, "", CurSoundViewModel != null ? CurSoundViewModel.GetFullPath() : ""))
                {
                    field.IsSkipRefresh = false;
                    field.IsVisible = false;
                    field.IsSkipRefresh = true;
                }
            }
            RefreshItems();
        }
        /// <summary>
        /// Leaves exactly six fields visible: category, description, filename, subcategory, length
        /// and keywords.
        /// </summary>
        private void OnResetToDefaults()
        {
            foreach (var field in FieldItems)
            {
                field.IsSkipRefresh = false;
                field.IsVisible = false;
                field.IsSkipRefresh = true;
                if (field.Name == "category" || field.Name == "description" || field.Name == "filename" ||
                    field.Name == "subcategory" || field.Name == "length" || field.Name == "keywords")
                {
                    field.IsSkipRefresh = false;
                    field.IsVisible = true;
                    field.IsSkipRefresh = true;
                }
            }
            RefreshItems();
        }

        /// <summary>
        /// Checks if a field can be edited based on the field name, value type, and the current version.
        /// </summary>
        public bool IsEditableField(string field, object value, string fullPath)
        {
            // Starts out permissive; each rule that fails clears bret, and only the final filename
            // override sets it back.
            bool bret = true;
            if (MainWindowViewModel.Instance.Version >= VersionControl.Ultimate)
            {
                // At Ultimate or higher the field must first be on the general editable list.
                if (!GeneralDataService.EditableFields.Contains(field))
                    bret = false;

                // MP3 and FLAC files must also have the field on that format's own list; any other
                // format only needs the general list.
                if (elvezo.Helper.Utils.isMP3File(fullPath))
                {
                    if (!GeneralDataService.Mp3EditableFields.Contains(field))
                        bret = false;
                }
                else if (elvezo.Helper.Utils.isFlacFile(fullPath))
                {
                    if (!GeneralDataService.FlacEditableFields.Contains(field))
                        bret = false;
                }
                // A track title holding both "TRK" and "=" is refused: a value like "TRK=3" cannot
                // be edited, while "Rain 01" can.
                if (field == "track_title" && value != null)
                {
                    string s = value as string;
                    if (s != null && s.Contains("TRK") && s.Contains("="))
                    {
                        bret = false;
                    }
                }
            }
            else if (MainWindowViewModel.Instance.Version < VersionControl.Ultimate) 
            {
                // Below Ultimate, description is the only editable field apart from filename.
                if (field != "description") bret = false;
            }
            // filename is editable at every edition and for every format, overriding all of the
            // rules above.
            if (field == "filename") bret = true;
            return bret;
        }
        /// <summary>
        /// Event handler that is fired just before a cell goes into an editing
        /// state. This gives the panel a chance to prevent specific cells from
        /// being editable.
        /// </summary>
        private void OnDataGridCanCellEditing(BHDataGridBeginningEditEventArgs args)
        {
            // The Free edition cannot edit at all: it shows the edition notice and cancels before
            // any other check.
            if (MainWindowViewModel.Instance.Version == VersionControl.Free)
            {
                MainWindowViewModel.Instance.IsFreeEditionMessage("'Metadata Editing'");
                args.Cancel = true;
            }
            else
            {
                // Permission check for metadata editing
                if (!UserSessionManager.Instance.CanPerformOperation(OperationType.MetadataCellEdit))
                {
                    // Permission is checked per session; a refusal explains why and cancels
                    // without asking CanEditCell.
                    string message = UserSessionManager.Instance.GetPermissionDeniedMessage(OperationType.MetadataCellEdit);
                    Utils.ShowInfoMessage(LogEventType.eWarning, "Permission Denied:", message);
                    args.Cancel = true;
                    return;
                }

                var canSave = false;

                // An edit started by the Tab key sets canSave, which is passed on to
                // MainWindowViewModel.CanEditCell.
                if (args.EditingEventArgs is KeyEventArgs keyArgs)
                {
                    if (keyArgs.Key == Key.Tab)
                    {
                        canSave = true;
                    }
                }
                var row = args.Row.DataContext as Models.Tools.DetailPanelModel;
                // Editing needs both a row model and a current sound; without either the edit is
                // cancelled.
                if (row == null || CurSoundViewModel == null)
                {
                    args.Cancel = true;
                    return;
                }
                // The edit is cancelled exactly when CanEditCell returns false.
                args.Cancel = !MainWindowViewModel.Instance.CanEditCell(row.field, row.value, CurSoundViewModel, canSave);
            }
        }
        /// <summary>
        /// Snapshot of the row taken when editing begins. It is used to restore the value on Escape
        /// and as the "before" value for change checks. It is not cleared when an edit ends; the
        /// next edit replaces it.
        /// </summary>
        Models.Tools.DetailPanelModel? _PrevDetailsPanelModel;

        /// <summary>
        /// Runs once editing is allowed: it pauses playback, snapshots the row, strips the
        /// extension from a file name for editing and moves keyboard handling over to the text box.
        /// </summary>
        private void OnDataGridBeginningEdit(BHDataGridBeginningEditEventArgs args)
        {
            SoundPlayer.Instance.Pause();
            var row = args.Row.DataContext as Models.Tools.DetailPanelModel;
            if (row == null)
            {
                args.Cancel = true;
                return;
            }
            // The snapshot is taken before the extension is stripped, so it holds the full file
            // name and Escape restores that.
            _PrevDetailsPanelModel = new Models.Tools.DetailPanelModel(row);
            if (row.field == "filename")
            {
                // Example: "rain.wav" is shown as "rain" while editing; OnDataGridCellEditEnded
                // appends the extension again.
                row.value = Path.GetFileNameWithoutExtension(row.value.ToString());
            }
            Utils.HasFocus = true;
            // Paired with the HasFocus reset and SetGestureForTextBox in OnDataGridCellEditEnded,
            // which hand the key gestures back when editing stops.
            MainWindowViewModel.Instance.KeyBindingService.ResetGestureForTextBox();

            // Mark that user is editing so DB-only indicator can show
            IsEditingCell = true;
        }

        /// <summary>
        /// Handles every way an edit can end. Escape restores the row and drops the queue. Leaving
        /// a cell without Enter queues the change and writes that one field to the current sound.
        /// Enter adds the current cell to the queue and applies the whole queue to every selected
        /// sound in the background.
        /// </summary>
        private void OnDataGridCellEditEnded(BHDataGridCellEditEndedEventArgs args)
        {
            // Focus and key gestures are returned before the row is inspected, so they are
            // restored even when the row model is missing.
            Utils.HasFocus = false;
            MainWindowViewModel.Instance.KeyBindingService.SetGestureForTextBox();

            // Mark that user is no longer editing
            IsEditingCell = false;

            var model = args.Row.DataContext as Models.Tools.DetailPanelModel;
            if (model == null)
                return;

            // Handle Escape key - cancel all pending changes
            if (args.EditAction == BHDataGridEditAction.Cancel)
            {
                // Reset to original values
                if(_PrevDetailsPanelModel != null)
                {
                    // Escape puts back the value captured at begin-edit, for a filename including
                    // its extension.
                    model.value = _PrevDetailsPanelModel.value;
                }
                // Escape discards every queued edit, not only the one for this cell.
                _PendingFieldEdits.Clear();
                return;
            }

            // Only filename edits need an extension. It comes from the current path, or from the
            // sound's type when the path has none; for "rain.wav" it is ".wav".
            string? extension = null;
            if (model.field == "filename" && CurSoundViewModel != null)
            {
                extension = Path.GetExtension(CurSoundViewModel.GetFullPath());
                if (extension == "") extension = elvezo.Helper.Utils.GetExtensionFromType(CurSoundViewModel.type);
            }

            // IMPORTANT: We need to handle two cases:
            // 1. Editing a single cell (not Enter key) - queue it and apply this field right away
            // 2. Enter key pressed - queue current edit AND apply ALL queued edits

            if (!args.IsEnter)
            {
                // Single cell edit - queue it
                if (_PrevDetailsPanelModel != null)
                {
                    // Values are compared as strings, with null counted as "", so a null replaced
                    // by an empty text is not treated as a change.
                    var prevValue = _PrevDetailsPanelModel.value?.ToString() ?? "";
                    var newValue = model.value?.ToString() ?? "";
                    if (prevValue != newValue)
                    {
                        // The entry stays queued after the immediate write below, so a later Enter
                        // applies it again to the whole selection.
                        _PendingFieldEdits[model.field] = model.value;
                        elvezo.Helper.Utils.DeepLogWrite($"Queued edit for field '{model.field}' with value '{model.value}'. Total queued: {_PendingFieldEdits.Count}");
                    }
                }

                // Appends the extension to the row's value so the grid shows the full name again;
                // the queued value keeps the stem, and EditMetadata adds the extension itself.
                if (extension != null)
                    model.value = model.value?.ToString() + extension;

                // Apply this single field immediately
                var prevModel = _PrevDetailsPanelModel;
                // The snapshot is copied to a local before scheduling, because the next begin-edit
                // replaces the field. This write passes true for isCheckChanging, so the database
                // is updated.
                if (CurSoundViewModel != null && prevModel != null)
                    Scheduler.Schedule(RxApp.TaskpoolScheduler, () =>
                    EditMetadata(CurSoundViewModel, prevModel, model, true));
                return;
            }

            // ENTER KEY PRESSED - Queue current edit and apply ALL queued edits
            // This enables multi-cell editing with a single Enter keypress
            if (_PrevDetailsPanelModel != null)
            {
                var prevCurrentValue = _PrevDetailsPanelModel.value?.ToString() ?? "";
                var newCurrentValue = model.value?.ToString() ?? "";
                // With several sounds selected the current cell is queued even when unchanged, so
                // its value is still written to every selected sound.
                if (ResultsViewModel.Instance.SelectedSounds.Count > 1 || prevCurrentValue != newCurrentValue)
                {
                    _PendingFieldEdits[model.field] = model.value;
                    elvezo.Helper.Utils.DeepLogWrite($"Added current field '{model.field}' to queue. Total queued: {_PendingFieldEdits.Count}");
                }
            }

            // Enter with nothing queued only restores the extension on the row and writes nothing.
            if (_PendingFieldEdits.Count == 0)
            {
                if (extension != null)
                    model.value = model.value?.ToString() + extension;
                return;
            }

            elvezo.Helper.Utils.DeepLogWrite($"Applying {_PendingFieldEdits.Count} queued field edits to {ResultsViewModel.Instance.SelectedSounds.Count} selected records");

            // Show progress dialog for multiple file updates
            if (ResultsViewModel.Instance.SelectedSounds.Count > 1)
            {
                // Multi-selection updates show a determinate progress dialog whose Cancel stays
                // disabled for the whole run.
                MainWindowViewModel.Instance.IsVisibleCancelButton = true;
                MainWindowViewModel.Instance.IsVisibleProgressBar = true;
                MainWindowViewModel.Instance.ProgressDialogIsEnableCancel = false;  // Disable Cancel during the Updating of metadata...
                MainWindowViewModel.Instance.ProgressDialogValue = 0;               // ProgressBar = 0 ( Default )
                MainWindowViewModel.Instance.ProgressDialogIsIndeterminate = false;
                MainWindowViewModel.Instance.ShowProgressDialog(
                    "Editing Metadata:",
                    "Please wait...", "");
            }

            // Create a copy of the edits to apply in background
            var editsToApply = new Dictionary<string, object>(_PendingFieldEdits);

            // The queue was copied just above, so it can be cleared below while this background
            // pass reads its own copy.
            Scheduler.Schedule(RxApp.TaskpoolScheduler, () =>
            {
                int count = 0;
                var dbProvider = ((App)Avalonia.Application.Current).GetDBProvider();
                
                //group the database commands into one transaction:
                if(ResultsViewModel.Instance.SelectedSounds.Count > 1)
                {
                    // With several sounds selected, all database writes of this pass run inside
                    // one transaction that is committed after the loop.
                    dbProvider.BeginTransaction();
                }

                foreach (var soundViewModel in ResultsViewModel.Instance.SelectedSounds)
                {
                    count++;
                    // Copies the counter for each iteration so every scheduled UI update shows its
                    // own position rather than the final count.
                    var current = count;
                    Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                    {
                        var sFullPath = soundViewModel.GetFullPath();
                        var folder = Path.GetDirectoryName(sFullPath);                        
                        MainWindowViewModel.Instance.ProgressDialogSubTitle = "Processing:  " + elvezo.Helper.Utils.TruncateMiddle(Path.GetFileName(sFullPath), 40);
                        // Example: the third of 12 selected sounds sets the bar to 3 / 12 * 100 =
                        // 25.
                        MainWindowViewModel.Instance.ProgressDialogValue = (double)current / ResultsViewModel.Instance.SelectedSounds.Count * 100;
                    });

                    // Apply ALL queued edits to each file
                    foreach (var kvp in editsToApply)
                    {
                        var modelCopy = new Models.Tools.DetailPanelModel
                        {
                            field = kvp.Key,
                            value = kvp.Value
                        };

                        // Create a mock previous model for comparison
                        var prevValue = soundViewModel.GetValue(kvp.Key);
                        // The "before" value is read from each target sound itself, not from the
                        // edited row, so each file is compared with its own current value.
                        var prevModelCopy = new Models.Tools.DetailPanelModel
                        {
                            field = kvp.Key,
                            value = prevValue
                        };

                        // isCheckChanging is true only for a single selection; with several sounds
                        // EditMetadata skips its own OnUpdateSound call.
                        EditMetadata(soundViewModel, prevModelCopy, modelCopy, ResultsViewModel.Instance.SelectedSounds.Count == 1);
                    }
                }
                
                if(ResultsViewModel.Instance.SelectedSounds.Count > 1)
                {
                    dbProvider.CommitTransaction();
                }

                // Close the progress dialog when done
                Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                {
                    // Hides the progress dialog after every pass, including single-selection
                    // passes that never showed one.
                    MainWindowViewModel.Instance.HideProgressDialog();
                });
            });

            // Clear the pending edits after applying
            _PendingFieldEdits.Clear();

            // Apply extension if needed
            if (extension != null)
                model.value = model.value?.ToString() + extension;
        }

        /// <summary>
        /// Applies one field change to one sound: it completes file names, skips unchanged values
        /// for a single selection, sets the value, renames the file for filename edits, then saves
        /// to the database, feeds the auto-complete cache and writes the metadata into the file. It
        /// is async void, so exceptions after the first await are not returned to the caller.
        /// </summary>
        private async void EditMetadata(SoundViewModel soundViewModel, Models.Tools.DetailPanelModel prevModel, Models.Tools.DetailPanelModel model, bool isCheckChanging = true)
        {
            var filepath = soundViewModel.GetFullPath();

            // Handle filename extension
            if (model.field == "filename")
            {
                // Example: with ".wav" as the extension, "rain2" becomes "rain2.wav", while
                // "rain2.WAV" is kept because the suffix test ignores case.
                var extension = Path.GetExtension(filepath);
                if (extension == "") extension = elvezo.Helper.Utils.GetExtensionFromType(soundViewModel.type);
                var fileExt = model.value?.ToString() ?? "";
                if (!fileExt.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
                {
                    model.value = fileExt + extension;
                }
            }

            // Skip if this specific field's value hasn't changed
            // (Prevents clobbering of intentionally updated fields like group/category/subcategory)
            if (prevModel == null)
            {
                // Without a "before" snapshot nothing is written.
                return;
            }
            
            var currentFieldValue = soundViewModel.GetValue(model.field);
            var currentValueStr = currentFieldValue != null ? currentFieldValue.ToString() : "";
            var modelValueStr = model.value != null ? model.value.ToString() : "";

            // Only a single selection skips a value that already matches; with several sounds
            // selected each one is written even if it already holds the value.
            if (ResultsViewModel.Instance.SelectedSounds.Count == 1 && currentValueStr == modelValueStr)
            {
                return;
            }

            // isChanged comes back from the view model and decides below whether anything is
            // saved.
            var isChanged = soundViewModel.SetValueWithModelChanging(model.field, model.value);

            // Set when the rename throws, so the sound is then neither saved to the database nor
            // written to the file.
            bool isRenameFileFailedMessage = false;
            // Handle filename field - update Filepath and Model.sFullPath accordingly
            if (model.field == "filename")
            {
                try
                {
                    // filepath was read before the value changed, so it is the old location while
                    // GetFullPath now gives the renamed one. A path that does not exist on disk
                    // changes only in the model.
                    if (File.Exists(filepath))
                    {
                        // After a successful move, the visible path row is refreshed on the UI
                        // thread.
                        File.Move(filepath, soundViewModel.GetFullPath());
                        Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                        {
                            RefreshPathField(soundViewModel);
                        });
                    }
                }
                catch (Exception ex)
                {
                    // A failed rename restores the previous field and value on the model and on
                    // the sound, then reports the exception text on the UI thread.
                    isRenameFileFailedMessage = true;
                    model.field = prevModel.field;
                    model.value = prevModel.value;
                    Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                    {
                        soundViewModel.SetValueWithModelChanging(model.field, model.value);
                        Utils.ShowMessage(LogEventType.eError, "File Renaming Error", ex.Message);
                    });
                }
            }
                        
            // Database and file writes happen only when the rename did not fail and the view model
            // reported a change.
            if (!isRenameFileFailedMessage && isChanged)
            {
                // Save to database
                var dbProvider = ((App)Avalonia.Application.Current).GetDBProvider();
                // In database-only mode the sound is flagged as edited, so its file can be brought
                // back in sync later.
                if (elvezoOptions.Instance.MetadataUCSOption.IsEditDatabaseOnly)
                {
                    // Database-only edit enabled: mark file as edited
                    soundViewModel.is_edited = 1;
                }
                // Only then is the sound saved here; for multi-selection passes the pass's own
                // transaction surrounds these calls.
                if (isCheckChanging)
                {
                    elvezo.Helper.Utils.DeepLogWrite($"Edit Metadata: {Environment.NewLine} Only Database {elvezoOptions.Instance.MetadataUCSOption.IsEditDatabaseOnly}" + Environment.NewLine +
                                       $"Editing field: {model.field} with value: {model.value} for sound ID: {soundViewModel.id}");
                    // OnUpdateSound is awaited before the cache update and file write that follow.
                    await dbProvider.OnUpdateSound(soundViewModel.Model);
                }

                // Update autocomplete cache
                var cacheField = model.field;
                // Field and value are copied to locals before the UI-thread hop, so the scheduled
                // update reads these copies.
                var cacheValue = (string)model.value;
                Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                {
                    // Adds the value only to a field that already has a cached list, and only when
                    // it is not there yet; fields never cached stay uncached.
                    if (MainWindowViewModel.Instance.AutoCompleteFieldValuesPair.ContainsKey(cacheField) &&
                       !MainWindowViewModel.Instance.AutoCompleteFieldValuesPair[cacheField].Contains(cacheValue))
                        MainWindowViewModel.Instance.AutoCompleteFieldValuesPair[cacheField].Add(cacheValue);
                });

                try
                {
                    // Write metadata to file (unless DB-only edit mode is enabled)
                    if (!elvezoOptions.Instance.MetadataUCSOption.IsEditDatabaseOnly)
                    {
                        // Skipped in database-only mode, which is what leaves the file and the
                        // database out of step.
                        MainWindowViewModel.Instance.ApplyMetadata(soundViewModel.GetFullPath(), soundViewModel.id.ToString(), model.field, (string)model.value);
                    }
                }
                catch (Exception ex)
                {
                    // A failed file write is only logged; the database change made above stays.
                    elvezo.Helper.Utils.LogWrite(LogEventType.eError, ex.Message);
                }
            }
        }

        /// <summary>
        /// Refreshes the 'path' field in DetailsPanel after a filename rename
        /// </summary>
        /// <param name="svm">The SoundViewModel that was renamed</param>
        private void RefreshPathField(SoundViewModel svm)
        {
            // Updates only the first row named "path"; when that field is not shown, nothing
            // changes.
            foreach (var item in DetailsItem)
            {
                if (item.field == "path")
                {
                    item.value = svm.path;
                    break;
                }
            }
        }
        private void OnDataGridCellEditEnding(BHDataGridCellEditEndingEventArgs args)
        {
        }
        /// <summary>
        /// Sets up the editor control before it appears. A TextBox gets its text selected and
        /// focus; an auto-complete box is switched on or off and filled with known values. It is
        /// async void because it may query the database.
        /// </summary>
        private async void OnCellPreparingCellForEdit(BHDataGridPreparingCellForEditEventArgs args)
        {
            var model = args.Row.DataContext as Models.Tools.DetailPanelModel;
            if (model == null)
                return;

            if (args.EditingElement is TextBox tb)
            {
                // Selecting everything lets a typed value replace the old one at once.
                tb.SelectAll();
                tb.Focus();
                tb.TextChanged += (ss, ee) => { };
            }
            else if (args.EditingElement is elvezo.Theme.UI.Controls.AutoCompleteBox auto)
            {
                // Auto-complete needs the option on and never applies to filename, which always
                // gets a plain editor.
                if (IsAutoCompleteEditing && model.field != "filename")
                {
                    auto.IsAutoComplete = true;
                    auto.IsSelectAllAfterCreated = true;
                    // Values for a field are read from the database once and cached in the main
                    // window's shared map for later edits.
                    if (!MainWindowViewModel.Instance.AutoCompleteFieldValuesPair.ContainsKey(model.field))
                    {
                        var dbProvider = ((App)Avalonia.Application.Current).GetDBProvider();
                        if (dbProvider != null)
                        {
                            var fields = await dbProvider.OnGetFieldValues(model.field);
                            // A null result is not cached, so the next edit of that field asks the
                            // database again.
                            if (fields != null)
                                MainWindowViewModel.Instance.AutoCompleteFieldValuesPair.Add(model.field, fields);
                        }
                    }
                    // The editor gets a copy of the cached list.
                    if (MainWindowViewModel.Instance.AutoCompleteFieldValuesPair.TryGetValue(model.field, out var values))
                        auto.ItemsSource = values.ToList();
                }
                else
                {
                    // Clears any list left from an earlier edit so the plain editor offers no
                    // suggestions.
                    auto.IsAutoComplete = false;
                    auto.IsSelectAllAfterCreated = true;
                    auto.ItemsSource = null;
                }
            }
        }
        private void OnDataGrid_PointerPressed(PointerPressedEventArgs e)
        {

        }
        /// <summary>
        /// A right click attaches a fresh context menu to the pressed cell as its ContextFlyout,
        /// built from that row's current value. A left click on the groups row opens the group menu
        /// straight away at the pointer.
        /// </summary>
        private void OnDataGridCell_PointerPressed(BHDataGridCellPointerPressedEventArgs e)
        {
            var point = e.PointerPressedEventArgs.GetCurrentPoint((Visual)e.PointerPressedEventArgs.Source);
            if (point.Properties.IsRightButtonPressed)
            {
                if (e.Cell != null)
                    if (e.Row != null)
                    {
                        // A direct cast, so a row whose DataContext is not a DetailPanelModel
                        // throws here rather than being skipped.
                        var model = (Models.Tools.DetailPanelModel)e.Row.DataContext;
                        if (model != null)
                        {
                            e.Cell.ContextFlyout = CreateCellContextMenu(model.field, model.value?.ToString() ?? "");
                        }
                    }
            }
            else if (point.Properties.IsLeftButtonPressed)
            {
                if (e.Cell != null)
                    if (e.Row != null)
                    {
                        var model = (Models.Tools.DetailPanelModel)e.Row.DataContext;
                        if (model != null)
                        {
                            // Only the groups row reacts to a left click; other rows are left to
                            // normal selection and editing.
                            if (model.field == "groups")
                            {
                                var flyout = CreateCellContextMenu(model.field, model.value?.ToString() ?? "");
                                if (flyout != null)
                                {
                                    flyout.ShowMode = FlyoutShowMode.Standard;
                                    flyout.Placement = PlacementMode.Pointer;
                                    flyout.ShowAt(e.Cell);
                                }
                            }
                        }
                    }
            }
        }
        /// <summary>
        /// Format flags that are set only while OnSelectAllEditableOnly runs; at all other times
        /// they are false.
        /// </summary>
        bool _IsCheckediXML = false;
        bool _IsCheckedFLAC = false;
        bool _IsCheckedID3 = false;
        /// <summary>
        /// Clicking the art removes it. For web sounds it may instead open a linked site. For local
        /// files it stops playback, asks for confirmation, then removes the embedded cover
        /// according to artImageFlag, from one file or from every clip of a split sound, and
        /// reloads whatever art remains.
        /// </summary>
        private async void OnArtImagePointerReleasedCommand(PointerReleasedEventArgs e)
        {
            if (ArtImage == null) return;

            string filePath = string.Empty;
            var row = MainWindowViewModel.Instance.SelectedSound;
            if (row != null)
            {
                // With is_split set to -2 and clips present, the first clip's path stands for the
                // sound.
                if (row.is_split == -2 && row.SplitSounds != null && row.SplitSounds.Count > 0)
                {
                    // Regions view with actual split sounds available - use first split sound
                    filePath = row.SplitSounds[0].sFullPath;
                }
                else
                {
                    // Normal mode - use parent's file path
                    filePath = row.sFullPath;
                }
            }

            if (string.IsNullOrEmpty(filePath))
                return;
            // Web paths never touch files: when the path's SKU contains "-", ends in "-000" and
            // the free content packs are loaded, a click opens that pack's website link, and
            // nothing else happens.
            if (filePath.StartsWith("http"))
            {
                var sku = elvezo.Helper.Utils.GetSKUFromUrl(filePath);
                if (sku.Contains("-") && sku.EndsWith("-000") && NodeTreeViewModel.Instance.FreeCPs != null)
                {
                    var cp = NodeTreeViewModel.Instance.FreeCPs.Where(x => x.sku == sku).FirstOrDefault();
                    if (cp != null && cp.website_link != null && cp.website_link.Length > 0)
                        elvezo.Helper.Utils.OpenUrl(cp.website_link);
                }
                return;
            }
            if (!File.Exists(filePath)) return;
            // Only a left-button release on the Image control goes ahead; other buttons do
            // nothing.
            var img = e.Source as Image;
            if (img != null)
            {
                var point = e.GetCurrentPoint(img);
                if (point.Properties.PointerUpdateKind == PointerUpdateKind.LeftButtonReleased)
                {
                    // Stop playback and release BASS stream before modifying file
                    SoundPlayer.Instance.Stop();
                    // Playback is stopped and the BASS stream released before the question is
                    // asked, so the file is not held open while it is rewritten; playback stays
                    // stopped even if the user declines.
                    SoundPlayer.Instance.KillBASS();
                    Bass.BASS_ChannelStop(SoundPlayer.Instance.Streams[0]);
                    Bass.BASS_StreamFree(SoundPlayer.Instance.Streams[0]);

                    if (await Utils.ShowQuestion("Remove Embedded Image?", "The set image will be wiped from the ID3 chunk where it's currently stored.") != ContentDialogResult.Primary) return;
                    try
                    {
                        // artImageFlag comes from the last ReadImageFromFile. Only 1, an embedded
                        // cover, can be removed here; -1 does nothing.
                        if (artImageFlag < 0) return;
                        // 0 means the art came from an image file next to the sound, so the user
                        // is told to change that file instead.
                        if (artImageFlag == 0)
                        {
                            Utils.ShowInfoMessage(
                                LogEventType.eWarning, "Remove Art Image:",
                                "Please change the image file in the same directory that has the same name as this [filename].\n" + row.sFullPath);
                            return;
                        }
                        else if (artImageFlag > 1)
                        {
                            // 2 or more means an SKU or cloud image, which cannot be changed or
                            // removed.
                            Utils.ShowInfoMessage(
                                LogEventType.eError, "Remove Art Image:",
                                "It's not possible to change or remove the image of a CloudBased file.\n" + row.sFullPath);
                            return;
                        }

                        // Check if this is a split sound (clip) in LocalClips mode
                        if (row.is_split == -2 && row.SplitSounds != null && row.SplitSounds.Count > 0)
                        {
                            // Split sound clip - remove image from all split sound files
                            bool anyRemoved = false;
                            // Counts as removed when at least one clip lost its cover, even if
                            // others failed.
                            foreach (var split in row.SplitSounds)
                            {
                                if (Utils.ID3RemoveCoverImage(split.sFullPath))
                                {
                                    anyRemoved = true;
                                }
                            }
                            if (anyRemoved)
                            {
                                Utils.SetMark("Image Removed!", true);
                                DetailsViewModel.Instance.ArtImage = null;
                            }
                        }
                        else
                        {
                            // Normal single-file removal
                            if (Utils.ID3RemoveCoverImage(filePath))
                            {
                                Utils.SetMark("Image Removed!", true);
                                DetailsViewModel.Instance.ArtImage = null;
                            }
                        }
                        // Reloads the art afterwards, so an image file next to the sound, or a
                        // cover still left in a clip, shows again. The callback runs on the task
                        // pool and hops to the UI thread.
                        if (row != null)
                            ReadImageFromFile(row, (bitmap) =>
                            {
                                Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                                {
                                    if (bitmap != null)
                                        DetailsViewModel.Instance.ArtImage = bitmap;
                                });
                            });

                    }
                    catch (Exception ex)
                    {
                        Utils.ShowMessage(LogEventType.eError, "Remove Art Image:", ex.Message);
                    }
                }
            }
        }
        /// <summary>
        /// Where the current art came from, set by ReadImageFromFile: -1 none found or not yet
        /// read, 0 an image file next to the sound, 1 a cover embedded in the file, 2 an SKU image
        /// for a web path.
        /// </summary>
        public int artImageFlag = -1;
        /// <summary>
        /// Builds the cell menu. The groups row gets the results list's group menu. Every other
        /// field gets Copy and Search, plus Create Group at Ultimate with permission and Create
        /// Search Block above Free. Menu texts truncate the value in the middle, while tooltips
        /// show it in full.
        /// </summary>
        private FAMenuFlyout? CreateCellContextMenu(string field, string value)
        {
            if (field == "groups")
            {
                // Returns the results list's own group menu, so groups cells offer the same
                // actions there.
                return ResultsViewModel.Instance.CreateGroupCellContextMenu();
            }

            else
            {
                if (field == "length")
                {
                    // For length, the copied and searched value is the model's raw length rather
                    // than the formatted text in the row.
                    value = CurSoundViewModel.Model.length.ToString();
                }


                FAMenuFlyout menu = new FAMenuFlyout();
                menu.Placement = PlacementMode.Pointer;
                menu.ShowMode = FlyoutShowMode.Standard;

                List<MenuFlyoutItemBase> items = new List<MenuFlyoutItemBase>();
                var mi = new MenuFlyoutItem
                {
                    Text = string.Format("Copy Value: '{0}'", elvezo.Helper.Utils.TruncateMiddle(value, 50)),
                    IconSource = new ImageIconSource { Source = GetIconSource("avares://elvezo/Assets/BHCopy.svg") }
                };
                // The tooltip shows the full value, because the menu text is truncated to 50
                // characters.
                ToolTip.SetTip(mi, string.Format("Copy Value: '{0}'", value));
                mi.Click += delegate (object s, global::Avalonia.Interactivity.RoutedEventArgs e)
                {
                    elvezo.Services.Clipboard.Copy(value);

                };
                items.Add(mi);
                items.Add(new MenuFlyoutSeparator());
                // Needs both Ultimate and the session permission to create groups;
                // CreateGroupFromFieldValue checks the permission again when clicked.
                if (Version >= VersionControl.Ultimate && UserSessionManager.Instance.CanPerformOperation(OperationType.CreateGroupFromSearchSelection))
                {
                    mi = new MenuFlyoutItem
                    {
                        Text = string.Format("Create 'Group' from '{0}'", elvezo.Helper.Utils.TruncateMiddle(value, 50)),
                        IconSource = new ImageIconSource { Source = GetIconSource("avares://elvezo/Assets/NodeTree/BHGroups.svg") }
                    };
                    ToolTip.SetTip(mi, string.Format("Create 'Group' from '{0}'", value));
                    mi.Click += async delegate (object s, global::Avalonia.Interactivity.RoutedEventArgs e)
                    {
                        // Create a new Group with all records that have this field value
                        await CreateGroupFromFieldValue(field, value);
                    };
                    items.Add(mi);
                }
                // Any edition above Free can add a search block.
                if (Version > VersionControl.Free)
                {
                    mi = new MenuFlyoutItem
                    {
                        Text = string.Format("Create Search Block for [{0}]: '{1}'", field, elvezo.Helper.Utils.TruncateMiddle(value, 40)),
                        IconSource = new ImageIconSource { Source = GetIconSource("avares://elvezo/Assets/NodeTree/BHBlocks.svg") }
                    };
                    ToolTip.SetTip(mi, string.Format("Create Search Block for [{0}]: '{1}'", field, value));
                    mi.Click += delegate (object s, global::Avalonia.Interactivity.RoutedEventArgs e)
                    {
                        SearchBarViewModel.Instance.NewSearchBlock(field, value);
                    };
                    items.Add(mi);
                }
                mi = new MenuFlyoutItem
                {
                    Text = string.Format("Search [{0}] for '{1}'", field, elvezo.Helper.Utils.TruncateMiddle(value, 40)),
                    IconSource = new ImageIconSource { Source = GetIconSource("avares://elvezo/Assets/BHSearchGlassRight.svg") }
                };
                ToolTip.SetTip(mi, string.Format("Search [{0}] for '{1}'", field, value));
                mi.Click += delegate (object s, global::Avalonia.Interactivity.RoutedEventArgs e)
                {
                    // Replaces every existing search block with this one, then runs the search at
                    // once.
                    SearchBarViewModel.Instance.RemoveAllSearchBlock();
                    SearchBarViewModel.Instance.NewSearchBlock(field, value);
                    ResultsViewModel.Instance.DoSearch();
                };
                items.Add(mi);
                items.Add(new MenuFlyoutSeparator());

                menu.ItemsSource = items;
                return menu;
            }
        }
        /// <summary>
        /// Entry point for a new selection: it keeps the full row list and builds the visible rows
        /// from it.
        /// </summary>
        internal void SetData(List<elvezo.Models.Tools.DetailPanelModel> items)
        {
            _OriginalItems = items;
            RefreshItems();
        }
        /// <summary>
        /// Rebuilds DetailsItem from the rows SetData received. In user-defined mode a row is shown
        /// when its checklist entry is visible. Otherwise only non-empty text, numbers and groups
        /// are shown. In both modes subcategory is placed right after category.
        /// </summary>
        public void RefreshItems()
        {
            if (_OriginalItems == null) return;
            bool bHasSubCategory = false;
            // Clearing first means a refresh never duplicates rows, even when called many times in
            // a row.
            DetailsItem.Clear();
            foreach (var item in _OriginalItems)
            {
                // Once subcategory has been placed after category, its own place in the list is
                // skipped so it appears only once.
                if (item.field == "subcategory" && bHasSubCategory) continue;

                if (item.field == "folder" || item.field == "path")
                {
                    // Folder and path values are passed through the main window's path
                    // substitution; the result is written back into the stored row, so each
                    // refresh substitutes it again.
                    item.value =
                        MainWindowViewModel.Instance.substPath(item.value.ToString());
                }
                if (IsUserDefinedDisplay)
                {
                    // Rows with no checklist entry of the same name are never shown in this mode.
                    var model = FieldItems.Where(x => x.Name == item.field).FirstOrDefault();
                    if (model != null && model.IsVisible)
                    {
                        // An originator or coding_history value that matches one fixed marker
                        // string, ignoring case, is blanked here but the row is still shown; the
                        // default mode below drops such rows instead.
                        if (item.field == "originator"
                            && item.value != null && item.value.ToString().ToLower() == "soundminer") item.value = "";
                        if (item.field == "coding_history"
                            && item.value != null && item.value.ToString().ToLower() == "soundminer") item.value = "";


                        DetailsItem.Add(item);
                        // Places subcategory directly after category when its checklist entry is
                        // visible, whether or not it has a value.
                        if (item.field == "category")
                        {
                            var subCatItem = _OriginalItems.Where(x => x.field == "subcategory").FirstOrDefault();
                            var subModel = FieldItems.Where(x => x.Name == "subcategory").FirstOrDefault();
                            
                            // Show subcategory right after category when it is visible
                            if (subCatItem != null && subModel != null && subModel.IsVisible)
                            {
                                DetailsItem.Add(subCatItem);
                                bHasSubCategory = true;
                            }
                        }
                    }
                }
                else
                {
                    // In the default mode these two fields are left out entirely when they hold
                    // the fixed marker string.
                    if (item.field == "originator"
                        && item.value != null && item.value.ToString().ToLower() == "soundminer") continue;
                    if (item.field == "coding_history"
                        && item.value != null && item.value.ToString().ToLower() == "soundminer") continue;

                    // groups is always shown in the default mode, even when empty, so the group
                    // menu can be opened from it.
                    if (item.field == "groups")
                    {
                        DetailsItem.Add(item);
                    }
                    else
                    {
                        // Text values are shown only when non-empty; a null value, an empty string
                        // and other reference types are skipped here.
                        if (item.value != null)
                        {
                            var str = item.value as string;
                            if (str != null && str.Length > 0)
                            {
                                // A timecode of exactly "00:00:00" counts as empty and is hidden.
                                if (item.field == "timecode" && str == "00:00:00") continue;
                                DetailsItem.Add(item);
                                // Subcategory follows category only when it holds non-empty text;
                                // otherwise it is left for its own turn in the loop, where being
                                // empty hides it too.
                                if (item.field == "category")
                                {
                                    var subItem = _OriginalItems.Where(x => x.field == "subcategory").FirstOrDefault();
                                    if (subItem == null) continue;
                                    var subCat = subItem.value as string;
                                    if (subCat == null || subCat.Length <= 0) continue;
                                    DetailsItem.Add(subItem);
                                    bHasSubCategory = true;
                                }
                            }
                        }
                        if (item.value != null)
                        {
                            // Numbers are always shown, including 0, for the four listed types;
                            // other value types, such as dates or booleans, are not shown in this
                            // mode.
                            if (item.value is System.Int64 || item.value is System.Int32 || item.value is System.Double || item.value is System.Single)
                            {
                                DetailsItem.Add(item);
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Looks up the local image for an SKU; returns null when no file is at that path, so
        /// callers fall through to "no image".
        /// </summary>
        public Bitmap? ReadImageForCPM(string sku)
        {
            var image_path = elvezo.Helper.Utils.GetImagePathFromSKU(sku);
            if (!File.Exists(image_path)) return null;
            return new Bitmap(image_path);
        }
        /// <summary>
        /// Embeds an image as the cover of one sound. It refuses when an image file sits next to
        /// the sound or the sound is an SKU or web file, writes the cover through ID3, refreshes
        /// the iXML tail when that option is on and the file is not FLAC, and reloads the art. It
        /// returns true only when the cover was written.
        /// </summary>
        public bool WritePictureInFile(string imagePath, SoundViewModel row)
        {
            var filePath = row.sFullPath;
            // A local, so the artImageFlag field read by the click handler is not changed here.
            int artImageFlag = -1;
            if (!File.Exists(filePath) || !File.Exists(imagePath)) return false;
            try
            {
                SoundPlayer.Instance.Stop();
                var file = row.sFullPath;
                var fileWithoutExt = Path.Combine(Path.GetDirectoryName(file), Path.GetFileNameWithoutExtension(file));
                // Example: for "rain.wav", a file named "rain.png", "rain.jpg" or "rain.jpeg" in
                // the same folder blocks embedding.
                if (File.Exists(fileWithoutExt + ".png") ||
                    File.Exists(fileWithoutExt + ".jpg") ||
                    File.Exists(fileWithoutExt + ".jpeg"))
                    artImageFlag = 0;
                else
                {
                    // An SKU found for this sound's id in the last opened database marks it as a
                    // content-pack file (2).
                    var sku = DBUtils.GetSKUFromId(
                        elvezoOptions.Instance.MainOption.LastDBItem.FullPath, row.id.ToString());
                    if (sku != null && sku.Length > 0)
                        artImageFlag = 2;
                    // An https path marks it as a cloud file (3), which overrides the SKU result.
                    if (file.StartsWith("https"))
                        artImageFlag = 3;
                }
                if (artImageFlag == 0)
                {
                    Utils.ShowInfoMessage(
                        LogEventType.eInformation, "Write Art Image",
                            "Please change the image file in the same directory to change the image.\n" + row.sFullPath);
                    return false;
                }
                else if (artImageFlag > 1)
                {
                    Utils.ShowInfoMessage(
                        LogEventType.eInformation, "Write Art Image",
                            "Impossible to change the image of the Cloud file.\n" + row.sFullPath);
                    return false;
                }
                else
                {
                    if (Utils.ID3SetCoverImage(filePath, imagePath))
                    {
                        // FLAC files skip the iXML tail; for any other format it is rewritten only
                        // when iXML editing is enabled.
                        if (elvezoOptions.Instance.MainOption.IsEditiXMLEnable &&
                            !Utils.isFlacFile(filePath))
                            WriteiXMLTailForSelectedItem(row);

                        // The new art is loaded back from the file, so the panel shows what was
                        // actually stored.
                        if (row != null)
                            ReadImageFromFile(row, (bitmap) =>
                            {
                                Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                                {
                                    if (bitmap != null)
                                        DetailsViewModel.Instance.ArtImage = bitmap;
                                });
                            });
                    }
                    else
                    {
                        return false;
                    }
                }
                // Reached only after a successful ID3 write, because every refusal and failure
                // above has already returned false.
                return true;
            }
            catch (Exception ex)
            {
                // Any exception, including a stop or file error, is logged and the method reports
                // false.
                elvezo.Helper.Utils.LogWrite(LogEventType.eError, ex.Message);
            }
            return false;
        }
        /// <summary>
        /// Finds the art for a sound on the task pool and passes it to completedAction on that
        /// background thread, so callers must move to the UI thread themselves. Lookup order: a
        /// .png, .jpg or .jpeg next to the file, then an embedded ID3 cover, then for web paths the
        /// SKU image. If none is found, null is passed.
        /// </summary>
        public void ReadImageFromFile(SoundViewModel row, Action<Bitmap> completedAction)
        {
            Scheduler.Schedule(RxApp.TaskpoolScheduler, () =>
            {
                // Reset at the start, so a failed lookup leaves -1 and the click handler does
                // nothing.
                artImageFlag = -1;
                if (row == null)
                {
                    completedAction?.Invoke(null);
                    return;
                }
                var sFullPath = row.sFullPath;

                // For split sounds in "Regions" mode, use the first split sound's path to read artwork
                if (row.is_split == -2 && row.SplitSounds != null && row.SplitSounds.Count > 0)
                {
                    // For split sounds the first clip's file supplies the art, matching the click
                    // handler's choice of path.
                    sFullPath = row.SplitSounds[0].sFullPath;
                }

                // Reset on each read, so the visit-site text set further down lasts only for SKU
                // images.
                ArtImageToolTip = "Click to Remove the set Image.";

                var file = Path.Combine(Path.GetDirectoryName(sFullPath),
                        Path.GetFileNameWithoutExtension(sFullPath));
                // The image formats are tried in a fixed order: a .png wins over a .jpg or .jpeg
                // of the same name.
                if (File.Exists(file + ".png"))
                {
                    artImageFlag = 0;
                    completedAction?.Invoke(new Bitmap(file + ".png"));
                }
                else if (File.Exists(file + ".jpg"))
                {
                    artImageFlag = 0;
                    completedAction?.Invoke(new Bitmap(file + ".jpg"));
                }
                else if (File.Exists(file + ".jpeg"))
                {
                    artImageFlag = 0;
                    completedAction?.Invoke(new Bitmap(file + ".jpeg"));
                }
                else
                {
                    try
                    {
                        if (!sFullPath.StartsWith("http"))
                        {
                            // Only local paths are read for an embedded cover; the returned
                            // image-type value is not used here.
                            var bytes = Utils.ID3GetCoverImage(sFullPath, out string bgrImageType);
                            if (bytes != null)
                            {
                                using (var ms = new MemoryStream(bytes))
                                {
                                    var bitmap = new Avalonia.Media.Imaging.Bitmap(ms);
                                    if (bitmap != null)
                                    {
                                        artImageFlag = 1;
                                        completedAction?.Invoke(bitmap);
                                        return;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // For web paths the art can only come from the SKU image, never from
                            // the remote file itself.
                            var sku = elvezo.Helper.Utils.GetSKUFromUrl(sFullPath);
                            if (sku != null && sku.Length > 0)
                            {
                                var image = DetailsViewModel.Instance.ReadImageForCPM(sku);
                                if (image != null)
                                {
                                    // Changes the tooltip because clicking an SKU image opens a
                                    // web page instead of removing art.
                                    ArtImageToolTip = "Click to visit site";
                                    artImageFlag = 2;
                                    completedAction?.Invoke(image);
                                    return;
                                }
                            }
                        }
                    }
                    catch
                    {

                    }
                    // No image found
                    completedAction?.Invoke(null);
                }
            });
        }
        /// <summary>
        /// Reads album art from PSE row and applies to DetailsPanelViewModel
        /// </summary>
        public void ReadImageFromPSE(PSESoundViewModel row, Action<Bitmap> completedAction)
        {
            // Fetches PSE artwork on the task pool. A copy in the local PSE image folder is used
            // when it exists; otherwise the URL is downloaded, saved there and loaded.
            // completedAction receives null when there is no URL or any step fails, and it runs on
            // a background thread.
            Scheduler.Schedule(RxApp.TaskpoolScheduler, async () =>
            {
                if (row.artworkUrl != null && row.artworkUrl.Length > 0)
                {
                    try
                    {
                        // Generate a local filename from the URL
                        var uri = new Uri(row.artworkUrl);
                        // The cache key is only the last segment of the URL path, so two URLs
                        // ending in the same file name share one cached image.
                        string fileName = Path.GetFileName(uri.AbsolutePath);
                        string fileExtension = Path.GetExtension(fileName);
                        string savedFilePath = Path.Combine(elvezo.Helper.Utils.GetAppPSEImagesPath(), fileName);

                        // Check if the cover art image is already saved to AppPSEImages
                        if (File.Exists(savedFilePath))
                        {

                            // Load the bitmap from the saved file
                            Bitmap bgrImage = new Bitmap(savedFilePath);
                            // A cached copy is used without checking the URL again.
                            completedAction.Invoke(bgrImage);
                            return;
                        }
                        else
                        {
                            // Download the file using HttpClient
                            using (var httpClient = new System.Net.Http.HttpClient())
                            {
                                try
                                {
                                    // Read fileData from web and save it locally
                                    var imageBuffer = await httpClient.GetByteArrayAsync(row.artworkUrl);
                                    // Save the image to AppPSEImages
                                    await File.WriteAllBytesAsync(savedFilePath, imageBuffer);
                                    
                                    // Load the bitmap from the saved file
                                    if (File.Exists(savedFilePath))
                                    {
                                        var bgrImage = new Bitmap(savedFilePath);
                                        completedAction.Invoke(bgrImage);
                                        return;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // A failed download or save is written to the console and ends
                                    // in the null callback below.
                                    Console.WriteLine("Failed to download image: " + ex.Message);
                                }
                            }
                        }
                    }
                    catch
                    {
                        // Ignore errors
                    }
                }

                // No image could be loaded
                completedAction.Invoke(null);
            });
        }

        /// <summary>
        /// Reads album art from SES row and applies to DetailsPanelViewModel
        /// </summary>
        public void ReadImageFromSES(SESSoundViewModel row, Action<Bitmap> completedAction)
        {
            // Same flow as ReadImageFromPSE, but for SES rows and their own cache folder, with the
            // same rule that the URL's last path segment is the cache key.
            Scheduler.Schedule(RxApp.TaskpoolScheduler, async () =>
            {
                if (row.artworkUrl != null && row.artworkUrl.Length > 0)
                {
                    try
                    {
                        // Generate a local filename from the URL
                        var uri = new Uri(row.artworkUrl);
                        string fileName = Path.GetFileName(uri.AbsolutePath);
                        string fileExtension = Path.GetExtension(fileName);
                        string savedFilePath = Path.Combine(elvezo.Helper.Utils.GetAppSESImagesPath(), fileName);

                        // Check if the cover art image is already saved to AppSESImages
                        if (File.Exists(savedFilePath))
                        {

                            // Load the bitmap from the saved file
                            Bitmap bgrImage = new Bitmap(savedFilePath);
                            // A cached copy is used without checking the URL again.
                            completedAction.Invoke(bgrImage);
                            return;
                        }
                        else
                        {
                            // Download the file using HttpClient
                            using (var httpClient = new System.Net.Http.HttpClient())
                            {
                                try
                                {
                                    // Read fileData from web and save it locally
                                    var imageBuffer = await httpClient.GetByteArrayAsync(row.artworkUrl);
                                    // Save the image to AppSESImages
                                    await File.WriteAllBytesAsync(savedFilePath, imageBuffer);
                                    
                                    // Load the bitmap from the saved file
                                    if (File.Exists(savedFilePath))
                                    {
                                        var bgrImage = new Bitmap(savedFilePath);
                                        completedAction.Invoke(bgrImage);
                                        return;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // A failed download or save is written to the console and ends
                                    // in the null callback below.
                                    Console.WriteLine("Failed to download image: " + ex.Message);
                                }
                            }
                        }
                    }
                    catch
                    {
                        // Ignore errors
                    }
                }

                // No image could be loaded
                completedAction.Invoke(null);
            });
        }
        /// <summary>
        /// Rewrites the iXML tail of a sound's file from the results data for its id. It returns
        /// the writer's result, or false when the file cannot be opened; the writer is disposed
        /// either way.
        /// </summary>
        public bool WriteiXMLTailForSelectedItem(SoundViewModel row)
        {
            // Builds the path from sFolder and filename instead of sFullPath.
            var file = Path.Combine(row.sFolder, row.filename);
            int id = (int)row.id;
            using (var writer = new iXMLTailWriter(MainWindowViewModel.Instance.isLocalCloud))
            {
                if (writer.Open(file))
                {
                    writer.FillFromResults(id);
                    return writer.Write();
                }
            }
            return false;
        }


        /// <summary>
        /// Decides while dragging whether a dropped image would be accepted. Below Ultimate, with a
        /// missing file for a single selection, or with several or non-image files, it refuses. An
        /// acceptable image shows a placeholder preview in the art area, and a refused drag reloads
        /// the sound's real art.
        /// </summary>
        public void HandleDragEnterForImage(DragEventArgs e)
        {
            if (MainWindowViewModel.Instance.Version < VersionControl.Ultimate)
            {
                e.DragEffects = DragDropEffects.None;
                return;
            }

            var SoundItems = MainWindowViewModel.Instance.SelectedSounds;
            // With nothing selected it returns without setting DragEffects, so the event's
            // existing effect stays.
            if (SoundItems == null || SoundItems.Count == 0)
            {
                return;
            }

            // Handle selection count
            if (SoundItems != null && SoundItems.Count == 1)
            {
                var row = SoundItems[0];

                // For split sounds in "Regions" mode, check first split sound
                if (row.is_split == -2 && row.SplitSounds != null && row.SplitSounds.Count > 0)
                {
                    // For a split sound with one selection, the first clip's file must exist,
                    // matching the click and read paths.
                    if (!File.Exists(row.SplitSounds[0].sFullPath))
                    {
                        e.DragEffects = DragDropEffects.None;
                        return;
                    }
                }
                else if (!File.Exists(row.sFullPath))
                {
                    e.DragEffects = DragDropEffects.None;
                    return;
                }
            }
            bool bRet = true;
            var supportedImgExtensions = ".png,.jpg,.jpeg";
            // When the drag carries no file names, DragEffects is left as it was.
            var files = e.Data.GetFileNames();
            if (files != null)
            {
                // Only one image can be dropped at a time.
                if (files.Count() > 1)
                    bRet = false;
                else
                {
                    var f = new FileInfo(files.First());
                    // An empty extension is refused, because every string contains the empty
                    // string.
                    if (supportedImgExtensions.Contains(f.Extension.ToLower()) &&
                        !string.IsNullOrEmpty(f.Extension))
                    {
                        bRet = true;
                        // Prepare a preview of the image pasted
                        Bitmap image = new Bitmap(Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets"), "monaLisa.jpg"));
                        // The placeholder is a stock image shipped in the Assets folder, shown
                        // only as a preview; HandleImageDrop or a refused drag reloads the real
                        // art.
                        DetailsViewModel.Instance.ArtImage = image;
                    }
                    else
                        bRet = false;
                }
                // A refused drag puts back the sound's real art in case an earlier drag-enter
                // showed the placeholder.
                if (!bRet)
                {
                    if (SoundItems[0] != null)
                        ReadImageFromFile(SoundItems[0], (bitmap) =>
                        {
                            Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                            {
                                if (bitmap != null)
                                    DetailsViewModel.Instance.ArtImage = bitmap;
                            });
                        });
                    e.DragEffects = DragDropEffects.None;
                }
                else
                    e.DragEffects = DragDropEffects.Copy;
            }
        }
        /// <summary>
        /// Embeds a dropped image into every selected sound, expanding split sounds into their
        /// clips. Fewer than five files are written straight away. More run with a progress dialog
        /// and each write scheduled on the UI thread. A refusal or partial failure reloads the
        /// current art.
        /// </summary>
        public void HandleImageDrop(DragEventArgs e)
        {
            if (MainWindowViewModel.Instance.Version < VersionControl.Ultimate)
            {
                e.DragEffects = DragDropEffects.None;
                return;
            }
            var SoundItems = MainWindowViewModel.Instance.SelectedSounds;

            // Refuses the whole drop when any selected path contains one of two sync-folder names
            // while that service's process is running.
            if (MainWindowViewModel.Instance.SelectedSounds.Count > 0)
            {
                foreach(var item in SoundItems)
                {
                    if ((item.sFullPath.ToLower().Contains("dropbox") && Utils.IsProcessRunnning("Dropbox")) ||
                        (item.sFullPath.ToLower().Contains("google drive") && Utils.IsProcessRunnning("googledrivesync")))
                    {
                        SoundPlayer.Instance.Pause();
                        Utils.ShowMessage(LogEventType.eInformation, "Adding Images is NOT allowed for files in Dropbox, Google Drive to avoid sync issues.\r\n\r\nVery Bad results can happen including files being deleted....8(", "TIP: You can disable these processes to allow adding images if you need to.");
                        return;
                    }
                }
            }
            bool bRet = true;
            bool isScheduled = false;
            int EmbeddedImageCount = 0;
            var supportedImgExtensions = ".png,.jpg,.jpeg";
            var files = e.Data.GetFileNames();
            if (files != null)
            {
                if (files.Count() > 1)
                    bRet = false;
                else
                {
                    var f = new FileInfo(files.First());
                    // Here the extension must equal one of the three listed ones after splitting,
                    // so an exact match is required.
                    if (supportedImgExtensions.Split(',').Contains(f.Extension.ToLower()))
                    {
                        if (SoundItems != null)
                        {
                            var selCount = SoundItems.Count;
                            
                            // Expand split sounds into individual valid sound files
                            var expandedItems = new System.Collections.Generic.List<SoundViewModel>();
                            // A split sound in clip mode is replaced by all its clips, so each
                            // clip file gets the image.
                            foreach (var item in SoundItems)
                            {
                                // Check if this is a split sound (clip) in LocalClips mode
                                if (item.is_split == -2 && item.SplitSounds != null && item.SplitSounds.Count > 0)
                                {
                                    // Add all split sounds instead of the parent
                                    expandedItems.AddRange(item.SplitSounds);
                                }
                                else
                                {
                                    // Normal sound or resource item
                                    expandedItems.Add(item);
                                }
                            }

                            var totalCount = expandedItems.Count;
                            // Example: two selected sounds, one with three clips, expand to four
                            // files, which is under five, so they are written at once on this
                            // thread.
                            if (totalCount < 5)
                            {
                                foreach (var s in expandedItems)
                                {
                                    if (WritePictureInFile(files.First(), s))
                                        EmbeddedImageCount++;
                                }
                                // The drop counts as successful only when every expanded file took
                                // the image.
                                bRet = EmbeddedImageCount == totalCount;
                            }
                            else
                            {
                                // Marks the drop as running in the background, so the success mark
                                // below is left to the background pass.
                                var currentRow = 0;
                                isScheduled = true;
                                MainWindowViewModel.Instance.ShowProgressDialog(
                                    "Adding Image...",
                                    "Adding '",
                                    "Please Wait...");
                                Scheduler.Schedule(RxApp.TaskpoolScheduler, () =>
                                {
                                    foreach (var si in expandedItems)
                                    {
                                        // Example: before the third of eight files, currentRow is
                                        // 2, so 100 * 2 / 8 + 0.05 = 25.05, which truncates to 25.
                                        int progress = (int)((100.0 * currentRow / (double)totalCount) + 0.05);
                                        var filename = Path.GetFileName(si.sFullPath);
                                        var sub = "Adding: " + filename;
                                        MainWindowViewModel.Instance.ChangeProgressDialogMsg(sub);
                                        MainWindowViewModel.Instance.ChangeProgressDialogValue(progress);
                                        // Each write runs on the UI thread, and the shared counter
                                        // is incremented there.
                                        Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                                        {
                                            if (WritePictureInFile(files.First(), si))
                                                EmbeddedImageCount++;
                                        });
                                        currentRow++;
                                    }
                                    bRet = EmbeddedImageCount == totalCount;
                                    Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                                    {
                                        MainWindowViewModel.Instance.HideProgressDialog();
                                        // Shows the success mark only when every file was written;
                                        // otherwise the first selected sound's art is reloaded.
                                        if (EmbeddedImageCount == totalCount)
                                            Utils.SetMark("Image Embedded in File", true);
                                        else if (SoundItems[0] != null)
                                            ReadImageFromFile(SoundItems[0], (bitmap) => Scheduler.Schedule(RxApp.MainThreadScheduler, () => { if (bitmap != null) DetailsViewModel.Instance.ArtImage = bitmap; }));
                                    });
                                });
                            }
                        }
                        else
                            bRet = false;
                    }
                    else
                        bRet = false;
                }
                // A refused drop reloads the first selected sound's real art, replacing any drag
                // preview, and reports no effect.
                if (!bRet)
                {

                    if (SoundItems != null && SoundItems[0] != null)
                        ReadImageFromFile(SoundItems[0], (bitmap) =>
                        {
                            Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                            {
                                if (bitmap != null)
                                    DetailsViewModel.Instance.ArtImage = bitmap;
                            });
                        });
                    e.DragEffects = DragDropEffects.None;
                }
                else if (!isScheduled)
                {
                    // Shown only for the direct path; the background path shows its own mark when
                    // it finishes.
                    Utils.SetMark("Image Embedded in File", true);
                }
            }
        }

        /// <summary>
        /// Creates a new Group (searchable collection) from a field value.
        /// All files/records that have this field value will be added to the new group.
        /// </summary>
        /// <param name="field">The field name (e.g., "category", "description")</param>
        /// <param name="value">The field value to group by</param>
        internal async Task CreateGroupFromFieldValue(string field, string value)
        {
            // Checks run in order: empty value, permission, the user's confirmation, a busy
            // database, and the provider. Any failure shows a message and returns before a group
            // is created.
            if (string.IsNullOrWhiteSpace(value))
            {
                Utils.ShowInfoMessage(
                    LogEventType.eWarning,
                    "Create Group",
                    "Cannot create a group from an empty value.");
                return;
            }

            // Permission check for Group operations
            if (!UserSessionManager.Instance.CanPerformOperation(OperationType.CreateGroupFromSearchSelection))
            {
                // The same permission that gates the menu item is checked again here.
                string message = UserSessionManager.Instance.GetPermissionDeniedMessage(OperationType.CreateGroupFromSearchSelection);
                Utils.ShowInfoMessage(LogEventType.eWarning, "Permission Denied:", message);
                return;
            }

            // Confirm from operator that this is an intended operation.
            var responce =
            await Utils.ShowQuestion(
                "Create Group:",
                $"Create a new 'Group' named '{value}' and add all records where [{field}] = '{value}'?");
            // Anything other than the primary button cancels.
            if (responce != ContentDialogResult.Primary)
                return;

            // Check if database is processing
            if (MainWindowViewModel.Instance.IsDBProcessing(true))
            {
                Utils.ShowInfoMessage(
                    LogEventType.eWarning,
                    "Create Group",
                    "Database is currently processing. Please try again.");
                return;
            }

            var dbProvider = ((App)Avalonia.Application.Current).GetDBProvider();
            // Without a provider there is nothing to query, so it stops with an error message.
            if (dbProvider == null)
            {
                Utils.ShowInfoMessage(
                    LogEventType.eError,
                    "Create Group",
                    "Database provider is not available.");
                return;
            }

            // This try only covers showing the dialog and starting the task; errors inside the
            // task are handled by the inner catch.
            try
            {
                // Show progress
                MainWindowViewModel.Instance.IsVisibleCancelButton = false;
                MainWindowViewModel.Instance.IsVisibleProgressBar = true;
                MainWindowViewModel.Instance.ProgressDialogIsEnableCancel = false;
                MainWindowViewModel.Instance.ProgressDialogValue = 0;
                // Indeterminate until the matching records are known, then switched to determinate
                // further down.
                MainWindowViewModel.Instance.ProgressDialogIsIndeterminate = true;
                MainWindowViewModel.Instance.ShowProgressDialog(
                    $"Creating Group '{value}'...",
                    "Searching for matching records...", "");

                // Query for all records that have this field value
                _ = Task.Run(async () =>
                {
                    // Runs on the thread pool and is not awaited, so the method returns as soon as
                    // the task has started. Every UI change inside is scheduled back on the main
                    // thread.
                    try
                    {
                        // Assign a random color to the new group
                        var random = new Random((int)DateTime.Now.Ticks);
                        // A random 32-bit value; only its low three bytes survive as the group
                        // colour.
                        int color = random.Next();
                        // A random colour whose alpha byte is forced to 0xFF. Example: 0x12345678
                        // becomes 0xFF345678.
                        color = (color & 0x00FFFFFF);                 // Clear the alpha byte
                        color = (color | unchecked((int)0xFF000000)); // Set the alpha byte to 255

                        //Create a new group first
                        var newGroup = new elvezo.Database.Domain.Entities.Group
                        {
                            GroupName = value,
                            Color = color,
                            isDimmed = 0
                        };

                        // The new id is read back from the entity after the add; a missing or
                        // non-positive id counts as failure.
                        await dbProvider.OnAddGroup(newGroup);
                        var groupId = newGroup.idGroup;
                        if (groupId == null || groupId <= 0)
                        {
                            Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                            {
                                MainWindowViewModel.Instance.HideProgressDialog();
                                Utils.ShowInfoMessage(
                                    LogEventType.eError,
                                    "Create Group",
                                    "Failed to create group.");
                            });
                            return;
                        }

                        elvezo.Helper.Utils.DeepLogWrite($"Created new group '{value}' (ID: {groupId})");

                        // Update progress
                        Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                        {
                            MainWindowViewModel.Instance.ProgressDialogSubTitle = "Searching for matching records...";
                        });

                        var matchingSoundIds = new List<long?>();

                        // Create search filter using SearchModel
                        // Filter: WHERE [field] = value

                        var operation = GeneralDataService.NumericFields.Contains(field) ? "=" : "has exactly";
                        // Numeric fields match with "=", all others with "has exactly", so text
                        // must match in full rather than as a part. A 0 row limit together with
                        // the final true argument asks for all results.
                        var soundsByFields = new[]
                        {
                            new KeyValuePair<string, Model.SearchModel>(
                                field,
                                new Model.SearchModel(value, operation))
                        };

                        // Query database for matching IDs using GetSoundAsync
                        var (sounds, _) = await dbProvider.OnGetSoundAsync(
                            Array.Empty<KeyValuePair<string, string>>(),
                            soundsByFields,
                            0, // No limit - get all matching records
                            true  // Ask for all results
                            ); 

                        // Sounds without an id are skipped, so the count reported can be lower
                        // than the number of rows returned.
                        if (sounds != null)
                        {
                            foreach (var sound in sounds)
                            {
                                if (sound.id != null)
                                    matchingSoundIds.Add((long)sound.id);
                            }
                        }

                        elvezo.Helper.Utils.DeepLogWrite($"Database query returned {matchingSoundIds.Count} matching records for field '{field}' = '{value}'");

                        // With no matches the empty group is kept: the group tree is reloaded and
                        // the user is told that nothing was added.
                        if (matchingSoundIds.Count == 0)
                        {
                            Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                            {
                                NodeTreeViewModel.Instance.ReadGroups();
                                MainWindowViewModel.Instance.HideProgressDialog();
                                Utils.ShowInfoMessage(
                                    LogEventType.eInformation,
                                    "Create Group",
                                    $"Group '{value}' created successfully, but no matching records were found.");
                            });
                            return;
                        }

                        // Update progress
                        Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                        {
                            MainWindowViewModel.Instance.ProgressDialogSubTitle = $"Adding {matchingSoundIds.Count} records to group...";
                            // Switches to a determinate bar once the number of records to add is
                            // known.
                            MainWindowViewModel.Instance.ProgressDialogIsIndeterminate = false;
                        });

                        // Add matching records to the new group
                        bool addSuccess = await dbProvider.AddFilesToGroup(groupId, matchingSoundIds.ToArray());

                        // On failure the group exists but stays empty; only the success path
                        // reloads the group tree.
                        if (addSuccess)
                        {
                            elvezo.Helper.Utils.DeepLogWrite($"Successfully added {matchingSoundIds.Count} sounds to group '{value}'");
                            Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                            {
                                NodeTreeViewModel.Instance.ReadGroups();
                                MainWindowViewModel.Instance.HideProgressDialog();
                                Utils.ShowInfoMessage(
                                    LogEventType.eInformation,
                                    "Create Group",
                                    $"Group '{value}' created successfully with {matchingSoundIds.Count} matching records.");
                            });
                        }
                        else
                        {
                            Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                            {
                                MainWindowViewModel.Instance.HideProgressDialog();
                                Utils.ShowInfoMessage(
                                    LogEventType.eError,
                                    "Create Group",
                                    "Group was created but failed to add records to it.");
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception in the background task is logged, the dialog is closed and
                        // the message is shown on the UI thread.
                        elvezo.Helper.Utils.LogWrite(LogEventType.eError, $"Error creating group: {ex.Message}");
                        Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                        {
                            MainWindowViewModel.Instance.HideProgressDialog();
                            Utils.ShowInfoMessage(
                                LogEventType.eError,
                                "Create Group",
                                $"An error occurred while creating the group: {ex.Message}");
                        });
                    }
                });
            }
            catch (Exception ex)
            {
                // Catches errors raised while starting the task, on the calling thread; the
                // progress dialog is closed here too.
                elvezo.Helper.Utils.LogWrite(LogEventType.eError, $"Error in CreateGroupFromFieldValue: {ex.Message}");
                MainWindowViewModel.Instance.HideProgressDialog();
                Utils.ShowInfoMessage(
                    LogEventType.eError,
                    "Create Group",
                    $"An error occurred: {ex.Message}");
            }
        }
        /// <summary>
        /// Loads an SVG from the app's embedded assets by its avares URI and wraps it for use as a
        /// menu icon; a missing asset throws from AssetLoader.
        /// </summary>
        private SvgImage GetIconSource(string url)
        {
            var source = SvgSource.LoadFromStream(Avalonia.Platform.AssetLoader.Open(new Uri(url)));
            return new SvgImage
            {
                Source = source
            };
        }

        /// <summary>
        /// Raised by the ShowDetailsFFT setter with the new value, after the option is stored; null
        /// when nothing subscribes.
        /// </summary>
        public Action<bool> DetailsFFTToggled;
        #endregion
    }
}
