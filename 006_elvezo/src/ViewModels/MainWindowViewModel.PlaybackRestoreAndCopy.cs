using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Reactive.Concurrency;
using System.Text.Json;
using System.Text.Json.Serialization;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.VisualTree;
using Dock.Model.Core;
using FluentAvalonia.Styling;
using Microsoft.Extensions.DependencyInjection;
using Avalonia.Threading;
using ReactiveUI;
using Un4seen.Bass;
using Un4seen.Bass.AddOn.Mix;
using Un4seen.BassWasapi;
using elvezo.Chunks.Writers;
using elvezo.Models;
using elvezo.Models.NodeTree;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.License;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Tools;
using elvezo.Services;
using elvezo.Views.Documents;
using elvezo.WPFSoundVisualizationLib;

#nullable disable

namespace elvezo.ViewModels
{
    public partial class MainWindowViewModel : ReactiveObject
    {
        public void WaveformDelete()
        {
            // A failed delete is logged and never thrown. An empty cache path does nothing.
            try
            {
                if (!string.IsNullOrEmpty(sCachePath))
                {
                    System.IO.File.Delete(sCachePath);
                }
            }
            catch
            {
                Utils.LogWrite(LogEventType.Error, "Problem Deleting WF Cache on disk");
            }
        }

        public void ClearAllMarkers()
        {
            // Marker controls belong to the UI, so the clearing runs later on the main thread. It
            // does not finish before this method returns.
            RxApp.MainThreadScheduler.Schedule(() =>
            {
                WaveformViewModel.Instance.ClearMarkerControls();
                MarkersViewModel.Instance.ClearMarkerItems();
                WaveformViewModel.Instance.mrkPlayHeadVisible = false;
                WaveformViewModel.Instance.IsmrkStartVisible = false;
                WaveformViewModel.Instance.IsmrkEndVisible = false;

            });
        }

        private void RestorePlayback()
        {
            // While any MIDI learn is active, this call only cancels learning and restores
            // nothing.
            if (TweakerSlotItem.IsAnyMidiLearning())
            {
                TweakerSlotItem.CancelAllMidiLearnModes();
                return;
            }

            // Any one of reversed, extracted, summed or edited needs a full restore. Otherwise
            // playback just restarts from the computed position.
            if (IsReversed || WaveformViewModel.Instance.IsExtracted || IsSummed2Mono || bIsEdited)
                RestoreChannels();
            else
            {
                RetriggerPlayback();
            }
        }

        private void RestoreChannels()
        {
            // Every undo history is emptied before restoring, so no later undo can reach back past
            // the restored file.
            extractedChansOld.Clear();

            WaveformViewModel.Instance._zoomStartBytesForRev = -1;
            WaveformViewModel.Instance._zoomEndBytesForRev = -1;

            if (WaveformViewModel.Instance.IsExtracted)
                QAPViewModel.Instance.SoloClear();       // Clear toggle status

            WaveformViewModel.Instance.delRgnList.Clear();
            WaveformViewModel.Instance.revisionList.Clear();
            WaveformViewModel.Instance.frameLengthList.Clear();
            WaveformViewModel.Instance.markerHistoryList.Clear();
            WaveformViewModel.Instance.syncPointList.Clear();
            oldScale = -1;

            // Only one restore path runs. Reversed or edited takes precedence over extracted, and
            // extracted over summed.
            if (IsReversed || bIsEdited)
                RestoreOriginalFile();
            else if (WaveformViewModel.Instance.IsExtracted)
                RestoreExtractedFile();
            else if (IsSummed2Mono)
                RestoreMergedFile();

            IsRestored = true;
            Utils.SetMark("All Channels Restored");
        }

