/*
 * Restores the saved state in a TagModel onto the application's singleton view models. This covers
 * the pitch slider, the solo, mute and downmix controls, the info strip channel flags, and stretch
 * or pitch effect settings, followed by waveform extraction, mono summing, zoom region and
 * optional auto-play. Recall hops through the task pool and back to the main thread before running
 * the five steps, while RecallWithoutThread runs the same steps in the same order on the caller's
 * thread. The waveform step comes last and reads MainWindowViewModel.Instance.SelectedSound, so it
 * acts on whatever sound is selected when it runs.
 */
using Avalonia.Threading;
using elvezo.Helper;
using elvezo.Model;
using elvezo.ViewModels;
using elvezo.ViewModels.Tools;
using ReactiveUI;
using System;
using System.Linq;
using System.Reactive.Concurrency;

namespace elvezo.Services
{
    public class RecallService
    {
        private TagModel _tag;
        public RecallService(TagModel tag) 
        {
            _tag = tag;
        }

        public void Recall()
        {
            // The outer schedule returns control to the caller at once; the inner one moves the
            // work onto the main thread scheduler, so every view model is written from the UI
            // thread and in this fixed order.
            Scheduler.Schedule(RxApp.TaskpoolScheduler, () =>
            {
                Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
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
        /// Recall without the multi-threaded Scheduler
        /// </summary>
        public void RecallWithoutThread()
        {
            RecallPitchSlider();
            RecallQAP();
            RecallInfoStrip();
            RecallProcess();
            RecallWaveform();
        }

        /// <summary>
        /// Maps pitchSliderMode to a three-state direction: 0 gives null, 1 gives true, and any
        /// other value, negatives included, gives false; the sample rate and saved slider value go
        /// along with it.
        /// </summary>
        private void RecallPitchSlider()
        {
            bool? userChangeDirection = false;

            userChangeDirection = null;

            if (_tag.pitchSliderMode == 0)
            {
                userChangeDirection = null;
            }
            else if (_tag.pitchSliderMode == 1)
            {
                userChangeDirection = true;
            }
            else
            {
                userChangeDirection = false;
            }

            PitchSliderViewModel.Instance.SetPitchSliderModeAndValue(_tag.sample_rate, userChangeDirection, _tag.sliderPitchValue);
        }

        /// <summary>
        /// A solo value of 1 to 16 selects the matching radio button; 0 or below clears solos
        /// through SoloClear(0), and a value above 16 leaves the solo state untouched.
        /// </summary>
        private void RecallQAP()
        {
            if (_tag.solo > 0)
            {
                if (_tag.solo == 1) QAPViewModel.Instance.radioSolo01 = true;
                else if (_tag.solo == 2) QAPViewModel.Instance.radioSolo02 = true;
                else if (_tag.solo == 3) QAPViewModel.Instance.radioSolo03 = true;
                else if (_tag.solo == 4) QAPViewModel.Instance.radioSolo04 = true;
                else if (_tag.solo == 5) QAPViewModel.Instance.radioSolo05 = true;
                else if (_tag.solo == 6) QAPViewModel.Instance.radioSolo06 = true;
                else if (_tag.solo == 7) QAPViewModel.Instance.radioSolo07 = true;
                else if (_tag.solo == 8) QAPViewModel.Instance.radioSolo08 = true;
                else if (_tag.solo == 9) QAPViewModel.Instance.radioSolo09 = true;
                else if (_tag.solo == 10) QAPViewModel.Instance.radioSolo10 = true;
                else if (_tag.solo == 11) QAPViewModel.Instance.radioSolo11 = true;
                else if (_tag.solo == 12) QAPViewModel.Instance.radioSolo12 = true;
                else if (_tag.solo == 13) QAPViewModel.Instance.radioSolo13 = true;
                else if (_tag.solo == 14) QAPViewModel.Instance.radioSolo14 = true;
                else if (_tag.solo == 15) QAPViewModel.Instance.radioSolo15 = true;
                else if (_tag.solo == 16) QAPViewModel.Instance.radioSolo16 = true;
            }
            else
            {
                QAPViewModel.Instance.SoloClear(0);
            }

            // All sixteen mute flags and the three downmix flags are copied unconditionally,
            // whatever the solo outcome.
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
            // Each flag is assigned only when it differs, so flags that already match are not
            // written again.
            if (InfoStripViewModel.Instance.IsMono != _tag.isMono)
                InfoStripViewModel.Instance.IsMono = _tag.isMono;

            if (InfoStripViewModel.Instance.IsStereo != _tag.isStereo)
                InfoStripViewModel.Instance.IsStereo = _tag.isStereo;

            if (InfoStripViewModel.Instance.IsMS != _tag.isMSDecoder)
                InfoStripViewModel.Instance.IsMS = _tag.isMSDecoder;
        }

        private void RecallProcess()
        {
            // Stretch takes priority. When it is off, the pitch effect is switched on and its
            // slider restored only if it is not already on, so an already active pitch effect
            // keeps its current slider value.
            if (_tag.isProcessStretch)
            {
                ProcessViewModel.Instance.IsProcessStretch = true;
                ProcessViewModel.Instance.sliderStretch = _tag.sliderStretch;
            }
            else if (!ProcessViewModel.Instance.IsProcessPitchFx)
            {
                ProcessViewModel.Instance.IsProcessPitchFx = true;
                ProcessViewModel.Instance.sliderPitchFx = _tag.pitchFx;
            }

            // Direction is copied in either case, again only when it differs.
            if (ProcessViewModel.Instance.sliderDirection != _tag.sliderDirection)
                ProcessViewModel.Instance.sliderDirection = _tag.sliderDirection;
        }

        public void RecallWaveform()
        {
            try
            {
                // Extractions can only happen on playback
                if (_tag.isExtracted)
                {

                    // More than one extracted channel turns on stacked display before the
                    // extractions, so each ExtractWF call sees the stack flag; each channel is
                    // passed in its string form.
                    if (_tag.extractedChannels.Count() > 1)
                        WaveformViewModel.Instance.IsStackExtract = true;

                    for (var i = 0; i < _tag.extractedChannels.Count(); i++)
                    {
                        // async-await nothing so this will be syncrhonous threaded 
                        MainWindowViewModel.Instance.ExtractWF(_tag.extractedChannels[i].ToString(), true, WaveformViewModel.Instance.IsStackExtract);
                    }
                }

                // Mono summing is applied after any extraction.
                if (_tag.isSummed2Mono) MainWindowViewModel.Instance.Sum2Mono(true);

                SoundViewModel sound = MainWindowViewModel.Instance.SelectedSound;

                // Zoom Region redraw
                if ((_tag.IsRegion() || _tag.isZoomed) && !_tag.isReversedRegion)
                {
                    // Runs only for a region or zoom that is not reversed; the info strip start
                    // and end texts are set from the saved seconds before the redraw.
                    InfoStripViewModel.Instance.StartSec = _tag.startSec.ToString();
                    InfoStripViewModel.Instance.EndSec = _tag.endSec.ToString();
                    DrawAndPlay(_tag.startSec, _tag.endSec, _tag.length, _tag.totalBytes, _tag.frameCount);
                }

                // True when is_cloudpack holds a nonzero value; that case suppresses the Play call
                // below.
                bool shouldAutoPlay = _tag.is_cloudpack != null && _tag.is_cloudpack != 0;

                // Sound Playback reinitialized for auto-play
                if (InfoStripViewModel.Instance.IsAutoPlay && !_tag.isExtracted && !_tag.isSummed2Mono && !shouldAutoPlay)
                {
                    // Reached only when auto-play is on and the tag has no extraction, no mono
                    // summing and no nonzero is_cloudpack; it plays the selected sound's full
                    // path.
                    SoundPlayer.Instance.Play(sound.sFullPath);
                }
            }
            catch (Exception)
            {
                // Any exception in this step, including one from a missing selected sound, is
                // logged as a warning and not rethrown.
                Utils.LogWrite(LogEventType.Warning, "Recall Service: Failed to recall waveform information.");
            }
        }

        /// <summary>
        /// Shows both yellow in and out markers before the redraw; the final true argument is
        /// passed through to UpdateZoomRegion_1 unchanged.
        /// </summary>
        private void DrawAndPlay(double startSec, double endSec, double length, long dataBytes, int frameCnt)
        {
            // let this be thread free so we can get it synchronous for when the vstload is called for the cursor
            WaveformViewModel.Instance.mrkInYellowVisible = true;
            WaveformViewModel.Instance.mrkOutYellowVisible = true;
            WaveformViewModel.Instance.UpdateZoomRegion_1(startSec, endSec, length, dataBytes, frameCnt, true);
        }

        /// <summary>
        /// Converts positions along a width into seconds by scaling with
        /// MyWaveForm.Instance.ChannelLength: with width 1000, startPos 250, endPos 750 and a
        /// channel length of 8, the range becomes 2 to 6 before the seconds overload draws it.
        /// </summary>
        private void DrawAndPlay(double startPos, double endPos, double width, double length, long dataBytes, int frameCnt)
        {
            // translate coordinates for draw function...
            double startSec = (startPos / width) * MyWaveForm.Instance.ChannelLength;
            double endSec = (endPos / width) * MyWaveForm.Instance.ChannelLength;

            // let this be thread free so we can get it synchronous for when the vstload is called for the cursor
            DrawAndPlay(startSec, endSec, length, dataBytes, frameCnt);
        }
    }
}
