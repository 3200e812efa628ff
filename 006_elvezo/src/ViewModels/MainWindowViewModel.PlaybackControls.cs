/*
 * Holds the main window's transport and edit actions: batch waveform building, play/pause, reverse
 * playback, pitch reset, shuffle, the free-edition notice and recording a performance to a file.
 * Waveform building runs in three steps: BuildAllWaveforms asks which mode to use and starts the
 * background worker, CancelBuildWaveforms stops it from the progress bar's close event, and
 * buildWaveformWorker_RunWorkerCompleted reports the counts that the worker gathered in shared
 * fields. Most methods use the shared soundPlayer and SelectedSound and read or write state on
 * singleton view models such as InfoStripViewModel, WaveformViewModel and PitchSliderViewModel.
 * Recording connects a DSP callback on the player's mixer to a BASS encoder that writes the
 * mixer's output to a file.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Reactive;
using Avalonia.Threading;
using elvezo.Helper;
using elvezo.Model.Enum;
using elvezo.Models;
using elvezo.Models.Options;
using elvezo.Services;
using elvezo.Theme.UI.Controls;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Options;
using elvezo.ViewModels.Tools;
using elvezo.Views;
using elvezo.WPFSoundVisualizationLib;
using CommunityToolkit.Mvvm.DependencyInjection;
using Dock.Avalonia.Controls;
using Dock.Model.Controls;
using Dock.Model.Core;
using FluentAvalonia.UI.Controls;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Un4seen.Bass;
using Un4seen.Bass.AddOn.Enc;

namespace elvezo.ViewModels
{
    public partial class MainWindowViewModel : ReactiveObject
    {
        #region  reloadAllWaveforms
        /// <summary>
        /// Because the method is async void, callers can't await it and its exceptions are not
        /// returned to them. It sets the mode flag and the progress bar before it starts the
        /// worker, so the worker and the completion handler see the choice that was made in this
        /// dialog.
        /// </summary>
        public async void BuildAllWaveforms()
        {
            // Playback is paused so it doesn't compete with the build.
            soundPlayer.Pause();

            var buildDialog = new Theme.UI.Controls.BHContentDialog()
            {
                Title = "Build Waveforms",
                IsVisible = false,
                Content = "Would you like to rebuild ALL waveforms (overwriting existing cache files) or only build the MISSING ones?",
                Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromArgb(255, 226, 226, 226)),
                IsPrimaryButtonEnabled = true,
                IsSecondaryButtonEnabled = true,
                PrimaryButtonText = "Rebuild All",
                SecondaryButtonText = "Build Missing Only",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Secondary
            };

            var result = await buildDialog.ShowAsync();
            // None is the result of the Cancel button or of closing the dialog any other way. In
            // that case nothing is started and no info bar is created.
            if (result == ContentDialogResult.None)
            {
                return; // Cancel
            }

            // This flag is shared state. The completion handler reads it to choose the wording of
            // the summary, so it has to be set before the worker starts.
            _rebuildAllWaveforms = (result == ContentDialogResult.Primary); // true = rebuild all, false = build missing only

            var buildMode = _rebuildAllWaveforms ? "rebuilding ALL" : "building missing";
            infobar = Utils.ShowProgressInfoBar(ProgressType.Marquee, "Build All Waveforms:", buildMode + " .wf cache files for current Results List...", true, false);

            // Closing the progress bar cancels the build. The handler is attached before
            // RunWorkerAsync so that an early close still reaches the worker.
            infobar.OnCloseEvent += CancelBuildWaveforms;
            buildWaveformWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Detaches itself from the info bar and clears the reference before it asks for
        /// cancellation. The completion handler then finds infobar null and doesn't hide a bar that
        /// has already been closed.
        /// </summary>
        public void CancelBuildWaveforms(object? sender, EventArgs e)
        {
            if (infobar != null)
            {
                infobar.OnCloseEvent -= CancelBuildWaveforms;
                infobar = null;
            }
            // CancelAsync only sets the worker's CancellationPending flag. The build stops only
            // when the DoWork code checks that flag, and RunWorkerCompleted still runs afterwards
            // with Cancelled set if DoWork marked the result cancelled.
            buildWaveformWorker.CancelAsync();
        }

        public void buildWaveformWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Cleared first, whatever the outcome, so the building state is reset even when the
            // run was cancelled.
            bIsBuilding = false;

            if (e.Cancelled)
            {
                Utils.SetMark("Build .wf's cancelled.", true, false);
            }
            else
            {
                // The files actually built are the total minus every other category and minus the
                // HTTP files. Example: recordCount 100, timeOut 2, existing 30, missing 5,
                // cancelled 0, other 1, cloud 10 gives 100 − 38 − 10 = 52 built.
                var foundCount = recordCount - (timeOutRecords + existingRecords + missingRecords + cancelledRecords + otherRecords) - cloudCount;
                // Time-outs, cancellations and other failures are added together and reported as
                // skipped. With the numbers above this is 2 + 0 + 1 = 3.
                var errorCount = timeOutRecords + cancelledRecords + otherRecords;
                var buildMode = _rebuildAllWaveforms ? "Rebuild All" : "Build Missing";

                string newMsg;
                // The two modes word the summary differently. Rebuild All has no "already existed"
                // count, because in that mode existing cache files are overwritten.
                if (_rebuildAllWaveforms)
                {
                    // Rebuild all numbers
                    if (cloudCount > 0 && foundCount == 0)
                    {
                        newMsg = $"Skipped {cloudCount} HTTP files (cannot rebuild cloud files).";
                    }
                    else if (cloudCount > 0)
                    {
                        newMsg = $"{foundCount} files rebuilt, skipped {cloudCount} HTTP files.";
                    }
                    else
                    {
                        newMsg = $"{foundCount} files rebuilt.";
                    }
                    // A second line is added only when something was missing or failed. In the
                    // example above it reads "5 missing, 3 skipped."
                    if (missingRecords > 0 || errorCount > 0)
                    {
                        newMsg += $"\n{missingRecords} missing, {errorCount} skipped.";
                    }
                }
                else
                {
                    // Build missing numbers
                    if (cloudCount > 0 && foundCount == 0 && existingRecords == 0)
                    {
                        newMsg = $"Skipped {cloudCount} HTTP files (cannot build cloud files).";
                    }
                    else if (cloudCount > 0)
                    {
                        newMsg = $"{existingRecords} already existed, {foundCount} new files created, skipped {cloudCount} HTTP files.";
                    }
                    else
                    {
                        newMsg = $"{existingRecords} already existed, {foundCount} new files created.";
                    }
                    if (missingRecords > 0 || errorCount > 0)
                    {
                        newMsg += $"\n{missingRecords} missing, {errorCount} skipped.";
                    }
                }

                Utils.ShowInfoMessage(LogEventType.Information, "Waveform Building Completed (" + buildMode + "):",
                    newMsg, 0, false, true);
            }
            // This is null if the user closed the bar, because CancelBuildWaveforms cleared it. In
            // that case there is nothing left to hide.
            if (infobar != null)
            {
                infobar.Hide();
            }
        }
        #endregion

        #region isRegion
        /// <summary>
        /// Returns true only when exactly one item is selected and some range is active on the
        /// waveform: the view is zoomed, the yellow in-marker is showing, or a region is selected.
        /// With a multiple selection it returns false even if a region is marked.
        /// </summary>
        public bool isRegion()
        {
            if (!isSingleSelected())
                return false;

            if (WaveformViewModel.Instance._zoomed || WaveformViewModel.Instance.mrkInYellowVisible || isRegionSelected)
                return true;

            return false;
        }
        #endregion

        #region Operations
        /// <summary>
        /// Returns whether any mute checkbox in the QAP panel is set, checking as many checkboxes
        /// as the engine has channels, from 7 to 16. For files with 6 or fewer channels the first
        /// six checkboxes are always checked, so a stereo file with chkMute05 set still counts as
        /// muted.
        /// </summary>
        public bool bIsAnyChannelMuted()
        {
            var bIsMuted = true;
            // Each branch from 7 to 16 checks exactly checkboxes 01 up to the channel count. For a
            // 10-channel file, chkMute11 to chkMute16 are ignored.
            if (WaveformEngine.Instance.channels > 6)
            {
                if (WaveformEngine.Instance.channels == 7)
                {
                    if (QAPViewModel.Instance.chkMute01 ||
                       QAPViewModel.Instance.chkMute02 ||
                       QAPViewModel.Instance.chkMute03 ||
                       QAPViewModel.Instance.chkMute04 ||
                       QAPViewModel.Instance.chkMute05 ||
                       QAPViewModel.Instance.chkMute06 ||
                       QAPViewModel.Instance.chkMute07
                        )
                    {
                        bIsMuted = true;
                    }
                    else
                    {
                        bIsMuted = false;
                    }
                }
                else if (WaveformEngine.Instance.channels == 8)
                {
                    if (QAPViewModel.Instance.chkMute01 ||
                       QAPViewModel.Instance.chkMute02 ||
                       QAPViewModel.Instance.chkMute03 ||
                       QAPViewModel.Instance.chkMute04 ||
                       QAPViewModel.Instance.chkMute05 ||
                       QAPViewModel.Instance.chkMute06 ||
                       QAPViewModel.Instance.chkMute07 ||
                       QAPViewModel.Instance.chkMute08
                        )
                    {
                        bIsMuted = true;
                    }
                    else
                    {
                        bIsMuted = false;
                    }
                }
                else if (WaveformEngine.Instance.channels == 9)
                {
                    if (QAPViewModel.Instance.chkMute01 ||
                       QAPViewModel.Instance.chkMute02 ||
                       QAPViewModel.Instance.chkMute03 ||
                       QAPViewModel.Instance.chkMute04 ||
                       QAPViewModel.Instance.chkMute05 ||
                       QAPViewModel.Instance.chkMute06 ||
                       QAPViewModel.Instance.chkMute07 ||
                       QAPViewModel.Instance.chkMute08 ||
                       QAPViewModel.Instance.chkMute09
                        )
                    {
                        bIsMuted = true;
                    }
                    else
                    {
                        bIsMuted = false;
                    }
                }
                else if (WaveformEngine.Instance.channels == 10)
                {
                    if (QAPViewModel.Instance.chkMute01 ||
                       QAPViewModel.Instance.chkMute02 ||
                       QAPViewModel.Instance.chkMute03 ||
                       QAPViewModel.Instance.chkMute04 ||
                       QAPViewModel.Instance.chkMute05 ||
                       QAPViewModel.Instance.chkMute06 ||
                       QAPViewModel.Instance.chkMute07 ||
                       QAPViewModel.Instance.chkMute08 ||
                       QAPViewModel.Instance.chkMute09 ||
                       QAPViewModel.Instance.chkMute10
                        )
                    {
                        bIsMuted = true;
                    }
                    else
                    {
                        bIsMuted = false;
                    }
                }
                else if (WaveformEngine.Instance.channels == 11)
                {
                    if (QAPViewModel.Instance.chkMute01 ||
                       QAPViewModel.Instance.chkMute02 ||
                       QAPViewModel.Instance.chkMute03 ||
                       QAPViewModel.Instance.chkMute04 ||
                       QAPViewModel.Instance.chkMute05 ||
                       QAPViewModel.Instance.chkMute06 ||
                       QAPViewModel.Instance.chkMute07 ||
                       QAPViewModel.Instance.chkMute08 ||
                       QAPViewModel.Instance.chkMute09 ||
                       QAPViewModel.Instance.chkMute10 ||
                       QAPViewModel.Instance.chkMute11
                        )
                    {
                        bIsMuted = true;
                    }
                    else
                    {
                        bIsMuted = false;
                    }
                }
                else if (WaveformEngine.Instance.channels == 12)
                {
                    if (QAPViewModel.Instance.chkMute01 ||
                       QAPViewModel.Instance.chkMute02 ||
                       QAPViewModel.Instance.chkMute03 ||
                       QAPViewModel.Instance.chkMute04 ||
                       QAPViewModel.Instance.chkMute05 ||
                       QAPViewModel.Instance.chkMute06 ||
                       QAPViewModel.Instance.chkMute07 ||
                       QAPViewModel.Instance.chkMute08 ||
                       QAPViewModel.Instance.chkMute09 ||
                       QAPViewModel.Instance.chkMute10 ||
                       QAPViewModel.Instance.chkMute11 ||
                       QAPViewModel.Instance.chkMute12
                        )
                    {
                        bIsMuted = true;
                    }
                    else
                    {
                        bIsMuted = false;
                    }
                }
                else if (WaveformEngine.Instance.channels == 13)
                {
                    if (QAPViewModel.Instance.chkMute01 ||
                       QAPViewModel.Instance.chkMute02 ||
                       QAPViewModel.Instance.chkMute03 ||
                       QAPViewModel.Instance.chkMute04 ||
                       QAPViewModel.Instance.chkMute05 ||
                       QAPViewModel.Instance.chkMute06 ||
                       QAPViewModel.Instance.chkMute07 ||
                       QAPViewModel.Instance.chkMute08 ||
                       QAPViewModel.Instance.chkMute09 ||
                       QAPViewModel.Instance.chkMute10 ||
                       QAPViewModel.Instance.chkMute11 ||
                       QAPViewModel.Instance.chkMute12 ||
                       QAPViewModel.Instance.chkMute13
                        )
                    {
                        bIsMuted = true;
                    }
                    else
                    {
                        bIsMuted = false;
                    }
                }
                else if (WaveformEngine.Instance.channels == 14)
                {
                    if (QAPViewModel.Instance.chkMute01 ||
                       QAPViewModel.Instance.chkMute02 ||
                       QAPViewModel.Instance.chkMute03 ||
                       QAPViewModel.Instance.chkMute04 ||
                       QAPViewModel.Instance.chkMute05 ||
                       QAPViewModel.Instance.chkMute06 ||
                       QAPViewModel.Instance.chkMute07 ||
                       QAPViewModel.Instance.chkMute08 ||
                       QAPViewModel.Instance.chkMute09 ||
                       QAPViewModel.Instance.chkMute10 ||
                       QAPViewModel.Instance.chkMute11 ||
                       QAPViewModel.Instance.chkMute12 ||
                       QAPViewModel.Instance.chkMute13 ||
                       QAPViewModel.Instance.chkMute14
                        )
                    {
                        bIsMuted = true;
                    }
                    else
                    {
                        bIsMuted = false;
                    }
                }
                else if (WaveformEngine.Instance.channels == 15)
                {
                    if (QAPViewModel.Instance.chkMute01 ||
                       QAPViewModel.Instance.chkMute02 ||
                       QAPViewModel.Instance.chkMute03 ||
                       QAPViewModel.Instance.chkMute04 ||
                       QAPViewModel.Instance.chkMute05 ||
                       QAPViewModel.Instance.chkMute06 ||
                       QAPViewModel.Instance.chkMute07 ||
                       QAPViewModel.Instance.chkMute08 ||
                       QAPViewModel.Instance.chkMute09 ||
                       QAPViewModel.Instance.chkMute10 ||
                       QAPViewModel.Instance.chkMute11 ||
                       QAPViewModel.Instance.chkMute12 ||
                       QAPViewModel.Instance.chkMute13 ||
                       QAPViewModel.Instance.chkMute14 ||
                       QAPViewModel.Instance.chkMute15
                        )
                    {
                        bIsMuted = true;
                    }
                    else
                    {
                        bIsMuted = false;
                    }
                }
                else if (WaveformEngine.Instance.channels == 16)
                {
                    if (QAPViewModel.Instance.chkMute01 ||
                       QAPViewModel.Instance.chkMute02 ||
                       QAPViewModel.Instance.chkMute03 ||
                       QAPViewModel.Instance.chkMute04 ||
                       QAPViewModel.Instance.chkMute05 ||
                       QAPViewModel.Instance.chkMute06 ||
                       QAPViewModel.Instance.chkMute07 ||
                       QAPViewModel.Instance.chkMute08 ||
                       QAPViewModel.Instance.chkMute09 ||
                       QAPViewModel.Instance.chkMute10 ||
                       QAPViewModel.Instance.chkMute11 ||
                       QAPViewModel.Instance.chkMute12 ||
                       QAPViewModel.Instance.chkMute13 ||
                       QAPViewModel.Instance.chkMute14 ||
                       QAPViewModel.Instance.chkMute15 ||
                       QAPViewModel.Instance.chkMute16
                        )
                    {
                        bIsMuted = true;
                    }
                    else
                    {
                        bIsMuted = false;
                    }
                }
            }
            else
            {
                // Six channels or fewer: the same six checkboxes are tested whatever the real
                // channel count is.
                if (QAPViewModel.Instance.chkMute01 ||
                    QAPViewModel.Instance.chkMute02 ||
                    QAPViewModel.Instance.chkMute03 ||
                    QAPViewModel.Instance.chkMute04 ||
                    QAPViewModel.Instance.chkMute05 ||
                    QAPViewModel.Instance.chkMute06
                    )
                {
                    bIsMuted = true;
                }
                else
                {
                    bIsMuted = false;
                }
            }
            return bIsMuted;
        }
        #endregion

        #region GetTransferSampleRate
        /// <summary>
        /// Converts the transfer options' sample-rate index into a rate in Hz. Index 0, and any
        /// index not listed, returns origin unchanged. For example, IdxSampleRate 2 gives 48000,
        /// and IdxSampleRate 0 with origin 44100 gives 44100.
        /// </summary>
        public int GetTransferSampleRate(int origin)
        {
            var theRate = 0;
            switch (TransferOptionViewModel.Instance.IdxSampleRate)
            {
                case 1:
                    theRate = 44100;
                    break;
                case 2:
                    theRate = 48000;
                    break;
                case 3:
                    theRate = 88200;
                    break;
                case 4:
                    theRate = 96000;
                    break;
                case 5:
                    theRate = 176400;
                    break;
                case 6:
                    theRate = 192000;
                    break;
                default:    // Original
                    theRate = origin;
                    break;
            }

            return theRate;
        }
        #endregion

        #region calcRealFreqFromPitchSliderValue
        /// <summary>
        /// Turns a pitch slider position into a playback frequency from the base rate fr. The
        /// three-state IsPitchSliderMode chooses the formula: null scales by percent, true scales
        /// by fr/24 per slider unit, and false uses the slider value itself as the frequency.
        /// </summary>
        public float calcRealFreqFromPitchSliderValue(float fr, float value)
        {
            var realFreq = 0f;

            if (value > 0)
            {
                // Null mode, percent of the base rate. Example: fr 48000 and value 10 give 48000 +
                // 10 × 480 = 52800.
                if (_MainOption.IsPitchSliderMode == null)
                {
                    realFreq = fr + value * (fr / 100);
                }
                else if (_MainOption.IsPitchSliderMode == true)
                {
                    // True mode, where each unit is fr/24. Example: fr 48000 and value 2 give
                    // 48000 + 2000 × 2 = 52000.
                    realFreq = fr + fr / 12 / 2 * value;
                }
                else
                {
                    // In Hz mode the slider already holds an absolute frequency, so fr is not
                    // used.
                    realFreq = value;
                }
            }
            else
            {
                // Negative positions take the magnitude and subtract it. Example: fr 48000 and
                // value −10 in null mode give 48000 − 4800 = 43200. A value of zero also takes
                // this path, so fr comes back unchanged in the two scaled modes.
                value = Math.Abs(value);
                if (_MainOption.IsPitchSliderMode == null)
                {
                    realFreq = fr - value * (fr / 100);
                }
                else if (_MainOption.IsPitchSliderMode == true)
                {
                    realFreq = fr - fr / 12 / 2 * value;
                }
                else
                {
                    realFreq = value;
                }
            }

            return realFreq;
        }
        #endregion

        #region chkDirection
        /// <summary>
        /// Switches playback to reverse by setting the BASS_FX reverse-direction attribute to −1 on
        /// the tempo stream, then restarts the selected sound so the change is heard.
        /// </summary>
        public void chkDirection_Checked()
        {
            // A tempo stream handle of 0 after a search means there is no reversible stream. The
            // message shown depends on whether the Cloud NAS option caused this, and the direction
            // toggle is set back off so the UI matches the player.
            if (soundPlayer.StreamsTempo[0] == 0 && bSearched == true)
            {
                if (_GeneralOption.IsCloudNAS)
                {
                    Utils.SetMark("Disabled by the Cloud NAS Option.", true, false);
                }
                else
                {
                    Utils.SetMark("Reverse NOT Possible with Cloud Files", true, false);
                }
                InfoStripViewModel.Instance.IsDirection = false;
                return;
            }

            // if sldrDirection change was from options (not from manual click on sldrDirection) we want to revert Stretch slider back to zero
            // BUT... we want to leave Transpose slider alone... even with the visual diversion bug
            if (ProcessViewModel.Instance.isSldrDirectionChanged == false && WaveformViewModel.Instance.mrkInYellowVisible && ProcessViewModel.Instance.sliderStretch != 0)
            {
                ProcessViewModel.Instance.sliderStretch = 0;
                ProcessViewModel.Instance.sliderStrectchEnabled = false;
            }

            // Playback is paused before the direction attribute changes, and Play is called again
            // at the end to resume in the new direction.
            soundPlayer.Pause();
            Bass.BASS_ChannelSetAttribute(soundPlayer.StreamsTempo[0], BASSAttribute.BASS_ATTRIB_REVERSE_DIR, -1);
            // With split files the player drives six tempo streams, index 0 plus 1 to 5, and each
            // of them has to be reversed so they stay in sync.
            if (soundPlayer._IsSplitFiles)
            {
                for (int i = 1; i < 6; i++)
                    Bass.BASS_ChannelSetAttribute(soundPlayer.StreamsTempo[i], BASSAttribute.BASS_ATTRIB_REVERSE_DIR, -1);
            }
            var soundItem = SelectedSound;
            if (soundItem == null)
                return;

            soundPlayer.Play(soundItem.sFullPath);
        }

        /// <summary>
        /// Sets the reverse-direction attribute back to 1 (forward) on the same streams as
        /// chkDirection_Checked, then restarts the selected sound if there is one. Unlike the
        /// checked path, it doesn't test for a zero stream handle.
        /// </summary>
        public void chkDirection_UnChecked()
        {
            soundPlayer.Pause();
            Bass.BASS_ChannelSetAttribute(soundPlayer.StreamsTempo[0], BASSAttribute.BASS_ATTRIB_REVERSE_DIR, 1);
            if (soundPlayer._IsSplitFiles)
            {
                for (int i = 1; i < 6; i++)
                    Bass.BASS_ChannelSetAttribute(soundPlayer.StreamsTempo[i], BASSAttribute.BASS_ATTRIB_REVERSE_DIR, 1);
            }
            var soundItem = SelectedSound;
            if (soundItem != null)
                soundPlayer.Play(soundItem.sFullPath);
        }
        #endregion

        #region IsFreeEditionMessage
        /// <summary>
        /// Does nothing outside the Free edition. Otherwise it pauses playback, plays the info
        /// alert sound and opens the "feature not allowed" window as a modal dialog of the main
        /// window.
        /// </summary>
        public void IsFreeEditionMessage(string feature)
        {
            if (Instance.Version != VersionControl.Free)
                return;

            soundPlayer.Pause();
            BeepPlayer.Play(elvezoOptions.Instance.PersonalizeOption.InfoAlert);

            var win = new WindowNotAllowedFeature();
            // The feature name goes onto the singleton view model before the window is shown, so
            // the dialog can read it when it opens.
            WindowNotAllowedFeatureViewModel.Instance.Feature = feature;
            // ShowDialog is not awaited, so this method returns while the dialog is still open.
            win.ShowDialog(MainWindow.Instance);
        }
        #endregion

        #region SetPitchSliderToDefault
        /// <summary>
        /// Resets the pitch slider to its neutral position for the given sound, or for
        /// SelectedSound when no sound is given. It also sets the player's pitch to the sound's
        /// sample rate. Nothing happens before a search has produced results.
        /// </summary>
        public void SetPitchSliderToDefault(SoundViewModel? _item = null)
        {
            if (!bSearched)
                return;

            SoundViewModel? soundItem;
            if (_item == null)
            {
                soundItem = SelectedSound;
            }
            else
            {
                soundItem = _item;
            }
            if (soundItem == null)
                return;
            // A selected sound can be pitched.
            PitchSliderViewModel.Instance.IsPitchSliderEnabled = true;

            // The rate stored in the database comes first. A zero there falls back to the rate
            // BASS reports for the loaded file.
            float sRate = soundItem.sample_rate.Value; // DB value
            if (sRate == 0)
                sRate = DetailsSampleRate(); // bass value

            // In the semitone and percent modes neutral is slider position 0. Only the display
            // text differs between the two.
            if (PitchSliderViewModel.Instance.IsPitchSliderMode == null)
            {
                PitchSliderViewModel.Instance.SetSliderPitch(0);
                PitchSliderViewModel.Instance.txtTimeDisplay = "0 semi";
                PitchSliderViewModel.Instance.SliderPitchDefaultValue = 0;
            }
            else if (PitchSliderViewModel.Instance.IsPitchSliderMode == true)
            {
                PitchSliderViewModel.Instance.SetSliderPitch(0);
                PitchSliderViewModel.Instance.txtTimeDisplay = "0 %";
                PitchSliderViewModel.Instance.SliderPitchDefaultValue = (int)0;
            }
            else // Hz
            {
                // In Hz mode neutral is the file's own rate. If neither source gave a rate, 48000
                // is used so the slider has a usable value.
                if (sRate == 0)
                {
                    sRate = 48000;
                }
                PitchSliderViewModel.Instance.SetSliderPitch(sRate);
                PitchSliderViewModel.Instance.txtTimeDisplay = sRate.ToString() + " Hz";
                PitchSliderViewModel.Instance.SliderPitchDefaultValue = sRate;
            }
            // The player always gets sRate, whichever mode the slider displays in.
            soundPlayer.Pitch = sRate;

            // Smart loop is switched off after the reset.
            InfoStripViewModel.Instance.SmartLoop(false);
        }
        #endregion

        #region TransportStartStop
        /// <summary>
        /// Handles the play/stop key. In sampler or trigger mode it drives SamplerService, and
        /// otherwise it toggles soundPlayer between pause and play. It does nothing at all while
        /// bFocus is set.
        /// </summary>
        private void TransportStartStop()
        {
            if (bFocus)
            {
                Utils.DeepLogWrite("TransportStartStop: bFocus=true, returning early");
                return;
            }

            // In trigger mode, toggle sampler playback instead of audio player
            if (InfoStripViewModel.Instance.IsSamplerMode || InfoStripViewModel.Instance.IsTriggerMode)
            {
                // A missing SamplerService counts as "no active notes", so the else branch runs.
                var hasActiveNotes = SamplerService.Instance?.HasActiveNotes() ?? false;
                Utils.DeepLogWrite($"TransportStartStop: TriggerMode - hasActiveNotes={hasActiveNotes} SamplerEnabled={SamplerService.Instance?.IsEnabled}");

                // When notes are sounding the key stops them and hides both the MIDI playhead and
                // the normal playhead.
                if (hasActiveNotes)
                {
                    Utils.DeepLogWrite("TransportStartStop: Stopping all notes");
                    SamplerService.Instance?.StopAllNotes();
                    WaveformViewModel.Instance.mrkMidiPlayheadVisible = false;
                    WaveformViewModel.Instance.mrkPlayHeadVisible = false;
                }
                else
                {
                    if (SamplerService.Instance?.IsEnabled == true)
                    {
                        Utils.DeepLogWrite("TransportStartStop: Triggering playback via SamplerService");
                        SamplerService.Instance.TriggerFromKeyboard();
                    }
                    else
                    {
                        // If the sampler is turned off, trigger mode falls back to toggling the
                        // ordinary player on the selected sound.
                        Utils.DeepLogWrite("TransportStartStop: SamplerService not enabled, using normal playback");
                        var soundItem = SelectedSound;
                        if (soundItem != null)
                        {
                            soundPlayer.TogglePausePlay(soundItem.sFullPath);
                        }
                    }
                }
                // The sampler path returns here, so ZeroMeters is not called for it.
                return;
            }

            // A non-empty sFileWithoutRegionName takes priority over the selection, and that file
            // is toggled instead.
            if (sFileWithoutRegionName.Length != 0)
            {
                soundPlayer.TogglePausePlay(sFileWithoutRegionName);
            }
            else
            {
                var soundItem = SelectedSound;
                if (soundItem == null)
                    return;
                soundPlayer.TogglePausePlay(soundItem.sFullPath);
            }
            // The level meters are reset after every toggle on the normal path, but not when there
            // is no selected sound, because that case returned early.
            soundPlayer.ZeroMeters();
        }
        #endregion

        #region ShuffleMode
        /// <summary>
        /// Starts a random play only after a search has produced results. Any exception thrown by
        /// the random-play call is caught and ignored.
        /// </summary>
        public void ShuffleMode()
        {
            try
            {
                if (!bSearched)
                    return;

                OnRandomPlay();
            }
            catch { }
        }

        /// <summary>
        /// Delegates to the results list, which chooses and plays the random item.
        /// </summary>
        public void OnRandomPlay()
        {
            ResultsViewModel.Instance.OnRandomPlay();
        }
        #endregion

        #region Recording performances into folders
        /// <summary>
        /// Starts recording the mixer's live output into a file in a Performances folder. It works
        /// out a file name from the selected sound, configures a PCM encoder for the transfer bit
        /// depth and hooks a DSP callback onto the mixer. Several failure paths switch the Record
        /// toggle back off on the UI thread.
        /// </summary>
        public void chkRecord_Checked()
        {
            // A waveform has to be loaded. Without a file name the method leaves at once.
            if (MyWaveForm.Instance.FileName == null)
                return;

            var soundItem = SelectedSound;
            if (soundItem == null)
            {
                // The toggle reset is scheduled on RxApp.MainThreadScheduler so the UI-bound
                // property is changed on the UI thread.
                Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                {
                    InfoStripViewModel.Instance.IsRecord = false;
                });
                return;
            }
            bool bCreateUniqueFilename = false;

            string path = soundItem.sFullPath;
            string fileorigin;
            string filename = soundItem.sFilenameOnly;
            string extension = soundItem.sExtension;
            // When the sound has no stored file name, the name and extension are taken from the
            // loaded waveform's path. They are split at the last backslash and the last dot, so
            // "C:\a\take.wav" gives filename "take" and extension ".wav".
            if (soundItem.sFilenameOnly == "")
            {
                try
                {
                    // Get Path data
                    fileorigin = MyWaveForm.Instance.FileName;
                    int lastIndex = fileorigin.LastIndexOf("\\");
                    filename = fileorigin.Substring(lastIndex + 1);
                    int lastIndex2 = filename.LastIndexOf(".");
                    extension = filename.Substring(lastIndex2);
                    filename = filename.Substring(0, lastIndex2);
                    if (fileorigin.Equals("") || lastIndex < 0 || lastIndex2 < 0)
                    {
                        Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                        {
                            Utils.SetMark("Can't get the path. Select it again.", true, false);
                            InfoStripViewModel.Instance.IsRecord = false;
                        });
                        return;
                    }
                }

                catch (Exception)
                {
                    Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                    {
                        Utils.SetMark("Can't get correct path. Select again.", true, false);
                        InfoStripViewModel.Instance.IsRecord = false;
                    });
                    return;
                }
            }
            if (bSearched == false || soundPlayer.Mixer == 0)
                return;

            // The time display is widened and changed to "Recording" while the recording runs.
            InfoStripViewModel.Instance.TxtTimeRemainingWidth = 70;
            InfoStripViewModel.Instance.TimeRemaining = "Recording";
            Utils.SetMark("Recording Performance...", true, false);

            string slash = "\\";
            slash = "/";
            string recFoldername = "";
            // The target folder is either ElveZo/Performances under the system temp path or a
            // Performances subfolder of the configured transfer path. It is created if it doesn't
            // exist.
            if (InfoStripViewModel.Instance.IsTempFolder)
            {
                recFoldername = Path.Combine(Path.GetTempPath(), "ElveZo", "Performances");
            }
            else
            {
                recFoldername = elvezoOptions.Instance.InfoStripOption.TransferPath + slash + "Performances";
            }
            if (!Directory.Exists(recFoldername))
            {
                Directory.CreateDirectory(recFoldername);
            }
            // The output is named "PERF-" plus the source name and extension. For example,
            // take.wav gives PERF-take.wav in the Performances folder.
            wasapiRecordPath = recFoldername + slash + "PERF-" + filename + extension;

            // NewNameUtil receives the solo and mute state, so it can build the unique name from
            // them as well as avoid an existing file.
            wasapiRecordPath = NewNameUtil.CreateUniqueFilename(wasapiRecordPath, iSoloed, bIsAnyChannelMuted(), out bCreateUniqueFilename);

            int samplingrate = soundPlayer.sampleRate;
            // The transfer bit depth, derived from the sound's own depth, chooses the
            // BASS_ENCODE_FP flag that converts the float samples to 16, 24 or 32 bits. With any
            // other depth the flags are left unchanged.
            int bitdepth = GetTransferBitDepth((int)soundItem.bit_depth);
            // AUTOFREE makes BASS free the encoder when its source stream is freed.
            var encMode = BASSEncode.BASS_ENCODE_PCM | BASSEncode.BASS_ENCODE_AUTOFREE;
            if (bitdepth == 16)
            {
                encMode |= BASSEncode.BASS_ENCODE_FP_16BIT;
            }
            else if (bitdepth == 24)
            {
                encMode |= BASSEncode.BASS_ENCODE_FP_24BIT;
            }
            else if (bitdepth == 32)
            {
                encMode |= BASSEncode.BASS_ENCODE_FP_32BIT;
            }
            // A float decode stream at the player's sample rate and speaker count. The encoder
            // below is started on this stream.
            recordStream = elvezo.Services.bass.BASS_StreamCreate(samplingrate, soundPlayer.speakers, elvezo.Services.bass.BASS_STREAM_DECODE | elvezo.Services.bass.BASS_SAMPLE_FLOAT, IntPtr.Zero, IntPtr.Zero);


            // The mixer's current value of this setting is read into attrValue before it is
            // overwritten, so the previous value is kept.
            elvezo.Services.bass.BASS_ChannelGetAttribute(soundPlayer.Mixer, elvezo.Services.bass.BASS_CONFIG_PAUSE_NOPLAY, ref attrValue);
            // Set the attribute to freeze the output  
            elvezo.Services.bass.BASS_ChannelSetAttribute(soundPlayer.Mixer, elvezo.Services.bass.BASS_CONFIG_PAUSE_NOPLAY, 0);

            // The delegate is stored in a field so it stays referenced while native BASS holds the
            // callback pointer. A delegate that has been garbage-collected can't be called back
            // safely.
            myDSPProc = new elvezo.Services.bass.DSPPROC(this.DspProc);
            hdsp = elvezo.Services.bass.BASS_ChannelSetDSP(soundPlayer.Mixer, myDSPProc, IntPtr.Zero, 0);
            // The encoder writes to the chosen path with "_" appended, so the file on disk doesn't
            // yet carry the final name returned above.
            elvezo.Services.bassenc.BASS_Encode_Start(recordStream, soundPlayer.GetIntPtrForPath(wasapiRecordPath + "_"), (int)encMode, null, IntPtr.Zero);

            // recordStartTime is kept so the elapsed recording time can be worked out from it, and
            // the time display's colour is changed to show that recording is active.
            recordStartTime = DateTime.Now;
            InfoStripViewModel.Instance.ChangeTimeForeground();
        }

        /// <summary>
        /// BASS calls this on its DSP thread for each block of audio the mixer produces. It passes
        /// the mixer's buffer pointer and byte length to BASS_ChannelGetData on recordStream, the
        /// stream the encoder is attached to.
        /// </summary>
        private void DspProc(int handle, int channel, IntPtr buffer, int length, IntPtr user)
        {
            elvezo.Services.bass.BASS_ChannelGetData(recordStream, buffer, length);
        }
        #endregion
    }
}