        /// <summary>
        /// Move the playhead to a new position and start Playing again (must be Playing already).
        /// </summary>
        public void RetriggerPlayback()
        {
            Utils.DeepLogWrite($"RetriggerPlayback: ENTERED - _IsPaused={soundPlayer._IsPaused}, IsAutoPlay={InfoStripViewModel.Instance.IsAutoPlay}, sFileWithoutRegionName.Length={sFileWithoutRegionName.Length}");

            // A manual seek in progress keeps its own position, and the playhead is not moved
            // under it.
            if (soundPlayer._ManualSeekActive)
                return;

            long pos = 0;

            // Each later check overrides the earlier one: zoom start, then yellow range start,
            // then the trigger marker.
            if (WaveformViewModel.Instance._zoomed)
                pos = WaveformViewModel.Instance._zoomStartBytes;
            if (WaveformViewModel.Instance.mrkInYellowVisible)
                pos = WaveformViewModel.Instance._rangeStart;
            if (InfoStripViewModel.Instance.IsTriggerMode && WaveformViewModel.Instance.mrkTriggerVisible)
            {
                double totalWidth = WaveformViewModel.Instance.GetGrdWaveformWidth() - 1;
                long tempLength = WaveformViewModel.Instance.streamLength;
                // The marker offset is scaled from the waveform width to stream length. With a
                // left margin of 250, a width of 1001 (so 1000 usable) and a length of 4,000,000,
                // pos is 1,000,000.
                pos = (long)(WaveformViewModel.Instance.mrkTriggerMargin.Left / totalWidth * tempLength);
                Utils.DeepLogWrite("MainWindowViewModel: RetriggerPlayback using TRIG marker position: " + pos);
            }

            soundPlayer.SetPosition(pos);
            bool IsAutoPlay = InfoStripViewModel.Instance.IsAutoPlay;

            // CRITICAL FIX: Check if we're playing an edited file first, regardless of play state
            // This handles the case where regions are deleted while playback is paused
            if (sFileWithoutRegionName.Length > 0)
            {
                Utils.DeepLogWrite("RetriggerPlayback: Playing edited file: " + sFileWithoutRegionName);
                soundPlayer.Play(sFileWithoutRegionName);
                return;
            }

            // The original file is started only when auto play is off and the player is paused.
            // Otherwise only the position changes.
            if (!IsAutoPlay && soundPlayer._IsPaused)
            {
                SoundViewModel sound = SelectedSound;

                if (sound != null)
                {
                    Utils.DeepLogWrite("RetriggerPlayback: Playing original file: " + sound.sFullPath);
                    soundPlayer.Play(sound.sFullPath);
                }
            }
        }

        /// <summary>
        /// Get the output Sample Rate.
        /// </summary>
        public int DetailsSampleRate()
        {
            // This returns 0 for any other tab, or when no sound is selected on the Waveform tab.
            // The Tag tab needs at least one selected sound.
            int tempSampling = 0;

            if (TabState == TabStateEnum.View)                                // viewtag
            {
                tempSampling = (int)ResultsViewModel.Instance.SelectedSound.sample_rate;
            }
            else if (TabState == TabStateEnum.Tag)                           // taglist
            {
                tempSampling = TaglistViewModel.Instance.SelectedSounds[0].TagModel.sample_rate;
            }
            else if (TabState == TabStateEnum.Waveform)                               // waveform
            {
                var selectedSound = SelectedSound;

                if (selectedSound != null)
                    tempSampling = (int)selectedSound.sample_rate;
            }

            return tempSampling;
        }

        public void SkipReverse()
        {
            var sound = SelectedSound;

            // 220722 BUG #134 - sound has to be selected
            if (sound == null)
                return;

            // sample_rate must have a value, since .Value throws on an empty nullable.
            long sampling = sound.sample_rate.Value;
            int channels = (int)sound.channels;

            // A zero rate or channel count falls back to 48000 Hz and 2 channels, so the step is
            // never zero.
            if (sampling == 0)
                sampling = 48000;

            if (channels == 0)
                channels = 2;

            long position = BassMix.BASS_Mixer_ChannelGetPosition(soundPlayer.Streams[0]);

            // The position is in bytes of the stream, as in SkipForward.
            if (Utils.IsCtrlOrCMDKeyDown())
                position -= Bass.BASS_ChannelSeconds2Bytes(soundPlayer.Streams[0], 20);   // CTRL key for BIG jumps.
            else
                position -= Bass.BASS_ChannelSeconds2Bytes(soundPlayer.Streams[0], 1);

            if (position < 0)
                position = 0;

            // When not playing, the skip starts playback through the pause toggle and the computed
            // position is not applied.
            if (!soundPlayer.IsPlaying())
            {
                // Fixes issue of skipback load
                soundPlayer._IsPaused = false;
                soundPlayer.TogglePausePlay(sound.sFullPath);
            }
            else
            {
                soundPlayer.SetPosition(position);
            }
        }

