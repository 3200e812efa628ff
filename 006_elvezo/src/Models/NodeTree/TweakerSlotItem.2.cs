using System;
using System.Collections.Generic;
using System.IO;
using System.Reactive;
using Avalonia.Media;
using ReactiveUI;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Model.Interface;
using System.Windows.Input;
using elvezo.Services;
using elvezo.ViewModels.Tools;

namespace elvezo.Models.NodeTree
{
    /// <summary>
    /// Represents a single sample slot in the Coral Tweaker.
    /// Each slot can hold an audio file and has its own volume, pan, mute controls.
    /// </summary>
    public class TweakerSlotItem : ChildItemBase, Model.Interface.IChildItemBase
    {
        private string _filePath = string.Empty;
        private string _displayName = string.Empty;
        private bool _isLoaded;
        private Color _slotColor;
        private System.Threading.Timer _blinkTimer;
        private System.Threading.Timer _rootBlinkTimer;
        private int _learnNoteCount;
        private int _learnedLowKey = -1;
        private int _learnedHighKey = -1;
        private bool _wasMutedBySolo;

        public delegate void delegateOnDoClicked();
        private delegateOnDoClicked _OnDoClickedCallBack = null;
        public delegateOnDoClicked OnDoClickedCallBack
        {
            get => _OnDoClickedCallBack;
            set => _OnDoClickedCallBack = value;
        }

        /// <summary>
        /// Slot index (0-7)
        /// </summary>
        public int SlotIndex { get; set; }

        /// <summary>
        /// Full path to the loaded audio file
        /// </summary>
        public string FilePath
        {
            get => _filePath;
            set
            {
                this.RaiseAndSetIfChanged(ref _filePath, value);
                UpdateDisplayName();
                // IsLoaded is derived only from the path: an empty or null path means not loaded.
                // This runs after DisplayName is rebuilt.
                IsLoaded = !string.IsNullOrEmpty(value);
                this.RaisePropertyChanged(nameof(FullPathTooltip));
            }
        }

        /// <summary>
        /// Display name for the title (includes filename if loaded)
        /// </summary>
        public string DisplayName
        {
            get => _displayName;
            private set => this.RaiseAndSetIfChanged(ref _displayName, value);
        }

        /// <summary>
        /// Tooltip showing full path or empty message
        /// </summary>
        public string FullPathTooltip
        {
            get
            {
                if (!string.IsNullOrEmpty(FilePath))
                    return FilePath;
                else
                    return $"Empty Slot {SlotIndex + 1}";
            }
        }

        /// <summary>
        /// Whether a file is loaded in this slot
        /// </summary>
        public bool IsLoaded
        {
            get => _isLoaded;
            private set
            {
                // The brush, weight, style and opacity getters all read IsLoaded, so they are
                // re-raised whenever it changes.
                this.RaiseAndSetIfChanged(ref _isLoaded, value);
                this.RaisePropertyChanged(nameof(TextForeground));
                this.RaisePropertyChanged(nameof(TextFontWeight));
                this.RaisePropertyChanged(nameof(TextFontStyle));
                this.RaisePropertyChanged(nameof(TextOpacity));
            }
        }

        /// <summary>
        /// Slot color (from palette)
        /// </summary>
        public Color SlotColor
        {
            get => _slotColor;
            set => this.RaiseAndSetIfChanged(ref _slotColor, value);
        }

        /// <summary>
        /// Color as brush with full opacity for the header color bar
        /// </summary>
        public IBrush SlotColorBrush => new SolidColorBrush(SlotColor, 1.0);

        /// <summary>
        /// Text color - light grey when loaded, fainter grey when empty
        /// </summary>
        public IBrush TextForeground
        {
            get
            {
                if (!IsLoaded)
                {
                    // Empty slot: faint grey
                    return new SolidColorBrush(Color.FromRgb(180, 180, 180), 1.0);
                }
                else
                {
                    // Loaded slot: light grey
                    return new SolidColorBrush(Color.FromRgb(204, 204, 204), 1.0);
                }
            }
        }

        /// <summary>
        /// Text opacity - reduced when empty
        /// </summary>
        public double TextOpacity => IsLoaded ? 1.0 : 0.6;

        /// <summary>
        /// Panel opacity for disabled state (40% when disabled, 100% when enabled)
        /// </summary>
        public double PanelOpacity => (TweakerRoot.Instance?.IsDisabled == true) ? 0.4 : 1.0;

        /// <summary>
        /// Whether the tweaker is disabled (for binding purposes)
        /// </summary>
        public bool IsSlotDisabled => TweakerRoot.Instance?.IsDisabled == true;

        /// <summary>
        /// Notify that disabled state has changed (for multi-selection)
        /// </summary>
        public void NotifyDisabledStateChanged()
        {
            this.RaisePropertyChanged(nameof(PanelOpacity));
            this.RaisePropertyChanged(nameof(IsSlotDisabled));
        }
        
        /// <summary>
        /// Text font weight - Medium when loaded, Regular when empty
        /// </summary>
        public FontWeight TextFontWeight => IsLoaded ? FontWeight.Medium : FontWeight.Regular;

