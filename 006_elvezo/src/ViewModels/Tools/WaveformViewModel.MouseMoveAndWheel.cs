/*
 * Handles pointer moves and wheel turns over the waveform grid. A move clamps X to the grid and
 * then does the first thing that applies: it hands the move to MoveMarkers while a bar, start,
 * end, cue or sync drag is active; moves the yellow in/out region markers or the whole region;
 * moves the trigger marker and sets the pause position; or updates the hover cursor and grows a
 * rubber-band selection from the press point. The wheel either changes the vertical gain or, with
 * Shift alone, zooms around the pointer (or the region's centre). Zooming computes a frame window
 * (_zoomStart/_zoomEnd) and its byte bounds through BASS, then draws it on the UI thread with
 * makeWaveformTempWheel. All of these read and write shared view-model state: zoomList entries at
 * zoomLevel and zoomLevel+1 are read as a start/end frame pair, and _zoomed, _zoomStartBytes and
 * _zoomEndBytes are set by the wheel and later read by the trigger drag.
 */
using System;
using Avalonia;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using elvezo.Helper;
using elvezo.Models;
using elvezo.Services;
using elvezo.Views.Tools;
using elvezo.WPFSoundVisualizationLib;
using Dock.Model.Mvvm.Controls;
using ReactiveUI;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using Avalonia.Interactivity;
using elvezo.Views.Dialogs;
using Newtonsoft.Json;
using System.IO.IsolatedStorage;
using Un4seen.Bass;
using Usb.Events;
using elvezo.Theme;
using Dock.Avalonia.Controls;
using static elvezo.Helper.Utils;
using KeyEventArgs = Avalonia.Input.KeyEventArgs;
using Avalonia.Media.TextFormatting.Unicode;
using Avalonia.Threading;
using Un4seen.Bass.AddOn.Fx;