        public void SkipForward()
        {
            var sound = SelectedSound;

            if (sound == null)
                return;

            long position = BassMix.BASS_Mixer_ChannelGetPosition(soundPlayer.Streams[0]);

            long sampling = sound.sample_rate.Value;
            int channels = (int)sound.channels;

            // Outside the View tab the rate comes from DetailsSampleRate and the channel count
            // from the live stream. The skip is abandoned if the stream reports no info.
            if (TabState != TabStateEnum.View)
            {
                sampling = DetailsSampleRate();

                var chInfo = Bass.BASS_ChannelGetInfo(soundPlayer.Streams[0]);
                if (chInfo == null) return;
                channels = chInfo.chans;
            }

            // The position is in bytes of the stream: a second is its rate times its channels times its sample size.
            if (Utils.IsCtrlOrCMDKeyDown())
                position += Bass.BASS_ChannelSeconds2Bytes(soundPlayer.Streams[0], 20);   // CTRL key for BIG jumps.
            else
                position += Bass.BASS_ChannelSeconds2Bytes(soundPlayer.Streams[0], 1);

            if (!soundPlayer.IsPlaying())
                soundPlayer.TogglePausePlay(sound.sFullPath);
            else
                soundPlayer.SetPosition(position);
        }

        /// <summary>
        /// Get the Sample Rate as either percentage or ratio scale.
        /// </summary>
        public string PitchSliderRatio()
        {
            double tempRatio = 1;
            double sampling = 44100;

            // "0" means no pitch label. It is returned outside the View tab, with no selection, or
            // when the slider is at the file's own rate or at zero.
            if (TabState != TabStateEnum.View)
                return "0";

            SoundViewModel sound = SelectedSound;

            if (sound == null)
                return "0";

            sampling = sound.sample_rate.Value;

            // Return if the same and if zero.
            if (PitchSliderViewModel.Instance.sliderPitch == sampling || PitchSliderViewModel.Instance.sliderPitch == 0)
                return "0";

            // OREQ-402:  Added logic to show size of pitch shifts as a percentage or ratio.
            if (!PitchSliderViewModel.Instance.IsPitchSliderMode.HasValue)
            {
                // For SemiTone interval we want to show the % moved, up or down like ProTools,
                // so for example if you have 88Hz and put it to 93 it shows it as +5.68.
                // 88 93 
                // -----
                // 93 100
                tempRatio = PitchSliderViewModel.Instance.sliderPitch;
                tempRatio = Math.Round(tempRatio, 2);

                // A negative value already carries its minus sign, so only positive values get an
                // explicit "+". For example, 5.678 gives "_Semi+5.68" and -3 gives "_Semi-3".
                if (tempRatio > 0)
                    return "_Semi+" + tempRatio.ToString();
                else
                    return "_Semi" + tempRatio.ToString();
            }
            else if (PitchSliderViewModel.Instance.IsPitchSliderMode.Value)
            {
                tempRatio = PitchSliderViewModel.Instance.sliderPitch;
                tempRatio = Math.Round(tempRatio, 2);

                if (tempRatio > 0)
                    return "_Pct.+" + tempRatio.ToString();
                else
                    return "_Pct." + tempRatio.ToString();
            }

            // x / y > 1: y / x
            if (PitchSliderViewModel.Instance.sliderPitch > sampling)
            {
                tempRatio = PitchSliderViewModel.Instance.sliderPitch / sampling;
                tempRatio = Math.Round(tempRatio, 2);
                return "_Ptch+" + tempRatio.ToString();
            }

            tempRatio = sampling / PitchSliderViewModel.Instance.sliderPitch;
            tempRatio = Math.Round(tempRatio, 2);

            return "_Ptch-" + tempRatio.ToString();
        }

        /// <summary>
        /// Toggle 'Play Direction' [Reverse Version 1/Normal Version 2+].
        /// </summary>
        private void PlayDirection()
        {
            InfoStripViewModel.Instance.Forward = !InfoStripViewModel.Instance.IsDirection;
        }

        /// <summary>
        /// Toggle 'Loop Play' [isRegion].
        /// </summary>
        private void LoopPlayRegion()
        {
            InfoStripViewModel.Instance.IsLoopPlayback = !InfoStripViewModel.Instance.IsLoopPlayback;
        }

