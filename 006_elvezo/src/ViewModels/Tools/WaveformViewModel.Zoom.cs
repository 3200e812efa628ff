/*
 * Manages how the waveform view narrows to a time range and widens back out, and how a selected
 * region is drawn over it. zoomList holds start and end frame pairs, and zoomLevel points at the
 * pair on screen. UpdateZoomRegion pushes pairs through AddToZoomList, UnZoomWaveOneLevel steps
 * back one pair and UnZoomWaveformFull clears the history; when these change the view, they pass a
 * frame range and its seconds to WaveformEngine.SetWaveformData. Region drawing turns seconds into
 * pixel margins for the yellow markers and selection overlays, and moves the player to the region
 * start in bytes. WaveformRedraw rebuilds the waveform from the selected sound and resets the zoom
 * history, while the marker handlers, menu commands and extract buttons mostly set shared flags or
 * call into the MainWindowViewModel and SoundPlayer singletons.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Timers;
using System.Linq;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using elvezo.Models.Tools;
using elvezo.Services;
using elvezo.Views;
using elvezo.WPFSoundVisualizationLib;
using elvezo.Helper;
using Un4seen.Bass;
using elvezo.Model;
using elvezo.Model.Enum;

namespace elvezo.ViewModels.Tools
{
    public partial class WaveformViewModel : Dock.Model.Mvvm.Controls.Tool
    {
        /// <summary>
        /// zoomList is a flat list with each start frame at an even index and its end at the next
        /// index. This must be called after _zoomStart and _zoomEnd hold the new range. Trace: from
        /// an empty list the first pair goes to indices 0 and 1 and zoomLevel stays 0; the second
        /// lands at 2 and 3 and zoomLevel becomes 2. After one unzoom back to level 0 with four
        /// entries, indices 2 and 3 are removed and the new pair takes them again.
        /// </summary>
        public void AddToZoomList()
        {
            // Pairs above the current one, left by an unzoom, are dropped so the new pair lands at zoomLevel + 2.
            if (zoomList.Count > zoomLevel + 2)
                zoomList.RemoveRange(zoomLevel + 2, zoomList.Count - (zoomLevel + 2));
            zoomList.Add(_zoomStart);
            zoomList.Add(_zoomEnd);
            if (zoomList.Count > 2)
                zoomLevel += 2;  // Next is an incremental zoom
        }

        /// <summary>
        /// Hides the selection highlight, the range, the yellow markers and the trigger marker,
        /// refreshes the info strip with true and sets mrkEndTime to -1, whether or not the view is
        /// zoomed. A running download also shows the cloud progress, but the method does not return
        /// there. The zoom history and the displayed waveform are reset only when _zoomed is set.
        /// </summary>
        public void UnZoomWaveformFull()
        {
            if (MainWindowViewModel.Instance.isDownloading)
            {
                Instance!.IsRectCloudProgressVisible = true;
            }
            selectionHighlightVisible = false;
            selectionRangeVisible = false;
            mrkInYellowVisible = false;   // signifies that the mrkIn and mrkOut selection points are != mrkInYellow and mrkOutYellow
            mrkOutYellowVisible = false;
            mrkTriggerVisible = false;
            InfoStripViewModel.Instance.MyWFUpdateStartEndLength(true);
            mrkEndTime = -1;

            if (_zoomed)
            {
                try
                {
                    // The history is emptied and both ends are set to -1 before the frame range is
                    // derived, so GetSamplePosition and GetSubWaveArray receive -1 for start and
                    // end here instead of a stored range.
                    zoomList.Clear();
                    zoomLevel = 0;
                    _zoomStart = -1;
                    _zoomEnd = -1;
                    _zoomEndBytes = -1;
                    // streamLength / 2 is used as the frame count, and the frame positions are
                    // doubled back into byte offsets for the seconds conversion: for a
                    // 4,000,000-byte stream iFrames is 2,000,000, and frame 500,000 becomes byte
                    // 1,000,000.
                    long iFrames = streamLength / 2;
                    _frameStart = MyWaveForm.Instance.GetSamplePosition(_zoomStart, iFrames, true);
                    _frameEnd = MyWaveForm.Instance.GetSamplePosition(_zoomEnd, iFrames, false);
                    double sStart = Bass.BASS_ChannelBytes2Seconds(SoundPlayer.Instance.Streams[0], _frameStart * 2);
                    double sEnd = Bass.BASS_ChannelBytes2Seconds(SoundPlayer.Instance.Streams[0], _frameEnd * 2);

                    // _zoomed is cleared before SetWaveformData is called. An exception anywhere
                    // in this block is only logged, and the assignments that ran before it stay in
                    // effect.
                    _zoomed = false;
                    WaveformEngine.Instance.SetWaveformData(MyWaveForm.Instance.GetSubWaveArray(_zoomStart, _zoomEnd), _frameStart, _frameEnd, sStart, sEnd, false);
                }
                catch (Exception ex) { elvezo.Helper.Utils.LogWrite(LogEventType.Error, "UnZoomWaveformFull: " + ex.Message); }
            }
        }

        /// <summary>
        /// zoomLevel drops by 2 to the previous pair, and the entries above it are kept until
        /// AddToZoomList trims them. From level 0 the result is -2, so the call falls through to a
        /// full unzoom; from level 2 it shows the pair at indices 0 and 1. Unlike
        /// UnZoomWaveformFull, it does not change _zoomed, the trigger marker or mrkEndTime.
        /// </summary>
        public void UnZoomWaveOneLevel()
        {
            selectionHighlightVisible = false;
            selectionRangeVisible = false;
            mrkInYellowVisible = false;   // signifies that the mrkIn and mrkOut selection points are != mrkInYellow and mrkOutYellow
            mrkOutYellowVisible = false;
            zoomLevel = zoomLevel - 2;   // Next is an incremental unzoom
            if (zoomLevel < 0)
            {
                zoomLevel = 0;
                UnZoomWaveformFull();
                return;
            }
            _zoomStart = zoomList[zoomLevel];
            _zoomEnd = zoomList[zoomLevel + 1];
            // The player's byte range is reached from the frames through seconds, while
            // _frameStart and _frameEnd below come from GetSamplePosition over iFrames.
            _zoomStartBytes = Bass.BASS_ChannelSeconds2Bytes(SoundPlayer.Instance.Streams[0], MyWaveForm.Instance.FrameToSec(_zoomStart, true));
            _zoomEndBytes = Bass.BASS_ChannelSeconds2Bytes(SoundPlayer.Instance.Streams[0], MyWaveForm.Instance.FrameToSec(_zoomEnd, false));
            InfoStripViewModel.Instance.MyWFUpdateStartEndLength(false);
            long iFrames = streamLength / 2;
            _frameStart = MyWaveForm.Instance.GetSamplePosition(_zoomStart, iFrames, true);
            _frameEnd = MyWaveForm.Instance.GetSamplePosition(_zoomEnd, iFrames, false);
            double sStart = Bass.BASS_ChannelBytes2Seconds(SoundPlayer.Instance.Streams[0], _frameStart * 2);
            double sEnd = Bass.BASS_ChannelBytes2Seconds(SoundPlayer.Instance.Streams[0], _frameEnd * 2);
            // Ranges wider than a quarter of the stream's frames use GetSubWaveArray, and narrower
            // ones use GetSubWaveArrayTemp. With iFrames 2,000,000 the threshold is 500,000, so a
            // 600,000-frame range takes the first array and a 300,000-frame range the second.
            if (_frameEnd - _frameStart > (float)iFrames / 4)
                WaveformEngine.Instance.SetWaveformData(MyWaveForm.Instance.GetSubWaveArray(_zoomStart, _zoomEnd), _frameStart, _frameEnd, sStart, sEnd, false);
            else
                WaveformEngine.Instance.SetWaveformData(MyWaveForm.Instance.GetSubWaveArrayTemp(_zoomStart, _zoomEnd), _frameStart, _frameEnd, sStart, sEnd, false);
            // The info strip is refreshed both before and after the waveform data is replaced, and
            // the sync point is then drawn over the new range.
            InfoStripViewModel.Instance.MyWFUpdateStartEndLength(false);
            //
            DrawSyncPoint();
        }

        /// <summary>
        /// Rebuilds the waveform of the first selected sound from scratch, and does nothing when no
        /// sound is selected. It may stop early for cloud files that are still downloading or have
        /// no local copy; in that case it returns before anything is cleared, leaving the current
        /// waveform, markers and zoom state as they were.
        /// </summary>
        public void WaveformRedraw()
        {
            if (MainWindowViewModel.Instance.SelectedSounds.Count == 0)
                return;
            SoundViewModel sound = MainWindowViewModel.Instance.SelectedSounds[0];
            //
            if (sound.is_split == -2 && sound.SplitSounds != null && sound.SplitSounds.Count > 0)
            {
                // For a sound with is_split == -2 and split parts, the player is set up with every
                // part path as one split source. The first part, made into a new view model, is
                // then used in place of the selected sound for the rest of the method, and the
                // cache path is built from it.
                var s = SoundPlayer.Instance;
                string[] paths = sound.SplitSounds.Select(x => x.GetFullPath()).ToArray();
                s._IsSplitFiles = true;
                s.SplitCount = sound.SplitSounds.Count;
                s.pathSplit = "";
                s.SplitPaths = paths;
                //
                SoundViewModel mySound = sound.SplitSounds[0];
                sound = MainWindowViewModel.Instance.CreateFromSoundViewModel(mySound);
                MainWindowViewModel.Instance.sCachePath = MainWindowViewModel.Instance.CreateCachePath(sound, true);
            }

            //
            bool isCloud = sound.sFolder.StartsWith("http");
            // isLocalCloud is recomputed only when the full path starts with http, from whether a
            // copy with the sound's file name exists under appDataCloud. For other paths, the
            // value left by an earlier call is kept and still decides the branches below.
            string sCacheOrigFile = Path.Combine(MainWindowViewModel.Instance.appDataCloud, sound.sFilenameOnly + sound.sExtension);
            if (sound.sFullPath.StartsWith("http"))
                MainWindowViewModel.Instance.isLocalCloud = elvezo.Helper.Utils.DetermineLocalCloud(sCacheOrigFile);     //  <=======   Determine whether a (R) Full Length cached downloaded copy exists
            // A running download, or a cloud folder with no local copy, shows a message and
            // returns before anything is cleared.
            if (MainWindowViewModel.Instance.isDownloading || (isCloud && !MainWindowViewModel.Instance.isLocalCloud))
            {
                Utils.SetMark("CloudBased File!", true, false);
                return;
            }
            // When a local cloud copy exists and playback is not reversed, the sound's folder is
            // redirected to appDataCloud. This changes the sound object itself, which is the
            // selected view model unless the split branch above replaced it.
            if (MainWindowViewModel.Instance.isLocalCloud && !MainWindowViewModel.Instance.IsReversed)
            {
                sound.sFolder = MainWindowViewModel.Instance.appDataCloud;
            }

            // The old waveform, timeline, markers, render flag and zoom history are cleared before
            // the new waveform is built, so no zoom pair from the previous file carries over.
            MainWindowViewModel.Instance.WaveformDelete();
            //
            WaveformTimelineViewModel.Instance!.ClearWaveForm.Invoke();
            MainWindowViewModel.Instance.ClearAllMarkers();
            MainWindowViewModel.Instance.bRendered = false;
            zoomList.Clear();
            zoomLevel = 0;
            // A local cloud copy is built through WaveformCloud and any other sound through
            // WaveformCreate; the player is paused afterwards in both cases.
            if (MainWindowViewModel.Instance.isLocalCloud)
                MainWindowViewModel.Instance.WaveformCloud(sound, false);
            else
                MainWindowViewModel.Instance.WaveformCreate(sound);
            //
            SoundPlayer.Instance.Pause();
        }

        /// <summary>
        /// Pressing either yellow region marker flags which one is being dragged and refreshes the
        /// length label from both markers' current left offsets.
        /// </summary>
        private void OnMrkOutYellow_MouseLeftButtonDown(PointerPressedEventArgs e)
        {
            mrkOutYellowMouseDown = true;
            //
            SetRegionLengthLabel(mrkInYellowMargin.Left, mrkOutYellowMargin.Left);
        }

        private void OnMrkInYellow_MouseLeftButtonDown(PointerPressedEventArgs e)
        {
            mrkInYellowMouseDown = true;
            SetRegionLengthLabel(mrkInYellowMargin.Left, mrkOutYellowMargin.Left);
        }

        /// <summary>
        /// Alt is read from Utils.LastSpecialKeyDown, not from the event. With Alt held, only
        /// mrkInOutAltDown is set and mrkInMouseDown keeps its value, so no drag starts. Without
        /// Alt, the flag is reset to false so that an earlier Alt press does not carry over.
        /// </summary>
        private void OnMrkIn_MouseLeftButtonDown(PointerPressedEventArgs e)
        {
            if (Utils.LastSpecialKeyDown == Key.LeftAlt || Utils.LastSpecialKeyDown == Key.RightAlt)
            {
                mrkInOutAltDown = true;
                return;     // if Alt key is Down, don't allow mouse marker movement.
            }
            else
                mrkInOutAltDown = false;

            mrkInMouseDown = true;
        }

        /// <summary>
        /// Same Alt handling as the in-marker press, setting mrkOutMouseDown only when Alt is not
        /// held.
        /// </summary>
        private void OnMrkOut_MouseLeftButtonDown(PointerPressedEventArgs e)
        {
            if (Utils.LastSpecialKeyDown == Key.LeftAlt || Utils.LastSpecialKeyDown == Key.RightAlt)
            {
                mrkInOutAltDown = true;
                return;     // if Alt key is Down, don't allow mouse marker movement.
            }
            else
                mrkInOutAltDown = false;

            mrkOutMouseDown = true;
        }

        private void OnMrkTrigger_MouseLeftButtonDown(PointerPressedEventArgs e)
        {
            mrkTriggerMouseDown = true;
        }

        /// <summary>
        /// Ends a trigger-marker drag by clearing both drag flags. In sampler mode, or with the
        /// sampler service enabled, the sampler region boundaries are updated, and in sampler mode
        /// the slot's waveform state is saved as well.
        /// </summary>
        private void OnMrkTrigger_MouseLeftButtonUp(PointerReleasedEventArgs e)
        {
            mrkTriggerMouseDown = false;
            mouseDown = false;
            if (SamplerService.Instance.IsEnabled || (InfoStripViewModel.Instance?.IsSamplerMode ?? false))
            {
                SamplerService.Instance.UpdateRegionBoundaries();
                elvezo.Helper.Utils.DeepLogWrite("WaveformViewModel: Trigger marker drag complete, updated sampler region boundaries");
                if (InfoStripViewModel.Instance?.IsSamplerMode ?? false)
                    NodeTreeViewModel.Instance?.SaveCurrentSlotWaveformState();
            }
            //
            if (mrkTriggerVisible)
            {
                // While the trigger marker is shown, playback restarts from _PausePos with the
                // selected sound's full path and the play head is shown; nothing plays when no
                // sound is selected.
                SoundViewModel? sound = MainWindowViewModel.Instance.SelectedSound;
                if (sound is not null)
                {
                    SoundPlayer.Instance.SetPosition(SoundPlayer.Instance._PausePos);
                    SoundPlayer.Instance.Play(sound.sFullPath);
                    SoundPlayer.Instance._IsPaused = false;
                    mrkPlayHeadVisible = true;
                    elvezo.Helper.Utils.DeepLogWrite("WaveformViewModel: Auto-playing from TRIG marker position after drag");
                }
            }
            // Shift is checked after playback has already started, so a Shift release still plays
            // from the trigger and only then hides the marker.
            if (((e.KeyModifiers & KeyModifiers.Shift) == KeyModifiers.Shift) && mrkTriggerVisible)
                mrkTriggerVisible = false;
            // Marking the event handled stops further routing of this pointer release.
            e.Handled = true;
        }
        //
        //
        //      Waveform 
        public void OnMnuSum2Mono_Click()
        {
            // Passes false to Sum2Mono; the mono extract button reaches the same call through
            // OnExtractChannelClick(-1).
            MainWindowViewModel.Instance.Sum2Mono(false);
        }

        public void OnMnuTrimFileDestructively_Click()
        {
            MainWindowViewModel.Instance.TrimDestructively();
        }
        
        public void OnMnuReverseFile_Click()
        {
            MainWindowViewModel.Instance.ReverseFile(true, MainWindowViewModel.Instance.isRegion());
        }

        public void OnMnuRebuildWaveform_Click()
        {
            // The confirmation message is shown even when WaveformRedraw returns early without
            // rebuilding anything.
            WaveformRedraw();
            Utils.SetMark("WF Cache file Refreshed", true, false);
        }

        public void OnMnuBuildAllWaveform_Click()
        {
            MainWindowViewModel.Instance.BuildAllWaveforms();
        }

        public void OnMnuDelSelectedRegion_Click()
        {
            MainWindowViewModel.Instance.DelSelectedRegion();
        }

        // Helpers
        private void OnPointerEnter(PointerEventArgs e)
        {
        }

        /// <summary>
        /// Acts only on Escape in trigger or sampler mode while the trigger marker is shown: it
        /// removes the marker and marks the event handled. Any other key, and any event already
        /// handled, is left for other handlers.
        /// </summary>
        private void OnKeyDown(KeyEventArgs e)
        {
            if (!e.Handled)
            {
                // Escape key — remove TRIG marker (both modes)
                if (e.Key == Key.Escape)
                {
                    if (InfoStripViewModel.Instance.IsTriggerMode || InfoStripViewModel.Instance.IsSamplerMode)
                    {
                        if (mrkTriggerVisible)
                        {
                            RemoveTrigMarker();
                            e.Handled = true;
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Turns a start and end time in seconds into a region overlay or a further zoom, depending
        /// on state. With the yellow markers shown, the region is redrawn in pixels of the current
        /// view. With no region and a zoomed view, the waveform zooms to the range and a history
        /// pair is pushed. With no region and no zoom, the region overlay is created and the yellow
        /// markers are shown.
        /// </summary>
        public void UpdateZoomRegion(double startSec, double endSec, bool bAdjust = true)
        {
            double x1 = 0, x2 = 0;
            // wide is the grid width minus one, the pixel span that seconds are scaled onto.
            int wide = Convert.ToInt32(this.GetGrdWaveformWidth.Invoke() - 1);

            if (mrkInYellowVisible)
            {
                if (!_zoomed)
                {
                    _zoomStart = MyWaveForm.Instance.SecToFrame(startSec);      // Range in frames of current Waveform Canvas
                    _zoomEnd = MyWaveForm.Instance.SecToFrame(endSec);          // because _zoomed is false
                    // When unzoomed, pixels are proportional to the whole channel: with
                    // ChannelLength 120 s and wide 999, startSec 30 gives x1 = 249.75.
                    x1 = startSec / MyWaveForm.Instance.ChannelLength * wide;
                    x2 = endSec / MyWaveForm.Instance.ChannelLength * wide;
                }
                else
                {
                    // When zoomed, the visible window comes from the current history pair,
                    // converted back to seconds.
                    _zoomStart = zoomList[zoomLevel];           //
                    _zoomEnd = zoomList[zoomLevel + 1];         // because _zoomed is true
                    double sStart = MyWaveForm.Instance.FrameToSec(_zoomStart, true);
                    double sEnd = MyWaveForm.Instance.FrameToSec(_zoomEnd, false);
                    // With bAdjust, a range reaching past the visible window is clamped to it, and
                    // the clamped ends, rounded to two decimals, are written back to the info
                    // strip.
                    if (bAdjust)
                    {
                        if (sStart > startSec)
                        {
                            startSec = sStart;
                            InfoStripViewModel.Instance.StartSec = Math.Round(startSec, 2).ToString();
                        }
                        if (sEnd < endSec)
                        {
                            endSec = sEnd;
                            InfoStripViewModel.Instance.EndSec = Math.Round(endSec, 2).ToString();
                        }
                    }
                    // Pixels are measured from the window start: a 10 to 20 s window with wide 999
                    // puts startSec 12 at x1 = 199.8.
                    x1 = (startSec - sStart) / (sEnd - sStart) * wide;
                    x2 = (endSec - sStart) / (sEnd - sStart) * wide;
                }
                //
                mrkInYellowMargin = new Thickness(x1, 0, 0, 0);
                // The out marker is drawn mrkOutYellowMarginOffset pixels left of x2, while the
                // box, highlight and range below all start at x1 and are x2 - x1 wide.
                mrkOutYellowMargin = new Thickness(x2 - mrkOutYellowMarginOffset, 0, 0, 0);
                //
                selectionBoxMargin = new Thickness(x1, selectionBoxMargin.Top, selectionBoxMargin.Right, selectionBoxMargin.Bottom);
                selectionBoxWidth = x2 - x1;
                //
                selectionHighlightMargin = new Thickness(x1, selectionHighlightMargin.Top, selectionHighlightMargin.Right, selectionHighlightMargin.Bottom);
                selectionHighlightWidth = x2 - x1;
                // Both overlays fill the timeline height minus the timeline bar, the extract panel
                // and a further 4 pixels.
                selectionHighlightHeight = WaveformTimeline.Instance.Height - timelineBarHeight - extractPanelHeight - 4;
                //
                selectionRangeMargin = new Thickness(x1, selectionRangeMargin.Top, selectionRangeMargin.Right, selectionRangeMargin.Bottom);
                selectionRangeWidth = x2 - x1;
                selectionRangeHeight = WaveformTimeline.Instance.Height - timelineBarHeight - extractPanelHeight - 4;
                //
                selectionHighlightVisible = true;
                selectionHighlightBackground = new SolidColorBrush(Avalonia.Media.Color.FromRgb(246, 246, 46), 1);
                selectionHighlightOpacity = .05;
                selectionRangeVisible = true;
                selectionRangeOpacity = .2;
                //
                //                  Start and End bytes corresponding to start and end seconds of marks
                long start_bytes = MyWaveForm.Instance.SecToBytes(startSec, MyWaveForm.Instance.TotalSampleCount * 2, MyWaveForm.Instance.ChannelLength);
                // Both byte positions scale seconds against TotalSampleCount * 2 bytes over
                // ChannelLength seconds, not against streamLength as the zoom branch below does.
                long end_bytes = MyWaveForm.Instance.SecToBytes(endSec, MyWaveForm.Instance.TotalSampleCount * 2, MyWaveForm.Instance.ChannelLength);
                if (!_zoomed)
                {
                    _zoomStartBytes = start_bytes;      // Range in bytes of current Waveform Canvas 
                    _zoomEndBytes = end_bytes;          // because zoome is false
                }
                // The player is moved to the region start and that start is also stored as the
                // pause position, while the end byte goes into mrkEndTime; bRegionPresent records
                // that a region now exists.
                SoundPlayer.Instance.SetPosition(start_bytes);
                mrkEndTime = end_bytes;

                SoundPlayer.Instance._PausePos = start_bytes;
                bRegionPresent = true;
            }
            else
            {
                // With no region shown and the view already zoomed, the range becomes the new
                // zoomed view.
                if (_zoomed)
                {
                    _zoomStart = MyWaveForm.Instance.SecToFrame(startSec);      // Frames in Waveform Canvas Ref
                    _zoomEnd = MyWaveForm.Instance.SecToFrame(endSec);
                    // These byte offsets scale seconds against streamLength and channelLen.
                    _zoomStartBytes = MyWaveForm.Instance.SecToBytes(startSec, streamLength, channelLen);
                    _zoomEndBytes = MyWaveForm.Instance.SecToBytes(endSec, streamLength, channelLen);
                    long iFrames = streamLength / 2;
                    _frameStart = MyWaveForm.Instance.GetSamplePosition(_zoomStart, iFrames, true);
                    _frameEnd = MyWaveForm.Instance.GetSamplePosition(_zoomEnd, iFrames, false);
                    // Here bShowWaveTemp alone picks the array source, not the width of the range
                    // as in UnZoomWaveOneLevel. The seconds passed are the requested ones, not
                    // values recomputed from frames.
                    if (!bShowWaveTemp)
                        WaveformEngine.Instance.SetWaveformData(MyWaveForm.Instance.GetSubWaveArray(_zoomStart, _zoomEnd), _frameStart, _frameEnd, startSec, endSec, false);
                    else
                        WaveformEngine.Instance.SetWaveformData(MyWaveForm.Instance.GetSubWaveArrayTemp(_zoomStart, _zoomEnd), _frameStart, _frameEnd, startSec, endSec, false);
                    // AddToZoomList must run after _zoomStart and _zoomEnd are set above, because
                    // it records those two fields as the new history pair. _zoomed is already true
                    // in this branch and stays so.
                    AddToZoomList();
                    SoundPlayer.Instance.SetPosition(_zoomStartBytes);           // Bytes apply to SoundPlayer stream only
                    // The start and end markers are hidden once the view has zoomed.
                    IsmrkStartVisible = false;
                    IsmrkEndVisible = false;
                }
                else
                {
                    // With no region and no zoom, this draws the same overlay as the unzoomed
                    // region case above and also shows both yellow markers, so the next call takes
                    // the first branch. Unlike that case, it leaves _zoomStartBytes and
                    // _zoomEndBytes unchanged.
                    _zoomStart = MyWaveForm.Instance.SecToFrame(startSec);      // Range in frames of current Waveform Canvas
                    _zoomEnd = MyWaveForm.Instance.SecToFrame(endSec);          // because _zoomed is false
                    x1 = startSec / MyWaveForm.Instance.ChannelLength * wide;
                    x2 = endSec / MyWaveForm.Instance.ChannelLength * wide;
                    mrkInYellowMargin = new Thickness(x1, 0, 0, 0);
                    mrkOutYellowMargin = new Thickness(x2 - mrkOutYellowMarginOffset, 0, 0, 0);
                    mrkInYellowVisible = mrkOutYellowVisible = true;
                    //
                    selectionBoxMargin = new Thickness(x1, selectionBoxMargin.Top, selectionBoxMargin.Right, selectionBoxMargin.Bottom);
                    selectionBoxWidth = x2 - x1;
                    //
                    selectionHighlightMargin = new Thickness(x1, selectionHighlightMargin.Top, selectionHighlightMargin.Right, selectionHighlightMargin.Bottom);
                    selectionHighlightWidth = x2 - x1;
                    selectionHighlightHeight = WaveformTimeline.Instance.Height - timelineBarHeight - extractPanelHeight - 4;
                    //
                    selectionRangeMargin = new Thickness(x1, selectionRangeMargin.Top, selectionRangeMargin.Right, selectionRangeMargin.Bottom);
                    selectionRangeWidth = x2 - x1;
                    selectionRangeHeight = WaveformTimeline.Instance.Height - timelineBarHeight - extractPanelHeight - 4;
                    //
                    selectionHighlightVisible = true;
                    selectionHighlightBackground = new SolidColorBrush(Avalonia.Media.Color.FromRgb(246, 246, 46), 1);
                    selectionHighlightOpacity = .05;
                    selectionRangeVisible = true;
                    selectionRangeOpacity = .2;
                    //
                    //                  Start and End bytes corresponding to start and end seconds of marks                    
                    long start_bytes = MyWaveForm.Instance.SecToBytes(startSec, MyWaveForm.Instance.TotalSampleCount * 2, MyWaveForm.Instance.ChannelLength);
                    long end_bytes = MyWaveForm.Instance.SecToBytes(endSec, MyWaveForm.Instance.TotalSampleCount * 2, MyWaveForm.Instance.ChannelLength);
                    SoundPlayer.Instance.SetPosition(start_bytes);
                    mrkEndTime = end_bytes;
                    SoundPlayer.Instance._PausePos = start_bytes;
                    bRegionPresent = true;
                }
            }
        }   //  end UpdateZoomRegion


        /// <summary>
        /// Maps seconds to a frame index over half of frameCnt: sec 30, len 120 and frameCnt 10,000
        /// give 0.25 × 5,000 = 1,250. A frameCnt of zero or less returns -1. frameCnt / 2 is
        /// integer division, so an odd count drops its last frame.
        /// </summary>
        private int SecToFrame(double sec, double len, int frameCnt)
        {
            int nFrame = -1;
            if (frameCnt <= 0)
                return nFrame;

            int nChanFrames = frameCnt / 2;
            nFrame = (int)((sec / len) * nChanFrames);
            return nFrame;
        }
        /// <summary>
        /// Scales seconds to a byte offset in proportion: sec 30, length 120 and dataBytes
        /// 1,000,000 give 250,000. Returns -1 when length is zero. Math.Round uses its default
        /// rounding, which sends a midpoint to the nearest even value.
        /// </summary>
        private long SecToBytes(double sec, long dataBytes, double length)
        {
            long nBytes = -1;
            if (length != 0)
            {
                nBytes = (long)Math.Round((double)(dataBytes * (sec / length)));
            }
            return nBytes;
        }

        //  This is for the file waveform
        public void UpdateZoomRegion_1(double startSec, double endSec, double length, long dataBytes, int frameCnt, bool bAdjust = true)
        {
            // Draws the same region overlay as UpdateZoomRegion for a file view, but scales it
            // with the caller's length, dataBytes and frameCnt through the private helpers above.
            // It acts only when the yellow markers are shown and the view is not zoomed; otherwise
            // nothing changes. It also stores the region's start and end seconds in
            // mrkStartTimeSec and mrkEndTimeSec.
            double x1 = 0, x2 = 0;
            int wide = Convert.ToInt32(GetGrdWaveformWidth.Invoke() - 1);

            if (mrkInYellowVisible)
            {
                if (!_zoomed)
                {
                    _zoomStart = SecToFrame(startSec, length, frameCnt);      // Range in frames of current Waveform Canvas
                    _zoomEnd = SecToFrame(endSec, length, frameCnt);          // because _zoomed is false
                    // Example: with length 60 s and wide 599, startSec 15 gives x1 = 149.75.
                    x1 = (startSec / length) * wide;
                    x2 = (endSec / length) * wide;
                }
                else
                {
                    return;  /// Can't mark region from file being displayed
                }

                mrkInYellowMargin = new Thickness(x1, 0, 0, 0);
                mrkOutYellowMargin = new Thickness(x2 - mrkOutYellowMarginOffset, 0, 0, 0);
                //
                selectionBoxMargin = new Thickness(x1, selectionBoxMargin.Top, selectionBoxMargin.Right, selectionBoxMargin.Bottom);
                selectionBoxWidth = x2 - x1;
                //
                selectionHighlightMargin = new Thickness(x1, selectionHighlightMargin.Top, selectionHighlightMargin.Right, selectionHighlightMargin.Bottom);
                selectionHighlightWidth = x2 - x1;
                selectionHighlightHeight = WaveformTimeline.Instance.Height - timelineBarHeight - extractPanelHeight - 4;
                //
                selectionRangeMargin = new Thickness(x1, selectionRangeMargin.Top, selectionRangeMargin.Right, selectionRangeMargin.Bottom);
                selectionRangeWidth = x2 - x1;
                selectionRangeHeight = WaveformTimeline.Instance.Height - timelineBarHeight - extractPanelHeight - 4;
                //
                selectionHighlightVisible = true;
                selectionHighlightBackground = new SolidColorBrush(Avalonia.Media.Color.FromRgb(246, 246, 46), 1);
                selectionHighlightOpacity = .05;
                selectionRangeVisible = true;
                selectionRangeOpacity = .2;
                //
                //                  Start and End bytes corresponding to start and end seconds of marks
                long start_bytes = SecToBytes(startSec, dataBytes, length);
                long end_bytes = SecToBytes(endSec, dataBytes, length);
                if (!_zoomed)
                {
                    _zoomStartBytes = start_bytes;      // Range in bytes of current Waveform Canvas 
                    _zoomEndBytes = end_bytes;          // because zoome is false
                }
                SoundPlayer.Instance.SetPosition(start_bytes);
                mrkEndTime = end_bytes;
                mrkEndTimeSec = endSec;
                mrkStartTimeSec = startSec;
                SoundPlayer.Instance._PausePos = start_bytes;
                bRegionPresent = true;
            }
        }   //  end UpdateZoomRegion_1

        //           ********  Extract buttons  *********
        //
        //      If nNum == -1 this addresses Sum2Mono button (Mono)
        public void SetExtractButtonOpacity(int nNum, double dOpacity)
        {
            // nNum is a 1-based button number, so 1 addresses the first button and nNum must not
            // exceed the button count; -1 instead sets MonoBtnOpacity on the last button. A null
            // or empty button list makes the call do nothing.
            if ((extractChanBtns == null) || (extractChanBtns.Count == 0))
                return;
            if (nNum == -1)
            {
                extractChanBtns[extractChanBtns.Count - 1].MonoBtnOpacity = dOpacity;       // Mono button
                return;
            }
            extractChanBtns[nNum - 1].Opacity = dOpacity;
            //
            // Format extract panels
            //
            if (dOpacity == 1)    // at start of play and loop points modified
            {
                // Only an opacity of exactly 1 reshapes the channel name tags. Every tag gets the
                // width of the longest channel name measured at size 10, plus 5 pixels, so all the
                // tags line up.
                int wide = 0;
                int nCount = Instance!.extractedChans.Count;

                for (int i = 0; i < nCount; i++)
                {
                    int w = (int)Utils.MeasureString(Instance!.extractedChans[i].strChannelName, 10) + 5;
                    if (w > wide)
                        wide = w;
                }

                // The five points outline an 18-pixel-high tag with its point at (0, 9) on the
                // left and its right edge at wide + 21; a name measuring 40 gives wide 45 and a
                // right edge at 66. The same collection instance is assigned to every channel.
                var points = new ObservableCollection<Avalonia.Point>()
                {
                    new Avalonia.Point(0, 9),
                    new Avalonia.Point(8, 0),
                    new Avalonia.Point(wide + 21, 0),
                    new Avalonia.Point(wide + 21, 18),
                    new Avalonia.Point(8, 18)
                };
                for (int i = 0; i < nCount; i++)
                {
                    Instance.extractedChans[i].polyPoints = points;
                    Instance.extractedChans[i].nChannelNameWidth = wide;
                }
            }
        }
        /// <summary>
        /// arg is a 1-based channel button number, or -1 for the mono button; 0 and values below -1
        /// do nothing. Channel clicks act only in the two edit tab states.
        /// </summary>
        public void OnExtractChannelClick(int arg)
        {
            if (arg > 0)    // > -1 singles are catchaRooover channel buttons
            {
                if (MainWindowViewModel.Instance.TabState == TabStateEnum.EditDirty || MainWindowViewModel.Instance.TabState == TabStateEnum.EditNotDirty)  // not if the file is encoding and temp extract copies are being overwritten
                {
                    // Clicking an extracted channel restores the original file when stacking is
                    // off or when it is the only extracted channel. If other channels are still
                    // stacked, its button returns to full opacity and ExtractWaveform is called
                    // for it. A channel not yet extracted is dimmed to 0.4 before the same call.
                    if (extractChanBtns[arg - 1].IsExtracted)
                    {
                        if (!IsStackExtract || (IsStackExtract && extractedChans.Count == 1))
                        {
                            MainWindowViewModel.Instance.RestoreExtractedFile();
                            return;
                        }
                        else
                            SetExtractButtonOpacity(arg, 1);
                    }
                    else
                        SetExtractButtonOpacity(arg, 0.4);
                    //
                    MainWindowViewModel.Instance.ExtractWaveform(Convert.ToString(arg));
                    // clear keyboard entry
                    Utils.LastSpecialKeyDown = Key.None;
                }
            }
            else if (arg == -1)   // Mono Button
            {
                OnMnuSum2Mono_Click();
            }
        }

        private void OnRemoveChannelClick(int arg)
        {
            // LastSpecialKeyDown is set to LeftCtrl only around the ExtractWaveform call, so any
            // check of that shared key state inside it sees Ctrl. It is reset to None afterwards
            // so the setting does not reach later input.
            Utils.LastSpecialKeyDown = Key.LeftCtrl;
            MainWindowViewModel.Instance.ExtractWaveform(Convert.ToString(arg));
            // clear keyboard entry
            Utils.LastSpecialKeyDown = Key.None;
        }
        //
        //          EditNotDirty-state buttons
        //
        private void OnEditButtonsClick(int arg)
        {
            // Only button numbers 3 and 4 act; any other value is ignored.
            if (arg == 3)  // trim
            {
                MainWindowViewModel.Instance.TrimDestructively();
                return;
            }
            if (arg == 4)  // delete
            {
                MainWindowViewModel.Instance.DelSelectedRegion();
                return;
            }
        }
        //
    } // end class WaveformViewModel
} // end namespace elvezo.ViewModels.Tools
