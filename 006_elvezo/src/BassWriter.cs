/*
 * Renders a mixed multichannel stream to an audio file on a BackgroundWorker thread. StartOutput
 * resets cancellation and progress and passes a WriterData to the DoWork handler. That handler
 * builds a decoding mixer over MixStream, sets the routing matrix through SoundPlayer and seeks
 * the source channels to the start of the range. It then pulls data through either a FLAC encoder
 * or a PCM encoder that writes a temporary file, and copies that file to the output path, picking
 * a unique name if the path is taken. Progress reaches PercentComplete through throttled
 * ReportProgress calls, and a volatile flag set by CancelWrite is checked on each pass of both
 * read loops.
 */
using System;
using System.ComponentModel;
using Un4seen.Bass;
using Un4seen.Bass.AddOn.Enc;
using Un4seen.Bass.AddOn.EncFlac;
using elvezo.ViewModels;
using elvezo.ViewModels.Options;
using elvezo.Services;
using elvezo.Helper;
using Avalonia;
using Avalonia.Threading;
using System.Threading;
using System.Buffers;
using Un4seen.Bass.AddOn.Mix;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;

namespace elvezo;

public class BassWriter : INotifyPropertyChanged
{
    private int percentComplete;
    private bool isRunning;
    /// <summary>
    /// Its DoWork, ProgressChanged and RunWorkerCompleted handlers are wired once in the
    /// constructor, so one BassWriter runs one write at a time.
    /// </summary>
    private readonly BackgroundWorker writerWorker = new();
    /// <summary>
    /// Per-channel read size in bytes, multiplied by the channel count; for example, 6 channels
    /// give a 49152-byte read and mixer granule.
    /// </summary>
    private const int BUFFER_SIZE = 8192;
    private const int FILE_BUFFER_SIZE = 81920; // 80KB buffer for file I/O
    /// <summary>
    /// Serves both as the throttle interval in milliseconds and, in
    /// ReportProgress(PROGRESS_UPDATE_INTERVAL), as the final value of 100 percent.
    /// </summary>
    private const int PROGRESS_UPDATE_INTERVAL = 100; // ms
    /// <summary>
    /// Volatile so that the worker thread sees the value CancelWrite sets from another thread on
    /// its next loop pass.
    /// </summary>
    private volatile bool _isCancelling;

    private TransferInfo _transferInfo;
    /// <summary>
    /// MinValue makes the first UpdateProgress call always pass the throttle.
    /// </summary>
    private DateTime lastProgressUpdate = DateTime.MinValue;

    private TransferInfo transferInfo;
    /// <summary>
    /// Set by CancelWrite and StartOutput, but DoWork reads only _isCancelling and
    /// CancellationPending.
    /// </summary>
    public bool IsCancelled;

    /// <summary>
    /// Both TransferInfo fields hold the same object; transferInfo is the one handed to
    /// ProcessingPerFileFinished when DoWork ends.
    /// </summary>
    public BassWriter(TransferInfo pTransferInfo)
    {
        writerWorker.WorkerReportsProgress = true;
        writerWorker.WorkerSupportsCancellation = true;
        writerWorker.DoWork += writerWorker_DoWork;
        writerWorker.RunWorkerCompleted += writerWorker_RunWorkerCompleted;
        writerWorker.ProgressChanged += writerWorker_ProgressChanged;
        transferInfo = pTransferInfo;
        IsCancelled = false;
        this._transferInfo = pTransferInfo;
    }
    /// <summary>
    /// Cancellation takes effect at the top of the next read-loop pass, which stops the encoder and
    /// deletes the partial temp file.
    /// </summary>
    public void CancelWrite()
    {
        _isCancelling = true;
        writerWorker.CancelAsync();
        IsCancelled = true;  // Still set this, but we won't rely on it for completion check
    }
    /// <summary>
    /// Start OUTput Callback to write FLAC/Wav/BWF/BE (Mix...) files
    /// </summary>
    /// <param name="writerData"></param>
    public void StartOutput(WriterData writerData,  Action completedAction)
    {
        // Flags are cleared before RunWorkerAsync, because a flag left over from an earlier cancel
        // would end the new run at once; RunWorkerAsync throws if the worker is still busy.
        _isCancelling = false;
        IsCancelled = false;
        this._completedAction = completedAction;
        PercentComplete = 0;
        IsRunning = true;
        writerWorker.RunWorkerAsync(writerData);
    }


