/*
 * Holds the Personalize page state: theme hue, saturation and lightness sliders, accent, meter and
 * waveform color choices, monochrome icons, and alert sounds. Most properties read and write
 * fields of the shared PersonalizeOption object directly, so each change lands in the stored
 * options. Color changes are pushed to elvezoTheme and to the singleton SearchBar, Waveform,
 * InfoStrip, QAP and Results view models. Two flags gate the side effects. isFirst mutes sound
 * previews while the constructor loads saved values. _isChangeTheme stops per-property theme
 * pushes while OnReset applies a single combined update.
 */
using Avalonia.Media;
using elvezo.Helpers;
using elvezo.Models.Options;
using FluentAvalonia.UI.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using static elvezo.Models.elvezoOptions;
using elvezo.Models;
using ReactiveUI;
using elvezo.Models.elvezoDB;
using DynamicData;
using elvezo.Tools;
using elvezo.Controls;
using Dock.Model.Mvvm.Controls;
using DynamicData.Kernel;
using System.IO;
using Avalonia;
using Bass.Net;
using Avalonia.Threading;
using elvezo.Theme.Styling;
using elvezo.ViewModels.Tools;
using elvezo.ViewModels.Documents;
using elvezo.helpers;
using elvezo.Helper;
using elvezo.Model;

namespace elvezo.ViewModels.Options
{
    public class PersonalizeOptionViewModel : ReactiveObject
    {
        public static PersonalizeOptionViewModel Instance;
        /// <summary>
        /// This is the same object held by elvezoOptions.Instance, not a copy, so every ref
        /// assignment below changes the stored options.
        /// </summary>
        PersonalizeOption _Options = elvezoOptions.Instance.PersonalizeOption;

        /// <summary>
        /// Setting Hue, Saturation or Light only stores the value. The theme is rebuilt in
        /// ChangeBackground, which SliderPointerReleasedCommand runs when the slider is released.
        /// </summary>
        public int Hue
        {
            get => _Options.Hue;
            set => this.RaiseAndSetIfChanged(ref _Options.Hue, value);
        }
        public int Saturation
        {
            get => _Options.Saturation;
            set => this.RaiseAndSetIfChanged(ref _Options.Saturation, value);
        }
        public int Light
        {
            get => _Options.Light;
            set => this.RaiseAndSetIfChanged(ref _Options.Light, value);
        }

        private IBrush _BackgroundColor;
        public IBrush BackgroundColor
        {
            get => _BackgroundColor;
            set => this.RaiseAndSetIfChanged(ref _BackgroundColor, value);
        }

        /// <summary>
        /// True only while the constructor runs, so that loading the saved alert indices does not
        /// play each sound.
        /// </summary>
        bool isFirst = true;
        /// <summary>
        /// Cleared by OnReset so that its property assignments do not each rebuild the theme.
        /// </summary>
        bool _isChangeTheme = true;
        /// <summary>
        /// The preview brush keeps saturation and lightness fixed at 12 and takes only Hue. The
        /// theme instead gets saturation and light mapped from 0..100 to -1..1 as (v - 50) / 50.
        /// For example, 75 gives 0.5 and 50 gives 0. The four view models then restyle from the new
        /// theme, so their Instance must already exist.
        /// </summary>
        void ChangeBackground()
        {
            BackgroundColor = new SolidColorBrush(FluentAvalonia.UI.Media.Color2.FromHSL(Hue, 12, 12, 255));
            if (_isChangeTheme)
            {
                elvezoTheme.Instance.Hue = Hue;
                elvezoTheme.Instance.Saturation = ((float)Saturation - 50) / 50f;
                elvezoTheme.Instance.Light = ((float)Light - 50) / 50f;

                SearchBarViewModel.Instance.ChangeSearchBlockBackground();
                WaveformViewModel.Instance.ChangeExtractChanButtonBackground();
                InfoStripViewModel.Instance.ChangeTimeForeground();
                QAPViewModel.Instance.ChangeSoloMuteForeground();
            }
        }

        public List<string> AccentColorList
        {
            get => new List<string>(GeneralDataService.PersonalizeAccentMeterColorList);
        }
        public string SelectedAccentColor
        {
            get => _Options.AccentColorName;
            set
            {
                this.RaiseAndSetIfChanged(ref _Options.AccentColorName, value);
                if (value == "Custom")
                    IsAccentCustomColor = true;
                else
                    IsAccentCustomColor = false;

                if (_isChangeTheme)
                    ChangeAccentTheme(value);
            }
        }