        /// <summary>
        /// Text font style - Normal when loaded, Italic when empty
        /// </summary>
        public FontStyle TextFontStyle => IsLoaded ? FontStyle.Normal : FontStyle.Italic;

        /// <summary>
        /// Constructor - sets up command handlers
        /// </summary>
        public TweakerSlotItem()
        {
            ClickCommand = ReactiveCommand.Create(() =>
            {
                // The order is external callback, then ADSR selection, then sampler sync, then the
                // info strip. The info strip receives the current path and colour.
                OnDoClickedCallBack?.Invoke();
                // Select this slot for ADSR control when clicked (updates ADSR panel and InfoStrip)
                var adsrVm = ADSRViewModel.Instance;
                if (adsrVm != null)
                {
                    adsrVm.SelectSlot(SlotIndex);
                    // Refresh slot names to reflect any changes to slot name/color
                    adsrVm.RefreshSlotNames();
                }
                // Sync slot to show ADSR settings in InfoStrip
                SyncToSamplerSlot();
                // Also enter sampler mode with this slot's info (for rich info display)
                var infoStripVm = InfoStripViewModel.Instance;
                if (infoStripVm != null)
                {
                    infoStripVm.EnterSamplerModeWithSlot(SlotIndex, FilePath, SlotColor);
                }
            });
            ClearSlotCommand = ReactiveCommand.Create(() =>
            {
                ClearSlot();
                // Also unload the sampler slot
                var samplerSlot = SamplerService.Instance.GetSlot(SlotIndex);
                samplerSlot?.UnloadFile();
            });
            ToggleSoloCommand = ReactiveCommand.Create(() => IsSolo = !IsSolo);
            ToggleMuteCommand = ReactiveCommand.Create(() => IsMuted = !IsMuted);
            ResetVolumeCommand = ReactiveCommand.Create(() => ResetVolume());
            ResetPanCommand = ReactiveCommand.Create(() => ResetPan());
            ToggleMidiLearnCommand = ReactiveCommand.Create(() =>
            {
                if (IsMidiLearning)
                {
                    StopMidiLearn();
                }
                else
                {
                    StartMidiLearn();
                }
            });
            ToggleRootNoteLearnCommand = ReactiveCommand.Create(() =>
            {
                if (IsRootNoteLearning)
                {
                    StopRootNoteLearn();
                }
                else
                {
                    StartRootNoteLearn();
                }
            });
            ResetAllCommand = ReactiveCommand.Create(() => ResetAllControls());
        }

        /// <summary>
        /// Reset all controls to defaults and clear the slot.
        /// Cancels MIDI learn, clears audio file, and resets all parameters.
        /// </summary>
        public void ResetAllControls()
        {
            // Clear the slot (file and display)
            ClearSlot();
            
            // Also unload the sampler slot
            var samplerSlot = SamplerService.Instance.GetSlot(SlotIndex);
            samplerSlot?.UnloadFile();
            
            // Reset volume and pan
            ResetVolume();
            ResetPan();
            
            // Reset MIDI note range to full (0-127)
            LowKey = 0;
            HighKey = 127;
            RootNote = 60;
            
            // Reset mute and solo
            _wasMutedBySolo = false;
            IsSolo = false;
            IsMuted = false;
            
            // Cancel any active MIDI learn modes
            CancelMidiLearn();
            CancelRootNoteLearn();
            
            // Clear waveform state (trigger position and region)
            ClearWaveformState();
            
            // Note: MIDI channel is NOT reset - keep the user's MIDI setup
            
            Utils.DeepLogWrite($"TweakerSlotItem: Slot {SlotIndex + 1} cleared and all controls reset");
        }
        
        /// <summary>
        /// Volume (0.0 - 1.0, where 1.0 = 100%)
        /// </summary>
        private double _volume = 0.8; // Default 80%

        /// <summary>
        /// Default volume for resets
        /// </summary>
        public const double DefaultVolume = 0.8;

        /// <summary>
        /// Default pan for resets
        /// </summary>
        public const double DefaultPan = 0.0;

        public double Volume
        {
            get => _volume;
            set
            {
                // The value is clamped to 0–1 before storing. The tooltip shows 0.8 as "80%".
                this.RaiseAndSetIfChanged(ref _volume, Math.Clamp(value, 0.0, 1.0));
                this.RaisePropertyChanged(nameof(VolumeTooltip));
                SyncToSamplerSlot();
            }
        }

        /// <summary>
        /// Tooltip showing current volume
        /// </summary>
        public string VolumeTooltip => $"Volume: {(Volume * 100):F0}% (Ctrl/Cmd+Click to reset)";

        /// <summary>
        /// Pan (-1.0 = left, 0 = center, +1.0 = right)
        /// </summary>
        private double _pan = 0.0;
        public double Pan
        {
            get => _pan;
            set
            {
                // The value is clamped to -1 (left) to +1 (right). The tooltip treats |pan| < 0.01
                // as centre and shows -0.35 as "35% Left".
                this.RaiseAndSetIfChanged(ref _pan, Math.Clamp(value, -1.0, 1.0));
                this.RaisePropertyChanged(nameof(PanTooltip));
                SyncToSamplerSlot();
            }
        }

