/*
 * Copies the selected sounds into the configured transfer folder, building one TagModel per file
 * and handing the work to a background copy thread. The sounds come from the sound-studio results,
 * the history/transfer tree or the tag list, unless the caller passes ready-made models. The
 * method first forces the monitor VST bypass on, then checks edition limits and pending downloads.
 * It builds models that capture the current waveform range, zoom, playback, mute and channel
 * settings. It validates them for FLAC channel limits, single cloud selections and file existence.
 * It then either copies the files directly when forced-reference mode is on, or checks their WAV
 * headers and copies some of them on the task-pool scheduler. The remaining files go into a
 * TransferInfo queue, and startThread_Copy is posted to the UI thread with that queue.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using System.Threading;
using Avalonia.Threading;
using elvezo.Helpers;
using elvezo.Model.Enum;
using elvezo.Models;
using elvezo.Models.NodeTree;
using elvezo.Services;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Options;
using elvezo.ViewModels.Tools;
using ReactiveUI;
using Encryption = elvezo.Helper.Encryption;
using LogEventType = elvezo.Helper.LogEventType;

namespace elvezo.ViewModels
{
    public partial class MainWindowViewModel : ReactiveObject
    {
        /// <summary>
        /// selectedTagModels, when supplied, skips the model-building section entirely and goes
        /// straight to validation. completedAction is stored in _completedAction and also forwarded
        /// to startThread_Copy at the end. bFromTagList changes both the pending-download handling
        /// and which source the models are built from.
        /// </summary>
        public void CopyFile(System.Collections.Generic.List<elvezo.Model.TagModel> selectedTagModels = null, System.Action completedAction = null, bool bFromTagList = false)
        {
            // The current bypass states of both monitor VSTs are recorded in fields before they
            // are overwritten below, so other code can restore them. A missing monitor is recorded
            // as false (not bypassed) through the null-conditional and ?? fallback.
            _originalMonitor1Bypass = elvezo.ViewModels.Tools.ProcessViewModel.Instance.Monitor1VST?.chkBypassVSTActive ?? false;
            _originalMonitor2Bypass = elvezo.ViewModels.Tools.ProcessViewModel.Instance.Monitor2VST?.chkBypassVSTActive ?? false;
            // Bypass is forced on for each monitor that exists. Because this happens before every
            // check below, the bypass is already on when any of the later early returns is taken.
            if (elvezo.ViewModels.Tools.ProcessViewModel.Instance.Monitor1VST != null)
            {
                elvezo.ViewModels.Tools.ProcessViewModel.Instance.Monitor1VST.chkBypassVSTActive = true;
            }
            if (elvezo.ViewModels.Tools.ProcessViewModel.Instance.Monitor2VST != null)
            {
                elvezo.ViewModels.Tools.ProcessViewModel.Instance.Monitor2VST.chkBypassVSTActive = true;
            }
            // The selection state is read once here and reused for every decision in the
            // model-building code. The background loop further down calls isSingleSelected()
            // again, so that loop sees the live value instead of this snapshot.
            var isSingleSelected = this.isSingleSelected();
            // In the Free edition only a single selection may be transferred. Any multi-selection
            // stops here with a warning, before the transfer path is even checked.
            if (!isSingleSelected && Instance.Version == VersionControl.Free)
            {
                Utils.ShowMessage(LogEventType.Warning, "Transfer of Multiple Files:", "Multi-File transfers are NOT possible with the FREE Edition. Select one file at a time OR upgrade to a Premium version to get this ability.");
                return;
            }

            // isDltoDisk only becomes true on the path that starts a download and returns
            // immediately after.
            var isDltoDisk = false;
            // The HQ-store download check applies only in the SoundStudioPSE tab, with one sound
            // selected and at least one entry in SelectedSounds. Index 0 is read below, so the
            // Count > 0 test guards that access.
            if (isSingleSelected && TabState == TabStateEnum.SoundStudioPSE && ResultsViewModel.Instance.SelectedSounds.Count > 0)
            {
                if (ResultsViewModel.Instance.SelectedSounds[0] is PSESoundViewModel selectedPseSound)
                {
                    // UpdateRealPath is given the reverse, extract and HTTP-extract state, so
                    // sFolder and sFilename reflect the path actually used before the extension is
                    // tested.
                    selectedPseSound.UpdateRealPath(IsReversed, strTempReversedFile, strUserID, WaveformViewModel.Instance.IsExtracted, bExtractedHttp);
                    string selectedPseSoundFolder = selectedPseSound.sFolder;
                    string selectedPseSoundFilename = selectedPseSound.sFilename;
                    // The extension is lower-cased, so "Kick.FLAC" and "kick.flac" both compare
                    // equal to ".flac".
                    var selectedPseSoundExtension = Path.GetExtension(selectedPseSoundFilename).ToLower();
                    var downloadStoreDL = elvezoOptions.Instance.CPMOption.IsHQStoreDownloads;
                    // With the HQ-store download option on, any non-FLAC sound is downloaded
                    // instead of copied, and the method returns without copying. Example:
                    // "hit.wav" with the option on starts DownloadPSESound and returns; "hit.flac"
                    // falls through to the normal copy.
                    if (downloadStoreDL && selectedPseSoundExtension != ".flac")
                    {
                        isDltoDisk = true;
                        // isDownloading is set before the download starts, so a later call to
                        // CopyFile takes the waiting branch below instead of starting a second
                        // copy.
                        isDownloading = true;

                        // The callback passed here has an empty body, so nothing in this method
                        // reacts to the download's outcome.
                        DownloadPSESound(false, true, (completed, errorMessage) =>
                        {
                        });
                        return;
                    }
                }
            }
            // The completion callback is stored only after the download branch, so a call that
            // starts a download leaves any previously stored _completedAction in place.
            _completedAction = completedAction;
            IsTransfering = false;

            // While a download is running the copy is deferred. The status mark shows that the
            // copy is waiting, postDLCmd records the command to replay, and playback is paused.
            if (isDownloading)
            {
                Utils.SetMark("Waiting to Copy ...", true, false);

                if (!isDltoDisk)
                {
                    // "C" is written to postDLCmd unless isDltoDisk is set; the Shift + C branch
                    // below overwrites it when the call comes from the tag list.
                    postDLCmd = "C";
                }
                soundPlayer.Pause();

                // From the tag list the download wait is abandoned. isDownloading is cleared, the
                // cloud progress thread is stopped, the cloud controls are hidden, and PostDLCmd
                // runs immediately with "Shift + C".
                if (bFromTagList)
                {
                    postDLCmd = "Shift + C";
                    isDownloading = false;

                    // The thread is interrupted only when it exists and is still alive. The
                    // reference is then cleared so later code does not touch the finished thread.
                    if (cloudProgressThread != null && cloudProgressThread.IsAlive)
                    {
                        cloudProgressThread.Interrupt();
                        cloudProgressThread = null;
                    }

                    ShowCloudControls(false);
                    PostDLCmd();
                }
                // Every download-pending path returns here, so no models are built while
                // isDownloading was true on entry.
                return;
            }

            // The transfer folder comes from the InfoStrip options. A null or empty value stops
            // the copy with a prompt to set it.
            var transferPath = elvezoOptions.Instance.InfoStripOption.TransferPath;
            if (string.IsNullOrEmpty(transferPath))
            {
                Utils.ShowMessage(LogEventType.Information, "Target File Transfer Path Not Set:", "Please set one in the lower left of the application now.");
                return;
            }

            // A missing transfer folder is created on demand. Directory.CreateDirectory also
            // creates any missing parent directories and does nothing if the folder already
            // exists.
            var transferDir = new DirectoryInfo(transferPath);
            if (!transferDir.Exists)
            {
                Directory.CreateDirectory(transferPath);
            }

            // The status mark is cleared before the new copy starts, so a message from an earlier
            // run does not linger.
            Utils.SetMark("", true, false);

            // copyProError is set during validation, when FLAC output meets a file with more than
            // 8 channels. It is acted on only after the forced-reference branch.
            var copyProError = false;
            // Models are built only when the caller passed none. The source depends on the tab:
            // the SoundStudioPSE results, the History tree's selected node, or otherwise the tag
            // list.
            if (selectedTagModels == null)
            {
                selectedTagModels = new List<elvezo.Model.TagModel>();

                // tagID starts at the tag list's current count and advances once per source sound.
                // All models made from one sound, whether extracted channels or split parts,
                // therefore share one tagId. Example: with a count of 5, two selected sounds get
                // tagIds 5 and 6.
                int tagID = elvezo.ViewModels.Documents.TaglistViewModel.Instance.GetTagCount();
                // extractedChannels stays null unless exactly one sound is selected. Every model
                // built from a multi-selection therefore carries null here.
                int[] extractedChannels = null;

                // Copy one File from WaveForm Window
                if (TabState == TabStateEnum.SoundStudioPSE && !bFromTagList)
                {
                    // Extracted waveform channels only count for a single selection; with several
                    // sounds selected iExtCnt is 0. This rules out per-channel models for
                    // multi-selections.
                    var iExtCnt = isSingleSelected ? ViewModels.Tools.WaveformViewModel.Instance.extractedChans.Count : 0;

                    if (isSingleSelected)
                    {
                        // The channel numbers are copied into a plain array in list order.
                        // Example: extractedChans with nChannelNum 1 and 3 gives [1, 3].
                        extractedChannels = new int[iExtCnt];
                        for (int n = 0; n < iExtCnt; n++)
                        {
                            extractedChannels[n] = ViewModels.Tools.WaveformViewModel.Instance.extractedChans[n].nChannelNum;
                        }
                    }

                    // One or more models are produced for each selected result, in selection
                    // order.
                    foreach (var item in ResultsViewModel.Instance.SelectedSounds)
                    {
                        // The real path is refreshed per item with the same reverse and extract
                        // flags, so sFolder and sFilename below match the current playback state.
                        item.UpdateRealPath(IsReversed, strTempReversedFile, strUserID, WaveformViewModel.Instance.IsExtracted, bExtractedHttp);
                        string sFolder = item.sFolder;
                        string sFileName = item.sFilename;

                        // An is_split value of -2 marks a sound stored as separate per-channel
                        // files. When SplitSounds is null, splitCount stays 0 and splitPaths stays
                        // empty, even though isSplitFiles is true.
                        var isSplitFiles = item.is_split == -2;
                        var splitSounds = item.SplitSounds;
                        var splitCount = 0;
                        List<string> splitPaths = new List<string>();
                        if (isSplitFiles && splitSounds != null)
                        {
                            splitCount = splitSounds.Count;
                            foreach (var spitItem in splitSounds)
                            {
                                splitPaths.Add(spitItem.GetFullPath());
                            }
                        }

                        string newFilename = sFileName;
                        // substPath is applied to the source path before it is stored in the
                        // model; newPath is replaced per part for split files.
                        string newPath = substPath(item.sFullPath);

                        // One model per part is built in two cases. The first is a single
                        // selection with extracted channels; the non-short-circuit & gives the
                        // same result as && here. The second is split files that are not mashed.
                        // Every other case produces exactly one model for the sound.
                        if ((iExtCnt != 0 & isSingleSelected) || (isSplitFiles && !QAPViewModel.Instance.IsMashed))
                        {
                            // The part count is the extracted-channel count, or the number of
                            // split files when nothing is extracted. Example: a 4-file split with
                            // no extraction gives 4 models; extracting 2 channels gives 2 models.
                            var tagLoopCount = iExtCnt;
                            if (isSplitFiles && iExtCnt == 0)
                            {
                                tagLoopCount = splitCount;
                            }

                            for (int n = 0; n < tagLoopCount; n++)
                            {
                                // extractedChanNumber stays 0 when nothing is extracted. A split
                                // file picked by index keeps channel 0.
                                var extractedChanNumber = 0;
                                if (iExtCnt > 0)
                                {
                                    extractedChanNumber = ViewModels.Tools.WaveformViewModel.Instance.extractedChans[n].nChannelNum;
                                }

                                // Extraction and solo settings only carry over for a single
                                // selection; a multi-selection clears both.
                                var isExtracted = isSingleSelected ? ViewModels.Tools.WaveformViewModel.Instance.IsExtracted : false;
                                var Solo = isSingleSelected ? iSoloed : 0;

                                if (isSplitFiles)
                                {
                                    // The 1-based channel number picks the split file, so channel
                                    // 3 maps to splitSounds[2]. This requires SplitSounds to be
                                    // non-null and to hold at least that many entries.
                                    if (iExtCnt > 0)
                                    {
                                        newFilename = splitSounds[extractedChanNumber - 1].filename;
                                        newPath = splitSounds[extractedChanNumber - 1].GetFullPath();

                                        // Once a split file has been picked by its channel, the
                                        // model points at that one file. Channel number,
                                        // extraction and solo are reset so the channel is not
                                        // extracted a second time.
                                        extractedChanNumber = 0;
                                        isExtracted = false;
                                        Solo = 0;
                                    }
                                    else
                                    {
                                        // Without extraction, the nth model takes the nth split
                                        // file's name and full path.
                                        newFilename = splitSounds[n].filename;
                                        newPath = splitSounds[n].GetFullPath();
                                    }
                                }

                                // Nullable fields are read with .Value, which throws
                                // InvalidOperationException when the sound lacks id, length,
                                // channels, sample rate, bit depth or sync point. An empty start
                                // or end text gives 0.0; other text goes through
                                // Utils.ConvertStringToRangeTime. The zoom byte range takes the
                                // yellow range markers when they are visible, and the zoom window
                                // otherwise. Each part model has isSplitFiles false and splitCount
                                // 0, and isFalseModel is set for every part after the first. Split
                                // files chosen by extracted channel get an empty extractedChannels
                                // array.
                                elvezo.Model.TagModel tag = new elvezo.Model.TagModel
                                {
                                    id = item.id.Value,
                                    tagId = tagID,
                                    sFullPath = newPath,
                                    sFilename = newFilename,
                                    folder = sFolder,
                                    length = (double)item.length.Value,
                                    channels = (int)item.channels.Value,
                                    description = item.description,
                                    category = item.category,
                                    subcategory = item.subcategory,
                                    sample_rate = (int)item.sample_rate.Value,
                                    bit_depth = (int)item.bit_depth.Value,
                                    comments = item.comments,
                                    sync_point = item.sync_point.Value,
                                    pitch = soundPlayer.Pitch,
                                    pitchFx = soundPlayer.PitchFX,
                                    speed = soundPlayer.Speed,
                                    mrkYellowVisible = ViewModels.Tools.WaveformViewModel.Instance.mrkInYellowVisible,
                                    mrkSyncVisible = ViewModels.Tools.WaveformViewModel.Instance.mrkSyncVisible,
                                    startSec = InfoStripViewModel.Instance.StartSec == "" ? 0.0 : Utils.ConvertStringToRangeTime(InfoStripViewModel.Instance.StartSec),
                                    endSec = InfoStripViewModel.Instance.EndSec == "" ? 0.0 : Utils.ConvertStringToRangeTime(InfoStripViewModel.Instance.EndSec),
                                    startPos = ViewModels.Tools.WaveformViewModel.Instance.mrkInYellowMargin.Left,
                                    endPos = ViewModels.Tools.WaveformViewModel.Instance.mrkOutYellowMargin.Left + ViewModels.Tools.WaveformViewModel.Instance.mrkOutYellowMarginOffset,
                                    zoomStartBytes = ViewModels.Tools.WaveformViewModel.Instance.mrkInYellowVisible ? ViewModels.Tools.WaveformViewModel.Instance._rangeStart : ViewModels.Tools.WaveformViewModel.Instance._zoomStartBytes,
                                    zoomEndBytes = ViewModels.Tools.WaveformViewModel.Instance.mrkInYellowVisible ? ViewModels.Tools.WaveformViewModel.Instance._rangeEnd : ViewModels.Tools.WaveformViewModel.Instance._zoomEndBytes,
                                    extractedChanNum = extractedChanNumber,
                                    isSummed2Mono = isSingleSelected ? IsSummed2Mono : false,
                                    isDMixMono = isSingleSelected ? IsDmixMono : false,
                                    isReversed = isSingleSelected ? IsReversed : false,
                                    isSplitFiles = false,
                                    isExtracted = isExtracted,
                                    solo = Solo,
                                    splitCount = 0,

                                    isFalseModel = n > 0,
                                    is_split = item.is_split,
                                    is_cloudpack = (long)item.is_cloudpack,
                                    extractedChannels = isSplitFiles && iExtCnt > 0 ? new int[] { } : extractedChannels,
                                    splitPaths = splitPaths.ToArray(),
                                    isMashed = QAPViewModel.Instance.IsMashed,

                                    trackTitle = item.track_title,
                                    isZoomed = isSingleSelected ? ViewModels.Tools.WaveformViewModel.Instance._zoomed : false,
                                    isMuteChans01 = ViewModels.Tools.QAPViewModel.Instance.chkMute01,
                                    isMuteChans02 = ViewModels.Tools.QAPViewModel.Instance.chkMute02,
                                    isMuteChans03 = ViewModels.Tools.QAPViewModel.Instance.chkMute03,
                                    isMuteChans04 = ViewModels.Tools.QAPViewModel.Instance.chkMute04,
                                    isMuteChans05 = ViewModels.Tools.QAPViewModel.Instance.chkMute05,
                                    isMuteChans06 = ViewModels.Tools.QAPViewModel.Instance.chkMute06,
                                    isMuteChans07 = ViewModels.Tools.QAPViewModel.Instance.chkMute07,
                                    isMuteChans08 = ViewModels.Tools.QAPViewModel.Instance.chkMute08,
                                    isMuteChans09 = ViewModels.Tools.QAPViewModel.Instance.chkMute09,
                                    isMuteChans10 = ViewModels.Tools.QAPViewModel.Instance.chkMute10,
                                    isMuteChans11 = ViewModels.Tools.QAPViewModel.Instance.chkMute11,
                                    isMuteChans12 = ViewModels.Tools.QAPViewModel.Instance.chkMute12,
                                    isMuteChans13 = ViewModels.Tools.QAPViewModel.Instance.chkMute13,
                                    isMuteChans14 = ViewModels.Tools.QAPViewModel.Instance.chkMute14,
                                    isMuteChans15 = ViewModels.Tools.QAPViewModel.Instance.chkMute15,
                                    isMuteChans16 = ViewModels.Tools.QAPViewModel.Instance.chkMute16
                                };

                                // Part models are added in loop order, so the first part of each
                                // sound is the one with isFalseModel false.
                                selectedTagModels.Add(tag);
                            }
                            // tagID advances once after all parts, which keeps every part of the
                            // sound under the same tagId.
                            tagID++;
                        }
                        else
                        {
                            //Copy Them Here
                            elvezo.Model.TagModel tag = new elvezo.Model.TagModel
                            {
                                id = item.id.Value,
                                tagId = tagID,
                                sFullPath = newPath,
                                sFilename = newFilename,
                                folder = sFolder,
                                length = (double)item.length.Value,
                                channels = !isSplitFiles ? (int)item.channels.Value : 1,
                                description = item.description,
                                category = item.category,
                                subcategory = item.subcategory,
                                sample_rate = (int)item.sample_rate.Value,
                                bit_depth = (int)item.bit_depth.Value,
                                comments = item.comments,
                                sync_point = item.sync_point.Value,
                                pitch = soundPlayer.Pitch,
                                pitchFx = soundPlayer.PitchFX,
                                speed = soundPlayer.Speed,
                                mrkYellowVisible = ViewModels.Tools.WaveformViewModel.Instance.mrkInYellowVisible,
                                mrkSyncVisible = ViewModels.Tools.WaveformViewModel.Instance.mrkSyncVisible,
                                startSec = InfoStripViewModel.Instance.StartSec == "" ? 0.0 : Convert.ToDouble(InfoStripViewModel.Instance.StartSec),
                                endSec = InfoStripViewModel.Instance.EndSec == "" ? 0.0 : Convert.ToDouble(InfoStripViewModel.Instance.EndSec),
                                startPos = ViewModels.Tools.WaveformViewModel.Instance.mrkInYellowMargin.Left,
                                endPos = ViewModels.Tools.WaveformViewModel.Instance.mrkOutYellowMargin.Left + ViewModels.Tools.WaveformViewModel.Instance.mrkOutYellowMarginOffset,
                                zoomStartBytes = ViewModels.Tools.WaveformViewModel.Instance.mrkInYellowVisible ? ViewModels.Tools.WaveformViewModel.Instance._rangeStart : ViewModels.Tools.WaveformViewModel.Instance._zoomStartBytes,
                                zoomEndBytes = ViewModels.Tools.WaveformViewModel.Instance.mrkInYellowVisible ? ViewModels.Tools.WaveformViewModel.Instance._rangeEnd : ViewModels.Tools.WaveformViewModel.Instance._zoomEndBytes,
                                extractedChanNum = 0,
                                isSummed2Mono = isSingleSelected ? IsSummed2Mono : false,
                                isDMixMono = isSingleSelected ? IsDmixMono : false,
                                isReversed = isSingleSelected ? IsReversed : false,
                                isSplitFiles = isSplitFiles,
                                isExtracted = isSingleSelected ? ViewModels.Tools.WaveformViewModel.Instance.IsExtracted : false,
                                solo = isSingleSelected ? iSoloed : 0,
                                splitCount = isSplitFiles ? splitCount : 0,
                                isDMixStereo = isSingleSelected ? ViewModels.Tools.QAPViewModel.Instance.IsDmixStereo : false,

                                isFalseModel = false,
                                is_split = item.is_split,
                                is_cloudpack = (long)item.is_cloudpack,
                                extractedChannels = extractedChannels,
                                splitPaths = splitPaths.ToArray(),
                                isMashed = QAPViewModel.Instance.IsMashed,
                                trackTitle = item.track_title,
                                isZoomed = isSingleSelected ? WaveformViewModel.Instance._zoomed : false,

                                isMuteChans01 = ViewModels.Tools.QAPViewModel.Instance.chkMute01,
                                isMuteChans02 = ViewModels.Tools.QAPViewModel.Instance.chkMute02,
                                isMuteChans03 = ViewModels.Tools.QAPViewModel.Instance.chkMute03,
                                isMuteChans04 = ViewModels.Tools.QAPViewModel.Instance.chkMute04,
                                isMuteChans05 = ViewModels.Tools.QAPViewModel.Instance.chkMute05,
                                isMuteChans06 = ViewModels.Tools.QAPViewModel.Instance.chkMute06,
                                isMuteChans07 = ViewModels.Tools.QAPViewModel.Instance.chkMute07,
                                isMuteChans08 = ViewModels.Tools.QAPViewModel.Instance.chkMute08,
                                isMuteChans09 = ViewModels.Tools.QAPViewModel.Instance.chkMute09,
                                isMuteChans10 = ViewModels.Tools.QAPViewModel.Instance.chkMute10,
                                isMuteChans11 = ViewModels.Tools.QAPViewModel.Instance.chkMute11,
                                isMuteChans12 = ViewModels.Tools.QAPViewModel.Instance.chkMute12,
                                isMuteChans13 = ViewModels.Tools.QAPViewModel.Instance.chkMute13,
                                isMuteChans14 = ViewModels.Tools.QAPViewModel.Instance.chkMute14,
                                isMuteChans15 = ViewModels.Tools.QAPViewModel.Instance.chkMute15,
                                isMuteChans16 = ViewModels.Tools.QAPViewModel.Instance.chkMute16
                            };
                            tagID++;
                            selectedTagModels.Add(tag);
                        }
                    }
                }
                else if (TabState == TabStateEnum.History && !bFromTagList)
                {
                    // In the History tab the sound comes from the tree's previously selected node.
                    // HistoryItem and XferItem nodes carry it directly, and a CollectionFileItem
                    // is converted. Any other node type leaves selPseItem null, and no model is
                    // added.
                    SoundViewModel selPseItem = null;

                    var selectedNode = elvezo.ViewModels.NodeTree.CommonTreeDataGridViewModel.Instance.PrevSelectedItem;
                    if (selectedNode is HistoryItem historyItem)
                    {
                        selPseItem = historyItem.Sound;
                    }
                    else if (selectedNode is XferItem xferItem)
                    {
                        selPseItem = xferItem.Sound;
                    }
                    else if (selectedNode is CollectionFileItem collectionAccessor)
                    {
                        selPseItem = elvezo.ViewModels.NodeTree.CommonTreeDataGridViewModel.Instance.ConvertCollectionFileToSoundViewModel(collectionAccessor);
                    }

                    if (selPseItem != null)
                    {
                        // iExtCnt is read here whatever the selection state, but the
                        // extractedChannels array is filled only for a single selection. With
                        // several nodes selected it stays null.
                        var iExtCnt = ViewModels.Tools.WaveformViewModel.Instance.extractedChans.Count;
                        if (isSingleSelected)
                        {
                            extractedChannels = new int[iExtCnt];
                            for (int n = 0; n < iExtCnt; n++)
                            {
                                extractedChannels[n] = ViewModels.Tools.WaveformViewModel.Instance.extractedChans[n].nChannelNum;
                            }
                        }
                        // The folder is derived differently per platform. On macOS the encrypted
                        // path is decrypted and split into directory and file name. Elsewhere the
                        // encrypted folder field is decrypted. ZIP cloudpacks are decrypted with a
                        // fixed key string, and every other sound uses strUserID.
                        string selectedPseSoundFolder = "";
                        string selectedPseSoundNewPath = "";
                        if (elvezo.Helper.Utils.IsMacOS())
                        {
                            if (selPseItem.is_cloudpack == CloudPackType.ZIP)
                            {

                                selectedPseSoundFolder = Path.GetDirectoryName(Encryption.Decrypt(selPseItem.path, "<cloudpack-key>"));
                                selectedPseSoundNewPath = Path.GetFileName(Encryption.Decrypt(selPseItem.path, "<cloudpack-key>"));
                            }
                            else
                            {
                                selectedPseSoundFolder = Path.GetDirectoryName(Encryption.Decrypt(selPseItem.path, strUserID));
                                selectedPseSoundNewPath = Path.GetFileName(Encryption.Decrypt(selPseItem.path, strUserID));
                            }
                        }
                        else
                        {
                            if (selPseItem.is_cloudpack == CloudPackType.ZIP)
                            {
                                selectedPseSoundFolder = Encryption.Decrypt(selPseItem.folder, "<cloudpack-key>");
                            }
                            else
                            {
                                selectedPseSoundFolder = Encryption.Decrypt(selPseItem.folder, strUserID);
                            }
                        }
                        // The file name is taken from the filename property as stored, without
                        // decryption.
                        string selectedPseSoundFilename = selPseItem.filename;

                        // The split detection and split-path list work as in the SoundStudioPSE
                        // branch. A null SplitSounds again leaves splitCount at 0.
                        var isSplitFiles = selPseItem.is_split == -2;
                        var splitSounds = selPseItem.SplitSounds;
                        var splitCount = 0;
                        List<string> splitPaths = new List<string>();
                        if (isSplitFiles && splitSounds != null)
                        {
                            splitCount = splitSounds.Count;
                            foreach (var spitItem in splitSounds)
                            {
                                splitPaths.Add(spitItem.GetFullPath());
                            }
                        }

                        // The full path is decrypted only if Encryption.IsEncrypt reports it as
                        // encrypted, with the same key choice as above. A plain path is used
                        // unchanged.
                        string srcPath = selPseItem.GetFullPath();
                        if (Encryption.IsEncrypt(srcPath))
                        {
                            if (selPseItem.is_cloudpack == CloudPackType.ZIP)
                            {
                                srcPath = Encryption.Decrypt(selPseItem.path, "<cloudpack-key>");
                            }
                            else
                            {
                                srcPath = Encryption.Decrypt(selPseItem.path, Instance.strUserID);
                            }
                        }

                        // A cloud source whose path starts with "http" is redirected to the local
                        // cloud cache folder when the file is already there. This applies only to
                        // single selections. The isLocalCloud field keeps the result after this
                        // call.
                        if (srcPath.ToLower().StartsWith("http") & isSingleSelected)
                        {
                            // Ready to copy from local Cloud folder.
                            isLocalCloud = elvezo.Helper.Utils.DetermineLocalCloud(Path.Combine(appDataCloud, selectedPseSoundFilename));
                            if (isLocalCloud)
                            {
                                selectedPseSoundFolder = appDataCloud;
                                srcPath = Path.Combine(appDataCloud, selPseItem.filename);
                            }
                        }

                        // Reverse playback overrides all of the above: the source becomes the
                        // temporary reversed file in appDataTemp. The model then points at that
                        // rendered file and not at the library path.
                        if (IsReversed)
                        {
                            selectedPseSoundFolder = appDataTemp;
                            srcPath = Path.Combine(selectedPseSoundFolder, strTempReversedFile);
                        }

                        // substPath is applied to both the source path and the folder after every
                        // override has been chosen.
                        srcPath = substPath(srcPath);
                        selectedPseSoundFolder = substPath(selectedPseSoundFolder);

                        // The per-part rule is the same as in the SoundStudioPSE branch. Here the
                        // split loop overwrites selectedPseSoundFilename and srcPath on each pass,
                        // so each model gets its own part's name and path.
                        if ((iExtCnt != 0 & isSingleSelected) || (isSplitFiles && !QAPViewModel.Instance.IsMashed))
                        {
                            var tagLoopCount = iExtCnt;
                            if (isSplitFiles && iExtCnt == 0)
                            {
                                tagLoopCount = splitCount;
                            }

                            // The loop count is iExtCnt, or splitCount for split files without
                            // extraction, exactly as in the branch above.
                            for (int n = 0; n < tagLoopCount; n++)
                            {
                                var extractedChanNumber = 0;
                                if (iExtCnt > 0)
                                {
                                    extractedChanNumber = ViewModels.Tools.WaveformViewModel.Instance.extractedChans[n].nChannelNum;
                                }

                                var isExtracted = isSingleSelected ? ViewModels.Tools.WaveformViewModel.Instance.IsExtracted : false;
                                var Solo = isSingleSelected ? iSoloed : 0;

                                if (isSplitFiles)
                                {
                                    // The extracted channel number again selects the split file by
                                    // 1-based index. Channel, extraction and solo are then cleared
                                    // for that model.
                                    if (iExtCnt > 0)
                                    {
                                        selectedPseSoundFilename = splitSounds[extractedChanNumber - 1].filename;
                                        srcPath = splitSounds[extractedChanNumber - 1].GetFullPath();

                                        extractedChanNumber = 0;
                                        isExtracted = false;
                                        Solo = 0;
                                    }
                                    else
                                    {
                                        selectedPseSoundFilename = splitSounds[n].filename;
                                        srcPath = splitSounds[n].GetFullPath();
                                    }
                                }

                                // GetValueOrDefault supplies fallbacks where the results branch
                                // would throw on a missing value. Channels default to 2, sample
                                // rate to 48000 and bit depth to 16. Id, length and sync point
                                // default to 0.
                                elvezo.Model.TagModel tag = new elvezo.Model.TagModel
                                {
                                    id = selPseItem.id.GetValueOrDefault(),
                                    tagId = tagID,
                                    sFullPath = srcPath,
                                    sFilename = selectedPseSoundFilename,
                                    folder = selectedPseSoundFolder,
                                    length = selPseItem.length.GetValueOrDefault(),
                                    channels = (int)selPseItem.channels.GetValueOrDefault(2),
                                    description = selPseItem.description,
                                    category = selPseItem.category,
                                    subcategory = selPseItem.subcategory,
                                    sample_rate = (int)selPseItem.sample_rate.GetValueOrDefault(48000),
                                    bit_depth = (int)selPseItem.bit_depth.GetValueOrDefault(16),
                                    comments = selPseItem.comments,
                                    sync_point = selPseItem.sync_point.GetValueOrDefault(),
                                    pitch = soundPlayer.Pitch,
                                    pitchFx = soundPlayer.PitchFX,
                                    speed = soundPlayer.Speed,
                                    mrkYellowVisible = ViewModels.Tools.WaveformViewModel.Instance.mrkInYellowVisible,
                                    mrkSyncVisible = ViewModels.Tools.WaveformViewModel.Instance.mrkSyncVisible,
                                    startSec = InfoStripViewModel.Instance.StartSec == "" ? 0.0 : Utils.ConvertStringToRangeTime(InfoStripViewModel.Instance.StartSec),
                                    endSec = InfoStripViewModel.Instance.EndSec == "" ? 0.0 : Utils.ConvertStringToRangeTime(InfoStripViewModel.Instance.EndSec),
                                    startPos = ViewModels.Tools.WaveformViewModel.Instance.mrkInYellowMargin.Left,
                                    endPos = ViewModels.Tools.WaveformViewModel.Instance.mrkOutYellowMargin.Left + ViewModels.Tools.WaveformViewModel.Instance.mrkOutYellowMarginOffset,
                                    zoomStartBytes = ViewModels.Tools.WaveformViewModel.Instance.mrkInYellowVisible ? ViewModels.Tools.WaveformViewModel.Instance._rangeStart : ViewModels.Tools.WaveformViewModel.Instance._zoomStartBytes,
                                    zoomEndBytes = ViewModels.Tools.WaveformViewModel.Instance.mrkInYellowVisible ? ViewModels.Tools.WaveformViewModel.Instance._rangeEnd : ViewModels.Tools.WaveformViewModel.Instance._zoomEndBytes,
                                    extractedChanNum = extractedChanNumber,
                                    isSummed2Mono = isSingleSelected ? IsSummed2Mono : false,
                                    isDMixMono = isSingleSelected ? IsDmixMono : false,
                                    isReversed = isSingleSelected ? IsReversed : false,
                                    isSplitFiles = false,
                                    isExtracted = isExtracted,
                                    solo = Solo,
                                    splitCount = 0,

                                    isFalseModel = n > 0,
                                    is_split = selPseItem.is_split,
                                    is_cloudpack = (long)selPseItem.is_cloudpack,
                                    extractedChannels = isSplitFiles && iExtCnt > 0 ? new int[] { } : extractedChannels,
                                    splitPaths = splitPaths.ToArray(),
                                    isMashed = QAPViewModel.Instance.IsMashed,

                                    trackTitle = selPseItem.track_title,
                                    isZoomed = isSingleSelected ? ViewModels.Tools.WaveformViewModel.Instance._zoomed : false,


                                    isMuteChans01 = ViewModels.Tools.QAPViewModel.Instance.chkMute01,
                                    isMuteChans02 = ViewModels.Tools.QAPViewModel.Instance.chkMute02,
                                    isMuteChans03 = ViewModels.Tools.QAPViewModel.Instance.chkMute03,
                                    isMuteChans04 = ViewModels.Tools.QAPViewModel.Instance.chkMute04,
                                    isMuteChans05 = ViewModels.Tools.QAPViewModel.Instance.chkMute05,
                                    isMuteChans06 = ViewModels.Tools.QAPViewModel.Instance.chkMute06,
                                    isMuteChans07 = ViewModels.Tools.QAPViewModel.Instance.chkMute07,
                                    isMuteChans08 = ViewModels.Tools.QAPViewModel.Instance.chkMute08,
                                    isMuteChans09 = ViewModels.Tools.QAPViewModel.Instance.chkMute09,
                                    isMuteChans10 = ViewModels.Tools.QAPViewModel.Instance.chkMute10,
                                    isMuteChans11 = ViewModels.Tools.QAPViewModel.Instance.chkMute11,
                                    isMuteChans12 = ViewModels.Tools.QAPViewModel.Instance.chkMute12,
                                    isMuteChans13 = ViewModels.Tools.QAPViewModel.Instance.chkMute13,
                                    isMuteChans14 = ViewModels.Tools.QAPViewModel.Instance.chkMute14,
                                    isMuteChans15 = ViewModels.Tools.QAPViewModel.Instance.chkMute15,
                                    isMuteChans16 = ViewModels.Tools.QAPViewModel.Instance.chkMute16
                                };
                                // Every part model is added under the same tagId; isFalseModel is
                                // set for every model after the first.
                                selectedTagModels.Add(tag);
                            }
                            // tagID advances once per source sound, after all of its parts.
                            tagID++;
                        }
                        else
                        {
                            //Copy Them Here
                            elvezo.Model.TagModel tag = new elvezo.Model.TagModel
                            {
                                id = selPseItem.id.GetValueOrDefault(),
                                tagId = tagID,
                                sFullPath = srcPath,
                                sFilename = selectedPseSoundFilename,
                                folder = selectedPseSoundFolder,
                                length = selPseItem.length.GetValueOrDefault(),
                                channels = !isSplitFiles ? (int)selPseItem.channels.GetValueOrDefault(2) : 1,
                                description = selPseItem.description,
                                category = selPseItem.category,
                                subcategory = selPseItem.subcategory,
                                sample_rate = (int)selPseItem.sample_rate.GetValueOrDefault(48000),
                                bit_depth = (int)selPseItem.bit_depth.GetValueOrDefault(16),
                                comments = selPseItem.comments,
                                sync_point = selPseItem.sync_point.GetValueOrDefault(),
                                pitch = soundPlayer.Pitch,
                                pitchFx = soundPlayer.PitchFX,
                                speed = soundPlayer.Speed,
                                mrkYellowVisible = ViewModels.Tools.WaveformViewModel.Instance.mrkInYellowVisible,
                                mrkSyncVisible = ViewModels.Tools.WaveformViewModel.Instance.mrkSyncVisible,
                                startSec = InfoStripViewModel.Instance.StartSec == "" ? 0.0 : Convert.ToDouble(InfoStripViewModel.Instance.StartSec),
                                endSec = InfoStripViewModel.Instance.EndSec == "" ? 0.0 : Convert.ToDouble(InfoStripViewModel.Instance.EndSec),
                                startPos = ViewModels.Tools.WaveformViewModel.Instance.mrkInYellowMargin.Left,
                                endPos = ViewModels.Tools.WaveformViewModel.Instance.mrkOutYellowMargin.Left + ViewModels.Tools.WaveformViewModel.Instance.mrkOutYellowMarginOffset,
                                zoomStartBytes = ViewModels.Tools.WaveformViewModel.Instance.mrkInYellowVisible ? ViewModels.Tools.WaveformViewModel.Instance._rangeStart : ViewModels.Tools.WaveformViewModel.Instance._zoomStartBytes,
                                zoomEndBytes = ViewModels.Tools.WaveformViewModel.Instance.mrkInYellowVisible ? ViewModels.Tools.WaveformViewModel.Instance._rangeEnd : ViewModels.Tools.WaveformViewModel.Instance._zoomEndBytes,
                                extractedChanNum = 0,
                                isSummed2Mono = isSingleSelected ? IsSummed2Mono : false,
                                isDMixMono = isSingleSelected ? IsDmixMono : false,
                                isReversed = isSingleSelected ? IsReversed : false,
                                isSplitFiles = isSplitFiles,
                                isExtracted = isSingleSelected ? ViewModels.Tools.WaveformViewModel.Instance.IsExtracted : false,
                                solo = isSingleSelected ? iSoloed : 0,
                                splitCount = isSplitFiles ? splitCount : 0,
                                isDMixStereo = isSingleSelected ? ViewModels.Tools.QAPViewModel.Instance.IsDmixStereo : false,

                                isFalseModel = false,
                                is_split = selPseItem.is_split,
                                is_cloudpack = (long)selPseItem.is_cloudpack,
                                extractedChannels = extractedChannels,
                                splitPaths = splitPaths.ToArray(),
                                isMashed = QAPViewModel.Instance.IsMashed,
                                trackTitle = selPseItem.track_title,
                                isZoomed = isSingleSelected ? WaveformViewModel.Instance._zoomed : false,

                                isMuteChans01 = ViewModels.Tools.QAPViewModel.Instance.chkMute01,
                                isMuteChans02 = ViewModels.Tools.QAPViewModel.Instance.chkMute02,
                                isMuteChans03 = ViewModels.Tools.QAPViewModel.Instance.chkMute03,
                                isMuteChans04 = ViewModels.Tools.QAPViewModel.Instance.chkMute04,
                                isMuteChans05 = ViewModels.Tools.QAPViewModel.Instance.chkMute05,
                                isMuteChans06 = ViewModels.Tools.QAPViewModel.Instance.chkMute06,
                                isMuteChans07 = ViewModels.Tools.QAPViewModel.Instance.chkMute07,
                                isMuteChans08 = ViewModels.Tools.QAPViewModel.Instance.chkMute08,
                                isMuteChans09 = ViewModels.Tools.QAPViewModel.Instance.chkMute09,
                                isMuteChans10 = ViewModels.Tools.QAPViewModel.Instance.chkMute10,
                                isMuteChans11 = ViewModels.Tools.QAPViewModel.Instance.chkMute11,
                                isMuteChans12 = ViewModels.Tools.QAPViewModel.Instance.chkMute12,
                                isMuteChans13 = ViewModels.Tools.QAPViewModel.Instance.chkMute13,
                                isMuteChans14 = ViewModels.Tools.QAPViewModel.Instance.chkMute14,
                                isMuteChans15 = ViewModels.Tools.QAPViewModel.Instance.chkMute15,
                                isMuteChans16 = ViewModels.Tools.QAPViewModel.Instance.chkMute16
                            };
                            // The single model keeps the split bookkeeping (isSplitFiles,
                            // splitCount, splitPaths) and the stereo-downmix flag, as in the
                            // results branch.
                            tagID++;
                            selectedTagModels.Add(tag);
                        }
                    }

                }
                else // Copy Taglist 
                {
                    // Copying the tag list works on the selected tag's children. An empty child
                    // list returns without a message.
                    if (TaglistViewModel.Instance.SelectedTag.TagChildren.Count == 0)
                        return;
                    foreach (var item in TaglistViewModel.Instance.SelectedTag.TagChildren)
                    {
                        // A child is copied only if it is not yet checked and its file exists.
                        // Checked children are the ones earlier copies have marked, as done
                        // further down.
                        if (!item.IsChecked && item.IsExistsFile)
                        {
                            // A clone of each child's model is added, not the TagModel instance
                            // that the row itself holds.
                            elvezo.Model.TagModel tag = item.TagModel.Clone();
                            selectedTagModels.Add(tag);
                        }

                    }
                    // When every child is already checked or missing, nothing remains to send. The
                    // user is told to reset items first.
                    if (selectedTagModels.Count() == 0)
                    {
                        Utils.ShowInfoMessage(LogEventType.Information, "All Files on the Taglist are currently Xfer'd:", "Reset some files or the whole list to be able to transfer them again.");
                        return;
                    }

                }

            }
            // Validation pass over all models. FLAC output (IdxFileFormat 1) with more than 8
            // channels flags copyProError. Encrypted paths are decrypted with the same key rule,
            // and sFilename is replaced by the decrypted name. Any source starting with "http"
            // marks the batch as containing cloud files. Example: a 10-channel file with format
            // index 1 sets copyProError.
            var urlYn = false;
            foreach (var item in selectedTagModels)
            {
                if (TransferOptionViewModel.Instance.IdxFileFormat == 1 && item.channels > 8)
                {
                    copyProError = true;
                }
                var openValue = item.sFullPath;
                if (Encryption.IsEncrypt(item.sFullPath))
                {
                    if (item.is_cloudpack == (long)CloudPackType.ZIP)
                    {
                        openValue = Encryption.Decrypt(item.sFullPath, "<cloudpack-key>");
                    }
                    else
                    {
                        openValue = Encryption.Decrypt(item.sFullPath, Instance.strUserID);
                    }
                    // Only sFilename is rewritten here; sFullPath keeps its encrypted form, and
                    // later code decrypts it again when it is needed.
                    item.sFilename = Path.GetFileName(openValue);
                }
                if (openValue.StartsWith("http"))
                {
                    urlYn = true;
                }
            }
            // A batch that contains any cloud file is refused when it has more than one model.
            // This also covers one cloud sound that was expanded into several channel or split
            // models.
            if (urlYn)
            {
                if (selectedTagModels.Count > 1)
                {
                    Utils.SetMark("Single Selections Only Allowed for Cloud files.", true, false);
                    return;
                }
            }

            // checkDoAllSelectedExist decides whether the batch can go ahead. When it reports
            // false the method returns here without a status mark of its own.
            var isDoAllSelectedExist = checkDoAllSelectedExist(selectedTagModels);
            if (!isDoAllSelectedExist)
            {
                return;
            }


            // Forced-reference mode copies the files synchronously on the calling thread, with no
            // processing and no background work. Only models whose ExistsFile is true are copied.
            if (isForceRef)
            {
                try
                {
                    var bCloudError = false;
                    foreach (var item in selectedTagModels)
                    {
                        if (item.ExistsFile)
                        {
                            var targetPath = Path.Combine(transferPath, item.sFilename);
                            var newFilename = false;
                            // The solo channel used for the unique name is the extracted channel
                            // when there is one, and the global iSoloed otherwise. Example:
                            // iSoloed 0 and extractedChanNum 3 give Solo 3.
                            var Solo = iSoloed;
                            if (item.extractedChanNum > 0)
                            {
                                Solo = item.extractedChanNum;
                            }
                            // CreateUniqueFilename gets the solo channel and the current mute
                            // state. The resulting path is stored in outputFilename before the
                            // copy starts.
                            targetPath = NewNameUtil.CreateUniqueFilename(targetPath, Solo, bIsAnyChannelMuted(), out newFilename);
                            item.outputFilename = targetPath;
                            // Source Path
                            if (item.sFullPath.StartsWith("http"))
                            {
                                // A cloud source is copied from the local cloud cache. If the file
                                // is not cached, the model is skipped without being checked, and
                                // the final mark reports the download failure.
                                var srcFile = Path.Combine(appDataCloud, item.sFilename);
                                if (elvezo.Helper.Utils.DetermineLocalCloud(srcFile))
                                {
                                    File.Copy(srcFile, targetPath);
                                    NodeTreeViewModel.Instance.AddXferHistory(item);
                                }
                                else
                                {
                                    bCloudError = true;
                                    continue;
                                }
                            }
                            else
                            {
                                // File.Copy without an overwrite flag throws IOException when the
                                // target exists. The catch below handles that exception.
                                File.Copy(item.sFullPath, targetPath);
                                NodeTreeViewModel.Instance.AddXferHistory(item);
                            }
                            // A copied model is marked as transferred. Every tag-list row with the
                            // same tagId receives the flag, including all parts built from one
                            // sound.
                            item.isChecked = true;
                            //Update Tags List
                            foreach (var tgItem in TaglistViewModel.Instance.TagChildren)
                            {
                                if (item.tagId == tgItem.TagModel.tagId)
                                {
                                    tgItem.IsChecked = item.isChecked;
                                }
                            }
                        }
                    }
                    // The final mark reflects only cloud-cache misses. Local files that were
                    // skipped because ExistsFile was false do not change it.
                    if (!bCloudError)
                    {
                        Utils.SetMark("Copy Completed", true, false);
                    }
                    else
                    {
                        Utils.SetMark("CP Download Failed", true, false);
                    }

                }
                catch (System.Exception ex)
                {
                    // An "already exist" error gets a mark. Any other exception ends the copy
                    // with a warning.
                    if (ex.ToString().Contains("already exist"))
                    {
                        // The exception's text is matched for "already exist" to show a short
                        // mark. Any other exception shows a warning. In both cases, files copied
                        // before the failure stay marked as transferred.
                        Utils.SetMark("Copied Already", true, false);
                    }
                    else
                    {
                        Utils.ShowMessage(LogEventType.Warning, "Copy Failed:", ex.Message);
                    }
                }
                // Forced-reference mode ends here. It never reaches the FLAC channel check, the
                // progress bar or the background thread.
                return;
            }

            // The FLAC channel error empties the model list and asks for BWAV output. Nothing is
            // copied in that case.
            if (copyProError)
            {
                selectedTagModels.Clear();
                Utils.ShowInfoMessage(LogEventType.Warning, "FLAC doesn't allow for > 8 Channel Files:", "Please select the 'BWAV' transfer format and try again.");
                return;
            }

            // ClearAllQueues runs before a new background transfer is set up.
            ClearAllQueues();

            // The progress title changes when the copy is preparing a drag instead of copying to
            // the transfer path.
            var strTran = "Copy to Transfer Path:";
            if (IsDragging)
            {
                strTran = "Preparing to Drag:";
            }

            // count is captured by the background lambda and accumulates the models' lengths in
            // the first pass.
            var count = 0;
            var transferInfo = new TransferInfo();
            // For a single model, the len field drives the progress bar choice. A value of -1
            // means unknown, so it is read from the file first, and a file that still gives -1
            // cancels the copy.
            if (selectedTagModels.Count() == 1)
            {
                if (len == -1)
                {
                    len = GetFileLengthInBytes(selectedTagModels[0]);
                }

                if (len == -1)
                {
                    Utils.SetMark("Copy Cancelled: Can't read the file:1", true, false);
                    return;
                }

                if (ViewModels.Tools.WaveformViewModel.Instance.mrkInYellowVisible)
                {
                    // A visible yellow range, or else the zoom window, replaces the file length
                    // with the selected byte span. Math.Max clamps a reversed span to 0. Example:
                    // range 1,000,000 to 3,000,000 gives len 2,000,000.
                    len = Math.Max(ViewModels.Tools.WaveformViewModel.Instance._rangeEnd - ViewModels.Tools.WaveformViewModel.Instance._rangeStart, 0);
                }
                else if (ViewModels.Tools.WaveformViewModel.Instance.zoomed)
                {
                    len = Math.Max(ViewModels.Tools.WaveformViewModel.Instance._zoomEndBytes - ViewModels.Tools.WaveformViewModel.Instance._zoomStartBytes, 0);
                }
                // Progress Bar UI
                if (len <= 8644096)
                {
                    // Up to 8644096 bytes the progress bar is created with its fourth argument
                    // false. Above that it gets true, the same value used for multi-file
                    // transfers.
                    transferInfo.infoBar = Utils.ShowProgressInfoBar(ProgressType.Transferring, strTran, $"Transferring file...", false, false);
                }
                else
                {
                    transferInfo.infoBar = Utils.ShowProgressInfoBar(ProgressType.Transferring, strTran, $"Transferring file...", true, false);
                }
            }
            else
            {
                // Progress Bar UI
                transferInfo.infoBar = Utils.ShowProgressInfoBar(ProgressType.Transferring, strTran, $"Transferring Multiple files...", true, false);
            }
            // Models that need processing instead of a plain copy are queued here and handed to
            // startThread_Copy.
            transferInfo.filesToTransfer = new Queue<elvezo.Model.TagModel>();

            transferInfo.bFromTagList = bFromTagList;

            // Everything below runs on the ReactiveUI task-pool scheduler, off the UI thread. It
            // shares selectedTagModels, transferInfo and count with this method, and touches the
            // UI again only through the final Dispatcher post.
            RxApp.TaskpoolScheduler.Schedule(() =>
            {
                // Copy each File Via Loop
                var needUSBconvert = false;
                var bTransferError = false;
                var bTransferStart = false;
                var bFoundCurSelect = 0;

                // First pass: for every model, inspect the WAV header and run the repair routine
                // if needed. No file is copied in this pass.
                foreach (var tgItem in selectedTagModels)
                {
                    // UpdateSplitCount refreshes the model's split data before its header is read.
                    tgItem.UpdateSplitCount();

                    //Check WAV format
                    var isWAV = true;
                    var isBadSR = false;
                    var isBadFormat = false;
                    var isBadChannels = false;
                    try
                    {
                        // The RIFF header is checked in stages. A bad format skips the channel
                        // check, and bad channel info skips the rate and bit-depth check. Any
                        // exception is swallowed, leaving the flags as set so far; isWAV starts
                        // true, so an unreadable file is not flagged by this check.
                        using (var reader = new RiffReader(tgItem.sFullPath, false))
                        {
                            isWAV = reader.chunkIdIsValid;
                            uint fmtIfds = 0;
                            isBadFormat = reader.GetFmtType(ref fmtIfds);
                            if (!isBadFormat)
                            {
                                int fmtChans = 0;
                                int fmtSr = 0;
                                int fmtBits = 0;
                                int fmtByteRate = 0;
                                int fmtBlockAlign = 0;
                                isBadChannels = reader.GetChanInfo(ref fmtChans);
                                if (!isBadChannels)
                                {
                                    isBadSR = reader.GetFmtInfo(ref fmtByteRate, ref fmtBlockAlign, ref fmtSr, ref fmtBits);
                                }
                            }
                        }
                    }
                    catch { }

                    // A Free-edition file with more than 2 channels, or bad channel info, shows an
                    // upgrade message. The break ends only this checking pass; the copy loop below
                    // still runs.
                    if ((Instance.Version == VersionControl.Free && tgItem.channels > 2) || isBadChannels)
                    {
                        Debug.WriteLine("Error!");
                        Utils.ShowInfoMessage(LogEventType.Warning, "Can't transfer Channels > 2:", "Upgrade needed.");
                        break;
                    }

                    // A non-RIFF file, a bad sample rate or a non-PCM format goes through the WAVE
                    // repair. The detail text reported to the info strip depends on which check
                    // failed.
                    if (!isWAV || isBadSR || isBadFormat)
                    {
                        Utils.ShowInfoMessage(LogEventType.Warning, "Within the file Format:", "File reverted to 44.1 16-bit (1,2)");
                        var strDetails = "";
                        if (!isWAV)
                        {
                            strDetails = "Missing 'Wave' type, possibly \"RF64\"";
                        }
                        else if ((isBadSR || isBadFormat))
                        {
                            strDetails = "Not LPC standard, non-PCM codec";
                        }
                        if (isBadChannels)
                        {
                            strDetails = "Invalid - Single Channel - Data";
                        }
                        // GetReadyCriticalFix returns the bar used for the repair. It is made
                        // invisible through Opacity 0 but still shown through ToggleUIBar.
                        // fixWAVEReader then repairs the model's file using that bar.
                        var (infoBarProgress, reloadIfds) = InfoStripViewModel.Instance.GetReadyCriticalFix(TabState, strDetails);
                        Utils.SetInfoMark(this.GetType().Name, "Beginning Xfer.");

                        infoBarProgress.Opacity = 0; // Hide the Progress Bar
                        infoBarProgress.Title = "Fixing Wave File:";
                        infoBarProgress.Message = "Fix any WAVE issues...";
                        ToggleUIBar(WindowItemStates.Show, infoBarProgress, this.GetType().Name);
                        fixWAVEReader(tgItem, infoBarProgress);
                    }

                    // Count up total data from all files
                    InfoStripViewModel.Instance.SetInfoMark("Determine Total Transfer Data...");
                    // Convert.ToInt32 rounds the length to the nearest integer, with ties going to
                    // the even number. It throws OverflowException when the running value exceeds
                    // the int range.
                    count += Convert.ToInt32(tgItem.length);
                    var newName = transferInfo.targetName;
                    // An empty targetName takes the first model's name and path. These combined
                    // values are overwritten per model in the copy loop, before startThread_Copy
                    // sees them.
                    if (transferInfo.targetName == "")
                    {
                        transferInfo.targetName = tgItem.sFilename;
                        newName = tgItem.sFilename;
                        transferInfo.targetPath = tgItem.sFullPath;
                    }
                    else
                    {
                        transferInfo.targetName += newName;
                        transferInfo.targetPath += tgItem.sFullPath;
                    }
                }

                // Start Time of Copy
                tcpStampInStopWather = Stopwatch.GetTimestamp();

                // s starts at 1 and increases for each model that passes the checks below. While
                // it is still 1, the selection count check can end a pass before any model is
                // handled.
                int s = 1;

                // The copy loop repeats its pass over the models as long as selectedTagModels
                // holds entries.
                while (selectedTagModels.Count > 0)
                {
                    var index = 0;
                    var bCanPlay = true;
                    // While another CopyToTransfer thread is running, bCanPlay blocks every model
                    // in this pass after the selection checks.
                    if (ProcessViewModel.Instance.thread_CopyToTransfer != null)
                    {
                        bCanPlay = false;
                    }

                    foreach (elvezo.Model.TagModel item in selectedTagModels)
                    {
                        // Models already marked as transferred are skipped. Models flagged
                        // isSingleOnly are skipped whenever the batch has more than one model.
                        if (item.isChecked)
                            continue;

                        if (selectedTagModels.Count > 1 && item.isSingleOnly)
                            continue;

                        bTransferStart = true;
                        // With s at 1, the unchecked models among the first index + 1 entries are
                        // counted, and a count of exactly 1 ends this pass.
                        if (s == 1)
                        {
                            bFoundCurSelect = 0;
                            for (int n = 0; n <= index; n++)
                            {
                                if (selectedTagModels[n].isChecked)
                                    continue;

                                bFoundCurSelect++;
                            }
                            if (bFoundCurSelect == 1)
                            {
                                break;
                            }
                        }

                        // "By Thread Request" deny copy to realtime and dubbing.
                        if (!bCanPlay)
                            continue;

                        // s is incremented as soon as a model passes all skip checks, so the s ==
                        // 1 check above no longer applies afterwards.
                        s++;
                        needUSBconvert = false;
                        // Playback is paused before each model's file is handled.
                        soundPlayer.Pause();     // Stop Play

                        // transferInfo's name, path, description and length describe the model
                        // currently being handled. After the loop they hold the last one.
                        transferInfo.targetName = item.sFilename;
                        transferInfo.targetPath = item.sFullPath;
                        transferInfo.targetDesc = item.description;

                        transferInfo.dataLength = item.length;

                        var srcPath = item.sFullPath;

                        // Need Copy to local cloud folder
                        var bNeedLocalCopyCloud = false;

                        // A zero data length puts an error mark in the info strip and a warning in
                        // the log. The model is neither copied nor marked as transferred.
                        if (transferInfo.dataLength != 0)
                        {
                            InfoStripViewModel.Instance.SetInfoMark("");

                            // The path is decrypted with the same key rule as before, so File.Copy
                            // gets a readable path.
                            if (Encryption.IsEncrypt(item.sFullPath))
                            {
                                if (item.is_cloudpack == (long)CloudPackType.ZIP)
                                {
                                    srcPath = Encryption.Decrypt(item.sFullPath, "<cloudpack-key>");
                                }
                                else
                                {
                                    srcPath = Encryption.Decrypt(item.sFullPath, Instance.strUserID);
                                }
                            }

                            #region "### Copy to Target Path folder start ###"

                            // The target starts as the transfer folder joined with the model's
                            // file name. CreateUniqueFilename then derives a free name from it.
                            transferInfo.targetPath = Path.Combine(transferPath, item.sFilename);

                            // Unsoloed models ask isBypassNone() whether their channels can be
                            // bypassed, while soloed models never bypass. The forced-reference
                            // flag counts only for models without an extracted channel.
                            var isBypassChannels = item.solo == 0 ? isBypassNone() : false;
                            var isForcedRef = item.extractedChanNum == 0 ? isForceRef : false;

                            // Bypassed and forced models are copied as-is under a unique name.
                            // Models that are not bypassed, or that have an extracted channel, are
                            // flagged for processing. A bypassed model without the forced flag and
                            // without an extracted channel is neither copied nor queued. It still
                            // gets a history entry and is marked below.
                            if (isBypassChannels && isForcedRef)
                            {
                                Log.Information($"CopyFile 1 : {srcPath}");

                                // On platforms other than macOS, the copy goes ahead only when the
                                // current process has one of the two listed names. Otherwise the
                                // exception leaves the scheduled work.
                                if (!elvezo.Helper.Utils.IsMacOS() && Process.GetCurrentProcess().ProcessName != "elvezo.View.x64" && Process.GetCurrentProcess().ProcessName != "elvezo.View")
                                    throw new Exception("## NOT ELVEZO PROCCESS1 ##");

                                var extractedChanNumber = item.extractedChanNum;
                                // The extracted channel number is passed to CreateUniqueFilename,
                                // and mute is passed as false.
                                transferInfo.targetPath = NewNameUtil.CreateUniqueFilename(transferInfo.targetPath, extractedChanNumber, false, out var newFilename);

                                File.Copy(srcPath, transferInfo.targetPath);
                            }
                            else if (!isBypassChannels || item.extractedChanNum > 0)
                            {
                                bNeedLocalCopyCloud = true;
                            }

                            if (!bNeedLocalCopyCloud)
                            {
                                // For a .flac target, flac.CloseHandle() is called before the
                                // history entry is added.
                                if (transferInfo.targetPath.EndsWith(".flac"))
                                {
                                    //Clear to flac.handle for safety
                                    flac.CloseHandle();
                                }

                                // Models that were not flagged for processing get a
                                // transfer-history entry here. Flagged models go to the queue for
                                // startThread_Copy instead.
                                elvezo.ViewModels.Tools.NodeTreeViewModel.Instance.AddXferHistory(item);
                            }
                            else
                            {
                                transferInfo.filesToTransfer.Enqueue(item);
                            }

                            // The model is marked as transferred whether it was copied directly or
                            // only queued. Every tag-list row with its tagId is updated to match.
                            item.isChecked = true;
                            //Update Tags List
                            foreach (var tgItem in TaglistViewModel.Instance.TagChildren)
                            {
                                if (item.tagId == tgItem.TagModel.tagId)
                                {
                                    tgItem.IsChecked = item.isChecked;
                                }
                            }

                            #endregion
                        }
                        else
                        {
                            // A model with zero data shows a ready mark and then an out-of-range
                            // error in the info strip, and a warning naming the file is logged.
                            InfoStripViewModel.Instance.SetInfoMark("(-=* ELVEZO Ready to Transfer File w/ ZERO DATA *=-)");

                            InfoStripViewModel.Instance.SetInfoMark("                *** ERR - Transfer " + item.sFilename + " - DATA out of range ***");

                            Log.Warning($"*** ERR Missing Wave Data from Transfer Data {item.sFilename}. ***");
                        }

                        // A flagged model with a solo channel is also copied directly, under a
                        // unique name built from the solo number, and added to history. Clearing
                        // the flag stops the mono block below from copying it a second time.
                        if (bNeedLocalCopyCloud && item.solo > 0)
                        {
                            bool success = false;

                            Log.Information($"CopyFile 2a : {srcPath}");

                            // The same process-name check applies to this copy.
                            if (!elvezo.Helper.Utils.IsMacOS() && Process.GetCurrentProcess().ProcessName != "elvezo.View.x64" && Process.GetCurrentProcess().ProcessName != "elvezo.View")
                                throw new Exception("## NOT ELVEZO PROCCESS(2a) ##");

                            {
                                var extractedChanNumber = item.solo;

                                transferInfo.targetPath = NewNameUtil.CreateUniqueFilename(transferInfo.targetPath, extractedChanNumber, false, out var newFilename);

                                File.Copy(srcPath, transferInfo.targetPath);
                            }
                            success = true;

                            if (success)
                            {
                                NodeTreeViewModel.Instance.AddXferHistory(item);
                            }

                            bNeedLocalCopyCloud = false;
                        }

                        // A flagged model with no extracted channel, at most 2 channels, and mono
                        // summing or downmix switched on is copied directly. Example: a stereo
                        // file with IsSummed2Mono set is copied here under a unique name with
                        // channel 0.
                        if (bNeedLocalCopyCloud && item.extractedChanNum == 0 && item.channels <= 2 && (item.isSummed2Mono || item.isDMixMono))
                        {
                            bool success = false;

                            Log.Information($"CopyFile 2b : {srcPath}");

                            // The same process-name check applies to this copy.
                            if (!elvezo.Helper.Utils.IsMacOS() && Process.GetCurrentProcess().ProcessName != "elvezo.View.x64" && Process.GetCurrentProcess().ProcessName != "elvezo.View")
                                throw new Exception("## NOT ELVEZO PROCCESS(2b) ##");

                            {
                                var extractedChanNumber = item.extractedChanNum;

                                transferInfo.targetPath = NewNameUtil.CreateUniqueFilename(transferInfo.targetPath, extractedChanNumber, false, out var newFilename);

                                File.Copy(srcPath, transferInfo.targetPath);
                            }
                            success = true;

                            if (success)
                            {
                                NodeTreeViewModel.Instance.AddXferHistory(item);
                            }

                            bNeedLocalCopyCloud = false;
                        }

                        // bTransferStart is set again at the end of the model's handling.
                        bTransferStart = true;
                    }

                    // After each pass, the loop waits while a single selection is active. It polls
                    // every 5 ms and gives up after 3000 polls, about 15 seconds, before the next
                    // pass.
                    int waitLimit = 0;
                    while (this.isSingleSelected())
                    {
                        Thread.Sleep(5);

                        waitLimit++;
                        if (waitLimit > 3000)
                        {
                            Debug.WriteLine("Waiting ... Exit!");
                            break;
                        }
                    }
                }

                // If a CopyToTransfer thread exists, the loop waits until _transfer_completed
                // becomes non-zero or the thread reference is cleared. It polls every 5 ms with no
                // upper limit.
                if (ProcessViewModel.Instance.thread_CopyToTransfer != null)
                {
                    while (true)
                    {
                        if (_transfer_completed == 0 && ProcessViewModel.Instance.thread_CopyToTransfer != null)
                        {
                            Thread.Sleep(5);
                        }
                        else
                        {
                            break;
                        }
                    }
                }

                // The USB-conversion and error flags are copied into transferInfo for
                // startThread_Copy. They keep the values set in this lambda.
                transferInfo.needUSBconvert = needUSBconvert;
                transferInfo.errTransferCopy = bTransferError;

                // startThread_Copy runs on the UI thread. The info bar is made non-closable, and
                // bTeminatingThread is cleared before the copy thread starts, so the new thread
                // sees the flag as false.
                Dispatcher.UIThread.Post(() =>
                {
                    transferInfo.infoBar.IsClosable = false;

                    bTeminatingThread = false;

                    //Start Thread
                    startThread_Copy(transferPath, completedAction, transferInfo);
                });

            });
        }
    }
}
