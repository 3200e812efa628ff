/*
 * Keeps the marker grid's rows (cues, regions, loops and at most one sync row) in step with the
 * markers drawn on the waveform, and turns sample positions and pixel offsets into "mm:ss.fff"
 * text and back. DisplayMarkers rebuilds MarkerItems from the latest marker history entry or the
 * waveform's own marker list, plus a sync offset. The add commands ask for a name, append a row
 * and draw a matching marker, then call Refresh to sort the rows by position text and, when
 * auto-write is on, call SaveMarkerData. Grid selection and cell edits go back to the waveform
 * through SelMarker and the SetMarker*At calls, with bCellEditing and editCellValue shared between
 * the edit handlers. Most settings are read from and written straight into elvezoOptions.Instance,
 * and the static Instance lets other view models reach this one.
 */
using System;
using System.IO;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Collections.Generic;
using Dock.Model.Mvvm.Controls;
using ReactiveUI;
using System.Collections.ObjectModel;
using elvezo.Views;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia;
using Avalonia.Threading;
using System.Threading.Tasks;
using elvezo.Views.Tools;
using System.Linq;
using elvezo.WPFSoundVisualizationLib;
using elvezo.Models;
using elvezo.Models.Tools;
using elvezo.Model.Enum;
using elvezo.Services;

namespace elvezo.ViewModels.Tools
{
    public partial class MarkersViewModel : Tool
    {
        /// <summary>
        /// Set by the constructor, so it refers to the most recently built MarkersViewModel. Other
        /// view models, and this class's own auto-write checks, go through it.
        /// </summary>
        public static MarkersViewModel Instance;

        /// <summary>
        /// Counter for the identifiers of loaded rows. DisplayMarkers resets it to 0 and adds one
        /// after each row it loads, so loaded cue, region and loop rows get identifiers 0, 1, 2 and
        /// so on in source-list order. Because it is static, it is shared by every instance.
        /// </summary>
        public static int uniNum;
        /// <summary>
        /// Cleared at the start of DisplayMarkers and set to true only when that method adds a sync
        /// row with a non-zero offset.
        /// </summary>
        public bool IsSyncExist;

        /// <summary>
        /// The four add commands are bound in the constructor to OnAddCue, OnAddSync, OnAddRegion
        /// and OnAddLoop.
        /// </summary>
        public IReactiveCommand AddCue { get; }
        public IReactiveCommand AddSync { get; }
        public IReactiveCommand AddRegion { get; }
        public IReactiveCommand AddLoop { get; }

        /// <summary>
        /// Bound to OnWriteMarkerData, which refuses to run while markers are hidden and otherwise
        /// calls SaveMarkerData.
        /// </summary>
        public IReactiveCommand WriteMarkerData { get; }
        /// <summary>
        /// Bound to OnClearMarkerList, which removes every waveform marker control before it
        /// empties the rows.
        /// </summary>
        public IReactiveCommand ClearMarkerList { get; }

        private bool _IsMarkerFocusable = true;
        public bool IsMarkerFocusable
        {
            get => _IsMarkerFocusable;
            set
            {
                SetProperty(ref _IsMarkerFocusable, value);
            }
        }

        private bool _IsAddRegionActive = false;
        /// <summary>
        /// Besides storing the flag, the setter decides whether the waveform edit buttons show and
        /// enables the trim and delete-region menu actions. The buttons can show only when the
        /// ExtractButtons option is not "Hidden", the version is Pro and the current sound is not a
        /// cloud pack. In every other case they are forced off. The menu actions follow the value
        /// directly. Any exception is logged and not rethrown, so the stored value is already set
        /// even if the follow-up work fails.
        /// </summary>
        public bool IsAddRegionActive
        {
            get => _IsAddRegionActive;
            set
            {
                SetProperty(ref _IsAddRegionActive, value);
                try
                {
                    if (elvezoOptions.Instance.WaveformOption.ExtractButtons.Equals("Hidden"))
                    {
                        WaveformViewModel.Instance.bShowEditBtns = false;
                    }
                    else
                    if (MainWindowViewModel.Instance.Version == VersionControl.Pro)
                    {
                        // A null file info skips the cloud-pack test and shows the buttons
                        // according to the value.
                        SoundViewModel item = MainWindowViewModel.Instance.GetFileInfo();
                        if (item != null &&
                            item.is_cloudpack != CloudPackType.None
                            )
                        {
                            WaveformViewModel.Instance.bShowEditBtns = false;
                        }
                        else
                        {
                            WaveformViewModel.Instance.bShowEditBtns = value;
                        }
                    }
                    else
                    {
                        WaveformViewModel.Instance.bShowEditBtns = false;
                    }

                    // The main menu service may not exist yet, for example during start-up, so the
                    // menu items are touched only when it does.
                    if (MenuBinding.MainMenuService.Instance != null)
                    {
                        MenuBinding.MainMenuService.Instance.Action_Waveform_Trim_File_Destructively.IsEnabled = value;

                        MenuBinding.MainMenuService.Instance.Action_Waveform_Delete_Selected_Region.IsEnabled = value;
                    }
                }
                catch (Exception e)
                {
                    Helper.Utils.DeepLogWrite(e.Message, "MarkersViewModel.cs", "IsAddRegionActive", 108);
                }
            }
        }

        /// <summary>
        /// Has no backing field of its own. The value lives in the waveform options object, passed
        /// by ref to SetProperty, so it persists with the options. Each set also mirrors the value
        /// into the waveform's AutoWrite check item, and while _isCast is true it pushes the value
        /// to the options view model too.
        /// </summary>
        public bool IsAutoWrite
        {
            get =>  elvezoOptions.Instance.WaveformOption.IsAutoWrite;
            set
            {
                SetProperty(ref elvezoOptions.Instance.WaveformOption.IsAutoWrite, value);
                WaveformViewModel.Instance.AutoWrite.IsChecked = value;

                if (_isCast == true)
                {
                    Options.WaveformOptionViewModel.Instance?.UpdateValue(value);
                }
            }
        }

        /// <summary>
        /// Guard against a feedback loop. While UpdateValue runs, the setter does not call
        /// WaveformOptionViewModel back, since that view model is the one that started the update.
        /// </summary>
        bool _isCast = true;
        /// <summary>
        /// Receives the auto-write value from the options view model. It sets the property to the
        /// opposite value and then to the requested one. The stored value therefore passes through
        /// a different value first, so change-driven notification and the checkbox mirror still run
        /// when the option already held the target. Example: the option is already true and
        /// isAutoWrite is true; it is set to false and then to true, and the final state is true.
        /// </summary>
        public void UpdateValue(bool isAutoWrite)
        {
            _isCast = false;

            IsAutoWrite = !isAutoWrite;
            IsAutoWrite = isAutoWrite;

            _isCast = true;
        }

        /// <summary>
        /// Row index into MarkerItems, with -1 meaning no selection. The setter runs
        /// MarkerItem_SelectionChanged after every assignment, so setting it in code (as
        /// SelectMarker does) also pauses playback and moves the playhead.
        /// </summary>
        private int _MarkerIdx = -1;
        public int MarkerIdx
        {
            get { return _MarkerIdx; }
            set
            {
                SetProperty(ref _MarkerIdx, value);
                MarkerItem_SelectionChanged(value);
            }
        }

        /// <summary>
        /// Reads and writes the options field directly, so the value persists with the main options
        /// rather than with this view model.
        /// </summary>
        public double MarkerGridOpacity
        {
            get => elvezoOptions.Instance.MainOption.MarkerGridOpacity;
            set
            {
                SetProperty(ref elvezoOptions.Instance.MainOption.MarkerGridOpacity, value);
            }
        }

        /// <summary>
        /// Like MarkerGridOpacity, this property is stored in the main options object.
        /// </summary>
        public bool IsMarkerGridReadOnly
        {
            get => elvezoOptions.Instance.MainOption.IsMarkerGridReadOnly;
            set
            {
                SetProperty(ref elvezoOptions.Instance.MainOption.IsMarkerGridReadOnly, value);
            }
        }

        /// <summary>
        /// Each grid command receives the raw Avalonia event arguments, and the constructor wires
        /// it to its private handler.
        /// </summary>
        public ReactiveCommand<KeyEventArgs, Unit> MarkerGrid_KeyDown { get; }
        public ReactiveCommand<BHDataGridCellEditEndedEventArgs, Unit> MarkerGrid_CellEditEnded { get; }
        public ReactiveCommand<BHDataGridPreparingCellForEditEventArgs, Unit> MarkerGrid_PreparingCellForEdit { get; }

