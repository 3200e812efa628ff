/*
 * Handles the release of the left mouse button over the waveform grid and turns the gesture into
 * one of several outcomes: moving an existing yellow region, creating a region, zooming into the
 * dragged span, or seeking and placing trigger or sync markers. OnGrdWaveform_MouseLeftButtonUp
 * records the release x in clkUp and calls DoMouseLeftButtonUp, which reads clkDown and the marker
 * mouse-down flags set before the release and first measures the stream length through BASS. Zoom
 * history lives in zoomList as start/end pairs indexed by zoomLevel; makeWaveformTempUp pushes a
 * pair through AddToZoomList, and UnZoomWaveformFull clears it and returns to the full waveform.
 */
using Avalonia;
using Avalonia.Input;
using Avalonia.Threading;
using elvezo.Database.Wrappers;
using elvezo.Factories;
using elvezo.Helper;
using elvezo.Model.Enum;
using elvezo.Models;
using elvezo.Services;
using elvezo.ViewModels.Documents;
using elvezo.WPFSoundVisualizationLib;
using Dock.Model.Mvvm.Controls;
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Un4seen.Bass;

namespace elvezo.ViewModels.Tools
{
    public partial class WaveformViewModel : Tool
    {
        /// <summary>
        /// Picks its branch from the marker flags captured at mouse down, the Shift/Alt/Ctrl
        /// modifiers, trigger or sampler mode and the _zoomed state, converting pixel positions to
        /// frames and frames to byte positions. Most branches end by refreshing the tag list on the
        /// Tag tab, or the tag model otherwise.
        /// </summary>
        public void DoMouseLeftButtonUp(KeyModifiers eKeyModifiers)
        {
            // A release that ends a loop-marker Alt drag only clears the two press flags and
            // changes nothing else.
            if (mrkLoopInOutAltDown)
            {
                mrkLoopInOutAltDown = false;
                mouseDown = false;
                return;
            }

            IsVisibleDragButton = true;

            mouseDown = false;
            // The flags are copied into locals before the fields are cleared below, so later code
            // still knows what was pressed. The local mrkInYellowMouseDown shadows the field and
            // combines three flags, so unqualified uses further down read this snapshot.
            var mrkInOutMouseDown= mrkInMouseDown || mrkOutMouseDown;
            var mrkLoopInOutMouseDown= mrkLoopInMouseDown || mrkLoopOutMouseDown;
            var mrkInYellowMouseDown= this.mrkInYellowMouseDown || mrkOutYellowMouseDown || mrkInOutBetweenDown;
            var mrkTriggerMouseDown= this.mrkTriggerMouseDown;
            var mrkSyncMouseDown= this.mrkSyncMouseDown;

            this.mrkInMouseDown = false;
            this.mrkOutMouseDown = false;
            this.mrkLoopInMouseDown = false;
            this.mrkLoopOutMouseDown = false;
            this.mrkInYellowMouseDown = false;
            this.mrkOutYellowMouseDown = false;
            this.mrkTriggerMouseDown = false;
            this.mrkSyncMouseDown = false;
            this.mrkInOutBetweenDown = false;

            if (!mrkInYellowVisible)
            {
                selectionBoxVisible = false;
            }

            // Shift, disabled zoom, trigger mode and sampler mode all turn a drag into a region
            // instead of a zoom. While unzoomed, the bounds are set to -1, the same values
            // UnZoomWaveformFull uses for the full view.
            if (eKeyModifiers.HasFlag(KeyModifiers.Shift) || elvezoOptions.Instance.WaveformOption.IsDisableWaveformZoom || InfoStripViewModel.Instance.IsTriggerMode || InfoStripViewModel.Instance.IsSamplerMode)
            {
                if (!_zoomed)
                {
                    _zoomStart = -1;
                    _zoomEnd = -1;
                }
            }

            if (MyWaveForm.Instance != null)
            {
                SoundPlayer.Instance.Pause();

                // For a region entry (non-empty sFileWithoutRegionName) a new sound, pointed at the
                // file saved without its region below, stands in for the selected one.
                var sound = MainWindowViewModel.Instance.sFileWithoutRegionName.Length == 0 ? MainWindowViewModel.Instance.GetFileInfo() : new SoundViewModel();

                if (MainWindowViewModel.Instance.sFileWithoutRegionName.Length > 0)
                {
                    if (sound == null)
                    {
                        return;
                    }
                    sound.sFolder = Path.GetDirectoryName(MainWindowViewModel.Instance.sFileWithoutRegionName);
                    sound.filename = Path.GetFileName(MainWindowViewModel.Instance.sFileWithoutRegionName);
                }

                bool isSamplerMode = InfoStripViewModel.Instance?.IsSamplerMode ?? false;
                if (sound == null && !isSamplerMode)
                {
                    return;
                }

                // In sampler mode with no sound, the file comes from the selected sampler slot;
                // slot index 0 is used when no InfoStripViewModel instance exists.
                string? fileToPlay = null;
                if (isSamplerMode && sound == null)
                {
                    var slotIndex = InfoStripViewModel.Instance?.SelectedSamplerSlot ?? 0;
                    var slot = SamplerService.Instance?.GetSlot(slotIndex);
                    fileToPlay = slot?.FilePath;
                }
                else if (sound != null)
                {
                    fileToPlay = sound.sFullPath;
                }

                var bAlreadyPlaying = Bass.BASS_ChannelIsActive(SoundPlayer.Instance.Streams[0]) == BASSActive.BASS_ACTIVE_PLAYING;
                // Playback only starts when the stream is not playing, the app is not in sampler
                // mode, neither Shift nor Alt is held, no yellow marker or the area between them
                // was dragged, and a path exists.
                if (!bAlreadyPlaying && !isSamplerMode)
                {
                    if (!((eKeyModifiers.HasFlag(KeyModifiers.Shift) || eKeyModifiers.HasFlag(KeyModifiers.Alt)) || mrkInYellowMouseDown) && !string.IsNullOrEmpty(fileToPlay))
                    {
                        SoundPlayer.Instance.Play(fileToPlay);
                        SoundPlayer.Instance._IsPaused = false;
                    }
                }


                // Right-edge clamp: a grid width of 801 gives 800 here, so a clkUp of 900 becomes
                // 799; a negative clkUp becomes 0.
                var iGrdWaveformActualWidth = Convert.ToInt32(GetGrdWaveformWidth.Invoke() - 1);
                if (clkUp > iGrdWaveformActualWidth)
                {
                    clkUp = iGrdWaveformActualWidth - 1;
                }

                if (clkUp < 0)
                {
                    clkUp = 0;
                }

                // Both ends are mapped with the current zoom bounds, which may still be -1 from
                // the reset above.
                var frameStart = MyWaveForm.Instance.GetFramePositionFromX(clkDown, iGrdWaveformActualWidth, _zoomStart, _zoomEnd);
                var frameEnd = MyWaveForm.Instance.GetFramePositionFromX(clkUp, iGrdWaveformActualWidth, _zoomStart, _zoomEnd);
                var nStart = -1L;
                var nEnd = -1L;

                // streamLength and channelLen feed every SecToBytes call below. The open stream
                // supplies them when it is playing or IsExtracted is set; otherwise the file is
                // opened only to measure it.
                channelLen = 0;

                if (SoundPlayer.Instance.Streams[0] != 0 && (SoundPlayer.Instance.IsPlaying() || IsExtracted))
                {
                    streamLength = bass.BASS_ChannelGetLength(SoundPlayer.Instance.Streams[0], bass.BASS_POS_BYTE);
                    channelLen = bass.BASS_ChannelBytes2Seconds(SoundPlayer.Instance.Streams[0], bass.BASS_ChannelGetLength(SoundPlayer.Instance.Streams[0]));
                }
                else
                {
                    if (!string.IsNullOrEmpty(fileToPlay))
                    {
                        // The path is marshalled to an unmanaged ANSI string for the native call.
                        // The finally block frees it on every exit, including the early return
                        // when the stream handle is 0.
                        var pFileToPlay = Marshal.StringToHGlobalAnsi(fileToPlay);
                        try
                        {
                            // BASS_STREAM_DECODE creates a stream that is not played, and
                            // BASS_STREAM_PRESCAN scans the whole file so the reported length is
                            // exact. The stream is freed right after the two length reads.
                            var stream = bass.BASS_StreamCreateFile(false, pFileToPlay, 0, 0, bass.BASS_STREAM_DECODE | bass.BASS_STREAM_PRESCAN);
                            if (stream == 0)
                            {
                                return;
                            }
                            streamLength = bass.BASS_ChannelGetLength(stream, bass.BASS_POS_BYTE);
                            channelLen = bass.BASS_ChannelBytes2Seconds(stream, bass.BASS_ChannelGetLength(stream));
                            Bass.BASS_StreamFree(stream);
                        }
                        catch
                        {
                            return;
                        }
                        finally
                        {
                            Marshal.FreeHGlobal(pFileToPlay);
                        }
                    }
                    else if (streamLength <= 0)
                    {
                        return;
                    }
                }

                // A drag of any marker, or a release with the hand cursor while the yellow region
                // shows, keeps the region and repositions playback from the yellow marker margins
                // instead of from clkDown/clkUp. When the region is hidden, both frames stay 0.
                var hasPlayHead = mrkInOutMouseDown || mrkInYellowMouseDown || mrkTriggerMouseDown || mrkSyncMouseDown || mrkLoopInOutMouseDown;
                var hasHandCursorAndYellowMarker = this.grdWaveformCursorType == "Hand" && mrkInYellowVisible;

                if (hasPlayHead || hasHandCursorAndYellowMarker)
                {
                    var nStartForYellowMarkerDrag = 0;
                    var nEndForYellowMarkerDrag = 0;
                    double mrkInYellowMarginDouble = 0;
                    double mrkOutYellowMarginDouble = 0;

                    grdWaveformCursor = new Cursor(StandardCursorType.Cross);
                    grdWaveformCursorType = "Cross";

                    if (mrkInYellowVisible)
                    {
                        mrkInYellowMarginDouble = mrkInYellowMargin.Left;
                        mrkOutYellowMarginDouble = mrkOutYellowMargin.Left;

                        if (_zoomed)
                        {
                            // While zoomed, the current view bounds are read back from the pair
                            // AddToZoomList stored at zoomLevel and zoomLevel + 1.
                            _zoomStart = zoomList[zoomLevel];
                            _zoomEnd = zoomList[zoomLevel + 1];

                            nStartForYellowMarkerDrag = MyWaveForm.Instance.GetFramePositionFromX((int)(mrkInYellowMarginDouble), iGrdWaveformActualWidth, _zoomStart, _zoomEnd);
                            // The out marker is drawn at its pixel minus mrkOutYellowMarginOffset
                            // (see the region branches below), so adding the offset back recovers
                            // the pixel. With clkUp 500 and an offset of 10, the margin is 490 and
                            // this reads 500.
                            nEndForYellowMarkerDrag = MyWaveForm.Instance.GetFramePositionFromX((int)(mrkOutYellowMarginDouble) + (int)mrkOutYellowMarginOffset, iGrdWaveformActualWidth, _zoomStart, _zoomEnd);
                        }
                        else
                        {
                            nStartForYellowMarkerDrag = MyWaveForm.Instance.GetFramePositionFromX((int)mrkInYellowMarginDouble, iGrdWaveformActualWidth);
                            nEndForYellowMarkerDrag = MyWaveForm.Instance.GetFramePositionFromX((int)mrkOutYellowMarginDouble + (int)mrkOutYellowMarginOffset, iGrdWaveformActualWidth);
                        }

                        _zoomStartBytesForYellowMarker = MyWaveForm.Instance.SecToBytes(MyWaveForm.Instance.FrameToSec(nStartForYellowMarkerDrag, true), streamLength, channelLen);
                        _zoomEndBytesForYellowMarker = MyWaveForm.Instance.SecToBytes(MyWaveForm.Instance.FrameToSec(nEndForYellowMarkerDrag, false), streamLength, channelLen);

                        var mrkOutYellowMarginLeftRaw = mrkOutYellowMargin.Left + mrkOutYellowMarginOffset;
                        var mrkInYellowMarginLeftRaw = mrkInYellowMargin.Left;

                        // The centre drag handle is at most 60 wide, while the "over" area spans
                        // the whole region. For markers at 100 and 300, the width is 60 and the
                        // max is 200, so CenterDnDMargin starts at 100 + 100 - 30 = 170 and
                        // CenterDnDMarginOver starts at 100.
                        if (mrkOutYellowMarginLeftRaw - mrkInYellowMarginLeftRaw < 60)
                        {
                            CenterDnDWidth = mrkOutYellowMarginLeftRaw - mrkInYellowMarginLeftRaw;
                        }
                        else
                        {
                            CenterDnDWidth = 60;
                        }

                        CenterDnDMaxWidth = mrkOutYellowMarginLeftRaw - mrkInYellowMarginLeftRaw;

                        CenterDnDMargin = new Thickness(mrkInYellowMarginLeftRaw + (mrkOutYellowMarginLeftRaw - mrkInYellowMarginLeftRaw) / 2 - (CenterDnDWidth / 2), 0, 0, 2);
                        CenterDnDMarginOver = new Thickness(mrkInYellowMarginLeftRaw + (mrkOutYellowMarginLeftRaw - mrkInYellowMarginLeftRaw) / 2 - (CenterDnDMaxWidth / 2), 0, 0, 2);

                        IsVisibleDragButton = true;
                    }

                    InfoStripViewModel.Instance.MyWFUpdateMoveLength(nStartForYellowMarkerDrag, nEndForYellowMarkerDrag);

                    // These are computed exactly as the two _zoomStartBytesForYellowMarker values
                    // above and become the region range, the seek position and the pause position.
                    nStart = MyWaveForm.Instance.SecToBytes(MyWaveForm.Instance.FrameToSec(nStartForYellowMarkerDrag, true), streamLength, channelLen);
                    nEnd = MyWaveForm.Instance.SecToBytes(MyWaveForm.Instance.FrameToSec(nEndForYellowMarkerDrag, false), streamLength, channelLen);

                    _rangeStart = nStart;
                    _rangeEnd = nEnd;

                    SoundPlayer.Instance.SetPosition(nStart);

                    if (mrkInYellowVisible)
                    {
                        mrkEndTime = _rangeEnd;
                    }

                    SoundPlayer.Instance._PausePos = nStart;

                    // While unzoomed, the byte window tracks the moved region.
                    if (!_zoomed)
                    {
                        _zoomStartBytes = nStart;
                        _zoomEndBytes = nEnd;
                    }

                    // Selects which view gets the new waveform info: the tag list on the Tag tab,
                    // the tag model otherwise.
                    if (MainWindowViewModel.Instance.TabState == TabStateEnum.Tag)
                    {
                        TaglistViewModel.Instance.UpdateTagListWaveformInfo();
                    }
                    else
                    {
                        MainWindowViewModel.Instance.UpdateTagModelWaveformInfo();
                    }
                    return;
                }

                // FrameToSec gets true for a start frame and false for an end frame; every
                // start/end conversion in this file follows that pairing.
                nStart = MyWaveForm.Instance.SecToBytes(MyWaveForm.Instance.FrameToSec(frameStart, true), streamLength, channelLen);
                nEnd = MyWaveForm.Instance.SecToBytes(MyWaveForm.Instance.FrameToSec(frameEnd, false), streamLength, channelLen);

                clkUpOld = clkUp;
                clkDownOld = clkDown;

                _zoomStart = frameStart;
                _zoomEnd = frameEnd;

                // A right-to-left drag gives a start after the end, so the frames, byte positions
                // and click pixels are swapped together. For example, clkDown 400 and clkUp 100
                // become clkDown 100 and clkUp 400, keeping clkDown the left edge that the margin
                // arithmetic below expects.
                if (_zoomStart > _zoomEnd)
                {
                    var sz = _zoomStart;
                    _zoomStart = _zoomEnd;
                    _zoomEnd = sz;

                    var sn = nEnd;
                    nEnd = nStart;
                    nStart = sn;

                    var yy = clkUp;
                    clkUp = clkDown;
                    clkDown = yy;
                }

                clkUpRemember = clkUp;
                clkDownRemember = clkDown;

                //Selected more than 15 px
                //
                if (Math.Abs(clkDown - clkUp) > 15)
                {
                    // Same condition as the zoom reset at the top: in these modes a drag wider
                    // than 15 px creates a yellow region instead of zooming.
                    if (eKeyModifiers.HasFlag(KeyModifiers.Shift) || elvezoOptions.Instance.WaveformOption.IsDisableWaveformZoom || InfoStripViewModel.Instance.IsTriggerMode || InfoStripViewModel.Instance.IsSamplerMode)
                    {
                        _isRegionPresent = true;

                        // Inside a zoomed view, the region bytes come straight from the two drag
                        // ends, and the markers are placed at the pixels clicked in that view.
                        if (_zoomed)
                        {
                            _rangeStart = nStart;
                            _rangeEnd = nEnd;

                            mrkInYellowVisible = true;
                            mrkOutYellowVisible = true;

                            mrkInYellowMargin = new Thickness(clkDown, 0, 0, 0);
                            mrkOutYellowMargin = new Thickness(clkUp - mrkOutYellowMarginOffset, 0, 0, 0);

                            // Same centre-handle sizing as the marker-drag branch, here using the
                            // click pixels. A 40 px drag gives a width and max of 40, both
                            // starting at clkDown.
                            if (clkUp - clkDown < 60)
                            {
                                CenterDnDWidth = clkUp - clkDown;
                            }
                            else
                            {
                                CenterDnDWidth = 60;
                            }

                            CenterDnDMaxWidth = clkUp - clkDown;

                            CenterDnDMargin = new Thickness((clkDown + ((clkUp - clkDown) / 2)) - (CenterDnDWidth / 2), 0, 0, 2);
                            CenterDnDMarginOver = new Thickness((clkDown + ((clkUp - clkDown) / 2)) - (CenterDnDMaxWidth / 2), 0, 0, 2);

                            selectionRangeOpacity = 0.2;

                            SoundPlayer.Instance.SetPosition(nStart);
                            mrkEndTime = _rangeEnd;
                            SoundPlayer.Instance._PausePos = nStart;

                            InfoStripViewModel.Instance.MyWFUpdateStartEndLength();

                            bRegionPresent = true;

                            if (MainWindowViewModel.Instance.TabState == TabStateEnum.Tag)
                            {
                                TaglistViewModel.Instance.UpdateTagListWaveformInfo();
                            }
                            else
                            {
                                MainWindowViewModel.Instance.UpdateTagModelWaveformInfo();
                            }
                        }
                        else
                        {
                            SoundPlayer.Instance.SetPosition(nStart);

                            // Unzoomed, the range is recomputed from the swapped frame bounds.
                            // _zoomStartBytes/_zoomEndBytes and the yellow-marker byte copies all
                            // get the same window, so a later marker drag starts from it.
                            _rangeStart = MyWaveForm.Instance.SecToBytes(MyWaveForm.Instance.FrameToSec(_zoomStart, true), streamLength, channelLen);
                            _rangeEnd = MyWaveForm.Instance.SecToBytes(MyWaveForm.Instance.FrameToSec(_zoomEnd, false), streamLength, channelLen);
                            mrkEndTime = nEnd;
                            SoundPlayer.Instance._PausePos = nStart;

                            mrkInYellowMargin = new Thickness(clkDown, 0, 0, 0);
                            mrkOutYellowMargin = new Thickness(clkUp - mrkOutYellowMarginOffset, 0, 0, 0);
                            selectionRangeOpacity = 0.2;

                            mrkInYellowVisible = true;
                            mrkOutYellowVisible = true;

                            if (clkUp - clkDown < 60)
                            {
                                CenterDnDWidth = clkUp - clkDown;
                            }
                            else
                            {
                                CenterDnDWidth = 60;
                            }

                            CenterDnDMaxWidth = clkUp - clkDown;

                            CenterDnDMargin = new Thickness((clkDown + ((clkUp - clkDown) / 2)) - (CenterDnDWidth / 2), 0, 0, 2);
                            CenterDnDMarginOver = new Thickness((clkDown + ((clkUp - clkDown) / 2)) - (CenterDnDMaxWidth / 2), 0, 0, 2);

                            _zoomStartBytes = MyWaveForm.Instance.SecToBytes(MyWaveForm.Instance.FrameToSec(_zoomStart, true), streamLength, channelLen);
                            _zoomEndBytes = MyWaveForm.Instance.SecToBytes(MyWaveForm.Instance.FrameToSec(_zoomEnd, false), streamLength, channelLen);

                            _zoomStartBytesForYellowMarker = _zoomStartBytes;
                            _zoomEndBytesForYellowMarker = _zoomEndBytes;

                            InfoStripViewModel.Instance.MyWFUpdateStartEndLength();

                            bRegionPresent = true;
                            // The region keeps playing only when auto-play is on.
                            if (!(InfoStripViewModel.Instance.IsAutoPlay))
                            {
                                SoundPlayer.Instance.Pause();
                            }

                            if (MainWindowViewModel.Instance.TabState == TabStateEnum.Tag)
                            {
                                TaglistViewModel.Instance.UpdateTagListWaveformInfo();
                            }
                            else
                            {
                                MainWindowViewModel.Instance.UpdateTagModelWaveformInfo();
                            }
                        }
                    }
                    else
                    {
                        // Zoom branch: the drag is remapped against the view actually shown, from
                        // zoomList when zoomed or the full view (-1) otherwise, and the temporary
                        // bounds are reset as well.
                        if (clkUp < 0)
                        {
                            clkUp = 0;
                        }

                        frameStart = MyWaveForm.Instance.GetFramePositionFromX(clkDown, iGrdWaveformActualWidth, _zoomStart, _zoomEnd);
                        frameEnd = MyWaveForm.Instance.GetFramePositionFromX(clkUp, iGrdWaveformActualWidth, _zoomStart, _zoomEnd);
                        selectionHighlightVisible = false;
                        selectionRangeVisible = false;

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

                        frameStart = MyWaveForm.Instance.GetFramePositionFromX(clkDown, iGrdWaveformActualWidth, _zoomStart, _zoomEnd);
                        frameEnd = MyWaveForm.Instance.GetFramePositionFromX(clkUp, iGrdWaveformActualWidth, _zoomStart, _zoomEnd);

                        // A drag whose two ends land on the same frame cannot be zoomed into and
                        // is ignored.
                        if (frameStart == frameEnd)
                        {
                            return;
                        }

                        nStart = MyWaveForm.Instance.SecToBytes(MyWaveForm.Instance.FrameToSec(frameStart, true), streamLength, channelLen);
                        nEnd = MyWaveForm.Instance.SecToBytes(MyWaveForm.Instance.FrameToSec(frameEnd, false), streamLength, channelLen);

                        // The new view bounds are the dragged frames; _zoomed is set before the
                        // waveform is rebuilt below.
                        _zoomStart = frameStart;
                        _zoomEnd = frameEnd;

                        _zoomStartBytes = MyWaveForm.Instance.SecToBytes(MyWaveForm.Instance.FrameToSec(_zoomStart, true), streamLength, channelLen);
                        _zoomEndBytes = MyWaveForm.Instance.SecToBytes(MyWaveForm.Instance.FrameToSec(_zoomEnd, false), streamLength, channelLen);

                        InfoStripViewModel.Instance.MyWFUpdateStartEndLength();
                        _zoomed = true;

                        SoundPlayer.Instance.SetPosition(nStart);
                        if (!(InfoStripViewModel.Instance.IsAutoPlay))
                        {
                            SoundPlayer.Instance.Pause();
                        }

                        // streamLength is halved before GetSamplePosition, and makeWaveformTempUp
                        // doubles _frameStart/_frameEnd again before converting them to seconds,
                        // so the two scalings cancel.
                        var streamLengthHalf = streamLength / 2;
                        _frameStart = MyWaveForm.Instance.GetSamplePosition(_zoomStart,streamLengthHalf, true);
                        _frameEnd = MyWaveForm.Instance.GetSamplePosition(_zoomEnd,streamLengthHalf, false);

                        // The temporary waveform is chosen for spans shorter than a quarter of the
                        // half length. For a streamLength of 8,000,000 the limit is 1,000,000, so
                        // a span of 600,000 selects it.
                        bShowWaveTemp = _frameEnd - _frameStart < (streamLengthHalf / 4f);

                        // While a download is running, progress of 75 or more forces the temporary
                        // waveform. Below that, the waveform is built right away without it; when
                        // zoom is enabled, the flag is then set and the guard timer takes over,
                        // skipping the rest.
                        if (MainWindowViewModel.Instance.isDownloading)
                        {
                            if (MainWindowViewModel.Instance.DownloadProgress >= 75)
                            {
                                bShowWaveTemp = true;
                            }
                            else
                            {
                                bShowWaveTemp = false;
                                makeWaveformTempUp();

                                if (!elvezoOptions.Instance.WaveformOption.IsDisableWaveformZoom)
                                {
                                    //Loading...." while full waveform is shown at the initial stage of the downloading
                                    //
                                    bShowWaveTemp = true;
                                    startGuardMakeWaveUpTimer();
                                    return;
                                }
                            }
                        }

                        var bIsCP = false;
                        // Marks remote paths that start with http and contain both substrings. For
                        // an unpurchased pack, the temporary waveform is never used.
                        if (fileToPlay.StartsWith("http") && fileToPlay.ToLower().Contains("wasabisys") && fileToPlay.ToLower().Contains("cloudpacks"))
                        {
                            bIsCP = true;
                        }

                        if (MainWindowViewModel.Instance.IsUnPurchasedCP & bIsCP)
                        {
                            //Loading...." while full waveform is shown for Unpurchased Cloud Packs
                            //
                            bShowWaveTemp = false;
                        }

                        if (elvezoOptions.Instance.WaveformOption.IsDisableWaveformZoom)
                        {
                            bShowWaveTemp = false;
                        }

                        //Create "..Loading...." region before make it actual temporarily
                        //
                        if (!WaveformEngine.Instance.bFinishedCompWaveformTemp && bShowWaveTemp)
                        {
                            // If the temporary waveform is unfinished, the UI is cleared on the UI
                            // thread and shows "Reading File...", and the rebuild is left to
                            // startGuardMakeWaveUpTimer. Otherwise makeWaveformTempUp runs at
                            // once.
                            Dispatcher.UIThread.InvokeAsync(() =>
                            {
                                WaveformTimelineViewModel.Instance.ClearWaveForm();
                                MainWindowViewModel.Instance.ClearAllMarkers();

                                WaveformInfo = "Reading File...";
                                this.bShowWaveformInfo = true;
                            });

                            startGuardMakeWaveUpTimer();
                        }
                        else
                        {
                            //Make it actual temporarily long before re-composing it
                            //
                            makeWaveformTempUp();

                            if (MainWindowViewModel.Instance.TabState == TabStateEnum.Tag)
                            {
                                TaglistViewModel.Instance.UpdateTagListWaveformInfo();
                            }
                            else
                            {
                                MainWindowViewModel.Instance.UpdateTagModelWaveformInfo();
                            }
                        }
                        return;
                    }
                }

                // Reached after any release that did not zoom, including a click of 15 px or less.
                // Any end time is cleared and playback seeks to the pixel under clkDown in the
                // view currently shown.
                mrkEndTime = -1;
                InfoStripViewModel.Instance.MyWFUpdateStartEndLength(true);

                _zoomStart = -1;
                _zoomEnd = -1;

                if (_zoomed && zoomList.Count > 0)
                {
                    _zoomStart = zoomList[zoomLevel];
                    _zoomEnd = zoomList[zoomLevel + 1];
                }

                frameStart = MyWaveForm.Instance.GetFramePositionFromX(clkDown, iGrdWaveformActualWidth, _zoomStart, _zoomEnd);
                nStart = MyWaveForm.Instance.SecToBytes(MyWaveForm.Instance.FrameToSec(frameStart, true), streamLength, channelLen);
                SoundPlayer.Instance.SetPosition(nStart);

                bRegionPresent = false;

                // While unzoomed on the Wave tab, a click outside the stored byte window resets
                // that window from the full-view bounds.
                if (!_zoomed && MainWindowViewModel.Instance.TabState == TabStateEnum.Wave)
                {
                    if (nStart < _zoomStartBytes || nStart > _zoomEndBytes)
                    {
                        _zoomStartBytes = MyWaveForm.Instance.SecToBytes(MyWaveForm.Instance.FrameToSec(_zoomStart, true), streamLength, channelLen);
                        _zoomEndBytes = MyWaveForm.Instance.SecToBytes(MyWaveForm.Instance.FrameToSec(_zoomEnd, false), streamLength, channelLen);
                    }
                }

                selectionBoxVisible = false;
                selectionHighlightVisible = false;
                selectionRangeVisible = false;

                // Ctrl or Cmd parks playback at the click and shows the stopped play head. With
                // Shift also held, the method stops here, so no trigger or sync marker is placed.
                if (Utils.IsCtrlOrCMDKeyDown())
                {
                    SoundPlayer.Instance.Pause();
                    SoundPlayer.Instance._PausePos = nStart;
                    MainWindowViewModel.Instance.DrawStopPlayHead();

                    mrkPlayHeadVisible = true;
                }

                if (eKeyModifiers.HasFlag(KeyModifiers.Control) && eKeyModifiers.HasFlag(KeyModifiers.Shift))
                {
                    SoundPlayer.Instance.Pause();
                    SoundPlayer.Instance._PausePos = nStart;
                    MainWindowViewModel.Instance.DrawStopPlayHead();
                    mrkPlayHeadVisible = true;
                    return;
                }

                // Trigger and sampler modes need a version value of 2 or more. The trigger marker
                // is drawn 11.75 px left of the click, the start/end markers are hidden and the
                // sampler region bounds are refreshed. The Shift block below repeats this
                // placement in these modes.
                if (InfoStripViewModel.Instance.IsTriggerMode || InfoStripViewModel.Instance.IsSamplerMode)
                {
                    if ((int)MainWindowViewModel.Instance.Version >= 2)
                    {
                        mrkTriggerVisible = true;
                        mrkTriggerMargin = new Thickness(clkDown - 11.75, 0, 0, 0);
                        SoundPlayer.Instance._PausePos = nStart;
                        IsmrkStartVisible = false;
                        IsmrkEndVisible = false;
                        SamplerService.Instance.UpdateRegionBoundaries();
                        Utils.DeepLogWrite($"WaveformViewModel: Single-click placed TRIG marker at pos {nStart} (Trigger/Sampler Mode)");
                    }
                }

                // The equality test means Ctrl alone, without any other modifier, and the Pro
                // version. Sync points are refused while markers are hidden or for http or
                // local-cloud files.
                if (eKeyModifiers == KeyModifiers.Control &&
                    MainWindowViewModel.Instance.Version == VersionControl.Pro &&
                    sound != null)
                {
                    if (IsHideMarkers)
                    {
                        Utils.SetMark("Not Allowed When Hide Markers is ON", true);
                        return;
                    }

                    if (sound.sFullPath.StartsWith("http") || MainWindowViewModel.Instance.isLocalCloud)
                    {
                        Utils.SetMark("Not Allowed for HTTP Files:", true);
                        return;
                    }
                    else
                    {
                        if (!_zoomed)
                        {
                            // The click fraction is scaled to TotalSampleCount * 2. With a grid
                            // width of 801, clkDown 200 gives 200 / 800 = 0.25 and, for 1,000,000
                            // samples, x = 500,000. Stereo then gives sampleIndex 500,000 / 4 =
                            // 125,000. A missing or zero channel count leaves it 0.
                            var x = (long)(clkDown / (GetGrdWaveformWidth.Invoke() - 1) * MyWaveForm.Instance.TotalSampleCount * 2);

                            var sampleIndex = 0L;
                            if (sound.channels > 0)
                            {
                                sampleIndex = x / (sound.channels.Value * 2);
                            }

                            if (sampleIndex < 0)
                            {
                                sampleIndex = 0;
                            }

                            MarkersViewModel.Instance.AddSyncPoint(clkDown);
                            UpdateSyncPoint(sampleIndex,null,true);

                            SoundPlayer.Instance.SetPosition(x);
                            SoundPlayer.Instance._PausePos = x;

                            mrkPlayHeadVisible = false;
                            IsmrkStartVisible = false;
                            IsmrkEndVisible = false;
                        }
                        else
                        {
                            //Zoomed waveform
                            //
                            var x = (long)(clkDown / (GetGrdWaveformWidth.Invoke() - 1) * (_zoomEndBytes - _zoomStartBytes)) + _zoomStartBytes;

                            clkDown = (int)(((double)x / (double)(MyWaveForm.Instance.TotalSampleCount * 2)) * (GetGrdWaveformWidth.Invoke() - 1));

                            SoundPlayer.Instance.SetPosition(x);
                            SoundPlayer.Instance._PausePos = x;

                            mrkPlayHeadVisible = false;
                        }
                    }
                }


                if (eKeyModifiers.HasFlag(KeyModifiers.Shift) || InfoStripViewModel.Instance.IsTriggerMode || InfoStripViewModel.Instance.IsSamplerMode)
                {
                    if ((int)MainWindowViewModel.Instance.Version >= 2)
                    {
                        mrkTriggerVisible = true;
                        mrkTriggerMargin = new Thickness(clkDown - 11.75, 0, 0, 0);
                        SoundPlayer.Instance._PausePos = nStart;
                        IsmrkStartVisible = false;
                        IsmrkEndVisible = false;
                        // Shift-click, outside sampler mode and with the sampler off, switches
                        // into trigger mode through the shift-click entry. Region bounds are
                        // refreshed only when the sampler is enabled or in sampler mode.
                        if (!SamplerService.Instance.IsEnabled && eKeyModifiers.HasFlag(KeyModifiers.Shift) && !InfoStripViewModel.Instance.IsSamplerMode)
                        {
                            SamplerService.Instance.SetShiftClickEntry(true);
                            InfoStripViewModel.Instance.IsTriggerMode = true;
                        }
                        if (SamplerService.Instance.IsEnabled || InfoStripViewModel.Instance.IsSamplerMode)
                        {
                            SamplerService.Instance.UpdateRegionBoundaries();
                        }
                    }
                    else
                    {
                        Utils.SetMark("MIDI Trigger Mode requires Standard Edition or higher",true);
                    }
                }

                if (MainWindowViewModel.Instance.TabState == TabStateEnum.Tag)
                {
                    TaglistViewModel.Instance.UpdateTagListWaveformInfo();
                }
                else
                {
                    MainWindowViewModel.Instance.UpdateTagModelWaveformInfo();
                }
            }
        }
        /// <summary>
        /// Entry point for the release event. A release with the right button still held is
        /// ignored.
        /// </summary>
        public void OnGrdWaveform_MouseLeftButtonUp(Avalonia.Input.PointerReleasedEventArgs e)
        {
            var endPoint = e.GetCurrentPoint(e.Source as Visual);
            this.RegionLengthLabelVisible = false;

            if (endPoint.Properties.IsRightButtonPressed)
            {
                return;
            }

            clkUp = Convert.ToInt32(GetMousePosition.Invoke(e).X);

            // Captured before DoMouseLeftButtonUp clears the flags. The local bRegionPresent
            // shadows the field and records whether a region was visible before the release.
            var bMouseDown = mrkInYellowMouseDown || mrkOutYellowMouseDown || mrkInOutBetweenDown;
            var bRegionPresent = mrkInYellowVisible;
            DoMouseLeftButtonUp(e.KeyModifiers);
            

            Utils.LastSpecialKeyDown = 0;

            // Conditional save for sampler mode
            if (InfoStripViewModel.Instance?.IsSamplerMode == true)
            {
                // In sampler mode, the slot's waveform state is saved only when a region marker
                // drag ended or a region appeared with this release, not on plain clicks.
                bool shouldSave = bMouseDown || (mrkInYellowVisible && !bRegionPresent);
                if (shouldSave)
                {
                    NodeTreeViewModel.Instance?.SaveCurrentSlotWaveformState();
                }
            }
        }

