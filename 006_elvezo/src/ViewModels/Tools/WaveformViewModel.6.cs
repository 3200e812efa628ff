/*
 * Finishes a left-button press on the waveform. It releases any marker drag, turns the pressed and
 * released pixel positions into waveform frames and stream byte offsets, and then does one of four
 * things: commits a moved selection marker, creates a selection range, zooms into the dragged
 * span, or treats the release as a click that seeks, places a trigger marker or adds a sync point.
 * The pointer handler stores the release x in clkUp and calls DoMouseLeftButtonUp, which also
 * reads clkDown and the marker-drag flags held in fields. Zoom state is shared with
 * makeWaveformTempUp: _zoomStart/_zoomEnd hold frames, with -1 passed when not zoomed;
 * _zoomStartBytes/_zoomEndBytes hold byte offsets; and zoomList holds frame pairs picked by
 * zoomLevel. makeWaveformTempUp sends the zoomed sub-waveform to the waveform engine and records
 * the zoom.
 */
using System;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using elvezo.WPFSoundVisualizationLib;
using elvezo.ViewModels.Documents;
using Dock.Model.Mvvm.Controls;
using elvezo.Helper;
using elvezo.Model.Enum;
using elvezo.Model.Enums;
using elvezo.Model.Services;
using elvezo.Models;
using elvezo.Services;