        public ReactiveCommand<PointerPressedEventArgs, Unit> MarkerGrid_PointerPressed { get; }
        public ReactiveCommand<PointerReleasedEventArgs, Unit> MarkerGrid_PointerReleased { get; }

        /// <summary>
        /// Walks from the event source to its parent BHDataGridCell and returns early when the
        /// source is not a control inside a cell. Exceptions are logged and swallowed.
        /// </summary>
        private void OnMarkerGrid_PointerPressed(PointerPressedEventArgs e)
        {
            try
            {

                if (e == null || e.Source == null)
                {
                    return;
                }

                if (!(e.Source is Avalonia.Controls.Control control))
                {
                    return;
                }

                var cell = control.Parent as BHDataGridCell;
                if (cell == null)
                {
                    return;
                }
            }
            catch (Exception exx)
            {
                Helper.Utils.LogWrite(Helper.LogEventType.Error, $"OnMarkerGrid_PointerPressed: {exx.Message}", "MarkersViewModel.cs", "OnMarkerGrid_PointerPressed", 180);
            }
        }

        /// <summary>
        /// Works out the row under the pointer by walking control, then parent cell, then cell
        /// presenter, then the presenter's templated parent row. Any missing link ends the handler
        /// quietly.
        /// </summary>
        private void OnMarkerGrid_PointerReleased(PointerReleasedEventArgs e)
        {
            try
            {
                if (e == null || e.Source == null)
                {
                    return;
                }

                if (!(e.Source is Avalonia.Controls.Control control))
                {
                    return;
                }

                var cell = control.Parent as BHDataGridCell;
                if (cell == null)
                {
                    return;
                }

                var presenter = cell.Parent as BHDataGridCellsPresenter;
                if (presenter == null)
                {
                    return;
                }

                var row = presenter.TemplatedParent as BHDataGridRow;
                if (row == null)
                {
                    return;
                }

                // A click on the row that is already selected gives no new MarkerIdx, so the
                // selection is re-run here so that the click still re-selects that marker. This is
                // skipped when the click started a cell edit.
                int newIndex = row.Index;
                if (newIndex == MarkerIdx && !bCellEditing)
                {
                    MarkerItem_SelectionChanged(MarkerIdx);
                }
            }
            catch (Exception exx)
            {
                Helper.Utils.LogWrite(Helper.LogEventType.Error, $"OnMarkerGrid_PointerReleased: {exx.Message}", "MarkersViewModel.cs", "OnMarkerGrid_PointerReleased", 210);
            }
            finally
            {
                // Runs on every release, including the early returns, so bCellEditing lasts only
                // from PreparingCellForEdit until the next pointer release.
                bCellEditing = false;
            }
        }

        /// <summary>
        /// Reacts to a new grid row. It hides the yellow in and out markers, and for a non-negative
        /// index it pauses playback and reads the row's identifier. It then waits 100 ms on the
        /// task pool and returns to the main thread to call SelMarker. Because bCellEditing is
        /// checked only after the delay, an edit that begins within those 100 ms stops the playhead
        /// from jumping. Nothing happens while markers are hidden.
        /// </summary>
        private void MarkerItem_SelectionChanged(int selIdx)
        {
            if (WaveformViewModel.Instance.IsHideMarkers)
            {
                return;
            }

            WaveformViewModel.Instance.mrkInYellowVisible = false;
            WaveformViewModel.Instance.mrkOutYellowVisible = false;
            if (selIdx < 0)
            {
                return;
            }

            SoundPlayer.Instance.Pause();
            // -100 marks a null row. It is passed on to SelMarker, where GetMarkerInfo is asked
            // about it.
            int identifier = -100;
            // selIdx must be below MarkerItems.Count. The indexer throws otherwise, and nothing in
            // this method catches it.
            MarkerPanelModel item = MarkerItems[selIdx];
            if (item != null)
            {
                identifier = item.identifier;
            }

            Scheduler.Schedule(RxApp.TaskpoolScheduler, async () => {
                await Task.Delay(100);

                Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                {
                    if (!bCellEditing)
                    {
                        Helper.Utils.UserLogWrite(Helper.LogEventType.Information, "OnSingleClickTimerElapsed: before SelMarker");
                        SelMarker(identifier);
                    }
                });
            }
            );
        }

