using System;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Reactive.Concurrency;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using ReactiveUI;
using Un4seen.Bass;
using Un4seen.Bass.AddOn.Mix;
using Un4seen.BassWasapi;
using elvezo.Helper;
using elvezo.Model.Enum;
using elvezo.Models.NodeTree;
using elvezo.Services;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Tools;
using elvezo.WPFSoundVisualizationLib;

namespace elvezo.ViewModels;

public partial class MainWindowViewModel : ReactiveObject
{
    //LAZY LOAD HQ WF FROM CLOUD OR GET NEW SOUND
    public async void DownloadWFAsync(HttpClient httpClient, string cloudWF, string sCachePath, SoundViewModel? ritem)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(cloudWF));
            request.Headers.Add("Connection", "Keep-Alive");

            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));

            var response = await httpClient.SendAsync(request, cts.Token);

            response.EnsureSuccessStatusCode();

            await using (var fileStream = new FileStream(sCachePath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                await response.Content.CopyToAsync(fileStream, cts.Token);
            }

            var ritemCurrent = GetFileInfo();

            WaveformEngine WFE = WaveformEngine.Instance;
            bool bCacheDrawing = WFE.checkCacheDrawing(sCachePath, true);

            if (IsUnPurchasedCP)
            {
                WFE.SetColor("Gray");
            }
            else
            {
                WFE.SetColor("Cloud");
            }

            Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
            {
                if (bCacheDrawing)
                {
                    WFE.OpenFile(sCachePath, bCacheDrawing, false, _WaveformOption.IsAutoGainWavefrom, false);
                    return;
                }

                string fileToRead = "";
                if (ritemCurrent.sFolder.StartsWith("http"))
                {
                    fileToRead = ritemCurrent.sFolder + (ritemCurrent.sFolder.EndsWith("/") ? "" : "/") + ritemCurrent.sFilenameOnly + ritemCurrent.sExtension;
                }
                else
                {
                    fileToRead = ritemCurrent.sFolder + "\\" + ritemCurrent.sFilenameOnly + ritemCurrent.sExtension;
                }

                WFE.OpenFile(fileToRead, bCacheDrawing, false, _WaveformOption.IsAutoGainWavefrom, false);
                return;
            });
        }
        catch (OperationCanceledException)
        {
            // Timeout (5 seconds) - fallback to local file
            Utils.DeepLogWrite($"DownloadWFAsync: Request timed out after 5 seconds for URL: {cloudWF}");

            WaveformEngine WFE = WaveformEngine.Instance;
            if (IsUnPurchasedCP)
            {
                WFE.SetColor("Gray");
            }
            else
            {
                WFE.SetColor("Cloud");
            }

            if (!string.IsNullOrEmpty(ritem?.sFullPath))
            {
                WFE.OpenFile(ritem.sFullPath, false, false, _WaveformOption.IsAutoGainWavefrom, false);
            }
        }
        catch (Exception ex)
        {
            Utils.DeepLogWrite($"DownloadWFAsync: Error downloading from {cloudWF} - {ex.Message}");
            
            WaveformEngine WFE = WaveformEngine.Instance;
            if (IsUnPurchasedCP)
            {
                WFE.SetColor("Gray");
            }
            else
            {
                WFE.SetColor("Cloud");
            }

            if (!string.IsNullOrEmpty(ritem?.sFullPath))
            {
                WFE.OpenFile(ritem.sFullPath, false, false, _WaveformOption.IsAutoGainWavefrom, false);
            }
        }
    }

    //LAZY LOAD HQ WF COMPLETED FROM CLOUD OR GET NEW SOUND
    public void DownloadCacheFileCompleted(object? sender, AsyncCompletedEventArgs e)
    {
        //INFO
        SoundViewModel ritem = GetFileInfo();

        //DISPOSE TO KEEP FROM BEING LOCKED
        wc.Dispose();

        //LOAD PEAKS
        WaveformEngine WFE = WaveformEngine.Instance;
        bool bCacheDrawing = WFE.checkCacheDrawing(sCachePath, true);

        //SET COLORS
        if (IsUnPurchasedCP)
        {
            WFE.SetColor("Gray");
        }
        else
        {
            WFE.SetColor("Cloud");
        }

        //OPEN FILE
        Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
        {
            //OPEN FILE
            if (bCacheDrawing)
            {
                WFE.OpenFile(sCachePath, bCacheDrawing, false, _WaveformOption.IsAutoGainWavefrom, false);
                return;
            }

            string fileToRead = "";
            if (ritem.sFolder.StartsWith("http"))
            {
                fileToRead = ritem.sFolder + (ritem.sFolder.EndsWith("/") ? "" : "/") + ritem.sFilenameOnly + ritem.sExtension;
            }
            else
            {
                fileToRead = ritem.sFolder + "\\" + ritem.sFilenameOnly + ritem.sExtension;
            }

            WFE.OpenFile(fileToRead, bCacheDrawing, false, _WaveformOption.IsAutoGainWavefrom, false);
            return;
        });
    }

    //RELOAD WAVEFORM
    public void WaveformCreate(SoundViewModel ritem)
    {
        //RESET WAVEFORM CONTROLS
        WaveformViewModel.Instance.IsWaveformVisible = false;
        if (WaveformTimelineViewModel.Instance != null && WaveformTimelineViewModel.Instance.ClearWaveForm != null)
        {
            WaveformTimelineViewModel.Instance.ClearWaveForm();
        }

        //CLEAR ANY REMAINING MARKERS
        ClearAllMarkers();

        //CACHING?
        bool bCacheDrawing = _WaveformOption.IsUseWaveformCaching;

        //SET CACHING TO FALSE IF CLOUD PLAYBACK
        if (ritem.is_cloudpack == CloudPackType.LQ)
        {
            bCacheDrawing = false;
        }

        //RESET CACHING IF WWISE
        if (IsWwiseRecall || IsReversed || WaveformViewModel.Instance.IsExtracted)
        {
            bCacheDrawing = false;
        }

        //CHECK FOR ANY ZOOM
        WaveformViewModel.Instance._zoomedForWwise = WaveformViewModel.Instance._zoomed;
        WaveformViewModel.Instance._zoomStartForWwise = WaveformViewModel.Instance._zoomStart;
        WaveformViewModel.Instance._zoomEndForWwise = WaveformViewModel.Instance._zoomEnd;

        //RESET ZOOM
        WaveformViewModel.Instance._zoomStart = -1;
        WaveformViewModel.Instance._zoomEnd = -1;

        //RESET
        if (!IsReversed)
        {
            WaveformViewModel.Instance._zoomStartBytes = -1;
            WaveformViewModel.Instance._zoomEndBytes = -1;
        }

        WaveformViewModel.Instance._rangeStart = -1;
        WaveformViewModel.Instance._rangeEnd = -1;
        WaveformViewModel.Instance._zoomed = false;

        //GET WF ENGINE
        WaveformEngine WFE = WaveformEngine.Instance;
        FileInfo fileInfo = new FileInfo(ritem.sFullPath);
        bool bAutoGain = _WaveformOption.IsAutoGainWavefrom;
        bool bResetHalfFilled = false;

        //CHECK FILE EXISTS
        _ritem = ritem;
        if (!fileInfo.Exists)
        {
            return;
        }

        //CHECK FOR CACHE DRAWING BUT NEVER ON CLOUD PLAYBACK
        bCacheDrawing = WFE.checkCacheDrawing(ritem.sFullPath, bCacheDrawing);

        //SET UP WF COLOR
        if (IsWwiseRecall)
        {
            WFE.SetColor("Wwise");
        }
        else if (IsReversed)
        {
            WFE.SetColor("Purple");
        }
        else if (WaveformViewModel.Instance.IsExtracted)
        {
            WFE.SetColor("Yellow");
        }
        else if (soundPlayer._IsSplitFiles)
        {
            WFE.SetColor("Orange");
        }
        else
        {
            WFE.SetColor("Normal");
        }

        //CALL TO GET WF MONO OR NON-MONO
        long checkFileLength = fileInfo.Length;
        long? checkNewLength = (11000000L * ritem.channels);
        if (checkFileLength < checkNewLength && Utils.isUnCompressedFile(ritem.filename))
        {
            WFE.OpenFile(ritem.sFullPath, bCacheDrawing, false, bAutoGain, bResetHalfFilled);
        }
        else
        {
            WFE.OpenFile(ritem.sFullPath, bCacheDrawing, true, bAutoGain, bResetHalfFilled);
            return;
        }
    }

    //PLAY - controls here or via command
    private async Task PlayRecord(SoundViewModel ritem)
    {
        bool bIsRestored = IsReversed || WaveformViewModel.Instance.IsExtracted || IsSummed2Mono || bIsEdited;
        IsRestored = !bIsRestored;

        bool bWwiseSaveState = isPreventPlaying;
        isPreventPlaying = false;
        WaveformViewModel.Instance.IsVisibleStrataIcon = false;

        if (isSingleSelected())
        {
            try
            {
                //IF EITHER OF THESE ARE TRUE ALLOW PAUSED PLAYBACK AFTER RELOAD OF FILE AND RESET ALL VARIABLES
                if (bIsEdited || bWwiseSaveState)
                {
                    soundPlayer.Play(ritem.sFullPath);
                    soundPlayer.Stop();
                    soundPlayer._IsPaused = true;
                    return;
                }

                //PLAYBACK FLOW
                if (InfoStripViewModel.Instance.IsAutoPlay)
                {
                    BASSActive activeState = Bass.BASS_ChannelIsActive(soundPlayer.Streams[0]);
                    if (activeState == BASSActive.BASS_ACTIVE_PLAYING)
                    {
                        soundPlayer.Play(ritem.sFullPath);
                        return;
                    }

                    //CHECK IF CLOUD - GET HTTPS
                    if (ritem.sFolder.StartsWith("http"))
                    {
                        string fileToRead = ritem.sFolder;
                        int lastPos = fileToRead.LastIndexOf('/');
                        fileToRead = fileToRead.Remove(0, lastPos + 1);

                        //Use file info and build proper strPath
                        string strPath = ritem.sFullPath.Replace("\\", "/");
                        SoundPlayer.Instance.Play(strPath);
                    }
                    else
                    {
                        //already playing make sure cloud is hidden
                        ShowCloudControls(false);
                        soundPlayer.Play(ritem.sFullPath);

                        //SHOW SHIELDED ICON IF SHIELDED - WE ALREADY KNOW THE CLOUD CHECK WORKS
                        WaveformViewModel.Instance.IsVisibleStrataIcon = ritem.is_strata;
                    }

                    return;
                }

                //HIDE THE TRANS INDICATOR AS WE ARE NO PLAYING FROM START
                WaveformViewModel.Instance.mrkPlayHeadVisible = false;

                //CHECK IF CLOUD - IF SO SHOW CLOUD UI CONTROLS AND SETUP PLAYSTREAM IF NECESSARY AND PLAY
                if (ritem.sFullPath.StartsWith("http"))
                {
                    if (soundPlayer.Streams[0] == 0)
                    {
                        //LAZY LOAD FILES FROM CLOUD DURING HQ PLAYBACK
                        await soundPlayer.SetupPlayStreamAsync(ritem.sFullPath);
                    }

                    BassMix.BASS_Mixer_ChannelSetPosition(soundPlayer.Streams[0], soundPlayer._PausePos);
                    BassMix.BASS_Mixer_ChannelPlay(soundPlayer.Streams[0]);
                    StartCloudProgress();

                    if (BassWasapi.BASS_WASAPI_IsStarted() == true)
                    {
                        BassWasapi.BASS_WASAPI_Stop(true);
                    }

                    //REASSERT WASAPI
                    BassWasapi.BASS_WASAPI_Start();
                    soundPlayer.Pause();
                }
                else
                {
                    //EMERGENCY FIX FOR WHEN TIMER NOT CLOSED ON REVERSE CHANGE OR WAVEFORM CHANGE - KILL AFTER LAST ONE
                    ShowCloudControls(false);

                    if (soundPlayer.Streams[0] == 0)
                    {
                        await soundPlayer.SetupPlayStreamAsync(ritem.sFullPath);
                    }
                    soundPlayer.Stop();
                    soundPlayer._IsPaused = true;
                }
                return;
            }
            catch (Exception ex)
            {
                LogEventType eventType = LogEventType.Error;
                string logWriteString = "dgdGlobalRowChanged - Getting Tags Error: " + ex?.ToString();
                Utils.LogWrite(eventType, logWriteString);
            }
        }
    }

    //MOVE TO NEW RECORD
    public void PlayNextRecord()
    {
        try
        {
            //HIDE PLAY HEAD
            if (InfoStripViewModel.Instance.IsContinue && InfoStripViewModel.Instance.IsContinueEnabled
                || InfoStripViewModel.Instance.IsShuffle && InfoStripViewModel.Instance.IsShuffleEnabled)
            {
                if (WaveformViewModel.Instance._zoomed == false)
                {
                    if (TabState == TabStateEnum.Results)
                    {
                        WaveformViewModel.Instance.mrkPlayHeadVisible = false;

                        if (InfoStripViewModel.Instance.IsShuffle)
                        {
                            OnRandomPlay();
                        }
                        else
                        {
                            //Get Index
                            int sIdx = ResultsViewModel.Instance.SelectedIdx + 1;
                            if (sIdx >= ResultsViewModel.Instance.SoundTable.Count)
                            {
                                sIdx = 0;
                            }

                            //CHECK SLOT COUNT BEFORE SCROLLING
                            if (ResultsViewModel.Instance.DataGrid != null && !ResultsViewModel.Instance.DataGrid.IsSlotOutOfBounds(sIdx))
                            {
                                ResultsViewModel.Instance.DataGrid.ScrollSlotIntoView(0, sIdx, false);
                            }

                            //TURN OFF WWISE PLAYBACK FLAG
                            IsWwiseRecall = false;
                            IsPreviewCloud = false;
                            ResultsViewModel.Instance.SelectedIdx = sIdx;
                        }
                    }
                }
            }
            else if ((isRegion() && InfoStripViewModel.Instance.IsLoopPlayback) && !isPurpleRegionSelected)
            {
                WaveformViewModel.Instance.mrkPlayHeadVisible = false;
                soundPlayer.SetPosition(0);
                var ritem = GetFileInfo();
                soundPlayer.Play(ritem.sFullPath);
            }
            else
            {
                //HIDE TRIG AND PLAYHEAD
                soundPlayer.Pause();
            }

            WaveformViewModel.Instance.m_runningDrawPlayHead = false;
        }
        catch { }
    }

    //DELETE WF CACHE
    public void WaveformDelete()
    {
        try
        {
            //USED TEMPORARILY FOR HIGH QUALITY CLOUD PLAYBACK
            if (!String.IsNullOrEmpty(sCachePath))
            {
                File.Delete(sCachePath);
            }
        }
        catch
        {
            Utils.LogWrite(LogEventType.Error, "Problem Deleting WF Cache on disk");
        }
    }

    //TOGGLE MARKERS - CLEAR ANY MARKERS
    public void ClearAllMarkers()
    {
        Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
        {
            WaveformViewModel.Instance.ClearMarkerControls();
            MarkersViewModel.Instance.ClearMarkerItems();

            //ALWAYS HIDE - THEY CAN'T BE MOVED
            WaveformViewModel.Instance.mrkPlayHeadVisible = false;
            WaveformViewModel.Instance.IsmrkStartVisible = false;
            WaveformViewModel.Instance.IsmrkEndVisible = false;
            return;
        });
    }

    //STOP CURRENT PLAYBACK AND RESTART AT THE START POS OR CLEAR EXTRACTS
    private void RestorePlayback()
    {
        //MIDI LEARN?
        if (TweakerSlotItem.IsAnyMidiLearning())
        {
            TweakerSlotItem.CancelAllMidiLearnModes();
            return;
        }

        //IF NOT RESTORED ALREADY
        if (IsReversed || WaveformViewModel.Instance.IsExtracted || IsSummed2Mono || bIsEdited)
        {
            RestoreChannels();
        }
        else
        {
            RetriggerPlayback();
        }
    }

    //STOP CURRENT PLAYBACK REMOVE EXTRACTS
    private void RestoreChannels()
    {
        //CLEAR OLD CHANNELS
        extractedChansOld.Clear();

        //RESET HALFFILLED
        WaveformViewModel.Instance._zoomStartBytesForRev = -1;
        WaveformViewModel.Instance._zoomEndBytesForRev = -1;

        //IF EXTRACT ACTIVE CLEAR 
        if (WaveformViewModel.Instance.IsExtracted)
        {
            QAPViewModel.Instance.SoloClear();
        }

        //CLEAR CUT REGIONS AFTER MERGE OR SAVE EXTRACT
        WaveformViewModel.Instance.delRgnList.Clear();
        WaveformViewModel.Instance.revisionList.Clear();
        WaveformViewModel.Instance.frameLengthList.Clear();
        WaveformViewModel.Instance.markerHistoryList.Clear();
        WaveformViewModel.Instance.syncPointList.Clear();

        //RESET ZOOM LEVEL
        this.oldScale = -1;

        //STOPS AND RESTORES CHANNELS - CAN RECALL UNDO HISTORY FROM WAVEFORM UNLOAD/RELOAD
        if (IsReversed || bIsEdited)
        {
            //RESTORE MERGED FILE
            RestoreOriginalFile();
        }
        else if (WaveformViewModel.Instance.IsExtracted)
        {
            //RESTORE EXTRACTED CHANNEL FILE
            RestoreExtractedFile();
        }
        else if (IsSummed2Mono)
        {
            //RESTORE MERGED FILE
            RestoreMergedFile();
        }

        //Set IsRestored flag
        IsRestored = true;

        //INFO STRIP MESSAGE
        Utils.SetMark("All Channels Restored");
    }

    //RETRIGGER CURRENT PLAYBACK AT THE START POS
    public void RetriggerPlayback()
    {
        //START POSITION
        long position = 0;

        //RESTART PLAYBACK
        if (WaveformViewModel.Instance._zoomed)
        {
            position = WaveformViewModel.Instance._zoomStartBytes;
        }
        if (WaveformViewModel.Instance.mrkInYellowVisible)
        {
            position = WaveformViewModel.Instance._rangeStart;
        }

        //CUSTOM TRIGGER POINT IN HANDLE TRIGGER PLAYBACK MODE WITH 0+1 SCROLL POINT
        if (InfoStripViewModel.Instance.IsTriggerMode && (WaveformViewModel.Instance.mrkTriggerVisible))
        {
            // 1. Get the usable width of the control (total width - 1 pixel for visible boundary alignment)
            double controlWidth = WaveformViewModel.Instance.GetGrdWaveformWidth() - 1;

            // 2. Get audio details
            long totalLengthInBytes = WaveformViewModel.Instance.streamLength;

            // 3. Get the visual X position (left margin edge of the vertical trigger line)
            double triggerLeft = WaveformViewModel.Instance.mrkTriggerMargin.Left;

            // 4. Calculate and convert directly to bytes using relative fractions:
            position = (long)((triggerLeft / controlWidth) * totalLengthInBytes);

            Utils.DeepLogWrite("MainWindowViewModel: RetriggerPlayback using TRIG marker position: " + position);
        }

        //CHANGE POSITION
        soundPlayer.SetPosition(position);

        //HONOUR PAUSE IF AUTO-PLAY IS OFF - TOGGLE TO MAKE HONOUR GREEN BUTTON ON ENGAGE
        bool bIsAutoPlaying = InfoStripViewModel.Instance.IsAutoPlay;
        if ((!bIsAutoPlaying) && (soundPlayer._IsPaused))
        {
            //SCROLL NEEDLE TO START POS
            SoundViewModel item = GetFileInfo();
            soundPlayer.Play(item.sFullPath);
        }
    }

    //RETURN SLIDER FLOATING VALUE 0-RATE
    public int DetailsSampleRate()
    {
        int Rate = 0;
        if (TabState == TabStateEnum.Results)
        {
            SoundViewModel ri = ResultsViewModel.Instance.SelectedSound;
            Rate = (int)ri.sample_rate;
        }
        else if (TabState == TabStateEnum.TagList)
        {
            TagViewModel ri = TaglistViewModel.Instance.SelectedSounds[0];
            Rate = ri.TagModel.sample_rate;
        }
        else if (TabState == TabStateEnum.Folder)
        {
            SoundViewModel ri = GetFileInfo();
            if (ri != null)
                Rate = (int)ri.sample_rate;
        }
        return Rate;
    }

    //BORROW FROM DETAILS PITCH
    public void SkipReverse()
    {
        SoundViewModel? ritem = GetFileInfo();
        if (ritem == null)
        {
            return;
        }

        long sampleRate = (long)ritem.sample_rate;
        int channels = (int)ritem.channels;

        if (sampleRate == 0)
        {
            sampleRate = 48000;
        }

        if (channels == 0)
        {
            channels = 2;
        }

        long Pos = BassMix.BASS_Mixer_ChannelGetPosition(soundPlayer.Streams[0]);

        //Backwards
        if (Utils.IsCtrlOrCMDKeyDown())
        {
            Pos -= sampleRate * (channels * 20);
        }
        else
        {
            Pos -= sampleRate * channels;
        }

        if (Pos < 0)
        {
            Pos = 0;
        }

        if (!soundPlayer.IsPlaying())
        {
            soundPlayer._IsPaused = false;
            soundPlayer.TogglePausePlay(ritem.sFullPath);
        }
        else
        {
            soundPlayer.SetPosition(Pos);
        }
    }

    public void SkipForward()
    {
        SoundViewModel? ritem = GetFileInfo();
        if (ritem == null)
        {
            return;
        }

        long Pos = BassMix.BASS_Mixer_ChannelGetPosition(soundPlayer.Streams[0]);
        long sampleRate = (long)ritem.sample_rate;
        int channels = (int)ritem.channels;

        //HANDLE MOUSE CLICK ON DGD - NO FILEVIEW MODEL TO USE
        if (TabState != TabStateEnum.Results)
        {
            sampleRate = DetailsSampleRate();

            //GET BASS CHANNEL INFO
            BASS_CHANNELINFO? bci = Bass.BASS_ChannelGetInfo(soundPlayer.Streams[0]);
            if (bci == null)
            {
                return;
            }
            channels = bci.chans;
        }

        if (Utils.IsCtrlOrCMDKeyDown())
        {
            Pos += sampleRate * (channels * 20);
        }
        else
        {
            Pos += sampleRate * channels;
        }

        //TOGGLE - SET POSITION
        if (!soundPlayer.IsPlaying())
        {
            soundPlayer.TogglePausePlay(ritem.sFullPath);
        }
        else
        {
            soundPlayer.SetPosition(Pos);
        }
    }

    //PITCH SLIDER ABLETON FUNCTION - TO GET THE SEMITONE RATIO
    public string PitchSliderRatio()
    {
        //DEFAULT RATIO
        double semitone = 1;

        //CLOUD CHECK
        if (TabState != TabStateEnum.Results)
        {
            return "0";
        }

        //GRAB SOUNDVIEWMODEL
        SoundViewModel? ritem = GetFileInfo();
        if (ritem == null)
        {
            return "0";
        }

        //GRAB THE SAMPLERATE
        double sampleRate = (double)ritem.sample_rate;

        //MAKE SURE WE HAVE A DIVISOR AND A CHANGE
        if (PitchSliderViewModel.Instance.sliderPitch == sampleRate || PitchSliderViewModel.Instance.sliderPitch == 0)
        {
            return "0";
        }
        else
        {
            //SEMITONE IF NULL
            if (PitchSliderViewModel.Instance.IsPitchSliderMode == null)
            {
                //RULE - HARD CODE MODE - USE 2 DECIMAL PLACES
                semitone = PitchSliderViewModel.Instance.sliderPitch;
                semitone = Math.Round(semitone, 2);

                if (semitone > 0)
                {
                    return "_Semi+" + semitone;
                }
                else
                {
                    return "_Semi" + semitone;
                }
            }
            else if (PitchSliderViewModel.Instance.IsPitchSliderMode == true)
            {
                //RULE - PITCH% SLIDER VALUE
                semitone = PitchSliderViewModel.Instance.sliderPitch;
                semitone = Math.Round(semitone, 2);

                if (semitone > 0)
                {
                    return "_Pct.+" + semitone;
                }
                else
                {
                    return "_Pct." + semitone;
                }
            }

            //RULE 44100 - (DENOMINATOR / NUMERATOR) APPEND TO FILENAME
            if (PitchSliderViewModel.Instance.sliderPitch > sampleRate)
            {
                //RATE UP +
                semitone = PitchSliderViewModel.Instance.sliderPitch / sampleRate;
                semitone = Math.Round(semitone, 2);
                return "_Ptch+" + semitone;
            }
            else
            {
                //RATE DOWN -
                semitone = sampleRate / PitchSliderViewModel.Instance.sliderPitch;
                semitone = Math.Round(semitone, 2);
                return "_Ptch-" + semitone;
            }
        }
    }

    private void PlayDirection()
    {
        InfoStripViewModel.Instance.IsDirection = !InfoStripViewModel.Instance.IsDirection;
    }

    private void LoopPlayRegion()
    {
        InfoStripViewModel.Instance.IsLoopPlayback = !InfoStripViewModel.Instance.IsLoopPlayback;
    }

    //RESTORE EXTRACT CHANNELS - TOGGLES
    public void RestoreExtractedFile()
    {
        //RESET WF
        WaveformTimelineViewModel.Instance.ClearWaveForm();
        WaveformEngine.Instance.SetOriginColor();
        bIsEdited = false;

        if (IsReversed == true)
        {
            //MARK IT
            Utils.SetMark("Direction Restored");

            //RESET VARS
            strTempReversedFile = "";
            IsReversed = false;

            //STOP ANY PLAYING SOUND
            soundPlayer.Stop();

            //RELOAD - MUST GRAB FRESH DUE TO SINGLE RELOAD (CUTS, MERGE, EXTRACT)
            WaveformViewModel.Instance.WaveformRedraw();

            //SETUP FILEVIEWMODEL
            SoundViewModel ritem = GetFileInfo();
            WaveformViewModel.Instance.mrkPlayHeadVisible = false;

            //OPEN PLAYSTREAM FILE
            soundPlayer.Play(ritem.sFullPath);
            soundPlayer.Pause();
            return;
        }

        //RESET BTNS
        if (WaveformViewModel.Instance.IsExtracted == true)
        {
            QAPViewModel.Instance.QAPLabelColor(4);
            WaveformViewModel.Instance.iExtractedChan = 0;
        }
        WaveformViewModel.Instance.IsExtracted = false;

        //USE THE ORIGINAL FILE
        if ((MyWaveForm.Instance.Wave != null) && (MyWaveForm.Instance.Wave.Length > 0))
        {
            WaveformEngine.Instance.SetWaveformData(MyWaveForm.Instance.Wave, 0, MyWaveForm.Instance.TotalSampleCount, 0, MyWaveForm.Instance.ChannelLength);
        }

        //RESET MULTI CHANNEL MATRIX IN STACK MODE - NEEDED FOR MERGED/EXTRACTED
        soundPlayer.ResetMatrixForExtractOrMerge();
        soundPlayer.UpdateMatrix("");

        //RESET WAVEFORM ENGINE ONLY WITH NEW INITALIZATION
        WaveformViewModel.Instance.IsStackExtract = false;
        WaveformViewModel.Instance.stackExtractWaveCnt = 0;

        //CLEAR CHANS
        WaveformViewModel.Instance.extractedChans.Clear();
        for (int i = 0; i < WaveformViewModel.Instance.extractChanBtns.Count; i++)
        {
            WaveformViewModel.Instance.extractChanBtns[i].IsExtracted = false;
            WaveformViewModel.Instance.SetExtractButtonOpacity(i + 1, 1); //Reset opacity to solid (1.0)
        }

        //RESET
        WaveformViewModel.Instance.IsMerged = false;

        //EXIT
        if (Version <= VersionControl.File) { return; }

        //RESET SAVE EXTRACT BTNS
        if (soundPlayer._IsSplitFiles && WaveformViewModel.Instance.saveBtns.Count > 0)
        {
            WaveformViewModel.Instance.bShowSaveBtns = true;
            WaveformViewModel.Instance.saveBtns[0].IsVisible = true;
            WaveformViewModel.Instance.saveBtns[0].saveBtnRadius = new CornerRadius(6, 0, 0, 6);
            WaveformViewModel.Instance.saveBtns[1].saveBtnRadius = new CornerRadius(0, 6, 6, 0);
        }
    }

    //RESTORE MERGE CHANNELS - TOGGLES
    public void RestoreMergedFile()
    {
        //RESET WF
        WaveformTimelineViewModel.Instance.ClearWaveForm();
        WaveformEngine.Instance.SetOriginColor();
        bIsEdited = false;

        //TOGGLE MODE OFF
        WaveformViewModel.Instance.IsMerged = false;

        //USE THE ORIGINAL FILE
        if ((MyWaveForm.Instance.Wave != null) && (MyWaveForm.Instance.Wave.Length > 0))
        {
            WaveformEngine.Instance.SetWaveformData(MyWaveForm.Instance.Wave, 0, MyWaveForm.Instance.TotalSampleCount, 0, MyWaveForm.Instance.ChannelLength);
        }

        //TOGGLE MODE OFF
        IsSummed2Mono = false;

        //RESET MULTI CHANNEL MATRIX IN STACK MODE - NEEDED FOR MERGED/EXTRACTED
        soundPlayer.ResetMatrixForExtractOrMerge();
        soundPlayer.UpdateMatrix("");

        //RESET EXTRACT BTN
        WaveformViewModel.Instance.SetExtractButtonOpacity(-1, 1);
    }

    //TOGGLE BETWEEN REVERSE AND THE ORIGINAL FILE
    public void RestoreOriginalFile()
    {
        //RESET THESE
        IsReversed = false;

        //SETUP FILEVIEWMODEL
        SoundViewModel ritem = GetFileInfo();

        //PREVENT DL PLAYS ONCE LOADED
        IsPreviewCloud = false;

        //TOGGLE NOT
        IsSummed2Mono = false;

        //TOGGLE NOT
        WaveformViewModel.Instance.IsExtracted = false;

        //CALL OTHER LOADER TO REDRAW
        dgdGlobalRowChanged(ritem);
    }
}