        /// <summary>
        /// Shows the current zoom window. _frameStart/_frameEnd are converted to seconds on the
        /// main stream, and the temporary or the full sub-wave array is passed to the engine, as
        /// bShowWaveTemp selects. The window is then recorded as a new zoomList pair.
        /// </summary>
        void makeWaveformTempUp()
        {
            var TimePosStart = Bass.BASS_ChannelBytes2Seconds(SoundPlayer.Instance.Streams[0], _frameStart * 2);
            var TimePosEnd = Bass.BASS_ChannelBytes2Seconds(SoundPlayer.Instance.Streams[0], _frameEnd * 2);

            if (!bShowWaveTemp)
            {
                WaveformEngine.Instance.SetWaveformData(MyWaveForm.Instance.GetSubWaveArray(_zoomStart, _zoomEnd), _frameStart, _frameEnd, TimePosStart, TimePosEnd);
            }
            else
            {
                WaveformEngine.Instance.SetWaveformData(MyWaveForm.Instance.GetSubWaveArrayTemp(_zoomStart, _zoomEnd), _frameStart, _frameEnd, TimePosStart, TimePosEnd);
            }

            AddToZoomList();

            IsmrkStartVisible = false;
            IsmrkEndVisible = false;
        }

        public void AddToZoomList()
        {
            // Every call pushes one start/end pair. zoomLevel stays 0 for the first pair and then
            // advances by 2, so it always points at the start of the last pair. Pairs above the
            // current one, left by an unzoom, are dropped first.
            if (zoomList.Count > zoomLevel + 2)
                zoomList.RemoveRange(zoomLevel + 2, zoomList.Count - (zoomLevel + 2));
            zoomList.Add(_zoomStart);
            zoomList.Add(_zoomEnd);

            // With [a, b, c, d, e, f] and zoomLevel 2, the call removes e and f, appends the new
            // pair at indices 4 and 5, and sets zoomLevel to 4.
            if (zoomList.Count > 2)
            {
                zoomLevel += 2;
            }
        }