        /// <summary>
        /// Moves the playhead to a marker identified by its identifier. GetMarkerInfo must return
        /// exactly two values: the marker's pixel offset and its pixel width on the timeline. The
        /// pixel values become seconds on the UI thread. Unzoomed, sec = pos / (Width - 1) *
        /// ChannelLength; for example, pos 250 with Width 1001 and ChannelLength 60 gives 15.0 s.
        /// The option argument is passed on to MovePlayHeadToMarker and also lets the move happen
        /// while a cell is being edited.
        /// </summary>
        public void SelMarker(int identifier, bool option = true)
        {
            double sec = 0.0D, duration = 0.0D;
            double markerPos = 0;
            double markerDuration = 0;
            try
            {
                if (WaveformViewModel.Instance == null)
                {
                    Helper.Utils.LogWrite(Helper.LogEventType.Warning, "SelMarker: WaveformViewModel.Instance is null", "MarkersViewModel.cs", "SelMarker", 264);
                    return;
                }

                var markerInfo = WaveformViewModel.Instance.GetMarkerInfo(identifier);
                if (markerInfo == null || markerInfo.Count != 2)
                {
                    Helper.Utils.LogWrite(Helper.LogEventType.Warning, $"SelMarker: Invalid marker info for identifier: {identifier}", "MarkersViewModel.cs", "SelMarker", 271);
                    return;
                }

                markerPos = markerInfo[0];
                markerDuration = markerInfo[1];
                if (WaveformTimeline.Instance == null)
                {
                    Helper.Utils.LogWrite(Helper.LogEventType.Warning, "SelMarker: WaveformTimeline.Instance is null", "MarkersViewModel.cs", "SelMarker", 281);
                    return;
                }

                // A marker whose start is left of the timeline or whose end runs past its width
                // lies outside the zoomed view. The waveform is unzoomed and the marker info is
                // fetched again, so the pixel values refer to the full timeline.
                if (markerPos < 0 || markerPos + markerDuration > WaveformTimeline.Instance.Width)
                {
                    WaveformViewModel.Instance.UnZoomWaveformFull();
                    markerInfo.Clear();

                    markerInfo = WaveformViewModel.Instance.GetMarkerInfo(identifier);
                    if (markerInfo == null || markerInfo.Count != 2)
                    {
                        return;
                    }
                    markerPos = markerInfo[0];
                    markerDuration = markerInfo[1];
                }

                if (MyWaveForm.Instance == null)
                {
                    Helper.Utils.LogWrite(Helper.LogEventType.Warning, "SelMarker: MyWaveForm.Instance is null", "MarkersViewModel.cs", "SelMarker", 299);
                    return;
                }

                // Not awaited, so SelMarker returns before the conversion runs. The lambda reads
                // the captured markerPos and markerDuration and writes into the captured sec and
                // duration.
                Dispatcher.UIThread.InvokeAsync(() => {
                    try
                    {
                        if (WaveformViewModel.Instance._zoomed == false)
                        {
                            if (WaveformTimeline.Instance.Width <= 1)
                            {
                                Helper.Utils.LogWrite(Helper.LogEventType.Warning, "SelMarker: Invalid WaveformTimeline width", "MarkersViewModel.cs", "SelMarker", 312);
                                return;
                            }
                            sec = markerPos / (WaveformTimeline.Instance.Width - 1) * MyWaveForm.Instance.ChannelLength;
                        }
                        else
                        {
                            // The current zoom window is the pair of zoomList entries at zoomLevel
                            // and zoomLevel + 1, so zoomLevel + 1 must be a valid index.
                            if (WaveformViewModel.Instance.zoomList == null ||
                                WaveformViewModel.Instance.zoomLevel + 1 >= WaveformViewModel.Instance.zoomList.Count)
                            {
                                Helper.Utils.LogWrite(Helper.LogEventType.Warning, "SelMarker: Invalid zoom level or zoom list", "MarkersViewModel.cs", "SelMarker", 325);
                                return;
                            }

                            var ZoomStart = WaveformViewModel.Instance._zoomStart;
                            var ZoomEnd = WaveformViewModel.Instance._zoomEnd;

                            // Rebuilds the zoom start and end in frames, seconds (rounded to 2
                            // decimals) and bytes from the zoom list before they are used, so the
                            // conversion below uses values that match the current zoom level.
                            WaveformViewModel.Instance._zoomStart = WaveformViewModel.Instance.zoomList[WaveformViewModel.Instance.zoomLevel];
                            WaveformViewModel.Instance._zoomEnd = WaveformViewModel.Instance.zoomList[WaveformViewModel.Instance.zoomLevel + 1];

                            WaveformViewModel.Instance._zoomStartSec = Math.Round(MyWaveForm.Instance.FrameToSec(WaveformViewModel.Instance._zoomStart, true), 2);
                            WaveformViewModel.Instance._zoomEndSec = Math.Round(MyWaveForm.Instance.FrameToSec(WaveformViewModel.Instance._zoomEnd, false), 2);
                            WaveformViewModel.Instance._zoomStartBytes = MyWaveForm.Instance.SecToBytes(WaveformViewModel.Instance._zoomStartSec, WaveformViewModel.Instance.streamLength, WaveformViewModel.Instance.channelLen);
                            WaveformViewModel.Instance._zoomEndBytes = MyWaveForm.Instance.SecToBytes(WaveformViewModel.Instance._zoomEndSec, WaveformViewModel.Instance.streamLength, WaveformViewModel.Instance.channelLen);

                            double stp = WaveformViewModel.Instance._zoomStartSec;
                            double end = WaveformViewModel.Instance._zoomEndSec;

                            if (WaveformTimeline.Instance.Width <= 1 ||
                                WaveformViewModel.Instance._zoomEndSec - WaveformViewModel.Instance._zoomStartSec == 0)
                            {
                                Helper.Utils.LogWrite(Helper.LogEventType.Warning, "SelMarker: Invalid zoom calculation parameters", "MarkersViewModel.cs", "SelMarker", 354);
                                return;
                            }

                            // Zoomed, the pixel maps into the visible window: sec = pos / (Width -
                            // 1) * (endSec - startSec) + startSec. For example, a 10 to 20 s
                            // window with pos 500 and Width 1001 gives 0.5 * 10 + 10 = 15.0 s.
                            sec = (markerPos / (WaveformTimeline.Instance.Width - 1) * (WaveformViewModel.Instance._zoomEndSec - WaveformViewModel.Instance._zoomStartSec) + WaveformViewModel.Instance._zoomStartSec);

                        }
                        // Position and duration are kept to the millisecond, matching the
                        // three-digit format of the grid's position column.
                        sec = Math.Round(sec, 3);

                        // Zero-width markers, such as cues and the sync point, skip the width
                        // checks and always get duration 0.
                        if (markerDuration == 0)
                        {
                            duration = 0.0D;
                        }
                        else
                        {
                            if (WaveformTimeline.Instance.Width <= 1)
                            {
                                Helper.Utils.LogWrite(Helper.LogEventType.Warning, "SelMarker: Invalid WaveformTimeline width for duration calculation", "MarkersViewModel.cs", "SelMarker", 373);
                                return;
                            }

                            if (WaveformViewModel.Instance._zoomed == false)
                            {
                                duration = markerDuration / (WaveformTimeline.Instance.Width - 1) * MyWaveForm.Instance.ChannelLength; // zero duration marker can't be moved
                            }
                            else
                            {
                                if (WaveformViewModel.Instance._zoomEndSec - WaveformViewModel.Instance._zoomStartSec == 0)
                                {
                                    Helper.Utils.LogWrite(Helper.LogEventType.Warning, "SelMarker: Invalid zoom duration calculation parameters", "MarkersViewModel.cs", "SelMarker", 385);
                                    return;
                                }

                                // The duration uses the same scale as the position but without the
                                // window-start offset, since it is a length and not a point in
                                // time.
                                duration = markerDuration / (WaveformTimeline.Instance.Width - 1) * (WaveformViewModel.Instance._zoomEndSec - WaveformViewModel.Instance._zoomStartSec);
                            }
                            duration = Math.Round(duration, 3);
                        }
                        // During a cell edit the move happens only when option is false, which is
                        // how OnMarkerGrid_PreparingCellForEdit calls this method.
                        if (bCellEditing == false || option == false)
                        {
                            WaveformViewModel.Instance.MovePlayHeadToMarker(sec, duration, option);
                        }
                    }
                    catch (Exception e)
                    {
                        Helper.Utils.LogWrite(Helper.LogEventType.Error, $"SelMarker Async: {e.Message}", "MarkersViewModel.cs", "SelMarker", 403);
                    }
                }
                );
            }
            catch (Exception ex)
            {
                Helper.Utils.LogWrite(Helper.LogEventType.Error, $"SelMarker: {ex.Message}", "MarkersViewModel.cs", "SelMarker", 409);
            }
        }

        /// <summary>
        /// The rows shown in the marker grid. Refresh and DisplayMarkers empty and refill this same
        /// collection instead of replacing it.
        /// </summary>
        private ObservableCollection<MarkerPanelModel> _MarkerItems;
        public ObservableCollection<MarkerPanelModel> MarkerItems
        {
            get => _MarkerItems;
            set
            {
                SetProperty(ref _MarkerItems, value);
            }
        }

        /// <summary>
        /// Text of the cell before editing. PreparingCellForEdit captures it, CellEditEnded
        /// compares the edited value against it, and it is reset to "" afterwards.
        /// </summary>
        public string editCellValue = "";
        /// <summary>
        /// Sets Instance first and then creates an empty row collection. Each command is bound to
        /// its handler here, so they are ready before the view binds to them.
        /// </summary>
        public MarkersViewModel()
        {
            Instance = this;

            MarkerItems = new ObservableCollection<MarkerPanelModel>();

            AddCue = ReactiveCommand.Create(OnAddCue);
            AddSync = ReactiveCommand.Create(OnAddSync);
            AddRegion = ReactiveCommand.Create(OnAddRegion);
            AddLoop = ReactiveCommand.Create(OnAddLoop);

            WriteMarkerData = ReactiveCommand.Create(OnWriteMarkerData);
            ClearMarkerList = ReactiveCommand.Create(OnClearMarkerList);

            MarkerGrid_KeyDown = ReactiveCommand.Create<KeyEventArgs>(OnMarkerGrid_KeyDown);
            MarkerGrid_CellEditEnded = ReactiveCommand.Create<BHDataGridCellEditEndedEventArgs>(OnMarkerGrid_CellEditEnded);
            MarkerGrid_PreparingCellForEdit = ReactiveCommand.Create<BHDataGridPreparingCellForEditEventArgs>(OnMarkerGrid_PreparingCellForEdit);

            MarkerGrid_PointerPressed = ReactiveCommand.Create<PointerPressedEventArgs>(OnMarkerGrid_PointerPressed);
            MarkerGrid_PointerReleased = ReactiveCommand.Create<PointerReleasedEventArgs>(OnMarkerGrid_PointerReleased);
        }


