/*
 * Drives the waveform tool's zoom history, region selection and marker interaction, and forwards
 * menu and button actions to MainWindowViewModel. Zoom windows are kept in zoomList as start/end
 * frame entries read at zoomLevel and zoomLevel+1. Stepping back through them reloads waveform
 * data via WaveformEngine and recomputes byte bounds through BASS on the first stream.
 * UpdateZoomRegion turns a start/end time in seconds into frames, pixel margins for the yellow
 * markers and overlays, and byte positions that move SoundPlayer. Pointer, key and button handlers
 * set drag flags, marker visibility, channel-extract opacity and label geometry on this shared
 * instance.
 */
using System;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Dock.Model.Mvvm.Controls;
using elvezo.Helper;
using elvezo.Model.Enum;
using elvezo.Models.Tools;
using elvezo.Services;
using elvezo.WPFSoundVisualizationLib;
using Un4seen.Bass;


namespace elvezo.ViewModels.Tools;

public partial class WaveformViewModel : Tool
{
    /// <summary>
    /// Hides the selection overlays and yellow markers, then steps zoomLevel back by two, because
    /// one zoom window uses two entries: start at zoomLevel and end at zoomLevel+1. For example,
    /// zoomLevel 4 becomes 2 and the window is read from entries 2 and 3. A level of 0 or 1 drops
    /// below zero, is clamped to 0, and the view resets through UnZoomWaveformFull instead.
    /// </summary>
    public void UnZoomWaveOneLevel()
    {
        selectionHighlightVisible = false;
        selectionRangeVisible  = false;
        mrkInYellowVisible  = false;
        mrkOutYellowVisible = false;
        zoomLevel -= 2;
        if (zoomLevel < 0)
        {
            zoomLevel = 0;
            UnZoomWaveformFull();
            return;
        }

        _zoomStart = zoomList[zoomLevel];
        _zoomEnd = zoomList[zoomLevel + 1];
        // Converts the frame bounds to seconds and then to byte offsets on the first stream. These
        // become the byte bounds of the restored window.
        _zoomStartBytes = Un4seen.Bass.Bass.BASS_ChannelSeconds2Bytes(SoundPlayer.Instance.Streams[0],
                                                                  MyWaveForm.Instance.FrameToSec(_zoomStart));
        _zoomEndBytes = Un4seen.Bass.Bass.BASS_ChannelSeconds2Bytes(SoundPlayer.Instance.Streams[0],
                                                                MyWaveForm.Instance.FrameToSec(_zoomEnd, false));
        InfoStripViewModel.Instance.MyWFUpdateStartEndLength(false);
        // Frame positions are in units of half a byte count, so streamLength is halved for
        // GetSamplePosition and the positions are doubled again before BASS converts them to
        // seconds.
        long nLen = streamLength / 2;
        _frameStart = MyWaveForm.Instance.GetSamplePosition(_zoomStart, nLen);
        _frameEnd = MyWaveForm.Instance.GetSamplePosition(_zoomEnd, nLen, false);
        double fromSecs = Un4seen.Bass.Bass.BASS_ChannelBytes2Seconds(SoundPlayer.Instance.Streams[0], _frameStart * 2);
        double toSecs   = Un4seen.Bass.Bass.BASS_ChannelBytes2Seconds(SoundPlayer.Instance.Streams[0], _frameEnd   * 2);
        // A window wider than a quarter of the stream uses GetSubWaveArray, and a narrower one
        // uses GetSubWaveArrayTemp. For example, with nLen 1,000,000, a span of 300,000 exceeds
        // 250,000 and takes the first branch.
        if (_frameEnd - _frameStart > nLen / 4.0f)
            WaveformEngine.Instance.SetWaveformData(MyWaveForm.Instance.GetSubWaveArray(_zoomStart, _zoomEnd),
                                                    _frameStart, _frameEnd, fromSecs, toSecs);
        else
            WaveformEngine.Instance.SetWaveformData(MyWaveForm.Instance.GetSubWaveArrayTemp(_zoomStart, _zoomEnd),
                                                    _frameStart, _frameEnd, fromSecs, toSecs);
        // The info strip is refreshed again after the new waveform data is set, then the sync
        // point is redrawn over the restored range.
        InfoStripViewModel.Instance.MyWFUpdateStartEndLength(false);
        WaveformViewModel.Instance.DrawSyncPoint();
    }
    /// <summary>
    /// Rebuilds the waveform of the first loaded file and does nothing when no file is loaded. A
    /// folder starting with "http" marks the file as cloud-based, and its local copy is expected in
    /// appDataCloud under the file name and extension.
    /// </summary>
    public void WaveformRedraw()
    {
        if (MainWindowViewModel.Instance.GetFilesInfo().Count <= 0)
            return;
        SoundViewModel sndInfo = MainWindowViewModel.Instance.GetFilesInfo()[0];
        bool bCloudBased = sndInfo.sFolder.StartsWith("http");
        string sCloudPath = System.IO.Path.Combine(MainWindowViewModel.Instance.appDataCloud, sndInfo.sFilenameOnly + sndInfo.sExtension);
        // isLocalCloud is refreshed only when the full path is a URL. Otherwise it keeps its
        // earlier value, which still decides the branch taken at the end of this method.
        if(sndInfo.sFullPath.StartsWith("http"))
            MainWindowViewModel.Instance.isLocalCloud = Utils.DetermineLocalCloud(sCloudPath);
        // Stops with a status mark while a download is running, or when a cloud file has no local
        // copy yet.
        if (MainWindowViewModel.Instance.isDownloading || (bCloudBased && !MainWindowViewModel.Instance.isLocalCloud))
        {
            Utils.SetMark("CloudBased File!");
            return;
        }
        // When a local cloud copy exists and the file is not reversed, the folder is pointed at
        // the cloud cache directory, so the rebuild reads the local copy.
        if (MainWindowViewModel.Instance.isLocalCloud && !MainWindowViewModel.Instance.IsReversed)
            sndInfo.sFolder = MainWindowViewModel.Instance.appDataCloud;
        // Clears the old waveform, timeline, markers and rendered flag before the rebuild, so no
        // stale overlays survive it.
        MainWindowViewModel.Instance.WaveformDelete();
        WaveformTimelineViewModel.Instance.ClearWaveForm();
        MainWindowViewModel.Instance.ClearAllMarkers();
        MainWindowViewModel.Instance.bRendered = false;
        // The zoom history is emptied and the level reset, so the rebuilt waveform starts unzoomed
        // and later zoom steps index a fresh list.
        zoomList.Clear();
        zoomLevel = 0;
        if(MainWindowViewModel.Instance.isLocalCloud)
            MainWindowViewModel.Instance.WaveformCloud(sndInfo);
        else
            MainWindowViewModel.Instance.WaveformCreate(sndInfo);
        SoundPlayer.Instance.Pause();
    }

