/*
 * Sends queued audio files to external editing applications, either placed on a timeline
 * (spotting) or imported without placement (transferring). SpotProTools and SpotLogic drain six
 * parallel queues one entry per file. For each file they open a BASS decode stream to measure its
 * length and compute a start and stop in sample frames from the region, handle and channel
 * settings, then pass these with a track offset and a sync offset to the target call. Between
 * files the offsets advance so that later files land end-to-end or on the next track. Both methods
 * return false at once unless IsSpotting or IsXfering was set before the call. XferToNuendo joins
 * every queued path into one tab-separated command for CallSKI, and CallNuendo with PerformRead
 * exchange UTF-16 text over two named pipes under the NuendoLockInput mutex.
 */
using Avalonia.Controls;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.Models;
using elvezo.Permission;
using elvezo.Services;
using ReactiveUI;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using Un4seen.Bass;

namespace elvezo.ViewModels
{
    // SPOT Functions
    public partial class MainWindowViewModel : ReactiveObject
    {
        /// <summary>
        /// Returns true only when every dequeued file was spotted or transferred. A failed send
        /// returns false immediately, leaving any later queue entries in place and
        /// IsSpotting/IsXfering unchanged. A file that cannot be opened or measured is only logged;
        /// the loop then moves on and the final result becomes false.
        /// </summary>
        public bool SpotProTools()
        {
            //Avid Guidance: https://resources.avid.com/SupportFiles/attach/ProTools_PlugIns_SDK/AaxSample/AAXSampleDocumentation/AaxSampleGuide/user_guide/AaxSampleGuide.htm
            Utils.DeepLogWrite("SpotProTools: START>>>>>>");  // DEBUG

            // Passed to every send call; it goes up by one per successful file when files are not
            // spotted in line, so each file targets the next track.
            short iTrackOffset = 0;
            // Timeline position in samples handed to each send call; it can be seeded from the
            // cursor, set from a sync point, or advanced after each file.
            long iSyncOffset = 0;
            bool bSuccess = false;
            // bSuccess only reflects the most recent send call, while bAnyFileFailed collects
            // per-file open and measure errors for the final result.
            bool bAnyFileFailed = false;

            Utils.DeepLogWrite($"SpotProTools: IsSpotting={IsSpotting}, IsXfering={IsXfering}, isForceRef={isForceRef}, IsUseLegacySpotting={elvezoOptions.Instance.TargetAppsOption.IsUseLegacySpotting}");  // DEBUG

            // With neither mode requested the queues are not touched, so they keep their contents
            // for a later call.
            if (!IsSpotting && !IsXfering)
            {
                Utils.DeepLogWrite("SpotProTools: EXITING — not spotting and not xfering");
                return false;
            }

            // New SDK always copies; switch to legacy COM API or disable Ref.
            if (isForceRef && !elvezoOptions.Instance.TargetAppsOption.IsUseLegacySpotting)
            {
                // Only the message title depends on the mode; in both cases nothing is dequeued
                // and the operation stops.
                string _sOpAction = IsXfering ? "Transfer" : "Spot";
                Utils.DeepLogWrite($"SpotProTools: BLOCKED — isForceRef={isForceRef}, IsUseLegacySpotting={elvezoOptions.Instance.TargetAppsOption.IsUseLegacySpotting}");
                Utils.ShowInfoMessage(
                    LogEventType.INFO,
                    "Pro Tools — " + _sOpAction + " Cancelled:",
                    $"'Force Ref.' is enabled, but the new Pro Tools SDK always copies files to the Session's Audio Files folder. Referencing is NOT supported in their SDK currently." + "\r\n\r\n" +
                    $"To fix this, either:" + "\r\n" +
                    $"  • Switch to 'Legacy Spotting' mode in Options > Target Apps" + "\r\n" +
                    $"  • Disable 'Force Reference'",
                    14000);
                // Clearing both flags makes any repeated call stop at the first guard until a
                // caller sets a flag again.
                IsSpotting = false;
                IsXfering = false;
                return false;
            }

            Utils.DeepLogWrite($"SpotProTools: Guards passed OK");  // DEBUG

            if (IsXfering)
            {
                // Transfers pass this fixed value as the track offset instead of a real track
                // index; it is never incremented on the transfer path because the queue loop only
                // adds one per file.
                iTrackOffset = -999;
            }

            // Every byte-to-sample conversion below assumes 16-bit data, so one sample frame is 2
            // × channels bytes; for example, 96000 bytes of stereo audio is 96000 / 4 = 24000
            // frames.
            int _iBits = 16;

            // Spot files ////////////////////////////////////////////////////
            int _iCountToSpot = filesToSpot.Count;
            Utils.DeepLogWrite($"SpotProTools: filesToSpot={filesToSpot.Count}, filesToRef={filesToReferenceForSpot.Count}");  // DEBUG

            // Desktop 2.3, Single Spotting in Original App needs to move into its spot and be "masterclip" not "source clip" like normal multiple.
            bool bOneFileOnly = false;
            // A single queued file skips the cursor seeding below, and in the whole-file branch it
            // allows the sync-point placement even when in-line spotting is on.
            if (_iCountToSpot == 1)
            {
                bOneFileOnly = true;
            }

            var options = elvezoOptions.Instance.TargetAppsOption;
            // Read once before the loop; the branch chosen for each file depends on this flag
            // together with IdxSpotWithHandles, where 0 selects the fixed handle mode and any
            // other value the user-defined one.
            bool _bSpotWithHandles = options.IsSpotWithHandles;

            Utils.DeepLogWrite($"SpotProTools: 01");  // DEBUG

            // New SDK multi-file: seed syncOffset with current cursor position so each
            // subsequent file is placed end-to-end, just like the legacy API behaviour.
            if (!options.IsUseLegacySpotting && options.IsSpotMultipleFilesInLine && !bOneFileOnly)
            {
                // The position comes back as text. It replaces the zero start only when it parses
                // as a long greater than zero, so an empty, unparsable or zero cursor leaves the
                // first file at offset 0.
                string sCursorSamples = ProToolsSDK.GetTimelinePosition();
                if (!string.IsNullOrEmpty(sCursorSamples) && long.TryParse(sCursorSamples, out long iCursorSamples) && iCursorSamples > 0)
                {
                    iSyncOffset = iCursorSamples;
                    Utils.DeepLogWrite($"SpotProTools: New SDK multi-file, seeded syncOffset with cursor position: {iCursorSamples}");  // DEBUG
                }
            }
            // Stays -1 in legacy mode, so the restore calls below never run there; only a value of
            // 0 from EnsureLinkTrackAndEditSelection triggers RestoreLinkTrackAndEditSelection at
            // the end or on failure.
            var _iLinkTrackAndEditSelOriginal = -1;
            if (!options.IsUseLegacySpotting)
            {
                _iLinkTrackAndEditSelOriginal = ProToolsSDK.EnsureLinkTrackAndEditSelection();
            }



            // The six queues are dequeued in lockstep, one entry per file, so they must hold the
            // same count in the same order.
            while (filesToReferenceForSpot.Count > 0)
            {
                /////////////////////////////////////////////////////////////
                TagModel metaFile = filesToReferenceForSpot.Dequeue();

                Utils.DeepLogWrite($"SpotProTools: 02");  // DEBUG

                // The return value is not used here; the same call supplies the rate passed to
                // BASS_Init below.
                GetTransferSampleRate(metaFile.sample_rate);
                string fileName = filesToSpot.Dequeue();
                string description = descriptionsToSpot.Dequeue();
                int fileChannels = channelsToSpot.Dequeue();
                // The sample rate entry is not used, but it must still be dequeued so that all six
                // queues stay aligned for the next file.
                sampleRateToSpot.Dequeue();
                double syncPoint = syncPointToSpot.Dequeue();
                long regstart = 0;
                long regstop = 0;

                Utils.DeepLogWrite($"SpotProTools: 03");  // DEBUG

                int dstream = 0;
                // When BASS_Init returns false the loop still goes on to open the file. When it
                // returns true but reports an error code, the file's entries are already dequeued,
                // so the file is dropped without setting bAnyFileFailed.
                if (Bass.BASS_Init(0, GetTransferSampleRate(metaFile.sample_rate), BASSInit.BASS_DEVICE_DEFAULT, IntPtr.Zero))
                {
                    Utils.DeepLogWrite($"SpotProTools: 03B");  // DEBUG

                    if (Bass.BASS_ErrorGetCode() != BASSError.BASS_OK)
                    { 
                        Utils.DeepLogWrite($"SpotProTools: 3C");  // DEBUG

                        continue; 
                    }
                }

                long _iFileLength = 0;

                try
                {
                    Utils.DeepLogWrite($"SpotProTools: 04");  // DEBUG

                    // A decode-only stream is enough to read the length; it is freed in the
                    // finally block on every exit from the try, including the continue paths.
                    dstream = Bass.BASS_StreamCreateFile(fileName, 0, 0, BASSFlag.BASS_STREAM_DECODE);

                    Utils.DeepLogWrite($"SpotProTools: 05");  // DEBUG

                    if (dstream == 0)
                    {
                        Utils.LogWrite(LogEventType.INFO, "Couldn't spot file...\r\n" + Path.GetFileName(fileName));
                        bAnyFileFailed = true;
                        continue;
                    }
                    // Stream length in bytes converted to sample frames; for example, 576000 bytes
                    // in a 6-channel file gives 576000 / 12 = 48000 frames. This value is only
                    // sent to SpotAudioRegion.
                    _iFileLength = Bass.BASS_ChannelGetLength(dstream) / ((_iBits / 8) * fileChannels);

                    bool bRegion = metaFile.IsRegion();
                    Utils.DeepLogWrite($"SpotProTools: bRegion={bRegion}, IsRegion()={metaFile.IsRegion()}, mrkYellowVisible={metaFile.mrkYellowVisible}, isZoomed={metaFile.isZoomed}, startSec={metaFile.startSec}, endSec={metaFile.endSec}, zoomStartBytes={metaFile.zoomStartBytes}, zoomEndBytes={metaFile.zoomEndBytes}");  // DEBUG

                    // During tail processing both handle branches are skipped. The force-reference
                    // branch checks IsRegion() directly, so it can still apply.
                    if (bIsRegionTailProcess)
                    {
                        bRegion = false;
                    }

                    Utils.DeepLogWrite($"SpotProTools: 06");  // DEBUG

                    // spot ref
                    if (isForceRef && metaFile.IsRegion())
                    {
                        Utils.DeepLogWrite($"SpotProTools: Spot Ref.");  // DEBUG

                        // Reference spotting uses the zoom byte range without any ratio or channel
                        // scaling; for example, zoom bytes 40000 to 200000 in a stereo file become
                        // frames 10000 to 50000.
                        regstart = metaFile.zoomStartBytes;
                        regstop = metaFile.zoomEndBytes;
                        regstart = regstart / ((_iBits / 8) * fileChannels);
                        regstop = regstop / ((_iBits / 8) * fileChannels);
                    }
                    else if (_bSpotWithHandles && options.IdxSpotWithHandles == 0 && bRegion)
                    {
                        Utils.DeepLogWrite($"SpotProTools: 07A");  // DEBUG

                        regstart = metaFile.zoomStartBytes;
                        regstop = metaFile.zoomEndBytes;
                        // The ratio calculation is necessary when the sample rates don't match but was getting nukes by the matching sample rates.
                        Utils.DeepLogWrite($"SpotProTools: 07A");  // DEBUG

                        // Both zoom positions go through PitchRatio and are then multiplied by
                        // FileRatio, so the range is mapped onto the file on disk before the
                        // channel adjustments.
                        double fileRatio = FileRatio(metaFile);
                        regstart = (long)(PitchRatio(metaFile.zoomStartBytes, metaFile) * fileRatio);
                        regstop = (long)(PitchRatio(metaFile.zoomEndBytes, metaFile) * fileRatio);

                        Utils.DeepLogWrite($"SpotProTools: 07B");  // DEBUG

                        // Example: with 6 channels, a scaled start of 60000 bytes becomes (60000 /
                        // 6) × 2 = 20000. Integer division drops any remainder before the
                        // doubling.
                        if (metaFile.isDMixStereo && metaFile.channels != 0)
                        {
                            // Summed mix in Stereo Final Mix: byte offsets are mono,
                            // divide by channels and multiply by 2 to get the stereo domain.
                            regstart = (regstart / metaFile.channels) * 2;
                            regstop = (regstop / metaFile.channels) * 2;
                        }
                        else if ((metaFile.isDMixMono || iSoloed != 0) && metaFile.channels != 0)
                        {
                            // Genuinely mono file (isDMixMono) or single track soloed:
                            // divide by channels (not SplitCount).
                            regstart = regstart / metaFile.channels;
                            regstop = regstop / metaFile.channels;
                        }
                        else if (soundPlayer._IsSplitFiles && iSoloed == 0)
                        {
                            // Split playback multiplies the offsets back up by the number of split
                            // files; for example, with SplitCount 4 a start of 10000 becomes 40000
                            // bytes.
                            regstart = regstart * soundPlayer.SplitCount;
                            regstop = regstop * soundPlayer.SplitCount;
                        }
                        ////////////////////////////

                        Utils.DeepLogWrite($"SpotProTools: 07C");  // DEBUG

                        // A zero stop, such as a range that scaled down to nothing, falls back to
                        // the len field so the region runs to that length instead of being empty.
                        if (regstop == 0)
                        {
                            regstop = len;
                        }

                        // Byte offsets become sample frames only after all scaling, so the channel
                        // adjustments above work in bytes.
                        regstart = regstart / ((_iBits / 8) * fileChannels);
                        regstop = regstop / ((_iBits / 8) * fileChannels);

                        Utils.DeepLogWrite($"SpotProTools: 07D");  // DEBUG
                    }
                    else if (_bSpotWithHandles && options.IdxSpotWithHandles != 0 && bRegion)
                    {
                        // User Definable Spot with Handles
                        Utils.DeepLogWrite($"SpotProTools: 08A");  // DEBUG

                        // This is the decoded stream's length in bytes; it caps the region stop
                        // further down.
                        double _dFileLength = Bass.BASS_ChannelGetLength(dstream);

                        double fRatio = FileRatio(metaFile); // freq is invalid for DMix, so must use peak ratio

                        // Region start and length are scaled separately. The length is taken from
                        // the unscaled byte difference, so truncation in the start does not shift
                        // the length.
                        double _dStart = PitchRatio(metaFile.zoomStartBytes, metaFile) * fRatio;
                        long _iLength_ = metaFile.zoomEndBytes - metaFile.zoomStartBytes;
                        _iLength_ = (long)(PitchRatio(_iLength_, metaFile) * fRatio);

                        // regstart first holds the handle size (scaled by PitchRatio, then
                        // doubled), not a position; below, it is limited by the region start.
                        regstart = ((long)PitchRatio(GetHandleBytes(metaFile), metaFile)) * 2;

                        Utils.DeepLogWrite($"SpotProTools: 08B");  // DEBUG

                        if (metaFile.isDMixStereo && metaFile.channels != 0)
                        {
                            // Summed/mono mix in Stereo Final Mix: byte offsets are mono,
                            // multiply back to stereo domain by dividing by channels then
                            // multiplying by 2.
                            _iLength_ = (_iLength_ / metaFile.channels) * 2;
                            regstart = (regstart / metaFile.channels) * 2;
                        }
                        else if ((metaFile.isDMixMono || iSoloed != 0) && metaFile.channels != 0)
                        {
                            // Genuinely mono file or single soloed track — byte offsets are
                            // already in mono domain, divide by channels to get file-relative
                            // mono byte offsets (not SplitCount which is a different thing).
                            _iLength_ = _iLength_ / metaFile.channels;
                            regstart = regstart / metaFile.channels;
                        }
                        else if (soundPlayer._IsSplitFiles && iSoloed == 0)
                        {
                            // Split files are treated as mono for the byte-to-frame conversion,
                            // and this single channel count is also what gets sent on with the
                            // file and used for the channel layout lookup.
                            fileChannels = 1;
                        }
                        ///////////////////////////

                        Utils.DeepLogWrite($"SpotProTools: 08C");  // DEBUG

                        // The start is the smaller of the doubled handle and the scaled region
                        // start. Example: handle 19200, region start 10000 and length 96000 give a
                        // start of 10000 and a stop of 106000 bytes, which are frames 2500 and
                        // 26500 in stereo.
                        if (_dStart < regstart)
                        { regstart = (long)_dStart; }
                        regstop = regstart + _iLength_;

                        // Clamping to zero keeps the start from being negative.
                        if (regstart <= 0)
                        { regstart = 0; }

                        // The stop is capped at the stream's byte length, so handles cannot run
                        // past the end of the file.
                        if (regstop > (long)_dFileLength)
                        {
                            regstop = (long)_dFileLength;
                        }

                        Utils.DeepLogWrite($"SpotProTools: 08D");  // DEBUG

                        regstart = regstart / ((_iBits / 8) * fileChannels);
                        regstop = regstop / ((_iBits / 8) * fileChannels);

                        Utils.DeepLogWrite($"SpotProTools: 08E");  // DEBUG

                    }
                    else
                    {
                        Utils.DeepLogWrite($"SpotProTools: 09A");  // DEBUG

                        // Non-Spot with Handles / Non-Spot mode
                        regstart = 0;
                        // The whole file is sent: start 0 and stop equal to the frame count; for
                        // example, 384000 bytes in stereo give 384000 / 2 / 2 = 96000.
                        regstop = Bass.BASS_ChannelGetLength(dstream);
                        regstop = (regstop / fileChannels) / (_iBits / 8);  // Konvert to Samples

                        Utils.DeepLogWrite($"SpotProTools: 09B");  // DEBUG

                        // Only in Ultra mode on the Original tab, and only when files are not
                        // spotted in line or just one file is queued, is the sync point turned
                        // into a start offset.
                        if (IsUltra && TabState == TabStateEnum.Original && (!options.IsSpotMultipleFilesInLine || bOneFileOnly))
                        {
                            // The sync point is divided by FileRatio, passed through PitchRatio
                            // and multiplied by a new FileRatio value. The result is then negated,
                            // so the file is placed that many samples before the insertion point.
                            iSyncOffset = (long)syncPoint;
                            iSyncOffset = (long)(iSyncOffset * 100L / 100.0);
                            iSyncOffset = (long)(iSyncOffset / FileRatio(metaFile));
                            double fileRatioRightNow = FileRatio(metaFile);
                            iSyncOffset = (long)(PitchRatio(iSyncOffset, metaFile) * fileRatioRightNow);
                            iSyncOffset = iSyncOffset * -1;
                        }
                        ////////////////


                        Utils.DeepLogWrite($"SpotProTools: 09C");  // DEBUG
                    }
                }
                catch (Exception ex)
                {
                    Utils.DeepLogWrite("SpotProTools: ERROR" + ex.ToString());  // DEBUG
                    Utils.LogWrite(LogEventType.INFO, "Couldn't spot file...\r\n" + Path.GetFileName(fileName));
                    bAnyFileFailed = true;
                    continue;
                }
                finally
                {
                    // dstream stays 0 when creation failed, so only a real handle is freed.
                    if (dstream != 0)
                    {
                        Bass.BASS_StreamFree(dstream);
                    }
                }

                Utils.DeepLogWrite($"SpotProTools: 10A");  // DEBUG

                // Unless the option is on, the queued description is replaced by the file name
                // without its extension, so region names follow the files.
                if (!options.IsUseDescriptionForRegionName)
                {
                    description = System.IO.Path.GetFileNameWithoutExtension(fileName);
                }

                Utils.DeepLogWrite($"SpotProTools: 10B");  // DEBUG

                // The detected layout and mask are only written to the deep log here; the send
                // calls receive fileChannels instead.
                var (sChannelConfigString, iChannelMaskUInt32) = ChannelLayout.GetChannelConfigurationFromFile(fileName, fileChannels);

                Utils.DeepLogWrite($"SpotProTools: Channel config: {sChannelConfigString} (mask: 0x{iChannelMaskUInt32:X})");  // DEBUG

                Utils.DeepLogWrite($"SpotProTools: SENDING → file={System.IO.Path.GetFileName(fileName)}, regstart={regstart}, regstop={regstop}, fileLen={_iFileLength}, trackOffset={iTrackOffset}, syncOffset={iSyncOffset}, fileChannels={fileChannels}, desc={description}");  // DEBUG

                // New-SDK transfers ignore every computed position and send only the path. New-SDK
                // spotting sends 64-bit positions plus the file length. Legacy mode goes through
                // CallProTools.
                if (IsXfering && !elvezoOptions.Instance.TargetAppsOption.IsUseLegacySpotting)
                {
                    Utils.DeepLogWrite($"SpotProTools: Mode=NewSDK ImportToBin (macOS)");  // DEBUG
                    bSuccess = ProToolsSDK.ImportAudioToBin(fileName);
                }
                else if (!elvezoOptions.Instance.TargetAppsOption.IsUseLegacySpotting)
                {
                    Utils.DeepLogWrite($"SpotProTools: Mode=NewSDK SpotAudioRegion (macOS)");  // DEBUG
                    bSuccess = ProToolsSDK.SpotAudioRegion(fileName, regstart, regstop, fileChannels, iTrackOffset, iSyncOffset, 1, _iFileLength, description);
                }
                else
                {
                    Utils.DeepLogWrite($"SpotProTools: Mode=Legacy CallProTools (macOS)");  // DEBUG
                    // The legacy call takes int positions, so the long values are narrowed, and
                    // success means a return value of exactly 1.
                    bSuccess = Permission.Permission.CallProTools(8738, fileName, description, (int)regstart, (int)regstop, iTrackOffset, (int)iSyncOffset, 1) == 1;
                }

                Utils.DeepLogWrite($"SpotProTools: 11 result={bSuccess}");  // DEBUG

                // The link setting is restored before returning, but the remaining queue entries
                // and the mode flags are left as they are.
                if (!bSuccess)
                {
                    Focus();
                    Utils.LogWrite(LogEventType.INFO, "Couldn't spot file...\r\n" + Path.GetFileName(fileName));
                    if (_iLinkTrackAndEditSelOriginal == 0)
                    {
                        ProToolsSDK.RestoreLinkTrackAndEditSelection();
                    }
                    return false;
                }
                else
                {
                    // _iCountToSpot starts at the queue count and drops by one per success, so it
                    // is positive throughout the loop unless the queues got out of step.
                    if (_iCountToSpot > 0)
                    {
                        if (options.IsSpotMultipleFilesInLine)
                        {
                            // Multiple spotting in Original Ultra App. It's two steps to spot one file.
                            // The first step creates the mixpulledown markers and the second step turns it into a single Mastertrack audio file.
                            if (_bSpotWithHandles || isForceRef)
                            {
                                // With handles or force reference the next file starts after this
                                // region's length; for example, frames 2500 to 26500 advance the
                                // offset by 24000.
                                iSyncOffset = iSyncOffset + regstop - regstart;
                            }
                            else
                            {
                                // This seems to set the stage for next file without manual frame tweaking.
                                iSyncOffset += regstop;
                            }
                        }
                        else
                        {
                            // 2.1 Multiple Single Spots, no dragging, iTrackOffset is for dst track.
                            iTrackOffset++;
                        }
                    }
                    // Only counts successes; failures return earlier or continue before reaching
                    // this line.
                    _iCountToSpot--;
                }
            }

            // Restore PT's "Link Track and Edit Selection" to its original value now that
            // the entire spot operation is complete.
            if (_iLinkTrackAndEditSelOriginal == 0)
            {
                // Runs once after the whole queue, so the setting stays linked for every file in
                // between.
                ProToolsSDK.RestoreLinkTrackAndEditSelection();
                Utils.DeepLogWrite("SpotProTools: Restored 'Link Track and Edit Selection' to OFF");  // DEBUG
            }

            Utils.DeepLogWrite("SpotProTools: END <<<<<<");  // DEBUG

            // The flags reset once the whole queue has been processed.
            IsSpotting = false;
            IsXfering = false;
            // The flags are cleared even when some files failed to open; only the send-failure
            // path returns earlier and skips this.
            return !bAnyFileFailed;
        }

