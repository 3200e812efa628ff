using Avalonia.Collections;
using Avalonia.Media;
using elvezo.ViewModels.Documents;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Avalonia.Controls;
using System.Threading.Tasks;
using ReactiveUI;
using System.Reactive;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Avalonia.Threading;
using Avalonia;
using Avalonia.Layout;
using elvezo.Controls;
using Dock.Model.Mvvm.Controls;
using elvezo.Models.Tools;
using elvezo.WPFSoundVisualizationLib;
using elvezo.Views.Tools;
using Un4seen.Bass;
using Un4seen.Bass.AddOn.Mix;
using LogEventType = elvezo.Helper.LogEventType;
using TagLib.Flac;
using elvezo.Models;
using elvezo.Chunks.Writers;
using Newtonsoft.Json;
using Avalonia.Controls.Shapes;
using Ellipse = Avalonia.Controls.Shapes.Ellipse;
using Path = System.IO.Path;
using Usb.Events;
using Avalonia.VisualTree;
using System.Diagnostics.Eventing.Reader;
using elvezo.Model.Enum;
using elvezo.Model.Services;
using elvezo.Services;
using Svg;
using static elvezo.ViewModels.Documents.ResultsViewModel;
using FlacLibSharp;
using static elvezo.WPFSoundVisualizationLib.WaveformTimeline;
using static System.Math;
using System.Diagnostics.Metrics;
using Avalonia.Input.TextInput;
using Avalonia.Rendering.Composition;
using Avalonia.Input;
using File = System.IO.File;
using Avalonia.Controls.ApplicationLifetimes;
using static elvezo.ViewModels.Tools.WaveformViewModel;
using Avalonia.Media.Imaging;

namespace elvezo.ViewModels.Tools
{
    public partial class WaveformViewModel : Tool
    {
        private void SkipSilence(long x, long y)
        {
            if (IsSkipSilenceEnabled && !_zoomed && !MainWindowViewModel.Instance.IsWwiseRecall)
            {
                bool bisPlaying = SoundPlayer.Instance._ManualSeekActive;
                if (bisPlaying)
                    return;

                SoundViewModel Item = MainWindowViewModel.Instance.SelectedSound;
                if (x == y) return;
                if (Item == null) return;
                long threshold = Item.sample_rate.GetValueOrDefault(48000)
                    * Item.channels.GetValueOrDefault(2)
                    * 2
                    / 4;
                bool bPass = x > threshold;
                Utils.DeepLogWrite($"SS: SkipSilence - x={x}, threshold={threshold}, passes={bPass}, isUncompressed={Utils.isUnCompressedFile(Item.filename)}");
                if (Utils.isUnCompressedFile(Item.filename) && bPass)
                {
                    SoundPlayer.Instance._SkipSilencePos = x;
                    Utils.DeepLogWrite($"SS: SkipSilence - SET _SkipSilencePos={x}");
                    if (SoundPlayer.Instance.Streams[0] != 0 &&
                        BassMix.BASS_Mixer_ChannelGetPosition((int)SoundPlayer.Instance.Streams[0]) < x)
                    {
                        SoundPlayer.Instance.SetPosition(x);
                    }
                }
                else if (SoundPlayer.Instance._SkipSilencePos > 0)
                {
                    Utils.DeepLogWrite($"SS: SkipSilence - CLEARING leftover _SkipSilencePos={SoundPlayer.Instance._SkipSilencePos}");
                    SoundPlayer.Instance._SkipSilencePos = 0;
                }

                if (y - x > 55000) mrkEndTime = y;
                else mrkEndTime = -1;
            }
            else mrkEndTime = -1;
        }