        /// <summary>
        /// Adds a cue at the playhead. It runs only when the version's enum value is above
        /// Standard, markers are shown, a file is selected, the file is local and not local cloud,
        /// and it is a WAV. The playhead pixel is read before the name dialog is awaited, so the
        /// cue lands where the playhead was when the command ran. When auto-write is on, playback
        /// stops; otherwise the dialog warns that nothing will be written.
        /// </summary>
        public async void OnAddCue()
        {
            if ((int)MainWindowViewModel.Instance.Version <= (int)VersionControl.Standard)
            {
                return;
            }

            if (elvezoOptions.Instance.WaveformOption.IsHideMarkers)
            {
                Utils.SetMark($"Not Allowed When Hide Markers is ON", true);
                return;
            }

            SoundViewModel ritem = MainWindowViewModel.Instance.GetFileInfo();
            if (ritem == null)
            {
                return;
            }

            if (ritem.sFullPath.StartsWith("http") || MainWindowViewModel.Instance.isLocalCloud == true)
            {
                Utils.SetMark($"Not Allowed for HTTP Files:", true);
                return;
            }

            if (Helper.Utils.isWaveFile(ritem.filename) == false)
            {
                Utils.SetMark($"WAV Files Only", true);
                return;
            }

            double dCurPos = WaveformViewModel.Instance.mrkPlayHeadMargin.Left;

            string warnMsg = "(Auto-Write is Disabled)";
            if (IsAutoWrite)
            {
                elvezo.Services.SoundPlayer.Instance.Stop();

                warnMsg = "";
            }

            string calloutName = await Utils.ShowInputDialog(
                $"Input Marker Name:",
                $"{warnMsg}",
                $"/Assets/Markers/BHMarkerOrange.svg",
                ""
                );

            // A cancelled or empty name aborts before any row or marker is created.
            if (string.IsNullOrEmpty(calloutName))
            {
                Utils.SetMark($"No Marker Name Added", true);
                return;
            }

            // Maps the zoomed pixel into the _zoomStartBytes to _zoomEndBytes range, then back to
            // a pixel on the full timeline through TotalSampleCount * 2.0. Example: Width 1001,
            // pixel 500, bytes 1000 to 3000 gives 2000; with TotalSampleCount 4000 that is 2000 /
            // 8000 * 1000 = 250 px.
            if (WaveformViewModel.Instance._zoomed)
            {
                var markerPos = dCurPos / (WaveformTimeline.Instance.Width - 1) * (WaveformViewModel.Instance._zoomEndBytes - WaveformViewModel.Instance._zoomStartBytes) + WaveformViewModel.Instance._zoomStartBytes;
                dCurPos = (markerPos / (MyWaveForm.Instance.TotalSampleCount * 2.0)) * (WaveformTimeline.Instance.Width - 1);
            }

            // Full-timeline pixel to seconds; with 250 px, Width 1001 and ChannelLength 60 this
            // gives 15.0 s.
            double dCurTime = dCurPos / (WaveformTimeline.Instance.Width - 1) * MyWaveForm.Instance.ChannelLength;
            dCurTime = Math.Round(dCurTime, 3);

            // Without a folder no row or marker is added, but Refresh still runs and, with
            // auto-write on, the data is still saved.
            if (ritem.sFolder.Length != 0)
            {
                var newItem = new MarkerPanelModel();
                newItem.type = "CUE";
                newItem.name = calloutName;
                newItem.position = ConvertTimeToString(dCurTime, false);
                newItem.duration = ConvertTimeToString(0.0D, true);
                // The row's identifier must match the one given to AddCueMarker next, because
                // later lookups such as GetMarkerInfo, SetMarkerTextAt and RemoveMarkerControl
                // find the drawn marker by it.
                newItem.identifier = WaveformView.Instance.GetMarkerCount();

                MarkerItems.Add(newItem);

                WaveformView.Instance.AddCueMarker(newItem.identifier, dCurPos, newItem.name, elvezoOptions.Instance.WaveformOption.IsHideMarkers);
            }

            Refresh();
            if (Instance.IsAutoWrite == true)
            {
                SaveMarkerData(ritem, false);
            }
        }

        /// <summary>
        /// Sets the sync point at the playhead. AddSyncPoint shows the user any refusal and updates
        /// the row and drawing. The guards are then repeated without messages before the waveform's
        /// sync offset is updated.
        /// </summary>
        public void OnAddSync()
        {
            double dCurPos = WaveformViewModel.Instance.mrkPlayHeadMargin.Left;
            AddSyncPoint(dCurPos);

            SoundViewModel item = MainWindowViewModel.Instance.GetFileInfo();
            if (MainWindowViewModel.Instance.TabState != TabStateEnum.ResultsTab ||
                WaveformViewModel.Instance.IsHideMarkers ||
                MainWindowViewModel.Instance.isLocalCloud == true ||
                (item != null && item.sFullPath.StartsWith("http")))
            {
                return;
            }

            double dCurTime = dCurPos / (WaveformTimeline.Instance.Width - 1) * MyWaveForm.Instance.ChannelLength;
            dCurTime = Math.Round(dCurTime, 3);

            // Seconds to a sample offset: time * TotalSampleCount / (ChannelLength *
            // ChannelNumber). Example: 15 s with TotalSampleCount 5,292,000, ChannelLength 60 and
            // 2 channels gives 15 * 5,292,000 / 120 = 661,500.
            long offset = (long)(dCurTime * MyWaveForm.Instance.TotalSampleCount / (MyWaveForm.Instance.ChannelLength * MyWaveForm.Instance.ChannelNumber));
            // UpdateSyncPoint runs only when AddSyncPoint did not refuse the sync row.
            WaveformViewModel.Instance.UpdateSyncPoint(offset, null, true);
        }


        /// <summary>
        /// Replaces the sync row and redraws the sync marker. It works only on the Results tab with
        /// markers shown and only in the Pro version; other versions return without any message.
        /// The current file info must be non-null here, since its path is read without a check.
        /// </summary>
        public void AddSyncPoint(double curPos)
        {
            if (MainWindowViewModel.Instance.TabState != TabStateEnum.ResultsTab)
            {
                Utils.SetMark($"Results List Only!", true);
                return;
            }

            if (WaveformViewModel.Instance.IsHideMarkers)
            {
                Utils.SetMark($"Not Allowed When Hide Markers is ON", true);
                return;
            }

            if (MainWindowViewModel.Instance.Version == VersionControl.Pro)
            {
                SoundViewModel item = MainWindowViewModel.Instance.GetFileInfo();
                if (item.sFullPath.StartsWith("http") || MainWindowViewModel.Instance.isLocalCloud == true)
                {
                    Utils.SetMark($"Not Allowed for HTTP Files:", true);
                    return;
                }

                double dCurTime = curPos / (WaveformTimeline.Instance.Width - 1) * MyWaveForm.Instance.ChannelLength;
                dCurTime = Math.Round(dCurTime, 3);

                string type = "";
                MarkerPanelModel newMarker = null;
                if (item.sFolder.Length != 0)
                {
                    int count = 0;
                    // Removes the first "Sync" row and stops at once. Removing an item and then
                    // moving on with the same foreach would throw, because the collection changed
                    // during enumeration.
                    foreach (MarkerPanelModel sPoint in MarkerItems)
                    {
                        type = sPoint.type;
                        if (type == "Sync")
                        {
                            MarkerItems.Remove(sPoint);
                            break;
                        }
                        count++;
                    }

                    // Sync rows and their marker control always use identifier -1, so this removes
                    // the old sync marker before a new one is drawn.
                    WaveformViewModel.Instance.RemoveMarkerControl(-1);

                    newMarker = new MarkerPanelModel();
                    newMarker.type = "Sync";
                    newMarker.name = "SYNC";
                    newMarker.position = ConvertTimeToString(dCurTime, false);
                    newMarker.duration = ConvertTimeToString(0, true);
                    newMarker.identifier = -1;

                    MarkerItems.Add(newMarker);
                }

                // The sync marker is drawn even when the file has no folder and no row was added.
                WaveformView.Instance.AddSync(curPos, elvezoOptions.Instance.WaveformOption.IsHideMarkers);

                Refresh();
            }
        }

        /// <summary>
        /// Adds a named region from the current selection and uses the same guard chain as
        /// OnAddCue. The row takes its position and duration from _zoomStartSec and _zoomEndSec.
        /// The drawn marker instead spans from the yellow in-marker pixel to the out-marker pixel
        /// plus mrkOutYellowMarginOffset.
        /// </summary>
        public async void OnAddRegion()
        {
            if ((int)MainWindowViewModel.Instance.Version <= (int)VersionControl.Standard)
            {
                return;
            }

            if (elvezoOptions.Instance.WaveformOption.IsHideMarkers)
            {
                Utils.SetMark($"Not Allowed When Hide Markers is ON", true);
                return;
            }

            SoundViewModel ritem = MainWindowViewModel.Instance.GetFileInfo();
            if (ritem == null)
            {
                return;
            }

            if (ritem.sFullPath.StartsWith("http") || MainWindowViewModel.Instance.isLocalCloud == true)
            {
                Utils.SetMark($"Not Allowed for HTTP Files:", true);
                return;
            }

            if (Helper.Utils.isWaveFile(ritem.filename) == false)
            {
                Utils.SetMark($"WAV Files Only", true);
                return;
            }

            string warnMsg = "(Auto-Write is Disabled)";
            if (IsAutoWrite)
            {
                elvezo.Services.SoundPlayer.Instance.Stop();

                warnMsg = "";
            }

            string calloutName = await Utils.ShowInputDialog(
                $"Input Region Name:",
                $"{warnMsg}",
                $"/Assets/Markers/BHMarkerPurpleDouble.svg",
                "");

            if (string.IsNullOrEmpty(calloutName))
            {
                Utils.SetMark($"No Marker Name Added", true);
                return;
            }

            double dStartPos = 0;
            double dEndPos = 0;

            dStartPos = WaveformViewModel.Instance.mrkInYellowMargin.Left;
            dEndPos = WaveformViewModel.Instance.mrkOutYellowMargin.Left;

            // A file without a folder ends here, after the dialog, with nothing added and nothing
            // saved.
            if (ritem.sFolder.Length == 0)
            {
                return;
            }

            {
                var newItem = new MarkerPanelModel();

                newItem.type = "Region";
                newItem.name = calloutName;
                newItem.position = ConvertTimeToString(WaveformViewModel.Instance._zoomStartSec, false);
                newItem.duration = ConvertTimeToString(WaveformViewModel.Instance._zoomEndSec - WaveformViewModel.Instance._zoomStartSec, true);
                newItem.identifier = WaveformView.Instance.GetMarkerCount();

                MarkerItems.Add(newItem);

                dEndPos = dEndPos + WaveformViewModel.Instance.mrkOutYellowMarginOffset;
                WaveformView.Instance.AddRegionMarker(newItem.identifier, dStartPos, dEndPos - dStartPos, newItem.name, elvezoOptions.Instance.WaveformOption.IsHideMarkers);

                // Once the region exists, the selection box, highlight, range and yellow in and
                // out markers are hidden, and the range opacity goes back to 1.
                WaveformViewModel.Instance.selectionBoxVisible = false;
                WaveformViewModel.Instance.selectionHighlightVisible = false;
                WaveformViewModel.Instance.selectionRangeVisible = false;
                WaveformViewModel.Instance.mrkInYellowVisible = false;
                WaveformViewModel.Instance.mrkOutYellowVisible = false;
                WaveformViewModel.Instance.selectionRangeOpacity = 1;

                Refresh();
                if (Instance.IsAutoWrite == true)
                {
                    SaveMarkerData(ritem, false);
                }
            }
        }