    /// <summary>
    /// Pressing the yellow out marker starts its drag and shows the current region length, taken
    /// from the left margins of both yellow markers.
    /// </summary>
    private void OnMrkOutYellow_MouseLeftButtonDown(PointerPressedEventArgs e)
    {
        mrkOutYellowMouseDown = true;
        SetRegionLengthLabel(mrkInYellowMargin.Left, mrkOutYellowMargin.Left);
    }

    /// <summary>
    /// Pressing the yellow in marker starts its drag and refreshes the region length label the same
    /// way.
    /// </summary>
    private void OnMrkInYellow_MouseLeftButtonDown(PointerPressedEventArgs e)
    {
        mrkInYellowMouseDown = true;
        SetRegionLengthLabel(mrkInYellowMargin.Left, mrkOutYellowMargin.Left);
    }

    /// <summary>
    /// If Alt was the last special key recorded, the press is flagged as an Alt interaction on the
    /// in/out pair and no in-marker drag starts.
    /// </summary>
    private void OnMrkIn_MouseLeftButtonDown(PointerPressedEventArgs e)
    {
        if (Utils.LastSpecialKeyDown == Key.LeftAlt || Utils.LastSpecialKeyDown == Key.RightAlt)
            mrkInOutAltDown = true;
        else
        {
            mrkInOutAltDown = false;
            mrkInMouseDown = true;
        }
    }

