using System;
using System.IO;
using System.Reactive.Concurrency;
using ReactiveUI;
using Un4seen.Bass;
using Un4seen.Bass.AddOn.Enc;
using Un4seen.Bass.AddOn.Mix;
using elvezo.Services;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Options;
using elvezo.ViewModels.Tools;

namespace elvezo.ViewModels;
public partial class MainWindowViewModel : ReactiveObject 
{
    public void SetPitchSliderToDefault(SoundViewModel? _item = null)
    {

        if (!bSearched)
            return;
        SoundViewModel item;
        if(_item == null)
            item = GetFileInfo();
        else item = _item;
        if (item == null)
            return;
        // A zero sample rate on the item falls back to the details panel rate, and in Hz mode to
        // 48000 if that is also zero.
        float fsr = item.sample_rate.Value;
        if (fsr == 0)
            fsr = DetailsSampleRate();

        // A null mode shows semitones and a true mode shows percent; both reset to 0, while false
        // shows Hz and resets to the sample rate.
        if(!PitchSliderViewModel.Instance.IsPitchSliderMode.HasValue)
        {
            PitchSliderViewModel.Instance.SetSliderPitch(0);
            PitchSliderViewModel.Instance.txtTimeDisplay = "0 semi";
            PitchSliderViewModel.Instance.SliderPitchDefaultValue = 0;
        }
        else if (PitchSliderViewModel.Instance.IsPitchSliderMode.Value)
        {
            PitchSliderViewModel.Instance.SetSliderPitch(0);
            PitchSliderViewModel.Instance.txtTimeDisplay = "0 %";
            PitchSliderViewModel.Instance.SliderPitchDefaultValue = 0;
        }
        else
        {
            if(fsr == 0)
                fsr = 48000f;
            PitchSliderViewModel.Instance.SetSliderPitch(fsr);
            PitchSliderViewModel.Instance.txtTimeDisplay = fsr.ToString() + " Hz";
            PitchSliderViewModel.Instance.SliderPitchDefaultValue = fsr;
        }
        // The player pitch always gets the raw rate, even in semitone or percent modes where the
        // slider shows 0.
        soundPlayer.Pitch = fsr;         
        InfoStripViewModel.Instance.SmartLoop(false);
    }

    private void TransportStartStop()
    {
        if(bFocus) 
            return;
        
        // Sampler and Trigger modes: stop everything instead of toggling playback
        if (InfoStripViewModel.Instance.IsSamplerMode || InfoStripViewModel.Instance.IsTriggerMode)
        {
            SamplerService.Instance?.StopAllNotes();
            soundPlayer.Stop();
            soundPlayer.ZeroMeters();
            WaveformViewModel.Instance.mrkPlayHeadVisible = false;
            WaveformViewModel.Instance.mrkMidiPlayheadVisible = false;
            return;
        }

        // An item is looked up only when no region file name is set; otherwise a new sound, pointed
        // below at the file saved without its region, stands in for it.
        SoundViewModel? item = sFileWithoutRegionName.Length == 0 ? GetFileInfo() : new SoundViewModel();
        if (item == null)
            return;

        if (sFileWithoutRegionName.Length != 0)
        {
            item.sFolder = Path.GetDirectoryName(sFileWithoutRegionName);
            item.filename = Path.GetFileName(sFileWithoutRegionName);
        }
        soundPlayer.TogglePausePlay(item.sFullPath);

        soundPlayer.ZeroMeters();
    }

    public void ShuffleMode()
    {
        try
        {
            if (!bSearched)
                return;
            OnRandomPlay();
        }
        catch
        {
        }
    }
    public void OnRandomPlay()
    {
        ResultsViewModel.Instance.OnRandomPlay();
    }

