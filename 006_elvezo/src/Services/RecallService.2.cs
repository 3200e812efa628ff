/*
 * Restores a saved tag's state into the application's shared singleton view models. It covers the
 * pitch slider mode and value, solo and mute selections, channel-layout flags and processing
 * settings, and last the waveform extraction, zoom region and auto-play. Recall defers the work
 * through the task pool and then runs every step on the main thread scheduler. RecallWithoutThread
 * runs the same sequence at once on the caller's thread. Both keep the waveform step last, after
 * the other panels have been set from the tag.
 */
using System;
using System.Linq;
using System.Reactive.Concurrency;
using elvezo.Helper;
using elvezo.Model;
using elvezo.ViewModels;
using elvezo.ViewModels.Tools;
using ReactiveUI;

namespace elvezo.Services;

public class RecallService
{
    /// <summary>
    /// The tag whose stored values are copied into the view models; this class only reads it.
    /// </summary>
    private TagModel _tag;

    public RecallService(TagModel tag) 
    {
        _tag = tag;
    }

    /// <summary>
    /// The task-pool hop only defers the work. The nested Schedule puts every recall step back on
    /// the main thread, so view-model updates do not run on the pool thread. Recall returns before
    /// any step has run.
    /// </summary>
    public void Recall()
    {
        // Run recall on background thread
        RxApp.TaskpoolScheduler.Schedule(() =>
        {
            // Marshal UI updates back to main thread
            RxApp.MainThreadScheduler.Schedule(() =>
            {
                RecallPitchSlider();
                RecallQAP();
                RecallInfoStrip();
                RecallProcess();
                
                RecallWaveform();
            });
        });
    }

    /// <summary>
    /// Same order as Recall, but it finishes before returning, and the calling thread is the one
    /// that touches the view models.
    /// </summary>
    public void RecallWithoutThread() 
    {
        RecallPitchSlider();
        RecallQAP();
        RecallInfoStrip();
        RecallProcess();
        
        RecallWaveform();
    }


    private void RecallPitchSlider() 
    {
        // Maps the stored mode to three states: 0 gives null, 1 gives true, and every other value,
        // for example 2 or -1, gives false.
        bool? ds;
        if (_tag.pitchSliderMode == 0) {
            ds = null;
        }
        else if (_tag.pitchSliderMode == 1) {
            ds = true;
        }
        else {
            ds = false;
        }

        PitchSliderViewModel.Instance.SetPitchSliderModeAndValue(_tag.sample_rate, ds, _tag.sliderPitchValue);
    }

    private void RecallQAP()
    {
        // A solo value from 1 to 16 selects the matching radio button. A value above 16 selects
        // nothing, and because it is not zero or less it also leaves the existing solo selection
        // in place. Zero or a negative value calls SoloClear(0).
        if (_tag.solo > 0)
        {
            if (_tag.solo == 1)
                QAPViewModel.Instance.radioSolo01 = true;
            else if (_tag.solo == 2)
                QAPViewModel.Instance.radioSolo02 = true;
            else if (_tag.solo == 3)
                QAPViewModel.Instance.radioSolo03 = true;
            else if (_tag.solo == 4)
                QAPViewModel.Instance.radioSolo04 = true;
            else if (_tag.solo == 5)
                QAPViewModel.Instance.radioSolo05 = true;
            else if (_tag.solo == 6)
                QAPViewModel.Instance.radioSolo06 = true;
            else if (_tag.solo == 7)
                QAPViewModel.Instance.radioSolo07 = true;
            else if (_tag.solo == 8)
                QAPViewModel.Instance.radioSolo08 = true;
            else if (_tag.solo == 9)
                QAPViewModel.Instance.radioSolo09 = true;
            else if (_tag.solo == 10)
                QAPViewModel.Instance.radioSolo10 = true;
            else if (_tag.solo == 11)
                QAPViewModel.Instance.radioSolo11 = true;
            else if (_tag.solo == 12)
                QAPViewModel.Instance.radioSolo12 = true;
            else if (_tag.solo == 13)
                QAPViewModel.Instance.radioSolo13 = true;
            else if (_tag.solo == 14)
                QAPViewModel.Instance.radioSolo14 = true;
            else if (_tag.solo == 15)
                QAPViewModel.Instance.radioSolo15 = true;
            else if (_tag.solo == 16)
                QAPViewModel.Instance.radioSolo16 = true;
        }
        else
        {
            QAPViewModel.Instance.SoloClear(0);
        }
        // The mute checkboxes and the downmix and mashed flags are copied every time, even when
        // they already match.
        QAPViewModel.Instance.chkMute01 = _tag.isMuteChans01;
        QAPViewModel.Instance.chkMute02 = _tag.isMuteChans02;
        QAPViewModel.Instance.chkMute03 = _tag.isMuteChans03;
        QAPViewModel.Instance.chkMute04 = _tag.isMuteChans04;
        QAPViewModel.Instance.chkMute05 = _tag.isMuteChans05;
        QAPViewModel.Instance.chkMute06 = _tag.isMuteChans06;
        QAPViewModel.Instance.chkMute07 = _tag.isMuteChans07;
        QAPViewModel.Instance.chkMute08 = _tag.isMuteChans08;
        QAPViewModel.Instance.chkMute09 = _tag.isMuteChans09;
        QAPViewModel.Instance.chkMute10 = _tag.isMuteChans10;
        QAPViewModel.Instance.chkMute11 = _tag.isMuteChans11;
        QAPViewModel.Instance.chkMute12 = _tag.isMuteChans12;
        QAPViewModel.Instance.chkMute13 = _tag.isMuteChans13;
        QAPViewModel.Instance.chkMute14 = _tag.isMuteChans14;
        QAPViewModel.Instance.chkMute15 = _tag.isMuteChans15;
        QAPViewModel.Instance.chkMute16 = _tag.isMuteChans16;
        QAPViewModel.Instance.IsDmixMono = _tag.isDMixMono;
        QAPViewModel.Instance.IsDmixStereo = _tag.isDMixStereo;
        QAPViewModel.Instance.IsMashed = _tag.isMashed;
    }

