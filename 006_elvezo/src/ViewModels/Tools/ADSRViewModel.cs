/*
 * Holds the editable sound settings for one sampler slot: the amplitude envelope, low- and
 * high-pass filters, a drawn or LFO-generated filter envelope and pitch envelope, and a
 * process-wide single instance for the UI to bind to. Each setter clamps its value and raises
 * change notification. Timing setters also rebuild the EnvelopePoints preview. Every parameter
 * setter then copies the whole parameter set into the selected slot of SamplerService and asks it
 * to update that slot's filter parameters. Changing the selected slot saves the current values
 * into the old slot, then LoadFromSlot writes the backing fields directly and raises notifications
 * in bulk, so loading pushes nothing back. The flag _isUpdating stops nested pushes, and
 * _isLoadingFromSlot stops the outgoing save while a load runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using Avalonia.Media;
using ReactiveUI;
using Avalonia;
using elvezo.Services;
using elvezo.Helper;
using elvezo.Models.NodeTree;

namespace elvezo.ViewModels.Tools
{
    /// <summary>
    /// ADSR Envelope ViewModel - Manages ADSR parameters with singleton pattern.
    /// </summary>
    public class ADSRViewModel : ReactiveObject
    {
        /// <summary>
        /// Created on the first read of Instance. The constructor is private, so this property is
        /// the only way to get an instance.
        /// </summary>
        private static ADSRViewModel _instance;
        public static ADSRViewModel Instance => _instance ??= new ADSRViewModel();

        /// <summary>
        /// Filled with eight items by the constructor. RefreshSlotNames later replaces items in
        /// place to change their names.
        /// </summary>
        public ObservableCollection<SlotItem> SlotItems { get; } = new ObservableCollection<SlotItem>();

        /// <summary>
        /// Plain holder with no change notification of its own. ToString returns DisplayName, so a
        /// control that shows items as text displays the slot name.
        /// </summary>
        public class SlotItem
        {
            public int SlotIndex { get; set; }
            public string DisplayName { get; set; } = "";
            public override string ToString() => DisplayName;
        }

        /// <summary>
        /// True while UpdateAudioParameters copies values into a slot, so any call that re-enters
        /// it returns at once.
        /// </summary>
        private bool _isUpdating;
        /// <summary>
        /// True only while LoadFromSlot runs. The SelectedSlotItem setter reads it to skip saving
        /// the outgoing slot during a load.
        /// </summary>
        private bool _isLoadingFromSlot;

        private SlotItem? _selectedSlotItem;
        public SlotItem? SelectedSlotItem
        {
            get => _selectedSlotItem;
            set
            {
                if (_selectedSlotItem != value)
                {
                    // The save must come before the field changes: at this point _selectedSlotItem
                    // still names the old slot and the properties still hold its values. After the
                    // swap, LoadFromSlot overwrites them.
                    if (_selectedSlotItem != null && !_isLoadingFromSlot)
                    {
                        SaveToSlot(_selectedSlotItem.SlotIndex);
                    }

                    this.RaiseAndSetIfChanged(ref _selectedSlotItem, value);

                    // Selecting null keeps the current parameter values and loads nothing.
                    if (value != null)
                    {
                        LoadFromSlot(value.SlotIndex);
                    }
                }
            }
        }

        /// <summary>
        /// Built in the constructor around ResetToDefaults.
        /// </summary>
        public ReactiveCommand<Unit, Unit> ResetToDefaultsCommand { get; set; }

        private double _attackMs = 10.0;
        public double AttackMs
        {
            get => _attackMs;
            set
            {
                // The range is 0 to 5000 ms, so 6000 is stored as 5000 and -3 as 0. The preview
                // and the push to the slot run after every assignment, even when the value is
                // unchanged.
                if (value < 0) value = 0;
                if (value > 5000) value = 5000;
                this.RaiseAndSetIfChanged(ref _attackMs, value);
                UpdateEnvelopePoints();
                UpdateAudioParameters();
            }
        }

        private double _decayMs = 100.0;
        public double DecayMs
        {
            get => _decayMs;
            set
            {
                if (value < 0) value = 0;
                if (value > 5000) value = 5000;
                this.RaiseAndSetIfChanged(ref _decayMs, value);
                UpdateEnvelopePoints();
                UpdateAudioParameters();
            }
        }

        /// <summary>
        /// A value of 0 adds no hold point to the preview, and decay starts right after attack.
        /// </summary>
        private double _holdMs = 0.0;
        public double HoldMs
        {
            get => _holdMs;
            set
            {
                if (value < 0) value = 0;
                if (value > 5000) value = 5000;
                this.RaiseAndSetIfChanged(ref _holdMs, value);
                UpdateEnvelopePoints();
                UpdateAudioParameters();
            }
        }

        /// <summary>
        /// Percent of full level. UpdateEnvelopePoints turns it into the sustain height, so 70
        /// gives a y value of 0.3.
        /// </summary>
        private double _sustainPercent = 70.0;
        public double SustainPercent
        {
            get => _sustainPercent;
            set
            {
                if (value < 0) value = 0;
                if (value > 100) value = 100;
                this.RaiseAndSetIfChanged(ref _sustainPercent, value);
                UpdateEnvelopePoints();
                UpdateAudioParameters();
            }
        }

        private double _releaseMs = 200.0;
        public double ReleaseMs
        {
            get => _releaseMs;
            set
            {
                if (value < 0) value = 0;
                if (value > 5000) value = 5000;
                this.RaiseAndSetIfChanged(ref _releaseMs, value);
                UpdateEnvelopePoints();
                UpdateAudioParameters();
            }
        }

        /// <summary>
        /// 0 to 100, where 50 is linear. ApplyCurve maps it to an exponent on the attack segment.
        /// </summary>
        private double _attackCurve = 50.0;
        public double AttackCurve
        {
            get => _attackCurve;
            set
            {
                if (value < 0) value = 0;
                if (value > 100) value = 100;
                this.RaiseAndSetIfChanged(ref _attackCurve, value);
                UpdateEnvelopePoints();
                UpdateAudioParameters();
            }
        }

        /// <summary>
        /// Shapes the release segment of the preview through ApplyCurve, in the same way as
        /// AttackCurve.
        /// </summary>
        private double _releaseCurve = 50.0;
        public double ReleaseCurve
        {
            get => _releaseCurve;
            set
            {
                if (value < 0) value = 0;
                if (value > 100) value = 100;
                this.RaiseAndSetIfChanged(ref _releaseCurve, value);
                UpdateEnvelopePoints();
                UpdateAudioParameters();
            }
        }

        private bool _lowPassEnabled = false;
        public bool LowPassEnabled
        {
            get => _lowPassEnabled;
            set
            {
                // Filter settings do not appear in the envelope preview, so only the slot push
                // follows.
                this.RaiseAndSetIfChanged(ref _lowPassEnabled, value);
                UpdateAudioParameters();
            }
        }

        private double _lowPassFreqHz = 20000.0;
        public double LowPassFreqHz
        {
            get => _lowPassFreqHz;
            set
            {
                // 20 to 20000 Hz. The default sits at the top of that range.
                if (value < 20) value = 20;
                if (value > 20000) value = 20000;
                this.RaiseAndSetIfChanged(ref _lowPassFreqHz, value);
                UpdateAudioParameters();
            }
        }

        private double _lowPassResonance = 0.0;
        public double LowPassResonance
        {
            get => _lowPassResonance;
            set
            {
                if (value < 0) value = 0;
                if (value > 100) value = 100;
                this.RaiseAndSetIfChanged(ref _lowPassResonance, value);
                UpdateAudioParameters();
            }
        }

        private bool _highPassEnabled = false;
        public bool HighPassEnabled
        {
            get => _highPassEnabled;
            set
            {
                this.RaiseAndSetIfChanged(ref _highPassEnabled, value);
                UpdateAudioParameters();
            }
        }

        /// <summary>
        /// The default sits at the bottom of the shared 20 to 20000 Hz range.
        /// </summary>
        private double _highPassFreqHz = 20.0;
        public double HighPassFreqHz
        {
            get => _highPassFreqHz;
            set
            {
                if (value < 20) value = 20;
                if (value > 20000) value = 20000;
                this.RaiseAndSetIfChanged(ref _highPassFreqHz, value);
                UpdateAudioParameters();
            }
        }

        private double _highPassResonance = 0.0;
        public double HighPassResonance
        {
            get => _highPassResonance;
            set
            {
                if (value < 0) value = 0;
                if (value > 100) value = 100;
                this.RaiseAndSetIfChanged(ref _highPassResonance, value);
                UpdateAudioParameters();
            }
        }

        /// <summary>
        /// Normalised points with x and y from 0 to 1. The default is a flat line at y 0.5. Only
        /// assigning a new list runs the setter. Changing this list in place raises no notification
        /// and pushes nothing to the slot.
        /// </summary>
        private List<Point> _filterEnvelopePoints = new List<Point>
        {
            new Point(0.0, 0.5),
            new Point(1.0, 0.5)
        };
        public List<Point> FilterEnvelopePoints
        {
            get => _filterEnvelopePoints;
            set
            {
                this.RaiseAndSetIfChanged(ref _filterEnvelopePoints, value);
                UpdateAudioParameters();
            }
        }

        private bool _filterEnvelopeTargetIsLowPass = true;
        public bool FilterEnvelopeTargetIsLowPass
        {
            get => _filterEnvelopeTargetIsLowPass;
            set
            {
                this.RaiseAndSetIfChanged(ref _filterEnvelopeTargetIsLowPass, value);
                // IsFilterTargetHighPass reads the same field, so its binding must be told as
                // well.
                this.RaisePropertyChanged(nameof(IsFilterTargetHighPass));
                UpdateAudioParameters();
            }
        }

        /// <summary>
        /// The inverse view of _filterEnvelopeTargetIsLowPass. The setter goes through
        /// FilterEnvelopeTargetIsLowPass, so both notifications and the push happen there.
        /// </summary>
        public bool IsFilterTargetHighPass
        {
            get => !_filterEnvelopeTargetIsLowPass;
            set => FilterEnvelopeTargetIsLowPass = !value;
        }

        private double _filterEnvelopeRangeHz = 5000.0;
        public double FilterEnvelopeRangeHz
        {
            get => _filterEnvelopeRangeHz;
            set
            {
                // 0 to 20000 Hz. A range of 0 is allowed.
                value = Math.Clamp(value, 0.0, 20000.0);
                this.RaiseAndSetIfChanged(ref _filterEnvelopeRangeHz, value);
                UpdateAudioParameters();
            }
        }

        private bool _filterEnvelopeEnabled = false;
        public bool FilterEnvelopeEnabled
        {
            get => _filterEnvelopeEnabled;
            set
            {
                this.RaiseAndSetIfChanged(ref _filterEnvelopeEnabled, value);
                UpdateAudioParameters();
            }
        }

        /// <summary>
        /// Same normalised format and flat default as the filter envelope points.
        /// </summary>
        private List<Point> _pitchEnvelopePoints = new List<Point>
        {
            new Point(0.0, 0.5),
            new Point(1.0, 0.5)
        };
        public List<Point> PitchEnvelopePoints
        {
            get => _pitchEnvelopePoints;
            set
            {
                this.RaiseAndSetIfChanged(ref _pitchEnvelopePoints, value);
                UpdateAudioParameters();
            }
        }

        private double _pitchEnvelopeRangeSemitones = 12.0;
        public double PitchEnvelopeRangeSemitones
        {
            get => _pitchEnvelopeRangeSemitones;
            set
            {
                // The range is 1 to 24 semitones, so the range can never be 0.
                value = Math.Clamp(value, 1.0, 24.0);
                this.RaiseAndSetIfChanged(ref _pitchEnvelopeRangeSemitones, value);
                UpdateAudioParameters();
            }
        }

        private bool _pitchEnvelopeEnabled = false;
        public bool PitchEnvelopeEnabled
        {
            get => _pitchEnvelopeEnabled;
            set
            {
                this.RaiseAndSetIfChanged(ref _pitchEnvelopeEnabled, value);
                UpdateAudioParameters();
            }
        }

        /// <summary>
        /// The LFO shape for the filter envelope. Draw keeps the user's points, and any other shape
        /// replaces them with a generated waveform.
        /// </summary>
        private LfoShape _filterLfoShape = LfoShape.Draw;
        public LfoShape FilterLfoShape
        {
            get => _filterLfoShape;
            set
            {
                this.RaiseAndSetIfChanged(ref _filterLfoShape, value);
                this.RaisePropertyChanged(nameof(IsFilterDrawMode));
                this.RaisePropertyChanged(nameof(IsFilterLfoMode));
                this.RaisePropertyChanged(nameof(IsFilterPlayheadVisible));

                // A generated shape overwrites the drawn points. Switching back to Draw does not
                // restore them, so the last generated points stay. The FilterEnvelopePoints setter
                // already pushes to the slot, so the slot is updated twice here.
                if (value != LfoShape.Draw)
                {
                    FilterEnvelopePoints = GenerateLfoPoints(value, _filterLfoSpeed);
                }

                UpdateAudioParameters();
            }
        }

        private double _filterLfoSpeed = 2.0;
        public double FilterLfoSpeed
        {
            get => _filterLfoSpeed;
            set
            {
                // The number of waveform cycles across the envelope width, from 0.5 to 32. Points
                // are only regenerated while an LFO shape is active.
                value = Math.Clamp(value, 0.5, 32.0);
                this.RaiseAndSetIfChanged(ref _filterLfoSpeed, value);
                if (_filterLfoShape != LfoShape.Draw)
                {
                    FilterEnvelopePoints = GenerateLfoPoints(_filterLfoShape, value);
                }
                UpdateAudioParameters();
            }
        }

        /// <summary>
        /// Both flags are derived from _filterLfoShape. FilterLfoShape and LoadFromSlot raise their
        /// notifications.
        /// </summary>
        public bool IsFilterDrawMode => _filterLfoShape == LfoShape.Draw;
        public bool IsFilterLfoMode => _filterLfoShape != LfoShape.Draw;

        private LfoShape _pitchLfoShape = LfoShape.Draw;
        public LfoShape PitchLfoShape
        {
            get => _pitchLfoShape;
            set
            {
                // Works like FilterLfoShape, but acts on PitchEnvelopePoints.
                this.RaiseAndSetIfChanged(ref _pitchLfoShape, value);
                this.RaisePropertyChanged(nameof(IsPitchDrawMode));
                this.RaisePropertyChanged(nameof(IsPitchLfoMode));
                this.RaisePropertyChanged(nameof(IsPitchPlayheadVisible));

                if (value != LfoShape.Draw)
                {
                    PitchEnvelopePoints = GenerateLfoPoints(value, _pitchLfoSpeed);
                }

                UpdateAudioParameters();
            }
        }

        private double _pitchLfoSpeed = 2.0;
        public double PitchLfoSpeed
        {
            get => _pitchLfoSpeed;
            set
            {
                // Same 0.5 to 32 cycle range as FilterLfoSpeed.
                value = Math.Clamp(value, 0.5, 32.0);
                this.RaiseAndSetIfChanged(ref _pitchLfoSpeed, value);
                if (_pitchLfoShape != LfoShape.Draw)
                {
                    PitchEnvelopePoints = GenerateLfoPoints(_pitchLfoShape, value);
                }
                UpdateAudioParameters();
            }
        }

        public bool IsPitchDrawMode => _pitchLfoShape == LfoShape.Draw;
        public bool IsPitchLfoMode => _pitchLfoShape != LfoShape.Draw;

        /// <summary>
        /// Only raises notification. It has no effect on the slot or the preview.
        /// </summary>
        private bool _isPanelVisible = false;
        public bool IsPanelVisible
        {
            get => _isPanelVisible;
            set
            {
                this.RaiseAndSetIfChanged(ref _isPanelVisible, value);
            }
        }

        /// <summary>
        /// The amplitude preview polyline, rebuilt by UpdateEnvelopePoints. X is normalised time
        /// from 0 to 1. Y is inverted: 0 is full level and 1 is silence.
        /// </summary>
        private List<Point> _envelopePoints = new List<Point>();
        public List<Point> EnvelopePoints
        {
            get => _envelopePoints;
            private set
            {
                this.RaiseAndSetIfChanged(ref _envelopePoints, value);
            }
        }

        /// <summary>
        /// Starts at -1, outside the 0 to 1 range the envelope points use. Set from outside this
        /// class.
        /// </summary>
        private double _playheadX = -1;
        public double PlayheadX
        {
            get => _playheadX;
            set
            {
                this.RaiseAndSetIfChanged(ref _playheadX, value);
            }
        }

        private bool _isPlayheadVisible = false;
        public bool IsPlayheadVisible
        {
            get => _isPlayheadVisible;
            set
            {
                this.RaiseAndSetIfChanged(ref _isPlayheadVisible, value);
                // The two derived visibility flags combine this field with the draw mode, so both
                // must be re-announced.
                this.RaisePropertyChanged(nameof(IsFilterPlayheadVisible));
                this.RaisePropertyChanged(nameof(IsPitchPlayheadVisible));
            }
        }

        /// <summary>
        /// The playhead is shown on the filter graph only while it is in Draw mode.
        /// </summary>
        public bool IsFilterPlayheadVisible => _isPlayheadVisible && IsFilterDrawMode;

        public bool IsPitchPlayheadVisible => _isPlayheadVisible && IsPitchDrawMode;

        /// <summary>
        /// Replaced by UpdateSlotColor when a slot is loaded. The setter also announces
        /// SlotColorBrush, which is derived from this value.
        /// </summary>
        private Avalonia.Media.Color _slotColor = Avalonia.Media.Color.FromRgb(100, 149, 237);
        public Avalonia.Media.Color SlotColor
        {
            get => _slotColor;
            set
            {
                this.RaiseAndSetIfChanged(ref _slotColor, value);
                this.RaisePropertyChanged(nameof(SlotColorBrush));
            }
        }

        public IBrush SlotColorBrush
        {
            get
            {
                // A new brush is built on every read from the color brightened by a factor of 1.4.
                var brightColor = BrightenColor(SlotColor, 1.4);
                return new SolidColorBrush(brightColor);
            }
        }

        private static Color BrightenColor(Color color, double factor)
        {
            // Each channel is multiplied, truncated, then capped at 255. The default (100, 149,
            // 237) becomes (140, 208, 255), because 237 × 1.4 = 331.8 is capped.
            int newR = Math.Min(255, (int)(color.R * factor));
            int newG = Math.Min(255, (int)(color.G * factor));
            int newB = Math.Min(255, (int)(color.B * factor));
            return Color.FromRgb((byte)newR, (byte)newG, (byte)newB);
        }

        /// <summary>
        /// The first slot is marked selected through the field, not the property, so nothing is
        /// saved or loaded and the field defaults stay until a slot is loaded. Nothing is pushed to
        /// the sampler here.
        /// </summary>
        private ADSRViewModel()
        {
            ResetToDefaultsCommand = ReactiveCommand.Create(ResetToDefaults);

            InitializeSlotItems();
            UpdateEnvelopePoints();
        }

        private void InitializeSlotItems()
        {
            SlotItems.Clear();
            for (int i = 0; i < 8; i++)
            {
                SlotItems.Add(new SlotItem
                {
                    SlotIndex = i,
                    DisplayName = $"Slot {i + 1}"
                });
            }
            // Assigning the field skips the SelectedSlotItem setter's save and load.
            if (SlotItems.Count > 0)
            {
                _selectedSlotItem = SlotItems[0];
            }
        }

        public void RefreshSlotNames()
        {
            if (SamplerService.Instance == null) return;

            // Only the first eight items are named. A slot with no file path keeps the bare
            // number. SlotItem raises no change notifications of its own, so a renamed item is
            // replaced in the collection, and the selection is moved to the new item.
            int selectedIndex = _selectedSlotItem != null ? SlotItems.IndexOf(_selectedSlotItem) : -1;
            // Only the first eight items are named, matching the count built in
            // InitializeSlotItems.
            for (int i = 0; i < SlotItems.Count && i < 8; i++)
            {
                var slot = SamplerService.Instance.GetSlot(i);
                string name;
                if (slot != null && !string.IsNullOrEmpty(slot.FilePath))
                {
                    // The label tests FilePath but shows FileName, for example "Slot 3: kick.wav".
                    name = $"Slot {i + 1}: {slot.FileName}";
                }
                else
                {
                    name = $"Slot {i + 1}";
                }
                if (SlotItems[i].DisplayName != name)
                {
                    SlotItems[i] = new SlotItem { SlotIndex = SlotItems[i].SlotIndex, DisplayName = name };
                }
            }
            // The replaced item is put back through the field and one notification, so the
            // setter's save and load do not run for what is the same slot.
            if (selectedIndex >= 0 && _selectedSlotItem != SlotItems[selectedIndex])
            {
                _selectedSlotItem = SlotItems[selectedIndex];
                this.RaisePropertyChanged(nameof(SelectedSlotItem));
            }

            this.RaisePropertyChanged(nameof(SlotItems));
        }

        /// <summary>
        /// Each assignment goes through its setter, so every step pushes to the selected slot and
        /// the preview is rebuilt several times. The values match the field initialisers.
        /// </summary>
        public void ResetToDefaults()
        {
            AttackMs = 10.0;
            DecayMs = 100.0;
            HoldMs = 0.0;
            SustainPercent = 70.0;
            ReleaseMs = 200.0;
            AttackCurve = 50.0;
            ReleaseCurve = 50.0;
            LowPassEnabled = false;
            LowPassFreqHz = 20000.0;
            LowPassResonance = 0.0;
            HighPassEnabled = false;
            HighPassFreqHz = 20.0;
            HighPassResonance = 0.0;
            FilterEnvelopeEnabled = false;
            FilterEnvelopeTargetIsLowPass = true;
            FilterEnvelopeRangeHz = 5000.0;
            FilterEnvelopePoints = new List<Point>
            {
                new Point(0.0, 0.5),
                new Point(1.0, 0.5)
            };
            PitchEnvelopeEnabled = false;
            PitchEnvelopeRangeSemitones = 12.0;
            PitchEnvelopePoints = new List<Point>
            {
                new Point(0.0, 0.5),
                new Point(1.0, 0.5)
            };

            // The shapes are set to Draw before the speeds are reset. Otherwise a speed change
            // while an LFO shape was active would regenerate points over the flat lines set above.
            FilterLfoShape = LfoShape.Draw;
            FilterLfoSpeed = 2.0;
            PitchLfoShape = LfoShape.Draw;
            PitchLfoSpeed = 2.0;

            Utils.DeepLogWrite("ADSRViewModel: Reset all parameters to defaults");
        }

        /// <summary>
        /// Copies every parameter into one slot and asks the sampler to update that slot's filter
        /// state. It returns early when a push is already running or there is no sampler.
        /// </summary>
        private void UpdateAudioParameters()
        {
            if (_isUpdating) return;
            if (SamplerService.Instance == null) return;

            try
            {
                _isUpdating = true;

                // The selected item decides the slot. Only when nothing is selected does the
                // sampler's current slot index get used.
                int slotIndex = SelectedSlotItem?.SlotIndex ?? SamplerService.Instance.CurrentSlotIndex;
                var slot = SamplerService.Instance.GetSlot(slotIndex);

                if (slot != null)
                {
                    slot.AttackMs = AttackMs;
                    slot.DecayMs = DecayMs;
                    slot.HoldMs = HoldMs;
                    slot.SustainPercent = SustainPercent;
                    slot.ReleaseMs = ReleaseMs;
                    slot.AttackCurve = AttackCurve;
                    slot.ReleaseCurve = ReleaseCurve;
                    slot.LowPassEnabled = LowPassEnabled;
                    slot.LowPassFreqHz = LowPassFreqHz;
                    slot.LowPassResonance = LowPassResonance;
                    slot.HighPassEnabled = HighPassEnabled;
                    slot.HighPassFreqHz = HighPassFreqHz;
                    slot.HighPassResonance = HighPassResonance;
                    slot.FilterEnvelopeEnabled = FilterEnvelopeEnabled;
                    slot.FilterEnvelopeTargetIsLowPass = FilterEnvelopeTargetIsLowPass;
                    slot.FilterEnvelopeRangeHz = FilterEnvelopeRangeHz;
                    // The lists are copied, so later assignments here and the slot's list are
                    // separate objects.
                    slot.FilterEnvelopePoints = new List<Point>(FilterEnvelopePoints);
                    slot.PitchEnvelopeEnabled = PitchEnvelopeEnabled;
                    slot.PitchEnvelopeRangeSemitones = PitchEnvelopeRangeSemitones;
                    slot.PitchEnvelopePoints = new List<Point>(PitchEnvelopePoints);

                    // The shapes are stored as ints. LoadFromSlot casts them back to LfoShape.
                    slot.FilterLfoShape = (int)FilterLfoShape;
                    slot.FilterLfoSpeed = FilterLfoSpeed;
                    slot.PitchLfoShape = (int)PitchLfoShape;
                    slot.PitchLfoSpeed = PitchLfoSpeed;

                    SamplerService.Instance?.UpdateSlotFilterParams(slotIndex);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed. The finally block still clears _isUpdating, so
                // later pushes keep working.
                Utils.DeepLogWrite($"ADSRViewModel: Error updating audio parameters - {ex.Message}");
            }
            finally
            {
                _isUpdating = false;
            }
        }

        /// <summary>
        /// Builds the amplitude preview in normalised coordinates. Sustain always gets a fixed 100
        /// ms width on the time axis.
        /// </summary>
        public void UpdateEnvelopePoints()
        {
            var points = new List<Point>();

            // With the defaults (A 10, H 0, D 100, R 200) the total is 410 ms. Attack then ends at
            // x ≈ 0.024, decay at ≈ 0.268 and sustain at ≈ 0.512, with release running to 1.0, for
            // 44 points.
            double totalMs = AttackMs + HoldMs + DecayMs + 100 + ReleaseMs;
            if (totalMs < 1) totalMs = 1;

            points.Add(new Point(0, 1.0));

            double attackEndX = AttackMs / totalMs;
            // 21 samples from t = 0 to 1. The curved value is subtracted from 1, so y moves from
            // silence (1) to peak (0).
            for (int i = 0; i <= 20; i++)
            {
                double t = (double)i / 20.0;
                double x = t * attackEndX;
                double curved = ApplyCurve(t, AttackCurve);
                double y = 1.0 - curved;
                points.Add(new Point(x, y));
            }

            // The hold point stays at peak level. Without it, the decay line runs straight from
            // the last attack point.
            if (HoldMs > 0)
            {
                double holdEndX = (AttackMs + HoldMs) / totalMs;
                points.Add(new Point(holdEndX, 0));
            }

            double decayEndX = (AttackMs + HoldMs + DecayMs) / totalMs;
            // Sustain 70 percent gives y = 0.3.
            double sustainY = 1.0 - (SustainPercent / 100.0);
            points.Add(new Point(decayEndX, sustainY));

            double sustainEndX = (AttackMs + HoldMs + DecayMs + 100) / totalMs;
            points.Add(new Point(sustainEndX, sustainY));

            if (ReleaseMs > 0)
            {
                // Starts at i = 1 because t = 0 would repeat the sustain end point. Y climbs from
                // sustainY to 1 along the release curve. With a release of 0, the preview ends at
                // the sustain point.
                for (int i = 1; i <= 20; i++)
                {
                    double t = (double)i / 20.0;
                    double x = sustainEndX + t * (ReleaseMs / totalMs);
                    double curved = ApplyCurve(t, ReleaseCurve);
                    double y = sustainY + (1.0 - sustainY) * curved;
                    points.Add(new Point(x, y));
                }
            }

            // A new list reference is assigned so the change notification fires. Editing the old
            // list in place would not.
            EnvelopePoints = points;
            Utils.DeepLogWrite($"ADSRViewModel: Updated envelope points, count={points.Count}");
        }

        /// <summary>
        /// Only logs the change. The value is applied through the property setters, not here.
        /// </summary>
        public void OnKnobChanged(string parameterName, double newValue)
        {
            Utils.DeepLogWrite($"ADSRViewModel: Knob changed - {parameterName} = {newValue:F2}");
        }

        /// <summary>
        /// Only logs the drag. The envelope points are not changed here.
        /// </summary>
        public void OnEnvelopeDragPoint(int pointIndex, double newX, double newY)
        {
            Utils.DeepLogWrite($"ADSRViewModel: Envelope point {pointIndex} dragged to X={newX:F3}, Y={newY:F3}");
        }

        /// <summary>
        /// Does nothing when the sampler or the slot is missing, and the current values then stay.
        /// </summary>
        public void LoadFromSlot(int slotIndex)
        {
            if (SamplerService.Instance == null) return;

            var slot = SamplerService.Instance.GetSlot(slotIndex);
            if (slot == null) return;

            try
            {
                // Every value is written to a backing field, so the setters' clamps and pushes do
                // not run. The slot's stored values are taken as they are.
                _isLoadingFromSlot = true;

                _attackMs = slot.AttackMs;
                _decayMs = slot.DecayMs;
                _holdMs = slot.HoldMs;
                _sustainPercent = slot.SustainPercent;
                _releaseMs = slot.ReleaseMs;
                _attackCurve = slot.AttackCurve;
                _releaseCurve = slot.ReleaseCurve;
                _lowPassEnabled = slot.LowPassEnabled;
                _lowPassFreqHz = slot.LowPassFreqHz;
                _lowPassResonance = slot.LowPassResonance;
                _highPassEnabled = slot.HighPassEnabled;
                _highPassFreqHz = slot.HighPassFreqHz;
                _highPassResonance = slot.HighPassResonance;
                _filterEnvelopeEnabled = slot.FilterEnvelopeEnabled;
                _filterEnvelopeTargetIsLowPass = slot.FilterEnvelopeTargetIsLowPass;
                _filterEnvelopeRangeHz = slot.FilterEnvelopeRangeHz;
                // The lists are copied, so edits here cannot change the slot's lists until the
                // next push.
                _filterEnvelopePoints = new List<Point>(slot.FilterEnvelopePoints);
                _pitchEnvelopeEnabled = slot.PitchEnvelopeEnabled;
                _pitchEnvelopeRangeSemitones = slot.PitchEnvelopeRangeSemitones;
                _pitchEnvelopePoints = new List<Point>(slot.PitchEnvelopePoints);

                // Stored LFO points are used as they are. They are not regenerated from the shape
                // and speed.
                _filterLfoShape = (LfoShape)slot.FilterLfoShape;
                _filterLfoSpeed = slot.FilterLfoSpeed;
                _pitchLfoShape = (LfoShape)slot.PitchLfoShape;
                _pitchLfoSpeed = slot.PitchLfoSpeed;

                // Goes through the SlotColor property, so SlotColorBrush is announced too.
                UpdateSlotColor(slotIndex);

                this.RaisePropertyChanged(nameof(AttackMs));
                this.RaisePropertyChanged(nameof(DecayMs));
                this.RaisePropertyChanged(nameof(HoldMs));
                this.RaisePropertyChanged(nameof(SustainPercent));
                this.RaisePropertyChanged(nameof(ReleaseMs));
                this.RaisePropertyChanged(nameof(AttackCurve));
                this.RaisePropertyChanged(nameof(ReleaseCurve));
                this.RaisePropertyChanged(nameof(LowPassEnabled));
                this.RaisePropertyChanged(nameof(LowPassFreqHz));
                this.RaisePropertyChanged(nameof(LowPassResonance));
                this.RaisePropertyChanged(nameof(HighPassEnabled));
                this.RaisePropertyChanged(nameof(HighPassFreqHz));
                this.RaisePropertyChanged(nameof(HighPassResonance));
                this.RaisePropertyChanged(nameof(FilterEnvelopeEnabled));
                this.RaisePropertyChanged(nameof(FilterEnvelopeTargetIsLowPass));
                // Derived properties are announced alongside their fields, because their getters
                // read the fields that were just replaced.
                this.RaisePropertyChanged(nameof(IsFilterTargetHighPass));
                this.RaisePropertyChanged(nameof(FilterEnvelopeRangeHz));
                this.RaisePropertyChanged(nameof(FilterEnvelopePoints));
                this.RaisePropertyChanged(nameof(PitchEnvelopeEnabled));
                this.RaisePropertyChanged(nameof(PitchEnvelopeRangeSemitones));
                this.RaisePropertyChanged(nameof(PitchEnvelopePoints));
                this.RaisePropertyChanged(nameof(FilterLfoShape));
                this.RaisePropertyChanged(nameof(FilterLfoSpeed));
                this.RaisePropertyChanged(nameof(IsFilterDrawMode));
                this.RaisePropertyChanged(nameof(IsFilterLfoMode));
                this.RaisePropertyChanged(nameof(PitchLfoShape));
                this.RaisePropertyChanged(nameof(PitchLfoSpeed));
                this.RaisePropertyChanged(nameof(IsPitchDrawMode));
                this.RaisePropertyChanged(nameof(IsPitchLfoMode));
                this.RaisePropertyChanged(nameof(IsFilterPlayheadVisible));
                this.RaisePropertyChanged(nameof(IsPitchPlayheadVisible));

                // The preview is rebuilt only after all timing and curve fields hold the loaded
                // values.
                UpdateEnvelopePoints();

                Utils.DeepLogWrite($"ADSRViewModel: Loaded parameters from slot {slotIndex}");
            }
            finally
            {
                // Cleared in finally, so a failed load does not keep blocking saves in the
                // SelectedSlotItem setter.
                _isLoadingFromSlot = false;
            }
        }

        /// <summary>
        /// Copies the color of the matching slot node in the tree. If no node matches, SlotColor is
        /// unchanged.
        /// </summary>
        private void UpdateSlotColor(int slotIndex)
        {
            if (TweakerRoot.Instance == null) return;

            int itemIndex = 0;
            // Only TweakerSlotItem children are counted. With children [other, S0, S1], slot 1
            // maps to S1.
            foreach (var item in TweakerRoot.Instance.Children)
            {
                if (item is TweakerSlotItem tweakerSlotItem)
                {
                    if (itemIndex == slotIndex)
                    {
                        SlotColor = tweakerSlotItem.SlotColor;
                        Utils.DeepLogWrite($"ADSRViewModel: Updated slot color for slot {slotIndex}");
                        return;
                    }
                    itemIndex++;
                }
            }
        }

        /// <summary>
        /// Writes the same fields as UpdateAudioParameters. It differs in three ways: it does not
        /// ask the sampler to refresh filter parameters, it uses no re-entry flag, and it does not
        /// catch errors.
        /// </summary>
        public void SaveToSlot(int slotIndex)
        {
            if (SamplerService.Instance == null) return;

            var slot = SamplerService.Instance.GetSlot(slotIndex);
            if (slot == null) return;

            slot.AttackMs = AttackMs;
            slot.DecayMs = DecayMs;
            slot.HoldMs = HoldMs;
            slot.SustainPercent = SustainPercent;
            slot.ReleaseMs = ReleaseMs;
            slot.AttackCurve = AttackCurve;
            slot.ReleaseCurve = ReleaseCurve;
            slot.LowPassEnabled = LowPassEnabled;
            slot.LowPassFreqHz = LowPassFreqHz;
            slot.LowPassResonance = LowPassResonance;
            slot.HighPassEnabled = HighPassEnabled;
            slot.HighPassFreqHz = HighPassFreqHz;
            slot.HighPassResonance = HighPassResonance;
            slot.FilterEnvelopeEnabled = FilterEnvelopeEnabled;
            slot.FilterEnvelopeTargetIsLowPass = FilterEnvelopeTargetIsLowPass;
            slot.FilterEnvelopeRangeHz = FilterEnvelopeRangeHz;
            slot.FilterEnvelopePoints = new List<Point>(FilterEnvelopePoints);
            slot.PitchEnvelopeEnabled = PitchEnvelopeEnabled;
            slot.PitchEnvelopeRangeSemitones = PitchEnvelopeRangeSemitones;
            slot.PitchEnvelopePoints = new List<Point>(PitchEnvelopePoints);

            slot.FilterLfoShape = (int)FilterLfoShape;
            slot.FilterLfoSpeed = FilterLfoSpeed;
            slot.PitchLfoShape = (int)PitchLfoShape;
            slot.PitchLfoSpeed = PitchLfoSpeed;

            Utils.DeepLogWrite($"ADSRViewModel: Saved parameters to slot {slotIndex}");
        }

        /// <summary>
        /// Indexes outside the item list are ignored.
        /// </summary>
        public void SelectSlot(int slotIndex)
        {
            if (slotIndex >= 0 && slotIndex < SlotItems.Count)
            {
                // The setter saves the old slot and loads the new one before the sampler's current
                // slot changes. Picking the already-selected slot skips the save and load but
                // still sets the sampler's current slot.
                SelectedSlotItem = SlotItems[slotIndex];
                SamplerService.Instance?.SetCurrentSlot(slotIndex);
                Utils.DeepLogWrite($"ADSRViewModel: Selected slot {slotIndex}");
            }
        }

        /// <summary>
        /// Produces count + 1 points with x from 0 to 1 and y from 0 to 1. The cycles value sets
        /// how many waveform periods fit across the width.
        /// </summary>
        private static List<Point> GenerateLfoPoints(LfoShape shape, double cycles)
        {
            List<Point> points = new List<Point>();
            // At least 64 segments, with 32 per cycle above that. For example, 2 cycles gives 64
            // segments (65 points) and 4 cycles gives 128.
            int count = Math.Max(64, (int)(cycles * 32));

            switch (shape)
            {
                case LfoShape.Sine:
                    for (int i = 0; i <= count; i++)
                    {
                        double x = (double)i / count;
                        // Starts at 0.5 and rises first.
                        double y = 0.5 + 0.5 * Math.Sin(2.0 * Math.PI * cycles * x);
                        points.Add(new Point(x, y));
                    }
                    break;

                case LfoShape.Triangle:
                    for (int i = 0; i <= count; i++)
                    {
                        double x = (double)i / count;
                        // The phase within the current cycle. With a whole number of cycles, the
                        // last point (x = 1) has t = 0 and ends at the start value. With 2.5
                        // cycles, the last point ends at t = 0.5.
                        double t = (cycles * x) % 1.0;
                        double y;
                        // Starts at 0.5, peaks at 1 when t = 0.25, falls to 0 at t = 0.75, and
                        // returns to 0.5 at the end of the cycle.
                        if (t < 0.25)
                            y = 0.5 + 2.0 * t;
                        else if (t < 0.75)
                            y = 1.0 - 2.0 * (t - 0.25);
                        else
                            y = 2.0 * (t - 0.75);

                        points.Add(new Point(x, y));
                    }
                    break;

                case LfoShape.Square:
                    for (int i = 0; i <= count; i++)
                    {
                        double x = (double)i / count;
                        double t = (cycles * x) % 1.0;
                        // High for the first half of each cycle and low for the second.
                        double y = t < 0.5 ? 1.0 : 0.0;
                        points.Add(new Point(x, y));
                    }
                    break;

                case LfoShape.Sawtooth:
                    for (int i = 0; i <= count; i++)
                    {
                        double x = (double)i / count;
                        double t = (cycles * x) % 1.0;
                        // Ramps from 0 toward 1 in each cycle, then drops back.
                        double y = t;
                        points.Add(new Point(x, y));
                    }
                    break;

                default:
                    // Draw, or any other shape without a case, gives the flat default line.
                    points.Add(new Point(0.0, 0.5));
                    points.Add(new Point(1.0, 0.5));
                    break;
            }

            return points;
        }

        /// <summary>
        /// Bends a 0 to 1 ramp with a power curve. Both endpoints stay at 0 and 1.
        /// </summary>
        private double ApplyCurve(double linearT, double curveAmount)
        {
            // Values within 0.01 of 50 are treated as linear.
            if (Math.Abs(curveAmount - 50.0) < 0.01)
            {
                return linearT;
            }

            if (curveAmount < 50)
            {
                // Below 50 the exponent grows from 1 to 4. At a curve of 0 and t = 0.5, the result
                // is 0.0625, so the segment starts slowly.
                double exponent = 1.0 + (50 - curveAmount) / 50.0 * 3.0;
                return Math.Pow(linearT, exponent);
            }
            else
            {
                // Above 50 the exponent shrinks from 1 to 0.25. At a curve of 100 and t = 0.5, the
                // result is about 0.841, so the segment moves quickly at first.
                double exponent = 1.0 / (1.0 + (curveAmount - 50) / 50.0 * 3.0);
                return Math.Pow(linearT, exponent);
            }
        }
    }
}