        /// <summary>
        /// Adds a named loop from the current selection with the same guard chain as OnAddCue. The
        /// result differs from OnAddRegion only in the row type "Loop", the dialog icon and the
        /// AddLoopMarker drawing call.
        /// </summary>
        public async void OnAddLoop()
        {
            if ((int)MainWindowViewModel.Instance.Version <= (int)VersionControl.Standard)
            {
                return;
            }

            if (elvezoOptions.Instance.WaveformOption.IsHideMarkers)
            {
                Utils.SetMark($"Not Allowed When Hide Markers is ON", true);
                return;
            }

            SoundViewModel ritem = MainWindowViewModel.Instance.GetFileInfo();
            if (ritem == null)
            {
                return;
            }

            if (ritem.sFullPath.StartsWith("http") || MainWindowViewModel.Instance.isLocalCloud == true)
            {
                Utils.SetMark($"Not Allowed for HTTP Files:", true);
                return;
            }

            if (Helper.Utils.isWaveFile(ritem.filename) == false)
            {
                Utils.SetMark($"WAV Files Only", true);
                return;
            }

            string warnMsg = "(Auto-Write is Disabled)";
            if (IsAutoWrite)
            {
                elvezo.Services.SoundPlayer.Instance.Stop();

                warnMsg = "";
            }

            string calloutName = await Utils.ShowInputDialog(
                $"Input Loop Name:",
                $"{warnMsg}",
                $"/Assets/Markers/BHMarkerBlueDouble.svg",
                "");

            if (string.IsNullOrEmpty(calloutName))
            {
                Utils.SetMark($"No Marker Name Added", true);
                return;
            }

            double dStartPos = 0;
            double dEndPos = 0;

            // The loop's pixel span comes from the yellow selection markers, and its row text
            // comes from the zoom start and end seconds.
            dStartPos = WaveformViewModel.Instance.mrkInYellowMargin.Left;
            dEndPos = WaveformViewModel.Instance.mrkOutYellowMargin.Left;

            if (ritem.sFolder.Length == 0)
            {
                return;
            }

            {
                var newItem = new MarkerPanelModel();

                newItem.type = "Loop";
                newItem.name = calloutName;
                newItem.position = ConvertTimeToString(WaveformViewModel.Instance._zoomStartSec, false);
                newItem.duration = ConvertTimeToString(WaveformViewModel.Instance._zoomEndSec - WaveformViewModel.Instance._zoomStartSec, true);
                newItem.identifier = WaveformView.Instance.GetMarkerCount();

                MarkerItems.Add(newItem);

                // The out marker's offset is added to its left margin, so the drawn loop reaches
                // to the out marker's reference point and not just its left edge.
                dEndPos = dEndPos + WaveformViewModel.Instance.mrkOutYellowMarginOffset;
                WaveformView.Instance.AddLoopMarker(newItem.identifier, dStartPos, dEndPos - dStartPos, newItem.name, elvezoOptions.Instance.WaveformOption.IsHideMarkers);

                WaveformViewModel.Instance.selectionBoxVisible = false;
                WaveformViewModel.Instance.selectionHighlightVisible = false;
                WaveformViewModel.Instance.selectionRangeVisible = false;
                WaveformViewModel.Instance.mrkInYellowVisible = false;
                WaveformViewModel.Instance.mrkOutYellowVisible = false;
                WaveformViewModel.Instance.selectionRangeOpacity = 1;

                Refresh();
                if (Instance.IsAutoWrite == true)
                {
                    SaveMarkerData(ritem, false);
                }
            }
        }

