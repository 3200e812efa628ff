/*
 * Prepares each file of a transfer queue for BASS: it opens the file, stacks effect streams on it,
 * attaches the result to the shared VST mixer channel and tracks a BassWriter. CreateStream
 * decrypts the location and opens a source from a URL, a local or NAS file, or up to 16 split
 * files. It adds tempo streams, and reverse streams for local files, routes them into MixerVST and
 * applies pitch and speed. Writer events drive the info bar and, when the writer stops, raise
 * FileSaveComplete, whose handler frees the streams, makes a new writer and posts the next queue
 * step to the UI thread.
 */
using Avalonia.Media;
using Avalonia.Threading;
using Dock.Model.Mvvm.Controls;
using FluentAvalonia.UI.Controls;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using ReactiveUI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.IO.Enumeration;
using System.IO.Pipes;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using FluentAvalonia.Styling;
using static System.Net.Mime.MediaTypeNames;
using Un4seen.Bass;
using Un4seen.Bass.AddOn.Fx;
using Un4seen.Bass.AddOn.Mix;
using elvezo.Theme.UI.Controls;
using elvezo.Helper;
using elvezo.Services;
using elvezo.Models.Options;


namespace elvezo.ViewModels;

public class TransferInfo
{

    #region fields
    /// <summary>
    /// Dereferenced in CreateStream and in progress updates, so it must be assigned before either
    /// runs.
    /// </summary>
    public BHInfoBar infoBar;
    /// <summary>
    /// Files still waiting; its Count feeds the progress formula and decides whether a fresh writer
    /// is made after each save.
    /// </summary>
    public Queue<elvezo.Model.TagModel> filesToTransfer;
    /// <summary>
    /// Total files in the batch; progress is divided by it, so it must be non-zero once the writer
    /// reports progress.
    /// </summary>
    public int nfilesToTransfer;
    /// <summary>
    /// Tempo streams, the top of each chain and the only ones added to MixerVST; slot 0 holds the
    /// single file or the first split file.
    /// </summary>
    public int[] Streams;
    /// <summary>
    /// Decoding source streams opened from the URL, file or split paths; split sources are packed
    /// from slot 0 upward without gaps.
    /// </summary>
    public int[] StreamsRev;
    /// <summary>
    /// Reverse-effect streams built on StreamsRev and feeding Streams; slot 0 stays 0 for URL and
    /// NAS sources, which skip the reverse stage.
    /// </summary>
    public int[] StreamsTempo;
    /// <summary>
    /// Copied from SoundPlayer on each CreateStream and detached from its own parent mixer while a
    /// file is prepared.
    /// </summary>
    public int MixerVST;
    public bool bSplitStereo;
    /// <summary>
    /// Split file paths copied from the tag; null, empty or missing entries are skipped when
    /// opening.
    /// </summary>
    public string[] SplitPaths;
    public int SplitCount;
    public bool bFromTagList;

    public BassWriter writer;
    #endregion fields

    #region constructor
    /// <summary>
    /// All four arrays get 16 slots, matching the 16 mixer speaker channels used for split files.
    /// </summary>
    public TransferInfo()
    {
        // The first writer is made here and later ones in the completion handler, each wired to
        // the same two handlers.
        writer = new BassWriter(this);
        writer.PropertyChanged += writer_PropertyChanged;
        writer.FileExists += writer_FileExists;

        FileSaveComplete += windowTransfer_FileSaveComplete;
        Streams = new int[16];
        StreamsRev = new int[16];
        StreamsTempo = new int[16];
        SplitPaths = new string[16];
    }
    #endregion constructor