        public void OnGrdWaveform_MenuOpened()
        {
            IsMnuTrimFileActive = false;
            if (_zoomed || mrkInYellowVisible)
            {
                if (SoundPlayer.Instance._IsSplitFiles == false)
                {
                    IsMnuTrimFileActive = true;
                }
            }
            IsMnuOverwriteEditActive = false;
            if (Instance.bShowSaveBtns)
            {
                IsMnuOverwriteEditActive = true;
            }
            if (SoundPlayer.Instance._IsSplitFiles)
                TxtOverwriteBtn = "Mash & Replace";
            else
                TxtOverwriteBtn = "Overwrite Edited File";

            if (MainWindowViewModel.Instance.Version > VersionControl.SIMPLE)
                AddMarkerMenu.IsVisible = true;
            else
                AddMarkerMenu.IsVisible = false;

            if (MainWindowViewModel.Instance.Version == VersionControl.OMNI)
                ReverseFileMenu.IsVisible = true;
            else
                ReverseFileMenu.IsVisible = false;
        }



        public void DrawSyncPoint()
        {
            SoundViewModel currentItem = MainWindowViewModel.Instance.SelectedSound;
            if (currentItem == null)
                return;
            long sync;
            if (MainWindowViewModel.Instance.TabState == TabStateEnum.TagList &&
                MainWindowViewModel.Instance.Version == VersionControl.OMNI)
            {
                lock (DetailsViewModel.Instance.DetailsItem)
                {
                    var DetailItems = DetailsViewModel.Instance.DetailsItem;
                    foreach (var item in DetailItems)
                    {
                        if (item.field != null && item.value != null)
                        {
                            var field = item.field;
                            var value = item.value.ToString();
                            int j = field.CompareTo("Sync Point");
                            if (j == 0)
                            {
                                if (long.TryParse(value, out long svalue))
                                    currentItem.sync_point = svalue;
                                else
                                    currentItem.sync_point = 0;
                                break;
                            }
                        }
                    }
                }
            }
            sync = currentItem.sync_point.Value;
            if (Instance.syncPointList.Count > 0)
            {
                sync = Instance.syncPointList.Last();
            }
            if (!_zoomed && sync > 1500 || Instance.syncPointList.Count > 0 && sync > 0)
            {
                if (MainWindowViewModel.Instance.Version == VersionControl.OMNI)
                {

                    if (IsExtracted || MainWindowViewModel.Instance.IsReversed)
                        return;
                    if (mrkInYellowVisible == false && mrkOutYellowVisible == false)
                    {
                        SoundPlayer.Instance._PausePos = sync * (currentItem.channels.Value * 2);
                    }
                    double wfWidth = 0;
                    long totalSampleCount = 0;
                    if (SoundPlayer.Instance.Streams[0] != 0)
                    {
                        totalSampleCount = Bass.BASS_ChannelGetLength(SoundPlayer.Instance.Streams[0]);
                    }
                    else
                    {
                        var s = Bass.BASS_StreamCreateFile(currentItem.sFullPath, 0, 0, BASSFlag.BASS_STREAM_DECODE | BASSFlag.BASS_STREAM_PRESCAN);
                        totalSampleCount = Bass.BASS_ChannelGetLength(s);
                        if (s != 0)
                            Bass.BASS_StreamFree(s);
                    }
                    wfWidth = totalSampleCount / (WaveformTimeline.Instance.Width - 1);
                    int i = (int)Math.Round(sync * (currentItem.channels.Value * 2) / wfWidth);
                    if (Instance.syncPointList.Count > 0 && frameLengthList.Count > 0)
                    {
                        double scaleFactor = (double)Instance.frameLengthList.Last() * currentItem.channels.Value * 2 / totalSampleCount;
                        i = (int)(i / scaleFactor);
                    }
                    WaveformView.Instance.AddSync(i, elvezoOptions.Instance.WaveformOption.IsHideMarkers);
                }
            }
        }

