/*
 * Stops a recording and rewrites it in the transfer format, then registers the new file.
 * chkRecord_Unchecked detaches the DSP from the mixer and stops the encoder on recordStream. It
 * then decodes the temporary file at wasapiRecordPath + "_" through a decoding mixer at the
 * transfer rate and channel count, encoding into wasapiRecordPath. It deletes the temporary file
 * and builds a SoundViewModel that goes to record history and/or the taglist, depending on the
 * options. ExtractWaveform passes a channel to ExtractWF through the shared strChannel field.
 */
using System;
using System.IO;
using System.Reactive.Subjects;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using elvezo.Database;
using elvezo.Helper;
using elvezo.License;
using elvezo.Model;
using elvezo.Models;
using elvezo.Models.Tools;
using elvezo.Services;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Options;
using elvezo.ViewModels.Tools;
using elvezo.Views.Tools;
using Dock.Model.Mvvm.Controls;
using DynamicData.Binding;
using FluentAvalonia.UI.Controls;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using ReactiveUI;
using Un4seen.Bass;
using Un4seen.Bass.AddOn.Enc;
using Un4seen.Bass.AddOn.Mix;
using Window = Avalonia.Controls.Window;

namespace elvezo.ViewModels;

public partial class MainWindowViewModel : ReactiveObject
{
    /// <summary>
    /// Does nothing unless bSearched is set and the player's mixer handle is nonzero.
    /// </summary>
    public void chkRecord_Unchecked()
    {
        if (!bSearched)
            return;
        if (soundPlayer.Mixer == 0)
            return;

        SoundViewModel selectedSound = SelectedSound;

        if (hdsp != 0)
        {
            // Zeroing hdsp after removal makes a repeated call skip this step.
            bass.BASS_ChannelRemoveDSP(soundPlayer.Mixer, hdsp);
            hdsp = 0;
        }

        // The live encoder is stopped and its stream freed before the temporary file is read back.
        // recordStream is reset to 0 even when no conversion follows.
        bassenc.BASS_Encode_Stop(recordStream);
        Bass.BASS_StreamFree(recordStream);
        recordStream = 0;

        // With no path, or no selected sound to take the transfer format from, there is nothing
        // to finalise, but recording has already been stopped and freed.
        if (wasapiRecordPath == "" || selectedSound == null)
            return;

        // A missing bit_depth is passed on as 24, but GetTransferBitDepth uses it only when the
        // option index is not 1, 2 or 3.
        int nTransferBitDepth = GetTransferBitDepth((int)(selectedSound.bit_depth ?? 24));
        BASSEncode flags = BASSEncode.BASS_ENCODE_AUTOFREE | BASSEncode.BASS_ENCODE_PCM;
        // Only 16, 24 and 32 add a conversion flag. Any other depth leaves the mixer's float
        // samples unconverted in the PCM output.
        if (nTransferBitDepth == 16)
            flags |= BASSEncode.BASS_ENCODE_FP_16BIT;
        else if (nTransferBitDepth == 24)
            flags |= BASSEncode.BASS_ENCODE_FP_24BIT;
        else if (nTransferBitDepth == 32)
            flags |= BASSEncode.BASS_ENCODE_FP_32BIT;

        int transferSampleRate = GetTransferSampleRate((int)selectedSound.sample_rate.Value);

        // Opened decode-only, so data moves only when ChannelGetData pulls it below.
        int sourceStream = Bass.BASS_StreamCreateFile(wasapiRecordPath + "_", 0, 0, BASSFlag.BASS_STREAM_DECODE | BASSFlag.BASS_SAMPLE_FLOAT);

        // BASS_MIXER_END ends the mixer when its source ends, which lets the pull loop finish. The
        // mixer resamples to transferSampleRate and RecordChannelCount.
        int outputStream = BassMix.BASS_Mixer_StreamCreate(transferSampleRate, RecordChannelCount, BASSFlag.BASS_STREAM_DECODE | BASSFlag.BASS_MIXER_END | BASSFlag.BASS_SAMPLE_FLOAT);
        BassMix.BASS_Mixer_StreamAddChannel(outputStream, sourceStream, BASSFlag.BASS_DEFAULT);

        // With AUTOFREE, the encoder is released when outputStream is freed.
        BassEnc.BASS_Encode_Start(outputStream, wasapiRecordPath, flags, null, IntPtr.Zero);

        byte[] buffer;
        // Each pull pushes decoded data through the encoder, and the bytes read are discarded. The
        // loop stops once ChannelGetData returns 0 or -1.
        do
        {
            buffer = new byte[20000];
        } while (Bass.BASS_ChannelGetData(outputStream, buffer, 20000) > 0);

        // Freeing outputStream first closes the encoder, so the output file is complete before the
        // temporary file is deleted.
        Bass.BASS_StreamFree(outputStream);
        Bass.BASS_StreamFree(sourceStream);

        File.Delete(wasapiRecordPath + "_");

        Utils.SetMark("Performance Saved!", true, false);

        int idx = -1;
        // Splits at the last '/': "/rec/take1.wav" gives folder "/rec" and filename "take1.wav".
        idx = wasapiRecordPath.LastIndexOf('/');

        string folder = wasapiRecordPath.Substring(0, idx);
        string fileName = wasapiRecordPath.Substring(idx + 1);
        SoundViewModel recordItem = new SoundViewModel
        {
            id = -1,
            path = wasapiRecordPath,
            folder = folder,
            filename = fileName,
            sample_rate = transferSampleRate,
            bit_depth = nTransferBitDepth,
            channels = RecordChannelCount,
            sync_point = 0
        };
        try
        {
            // Length is measured by reopening the finished file. If the file is missing, cannot be
            // opened or throws, length stays unset.
            if (new FileInfo(wasapiRecordPath).Exists)
            {
                int stream = Bass.BASS_StreamCreateFile(wasapiRecordPath, 0L, 0L, BASSFlag.BASS_STREAM_DECODE);
                if (stream != 0)
                {
                    long pos = Bass.BASS_ChannelGetLength(stream);
                    // For example, 288000 bytes of 48 kHz stereo 16-bit audio is 1.5 seconds.
                    double time = Bass.BASS_ChannelBytes2Seconds(stream, pos);
                    recordItem.length = time;
                    Bass.BASS_StreamFree(stream);
                }
            }
        }
        catch {}

        // The two options are independent, so the recording can go to both places, one or neither.
        if (Models.elvezoOptions.Instance.NodeTreeOption.AutoShowRecordHistory)
        {
            NodeTreeViewModel.Instance.AddRecordHistory(recordItem);
        }

        if (Models.elvezoOptions.Instance.NodeTreeOption.AddRecordToTaglist)
        {
            AddRecordingToTaglist(recordItem);
        }

        // Clearing the path makes a later call with no new path return right after stopping.
        wasapiRecordPath = "";

        InfoStripViewModel.Instance.ChangeTimeForeground();
    }