        // Re-instatement of RestoreExtracted() - a VERY VERY VCCRY important method!
        public void RestoreExtractedFile()
        {
            WaveformTimelineViewModel.Instance.ClearWaveForm();
            WaveformEngine.Instance.SetOriginColor();
            bIsEdited = false;

            // Undoing a reverse reloads the original and leaves it paused, then returns early.
            // Extract and merge state are not touched in that branch.
            if (IsReversed)
            {
                Utils.SetMark("Direction Restored");
                strTempReversedFile = "";
                IsReversed = false;

                soundPlayer.Stop();
                WaveformViewModel.Instance.WaveformRedraw();

                SoundViewModel sound = SelectedSound;

                WaveformViewModel.Instance.mrkPlayHeadVisible = false;
                soundPlayer.Play(sound.sFullPath);
                soundPlayer.Pause();
                return;
            }

            if (WaveformViewModel.Instance.IsExtracted)
            {
                // Clear all solo labels.
                QAPViewModel.Instance.QAPLabelColor(4);
                WaveformViewModel.Instance.iExtractedChan = 0;
            }

            WaveformViewModel.Instance.IsExtracted = false;

            // The cached full waveform is redrawn only when it holds samples. Otherwise the
            // cleared waveform stays empty.
            if (MyWaveForm.Instance.Wave != null && MyWaveForm.Instance.Wave.Length > 0)
                WaveformEngine.Instance.SetWaveformData(MyWaveForm.Instance.Wave, 0, MyWaveForm.Instance.TotalSampleCount, 0, MyWaveForm.Instance.ChannelLength);

            // The matrix is reset before it is rebuilt with an empty argument, so no extract or
            // merge routing survives.
            soundPlayer.ResetMatrixForExtractOrMerge();
            soundPlayer.UpdateMatrix("");

            WaveformViewModel.Instance.IsStackExtract = false;
            WaveformViewModel.Instance.stackExtractWaveCnt = 0;
            WaveformViewModel.Instance.extractedChans.Clear();

            // Extract buttons are 0-based in the list, but SetExtractButtonOpacity takes a 1-based
            // channel number.
            for (int i = 0; i < WaveformViewModel.Instance.extractChanBtns.Count; i++)
            {
                WaveformViewModel.Instance.extractChanBtns[i].IsExtracted = false;
                WaveformViewModel.Instance.SetExtractButtonOpacity(i + 1, 1);
            }

            WaveformViewModel.Instance.IsMerged = false;

            // Versions before Version2 have no split save buttons to bring back.
            if (Version < VersionControl.Version2)
                return;

            // Special 'Version 2' Split check.
            if (soundPlayer._IsSplitFiles && WaveformViewModel.Instance.saveBtns.Count > 0)
            {
                WaveformViewModel.Instance.bShowSaveBtns = true;
                WaveformViewModel.Instance.saveBtns[0].IsVisible = true;
                WaveformViewModel.Instance.saveBtns[0].saveBtnRadius = new CornerRadius(6, 0, 0, 6);      // Save 1/A
                WaveformViewModel.Instance.saveBtns[1].saveBtnRadius = new CornerRadius(0, 6, 6, 0);      // Save 2/B
            }
        }

        public void RestoreMergedFile()
        {
            WaveformTimelineViewModel.Instance.ClearWaveForm();
            WaveformEngine.Instance.SetOriginColor();
            bIsEdited = false;

            WaveformViewModel.Instance.IsMerged = false;

            if (MyWaveForm.Instance.Wave != null && MyWaveForm.Instance.Wave.Length > 0)
                WaveformEngine.Instance.SetWaveformData(MyWaveForm.Instance.Wave, 0, MyWaveForm.Instance.TotalSampleCount, 0, MyWaveForm.Instance.ChannelLength);

            IsSummed2Mono = false;

            soundPlayer.ResetMatrixForExtractOrMerge();
            soundPlayer.UpdateMatrix("");
            WaveformViewModel.Instance.SetExtractButtonOpacity(-1, 1);
        }

        /// <summary>
        /// Reverse the waveform to its native state.
        /// </summary>
        public void RestoreOriginalFile()
        {
            IsReversed = false;
            SoundViewModel sound = SelectedSound;

            // Flag fix that returns 'Preview' play functionality.
            IsPreviewCloud = false;

            // Reset UI 'Extract' or 'Upmix' buttons.
            IsSummed2Mono = false;
            WaveformViewModel.Instance.IsExtracted = false;

            // The reload goes through the row-change handler, and it relies on the flags above
            // already being cleared.
            dgdGlobalRowChanged(sound);
        }