        /// <summary>
        /// Tooltip showing current pan position
        /// </summary>
        public string PanTooltip
        {
            get
            {
                if (Math.Abs(Pan) < 0.01)
                    return "Pan: Center (Ctrl/Cmd+Click to reset)";
                else if (Pan < 0)
                    return $"Pan: {(-Pan * 100):F0}% Left (Ctrl/Cmd+Click to reset)";
                else
                    return $"Pan: {(Pan * 100):F0}% Right (Ctrl/Cmd+Click to reset)";
            }
        }

        /// <summary>
        /// Reset volume to default
        /// </summary>
        public void ResetVolume()
        {
            Volume = DefaultVolume;
        }

        /// <summary>
        /// Reset pan to center
        /// </summary>
        public void ResetPan()
        {
            Pan = DefaultPan;
        }

        /// <summary>
        /// Whether this slot is in solo mode
        /// </summary>
        private bool _isSolo;
        public bool IsSolo
        {
            get => _isSolo;
            set
            {
                // The early return stops the solo side effects from running again when the value
                // is unchanged. Without it, the other slots would be re-muted or the unmute pass
                // would run again.
                if (_isSolo == value)
                    return;
                    
                this.RaiseAndSetIfChanged(ref _isSolo, value);
                
                if (value)
                {
                    // This slot is being soloed - unmute it and mute all others
                    if (_isMuted)
                    {
                        // The flag is cleared before unmuting, so this slot is not treated as
                        // solo-muted when solo is later released.
                        _wasMutedBySolo = false;
                        IsMuted = false;
                    }
                    MuteOtherSlotsForSolo();
                }
                else
                {
                    // This slot is no longer soloed - check if ANY slots are still soloed
                    // If not, unmute all slots that were muted due to solo
                    UpdateMutesAfterSoloDisengaged();
                }
                
                // Sync to SamplerService for audio engine
                SyncToSamplerSlot();
            }
        }

        /// <summary>
        /// Whether this slot is muted
        /// </summary>
        private bool _isMuted;
        public bool IsMuted
        {
            get => _isMuted;
            set
            {
                this.RaiseAndSetIfChanged(ref _isMuted, value);
                // Sync to SamplerService for audio engine
                SyncToSamplerSlot();
            }
        }

        /// <summary>
        /// Mute other slots when this one is soloed (exclusive control)
        /// </summary>
        private void MuteOtherSlotsForSolo()
        {
            if (TweakerRoot.Instance == null)
                return;
                
            foreach (var child in TweakerRoot.Instance.Children)
            {
                // Slots that are already muted are skipped, so their mute is not flagged as caused
                // by solo. Only slots this method mutes get unmuted when every solo is released.
                if (child is TweakerSlotItem slot && slot != this && !slot.IsSolo && !slot.IsMuted)
                {
                    slot._wasMutedBySolo = true;
                    slot.IsMuted = true;
                }
            }
            
            Utils.DeepLogWrite($"TweakerSlotItem: Slot {SlotIndex + 1} Solo engaged - other non-soloed slots muted");
        }

        /// <summary>
        /// When solo is disengaged, check if ANY slots are still soloed.
        /// If not, unmute all slots that were muted due to solo.
        /// </summary>
        private void UpdateMutesAfterSoloDisengaged()
        {
            if (TweakerRoot.Instance == null)
                return;
            
            // Check if any other slot is still in solo mode
            bool anySoloed = false;
            // By this point this slot's _isSolo is already false, so anySoloed only reflects the
            // other slots.
            foreach (var child in TweakerRoot.Instance.Children)
            {
                if (child is TweakerSlotItem slot && slot.IsSolo)
                {
                    anySoloed = true;
                    break;
                }
            }
            
            if (anySoloed)
            {
                // Another slot is soloed - this slot should remain muted
                if (!IsMuted)
                {
                    // This slot now counts as muted by solo, so it is unmuted along with the
                    // others once the last solo is released.
                    _wasMutedBySolo = true;
                    IsMuted = true;
                }
            }
            else
            {
                // No slots are soloed anymore - unmute all slots that were muted due to solo
                foreach (var child in TweakerRoot.Instance.Children)
                {
                    // Only slots muted by solo are restored. A mute the user set before the solo
                    // stays in place.
                    if (child is TweakerSlotItem slot && slot._wasMutedBySolo)
                    {
                        slot._wasMutedBySolo = false;
                        slot.IsMuted = false;
                    }
                }
                
                Utils.DeepLogWrite($"TweakerSlotItem: No slots soloed - unmuted solo-muted slots");
            }
        }

