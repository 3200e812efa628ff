/*
 * Checks that the selected tags' audio sources can be reached, then copies tags one at a time to
 * the transfer folder, which is the core of a file transfer or spot. checkDoAllSelectedExist sets
 * each tag's ExistsFile flag before a transfer starts. ProcessFileCopyQueue takes one tag per call
 * from pTransferInfo.filesToTransfer, resolves its source path, works out region bounds (padded
 * with handles from GetHandleBytes), picks a unique output name, sets the stream volume and starts
 * the writer. For each file it adds one entry to each spot queue, and ClearAllQueues empties those
 * queues together. When the transfer queue is empty it tears the transfer down and posts a status
 * mark; only the write for the last queued tag receives _completedAction.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reactive;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using elvezo.Helper;
using elvezo.Models;
using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.Services;
using elvezo.Theme.Main;
using elvezo.ViewModels.Options;
using elvezo.ViewModels.Tools;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace elvezo.ViewModels;
public partial class MainWindowViewModel : ReactiveObject
{
    #region Transfer

    /// <summary>
    /// Walks the tags and sets ExistsFile on each. It returns false at the first missing local file
    /// or offline URL, except in the Lib tab, where it marks that tag and carries on so every tag
    /// gets a flag. An empty list returns true.
    /// </summary>
    public bool checkDoAllSelectedExist(List<TagModel> tagModels)
    {
        // Holding Left Alt skips every check and returns true without touching any ExistsFile
        // flag.
        if(Utils.LastSpecialKeyDown.Equals(Key.LeftAlt))
        {
            return true;
        }

        foreach (TagModel tagModel in tagModels)
        {
            // Tags with is_cloudpack 2 are not checked at all and fall through to ExistsFile =
            // true.
            if(tagModel.is_cloudpack != 2)
            {
                // Encrypted entries are probed only when the decrypted folder is an http URL.
                // Encrypted entries with any other folder are not checked and end up marked as
                // existing.
                if (Encryption.IsEncrypt(tagModel.folder) || Encryption.IsEncrypt(tagModel.sFullPath))
                {
                    string getFolder = "";
                    // is_cloudpack 3 uses the fixed key, and every other value uses the user ID,
                    // the same choice ProcessFileCopyQueue makes when it resolves the path.
                    if (tagModel.is_cloudpack == 3)
                    {
                        getFolder = Encryption.Decrypt(tagModel.folder, "bh-000");
                    }
                    else
                    {
                        getFolder = Encryption.Decrypt(tagModel.folder, strUserID);
                    }

                    if(getFolder.StartsWith("http"))
                    {
                        // .Result blocks the calling thread until the URL probe completes.
                        bool bContinue = checkDoURLExists(getFolder + "/" + tagModel.sFilename).Result;
                        if(!bContinue)
                        {
                            Utils.SetMark("Cloud File Offline", isWarn: true);
                            tagModel.ExistsFile = false;
                            if (TabState != TabStateEnum.Lib)
                            {
                                return false;
                            }
                            continue;
                        }
                    }
                }
                else if (tagModel.is_split == -2 && tagModel.splitPaths.Count() > 0)
                {
                    // Only the first split part is tested. Holding Ctrl or Cmd skips the
                    // missing-file check here and in the whole-file branch below.
                    if (!File.Exists(tagModel.splitPaths[0]) && !Utils.IsCtrlOrCMDKeyDown())
                    {
                        // The status text depends on whether several tags were checked, and its
                        // trailing ":0" or ":1" tells this split branch apart from the whole-file
                        // branch.
                        if (tagModels.Count > 1)
                        {
                            Utils.SetMark("Some Files are http OR Missing:0", isWarn: true);
                        }
                        else
                        {
                            Utils.SetMark("File Missing OR at http [path]:0", isWarn: true);
                        }

                        Helper.Utils.DeepLogWrite("Split[0] File Missing: " + tagModel.splitPaths[0]);
                        tagModel.ExistsFile = false;
                        // Unlike the other two failure branches, a missing split part never makes
                        // the method return false, in any tab.
                        continue;
                    }

                }
                else if (!File.Exists(tagModel.sFullPath) && !Utils.IsCtrlOrCMDKeyDown())
                {
                    // Same message choice as the split branch, but this branch stops the whole
                    // check outside the Lib tab.
                    if (tagModels.Count > 1)
                    {
                        Utils.SetMark("Some Files are http OR Missing:1", isWarn: true);
                    }
                    else
                    {
                        Utils.SetMark("File Missing OR at http [path]:1", isWarn: true);
                    }

                    Helper.Utils.DeepLogWrite("File Missing: " + tagModel.sFullPath);
                    tagModel.ExistsFile = false;
                    if (TabState != TabStateEnum.Lib)
                    {
                        return false;
                    }
                    continue;
                }
            }
            // Reached by every tag that hits neither a continue nor a return, including tags whose
            // checks were bypassed.
            tagModel.ExistsFile = true;
        }

        return true;
    }

    /// <summary>
    /// Empties filesDrag and all seven spot queues at once. ProcessFileCopyQueue adds one entry per
    /// file to each spot queue, so clearing them together keeps them aligned.
    /// </summary>
    private void ClearAllQueues()
    {
        filesDrag.Clear();
        filesToReferenceForSpot.Clear();
        filesToSpot.Clear();
        descriptionsToSpot.Clear();
        commentsToSpot.Clear();
        syncPointToSpot.Clear();
        channelsToSpot.Clear();
        sampleRateToSpot.Clear();
    }

    /// <summary>
    /// Maps the handle-length option index to seconds; an index outside 0–12 leaves 0. It returns
    /// transfer sample rate × channels × seconds. For example, index 3 gives 5 s, and at a transfer
    /// rate of 48000 in stereo that is 48000 × 2 × 5 = 480000.
    /// </summary>
    public double GetHandleBytes(TagModel tagModel)
    {
        int nHandleSeconds = 0;

        switch (elvezoOptions.Instance.TargetAppsOption.IdxSpotWithHandles)
        {
            case 0:
                nHandleSeconds = 0;
                break;
            case 1:
                nHandleSeconds = 1;
                break;
            case 2:
                nHandleSeconds = 3;
                break;
            case 3:
                nHandleSeconds = 5;
                break;
            case 4:
                nHandleSeconds = 7;
                break;
            case 5:
                nHandleSeconds = 10;
                break;
            case 6:
                nHandleSeconds = 20;
                break;
            case 7:
                nHandleSeconds = 30;
                break;
            case 8:
                nHandleSeconds = 40;
                break;
            case 9:
                nHandleSeconds = 60;
                break;
            case 10:
                nHandleSeconds = 90;
                break;
            case 11:
                nHandleSeconds = 120;
                break;
            case 12:
                nHandleSeconds = 180;
                break;
        }


        long nHandleBytes;

        nHandleBytes = GetTransferSampleRate(tagModel.sample_rate)
                            * tagModel.channels
                            * nHandleSeconds;
        return nHandleBytes;
    }

    /// <summary>
    /// ORs the per-channel mute flags, looking only at channels the tag actually has, up to 16. A
    /// stereo tag with only isMuteChans03 set returns false, and zero or negative channels return
    /// false.
    /// </summary>
    public bool DetectMuteState(TagModel tag)
    {
        bool isMuted = false;
        int channels = tag.channels;

        if (channels >= 1)
        {
            isMuted |= tag.isMuteChans01;
        }
        if (channels >= 2)
        {
            isMuted |= tag.isMuteChans02;
        }
        if (channels >= 3)
        {
            isMuted |= tag.isMuteChans03;
        }
        if (channels >= 4)
        {
            isMuted |= tag.isMuteChans04;
        }
        if (channels >= 5)
        {
            isMuted |= tag.isMuteChans05;
        }
        if (channels >= 6)
        {
            isMuted |= tag.isMuteChans06;
        }
        if (channels >= 7)
        {
            isMuted |= tag.isMuteChans07;
        }
        if (channels >= 8)
        {
            isMuted |= tag.isMuteChans08;
        }
        if (channels >= 9)
        {
            isMuted |= tag.isMuteChans09;
        }
        if (channels >= 10)
        {
            isMuted |= tag.isMuteChans10;
        }
        if (channels >= 11)
        {
            isMuted |= tag.isMuteChans11;
        }
        if (channels >= 12)
        {
            isMuted |= tag.isMuteChans12;
        }
        if (channels >= 13)
        {
            isMuted |= tag.isMuteChans13;
        }
        if (channels >= 14)
        {
            isMuted |= tag.isMuteChans14;
        }
        if (channels >= 15)
        {
            isMuted |= tag.isMuteChans15;
        }
        if (channels >= 16)
        {
            isMuted |= tag.isMuteChans16;
        }
        return isMuted;
    }

    /// <summary>
    /// ファイルコピー待ちキューを処理
    /// </summary>
    public void ProcessFileCopyQueue(TransferInfo pTransferInfo)
    {
        // Handles are turned off whenever stretch processing is on with a nonzero slider.
        bool isSpotWithHandles = elvezoOptions.Instance.TargetAppsOption.IsSpotWithHandles;

        if (ProcessViewModel.Instance.sliderStretch != 0 && ProcessViewModel.Instance.IsProcessStretch)
        {
            isSpotWithHandles = false;
        }

        bool isVVMV = false;

        // bFirstProcess is set on the first call and is never reset here.
        if (!bFirstProcess)
        {
            bFirstProcess = true;
        }

        // An empty queue ends the transfer, which is reached both after the last file and when
        // every remaining file failed to open a stream.
        if (pTransferInfo.filesToTransfer.Count == 0)
        {
            DestroyTransferring();
            IsTransfering = false;
            LibExportName = "";

            // Completion marks appear only if more than one item is selected, or the info bar
            // exists and is hidden while nothing is being dragged. The cancel mark below is shown
            // regardless of this condition.
            if (!isSingleSelected() || (!IsDragging && pTransferInfo.infoBar != null && !pTransferInfo.infoBar.IsVisible))
            {
                if (IsSpotting && !pTransferInfo.writer.IsCancelled)
                {
                    Utils.SetMark("Spotting Completed");
                    IsSpotting = false;
                }
                else if (!pTransferInfo.writer.IsCancelled)
                {
                    Utils.SetMark("Copy Completed");
                }

            }



            if (pTransferInfo.writer.IsCancelled)
            {
                Utils.SetMark("Copy Processing is Cancelled");
            }
            pTransferInfo.infoBar.Hide();
            return;
        }

        // currentProcessedTagModel exposes the tag being written to the rest of the view model.
        currentProcessedTagModel = pTransferInfo.filesToTransfer.Dequeue();
        TagModel tag = currentProcessedTagModel;
        var zoomStartSample = tag.zoomStartBytes;
        var zoomEndSample = tag.zoomEndBytes;
        var inputFile = tag.sFullPath;
        var getFolder = tag.folder;

        // is_cloudpack 3 decrypts the folder and full path with the fixed key, 2 uses the stored
        // values as they are, and anything else decrypts the folder and file name with the user
        // ID. Only the file-name part of inputFile is used when building sPath.
        if (tag.is_cloudpack == 3)
        {
            getFolder = Encryption.Decrypt(tag.folder, "bh-000");
            inputFile = Encryption.Decrypt(tag.sFullPath, "bh-000");
        }
        else if(tag.is_cloudpack == 2)
        {
            getFolder = tag.folder;
            inputFile = tag.sFilename;
        }
        else
        {
            getFolder = Encryption.Decrypt(tag.folder, strUserID);
            inputFile = Encryption.Decrypt(tag.sFilename, strUserID);
        }

        string sPath = Path.Combine(getFolder, Path.GetFileName(inputFile));

        // Path.Combine may join with a backslash, so URLs are turned back to forward slashes.
        if (sPath.StartsWith("http"))
        {
            sPath = sPath.Replace("\\", "/");
        }

        var sExistingDescription = tag.description;
        // An empty description falls back to the file name without extension, so "door_slam.wav"
        // becomes "door_slam".
        if (sExistingDescription == null || sExistingDescription == "")
        {
            sExistingDescription = Path.GetFileNameWithoutExtension(sPath);
        }

        // On failure this moves on to the next file without starting a writer.
        bool isStreamCreated = pTransferInfo.CreateStream(tag);
        if (!isStreamCreated)
        {
            // Recurses to the next file, so a run of failures adds one stack frame per file until
            // the empty-queue branch ends the transfer.
            ProcessFileCopyQueue(pTransferInfo);
            return;
        }

        var mainoutfilename = "";
        bool bIsRegion = false;

        // The running target app's process name decides below whether handles are added.
        var monitor = GetTargetApp(CheckTargetAppRunning(false));
        var process_name = monitor.sTargetAppProc;
        var tmppath = elvezoOptions.Instance.InfoStripOption.TransferPath;
        bool bFromTagList = pTransferInfo.bFromTagList;

        // In the Lib tab only the tag's own region counts. In other tabs the current region
        // selection counts, or the tag's region when the transfer came from the tag list.
        if (TabState == TabStateEnum.Lib && tag.IsRegion())
        {
            bIsRegion = true;
        }
        else if (TabState != TabStateEnum.Lib)
        {
            if (isRegion() || (bFromTagList && tag.IsRegion()))
            {
                bIsRegion = true;
            }
        }

        // A handle index of 0 while spotting, or a region tail pass, forces a whole-file transfer.
        if (isSpotWithHandles && elvezoOptions.Instance.TargetAppsOption.IdxSpotWithHandles == 0 && IsSpotting)
            bIsRegion = false;

        if(bIsRegionTailProcess) 
            bIsRegion = false;

        int soloChannel = tag.solo;

        // An extracted channel number takes precedence over the solo channel for naming and
        // writing.
        if (tag.extractedChanNum > 0)
        {
            soloChannel = tag.extractedChanNum;
        }

        if (bIsRegion)
        {
            // The copy carries the padded bounds and seconds into the file name. The writer gets
            // the original tag, but with the padded zoomStartSample and zoomEndSample.
            TagModel hitosi = new TagModel(tag);
            if (isSpotWithHandles && elvezoOptions.Instance.TargetAppsOption.IdxSpotWithHandles != 0 &&
                   IsSpotting && !IsDragging)
            {
                // Handles apply only when the target process name contains one of these hosts,
                // compared in lower case.
                if (process_name.ToLower().Contains("cubase") ||
                    process_name.ToLower().Contains("nuendo") ||
                    process_name.ToLower().Contains("protools") ||
                    process_name.ToLower().Contains("reaper") ||
                    process_name.ToLower().Contains("resolve"))
                {
                    double fileHandlingBytes = GetHandleBytes(tag);


                    // Rescales from the transfer rate to the source rate. For example, a 48000
                    // source transferred at 96000 in stereo with 5 s handles gives 96000 × 2 × 5 =
                    // 960000, then × 48000/96000 = 480000. Doubled, that moves the start 960000
                    // earlier and the end 960000 later.
                    fileHandlingBytes *= (double)(tag.sample_rate) / (double)(GetTransferSampleRate(tag.sample_rate));
                    fileHandlingBytes = System.Math.Floor(fileHandlingBytes); 

                    zoomStartSample = tag.zoomStartBytes - (long)(fileHandlingBytes * 2);
                    zoomEndSample = tag.zoomEndBytes + (long)(fileHandlingBytes * 2);

                    // Only the start is clamped to zero; the byte end is left unclamped, while the
                    // seconds below are clamped to the tag length.
                    if (zoomStartSample < 0)
                    {
                        zoomStartSample = 0;
                    }

                    hitosi.zoomStartBytes = zoomStartSample;
                    hitosi.zoomEndBytes = zoomEndSample;

                    double fileHandlingSeconds = GetHandleSeconds();
                    // The seconds stay within 0 and the tag length and are rounded to two decimals
                    // for the name.
                    hitosi.startSec = System.Math.Round(System.Math.Max(tag.startSec - fileHandlingSeconds, 0), 2);
                    hitosi.endSec = System.Math.Round(System.Math.Min(tag.endSec + fileHandlingSeconds, tag.length), 2);
                }
            }

            // The transfer path length is passed so the generated name can allow for it. The flag
            // is true in the Lib tab or when the transfer came from the tag list.
            mainoutfilename = NewNameUtil.CreateName(hitosi, tmppath.Length, (TabState == TabStateEnum.Lib) | bFromTagList);
            if (!Helper.Utils.IsMacOS())
            {
                mainoutfilename = tmppath + '\\' + mainoutfilename;
            }
            else
            {
                mainoutfilename = tmppath + '/' + mainoutfilename;
            }
        }
        else
        {

            // Non-region transfers write the resolved file name and description onto the shared
            // tag itself before naming.
            tag.sFilename = System.IO.Path.GetFileName(inputFile);
            tag.description = sExistingDescription;

            mainoutfilename = NewNameUtil.CreateName(tag, tmppath.Length, (TabState == TabStateEnum.Lib) | bFromTagList);
            if (!Helper.Utils.IsMacOS())
            {
                mainoutfilename = tmppath + '\\' + mainoutfilename;
            }
            else
            {
                mainoutfilename = tmppath + '/' + mainoutfilename;
            }
        }

        if (pTransferInfo.bSplitStereo)
        {
            // The folder part keeps its trailing separator, so concatenating it with the name
            // later rebuilds the full path.
            string outFolder = mainoutfilename.Substring(0, mainoutfilename.Length - Path.GetFileName(mainoutfilename).Length);
            mainoutfilename = Path.GetFileName(mainoutfilename);
            // A two-way split renames channel suffixes to ".ST", so "Rain.L.wav" becomes
            // "Rain.ST.wav". Other splits use ".Multi". The longer tokens come first so that
            // "Hum.LFE" becomes "Hum.Multi" rather than "Hum.MultiFE", and "_10" is replaced
            // before "_1".
            if (soundPlayer.SplitCount == 2)
            {
                mainoutfilename = mainoutfilename.Replace(".L", ".ST");
                mainoutfilename = mainoutfilename.Replace(".R", ".ST");
                mainoutfilename = mainoutfilename.Replace(".l", ".ST");
                mainoutfilename = mainoutfilename.Replace(".r", ".ST");
            }
            else
            {
                mainoutfilename = mainoutfilename.Replace(".LFE", ".Multi");
                mainoutfilename = mainoutfilename.Replace(".Ls", ".Multi");
                mainoutfilename = mainoutfilename.Replace(".Rs", ".Multi");
                mainoutfilename = mainoutfilename.Replace(".L", ".Multi");
                mainoutfilename = mainoutfilename.Replace(".R", ".Multi");
                mainoutfilename = mainoutfilename.Replace(".l", ".Multi");
                mainoutfilename = mainoutfilename.Replace(".r", ".Multi");
                mainoutfilename = mainoutfilename.Replace(".C", ".Multi");
                mainoutfilename = mainoutfilename.Replace(".LFE", ".Multi");
                mainoutfilename = mainoutfilename.Replace(".Ls", ".Multi");
                mainoutfilename = mainoutfilename.Replace(".Rs", ".Multi");

                mainoutfilename = mainoutfilename.Replace("_10", ".Multi");
                mainoutfilename = mainoutfilename.Replace("_1", ".Multi");
                mainoutfilename = mainoutfilename.Replace("_2", ".Multi");
                mainoutfilename = mainoutfilename.Replace("_3", ".Multi");
                mainoutfilename = mainoutfilename.Replace("_4", ".Multi");
                mainoutfilename = mainoutfilename.Replace("_5", ".Multi");
                mainoutfilename = mainoutfilename.Replace("_6", ".Multi");
                mainoutfilename = mainoutfilename.Replace("_7", ".Multi");
                mainoutfilename = mainoutfilename.Replace("_8", ".Multi");
                mainoutfilename = mainoutfilename.Replace("_9", ".Multi");
                mainoutfilename = mainoutfilename.Replace("_10", ".Multi");

                mainoutfilename = mainoutfilename.Replace("_01", ".Multi");
                mainoutfilename = mainoutfilename.Replace("_02", ".Multi");
                mainoutfilename = mainoutfilename.Replace("_03", ".Multi");
                mainoutfilename = mainoutfilename.Replace("_04", ".Multi");
                mainoutfilename = mainoutfilename.Replace("_05", ".Multi");
                mainoutfilename = mainoutfilename.Replace("_06", ".Multi");
                mainoutfilename = mainoutfilename.Replace("_07", ".Multi");
                mainoutfilename = mainoutfilename.Replace("_08", ".Multi");
                mainoutfilename = mainoutfilename.Replace("_09", ".Multi");
                mainoutfilename = mainoutfilename.Replace("_10", ".Multi");

                mainoutfilename = mainoutfilename.Replace(".A10", ".Multi");
                mainoutfilename = mainoutfilename.Replace(".A1", ".Multi");
                mainoutfilename = mainoutfilename.Replace(".A2", ".Multi");
                mainoutfilename = mainoutfilename.Replace(".A3", ".Multi");
                mainoutfilename = mainoutfilename.Replace(".A4", ".Multi");
                mainoutfilename = mainoutfilename.Replace(".A5", ".Multi");
                mainoutfilename = mainoutfilename.Replace(".A6", ".Multi");
                mainoutfilename = mainoutfilename.Replace(".A7", ".Multi");
                mainoutfilename = mainoutfilename.Replace(".A8", ".Multi");
                mainoutfilename = mainoutfilename.Replace(".A9", ".Multi");
                mainoutfilename = mainoutfilename.Replace(".A10", ".Multi");
            }
            mainoutfilename = outFolder + mainoutfilename;
        }

        // Strips the "_RgnProc" marker from the name before it is made unique.
        mainoutfilename = mainoutfilename.Replace("_RgnProc", "");

        // Uniqueness takes the solo channel and the current mute state into account.
        mainoutfilename = NewNameUtil.CreateUniqueFilename(mainoutfilename, soloChannel, bIsAnyChannelMuted(), out isVVMV);

        tag.outputFilename = mainoutfilename;
        tag.description = sExistingDescription;

        var samplerate = GetTransferSampleRate(tag.sample_rate);
        // Reads the channel count from the first stream handle, which relies on CreateStream
        // having succeeded above.
        var chans = Un4seen.Bass.Bass.BASS_ChannelGetInfo(pTransferInfo.Streams[0]).chans;
        // On macOS, MP3 sources use the tag's channel count instead of the stream's.
        if (Helper.Utils.IsMacOS() && Helper.Utils.isMP3File(inputFile))
        {
            chans = tag.channels;
        }
        var depth = GetTransferBitDepth(tag.bit_depth);

        if(!sPath.StartsWith("http"))
        {
            if (QAPViewModel.Instance.IsMashed && pTransferInfo.bSplitStereo)
            {
                chans = tag.splitCount;
            }
        }
        
        bool bSpecialChanCount = false;
        // Solo, extraction and sum-to-mono force one channel. A downmix then overrides that, and
        // the SD version's cap of 2 is applied last, so it wins.
        if (tag.extractedChanNum != 0 || tag.solo != 0 || tag.isSummed2Mono)
        {
            chans = 1;
            bSpecialChanCount = true;
        }

        int downMix = tag.getDownMix();
        if (downMix != 0)
        {
            chans = downMix;
            bSpecialChanCount = true;
        }

        if (chans > 2 && Instance.Version == VersionControl.SD)
        {
            chans = 2;
        }

        // The description is renamed only for the spot queue; the tag keeps the version assigned
        // above.
        sExistingDescription = NewNameUtil.RenameDescription(sExistingDescription);

        // Each file adds exactly one entry to each spot queue in this order, with the sample rate
        // and sync point following below.
        descriptionsToSpot.Enqueue(sExistingDescription);
        commentsToSpot.Enqueue(tag.comments);
        filesToSpot.Enqueue(mainoutfilename);
        channelsToSpot.Enqueue(chans);
        filesToReferenceForSpot.Enqueue(tag);

        //タイムライン上なら編集サンプルレートベースの値でスポ
        if (TabState == TabStateEnum.Timeline)
        {
            sampleRateToSpot.Enqueue(tag.sample_rate);
            double syncpoint = tag.sync_point * ((double)samplerate / (double)tag.sample_rate);
            syncPointToSpot.Enqueue(syncpoint);
        }
        else
        {
            sampleRateToSpot.Enqueue(GetTransferSampleRate(tag.sample_rate));
            syncPointToSpot.Enqueue(0);
        }

        var originChans = tag.channels;
        // Summing a non-stereo source to mono lowers the volume to 0.52. Every other case sets it
        // explicitly to 1.
        if (tag.isSummed2Mono && originChans != 2)
        {
            Un4seen.Bass.Bass.BASS_ChannelSetAttribute(pTransferInfo.Streams[0], Un4seen.Bass.BASSAttribute.BASS_ATTRIB_VOL, 0.52f);
        }
        else if (tag.isSummed2Mono && originChans == 2)
        {
            Un4seen.Bass.Bass.BASS_ChannelSetAttribute(pTransferInfo.Streams[0], Un4seen.Bass.BASSAttribute.BASS_ATTRIB_VOL, 1);
        }
        else
        {
            Un4seen.Bass.Bass.BASS_ChannelSetAttribute(pTransferInfo.Streams[0], Un4seen.Bass.BASSAttribute.BASS_ATTRIB_VOL, 1);
        }

        // Rendering is needed when any channel, region, reverse, pitch or mute processing applies.
        // The pitch check compares the ratio text against "0".
        bool isRenderNeeded = tag.isSummed2Mono || tag.isDMixMono || tag.isExtracted || tag.isReversed
            || tag.isDMixStereo || tag.solo != 0 || tag.IsRegion() || PitchSliderRatio() != "0" || DetectMuteState(tag);

        WriterData d;
        // Only forward regions pass sample bounds. Reversed regions and whole files pass -1 for
        // both, so the padded bounds above are used only here.
        if (bIsRegion && !tag.isReversedRegion)
        {
            d = new WriterData(
                tag.id,
                sPath,
                mainoutfilename,
                pTransferInfo.Streams.ToArray(), //asset
                pTransferInfo.MixerVST, //MixerVST
                chans,
                samplerate,
                TransferOptionViewModel.Instance.IdxTransferQuality,
                bSpecialChanCount,
                depth,
                true,
                tag,
                zoomStartSample,
                zoomEndSample,
                soloChannel,
                bIsAnyChannelMuted(),
                false,
                isRenderNeeded
            );
        }
        else
        {
            d = new WriterData(
            tag.id,
                sPath,
                mainoutfilename,
                pTransferInfo.Streams.ToArray(), //asset
                pTransferInfo.MixerVST, //MixerVST
                chans,
                samplerate,
                TransferOptionViewModel.Instance.IdxTransferQuality,
                bSpecialChanCount,
                depth,
                true,
                tag,
                -1,
                -1,
                soloChannel,
                bIsAnyChannelMuted(),
                false,
                isRenderNeeded
            );
        }

        // This guard runs after the stream was created and the spot queues were filled for this
        // file.
        if (pTransferInfo.writer.IsRunning)
        {
            throw new Exception("A File Transfer is already in Progress");
        }


        pTransferInfo.infoBar.IsVisibleCloseButton = false;
        pTransferInfo.infoBar.IsVisibleCancelButton = true;

        // Only the write for the last queued tag gets _completedAction; earlier writes start with
        // null.
        if (pTransferInfo.filesToTransfer.Count == 0)
        {
            pTransferInfo.writer.StartOutput(d, _completedAction);
        }
        else
        {
            pTransferInfo.writer.StartOutput(d, null);
        }
    }
    #endregion

}