    /// <summary>
    /// Same Alt rule as the in marker: with Alt, only the Alt flag is set; without it, an
    /// out-marker drag starts.
    /// </summary>
    private void OnMrkOut_MouseLeftButtonDown(PointerPressedEventArgs e)
    {
        if (Utils.LastSpecialKeyDown == Key.LeftAlt || Utils.LastSpecialKeyDown == Key.RightAlt)
            mrkInOutAltDown = true;
        else
        {
            mrkInOutAltDown = false;
            mrkOutMouseDown = true;
        }
    }

    private void OnMrkTrigger_MouseLeftButtonDown(PointerPressedEventArgs e)
    {
        mrkTriggerMouseDown = true;
    }


    /// <summary>
    /// Ends a trigger-marker drag together with the general mouse-down state. In sampler mode,
    /// either via the service or the info strip, the region boundaries are recomputed from the new
    /// trigger position.
    /// </summary>
    private void OnMrkTrigger_MouseLeftButtonUp(PointerReleasedEventArgs e)
    {
        mrkTriggerMouseDown = false;
        mouseDown = false;

        if (SamplerService.Instance.IsEnabled || (InfoStripViewModel.Instance?.IsSamplerMode ?? false))
        {
            SamplerService.Instance.UpdateRegionBoundaries();
            Utils.DeepLogWrite("WaveformViewModel: Trigger marker drag complete, updated sampler region boundaries");

            // Only the info-strip sampler mode also saves the current slot's waveform state, so
            // the slot keeps the moved boundaries.
            if (InfoStripViewModel.Instance?.IsSamplerMode ?? false)
                NodeTreeViewModel.Instance?.SaveCurrentSlotWaveformState();
        }

        // After the drag, a visible trigger starts playback at once if a file is loaded.
        if (mrkTriggerVisible)
        {
            SoundViewModel sndInfo = MainWindowViewModel.Instance.GetFileInfo();
            if (sndInfo != null)
            {
                // The position is set before Play so playback begins at _PausePos, and the paused
                // flag is cleared to match the running state.
                SoundPlayer.Instance.SetPosition(SoundPlayer.Instance._PausePos);

                SoundPlayer.Instance.Play(sndInfo.sFullPath);
                SoundPlayer.Instance._IsPaused = false;
                mrkPlayHeadVisible = true;
                Utils.DeepLogWrite("WaveformViewModel: Auto-playing from TRIG marker position after drag");
            }
        }

        // Shift on release hides the trigger marker, but only after playback has already been
        // started above.
        if (e.KeyModifiers.HasFlag(KeyModifiers.Shift) && mrkTriggerVisible)
            mrkTriggerVisible = false;

        // Marked handled so the release is not processed again by other handlers.
        e.Handled = true;
    }

    public void OnMnuSum2Mono_Click()
    {
        MainWindowViewModel.Instance.Sum2Mono();
    }

    public void OnMnuTrimFileDestructively_Click()
    {
        MainWindowViewModel.Instance.TrimDestructively();
    }

    /// <summary>
    /// Reverses the whole file, or only the selected region when isRegion reports one.
    /// </summary>
    public void OnMnuReverseFile_Click()
    {
        MainWindowViewModel.Instance.ReverseFile(true, MainWindowViewModel.Instance.isRegion());
    }

    public void OnMnuRebuildWaveform_Click()
    {
        // Forces a full rebuild from the sound file and then shows a status mark that the waveform
        // cache was refreshed.
        WaveformRedraw();
        Utils.SetMark("WF Cache file Refreshed");
    }

    public void OnMnuBuildAllWaveform_Click()
    {
        MainWindowViewModel.Instance.BuildAllWaveforms();
    }

    public void OnMnuDelSelectedRegion_Click()
    {
        MainWindowViewModel.Instance.DelSelectedRegion();
    }

    private void OnPointerEnter(PointerEventArgs e)
    {
    }

    /// <summary>
    /// Ignores keys already handled elsewhere. Escape hides a visible trigger marker only in
    /// trigger or sampler mode, and claims the key only when it actually hid the marker.
    /// </summary>
    private void OnKeyDown(KeyEventArgs e)
    {
        if (e.Handled)
            return;

        Key e_Key = e.Key;
        if (e_Key == Key.Escape)
        {
            if (InfoStripViewModel.Instance.IsTriggerMode || InfoStripViewModel.Instance.IsSamplerMode)
            {
                if (mrkTriggerVisible)
                {
                    mrkTriggerVisible = false;
                    e.Handled = true;
                }
            }
        }
    }