        public void DrawMarkerControls(int pointNumber, long start, long end, int chans) // start/end in bytes
        {
            try
            {
                ClearMarkerControls();
                if (chans == 0) return;

                if (start == 0 && end == 0)
                {
                    end = MyWaveForm.Instance.TotalSampleCount;
                }

                List<MarkerClass.MarkerStruct> bhMarkers;

                if (Instance.markerHistoryList.Count > 0)
                {
                    bhMarkers = Instance.markerHistoryList.Last();
                }
                else
                {
                    bhMarkers = MyWaveForm.Instance.ListMarker;
                }

                if (bhMarkers == null) return;

                new SolidColorBrush(Color.FromArgb(0xFF, 0xFF, 0xC0, 0x01), 1.0);
                new SolidColorBrush(Color.FromArgb(0xFF, 0x00, 0x00, 0xFF), 1.0);


                double totalHeight = WaveformTimeline.Instance.Height;

                start = start / chans;
                end = end / chans;
                long selStart = end - start;
                double screenWidth = WaveformTimeline.Instance.Width - 1;
                for (int i = 0; i < bhMarkers.Count; i++)
                {
                    MarkerClass.MarkerStruct item;
                    item = new MarkerClass.MarkerStruct();
                    item = bhMarkers[i];
                    double nPos = (double)item.SamplePosition;
                    double sampleLen, loopLen;
                    string txt = item.Text;
                    var ltype = item.LoopType;
                    if (ltype == 0 && nPos == 0 && item.SampleOffset > 0)
                    {
                        nPos = (double)item.SampleOffset;
                    }
                    loopLen = item.LoopLength;
                    sampleLen = (((double)item.SampleCount) / selStart) * screenWidth;
                    loopLen = ((double)loopLen / selStart) * screenWidth;
                    var pos = ((double)(nPos - start) / selStart) * screenWidth;

                    var id = WaveformView.Instance.GetMarkerCount();
                    if (sampleLen == 0 && loopLen == 0)
                    {
                        WaveformView.Instance.AddCueMarker(id, pos, txt, elvezoOptions.Instance.WaveformOption.IsHideMarkers);
                    }
                    else if (ltype == 0)// is a region
                    {
                        double linelen;
                        if (txt.Contains("||"))
                        {
                            int idx = txt.IndexOf("||") + 2;
                            var rtxt = txt.Substring(idx);
                            txt = txt.Substring(0, idx - 2);
                        }

                        if (loopLen == 0) linelen = sampleLen;
                        else linelen = loopLen;
                        WaveformView.Instance.AddRegionMarker(id, pos, linelen, txt, elvezoOptions.Instance.WaveformOption.IsHideMarkers);
                    }
                    else if (ltype == 1)
                    {
                        double linelen;
                        if (txt.Contains("||"))
                        {
                            int idx = txt.IndexOf("||") + 2;
                            var rtxt = txt.Substring(idx);
                            txt = txt.Substring(0, idx - 2);

                        }
                        if (loopLen == 0) linelen = sampleLen;
                        else linelen = loopLen;
                        WaveformView.Instance.AddLoopMarker(id, pos, linelen, txt, elvezoOptions.Instance.WaveformOption.IsHideMarkers);
                    }
                    if (nPos > end || nPos < start) // marker is out of the screen check length
                    {
                        if (ltype == 1)
                        {
                            if ((nPos + item.SampleCount > end || nPos + item.SampleCount < start))
                                WaveformView.Instance.HideMarkerAt(id, true);
                        }
                        else if (item.SampleCount > 0)
                        {
                            if ((nPos + item.SampleCount > end || nPos + item.SampleCount < start))
                                WaveformView.Instance.HideMarkerAt(id, true);
                        }
                        else
                            WaveformView.Instance.HideMarkerAt(id, true);
                    }
                }
                DrawSyncPoint();
            }
            catch
            {   // silence is golden

            }


        }

        public void RemoveMarkerControl(int idx)
        {
            if (RemoveMarker(idx))
            {
                Instance._zoomStartBytes = -1;
                Instance._zoomEndBytes = -1;
            }

        }

        public void SetMarkerTextAt(int id, string text)
        {
            List<string> arg = new List<string>();

            arg.Add(id.ToString());
            arg.Add(text);

            SetMarkerText(arg);

        }

