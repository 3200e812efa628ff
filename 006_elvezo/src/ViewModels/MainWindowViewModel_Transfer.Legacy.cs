/*
 * Gathers the sound items selected in the node tree, turns each one into one or more TagModel
 * entries and copies their files into the configured transfer folder. If a download is already
 * running, it only records a pending copy command and pauses playback. Otherwise it works out each
 * item's real path (decrypting it, or redirecting it to a cached cloud copy or a temporary
 * reversed file) and makes one tag per extracted channel. Any cloud files not yet cached are
 * fetched on a background task, which then hands off to StartCopyFromTransferInfo on the UI
 * thread. Local files are either copied directly when isForceRef is set, or queued on the task
 * pool, where hard-link capable files go to TransferForHardLink and the rest into a TransferInfo
 * queue.
 */
using Avalonia.Controls.Selection;
using Avalonia.Threading;
using elvezo.Controls;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.Model.Interface;
using elvezo.Models;
using elvezo.Models.NodeTree;
using elvezo.Services;
using elvezo.Theme.UI.Controls;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.NodeTree;
using elvezo.ViewModels.Options;
using elvezo.ViewModels.Tools;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reactive.Concurrency;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace elvezo.ViewModels
{
    public partial class MainWindowViewModel : ReactiveObject
    {
        /// <summary>
        /// completedAction is kept in _completedAction because the background cloud task can
        /// outlive this call. Within this method it is invoked only when that task ends in failure,
        /// cancellation or an exception.
        /// </summary>
        public void CopyFileForNodeTree(Action? completedAction = null)
        {
            // Earlier transfer errors are cleared and the meters zeroed before any branch runs, so
            // notifications and readings from a previous run do not carry into this one.
            BHTaskManager.Instance.ClearErrorNotifications(BHTaskManager.ErrorCategories.Transfer);
            elvezo.Services.RealTimeMeterService.Instance.ZeroAllMeters();
            // Starts null, and the null-guarded block below fills it from the current tree
            // selection.
            List<TagModel> selectedTagModels = null;

            // Stored before the branch, so the deferred-copy path also keeps the caller's
            // callback.
            _completedAction = completedAction;
            IsTransfering = false;
            // While a download is running nothing is copied in this call: postDLCmd is set to "C"
            // and the sound player is paused, so that a copy can follow the download.
            if (isDownloading)
            {
                Utils.SetMark(Loc.Get("TXT_WAITING_TO_COPY"), true);
                postDLCmd = "C";
                soundPlayer.Pause();

            }
            else
            {
                // An empty transfer path ends the call with an error message, before any tag is
                // built.
                var transferPath = elvezoOptions.Instance.InfoStripOption.TransferPath;
                if (string.IsNullOrEmpty(transferPath))
                {
                    Utils.ShowMessage(LogEventType.Error, Loc.Get("TXT_TRANSFER_PATH_NOT_SET"),
                        Loc.Get("TXT_PLEASE_SET_TRANSFER_PATH"));
                }
                else
                {
                    // The destination folder is created on demand, so the later File.Copy and
                    // transfer steps always have an existing target directory.
                    var d = new DirectoryInfo(transferPath);
                    if (!d.Exists)
                    {
                        Directory.CreateDirectory(transferPath);
                    }

                    Utils.SetMark("");
                    // Set further down only when the file format index is 1 and a tag has more
                    // than 8 channels. It is acted on only in the non-forced path, where it
                    // cancels the whole copy.
                    var bFlacWarning = false;

                    if (selectedTagModels == null)
                    {
                        selectedTagModels = new List<TagModel>();
                        // New tags are numbered after the existing tag count. The position
                        // advances once per sound, not once per channel: with 3 existing tags and
                        // two sounds of 4 extracted channels each, the first sound's four tags all
                        // get 3 and the second sound's get 4.
                        int nInitTagPosition = TaglistViewModel.Instance.GetTagCount();
                        int[] selChans = null;

                        // Get selected channels
                        int ivCnt = WaveformViewModel.Instance.extractedChans.Count;
                        // Holds the channel numbers of every extracted channel. When nothing is
                        // extracted, ivCnt is 0, the array is empty and each sound takes the
                        // single-tag branch below.
                        selChans = new int[ivCnt];
                        for (int i = 0; i < ivCnt; i++)
                        {
                            selChans[i] = WaveformViewModel.Instance.extractedChans[i].nChannelNum;
                        }
                        

                        // Get items from tree data grid instead of MainListGrid
                        var selectedItems = CommonTreeDataGridViewModel.Instance.NodeTreeData.RowSelection?.SelectedItems?.ToList();
                        // Only items that resolve to a SoundViewModel are kept, so mixed
                        // selections are filtered here.
                        var selectedSoundViewModels = new List<SoundViewModel>();

                        if (selectedItems != null && selectedItems.Count > 0)
                        {
                            // Items of any other type leave soundModel null and are dropped
                            // without a message.
                            foreach (var item in selectedItems)
                            {
                                SoundViewModel soundModel = null;

                                // Convert IChildItemBase to SoundViewModel based on type
                                if (item is CollectionFileItem collectionFile)
                                {
                                    // Collection files need an explicit conversion, while history
                                    // and transfer items already carry their SoundViewModel in
                                    // Sound.
                                    soundModel = CommonTreeDataGridViewModel.Instance.ConvertCollectionFileToSoundViewModel(collectionFile);
                                }
                                else if (item is HistoryItem historyItem)
                                {
                                    soundModel = historyItem.Sound;
                                }
                                else if (item is XferItem xferItem)
                                {
                                    soundModel = xferItem.Sound;
                                }

                                if (soundModel != null)
                                {
                                    selectedSoundViewModels.Add(soundModel);
                                }
                            }
                        }

                        // Check if we have any valid selections
                        if (selectedSoundViewModels.Count == 0)
                        {
                            // An empty result logs, shows a message and returns before any state
                            // is touched; the completion callback is not invoked on this exit.
                            Helper.Utils.LogWrite(LogEventType.Error, "CopyFileForNodeTree: No valid sound items selected");
                            Utils.ShowMessage(LogEventType.Error, Loc.Get("TXT_NO_FILE_SELECTED"),
                                Loc.Get("TXT_NO_VALID_SOUND_ITEMS_SELECTED"));
                            return;
                        }

                        foreach (var sm in selectedSoundViewModels)
                        {
                            // The stored path is decrypted with the library key for library cloud
                            // packs, and with the current user's ID otherwise.
                            string filePath = "", decryptedPath = "";
                            if (sm.is_cloudpack == CloudPackType.Library) // Librariy
                                decryptedPath = Encryption.Decrypt(sm.path, "LIBRARY_KEY_PLACEHOLDER");
                            else
                                decryptedPath = Encryption.Decrypt(sm.path, strUserID);

                            if (decryptedPath.ToLower().StartsWith("http"))
                                filePath = decryptedPath.Substring(0, decryptedPath.LastIndexOf('/'));
                            else
                                filePath = Path.GetDirectoryName(decryptedPath);

                            string szfileName = sm.filename;
                            string sFullPath = Path.Combine(filePath, szfileName);
                            // A URL whose file already exists in the appDataCloud cache, according
                            // to DetermineLocalCloud, is redirected to that local copy. The
                            // check's result is also left in the isLocalCloud field.
                            if (sFullPath.ToLower().StartsWith("http"))
                            {
                                isLocalCloud = Helper.Utils.DetermineLocalCloud(Path.Combine(appDataCloud, szfileName));
                                if (isLocalCloud)
                                {
                                    filePath = appDataCloud;
                                    sFullPath = Path.Combine(appDataCloud, sm.filename);
                                }
                            }

                            // A null filename becomes an empty string, which disables the
                            // reversed-file check below.
                            var checkfilename = Path.GetFileNameWithoutExtension(sm.filename ?? "");

                            // The temporary reversed file replaces the source only for a single
                            // selection whose base name prefixes the temp file's name. For
                            // example, sound "take1.wav" with temp file "take1_rev.wav" resolves
                            // to appDataTemp\take1_rev.wav.
                            if (IsReversed && selectedSoundViewModels.Count == 1 &&
                                !string.IsNullOrEmpty(strTempReversedFile) &&
                                !string.IsNullOrEmpty(checkfilename) &&
                                strTempReversedFile.StartsWith(checkfilename))
                            {
                                // use a temp reversed file
                                filePath = appDataTemp;
                                szfileName = strTempReversedFile;
                                sFullPath = Path.Combine(filePath, szfileName);
                            }

                            // Path substitution is applied last, after every redirection, so it
                            // sees the final cache, temp or original path.
                            sFullPath = substPath(sFullPath);
                            filePath = substPath(filePath);

                            // With extracted channels, each sound yields one tag per extracted
                            // channel index, all sharing the same source path and position.
                            if (ivCnt > 0)
                            {
                                for (int i = 0, l = ivCnt; i < l; i++)
                                {
                                    int nChannelNum = 0;
                                    if (ivCnt > 0)
                                    {
                                        nChannelNum = WaveformViewModel.Instance.extractedChans[i].nChannelNum;
                                    }

                                    // These values are the same on every iteration; they are read
                                    // here and passed into each channel's tag.
                                    bool bIsExtracted = WaveformViewModel.Instance.IsExtracted;
                                    int nSoloed = iSoloed;
                                    // An is_split value of -2 marks a split sound. Its part paths
                                    // come from SplitSounds, or an empty array when that list is
                                    // null.
                                    bool isSplit = sm.is_split == -2;
                                    int splitSoundsCount = isSplit ? (sm.SplitSounds?.Count ?? 0) : 0;
                                    string[] splitSoundPaths = isSplit ? sm.SplitSounds?.Select(x => x.GetFullPath()).ToArray() ?? Array.Empty<string>() : Array.Empty<string>();

                                    // The loop index i and the full selChans array are both
                                    // passed, so each tag knows which extracted channel it
                                    // represents among all of them.
                                    TagModel t = TaglistViewModel.CreateTagModelForExtractedChannel(sm, nInitTagPosition, sFullPath, szfileName, filePath, nChannelNum, bIsExtracted, nSoloed, i, isSplit, splitSoundsCount, splitSoundPaths, selChans);

                                    selectedTagModels.Add(t);
                                }                                

                                // Advanced after all channels of this sound, giving them one
                                // shared position.
                                nInitTagPosition++;
                            }
                            else
                            {
                                // Handle split sounds: include all split file paths
                                bool isSplit = sm.is_split == -2;
                                // Same split data as in the extracted branch, built as a list for
                                // the single-tag case.
                                int splitSoundsCount = 0;
                                List<string> splitSoundPaths = new List<string>();
                                if (isSplit)
                                {
                                    var splitSounds = sm.SplitSounds;
                                    if (splitSounds != null)
                                    {
                                        splitSoundsCount = splitSounds.Count;
                                        foreach (var splitSound in splitSounds)
                                        {
                                            splitSoundPaths.Add(splitSound.GetFullPath());
                                        }
                                    }
                                }

                                // The single-tag variant also receives whether only one item is
                                // selected and the soloed channel, in place of a per-channel
                                // number.
                                var selectedTagModel = TaglistViewModel.CreateTagModelForTransfer(sm, nInitTagPosition, sFullPath, szfileName, filePath, isSplit, splitSoundsCount, splitSoundPaths.ToArray(), selChans, isSingleSelected(), iSoloed);

                                nInitTagPosition++;

                                selectedTagModels.Add(selectedTagModel);
                            }
                        }
                    }

                    // A second pass over all built tags sets the FLAC flag and detects whether any
                    // tag still refers to cloud data.
                    bool isCloudItems = false;
                    foreach (var s in selectedTagModels)
                    {
                        if (elvezoOptions.Instance.TransfersOption.IdxFileFormat == 1 && s.channels > 8)
                        {
                            bFlacWarning = true;
                        }

                        var sFullPath = s.sFullPath;
                        // The path is decrypted only into a local variable for the test below; the
                        // tag's own sFullPath is not changed in this loop.
                        if (Encryption.IsEncrypt(s.sFullPath))
                        {
                            if (s.is_cloudpack == (long)CloudPackType.Library) // Librariy
                                sFullPath = Encryption.Decrypt(s.sFullPath, "LIBRARY_KEY_PLACEHOLDER");
                            else
                                sFullPath = Encryption.Decrypt(s.sFullPath, Instance.strUserID);
                        }

                        // A tag counts as cloud when its resolved path is a URL or its folder is
                        // still encrypted.
                        if (sFullPath.StartsWith("http") || Encryption.IsEncrypt(s.folder))
                        {
                            isCloudItems = true;
                        }
                    }

                    // Determine whether to use an intermediate folder for hard link transfers
                    bool useHlIntermediateFolder = DetermineUseHlIntermediateFolder();

                    // Download cloud files: local traditional cloud → background thread / remote cloud → UI thread with >> status
                    if (isCloudItems)
                    {
                        // Collects only the cloud tags that still need a network download; tags
                        // already cached are redirected in place.
                        List<TagModel> cloudFiles = new List<TagModel>();
                        foreach (var s in selectedTagModels)
                        {
                            // Plain local tags are skipped: not a cloud pack, with an unencrypted
                            // path that is not a URL, and an unencrypted folder.
                            if (s.is_cloudpack == 0 && !s.sFullPath.StartsWith("http") && !Encryption.IsEncrypt(s.sFullPath) && !Encryption.IsEncrypt(s.folder))
                                continue;
                            // A tag needs fetching when its path is a URL, still encrypted, or
                            // points at a missing file. If a cached copy exists in appDataCloud,
                            // its path and folder are switched there instead.
                            if (s.sFullPath.StartsWith("http") || Encryption.IsEncrypt(s.sFullPath) || !File.Exists(s.sFullPath))
                            {
                                var bhcloudfilePath = Path.Combine(appDataCloud, s.sFilename);
                                if (Helper.Utils.DetermineLocalCloud(bhcloudfilePath))
                                {
                                    s.sFullPath = bhcloudfilePath;
                                    s.folder = appDataCloud;
                                }
                                else
                                {
                                    cloudFiles.Add(s);
                                }
                            }
                        }

                        if (cloudFiles.Count > 0)
                        {
                            // Each cloud run gets a new cancellation source. The info bar's cancel
                            // command calls CancelCloudTransferSource, which ends the awaited
                            // download below.
                            _cloudTransferCancellationSource = new CancellationTokenSource();
                            var ct = _cloudTransferCancellationSource.Token;

                            // The bar is set up as a 0–100 percentage, and only cancellation is
                            // offered while downloading.
                            var infoBar = Utils.ShowProgressInfoBar(ProgressType.Download, Loc.Get("TXT_DOWNLOADING_CLOUD_FILES"), $"{Loc.Get("TXT_PREPARING_STREAMS")} {cloudFiles.Count} {Loc.Get("TXT_STREAMS")}...", true, true,
                                cancelCommand: ReactiveCommand.Create(() => CancelCloudTransferSource()));
                            infoBar.ProgressMin = 0;
                            infoBar.ProgressMax = 100;
                            infoBar.ProgressValue = 0;
                            infoBar.IsVisibleCloseButton = false;
                            infoBar.IsVisibleCancelButton = true;

                            // Download cloud files on background thread to keep UI thread free
                            _ = Task.Run(async () =>
                            {
                                try
                                {
                                    // Returns an overall success flag and the tag list to use
                                    // after the download; the tags are then rewritten from that
                                    // list.
                                    var (downloadSuccess, updatedCloudFiles) = await DownloadCloudFilesForTransfer(cloudFiles, infoBar, ct);

                                    if (downloadSuccess)
                                    {
                                        // Update selectedTagModels with downloaded file paths
                                        foreach (var s in updatedCloudFiles)
                                        {
                                            // Each downloaded tag has its folder and path
                                            // decrypted with the same key rule as above.
                                            if (Encryption.IsEncrypt(s.folder))
                                            {
                                                if (s.is_cloudpack == (long)CloudPackType.Library)
                                                    s.folder = Encryption.Decrypt(s.folder, "LIBRARY_KEY_PLACEHOLDER");
                                                else
                                                    s.folder = Encryption.Decrypt(s.folder, Instance.strUserID);
                                            }
                                            if (Encryption.IsEncrypt(s.sFullPath))
                                            {
                                                if (s.is_cloudpack == (long)CloudPackType.Library)
                                                    s.sFullPath = Encryption.Decrypt(s.sFullPath, "LIBRARY_KEY_PLACEHOLDER");
                                                else
                                                    s.sFullPath = Encryption.Decrypt(s.sFullPath, Instance.strUserID);
                                            }
                                            if (s.sFullPath.ToLower().StartsWith("http") || !s.folder.Equals(appDataCloud))
                                            {
                                                s.sFullPath = Path.Combine(appDataCloud, s.sFilename);
                                                s.folder = appDataCloud;
                                            }
                                        }


                                        // This check runs on the background thread, before the
                                        // work is posted to the UI thread. A missing file ends the
                                        // download phase as a failure, as the branches below do.
                                        if (!checkDoAllSelectedExist(selectedTagModels))
                                        {
                                            Dispatcher.UIThread.Post(() =>
                                            {
                                                infoBar.ProgressValue = 0;
                                                infoBar.ProgressText = Loc.Get("TXT_CLOUD_DOWNLOAD_FAILED");
                                                infoBar.ProgressType = ProgressType.Error;
                                                infoBar.IsVisibleCloseButton = true;
                                                IsVisibleCancelButton = false;
                                                _completedAction?.Invoke();
                                                SyncTagListAfterDownload();
                                            });
                                            return;
                                        }

                                        // Cloud downloads complete — transition infoBar for hard-link
                                        // phase on UI thread, then call StartCopyFromTransferInfo.
                                        // SyncTagListAfterDownload on UI thread removes non-downloaded tags.
                                        Dispatcher.UIThread.Post(() =>
                                        {
                                            // A new TransferInfo reuses the download bar, so the
                                            // copy phase continues on the same info bar with its
                                            // value reset to 0. The same token is passed on, so
                                            // cancelling still reaches the copy.
                                            SyncTagListAfterDownload();
                                            var transferInfo = new TransferInfo();
                                            transferInfo.infoBar = infoBar;
                                            infoBar.ProgressValue = 0;

                                            Utils.SimulatePercentageIncrease(infoBar, useHlIntermediateFolder);
                                            StartCopyFromTransferInfo(transferInfo, ct);
                                        });
                                    }
                                    else
                                    {
                                        // All cloud downloads failed — show error and abort
                                        Dispatcher.UIThread.Post(() =>
                                        {
                                            // This ending differs from the missing-file one only
                                            // in its text; both leave a closable error bar, then
                                            // run the callback and the tag resync.
                                            infoBar.ProgressValue = 0;
                                            infoBar.ProgressText = Loc.Get("TXT_LOAD_TAGS_DOWNLOAD_FAILED");
                                            infoBar.IsVisibleCloseButton = true;
                                            infoBar.ProgressType = ProgressType.Error;
                                            IsVisibleCancelButton = false;
                                            _completedAction?.Invoke();
                                            SyncTagListAfterDownload();
                                        });
                                    }
                                }
                                catch (OperationCanceledException)
                                {
                                    // A cancelled token surfaces here and ends the phase as an
                                    // error-type bar with the cancelled text.
                                    Dispatcher.UIThread.Post(() =>
                                    {
                                        infoBar.ProgressValue = 0;
                                        infoBar.ProgressText = Loc.Get("TXT_TRANSFER_CANCELLED");
                                        infoBar.ProgressType = ProgressType.Error;
                                        infoBar.IsVisibleCloseButton = true;
                                        IsVisibleCancelButton = false;
                                        _completedAction?.Invoke();
                                        SyncTagListAfterDownload();
                                    });
                                }
                                catch (Exception ex)
                                {
                                    // Any other failure puts the exception message after the
                                    // failure text.
                                    Dispatcher.UIThread.Post(() =>
                                    {
                                        infoBar.ProgressValue = 0;
                                        infoBar.ProgressText = $"{Loc.Get("TXT_CLOUD_DOWNLOAD_FAILED")}: {ex.Message}";
                                        infoBar.ProgressType = ProgressType.Error;
                                        infoBar.IsVisibleCloseButton = true;
                                        IsVisibleCancelButton = false;
                                        _completedAction?.Invoke();
                                        SyncTagListAfterDownload();
                                    });
                                }
                            });

                            // Returns at once while the background task keeps running; nothing
                            // below runs for this call when a download was started.
                            return;
                        }
                        else
                        {
                            foreach (var s in cloudFiles)
                            {
                                s.sFullPath = Path.Combine(appDataCloud, s.sFilename);
                                s.folder = appDataCloud;
                            }
                        }
                    }

                    // Reached when no download was needed. A missing file ends the call here
                    // without running the callback.
                    if (!checkDoAllSelectedExist(selectedTagModels))
                    {
                        return;
                    }

                    // The forced path copies synchronously on the calling thread with File.Copy
                    // and records each copy in the transfer history.
                    if (isForceRef)
                    {
                        try
                        {
                            bool isDownload = false;
                            foreach (var s in selectedTagModels)
                            {
                                // The destination is transferPath plus the tag's file name, made
                                // unique by NewNameUtil. A tag's own extracted channel number,
                                // when above 0, takes the place of the soloed channel in that
                                // name.
                                string s2 = Path.Combine(transferPath, s.sFilename);
                                bool bHasMuted;
                                int chNum = iSoloed;
                                if (s.extractedChanNum > 0)
                                {
                                    chNum = s.extractedChanNum;
                                }
                                s2 = elvezo.Services.NewNameUtil.CreateUniqueFilename(s2, chNum, bIsAnyChannelMuted(), out bHasMuted);
                                s.outputFilename = s2;

                                var dlPath = "";

                                // A URL is copied only from its cached copy. Without one, nothing
                                // is copied and isDownload switches the final mark to the
                                // download-failed text.
                                if (s.sFullPath.StartsWith("http"))
                                {
                                    dlPath = Path.Combine(appDataCloud, s.sFilename);
                                    if (Helper.Utils.DetermineLocalCloud(dlPath))
                                    {
                                        // File.Copy without the overwrite flag throws IOException
                                        // when the target exists; the catch below turns that into
                                        // the already-copied mark.
                                        File.Copy(dlPath, s2);
                                        NodeTreeViewModel.Instance.AddXferHistory(s);
                                    }
                                    else
                                    {
                                        isDownload = true;
                                    }
                                }
                                else
                                {
                                    File.Copy(s.sFullPath, s2);
                                    NodeTreeViewModel.Instance.AddXferHistory(s);
                                }

                                // The tag is marked checked in both branches, and the TagViewModel
                                // with the same tagId is updated to match.
                                s.isChecked = true;

                                // Update corresponding TagViewModel's IsChecked state
                                foreach (var tagViewModel in TaglistViewModel.Instance.TagChildren)
                                {
                                    if (s.tagId == tagViewModel.TagModel.tagId)
                                    {
                                        tagViewModel.IsChecked = s.isChecked;
                                    }
                                }
                            }

                            // A single uncached URL item makes the whole run report
                            // download-failed, even if other items were copied.
                            if (!isDownload)
                            {
                                Utils.SetMark(Loc.Get("TXT_COPY_COMPLETED"), true);
                            }
                            else
                            {
                                Utils.SetMark(Loc.Get("TXT_CP_DOWNLOAD_FAILED"), true);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Only exceptions whose text contains "already exist" produce a mark;
                            // any other exception ends the forced copy with no message.
                            if (ex.ToString().Contains("already exist"))
                            {
                                Utils.SetMark(Loc.Get("TXT_COPIED_ALREADY"), true);
                            }
                        }
                    }
                    else
                    {
                        // The FLAC channel limit cancels the whole batch: the list is cleared and
                        // only a message is shown.
                        if (bFlacWarning)
                        {
                            selectedTagModels.Clear();
                            Utils.ShowMessage(LogEventType.Information, Loc.Get("TXT_FLAC_CHANNEL_WARNING_TITLE"),
                                Loc.Get("TXT_FLAC_CHANNEL_WARNING_MESSAGE"));
                            return;
                        }
                        else
                        {
                            // Smart check: ask user whether to copy all channels or selected channels only
                            bool copyAllChannels = Scripting.CommandHelper.Instance.CopyAllChannels;
                            // ConfirmTransferMode can change copyAllChannels through ref. A false
                            // return cancels, and otherwise the chosen mode is stored back on
                            // CommandHelper for later use.
                            if (!NodeTreeViewModel.Instance.ConfirmTransferMode(ref copyAllChannels))
                            {
                                selectedTagModels.Clear();
                                return;
                            }
                            Scripting.CommandHelper.Instance.CopyAllChannels = copyAllChannels;

                            Utils.SetMark("");

                            // Existing queues are cleared before a new TransferInfo is built, so
                            // earlier work is not mixed into this transfer.
                            ClearAllQueues();

                            var dlgMsg = Loc.Get("TXT_COPY_TO_TRANSFER_PATH");
                            // A drag operation shows its own caption on the info bar.
                            if (IsDragging)
                                dlgMsg = Loc.Get("TXT_PREPARING_TO_DRAG");

                            int count = 0;

                            var transferInfo = new TransferInfo();

                            var cancelCommand = ReactiveCommand.Create(() => CancelCloudTransferSource());
                            // For a single file, len is used only when it is -1 (unknown), which
                            // triggers a size lookup. If it is still -1 after that, the call ends
                            // with a read-failure mark.
                            if (selectedTagModels.Count == 1)
                            {
                                // Don't show ProgressBar for small files - use indeterminate
                                if (len == -1)
                                {
                                    len = GetFileLengthInBytes(selectedTagModels[0]);
                                }
                                if (len == -1)
                                {
                                    Utils.SetMark(Loc.Get("TXT_COPY_FAILED_CANT_READ_FILE"));
                                    return;
                                }
                                // A visible segment or a zoom replaces len with the selected byte
                                // span, clamped at 0. For example, start 1000 and end 500 gives 0.
                                if (WaveformViewModel.Instance.mrkInYellowVisible) // segment
                                    len = Math.Max(WaveformViewModel.Instance._rangeEnd - WaveformViewModel.Instance._rangeStart, 0);
                                else if (WaveformViewModel.Instance.zoomed)
                                    len = Math.Max(WaveformViewModel.Instance._zoomEndBytes - WaveformViewModel.Instance._zoomStartBytes, 0);

                                // At or under 11644096 bytes the bar gets false as its fourth
                                // argument, and above that, true. Multiple files always get true.
                                if (len <= 11644096)
                                {
                                    transferInfo.infoBar = Utils.ShowProgressInfoBar(Model.Enum.ProgressType.Transfer, dlgMsg, Loc.Get("TXT_TRANSFERRING_FILE"), false, false, cancelCommand);
                                }
                                else
                                {
                                    transferInfo.infoBar = Utils.ShowProgressInfoBar(Model.Enum.ProgressType.Transfer, dlgMsg, Loc.Get("TXT_TRANSFERRING_FILE"), true, false, cancelCommand);
                                }
                            }
                            else
                            {
                                transferInfo.infoBar = Utils.ShowProgressInfoBar(Model.Enum.ProgressType.Transfer, dlgMsg, "Transferring Multiple files...", true, false, cancelCommand);
                            }

                            // A fresh queue receives the files that are not hard-linked;
                            // bFromTagList false marks this transfer as not started from the tag
                            // list.
                            transferInfo.filesToTransfer = new Queue<TagModel>();
                            transferInfo.bFromTagList = false;

                            // The per-file work runs on the task pool, so hard-link checks and
                            // queueing happen off the UI thread.
                            RxApp.TaskpoolScheduler.Schedule(() =>
                            {

                                // transfer all selected files to Drag target dir
                                foreach (TagModel selected in selectedTagModels)
                                {
                                    TagModel tm = selected;
                                    // CheckIfCloud may replace tm through ref. When it returns
                                    // true, the item is not transferred in this loop.
                                    if (!DownloadHelperWin.CheckIfCloud(ref tm))
                                    {
                                        if (!tm.sFullPath.ToLower().StartsWith("http"))
                                        {
                                            try
                                            {
                                                // The helper factory decides from the path, the
                                                // intermediate-folder choice and the cue option
                                                // whether the file can be hard-linked. Linked files
                                                // are transferred right away, and the rest are
                                                // queued.
                                                var fileHelper = FileHelperFactory.Create(tm.sFullPath, useHlIntermediateFolder, elvezoOptions.Instance.TransferOption.ProduceCueFile);
                                                if (fileHelper.Ref)
                                                {
                                                    TransferForHardLink(tm, transferInfo, CancellationToken.None);
                                                    count++;
                                                    continue;
                                                }
                                                else
                                                {
                                                    transferInfo.filesToTransfer.Enqueue(tm);
                                                }
                                            }
                                            catch
                                            {
                                                // If building the helper throws, the item is
                                                // dropped. A read-failure mark appears only when the
                                                // source file is missing.
                                                if (!File.Exists(tm.sFullPath))
                                                {
                                                    Utils.SetMark(Loc.Get("TXT_COPY_FAILED_CANT_READ_FILE"));
                                                }
                                            }
                                        }
                                    
                                    }

                                    continue; // download is in progress or failed or cancelled

                                }                                

                                // StartCopyFromTransferInfo runs only when something was queued; a
                                // batch that was fully hard-linked ends after the loop.
                                if (transferInfo.filesToTransfer.Count != 0)
                                {                                  

                                    transferInfo.bulkTransferList = new List<TagModel>();
                                    // The selected node's transfer path is synced to the current
                                    // option before copying, so the node records the folder
                                    // actually used.
                                    if (NodeTreeViewModel.Instance.SelectedNodeFileItem.TransferPath != elvezoOptions.Instance.InfoStripOption.TransferPath)
                                    {
                                        NodeTreeViewModel.Instance.SelectedNodeFileItem.TransferPath = elvezoOptions.Instance.InfoStripOption.TransferPath;
                                    }

                                    StartCopyFromTransferInfo(transferInfo, CancellationToken.None);
                                }
                            });
                        }
                    }

                }
            }
        }
    }
}