    /// <summary>
    /// Places a region or a zoom window from times in seconds. nWidth is the grid width minus one
    /// pixel and maps seconds to pixel margins. Visible yellow markers mean an existing region is
    /// redrawn; otherwise the call either zooms (when already zoomed) or creates a new region.
    /// </summary>
    public void UpdateZoomRegion(double startSec, double endSec, bool bAdjust = true)
    {
        double startMargin = 0;
        double endMargin   = 0;
        int nWidth = Convert.ToInt32 (GetGrdWaveformWidth() - 1);

        if (mrkInYellowVisible)
        {
            // Unzoomed margins are proportional to the whole channel length. For example, startSec
            // 10, ChannelLength 100 and nWidth 800 give startMargin 80.
            if (!_zoomed)
            {
                _zoomStart = MyWaveForm.Instance.SecToFrame(startSec);
                _zoomEnd   = MyWaveForm.Instance.SecToFrame(endSec);
                startMargin = startSec / MyWaveForm.Instance.ChannelLength * nWidth;
                endMargin = endSec     / MyWaveForm.Instance.ChannelLength * nWidth;
            }
            else
            {
                // When zoomed, margins are relative to the current zoom window. With bAdjust, a
                // region reaching past the window is clamped to it, and the info strip shows the
                // clamped time rounded to two decimals. For example, with a window of 20 to 40
                // seconds, startSec 25 and nWidth 800, startMargin is 5/20*800 = 200.
                _zoomStart = zoomList[zoomLevel];
                _zoomEnd   = zoomList[zoomLevel+1];
                double dStart = MyWaveForm.Instance.FrameToSec(_zoomStart);
                double dEnd   = MyWaveForm.Instance.FrameToSec(_zoomEnd, false);
                if (bAdjust)
                {
                    if (dStart > startSec)
                    {
                        startSec = dStart;
                        InfoStripViewModel.Instance.StartSec = Math.Round(startSec, 2).ToString();
                    }
                    if (dEnd < endSec)
                    {
                        endSec = dEnd;
                        InfoStripViewModel.Instance.EndSec = Math.Round(endSec, 2).ToString();
                    }
                }
                startMargin = (startSec - dStart) / (dEnd - dStart) * nWidth;
                endMargin   = (endSec   - dStart) / (dEnd - dStart) * nWidth;
            }
            mrkInYellowMargin  = new Thickness(startMargin, 0, 0, 0);
            // The out marker is shifted left by mrkOutYellowMarginOffset, while the overlays use
            // the unshifted endMargin.
            mrkOutYellowMargin = new Thickness(endMargin - mrkOutYellowMarginOffset, 0, 0, 0);
            selectionBoxMargin       = new Thickness(startMargin, selectionBoxMargin.Top, selectionBoxMargin.Right, selectionBoxMargin.Bottom);
            selectionBoxWidth        = endMargin - startMargin;
            selectionHighlightMargin = new Thickness(startMargin, selectionHighlightMargin.Top, selectionHighlightMargin.Right, selectionHighlightMargin.Bottom);
            selectionHighlightWidth  = endMargin - startMargin;
            // The overlay height leaves out the timeline bar, the extract panel and four more
            // pixels.
            selectionHighlightHeight = WaveformTimeline.Instance.Height - timelineBarHeight - extractPanelHeight - 4;
            selectionRangeMargin = new Thickness(startMargin, selectionRangeMargin.Top, selectionRangeMargin.Right, selectionRangeMargin.Bottom);
            selectionRangeWidth  = endMargin - startMargin;
            selectionRangeHeight = WaveformTimeline.Instance.Height - timelineBarHeight - extractPanelHeight - 4;
            selectionHighlightVisible = true;
            selectionHighlightBackground = new SolidColorBrush(Color.FromRgb(246, 246, 46));
            selectionHighlightOpacity = 0.05;
            selectionRangeVisible = true;
            selectionRangeOpacity = 0.2;
            // Byte positions always span the full file (TotalSampleCount*2 over ChannelLength),
            // whatever the zoom. Zoom byte bounds are replaced only when unzoomed, so a zoomed
            // view keeps its window bounds.
            long startPos = MyWaveForm.Instance.SecToBytes(startSec, MyWaveForm.Instance.TotalSampleCount * 2, MyWaveForm.Instance.ChannelLength);
            long endPos   = MyWaveForm.Instance.SecToBytes(endSec,   MyWaveForm.Instance.TotalSampleCount * 2, MyWaveForm.Instance.ChannelLength);
            if (!_zoomed)
            {
                _zoomStartBytes = startPos;
                _zoomEndBytes   = endPos;
            }
            // The player seeks to the region start, and _PausePos is set to the same byte so a
            // later resume starts there. mrkEndTime keeps the end byte.
            SoundPlayer.Instance.SetPosition(startPos);
            mrkEndTime = endPos;
            SoundPlayer.Instance._PausePos = startPos;
            bRegionPresent = true;
        }
        else
        {
            // Zoomed without a region: the times become a new zoom window. Bytes are computed from
            // streamLength and channelLen, and bShowWaveTemp rather than the span picks the
            // sub-wave source. The window is pushed onto the zoom history and playback seeks to
            // its start.
            if (_zoomed)
            {
                _zoomStart = MyWaveForm.Instance.SecToFrame(startSec);
                _zoomEnd   = MyWaveForm.Instance.SecToFrame(endSec);
                long nLen = streamLength / 2;
                _frameStart = MyWaveForm.Instance.GetSamplePosition(_zoomStart, nLen);
                _frameEnd = MyWaveForm.Instance.GetSamplePosition(_zoomEnd, nLen, false);
                _zoomStartBytes = MyWaveForm.Instance.SecToBytes(startSec, streamLength, channelLen);
                _zoomEndBytes   = MyWaveForm.Instance.SecToBytes(endSec,   streamLength, channelLen);
                if (!bShowWaveTemp)
                    WaveformEngine.Instance.SetWaveformData(MyWaveForm.Instance.GetSubWaveArray(_zoomStart, _zoomEnd),
                                                            _frameStart, _frameEnd, startSec, endSec);
                else
                    WaveformEngine.Instance.SetWaveformData(MyWaveForm.Instance.GetSubWaveArrayTemp(_zoomStart, _zoomEnd),
                                                            _frameStart, _frameEnd, startSec, endSec);
                AddToZoomList();
                SoundPlayer.Instance.SetPosition(_zoomStartBytes);
                IsmrkStartVisible = false;
                IsmrkEndVisible   = false;
            }
            else
            {
                // Unzoomed without a region: a new region is created by showing both yellow
                // markers and the same overlays as above, with margins over the full length. The
                // zoom byte bounds are left unchanged.
                _zoomStart = MyWaveForm.Instance.SecToFrame(startSec);
                _zoomEnd   = MyWaveForm.Instance.SecToFrame(endSec);
                startMargin = startSec / MyWaveForm.Instance.ChannelLength * nWidth;
                endMargin = endSec     / MyWaveForm.Instance.ChannelLength * nWidth;
                mrkInYellowMargin  = new Thickness(startMargin, 0, 0, 0);
                mrkOutYellowMargin = new Thickness(endMargin - mrkOutYellowMarginOffset, 0, 0, 0);
                mrkInYellowVisible = mrkOutYellowVisible = true;
                selectionBoxMargin       = new Thickness(startMargin, selectionBoxMargin.Top, selectionBoxMargin.Right, selectionBoxMargin.Bottom);
                selectionBoxWidth        = endMargin - startMargin;
                selectionHighlightMargin = new Thickness(startMargin, selectionHighlightMargin.Top, selectionHighlightMargin.Right, selectionHighlightMargin.Bottom);
                selectionHighlightWidth  = endMargin - startMargin;
                selectionHighlightHeight = WaveformTimeline.Instance.Height - timelineBarHeight - extractPanelHeight - 4;
                selectionRangeMargin = new Thickness(startMargin, selectionRangeMargin.Top, selectionRangeMargin.Right, selectionRangeMargin.Bottom);
                selectionRangeWidth  = endMargin - startMargin;
                selectionRangeHeight = WaveformTimeline.Instance.Height - timelineBarHeight - extractPanelHeight - 4;
                selectionHighlightVisible = true;
                selectionHighlightBackground = new SolidColorBrush(Color.FromRgb(246, 246, 46));
                selectionHighlightOpacity = 0.05;
                selectionRangeVisible = true;
                selectionRangeOpacity = 0.2;
                long startPos = MyWaveForm.Instance.SecToBytes(startSec, MyWaveForm.Instance.TotalSampleCount * 2, MyWaveForm.Instance.ChannelLength);
                long endPos   = MyWaveForm.Instance.SecToBytes(endSec, MyWaveForm.Instance.TotalSampleCount * 2, MyWaveForm.Instance.ChannelLength);
                SoundPlayer.Instance.SetPosition(startPos);
                mrkEndTime = endPos;
                SoundPlayer.Instance._PausePos = startPos;
                bRegionPresent = true;
            }
        }
    }