        /// <summary>
        /// Resolves the name through the options and hands the result, which may be null, to the
        /// theme as its custom accent.
        /// </summary>
        void ChangeAccentTheme(string value)
        {
            Color? color = _Options.GetAccentColorByName(value);

            elvezoTheme.Instance.CustomAccentColor = color;
        }

        /// <summary>
        /// If no custom accent is stored (0), the getter writes GreenColor into the options before
        /// returning it, so the first read persists a default.
        /// </summary>
        public Color? AccentCustomColor
        {
            get
            {
                if (_Options.AccentColor == 0)
                    _Options.AccentColor = GeneralDataService.GreenColor;
                return Color.FromUInt32(_Options.AccentColor);
            }
            set
            {
                // After storing the picked color, the theme is rebuilt from the selected name
                // rather than from the picked color itself. This path is not gated by
                // _isChangeTheme.
                this.RaiseAndSetIfChanged(ref _Options.AccentColor, value.Value.ToUInt32());
                ChangeAccentTheme(SelectedAccentColor);

            }
        }
        bool _IsAccentCustomColor;
        /// <summary>
        /// The getter forces the flag true whenever the stored name is "Custom". Otherwise it
        /// returns whatever the SelectedAccentColor setter last assigned.
        /// </summary>
        public bool IsAccentCustomColor
        {
            get
            {
                if (_Options.AccentColorName == "Custom")
                    _IsAccentCustomColor = true;
                return _IsAccentCustomColor;
            }
            set => this.RaiseAndSetIfChanged(ref _IsAccentCustomColor, value);
        }

        public List<string> MeterColorList
        {
            get => new List<string>(GeneralDataService.PersonalizeAccentMeterColorList);
        }
        /// <summary>
        /// Each selection rebuilds the meter brush from the options and pushes it to the playhead,
        /// QAP and info strip. Only ResultsViewModel is allowed to be absent here.
        /// </summary>
        public string SelectedMeterColor
        {
            get => _Options.MeterColorName;
            set
            {
                this.RaiseAndSetIfChanged(ref _Options.MeterColorName, value);
                if (value == "Custom")
                    IsMeterCustomColor = true;
                else
                    IsMeterCustomColor = false;

                WaveformViewModel.Instance.PlayHeadColorBrush = _Options.GetMeterColorBrush();
                QAPViewModel.Instance.MeterColorBrush = _Options.GetMeterColorBrush();
                InfoStripViewModel.Instance.MeterColorBrush = _Options.GetMeterColorBrush();
                ResultsViewModel.Instance?.RefreshMiniWaveformBrushes();
            }
        }

        public Color? MeterCustomColor
        {
            get => Color.FromUInt32(_Options.MeterColor);
            set
            {
                // A custom meter color is applied as a fresh brush from the picked value, without
                // going back through GetMeterColorBrush.
                this.RaiseAndSetIfChanged(ref _Options.MeterColor, value.Value.ToUInt32());
                WaveformViewModel.Instance.PlayHeadColorBrush = new SolidColorBrush(value.Value);
                QAPViewModel.Instance.MeterColorBrush = new SolidColorBrush(value.Value);
                InfoStripViewModel.Instance.MeterColorBrush = new SolidColorBrush(value.Value);
                ResultsViewModel.Instance?.RefreshMiniWaveformBrushes();
            }
        }

        bool _IsMeterCustomColor;
        public bool IsMeterCustomColor
        {
            get
            {
                if (_Options.MeterColorName == "Custom")
                    _IsMeterCustomColor = true;
                return _IsMeterCustomColor;
            }
            set => this.RaiseAndSetIfChanged(ref _IsMeterCustomColor, value);
        }