    private void RecallInfoStrip() 
    {
        // Each flag is written only when it differs, so an equal value leaves the property
        // untouched.
        if (InfoStripViewModel.Instance.IsMono != _tag.isMono) {
            InfoStripViewModel.Instance.IsMono = _tag.isMono;
        }
        if (InfoStripViewModel.Instance.IsStereo != _tag.isStereo) {
            InfoStripViewModel.Instance.IsStereo = _tag.isStereo;
        }
        if (InfoStripViewModel.Instance.IsMS != _tag.isMSDecoder) {
            InfoStripViewModel.Instance.IsMS = _tag.isMSDecoder;
        }
    }

    private void RecallProcess() 
    {
        // Stretch takes precedence: when the tag has stretch on, pitch fx is not touched.
        // Otherwise pitch fx is switched on and its slider loaded from the tag only if pitch fx is
        // currently off. If it is already on, the stored pitchFx value is not applied.
        if (_tag.isProcessStretch == true) 
        {
            ProcessViewModel.Instance.IsProcessStretch = true;
            ProcessViewModel.Instance.sliderStretch = _tag.sliderStretch;
        } else if (ProcessViewModel.Instance.IsProcessPitchFx == false) 
        {
            ProcessViewModel.Instance.IsProcessPitchFx = true;
            ProcessViewModel.Instance.sliderPitchFx = _tag.pitchFx;
        }
        
        // Direction is recalled whichever processing branch ran above.
        if (ProcessViewModel.Instance.sliderDirection != _tag.sliderDirection) 
        {
            ProcessViewModel.Instance.sliderDirection = _tag.sliderDirection;
        }
    }

    public void RecallWaveform() 
    {
        try 
        {
            if (_tag.isExtracted == true) 
            {

                // With more than one extracted channel, stacked mode is turned on first, so every
                // ExtractWF call below stacks. With a single channel the current stacked setting
                // is left as it is and passed through.
                if (_tag.extractedChannels.Count() > 1) 
                {
                    WaveformViewModel.Instance.IsStackExtract = true;
                }

                for (int ch = 0; ch < _tag.extractedChannels.Count(); ch++ ) 
                {
                    // Channel identifiers are passed as strings, in the order the tag stores them.
                    MainWindowViewModel.Instance.ExtractWF(_tag.extractedChannels[ch].ToString(), true, WaveformViewModel.Instance.IsStackExtract);
                }
            }
            
            if (_tag.isSummed2Mono == true) 
            {
                MainWindowViewModel.Instance.Sum2Mono(true);
            }

            // File info is read after extraction and summing, and its full path is what auto-play
            // plays.
            SoundViewModel soundModel = MainWindowViewModel.Instance.GetFileInfo();

            if (_tag.IsRegion() || _tag.isZoomed)
            {
                // A reversed region is skipped entirely: neither the start and end text nor the
                // zoom region is set for it.
                if (_tag.isReversedRegion == false) 
                {
                    InfoStripViewModel.Instance.StartSec = _tag.startSec.ToString();
                    InfoStripViewModel.Instance.EndSec = _tag.endSec.ToString();
                
                    DrawAndPlay(_tag.startSec, _tag.endSec, _tag.length, _tag.totalBytes, _tag.frameCount);
                }
            }
            
            // Auto-play plays the file only when nothing was extracted and nothing was summed to
            // mono.
            if (InfoStripViewModel.Instance.IsAutoPlay == true && _tag.isExtracted == false && _tag.isSummed2Mono == false) 
            {
                SoundPlayer.Instance.Play(soundModel.sFullPath);
            }
        } 
        catch (Exception) 
        {
            // Any failure in the waveform steps is logged and swallowed. The remaining steps in
            // the try block are skipped, and callers see no exception.
            Utils.LogWrite(LogEventType.Error, "Recall Service: Failed to recall waveform information.", "/Users/devuser/Desktop/GitHub/elvezo/elvezo/Services/RecallService.cs", nameof(RecallWaveform), 181);
        }
    }

    private void DrawAndPlay(double startSec, double endSec, double length, long dataBytes, int frameCnt) 
    {
        // Both yellow markers are made visible before the zoom region is drawn, and the final true
        // is passed straight to UpdateZoomRegion_1.
        WaveformViewModel.Instance.mrkInYellowVisible = true;
        WaveformViewModel.Instance.mrkOutYellowVisible = true;

        WaveformViewModel.Instance.UpdateZoomRegion_1(startSec, endSec, length, dataBytes, frameCnt, true);
    }

    private void DrawAndPlay(double startPos, double endPos, double width, double length, long dataBytes, int frameCnt )
    {
        double chl = MyWaveForm.Instance.ChannelLength;

        // Converts pixel positions to sample positions by scaling against the channel length. With
        // width 1000 and ChannelLength 48000, startPos 250 becomes 12000. The arithmetic is in
        // double, so a width of zero gives infinity or NaN instead of throwing.
        double nStartSample = (((double)startPos / (double)width) * (double)chl);
        double nEndSample = (((double)endPos / (double)width) * (double)chl);

        DrawAndPlay(nStartSample, nEndSample, length, dataBytes, frameCnt);
    }
}