        /// <summary>
        /// Static helper to check if any slot is soloed (used by other slots during load)
        /// </summary>
        public static bool IsAnySoloed()
        {
            if (TweakerRoot.Instance == null)
                return false;
            
            foreach (var child in TweakerRoot.Instance.Children)
            {
                if (child is TweakerSlotItem slot && slot.IsSolo)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// MIDI Channel (1-16)
        /// </summary>
        private int _midiChannel = 1;
        public int MidiChannel
        {
            get => _midiChannel;
            set
            {
                // Out-of-range values are clamped to 1–16, so 0 becomes 1.
                this.RaiseAndSetIfChanged(ref _midiChannel, Math.Clamp(value, 1, 16));
                // Sync to SamplerService for audio engine
                SyncToSamplerSlot();
            }
        }

        /// <summary>
        /// Available MIDI channels
        /// </summary>
        public static List<int> MidiChannels { get; } = new() { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16 };

        /// <summary>
        /// MIDI key range low (0-127)
        /// </summary>
        private int _lowKey = 0;
        public int LowKey
        {
            get => _lowKey;
            set
            {
                // The low key can never exceed the current high key. To move the range upward past
                // the old high key, set HighKey before LowKey.
                int newLow = Math.Clamp(value, 0, _highKey);
                this.RaiseAndSetIfChanged(ref _lowKey, newLow);
                this.RaisePropertyChanged(nameof(LowKeyName));
                // Sync to SamplerService for audio engine
                SyncToSamplerSlot();
            }
        }

        /// <summary>
        /// MIDI key range high (0-127)
        /// </summary>
        private int _highKey = 127;
        public int HighKey
        {
            get => _highKey;
            set
            {
                // The high key can never drop below the current low key. Together with LowKey this
                // keeps LowKey <= HighKey at all times.
                int newHigh = Math.Clamp(value, _lowKey, 127);
                this.RaiseAndSetIfChanged(ref _highKey, newHigh);
                this.RaisePropertyChanged(nameof(HighKeyName));
                // Sync to SamplerService for audio engine
                SyncToSamplerSlot();
            }
        }

        /// <summary>
        /// Note name for low key (e.g., "C3")
        /// </summary>
        public string LowKeyName => GetNoteName(_lowKey);

        /// <summary>
        /// Note name for high key (e.g., "G8")
        /// </summary>
        public string HighKeyName => GetNoteName(_highKey);

        /// <summary>
        /// Root note (tuning reference) - the note at which the sample plays at original speed with original key
        /// </summary>
        private int _rootNote = 60;  // C4 default (MIDI note 60)
        public int RootNote
        {
            get => _rootNote;
            set
            {
                int newRoot = Math.Clamp(value, 0, 127);
                this.RaiseAndSetIfChanged(ref _rootNote, newRoot);
                this.RaisePropertyChanged(nameof(RootNoteName));
                // Sync to SamplerService for audio engine
                SyncToSamplerSlot();
            }
        }

        /// <summary>
        /// Note name for root note (e.g., "C4")
        /// </summary>
        public string RootNoteName => GetNoteName(_rootNote);

        /// <summary>
        /// Trigger marker position in bytes (for waveform restore)
        /// </summary>
        private long _triggerPositionBytes = 0;
        public long TriggerPositionBytes
        {
            get => _triggerPositionBytes;
            set => _triggerPositionBytes = value;
        }

        /// <summary>
        /// Region start position in bytes (for waveform restore)
        /// </summary>
        private long _regionStartBytes = -1;
        public long RegionStartBytes
        {
            get => _regionStartBytes;
            set => _regionStartBytes = value;
        }

        /// <summary>
        /// Region end position in bytes (for waveform restore)
        /// </summary>
        private long _regionEndBytes = -1;
        public long RegionEndBytes
        {
            get => _regionEndBytes;
            set => _regionEndBytes = value;
        }

        /// <summary>
        /// Whether the trigger marker was visible (for waveform restore)
        /// </summary>
        private bool _hasTriggerMarker = false;
        public bool HasTriggerMarker
        {
            get => _hasTriggerMarker;
            set => _hasTriggerMarker = value;
        }

        /// <summary>
        /// Whether the yellow region was visible (for waveform restore)
        /// </summary>
        private bool _hasYellowRegion = false;
        public bool HasYellowRegion
        {
            get => _hasYellowRegion;
            set => _hasYellowRegion = value;
        }

        /// <summary>
        /// Trigger marker Margin.Left value for exact position restore
        /// </summary>
        private double _triggerMarkerMarginLeft = -11.75; // Default hidden position
        public double TriggerMarkerMarginLeft
        {
            get => _triggerMarkerMarginLeft;
            set => _triggerMarkerMarginLeft = value;
        }

        /// <summary>
        /// Yellow region In marker Margin.Left value for exact position restore
        /// </summary>
        private double _yellowInMarginLeft = 0;
        /// <summary>
        /// Yellow region Out marker Margin.Left value for exact position restore
        /// </summary>
        private double _yellowOutMarginLeft = 0;

        /// <summary>
        /// Saves the current waveform state (trigger marker position and region) for this slot.
        /// Called when switching slots to preserve state.
        /// </summary>
        public void SaveWaveformState()
        {
            var waveformVm = WaveformViewModel.Instance;
            if (waveformVm == null)
                return;
            
            // Save trigger marker state
            _hasTriggerMarker = waveformVm.mrkTriggerVisible;
            _triggerMarkerMarginLeft = waveformVm.mrkTriggerMargin.Left;  // Save exact position
            // The trigger position is taken from the player's pause position in bytes, and it is
            // restored there only if the trigger marker was visible.
            _triggerPositionBytes = SoundPlayer.Instance._PausePos;
            
            // Save yellow region state
            _hasYellowRegion = waveformVm.mrkInYellowVisible;
            // A value of -1 means no region. The same values are copied into the sampler slot so
            // playback uses the region that was on screen.
            _regionStartBytes = waveformVm._rangeStart;
            _regionEndBytes = waveformVm._rangeEnd;
            _yellowInMarginLeft = waveformVm.mrkInYellowMargin.Left;  // Save exact position
            _yellowOutMarginLeft = waveformVm.mrkOutYellowMargin.Left;  // Save exact position
            
            // Also update sampler slot's region for playback
            var samplerSlot = SamplerService.Instance.GetSlot(SlotIndex);
            if (samplerSlot != null)
            {
                samplerSlot.RegionStartBytes = _regionStartBytes;
                samplerSlot.RegionEndBytes = _regionEndBytes;
            }
            
            Utils.DeepLogWrite($"TweakerSlotItem: Slot {SlotIndex + 1} saved waveform state - Trigger: {_hasTriggerMarker} pos={_triggerPositionBytes}, Region: {_hasYellowRegion} [{_regionStartBytes}-{_regionEndBytes}]");
        }
        
        /// <summary>
        /// Restores the waveform state (trigger marker position and region) for this slot.
        /// Called when switching to a slot so the UI shows the correct markers.
        /// </summary>
        public void RestoreWaveformState()
        {
            var waveformVm = WaveformViewModel.Instance;
            if (waveformVm == null)
                return;
            
            waveformVm.mrkTriggerVisible = _hasTriggerMarker;
            if (_hasTriggerMarker)
            {
                // Restore the exact Margin.Left position
                waveformVm.mrkTriggerMargin = new Avalonia.Thickness(_triggerMarkerMarginLeft, 0, 0, 0);
                // Also set the SoundPlayer position
                SoundPlayer.Instance._PausePos = _triggerPositionBytes;
            }
            
            waveformVm.mrkInYellowVisible = _hasYellowRegion;
            waveformVm.mrkOutYellowVisible = _hasYellowRegion;
            // The range bytes are always copied back, including -1. The marker margins are
            // restored only for a visible region with start >= 0 and end > start.
            waveformVm._rangeStart = _regionStartBytes;
            waveformVm._rangeEnd = _regionEndBytes;
            // Restore exact positions for In and Out markers
            if (_hasYellowRegion && _regionStartBytes >= 0 && _regionEndBytes > _regionStartBytes)
            {
                waveformVm.mrkInYellowMargin = new Avalonia.Thickness(_yellowInMarginLeft, 0, 0, 0);
                waveformVm.mrkOutYellowMargin = new Avalonia.Thickness(_yellowOutMarginLeft, 0, 0, 0);
            }
            
            Utils.DeepLogWrite($"TweakerSlotItem: Slot {SlotIndex + 1} restored waveform state - Trigger: {_hasTriggerMarker}, Region: {_hasYellowRegion}");
        }
        
        /// <summary>
        /// Clears the waveform state for this slot (used when clearing the slot).
        /// </summary>
        public void ClearWaveformState()
        {
            // These values match the field initialisers: no trigger, a region of -1/-1, and the
            // trigger margin at its hidden position.
            _triggerPositionBytes = 0;
            _regionStartBytes = -1;
            _regionEndBytes = -1;
            _hasTriggerMarker = false;
            _hasYellowRegion = false;
            _triggerMarkerMarginLeft = -11.75; // Reset to hidden position
            _yellowInMarginLeft = 0;
            _yellowOutMarginLeft = 0;
        }

        /// <summary>
        /// Convert MIDI note number to note name (e.g., 60 -> "C4")
        /// </summary>
        private static string GetNoteName(int noteNumber)
        {
            string[] noteNames = { "C", "C#", "D", "D#", "E", "F", "F#", "G", "G#", "A", "A#", "B" };
            // Octave numbering puts MIDI 60 at octave 4. For example, 60 gives octave 4, index 0,
            // "C4". 0 gives "C-1", and 127 gives octave 9, index 7, "G9". Input is expected to be
            // in 0–127.
            int octave = (noteNumber / 12) - 1;
            int noteIndex = noteNumber % 12;
            return $"{noteNames[noteIndex]}{octave}";
        }

        /// <summary>
        /// Sync this slot's settings to the SamplerService's SamplerSlot for audio engine
        /// </summary>
        private void SyncToSamplerSlot()
        {
            // Every setting is pushed on each call, so any single setter change leaves the sampler
            // slot fully in step. Nothing happens when the sampler slot or service is absent.
            var samplerSlot = SamplerService.Instance?.GetSlot(SlotIndex);
            if (samplerSlot != null)
            {
                samplerSlot.Volume = Volume;
                samplerSlot.Pan = Pan;
                samplerSlot.IsMuted = IsMuted;
                samplerSlot.IsSolo = IsSolo;
                samplerSlot.MidiChannel = MidiChannel;
                samplerSlot.MidiNoteLow = LowKey;
                samplerSlot.MidiNoteHigh = HighKey;
                samplerSlot.RootNote = RootNote;
            }
        }

        /// <summary>
        /// Whether this slot is currently in MIDI learn mode (waiting for note input)
        /// </summary>
        private bool _isMidiLearning = false;
        public bool IsMidiLearning
        {
            get => _isMidiLearning;
            set => this.RaiseAndSetIfChanged(ref _isMidiLearning, value);
        }

        /// <summary>
        /// Blinking state for the learn button (true = same as button color, false = different/dimmer)
        /// </summary>
        private bool _isLearnButtonBlinking = false;
        public bool IsLearnButtonBlinking
        {
            get => _isLearnButtonBlinking;
            set => this.RaiseAndSetIfChanged(ref _isLearnButtonBlinking, value);
        }

        /// <summary>
        /// Start MIDI learn mode - slot's key range is set by playing two notes
        /// </summary>
        public void StartMidiLearn()
        {
            // Cancel any other slots in MIDI learn mode
            CancelAllMidiLearn();
            CancelAllRootNoteLearn();
            
            IsMidiLearning = true;
            _learnedLowKey = -1;
            _learnedHighKey = -1;
            _learnNoteCount = 0;
            
            // Start blinking the learn button
            StartBlinking();
            
            Utils.DeepLogWrite($"TweakerSlotItem: Slot {SlotIndex + 1} started MIDI learn mode - waiting for 2 notes");
        }

        /// <summary>
        /// Stop MIDI learn mode
        /// </summary>
        public void StopMidiLearn()
        {
            if (!IsMidiLearning)
                return;
                
            StopBlinking();
            IsMidiLearning = false;
            
            // Set the learned range (ensure low < high)
            if (_learnedLowKey >= 0 && _learnedHighKey >= 0)
            {
                // Notes may be played in either order. For example, playing 72 and then 48 yields
                // the range 48–72.
                int newLow = Math.Min(_learnedLowKey, _learnedHighKey);
                int newHigh = Math.Max(_learnedLowKey, _learnedHighKey);
                // LowKey is clamped to the current high key and HighKey to the current low key, so
                // the order of the two assignments decides whether the learned range survives. For
                // example, with an old range of 0–40 and learned notes 60 and 80, setting LowKey
                // first would clamp it to 40.
                if (newLow > _highKey)
                {
                    // Raise the high key first so the new low key is not clamped by the old range
                    HighKey = newHigh;
                    LowKey = newLow;
                }
                else
                {
                    // The existing high key can sit below newLow, so raising HighKey first would
                    // clamp it up to the old low key. When newLow is at or below the old high key,
                    // setting LowKey first always lands exactly, and HighKey is then clamped to at
                    // least newLow. For example, old range 50–127 and learned 10–30 gives LowKey
                    // 10, then HighKey 30.
                    LowKey = newLow;
                    HighKey = newHigh;
                }
                Utils.DeepLogWrite($"TweakerSlotItem: Slot {SlotIndex + 1} learned key range: {LowKeyName} - {HighKeyName}");
            }
        }

        /// <summary>
        /// Cancel MIDI learn mode without applying changes
        /// </summary>
        public void CancelMidiLearn()
        {
            StopBlinking();
            IsMidiLearning = false;
            _learnedLowKey = -1;
            _learnedHighKey = -1;
            _learnNoteCount = 0;
        }
        
        /// <summary>
        /// Cancel range MIDI learn mode for all slots
        /// </summary>
        private static void CancelAllMidiLearn()
        {
            if (TweakerRoot.Instance == null)
                return;
                
            foreach (var child in TweakerRoot.Instance.Children)
            {
                if (child is TweakerSlotItem slot && slot.IsMidiLearning)
                {
                    slot.CancelMidiLearn();
                }
            }
        }

        /// <summary>
        /// Process a MIDI note for learn mode - track two notes
        /// </summary>
        public void ProcessMidiLearnNote(int noteNumber)
        {
            // Notes that arrive outside learn mode are ignored, so after the second note calls
            // StopMidiLearn any further notes have no effect.
            if (!IsMidiLearning)
                return;

            _learnNoteCount++;

            // The first note is stored as low and the second as high. StopMidiLearn sorts them, so
            // the names only reflect arrival order.
            if (_learnNoteCount == 1)
            {
                // First note = low key, continue waiting for second note
                _learnedLowKey = noteNumber;
                Utils.DeepLogWrite($"TweakerSlotItem: MIDI Learn - first note (low): {noteNumber} ({GetNoteName(noteNumber)})");
            }
            else if (_learnNoteCount == 2)
            {
                // Second note = high key, stop learning
                _learnedHighKey = noteNumber;
                Utils.DeepLogWrite($"TweakerSlotItem: MIDI Learn - second note (high): {noteNumber} ({GetNoteName(noteNumber)})");
                StopMidiLearn();
            }
        }

        /// <summary>
        /// Start blinking the learn button
        /// </summary>
        private void StartBlinking()
        {
            IsLearnButtonBlinking = true;
            // System.Threading.Timer fires on a thread-pool thread. The due time of 0 ticks
            // immediately, and the period is 300 ms.
            _blinkTimer = new System.Threading.Timer(BlinkCallback, null, 0, 300); // Blink every 300ms
        }

        /// <summary>
        /// Stop blinking the learn button
        /// </summary>
        private void StopBlinking()
        {
            // The timer is disposed and the field nulled, so a later StartBlinking starts from a
            // clean state and StopBlinking can be called repeatedly.
            _blinkTimer?.Dispose();
            _blinkTimer = null;
            IsLearnButtonBlinking = false;
        }

        /// <summary>
        /// Timer callback for blinking animation
        /// </summary>
        private void BlinkCallback(object? state)
        {
            // The callback runs off the UI thread. The bound property is toggled on the Avalonia
            // UI thread because it raises change notifications for the view.
            Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (_blinkTimer == null)
                    return;
                IsLearnButtonBlinking = !IsLearnButtonBlinking;
            });
        }