    /// <summary>
    /// Returns -1 when frameCnt is not positive, and otherwise scales against half of frameCnt,
    /// truncating. For example, sec 30, len 120 and frameCnt 2000 give 1000*0.25 = 250.
    /// </summary>
    private int SecToFrame(double sec, double len, int frameCnt)
    {
        int nRet = -1;
        if (frameCnt <= 0)
            return nRet;
        int nBufCnt = frameCnt / 2;
        nRet = (int)(sec / len * nBufCnt);
        return nRet;
    }

    /// <summary>
    /// Returns -1 for a zero length, and otherwise the rounded proportional byte offset. For
    /// example, sec 2.5, dataBytes 400000 and length 10 give 100000.
    /// </summary>
    private long SecToBytes(double sec, long dataBytes, double length)
    {
        long nRet = -1;
        if (length != 0)
            nRet = (long)Math.Round((dataBytes * (sec / length)));

        return nRet;
    }

    /// <summary>
    /// Works like the region branch of UpdateZoomRegion but takes length, byte count and frame
    /// count from the caller. It changes nothing unless the yellow markers are visible and the view
    /// is unzoomed; the zoomed case returns immediately.
    /// </summary>
    public void UpdateZoomRegion_1(double startSec, double endSec, double length, long dataBytes, int frameCnt, bool bAdjust = true)
    {
        double startMargin = 0;
        double endMargin   = 0;
        int nWidth = Convert.ToInt32(GetGrdWaveformWidth() - 1);
        if (mrkInYellowVisible)
        {
            if (!_zoomed)
            {
                _zoomStart = SecToFrame(startSec, length, frameCnt);
                _zoomEnd   = SecToFrame(endSec,   length, frameCnt);
                startMargin = startSec / length * nWidth;
                endMargin   = endSec   / length * nWidth;
            }
            else
            {
                return;
            }
            mrkInYellowMargin  = new Thickness(startMargin, 0, 0, 0);
            mrkOutYellowMargin = new Thickness(endMargin - mrkOutYellowMarginOffset, 0, 0, 0);
            selectionBoxMargin       = new Thickness(startMargin, selectionBoxMargin.Top, selectionBoxMargin.Right, selectionBoxMargin.Bottom);
            selectionBoxWidth        = endMargin - startMargin;
            selectionHighlightMargin = new Thickness(startMargin, selectionHighlightMargin.Top, selectionHighlightMargin.Right, selectionHighlightMargin.Bottom);
            selectionHighlightWidth  = endMargin - startMargin;
            selectionHighlightHeight = WaveformTimeline.Instance.Height - timelineBarHeight - extractPanelHeight - 4;
            selectionRangeMargin = new Thickness(startMargin, selectionRangeMargin.Top, selectionRangeMargin.Right, selectionRangeMargin.Bottom);
            selectionRangeWidth  = endMargin - startMargin;
            selectionRangeHeight = WaveformTimeline.Instance.Height - timelineBarHeight - extractPanelHeight - 4;
            selectionHighlightVisible = true;
            selectionHighlightBackground = new SolidColorBrush(Color.FromRgb(246, 246, 46));
            selectionHighlightOpacity = 0.05;
            selectionRangeVisible = true;
            selectionRangeOpacity = 0.2;
            long startPos = SecToBytes(startSec, dataBytes, length);
            long endPos   = SecToBytes(endSec, dataBytes, length);
            if (!_zoomed)
            {
                _zoomStartBytes = startPos;
                _zoomEndBytes = endPos;
            }
            SoundPlayer.Instance.SetPosition(startPos);
            mrkEndTime = endPos;
            SoundPlayer.Instance._PausePos = startPos;
            bRegionPresent = true;
        }
    }

