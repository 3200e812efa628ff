/*
 * Finishes each transferred audio file and handles a few related transfer tasks.
 * ProcessingPerFileFinished runs once per written file, and its steps go in order. It may rewrite
 * the output's WAV header channel data and queue or perform a reversal. It records the final path
 * in filesDrag. It then copies metadata from source to output: cue/adtl/smpl, other chunks, BEXT,
 * iXML, ID3, LIST or FLAC Vorbis comments, with sample positions rescaled when the sample rate or
 * pitch changed. Last, it posts transfer history, tag-list checks and progress text to the UI
 * thread. The remaining members reverse a file with BASS, name the drag-target editor, tear down
 * transfer state, test FLAC encoding, and run commands that were deferred until a cloud download
 * arrives locally; they share state such as cloudTempFullPath, filesToSpot, filesDrag,
 * bReverseAfterCopy and postDLCmd.
 */
using Avalonia.Collections;
using elvezo.Chunks;
using elvezo.Chunks.Writers;
using elvezo.Controls;
using elvezo.Database;
using elvezo.Helper;
using elvezo.Helper.ElvezoEnums;
using elvezo.Helper.Log;
using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.Models;
using elvezo.Models.Options;
using elvezo.Services;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Docks;
using elvezo.ViewModels.Tools;
using elvezo.Views.Documents;
using elvezo.Views.Tools;
using DynamicData;
using FlacLibSharp;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reactive.Concurrency;
using System.Runtime.InteropServices.JavaScript;
using System.Threading;
using Un4seen.Bass;
using Un4seen.Bass.AddOn.Enc;
using Un4seen.Bass.AddOn.EncFlac;
using Un4seen.Bass.AddOn.Fx;
using Un4seen.Bass.AddOn.Mix;
using static elvezo.ViewModels.MainWindowViewModel;
using Control = Avalonia.Controls.Control;

namespace elvezo.ViewModels;

public partial class MainWindowViewModel : ReactiveObject
{
    private static readonly nint HWND_TOP = new IntPtr(0);
    private static readonly HttpClient _httpClient = new HttpClient();
    private static string? _cachedPythonPath = null;
    /// <summary>
    /// These mutexes and the project string are static, so every instance of the view model and
    /// every thread works with the same object.
    /// </summary>
    public static Mutex NuendoLockInput = new Mutex();
    public static string NuendoProject = "";
    public static Mutex ReaperLockInput = new Mutex();
    public static Mutex PProLockInput = new Mutex();

    /// <summary>
    /// writerData carries the item being processed, its source path, its written path, sample rate
    /// and channel count. outputPath is used for every metadata step, while the channel-order check
    /// reads writerData.OutputPath. pTransferInfo supplies the progress bar and the remaining-file
    /// queue.
    /// </summary>
    public void ProcessingPerFileFinished(WriterData writerData, TransferInfo pTransferInfo, string outputPath)
    {
        var ti = writerData.currentProcessedItem;
        var sourcePath = writerData.SourcePath;
        var outPath = outputPath;

        var outFilename = ti.description;

        var bIsChannelOrderCorrect = true;

        // The parser is disposed right after the check. When no file exists at
        // writerData.OutputPath, the channel order counts as correct and the header is left
        // untouched.
        using (var chunkParser = new ChunkParser())
        {
            if (File.Exists(writerData.OutputPath))
            {
                bIsChannelOrderCorrect = !chunkParser.IsNotNormalChannelOrder(writerData.OutputPath, writerData.SourcePath);
            }
        }

        // The header is replaced only when every condition holds: the order differs, the item is
        // not extracted, summed or soloed, FMT transfer is on, the output is not FLAC, there are
        // more than two channels, no mono or stereo downmix is active, and the item's channel
        // count equals the written count. A six-channel WAV copied whole with FMT transfer on
        // qualifies; the same file soloed to one channel does not.
        if (!bIsChannelOrderCorrect && !ti.isExtracted && !ti.isSummed2Mono && ti.solo == 0 &&
            elvezoOptions.Instance.MetadataUCSOption.IsFMTTransfer && !Utils.isFlacFile(writerData.OutputPath)
            && writerData.ChannelCount > 2 && !IsDmixMono && !IsDmixStereo && writerData.currentProcessedItem.channels == writerData.ChannelCount)
        {
            Utils.WaveHeaderReplaceExtra(writerData.SourcePath, writerData.OutputPath);
        }

        // Refreshed for every file from cloudTempFullPath, because the BEXT and iXML writers below
        // and the FLAC branch all read it.
        isLocalCloud = Utils.DetermineLocalCloud(cloudTempFullPath);

        bool bRegion = false;

        // In the tag tab the region flag comes from the tag item itself; in every other tab it
        // comes from the current selection through isRegion().
        if (TabState == TabStateEnum.Tag)
        {
            bRegion = ti.isReversedRegion;
        }
        else
        {
            bRegion = isRegion();
        }

        // The reversal is queued on the main-thread scheduler instead of running inline. The UI
        // callback further down returns early in this same case, so a tag item reversed this way
        // is not checked or added to history there.
        if (bReverseAfterCopy && bRegion)
        {
            Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
            {
                ReverseRegion(outPath, true);
            });
        }

