/*
 * Sends queued audio files to a DAW session, either as one spot command per file or as a single
 * batch transfer. SpotNuendo and SpotReaper drain the same set of parallel queues in lockstep, one
 * entry per file. For each file they open a BASS decode stream to turn the tag's byte positions
 * into seconds, scale those by pitch, transfer rate and channel layout, and send one tab-separated
 * command through a Permission call. XferToReaper instead joins every queued path into a single
 * command. The remaining methods resolve the target app, check that a plugin or process is
 * present, and talk to the Reaper named pipe under the ReaperLockInput mutex.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using elvezo.Models;
using elvezo.Models.Options;
using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.Helper;
using elvezo.Permission;
using elvezo.Views;
using DynamicData.Binding;
using ReactiveUI;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Serialization;
using Un4seen.Bass;
using Un4seen.Bass.Misc;
using Application = Avalonia.Application;
using DialogResult = FluentAvalonia.UI.Controls.ContentDialogResult;
using FluentAvalonia.UI.Controls;
using Dock.Model.Controls;

namespace elvezo.ViewModels
{
    public partial class MainWindowViewModel : ReactiveObject
    {
        /// <summary>
        /// Spots each queued file into Nuendo/Cubase with one "insert file" command per file and
        /// returns whether the last command sent reported success; earlier failures are overwritten
        /// by later results.
        /// </summary>
        private bool SpotNuendo()
        {
            bool bSuccess = false;

            // Set from filesToSpot before any dequeue, so it starts at the full batch size.
            int filesRemaining = filesToSpot.Count;

            // Track index and timeline start carry over between files: in-line mode advances the
            // start time, otherwise each file goes to the next track index.
            int iAudioTrack_index = 0;
            double dAudioStart_seconds = 0.0;
            string sPath_temp;
            string sFile_description;
            double dSyncPoint_seconds;
            int nChannelsToSpot;
            int nSrToSpot;

            TargetAppsOption targetAppsOption = elvezoOptions.Instance.TargetAppsOption;
            bool isSpotWithHandles = targetAppsOption.IsSpotWithHandles;

            // The loop is driven by filesToReferenceForSpot, and every pass dequeues one entry
            // from each of the six parallel queues, so they must all hold at least as many entries
            // and stay in the same order.
            while (filesToReferenceForSpot.Count > 0)
            {
                TagModel tagModelToSpot = filesToReferenceForSpot.Dequeue();
                string sDescription = descriptionsToSpot.Dequeue();
                int transfer_sr = GetTransferSampleRate(tagModelToSpot.sample_rate);
                sFile_description = Utils.RemoveDiacritics(sDescription);
                sPath_temp = filesToSpot.Dequeue();
                dSyncPoint_seconds = syncPointToSpot.Dequeue();
                nChannelsToSpot = channelsToSpot.Dequeue();
                nSrToSpot = (int)sampleRateToSpot.Dequeue();

                // The decode-only stream is opened just to convert byte positions to seconds and
                // read the length; it is freed once the timing has been worked out.
                int inHandle = Bass.BASS_StreamCreateFile(sPath_temp, 0, 0, BASSFlag.BASS_STREAM_DECODE);

                Double dSyncPointOffset = 0;
                // The sync point value is cast to int before the multiplication and multiplied by
                // channels × 2, so it is used as a frame count at two bytes per sample; for
                // example 1000 on a stereo file gives byte position 4000.
                if (IsUltra)
                {
                    dSyncPointOffset = Bass.BASS_ChannelBytes2Seconds(inHandle, (int)dSyncPoint_seconds * (nChannelsToSpot * 2));
                }

                Double trackLength = Bass.BASS_ChannelBytes2Seconds(inHandle, Bass.BASS_ChannelGetLength(inHandle));

                // With this option off, the region name sent is the file name without extension,
                // replacing the cleaned description.
                if (!targetAppsOption.IsUseDescriptionForRegionName)
                {
                    sFile_description = Path.GetFileNameWithoutExtension(sPath_temp);
                }

                // zoomStartBytes and zoomEndBytes mark the selected region in the stream; the
                // length is taken from the unrounded values before both ends are rounded to two
                // decimals.
                double dZoomStart_seconds = Bass.BASS_ChannelBytes2Seconds(inHandle, tagModelToSpot.zoomStartBytes);
                double dZoomEnd_seconds   = Bass.BASS_ChannelBytes2Seconds(inHandle, tagModelToSpot.zoomEndBytes);
                double dZoomLen_seconds   = dZoomEnd_seconds - dZoomStart_seconds;

                dZoomStart_seconds = Math.Round(dZoomStart_seconds, 2);
                dZoomEnd_seconds   = Math.Round(dZoomEnd_seconds, 2);

                // ── Force Ref (from context menu "Ref." button) ───────────────
                if (isForceRef && tagModelToSpot.IsRegion())
                {
                    // Force Ref keeps the region start and length exactly as BASS converted them
                    // and skips all pitch, rate and channel scaling.
                    Utils.DeepLogWrite("SpotNuendo: Spot Ref.");
                }
                else
                if (isSpotWithHandles && targetAppsOption.IdxSpotWithHandles == 0 && tagModelToSpot.IsRegion())
                {
                    // Handle index 0 spots the selected region with no handle; both start and
                    // length are scaled by PitchRatio and by FileRatio so they match the file as
                    // it was transferred.
                    double fileRatio = FileRatio(tagModelToSpot);
                    dZoomStart_seconds = PitchRatio(dZoomStart_seconds, tagModelToSpot) * fileRatio;
                    dZoomLen_seconds = PitchRatio(dZoomLen_seconds, tagModelToSpot)* fileRatio;

                    // Downmix to stereo scales by 2/channels, e.g. a 12 s length on a 6-channel
                    // file becomes 12 / 6 × 2 = 4 s; the channels != 0 guard avoids dividing by
                    // zero.
                    if (tagModelToSpot.isDMixStereo && tagModelToSpot.channels != 0)
                    {
                        dZoomStart_seconds = dZoomStart_seconds / (double)tagModelToSpot.channels * 2;
                        dZoomLen_seconds = dZoomLen_seconds / (double)tagModelToSpot.channels * 2;
                    }
                    else if ((tagModelToSpot.isDMixMono || iSoloed != 0) && tagModelToSpot.channels != 0)
                    {
                        // Always convert multichannel files to mono (downmix for DMix Mono, channel extraction for solo)
                        dZoomStart_seconds /= tagModelToSpot.channels;
                        // Dividing by the channel count turns a multichannel time into its mono
                        // equivalent, e.g. 8 s on a 4-channel file becomes 2 s.
                        dZoomLen_seconds /= tagModelToSpot.channels;
                    }
                    else if (soundPlayer._IsSplitFiles == true && iSoloed == 0)
                    {
                        // Regular multichannel files (not DMix)
                        dZoomStart_seconds *= soundPlayer.SplitCount;
                        // Split files multiply by SplitCount, e.g. with SplitCount 2 a 3 s start
                        // becomes 6 s.
                        dZoomLen_seconds *= soundPlayer.SplitCount;
                    }
                }
                else if (isSpotWithHandles && targetAppsOption.IdxSpotWithHandles != 0 && tagModelToSpot.IsRegion())
                {
                    // GetHandleSeconds returns the handle length picked in the options, and it is
                    // pitch-scaled like the region times.
                    double handleSeconds_02 = PitchRatio(GetHandleSeconds(), tagModelToSpot);
                    double fileRatio = FileRatio(tagModelToSpot);

                    // In this mode the start sent is the pitch-scaled handle length in seconds,
                    // not the region start; the region's own edges are only used below as a limit.
                    dZoomStart_seconds = Math.Round(handleSeconds_02, 2); // 2 decimal is required for Nuendo v11 to render the file correctly
                    dZoomLen_seconds = PitchRatio(dZoomLen_seconds, tagModelToSpot) * fileRatio;

                    // zoomLeft and zoomRight are the region edges recomputed from bytes, with the
                    // file ratio applied before pitch scaling, and they get the same channel
                    // adjustments as the length.
                    double zoomLeft_seconds = PitchRatio(Bass.BASS_ChannelBytes2Seconds(inHandle, tagModelToSpot.zoomStartBytes) * fileRatio, tagModelToSpot);
                    double zoomRight_seconds = PitchRatio(Bass.BASS_ChannelBytes2Seconds(inHandle, tagModelToSpot.zoomEndBytes) * fileRatio, tagModelToSpot);

                    if (tagModelToSpot.isDMixStereo && tagModelToSpot.channels != 0)
                    {
                        dZoomLen_seconds = dZoomLen_seconds / (double)tagModelToSpot.channels * 2;
                    }
                    else if (tagModelToSpot.isDMixMono || iSoloed != 0)
                    {
                        // Always convert multichannel files to mono (downmix for DMix Mono, channel extraction for solo)
                        zoomLeft_seconds /= tagModelToSpot.channels;
                        zoomRight_seconds /= tagModelToSpot.channels;
                        dZoomLen_seconds /= tagModelToSpot.channels;
                    }
                    else if (soundPlayer._IsSplitFiles == true && iSoloed == 0)
                    {
                        // Regular multichannel files (not DMix)
                        zoomLeft_seconds *= soundPlayer.SplitCount;
                        dZoomLen_seconds *= soundPlayer.SplitCount;
                    }

                    // A handle start at or below zero is raised to zero so the clip never begins
                    // before the file.
                    if (dZoomStart_seconds <= 0)
                    {
                        dZoomStart_seconds = 0;
                    }

                    // When the region begins earlier than the handle start, the clip falls back to
                    // the region itself: its left edge and its width.
                    if (zoomLeft_seconds < dZoomStart_seconds)
                    {
                        dZoomStart_seconds = zoomLeft_seconds;
                        dZoomLen_seconds = zoomRight_seconds - zoomLeft_seconds;
                    }

                    // The clip is trimmed so it ends at the file's end, e.g. trackLength 10, start
                    // 5 and length 7 gives a length of 5.
                    if (dZoomStart_seconds + dZoomLen_seconds > trackLength)
                    {
                        dZoomLen_seconds = trackLength - dZoomStart_seconds;
                    }

                    // Round after all pitch/channel conversions.
                    dZoomLen_seconds = Math.Round(dZoomLen_seconds, 2);
                }
                else
                {
                    // Whole-file spotting: in Ultra mode the sync offset is pitch-scaled,
                    // truncated to whole seconds by the long cast and negated, and the clip start
                    // is reset to 0.
                    if (IsUltra)
                    {
                        dSyncPointOffset = (long)PitchRatio(dSyncPointOffset, tagModelToSpot);
                        dSyncPointOffset = dSyncPointOffset * -1;
                    }
                    dZoomStart_seconds = 0;
                }

                if (inHandle != 0)
                {
                    // A handle of 0 means BASS could not open the file, so there is nothing to
                    // free; every computed value above then comes from that failed handle.
                    Bass.BASS_StreamFree(inHandle);
                }

                // A hidden sync marker means no sync offset is applied for this file.
                if (tagModelToSpot.mrkSyncVisible == false)
                {
                    dSyncPointOffset = 0;
                }

                string fullCommand;
                // Fields are tab-separated in the order path, name, track index, timeline start,
                // clip start and clip length; the doubles use ToString(), so the decimal separator
                // follows the current culture.
                if (isSpotWithHandles || isForceRef)
                {
                    fullCommand = "insert file\t" + sPath_temp + "\t" + sFile_description + "\t" + iAudioTrack_index.ToString() + "\t" + dAudioStart_seconds.ToString() + "\t" + dZoomStart_seconds.ToString() + "\t" + dZoomLen_seconds.ToString();
                }
                else
                {
                    // Without handles or Force Ref, the whole file is inserted from 0 for its full
                    // length.
                    fullCommand = "insert file\t" + sPath_temp + "\t" + sFile_description + "\t" + iAudioTrack_index.ToString() + "\t" + dAudioStart_seconds.ToString() + "\t0\t" + trackLength.ToString();
                }

                // In-line placement puts every file on track 0 one after another; otherwise each
                // file starts at time 0 on its own new track.
                if (targetAppsOption.IsSpotMultipleFilesInLine)
                {
                    if (isSpotWithHandles || isForceRef)
                    {
                        // In-line placement advances the next file's timeline start. In handle
                        // and region mode it advances by the clip length, and otherwise by the
                        // whole track length.
                        if (targetAppsOption.IdxSpotWithHandles != 0)
                        {
                            dAudioStart_seconds = dAudioStart_seconds + dZoomLen_seconds;
                        }
                        else
                        {
                            dAudioStart_seconds = dAudioStart_seconds + dZoomLen_seconds;
                        }
                    }
                    else
                    {
                        // Whole files advance the timeline by their full length, e.g. two 3.5 s
                        // files place the second at 3.5 s.
                        dAudioStart_seconds = dAudioStart_seconds + trackLength;
                    }
                }
                else
                {
                    iAudioTrack_index++;
                }

                // Only the result of the most recent file is kept in bSuccess.
                bSuccess = Permission.Permission.CallSKI(8738, fullCommand) == 1;
                filesRemaining--;
            }

            return bSuccess;
        }

        /// <summary>
        /// Drains filesToSpot into a single "XferFile" command listing every path, sends it to the
        /// Reaper plugin, and returns true only when the plugin reports success.
        /// </summary>
        public bool XferToReaper()
        {
            int filesRemaining = filesToSpot.Count;
            int totalFiles = filesToSpot.Count;
            string fullCommand = "XferFile";

            // The queue is emptied here, before the length check, so a refused batch leaves
            // nothing queued.
            while (filesToSpot.Count > 0)
            {
                string sPath_temp = filesToSpot.Dequeue();
                fullCommand += "\t" + sPath_temp;
                filesRemaining--;
            }

            // Commands longer than 0x400000 characters are refused with a message before anything
            // is sent.
            if (fullCommand.Length > 0x400000)
            {
                Utils.ShowMessage(LogEventType.Info, "Xfer Error: Too many records selected", "Please reduce the amount and try again.");
                return false;
            }

            // A result of 1 from the plugin call is mapped to "ok"; any other value becomes
            // "error".
            string response = Permission.Permission.CallReaper(0x1111, fullCommand) == 1 ? "ok" : "error";

            // The completion mark text depends on the mode and the count: Force Ref, a single
            // file, or "N Files Xfer'd".
            if (response.ToLower().CompareTo("ok") == 0 || response.ToLower().CompareTo("") == 0)
            {
                if (isForceRef)
                    Utils.SetMark("XFER Ref Complete", true);
                else if (totalFiles == 1)
                    Utils.SetMark("File Xfer'd", true);
                else
                    Utils.SetMark(totalFiles.ToString() + " Files Xfer'd", true);
            }
            return response.ToLower().CompareTo("ok") == 0;
        }

        /// <summary>
        /// Spots each queued file into REAPER with one plugin command per file and returns the
        /// success of the last command sent; when the last command fails, the window is brought
        /// forward and an error is shown.
        /// </summary>
        private bool SpotReaper()
        {
            bool bSuccess = false;

            // filesRemaining is never decremented in this method, so it always holds the batch
            // size; filesFinalCount is the counter that reaches zero on the last file.
            int filesRemaining = filesToSpot.Count;
            int filesFinalCount = filesRemaining;

            int iAudioTrack_index = 0;
            string? sPath_temp;
            string sFile_description;
            double dSyncPoint_seconds;
            int nChannelsToSpot;
            int nSrToSpot;
            string fullCommand;

            TargetAppsOption targetAppsOption = elvezoOptions.Instance.TargetAppsOption;
            bool isSpotWithHandles = targetAppsOption.IsSpotWithHandles;

            // Show version warning only once before processing files
            if (isForceRef && !ReaperSupportsRef())
            {
                Utils.ShowInfoMessage(LogEventType.Warning, "REAPER RPI Plugin Outdated:",
                    "'Force Ref.' requires the latest RPI plugin to prevent REAPER from copying files.\r\n" +
                    "Please update the RPI plugin from the full installer.\r\n\r\n" +
                    "Spotting will continue but REAPER may copy the file to the session folder.");
            }

            // As in SpotNuendo, each pass dequeues one entry from each of the six parallel queues,
            // which must be filled together and in the same order.
            while (filesToReferenceForSpot.Count > 0)
            {
                TagModel tagModelToSpot = filesToReferenceForSpot.Dequeue();
                string sDescription = descriptionsToSpot.Dequeue();
                int transfer_sr = GetTransferSampleRate(tagModelToSpot.sample_rate);
                sFile_description = Utils.RemoveDiacritics(sDescription);
                sPath_temp = filesToSpot.Dequeue();
                dSyncPoint_seconds = syncPointToSpot.Dequeue();
                nChannelsToSpot = channelsToSpot.Dequeue();
                nSrToSpot = (int)sampleRateToSpot.Dequeue();

                int inHandle = Bass.BASS_StreamCreateFile(sPath_temp, 0, 0, BASSFlag.BASS_STREAM_DECODE);

                // The sync offset is always computed here and negated so REAPER places the sync
                // point at the insert position; the byte position uses the truncated value ×
                // channels × 2, as in SpotNuendo.
                Double dSyncPointOffset = Bass.BASS_ChannelBytes2Seconds(inHandle, (int)dSyncPoint_seconds * (nChannelsToSpot * 2));
                dSyncPointOffset = dSyncPointOffset * -1;

                Double trackLength = Bass.BASS_ChannelBytes2Seconds(inHandle, Bass.BASS_ChannelGetLength(inHandle));

                if (!targetAppsOption.IsUseDescriptionForRegionName)
                {
                    sFile_description = Path.GetFileNameWithoutExtension(sPath_temp);
                }

                // The deep log records the raw byte positions, channel flags and BASS-converted
                // times so timing mismatches can be traced per file.
                Utils.DeepLogWrite($"REAPER Timing Debug - File: {Path.GetFileName(sPath_temp)}");
                Utils.DeepLogWrite($"TagModel bytes: zoomStartBytes={tagModelToSpot.zoomStartBytes}, zoomEndBytes={tagModelToSpot.zoomEndBytes}");
                Utils.DeepLogWrite($"File channels: {tagModelToSpot.channels}, Stream handle: {inHandle}");
                Utils.DeepLogWrite($"Channel flags: isDMixStereo={tagModelToSpot.isDMixStereo}, isDMixMono={tagModelToSpot.isDMixMono}, iSoloed={iSoloed}");

                double dZoomStart_seconds = Bass.BASS_ChannelBytes2Seconds(inHandle, tagModelToSpot.zoomStartBytes);
                double dZoomEnd_seconds = Bass.BASS_ChannelBytes2Seconds(inHandle, tagModelToSpot.zoomEndBytes);
                double dZoomLen_seconds = dZoomEnd_seconds - dZoomStart_seconds;

                Utils.DeepLogWrite($"BASS conversion: start={dZoomStart_seconds:F6}s, stop={dZoomEnd_seconds:F6}s, length={dZoomLen_seconds:F6}s");

                dZoomStart_seconds = Math.Round(dZoomStart_seconds, 2);
                dZoomEnd_seconds = Math.Round(dZoomEnd_seconds, 2);

                // An empty name, for example when the description was all diacritics or missing,
                // falls back to the tag's own file name.
                if (sFile_description.Length == 0)
                {
                    sFile_description = Path.GetFileNameWithoutExtension(tagModelToSpot.sFullPath);
                }

                // ── Force Ref (from context menu "Ref." button) ───────────────
                if (isForceRef && tagModelToSpot.IsRegion())
                {
                    // Force Ref sends the Ref variant when the plugin supports it, with the
                    // BASS-derived start and unscaled length.
                    bool supportsRef = ReaperSupportsRef();
                    string cmdRef = supportsRef ? "SpotFileRef" : "SpotFile";
                    fullCommand = cmdRef + "\t" + sPath_temp + "\t" + sFile_description
                                + "\t" + dZoomStart_seconds.ToString() + "\t" + dZoomLen_seconds.ToString();
                }
                else
                if (isSpotWithHandles && targetAppsOption.IdxSpotWithHandles == 0 && tagModelToSpot.IsRegion())
                {
                    // Same region-only scaling as in SpotNuendo: pitch and transfer ratio first,
                    // then the adjustment for the channel layout.
                    double fileRatio = FileRatio(tagModelToSpot);
                    dZoomStart_seconds = PitchRatio(dZoomStart_seconds, tagModelToSpot) * fileRatio;
                    dZoomLen_seconds = PitchRatio(dZoomLen_seconds, tagModelToSpot) * fileRatio;

                    if (tagModelToSpot.isDMixStereo && tagModelToSpot.channels != 0)
                    {
                        dZoomStart_seconds = dZoomStart_seconds / (double)tagModelToSpot.channels * 2;
                        dZoomLen_seconds = dZoomLen_seconds / (double)tagModelToSpot.channels * 2;
                    }
                    else if ((tagModelToSpot.isDMixMono || iSoloed != 0) && tagModelToSpot.channels != 0)
                    {
                        // Always convert multichannel files to mono (downmix for DMix Mono, channel extraction for solo)
                        dZoomStart_seconds /= tagModelToSpot.channels;
                        dZoomLen_seconds /= tagModelToSpot.channels;
                    }
                    else if (soundPlayer._IsSplitFiles && iSoloed == 0)
                    {
                        // Regular multichannel files (not DMix)
                        dZoomStart_seconds *= soundPlayer.SplitCount;
                        dZoomLen_seconds *= soundPlayer.SplitCount;
                    }

                    fullCommand = "SpotFile\t" + sPath_temp + "\t" + sFile_description + "\t" + dZoomStart_seconds.ToString() + "\t" + dZoomLen_seconds.ToString();
                }
                else if (isSpotWithHandles && targetAppsOption.IdxSpotWithHandles != 0 && tagModelToSpot.IsRegion())
                {
                    // Handle mode mirrors SpotNuendo: the start is the handle length, limited by
                    // the region's left edge, with the length trimmed to the file end and rounded.
                    double handleSeconds_02 = PitchRatio(GetHandleSeconds(), tagModelToSpot);
                    double fileRatio = FileRatio(tagModelToSpot);

                    dZoomStart_seconds = Math.Round(handleSeconds_02, 2); // 2 decimal is required for Nuendo v11 to render the file correctly
                    dZoomLen_seconds = PitchRatio(dZoomLen_seconds, tagModelToSpot) * fileRatio;

                    double zoomLeft_seconds = PitchRatio(Bass.BASS_ChannelBytes2Seconds(inHandle, tagModelToSpot.zoomStartBytes) * fileRatio, tagModelToSpot);
                    double zoomRight_seconds = PitchRatio(Bass.BASS_ChannelBytes2Seconds(inHandle, tagModelToSpot.zoomEndBytes) * fileRatio, tagModelToSpot);

                    if (tagModelToSpot.isDMixStereo && tagModelToSpot.channels != 0)
                    {
                        dZoomLen_seconds = dZoomLen_seconds / (double)tagModelToSpot.channels * 2;
                    }
                    else if ((tagModelToSpot.isDMixMono || iSoloed != 0) && tagModelToSpot.channels != 0)
                    {
                        // Always convert multichannel files to mono (downmix for DMix Mono, channel extraction for solo)
                        zoomLeft_seconds /= tagModelToSpot.channels;
                        zoomRight_seconds /= tagModelToSpot.channels;
                        dZoomLen_seconds /= tagModelToSpot.channels;
                    }
                    else if (soundPlayer._IsSplitFiles && iSoloed == 0)
                    {
                        // Regular multichannel files (not DMix)
                        zoomLeft_seconds *= soundPlayer.SplitCount;
                        dZoomLen_seconds *= soundPlayer.SplitCount;
                    }

                    if (dZoomStart_seconds <= 0)
                    {
                        dZoomStart_seconds = 0;
                    }

                    if (zoomLeft_seconds < dZoomStart_seconds)
                    {
                        dZoomStart_seconds = zoomLeft_seconds;
                        dZoomLen_seconds = zoomRight_seconds - zoomLeft_seconds;
                    }

                    if (dZoomStart_seconds + dZoomLen_seconds > trackLength)
                    {
                        dZoomLen_seconds = trackLength - dZoomStart_seconds;
                    }
                    // Round after all pitch/channel conversions.
                    dZoomLen_seconds = Math.Round(dZoomLen_seconds, 2);

                    fullCommand = "SpotFile\t" + sPath_temp + "\t" + sFile_description + "\t" + dZoomStart_seconds.ToString() + "\t" + dZoomLen_seconds.ToString();
                }
                else
                {
                    // Force Ref: use the "Ref" variants of the commands when the plugin supports them.
                    bool refSupported = isForceRef && ReaperSupportsRef();
                    string cmdSingle  = refSupported ? "SpotFileRef"              : "SpotFile";
                    string cmdMulti   = refSupported ? "SpotMultiFileInLineRef"   : "SpotMultiFileInLine";
                    string cmdOnTrack = refSupported ? "SpotMultiFileOnMultiTrackRef" : "SpotMultiFileOnMultiTrack";

                    // Because filesRemaining still equals the batch size, the single-file command
                    // is used only when in-line mode is on and exactly one file was queued.
                    if (targetAppsOption.IsSpotMultipleFilesInLine && filesRemaining == 1)
                    {
                        // Sync points of 1 or less are treated as none, and the offset field is
                        // left out of the command.
                        if (dSyncPoint_seconds > 1)
                        {
                            fullCommand = cmdSingle + "\t" + sPath_temp + "\t" + sFile_description + "\t" + dSyncPointOffset.ToString() + "\t" + dZoomStart_seconds.ToString() + "\t" + trackLength.ToString();
                        }
                        else
                        {
                            fullCommand = cmdSingle + "\t" + sPath_temp + "\t" + sFile_description + "\t" + dZoomStart_seconds.ToString() + "\t" + trackLength.ToString();
                        }
                    }
                    else if (dSyncPoint_seconds > 1)
                    {
                        // The in-line and on-track commands share the same fields, including the
                        // track index; the plugin command name decides the placement.
                        if (targetAppsOption.IsSpotMultipleFilesInLine)
                        {
                            fullCommand = cmdMulti + "\t" + sPath_temp + "\t" + sFile_description + "\t" + iAudioTrack_index.ToString() + "\t" + dSyncPointOffset.ToString() + "\t" + dZoomStart_seconds.ToString() + "\t" + trackLength.ToString();
                        }
                        else
                        {
                            fullCommand = cmdOnTrack + "\t" + sPath_temp + "\t" + sFile_description + "\t" + iAudioTrack_index.ToString() + "\t" + dSyncPointOffset.ToString() + "\t" + dZoomStart_seconds.ToString() + "\t" + trackLength.ToString();
                        }
                    }
                    else
                    {
                        // Without a sync point, multi-file commands carry only path, name and
                        // track index, with no timing fields.
                        if (targetAppsOption.IsSpotMultipleFilesInLine)
                        {
                            fullCommand = cmdMulti + "\t" + sPath_temp + "\t" + sFile_description + "\t" + iAudioTrack_index.ToString();
                        }
                        else
                        {
                            fullCommand = cmdOnTrack + "\t" + sPath_temp + "\t" + sFile_description + "\t" + iAudioTrack_index.ToString();
                        }
                    }

                    // Each file moves to a new track only when in-line placement is off;
                    // filesFinalCount is still positive here because it is decremented after
                    // sending.
                    if (filesFinalCount > 0 && !targetAppsOption.IsSpotMultipleFilesInLine)
                    {
                        iAudioTrack_index++;
                    }
                }

                if (inHandle != 0)
                {
                    Bass.BASS_StreamFree(inHandle);
                }

                // Each file is sent as its own plugin call; the result of this call replaces
                // bSuccess.
                bSuccess = Permission.Permission.CallReaper(0x1111, fullCommand) == 1;
                filesFinalCount--;

                // Only the last file's outcome decides between returning early and showing the
                // reinstall error.
                if (filesFinalCount <= 0)
                {
                    if (bSuccess)
                        return bSuccess;
                    else
                    {
                        if (!bSuccess)
                        {
                                try
                                {
                                    // Errors from raising the window are ignored so the error
                                    // message below is still shown.
                                    Focus();
                                }
                                catch
                                {
                                }

                                Utils.ShowMessage(LogEventType.Error, "REAPER Spotting Error:", "If you keep seeing this Error...Reinstall the REAPER RPI Plugin from the full installer.");
                        }
                    }
                }
            }

            return bSuccess;
        }

        /// <summary>
        /// Setting Topmost before showing and activating raises the window above the DAW, and
        /// clearing it afterwards keeps the window from staying pinned on top.
        /// </summary>
        private void Focus()
        {
            MainWindow.Instance.Topmost = true;
            MainWindow.Instance.Show();
            MainWindow.Instance.BringIntoView();
            MainWindow.Instance.Activate();
            MainWindow.Instance.Topmost = false;
        }

        /// <summary>
        /// Maps the handle option index to whole seconds, e.g. index 3 gives 5 s; index 0 and any
        /// index outside 0–11 give 0.
        /// </summary>
        private double GetHandleSeconds()
        {
            int nHandles = 0;
            int idx = elvezoOptions.Instance.TargetAppsOption.IdxSpotWithHandles;

            switch (idx)
            {
                case 0: nHandles = 0; break;
                case 1: nHandles = 1; break;
                case 2: nHandles = 3; break;
                case 3: nHandles = 5; break;
                case 4: nHandles = 7; break;
                case 5: nHandles = 10; break;
                case 6: nHandles = 20; break;
                case 7: nHandles = 40; break;
                case 8: nHandles = 60; break;
                case 9: nHandles = 90; break;
                case 10: nHandles = 120; break;
                case 11: nHandles = 180; break;
                default: nHandles = 0; break;
            }

            return nHandles;
        }

        /// <summary>
        /// Returns transfer rate / native rate, e.g. 0.5 when a 96000 Hz file is transferred at
        /// 48000 Hz; it returns 1.0 when the native rate, the transfer rate or the channel count is
        /// zero.
        /// </summary>
        private double FileRatio(TagModel tagModel)
        {
            int xfer_sample_rate = GetTransferSampleRate(tagModel.sample_rate);
            Int64 native_sample_rate = tagModel.sample_rate;
            int nChannelsToSpot = tagModel.channels;

            if (native_sample_rate == 0 || xfer_sample_rate == 0 || nChannelsToSpot == 0)
            {
                return 1.0;
            }

            double fileRatio = (double)xfer_sample_rate / (double)native_sample_rate;

            return fileRatio;
        }

        /// <summary>
        /// Scales a time by the tag's sample rate over the player's Pitch value, e.g. 48000 over
        /// 96000 halves it, and equal values leave it unchanged.
        /// </summary>
        private double PitchRatio(double value, TagModel tagModel)
        {
            // Apply sample rate ratio (file_sample_rate / pitched_session_rate).
            value = value * ((double)tagModel.sample_rate / (double)(soundPlayer.Pitch));

            // In legacy mode a negative result becomes 1.0. Zero stays zero, so a region starting
            // at 0 s is sent as starting at 0 s.
            if (elvezoOptions.Instance.TargetAppsOption.IsUseLegacySpotting && value < 0.0)
            {
                value = 1.0;
            }

            return value;
        }

        /// <summary>
        /// The answer is cached in _reaperSupportsRef on the first call; the try block sets it to
        /// true and logs that, and later calls return the cached value without logging.
        /// </summary>
        private bool ReaperSupportsRef()
        {
            if (_reaperSupportsRef.HasValue)
                return _reaperSupportsRef.Value;

            try
            {
                // Assume modern versions can handle Ref commands
                _reaperSupportsRef = true;
                Utils.DeepLogWrite("REAPER RPI Version: macOS (assumed supportsRef=true)");
            }
            catch
            {
                _reaperSupportsRef = false;
                Utils.DeepLogWrite("REAPER RPI Version: check failed (supportsRef=false)");
            }
            return _reaperSupportsRef.Value;
        }


        /// <summary>
        /// Asks the Reaper plugin over the named pipe for the project path; the result is the reply
        /// text, "error" on any failure, or an empty string if nothing was read.
        /// </summary>
        private string GetReaperProjectPath()
        {
            string fullCommand = "GetProjPath\0";
            string path = CallReaper(fullCommand);
            return path;
        }

        /// <summary>
        /// Presence is tested by sending "GetProjPath" through the Permission channel and accepting
        /// only a result of 1.
        /// </summary>
        private bool IsReaperPluginAvaiable()
        {
            if (Permission.Permission.CallReaper(0x1112, "GetProjPath") == 1)
                return true;

            return false;
        }

        /// <summary>
        /// Sends one null-terminated UTF-8 command over the named pipe and returns the reply,
        /// holding ReaperLockInput for the whole exchange so only one caller talks to the pipe at a
        /// time.
        /// </summary>
        private static string CallReaper(string fullCommand)
        {
            string commandToSend;
            string receivedMessage = "";

            // A trailing null is added only when it is missing, so callers may pass the command
            // with or without it.
            if (fullCommand.EndsWith("\0") == false)
                commandToSend = fullCommand + "\0";
            else
                commandToSend = fullCommand;

            try
            {
                ReaperLockInput.WaitOne();

                using (var pipeClient = new NamedPipeClientStream(".", "BassHeadReaperPipe",
                    PipeDirection.InOut, PipeOptions.None, System.Security.Principal.TokenImpersonationLevel.Anonymous))
                {
                    int bufferSize = 1024;
                    // Connect waits up to 3000 ms; a timeout or any later exception falls through
                    // to the catch, and the result becomes "error".
                    pipeClient.Connect(3000);
                    pipeClient.ReadMode = PipeTransmissionMode.Message;

                    Byte[] bytes;
                    int send = 0;
                    int read = 0;
                    int offset = 0;

                    Byte[] buffer = new byte[bufferSize];

                    bytes = UTF8Encoding.UTF8.GetBytes(commandToSend);
                    send = bytes.Length;

                    if (pipeClient.CanWrite)
                    {
                        pipeClient.Write(bytes, 0, send);
                    }

                    pipeClient.Flush();

                    // Reads are made in chunks of up to 1024 bytes until the message is complete;
                    // each chunk replaces receivedMessage, so a reply longer than one chunk keeps
                    // only its last part.
                    offset = bufferSize;

                    do
                    {
                        if (pipeClient.CanRead)
                        {
                            read = pipeClient.Read(buffer, 0, offset);

                            string message = UTF8Encoding.UTF8.GetString(buffer, 0, read).TrimEnd('\0');
                            System.Console.WriteLine("Receives {0} bytes; Message: \"{1}\"", read, message);
                            receivedMessage = message;
                        }
                    } while (!pipeClient.IsMessageComplete);
                }
            }
            catch
            {
                receivedMessage = "error";
            }
            finally
            {
                // The mutex is released in finally so a failed exchange does not block later
                // callers.
                ReaperLockInput.ReleaseMutex();
            }

            return receivedMessage;
        }

        #region Nuendo
        /// <summary>
        /// The plugin counts as present when the named mutex ElveZoNuendo already exists;
        /// OpenExisting throws WaitHandleCannotBeOpenedException when it does not.
        /// </summary>
        public bool IsNuendoPluginAvaiable()
        {
            bool isAvaiable = false;
            try
            {
                ElveZoNuendoMutex = Mutex.OpenExisting(ElveZoNuendo);
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                return false;
            }
            catch (UnauthorizedAccessException ex)
            {
                Utils.LogWrite(LogEventType.Error, $"Couldn't find the elvezo SKI plugin in your Nuendo/Cubase components folder: {ex.Message}");

                return false;
            }
            finally
            {
                // The handle is disposed and the field cleared on every path, so the field never
                // keeps the mutex open after the check; the return in each catch still decides the
                // result.
                if (ElveZoNuendoMutex != null)
                {
                    isAvaiable = true;
                    ElveZoNuendoMutex.Dispose();
                }

                ElveZoNuendoMutex = null;
            }

            return isAvaiable;
        }
        #endregion

        #region Reaper

        /// <summary>
        /// Picks the target app with GetTargetApp and checks its process through Permission; the
        /// first name substring that matches wins, a negative result means not running, and an
        /// unmatched name stays -1 and returns false.
        /// </summary>
        public bool IsTargetAppRunning(int dawIdx = 0)
        {
            TargetAppModel? targetApp = GetTargetApp(dawIdx);

            if (targetApp == null)
            {
                return false;
            }

            int isRunning = -1;

            if (targetApp.sTargetAppProc.ToLower().Contains("reaper"))
                isRunning = Permission.Permission.IsProgramRunning(0, false);
            else
            if (targetApp.sTargetAppProc.ToLower().Contains("cubase"))
                isRunning = Permission.Permission.IsProgramRunning(COMMAND_HANDLER_TYPE.HandleCubase, false);
            else
            if (targetApp.sTargetAppProc.ToLower().Contains("nuendo"))
                isRunning = Permission.Permission.IsProgramRunning(COMMAND_HANDLER_TYPE.HandleNuendo, false);
            else
            if (targetApp.sTargetAppProc.ToLower().Contains("protools"))
                isRunning = Permission.Permission.IsProgramRunning(COMMAND_HANDLER_TYPE.HandlePTools, false);
            else
            if (targetApp.sTargetAppProc.ToLower().Contains("premiere"))
                isRunning = Permission.Permission.IsProgramRunning(COMMAND_HANDLER_TYPE.HandlePremiere, false);
            else
            if (targetApp.sTargetAppProc.ToLower().Contains("logic pro"))
                isRunning = Permission.Permission.IsProgramRunning(COMMAND_HANDLER_TYPE.HandleLogic, false);
            else
            if (targetApp.sTargetAppProc.ToLower().Contains("resolve"))
            {
                isRunning = Permission.Permission.IsProgramRunning(COMMAND_HANDLER_TYPE.HandleResolve, false);
                // If the handler check fails for Resolve, any process whose name contains
                // "resolve" or "davinci" and whose main module path contains ".app" counts as
                // running.
                if (isRunning < 0)
                {
                    // Check for any Resolve process
                    try
                    {
                        if (Process.GetProcesses().Any(p =>
                            !string.IsNullOrEmpty(p.ProcessName) &&
                            (p.ProcessName.ToLower().Contains("resolve") || p.ProcessName.ToLower().Contains("davinci")) &&
                            p.MainModule?.FileName.Contains(".app") == true))
                        {
                            isRunning = 1;  // Found Resolve via alternative check
                        }
                    }
                    catch (Exception ex)
                    {
                        // Processes whose main module cannot be read can throw; such an error is
                        // logged, the fallback stops, and the result remains not running.
                        Utils.DeepLogWrite($"IsTargetAppRunning(): Error in Resolve fallback detection: {ex.Message}");
                    }
                }
            }
            else
            if (targetApp.sTargetAppProc.ToLower().Contains("avidmediacomposer"))
                isRunning = Permission.Permission.IsProgramRunning(COMMAND_HANDLER_TYPE.HandleMC, false);

            if (isRunning < 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// -1 returns entry 0, 0 the primary DAW and 1 the secondary; any other value uses the
        /// primary unless its index is 0, e.g. dawIdx 2 with primary 0 and secondary 3 returns
        /// entry 3.
        /// </summary>
        public TargetAppModel? GetTargetApp(int dawIdx = 0)
        {
            int idx;
            if (dawIdx == -1)
            {
                return GeneralDataService.TargetApps[0];
            }
            else if (dawIdx == 0)
            {
                idx = elvezoOptions.Instance.TargetAppsOption.IdxPrimaryDAW;
                return GeneralDataService.TargetApps[idx];
            }
            else if (dawIdx == 1)
            {
                idx = elvezoOptions.Instance.TargetAppsOption.IdxSecondaryDAW;
                return GeneralDataService.TargetApps[idx];
            }

            idx = elvezoOptions.Instance.TargetAppsOption.IdxPrimaryDAW;
            if (idx == 0)
            {
                idx = elvezoOptions.Instance.TargetAppsOption.IdxSecondaryDAW;
            }

            return GeneralDataService.TargetApps[idx];
        }
        #endregion
    }
}
