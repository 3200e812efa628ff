/*
 * Builds the BASS decode chain for one queued file and tracks it while a BassWriter saves the
 * output. CreateStream decrypts the stored path and opens a source stream from a URL, a local
 * cloud copy, a plain file or up to 16 split files. It wraps each source in a reverse stage and a
 * tempo stage, then plugs the tempo streams into the player's mixer. Writer progress is turned
 * into an overall percentage on infoBar. When the writer stops, FileSaveComplete frees every
 * stream, deletes any temporary reversed file, prepares a new writer if files remain, and hands
 * control back to ProcessFileCopyQueue on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using System.Runtime.InteropServices;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Models;
using elvezo.Services;
using elvezo.Theme.UI.Controls;
using ReactiveUI;
using Un4seen.Bass;
using Un4seen.Bass.AddOn.Mix;

namespace elvezo.ViewModels;

public class TransferInfo
{
    public BHInfoBar infoBar;
    public Queue<TagModel> filesToTransfer;
    /// <summary>
    /// Total count for the whole batch. The progress formula divides by it, so it must be set and
    /// nonzero before the writer reports progress.
    /// </summary>
    public int nfilesToTransfer;
    /// <summary>
    /// The three arrays hold one handle per slot in 16 slots. StreamsRev holds the decoded sources,
    /// StreamsTempo the reverse stages, and Streams the tempo stages fed to the mixer. A zero means
    /// the slot is empty.
    /// </summary>
    public int[] Streams;
    public int[] StreamsRev;
    public int[] StreamsTempo;
    /// <summary>
    /// Mixer handle taken from SoundPlayer in CreateStream. The writer and the completion handler
    /// use the same handle.
    /// </summary>
    public int MixerVST;

    public bool bSplitStereo;
    public string[] SplitPaths;
    public int SplitCount;

    public bool bFromTagList;

    public BassWriter writer;


    /// <summary>
    /// Subscribes to its own FileSaveComplete, so the cleanup handler runs whenever the writer
    /// reports it has stopped.
    /// </summary>
    public TransferInfo()
    {
        writer = new BassWriter(this);
        writer.PropertyChanged += writer_PropertyChanged;
        writer.FileExists += writer_FileExists;
        FileSaveComplete += windowTransfer_FileSaveComplete;
        Streams = new int[16];
        StreamsRev = new int[16];
        StreamsTempo = new int[16];
        SplitPaths = new string[16];
    }

    private void InfoBar_OnCloseEvent(object sender, EventArgs e)
    {
    }

    private void KillBASS()
    {
        // A zero in slot 0 of all three arrays is taken to mean nothing was built, so they are
        // left alone.
        if (Streams[0] != 0 || StreamsRev[0] != 0 || StreamsTempo[0] != 0)
        {
            for (var i = 0; i < Streams.Length; i++)
                if (Streams[i] != 0)
                {
                    bass.BASS_ChannelStop(Streams[i]);
                    // Only the Streams handles are detached from the mixer, because they are the
                    // only ones CreateStream adds to it.
                    bassmix.BASS_Mixer_ChannelRemove(Streams[i]);
                    bass.BASS_StreamFree(Streams[i]);
                    Streams[i] = 0;
                }

            for (var i = 0; i < StreamsRev.Length; i++)
                if (StreamsRev[i] != 0)
                {
                    bass.BASS_ChannelStop(StreamsRev[i]);
                    bass.BASS_StreamFree(StreamsRev[i]);
                    StreamsRev[i] = 0;
                }

            for (var i = 0; i < StreamsTempo.Length; i++)
                if (StreamsTempo[i] != 0)
                {
                    bass.BASS_ChannelStop(StreamsTempo[i]);
                    bass.BASS_StreamFree(StreamsTempo[i]);
                    StreamsTempo[i] = 0;
                }
        }
    }

    public bool CreateStream(TagModel tagModel)
    {
        // Removing before adding keeps exactly one subscription, however many times CreateStream
        // is called on the same infoBar.
        infoBar.OnCloseEvent -= InfoBar_OnCloseEvent;
        infoBar.OnCloseEvent += InfoBar_OnCloseEvent;

        var origDir = tagModel.folder;
        var origPath = tagModel.sFullPath;

        // Cloud-pack entries are decrypted with a fixed key. All others use the current user's ID
        // as the key.
        if (tagModel.is_cloudpack == 3)
        {
            origDir = Encryption.Decrypt(tagModel.folder, "CLOUDPACK_KEY_PLACEHOLDER");
            origPath = Encryption.Decrypt(tagModel.sFullPath, "CLOUDPACK_KEY_PLACEHOLDER");
        }
        else
        {
            origDir = Encryption.Decrypt(tagModel.folder, MainWindowViewModel.Instance.strUserID);
            // For region-processed files the path is taken from the file name field instead of the
            // full path field.
            if (tagModel.sFilename.Contains("_RgnProc"))
                origPath = Encryption.Decrypt(tagModel.sFilename, MainWindowViewModel.Instance.strUserID);
            else
                origPath = Encryption.Decrypt(tagModel.sFullPath, MainWindowViewModel.Instance.strUserID);
        }

        // Only the file name of the decrypted path is kept and joined to the decrypted folder, so
        // any folder part inside the path is replaced by origDir.
        var fname = Path.Join(origDir, Path.GetFileName(origPath));

        // Backslashes from Path.Join on Windows would break a URL, so they are turned into forward
        // slashes.
        if (fname.StartsWith("http"))
            fname = fname.Replace("\\", "/");

        var generalOption = elvezoOptions.Instance.GeneralOption;

        bSplitStereo = tagModel.isSplitFiles;
        // Cleared every call, so no split path from an earlier file remains in a slot this file
        // does not fill.
        Array.Clear(SplitPaths, 0, SplitPaths.Length);
        if (bSplitStereo)
            for (var i = 0; i < tagModel.splitPaths.Count(); i++)
                SplitPaths[i] = tagModel.splitPaths[i];

        MixerVST = SoundPlayer.Instance.MixerVST;
        // The mixer is paused and detached from whatever it was plugged into before this file's
        // streams are added to it.
        BassMix.BASS_Mixer_ChannelPause(MixerVST);
        BassMix.BASS_Mixer_ChannelRemove(MixerVST);
        if (fname.StartsWith("http"))
        {
            try
            {
                var local_cloudPath = Path.Combine(MainWindowViewModel.Instance.appDataCloud,
                    Path.GetFileName(fname));
                // A cached local copy of a cloud file is opened from disk in preference to
                // streaming the URL.
                if (Utils.DetermineLocalCloud(local_cloudPath))
                {
                    StreamsRev[0] = Bass.BASS_StreamCreateFile(local_cloudPath, 0L, 0L,
                        BASSFlag.BASS_STREAM_DECODE |
                        BASSFlag.BASS_STREAM_PRESCAN
                    );
                }
                else
                {
                    if (Utils.IsMacOS())
                        fname = fname.Replace(" ", "%20");

                    // When no copy is in progress, any current download is closed and the URL
                    // stream is given the shared download callback with a random user value.
                    // Otherwise it is opened with no callback.
                    if (!MainWindowViewModel.Instance.IsCopyProcessing)
                    {
                        MainWindowViewModel.Instance.CloseDownloadFile();
                        StreamsRev[0] = Bass.BASS_StreamCreateURL(fname, 0,
                            BASSFlag.BASS_STREAM_DECODE,
                            MainWindowViewModel.Instance.streamCreateUrlProc,
                            new IntPtr(SoundPlayer.Instance.RandomNumber(1, int.MaxValue))
                        );
                    }
                    else
                    {
                        StreamsRev[0] = Bass.BASS_StreamCreateURL(fname, 0,
                            BASSFlag.BASS_STREAM_DECODE,
                            null,
                            IntPtr.Zero
                        );
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception while opening the cloud stream is logged, and the method returns
                // false without building the rest of the chain.
                Utils.LogWrite(LogEventType.Error, "LoadCloudStream Error: " + ex.ToString());
                return false;
            }
        }
        else
        {
            if (!bSplitStereo)
            {
                // For the CloudNAS option the file is opened without pre-scanning. Other local
                // files are pre-scanned.
                if (generalOption.IsCloudNAS)
                {                    
                    var pFile = Marshal.StringToHGlobalAnsi(fname);
                    StreamsRev[0] = bass.BASS_StreamCreateFile(false,
                        pFile, 0L, 0L,
                        bass.BASS_STREAM_DECODE);
                    // The unmanaged ANSI copy of the path is freed as soon as the create call
                    // returns.
                    Marshal.FreeHGlobal(pFile);
                }
                else
                {
                    var pFile = Marshal.StringToHGlobalAnsi(fname);
                    StreamsRev[0] = bass.BASS_StreamCreateFile(false,
                        pFile, 0L, 0L,
                        bass.BASS_STREAM_DECODE | bass.BASS_STREAM_PRESCAN);
                    Marshal.FreeHGlobal(pFile);
                }
            }
            else
            {
                // Only split paths that are set and exist on disk are opened. They are packed into
                // consecutive slots from 0, so a skipped path shifts later files down one slot.
                var nCounter = 0;
                for (var i = 0; i < Streams.Length; i++)
                    if (SplitPaths[i] != null && SplitPaths[i] != "" && File.Exists(SplitPaths[i]))
                    {
                        var pFile = Marshal.StringToHGlobalAnsi(SplitPaths[i]);
                        StreamsRev[nCounter] = bass.BASS_StreamCreateFile(false,
                            pFile, 0L, 0L,
                            bass.BASS_STREAM_DECODE | bass.BASS_STREAM_PRESCAN);
                        Marshal.FreeHGlobal(pFile);
                        nCounter++;
                    }
            }
        }

        // URL and CloudNAS sources get a tempo stage only, with no reverse stage in between. Local
        // files go through both.
        if (fname.ToLower().StartsWith("http") || generalOption.IsCloudNAS)
        {
            Streams[0] = bassfx.BASS_FX_TempoCreate(StreamsRev[0],
                bassfx.BASS_FX_FREESOURCE | bass.BASS_STREAM_DECODE);
        }
        else
        {
            // FREESOURCE on both stages ties each source's lifetime to the stage built on top of
            // it.
            StreamsTempo[0] = bassfx.BASS_FX_ReverseCreate(StreamsRev[0], 2f,
                bass.BASS_STREAM_DECODE | bassfx.BASS_FX_FREESOURCE);
            Streams[0] = bassfx.BASS_FX_TempoCreate(StreamsTempo[0],
                bassfx.BASS_FX_FREESOURCE | bass.BASS_STREAM_DECODE);
        }

        // For split files, slots 1 to 15 are all given reverse and tempo stages, whether or not a
        // source was opened in that slot.
        if (bSplitStereo)
            for (var i = 1; i < Streams.Length; i++)
            {
                StreamsTempo[i] =
                    bassfx.BASS_FX_ReverseCreate(StreamsRev[i], 2f,
                        bass.BASS_STREAM_DECODE | bassfx.BASS_FX_FREESOURCE);
                Streams[i] =
                    bassfx.BASS_FX_TempoCreate(
                        StreamsTempo[i],
                        bassfx.BASS_FX_FREESOURCE | bass.BASS_STREAM_DECODE);
            }

        if (Streams[0] != 0)
        {
            // Sets the reverse stage's direction to 1, which makes it play forward; the other
            // possible value, -1, plays it in reverse.
            bass.BASS_ChannelSetAttribute(StreamsTempo[0],
                bassfx.BASS_ATTRIB_REVERSE_DIR, 1f);
            if (bSplitStereo)
                for (var i = 1; i < 16; i++)
                    bass.BASS_ChannelSetAttribute(StreamsTempo[i],
                        bassfx.BASS_ATTRIB_REVERSE_DIR, 1f);

            if (!bSplitStereo)
            {
                // A single file is added as one front-speaker channel.
                bassmix.BASS_Mixer_StreamAddChannel(MixerVST, Streams[0],
                    bass.BASS_SPEAKER_FRONT | bassmix.BASS_MIXER_NORAMPIN);
            }
            else
            {
                // Split files go to speaker pairs in order: slot i goes to pair i / 2 + 1, left
                // for even i and right for odd i. So slot 0 goes to pair 1 left, slot 5 to pair 3
                // right and slot 15 to pair 8 right.
                bassmix.BASS_Mixer_StreamAddChannel(MixerVST, Streams[0],
                    bass.BASS_SPEAKER_PAIR1 | bass.BASS_SPEAKER_LEFT | bassmix.BASS_MIXER_BUFFER |
                    bassmix.BASS_MIXER_NORAMPIN);
                bassmix.BASS_Mixer_StreamAddChannel(MixerVST, Streams[1],
                    bass.BASS_SPEAKER_PAIR1 | bass.BASS_SPEAKER_RIGHT | bassmix.BASS_MIXER_BUFFER |
                    bassmix.BASS_MIXER_NORAMPIN);
                bassmix.BASS_Mixer_StreamAddChannel(MixerVST, Streams[2],
                    bass.BASS_SPEAKER_PAIR2 | bass.BASS_SPEAKER_LEFT | bassmix.BASS_MIXER_BUFFER |
                    bassmix.BASS_MIXER_NORAMPIN);
                bassmix.BASS_Mixer_StreamAddChannel(MixerVST, Streams[3],
                    bass.BASS_SPEAKER_PAIR2 | bass.BASS_SPEAKER_RIGHT | bassmix.BASS_MIXER_BUFFER |
                    bassmix.BASS_MIXER_NORAMPIN);
                bassmix.BASS_Mixer_StreamAddChannel(MixerVST, Streams[4],
                    bass.BASS_SPEAKER_PAIR3 | bass.BASS_SPEAKER_LEFT | bassmix.BASS_MIXER_BUFFER |
                    bassmix.BASS_MIXER_NORAMPIN);
                bassmix.BASS_Mixer_StreamAddChannel(MixerVST, Streams[5],
                    bass.BASS_SPEAKER_PAIR3 | bass.BASS_SPEAKER_RIGHT | bassmix.BASS_MIXER_BUFFER |
                    bassmix.BASS_MIXER_NORAMPIN);
                bassmix.BASS_Mixer_StreamAddChannel(MixerVST, Streams[6],
                    bass.BASS_SPEAKER_PAIR4 | bass.BASS_SPEAKER_LEFT | bassmix.BASS_MIXER_BUFFER |
                    bassmix.BASS_MIXER_NORAMPIN);
                bassmix.BASS_Mixer_StreamAddChannel(MixerVST, Streams[7],
                    bass.BASS_SPEAKER_PAIR4 | bass.BASS_SPEAKER_RIGHT | bassmix.BASS_MIXER_BUFFER |
                    bassmix.BASS_MIXER_NORAMPIN);
                bassmix.BASS_Mixer_StreamAddChannel(MixerVST, Streams[8],
                    bass.BASS_SPEAKER_PAIR5 | bass.BASS_SPEAKER_LEFT | bassmix.BASS_MIXER_BUFFER |
                    bassmix.BASS_MIXER_NORAMPIN);
                bassmix.BASS_Mixer_StreamAddChannel(MixerVST, Streams[9],
                    bass.BASS_SPEAKER_PAIR5 | bass.BASS_SPEAKER_RIGHT | bassmix.BASS_MIXER_BUFFER |
                    bassmix.BASS_MIXER_NORAMPIN);
                bassmix.BASS_Mixer_StreamAddChannel(MixerVST, Streams[10],
                    bass.BASS_SPEAKER_PAIR6 | bass.BASS_SPEAKER_LEFT | bassmix.BASS_MIXER_BUFFER |
                    bassmix.BASS_MIXER_NORAMPIN);
                bassmix.BASS_Mixer_StreamAddChannel(MixerVST, Streams[11],
                    bass.BASS_SPEAKER_PAIR6 | bass.BASS_SPEAKER_RIGHT | bassmix.BASS_MIXER_BUFFER |
                    bassmix.BASS_MIXER_NORAMPIN);
                bassmix.BASS_Mixer_StreamAddChannel(MixerVST, Streams[12],
                    bass.BASS_SPEAKER_PAIR7 | bass.BASS_SPEAKER_LEFT | bassmix.BASS_MIXER_BUFFER |
                    bassmix.BASS_MIXER_NORAMPIN);
                bassmix.BASS_Mixer_StreamAddChannel(MixerVST, Streams[13],
                    bass.BASS_SPEAKER_PAIR7 | bass.BASS_SPEAKER_RIGHT | bassmix.BASS_MIXER_BUFFER |
                    bassmix.BASS_MIXER_NORAMPIN);
                bassmix.BASS_Mixer_StreamAddChannel(MixerVST, Streams[14],
                    bass.BASS_SPEAKER_PAIR8 | bass.BASS_SPEAKER_LEFT | bassmix.BASS_MIXER_BUFFER |
                    bassmix.BASS_MIXER_NORAMPIN);
                bassmix.BASS_Mixer_StreamAddChannel(MixerVST, Streams[15],
                    bass.BASS_SPEAKER_PAIR8 | bass.BASS_SPEAKER_RIGHT | bassmix.BASS_MIXER_BUFFER |
                    bassmix.BASS_MIXER_NORAMPIN);
            }
        }

        // Pitch, tempo-pitch and tempo from the tag are applied only when a single item is
        // selected. Otherwise the streams keep the library defaults.
        if (MainWindowViewModel.Instance.isSingleSelected())
        {
            // Both pitch values slide over 5 milliseconds instead of being set at once. Tempo
            // below is set directly.
            Bass.BASS_ChannelSlideAttribute(Streams[0], BASSAttribute.BASS_ATTRIB_FREQ,
                tagModel.pitch, 5);
            if (bSplitStereo)
                for (var i = 1; i < SplitPaths.Length; i++)
                    Bass.BASS_ChannelSlideAttribute(Streams[i], BASSAttribute.BASS_ATTRIB_FREQ,
                        tagModel.pitch, 5);

            Bass.BASS_ChannelSlideAttribute(Streams[0], BASSAttribute.BASS_ATTRIB_TEMPO_PITCH,
                tagModel.pitchFx, 5);
            if (bSplitStereo)
                for (var i = 1; i < SplitPaths.Length; i++)
                    Bass.BASS_ChannelSlideAttribute(Streams[i], BASSAttribute.BASS_ATTRIB_TEMPO_PITCH,
                        tagModel.pitchFx, 5);

            Bass.BASS_ChannelSetAttribute(Streams[0], BASSAttribute.BASS_ATTRIB_TEMPO,
                tagModel.speed);
            if (bSplitStereo)
                for (var i = 1; i < SplitPaths.Length; i++)
                    Bass.BASS_ChannelSetAttribute(Streams[i], BASSAttribute.BASS_ATTRIB_TEMPO,
                        tagModel.speed);
        }

        // If the top tempo handle is not a valid channel, everything built so far is freed and the
        // call reports failure.
        if (Bass.BASS_ChannelGetInfo(Streams[0]) == null)
        {
            KillBASS();
            return false;
        }
        return true;
    }

    /// <summary>
    /// Runs after the writer stops. It detaches the mixer, frees the chain, removes the temporary
    /// reversed file and then moves on to the next queued file.
    /// </summary>
    private void windowTransfer_FileSaveComplete(object? sender, EventArgs e)
    {
        bass.BASS_ChannelPause(MixerVST);
        bassmix.BASS_Mixer_ChannelRemove(MixerVST);
        KillBASS();

        var curTagModel = MainWindowViewModel.Instance.currentProcessedTagModel;
        // The temporary reversed file is deleted only for a reversed item that names one. A failed
        // delete is logged and does not stop the rest of the cleanup.
        if (curTagModel != null && curTagModel.isReversed && !string.IsNullOrEmpty(curTagModel.tempReversedFile))
            try
            {
                var tempReversedFilePath = Path.Combine(MainWindowViewModel.Instance.appDataTemp,
                    curTagModel.tempReversedFile);
                if (File.Exists(tempReversedFilePath))
                {
                    File.Delete(tempReversedFilePath);
                    Utils.DeepLogWrite("Cleaned up temp reversed file: " + tempReversedFilePath);
                }
            }
            catch (Exception ex)
            {
                Utils.DeepLogWrite("Failed to clean up temp reversed file: " + ex.Message);
            }

        // A fresh writer with the same two handlers is made only while files remain in the queue,
        // so the next CreateStream and save use a new writer.
        if (filesToTransfer.Count > 0)
        {
            writer = new BassWriter(this);
            writer.PropertyChanged += writer_PropertyChanged;
            writer.FileExists += writer_FileExists;
        }

        // The next step of the queue is scheduled on the UI thread, because this handler runs on
        // whatever thread the writer raised its event from.
        RxApp.MainThreadScheduler.Schedule(() =>
        {
            MainWindowViewModel.Instance.ProcessFileCopyQueue(this);
        });
    }

    private void writer_FileExists(object sender, EventArgs e)
    {
        Utils.SetMark("FILE EXISTS!");
    }

    private void writer_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        var writer = sender as BassWriter;
        if (e.PropertyName == "PercentComplete")
        {
            _ = (sender as BassWriter).PercentComplete;
            // Finished files count as whole shares, and the current file adds its share by
            // percentage. The current file has already left the queue, hence the extra 1. With 4
            // files and 2 still queued, (4 - (2 + 1)) * 100 / 4 gives 25, and a writer at 50
            // percent adds 50 / 4 on top.
            infoBar.ProgressValue = (sender as BassWriter).PercentComplete / nfilesToTransfer +
                                    (nfilesToTransfer - (filesToTransfer.Count() + 1)) * 100 / nfilesToTransfer;
        }

        if (e.PropertyName == "IsRunning")
        {
            // A switch of IsRunning to false is taken as the end of the save and raises
            // FileSaveComplete, with null event arguments.
            if (!writer.IsRunning)
            {
                if (FileSaveComplete != null)
                    FileSaveComplete(this, null);
            }
        }
    }

    public event EventHandler FileSaveComplete;
}