        public List<string> WaveformColorList
        {
            get => new List<string>(GeneralDataService.PersonalizeWaveformColorList);
        }
        public string SelectedWaveformColor
        {
            get => _Options.WaveformColorName;
            set
            {
                this.RaiseAndSetIfChanged(ref _Options.WaveformColorName, value);
                if (value == "Custom")
                    IsWaveformCustomColor = true;
                else
                    IsWaveformCustomColor = false;

                // The large waveform is redrawn only when the result table has rows. Any
                // exception, including one from ResultsViewModel.Instance not existing yet, is
                // discarded so that changing the selection does not throw.
                try
                {
                    if (ResultsViewModel.Instance.SoundTable.Count > 0)
                        WaveformViewModel.Instance.WaveformRedraw();
                    ResultsViewModel.Instance?.RefreshMiniWaveformBrushes();
                }
                catch (Exception) { }
            }
        }
        public Color? WaveformCustomColor
        {
            get => Color.FromUInt32(_Options.WaveformColor);
            set
            {
                this.RaiseAndSetIfChanged(ref _Options.WaveformColor, value.Value.ToUInt32());
                // Unlike the selection setter, this redraws the waveform whether or not any
                // results are loaded.
                try
                {
                    WaveformViewModel.Instance.WaveformRedraw();
                    ResultsViewModel.Instance?.RefreshMiniWaveformBrushes();
                }
                catch (Exception) { }
            }
        }

        bool _IsWaveformCustomColor;
        public bool IsWaveformCustomColor
        {
            get
            {
                if (_Options.WaveformColorName == "Custom")
                    _IsWaveformCustomColor = true;
                return _IsWaveformCustomColor;
            }
            set => this.RaiseAndSetIfChanged(ref _IsWaveformCustomColor, value);
        }

        public bool IsMonochromeIcon
        {
            get => _Options.IsMonochromeIcons;
            set => this.RaiseAndSetIfChanged(ref _Options.IsMonochromeIcons, value);
        }

        public bool IsSystemSoundActive
        {
            get => _Options.IsSystemSoundActive;
            set => this.RaiseAndSetIfChanged(ref _Options.IsSystemSoundActive, value);
        }
        public bool IsDefaultNotifySound
        {
            get => _Options.IsDefaultNotifySound;
            set => this.RaiseAndSetIfChanged(ref _Options.IsDefaultNotifySound, value);
        }
        /// <summary>
        /// Each alert index setter stores the index, writes the chosen sound into the options for
        /// its alert type, and previews it. The index must be valid for AlertSoundList.
        /// </summary>
        int _IdxInfoAlert;
        public int IdxInfoAlert
        {
            get => _IdxInfoAlert;
            set
            {
                this.RaiseAndSetIfChanged(ref _IdxInfoAlert, value);
                _Options.SetAlertSound(value, AlertSoundType.Info);
                TestBeepSound(_Options.AlertSoundList[value].Name);
            }
        }

        int _IdxSuccessAlert;
        public int IdxSuccessAlert
        {
            get => _IdxSuccessAlert;
            set
            {
                this.RaiseAndSetIfChanged(ref _IdxSuccessAlert, value);
                _Options.SetAlertSound(value, AlertSoundType.Success);
                TestBeepSound(_Options.AlertSoundList[value].Name);
            }
        }

        int _IdxQuestionAlert;
        public int IdxQuestionAlert
        {
            get => _IdxQuestionAlert;
            set
            {
                this.RaiseAndSetIfChanged(ref _IdxQuestionAlert, value);
                _Options.SetAlertSound(value, AlertSoundType.Question);
                TestBeepSound(_Options.AlertSoundList[value].Name);
            }
        }
        int _IdxWarningAlert;
        public int IdxWarningAlert
        {
            get => _IdxWarningAlert;
            set
            {
                this.RaiseAndSetIfChanged(ref _IdxWarningAlert, value);
                _Options.SetAlertSound(value, AlertSoundType.Warning);
                TestBeepSound(_Options.AlertSoundList[value].Name);
            }
        }

        int _IdxErrorAlert;
        public int IdxErrorAlert
        {
            get => _IdxErrorAlert;
            set
            {
                this.RaiseAndSetIfChanged(ref _IdxErrorAlert, value);
                _Options.SetAlertSound(value, AlertSoundType.Error);
                TestBeepSound(_Options.AlertSoundList[value].Name);
            }
        }
        public double Volume
        {
            get => _Options.Volume;
            set
            {
                this.RaiseAndSetIfChanged(ref _Options.Volume, value);
                // A volume change is previewed with the Info alert sound, whichever alert is being
                // tuned.
                TestBeepSound(_Options.AlertSoundList[IdxInfoAlert].Name);
            }
        }
        public IList<string> AlertSounds
        {
            get => _Options.AlertSoundList.Select(x => x.Name).ToList();
        }

