/*
 * ExtractWF isolates one channel of the selected sound so that it is shown and heard on its own.
 * It runs a series of guards, then takes one of two routes. Split files keep one path per channel
 * in SplitPaths; interleaved files are checked against their channel count and have their marker,
 * zoom and pause state saved first. Both routes solo the channel through QAPViewModel, unmute any
 * stacked channels and redraw the waveform in yellow. Most state lives on the
 * WaveformViewModel.Instance singleton, plus fields here such as iPreExtractChanCount and
 * bExtractedHttp that carry over between calls. GetTrackName reads per-channel names from the
 * newline-separated track_title, and StripTrackNames drops "TRK...=" lines while a channel is
 * extracted.
 */
using System;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using Avalonia;
using ReactiveUI;
using elvezo.Helper;
using elvezo.Model.Enum;
using elvezo.Services;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Tools;
using elvezo.WPFSoundVisualizationLib;

namespace elvezo.ViewModels
{
    public partial class MainWindowViewModel : ReactiveObject
    {
        /// <summary>
        /// strChannel is the 1-based channel number as text. It is converted before the try block,
        /// so a non-numeric string throws to the caller rather than reaching the catch. isAllowed
        /// lets callers bypass the Results/Tree tab restriction and enables autoplay.
        /// bStackExtractInTaglist leaves the current stacking state as it is.
        /// </summary>
        public void ExtractWF(string strChannel, bool isAllowed = false, bool bStackExtractInTaglist = false)
        {
            // With force reference on, extraction is refused and all stack-extract state is reset,
            // so no stacked channels are carried into a later call.
            if (isForceRef)
            {
                Utils.ShowInfoMessage(LogEventType.Information, "Force Reference is Enabled:", "Channel extraction not possible with this option on.");
                WaveformViewModel.Instance.IsStackExtract = false;
                WaveformViewModel.Instance.stackExtractWaveCnt = 0;
                WaveformViewModel.Instance.extractedChans.Clear();
                return;
            }
            int channel = Convert.ToInt32(strChannel);
            // Ctrl/Cmd held, on a version above Lite, turns on stacking so earlier extracted
            // channels stay audible. A plain call turns stacking off and empties extractedChans
            // and its counter.
            if (bStackExtractInTaglist == false)
            {
                if (Utils.IsCtrlOrCMDKeyDown() == true && Version > VersionControl.Lite)
                {
                    WaveformViewModel.Instance.IsStackExtract = true;
                }
                else
                {
                    WaveformViewModel.Instance.IsStackExtract = false;
                    WaveformViewModel.Instance.stackExtractWaveCnt = 0;
                    WaveformViewModel.Instance.extractedChans.Clear();
                }
            }
            // Any existing solo is cleared before the download guard, so the solo is gone even if
            // the method then returns.
            if (iSoloed != 0)
            {
                QAPViewModel.Instance.SoloClear();
            }

            if (isDownloading == true)
            {
                Utils.SetMark("Not Downloaded Fully", true);
                return;
            }

            // For a repeat extraction, the selected sound's folder is decrypted to learn whether
            // its source starts with "http". Package sounds use a fixed key and all others use
            // strUserID. The resulting bExtractedHttp survives only while bRemember is true (see
            // the reset after GetFileInfo).
            if (WaveformViewModel.Instance.IsExtracted == true)
            {
                // A visible yellow in-marker counts as a region being present, so that region can
                // be restored after re-extraction.
                if (WaveformViewModel.Instance.mrkInYellowVisible == true)
                {
                    WaveformViewModel.Instance._isRegionPresent = true;
                }
                SoundViewModel? ritem = ResultsViewModel.Instance.SelectedSound;
                if (ritem == null)
                {
                    return;
                }
                // outdl is the same reference as ritem, which was already checked for null above.
                SoundViewModel? outdl = ritem;
                if (outdl != null)
                {
                    string sfullPath = "";
                    if (outdl.is_cloudpack == CloudPackType.IsPackage)
                    {
                        sfullPath = Encryption.Decrypt(outdl.folder, "bh-000");
                    }
                    else
                    {
                        sfullPath = Encryption.Decrypt(outdl.folder, strUserID);
                    }
                    if (sfullPath.StartsWith("http"))
                    {
                        bExtractedHttp = true;
                    }
                }
            }
            // First extraction: the region flag is kept only while the yellow in-marker is
            // visible, and the zoom state and split count are recorded. On a split file, a channel
            // above the split count is rejected here.
            if (WaveformViewModel.Instance.IsExtracted == false)
            {
                WaveformViewModel.Instance._isRegionPresent = WaveformViewModel.Instance._isRegionPresent && WaveformViewModel.Instance.mrkInYellowVisible;
                WaveformViewModel.Instance.bRegionPresent = WaveformViewModel.Instance._isRegionPresent;
                bZoomedRemember = WaveformViewModel.Instance._zoomed;
                nSplitCount = soundPlayer.SplitCount;

                if (channel > nSplitCount && soundPlayer._IsSplitFiles == true)
                {
                    Utils.SetMark("The Channel does not exist.", true);
                    return;
                }
            }
            else
            {
                // Repeat extraction: the channel is checked against the channel count stored on
                // the previous call. For example, a count of 4 rejects channel 6. A stored count
                // of 1 skips this check entirely.
                if ((iPreExtractChanCount < channel) && iPreExtractChanCount != 1)
                {
                    Utils.SetMark("Channel " + channel + " Doesn't Exist.", true);
                    return;
                }
            }

            // Merge and sum-to-mono are cleared. bRegionRemember and bRemember record whether a
            // channel was extracted before IsExtracted is cleared. Later steps use bRemember to
            // restore IsExtracted on split-file errors and to avoid overwriting saved positions.
            WaveformViewModel.Instance.IsMerged = false;
            Instance.IsSummed2Mono = false;
            WaveformViewModel.Instance.SetExtractButtonOpacity(-1, 1);
            WaveformViewModel.Instance.bRegionRemember = (WaveformViewModel.Instance.IsExtracted && WaveformViewModel.Instance.bRegionPresent);
            WaveformViewModel.Instance.bRemember = WaveformViewModel.Instance.IsExtracted;
            // Early returns from here up to the split-file branch leave IsExtracted false.
            WaveformViewModel.Instance.IsExtracted = false;

            // Without isAllowed, extraction only proceeds from the Results or Tree tab.
            if (TabState != TabStateEnum.Results && TabState != TabStateEnum.Tree && isAllowed == false)
            {
                Utils.SetMark("Allowed for Results List and NodeTree", true);
                return;
            }

            if (isSingleSelected() == false)
            {
                return;
            }

            // bExtractedHttp is only kept when the previous state was extracted; a first
            // extraction starts with it false.
            SoundViewModel fileInfo = GetFileInfo();
            if (WaveformViewModel.Instance.bRemember == false)
            {
                bExtractedHttp = false;
            }
            // This count is what the repeat-extraction check above compares against on the next
            // call.
            iPreExtractChanCount = (int)fileInfo.channels!;
            // A mono file that is not split has nothing to extract, so the extracted channel is
            // reset to 0.
            if (fileInfo.channels == 1 && soundPlayer._IsSplitFiles == false)
            {
                Utils.SetMark("File is Already Mono.", true);
                WaveformViewModel.Instance.iExtractedChan = 0;
                return;
            }
            try
            {
                // For split files, SplitPaths holds one file per channel, and channel N is read
                // from index N-1.
                if (soundPlayer._IsSplitFiles == true)
                {
                    // bRemember is restored into IsExtracted on these failures so the previous
                    // extraction stays in effect.
                    if (channel > nSplitCount)
                    {
                        Utils.SetMark("Channel doesn't exist.", true);
                        WaveformViewModel.Instance.IsExtracted = WaveformViewModel.Instance.bRemember;
                        return;
                    }
                    if (soundPlayer.SplitPaths![0] == null)
                    {
                        Utils.SetMark("The Path is Null", true);
                        WaveformViewModel.Instance.IsExtracted = WaveformViewModel.Instance.bRemember;
                        return;
                    }
                    // Takes the text after the last backslash of the channel's path. With no
                    // backslash, LastIndexOf returns -1, so Substring(0) keeps the whole path.
                    int iLast = soundPlayer.SplitPaths[channel - 1].LastIndexOf('\\');
                    int iLast2 = soundPlayer.SplitPaths[channel - 1].Length;
                    string ichan = soundPlayer.SplitPaths[channel - 1].Substring(iLast + 1);
                    // IsExtracted and iExtractedChan are set before soloing. A channel outside
                    // 1–16 matches no case below, so nothing is soloed, but it is still marked as
                    // extracted.
                    QAPViewModel.Instance.SoloClear();
                    WaveformViewModel.Instance.IsExtracted = true;
                    WaveformViewModel.Instance.iExtractedChan = channel;

                    switch (channel)
                    {
                        case 1: QAPViewModel.Instance.SoloChan1(); break;
                        case 2: QAPViewModel.Instance.SoloChan2(); break;
                        case 3: QAPViewModel.Instance.SoloChan3(); break;
                        case 4: QAPViewModel.Instance.SoloChan4(); break;
                        case 5: QAPViewModel.Instance.SoloChan5(); break;
                        case 6: QAPViewModel.Instance.SoloChan6(); break;
                        case 7: QAPViewModel.Instance.SoloChan7(); break;
                        case 8: QAPViewModel.Instance.SoloChan8(); break;
                        case 9: QAPViewModel.Instance.SoloChan9(); break;
                        case 10: QAPViewModel.Instance.SoloChan10(); break;
                        case 11: QAPViewModel.Instance.SoloChan11(); break;
                        case 12: QAPViewModel.Instance.SoloChan12(); break;
                        case 13: QAPViewModel.Instance.SoloChan13(); break;
                        case 14: QAPViewModel.Instance.SoloChan14(); break;
                        case 15: QAPViewModel.Instance.SoloChan15(); break;
                        case 16: QAPViewModel.Instance.SoloChan16(); break;
                    }
                    // When stacking, each channel already in extractedChans is unmuted next to the
                    // newly soloed one. Entries numbered outside 1–16 are ignored.
                    if (WaveformViewModel.Instance.IsStackExtract == true)
                    {
                        for (int j = 0; j < WaveformViewModel.Instance.extractedChans.Count; j++)
                        {
                            if (WaveformViewModel.Instance.extractedChans[j].nChannelNum == 1)
                            {
                                QAPViewModel.Instance.UnMuteChan1();
                            }
                            if (WaveformViewModel.Instance.extractedChans[j].nChannelNum == 2)
                            {
                                QAPViewModel.Instance.UnMuteChan2();
                            }
                            if (WaveformViewModel.Instance.extractedChans[j].nChannelNum == 3)
                            {
                                QAPViewModel.Instance.UnMuteChan3();
                            }
                            if (WaveformViewModel.Instance.extractedChans[j].nChannelNum == 4)
                            {
                                QAPViewModel.Instance.UnMuteChan4();
                            }
                            if (WaveformViewModel.Instance.extractedChans[j].nChannelNum == 5)
                            {
                                QAPViewModel.Instance.UnMuteChan5();
                            }
                            if (WaveformViewModel.Instance.extractedChans[j].nChannelNum == 6)
                            {
                                QAPViewModel.Instance.UnMuteChan6();
                            }
                            if (WaveformViewModel.Instance.extractedChans[j].nChannelNum == 7)
                            {
                                QAPViewModel.Instance.UnMuteChan7();
                            }
                            if (WaveformViewModel.Instance.extractedChans[j].nChannelNum == 8)
                            {
                                QAPViewModel.Instance.UnMuteChan8();
                            }
                            if (WaveformViewModel.Instance.extractedChans[j].nChannelNum == 9)
                            {
                                QAPViewModel.Instance.UnMuteChan9();
                            }
                            if (WaveformViewModel.Instance.extractedChans[j].nChannelNum == 10)
                            {
                                QAPViewModel.Instance.UnMuteChan10();
                            }
                            if (WaveformViewModel.Instance.extractedChans[j].nChannelNum == 11)
                            {
                                QAPViewModel.Instance.UnMuteChan11();
                            }
                            if (WaveformViewModel.Instance.extractedChans[j].nChannelNum == 12)
                            {
                                QAPViewModel.Instance.UnMuteChan12();
                            }
                            if (WaveformViewModel.Instance.extractedChans[j].nChannelNum == 13)
                            {
                                QAPViewModel.Instance.UnMuteChan13();
                            }
                            if (WaveformViewModel.Instance.extractedChans[j].nChannelNum == 14)
                            {
                                QAPViewModel.Instance.UnMuteChan14();
                            }
                            if (WaveformViewModel.Instance.extractedChans[j].nChannelNum == 15)
                            {
                                QAPViewModel.Instance.UnMuteChan15();
                            }
                            if (WaveformViewModel.Instance.extractedChans[j].nChannelNum == 16)
                            {
                                QAPViewModel.Instance.UnMuteChan16();
                            }
                        }
                    }
                    // The waveform is redrawn in yellow over the current frame range, from offset
                    // 0 across channelLen.
                    WaveformEngine.Instance.SetColor("Yellow");
                    WaveformEngine.Instance.SetWaveformData(MyWaveForm.Instance.Wave!, WaveformViewModel.Instance._frameStart, WaveformViewModel.Instance._frameEnd, 0, WaveformViewModel.Instance.channelLen, false);
                }
                else
                {
                    // Interleaved files: a channel above the file's count, or a file with fewer
                    // than two channels, stops here. The message is suppressed for mono files or
                    // when the sound table is empty.
                    if (fileInfo.channels < 2 || channel > fileInfo.channels)
                    {
                        if (fileInfo.channels != 1 && ResultsViewModel.Instance.SoundTable!.Count != 0)
                        {
                            Utils.SetMark("Channel " + channel + " Doesn't Exist.", true);
                        }

                        return;
                    }
                    // The waveform buffer must hold more than one value before a channel can be
                    // extracted from it.
                    if (MyWaveForm.Instance.Wave == null || MyWaveForm.Instance.Wave.Length <= 1)
                    {
                        Utils.SetMark("Channel " + channel + " Doesn't Exist.", true);

                        return;
                    }

                    // A region remembered from a previous extraction is flagged again so it can be
                    // redrawn later.
                    if (WaveformViewModel.Instance.bRegionRemember == true)
                    {
                        WaveformViewModel.Instance._isRegionPresent = true;
                    }
                    // All three marker flags are cleared, then at most one is set, in priority
                    // order: in-marker, then trigger, then sync.
                    WaveformViewModel.Instance._isMarkerInPresent = false;
                    WaveformViewModel.Instance._isTriggerPresent = false;
                    WaveformViewModel.Instance._isSyncPresent = false;
                    if (WaveformViewModel.Instance.mrkInYellowVisible == true)
                    {
                        WaveformViewModel.Instance._isMarkerInPresent = true;
                        if (WaveformViewModel.Instance.bRemember == false)
                        {
                            // Only on a first extraction, zoom byte offsets are divided by the
                            // channel count. For example, 48000 with 4 channels gives 12000. A
                            // repeat extraction keeps the values already saved.
                            WaveformViewModel.Instance._zoomStartBytesOld = WaveformViewModel.Instance._zoomStartBytes / (long)fileInfo.channels;
                            WaveformViewModel.Instance._zoomEndBytesOld = WaveformViewModel.Instance._zoomEndBytes / (long)fileInfo.channels;
                        }
                    }
                    else if (WaveformViewModel.Instance.mrkTriggerVisible == true)
                    {
                        WaveformViewModel.Instance._isTriggerPresent = true;
                    }
                    else if (WaveformViewModel.Instance.mrkSyncVisible == true)
                    {
                        WaveformViewModel.Instance._isSyncPresent = true;
                    }
                    // The pause position is saved only on a first extraction, so re-extracting
                    // does not replace it with the extracted view's position.
                    if (WaveformViewModel.Instance.bRemember == false)
                    {
                        WaveformViewModel.Instance._pausePosOld = soundPlayer._PausePos;
                    }
                    // Zoom bounds are saved on every call. The second values go into locals that
                    // the scheduled closure falls back on.
                    WaveformViewModel.Instance._zoomEndOld = WaveformViewModel.Instance._zoomEnd;
                    WaveformViewModel.Instance._zoomStartOld = WaveformViewModel.Instance._zoomStart;
                    bZoomed = WaveformViewModel.Instance._zoomed;
                    double zoomStartSecOld = WaveformViewModel.Instance._zoomStartSec;
                    double zoomEndSecOld = WaveformViewModel.Instance._zoomEndSec;

                    // Same solo sequence as the split-file route: clear, mark as extracted, solo
                    // the channel, then unmute stacked channels.
                    QAPViewModel.Instance.SoloClear();
                    WaveformViewModel.Instance.IsExtracted = true;
                    WaveformViewModel.Instance.iExtractedChan = channel;

                    switch (channel)
                    {
                        case 1: QAPViewModel.Instance.SoloChan1(); break;
                        case 2: QAPViewModel.Instance.SoloChan2(); break;
                        case 3: QAPViewModel.Instance.SoloChan3(); break;
                        case 4: QAPViewModel.Instance.SoloChan4(); break;
                        case 5: QAPViewModel.Instance.SoloChan5(); break;
                        case 6: QAPViewModel.Instance.SoloChan6(); break;
                        case 7: QAPViewModel.Instance.SoloChan7(); break;
                        case 8: QAPViewModel.Instance.SoloChan8(); break;
                        case 9: QAPViewModel.Instance.SoloChan9(); break;
                        case 10: QAPViewModel.Instance.SoloChan10(); break;
                        case 11: QAPViewModel.Instance.SoloChan11(); break;
                        case 12: QAPViewModel.Instance.SoloChan12(); break;
                        case 13: QAPViewModel.Instance.SoloChan13(); break;
                        case 14: QAPViewModel.Instance.SoloChan14(); break;
                        case 15: QAPViewModel.Instance.SoloChan15(); break;
                        case 16: QAPViewModel.Instance.SoloChan16(); break;
                    }
                    if (WaveformViewModel.Instance.IsStackExtract == true)
                    {
                        for (int j = 0; j < WaveformViewModel.Instance.extractedChans.Count; j++)
                        {
                            if (WaveformViewModel.Instance.extractedChans[j].nChannelNum == 1)
                            {
                                QAPViewModel.Instance.UnMuteChan1();
                            }
                            if (WaveformViewModel.Instance.extractedChans[j].nChannelNum == 2)
                            {
                                QAPViewModel.Instance.UnMuteChan2();
                            }
                            if (WaveformViewModel.Instance.extractedChans[j].nChannelNum == 3)
                            {
                                QAPViewModel.Instance.UnMuteChan3();
                            }
                            if (WaveformViewModel.Instance.extractedChans[j].nChannelNum == 4)
                            {
                                QAPViewModel.Instance.UnMuteChan4();
                            }
                            if (WaveformViewModel.Instance.extractedChans[j].nChannelNum == 5)
                            {
                                QAPViewModel.Instance.UnMuteChan5();
                            }
                            if (WaveformViewModel.Instance.extractedChans[j].nChannelNum == 6)
                            {
                                QAPViewModel.Instance.UnMuteChan6();
                            }
                            if (WaveformViewModel.Instance.extractedChans[j].nChannelNum == 7)
                            {
                                QAPViewModel.Instance.UnMuteChan7();
                            }
                            if (WaveformViewModel.Instance.extractedChans[j].nChannelNum == 8)
                            {
                                QAPViewModel.Instance.UnMuteChan8();
                            }
                            if (WaveformViewModel.Instance.extractedChans[j].nChannelNum == 9)
                            {
                                QAPViewModel.Instance.UnMuteChan9();
                            }
                            if (WaveformViewModel.Instance.extractedChans[j].nChannelNum == 10)
                            {
                                QAPViewModel.Instance.UnMuteChan10();
                            }
                            if (WaveformViewModel.Instance.extractedChans[j].nChannelNum == 11)
                            {
                                QAPViewModel.Instance.UnMuteChan11();
                            }
                            if (WaveformViewModel.Instance.extractedChans[j].nChannelNum == 12)
                            {
                                QAPViewModel.Instance.UnMuteChan12();
                            }
                            if (WaveformViewModel.Instance.extractedChans[j].nChannelNum == 13)
                            {
                                QAPViewModel.Instance.UnMuteChan13();
                            }
                            if (WaveformViewModel.Instance.extractedChans[j].nChannelNum == 14)
                            {
                                QAPViewModel.Instance.UnMuteChan14();
                            }
                            if (WaveformViewModel.Instance.extractedChans[j].nChannelNum == 15)
                            {
                                QAPViewModel.Instance.UnMuteChan15();
                            }
                            if (WaveformViewModel.Instance.extractedChans[j].nChannelNum == 16)
                            {
                                QAPViewModel.Instance.UnMuteChan16();
                            }
                        }
                    }
                    WaveformEngine.Instance.SetColor("Yellow");
                    WaveformEngine.Instance.SetWaveformData(MyWaveForm.Instance.Wave!, WaveformViewModel.Instance._frameStart, WaveformViewModel.Instance._frameEnd, 0, WaveformViewModel.Instance.channelLen, false);

                    // When a marker, region or zoom is present, restoring them is queued on the
                    // ReactiveUI main-thread scheduler rather than run inline. The player is
                    // paused only in this case.
                    if (WaveformViewModel.Instance._isMarkerInPresent == true || WaveformViewModel.Instance._isRegionPresent == true || bZoomed == true)
                    {
                        Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                        {
                            MarkersViewModel.Instance.DisplayMarkers();
                            // With a region or zoom, both yellow markers are shown. A zoom is
                            // rebuilt from scratch: the level and zoom history lists are cleared
                            // first.
                            if (WaveformViewModel.Instance._isRegionPresent == true || bZoomed == true)
                            {
                                WaveformViewModel.Instance.mrkInYellowVisible = true;
                                WaveformViewModel.Instance.mrkOutYellowVisible = true;
                                if (bZoomed == true)
                                {
                                    WaveformViewModel.Instance._zoomed = false;
                                    WaveformViewModel.Instance.zoomLevel = 0;
                                    WaveformViewModel.Instance.zoomList.Clear();
                                    WaveformViewModel.Instance.zoomListTemp.Clear();

                                    double start = 0;
                                    double end = 0;
                                    // If either info-strip time is empty, the saved second values
                                    // are used and written back into the strip. Otherwise both
                                    // strings are parsed as range times.
                                    if (InfoStripViewModel.Instance.StartSec == "" || InfoStripViewModel.Instance.EndSec == "")
                                    {
                                        start = zoomStartSecOld;
                                        end = zoomEndSecOld;
                                        InfoStripViewModel.Instance.StartSec = start.ToString();
                                        InfoStripViewModel.Instance.EndSec = end.ToString();
                                    }
                                    else
                                    {
                                        start = Utils.ConvertStringToRangeTime(InfoStripViewModel.Instance.StartSec);
                                        end = Utils.ConvertStringToRangeTime(InfoStripViewModel.Instance.EndSec);
                                    }
                                    WaveformViewModel.Instance.UpdateZoomRegion(start, end, false);
                                }
                            }
                            PostChannelExtraction(_ritem, bZoomed, WaveformViewModel.Instance.bRemember);
                            soundPlayer.Pause();
                        });
                    }
                }
                // The status text uses the track name in quotes when one exists, and "Channel N"
                // otherwise.
                string msg = "Channel " + channel;
                string sTk = GetTrackName(channel, true);
                if (sTk != "")
                {
                    msg = "'" + sTk + "'";
                }
                // The result is reported as "Extracted" or "Removed" by whether extractedChans
                // holds this channel. This method only reads that list; it never adds to or
                // removes from it.
                if (WaveformViewModel.Instance.extractedChans.Any(p => p.nChannelNum == channel) == true)
                {
                    Utils.SetMark(msg + " Extracted", true);
                    // Without stacking, every extract button goes back to full opacity before the
                    // current one is dimmed to 0.4. Buttons are addressed by 1-based channel
                    // number.
                    if (WaveformViewModel.Instance.IsStackExtract == false)
                    {
                        for (int i = 0; i < WaveformViewModel.Instance.extractChanBtns.Count; i++)
                        {
                            WaveformViewModel.Instance.SetExtractButtonOpacity(i + 1, 1);
                        }
                    }
                    WaveformViewModel.Instance.SetExtractButtonOpacity(channel, 0.4f);
                }
                else
                {
                    Utils.SetMark(msg + " Removed.", true);
                    WaveformViewModel.Instance.SetExtractButtonOpacity(channel, 1);
                }

                // The normal in/out markers and the playhead are hidden while a channel is
                // extracted. Label colour code 5 is applied.
                WaveformViewModel.Instance.mrkInVisible = false;
                WaveformViewModel.Instance.mrkOutVisible = false;
                QAPViewModel.Instance.QAPLabelColor(5);
                WaveformViewModel.Instance.mrkPlayHeadVisible = false;

                // For split files that are extracted or have stacked waves, the first save button
                // is hidden and the second gets all corners rounded. In every other case the first
                // is shown and the second is rounded on its right side only, since CornerRadius
                // takes top-left, top-right, bottom-right, bottom-left.
                if (soundPlayer._IsSplitFiles == true)
                {
                    if (WaveformViewModel.Instance.IsExtracted == true || WaveformViewModel.Instance.stackExtractWaveCnt >= 1)
                    {
                        WaveformViewModel.Instance.saveBtns[0].IsVisible = false;
                        WaveformViewModel.Instance.saveBtns[1].saveBtnRadius = new CornerRadius(6);
                    }
                    else
                    {
                        WaveformViewModel.Instance.saveBtns[0].IsVisible = true;
                        WaveformViewModel.Instance.saveBtns[1].saveBtnRadius = new CornerRadius(0, 6, 6, 0);
                    }
                }
                else
                {
                    WaveformViewModel.Instance.saveBtns[0].IsVisible = true;
                    WaveformViewModel.Instance.saveBtns[1].saveBtnRadius = new CornerRadius(0, 6, 6, 0);
                }

                // Autoplay only happens when the caller passed isAllowed.
                if (isAllowed == true && InfoStripViewModel.Instance.IsAutoPlay == true)
                {
                    SoundPlayer.Instance.Play(fileInfo.sFullPath);
                }
            }
            catch (Exception ex)
            {
                // Any exception inside the try only shows a generic mark and logs the message.
                // State changed before the exception, such as IsExtracted or the solo, is left as
                // it was.
                Utils.SetMark("Extract Error:  See User.Log", true);

                Utils.LogWrite(LogEventType.Error,"ExtractWavefrom: " + ex.Message + " ");
            }
        }

