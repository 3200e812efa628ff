/*
 * Sends queued audio files to an external target application, either as positioned regions
 * (SpotLogic, SpotNuendo, SpotReaper) or as plain file transfers (XferToNuendo, XferToReaper). The
 * spot methods take one entry per pass from several queues that are filled in step, open the file
 * as a BASS decode stream only to measure it, and work out a start and length for the chosen
 * handle mode. FileRatio, PitchRatio, GetHandleSeconds and GetHandleBytes do the scaling. Each
 * result becomes a tab-separated command passed to a Permission call. CallNuendo and CallReaper
 * talk over local named pipes, and each holds its own mutex for the whole exchange, while the
 * remaining methods check whether a plugin or target process is present.
 */
using System;
using System.IO.Pipes;
using System.Text;
using System.Diagnostics;
using System.Security.Principal;
using System.Threading;
using System.Runtime.InteropServices;
using Avalonia.Controls;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.Models;
using elvezo.Models.Options;
using Un4seen.BassAsio;
using Un4seen.Bass;
using elvezo.Permission;
using Dock.Model.Controls;
using Dock.Model.Mvvm.Controls;
using System.Linq;

namespace elvezo.ViewModels
{
    public partial class MainWindowViewModel
    {
        // Spotting
        public bool SpotLogic()
        {
            Utils.DeepLogWrite("SpotToTargetApp(): SpotLogic() Start >>>>>>>>>");
            // Passed to CallLogic as a mode flag: it stays 0 for spotting and becomes -999 when
            // IsXfering is set.
            short nTimeSpotParam = 0;
            // Only the Ultra create-tab branch of the full-source case sets this sync offset;
            // every other path passes 0 to CallLogic.
            long iTimeSpotParam = 0;
            bool blnReturn = false;
            bool bAnyFileFailed = false;
            // Returns before any queue is touched, so the queued entries stay in place when
            // neither mode is active.
            if (!IsSpotting && !IsXfering)
            {
                return false;
            }

            if (IsXfering)
            {
                nTimeSpotParam = -999; // Xfer Mode.
            }
            // Used only as iChannels / 8, which is 2 bytes per sample, so bytes divided by (2 *
            // channels) gives frames; for example 192000 bytes of stereo gives 48000 frames.
            int iChannels = 16; // DAW default is 2 channels, 16bit (2 bytes per channel
            long fileOffset = 0;

            int iCount = filesToSpot.Count;
            // bSingleFile feeds the Ultra sync condition, which also allows the sync offset when
            // files are spotted in line but only one is queued.
            bool bSingleFile = false;
            if (iCount == 1)
            {
                bSingleFile = true;
            }

            TargetAppsOption targetAppsOption = elvezoOptions.Instance.TargetAppsOption;
            bool bSpotWithHandles = targetAppsOption.IsSpotWithHandles;

            // Each pass takes one item from every queue, so all of them must hold the same number
            // of entries in the same order, or paths, descriptions and tags drift apart.
            while (filesToReferenceForSpot.Count > 0)
            {
                TagModel refTagModel = filesToReferenceForSpot.Dequeue();

                // Override sample rate for Logic Pro using Import Sample Rate preference
                fileOffset = GetTransferSampleRate(refTagModel.sample_rate); // Xfer override

                string TimeSpotParam = filesToSpot.Dequeue();
                string description = descriptionsToSpot.Dequeue();
                int channels = channelsToSpot.Dequeue();
                long sampleRate = sampleRateToSpot.Dequeue();
                double syncPoint = syncPointToSpot.Dequeue();

                long sampleOffset = 0;
                long sampleEndpoint = 0;

                int stream = 0;
                int device = 0;

                // The decode stream below needs BASS initialised; device 0 is the BASS no-sound
                // device, which is enough because the file is only measured, never played.
                if (Bass.BASS_Init(device, GetTransferSampleRate(refTagModel.sample_rate), BASSInit.BASS_DEVICE_DEFAULT, System.IntPtr.Zero))
                {
                    BASSError eError = Bass.BASS_ErrorGetCode();
                    if (eError != BASSError.BASS_OK)
                        continue;
                }

                try
                {
                    // BASS_STREAM_DECODE opens the file for reading and length queries only; a
                    // handle of 0 means BASS could not open it.
                    stream = Bass.BASS_StreamCreateFile(TimeSpotParam, 0L, 0L, BASSFlag.BASS_STREAM_DECODE);
                    if (stream == 0)
                    {
                        Utils.LogWrite(LogEventType.Warning, "Couldn't spot file for Logic Spotting...\r\n" + System.IO.Path.GetFileName(TimeSpotParam));
                        bAnyFileFailed = true;
                        // A file that cannot be opened is skipped and the loop moves on; the
                        // failure only shows in the final return value.
                        continue;
                    }
                    // Region adjustment applies only to tags that are regions, and it is switched
                    // off while the region tail process runs.
                    bool AdjustAudio = refTagModel.IsRegion();
                    if (bIsRegionTailProcess)
                        AdjustAudio = false;
                    // A forced reference on a region sends the zoom byte range as it is, converted
                    // only to frames, with no pitch, rate or handle scaling.
                    if (isForceRef && refTagModel.IsRegion())
                    {
                        Utils.DeepLogWrite("Logic Pro: Spot Ref.");
                        sampleOffset = refTagModel.zoomStartBytes;
                        sampleEndpoint = refTagModel.zoomEndBytes;
                        // reduce sample offset and end point to sample frames
                        sampleOffset /= ((iChannels / 8) * channels);
                        sampleEndpoint /= ((iChannels / 8) * channels);
                    }
                    else if (bSpotWithHandles && targetAppsOption.IdxSpotWithHandles == 0 && AdjustAudio)
                    {
                        // Handle Earlier Audio
                        sampleOffset = refTagModel.zoomStartBytes;
                        sampleEndpoint = refTagModel.zoomEndBytes;

                        /* file ratio, <<<<<<<<<<<<<<<<< */
                        double dFileRatio = FileRatio(refTagModel);
                        // Get the sample offset rate indifferently of the file format (8,16,24,32)
                        sampleOffset = (long)(PitchRatio(refTagModel.zoomStartBytes, refTagModel) * dFileRatio);
                        // Get the sample endpoint rate indifferently of the file format (8,16,24,32)
                        sampleEndpoint = (long)(PitchRatio(refTagModel.zoomEndBytes, refTagModel) * dFileRatio);

                        // #1381 Control For Dual Mono
                        if (refTagModel.isDMixMono && refTagModel.channels != 0)
                        {
                            // Dual mono: divide by the tag's channel count, then double; for
                            // example 6 channels and an offset of 600000 gives 200000.
                            sampleOffset = sampleOffset / refTagModel.channels * 2;
                            sampleEndpoint = sampleEndpoint / refTagModel.channels * 2;
                        }
                        else if ((refTagModel.isDMixMono || iSoloed != 0) && refTagModel.channels != 0) // when file is not full DualMono but has been solo'd in BH
                        {
                            // The first branch already takes isDMixMono, so this branch runs only
                            // when iSoloed is not zero; for example 4 channels turn 400000 into
                            // 100000.
                            sampleOffset /= refTagModel.channels;
                            sampleEndpoint /= refTagModel.channels;
                        }
                        // End
                        else if (soundPlayer._IsSplitFiles && iSoloed == 0)
                        {
                            // Split files are scaled up by SplitCount, and only when nothing is
                            // soloed.
                            sampleOffset *= soundPlayer.SplitCount;
                            sampleEndpoint *= soundPlayer.SplitCount;
                        }

                        // #1577 If the endpoint is zero then set to the IN-OUT tag so that a region can be render....will respect pitch etc.
                        if (sampleEndpoint == 0)
                        {
                            // Falls back to the raw zoom span in bytes; for example a start of
                            // 1000 and an end of 5000 give 4000, which the next step then turns
                            // into frames.
                            sampleEndpoint = refTagModel.zoomEndBytes - refTagModel.zoomStartBytes;
                        }

                        // reduce sample offset and end point to sample frames
                        sampleOffset /= ((iChannels / 8) * channels);
                        sampleEndpoint /= ((iChannels / 8) * channels);
                    }
                    else if (bSpotWithHandles && targetAppsOption.IdxSpotWithHandles != 0 && AdjustAudio)
                    {
                        // Handle in
                        double dLength = Bass.BASS_ChannelGetLength(stream);
                        /* file ratio, <<<<<<<<<<<<<<<<< */
                        double dFileRatio = FileRatio(refTagModel);
                        // The scaled region start is kept as a ceiling for the handle, so the
                        // handle can never reach back before the start of the file.
                        double dOffset = PitchRatio(refTagModel.zoomStartBytes, refTagModel) * dFileRatio;
                        long len = refTagModel.zoomEndBytes - refTagModel.zoomStartBytes;
                        len = (long)(PitchRatio(len, refTagModel) * dFileRatio);
                        // The handle size comes from GetHandleBytes, passes through PitchRatio, is
                        // truncated to long, and is then doubled.
                        sampleOffset = (long)PitchRatio(GetHandleBytes(refTagModel), refTagModel) * 2; // multi by 2 for two Bytes in the Array...

                        // #1381 Control For Dual Mono
                        if (refTagModel.isDMixStereo && refTagModel.channels != 0)
                        {
                            // This branch tests isDMixStereo, while the matching branch in the
                            // handle-0 case tests isDMixMono.
                            len = len / refTagModel.channels * 2;
                            sampleOffset = sampleOffset / refTagModel.channels * 2;
                        }
                        else if ((refTagModel.isDMixMono || iSoloed != 0) && refTagModel.channels != 0) // when file is not full DualMono but has been solo'd in BH
                        {
                            len /= refTagModel.channels;
                            sampleOffset /= refTagModel.channels;
                        }
                        // End
                        else if (soundPlayer._IsSplitFiles && iSoloed == 0)
                        {
                            // For split files channels is set to 1 instead of scaling, so the
                            // frame divisor further down becomes 2 rather than 2 * channels.
                            channels = 1;
                        }

                        // Worked example: a scaled region start of 30000 with a handle of 96000
                        // limits the offset to 30000.
                        if (dOffset < sampleOffset)
                        {
                            sampleOffset = (long)dOffset; // Min value - limited by the time of handle selection
                        }

                        // The endpoint is the handle offset plus the scaled region length, not the
                        // region's own end position.
                        sampleEndpoint = sampleOffset + len;

                        // Ensure the offset is alway greater to the zero ( 0 )
                        if (sampleOffset <= 0L)
                        {
                            sampleOffset = 0L;
                        }
                        // Ensure the endpoint is alway smaller to the lenth of the sound file
                        if (sampleEndpoint > (long)dLength)
                        {
                            // dLength is the decoded length in bytes from BASS_ChannelGetLength,
                            // so this clamps before the frame conversion.
                            sampleEndpoint = (long)dLength;
                        }
                        // reduce sample offset and end point to sample frames
                        sampleOffset /= ((iChannels / 8) * channels);
                        sampleEndpoint /= ((iChannels / 8) * channels);
                    }
                    else
                    {
                        // Full Src
                        sampleOffset = 0;
                        // The whole file is spotted: the offset is 0 and the end is the full
                        // decoded length in bytes, turned into frames on the next line.
                        sampleEndpoint = Bass.BASS_ChannelGetLength(stream);
                        // reduce sample offset and end point to sample frames
                        sampleEndpoint /= ((channels * (iChannels / 8)));

                        // The sync offset is computed only in the Ultra build on the create tab,
                        // and only when files are not spotted in line or just one file is queued.
                        if (IsUltra && TabState == TabStateEnum.eCreate && (!targetAppsOption.IsSpotMultipleFilesInLine || bSingleFile))
                        {
                            iTimeSpotParam = (long)syncPoint;
                            // The long is multiplied by 100 and divided by 100.0, then truncated
                            // back to long, which leaves the whole number as it was.
                            iTimeSpotParam = (long)((iTimeSpotParam * 100) / 100.0);
                            // Sync by Length
                            iTimeSpotParam = (long)(iTimeSpotParam / FileRatio(refTagModel));
                            double tmp = FileRatio(refTagModel);
                            // The value is first divided by FileRatio, then put through PitchRatio
                            // and multiplied by FileRatio again, so the rate ratio cancels out and
                            // only the pitch scaling remains.
                            iTimeSpotParam = (long)(PitchRatio(iTimeSpotParam, refTagModel) * tmp);
                            // Negated, so the sync point reaches CallLogic as a negative offset.
                            iTimeSpotParam *= -1;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception while measuring counts as a failed file, and the loop goes on
                    // to the next entry.
                    Utils.LogWrite(LogEventType.Warning, "Couldn't spot file for Logic Spotting...\r\n" + System.IO.Path.GetFileName(TimeSpotParam) + "\r\n" + ex.Message);
                    bAnyFileFailed = true;
                    continue;
                }
                finally
                {
                    // The finally block also runs when continue leaves the try, so every stream
                    // that was opened is freed; a handle of 0 is skipped.
                    if (stream != 0)
                    {
                        Bass.BASS_StreamFree(stream);
                    }
                }

                // Unless the option to use descriptions is on, the region is named after the file
                // name without its extension.
                if (!targetAppsOption.IsUseDescriptionForRegionName)
                {
                    description = System.IO.Path.GetFileNameWithoutExtension(TimeSpotParam);
                }

                Utils.DeepLogWrite("Spotting to Logic Pro: 02");

                // Call Logic API
                int iResult = Permission.Permission.CallLogic(MilaRaCode.AUDIOUTILITY, TimeSpotParam, description, (int)sampleOffset, (int)sampleEndpoint, nTimeSpotParam, (int)iTimeSpotParam, 1);

                Utils.DeepLogWrite("Spotting to Logic Pro: 03");
                // CallLogic returning 1 means success; any other value is treated as failure.
                blnReturn = iResult == 1;

                // A failed call ends the whole run at once and leaves the remaining entries in the
                // queues, while a file that fails to open only marks a failure and goes on.
                if (blnReturn == false)
                {
                    Focus();
                    Utils.LogWrite(LogEventType.Warning, "Couldn't spot file for Logic Spotting...\r\n" + System.IO.Path.GetFileName(TimeSpotParam));
                    return false;
                }

                Utils.DeepLogWrite("Spotting to Logic Pro: 04");

                iCount--;
            }

            Utils.DeepLogWrite("Spotting to Logic Pro: END. <<<<<<<<<<");

            // True when every file opened and measured; this includes an empty queue, where the
            // loop never runs.
            return !bAnyFileFailed;

        } // success

        //-----------------------------------------------------------
        // SpotNuendo - Insert Multitrack Files (*.wav)
        //-----------------------------------------------------------
        private static string CallNuendo(string fullCommand)
        {
            // The command must end with a null character; one is appended only when it is missing,
            // so callers may pass it either way.
            string fileList = fullCommand.EndsWith("\0") ? fullCommand : fullCommand + "\0";
            string output = "";

            try
            {
                // The mutex lets only one pipe exchange run at a time; the finally block releases
                // it even when connecting or writing throws.
                NuendoLockInput.WaitOne(); 
                // Send the list ...
                using (var writeStream = new NamedPipeClientStream(
                    ".", // Local machine
                    "ElveZoNuendoPipe_IN",
                    PipeDirection.Out))
                {
                    // Connect with a 2000 ms limit throws TimeoutException when no server is
                    // listening, and the catch below turns that into the returned message.
                    writeStream.Connect(2000);
                    // The command is sent as UTF-16 (Encoding.Unicode), so each character,
                    // including the terminating null, takes two bytes.
                    Encoding encoder = Encoding.Unicode;
                    byte[] buffer = encoder.GetBytes(fileList);

                    writeStream.Write(buffer, 0, buffer.Length);
                }
                // Get the response ...
                using (var readStream = new NamedPipeClientStream(
                    ".", // Local machine
                    "ElveZoNuendoPipe_OUT",
                    PipeDirection.In))
                {
                    // Connect without a timeout waits until the server opens its pipe; no time
                    // limit applies at this step.
                    readStream.Connect(); // turns blocking mode back on for the pipe
                    StringBuilder sb = new StringBuilder();
                    
                    // A single read of up to 1 MiB is made; a reply longer than that is cut off.
                    byte[] buffer = new byte[1048576];
                    // PerformRead returns -1 when it times out, so the nBytes > 0 test skips
                    // decoding in that case.
                    int nBytes = PerformRead(readStream, buffer, buffer.Length);
                    if (nBytes > 0)
                    {
                        byte[] b = new byte[nBytes];
                        for (int i = 0; i < nBytes; i++)
                        {
                            b[i] = buffer[i];
                        }
                        // The reply is decoded as UTF-16 to match the encoding of the request.
                        string msg = Encoding.Unicode.GetString(b);
                        sb.Append(msg);
                    }
                }
            }
            catch (Exception ex) 
            { 
               // The returned string is set only here, so callers get an empty string when the
               // exchange succeeds and the exception message when it fails.
               output = ex.Message;
            }
            finally
            {
                NuendoLockInput.ReleaseMutex();
            }

            return output;
        }

        /// <summary>
        /// Starts an asynchronous read and waits up to 2 seconds. It returns the byte count, or -1
        /// when the wait times out; the pipe is then closed so the pending read ends.
        /// </summary>
        static int PerformRead(NamedPipeClientStream readStream, byte[] buffer, int nBytes)
        {
            IAsyncResult result = null;
            try
            {
                result = readStream.BeginRead(buffer, 0, nBytes, null, null);

                // The read's own wait handle is waited on for 2000 ms.
                if (result.AsyncWaitHandle.WaitOne(2000)) // 2000 milliseconds timeout
                {
                    // EndRead returns the number of bytes read
                    return readStream.EndRead(result);
                }
                else
                {
                    readStream.Close();
                    try { readStream.EndRead(result); } catch (Exception) { }
                    return -1;
                }
            }
            finally
            {
                // The wait handle is closed on both paths, after EndRead has run or after the pipe
                // was closed.
                if (result != null) result.AsyncWaitHandle.Close();
            }
        }

        private void HangUpNuendo()
        {
            // The client is built and closed without calling Connect, so nothing is sent on the
            // pipe.
            using (var readStream = new NamedPipeClientStream(
                ".", // Local machine
                "ElveZoNuendoPipe_OUT",
                PipeDirection.In))
            {
                readStream.Close();
            }
            // Hang up ...
            using (var writeStream = new NamedPipeClientStream(
                    ".", // Local machine
                    "ElveZoNuendoPipe_IN",
                    PipeDirection.Out))
            {
                writeStream.Close();
            }
        }
        
        // Export Files from ElveZo to XferPoolFiles in Nuendo; no Regions are saved in Nuendo
        public bool XferToNuendo()
        {
            bool bRet = false;
            
            int iCount = filesToSpot.Count;

            // The file count is taken before the queue is emptied, because the queue is empty by
            // the time the mark text is built.
            int iFileCount = filesToSpot.Count;
		    // Export file only
            string TimeSpotParam = "xfertopool file";
            
            // Only filesToSpot is drained here; the other spot queues are left as they are.
            while (filesToSpot.Count > 0)
            {
                string TimeSpot = filesToSpot.Dequeue();
                // Paths are joined with tabs after the verb, for example "xfertopool
                // file\tA.wav\tB.wav".
                TimeSpotParam += "\t" + TimeSpot;

                iCount--;
            }
            // Limit length to 4096 x 1024
            if (TimeSpotParam.Length > 4194304)
            {
                // The queue has already been emptied at this point, so an oversized request loses
                // its entries and nothing is reported.
                return false;
            }
            // API v2
            int ret =  Permission.Permission.CallSKI(MilaRaCode.AUDIOUTILITY, TimeSpotParam);

            // CallSKI returning 1 is the only success value.
            bRet = ret == 1;
            
            if (bRet)
            {
                // The mark depends on the outcome: a forced reference, a single file, or a count
                // such as "3 Files Xfer'd".
                if (isForceRef) { Utils.SetMark("XFER Ref Complete", true); }
                else if (iFileCount == 1) { Utils.SetMark("File Xfer'd", true); }
                else { Utils.SetMark($"{iFileCount.ToString()} Files Xfer'd", true); }
            }
            
            return bRet;
        }

        private bool SpotNuendo()
        {
            bool bRet = false;
            string TimeSpotParam;
            int iCount = filesToSpot.Count;
            // The track index goes up by one per file when files are not placed in line.
            int iRegionCount = 0;

            // The timeline position in seconds that advances when files are placed in line.
            double regionStart = 0.0;
            TargetAppsOption targetAppsOption = elvezoOptions.Instance.TargetAppsOption;
            bool bSpotWithHandles = targetAppsOption.IsSpotWithHandles;
            int iSR = 0;

            while (filesToReferenceForSpot.Count > 0)
            {
                TagModel refTagModel = filesToReferenceForSpot.Dequeue();

                string description = descriptionsToSpot.Dequeue();
                iSR = GetTransferSampleRate(refTagModel.sample_rate); // Xfer override

                // Diacritics are removed from the description before it goes into the
                // tab-separated command.
                description = Utils.RemoveDiacritics(description); // there are some other path that just work as normal...

                string TimeSpotParam2 = filesToSpot.Dequeue();

                double dSyncPoint = syncPointToSpot.Dequeue();
                
                int channels = channelsToSpot.Dequeue();
                int sampleRate = (int)sampleRateToSpot.Dequeue();

                // The stream is opened only to convert bytes to seconds and read the length, and
                // it is freed after the branches below.
                int stream = Bass.BASS_StreamCreateFile(TimeSpotParam2, 0, 0, BASSFlag.BASS_STREAM_DECODE);
                double syncLength = 0.0;
                
                // Sync Big-Time
                if (IsUltra)
                {
                    // The sync point counts samples, and samples times channels times 2 gives
                    // bytes; for example 48000 samples of stereo gives 192000 bytes, which is 1 s
                    // at 48 kHz.
                    syncLength = Bass.BASS_ChannelBytes2Seconds(stream, ((int)(dSyncPoint)) * (channels * 2));
                }

                // The length of the whole file in seconds, used for the full-file command and for
                // the right-edge clamp.
                double dFileLength = Bass.BASS_ChannelBytes2Seconds(stream, Bass.BASS_ChannelGetLength(stream));

                if (!targetAppsOption.IsUseDescriptionForRegionName)
                {
                    description = System.IO.Path.GetFileNameWithoutExtension(TimeSpotParam2);
                }

                double tmpStart = Bass.BASS_ChannelBytes2Seconds(stream, refTagModel.zoomStartBytes);
                double tmpEnd = Bass.BASS_ChannelBytes2Seconds(stream, refTagModel.zoomEndBytes);
                // The duration comes from the values before rounding; only the start and end are
                // rounded to 2 decimals afterwards.
                double tmpDur = tmpEnd - tmpStart;

                tmpStart = Math.Round(tmpStart, 2);
                tmpEnd = Math.Round(tmpEnd, 2);

                // A forced reference keeps the region's own start and duration as BASS converted
                // them.
                if (isForceRef && refTagModel.IsRegion())
                {
                    Utils.DeepLogWrite("SpotNuendo: Spot Ref.");
                }
                else if (bSpotWithHandles && targetAppsOption.IdxSpotWithHandles == 0 && refTagModel.IsRegion())
                {
                    // The scaling is the same as the handle-0 case in SpotLogic, but it is done in
                    // seconds here instead of bytes.
                    double dFileRatio = FileRatio(refTagModel);
                    tmpStart = (PitchRatio(tmpStart, refTagModel) * dFileRatio);
                    tmpDur = (PitchRatio(tmpDur, refTagModel) * dFileRatio);

                    if (refTagModel.isDMixStereo && refTagModel.channels != 0)
                    {
                        tmpStart = tmpStart / refTagModel.channels * 2;
                        tmpDur = tmpDur / refTagModel.channels * 2;
                    }
                    else if ((refTagModel.isDMixMono || iSoloed != 0) && refTagModel.channels != 0)
                    {
                        tmpStart /= refTagModel.channels;
                        tmpDur /= refTagModel.channels;
                    }
                    else if (soundPlayer._IsSplitFiles && iSoloed == 0)
                    {
                        tmpStart *= soundPlayer.SplitCount;
                        tmpDur *= soundPlayer.SplitCount;
                    }
                }
                else if (bSpotWithHandles && targetAppsOption.IdxSpotWithHandles != 0 && refTagModel.IsRegion())
                {
                    // In handle mode the start sent is the handle length in seconds after pitch
                    // scaling, rounded to 2 decimals.
                    double time = PitchRatio(GetHandleSeconds(), refTagModel);
                    double dFileRatio = FileRatio(refTagModel);
                    time = Math.Round(time, 2);

                    tmpStart = time;
                    tmpDur = (PitchRatio(tmpDur, refTagModel) * dFileRatio);
                    tmpDur = Math.Round(tmpDur, 2);

                    // The region's start and end are scaled the same way, to test the handle
                    // against where the region really begins.
                    double pitchStart = PitchRatio((Bass.BASS_ChannelBytes2Seconds(stream, refTagModel.zoomStartBytes) * dFileRatio), refTagModel);
                    double pitchEnd = PitchRatio((Bass.BASS_ChannelBytes2Seconds(stream, refTagModel.zoomEndBytes) * dFileRatio), refTagModel);

                    if (refTagModel.isDMixStereo && refTagModel.channels != 0)
                    {
                        // For dual-mix stereo only the duration is rescaled; the start stays at
                        // the handle value.
                        tmpDur = tmpDur / refTagModel.channels * 2;
                    }
                    else if (refTagModel.isDMixMono || iSoloed != 0)
                    {
                        pitchStart /= refTagModel.channels;
                        pitchEnd /= refTagModel.channels;
                        tmpDur /= refTagModel.channels;
                    }
                    else if (soundPlayer._IsSplitFiles && iSoloed == 0)
                    {
                        // For split files only pitchStart and tmpDur are scaled; pitchEnd is left
                        // as it was.
                        pitchStart *= soundPlayer.SplitCount;
                        tmpDur *= soundPlayer.SplitCount;
                    }
                    // New code----
                    // Prevent storage of negative values
                    if (tmpStart <= 0.0) tmpStart = 0.0;
                    // Prevent a left margin that goes too far
                    if (pitchStart < tmpStart)
                    {
                        // When the region starts earlier than the handle reaches, the start drops
                        // to the region start and the duration becomes the region span; for
                        // example a 5 s handle with a region at 2 s starts at 2 s.
                        tmpStart = pitchStart;
                        tmpDur = pitchEnd - pitchStart; ;
                    }
                    // Prevent the right margin from exceeding the soundsound file
                    if (tmpStart + tmpDur > dFileLength)
                    {
                        // Worked example: a start of 2 s and a duration of 10 s in an 8 s file
                        // gives a duration of 6 s.
                        tmpDur = dFileLength - tmpStart;
                    }

                    tmpDur = Math.Round(tmpDur, 2);
                    // New code end
                }
                else
                {
                    if (IsUltra)
                    {
                        // The cast to long drops the fraction before the value is negated; for
                        // example 1.7 s becomes -1.
                        syncLength = (long)(PitchRatio(syncLength, refTagModel));
                        syncLength *= -1;
                    }
                    tmpStart = 0.0;
                }

                if (stream != 0)
                {
                    Bass.BASS_StreamFree(stream);
                }

                // Make magic mark visible in Nuendo
                if (!refTagModel.mrkSyncVisible) { syncLength = 0.0; }

                if ((bSpotWithHandles || isForceRef))
                {
                    // Fields after the verb: path, name, track index, region start, start and
                    // duration, all separated by tabs.
                    TimeSpotParam = "insert file" + "\t" + TimeSpotParam2 + "\t" + description + "\t" + iRegionCount.ToString() + "\t" + regionStart.ToString() + "\t" + tmpStart.ToString() + "\t" + tmpDur.ToString();
                }
                else
                {
                    // Without handles or a forced reference, the start is 0 and the duration is
                    // the whole file length.
                    TimeSpotParam = "insert file" + "\t" + TimeSpotParam2 + "\t" + description + "\t" + iRegionCount.ToString() + "\t" + regionStart.ToString() + "\t" + "0" + "\t" + dFileLength.ToString();
                }

                if (targetAppsOption.IsSpotMultipleFilesInLine)
                {                     
                    if (bSpotWithHandles || isForceRef)
                    {
                        if (targetAppsOption.IdxSpotWithHandles != 0)
                        {
                            // In line, each file is placed after the previous one, so the
                            // position advances by the duration.
                            regionStart += tmpDur;
                        }
                        else
                        {
                            regionStart += tmpDur;
                        }
                    }
                    else
                    {
                        // Full-file spots move the next file along by the whole length; for
                        // example files of 3.5 s and 2 s put the second one at 3.5 s.
                        regionStart += dFileLength;
                    }
                }
                else
                {
                    // When files are not placed in line, each one goes to the next track index,
                    // starting at the same region start.
                    iRegionCount++;
                }
                // bRet is overwritten on every pass, so the return value reflects only the last
                // call; an empty queue returns false.
                if (Permission.Permission.CallSKI(MilaRaCode.AUDIOUTILITY, TimeSpotParam) == 1) { bRet = true; } else { bRet = false; }
                
                iCount--;
            }

            return bRet;
        }

        public bool XferToReaper()
        {
            int iCount = filesToSpot.Count;
            // The file count is kept for the mark text, because the loop empties the queue.
            int iFileCount = filesToSpot.Count;

            // Export file only
            string TimeSpotParam = "XferFile";

            while (filesToSpot.Count > 0)
            {
                string TimeSpot = filesToSpot.Dequeue();
                TimeSpotParam += "\t" + TimeSpot;

                iCount--;
            }
            // Limit length to 4096 x 1024
            if (TimeSpotParam.Length > 4194304)
            {
                // Here the user is told about the oversized request, while XferToNuendo returns
                // without a message.
                Utils.ShowMessage(LogEventType.Error, "Xfer Error: Too many records selected", "Please reduce the amount and try again.");
                return false;
            }

            int result = Permission.Permission.CallReaper(MilaRaCode.CALL_STD, TimeSpotParam);
            var s = "";
            if (result == 1)
            {
                s = "ok";
            }
            else
            {
                s = "error";
            }

            // s can only be "ok" or "error", so the mark is set only when CallReaper returned 1.
            if (s.ToLower().CompareTo("ok") == 0 || s.ToLower().CompareTo("") == 0)
            {
                if (isForceRef) { Utils.SetMark("XFER Ref Complete", true); }
                else if (iFileCount == 1) { Utils.SetMark("File Xfer'd", true); }
                else { Utils.SetMark($"{iFileCount.ToString()} Files Xfer'd", true); }
            }

            return (s.ToLower().CompareTo("ok") == 0);
        } // Success

        private bool SpotReaper()
        {
            bool bRet = false;
            string TimeSpotParam = System.String.Empty;
            int iCount = filesToSpot.Count;
            int iRegionCount = 0;
            TargetAppsOption targetAppsOption = elvezoOptions.Instance.TargetAppsOption;
            bool bSpotWithHandles = targetAppsOption.IsSpotWithHandles;
            int iSR = 0;

            while (filesToReferenceForSpot.Count > 0)
            {
                TagModel refTagModel = filesToReferenceForSpot.Dequeue();

                string description = descriptionsToSpot.Dequeue();
                iSR = GetTransferSampleRate(refTagModel.sample_rate); // Xfer override

                description = Utils.RemoveDiacritics(description); // there are some other path that just work as normal...

                string TimeSpotParam2 = filesToSpot.Dequeue();

                // The sync point is fixed at 0 here and nothing is taken from syncPointToSpot, so
                // syncLength below is 0.
                double dSyncPoint = 0.0;

                int channels = channelsToSpot.Dequeue();
                int sampleRate = (int)sampleRateToSpot.Dequeue();

                int stream = Bass.BASS_StreamCreateFile(TimeSpotParam2, 0, 0, BASSFlag.BASS_STREAM_DECODE);
                double syncLength = Bass.BASS_ChannelBytes2Seconds(stream, ((int)(dSyncPoint))* (channels * 2));
                
                // The sync value is negated so it reaches the command as a negative offset.
                syncLength = -syncLength; // change to negative

                double dFileLength = Bass.BASS_ChannelBytes2Seconds(stream, Bass.BASS_ChannelGetLength(stream));
                
                if (!targetAppsOption.IsUseDescriptionForRegionName)
                {
                    description = System.IO.Path.GetFileNameWithoutExtension(TimeSpotParam2);
                }

                // These deep-log lines record the byte positions, channel flags and handle, which
                // is where the timing figures below come from.
                Utils.DeepLogWrite($"REAPER Timing Debug - File: {System.IO.Path.GetFileName(TimeSpotParam2)}");
                Utils.DeepLogWrite($"TagModel bytes: zoomStartBytes={refTagModel.zoomStartBytes}, zoomEndBytes={refTagModel.zoomEndBytes}");
                Utils.DeepLogWrite($"File channels: {refTagModel.channels}, Stream handle: {stream}");
                Utils.DeepLogWrite($"Channel flags: isDMixStereo={refTagModel.isDMixStereo}, isDMixMono={refTagModel.isDMixMono}, iSoloed={iSoloed}");
                
                double tmpStart = Bass.BASS_ChannelBytes2Seconds(stream, refTagModel.zoomStartBytes);
                double tmpEnd = Bass.BASS_ChannelBytes2Seconds(stream, refTagModel.zoomEndBytes);
                double tmpDur = tmpEnd - tmpStart;
                
                Utils.DeepLogWrite($"BASS conversion: start={tmpStart:F6}s, stop={tmpEnd:F6}s, length={tmpDur:F6}s");

                tmpStart = Math.Round(tmpStart, 2);
                tmpEnd = Math.Round(tmpEnd, 2);

                // An empty description falls back to the file name of the tag's sFullPath instead
                // of the spotted file.
                if (description.Length == 0)
                {
                    description = System.IO.Path.GetFileNameWithoutExtension(refTagModel.sFullPath);
                }

                if (isForceRef && refTagModel.IsRegion())
                {
                    // The "SpotFile" command carries path, name, start and duration, and here they
                    // are unscaled.
                    TimeSpotParam = "SpotFile" + "\t" + TimeSpotParam2 + "\t" + description + "\t" + tmpStart.ToString() + "\t" + tmpDur.ToString();
                }
                else if (bSpotWithHandles && targetAppsOption.IdxSpotWithHandles == 0 && refTagModel.IsRegion())
                {
                    double dFileRatio = FileRatio(refTagModel);
                    tmpStart = (PitchRatio(tmpStart, refTagModel) * dFileRatio);
                    tmpDur = (PitchRatio(tmpDur, refTagModel) * dFileRatio);

                    if (refTagModel.isDMixStereo && refTagModel.channels != 0)
                    {
                        tmpStart = tmpStart / refTagModel.channels * 2;
                        tmpDur = tmpDur / refTagModel.channels * 2;
                    }
                    else if ((refTagModel.isDMixMono || iSoloed != 0) && refTagModel.channels != 0)
                    {
                        tmpStart /= refTagModel.channels;
                        tmpDur /= refTagModel.channels;
                    }
                    else if (soundPlayer._IsSplitFiles && iSoloed == 0)
                    {
                        tmpStart *= soundPlayer.SplitCount;
                        tmpDur *= soundPlayer.SplitCount;
                    }

                    // Same command shape as the forced-reference case, but with the start and
                    // duration scaled by pitch, rate and channel rules.
                    TimeSpotParam = "SpotFile" + "\t" + TimeSpotParam2 + "\t" + description + "\t" + tmpStart.ToString() + "\t" + tmpDur.ToString();

                }
                else if (bSpotWithHandles && targetAppsOption.IdxSpotWithHandles != 0 && refTagModel.IsRegion())
                {
                    double time = PitchRatio(GetHandleSeconds(), refTagModel);
                    double dFileRatio = FileRatio(refTagModel);
                    time = Math.Round(time, 2);

                    tmpStart = time;
                    tmpDur = (PitchRatio(tmpDur, refTagModel) * dFileRatio);
                    tmpDur = Math.Round(tmpDur, 2);

                    double pitchStart = PitchRatio((Bass.BASS_ChannelBytes2Seconds(stream, refTagModel.zoomStartBytes) * dFileRatio), refTagModel);
                    double pitchEnd = PitchRatio((Bass.BASS_ChannelBytes2Seconds(stream, refTagModel.zoomEndBytes) * dFileRatio), refTagModel);

                    // As in SpotNuendo, dual-mix stereo changes only the duration; the other cases
                    // also adjust the region bounds used for clamping.
                    if (refTagModel.isDMixStereo && refTagModel.channels != 0)
                    {
                        tmpDur = tmpDur / refTagModel.channels * 2;
                    }
                    else if ((refTagModel.isDMixMono || iSoloed != 0) && refTagModel.channels != 0)
                    {
                        pitchStart /= refTagModel.channels;
                        pitchEnd /= refTagModel.channels;
                        tmpDur /= refTagModel.channels;
                    }
                    else if (soundPlayer._IsSplitFiles && iSoloed == 0)
                    {
                        pitchStart *= soundPlayer.SplitCount;
                        tmpDur *= soundPlayer.SplitCount;
                    }
                    // New code----
                    // Prevent storage of negative values
                    if (tmpStart <= 0.0) tmpStart = 0.0;
                    // Prevent a left margin that goes too far
                    if (pitchStart < tmpStart)
                    {
                        tmpStart = pitchStart;
                        tmpDur = pitchEnd - pitchStart; ;
                    }
                    // Prevent the right margin from exceeding the soundsound file
                    if (tmpStart + tmpDur > dFileLength)
                    {
                        tmpDur = dFileLength - tmpStart;
                    }

                    tmpDur = Math.Round(tmpDur, 2);
                    // New code end

                    TimeSpotParam = "SpotFile" + "\t" + TimeSpotParam2 + "\t" + description + "\t" + tmpStart.ToString() + "\t" + tmpDur.ToString();
                }
                else
                {
                    // Without handles, the verb decides placement: on several tracks with a track
                    // index, or in line, where only the index is sent.
                    if (dSyncPoint > 1 && !targetAppsOption.IsSpotMultipleFilesInLine)
                    {
                        TimeSpotParam = "SpotMultiFileOnMultiTrack" + "\t" + TimeSpotParam2 + "\t" + description + "\t" + iRegionCount.ToString() + "\t" + syncLength.ToString() + "\t" + tmpStart.ToString() + "\t" + dFileLength.ToString();
                    }
                    else if (targetAppsOption.IsSpotMultipleFilesInLine)
                    {
                        TimeSpotParam = "SpotMultiFileInLine" + "\t" + TimeSpotParam2 + "\t" + description + "\t" + iRegionCount.ToString();
                    }
                    else
                    {
                        TimeSpotParam = "SpotMultiFileOnMultiTrack" + "\t" + TimeSpotParam2 + "\t" + description + "\t" + iRegionCount.ToString();
                    }

                    // The track index goes up only when files are not placed in line.
                    if (iCount > 0)
                    {
                        if (!targetAppsOption.IsSpotMultipleFilesInLine)
                        {
                            iRegionCount++;
                        }
                    }
                }

                if (stream != 0)
                {
                    Bass.BASS_StreamFree(stream);
                }

                // CallReaper returning 1 is success; each entry is sent as its own command.
                int rResult = Permission.Permission.CallReaper(MilaRaCode.CALL_STD, TimeSpotParam);
                bRet = rResult == 1;
                iCount--;

                // Only the last entry's result decides what happens: true returns at once, false
                // brings the window forward and shows a reinstall hint.
                if (iCount <= 0)
                {
                    if (bRet) { 
                        return true; // Spot dates retured
                    } else if (!bRet)
                    {
                        // Any exception from bringing the window forward is ignored, so the error
                        // message still appears.
                        try { Focus(); } catch { }
                        Utils.ShowMessage(LogEventType.Warning, "REAPER Spotting Error:", "If you keep seeing this Error...Reinstall the REAPER RPI Plugin from the full installer.");
                    }
                }
            }
            return bRet;
        }

        /// <summary>
        /// Topmost is turned on and then off around Show and Activate, which raises the window to
        /// the front without keeping it above other windows.
        /// </summary>
        private void Focus()
        {
            elvezo.Views.MainWindow.Instance.Topmost = true;
            elvezo.Views.MainWindow.Instance.Show();
            elvezo.Views.MainWindow.Instance.BringIntoView();
            elvezo.Views.MainWindow.Instance.Activate();
            elvezo.Views.MainWindow.Instance.Topmost = false;
        }

        /// <summary>
        /// Maps the handle option index to seconds, from 0 for index 0 up to 180 for index 11; any
        /// index outside 0 to 11 also gives 0.
        /// </summary>
        private double GetHandleSeconds()
        {
            int AmountHandle = 0;

            switch (elvezoOptions.Instance.TargetAppsOption.IdxSpotWithHandles)
            {
                case 0:
                    AmountHandle = 0;
                    break;
                case 1:
                    AmountHandle = 1;
                    break;
                case 2:
                    AmountHandle = 3;
                    break;
                case 3:
                    AmountHandle = 5;
                    break;
                case 4:
                    AmountHandle = 7;
                    break;
                case 5:
                    AmountHandle = 10;
                    break;
                case 6:
                    AmountHandle = 20;
                    break;
                case 7:
                    AmountHandle = 40;
                    break;
                case 8:
                    AmountHandle = 60;
                    break;
                case 9:
                    AmountHandle = 90;
                    break;
                case 10:
                    AmountHandle = 120;
                    break;
                case 11:
                    AmountHandle = 180;
                    break;
            }

            return AmountHandle;
        }

        /// <summary>
        /// The ratio is the transfer rate over the tag's own rate; for example a 48000 tag sent at
        /// 96000 gives 2.0.
        /// </summary>
        private double FileRatio(TagModel tagModel)
        {
            int target = GetTransferSampleRate(tagModel.sample_rate); // new override
            long origin = tagModel.sample_rate;
            int channels = tagModel.channels;
            // Safety............
            if (origin == 0 || target == 0 || channels == 0)
            {
                return 1;
            }

            double fileSampleRatio = (double)target / (double)origin;

            return fileSampleRatio;
        }

        private double PitchRatio(double value, TagModel tagModel)
        {
            // Scales by the tag's sample rate divided by the current pitch. With sample_rate 48000
            // and Pitch 48000 the value is unchanged, and with Pitch 96000 it is halved. Results
            // below zero become 1.0; zero stays zero.
            value *= ((double)tagModel.sample_rate / soundPlayer.Pitch);
            if (value < 0.0)
            {
                value = 1.0;
            }
            return value;
        }

        /// <summary>
        /// The reply from the pipe replaces "None"; it is the project path string, or "error" when
        /// the exchange fails.
        /// </summary>
        private string GetReaperProjectPath()
        {
            string projectPath = "None";

                // The null is added here, and CallReaper only appends one when it is missing, so
                // the command ends with exactly one.
                string ss1 = "GetProjPath" + "\0";
                projectPath = CallReaper(ss1);
            return projectPath;
        }

        private bool IsReaperPluginAvaiable()
        {
            // A CALL_TEST query for "GetProjPath"; only a result of 1 counts as the plugin being
            // available.
            int result = Permission.Permission.CallReaper(MilaRaCode.CALL_TEST, "GetProjPath");
            if (result == 1)
            {
                return true;
            }
            return false;
        }

        private static string CallReaper(string fullCommand)
        {
            // A terminating null is appended only when the command lacks one.
            string com = !fullCommand.EndsWith("\0") ? fullCommand + "\0" : fullCommand;
            string output = "";
            try
            {
                // Exchanges are serialised by the mutex, which the finally block releases even
                // when connecting or reading fails.
                ReaperLockInput.WaitOne();
                using (var stream = new NamedPipeClientStream(
                        ".", // Local machine
                        "MilaRaReaperPipe", // Unique pipe name.
                        PipeDirection.InOut,
                        PipeOptions.None,
                        TokenImpersonationLevel.Anonymous))
                {
                    int BUFFER_SIZE = 1024; // Must match MilaRa2022.cpp in Reaper

                    // Connect waits 3000 ms and then throws; the catch below turns any failure
                    // into "error".
                    stream.Connect(3000);
                    // Message read mode makes IsMessageComplete mark the end of one reply, so the
                    // loop can read a long reply in chunks.
                    stream.ReadMode = PipeTransmissionMode.Message;

                    byte[] outBytes;
                    int sendLen = 0;
                    int outLen = 0;
                    int rLen = 0;
                    byte[] rMsg = new byte[BUFFER_SIZE];         // For Reaper ---- Receive buffer.

                    // The command is sent as UTF-8, while CallNuendo uses UTF-16.
                    outBytes = Encoding.UTF8.GetBytes(com);      // Convert string to byte array.
                    sendLen = outBytes.Length;

                    if (stream.CanWrite)
                    {
                        stream.Write(outBytes, 0, sendLen);
                    }
                    stream.Flush();

                    // Wait for & Prepare for message from receiver.

                    rLen = BUFFER_SIZE;
                    do
                    {
                        if (stream.CanRead)
                        {
                            // Each read returns at most BUFFER_SIZE bytes, so a longer reply takes
                            // several passes of the loop.
                            outLen = stream.Read(rMsg, 0, rLen);
                            // The bytes read are decoded and trailing nulls are trimmed. Only the
                            // last chunk read is kept as the output.
                            string value = Encoding.UTF8.GetString(rMsg, 0, outLen).TrimEnd('\0');

                            Console.WriteLine("Receives {0} bytes; Message: \"{1}\"", outLen, value);
                            output = value;
                        }
                    }
                    while (!stream.IsMessageComplete);
                }
            }
            catch
            {
                // Every exception, whether a timeout, a broken pipe or a decoding error, ends with
                // the same "error" string.
                output = "error"; // Can't connect or some error event
            }
            finally
            {
                ReaperLockInput.ReleaseMutex();
            }

            return output;
        }

        /// <summary>
        /// The plugin counts as present when its named mutex can be opened; the mutex is released
        /// again at once.
        /// </summary>
        public bool IsNuendoPluginAvaiable()
        {
            bool bRet = false;
            try
            {
                // A missing mutex makes OpenExisting throw WaitHandleCannotBeOpenedException.
                ElveZoNuendoMutex = Mutex.OpenExisting(ElveZoNuendo);
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                return false;
            }
            catch (UnauthorizedAccessException ex)
            {
                Utils.LogWrite(LogEventType.Warning, @"Couldn't find the elvezo SKI plugin in your Nuendo/Cubase components folder: " + ex.Message);
                return false;
            }
            finally
            {
                // The finally block also runs after the returns in the catch blocks, but those
                // returns have already fixed the result as false.
                if (ElveZoNuendoMutex != null)
                {
                    bRet = true;
                    ElveZoNuendoMutex.Dispose();
                }
                // The field is cleared after every check, so the next call starts with no open
                // handle.
                ElveZoNuendoMutex = null;
            }

            return bRet;
        }

        public bool IsTargetAppRunning(int dawIdx = 0)
        {
            // An index that gives no target app counts as not running.
            TargetAppModel targetAppModel = GetTargetApp(dawIdx);

            if (targetAppModel == null)
                return false;

            int iRet = -1;

            // Substrings of the lowercased process name are tested in order and the first match
            // wins; a name that matches none leaves iRet at -1, which is reported as not running.
            if ((targetAppModel.sTargetAppProc.ToLower()).Contains("reaper") == true)
            {
                iRet = Permission.Permission.IsProgramRunning(MilaRaCode.DAW_REAPER);
            }
            else if ((targetAppModel.sTargetAppProc.ToLower()).Contains("cubase") == true)
            {
                iRet = Permission.Permission.IsProgramRunning(MilaRaCode.DAW_CUBASE);
            }
            else if ((targetAppModel.sTargetAppProc.ToLower()).Contains("nuendo") == true)
            {
                iRet = Permission.Permission.IsProgramRunning(MilaRaCode.DAW_NUENDO);
            }
            else if ((targetAppModel.sTargetAppProc.ToLower()).Contains("protools") == true)
            {
                iRet = Permission.Permission.IsProgramRunning(MilaRaCode.DAW_PROTOOLS);
            }
            else if ((targetAppModel.sTargetAppProc.ToLower()).Contains("premiere") == true)
            {
                iRet = Permission.Permission.IsProgramRunning(MilaRaCode.DAW_PREMIERE);
            }
            else if ((targetAppModel.sTargetAppProc.ToLower()).Contains("logic pro") == true)
            {
                iRet = Permission.Permission.IsProgramRunning(MilaRaCode.DAW_LOGIC);
                iRet = 0; // SPOT LOGIC DISABLE
            }
            else if ((targetAppModel.sTargetAppProc.ToLower()).Contains("resolve") == true)
            {
                iRet = Permission.Permission.IsProgramRunning(MilaRaCode.DAW_RESOLVE);
                
                // Fallback: If cache doesn't detect, do direct process check
                if (iRet < 0)
                {
                    // The direct scan runs only when the cached check returns a negative value.
                    try
                    {
                        var processes = System.Diagnostics.Process.GetProcesses();
                        // A process matches when its name contains either of the two substrings
                        // and its main module path contains ".app".
                        bool found = processes.Any(p => 
                            !string.IsNullOrEmpty(p.ProcessName) && 
                            (p.ProcessName.ToLower().Contains("resolve") || p.ProcessName.ToLower().Contains("davinci")) &&
                            p.MainModule != null && 
                            p.MainModule.FileName.Contains(".app"));
                        if (found)
                        {
                            iRet = 1; // Direct detection success
                        }
                    }
                    catch (Exception ex)
                    {
                        // Reading MainModule can throw for some processes; the exception stops the
                        // whole scan, is logged, and leaves iRet negative.
                        Utils.DeepLogWrite($"IsTargetAppRunning(): Error in Resolve fallback detection: {ex.Message}");
                    }
                }
            }
            else if ((targetAppModel.sTargetAppProc.ToLower()).Contains("avidmediacomposer") == true)
            {
                iRet = Permission.Permission.IsProgramRunning(MilaRaCode.DAW_FINALCUT);
            }

            // Only a negative result means not running; 0 and any positive value both count as
            // running.
            if (iRet < 0)
            {
                return false;
            }

            return true;
        }
    } // End ViewModel
} // End Namespace