        // Exactly one queued spot file with the direction flag set reverses the whole output. The
        // queue is then replaced with the returned path, so spotting uses the _Rvrs file and all
        // later metadata steps write into it. On failure ReversePostTransfer returns the original
        // path, and the queue stays effectively unchanged.
        if (InfoStripViewModel.Instance.IsDirection && filesToSpot.Count == 1)
        {
            outPath = ReversePostTransfer(outPath);
            filesToSpot.Clear();
            filesToSpot.Enqueue(outPath);
        }

        filesDrag.Add(outPath);

        // A lowercased output path containing ".st" makes a trailing channel suffix on the
        // description get dropped. For example, "Kick.L" becomes "Kick".
        if (outPath.ToLower().Contains(".st"))
        {
            if (outFilename.ToLower().EndsWith(".r") || outFilename.ToLower().EndsWith(".l"))
            {
                outFilename = outFilename.Replace(".R", "");
                outFilename = outFilename.Replace(".r", "");
                outFilename = outFilename.Replace(".L", "");
                outFilename = outFilename.Replace(".l", "");
            }
        }

        // The database id is shared by every FillFromResults call and by the lookup of the
        // matching results row inside the UI callback.
        var id = ti.id;

        // Any exception from the metadata steps is logged and skips the rest of the try block. The
        // progress update after the catch still runs.
        try
        {
            // WAV and AIFF outputs take this branch and FLAC outputs the next. Outputs of any
            // other format get no metadata but still reach history and progress.
            if (Utils.isWaveFile(outPath) || Utils.isAiffFile(outPath))
            {
                // The other-chunk writer is only constructed and disposed inside a using
                // declaration, so all of its copying happens in those two calls. It runs only for
                // non-region items whose source is a WAV file.
                if (ti.IsRegion() == false)
                {
                    if (elvezoOptions.Instance.MetadataUCSOption.IsOtherTransfer
                        || elvezoOptions.Instance.MetadataUCSOption.IsSNDMTransfer
                        || elvezoOptions.Instance.MetadataUCSOption.IsNMIXTransfer)
                    {
                        if (Utils.isWaveFile(writerData.SourcePath))
                        {
                            using var writer = new OtherChunkWriter(writerData.SourcePath, outPath);
                        }
                    }
                }

                // Cue points, the LIST chunk held in bradavan and the smpl chunk are read from the
                // source by one writer. They are then written to the output by a second writer,
                // and each writer is disposed before the next opens.
                if (ti.IsRegion() == false && elvezoOptions.Instance.MetadataUCSOption.IsCUETransfer)
                {
                    CueChunk? cue = null;
                    LISTChunk? bradavan = null;
                    SMPLChunk? smpl = null;
                    using (var t = new CueTransferWriter())
                    {
                        if (t.Open(sourcePath))
                        {
                            cue = t.Cue;
                            bradavan = t.Bradavan;
                            smpl = t.Smpl;
                        }
                    }

                    // Nothing is written when the source has neither cue nor smpl data, even if it
                    // had a LIST chunk.
                    if (cue != null || smpl != null)
                    {
                        using (var t = new CueTransferWriter())
                        {
                            if (t.Open(outPath))
                            {
                                // ratio is output rate over source rate, and rateRatio is source
                                // rate over the pitch-slider frequency; positions are multiplied
                                // by both. For example, a cue at sample 1000 going from 44100 to
                                // 48000 with rateRatio 1 gives 1088.435, plus 0.5 gives 1088.935,
                                // which converts to 1089. A result outside int range makes
                                // Convert.ToInt32 throw OverflowException, which the outer catch
                                // logs.
                                var freq = calcRealFreqFromPitchSliderValue(ti.sample_rate,
                                    (int)PitchSliderViewModel.Instance.sliderPitch);
                                var rateRatio = (double)ti.sample_rate / freq;
                                if (writerData.SampleRate != ti.sample_rate ||
                                    rateRatio != 1.0)
                                {
                                    var ratio = (double)writerData.SampleRate / (double)ti.sample_rate;
                                    if (cue != null && cue.CuePoints.Count > 0)
                                    {
                                        for (var i = 0; i < cue.CuePoints.Count; i++)
                                        {
                                            var cueItem = cue.CuePoints[i];
                                            cueItem.dwChunkStart =
                                                Convert.ToInt32(ratio * rateRatio * cueItem.dwChunkStart + 0.5);
                                            cueItem.dwBlockStart =
                                                Convert.ToInt32(ratio * rateRatio * cueItem.dwBlockStart +
                                                                0.5);
                                            cueItem.dwPosition =
                                                Convert.ToInt32(ratio * rateRatio * cueItem.dwPosition + 0.5);
                                            cueItem.dwSampleOffset =
                                                Convert.ToInt32(ratio * rateRatio * cueItem.dwSampleOffset +
                                                                0.5);

                                            cue.CuePoints[i] = cueItem;
                                        }

                                        // Rebuild runs once, after every point has been rescaled
                                        // and stored back at its index.
                                        cue.Rebuild();
                                    }

                                    // Only a LIST whose text starts with "adtl" (labels and notes)
                                    // is rescaled; any other LIST passes through with its
                                    // positions unchanged.
                                    if (bradavan != null &&
                                        bradavan.InnerText.StartsWith("adtl"))
                                    {
                                        bradavan.Rebuild(ratio, rateRatio);
                                    }

                                    if (smpl != null)
                                    {
                                        smpl.Rebuild(writerData.SampleRate, ratio, rateRatio);
                                    }
                                }

                                // An INFO list is never passed on here. After this point only cue,
                                // adtl and smpl data reach Write.
                                if (bradavan != null &&
                                    bradavan.InnerText.ToUpper().StartsWith("INFO"))
                                {
                                    bradavan = null;
                                }

                                t.Write(cue, bradavan, smpl);
                            }
                        }
                    }
                }

                if (elvezoOptions.Instance.MetadataUCSOption.IsBextTransfer)
                {
                    if (sourcePath.StartsWith("https://") == false &&
                        (Utils.isWaveFile(sourcePath) || Utils.isAiffFile(sourcePath)))
                    {
                        BextChunk? bext = null;

                        using (var t = new BextTransferWriter(isLocalCloud))
                        {
                            if (t.Open(sourcePath))
                            {
                                if (t.Bext != null)
                                    bext = new BextChunk(t.Bext);
                                else
                                    bext = new BextChunk();
                            }
                        }

                        using (var t = new BextTransferWriter(isLocalCloud))
                        {
                            if (t.Open(outPath))
                            {
                                t.isId3Writeable = elvezoOptions.Instance.MetadataUCSOption.IsID3Transfer;
                                t.isIxmlWriteable = elvezoOptions.Instance.MetadataUCSOption.IsiXMLTransfer;
                                // The time reference is rescaled only when the output sample rate
                                // differs from the source rate.
                                if (writerData.SampleRate !=
                                    ti.sample_rate &&
                                    bext !=
                                    null)
                                {
                                    // The 64-bit sample offset is rebuilt from its two unsigned
                                    // 32-bit halves. For example, High 1 and Low 0 give
                                    // 4294967296.
                                    var tref =
                                        (long)((long)
                                                   bext.
                                                   TimeReferenceHigh <<
                                               32
                                               | bext.
                                                   TimeReferenceLow);
                                    // A zero reference stays zero. A positive one is scaled and
                                    // rounded, and is never allowed to become 0, then split back
                                    // into high and low halves. For example, 48000 at 48 kHz
                                    // written at 96 kHz becomes High 0 and Low 96000.
                                    if (tref > 0)
                                    {
                                        var ratio =
                                            (double)writerData
                                                .SampleRate /
                                            (double)
                                                ti.sample_rate;
                                        tref =
                                            Convert
                                                .ToInt64(ratio *
                                                         tref +
                                                         0.5);
                                        if (tref == 0)
                                        {
                                            tref = 1;
                                        }

                                        bext.TimeReferenceHigh =
                                            (uint)((tref >> 32) &
                                                0xFFFFFFFF);
                                        bext.TimeReferenceLow =
                                            (uint)(tref &
                                                0xFFFFFFFF);
                                    }
                                }

                                // For extracted items, track names are stripped from the
                                // description, and "Injected" in the coding history becomes
                                // "Extracted". The presence test ignores case, but only the two
                                // listed spellings are replaced.
                                if (ti.isExtracted)
                                {
                                    var str = StripTrackNames(bext.Description);
                                    bext.Description = str;
                                    var ch = bext.CodingHistory;
                                    if (ch.ToLower().Contains("elvezo injected"))
                                    {
                                        ch = ch.Replace("elvezo Injected", "elvezo Extracted");
                                        ch = ch.Replace("ElveZo Injected", "elvezo Extracted");
                                        bext.CodingHistory = ch;
                                    }
                                }

                                // The target app comes from the running-app check and the drag app
                                // from the configured editor path. Either one matching Media
                                // Composer prefixes the description, unless it already contains
                                // "NOTE=". For example, "Rain heavy" becomes "bNOTE=Rain heavy".
                                var targetApp = GetTargetApp(
                                    CheckTargetAppRunning(false));
                                var dragApp = GetDragAppName();

                                if (targetApp != null)
                                {
                                    if (targetApp.sTargetAppProc.ToLower()
                                            .Contains("avidmediacomposer") ||
                                        dragApp.ToLower().Contains("avidmediacomposer"))
                                    {
                                        if (!bext.Description.Contains("NOTE="))
                                        {
                                            bext.Description = "bNOTE=" + bext.Description;
                                            Utils.DeepLogWrite("bNOTE= added to BEXT written for Media Composer");
                                        }
                                    }
                                }

                                // The second argument is true when the output name was made unique
                                // or the audio itself was changed.
                                t.Write(bext,
                                    writerData
                                        .IsFilenameDuplicated ||
                                    writerData
                                        .IsChanged);
                            }
                        }
                    }
                    else
                    {
                        using (var t = new BextTransferWriter(isLocalCloud))
                        {
                            if (t.Open(outPath))
                            {
                                t.FillFromResults(id);
                                t.Write(writerData
                                    .IsFilenameDuplicated ||
                                    writerData
                                        .IsChanged);
                            }
                        }
                    }
                }

                // iXML starts from the source's chunk, or an empty one if the source can't be
                // opened. It is applied to the output and then overlaid with database values
                // before the adjustments below.
                if (elvezoOptions.Instance.MetadataUCSOption.IsiXMLTransfer)
                {
                    var ixml = new iXmlChunk();
                    using (var t = new iXMLTailWriter(isLocalCloud))
                    {
                        if (t.Open(sourcePath))
                        {
                            ixml = t.GetiXml;
                        }
                    }

                    using (var t = new iXMLTailWriter(isLocalCloud))
                    {
                        if (t.Open(outPath))
                        {
                            t.SetiXml(ixml);
                            t.isId3Writeable = elvezoOptions.Instance.MetadataUCSOption.IsID3Transfer;
                            t.isBextWriteable = elvezoOptions.Instance.MetadataUCSOption.IsBextTransfer;
                            t.FillFromResults(id);

                            // When this bit of Fields is set, the time-reference-low parameter is
                            // read as a time string and multiplied by the output frequency. Adding
                            // 0.5 and casting to long rounds a positive value. The result is then
                            // stored split into high and low halves. For example, a converted
                            // value of 2.0 at 48000 gives 96000, stored as High "0" and Low
                            // "96000".
                            if ((t.Fields & 0x1000000000) == 0x1000000000)
                            {
                                var strTref =
                                    t.GetiXMLParameter(iXMLParameterType
                                        .BWFTimeReferenceLow);
                                var tref =
                                    (long)((Utils.ConvertStringToTime(
                                                strTref) *
                                            t.frequency()) +
                                           0.5);
                                var tremH =
                                    (uint)((tref >> 32) &
                                        0xFFFFFFFF);
                                var tremL = (uint)(tref &
                                                   0xFFFFFFFF);

                                t.SetiXMLParameter(
                                    iXMLParameterType
                                        .BWFTimeReferenceHigh,
                                    tremH.ToString());
                                t.SetiXMLParameter(
                                    iXMLParameterType
                                        .BWFTimeReferenceLow,
                                    tremL.ToString());
                            }

                            // A changed output no longer carries the source's UMID; the value is
                            // cleared only if one is present.
                            if (writerData.IsChanged)
                            {
                                if (t.GetiXMLParameter(iXMLParameterType.BWFUmid) != "")
                                    t.SetiXMLParameter(iXMLParameterType.BWFUmid, "");
                            }

                            // Extracted, summed-to-mono and soloed outputs lose the source track
                            // title and track list, and each is cleared only when non-empty.
                            if (ti.isExtracted || ti.isSummed2Mono ||
                                ti.solo != 0)
                            {
                                if (!string.IsNullOrEmpty(
                                        t.GetiXMLParameter(
                                            iXMLParameterType
                                                .STMediaTrackTitle)))
                                {
                                    t.SetiXMLParameter(
                                        iXMLParameterType
                                            .STMediaTrackTitle,
                                        "");
                                }

                                if (!string.IsNullOrEmpty(
                                        t.GetiXMLParameter(
                                            iXMLParameterType
                                                .BWFTrackList)))
                                {
                                    t.SetiXMLParameter(
                                        iXMLParameterType
                                            .BWFTrackList,
                                        "");
                                }
                            }

                            // Unlike the BEXT path, the coding history here also passes through
                            // StripTrackNames before "Injected" is rewritten.
                            if (ti.isExtracted)
                            {
                                var str3 =
                                    StripTrackNames(t
                                        .GetiXMLParameter(
                                            iXMLParameterType
                                                .BWFDescription));
                                t.SetiXMLParameter(
                                    iXMLParameterType.BWFDescription,
                                    str3);
                                var ch2 =
                                    StripTrackNames(t
                                        .GetiXMLParameter(
                                            iXMLParameterType
                                                .BWFCodingHistory));
                                if (ch2.ToLower()
                                        .Contains(
                                            "elvezo injected"))
                                {
                                    ch2 = ch2.Replace(
                                        "ElveZo Injected",
                                        "elvezo Extracted");
                                    ch2 = ch2.Replace(
                                        "elvezo Injected",
                                        "elvezo Extracted");
                                    t.SetiXMLParameter(
                                        iXMLParameterType
                                            .BWFCodingHistory,
                                        ch2);
                                }
                            }

                            // Write commits the collected parameters to the output, and Clear then
                            // resets the writer before it is disposed.
                            t.Write();
                            t.Clear();
                        }
                    }
                }

                // The source's ID3 is always read. Cover art alone is enough to rewrite the
                // output's ID3 even with ID3 transfer off, and in that case only the cover art is
                // filled before Save.
                var hasCoverart = false;
                var strVal = "";
                using (var t = new ID3ChunkWriter(writerData.SourcePath))
                {
                    strVal = t.Index;
                    hasCoverart = t.HasCoverArt();
                }

                if (elvezoOptions.Instance.MetadataUCSOption.IsID3Transfer ||
                    hasCoverart)
                {
                    using (var t = new ID3ChunkWriter(outPath))
                    {
                        if (elvezoOptions.Instance.MetadataUCSOption.IsID3Transfer)
                        {
                            t.FillFromResults(id,
                                ResultsViewModel.Instance
                                    .SelectedSounds);
                            t.Index = strVal;
                            t.isIxmlWriteable = elvezoOptions.Instance.MetadataUCSOption.IsiXMLTransfer;
                            t.isBextWriteable = elvezoOptions.Instance.MetadataUCSOption.IsBextTransfer;
                        }

                        t.FillCoverArtFromSource(sourcePath);
                        t.Save();
                    }
                }


                // As with the other-chunk writer, the LIST copy happens entirely in the
                // constructor and Dispose.
                if (elvezoOptions.Instance.MetadataUCSOption.IsLISTTransfer)
                {
                    using var writer =
                        new LISTChunkWriter(writerData.SourcePath, outPath);
                }
            }
            else if (Utils.isFlacFile(outPath))
            {
                // The Vorbis comment and metadata blocks come only from a FLAC source: from the
                // cloud temp copy for http sources, and only once that copy is local. Otherwise
                // the comment stays empty and blocks stays null.
                var comment = new VorbisComment();
                List<MetadataBlock>? blocks = null;

                if (Utils.isFlacFile(sourcePath))
                {
                    if (sourcePath.StartsWith("http"))
                    {
                        if (isLocalCloud)
                        {
                            using var f = new FlacFile(this.cloudTempFullPath);

                            blocks = f.Metadata;

                            using (var t = new FLACVorbisCommentWriter())
                            {
                                if (t.Open(this.cloudTempFullPath))
                                {
                                    comment = t.VorbisComment;
                                }
                            }
                        }
                    }
                    else
                    {
                        using var f = new FlacFile(sourcePath);

                        blocks = f.Metadata;

                        using (var t = new FLACVorbisCommentWriter())
                        {
                            if (t.Open(sourcePath))
                            {
                                comment = t.VorbisComment;
                            }
                        }
                    }
                }

                using (var t = new FLACVorbisCommentWriter())
                {
                    // A missing output or a failed Write returns from the whole method. That skips
                    // the cover-art copy, the UI callback and the progress text below.
                    if (!File.Exists(outPath))
                    {
                        return;
                    }

                    if (t.Open(outPath))
                    {
                        t.FillFromResults(id);
                        if (!t.Write(comment, blocks, writerData.IsChanged))
                        {
                            return;
                        }
                    }
                }

                // Cover art from WAV, AIFF or MP3 sources is copied into the FLAC output, again
                // from the local cloud copy for http sources.
                if (Utils.isWaveFile(sourcePath) || Utils.isAiffFile(sourcePath) ||
                    Utils.isMP3File(sourcePath))
                {
                    if (sourcePath.StartsWith("http"))
                    {
                        if (isLocalCloud)
                        {
                            Utils.ID3SetCoverImageFromSource(this.cloudTempFullPath,
                                outPath);
                        }
                    }
                    else
                    {
                        Utils.ID3SetCoverImageFromSource(sourcePath, outPath);
                    }
                }
            }

            // History and tag-list updates go through the main-thread scheduler because they touch
            // UI-bound collections.
            Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
            {
                if (TabState != TabStateEnum.Tag && !pTransferInfo.bFromTagList)
                {
                    var fileID = -1L;
                    SoundViewModel? soundVM = null;
                    foreach (var item in ResultsViewModel.Instance.SoundTable)
                    {
                        // fileID keeps the id of the last row visited. If nothing matches, soundVM
                        // stays null, so the check below fails even though fileID is not -1.
                        fileID = Convert.ToInt64(item.id.ToString());
                        if (fileID == id)
                        {
                            soundVM = item;
                            break;
                        }
                    }

                    if (fileID != -1 && !ti.isFalseModel && soundVM != null)
                    {
                        // The history entry takes its fields from the results row, not from ti.
                        // Its full path is the stored path on macOS and folder joined with
                        // filename elsewhere.
                        var dragOutItem = new TagModel(ti)
                        {
                            id = (long)soundVM.id,
                            sFullPath = Utils.IsMacOS()
                                ? soundVM.path
                                : Path.Combine(soundVM.folder, soundVM.filename),
                            folder = soundVM.folder,
                            outputFilename = ti.outputFilename,
                            sFilename = soundVM.filename,
                            length = (double)soundVM.length,
                            channels = (int)soundVM.channels,
                            description = soundVM.description,
                            category = soundVM.category,
                            subcategory = soundVM.subcategory,
                            sample_rate = (int)soundVM.sample_rate,
                            directory = soundVM.directory,
                            isChecked = true
                        };

                        NodeTreeViewModel.Instance.AddXferHistory(dragOutItem);
                    }
                }
                else
                {
                    if (!ti.isFalseModel)
                    {
                        if (bReverseAfterCopy == true && bRegion == true)
                        {
                            return;
                        }
                        else
                        {
                            ti.isChecked = true;
                            // Every tag list entry sharing ti's tagId is ticked, so duplicate
                            // entries of one tag all show as transferred.
                            foreach (var item in TaglistViewModel.Instance.TagChildren)
                            {
                                if (ti.tagId == item.TagModel.tagId)
                                {
                                    item.IsChecked = ti.isChecked;
                                }
                            }

                            NodeTreeViewModel.Instance.AddXferHistory(ti);
                        }
                    }
                }
            });
        }
        catch (Exception ex)
        {
            Utils.LogWrite(LogEventType.Error,
                $"ProcessingPerFileFinished: failed to write: {ex.ToString()}");
        }

        // Both values are captured before scheduling, so the text reflects this moment. For
        // example, 10 files with 7 still queued shows "Copying File...3 of 10".
        int recordCount = pTransferInfo.nfilesToTransfer;
        int currentRecord = recordCount - pTransferInfo.filesToTransfer.Count;

        Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
        {
            if (pTransferInfo.infoBar != null)
            {
                pTransferInfo.infoBar.ProgressText = "Copying File..." + currentRecord + " of " +
                                                     recordCount;
            }
        });
    }

    /// <summary>
    /// Reverses a finished file into &lt;name&gt;_Rvrs.wav in the transfer folder, with the name
    /// made unique first. It returns the original path when the file is missing, the reverse stream
    /// can't be made, or an exception occurs. Only on success is the original deleted and destPath
    /// returned.
    /// </summary>
    private string ReversePostTransfer(string filePath)
    {
        bool _;
        var destPath = Path.Combine(Instance.strTransferPath,
            Path.GetFileNameWithoutExtension(filePath) + "_Rvrs.wav");
        destPath = NewNameUtil.CreateUniqueFilename(destPath, iSoloed, bIsAnyChannelMuted(), out _);

        int err;
        // Allocate a buffer for reading our data in to - 20,000 bytes
        byte[] buffer = new byte[20000];

        try
        {
            if (!System.IO.File.Exists(filePath))
            {
                Utils.SetMark("Reverse Error:  File Missing");
                return filePath;
            }

            // The decode-only source stream is wrapped by a reverse stream. BASS_FX_FREESOURCE
            // ties the source's lifetime to the reverse stream.
            var streamHandle =
                Bass.BASS_StreamCreateFile(filePath, 0L, 0L,
                    BASSFlag.BASS_STREAM_DECODE);
            var srcHandle = streamHandle;

            streamHandle =
                BassFx.BASS_FX_ReverseCreate(streamHandle, 1f,
                    BASSFlag.BASS_STREAM_DECODE | BASSFlag.BASS_FX_FREESOURCE);

            if (streamHandle != 0)
            {
                // The AUTOFREE PCM encoder writes whatever is pulled from the reverse stream. The
                // loop drains it in 20000-byte reads until BASS_ChannelGetData returns -1, at the
                // end or on error.
                BassEnc.BASS_Encode_Start(streamHandle, destPath, BASSEncode.BASS_ENCODE_PCM | BASSEncode.BASS_ENCODE_AUTOFREE,
                    null, IntPtr.Zero);
                do
                {
                    err = Bass.BASS_ChannelGetData(streamHandle, buffer, 20000);
                } while (err != -1);

                // Freeing the reverse stream also frees the source because of BASS_FX_FREESOURCE,
                // and with it the auto-freed encoder.
                Bass.BASS_StreamFree(streamHandle);
            }
            else
            {
                // Without a reverse stream nothing owns the source handle, so it is freed here
                // before falling back to the original path.
                if (srcHandle != 0) Bass.BASS_StreamFree(srcHandle);
                return filePath;
            }
        }
        catch (Exception ex)
        {
            Utils.LogWrite(LogEventType.Warning, "Reversing Processing Error: " + ex.Message);
            Utils.SetMark("Reversing Processing Error:");
            return filePath;
        }

        // Clean up original file
        try
        {
            // The original is deleted only after the reverse stream was created, and destPath is
            // returned.
            if (System.IO.File.Exists(filePath))
            {
                System.IO.File.Delete(filePath);
            }
        }
        catch
        {
            // A failed delete is only marked; destPath is still returned below.
            Utils.SetMark("Reversing Cleanup Error:");
        }

        return destPath;
    }

    /// <summary>
    /// Returns the configured editor's executable name without extension, using the secondary path
    /// when editorNum is 2. It returns "" when no path is set. On macOS the bundle path is first
    /// turned into its inner binary path, for example "/Applications/Foo.app" to
    /// ".../Foo.app/Contents/MacOS/Foo", giving "Foo".
    /// </summary>
    public string GetDragAppName()
    {
        string retVal = "";

        var targetapp = elvezoOptions.Instance.TargetAppsOption.PrimaryWaveEditorPath;
        if (editorNum == 2)
        {
            targetapp = elvezoOptions.Instance.TargetAppsOption.SecondaryWaveEditorPath;
        }

        if (targetapp == null || targetapp.Length == 0)
        {
            return "";
        }

        if (Utils.IsMacOS())
        {
            targetapp = System.IO.Path.Combine(targetapp, "Contents", "MacOS",
                System.IO.Path.GetFileNameWithoutExtension(targetapp));
        }

        retVal = System.IO.Path.GetFileNameWithoutExtension(targetapp);

        return retVal;
    }

    /// <summary>
    /// Resets the copy flags and opens Explorer on an exported library folder if one exists. It
    /// restores the BASS resampling quality to the playback setting and stops the player. If a path
    /// is given, it deletes the last written file, and then it restores both monitor plug-in bypass
    /// states.
    /// </summary>
    public void DestroyTransferring(string lastWritePath)
    {
        IsCopyProcessing = false;
        bFirstProcess = false;
        bReverseAfterCopy = false;

        if ((LibExportName.Length > 0) &&
            (Directory.Exists(Instance.strTransferPath + "\\" + LibExportName)))
        {
            Process.Start("explorer.exe",
                string.Format("/select, \"{0}\"",
                    Instance.strTransferPath + "\\" + LibExportName));
        }

        Bass.BASS_SetConfig(BASSConfig.BASS_CONFIG_SRC, _AudioOption.IdxPlaybackQuality);

        soundPlayer.Stop();
        soundPlayer.ZeroStreams();

        if (lastWritePath != "")
        {
            try
            {
                // BASS is shut down and the thread sleeps two seconds before the delete. Any
                // failure in these steps is caught and marked.
                soundPlayer.KillBASS();
                Thread.Sleep(2000);
                if (File.Exists(lastWritePath))
                {
                    File.Delete(lastWritePath);
                }
            }
            catch
            {
                Utils.SetMark("File Cleanup Error:1");
                lastWritePath = "";
            }

            lastWritePath = "";
        }

        if (ProcessViewModel.Instance.Monitor1VST != null)
        {
            ProcessViewModel.Instance.Monitor1VST.chkBypassVSTActive = _originalMonitor1Bypass;
        }

        if (ProcessViewModel.Instance.Monitor2VST != null)
        {
            ProcessViewModel.Instance.Monitor2VST.chkBypassVSTActive = _originalMonitor2Bypass;
        }
    }

    /// <summary>
    /// Encodes sourcePath to FLAC at the given level, for example 5 giving "--compression-level-5",
    /// with 16-bit output. It pulls 10000-byte blocks until -1, and it stops encoding and frees the
    /// stream whether or not the encoder started.
    /// </summary>
    public void TestFlacWriting(string sourcePath, string destPath, int compressionLevel)
    {
        int err;
        byte[] buffer = new byte[10000];

        var sourceHandle = Bass.BASS_StreamCreateFile(sourcePath, 0, 0,
            BASSFlag.BASS_STREAM_DECODE);
        var opts =
            String.Format("--compression-level-{0}", compressionLevel);
        var encoderhandle = BassEnc_Flac.BASS_Encode_FLAC_StartFile(sourceHandle, opts,
            BASSEncode.BASS_ENCODE_FP_16BIT, destPath);
        if (encoderhandle == 0)
        {
            var ee = Bass.BASS_ErrorGetCode();
            Console.WriteLine("BASS_Encode_FLAC_StartFile error: {0}", ee);
        }
        else
        {
            do
            {
                err = Bass.BASS_ChannelGetData(sourceHandle, buffer, 10000);
            } while (err != -1);
        }

        BassEnc.BASS_Encode_Stop(sourceHandle);
        Bass.BASS_StreamFree(sourceHandle);
    }

    /// <summary>
    /// IsDetectSplitFile is true only when all three flags are set, and Reset clears all of them.
    /// </summary>
    public class DetectSplitParam
    {
        public bool IsNoException;
        public bool IsFromDnD;
        public bool IsOlderDB;
        public bool IsDetectSplitFile() => this.IsNoException && this.IsFromDnD && this.IsOlderDB;

        public void Reset()
        {
            IsNoException = false;
            IsFromDnD = false;
            IsOlderDB = false;
        }
    }

    /// <summary>
    /// Values are fixed at construction; the protected setters let only derived classes change
    /// them.
    /// </summary>
    public class SplitWFParams
    {
        public SplitWFParams(bool isSplit, string pathSplit, string[] splitPaths, int splitCount)
        {
            IsSplit = isSplit;
            PathSplit = pathSplit;
            SplitPaths = splitPaths;
            SplitCount = splitCount;
        }

        public bool IsSplit { get; protected set; }
        public string PathSplit { get; protected set; }
        public string[] SplitPaths { get; protected set; }
        public int SplitCount { get; protected set; }
    }

    public async void OnConvertToFlac()
    {
    }

    /// <summary>
    /// The node tree is reloaded before the search runs, so the search works against the rebuilt
    /// tree of the opened database.
    /// </summary>
    private void OnOldDBProcessingFinished()
    {
        HideProgressDialog();
        IsProcessingOldDB = false;

        NodeTreeViewModel.Instance.ReloadNodeTree(isNewCreateDB: IsNewCreateDB);
        ResultsViewModel.Instance.DoSearchWhenOpenDB();
    }

    private void RunPostDownloadCommand()
    {
        // Single-letter commands run only when the cloud file has arrived locally; any other value
        // except a pending Shift command clears postDLCmd there.
        if (Utils.DetermineLocalCloud(this.cloudTempFullPath))
        {
            var strPath = Path.GetFileName(this.cloudTempFullPath);

            switch (postDLCmd)
            {
                case "C":
                    postDLCmd = "";
                    CopyFile(null, null);
                    break;
                case "D":
                    postDLCmd = "";
                    DoDnD(null);
                    break;
                case "O":
                    postDLCmd = "";
                    ResultsViewModel.Instance?.OpenContainingFolder();
                    break;
                case "R":
                    postDLCmd = "";
                    ReverseFile(true, isRegion());
                    break;
                case "S":
                    postDLCmd = "";
                    SpotToTrack();
                    break;
                case "T":
                    postDLCmd = "";
                    TaglistViewModel.Instance.AddTag();
                    break;
                case "X":
                    postDLCmd = "";
                    XferToPool();
                    break;
                // Unknown values are cleared, but a "Shift + " command is kept so the switch below
                // can run it.
                default:
                    if (postDLCmd == null || !postDLCmd.StartsWith("Shift + "))
                        postDLCmd = "";
                    break;
            }
        }

        // This switch runs whether or not the download is local, so Shift commands never wait for
        // the file. For example, "Shift + C" calls CopyFile with true right away, while a plain
        // "C" on a file that is not yet local matches neither switch and stays pending.
        switch (postDLCmd)
        {
            case "Shift + C":
                postDLCmd = "";
                CopyFile(null, null, true);
                return;
            case "Shift + X":
                postDLCmd = "";
                XferToPoolFromTag();
                return;
            case "Shift + S":
                postDLCmd = "";
                SpotToTrackFromTag();
                return;
        }
    }
}
