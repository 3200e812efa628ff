/*
 * Drives the pitch slider tool. It keeps one slider value, read in one of three modes stored in
 * the shared options: null is semitones from -24 to 24, true is percent from -100 to 200, and
 * false is a sample rate from 50 to 192000 Hz. That value is turned into
 * SoundPlayer.Instance.Pitch and shown with its unit in an editable text box. Any write to
 * sliderPitch, whether from the bound slider, SetSliderPitch or Enter in the text box, updates the
 * player pitch, the display and the tag model or tag list. SetPitchSliderModeAndValue sets range,
 * mode and value together for a stream's sample rate, raising change notices on the backing fields
 * so the mode setter's reset to default is skipped. SetSliderPitch sets IsMoveSlider just before a
 * write, and the sliderPitch setter reads it and then resets it.
 */
using Dock.Model.Mvvm.Controls;
using FluentAvalonia.UI.Controls;
using elvezo.Database;
using elvezo.Helper;
using elvezo.Model.Enum;
using elvezo.MenuBinding;
using elvezo.Models;
using elvezo.Services;
using System;
using System.IO;
using System.Linq;
using System.Reactive;
using ReactiveUI;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.Interactivity;
using System.Text.RegularExpressions;
using System.Globalization;
using elvezo.ViewModels.Documents;
using elvezo.Views.Tools;
using elvezo.Models.Options;

namespace elvezo.ViewModels.Tools
{
    public class PitchSliderViewModel : Tool
    {
        /// <summary>
        /// Holds the last constructed instance; the constructor sets it before anything else so
        /// other code can reach the tool through it.
        /// </summary>
        public static PitchSliderViewModel Instance;
        public PitchSliderViewModel()
        {
            Instance = this;

            // TextBox
            txtTimeDisplay_MouseDoubleClick = ReactiveCommand.Create<RoutedEventArgs>(OnTxtTimeDisplay_MouseDoubleClick);
            txtTimeDisplay_KeyUp = ReactiveCommand.Create<KeyEventArgs>(OnTxtTimeDisplay_KeyUp);
            txtTimeDisplay_GotFocus = ReactiveCommand.Create<GotFocusEventArgs>(OnTxtTimeDisplay_GotFocus);
            txtTimeDisplay_LostFocus = ReactiveCommand.Create<RoutedEventArgs>(OnTxtTimeDisplay_LostFocus);
            // Slider
            SliderPitch_MouseDoubleClick = ReactiveCommand.Create<RoutedEventArgs>(OnSliderPitch_MouseDoubleClick);
            sliderPitch_GotMouseCapture = ReactiveCommand.Create<RoutedEventArgs>(OnSliderPitch_GotMouseCapture);
            MouseWheelChanged = ReactiveCommand.Create<PointerWheelEventArgs>(OnMouseWheelHandler);

            // Reads the stored mode back through the property setter, so construction already sets
            // the slider range, calls MainWindowViewModel.Instance.SetPitchSliderToDefault and
            // records the mode code, which needs MainWindowViewModel.Instance to exist.
            IsPitchSliderMode = elvezoOptions.Instance.MainOption.IsPitchSliderMode;
        }

        //-------------------------------------------------
        // TextBox
        //-------------------------------------------------

        private bool IsMoveSlider = true;

        private bool _IsVisiblePanel = true;

        public bool IsVisiblePanel
        {
            get => _IsVisiblePanel;
            set => SetProperty(ref _IsVisiblePanel, value);
        }

        private bool _IsSliderInteractive = true;

        public bool IsSliderInteractive
        {
            get => _IsSliderInteractive;
            set => SetProperty(ref _IsSliderInteractive, value);
        }

        /// <summary>
        /// While true, the sliderPitch setter drops every write, so a slider clamping its value
        /// during a range change cannot push a value to the player; SetPitchSliderModeAndValue
        /// raises it only around its range assignments.
        /// </summary>
        public bool _suppressSliderPitchChange;

        //-------------------------------------------------
        // Media Time
        //-------------------------------------------------

        private string _txtTimeDisplay = "";

        public string txtTimeDisplay
        {
            get => _txtTimeDisplay;
            set => SetProperty(ref _txtTimeDisplay, value);
        }


        //-------------------------------------------------
        // ToolTipService
        //-------------------------------------------------

        public ToolTipService ToolTipService
        {
            get { return elvezo.MenuBinding.ToolTipService.Instance; }
        }