    public void chkRecord_Checked()
    {
        if (MyWaveForm.Instance.FileName == null) return;
        SoundViewModel? item = GetFileInfo();
        if(item == null || IsUnPurchasedCP)
        {
            // The record toggle is reset on the UI thread, since this may run off it.
            Scheduler.Schedule(RxApp.MainThreadScheduler, () => InfoStripViewModel.Instance.IsRecord = false);
            if(IsUnPurchasedCP) Utils.SetMark("NOT Allowed for Unpurchased SFX.", true, false);
            return;
        }

        bool bFileExists = false;
        String filepath = item.sFullPath;
        var stemseparator = "\\";

        string filename = item.sFilenameOnly;
        string ext = item.sExtension;
        // With no stored file name, name and extension are taken from the waveform file's path
        // after the last backslash and last dot.
        if (item.sFilenameOnly == "")
        {
            string strFilename;
            try
            {
                strFilename = MyWaveForm.Instance.FileName;
                int last = strFilename.LastIndexOf("\\");
                filename = strFilename.Substring(last + 1);

                int lastdot = filename.LastIndexOf(@".");
                ext = filename.Substring(lastdot);
                filename = filename.Substring(0, lastdot);
                // These checks run after Substring, so a path with no dot throws first and is
                // handled by the catch below.
                if (strFilename.Equals("") || last < 0 || lastdot < 0)
                {
                    Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                    {
                        Utils.SetMark("Can't get the path. Select it again.", true, false);
                        InfoStripViewModel.Instance.IsRecord = false;
                    });
                    return;
                }
            }
            catch (Exception ex)
            {
                Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                {
                    Utils.SetMark("Can't get correct path. Select again.", true, false);
                    InfoStripViewModel.Instance.IsRecord = false;
                });
                return;
            }
            filepath = strFilename;
        }

        // Recording needs a live mixer; without one nothing is set up, though the item checks
        // above have already passed.
        if (!bSearched || soundPlayer.Mixer == 0) 
            return;  


        string sTotalSamples = "Recording";

        InfoStripViewModel.Instance.TimeRemaining = sTotalSamples;
        Utils.SetMark("Recording Performance...", true, false);
        stemseparator = @"\";
        stemseparator = "/";
        string filepath1 = "";
        if (InfoStripViewModel.Instance.IsTempFolder)
        {
            var tempFolder = Path.GetTempPath();
            filepath1 = Path.Combine(tempFolder, "ElveZo", "Performances");
        }
        else
        {
            filepath1 = _MainOption.TransferPath + stemseparator + "Performances";
        }
        if (!Directory.Exists(filepath1))
        {
            Directory.CreateDirectory(filepath1);
        }
        
        // The unique name is built from the take's file name and extension plus the solo and mute
        // state, so takes of the same sound with different channel setups stay apart; the encoder
        // writes to this path plus "_" until recording stops.
        wasapiRecordPath = NewNameUtil.CreateUniqueFilename(filepath1 + stemseparator + "PERF-" + filename + ext, iSoloed, bIsAnyChannelMuted(), out bFileExists);
        
        int sampleRate = soundPlayer.sampleRate;
        int iBitDepth = GetTransferBitDepth((int)item.bit_depth);
        
        // Create WAV encoding flags - PCM for all bit depths
        BASSEncode flags = BASSEncode.BASS_ENCODE_AUTOFREE | BASSEncode.BASS_ENCODE_PCM;
        // Any other bit depth adds no sample-format flag to the encoder.
        if (iBitDepth == 16)
            flags |= BASSEncode.BASS_ENCODE_FP_16BIT;
        else if (iBitDepth == 24)
            flags |= BASSEncode.BASS_ENCODE_FP_24BIT;
        else if (iBitDepth == 32)
            flags |= BASSEncode.BASS_ENCODE_FP_32BIT;
        
        // Create DECODE-ONLY stream (never appears in mixer, just buffers audio)
        // STREAM_DECODE is critical - without it, the stream plays to speakers instead of buffering!
        recordStream = bass.BASS_StreamCreate(sampleRate, soundPlayer.speakers, bass.BASS_STREAM_DECODE | bass.BASS_SAMPLE_FLOAT, IntPtr.Zero, IntPtr.Zero);
        
        // Get attribute value
        bass.BASS_ChannelGetAttribute(soundPlayer.Mixer, bass.BASS_CONFIG_PAUSE_NOPLAY, ref attrValue);

        // Set pause attribute to 0
        bass.BASS_ChannelSetAttribute(soundPlayer.Mixer, bass.BASS_CONFIG_PAUSE_NOPLAY, 0);

        // Create DSP callback
        myDSPProc = new bass.DSPPROC(DspProc);

        // Set DSP
        hdsp = bass.BASS_ChannelSetDSP(soundPlayer.Mixer, myDSPProc, IntPtr.Zero, 0);
        
        // Start encoding the decode-only stream to a temporary file
        bassenc.BASS_Encode_Start(recordStream, soundPlayer.GetIntPtrForPath(wasapiRecordPath + "_"), (int)flags, null, IntPtr.Zero);
        recordStartTime = DateTime.Now;
        InfoStripViewModel.Instance.ChangeTimeForeground();
    }

    /// <summary>
    /// Runs on the mixer's audio thread for every block the mixer renders; the record stream is a
    /// dummy stream with no data of its own, so reading the same length from it passes the mixer's
    /// block, unchanged, to the encoder attached to that stream.
    /// </summary>
    private void DspProc(int handle, int channel, nint buffer, int length, nint user)
    {
        bass.BASS_ChannelGetData(recordStream, buffer, length);
    }

    public void chkRecord_Unchecked()
    {
        if (!bSearched || soundPlayer.Mixer == 0 || IsUnPurchasedCP)
            return;
        SoundViewModel? item = GetFileInfo();

        // Remove DSP
        if (hdsp != 0)
        {
            bass.BASS_ChannelRemoveDSP(soundPlayer.Mixer, hdsp);
            hdsp = 0;
        }

        // Stop encoding
        bassenc.BASS_Encode_Stop(recordStream);

        // Free decode stream
        Bass.BASS_StreamFree(recordStream);
        recordStream = 0;
        // An empty path means no take was started, so there is nothing to convert or add to
        // history; without a found item there is no transfer format to convert to.
        if (wasapiRecordPath == "" || item == null)
            return;

        // Process captured WAV - resample and reformat to user settings
        int TransferBitDepth = GetTransferBitDepth((int)item.bit_depth!);
        
        // Create output encoding flags - always WAV
        BASSEncode encodeFlags = BASSEncode.BASS_ENCODE_AUTOFREE | BASSEncode.BASS_ENCODE_PCM;
        if (TransferBitDepth == 16)
            encodeFlags |= BASSEncode.BASS_ENCODE_FP_16BIT;
        else if (TransferBitDepth == 24)
            encodeFlags |= BASSEncode.BASS_ENCODE_FP_24BIT;
        else if (TransferBitDepth == 32)
            encodeFlags |= BASSEncode.BASS_ENCODE_FP_32BIT;
        
        int sampleRate = GetTransferSampleRate((int)item.sample_rate!);
        
        // Load the captured file with original sample rate
        // IMPORTANT: Don't enable BASS_SAMPLE_MONO - captured file is stereo and needs to play at correct speed
        int originalStream = Bass.BASS_StreamCreateFile(wasapiRecordPath + "_", 0L, 0L, BASSFlag.BASS_SAMPLE_FLOAT | BASSFlag.BASS_STREAM_DECODE);
        
        // Create output mixer
        int outputMixer = BassMix.BASS_Mixer_StreamCreate(sampleRate, RecordChannelCount, BASSFlag.BASS_MIXER_END | BASSFlag.BASS_STREAM_DECODE | BASSFlag.BASS_SAMPLE_FLOAT);
        
        // Add original stream to mixer
        BassMix.BASS_Mixer_StreamAddChannel(outputMixer, originalStream, 0);
        
        // Set flags and start encoding output
        Un4seen.Bass.AddOn.Enc.BassEnc.BASS_Encode_Start(outputMixer, wasapiRecordPath, encodeFlags, null, System.IntPtr.Zero);
        
        // Pull all data from output mixer
        byte[] buffer;
        int bytesRead;
        // Pulling data drives the decode-only mixer; the encoder attached to it writes each block,
        // and a zero or negative return marks the end because the mixer was made with
        // BASS_MIXER_END.
        do
        {
            buffer = new byte[20000];
            bytesRead = Bass.BASS_ChannelGetData(outputMixer, buffer, 20000);
        }
        while (bytesRead > 0);
        
        // Free streams first
        Bass.BASS_StreamFree(outputMixer);     
        // The source stream is freed after the mixer that reads from it.
        Bass.BASS_StreamFree(originalStream);
        
        // Delete temp file AFTER all streams are freed (autofree has finished writing)
        File.Delete(wasapiRecordPath + "_");

        Utils.SetMark("Performance Saved!", true, false);

        int pos = -1;
        // The record path is always joined with "/" above, so splitting on the last "/" yields
        // folder and file name.
        pos = wasapiRecordPath.LastIndexOf("/");
        string sFolder = wasapiRecordPath.Substring(0, pos);
        string sFilename = wasapiRecordPath.Substring(pos + 1);

        SoundViewModel file = new SoundViewModel { id = -1, path= wasapiRecordPath, folder = sFolder, filename = sFilename, sample_rate = sampleRate, bit_depth = TransferBitDepth, channels = RecordChannelCount, sync_point = 0 };
        
        // Query actual length directly from the file
        try
        {
            var fileInfo = new System.IO.FileInfo(wasapiRecordPath);
            if (fileInfo.Exists)
            {
                int testStream = Bass.BASS_StreamCreateFile(wasapiRecordPath, 0L, 0L, BASSFlag.BASS_STREAM_DECODE);
                if (testStream != 0)
                {
                    long len = Bass.BASS_ChannelGetLength(testStream);
                    double seconds = Bass.BASS_ChannelBytes2Seconds(testStream, len);
                    file.length = seconds;
                    Bass.BASS_StreamFree(testStream);
                }
            }
        }
        catch { }
        
        NodeTreeViewModel.Instance.AddRecordHistory(file);
        // Clearing the path marks the take as finished, so a second uncheck returns early.
        wasapiRecordPath = "";
        InfoStripViewModel.Instance.ChangeTimeForeground();
    }

    /// <summary>
    /// Index 0 or any unknown index keeps the sound's own bit depth; for example index 2 gives 24
    /// whatever the source is.
    /// </summary>
    private int GetTransferBitDepth(int origin)
    {
        int n = 0;
        switch (TransferOptionViewModel.Instance.IdxBitDepth)
        {
            case 1:
                n = 16;
                break;
            case 2:
                n = 24;
                break;
            case 3:
                n = 32;
                break;
            default:
                n = origin;
                break;
        }
        return n;
    }

    private void OnRemoveExtractedWaveform()
    {
        int n = WaveformViewModel.Instance.extractedChans.Count;

        if (n > 0)
        {
            // Extracting the last extracted channel again removes it, so each call undoes the most
            // recent extraction.
            int nChannel = WaveformViewModel.Instance.extractedChans[n - 1].nChannelNum;
            ExtractWaveform(nChannel.ToString());
        }
    }

    public void ExtractWaveform(string channel)
    {
        if (Utils.HasFocus)
            return;
        SoundViewModel? item = GetFileInfo();

        if(item == null) 
            return;
        if (!IsResultsRowClicked)
            return;
        bExtractFlag = false;
        // strChannel holds the channel only while ExtractWF runs and is cleared afterwards.
        strChannel = channel;
        ExtractWF(channel, false);
        strChannel = "";
    }
}