    // WorkerReportsProgress
    void writerWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
    {
        // BackgroundWorker raises this on the context captured when RunWorkerAsync was called, so
        // the bound PercentComplete changes off the worker thread.
        PercentComplete = e.ProgressPercentage;
    }
    private Action _completedAction;
    // WorkerReportsProgress
    void writerWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
    {
        // Runs after every DoWork exit, including early returns and cancellation, so the
        // completion action always follows a StartOutput.
        IsRunning = false;
        _completedAction?.Invoke();
    }

    /// <summary>
    /// Audio Output encoder and writer.
    /// </summary>
    /// <param name="sender"></param>
    void writerWorker_DoWork(object sender, DoWorkEventArgs e)
    {
        // A missing or wrongly typed argument ends the run silently; the completion handler still
        // runs.
        WriterData writerData = e.Argument as WriterData;

        if (writerData == null) return;

        var outputPath = writerData.OutputPath;
        var isFilenameDuplicated = writerData.IsFilenameDuplicated;
     
        if (_isCancelling)
        {
            e.Cancel = true;
            return;
        }

        // An existing target without Overwrite raises FileExists on the UI thread and returns
        // before any temp file is made, so ProcessingPerFileFinished is not called on this path.
        if (File.Exists(writerData.OutputPath) && !writerData.Overwrite)
        {
            Dispatcher.UIThread.InvokeAsync(() => {
                FileExists?.Invoke(this, EventArgs.Empty);
            });
            return;
        }
        // Encoding goes to a temp file first; the output path is only written by the copy step
        // after encoding ends.
        var tempPath = Utils.GetTempFileName();


        int encoder = 0;
        BASSError error;
        int chanEncode = 0;

        long length = 0;
        long startpos = 0;
        long endpos = 0;

        // Null channel info means MixStream is not a valid handle; BASS is re-initialised on the
        // UI thread and nothing is written.
        BASS_CHANNELINFO ParentInfo = Bass.BASS_ChannelGetInfo(writerData.MixStream);

        if (ParentInfo == null)
        {
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                SoundPlayer.Instance.InitBASS();
            });
            return;
        }

        // Sample format: option 0 follows the source depth (8 to 8, 16 to 16, 24 or anything else,
        // such as 32, to 24), option 1 gives 16, option 2 gives 24, and any other option gives
        // 32-bit float, except for FLAC, which gets 24.
        BASSEncode Flags = BASSEncode.BASS_ENCODE_FP_16BIT;
        if (TransferOptionViewModel.Instance.IdxBitDepth == 0)// 0 is from file OPTION index 1, so its 1,2,or 3 for flac
        {
            if (writerData.BitDepth == 8)
                Flags = BASSEncode.BASS_ENCODE_FP_8BIT; 
            else if (writerData.BitDepth == 16)
                Flags = BASSEncode.BASS_ENCODE_FP_16BIT; 
            else if (writerData.BitDepth == 24)
                Flags = BASSEncode.BASS_ENCODE_FP_24BIT;
            else 
                Flags = BASSEncode.BASS_ENCODE_FP_24BIT;
        }
        else if (TransferOptionViewModel.Instance.IdxBitDepth == 1)
        {
            Flags = BASSEncode.BASS_ENCODE_FP_16BIT;
        }
        else if (TransferOptionViewModel.Instance.IdxBitDepth == 2)
        { 
            Flags = BASSEncode.BASS_ENCODE_FP_24BIT; 
        }
        else // bit depth 32 float
        {
            if (TransferOptionViewModel.Instance.IdxFileFormat == 1)
            {
                Flags = BASSEncode.BASS_ENCODE_FP_24BIT;
            }
            else
            {
                Flags = BASSEncode.BASS_ENCODE_FP_32BIT;
            }
        }

        int chans = writerData.ChannelCount;
        // Read size and mixer granule; it may shrink inside the loops for the last read of the
        // range.
        int BufferSize = BUFFER_SIZE * chans;

        // Format index 1 takes the FLAC encoder path; every other format goes through the PCM
        // writer below.
        if (TransferOptionViewModel.Instance.IdxFileFormat == 1)
        {
            // Better thread usage: Match FLAC's threading to workload
            int compressionLevel = Environment.ProcessorCount > 1 ? 8 : 5;
            int bytes;

            // Rent buffer from pool
            byte[] bufferArray = byteBufferPool.Rent(BufferSize);

            // The try/finally returns the pooled buffer even if a call inside throws.
            try
            {
                length = Bass.BASS_ChannelGetLength(writerData.Stream0);
                // A value of -1 in StartBytes or EndBytes means the start or the end of Stream0,
                // so both at -1 export the whole stream.
                startpos = writerData.StartBytes != -1 ? writerData.StartBytes : 0;
                endpos = writerData.EndBytes != -1 ? writerData.EndBytes : length;

                // Create a mixer stream
                encoder = BassMix.BASS_Mixer_StreamCreate(writerData.SampleRate, chans, BASSFlag.BASS_MIXER_POSEX | BASSFlag.BASS_STREAM_DECODE);

                // Matrix mixing lets the routing set by SoundPlayer below take effect for this
                // source, and NORAMPIN stops the output from fading in at its start.
                BASSFlag par = BASSFlag.BASS_MIXER_MATRIX | BASSFlag.BASS_MIXER_LIMIT | BASSFlag.BASS_MIXER_BUFFER | BASSFlag.BASS_MIXER_NORAMPIN;
                Bass.BASS_ChannelSetAttribute(encoder, BASSAttribute.BASS_ATTRIB_BUFFER, 0);
                Bass.BASS_ChannelSetAttribute(encoder, BASSAttribute.BASS_ATTRIB_CPU, 0);
                // The mixer's playback buffer and CPU attributes are zeroed and its processing
                // granule matches the read size.
                Bass.BASS_ChannelSetAttribute(encoder, BASSAttribute.BASS_ATTRIB_GRANULE, BufferSize);
                // MixStream becomes the mixer's only source; despite its name, encoder holds the
                // mixer handle that the encoder is attached to.
                BassMix.BASS_Mixer_StreamAddChannel(encoder, writerData.MixStream, par);

                // A positive ISoloed routes only that channel; otherwise the matrix is reset for
                // the current item. UpdateMatrix then applies the routing, after the source has
                // been added.
                if(writerData.ISoloed > 0)
                { 
                  SoundPlayer.Instance.SoloMatrix( writerData.ISoloed );
                }
                else
                {
                  SoundPlayer.Instance.ResetMatrixForCopy(writerData.currentProcessedItem);
                }
                SoundPlayer.Instance.UpdateMatrix(writerData.SourcePath, writerData);
                Thread.Sleep(20);

                // Forces unity volume on the source so that the file level does not depend on the
                // playback volume.
                Bass.BASS_ChannelSetAttribute( writerData.MixStream, BASSAttribute.BASS_ATTRIB_VOL, 1 );

                // Uses compression level 8 on machines with more than one processor and level 5
                // otherwise; the bit depth comes from Flags.
                chanEncode = BassEnc_Flac.BASS_Encode_FLAC_StartFile( encoder, $"--compression-level-{compressionLevel}", Flags, tempPath);
                
                // A failed start is only written to the console; the read loop is skipped, and
                // with no temp file the copy step does nothing.
                if (chanEncode == 0)
                {
                    // Handle encoding start failure
                    BASSError er = Bass.BASS_ErrorGetCode();
                    Console.WriteLine("BASS_Encode_FLAC_StartFile error: {0}", er);
                }
                else
                {
                    // Seeks every per-channel source through the mixer before the first read, so
                    // output starts at startpos with the tracks aligned.
                    SeekSources(writerData, startpos);
                    // The range's output bytes at the writer's rate and format, and those written.
                    long outLen = Bass.BASS_ChannelSeconds2Bytes(encoder, Bass.BASS_ChannelBytes2Seconds(writerData.Stream0, endpos - startpos)), written = 0;

                    // Process audio data in chunks
                    while ((bytes = Bass.BASS_ChannelGetData(encoder, bufferArray, BufferSize)) != -1)
                    {
                        // Check for cancellation
                        if (_isCancelling || writerWorker.CancellationPending)
                        {
                            BassEnc.BASS_Encode_Stop(encoder);
                            if (File.Exists( tempPath ))
                            {
                                File.Delete(tempPath);
                            }
                            // After this break the code falls through to the final encoder stop
                            // and the copy step, which finds no temp file and copies nothing.
                            e.Cancel = true;
                            break;
                        }

                        // Get current progress
                        long pos = Bass.BASS_ChannelGetPosition(writerData.Stream0, BASSMode.BASS_POS_BYTE);
                        // Stops once the range's output has been written or the mixer returns
                        // nothing.
                        if ((written += bytes) >= outLen || bytes == 0)
                        {
                            break;
                        }

                        // BASS errors here are only logged at verbose level; the loop carries on.
                        error = Bass.BASS_ErrorGetCode();
                        if (error != 0)
                            elvezo.Helper.Utils.LogWrite(LogEventType.Verbose, "BassWriter_DoWork: BASS Error" + error, file: "/Users/devuser/Desktop/GitHub/elvezo/elvezo/BassWriter.cs", member: "writerWorker_DoWork", line: 332);

                        // Shrinks the last read so it ends with the range's output. For example,
                        // 3000 bytes left with a 16384-byte buffer gives a 3000-byte read.
                        if (outLen - written < BufferSize)
                        {
                            BufferSize = (int)(outLen - written);
                        }
                        // Calculate progress
                        double progress = CalculateProgress(pos, startpos, endpos);
                        // Progress is measured on Stream0's byte position within the range and is
                        // passed through the time throttle.
                        UpdateProgress((int)progress);
                    }
                }
                // Finalize encoding and cleanup
                BassEnc.BASS_Encode_Stop(encoder);
                Thread.Sleep(20);
                // encoder is zeroed after freeing the mixer so that the common cleanup block near
                // the end skips it.
                bool Removechannel = BassMix.BASS_Mixer_ChannelRemove(encoder);
                Bass.BASS_StreamFree(encoder);
                encoder = 0;
                // Reports 100 percent directly, without the throttle; this also happens after a
                // cancel.
                writerWorker.ReportProgress(PROGRESS_UPDATE_INTERVAL);
            }
            finally
            {
                // Return buffer to pool
                byteBufferPool.Return(bufferArray, clearArray: false);
            }
        }
        else // WAV / BWAV / BE8
        {
            // BASS_SetConfig changes process-wide settings, so the resampling quality, buffer and
            // update period also apply to other BASS channels.
            length = Bass.BASS_ChannelGetLength(writerData.Stream0);
            Bass.BASS_SetConfig(BASSConfig.BASS_CONFIG_SRC, writerData.Quality);
            Bass.BASS_SetConfig(BASSConfig.BASS_CONFIG_BUFFER, 8192);
            Bass.BASS_SetConfig(BASSConfig.BASS_CONFIG_UPDATEPERIOD, 10);

          
            // Builds the same mixer, source and routing setup as the FLAC path.
            encoder = BassMix.BASS_Mixer_StreamCreate(writerData.SampleRate, chans, BASSFlag.BASS_MIXER_POSEX | BASSFlag.BASS_STREAM_DECODE);

            BASSFlag par = BASSFlag.BASS_MIXER_MATRIX | BASSFlag.BASS_MIXER_LIMIT | BASSFlag.BASS_MIXER_BUFFER | BASSFlag.BASS_MIXER_NORAMPIN;
            Bass.BASS_ChannelSetAttribute(encoder, BASSAttribute.BASS_ATTRIB_BUFFER, 0);
            Bass.BASS_ChannelSetAttribute(encoder, BASSAttribute.BASS_ATTRIB_CPU, 0);
            Bass.BASS_ChannelSetAttribute(encoder, BASSAttribute.BASS_ATTRIB_GRANULE, BufferSize);
            BassMix.BASS_Mixer_StreamAddChannel(encoder, writerData.MixStream, par);

            if (writerData.ISoloed > 0)
            {
                SoundPlayer.Instance.SoloMatrix(writerData.ISoloed);
            }
            else
            {
                SoundPlayer.Instance.ResetMatrixForCopy(writerData.currentProcessedItem);
            }
            SoundPlayer.Instance.UpdateMatrix(writerData.SourcePath, writerData);
            Thread.Sleep(20);

            // PCM writes raw samples with a WAV header in the sample format chosen above, and
            // AUTOFREE ends the encoder when the mixer channel is freed.
            Flags |= BASSEncode.BASS_ENCODE_PCM;
            Flags |= BASSEncode.BASS_ENCODE_AUTOFREE;
            // This bassenc wrapper takes a raw pointer, so the path is marshalled to ANSI by hand
            // and released once the start call returns.
            IntPtr tempPathPtr = Marshal.StringToHGlobalAnsi(tempPath);
            chanEncode = elvezo.Services.bassenc.BASS_Encode_Start(encoder, tempPathPtr, (int)Flags, null, IntPtr.Zero);
            Marshal.FreeHGlobal(tempPathPtr);

            float[] buf = new float[BufferSize];

            startpos = writerData.StartBytes != -1 ? writerData.StartBytes : 0;
            endpos = writerData.EndBytes != -1 ? writerData.EndBytes : length;

            SeekSources(writerData, startpos);
            Bass.BASS_ChannelSetAttribute(writerData.MixStream, BASSAttribute.BASS_ATTRIB_VOL, 1);
            error = Bass.BASS_ErrorGetCode();
            if(error != 0)
                Utils.DeepLogWrite("BASS ERROR:" + error, file: "/Users/devuser/Desktop/GitHub/elvezo/elvezo/BassWriter.cs", member: "writerWorker_DoWork", line: 456);

            // A zero handle means the PCM encoder could not start; MissingEncoder is then raised
            // on the UI thread when an Avalonia application exists.
            if (chanEncode != 0)
              {
                   // -2 can never equal a byte position, which is 0 or more, or -1 on failure, so
                   // the stall check cannot fire on the first pass.
                   long lastPos = -2;
                   // Converts the range into bytes of the mixer's output format through seconds;
                   // for example, a 2-second range at 192000 output bytes per second gives 384000.
                   long outLen = Bass.BASS_ChannelSeconds2Bytes(encoder, Bass.BASS_ChannelBytes2Seconds(writerData.Stream0, endpos - startpos)), written = 0;
               
                   // A decoding mixer reports as playing until it has no more data to give, so
                   // this loop also ends at the end of the sources.
                   while ( Bass.BASS_ChannelIsActive(encoder) == BASSActive.BASS_ACTIVE_PLAYING)
                   {
                       // Check for cancellation
                       if (_isCancelling || writerWorker.CancellationPending)
                       {
                          // Stops the encoder and removes the partial file; the copy step then has
                          // nothing to copy.
                          elvezo.Services.bassenc.BASS_Encode_Stop(encoder);
                           if (File.Exists(tempPath))
                           {
                               File.Delete(tempPath);
                           }
                           e.Cancel = true;
                           break;
                       }
                       // Get current progress
                       long pos = Bass.BASS_ChannelGetPosition(writerData.Stream0, BASSMode.BASS_POS_BYTE);
                       // Errors from the position query are logged but do not end the loop.
                       error = Bass.BASS_ErrorGetCode();
                       if (error != 0)
                           elvezo.Helper.Utils.LogWrite(LogEventType.Verbose, "BassWriter_DoWork: BASS Error" + error, "/Users/devuser/Desktop/GitHub/elvezo/elvezo/BassWriter.cs", "writerWorker_DoWork", 492);

                       // Same last-read trimming as the FLAC loop, so the file ends at outLen
                       // bytes.
                       if (outLen - written < BufferSize)
                       {
                           BufferSize = (int)(outLen - written);
                       }

                       // Pulling data from the mixer is what feeds the attached encoder; buf only
                       // receives a copy of each read.
                       int bytes = Bass.BASS_ChannelGetData( encoder, buf, BufferSize); 
                       // Calculate progress.
                       double progress = CalculateProgress(pos, startpos, endpos);
                       UpdateProgress( (int) progress );

                       // Break if end of stream reached
                       if (pos == -1)
                       {
                            // A position of -1 means the query failed: the copy flag in the main
                            // view model is cleared, the mixer is freed and the temp file is
                            // deleted, but e.Cancel is not set.
                            Utils.DeepLogWrite("BASS Writer Error: -1 = call failed.", "/Users/devuser/Desktop/GitHub/elvezo/elvezo/BassWriter.cs", "writerWorker_DoWork", 503);
                            MainWindowViewModel.Instance.IsCopyProcessing = false;
                            Bass.BASS_StreamFree(encoder);
                           elvezo.Services.bassenc.BASS_Encode_Stop(encoder);
                            if (File.Exists(tempPath))
                           {
                               File.Delete(tempPath);
                           }
                           break;
                       }
                       else if (lastPos == pos && bytes > 0)
                       {
                            // An unchanged source position while the mixer still yields data is
                            // treated as the end of the source and reported as 100 percent.
                            writerWorker.ReportProgress(PROGRESS_UPDATE_INTERVAL);
                            break;
                       }
                       else
                       {
                           // end of recording, or incomplete data download
                           if ((written += bytes) >= outLen)
                           {
                               // The whole range has been written, so 100 percent is reported.
                               writerWorker.ReportProgress(PROGRESS_UPDATE_INTERVAL);
                               break;
                           }
                           else if(bytes <= 0)
                           {
                               // The mixer gave no data before the range was complete, so the loop
                               // ends at what has been written.
                               break;
                           }
                       }
                       // Kept for the stall check on the next pass.
                       lastPos = pos;
                    // Common practice: Small sleep to yield to other threads
                       if (writerData.SourcePath.StartsWith("http"))
                           Thread.Sleep(2); // Adjust the timeout as needed
                   }
               }
               else
               {
                   // Application.Current is null when no Avalonia application is running, and the
                   // event is not raised then.
                   if (Application.Current != null)
                   {
                       Dispatcher.UIThread.InvokeAsync(() => {
                           MissingEncoder?.Invoke(this, EventArgs.Empty);
                       });
                   }
               }

            // Finalize encoding and cleanup
            elvezo.Services.bassenc.BASS_Encode_Stop(encoder);
        }
        // CreateDirectory creates every missing parent, so a nested output folder is ready before
        // the copy.
        var directory = Path.GetDirectoryName(writerData.OutputPath);
        if (!Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // Step 3: Use this buffer for efficient file copying
        if (File.Exists(tempPath))
        {
            // Runs only when encoding left a temp file; a cancel or a failed start deletes or
            // never creates one.
            try
            {
                // An existing target at this point means Overwrite was set or the file appeared
                // during encoding; either way a unique name is made, and isFilenameDuplicated
                // reports it.
                if (File.Exists(writerData.OutputPath))
                {
                    // If the file exists, generate a unique filename
                    outputPath = NewNameUtil.CreateUniqueFilename(writerData.OutputPath, writerData.ISoloed, writerData.IsAnyChannelMuted, out isFilenameDuplicated);
                }
                // Copying before deleting leaves the temp file in place if the copy throws, so the
                // catch below can still remove it.
                BufferedFileCopy(tempPath, outputPath); // Use the buffered file copy method too
                File.Delete(tempPath);
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Verbose, "BassWriter Dowork: outputPath Duplicate Error" + outputPath + " : " + ex.Message, "/Users/devuser/Desktop/GitHub/elvezo/elvezo/BassWriter.cs", "writerWorker_DoWork", 609);
                try
                {
                    if (File.Exists(tempPath))
                        File.Delete(tempPath);
                }
                catch (Exception)
                {
                }
                // A failed copy marks the run as cancelled, but ProcessingPerFileFinished is still
                // called below with the attempted path.
                e.Cancel = true;
            }
        }

        // Frees the mixer on the PCM path; the FLAC path has already freed it and set encoder to
        // 0.
        if (encoder != 0)
        {
            Bass.BASS_ChannelStop(encoder);
            bool Removechannel = BassMix.BASS_Mixer_ChannelRemove(encoder);
            Bass.BASS_StreamFree(encoder);
            encoder = 0;
        }
        // Reached on every path past the early returns, including cancellation; it gets the final
        // path, which may be the unique name.
        MainWindowViewModel.Instance.ProcessingPerFileFinished(writerData, transferInfo, outputPath);
    }
    // Buffered file copying method
    /// <summary>Seeks every per-channel source through the mixer to startpos.</summary>
    private static void SeekSources(WriterData writerData, long startpos)
    {
        // Stream0 is always positioned; Stream1 to Stream15 are moved only when Stream1 is set, so
        // all sixteen receive the same byte offset, and startpos must fit each source's byte
        // layout.
        BassMix.BASS_Mixer_ChannelSetPosition(writerData.Stream0, startpos);
        if (writerData.Stream1 != 0)
        {
            BassMix.BASS_Mixer_ChannelSetPosition(writerData.Stream1, startpos);
            BassMix.BASS_Mixer_ChannelSetPosition(writerData.Stream2, startpos);
            BassMix.BASS_Mixer_ChannelSetPosition(writerData.Stream3, startpos);
            BassMix.BASS_Mixer_ChannelSetPosition(writerData.Stream4, startpos);
            BassMix.BASS_Mixer_ChannelSetPosition(writerData.Stream5, startpos);
            BassMix.BASS_Mixer_ChannelSetPosition(writerData.Stream6, startpos);
            BassMix.BASS_Mixer_ChannelSetPosition(writerData.Stream7, startpos);
            BassMix.BASS_Mixer_ChannelSetPosition(writerData.Stream8, startpos);
            BassMix.BASS_Mixer_ChannelSetPosition(writerData.Stream9, startpos);
            BassMix.BASS_Mixer_ChannelSetPosition(writerData.Stream10, startpos);
            BassMix.BASS_Mixer_ChannelSetPosition(writerData.Stream11, startpos);
            BassMix.BASS_Mixer_ChannelSetPosition(writerData.Stream12, startpos);
            BassMix.BASS_Mixer_ChannelSetPosition(writerData.Stream13, startpos);
            BassMix.BASS_Mixer_ChannelSetPosition(writerData.Stream14, startpos);
            BassMix.BASS_Mixer_ChannelSetPosition(writerData.Stream15, startpos);
        }
    }

    /// <summary>
    /// FileMode.Create truncates or creates the target, and FileShare.None keeps other openers out
    /// until the copy ends.
    /// </summary>
    private void BufferedFileCopy(string source, string dest)
    {
        using (FileStream sourceStream = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, FILE_BUFFER_SIZE))
        using (FileStream destStream = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None, FILE_BUFFER_SIZE))
        {
            byte[] bufferArray = byteBufferPool.Rent(FILE_BUFFER_SIZE);
            try
            {
                int bytesRead;
                // The rented array may be longer than 80 KB; reading its full length is fine, and
                // Read returning 0 marks the end of the source.
                while ((bytesRead = sourceStream.Read(bufferArray, 0, bufferArray.Length)) > 0)
                {
                    destStream.Write(bufferArray, 0, bytesRead);
                }
            }
            finally
            {
                byteBufferPool.Return(bufferArray, clearArray: false);
            }
        }
    }


    /// <summary>
    /// Sends at most one report per 100 ms; for example, calls at 0, 40, 80 and 120 ms report only
    /// at 0 and 120.
    /// </summary>
    private void UpdateProgress(int progress)
    {
        var now = DateTime.UtcNow;

        // Throttle progress updates to reduce UI invoke overhead
        if ((now - lastProgressUpdate).TotalMilliseconds >= PROGRESS_UPDATE_INTERVAL)
        {
            writerWorker.ReportProgress(progress);
            lastProgressUpdate = now;
        }
    }
    /// <summary>
    /// Percentage of the range covered by the current position; for example, start 1000, end 5000
    /// and position 3000 give 2000 * 100 / 4000 = 50. An empty or inverted range gives 0.
    /// </summary>
    private int CalculateProgress(long currentPosition, long startPosition, long endPosition)
    {
        if (endPosition <= startPosition) return 0;
        return (int)((currentPosition - startPosition) * 100L / (endPosition - startPosition));
    }



    public event PropertyChangedEventHandler PropertyChanged;
    /// <summary>
    /// Raised on the UI thread when the PCM encoder fails to start.
    /// </summary>
    public event EventHandler MissingEncoder;
    /// <summary>
    /// Raised on the UI thread when the target exists and Overwrite is not set; no file is written.
    /// </summary>
    public event EventHandler FileExists;

    private void NotifyPropertyChanged(string? info)
    {
        if (PropertyChanged != null)
            PropertyChanged(this, new PropertyChangedEventArgs(info));
    }

    /// <summary>
    /// A notification is raised only when the value changes, so repeated equal reports cause no UI
    /// updates.
    /// </summary>
    public int PercentComplete
    {
        get => percentComplete;
        set
        {
            if (value == percentComplete) return;
            percentComplete = value;
            NotifyPropertyChanged("PercentComplete");
        }
    }
    /// <summary>
    /// The shared pool serves both the FLAC read buffer and the copy buffer; arrays are returned
    /// uncleared.
    /// </summary>
    private static readonly ArrayPool<byte> byteBufferPool = ArrayPool<byte>.Shared;

    /// <summary>
    /// Set true by StartOutput and false in RunWorkerCompleted.
    /// </summary>
    public bool IsRunning
    {
        get => isRunning;
        set
        {
            if (value == isRunning) return;
            isRunning = value;
            NotifyPropertyChanged("IsRunning");
        }
    }
}

/// <summary>
/// A plain StringWriter reports UTF-16 as its encoding, which XML writers copy into the
/// declaration; overriding Encoding makes them declare UTF-8 instead.
/// </summary>
public class StringWriterUtf8 : StringWriter
{
    public StringWriterUtf8(StringBuilder sb) : base(sb)
    {
    }

    public override Encoding Encoding => Encoding.UTF8;
}