        /// <summary>
        /// Removes the first row whose identifier equals id. The current file info must be
        /// non-null, and HTTP or local-cloud files are refused. The drawn marker control is not
        /// touched here; callers such as OnRemoveMarkerItem remove it themselves. When bDel is true
        /// and auto-write is on, the change is written through OnWriteMarkerData, which refuses
        /// while markers are hidden.
        /// </summary>
        public void RemoveMarkerItem(int id, bool bDel)
        {
            SoundViewModel item = MainWindowViewModel.Instance.GetFileInfo();
            if (item.sFullPath.StartsWith("http") || MainWindowViewModel.Instance.isLocalCloud == true)
            {
                Utils.SetMark($"Not Allowed for HTTP Files:", true);
                return;
            }

            for (int i = 0; i < MarkerItems.Count; i++)
            {
                MarkerPanelModel m = MarkerItems[i];
                if (m.identifier == id)
                {

                    if (m.type.Equals("Region") || m.type.Equals("Loop"))
                    {
                        // MarkerIdx is a row index, so the selection overlay is hidden only when
                        // the removed row is the selected one.
                        if (MarkerIdx == i)
                        {
                            WaveformViewModel.Instance.selectionHighlightVisible = false;
                            WaveformViewModel.Instance.selectionRangeVisible = false;
                            WaveformViewModel.Instance.mrkInYellowVisible = false;
                            WaveformViewModel.Instance.mrkOutYellowVisible = false;
                        }
                    }

                    // The loop breaks right after RemoveAt, so the shifted indices of the
                    // remaining rows are never used.
                    MarkerItems.RemoveAt(i);
                    if (elvezoOptions.Instance.WaveformOption.IsAutoWrite == true && bDel == true)
                    {
                        OnWriteMarkerData();
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Sorts the rows by position and refills the collection with new row objects holding the
        /// same five values. References kept to the old row objects no longer point into the list,
        /// and any MarkerIdx that was set refers to the new order.
        /// </summary>
        public void Refresh()
        {
            //sort by start time
            List<MarkerPanelModel> items = new List<MarkerPanelModel>(MarkerItems);
            // List.Sort is not stable, so rows with equal position text may come back in any
            // order.
            items.Sort(new MarkerModelComparer());

            MarkerItems.Clear();
            for (int i = 0; i < items.Count; i++)
            {
                var item = new MarkerPanelModel();
                {
                    item.type = items[i].type;
                    item.name = items[i].name;
                    item.position = items[i].position;
                    item.duration = items[i].duration;
                    item.identifier = items[i].identifier;
                    MarkerItems.Add(item);
                }
            }

        }

        /// <summary>
        /// Orders rows by comparing their position strings. Because positions are zero-padded
        /// "mm:ss.fff", text order matches time order while the minutes fit in two digits; for
        /// example, "01:05.000" sorts before "10:00.000".
        /// </summary>
        public class MarkerModelComparer : IComparer<MarkerPanelModel>
        {
            int IComparer<MarkerPanelModel>.Compare(MarkerPanelModel x, MarkerPanelModel y)
            {
                return string.Compare(x.position, y.position);
            }
        }

        /// <summary>
        /// Removes only the rows; the drawn markers stay on the waveform.
        /// </summary>
        public void ClearMarkerItems()
        {
            MarkerItems.Clear();
        }

        /// <summary>
        /// Rebuilds every row from the loaded audio. A null file info returns before the clear, so
        /// the old rows stay. Otherwise the rows are cleared, the markers are read from the newest
        /// markerHistoryList entry (or the waveform's ListMarker when there is no history), each is
        /// converted to time text and a sync row is added when an offset exists. The whole list is
        /// then sorted. Each stage logs and contains its own exceptions, so one bad marker does not
        /// stop the rest.
        /// </summary>
        public void DisplayMarkers()
        {
            try
            {
                uniNum = 0;
                IsSyncExist = false;

                SoundViewModel FileInfo = MainWindowViewModel.Instance.GetFileInfo();

                if (FileInfo == null)
                {
                    Helper.Utils.LogWrite(Helper.LogEventType.Warning, "DisplayMarkers: FileInfo is null", "MarkersViewModel.cs", "DisplayMarkers", 896);
                    return;
                }

                ClearMarkerItems();

                if (MyWaveForm.Instance == null)
                {
                    Helper.Utils.LogWrite(Helper.LogEventType.Warning, "DisplayMarkers: MyWaveForm.Instance is null", "MarkersViewModel.cs", "DisplayMarkers", 905);
                    return;
                }

                // Set channels once before any marker processing
                if (MainWindowViewModel.Instance.TabState != TabStateEnum.ResultsTab)
                {
                    try
                    {
                        FileInfo.channels = MyWaveForm.Instance.ChannelNumber;
                    }
                    catch (Exception ex)
                    {
                        Helper.Utils.LogWrite(Helper.LogEventType.Error, $"DisplayMarkers: Error setting channels: {ex.Message}", "MarkersViewModel.cs", "DisplayMarkers", 915);
                    }
                }

                // The newest history entry wins over the markers read from the waveform, so edits
                // not yet written are shown.
                List<MarkerClass.MarkerStruct> bradavanCues = null;

                // Safely get marker list
                try
                {
                    if (WaveformViewModel.Instance == null)
                    {
                        Helper.Utils.LogWrite(Helper.LogEventType.Warning, "DisplayMarkers: WaveformViewModel.Instance is null", "MarkersViewModel.cs", "DisplayMarkers", 925);
                        return;
                    }

                    if (WaveformViewModel.Instance.markerHistoryList != null && WaveformViewModel.Instance.markerHistoryList.Count > 0)
                    {
                        bradavanCues = WaveformViewModel.Instance.markerHistoryList.Last();
                    }
                    else if (MyWaveForm.Instance != null)
                    {
                        bradavanCues = MyWaveForm.Instance.ListMarker;
                    }
                }
                catch (Exception ex)
                {
                    Helper.Utils.LogWrite(Helper.LogEventType.Error, $"DisplayMarkers: Error retrieving marker list: {ex.Message}", "MarkersViewModel.cs", "DisplayMarkers", 941);
                    bradavanCues = null;
                }

                long frameLength = 0;
                double channelLength = 0;

                // Safely get frame length and channel length
                try
                {
                    // When frame-length history exists, the newest frame length is used and the
                    // channel length is scaled to it: channelLength = frameLength /
                    // TotalSampleCount * ChannelLength. Example: 2,646,000 frames of 5,292,000
                    // with ChannelLength 60 gives 30 s.
                    if (WaveformViewModel.Instance != null &&
                        WaveformViewModel.Instance.frameLengthList != null &&
                        WaveformViewModel.Instance.frameLengthList.Count > 0 &&
                        MyWaveForm.Instance != null)
                    {
                        frameLength = WaveformViewModel.Instance.frameLengthList.Last();
                        if (MyWaveForm.Instance.TotalSampleCount > 0)
                        {
                            channelLength = frameLength / (double)MyWaveForm.Instance.TotalSampleCount * MyWaveForm.Instance.ChannelLength;
                        }
                        else
                        {
                            Helper.Utils.LogWrite(Helper.LogEventType.Warning, "DisplayMarkers: TotalSampleCount is zero", "MarkersViewModel.cs", "DisplayMarkers", 964);
                            channelLength = MyWaveForm.Instance.ChannelLength;
                        }
                    }
                    else if (MyWaveForm.Instance != null)
                    {
                        frameLength = MyWaveForm.Instance.TotalSampleCount;
                        channelLength = MyWaveForm.Instance.ChannelLength;
                    }
                    else
                    {
                        Helper.Utils.LogWrite(Helper.LogEventType.Warning, "DisplayMarkers: MyWaveForm.Instance is null", "MarkersViewModel.cs", "DisplayMarkers", 975);
                        return;
                    }
                }
                catch (Exception ex)
                {
                    Helper.Utils.LogWrite(Helper.LogEventType.Error, $"DisplayMarkers: Error calculating sample count and channel length: {ex.Message}", "MarkersViewModel.cs", "DisplayMarkers", 981);
                    return;
                }

                if (FileInfo != null && !string.IsNullOrEmpty(FileInfo.sFolder))
                {
                    MarkerClass.MarkerStruct cue;
                    long offset = 0;

                    // Safely process markers list
                    if (bradavanCues != null)
                    {
                        try
                        {
                            int Count = bradavanCues.Count;
                            for (int i = 0; i < Count; i++)
                            {
                                try
                                {
                                    var item = new MarkerPanelModel();
                                    item.imageIdx = "";

                                    // Check if index is in range
                                    if (i >= bradavanCues.Count)
                                    {
                                        Helper.Utils.LogWrite(Helper.LogEventType.Warning,
                                            $"DisplayMarkers: Index {i} is out of range for bradavanCues with count {bradavanCues.Count}",
                                            "MarkersViewModel.cs", "DisplayMarkers", 1005);
                                        continue;
                                    }

                                    cue = bradavanCues[i];

                                    // A LoopType of 1 makes a loop. Any other marker is a cue when
                                    // its SampleCount is 0 and a region otherwise.
                                    if (cue.LoopType == 1)
                                    {
                                        item.type = "Loop";
                                        item.imageIdx = "Loop";
                                    }
                                    else
                                    {
                                        item.type = cue.SampleCount == 0 ? "CUE" : "Region";
                                    }

                                    string text = "";
                                    // Only the text before the first "||" becomes the name. A "||"
                                    // at index 0 is ignored and the whole text is kept, and a null
                                    // or empty text gives "".
                                    if (!string.IsNullOrEmpty(cue.Text))
                                    {
                                        int j = cue.Text.IndexOf("||");
                                        text = cue.Text;
                                        if (j > 0)
                                        {
                                            text = cue.Text.Substring(0, j);
                                        }
                                    }
                                    item.name = text;

                                    // A cue stored at position 0 with a positive SampleOffset is
                                    // placed at that offset instead. Only the local copy changes,
                                    // because MarkerStruct is read into cue as a value.
                                    if (item.type == "CUE" && cue.SamplePosition == 0 && cue.SampleOffset > 0)
                                    {
                                        cue.SamplePosition = cue.SampleOffset;
                                    }

                                    // Calculate position and duration with safeguards against division by zero
                                    if (frameLength > 0 && MyWaveForm.Instance != null && MyWaveForm.Instance.ChannelNumber > 0)
                                    {
                                        // Samples to seconds: SamplePosition / frameLength *
                                        // channelLength * ChannelNumber. Example: 661,500 of
                                        // 5,292,000 frames, channelLength 60 and 2 channels gives
                                        // 0.125 * 60 * 2 = 15.0 s. The duration is the end time
                                        // minus this, each rounded to milliseconds.
                                        double position = cue.SamplePosition / (double)frameLength * channelLength * MyWaveForm.Instance.ChannelNumber;
                                        item.position = ConvertTimeToString(Math.Round(position, 3), false);

                                        double endTime = (cue.SamplePosition + cue.SampleCount) / (double)frameLength * channelLength * MyWaveForm.Instance.ChannelNumber;
                                        item.duration = ConvertTimeToString(Math.Round(endTime - position, 3), true);
                                    }
                                    else
                                    {
                                        // Set default values if frameLength is zero
                                        item.position = "00:00.000";
                                        item.duration = "00:00.000";
                                    }

                                    // uniNum is raised only after a row is added, so a marker that
                                    // throws does not take up an identifier.
                                    item.identifier = uniNum;

                                    MarkerItems.Add(item);

                                    uniNum++;
                                }
                                catch (Exception ex)
                                {
                                    Helper.Utils.LogWrite(Helper.LogEventType.Error, $"DisplayMarkers: Error processing marker at index {i}: {ex.Message}", "MarkersViewModel.cs", "DisplayMarkers", 1060);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Helper.Utils.LogWrite(Helper.LogEventType.Error, $"DisplayMarkers: Error processing markers list: {ex.Message}", "MarkersViewModel.cs", "DisplayMarkers", 1067);
                        }
                    }

                    // Safely get sync point
                    try
                    {
                        // The newest entry in the waveform's sync list is used only when the file
                        // has been edited. Otherwise the stored sync_point is used, and an offset
                        // of 0 means no sync row is added.
                        if (WaveformViewModel.Instance.syncPointList.Count > 0 && MainWindowViewModel.Instance.bIsEdited)
                        {
                            offset = WaveformViewModel.Instance.syncPointList.Last();
                        }
                        else if (FileInfo.sync_point.HasValue)
                        {
                            offset = FileInfo.sync_point.Value;
                        }
                        else
                        {
                            // Default value if no sync point is available
                            offset = 0;
                            Helper.Utils.LogWrite(Helper.LogEventType.Warning, "DisplayMarkers: sync_point is null", "MarkersViewModel.cs", "DisplayMarkers", 1089);
                        }
                    }
                    catch (Exception ex)
                    {
                        Helper.Utils.LogWrite(Helper.LogEventType.Error, $"DisplayMarkers: Error processing sync_point: {ex.Message}", "MarkersViewModel.cs", "DisplayMarkers", 1096);
                        offset = 0;
                    }

                    if (offset != 0)
                    {
                        var newItem = new MarkerPanelModel();
                        {
                            newItem.type = "Sync";
                            newItem.name = "SYNC";

                            double position = offset / (double)frameLength * channelLength * MyWaveForm.Instance.ChannelNumber;
                            newItem.position = ConvertTimeToString(Math.Round(position, 3), false);

                            // The end time equals the position, so the sync row's duration is
                            // always 0 and shows as "--".
                            double endTime = (offset) / (double)frameLength * channelLength * MyWaveForm.Instance.ChannelNumber;
                            newItem.duration = ConvertTimeToString(Math.Round(endTime - position, 3), true);

                            newItem.identifier = -1;

                            MarkerItems.Add(newItem);

                            IsSyncExist = true;

                            // The sync marker is redrawn only when the Markers tab is active, and
                            // the drawing is queued to the UI thread.
                            var TabState = MainWindowViewModel.Instance.TabState;
                            if (MainWindowViewModel.Instance.TabState == TabStateEnum.MarkersTab)
                            {
                                Dispatcher.UIThread.InvokeAsync(() => {
                                    WaveformViewModel.Instance.DrawSyncPoint();
                                });
                            }
                        }
                    }
                }

                // Also runs when no rows were added, for example when the file has no folder.
                Refresh();
            }
            catch (Exception ex)
            {
                Helper.Utils.LogWrite(Helper.LogEventType.Error, $"DisplayMarkers: Unhandled exception: {ex.Message}", "MarkersViewModel.cs", "DisplayMarkers", 1131);
            }
        }



        private void OnMarkerGrid_KeyDown(KeyEventArgs e)
        {
            // Enter is marked handled so that later handlers see it as handled; nothing else is
            // done with it.
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Deletes the selected row and its drawn marker. MarkerIdx must be a valid row index,
        /// since -1 or a stale index makes the indexer throw. The marker control is removed before
        /// the row. Because RemoveMarkerItem is called with bDel true, the change is written when
        /// auto-write is on. Afterwards the selection box, highlight and range are hidden.
        /// </summary>
        public void OnRemoveMarkerItem()
        {
            {
                MarkerPanelModel m = MarkerItems[MarkerIdx];
                if (m != null)
                {
                    SoundViewModel item = MainWindowViewModel.Instance.GetFileInfo();
                    if (item.sFullPath.StartsWith("http") || MainWindowViewModel.Instance.isLocalCloud == true)
                    {
                        Utils.SetMark($"Not Allowed for HTTP Files:", true);
                        return;
                    }

                    WaveformViewModel.Instance.RemoveMarkerControl(m.identifier);
                    RemoveMarkerItem(m.identifier, true);

                    WaveformViewModel.Instance.selectionBoxVisible = false;
                    WaveformViewModel.Instance.selectionHighlightVisible = false;
                    WaveformViewModel.Instance.selectionRangeVisible = false;
                }
            }
        }

        /// <summary>
        /// Set when the name cell of the SYNC row is opened. The next CellEditEnded clears it and
        /// returns, so the sync row's name is never applied.
        /// </summary>
        public bool IsSyncEdit = false;
        /// <summary>
        /// True from the start of a text-cell edit until the next pointer release. SelMarker and
        /// the delayed selection check it so the playhead is not moved while a cell is being
        /// edited.
        /// </summary>
        public bool bCellEditing = false;
        /// <summary>
        /// Runs when a grid cell is about to be edited; only TextBox editors are handled. It pauses
        /// playback and moves the playhead to the row's marker with option false, so the move still
        /// happens during the edit. It then captures the cell's current text for CellEditEnded.
        /// Display column 3 is the name, 4 is the position and 5 is the duration.
        /// </summary>
        private void OnMarkerGrid_PreparingCellForEdit(BHDataGridPreparingCellForEditEventArgs e)
        {
            var rowIdx = e.Row.Index;
            var colIdx = e.Column.DisplayIndex;

            var td = e.EditingElement as TextBox;

            if (td == null)
            {
                return;
            }

            bCellEditing = true;

            // rowIdx comes from the grid row and must index MarkerItems, which the grid shows in
            // the same order.
            MarkerPanelModel mObj = MarkerItems[rowIdx];
            int identifier = -1;
            if (mObj != null)
            {
                identifier = mObj.identifier;
            }

            editCellValue = "";

            SoundPlayer.Instance.Pause();
            SelMarker(identifier, false);

            if (colIdx == 3)
            {
                string text = MarkerItems[rowIdx].name;
                // The SYNC row's name cell is disabled and flagged instead of edited.
                if (text.Equals("SYNC"))
                {
                    var tb = (td.Parent as BHDataGridCell);
                    if (tb != null)
                        tb.IsEnabled = false;

                    IsSyncEdit = true;
                }
                else
                {
                    editCellValue = text;
                }
            }
            else if (colIdx == 4)
            {
                editCellValue = MarkerItems[rowIdx].position;
            }
            else if (colIdx == 5)
            {
                editCellValue = MarkerItems[rowIdx].duration;
            }

            // Selecting all the text means typing replaces the old value.
            td.SelectAll();
        }

        /// <summary>
        /// Applies a finished edit to the waveform. A changed name is sent to SetMarkerTextAt and
        /// always saved. A changed position is parsed and turned into a pixel offset, then the rows
        /// are re-sorted and saved only when auto-write is on. Duration edits are compared with
        /// nothing here.
        /// </summary>
        private void OnMarkerGrid_CellEditEnded(BHDataGridCellEditEndedEventArgs e)
        {
            if (IsSyncEdit == true)
            {
                IsSyncEdit = false;
                return;
            }

            var rowIdx = e.Row.Index;
            var colIdx = e.Column.DisplayIndex;

            bool editChange = false;
            if (colIdx == 3)
            {
                int identifier = MarkerItems[rowIdx].identifier;
                string editValue = MarkerItems[rowIdx].name;
                if (editValue.Equals(editCellValue) == false)
                {
                    editChange = true;

                    WaveformViewModel.Instance.SetMarkerTextAt(identifier, editValue);
                }
            }
            else if (colIdx == 4)
            {
                int identifier = MarkerItems[rowIdx].identifier;
                string editValue = MarkerItems[rowIdx].position;
                if (editValue.Equals(editCellValue) == false)
                {
                    // Text that cannot be parsed returns -1 from ConvertStringToTime, and the
                    // previous position is then kept.
                    double time = ConvertStringToTime(editValue);
                    if (time < 0)
                    {
                        MarkerItems[rowIdx].position = editCellValue;
                        editCellValue = "";
                        return;
                    }
                    // Seconds to pixel offset on the full timeline: time / ChannelLength * (Width
                    // - 1). Example: 15 s of 60 s with Width 1001 gives 250 px.
                    double dRefWidth = WaveformTimeline.Instance.Width - 1.0D;

                    double dCurPos = time / MyWaveForm.Instance.ChannelLength * dRefWidth;

                    WaveformViewModel.Instance.SetMarkerPositionAt(identifier, dCurPos.ToString());
                    // Re-sorts the rows because a new position can change where the row belongs.
                    Refresh();

                    editChange = Instance.IsAutoWrite;
                }
            }

            editCellValue = "";

            if (editChange == true)
            {
                SaveMarkerData();
            }
        }

        /// <summary>
        /// Rewrites the position text of the first row with this identifier. It does not re-sort,
        /// so the row order stays as it was until the next Refresh.
        /// </summary>
        public void SetStartTime(int idx, double sec)
        {
            string newPos = ConvertTimeToString(sec, false);

            {
                MarkerPanelModel m;
                int Count = MarkerItems.Count;
                for (int i = 0; i < Count; i++)
                {
                    m = MarkerItems[i];
                    if (m.identifier == idx)
                    {
                        m.position = newPos;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Moves a region's start while keeping its end. The old end is position + duration, and
        /// the new duration is that end minus the new start, never below 0. Example: 00:10.000 with
        /// 00:05.00 ends at 15 s; a new start of 12 s gives "00:03.000". The duration is written in
        /// the three-digit position format, so zero shows "00:00.000" and not "--".
        /// </summary>
        public void SetStartAndDuration(int idx, double sec)
        {
            string newPos = ConvertTimeToString(sec, false);

            {
                MarkerPanelModel m;
                int Count = MarkerItems.Count;
                for (int i = 0; i < Count; i++)
                {
                    m = MarkerItems[i];
                    if (m.identifier == idx)
                    {
                        // Old End - New Start
                        double dEndTime = ConvertStringToTime(m.position) + ConvertStringToTime(m.duration);
                        string newDuration = ConvertTimeToString(Math.Max(dEndTime - sec, 0), false);

                        m.position = newPos;
                        m.duration = newDuration;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Sets the duration so the row ends at sec, with start and end clamped to 0 or more.
        /// Example: start 00:10.000 and sec 14.5 give "00:04.500". Like SetStartAndDuration, it
        /// writes the three-digit form.
        /// </summary>
        public void SetEndTime(int idx, double sec)
        {
            {
                MarkerPanelModel m;
                int Count = MarkerItems.Count;
                for (int i = 0; i < Count; i++)
                {
                    m = MarkerItems[i];
                    if (m.identifier == idx)
                    {
                        double dStartTime = ConvertStringToTime(m.position);
                        double dDuration = Math.Max(sec - dStartTime, 0);

                        string newDuration = ConvertTimeToString(dDuration, false);
                        m.duration = newDuration;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Finds the row with this identifier and assigns its index to MarkerIdx, whose setter then
        /// starts the delayed playhead move. With no match, MarkerIdx keeps its value.
        /// </summary>
        public void SelectMarker(int identifier)
        {
            {
                MarkerPanelModel m;
                int Count = MarkerItems.Count;
                for (int i = 0; i < Count; i++)
                {
                    m = MarkerItems[i];
                    if (m.identifier == identifier)
                    {
                        MarkerIdx = i;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Manual write. It is refused while markers are hidden and otherwise saves without
        /// checking IsAutoWrite.
        /// </summary>
        public void OnWriteMarkerData()
        {
            if (WaveformViewModel.Instance.IsHideMarkers)
            {
                Utils.SetMark($"Not Allowed When Hide Markers is ON", true);
                return;
            }

            SaveMarkerData();
        }

        /// <summary>
        /// Removes every drawn marker control, last row first, and then every row. With auto-write
        /// on it saves the now-empty list. A null file info, or an HTTP or local-cloud file, leaves
        /// everything in place.
        /// </summary>
        public void OnClearMarkerList()
        {
            SoundViewModel item = MainWindowViewModel.Instance.GetFileInfo();
            if (item == null)
            {
                return;
            }
            if (item.sFullPath.StartsWith("http") || MainWindowViewModel.Instance.isLocalCloud == true)
            {
                Utils.SetMark($"Not Allowed for HTTP Files:", true);
                return;
            }

            for (int i = MarkerItems.Count - 1; i >= 0; i--)
            {
                WaveformViewModel.Instance.RemoveMarkerControl(Convert.ToInt32(MarkerItems[i].identifier));
            }

            MarkerItems.Clear();

            if (Instance.IsAutoWrite == true)
            {
                SaveMarkerData(item);
            }
        }

        /// <summary>
        /// Formats seconds as minutes, seconds and milliseconds. A zero duration becomes "--".
        /// Example: 75.4567 gives min 1, sec 15 and millisec 456 (the fraction is cut off), so a
        /// position reads "01:15.456". A duration shows hundredths, millisec / 10, so the same
        /// value reads "01:15.45".
        /// </summary>
        public string ConvertTimeToString(double tm, bool bDuration)
        {
            string str = "";
            if (bDuration == true && tm == 0.0D)
            {
                str = "--";
            }
            else
            {
                int min = 0; int sec = 0; int millisec = 0;

                min = (int)(tm / 60);
                sec = (int)(tm - min * 60);
                // The milliseconds are what is left after whole minutes and seconds are taken off
                // the rounded value, scaled by 1000.
                millisec = (int)(Math.Round(tm * 1000, 3) - (min * 60 + sec) * 1000);

                if (bDuration == true)
                {
                    str = String.Format("{0:00}:{1:00}.{2:00}", min, sec, millisec / 10);
                }
                else
                {
                    str = String.Format("{0:00}:{1:00}.{2:000}", min, sec, millisec);
                }
            }
            return str;
        }

        /// <summary>
        /// Parses "mm:ss.fff" text back into seconds. The part after the last ':' is read as a
        /// fractional number in invariant culture, and the part before it as whole minutes.
        /// Example: "01:15.456" gives 15.456 + 60 = 75.456. "--" gives 0. Any parse error gives -1.
        /// A null string throws before the try, so the caller gets the exception.
        /// </summary>
        public double ConvertStringToTime(string tmStr)
        {
            double tm = 0.0D;

            char[] delimiterChars1 = { ':' };
            char[] delimiterChars2 = { '.' };

            int unit = 0;
            string[] words = tmStr.Split(delimiterChars1);

            try
            {
                if (words.Length == 1 && words[0].Equals("--"))
                {
                    return tm;
                }

                //sec.millisec
                for (int i = words.Length - 1; i >= 0; i--)
                {
                    if (unit == 0)
                    {
                        tm = tm + Convert.ToDouble(words[i], System.Globalization.CultureInfo.InvariantCulture);
                    }
                    if (unit == 1)
                    {
                        tm = tm + Convert.ToInt32(words[i]) * 60;
                    }
                    unit++;
                }
            }
            catch
            {
                tm = -1.0D;
            }
            return tm;
        }

        /// <summary>
        /// Returns the text, type, start and duration of one marker slot in seconds. When syncExist
        /// is true, the last slot (idx == markerCount - 1) is the sync point and the rest index
        /// into bradavanCues. The scale is value * ChannelNumber / length * sec. Example:
        /// SamplePosition 661,500 and SampleCount 88,200 with 2 channels, length 5,292,000 and sec
        /// 60 give start 15.0 s and duration 2.0 s.
        /// </summary>
        public (string text, string type, double start, double duration) GetCueValues(List<MarkerClass.MarkerStruct> bradavanCues, long length, double sec, int idx, int markerCount, bool syncExist)
        {
            string text = "";
            string type = "";
            double start = 0.0D;
            double duration = 0.0D;

            if (syncExist == true && idx == markerCount - 1)
            {
                // The sync start comes from the newest entry of the waveform's sync list. Its text
                // is "" and its duration stays 0.
                start = ((double)(WaveformViewModel.Instance.syncPointList.Last()) *
                                MyWaveForm.Instance.ChannelNumber / (double)(length)) * sec;

                type = "Sync";
            }
            else
            {
                text = bradavanCues[idx].Text;

                // A LoopType above 0 means a loop here. Otherwise a positive SampleCount means a
                // region, and anything else is a cue.
                if (bradavanCues[idx].LoopType > 0)
                {
                    type = "Loop";
                }
                else if (bradavanCues[idx].SampleCount > 0)
                {
                    type = "Region";
                }
                else
                {
                    type = "CUE";
                }

                start = ((double)(bradavanCues[idx].SamplePosition) *
                                MyWaveForm.Instance.ChannelNumber / (double)(length)) * sec;

                duration = (double)(bradavanCues[idx].SampleCount) * MyWaveForm.Instance.ChannelNumber / (double)(length) * sec;
            }
            return (text, type, start, duration);
        }

        public void MarkPlaybackRegion(double start, double length, bool isPlaying)
        {
            return;
        }
    }
}
