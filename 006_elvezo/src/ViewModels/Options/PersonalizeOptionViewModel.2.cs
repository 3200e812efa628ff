/*
 * Binds the personalization page: colour, icon and alert-sound settings read and write fields of
 * the shared PersonalizeOption through ref, so each change lands in the stored options at once.
 * Colour changes fan out to the theme singleton and to the search bar, waveform, info strip and
 * QAP view models, guarded by _isChangeTheme so a reset can apply the theme in one call instead of
 * property by property. The constructor sets the alert-sound indices while isFirst is still true,
 * so their setters store the choice silently. Afterwards every index or volume change plays a
 * preview on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Windows.Input;
using Avalonia.Media;
using Avalonia.Threading;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Models;
using FluentAvalonia.UI.Controls;
using ReactiveUI;

namespace elvezo.ViewModels.Options;


public class PersonalizeOptionViewModel : ReactiveObject
{
    // Personalize Options Begin
    public static PersonalizeOptionViewModel Instance = null!;

    /// <summary>
    /// Captured once when the object is created; every bound property below reads and writes fields
    /// of this same options object.
    /// </summary>
    private Models.Options.PersonalizeOption _Options = elvezoOptions.Instance.PersonalizeOption;

    [Range(0, 360, ErrorMessage = "Values must be in range 0 - 360")]
    public int Hue
    {
        get => _Options.Hue;
        set
        {
            // Only stores the value; the background and theme follow when the slider is released,
            // through SliderPointerReleasedCommand calling ChangeBackground.
            this.RaiseAndSetIfChanged(ref _Options.Hue, value);
        }
    }

    [Range(0, 100, ErrorMessage = "Values must be in range 0 - 100")]
    public int Saturation
    {
        get => _Options.Saturation;
        set
        {
            this.RaiseAndSetIfChanged(ref _Options.Saturation, value);
        }
    }

    [Range(20, 80, ErrorMessage = "Values must be in range 20 - 80")]
    public int Light
    {
        get => _Options.Light;
        set
        {
            this.RaiseAndSetIfChanged(ref _Options.Light, value); ;
        }
    }

    private IBrush _BackgroundColor;
    public IBrush BackgroundColor
    {
        get => _BackgroundColor;
        set { this.RaiseAndSetIfChanged(ref _BackgroundColor, value); }
    }

    /// <summary>
    /// Builds the background brush from Hue with saturation and lightness fixed at 12, so only Hue
    /// affects it. When theme changes are allowed, Saturation (0–100) and Light (20–80) are mapped
    /// around 50 to a factor: Saturation 0 gives -1, 50 gives 0 and 100 gives 1, while Light 20
    /// gives -0.6 and Light 80 gives 0.6. The four tool view models are called only after these
    /// theme values are set.
    /// </summary>
    private void ChangeBackground()
    {        
        BackgroundColor = new SolidColorBrush((Color)FluentAvalonia.UI.Media.Color2.FromHSL(Hue, 12, 12), 1);

        if (_isChangeTheme)
        {
            Theme.Styling.elvezoTheme.Instance.Hue = Hue;
            Theme.Styling.elvezoTheme.Instance.Saturation = (Saturation - 50) / 50.0F;
            Theme.Styling.elvezoTheme.Instance.Light = (Light - 50) / 50.0F;
          
            Tools.SearchBarViewModel.Instance.ChangeSearchBlockBackground();
            Tools.WaveformViewModel.Instance.ChangeExtractChanButtonBackground();
            Tools.InfoStripViewModel.Instance.ChangeTimeForeground();
            Tools.QAPViewModel.Instance.ChangeSoloMuteForeground();
        }
    }

    /// <summary>
    /// A fresh copy on each read, so a binding can't alter the shared list in GeneralDataService.
    /// </summary>
    public List<string> AccentColorList => new(GeneralDataService.PersonalizeAccentMeterColorList);
    public string SelectedAccentColor
    {
        get { return _Options.AccentColorName; }
        set
        {
            this.RaiseAndSetIfChanged(ref _Options.AccentColorName, value);

            // The name "Custom" shows the custom-colour picker and any other name hides it. The
            // accent theme is pushed only while _isChangeTheme is true, which OnReset turns off
            // while it restores defaults.
            if (value == "Custom")
            {
                IsAccentCustomColor = true;
            }
            else
            {
                IsAccentCustomColor = false;
            }

            if (_isChangeTheme)
            {
                ChangeAccentTheme(value);
            }
        }
    }

    private bool _IsAccentCustomColor;
    public Color? AccentCustomColor
    {
        get
        {
            // Zero in the stored colour is treated as unset: the getter writes GreenColor into the
            // options before converting, so the first read can also change the stored value.
            if (_Options.AccentColor == 0)
            {
                _Options.AccentColor = GeneralDataService.GreenColor;
            }

            return Color.FromUInt32(_Options.AccentColor);
        }
        set
        {
            // The value must not be null, since .Value is read unconditionally. Unlike
            // SelectedAccentColor, this always updates the theme, whatever _isChangeTheme holds,
            // and it uses the currently selected name.
            this.RaiseAndSetIfChanged(ref _Options.AccentColor, value!.Value.ToUInt32());
            ChangeAccentTheme(SelectedAccentColor!);
        }
    }

    /// <summary>
    /// Resolves the name to a colour through the options and hands it to the theme; a null result
    /// is passed on as it is.
    /// </summary>
    private void ChangeAccentTheme(string value)
    {
        Color? color = _Options.GetAccentColorByName(value);
        Theme.Styling.elvezoTheme.Instance.CustomAccentColor = color;
    }

    public bool IsAccentCustomColor
    {
        get
        {
            // Reads as true whenever the stored name is "Custom" and forces the backing field to
            // match; for other names it returns whatever was last set.
            if (_Options.AccentColorName == "Custom")
            {
                _IsAccentCustomColor = true;
            }

            return _IsAccentCustomColor;
        }
        set { this.RaiseAndSetIfChanged(ref _IsAccentCustomColor, value); }
    }

    public List<string> MeterColorList => new(GeneralDataService.PersonalizeAccentMeterColorList);
    public string SelectedMeterColor
    {
        get { return _Options.MeterColorName; }
        set
        {
            this.RaiseAndSetIfChanged(ref _Options.MeterColorName, value);
    
            if (value == "Custom")
            {
                IsMeterCustomColor = true;
            }
            else
            {
                IsMeterCustomColor = false;
            }

            // The options-derived brush is fetched once for each of the three views: the waveform
            // play head, the QAP meters and the info strip meters.
            Tools.WaveformViewModel.Instance.PlayHeadColorBrush = _Options.GetMeterColorBrush();
            Tools.QAPViewModel.Instance.MeterColorBrush = _Options.GetMeterColorBrush();
            Tools.InfoStripViewModel.Instance.MeterColorBrush = _Options.GetMeterColorBrush();
        }
    }

    private bool _IsMeterCustomColor;
    public Color? MeterCustomColor
    {
        get
        {         
            return Color.FromUInt32(_Options.MeterColor);
        }
        set
        {
            this.RaiseAndSetIfChanged(ref _Options.MeterColor, value!.Value.ToUInt32());

            // Each view gets its own full-opacity brush built from the picked colour rather than
            // one from GetMeterColorBrush.
            Tools.WaveformViewModel.Instance.PlayHeadColorBrush = new SolidColorBrush(value!.Value, 1);
            Tools.QAPViewModel.Instance.MeterColorBrush = new SolidColorBrush(value!.Value, 1);
            Tools.InfoStripViewModel.Instance.MeterColorBrush = new SolidColorBrush(value!.Value, 1);
        }
    }

    public bool IsMeterCustomColor
    {
        get
        {
            if (_Options.MeterColorName == "Custom")
            {
                _IsMeterCustomColor = true;
            }

            return _IsMeterCustomColor;
        }
        set { this.RaiseAndSetIfChanged(ref _IsMeterCustomColor, value); }
    }

    public List<string> WaveformColorList => new(GeneralDataService.PersonalizeWaveformColorList);

    public string SelectedWaveformColor
    {
        get { return _Options.WaveformColorName; }
        set
        {
            this.RaiseAndSetIfChanged(ref _Options.WaveformColorName, value);

            if (value == "Custom")
            {
                IsWaveformCustomColor = true;
            }
            else
            {
                IsWaveformCustomColor = false;
            }

            // The redraw runs only when the results table holds sounds. Any exception from this
            // check or from the redraw is swallowed, so the new name stays stored even if the
            // waveform can't redraw.
            try
            {
                if (Documents.ResultsViewModel.Instance.SoundTable.Count > 0)
                {
                    Tools.WaveformViewModel.Instance.WaveformRedraw();
                }
            }
            catch (Exception)
            {
                // ignored
            }
        }
    }

    private bool _IsWaveformCustomColor;
    public Color? WaveformCustomColor
    {
        get
        {          
            return Color.FromUInt32(_Options.WaveformColor);
        }
        set
        {
            this.RaiseAndSetIfChanged(ref _Options.WaveformColor, value!.Value.ToUInt32());

            try
            {
                // The redraw is tried here without checking the results table, and its exceptions
                // are swallowed in the same way.
                Tools.WaveformViewModel.Instance.WaveformRedraw();
            }
            catch (Exception)
            {
                // ignored
            }
        }
    }

    public bool IsWaveformCustomColor
    {
        get
        {
            if (_Options.WaveformColorName == "Custom")
            {
                _IsWaveformCustomColor = true;
            }

            return _IsWaveformCustomColor;
        }
        set { this.RaiseAndSetIfChanged(ref _IsWaveformCustomColor, value); }
    }


    public bool IsMonochromeIcon
    {
        get => _Options.IsMonochromeIcons;
        set
        {
            this.RaiseAndSetIfChanged(ref _Options.IsMonochromeIcons, value);
        }
    }

    public bool IsSystemSoundActive
    {
        get => _Options.IsSystemSoundActive;
        set {
            this.RaiseAndSetIfChanged(ref _Options.IsSystemSoundActive, value);
        }
    }


    public bool IsDefaultNotifySound
    {
        get => _Options.IsDefaultNotifySound;
        set
        {
            this.RaiseAndSetIfChanged(ref _Options.IsDefaultNotifySound, value);
        }
    }

    private int _IdxInfoAlert;
    public int IdxInfoAlert
    {
        get => _IdxInfoAlert;
        set
        {
            // Stores the index, records it in the options for the Info slot, then previews that
            // sound by name, so the index must lie within AlertSoundList. The four setters that
            // follow work the same way for their own alert types.
            this.RaiseAndSetIfChanged(ref _IdxInfoAlert, value);
            _Options.SetAlertSound(value, (int)AlertSoundType.Info);
            TestBeepSound(_Options.AlertSoundList[value].Name);
        }
    }

    private int _IdxSuccessAlert;
    public int IdxSuccessAlert
    {
        get => _IdxSuccessAlert;
        set
        {
            this.RaiseAndSetIfChanged(ref _IdxSuccessAlert, value);
            _Options.SetAlertSound(value, (int)AlertSoundType.Success);
            TestBeepSound(_Options.AlertSoundList[value].Name);
        }
    }

    private int _IdxQuestionAlert;
    public int IdxQuestionAlert
    {
        get => _IdxQuestionAlert;
        set
        {
            this.RaiseAndSetIfChanged(ref _IdxQuestionAlert, value);
            _Options.SetAlertSound(value, (int)AlertSoundType.Question);
            TestBeepSound(_Options.AlertSoundList[value].Name);
        }
    }
    private int _IdxWarningAlert;
    public int IdxWarningAlert
    {
            get => _IdxWarningAlert;
            set
            {
                this.RaiseAndSetIfChanged(ref _IdxWarningAlert, value);
                _Options.SetAlertSound(value, (int)AlertSoundType.Warning);
                TestBeepSound(_Options.AlertSoundList[value].Name);
            }
        }

        private int _IdxErrorAlert;
        public int IdxErrorAlert
        {
            get => _IdxErrorAlert;
            set
            {
                this.RaiseAndSetIfChanged(ref _IdxErrorAlert, value);
                _Options.SetAlertSound(value, (int)AlertSoundType.Error);
                TestBeepSound(_Options.AlertSoundList[value].Name); 
            } 
        }

        public double Volume
        {
            get => _Options.Volume;
            set
            {
                this.RaiseAndSetIfChanged(ref _Options.Volume, value);
                // A volume change previews the Info alert, so the new level is heard at once.
                TestBeepSound(_Options.AlertSoundList[IdxInfoAlert].Name);
            }
        }

    public IList<string> AlertSounds
    {
        // Built anew on each read and in AlertSoundList order, so a position in this list is the
        // index the Idx properties use.
        get => _Options.AlertSoundList.Select(x => x.Name).ToList();
    }

    /// <summary>
    /// True only while the constructor runs, which keeps the saved indices from playing sounds as
    /// they are assigned.
    /// </summary>
    private bool isFirst = true;

    /// <summary>
    /// Queues playback on the UI thread without awaiting it, so the caller returns before the sound
    /// plays.
    /// </summary>
    public void TestBeepSound(string path)
    {
        if (!isFirst)
        {
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                BeepPlayer.Play(path);
            });
        }
    }

    /// <summary>
    /// When false, SelectedAccentColor and ChangeBackground only store values and skip pushing them
    /// to the theme and the tool views.
    /// </summary>
    private bool _isChangeTheme = true;
    // Personalize Options End:

    public PersonalizeOptionViewModel()
    {
        Instance = this;

        ResetCommand = ReactiveCommand.Create(OnReset);
        PlayCommand = ReactiveCommand.Create<AlertSoundType>(OnTestPlay);
        SliderPointerReleasedCommand = ReactiveCommand.Create(OnSlider_PointerReleased);
        // A colour picked in a custom-colour picker reaches the theme, the meters or the waveform.
        ChangeAccentCustomColorCommand = ReactiveCommand.Create<Color>(color => AccentCustomColor = color);
        ChangeMeterCustomColorCommand = ReactiveCommand.Create<Color>(color => MeterCustomColor = color);
        ChangeWaveformCustomColorCommand = ReactiveCommand.Create<Color>(color => WaveformCustomColor = color);
        // Applies the stored hue, and with _isChangeTheme true the theme, once at startup.
        ChangeBackground();

        // These run before isFirst is cleared. If they ran after it, each new instance would play
        // five alert sounds.
        IdxInfoAlert = _Options.GetAlertSoundIndex((int)AlertSoundType.Info);
        IdxSuccessAlert = _Options.GetAlertSoundIndex((int)AlertSoundType.Success);
        IdxQuestionAlert = _Options.GetAlertSoundIndex((int)AlertSoundType.Question);
        IdxWarningAlert = _Options.GetAlertSoundIndex((int)AlertSoundType.Warning);
        IdxErrorAlert = _Options.GetAlertSoundIndex((int)AlertSoundType.Error);

        isFirst = false;
    }

    private void OnSlider_PointerReleased()
    {
        ChangeBackground();

        return;
    }

    public ICommand ResetCommand { get; set; }

    public ICommand PlayCommand { get; set; }

    public ICommand SliderPointerReleasedCommand { get; }

    public ICommand ChangeAccentCustomColorCommand { get; }
    public ICommand ChangeMeterCustomColorCommand { get; }
    public ICommand ChangeWaveformCustomColorCommand { get; }

    /// <summary>
    /// Maps the alert type to its selected sound name; an unmatched type yields an empty name, and
    /// then nothing is played.
    /// </summary>
    private void OnTestPlay(AlertSoundType alertType)
    {
        string alertTest = alertType switch
        {
            AlertSoundType.Info => _Options.AlertSoundList[IdxInfoAlert].Name,
            AlertSoundType.Success => _Options.AlertSoundList[IdxSuccessAlert].Name,
            AlertSoundType.Warning => _Options.AlertSoundList[IdxWarningAlert].Name,
            AlertSoundType.Question => _Options.AlertSoundList[IdxQuestionAlert].Name,
            AlertSoundType.Error => _Options.AlertSoundList[IdxErrorAlert].Name,
            _ => "",
        };

        if (alertTest != null && alertTest != "")
        {
            TestBeepSound(alertTest);
        }
    }

    private async void OnReset()
    {
        // Pauses the main player before asking; any answer other than Primary returns with every
        // setting unchanged.
        MainWindowViewModel.Instance.soundPlayer.Pause();
        if (await Utils.ShowQuestion("Reset User Interface to Default Colors?", "") != ContentDialogResult.Primary) return;

        // Theme pushes are suspended while the defaults are written, then UpdateTheme applies them
        // in one call: hue 210 with saturation and light factors of 0, which match Saturation 50
        // and Light 50 through (50 - 50) / 50.
        _isChangeTheme = false;

        Hue = 210;
        Saturation = 50;
        Light = 50;
        SelectedAccentColor = "Green";
        // With _isChangeTheme false, this call only rebuilds the background brush.
        ChangeBackground();
        _isChangeTheme = true;

        Color? color = _Options.GetAccentColorByName("Green");
        
        Theme.Styling.elvezoTheme.Instance.UpdateTheme(color!.Value, 210, 0F, 0F);

        // The tool views are called after UpdateTheme, as in ChangeBackground.
        Tools.SearchBarViewModel.Instance.ChangeSearchBlockBackground();
        Tools.WaveformViewModel.Instance.ChangeExtractChanButtonBackground();
        Tools.InfoStripViewModel.Instance.ChangeTimeForeground();
        Tools.QAPViewModel.Instance.ChangeSoloMuteForeground();

        IsAccentCustomColor = false;

        // The meter and waveform setters propagate on their own: the meter brushes are reassigned,
        // and the waveform redraws if sounds are loaded.
        SelectedMeterColor = "Green";
        IsMeterCustomColor = false;

        SelectedWaveformColor ="Green";
        IsWaveformCustomColor = false;

        IsMonochromeIcon = false;

        Utils.ShowInfoMessage(LogEventType.Information, "Reset Theme Completed:", "", 3000);
    }
}