        //-------------------------------------------------
        // Commands
        //-------------------------------------------------

        #region Menu Commands

        //-------------------------------------------------
        // TextBox
        //-------------------------------------------------

        public ReactiveCommand<RoutedEventArgs, Unit> txtTimeDisplay_MouseDoubleClick { get; }

        public ReactiveCommand<KeyEventArgs, Unit> txtTimeDisplay_KeyUp { get; }

        public ReactiveCommand<GotFocusEventArgs, Unit> txtTimeDisplay_GotFocus { get; }

        public ReactiveCommand<RoutedEventArgs, Unit> txtTimeDisplay_LostFocus { get; }

        public ReactiveCommand<RoutedEventArgs, Unit> SliderPitch_MouseDoubleClick { get; }
        public ReactiveCommand<RoutedEventArgs, Unit> sliderPitch_GotMouseCapture { get; }

        public ReactiveCommand<PointerWheelEventArgs, Unit> MouseWheelChanged { get; }

        #endregion Menu Commands

        #region Command Events

        private void OnTxtTimeDisplay_MouseDoubleClick(RoutedEventArgs e)
        {
            if (SoundPlayer.Instance == null)
            {
                return;
            }

            SoundPlayer.Instance.Pause();

            Utils.ClearMark();

            // Shows the bare slider value rounded to a whole number with Math.Round's default
            // to-even rule, so 12.5 becomes "12" and 13.5 becomes "14"; no unit is added.
            txtTimeDisplay = Math.Round(sliderPitch).ToString();

            SelectAll();
        }

        /// <summary>
        /// Supplied by the view to select the text box contents; it is invoked without a null
        /// check, so it has to be set before a double-click reaches
        /// OnTxtTimeDisplay_MouseDoubleClick.
        /// </summary>
        public Action SelectAll { get; set; }

        private void OnTxtTimeDisplay_GotFocus(GotFocusEventArgs e)
        {
            // Paired with SetGestureForTextBox in OnTxtTimeDisplay_LostFocus for as long as the
            // text box holds focus.
            MainWindowViewModel.Instance.KeyBindingService.ResetGestureForTextBox();

            // Strips whichever unit suffix is shown so the user edits a bare number;
            // OnTxtTimeDisplay_LostFocus puts the unit for the current mode back.
            txtTimeDisplay = txtTimeDisplay.Replace(" Hz", "");
            txtTimeDisplay = txtTimeDisplay.Replace(" %", "");
            txtTimeDisplay = txtTimeDisplay.Replace(" semi", "");

            SoundPlayer.Instance.Pause();

            Utils.ClearMark();

            var tb = e.Source as TextBox;
            // Posting defers selection and focus until the current focus event has finished,
            // rather than running them inside it.
            Dispatcher.UIThread.Post(() =>
            {
                tb.SelectAll();
                tb.Focus();
            });
        }
        private void OnTxtTimeDisplay_LostFocus(RoutedEventArgs e)
        {
            MainWindowViewModel.Instance.KeyBindingService.SetGestureForTextBox();

            // Appends the suffix only when it is missing, so leaving the box after Enter has
            // already written "+3 semi" does not double it.
            if (IsPitchSliderMode == null)
            {
                if (!txtTimeDisplay.Contains("semi"))
                {
                    txtTimeDisplay += " semi";
                }
            }
            else if (IsPitchSliderMode == false)
            {
                if (!txtTimeDisplay.Contains("Hz"))
                {
                    txtTimeDisplay += " Hz";
                }

            }
            else
            {
                if (!txtTimeDisplay.Contains("%"))
                {
                    txtTimeDisplay += " %";
                }
            }
        }

        private void LoseFocus(object sender)
        {
            ResultsViewModel.Instance.FocusDataGrid();
        }

