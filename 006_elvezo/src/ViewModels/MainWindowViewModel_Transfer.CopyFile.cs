/*
 * Copy collects the sounds to transfer as tag models, resolves their real paths, and hands them to
 * the transfer queue. It picks sounds from the search results, the history or node tree selection,
 * or the checked-off tag list, depending on the tab and on bFromTagList. Encrypted and http paths
 * are resolved to the local cloud cache, and anything missing there is downloaded on a background
 * task before queuing. In force-reference mode files are copied directly with File.Copy. Otherwise
 * a cancellable progress bar is shown and QueueTagFilesForTransfer runs on the task pool. Helpers
 * check file existence, clear the spot and drag queues, size spot handles and detect muted
 * channels.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Input;
using Avalonia.Threading;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.Model.Interface;
using elvezo.Models;
using elvezo.Models.NodeTree;
using elvezo.Services;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Options;
using elvezo.ViewModels.Tools;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DynamicData;
using ReactiveUI;
using static elvezo.ViewModels.Tools.WaveformViewModel;
using static elvezo.Views.MainWindow;
using static ReactiveUI.ReactiveCommand;
using NET = elvezo.ViewModels.Tools.NodeTreeViewModel;

namespace elvezo.ViewModels
{
    public partial class MainWindowViewModel : ReactiveObject
    {
        /// <summary>
        /// When selectedTagModels is null, the tag list is built here from the current tab; a list
        /// passed in is used as given and skips that step. completedAction is stored in
        /// _completedAction. bFromTagList changes both the source of tags and the behaviour while a
        /// download is running. The method can call itself again from a download callback, so each
        /// early return leaves the transfer to that later call.
        /// </summary>
        public void CopyFile(List<TagModel> selectedTagModels = null, Action completedAction = null, bool bFromTagList = false)
        {
            // Meters are zeroed before any early return, so the meters are reset even when the
            // transfer is refused or deferred.
            RealTimeMeterService.Instance.ZeroAllMeters();

            // The current bypass state of each monitor VST is saved in fields before both are
            // forced on below. A missing monitor counts as not bypassed.
            _originalMonitor1Bypass = ProcessViewModel.Instance.Monitor1VST?.chkBypassVSTActive == true;
            _originalMonitor2Bypass = ProcessViewModel.Instance.Monitor2VST?.chkBypassVSTActive == true;

            // Each monitor is checked for null separately, so one missing monitor does not stop
            // bypass being set on the other.
            if (ProcessViewModel.Instance.Monitor1VST != null)
            {
                ProcessViewModel.Instance.Monitor1VST.chkBypassVSTActive = true;
            }
            if (ProcessViewModel.Instance.Monitor2VST != null)
            {
                ProcessViewModel.Instance.Monitor2VST.chkBypassVSTActive = true;
            }

            // Multi-file selections stop here for the Free version with a warning, before any path
            // or tag work is done.
            bool isSingle = isSingleSelected();
            if (!isSingle && Instance.Version == VersionControl.Free)
            {
                Utils.ShowMessage(LogEventType.Warning, "Transfer of Multiple Files:", "Multi-File transfers are NOT possible with the FREE Edition. Select one file at a time OR upgrade to a Premium version to get this ability.");
                return;
            }

            // bPSED marks the case where this call has handed off to a store download and will
            // come back through the callback.
            bool bPSED = false;
            if (isSingle && TabState == TabStateEnum.OnSearch && ResultsViewModel.Instance.SelectedSounds.Count > 0)
            {
                if (ResultsViewModel.Instance.SelectedSounds[0] is PSESoundViewModel ss)
                {
                    // UpdateRealPath refreshes sFolder and the related fields from the reverse,
                    // extraction and user state before the extension is read.
                    ss.UpdateRealPath(IsReversed, strTempReversedFile, strUserID, WaveformViewModel.Instance.IsExtracted, bExtractedHttp);

                    var path = ss.sFolder;

                    var extension = Path.GetExtension(ss.sFilename).ToLower();
                    // With the HQ store download option on, a non-FLAC store sound is downloaded
                    // first. For example, a ".wav" result starts DownloadPSESound, while ".flac"
                    // skips the download and continues.
                    if (elvezoOptions.Instance.CPMOption.IsHQStoreDownloads && extension != ".flac")
                    {
                        bPSED = true;
                        isDownloading = true;
                        // The callback ignores its arguments and calls CopyFile again with the
                        // original arguments, so the transfer restarts from the top once the
                        // download finishes.
                        DownloadPSESound(false, true, (b, s) =>
                        {
                            this.CopyFile(selectedTagModels, completedAction, bFromTagList);
                        });
                        return;
                    }
                }
            }

            // The completion action is stored only after the deferred-download path has returned,
            // so the re-entered call is the one that sets it.
            _completedAction = completedAction;

            // IsTransfering is cleared before the download check and the tag build. The queuing
            // step that follows is where a transfer actually starts.
            IsTransfering = false;

            // While a download is running the copy is not started. Instead the command is recorded
            // in postDLCmd for PostDLCmd to replay, and playback is paused.
            if (this.isDownloading)
            {
                Utils.SetMark("Waiting to Copy ...", true);
                if (!bPSED)
                {
                    postDLCmd = "C";
                }
                soundPlayer.Pause();

                // A call from the tag list does not wait. It replaces the pending command with
                // "Shift + C", stops the cloud progress thread, hides the cloud controls and runs
                // PostDLCmd right away.
                if (bFromTagList)
                {
                    postDLCmd = "Shift + C";
                    this.isDownloading = false;

                    // The progress thread is interrupted and the field cleared only if it is still
                    // alive, so a finished thread is left alone.
                    if (this.cloudProgressThread != null && this.cloudProgressThread.IsAlive)
                    {
                        this.cloudProgressThread.Interrupt();
                        this.cloudProgressThread = null;
                    }
                    ShowCloudControls(false);

                    this.PostDLCmd();
                }

                return;
            }

            // Every branch below writes into this folder, so a missing setting ends the copy with
            // an info message. A folder that is set but does not exist is created.
            var path1 = elvezoOptions.Instance.InfoStripOption.TransferPath;
            if (String.IsNullOrEmpty(path1))
            {
                Utils.ShowMessage(LogEventType.Info, "Target File Transfer Path Not Set:", "Please set one in the lower left of the application now.");
                return;

            }
            var infoFolder = new DirectoryInfo(path1);
            if (!infoFolder.Exists)
            {
                Directory.CreateDirectory(path1);
            }

            Utils.SetMark("", true);

            // isTooManyChannels is only acted on after the force-reference branch. That branch
            // copies files without this channel check.
            bool isTooManyChannels = false;
            int count = 0;
            // count starts at the tag list's current size, so new tag models are numbered after
            // the tags already listed. It is raised once per source sound, not once per tag
            // created.
            if (selectedTagModels == null)
            {
                selectedTagModels = new List<TagModel>();
                count = TaglistViewModel.Instance.GetTagCount();

                // Search tab: one or more tags are built per selected result. Extracted channels
                // are read only for a single selection; with several selections extractedChannels
                // is 0 and nActiveChannels stays null.
                if (TabState == TabStateEnum.OnSearch && !bFromTagList)
                {
                    // The channel numbers of the extracted channels are copied in order into
                    // nActiveChannels. For example, extracted channels 1 and 3 give [1, 3].
                    int extractedChannels = isSingle ? WaveformViewModel.Instance.extractedChans.Count : 0;
                    int[] nActiveChannels = null;
                    if (isSingle)
                    {
                        nActiveChannels = new int[extractedChannels];
                        for (int i = 0; i < extractedChannels; i++)
                            nActiveChannels[i] = WaveformViewModel.Instance.extractedChans[i].nChannelNum;
                    }

                    // Each selected sound gets its real path refreshed and its split state read
                    // before deciding how many tags it produces.
                    foreach (var sound in ResultsViewModel.Instance.SelectedSounds)
                    {
                        sound.UpdateRealPath(IsReversed, strTempReversedFile, strUserID, WaveformViewModel.Instance.IsExtracted, bExtractedHttp);
                        var path = sound.sFolder;
                        var sfile = sound.sFilename;
                        long? aaa = sound.is_split;
                        // Split sounds are flagged with -2.
                        bool isSplit = aaa == -2 && aaa != null;
                        // split_Paths lists the full path of every split file and is passed to
                        // each tag built from this sound. It stays empty when the sound is not
                        // split or has no split list.
                        var splits = sound.SplitSounds;
                        int splitcount = 0;
                        List<string> split_Paths = new List<string>();
                        if (isSplit)
                        {
                            if (splits != null)
                            {
                                splitcount = splits.Count;
                                foreach (var split in splits)
                                {
                                    split_Paths.Add(split.GetFullPath());
                                }
                            }
                            elvezo.Helper.Utils.DeepLogWrite($"CopyFile: isSplit={isSplit}, splitCount={splitcount}, IsMashed={QAPViewModel.Instance.IsMashed}, split_Paths.Count={split_Paths.Count}");
                        }
                        // f and p default to the sound's own filename and its path after
                        // substPath. They are replaced only for split sounds inside the loop.
                        string f = sfile;
                        string p = substPath(sound.sFullPath);
                        // A sound is expanded into several tags when channels are extracted on a
                        // single selection, or when it is split and not mashed. Otherwise it gets
                        // one tag from CreateTagModel.
                        if (extractedChannels != 0 & isSingle || isSplit & !QAPViewModel.Instance.IsMashed)
                        {
                            // The loop runs once per extracted channel, or once per split file
                            // when nothing is extracted. For example, a 4-way split with no
                            // extraction builds 4 tags with indices 0 to 3, all sharing one count.
                            int loopcount = extractedChannels;
                            if (isSplit && extractedChannels == 0)
                                loopcount = splitcount;

                            for (int i = 0; i < loopcount; i++)
                            {
                                // channel stays 0 when nothing is extracted. With extraction it
                                // takes the channel number of the i-th extracted channel.
                                int channel = 0;
                                if (extractedChannels > 0)
                                {
                                    channel = WaveformViewModel.Instance.extractedChans[i].nChannelNum;
                                }
                                // Extraction and the soloed channel apply only to a single
                                // selection; multi-selections always pass false and 0.
                                bool bExtracted = WaveformViewModel.Instance.IsExtracted == true && isSingle ? WaveformViewModel.Instance.IsExtracted : false;
                                int iSoloedChannel = isSingle ? iSoloed : 0;
                                if (isSplit)
                                {
                                    // For a split sound with extracted channels, the channel
                                    // number picks the split file (channel 3 uses splits[2]). That
                                    // file is then sent whole, so channel, extraction and solo are
                                    // reset.
                                    if (extractedChannels > 0)
                                    {
                                        f = splits[channel - 1].filename;
                                        p = splits[channel - 1].GetFullPath();
                                        channel = 0;
                                        bExtracted = false;
                                        iSoloedChannel = 0;
                                    }
                                    else
                                    {
                                        // Without extraction, the i-th split file is used
                                        // directly, so each split becomes its own tag.
                                        f = splits[i].filename;
                                        p = splits[i].GetFullPath();
                                    }
                                }
                                // For split sounds with extraction the active-channel list is
                                // passed as an empty array, because each tag already points at a
                                // single split file.
                                var tag = TaglistViewModel.CreateTagModelForExtractedChannel(
                                    sound,
                                    count,
                                    p,
                                    f,
                                    path,
                                    channel,
                                    bExtracted,
                                    iSoloedChannel,
                                    i,
                                    isSplit,
                                    splitcount,
                                    split_Paths.ToArray(),
                                    isSplit && extractedChannels > 0 ? [] : nActiveChannels,
                                    isSingle);
                                selectedTagModels.Add(tag);
                            }
                            // count is raised once after the loop, so all tags from one sound
                            // share a number and the next sound gets the next one.
                            count++;
                        }
                        else
                        {
                            // The default path builds one tag for the whole sound from
                            // CreateTagModel, using only the sound and count.
                            var tag1 = TaglistViewModel.CreateTagModel(sound, count);
                            count++;

                            selectedTagModels.Add(tag1);
                        }
                    }
                }
                // A click on a tree file row sets TAB_PLAYER, focus on the tree TAB_NODETREE: both copy
                // the tree's selected row.
                else if ((TabState == TabStateEnum.OnHistory || TabState == TabStateEnum.TAB_PLAYER ||
                          TabState == TabStateEnum.TAB_NODETREE) && !bFromTagList)
                {
                    // History, player and node-tree tabs all copy the tree's previously selected
                    // item. History and transfer items carry a sound directly; a collection file
                    // is converted to one. Any other item type, or none, adds no tags.
                    SoundViewModel soundViewModel = null;
                    // PrevSelectedItem is used rather than the current selection, so the row
                    // chosen before focus moved is the one copied.
                    IChildItemBase item = elvezo.ViewModels.NodeTree.CommonTreeDataGridViewModel.Instance.PrevSelectedItem;

                    if (item is HistoryItem history)
                    {
                        soundViewModel = history.Sound;
                    }
                    else if (item is XferItem xferItem)
                    {
                        soundViewModel = xferItem.Sound;
                    }
                    else if (item is CollectionFileItem collectionFileItem)
                    {
                        soundViewModel = elvezo.ViewModels.NodeTree.CommonTreeDataGridViewModel.Instance.ConvertCollectionFileToSoundViewModel(collectionFileItem);
                    }


                    if (soundViewModel != null)
                    {
                        // Here extractedChannels is read even for multi-selections.
                        // nActiveChannels is still filled only when a single sound is selected.
                        int extractedChannels = WaveformViewModel.Instance.extractedChans.Count;
                        int[] nActiveChannels = null;
                        if (isSingle)
                        {
                            nActiveChannels = new int[extractedChannels];
                            for (int i = 0; i < extractedChannels; i++)
                                nActiveChannels[i] = WaveformViewModel.Instance.extractedChans[i].nChannelNum;
                        }
                        // path becomes the folder used for the tag. It is derived below from the
                        // decrypted full path and may later be replaced by the cloud cache or the
                        // temp folder.
                        var path = "";


                            // Cloud stock paths are decrypted with the shared stock key and all
                            // others with the user id. For a URL, the folder is everything before
                            // the last '/'. The full path is read as the file's path below is (the
                            // stored path carries its platform prefix).
                            string directory = "";
                            if (soundViewModel.is_cloudpack == CloudPackType.CloudStock)
                            {
                                directory = Encryption.Decrypt(soundViewModel.GetFullPath(), "YOUR_STOCK_CLOUD_KEY");
                            }
                            else
                            {
                                directory = Encryption.Decrypt(soundViewModel.GetFullPath(), strUserID);
                            }
                            if (directory.ToLower().StartsWith("http"))
                            {
                                path = directory.Substring(0, directory.LastIndexOf('/'));
                                var fullpath = directory.Substring(directory.LastIndexOf('/') + 1);
                            }
                            else
                            {
                                path = Path.GetDirectoryName(directory);
                                var filename = Path.GetFileName(directory);
                            }
                        

                        // f starts as the sound's filename. It changes only for a reversed temp
                        // file or for split files in the loop below.
                        var f = soundViewModel.filename;
                        long? aaa = soundViewModel.is_split;
                        // Split sounds are flagged with -2.
                        bool isSplit = aaa == -2 && aaa != null;
                        var splits = soundViewModel.SplitSounds;
                        int splitcount = 0;
                        List<string> split_Paths = new List<string>();
                        // Split paths are collected only when the sound is split and has a split
                        // list; otherwise split_Paths stays empty and splitcount stays 0.
                        if (isSplit && splits != null)
                        {
                            splitcount = splits.Count;
                            foreach (var split in splits)
                            {
                                split_Paths.Add(split.GetFullPath());
                            }
                        }
                        {
                            // p starts as the sound's full path. If that path is encrypted, p is
                            // rebuilt by decrypting the sound's path field with the stock key or
                            // the user id.
                            string p = soundViewModel.GetFullPath();
                            if (Encryption.IsEncrypt(p))
                            {
                                if (soundViewModel.is_cloudpack == CloudPackType.CloudStock)
                                {
                                    p = Encryption.Decrypt(soundViewModel.path, "YOUR_STOCK_CLOUD_KEY");
                                }
                                else
                                {
                                    p = Encryption.Decrypt(soundViewModel.path, Instance.strUserID);
                                }
                            }

                            // For a single http sound already held in the local cloud cache, the
                            // cached copy under appDataCloud is used, and isLocalCloud records
                            // this for later steps.
                            if (p.ToLower().StartsWith("http") && isSingle)
                            {
                                this.isLocalCloud = elvezo.Helper.Utils.DetermineLocalCloud(Path.Combine(appDataCloud, f));
                                if (this.isLocalCloud)
                                {
                                    path = appDataCloud;
                                    p = Path.Combine(appDataCloud, soundViewModel.filename);
                                }
                            }

                            // The reversed temp file replaces the source only when reverse is on
                            // and the temp name starts with this sound's base name. For example,
                            // "door" matches "door_rev.wav", so a reversed file from another sound
                            // is not used by mistake.
                            string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(soundViewModel.filename ?? "");
                            if (IsReversed
                                && !string.IsNullOrEmpty(strTempReversedFile)
                                && !string.IsNullOrEmpty(fileNameWithoutExtension)
                                && strTempReversedFile.StartsWith(fileNameWithoutExtension))
                            {
                                path = appDataTemp;
                                f = strTempReversedFile;
                                p = Path.Combine(path, f);
                            }

                            // substPath is applied to both the file path and the folder after
                            // every replacement above, so the tag gets the substituted form
                            // whichever source won.
                            p = substPath(p);
                            path = substPath(path);

                            // The same extraction and split expansion as in the search branch is
                            // used, building tags against soundViewModel.
                            if (extractedChannels != 0 & isSingle || isSplit & !QAPViewModel.Instance.IsMashed)
                            {
                                int loopcount = extractedChannels;
                                if (isSplit && extractedChannels == 0)
                                    loopcount = splitcount;

                                // The loop runs once per extracted channel, or once per split file
                                // when nothing is extracted; the channel, extraction and solo
                                // rules below are the same as in the search branch.
                                for (int i = 0; i < loopcount; i++)
                                {
                                    int sT_Channel = 0;
                                    if (extractedChannels > 0)
                                    {
                                        sT_Channel = WaveformViewModel.Instance.extractedChans[i].nChannelNum;
                                    }
                                    // Extraction and the soloed channel are kept only for a single
                                    // selection; with several selected, every tag gets false and
                                    // 0.
                                    bool bExtracted = WaveformViewModel.Instance.IsExtracted == true && isSingle ? WaveformViewModel.Instance.IsExtracted : false;
                                    int iSoloedChannel = isSingle ? iSoloed : 0;
                                    if (isSplit)
                                    {
                                        // With extraction on a split sound, the channel number
                                        // selects splits[channel - 1] and the tag then carries no
                                        // channel, extraction or solo.
                                        if (extractedChannels > 0)
                                        {
                                            f = splits[sT_Channel - 1].filename;
                                            p = splits[sT_Channel - 1].GetFullPath();
                                            sT_Channel = 0;
                                            bExtracted = false;
                                            iSoloedChannel = 0;
                                        }
                                        else
                                        {
                                            f = splits[i].filename;
                                            p = splits[i].GetFullPath();
                                        }
                                    }
                                    // Each tag gets the same count, the per-channel or per-split
                                    // index i, and the split data shared by every tag from this
                                    // sound.
                                    var tag = TaglistViewModel.CreateTagModelForExtractedChannel(
                                        soundViewModel,
                                        count,
                                        p,
                                        f,
                                        path,
                                        sT_Channel,
                                        bExtracted,
                                        iSoloedChannel,
                                        i,
                                        isSplit,
                                        splitcount,
                                        split_Paths.ToArray(),
                                        isSplit && extractedChannels > 0 ? [] : nActiveChannels,
                                        isSingle);
                                    selectedTagModels.Add(tag);
                                }
                                // count is raised once per sound after its expanded tags are
                                // added.
                                count++;
                            }
                            else
                            {
                                // Unlike the search branch, the single tag here comes from
                                // CreateTagModelForTransfer. That call receives the resolved path,
                                // folder, split data, active channels and iSoloed.
                                TagModel tag = TaglistViewModel.CreateTagModelForTransfer(soundViewModel, count,
                                    p, f, path,
                                    isSplit, splitcount, split_Paths.ToArray(), nActiveChannels, isSingle, iSoloed);
                                count++;

                                selectedTagModels.Add(tag);

                            }
                        }
                    }
                }
                else
                {
                    // Tag-list source: an empty selected tag ends the copy at once, with no
                    // message.
                    if (TaglistViewModel.Instance.SelectedTag.TagChildren.Count == 0)
                        return;

                    foreach (var item in TaglistViewModel.Instance.SelectedTag.TagChildren)
                    {
                        // Only entries not yet transferred (unchecked), whose file exists and
                        // whose cloud download has not failed are sent again.
                        if (!item.IsChecked && item.IsExistsFile && !item.IsCloudDownloadFailed)
                        {
                            // The tag model is cloned so that path changes made later in this
                            // method do not touch the model held by the tag list.
                            var tagModel = item.TagModel.Clone();

                            // If tag is marked as split files but not mashed,
                            // create separate tag entries for each split path.
                            if (tagModel.isSplitFiles && !tagModel.isMashed &&
                                tagModel.splitPaths != null && tagModel.splitPaths.Length > 1)
                            {
                                // Create individual tag models for each split path
                                foreach (var splitPath in tagModel.splitPaths)
                                {
                                    if (!string.IsNullOrEmpty(splitPath))
                                    {
                                        var splitTagModel = tagModel.Clone();
                                        splitTagModel.sFullPath = splitPath;
                                        splitTagModel.sFilename = Path.GetFileName(splitPath);
                                        splitTagModel.folder = Path.GetDirectoryName(splitPath);
                                        // Mark this individual tag as a single file
                                        splitTagModel.isSplitFiles = false;
                                        // Set to mono since each split is a separate mono file
                                        splitTagModel.channels = 1;
                                        selectedTagModels.Add(splitTagModel);
                                    }
                                }
                            }
                            else
                            {
                                selectedTagModels.Add(tagModel);
                            }
                        }
                    }

                    // Calculate the count of selected tag models
                    long selectedCount = selectedTagModels.Count();

                    // Check if the count is zero
                    if (selectedCount == 0)
                    {
                        Utils.ShowInfoMessage(LogEventType.Info, "All Files on the Taglist are currently Xfer'd:", "Reset some files or the whole list to be able to transfer them again.", 0, false, true);
                        return;
                    }
                }
            }

            // The loop flags FLAC output with more than 8 channels and detects whether any tag
            // resolves to an http path.
            bool isHttp = false;
            foreach (var item in selectedTagModels)
            {
                // Any one tag over 8 channels with FLAC selected blocks the whole transfer later;
                // the flag is not reset by other tags.
                if (TransferOptionViewModel.Instance.IdxFileFormat == (int)TransferFileFormat.FLAC && item.channels > 8)
                {
                    isTooManyChannels = true;
                }

                // path is a local copy used only for the http test. Only sFilename on the item may
                // change here; sFullPath is left encrypted.
                string path = item.sFullPath;
                if (Encryption.IsEncrypt(item.sFullPath))
                {
                    if (item.is_cloudpack == (int)CloudPackType.CloudStock)
                    {
                        // Stock cloud sounds are encrypted with the shared stock password
                        path = Encryption.Decrypt(item.sFullPath, "YOUR_STOCK_CLOUD_KEY");
                    }
                    else
                    {
                        // User cloud sounds are encrypted with the user id
                        path = Encryption.Decrypt(item.sFullPath, Instance.strUserID);
                    }
                    // If the decrypted path ends in a file name with an extension, that name
                    // replaces sFilename. Otherwise an existing sFilename with an extension is
                    // appended to the URL. For example, ".../pack" plus "a.wav" gives
                    // ".../pack/a.wav".
                    var filename = Path.GetFileName(path);
                    if (Path.HasExtension(filename))
                    {
                        item.sFilename = filename;
                    }
                    else if (!string.IsNullOrEmpty(item.sFilename) && Path.HasExtension(item.sFilename))
                    {
                        path = path.TrimEnd('/') + "/" + item.sFilename;
                    }
                }

                // A single decrypted path starting with "http" is enough to enter the cloud
                // handling below.
                if (path.StartsWith("http"))
                {
                    isHttp = true;
                }
            }

            // cloudFiles holds the tags that are neither on disk nor in the local cloud cache and
            // so must be downloaded.
            List<TagModel> cloudFiles;
            if (isHttp)
            {
                // Try local cloudPacks first to avoid downloading files we already have
                cloudFiles = new List<TagModel>();
                foreach (TagModel model in selectedTagModels)
                {
                    // A tag is considered only if it belongs to a cloud pack or has an http or
                    // encrypted path or folder.
                    if (model.is_cloudpack != 0 ||
                        model.sFullPath.StartsWith("http") ||
                        Encryption.IsEncrypt(model.sFullPath) ||
                        Encryption.IsEncrypt(model.folder))
                    {
                        // Of those, a tag needs resolving when its path is http, encrypted, or
                        // missing on disk. A cache hit under appDataCloud rewrites its path and
                        // folder; a miss queues it for download.
                        if (model.sFullPath.StartsWith("http") ||
                            Encryption.IsEncrypt(model.sFullPath) ||
                            !File.Exists(model.sFullPath))
                        {
                            // Try local cloudPacks first
                            string localPath = Path.Combine(appDataCloud, model.sFilename);
                            if (elvezo.Helper.Utils.DetermineLocalCloud(localPath))
                            {
                                // File exists in local cloudPacks, use it
                                model.sFullPath = localPath;
                                model.folder = appDataCloud;
                            }
                            else
                            {
                                // File not in cloudPacks, need to download
                                cloudFiles.Add(model);
                            }
                        }
                    }
                }

                // With any downloads needed, the rest of the transfer runs on a background task
                // after the downloads, and this call returns at once.
                if (cloudFiles.Count > 0)
                {
                    // The cancellation source sits in a field so the info bar's cancel command and
                    // the transfer cancel command below can both reach it. It is disposed and
                    // cleared when the task ends.
                    _cloudTransferCancellationSource = new CancellationTokenSource();
                    var ct = _cloudTransferCancellationSource.Token;
                    var infoBar = Utils.ShowProgressInfoBar(ProgressType.Info, "Downloading Cloud Files:", $"Preparing {cloudFiles.Count} file(s)...", forceDisplay: true, isCanceler: true, ReactiveUI.ReactiveCommand.Create(() => {
                            this._cloudTransferCancellationSource?.Cancel();
                        }));

                    // The bar starts at 0 of 100 with cancel shown and close hidden, so the user
                    // can cancel but not dismiss the download.
                    infoBar.ProgressMin = 0;
                    infoBar.ProgressMax = 100;
                    infoBar.ProgressValue = 0;
                    infoBar.IsVisibleCloseButton = false;
                    infoBar.IsVisibleCancelButton = true;


                    // The task catches OperationCanceledException and clears the tag list. In
                    // every case, finally disposes and nulls the cancellation source.
                    Task.Run(async () =>
                    {
                        try
                        {
                            await DownloadCloudFilesForTransfer(cloudFiles, infoBar, ct);

                            // After the download, every downloaded tag is pointed at its expected
                            // cache file. Whether that file really arrived is checked next.
                            foreach (var tagModel in cloudFiles)
                            {
                                tagModel.sFullPath = Path.Combine(appDataCloud, tagModel.sFilename);
                                tagModel.folder = appDataCloud;
                            }

                            // A cancel that ends the download without throwing still clears the
                            // list and returns before anything is queued.
                            if (ct.IsCancellationRequested)
                            {
                                selectedTagModels.Clear();
                                return;
                            }

                            // Remove failed models (those with 0 file size or not in cloudPacks)
                            var removedCount = selectedTagModels.RemoveAll(m =>
                            {
                                // Downloaded tags and tags without a usable local path are
                                // checked here. A missing or 0-byte cache file marks the tag
                                // failed and drops it from the transfer.
                                if (cloudFiles.Contains(m) ||
                                    (m.sFullPath.StartsWith("http") || Encryption.IsEncrypt(m.sFullPath) || !File.Exists(m.sFullPath)))
                                {
                                    // The cache path is built from sFilename. A missing file gives
                                    // size 0, so both cases mark the tag failed.
                                    var localPath = Path.Combine(appDataCloud, m.sFilename);

                                    var fileExists = File.Exists(localPath);
                                    var fileInfo = new FileInfo(localPath);
                                    var fileSize = fileExists ? fileInfo.Length : 0;

                                    if (!fileExists || fileSize ==0)
                                    {
                                        // The failure is set on the model here. The matching
                                        // tag-list row is found by tagId and updated through the
                                        // UI thread, because this runs on a background task.
                                        m.isCloudDownloadFailed = true;

                                        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                                        {
                                            var tagChild = TaglistViewModel.Instance.TagChildren
                                                .FirstOrDefault(c => c.TagModel.tagId == m.tagId);
                                            if (tagChild != null)
                                            {
                                                tagChild.IsCloudDownloadFailed = true;
                                            }
                                        });

                                        return true;
                                    }
                                }

                                return false;
                            });

                            // If every tag was dropped, a toast is shown, the bar is closed and
                            // nothing is queued. If only some failed, the rest continue.
                            if (removedCount > 0 &&
                                selectedTagModels.Count == 0)
                            {
                                Utils.ShowToastNotification(
                                    LogEventType.Info,
                                    "",
                                    "Cloud Files Downloading ...",
                                    10,
                                    true,
                                    () =>
                                    {
                                        foreach (var item in selectedTagModels)
                                        {
                                            var tag = TaglistViewModel.Instance.FindTag(item);
                                            if (tag != null)
                                            {
                                                TaglistViewModel.Instance.RemoveFromTag(tag);
                                            }
                                        }
                                    });

                                infoBar.Close();
                                await Dispatcher.UIThread.InvokeAsync(() =>
                                {
                                    infoBar.Close();
                                });
                                return;
                            }

                            // Once transfer starts the cancel button is hidden, and the text
                            // counts against the number of downloaded files.
                            infoBar.IsVisibleCancelButton = false;
                            infoBar.IsVisibleCloseButton = false;
                            infoBar.ProgressText = "Transfering 1 of " + cloudFiles.Count;

                            // The surviving tags are queued with the cloud info bar and a fresh
                            // queue. bFromTagList is passed as false whatever the caller gave.
                            QueueTagFilesForTransfer(selectedTagModels, new TransferInfo() { infoBar = infoBar, filesToTransfer = new Queue<TagModel>(), bFromTagList = false });
                        }
                        catch (OperationCanceledException)
                        {
                            // On cancellation the shared list is emptied so no later step works
                            // with a partial set.
                            selectedTagModels.Clear();
                        }
                        finally
                        {
                            // Disposing and nulling in finally lets the next CopyFile create a
                            // fresh source and stops the cancel commands from reaching a used one.
                            _cloudTransferCancellationSource?.Dispose();
                            _cloudTransferCancellationSource = null;
                        }
                    });
                    return;
                }

                // All cloud files were found in cloudPacks - use those paths
                foreach (var item in cloudFiles)
                {
                    item.sFullPath = Path.Combine(appDataCloud, item.sFilename);
                    item.folder = appDataCloud;
                }
            }

            // Missing local files end the copy here; checkDoAllSelectedExist has already set the
            // marks and the per-tag ExistsFile flags.
            if (!checkDoAllSelectedExist(selectedTagModels))
            {
                return;
            }

            // Force-reference mode copies each existing file straight into the transfer folder
            // with File.Copy instead of queuing it, then returns.
            if (isForceRef)
            {
                try
                {
                    bool isFromHttp = false;
                    foreach (var item in selectedTagModels)
                    {
                        if (item.ExistsFile)
                        {
                            // The target starts as the transfer folder plus the tag's filename.
                            // CreateUniqueFilename then adjusts it using the soloed channel and
                            // the mute state.
                            var outFile = Path.Combine(path1, item.sFilename);

                            bool isFastCopy = false;
                            var outputPath = outFile;
                            var soloedChannel = iSoloed;
                            if (item.extractedChanNum > 0)
                            {
                                // If a channel is extracted, pass its channel number
                                soloedChannel = item.extractedChanNum;
                            }
                            // The output name depends on the soloed channel, taken from the tag's
                            // extracted channel when it has one, and on whether any channel is
                            // muted. isFastCopy is set but not read here.
                            outputPath = NewNameUtil.CreateUniqueFilename(outputPath, soloedChannel, bIsAnyChannelMuted(), out isFastCopy);

                            item.outputFilename = outputPath;
                            var filePath = "";
                            // An http tag can be copied only from the local cloud cache. If it is
                            // not there it is skipped unchecked, and the final mark reports a
                            // failed download.
                            if (item.sFullPath.StartsWith("http"))
                            {
                                filePath = Path.Combine(appDataCloud, item.sFilename);
                                var localCloud = elvezo.Helper.Utils.DetermineLocalCloud(filePath);
                                if (localCloud)
                                {
                                    File.Copy(filePath, outputPath);
                                    NET.Instance.AddXferHistory(item);
                                }
                                else
                                {
                                    isFromHttp = true;
                                    continue;
                                }
                            }
                            else
                            {
                                File.Copy(item.sFullPath, outputPath);
                                NET.Instance.AddXferHistory(item);
                            }

                            // A copied tag is marked checked, and the tag-list rows with the same
                            // tagId are updated to match.
                            item.isChecked = true;
                            foreach (TagViewModel tag in TaglistViewModel.Instance.TagChildren)
                            {
                                if (item.tagId == tag.TagModel.tagId)
                                {
                                    tag.IsChecked = item.isChecked;
                                }
                            }
                        }
                    }
                    // One skipped http file is enough to report a failed download instead of
                    // completion.
                    if (!isFromHttp)
                    {
                        Utils.SetMark("Copy Completed", true);
                    }
                    else
                    {
                        Utils.SetMark("CP Download Failed", true);
                    }

                }
                catch (Exception ex)
                {
                    // The "already exists" failure gets a mark. Any other exception ends the
                    // copy with a warning.
                    if (ex.ToString().Contains("already exist"))
                    {
                        Utils.SetMark("Copied Already", true);
                    }
                    else
                    {
                        Utils.ShowMessage(LogEventType.Warning, "Copy Failed:", ex.Message);
                    }
                }

                return;
            }

            // The FLAC channel limit is enforced only here, after the cloud and force-reference
            // paths have already returned.
            if (isTooManyChannels)
            {
                selectedTagModels.Clear();
                Utils.ShowInfoMessage(LogEventType.Warning, "FLAC doesn't allow for > 8 Channel Files:", "Please select the 'BWAV' transfer format and try again.", 0, false, true);
                return;
            }

            // Drag and spot queues left over from an earlier run are emptied before the new
            // transfer fills them.
            this.ClearAllQueues();

            string title = "Copy to Transfer Path:";

            // While dragging, the progress title reads as drag preparation instead of a copy.
            if (this.IsDragging)
                title = "Preparing to Drag:";

            // count is reset and captured by the cancel command below, which shows it in its
            // cancelling message.
            count = 0;
            var transferInfo = new TransferInfo();
            // Cancel stops any cloud download and cancels the writer, whose IsCancelled the copy
            // loop checks.
            ReactiveCommand<Unit, Unit> disable = ReactiveUI.ReactiveCommand.Create(() =>
            {
                _cloudTransferCancellationSource?.Cancel();
                // The writer is cancelled through transferInfo, which the command captures before
                // writer and infoBar are filled in, so cancelling relies on the transfer having
                // set them up.
                transferInfo.writer.CancelWrite();
                transferInfo.infoBar.ProgressText = $"Canceling Transferring...";
                Utils.SetMark("Copy Cancelled By User", true);
                Utils.ShowMessageNow($"Cancelling File Transfer... {count}");
            });

            // For a single file, the length in bytes decides which progress bar form is shown;
            // several files always use the form with true as the fourth argument.
            if (selectedTagModels.Count == 1)
            {

                // len is a field: -1 means not yet known. Any other value already stored is reused
                // unchanged.
                if (this.len == -1)
                {
                    this.len = GetFileLengthInBytes(selectedTagModels[0]);
                }

                // If the file length still cannot be read, the copy is cancelled with a mark and
                // no progress bar.
                if (this.len == -1)
                {
                    Utils.SetMark("Copy Cancelled: Can't read the file:1", true);
                    return;
                }
                // A visible yellow range, or else a zoom, replaces the file length with the byte
                // span of that selection, clamped at 0. For example, a range from 1000 to 5000
                // gives 4000.
                if (WaveformViewModel.Instance.mrkInYellowVisible)
                {
                    this.len = Math.Max(WaveformViewModel.Instance._rangeEnd - WaveformViewModel.Instance._rangeStart, 0);
                }
                else if (WaveformViewModel.Instance.zoomed)
                {
                    this.len = Math.Max(WaveformViewModel.Instance._zoomEndBytes - WaveformViewModel.Instance._zoomStartBytes, 0);
                }
                // Lengths at or below this threshold get the bar with false as the fourth
                // argument; longer ones get true.
                if (this.len <= 8640000 + 4096)
                {
                    transferInfo.infoBar = Utils.ShowProgressInfoBar(ProgressType.Percentage, title, "Transferring file...", false, false, disable);
                }
                else
                {
                    transferInfo.infoBar = Utils.ShowProgressInfoBar(ProgressType.Percentage, title, "Transferring file...", true, false, disable);
                }
            }
            else
            {
                transferInfo.infoBar = Utils.ShowProgressInfoBar(ProgressType.Percentage, title, "Transferring Multiple files...", true, false, disable);
            }
            // The transfer starts with an empty queue and the caller's bFromTagList. The queue is
            // filled by QueueTagFilesForTransfer on the task pool, so this method returns before
            // any file is written.
            transferInfo.filesToTransfer = new Queue<TagModel>();
            transferInfo.bFromTagList = bFromTagList;
            RxApp.TaskpoolScheduler.Schedule(() => QueueTagFilesForTransfer(selectedTagModels, transferInfo));
        }

        /// <summary>
        /// Checks if all selected tag models' files exist.
        /// </summary>
        /// <param name="tagModels">The list of tag models to check.</param>
        /// <returns>True if all files exist, false otherwise.</returns>
        public bool checkDoAllSelectedExist(List<TagModel> tagModels)
        {
            // A last special key of Left Alt skips the check entirely and reports every file as
            // present.
            if (Utils.LastSpecialKeyDown.Equals(Key.LeftAlt))
            {
                return true;
            }
            // Each tag's ExistsFile is reset to true and then cleared only when its file is found
            // missing. Later steps read this flag.
            foreach (TagModel tag in tagModels)
            {
                tag.ExistsFile = true;

                // Cloud-pack tags found neither on disk nor in the cache are accepted without a
                // check, because they are downloaded at transfer time.
                if (tag.is_cloudpack != 0)
                {
                    var localCloudPath = Path.Combine(appDataCloud, tag.sFilename);
                    // Check both the file system and the returned localCloudPack result
                    if (!File.Exists(localCloudPath) && !elvezo.Helper.Utils.DetermineLocalCloud(localCloudPath))
                    {
                        // Remote cloud pack - file will be downloaded at transfer time
                        if (string.IsNullOrEmpty(tag.sFullPath) || Encryption.IsEncrypt(tag.sFullPath) || tag.sFullPath.ToLower().StartsWith("http") || !File.Exists(tag.sFullPath))
                        {
                            if (tag.is_cloudpack != 2)
                            {
                                // The file may not be available yet, but it will be downloaded during transfer
                                continue;
                            }
                        }
                    }
                }
                else
                {
                    elvezo.Helper.Utils.DeepLogWrite($"checkDoAllSelectedExist: is_split={tag.is_split}, splitPaths.Count={tag.splitPaths?.Count() ?? 0}, sFullPath={tag.sFullPath}");
                    // Split sounds are flagged with -2.
                    if (tag.is_split == -2 && tag.splitPaths != null && tag.splitPaths.Count() > 0)
                    {
                        // For split files, only check the first split path (the base file)
                        if (!File.Exists(tag.splitPaths[0]))
                        {
                            // Holding Ctrl or Cmd suppresses the mark and leaves ExistsFile true,
                            // so the missing file is let through.
                            if (!Utils.IsCtrlOrCMDKeyDown())
                            {
                                if (tagModels.Count > 1)
                                {
                                    Utils.SetMark($"Some Files are http OR Missing:0", true);
                                }
                                else
                                {
                                    Utils.SetMark($"File Missing OR at http [path]:0", true);
                                }
                                elvezo.Helper.Utils.DeepLogWrite($"Split[0] File Missing: {tag.splitPaths[0]}");
                                // A missing first split file only marks the tag; unlike a missing
                                // single file it never ends the check with false.
                                tag.ExistsFile = false;
                            }
                        }
                    }
                    else
                    {
                        // For single files, check that sFullPath actually points to the file
                        if (!File.Exists(tag.sFullPath))
                        {
                            // As above, Ctrl or Cmd lets the missing file through without a mark.
                            if (!Utils.IsCtrlOrCMDKeyDown())
                            {
                                if (tagModels.Count > 1)
                                {
                                    Utils.SetMark($"Some Files are http OR Missing:1", true);
                                }
                                else
                                {
                                    Utils.SetMark($"File Missing OR at http [path]:1", true);
                                }
                                elvezo.Helper.Utils.DeepLogWrite($"File Missing (else branch): {tag.sFullPath}");
                                tag.ExistsFile = false;
                                // On the QAP tab a missing file is flagged but checking continues;
                                // on other tabs the first missing file returns false.
                                if (TabState != TabStateEnum.OnQAP)
                                {
                                    return false;
                                }
                            }
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Clears the drag list and every parallel spot list (files, references, descriptions,
        /// comments, sync points, channels, sample rates) so they start empty for the new transfer.
        /// </summary>
        private void ClearAllQueues()
        {
            this.filesDrag.Clear();
            this.filesToReferenceForSpot.Clear();
            this.filesToSpot.Clear();
            this.descriptionsToSpot.Clear();
            this.commentsToSpot.Clear();
            this.syncPointToSpot.Clear();
            this.channelsToSpot.Clear();
            this.sampleRateToSpot.Clear();
        }

        /// <summary>
        /// Determines the number of audio bytes from the start of a file to be processed for spotting based on the configured spot beginning handle size.
        /// This method calculates the byte count double by mapping the user-selected handle option to a specific duration in seconds 
        /// (e.g., 0 seconds for "None", or up to 180 seconds for "3 minutes"), multiplying it by the source file's sample rate and 
        /// channel count to determine the total bytes required.
        /// </summary>
        /// <param name="tagModel"></param>
        /// <returns> - The calculated handle duration in bytes, or 0.0 if the spotting handle option is disabled.</returns>
        public double GetHandleBytes(TagModel tagModel)
        {
            // The spot-handle option selects a length in seconds; an index not matched by any case
            // leaves it at 0.
            var lengthInSecond = 0;
            switch (elvezoOptions.Instance.TargetAppsOption.IdxSpotWithHandles)
            {
                case (int)SpotHandleType.None:
                    lengthInSecond = 0;
                    break;
                case (int)SpotHandleType.Msec500:
                    lengthInSecond = 1;
                    break;
                case (int)SpotHandleType.Sec3:
                    lengthInSecond = 3;
                    break;
                case (int)SpotHandleType.Sec5:
                    lengthInSecond = 5;
                    break;
                case (int)SpotHandleType.Sec7:
                    lengthInSecond = 7;
                    break;
                case (int)SpotHandleType.Sec10:
                    lengthInSecond = 10;
                    break;
                case (int)SpotHandleType.Sec20:
                    lengthInSecond = 20;
                    break;
                case (int)SpotHandleType.Sec30:
                    lengthInSecond = 30;
                    break;
                case (int)SpotHandleType.Sec40:
                    lengthInSecond = 40;
                    break;
                case (int)SpotHandleType.Sec60:
                    lengthInSecond = 60;
                    break;
                case (int)SpotHandleType.Sec90:
                    lengthInSecond = 90;
                    break;
                case (int)SpotHandleType.Sec120:
                    lengthInSecond = 120;
                    break;
                case (int)SpotHandleType.Sec180:
                    lengthInSecond = 180;
                    break;
            }

            // The result is the transfer sample rate times the channel count times the seconds,
            // truncated to a whole number. For example, if GetTransferSampleRate returns 48000 for
            // a stereo tag with the 3-second option, the handle is 48000 × 2 × 3 = 288000.
            var sampleRate = tagModel.sample_rate;
            var channels = tagModel.channels;
            var isSplit = tagModel.isSplitFiles;  // ! This action does not depend on the file splitting
            return (long)(GetTransferSampleRate(sampleRate) * channels * lengthInSecond);
        }

        /// <summary>
        /// Determines if any channels in the specified tag are muted.
        /// </summary>
        /// <param name="tag">The tag model to check.</param>
        /// <returns>True if any channel in the tag is muted, false otherwise.</returns>
        public bool DetectMuteState(TagModel tag)
        {
            // Only the mute flags up to the tag's channel count are read, and no more than 16. For
            // example, with 2 channels a muted channel 3 is ignored and the result is false.
            var isMute = false;
            var cnt = tag.channels;
            if (cnt >= 1)
            {
                isMute = isMute || tag.isMuteChans01;
            }
            if (cnt >= 2)
            {
                isMute = isMute || tag.isMuteChans02;
            }
            if (cnt >= 3)
            {
                isMute = isMute || tag.isMuteChans03;
            }
            if (cnt >= 4)
            {
                isMute = isMute || tag.isMuteChans04;
            }
            if (cnt >= 5)
            {
                isMute = isMute || tag.isMuteChans05;
            }
            if (cnt >= 6)
            {
                isMute = isMute || tag.isMuteChans06;
            }
            if (cnt >= 7)
            {
                isMute = isMute || tag.isMuteChans07;
            }
            if (cnt >= 8)
            {
                isMute = isMute || tag.isMuteChans08;
            }
            if (cnt >= 9)
            {
                isMute = isMute || tag.isMuteChans09;
            }
            if (cnt >= 10)
            {
                isMute = isMute || tag.isMuteChans10;
            }
            if (cnt >= 11)
            {
                isMute = isMute || tag.isMuteChans11;
            }
            if (cnt >= 12)
            {
                isMute = isMute || tag.isMuteChans12;
            }
            if (cnt >= 13)
            {
                isMute = isMute || tag.isMuteChans13;
            }
            if (cnt >= 14)
            {
                isMute = isMute || tag.isMuteChans14;
            }
            if (cnt >= 15)
            {
                isMute = isMute || tag.isMuteChans15;
            }
            if (cnt >= 16)
            {
                isMute = isMute || tag.isMuteChans16;
            }

            // A channel count of 0 or less reads no flags and returns false.
            return isMute;
        }
    }
}