        /// <summary>
        /// The region, the trigger marker and the end time are cleared even when the view is not
        /// zoomed; only a zoomed view is rebuilt.
        /// </summary>
        public void UnZoomWaveformFull()
        {
            if (MainWindowViewModel.Instance.isDownloading)
            {
                Instance.IsRectCloudProgressVisible = true;
            }

            selectionHighlightVisible = false;
            selectionRangeVisible = false;
            mrkInYellowVisible = false;
            mrkOutYellowVisible = false;
            mrkTriggerVisible = false;
            InfoStripViewModel.Instance.MyWFUpdateStartEndLength(true);
            mrkEndTime = -1;

            if (_zoomed)
            {
                try
                {
                    // The history is emptied and the bounds reset to -1, so the sample positions
                    // and the sub-wave array cover the full waveform. Exceptions are logged and
                    // not rethrown.
                    zoomList.Clear();
                    zoomLevel = 0;
                    _zoomStart = -1;
                    _zoomEnd = -1;
                    _zoomEndBytes = -1;

                    var streamLengthHalf = streamLength / 2;

                    _frameStart = MyWaveForm.Instance.GetSamplePosition(_zoomStart,streamLengthHalf, true);
                    _frameEnd = MyWaveForm.Instance.GetSamplePosition(_zoomEnd,streamLengthHalf, false);

                    var TimePosStart = Bass.BASS_ChannelBytes2Seconds(SoundPlayer.Instance.Streams[0], _frameStart * 2);
                    var TimePosEnd = Bass.BASS_ChannelBytes2Seconds(SoundPlayer.Instance.Streams[0], _frameEnd * 2);

                    _zoomed = false;
                    WaveformEngine.Instance.SetWaveformData(MyWaveForm.Instance.GetSubWaveArray(_zoomStart, _zoomEnd), _frameStart, _frameEnd, TimePosStart, TimePosEnd);
                }
                catch (Exception ex)
                {
                    Utils.LogWrite(LogEventType.Error, "UnZoomWaveformFull: " + ex.Message);
                }
            }
        }
    }
}
