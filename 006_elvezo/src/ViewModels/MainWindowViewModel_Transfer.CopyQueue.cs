/*
 * Runs one step of a clip transfer queue: each call dequeues one clip, resolves its source path
 * and output name, records its spotting data, sets stream volume, and starts writing it with the
 * transfer's writer. When the queue is found empty, the call ends the transfer instead, setting a
 * completed or cancelled mark and hiding the info bar. A clip whose stream cannot be created is
 * skipped by calling the method again on the rest of the queue. The completion action is handed to
 * the writer only with the last clip, so it runs once per transfer. The spotting queues filled
 * here grow in step, one entry per clip.
 */
using Avalonia.Threading;
using Un4seen.Bass;
using elvezo.Services;
using elvezo.Helper;
using Avalonia.Platform.Storage;
using System;
using System.Linq;
using System.IO;
using Avalonia.Controls;
using Avalonia.Collections;
using ReactiveUI;
using elvezo.ViewModels;
using elvezo.ViewModels.Tools;
using elvezo.ViewModels.Options;
using System.Runtime.CompilerServices;
using System.Collections.Concurrent;
using Avalonia;
using Dock.Model.Core;
using FluentAvalonia.UI.Controls;
using elvezo.Model;
using elvezo.Models;

namespace elvezo.ViewModels
{
    public partial class MainWindowViewModel
    {
        public void ProcessFileCopyQueue(TransferInfo pTransferInfo)
        {
            // Spotting with handles is turned off while a non-zero stretch is being processed, so
            // stretched clips are written without extra handle audio.
            bool bIsSpot = elvezoOptions.Instance.TargetAppsOption.IsSpotWithHandles;
            if (ProcessViewModel.Instance.sliderStretch != 0 && ProcessViewModel.Instance.IsProcessStretch)
                bIsSpot = false;

            bool use_calibration_tone = false;
            if (!bFirstProcess)
            {
                bFirstProcess = true;
            }

            // Empty queue ends the transfer: state is reset and the completion or cancellation
            // mark is set before the info bar is hidden.
            if (pTransferInfo.filesToTransfer.Count == 0)
            {
                DestroyTransferring("");
                IsTransfering = false;
                LibExportName = "";

                // Completion marks are shown only for multi-clip selections, or when nothing is
                // being dragged and the info bar is already hidden; the cancellation mark below is
                // set whenever the writer was cancelled.
                if (isSingleSelected() == false || (IsDragging == false && pTransferInfo.infoBar != null && pTransferInfo.infoBar.IsVisible == false))
                {
                    if (IsSpotting == true && pTransferInfo.writer.IsCancelled == false)
                    {
                        Utils.SetMark("Spotting Completed", true, false);
                        IsSpotting = false;
                    }
                    else if (pTransferInfo.writer.IsCancelled == false)
                    {
                        Utils.SetMark("Copy Completed", true, false);
                    }
                }
                if (pTransferInfo.writer.IsCancelled == true)
                {
                    Utils.SetMark("Copy Processing is Cancelled", true, false);
                }
                pTransferInfo.infoBar.Hide();
                return;
            }

            // The clip leaves the queue here, so every later return or recursion works on the
            // remaining clips.
            this.currentProcessedTagModel = currentProcessedTagModel = pTransferInfo.filesToTransfer.Dequeue();
            var tagModel = currentProcessedTagModel;
            long start = tagModel.zoomStartBytes;
            long end = tagModel.zoomEndBytes;

            String filename, fullpath, path;

            fullpath = tagModel.sFullPath;
            path = tagModel.folder;

            // Three source kinds: kind 3 stores folder and full path encrypted with a fixed key,
            // kind 2 stores them in plain text and takes the file from sFilename, and the rest are
            // encrypted with the user ID.
            if (tagModel.is_cloudpack == 3)
            {
                // cloudpack library clips start decrypt
                path = Encryption.Decrypt(tagModel.folder, "CLOUDPACK_KEY_PLACEHOLDER");
                fullpath = Encryption.Decrypt(tagModel.sFullPath, "CLOUDPACK_KEY_PLACEHOLDER");
                // cloudpack library clips end
            }
            else if (tagModel.is_cloudpack == 2)
            {
                path = tagModel.folder;
                fullpath = tagModel.sFilename;
            }
            else
            {
                path = Encryption.Decrypt(tagModel.folder, strUserID);
                fullpath = Encryption.Decrypt(tagModel.sFilename, strUserID);
            }

            // For the encrypted kinds, folder and file can arrive reversed; they are swapped when
            // only the folder part has an extension. A web path that still ends in a file name is
            // cut back to its last slash so the file name is not doubled.
            if (tagModel.is_cloudpack != 0 && tagModel.is_cloudpack != 2)
            {
                string filePart = Path.GetFileName(fullpath);
                string pathPart = Path.GetFileName(path);

                if (!Path.HasExtension(filePart) && Path.HasExtension(pathPart))
                {
                    (fullpath, path) = (path, fullpath);
                }

                if (path.StartsWith("http") && Path.HasExtension(Path.GetFileName(path)))
                {
                    int last = path.LastIndexOf('/');
                    if (last > 0) path = path.Substring(0, last);
                }
            }

            // Path.Combine may join with a backslash, so web sources have backslashes turned into
            // forward slashes.
            filename = Path.Combine(path, Path.GetFileName(fullpath));
            if (filename.StartsWith("http")) filename = filename.Replace("\\", "/");

            String description = tagModel.description;
            // An empty description falls back to the file name without extension.
            if (description == null || description == "")
                description = Path.GetFileNameWithoutExtension(filename);

            // The clip has already been dequeued, so a failed stream drops it and the queue moves
            // on to the next clip.
            if (!pTransferInfo.CreateStream(tagModel))
            {
                ProcessFileCopyQueue(pTransferInfo);
                return;
            }
            string sNewName = "";
            string outputPath;
            bool hasRegion = false;  // regions only, not muting, gain, ext ch., etc.
            // With Pro Tools as the target and non-legacy spotting, spotted or transferred files
            // go to the app's temp folder instead of the configured transfer path.
            string targetAppCheck = GetTargetApp(CheckTargetAppRunning(false)).sTargetAppProc;

            var transferPath = elvezoOptions.Instance.InfoStripOption.TransferPath;
            if (targetAppCheck.ToLower().Contains("protools") && !elvezoOptions.Instance.TargetAppsOption.IsUseLegacySpotting)
            {
                if (this.IsSpotting || this.IsXfering) transferPath = appDataTemp;
            }

            bool isFromTagListSelection = pTransferInfo.bFromTagList;

            // In the clips list only the clip's own region counts; elsewhere a region selection in
            // the view also makes the clip a region.
            if (TabState == Model.Enum.TabStateEnum.CLIPS_LIST && tagModel.IsRegion())
            {
                hasRegion = true;
            }
            else if (TabState != Model.Enum.TabStateEnum.CLIPS_LIST)
            {
                if (isRegion() == true || tagModel.IsRegion() == true || isFromTagListSelection == true && tagModel.IsRegion() == true)
                {
                    hasRegion = true;
                }
            }

            // if spot without handles end of import process
            if (bIsSpot == true && elvezoOptions.Instance.TargetAppsOption.IdxSpotWithHandles == 0 && this.IsSpotting == true)
                hasRegion = false;

            // Region tail processing writes the whole clip, so region trimming is turned off.
            if (bIsRegionTailProcess)
                hasRegion = false;

            // channelCount starts as the solo channel and is replaced by the extracted channel
            // number when one is set; it goes to the unique-name check and the writer.
            int channelCount = tagModel.solo;

            if (tagModel.extractedChanNum > 0)
            {
                channelCount = tagModel.extractedChanNum;
            }

            if (hasRegion == true)
            {
                // The region copy is used only for naming, so handle and time changes below leave
                // the queued clip unchanged.
                TagModel tagModelCopy = new TagModel(tagModel);
                // Missing region times are derived from byte offsets with defaults of 48000 Hz, 2
                // channels and 16 bits: start 960000 at 4 bytes per frame gives 960000 / 4 / 48000
                // = 5.0 s.
                if (tagModelCopy.startSec <= 0 && tagModelCopy.endSec <= 0 && start > 0 && end > 0)
                {
                    int sampleRate = tagModel.sample_rate > 0 ? tagModel.sample_rate : 48000;
                    int channelsPerFrame = tagModel.channels > 0 ? tagModel.channels : 2;
                    int bytesPerSample = tagModel.bit_depth > 0 ? tagModel.bit_depth / 8 : 2;
                    int bytesPerFrame = channelsPerFrame * bytesPerSample;

                    if (bytesPerFrame > 0)
                    {
                        tagModelCopy.startSec = Math.Round((double)start / bytesPerFrame / sampleRate, 2);
                        tagModelCopy.endSec = Math.Round((double)end / bytesPerFrame / sampleRate, 2);
                    }
                }
                if (bIsSpot == true && elvezoOptions.Instance.TargetAppsOption.IdxSpotWithHandles != 0 && this.IsSpotting == true && this.IsDragging == false)
                {
                    // Handle bytes are scaled by source rate over transfer rate, so a 96000 Hz
                    // clip sent at 48000 Hz doubles them; twice that amount is added on each side
                    // and start is clamped at zero.
                    double handleBytes = GetHandleBytes(tagModel);
                    handleBytes *= ((double)tagModel.sample_rate / (double)GetTransferSampleRate(tagModel.sample_rate));
                    handleBytes = Math.Floor(handleBytes);
                    start = tagModel.zoomStartBytes - (long)(handleBytes * 2);
                    end = tagModel.zoomEndBytes + (long)(handleBytes * 2);
                    if (start < 0) start = 0;
                    tagModelCopy.zoomStartBytes = start;
                    tagModelCopy.zoomEndBytes = end;

                    var handle_sec = GetHandleSeconds();

                    // Handle seconds widen the region name times, held between zero and the clip
                    // length.
                    tagModelCopy.startSec = Math.Round(Math.Max(tagModel.startSec - handle_sec, 0), 2);
                    tagModelCopy.endSec = Math.Round(Math.Min(tagModel.endSec + handle_sec, tagModel.length), 2);
                }
                sNewName = NewNameUtil.CreateName(tagModelCopy, transferPath.Length, ((TabState == Model.Enum.TabStateEnum.CLIPS_LIST) || isFromTagListSelection));

                if (!Utils.IsMacOS())
                {
                    outputPath = Path.Combine(transferPath, sNewName);
                }
                else
                {
                    outputPath = string.Format(@"{0}/{1}", transferPath, sNewName);

                }
            }
            else
            {
                // TrackName override for specific clips (to place in REGION name & clip name)
                string filename_current = Path.GetFileName(fullpath);//"REGION-20170428-1742-RGN_Turtle_Punch_4.wav"
                // sFilename is replaced only when the resolved name has an extension, and the
                // queued clip itself is changed here.
                if (Path.HasExtension(filename_current))
                    tagModel.sFilename = filename_current;
                tagModel.description = description;
                sNewName = NewNameUtil.CreateName(tagModel, transferPath.Length, ((TabState == Model.Enum.TabStateEnum.CLIPS_LIST) || isFromTagListSelection));

                if (!Utils.IsMacOS())
                {
                    outputPath = Path.Combine(transferPath, sNewName);
                }
                else
                {
                    outputPath = string.Format(@"{0}/{1}", transferPath, sNewName);
                }
            }

            Utils.DeepLogWrite($"ProcessFileCopyQueue: bSplitStereo={pTransferInfo.bSplitStereo}, tagModel.splitCount={tagModel.splitCount}, tagModel.isSplitFiles={tagModel.isSplitFiles}, tagModel.isMashed={tagModel.isMashed}, outputPath={outputPath}");

            // For split mashed output, channel tags in the name become one token: splitCount 2
            // turns "Rain.L.wav" into "Rain.ST.wav". Longer tags are replaced first so ".LFE" and
            // "_10" are not broken by ".L" and "_1".
            if (pTransferInfo.bSplitStereo && tagModel.isMashed)
            {
                string _outputPath = outputPath;

                var token = tagModel.splitCount == 2 ? ".ST" : ".Multi";
                var replacements = tagModel.splitCount == 2
                    ? new[] { ".L", ".R", ".l", ".r" }
                    : new[] { ".L", ".R", ".l", ".r", ".C", ".LFE", ".Ls", ".Rs",
                              "_1", "_2", "_3", "_4", "_5", "_6", "_7", "_8", "_9", "_10",
                              "_01", "_02", "_03", "_04", "_05", "_06", "_07", "_08", "_09", "_10",
                              ".A1", ".A2", ".A3", ".A4", ".A5", ".A6", ".A7", ".A8", ".A9", ".A10" };

                string outName = Path.GetFileName(outputPath);
                // outDir keeps its trailing separator, so directory and new name join directly.
                string outDir = outputPath.Substring(0, outputPath.Length - outName.Length);
                foreach (var r in replacements.OrderByDescending(x => x.Length))
                    outName = outName.Replace(r, token);
                outputPath = outDir + outName;

                // If no tag was found, the token goes before the extension: "Rain.wav" becomes
                // "Rain.ST.wav".
                if (outputPath == _outputPath)
                {
                    string ext = Path.GetExtension(outputPath);
                    outputPath = outputPath.Substring(0, outputPath.Length - ext.Length) + token + ext;
                }
            }

            outputPath = outputPath.Replace("_RgnProc", "");

            // The unique name is made last, after all renaming, so the checked name is the one
            // written.
            outputPath = NewNameUtil.CreateUniqueFilename(outputPath, channelCount, bIsAnyChannelMuted(), out use_calibration_tone);
            tagModel.outputFilename = outputPath;
            tagModel.description = description;

            int intSampleRate = GetTransferSampleRate(tagModel.sample_rate);

            // Channel count starts from the first stream, then each later rule overrides: the
            // stored count for MP3 on macOS, splitCount for split mashed local files, 1 for
            // extracted, solo or summed clips, the downmix count, and a cap of 2 when Version is
            // 0.
            int channels = Bass.BASS_ChannelGetInfo(pTransferInfo.Streams[0]).chans;
            if (Utils.IsMacOS() == true && Utils.isMP3File(fullpath))
            {
                channels = tagModel.channels;
            }
            if (!filename.StartsWith("http") && tagModel.isMashed && pTransferInfo.bSplitStereo)
            {
                channels = tagModel.splitCount;
            }

            bool bUseLastOutput = false;
            if (tagModel.extractedChanNum != 0 || tagModel.solo != 0 || tagModel.isSummed2Mono)
            {
                channels = 1;
                bUseLastOutput = true;
            }

            if (tagModel.getDownMix() != 0)
            {
                channels = tagModel.getDownMix();
                bUseLastOutput = true;
            }

            if (channels > 2 && Instance.Version == 0)
            {
                channels = 2;
            }

            int intBitDepth = GetTransferBitDepth(tagModel.bit_depth);

            description = NewNameUtil.RenameDescription(description);

            // These queues are filled together, one entry each per clip, so entries at the same
            // position belong to the same clip.
            descriptionsToSpot.Enqueue(description);
            commentsToSpot.Enqueue(tagModel.comments);
            filesToSpot.Enqueue(outputPath);
            channelsToSpot.Enqueue(channels);
            filesToReferenceForSpot.Enqueue(tagModel);
            if (TabState == Model.Enum.TabStateEnum.FILES_LIST)
            {
                sampleRateToSpot.Enqueue(tagModel.sample_rate);
                // In the files list the sync point is rescaled to the transfer rate: 48000 at
                // 96000 Hz sent at 48000 Hz becomes 24000.
                double adjusted = tagModel.sync_point * ((double)intSampleRate / (double)tagModel.sample_rate);
                syncPointToSpot.Enqueue(adjusted);
            }
            else
            {
                sampleRateToSpot.Enqueue(GetTransferSampleRate(tagModel.sample_rate));
                syncPointToSpot.Enqueue(0);
            }

            int tagModelChannels = tagModel.channels;
            if (tagModel.isSummed2Mono && tagModelChannels != 2)
            {
                // A non-stereo clip summed to mono is played at 0.52 volume; every other case
                // resets volume to 1.0 so a previous clip's setting is not carried over.
                var did = Bass.BASS_ChannelSetAttribute(pTransferInfo.Streams[0], BASSAttribute.BASS_ATTRIB_VOL, 0.52f);
            }
            else if (tagModel.isSummed2Mono && tagModelChannels == 2)
            {
                var did = Bass.BASS_ChannelSetAttribute(pTransferInfo.Streams[0], BASSAttribute.BASS_ATTRIB_VOL, 1.0f);
            }
            else
            {
                var did = Bass.BASS_ChannelSetAttribute(pTransferInfo.Streams[0], BASSAttribute.BASS_ATTRIB_VOL, 1.0f);
            }

            // plugins workaround: if the channel output is not modified, but reverse/gain/mute they must use PFStream in audiowriter
            bool bNoPluginsWorkaround = tagModel.isSummed2Mono ||
                                        tagModel.isDMixMono ||
                                        tagModel.isExtracted ||
                                        tagModel.isReversed ||
                                        tagModel.isDMixStereo ||
                                        tagModel.solo != 0 || tagModel.IsRegion() ||
                                        PitchSliderRatio() != "0" || DetectMuteState(tagModel) == true;

            WriterData writer;
            // Only a region that is not reversed gets byte bounds; the others pass -1 for both.
            if (hasRegion == true && tagModel.isReversedRegion == false)
            {
                writer = new WriterData(
                    tagModel.id, filename, outputPath,
                    pTransferInfo.Streams.ToArray(),
                    pTransferInfo.MixerVST, channels, intSampleRate,
                    TransferOptionViewModel.Instance.IdxTransferQuality,
                    bUseLastOutput,
                    intBitDepth, true,
                    tagModel, start, end,
                    channelCount,
                    bIsAnyChannelMuted(), false, bNoPluginsWorkaround);
            }
            else
            {
                writer = new WriterData(
                       tagModel.id, filename, outputPath,
                       pTransferInfo.Streams.ToArray(),
                       pTransferInfo.MixerVST, channels, intSampleRate,
                       TransferOptionViewModel.Instance.IdxTransferQuality,
                       bUseLastOutput,
                       intBitDepth, true,
                       tagModel, -1, -1,
                       channelCount,
                       bIsAnyChannelMuted(), false, bNoPluginsWorkaround);
            }

            // The writer handles one output at a time, so a call while it is still running throws.
            if (pTransferInfo.writer.IsRunning)
            {
                throw new Exception("A File Transfer is already in Progress");
            }

            pTransferInfo.infoBar.IsVisibleCloseButton = false;
            pTransferInfo.infoBar.IsVisibleCancelButton = true;
            // The queue is already empty when this was the last clip, so only that write receives
            // the completion action.
            if (pTransferInfo.filesToTransfer.Count == 0)
            {
                pTransferInfo.writer.StartOutput(writer, this._completedAction);
            }
            else
            {
                pTransferInfo.writer.StartOutput(writer, null);
            }
        }
    }
}