    /// <summary>
    /// Does nothing when no tag is selected. Missing values default to 2 channels, 48000 Hz, 24
    /// bits and length 0.
    /// </summary>
    private void AddRecordingToTaglist(SoundViewModel recordItem)
    {
        var tagList = TaglistViewModel.Instance;
        if (tagList?.SelectedTag == null)
            return;

        int channels = (int)(recordItem.channels ?? 2);
        int sampleRate = (int)(recordItem.sample_rate ?? 48000);
        int bitDepth = (int)(recordItem.bit_depth ?? 24);
        double length = recordItem.length ?? 0;
        string baseName = Path.GetFileNameWithoutExtension(recordItem.filename);

        TagModel model = new TagModel
        {
            sFullPath = recordItem.path,
            sFilename = recordItem.filename,
            description = baseName,
            category = string.Empty,
            subcategory = string.Empty,
            channels = channels,
            sample_rate = sampleRate,
            bit_depth = bitDepth,
            folder = recordItem.folder,
            length = length,
            isChecked = false
        };

        // End is the measured length, or 0 when measuring failed.
        var tag = new TagViewModel(model)
        {
            FileName = recordItem.filename,
            Path = recordItem.folder,
            Description = baseName,
            Category = string.Empty,
            SubCategory = string.Empty,
            Channels = channels,
            Start = -1,
            End = length,
            IsRegion = false
        };

        // The child is added before Save so that the save includes it. The title is refreshed
        // afterwards.
        tagList.SelectedTag.TagChildren.Add(tag);
        tagList.Save(tagList.SelectedTag);
        tagList.RefreshTitle();

        Utils.ShowInfoMessageOnResults(LogEventType.Information, "", "Added to Taglist", 2000, false);
    }

    /// <summary>
    /// Option index 1 gives 16, 2 gives 24 and 3 gives 32. Any other index returns origin, so index
    /// 0 with a 24-bit source gives 24.
    /// </summary>
    int GetTransferBitDepth(int origin)
    {
        int bitDepth = 0;
        switch (TransferOptionViewModel.Instance.IdxBitDepth)
        {
            case 1:
                bitDepth = 16;
                break;
            case 2:
                bitDepth = 24;
                break;
            case 3:
                bitDepth = 32;
                break;
            default:
                bitDepth = origin;
                break;
        }
        return bitDepth;
    }
    
    /// <summary>
    /// Sends the most recently extracted channel number back through ExtractWaveform. Nothing
    /// happens if none has been extracted.
    /// </summary>
    private void OnRemoveExtractedWaveform()
    {
        int count = WaveformViewModel.Instance.extractedChans.Count;
        if (count > 0)
        {
            int channel = WaveformViewModel.Instance.extractedChans[count - 1].nChannelNum;
            ExtractWaveform(channel.ToString());
        }
    }

    /// <summary>
    /// Toggles the display of the specified channel in the waveform.
    /// </summary>
    /// <param name="channel">The channel to toggle.</param>
    public void ExtractWaveform(string channel)
    {
        // Returns without action while Utils.HasFocus is true.
        if (Utils.HasFocus)
            return;

        if (SelectedSound == null || !IsResultsRowClicked)
            return;

        // strChannel holds the channel only while ExtractWF runs and is reset to "" afterwards.
        // bExtractFlag is cleared before the call.
        bExtractFlag = false;
        strChannel = channel;
        ExtractWF(channel, false, false);
        strChannel = "";
    }

}