        private void OnTxtTimeDisplay_KeyUp(KeyEventArgs e)
        {
            // Warns on any character other than a digit, but a minus, plus or dot anywhere in the
            // text suppresses the warning: "12a" warns, while "-3" and "1.5x" do not.
            if (Regex.IsMatch(txtTimeDisplay, @"[^0-9]"))
            {
                if (!txtTimeDisplay.Contains("-") && !txtTimeDisplay.Contains("+") && !txtTimeDisplay.Contains("."))
                {
                    Utils.SetMark("Numbers only Please!", true, false);
                }
            }

            var sender = e.Source as TextBox;

            if (e.Key == Key.Enter)
            {
                try
                {
                    Utils.ClearMark();

                    // The sign comes only from a leading minus, because the next step strips
                    // everything but digits and dots.
                    var isMinus = false;
                    if (txtTimeDisplay.StartsWith("-"))
                        isMinus = true;

                    var txtValue = Regex.Replace(txtTimeDisplay, @"[^0-9.]", "");
                    if (txtValue == "")
                    {
                        return;
                    }

                    var val = (float)Convert.ToDouble(txtValue, CultureInfo.InvariantCulture);
                    // Semitone mode is clamped to -24..24 and shown with an explicit sign, so "30"
                    // becomes "+24 semi" and "-3.5" becomes "-3.5 semi".
                    if (IsPitchSliderMode == null)
                    {
                        if (isMinus)
                            val = -Math.Abs(val);

                        if (val > 24)
                            val = 24;
                        if (val < -24)
                            val = -24;

                        // Passing false marks the write as typed input, so the setter enables
                        // continue and shuffle instead of calling SmartLoop(true).
                        SetSliderPitch((float)val, false);
                        if (isMinus)
                            txtTimeDisplay = val.ToString() + " semi";
                        else
                            txtTimeDisplay = "+" + val.ToString() + " semi";
                    }
                    else if (IsPitchSliderMode == true)
                    {
                        if (isMinus)
                            val = -Math.Abs(val);

                        // Percent mode is clamped to -100..200, so "250" becomes "+200 %".
                        if (val > 200)
                            val = 200;
                        if (val < -100)
                            val = -100;

                        SetSliderPitch((float)val, false);
                        if (isMinus)
                            txtTimeDisplay = val.ToString() + " %";
                        else
                            txtTimeDisplay = "+" + val.ToString() + " %";
                    }
                    else
                    {
                        // Sample-rate mode has no negative values: a leading minus or anything
                        // below 50 becomes 50, anything above 192000 becomes 192000, and no sign
                        // is shown, so "-8000" gives "50 Hz".
                        if (isMinus || val < 50)
                            val = 50;
                        else if (val > 192000)
                            val = 192000;

                        SetSliderPitch((float)val, false);
                        txtTimeDisplay = val.ToString() + " Hz";
                    }

                    // Marks the key as handled, then hands focus to the results grid through
                    // LoseFocus.
                    e.Handled = true;
                    LoseFocus(sender);
                }
                catch
                {
                    Utils.SetMark("Numbers only Please!", true, false);
                }
            }
        }

        private void OnSliderPitch_GotMouseCapture(RoutedEventArgs e)
        {
            // Holding Ctrl (or Cmd) while grabbing the slider skips the SmartLoop(true) call.
            if (!Utils.IsCtrlOrCMDKeyDown())
            {
                InfoStripViewModel.Instance.SmartLoop(true);
            }
        }

        private void OnSliderPitch_MouseDoubleClick(RoutedEventArgs e)
        {
            MainWindowViewModel.Instance.SetPitchSliderToDefault();
        }

        private void OnMouseWheelHandler(PointerWheelEventArgs e)
        {

        }

        /// <summary>
        /// Records whether the coming write is a slider move before assigning, because the
        /// sliderPitch setter reads IsMoveSlider and then resets it to true. If the setter returns
        /// early (no main window, no search or no file info), the flag keeps the value set here
        /// until a later write gets that far.
        /// </summary>
        public void SetSliderPitch(float value, bool isMoveSlider = true)
        {
            IsMoveSlider = isMoveSlider;

            sliderPitch = value;
        }

        /// <summary>
        /// Captured once when the instance is created; IsPitchSliderLock reads and writes through
        /// this reference, while IsPitchSliderMode goes through elvezoOptions.Instance.MainOption
        /// every time.
        /// </summary>
        private Models.Options.MainOption _MainOption = elvezoOptions.Instance.MainOption;