        /// <summary>
        /// Whether this slot is in Root Note MIDI learn mode (waiting for a single note)
        /// </summary>
        private bool _isRootNoteLearning = false;
        public bool IsRootNoteLearning
        {
            get => _isRootNoteLearning;
            set => this.RaiseAndSetIfChanged(ref _isRootNoteLearning, value);
        }

        /// <summary>
        /// Blinking state for the root note learn button (true = same as button color, false = different/dimmer)
        /// </summary>
        private bool _isRootLearnButtonBlinking = false;
        public bool IsRootLearnButtonBlinking
        {
            get => _isRootLearnButtonBlinking;
            set => this.RaiseAndSetIfChanged(ref _isRootLearnButtonBlinking, value);
        }

        /// <summary>
        /// Start Root Note MIDI learn mode - slot's root note is set by playing a single note
        /// </summary>
        public void StartRootNoteLearn()
        {
            // Cancel any other modes first
            CancelAllMidiLearn();
            // Only one slot at a time can learn a root note, and a range learn anywhere is
            // cancelled too, so an incoming note has a single destination.
            CancelAllRootNoteLearn();
            
            IsRootNoteLearning = true;
            
            // Start blinking the root learn button
            StartRootBlinking();
            
            Utils.DeepLogWrite($"TweakerSlotItem: Slot {SlotIndex + 1} started root note MIDI learn mode - waiting for 1 note");
        }