    private void InfoBar_OnCloseEvent(object? sender, EventArgs e)
    {

    }
    /// <summary>
    /// Only runs if slot 0 of any of the stream arrays holds a stream, since every file sets slot 0
    /// first; if slot 0 is empty everywhere, later slots are left as they are.
    /// </summary>
    private void KillBASS()
    {
        if (this.Streams[0] != 0 || this.StreamsRev[0] != 0 || this.StreamsTempo[0] != 0)
        {
            for (int i = 0; i < Streams.Length; i++)
            {
                if (this.Streams[i] != 0)
                {
                    bass.BASS_ChannelStop(this.Streams[i]);
                    // Entries of Streams are mixer sources, so each is detached before being
                    // freed; zeroing every slot lets a repeated call skip it.
                    bassmix.BASS_Mixer_ChannelRemove(this.Streams[i]);
                    bass.BASS_StreamFree(this.Streams[i]);
                    this.Streams[i] = 0;
                }
            }
            for (int i = 0; i < StreamsRev.Length; i++)
            {
                if (this.StreamsRev[i] != 0)
                {
                    bass.BASS_ChannelStop(this.StreamsRev[i]);
                    bass.BASS_StreamFree(this.StreamsRev[i]);
                    this.StreamsRev[i] = 0;
                }
            }
            for (int i = 0; i < StreamsTempo.Length; i++)
            {
                if (this.StreamsTempo[i] != 0)
                {
                    bass.BASS_ChannelStop(this.StreamsTempo[i]);
                    bass.BASS_StreamFree(this.StreamsTempo[i]);
                    this.StreamsTempo[i] = 0;
                }
            }
        }
    }
    /// <summary>
    /// Determines if stream can play
    /// </summary>
    /// <returns>Returns true if stream created</returns>
    public bool CreateStream(Model.TagModel tagModel)
    {
        bool bResult = false;

        // Removing before adding keeps a single subscription of the empty close handler however
        // often this method runs.
        infoBar.OnCloseEvent -= InfoBar_OnCloseEvent;
        infoBar.OnCloseEvent += InfoBar_OnCloseEvent;
            

        string strUrInPath = tagModel.folder;
        string strUrHmPath = tagModel.sFullPath;

        // When is_cloudpack equals 3 both parts are decrypted with a fixed key; otherwise the user
        // ID is the key, and a filename containing _RgnProc is decrypted from sFilename instead of
        // sFullPath.
        if (tagModel.is_cloudpack == 3)
        {
            strUrInPath = Encryption.Decrypt(tagModel.folder, "bh-000");
            strUrHmPath = Encryption.Decrypt(tagModel.sFullPath, "bh-000");
        }
        else
        {
            strUrInPath = Encryption.Decrypt(tagModel.folder, MainWindowViewModel.Instance.strUserID);

            if (tagModel.sFilename.Contains("_RgnProc"))
            {
                strUrHmPath = Encryption.Decrypt(tagModel.sFilename, MainWindowViewModel.Instance.strUserID);
            }
            else
            {
                strUrHmPath = Encryption.Decrypt(tagModel.sFullPath, MainWindowViewModel.Instance.strUserID);
            }
        }

        // Only the file name of the full path is kept, e.g. folder D:\Audio with full path
        // old\take1.wav gives D:\Audio\take1.wav; for URLs backslashes then become forward
        // slashes.
        string path = System.IO.Path.Join(strUrInPath, System.IO.Path.GetFileName(strUrHmPath));
        if (path.StartsWith("http"))
        {
            path = path.Replace("\\", "/");
        }

        GeneralOption option = Models.elvezoOptions.Instance.GeneralOption;

        MainWindowViewModel.SplitWFParams wfParams = null;
        bSplitStereo = tagModel.isSplitFiles;
        if(bSplitStereo)
        {
            // Clearing drops paths left by an earlier split file; the tag must hold no more than
            // 16 split paths.
            Array.Clear(SplitPaths, 0, SplitPaths.Length);
            for(int i = 0; i < tagModel.splitPaths.Count(); i++)
            {
                SplitPaths[i] = tagModel.splitPaths[i];
            }
        }

        // MixerVST is paused and removed from its parent mixer before new sources are attached to
        // it.
        MixerVST = SoundPlayer.Instance.MixerVST;
        BassMix.BASS_Mixer_ChannelPause(MixerVST);
        bool bresult = BassMix.BASS_Mixer_ChannelRemove(MixerVST);

        if (path.StartsWith("http"))
        {
            try
            {
                // If the cloud file already exists at the local temp path, that copy is opened
                // instead of streaming the URL.
                if (Utils.DetermineLocalCloud(MainWindowViewModel.Instance.cloudTempFullPath))
                {
                    StreamsRev[0] = Bass.BASS_StreamCreateFile(MainWindowViewModel.Instance.cloudTempFullPath, 0, 0, BASSFlag.BASS_STREAM_DECODE | BASSFlag.BASS_STREAM_PRESCAN);
                }
                else
                {
                    if (Utils.IsMacOS())
                        path = path.Replace(" ", "%20");

                    // Outside copy processing any open download file is closed and the URL stream
                    // gets the main window's download callback with a random user value; during
                    // copy processing no callback is passed.
                    if (!MainWindowViewModel.Instance.IsCopyProcessing)
                    {
                        MainWindowViewModel.Instance.CloseDownloadFile();
                        StreamsRev[0] = Bass.BASS_StreamCreateURL(path, 0, BASSFlag.BASS_STREAM_DECODE, MainWindowViewModel.Instance.streamCreateUrlProc, new IntPtr(SoundPlayer.Instance.RandomNumber(1, Int32.MaxValue)));
                    }
                    else
                        StreamsRev[0] = Bass.BASS_StreamCreateURL(path, 0, BASSFlag.BASS_STREAM_DECODE, null, IntPtr.Zero);
                }
            }
            catch (Exception ex)
            {
                // Only the URL branch is wrapped in try/catch; an exception there is logged and
                // reported as false.
                Utils.LogWrite(LogEventType.Information, "LoadCloudStream Error: " + ex.ToString());
                return false;
            }
        }
        else if(!bSplitStereo)
        {
            // NAS files are opened without PRESCAN, local files with it; the ANSI copy of the path
            // is freed right after the call returns.
            if (option.IsCloudNAS)
            {
                IntPtr pNasPath = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(path);
                StreamsRev[0] = bass.BASS_StreamCreateFile(false, pNasPath, 0, 0, bass.BASS_STREAM_DECODE);
                System.Runtime.InteropServices.Marshal.FreeHGlobal(pNasPath);
            } else
            {
                IntPtr pLocalPath = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(path);
                StreamsRev[0] = bass.BASS_StreamCreateFile(false, pLocalPath, 0, 0, bass.BASS_STREAM_DECODE | bass.BASS_STREAM_PRESCAN);
                System.Runtime.InteropServices.Marshal.FreeHGlobal(pLocalPath);
            }
        }
        else
        {
            // nIndex packs opened split files into StreamsRev from slot 0, so paths in slots 0, 2
            // and 5 give sources in slots 0, 1 and 2.
            int nIndex = 0;
            for(int i = 0; i < Streams.Length; i++)
            {
                if (SplitPaths[i] != null && SplitPaths[i] != "" && System.IO.File.Exists(SplitPaths[i]))
                {
                    IntPtr pSplitPath = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(SplitPaths[i]);
                    StreamsRev[nIndex] = bass.BASS_StreamCreateFile(false, pSplitPath, 0, 0, bass.BASS_STREAM_DECODE | bass.BASS_STREAM_PRESCAN);
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(pSplitPath);
                    nIndex++;
                }
            }
        }


        // URL and NAS sources get the tempo stream directly; other files get a reverse stream in
        // StreamsTempo first. FREESOURCE makes freeing an outer stream also free the one beneath.
        if (path.ToLower().StartsWith("http") || option.IsCloudNAS)
        {
            Streams[0] = 
                    bassfx.BASS_FX_TempoCreate(StreamsRev[0], bassfx.BASS_FX_FREESOURCE | bass.BASS_STREAM_DECODE);
        }
        else
        {
            // The 2.0f is the reverse stream's decoding block length in seconds.
            StreamsTempo[0] = bassfx.BASS_FX_ReverseCreate(StreamsRev[0], 2.0f, bass.BASS_STREAM_DECODE | bassfx.BASS_FX_FREESOURCE);

            Streams[0] =
            bassfx.BASS_FX_TempoCreate(StreamsTempo[0], bassfx.BASS_FX_FREESOURCE | bass.BASS_STREAM_DECODE);
        }

        if (bSplitStereo)
        {
            // For split files slots 1 to 15 are all built, whether or not a source was opened in
            // that slot.
            for (int i = 1; i < Streams.Length; i++)
            {
                StreamsTempo[i] = bassfx.BASS_FX_ReverseCreate(StreamsRev[i], 2.0f, bass.BASS_STREAM_DECODE | bassfx.BASS_FX_FREESOURCE);

                Streams[i] =
                bassfx.BASS_FX_TempoCreate(StreamsTempo[i], bassfx.BASS_FX_FREESOURCE | bass.BASS_STREAM_DECODE);
            }
        }

        if (Streams[0] != 0)
        {
            // A REVERSE_DIR of 1 sets the reverse stream to play forwards.
            bass.BASS_ChannelSetAttribute(StreamsTempo[0], bassfx.BASS_ATTRIB_REVERSE_DIR, 1.0f);

            if (bSplitStereo)
            {
                for (int i = 1; i < 16; i++)
                {
                    bass.BASS_ChannelSetAttribute(StreamsTempo[i], bassfx.BASS_ATTRIB_REVERSE_DIR, 1.0f);
                }
            }

            // A single file goes to the front speakers; split slots 0 to 15 map in pairs onto the
            // left and right of speaker pairs 1 to 8, with mixer buffering enabled.
            if (!bSplitStereo)
            {
                bassmix.BASS_Mixer_StreamAddChannel(
                    MixerVST, Streams[0], bass.BASS_SPEAKER_FRONT | bassmix.BASS_MIXER_NORAMPIN);
            }
	        else
	        {
                bassmix.BASS_Mixer_StreamAddChannel(
                    MixerVST, Streams[0], bass.BASS_SPEAKER_PAIR1 | bass.BASS_SPEAKER_LEFT | bassmix.BASS_MIXER_BUFFER | bassmix.BASS_MIXER_NORAMPIN);
                bassmix.BASS_Mixer_StreamAddChannel(
                    MixerVST, Streams[1], bass.BASS_SPEAKER_PAIR1 | bass.BASS_SPEAKER_RIGHT | bassmix.BASS_MIXER_BUFFER | bassmix.BASS_MIXER_NORAMPIN);
                bassmix.BASS_Mixer_StreamAddChannel(
                    MixerVST, Streams[2], bass.BASS_SPEAKER_PAIR2 | bass.BASS_SPEAKER_LEFT | bassmix.BASS_MIXER_BUFFER | bassmix.BASS_MIXER_NORAMPIN);
                bassmix.BASS_Mixer_StreamAddChannel(
                    MixerVST, Streams[3], bass.BASS_SPEAKER_PAIR2 | bass.BASS_SPEAKER_RIGHT | bassmix.BASS_MIXER_BUFFER | bassmix.BASS_MIXER_NORAMPIN);
                bassmix.BASS_Mixer_StreamAddChannel(
                    MixerVST, Streams[4], bass.BASS_SPEAKER_PAIR3 | bass.BASS_SPEAKER_LEFT | bassmix.BASS_MIXER_BUFFER | bassmix.BASS_MIXER_NORAMPIN);
                bassmix.BASS_Mixer_StreamAddChannel(
                    MixerVST, Streams[5], bass.BASS_SPEAKER_PAIR3 | bass.BASS_SPEAKER_RIGHT | bassmix.BASS_MIXER_BUFFER | bassmix.BASS_MIXER_NORAMPIN);
                bassmix.BASS_Mixer_StreamAddChannel(
                    MixerVST, Streams[6], bass.BASS_SPEAKER_PAIR4 | bass.BASS_SPEAKER_LEFT | bassmix.BASS_MIXER_BUFFER | bassmix.BASS_MIXER_NORAMPIN);
                bassmix.BASS_Mixer_StreamAddChannel(
                    MixerVST, Streams[7], bass.BASS_SPEAKER_PAIR4 | bass.BASS_SPEAKER_RIGHT | bassmix.BASS_MIXER_BUFFER | bassmix.BASS_MIXER_NORAMPIN);
                bassmix.BASS_Mixer_StreamAddChannel(
                    MixerVST, Streams[8], bass.BASS_SPEAKER_PAIR5 | bass.BASS_SPEAKER_LEFT | bassmix.BASS_MIXER_BUFFER | bassmix.BASS_MIXER_NORAMPIN);
                bassmix.BASS_Mixer_StreamAddChannel(
                    MixerVST, Streams[9], bass.BASS_SPEAKER_PAIR5 | bass.BASS_SPEAKER_RIGHT | bassmix.BASS_MIXER_BUFFER | bassmix.BASS_MIXER_NORAMPIN);
                bassmix.BASS_Mixer_StreamAddChannel(
                    MixerVST, Streams[10], bass.BASS_SPEAKER_PAIR6 | bass.BASS_SPEAKER_LEFT | bassmix.BASS_MIXER_BUFFER | bassmix.BASS_MIXER_NORAMPIN);
                bassmix.BASS_Mixer_StreamAddChannel(
                    MixerVST, Streams[11], bass.BASS_SPEAKER_PAIR6 | bass.BASS_SPEAKER_RIGHT | bassmix.BASS_MIXER_BUFFER | bassmix.BASS_MIXER_NORAMPIN);
                bassmix.BASS_Mixer_StreamAddChannel(
                    MixerVST, Streams[12], bass.BASS_SPEAKER_PAIR7 | bass.BASS_SPEAKER_LEFT | bassmix.BASS_MIXER_BUFFER | bassmix.BASS_MIXER_NORAMPIN);
                bassmix.BASS_Mixer_StreamAddChannel(
                    MixerVST, Streams[13], bass.BASS_SPEAKER_PAIR7 | bass.BASS_SPEAKER_RIGHT | bassmix.BASS_MIXER_BUFFER | bassmix.BASS_MIXER_NORAMPIN);
                bassmix.BASS_Mixer_StreamAddChannel(
                    MixerVST, Streams[14], bass.BASS_SPEAKER_PAIR8 | bass.BASS_SPEAKER_LEFT | bassmix.BASS_MIXER_BUFFER | bassmix.BASS_MIXER_NORAMPIN);
                bassmix.BASS_Mixer_StreamAddChannel(
                    MixerVST, Streams[15], bass.BASS_SPEAKER_PAIR8 | bass.BASS_SPEAKER_RIGHT | bassmix.BASS_MIXER_BUFFER | bassmix.BASS_MIXER_NORAMPIN);
            }
        }

        // determine pitch and speed
        if (MainWindowViewModel.Instance.isSingleSelected())
        {
            // Applied only for a single selection: FREQ and TEMPO_PITCH slide over 5 ms, TEMPO is
            // set at once, and every split slot gets the same values.
            Bass.BASS_ChannelSlideAttribute(Streams[0], BASSAttribute.BASS_ATTRIB_FREQ, (float)tagModel.pitch, 5);

            if (bSplitStereo)
            {
                for (int i = 1; i < SplitPaths.Length; i++)
                {
                    Bass.BASS_ChannelSlideAttribute(Streams[i], BASSAttribute.BASS_ATTRIB_FREQ, (float)tagModel.pitch, 5);
                }
            }
            Bass.BASS_ChannelSlideAttribute(Streams[0], BASSAttribute.BASS_ATTRIB_TEMPO_PITCH, (float)tagModel.pitchFx, 5);

            if (bSplitStereo)
            {
                for (int i = 1; i < SplitPaths.Length; i++)
                {
                    Bass.BASS_ChannelSlideAttribute(Streams[i], BASSAttribute.BASS_ATTRIB_TEMPO_PITCH, (float)tagModel.pitchFx, 5);
                }
            }
            Bass.BASS_ChannelSetAttribute(Streams[0], BASSAttribute.BASS_ATTRIB_TEMPO, tagModel.speed);

            if (bSplitStereo) 
            {
                for (int i = 1; i < SplitPaths.Length; i++)
                {
                    Bass.BASS_ChannelSetAttribute(Streams[i], BASSAttribute.BASS_ATTRIB_TEMPO, tagModel.speed);
                }
            }

        }
        BASS_CHANNELINFO fileinfo;
        // BASS_ChannelGetInfo yields null for an invalid first tempo stream, which any failed step
        // above produces; all created streams are then freed and false returned.
        fileinfo = Bass.BASS_ChannelGetInfo(Streams[0]);

        if (fileinfo == null)
        {
            KillBASS();
            return false;
        }
        return true;
    }