    /// <summary>
    /// Does nothing when there are no extract buttons. nNum -1 sets the mono opacity on the last
    /// button, and other numbers are 1-based button indexes.
    /// </summary>
    public void SetExtractButtonOpacity(int nNum, double dOpacity)
    {
        if (extractChanBtns == null || extractChanBtns.Count == 0)
            return;
        if (nNum == -1)  // sum to mono
        {
            extractChanBtns[(extractChanBtns.Count - 1)].MonoBtnOpacity = dOpacity;
            return;
        }
        extractChanBtns[(nNum - 1)].Opacity = dOpacity;

        // At full opacity, the channel tags are resized to the widest channel name: its measured
        // width plus 5. For example, a widest name of 40 gives 45, so the tag's right edge sits at
        // 66.
        if (dOpacity == 1.0)
        {
            int nMaxWidth = 0;
            int nCount = Instance.extractedChans.Count;
            for (int i = 0; i < nCount; i++)
            {
                string strChan = Instance.extractedChans[i].strChannelName;
                int nWidth = (int)Utils.MeasureString(strChan) + 5;
                if (nWidth > nMaxWidth)
                    nMaxWidth = nWidth;
            }
            // Builds one five-point tag outline that is 18 pixels tall with a point at mid-height
            // on the left. The same collection instance is assigned to every extracted channel.
            ObservableCollection<Point> polyPoints = new ObservableCollection<Point>();
            polyPoints.Add(new Point(0, 9));
            polyPoints.Add(new Point(8, 0));
            polyPoints.Add(new Point((nMaxWidth+21), 0));
            polyPoints.Add(new Point((nMaxWidth+21), 18));
            polyPoints.Add(new Point(8, 18));
            for (int i = 0; i < nCount; i++)
            {
                Instance.extractedChans[i].polyPoints = polyPoints;
                Instance.extractedChans[i].nChannelNameWidth = nMaxWidth;
            }
        }
    }