namespace elvezo.ViewModels.Tools
{
    public partial class WaveformViewModel : Tool
    {
        #region zoom
        /// <summary>
        /// The checks run in a fixed priority order, and every branch up to and including the
        /// trigger drag returns. A marker or trigger drag therefore never also changes the hover
        /// cursor or the rubber-band selection in the same event.
        /// </summary>
        private void OnGrdWaveform_MouseMove(PointerEventArgs e)
        {
            // ePoint keeps the double-precision point for delta and selection math; mousePosX is
            // the integer copy clamped to the grid.
            var ePoint = GetMousePosition(e);
            int mousePosX = Convert.ToInt32(ePoint.X);
            // The width minus one is the last usable pixel, so on an 800-pixel grid mousePosX is
            // clamped into 0..799.
            int waveFormWidth = Convert.ToInt32(GetGrdWaveformWidth() - 1);
            int start = 0;
            int end = 0;
            double mrkInMicrophoneMarginXTemp = 0;
            double mrkOutMicrophoneMarginXTemp = 0;

            // Hidden at the start of every move; only the branches below that call
            // SetRegionLengthLabel recompute the label.
            RegionLengthLabelVisible = false;

            if (mousePosX < 0)
            {
                mousePosX = 0;
            }
            if (mousePosX > waveFormWidth)
            {
                mousePosX = waveFormWidth;
            }

            // Bar, start and end drags all go straight to MoveMarkers with the clamped X and hide
            // the drag button.
            if (bBarPressedForDrag)
            {
                IsVisibleDragButton = false;

                MoveMarkers(mousePosX);
                return;
            }
            else
            {
                if (bPressedForDrag || bEndPressedForDrag)
                {
                    IsVisibleDragButton = false;
                    MoveMarkers(mousePosX);
                    return;
                }
                else if (bCueBtnrPressed)
                {
                    // Moves of less than 2 pixels from the cue press point are ignored, so a plain
                    // click is not taken as a drag. For example, pressed at 100 and now at 101
                    // gives a difference of 1 and returns.
                    if (Math.Abs(mrkCueClkDownPos - mousePosX) < 2)
                        return;

                    IsVisibleDragButton = false;
                    MoveMarkers(mousePosX);
                    return;
                }
                else if (bSyncPressed)
                {
                    // Same 2-pixel dead zone as the cue drag, measured from the sync press point.
                    if (Math.Abs(syncClkDownPos - mousePosX) < 2)
                        return;

                    IsVisibleDragButton = false;
                    MoveMarkers(mousePosX);
                    return;
                }
            }

            // One of three yellow-marker drags is active: the in marker, the out marker, or the
            // area between them, which moves the whole region.
            if (mrkInYellowMouseDown || mrkOutYellowMouseDown || mrkInOutBetweenDown)
            {
                //cursor
                if (mrkInYellowMouseDown)
                {
                    // The in marker follows the pointer, but a move past the out marker's left
                    // margin is dropped entirely rather than clamped.
                    mrkInMicrophoneMarginXTemp = mousePosX;
                    mrkOutMicrophoneMarginXTemp = mrkOutYellowMargin.Left;
                    if (mousePosX > mrkOutMicrophoneMarginXTemp)
                        return;
                }
                else if (mrkOutYellowMouseDown)
                {
                    mrkInMicrophoneMarginXTemp = mrkInYellowMargin.Left;
                    // The out marker's left margin sits mrkOutYellowMarginOffset pixels left of
                    // the pointer, and a move left of the in marker is dropped.
                    mrkOutMicrophoneMarginXTemp = mousePosX - mrkOutYellowMarginOffset;
                    if (mousePosX < mrkInMicrophoneMarginXTemp)
                        return;
                }
                else
                {
                    // Both markers shift by the pointer delta since the last event, and the stored
                    // press X is updated so the next event measures only new movement. Example:
                    // stored X 200, pointer 210, temp −10, both margins +10, stored X becomes 210.
                    double temp = mrkInOutBetweenDownPos.X - ePoint.X;
                    mrkInMicrophoneMarginXTemp = mrkInYellowMargin.Left - temp;
                    mrkOutMicrophoneMarginXTemp = mrkOutYellowMargin.Left - temp;

                    mrkInOutBetweenDownPos = new Point(ePoint.X, mrkInOutBetweenDownPos.Y);
                }

                // Only the Left component positions the markers; the other sides stay 0.
                mrkInYellowMargin = new Thickness(mrkInMicrophoneMarginXTemp, 0, 0, 0);
                mrkOutYellowMargin = new Thickness(mrkOutMicrophoneMarginXTemp, 0, 0, 0);

                // The box, highlight and range overlays share one left edge and one width. The
                // width is out − in + offset so it reaches the out marker's right side: in 100,
                // out 300 gives a width of 200 + offset.
                selectionBoxMargin = new Thickness(mrkInMicrophoneMarginXTemp, selectionBoxMargin.Top,
                                    selectionBoxMargin.Right, selectionBoxMargin.Bottom);
                selectionBoxWidth = mrkOutMicrophoneMarginXTemp - mrkInMicrophoneMarginXTemp + mrkOutYellowMarginOffset;

                selectionHighlightMargin = new Thickness(mrkInMicrophoneMarginXTemp, selectionHighlightMargin.Top,
                                    selectionHighlightMargin.Right, selectionHighlightMargin.Bottom);
                selectionHighlightWidth = mrkOutMicrophoneMarginXTemp - mrkInMicrophoneMarginXTemp + mrkOutYellowMarginOffset;

                selectionRangeMargin = new Thickness(mrkInMicrophoneMarginXTemp, selectionRangeMargin.Top,
                                    selectionRangeMargin.Right, selectionRangeMargin.Bottom);
                selectionRangeWidth = mrkOutMicrophoneMarginXTemp - mrkInMicrophoneMarginXTemp + mrkOutYellowMarginOffset;

                // When zoomed, pixels map to frames inside the current zoomList window; the
                // unzoomed call passes −1, −1 instead.
                if (_zoomed && zoomList.Count > 0)
                {
                    _zoomStart = zoomList[zoomLevel];
                    _zoomEnd = zoomList[zoomLevel + 1];
                    start = MyWaveForm.Instance.GetFramePositionFromX((int)mrkInMicrophoneMarginXTemp, waveFormWidth, _zoomStart, _zoomEnd);
                    // The end frame is read 15 pixels to the right of the out marker's margin.
                    end = MyWaveForm.Instance.GetFramePositionFromX((int)mrkOutMicrophoneMarginXTemp + 15, waveFormWidth, _zoomStart, _zoomEnd);
                }
                else
                {
                    start = MyWaveForm.Instance.GetFramePositionFromX((int)mrkInMicrophoneMarginXTemp, waveFormWidth, -1, -1);
                    end = MyWaveForm.Instance.GetFramePositionFromX((int)mrkOutMicrophoneMarginXTemp + 15, waveFormWidth, -1, -1);
                }

                // The info strip receives frame positions, while the length label receives the
                // pixel positions of the markers.
                InfoStripViewModel.Instance.MyWFUpdateMoveLength(start, end);
                SetRegionLengthLabel(mrkInMicrophoneMarginXTemp, mrkOutMicrophoneMarginXTemp);

                // The cursor type name is stored next to the cursor object, and both are set
                // together throughout this file.
                grdWaveformCursor = new Cursor(StandardCursorType.Hand);
                grdWaveformCursorType = "Hand";
                IsVisibleDragButton = false;

                return;
            }

            // The marker's margin is the pointer minus 11.75, clamped to 0..width−24. The same
            // 11.75 is added back below when converting to bytes, so a pointer at 100 gives margin
            // 88.25 and a byte position computed from 100.
            if(mrkTriggerMouseDown)
            {
                double xpos = mousePosX - 11.75;
                if (xpos < 0)
                    xpos = 0;
                if (xpos > waveFormWidth - 24)
                    xpos = waveFormWidth - 24;

                mrkTriggerMargin = new Thickness(xpos, 0, 0, 0);

                long bytePos = 0;

                if (_zoomed && zoomList.Count > 0)
                {
                    _zoomStart = zoomList[zoomLevel];
                    _zoomEnd = zoomList[zoomLevel + 1];
                    // When zoomed, the position is interpolated linearly inside the byte bounds
                    // that the wheel handler stored. With width 800 and position 400, the result
                    // is the start plus half the byte range.
                    bytePos = (long)((xpos + 11.75) / waveFormWidth * (_zoomEndBytes - _zoomStartBytes)) + _zoomStartBytes;
                }
                else
                {
                    // When unzoomed, the position is scaled against TotalSampleCount × 2 across
                    // the whole grid width.
                    bytePos = (long)((xpos + 11.75) / waveFormWidth * MyWaveForm.Instance.TotalSampleCount * 2);
                }

                // The pause position is written directly; the sampler's region boundaries are
                // refreshed only while the sampler is enabled.
                SoundPlayer.Instance._PausePos = bytePos;
                if (SamplerService.Instance.IsEnabled)
                    SamplerService.Instance.UpdateRegionBoundaries();

                grdWaveformCursor = new Cursor(StandardCursorType.Hand);
                grdWaveformCursorType = "Hand";
                return;
            }
            else
            {
                // The hover cursor is worked out zone by zone only while the yellow region exists;
                // otherwise the Cross cursor is set near the end of this method.
                if (mrkInYellowVisible)
                {
                    // Zones are checked in order: the top 25 pixels between the markers give
                    // SizeWestEast, the upper 40% of the height inside the region gives Hand, the
                    // upper third inside the plain in/out markers gives Arrow, and anything else
                    // gives Cross. At a height of 200, those limits are Y < 80 and Y < 66.7.
                    var ePointY0 = ePoint.Y > 0;
                    var ePointYInMarkerBar = ePoint.Y < 25;
                    var ePointYUpperPart = ePoint.Y < GetGrdWaveformHeight() / 10d * 4d;
                    //cursor in yellow markers area
                    if (ePointY0 && ePointYInMarkerBar &&
                        ePoint.X >= mrkInYellowMargin.Left + mrkOutYellowMarginOffset &&
                        ePoint.X < mrkOutYellowMargin.Left)
                    {
                        grdWaveformCursor = new Cursor(StandardCursorType.SizeWestEast);
                        grdWaveformCursorType = "SizeWestEast";
                    }
                    else if (ePointY0 && ePointYUpperPart &&
                             ePoint.X > mrkInYellowMargin.Left &&
                             ePoint.X < mrkOutYellowMargin.Left + mrkOutYellowMarginOffset)
                    {
                        grdWaveformCursor = new Cursor(StandardCursorType.Hand);
                        grdWaveformCursorType = "Hand";
                    }
                    else if (ePoint.Y > 0 && ePoint.Y < GetGrdWaveformHeight() / 3 &&
                             ePoint.X > mrkInMargin.Left &&
                             ePoint.X < mrkOutMargin.Left + mrkOutYellowMarginOffset)
                    {
                        grdWaveformCursor = new Cursor(StandardCursorType.Arrow);
                        grdWaveformCursorType = "Arrow";
                    }
                    else
                    {
                        grdWaveformCursor = new Cursor(StandardCursorType.Cross);
                        grdWaveformCursorType = "Cross";
                    }

                    // The zone cursor is saved so it can be put back when the Alt override below
                    // does not apply.
                    Cursor tempCursor = grdWaveformCursor;

                    // When the last special key recorded by Utils was Alt and the pointer is
                    // inside the region, Hand replaces the zone cursor.
                    if ((Utils.LastSpecialKeyDown == Key.LeftAlt || Utils.LastSpecialKeyDown == Key.RightAlt) &&
                        ePoint.X > mrkInYellowMargin.Left &&
                        ePoint.X < mrkOutYellowMargin.Left + mrkOutYellowMarginOffset)
                    {
                        grdWaveformCursor = new Cursor(StandardCursorType.Hand);
                        grdWaveformCursorType = "Hand";
                    }
                    else
                    {
                        grdWaveformCursor = tempCursor;
                    }
                }
            }

            // A drag start point of (0,0) marks that no waveform drag is in progress; only then is
            // the rubber-band selection handled.
            if (startWaveDragPoint.X == 0 && startWaveDragPoint.Y == 0)
            {
                if (mouseDown)
                {
                    // The window is refreshed from zoomList only when zoomed; otherwise
                    // _zoomStart/_zoomEnd are passed as they stand.
                    if (_zoomed && zoomList.Count > 0)
                    {
                        _zoomStart = zoomList[zoomLevel];
                        _zoomEnd = zoomList[zoomLevel + 1];
                    }

                    // clkDown is the X of the press. The two frames are swapped when needed so the
                    // info strip always gets start ≤ end, whichever way the user drags.
                    start = MyWaveForm.Instance.GetFramePositionFromX((int)clkDown, waveFormWidth, _zoomStart, _zoomEnd);
                    int pos = 0;
                    pos = MyWaveForm.Instance.GetFramePositionFromX((int)mousePosX, waveFormWidth, _zoomStart, _zoomEnd);

                    if (start > pos)
                    {
                        int temp = start;
                        start = pos;
                        pos = temp;
                    }

                    InfoStripViewModel.Instance.MyWFUpdateMoveLength(start, pos);
                    // The label's right edge uses the pointer minus the out-marker offset, the
                    // same convention the out-marker drag uses.
                    Instance.SetRegionLengthLabel(clkDown, mousePosX - mrkOutYellowMarginOffset);

                    // The point itself is clamped to the grid because the selection geometry below
                    // uses ePoint rather than the integer mousePosX.
                    if (ePoint.X < 0)
                    {
                        ePoint = new Point(0, ePoint.Y);
                    }
                    if (ePoint.X > GetGrdWaveformWidth() - 1)
                    {
                        ePoint = new Point(GetGrdWaveformWidth() - 1, ePoint.Y);
                    }
                    if (ePoint.Y < 0)
                    {
                        ePoint = new Point(ePoint.X, 0);
                    }
                    if (ePoint.Y > GetGrdWaveformHeight())
                    {
                        ePoint = new Point(ePoint.X, GetGrdWaveformHeight());
                    }

                    // The selection stays anchored at the press X. Dragging left makes the pointer
                    // the left edge so the width stays positive: pressed at 300, pointer at 250
                    // gives margin 250 and width 50.
                    if (mouseDownPos.X < ePoint.X)
                    {
                        selectionBoxMargin = new Thickness(mouseDownPos.X, selectionBoxMargin.Top,
                                            selectionBoxMargin.Right, selectionBoxMargin.Bottom);
                        selectionBoxWidth = ePoint.X - mouseDownPos.X;

                        selectionHighlightMargin = new Thickness(mouseDownPos.X, selectionHighlightMargin.Top,
                                            selectionHighlightMargin.Right, selectionHighlightMargin.Bottom);
                        selectionHighlightWidth = ePoint.X - mouseDownPos.X;

                        selectionRangeMargin = new Thickness(mouseDownPos.X, selectionRangeMargin.Top,
                                            selectionRangeMargin.Right, selectionRangeMargin.Bottom);
                        selectionRangeWidth = ePoint.X - mouseDownPos.X;

                    }
                    else
                    {
                        selectionBoxMargin = new Thickness(ePoint.X, selectionBoxMargin.Top,
                                                selectionBoxMargin.Right, selectionBoxMargin.Bottom);
                        selectionBoxWidth = mouseDownPos.X - ePoint.X;

                        selectionHighlightMargin = new Thickness(ePoint.X, selectionHighlightMargin.Top,
                                                selectionHighlightMargin.Right, selectionHighlightMargin.Bottom);
                        selectionHighlightWidth = mouseDownPos.X - ePoint.X;

                        selectionRangeMargin = new Thickness(ePoint.X, selectionRangeMargin.Top,
                                                selectionRangeMargin.Right, selectionRangeMargin.Bottom);
                        selectionRangeWidth = mouseDownPos.X - ePoint.X;
                    }

                    // Vertically, the overlays start 25 pixels down, plus the extract channel
                    // panel height when the extract buttons are at the top. Their height is the
                    // grid height minus the timeline bar, the extract panel and 4 pixels.
                    double multiplier = 0;

                    if (_WaveformOption!.ExtractButtons.Equals("Top"))
                        multiplier = Instance.extractChanBtnPanelHeight;

                    selectionBoxMargin = new Thickness(selectionBoxMargin.Left, 25d + multiplier,
                                                selectionBoxMargin.Right, selectionBoxMargin.Bottom);
                    selectionBoxHeight = GetGrdWaveformHeight() - timelineBarHeight - extractPanelHeight - 4;

                    selectionHighlightMargin = new Thickness(selectionHighlightMargin.Left, 25d + multiplier,
                                                selectionHighlightMargin.Right, selectionHighlightMargin.Bottom);
                    selectionHighlightHeight = GetGrdWaveformHeight() - timelineBarHeight - extractPanelHeight - 4;

                    selectionRangeMargin = new Thickness(selectionRangeMargin.Left, 25d + multiplier,
                                                selectionRangeMargin.Right, selectionRangeMargin.Bottom);
                    selectionRangeHeight = GetGrdWaveformHeight() - timelineBarHeight - extractPanelHeight - 4;

                    // The event is marked handled once a selection is being dragged.
                    e.Handled = true;
                    IsVisibleDragButton = false;
                }

                // With no region, the cursor over the grid is always Cross.
                if (!mrkInYellowVisible)
                {
                    grdWaveformCursor = new Cursor(StandardCursorType.Cross);
                    grdWaveformCursorType = "Cross";
                }
            }

            return;
        }

