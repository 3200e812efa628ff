/*
 * Drives the results grid's interaction: picking a random row, jumping to or opening a sound's
 * folder, reacting to selection changes, tracking pointer state to start drags, and building cell
 * context menus. Selection handling runs in three stages. SelectionPrevChanged stops playback and
 * fills the details panel without art. SelectionChanged stops the player and, unless bPreventPlay
 * is set, clears the waveform and starts playback. SelectionPostChanged replays when the same
 * single row is chosen again. Pointer handlers share MouseStatusOnDataGrid and _leftDownPos: a
 * press records the start point, and a move more than 60 units away calls DoDND. Cell handlers set
 * bPreventPlay and _isGroupContextMenuOpened, which SelectionChanged reads.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using FluentAvalonia.UI.Controls;
using ReactiveUI;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.Models;
using elvezo.Models.Tools;
using elvezo.Permission;
using elvezo.Services;
using elvezo.ViewModels;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Tools;
using elvezo.Views;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using System.Threading.Tasks;

namespace elvezo.ViewModels.Documents
{
    public partial class ResultsViewModel : Dock.Model.Mvvm.Controls.Document
    {
        /// <summary>
        /// Selects a random row through DataGrid.SelectedItem rather than by writing
        /// SelectedSounds. It does nothing when the table is empty or no grid is attached.
        /// </summary>
        public void OnRandomPlay()
        {
            if (SoundTable.Count == 0)
            {
                return;
            }

            if (DataGrid == null)
                return;
            // Clears the main window's recall and preview-cloud flags and resets the tab state
            // before the selection is made.
            MainWindowViewModel.Instance.IsWwiseRecall = false;
            MainWindowViewModel.Instance.IsPreviewCloud = false;
            MainWindowViewModel.Instance.TabState = TabStateEnum.NONE;
            DataGrid.IsKeyMouseDown = false;
            // Next's upper bound is exclusive, so for a table of 5 rows showValue is between 0 and
            // 4 and the range check below passes.
            int showValue = RandomNumber(0, SoundTable.Count);
            if (showValue >= 0 && showValue < SoundTable.Count)
            {
                var item = SoundTable[showValue];
                // The row index is passed as the slot number, and the grid scrolls only when that
                // slot exists.
                if (DataGrid != null && !DataGrid.IsSlotOutOfBounds(showValue))
                {
                    DataGrid.ScrollSlotIntoView(0, showValue, false, false);
                }
                DataGrid.SelectedItem = item;
            }
        }
        /// <summary>
        /// Builds a new Random seeded from the clock's tick count cast to int and returns a value
        /// from min up to, but not including, max.
        /// </summary>
        int RandomNumber(int min, int max)
        {
            Int64 iSeed = DateTime.Now.Ticks;
            Random rnd = new Random((int)iSeed);
            return rnd.Next(min, max);
        }

        /// <summary>
        /// With no argument it falls back to the single selected sound and returns when zero or
        /// several rows are selected. Paths that are encrypted or begin with "http" are ignored.
        /// </summary>
        public  void ShowFolderContents(SoundViewModel sound = null)
        {
            if (sound == null)
            {
                if (SelectedSounds == null || SelectedSounds.Count != 1)
                    return;
                sound = SelectedSounds[0];
            }
            var path = sound.GetFullPath();
            if (Encryption.IsEncrypt(path))
                return;

            if (path.StartsWith("http"))
                return;

            var model = SearchBarViewModel.Instance;
            // Takes the search bar out of edit mode and empties its word before the folder search
            // runs.
            model.IsEditMode = false;
            model.SearchWord = "";
            // _showFolderContents holds the sound's directory only for the duration of this
            // DoSearch call and is emptied right after it.
            _showFolderContents = Path.GetDirectoryName(path);

            DoSearch(false);
            _showFolderContents = "";
        }

        /// <summary>
        /// Works only when exactly one row is selected, and pauses the player before anything else.
        /// </summary>
        public void OpenContainingFolder()
        {
            if (SelectedSounds != null && SelectedSounds.Count == 1)
            {
                MainWindowViewModel.Instance.soundPlayer.Pause();

                var path = SelectedSounds[0].GetFullPath();
                if (Encryption.IsEncrypt(path))
                {
                    return;
                }

                if (path.StartsWith("http"))
                    return;

                // The directory is used only for the existence check and the warning text.
                // OpenFolder receives the full file path and runs on the task-pool scheduler, off
                // the UI thread.
                var dirname = Path.GetDirectoryName(path);
                if (Directory.Exists(dirname))
                {
                    RxApp.TaskpoolScheduler.Schedule(() =>
                            {
                                Utils.OpenFolder(path);
                            });
                }
                else
                {
                    Utils.ShowInfoMessage(LogEventType.WARNING, $"Can't find \"{dirname}\" folder");
                }
            }
        }
        /// <summary>
        /// Copies the new width into the header option whose Name equals the column header text. A
        /// column with no matching option is ignored, and the header must be a string for the cast
        /// to work.
        /// </summary>
        private void OnDataGridResult_ColumnResizing(BHDataGridColumnResizingEventArgs e)
        {
            var headerOption = elvezoOptions.Instance.ResultListHeaderOption.HeaderOptions.Where(x => x.Name == (string)e.Column.Header).FirstOrDefault();
            if (headerOption != null)
            {
                headerOption.Width = e.NewValue;
            }

        }
        /// <summary>
        /// Runs after a selection change and handles re-choosing the row that is already selected.
        /// </summary>
        private void OnDataGridResult_SelectionPostChanged(SelectionChangedEventArgs obj)
        {
            // DoDND sets this flag after handing files over, so the one selection event that
            // follows a drag is consumed here and ignored.
            if (IsDnDFromResults)
            {
                IsDnDFromResults = false;
                return;
            }
            if (SoundTable.Count == 0)
            {
                return;
            }
            
            var dataGrid = obj.Source as BHDataGrid;
            var selectedItems = dataGrid.SelectedItems.OfType<SoundViewModel>().ToList();
            // The grid's single selected row is the same sound already held in SelectedSounds.
            if (selectedItems.Count == 1 && this.SelectedSounds.Count == 1 && selectedItems[0] == this.SelectedSounds[0])
            {
                // When nothing is marked as playing, the full SelectionChanged path runs so
                // playback starts. Otherwise the current sound is replayed through
                // RetriggerPlayback.
                if (_PlayingSoundVM == null)
                {
                    OnDataGridResult_SelectionChanged(obj);
                    return;
                }
                MainWindowViewModel.Instance.RetriggerPlayback();
            }
        }

        /// <summary>
        /// Runs before the main selection handler and returns early when the selection is still the
        /// same single sound, so re-clicking a row keeps its waveform and markers.
        /// </summary>
        private void OnDataGridResult_SelectionPrevChanged(SelectionChangedEventArgs obj)
        {
            if (SoundTable.Count == 0)
            {
                return;
            }
            var dataGrid = obj.Source as BHDataGrid;
            var selectedItems = dataGrid.SelectedItems.OfType<SoundViewModel>().ToList();
            if (selectedItems.Count == 1 && this.SelectedSounds.Count == 1 && selectedItems[0] == this.SelectedSounds[0])
                return;
            // Clearing _PlayingSoundVM makes the next SelectionPostChanged on this row run the
            // full selection path instead of a retrigger.
            _PlayingSoundVM = null;
            MainWindowViewModel.Instance.soundPlayer.Pause();
            Utils.ClearSearchTimeInfo();
            Utils.ClearMark();
            WPFSoundVisualizationLib.WaveformTimelineViewModel.Instance.ClearWaveForm();
            MainWindowViewModel.Instance.ClearAllMarkers();
            SelectedSounds = selectedItems;
            if (SelectedSounds.Count == 1)
            {
                // false skips loading the art image and sets artImageFlag to -1 inside
                // FillDetailsPanel.
                FillDetailsPanel(SelectedSounds[0], false);
            }
            else if (SelectedSounds.Count > 1)
            {
                // For example, three selected rows show "3 Files Selected". The count is read
                // through Instance rather than this.
                Utils.SetWaveformLabel(Instance.SelectedSounds.Count.ToString() + " Files Selected");
            }
        }

        /// <summary>
        /// Main selection handler. It stores the new selection, resets playback-related state,
        /// leaves trigger and sampler modes, stops the player, and refreshes the details panel.
        /// </summary>
        private void OnDataGridResult_SelectionChanged(SelectionChangedEventArgs obj)
        {
            if (IsRemoveRecords)
                return;
            if (SoundTable.Count == 0)
            {
                return;
            }
            // While the groups flyout opened by CellPointerPressed is showing, selection changes
            // are ignored until its Closed handler resets the flag.
            if (_isGroupContextMenuOpened)
                return;
            var dataGrid = obj.Source as BHDataGrid;
            var selectedItems = dataGrid.SelectedItems;
            this.SelectedSounds = selectedItems.OfType<SoundViewModel>().ToList();
            // bPreventPlay is set by a right-click in CellPointerPressed. In that case the
            // waveform, marks, reversal and extracted-file state are left as they are.
            if (!bPreventPlay)
            {
                Utils.ClearSearchTimeInfo();
                Utils.ClearMark();
                // ClearWaveForm is a delegate member here, so it is invoked only when both the
                // instance and the delegate are set.
                if (WPFSoundVisualizationLib.WaveformTimelineViewModel.Instance != null && WPFSoundVisualizationLib.WaveformTimelineViewModel.Instance.ClearWaveForm != null)
                {
                    WPFSoundVisualizationLib.WaveformTimelineViewModel.Instance.ClearWaveForm();
                }
                MainWindowViewModel.Instance.ClearAllMarkers();
                MainWindowViewModel.Instance.IsReversed = false;
                MainWindowViewModel.Instance.strTempExtractedFile = "";
            }

            // Auto-exit trigger mode when navigating to a different record
            if (InfoStripViewModel.Instance.IsTriggerMode)
            {
                InfoStripViewModel.Instance.IsTriggerMode = false;
                Utils.DeepLogWrite("ResultsViewModel: Auto-exited Trigger Mode on new record selection");
            }

            // Auto-exit sampler mode when navigating to a different record
            if (InfoStripViewModel.Instance.IsSamplerMode)
            {
                InfoStripViewModel.Instance.IsSamplerMode = false;
                Utils.DeepLogWrite("ResultsViewModel: Auto-exited Sampler Mode on new record selection");
            }

            // Stop any sounds triggered in sampler mode before switching files
            SamplerService.Instance?.StopAllNotes();

            // The player is stopped on every selection that gets this far, including right-click
            // selections.
            SoundPlayer.Instance.Stop();

            if (SelectedSounds.Count == 1)
            {
                if (!bPreventPlay)
                {
                    // The sound recorded here is what SelectionPostChanged checks to decide
                    // between retriggering and running this handler again.
                    _PlayingSoundVM = SelectedSounds[0];
                    MainWindowViewModel.Instance.dgdGlobalRowChanged(null);
                }
                else
                {
                    // A right-click selection does not start playback. It only sets bFirstIndex on
                    // the main window.
                    MainWindowViewModel.Instance.bFirstIndex = true;
                }
                // bPreventPlay is reset only when exactly one row is selected. A multi-row
                // selection leaves it unchanged for the next event.
                bPreventPlay = false;
                FillDetailsPanel(SelectedSounds[0]);
            }
            else if (SelectedSounds.Count > 1)
            {
                Utils.SetWaveformLabel(Instance.SelectedSounds.Count.ToString() + " Files Selected");
            }
        }


        /// <summary>
        /// Removes every row whose id is in the set; ids with no matching row are ignored. Each
        /// row's id must have a value.
        /// </summary>
        public void RemoveItems(HashSet<long> items)
        {
            List<SoundViewModel> removes = new List<SoundViewModel>();
            foreach (SoundViewModel s in SoundTable)
            {
                if (items.Contains(s.id.Value))
                {
                    removes.Add(s);
                }
            }

            // Matches are gathered first and removed in a second pass, because removing from
            // SoundTable while enumerating it would throw.
            foreach (SoundViewModel s in removes)
            {
                SoundTable.Remove(s);
            }
        }

        public void ClearArtImageFromPanel()
        {
            DetailsViewModel.Instance.SetArtImageWithoutResize(null);
        }
        /// <summary>
        /// Rebuilds the details panel for one sound from FieldItems, then optionally starts loading
        /// its art image.
        /// </summary>
        public void FillDetailsPanel(SoundViewModel soundItem, bool isArtImage = true)
        {
            // Clear any pending edits from the previous selection before switching context.
            DetailsViewModel.Instance.ClearPendingEdits();
            DetailsViewModel.Instance.CurSoundViewModel = soundItem;


            var strFullPath = soundItem.GetFullPath();
            List<DetailPanelModel> details = new List<DetailPanelModel>();
            foreach (var item in FieldItems)
            {
                var field = item.Name;
                // Fields are skipped in this order: "path" everywhere except macOS, "folder" on
                // macOS, then any field hidden by the general or per-version header lists.
                if (!Utils.IsMacOS() && field == "path")
                    continue;

                if (Utils.IsMacOS() && field == "folder")
                    continue;
                if (GeneralDataService.ContainsInVisibleHeader(field))
                    continue;
                if (GeneralDataService.ContainsInVisibleHeaderForVersion(MainWindowViewModel.Instance.Version, field))
                    continue;
                object a_value = soundItem.GetValue(field);
                // Length is shown as formatted time text, and groups are taken from GroupItems
                // rather than from GetValue.
                if (field == "length")
                    a_value = LengthConvert(a_value);
                if (field == "groups")
                {
                    a_value = soundItem.GroupItems;
                }
                bool isEditable = true;
                // PSE and SES store items are always read-only and show a fixed library label in
                // place of their folder or path. For other sounds, DetailsViewModel decides
                // editability from the field, its value and the file path.
                if (soundItem is PSESoundViewModel)
                {
                    isEditable = false;
                    if (field == "folder" || field == "path")
                    {
                        a_value = "PSE Store Purchased Library";
                    }
                }
                else if (soundItem is SESSoundViewModel)
                {
                    isEditable = false;
                    if (field == "folder" || field == "path")
                    {
                        a_value = "SES Store Purchased Library";
                    }
                }
                else
                {
                    isEditable = DetailsViewModel.Instance.IsEditableField(field, a_value, strFullPath);
                }
                details.Add(
                    new DetailPanelModel
                    {
                        field = field,
                        value = a_value,
                        isEditable = isEditable,
                        FontSize = elvezoOptions.Instance.DetailsPanelOption.FontSize,

                    }
                    );
            }

            DetailsViewModel.Instance.SetData(details);

            // The panel image is cleared first, then loaded through a reader chosen by sound type.
            // Each callback is rescheduled on RxApp.MainThreadScheduler, so ArtImage is always set
            // on the UI thread.
            if (isArtImage)
            {
                ClearArtImageFromPanel();
                if (soundItem is PSESoundViewModel PSEsoundItem)
                {
                    DetailsViewModel.Instance.ReadImageFromPSE(PSEsoundItem, (bitmap) =>
                    {
                        RxApp.MainThreadScheduler.Schedule(() =>
                        {
                            DetailsViewModel.Instance.ArtImage = bitmap;
                        });
                    });
                }
                else if (soundItem is SESSoundViewModel SESsoundItem)
                {
                    DetailsViewModel.Instance.ReadImageFromSES(SESsoundItem, (bitmap) =>
                    {
                        RxApp.MainThreadScheduler.Schedule(() =>
                        {
                            DetailsViewModel.Instance.ArtImage = bitmap;
                        });
                    });
                }
                else
                {
                    DetailsViewModel.Instance.ReadImageFromFile(soundItem, (bitmap) =>
                    {
                        RxApp.MainThreadScheduler.Schedule(() =>
                        {
                            DetailsViewModel.Instance.ArtImage = bitmap;
                        });
                    });
                }
            }
            else
            {
                DetailsViewModel.Instance.artImageFlag = -1;
            }
        }
        /// <summary>
        /// Formats a length in seconds as mm:ss.cc, or hh:mm:ss.cc once the hours component is
        /// nonzero. Centiseconds come from milliseconds divided by 10. For example, 75.5 gives
        /// "01:15.50" and 3725.25 gives "01:02:05.25". A null value converts to 0 and gives
        /// "00:00.00", while text that is not numeric throws and returns "".
        /// </summary>
        public string LengthConvert(object value)
        {
            try
            {
                Double dValue = Convert.ToDouble(value);
                var ts = TimeSpan.FromSeconds(dValue);
                if (ts.Hours == 0)
                    return String.Format("{0:D2}:{1:D2}.{2:D2}",
                      ts.Minutes,
                      ts.Seconds,
                      ts.Milliseconds / 10);
                else
                    return String.Format("{0:D2}:{1:D2}:{2:D2}.{3:D2}",
                      ts.Hours,
                      ts.Minutes,
                      ts.Seconds,
                      ts.Milliseconds / 10);
            }
            catch
            {
            }
            return "";
        }

        /// <summary>
        /// While the Pressed flag is set, leaving the grid keeps the pointer state so a drag in
        /// progress can continue.
        /// </summary>
        private void OnDataGridResult_PointerExited(PointerEventArgs args)
        {
            if ((MouseStatusOnDataGrid & POINTER_STATUS.Pressed) == POINTER_STATUS.Pressed)
                return;
            MouseStatusOnDataGrid = POINTER_STATUS.Exited;
            IsDragging = false;
        }
        /// <summary>
        /// After a press, the drag starts once the pointer is more than 60 units from _leftDownPos.
        /// For example, moving from (10,10) to (70,50) covers about 72 units and starts it.
        /// </summary>
        private void OnDataGridResult_PointerMoved(PointerEventArgs e)
        {
            if ((MouseStatusOnDataGrid & POINTER_STATUS.Pressed) == POINTER_STATUS.Pressed)
            {
                PointerPoint nowPoint = e.GetCurrentPoint((e.Source as Control));
                Point mousePos = nowPoint.Position;

                var distance = Point.Distance(_leftDownPos, mousePos);

                if (distance > 60)
                {
                    var dataGrid = GetDataGridFromChild(e.Source);
                    if (dataGrid != null)
                    {
                        var selectedItems = dataGrid.SelectedItems.OfType<SoundViewModel>().ToList();
                        if (selectedItems.Count > 0)
                        {
                            // DoDND is async void and not awaited. The status is reset to None at
                            // once, so later moves only add MOVED and do not start a second drag.
                            DoDND(e);
                            MouseStatusOnDataGrid = POINTER_STATUS.None;
                            return;
                        }
                    }
                }
            }
            // Moves that do not start a drag add MOVED to the existing flags instead of replacing
            // them.
            MouseStatusOnDataGrid |= POINTER_STATUS.MOVED;
        }
        /// <summary>
        /// Release replaces all flags, which ends any pending drag check in PointerMoved.
        /// </summary>
        private void OnDataGridResult_PointerReleased(PointerReleasedEventArgs e)
        {
            MouseStatusOnDataGrid = POINTER_STATUS.Released;
            IsDragging = false;
        }
        /// <summary>
        /// Walks up the logical Parent chain, starting from the control's parent, to the nearest
        /// BHDataGrid. It returns null when none is found. The argument must be a Control for the
        /// cast to work.
        /// </summary>
        static public BHDataGrid GetDataGridFromChild(object control)
        {
            Avalonia.StyledElement parent = ((Avalonia.Controls.Control)control).Parent;
            while (parent != null)
            {
                if (parent is BHDataGrid)
                {
                    return (BHDataGrid)parent;
                }
                parent = parent.Parent;
            }
            return null;
        }
        /// <summary>
        /// Same parent walk, stopping at the nearest column header. PointerPressed uses a null
        /// result to tell header clicks from row clicks.
        /// </summary>
        static public BHDataGridColumnHeader GetDataGridColumnHeaderFromChild(object control)
        {
            StyledElement parent = ((Control)control).Parent;
            while (parent != null)
            {
                if (parent is BHDataGridColumnHeader)
                {
                    return (BHDataGridColumnHeader)parent;
                }
                parent = parent.Parent;
            }
            return null;
        }

        /// <summary>
        /// Places the fields popup below the given header with light dismiss. Pass-through lets the
        /// dismissing click also reach the control underneath. The popup is shown by setting
        /// IsVisibleFieldsPanel rather than by opening it directly.
        /// </summary>
        void ShowFieldsPanel(Control targetControl)
        {
            var bounds = PopUpFieldsPanel.Bounds;
            PopUpFieldsPanel.HorizontalOffset = 0;
            PopUpFieldsPanel.VerticalOffset = bounds.Top;
            PopUpFieldsPanel.Placement = PlacementMode.Bottom;
            PopUpFieldsPanel.IsLightDismissEnabled = true;
            PopUpFieldsPanel.OverlayDismissEventPassThrough = true;
            PopUpFieldsPanel.WindowManagerAddShadowHint = true;
            PopUpFieldsPanel.PlacementTarget = targetControl;
            IsVisibleFieldsPanel = true;
        }

        /// <summary>
        /// When nothing is selected but an earlier index was saved, it waits 100 ms before
        /// restoring the selection. It waits another 100 ms before scrolling back to the last
        /// visible slot recorded by FindVisibleLastRowItem. The index is restored only when it is
        /// greater than 0.
        /// </summary>
        public async void RecallStatus()
        {
            if (SelectedIdx == -1 && _PrevSelectedIdx > -1)
            {

                var SelectedSound = this.SelectedSound;


                await Task.Delay(100);

                if (DataGrid != null && _PrevSelectedIdx > 0)
                {
                    DataGrid.SelectedIndex = _PrevSelectedIdx;
                }
                if (_prevLastVisibleSlot > 0)
                {
                    await Task.Delay(100);

                    // Scrolling also requires the horizontal scroll viewer to be known and the
                    // slot to exist in the grid.
                    if (_dataGridHScrollViewer != null && DataGrid != null && !DataGrid.IsSlotOutOfBounds(_prevLastVisibleSlot))
                    {
                        DataGrid.ScrollSlotIntoView(0, _prevLastVisibleSlot, false, false);
                    }
                }
            }
        }
        /// <summary>
        /// Stores the slot of the last visible row for RecallStatus to use later. When no rows are
        /// visible, the earlier value is kept, and any exception is written to the deep log.
        /// </summary>
        public void FindVisibleLastRowItem()
        {
            try
            {
                var VisibleRows = DataGrid.GetVisibleRows().Select(x => (BHDataGridRow)x).ToList();
                var LastVisibleRows = VisibleRows.LastOrDefault();
                if (LastVisibleRows != null)
                {
                    _prevLastVisibleSlot = LastVisibleRows.Slot;
                }
            }
            catch (Exception EE)
            {
                Utils.DeepLogWrite("FindVisibleLastRowItem: " + EE.Message);
            }
        }

        /// <summary>
        /// A right-click on a column header, or a left-click on one while Ctrl was the last special
        /// key, opens the fields panel. A left-click anywhere else marks Pressed so PointerMoved
        /// can detect a drag.
        /// </summary>
        private void OnDataGridResult_PointerPressed(PointerPressedEventArgs e)
        {
            MouseStatusOnDataGrid = POINTER_STATUS.None;
            PointerPoint nowPoint = e.GetCurrentPoint((e.Source as Control));

            if (nowPoint.Properties.IsRightButtonPressed)
            {
                var headerControl = GetDataGridColumnHeaderFromChild(e.Source);
                if (headerControl == null)
                    return;
                ShowFieldsPanel(headerControl);
            }
            else if (nowPoint.Properties.IsLeftButtonPressed)
            {
                if (Utils.LastSpecialKeyDown == Key.LeftCtrl || Utils.LastSpecialKeyDown == Key.RightCtrl)
                {
                    var headerControl = GetDataGridColumnHeaderFromChild(e.Source);
                    if (headerControl == null)
                        return;
                    ShowFieldsPanel(headerControl);
                    return;
                }

                var headerControl11 = GetDataGridColumnHeaderFromChild(e.Source);
                if (headerControl11 == null)
                {
                    MouseStatusOnDataGrid = POINTER_STATUS.Pressed;
                    var dataGrid = GetDataGridFromChild(e.Source);
                    if (dataGrid != null)
                    {
                        var selectedItems = dataGrid.SelectedItems.OfType<SoundViewModel>().ToList();
                        // The drag start point is recorded only when rows are already selected.
                        // Otherwise _leftDownPos keeps its earlier value.
                        if (selectedItems.Count > 0)
                        {
                            _leftDownPos = nowPoint.Position;
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Starts a drag of the selected rows after pausing playback and clearing the spotting and
        /// transfer flags. Nothing happens unless DoAllFilesExist accepts all of them.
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
                
                // With Alt held, the payload is text made of "ResultsList" and the ids, all joined
                // by "---"; for example, ids 12 and 40 give "ResultsList---12---40". A row whose
                // is_split equals -2 contributes the ids of its SplitSounds instead of its own.
                if(Utils.IsAltKeyDown())
                {
                    Action<DataObject> dndBuilder = (d) =>
                        {
                            try
                            {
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
                                d.Set(DataFormats.Text, "ResultsList---" + String.Join("---", bradavanSongId.ToArray()));
                            }
                            catch (Exception EE)
                            {
                                Utils.LogWrite(LogEventType.ERROR, $"DoDnD Action Factory: {EE.Message}");
                            }
                        };

                    // The builder runs at once on a new DataObject. If it throws, the error is
                    // logged and the drag goes ahead with whatever data was set.
                    DataObject dataObj = new DataObject();
                    dndBuilder(dataObj);
                    await DragDrop.DoDragDrop(e, dataObj, Avalonia.Input.DragDropEffects.Copy);
                }
                else
                {
                    // If any selected row is a PSE or SES store item, the text payload uses qId
                    // for store items and the numeric id for all other rows.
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
                        // For ordinary files, the clipboard file list is cleared, filled and
                        // pushed through Permission, and no DragDrop call is made. Split rows
                        // (is_split == -2) add each non-empty existing path of their parts. Other
                        // rows add their full path after substPath.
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
                        // This makes the next SelectionPostChanged return early once, so the
                        // selection event that follows the hand-over does not replay the sound.
                        IsDnDFromResults = true;
                    }
                    // Except for the Alt branch, the selected tags are added to the transfer
                    // history unless IsFromUCS is set. XferStores is made non-null before
                    // AddXferHistory runs.
                    if (IsFromUCS == false)
                    {
                        var tagmodels = MainWindowViewModel.Instance.GetSelectedTagModels();
                        if (elvezoOptions.Instance.XferStoreOption.XferStores == null)
                            elvezoOptions.Instance.XferStoreOption.XferStores = new List<TagModel>();
                        foreach (var tag in tagmodels)
                            NodeTreeViewModel.Instance.AddXferHistory(tag);
                    }
                }
                // IsFromUCS is reset after every drag that reaches this point, so it applies to
                // one drag only.
                IsFromUCS = false;
                IsDragging = false;
            }
            catch (Exception EE)
            {
                Utils.LogWrite(LogEventType.ERROR, $"DoDnD: {EE.Message}");
                IsDragging = false;
            }
        }


        /// <summary>
        /// Same reset as PointerReleased, for releases reported by a cell.
        /// </summary>
        private void OnDataGridResult_CellPointerReleased(BHDataGridCellPointerReleasedEventArgs args)
        {
            MouseStatusOnDataGrid = POINTER_STATUS.Released;
        }
        /// <summary>
        /// A left press clears the pitch-ball flag and allows playback. A right press sets
        /// bPreventPlay so the selection change it causes does not start playback, and gives text
        /// cells outside "groups" a context flyout built from the header, the cell text and the
        /// row's sound.
        /// </summary>
        private void OnDataGridResult_CellPointerPressed(BHDataGridCellPointerPressedEventArgs e)
        {

            PointerPoint nowPoint = e.PointerPressedEventArgs.GetCurrentPoint((e.PointerPressedEventArgs.Source as Control));
            if (nowPoint.Properties.IsLeftButtonPressed)
            {
                MainWindowViewModel.Instance.bPitchBallEngaged = false;
                bPreventPlay = false;
            }
            else if (nowPoint.Properties.IsRightButtonPressed)
            {
                bPreventPlay = true;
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


            // A left press on a cell sets Pressed and, if rows are selected, records the drag
            // start point, the same as a row press in PointerPressed.
            if (e.Cell != null && e.Column != null)
            {
                if (nowPoint.Properties.IsLeftButtonPressed)
                {
                    MouseStatusOnDataGrid = POINTER_STATUS.Pressed;
                    if (SelectedSounds.Count > 0)
                    {
                        _leftDownPos = nowPoint.Position; 
                    }
                }
                // A press on a "groups" cell, with either button, pauses the player and shows the
                // group flyout at the pointer.
                if ((string)e.Column.Header == "groups")
                {
                    SoundPlayer.Instance.Pause();

                    var ShowedFlyout = CreateGroupCellContextMenu();
                    if (ShowedFlyout != null)
                    {
                        // The Closed handler is attached before the flyout is shown. Together with
                        // the flag set below, SelectionChanged ignores events until the flyout is
                        // closed.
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