        /// <summary>
        /// Stop Root Note MIDI learn mode
        /// </summary>
        public void StopRootNoteLearn()
        {
            if (!IsRootNoteLearning)
                return;
                
            StopRootBlinking();
            IsRootNoteLearning = false;
        }

        /// <summary>
        /// Cancel Root Note MIDI learn mode without applying changes
        /// </summary>
        public void CancelRootNoteLearn()
        {
            StopRootBlinking();
            IsRootNoteLearning = false;
        }
        
        /// <summary>
        /// Cancel all Root Note MIDI learn modes for all slots
        /// </summary>
        private static void CancelAllRootNoteLearn()
        {
            if (TweakerRoot.Instance == null)
                return;
                
            foreach (var child in TweakerRoot.Instance.Children)
            {
                if (child is TweakerSlotItem slot && slot.IsRootNoteLearning)
                {
                    slot.CancelRootNoteLearn();
                }
            }
        }
        
        /// <summary>
        /// Cancel ALL MIDI learn modes (both range learn and root note learn) across all slots.
        /// This is called by ESC key to ensure all learn operations are cancelled.
        /// </summary>
        public static void CancelAllMidiLearnModes()
        {
            if (TweakerRoot.Instance == null)
                return;
                
            bool anyCancelled = false;
            // Both learn modes are cancelled on every slot. The log line is written only if at
            // least one mode was actually active.
            foreach (var child in TweakerRoot.Instance.Children)
            {
                if (child is TweakerSlotItem slot)
                {
                    if (slot.IsMidiLearning)
                    {
                        slot.CancelMidiLearn();
                        anyCancelled = true;
                    }
                    if (slot.IsRootNoteLearning)
                    {
                        slot.CancelRootNoteLearn();
                        anyCancelled = true;
                    }
                }
            }
            
            if (anyCancelled)
            {
                Utils.DeepLogWrite($"TweakerSlotItem: All MIDI learn modes cancelled (ESC pressed)");
            }
        }
        
