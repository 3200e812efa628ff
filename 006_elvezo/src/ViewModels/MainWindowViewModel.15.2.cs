/*
 * Reverses the current audio region with the BASS library, builds waveform cache files for the
 * whole results list on a background worker, and restores channel playback after extraction.
 * Reversing takes two calls: the first only starts a copy, and a later call decodes the source
 * backwards into a temporary WAV and plays it. The waveform builder starts one build at a time
 * through the shared WaveformEngine singleton and polls its IsBuiltResult. The per-outcome
 * counters it fills are fields read later by the completion handler for its summary. Smaller
 * helpers map the transfer sample-rate index, turn pitch-slider values into frequencies, flip
 * playback direction and gate free-edition features.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using System.Threading;
using Avalonia.Input;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.Models;
using elvezo.Services;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Options;
using elvezo.ViewModels.Tools;
using elvezo.Views;
using elvezo.WPFSoundVisualizationLib;
using ReactiveUI;
using Un4seen.Bass;
using Un4seen.Bass.AddOn.Enc;
using Un4seen.Bass.AddOn.Fx;
using static elvezo.Helper.Utils;
using File = System.IO.File;

namespace elvezo.ViewModels;

public partial class MainWindowViewModel : ReactiveObject
{
    /// <summary>
    /// Reverse the current playback position region
    /// </summary>
    public void ReverseRegion(string filePath, bool bRefresh)
    {
        // The cue sheet is fetched up front, but its sample rate is only read in the refresh
        // branch below.
        var cuesheet = GetFileInfo();

        var dupCount = false;
        // A call made while the flag is clear only sets it and starts a copy, then returns before
        // any reversing. The reverse work below runs only on a call made while the flag is already
        // set.
        if (!bReverseAfterCopy)
        {
            bReverseAfterCopy = true;

            if (TabState == TabStateEnum.ResultPane)
            {
                var tagmodelList = new List<TagModel>();
                // In the results pane, exactly one selected sound is copied through the list
                // overload using its TagModel. Zero or several selections fall back to
                // CopyFile(null), as in every other tab state.
                if (TaglistViewModel.Instance.SelectedSounds.Count == 1)
                {
                    tagmodelList.Add(TaglistViewModel.Instance.SelectedSounds[0].TagModel);
                    CopyFile(tagmodelList, null, false);
                }
                else
                {
                    CopyFile(null);
                }
            }
            else
            {
                CopyFile(null);
            }
            return;
        }

        // The playhead stays hidden while the reversed file is produced and, in the refresh
        // branch, while it is loaded.
        WaveformViewModel.Instance.mrkPlayHeadVisible = false;

        //If the file is already \basehead_tmp\Rvrs
        var strFullpath = Path.Combine(appDataTemp, Path.GetFileName(filePath));
        // A source such as "take.wav" becomes "take_Rvrs.wav" in appDataTemp. A name that already
        // contains "_Rvrs" keeps its name. In both cases CreateUniqueFilename gets the solo index
        // and the mute state, so it can pick a distinct target.
        if (!Path.GetFileName(filePath).Contains("_Rvrs"))
        {
            var strFile = Path.GetFileNameWithoutExtension(filePath);
            strFile = strFile + "_Rvrs.wav";
            var strPath = Path.Combine(appDataTemp, strFile);

            strFullpath = NewNameUtil.CreateUniqueFilename(strPath, iSoloed, bIsAnyChannelMuted(), out dupCount);
        }
        else
        {
            strFullpath = NewNameUtil.CreateUniqueFilename(strFullpath, iSoloed, bIsAnyChannelMuted(), out dupCount);
        }

        // The 20000-byte buffer only pulls decoded data through the channel. Its contents are
        // discarded, because the attached encoder writes the output file.
        var buffer = new byte[20000];
        try
        {
            if (!Directory.Exists(appDataTemp))
                Directory.CreateDirectory(appDataTemp);
            if (!File.Exists(filePath))
            {
                SetMark("Reverse Error:  File Missing", true);
                return;
            }
            // The source is opened as a decode-only stream, so it is read rather than sent to the
            // output device. The reverse stream is built on top of it with FREESOURCE, so freeing
            // the reverse stream later also frees the source.
            var chan = Bass.BASS_StreamCreateFile(filePath, 0L, 0L, BASSFlag.BASS_STREAM_DECODE);
            var srcChan = chan;
            chan = BassFx.BASS_FX_ReverseCreate(chan, 1f, BASSFlag.BASS_STREAM_DECODE | BASSFlag.BASS_FX_FREESOURCE);
            // Without a reverse stream, FREESOURCE never takes ownership of the source, so the
            // source is freed here by hand.
            if (chan == 0 && srcChan != 0)
                Bass.BASS_StreamFree(srcChan);
            // When either create call returns 0 nothing is written, and the method stops below
            // without marking the region as reversed.
            if (chan != 0)
            {
                // The encoder writes raw PCM to strFullpath as data passes through chan. AUTOFREE
                // ends the encoder when chan is freed after the loop.
                BassEnc.BASS_Encode_Start(chan, strFullpath,
                    BASSEncode.BASS_ENCODE_PCM | BASSEncode.BASS_ENCODE_AUTOFREE, null, IntPtr.Zero);
                var len = 0;
                // Each GetData call decodes the next block backwards and feeds it to the encoder.
                // The loop ends when BASS returns -1, at the end of the stream or on an error.
                do
                {
                    len = Bass.BASS_ChannelGetData(chan, buffer, 20000);
                } while (len != -1);
                Bass.BASS_StreamFree(chan);
            }
            else
            {
                SetMark("File Reversing Error:", true);
                return;
            }
        }
        catch (Exception ex)
        {
            // An exception leaves IsReversedRegion and strTempReversedFile untouched, so the
            // region is not treated as reversed.
            LogWrite(LogEventType.Error, "File Reversing Error: " + ex.Message);
            SetMark("File Reversing Error:", true);
            return;
        }

        // Only the file name is stored in strTempReversedFile; the directory is always
        // appDataTemp.
        var fileName = Path.GetFileName(strFullpath);
        var filePath2 = appDataTemp;
        strTempReversedFile = fileName;
        IsReversedRegion = true;

        // The zoom bounds are saved into the ForRev fields before the live bounds are set to -1,
        // so the values from before reversing survive the reset.
        WaveformViewModel.Instance._zoomStartBytesForRev = WaveformViewModel.Instance._zoomStartBytes;
        WaveformViewModel.Instance._zoomEndBytesForRev = WaveformViewModel.Instance._zoomEndBytes;
        WaveformViewModel.Instance._zoomStartBytes = -1;
        WaveformViewModel.Instance._zoomEndBytes = -1;

        if (bRefresh)
        {
            WaveformViewModel.Instance.WaveformRedraw();
            SetMark("Region Reversed!   (ESC) to Cancel", true);
            WaveformViewModel.Instance.mrkPlayHeadVisible = false;

            // The slider gets the transfer rate rather than the source rate whenever one is
            // chosen. For example, IdxSampleRate 2 gives 48000 even for a 44100 source.
            PitchSliderViewModel.Instance.SetSliderPitch(GetTransferSampleRate((int)cuesheet.sample_rate), false);

            // A pause position of zero makes the reversed file start from its beginning.
            soundPlayer._PausePos = 0;
            // IsCopyProcessing is held false only around Play and Pause, and is then restored to
            // the saved value.
            var tem = IsCopyProcessing;
            if (IsCopyProcessing)
                IsCopyProcessing = false;

            soundPlayer.Play(Path.Combine(filePath2, fileName));

            // Without auto-play, the reversed file is loaded and then paused at once, ready for
            // the user to start it.
            if (!InfoStripViewModel.Instance.IsAutoPlay)
            {
                soundPlayer.Pause();
                WaveformViewModel.Instance.mrkPlayHeadVisible = false;
            }
            IsCopyProcessing = tem;
        }
    }

    private void restoreWorker_DoWork(object sender, DoWorkEventArgs e)
    {

        // The flag stays set for the whole restore and is cleared by the completion handler
        // whether or not the work was cancelled.
        bExtractFlag = true;
        RestorePlayback();
    }

    private void restoreWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
    {
        //Return to bQuickPlayMode
        var bQuickPlayMode = false;
        // Ctrl or Cmd held when the worker finishes selects quick-play handling for the ExtractWF
        // call below.
        if (IsCtrlOrCMDKeyDown())
        {
            bQuickPlayMode = true;
        }

        //set the waiting time for 20 seconds(RestorePlayBack is very slow)
        var totalWaitSeconds = 20.0;

        //Processed wait time
        var waitTime = 0.0;

        // This event is never signalled, so WaitAny simply blocks the current thread for 50 ms on
        // each pass.
        var waitHandles = new WaitHandle[]
        {
            new AutoResetEvent(false)
        };

        // With 50 ms steps and a 20-second limit, the loop polls bIsDrawn about 400 times before
        // giving up.
        while (!bIsDrawn)
        {
            // The loop reports "not completed" once waitTime exceeds totalWaitSeconds or the work
            // was cancelled.
            if (totalWaitSeconds < waitTime || e.Cancelled)
            {
                SetMark("Channel Extraction Not Completed.", true);
                break;
            }
            //Waiting for 50 mils(Next line)
            WaitHandle.WaitAny(waitHandles, 50);
            // waitTime adds the nominal step rather than measured elapsed time.
            waitTime += 0.05;
        }

        bExtractFlag = false;
        // ExtractWF still runs after a timeout; only a cancelled worker skips it.
        if (!e.Cancelled)
        {
            //Turn bIsDrawn flg OFF 
            bIsDrawn = false;
            //Temporarily change to Normal Mode
            if (bQuickPlayMode)
            {
                // LastSpecialKeyDown is forced to LeftCtrl only for the length of the ExtractWF
                // call and is set back to None right after it.
                LastSpecialKeyDown = Key.LeftCtrl;
            }
            if (!string.IsNullOrEmpty(strChannel))
            {
                ExtractWF(strChannel, false);
            }

            //return quickplay
            if (bQuickPlayMode)
            {
                LastSpecialKeyDown = Key.None;
            }
        }

        //Force Off Merged Display
        WaveformViewModel.Instance.IsMerged = false;
        // The channel name is cleared on every path, so a later restore extracts nothing unless
        // strChannel is set again.
        strChannel = "";
    }

    private void buildWaveformWorker_DoWork(object sender, DoWorkEventArgs e)
    {
        // bIsBuilding is cleared on both cancel paths below and in the completion handler.
        bIsBuilding = true;
        // This first count comes from the result table and only drives the empty check. It is then
        // replaced by the count of the list GetFilesInfo returns, which the progress and summary
        // use.
        recordCount = ResultsViewModel.Instance.SoundTable.Count;
        //Maximum waiting time per file
        var totalWaitSeconds = 12.0;
        cloudCount = 0;

        //Processing space and serial number
        var currentRecord = 0;
        iCurrentRecord = 0;

        //Total unbuild records
        var unBuildRecords = 0;

        //timeOut records
        timeOutRecords = 0;

        //existing records
        existingRecords = 0;

        //missing records
        missingRecords = 0;

        //cancelled records
        cancelledRecords = 0;

        //other records
        otherRecords = 0;

        // With an empty result list the worker returns before GetFilesInfo runs, after all
        // counters are reset, and completion reports a zero summary.
        if (recordCount == 0) return;

        // All counters above are fields, because buildWaveformWorker_RunWorkerCompleted reads them
        // for its summary.
        var soundList = GetFilesInfo(true);
        recordCount = soundList.Count;

        foreach (var cuesheet in soundList)
        {
            //Processed time
            var waitTime = 0.0;

            if (buildWaveformWorker.CancellationPending)
            {
                e.Cancel = true;
                bIsBuilding = false;
                ShowInfoMessageOnResults(LogEventType.Information, "BuildAllWaveform_DoWork", "Building of WF's Cancelled.");

                return;
            }

            // HTTP and "Encrypted" entries are never built. They only count toward cloudCount and
            // move the progress bar. For example, with recordCount 4, the third such entry shows
            // 75%.
            var file = cuesheet.sFullPath;
            if (file.StartsWith("http") || cuesheet.sFullPath.StartsWith("Encrypted"))
            {
                cloudCount++;
                currentRecord++;
                // The lambda runs later on the UI thread, so the counter is copied into a local
                // first.
                var progress = currentRecord;
                RxApp.MainThreadScheduler.Schedule(() =>
                {
                    if (infobar != null)
                    {
                        infobar.ProgressValue = progress * 100d / recordCount;
                        // This branch shows currentRecord after incrementing it.
                        infobar.ProgressText = $"creating cache " +
                            $"{progress} of {recordCount}";

                        if (infobar.ProgressValue >= 100d)
                        {
                            infobar.Hide();
                        }
                    }
                });
            }
            else
            {
                // This event is never signalled either; WaitAny serves as a 20 ms sleep between
                // polls.
                var waitHandles = new WaitHandle[]
                {
                    new AutoResetEvent(false)
                };

                // The result is reset for each file because the engine singleton is shared. The
                // poll below relies on the engine replacing Unset when its build ends.
                WaveformEngine.Instance.IsBuiltResult = BuildResult.Unset;

                var strTarget = "";
                var path = cuesheet.sFullPath;
                // A local path with no file on disk is counted as missing without asking the
                // engine.
                if (!path.StartsWith("http") && !File.Exists(path))
                {
                    WaveformEngine.Instance.IsBuiltResult = BuildResult.FileMissing;
                }
                else
                {
                    var isSplit = false;
                    // An is_split value of -2 marks a split sound. Its parts' full paths are
                    // passed to the engine together with their count.
                    if (cuesheet.is_split == -2) isSplit = true;

                    strTarget = CreateCachePath(cuesheet, isSplit);

                    // An empty cache path also counts as missing. An existing cache file is
                    // counted and never rebuilt.
                    if (string.IsNullOrEmpty(strTarget))
                    {
                        WaveformEngine.Instance.IsBuiltResult = BuildResult.FileMissing;
                    }
                    else if (File.Exists(strTarget))
                    {
                        WaveformEngine.Instance.IsBuiltResult = BuildResult.ExistingWF;
                    }
                    else
                    {
                        SplitWFParams splitWFParams = null;
                        if (isSplit)
                        {
                            var splitFilePaths = cuesheet.SplitSounds
                                .Select(x => x.GetFullPath()).ToArray();
                            splitWFParams = new SplitWFParams(true, "", splitFilePaths, splitFilePaths.Length);
                        }

                        //CacheX 20230914
                        WaveformEngine.Instance.BuildWaveformData(
                            cuesheet, strTarget, splitWFParams);

                        // With 20 ms steps and a 12-second limit, a file gets about 600 polls. A
                        // cancel request during the wait also takes this branch and is counted as
                        // a timeout.
                        while (WaveformEngine.Instance.IsBuiltResult == BuildResult.Unset)
                        {
                            //Move to the next if build fail within 12 seconds
                            if (totalWaitSeconds < waitTime || buildWaveformWorker.CancellationPending)
                            {
                                //2024.2.2 Cancel the build for the effective use of memory
                                WaveformEngine.Instance.CancelBuildAsync = true;

                                Utils.LogWrite(LogEventType.Information,
                                    "DoWork: Skipped Build(Timeout): " +
                                    "path=" + cuesheet.sFullPath);

                                // After a timeout the result is usually still Unset, which has no
                                // case in the switch, so the file is counted only once.
                                timeOutRecords++;
                                break;
                            }

                            WaitHandle.WaitAny(waitHandles, 20);
                            waitTime += 0.02;
                        }
                    }
                }
                //Count Result Types
                switch (WaveformEngine.Instance.IsBuiltResult)
                {
                    // Succeeded and Unset have no case. The completion handler derives successful
                    // builds by subtracting every counted category from the total.
                    case BuildResult.ExistingWF: existingRecords++;
                        break;
                    case BuildResult.FileMissing: missingRecords++;
                        break;
                    case BuildResult.Cancelled: cancelledRecords++;
                        break;
                    case BuildResult.Other: otherRecords++;
                        break;
                }
                // unBuildRecords is the running total of every category so far and only appears in
                // the log line.
                unBuildRecords = timeOutRecords
                    + existingRecords
                    + missingRecords
                    + cancelledRecords
                    + otherRecords;

                // Timed-out files are logged here as well, since their result stays Unset.
                if (WaveformEngine.Instance.IsBuiltResult != BuildResult.Succeeded
                    && WaveformEngine.Instance.IsBuiltResult != BuildResult.ExistingWF)
                {
                    LogWrite(LogEventType.Information,
                        $"DoWork: Build is failed or cancelled. " +
                        $"path={cuesheet.sFullPath} unBuildRecords={unBuildRecords}");
                }

                // Unlike the cloud branch, this lambda closes over currentRecord itself rather
                // than a copy. It shows whatever the counter holds when the UI thread runs it.
                RxApp.MainThreadScheduler.Schedule(() =>
                {
                    if (infobar != null)
                    {
                        infobar.ProgressValue = currentRecord * 100d / recordCount;
                        infobar.ProgressText = $"creating cache " +
                            $"{currentRecord.ToString()} of {recordCount}";

                        if (infobar.ProgressValue >= 100d)
                        {
                            infobar.Hide();
                        }
                    }
                });

                // A cancel request that arrives during a build stops the loop after this file's
                // progress update.
                if (buildWaveformWorker.CancellationPending)
                {
                    e.Cancel = true;
                    bIsBuilding = false;
                    SetMark("Building Waveforms Cancelled", true);
                    return;
                }
                // Here the counter is only advanced after the progress update has been scheduled;
                // the cloud branch advances it first.
                currentRecord++;
            }
        } //ForEach
    }

    public void BuildAllWaveforms()
    {
        // Playback is paused before the batch build starts.
        soundPlayer.Pause();

        infobar = ShowProgressInfoBar(ProgressType.BuildAllWaveforms, "Build All Waveforms:",
            "building .wf cache files for current Results List...", true);
        // Closing the progress bar is the user's way to cancel the build. The bar is created
        // before the worker starts because DoWork reads the same infobar field.
        infobar.OnCloseEvent += CancelBuildWaveforms;

        buildWaveformWorker.RunWorkerAsync();
    }
    public void CancelBuildWaveforms(object sender, EventArgs e)
    {
        // Unsubscribing and nulling infobar stops the scheduled progress updates, which check for
        // null, and makes the completion handler skip Hide.
        if (infobar != null)
        {
            infobar.OnCloseEvent -= CancelBuildWaveforms;
            infobar = null;
        }
        // CancelAsync only raises CancellationPending. DoWork sees it before each file and during
        // each build wait.
        buildWaveformWorker.CancelAsync();
    }

    public void buildWaveformWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
    {
        bIsBuilding = false;
        // e.Cancelled is true when DoWork set e.Cancel before one of its early returns.
        if (e.Cancelled)
        {
            SetMark("Build .wf's cancelled.", true);
        }
        else
        {
            var cloudCountStr = "";
            if (cloudCount > 0)
            {
                cloudCountStr = $" & skipped {cloudCount} HTTP files";
            }

            // New files are the total minus every counted category and the cloud skips. For
            // example, 10 records with 3 existing, 1 missing, 1 timeout and 2 cloud give 10 - 5 -
            // 2 = 3.
            var fileCount = recordCount - (timeOutRecords + existingRecords + missingRecords + cancelledRecords + otherRecords) - cloudCount;
            // Files that already existed do not trigger the longer message; only missing,
            // timed-out, cancelled or other results do.
            if (missingRecords == 0 && timeOutRecords + cancelledRecords + otherRecords == 0)
            {
                ShowInfoMessage(LogEventType.Success, "Waveform Building Completed:",
                    $"{existingRecords} already existed, {fileCount}{cloudCountStr} new files created.");
            }
            else
            {
                ShowInfoMessage(LogEventType.Success, "Waveform Building Completed:",
                    $"{existingRecords} already existed, {fileCount}{cloudCountStr} new files created.\n{missingRecords} records missing and {(timeOutRecords + cancelledRecords + otherRecords)} skipped.");
            }
        }

        if(infobar!=null)
            infobar.Hide();
    }

    public bool isRegion()
    {
        // A region needs a single selection plus one of three signs: zoom, the yellow marker, or
        // an explicit region selection.
        if (!isSingleSelected()) return false;
        if (WaveformViewModel.Instance._zoomed || WaveformViewModel.Instance.mrkInYellowVisible ||
            isRegionSelected)
            return true;
        else
            return false;
    }

    public bool bIsAnyChannelMuted()
    {
        // mute starts true, so a channel count above 16 matches no case and the method reports a
        // muted channel.
        var mute = true;
        // For 7 to 16 channels, only the first N mute boxes are checked, where N is the channel
        // count.
        if (WaveformEngine.Instance.channels > 6)
        {
            switch (WaveformEngine.Instance.channels)
            {
                case 7:
                    if (QAPViewModel.Instance.chkMute01 || QAPViewModel.Instance.chkMute02 ||
                        QAPViewModel.Instance.chkMute03 || QAPViewModel.Instance.chkMute04 ||
                        QAPViewModel.Instance.chkMute05 || QAPViewModel.Instance.chkMute06 ||
                        QAPViewModel.Instance.chkMute07)
                    {
                        mute = true;
                    }
                    else
                    {
                        mute = false;
                    }
                    break;
                case 8:
                    if (QAPViewModel.Instance.chkMute01 || QAPViewModel.Instance.chkMute02 ||
                        QAPViewModel.Instance.chkMute03 || QAPViewModel.Instance.chkMute04 ||
                        QAPViewModel.Instance.chkMute05 || QAPViewModel.Instance.chkMute06 ||
                        QAPViewModel.Instance.chkMute07 || QAPViewModel.Instance.chkMute08)
                    {
                        mute = true;
                    }
                    else
                    {
                        mute = false;
                    }
                    break;
                case 9:
                    if (QAPViewModel.Instance.chkMute01 || QAPViewModel.Instance.chkMute02 ||
                        QAPViewModel.Instance.chkMute03 || QAPViewModel.Instance.chkMute04 ||
                        QAPViewModel.Instance.chkMute05 || QAPViewModel.Instance.chkMute06 ||
                        QAPViewModel.Instance.chkMute07 || QAPViewModel.Instance.chkMute08 ||
                        QAPViewModel.Instance.chkMute09)
                    {
                        mute = true;
                    }
                    else
                    {
                        mute = false;
                    }
                    break;
                case 10:
                    if (QAPViewModel.Instance.chkMute01 || QAPViewModel.Instance.chkMute02 ||
                        QAPViewModel.Instance.chkMute03 || QAPViewModel.Instance.chkMute04 ||
                        QAPViewModel.Instance.chkMute05 || QAPViewModel.Instance.chkMute06 ||
                        QAPViewModel.Instance.chkMute07 || QAPViewModel.Instance.chkMute08 ||
                        QAPViewModel.Instance.chkMute09 || QAPViewModel.Instance.chkMute10)
                    {
                        mute = true;
                    }
                    else
                    {
                        mute = false;
                    }
                    break;
                case 11:
                    if (QAPViewModel.Instance.chkMute01 || QAPViewModel.Instance.chkMute02 ||
                        QAPViewModel.Instance.chkMute03 || QAPViewModel.Instance.chkMute04 ||
                        QAPViewModel.Instance.chkMute05 || QAPViewModel.Instance.chkMute06 ||
                        QAPViewModel.Instance.chkMute07 || QAPViewModel.Instance.chkMute08 ||
                        QAPViewModel.Instance.chkMute09 || QAPViewModel.Instance.chkMute10 ||
                        QAPViewModel.Instance.chkMute11)
                    {
                        mute = true;
                    }
                    else
                    {
                        mute = false;
                    }
                    break;
                case 12:
                    if (QAPViewModel.Instance.chkMute01 || QAPViewModel.Instance.chkMute02 ||
                        QAPViewModel.Instance.chkMute03 || QAPViewModel.Instance.chkMute04 ||
                        QAPViewModel.Instance.chkMute05 || QAPViewModel.Instance.chkMute06 ||
                        QAPViewModel.Instance.chkMute07 || QAPViewModel.Instance.chkMute08 ||
                        QAPViewModel.Instance.chkMute09 || QAPViewModel.Instance.chkMute10 ||
                        QAPViewModel.Instance.chkMute11 || QAPViewModel.Instance.chkMute12)
                    {
                        mute = true;
                    }
                    else
                    {
                        mute = false;
                    }
                    break;
                case 13:
                    if (QAPViewModel.Instance.chkMute01 || QAPViewModel.Instance.chkMute02 ||
                        QAPViewModel.Instance.chkMute03 || QAPViewModel.Instance.chkMute04 ||
                        QAPViewModel.Instance.chkMute05 || QAPViewModel.Instance.chkMute06 ||
                        QAPViewModel.Instance.chkMute07 || QAPViewModel.Instance.chkMute08 ||
                        QAPViewModel.Instance.chkMute09 || QAPViewModel.Instance.chkMute10 ||
                        QAPViewModel.Instance.chkMute11 || QAPViewModel.Instance.chkMute12 ||
                        QAPViewModel.Instance.chkMute13)
                    {
                        mute = true;
                    }
                    else
                    {
                        mute = false;
                    }
                    break;
                case 14:
                    if (QAPViewModel.Instance.chkMute01 || QAPViewModel.Instance.chkMute02 ||
                        QAPViewModel.Instance.chkMute03 || QAPViewModel.Instance.chkMute04 ||
                        QAPViewModel.Instance.chkMute05 || QAPViewModel.Instance.chkMute06 ||
                        QAPViewModel.Instance.chkMute07 || QAPViewModel.Instance.chkMute08 ||
                        QAPViewModel.Instance.chkMute09 || QAPViewModel.Instance.chkMute10 ||
                        QAPViewModel.Instance.chkMute11 || QAPViewModel.Instance.chkMute12 ||
                        QAPViewModel.Instance.chkMute13 || QAPViewModel.Instance.chkMute14)
                    {
                        mute = true;
                    }
                    else
                    {
                        mute = false;
                    }
                    break;
                case 15:
                    if (QAPViewModel.Instance.chkMute01 || QAPViewModel.Instance.chkMute02 ||
                        QAPViewModel.Instance.chkMute03 || QAPViewModel.Instance.chkMute04 ||
                        QAPViewModel.Instance.chkMute05 || QAPViewModel.Instance.chkMute06 ||
                        QAPViewModel.Instance.chkMute07 || QAPViewModel.Instance.chkMute08 ||
                        QAPViewModel.Instance.chkMute09 || QAPViewModel.Instance.chkMute10 ||
                        QAPViewModel.Instance.chkMute11 || QAPViewModel.Instance.chkMute12 ||
                        QAPViewModel.Instance.chkMute13 || QAPViewModel.Instance.chkMute14 ||
                        QAPViewModel.Instance.chkMute15)
                    {
                        mute = true;
                    }
                    else
                    {
                        mute = false;
                    }
                    break;
                case 16:
                    if (QAPViewModel.Instance.chkMute01 || QAPViewModel.Instance.chkMute02 ||
                        QAPViewModel.Instance.chkMute03 || QAPViewModel.Instance.chkMute04 ||
                        QAPViewModel.Instance.chkMute05 || QAPViewModel.Instance.chkMute06 ||
                        QAPViewModel.Instance.chkMute07 || QAPViewModel.Instance.chkMute08 ||
                        QAPViewModel.Instance.chkMute09 || QAPViewModel.Instance.chkMute10 ||
                        QAPViewModel.Instance.chkMute11 || QAPViewModel.Instance.chkMute12 ||
                        QAPViewModel.Instance.chkMute13 || QAPViewModel.Instance.chkMute14 ||
                        QAPViewModel.Instance.chkMute15 || QAPViewModel.Instance.chkMute16)
                    {
                        mute = true;
                    }
                    else
                    {
                        mute = false;
                    }
                    break;
            }
        }
        else
        {
            // Six or fewer channels always check the first six mute boxes, whatever the actual
            // count.
            if (QAPViewModel.Instance.chkMute01 || QAPViewModel.Instance.chkMute02 ||
                QAPViewModel.Instance.chkMute03 || QAPViewModel.Instance.chkMute04 ||
                QAPViewModel.Instance.chkMute05 || QAPViewModel.Instance.chkMute06)
            {
                mute = true;
            }
            else
            {
                mute = false;
            }
        }

        return mute;
    }

    public int GetTransferSampleRate(int origin)
    {
        var iSampleRate = 0;
        // Index 1 to 6 picks a fixed rate. For example, index 4 gives 96000.
        switch (TransferOptionViewModel.Instance.IdxSampleRate)
        {
            case 1:
                iSampleRate = 44100;
                break;

            case 2:
                iSampleRate = 48000;
                break;

            case 3:
                iSampleRate = 88200;
                break;

            case 4:
                iSampleRate = 96000;
                break;

            case 5:
                iSampleRate = 176400;
                break;

            case 6:
                iSampleRate = 192000;
                break;

            // Any other index, including 0, keeps the caller's rate.
            default:
                iSampleRate = origin;
                break;
        }

        return iSampleRate;
    }

    public float calcRealFreqFromPitchSliderValue(float fr, float value)
    {
        float sfreq = 0;
        // A value of zero takes the else branch, where subtracting nothing returns fr in the first
        // two modes.
        if (value > 0)
        {
            // With no mode set, the value is a percentage of fr. For example, fr 44100 and value
            // 10 give 44100 + 4410 = 48510.
            if (_MainOption.IsPitchSliderMode == null)
            {
                sfreq = fr + (value * (fr / 100.0f));
            }
            else if ((bool)_MainOption.IsPitchSliderMode)
            {
                // In this mode each step is fr/24. For example, fr 48000 and value 2 give 48000 +
                // 4000 = 52000.
                sfreq = fr + ((fr / 12.0f) / 2.0f * value);
            }
            else
            {
                // In the remaining mode the slider value is itself the frequency.
                sfreq = value;
            }
        }
        else
        {
            // The sign is dropped before use, so the direct-value mode returns |value| even for
            // negative inputs, and 0 for zero.
            value = Math.Abs(value);

            if (_MainOption.IsPitchSliderMode == null)
            {
                sfreq = fr - (value * (fr / 100.0f));
            }
            else if ((bool)_MainOption.IsPitchSliderMode)
            {
                sfreq = fr - ((fr / 12.0f) / 2.0f * value);
            }
            else
            {
                sfreq = value;
            }
        }

        return sfreq;
    }


    public void chkDirection_Checked()
    {
        // チェック処理
        if (soundPlayer.StreamsTempo[0] == 0 && bSearched)
        {
            if (_GeneralOption.IsCloudNAS) SetMark("Disabled by the Cloud NAS Option.", true);
            else SetMark("Reverse NOT Possible with Cloud Files", true);
            InfoStripViewModel.Instance.IsDirection = false;
            return;
        }

        // When a yellow-marked region has a non-zero stretch and the direction slider was not
        // changed, the stretch is reset to 0 and disabled before reversing.
        if (!ProcessViewModel.Instance.isSldrDirectionChanged
            && WaveformViewModel.Instance.mrkInYellowVisible
            && ProcessViewModel.Instance.sliderStretch != 0)
        {
            ProcessViewModel.Instance.sliderStretch = 0;
            ProcessViewModel.Instance.sliderStrectchEnabled = false;
        }

        soundPlayer.Pause();
        // REVERSE_DIR -1 plays backwards. Playback is paused first and restarted afterwards.
        Bass.BASS_ChannelSetAttribute(
            soundPlayer.StreamsTempo[0],
            BASSAttribute.BASS_ATTRIB_REVERSE_DIR, -1f);

        // Split files use stream indices 0 through 5, and every one of them gets the same
        // direction.
        if (soundPlayer._IsSplitFiles)
        {
            for (var x = 1; x < 6; x++)
            {
                Bass.BASS_ChannelSetAttribute(
                soundPlayer.StreamsTempo[x],
                BASSAttribute.BASS_ATTRIB_REVERSE_DIR, -1f);
            }
        }
        // With no current cue sheet, playback stays paused.
        var cuesheet = GetFileInfo();
        if (cuesheet is null) return;
        soundPlayer.Play(cuesheet.sFullPath);
    }

    public void chkDirection_UnChecked()
    {
        // チェック解除処理
        soundPlayer.Pause();
        // REVERSE_DIR 1 restores forward playback. Unlike the checked handler, this applies
        // without any guard.
        Bass.BASS_ChannelSetAttribute(
            soundPlayer.StreamsTempo[0],
            BASSAttribute.BASS_ATTRIB_REVERSE_DIR, 1f);

        if (soundPlayer._IsSplitFiles)
        {
            for (var x = 1; x < 6; x++)
            {
                Bass.BASS_ChannelSetAttribute(
                    soundPlayer.StreamsTempo[x],
                    BASSAttribute.BASS_ATTRIB_REVERSE_DIR, 1f);
            }
        }

        // As in the checked handler, playback resumes only if a current cue sheet exists.
        var cuesheet = GetFileInfo();
        if (cuesheet is not null) soundPlayer.Play(cuesheet.sFullPath);
    }

    public void IsFreeEditionMessage(string feature)
    {
        // Only the Free edition sees the notice; every other version returns without pausing.
        if (Instance.Version != Model.Enum.VersionControl.Free) return;

        soundPlayer.Pause();
        BeepPlayer.Play(elvezoOptions.Instance.PersonalizeOption.InfoAlert);
        var wndNtAllow = new WindowNotAllowedFeature();
        // The feature name is placed on the dialog's singleton view model before the modal dialog
        // opens over the main window.
        WindowNotAllowedFeatureViewModel.Instance.Feature = feature;
        wndNtAllow.ShowDialog(MainWindow.Instance);
    }
}
