using Avalonia.Controls;
using FluentAvalonia.UI.Controls;
using Un4seen.Bass;
using CommunityToolkit;
using System;
using System.Collections.Generic;
using System.Timers;
using System.Collections.Immutable;
using Timer = System.Timers.Timer;
using System.IO;
using System.Collections.ObjectModel;
using Avalonia.Media;
using Avalonia.Interactivity;
using System.Threading;
using elvezo.ViewModels.Documents;
using Avalonia.Threading;
using Dock.Model.Controls;
using Dock.Model.Core;
using Dock.Model.Mvvm.Controls;
using Avalonia.Layout;
using elvezo.WPFSoundVisualizationLib;
using elvezo.Services;
using elvezo.Models;
using elvezo.Chunks.Writers;
using elvezo.Tcp;
using ReactiveUI;
using Avalonia;
namespace elvezo.ViewModels.Tools
{
    public partial class WaveformViewModel : Tool
    {
        /// <summary>
        /// Moves the playhead to a marker at sec seconds. A zero duration is a point marker and
        /// clears any region; a nonzero duration selects the span sec..sec+duration and draws it.
        /// Playback resumes only when auto-play is on and the player was not paused or option
        /// forces it.
        /// </summary>
        public void MovePlayHeadToMarker(double sec, double duration, bool option)
        {
            long endPos = 0;
            // Captured before any Play or Pause below, so the auto-play decision at the end
            // reflects the state the user left the player in.
            bool state = SoundPlayer.Instance._IsPaused;
            SoundViewModel ritem = MainWindowViewModel.Instance.GetFileInfo();

            // With no stream open, Bass cannot convert seconds to bytes, so a stream is opened and
            // then toggled to paused before any position math.
            if (SoundPlayer.Instance.Streams[0] == 0)
            {
                // An edited file is played from its region-free copy when that copy exists on
                // disk; otherwise the original path is used.
                if (MainWindowViewModel.Instance.bIsEdited && File.Exists(MainWindowViewModel.Instance.sFileWithoutRegionName))
                {
                    SoundPlayer.Instance.Play(MainWindowViewModel.Instance.sFileWithoutRegionName);
                    SoundPlayer.Instance.TogglePausePlay(MainWindowViewModel.Instance.sFileWithoutRegionName);
                }
                else
                {
                    SoundPlayer.Instance.Play(ritem.sFullPath);
                    SoundPlayer.Instance.TogglePausePlay(ritem.sFullPath);
                }
            }

            // Positions are byte offsets in the stream, not seconds; every comparison with the
            // zoom bounds below is in bytes.
            long startPos = Bass.BASS_ChannelSeconds2Bytes(SoundPlayer.Instance.Streams[0], sec);
            endPos = Bass.BASS_ChannelSeconds2Bytes(SoundPlayer.Instance.Streams[0], sec + duration);

            // Point marker: hide all region visuals so a previous selection does not stay on
            // screen.
            if (duration == 0)
            {
                mrkInYellowVisible = false;
                mrkOutYellowVisible = false;
                selectionHighlightHeight = 0.0;
                selectionHighlightWidth = 0.0;
                selectionRangeHeight = 0.0;
                selectionRangeWidth = 0.0;
                selectionHighlightVisible = false;
                selectionRangeVisible = false;

                // enhancement 8
                if (_zoomed)
                {
                    //check to see if it's within the region
                    if (startPos > _zoomStartBytes && startPos < _zoomEndBytes)
                    {
                        SoundPlayer.Instance._PausePos = startPos;
                        mrkEndTime = -1;
                    }
                    else
                    {
                        // When zoomed, a point outside the visible byte window (bounds excluded)
                        // is ignored entirely; the playhead is not moved and playback state is
                        // untouched.
                        return;
                    }
                }
                else
                {
                    SoundPlayer.Instance._PausePos = startPos;
                    // -1 marks "no end time" for the playhead, and -1 zoom bytes mark "no zoom
                    // window" when not zoomed.
                    mrkEndTime = -1;
                    _zoomStartBytes = -1;
                    _zoomEndBytes = -1;                    
                }
            }
            else
            {
                mrkInVisible = false;
                mrkOutVisible = false;
                _rangeStart = startPos;
                _rangeEnd = endPos;
                mrkEndTime = endPos;
                SoundPlayer.Instance._PausePos = startPos;

                // One pixel is taken off the timeline width so that the end of the file maps to
                // the last drawable column.
                double width = WaveformTimeline.Instance.Width - 1;
                double x1 = 0;
                double x2 = 0;
                
                if (_zoomed == false)
                {
                    // TotalSampleCount * 2.0 is used as the byte length of the whole file.
                    // Example: 1,000,000 samples, startPos 500,000 and width 999 gives x1 = 0.25 *
                    // 999 = 249.75.
                    x1 = (startPos / (MyWaveForm.Instance.TotalSampleCount * 2.0)) * width;
                    x2 = (endPos / (MyWaveForm.Instance.TotalSampleCount * 2.0)) * width;
                }
                else
                {
                    // translate time back to zoomed view wave form window
                    x1 = ((double)(startPos - Instance._zoomStartBytes) / (double)(Instance._zoomEndBytes - Instance._zoomStartBytes)) * width;
                    x2 = ((double)(endPos - Instance._zoomStartBytes) / (double)(Instance._zoomEndBytes - Instance._zoomStartBytes)) * width;
                }

                if (_zoomed == false)
                {
                    // Outside zoom, -1,-1 tells GetFramePositionFromX to map over the whole
                    // waveform; inside zoom the current frame window is passed so the new frames
                    // stay relative to it.
                    _zoomStart = MyWaveForm.Instance.GetFramePositionFromX((int)x1, (int)width, -1, -1);
                    _zoomEnd = MyWaveForm.Instance.GetFramePositionFromX((int)x2, (int)width, -1, -1);
                }
                else
                {
                    // Both frames are computed from the old window before either is assigned,
                    // because pos2 depends on the old _zoomStart and _zoomEnd.
                    int pos1 = MyWaveForm.Instance.GetFramePositionFromX((int)x1, (int)width, _zoomStart, _zoomEnd);
                    int pos2 = MyWaveForm.Instance.GetFramePositionFromX((int)x2, (int)width, _zoomStart, _zoomEnd);
                    _zoomStart = pos1;
                    _zoomEnd = pos2;
                }

                // no matter zoomed or not, yellow marks are always tracking the start and end.
                // and x1 and x2 basing on the zoomed view.
                mrkInYellowMargin = new Thickness((int)x1, 0, 0, 0);
                // The out marker is shifted left by its own offset so its visual edge sits on x2
                // rather than starting there.
                mrkOutYellowMargin = new Thickness((int)x2 - mrkOutYellowMarginOffset, 0, 0, 0);

                selectionHighlightMargin = new Thickness(x1, 25, 0, 0);
                selectionRangeMargin = new Thickness(x1, 25, 0, 0);
                selectionHighlightWidth = x2 - x1;
                // The highlight fills the panel below a fixed top of 25 px, minus the timeline
                // bar, the extract panel and a 4 px margin.
                selectionHighlightHeight = WaveformTimeline.Instance.Height - timelineBarHeight - extractPanelHeight - 4;
                selectionRangeWidth = x2 - x1;
                selectionRangeHeight = WaveformTimeline.Instance.Height - timelineBarHeight- extractPanelHeight - 4;
                selectionHighlightBackground = new SolidColorBrush(Color.FromRgb(246, 246, 46), 1);
                selectionHighlightOpacity = 0.05;
                selectionHighlightVisible = true;
                selectionRangeVisible = true;
                selectionRangeOpacity = 0.2;
                mrkTriggerVisible = false;

                // The zoom window is only redefined from the selection when not zoomed already;
                // inside zoom it keeps the current view bounds.
                if (_zoomed == false)
                {
                    _zoomStartBytes = startPos;
                    _zoomEndBytes = endPos;
                }
                
                // The yellow markers always track the selected bytes, even when the zoom window
                // stays unchanged.
                _zoomStartBytesForYellowMarker = startPos;
                _zoomEndBytesForYellowMarker = endPos;

                // Trigger the wavefile length info panel
                InfoStripViewModel.Instance.MyWFUpdateStartEndLength(false);
                bRegionPresent = true;
                mrkInYellowVisible = true;
                mrkOutYellowVisible = true;

                // The centre drag handle shrinks to the region width when the region is narrower
                // than the handle, and otherwise goes back to 60 px. Example: width 40 with handle
                // 60 gives 40; width 200 gives 60.
                if ((x2-x1) < CenterDnDWidth)
                {
                    CenterDnDWidth = (x2 - x1);
                }
                else
                {
                    CenterDnDWidth = 60;
                }

                CenterDnDMaxWidth = (x2 - x1);
                // Both margins centre their element on the region midpoint: one for the handle
                // width, one for the full region width.
                CenterDnDMargin = new Thickness(x1 + ((x2-x1)/2)- (CenterDnDWidth/2),0,0, 2);
                CenterDnDMarginOver = new Thickness(x1 + ((x2 - x1) / 2) - (CenterDnDMaxWidth / 2), 0, 0, 2);
            }

            // The seek is followed by an unconditional Pause, so the playhead rests at startPos
            // unless auto-play restarts it below.
            SoundPlayer.Instance.SetPosition(startPos);

            //draw playhead handler
            MainWindowViewModel.Instance.pos = startPos;

            mrkPlayHeadVisible = false;

            SoundPlayer.Instance.Pause();

            if ((state == false || option == true) && InfoStripViewModel.Instance.IsAutoPlay == true)
            {
                SoundPlayer.Instance.Play(ritem.sFullPath);
                MainWindowViewModel.Instance.DrawPlayHead();
            }
        }