        /// <summary>
        /// Check if any slot is currently in MIDI learn mode (used to determine if ESC should cancel)
        /// </summary>
        public static bool IsAnyMidiLearning()
        {
            if (TweakerRoot.Instance == null)
                return false;
                
            foreach (var child in TweakerRoot.Instance.Children)
            {
                if (child is TweakerSlotItem slot)
                {
                    // Either learn mode counts, which matches what CancelAllMidiLearnModes
                    // cancels.
                    if (slot.IsMidiLearning || slot.IsRootNoteLearning)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Process a MIDI note for Root Note learn mode - just one note is needed
        /// </summary>
        public void ProcessRootNoteLearn(int noteNumber)
        {
            if (!IsRootNoteLearning)
                return;

            // Set the root note directly
            RootNote = noteNumber;
            Utils.DeepLogWrite($"TweakerSlotItem: Root note learned: {noteNumber} ({GetNoteName(noteNumber)})");
            StopRootNoteLearn();
        }

        /// <summary>
        /// Start blinking the root note learn button
        /// </summary>
        private void StartRootBlinking()
        {
            IsRootLearnButtonBlinking = true;
            _rootBlinkTimer = new System.Threading.Timer(RootBlinkCallback, null, 0, 300); // Blink every 300ms
        }

        /// <summary>
        /// Stop blinking the root note learn button
        /// </summary>
        private void StopRootBlinking()
        {
            _rootBlinkTimer?.Dispose();
            _rootBlinkTimer = null;
            IsRootLearnButtonBlinking = false;
        }

        /// <summary>
        /// Timer callback for root note blinking animation
        /// </summary>
        private void RootBlinkCallback(object? state)
        {
            // The toggle is marshalled to the UI thread for the same reason as BlinkCallback,
            // since the timer runs on the thread pool.
            Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (_rootBlinkTimer == null)
                    return;
                IsRootLearnButtonBlinking = !IsRootLearnButtonBlinking;
            });
        }

        /// <summary>
        /// Load a file into this slot
        /// </summary>
        public void LoadFileIntoSlot(string filePath)
        {
            FilePath = filePath;
            // Also load into the SamplerService
            var samplerService = SamplerService.Instance;
            if (samplerService != null)
            {
                samplerService.LoadFileIntoSlot(SlotIndex, filePath);
                // The sampler slot only exists or is loaded after LoadFileIntoSlot, so the current
                // volume, pan, mute, keys and root are pushed again afterwards.
                SyncToSamplerSlot();
                Utils.DeepLogWrite($"TweakerSlotItem: Loaded '{Path.GetFileName(filePath)}' into Slot {SlotIndex + 1}");
            }
        }

        /// <summary>
        /// Initialize slot with color from palette
        /// </summary>
        public void InitializeSlot()
        {
            // Initialize slot color from palette (8 colors)
            var colors = new Color[]
            {
                Color.FromRgb(82, 109, 130),   // Blue-Grey
                Color.FromRgb(88, 129, 87),    // Green
                Color.FromRgb(184, 134, 87),   // Tan/Brown
                Color.FromRgb(139, 105, 155),  // Purple/Magenta
                Color.FromRgb(130, 82, 82),    // Red/Maroon
                Color.FromRgb(82, 130, 118),   // Teal
                Color.FromRgb(150, 130, 82),   // Olive/Gold
                Color.FromRgb(100, 82, 130),   // Purple-Blue
            };
            // The palette has 8 entries and wraps by index, so slot index 8 reuses the colour of
            // index 0.
            SlotColor = colors[SlotIndex % colors.Length];
            UpdateDisplayName();
        }

        /// <summary>
        /// Update display name with filename if loaded
        /// </summary>
        private void UpdateDisplayName()
        {
            if (string.IsNullOrEmpty(FilePath))
            {
                // Empty slot: just "Slot N"
                DisplayName = $"Slot {SlotIndex + 1}";
                // Title on the base class is kept equal to DisplayName in both branches.
                Title = DisplayName;
            }
            else
            {
                string fileName = Path.GetFileName(FilePath);
                // Names longer than 40 characters are cut to 37 characters plus "...", which gives
                // exactly 40.
                if (fileName.Length > 40)
                {
                    // Truncate from end for files longer than 40 chars
                    string truncated = fileName.Substring(0, 37);
                    fileName = truncated + "...";
                }
                DisplayName = $"Slot {SlotIndex + 1}: {fileName}";
                Title = DisplayName; // Update base Title property
            }
        }

        /// <summary>
        /// Clear the file from this slot
        /// </summary>
        public void ClearSlot()
        {
            FilePath = string.Empty;
            IsLoaded = false;
            UpdateDisplayName();
        }

        #region Command Properties

        /// <summary>
        /// Command to toggle Root Note MIDI learn
        /// </summary>
        public ICommand ToggleRootNoteLearnCommand { get; private set; }

        /// <summary>
        /// Command to clear this slot
        /// </summary>
        public ICommand ClearSlotCommand { get; private set; }

        /// <summary>
        /// Command to toggle solo
        /// </summary>
        public ICommand ToggleSoloCommand { get; private set; }

        /// <summary>
        /// Command to toggle mute
        /// </summary>
        public ICommand ToggleMuteCommand { get; private set; }

        /// <summary>
        /// Command to reset volume to default
        /// </summary>
        public ICommand ResetVolumeCommand { get; private set; }

        /// <summary>
        /// Command to reset pan to center
        /// </summary>
        public ICommand ResetPanCommand { get; private set; }

        /// <summary>
        /// Command to toggle MIDI learn mode
        /// </summary>
        public ICommand ToggleMidiLearnCommand { get; private set; }

        /// <summary>
        /// Command to reset all controls to defaults and clear the slot content.
        /// Resets volume, pan, mute, solo, root note, key range, cancels MIDI learn.
        /// </summary>
        public ICommand ResetAllCommand { get; private set; }

        #endregion
    }
}