        /// <summary>
        /// Find the last deleted range and open that until you run out.
        /// </summary>
        public void UnDelRgnOneLevel()
        {
            SoundViewModel sound = SelectedSound;
            if (sound == null) return;
            string tempSourcePath = sound.sFullPath;

            // When merged, undo works from the extracted temp file. If that file is gone, nothing
            // is undone.
            if (WaveformViewModel.Instance.IsMerged && strTempExtractedFile != "")
            {
                tempSourcePath = Path.Combine(appDataTemp, strTempExtractedFile);

                if (!System.IO.File.Exists(tempSourcePath))
                    return;
            }

            // With no revisions there is nothing to undo. The edited file is not touched either.
            int revCntrl = WaveformViewModel.Instance.revisionList.Count;

            if (revCntrl == 0)
                return;

            try
            {
                // Do not save file over the original - DELETE the revised file.
                if (System.IO.File.Exists(sFileWithoutRegionName))
                    System.IO.File.Delete(sFileWithoutRegionName);

                if (revCntrl == 1 && !WaveformViewModel.Instance.IsMerged)
                {
                    // Play back the original file.
                    RestorePlayback();
                }
                                                                                                   
                else
                {
                    SoundViewModel newSound = new SoundViewModel();

                    // This branch is only reached for a merged file, because a single non-merged
                    // revision went to RestorePlayback above. The extracted temp file then becomes
                    // the playback source.
                    if (revCntrl == 1)
                    {
                        sFileWithoutRegionName = tempSourcePath;

                        // Clear the list - no turning back now.
                        WaveformViewModel.Instance.delRgnList.Clear();
                        oldScale = -1;
                    }
                    else
                    {
                        // revCntrl - 2 is the region list of the previous step. With 3 revisions,
                        // index 1 is rebuilt and index 2 is dropped below.
                        WaveformViewModel.Instance.delRgnList = WaveformViewModel.Instance.revisionList[revCntrl - 2];

                        // Add selected frame rate to play back functionality. Applied to both 'CreateFileFromRegion' and 'CreateFileWithoutRegion'.
                        sFileWithoutRegionName = CreateFileWithoutOrFromRegion(tempSourcePath, WaveformViewModel.Instance.delRgnList, (int)sound.sample_rate);
                        // An empty name returns here with the region list and the history as
                        // they were.
                        if (sFileWithoutRegionName.Length == 0)
                        {
                            WaveformViewModel.Instance.delRgnList = WaveformViewModel.Instance.revisionList[revCntrl - 1];
                            return;
                        }
                    }

                    // revisionList, frameLengthList and markerHistoryList are popped together, one
                    // entry per delete, so they must stay the same length. syncPointList is popped
                    // only when it has entries.
                    WaveformViewModel.Instance.revisionList.RemoveAt(revCntrl - 1);        // Remove latest revision index - 1.

                    WaveformViewModel.Instance.frameLengthList.RemoveAt(revCntrl - 1);     // Remove latest frameLength index -1.
                    WaveformViewModel.Instance.markerHistoryList.RemoveAt(revCntrl - 1);   // Remove latest markerHistory index -1.
                    if (WaveformViewModel.Instance.syncPointList.Count > 0)                // Do NOT remove the first entry of the style <0>. Only trigger when greater than one entry.
                        WaveformViewModel.Instance.syncPointList.Remove(WaveformViewModel.Instance.syncPointList.Last());        // Remove latest syncPoint index - 1.

                    pos = WaveformViewModel.Instance._rangeStart;
                    bAutoPlayBefore = InfoStripViewModel.Instance.IsAutoPlay;

                    newSound.sFolder = Path.GetDirectoryName(sFileWithoutRegionName);
                    newSound.filename = Path.GetFileName(sFileWithoutRegionName);
                    newSound.description = sound.description;
                    newSound.channels = sound.channels;

                    // A merged source is summed to mono, so the redrawn waveform gets one channel
                    // whatever the original had.
                    if (WaveformViewModel.Instance.IsMerged)
                        newSound.channels = 1;

                    // Make past playDir records null.
                    MarkersViewModel.Instance.SaveMarkerData(newSound, false, true);

                    soundPlayer.InitBASS();
                    // Auto play and continue are held off while the stream is rebuilt. Auto play
                    // is put back from bAutoPlayBefore afterwards.
                    InfoStripViewModel.Instance.IsAutoPlay = false;
                    InfoStripViewModel.Instance.IsContinue = false;

                    soundPlayer.Stop();
                    soundPlayer.VSTInit = false;

                    // The old stream is freed before the rebuilt file is played into
                    // soundPlayer.Streams[0].
                    Bass.BASS_StreamFree(soundPlayer.Streams[0]);
                    Bass.BASS_ChannelStop(soundPlayer.Streams[0]);

                    // User not in Zoom mode, but extract.
                    WaveformViewModel.Instance.zoomList.Clear();
                    WaveformViewModel.Instance.zoomLevel = 0;
                    WaveformViewModel.Instance._zoomStart = WaveformViewModel.Instance._zoomEnd = -1;
                    WaveformViewModel.Instance.mrkEndTime = -1;
                    InfoStripViewModel.Instance.MyWFUpdateStartEndLength(true);

                    // The stream is opened to read its length and restore the range start, then
                    // stopped. The rebuilt file is left loaded but not playing.
                    soundPlayer.Play(sFileWithoutRegionName);

                    len = Bass.BASS_ChannelGetLength(soundPlayer.Streams[0]);

                    soundPlayer.SetPosition(pos);

                    soundPlayer.Stop();
                    bIsEdited = true;

                    // Re-draw the waveform on screen.
                    WaveformDelete();
                    WaveformCreate(newSound);
                    DrawPlayHead();

                    InfoStripViewModel.Instance.IsAutoPlay = bAutoPlayBefore;

                    WaveformViewModel.Instance.IsmrkStartVisible = false;          // Fixes an issue with start/end markers left behind after a revision restore.
                    WaveformViewModel.Instance.IsmrkEndVisible = false;

                    // The name is cleared because RetriggerPlayback plays sFileWithoutRegionName
                    // whenever it is non-empty, and the extracted temp file must not be replayed
                    // as an edited file.
                    if (revCntrl == 1)
                        sFileWithoutRegionName = "";
                }
            }
            catch
            {
                Utils.LogWrite(LogEventType.Error, "Problem during revision of Edited Regions");
            }
        }