        /// <summary>
        /// The wheel is ignored with Ctrl or Cmd held. Any other modifier set except Shift alone
        /// changes the vertical gain; Shift alone zooms in time.
        /// </summary>
        private void OnGrdWaveform_MouseWheel(PointerWheelEventArgs e)
        {
            if (Utils.IsCtrlOrCMDKeyDown(e.KeyModifiers))
                return ;

            // The test is for exactly Shift, so Shift combined with another modifier takes the
            // gain path.
            if (e.KeyModifiers != KeyModifiers.Shift)
            {
                var waveform = MyWaveForm.Instance;
                // The gain starts from the waveform's current HeightScale. Wheel up lowers it by
                // 0.2 and wheel down raises it by 0.2, stopping when it is within 0.001 of 0.2 or
                // 5 to allow for float drift. Example: 1.0 steps to 0.8, 0.6, 0.4, 0.2 and then
                // stays there.
                WFGain = (float)waveform.HeightScale;
                if (e.Delta.Y > 0)
                {
                    if (Math.Abs(WFGain - 0.2d) < 0.001d) return;
                    WFGain -= 0.2f;
                }
                else
                {
                    if (Math.Abs(WFGain - 5d) < 0.001d) return;
                    WFGain += 0.2f;
                }

                // The time display shows the gain as a whole percentage unless recording, so a
                // gain of 1.2 shows "WF:120%".
                if (WFGain > 0) 
                {
                    string percentage = Convert.ToInt32(WFGain * 100).ToString();
                    if (!InfoStripViewModel.Instance.IsRecord) 
                        InfoStripViewModel.Instance.TimeDisplay = "WF:" + percentage + "%";

                    // The new scale is applied to both the waveform and the engine, with a redraw
                    // flagged, and only while the timeline view model exists.
                    if (WaveformTimelineViewModel.Instance != null)
                    {
                        scrollNum++;
                        WaveformEngine.Instance.bRedraw = true;
                        waveform.HeightScale = WFGain;
                        WaveformEngine.Instance.HeightScale = WFGain;
                    }
                }

                ((InputElement)WaveformView.Instance).Focus();
                return;
            }

            // Zoom in uses 1.6 and zoom out uses 0.625 (1/1.6); the reverse-wheel option swaps
            // which wheel direction gives which.
            float scale = 1f;

            if (_WaveformOption!.IsReverseMouseWheelZoom)
            {
                //reverse zoom
                if (e.Delta.Y > 0)
                {
                    scale = 0.625f;
                }
                else
                {
                    scale = 1.6f;
                }
            }
            else
            {
                if (e.Delta.Y > 0)
                {
                    scale = 1.6f;
                }
                else
                {
                    scale = 0.625f;
                }
            }
           
            // Zooming out with no recorded zoom window resets the level to 0 and does nothing, so
            // the zoom-out branches below can always index zoomList.
            if (scale < 1f)
            {
                if (zoomList.Count <= 0 || zoomLevel < 0)
                {
                    zoomLevel = 0;
                    return;
                }
            }

            // wasPlaying is captured up front and decides which stream all later seconds-to-bytes
            // conversions use.
            bool wasPlaying = SoundPlayer.Instance.IsPlaying();

            int streamTemp = 0;

            if (MyWaveForm.Instance != null)
            {
                // When a file without region name is set, a fresh SoundViewModel is pointed at
                // that path; otherwise the selected sound is used.
                SoundViewModel? sound = MainWindowViewModel.Instance.sFileWithoutRegionName.Length == 0 ?
                                        MainWindowViewModel.Instance.SelectedSound : new SoundViewModel();

                if (sound == null)
                    return;

                if (MainWindowViewModel.Instance.sFileWithoutRegionName.Length != 0)
                {
                    sound.sFolder = Path.GetDirectoryName(MainWindowViewModel.Instance.sFileWithoutRegionName)!;
                    sound.filename = Path.GetFileName(MainWindowViewModel.Instance.sFileWithoutRegionName);
                }

                // If playback was reported but stream 0 is not actually playing, playback is
                // restarted from the file.
                if (Bass.BASS_ChannelIsActive(SoundPlayer.Instance.Streams[0]) != BASSActive.BASS_ACTIVE_PLAYING)
                {
                    if (wasPlaying)
                    {
                        SoundPlayer.Instance.Play(sound.sFullPath);
                        SoundPlayer.Instance._IsPaused = false;
                    }
                }

                // When stopped, a decode-only, prescanned stream is opened only to read the length
                // and convert times to bytes. It is freed on the later exits that check
                // wasPlaying, and an exception here ends the zoom.
                if (!wasPlaying)
                {
                    try 
                    {
                        streamTemp = Bass.BASS_StreamCreateFile(sound.sFullPath, 0, 0, BASSFlag.BASS_STREAM_DECODE | BASSFlag.BASS_STREAM_PRESCAN);
                        streamLength = Bass.BASS_ChannelGetLength(streamTemp);
                    }
                    catch 
                    {
                        return;
                    }
                }
                else
                    streamLength = Bass.BASS_ChannelGetLength(SoundPlayer.Instance.Streams[0]);

                // removeleft and removeright are the pixel edges of a window scaled around the
                // pointer. Width 799, pointer 400, scale 1.6: the rest is 399, removeleft = 400 −
                // 250 = 150, removeright = 400 + 249 = 649, and portion ≈ 1.0025.
                int mousePosX = Convert.ToInt32(GetMousePosition(e).X);
                int waveFormWidth = Convert.ToInt32(GetGrdWaveformWidth() - 1);
                int mousePosMiddle = mousePosX;
                int mousePosRest = waveFormWidth - mousePosX;
                int removeleft = mousePosMiddle - (int)(mousePosMiddle / scale);
                int removeright = mousePosX + (int)(mousePosRest / scale);
                double portion = (double)mousePosMiddle / (double)mousePosRest;


                if (removeleft < 0)
                {
                    removeleft = 0;
                }

                if (removeright > waveFormWidth)
                {
                    removeright = waveFormWidth;
                }
               
                long pausePosBytes;
                long endPosBytes;
                int startPos;
                int endPos;
                bool isCrossing = false;

                // There are four cases: region shown or not, each with zoom out (scale < 1) or
                // zoom in.
                if(mrkInYellowVisible)
                {
                    if (scale < 1f)
                    {
                        // Zoom out with a region starts from the current zoomList window.
                        _zoomStart = zoomList[zoomLevel];
                        _zoomEnd = zoomList[zoomLevel + 1];

                        int zoomDiff = _zoomEnd - _zoomStart;
                        // The frame at the right edge of the unzoomed view is the full-file frame
                        // count in these units and is used as the upper clamp.
                        int currentTotalSampleCountHalf = MyWaveForm.Instance.GetFramePositionFromX(waveFormWidth, waveFormWidth, -1, -1);

                        removeleft = 0;
                        removeright = waveFormWidth;

                        // The window grows by 60% of its span, split by the pointer's left/right
                        // ratio. Window 1000..3000 with the pointer at 200 of 799: portion 0.334,
                        // left 1499.4, right 500.6, start 1000 − 300 = 700, end 3000 + 900 = 3900.
                        double leftToRemove = zoomDiff / (portion + 1);
                        double rightToRemove = zoomDiff - leftToRemove;

                        _zoomStart -= (int)Math.Round(0.6 * rightToRemove);
                        _zoomEnd += (int)Math.Round(0.6 * leftToRemove);

                        //Grid size
                        if(_zoomStart % 2 != 0)
                        {
                            _zoomStart--;
                        }

                        if (_zoomEnd % 2 != 0)
                        {
                            _zoomEnd++;
                        }

                        // The clamp comes after the even rounding, so the edges stay within 0 and
                        // the full-file count.
                        if (_zoomStart < 0)
                            _zoomStart = 0;
                        if (_zoomEnd > currentTotalSampleCountHalf)
                            _zoomEnd = currentTotalSampleCountHalf;

                        // Frames at pixel 0 and at the full width give the window's edges, which
                        // are turned into byte offsets on whichever stream is in use.
                        startPos = MyWaveForm.Instance.GetFramePositionFromX(removeleft, waveFormWidth, _zoomStart, _zoomEnd);
                        endPos = MyWaveForm.Instance.GetFramePositionFromX(removeright, waveFormWidth, _zoomStart, _zoomEnd);

                        if (wasPlaying)
                        {
                            pausePosBytes = Bass.BASS_ChannelSeconds2Bytes(SoundPlayer.Instance.Streams[0], MyWaveForm.Instance.FrameToSec(startPos, true));
                            endPosBytes = Bass.BASS_ChannelSeconds2Bytes(SoundPlayer.Instance.Streams[0], MyWaveForm.Instance.FrameToSec(endPos, false));
                        }
                        else
                        {
                            pausePosBytes = Bass.BASS_ChannelSeconds2Bytes(streamTemp, MyWaveForm.Instance.FrameToSec(startPos, true));
                            endPosBytes = Bass.BASS_ChannelSeconds2Bytes(streamTemp, MyWaveForm.Instance.FrameToSec(endPos, false));
                        }
                    }
                    else
                    {
                        // When zooming in with a region, a pointer outside the region is moved to
                        // the region's centre. In 100 and out 300 give (400 + offset) / 2.
                        if (mousePosX < mrkInYellowMargin.Left ||
                            mousePosX > mrkOutYellowMargin.Left + mrkOutYellowMarginOffset)
                        {
                            mousePosX = (int)((mrkInYellowMargin.Left + mrkOutYellowMargin.Left + mrkOutYellowMarginOffset) / 2);
                        }

                        // The pixel split is recomputed because the pointer may have moved.
                        mousePosMiddle = mousePosX;
                        mousePosRest = waveFormWidth - mousePosX;
                        removeleft = mousePosMiddle - (int)(mousePosMiddle / scale);
                        removeright = mousePosX + (int)(mousePosRest / scale);
                        portion = (double)mousePosMiddle / (double)mousePosRest;

                        if (removeleft < 0)
                        {
                            removeleft = 0;
                        }

                        if (removeright > waveFormWidth)
                        {
                            removeright = waveFormWidth;
                        }

                        int currentTotalSampleCountHalf = MyWaveForm.Instance.GetFramePositionFromX(waveFormWidth, waveFormWidth, -1, -1);

                        // −1 is the unzoomed sentinel and becomes the full range 0..full count
                        // when zoomList is empty.
                        _zoomStart = -1;
                        _zoomEnd = -1;

                        if (zoomList.Count > 0)
                        {
                            _zoomStart = zoomList[zoomLevel];
                            _zoomEnd = zoomList[zoomLevel + 1];
                        }

                        if (_zoomStart == -1)
                            _zoomStart = 0;
                        if (_zoomEnd == -1)
                            _zoomEnd = currentTotalSampleCountHalf;

                        // The new span is 0.625 of the old span, split so the pointer frame keeps
                        // its fraction of the view. With window 0..8000, pointer 400 of 799, and
                        // the pointer mapping to frame 4000, the new window is 4000 − 2503 = 1497
                        // to 4000 + 2497 = 6497.
                        double pre_zoom_portion = (double)mousePosMiddle/(double)waveFormWidth;
                        double post_zoom_portion = (double)mousePosRest/(double)waveFormWidth;

                        int mousePosWithZoom = MyWaveForm.Instance.GetFramePositionFromX(mousePosX, waveFormWidth, _zoomStart, _zoomEnd);

                        int middle = mousePosWithZoom;

                        int zoomDiff = _zoomEnd - _zoomStart;

                        int removeleftWithZoom = middle - (int)Math.Round(zoomDiff * pre_zoom_portion * 0.625);
                        int removerightWithZoom = middle + (int)Math.Round(zoomDiff * post_zoom_portion * 0.625);


                        // Zooming in stops once the window would be narrower than 20 frames; the
                        // temporary stream is freed before returning.
                        if(removerightWithZoom - removeleftWithZoom < 20)
                        {
                            if (!wasPlaying)
                                Bass.BASS_StreamFree(streamTemp);
                            return;
                        }

                        _zoomStart = removeleftWithZoom;
                        _zoomEnd = removerightWithZoom;

                        double preMousePosToEdge = (double)(middle - _zoomStart) / (double)(_zoomEnd - middle);

                        if (wasPlaying)
                        {
                            long samplecountTotalSec = Bass.BASS_ChannelSeconds2Bytes(SoundPlayer.Instance.Streams[0], MyWaveForm.Instance.FrameToSec(currentTotalSampleCountHalf, false));
                            long startviewportSec = Bass.BASS_ChannelSeconds2Bytes(SoundPlayer.Instance.Streams[0], MyWaveForm.Instance.FrameToSec(middle, true));

                            pausePosBytes = Bass.BASS_ChannelSeconds2Bytes(SoundPlayer.Instance.Streams[0], MyWaveForm.Instance.FrameToSec(_zoomStart, true));
                            endPosBytes = Bass.BASS_ChannelSeconds2Bytes(SoundPlayer.Instance.Streams[0], MyWaveForm.Instance.FrameToSec(_zoomEnd, false));

                            // isCrossing is true when the playhead falls outside the new window.
                            // While playing it is the live channel position; when stopped it is
                            // the stored pause position.
                            long actualPauseSec = Bass.BASS_ChannelGetPosition(SoundPlayer.Instance.Streams[0]);

                            isCrossing = actualPauseSec < pausePosBytes || actualPauseSec > endPosBytes;
                        }
                        else
                        {
                            long samplecountTotalSec = Bass.BASS_ChannelSeconds2Bytes(streamTemp, MyWaveForm.Instance.FrameToSec(currentTotalSampleCountHalf, false));
                            long startviewportSec = Bass.BASS_ChannelSeconds2Bytes(streamTemp, MyWaveForm.Instance.FrameToSec(middle, true));

                            pausePosBytes = Bass.BASS_ChannelSeconds2Bytes(streamTemp, MyWaveForm.Instance.FrameToSec(_zoomStart, true));
                            endPosBytes = Bass.BASS_ChannelSeconds2Bytes(streamTemp, MyWaveForm.Instance.FrameToSec(_zoomEnd, false));

                            long actualPauseSec = SoundPlayer.Instance._PausePos;

                            isCrossing = actualPauseSec < pausePosBytes || actualPauseSec > endPosBytes;
                        }
                    }
                }
                else
                {
                    if (scale < 1f)
                    {
                        // Zoom out without a region uses the same widening, even rounding and
                        // clamping as the region case.
                        _zoomStart = -1;
                        _zoomEnd = -1;

                        if (zoomList.Count > 0)
                        {
                            _zoomStart = zoomList[zoomLevel];
                            _zoomEnd = zoomList[zoomLevel + 1];
                        }

                        int zoomDiff = _zoomEnd - _zoomStart;
                        int currentTotalSampleCountHalf = MyWaveForm.Instance.GetFramePositionFromX(waveFormWidth, waveFormWidth, -1, -1);

                        removeleft = 0;
                        removeright = waveFormWidth;

                        double leftToRemove = zoomDiff / (portion + 1);
                        double rightToRemove = zoomDiff - leftToRemove;

                        _zoomStart -= (int)Math.Round(0.6 * rightToRemove);
                        _zoomEnd += (int)Math.Round(0.6 * leftToRemove);

                        //Grid size
                        if (_zoomStart % 2 != 0)
                        {
                            _zoomStart--;
                        }

                        if (_zoomEnd % 2 != 0)
                        {
                            _zoomEnd++;
                        }

                        if (_zoomStart < 0)
                            _zoomStart = 0;
                        if (_zoomEnd > currentTotalSampleCountHalf)
                            _zoomEnd = currentTotalSampleCountHalf;

                        startPos = MyWaveForm.Instance.GetFramePositionFromX(removeleft, waveFormWidth, _zoomStart, _zoomEnd);
                        endPos = MyWaveForm.Instance.GetFramePositionFromX(removeright, waveFormWidth, _zoomStart, _zoomEnd);

                        if (wasPlaying)
                        {
                            pausePosBytes = Bass.BASS_ChannelSeconds2Bytes(SoundPlayer.Instance.Streams[0], MyWaveForm.Instance.FrameToSec(startPos, true));
                            endPosBytes = Bass.BASS_ChannelSeconds2Bytes(SoundPlayer.Instance.Streams[0], MyWaveForm.Instance.FrameToSec(endPos, false));
                        }
                        else
                        {
                            pausePosBytes = Bass.BASS_ChannelSeconds2Bytes(streamTemp, MyWaveForm.Instance.FrameToSec(startPos, true));
                            endPosBytes = Bass.BASS_ChannelSeconds2Bytes(streamTemp, MyWaveForm.Instance.FrameToSec(endPos, false));
                        }
                    }
                    else
                    {
                        // Zoom in without a region keeps the actual pointer instead of recentring
                        // it and reuses _zoomStart/_zoomEnd as they stand, with −1 meaning the
                        // full range.
                        int currentTotalSampleCountHalf = MyWaveForm.Instance.GetFramePositionFromX(waveFormWidth, waveFormWidth, -1, -1);

                        if (_zoomStart == -1)
                            _zoomStart = 0;
                        if (_zoomEnd == -1)
                            _zoomEnd = currentTotalSampleCountHalf;

                        double pre_zoom_portion = (double)mousePosMiddle / (double)waveFormWidth;
                        double post_zoom_portion = (double)mousePosRest / (double)waveFormWidth;

                        // The pointer frame is the anchor here, and the span shrinks by 0.625
                        // exactly as in the region case.
                        int middle = MyWaveForm.Instance.GetFramePositionFromX(mousePosX, waveFormWidth, _zoomStart, _zoomEnd);

                        int zoomDiff = _zoomEnd - _zoomStart;

                        int removeleftWithZoom = middle - (int)Math.Round(zoomDiff * pre_zoom_portion * 0.625);
                        int removerightWithZoom = middle + (int)Math.Round(zoomDiff * post_zoom_portion * 0.625);

                        // The same 20-frame minimum applies here, and the temporary stream is
                        // freed first.
                        if (removerightWithZoom - removeleftWithZoom < 20)
                        {
                            if (!wasPlaying)
                                Bass.BASS_StreamFree(streamTemp);
                            return;
                        }

                        _zoomStart = removeleftWithZoom;
                        _zoomEnd = removerightWithZoom;

                        double preMousePosToEdge = (double)(middle - _zoomStart) / (double)(_zoomEnd - middle);

                        if (wasPlaying)
                        {
                            long samplecountTotalSec = Bass.BASS_ChannelSeconds2Bytes(SoundPlayer.Instance.Streams[0], MyWaveForm.Instance.FrameToSec(currentTotalSampleCountHalf, false));
                            long startviewportSec = Bass.BASS_ChannelSeconds2Bytes(SoundPlayer.Instance.Streams[0], MyWaveForm.Instance.FrameToSec(middle, true));

                            pausePosBytes = Bass.BASS_ChannelSeconds2Bytes(SoundPlayer.Instance.Streams[0], MyWaveForm.Instance.FrameToSec(_zoomStart, true));
                            endPosBytes = Bass.BASS_ChannelSeconds2Bytes(SoundPlayer.Instance.Streams[0], MyWaveForm.Instance.FrameToSec(_zoomEnd, false));

                            // The crossing test matches the region case: the live position while
                            // playing, the pause position when stopped.
                            long actualPauseSec = Bass.BASS_ChannelGetPosition(SoundPlayer.Instance.Streams[0]);

                            isCrossing = actualPauseSec < pausePosBytes || actualPauseSec > endPosBytes;
                        }
                        else
                        {
                            long samplecountTotalSec = Bass.BASS_ChannelSeconds2Bytes(streamTemp, MyWaveForm.Instance.FrameToSec(currentTotalSampleCountHalf, false));
                            long startviewportSec = Bass.BASS_ChannelSeconds2Bytes(streamTemp, MyWaveForm.Instance.FrameToSec(middle, true));

                            pausePosBytes = Bass.BASS_ChannelSeconds2Bytes(streamTemp, MyWaveForm.Instance.FrameToSec(_zoomStart, true));
                            endPosBytes = Bass.BASS_ChannelSeconds2Bytes(streamTemp, MyWaveForm.Instance.FrameToSec(_zoomEnd, false));

                            long actualPauseSec = SoundPlayer.Instance._PausePos;

                            isCrossing = actualPauseSec < pausePosBytes || actualPauseSec > endPosBytes;
                        }
                    }
                }

                // The final window's byte bounds are stored; the trigger-marker drag interpolates
                // against them.
                if (wasPlaying)
                {
                    _zoomStartBytes = Bass.BASS_ChannelSeconds2Bytes(SoundPlayer.Instance.Streams[0], MyWaveForm.Instance.FrameToSec(_zoomStart, true));
                    _zoomEndBytes = Bass.BASS_ChannelSeconds2Bytes(SoundPlayer.Instance.Streams[0], MyWaveForm.Instance.FrameToSec(_zoomEnd, false));
                }
                else
                {
                    _zoomStartBytes = Bass.BASS_ChannelSeconds2Bytes(streamTemp, MyWaveForm.Instance.FrameToSec(_zoomStart, true));
                    _zoomEndBytes = Bass.BASS_ChannelSeconds2Bytes(streamTemp, MyWaveForm.Instance.FrameToSec(_zoomEnd, false));

                    try
                    {
                        // This is the last use of the temporary stream, and any failure while
                        // freeing it ends the zoom.
                        Bass.BASS_StreamFree(streamTemp);
                    }
                    catch
                    {
                        return;
                    }
                }

                // A zoom out whose byte span reaches the whole stream length clears _zoomed again.
                _zoomed = true;

                if (scale < 1f)
                {
                    if (_zoomEndBytes - _zoomStartBytes >= streamLength)
                    {
                        _zoomed = false;
                    }
                }

                // The info strip's start and end are refreshed only when no region is shown.
                if (!mrkInYellowVisible)
                    InfoStripViewModel.Instance.MyWFUpdateStartEndLength(false);

                // When the playhead is outside the new window, a wheel-up seeks to the window
                // start; when stopped, the pause position also moves to the window start.
                if (isCrossing)
                {
                    if (e.Delta.Y > 0)
                        SoundPlayer.Instance.SetPosition(pausePosBytes);
                    if(!wasPlaying)
                        SoundPlayer.Instance._PausePos = _zoomStartBytes;
                }

                // When stopped, the stopped playhead is redrawn.
                if(!wasPlaying)
                    MainWindowViewModel.Instance.DrawStopPlayHead();

                // Frames are converted to sample positions against half the stream's byte length.
                long samplecountTotal = streamLength / 2;

                _frameStart = MyWaveForm.Instance.GetSamplePosition(_zoomStart, samplecountTotal, true);
                _frameEnd = MyWaveForm.Instance.GetSamplePosition(_zoomEnd, samplecountTotal, false);

                // The detailed waveform is used when the window covers less than a quarter of all
                // samples, so with 4,000,000 samples it is used below 1,000,000. The disable-zoom
                // option turns it off.
                bShowWaveTemp = (_frameEnd - _frameStart) < (float)samplecountTotal / 4f;

                if (elvezoOptions.Instance.WaveformOption.IsDisableWaveformZoom)
                    bShowWaveTemp = false;

                // If the detailed waveform data is not yet computed, the view is cleared and
                // "Reading File..." is shown on the UI thread. The guard timer is then started and
                // nothing is drawn now.
                if (!WaveformEngine.Instance.bFinishedCompWaveformTemp && bShowWaveTemp)
                {
                    Dispatcher.UIThread.InvokeAsync(() => 
                    {
                        WaveformTimelineViewModel.Instance!.ClearWaveForm();
                        MainWindowViewModel.Instance.ClearAllMarkers();

                        WaveformInfo = "Reading File...";
                        bShowWaveformInfo = true;
                    });

                    startGuardMakeWaveWheelTimer();
                    return;
                }

                // Otherwise drawing is queued on the UI thread.
                Dispatcher.UIThread.InvokeAsync(() =>
                {
                    makeWaveformTempWheel();
                });
            }

            ((InputElement)WaveformView.Instance).Focus();
            return;
        }