    /// <summary>
    /// A positive arg is a 1-based channel number and acts only in the EDIT or WORD tab. Clicking
    /// an extracted channel restores the original file when not stacking, or when it is the last
    /// stacked channel; otherwise its button returns to full opacity. A channel that is not
    /// extracted is dimmed to 0.4. -1 sums to mono, and 0 or other negatives do nothing.
    /// </summary>
    public void OnExtractChannelClick(int arg)
    {
        if (arg > 0)
        {
            if (MainWindowViewModel.Instance.TabState == TabStateEnum.EDIT
                || MainWindowViewModel.Instance.TabState == TabStateEnum.WORD)
            {
                if (extractChanBtns[arg - 1].IsExtracted)  // toggle button
                {
                    if (!IsStackExtract
                        || (IsStackExtract && extractedChans.Count == 1))
                    {
                        MainWindowViewModel.Instance.RestoreExtractedFile();
                        return;
                    }
                    else
                        SetExtractButtonOpacity(arg, 1.0);
                }
                else
                    SetExtractButtonOpacity(arg, 0.4);

                // The channel number is passed as a string, and the recorded special key is
                // cleared afterwards so a stale modifier does not affect the next action.
                MainWindowViewModel.Instance.ExtractWaveform(Convert.ToString(arg));
                Utils.LastSpecialKeyDown = Key.None;
            }
        }
        else if (arg == -1)
        {
            OnMnuSum2Mono_Click();
        }
    }

    /// <summary>
    /// Sets LeftCtrl as the last special key only for the duration of the ExtractWaveform call, so
    /// the call sees Ctrl as the recorded key, then resets it to none.
    /// </summary>
    private void OnRemoveChannelClick(int arg)
    {
        Utils.LastSpecialKeyDown = Key.LeftCtrl;
        MainWindowViewModel.Instance.ExtractWaveform(Convert.ToString(arg));
        Utils.LastSpecialKeyDown = Key.None;
    }

    /// <summary>
    /// Button 3 trims the file destructively, button 4 deletes the selected region, and any other
    /// number is ignored.
    /// </summary>
    private void OnEditButtonsClick(int arg)
    {
        if (arg == 3)
            MainWindowViewModel.Instance.TrimDestructively();
        else if (arg == 4)
            MainWindowViewModel.Instance.DelSelectedRegion();
    }
}