        private void CopyFileWithProcessing(TagModel tagModel, TransferInfo pTransferInfo)
        {

                
                
                bool fileWasRenamed = false;

                if (!IsCopyProcessing)
                {
                    // WASAPI output is released once per copy batch, not on macOS.
                    // IsCopyProcessing stops it from being released again for each file.
                    if (!Utils.IsMacOS())
                    {
                        if (BassWasapi.BASS_WASAPI_IsStarted())
                            BassWasapi.BASS_WASAPI_Free();
                    }

                    IsCopyProcessing = true;
                }

                float tailNumber = elvezoOptions.Instance.ProcessOption.VSTTailNumber;

                // If either the VST Tray is empty or the Process Panel/Tray is of those options are not selected - switch to zero for winning the tail argument.
                if (Utils.IsVSTEmpty(true) || !ProcessViewModel.Instance.IsVSTRackEnabled || !isSingleSelected())
                    tailNumber = 0;

                bIsRegionTailProcess = false;

                string tempExt = Path.GetExtension(tagModel.sFullPath);
                string tempRegionTailFile = "";

                // Only these extensions get a tail. Any other file is queued untouched.
                if (tailNumber > 0 && (tempExt.ToLower() == ".wav" || tempExt.ToLower() == ".bwf" || tempExt.ToLower() == ".flac" || tempExt.ToLower() == ".mp3" || tempExt.ToLower() == ".ogg" || tempExt.ToLower() == ".aif" || tempExt.ToLower() == ".aiff"))
                {
                    // A zoom or a visible in-marker means only the marked region is copied, and
                    // then the tail is added to that region.
                    if (WaveformViewModel.Instance._zoomed || WaveformViewModel.Instance.mrkInYellowVisible || WaveformViewModel.Instance.mrkInVisible)
                        bIsRegionTailProcess = true;

                    // Concussion issue. Make sure appData/Temp directory is created.
                    if (!Directory.Exists(appDataTemp))
                        Directory.CreateDirectory(appDataTemp);

                    string targetPath = Path.Combine(appDataTemp, tagModel.sFilename);

                    // An extracted channel number saved on the tag takes precedence over the
                    // soloed channel when building the unique name.
                    int iChannels = iSoloed;

                    if (tagModel.extractedChanNum > 0)                                                          // Use the saved ExtractChan number to improve the Sift processing.
                        iChannels = tagModel.extractedChanNum;

                    if (!bIsRegionTailProcess)
                        targetPath = NewNameUtil.CreateUniqueFilename(targetPath, iChannels, bIsAnyChannelMuted(), out fileWasRenamed);
                    else
                    {
                        targetPath = CreateRegionFile(tagModel.sFullPath, NewNameUtil.CreateUniqueFilename(targetPath, iChannels, bIsAnyChannelMuted(), out fileWasRenamed), WaveformViewModel.Instance._zoomStartSec, WaveformViewModel.Instance._zoomEndSec, tagModel.sample_rate);
                        if (targetPath.Length == 0)
                        {
                            Utils.LogWrite(LogEventType.Warning, "CopyRegionWithProcessing: Couldn't create region file-" + tagModel.sFullPath);
                            pTransferInfo.filesToTransfer.Enqueue(tagModel);
                            return;
                        }
                    }

                    using (var tailWriter = new ZeroTailWriter())
                    {
                        // Just a 'WAV' Tail region write - NO AppendRename.
                        if (!bIsRegionTailProcess)
                        {
                            if (!tailWriter.Write(tagModel.sFullPath, targetPath, tailNumber))
                            {
                                Utils.LogWrite(LogEventType.Warning, "CopyFileWithProcessing: Couldn't write file-" + tagModel.sFullPath + ":" + targetPath);
                                Utils.SetMark("ZeroTailWriter Error #1a");
                                pTransferInfo.filesToTransfer.Enqueue(tagModel);
                                return;
                            }
                        }
                        // Region Tail FULL Process - AppendRename into a Proc WAV file.
                        else
                        {
                            string tempExtRegion = Path.GetExtension(targetPath);
                            // The processed copy sits beside the region file with a .wav
                            // extension. For example, "Door_2.flac" becomes "Door_2_RgnProc.wav".
                            tempRegionTailFile = targetPath.Substring(0, targetPath.Length - tempExtRegion.Length);
                            tempRegionTailFile += "_RgnProc.wav";

                            if (!tailWriter.Write(targetPath, tempRegionTailFile, tailNumber))
                            {
                                Utils.LogWrite(LogEventType.Warning, "CopyRegionWithProcessing: Couldn't write file-" + tagModel.sFullPath + ":" + tempRegionTailFile);
                                Utils.SetMark("ZeroTailWriter Error #1b");
                            }
                            else
                            {
                                // Only swap if the Proc write was good.
                                targetPath = tempRegionTailFile;
                                bIsRegionTailProcess = true;
                            }
                        }
                    }

                    // From here the tag points at the temp copy, not the source.
                    tagModel.folder = appDataTemp;
                    tagModel.sFilename = Path.GetFileName(targetPath);

                    // Sources outside wav, bwf, aif and aiff are labelled as 44100 Hz, 16-bit for
                    // the transfer.
                    if (tempExt.ToLower() != ".wav" && tempExt.ToLower() != ".bwf" && tempExt.ToLower() != ".aif" && tempExt.ToLower() != ".aiff")
                    {
                        tagModel.sample_rate = 44100;
                        tagModel.bit_depth = 16;
                    }
                }

                // Always add to the queue, regardless of success.
                pTransferInfo.filesToTransfer.Enqueue(tagModel);

                Utils.DeepLogWrite("CopyFileWithProcessing End <<<<<");
            
        }

