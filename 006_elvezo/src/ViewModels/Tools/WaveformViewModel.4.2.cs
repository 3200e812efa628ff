/*
 * Handles pointer movement and mouse-wheel input over the waveform grid by turning pixel positions
 * into frame and byte positions for marker drags, region trimming, rubber-band selection, trigger
 * placement, vertical gain and horizontal zoom. The move handler clamps the pointer into the grid
 * and acts on pressed-state flags set by other handlers, updating the margins and widths of the
 * selection overlays and the info strip's length readout. The wheel handler either scales the
 * waveform height or, with Shift, recomputes the zoom window (_zoomStart/_zoomEnd in frames,
 * _zoomStartBytes/_zoomEndBytes in bytes) around the pointer. It then posts makeWaveformTempWheel
 * to redraw, or starts a guard timer while temporary waveform data is unfinished. Zoom state is
 * shared through zoomList, read as the window pair zoomList[zoomLevel] and zoomList[zoomLevel +
 * 1], and through _zoomed, _frameStart/_frameEnd and bShowWaveTemp, which the trigger placement
 * here also reads.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using elvezo.Models;
using elvezo.Services;
using elvezo.Services.Audio;
using Dock.Model.Mvvm;
using Dock.Model.Mvvm.Controls;
using ReactiveUI;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using Un4seen.Bass;
using Un4seen.BassAsio;
using Un4seen.BassWasapi;
using Un4seen.BassMix;
using elvezo.WPFSoundVisualizationLib;
using Avalonia.Controls.Shapes;
using DynamicData;
using elvezo.Views.Tools;
using elvezo.Helper;
using Avalonia.Utilities;

namespace elvezo.ViewModels.Tools
{
    public partial class WaveformViewModel : Tool
    {
        /// <summary>
        /// Branches are tried in a fixed priority: bar drag, start/end drag, cue button, sync
        /// button, yellow handle or body drag, trigger drag, then hover cursor and rubber-band
        /// selection. Every branch before the hover one returns, so at most one of them acts per
        /// move. The hover-cursor branch does not return and falls through to the selection code.
        /// </summary>
        private void OnGrdWaveform_MouseMove(PointerEventArgs e)
        {
            Point p = GetMousePosition(e);
            // Convert.ToInt32 rounds to the nearest integer, with halves going to the even
            // neighbour, so 10.5 becomes 10 and 11.5 becomes 12.
            int clk = Convert.ToInt32(p.X);
            // This is the last pixel column, used as the full-scale denominator in every
            // pixel-to-frame conversion below. A width of 800 gives 799.
            int max = Convert.ToInt32(GetGrdWaveformWidth() - 1);
            int nStart = 0;
            int nEnd = 0;
            double left = 0;
            double right = 0;

            // The label is hidden on every move before any branch runs, so it only reflects a drag
            // that refreshes it on this same move.
            RegionLengthLabelVisible = false;

            // Clamp the column into [0, max]. With max 799, a pointer at -5 becomes 0 and one at
            // 900 becomes 799.
            if (clk < 0)
                clk = 0;

            if (clk > max)
                clk = max;

            // A bar drag is handed entirely to MoveMarkers with the clamped column.
            if (bBarPressedForDrag)
            {
                IsVisibleDragButton = false;
                MoveMarkers(clk);
                return;
            }

            // Start and end marker drags share the same handling as the bar drag.
            if (bPressedForDrag || bEndPressedForDrag)
            {
                IsVisibleDragButton = false;
                MoveMarkers(clk);
                return;
            }

            if (bCueBtnrPressed)
            {
                // This is a 2-pixel dead zone around the press position. With a press at 100, a
                // move to 101 is ignored, while a move to 102 starts moving markers.
                if (Math.Abs(mrkCueClkDownPos - clk) < 2)
                    return;

                IsVisibleDragButton = false;
                MoveMarkers(clk);
                return;
            }

            if (bSyncPressed)
            {
                // The sync button uses the same 2-pixel dead zone, measured from syncClkDownPos.
                if (Math.Abs(syncClkDownPos - clk) < 2)
                    return;

                IsVisibleDragButton = false;
                MoveMarkers(clk);
                return;
            }

            // The yellow region is dragged by its in handle, its out handle or its body. Each case
            // produces new left and right handle positions, and the overlays and info strip are
            // then rebuilt from those two positions.
            if (mrkInYellowMouseDown || mrkOutYellowMouseDown || mrkInOutBetweenDown)
            {
                if (mrkInYellowMouseDown == true)
                {
                    // The in handle follows the pointer directly. A move past the out handle's
                    // left edge is dropped, so the in handle cannot cross to the right of the out
                    // handle.
                    left = clk;
                    right = mrkOutYellowMargin.Left;
                    
                    if (clk > right)
                        return;
                }
                else if (mrkOutYellowMouseDown == true)
                {
                    left = mrkInYellowMargin.Left;
                    // The out handle's left edge sits mrkOutYellowMarginOffset pixels left of the
                    // pointer, so the pointer tracks the handle's right side. A move left of the
                    // in handle is dropped.
                    right = clk - mrkOutYellowMarginOffset;
                    
                    if (clk < left)
                        return;
                }
                else
                {
                    // For a body drag, w90 is the pixel change since the previous move, and it is
                    // positive when moving left. Both handles shift by it, and the stored
                    // reference X is updated so the next delta is incremental. Moving from X 300
                    // to 310 gives w90 = -10, so both handles move 10 pixels right.
                    double w90 = mrkInOutBetweenDownPos.X - p.X;
                    
                    left = mrkInYellowMargin.Left - w90;
                    right = mrkOutYellowMargin.Left - w90;
                    mrkInOutBetweenDownPos = new Point(p.X, mrkInOutBetweenDownPos.Y);
                }

                // The handles are positioned only by their left margin.
                mrkInYellowMargin = new Thickness(left, 0, 0, 0);
                mrkOutYellowMargin = new Thickness(right, 0, 0, 0);

                // All three overlays get the same left edge and width. The width adds the out
                // handle's offset so that it reaches the out handle's right side. For example,
                // left 100, right 200 and offset 10 give a width of 110.
                selectionBoxMargin = new Thickness(left, selectionBoxMargin.Top, selectionBoxMargin.Right, selectionBoxMargin.Bottom);
                selectionBoxWidth = right - left + mrkOutYellowMarginOffset;

                selectionHighlightMargin = new Thickness(left, selectionHighlightMargin.Top, selectionHighlightMargin.Right, selectionHighlightMargin.Bottom);
                selectionHighlightWidth = right - left + mrkOutYellowMarginOffset;
                selectionRangeMargin = new Thickness(left, selectionRangeMargin.Top, selectionRangeMargin.Right, selectionRangeMargin.Bottom);
                selectionRangeWidth = right - left + mrkOutYellowMarginOffset;

                // When zoomed, frames come from the current zoom window, the pair at zoomLevel and
                // zoomLevel + 1. This requires zoomLevel + 1 to be a valid index.
                if (_zoomed == true && zoomList.Count > 0)
                {
                    _zoomStart = zoomList[zoomLevel];
                    _zoomEnd = zoomList[zoomLevel + 1];
                    nStart = MyWaveForm.Instance.GetFramePositionFromX((int)left, max, _zoomStart, _zoomEnd);
                    // The end frame is sampled 15 pixels right of the out handle's left edge.
                    nEnd = MyWaveForm.Instance.GetFramePositionFromX((int)right + 15, max, _zoomStart, _zoomEnd);
                }
                else
                {
                    // Passing -1 for both bounds is the unzoomed form of the conversion used
                    // throughout this file, for example to get the last frame of the full view.
                    nStart = MyWaveForm.Instance.GetFramePositionFromX((int)left, max, -1, -1);
                    nEnd = MyWaveForm.Instance.GetFramePositionFromX((int)right + 15, max, -1, -1);
                }
                // The info strip receives the frame range the region now covers.
                InfoStripViewModel.Instance.MyWFUpdateMoveLength(nStart, nEnd);
                SetRegionLengthLabel(left, right);

                // grdWaveformCursorType is set together with the cursor object so the string name
                // matches the cursor shown.
                grdWaveformCursor = new Cursor(StandardCursorType.Hand);
                grdWaveformCursorType = "Hand";
                IsVisibleDragButton = false;
                return;
            }
            else if (mrkTriggerMouseDown)
            {
                // The trigger marker's left edge sits 11.75 pixels left of the pointer and is
                // clamped to [0, max - 24]. The byte position below adds the 11.75 back, so it
                // matches the pointer column unless the clamp kicked in. With clk 5 the left edge
                // is clamped to 0, and the position is taken at x 11.75.
                left = clk - 11.75;

                if (left < 0)
                    left = 0;

                if (left > max - 24)
                    left = max - 24;

                mrkTriggerMargin = new Thickness(left, 0, 0, 0);

                long lPos;
                if (_zoomed == true && zoomList.Count > 0)
                {
                    _zoomStart = zoomList[zoomLevel];
                    _zoomEnd = zoomList[zoomLevel + 1];

                    // When zoomed, the column's fraction of the width is scaled into the byte
                    // window stored by the wheel handler. Column 400 of 800 in a window of
                    // 1,000,000..3,000,000 bytes gives 2,000,000.
                    lPos = (long)((left + 11.75) / max * (_zoomEndBytes - _zoomStartBytes)) + _zoomStartBytes;
                }
                else
                {
                    // When unzoomed, the same fraction is scaled across TotalSampleCount × 2.
                    // Column 400 of 800 with 1,000,000 samples gives 1,000,000.
                    lPos = (long)((left + 11.75) / max * MyWaveForm.Instance.TotalSampleCount * 2d);
                }

                // Only the pause position is set here. The playing stream position is not touched.
                SoundPlayer.Instance._PausePos = lPos;

                // Sampler region boundaries are refreshed only while the sampler is enabled.
                if (SamplerService.Instance.IsEnabled)
                    SamplerService.Instance.UpdateRegionBoundaries();

                grdWaveformCursor = new Cursor(StandardCursorType.Hand);
                grdWaveformCursorType = "Hand";
                return;
            }
            else if (mrkInYellowVisible)
            {
                // The first matching zone decides the hover cursor. The top 25 pixels between the
                // inner edges of the handles give a resize cursor. The upper 40% of the height
                // within the yellow span gives Hand. The upper third within the in/out markers
                // gives Arrow. Anywhere else gives Cross. A height of 200 puts the Hand limit at
                // 80 and the Arrow limit at about 66.7.
                if ((p.Y > 0 && p.Y < 25) && (p.X >= mrkInYellowMargin.Left + mrkOutYellowMarginOffset) && (p.X < mrkOutYellowMargin.Left)) // prioritize trim handle top area
                {
                    grdWaveformCursor = new Cursor(StandardCursorType.SizeWestEast);
                    grdWaveformCursorType = "SizeWestEast";
                }
                else if ((p.Y > 0) && (p.Y < (GetGrdWaveformHeight() / 10) * 4) && (p.X > mrkInYellowMargin.Left) && (p.X < mrkOutYellowMargin.Left + mrkOutYellowMarginOffset)) // prioritize trimming area
                {
                    grdWaveformCursor = new Cursor(StandardCursorType.Hand);
                    grdWaveformCursorType = "Hand";
                }
                else if ((p.Y > 0) && (p.Y < GetGrdWaveformHeight() / 3) && (p.X > mrkInMargin.Left) && (p.X < mrkOutMargin.Left + mrkOutYellowMarginOffset))
                {
                    grdWaveformCursor = new Cursor(StandardCursorType.Arrow);
                    grdWaveformCursorType = "Arrow";
                }
                else
                {
                    grdWaveformCursor = new Cursor(StandardCursorType.Cross);
                    grdWaveformCursorType = "Cross";
                }

                // The cursor is saved so it can be put back. While Alt was the last special key,
                // Hand is forced anywhere inside the yellow span.
                Cursor grdWFCCopy = grdWaveformCursor;
                
                if (Utils.LastSpecialKeyDown == Key.LeftAlt || Utils.LastSpecialKeyDown == Key.RightAlt)
                {
                    if ((p.X > mrkInYellowMargin.Left) && (p.X < mrkOutYellowMargin.Left + mrkOutYellowMarginOffset))
                    {
                        grdWaveformCursor = new Cursor(StandardCursorType.Hand);
                        grdWaveformCursorType = "Hand";
                    }
                    else
                    {
                        grdWaveformCursor = grdWFCCopy;
                    }
                }
            }

            // Selection dragging runs only while startWaveDragPoint is still at the origin.
            if (startWaveDragPoint.X == 0 && startWaveDragPoint.Y == 0)
            {
                if (mouseDown)
                {
                    // if zoomed, use method to pull proper clkdown position from screen
                    if (_zoomed == true && zoomList.Count > 0)
                    {
                        // When not zoomed, the conversions below use whatever _zoomStart and
                        // _zoomEnd already hold.
                        _zoomStart = zoomList[zoomLevel];
                        _zoomEnd = zoomList[zoomLevel + 1];
                    }

                    int f1 = MyWaveForm.Instance.GetFramePositionFromX(clkDown, max, _zoomStart, _zoomEnd);
                    int f2 = MyWaveForm.Instance.GetFramePositionFromX(clk, max, _zoomStart, _zoomEnd);

                    // check for dragging from right to left
                    if (f1 > f2)
                    {
                        // Frames are swapped so the info strip always gets an ascending range. A
                        // right-to-left drag giving 5000 and 2000 is reported as 2000..5000.
                        int temp = f1;
                        f1 = f2;
                        f2 = temp;
                    }

                    InfoStripViewModel.Instance.MyWFUpdateMoveLength(f1, f2);
                    // The label takes the press column and the current column minus the out handle
                    // offset, in drag order.
                    Instance.SetRegionLengthLabel(clkDown, clk - mrkOutYellowMarginOffset);

                    // The raw point is clamped separately from clk, covering both axes, because
                    // the box geometry below uses p rather than clk.
                    if (p.X < 0)
                        p = new Point(0, p.Y);
                    if (p.X > GetGrdWaveformWidth() - 1)
                        p = new Point(GetGrdWaveformWidth() - 1, p.Y);
                    if (p.Y < 0)
                        p = new Point(p.X, 0);
                    if (p.Y > GetGrdWaveformHeight())
                        p = new Point(p.X, GetGrdWaveformHeight());

                    // The box grows from the press point toward the pointer on either side. With a
                    // press at 300 and the pointer at 250, the margin is 250 and the width is 50.
                    if (mouseDownPos.X < p.X)
                    {
                        selectionBoxMargin = new Thickness(mouseDownPos.X, selectionBoxMargin.Top, selectionBoxMargin.Right, selectionBoxMargin.Bottom);
                        selectionBoxWidth = p.X - mouseDownPos.X;

                        selectionHighlightMargin = new Thickness(mouseDownPos.X, selectionHighlightMargin.Top, selectionHighlightMargin.Right, selectionHighlightMargin.Bottom);
                        selectionHighlightWidth = p.X - mouseDownPos.X;
                        selectionRangeMargin = new Thickness(mouseDownPos.X, selectionRangeMargin.Top, selectionRangeMargin.Right, selectionRangeMargin.Bottom);
                        selectionRangeWidth = p.X - mouseDownPos.X;
                    }
                    else
                    {
                        selectionBoxMargin = new Thickness(p.X, selectionBoxMargin.Top, selectionBoxMargin.Right, selectionBoxMargin.Bottom);
                        selectionBoxWidth = mouseDownPos.X - p.X;

                        selectionHighlightMargin = new Thickness(p.X, selectionHighlightMargin.Top, selectionHighlightMargin.Right, selectionHighlightMargin.Bottom);
                        selectionHighlightWidth = mouseDownPos.X - p.X;
                        selectionRangeMargin = new Thickness(p.X, selectionRangeMargin.Top, selectionRangeMargin.Right, selectionRangeMargin.Bottom);
                        selectionRangeWidth = mouseDownPos.X - p.X;
                    }

                    // The box's vertical placement starts 25 pixels down, plus the extract button
                    // panel height when those buttons are on top. The height subtracts the
                    // timeline bar, the extract panel and 4 pixels from the grid height.
                    double yyy = 0;
                    if (_WaveformOption.ExtractButtons.Equals("Top"))
                        yyy = Instance.extractChanBtnPanelHeight;

                    selectionBoxMargin = new Thickness(selectionBoxMargin.Left, 25 + yyy, selectionBoxMargin.Right, selectionBoxMargin.Bottom);
                    selectionBoxHeight = GetGrdWaveformHeight() - timelineBarHeight - extractPanelHeight - 4;

                    selectionHighlightMargin = new Thickness(selectionHighlightMargin.Left, 25 + yyy, selectionHighlightMargin.Right, selectionHighlightMargin.Bottom);
                    selectionHighlightHeight = GetGrdWaveformHeight() - timelineBarHeight - extractPanelHeight - 4;

                    selectionRangeMargin = new Thickness(selectionRangeMargin.Left, 25 + yyy, selectionRangeMargin.Right, selectionRangeMargin.Bottom);
                    selectionRangeHeight = GetGrdWaveformHeight() - timelineBarHeight - extractPanelHeight - 4;

                    // The event is marked handled so the move does not propagate further while
                    // selecting.
                    e.Handled = true;
                    IsVisibleDragButton = false;
                }

                // Without a yellow region, the hover branch above never ran, so the cursor is set
                // to Cross here.
                if (!mrkInYellowVisible)
                {
                    grdWaveformCursor = new Cursor(StandardCursorType.Cross);
                    grdWaveformCursorType = "Cross";
                }

            }
        }

        /// <summary>
        /// A plain wheel changes the waveform's vertical scale. A wheel with exactly Shift as the
        /// modifier zooms horizontally around the pointer. With Ctrl or Cmd held the handler does
        /// nothing, not even refocusing. Any other modifier combination, including Shift with
        /// another key, falls into the gain path.
        /// </summary>
        private void OnGrdWaveform_MouseWheel(PointerWheelEventArgs e)
        {
            if (!Utils.IsCtrlOrCMDKeyDown(e.KeyModifiers))
            {
                if (e.KeyModifiers != KeyModifiers.Shift)
                {
                    MyWaveForm myWaveForm = MyWaveForm.Instance;

                    // The current gain is read back from the waveform so steps start from its real
                    // scale.
                    WFGain = (float)myWaveForm.HeightScale;

                    // Wheel up lowers the gain by 0.2 and wheel down raises it, stopping at 0.2
                    // and 5. The stop checks use a tolerance because repeated float steps drift.
                    // For example, 1.0 becomes 0.8 after one wheel-up.
                    if (e.Delta.Y > 0)
                    {
                        if (Math.Abs(WFGain - 0.2) < .001)
                            return;

                        WFGain = WFGain - 0.2f;
                    }
                    else
                    {
                        if (Math.Abs(WFGain - 5) < .001)
                            return;

                        WFGain = WFGain + 0.2f;
                    }

                    // The gain is shown as a rounded percentage, so 0.8 becomes "WF:80%". The
                    // readout is skipped while recording.
                    if (WFGain > 0)
                    {
                        string gainPercentLabel = Convert.ToInt32(WFGain * 100).ToString();

                        if (InfoStripViewModel.Instance.IsRecord == false)
                            InfoStripViewModel.Instance.TimeDisplay = "WF:" + gainPercentLabel + "%";

                        if (WaveformTimelineViewModel.Instance != null)
                        {
                            // The engine is flagged for redraw, and the same scale is applied to
                            // both the waveform and the engine so they stay in step.
                            scrollNum++;

                            WaveformEngine.Instance.bRedraw = true;
                            myWaveForm.HeightScale = WFGain;
                            WaveformEngine.Instance.HeightScale = WFGain;
                        }
                    }
                }
                else // KeyModifier = Shift
                {
                    // The zoom factor is 1.6 to zoom in or 0.625 to zoom out, and these are exact
                    // reciprocals. The reverse option swaps which wheel direction does which.
                    float yAxis = 1.0f;

                    if (_WaveformOption.IsReverseMouseWheelZoom)
                    {
                        if (e.Delta.Y > 0)
                            yAxis = 0.625f; //zoom out
                        else
                            yAxis = 1.6f; //zoom in
                    }
                    else
                    {
                        if (e.Delta.Y > 0)
                            yAxis = 1.6f; //zoom in
                        else
                            yAxis = 0.625f; //zoom out
                    }

                    
                    // Zooming out with no zoom history resets the level and stops, because the
                    // zoom-out paths index zoomList.
                    if (yAxis < 1.0f)
                    {
                        if (zoomList.Count <= 0 || zoomLevel < 0)
                        {
                            zoomLevel = 0;
                            return;
                        }
                    }

                    // Playing state is captured first. The branches below pick between the live
                    // stream and a temporary stream based on it.
                    bool bPlaying = SoundPlayer.Instance.IsPlaying();

                    int stream = 0;

                    if (MyWaveForm.Instance is null)
                    {
                        elvezo.Views.Tools.WaveformView.Instance.Focus();
                        return;
                    }

                    // Without a base file name the current file info is used. Otherwise a fresh
                    // view model is filled with that path's folder and file name.
                    SoundViewModel soundViewModel = MainWindowViewModel.Instance.sFileWithoutRegionName.Length == 0 ? MainWindowViewModel.Instance.GetFileInfo() : new SoundViewModel();
                    if (soundViewModel is null) return;
                    if (MainWindowViewModel.Instance.sFileWithoutRegionName.Length != 0)
                    {
                        soundViewModel.sFolder = System.IO.Path.GetDirectoryName(MainWindowViewModel.Instance.sFileWithoutRegionName);
                        soundViewModel.filename = System.IO.Path.GetFileName(MainWindowViewModel.Instance.sFileWithoutRegionName);
                    }

                    // If the player reports playing but the main stream is not active, playback is
                    // restarted from the file and unpaused.
                    if (Bass.BASS_ChannelIsActive(SoundPlayer.Instance.Streams[0]) != BASSActive.BASS_ACTIVE_PLAYING)
                    {
                        if (bPlaying)
                        {
                            SoundPlayer.Instance.Play(soundViewModel.sFullPath);
                            SoundPlayer.Instance._IsPaused = false;
                        }
                    }

                    if (!bPlaying)
                    {
                        try
                        {
                            // When stopped, a decode-only, prescanned stream is opened just to get
                            // the length and byte conversions. It is freed after the byte bounds
                            // are computed, or before an early return on a too-small window.
                            stream = Bass.BASS_StreamCreateFile(soundViewModel.sFullPath, 0, 0, BASSFlag.BASS_STREAM_DECODE | BASSFlag.BASS_STREAM_PRESCAN);

                            streamLength = Bass.BASS_ChannelGetLength(stream);
                        }
                        catch
                        {
                            return;
                        }
                    }
                    else
                    {
                        streamLength = Bass.BASS_ChannelGetLength(SoundPlayer.Instance.Streams[0]);
                    }

                    // This is the pointer geometry. distanceB is the number of pixels to the right
                    // edge, xxB/yyB is the pixel span shrunk by the factor around clk, and percB
                    // is the ratio of left to right distance. With max 799, clk 200 and factor
                    // 1.6, distanceB is 599, xxB 75, yyB 574 and percB about 0.334. At clk equal
                    // to max, distanceB is 0 and percB becomes positive infinity.
                    int clk = Convert.ToInt32(GetMousePosition(e).X);
                    int max = Convert.ToInt32(GetGrdWaveformWidth() - 1);
                    int clkB = clk;
                    int distanceB = max - clk;
                    int xxB = clkB - (int)(clkB / yAxis);
                    int yyB = (int)(clk + distanceB / yAxis);
                    double percB = (double)clkB / (double)distanceB;

                    if (xxB < 0) xxB = 0;
                    if (yyB > max) yyB = max;

                    long focusPoint1, focusPoint2;
                    int final1, final2;
                    bool bIsMoveWaveform = false;

                    // There are four cases: yellow region visible or not, crossed with zoom out or
                    // zoom in. The two zoom-out paths compute the same widening, and the zoom-in
                    // paths differ in where the pointer and starting window come from.
                    if (mrkInYellowVisible)
                    {
                        if (yAxis < 1.0f)
                        {
                            //zoomout

                            _zoomStart = zoomList[zoomLevel];
                            // The window is widened by splitting its width in the ratio percB. nA
                            // is the right-hand share and nB the left-hand share, and the start
                            // moves left by 0.6 × nB while the end moves right by 0.6 × nA. A
                            // 10,000-frame window with percB 1 gives nA = nB = 5000, a start 3000
                            // earlier and an end 3000 later, so the width grows by 1.6 times.
                            _zoomEnd = zoomList[zoomLevel + 1];
                            int nzoomInterval = _zoomEnd - _zoomStart;

                            // This is the frame at the last pixel of the unzoomed view, used as
                            // the upper bound for the window.
                            int end = MyWaveForm.Instance.GetFramePositionFromX(max, max, -1, -1);

                            xxB = 0;
                            yyB = max;

                            double nA = nzoomInterval / (percB + 1);
                            double nB = nzoomInterval - nA;

                            _zoomStart = _zoomStart - (int)Math.Round((0.6 * nB));
                            _zoomEnd = _zoomEnd + (int)Math.Round((0.6 * nA));

                            // Bounds are made even by moving the start down and the end up, so
                            // 1001..2001 becomes 1000..2002. They are then clamped to [0, end].
                            if (_zoomStart % 2 != 0)
                                _zoomStart--;

                            if (_zoomEnd % 2 != 0)
                                _zoomEnd++;

                            if (_zoomStart < 0)
                                _zoomStart = 0;

                            if (_zoomEnd > end)
                                _zoomEnd = end;

                            // Pixels 0 and max inside the new window give its edge frames. These
                            // edge frames are converted to byte positions on whichever stream is
                            // available.
                            final1 = MyWaveForm.Instance.GetFramePositionFromX(xxB, max, _zoomStart, _zoomEnd);
                            final2 = MyWaveForm.Instance.GetFramePositionFromX(yyB, max, _zoomStart, _zoomEnd);

                            if (bPlaying)
                            {
                                focusPoint1 = Bass.BASS_ChannelSeconds2Bytes(SoundPlayer.Instance.Streams[0], MyWaveForm.Instance.FrameToSec(final1, true));
                                focusPoint2 = Bass.BASS_ChannelSeconds2Bytes(SoundPlayer.Instance.Streams[0], MyWaveForm.Instance.FrameToSec(final2, false));
                            }
                            else
                            {
                                focusPoint1 = Bass.BASS_ChannelSeconds2Bytes(stream, MyWaveForm.Instance.FrameToSec(final1, true));
                                focusPoint2 = Bass.BASS_ChannelSeconds2Bytes(stream, MyWaveForm.Instance.FrameToSec(final2, false));
                            }
                        }
                        else
                        {
                            //zoomin

                            if (clk < mrkInYellowMargin.Left || clk > (mrkOutYellowMargin.Left + mrkOutYellowMarginOffset))
                                clk = (int)((mrkInYellowMargin.Left + mrkOutYellowMargin.Left + mrkOutYellowMarginOffset) / 2);

                            // clk has just been moved to the region's midpoint if the pointer was
                            // outside the yellow span. The pointer geometry is recomputed from the
                            // possibly moved column.
                            clkB = clk;
                            distanceB = max - clk;
                            xxB = clkB - (int)(clkB / yAxis);
                            yyB = (int)(clk + distanceB / yAxis);
                            percB = (double)clkB / (double)distanceB;

                            if (xxB < 0) xxB = 0;
                            if (yyB > max) yyB = max;

                            int end = MyWaveForm.Instance.GetFramePositionFromX(max, max, -1, -1);

                            // -1 marks "no zoom yet" and is replaced by the full range 0..end.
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
                                _zoomEnd = end;

                            // The new window keeps the clicked frame at the same pixel fraction
                            // while shrinking the width to 0.625 of the old one. For a 0..16,000
                            // window, max 800, clk 200 and a click frame of 4000, the window
                            // becomes 1500..11,500, a width of 10,000, with the click still at
                            // 25%.
                            double percInThisRange = (double)clkB / (double)max;
                            double percOutThisRange = (double)distanceB / (double)max;

                            int ClickPoint = MyWaveForm.Instance.GetFramePositionFromX(clk, max, _zoomStart, _zoomEnd);
                            int ClickPointOriginalPosition = ClickPoint;
                            int ZoomedWindow = _zoomEnd - _zoomStart;

                            int TempStart = ClickPointOriginalPosition - (int)Math.Round((ZoomedWindow) * percInThisRange * 0.625);
                            int TempEnd = ClickPointOriginalPosition + (int)Math.Round((ZoomedWindow) * percOutThisRange * 0.625);

                            // Windows narrower than 20 frames are refused. The temporary stream is
                            // freed before returning.
                            if (TempEnd - TempStart < 20)
                            {
                                if (!bPlaying)
                                    Bass.BASS_StreamFree(stream);
                                return;
                            }

                            _zoomStart = TempStart;
                            _zoomEnd = TempEnd;

                            if (bPlaying)
                            {
                                focusPoint1 = Bass.BASS_ChannelSeconds2Bytes(SoundPlayer.Instance.Streams[0], MyWaveForm.Instance.FrameToSec(_zoomStart, true));
                                focusPoint2 = Bass.BASS_ChannelSeconds2Bytes(SoundPlayer.Instance.Streams[0], MyWaveForm.Instance.FrameToSec(_zoomEnd, false));

                                // bIsMoveWaveform is true when the playhead lies outside the new
                                // window. In the stopped branch below, the pause position is
                                // checked instead.
                                long plyhd = Bass.BASS_ChannelGetPosition(SoundPlayer.Instance.Streams[0]);
                                bIsMoveWaveform = plyhd < focusPoint1 || plyhd > focusPoint2;
                            }
                            else
                            {
                                focusPoint1 = Bass.BASS_ChannelSeconds2Bytes(stream, MyWaveForm.Instance.FrameToSec(_zoomStart, true));
                                focusPoint2 = Bass.BASS_ChannelSeconds2Bytes(stream, MyWaveForm.Instance.FrameToSec(_zoomEnd, false));

                                long plyPs = SoundPlayer.Instance._PausePos;
                                bIsMoveWaveform = plyPs < focusPoint1 || plyPs > focusPoint2;
                            }
                        }
                    }
                    else
                    {
                        //not mrkInYellowVisible

                        if (yAxis < 1.0f)
                        {
                            //zoomout

                            _zoomStart = -1;
                            // The window starts from the stored pair when history exists,
                            // otherwise from the -1 markers.
                            _zoomEnd = -1;
                            if (zoomList.Count > 0)
                            {
                                _zoomStart = zoomList[zoomLevel];
                                _zoomEnd = zoomList[zoomLevel + 1];
                            }

                            int nzoomInterval = _zoomEnd - _zoomStart;

                            int end = MyWaveForm.Instance.GetFramePositionFromX(max, max, -1, -1);

                            xxB = 0;
                            yyB = max;

                            double nA = nzoomInterval / (percB + 1);
                            double nB = nzoomInterval - nA;

                            // This is the same 0.6-share widening, even rounding and clamping as
                            // the region zoom-out.
                            _zoomStart = _zoomStart - (int)Math.Round(0.6 * nB);
                            _zoomEnd = _zoomEnd + (int)Math.Round(0.6 * nA);

                            if (_zoomStart % 2 != 0)
                                _zoomStart--;

                            if (_zoomEnd % 2 != 0)
                                _zoomEnd++;

                            if (_zoomStart < 0)
                                _zoomStart = 0;

                            if (_zoomEnd > end)
                                _zoomEnd = end;

                            final1 = MyWaveForm.Instance.GetFramePositionFromX(xxB, max, _zoomStart, _zoomEnd);
                            final2 = MyWaveForm.Instance.GetFramePositionFromX(yyB, max, _zoomStart, _zoomEnd);

                            if (bPlaying)
                            {
                                focusPoint1 = Bass.BASS_ChannelSeconds2Bytes(SoundPlayer.Instance.Streams[0], MyWaveForm.Instance.FrameToSec(final1, true));
                                focusPoint2 = Bass.BASS_ChannelSeconds2Bytes(SoundPlayer.Instance.Streams[0], MyWaveForm.Instance.FrameToSec(final2, false));
                            }
                            else
                            {
                                focusPoint1 = Bass.BASS_ChannelSeconds2Bytes(stream, MyWaveForm.Instance.FrameToSec(final1, true));
                                focusPoint2 = Bass.BASS_ChannelSeconds2Bytes(stream, MyWaveForm.Instance.FrameToSec(final2, false));
                            }
                        }
                        else
                        {
                            //zoomin

                            int end = MyWaveForm.Instance.GetFramePositionFromX(max, max, -1, -1);

                            // Without a region, zoom-in starts from the current
                            // _zoomStart/_zoomEnd fields rather than re-reading zoomList. Any -1
                            // is replaced by the full range.
                            if (_zoomStart == -1)
                                _zoomStart = 0;

                            if (_zoomEnd == -1)
                                _zoomEnd = end;

                            double percInThisRange = (double)clkB / (double)max;
                            double percOutThisRange = (double)distanceB / (double)max;

                            int ClickPoint = MyWaveForm.Instance.GetFramePositionFromX(clk, max, _zoomStart, _zoomEnd);
                            int ClickPointOriginalPosition = ClickPoint;
                            int ZoomedWindow = _zoomEnd - _zoomStart;

                            // This is the same 0.625 shrink around the clicked frame as the region
                            // zoom-in, but the pointer is used as is.
                            int TempStart = ClickPointOriginalPosition - (int)Math.Round(ZoomedWindow * percInThisRange * 0.625);
                            int TempEnd = ClickPointOriginalPosition + (int)Math.Round(ZoomedWindow * percOutThisRange * 0.625);

                            // The same 20-frame minimum applies, with the temporary stream freed
                            // before returning.
                            if (TempEnd - TempStart < 20)
                            {
                                if (!bPlaying)
                                    Bass.BASS_StreamFree(stream);
                                return;
                            }

                            _zoomStart = TempStart;
                            _zoomEnd = TempEnd;

                            if (bPlaying)
                            {
                                focusPoint1 = Bass.BASS_ChannelSeconds2Bytes(SoundPlayer.Instance.Streams[0], MyWaveForm.Instance.FrameToSec(_zoomStart, true));
                                focusPoint2 = Bass.BASS_ChannelSeconds2Bytes(SoundPlayer.Instance.Streams[0], MyWaveForm.Instance.FrameToSec(_zoomEnd, false));

                                long plyhd = Bass.BASS_ChannelGetPosition(SoundPlayer.Instance.Streams[0]);
                                bIsMoveWaveform = plyhd < focusPoint1 || plyhd > focusPoint2;
                            }
                            else
                            {
                                focusPoint1 = Bass.BASS_ChannelSeconds2Bytes(stream, MyWaveForm.Instance.FrameToSec(_zoomStart, true));
                                focusPoint2 = Bass.BASS_ChannelSeconds2Bytes(stream, MyWaveForm.Instance.FrameToSec(_zoomEnd, false));

                                long plyPs = SoundPlayer.Instance._PausePos;
                                bIsMoveWaveform = plyPs < focusPoint1 || plyPs > focusPoint2;
                            }
                        }
                    }

                    if (bPlaying)
                    {
                        // The final window's byte bounds are stored here. The trigger drag in the
                        // move handler scales into them.
                        _zoomStartBytes = Bass.BASS_ChannelSeconds2Bytes(SoundPlayer.Instance.Streams[0], MyWaveForm.Instance.FrameToSec(_zoomStart, true));
                        _zoomEndBytes = Bass.BASS_ChannelSeconds2Bytes(SoundPlayer.Instance.Streams[0], MyWaveForm.Instance.FrameToSec(_zoomEnd, false));
                    }
                    else
                    {
                        _zoomStartBytes = Bass.BASS_ChannelSeconds2Bytes(stream, MyWaveForm.Instance.FrameToSec(_zoomStart, true));
                        _zoomEndBytes = Bass.BASS_ChannelSeconds2Bytes(stream, MyWaveForm.Instance.FrameToSec(_zoomEnd, false));

                        try
                        {
                            // The temporary stream is freed once its conversions are done. A
                            // failure here ends the zoom before the display is touched.
                            Bass.BASS_StreamFree(stream);
                        }
                        catch
                        {
                            return;
                        }
                    }

                    // Zooming out to a window as large as the whole stream or larger clears
                    // _zoomed. For example, a 9,000,000-byte window over an 8,000,000-byte stream
                    // clears it.
                    _zoomed = true;

                    if (yAxis < 1.0f)
                    {
                        long zmsize = _zoomEndBytes - _zoomStartBytes;
                        if (zmsize >= streamLength)
                        {
                            _zoomed = false;
                        }
                    }

                    // Without a region, the info strip's start, end and length are refreshed for
                    // the new view.
                    if (!mrkInYellowVisible)
                        InfoStripViewModel.Instance.MyWFUpdateStartEndLength(false);

                    // If the playhead fell outside the window, a positive wheel delta seeks
                    // playback to the window start. When stopped, the pause position moves to the
                    // window's byte start regardless of direction.
                    if (bIsMoveWaveform)
                    {
                        if (e.Delta.Y > 0)
                        {
                            SoundPlayer.Instance.SetPosition(focusPoint1);
                        }

                        if (!bPlaying)
                        {
                            SoundPlayer.Instance._PausePos = _zoomStartBytes;
                        }
                    }

                    if (!bPlaying)
                    {
                        // When stopped, the stop playhead is redrawn at its possibly moved
                        // position.
                        MainWindowViewModel.Instance.DrawStopPlayHead();
                    }

                    // nTH is half the stream byte length. The frame bounds become sample
                    // positions, and temporary high-detail data is chosen when the span is under a
                    // quarter of nTH. A stream of 8,000,000 bytes gives a threshold of 1,000,000.
                    long nTH = streamLength / 2;

                    _frameStart = MyWaveForm.Instance.GetSamplePosition(_zoomStart, nTH, true);
                    _frameEnd = MyWaveForm.Instance.GetSamplePosition(_zoomEnd, nTH, false);

                    bShowWaveTemp = ((_frameEnd - _frameStart) < nTH / 4.0f) ? true : false;

                    bool bM3U = false;
                    // Remote paths whose lowercase form contains both given substrings are
                    // flagged. With the unpurchased flag set, those paths and the zoom-disable
                    // option both turn off temporary data.
                    if (soundViewModel.sFullPath.StartsWith("http") && soundViewModel.sFullPath.ToLower().Contains("wasabisys") && soundViewModel.sFullPath.ToLower().Contains("cloudpacks"))
                    {
                        bM3U = true;
                    }
                    else
                    {
                        bM3U = false;
                    }
                    if (elvezoOptions.Instance.WaveformOption.IsDisableWaveformZoom == true || (bM3U == true && MainWindowViewModel.Instance.IsUnPurchasedCP == true))
                        bShowWaveTemp = false;

                    // If temporary data is needed but not finished, the waveform and markers are
                    // cleared and a reading message is shown. The guard timer then takes over and
                    // nothing is drawn now. Otherwise the redraw is posted to the UI thread.
                    if (WaveformEngine.Instance.bFinishedCompWaveformTemp == false && bShowWaveTemp == true)
                    {
                        Dispatcher.UIThread.Post(() =>
                        {
                            WaveformTimelineViewModel.Instance.ClearWaveForm();
                            MainWindowViewModel.Instance.ClearAllMarkers();
                            WaveformInfo = "Reading File...";
                            bShowWaveformInfo = true;
                        });

                        startGuardMakeWaveWheelTimer();
                        return;
                    }
                    else
                    {
                        Dispatcher.UIThread.Post(() =>
                        {
                            makeWaveformTempWheel();
                        });
                    }

                }

                // The waveform view is refocused after gain or zoom paths that run to their end.
                // Early returns skip this.
                elvezo.Views.Tools.WaveformView.Instance.Focus();
            }
        }

        /// <summary>
        /// Draws the zoomed window and re-lays the yellow region for it. It reads
        /// _zoomStart/_zoomEnd, _frameStart/_frameEnd and bShowWaveTemp as set by the wheel
        /// handler, so it must run after that computation.
        /// </summary>
        private void makeWaveformTempWheel()
        {
            // Frame bounds are doubled into byte offsets and converted to seconds on the main
            // stream, whether or not it is playing.
            double fs = Bass.BASS_ChannelBytes2Seconds(SoundPlayer.Instance.Streams[0], _frameStart * 2);
            double fe = Bass.BASS_ChannelBytes2Seconds(SoundPlayer.Instance.Streams[0], _frameEnd * 2);

            // bShowWaveTemp chooses between slicing the complete waveform and the temporary
            // high-detail data for narrow windows.
            if (!bShowWaveTemp)
            {
                // use the complete waveform data
                WaveformEngine.Instance.SetWaveformData(MyWaveForm.Instance.GetSubWaveArray(_zoomStart, _zoomEnd), _frameStart, _frameEnd, fs, fe, false);
            }
            else
            {
                // use the right engine to return a temporary waveform data
                WaveformEngine.Instance.SetWaveformData(MyWaveForm.Instance.GetSubWaveArrayTemp(_zoomStart, _zoomEnd), _frameStart, _frameEnd, fs, fe, false);
            }

            // The window is recorded in the zoom history after the engine has its data.
            AddToZoomList();

            // The start and end markers are hidden for the zoomed view.
            IsmrkStartVisible = false;
            IsmrkEndVisible = false;

            if (mrkInYellowVisible)
            {
                // The region's start and end are re-read from the info strip's time text and
                // mapped into the new window.
                double zoomRegionStart = Utils.ConvertStringToRangeTime(InfoStripViewModel.Instance.StartSec);
                double zoomRegionEnd = Utils.ConvertStringToRangeTime(InfoStripViewModel.Instance.EndSec);

                UpdateZoomRegion(zoomRegionStart, zoomRegionEnd, false);

                double rightOfYellow = mrkOutYellowMargin.Left + mrkOutYellowMarginOffset;
                double leftOfYellow = mrkInYellowMargin.Left;

                // The center drag handle is at most 60 pixels wide and never wider than the
                // region, and it is centered on the region. A 40-pixel region gives a width of 40,
                // while a 200-pixel region gives 60 placed at left + 100 - 30.
                if ((rightOfYellow - leftOfYellow) < 60)
                {
                    CenterDnDWidth = (rightOfYellow - leftOfYellow);
                } 
                else
                {
                    CenterDnDWidth = 60;
                }
                    

                // The hover version spans the whole region, so its margin lands on the region's
                // left edge.
                CenterDnDMaxWidth = rightOfYellow - leftOfYellow;

                CenterDnDMargin = new Thickness(leftOfYellow + ((rightOfYellow - leftOfYellow) / 2) - (CenterDnDWidth / 2), 0, 0, 2);
                CenterDnDMarginOver = new Thickness(leftOfYellow + ((rightOfYellow - leftOfYellow) / 2) - (CenterDnDMaxWidth / 2), 0, 0, 2);
            }
        }

    }
}