        private void OnDisableWaveformZoomClick(object s, RoutedEventArgs e) => IsDisableZoom = DisableWaveformZoom.IsChecked;

        private void OnHideMarkerClick(object s, RoutedEventArgs e) => IsHideMarkers = HideMarker.IsChecked;

        private void OnAutoWriteClick(object s, RoutedEventArgs e) => IsAutoWrite = AutoWrite.IsChecked;

        private void OnUseWaveformCachingClick(object s, RoutedEventArgs e) => IsUseCaching = UseWaveformCaching.IsChecked;

        private void OnAutoGainWaveformClick(object s, RoutedEventArgs e) => IsAutoGain = AutoGainWaveform.IsChecked;

        private void OnSkipSilenceMenuClick(object s, RoutedEventArgs e) => IsSkipSilenceEnabled = SkipSilenceMenu.IsChecked;

        /// <summary>
        /// Writes syncpoint (a byte position; 0 removes it) into the iXML tail of WAV/AIFF files.
        /// Allowed only on the results list or tag edit tabs and only while markers are shown. A
        /// null ritem means the current file with a details-panel refresh; a given ritem takes the
        /// quiet path that can show a confirmation.
        /// </summary>
        public void UpdateSyncPoint(long syncpoint, SoundViewModel? ritem, bool bShowMsg)
        {
            if (MainWindowViewModel.Instance.TabState != Model.Enum.TabStateEnum.ResultsList && MainWindowViewModel.Instance.TabState != Model.Enum.TabStateEnum.TAG_EDIT)
            {
                Utils.SetMark("Results List Or TagList Only", true, false);
                return;
            }
            
            if (IsHideMarkers)
            {
                Utils.SetMark("Not Allowed When Hide Markers is ON", true, false);
                return;
            }

            // delete syncpoint in waveform
            if (syncpoint == 0) 
            {
                Instance.RemoveMarkerControl(-1);
                MarkersViewModel.Instance.RemoveMarkerItem(-1, true);
            }
          
            bool isPlayingPlay = false;
            
            if (ritem == null)
            {
                ritem = MainWindowViewModel.Instance.GetFileInfo();
            }
            else
            { 
                isPlayingPlay = true; 
            }

            ObservableCollection<elvezo.Models.Tools.DetailPanelModel> dContents = DetailsViewModel.Instance.DetailsItem;

            try
            {
                // On this path a write that does not happen (option off or not WAV/AIFF) leaves
                // bResult true, so in-memory state and the UI are still updated.
                if (isPlayingPlay == false)
                {

                    bool bResult = true;
                    string path = ritem.GetFullPath();

                        if (elvezoOptions.Instance.MainOption.IsEditiXMLEnable == true)
                        { 
                                if (Utils.isAiffFile(path) || Utils.isWaveFile(path))
                                {
                                    // The player is stopped first so it releases its handle on the
                                    // file before the writer opens it.
                                    SoundPlayer.Instance.Stop();

                                    using (iXMLTailWriter iWriter = new iXMLTailWriter(MainWindowViewModel.Instance.isLocalCloud))
                                    {
                                        if (iWriter.Open(path))
                                        {
                                            // The check runs after Open succeeds; returning here
                                            // leaves the in-memory sync point unchanged and does
                                            // not reopen the player.
                                            if (Utils.IsFileLocked(path))
                                            {
                                                Utils.ShowMessage(Helper.LogEventType.CriticalError, "Marker Writing is Cancelled", "Sorry, The file is using in another process. Please restart and try again.");
                                                return;
                                            }
                                            // The tail is rebuilt from the current details
                                            // contents plus the snap point, so the details panel
                                            // must still hold this file's data here.
                                            iWriter.FillFromDetails(dContents);

                                            iWriter.SetSnapPoint(syncpoint.ToString());
                                            bResult = iWriter.Write();
                                        }
                                    }
                                }
                        }

                    if (bResult == true)
                    {
                        // Syncpoint or pitch shift in Markeritem => saved on different style as other Markeritems
                        ritem.sync_point = syncpoint;
                        // Metadata display is marshalled to the UI thread because this method may
                        // run off it.
                        Dispatcher.UIThread.Invoke(() =>
                        {
                            MetadataViewModel.Instance.DisplayMetaChunks(false);
                        });
                            
                        // Details are cleared under a lock on the collection and then refilled
                        // from the first selected result. This assumes at least one result is
                        // selected.
                        lock (dContents)
                        {
                            dContents.Clear();
                        }

                        if (MainWindowViewModel.Instance.TabState == Model.Enum.TabStateEnum.ResultsList)
                        {
                            SoundViewModel sViewModel = ResultsViewModel.Instance.SelectedSounds[0];
                            sViewModel.sync_point = syncpoint;
                            ResultsViewModel.Instance.FillDetailsPanel(sViewModel, true);
                        }

                        if (MarkersViewModel.Instance != null)
                        {
                            if (syncpoint == 0)
                            {
                                MarkersViewModel.Instance.IsSyncExist = false;
                            }
                            else
                            {
                                MarkersViewModel.Instance.IsSyncExist = true;
                            }
                        }
                                                    
                        // Reopens the stream after the earlier Stop and leaves it paused.
                        SoundPlayer.Instance.Play(path);
                        SoundPlayer.Instance.Pause();
                    }
                }
                else
                {
                    bool bResult = true;
                    string path = ritem.sFullPath;
                    {
                        if (elvezoOptions.Instance.MainOption.IsEditiXMLEnable == true)
                        { 
                                if (Utils.isAiffFile(path) || Utils.isWaveFile(path))
                                {
                                    SoundPlayer.Instance.Stop();
                                        
                                    using (iXMLTailWriter iWriter = new iXMLTailWriter(MainWindowViewModel.Instance.isLocalCloud))
                                    {
                                        if (iWriter.Open(path))
                                        {
                                            iWriter.FillFromDetails(dContents);
                                            iWriter.SetSnapPoint(syncpoint.ToString());
                                            bResult = iWriter.Write();
                                        }
                                    }

                                    // On this path IsSyncExist and the message follow the
                                    // requested sync point whatever the write result was.
                                    if (syncpoint == 0)
                                    {
                                        if (MarkersViewModel.Instance != null)
                                        {
                                            MarkersViewModel.Instance.IsSyncExist = false;
                                        }
                                        if (bShowMsg)
                                        {
                                            Utils.ShowInfoMessage(Helper.LogEventType.Information, "SyncPoint Removed!", "", 0, false, true);
                                        }
                                    }
                                    else
                                    {
                                        if (MarkersViewModel.Instance != null)
                                        {
                                            MarkersViewModel.Instance.IsSyncExist = true;
                                        }
                                        if (bShowMsg)
                                        {
                                            Utils.ShowInfoMessage(Helper.LogEventType.Information, "SyncPoint Set!", "", 0, false, true);
                                        }

                                    }
                                    
                                    SoundPlayer.Instance.Play(path);
                                    SoundPlayer.Instance.Pause();
                                }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Any exception, including one from the writer, is reported as the file being in
                // use.
                Utils.ShowMessage(elvezo.Helper.LogEventType.CriticalError, "Delete",
                                  "Sorry, The file is using in another process. Please restart and try again.");
            }
        }

        /// <summary>
        /// Hides every overlay, marker and cloud-progress element on the waveform; marker controls
        /// are removed through the callback when one is set.
        /// </summary>
        public void ClearAllWaveformObjects()
        {
            selectionBoxVisible = false;
            selectionHighlightVisible = false;
            selectionRangeVisible = false;
            RegionLengthLabelVisible = false;
            mrkOutYellowVisible = false;
            mrkInYellowVisible = false;
            mrkInVisible = false;
            mrkOutVisible = false;
            IsmrkStartVisible = false;
            IsmrkEndVisible = false;
            mrkPlayHeadVisible = false;
            mrkTriggerVisible = false;

            //Remove any markers controls on the UI
            if (ClearMarkerControls != null)
                ClearMarkerControls();

            // enhancement 13
            IsVisibleDragButton = false;
            RectCloudProgressWidth = 0;
            IsRectCloudProgressVisible = false;


        }

        /// <summary>
        /// Clears the drawn waveform and all markers before the file is read, then shows a reading
        /// notice.
        /// </summary>
        private void PrepareWaveformReading()
        {
            WaveformTimelineViewModel.Instance.ClearWaveForm.Invoke();
            MainWindowViewModel.Instance.ClearAllMarkers();
            WaveformInfo = "Reading File...";
            bShowWaveformInfo = true;
        }

        private void ShowWaveformTempWheel()
        {
            makeWaveformTempWheel();
        }
    }
}
