/*
 * Holds the state behind a 16-channel panel of solo radios, mute boxes, faders and level meters,
 * and pushes each change out to shared singletons: MainWindowViewModel for per-channel values and
 * the soloed index, SoundPlayer for its matrix, WaveformTimelineViewModel for dimmed and
 * highlighted channels, and the tag list or tag model for mute state. Control flows from a bound
 * property setter into a handler. A solo radio calls its OnChecked or OnUnChecked method, which
 * clears the other solos and mutes every other channel through the mute setters. Each mute setter
 * calls MuteChanN or UnMuteChanN and recolours the labels through QAPLabelColor. The setters run
 * their hooks after SetProperty whether or not the value changed, so one write can cascade into
 * many calls, and the order of those calls decides the final label colours and soloed index.
 * Downmix and mash flags only reach other objects once MainWindowViewModel.bSearched is true, and
 * getDownMix turns the flags into a code of 0, 1 or 2.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Media;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.Models;
using elvezo.Services;
using elvezo.ViewModels.Documents;
using elvezo.WPFSoundVisualizationLib;
using Dock.Model.Mvvm.Controls;
using FluentAvalonia.UI.Media;
using ReactiveUI;

namespace elvezo.ViewModels.Tools;

/// <summary>
/// Dock tool pane whose SetProperty, inherited through Tool, stores a value and raises change
/// notification for the bindings below.
/// </summary>
public class QAPViewModel : Tool
{
    /// <summary>
    /// Assigned by every constructor call, so it points at the most recently built instance and is
    /// null until one exists; the other view models and this class's own callers reach the panel
    /// through it.
    /// </summary>
    public static QAPViewModel Instance;

    /// <summary>
    /// Invoked without a null check by SetHighlightChannel, so it must be assigned before that
    /// method runs; the bool it returns is ignored there.
    /// </summary>
    public Func<bool> SetQAPInfoDisplayVisible { get; set; }
    /// <summary>
    /// Mirror of the last text written through QAPInfoDisplay; the property setter keeps it in
    /// step, while writing this field directly leaves the display text unchanged.
    /// </summary>
    public string PrevSelName = "";

    /// <summary>
    /// Field initializers, including the two original colours and MeterColorBrush, have already run
    /// when this body starts, so elvezoOptions.Instance must exist before construction.
    /// </summary>
    public QAPViewModel()
    {
        // Instance is set before any other step, so it already refers to this object even if a
        // later step throws.
        Instance = this;
        // ReactiveCommand.Create takes an Action here, which only the parameterless SoloClear
        // overload fits, so the bound command never passes a channel index.
        SoloClearFunc = ReactiveCommand.Create(SoloClear);
        MutesClearFunc = ReactiveCommand.Create(MutesClear);
        // Builds both label brushes from the default original colours at the current saturation,
        // so SoloBtnTextColor and MuteBtnTextColor are non-null once construction ends.
        ChangeSoloMuteForeground();

        // Each Init method appends 16 entries to the current collection; calling one again would
        // add 16 more rather than reset, and the range setters only ever reach the first 16.
        InitMeterVisible();
        InitMeterOpacity();
        InitMeterWidth();
    }

    private bool _IsVisibleSoloMute = true;

    public bool IsVisibleSoloMute
    {
        get => _IsVisibleSoloMute;
        set => SetProperty(ref _IsVisibleSoloMute, value);
    }
    
    /// <summary>
    /// Fills MeterVisibles with one flag per channel: channels 1 to 8 start shown and channels 9 to
    /// 16 start hidden.
    /// </summary>
    public void InitMeterVisible()
    {
        for (int i = 0; i < 16; i++)
        {
            // Index i is 0-based, so i < 8 covers channels 1 to 8.
            if (i < 8)
            {
                MeterVisibles.Add(true);
            }else{
                MeterVisibles.Add(false);
            }
        }
    }

    /// <summary>
    /// Every channel starts at opacity 0.2; SetMeterOpacityRange changes a span of them later.
    /// </summary>
    public void InitMeterOpacity()
    {
        for (int i = 0; i < 16; i++)
        {
            MeterOpacity.Add(0.2);
        }
    }
    
    /// <summary>
    /// Channels 1 to 8 get one star each, so they split the space left over by star sizing evenly,
    /// and channels 9 to 16 get a 0-pixel length that takes no space.
    /// </summary>
    public void InitMeterWidth()
    {
        for (int i = 0; i < 16; i++)
        {
            if (i < 8)
            {
                MeterWidth.Add(new GridLength(1, GridUnitType.Star));
            }else{
                MeterWidth.Add(new GridLength(0, GridUnitType.Pixel));
            }
        }
    }

    /// <summary>
    /// Sets the visibility flag for each channel in a 1-based inclusive range. For example (false,
    /// 12, 9) hides channels 9 to 12, which are indices 8 to 11, and (true, 0, 40) shows all 16.
    /// Any exception is written to the log rather than passed to the caller.
    /// </summary>
    public void SetMeterVisibleRange(bool isVisible, int startChannel = 1, int endChannel = 16)
    {
        try
        {
            // Clamping runs before the swap, so an out-of-range reversed pair such as (20, -3)
            // first becomes (16, 1) and then the range 1 to 16.
            startChannel = Math.Max(1, Math.Min(startChannel, 16));
            endChannel = Math.Max(1, Math.Min(endChannel, 16));
            
            // A reversed range is swapped rather than treated as empty, so callers may pass the
            // ends in either order.
            if (startChannel > endChannel)
            {
                int temp = endChannel;
                endChannel = startChannel;
                startChannel = temp;
            }

            // Starting at startChannel - 1 and stopping before endChannel converts the 1-based
            // inclusive range into 0-based indices; for (3, 5) the loop writes indices 2, 3 and 4.
            for (int i = startChannel - 1; i < endChannel; i++)
            {
                // Skips indices past the end when the collection holds fewer than 16 entries, for
                // example one swapped in through the MeterVisibles setter, instead of throwing.
                if (i >= 0 && i < MeterVisibles.Count)
                {
                    // Writing through the indexer raises a Replace notification for that single
                    // item, so bindings refresh without the collection being replaced.
                    MeterVisibles[i] = isVisible;
                }
            }
        }
        catch (Exception ex)
        {
            Utils.DeepLogWrite($"SetMeterVisibleRange Error: {ex.Message}");
        }
    }

    /// <summary>
    /// Same clamping, swapping and logging as SetMeterVisibleRange, applied to opacities; the
    /// opacity value itself is passed through unclamped, so any double is stored.
    /// </summary>
    public void SetMeterOpacityRange(double opacity, int startChannel = 1, int endChannel = 16)
    {
        try
        {
            startChannel = Math.Max(1, Math.Min(startChannel, 16));
            endChannel = Math.Max(1, Math.Min(endChannel, 16));
            
            if (startChannel > endChannel)
            {
                int temp = endChannel;
                endChannel = startChannel;
                startChannel = temp;
            }

            // A single-channel call such as (0.5, 3, 3) runs the loop once and writes only index
            // 2.
            for (int i = startChannel - 1; i < endChannel; i++)
            {
                if (i >= 0 && i < MeterOpacity.Count)
                {
                    MeterOpacity[i] = opacity;
                }
            }
        }
        catch (Exception ex)
        {
            Utils.DeepLogWrite($"SetMeterOpacityRange Error: {ex.Message}");
        }
    }
    
    /// <summary>
    /// Same range rules once more, for widths; writing a 0-pixel length over a span takes those
    /// entries out of the layout, and a star length gives them a share of the space again.
    /// </summary>
    public void SetMeterWidthRange(GridLength width, int startChannel = 1, int endChannel = 16)
    {
        try
        {
            startChannel = Math.Max(1, Math.Min(startChannel, 16));
            endChannel = Math.Max(1, Math.Min(endChannel, 16));
            
            if (startChannel > endChannel)
            {
                int temp = endChannel;
                endChannel = startChannel;
                startChannel = temp;
            }

            for (int i = startChannel - 1; i < endChannel; i++)
            {
                // The Count check matters most here because a shorter width collection would
                // otherwise throw on the first index past its end.
                if (i >= 0 && i < MeterWidth.Count)
                {
                    MeterWidth[i] = width;
                }
            }
        }
        catch (Exception ex)
        {
            Utils.DeepLogWrite($"SetMeterWidthRange Error: {ex.Message}");
        }
    }
    
    /// <summary>
    /// Shows a name in the info display, asks the waveform timeline to highlight the given channel,
    /// and then calls the visibility callback. The channel number is passed to the timeline
    /// unchanged, and the name also lands in PrevSelName through the QAPInfoDisplay setter.
    /// </summary>
    public void SetHighlightChannel(string name, int channel)
    {
        QAPInfoDisplay = name;
        WaveformTimelineViewModel.Instance.HighlightSelChannel(channel);
        // Calling an unassigned delegate throws NullReferenceException, so
        // SetQAPInfoDisplayVisible must be set beforehand.
        SetQAPInfoDisplayVisible();
    }

    /// <summary>
    /// Rebuilds both brushes from the stored unsaturated colours at the current saturation, so
    /// calling it again after the saturation option changes does not stack adjustments. It uses
    /// whichever original colours QAPLabelColor stored last, so an active solo or mute highlight
    /// survives the refresh.
    /// </summary>
    public void ChangeSoloMuteForeground()
    {
        var sat = elvezoOptions.Instance.PersonalizeOption.GetSaturationF();
        SoloBtnTextColor = new SolidColorBrush(_SoloBtnTextOriginalColor.SaturatePercent(sat));
        MuteBtnTextColor = new SolidColorBrush(_MuteBtnTextOriginalColor.SaturatePercent(sat));
    }

    #region #bindings

    /// <summary>
    /// Every meter level starts at -60; Meter01 to Meter16 expose these values with no side
    /// effects.
    /// </summary>
    private double _Meter01 = -60d;
    private double _Meter02 = -60d;
    private double _Meter03 = -60d;
    private double _Meter04 = -60d;
    private double _Meter05 = -60d;
    private double _Meter06 = -60d;
    private double _Meter07 = -60d;
    private double _Meter08 = -60d;
    private double _Meter09 = -60d;
    private double _Meter10 = -60d;
    private double _Meter11 = -60d;
    private double _Meter12 = -60d;
    private double _Meter13 = -60d;
    private double _Meter14 = -60d;
    private double _Meter15 = -60d;
    private double _Meter16 = -60d;

    /// <summary>
    /// Faders start hidden and at 1.0, the same value ResetFaders restores.
    /// </summary>
    private bool _FadersVisible = false;
    private double _Fader01 = 1.0;
    private double _Fader02 = 1.0;
    private double _Fader03 = 1.0;
    private double _Fader04 = 1.0;
    private double _Fader05 = 1.0;
    private double _Fader06 = 1.0;
    private double _Fader07 = 1.0;
    private double _Fader08 = 1.0;
    private double _Fader09 = 1.0;
    private double _Fader10 = 1.0;
    private double _Fader11 = 1.0;
    private double _Fader12 = 1.0;
    private double _Fader13 = 1.0;
    private double _Fader14 = 1.0;
    private double _Fader15 = 1.0;
    private double _Fader16 = 1.0;
    
    /// <summary>
    /// These collections start empty and only get their 16 entries from the Init methods the
    /// constructor calls.
    /// </summary>
    private ObservableCollection<bool> _MeterVisibles = new();
    private ObservableCollection<GridLength> _MeterWidth = new();
    private ObservableCollection<double> _MeterOpacity = new();

    /// <summary>
    /// Solo flags for channels 1 to 16, all off at start; their properties run a handler on every
    /// write, not only on a change.
    /// </summary>
    private bool _radioSolo01 = false;
    private bool _radioSolo02 = false;
    private bool _radioSolo03 = false;
    private bool _radioSolo04 = false;
    private bool _radioSolo05 = false;
    private bool _radioSolo06 = false;
    private bool _radioSolo07 = false;
    private bool _radioSolo08 = false;
    private bool _radioSolo09 = false;
    private bool _radioSolo10 = false;
    private bool _radioSolo11 = false;
    private bool _radioSolo12 = false;
    private bool _radioSolo13 = false;
    private bool _radioSolo14 = false;
    private bool _radioSolo15 = false;
    private bool _radioSolo16 = false;
    
    /// <summary>
    /// Mute flags for channels 1 to 16, all off at start; MutesClear reads them to decide which
    /// setters to run.
    /// </summary>
    private bool _chkMute01 = false;
    private bool _chkMute02 = false;
    private bool _chkMute03 = false;
    private bool _chkMute04 = false;
    private bool _chkMute05 = false;
    private bool _chkMute06 = false;
    private bool _chkMute07 = false;
    private bool _chkMute08 = false;
    private bool _chkMute09 = false;
    private bool _chkMute10 = false;
    private bool _chkMute11 = false;
    private bool _chkMute12 = false;
    private bool _chkMute13 = false;
    private bool _chkMute14 = false;
    private bool _chkMute15 = false;
    private bool _chkMute16 = false;

    /// <summary>
    /// Backing text for QAPInfoDisplay; written only through the property so PrevSelName stays in
    /// step.
    /// </summary>
    private string _QAPInfoDisplay = "";
    /// <summary>
    /// The info display starts visible.
    /// </summary>
    private bool _IsQAPInfoDisplayVisible = true;

    /// <summary>
    /// Left null by the initializer and assigned in the constructor through
    /// ChangeSoloMuteForeground.
    /// </summary>
    private IBrush _SoloBtnTextColor;
    /// <summary>
    /// Unsaturated colour the solo brush is built from; QAPLabelColor replaces it, and
    /// ChangeSoloMuteForeground saturates it again.
    /// </summary>
    private Color2 _SoloBtnTextOriginalColor = Color2.FromUInt(GeneralDataService.SoloDefaultColor);
    private IBrush _MuteBtnTextColor;
    /// <summary>
    /// Unsaturated colour the mute brush is built from, kept separately for the same reason as the
    /// solo colour.
    /// </summary>
    private Color2 _MuteBtnTextOriginalColor = Color2.FromUInt(GeneralDataService.MuteDefaultColor);

    /// <summary>
    /// Downmix and mash flags; during a search the downmix setters keep mono and stereo from both
    /// being on.
    /// </summary>
    private bool _IsDmixMono;
    private bool _IsDmixStereo;
    private bool _IsMashed;

    /// <summary>
    /// The mash button starts hidden but active.
    /// </summary>
    private bool _IsMashBtnVisible = false;

    private bool _IsMashBtnActive = true;
    /// <summary>
    /// Public backing field for MashBtnOpacity, starting at 1 to match the active state; writing it
    /// directly skips SetProperty, so bound views would not be notified.
    /// </summary>
    public float _MashBtnOpacity = 1;
    
    /// <summary>
    /// Read once at construction, so elvezoOptions.Instance must exist before this view model is
    /// created. A later colour change needs MeterColorBrush to be assigned again.
    /// </summary>
    private IBrush _MeterColorBrush = elvezoOptions.Instance.PersonalizeOption.GetMeterColorBrush();
    #endregion

    #region #properties

    /// <summary>
    /// Meter values are plain bindable properties; Meter01 to Meter16 all follow this form and
    /// trigger nothing besides change notification.
    /// </summary>
    public double Meter01
    {
        get => _Meter01;
        set => SetProperty(ref _Meter01, value);
    }

    public double Meter02
    {
        get => _Meter02;
        set => SetProperty(ref _Meter02, value);
    }

    public double Meter03
    {
        get => _Meter03;
        set => SetProperty(ref _Meter03, value);
    }

    public double Meter04
    {
        get => _Meter04;
        set => SetProperty(ref _Meter04, value);
    }

    public double Meter05
    {
        get => _Meter05;
        set => SetProperty(ref _Meter05, value);
    }

    public double Meter06
    {
        get => _Meter06;
        set => SetProperty(ref _Meter06, value);
    }

    public double Meter07
    {
        get => _Meter07;
        set => SetProperty(ref _Meter07, value);
    }

    public double Meter08
    {
        get => _Meter08;
        set => SetProperty(ref _Meter08, value);
    }

    /// <summary>
    /// Meter09 to Meter16 belong to the channels whose meters start hidden with zero width.
    /// </summary>
    public double Meter09
    {
        get => _Meter09;
        set => SetProperty(ref _Meter09, value);
    }

    public double Meter10
    {
        get => _Meter10;
        set => SetProperty(ref _Meter10, value);
    }

    public double Meter11
    {
        get => _Meter11;
        set => SetProperty(ref _Meter11, value);
    }

    public double Meter12
    {
        get => _Meter12;
        set => SetProperty(ref _Meter12, value);
    }

    public double Meter13
    {
        get => _Meter13;
        set => SetProperty(ref _Meter13, value);
    }

    public double Meter14
    {
        get => _Meter14;
        set => SetProperty(ref _Meter14, value);
    }

    public double Meter15
    {
        get => _Meter15;
        set => SetProperty(ref _Meter15, value);
    }

    public double Meter16
    {
        get => _Meter16;
        set => SetProperty(ref _Meter16, value);
    }

    /// <summary>
    /// A change of fader visibility also triggers a matrix update; the null-conditional call does
    /// nothing while SoundPlayer.Instance is null.
    /// </summary>
    public bool FadersVisible
    {
        get => _FadersVisible;
        set
        {
            SetProperty(ref _FadersVisible, value);
            SoundPlayer.Instance?.UpdateMatrix();
        }
    }

    /// <summary>
    /// Each write triggers UpdateMatrix, even when the value is unchanged, because the call does
    /// not depend on SetProperty's result; Fader02 to Fader16 follow the same form.
    /// </summary>
    public double Fader01
    {
        get => _Fader01;
        set
        {
            SetProperty(ref _Fader01, value);
            SoundPlayer.Instance?.UpdateMatrix();
        }
    }

    public double Fader02
    {
        get => _Fader02;
        set
        {
            SetProperty(ref _Fader02, value);
            SoundPlayer.Instance?.UpdateMatrix();
        }
    }

    public double Fader03
    {
        get => _Fader03;
        set
        {
            SetProperty(ref _Fader03, value);
            SoundPlayer.Instance?.UpdateMatrix();
        }
    }

    public double Fader04
    {
        get => _Fader04;
        set
        {
            SetProperty(ref _Fader04, value);
            SoundPlayer.Instance?.UpdateMatrix();
        }
    }

    public double Fader05
    {
        get => _Fader05;
        set
        {
            SetProperty(ref _Fader05, value);
            SoundPlayer.Instance?.UpdateMatrix();
        }
    }

    public double Fader06
    {
        get => _Fader06;
        set
        {
            SetProperty(ref _Fader06, value);
            SoundPlayer.Instance?.UpdateMatrix();
        }
    }

    public double Fader07
    {
        get => _Fader07;
        set
        {
            SetProperty(ref _Fader07, value);
            SoundPlayer.Instance?.UpdateMatrix();
        }
    }

    public double Fader08
    {
        get => _Fader08;
        set
        {
            SetProperty(ref _Fader08, value);
            SoundPlayer.Instance?.UpdateMatrix();
        }
    }

    /// <summary>
    /// Faders 9 to 16 still update the matrix even though their meters start hidden.
    /// </summary>
    public double Fader09
    {
        get => _Fader09;
        set
        {
            SetProperty(ref _Fader09, value);
            SoundPlayer.Instance?.UpdateMatrix();
        }
    }

    public double Fader10
    {
        get => _Fader10;
        set
        {
            SetProperty(ref _Fader10, value);
            SoundPlayer.Instance?.UpdateMatrix();
        }
    }

    public double Fader11
    {
        get => _Fader11;
        set
        {
            SetProperty(ref _Fader11, value);
            SoundPlayer.Instance?.UpdateMatrix();
        }
    }

    public double Fader12
    {
        get => _Fader12;
        set
        {
            SetProperty(ref _Fader12, value);
            SoundPlayer.Instance?.UpdateMatrix();
        }
    }

    public double Fader13
    {
        get => _Fader13;
        set
        {
            SetProperty(ref _Fader13, value);
            SoundPlayer.Instance?.UpdateMatrix();
        }
    }

    public double Fader14
    {
        get => _Fader14;
        set
        {
            SetProperty(ref _Fader14, value);
            SoundPlayer.Instance?.UpdateMatrix();
        }
    }

    public double Fader15
    {
        get => _Fader15;
        set
        {
            SetProperty(ref _Fader15, value);
            SoundPlayer.Instance?.UpdateMatrix();
        }
    }

    /// <summary>
    /// The last fader; ResetFaders writes this one first in its chained assignment.
    /// </summary>
    public double Fader16
    {
        get => _Fader16;
        set
        {
            SetProperty(ref _Fader16, value);
            SoundPlayer.Instance?.UpdateMatrix();
        }
    }

    /// <summary>
    /// Replacing the collection notifies bindings, but the Init methods and range setters then work
    /// on the new collection, which is empty unless the caller filled it.
    /// </summary>
    public ObservableCollection<bool> MeterVisibles
    {
        get => _MeterVisibles;
        set => SetProperty(ref _MeterVisibles, value);
    }

    /// <summary>
    /// Holds the widths written by InitMeterWidth and SetMeterWidthRange.
    /// </summary>
    public ObservableCollection<GridLength> MeterWidth
    {
        get => _MeterWidth;
        set => SetProperty(ref _MeterWidth, value);
    }

    /// <summary>
    /// Holds the opacities written by InitMeterOpacity and SetMeterOpacityRange.
    /// </summary>
    public ObservableCollection<double> MeterOpacity
    {
        get => _MeterOpacity;
        set => SetProperty(ref _MeterOpacity, value);
    }

    /// <summary>
    /// Writing true runs Solo1_OnChecked, and any write of false, even to a flag that is already
    /// false, runs Solo1_OnUnChecked, which clears every mute. SoloClear depends on this: clearing
    /// the other radios resets iSoloed and the mutes once for each radio it writes.
    /// </summary>
    public bool radioSolo01
    {
        get => _radioSolo01;
        set
        {
            SetProperty(ref _radioSolo01, value);
            // The handler runs after the value is stored, so code it reaches already sees
            // radioSolo01 as true.
            if (value) Solo1_OnChecked();
            else Solo1_OnUnChecked();
        }
    }

    /// <summary>
    /// Same pattern for channel 2; all sixteen solo properties share it, each calling its own pair
    /// of handlers.
    /// </summary>
    public bool radioSolo02
    {
        get => _radioSolo02;
        set
        {
            SetProperty(ref _radioSolo02, value);
            if (value) Solo2_OnChecked();
            else Solo2_OnUnChecked();
        }
    }

    public bool radioSolo03
    {
        get => _radioSolo03;
        set
        {
            SetProperty(ref _radioSolo03, value);
            if (value) Solo3_OnChecked();
            else Solo3_OnUnChecked();
        }
    }

    public bool radioSolo04
    {
        get => _radioSolo04;
        set
        {
            SetProperty(ref _radioSolo04, value);
            if (value) Solo4_OnChecked();
            else Solo4_OnUnChecked();
        }
    }

    public bool radioSolo05
    {
        get => _radioSolo05;
        set
        {
            SetProperty(ref _radioSolo05, value);
            if (value) Solo5_OnChecked();
            else Solo5_OnUnChecked();
        }
    }

    public bool radioSolo06
    {
        get => _radioSolo06;
        set
        {
            SetProperty(ref _radioSolo06, value);
            if (value) Solo6_OnChecked();
            else Solo6_OnUnChecked();
        }
    }

    public bool radioSolo07
    {
        get => _radioSolo07;
        set
        {
            SetProperty(ref _radioSolo07, value);
            if (value) Solo7_OnChecked();
            else Solo7_OnUnChecked();
        }
    }

    public bool radioSolo08
    {
        get => _radioSolo08;
        set
        {
            SetProperty(ref _radioSolo08, value);
            if (value) Solo8_OnChecked();
            else Solo8_OnUnChecked();
        }
    }

    /// <summary>
    /// Channel 9 follows the same pattern; from here on the handlers it reaches call SoloClear
    /// before the extraction check in SoloChan9.
    /// </summary>
    public bool radioSolo09
    {
        get => _radioSolo09;
        set
        {
            SetProperty(ref _radioSolo09, value);
            if (value) Solo9_OnChecked();
            else Solo9_OnUnChecked();
        }
    }

    public bool radioSolo10
    {
        get => _radioSolo10;
        set
        {
            SetProperty(ref _radioSolo10, value);
            if (value) Solo10_OnChecked();
            else Solo10_OnUnChecked();
        }
    }

    public bool radioSolo11
    {
        get => _radioSolo11;
        set
        {
            SetProperty(ref _radioSolo11, value);
            if (value) Solo11_OnChecked();
            else Solo11_OnUnChecked();
        }
    }

    public bool radioSolo12
    {
        get => _radioSolo12;
        set
        {
            SetProperty(ref _radioSolo12, value);
            if (value) Solo12_OnChecked();
            else Solo12_OnUnChecked();
        }
    }

    public bool radioSolo13
    {
        get => _radioSolo13;
        set
        {
            SetProperty(ref _radioSolo13, value);
            if (value) Solo13_OnChecked();
            else Solo13_OnUnChecked();
        }
    }

    public bool radioSolo14
    {
        get => _radioSolo14;
        set
        {
            SetProperty(ref _radioSolo14, value);
            if (value) Solo14_OnChecked();
            else Solo14_OnUnChecked();
        }
    }

    public bool radioSolo15
    {
        get => _radioSolo15;
        set
        {
            SetProperty(ref _radioSolo15, value);
            if (value) Solo15_OnChecked();
            else Solo15_OnUnChecked();
        }
    }

    /// <summary>
    /// Last of the solo properties; SoloClear(16) skips it while writing false to the other
    /// fifteen.
    /// </summary>
    public bool radioSolo16
    {
        get => _radioSolo16;
        set
        {
            SetProperty(ref _radioSolo16, value);
            if (value) Solo16_OnChecked();
            else Solo16_OnUnChecked();
        }
    }

    /// <summary>
    /// Writing true mutes channel 1 through MuteChan1 and dims it on the timeline, and writing
    /// false unmutes and undims it. These steps run on every write, which is why MutesClear only
    /// writes flags that are set. Finally the state is recorded in the tag list when that tab is
    /// open, or in the main tag model otherwise.
    /// </summary>
    public bool chkMute01
    {
        get => _chkMute01;
        set
        {
            SetProperty(ref _chkMute01, value);
            if (value)
            {
                MuteChan1();
                WaveformTimelineViewModel.Instance.AddDimChannel(1);
            }
            else
            {
                // UnMuteChan1 reads all sixteen mute flags to choose a colour, and this one is
                // already false because SetProperty ran first.
                UnMuteChan1();
                WaveformTimelineViewModel.Instance.RemoveDimChannel(1);
            }

            // Only one of the two stores is updated per write, chosen by the tab shown at that
            // moment, so switching tabs afterwards does not copy the state across.
            if (MainWindowViewModel.Instance.TabState == TabStateEnum.TagList)
                TaglistViewModel.Instance.UpdateTagListMuteState(1, value);
            else
                MainWindowViewModel.Instance.TagModel.SetMuteChan(1, value);
        }
    }

    /// <summary>
    /// Channel 2 follows the same sequence with index 2; every chkMute property passes its own
    /// channel number to the timeline and the tag stores.
    /// </summary>
    public bool chkMute02
    {
        get => _chkMute02;
        set
        {
            SetProperty(ref _chkMute02, value);
            if (value)
            {
                MuteChan2();
                WaveformTimelineViewModel.Instance.AddDimChannel(2);
            }
            else
            {
                UnMuteChan2();
                WaveformTimelineViewModel.Instance.RemoveDimChannel(2);
            }

            if (MainWindowViewModel.Instance.TabState == TabStateEnum.TagList)
                TaglistViewModel.Instance.UpdateTagListMuteState(2, value);
            else
                MainWindowViewModel.Instance.TagModel.SetMuteChan(2, value);
        }
    }

    public bool chkMute03
    {
        get => _chkMute03;
        set
        {
            SetProperty(ref _chkMute03, value);
            if (value)
            {
                MuteChan3();
                WaveformTimelineViewModel.Instance.AddDimChannel(3);
            }
            else
            {
                UnMuteChan3();
                WaveformTimelineViewModel.Instance.RemoveDimChannel(3);
            }

            if (MainWindowViewModel.Instance.TabState == TabStateEnum.TagList)
                TaglistViewModel.Instance.UpdateTagListMuteState(3, value);
            else
                MainWindowViewModel.Instance.TagModel.SetMuteChan(3, value);
        }
    }

    public bool chkMute04
    {
        get => _chkMute04;
        set
        {
            SetProperty(ref _chkMute04, value);
            if (value)
            {
                MuteChan4();
                WaveformTimelineViewModel.Instance.AddDimChannel(4);
            }
            else
            {
                UnMuteChan4();
                WaveformTimelineViewModel.Instance.RemoveDimChannel(4);
            }

            if (MainWindowViewModel.Instance.TabState == TabStateEnum.TagList)
                TaglistViewModel.Instance.UpdateTagListMuteState(4, value);
            else
                MainWindowViewModel.Instance.TagModel.SetMuteChan(4, value);
        }
    }

    public bool chkMute05
    {
        get => _chkMute05;
        set
        {
            SetProperty(ref _chkMute05, value);
            if (value)
            {
                MuteChan5();
                WaveformTimelineViewModel.Instance.AddDimChannel(5);
            }
            else
            {
                UnMuteChan5();
                WaveformTimelineViewModel.Instance.RemoveDimChannel(5);
            }

            if (MainWindowViewModel.Instance.TabState == TabStateEnum.TagList)
                TaglistViewModel.Instance.UpdateTagListMuteState(5, value);
            else
                MainWindowViewModel.Instance.TagModel.SetMuteChan(5, value);
        }
    }

    public bool chkMute06
    {
        get => _chkMute06;
        set
        {
            SetProperty(ref _chkMute06, value);
            if (value)
            {
                MuteChan6();
                WaveformTimelineViewModel.Instance.AddDimChannel(6);
            }
            else
            {
                UnMuteChan6();
                WaveformTimelineViewModel.Instance.RemoveDimChannel(6);
            }

            if (MainWindowViewModel.Instance.TabState == TabStateEnum.TagList)
                TaglistViewModel.Instance.UpdateTagListMuteState(6, value);
            else
                MainWindowViewModel.Instance.TagModel.SetMuteChan(6, value);
        }
    }

    public bool chkMute07
    {
        get => _chkMute07;
        set
        {
            SetProperty(ref _chkMute07, value);
            if (value)
            {
                MuteChan7();
                WaveformTimelineViewModel.Instance.AddDimChannel(7);
            }
            else
            {
                UnMuteChan7();
                WaveformTimelineViewModel.Instance.RemoveDimChannel(7);
            }

            if (MainWindowViewModel.Instance.TabState == TabStateEnum.TagList)
                TaglistViewModel.Instance.UpdateTagListMuteState(7, value);
            else
                MainWindowViewModel.Instance.TagModel.SetMuteChan(7, value);
        }
    }

    /// <summary>
    /// Channel 8 is the last channel whose meter starts shown, but its mute works like all the
    /// others.
    /// </summary>
    public bool chkMute08
    {
        get => _chkMute08;
        set
        {
            SetProperty(ref _chkMute08, value);
            if (value)
            {
                MuteChan8();
                WaveformTimelineViewModel.Instance.AddDimChannel(8);
            }
            else
            {
                UnMuteChan8();
                WaveformTimelineViewModel.Instance.RemoveDimChannel(8);
            }

            if (MainWindowViewModel.Instance.TabState == TabStateEnum.TagList)
                TaglistViewModel.Instance.UpdateTagListMuteState(8, value);
            else
                MainWindowViewModel.Instance.TagModel.SetMuteChan(8, value);
        }
    }

    public bool chkMute09
    {
        get => _chkMute09;
        set
        {
            SetProperty(ref _chkMute09, value);
            if (value)
            {
                MuteChan9();
                WaveformTimelineViewModel.Instance.AddDimChannel(9);
            }
            else
            {
                UnMuteChan9();
                WaveformTimelineViewModel.Instance.RemoveDimChannel(9);
            }

            if (MainWindowViewModel.Instance.TabState == TabStateEnum.TagList)
                TaglistViewModel.Instance.UpdateTagListMuteState(9, value);
            else
                MainWindowViewModel.Instance.TagModel.SetMuteChan(9, value);
        }
    }

    public bool chkMute10
    {
        get => _chkMute10;
        set
        {
            SetProperty(ref _chkMute10, value);
            if (value)
            {
                MuteChan10();
                WaveformTimelineViewModel.Instance.AddDimChannel(10);
            }
            else
            {
                UnMuteChan10();
                WaveformTimelineViewModel.Instance.RemoveDimChannel(10);
            }

            if (MainWindowViewModel.Instance.TabState == TabStateEnum.TagList)
                TaglistViewModel.Instance.UpdateTagListMuteState(10, value);
            else
                MainWindowViewModel.Instance.TagModel.SetMuteChan(10, value);
        }
    }

    public bool chkMute11
    {
        get => _chkMute11;
        set
        {
            SetProperty(ref _chkMute11, value);
            if (value)
            {
                MuteChan11();
                WaveformTimelineViewModel.Instance.AddDimChannel(11);
            }
            else
            {
                UnMuteChan11();
                WaveformTimelineViewModel.Instance.RemoveDimChannel(11);
            }

            if (MainWindowViewModel.Instance.TabState == TabStateEnum.TagList)
                TaglistViewModel.Instance.UpdateTagListMuteState(11, value);
            else
                MainWindowViewModel.Instance.TagModel.SetMuteChan(11, value);
        }
    }

    public bool chkMute12
    {
        get => _chkMute12;
        set
        {
            SetProperty(ref _chkMute12, value);
            if (value)
            {
                MuteChan12();
                WaveformTimelineViewModel.Instance.AddDimChannel(12);
            }
            else
            {
                UnMuteChan12();
                WaveformTimelineViewModel.Instance.RemoveDimChannel(12);
            }

            if (MainWindowViewModel.Instance.TabState == TabStateEnum.TagList)
                TaglistViewModel.Instance.UpdateTagListMuteState(12, value);
            else
                MainWindowViewModel.Instance.TagModel.SetMuteChan(12, value);
        }
    }

    public bool chkMute13
    {
        get => _chkMute13;
        set
        {
            SetProperty(ref _chkMute13, value);
            if (value)
            {
                MuteChan13();
                WaveformTimelineViewModel.Instance.AddDimChannel(13);
            }
            else
            {
                UnMuteChan13();
                WaveformTimelineViewModel.Instance.RemoveDimChannel(13);
            }

            if (MainWindowViewModel.Instance.TabState == TabStateEnum.TagList)
                TaglistViewModel.Instance.UpdateTagListMuteState(13, value);
            else
                MainWindowViewModel.Instance.TagModel.SetMuteChan(13, value);
        }
    }

    public bool chkMute14
    {
        get => _chkMute14;
        set
        {
            SetProperty(ref _chkMute14, value);
            if (value)
            {
                MuteChan14();
                WaveformTimelineViewModel.Instance.AddDimChannel(14);
            }
            else
            {
                UnMuteChan14();
                WaveformTimelineViewModel.Instance.RemoveDimChannel(14);
            }

            if (MainWindowViewModel.Instance.TabState == TabStateEnum.TagList)
                TaglistViewModel.Instance.UpdateTagListMuteState(14, value);
            else
                MainWindowViewModel.Instance.TagModel.SetMuteChan(14, value);
        }
    }

    public bool chkMute15
    {
        get => _chkMute15;
        set
        {
            SetProperty(ref _chkMute15, value);
            if (value)
            {
                MuteChan15();
                WaveformTimelineViewModel.Instance.AddDimChannel(15);
            }
            else
            {
                UnMuteChan15();
                WaveformTimelineViewModel.Instance.RemoveDimChannel(15);
            }

            if (MainWindowViewModel.Instance.TabState == TabStateEnum.TagList)
                TaglistViewModel.Instance.UpdateTagListMuteState(15, value);
            else
                MainWindowViewModel.Instance.TagModel.SetMuteChan(15, value);
        }
    }

    /// <summary>
    /// Last mute property; SoloChan1 to SoloChan15 set it to true while soloing their own channel.
    /// </summary>
    public bool chkMute16
    {
        get => _chkMute16;
        set
        {
            SetProperty(ref _chkMute16, value);
            if (value)
            {
                MuteChan16();
                WaveformTimelineViewModel.Instance.AddDimChannel(16);
            }
            else
            {
                UnMuteChan16();
                WaveformTimelineViewModel.Instance.RemoveDimChannel(16);
            }

            if (MainWindowViewModel.Instance.TabState == TabStateEnum.TagList)
                TaglistViewModel.Instance.UpdateTagListMuteState(16, value);
            else
                MainWindowViewModel.Instance.TagModel.SetMuteChan(16, value);
        }
    }

    /// <summary>
    /// Every write copies the new text into PrevSelName, including writes of the same text.
    /// </summary>
    public string QAPInfoDisplay
    {
        get => _QAPInfoDisplay;
        set
        {
            SetProperty(ref _QAPInfoDisplay, value);
            PrevSelName = value;
        }
    }

    /// <summary>
    /// Visibility flag for the info display, starting true.
    /// </summary>
    public bool IsQAPInfoDisplayVisible
    {
        get => _IsQAPInfoDisplayVisible;
        set => SetProperty(ref _IsQAPInfoDisplayVisible, value);
    }

    public IBrush SoloBtnTextColor
    {
        get => _SoloBtnTextColor;
        set => SetProperty(ref _SoloBtnTextColor, value);
    }

    public IBrush MuteBtnTextColor
    {
        get => _MuteBtnTextColor;
        set => SetProperty(ref _MuteBtnTextColor, value);
    }

    public bool IsMashBtnVisible
    {
        get => _IsMashBtnVisible;
        set => SetProperty(ref _IsMashBtnVisible, value);
    }

    /// <summary>
    /// Opacity is written before the flag, so bindings on MashBtnOpacity update first: true gives
    /// 1.0 and false gives 0.4.
    /// </summary>
    public bool IsMashBtnActive
    {
        get => _IsMashBtnActive;
        set
        {
            if (value) MashBtnOpacity = 1.0f;
            else MashBtnOpacity = 0.4f;
            SetProperty(ref _IsMashBtnActive, value);
        }
    }

    /// <summary>
    /// Reads and writes the public backing field through SetProperty so bindings are notified.
    /// </summary>
    public float MashBtnOpacity
    {
        get => _MashBtnOpacity;
        set => SetProperty(ref _MashBtnOpacity, value);
    }
    
    public IBrush MeterColorBrush
    {
        get => _MeterColorBrush;
        set => SetProperty(ref _MeterColorBrush, value);
    }

    #endregion

    #region #commands

    /// <summary>
    /// Bound commands created in the constructor; SoloClearFunc runs the parameterless SoloClear
    /// and MutesClearFunc runs the private MutesClear.
    /// </summary>
    public ICommand SoloClearFunc { get; set; }
    public ICommand MutesClearFunc { get; set; }

    #endregion

    #region #events

    /// <summary>
    /// Does nothing until MainWindowViewModel reports a search; before that the radio stays checked
    /// with no other effect. Otherwise it restores an extracted file, clears the other solos, turns
    /// off mono downmix, unmutes channel 1 so the soloed channel is not left muted, and calls
    /// SoloChan1.
    /// </summary>
    private void Solo1_OnChecked()
    {
        if (MainWindowViewModel.Instance.bSearched)
        {
            // Restoration comes before SoloChan1 checks IsExtracted again, so that check sees
            // whatever state RestoreExtractedFile leaves.
            if (WaveformViewModel.Instance.IsExtracted)
            {
                MainWindowViewModel.Instance.RestoreExtractedFile();
            }
            // Clearing the other radios runs their unchecked handlers, which reset iSoloed and
            // clear all mutes before channel 1 is soloed.
            SoloClear(1);
            // Only channel 1's handler turns off mono downmix; the other fifteen leave it as it
            // is.
            IsDmixMono = false;
            // Writing false runs the chkMute01 setter, so channel 1 is unmuted, undimmed and
            // written to the tag store even if it was not muted.
            chkMute01 = false;
            SoloChan1();
        }
    }

    /// <summary>
    /// Same sequence as Solo1_OnChecked for channel 2, without the mono downmix reset.
    /// </summary>
    private void Solo2_OnChecked()
    {
        if (MainWindowViewModel.Instance.bSearched)
        {
            if (WaveformViewModel.Instance.IsExtracted)
            {
                MainWindowViewModel.Instance.RestoreExtractedFile();
            }
            SoloClear(2);
            chkMute02 = false;
            SoloChan2();
        }
    }

    /// <summary>
    /// Channel 3 runs the same guarded sequence: restore, clear other solos, unmute itself, then
    /// SoloChan3.
    /// </summary>
    private void Solo3_OnChecked()
    {
        if (MainWindowViewModel.Instance.bSearched)
        {
            if (WaveformViewModel.Instance.IsExtracted)
            {
                MainWindowViewModel.Instance.RestoreExtractedFile();
            }
            SoloClear(3);
            chkMute03 = false;
            SoloChan3();
        }
    }

    private void Solo4_OnChecked()
    {
        if (MainWindowViewModel.Instance.bSearched)
        {
            if (WaveformViewModel.Instance.IsExtracted)
            {
                MainWindowViewModel.Instance.RestoreExtractedFile();
            }
            SoloClear(4);
            chkMute04 = false;
            SoloChan4();
        }
    }

    /// <summary>
    /// For channel 5 the later SoloChan5 call runs SoloClear again before its extraction check.
    /// </summary>
    private void Solo5_OnChecked()
    {
        if (MainWindowViewModel.Instance.bSearched)
        {
            if (WaveformViewModel.Instance.IsExtracted)
            {
                MainWindowViewModel.Instance.RestoreExtractedFile();
            }
            SoloClear(5);
            chkMute05 = false;
            SoloChan5();
        }
    }

    private void Solo6_OnChecked()
    {
        if (MainWindowViewModel.Instance.bSearched)
        {
            if (WaveformViewModel.Instance.IsExtracted)
            {
                MainWindowViewModel.Instance.RestoreExtractedFile();
            }
            SoloClear(6);
            chkMute06 = false;
            SoloChan6();
        }
    }

    private void Solo7_OnChecked()
    {
        if (MainWindowViewModel.Instance.bSearched)
        {
            if (WaveformViewModel.Instance.IsExtracted)
            {
                MainWindowViewModel.Instance.RestoreExtractedFile();
            }
            SoloClear(7);
            chkMute07 = false;
            SoloChan7();
        }
    }

    private void Solo8_OnChecked()
    {
        if (MainWindowViewModel.Instance.bSearched)
        {
            if (WaveformViewModel.Instance.IsExtracted)
            {
                MainWindowViewModel.Instance.RestoreExtractedFile();
            }
            SoloClear(8);
            chkMute08 = false;
            SoloChan8();
        }
    }

    /// <summary>
    /// Channel 9 follows the same sequence as channel 5.
    /// </summary>
    private void Solo9_OnChecked()
    {
        if (MainWindowViewModel.Instance.bSearched)
        {
            if (WaveformViewModel.Instance.IsExtracted)
            {
                MainWindowViewModel.Instance.RestoreExtractedFile();
            }
            SoloClear(9);
            chkMute09 = false;
            SoloChan9();
        }
    }

    private void Solo10_OnChecked()
    {
        if (MainWindowViewModel.Instance.bSearched)
        {
            if (WaveformViewModel.Instance.IsExtracted)
            {
                MainWindowViewModel.Instance.RestoreExtractedFile();
            }
            SoloClear(10);
            chkMute10 = false;
            SoloChan10();
        }
    }

    private void Solo11_OnChecked()
    {
        if (MainWindowViewModel.Instance.bSearched)
        {
            if (WaveformViewModel.Instance.IsExtracted)
            {
                MainWindowViewModel.Instance.RestoreExtractedFile();
            }
            SoloClear(11);
            chkMute11 = false;
            SoloChan11();
        }
    }

    private void Solo12_OnChecked()
    {
        if (MainWindowViewModel.Instance.bSearched)
        {
            if (WaveformViewModel.Instance.IsExtracted)
            {
                MainWindowViewModel.Instance.RestoreExtractedFile();
            }
            SoloClear(12);
            chkMute12 = false;
            SoloChan12();
        }
    }

    private void Solo13_OnChecked()
    {
        if (MainWindowViewModel.Instance.bSearched)
        {
            if (WaveformViewModel.Instance.IsExtracted)
            {
                MainWindowViewModel.Instance.RestoreExtractedFile();
            }
            SoloClear(13);
            chkMute13 = false;
            SoloChan13();
        }
    }

    private void Solo14_OnChecked()
    {
        if (MainWindowViewModel.Instance.bSearched)
        {
            if (WaveformViewModel.Instance.IsExtracted)
            {
                MainWindowViewModel.Instance.RestoreExtractedFile();
            }
            SoloClear(14);
            chkMute14 = false;
            SoloChan14();
        }
    }

    private void Solo15_OnChecked()
    {
        if (MainWindowViewModel.Instance.bSearched)
        {
            if (WaveformViewModel.Instance.IsExtracted)
            {
                MainWindowViewModel.Instance.RestoreExtractedFile();
            }
            SoloClear(15);
            chkMute15 = false;
            SoloChan15();
        }
    }

    /// <summary>
    /// Last solo handler; SoloClear(16) leaves radioSolo16 untouched because it is the excepted
    /// index.
    /// </summary>
    private void Solo16_OnChecked()
    {
        if (MainWindowViewModel.Instance.bSearched)
        {
            if (WaveformViewModel.Instance.IsExtracted)
            {
                MainWindowViewModel.Instance.RestoreExtractedFile();
            }
            SoloClear(16);
            chkMute16 = false;
            SoloChan16();
        }
    }

    /// <summary>
    /// Runs on every write of false to radioSolo01, including those from both SoloClear overloads,
    /// and leaves no channel soloed or muted and the solo label at its default colour.
    /// </summary>
    private void Solo1_OnUnChecked()
    {
        // iSoloed is reset before MutesClear, so the mute colour reset inside it is not blocked by
        // the solo check in QAPLabelColor.
        MainWindowViewModel.Instance.iSoloed = 0;
        MutesClear();
        QAPLabelColor(0);
    }

    /// <summary>
    /// Channel 2 uses the same reset; all sixteen unchecked handlers are identical apart from their
    /// channel.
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

    /// <summary>
    /// Last unchecked handler; like the others it does not consult which channel was soloed before.
    /// </summary>
    private void Solo16_OnUnChecked()
    {
        MainWindowViewModel.Instance.iSoloed = 0;
        MutesClear();
        QAPLabelColor(0);
    }

    /// <summary>
    /// Turns off every solo radio except the one numbered exptionIdx, then clears all mutes; 0 or
    /// any number outside 1 to 16 clears all sixteen. For exptionIdx 3, radios 1, 2 and 4 to 16 are
    /// written false, each running its unchecked handler, then MutesClear and QAPLabelColor(0) run
    /// once more here.
    /// </summary>
    public void SoloClear(int exptionIdx)
    {
        // Reset first so the mute colour resets inside the handlers below are not blocked by the
        // solo check in QAPLabelColor.
        MainWindowViewModel.Instance.iSoloed = 0;

        // Radios are written false whether or not they were set, so each write runs its unchecked
        // handler.
        if (exptionIdx != 1) radioSolo01 = false;
        if (exptionIdx != 2) radioSolo02 = false;
        if (exptionIdx != 3) radioSolo03 = false;
        if (exptionIdx != 4) radioSolo04 = false;
        if (exptionIdx != 5) radioSolo05 = false;
        if (exptionIdx != 6) radioSolo06 = false;
        if (exptionIdx != 7) radioSolo07 = false;
        if (exptionIdx != 8) radioSolo08 = false;
        if (exptionIdx != 9) radioSolo09 = false;
        if (exptionIdx != 10) radioSolo10 = false;
        if (exptionIdx != 11) radioSolo11 = false;
        if (exptionIdx != 12) radioSolo12 = false;
        if (exptionIdx != 13) radioSolo13 = false;
        if (exptionIdx != 14) radioSolo14 = false;
        if (exptionIdx != 15) radioSolo15 = false;
        if (exptionIdx != 16) radioSolo16 = false;

        MutesClear();
        // Returns the solo label to its default colour once all solos but the excepted one are
        // off.
        QAPLabelColor(0);
    }

    /// <summary>
    /// Returns the panel to its start state. SoloClear(0) clears all sixteen solos and mutes
    /// because 0 matches no channel, then mono, stereo and mash are switched off through their
    /// setters, which only reach MainWindowViewModel, SoundPlayer and the waveform view during a
    /// search. All faders end at 1.0.
    /// </summary>
    public void ResetQAP()
    {
        SoloClear(0);
        IsDmixMono = false;
        IsDmixStereo = false;
        IsMashed = false;
        ResetFaders();
    }

    /// <summary>
    /// The chained assignment runs right to left, so Fader16 is written first and Fader01 last, and
    /// each write triggers its own UpdateMatrix, sixteen in all.
    /// </summary>
    public void ResetFaders()
    {
        Fader01 = Fader02 = Fader03 = Fader04 = Fader05 = Fader06 =
        Fader07 = Fader08 = Fader09 = Fader10 = Fader11 = Fader12 =
        Fader13 = Fader14 = Fader15 = Fader16 = 1.0;
    }

    /// <summary>
    /// Recolours the label brushes for a state code: 0 resets the solo colour, 1 marks solo and
    /// resets the mute colour, 2 resets the mute colour, and 3 marks mute. Each case stores the
    /// unsaturated colour for ChangeSoloMuteForeground and builds a brush at the current
    /// saturation. Any other code changes nothing.
    /// </summary>
    public void QAPLabelColor(int color)
    {
        // While a channel is soloed, codes 2 and 3 are ignored so the colours from code 1 stay.
        // SoloChan1 sets iSoloed to 1 only after its own mutes, so later single mute toggles leave
        // the labels alone.
        if (MainWindowViewModel.Instance.iSoloed != 0 && (color == 2 || color == 3)) return;
        var sat = elvezoOptions.Instance.PersonalizeOption.GetSaturationF();
        switch (color)
        {
            // Only the solo brush changes here; the mute brush keeps its current colour.
            case 0://default
                _SoloBtnTextOriginalColor = Color2.FromUInt(GeneralDataService.SoloDefaultColor);
                SoloBtnTextColor = new SolidColorBrush(Color2.FromUInt(GeneralDataService.SoloDefaultColor).SaturatePercent(sat));
                break;
            // Solo marks the solo label and at the same time resets the mute label, overriding the
            // muted colour left by the mutes that soloing sets.
            case 1://solo
                _SoloBtnTextOriginalColor = Color2.FromUInt(GeneralDataService.SoloSelectedColor);
                _MuteBtnTextOriginalColor = Color2.FromUInt(GeneralDataService.MuteDefaultColor);
                SoloBtnTextColor = new SolidColorBrush(Color2.FromUInt(GeneralDataService.SoloSelectedColor).SaturatePercent(sat));
                MuteBtnTextColor = new SolidColorBrush(Color2.FromUInt(GeneralDataService.MuteDefaultColor).SaturatePercent(sat));
                break;
            case 2://mute
                _MuteBtnTextOriginalColor = Color2.FromUInt(GeneralDataService.MuteDefaultColor);
                MuteBtnTextColor = new SolidColorBrush(Color2.FromUInt(GeneralDataService.MuteDefaultColor).SaturatePercent(sat));
                break;
            case 3://muted
                _MuteBtnTextOriginalColor = Color2.FromUInt(GeneralDataService.MuteSelectedColor);
                MuteBtnTextColor = new SolidColorBrush(Color2.FromUInt(GeneralDataService.MuteSelectedColor).SaturatePercent(sat));
                break;
        }
    }

    #endregion

    #region #functions

    /// <summary>
    /// Clears all sixteen solo radios. It does not call MutesClear itself, but each false write
    /// runs that radio's unchecked handler, so mutes are cleared sixteen times along the way, and
    /// iSoloed ends at 0.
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
    /// Writes false only to mute flags that are set, so channels already unmuted do not run
    /// UnMuteChan, timeline undimming or tag updates again. Afterwards it resets the mute colour,
    /// which is skipped while a channel is soloed, and empties the main tag model's mute list
    /// whichever tab is open.
    /// </summary>
    private void MutesClear()
    {
        if (chkMute01) chkMute01 = false;
        if (chkMute02) chkMute02 = false;
        if (chkMute03) chkMute03 = false;
        if (chkMute04) chkMute04 = false;
        if (chkMute05) chkMute05 = false;
        if (chkMute06) chkMute06 = false;
        if (chkMute07) chkMute07 = false;
        if (chkMute08) chkMute08 = false;
        if (chkMute09) chkMute09 = false;
        if (chkMute10) chkMute10 = false;
        if (chkMute11) chkMute11 = false;
        if (chkMute12) chkMute12 = false;
        if (chkMute13) chkMute13 = false;
        if (chkMute14) chkMute14 = false;
        if (chkMute15) chkMute15 = false;
        if (chkMute16) chkMute16 = false;
        QAPLabelColor(2);
        // Runs after the per-channel setters, which may have written to the tag list instead of
        // the tag model, so the tag model's list ends empty in either case.
        MainWindowViewModel.Instance.TagModel.ClearMuteChans();
    }

    /// <summary>
    /// Solos channel 1. With no file extracted it clears the other solos, mutes channels 2 to 16
    /// through their setters and marks the labels solo. In every case it then tells SoundPlayer to
    /// solo channel 1, records 1 in iSoloed and updates the matrix. SoundPlayer.Instance must be
    /// non-null, since these calls are not null-conditional.
    /// </summary>
    public void SoloChan1()
    {
        if (!WaveformViewModel.Instance.IsExtracted)
        {
            // SoloClear runs MutesClear, so the mutes set next start from a clean state; iSoloed
            // is 0 during them, so each MuteChan's muted colour still applies until code 1
            // replaces it.
            SoloClear(1);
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
            QAPLabelColor(1);
        }

        // Reached whether or not a file is extracted, so the player is soloed even when the mute
        // flags were left as they were.
        SoundPlayer.Instance.SoloMatrix(1);

        // iSoloed is set after the mutes, so from here on QAPLabelColor ignores mute colour
        // requests until a solo is cleared.
        MainWindowViewModel.Instance.iSoloed = 1;

        SoundPlayer.Instance.UpdateMatrix();
    }

    /// <summary>
    /// Same as SoloChan1 for channel 2: with no file extracted, channel 1 and channels 3 to 16 are
    /// muted.
    /// </summary>
    public void SoloChan2()
    {
        if (!WaveformViewModel.Instance.IsExtracted)
        {
            SoloClear(2);
            chkMute01 = true;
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
            QAPLabelColor(1);
        }

        SoundPlayer.Instance.SoloMatrix(2);
        MainWindowViewModel.Instance.iSoloed = 2;
        SoundPlayer.Instance.UpdateMatrix();
    }

    /// <summary>
    /// Same as SoloChan1 for channel 3, with SoloClear inside the extraction check.
    /// </summary>
    public void SoloChan3()
    {
        if (!WaveformViewModel.Instance.IsExtracted)
        {
            SoloClear(3);
            chkMute01 = true;
            chkMute02 = true;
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
            QAPLabelColor(1);
        }

        SoundPlayer.Instance.SoloMatrix(3);
        MainWindowViewModel.Instance.iSoloed = 3;
        SoundPlayer.Instance.UpdateMatrix();
    }

    /// <summary>
    /// Same as SoloChan1 for channel 4, with SoloClear inside the extraction check.
    /// </summary>
    public void SoloChan4()
    {
        if (!WaveformViewModel.Instance.IsExtracted)
        {
            SoloClear(4);
            chkMute01 = true;
            chkMute02 = true;
            chkMute03 = true;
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
            QAPLabelColor(1);
        }

        SoundPlayer.Instance.SoloMatrix(4);
        MainWindowViewModel.Instance.iSoloed = 4;
        SoundPlayer.Instance.UpdateMatrix();
    }

    /// <summary>
    /// Unlike SoloChan1 to SoloChan4, SoloClear runs before the extraction check, so the other
    /// solos and all mutes are cleared even when a file is extracted.
    /// </summary>
    public void SoloChan5()
    {
        SoloClear(5);

        if (!WaveformViewModel.Instance.IsExtracted)
        {
            chkMute01 = true;
            chkMute02 = true;
            chkMute03 = true;
            chkMute04 = true;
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

        SoundPlayer.Instance.SoloMatrix(5);
        MainWindowViewModel.Instance.iSoloed = 5;
        SoundPlayer.Instance.UpdateMatrix();
    }

    /// <summary>
    /// Same order as SoloChan5 for channel 6: SoloClear first, then mutes only when nothing is
    /// extracted.
    /// </summary>
    public void SoloChan6()
    {
        SoloClear(6);

        if (!WaveformViewModel.Instance.IsExtracted)
        {
            chkMute01 = true;
            chkMute02 = true;
            chkMute03 = true;
            chkMute04 = true;
            chkMute05 = true;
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

        SoundPlayer.Instance.SoloMatrix(6);
        MainWindowViewModel.Instance.iSoloed = 6;
        SoundPlayer.Instance.UpdateMatrix();
    }

    /// <summary>
    /// Like SoloChan1, SoloClear here runs only when no file is extracted.
    /// </summary>
    public void SoloChan7()
    {
        if (!WaveformViewModel.Instance.IsExtracted)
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

        SoundPlayer.Instance.SoloMatrix(7);
        MainWindowViewModel.Instance.iSoloed = 7;
        SoundPlayer.Instance.UpdateMatrix();
    }

    /// <summary>
    /// Like SoloChan7, channel 8 keeps SoloClear inside the extraction check.
    /// </summary>
    public void SoloChan8()
    {
        if (!WaveformViewModel.Instance.IsExtracted)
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

        SoundPlayer.Instance.SoloMatrix(8);
        MainWindowViewModel.Instance.iSoloed = 8;
        SoundPlayer.Instance.UpdateMatrix();
    }

    /// <summary>
    /// Like SoloChan5, SoloClear runs before the extraction check for channel 9.
    /// </summary>
    public void SoloChan9()
    {
        SoloClear(9);

        if (!WaveformViewModel.Instance.IsExtracted)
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

        SoundPlayer.Instance.SoloMatrix(9);
        MainWindowViewModel.Instance.iSoloed = 9;
        SoundPlayer.Instance.UpdateMatrix();
    }

    /// <summary>
    /// Channel 10 follows the SoloChan5 order, muting 1 to 9 and 11 to 16.
    /// </summary>
    public void SoloChan10()
    {
        SoloClear(10);

        if (!WaveformViewModel.Instance.IsExtracted)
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

        SoundPlayer.Instance.SoloMatrix(10);
        MainWindowViewModel.Instance.iSoloed = 10;
        SoundPlayer.Instance.UpdateMatrix();
    }

    /// <summary>
    /// Channel 11 follows the SoloChan5 order, muting 1 to 10 and 12 to 16.
    /// </summary>
    public void SoloChan11()
    {
        SoloClear(11);

        if (!WaveformViewModel.Instance.IsExtracted)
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

        SoundPlayer.Instance.SoloMatrix(11);
        MainWindowViewModel.Instance.iSoloed = 11;
        SoundPlayer.Instance.UpdateMatrix();
    }

    /// <summary>
    /// Channel 12 follows the SoloChan5 order.
    /// </summary>
    public void SoloChan12()
    {
        SoloClear(12);

        if (!WaveformViewModel.Instance.IsExtracted)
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

        SoundPlayer.Instance.SoloMatrix(12);
        MainWindowViewModel.Instance.iSoloed = 12;
        SoundPlayer.Instance.UpdateMatrix();
    }

    /// <summary>
    /// Channel 13 follows the SoloChan5 order.
    /// </summary>
    public void SoloChan13()
    {
        SoloClear(13);

        if (!WaveformViewModel.Instance.IsExtracted)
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

        SoundPlayer.Instance.SoloMatrix(13);
        MainWindowViewModel.Instance.iSoloed = 13;
        SoundPlayer.Instance.UpdateMatrix();
    }

    /// <summary>
    /// Channel 14 follows the SoloChan5 order.
    /// </summary>
    public void SoloChan14()
    {
        SoloClear(14);

        if (!WaveformViewModel.Instance.IsExtracted)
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

        SoundPlayer.Instance.SoloMatrix(14);
        MainWindowViewModel.Instance.iSoloed = 14;
        SoundPlayer.Instance.UpdateMatrix();
    }

    /// <summary>
    /// Channel 15 follows the SoloChan5 order.
    /// </summary>
    public void SoloChan15()
    {
        SoloClear(15);

        if (!WaveformViewModel.Instance.IsExtracted)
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

        SoundPlayer.Instance.SoloMatrix(15);
        MainWindowViewModel.Instance.iSoloed = 15;
        SoundPlayer.Instance.UpdateMatrix();
    }

    /// <summary>
    /// Channel 16 follows the SoloChan5 order, muting channels 1 to 15.
    /// </summary>
    public void SoloChan16()
    {
        SoloClear(16);

        if (!WaveformViewModel.Instance.IsExtracted)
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

        SoundPlayer.Instance.SoloMatrix(16);
        MainWindowViewModel.Instance.iSoloed = 16;
        SoundPlayer.Instance.UpdateMatrix();
    }

    /// <summary>
    /// Sets MainWindowViewModel.Chan1 to 0, updates the matrix and asks for the muted colour, which
    /// QAPLabelColor skips while a channel is soloed. Called by the chkMute01 setter after the flag
    /// is stored.
    /// </summary>
    public void MuteChan1()
    {
        // Writing 0 before UpdateMatrix means the update already sees the muted value.
        MainWindowViewModel.Instance.Chan1 = 0;
        SoundPlayer.Instance.UpdateMatrix();
        QAPLabelColor(3);
    }

    /// <summary>
    /// Channel 2 version; all sixteen MuteChan methods differ only in the Chan field they write.
    /// </summary>
    public void MuteChan2()
    {
        MainWindowViewModel.Instance.Chan2 = 0;
        SoundPlayer.Instance.UpdateMatrix();
        QAPLabelColor(3);
    }

    public void MuteChan3()
    {
        MainWindowViewModel.Instance.Chan3 = 0;
        SoundPlayer.Instance.UpdateMatrix();
        QAPLabelColor(3);
    }

    public void MuteChan4()
    {
        MainWindowViewModel.Instance.Chan4 = 0;
        SoundPlayer.Instance.UpdateMatrix();
        QAPLabelColor(3);
    }

    public void MuteChan5()
    {
        MainWindowViewModel.Instance.Chan5 = 0;
        SoundPlayer.Instance.UpdateMatrix();
        QAPLabelColor(3);
    }

    public void MuteChan6()
    {
        MainWindowViewModel.Instance.Chan6 = 0;
        SoundPlayer.Instance.UpdateMatrix();
        QAPLabelColor(3);
    }

    public void MuteChan7()
    {
        MainWindowViewModel.Instance.Chan7 = 0;
        SoundPlayer.Instance.UpdateMatrix();
        QAPLabelColor(3);
    }

    public void MuteChan8()
    {
        MainWindowViewModel.Instance.Chan8 = 0;
        SoundPlayer.Instance.UpdateMatrix();
        QAPLabelColor(3);
    }

    public void MuteChan9()
    {
        MainWindowViewModel.Instance.Chan9 = 0;
        SoundPlayer.Instance.UpdateMatrix();
        QAPLabelColor(3);
    }

    public void MuteChan10()
    {
        MainWindowViewModel.Instance.Chan10 = 0;
        SoundPlayer.Instance.UpdateMatrix();
        QAPLabelColor(3);
    }

    public void MuteChan11()
    {
        MainWindowViewModel.Instance.Chan11 = 0;
        SoundPlayer.Instance.UpdateMatrix();
        QAPLabelColor(3);
    }

    public void MuteChan12()
    {
        MainWindowViewModel.Instance.Chan12 = 0;
        SoundPlayer.Instance.UpdateMatrix();
        QAPLabelColor(3);
    }

    public void MuteChan13()
    {
        MainWindowViewModel.Instance.Chan13 = 0;
        SoundPlayer.Instance.UpdateMatrix();
        QAPLabelColor(3);
    }

    public void MuteChan14()
    {
        MainWindowViewModel.Instance.Chan14 = 0;
        SoundPlayer.Instance.UpdateMatrix();
        QAPLabelColor(3);
    }

    public void MuteChan15()
    {
        MainWindowViewModel.Instance.Chan15 = 0;
        SoundPlayer.Instance.UpdateMatrix();
        QAPLabelColor(3);
    }

    /// <summary>
    /// Last MuteChan method; reached when chkMute16 is written true, including from SoloChan1 to
    /// SoloChan15.
    /// </summary>
    public void MuteChan16()
    {
        MainWindowViewModel.Instance.Chan16 = 0;
        SoundPlayer.Instance.UpdateMatrix();
        QAPLabelColor(3);
    }

    /// <summary>
    /// Sets Chan1 back to 1 and updates the matrix through AnyChannel_UnChecked, then picks the
    /// label colour from the remaining mutes: code 3 if any other flag is still set, code 2 if
    /// none. chkMute01 is already false when this runs, so it does not count.
    /// </summary>
    public void UnMuteChan1()
    {
        MainWindowViewModel.Instance.Chan1 = 1;
        AnyChannel_UnChecked(1);
        if (bIsAnyChannelMuted()) QAPLabelColor(3);
        else QAPLabelColor(2);
    }

    /// <summary>
    /// Channel 2 version; each UnMuteChan restores its own Chan field to 1 and uses the same colour
    /// choice.
    /// </summary>
    public void UnMuteChan2()
    {
        MainWindowViewModel.Instance.Chan2 = 1;
        AnyChannel_UnChecked(2);
        if (bIsAnyChannelMuted()) QAPLabelColor(3);
        else QAPLabelColor(2);
    }

    public void UnMuteChan3()
    {
        MainWindowViewModel.Instance.Chan3 = 1;
        AnyChannel_UnChecked(3);
        if (bIsAnyChannelMuted()) QAPLabelColor(3);
        else QAPLabelColor(2);
    }

    public void UnMuteChan4()
    {
        MainWindowViewModel.Instance.Chan4 = 1;
        AnyChannel_UnChecked(4);
        if (bIsAnyChannelMuted()) QAPLabelColor(3);
        else QAPLabelColor(2);
    }

    public void UnMuteChan5()
    {
        MainWindowViewModel.Instance.Chan5 = 1;
        AnyChannel_UnChecked(5);
        if (bIsAnyChannelMuted()) QAPLabelColor(3);
        else QAPLabelColor(2);
    }

    public void UnMuteChan6()
    {
        MainWindowViewModel.Instance.Chan6 = 1;
        AnyChannel_UnChecked(6);
        if (bIsAnyChannelMuted()) QAPLabelColor(3);
        else QAPLabelColor(2);
    }

    public void UnMuteChan7()
    {
        MainWindowViewModel.Instance.Chan7 = 1;
        AnyChannel_UnChecked(7);
        if (bIsAnyChannelMuted()) QAPLabelColor(3);
        else QAPLabelColor(2);
    }

    public void UnMuteChan8()
    {
        MainWindowViewModel.Instance.Chan8 = 1;
        AnyChannel_UnChecked(8);
        if (bIsAnyChannelMuted()) QAPLabelColor(3);
        else QAPLabelColor(2);
    }

    public void UnMuteChan9()
    {
        MainWindowViewModel.Instance.Chan9 = 1;
        AnyChannel_UnChecked(9);
        if (bIsAnyChannelMuted()) QAPLabelColor(3);
        else QAPLabelColor(2);
    }

    public void UnMuteChan10()
    {
        MainWindowViewModel.Instance.Chan10 = 1;
        AnyChannel_UnChecked(10);
        if (bIsAnyChannelMuted()) QAPLabelColor(3);
        else QAPLabelColor(2);
    }

    public void UnMuteChan11()
    {
        MainWindowViewModel.Instance.Chan11 = 1;
        AnyChannel_UnChecked(11);
        if (bIsAnyChannelMuted()) QAPLabelColor(3);
        else QAPLabelColor(2);
    }

    public void UnMuteChan12()
    {
        MainWindowViewModel.Instance.Chan12 = 1;
        AnyChannel_UnChecked(12);
        if (bIsAnyChannelMuted()) QAPLabelColor(3);
        else QAPLabelColor(2);
    }

    public void UnMuteChan13()
    {
        MainWindowViewModel.Instance.Chan13 = 1;
        AnyChannel_UnChecked(13);
        if (bIsAnyChannelMuted()) QAPLabelColor(3);
        else QAPLabelColor(2);
    }

    public void UnMuteChan14()
    {
        MainWindowViewModel.Instance.Chan14 = 1;
        AnyChannel_UnChecked(14);
        if (bIsAnyChannelMuted()) QAPLabelColor(3);
        else QAPLabelColor(2);
    }

    public void UnMuteChan15()
    {
        MainWindowViewModel.Instance.Chan15 = 1;
        AnyChannel_UnChecked(15);
        if (bIsAnyChannelMuted()) QAPLabelColor(3);
        else QAPLabelColor(2);
    }

    /// <summary>
    /// Last UnMuteChan method; like the others its colour choice is skipped while a channel is
    /// soloed.
    /// </summary>
    public void UnMuteChan16()
    {
        MainWindowViewModel.Instance.Chan16 = 1;
        AnyChannel_UnChecked(16);
        if (bIsAnyChannelMuted()) QAPLabelColor(3);
        else QAPLabelColor(2);
    }

    /// <summary>
    /// True when any of the sixteen mute flags is set, false when all are clear; it reads the
    /// properties, so it sees values stored by SetProperty a moment earlier.
    /// </summary>
    private bool bIsAnyChannelMuted()
    {
        if (chkMute01 || chkMute02 || chkMute03 || chkMute04 || chkMute05 || chkMute06 || chkMute07 || chkMute08 || chkMute09
            || chkMute10 || chkMute11 || chkMute12 || chkMute13 || chkMute14 || chkMute15 || chkMute16)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Shared by every UnMuteChan method to refresh the matrix after a channel's value returns to
    /// 1.
    /// </summary>
    private void AnyChannel_UnChecked(int exceptionIdx)
    {
        SoundPlayer.Instance.UpdateMatrix();
    }

    /// <summary>
    /// Stores the flag, then acts only during a search. Turning mono on updates the matrix, turns
    /// stereo off through its setter, sets the main view model's mono flag and shows a mark;
    /// turning it off clears the main flag and then updates the matrix. Without a search only this
    /// local flag changes.
    /// </summary>
    public bool IsDmixMono
    {
        get => _IsDmixMono;
        set
        {
            SetProperty(ref _IsDmixMono, value);
            if (value && MainWindowViewModel.Instance.bSearched)
            {
                // Order here: a matrix update, then stereo off, whose setter updates the matrix
                // again, then the main mono flag and the mark.
                SoundPlayer.Instance.UpdateMatrix();
                IsDmixStereo = false;
                MainWindowViewModel.Instance.IsDmixMono = true;
                Utils.SetMark("Mono DownMix Active!", true);
            }
            else if (MainWindowViewModel.Instance.bSearched)
            {
                // The main flag is cleared before the update, so the matrix is rebuilt with mono
                // off.
                MainWindowViewModel.Instance.IsDmixMono = false;
                SoundPlayer.Instance.UpdateMatrix();
            }
        }
    }

    /// <summary>
    /// Turning stereo on during a search switches mono off through its setter, which clears the
    /// main mono flag and updates the matrix, and shows a mark. Any write during a search ends with
    /// one more matrix update. The stereo state is kept only in this class and read through
    /// getDownMix.
    /// </summary>
    public bool IsDmixStereo
    {
        get => _IsDmixStereo;
        set
        {
            SetProperty(ref _IsDmixStereo, value);
            if (value && MainWindowViewModel.Instance.bSearched)
            {
                // Mono's setter with false never writes IsDmixStereo, so the two setters do not
                // recurse into each other.
                IsDmixMono = false;
                Utils.SetMark("Stereo DownMix Active!", true);

            }

            // Runs for both true and false writes, so even clearing stereo refreshes the matrix
            // during a search.
            if (MainWindowViewModel.Instance.bSearched) SoundPlayer.Instance.UpdateMatrix();
        }
    }

    /// <summary>
    /// During a search, turning mash on shows the save buttons and relabels the first one with a
    /// shortcut hint; turning it off keeps the buttons shown for split files and otherwise ties
    /// them to IsEditedWF. Without a search only the flag changes. saveBtns must hold at least one
    /// entry when mash is turned on.
    /// </summary>
    public bool IsMashed
    {
        get => _IsMashed;
        set
        {
            SetProperty(ref _IsMashed, value);
            if (value && MainWindowViewModel.Instance.bSearched)
            {
                WaveformViewModel.Instance.bShowSaveBtns = true;
                WaveformViewModel.Instance.saveBtns[0].strSaveName = "Mash & Replace";
                // Utils.IsMacOS picks the CMD or Ctrl wording of the same shortcut hint.
                WaveformViewModel.Instance.saveBtns[0].strSaveToolTip = Utils.IsMacOS() ? "Mash & Replace (CMD+S)" : "Mash & Replace (Ctrl+S)";
            }
            else if (MainWindowViewModel.Instance.bSearched)
            {
                // Split files keep the save buttons visible whether or not the waveform was
                // edited.
                if (SoundPlayer.Instance._IsSplitFiles)
                {
                    WaveformViewModel.Instance.bShowSaveBtns = true;
                }
                else
                {
                    WaveformViewModel.Instance.bShowSaveBtns = MainWindowViewModel.Instance.IsEditedWF;
                }
            }
        }
    }

    /// <summary>
    /// Maps the state to a code: 0 for no downmix and no extracted file, 1 when mono is on or a
    /// file is extracted, 2 when only stereo is on. Extraction outranks stereo, so with
    /// IsDmixStereo and IsExtracted both true the second check returns 1; if mono and stereo were
    /// both set, mono wins with 1.
    /// </summary>
    public int getDownMix()
    {
        if ((!IsDmixMono && !IsDmixStereo) && !WaveformViewModel.Instance.IsExtracted) return 0; //Default
        if (IsDmixMono || WaveformViewModel.Instance.IsExtracted) return 1; //Mono
        if (IsDmixStereo) return 2; //Stereo
        return 0; //Default
    }

    #endregion
}