        /// <summary>
        /// Sets range, mode label, stored mode, slider value, player pitch and display for a stream
        /// with sample rate sr in one pass. Unlike the IsPitchSliderMode setter, it neither resets
        /// the slider to its default nor records the mode in the tag model.
        /// </summary>
        public void SetPitchSliderModeAndValue(float sr, bool? mode, float value)
        {
            var showValue = Math.Round(value, 1);
            var showMode = " Hz";

            if (mode == null)
            {
                // Suppressed so a slider clamping its value to the new range cannot run the
                // sliderPitch setter with a stale value; the value is set explicitly afterwards.
                _suppressSliderPitchChange = true;
                SliderPitchMax = 24;
                SliderPitchMin = -24;
                SliderPitchDefaultValue = 0;
                _suppressSliderPitchChange = false;
                SliderModeText = "Semi";
                showMode = " semi";
            }
            else if (mode == true)
            {
                _suppressSliderPitchChange = true;
                SliderPitchMax = 200;
                SliderPitchMin = -100;
                SliderPitchDefaultValue = 0;
                _suppressSliderPitchChange = false;
                SliderModeText = "Pct.%";
                showMode = " %";
            }
            else
            {
                _suppressSliderPitchChange = true;
                SliderPitchMax = 192000;
                SliderPitchMin = 50;
                // In sample-rate mode the default is the stream's own rate; the other modes
                // default to 0, which the formulas below turn into a pitch equal to sr.
                SliderPitchDefaultValue = sr;
                _suppressSliderPitchChange = false;
                SliderModeText = "S.R.";
                showValue = Math.Round(showValue, 0);
            }

            // Raises the notices through the backing fields, so the IsPitchSliderMode and
            // sliderPitch setters and their side effects do not run.
            SetProperty(ref elvezoOptions.Instance.MainOption.IsPitchSliderMode, mode, nameof(IsPitchSliderMode));

            SetProperty(ref _sliderPitch, value, nameof(sliderPitch));

            var val = value;

            // Percent example with sr 44100: value 50 gives 44100 + 50 * 441 = 66150, and value
            // -25 gives 44100 - 25 * 441 = 33075. In sample-rate mode the value is the pitch
            // itself.
            if (value >= 0)
            {
                if (mode == false)
                {
                    SoundPlayer.Instance.Pitch = val;
                }
                else if (mode == true)
                {
                    SoundPlayer.Instance.Pitch = sr + (float)value * (sr / 100);
                }
                else
                {
                    SoundPlayer.Instance.Pitch =
                        (float)(sr * Math.Pow(1.059463094359, val));
                }
            }
            else
            {
                val = Math.Abs(val);
                if (mode == true)
                {
                    SoundPlayer.Instance.Pitch = sr - val * (sr / 100);
                }
                else if (mode == null)
                {
                    SoundPlayer.Instance.Pitch =
                        (float)(sr / Math.Pow(1.059463094359, val));
                }
            }

            // Passes whether the resulting pitch differs from sr.
            InfoStripViewModel.Instance.SmartLoop(Math.Abs(sr - SoundPlayer.Instance.Pitch) > float.Epsilon);

            if (!InfoStripViewModel.Instance.IsRecord)
            {
                // Percent values beyond ±99.95 show as exactly "100 %" or "-100 %". Other values
                // show rounded to one decimal, or to whole hertz in sample-rate mode, with no plus
                // sign.
                if (Math.Abs(value) > 99.95 && mode == true)
                {
                    if (value < 0)
                    {
                        txtTimeDisplay = "-100 %";
                    }
                    else
                    {
                        txtTimeDisplay = "100 %";
                    }
                }
                else
                {
                    txtTimeDisplay = showValue.ToString() + showMode;
                }
            }
        }

        public bool? IsPitchSliderMode
        {
            get { return elvezoOptions.Instance.MainOption.IsPitchSliderMode; }
            set
            {
                // Saves the mode in the shared options, then applies the new range and resets the
                // slider to default. It records a mode code (0 semitone, 1 percent, 2 sample rate)
                // in the tag list while the tag editor tab is shown, otherwise in the current tag
                // model; these codes differ from the local type numbers in the sliderPitch setter.
                SetProperty(ref elvezoOptions.Instance.MainOption.IsPitchSliderMode, value);

                if (value == null) // Semitone
                {
                    SliderPitchMax = 24;
                    SliderPitchMin = -24;
                    MainWindowViewModel.Instance.SetPitchSliderToDefault();
                    SliderModeText = "Semi";

                    if (MainWindowViewModel.Instance.TabState == TabStateEnum.TagEditor)
                    {
                        TaglistViewModel.Instance.UpdateTaglistPitchSliderMode(0);
                    }
                    else
                    {
                        MainWindowViewModel.Instance.TagModel.pitchSliderMode = 0;
                    }
                }
                else if (value == true) // Percent
                {
                    SliderPitchMax = 200;
                    SliderPitchMin = -100;
                    MainWindowViewModel.Instance.SetPitchSliderToDefault();
                    SliderModeText = "Pct.%";

                    if (MainWindowViewModel.Instance.TabState == TabStateEnum.TagEditor)
                    {
                        TaglistViewModel.Instance.UpdateTaglistPitchSliderMode(1);
                    }
                    else
                    {
                        MainWindowViewModel.Instance.TagModel.pitchSliderMode = 1;
                    }
                }
                else // S.R.
                {
                    SliderPitchMax = 192000;
                    SliderPitchMin = 50;
                    MainWindowViewModel.Instance.SetPitchSliderToDefault();
                    SliderModeText = "S.R.";

                    if (MainWindowViewModel.Instance.TabState == TabStateEnum.TagEditor)
                    {
                        TaglistViewModel.Instance.UpdateTaglistPitchSliderMode(2);
                    }
                    else
                    {
                        MainWindowViewModel.Instance.TagModel.pitchSliderMode = 2;
                    }
                }
            }
        }