        private string CopyFileToTransferPath(TagModel tagModel, TransferInfo pTransferInfo)
        {
            string outputFilename = "";
            isLocalCloud = false;
            // Playback is paused before anything is queued.
            soundPlayer.Pause();

            // The free edition refuses extracted, summed, reversed and multi-file transfers. It
            // returns an empty name and reverts the view on the UI thread.
            if (Instance.Version == VersionControl.Free)
            {
                if (WaveformViewModel.Instance.IsExtracted)
                {
                    RxApp.MainThreadScheduler.Schedule(() =>
                    {
                        // Bring up freemium notice.
                        IsFreeEditionMessage("Transferring of 'Extracted Channels'");
                        RestoreExtractedFile();
                    });
                    return outputFilename;
                }
                else if (IsSummed2Mono)
                {
                    RxApp.MainThreadScheduler.Schedule(() =>
                    {
                        // Bring up freemium notice.
                        IsFreeEditionMessage("Transferring of 'Summed Channels'");
                        RestoreMergedFile();
                    });
                    return outputFilename;
                }
                else if (IsReversed)
                {
                    RxApp.MainThreadScheduler.Schedule(() =>
                    {
                        // Bring up freemium notice.
                        IsFreeEditionMessage("Transferring of 'Reversed' files");
                        RestoreExtractedFile();
                    });
                    return outputFilename;
                }
                else if (!isSingleSelected())
                {
                    Utils.SetMark("Multi-file Transfer NOT allowed in FREE Edition");
                    return outputFilename;
                }
            }

            var transferPath = elvezoOptions.Instance.InfoStripOption.TransferPath;

            try
            {
                // If this is cloudpack, let's check for access to download path.
                isLocalCloud = false;
                string folder = tagModel.folder;
                // Folder values of type 3 are decrypted with a fixed key, type 2 is stored as
                // plain text, and all others are decrypted with the user id.
                if (tagModel.is_cloudpack == 3)
                    folder = Encryption.Decrypt(tagModel.folder, "YOUR_CLOUDPACK_KEY");
                else if (tagModel.is_cloudpack != 2)
                    folder = Encryption.Decrypt(tagModel.folder, strUserID);

                if (folder.StartsWith("http"))
                {
                    if (tagModel.is_cloudpack == 2)
                    {
                        Uri uri = new Uri(tagModel.folder);
                        string name = uri.AbsolutePath;
                        // The cache name is the last URL segment. For example,
                        // ".../packs/rain.wav" gives "rain.wav" in appDataCloud.
                        string resourceName = name.Substring(name.LastIndexOf('/') + 1);
                        var sPath = Path.Combine(appDataCloud, resourceName);
                        isLocalCloud = Utils.DetermineLocalCloud(sPath);
                        if (isLocalCloud)
                        {
                            // By default, set the playback path to the downloaded file.
                            tagModel.downloadedPath = sPath;
                        }

                        isLocalCloud = false;
                    }
                    else
                    {
                        isLocalCloud = Utils.DetermineLocalCloud(Path.Combine(appDataCloud, tagModel.sFilename));
                    }
                }

                // A cached cloud file is copied from appDataCloud instead of its remote folder.
                if (isLocalCloud)
                    tagModel.folder = appDataCloud;

                CopyFileWithProcessing(tagModel, pTransferInfo);
            }
            catch (Exception e)
            {
                RxApp.MainThreadScheduler.Schedule(() =>
                        Utils.ShowMessage(LogEventType.Error, "CopyFileToTransferPath:", e.Message, transferPath, null));
            }

            Utils.DeepLogWrite("CopyFileToTransferPath End <<<<<");

            // The returned name comes from currentProcessedTagModel, not from this call. It is
            // empty when that is null.
            if (currentProcessedTagModel == null)
                return "";

            return currentProcessedTagModel.outputFilename;
        }

