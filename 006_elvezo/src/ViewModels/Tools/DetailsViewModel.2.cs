/*
 * Backs the Details tool panel. It holds the field/value rows for the selected sound, chooses
 * which rows are shown, and carries inline grid edits into the sound model, the database and the
 * audio file. SetData stores the full row list, and RefreshItems filters it into DetailsItem,
 * using either the visibility flags in FieldItems (user-defined display) or default rules based on
 * each value. Grid events run in order: CanCellEditing gates the edit, BeginningEdit snapshots the
 * row, and CellEditEnded either applies one field at once on focus loss or, on Enter, applies
 * every queued edit to all selected sounds in the background through EditMetadata. Album art comes
 * from a same-named image beside the file, an embedded ID3 picture or a SKU-mapped image, with
 * artImageFlag recording the source, and dropped images are embedded into the selected files.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using elvezo.Chunks.Writers;
using elvezo.Database;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.Model.Enums;
using elvezo.Model.Services;
using elvezo.Models;
using elvezo.Models.Tools;
using elvezo.Services;
using elvezo.Theme.UI.Controls;
using elvezo.ViewModels.Documents;
using Dock.Avalonia.Controls;
using Dock.Model.Mvvm.Controls;
using FluentAvalonia.UI.Controls;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reactive.Concurrency;
using System.Threading.Tasks;
using System.Windows.Input;
using Un4seen.Bass;

namespace elvezo.ViewModels.Tools
{
    public class DetailsViewModel : Tool
    {
        /// <summary>
        /// Set by the constructor to the most recently built panel. Image-loading callbacks in this
        /// class assign ArtImage through it rather than through `this`.
        /// </summary>
        public static DetailsViewModel Instance;
        /// <summary>
        /// Sound whose details are shown. While it is null, OnDataGridCanCellEditing refuses every
        /// edit and the editability checks pass an empty path.
        /// </summary>
        public SoundViewModel CurSoundViewModel;
        /// <summary>
        /// Maps field name to new value as cells are committed. A second edit of the same field
        /// overwrites the first. It is drained when Enter applies the batch, and cleared on cancel
        /// or by ClearPendingEdits.
        /// </summary>
        Dictionary<string, object> _PendingFieldEdits = new Dictionary<string, object>();

        // Method to clear pending field edits (used when selection changes)
        public void ClearPendingEdits()
        {
            // The count check means a selection change with nothing queued writes no log line.
            if (_PendingFieldEdits.Count > 0)
            {
                Utils.DeepLogWrite($"Clearing {_PendingFieldEdits.Count} pending field edits due to selection change");
                _PendingFieldEdits.Clear();
            }
        }

        /// <summary>
        /// Rows actually displayed. RefreshItems clears and refills this same collection instance,
        /// so existing bindings keep working without a property change.
        /// </summary>
        ObservableCollection<DetailPanelModel> _DetailsItem = new ObservableCollection<DetailPanelModel>();
        /// <summary>
        /// Full unfiltered row list handed to SetData. RefreshItems returns at once while it is
        /// null, so nothing shows before the first SetData.
        /// </summary>
        List<DetailPanelModel> _OriginalItems;
        public ObservableCollection<DetailPanelModel> DetailsItem
        {
            get => _DetailsItem;
            set => SetProperty(ref _DetailsItem, value);
        }

        BHDataGridLength _ValueCellWidth = new BHDataGridLength(180);
        public BHDataGridLength ValueCellWidth
        {
            get => _ValueCellWidth;
            set => SetProperty(ref _ValueCellWidth, value);
        }

        BHDataGridLength _FieldCellWidth = new BHDataGridLength(100);
        public BHDataGridLength FieldCellWidth
        {
            get => _FieldCellWidth;
            set => SetProperty(ref _FieldCellWidth, value);
        }

        bool _IsDetailsFocusable = false;
        public bool IsDetailsFocusable
        {
            get => _IsDetailsFocusable;
            set => SetProperty(ref _IsDetailsFocusable, value);
        }

        /// <summary>
        /// Reads and writes the persisted options field directly by ref, so a change is stored in
        /// the shared options object and not in this view model.
        /// </summary>
        public int FontSize
        {
            get => elvezoOptions.Instance.DetailsPanelOption.FontSize;
            set
            {
                SetProperty(ref elvezoOptions.Instance.DetailsPanelOption.FontSize, value);

                // Every original row gets the new size, not only the displayed ones, so rows that
                // become visible after a later refresh already match.
                if (_OriginalItems != null)
                    foreach (var item in _OriginalItems)
                        item.FontSize = FontSize;

                // Only sizes 14, 16 and 18 map to field-column widths of 100, 120 and 140. Any
                // other size leaves the field column at its previous width.
                if (value == 14)
                {
                    FieldCellWidth = new BHDataGridLength(100);
                }
                else if (value == 16)
                {
                    FieldCellWidth = new BHDataGridLength(120);
                }
                else if (value == 18)
                {
                    FieldCellWidth = new BHDataGridLength(140);
                }
            }
        }

        /// <summary>
        /// Image source found by ReadImageFromFile: -1 none or not yet known, 0 image file beside
        /// the sound, 1 embedded ID3 picture, 2 SKU image for an http path.
        /// OnArtImagePointerReleasedCommand allows removal only when it is 1.
        /// </summary>
        public int artImageFlag = -1;
        Bitmap _ArtImage = null;
        public Bitmap ArtImage
        {
            get => _ArtImage;
            set
            {
                // Each assignment recomputes the panel height, so assigning null collapses the art
                // area even when art is not hidden.
                SetProperty(ref _ArtImage, value);
                UpdateAlbumArtVisibility();
            }
        }

        double _ArtImageSPHeight = 0;
        public double ArtImageSPHeight
        {
            get => _ArtImageSPHeight;
            set => SetProperty(ref _ArtImageSPHeight, value);
        }

        /// <summary>
        /// Only two heights occur: 0 when art is hidden or there is no image, otherwise 128.
        /// </summary>
        private void UpdateAlbumArtVisibility()
        {
            if (IsHideAlbumArt || _ArtImage == null)
            {
                ArtImageSPHeight = 0;
            }
            else
            {
                ArtImageSPHeight = 128;
            }
        }

        /// <summary>
        /// Stores the bitmap but raises the change notification under the name
        /// "SetArtImageWithoutResize" instead of ArtImage, and skips UpdateAlbumArtVisibility, so
        /// ArtImageSPHeight keeps its current value.
        /// </summary>
        public void SetArtImageWithoutResize(Bitmap value)
        {
            SetProperty(ref _ArtImage, value, "SetArtImageWithoutResize");
        }

        public bool IsUserDefinedDisplay
        {
            // Editions above Free read the saved option. Free always gets false, while the stored
            // option value is left as it is.
            get => Version > VersionControl.Free ? elvezoOptions.Instance.DetailsPanelOption.IsUserDefinedDisplay : false;
            set
            {
                SetProperty(ref elvezoOptions.Instance.DetailsPanelOption.IsUserDefinedDisplay, value);
                // Switching between user-defined and default display rebuilds the visible rows at
                // once.
                RefreshItems();
            }
        }

        public bool IsAutoCompleteEditing
        {
            get => elvezoOptions.Instance.DetailsPanelOption.IsAutoCompleteEditing;
            set
            {
                SetProperty(ref elvezoOptions.Instance.DetailsPanelOption.IsAutoCompleteEditing, value);
            }
        }

        public bool IsHideAlbumArt
        {
            get => elvezoOptions.Instance.DetailsPanelOption.IsHideAlbumArt;
            set
            {
                SetProperty(ref elvezoOptions.Instance.DetailsPanelOption.IsHideAlbumArt, value);
                UpdateAlbumArtVisibility();
            }
        }

        public bool IsEditDatabaseOnly
        {
            get => elvezoOptions.Instance.MetadataUCSOption.IsEditDatabaseOnly;
            set
            {
                // The option belongs to the metadata settings, not the details settings. The
                // message that follows also reaches the listener set up in this class's
                // constructor, which asks for confirmation and saves.
                SetProperty(ref elvezoOptions.Instance.MetadataUCSOption.IsEditDatabaseOnly, value);

                // Send message to MetadataViewModel communicating the option has changed
                MessageBus.Current.SendMessage(new Models.Options.MetadataOptionChangedMessage
                {
                    IsEditDatabaseOnly = value
                });
            }
        }

        /// <summary>
        /// Default text. ReadImageFromFile resets it on every load and switches it to a visit-site
        /// hint when the art comes from a SKU image.
        /// </summary>
        string _ArtImageToolTip = "Click to Remove the set Image.";
        public string ArtImageToolTip
        {
            // The Free edition gets a fixed generic text whatever value is stored.
            get => (MainWindowViewModel.Instance.Version > VersionControl.Free ? _ArtImageToolTip : "Art Image");
            set => SetProperty(ref _ArtImageToolTip, value);
        }

        bool _IsVisibleMoreOptionPanel = false;
        public bool IsVisibleMoreOptionPanel
        {
            get => _IsVisibleMoreOptionPanel;
            set => SetProperty(ref _IsVisibleMoreOptionPanel, value);
        }

        bool _IsVisibleFieldsPanel = false;
        public bool IsVisibleFieldsPanel
        {
            get => _IsVisibleFieldsPanel;
            set
            {
                SetProperty(ref _IsVisibleFieldsPanel, value);
                // Opening the fields panel also shows the main window overlay, and closing the
                // panel hides it, so the two stay paired.
                MainWindowViewModel.Instance.IsVisibleOverlay = value;
            }
        }

        /// <summary>
        /// Captured from the main window when the panel is constructed; UpdateVersion keeps it in
        /// step with edition changes afterward.
        /// </summary>
        VersionControl _Version = MainWindowViewModel.Instance.Version;
        public VersionControl Version
        {
            get => _Version;
            set => SetProperty(ref _Version, value);
        }

        /// <summary>
        /// Bound from the view. Each command wraps a grid, cell or image event handler defined
        /// below and is created in the constructor.
        /// </summary>
        public ICommand DataGridCellPointerPressedCommand { get; }
        public ICommand DataGridPointerPressedCommand { get; }
        public ICommand ArtImagePointerReleasedCommand { get; }
        public ICommand DataGridCanCellEditingCommand { get; set; }
        public ICommand DataGridBeginningEditCommand { get; set; }
        public ICommand DataGridCellEditEndedCommand { get; set; }
        public ICommand DataGridCellEditEndingCommand { get; set; }
        public ICommand CellPreparingCellForEditCommand { get; set; }
        public ICommand SelectAllCommand { get; set; }
        public ICommand UnSelectAllCommand { get; set; }
        public ICommand SelectAllEditableOnlyCommand { get; set; }
        public ICommand ResetToDefaultsCommand { get; set; }
        public ICommand MirrorResultsListCommand { get; set; }

        ObservableCollection<DetailsHeaderOptionViewModel> _FieldItems = new ObservableCollection<DetailsHeaderOptionViewModel>();
        public ObservableCollection<DetailsHeaderOptionViewModel> FieldItems
        {
            get => _FieldItems;
            set => SetProperty(ref _FieldItems, value);
        }

        public DetailsViewModel()
        {
            // Assigned before anything else, so static access through Instance works even from
            // code the rest of the constructor triggers.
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

            // Builds the field chooser from the saved user-defined field options before the width
            // mapping below runs.
            RefreshFields();
            // Same 14/16/18 to 100/120/140 mapping as the FontSize setter. It is repeated here
            // because the saved size is read directly, without passing through the setter.
            if (elvezoOptions.Instance.DetailsPanelOption.FontSize == 14)
            {
                FieldCellWidth = new BHDataGridLength(100);
            }
            else if (elvezoOptions.Instance.DetailsPanelOption.FontSize == 16)
            {
                FieldCellWidth = new BHDataGridLength(120);
            }
            else if (elvezoOptions.Instance.DetailsPanelOption.FontSize == 18)
            {
                FieldCellWidth = new BHDataGridLength(140);
            }

            // Subscribe to message bus for metadata option changes
            MessageBus.Current.Listen<Models.Options.MetadataOptionChangedMessage>().Subscribe(async _ =>
            {
                // Manually notify that IsEditDatabaseOnly has changed (since SetProperty on nested object doesn't trigger it)
                OnPropertyChanged(nameof(IsEditDatabaseOnly));

                // Show confirmation when enabled
                if (IsEditDatabaseOnly)
                {
                    // Only enabling asks for confirmation. Turning the option off goes straight to
                    // the save below.
                    var result = await ShowEditDatabaseOnlyConfirmation();
                    if (result == false)
                    {
                        // Revert if user cancels
                        elvezoOptions.Instance.MetadataUCSOption.IsEditDatabaseOnly = false;
                        // Resending the message re-enters this handler with the option now false.
                        // That pass skips the prompt and saves false, so the stored state matches
                        // the revert.
                        MessageBus.Current.SendMessage(new Models.Options.MetadataOptionChangedMessage
                        {
                            IsEditDatabaseOnly = false
                        });
                    }
                }

                // The save runs for every message, whether the option was kept, reverted or turned
                // off.
                elvezoOptions.Instance.SaveMetadataUCSOption();
            });
        }

        public async Task<bool> ShowEditDatabaseOnlyConfirmation()
        {
            // Any dismissal other than the primary button, including closing the dialog, counts as
            // declining.
            var result = await Utils.ShowQuestion("Edits Update DB Only:",
                $"Are you sure you want to Turn this ON?  Please Read Carefully...." +
                $"{Environment.NewLine}{Environment.NewLine}" +
                $"When enabled, the database and files will no longer be in sync as no metadata is written to the files." +
                $"{Environment.NewLine}{Environment.NewLine}" +
                $"NOTE:  You'll be able to edit files faster with this 'ON' and can use the BurnIn Panel later to update the metadata using the 'Changed files Only' option."
                );

            return result == ContentDialogResult.Primary;
        }

        public void RefreshFields()
        {
            // Collects the fields the user can toggle for user-defined display, one view model per
            // saved header option.
            var list = new List<DetailsHeaderOptionViewModel>();

            foreach (HeaderOption field in elvezoOptions.Instance.DetailsPanelOption.UserDefinedFields)
            {
                // Names starting with "user" are left out. StartsWith here is a case-sensitive,
                // culture-aware prefix test.
                if (field.Name.StartsWith("user"))
                    continue;

                // Fields hidden for the current edition are not offered at all.
                if (GeneralDataService.ContainsInVisibleHeaderForVersion(MainWindowViewModel.Instance.Version, field.Name))
                    continue;

                var item = new DetailsHeaderOptionViewModel(field);
                list.Add(item);
            }

            // Sorted by name with culture-aware string comparison before subcategory is moved next
            // to category.
            list.Sort((x, y) => x.Name.CompareTo(y.Name));

            // Move subcategory after category
            var subCategory = list.Where(x => x.Name == "subcategory").FirstOrDefault();
            var category = list.Where(x => x.Name == "category").FirstOrDefault();
            if (subCategory != null && category != null)
            {
                // Example: sorted [category, description, subcategory] gives index 0 for category;
                // subcategory is removed and reinserted at 1, giving [category, subcategory,
                // description]. The index stays valid because subcategory sorts after category, so
                // removing it does not shift category.
                int i = list.IndexOf(category);
                list.Remove(subCategory);
                list.Insert(i + 1, subCategory);
            }

            // A new collection and new item view models are created on every call, so per-field
            // state not saved to the options is rebuilt from them.
            FieldItems = new ObservableCollection<DetailsHeaderOptionViewModel>(list);
        }

        /// <summary>
        /// Called when the edition changes. Dropping to Free or below resets the tooltip and turns
        /// user-defined display off before both lists are rebuilt.
        /// </summary>
        public void UpdateVersion(VersionControl version)
        {
            Version = version;
            if (version <= VersionControl.Free)
            {
                ArtImageToolTip = "Art Image";
                // This setter already calls RefreshItems, so for Free the rows are rebuilt twice
                // in this method.
                IsUserDefinedDisplay = false;
            }

            RefreshFields();
            RefreshItems();
        }

        /// <summary>
        /// Writes the markers string onto the current sound and saves the sound through the
        /// database provider. Nothing happens when no sound is selected. Because it is async void,
        /// the caller continues before the save completes.
        /// </summary>
        public async void UpdateMarkerName(string markers)
        {
            if (CurSoundViewModel != null)
            {
                CurSoundViewModel.markers = markers;
                IDBProvider db = ((App)Avalonia.Application.Current).GetDBProvider();
                await db.OnUpdateSound(CurSoundViewModel.Model);
            }
        }

        /// <summary>
        ///  Mirror the Results grid columns and ordering into the Details grid.  
        /// 
        /// Columns do not exist in both Results and Details are set to false.  Includes Drag and Drop ordering in both grids.
        /// 
        /// </summary>
        private void OnMirrorResultsList()
        {
            // Visibility is copied from the Results panel's field list, matched by exact field
            // name.
            var resultsFieldItems = ResultsViewModel.Instance.FieldItems;

            foreach (DetailsHeaderOptionViewModel field in FieldItems)
            {
                // At the time that this is fired, the IsVisible property may not be updated in the DetailViewModel.
                // With the User Field configuration, the IsVisible property can one of the default columns 'Follow Results'
                // therefore we need to change IsSkipRefresh to prevent this and then set the column to false go get it in a 
                // consistant state before the mirroring.  We could probably make it part of the mirroring below, but
                // perhaps not.

                field.IsSkipRefresh = false;
                field.IsVisible = false;
                field.IsSkipRefresh = true;

                var existCol = resultsFieldItems
                    .Where(x => x.Name == field.Name)
                    .FirstOrDefault();

                // A name found in Results takes its visibility; fields absent from Results keep
                // the hidden state set just above.
                if (existCol != null)
                {
                    field.IsSkipRefresh = false;
                    field.IsVisible = existCol.IsVisible;
                    field.IsSkipRefresh = true;
                }
            }

            // One rebuild after the loop covers all changed fields.
            RefreshItems();
        }

        private void OnSelectAllFields()
        {
            // Each IsVisible write is bracketed by lowering and then raising IsSkipRefresh, the
            // same as the other bulk toggles. The rows are rebuilt once at the end.
            foreach (DetailsHeaderOptionViewModel field in FieldItems)
            {
                field.IsSkipRefresh = false;
                field.IsVisible = true;
                field.IsSkipRefresh = true;
            }

            RefreshItems();
        }

        private void OnUnSelectAllFields()
        {
            foreach (DetailsHeaderOptionViewModel field in FieldItems)
            {
                // Hides every field; the grid becomes empty after the refresh because user-defined
                // display shows only visible fields.
                field.IsSkipRefresh = false;
                field.IsVisible = false;
                field.IsSkipRefresh = true;
            }

            RefreshItems();
        }

        /// <summary>
        /// Set from the command argument only while OnSelectAllEditableOnly runs; all three are
        /// false again before it returns.
        /// </summary>
        bool _IsCheckediXML = false;
        bool _IsCheckedFLAC = false;
        bool _IsCheckedID3 = false;

        private void OnSelectAllEditableOnly(string arg)
        {
            // For a PSE sound the command does nothing, and current visibility is kept.
            if (CurSoundViewModel is PSESoundViewModel)
                return;

            // At most one flag becomes true. For example "ID3" sets only _IsCheckedID3, and an
            // argument matching none leaves all three false.
            _IsCheckedFLAC = arg == "FLAC" ? true : false;
            _IsCheckedID3 = arg == "ID3" ? true : false;
            _IsCheckediXML = arg == "iXML" ? true : false;

            foreach (DetailsHeaderOptionViewModel field in FieldItems)
            {
                field.IsSkipRefresh = false;
                field.IsVisible = false;
                field.IsSkipRefresh = true;

                // Each field is first hidden and then shown again only if editable for the current
                // file. The value passed is empty, so the track_title rule in IsEditableField
                // never hides a field here.
                if (IsEditableField(field.Name, "", CurSoundViewModel != null ? CurSoundViewModel.GetFullPath() : "") == true)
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
        /// Unlike OnSelectAllEditableOnly, this only hides non-editable fields and leaves editable
        /// ones at their current visibility.
        /// </summary>
        private void OnUnSelectNonEditable()
        {
            foreach (DetailsHeaderOptionViewModel field in FieldItems)
            {
                if (IsEditableField(field.Name, "", CurSoundViewModel != null ? CurSoundViewModel.GetFullPath() : "") == false)
                {
                    field.IsSkipRefresh = false;
                    field.IsVisible = false;
                    field.IsSkipRefresh = true;
                }
            }

            RefreshItems();
        }

        /// <summary>
        /// Default layout shows exactly six fields: category, description, filename, subcategory,
        /// length and keywords. Every other field is hidden.
        /// </summary>
        private void OnResetToDefaults()
        {
            foreach (DetailsHeaderOptionViewModel field in FieldItems)
            {
                field.IsSkipRefresh = false;
                field.IsVisible = false;
                field.IsSkipRefresh = true;

                if (field.Name == "category"
                    || field.Name == "description"
                    || field.Name == "filename"
                    || field.Name == "subcategory"
                    || field.Name == "length"
                    || field.Name == "keywords"
                    )
                {
                    field.IsSkipRefresh = false;
                    field.IsVisible = true;
                    field.IsSkipRefresh = true;
                }
            }

            RefreshItems();
        }

        /// <summary>
        /// Decides whether a field may be edited for a given value and file path. Pro and above
        /// start from the general editable list, narrowed by MP3 or FLAC lists. Free and below may
        /// edit only description. An edition above Free but below Pro matches neither branch, so
        /// every field stays editable here. Filename is editable in all cases.
        /// </summary>
        public bool IsEditableField(string field, object value, string fullPath)
        {
            // NOTES:
            //
            // Free can Edit the description.

            bool ret = true;

            if (MainWindowViewModel.Instance.Version >= VersionControl.Pro)
            {
                // A field outside the general list is blocked first. The format checks below can
                // only block further; they never re-allow a field.
                if (GeneralDataService.EditableFields.Contains(field) == false) // internal field list
                    ret = false;


                // Checks Editable for MP3's

                if (Utils.isMP3File(fullPath) == true && GeneralDataService.Mp3EditableFields.Contains(field) == false) // specific mp3 fields
                    ret = false;

                else if (Utils.isFlacFile(fullPath) == true && GeneralDataService.FlacEditableFields.Contains(field) == false) // specific flac fields
                    ret = false;

                // Example: a track_title of "TRK=3" contains both "TRK" and "=" and becomes
                // read-only. "TRK 3" without "=" stays editable. Non-string values skip this
                // check.
                if (field == "track_title" && value != null)
                {
                    var fV = value as string;
                    if (fV != null)
                    {
                        if (fV.Contains("TRK") && fV.Contains("="))
                            ret = false;
                    }
                }
            }

            else if (MainWindowViewModel.Instance.Version <= VersionControl.Free && field != "description")
                ret = false;

            // This override runs last, so filename is editable in every edition, whatever the
            // checks above decided.
            if (field == "filename")
                ret = true;

            return ret;
        }

        private void OnDataGridCanCellEditing(BHDataGridBeginningEditEventArgs args)
        {
            // The Base edition cannot edit at all: it gets the edition notice and the edit is
            // cancelled before the permission check.
            if (MainWindowViewModel.Instance.Version == VersionControl.Base)
            {
                MainWindowViewModel.Instance.IsFreeEditionMessage("'Metadata Editing'");
                args.Cancel = true;
                return;
            }


            // NEW LOGIN SYSTEM: Check if user can perform metadata editing operations
            if (!UserSessionManager.Instance.CanPerformOperation(OperationType.EditMetadata))
            {
                string message = UserSessionManager.Instance.GetPermissionDeniedMessage(OperationType.EditMetadata);
                Utils.ShowInfoMessage(LogEventType.Warning, "Permission Denied:", message);
                args.Cancel = true;
                return;
            }

            // Records whether the edit was started by the Tab key. The flag is passed to
            // CanEditCell along with the field and value.
            var editorKeyDown = false;
            if (args.EditingEventArgs is KeyEventArgs keyEvent)
            {
                if (keyEvent.Key == Key.Tab)
                {
                    editorKeyDown = true;
                }
            }

            var model = args.Row.DataContext as DetailPanelModel;
            // No row model or no current sound means there is nothing to write to, so the edit is
            // refused.
            if (model == null || CurSoundViewModel == null)
            {
                args.Cancel = true;
                return;
            }

            // The final decision is made by the main window from the field, the current value, the
            // sound and the Tab flag.
            args.Cancel = !MainWindowViewModel.Instance.CanEditCell(model.field, model.value, CurSoundViewModel, editorKeyDown);
        }

        private void OnDataGridBeginningEdit(BHDataGridBeginningEditEventArgs args)
        {
            // Playback pauses whenever a cell edit begins.
            SoundPlayer.Instance.Pause();

            var model = args.Row.DataContext as DetailPanelModel;
            if (model == null)
            {
                args.Cancel = true;
                return;
            }

            // Copy taken before the filename is trimmed, so it keeps the full name with extension.
            // The cancel path restores from it, and the change checks in OnDataGridCellEditEnded
            // compare against it.
            _PrevDetailsPanelModel = new DetailPanelModel(model);

            if (model.field == "filename")
            {
                // The user edits the name without its extension. For example "kick.wav" appears as
                // "kick", and OnDataGridCellEditEnded adds an extension back.
                model.value = Path.GetFileNameWithoutExtension(model.value.ToString());
            }

            // Marks a text box as focused and switches key gestures for text entry.
            // OnDataGridCellEditEnded reverses both.
            Utils.HasFocus = true;

            MainWindowViewModel.Instance.KeyBindingService.ResetGestureForTextBox();
        }

        /// <summary>
        /// Row state at the start of the current edit. It is replaced at every edit start and not
        /// cleared afterward.
        /// </summary>
        DetailPanelModel _PrevDetailsPanelModel = null;

        private void OnDataGridCellEditEnded(BHDataGridCellEditEndedEventArgs args)
        {
            // Focus and gesture state are restored before the null check, so they are reset even
            // when the row has no model.
            Utils.HasFocus = false;
            MainWindowViewModel.Instance.KeyBindingService.SetGestureForTextBox();

            var model = args.Row.DataContext as DetailPanelModel;
            if (model == null)
                return;

            if (args.EditAction == BHDataGridEditAction.Cancel)
            {
                if (_PrevDetailsPanelModel != null)
                {
                    // Cancel restores the pre-edit value, which for filename is the full name
                    // trimmed at edit start, and drops every queued edit.
                    model.value = _PrevDetailsPanelModel.value;
                }
                
                // Clear any pending edits when user cancels
                _PendingFieldEdits.Clear();
                
                return;
            }

            if (model.field == "filename")
            {
                // The extension comes from the edited text itself or, when that has none, from the
                // current sound's type. It is then appended to the value.
                string ext = Path.GetExtension(model.value.ToString());
                if (ext == "")
                    ext = Helper.Utils.GetExtensionFromType(CurSoundViewModel.type);
                model.value = model.value + ext;
            }

            // Focus loss (not Enter): the field is queued for a later batch and also applied at
            // once to the current sound only.
            if (args.IsEnter == false)
            {
                // Queue the current field edit for batch processing (supports multi-field editing)
                if (_PrevDetailsPanelModel != null)
                {
                    // Only queue if the value actually changed
                    string prevValue = _PrevDetailsPanelModel.value?.ToString() ?? "";
                    string currentValue = model.value?.ToString() ?? "";
                    
                    if (prevValue != currentValue)
                    {
                        // Queued even though it is applied immediately below. A later Enter
                        // therefore re-applies this field to every selected sound.
                        _PendingFieldEdits[model.field] = model.value;
                        Utils.DeepLogWrite($"Queued edit for field '{model.field}' with value '{model.value}'. Total queued: {_PendingFieldEdits.Count}");
                    }
                }
                
                // Process the current field immediately (restored original behavior)
                if (CurSoundViewModel != null && _PrevDetailsPanelModel != null)
                {
                    var prevModel = _PrevDetailsPanelModel;
                    // Runs on the task pool. EditMetadata compares against the sound's stored
                    // value, and uses prevModel only to revert a failed rename.
                    RxApp.TaskpoolScheduler.Schedule(() =>
                    {
                        // The previous model is copied to a local before scheduling, so a new edit
                        // that replaces the field does not change what EditMetadata sees.
                        EditMetadata(CurSoundViewModel, prevModel, model);
                    });
                }
                return;
            }

            // Handle Enter key: Queue current field edit and process all queued edits
            if (_PrevDetailsPanelModel != null)
            {
                // Always queue the current field edit (with focus loss behavior)
                string prevValue = _PrevDetailsPanelModel.value?.ToString() ?? "";
                string currentValue = model.value?.ToString() ?? "";
                
                // Queue the edit if value changed OR if we're applying to multiple records (ensure consistency)
                bool isCheckMultiSelectionMultiField = ResultsViewModel.Instance.SelectedSounds.Count > 1;
                // With several sounds selected the field is queued even when unchanged, so the
                // displayed value is pushed to every selected sound. For example, with 3 selected
                // and the value untouched, it is still queued.
                if (isCheckMultiSelectionMultiField || prevValue != currentValue)
                {
                    _PendingFieldEdits[model.field] = model.value;
                    Utils.DeepLogWrite($"Added current field '{model.field}' to queue. Total queued: {_PendingFieldEdits.Count}");
                }
            }
            
            // Check if we have any edits to apply
            if (_PendingFieldEdits.Count == 0)
            {
                // No edits to apply
                return;
            }

            // Apply all queued field edits to all selected records
            Utils.DeepLogWrite($"Applying {_PendingFieldEdits.Count} queued field edits to {ResultsViewModel.Instance.SelectedSounds.Count} selected records");

            // The progress dialog is shown only when more than one sound is selected.
            bool isMultiSelection = ResultsViewModel.Instance.SelectedSounds.Count > 1;
            
            if (isMultiSelection)
            {
                MainWindowViewModel.Instance.IsVisibleCancelButton = true;
                MainWindowViewModel.Instance.IsVisibleProgressBar = true;

                // Cancel is disabled while the batch runs, and the bar starts at 0 in determinate
                // mode.
                MainWindowViewModel.Instance.ProgressDialogIsEnableCancel = false;
                MainWindowViewModel.Instance.ProgressDialogValue = 0;
                MainWindowViewModel.Instance.ProgressDialogIsIndeterminate = false;

                MainWindowViewModel.Instance.ShowProgressDialog("Editing Metadata:", "Please wait...", "");
            }

            // Copy the edits to avoid closure issues
            var editsToApply = new Dictionary<string, object>(_PendingFieldEdits);

            // All database and file work runs on the task pool. UI updates are scheduled back to
            // the main thread inside the loop.
            RxApp.TaskpoolScheduler.Schedule(() =>
            {
                // Progress is count divided by the number of selected sounds, times 100: the
                // second of four sounds gives 50. The UI callback reads the shared counter when it
                // runs.
                int count = 0;
                IDBProvider db = ((App)Avalonia.Application.Current).GetDBProvider();

                // Start transaction for multi-edit operations to improve performance
                bool isMultiEdit = ResultsViewModel.Instance.SelectedSounds.Count > 1;
                // A multi-sound batch runs inside one database transaction that is committed after
                // the loop.
                if (isMultiEdit)
                    db.BeginTransaction();

                foreach (SoundViewModel soundViewModel in ResultsViewModel.Instance.SelectedSounds)
                {
                    count++;

                    RxApp.MainThreadScheduler.Schedule(() =>
                    {
                        var filePath = soundViewModel.GetFullPath();
                        var folderPath = System.IO.Path.GetDirectoryName(filePath);

                        MainWindowViewModel.Instance.ProgressDialogSubTitle = "Processing:  " + Utils.TruncateMiddle(System.IO.Path.GetFileName(filePath), 40);

                        MainWindowViewModel.Instance.ProgressDialogValue = (double)count / ResultsViewModel.Instance.SelectedSounds.Count * 100;
                    });

                    // Apply all queued field edits to the current sound view model
                    foreach (var fieldEdit in editsToApply)
                    {
                        DetailPanelModel newModel = new DetailPanelModel() { field = fieldEdit.Key, value = fieldEdit.Value };
                        
                        // Reconstruct the previous model with the current value from the sound view model
                        object currentValue = soundViewModel.GetValue(fieldEdit.Key);
                        DetailPanelModel prevModel = new DetailPanelModel() { 
                            field = fieldEdit.Key, 
                            value = currentValue 
                        };

                        // The last argument is true only for a single selection. With several
                        // sounds, EditMetadata skips its per-sound database update and the
                        // is_edited marking, but still updates the auto-complete set and writes
                        // the file.
                        EditMetadata(soundViewModel, prevModel, newModel, ResultsViewModel.Instance.SelectedSounds.Count == 1);
                    }
                }

                // Commit transaction after all edits are done
                if (ResultsViewModel.Instance.SelectedSounds.Count > 1)
                {
                    // Commits once for the whole batch, matching the BeginTransaction above.
                    db.CommitTransaction();
                }

                RxApp.MainThreadScheduler.Schedule(() =>
                {
                    // Hide is scheduled even for a single selection, where no dialog was shown.
                    MainWindowViewModel.Instance.HideProgressDialog();
                });
            });

            // Clear the pending edits after initiating the edits
            _PendingFieldEdits.Clear();
        }

        // Refactored to support batch processing of field edits to multiple records.
        // Previously, only a single field edit could be processed per call, which 
        // caused issues when multiple fields were edited simultaneously.
        //
        // NEW: The caller (OnDataGridCellEditEnded) now queues multiple field edits
        // and calls this method for each selected record, avoiding race conditions 
        // and "already open" database errors.

        private async void EditMetadata(SoundViewModel soundViewModel, DetailPanelModel prevModel, DetailPanelModel model, bool isCheckChanging = true)
        {
            // Read before the value is set, so for filename this is the old path and the rename
            // source.
            var filePath = soundViewModel.GetFullPath();

            if (model.field == "filename")
            {
                // The extension comes from the current path, or from the sound's type when the
                // path has none. It is appended only when the value has no extension yet.
                // For example, "kick" on "a/kick.wav" becomes "kick.wav". The caller has already
                // appended an extension once, so the value reaching here usually ends in one.
                string ext = Path.GetExtension(filePath);
                if (ext == "")
                    ext = Helper.Utils.GetExtensionFromType(soundViewModel.type);
                if (Path.GetExtension(model.value.ToString()) == "")
                    model.value = model.value + ext;
            }


            // A null previous model returns after the filename is normalized but before anything
            // is written.
            if (prevModel == null)
                return;

            var dbValue = soundViewModel.GetValue(model.field);
            string prevString = dbValue != null ? dbValue.ToString() : "";
            string curString = model.value != null ? model.value.ToString() : "";

            // True when exactly one sound is selected. Only then is an unchanged value skipped;
            // with several sounds every edit goes on to SetValueWithModelChanging. Example: one
            // sound and "Rain" to "Rain" returns here.
            bool isCheckMultiSelection = ResultsViewModel.Instance.SelectedSounds.Count == 1;
            bool isCheckIsValueChanged = prevString != curString;

            if (isCheckMultiSelection && isCheckIsValueChanged == false)
                return;

            // Returns whether the model value actually changed. After a filename change,
            // GetFullPath returns the new path used as the move target.
            bool valueChange = soundViewModel.SetValueWithModelChanging(model.field, model.value);

            bool isReverted = false;
            if (model.field == "filename")
            {
                // rename file to file_name

                try
                {
                    if (File.Exists(filePath))
                    {
                        // Moves the file from the old path captured at the start to the new path
                        // built from the updated filename. A missing source file skips the move
                        // without error.
                        File.Move(filePath, soundViewModel.GetFullPath());

                        // Use the new method to refresh the path in DetailsItem using the file mapping
                        RxApp.MainThreadScheduler.Schedule(() =>
                        {
                            // Refresh the path field specifically
                            RefreshPathField(soundViewModel);
                        });
                    }
                }
                catch (Exception e)
                {
                    // On a failed move the model goes back to the previous field and value. The
                    // sound's value is restored on the UI thread, and the database and file steps
                    // below are skipped.
                    isReverted = true;
                    model.field = prevModel.field;
                    model.value = prevModel.value;

                    RxApp.MainThreadScheduler.Schedule(() =>
                    {
                        soundViewModel.SetValueWithModelChanging(model.field, model.value);

                        Utils.ShowMessage(Helper.LogEventType.Error, "File Renaming Error", e.Message);
                    });
                }
            }

            if (!isReverted && valueChange)
            {
                IDBProvider db = ((App)Avalonia.Application.Current).GetDBProvider();

                // The database update and is_edited marking happen only when the caller allows it,
                // which is the single-selection case.
                if (isCheckChanging)
                {
                    // Handle Only Database Updating without Writting the file

                    if (elvezoOptions.Instance.MetadataUCSOption.IsEditDatabaseOnly)
                    {
                        // Marks the sound as edited in the database only, since no file write
                        // happens in this mode.
                        soundViewModel.is_edited = 1;
                    }

                    Utils.DeepLogWrite($"Edit Metadata: {Environment.NewLine} Only Database {elvezoOptions.Instance.MetadataUCSOption.IsEditDatabaseOnly}{Environment.NewLine}Editing field: {model.field} with value: {model.value} for sound ID: {soundViewModel.id}");

                    // Update soundViewModel in Database
                    await db.OnUpdateSound(soundViewModel.Model);
                }

                // Only fields whose auto-complete list is already cached gain the new value.
                // Uncached fields load their list from the database when first edited with
                // auto-complete.
                if (MainWindowViewModel.Instance.AutoCompleteFieldValuesPair.ContainsKey(model.field) && !MainWindowViewModel.Instance.AutoCompleteFieldValuesPair[model.field].Contains((string)model.value))
                {
                    // Update the AutoComplete Set
                    MainWindowViewModel.Instance.AutoCompleteFieldValuesPair[model.field].Add((string)model.value);
                }

                // File write errors are logged and not shown. Any database update above has
                // already happened.
                try
                {
                    // skip apply the metadata to the files
                    if (!elvezoOptions.Instance.MetadataUCSOption.IsEditDatabaseOnly)
                    {
                        // Update soundViewModel in file
                        MainWindowViewModel.Instance.ApplyMetadata(soundViewModel.GetFullPath(), soundViewModel.id.ToString() , model.field, (string)model.value);
                    }
                }
                catch (Exception ex)
                {
                    // Handle exceptions
                    Utils.LogWrite(Helper.LogEventType.Error, ex.Message);
                }

            }
        }

        /// <summary>
        /// Updates only the first row named "path" in the displayed rows with the sound's new path.
        /// Hidden rows are not touched.
        /// </summary>
        private void RefreshPathField(SoundViewModel svm)
        {
            // Find the path field in DetailsItem and update it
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

        private async void OnCellPreparingCellForEdit(BHDataGridPreparingCellForEditEventArgs args)
        {
            var row = args.Row.DataContext as DetailPanelModel;
            if (row == null)
                return;

            // A plain text box gets its text selected and focus, and the auto-complete setup below
            // is skipped.
            var txtEditor = args.EditingElement as TextBox;
            if (txtEditor != null)
            {
                txtEditor.SelectAll();
                txtEditor.Focus();
                txtEditor.TextChanged += (ss, ee) =>
                {
                };
                return;
            }

            var autoEditor = args.EditingElement as Theme.UI.Controls.AutoCompleteBox;
            if (autoEditor != null)
            {
                // Auto-complete is never offered for filename, even when the option is on.
                if (IsAutoCompleteEditing && row.field != "filename")
                {
                    autoEditor.IsAutoComplete = true;
                    autoEditor.IsSelectAllAfterCreated = true;

                    // Autocomplete values are loaded from the database once per field and cached.
                    // If the load returns null, no items are offered.
                    if (MainWindowViewModel.Instance.AutoCompleteFieldValuesPair.ContainsKey(row.field) == false)
                    {
                        // Values are fetched at most once per field and cached on the main window.
                        // A null result leaves the field uncached, so the next edit tries again.
                        var db = ((App)Avalonia.Application.Current).GetDBProvider();
                        if (db != null)
                        {
                            var items = await db.OnGetFieldValues(row.field);
                            if (items != null)
                                MainWindowViewModel.Instance.AutoCompleteFieldValuesPair.Add(row.field, items);
                        }
                    }

                    // ToList gives the editor its own copy of the cached values.
                    if (MainWindowViewModel.Instance.AutoCompleteFieldValuesPair.TryGetValue(row.field, out var fieldValues))
                        autoEditor.ItemsSource = fieldValues.ToList();
                    else
                        autoEditor.ItemsSource = null;
                }
                else
                {
                    autoEditor.IsAutoComplete = false;
                    autoEditor.ItemsSource = null;
                }
            }

            return;
        }

        private void OnDataGrid_PointerPressed(PointerPressedEventArgs e)
        {
        }

        private void OnDataGridCell_PointerPressed(BHDataGridCellPointerPressedEventArgs e)
        {
            // The pointer point is taken relative to the event source to read which button was
            // pressed.
            var p = e.PointerPressedEventArgs.GetCurrentPoint(e.PointerPressedEventArgs.Source as Visual);
            if (p.Properties.IsRightButtonPressed == true)
            {
                var cell = e.Cell;
                if (cell != null)
                {
                    var row = e.Row;
                    if (row != null)
                    {
                        var rowModel = (DetailPanelModel)row.DataContext;
                        if (rowModel != null)
                        {
                            // A null value is shown as an empty string.
                            cell.ContextFlyout = CreateCellContextMenu(rowModel.field, rowModel.value?.ToString() ?? "");
                        }
                    }
                }
            }
            else if (p.Properties.IsLeftButtonPressed == true)
            {
                var cell = e.Cell;
                if (cell != null)
                {
                    var row = e.Row;
                    if (row != null)
                    {
                        var rowModel = (DetailPanelModel)row.DataContext;
                        if (rowModel != null && rowModel.field == "groups")
                        {
                            // for some reason XAML force the 'Primary Group' to the </Control.ContextFlyout> doesn't work
                            // so I did it here.

                            var ctx = CreateCellContextMenu(rowModel.field, rowModel.value.ToString());
                            // The groups menu is built by the Results panel. It is opened here at
                            // the pointer position when one is returned.
                            if (ctx != null)
                            {
                                ctx.ShowMode = FlyoutShowMode.Standard;
                                ctx.Placement = PlacementMode.Pointer;
                                ctx.ShowAt(cell);
                            }
                        }
                    }
                }
            }
        }

        private async void OnArtImagePointerReleasedCommand(PointerReleasedEventArgs e)
        {
            // Clicking does nothing when no art is shown.
            if (ArtImage == null)
                return;

            var filePath = string.Empty;
            // Path of the file the main window reports as current, not CurSoundViewModel.
            var row = MainWindowViewModel.Instance.GetFileInfo();
            if (row != null)
            {
                filePath = row.sFullPath;
            }

            if (string.IsNullOrEmpty(filePath) == true)
                return;

            else if (filePath.StartsWith("http"))
            {
                // url to browser for SKU and show the resource to buy on a website.          
                var sku = Helper.Utils.GetSKUFromUrl(filePath);
                // Only SKUs containing "-" and ending in "-000" are looked up, and only once the
                // free catalog list is loaded. A matching entry with a non-empty link is opened.
                if (sku.Contains("-") && sku.EndsWith("-000") && NodeTreeViewModel.Instance.FreeCPs != null)
                {
                    var cp = NodeTreeViewModel.Instance.FreeCPs.Where(x => x.sku == sku).FirstOrDefault();
                    if (cp != null && cp.website_link != null && cp.website_link.Length > 0)
                        Utils.OpenUrl(cp.website_link);
                }
                return;
            }
            else if (!File.Exists(filePath))
                return;


            // Only a left-button release on the image itself can start removal.
            if (e.Source is Image clickedImage)
            {

                if (e.GetCurrentPoint(clickedImage).Properties.PointerUpdateKind == PointerUpdateKind.LeftButtonReleased)
                {
                    // Playback is stopped, BASS is shut down and the first stream is freed before
                    // the file's tag is rewritten.
                    SoundPlayer.Instance.Stop();
                    SoundPlayer.Instance.KillBASS();
                    Bass.BASS_ChannelStop(SoundPlayer.Instance.Streams[0]);
                    Bass.BASS_StreamFree(SoundPlayer.Instance.Streams[0]);

                    var result = await Utils.ShowQuestion("Remove Embedded Image?", "The set image will be wiped from the ID3 chunk where it's currently stored.");
                    if (result != ContentDialogResult.Primary)
                        return;

                    try
                    {
                        // Removal proceeds only when the art came from an embedded ID3 picture
                        // (flag 1). A beside-the-file image, a SKU image or an unknown source each
                        // stop here.
                        if (artImageFlag == 0)
                        {
                            Utils.ShowInfoMessage(LogEventType.Warning, "Remove Art Image:", "Please change the image file in the same directory that has the same name as this [filename].\n" + row.sFullPath);
                            return;
                        }
                        else if (artImageFlag > 1)
                        {
                            Utils.ShowInfoMessage(LogEventType.Error, "Remove Art Image:", "It's not possible to change or remove the image of a CloudBased file.\n" + row.sFullPath);
                            return;
                        }
                        else if (artImageFlag == -1)
                        {
                            return;
                        }

                        // The success mark appears only when the picture was removed. The art is
                        // re-read either way.
                        if (Utils.ID3RemoveCoverImage(filePath))
                            Utils.SetMark("Image Removed!");

                        // Set ArtImage
                        if (row != null)
                        {
                            ReadImageFromFile(row, (bitmap) =>
                            {
                                // Update the UI on the main thread
                                RxApp.MainThreadScheduler.Schedule(() =>
                                {
                                    if (bitmap != null)
                                    {
                                        // A null result from the re-read keeps the previous image,
                                        // because only non-null bitmaps are assigned.
                                        Instance.ArtImage = bitmap;
                                    }
                                });
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        Utils.ShowMessage(LogEventType.Error, "Remove Art Image:", ex.Message);
                    }
                    return;
                }

            }
        }

        #region Context Menu

        private FAMenuFlyout CreateCellContextMenu(string field, string value)
        {
            // The groups field gets the Results panel's group menu instead of the copy/search
            // items.
            if (field == "groups")
            {
                return ResultsViewModel.Instance.CreateGroupCellContextMenu();
            }
            else
            {
                if (field == "length")
                {
                    // Length is replaced by the raw model value, so copy and search use that and
                    // not the text shown in the grid.
                    value = CurSoundViewModel.Model.length.ToString();
                }

                var result = new FAMenuFlyout();
                result.Placement = PlacementMode.Right;
                result.ShowMode = FlyoutShowMode.Standard;

                var ctxList = new List<MenuFlyoutItemBase>();
                var mnuItem = new MenuFlyoutItem() { Text = String.Format("Copy Value: '{0}'", value) };
                mnuItem.Click += (s, e) => { Services.Clipboard.Copy(value); };
                ctxList.Add(mnuItem);
                ctxList.Add(new MenuFlyoutSeparator());
                // Creating a search block is offered only above Base; copy and direct search are
                // available to all.
                if (Version > VersionControl.Base)
                {
                    mnuItem = new MenuFlyoutItem() { Text = String.Format("Create Search Block for [{0}]: '{1}'", field, value) };
                    mnuItem.Click += (s, e) =>
                    {
                        SearchBarViewModel.Instance.NewSearchBlock(field, value);
                    };
                    ctxList.Add(mnuItem);
                }

                // Direct search replaces all existing search blocks with this single block before
                // running it.
                mnuItem = new MenuFlyoutItem() { Text = String.Format("Search [{0}] for '{1}'", field, value) };
                mnuItem.Click += (s, e) =>
                {
                    SearchBarViewModel.Instance.RemoveAllSearchBlock();
                    SearchBarViewModel.Instance.NewSearchBlock(field, value);
                    ResultsViewModel.Instance.DoSearch();
                };
                ctxList.Add(mnuItem);

                result.ItemsSource = ctxList;
                return result;
            }
        }

        #endregion

        internal void SetData(List<DetailPanelModel> items)
        {
            // The list is kept by reference, so RefreshItems changes such as path substitution are
            // written into the caller's rows.
            _OriginalItems = items;
            RefreshItems();
        }

        public void RefreshItems()
        {
            if (_OriginalItems == null)
                return;

            // Set once subcategory has been inserted right after category, so the row's own later
            // position is skipped.
            var bSkipSubcategory = false;

            DetailsItem.Clear();
            foreach (var item in _OriginalItems)
            {
                if (item.field == "subcategory" && bSkipSubcategory)
                    continue;

                if (item.field == "folder" || item.field == "path")
                {
                    // The substituted path is written back into the original row, so each refresh
                    // runs substPath on the already-substituted value.
                    item.value = MainWindowViewModel.Instance.substPath(item.value.ToString());
                }

                // User-defined display shows a row only when its field is marked visible, whatever
                // its value, including empty ones.
                if (IsUserDefinedDisplay)
                {
                    var userField = FieldItems.Where(x => x.Name == item.field).FirstOrDefault();
                    if (userField != null && userField.IsVisible == true)
                    {
                        // In user-defined display this originator string is blanked
                        // (case-insensitive), not hidden. Default display drops the row instead.
                        if (item.field == "originator" && item.value != null && item.value.ToString().ToLower() == "soundminer")
                        {
                            item.value = "";
                        }

                        if (item.field == "coding_history" && item.value != null && item.value.ToString().ToLower() == "soundminer")
                        {
                            item.value = "";
                        }

                        DetailsItem.Add(item);
                        if (item.field == "category")
                        {
                            var subcategoryItem = _OriginalItems.Where(x => x.field == "subcategory").FirstOrDefault();
                            var userSubCategoryField = FieldItems.Where(x => x.Name == "subcategory").FirstOrDefault();
                            // Subcategory is pulled in right after category only if it is also
                            // marked visible.
                            if (subcategoryItem != null && userSubCategoryField != null && userSubCategoryField.IsVisible == true)
                            {
                                DetailsItem.Add(subcategoryItem);
                                bSkipSubcategory = true;
                            }
                        }
                    }
                }
                else if (item.field == "originator" && item.value != null && item.value.ToString().ToLower() == "soundminer")
                    continue;

                else if (item.field == "coding_history" && item.value != null && item.value.ToString().ToLower() == "soundminer")
                    continue;

                else if (item.field == "groups")
                {
                    // In default display, groups is shown even when empty or null.
                    DetailsItem.Add(item);
                }

                // BEXT & MINFEED fields:
                else if (item.value != null && item.value as string != null && ((string)item.value).Length > 0)
                {
                    // Skip timecode with 00:00:00 value

                    if (item.field == "timecode" && (string)item.value == "00:00:00")
                        continue;

                    DetailsItem.Add(item);
                    if (item.field == "category")
                    {
                        var subcategoryItem = _OriginalItems.Where(x => x.field == "subcategory").FirstOrDefault();
                        // Subcategory follows category only when it holds a non-empty string.
                        if (subcategoryItem != null && subcategoryItem.value as string != null && ((string)subcategoryItem.value).Length > 0)
                        {
                            DetailsItem.Add(subcategoryItem);
                            bSkipSubcategory = true;
                        }
                    }
                }
                // Non-BEXT Fields:
                else if (item.value != null)
                {
                    // Numeric values are shown even when zero. A value of any other non-string
                    // type is not shown in default display.
                    if (item.value is long || item.value is int || item.value is double || item.value is float)
                    {
                        DetailsItem.Add(item);
                    }
                }
                continue;
            }
        }

        public Bitmap? ReadImageForCPM(string sku)
        {
            // Maps the SKU to a local image path; null when no file exists there.
            var path = Utils.GetImagePathFromSKU(sku);
            if (File.Exists(path) == false)
                return null;

            return new Bitmap(path);
        }

        /// <summary>
        /// Embeds the image as the file's ID3 cover. It refuses files that have a same-named image
        /// beside them, have a SKU in the database, or have an https path. It returns true only
        /// when the cover was set.
        /// </summary>
        public bool WritePictureInFile(string imagePath, SoundViewModel row)
        {
            var filePath = row.sFullPath;
            int imageFlag = -1;

            if (File.Exists(filePath) == false || File.Exists(imagePath) == false)
                return false;

            try
            {
                SoundPlayer.Instance.Stop();

                string fallbackFilePath = row.sFullPath;
                // Same base path as the sound file without extension; .png, .jpg and .jpeg
                // versions beside it block writing.
                string pngOrJpegFile = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(fallbackFilePath), System.IO.Path.GetFileNameWithoutExtension(fallbackFilePath));
                if ((File.Exists(pngOrJpegFile + ".png")) ||
                    (File.Exists(pngOrJpegFile + ".jpg")) ||
                    (File.Exists(pngOrJpegFile + ".jpeg")))
                {
                    imageFlag = 0;
                }
                else
                {
                    string db_fullPath = elvezoOptions.Instance.MainOption.LastDBItem.FullPath;
                    // A non-empty SKU in the last opened database gives flag 2, and an https path
                    // gives 3; either one refuses the write.
                    string db_sku = DBUtils.GetSKUFromId(db_fullPath, row.id.ToString());
                    if (db_sku != null && db_sku.Length > 0)
                    {
                        imageFlag = 2;
                    }
                    if (fallbackFilePath.StartsWith("https"))
                    {
                        imageFlag = 3;
                    }
                }

                if (imageFlag == 0)
                {
                    Utils.ShowInfoMessage(LogEventType.Information, "Write Art Image", "Please change the image file in the same directory to change the image.\n" + row.sFullPath);
                    return false;
                }
                else if (imageFlag > 1)
                {
                    Utils.ShowInfoMessage(LogEventType.Information, "Write Art Image", "Impossible to change the image of the Cloud file.\n" + row.sFullPath);
                    return false;
                }

                if (Utils.ID3SetCoverImage(filePath, imagePath))
                {
                    // When iXML editing is enabled and the file is not FLAC, the iXML tail is
                    // rewritten after the cover is set.
                    if (elvezoOptions.Instance.MainOption.IsEditiXMLEnable && !Utils.isFlacFile(filePath))
                    {
                        // Update the iXML Tail
                        WriteiXMLTailForSelectedItem(row);
                    }

                    // Set ArtImage
                    if (row != null)
                    {
                        // The art is re-read after writing, so the panel shows the embedded
                        // picture.
                        ReadImageFromFile(row, (bitmap) =>
                        {
                            // Update the UI on the main thread
                            RxApp.MainThreadScheduler.Schedule(() =>
                            {
                                if (bitmap != null)
                                {
                                    Instance.ArtImage = bitmap;
                                }
                            });
                        });
                    }
                }
                else
                {
                    // A failed embed returns false without re-reading the art.
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
            return false;
        }

        public void ReadImageFromFile(SoundViewModel row, Action<Bitmap?> completedAction)
        {
            // Runs on the task pool, and the callback is invoked there. Callers therefore schedule
            // UI updates onto the main thread themselves. artImageFlag and the tooltip are also
            // set from this thread.
            RxApp.TaskpoolScheduler.Schedule(() =>
            {
                artImageFlag = -1;
                if (row == null)
                {
                    completedAction?.Invoke(null);
                    return;
                }
                string filePath = row.sFullPath;
                ArtImageToolTip = "Click to Remove the set Image.";

                // Example: "/a/kick.wav" gives "/a/kick", and the files .png, .jpg and .jpeg are
                // tried in that order, so the first one found wins over any embedded art.
                string pngOrJpegFile = Path.Combine(Path.GetDirectoryName(filePath), Path.GetFileNameWithoutExtension(filePath));

                //   Drop Image as priority
                if (File.Exists(pngOrJpegFile + ".png"))
                {
                    artImageFlag = 0;
                    completedAction?.Invoke(new Bitmap(pngOrJpegFile + ".png"));
                    return;
                }
                else if (File.Exists(pngOrJpegFile + ".jpg"))
                {
                    artImageFlag = 0;
                    completedAction?.Invoke(new Bitmap(pngOrJpegFile + ".jpg"));
                    return;
                }
                else if (File.Exists(pngOrJpegFile + ".jpeg"))
                {
                    artImageFlag = 0;
                    completedAction?.Invoke(new Bitmap(pngOrJpegFile + ".jpeg"));
                    return;
                }

                try
                {
                    // Local paths read the embedded ID3 picture. Paths starting with "http" look
                    // up a SKU image.
                    if (!filePath.StartsWith("http"))
                    {
                        byte[] bcm = Utils.ID3GetCoverImage(filePath, out string mime);
                        if (bcm != null)
                        {
                            using (MemoryStream ms = new MemoryStream(bcm))
                            {
                                Bitmap artImage;
                                artImage = new Bitmap(ms);
                                if (artImage != null)
                                {
                                    artImageFlag = 1;
                                    completedAction?.Invoke(artImage);
                                    return;
                                }
                            }
                        }
                    }
                    else
                    {
                        string sku = Helper.Utils.GetSKUFromUrl(filePath);
                        if (sku != null && sku.Length > 0)
                        {
                            Bitmap? artImage = ReadImageForCPM(sku);
                            if (artImage != null)
                            {
                                // route for detailsview action change
                                ArtImageToolTip = "Click to visit site";
                                // Flag 2 and the visit-site tooltip route a later image click to
                                // the website lookup instead of removal.
                                artImageFlag = 2;
                                completedAction?.Invoke(artImage);
                                return;
                            }
                        }
                    }
                }
                catch { }

                // Reached when no source produced an image or any step threw; the callback
                // receives null.
                completedAction?.Invoke(null);
                return;
            });
        }

        public void ReadImageFromPSE(PSESoundViewModel row, Action<Bitmap?> completedAction)
        {
            // Artwork is cached on disk by the file name in the URL path, and downloaded only when
            // no cached copy exists.
            RxApp.TaskpoolScheduler.Schedule(async () =>
            {
                if (row.artworkUrl != null && row.artworkUrl.Length > 0)
                {
                    try
                    {
                        // Extract the file name from the artworkUrl
                        Uri uri = new Uri(row.artworkUrl);
                        var path = uri.AbsolutePath;
                        // For a URL whose path ends in /img/cover.jpg, the cache file is cover.jpg
                        // in the app's PSE images folder. The same name from different URLs shares
                        // one cache file.
                        var fileName = Path.GetFileName(path);
                        var ext = Path.GetExtension(fileName);

                        string savedFilePath = Path.Combine(Helper.Utils.GetAppPSEImagesPath(), fileName);

                        if (File.Exists(savedFilePath))
                        {
                            completedAction((new Bitmap(savedFilePath)));
                            return;
                        }

                        // Download the image if it doesn't exist
                        using (var httpClient = new HttpClient())
                        {
                            try
                            {
                                byte[] output;
                                // The downloaded bytes are written to the cache first, and the
                                // bitmap is then loaded from the saved file.
                                byte[] imageBytes = await httpClient.GetByteArrayAsync(row.artworkUrl);
                                output = imageBytes;

                                // Save the downloaded image to the specified folder
                                await File.WriteAllBytesAsync(savedFilePath, output);
                                if (File.Exists(savedFilePath) == true)
                                {
                                    completedAction((new Bitmap(savedFilePath)));
                                    return;
                                }
                            }
                            catch (Exception ex)
                            {
                                // Handle errors (e.g., invalid URL, network issues)
                                Console.WriteLine("Failed to download image: " + ex.Message);
                            }
                        }
                    }
                    catch
                    {
                    }
                }

                // Reached with no artwork URL, a bad URL or a failed download. The callback
                // receives null on the task pool thread.
                completedAction(null);
                return;
            });
        }

        public void ReadImageFromSES(SESSoundViewModel row, Action<Bitmap?> completedAction)
        {
            // Same cache-then-download flow as ReadImageFromPSE, using the SES images folder.
            RxApp.TaskpoolScheduler.Schedule(async () =>
            {
                if (row.artworkUrl != null && row.artworkUrl.Length > 0)
                {
                    try
                    {
                        // Extract the file name from the artworkUrl
                        Uri uri = new Uri(row.artworkUrl);
                        var path = uri.AbsolutePath;
                        var fileName = Path.GetFileName(path);
                        var ext = Path.GetExtension(fileName);

                        string savedFilePath = Path.Combine(Helper.Utils.GetAppSESImagesPath(), fileName);

                        if (File.Exists(savedFilePath))
                        {
                            completedAction((new Bitmap(savedFilePath)));
                            return;
                        }

                        // Download the image if it doesn't exist
                        using (var httpClient = new HttpClient())
                        {
                            try
                            {
                                byte[] output;
                                byte[] imageBytes = await httpClient.GetByteArrayAsync(row.artworkUrl);

                                output = imageBytes;


                                // Save the downloaded image to the specified folder
                                await File.WriteAllBytesAsync(savedFilePath, output);
                                if (File.Exists(savedFilePath) == true)
                                {
                                    completedAction((new Bitmap(savedFilePath)));
                                    return;
                                }
                            }
                            catch (Exception ex)
                            {
                                // Handle errors (e.g., invalid URL, network issues)
                                Console.WriteLine("Failed to download image: " + ex.Message);
                            }
                        }
                    }
                    catch
                    {

                    }
                }

                // Null covers a missing URL, a parse failure and a download or save failure alike.
                completedAction(null);
                return;
            });
        }

        public bool WriteiXMLTailForSelectedItem(SoundViewModel row)
        {
            // The path is built with Path.Combine, as elsewhere.
            string filePath = Path.Combine(row.sFolder, row.filename);
            // The row id must have a value. It is passed to FillFromResults as an int.
            long? CurrentRow = row.id;

            using (iXMLTailWriter w = new iXMLTailWriter(MainWindowViewModel.Instance.isLocalCloud))
            {
                // When the file cannot be opened nothing is written and the method returns false;
                // otherwise it returns the result of Write.
                if (w.Open(filePath))
                {
                    w.FillFromResults((int)CurrentRow!.Value);
                    return w.Write();
                }
            }

            return false;
        }

        public void HandleDragEnterForImage(DragEventArgs e)
        {
            // Free and below cannot drop images; the drag is refused.
            if (MainWindowViewModel.Instance.Version <= VersionControl.Free)
            {
                e.DragEffects = DragDropEffects.None;
                return;
            }

            var ritems = MainWindowViewModel.Instance.GetFilesInfo(fullInfo: false);
            if (ritems == null || ritems.Count == 0)
                return;

            // A single selected file that no longer exists refuses the drag. With several
            // selected, missing files are not checked here.
            if (ritems.Count == 1)
            {
                var filePath = ritems[0].sFullPath;
                if (!File.Exists(filePath))
                {
                    e.DragEffects = DragDropEffects.None;
                    return;
                }
            }

            bool isDisplayPic = true;

            string allowExtenstion = ".png,.jpg,.jpeg";
            var files = e.Data.GetFileNames();
            if (files != null)
            {
                if (files.Count() > 1)
                {
                    isDisplayPic = false;
                }
                else
                {
                    FileInfo fInfo = new FileInfo(files.First());
                    // An accepted image extension shows the placeholder from the Assets folder as
                    // a preview while hovering. The extension test is a substring check against
                    // the comma-separated list.
                    if (allowExtenstion.Contains(fInfo.Extension.ToLower()) && !string.IsNullOrEmpty(fInfo.Extension))
                    {
                        isDisplayPic = true;

                        var exePath = AppDomain.CurrentDomain.BaseDirectory;
                        var monalisaJpgPath = Path.Combine(exePath, "Assets");
                        monalisaJpgPath = Path.Combine(monalisaJpgPath, "monaLisa.jpg");
                        var bitmap = new Bitmap(monalisaJpgPath);
                        ArtImage = bitmap;
                    }
                    else
                    {
                        isDisplayPic = false;
                    }
                }

                // Multiple files or an unsupported extension restore the current file's art and
                // refuse the drag.
                if (isDisplayPic == false)
                {
                    if (ritems[0] != null)
                    {
                        ReadImageFromFile(ritems[0], (bitmap) =>
                        {
                            // Update the UI on the main thread
                            RxApp.MainThreadScheduler.Schedule(() =>
                            {
                                if (bitmap != null)
                                {
                                    Instance.ArtImage = bitmap;
                                }
                            });
                        });
                    }

                    e.DragEffects = DragDropEffects.None;
                    return;
                }

                // Copy effect only when exactly one acceptable image file is being dragged.
                e.DragEffects = DragDropEffects.Copy;
            }
        }

        public void HandleImageDrop(DragEventArgs e)
        {
            if (MainWindowViewModel.Instance.Version <= VersionControl.Free)
            {
                e.DragEffects = DragDropEffects.None;
                return;
            }

            var ritems = MainWindowViewModel.Instance.GetFilesInfo(fullInfo: false);
            // ritems is dereferenced before any null check, so GetFilesInfo is expected to return
            // a list here.
            if (ritems.Count > 0)
            {
                foreach (var item in ritems)
                {
                    // A drop is refused when any selected path sits in a synced cloud folder whose
                    // sync process is running. Playback pauses and a message explains why.
                    if (item.sFullPath.ToLower().Contains("dropbox") && Utils.IsProcessRunnning("Dropbox") ||
                        item.sFullPath.ToLower().Contains("google drive") && Utils.IsProcessRunnning("googledrivesync"))
                    {
                        SoundPlayer.Instance.Pause();
                        Utils.ShowMessage(LogEventType.Information, "Adding Images is NOT allowed for files in Dropbox, Google Drive to avoid sync issues.\r\n\r\nVery Bad results can happen including files being deleted....8(",
                            "TIP: You can disable these processes to allow adding images if you need to.");
                        return;
                    }
                }
            }
            
            bool writeFile = true;
            int countAdded = 0;
            string allowExtenstion = ".png,.jpg,.jpeg";
            var files = e.Data.GetFileNames();
            if (files != null)
            {
                if (files.Count() > 1)
                {
                    // Several dropped files are never written; the current art is restored below.
                    writeFile = false; // NO DRAGGING MULTIPLES.  POWERUSERS ONLY
                }
                else
                {
                    FileInfo fInfo = new FileInfo(files.First());
                    // The extension must match one of ".png,.jpg,.jpeg" exactly.
                    if (allowExtenstion.Split(',').Contains(fInfo.Extension.ToLower()))
                    {
                        if (ritems != null)
                        {
                            var rowsCount = ritems.Count;
                            // Fewer than five selected files are written synchronously on the UI
                            // thread; five or more go through the progress dialog path.
                            if (rowsCount < 5)
                            {
                                foreach (var item in ritems)
                                {
                                    if (WritePictureInFile(files.First(), item))
                                    {
                                        countAdded += 1;
                                    }
                                }
                                // Example: 3 files with 2 successful writes gives false, so the
                                // art is re-read below instead of showing the success mark.
                                writeFile = (countAdded == ritems.Count);
                            }
                            else
                            {
                                var currentRow = 0;

                                MainWindowViewModel.Instance.ShowProgressDialog("Adding Image...", "Adding '", "Please Wait...");
                                RxApp.TaskpoolScheduler.Schedule(() =>
                                {
                                    foreach (var item in ritems)
                                    {
                                        // Percent before processing the row, rounded down after
                                        // adding 0.05: with 10 rows, the row at index 3 shows
                                        // (int)(30.05) = 30.
                                        var currentPercent = (int)(100.0 * currentRow / rowsCount + 0.05);
                                        currentRow++;
                                        var baseName = Path.GetFileName(item.sFullPath);
                                        MainWindowViewModel.Instance.ChangeProgressDialogMsg("Adding: " + baseName);
                                        MainWindowViewModel.Instance.ChangeProgressDialogValue(currentPercent);

                                        RxApp.MainThreadScheduler.Schedule(() =>
                                        {
                                            // Each write runs on the UI thread, while the loop
                                            // itself only queues the writes and updates progress
                                            // from the task pool.
                                            if (WritePictureInFile(files.First(), item))
                                            {
                                                countAdded += 1;
                                            }
                                        });
                                        
                                    }

                                    // This runs on the UI thread after the writes scheduled above,
                                    // so countAdded is complete and only touched on that thread.
                                    RxApp.MainThreadScheduler.Schedule(() =>
                                    {
                                        MainWindowViewModel.Instance.HideProgressDialog();
                                        // The result is decided here, after the writes queued
                                        // above, and is not seen by the code after the return
                                        // below.
                                        writeFile = (countAdded == ritems.Count);
                                        if (writeFile)
                                        {
                                            Utils.SetMark("Image Embedded in File");
                                        }
                                        else if (ritems[0] != null)
                                        {
                                            ReadImageFromFile(ritems[0], (bitmap) =>
                                            {
                                                RxApp.MainThreadScheduler.Schedule(() =>
                                                {
                                                    if (bitmap != null)
                                                    {
                                                        Instance.ArtImage = bitmap;
                                                    }
                                                });
                                            });
                                        }
                                    });
                                });
                                // The background path finishes on its own, so the shared ending
                                // below is skipped.
                                return;
                            }
                        }
                        else
                        {
                            writeFile = false;
                        }
                    }
                    else
                    {
                        writeFile = false;
                    }
                }

                // Any failed or refused drop restores the current file's art from disk and marks
                // the drop as not accepted.
                if (writeFile == false)
                {
                    if (ritems != null && ritems[0] != null)
                    {
                        ReadImageFromFile(ritems[0], (bitmap) =>
                        {
                            // Update the UI on the main thread
                            RxApp.MainThreadScheduler.Schedule(() =>
                            {
                                if (bitmap != null)
                                {
                                    Instance.ArtImage = bitmap;
                                }
                            });
                        });
                    }

                    e.DragEffects = DragDropEffects.None;
                    return;
                }

                // Reached when every selected file received the image in the synchronous path.
                Utils.SetMark("Image Embedded in File");
            }
        }
    }
}
