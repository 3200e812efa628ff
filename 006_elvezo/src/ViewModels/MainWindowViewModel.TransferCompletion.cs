/*
 * Finishes each file of a transfer once its audio has been written. ProcessingPerFileFinished may
 * first restore the source's channel-layout header or reverse the result. It then copies metadata
 * from the source file, or from the database row chosen by the tag's id, into the output: extra
 * chunks, cue, LIST, smpl, BEXT, iXML and ID3 for WAV or AIFF outputs, and Vorbis comments and
 * cover art for FLAC outputs. UI updates such as transfer history, tag check marks and progress
 * text are posted to RxApp.MainThreadScheduler. DestroyTransferring resets the transfer flags,
 * restores playback and VST bypass settings, and deletes a leftover file. ReversePostTransfer,
 * GetDragAppName and CreateTagModelFromSound are helpers that reverse a file with BASS_FX, derive
 * an editor's process name and build a TagModel from a result row.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Selection;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using elvezo;
using elvezo.Chunks;
using elvezo.Chunks.Writers;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.Models;
using elvezo.Services;
using elvezo.ViewModels;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Tools;
using CommunityToolkit.Mvvm.Input;
using Dock.Avalonia.Controls;
using Dock.Model.Controls;
using Dock.Model.Core;
using FlacLibSharp;
using FluentAvalonia.Core;
using Newtonsoft.Json;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using System.Threading;
using Un4seen.Bass;
using Un4seen.Bass.AddOn.Enc;
using Un4seen.Bass.AddOn.EncFlac;
using Un4seen.Bass.AddOn.Fx;
using Timer = System.Timers.Timer;
using Win32Exceptions = System.ComponentModel.Win32Exception;

namespace elvezo.ViewModels
{
    public partial class MainWindowViewModel : ReactiveObject
    {
        /// <summary>
        /// These pairs attach and detach handlers on the shared _fileSystemWatcher's Created,
        /// Deleted and Renamed events. Under standard .NET event rules, a handler added twice runs
        /// twice, and each remove detaches only one copy, so every add needs its own matching
        /// remove.
        /// </summary>
        private void AddFileCreatedHandler(FileSystemEventHandler h) => (_fileSystemWatcher.Created) += (h);
        private void RemoveFileCreatedHandler(FileSystemEventHandler h) => (_fileSystemWatcher.Created) -= (h);
        private void AddFileDeletedHandler(FileSystemEventHandler h) => (_fileSystemWatcher.Deleted) += (h);
        private void RemoveFileDeletedHandler(FileSystemEventHandler h) => (_fileSystemWatcher.Deleted) -= (h);
        private void AddFileRenamedHandler(RenamedEventHandler h) => (_fileSystemWatcher.Renamed) += (h);
        private void RemoveFileRenamedHandler(RenamedEventHandler h) => (_fileSystemWatcher.Renamed) -= (h);
        
 
private static readonly IntPtr HWND_TOP = new IntPtr(0);
        /// <summary>
        /// One static HttpClient is shared by every instance of this view model rather than being
        /// created per request.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();
        private static string _cachedPythonPath = null;
        /// <summary>
        /// With an initial and maximum count of 1, at most one caller can hold this semaphore at a
        /// time.
        /// </summary>
        private static readonly SemaphoreSlim _resolveApiSemaphore = new SemaphoreSlim(1, 1);

 public static Mutex NuendoLockInput = new Mutex();
 public static string NuendoProject = "";
 public static Mutex ReaperLockInput = new Mutex();
 public static Mutex PProLockInput = new Mutex();

 /// <summary>
 /// Runs the post-write steps for one transferred item. writerData supplies the tag, source and
 /// output paths, channel count and sample rate; pTransferInfo supplies the queue used for progress
 /// and the bFromTagList flag. Metadata failures inside the main try block are logged and do not
 /// stop the progress update. Only the two early returns in the FLAC branch skip both the history
 /// step and the progress step.
 /// </summary>
 public void ProcessingPerFileFinished(WriterData writerData, TransferInfo pTransferInfo, string outputPath) //OnTransferWorkerCompleted
        {
     TagModel tag = writerData.currentProcessedItem;
     string SourcePath = writerData.SourcePath;

     // path starts as the writer's output and may be replaced by a reversed copy below. Every
     // later metadata step, filesDrag and the history entry use whatever value path holds at that
     // point.
     string path = outputPath;
     string description = tag.description;


            // Restore the source's fmt chunk when the output's channel order is not the standard one
            // and the channels were passed through unchanged.
            bool bHasChannelOrderIssue = false;
            // The comparison only runs when the output already exists, and the parser is disposed
            // straight after the check.
            using (ChunkParser sourceParser = new ChunkParser())
            {
                if (File.Exists(writerData.OutputPath))
                {
                    bHasChannelOrderIssue = sourceParser.IsNotNormalChannelOrder(writerData.OutputPath, writerData.SourcePath);
                }
            }

            // Extracted, summed-to-mono and soloed items are excluded, because their channel
            // layout was deliberately changed and no longer matches the source.
            if (bHasChannelOrderIssue && !tag.isExtracted && !tag.isSummed2Mono && tag.solo == 0)
            {
                // Besides the option, the header is only replaced for non-FLAC outputs with more
                // than two channels, no downmix, and a channel count equal to the source item's.
                // For example, a 6-channel source written as 6 channels qualifies, but the same
                // source folded to stereo does not.
                if (elvezoOptions.Instance!.MetadataUCSOption.IsFMTTransfer
                    && !Utils.isFlacFile(writerData.OutputPath)
                    && writerData.ChannelCount > 2
                    && !IsDmixMono
                    && !IsDmixStereo
                    && writerData.currentProcessedItem.channels == writerData.ChannelCount)
                {
                    Utils.WaveHeaderReplaceExtra(writerData.SourcePath, writerData.OutputPath);
                }
            }


            // isLocalCloud tells the BEXT and iXML writers whether a cached copy of the source
            // exists in appDataCloud under the source's file name.
            string CueUCSPath = Path.Combine(appDataCloud, Path.GetFileName(SourcePath));
     isLocalCloud = Helper.Utils.DetermineLocalCloud(CueUCSPath);

     // On the Spot tab the region flag comes from the tag itself. Elsewhere it comes from the
     // current selection through isRegion().
     bool bRegion = false;
     if (TabState == TabStateEnum.Spot)
            {
         bRegion = tag.isReversedRegion;
     }
     else
     {
         bRegion = isRegion();
     }

     //if in editor do after editor is open
     if (bReverseAfterCopy & bRegion)
     {
         Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
         {
             ReverseRegion(path, true);
         });
     }

            // The whole output is reversed only when direction is set and exactly one file is
            // queued for spotting.
            if (InfoStripViewModel.Instance.IsDirection && filesToSpot.Count == 1)
            {
                // ReversePostTransfer returns a new temp path, or the original path if reversing
                // failed.
                path = ReversePostTransfer(path);
                string destPath = Path.Combine(strTransferPath, Path.GetFileName(path));
                try
                {
                    File.Copy(path, destPath, true);
                    // path moves to the transfer folder only when the copy succeeds. On failure,
                    // the reversed temp file is used from here on.
                    path = destPath;
                }
                catch (Exception ex)
                {
                    Helper.Utils.DeepLogWrite($"ReversePostTransfer: Failed to copy to Transfer path: {ex.Message}");
                }

                // The spot queue is replaced with the single final path, so spotting picks up the
                // reversed file instead of the deleted one.
                filesToSpot.Clear();
                filesToSpot.Enqueue(path);
            }

            filesDrag.Add(path);
            // For paths containing .st, a trailing channel suffix is removed from the description.
            // For example, "Door slam.L" becomes "Door slam". The Replace calls remove every .R,
            // .r, .L and .l in the text, not only the trailing one.
            if (path.ToLower().Contains(".st"))
            {
                if (description.ToLower().EndsWith(".r") || description.ToLower().EndsWith(".l"))
                {
                    description = description.Replace(".R", "").Replace(".r", "");
                    description = description.Replace(".L", "").Replace(".l", "");
                }
            }

            // sqlID is the database row used by every FillFromResults call below and by the
            // history lookup.
            long sqlID = tag.id;
            try
            {
                // WAV and AIFF outputs go through the chunk writers, and FLAC outputs go through
                // Vorbis comments. Other formats get no metadata here, but still reach the history
                // and progress steps.
                if (Utils.isWaveFile(path) || Utils.isAiffFile(path))     // Is a .WAV file
                {
                   
                    // Regions skip the extra-chunk copy. A whole file gets it when any of the
                    // other, SNDM or NMIX options is on and the source is WAV.
                    if (!tag.IsRegion())
                    {
                        if (elvezoOptions.Instance!.MetadataUCSOption.IsOtherTransfer || elvezoOptions.Instance!.MetadataUCSOption.IsSNDMTransfer || elvezoOptions.Instance!.MetadataUCSOption.IsNMIXTransfer)
                        {
                            if (Utils.isWaveFile(writerData.SourcePath))
                            {
                                using (OtherChunkWriter cueOtherChunk = new OtherChunkWriter(writerData.SourcePath, path))
                                {
                                    // open and close to copy in
                                };
                            }
                        }
                    }

                    // Cue, LIST and smpl chunks are read from the source first and written to the
                    // output afterwards. Regions are excluded from this step.
                    if (!tag.IsRegion() && elvezoOptions.Instance!.MetadataUCSOption.IsCUETransfer)
                    {
                        // Read source chunks, then write to converted file.
                        CueChunk cue = null;
                        
                        LISTChunk? bradavan = null;
                        SMPLChunk? sampler = null;
                        using (CueTransferWriter cueTransferWriter = new CueTransferWriter())
                        {
                            // If the source cannot be opened, all three stay null and nothing is
                            // written to the output.
                            if (cueTransferWriter.Open(SourcePath))
                            {
                                cue = cueTransferWriter.Cue;
                                bradavan = cueTransferWriter.Bradavan;
                                sampler = cueTransferWriter.Smpl;
                            }
                        }

                        if (cue != null || sampler != null)
                        {
                            using (CueTransferWriter cueTransferWriter2 = new CueTransferWriter())
                            {
                                if (cueTransferWriter2.Open(path))
                                {
                                    // speedScale is the source rate divided by the pitch-adjusted
                                    // frequency. For example, 48000 / 48000 gives 1.0 when the
                                    // slider leaves the pitch unchanged, and 48000 / 24000 gives
                                    // 2.0 for a frequency halved by the slider.
                                    float freqReal = calcRealFreqFromPitchSliderValue(tag.sample_rate, (int)PitchSliderViewModel.Instance.sliderPitch);
									double speedScale = tag.sample_rate / (double)freqReal;

									// Positions are rescaled only when the output rate differs
									// from the source or pitch changed the speed. ratio is output
									// rate over source rate. For example, 48000 to 96000 with
									// speedScale 1.0 gives a factor of 2, so a cue at sample 1000
									// moves to 2000.
									if (writerData.SampleRate != tag.sample_rate || speedScale != 1.0)
                                    {
                                        double ratio = writerData.SampleRate / (double)tag.sample_rate;
                                        if (cue != null && cue.CuePoints.Count > 0)
                                        {
                                            // Each cue point is copied out, its four offsets are
                                            // scaled by ratio*speedScale and rounded with
                                            // Convert.ToInt32, and the point is assigned back into
                                            // the list.
                                            for (int x = 0; x < cue.CuePoints.Count; x++)
                                            {
                                                var cuePoint = cue.CuePoints[x];
                                                cuePoint.dwChunkStart = Convert.ToInt32(ratio * speedScale * cuePoint.dwChunkStart);
                                                cuePoint.dwBlockStart = Convert.ToInt32(ratio * speedScale * cuePoint.dwBlockStart);
                                                cuePoint.dwPosition = Convert.ToInt32(ratio * speedScale * cuePoint.dwPosition);
                                                cuePoint.dwSampleOffset = Convert.ToInt32(ratio * speedScale * cuePoint.dwSampleOffset);
                                                cue.CuePoints[x] = cuePoint;
                                            }
                                            // Rebuild runs once, after every point has been
                                            // updated.
                                            cue.Rebuild();
                                        }
                                        // Only a LIST whose inner text starts with adtl is
                                        // rescaled, using the same ratio and speed factor as the
                                        // cue points.
                                        if (bradavan != null && bradavan.InnerText.StartsWith("adtl"))
                                        {
                                            bradavan.Rebuild(ratio, speedScale);
                                        }
                                        // smpl is also given the new output sample rate, not just
                                        // the scaling factors.
                                        if (sampler != null)
                                        {
                                            sampler.Rebuild(writerData.SampleRate, ratio, speedScale);
                                        }
                                    }
                                    
                                    // An INFO-type LIST is dropped here, so Write receives null
                                    // for it and only cue and smpl go through this writer in that
                                    // case.
                                    if (bradavan != null && bradavan.InnerText.ToUpper().StartsWith("INFO"))
                                    {
                                        bradavan = null;
                                    }
                                    cueTransferWriter2.Write(cue, bradavan, sampler);
                                }
                            }
                        }
                    }

                    if (elvezoOptions.Instance!.MetadataUCSOption.IsBextTransfer)
                    {
                        BextChunk? bext = null;
                        
                        // Remote https sources and sources that are not WAV or AIFF take the else
                        // branch, which builds BEXT from the database row instead of the source
                        // file.
                        if (!SourcePath.StartsWith("https://") && (Utils.isWaveFile(SourcePath) || Utils.isAiffFile(SourcePath)))
                        {
                                using (BextTransferWriter bextTransferWriter = new BextTransferWriter(isLocalCloud))
                                {
                                    // A source that opens but has no BEXT gets an empty chunk. A
                                    // source that fails to open also gets an empty chunk, which
                                    // the writer treats as blank.
                                    if (bextTransferWriter.Open(SourcePath))
                                    {
                                        if (bextTransferWriter.Bext != null)
                                        {
                                            bext = new BextChunk(bextTransferWriter.Bext);
                                        }
                                        else
                                        {
                                            // INFO-chunk-only file, or no metadata at all
                                            bext = new BextChunk();
                                        }
                                    }
                                    else
                                    {
                                        bext = new BextChunk(); // blank if no bext- and need to id as such in writer
                                    }
                                }

                                // For a region, the time reference moves forward by the region
                                // start in samples. For example, a start of 2.0 s at 48000 Hz adds
                                // 96000 samples. A zero time reference is left untouched.
                                if (bext != null && tag.IsRegion())
                                {
                                    if (tag.startSec > 0)
                                    {
                                        // The 64-bit sample count is split across two 32-bit
                                        // fields. High 1 with low 0 means 4294967296, and the two
                                        // shifts below split the sum back the same way.
                                        long timeRef = (long)bext.TimeReferenceHigh << 32 | bext.TimeReferenceLow;
                                        if (timeRef > 0)
                                        {
                                            long deltaLength = (long)(tag.startSec * (double)tag.sample_rate + 0.5);
                                            timeRef += deltaLength;
                                            bext.TimeReferenceHigh = (UInt32)((timeRef >> 32) & 0xFFFFFFFF);
                                            bext.TimeReferenceLow = (UInt32)(timeRef & 0xFFFFFFFF);
                                        }
                                    }
                                }

                                using (BextTransferWriter bextParser = new BextTransferWriter(isLocalCloud))
                                {
                                    if (bextParser.Open(path))
                                    {
                                        bextParser.isId3Writeable = elvezoOptions.Instance!.MetadataUCSOption.IsID3Transfer;
                                        bextParser.isIxmlWriteable = elvezoOptions.Instance!.MetadataUCSOption.IsiXMLTransfer;

                                        // only calculate new si-time when frequency changes
                                        if (writerData.SampleRate != tag.sample_rate && bext != null)
                                        {
                                            // The time reference is scaled by output rate over
                                            // source rate and rounded. For example, 441000 at
                                            // 44100 Hz becomes 480000 at 48000 Hz. The result is
                                            // only recomputed when it was non-zero to begin with.
                                            long timeRef = (long)bext.TimeReferenceHigh << 32 | bext.TimeReferenceLow;
                                            if (timeRef > 0)
                                            {
                                                timeRef = Convert.ToInt64(writerData.SampleRate / (double)tag.sample_rate * timeRef + 0.5);
                                                // Rounding a very small reference can give 0, which
                                                // would read as having no reference, so it is
                                                // clamped to 1.
                                                if (timeRef == 0) { timeRef = 1; } //min timeRef since it cannot be zero
                                                bext.TimeReferenceHigh = (UInt32)((timeRef >> 32) & 0xFFFFFFFF);
                                                bext.TimeReferenceLow = (UInt32)(timeRef & 0xFFFFFFFF);
                                            }
                                        }
                                        if (tag.isExtracted)
                                        {
                                            // For extracted items, track names are stripped from
                                            // the description. The coding history is relabelled
                                            // only when it contains "elvezo injected" in any case,
                                            // though only the two exact spellings below are
                                            // replaced.
                                            string newDescription = StripTrackNames(bext.Description);
                                            bext.Description = newDescription;
                                            string newHistory = bext.CodingHistory;
                                            if (newHistory.ToLower().Contains("elvezo injected"))
                                            {
                                                newHistory = newHistory.Replace("elvezo Injected", "elvezo Extracted"); ;
                                                newHistory = newHistory.Replace("ElveZo Injected", "elvezo Extracted"); ;
                                                bext.CodingHistory = newHistory;
                                            }
                                        }

                                        // The detection only adds the NOTE= prefix when the
                                        // running target app or the drag editor name contains the
                                        // matched string. If no target app is found, the prefix is
                                        // never added.
                                        TargetAppModel? targetApp = GetTargetApp(CheckTargetAppRunning(false));
                                        string dragApp = GetDragAppName();
                                        if (targetApp != null)
                                        {
                                            if (targetApp.sTargetAppProc.ToLower().Contains("avidmediacomposer") || dragApp.ToLower().Contains("avidmediacomposer"))
                                            {
                                                // The prefix is added only once; a description that
                                                // already contains NOTE= is left as is.
                                                if (!bext!.Description.Contains("NOTE="))
                                                {
                                                    bext.Description = "bNOTE=" + bext.Description;
                                                    Helper.Utils.DeepLogWrite("bNOTE= added to BEXT written for Media Composer");
                                                }
                                            }
                                        }

                                        // The second argument is true when the output filename was
                                        // made unique or the item was changed.
                                        bextParser.Write(bext, writerData.IsFilenameDuplicated || writerData.IsChanged);
                                    }
                                }
                        }
                        else
                        {
                            using (BextTransferWriter bextTransferWriter = new BextTransferWriter(isLocalCloud))
                            {
                                if (bextTransferWriter.Open(path))
                                {
                                    // The BEXT fields come from the current database row for sqlID
                                    // rather than from the source file.
                                    bextTransferWriter.FillFromResults(sqlID); //gets current-row-from-sql-db values

                                    bextTransferWriter.Write((writerData.IsFilenameDuplicated || writerData.IsChanged));
                                }
                            }
                        }

                    }

                    if (elvezoOptions.Instance!.MetadataUCSOption.IsiXMLTransfer)
                    {
                        
                        // The default empty chunk is used when the source's iXML cannot be opened,
                        // so the output still gets database fields.
                        iXmlChunk ixml = new iXmlChunk();

                        using (iXMLTailWriter iXMLparser = new iXMLTailWriter(isLocalCloud))
                        {
                            if (iXMLparser.Open(SourcePath))
                            {
                                ixml = iXMLparser.GetiXml;
                            }
                        }
                        using (iXMLTailWriter iXMLparser2 = new iXMLTailWriter(isLocalCloud))
                        {
                            if (iXMLparser2.Open(path))
                            {
                                iXMLparser2.SetiXml(ixml);
                                iXMLparser2.isId3Writeable = elvezoOptions.Instance!.MetadataUCSOption.IsID3Transfer;
                                iXMLparser2.isBextWriteable = elvezoOptions.Instance!.MetadataUCSOption.IsBextTransfer;

                                // Database values are applied after the source iXML, so the row's
                                // values take precedence for any field it sets.
                                iXMLparser2.FillFromResults(sqlID);
                                // Only when the flag bit tested by this mask is set in Fields is
                                // the BWF time reference recomputed and written as a high and low
                                // pair.
                                if ((iXMLparser2.Fields & 68719476736UL) == 68719476736UL)
                                {
                                    // BWFTimeReferenceLow is converted to a time and multiplied by
                                    // the output frequency to give samples. For example, 10.0 at
                                    // 48000 Hz gives 480000, which is stored as high 0 and low
                                    // 480000.
                                    long timeRef = (long)(Utils.ConvertStringToTime(iXMLparser2.GetiXMLParameter(iXMLParameterType.BWFTimeReferenceLow)) * iXMLparser2.frequency() + 0.5);
                                    // As with BEXT, a region adds its start in samples, here at
                                    // the output frequency, and only when both the start and the
                                    // time reference are positive.
                                    if (tag.IsRegion())
                                    {
                                        if (tag.startSec > 0 && timeRef > 0)
                                        {
                                            long deltaLength = (long)(tag.startSec * iXMLparser2.frequency() + 0.5);
                                            timeRef += deltaLength;
                                        }
                                    }
                                    
                                    UInt32 high = (UInt32)((timeRef >> 32) & 0xFFFFFFFF);
                                    UInt32 low = (UInt32)(timeRef & 0xFFFFFFFF);
                                    iXMLparser2.SetiXMLParameter(iXMLParameterType.BWFTimeReferenceHigh, high.ToString());
                                    iXMLparser2.SetiXMLParameter(iXMLParameterType.BWFTimeReferenceLow, low.ToString());
                                }

                                // A changed file no longer matches its source, so a non-empty UMID
                                // is cleared.
                                if (writerData.IsChanged && (iXMLparser2.GetiXMLParameter(iXMLParameterType.BWFUmid) != ""))
                                {
                                    iXMLparser2.SetiXMLParameter(iXMLParameterType.BWFUmid, "");
                                }

                                //if source is an extracted, summed or soloed file, blank out these fields regardless of options
                                if (tag.isExtracted || tag.isSummed2Mono || tag.solo != 0)
                                {
                                    // Each field is only overwritten when it currently holds a
                                    // value.
                                    if (!string.IsNullOrEmpty(iXMLparser2.GetiXMLParameter(iXMLParameterType.STMediaTrackTitle)))
                                    {
                                        iXMLparser2.SetiXMLParameter(iXMLParameterType.STMediaTrackTitle, "");
                                    }
                                    if (!string.IsNullOrEmpty(iXMLparser2.GetiXMLParameter(iXMLParameterType.BWFTrackList)))
                                    {
                                        iXMLparser2.SetiXMLParameter(iXMLParameterType.BWFTrackList, "");
                                    }

                                }
                                if (tag.isExtracted)
                                {
                                    // Unlike the BEXT branch, StripTrackNames is also applied to
                                    // the coding history before the relabel check.
                                    string newDescription = StripTrackNames(iXMLparser2.GetiXMLParameter(iXMLParameterType.BWFDescription));
                                    iXMLparser2.SetiXMLParameter(iXMLParameterType.BWFDescription, newDescription);
                                    string newHistory = StripTrackNames(iXMLparser2.GetiXMLParameter(iXMLParameterType.BWFCodingHistory));
                                    if (newHistory.ToLower().Contains("elvezo injected"))
                                    {
                                        newHistory = newHistory.Replace("ElveZo Injected", "elvezo Extracted"); ;
                                        newHistory = newHistory.Replace("elvezo Injected", "elvezo Extracted"); ;
                                        iXMLparser2.SetiXMLParameter(iXMLParameterType.BWFCodingHistory, newHistory);
                                    }
                                }

                                // Write commits the changes, and Clear resets the parser before it
                                // is disposed.
                                iXMLparser2.Write();
                                iXMLparser2.Clear();
                                
                            }
                        }
                    }

                    // The source's index and cover-art flag are read first, so that cover art is
                    // copied even when ID3 transfer is off.
                    bool bHasCoverArt = false;
                    string sSourceIndex = "";
                    if (!string.IsNullOrEmpty(writerData.SourcePath) && File.Exists(writerData.SourcePath))
                    {
                        using (ID3ChunkWriter sourceID3Writer = new ID3ChunkWriter(writerData.SourcePath))
                        {
                            sSourceIndex = sourceID3Writer.Index;
                            bHasCoverArt = sourceID3Writer.HasCoverArt();
                        }
                    }

                    // With the ID3 option off, only the cover art is copied. With it on, the
                    // database fields, the source index and the cross-chunk flags are set as well.
                    if (elvezoOptions.Instance!.MetadataUCSOption.IsID3Transfer || bHasCoverArt)
                    {
                        using (ID3ChunkWriter id3ChunkWriter = new ID3ChunkWriter(path))
                        {
                            if (elvezoOptions.Instance!.MetadataUCSOption.IsID3Transfer)
                            {
                                id3ChunkWriter.FillFromResults(sqlID, ResultsViewModel.Instance.SelectedSounds);
                                id3ChunkWriter.Index = sSourceIndex;
                                id3ChunkWriter.isIxmlWriteable = elvezoOptions.Instance!.MetadataUCSOption.IsiXMLTransfer;
                                id3ChunkWriter.isBextWriteable = elvezoOptions.Instance!.MetadataUCSOption.IsBextTransfer;
                            }
                            id3ChunkWriter.FillCoverArtFromSource(SourcePath);
                            id3ChunkWriter.Save();
                        }
                    }
                    if (elvezoOptions.Instance!.MetadataUCSOption.IsLISTTransfer)
                    {
                        // As with OtherChunkWriter, constructing and disposing the writer performs
                        // the copy from source to output.
                        using (LISTChunkWriter listChunkWriter = new LISTChunkWriter(writerData.SourcePath, path))
                        {
                            //open and close writes it
                        }
                    }
                }
                else if (Utils.isFlacFile(path))    // Is a .FLAC file
                {
                   // These defaults are kept for non-FLAC sources and for remote sources without a
                   // local cache. In that case, the writer gets an empty comment and null
                   // metadata.
                   VorbisComment? inVorbisComment = new VorbisComment();
                    List<MetadataBlock>? sourceMetadata = null;
                    if (Utils.isFlacFile(SourcePath)) 
                         {
                        // For remote sources, the metadata is read from the copy cached in
                        // appDataCloud, and only when that cached copy exists.
                        if (SourcePath.StartsWith("http"))
                        {
                            string CueSourcePath = Path.Combine(appDataCloud, Path.GetFileName(SourcePath));
                            if (Helper.Utils.DetermineLocalCloud(CueSourcePath)) 
                            {
                                using (var flacFile = new FlacFile(CueSourcePath))
                                {
                                    sourceMetadata = flacFile.Metadata.ToList();
                                }
                                using (FLACVorbisCommentWriter inFLAC = new FLACVorbisCommentWriter())
                                {
                                    if (inFLAC.Open(CueSourcePath))
                                    {
                                        inVorbisComment = inFLAC.VorbisComment;
                                    }
                                }
                               
                            }
                        }
                        else 
                        {
                            using (var flacFile = new FlacFile(SourcePath))
                            {
                                sourceMetadata = flacFile.Metadata.ToList();
                            }
                            using (FLACVorbisCommentWriter inFLAC = new FLACVorbisCommentWriter())
                            {
                                if (inFLAC.Open(SourcePath))
                                {
                                    inVorbisComment = inFLAC.VorbisComment;
                                }
                            }
                        }
                        
                    }

                    using (FLACVorbisCommentWriter outFlac = new FLACVorbisCommentWriter()) // write Vorbisc fields to flac
                    {
                        // Both returns leave the whole method, so this file gets no history entry
                        // and no progress update.
                        if (!File.Exists(path)) // FLAC encoding failure - file does not exist
                        {
                            return;
                        }
                        if (outFlac.Open(path))
                        {
                            outFlac.FillFromResults(sqlID);
                            // A failed Vorbis write also ends processing of this file early.
                            if (!outFlac.Write(inVorbisComment, sourceMetadata, writerData.IsChanged))
                            {
                                return;
                            }
                        }
                    }

                    // Cover art from a WAV, AIFF or MP3 source is written into the FLAC output,
                    // using the cached copy for remote sources.
                    if (Utils.isWaveFile(SourcePath) || Utils.isAiffFile(SourcePath) || Utils.isMP3File(SourcePath))
                    {
                        if (SourcePath.StartsWith("http"))
                        {
                            string CueSourcePath = Path.Combine(appDataCloud, Path.GetFileName(SourcePath));
                            if (Helper.Utils.DetermineLocalCloud(CueSourcePath))
                            {
                                Utils.ID3SetCoverImageFromSource(CueSourcePath, path); //in Utils - contains ID3ChunkWriter
                            }
                        }
                        else
                        {
                            Utils.ID3SetCoverImageFromSource(SourcePath, path); //in Utils - contains ID3ChunkWriter
                        }
                    }
                    
                }

                // History and tag check updates touch view-model collections, so they are posted
                // to the main-thread scheduler. This lambda runs after the surrounding try block
                // has already finished.
                Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                {
                    // Outside Spot mode, and when the item did not come from the tag list, the
                    // history entry is rebuilt from the matching results row.
                    if (TabState != TabStateEnum.Spot && !pTransferInfo.bFromTagList)
                    {
                        long sqlIDlookup = -1;
                        SoundViewModel? selectedSound = null;
                        // This is a linear search of SoundTable by id that stops at the first
                        // match. Without a match, selectedSound stays null and no history entry is
                        // added.
                        foreach (SoundViewModel sound in ResultsViewModel.Instance.SoundTable)
                        {
                            sqlIDlookup = Convert.ToInt64(sound.id.ToString());
                            if (sqlIDlookup == sqlID)
                            {
                                selectedSound = sound;
                                break;
                            }
                        }

                        if (sqlIDlookup != -1 && !tag.isFalseModel && selectedSound != null)
                        {
                            // The copy takes path, size, rate and category details from the
                            // results row. The full path is the row's path on macOS and folder
                            // plus filename elsewhere. isChecked is set so the entry shows as
                            // transferred.
                            elvezo.Model.TagModel checkedModel = new elvezo.Model.TagModel(tag)
                            {
                                id = selectedSound.id!.Value,
                                sFullPath = Helper.Utils.IsMacOS() ? selectedSound.path : Path.Combine(selectedSound.folder, selectedSound.filename),
                                folder = selectedSound.folder,
                                outputFilename = tag.outputFilename,
                                sFilename = selectedSound.filename,
                                length = (double)selectedSound.length!.Value,
                                channels = (int)selectedSound.channels!.Value,
                                description = selectedSound.description,
                                category = selectedSound.category,
                                subcategory = selectedSound.subcategory,
                                sample_rate = (int)selectedSound.sample_rate!.Value,
                                directory = selectedSound.directory,
                                isChecked = true
                            };

                            NodeTreeViewModel.Instance.AddXferHistory(checkedModel);
                        }
                    }
            else if (!tag.isFalseModel)
            {
                // When a region reversal is pending, marking the tag is skipped and the tag is not
                // added to history.
                if (bReverseAfterCopy & bRegion)
                {
                    return;
                }
                tag.isChecked = true;
                // Every TagViewModel sharing this tagId is marked checked, so duplicates in the
                // list stay in sync.
                foreach (TagViewModel t in TaglistViewModel.Instance.TagChildren)
                {
                    if (tag.tagId == t.TagModel.tagId)
                    {
                        t.IsChecked = tag.isChecked;
                    }
                }
                NodeTreeViewModel.Instance.AddXferHistory(tag);
            }
                });


}
            catch (Exception err)
            {
                // Any metadata or scheduling failure is logged with its full stack. Execution
                // continues to the progress update.
                Utils.LogWrite(Helper.LogEventType.Error, "ProcessingPerFileFinished: failed to write: " + err.ToString());
            }

     // currentRecord is the total minus what is left in the queue. For example, 5 files with 3
     // still queued shows "Copying File...2 of 5".
     int recordCount = pTransferInfo.nfilesToTransfer;
     int currentRecord = recordCount - pTransferInfo.filesToTransfer.Count;

     Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
            {
         // The info bar may be absent, in which case no progress text is shown.
         if (pTransferInfo.infoBar != null)
                {
             pTransferInfo.infoBar.ProgressText = "Copying File..." + currentRecord.ToString() + " of " + recordCount.ToString(); ;
         }
     });
}

#region 
        /// <summary>
        /// Reverses filePath into a uniquely named _Rvrs.wav file in appDataTemp and deletes the
        /// input on success. On a missing file, a failed reverse stream or an exception, it returns
        /// filePath unchanged and leaves that file in place.
        /// </summary>
        private string ReversePostTransfer(string filePath)
        {

            bool renamed = false;
            string reversedOutputPath = Path.Combine(Instance.appDataTemp,
                              Path.GetFileNameWithoutExtension(filePath)
                            + "_Rvrs.wav");
            // The unique name avoids overwriting an earlier reversed file. The renamed flag it
            // reports is not used here.
            reversedOutputPath = NewNameUtil.CreateUniqueFilename(reversedOutputPath, iSoloed, bIsAnyChannelMuted(), out renamed);
            Helper.Utils.DeepLogWrite($"ReversePostTransfer: input={filePath}, output={reversedOutputPath}");
            
            const int buffSize = 20000;
            byte[] buffer = new byte[buffSize];

            try
            {
                
                // Verify input file exists
                if (!File.Exists(filePath))
                {
                    Utils.SetMark("Reverse Error:  File Missing");
                    return filePath; // Return original if reverse fails
                }

                // The source is opened as a decode-only stream. If opening fails, inStream is 0
                // and the reverse stream below also fails, which leads to the else branch.
                int inStream = Bass.BASS_StreamCreateFile(filePath, 0, 0, BASSFlag.BASS_STREAM_DECODE);
                int srcStream = inStream;
                // BASS_FX_FREESOURCE ties the source stream's lifetime to the reverse stream, so
                // freeing inStream later also frees the source.
                inStream = BassFx.BASS_FX_ReverseCreate(inStream, 1f, BASSFlag.BASS_STREAM_DECODE | BASSFlag.BASS_FX_FREESOURCE);

                if (inStream != 0)
                {
                    // BASS_ENCODE_AUTOFREE stops the PCM encoder when its channel is freed, so the
                    // StreamFree below also closes the output file.
                    BassEnc.BASS_Encode_Start(inStream, reversedOutputPath, BASSEncode.BASS_ENCODE_PCM | BASSEncode.BASS_ENCODE_AUTOFREE, null, IntPtr.Zero);

                    // Pulling decoded data is what drives the encoder. The loop runs until
                    // BASS_ChannelGetData returns -1 at the end of the stream or on an error.
                    do { } while (Bass.BASS_ChannelGetData(inStream, buffer, buffSize) != -1);
                    Bass.BASS_StreamFree(inStream);

                }
                else
                {
                    // Only the source stream needs freeing here, since the reverse stream was
                    // never created.
                    if (srcStream != 0) Bass.BASS_StreamFree(srcStream);
                    return filePath; // Return original if reverse fails
                }
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Exception, "Reversing Processing Error: " + ex.Message);
                Utils.SetMark("Reversing Processing Error:");
                return filePath; // Return original if an unexpected error occurs
            }
           
            try
            {
              
                // The original is deleted only after a successful reverse. If the delete fails,
                // the reversed path is still returned.
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                    Helper.Utils.DeepLogWrite($"ReversePostTransfer: Deleted pre-reverse file: {filePath}");
                }
            }
            catch (Exception ex)
            {
                Helper.Utils.DeepLogWrite($"ReversePostTransfer: Failed to delete pre-reverse file: {filePath}, Error: {ex.Message}");
                Utils.SetMark("Reversing Cleanup Error:");
            }

            return reversedOutputPath;
        }


        /// <summary>
        /// Returns the file name, without extension, of the primary wave editor, or of the
        /// secondary one when editorNum is 2. It returns an empty string when that editor's path is
        /// not set.
        /// </summary>
        public string GetDragAppName()
        {
            string dragAppPath = elvezoOptions.Instance!.TargetAppsOption.PrimaryWaveEditorPath;
            if (editorNum == 2)
            {
                dragAppPath = elvezoOptions.Instance!.TargetAppsOption.SecondaryWaveEditorPath;
            }
            if (dragAppPath == null || dragAppPath.Length == 0)
            {
                switch (editorNum)
                {
                    case 2: return "";
                    default: return "";
                }
                
            }
            // On macOS the configured path is an app bundle, so the executable inside it is named.
            // For example, /Applications/Editor.app becomes
            // /Applications/Editor.app/Contents/MacOS/Editor, which yields "Editor". A Windows
            // path such as C:\Apps\Editor.exe also yields "Editor".
            if (Helper.Utils.IsMacOS())
                    {
         dragAppPath = Path.Combine(dragAppPath, "Contents", "MacOS", Path.GetFileNameWithoutExtension(dragAppPath));
     }

     return Path.GetFileNameWithoutExtension(dragAppPath);
}


        /// <summary>
        /// Resets the copy-processing, first-process and reverse-after-copy flags, reopens the
        /// export folder, and restores the BASS resampling quality and pitch settings. It stops
        /// playback, deletes lastWritePath if given, and restores both monitor VST bypass states
        /// from the values saved in _originalMonitor1Bypass and _originalMonitor2Bypass.
        /// </summary>
        public void DestroyTransferring(string lastWritePath)
        {
         IsCopyProcessing = false;
         bFirstProcess = false;
 bReverseAfterCopy = false;
 
 // open new export folder for query //
 if (LibExportName.Length > 0 && System.IO.Directory.Exists(Instance.strTransferPath + "\\" +LibExportName))
 {
     // The export folder path is joined with a backslash and shown in explorer.exe with that
     // folder selected. This step runs only when an export name is set and the folder exists.
     System.Diagnostics.Process.Start("explorer.exe", string.Format("/select, \"{0}\"", Instance.strTransferPath + "\\"+LibExportName));
 }
 // The sample-rate conversion quality is set back to the playback quality from the audio options.
 Bass.BASS_SetConfig(BASSConfig.BASS_CONFIG_SRC, _AudioOption.IdxPlaybackQuality);
            // Request pitch/speed reapply before restarting playback
  if (PitchSliderViewModel.Instance != null)
            {
     // The pitch slider is flagged so that pitch and speed are applied again when playback
     // restarts.
     PitchSliderViewModel.Instance.ReapplyPitchAfterTransfer = true;
 }
            // Stop playback immediately
            soundPlayer.Stop();
            soundPlayer.ZeroStreams();
 if (lastWritePath != "")
 {
                try
                {
                    // The file is deleted only after BASS is shut down and a two-second pause. A
                    // failure in either step is recorded as a mark and not rethrown.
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
                lastWritePath= "";
 }

            // Restore VST bypass states
            if (ProcessViewModel.Instance.Monitor1VST != null)
            {
                // Each monitor's bypass is restored only if that monitor has a VST loaded.
                ProcessViewModel.Instance.Monitor1VST.chkBypassVSTActive = _originalMonitor1Bypass;
            }
            if (ProcessViewModel.Instance.Monitor2VST != null)
            {
                ProcessViewModel.Instance.Monitor2VST.chkBypassVSTActive = _originalMonitor2Bypass;
            }
}

/// <summary>
/// Encodes sourcePath to a 16-bit FLAC at destPath with the given compression level. A start
/// failure only writes the BASS error code to the console, but the stream is still stopped and
/// freed afterwards.
/// </summary>
public void TestFlacWriting(string sourcePath, string destPath, int compressionLevel)
        {
            byte[] buffer = new byte[10000];
            int hstream = Bass.BASS_StreamCreateFile(sourcePath, 0, 0, BASSFlag.BASS_STREAM_DECODE);

            // For example, a level of 5 produces the option string --compression-level-5.
            string flacOptions = string.Format("--compression-level-{0}", compressionLevel);

            int encoder;
            encoder = BassEnc_Flac.BASS_Encode_FLAC_StartFile(hstream, flacOptions, BASSEncode.BASS_ENCODE_FP_16BIT, destPath);
            if (encoder == 0)
            {
                BASSError error = Bass.BASS_ErrorGetCode();
                Console.WriteLine("BASS_Encode_FLAC_StartFile error: {0}", error);
            }
            else
            {
                // As in ReversePostTransfer, pulling data through the decode stream feeds the
                // encoder until GetData returns -1.
                do { } while (Bass.BASS_ChannelGetData(hstream, buffer, buffer.Length) != -1);
            }

            BassEnc.BASS_Encode_Stop(hstream);
            Bass.BASS_StreamFree(hstream);
        }
#endregion

 
 /// <summary>
 /// Builds a TagModel for one results row from a clone of the current TagModel, overriding
 /// identity, path, split, channel and extraction fields with the arguments. Pitch and speed are
 /// taken from the player at the time of the call.
 /// </summary>
 private TagModel CreateTagModelFromSound(
    SoundViewModel sound,
    int tagId,
    string path,
    string filename,
    string sFolder,
    bool isSplit,
    int splitCount,
    string[] splitPaths,
    int channels,
    int[] extractedChannels,
    int extractedChanNum,
    bool isFalseModel,
    bool? isExtracted,
    int? solo,
    bool bSingleSelected)
{
    var model = TagModel.Clone();
    // Null values from the row fall back to fixed defaults: id 0, length 0, sample rate 48000, bit
    // depth 16 and sync point 0.
    model.id = sound.id ?? 0;
    model.tagId = tagId;
    model.sFullPath = path;
    model.sFilename = filename;
    model.folder = sFolder;
    model.length = sound.length ?? 0;
    model.channels = channels;
    model.description = sound.description;
    model.category = sound.category;
    model.subcategory = sound.subcategory;
    model.sample_rate = (int)(sound.sample_rate ?? 48000);
    model.bit_depth = (int)(sound.bit_depth ?? 16);
    model.comments = sound.comments;
    model.sync_point = sound.sync_point ?? 0;
    model.trackTitle = sound.track_title;
    model.is_split = sound.is_split;
    model.is_cloudpack = (long?)sound.is_cloudpack;
    model.isSplitFiles = isSplit;
    // splitCount is forced to 0 unless the item is split, whatever count was passed in.
    model.splitCount = isSplit ? splitCount : 0;
    model.splitPaths = splitPaths;
    model.extractedChannels = extractedChannels;
    model.extractedChanNum = extractedChanNum;
    model.isFalseModel = isFalseModel;
    // A null isExtracted or solo keeps the value already present in the clone rather than
    // resetting it.
    model.isExtracted = isExtracted ?? model.isExtracted;
    model.solo = solo ?? model.solo;
    model.pitch = soundPlayer.Pitch;
    model.speed = soundPlayer.Speed;

    // With more than one sound selected, the processing flags copied from the clone are cleared:
    // summing, downmix, reverse, zoom and the yellow marker. This keeps settings made for a single
    // sound from carrying over.
    if (!bSingleSelected)
    {
        model.isSummed2Mono = false;
        model.isDMixMono = false;
        model.isDMixStereo = false;
        model.isReversed = false;
        model.isZoomed = false;
        model.mrkYellowVisible = false;
    }

    return model;
}

    }
}