        /// <summary>
        /// Same queue walk and region arithmetic as SpotProTools, but without the force-reference
        /// guard, cursor seeding, new-SDK calls or link-setting handling. Every file goes through
        /// CallLogic with int positions. It does not clear IsSpotting or IsXfering itself.
        /// </summary>
        public bool SpotLogic()
        {
            Utils.DeepLogWrite($"SpotToTargetApp(): SpotLogic() Start >>>>>>>>>");
            bool bAnyFileFailed = false;

            short iTrackOffset = 0;
            long iSyncOffset = 0;

            if (!IsSpotting && !IsXfering)
            {
                return false;
            }

            if (IsXfering)
            {
                iTrackOffset = -999;
            }

            // Spot files ////////////////////////////////////////////////////
            int _iBits = 16;
            int _iCountToSpot = filesToSpot.Count;
            bool bOneFileOnly = false;
            if (_iCountToSpot == 1)
            {
                bOneFileOnly = true;
            }

            var options = elvezoOptions.Instance.TargetAppsOption;
            bool _bSpotWithHandles = options.IsSpotWithHandles;

            while (filesToReferenceForSpot.Count > 0)
            {
                /////////////////////////////////////////////////////////////
                TagModel metaFile = filesToReferenceForSpot.Dequeue();
                GetTransferSampleRate(metaFile.sample_rate);
                string fileName = filesToSpot.Dequeue();
                string description = descriptionsToSpot.Dequeue();
                int fileChannels = channelsToSpot.Dequeue();
                sampleRateToSpot.Dequeue();
                double syncPoint = syncPointToSpot.Dequeue();
                long regstart = 0;
                long regstop = 0;

                int dstream = 0;

                if (Bass.BASS_Init(0, GetTransferSampleRate(metaFile.sample_rate), BASSInit.BASS_DEVICE_DEFAULT, IntPtr.Zero))
                {
                    if (Bass.BASS_ErrorGetCode() != BASSError.BASS_OK)
                    {
                        continue;
                    }
                }

                try
                {
                    dstream = Bass.BASS_StreamCreateFile(fileName, 0, 0, BASSFlag.BASS_STREAM_DECODE);
                    if (dstream == 0)
                    {
                        Utils.LogWrite(LogEventType.INFO, "Couldn't spot file for Logic Spotting...\r\n" + Path.GetFileName(fileName));
                        bAnyFileFailed = true;
                        continue;
                    }

                    // Unlike SpotProTools, a region also counts when the view model's own
                    // isRegion() is true, so the handle branches can apply even if the file's tag
                    // has no region.
                    bool bRegion = metaFile.IsRegion() || isRegion();
                    Utils.DeepLogWrite($"SpotLogic: bRegion={bRegion}, IsRegion()={metaFile.IsRegion()}, isRegion()={isRegion()}, mrkYellowVisible={metaFile.mrkYellowVisible}, isZoomed={metaFile.isZoomed}, startSec={metaFile.startSec}, endSec={metaFile.endSec}, zoomStartBytes={metaFile.zoomStartBytes}, zoomEndBytes={metaFile.zoomEndBytes}");  // DEBUG

                    if (bIsRegionTailProcess)
                    {
                        bRegion = false;
                    }

                    if (isForceRef && metaFile.IsRegion())
                    {
                        Utils.DeepLogWrite($"Logic Pro: Spot Ref.");  // DEBUG

                        // Reference spotting here also checks IsRegion() alone, so neither
                        // isRegion() nor bIsRegionTailProcess affects this branch.
                        regstart = metaFile.zoomStartBytes;
                        regstop = metaFile.zoomEndBytes;
                        regstart = regstart / ((_iBits / 8) * fileChannels);
                        regstop = regstop / ((_iBits / 8) * fileChannels);
                    }
                    else if (_bSpotWithHandles && options.IdxSpotWithHandles == 0 && bRegion)
                    {
                        regstart = metaFile.zoomStartBytes;
                        regstop = metaFile.zoomEndBytes;
                        double fileRatio = FileRatio(metaFile);
                        regstart = (long)(PitchRatio(metaFile.zoomStartBytes, metaFile) * fileRatio);
                        regstop = (long)(PitchRatio(metaFile.zoomEndBytes, metaFile) * fileRatio);
                        if (metaFile.isDMixStereo && metaFile.channels != 0)
                        {
                            regstart = (regstart / metaFile.channels) * 2;
                            regstop = (regstop / metaFile.channels) * 2;
                        }
                        else if ((metaFile.isDMixMono || iSoloed != 0) && metaFile.channels != 0)
                        {
                            regstart = regstart / metaFile.channels;
                            regstop = regstop / metaFile.channels;
                        }
                        else if (soundPlayer._IsSplitFiles && iSoloed == 0)
                        {
                            regstart = regstart * soundPlayer.SplitCount;
                            regstop = regstop * soundPlayer.SplitCount;
                        }
                        // Falls back to the len field when the scaled stop is 0, as in
                        // SpotProTools.
                        if (regstop == 0)
                        {
                            regstop = len;
                        }

                        regstart = regstart / ((_iBits / 8) * fileChannels);
                        regstop = regstop / ((_iBits / 8) * fileChannels);
                    }
                    else if (_bSpotWithHandles && options.IdxSpotWithHandles != 0 && bRegion)
                    {
                        // User Definable Spot with Handles
                        Utils.DeepLogWrite($"Logic Pro: User Definable Spot with Handles branch");  // DEBUG

                        // This branch mirrors the user-defined handle branch in SpotProTools: the
                        // start is the smaller of the doubled handle and the scaled region start,
                        // and the stop is that start plus the length, capped at the stream's byte
                        // length.
                        double _dFileLength = Bass.BASS_ChannelGetLength(dstream);

                        double fRatio = FileRatio(metaFile); // freq is invalid for DMix, so must use peak ratio

                        double _dStart = PitchRatio(metaFile.zoomStartBytes, metaFile) * fRatio;
                        long _iLength_ = metaFile.zoomEndBytes - metaFile.zoomStartBytes;
                        _iLength_ = (long)(PitchRatio(_iLength_, metaFile) * fRatio);

                        regstart = ((long)PitchRatio(GetHandleBytes(metaFile), metaFile)) * 2;

                        Utils.DeepLogWrite($"Logic Pro: fileLength={_dFileLength}, ratio={fRatio}, start={_dStart}, length={_iLength_}, regstart={regstart}, handleBytes={GetHandleBytes(metaFile)}, zoomStartBytes={metaFile.zoomStartBytes}, zoomEndBytes={metaFile.zoomEndBytes}");  // DEBUG

                        if (metaFile.isDMixStereo && metaFile.channels != 0)
                        {
                            _iLength_ = (_iLength_ / metaFile.channels) * 2;
                            regstart = (regstart / metaFile.channels) * 2;
                        }
                        else if ((metaFile.isDMixMono || iSoloed != 0) && metaFile.channels != 0)
                        {
                            // Genuinely mono file or single soloed track — divide by channels only,
                            // not SplitCount. See the same comment in SpotProTools().
                            _iLength_ = _iLength_ / metaFile.channels;
                            regstart = regstart / metaFile.channels;
                        }
                        else if (soundPlayer._IsSplitFiles && iSoloed == 0)
                        {
                            // As in SpotProTools, split files convert as one channel, and the
                            // value 1 stays in fileChannels for the rest of the iteration.
                            fileChannels = 1;
                        }
                        ///////////////////////////

                        if (_dStart < regstart)
                        { regstart = (long)_dStart; }
                        regstop = regstart + _iLength_;

                        if (regstart <= 0)
                        { regstart = 0; }

                        if (regstop > (long)_dFileLength)
                        {
                            regstop = (long)_dFileLength;
                        }

                        regstart = regstart / ((_iBits / 8) * fileChannels);
                        regstop = regstop / ((_iBits / 8) * fileChannels);
                    }
                    else
                    {
                        Utils.DeepLogWrite($"Logic Pro: Non-Spot with Handles (else) branch. bSpotWithHandles={_bSpotWithHandles}, IdxSpotWithHandles={options.IdxSpotWithHandles}, bRegion={bRegion}");  // DEBUG

                        // Non-Spot with Handles
                        regstart = 0;
                        regstop = Bass.BASS_ChannelGetLength(dstream);
                        // Whole-file stop in frames: stream bytes divided by channels, then by 2
                        // bytes per sample.
                        regstop = (regstop / fileChannels) / (_iBits / 8);  // Konvert to Samples

                        // Same sync-point placement as SpotProTools; the negated result is what
                        // CallLogic receives as its sync offset.
                        if (IsUltra && TabState == TabStateEnum.Original && (!options.IsSpotMultipleFilesInLine || bOneFileOnly))
                        {
                            iSyncOffset = (long)syncPoint;
                            iSyncOffset = (long)(iSyncOffset * 100L / 100.0);
                            iSyncOffset = (long)(iSyncOffset / FileRatio(metaFile));
                            double fileRatioRightNow = FileRatio(metaFile);
                            iSyncOffset = (long)(PitchRatio(iSyncOffset, metaFile) * fileRatioRightNow);
                            iSyncOffset = iSyncOffset * -1;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Utils.LogWrite(LogEventType.INFO, "Couldn't spot file for Logic Spotting...\r\n" + Path.GetFileName(fileName) + "\r\n" + ex.Message);
                    bAnyFileFailed = true;
                    continue;
                }
                finally
                {
                    if (dstream != 0)
                    {
                        Bass.BASS_StreamFree(dstream);
                    }
                }

                if (!options.IsUseDescriptionForRegionName)
                {
                    description = System.IO.Path.GetFileNameWithoutExtension(fileName);
                }

                Utils.DeepLogWrite($"Spotting to Logic Pro: 02 regstart={regstart}, regstop={regstop}, trackOffset={iTrackOffset}, syncOffset={iSyncOffset}");  // DEBUG


                // Positions and sync offset are narrowed to int for this call, and only a return
                // value of 1 counts as success.
                int _iResult = Permission.Permission.CallLogic(8738, fileName, description, (int)regstart, (int)regstop, iTrackOffset, (int)iSyncOffset, 1);
                Utils.DeepLogWrite($"Spotting to Logic Pro: 03");
                // Returns at once, so any later files stay queued for a future call.
                if (_iResult != 1)
                {
                    Focus();
                    Utils.LogWrite(LogEventType.INFO, "Couldn't spot file for Logic Spotting...\r\n" + Path.GetFileName(fileName));
                    return false;
                }

                Utils.DeepLogWrite($"Spotting to Logic Pro: 04");

                // Unlike SpotProTools, the sync offset and track offset are not advanced here, so
                // every file after the first is sent with the same offsets.
                _iCountToSpot--;
            }
            Utils.DeepLogWrite($"Spotting to Logic Pro: END. <<<<<<<<<<");  // DEBUG
            // False if any file failed to open or measure, even though the rest were sent.
            return !bAnyFileFailed;
        }

        /// <summary>
        /// Returns the exception message, or an empty string when the exchange threw nothing; the
        /// reply that is read back is not part of the return value.
        /// </summary>
        private static string CallNuendo(string fullCommand)
        {
            string errMsg = "";

            // The command is sent null-terminated; appending only when absent avoids a double
            // terminator.
            if (!fullCommand.EndsWith("\0"))
                fullCommand += "\0";

            try
            {
                // The mutex serializes the whole write-then-read exchange, so replies from two
                // callers cannot interleave. It is released in finally even when a pipe call
                // throws.
                NuendoLockInput.WaitOne();
                using (var pipeOut = new NamedPipeClientStream(".", "ElveZoNuendoPipe_IN", PipeDirection.Out))
                {
                    // Connect waits up to 2000 ms for the pipe server to accept.
                    pipeOut.Connect(2000);

                    // Unicode here is UTF-16 little-endian, so the terminator goes out as two zero
                    // bytes.
                    byte[] buffer = System.Text.Encoding.Unicode.GetBytes(fullCommand);
                    pipeOut.Write(buffer, 0, buffer.Length);
                }

                using (var pipeIn = new NamedPipeClientStream(".", "ElveZoNuendoPipe_OUT", PipeDirection.In))
                {
                    // This connect has no timeout and waits until the reply pipe is available.
                    pipeIn.Connect();

                    StringBuilder sb = new StringBuilder();
                    // A single read of at most 1 MiB is taken; a longer reply would be cut at that
                    // size.
                    byte[] readBuffer = new byte[1048576];
                    // PerformRead returns -1 on timeout, so only a positive count is decoded.
                    int nBytes = PerformRead(pipeIn, readBuffer, readBuffer.Length);
                    if (nBytes > 0)
                    {
                        byte[] minBuffer = new byte[nBytes];
                        for (int i = 0; i < nBytes; ++i)
                            minBuffer[i] = readBuffer[i];
                        string temp = System.Text.Encoding.Unicode.GetString(minBuffer);
                        sb.Append(temp);
                    }
                }

            }
            catch (Exception ex)
            {
                // Connect timeouts and I/O errors from either pipe end up here as the returned
                // message.
                errMsg = ex.Message;
            }
            finally
            {
                NuendoLockInput.ReleaseMutex();
            }

            return errMsg;
        }
        /// <summary>
        /// Waits up to 2000 ms for one asynchronous read and returns the byte count, or -1 on
        /// timeout. On timeout it closes the stream so that the pending read can end.
        /// </summary>
        private static int PerformRead(NamedPipeClientStream readStream, byte[] buffer, int nBytes)
        {
            IAsyncResult iResult = null;
            try
            {
                iResult = readStream.BeginRead(buffer, 0, nBytes, null, null);
                // time to wait in ms
                if (iResult.AsyncWaitHandle.WaitOne(2000))
                {
                    // EndRead gives the number of bytes read, which can be 0 if the other end
                    // closed the pipe.
                    return readStream.EndRead(iResult);
                }
                else
                {
                    // Closing the pipe cancels the pending read so EndRead can complete.
                    readStream.Close();
                    // Errors from ending the cancelled read are swallowed because the timeout
                    // result is already decided.
                    try { readStream.EndRead(iResult); } catch (Exception) { }
                    // answer took too long
                    return -1;
                }
            }
            finally
            {
                // The wait handle belongs to the async result and is closed on both the success
                // path and the timeout path.
                if (iResult != null)
                    // need to close handle to prevent leaking
                    iResult.AsyncWaitHandle.Close();
            }
        }
        /// <summary>
        /// Creates a client object for each pipe name and closes it without calling Connect, so no
        /// connection is made here.
        /// </summary>
        private void HangUpNuendo()
        {
            using (var pipeIn = new NamedPipeClientStream(".", "ElveZoNuendoPipe_OUT", PipeDirection.In))
            {
                pipeIn.Close();
            }
            using (var pipeOut = new NamedPipeClientStream(".", "ElveZoNuendoPipe_IN", PipeDirection.Out))
            {
                pipeOut.Close();
            }
        }
        /// <summary>
        /// Sends every queued path as one command. Returns false without sending when the command
        /// exceeds 4,194,304 characters; otherwise returns whether CallSKI reported 1.
        /// </summary>
        public bool XferToNuendo()
        {
            int _iCountToSpot = filesToSpot.Count;
            int _iTotalFilesToSpot = filesToSpot.Count;
            // Example command: two files give "xfertopool file", a tab, the first path, a tab,
            // then the second path.
            string commandLine = "xfertopool file";
            foreach (string fileName in filesToSpot)
            {
                commandLine += "\t" + fileName;
                _iCountToSpot--;
            }
            // The limit is 4,194,304 UTF-16 characters. filesToSpot is left intact when this
            // returns false.
            if (commandLine.Length > 4194304)  // SKI out of Range!
            {
                return false;
            }
            // Only filesToSpot is emptied here; the other parallel queues are not touched by this
            // method.
            filesToSpot.Clear();

            // The queue is cleared before the call, so a failed transfer does not leave the paths
            // queued.
            bool bXfered = Permission.Permission.CallSKI(8738, commandLine) == 1;

            if (bXfered)
            {
                // The marker text depends on mode and count: reference mode always uses the
                // reference label, one file gives the singular label, and three files give "3
                // Files Xfer'd".
                if (isForceRef)
                    Utils.SetMark("XFER Ref Complete");
                else
                    if (_iTotalFilesToSpot == 1)
                    Utils.SetMark("File Xfer'd");
                else
                    Utils.SetMark(_iTotalFilesToSpot.ToString() + " Files Xfer'd");
            }

            return bXfered;
        }
    }
}
