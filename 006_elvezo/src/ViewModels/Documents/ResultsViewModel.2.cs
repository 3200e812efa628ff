/*
 * Handles the user's interaction with the results grid. Cell editing is gated by permission and
 * edit rules; a committed edit can rename the file, update the database, write metadata and extend
 * autocomplete lists. Selection changes reset playback, waveform and marker state and refill the
 * Details panel. Pointer handlers track mouse state that turns a far enough left-button drag into
 * a drag-and-drop of ids, store ids or files. State is passed between handlers through shared
 * fields: the pre-edit snapshot (begin edit to edit ended), the press position and pointer status
 * (press to move), and flags such as bPreventPlay, IsDnDFromResults and _isGroupContextMenuOpened
 * that tell a later selection event to skip its work.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using elvezo.Database;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.Model.Enums;
using elvezo.Model.Services;
using elvezo.Models;
using elvezo.Models.Tools;
using elvezo.Services;
using elvezo.ViewModels.Tools;
using elvezo.WPFSoundVisualizationLib;
using CommunityToolkit.Mvvm.Messaging;
using Dock.Model.Mvvm.Controls;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using static elvezo.Model.GeneralDataService;
using AvaloniaPixelSize = Avalonia.PixelSize;
using AvaloniaPoint = Avalonia.Point;
using Environment = System.Environment;
using StringType = System.String;

namespace elvezo.ViewModels.Documents
{
    public partial class ResultsViewModel : Document
    { 
        // ── Data Grid Editing ─────────────────────────────────────────────────

        // Determines whether a single cell is editable based on user permissions and the cell edit rules
        private void OnDataGridCanCellEditing(BHDataGridBeginningEditEventArgs args)
        {
            // Check operation permissions first
            if (!UserSessionManager.Instance.CanPerformOperation(OperationType.EditMetadata))
            {
                // Without EditMetadata permission the user sees the reason, and the edit is
                // cancelled before any cell rule is checked.
                string denyReason = UserSessionManager.Instance.GetPermissionDeniedMessage(OperationType.EditMetadata);
                Utils.ShowInfoMessage(LogEventType.Information, "Permission Denied:", denyReason);
                args.Cancel = true;
                return;
            }

            // EditingEventArgs is a KeyEventArgs only when a key started the edit, so a
            // mouse-started edit leaves isTabKey false; CanEditCell receives it so Tab navigation
            // into a cell can be judged separately.
            bool isTabKey = false;
            KeyEventArgs keyEventArgs = args.EditingEventArgs as KeyEventArgs;
            if (keyEventArgs != null && keyEventArgs.Key == Key.Tab)
                isTabKey = true;

            // Rows not bound to a SoundViewModel can never be edited.
            SoundViewModel soundVM = args.Row.DataContext as SoundViewModel;
            if (soundVM == null)
            {
                args.Cancel = true;
            }
            else
            {
                // The column header text is used as the field name for both GetValue and
                // CanEditCell, so a header must match its field name for its cells to be editable.
                string field = args.Column.Header as string;
                object value = soundVM.GetValue(field);
                bool canEdit = MainWindowViewModel.Instance.CanEditCell(field, value, soundVM, isTabKey);
                args.Cancel = !canEdit;
            }
        }

        /// <summary>
        /// Snapshots the row into _PrevSoundViewModel before editing starts;
        /// OnDataGridCellEditEnded compares against this snapshot, renames from its path and
        /// restores from it on cancel, so this must run first. Playback is paused for the duration
        /// of the edit.
        /// </summary>
        private void OnDataGridBeginningEdit(BHDataGridBeginningEditEventArgs args)
        {
            elvezo.Services.SoundPlayer.Instance.Pause();

            SoundViewModel vm = args.Row.DataContext as SoundViewModel;
            string field = args.Column.Header as string;
            string value = vm.GetValue(field) as string;
            // A new SoundViewModel is built from the row's Model so the snapshot keeps the
            // pre-edit values (including the full filename) while the row is changed.
            _PrevSoundViewModel = new SoundViewModel(vm.Model);
            if (field == "filename")
            {
                // The user edits only the base name: "door.wav" is shown as "door", and the
                // extension is put back when the edit ends.
                vm.SetValue(field, Path.GetFileNameWithoutExtension(value));
            }
        }

        // Handles post-edit actions for a cell: file rename, database update, ucsmetadata sync,
        // and autocomplete list update.
        private async void OnDataGridCellEditEnded(BHDataGridCellEditEndedEventArgs args)
        {
            SoundViewModel vm = args.Row.DataContext as SoundViewModel;
            string field = args.Column.Header as string;
            string value = vm.GetValue(field) as string;
            // The source path comes from the snapshot, because the row may already hold the new
            // filename.
            string srcPath = _PrevSoundViewModel.GetFullPath();

            // Cancel writes the snapshot value back, which also undoes the extension strip done
            // when editing began ("door" becomes "door.wav" again).
            if (args.EditAction == BHDataGridEditAction.Cancel)
            {
                string prevVal = _PrevSoundViewModel.GetValue(field) as string;
                vm.SetValue(field, prevVal);
                return;
            }

            if (field == "filename")
            {
                // With no extension typed, the source file's extension is re-appended, or one
                // derived from the sound's type when the source has none: "door_close" with source
                // "door.wav" becomes "door_close.wav". A typed extension such as "door_close.mp3"
                // is kept as is.
                if (Path.GetExtension(value).Length == 0)
                {
                    string srcExtension = Path.GetExtension(srcPath);
                    if (srcExtension == "")
                        srcExtension = Utils.GetExtensionFromType(_PrevSoundViewModel.type);

                    value = value + srcExtension;
                    vm.SetValue(field, value);
                }
            }

            // Work happens only when the string form of the value changed, so retyping the same
            // text causes no rename, database write or metadata write.
            if (_PrevSoundViewModel != null && _PrevSoundViewModel.GetValue(field).ToString() != vm.GetValue(field).ToString())
            {
                bool bRenameError = false;
                if (field == "filename")
                {
                    try
                    {
                        // The move runs only when the source file exists; a missing file skips the
                        // rename but the database update below still runs, since bRenameError
                        // stays false.
                        if (File.Exists(srcPath))
                            File.Move(srcPath, vm.GetFullPath());
                    }
                    catch (Exception ex)
                    {
                        // A failed move puts the old filename back into the row and skips the
                        // database and metadata updates, so the row and database keep matching the
                        // file on disk.
                        bRenameError = true;
                        vm.SetValue(field, _PrevSoundViewModel.GetValue(field));
                        Utils.ShowMessage(LogEventType.Warning, "File Renaming Error", ex.Message);
                    }
                }

                if (!bRenameError)
                {
                    IDBProvider dbp = ((App)(global::Avalonia.Application.Current)).GetDBProvider();
                    if (dbp != null)
                    {
                        // In database-only mode the row is flagged as edited before saving, and
                        // the file metadata step below is skipped.
                        if (elvezoOptions.Instance.MetadataUCSOption.IsEditDatabaseOnly == true)
                            vm.is_edited = 1;

                        Utils.DeepLogWrite("Edit Metadata: " + Environment.NewLine +
                            $" Only Database {elvezoOptions.Instance.MetadataUCSOption.IsEditDatabaseOnly}" + Environment.NewLine +
                            $"Editing field: {field} with value: {value} for sound ID: {vm.id}");

                        // The database update is awaited before the Details panel is refilled, so
                        // the panel shows the saved model.
                        await dbp.OnUpdateSound(vm.Model);
                        FillDetailsPanel(vm);

                        // A new value is added to that field's autocomplete list only when the
                        // field has a list and the value is not yet in it, so duplicates are not
                        // added.
                        if (MainWindowViewModel.Instance.AutoCompleteFieldValuesPair.ContainsKey(field))
                        {
                            if (!MainWindowViewModel.Instance.AutoCompleteFieldValuesPair[field].Contains(value))
                                MainWindowViewModel.Instance.AutoCompleteFieldValuesPair[field].Add(value);
                        }

                        try
                        {
                            // Metadata is written into the file only when edits are not
                            // database-only; a failure here is logged as a warning and does not
                            // undo the database update already made.
                            if (!elvezoOptions.Instance.MetadataUCSOption.IsEditDatabaseOnly)
                            {
                                MainWindowViewModel.Instance.ApplyMetadata(vm.GetFullPath(), vm.id.ToString(), field, value);
                            }
                        }
                        catch (Exception e)
                        {
                            Utils.LogWrite(LogEventType.Warning, e.Message);
                        }
                    }
                }
            }
        }

        private void OnDataGridCellEditEnding(BHDataGridCellEditEndingEventArgs args)
        {
        }

        // ── Misc Event Handlers ───────────────────────────────────────────────

        public override void OnBadgeClick()
        {
            MainWindowViewModel.Instance.ClearDimmed();
        }

        private void OnDataGridResult_KeyUp(KeyEventArgs e)
        {
            // On macOS key-ups are left to other handlers; elsewhere every key-up reaching this
            // handler is marked handled below.
            if (Utils.IsMacOS())
                return;

            // Only this key clears the artwork from the Details panel.
            if (e.Key == Key.FnDownArrow)
            {
                ResultsViewModel.Instance.ClearArtImageFromPanel();
            }
            // Handled is set for every key, not only the one checked above, which stops further
            // routing of the key-up.
            e.Handled = true;
        }

        // Sets a random row selection in the data grid, scrolling it into view if needed
        public void OnRandomPlay()
        {
            // An empty table or an unattached grid leaves the selection unchanged.
            if (SoundTable.Count == 0)
                return;

            if (DataGrid == null)
                return;

            // The main window is switched to the playback tab and the Wwise recall and cloud
            // preview modes are turned off before the new row is selected.
            MainWindowViewModel.Instance.IsWwiseRecall = false;
            MainWindowViewModel.Instance.IsPreviewCloud = false;
            MainWindowViewModel.Instance.TabState = TabStateEnum.PlayBack;

            DataGrid.IsKeyMouseDown = false;

            // Next's upper bound is exclusive, so with 5 rows the index is 0 to 4.
            int newIndex = RandomNumber(0, SoundTable.Count);
            if (newIndex >= 0 && newIndex < SoundTable.Count)
            {
                SoundViewModel vm = SoundTable[newIndex];

                if (DataGrid != null && !DataGrid.IsSlotOutOfBounds(newIndex))
                {
                    // The row is scrolled into view only when its slot is within the grid's
                    // bounds; setting SelectedItem then raises the selection-changed handlers,
                    // which start playback of the row.
                    DataGrid.ScrollSlotIntoView(0, newIndex, false, false);
                }
                DataGrid.SelectedItem = vm;
            }
        }

        /// <summary>
        /// Each call creates a new Random seeded from the low 32 bits of the current tick count and
        /// returns a value with min &lt;= n &lt; max.
        /// </summary>
        private int RandomNumber(int min, int max)
        {
            return new Random((int)DateTime.Now.Ticks).Next(min, max);
        }

        // ── Folder Navigation ─────────────────────────────────────────────────

        // Loads the containing folder of the currently selected file into the result grid.
        public void ShowFolderContents(SoundViewModel sound = null)
        {
            // Without an argument, the method acts only when exactly one row is selected.
            if (sound == null)  
            {
                if (SelectedSounds == null || SelectedSounds.Count != 1) 
                    return;
                sound = SelectedSounds[0];
            }
            
            string path = sound.GetFullPath();
            // Encrypted or http (cloud) paths have no local folder to list, so nothing happens.
            if (Encryption.IsEncrypt(path) || path.StartsWith("http")) return;
            SearchBarViewModel.Instance.IsEditMode = false;
            SearchBarViewModel.Instance.SearchWord = "";
            // The search word is cleared and _showFolderContents holds the folder only for this
            // one DoSearch call; it is reset to empty right after.
            _showFolderContents = Path.GetDirectoryName(path);
            DoSearch(false);
            _showFolderContents = "";
        }

        /// <summary>
        /// Opens the system folder view for a single selected sound, pausing playback first; cloud
        /// items only show a notice.
        /// </summary>
        public void OpenContainingFolder()
        {
            if (SelectedSounds != null && SelectedSounds.Count == 1)
            {
                SoundViewModel sound = SelectedSounds[0];
                MainWindowViewModel.Instance.soundPlayer.Pause();

                string dir = sound.GetFullPath();
                if (Encryption.IsEncrypt(dir) || dir.StartsWith("http"))
                {
                    Utils.ShowInfoMessage(LogEventType.Information, "Open Containing Folder:", "Not possible for Cloud files.");
                    return;
                }
                // A row with is_split == -2 takes its location from its first split part, which is
                // checked again for being a cloud path.
                if (sound.is_split == -2 && sound.SplitSounds.Count > 0)
                {
                    dir = sound.SplitSounds[0].GetFullPath();
                    if (string.IsNullOrEmpty(dir) || Encryption.IsEncrypt(dir) || dir.StartsWith("http"))
                    {
                        Utils.ShowInfoMessage(LogEventType.Information, "Open Containing Folder:", "Not possible for Cloud files.");
                        return;
                    }
                }

                string folderPath = Path.GetDirectoryName(dir);
                // The folder is checked for existence first; Utils.OpenFolder receives the file
                // path dir, not folderPath, and runs on the task pool scheduler so the UI thread
                // is not held.
                if (Directory.Exists(folderPath))
                {
                    RxApp.TaskpoolScheduler.Schedule(() =>
                    {
                        Utils.OpenFolder(dir);
                    });                    
                }
                else
                {
                    Utils.ShowInfoMessage(LogEventType.Information, "Can't find \"" + folderPath + "\" folder", "");
                }
            }
        }

        // ── Data Grid Events ──────────────────────────────────────────────────

        // Persists column width changes back to the options model when a column is resized by the user.
        private void OnDataGridResult_ColumnResizing(BHDataGridColumnResizingEventArgs e)
        {
            // The column is matched to its saved option by header name; an unknown header leaves
            // the options unchanged. The width is stored on every resizing event, so the last one
            // wins.
            HeaderOption matchedColumn = elvezoOptions.Instance.ResultListHeaderOption.HeaderOptions.FirstOrDefault(x => x.Name == (string)e.Column.Header);
            if (matchedColumn != null)
            {
                matchedColumn.Width = e.NewValue;
            }
        }

        /// <summary>
        /// Handles re-selection of the row that is already selected: with nothing playing it runs
        /// the full selection path, otherwise it retriggers playback.
        /// </summary>
        private void OnDataGridResult_SelectionPostChanged(Avalonia.Controls.SelectionChangedEventArgs obj)
        {
            // Selection events raised while a mini waveform seek is pending are ignored.
            if (bMiniWaveformSeekPending)
                return;

            // After a file drag from the results, exactly one post-selection event is consumed and
            // the flag is cleared.
            if (IsDnDFromResults)
            {
                IsDnDFromResults = false;
                return;
            }
            if (SoundTable.Count == 0)
                return;

            List<SoundViewModel> sounds = ((BHDataGrid)((RoutedEventArgs)obj).Source).SelectedItems.OfType<SoundViewModel>().ToList();
            // Only a single row that is the same as the current single selection is acted on here.
            if (sounds.Count == 1 && SelectedSounds.Count == 1 && sounds[0] == SelectedSounds[0])
            {
                if (_PlayingSoundVM == null)
                {
                    OnDataGridResult_SelectionChanged(obj);
                    return;
                }
                MainWindowViewModel.Instance.RetriggerPlayback();
            }
        }
		
		/// <summary>
		/// Runs on the earlier selection stage: unless the same single row is re-selected, it stops
		/// playback, clears the waveform, marks and markers, stores the new selection and refreshes
		/// the Details fields without artwork.
		/// </summary>
		private void OnDataGridResult_SelectionPrevChanged(Avalonia.Controls.SelectionChangedEventArgs obj)
        {
            if (SoundTable.Count == 0)
                return;

            List<SoundViewModel> sounds = ((BHDataGrid)((RoutedEventArgs)obj).Source).SelectedItems.OfType<SoundViewModel>().ToList();
            if (sounds.Count == 1 && SelectedSounds.Count == 1 && sounds[0] == SelectedSounds[0])
            {
                return;
            }
            _PlayingSoundVM = null;
            MainWindowViewModel.Instance.soundPlayer.Pause();
            Utils.ClearSearchTimeInfo();
            Utils.ClearMark();
            ((WaveformTimelineViewModel)WaveformTimelineViewModel.Instance).ClearWaveForm();
            MainWindowViewModel.Instance.ClearAllMarkers();

            SelectedSounds = sounds;
            if (SelectedSounds.Count == 1)
            {
                // Artwork loading is skipped here (isArtImage false), which sets artImageFlag to
                // -1.
                FillDetailsPanel(SelectedSounds[0], false);
            }
            if (SelectedSounds.Count > 1)
            {
                Utils.SetWaveformLabel(Instance.SelectedSounds.Count.ToString() + " Files Selected");
            }
        }

        // Runs when the selected row changes (click, keyboard, or programmatic).
        // Guards against re-entrancy, clears stale waveform/marker state, then
        // delegates to FillDetailsPanel for single-row selections or shows a
        // multi-selection label for multiple rows.
        private void OnDataGridResult_SelectionChanged(Avalonia.Controls.SelectionChangedEventArgs obj)
        {
            // Selection changes are ignored while records are being removed.
            if (IsRemoveRecords)//for avoiding player error
                return;

            if (SoundTable.Count == 0)
                return;

            // While the groups cell menu is open, selection changes are ignored; the flyout's
            // Closed handler in OnDataGridResult_CellPointerPressed clears this flag.
            if (_isGroupContextMenuOpened)
                return;

            var list = ((BHDataGrid)((RoutedEventArgs)obj).Source).SelectedItems;
            SelectedSounds = list.OfType<SoundViewModel>().ToList();

            // bPreventPlay is set by a right-button cell press; in that case the waveform, marks,
            // markers, reverse state and extracted-file path are kept.
            if (!bPreventPlay)
            {
                Utils.ClearSearchTimeInfo();
                Utils.ClearMark();
                if (WaveformTimelineViewModel.Instance != null && WaveformTimelineViewModel.Instance.ClearWaveForm != null)
                    WaveformTimelineViewModel.Instance.ClearWaveForm();
                MainWindowViewModel.Instance.ClearAllMarkers();
                MainWindowViewModel.Instance.IsReversed = false;
                MainWindowViewModel.Instance.strTempExtractedFile = "";
            }

            // Selecting a new record always turns Trigger Mode off.
            if (InfoStripViewModel.Instance.IsTriggerMode)
            {
                InfoStripViewModel.Instance.IsTriggerMode = false;
                Utils.DeepLogWrite("ResultsViewModel: Auto-exited Trigger Mode on new record selection");
            }
            // Sampler notes, any pending cloud stream and the player are stopped for every
            // selection change that gets this far, even a prevented one.
            SamplerService.Instance?.StopAllNotes();
            SoundPlayer.Instance.CancelPendingCloudStream();
            SoundPlayer.Instance.Stop();

            if (SelectedSounds.Count == 1)
            {
                // A normal selection makes the row the playing sound and notifies the main window;
                // a prevented one sets bFirstIndex instead.
                if (!bPreventPlay)
                {
                    _PlayingSoundVM = SelectedSounds[0];
                    MainWindowViewModel.Instance.UpdateSelectedSoundsFromResults();
                    MainWindowViewModel.Instance.dgdGlobalRowChanged(null);
                }
                else
                    MainWindowViewModel.Instance.bFirstIndex = true;

                // bPreventPlay is reset here, so one right-click press suppresses playback for
                // only one selection change.
                bPreventPlay = false;
                FillDetailsPanel(SelectedSounds[0]);
            }
            else if (SelectedSounds.Count > 1)
            {
                MainWindowViewModel.Instance.UpdateSelectedSoundsFromResults();
                Utils.SetWaveformLabel(Instance.SelectedSounds.Count.ToString() + " Files Selected");
            }
        }

        // ── Data Management ───────────────────────────────────────────────────

        // Removes all result rows whose id appears in the given set.
        public void RemoveItems(HashSet<long> items)
        {
            // Matches are collected first and removed afterwards, because standard .NET
            // collections throw when changed while foreach enumerates them. Ids in the set that
            // are not in the table are ignored.
            List<SoundViewModel> listRemoveList = new();
            foreach (SoundViewModel soundVM in SoundTable)
            {
                if (items.Contains(soundVM.id.Value))
                {
                    listRemoveList.Add(soundVM);
                    continue;
                }
            }
            foreach (SoundViewModel soundVM in listRemoveList)
            {
                SoundTable.Remove(soundVM);
            }
        }

        // ── Details Panel ─────────────────────────────────────────────────────

        // Clears the artwork image from the details panel.
        public void ClearArtImageFromPanel()
        {
            elvezo.ViewModels.Tools.DetailsViewModel.Instance.SetArtImageWithoutResize(null);
        }

        // Populates the details panel with metadata fields of the given sound.
        // When isArtImage is true, also loads artwork from PSE records, SES packs, or the file itself.
        // When false, skips artwork loading.
        public void FillDetailsPanel(SoundViewModel soundItem, bool isArtImage = true)
        {
            // Pending edits are cleared before the panel's current sound changes, so edits started
            // on the previous sound do not remain pending.
            elvezo.ViewModels.Tools.DetailsViewModel.Instance.ClearPendingEdits();
            elvezo.ViewModels.Tools.DetailsViewModel.Instance.CurSoundViewModel = soundItem;
            string filepath = soundItem.GetFullPath();

            List<DetailPanelModel> columnData = new List<DetailPanelModel> { };
            // The rows are the results grid's columns, then the fields the Details panel lists
            // that have no column there (keywords), so each field ticked in its fields panel has
            // a row.
            List<string> fields = FieldItems.Select(x => x.Name).ToList();
            // For example, grid columns ["filename", "length"] and Details fields ["filename",
            // "keywords"] give ["filename", "length", "keywords"]; Contains keeps each field once.
            fields.AddRange(DetailsViewModel.Instance.FieldItems.Select(x => x.Name).Where(x => !fields.Contains(x)));
            foreach (string field in fields)
            {
                // The path field is listed only on macOS and folder only elsewhere; fields whose
                // header is hidden, or hidden for the current Version, are skipped.
                if (!Utils.IsMacOS() && field == "path") continue;
                if (Utils.IsMacOS() && field == "folder") continue;
                if (ContainsInVisibleHeader(field)) continue;
                if (ContainsInVisibleHeaderForVersion(MainWindowViewModel.Instance.Version, field)) continue;

                object value = soundItem.GetValue(field);
                // Length is turned into display text by LengthConvert, and groups is replaced by
                // the sound's GroupItems collection rather than its raw value.
                if (field == "length")
                {
                    value = LengthConvert(value);
                }
                if (field == "groups")
                {
                    value = soundItem.GroupItems;
                }
                bool bIsEditable;

                // Store-purchased (PSE or SES) items are read-only, and their folder and path rows
                // show a library label instead of a location.
                if (soundItem is PSESoundViewModel)
                {
                    bIsEditable = false;
                    if (field == "folder" || field == "path")
                    {
                        value = "PSE Store Purchased Library";
                    }
                }
                else if(soundItem is SESSoundViewModel)
                {
                    bIsEditable = false;
                    if (field == "folder" || field == "path")
                    {
                        value = "SES Store Purchased Library";
                    }
                }
                else
                {
                    //check editable
                    bIsEditable = DetailsViewModel.Instance.IsEditableField(field, value, filepath);
                }

                if (field == "channels")
                {
                    // The channel count is followed by the layout name read from the file, so a
                    // value of 2 becomes "2 (<configuration name>)".
                    var (channelConfigName, _) = ChannelLayout.GetChannelConfigurationFromFile(filepath, (int)soundItem.channels);
                    value = value + " (" + channelConfigName + ")";
                }

                columnData.Add(new DetailPanelModel
                {
                    field = field,
                    value = value,
                    isEditable = bIsEditable,
                    FontSize = elvezoOptions.Instance.DetailsPanelOption.FontSize,
                });
            }
            // The panel receives the complete row list in one call after every field has been
            // processed.
            elvezo.ViewModels.Tools.DetailsViewModel.Instance.SetData(columnData);

            if (isArtImage)
            {
                //remove image display first
                ClearArtImageFromPanel();
                if (soundItem is PSESoundViewModel pse)
                {
                    // The bitmap from the reader's callback is assigned through the main-thread
                    // scheduler, so ArtImage is set on the UI thread whichever thread calls back.
                    elvezo.ViewModels.Tools.DetailsViewModel.Instance.ReadImageFromPSE(pse, (bitmap) =>
                    {
                        RxApp.MainThreadScheduler.Schedule(() =>
                        {
                            elvezo.ViewModels.Tools.DetailsViewModel.Instance.ArtImage = bitmap;
                        });
                    });
                }
                else if (soundItem is SESSoundViewModel ses)
                {
                    elvezo.ViewModels.Tools.DetailsViewModel.Instance.ReadImageFromSES(ses, (bitmap) =>
                    {
                        RxApp.MainThreadScheduler.Schedule(() =>
                        {
                            elvezo.ViewModels.Tools.DetailsViewModel.Instance.ArtImage = bitmap;
                        });
                    });
                }
                else
                {
                    elvezo.ViewModels.Tools.DetailsViewModel.Instance.ReadImageFromFile(soundItem, (bitmap) => 
                    {
                        RxApp.MainThreadScheduler.Schedule(() => 
                        {
                            elvezo.ViewModels.Tools.DetailsViewModel.Instance.ArtImage = bitmap;
                        });
                    });
                }
            }
            else elvezo.ViewModels.Tools.DetailsViewModel.Instance.artImageFlag = -1;
        }

        // Converts a raw length value (total seconds) to an mm:ss.ms or hh:mm:ss.ms TimeSpan display string.
        public string LengthConvert(object value)
        {
            try
            {
                // 75.456 seconds gives "01:15.45" (hundredths, since milliseconds are divided by
                // 10); 3725.5 seconds gives "01:02:05.50". Only the Hours component is used, so a
                // length of 90000 seconds (1 day 1 hour) shows as "01:00:00.00".
                var myTime = TimeSpan.FromSeconds(Convert.ToDouble(value));
                if (myTime.Hours == 0)
                    return string.Format("{0:D2}:{1:D2}.{2:D2}", myTime.Minutes, myTime.Seconds, myTime.Milliseconds / 10/*convert to 10ms format*/);
                return string.Format("{0:D2}:{1:D2}:{2:D2}.{3:D2}", myTime.Hours, myTime.Minutes, myTime.Seconds, myTime.Milliseconds / 10/*convert to 10ms format*/);
            }
            catch { }
            // A null value converts to 0 and gives "00:00.00"; a value that cannot convert to a
            // double throws, which is caught, and an empty string is returned.
            return "";
        }

        private void OnDataGridResult_PointerExited(PointerEventArgs args)
        {
            // While the left button is held, leaving the grid keeps the pointer state so a drag
            // can continue; otherwise the state becomes LeftReleased and dragging ends.
            if ((this.MouseStatusOnDataGrid & POINTER_STATUS.LeftDown) == POINTER_STATUS.LeftDown)// left pressed now
            {
            }
            else
            {
                MouseStatusOnDataGrid = POINTER_STATUS.LeftReleased;
                IsDragging = false;
            }
        }

        // Initiates a drag-and-drop operation if the pointer has moved far enough while the left button is held.
        private void OnDataGridResult_PointerMoved(PointerEventArgs e)
        {
            if ((this.MouseStatusOnDataGrid & POINTER_STATUS.LeftDown) == POINTER_STATUS.LeftDown)// left pressed now
            {
                PointerPoint pointerPoint = e.GetCurrentPoint((Visual)((RoutedEventArgs)e).Source);
                AvaloniaPoint currentPos = pointerPoint.Position;
                // A drag starts only after the pointer moves more than 60 units from the recorded
                // press position with at least one row selected; the status then becomes None so
                // one press starts at most one drag.
                if (AvaloniaPoint.Distance(_leftDownPos, currentPos) > 60.0)
                {
                    BHDataGrid dataGrid = GetDataGridFromChild(((RoutedEventArgs)e).Source);
                    if (dataGrid != null)
                    {
                        List<SoundViewModel> selectedItems = dataGrid.SelectedItems.OfType<SoundViewModel>().ToList();
                        if (selectedItems.Count > 0)
                        {
                            DoDND(e);
                            MouseStatusOnDataGrid = POINTER_STATUS.None;
                            return;
                        }
                    }
                }
            }
            // Every move that does not start a drag adds the LeftDraggingBegan flag to the status,
            // keeping any LeftDown bit already set.
            MouseStatusOnDataGrid |= POINTER_STATUS.LeftDraggingBegan;
        }

        private void OnDataGridResult_PointerReleased(PointerReleasedEventArgs e)
        {
            // Releasing the button ends any drag state and records a fresh release.
            MouseStatusOnDataGrid = POINTER_STATUS.LeftReleasedNow;
            IsDragging = false;
        }

        // Traverses the visual tree upward from the given control to find the owning BHDataGrid.
        public static BHDataGrid GetDataGridFromChild(object control)
        {
            // The search follows Parent links starting at the control's parent, so the control
            // itself is never returned; null comes back when no ancestor is a BHDataGrid.
            var temp = ((Control)(Control)control).Parent;

            while (temp != null)
            {
                if (temp is BHDataGrid dataGrid)
                {
                    return dataGrid; // Parent found
                }

                temp = temp.Parent;
            }
            return null; // No parent BHDataGrid found
        }

        // Traverses the visual tree upward from the given control to find the owning BHDataGridColumnHeader.
        public static BHDataGridColumnHeader GetDataGridColumnHeaderFromChild(object control)
        {
            // Same upward search as GetDataGridFromChild, starting at the parent and returning
            // null when no column header is found.
            var temp = ((Control)(Control)control).Parent;

            while (temp != null)
            {
                if (temp is BHDataGridColumnHeader dataGridColumnHeader)
                {
                    return dataGridColumnHeader; // Parent found
                }

                temp = temp.Parent;
            }
            return null; // No parent BHDataGridColumnHeader found
        }

        // Positions and opens the fields panel popup, anchored to the given header column control.
        private void ShowFieldsPanel(Control targetControl)
        {
            // The popup is placed below the target header, with its vertical offset taken from its
            // own current Top bound. A click outside closes it and still reaches the control
            // underneath. All placement is set before IsVisibleFieldsPanel turns it on.
            var bounds = ((Visual)PopUpFieldsPanel).Bounds;
            PopUpFieldsPanel.HorizontalOffset = 0;
            PopUpFieldsPanel.VerticalOffset = bounds.Top;
            PopUpFieldsPanel.Placement = PlacementMode.Bottom;
            PopUpFieldsPanel.IsLightDismissEnabled = true;
            PopUpFieldsPanel.OverlayDismissEventPassThrough = true;
            PopUpFieldsPanel.WindowManagerAddShadowHint = true;
            PopUpFieldsPanel.PlacementTarget = targetControl;
            IsVisibleFieldsPanel = true;
        }

        // ── Status Recall ─────────────────────────────────────────────────────

        // This function reset the selection of data grid rows with RecallStatus 
        // and scroll to the position of _prevLastVisibleSlot
        public async void RecallStatus()
        {
            // Recall acts only when no row is selected and an earlier index was saved. Each step
            // waits 100 ms first, and DataGrid and the index are checked again after the await,
            // since either may have changed meanwhile.
            if (SelectedIdx == -1 && _PrevSelectedIdx > -1)
            {
                SoundViewModel tmpVal = SelectedSound;
                await Task.Delay(100);
                if (DataGrid != null && _PrevSelectedIdx > -1)
                    DataGrid.SelectedIndex = _PrevSelectedIdx;

                // A saved slot of 0 is not scrolled to; scrolling also needs the horizontal scroll
                // viewer and a slot within the grid's bounds.
                if (_prevLastVisibleSlot > 0)
                {
                    await Task.Delay(100);
                    if (_dataGridHScrollViewer != null && DataGrid != null && !DataGrid.IsSlotOutOfBounds(_prevLastVisibleSlot))
                    {
                        DataGrid.ScrollSlotIntoView(0, _prevLastVisibleSlot, false, false);
                    }
                }
            }
        }

        // This function saves the slot information of the last visible row.
        public void FindVisibleLastRowItem()
        {
            try
            {
                // The index of the last visible row is stored for RecallStatus; when no row is
                // visible the old value is kept, and any exception is only logged.
                BHDataGridRow lastRow = DataGrid.GetVisibleRows().Select(x => (BHDataGridRow)x).ToList().LastOrDefault();
                if (lastRow != null)
                    _prevLastVisibleSlot = lastRow.GetIndex();
            }
            catch (Exception ex)
            {
                Utils.DeepLogWrite("FindVisibleLastRowItem: " + ex.Message);
            }
        }

        // Records pointer-down position and opens the header fields panel on right-click
        // or Ctrl+left-click over a column header.
        private void OnDataGridResult_PointerPressed(PointerPressedEventArgs e)
        {
            // Each press starts from a cleared pointer state.
            MouseStatusOnDataGrid = POINTER_STATUS.None;

            PointerPoint pointerPoint = ((PointerEventArgs)e).GetCurrentPoint((Visual)((RoutedEventArgs)e).Source);
            // A right press, or a left press with Ctrl as the last special key, opens the fields
            // panel only when it lands on a column header.
            if (pointerPoint.Properties.IsRightButtonPressed)
            {
                BHDataGridColumnHeader targetColumn = GetDataGridColumnHeaderFromChild(((RoutedEventArgs)e).Source);
                if (targetColumn == null) return;

                ShowFieldsPanel(targetColumn);
            }
            else if (pointerPoint.Properties.IsLeftButtonPressed)
            {
                if (Utils.LastSpecialKeyDown == Key.LeftCtrl || Utils.LastSpecialKeyDown == Key.RightCtrl)
                {
                    BHDataGridColumnHeader targetColumn = GetDataGridColumnHeaderFromChild(((RoutedEventArgs)e).Source);
                    if (targetColumn == null) return;

                    ShowFieldsPanel(targetColumn);
                }
                else
                {
                    BHDataGridColumnHeader targetColumn = GetDataGridColumnHeaderFromChild(((RoutedEventArgs)e).Source);
                    // A plain left press on the grid body sets LeftDown; the press position is
                    // recorded only when rows are already selected, otherwise the earlier position
                    // stays.
                    if (targetColumn == null)//not on column header
                    {
                        MouseStatusOnDataGrid = POINTER_STATUS.LeftDown;
                        BHDataGrid dataGrid = GetDataGridFromChild(((RoutedEventArgs)e).Source);
                        if (dataGrid != null)
                        {
                            List<SoundViewModel> selectedItems = dataGrid.SelectedItems.OfType<SoundViewModel>().ToList();
                            if (selectedItems.Count > 0)
                            {
                                _leftDownPos = pointerPoint.Position;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds and starts a drag for the selected rows after pausing playback; it stops if any
        /// selected file is missing. Alt sends a text list of ids, a selection that includes store
        /// items sends store ids, and otherwise the files are pushed to the clipboard-file
        /// mechanism.
        /// </summary>
        private async void DoDND(PointerEventArgs e)
        {
            MainWindowViewModel.Instance.soundPlayer.Pause();
            try
            {
                MainWindowViewModel.Instance.IsSpotting = false;
                MainWindowViewModel.Instance.IsXfering = false;
                var dataGrid = GetDataGridFromChild(e.Source);
                if (dataGrid == null)
                    return;

                var selectedItems = dataGrid.SelectedItems.OfType<SoundViewModel>().ToList();

                bool bAllFilesExist = MainWindowViewModel.Instance.DoAllFilesExist(selectedItems);
                if (!bAllFilesExist)
                    return;
                
                if(Utils.IsAltKeyDown())
                {
                    Action<DataObject> dndBuilder = (d) =>
                        {
                            try
                            {
                                // Split parents (is_split == -2) are replaced by the ids of their
                                // parts: rows 12 and a parent with parts 30 and 31 give
                                // "ResultsList---12---30---31".
                                var bradavanSongId = new List<long>();
                                foreach (var songitem in selectedItems)
                                {
                                    if (songitem.is_split != -2)
                                        bradavanSongId.Add(songitem.id.Value);
                                    else
                                    {
                                        var spSounds = songitem.SplitSounds;
                                        bradavanSongId.AddRange(spSounds.Select(x => x.id.Value));
                                    }
                                }
                                // Errors while building the text are swallowed, which leaves the
                                // data object without text.
                                d.Set(DataFormats.Text, "ResultsList---" + String.Join("---", bradavanSongId.ToArray()));
                            }
                            catch
                            {

                            }
                        };

                    DataObject dataObj = new DataObject();
                    dndBuilder(dataObj);
                    await DragDrop.DoDragDrop(e, dataObj, Avalonia.Input.DragDropEffects.Copy);
                }
                else
                {
                    // One PSE or SES item is enough to send the whole selection as text; its local
                    // items contribute their numeric id instead of a store id.
                    bool bIsPSESongs = selectedItems.Where(x =>  (x is PSESoundViewModel) || (x is SESSoundViewModel)).ToList().Count > 0;
                    if (bIsPSESongs)
                    {
                        Action<DataObject> dndBuilder = (d) =>
                            {
                                try
                                {
                                    List<string> bradavanQId = new List<string>();
                                    foreach (var item in selectedItems)
                                    {
                                        if (item is PSESoundViewModel)
                                            bradavanQId.Add((item as PSESoundViewModel).qId);
                                        else if (item is SESSoundViewModel)
                                            bradavanQId.Add((item as SESSoundViewModel).qId);
                                        else
                                            bradavanQId.Add((item.id.Value.ToString()));
                                    }
                                    d.Set(DataFormats.Text, "ResultsList---" + String.Join("---", bradavanQId.ToArray()));
                                }
                                catch(Exception EE)
                                {
                                    Utils.LogWrite(LogEventType.ERROR, $"DoDnD Action Factory: {EE.Message}");
                                }
                            };

                        DataObject dataObj = new DataObject();
                        dndBuilder(dataObj);
                        await DragDrop.DoDragDrop(e, dataObj, Avalonia.Input.DragDropEffects.Copy);
                    }
                    else
                    {
                        // The clipboard file list is cleared, filled, then pushed once. Split
                        // parts are added only when their path is non-empty and exists; other rows
                        // add their path after substPath with no existence check here, since
                        // DoAllFilesExist already ran.
                        elvezo.Permission.Permission.ClearCliboardFile();
                        foreach (var sound in selectedItems)
                        {
                            if (sound.is_split == -2)
                            {
                                var splitSounds = sound.SplitSounds;
                                if (splitSounds != null)
                                {
                                    var a_Path = splitSounds.Select(x => x.GetFullPath()).ToList();
                                    foreach (var path in a_Path)
                                    {
                                        if (path != null && path.Length != 0)
                                        {
                                            if (File.Exists(path))
                                                elvezo.Permission.Permission.SetClipboardFile(path);
                                        }
                                    }
                                }

                            }
                            else {
                                var actualPath = MainWindowViewModel.Instance.substPath(sound.GetFullPath());
                                elvezo.Permission.Permission.SetClipboardFile(actualPath);

                            }
                            
                        }
                        elvezo.Permission.Permission.PushClipboardFile();
                        MainWindowViewModel.Instance.BringToForeground();
                        // This flag makes OnDataGridResult_SelectionPostChanged ignore the next
                        // selection event.
                        IsDnDFromResults = true;
                    }
                    // Unless the drag came from UCS, each selected tag is added to the transfer
                    // history; the stored list is created first when absent.
                    if (IsFromUCS == false)
                    {
                        var tagmodels = MainWindowViewModel.Instance.GetSelectedTagModels();
                        if (elvezoOptions.Instance.XferStoreOption.XferStores == null)
                            elvezoOptions.Instance.XferStoreOption.XferStores = new List<TagModel>();
                        foreach (var tag in tagmodels)
                            NodeTreeViewModel.Instance.AddXferHistory(tag);
                    }
                }
                // These resets run only when the drag reaches the end of the try block; the early
                // returns above skip them, and an exception resets only IsDragging.
                IsFromUCS = false;
                IsDragging = false;
            }
            catch (Exception EE)
            {
                Utils.LogWrite(LogEventType.ERROR, $"DoDnD: {EE.Message}");
                IsDragging = false;
            }
        }


        private void OnDataGridResult_CellPointerReleased(BHDataGridCellPointerReleasedEventArgs args)
        {
            // Any cell release sets the status to Released, replacing any flags set while moving.
            MouseStatusOnDataGrid = POINTER_STATUS.Released;
        }
        private void OnDataGridResult_CellPointerPressed(BHDataGridCellPointerPressedEventArgs e)
        {

            // Left press clears the pitch-ball state and allows playback; right press sets
            // bPreventPlay so the selection change it causes does not start playback.
            PointerPoint nowPoint = e.PointerPressedEventArgs.GetCurrentPoint((e.PointerPressedEventArgs.Source as Control));
            if (nowPoint.Properties.IsLeftButtonPressed)
            {
                MainWindowViewModel.Instance.bPitchBallEngaged = false;
                bPreventPlay = false;
            }
            else if (nowPoint.Properties.IsRightButtonPressed)
            {
                bPreventPlay = true;
                // A cell context menu is built only for non-groups columns whose content is a
                // TextBlock, from the header name, the cell text and the row's sound.
                if (e.Cell != null && e.Column != null && (string)e.Column.Header != "groups")
                {
                    SoundPlayer.Instance.Pause();
                    var txt = e.Cell.Content as Avalonia.Controls.TextBlock;
                    if (txt != null)
                    {
                        var headerName = (string)e.Column.Header;
                        var cellText = txt.Text;
                        e.Cell.ContextFlyout = CreateCellContextMenu(headerName, cellText, (SoundViewModel)e.Row.DataContext);
                    }

                }
            }


            if (e.Cell != null && e.Column != null)
            {
                if (nowPoint.Properties.IsLeftButtonPressed)
                {
                    // A left press on a cell marks Pressed and records the press position when
                    // rows are selected, which the move handler measures drag distance from.
                    MouseStatusOnDataGrid = POINTER_STATUS.Pressed;
                    if (SelectedSounds.Count > 0)
                    {
                        _leftDownPos = nowPoint.Position; 
                    }
                }
                // A press of any button on a groups cell pauses playback and opens the group menu
                // at the pointer.
                if ((string)e.Column.Header == "groups")
                {
                    SoundPlayer.Instance.Pause();

                    var ShowedFlyout = CreateGroupCellContextMenu();
                    if (ShowedFlyout != null)
                    {
                        // The Closed handler is attached before the menu is shown, so the flag set
                        // after ShowAt is always cleared when the menu closes.
                        ShowedFlyout.Closed += (object ss, EventArgs ee) =>
                        {
                            _isGroupContextMenuOpened = false;
                        };
                        ShowedFlyout.ShowMode = FlyoutShowMode.Standard;
                        ShowedFlyout.Placement = PlacementMode.Pointer;
                        ShowedFlyout.ShowAt(e.Cell);
                        _isGroupContextMenuOpened = true;
                    }
                }
            }
        }
    }
}
