/*
 * Drives a 16-channel monitoring panel. It keeps level values and column visibility, width and
 * opacity for 16 meters, one solo flag and one mute flag per channel, mono and stereo downmix
 * toggles, a mash toggle and the solo and mute label brushes. Setting a mute flag writes the
 * matching MainWindowViewModel ChanN value (0 when muted, 1 when unmuted), asks
 * SoundPlayer.UpdateMatrix to rebuild, dims or undims that channel in the waveform timeline and
 * forwards the state to the tag list or the tag model. Checking a solo flag clears the other solos
 * and their mutes, then mutes every other channel and records the soloed channel in
 * MainWindowViewModel.iSoloed. The constructor publishes itself as the static Instance and fills
 * the three 16-entry meter collections before any range setter can change them, and most playback
 * side effects are gated on MainWindowViewModel.bSearched.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Dock.Model.Mvvm.Controls;
using FluentAvalonia.UI.Media;
using ReactiveUI;
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace elvezo.ViewModels.Tools;
/// <summary>
/// Every property below stores its value through the inherited SetProperty. The setters with side
/// effects then act without checking whether the value changed, so assigning the same value again
/// repeats the audio and UI work.
/// </summary>
public class QAPViewModel : Tool
{
    /// <summary>
    /// Assigned in the constructor, so it refers to the most recently constructed instance and
    /// stays null until one exists.
    /// </summary>
    public static QAPViewModel Instance;
    /// <summary>
    /// The order matters. The commands exist before anything binds to them, and the brushes are
    /// computed from the original colors already set by field initializers. The Init methods append
    /// 16 entries each, so calling them a second time would leave 32 entries, and the range setters
    /// reach only the first 16.
    /// </summary>
    public QAPViewModel()
    {
        Instance = this;
        // new Action(SoloClear) selects the parameterless overload, which clears every solo, while
        // the int overload keeps one channel. MutesClear is private, so the command is how bound
        // UI reaches it directly.
        SoloClearFunc = ReactiveCommand.Create(new Action(SoloClear));
        MutesClearFunc = ReactiveCommand.Create(new Action(MutesClear));
        // Uses the saturation from the personalize options, so the first brushes already match the
        // current setting.
        ChangeSoloMuteForeground();
        // Visibility, opacity and width are filled in the same index order: index 0 is channel 1
        // and index 15 is channel 16.
        InitMeterVisible();
        InitMeterOpacity();
        InitMeterWidth();
    }

    /// <summary>
    /// SetHighlightChannel calls this with Invoke and no null check, so it must be assigned before
    /// any highlight. Its bool result is discarded there.
    /// </summary>
    public Func<bool>? SetQAPInfoDisplayVisible { get; set; }
    /// <summary>
    /// The QAPInfoDisplay setter keeps this equal to the last value assigned to that property.
    /// </summary>
    public string PrevSelName = "";

    /// <summary>
    /// Plain notifying flag that starts true. Nothing in this class reads it.
    /// </summary>
    private bool _IsVisibleSoloMute = true;
    public bool IsVisibleSoloMute
    {
        get { return _IsVisibleSoloMute; }
        set
        {
            SetProperty(ref _IsVisibleSoloMute, value);
        }
    }

    //---METER---
    double _Meter01 = -60, _Meter02 = -60, _Meter03 = -60, _Meter04 = -60, _Meter05 = -60, _Meter06 = -60, _Meter07 = -60, _Meter08 = -60;
    /// <summary>
    /// All sixteen backing fields start at -60 and are exposed unchanged as Meter01 to Meter16.
    /// This class never writes them after construction.
    /// </summary>
    double _Meter09 = -60, _Meter10 = -60, _Meter11 = -60, _Meter12 = -60, _Meter13 = -60, _Meter14 = -60, _Meter15 = -60, _Meter16 = -60;

    /// <summary>
    /// One flag per channel, filled by InitMeterVisible and edited by SetMeterVisibleRange through
    /// the indexer. The indexer replaces items in place, so each change raises its own collection
    /// notification.
    /// </summary>
    ObservableCollection<bool> _MeterVisibles = new ObservableCollection<bool>();
    /// <summary>
    /// One grid length per meter column. A 0-pixel entry leaves that column with no width.
    /// </summary>
    ObservableCollection<GridLength> _MeterWidth = new ObservableCollection<GridLength>();
    /// <summary>
    /// One opacity per meter. After InitMeterOpacity every entry is 1.
    /// </summary>
    ObservableCollection<double> _MeterOpacity = new ObservableCollection<double> { };

    /// <summary>
    /// Appends 16 entries: channels 1 to 8 visible and 9 to 16 hidden, so index 7 is true and index
    /// 8 is false. It never clears first, so it expects an empty collection.
    /// </summary>
    public void InitMeterVisible() 
    {
        for (int i = 0; i < 16; i++)
        {
            if (i < 8)
            {
                this.MeterVisibles.Add(true);
            }
            else
            {
                this.MeterVisibles.Add(false);
            }
        }
    }
    /// <summary>
    /// Appends 1, fully opaque, for each of the 16 channels.
    /// </summary>
    public void InitMeterOpacity()
    {
        for (int i = 0; i < 16; i++)
        {
            this.MeterOpacity.Add(1);
        }
    }
    /// <summary>
    /// Mirrors the visibility defaults. Channels 1 to 8 get 1 star each and so split the free width
    /// equally, while channels 9 to 16 get 0 pixels and take no space.
    /// </summary>
    public void InitMeterWidth()
    {
        for (int i = 0; i < 16; i++)
        {
            if (i < 8)
            {
                this.MeterWidth.Add(new GridLength(1, GridUnitType.Star));
            }
            else
            {
                this.MeterWidth.Add(new GridLength(0, GridUnitType.Pixel));
            }
        }
    }

    /// <summary>
    /// Channels are 1-based and inclusive, and the defaults cover all 16. Example: (true, 20, 10)
    /// clamps 20 to 16, swaps to the range 10..16 and sets indices 9 to 15. Out-of-range channel
    /// numbers never throw here, and any exception raised inside is only logged.
    /// </summary>
    public void SetMeterVisibleRange(bool isVisible, int startChannel = 1, int endChannel = 16)
    {
        try
        {
            // 입력 검증 및 조정
            startChannel = Math.Max(1, Math.Min(startChannel, 16));
            endChannel = Math.Max(1, Math.Min(endChannel, 16));

            // Swapping lets callers pass the range in either order. After it, startChannel is
            // never larger than endChannel.
            if (startChannel > endChannel)
            {
                int temp = endChannel;
                endChannel = startChannel;
                startChannel = temp;
            }

            // 지정된 범위의 채널만 설정
            for (int i = startChannel - 1; i < endChannel; i++)
            {
                // Still needed after clamping, because the MeterVisibles setter can install a
                // collection shorter than 16. Indices past its end are skipped silently.
                if (i >= 0 && i < this.MeterVisibles.Count)
                {
                    this.MeterVisibles[i] = isVisible;
                }
            }
        }
        catch (Exception ex)
        {
            // Only the message is logged and the caller gets no signal. Entries set before the
            // failure keep their new values.
            elvezo.Helper.Utils.DeepLogWrite($"SetMeterVisibleRange Error: {ex.Message}");
        }
    }

    /// <summary>
    /// Uses the same 1-based inclusive clamp and swap as the visibility setter, and stores the
    /// opacity value unchecked. Example: (0.4, 5, 5) changes only index 4.
    /// </summary>
    public void SetMeterOpacityRange(double opacity, int startChannel = 1, int endChannel = 16)
    {
        try
        {
            // 입력 검증 및 조정
            startChannel = Math.Max(1, Math.Min(startChannel, 16));
            endChannel = Math.Max(1, Math.Min(endChannel, 16));

            if (startChannel > endChannel)
            {
                int temp = endChannel;
                endChannel = startChannel;
                startChannel = temp;
            }

            // 지정된 범위의 채널만 설정
            for (int i = startChannel - 1; i < endChannel; i++)
            {
                // Skips indices past the current length, for example after MeterOpacity was
                // replaced by a shorter collection.
                if (i >= 0 && i < this.MeterOpacity.Count)
                {
                    this.MeterOpacity[i] = opacity;
                }
            }
        }
        catch (Exception ex)
        {
            // Logged and swallowed, like the other range setters.
            elvezo.Helper.Utils.DeepLogWrite($"SetMeterOpacityRange Error: {ex.Message}");
        }
    }

    /// <summary>
    /// Applies the same clamp and swap to column widths. Example: a 0-pixel GridLength with
    /// channels 9 and 16 collapses the upper eight columns, which is the layout InitMeterWidth
    /// produces.
    /// </summary>
    public void SetMeterWidthRange(GridLength width, int startChannel = 1, int endChannel = 16)
    {
        try
        {
            // 입력 검증 및 조정
            startChannel = Math.Max(1, Math.Min(startChannel, 16));
            endChannel = Math.Max(1, Math.Min(endChannel, 16));

            if (startChannel > endChannel)
            {
                int temp = endChannel;
                endChannel = startChannel;
                startChannel = temp;
            }

            // 지정된 범위의 채널만 설정
            for (int i = startChannel - 1; i < endChannel; i++)
            {
                if (i >= 0 && i < this.MeterWidth.Count)
                {
                    this.MeterWidth[i] = width;
                }
            }
        }
        catch (Exception ex)
        {
            elvezo.Helper.Utils.DeepLogWrite($"SetMeterWidthRange Error: {ex.Message}");
        }
    }

    /// <summary>
    /// Shows name in the info text, asks the waveform timeline to highlight channel, then calls the
    /// visibility callback. All three steps run unconditionally, and neither delegate is
    /// null-checked.
    /// </summary>
    public void SetHighlightChannel(string name, int channel)
    {
        // Through the QAPInfoDisplay setter this also copies name into PrevSelName.
        this.QAPInfoDisplay = name;
        // channel is passed through as given, with no range check here.
        WPFSoundVisualizationLib.WaveformTimelineViewModel.Instance.HighlightSelChannel.Invoke(channel);
        // Invoked for its effect only; the returned bool is ignored.
        SetQAPInfoDisplayVisible.Invoke();
    }
    /// <summary>
    /// Rebuilds both label brushes from the stored original colors. The default or selected state
    /// last chosen by QAPLabelColor is kept, while the saturation follows the current option value.
    /// </summary>
    public void ChangeSoloMuteForeground()
    {
        float saturationF = elvezo.Models.elvezoOptions.Instance.PersonalizeOption.GetSaturationF();

        // The second argument is the brush opacity, fixed at 1.
        this.SoloBtnTextColor = new SolidColorBrush(_SoloBtnTextOriginalColor.SaturatePercent(saturationF), 1);
        this.MuteBtnTextColor = new SolidColorBrush(_MuteBtnTextOriginalColor.SaturatePercent(saturationF), 1);
    }

    /// <summary>
    /// Meter01 to Meter16 are plain notifying values with no side effects; any level updates come
    /// from callers.
    /// </summary>
    public double Meter01
    {
        get { return _Meter01; }
        set
        {
            SetProperty(ref _Meter01, value);
        }
    }

    public double Meter02
    {
        get { return _Meter02; }
        set
        {
            SetProperty(ref _Meter02, value);
        }
    }

    public double Meter03
    {
        get { return _Meter03; }
        set
        {
            SetProperty(ref _Meter03, value);
        }
    }

    public double Meter04
    {
        get { return _Meter04; }
        set
        {
            SetProperty(ref _Meter04, value);
        }
    }

    public double Meter05
    {
        get { return _Meter05; }
        set
        {
            SetProperty(ref _Meter05, value);
        }
    }

    public double Meter06
    {
        get { return _Meter06; }
        set
        {
            SetProperty(ref _Meter06, value);
        }
    }

    public double Meter07
    {
        get { return _Meter07; }
        set
        {
            SetProperty(ref _Meter07, value);
        }
    }

    public double Meter08
    {
        get { return _Meter08; }
        set
        {
            SetProperty(ref _Meter08, value);
        }
    }

    public double Meter09
    {
        get { return _Meter09; }
        set
        {
            SetProperty(ref _Meter09, value);
        }
    }

    public double Meter10
    {
        get { return _Meter10; }
        set
        {
            SetProperty(ref _Meter10, value);
        }
    }

    public double Meter11
    {
        get { return _Meter11; }
        set
        {
            SetProperty(ref _Meter11, value);
        }
    }

    public double Meter12
    {
        get { return _Meter12; }
        set
        {
            SetProperty(ref _Meter12, value);
        }
    }

    public double Meter13
    {
        get { return _Meter13; }
        set
        {
            SetProperty(ref _Meter13, value);
        }
    }

    public double Meter14
    {
        get { return _Meter14; }
        set
        {
            SetProperty(ref _Meter14, value);
        }
    }

    public double Meter15
    {
        get { return _Meter15; }
        set
        {
            SetProperty(ref _Meter15, value);
        }
    }

    public double Meter16
    {
        get { return _Meter16; }
        set
        {
            SetProperty(ref _Meter16, value);
        }
    }

    /// <summary>
    /// Replacing the collection changes what the range setters and Init methods act on. The
    /// replacement is used as given, with no length check.
    /// </summary>
    public ObservableCollection<bool> MeterVisibles
    {
        get
        {
            return _MeterVisibles;
        }
        set
        {
            SetProperty(ref _MeterVisibles, value);
        }
    }

    /// <summary>
    /// Assigning a new collection drops the 16 defaults built by InitMeterWidth.
    /// </summary>
    public ObservableCollection<GridLength> MeterWidth
    {
        get
        {
            return _MeterWidth;
        }
        set
        {
            SetProperty(ref _MeterWidth, value);
        }
    }




    bool _radioSolo01;
    /// <summary>
    /// The setter calls a handler on every assignment: true runs Solo1_OnChecked and false runs
    /// Solo1_OnUnChecked. Because the unchecked handler clears all mutes, SoloClear assigning false
    /// to every other solo flag triggers that clearing once per flag.
    /// </summary>
    public bool radioSolo01
    {
        get { return _radioSolo01; }
        set
        {
            SetProperty(ref _radioSolo01, value);
            if (value == true)
            {
                Solo1_OnChecked();

            }
            else
            {
                Solo1_OnUnChecked();
            }
        }
    }

    bool _radioSolo02;
    /// <summary>
    /// Same pattern for channel 2. The fourteen solo flags below follow it with their own channel
    /// number.
    /// </summary>
    public bool radioSolo02
    {
        get { return _radioSolo02; }
        set
        {
            SetProperty(ref _radioSolo02, value);
            if (value == true)
            {
                Solo2_OnChecked();

            }
            else
            {
                Solo2_OnUnChecked();
            }
        }
    }

    bool _radioSolo03;
    public bool radioSolo03
    {
        get { return _radioSolo03; }
        set
        {
            SetProperty(ref _radioSolo03, value);
            if (value == true)
            {
                Solo3_OnChecked();
            }
            else
            {
                Solo3_OnUnChecked();
            }
        }
    }

    bool _radioSolo04;
    public bool radioSolo04
    {
        get { return _radioSolo04; }
        set
        {
            SetProperty(ref _radioSolo04, value);
            if (value == true)
            {
                Solo4_OnChecked();
            }
            else
            {
                Solo4_OnUnChecked();
            }
        }
    }

    bool _radioSolo05;
    public bool radioSolo05
    {
        get { return _radioSolo05; }
        set
        {
            SetProperty(ref _radioSolo05, value);
            if (value == true)
            {
                Solo5_OnChecked();
            }
            else
            {
                Solo5_OnUnChecked();
            }
        }
    }

    bool _radioSolo06;
    public bool radioSolo06
    {
        get { return _radioSolo06; }
        set
        {
            SetProperty(ref _radioSolo06, value);
            if (value == true)
            {
                Solo6_OnChecked();
            }
            else
            {
                Solo6_OnUnChecked();
            }
        }
    }

    bool _radioSolo07;
    public bool radioSolo07
    {
        get { return _radioSolo07; }
        set
        {
            SetProperty(ref _radioSolo07, value);
            if (value == true)
            {
                Solo7_OnChecked();
            }
            else
            {
                Solo7_OnUnChecked();
            }
        }
    }

    bool _radioSolo08;
    public bool radioSolo08
    {
        get { return _radioSolo08; }
        set
        {
            SetProperty(ref _radioSolo08, value);
            if (value == true)
            {
                Solo8_OnChecked();
            }
            else
            {
                Solo8_OnUnChecked();
            }
        }
    }

    bool _radioSolo09;
    /// <summary>
    /// Channels 9 to 16 behave the same even though their meters start hidden, because the solo and
    /// mute logic never looks at MeterVisibles.
    /// </summary>
    public bool radioSolo09
    {
        get { return _radioSolo09; }
        set
        {
            SetProperty(ref _radioSolo09, value);
            if (value == true)
            {
                Solo9_OnChecked();
            }
            else
            {
                Solo9_OnUnChecked();
            }
        }
    }

    bool _radioSolo10;
    public bool radioSolo10
    {
        get { return _radioSolo10; }
        set
        {
            SetProperty(ref _radioSolo10, value);
            if (value == true)
            {
                Solo10_OnChecked();
            }
            else
            {
                Solo10_OnUnChecked();
            }
        }
    }

    bool _radioSolo11;
    public bool radioSolo11
    {
        get { return _radioSolo11; }
        set
        {
            SetProperty(ref _radioSolo11, value);
            if (value == true)
            {
                Solo11_OnChecked();
            }
            else
            {
                Solo11_OnUnChecked();
            }
        }
    }

    bool _radioSolo12;
    public bool radioSolo12
    {
        get { return _radioSolo12; }
        set
        {
            SetProperty(ref _radioSolo12, value);
            if (value == true)
            {
                Solo12_OnChecked();
            }
            else
            {
                Solo12_OnUnChecked();
            }
        }
    }

    bool _radioSolo13;
    public bool radioSolo13
    {
        get { return _radioSolo13; }
        set
        {
            SetProperty(ref _radioSolo13, value);
            if (value == true)
            {
                Solo13_OnChecked();
            }
            else
            {
                Solo13_OnUnChecked();
            }
        }
    }

    bool _radioSolo14;
    public bool radioSolo14
    {
        get { return _radioSolo14; }
        set
        {
            SetProperty(ref _radioSolo14, value);
            if (value == true)
            {
                Solo14_OnChecked();
            }
            else
            {
                Solo14_OnUnChecked();
            }
        }
    }

    bool _radioSolo15;
    public bool radioSolo15
    {
        get { return _radioSolo15; }
        set
        {
            SetProperty(ref _radioSolo15, value);
            if (value == true)
            {
                Solo15_OnChecked();
            }
            else
            {
                Solo15_OnUnChecked();
            }
        }
    }

    bool _radioSolo16;
    public bool radioSolo16
    {
        get { return _radioSolo16; }
        set
        {
            SetProperty(ref _radioSolo16, value);
            if (value == true)
            {
                Solo16_OnChecked();
            }
            else
            {
                Solo16_OnUnChecked();
            }
        }
    }

    bool _chkMute01;
    /// <summary>
    /// True runs MuteChan1 and adds channel 1 to the timeline dim set; false runs UnMuteChan1 and
    /// removes it. SetProperty runs first, so when UnMuteChan1 calls bIsAnyChannelMuted, channel 1
    /// already counts as unmuted. Example: if only channel 1 was muted, clearing it makes that
    /// check false and the mute label returns to its default color.
    /// </summary>
    public bool chkMute01
    {
        get { return _chkMute01; }
        set
        {
            SetProperty(ref _chkMute01, value);
            if (value == true)
            {
                MuteChan1();
                WPFSoundVisualizationLib.WaveformTimelineViewModel.Instance.AddDimChannel.Invoke(1);
            }
            else
            {
                UnMuteChan1();
                WPFSoundVisualizationLib.WaveformTimelineViewModel.Instance.RemoveDimChannel.Invoke(1);
            }

            // The mute state goes to exactly one place: the tag list view model while the main
            // window is on the QTag tab, otherwise the main window's TagModel. Both receive the
            // 1-based channel number.
            if (MainWindowViewModel.Instance.TabState == Model.Enum.TabStateEnum.QTag)
                ViewModels.Documents.TaglistViewModel.Instance.UpdateTagListMuteState(1, value);
            else
                MainWindowViewModel.Instance.TagModel.SetMuteChan(1, value);
        }
    }

    bool _chkMute02;
    /// <summary>
    /// Channel 2 counterpart. Like every mute flag it also runs on a repeated false, which is why
    /// MutesClear only clears flags that are set.
    /// </summary>
    public bool chkMute02
    {
        get { return _chkMute02; }
        set
        {
            SetProperty(ref _chkMute02, value);
            if (value == true)
            {
                MuteChan2();
                WPFSoundVisualizationLib.WaveformTimelineViewModel.Instance.AddDimChannel.Invoke(2);
            }
            else
            {
                UnMuteChan2();
                WPFSoundVisualizationLib.WaveformTimelineViewModel.Instance.RemoveDimChannel.Invoke(2);
            }

            if (MainWindowViewModel.Instance.TabState == Model.Enum.TabStateEnum.QTag)
                ViewModels.Documents.TaglistViewModel.Instance.UpdateTagListMuteState(2, value);
            else
                MainWindowViewModel.Instance.TagModel.SetMuteChan(2, value);

        }
    }

    bool _chkMute03;
    public bool chkMute03
    {
        get { return _chkMute03; }
        set
        {
            SetProperty(ref _chkMute03, value);
            if (value == true)
            {
                MuteChan3();
                WPFSoundVisualizationLib.WaveformTimelineViewModel.Instance.AddDimChannel.Invoke(3);
            }
            else
            {
                UnMuteChan3();
                WPFSoundVisualizationLib.WaveformTimelineViewModel.Instance.RemoveDimChannel.Invoke(3);
            }

            if (MainWindowViewModel.Instance.TabState == Model.Enum.TabStateEnum.QTag)
                ViewModels.Documents.TaglistViewModel.Instance.UpdateTagListMuteState(3, value);
            else
                MainWindowViewModel.Instance.TagModel.SetMuteChan(3, value);

        }
    }

    bool _chkMute04;
    public bool chkMute04
    {
        get { return _chkMute04; }
        set
        {
            SetProperty(ref _chkMute04, value);
            if (value == true)
            {
                MuteChan4();
                WPFSoundVisualizationLib.WaveformTimelineViewModel.Instance.AddDimChannel.Invoke(4);
            }
            else
            {
                UnMuteChan4();
                WPFSoundVisualizationLib.WaveformTimelineViewModel.Instance.RemoveDimChannel.Invoke(4);
            }

            if (MainWindowViewModel.Instance.TabState == Model.Enum.TabStateEnum.QTag)
                ViewModels.Documents.TaglistViewModel.Instance.UpdateTagListMuteState(4, value);
            else
                MainWindowViewModel.Instance.TagModel.SetMuteChan(4, value);

        }
    }

    bool _chkMute05;
    public bool chkMute05
    {
        get { return _chkMute05; }
        set
        {
            SetProperty(ref _chkMute05, value);
            if (value == true)
            {
                MuteChan5();
                WPFSoundVisualizationLib.WaveformTimelineViewModel.Instance.AddDimChannel.Invoke(5);
            }
            else
            {
                UnMuteChan5();
                WPFSoundVisualizationLib.WaveformTimelineViewModel.Instance.RemoveDimChannel.Invoke(5);
            }

            if (MainWindowViewModel.Instance.TabState == Model.Enum.TabStateEnum.QTag)
                ViewModels.Documents.TaglistViewModel.Instance.UpdateTagListMuteState(5, value);
            else
                MainWindowViewModel.Instance.TagModel.SetMuteChan(5, value);

        }
    }

    bool _chkMute06;
    public bool chkMute06
    {
        get { return _chkMute06; }
        set
        {
            SetProperty(ref _chkMute06, value);
            if (value == true)
            {
                MuteChan6();
                WPFSoundVisualizationLib.WaveformTimelineViewModel.Instance.AddDimChannel.Invoke(6);
            }
            else
            {
                UnMuteChan6();
                WPFSoundVisualizationLib.WaveformTimelineViewModel.Instance.RemoveDimChannel.Invoke(6);
            }

            if (MainWindowViewModel.Instance.TabState == Model.Enum.TabStateEnum.QTag)
                ViewModels.Documents.TaglistViewModel.Instance.UpdateTagListMuteState(6, value);
            else
                MainWindowViewModel.Instance.TagModel.SetMuteChan(6, value);

        }
    }

    bool _chkMute07;
    public bool chkMute07
    {
        get { return _chkMute07; }
        set
        {
            SetProperty(ref _chkMute07, value);
            if (value == true)
            {
                MuteChan7();
                WPFSoundVisualizationLib.WaveformTimelineViewModel.Instance.AddDimChannel.Invoke(7);
            }
            else
            {
                UnMuteChan7();
                WPFSoundVisualizationLib.WaveformTimelineViewModel.Instance.RemoveDimChannel.Invoke(7);
            }

            if (MainWindowViewModel.Instance.TabState == Model.Enum.TabStateEnum.QTag)
                ViewModels.Documents.TaglistViewModel.Instance.UpdateTagListMuteState(7, value);
            else
                MainWindowViewModel.Instance.TagModel.SetMuteChan(7, value);

        }
    }

    bool _chkMute08;
    public bool chkMute08
    {
        get { return _chkMute08; }
        set
        {
            SetProperty(ref _chkMute08, value);
            if (value == true)
            {
                MuteChan8();
                WPFSoundVisualizationLib.WaveformTimelineViewModel.Instance.AddDimChannel.Invoke(8);
            }
            else
            {
                UnMuteChan8();
                WPFSoundVisualizationLib.WaveformTimelineViewModel.Instance.RemoveDimChannel.Invoke(8);
            }

            if (MainWindowViewModel.Instance.TabState == Model.Enum.TabStateEnum.QTag)
                ViewModels.Documents.TaglistViewModel.Instance.UpdateTagListMuteState(8, value);
            else
                MainWindowViewModel.Instance.TagModel.SetMuteChan(8, value);

        }
    }

    bool _chkMute09;
    /// <summary>
    /// While SoloChan9 runs, code sets this and the fourteen other non-soloed flags to true. The
    /// full mute path, including the timeline dimming and the tag update, therefore runs once per
    /// channel.
    /// </summary>
    public bool chkMute09
    {
        get { return _chkMute09; }
        set
        {
            SetProperty(ref _chkMute09, value);
            if (value == true)
            {
                MuteChan9();
                WPFSoundVisualizationLib.WaveformTimelineViewModel.Instance.AddDimChannel.Invoke(9);
            }
            else
            {
                UnMuteChan9();
                WPFSoundVisualizationLib.WaveformTimelineViewModel.Instance.RemoveDimChannel.Invoke(9);
            }

            if (MainWindowViewModel.Instance.TabState == Model.Enum.TabStateEnum.QTag)
                ViewModels.Documents.TaglistViewModel.Instance.UpdateTagListMuteState(9, value);
            else
                MainWindowViewModel.Instance.TagModel.SetMuteChan(9, value);

        }
    }

    bool _chkMute10;
    public bool chkMute10
    {
        get { return _chkMute10; }
        set
        {
            SetProperty(ref _chkMute10, value);
            if (value == true)
            {
                MuteChan10();
                WPFSoundVisualizationLib.WaveformTimelineViewModel.Instance.AddDimChannel.Invoke(10);
            }
            else
            {
                UnMuteChan10();
                WPFSoundVisualizationLib.WaveformTimelineViewModel.Instance.RemoveDimChannel.Invoke(10);
            }

            if (MainWindowViewModel.Instance.TabState == Model.Enum.TabStateEnum.QTag)
                ViewModels.Documents.TaglistViewModel.Instance.UpdateTagListMuteState(10, value);
            else
                MainWindowViewModel.Instance.TagModel.SetMuteChan(10, value);

        }
    }

    bool _chkMute11;
    public bool chkMute11
    {
        get { return _chkMute11; }
        set
        {
            SetProperty(ref _chkMute11, value);
            if (value == true)
            {
                MuteChan11();
                WPFSoundVisualizationLib.WaveformTimelineViewModel.Instance.AddDimChannel.Invoke(11);
            }
            else
            {
                UnMuteChan11();
                WPFSoundVisualizationLib.WaveformTimelineViewModel.Instance.RemoveDimChannel.Invoke(11);
            }

            if (MainWindowViewModel.Instance.TabState == Model.Enum.TabStateEnum.QTag)
                ViewModels.Documents.TaglistViewModel.Instance.UpdateTagListMuteState(11, value);
            else
                MainWindowViewModel.Instance.TagModel.SetMuteChan(11, value);

        }
    }

    bool _chkMute12;
    public bool chkMute12
    {
        get { return _chkMute12; }
        set
        {
            SetProperty(ref _chkMute12, value);
            if (value == true)
            {
                MuteChan12();
                WPFSoundVisualizationLib.WaveformTimelineViewModel.Instance.AddDimChannel.Invoke(12);
            }
            else
            {
                UnMuteChan12();
                WPFSoundVisualizationLib.WaveformTimelineViewModel.Instance.RemoveDimChannel.Invoke(12);
            }

            if (MainWindowViewModel.Instance.TabState == Model.Enum.TabStateEnum.QTag)
                ViewModels.Documents.TaglistViewModel.Instance.UpdateTagListMuteState(12, value);
            else
                MainWindowViewModel.Instance.TagModel.SetMuteChan(12, value);

        }
    }

    bool _chkMute13;
    public bool chkMute13
    {
        get { return _chkMute13; }
        set
        {
            SetProperty(ref _chkMute13, value);
            if (value == true)
            {
                MuteChan13();
                WPFSoundVisualizationLib.WaveformTimelineViewModel.Instance.AddDimChannel.Invoke(13);
            }
            else
            {
                UnMuteChan13();
                WPFSoundVisualizationLib.WaveformTimelineViewModel.Instance.RemoveDimChannel.Invoke(13);
            }

            if (MainWindowViewModel.Instance.TabState == Model.Enum.TabStateEnum.QTag)
                ViewModels.Documents.TaglistViewModel.Instance.UpdateTagListMuteState(13, value);
            else
                MainWindowViewModel.Instance.TagModel.SetMuteChan(13, value);

        }
    }

    bool _chkMute14;
    public bool chkMute14
    {
        get { return _chkMute14; }
        set
        {
            SetProperty(ref _chkMute14, value);
            if (value == true)
            {
                MuteChan14();
                WPFSoundVisualizationLib.WaveformTimelineViewModel.Instance.AddDimChannel.Invoke(14);
            }
            else
            {
                UnMuteChan14();
                WPFSoundVisualizationLib.WaveformTimelineViewModel.Instance.RemoveDimChannel.Invoke(14);
            }

            if (MainWindowViewModel.Instance.TabState == Model.Enum.TabStateEnum.QTag)
                ViewModels.Documents.TaglistViewModel.Instance.UpdateTagListMuteState(14, value);
            else
                MainWindowViewModel.Instance.TagModel.SetMuteChan(14, value);

        }
    }

    bool _chkMute15;
    public bool chkMute15
    {
        get { return _chkMute15; }
        set
        {
            SetProperty(ref _chkMute15, value);
            if (value == true)
            {
                MuteChan15();
                WPFSoundVisualizationLib.WaveformTimelineViewModel.Instance.AddDimChannel.Invoke(15);
            }
            else
            {
                UnMuteChan15();
                WPFSoundVisualizationLib.WaveformTimelineViewModel.Instance.RemoveDimChannel.Invoke(15);
            }

            if (MainWindowViewModel.Instance.TabState == Model.Enum.TabStateEnum.QTag)
                ViewModels.Documents.TaglistViewModel.Instance.UpdateTagListMuteState(15, value);
            else
                MainWindowViewModel.Instance.TagModel.SetMuteChan(15, value);

        }
    }

    bool _chkMute16;
    public bool chkMute16
    {
        get { return _chkMute16; }
        set
        {
            SetProperty(ref _chkMute16, value);
            if (value == true)
            {
                MuteChan16();
                WPFSoundVisualizationLib.WaveformTimelineViewModel.Instance.AddDimChannel.Invoke(16);
            }
            else
            {
                UnMuteChan16();
                WPFSoundVisualizationLib.WaveformTimelineViewModel.Instance.RemoveDimChannel.Invoke(16);
            }

            if (MainWindowViewModel.Instance.TabState == Model.Enum.TabStateEnum.QTag)
                ViewModels.Documents.TaglistViewModel.Instance.UpdateTagListMuteState(16, value);
            else
                MainWindowViewModel.Instance.TagModel.SetMuteChan(16, value);
        }
    }

    /// <summary>
    /// InitMeterOpacity fills this with 16 ones. The setter accepts a replacement of any length.
    /// </summary>
    public ObservableCollection<double> MeterOpacity
    {
        get
        {
            return _MeterOpacity;
        }
        set
        {
            SetProperty(ref _MeterOpacity, value);
        }
    }

    private string _QAPInfoDisplay = "";
    /// <summary>
    /// Assigning also overwrites PrevSelName, even when the text is unchanged.
    /// </summary>
    public string QAPInfoDisplay
    {
        get
        {
            return _QAPInfoDisplay;
        }
        set
        {
            SetProperty(ref _QAPInfoDisplay, value);
            this.PrevSelName = value;
        }
    }

    private bool _IsQAPInfoDisplayVisible = true;
    /// <summary>
    /// Plain flag that starts true. SetHighlightChannel does not set it; it calls the
    /// SetQAPInfoDisplayVisible callback instead.
    /// </summary>
    public bool IsQAPInfoDisplayVisible
    {
        get { return _IsQAPInfoDisplayVisible; }
        set
        {
            SetProperty(ref _IsQAPInfoDisplayVisible, value);
        }
    }

    /// <summary>
    /// Holds the unsaturated solo label color. QAPLabelColor replaces it with the default or
    /// selected color, and ChangeSoloMuteForeground reapplies saturation to whatever it holds.
    /// </summary>
    FluentAvalonia.UI.Media.Color2 _SoloBtnTextOriginalColor = FluentAvalonia.UI.Media.Color2.FromUInt((uint)elvezo.Model.GeneralDataService.SoloDefaultColor);
    /// <summary>
    /// Null until the constructor calls ChangeSoloMuteForeground.
    /// </summary>
    private IBrush? _SoloBtnTextColor;
    public IBrush? SoloBtnTextColor
    {
        get { return _SoloBtnTextColor; }
        set
        {
            SetProperty(ref _SoloBtnTextColor, value);
        }
    }

    /// <summary>
    /// Unsaturated mute label color, managed the same way by QAPLabelColor codes 1 to 3.
    /// </summary>
    FluentAvalonia.UI.Media.Color2 _MuteBtnTextOriginalColor = FluentAvalonia.UI.Media.Color2.FromUInt((uint)elvezo.Model.GeneralDataService.MuteDefaultColor);
    private IBrush? _MuteBtnTextColor;
    public IBrush? MuteBtnTextColor
    {
        get { return _MuteBtnTextColor; }
        set
        {
            SetProperty(ref _MuteBtnTextColor, value);
        }
    }

    private bool _IsDmixMono = false;
    /// <summary>
    /// Mono and stereo downmix are kept exclusive only while bSearched is true. Otherwise the flag
    /// is stored with no other effect.
    /// </summary>
    public bool IsDmixMono
    {
        get { return _IsDmixMono; }
        set
        {
            SetProperty(ref _IsDmixMono, value);
            if (value)
            {
                if (MainWindowViewModel.Instance.bSearched == true)
                {
                    // The matrix is rebuilt here before the stereo flag is cleared and before
                    // MainWindowViewModel.IsDmixMono is set. The IsDmixStereo setter then rebuilds
                    // again from its false branch.
                    elvezo.Services.SoundPlayer.Instance.UpdateMatrix("", null);
                    // Clearing stereo cannot loop back, because the IsDmixStereo false branch only
                    // rebuilds the matrix.
                    this.IsDmixStereo = false;
                    // Keeps the main window's copy of the mono state in step with this flag.
                    MainWindowViewModel.Instance.IsDmixMono = true;
                    Utils.SetMark("Mono DownMix Active!", true);
                }
            }
            else
            {
                // Turning mono off clears the main window copy before the matrix is rebuilt.
                if (MainWindowViewModel.Instance.bSearched == true)
                {
                    MainWindowViewModel.Instance.IsDmixMono = false;
                    elvezo.Services.SoundPlayer.Instance.UpdateMatrix("", null);
                }
            }
        }
    }

    private bool _IsDmixStereo = false;
    /// <summary>
    /// Turning stereo on sets IsDmixMono false, whose setter clears the main window's mono flag and
    /// rebuilds. This setter then shows its message and rebuilds once more.
    /// </summary>
    public bool IsDmixStereo
    {
        get { return _IsDmixStereo; }
        set
        {
            SetProperty(ref _IsDmixStereo, value);
            if (value)
            {
                if (MainWindowViewModel.Instance.bSearched == true)
                {
                    this.IsDmixMono = false;
                    Utils.SetMark("Stereo DownMix Active!", true);
                    elvezo.Services.SoundPlayer.Instance.UpdateMatrix("", null);
                }
            }
            else
            {
                if (MainWindowViewModel.Instance.bSearched == true)
                {
                    elvezo.Services.SoundPlayer.Instance.UpdateMatrix("", null);
                }
            }
        }
    }

    private bool _IsMashed = false;
    /// <summary>
    /// True shows the save buttons and relabels the first one as the mash action. False decides
    /// visibility from split files or the edited waveform but does not restore the first button's
    /// label. Both branches act only when bSearched is true.
    /// </summary>
    public bool IsMashed
    {
        get { return _IsMashed; }
        set
        {
            SetProperty(ref _IsMashed, value);
            if (value)
            {
                if (MainWindowViewModel.Instance.bSearched == true)
                {
                    WaveformViewModel.Instance.bShowSaveBtns = true;
                    // Requires saveBtns to hold at least one entry.
                    WaveformViewModel.Instance.saveBtns[0].strSaveName = "Mash & Replace";
                    // The shortcut text in the tooltip depends on IsMacOS.
                    WaveformViewModel.Instance.saveBtns[0].strSaveToolTip = elvezo.Helper.Utils.IsMacOS() ? "Mash & Replace (CMD+S)" : "Mash & Replace (Ctrl+S)";
                }
            }
            else
            {
                if (MainWindowViewModel.Instance.bSearched == true)
                {
                    // When mashing is turned off, split files keep the save buttons visible;
                    // otherwise they show only if the waveform has been edited.
                    if (elvezo.Services.SoundPlayer.Instance._IsSplitFiles == true)
                        WaveformViewModel.Instance.bShowSaveBtns = true;
                    else
                        WaveformViewModel.Instance.bShowSaveBtns = MainWindowViewModel.Instance.IsEditedWF;
                }
            }
        }
    }

    private bool _IsMashBtnVisible = false;
    /// <summary>
    /// Plain visibility flag with no side effects.
    /// </summary>
    public bool IsMashBtnVisible
    {
        get { return _IsMashBtnVisible; }
        set { SetProperty(ref _IsMashBtnVisible, value); }
    }

    private bool _IsMashBtnActive = true;
    /// <summary>
    /// The opacity is set before the flag is stored: 1.0 when active and 0.4 when inactive.
    /// </summary>
    public bool IsMashBtnActive
    {
        get { return _IsMashBtnActive; }
        set
        {
            if (value)
                MashBtnOpacity = 1.0f;
            else
                MashBtnOpacity = 0.4f;

            SetProperty(ref _IsMashBtnActive, value);
        }
    }

    /// <summary>
    /// A public field. Writing it directly skips change notification, which only MashBtnOpacity
    /// raises.
    /// </summary>
    public float _MashBtnOpacity = 1.0f;
    public float MashBtnOpacity
    {
        get { return _MashBtnOpacity; }
        set { SetProperty(ref _MashBtnOpacity, value); }
    }

    /// <summary>
    /// Read once from the personalize options when the object is created. Later option changes need
    /// an explicit assignment to MeterColorBrush.
    /// </summary>
    IBrush _MeterColorBrush = Models.elvezoOptions.Instance.PersonalizeOption.GetMeterColorBrush();
    public IBrush MeterColorBrush
    {
        get { return _MeterColorBrush; }
        set => SetProperty(ref _MeterColorBrush, value);
    }

    /// <summary>
    /// Created in the constructor, both wrap parameterless methods and ignore any command
    /// parameter.
    /// </summary>
    public ICommand SoloClearFunc { get; set; }
    public ICommand MutesClearFunc { get; set; }

    /// <summary>
    /// Does nothing unless bSearched is true, so the radio flag can be set without any solo taking
    /// effect. Otherwise it restores an extracted file first, clears the other solos, turns mono
    /// downmix off (only this channel's handler does that), unmutes channel 1 and applies the solo.
    /// </summary>
    private void Solo1_OnChecked()
    {
        if (MainWindowViewModel.Instance.bSearched == true)
        {
            if (WaveformViewModel.Instance.IsExtracted == true)
                MainWindowViewModel.Instance.RestoreExtractedFile();
            // Clears every other solo flag. This cascades through their unchecked handlers and
            // clears all mutes before SoloChan1 runs.
            SoloClear(1);
            this.IsDmixMono = false;
            // Makes sure the soloed channel itself is unmuted before the others are muted.
            chkMute01 = false;
            SoloChan1();
        }
    }
    /// <summary>
    /// Same sequence for channel 2 without the mono downmix reset. Channels 3 to 16 below follow
    /// this shorter form.
    /// </summary>
    private void Solo2_OnChecked()
    {
        if (MainWindowViewModel.Instance.bSearched == true)
        {
            if (WaveformViewModel.Instance.IsExtracted == true)
                MainWindowViewModel.Instance.RestoreExtractedFile();
            SoloClear(2);
            chkMute02 = false;
            SoloChan2();
        }
    }
    private void Solo3_OnChecked()
    {
        if (MainWindowViewModel.Instance.bSearched == true)
        {
            if (WaveformViewModel.Instance.IsExtracted == true)
                MainWindowViewModel.Instance.RestoreExtractedFile();
            SoloClear(3);
            chkMute03 = false;
            SoloChan3();
        }
    }
    private void Solo4_OnChecked()
    {
        if (MainWindowViewModel.Instance.bSearched == true)
        {
            if (WaveformViewModel.Instance.IsExtracted == true)
                MainWindowViewModel.Instance.RestoreExtractedFile();
            SoloClear(4);
            chkMute04 = false;
            SoloChan4();
        }
    }

    private void Solo5_OnChecked()
    {
        if (MainWindowViewModel.Instance.bSearched == true)
        {
            if (WaveformViewModel.Instance.IsExtracted == true)
                MainWindowViewModel.Instance.RestoreExtractedFile();
            SoloClear(5);
            chkMute05 = false;
            SoloChan5();
        }
    }
    private void Solo6_OnChecked()
    {
        if (MainWindowViewModel.Instance.bSearched == true)
        {
            if (WaveformViewModel.Instance.IsExtracted == true)
                MainWindowViewModel.Instance.RestoreExtractedFile();
            SoloClear(6);
            chkMute06 = false;
            SoloChan6();
        }
    }
    private void Solo7_OnChecked()
    {
        if (MainWindowViewModel.Instance.bSearched == true)
        {
            if (WaveformViewModel.Instance.IsExtracted == true)
                MainWindowViewModel.Instance.RestoreExtractedFile();
            SoloClear(7);
            chkMute07 = false;
            SoloChan7();
        }
    }
    private void Solo8_OnChecked()
    {
        if (MainWindowViewModel.Instance.bSearched == true)
        {
            if (WaveformViewModel.Instance.IsExtracted == true)
                MainWindowViewModel.Instance.RestoreExtractedFile();
            SoloClear(8);
            chkMute08 = false;
            SoloChan8();
        }
    }
    private void Solo9_OnChecked()
    {
        if (MainWindowViewModel.Instance.bSearched == true)
        {
            if (WaveformViewModel.Instance.IsExtracted == true)
                MainWindowViewModel.Instance.RestoreExtractedFile();
            SoloClear(9);
            chkMute09 = false;
            SoloChan9();
        }
    }
    private void Solo10_OnChecked()
    {
        if (MainWindowViewModel.Instance.bSearched == true)
        {
            if (WaveformViewModel.Instance.IsExtracted == true)
                MainWindowViewModel.Instance.RestoreExtractedFile();
            SoloClear(10);
            chkMute10 = false;
            SoloChan10();
        }
    }
    private void Solo11_OnChecked()
    {
        if (MainWindowViewModel.Instance.bSearched == true)
        {
            if (WaveformViewModel.Instance.IsExtracted == true)
                MainWindowViewModel.Instance.RestoreExtractedFile();
            SoloClear(11);
            chkMute11 = false;
            SoloChan11();
        }
    }
    private void Solo12_OnChecked()
    {
        if (MainWindowViewModel.Instance.bSearched == true)
        {
            if (WaveformViewModel.Instance.IsExtracted == true)
                MainWindowViewModel.Instance.RestoreExtractedFile();
            SoloClear(12);
            chkMute12 = false;
            SoloChan12();
        }
    }
    private void Solo13_OnChecked()
    {
        if (MainWindowViewModel.Instance.bSearched == true)
        {
            if (WaveformViewModel.Instance.IsExtracted == true)
                MainWindowViewModel.Instance.RestoreExtractedFile();
            SoloClear(13);
            chkMute13 = false;
            SoloChan13();
        }
    }
    private void Solo14_OnChecked()
    {
        if (MainWindowViewModel.Instance.bSearched == true)
        {
            if (WaveformViewModel.Instance.IsExtracted == true)
                MainWindowViewModel.Instance.RestoreExtractedFile();
            SoloClear(14);
            chkMute14 = false;
            SoloChan14();
        }
    }
    private void Solo15_OnChecked()
    {
        if (MainWindowViewModel.Instance.bSearched == true)
        {
            if (WaveformViewModel.Instance.IsExtracted == true)
                MainWindowViewModel.Instance.RestoreExtractedFile();
            SoloClear(15);
            chkMute15 = false;
            SoloChan15();
        }
    }
    /// <summary>
    /// Channel 16 follows the shorter form. SoloClear(16) runs here and again inside SoloChan16, so
    /// the cascade of unchecked handlers happens twice.
    /// </summary>
    private void Solo16_OnChecked()
    {
        if (MainWindowViewModel.Instance.bSearched == true)
        {
            if (WaveformViewModel.Instance.IsExtracted == true)
                MainWindowViewModel.Instance.RestoreExtractedFile();
            SoloClear(16);
            chkMute16 = false;
            SoloChan16();
        }
    }

    /// <summary>
    /// Runs on every false assignment, including those made by SoloClear. It resets iSoloed before
    /// MutesClear, so that MutesClear's QAPLabelColor(2) is not blocked by the solo guard.
    /// </summary>
    private void Solo1_OnUnChecked()
    {
        MainWindowViewModel.Instance.iSoloed = 0;
        MutesClear();
        QAPLabelColor(0);
    }

    /// <summary>
    /// Identical to channel 1. None of the unchecked handlers depend on which channel was released.
    /// </summary>
    private void Solo2_OnUnChecked()
    {
        MainWindowViewModel.Instance.iSoloed = 0;
        MutesClear();
        QAPLabelColor(0);
    }

    private void Solo3_OnUnChecked()
    {
        MainWindowViewModel.Instance.iSoloed = 0;
        MutesClear();
        QAPLabelColor(0);
    }

    private void Solo4_OnUnChecked()
    {
        MainWindowViewModel.Instance.iSoloed = 0;
        MutesClear();
        QAPLabelColor(0);
    }

    private void Solo5_OnUnChecked()
    {
        MainWindowViewModel.Instance.iSoloed = 0;
        MutesClear();
        QAPLabelColor(0);
    }

    private void Solo6_OnUnChecked()
    {
        MainWindowViewModel.Instance.iSoloed = 0;
        MutesClear();
        QAPLabelColor(0);
    }

    private void Solo7_OnUnChecked()
    {
        MainWindowViewModel.Instance.iSoloed = 0;
        MutesClear();
        QAPLabelColor(0);
    }

    private void Solo8_OnUnChecked()
    {
        MainWindowViewModel.Instance.iSoloed = 0;
        MutesClear();
        QAPLabelColor(0);
    }

    private void Solo9_OnUnChecked()
    {
        MainWindowViewModel.Instance.iSoloed = 0;
        MutesClear();
        QAPLabelColor(0);
    }

    private void Solo10_OnUnChecked()
    {
        MainWindowViewModel.Instance.iSoloed = 0;
        MutesClear();
        QAPLabelColor(0);
    }

    private void Solo11_OnUnChecked()
    {
        MainWindowViewModel.Instance.iSoloed = 0;
        MutesClear();
        QAPLabelColor(0);
    }

    private void Solo12_OnUnChecked()
    {
        MainWindowViewModel.Instance.iSoloed = 0;
        MutesClear();
        QAPLabelColor(0);
    }

    private void Solo13_OnUnChecked()
    {
        MainWindowViewModel.Instance.iSoloed = 0;
        MutesClear();
        QAPLabelColor(0);
    }

    private void Solo14_OnUnChecked()
    {
        MainWindowViewModel.Instance.iSoloed = 0;
        MutesClear();
        QAPLabelColor(0);
    }

    private void Solo15_OnUnChecked()
    {
        MainWindowViewModel.Instance.iSoloed = 0;
        MutesClear();
        QAPLabelColor(0);
    }

    private void Solo16_OnUnChecked()
    {
        MainWindowViewModel.Instance.iSoloed = 0;
        MutesClear();
        QAPLabelColor(0);
    }

    /// <summary>
    /// exptionIdx is the 1-based channel to keep; 0 or any value outside 1 to 16 clears all
    /// sixteen, as ResetQAP does with 0. Each false assignment fires that channel's unchecked
    /// handler. For SoloClear(5), MutesClear runs fifteen times inside the sequence and once more
    /// at the end.
    /// </summary>
    public void SoloClear(int exptionIdx)
    {
        // Reset first, so the QAPLabelColor calls triggered by the cascade are not filtered by the
        // solo guard.
        MainWindowViewModel.Instance.iSoloed = 0;
        if (exptionIdx != 1)
            radioSolo01 = false;
        if (exptionIdx != 2)
            radioSolo02 = false;
        if (exptionIdx != 3)
            radioSolo03 = false;
        if (exptionIdx != 4)
            radioSolo04 = false;
        if (exptionIdx != 5)
            radioSolo05 = false;
        if (exptionIdx != 6)
            radioSolo06 = false;
        if (exptionIdx != 7)
            radioSolo07 = false;
        if (exptionIdx != 8)
            radioSolo08 = false;
        if (exptionIdx != 9)
            radioSolo09 = false;
        if (exptionIdx != 10)
            radioSolo10 = false;
        if (exptionIdx != 11)
            radioSolo11 = false;
        if (exptionIdx != 12)
            radioSolo12 = false;
        if (exptionIdx != 13)
            radioSolo13 = false;
        if (exptionIdx != 14)
            radioSolo14 = false;
        if (exptionIdx != 15)
            radioSolo15 = false;
        if (exptionIdx != 16)
            radioSolo16 = false;

        // Runs even if no solo flag was set, so every mute is cleared and the mute label returns
        // to default.
        MutesClear();
        QAPLabelColor(0);
    }

    /// <summary>
    /// Clears all solos and mutes, then turns off mono, stereo and mash. Those three setters only
    /// touch playback and the save buttons when bSearched is true.
    /// </summary>
    public void ResetQAP()
    {
        SoloClear(0);
        // Called after mono, so if stereo was on its setter still rebuilds the matrix once more.
        this.IsDmixMono = false;
        this.IsDmixStereo = false;
        this.IsMashed = false;
    }

    /// <summary>
    /// Codes: 0 sets the default solo color; 1 sets the selected solo color plus the default mute
    /// color; 2 sets the default mute color; 3 sets the selected mute color. Any other code changes
    /// nothing. Each case stores the unsaturated color, so ChangeSoloMuteForeground can rebuild it
    /// later.
    /// </summary>
    public void QAPLabelColor(int color)
    {
        if (MainWindowViewModel.Instance.iSoloed != 0)
        {
            // 솔로 사용중 Mute는 변경하지 않음
            if ((color == 2) || (color == 3))
                return;
        }

        // Read on each call, so the brushes follow the current saturation option.
        float saturationF = elvezo.Models.elvezoOptions.Instance.PersonalizeOption.GetSaturationF();
        switch (color)
        {
            // Only the solo brush changes; the mute brush keeps its last state.
            case 0:
                _SoloBtnTextOriginalColor = FluentAvalonia.UI.Media.Color2.FromUInt((uint)elvezo.Model.GeneralDataService.SoloDefaultColor);
                this.SoloBtnTextColor = new SolidColorBrush(FluentAvalonia.UI.Media.Color2.FromUInt((uint)elvezo.Model.GeneralDataService.SoloDefaultColor).SaturatePercent(saturationF), 1);
                break;
            // Used at the end of the SoloChanN methods, after the other channels were muted with
            // code 3, to show the solo as selected and the mute label at default.
            case 1:
                _SoloBtnTextOriginalColor = FluentAvalonia.UI.Media.Color2.FromUInt((uint)elvezo.Model.GeneralDataService.SoloSelectedColor);
                _MuteBtnTextOriginalColor = FluentAvalonia.UI.Media.Color2.FromUInt((uint)elvezo.Model.GeneralDataService.MuteDefaultColor);

                this.SoloBtnTextColor = new SolidColorBrush(FluentAvalonia.UI.Media.Color2.FromUInt((uint)elvezo.Model.GeneralDataService.SoloSelectedColor).SaturatePercent(saturationF), 1);
                this.MuteBtnTextColor = new SolidColorBrush(FluentAvalonia.UI.Media.Color2.FromUInt((uint)elvezo.Model.GeneralDataService.MuteDefaultColor).SaturatePercent(saturationF), 1);
                break;
            case 2:
                _MuteBtnTextOriginalColor = FluentAvalonia.UI.Media.Color2.FromUInt((uint)elvezo.Model.GeneralDataService.MuteDefaultColor);
                this.MuteBtnTextColor = new SolidColorBrush(FluentAvalonia.UI.Media.Color2.FromUInt((uint)elvezo.Model.GeneralDataService.MuteDefaultColor).SaturatePercent(saturationF), 1);
                break;
            case 3:
                _MuteBtnTextOriginalColor = FluentAvalonia.UI.Media.Color2.FromUInt((uint)elvezo.Model.GeneralDataService.MuteSelectedColor);
                this.MuteBtnTextColor = new SolidColorBrush(FluentAvalonia.UI.Media.Color2.FromUInt((uint)elvezo.Model.GeneralDataService.MuteSelectedColor).SaturatePercent(saturationF), 1);
                break;
        }
    }

    /// <summary>
    /// Parameterless form bound to SoloClearFunc. It does not call MutesClear itself, but each
    /// false assignment fires an unchecked handler that does, so mutes are still cleared.
    /// </summary>
    public void SoloClear()
    {
        MainWindowViewModel.Instance.iSoloed = 0;
        radioSolo01 = false;
        radioSolo02 = false;
        radioSolo03 = false;
        radioSolo04 = false;
        radioSolo05 = false;
        radioSolo06 = false;
        radioSolo07 = false;
        radioSolo08 = false;
        radioSolo09 = false;
        radioSolo10 = false;
        radioSolo11 = false;
        radioSolo12 = false;
        radioSolo13 = false;
        radioSolo14 = false;
        radioSolo15 = false;
        radioSolo16 = false;
        QAPLabelColor(0);
    }
    /// <summary>
    /// Only flags that are currently set are assigned false. Channels already unmuted therefore
    /// skip UnMuteChanN, the timeline undim and the tag update, while each cleared flag still runs
    /// that full path once.
    /// </summary>
    private void MutesClear()
    {
        if (chkMute01)
            chkMute01 = false;
        if (chkMute02)
            chkMute02 = false;
        if (chkMute03)
            chkMute03 = false;
        if (chkMute04)
            chkMute04 = false;
        if (chkMute05)
            chkMute05 = false;
        if (chkMute06)
            chkMute06 = false;
        if (chkMute07)
            chkMute07 = false;
        if (chkMute08)
            chkMute08 = false;
        if (chkMute09)
            chkMute09 = false;
        if (chkMute10)
            chkMute10 = false;
        if (chkMute11)
            chkMute11 = false;
        if (chkMute12)
            chkMute12 = false;
        if (chkMute13)
            chkMute13 = false;
        if (chkMute14)
            chkMute14 = false;
        if (chkMute15)
            chkMute15 = false;
        if (chkMute16)
            chkMute16 = false;

        // Blocked by the solo guard when iSoloed is nonzero, for example when the mutes command
        // runs while a solo is active.
        QAPLabelColor(2);
        // Runs whatever the tab state, after the per-channel updates that went to the tag list or
        // to the tag model.
        MainWindowViewModel.Instance.TagModel.ClearMuteChans();
    }

    /* 1챈 솔로  */
    public void SoloChan1()
    {
        // When no waveform is extracted, this clears the other solos, mutes channels 2 to 16
        // through their flags and marks the solo selected. When IsExtracted is true the whole
        // block is skipped, and only the player matrix and iSoloed are updated below.
        if (WaveformViewModel.Instance.IsExtracted == false)
        {
            SoloClear(1);
            // Each assignment runs MuteChan for that channel, including its own UpdateMatrix call,
            // so fifteen rebuilds happen before the final one below.
            chkMute02 = true;
            chkMute03 = true;
            chkMute04 = true;
            chkMute05 = true;
            chkMute06 = true;
            chkMute07 = true;
            chkMute08 = true;
            chkMute09 = true;
            chkMute10 = true;
            chkMute11 = true;
            chkMute12 = true;
            chkMute13 = true;
            chkMute14 = true;
            chkMute15 = true;
            chkMute16 = true;
            // Runs while iSoloed is still 0 from SoloClear, so the guard does not filter it.
            QAPLabelColor(1);
        }

        // iSoloed is set only here, so the mute color calls above were not filtered. From now on
        // codes 2 and 3 are ignored until a solo is cleared.
        elvezo.Services.SoundPlayer.Instance.SoloMatrix(1);
        MainWindowViewModel.Instance.iSoloed = 1;
        elvezo.Services.SoundPlayer.Instance.UpdateMatrix("", null);
    }

    /* 2챈 솔로  */
    public void SoloChan2()
    {
        // Channel 2 version of SoloChan1, with the same extraction check around the clearing and
        // muting.
        if (WaveformViewModel.Instance.IsExtracted == false)
        {
            SoloClear(2);
            chkMute01 = true; chkMute03 = true; chkMute04 = true; chkMute05 = true;

            chkMute06 = true;
            chkMute07 = true;
            chkMute08 = true;
            chkMute09 = true;
            chkMute10 = true;
            chkMute11 = true;
            chkMute12 = true;
            chkMute13 = true;
            chkMute14 = true;
            chkMute15 = true;
            chkMute16 = true;

            QAPLabelColor(1);
        }

        elvezo.Services.SoundPlayer.Instance.SoloMatrix(2);
        MainWindowViewModel.Instance.iSoloed = 2;

        elvezo.Services.SoundPlayer.Instance.UpdateMatrix("", null);
    }

    /* 3챈 솔로  */
    public void SoloChan3()
    {
        // Channel 3 version; SoloClear is skipped when IsExtracted is true.
        if (WaveformViewModel.Instance.IsExtracted == false)
        {
            SoloClear(3);
            chkMute01 = true; chkMute02 = true; chkMute04 = true; chkMute05 = true;

            chkMute06 = true;
            chkMute07 = true;
            chkMute08 = true;
            chkMute09 = true;
            chkMute10 = true;
            chkMute11 = true;
            chkMute12 = true;
            chkMute13 = true;
            chkMute14 = true;
            chkMute15 = true;
            chkMute16 = true;

            QAPLabelColor(1);
        }

        elvezo.Services.SoundPlayer.Instance.SoloMatrix(3);
        MainWindowViewModel.Instance.iSoloed = 3;
        elvezo.Services.SoundPlayer.Instance.UpdateMatrix("", null);
    }

    /* 4챈 솔로 */
    public void SoloChan4()
    {
        // Channel 4 version, in the same form as channels 1 to 3.
        if (WaveformViewModel.Instance.IsExtracted == false)
        {
            SoloClear(4);
            chkMute01 = true; chkMute02 = true; chkMute03 = true; chkMute05 = true;

            chkMute06 = true;
            chkMute07 = true;
            chkMute08 = true;
            chkMute09 = true;
            chkMute10 = true;
            chkMute11 = true;
            chkMute12 = true;
            chkMute13 = true;
            chkMute14 = true;
            chkMute15 = true;
            chkMute16 = true;

            QAPLabelColor(1);
        }

        elvezo.Services.SoundPlayer.Instance.SoloMatrix(4);
        MainWindowViewModel.Instance.iSoloed = 4;
        elvezo.Services.SoundPlayer.Instance.UpdateMatrix("", null);
    }

    /* 5챈 솔로*/
    public void SoloChan5()
    {
        // Unlike SoloChan1 to 4, 7 and 8, this clears the other solos even when IsExtracted is
        // true. The muting block still depends on it.
        SoloClear(5);

        if (WaveformViewModel.Instance.IsExtracted == false)
        {
            chkMute01 = true; chkMute02 = true; chkMute03 = true; chkMute04 = true;

            chkMute06 = true;
            chkMute07 = true;
            chkMute08 = true;
            chkMute09 = true;
            chkMute10 = true;
            chkMute11 = true;
            chkMute12 = true;
            chkMute13 = true;
            chkMute14 = true;
            chkMute15 = true;
            chkMute16 = true;

            QAPLabelColor(1);
        }

        elvezo.Services.SoundPlayer.Instance.SoloMatrix(5);
        MainWindowViewModel.Instance.iSoloed = 5;
        elvezo.Services.SoundPlayer.Instance.UpdateMatrix("", null);
    }

    /* 6챈 솔로 */
    public void SoloChan6()
    {
        // Same order as SoloChan5, for channel 6.
        SoloClear(6);

        if (WaveformViewModel.Instance.IsExtracted == false)
        {
            chkMute01 = true; chkMute02 = true; chkMute03 = true; chkMute04 = true; chkMute05 = true;

            chkMute07 = true;
            chkMute08 = true;
            chkMute09 = true;
            chkMute10 = true;
            chkMute11 = true;
            chkMute12 = true;
            chkMute13 = true;
            chkMute14 = true;
            chkMute15 = true;
            chkMute16 = true;

            QAPLabelColor(1);
        }

        elvezo.Services.SoundPlayer.Instance.SoloMatrix(6);
        MainWindowViewModel.Instance.iSoloed = 6;
        elvezo.Services.SoundPlayer.Instance.UpdateMatrix("", null);
    }

    /* 7챈 솔로  */
    public void SoloChan7()
    {
        // Returns to the form where SoloClear runs only when IsExtracted is false.
        if (WaveformViewModel.Instance.IsExtracted == false)
        {
            SoloClear(7);
            chkMute01 = true;
            chkMute02 = true;
            chkMute03 = true;
            chkMute04 = true;
            chkMute05 = true;
            chkMute06 = true;

            chkMute08 = true;
            chkMute09 = true;
            chkMute10 = true;
            chkMute11 = true;
            chkMute12 = true;
            chkMute13 = true;
            chkMute14 = true;
            chkMute15 = true;
            chkMute16 = true;

            QAPLabelColor(1);
        }

        elvezo.Services.SoundPlayer.Instance.SoloMatrix(7);
        MainWindowViewModel.Instance.iSoloed = 7;
        elvezo.Services.SoundPlayer.Instance.UpdateMatrix("", null);
    }

    /* 8챈 솔로 */
    public void SoloChan8()
    {
        // Channel 8, in the same form as channel 7.
        if (WaveformViewModel.Instance.IsExtracted == false)
        {
            SoloClear(8);
            chkMute01 = true;
            chkMute02 = true;
            chkMute03 = true;
            chkMute04 = true;
            chkMute05 = true;
            chkMute06 = true;
            chkMute07 = true;

            chkMute09 = true;
            chkMute10 = true;
            chkMute11 = true;
            chkMute12 = true;
            chkMute13 = true;
            chkMute14 = true;
            chkMute15 = true;
            chkMute16 = true;

            QAPLabelColor(1);
        }
        elvezo.Services.SoundPlayer.Instance.SoloMatrix(8);
        MainWindowViewModel.Instance.iSoloed = 8;
        elvezo.Services.SoundPlayer.Instance.UpdateMatrix("", null);
    }

    /* 9챈 솔로 */
    public void SoloChan9()
    {
        // Clears before the extraction check, like channels 5, 6 and 10 to 16.
        SoloClear(9);

        if (WaveformViewModel.Instance.IsExtracted == false)
        {
            chkMute01 = true;
            chkMute02 = true;
            chkMute03 = true;
            chkMute04 = true;
            chkMute05 = true;
            chkMute06 = true;
            chkMute07 = true;
            chkMute08 = true;

            chkMute10 = true;
            chkMute11 = true;
            chkMute12 = true;
            chkMute13 = true;
            chkMute14 = true;
            chkMute15 = true;
            chkMute16 = true;

            QAPLabelColor(1);
        }

        elvezo.Services.SoundPlayer.Instance.SoloMatrix(9);
        MainWindowViewModel.Instance.iSoloed = 9;
        elvezo.Services.SoundPlayer.Instance.UpdateMatrix("", null);
    }

    /* 10챈 솔로 */
    public void SoloChan10()
    {
        SoloClear(10);

        if (WaveformViewModel.Instance.IsExtracted == false)
        {
            chkMute01 = true;
            chkMute02 = true;
            chkMute03 = true;
            chkMute04 = true;
            chkMute05 = true;
            chkMute06 = true;
            chkMute07 = true;
            chkMute08 = true;
            chkMute09 = true;

            chkMute11 = true;
            chkMute12 = true;
            chkMute13 = true;
            chkMute14 = true;
            chkMute15 = true;
            chkMute16 = true;

            QAPLabelColor(1);
        }
        elvezo.Services.SoundPlayer.Instance.SoloMatrix(10);
        MainWindowViewModel.Instance.iSoloed = 10;
        elvezo.Services.SoundPlayer.Instance.UpdateMatrix("", null);
    }

    /* 11챈 솔로 */
    public void SoloChan11()
    {
        SoloClear(11);

        if (WaveformViewModel.Instance.IsExtracted == false)
        {
            chkMute01 = true;
            chkMute02 = true;
            chkMute03 = true;
            chkMute04 = true;
            chkMute05 = true;
            chkMute06 = true;
            chkMute07 = true;
            chkMute08 = true;
            chkMute09 = true;
            chkMute10 = true;

            chkMute12 = true;
            chkMute13 = true;
            chkMute14 = true;
            chkMute15 = true;
            chkMute16 = true;

            QAPLabelColor(1);
        }
        elvezo.Services.SoundPlayer.Instance.SoloMatrix(11);
        MainWindowViewModel.Instance.iSoloed = 11;
        elvezo.Services.SoundPlayer.Instance.UpdateMatrix("", null);
    }

    /* 12챈 솔로 */
    public void SoloChan12()
    {
        SoloClear(12);

        if (WaveformViewModel.Instance.IsExtracted == false)
        {
            chkMute01 = true;
            chkMute02 = true;
            chkMute03 = true;
            chkMute04 = true;
            chkMute05 = true;
            chkMute06 = true;
            chkMute07 = true;
            chkMute08 = true;
            chkMute09 = true;
            chkMute10 = true;
            chkMute11 = true;

            chkMute13 = true;
            chkMute14 = true;
            chkMute15 = true;
            chkMute16 = true;

            QAPLabelColor(1);
        }

        elvezo.Services.SoundPlayer.Instance.SoloMatrix(12);
        MainWindowViewModel.Instance.iSoloed = 12;
        elvezo.Services.SoundPlayer.Instance.UpdateMatrix("", null);
    }

    /* 13챈 솔로 */
    public void SoloChan13()
    {
        SoloClear(13);

        if (WaveformViewModel.Instance.IsExtracted == false)
        {
            chkMute01 = true;
            chkMute02 = true;
            chkMute03 = true;
            chkMute04 = true;
            chkMute05 = true;
            chkMute06 = true;
            chkMute07 = true;
            chkMute08 = true;
            chkMute09 = true;
            chkMute10 = true;
            chkMute11 = true;
            chkMute12 = true;

            chkMute14 = true;
            chkMute15 = true;
            chkMute16 = true;

            QAPLabelColor(1);
        }
        elvezo.Services.SoundPlayer.Instance.SoloMatrix(13);
        MainWindowViewModel.Instance.iSoloed = 13;
        elvezo.Services.SoundPlayer.Instance.UpdateMatrix("", null);
    }

    /* 14챈 솔로 */
    public void SoloChan14()
    {
        SoloClear(14);

        if (WaveformViewModel.Instance.IsExtracted == false)
        {
            chkMute01 = true;
            chkMute02 = true;
            chkMute03 = true;
            chkMute04 = true;
            chkMute05 = true;
            chkMute06 = true;
            chkMute07 = true;
            chkMute08 = true;
            chkMute09 = true;
            chkMute10 = true;
            chkMute11 = true;
            chkMute12 = true;
            chkMute13 = true;

            chkMute15 = true;
            chkMute16 = true;

            QAPLabelColor(1);
        }

        elvezo.Services.SoundPlayer.Instance.SoloMatrix(14);
        MainWindowViewModel.Instance.iSoloed = 14;

        elvezo.Services.SoundPlayer.Instance.UpdateMatrix("", null);
    }

    /* 15챈 솔로  */
    public void SoloChan15()
    {
        SoloClear(15);

        if (WaveformViewModel.Instance.IsExtracted == false)
        {
            chkMute01 = true;
            chkMute02 = true;
            chkMute03 = true;
            chkMute04 = true;
            chkMute05 = true;
            chkMute06 = true;
            chkMute07 = true;
            chkMute08 = true;
            chkMute09 = true;
            chkMute10 = true;
            chkMute11 = true;
            chkMute12 = true;
            chkMute13 = true;
            chkMute14 = true;

            chkMute16 = true;

            QAPLabelColor(1);
        }
        elvezo.Services.SoundPlayer.Instance.SoloMatrix(15);
        MainWindowViewModel.Instance.iSoloed = 15;
        elvezo.Services.SoundPlayer.Instance.UpdateMatrix("", null);
    }

    /* 16챈 솔로*/
    public void SoloChan16()
    {
        // Clears unconditionally and then mutes the fifteen lower channels when nothing is
        // extracted.
        SoloClear(16);
        if (WaveformViewModel.Instance.IsExtracted == false)
        {
            chkMute01 = true;
            chkMute02 = true;
            chkMute03 = true;
            chkMute04 = true;
            chkMute05 = true;
            chkMute06 = true;
            chkMute07 = true;
            chkMute08 = true;
            chkMute09 = true;
            chkMute10 = true;
            chkMute11 = true;
            chkMute12 = true;
            chkMute13 = true;
            chkMute14 = true;
            chkMute15 = true;

            QAPLabelColor(1);
        }

        elvezo.Services.SoundPlayer.Instance.SoloMatrix(16);
        MainWindowViewModel.Instance.iSoloed = 16;

        elvezo.Services.SoundPlayer.Instance.UpdateMatrix("", null);
    }


    // 1번 채널을  mute    //////////////////////////////////////////////////////////////////////////
    public void MuteChan1()
    {
        // Called from the chkMute01 setter. Calling it directly changes Chan1 and the player
        // matrix but not the flag, the timeline dimming or the tag state.
        MainWindowViewModel.Instance.Chan1 = 0;
        elvezo.Services.SoundPlayer.Instance.UpdateMatrix("", null);
        // Ignored while a solo is recorded in iSoloed.
        QAPLabelColor(3);

    }

    // 2번 채널을  mute
    public void MuteChan2()
    {
        MainWindowViewModel.Instance.Chan2 = 0;
        elvezo.Services.SoundPlayer.Instance.UpdateMatrix("", null);
        QAPLabelColor(3);

    }

    // 3번 채널을  mute
    public void MuteChan3()
    {
        MainWindowViewModel.Instance.Chan3 = 0;
        elvezo.Services.SoundPlayer.Instance.UpdateMatrix("", null);
        QAPLabelColor(3);

    }

    // 4번 채널을  mute
    public void MuteChan4()
    {
        MainWindowViewModel.Instance.Chan4 = 0;
        elvezo.Services.SoundPlayer.Instance.UpdateMatrix("", null);
        QAPLabelColor(3);

    }

    // 5번 채널을  mute
    public void MuteChan5()
    {
        MainWindowViewModel.Instance.Chan5 = 0;
        elvezo.Services.SoundPlayer.Instance.UpdateMatrix("", null);
        QAPLabelColor(3);

    }

    // 6번 채널을  mute
    public void MuteChan6()
    {
        MainWindowViewModel.Instance.Chan6 = 0;
        elvezo.Services.SoundPlayer.Instance.UpdateMatrix("", null);
        QAPLabelColor(3);

    }

    // 7번 채널을  mute
    public void MuteChan7()
    {
        MainWindowViewModel.Instance.Chan7 = 0;
        elvezo.Services.SoundPlayer.Instance.UpdateMatrix("", null);
        QAPLabelColor(3);

    }

    // 8번 채널을  mute
    public void MuteChan8()
    {
        MainWindowViewModel.Instance.Chan8 = 0;
        elvezo.Services.SoundPlayer.Instance.UpdateMatrix("", null);
        QAPLabelColor(3);

    }

    // 9번 채널을  mute
    public void MuteChan9()
    {
        MainWindowViewModel.Instance.Chan9 = 0;
        elvezo.Services.SoundPlayer.Instance.UpdateMatrix("", null);
        QAPLabelColor(3);

    }

    // 10번 채널을  mute
    public void MuteChan10()
    {
        MainWindowViewModel.Instance.Chan10 = 0;
        elvezo.Services.SoundPlayer.Instance.UpdateMatrix("", null);
        QAPLabelColor(3);

    }

    // 11번 채널을  mute
    public void MuteChan11()
    {
        MainWindowViewModel.Instance.Chan11 = 0;
        elvezo.Services.SoundPlayer.Instance.UpdateMatrix("", null);
        QAPLabelColor(3);

    }

    // 12번 채널을  mute
    public void MuteChan12()
    {
        MainWindowViewModel.Instance.Chan12 = 0;
        elvezo.Services.SoundPlayer.Instance.UpdateMatrix("", null);
        QAPLabelColor(3);

    }

    // 13번 채널을  mute
    public void MuteChan13()
    {
        MainWindowViewModel.Instance.Chan13 = 0;
        elvezo.Services.SoundPlayer.Instance.UpdateMatrix("", null);
        QAPLabelColor(3);

    }

    // 14번 채널을  mute
    public void MuteChan14()
    {
        MainWindowViewModel.Instance.Chan14 = 0;
        elvezo.Services.SoundPlayer.Instance.UpdateMatrix("", null);
        QAPLabelColor(3);

    }

    // 15번 채널을  mute
    public void MuteChan15()
    {
        MainWindowViewModel.Instance.Chan15 = 0;
        elvezo.Services.SoundPlayer.Instance.UpdateMatrix("", null);
        QAPLabelColor(3);

    }

    // 16번 채널을  mute
    public void MuteChan16()
    {
        MainWindowViewModel.Instance.Chan16 = 0;
        elvezo.Services.SoundPlayer.Instance.UpdateMatrix("", null);
        QAPLabelColor(3);

    }

    // 1번 채널을  unmute    //////////////////////////////////////////////////////////////////////////
    public void UnMuteChan1()
    {
        // Sets Chan1 back to 1 and rebuilds through AnyChannel_UnChecked, then picks the mute
        // label color from the remaining flags. Both color codes are ignored while soloed.
        MainWindowViewModel.Instance.Chan1 = 1;
        AnyChannel_UnChecked(1);

        // Example: with channels 2 and 5 muted, unmuting 5 leaves chkMute02 set, so the label
        // stays on the selected mute color.
        if (bIsAnyChannelMuted())
            QAPLabelColor(3);
        else
            QAPLabelColor(2);
    }

    // 2번 채널을  unmute
    public void UnMuteChan2()
    {
        MainWindowViewModel.Instance.Chan2 = 1;
        AnyChannel_UnChecked(2);

        if (bIsAnyChannelMuted())
            QAPLabelColor(3);
        else
            QAPLabelColor(2);
    }

    // 3번 채널을  unmute
    public void UnMuteChan3()
    {
        MainWindowViewModel.Instance.Chan3 = 1;
        AnyChannel_UnChecked(3);

        if (bIsAnyChannelMuted())
            QAPLabelColor(3);

        else
            QAPLabelColor(2);
    }

    // 4번 채널을  unmute
    public void UnMuteChan4()
    {
        MainWindowViewModel.Instance.Chan4 = 1;
        AnyChannel_UnChecked(4);

        if (bIsAnyChannelMuted())
            QAPLabelColor(3);
        else
            QAPLabelColor(2);
    }

    // 5번 채널을  unmute
    public void UnMuteChan5()
    {
        MainWindowViewModel.Instance.Chan5 = 1;
        AnyChannel_UnChecked(5);

        if (bIsAnyChannelMuted())
            QAPLabelColor(3);

        else
            QAPLabelColor(2);
    }

    // 6번 채널을  unmute
    public void UnMuteChan6()
    {
        MainWindowViewModel.Instance.Chan6 = 1;
        AnyChannel_UnChecked(6);

        if (bIsAnyChannelMuted())
            QAPLabelColor(3);
        else
            QAPLabelColor(2);
    }

    // 7번 채널을  unmute
    public void UnMuteChan7()
    {
        MainWindowViewModel.Instance.Chan7 = 1;
        AnyChannel_UnChecked(7);

        if (bIsAnyChannelMuted())
            QAPLabelColor(3);
        else
            QAPLabelColor(2);
    }

    // 8번 채널을  unmute
    public void UnMuteChan8()
    {
        MainWindowViewModel.Instance.Chan8 = 1;
        AnyChannel_UnChecked(8);

        if (bIsAnyChannelMuted())
            QAPLabelColor(3);

        else
            QAPLabelColor(2);
    }

    // 9번 채널을  unmute
    public void UnMuteChan9()
    {
        MainWindowViewModel.Instance.Chan9 = 1;
        AnyChannel_UnChecked(9);

        if (bIsAnyChannelMuted())
            QAPLabelColor(3);

        else
            QAPLabelColor(2);
    }

    // 10번 채널을  unmute
    public void UnMuteChan10()
    {
        MainWindowViewModel.Instance.Chan10 = 1;
        AnyChannel_UnChecked(10);

        if (bIsAnyChannelMuted())
            QAPLabelColor(3);

        else
            QAPLabelColor(2);
    }

    // 11번 채널을  unmute
    public void UnMuteChan11()
    {
        MainWindowViewModel.Instance.Chan11 = 1;
        AnyChannel_UnChecked(11);

        if (bIsAnyChannelMuted())
            QAPLabelColor(3);

        else
            QAPLabelColor(2);
    }

    // 12번 채널을  unmute
    public void UnMuteChan12()
    {
        MainWindowViewModel.Instance.Chan12 = 1;
        AnyChannel_UnChecked(12);

        if (bIsAnyChannelMuted())
            QAPLabelColor(3);

        else
            QAPLabelColor(2);
    }

    // 13번 채널을  unmute
    public void UnMuteChan13()
    {
        MainWindowViewModel.Instance.Chan13 = 1;
        AnyChannel_UnChecked(13);

        if (bIsAnyChannelMuted())
            QAPLabelColor(3);

        else
            QAPLabelColor(2);
    }

    // 14번 채널을  unmute
    public void UnMuteChan14()
    {
        MainWindowViewModel.Instance.Chan14 = 1;
        AnyChannel_UnChecked(14);

        if (bIsAnyChannelMuted())
            QAPLabelColor(3);

        else
            QAPLabelColor(2);
    }

    // 15번 채널을  unmute
    public void UnMuteChan15()
    {
        MainWindowViewModel.Instance.Chan15 = 1;
        AnyChannel_UnChecked(15);

        if (bIsAnyChannelMuted())
            QAPLabelColor(3);

        else
            QAPLabelColor(2);
    }

    // 16번 채널을  unmute
    public void UnMuteChan16()
    {
        MainWindowViewModel.Instance.Chan16 = 1;
        AnyChannel_UnChecked(16);

        if (bIsAnyChannelMuted())
            QAPLabelColor(3);

        else
            QAPLabelColor(2);
    }

    // 채널이  mute 중인지확인한다
    private bool bIsAnyChannelMuted()
    {
        // Reads the sixteen backing flags. The UnMuteChanN methods call it after their own flag
        // has already been cleared.
        if (chkMute01 || chkMute02 || chkMute03 || chkMute04 || chkMute05 || chkMute06 || chkMute07 || chkMute08 || chkMute09 || chkMute10
        || chkMute11 || chkMute12 || chkMute13 || chkMute14 || chkMute15 || chkMute16)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// exceptionIdx is not used; the method only rebuilds the matrix.
    /// </summary>
    private void AnyChannel_UnChecked(int exceptionIdx)
    {
        elvezo.Services.SoundPlayer.Instance.UpdateMatrix("", null);
    }

    /*
     * DownMix 상태를 리턴한다.
     * DownMix 상황별로 다른 기능을 지원해야하기 때문에
     * 호출함수에서 받을 리턴데이타를 설정한다.
     */
    public int getDownMix()
    {
        // None DownMix
        if (this.IsDmixMono == false && this.IsDmixStereo == false && WaveformViewModel.Instance.IsExtracted == false)
            return 0;

        // Reached only when at least one of mono, stereo or extracted is set. Mono or an extracted
        // waveform returns 1 and wins over stereo, so stereo on with an extracted waveform still
        // returns 1.
        if (this.IsDmixMono == true || WaveformViewModel.Instance.IsExtracted == true)
            return 1;

        // Reached only when stereo is the sole setting on, so it returns 2.
        if (this.IsDmixStereo == true)
            return 2;

        return 0;
    }

}