        public void SetMarkerPositionAt(int id, string pos)
        {
            List<string> arg = new List<string>();

            arg.Add(id.ToString());
            arg.Add(pos);
            SetMarkerPosition(arg);
        }

        public void HideMarkers(bool isHide)
        {
            WaveformView.Instance.HideMarkers(isHide);
            if (isHide)
            {
                mrkTriggerVisible = false;
                IsmrkStartVisible = false;
                IsmrkEndVisible = false;
            }
        }


        public void MovePlayHeadToMarker(double sec, double duration, bool option)
        {
            long end = 0;
            bool bIsPausing = SoundPlayer.Instance._IsPaused;
            var currentItem = MainWindowViewModel.Instance.SelectedSound;
            if (SoundPlayer.Instance.Streams[0] == 0)
            {


                if (MainWindowViewModel.Instance.bIsEdited == true && File.Exists(MainWindowViewModel.Instance.sFileWithoutRegionName))
                {
                    SoundPlayer.Instance.Play(MainWindowViewModel.Instance.sFileWithoutRegionName);
                    SoundPlayer.Instance.TogglePausePlay(MainWindowViewModel.Instance.sFileWithoutRegionName);
                }
                else
                {
                    SoundPlayer.Instance.Play(currentItem.sFullPath);
                    SoundPlayer.Instance.TogglePausePlay(currentItem.sFullPath);
                }

            }
            var pos = Bass.BASS_ChannelSeconds2Bytes(SoundPlayer.Instance.Streams[0], sec);

            end = Bass.BASS_ChannelSeconds2Bytes(SoundPlayer.Instance.Streams[0], sec + duration);

            if (duration == 0)
            {
                mrkInYellowVisible = false;
                mrkOutYellowVisible = false;
                selectionHighlightHeight = 0;
                selectionHighlightWidth = 0;
                selectionRangeHeight = 0;
                selectionRangeWidth = 0;
                selectionHighlightVisible = false;
                selectionRangeVisible = false;
                if (_zoomed)
                {
                    if (pos > _zoomStartBytes && pos < _zoomEndBytes)
                    {
                        SoundPlayer.Instance._PausePos = pos;
                        mrkEndTime = -1;
                    }
                    else
                        return;
                }
                else
                {
                    SoundPlayer.Instance._PausePos = pos;
                    mrkEndTime = -1;
                    _zoomStartBytes = -1;
                    _zoomEndBytes = -1;
                }

            }
            else
            {
                mrkInVisible = false;
                mrkOutVisible = false;
                _rangeStart = pos;
                _rangeEnd = end;
                mrkEndTime = end;
                SoundPlayer.Instance._PausePos = pos;
                var screenWidth = WaveformTimeline.Instance.Width - 1;

                double nMrkIn = 0.0, nMrkOut = 0.0;
                if (!_zoomed)
                {
                    nMrkIn = (pos / (MyWaveForm.Instance.TotalSampleCount * 2.0)) * screenWidth;
                    nMrkOut = ((end / (MyWaveForm.Instance.TotalSampleCount * 2.0))) * screenWidth;
                }
                else
                {
                    nMrkIn = ((double)(pos - Instance._zoomStartBytes) / (Instance._zoomEndBytes - Instance._zoomStartBytes)) * screenWidth;
                    nMrkOut = ((double)(end - Instance._zoomStartBytes) / (Instance._zoomEndBytes - Instance._zoomStartBytes)) * screenWidth;

                }

                if (!_zoomed)
                {
                    _zoomStart = MyWaveForm.Instance.GetFramePositionFromX((int)nMrkIn, (int)screenWidth, -1, -1);
                    _zoomEnd = MyWaveForm.Instance.GetFramePositionFromX((int)nMrkOut, (int)screenWidth, -1, -1);
                }
                else
                {
                    int zoomStart = MyWaveForm.Instance.GetFramePositionFromX((int)nMrkIn, (int)screenWidth, _zoomStart, _zoomEnd);
                    int zoomEnd = MyWaveForm.Instance.GetFramePositionFromX((int)nMrkOut, (int)screenWidth, _zoomStart, _zoomEnd);
                    _zoomStart = zoomStart;
                    _zoomEnd = zoomEnd;
                }

                mrkInYellowMargin = new Avalonia.Thickness((int)nMrkIn, 0, 0, 0);
                mrkOutYellowMargin = new Avalonia.Thickness((int)nMrkOut - mrkOutYellowMarginOffset, 0, 0, 0);
                selectionHighlightMargin = new Avalonia.Thickness(nMrkIn, 25, 0, 0);
                selectionRangeMargin = new Avalonia.Thickness(nMrkIn, 25, 0, 0);
                selectionHighlightWidth = nMrkOut - nMrkIn;
                selectionHighlightHeight = WaveformTimeline.Instance.Height - timelineBarHeight - extractPanelHeight - 4;
                selectionRangeWidth = nMrkOut - nMrkIn;
                selectionRangeHeight = WaveformTimeline.Instance.Height - timelineBarHeight - extractPanelHeight - 4;
                selectionHighlightBackground = new SolidColorBrush(Color.FromRgb(246, 246, 46), 1);
                selectionHighlightOpacity = 0.05;
                selectionHighlightVisible = true;
                selectionRangeVisible = true;
                selectionRangeOpacity = 0.2;
                mrkTriggerVisible = false;

                if (!_zoomed)
                {
                    _zoomStartBytes = pos;
                    _zoomEndBytes = end;
                }
                _zoomStartBytesForYellowMarker = pos;
                _zoomEndBytesForYellowMarker = end;
                InfoStripViewModel.Instance.MyWFUpdateStartEndLength(false);
                bRegionPresent = true;
                mrkInYellowVisible = true;
                mrkOutYellowVisible = true;
                if ((nMrkOut - nMrkIn) < 60)
                    CenterDnDWidth = nMrkOut - nMrkIn;
                else
                    CenterDnDWidth = 60;
                CenterDnDMaxWidth = nMrkOut - nMrkIn;

                CenterDnDMargin = new Thickness(nMrkIn + (nMrkOut - nMrkIn) / 2 - (CenterDnDWidth / 2), 0, 0, 0);
                CenterDnDMarginOver = new Thickness(nMrkIn + (nMrkOut - nMrkIn) / 2 - (CenterDnDMaxWidth / 2), 0, 0, 0);

            }

            SoundPlayer.Instance.SetPosition(pos);
            MainWindowViewModel.Instance.pos = pos;
            mrkPlayHeadVisible = false;


            SoundPlayer.Instance.Pause();
            if ((option == true || bIsPausing == false) && InfoStripViewModel.Instance.IsAutoPlay)
            {
                SoundPlayer.Instance.Play(currentItem.sFullPath);
                MainWindowViewModel.Instance.DrawPlayHead();
            }
        }

        