namespace elvezo.ViewModels.Tools 
{
    public partial class WaveformViewModel : Tool
    {
        // ====================================================================
        // USER PLAYBACK INTERACTION
        // Purpose: Handle mouse releases on the waveform for playback control,
        // selection ranges, zooming and trigger markers
        // ==================================================================== 
        public void DoMouseLeftButtonUp(KeyModifiers eKeyModifiers)
        {
            // A release that ends an Alt press on a loop in/out marker only clears the press flags
            // and skips all seeking, zooming and marker updates.
            if (mrkLoopInOutAltDown)
            {
                mrkLoopInOutAltDown = false;
                mouseDown = false;
                return;
            }
            // The centre drag button is shown again and the press state cleared before any early
            // return below, so the UI never stays in a pressed state.
            IsVisibleDragButton = true;
            mouseDown = false;

            // Remember which markers were being dragged, then release them
            bool inOutDown = mrkInMouseDown || mrkOutMouseDown;
            bool loopDown = mrkLoopInMouseDown || mrkLoopOutMouseDown;
            // A drag of either selection marker or of the span between them counts as a "yellow"
            // drag. Such a drag suppresses auto-start of playback and takes the marker-release
            // branch.
            bool yellowDown = mrkInYellowMouseDown || mrkOutYellowMouseDown || mrkInOutBetweenDown;
            bool triggerDown = mrkTriggerMouseDown;
            bool syncDown = mrkSyncMouseDown;
            mrkInMouseDown = false;
            mrkOutMouseDown = false;
            mrkLoopInMouseDown = false;
            mrkLoopOutMouseDown = false;
            mrkInYellowMouseDown = false;
            mrkOutYellowMouseDown = false;
            mrkTriggerMouseDown = false;
            mrkSyncMouseDown = false;
            mrkInOutBetweenDown = false;

            // A selection box left over from the press is hidden unless a selection range is
            // currently shown.
            if (!mrkInYellowVisible)
                selectionBoxVisible = false;

            // These are the same conditions under which a drag creates a selection instead of
            // zooming. When not zoomed, the zoom frames are reset to -1 so the pixel-to-frame
            // conversion below covers the whole file.
            if (eKeyModifiers.HasFlag(KeyModifiers.Shift) || elvezoOptions.Instance.WaveformOption.IsDisableWaveformZoom || InfoStripViewModel.Instance.IsTriggerMode || InfoStripViewModel.Instance.IsSamplerMode)
            {
                if (!_zoomed)
                {
                    _zoomStart = -1;
                    _zoomEnd = -1;
                }
            }

            // Nothing can be converted without a waveform instance, so the release is ignored.
            if (MyWaveForm.Instance == null) return;
            // Playback is paused before any repositioning. It may be restarted just below when the
            // stream was not playing.
            SoundPlayer.Instance.Pause();
            var snd = MainWindowViewModel.Instance.SelectedSound;
            bool isSamplerMode = InfoStripViewModel.Instance?.IsSamplerMode ?? false;
            // A non-empty standalone file path lets the release work even when no sound is
            // selected.
            bool hasStandaloneFile = MainWindowViewModel.Instance.sFileWithoutRegionName.Length > 0;
            // The release is ignored only when there is no selected sound, no sampler mode and no
            // standalone file.
            if (snd == null && !isSamplerMode && !hasStandaloneFile)
                return;

            // Get file path for loading if needed (Tag Mode, Compact Mode, or Folder Mode standalone)
            string filePath = null;
            // The file path is chosen in priority order: the standalone file first, then the
            // current sampler slot's file when in sampler mode with no selected sound, then the
            // selected sound's full path.
            if (hasStandaloneFile)
            {
                filePath = MainWindowViewModel.Instance.sFileWithoutRegionName;
            }
            else if (isSamplerMode && snd == null)
            {
                int currentSlot = InfoStripViewModel.Instance?.SelectedSamplerSlot ?? 0;
                filePath = SamplerService.Instance?.GetSlot(currentSlot)?.FilePath;
            }
            else if (snd != null)
            {
                filePath = snd.sFullPath;
            }

            // When the main stream is not playing and sampler mode is off, a plain release starts
            // playback of the file. Shift, Alt or a yellow-marker drag prevents this, and so does
            // an empty path.
            if (Un4seen.Bass.Bass.BASS_ChannelIsActive(SoundPlayer.Instance.Streams[0]) != Un4seen.Bass.BASSActive.BASS_ACTIVE_PLAYING && !isSamplerMode)
            {
                if (!((eKeyModifiers.HasFlag(KeyModifiers.Shift) || eKeyModifiers.HasFlag(KeyModifiers.Alt)) || yellowDown) && !string.IsNullOrEmpty(filePath))
                {
                    SoundPlayer.Instance.Play(filePath);
                    SoundPlayer.Instance._IsPaused = false;
                }
            }

            // w is the grid width minus one, the last pixel index used by every pixel-to-frame
            // conversion here.
            int w = Convert.ToInt32(GetGrdWaveformWidth() - 1);

            // clkUp is clamped to the grid. Example: with w = 800, a release at x 850 becomes 799
            // and one at x -5 becomes 0.
            if (clkUp > w)
                clkUp = w - 1;
            if (clkUp < 0)
                clkUp = 0;

            // These frames use the zoom window as it stands now. The zoom branch recomputes them
            // after restoring the window from zoomList.
            int frameDown = MyWaveForm.Instance.GetFramePositionFromX(clkDown, w, _zoomStart, _zoomEnd);
            int frameUp = MyWaveForm.Instance.GetFramePositionFromX(clkUp, w, _zoomStart, _zoomEnd);

            long posDown = -1;
            long posUp = -1;

            // channelLen is reset so a stale duration is never reused when the length cannot be
            // read below.
            channelLen = 0;

            // With a live main stream (playing, or IsExtracted set), the byte length and the
            // duration in seconds are read straight from it.
            if (SoundPlayer.Instance.Streams[0] != 0 && (SoundPlayer.Instance.IsPlaying() || IsExtracted))
            {
                streamLength = bass.BASS_ChannelGetLength(SoundPlayer.Instance.Streams[0], bass.BASS_POS_BYTE);
                channelLen = bass.BASS_ChannelBytes2Seconds(SoundPlayer.Instance.Streams[0], bass.BASS_ChannelGetLength(SoundPlayer.Instance.Streams[0], 0));
            }
            else if (string.IsNullOrEmpty(filePath))
            {
                // With no file path, a byte length from an earlier stream lets the release
                // continue. Otherwise there is nothing to measure.
                if (streamLength <= 0)
                    return; // Do nothing if no file loaded
            }
            else
            {
                try
                {
                    // The file is opened as a decode-only, prescanned stream solely to measure its
                    // byte length and duration. The unmanaged ANSI copy of the path is freed right
                    // after the create call, whether or not it succeeded.
                    IntPtr pathPtr = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(filePath);
                    int stream = bass.BASS_StreamCreateFile(false, pathPtr, 0, 0, bass.BASS_STREAM_DECODE | bass.BASS_STREAM_PRESCAN);
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(pathPtr);
                    if (stream == 0)
                        return; // Do nothing if file cannot be loaded
                    streamLength = bass.BASS_ChannelGetLength(stream, bass.BASS_POS_BYTE);
                    channelLen = bass.BASS_ChannelBytes2Seconds(stream, bass.BASS_ChannelGetLength(stream, 0));
                    // The measuring stream is freed at once, so only streamLength and channelLen
                    // survive.
                    Un4seen.Bass.Bass.BASS_StreamFree(stream);
                }
                catch
                {
                    return; // Do nothing if file cannot be loaded
                }
            }

            // Marker-release branch: a drag of an in/out, loop, selection, trigger or sync marker
            // ends here. So does a release while the Hand cursor is over a visible selection. The
            // range is committed and the method returns without zooming.
            if (inOutDown || yellowDown || triggerDown || syncDown || loopDown || (grdWaveformCursorType == "Hand" && mrkInYellowVisible))
            {
                // mrkStart/mrkEnd is clicked
                int yellowStart = 0;
                int yellowEnd = 0;
                double dmrkInYellowMouseDownLeftNow = 0;
                double dmrkOutYellowMouseDownLeftNow = 0;

                // The cursor goes back to the crosshair, and the type string is kept in step
                // because the branch condition above compares it.
                grdWaveformCursor = new Cursor(StandardCursorType.Cross);
                grdWaveformCursorType = "Cross";
                if (mrkInYellowVisible)
                {
                    dmrkInYellowMouseDownLeftNow = mrkInYellowMargin.Left;
                    dmrkOutYellowMouseDownLeftNow = mrkOutYellowMargin.Left;

                    // When zoomed, the window is restored from the frame pair at zoomLevel so the
                    // marker pixels convert against the zoomed view, not the drag frames.
                    if (_zoomed)
                    {
                        _zoomStart = zoomList[zoomLevel];
                        _zoomEnd = zoomList[zoomLevel + 1];
                        yellowStart = MyWaveForm.Instance.GetFramePositionFromX((int)dmrkInYellowMouseDownLeftNow, w, _zoomStart, _zoomEnd);
                        // The out marker's boundary is its left margin plus
                        // mrkOutYellowMarginOffset, so the offset is added before converting to a
                        // frame.
                        yellowEnd = MyWaveForm.Instance.GetFramePositionFromX((int)dmrkOutYellowMouseDownLeftNow + (int)mrkOutYellowMarginOffset, w, _zoomStart, _zoomEnd);
                    }
                    else
                    {
                        yellowStart = MyWaveForm.Instance.GetFramePositionFromX((int)dmrkInYellowMouseDownLeftNow, w, -1, -1);
                        yellowEnd = MyWaveForm.Instance.GetFramePositionFromX((int)dmrkOutYellowMouseDownLeftNow + (int)mrkOutYellowMarginOffset, w, -1, -1);
                    }

                    // Start and end frames go to FrameToSec with true and false respectively, then
                    // to byte offsets through the stream length and duration.
                    _zoomStartBytesForYellowMarker = MyWaveForm.Instance.SecToBytes(MyWaveForm.Instance.FrameToSec(yellowStart, true), streamLength, channelLen);
                    _zoomEndBytesForYellowMarker = MyWaveForm.Instance.SecToBytes(MyWaveForm.Instance.FrameToSec(yellowEnd, false), streamLength, channelLen);

                    double oLeft = mrkOutYellowMargin.Left + mrkOutYellowMarginOffset;
                    double iLeft = mrkInYellowMargin.Left;
                    // The centre drag button shrinks to the range width when the range is narrower
                    // than 60; otherwise it is 60. Example: in at 100, out boundary at 140 gives
                    // width 40.
                    if (oLeft - iLeft < 60)
                        CenterDnDWidth = oLeft - iLeft;
                    else
                        CenterDnDWidth = 60;
                    CenterDnDMaxWidth = oLeft - iLeft;
                    // The centre button is centred on the range midpoint. Example: in 100, out 140
                    // gives midpoint 120 and width 40, so margin 100; in 100, out 300 gives
                    // midpoint 200 and width 60, so margin 170.
                    CenterDnDMargin = new Thickness((iLeft + ((oLeft - iLeft) / 2)) - (CenterDnDWidth / 2), 0, 0, 0);
                    // The "over" margin centres a button as wide as the whole range, so with a
                    // positive range width it always starts at the in marker's left edge.
                    CenterDnDMarginOver = new Thickness((iLeft + ((oLeft - iLeft) / 2)) - (CenterDnDMaxWidth / 2), 0, 0, 0);
                    IsVisibleDragButton = true;
                }

                // Update Info Strip in/out boxes as marker is moved
                InfoStripViewModel.Instance.MyWFUpdateMoveLength(yellowStart, yellowEnd);
                long markerPosDown = MyWaveForm.Instance.SecToBytes(MyWaveForm.Instance.FrameToSec(yellowStart, true), streamLength, channelLen);
                long markerPosUp = MyWaveForm.Instance.SecToBytes(MyWaveForm.Instance.FrameToSec(yellowEnd, false), streamLength, channelLen);
                // The committed range is stored in bytes. Playback is moved to its start, and the
                // pause position is set there so a later resume starts at the range.
                _rangeStart = markerPosDown;
                _rangeEnd = markerPosUp;

                SoundPlayer.Instance.SetPosition(markerPosDown);
                // mrkEndTime is set to the range end only while a selection is shown.
                if (mrkInYellowVisible) mrkEndTime = _rangeEnd;
                SoundPlayer.Instance._PausePos = markerPosDown;

                // When not zoomed, the zoom byte window follows the range, so a later unzoomed
                // click is tested against the range bounds.
                if (!_zoomed)
                {
                    _zoomStartBytes = markerPosDown;
                    _zoomEndBytes = markerPosUp;
                }

                // Update text boxes on TAGLIST or EDITOR as marker is moved
                if (MainWindowViewModel.Instance.TabState == TabStateEnum.TaglistOpen)
                    TaglistViewModel.Instance.UpdateTagListWaveformInfo();
                else
                    MainWindowViewModel.Instance.UpdateTagModelWaveformInfo();
                // Returning here keeps a marker release from being treated as a new drag or click.
                return;
            }

            // For a plain drag or click, both ends are converted to byte offsets using the frames
            // computed earlier.
            posDown = MyWaveForm.Instance.SecToBytes(MyWaveForm.Instance.FrameToSec(frameDown, true), streamLength, channelLen);
            posUp = MyWaveForm.Instance.SecToBytes(MyWaveForm.Instance.FrameToSec(frameUp, false), streamLength, channelLen);

            // The raw click positions are remembered before any swap.
            clkUpOld = clkUp;
            clkDownOld = clkDown;
            // _zoomStart/_zoomEnd now hold the dragged frame span, no longer the zoom window; the
            // zoom branch restores the window before recomputing.
            _zoomStart = frameDown;
            _zoomEnd = frameUp;

            // A right-to-left drag is normalised. Example: press at 300 and release at 100 swaps
            // frames, byte offsets and pixels, so clkDown = 100 and clkUp = 300.
            if (_zoomStart > _zoomEnd)
            {
                int z1 = _zoomStart;
                _zoomStart = _zoomEnd;
                _zoomEnd = z1;
                long tmp = posUp;
                posUp = posDown;
                posDown = tmp;
                int t = clkUp;
                clkUp = clkDown;
                clkDown = t;
            }

            // The normalised pixel span is remembered after the swap.
            clkUpRemember = clkUp;
            clkDownRemember = clkDown;

            // Only a span of more than 15 pixels counts as a drag. At 15 or less the release is
            // handled as a click.
            if (Math.Abs(clkDown - clkUp) > 15)
            {
                // Under Shift, disabled zoom, trigger mode or sampler mode, a drag creates a
                // selection range. Otherwise it zooms.
                if (eKeyModifiers.HasFlag(KeyModifiers.Shift) || elvezoOptions.Instance.WaveformOption.IsDisableWaveformZoom || InfoStripViewModel.Instance.IsTriggerMode || InfoStripViewModel.Instance.IsSamplerMode)
                {
                    // Shift-drag created selection range marker
                    _isRegionPresent = true;
                    // While zoomed, the range uses the byte offsets already computed and the zoom
                    // byte window is left alone. Both branches place the selection markers at the
                    // drag pixels and centre the drag button as in the marker-release branch.
                    if (_zoomed)
                    {
                        _rangeStart = posDown;
                        _rangeEnd = posUp;
                        mrkInYellowVisible = true;
                        mrkOutYellowVisible = true;
                        mrkInYellowMargin = new Thickness(clkDown, 0, 0, 0);
                        // The out marker margin is pulled left by its offset, so its boundary,
                        // margin plus offset, lands exactly on clkUp.
                        mrkOutYellowMargin = new Thickness(clkUp - mrkOutYellowMarginOffset, 0, 0, 0);
                        if (clkUp - clkDown < 60)
                            CenterDnDWidth = clkUp - clkDown;
                        else
                            CenterDnDWidth = 60;
                        CenterDnDMaxWidth = clkUp - clkDown;
                        CenterDnDMargin = new Thickness(clkDown + (((clkUp - clkDown) / 2)) - (CenterDnDWidth / 2), 0, 0, 0);
                        CenterDnDMarginOver = new Thickness(clkDown + (((clkUp - clkDown) / 2)) - (CenterDnDMaxWidth / 2), 0, 0, 0);
                        selectionRangeOpacity = .2;
                        SoundPlayer.Instance.SetPosition(posDown);
                        mrkEndTime = _rangeEnd;
                        SoundPlayer.Instance._PausePos = posDown;
                        InfoStripViewModel.Instance.MyWFUpdateStartEndLength(false);
                        bRegionPresent = true;
                        if (MainWindowViewModel.Instance.TabState == TabStateEnum.TaglistOpen)
                            TaglistViewModel.Instance.UpdateTagListWaveformInfo();
                        else
                            MainWindowViewModel.Instance.UpdateTagModelWaveformInfo();
                    }
                    else
                    {
                        SoundPlayer.Instance.SetPosition(posDown);
                        // When not zoomed, the range is recomputed from the swapped drag frames
                        // and copied into the zoom byte windows. A later unzoomed click inside the
                        // range then keeps them.
                        _rangeStart = MyWaveForm.Instance.SecToBytes(MyWaveForm.Instance.FrameToSec(_zoomStart, true), streamLength, channelLen);
                        _rangeEnd = MyWaveForm.Instance.SecToBytes(MyWaveForm.Instance.FrameToSec(_zoomEnd, false), streamLength, channelLen);
                        mrkEndTime = posUp;
                        SoundPlayer.Instance._PausePos = posDown;
                        mrkInYellowMargin = new Thickness(clkDown, 0, 0, 0);
                        mrkOutYellowMargin = new Thickness(clkUp - mrkOutYellowMarginOffset, 0, 0, 0);
                        selectionRangeOpacity = .2;
                        mrkInYellowVisible = true;
                        mrkOutYellowVisible = true;
                        if (clkUp - clkDown < 60)
                            CenterDnDWidth = clkUp - clkDown;
                        else
                            CenterDnDWidth = 60;
                        CenterDnDMaxWidth = clkUp - clkDown;
                        CenterDnDMargin = new Thickness(clkDown + (((clkUp - clkDown) / 2)) - (CenterDnDWidth / 2), 0, 0, 0);
                        CenterDnDMarginOver = new Thickness(clkDown + (((clkUp - clkDown) / 2)) - (CenterDnDMaxWidth / 2), 0, 0, 0);
                        _zoomStartBytes = MyWaveForm.Instance.SecToBytes(MyWaveForm.Instance.FrameToSec(_zoomStart, true), streamLength, channelLen);
                        _zoomEndBytes = MyWaveForm.Instance.SecToBytes(MyWaveForm.Instance.FrameToSec(_zoomEnd, false), streamLength, channelLen);
                        _zoomStartBytesForYellowMarker = _zoomStartBytes;
                        _zoomEndBytesForYellowMarker = _zoomEndBytes;
                        InfoStripViewModel.Instance.MyWFUpdateStartEndLength(false);
                        bRegionPresent = true;
                        // Playback that was auto-started above is paused again unless auto-play is
                        // on.
                        if (!InfoStripViewModel.Instance.IsAutoPlay)
                            SoundPlayer.Instance.Pause();
                        if (MainWindowViewModel.Instance.TabState == TabStateEnum.TaglistOpen)
                            TaglistViewModel.Instance.UpdateTagListWaveformInfo();
                        else
                            MainWindowViewModel.Instance.UpdateTagModelWaveformInfo();
                    }
                }
                else
                {
                    // Zoom branch: the drag span becomes the new zoom window.
                    if (clkUp < 0) clkUp = 0;
                    frameDown = MyWaveForm.Instance.GetFramePositionFromX(clkDown, w, _zoomStart, _zoomEnd);
                    frameUp = MyWaveForm.Instance.GetFramePositionFromX(clkUp, w, _zoomStart, _zoomEnd);
                    selectionHighlightVisible = false;
                    selectionRangeVisible = false;

                    // The window must be restored first, because _zoomStart/_zoomEnd were
                    // overwritten with drag frames. Zooming from an existing zoom uses the pair at
                    // zoomLevel; otherwise the whole file is used and the temp bounds are cleared.
                    if (_zoomed && zoomList.Count > 0)
                    {
                        _zoomStart = zoomList[zoomLevel];
                        _zoomEnd = zoomList[zoomLevel + 1];
                    }
                    else
                    {
                        _zoomStart = -1;
                        _zoomEnd = -1;
                        _zoomStartTemp = -1;
                        _zoomEndTemp = -1;
                    }

                    frameDown = MyWaveForm.Instance.GetFramePositionFromX(clkDown, w, _zoomStart, _zoomEnd);
                    frameUp = MyWaveForm.Instance.GetFramePositionFromX(clkUp, w, _zoomStart, _zoomEnd);

                    // A drag that maps to a single frame would give an empty zoom window, so it is
                    // ignored.
                    if (frameDown == frameUp)
                        return;

                    posDown = MyWaveForm.Instance.SecToBytes(MyWaveForm.Instance.FrameToSec(frameDown, true), streamLength, channelLen);
                    posUp = MyWaveForm.Instance.SecToBytes(MyWaveForm.Instance.FrameToSec(frameUp, false), streamLength, channelLen);
                    _zoomStart = frameDown;
                    _zoomEnd = frameUp;

                    // The zoom byte window is kept in step with the new frame window.
                    _zoomStartBytes = MyWaveForm.Instance.SecToBytes(MyWaveForm.Instance.FrameToSec(_zoomStart, true), streamLength, channelLen);
                    _zoomEndBytes = MyWaveForm.Instance.SecToBytes(MyWaveForm.Instance.FrameToSec(_zoomEnd, false), streamLength, channelLen);

                    InfoStripViewModel.Instance.MyWFUpdateStartEndLength(false);
                    // _zoomed is set before seeking, so later clicks convert against the new
                    // window.
                    _zoomed = true;
                    SoundPlayer.Instance.SetPosition(posDown);
                    if (!InfoStripViewModel.Instance.IsAutoPlay)
                        SoundPlayer.Instance.Pause();

                    // Half the byte length is passed to GetSamplePosition to get the sample bounds
                    // of the zoom window.
                    long streamLenMid = streamLength / 2;

                    _frameStart = MyWaveForm.Instance.GetSamplePosition(_zoomStart, streamLenMid, true);
                    _frameEnd = MyWaveForm.Instance.GetSamplePosition(_zoomEnd, streamLenMid, false);
                    // The temporary waveform is used when the zoomed span is under a quarter of
                    // streamLenMid. Example: streamLength 8,000,000 gives streamLenMid 4,000,000
                    // and a threshold of 1,000,000, so a span of 600,000 uses it.
                    bShowWaveTemp = (_frameEnd - _frameStart) < (streamLenMid / 4f);

                    // While downloading, only render the zoom waveform once the server has responded
                    if (MainWindowViewModel.Instance.isDownloading)
                    {
                        // During a download, 75 percent progress or more allows the temporary
                        // waveform.
                        if (MainWindowViewModel.Instance.DownloadProgress >= 75)
                        {
                            bShowWaveTemp = true;
                        }
                        else
                        {
                            // Below 75 percent, the zoom is first drawn from the regular data.
                            // Unless zooming is disabled, the flag is then set and the guard timer
                            // restarted, and the method returns early.
                            bShowWaveTemp = false;
                            makeWaveformTempUp();
                            // Restart guard timer so it fires once the download has progressed
                            if (!elvezoOptions.Instance.WaveformOption.IsDisableWaveformZoom)
                            {
                                bShowWaveTemp = true;
                                startGuardMakeWaveUpTimer();
                                return;
                            }
                        }
                    }

                    // When zoom waveform setting is off, always use full waveform (no temp zoom)
                    if (elvezoOptions.Instance.WaveformOption.IsDisableWaveformZoom)
                    {
                        // This overrides every earlier choice, so with zooming disabled the
                        // regular sub-waveform is always used.
                        bShowWaveTemp = false;
                    }

                    // This should only be necessary on the very first or second fetch of the waveform data for a file
                    if (!WaveformEngine.Instance.bFinishedCompWaveformTemp && bShowWaveTemp)
                    {
                        Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            WaveformTimelineViewModel.Instance.ClearWaveForm();
                            MainWindowViewModel.Instance.ClearAllMarkers();
                            WaveformInfo = "Reading File...";
                            bShowWaveformInfo = true;
                        });
                        startGuardMakeWaveUpTimer();
                    }
                    else
                    {
                        makeWaveformTempUp();
                        if (MainWindowViewModel.Instance.TabState == TabStateEnum.TaglistOpen)
                            TaglistViewModel.Instance.UpdateTagListWaveformInfo();
                        else
                            MainWindowViewModel.Instance.UpdateTagModelWaveformInfo();
                    }
                }
            }
            else // Mouse touched waveform with no dragging
            {
                // Click branch: mrkEndTime -1 clears any range end, and the Info Strip is told the
                // click has no range.
                mrkEndTime = -1;
                InfoStripViewModel.Instance.MyWFUpdateStartEndLength(true);
                // The click converts against the current zoom window when zoomed, otherwise
                // against the whole file.
                _zoomStart = -1;
                _zoomEnd = -1;
                if (_zoomed && zoomList.Count > 0)
                {
                    _zoomStart = zoomList[zoomLevel];
                    _zoomEnd = zoomList[zoomLevel + 1];
                }
                frameDown = MyWaveForm.Instance.GetFramePositionFromX(clkDown, w, _zoomStart, _zoomEnd);

                posDown = MyWaveForm.Instance.SecToBytes(MyWaveForm.Instance.FrameToSec(frameDown, true), streamLength, channelLen);

                elvezo.Helper.Utils.DeepLogWrite($"WF Click: posDown={posDown}, Streams[0]={SoundPlayer.Instance.Streams[0]}, bIsEdited={MainWindowViewModel.Instance.bIsEdited}");
                // The seek position and the pause position are set together, so a resume after a
                // pause starts at the clicked point.
                SoundPlayer.Instance.SetPosition(posDown);
                SoundPlayer.Instance._PausePos = posDown;
                elvezo.Helper.Utils.DeepLogWrite($"WF Click: Set _PausePos={SoundPlayer.Instance._PausePos}");

                bRegionPresent = false;
                // In the editor, when not zoomed, a click outside the remembered zoom byte window
                // resets it. _zoomStart/_zoomEnd are -1 here.
                if (!_zoomed && MainWindowViewModel.Instance.TabState == TabStateEnum.EditorOpen)
                {
                    // Moved out of zoom range - so reset the zoom - if not zoomed then remember range already reset
                    if (posDown < _zoomStartBytes || posDown > _zoomEndBytes)
                    {
                        _zoomStartBytes = MyWaveForm.Instance.SecToBytes(MyWaveForm.Instance.FrameToSec(_zoomStart, true), streamLength, channelLen);
                        _zoomEndBytes = MyWaveForm.Instance.SecToBytes(MyWaveForm.Instance.FrameToSec(_zoomEnd, false), streamLength, channelLen);
                    }
                }

                selectionBoxVisible = false;
                selectionHighlightVisible = false;
                selectionRangeVisible = false;

                // Holding Ctrl or Cmd keeps playback paused at the click and draws the stopped
                // playhead.
                if (Utils.IsCtrlOrCMDKeyDown())
                {
                    SoundPlayer.Instance.Pause();
                    SoundPlayer.Instance._PausePos = posDown;
                    MainWindowViewModel.Instance.DrawStopPlayHead();
                    mrkPlayHeadVisible = true;
                }

                // Ctrl+Shift does the same and then returns, skipping trigger markers and sync
                // points.
                if (eKeyModifiers.HasFlag(KeyModifiers.Control) && eKeyModifiers.HasFlag(KeyModifiers.Shift))
                {
                    SoundPlayer.Instance.Pause();
                    SoundPlayer.Instance._PausePos = posDown;
                    MainWindowViewModel.Instance.DrawStopPlayHead();
                    mrkPlayHeadVisible = true;
                    return;
                }

                // In trigger or sampler mode, when Version casts to 2 or more, the click places
                // the trigger marker and hides the start, end and playhead markers. The block
                // further down also matches these modes, so it runs after this one.
                if (InfoStripViewModel.Instance.IsTriggerMode || InfoStripViewModel.Instance.IsSamplerMode)
                {
                    // Trigger/Sampler Mode: Single-click places persistent MIDI trigger marker
                    if ((int)MainWindowViewModel.Instance.Version >= 2)
                    {
                        // Show individual MIDI trigger marker at clicked position (replaces region start/end markers in UI)
                        mrkTriggerVisible = true;
                        mrkTriggerMargin = new Thickness(clkDown - 11.75, 0, 0, 0);
                        SoundPlayer.Instance._PausePos = posDown;
                        IsmrkStartVisible = false;
                        IsmrkEndVisible = false;
                        mrkPlayHeadVisible = false;
                        // Update immediately so stuck indicators are cleared before repositioning
                        SamplerService.Instance.UpdateRegionBoundaries();
                        // Shift+Click triggers playback from the new marker position
                        if (eKeyModifiers.HasFlag(KeyModifiers.Shift))
                        {
                            SamplerService.Instance.StopAllNotes();
                            SamplerService.Instance.TriggerFromKeyboard();
                            elvezo.Helper.Utils.DeepLogWrite($"WaveformViewModel: Stopped notes and Shift+Click triggered playback from TRIG marker at pos {posDown}");
                        }
                        else
                        {
                            SamplerService.Instance.StopAllNotes();
                            elvezo.Helper.Utils.DeepLogWrite($"WaveformViewModel: Stopped notes and Single-click placed TRIG marker at pos {posDown} (Trigger/Sampler Mode)");
                        }
                    }
                }

                // Sync points need exactly the Meta modifier with no other key, the Server version
                // and a selected sound.
                if (eKeyModifiers == KeyModifiers.Meta && MainWindowViewModel.Instance.Version == VersionControl.Server && snd != null)
                {
                    // Check detection enforcement using new policy
                    if (!UserSessionManager.Instance.CanPerformOperation(OperationType.MultiTrackDetection))
                    {
                        string deniedMessage = UserSessionManager.Instance.GetPermissionDeniedMessage(OperationType.MultiTrackDetection);
                        Utils.ShowInfoMessage(LogEventType.Information, "Permission Denied:", deniedMessage, 0, false, true);
                        return;
                    }
                    if (IsHideMarkers)
                    {
                        Utils.SetMark("Not Allowed When Hide Markers is ON", true, false);
                        return;
                    }
                    // Sync points are refused for paths starting with "http" and for local cloud
                    // sounds.
                    if (snd.sFullPath.StartsWith("http") || MainWindowViewModel.Instance.isLocalCloud)
                    {
                        Utils.SetMark("Not Allowed for HTTP Files:", true, false);
                        return;
                    }
                    else
                    {
                        // Mode Control
                        if (!_zoomed)
                        {
                            // When not zoomed, the click's fraction of the width scales
                            // TotalSampleCount * 2. Example: clkDown 250, width-1 1000 and
                            // 1,000,000 samples give syncPos 500,000; with 2 channels the frame is
                            // 500,000 / 4 = 125,000.
                            long syncPos = (long)((clkDown / (GetGrdWaveformWidth() - 1)) * MyWaveForm.Instance.TotalSampleCount * 2);
                            long frame = 0;
                            if (snd.channels > 0)
                                frame = syncPos / (snd.channels.Value * 2);
                            // A zero channel count leaves the frame at 0; a negative frame is
                            // clamped to 0.
                            if (frame < 0)
                                frame = 0;
                            MarkersViewModel.Instance.AddSyncPoint(clkDown);
                            UpdateSyncPoint(frame, null, true);
                            SoundPlayer.Instance.SetPosition(syncPos);
                            SoundPlayer.Instance._PausePos = syncPos;
                            mrkPlayHeadVisible = false;
                            IsmrkStartVisible = false;
                            IsmrkEndVisible = false;
                        }
                        else
                        {
                            // Mode Zoom
                            long zoomPos = (long)((clkDown / (GetGrdWaveformWidth() - 1)) * (_zoomEndBytes - _zoomStartBytes)) + _zoomStartBytes;
                            clkDown = (int)(((double)zoomPos / (MyWaveForm.Instance.TotalSampleCount * 2)) * (GetGrdWaveformWidth() - 1));
                            SoundPlayer.Instance.SetPosition(zoomPos);
                            SoundPlayer.Instance._PausePos = zoomPos;
                            mrkPlayHeadVisible = false;
                        }
                    }
                }

                // Trigger mode and sampler mode don't require Server version
                if (eKeyModifiers.HasFlag(KeyModifiers.Shift) || InfoStripViewModel.Instance.IsTriggerMode || InfoStripViewModel.Instance.IsSamplerMode)
                {
                    if ((int)MainWindowViewModel.Instance.Version >= 2) // Required for Trig to work
                    {
                        mrkTriggerVisible = true;
                        mrkTriggerMargin = new Thickness(clkDown - 11.75, 0, 0, 0);
                        SoundPlayer.Instance._PausePos = posDown;
                        IsmrkStartVisible = false;
                        IsmrkEndVisible = false;
                        
                        // Check sampler state BEFORE anything can disable it
                        bool wasAlreadyEnabled = SamplerService.Instance.IsEnabled;
                        
                        // Hide playhead in Trigger Mode (trigger markers replace playhead)
                        if (InfoStripViewModel.Instance.IsTriggerMode || InfoStripViewModel.Instance.IsSamplerMode)
                        {
                            // In trigger or sampler mode the trigger marker replaces the playhead,
                            // and playing notes are stopped before it moves.
                            mrkPlayHeadVisible = false;
                            // Stop any currently playing notes before updating trigger marker
                            SamplerService.Instance.StopAllNotes();
                            elvezo.Helper.Utils.DeepLogWrite($"WaveformViewModel: Stopped all notes before re-triggering (wasAlreadyEnabled={wasAlreadyEnabled})");
                        }
                        else
                        {
                            // Otherwise keep playhead visible for reference
                            mrkPlayHeadVisible = true;
                            // Outside those modes a Shift+click keeps the playhead visible at the
                            // click.
                            mrkPlayHeadMargin = new Thickness(clkDown, 0, 0, 0);
                        }
                        
                        // Shift+click enters Trigger Mode
                        bool shouldTriggerAfterSelect = false;
                        // A Shift+click with the sampler disabled, outside sampler mode, records a
                        // shift-click entry and switches on trigger mode.
                        if (!SamplerService.Instance.IsEnabled && eKeyModifiers.HasFlag(KeyModifiers.Shift) && !InfoStripViewModel.Instance.IsSamplerMode)
                        {
                            // Mark this as a Shift-click entry
                            SamplerService.Instance.SetShiftClickEntry(true);
                            InfoStripViewModel.Instance.IsTriggerMode = true;
                            shouldTriggerAfterSelect = true;
                        }

                        // Sync waveform marker lengths to timeline controller
                        if (SamplerService.Instance.IsEnabled || InfoStripViewModel.Instance.IsSamplerMode)
                        {
                            SamplerService.Instance.UpdateRegionBoundaries();
                        }

                        // If sampler was already enabled, or if Shift+click just entered Trigger Mode, trigger the region playback
                        if (SamplerService.Instance.IsEnabled)
                        {
                            if (wasAlreadyEnabled)
                            {
                                SamplerService.Instance.TriggerFromKeyboard();
                                elvezo.Helper.Utils.DeepLogWrite($"WaveformViewModel: Re-triggered in Trigger Mode at new pos {posDown} (Shift={eKeyModifiers.HasFlag(KeyModifiers.Shift)})");
                            }
                            else if (shouldTriggerAfterSelect && eKeyModifiers.HasFlag(KeyModifiers.Shift))
                            {
                                SamplerService.Instance.TriggerFromKeyboard();
                                elvezo.Helper.Utils.DeepLogWrite($"WaveformViewModel: First Shift+Click entered Trigger Mode and triggered playback at pos {posDown}");
                            }
                        }
                    }
                    else
                    {
                        // Without the required version, a status mark explains that trigger mode
                        // is unavailable.
                        Utils.SetMark("MIDI Trigger Mode requires Standard Edition or higher", true, false);
                    }
                }

                // Every click path that gets here refreshes the tag list or editor waveform info,
                // depending on the open tab.
                if (MainWindowViewModel.Instance.TabState == TabStateEnum.TaglistOpen)
                    TaglistViewModel.Instance.UpdateTagListWaveformInfo();
                else
                    MainWindowViewModel.Instance.UpdateTagModelWaveformInfo();
            }
        }

        /// <summary>
        /// Handle mouse left button up event on waveform grid.
        /// Triggers playback from clicked point (calls DoMouseLeftButtonUp).
        /// </summary>
        public void OnGrdWaveform_MouseLeftButtonUp(Avalonia.Input.PointerReleasedEventArgs e)
        {
            // Releases from the right button or with Control held are ignored before any state
            // changes, except hiding the region length label.
            Avalonia.Input.PointerPoint position = e.GetCurrentPoint(e.Source as Avalonia.Visual);

            RegionLengthLabelVisible = false;

            if (position.Properties.IsRightButtonPressed)
                return;

            if (e.KeyModifiers.HasFlag(Avalonia.Input.KeyModifiers.Control))
                return;

            // The release x is stored in clkUp, which DoMouseLeftButtonUp clamps and compares with
            // clkDown.
            clkUp = Convert.ToInt32(GetMousePosition(e).X);

            // The marker flags and selection visibility are captured before DoMouseLeftButtonUp
            // clears or changes them.
            bool useOnlyMarker = mrkInYellowMouseDown || mrkOutYellowMouseDown || mrkInOutBetweenDown;
            bool originalrkInYellowVisible = mrkInYellowVisible;
            DoMouseLeftButtonUp(e.KeyModifiers);

            // Clear last special key — marker drag is done
            Utils.LastSpecialKeyDown = Key.None;

            // Save waveform marker state for sampler mode (region markers or trigger marker)
            if (InfoStripViewModel.Instance?.IsSamplerMode == true)
            {
                // In sampler mode, the slot's waveform state is saved only when a selection marker
                // was dragged or a selection newly appeared.
                bool yellowMarkersChanged = useOnlyMarker || (mrkInYellowVisible && !originalrkInYellowVisible);
                if (yellowMarkersChanged)
                {
                    NodeTreeViewModel.Instance?.SaveCurrentSlotWaveformState();
                }
            }
        }

        /// <summary>
        /// Draws the current zoom window. It uses the temporary sub-waveform when bShowWaveTemp is
        /// set and the regular one otherwise, then records the zoom and hides the start/end
        /// markers. It reads _frameStart, _frameEnd, _zoomStart and _zoomEnd, so these must be set
        /// first.
        /// </summary>
        private void makeWaveformTempUp()
        {
            // The frame bounds are doubled into byte offsets on the main stream and converted to
            // seconds for the engine's time range.
            double x1 = Un4seen.Bass.Bass.BASS_ChannelBytes2Seconds(SoundPlayer.Instance.Streams[0], _frameStart * 2);
            double x2 = Un4seen.Bass.Bass.BASS_ChannelBytes2Seconds(SoundPlayer.Instance.Streams[0], _frameEnd * 2);
            if (!bShowWaveTemp)
                WaveformEngine.Instance.SetWaveformData(MyWaveForm.Instance.GetSubWaveArray(_zoomStart, _zoomEnd), _frameStart, _frameEnd, x1, x2, false);
            else
                WaveformEngine.Instance.SetWaveformData(MyWaveForm.Instance.GetSubWaveArrayTemp(_zoomStart, _zoomEnd), _frameStart, _frameEnd, x1, x2, false);

            // The zoom is recorded only after the waveform data has been handed to the engine.
            AddToZoomList();

            IsmrkStartVisible = false;
            IsmrkEndVisible = false;
        }
    }
}