        public bool IsPitchSliderLock
        {
            get { return _MainOption.IsPitchSliderLock; }
            set
            {
                // Only announces the new state; the lock takes effect in ReapplyLockedPitch.
                SetProperty(ref _MainOption.IsPitchSliderLock, value);

                if (value)
                {
                    Utils.SetMark("Pitch Slider Locked!", true, false);
                }
                else
                {
                    Utils.SetMark("Pitch Slider Unlocked!", true, false);
                }
            }
        }

        /// <summary>
        /// Moves the bound slider without touching player pitch, text or tags, because the setter
        /// is bypassed.
        /// </summary>
        public void UpdateSliderVisualOnly(float value)
        {
            SetProperty(ref _sliderPitch, value, nameof(sliderPitch));
        }
        

        /// <summary>
        /// A locked slider keeps its setting from sound to sound: once a new stream's sample rate
        /// (sr) is known, the slider range is set for it and the locked value applied again.
        /// </summary>
        public void ReapplyLockedPitch(float sr)
        {
            // Runs for a locked slider or once after a transfer; the transfer flag is cleared
            // first so it applies to one stream only.
            if (!IsPitchSliderLock && !ReapplyPitchAfterTransfer)
                return;
            ReapplyPitchAfterTransfer = false;
            // The current value is kept and reinterpreted against the new sample rate.
            // SetSliderPitch then writes the same value again, and because the setter does not
            // check whether SetProperty reported a change, this still refreshes pitch, text and
            // tag model with IsMoveSlider false.
            float value = _sliderPitch;
            SetPitchSliderModeAndValue(sr, IsPitchSliderMode, value);
            SetSliderPitch(value, false);
        }

        /// <summary>
        /// Set by a transfer before it stops playback, so the next stream gets pitch and speed applied again.
        /// </summary>
        public bool ReapplyPitchAfterTransfer;