        public void UpdateSyncPoint(long syncpoint, SoundViewModel ritem = null, bool bShowMsg = true)
        {
            if (!UserSessionManager.Instance.CanPerformOperation(Model.Enums.OperationType.MetadataEdit))
            {
                var deniedMessage = UserSessionManager.Instance.GetPermissionDeniedMessage(Model.Enums.OperationType.MetadataEdit);
                Utils.ShowInfoMessage(LogEventType.Information, "Permission Denied:", deniedMessage);
                return;
            }

            if (MainWindowViewModel.Instance.TabState != TabStateEnum.ResultsList && MainWindowViewModel.Instance.TabState != TabStateEnum.TagList)
            {
                Utils.SetMark("Results List Or TagList Only", true, false);
                return;
            }
            if (IsHideMarkers)
            {
                Utils.SetMark("Not Allowed When Hide Markers is ON", true, false);
                return;
            }
            if (syncpoint == 0)
            {
                Instance.RemoveMarkerControl(-1);
                MarkersViewModel.Instance.RemoveMarkerItem(-1, true);
            }
            var processByTheSoundViewModel = false;
            if (ritem == null)
            {
                ritem = MainWindowViewModel.Instance.SelectedSound;
            }
            else
            {
                processByTheSoundViewModel = true;
            }
            var DetailItems = DetailsViewModel.Instance.DetailsItem;
            try
            {
                if (!processByTheSoundViewModel)
                {
                    bool b = true;
                    string currentpath = ritem.GetFullPath();
                    if (elvezoOptions.Instance.MainOption.IsEditiXMLEnable)
                    {
                        if (Utils.isAiffFile(currentpath) || Utils.isWaveFile(currentpath))
                        {
                            SoundPlayer.Instance.Stop();
                            using (iXMLTailWriter ixmlWriter = new iXMLTailWriter(MainWindowViewModel.Instance.isLocalCloud))
                            {
                                if (ixmlWriter.Open(currentpath))
                                {
                                    if (Utils.IsFileLocked(currentpath))
                                    {
                                        Utils.ShowMessage(LogEventType.Information, "Marker Writing is Cancelled", "Sorry, The file is using in another process. Please restart and try again.", null, null);
                                        return;
                                    }
                                    ixmlWriter.FillFromDetails(DetailItems);
                                    ixmlWriter.SetSnapPoint(syncpoint.ToString());
                                    b = ixmlWriter.Write();
                                }
                            }
                        }
                    }
                    if (b)
                    {
                        ritem.sync_point = syncpoint;

                        Dispatcher.UIThread.Invoke(() =>
                        {
                            MetadataViewModel.Instance.DisplayMetaChunks(false);
                        });
                        lock (DetailItems)
                        {
                            DetailItems.Clear();
                        }

                        if (MainWindowViewModel.Instance.TabState == TabStateEnum.ResultsList)
                        {
                            SoundViewModel svm = ResultsViewModel.Instance.SelectedSounds[0];
                            svm.sync_point = syncpoint;
                            ResultsViewModel.Instance.FillDetailsPanel(svm, true);
                        }
                        if (MarkersViewModel.Instance != null)
                        {
                            if (syncpoint == 0)
                                MarkersViewModel.Instance.IsSyncExist = false;
                            else
                                MarkersViewModel.Instance.IsSyncExist = true;
                        }

                        SoundPlayer.Instance.Play(currentpath);
                        SoundPlayer.Instance.Pause();
                    }
                }
                else
                {
                    string currentpath = ritem.sFullPath;
                    if (elvezoOptions.Instance.MainOption.IsEditiXMLEnable)
                    {
                        if (Utils.isAiffFile(currentpath) || Utils.isWaveFile(currentpath))
                        {
                            SoundPlayer.Instance.Stop();
                            using (iXMLTailWriter ixmlWriter = new iXMLTailWriter(MainWindowViewModel.Instance.isLocalCloud))
                            {
                                if (ixmlWriter.Open(currentpath))
                                {
                                    ixmlWriter.FillFromDetails(DetailItems);
                                    ixmlWriter.SetSnapPoint(syncpoint.ToString());
                                    ixmlWriter.Write();

                                }
                            }
                            if (syncpoint == 0)
                            {
                                if (MarkersViewModel.Instance != null)
                                    MarkersViewModel.Instance.IsSyncExist = false;
                                if (bShowMsg)
                                    Utils.ShowInfoMessage(LogEventType.Debug, "SyncPoint Removed!");
                            }
                            else
                            {
                                if (MarkersViewModel.Instance != null)
                                    MarkersViewModel.Instance.IsSyncExist = true;
                                if (bShowMsg)
                                    Utils.ShowInfoMessage(LogEventType.Debug, "SyncPoint Set!");
                            }
                            SoundPlayer.Instance.Play(currentpath);
                            SoundPlayer.Instance.Pause();

                        }
                    }
                }
            }
            catch (System.Exception)
            {
                Utils.ShowMessage(LogEventType.Information, "Delete", "Sorry, The file is using in another process. Please restart and try again.", null, null);
            }
        }