        /// <summary>
        /// Returns the name for a 1-based channel from track_title, which holds one line per
        /// channel, optionally as "key=name". With bStrip, everything up to the first '=' is
        /// removed. For example, "TRK1=Kick\r\nTRK2=Snare" with channel 2 gives "Snare". "" is
        /// returned when there is no file info, no title, a single-line title on a non-split file,
        /// sum-to-mono, or an out-of-range channel.
        /// </summary>
        public string GetTrackName(int channel, bool bStrip)
        {
            SoundViewModel fileInfo = GetFileInfo();
            string track = "";
            if (fileInfo == null)
            {
                return track;
            }
            // A split file is accepted even with a single-line title, so channel 1 can take its
            // name.
            if (fileInfo.track_title == null || fileInfo.track_title == "" || (soundPlayer._IsSplitFiles == false && fileInfo.track_title.Contains('\n') == false))
            {
                track = "";
            }
            else
            {
                try
                {
                    if (soundPlayer._IsSplitFiles == false)
                    {
                        // On non-split files, summed mono or a channel of 0 or less returns "" at
                        // once. Split files rely on the range check below instead.
                        if (IsSummed2Mono == true || channel <= 0)
                        {
                            track = "";
                            return track;
                        }
                    }
                    // Splitting only on '\n' leaves a trailing '\r' on CRLF lines, which is
                    // removed next.
                    string[] tracklits = fileInfo.track_title.Split("\n".ToCharArray());
                    if (channel > 0 && channel <= tracklits.Length)
                    {
                        track = tracklits[channel - 1];
                        track = track.Replace("\r", "");
                        if (bStrip == true && track.Length > 0)
                        {
                            // If the line has no '=', IndexOf returns -1 and Substring(0) keeps
                            // the whole line.
                            track = track.Substring(track.IndexOf('=') + 1);
                        }
                    }
                    else
                    {
                        track = "";
                    }
                }
                catch (Exception ex)
                {
                    // A failure is logged, and the name built so far, normally "", is returned.
                    Utils.LogWrite(LogEventType.Error, "GetTrackName: " + ex);
                }
            }
            return track;
        }

        /// <summary>
        /// Returns name unchanged unless a channel is extracted. Otherwise it drops every line that
        /// contains both "TRK" and '=', and rejoins the rest with '\n'. For example,
        /// "Song\nTRK1=Kick\nTRK2=Snare" becomes "Song". ReadLine also splits on "\r\n", so CRLF
        /// input comes back with LF only.
        /// </summary>
        private string StripTrackNames(string name)
        {
            if (WaveformViewModel.Instance.IsExtracted == false)
            {
                return name;
            }
            string newname = "";
            using (StringReader reader = new StringReader(name))
            {
                string? line = string.Empty;
                do
                {
                    line = reader.ReadLine();
                    if (line != null)
                    {
                        if (!(line.Contains("TRK") && line.Contains('=')))
                        {
                            newname = newname + line + "\n";
                        }
                    }
                } while (line != null);
            }
            // Each kept line was given a trailing '\n', so the last one is removed. If every line
            // was dropped, or name was empty, the result is "".
            if (newname.Length > 0)
            {
                newname = newname.Remove(newname.Length - 1);
            }
            return newname;
        }
    }
}
