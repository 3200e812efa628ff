/*
 * Shows one channel of the selected sound, either by soloing one of its split files or by
 * redrawing one channel of a single interleaved file, then updates the status mark, the
 * extract-button opacity and the save buttons. ExtractWF runs a chain of guards first (force
 * reference, downloading, tab, single selection, channel existence), with the earlier extraction,
 * region and zoom flags saved in bRemember and bRegionRemember before IsExtracted is cleared. For
 * non-split files, restoring markers, region and zoom is scheduled on the main thread, and that
 * step ends with PostChannelExtraction and a pause. GetTrackName reads per-channel names from the
 * newline-separated track title, and StripTrackNames drops "TRK…=" lines while a channel is
 * extracted. State is shared through the WaveformViewModel, QAPViewModel and InfoStripViewModel
 * singletons and through fields such as iPreExtractChanCount, bRemember, bZoomed and
 * bExtractedHttp.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Text.Json;
using elvezo.Helper;
using elvezo.Model.Enum;
using elvezo.ViewModels.Tools;
using System.Xml.Serialization;

using Avalonia.Threading;
using System.Diagnostics;
using Svg;
using System.Reactive.Concurrency;
using elvezo.ViewModels.Documents;
using elvezo.License;
using System.Reactive.Disposables;
using elvezo.Models.Tools;
using elvezo.Database;
using System.Net.Http.Json;
using System.Net.Http;

using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Dock.Model.Mvvm.Controls;
using elvezo.Views.Tools;
using Dock.Model.Core;
using Avalonia.Data;
using elvezo.Services;
using Avalonia.Interactivity;
using elvezo.WPFSoundVisualizationLib;
using TagLib.Flac;
using TagLib;
using File = System.IO.File;
using ReactiveUI;
using Avalonia.Controls;
using System.Reactive.Linq;

namespace elvezo.ViewModels
{
    public partial class MainWindowViewModel : ReactiveObject
    {
        /// <summary>
        /// Extracts the 1-based channel given as text. isAllowed lets the call bypass the Results
        /// List/NodeTree tab check and enables auto-play at the end. bStackExtractInTaglist skips
        /// the Ctrl/Cmd stacking decision, so IsStackExtract and the stacked list set by the caller
        /// are kept.
        /// </summary>
        public void ExtractWF(string strChannel, bool isAllowed= false, bool bStackExtractInTaglist = false)
        {
            // forceref 
            if (isForceRef)
            {
                // With force reference on, nothing is extracted, and the stacking state is reset
                // so that a later call starts again from a single extraction.
                Utils.ShowInfoMessage(LogEventType.Error, "Force Reference is Enabled:",
                "Channel extraction NOT possible with 'Force Ref.' on.");

                // reset to NOT allow multiple extracts in search result or taglist 
                WaveformViewModel.Instance.IsStackExtract = false;
                WaveformViewModel.Instance.stackExtractWaveCnt = 0;
                WaveformViewModel.Instance.extractedChans.Clear();
                return;
            }

            // Convert.ToInt32 returns 0 for a null string and throws on non-numeric text; this
            // happens before the try block, so the exception reaches the caller.
            int channel = Convert.ToInt32(strChannel);
            // On an ordinary call, Ctrl/Cmd held on a version above Lite turns on stacking. A
            // plain click turns stacking off and empties the stack count and list, so only the new
            // channel counts as extracted.
            if (!bStackExtractInTaglist)
            {
                // only allow for >= pro-audit
                if (Utils.IsCtrlOrCMDKeyDown() && Version > VersionControl.Lite)
                {
                    // allow multiple extracts (stck display)
                    WaveformViewModel.Instance.IsStackExtract = true;
                }
                else
                {
                    // reset to NOT allow multiple extracts in search result or taglist 
                    WaveformViewModel.Instance.IsStackExtract = false;
                    WaveformViewModel.Instance.stackExtractWaveCnt = 0;
                    WaveformViewModel.Instance.extractedChans.Clear();
                }
            }


            // Clears any manual solo first, so that the solo applied below is the only one active.
            if (iSoloed != 0)
                QAPViewModel.Instance.SoloClear();

            // from download manager
            if (isDownloading)
            {
                // An unfinished download stops the call before any extraction flag changes.
                Utils.SetMark("Not Downloaded Fully", true);
                return;
            }

            // cloudpack mpw does not go through here
            if (WaveformViewModel.Instance.IsExtracted)
            {
                // A channel is already extracted here. A visible yellow in-marker marks the region
                // as present so that it can be kept across the re-extraction.
                if (WaveformViewModel.Instance.mrkInYellowVisible)
                    WaveformViewModel.Instance._isRegionPresent = true;

                var selectedSound = SelectedSound;
                if (selectedSound == null)
                    return;

                var sound = selectedSound;
                if (sound != null)
                {
                    // The decrypted folder is used only to test for an "http" prefix, which sets
                    // bExtractedHttp. REGULAR cloud packs are decrypted with a fixed key, and
                    // every other type with the user ID.
                    string filepath = "";
                    //CloudPack
                    if (sound.is_cloudpack == CloudPackType.REGULAR)
                    {
                        filepath = Helper.Encryption.Decrypt(sound.folder, "CLOUDPACK_KEY_PLACEHOLDER");
                    }
                    else //UNSAVED
                    {
                        filepath = Encryption.Decrypt(sound.folder, strUserID);
                    }

                    // reset flag extracting mp4 url
                    if (filepath.StartsWith("http"))
                        bExtractedHttp = true;
                }
            }

            if (!WaveformViewModel.Instance.IsExtracted)
            {
                // On a fresh extraction, the region survives only if the yellow in-marker is also
                // visible. The result is copied to bRegionPresent, which feeds bRegionRemember
                // below.
                WaveformViewModel.Instance._isRegionPresent = WaveformViewModel.Instance._isRegionPresent && WaveformViewModel.Instance.mrkInYellowVisible;

                WaveformViewModel.Instance.bRegionPresent = WaveformViewModel.Instance._isRegionPresent;

                // The zoom state is kept in bZoomedRemember, and the split count is read for the
                // existence check. Example: with 4 split files, a request for channel 6 shows the
                // message and returns.
                bZoomedRemember = WaveformViewModel.Instance._zoomed;
                nSplitCount = soundPlayer.SplitCount;
                //verify exists
                if (channel > nSplitCount && soundPlayer._IsSplitFiles)
                {
                    Utils.SetMark("The Channel does not exist.", true);
                    return;
                }
            }
            else //UN-extracting - remembering if prev extracted 
            {
                // bypass check as user may _NOT be checking existence of channels AND remember present channel count
                if (iPreExtractChanCount < channel && iPreExtractChanCount != 1)
                {
                    // When re-extracting, iPreExtractChanCount holds the channel count saved by
                    // the previous call. Example: a count of 2 with channel 3 requested stops
                    // here. A saved count of 1 skips the check.
                    Utils.SetMark($"Channel {channel.ToString()} Doesn't Exist.", true);
                    return;
                }
            }

            // Extraction replaces any merged or summed-to-mono view, so both flags are cleared.
            WaveformViewModel.Instance.IsMerged = false;
            MainWindowViewModel.Instance.IsSummed2Mono = false;

            // default opacity (changed later)
            WaveformViewModel.Instance.SetExtractButtonOpacity(-1, 1);

            // clone trick                
            WaveformViewModel.Instance.bRegionRemember = WaveformViewModel.Instance.IsExtracted && WaveformViewModel.Instance.bRegionPresent;
            // bRemember records whether a channel was extracted before this call. IsExtracted is
            // then forced to false, so any early return below leaves extraction off unless that
            // branch restores IsExtracted from bRemember, as the split guards do.
            WaveformViewModel.Instance.bRemember = WaveformViewModel.Instance.IsExtracted;

            WaveformViewModel.Instance.IsExtracted = false;

            // allowed
            if (TabState != TabStateEnum.ResultsList && TabState != TabStateEnum.NodeTree && !isAllowed)
            {
                // Returns with IsExtracted already false, so a rejected call from another tab also
                // ends any earlier extraction.
                Utils.SetMark("Allowed for Results List and NodeTree", true);
                return;
            }

            // single sel guard
            if (!isSingleSelected())
            {
                return;
            }

            var selectedSound2 = SelectedSound;
            var sound2 = selectedSound2;

            // bExtractedHttp is cleared only on a fresh extraction. On re-extraction it keeps the
            // value set from the http check above.
            if (!WaveformViewModel.Instance.bRemember)
                bExtractedHttp = false;
            // Saves the channel count of this sound for the existence check on the next
            // re-extraction.
            iPreExtractChanCount = (int)sound2.channels.Value;

            // mono file as-is - update message 7/26/23 - mono split files not making it through previousely
            if (sound2.channels == 1 && !soundPlayer._IsSplitFiles)
            {
                // A non-split mono file has nothing to extract. iExtractedChan 0 records that no
                // channel is extracted.
                Utils.SetMark("File is Already Mono.", true);
                WaveformViewModel.Instance.iExtractedChan = 0;
                return;
            }

            // Any exception in the extraction steps is caught below, written to the log and
            // reported through the status mark.
            try
            {
                // splits
                if (soundPlayer._IsSplitFiles)
                {
                    // verify channel count
                    if (channel > nSplitCount)
                    {
                        // Restores the earlier IsExtracted value, so an invalid request doesn't
                        // drop a channel that is already extracted.
                        Utils.SetMark("Channel doesn't exist.", true);
                        WaveformViewModel.Instance.IsExtracted = WaveformViewModel.Instance.bRemember;  // clone trick
                        return;
                    }

                    // guard
                    if (soundPlayer.SplitPaths[0] == null)
                    {
                        // Checks only the first split path. A null at the requested index would
                        // throw at the next step and be caught below.
                        Utils.SetMark("The Path is Null", true);
                        WaveformViewModel.Instance.IsExtracted = WaveformViewModel.Instance.bRemember;  // clone trick
                        return;
                    }

                    // The channel is 1-based, so channel 2 reads SplitPaths[1]. newsfxFile is the
                    // part of the path after the last backslash, or the whole path if it has no
                    // backslash.
                    int index = soundPlayer.SplitPaths[channel - 1].LastIndexOf('\\');
                    int end = soundPlayer.SplitPaths[channel - 1].Length;
                    string newsfxFile = soundPlayer.SplitPaths[channel - 1].Substring(index + 1);

                    // clear prev extracted split
                    // for playback
                    QAPViewModel.Instance.SoloClear();
                    // The flags are set right after SoloClear, so the switch below solos only the
                    // requested channel. A channel above 16 matches no case and nothing is soloed.
                    WaveformViewModel.Instance.IsExtracted = true;
                    WaveformViewModel.Instance.iExtractedChan = channel;

                    // solo for playback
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

                    // un-solo
                    if (WaveformViewModel.Instance.IsStackExtract)
                    {
                        // done in both
                        for (int i = 0; i < WaveformViewModel.Instance.extractedChans.Count; i++)
                        {
                            // ch1
                            if (WaveformViewModel.Instance.extractedChans[i].nChannelNum == 1)
                                QAPViewModel.Instance.UnMuteChan1();

                            // In stack mode, each channel already in extractedChans is unmuted
                            // again after the solo, so earlier stacked channels stay audible
                            // together with the new one. Numbers outside 1–16 match none of these
                            // checks.
                            if (WaveformViewModel.Instance.extractedChans[i].nChannelNum == 2)
                                QAPViewModel.Instance.UnMuteChan2();

                            if (WaveformViewModel.Instance.extractedChans[i].nChannelNum == 3)
                                QAPViewModel.Instance.UnMuteChan3();

                            if (WaveformViewModel.Instance.extractedChans[i].nChannelNum == 4)
                                QAPViewModel.Instance.UnMuteChan4();

                            if (WaveformViewModel.Instance.extractedChans[i].nChannelNum == 5)
                                QAPViewModel.Instance.UnMuteChan5();

                            if (WaveformViewModel.Instance.extractedChans[i].nChannelNum == 6)
                                QAPViewModel.Instance.UnMuteChan6();

                            if (WaveformViewModel.Instance.extractedChans[i].nChannelNum == 7)
                                QAPViewModel.Instance.UnMuteChan7();

                            if (WaveformViewModel.Instance.extractedChans[i].nChannelNum == 8)
                                QAPViewModel.Instance.UnMuteChan8();

                            if (WaveformViewModel.Instance.extractedChans[i].nChannelNum == 9)
                                QAPViewModel.Instance.UnMuteChan9();

                            if (WaveformViewModel.Instance.extractedChans[i].nChannelNum == 10)
                                QAPViewModel.Instance.UnMuteChan10();

                            if (WaveformViewModel.Instance.extractedChans[i].nChannelNum == 11)
                                QAPViewModel.Instance.UnMuteChan11();

                            if (WaveformViewModel.Instance.extractedChans[i].nChannelNum == 12)
                                QAPViewModel.Instance.UnMuteChan12();

                            if (WaveformViewModel.Instance.extractedChans[i].nChannelNum == 13)
                                QAPViewModel.Instance.UnMuteChan13();

                            if (WaveformViewModel.Instance.extractedChans[i].nChannelNum == 14)
                                QAPViewModel.Instance.UnMuteChan14();

                            if (WaveformViewModel.Instance.extractedChans[i].nChannelNum == 15)
                                QAPViewModel.Instance.UnMuteChan15();

                            if (WaveformViewModel.Instance.extractedChans[i].nChannelNum == 16)
                                QAPViewModel.Instance.UnMuteChan16();
                        }
                    }

                    //update wave - works 8/26/21
                    WaveformEngine.Instance.SetColor("Yellow");
                    // Redraws the current wave in yellow over the stored frame range, with
                    // channelLen as the length argument. The colour is set before the data so that
                    // the redraw uses it.
                    WaveformEngine.Instance.SetWaveformData(MyWaveForm.Instance.Wave,
                        WaveformViewModel.Instance._frameStart, WaveformViewModel.Instance._frameEnd,
                        0, WaveformViewModel.Instance.channelLen, false); //prev 0

                }
                else // single non-split
                {
                    // For a non-split file, fewer than 2 channels or a channel above the count
                    // ends the call. Example: a stereo file with channel 3 shows the message, but
                    // only when the file isn't mono and the results table has rows.
                    if (sound2.channels < 2 || channel > sound2.channels)
                    {
                        if (sound2.channels != 1 && ResultsViewModel.Instance.SoundTable.Count > 0)
                        {
                            Utils.SetMark($"Channel {channel.ToString()} Doesn't Exist.", true);
                        }
                        return;
                    }

                    // A null wave, or one with 0 or 1 samples, can't be drawn, so the call ends
                    // with IsExtracted still false.
                    if (MyWaveForm.Instance.Wave == null || MyWaveForm.Instance.Wave.Length <= 1)
                    {
                        Utils.SetMark($"Channel {channel.ToString()} Doesn't Exist.", true);
                        return;
                    }

                    // remember present region(s)
                    // when saved region is present in file
                    if (WaveformViewModel.Instance.bRegionRemember)
                        WaveformViewModel.Instance._isRegionPresent = true;

                    // 9/30/25 dirty markers consistent with normal behavior
                    WaveformViewModel.Instance._isMarkerInPresent = false; WaveformViewModel.Instance._isTriggerPresent = false; WaveformViewModel.Instance._isSyncPresent = false;
                    // All three marker flags were cleared just above, and at most one is set here,
                    // in the order in-marker, trigger, sync.
                    if (WaveformViewModel.Instance.mrkInYellowVisible)
                    {
                        WaveformViewModel.Instance._isMarkerInPresent = true;
                        if (!WaveformViewModel.Instance.bRemember) // 11/3/25 don't wipeout prev samps since prev saved as 4
                        {
                            // Zoom byte positions are divided by the channel count, for example
                            // 8000 with 4 channels stores 2000. This is skipped when
                            // re-extracting, so values saved by the earlier pass aren't divided a
                            // second time.
                            WaveformViewModel.Instance._zoomStartBytesOld = WaveformViewModel.Instance._zoomStartBytes / sound2.channels.Value;
                            
                            WaveformViewModel.Instance._zoomEndBytesOld = WaveformViewModel.Instance._zoomEndBytes / sound2.channels.Value;
                        }
                    }
                    else if (WaveformViewModel.Instance.mrkTriggerVisible)
                        WaveformViewModel.Instance._isTriggerPresent = true;
                    else if (WaveformViewModel.Instance.mrkSyncVisible)
                        WaveformViewModel.Instance._isSyncPresent = true;

                    // due to changes in snapping to frame offset - don't do on restore (clr debug 1/3/26)
                    if (!WaveformViewModel.Instance.bRemember)
                        WaveformViewModel.Instance._pausePosOld = soundPlayer._PausePos;

                    // Zoom bounds and seconds are captured before the redraw. The seconds go into
                    // locals so that the deferred restore below sees the values from before
                    // extraction.
                    WaveformViewModel.Instance._zoomEndOld = WaveformViewModel.Instance._zoomEnd;
                    WaveformViewModel.Instance._zoomStartOld = WaveformViewModel.Instance._zoomStart;
                    bZoomed = WaveformViewModel.Instance._zoomed;
                    double zoomStartSecOld = WaveformViewModel.Instance._zoomStartSec;
                    double zoomEndSecOld = WaveformViewModel.Instance._zoomEndSec;


                    // clear prev extracted split
                    // for playback
                    QAPViewModel.Instance.SoloClear();
                    // Set right after SoloClear, as in the split branch, so that only this channel
                    // is soloed for playback.
                    WaveformViewModel.Instance.IsExtracted = true;
                    WaveformViewModel.Instance.iExtractedChan = channel;

                    // solo for playback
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

                    // un-solo
                    if (WaveformViewModel.Instance.IsStackExtract)
                    {
                        // done in both
                        for (int i = 0; i < WaveformViewModel.Instance.extractedChans.Count; i++)
                        {
                            // ch1
                            if (WaveformViewModel.Instance.extractedChans[i].nChannelNum == 1)
                                QAPViewModel.Instance.UnMuteChan1();

                            if (WaveformViewModel.Instance.extractedChans[i].nChannelNum == 2)
                                QAPViewModel.Instance.UnMuteChan2();

                            if (WaveformViewModel.Instance.extractedChans[i].nChannelNum == 3)
                                QAPViewModel.Instance.UnMuteChan3();

                            if (WaveformViewModel.Instance.extractedChans[i].nChannelNum == 4)
                                QAPViewModel.Instance.UnMuteChan4();

                            if (WaveformViewModel.Instance.extractedChans[i].nChannelNum == 5)
                                QAPViewModel.Instance.UnMuteChan5();

                            if (WaveformViewModel.Instance.extractedChans[i].nChannelNum == 6)
                                QAPViewModel.Instance.UnMuteChan6();

                            if (WaveformViewModel.Instance.extractedChans[i].nChannelNum == 7)
                                QAPViewModel.Instance.UnMuteChan7();

                            if (WaveformViewModel.Instance.extractedChans[i].nChannelNum == 8)
                                QAPViewModel.Instance.UnMuteChan8();

                            if (WaveformViewModel.Instance.extractedChans[i].nChannelNum == 9)
                                QAPViewModel.Instance.UnMuteChan9();

                            if (WaveformViewModel.Instance.extractedChans[i].nChannelNum == 10)
                                QAPViewModel.Instance.UnMuteChan10();

                            if (WaveformViewModel.Instance.extractedChans[i].nChannelNum == 11)
                                QAPViewModel.Instance.UnMuteChan11();

                            if (WaveformViewModel.Instance.extractedChans[i].nChannelNum == 12)
                                QAPViewModel.Instance.UnMuteChan12();

                            if (WaveformViewModel.Instance.extractedChans[i].nChannelNum == 13)
                                QAPViewModel.Instance.UnMuteChan13();

                            if (WaveformViewModel.Instance.extractedChans[i].nChannelNum == 14)
                                QAPViewModel.Instance.UnMuteChan14();

                            if (WaveformViewModel.Instance.extractedChans[i].nChannelNum == 15)
                                QAPViewModel.Instance.UnMuteChan15();

                            if (WaveformViewModel.Instance.extractedChans[i].nChannelNum == 16)
                                QAPViewModel.Instance.UnMuteChan16();
                        }
                    }

                    //update wave - works 8/26/21
                    WaveformEngine.Instance.SetColor("Yellow");

                // Draws the extracted wave before any restore is scheduled, so that markers and
                // zoom apply to the new drawing.
                WaveformEngine.Instance.SetWaveformData(MyWaveForm.Instance.Wave, WaveformViewModel.Instance._frameStart, WaveformViewModel.Instance._frameEnd,
                        0, WaveformViewModel.Instance.channelLen, false);

                    // restore markers, region and zoom once the extracted wave is drawn
                    if (WaveformViewModel.Instance._isMarkerInPresent || WaveformViewModel.Instance._isRegionPresent || bZoomed)
                    {
                        // Scheduled on the main thread, so it runs after this method returns.
                        // bZoomed is a field and is read when the lambda runs, not when it is
                        // scheduled. PostChannelExtraction and the pause run only when a marker,
                        // region or zoom is present.
                        RxApp.MainThreadScheduler.Schedule(() =>
                        {
                            MarkersViewModel.Instance.DisplayMarkers();
                            if (WaveformViewModel.Instance._isRegionPresent || bZoomed)
                            {
                                WaveformViewModel.Instance.mrkInYellowVisible = true;
                                WaveformViewModel.Instance.mrkOutYellowVisible = true;
                                if (bZoomed)
                                {
                                    // Zoom level and history are reset first, so that
                                    // UpdateZoomRegion starts again from an unzoomed view.
                                    WaveformViewModel.Instance._zoomed = false;
                                    WaveformViewModel.Instance.zoomLevel = 0;
                                    WaveformViewModel.Instance.zoomList.Clear();
                                    WaveformViewModel.Instance.zoomListTemp.Clear();
                                    double startSec = 0;
                                    double endSec = 0;
                                    // If either info-strip time is empty, the saved zoom seconds
                                    // are used and written back to the strip. Otherwise both
                                    // strings are parsed with ConvertStringToRangeTime.
                                    if (InfoStripViewModel.Instance.StartSec == "" || InfoStripViewModel.Instance.EndSec == "")
                                    {
                                        startSec = zoomStartSecOld;
                                        endSec = zoomEndSecOld;
                                        InfoStripViewModel.Instance.StartSec = startSec.ToString();
                                        InfoStripViewModel.Instance.EndSec = endSec.ToString();
                                    }
                                    else
                                    {
                                        startSec = Utils.ConvertStringToRangeTime(InfoStripViewModel.Instance.StartSec);
                                        endSec = Utils.ConvertStringToRangeTime(InfoStripViewModel.Instance.EndSec);
                                    }
                                    WaveformViewModel.Instance.UpdateZoomRegion(startSec, endSec, false);
                                }
                            }
                            PostChannelExtraction(_ritem, bZoomed, WaveformViewModel.Instance.bRemember);
                            soundPlayer.Pause();
                        });
                    }
                }

                // share with wf, is updated both in split situation and non split situation
                string strTrackName = $"Channel {channel.ToString()}";



                // strip trailing = and number 11/5/22 - see also InfoStrip SelectionChanged and PhysicalPlayer
                string strUpdateTrackName = GetTrackName(channel, true);
                // A track name found by GetTrackName replaces the default label. Example: a title
                // line "TRK2=Dialog" for channel 2 gives 'Dialog' instead of Channel 2.
                if (strUpdateTrackName != "")
                    strTrackName = $"'{strUpdateTrackName}'";

                // extracted stack
                if (WaveformViewModel.Instance.extractedChans.Any(p => p.nChannelNum == channel))
                {
                    // If the channel is in extractedChans, it is reported as extracted and its
                    // button is dimmed to 0.4. Outside stack mode, every button is first reset to
                    // full opacity so that only this one stays dimmed. extractedChans itself isn't
                    // changed here.
                    Utils.SetMark($"{strTrackName} Extracted", true);

                    // reset opac
                    if (!WaveformViewModel.Instance.IsStackExtract)
                    {
                        for (int i = 0; i < WaveformViewModel.Instance.extractChanBtns.Count; i++)
                        {
                            WaveformViewModel.Instance.SetExtractButtonOpacity(i + 1, 1);
                        }
                    }

                    WaveformViewModel.Instance.SetExtractButtonOpacity(channel, .4f);
                }
                else
                {
                    // A channel not in the stack list is reported as removed, and its button goes
                    // back to full opacity.
                    Utils.SetMark(strTrackName + " Removed.", true);
                    WaveformViewModel.Instance.SetExtractButtonOpacity(channel, 1);
                }

                // no mark-in when active - see also 'SoundPlayer.Instance.Play'
                WaveformViewModel.Instance.mrkInVisible = false;
                // Hides the in and out markers and the playhead while a channel is extracted, and
                // sets the label colour with code 5.
                WaveformViewModel.Instance.mrkOutVisible = false;
                QAPViewModel.Instance.QAPLabelColor(5);

                WaveformViewModel.Instance.mrkPlayHeadVisible = false; // CLR Debug 1/10/26

                // don't let user perform save all with split extracts
                if (soundPlayer._IsSplitFiles && (WaveformViewModel.Instance.IsExtracted || WaveformViewModel.Instance.stackExtractWaveCnt >= 1))
                {
                    // Split extractions hide the first save button, and the second button gets
                    // rounded corners on all sides. The else branch shows the first button again
                    // and rounds only the right side of the second.
                    WaveformViewModel.Instance.saveBtns[0].IsVisible = false;
                    WaveformViewModel.Instance.saveBtns[1].saveBtnRadius = new Avalonia.CornerRadius(6);
                }
                else
                {
                    WaveformViewModel.Instance.saveBtns[0].IsVisible = true;
                    WaveformViewModel.Instance.saveBtns[1].saveBtnRadius = new Avalonia.CornerRadius(0, 6, 6, 0);
                }

                // auto-play - some extract will skip this step (summing) and play from the sum button
                if (isAllowed)
                {
                    // Auto-play runs only for calls allowed outside the tab check, and only when
                    // auto-play is on in the info strip.
                    if (InfoStripViewModel.Instance.IsAutoPlay)
                        SoundPlayer.Instance.Play(sound2.sFullPath);
                }

            }
            catch (Exception ex)
            {
                // A failure in any step inside the try shows a generic mark, and the exception
                // message is written to the log.
                Utils.SetMark($"Extract Error:  See User.Log", true); // 7/25/23 went from "Extract Read Error"
                Utils.LogWrite(LogEventType.Error, $"ExtractWavefrom: {ex.Message} ");
            }
        }

        /* CLR 5/21/26 - returns empty string in passing string of selected string empty after mnue extraction (shows right-click label right)*/
        public string GetTrackName(int channel, bool bStrip)
        {
            // Returns the name for a 1-based channel from the selected sound's track title, which
            // holds one line per channel. The result is empty for a null sound, an empty title, a
            // non-split title with no newline, a summed or non-positive channel on a non-split
            // file, or a channel past the last line.
            var selectedSound = SelectedSound;
            string chanName = "";

            // guard
            if (selectedSound == null)
                return chanName;

            var sound = selectedSound;
            if ((sound.track_title == null) || (sound.track_title == "") || (!soundPlayer._IsSplitFiles && !sound.track_title.Contains("\n")))
                chanName = "";
            else
            {
                try
                { // PULL
                    if (!soundPlayer._IsSplitFiles && ((IsSummed2Mono) || (channel <= 0)))
                    {
                        chanName = "";
                    }
                    else
                    {
                        // The split is on '\n' only, so a trailing '\r' is removed by hand.
                        // Example: "TRK1=Lead\r\nTRK2=Pad" with channel 2 gives "TRK2=Pad", and
                        // "Pad" when stripped.
                        string[] sTok = sound.track_title.Split("\n".ToCharArray());
                        if (channel > 0 && channel <= sTok.Length)
                        {
                            chanName = sTok[channel - 1];
                            chanName = chanName.Replace("\r", "");

                            //when true, removes Track Title= when doing Taglist Tracks
                            if (bStrip && chanName.Length > 0)
                                chanName = chanName.Substring(chanName.IndexOf('=') + 1);
                        }
                        else
                            chanName = "";
                    }
                }
                catch (Exception ex)
                {
                    // An exception is logged, and the method returns whatever chanName held at
                    // that point.
                    Utils.LogWrite(LogEventType.Error, $"GetTrackName: {ex}");
                }
            }

            return chanName;
        }


        /// <summary>
        /// While a channel is extracted, removes every line that contains both "TRK" and "=".
        /// Otherwise the name is returned unchanged. Example: "Title\nTRK1=A\nTRK2=B" becomes
        /// "Title".
        /// </summary>
        private string StripTrackNames(string name)
        {
            if (!WaveformViewModel.Instance.IsExtracted)
                return name;

            string sName = "";
            using (var reader = new StringReader(name))
            {
                var line = string.Empty;
                do
                {
                    // ReadLine accepts both "\r\n" and "\n" endings, and lines are joined again
                    // with "\n" only. The loop ends when ReadLine returns null at the end of the
                    // text.
                    line = reader.ReadLine();
                    if (line != null)
                    {
                        if (!line.Contains("TRK") || !line.Contains("="))
                            sName += line + "\n";
                    }
                } while (line != null);
            }

            // Removes the last "\n" added after the final kept line. If every line was dropped, or
            // the input was empty, the result is an empty string.
            if (sName.Length > 0)
                sName = sName.Remove(sName.Length - 1);

            return sName;
        }

    }
}