        /// <summary>
        /// Clear all waveform overlays: selection, markers, playhead, spectral analysis.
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
            mrkMidiPlayheadVisible = false;
            if (ClearMarkerControls != null)
                ClearMarkerControls.Invoke();
            IsVisibleDragButton = false;
            RectCloudProgressWidth = 0;
            IsRectCloudProgressVisible = false;
            IsCloudLoading = false;

            ClearSpectralAnalysis();
        }

        // === SPECTRAL ANALYSIS OVERLAYS ===

        /// <summary>Current spectral analysis result, or null if not analyzed.</summary>
        public Services.FullAnalysisResult CurrentAnalysis { get => _currentAnalysis; }
        public Services.BassSpectralBridge SpectralBridge { get => _spectralBridge; }

        /// <summary>Toggle spectral centroid overlay on waveform.</summary>
        public bool ShowCentroid
        {
            get => _showCentroid;
            set { SetProperty(ref _showCentroid, value); UpdateOverlayToggles(); }
        }

        /// <summary>Toggle energy bands overlay on waveform.</summary>
        public bool ShowBands
        {
            get => _showBands;
            set { SetProperty(ref _showBands, value); UpdateOverlayToggles(); }
        }

        /// <summary>Toggle onset markers overlay on waveform.</summary>
        public bool ShowOnsets
        {
            get => _showOnsets;
            set { SetProperty(ref _showOnsets, value); UpdateOverlayToggles(); }
        }