    #region events
    /// <summary>
    /// Raised by writer_PropertyChanged when the writer stops running; the constructor subscribes
    /// windowTransfer_FileSaveComplete first.
    /// </summary>
    public event EventHandler FileSaveComplete;
    private void windowTransfer_FileSaveComplete(object sender, EventArgs e)
    {
        // The mixer is paused and detached, and every stream freed, before the next queue step is
        // posted.
        bass.BASS_ChannelPause(MixerVST);
        bassmix.BASS_Mixer_ChannelRemove(MixerVST);

        KillBASS();

        // A new writer replaces the finished one only while files remain in the queue.
        if (this.filesToTransfer.Count > 0)
        {
            writer = new BassWriter(this);
            writer.PropertyChanged += writer_PropertyChanged;
            writer.FileExists += writer_FileExists;
        }

        // Posted to ReactiveUI's main thread scheduler rather than called inline from this
        // handler.
        RxApp.MainThreadScheduler.Schedule(() =>
        {
            MainWindowViewModel.Instance.ProcessFileCopyQueue(this);
        });
    }
    private void writer_FileExists(object sender, EventArgs e)
    {
        // Only marks the condition through Utils.SetMark; the transfer is not stopped here.
        Utils.SetMark("FILE EXISTS!", true, false);
    }

    private void writer_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        BassWriter bassWriter = sender as BassWriter;
        if (e.PropertyName == "PercentComplete")
        {
            // Integer division runs before the cast: with 4 files, 1 still queued and 50 percent
            // done, 50 / 4 = 12 plus (4 - 2) * 100 / 4 = 50 gives 62.
            int nTotalCount = (sender as BassWriter).PercentComplete;
            infoBar.ProgressValue = (double)((sender as BassWriter).PercentComplete / this.nfilesToTransfer
                + (this.nfilesToTransfer - (this.filesToTransfer.Count() + 1)) * 100 / this.nfilesToTransfer);
        }
        // IsRunning turning false counts as completion, and FileSaveComplete fires with null event
        // args.
        if (e.PropertyName == "IsRunning")
        {
            if (!bassWriter.IsRunning)
            {
                if (FileSaveComplete != null)
                    FileSaveComplete(this, null);
            }
        }
    }
    #endregion 
}