        /// <summary>
        /// Playback is queued on the UI thread and not awaited, so the caller returns before the
        /// sound starts.
        /// </summary>
        public void TestBeepSound(string path)
        {
            if (!isFirst)
                Dispatcher.UIThread.InvokeAsync(() =>
                {
                    BeepPlayer.Play(path);
               
                });
        }

        public ICommand ResetCommand { get; set; }
        public ICommand PlayCommand { get; set; }
        public ICommand SliderPointerReleasedCommand { get;}
        /// <summary>
        /// Instance is set first so that other view models can reach this one. ChangeBackground
        /// then applies the saved theme with _isChangeTheme still true. The alert indices are
        /// restored while isFirst mutes previews, and clearing isFirst last turns previews on.
        /// </summary>
        public PersonalizeOptionViewModel()
        {
            Instance = this;

            ResetCommand = ReactiveCommand.Create(OnReset);
            PlayCommand = ReactiveCommand.Create<AlertSoundType>(OnTestPlay);
            SliderPointerReleasedCommand = ReactiveCommand.Create(OnSlider_PointerReleased);

            ChangeBackground();

            IdxInfoAlert = _Options.GetAlertSoundIndex(AlertSoundType.Info);
            IdxSuccessAlert = _Options.GetAlertSoundIndex(AlertSoundType.Success);
            IdxQuestionAlert = _Options.GetAlertSoundIndex(AlertSoundType.Question);
            IdxWarningAlert = _Options.GetAlertSoundIndex(AlertSoundType.Warning);
            IdxErrorAlert = _Options.GetAlertSoundIndex(AlertSoundType.Error);

            isFirst = false;
        }

        void OnSlider_PointerReleased()
        {
            ChangeBackground();
        }
        void OnTestPlay(AlertSoundType alertType)
        {
            // An alert type outside the five known ones maps to an empty path, which plays
            // nothing.
            string? path = alertType switch
            {
                AlertSoundType.Info => _Options.AlertSoundList[IdxInfoAlert].Name,
                AlertSoundType.Success => _Options.AlertSoundList[IdxSuccessAlert].Name,
                AlertSoundType.Warning => _Options.AlertSoundList[IdxWarningAlert].Name,
                AlertSoundType.Question => _Options.AlertSoundList[IdxQuestionAlert].Name,
                AlertSoundType.Error => _Options.AlertSoundList[IdxErrorAlert].Name,
                _ => ""
            };
            if(path != null && path != "")
                TestBeepSound(path);
        }

        async void OnReset()
        {
            // Playback is paused before the confirmation dialog is shown, and stays paused even if
            // the user declines.
            MainWindowViewModel.Instance.soundPlayer.Pause();

            var result = await Utils.ShowQuestion("Reset User Interface to Default Colors?", "", false);
            if (result != FluentAvalonia.UI.Controls.ContentDialogResult.Primary)
                return;

            // With theme pushes suppressed, the slider and accent assignments below only store
            // values. The theme is then rebuilt once through UpdateTheme.
            _isChangeTheme = false;

            Hue = 210;
            Saturation = 50;
            Light = 50;
            ChangeBackground();

            SelectedAccentColor = "Green";
            _isChangeTheme = true; 

            Color? color = _Options.GetAccentColorByName("Green");
            // The arguments match the reset sliders. Hue is 210, and Saturation and Light at 50
            // map to 0 by (v - 50) / 50.
            elvezoTheme.Instance.UpdateTheme((Color)color, 210, 0, 0);
            SearchBarViewModel.Instance.ChangeSearchBlockBackground();
            WaveformViewModel.Instance.ChangeExtractChanButtonBackground();
            InfoStripViewModel.Instance.ChangeTimeForeground();
            QAPViewModel.Instance.ChangeSoloMuteForeground();

            IsAccentCustomColor = false;

            // Setting the meter and waveform names runs their setters, so the brushes and
            // waveforms are refreshed as part of the reset.
            SelectedMeterColor = "Green";
            IsMeterCustomColor = false;

            SelectedWaveformColor = "Green";
            IsWaveformCustomColor = false;

            IsMonochromeIcon = false;

            Utils.ShowInfoMessage(LogEventType.Status, "Reset Theme Completed:", "", 3000, false, true);
        }

    }
}