        /// <summary>Toggle dominant frequency overlay on waveform.</summary>
        public bool ShowPeakFreq
        {
            get => _showPeakFreq;
            set { SetProperty(ref _showPeakFreq, value); UpdateOverlayToggles(); }
        }

        /// <summary>Toggle crest factor overlay on waveform.</summary>
        public bool ShowCrest
        {
            get => _showCrest;
            set { SetProperty(ref _showCrest, value); UpdateOverlayToggles(); }
        }

        /// <summary>Toggle rolling LUFS overlay on waveform.</summary>
        public bool ShowLoudness
        {
            get => _showLoudness;
            set { SetProperty(ref _showLoudness, value); UpdateOverlayToggles(); }
        }

        /// <summary>Toggle spectral flatness overlay on waveform.</summary>
        public bool ShowFlatness
        {
            get => _showFlatness;
            set { SetProperty(ref _showFlatness, value); UpdateOverlayToggles(); }
        }

        /// <summary>Toggle spectral rolloff overlay on waveform.</summary>
        public bool ShowRolloff
        {
            get => _showRolloff;
            set { SetProperty(ref _showRolloff, value); UpdateOverlayToggles(); }
        }

        /// <summary>Toggle zero-crossing rate overlay on waveform.</summary>
        public bool ShowZCR
        {
            get => _showZCR;
            set { SetProperty(ref _showZCR, value); UpdateOverlayToggles(); }
        }

        /// <summary>Toggle spectrogram overlay on waveform.</summary>
        public bool ShowSpectrogram
        {
            get => _showSpectrogram;
            set
            {
                SetProperty(ref _showSpectrogram, value);
                UpdateSpectrogramDisplay();
            }
        }

        /// <summary>Toggle real-time consolidated FFT overlay on waveform.</summary>
        public bool ShowRealtimeFFT
        {
            get => _showRealtimeFFT;
            set
            {
                SetProperty(ref _showRealtimeFFT, value);
                var waveformCanvas = WaveformTimeline.Instance?.waveformCanvas;
                if (waveformCanvas != null)
                {
                    waveformCanvas.showRealtimeFFT = value;
                }

                // Activate realtime FFT in the render-thread metering pipeline (no UI thread needed)
                Services.RealTimeMeterService.Instance.SetWaveformOverlayActive(value);

                if (value)
                {
                    // Subscribe to meter data updates to refresh waveform
                    Services.RealTimeMeterService.Instance.MeterDataUpdated -= OnMeterDataUpdated;
                    Services.RealTimeMeterService.Instance.MeterDataUpdated += OnMeterDataUpdated;
                }
                else
                {
                    Services.RealTimeMeterService.Instance.MeterDataUpdated -= OnMeterDataUpdated;
                    Dispatcher.UIThread.InvokeAsync(() => waveformCanvas?.InvalidateVisual());
                }
            }
        }