        private void OnMashAndReplace()
        {
            // Mash and replace needs Version2 or later and a split-file player.
            if (Version < VersionControl.Version2)
                return;

            if (!soundPlayer._IsSplitFiles)
                return;

            WaveformViewModel.Instance.MashAndReplaceAsync();
        }

        /// <summary>
        /// View the Worker's "Split Pans" in WF for Mash and Replace output assembly. Version 3 ONLY - For Split files.
        /// </summary>
        public void MashAndReplace()
        {
            // Only Version3 proceeds. The selection must be non-empty, since item 0 is read before
            // the split check.
            if (Version != VersionControl.Version3)
                return;

            // Working with Split Files.
            List<SoundViewModel> tempList = SelectedSounds;

            if (tempList == null)
                return;

            string fileToPlayAndSave = tempList[0].filename;

            if (soundPlayer._IsSplitFiles)
            {
                // Split files allow exactly one selected record.
                if (tempList.Count != 1)
                {
                    Utils.ShowMessage(LogEventType.Warning, "Mash & Replace Error:", "Please select one record only.");
                    return;
                }
                else
                {
                    // View the pan-stitched version.
                    try
                    {
                        WaveformViewModel.Instance.isItMashAndReplace = true;
                        WaveformViewModel.Instance.MashAndReplaceSourceFile = Path.Combine(tempList[0].sFolder, fileToPlayAndSave);

                        TransferInfo transferInfo = new TransferInfo();
                        transferInfo.filesToTransfer = new Queue<TagModel>();
                    }
                    catch { }
                }
            }
        }
    }
}