        #endregion

        #region zoom methods

        /// <summary>
        /// Depends on _frameStart, _frameEnd, _zoomStart, _zoomEnd and bShowWaveTemp as set by the
        /// wheel handler, so it must run after them.
        /// </summary>
        private void makeWaveformTempWheel()
        {
            // Sample positions × 2 give bytes, which are converted to seconds on stream 0 for the
            // playhead's range.
            double playHeadStartPos = Bass.BASS_ChannelBytes2Seconds(SoundPlayer.Instance.Streams[0], _frameStart * 2);
            double playHeadEndPos = Bass.BASS_ChannelBytes2Seconds(SoundPlayer.Instance.Streams[0], _frameEnd * 2);

            // The coarse sub-array is used for wide windows and the detailed one when
            // bShowWaveTemp is set.
            if (!bShowWaveTemp)
                WaveformEngine.Instance.SetWaveformData(MyWaveForm.Instance.GetSubWaveArray(_zoomStart, _zoomEnd), _frameStart, _frameEnd,
                                                    playHeadStartPos, playHeadEndPos, false);
            else
                WaveformEngine.Instance.SetWaveformData(MyWaveForm.Instance.GetSubWaveArrayTemp(_zoomStart, _zoomEnd), _frameStart, _frameEnd,
                                                    playHeadStartPos, playHeadEndPos, false);

            // The window is added to the zoom list only after the engine has the new data.
            AddToZoomList();

            // The start and end markers are hidden after each wheel zoom.
            IsmrkStartVisible = false;
            IsmrkEndVisible = false;

            if (mrkInYellowVisible)
            {
                // The region is projected onto the new window from the info strip's start and end
                // times.
                double startPos = Utils.ConvertStringToRangeTime(InfoStripViewModel.Instance.StartSec);
                double endPos = Utils.ConvertStringToRangeTime(InfoStripViewModel.Instance.EndSec);

                UpdateZoomRegion(startPos, endPos, false);

                // The centre drag handle is min(60, region width) wide and centred on the region;
                // the Over margin centres the full region width. Region 100..140 gives width 40 at
                // margin 100. Region 100..300 gives width 60 at margin 170 and an Over margin of
                // 100.
                double posEnd = mrkOutYellowMargin.Left + mrkOutYellowMarginOffset;
                double posStart = mrkInYellowMargin.Left;

                if (posEnd - posStart < 60)
                    CenterDnDWidth = posEnd - posStart;
                else
                    CenterDnDWidth = 60;

                CenterDnDMaxWidth = posEnd - posStart;
                CenterDnDMargin = new Thickness(posStart + (posEnd - posStart) / 2 - CenterDnDWidth / 2, 0, 0, 0);
                CenterDnDMarginOver = new Thickness(posStart + (posEnd - posStart) / 2 - CenterDnDMaxWidth / 2, 0, 0, 0);
            }
        }
        #endregion
    }
}