        /// <summary>Opacity of the FFT overlay (0=transparent, 255=opaque).</summary>
        public byte RealtimeFFTOpacity
        {
            get => _realtimeFFTOpacity;
            set
            {
                SetProperty(ref _realtimeFFTOpacity, value);
                var waveformCanvas = WaveformTimeline.Instance?.waveformCanvas;
                if (waveformCanvas != null)
                {
                    waveformCanvas.realtimeFFTOpacity = value;
                    Dispatcher.UIThread.InvokeAsync(() => waveformCanvas.InvalidateVisual());
                }
            }
        }

        private void OnMeterDataUpdated()
        {
            var waveformCanvas = WaveformTimeline.Instance?.waveformCanvas;
            if (waveformCanvas != null && _showRealtimeFFT)
            {
                Dispatcher.UIThread.InvokeAsync(() => waveformCanvas.InvalidateVisual());
            }
        }

        /// <summary>Any overlay currently enabled.</summary>
        private bool AnyOverlayEnabled =>
            _showCentroid || _showBands || _showOnsets ||
            _showPeakFreq || _showCrest || _showLoudness ||
            _showFlatness || _showRolloff || _showZCR || _showSpectrogram;

        /// <summary>Update all overlay properties on the MeteringOverlayRenderer.</summary>
        private void UpdateOverlayToggles()
        {
            var waveformCanvas = WaveformTimeline.Instance?.waveformCanvas;

            // Create meteringOverlay on demand if user wants to enable an overlay
            if (AnyOverlayEnabled && waveformCanvas != null && waveformCanvas.meteringOverlay == null)
            {
                waveformCanvas.meteringOverlay = new MeteringOverlayRenderer();
            }

            if (waveformCanvas?.meteringOverlay == null) return;

            waveformCanvas.meteringOverlay.ShowSpectralCentroid = _showCentroid;
            waveformCanvas.meteringOverlay.ShowEnergyBands = _showBands;
            waveformCanvas.meteringOverlay.ShowOnsets = _showOnsets;
            waveformCanvas.meteringOverlay.ShowPeakFrequency = _showPeakFreq;
            waveformCanvas.meteringOverlay.ShowCrestFactor = _showCrest;
            waveformCanvas.meteringOverlay.ShowLoudness = _showLoudness;
            waveformCanvas.meteringOverlay.ShowSpectralFlatness = _showFlatness;
            waveformCanvas.meteringOverlay.ShowSpectralRolloff = _showRolloff;
            waveformCanvas.meteringOverlay.ShowZeroCrossingRate = _showZCR;

            // Trigger spectral analysis if any overlay enabled and not yet computed
            if (AnyOverlayEnabled && _currentAnalysis == null)
            {
                var analysisPath = GetAnalysisFilePath();
                if (!string.IsNullOrEmpty(analysisPath))
                {
                    _ = Task.Run(() => RunSpectralAnalysis(analysisPath));
                }
            }

            Dispatcher.UIThread.InvokeAsync(() =>
                waveformCanvas?.InvalidateVisual());
        }

        private string GetAnalysisFilePath()
        {
            var svm = ResultsViewModel.Instance?.SelectedSound;
            if (svm == null) return null;
            if (svm.is_split == -2 && svm.SplitSounds?.Count > 0)
            {
                var splitPath = svm.SplitSounds[0].GetFullPath();
                if (!string.IsNullOrEmpty(splitPath)) return splitPath;
            }
            return svm.sFullPath;
        }

    }
}