        private float _sliderPitch;
        public float sliderPitch
        {
            get => _sliderPitch;
            set
            {
                // While a range change is in progress, the write is dropped entirely, including
                // the backing field.
                if (_suppressSliderPitchChange)
                {
                    return;
                }

                // The field is stored before the checks below, so with no main window, no search
                // or no file info only the slider value changes.
                SetProperty(ref _sliderPitch, value);

                if (MainWindowViewModel.Instance == null)
                {
                    return;
                }

                if (!MainWindowViewModel.Instance.bSearched)
                {
                    return;
                }

                var info = MainWindowViewModel.Instance.GetFileInfo();
                if (info == null)
                {
                    return;
                }

                // A slider move calls SmartLoop(true); a typed or reapplied value enables continue
                // and shuffle instead. Either way the flag goes back to true for the next write.
                if (IsMoveSlider)
                    InfoStripViewModel.Instance.SmartLoop(true);
                else if (InfoStripViewModel.Instance != null)
                {
                    InfoStripViewModel.Instance.IsContinueEnabled = true;
                    InfoStripViewModel.Instance.IsShuffleEnabled = true;
                }
                IsMoveSlider = true;

                PitchSliderView.Instance.CloseToolTip();

                // The value goes to the tag list while the tag editor tab is shown, otherwise to
                // the current tag model.
                if (MainWindowViewModel.Instance.TabState == TabStateEnum.TagEditor)
                {
                    TaglistViewModel.Instance.UpdateTagListPitchSliderValue(value);
                }
                else
                {
                    MainWindowViewModel.Instance.TagModel.sliderPitchValue = value;
                }

                var showValue = Math.Round(sliderPitch, 1);
                var type = 0;
                var showMode = " Hz";
                var showPlus = "";

                var sr = info.sample_rate.Value;
                // With a zero sample rate the tag is updated, but player pitch and text are left
                // alone.
                if (sr == 0)
                {
                    return;
                }

                // Local type codes are 0 sample rate, 1 percent and 2 semitone. Semitone and
                // percent show a plus sign for positive values, so 12.34 gives "+12.3 semi", while
                // sample rate is rounded to whole hertz.
                if (IsPitchSliderMode == null)
                {
                    type = 2;
                    showPlus = "+";
                    showMode = " semi";
                }
                else if (IsPitchSliderMode == true)
                {
                    type = 1;
                    showPlus = "+";
                    showMode = " %";
                }
                else
                {
                    showValue = Math.Round(showValue, 0);
                }

                var val = sliderPitch;

                if (sliderPitch >= 0)
                {
                    if (type == 0) // Hz
                    {
                        SoundPlayer.Instance.Pitch = val;
                    }
                    else if (type == 1) // %
                    {
                        SoundPlayer.Instance.Pitch = sr + sliderPitch * (sr / 100);
                    }
                    else // semi
                    {
                        // The semitone branch writes the text and returns early; percent and
                        // sample rate share the write below.
                        SoundPlayer.Instance.Pitch = (float)(sr * Math.Pow(1.059463094359, val));

                        if (!InfoStripViewModel.Instance.IsRecord)
                        {
                            txtTimeDisplay = showPlus.ToString() + showValue.ToString() + showMode.ToString();
                        }
                        return;
                    }

                    if (!InfoStripViewModel.Instance.IsRecord)
                    {
                        txtTimeDisplay = showPlus.ToString() + showValue.ToString() + showMode.ToString();
                    }
                }
                else
                {
                    // Below -99.95 percent, only the text changes, pinned to "-100 %".
                    if (Math.Abs(sliderPitch) > 99.95 && type == 1)
                    {
                        if (!InfoStripViewModel.Instance.IsRecord)
                        {
                            txtTimeDisplay = "-100 %";
                        }
                    }
                    else
                    {
                        // Negative values work on the magnitude: percent -25 with sr 44100 gives
                        // 44100 - 25 * 441 = 33075, shown as "-25 %".
                        val = Math.Abs(val);

                        if (type == 0) // Hz
                        {
                        }
                        else if (type == 1) // %
                        {
                            SoundPlayer.Instance.Pitch = sr - val * (sr / 100);
                        }
                        else // semi
                        {
                            SoundPlayer.Instance.Pitch =
                                (float)(sr / Math.Pow(1.059463094359, val));
                        }

                        if (!InfoStripViewModel.Instance.IsRecord)
                        {
                            txtTimeDisplay = showValue.ToString() + showMode.ToString();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The initial range and label match sample-rate mode until a mode is applied.
        /// </summary>
        private double _SliderPitchMin = 50;
        public double SliderPitchMin
        {
            get => _SliderPitchMin;
            set
            {
                SetProperty(ref _SliderPitchMin, value);
            }
        }
        private double _SliderPitchMax = 192000;
        public double SliderPitchMax
        {
            get => _SliderPitchMax;
            set
            {
                SetProperty(ref _SliderPitchMax, value);
            }
        }
        private string _SliderModeText = "S.R.";
        public string SliderModeText
        {
            get => _SliderModeText;
            set
            {
                SetProperty(ref _SliderModeText, value);
            }
        }
        /// <summary>
        /// Only SetPitchSliderModeAndValue changes this: 0 for semitone and percent, the stream's
        /// sample rate otherwise.
        /// </summary>
        private double _SliderPitchDefaultValue;
        public double SliderPitchDefaultValue
        {
            get => _SliderPitchDefaultValue;
            set
            {
                SetProperty(ref _SliderPitchDefaultValue, value);
            }
        }

        private bool _IsPitchSliderEnabled;
        public bool IsPitchSliderEnabled
        {
            get => _IsPitchSliderEnabled;
            set => SetProperty(ref _IsPitchSliderEnabled, value);
        }

        #endregion Command Events
    }
}
