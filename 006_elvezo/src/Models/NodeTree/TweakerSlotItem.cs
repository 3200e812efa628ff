using System;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Threading;
using System.Windows.Input;
using Avalonia;
using Avalonia.Media;
using Avalonia.Threading;
using ReactiveUI;
using elvezo.Model;
using elvezo.Helper;
using elvezo.Model.Interface;
using elvezo.Services;
using elvezo.ViewModels;
using elvezo.ViewModels.Tools;
using Bass = Un4seen.Bass.Bass;
using BASSFlag = Un4seen.Bass.BASSFlag;
using BASSStreamFilePosition = Un4seen.Bass.BASSStreamFilePosition;

namespace elvezo.Models.NodeTree
{
    /// <summary>
    /// TweakerSlotItem represents a sample slot in the TWEAKER sampler.
    /// Extends ChildItemBase with sampler-specific properties like MIDI key range,
    /// volume, pan, solo, and mute controls.
    /// </summary>
    public class TweakerSlotItem : ChildItemBase, IChildItemBase
    {
        private bool _isLoaded;
        private Color _slotColor;
        private delegateOnDoClicked? _OnDoClickedCallBack;
        /// <summary>
        /// True only while this slot's mute was applied by the solo logic. A solo release unmutes
        /// exactly those slots.
        /// </summary>
        private bool _wasMutedBySolo;
        
        /// <summary>
        /// Default volume value for sampler slots (80%)
        /// </summary>
        public const double DefaultVolume = 0.8;
        
        /// <summary>
        /// Default pan value for sampler slots (center)
        /// </summary>
        public const double DefaultPan = 0.0;

        /// <summary>
        /// Gets or sets the callback delegate invoked when the slot is clicked.
        /// </summary>
        public delegateOnDoClicked? OnDoClickedCallBack
        {
            get => _OnDoClickedCallBack;
            set => _OnDoClickedCallBack = value;
        }

        /// <summary>
        /// The index of this slot in the sampler (0-7)
        /// </summary>
        public int SlotIndex { get; set; }

        /// <summary>
        /// Full path to the loaded audio file
        /// </summary>
        private string _filePath = string.Empty;
        
        /// <summary>
        /// Gets or sets the full path to the loaded audio file.
        /// Automatically updates the display name when changed.
        /// </summary>
        public string FilePath
        {
            get => _filePath;
            set
            {
                // Captured before RaiseAndSetIfChanged stores the new value. If it were read
                // afterwards, old and new would always match and ResetWaveformRegion below would
                // never run.
                var pathChanged = _filePath != value;
                this.RaiseAndSetIfChanged(ref _filePath, value);
                UpdateDisplayName();
                IsLoaded = !string.IsNullOrEmpty(value);
                this.RaisePropertyChanged(nameof(FullPathTooltip));
                
                // Reset waveform state when a new file is loaded to ensure fresh drag detection
                if (pathChanged)
                {
                    ResetWaveformRegion();
                }
            }
        }
        
        /// <summary>
        /// Reset waveform region properties to defaults for fresh drag detection.
        /// </summary>
        private void ResetWaveformRegion()
        {
            // Backing fields are written directly, so no setter runs. No region bytes are
            // recomputed, the SamplerSlot is not updated and the round-robin override is not
            // checked.
            _waveformRegionStart = 0.0;
            _waveformRegionEnd = 1.0;
            _waveformHasRegion = false;
            _waveformPlayheadPosition = 0.0;
            _waveformIsPlaying = false;
            _waveformTrigPosition = 0.0;
            _waveformHasTrigMarker = false;
            // The byte fields raise no change notifications; only the waveform properties below
            // are raised.
            _triggerPositionBytes = 0;
            _hasTriggerMarker = false;
            _regionStartBytes = -1;
            _regionEndBytes = -1;
            _hasYellowRegion = false;
            this.RaisePropertyChanged(nameof(WaveformRegionStart));
            this.RaisePropertyChanged(nameof(WaveformRegionEnd));
            this.RaisePropertyChanged(nameof(WaveformHasRegion));
            this.RaisePropertyChanged(nameof(WaveformPlayheadPosition));
            this.RaisePropertyChanged(nameof(WaveformIsPlaying));
            this.RaisePropertyChanged(nameof(WaveformTrigPosition));
            this.RaisePropertyChanged(nameof(WaveformHasTrigMarker));
        }

        private string _displayName = string.Empty;
        /// <summary>
        /// Gets the display name for the slot. Private setter ensures it's only updated internally.
        /// </summary>
        public string DisplayName
        {
            get => _displayName;
            private set => this.RaiseAndSetIfChanged(ref _displayName, value);
        }
        
        private string _roundRobinDisplayText = "";
        /// <summary>
        /// Round-robin display text: "mode - variation / total" (e.g., "Up - 2 / 4")
        /// Updated when WAV loads and when RR mode changes.
        /// </summary>
        public string RoundRobinDisplayText
        {
            get => _roundRobinDisplayText;
            set => this.RaiseAndSetIfChanged(ref _roundRobinDisplayText, value);
        }
        
        private double _rrRegionStart = 0.0;
        /// <summary>
        /// Round-robin region start as normalized position (0-1).
        /// Variations step within this region when RR is active.
        /// </summary>
        public double RRRegionStart
        {
            get => _rrRegionStart;
            set => this.RaiseAndSetIfChanged(ref _rrRegionStart, value);
        }
        
        private double _rrRegionEnd = 0.0;
        /// <summary>
        /// Round-robin region end as normalized position (0-1).
        /// Variations step within this region when RR is active.
        /// </summary>
        public double RRRegionEnd
        {
            get => _rrRegionEnd;
            set => this.RaiseAndSetIfChanged(ref _rrRegionEnd, value);
        }
        
        private bool _hasRRRegion = false;
        /// <summary>
        /// True when round-robin has been enabled via the RR button.
        /// Controls whether the red variation segments are visible during playback.
        /// </summary>
        public bool HasRRRegion
        {
            get => _hasRRRegion;
            set => this.RaiseAndSetIfChanged(ref _hasRRRegion, value);
        }

        /// <summary>
        /// Full path tooltip for display purposes
        /// </summary>
        public string FullPathTooltip => string.IsNullOrEmpty(FilePath) ? $"Empty Slot {SlotIndex + 1}" : FilePath;

        /// <summary>
        /// Whether a sample is loaded in this slot
        /// </summary>
        public bool IsLoaded
        {
            get => _isLoaded;
            private set
            {
                this.RaiseAndSetIfChanged(ref _isLoaded, value);
                // Raise all related properties that depend on IsLoaded
                this.RaisePropertyChanged(nameof(TextForeground));
                this.RaisePropertyChanged(nameof(TextFontWeight));
                this.RaisePropertyChanged(nameof(TextFontStyle));
                this.RaisePropertyChanged(nameof(TextOpacity));
            }
        }
        
        /// <summary>
        /// True when a background cloud file download is in progress
        /// </summary>
        private bool _isDownloading;
        public bool IsDownloading
        {
            get => _isDownloading;
            private set
            {
                this.RaiseAndSetIfChanged(ref _isDownloading, value);
                UpdateDisplayName();
            }
        }
        
        /// <summary>
        /// Download progress percentage (0-100)
        /// </summary>
        private double _downloadProgress = 0.0;
        public double DownloadProgress
        {
            get => _downloadProgress;
            private set
            {
                this.RaiseAndSetIfChanged(ref _downloadProgress, value);
            }
        }

        /// <summary>
        /// Slot background color
        /// </summary>
        public Color SlotColor
        {
            get => _slotColor;
            set => this.RaiseAndSetIfChanged(ref _slotColor, value);
        }

        /// <summary>
        /// Computed slot color brush
        /// </summary>
        public IBrush SlotColorBrush => new SolidColorBrush(SlotColor);

        /// <summary>
        /// Text foreground color based on whether slot is loaded
        /// </summary>
        public IBrush TextForeground => IsLoaded ? new SolidColorBrush(Color.FromRgb(204, 204, 204)) : new SolidColorBrush(Color.FromRgb(180, 180, 180));

        /// <summary>
        /// Text opacity - slightly muted when empty
        /// </summary>
        public double TextOpacity => IsLoaded ? 1.0 : 0.6;
        
        /// <summary>
        /// Panel opacity based on whether TWEAKER slots are enabled
        /// </summary>
        public double PanelOpacity => TweakerRoot.Instance?.IsDisabled == true ? 0.4 : 1.0;
        
        /// <summary>
        /// True if the slots panel is disabled
        /// </summary>
        public bool IsSlotDisabled => TweakerRoot.Instance?.IsDisabled ?? false;
        
        /// <summary>
        /// Called when the disabled state changes to update bound properties
        /// </summary>
        public void NotifyDisabledStateChanged()
        {
            this.RaisePropertyChanged(nameof(PanelOpacity));
            this.RaisePropertyChanged(nameof(IsSlotDisabled));
        }

        /// <summary>
        /// Text font weight for filename display
        /// </summary>
        public FontWeight TextFontWeight => IsLoaded ? FontWeight.Medium : FontWeight.Normal;

        /// <summary>
        /// Text font style - italic when no file loaded
        /// </summary>
        public FontStyle TextFontStyle => IsLoaded ? FontStyle.Normal : FontStyle.Italic;

        private bool _isSolo = false;
        /// <summary>
        /// Gets or sets whether this slot is soloed (only this slot plays).
        /// </summary>
        public bool IsSolo
        {
            get => _isSolo;
            set
            {
                // Assigning the current value returns here, so MuteOtherSlotsForSolo or the
                // disengage logic never runs twice for one state. RaiseAndSetIfChanged alone would
                // only suppress the notification, not the code after it.
                if (_isSolo == value) return;
                // The field is stored before the mute logic runs. UpdateMutesAfterSoloDisengaged
                // scans IsSolo on every slot, this one included. With the old value still in place
                // it would count this slot as soloed and mute it.
                this.RaiseAndSetIfChanged(ref _isSolo, value);
                
                if (value)
                {
                    // Soloing a muted slot unmutes it. The flag is cleared first so a later solo
                    // release does not treat this slot as solo-muted.
                    if (_isMuted)
                    {
                        _wasMutedBySolo = false;
                        IsMuted = false;
                    }
                    MuteOtherSlotsForSolo();
                }
                else
                {
                    UpdateMutesAfterSoloDisengaged();
                }
                // Runs after the solo and mute changes; the IsMuted setters above have already
                // synced their own slots.
                SyncToSamplerSlot();
            }
        }

        private bool _isMuted = false;
        /// <summary>
        /// Gets or sets whether this slot is muted.
        /// </summary>
        public bool IsMuted
        {
            get => _isMuted;
            set
            {
                this.RaiseAndSetIfChanged(ref _isMuted, value);
                // Runs on every assignment, even when the value is unchanged.
                SyncToSamplerSlot();
            }
        }

        private double _volume = DefaultVolume;
        /// <summary>
        /// Volume level (0.0 - 1.0)
        /// </summary>
        public double Volume
        {
            get => _volume;
            set
            {
                // Out-of-range input is clamped before the comparison: 1.5 stores 1.0. If Volume
                // was already 1.0, no change is raised, though the sampler sync below still runs.
                this.RaiseAndSetIfChanged(ref _volume, Math.Clamp(value, 0.0, 1.0));
                this.RaisePropertyChanged(nameof(VolumeTooltip));
                SyncToSamplerSlot();
            }
        }
        
        /// <summary>
        /// Tooltip for volume display
        /// </summary>
        public string VolumeTooltip => $"Volume: {Volume * 100:F0}% (Ctrl/Cmd+Click to reset)";

        private double _pan = DefaultPan;
        /// <summary>
        /// Pan position (-1.0 left to 1.0 right)
        /// </summary>
        public double Pan
        {
            get => _pan;
            set
            {
                // Same clamping for pan. PanTooltip shows values within 0.01 of 0 as center and
                // -0.25 as "25% Left".
                this.RaiseAndSetIfChanged(ref _pan, Math.Clamp(value, -1.0, 1.0));
                this.RaisePropertyChanged(nameof(PanTooltip));
                SyncToSamplerSlot();
            }
        }
        
        /// <summary>
        /// Tooltip for pan display  
        /// </summary>
        public string PanTooltip => Math.Abs(Pan) < 0.01 ? "Pan: Center (Ctrl/Cmd+Click to reset)" 
            : Pan < 0 ? $"Pan: {-Pan * 100:F0}% Left (Ctrl/Cmd+Click to reset)" 
            : $"Pan: {Pan * 100:F0}% Right (Ctrl/Cmd+Click to reset)";
        
        /// <summary>
        /// Resets volume to default value (80%)
        /// </summary>
        public void ResetVolume() => Volume = DefaultVolume;
        
        /// <summary>
        /// Resets pan to center (0)
        /// </summary>
        public void ResetPan() => Pan = DefaultPan;

        /// <summary>
        /// Mutes all other non-soloed slots when this slot engages solo
        /// </summary>
        private void MuteOtherSlotsForSolo()
        {
            if (TweakerRoot.Instance == null) return;
            
            foreach (var slot in TweakerRoot.Instance.Children)
            {
                // Only slots that are neither soloed nor already muted are muted and flagged. A
                // slot the user muted was never flagged, so it keeps its mute when solo ends.
                if (slot is TweakerSlotItem tweakerSlot && tweakerSlot != this && !tweakerSlot.IsSolo && !tweakerSlot.IsMuted)
                {
                    // Mark as muted by solo so we can unmute later
                    tweakerSlot._wasMutedBySolo = true;
                    tweakerSlot.IsMuted = true;
                }
            }
            Helper.Utils.DeepLogWrite($"TweakerSlotItem: Slot {SlotIndex + 1} Solo engaged - other non-soloed slots muted");
        }
        
        /// <summary>
        /// Updates mute states when solo is disengaged.
        /// If other slots are still soloed, mutes this slot to maintain solo silence.
        /// Otherwise, unmutes slots that were muted by solo.
        /// </summary>
        private void UpdateMutesAfterSoloDisengaged()
        {
            if (TweakerRoot.Instance == null) return;
            
            // This slot's own _isSolo is already false here, so only other slots can set
            // anySoloed.
            bool anySoloed = false;
            foreach (var slot in TweakerRoot.Instance.Children)
            {
                if (slot is TweakerSlotItem tweakerSlot && tweakerSlot.IsSolo)
                {
                    anySoloed = true;
                    break;
                }
            }
            
            // Another slot still holds solo, so this slot goes quiet like the others. It is
            // flagged so the last solo release will unmute it.
            if (anySoloed)
            {
                // Mute this slot to maintain solo silence
                if (!IsMuted)
                {
                    // Mark as muted by solo so we can track state
                    _wasMutedBySolo = true;
                    IsMuted = true;
                }
            }
            else
            {
                // Unmute slots that were muted by solo
                foreach (var slot in TweakerRoot.Instance.Children)
                {
                    // Only flagged slots are unmuted; mutes set by the user stay.
                    if (slot is TweakerSlotItem tweakerSlot && tweakerSlot._wasMutedBySolo)
                    {
                        tweakerSlot._wasMutedBySolo = false;
                        tweakerSlot.IsMuted = false;
                    }
                }
                Helper.Utils.DeepLogWrite("TweakerSlotItem: No slots soloed - unmuted solo-muted slots");
            }
        }

        /// <summary>
        /// Check if any slot is currently soloed (utility method for audio engine)
        /// </summary>
        public static bool IsAnySoloed()
        {
            if (TweakerRoot.Instance == null) return false;
            
            foreach (var slot in TweakerRoot.Instance.Children)
            {
                if (slot is TweakerSlotItem tweakerSlot && tweakerSlot.IsSolo)
                    return true;
            }
            return false;
        }

        private int _lowKey = 0;
        /// <summary>
        /// Low end of MIDI key range (0-127)
        /// "The Low End" = Base tone
        /// </summary>
        public int LowKey
        {
            get => _lowKey;
            set
            {
                // Low end must be <= high end (the base tone)
                int newValue = Math.Clamp(value, 0, _highKey);
                this.RaiseAndSetIfChanged(ref _lowKey, newValue);
                this.RaisePropertyChanged(nameof(LowKeyName));
                SyncToSamplerSlot();
            }
        }

        private int _highKey = 127;
        /// <summary>
        /// High end of MIDI key range (0-127)
        /// </summary>
        public int HighKey
        {
            get => _highKey;
            set
            {
                // High end must be >= low end
                int newValue = Math.Clamp(value, _lowKey, 127);
                this.RaiseAndSetIfChanged(ref _highKey, newValue);
                this.RaisePropertyChanged(nameof(HighKeyName));
                SyncToSamplerSlot();
            }
        }

        /// <summary>
        /// Gets the note name for the low key (e.g., "C3")
        /// </summary>
        public string LowKeyName => GetNoteName(_lowKey);

        /// <summary>
        /// Gets the note name for the high key (e.g., "B5")
        /// </summary>
        public string HighKeyName => GetNoteName(_highKey);

        /// <summary>
        /// The root/base note of the sample (MIDI note for "Spread" mode)
        /// Determines which note plays at original pitch
        /// </summary>
        private int _rootNote = 60; // Default to middle C
        public int RootNote
        {
            get => _rootNote;
            set
            {
                int newValue = Math.Clamp(value, 0, 127);
                this.RaiseAndSetIfChanged(ref _rootNote, newValue);
                this.RaisePropertyChanged(nameof(RootNoteName));
                SyncToSamplerSlot();
            }
        }

        /// <summary>
        /// Gets the note name for the root note (e.g., "C3")
        /// </summary>
        public string RootNoteName => GetNoteName(_rootNote);
        
        // MARK: - Waveform Region Persistence
        // Store byte positions for trigger and region to persist across slot switches
        
        private long _triggerPositionBytes = 0;
        /// <summary>
        /// Trigger position in bytes (sample position where playback starts)
        /// </summary>
        public long TriggerPositionBytes
        {
            get => _triggerPositionBytes;
            set => _triggerPositionBytes = value;
        }
        
        private long _regionStartBytes = -1;
        /// <summary>
        /// Yellow region start in bytes (-1 = no region)
        /// </summary>
        public long RegionStartBytes
        {
            get => _regionStartBytes;
            set => _regionStartBytes = value;
        }
        
        private long _regionEndBytes = -1;
        /// <summary>
        /// Yellow region end in bytes (-1 = no region)
        /// </summary>
        public long RegionEndBytes
        {
            get => _regionEndBytes;
            set => _regionEndBytes = value;
        }
        
        private bool _hasTriggerMarker = false;
        /// <summary>
        /// Whether this slot has a trigger marker set (can be true even with 0 position, e.g. cleared to default)
        /// </summary>
        public bool HasTriggerMarker
        {
            get => _hasTriggerMarker;
            set => _hasTriggerMarker = value;
        }
        
        private bool _hasYellowRegion = false;
        /// <summary>
        /// Whether this slot has a yellow region marker (can be true even at 0,0 default)
        /// </summary>
        public bool HasYellowRegion
        {
            get => _hasYellowRegion;
            set => _hasYellowRegion = value;
        }
        
        private double _yellowInMarginLeft = 0.0;
        private double _yellowOutMarginLeft = 0.0;
        
        private double _triggerMarkerMarginLeft = -11.75; // Default hidden position
        /// <summary>
        /// Trigger marker X position in waveform coordinates
        /// </summary>
        public double TriggerMarkerMarginLeft
        {
            get => _triggerMarkerMarginLeft;
            set => _triggerMarkerMarginLeft = value;
        }
        
        private double _waveformPlayheadPosition = 0.0;
        /// <summary>
        /// Normalized playhead position (0.0 - 1.0) for this slot's waveform display
        /// </summary>
        public double WaveformPlayheadPosition
        {
            get => _waveformPlayheadPosition;
            set
            {
                this.RaiseAndSetIfChanged(ref _waveformPlayheadPosition, Math.Clamp(value, 0.0, 1.0));
            }
        }
        
        private bool _waveformIsPlaying = false;
        /// <summary>
        /// Whether this slot is currently playing (for waveform highlight)
        /// </summary>
        public bool WaveformIsPlaying
        {
            get => _waveformIsPlaying;
            set
            {
                this.RaiseAndSetIfChanged(ref _waveformIsPlaying, value);
            }
        }
        
        private double _levelMeter = 0.0;
        /// <summary>
        /// Level meter value (0.0 - 1.0), represents playback RMS for this slot
        /// </summary>
        public double LevelMeter
        {
            get => _levelMeter;
            set
            {
                this.RaiseAndSetIfChanged(ref _levelMeter, Math.Clamp(value, 0.0, 1.0));
            }
        }
        
        /// <summary>
        /// True if in compact mode
        /// </summary>
        public bool IsCompactMode => TweakerRoot.Instance?.IsCompactMode == true;
        
        /// <summary>
        /// True if not in compact mode
        /// </summary>
        public bool IsNotCompactMode => !IsCompactMode;
        
        /// <summary>
        /// Called when the compact mode changes to update bound properties
        /// </summary>
        public void OnCompactModeChanged()
        {
            this.RaisePropertyChanged(nameof(IsCompactMode));
            this.RaisePropertyChanged(nameof(IsNotCompactMode));
        }
        
        private double _waveformRegionStart = 0.0;
        /// <summary>
        /// Normalized yellow region start (0.0 - 1.0) for waveform persistence
        /// </summary>
        public double WaveformRegionStart
        {
            get => _waveformRegionStart;
            set
            {
                // Start and end are clamped separately; nothing here keeps start below end. Every
                // assignment, even of the same value, recomputes the region bytes.
                this.RaiseAndSetIfChanged(ref _waveformRegionStart, Math.Clamp(value, 0.0, 1.0));
                UpdateRegionBytesFromNormalized();
            }
        }
        
        private double _waveformRegionEnd = 1.0;
        /// <summary>
        /// Normalized yellow region end (0.0 - 1.0) for waveform persistence
        /// </summary>
        public double WaveformRegionEnd
        {
            get => _waveformRegionEnd;
            set
            {
                this.RaiseAndSetIfChanged(ref _waveformRegionEnd, Math.Clamp(value, 0.0, 1.0));
                UpdateRegionBytesFromNormalized();
            }
        }
        
        private bool _waveformHasRegion = false;
        /// <summary>
        /// Whether this slot has a yellow waveform region
        /// </summary>
        public bool WaveformHasRegion
        {
            get => _waveformHasRegion;
            set
            {
                if (_waveformHasRegion != value)
                {
                    // _hasYellowRegion mirrors this flag so Save and Restore see the same region
                    // state.
                    this.RaiseAndSetIfChanged(ref _waveformHasRegion, value);
                    _hasYellowRegion = value;
                    UpdateRegionBytesFromNormalized();
                    UpdateRRHighlightState();
                }
            }
        }
        
        private long _totalLengthBytes = 0;
        /// <summary>
        /// Total file length in bytes (for normalized-to-bytes conversion)
        /// </summary>
        public long TotalLengthBytes
        {
            get => _totalLengthBytes;
            set => _totalLengthBytes = value;
        }
        
        private double _waveformTrigPosition = 0.0;
        /// <summary>
        /// Normalized orange trigger marker position (0.0 - 1.0) for waveform persistence.
        /// This is the trigger point where playback starts after stopping.
        /// </summary>
        public double WaveformTrigPosition
        {
            get => _waveformTrigPosition;
            set
            {
                this.RaiseAndSetIfChanged(ref _waveformTrigPosition, Math.Clamp(value, 0.0, 1.0));
                // Update trigger bytes for quick access
                if (_totalLengthBytes > 0)
                {
                    // The cast truncates: 0.25 × 1,000,001 bytes = 250,000.25 becomes 250,000.
                    // When the length is 0, the byte position and the SamplerSlot keep their
                    // previous values.
                    _triggerPositionBytes = (long)(_waveformTrigPosition * _totalLengthBytes);
                    // Update the SamplerSlot so playback uses the same value
                    var samplerSlot = SamplerService.Instance?.GetSlot(SlotIndex);
                    if (samplerSlot != null)
                    {
                        samplerSlot.TrigPositionBytes = _triggerPositionBytes;
                    }
                }
            }
        }
        
        private bool _waveformHasTrigMarker = false;
        /// <summary>
        /// Whether this slot has an orange trigger marker set
        /// </summary>
        public bool WaveformHasTrigMarker
        {
            get => _waveformHasTrigMarker;
            set
            {
                // There is no equality guard, so every assignment re-evaluates the round-robin
                // override.
                this.RaiseAndSetIfChanged(ref _waveformHasTrigMarker, value);
                _hasTriggerMarker = value;
                UpdateRRHighlightState();
            }
        }
        
        // ── Direction / Loop / RR pipeline ────────────────────────────────────
        //   Direction    (◀▶)  + LoopMode (→↻⇆) → combined SamplerSlot.PlaybackMode
        //   RR mode      (U/D/R)→ SamplerSlot.CycleMode (round-robin, separate axis)
        // ──────────────────────────────────────────────────────────────────────

        private SlotDirection _direction = SlotDirection.Forward;
        /// <summary>
        /// Playback direction: Forward or Reverse. Combined with LoopMode into PlaybackMode.
        /// </summary>
        public SlotDirection Direction
        {
            get => _direction;
            set
            {
                if (_direction != value)
                {
                    _direction = value;
                    this.RaisePropertyChanged(nameof(Direction));
                    this.RaisePropertyChanged(nameof(DirectionIcon));
                    this.RaisePropertyChanged(nameof(DirectionTooltip));
                    UpdateCombinedPlaybackMode();
                }
            }
        }

        private SlotLoopMode _loopMode = SlotLoopMode.OneShot;
        /// <summary>
        /// Loop Mode: OneShot, Loop, or PingPong. Combined with Direction into PlaybackMode.
        /// </summary>
        public SlotLoopMode LoopMode
        {
            get => _loopMode;
            set
            {
                if (_loopMode != value)
                {
                    _loopMode = value;
                    this.RaisePropertyChanged(nameof(LoopMode));
                    this.RaisePropertyChanged(nameof(LoopModeIcon));
                    this.RaisePropertyChanged(nameof(LoopModeTooltip));
                    UpdateCombinedPlaybackMode();
                }
            }
        }

        /// <summary>
        /// Icon for current direction (◀ or ▶)
        /// </summary>
        public string DirectionIcon => _direction switch
        {
            SlotDirection.Forward => "▶",
            SlotDirection.Reverse => "◀",
            _ => "▶"
        };

        /// <summary>
        /// Tooltip for direction control
        /// </summary>
        public string DirectionTooltip => _direction switch
        {
            SlotDirection.Forward => "Forward: Play start to end",
            SlotDirection.Reverse => "Reverse: Play end to start",
            _ => "Direction"
        };

        /// <summary>
        /// Icon for current loop mode (→ one-shot, ↻ loop, ⇆ ping-pong)
        /// </summary>
        public string LoopModeIcon => _loopMode switch
        {
            SlotLoopMode.OneShot => "→",
            SlotLoopMode.Loop => "↻",
            SlotLoopMode.PingPong => "⇆",
            _ => "→"
        };

        /// <summary>
        /// Tooltip for loop mode control
        /// </summary>
        public string LoopModeTooltip => _loopMode switch
        {
            SlotLoopMode.OneShot => "One-shot: Play once and stop",
            SlotLoopMode.Loop => "Loop: Repeat continuously",
            SlotLoopMode.PingPong => "Ping-pong: Bounce back and forth",
            _ => "Loop mode"
        };

        private System.Windows.Input.ICommand? _toggleDirectionCommand;
        private System.Windows.Input.ICommand? _cycleLoopModeCommand;
        private System.Windows.Input.ICommand? _cycleRoundRobinModeCommand;
        private System.Windows.Input.ICommand? _cyclePlaybackModeCommand;

        /// <summary>
        /// Command to toggle direction (◀▶)
        /// </summary>
        public System.Windows.Input.ICommand ToggleDirectionCommand => _toggleDirectionCommand ??= ReactiveUI.ReactiveCommand.Create(ToggleDirection);

        /// <summary>
        /// Command to cycle loop mode (→ ↻ ⇆)
        /// </summary>
        public System.Windows.Input.ICommand CycleLoopModeCommand => _cycleLoopModeCommand ??= ReactiveUI.ReactiveCommand.Create(CycleLoopMode);

        /// <summary>
        /// Command to cycle round-robin mode (U/D/R)
        /// </summary>
        public System.Windows.Input.ICommand CycleRoundRobinModeCommand => _cycleRoundRobinModeCommand ??= ReactiveUI.ReactiveCommand.Create(CycleRoundRobinMode);

        private bool _isRROverridden = false;
        /// <summary>
        /// True when TRIG marker or region is set, overriding RR to position-based playback.
        /// When true: no red segments shown, no Up/Down/Random active, no RR stepping.
        /// </summary>
        public bool IsRROverridden
        {
            get => _isRROverridden;
            set => this.RaiseAndSetIfChanged(ref _isRROverridden, value);
        }

        private void ToggleDirection()
        {
            Direction = _direction == SlotDirection.Forward ? SlotDirection.Reverse : SlotDirection.Forward;
            Helper.Utils.DeepLogWrite($"TweakerSlotItem: Slot {SlotIndex + 1} direction changed to {_direction}");
        }

        /// <summary>
        /// The cycle relies on the loop modes being numbered 0-2. % 3 wraps 2 back to 0, so adding
        /// a member needs the divisor changed.
        /// </summary>
        private void CycleLoopMode()
        {
            // Cycle through: OneShot → Loop → PingPong → OneShot
            LoopMode = (SlotLoopMode)(((int)_loopMode + 1) % 3);
            Helper.Utils.DeepLogWrite($"TweakerSlotItem: Slot {SlotIndex + 1} loop mode changed to {_loopMode}");
        }

        private void CycleRoundRobinMode()
        {
            // Three-state round-robin cycle; only active when round-robin is enabled on the slot
            var slot = SamplerService.Instance?.GetSlot(SlotIndex);
            // A no-op unless the slot's round-robin is active; a missing sampler slot is treated
            // the same way.
            if (slot == null || !slot.IsRoundRobinActive) return;

            // Clicking → while RR is overridden: clear TRIG + region, restore RR mode
            if (_isRROverridden)
            {
                // These go through the setters on purpose. Clearing WaveformHasTrigMarker and
                // WaveformHasRegion re-runs UpdateRRHighlightState, which drops IsRROverridden and
                // restores the round-robin text once both are false. The region setter also clears
                // the region bytes on the SamplerSlot.
                WaveformHasTrigMarker = false;
                WaveformHasRegion = false;
                WaveformTrigPosition = 0.0;
                WaveformRegionStart = 0.0;
                WaveformRegionEnd = 1.0;
                // The WaveformTrigPosition setter updates the SamplerSlot only when
                // TotalLengthBytes is above 0. The trigger byte position is written here directly
                // so a zero length is covered too.
                slot.TrigPositionBytes = 0;
                slot.RegionStartBytes = -1;
                slot.RegionEndBytes = -1;
                Helper.Utils.DeepLogWrite($"TweakerSlotItem: Slot {SlotIndex + 1} cleared TRIG/region, restored RR mode");
                // A click that lifts the override does not also advance the round-robin mode.
                return;
            }

            // % 3 wraps mode 2 back to 0. The variation index restarts at 0 so the new mode begins
            // from its first variation.
            slot.CycleMode = (slot.CycleMode + 1) % 3;
            slot.CurrentVariationIndex = 0;
            // Update display text immediately for responsiveness
            RoundRobinDisplayText = slot.VariationDisplayText;
            Helper.Utils.DeepLogWrite($"TweakerSlotItem: Slot {SlotIndex + 1} RR mode changed to {slot.CycleModeName}");
        }

        /// <summary>
        /// Updates IsRROverridden based on whether TRIG or region marker is active.
        /// When overridden, RR stops stepping and position-based playback takes over.
        /// </summary>
        private void UpdateRRHighlightState()
        {
            var slot = SamplerService.Instance?.GetSlot(SlotIndex);
            // When round-robin is off, the override is always false whatever markers are set.
            if (slot == null || !slot.IsRoundRobinActive)
            {
                IsRROverridden = false;
                return;
            }

            bool overridden = _waveformHasTrigMarker || _waveformHasRegion;
            IsRROverridden = overridden;
            if (overridden)
            {
                // Hides the red variation segments while markers take over. This method does not
                // set it back when the override ends.
                HasRRRegion = false;
                // Example with four variations: "RR ―/4 (TRIG)".
                RoundRobinDisplayText = $"RR ―/{slot.VariationPositions.Count} (TRIG)";
            }
            else
            {
                RoundRobinDisplayText = slot.VariationDisplayText;
            }
        }

        /// <summary>
        /// Updates the combined PlaybackMode from Direction and Loop mode and syncs it to the SamplerSlot.
        /// Called whenever either Direction or Loop mode changes to maintain combined state.
        /// </summary>
        private void UpdateCombinedPlaybackMode()
        {
            // The default arm covers direction or loop values outside the named members, such as
            // an out-of-range int cast from preset data. It falls back to forward one-shot.
            var combinedMode = (_direction, _loopMode) switch
            {
                (SlotDirection.Forward, SlotLoopMode.OneShot) => SlotPlaybackMode.OneShot,
                (SlotDirection.Forward, SlotLoopMode.Loop) => SlotPlaybackMode.Loop,
                (SlotDirection.Forward, SlotLoopMode.PingPong) => SlotPlaybackMode.PingPongForward,
                (SlotDirection.Reverse, SlotLoopMode.OneShot) => SlotPlaybackMode.Reverse,
                (SlotDirection.Reverse, SlotLoopMode.Loop) => SlotPlaybackMode.ReverseLoop,
                (SlotDirection.Reverse, SlotLoopMode.PingPong) => SlotPlaybackMode.PingPongReverse,
                _ => SlotPlaybackMode.OneShot
            };

            // Written to the field rather than through the PlaybackMode setter, whose reverse
            // mapping would write Direction and LoopMode again.
            _playbackMode = combinedMode;
            this.RaisePropertyChanged(nameof(PlaybackMode));
            SyncPlaybackModeToSlot();
        }


        private SlotPlaybackMode _playbackMode = SlotPlaybackMode.OneShot;
        /// <summary>
        /// Combined playback mode for backward compatibility.
        /// Use Direction and LoopMode individually for the new three-button architecture.
        /// </summary>
        public SlotPlaybackMode PlaybackMode
        {
            get => _playbackMode;
            set
            {
                if (_playbackMode != value)
                {
                    _playbackMode = value;

                    // Map combined mode to individual Direction + LoopMode
                    var (dir, loop) = value switch
                    {
                        SlotPlaybackMode.OneShot => (SlotDirection.Forward, SlotLoopMode.OneShot),
                        SlotPlaybackMode.Loop => (SlotDirection.Forward, SlotLoopMode.Loop),
                        SlotPlaybackMode.Reverse => (SlotDirection.Reverse, SlotLoopMode.OneShot),
                        SlotPlaybackMode.PingPongForward => (SlotDirection.Forward, SlotLoopMode.PingPong),
                        SlotPlaybackMode.ReverseLoop => (SlotDirection.Reverse, SlotLoopMode.Loop),
                        SlotPlaybackMode.PingPongReverse => (SlotDirection.Reverse, SlotLoopMode.PingPong),
                        _ => (SlotDirection.Forward, SlotLoopMode.OneShot)
                    };

                    // Fields, not the Direction and LoopMode setters, so
                    // UpdateCombinedPlaybackMode is not re-entered. The combined value was already
                    // stored above.
                    _direction = dir;
                    _loopMode = loop;
                    this.RaisePropertyChanged(nameof(PlaybackMode));
                    this.RaisePropertyChanged(nameof(Direction));
                    this.RaisePropertyChanged(nameof(DirectionIcon));
                    this.RaisePropertyChanged(nameof(DirectionTooltip));
                    this.RaisePropertyChanged(nameof(LoopMode));
                    this.RaisePropertyChanged(nameof(LoopModeIcon));
                    this.RaisePropertyChanged(nameof(LoopModeTooltip));
                    SyncPlaybackModeToSlot();
                }
            }
        }
        
        /// <summary>
        /// Command to cycle playback mode (legacy, kept for compatibility)
        /// </summary>
        public System.Windows.Input.ICommand CyclePlaybackModeCommand => _cyclePlaybackModeCommand ??= ReactiveUI.ReactiveCommand.Create(CyclePlaybackModeLegacy);
        
        /// <summary>
        /// Legacy cycle method - kept for backward compatibility only
        /// </summary>
        private void CyclePlaybackModeLegacy()
        {
            // Cycle through all six combined playback modes
            PlaybackMode = (SlotPlaybackMode)(((int)_playbackMode + 1) % 6);
            Helper.Utils.DeepLogWrite($"TweakerSlotItem: Slot {SlotIndex + 1} playback mode changed to {_playbackMode}");
        }
        
        /// <summary>
        /// Sync playback mode to SamplerSlot
        /// </summary>
        private void SyncPlaybackModeToSlot()
        {
            var slot = elvezo.Services.SamplerService.Instance?.GetSlot(SlotIndex);
            if (slot != null)
            {
                // The sampler receives the enum's numeric value, so reordering SlotPlaybackMode
                // changes what the SamplerSlot is told to play.
                slot.PlaybackMode = (int)_playbackMode;
            }
        }
        
        /// <summary>
        /// Update region bytes from normalized values when WaveformViewModel changes.
        /// </summary>
        private void UpdateRegionBytesFromNormalized()
        {
            var slot = SamplerService.Instance?.GetSlot(SlotIndex);
            
            // With a region but an unknown length (0), nothing is written. With no region, the
            // clear below runs only when the sampler slot exists, and that includes the local
            // fields.
            if (_totalLengthBytes > 0 && _waveformHasRegion)
            {
                // Example: region 0.1-0.9 of 2,000,000 bytes becomes bytes 200,000-1,800,000.
                _regionStartBytes = (long)(_waveformRegionStart * _totalLengthBytes);
                _regionEndBytes = (long)(_waveformRegionEnd * _totalLengthBytes);
                _hasYellowRegion = true;
                
                // Update the SamplerSlot so playback uses the same values
                if (slot != null)
                {
                    slot.RegionStartBytes = _regionStartBytes;
                    slot.RegionEndBytes = _regionEndBytes;
                }
                Helper.Utils.DeepLogWrite($"TweakerSlotItem: Region set {_waveformRegionStart:F3}-{_waveformRegionEnd:F3} (bytes {_regionStartBytes}-{_regionEndBytes})");
            }
            else if (!_waveformHasRegion && slot != null)
            {
                // Clear region in SamplerSlot when region is removed
                _regionStartBytes = -1;
                _regionEndBytes = -1;
                _hasYellowRegion = false;
                slot.RegionStartBytes = -1;
                slot.RegionEndBytes = -1;
            }
        }
        
        /// <summary>
        /// Update normalized values from stored bytes (for projection restore without file change).
        /// </summary>
        public void UpdateNormalizedFromRegionBytes()
        {
            // Both byte values must be set (start 0 or more, end above 0) and the length known; -1
            // means no region. Example: 500,000 and 1,500,000 of 2,000,000 bytes give 0.25 and
            // 0.75. The fields are written directly so the setters do not convert back to bytes
            // and push them to the SamplerSlot.
            if (_totalLengthBytes > 0 && _regionStartBytes >= 0 && _regionEndBytes > 0)
            {
                _waveformRegionStart = (double)_regionStartBytes / _totalLengthBytes;
                _waveformRegionEnd = (double)_regionEndBytes / _totalLengthBytes;
                // Region visibility follows the stored yellow-region flag, not the byte values.
                _waveformHasRegion = _hasYellowRegion;
                this.RaisePropertyChanged(nameof(WaveformRegionStart));
                this.RaisePropertyChanged(nameof(WaveformRegionEnd));
                this.RaisePropertyChanged(nameof(WaveformHasRegion));
            }
        }

        /// <summary>
        /// Save current waveform state (trigger, region) before switching away from this slot.
        /// Called when deselecting this slot.
        /// </summary>
        public void SaveWaveformState()
        {
            // State is read from the shared WaveformViewModel and SoundPlayer. With no waveform
            // view model, nothing is saved.
            var waveform = elvezo.ViewModels.Tools.WaveformViewModel.Instance;
            if (waveform == null)
                return;
            
            // Save trigger state
            _hasTriggerMarker = waveform.mrkTriggerVisible;
            // Save the final margin position (where user dragged to), not origin
            // The margin property contains the final dragged position
            _triggerMarkerMarginLeft = waveform.mrkTriggerMargin.Left;
            // The trigger byte position is taken from the player's pause position, not computed
            // from the margin. RestoreWaveformState writes it back there.
            _triggerPositionBytes = SoundPlayer.Instance._PausePos;
            
            // Save yellow region state
            _hasYellowRegion = waveform.mrkInYellowVisible;
            _regionStartBytes = waveform._rangeStart;
            _regionEndBytes = waveform._rangeEnd;
            
            // Save the final margin X positions of the region markers
            // Save actual margin positions so visuals restore exactly where user dragged
            _yellowInMarginLeft = waveform.mrkInYellowMargin.Left;
            _yellowOutMarginLeft = waveform.mrkOutYellowMargin.Left;
            
            // Persist region bytes to the shared SamplerSlot model
            var slot = SamplerService.Instance.GetSlot(SlotIndex);
            if (slot != null)
            {
                slot.RegionStartBytes = _regionStartBytes;
                slot.RegionEndBytes = _regionEndBytes;
            }
            
            Helper.Utils.DeepLogWrite($"TweakerSlotItem: Slot {SlotIndex + 1} saved waveform state - Trigger: {_hasTriggerMarker} pos={_triggerPositionBytes}, Region: {_hasYellowRegion} [{_regionStartBytes}-{_regionEndBytes}]");
        }
        
        /// <summary>
        /// Restore waveform state when switching to this slot.
        /// Called when selecting this slot.
        /// </summary>
        public void RestoreWaveformState()
        {
            var waveform = elvezo.ViewModels.Tools.WaveformViewModel.Instance;
            if (waveform == null)
                return;
            
            // Restore trigger state - set visibility and position
            waveform.mrkTriggerVisible = _hasTriggerMarker;
            // Without a trigger marker, the margin and pause position are left as they were; only
            // visibility changes.
            if (_hasTriggerMarker)
            {
                waveform.mrkTriggerMargin = new Thickness(_triggerMarkerMarginLeft, 0, 0, 0);
                SoundPlayer.Instance._PausePos = _triggerPositionBytes;
            }
            
            // Restore yellow region state
            waveform.mrkInYellowVisible = _hasYellowRegion;
            waveform.mrkOutYellowVisible = _hasYellowRegion;
            waveform._rangeStart = _regionStartBytes;
            waveform._rangeEnd = _regionEndBytes;
            
            // Restore the marker margins if region exists
            if (_hasYellowRegion && _regionStartBytes >= 0 && _regionEndBytes > _regionStartBytes)
            {
                // Margins are restored only for a valid region (start 0 or more, end beyond
                // start). The visibility flags and range bytes above are written in every case.
                waveform.mrkInYellowMargin = new Thickness(_yellowInMarginLeft, 0, 0, 0);
                
                // Restore out marker from actual saved margin position (same as In marker).
                waveform.mrkOutYellowMargin = new Thickness(_yellowOutMarginLeft, 0, 0, 0);
                
            }
            
            Helper.Utils.DeepLogWrite($"TweakerSlotItem: Slot {SlotIndex + 1} restored waveform state - Trigger: {_hasTriggerMarker}, Region: {_hasYellowRegion}");
        }
        
        /// <summary>
        /// Restore waveform state from stored bytes after file is loaded.
        /// Converts byte positions to pixel positions using current total length.
        /// </summary>
        public void RestoreWaveformStateFromBytes()
        {
            // Needs both the waveform view model and MyWaveForm; if either is missing, the markers
            // are left unchanged.
            var waveform = elvezo.ViewModels.Tools.WaveformViewModel.Instance;
            if (waveform == null)
                return;
            
            // Get waveform width for correct pixel calculation
            var waveForm = MyWaveForm.Instance;
            if (waveForm == null)
                return;
            // Falls back to 800 pixels when the width delegate is missing or reports zero or less,
            // so the ratio-to-pixel conversion never works on a zero width.
            var rangeWidth = waveform.GetGrdWaveformWidth?.Invoke() ?? 800.0;
            if (rangeWidth <= 0) rangeWidth = 800.0;
            // Only logged. The conversions below use the BASS stream length instead.
            double channelLength = waveForm.ChannelLength;
            
            // BASS byte offset — required for all byte-to-pixel conversions
            var activeStream = SoundPlayer.Instance.Streams[0];
            // With no active stream (handle 0) the length is 0. Both the trigger and region
            // branches below then fall to their else arms and hide the markers.
            var bassLength = activeStream != 0 ? Bass.BASS_ChannelGetLength(activeStream) : 0;
            
            Helper.Utils.DeepLogWrite($"TweakerSlotItem: Restoring slot {SlotIndex + 1} - Width:{rangeWidth}, ChannelLen:{channelLength}, StreamLen:{bassLength}");
            
            // Restore trigger marker — use BASS stream length so 0 and >ChannelLength are ALWAYS valid
            if (_hasTriggerMarker && _triggerPositionBytes >= 0 && bassLength > 0)
            {
                // Convert trigger byte position to pixel position using BASS length
                var triggerRatio = (double)_triggerPositionBytes / bassLength;
                // Example: 441,000 of 1,764,000 bytes is ratio 0.25, which is X 200 on an
                // 800-pixel width.
                var totalPixelX = triggerRatio * rangeWidth;
                var visualPixelX = totalPixelX;  // Trigger uses same X for visual and margin
                
                waveform.mrkTriggerVisible = true;
                // The marker's margin sits 11.75 pixels left of its X position, so X 200 gives
                // margin 188.25. Byte 0 gives -11.75, the same margin ClearWaveformState uses as
                // its default.
                waveform.mrkTriggerMargin = new Avalonia.Thickness(visualPixelX - 11.75, 0, 0, 0);
                SoundPlayer.Instance._PausePos = _triggerPositionBytes;
                
                Helper.Utils.DeepLogWrite($"TweakerSlotItem: Trigger restored at X={visualPixelX:F1} (bytes={_triggerPositionBytes}, ratio={triggerRatio:F3})");
            }
            else
            {
                waveform.mrkTriggerVisible = false;
            }
            
            // Restore yellow region — use BASS byte length for reliable pixel conversion
            if (_hasYellowRegion && _regionStartBytes >= 0 && _regionEndBytes > _regionStartBytes && bassLength > 0)
            {
                // Convert byte positions to pixel positions using BASS length
                var startRatio = (double)_regionStartBytes / bassLength;
                var endRatio = (double)_regionEndBytes / bassLength;
                var startTotalX = startRatio * rangeWidth;
                var endTotalX = endRatio * rangeWidth;
                
                var startVisX = startTotalX;
                var endVisX = endTotalX;
                
                waveform.mrkInYellowVisible = true;
                waveform.mrkOutYellowVisible = true;
                waveform._rangeStart = _regionStartBytes;
                waveform._rangeEnd = _regionEndBytes;
                
                // Place markers at the pixel positions computed from the stored bytes
                waveform.mrkInYellowMargin = new Avalonia.Thickness(startVisX, 0, 0, 0);
                // The out marker is shifted left by mrkOutYellowMarginOffset; the in marker is
                // not. Example with an 800 width: bytes 200,000-1,600,000 of 2,000,000 give X 80
                // and 640.
                waveform.mrkOutYellowMargin = new Avalonia.Thickness(endVisX - waveform.mrkOutYellowMarginOffset, 0, 0, 0);
                
                Helper.Utils.DeepLogWrite($"TweakerSlotItem: Yellow region restored at X={startVisX:F1}-{endVisX:F1} (bytes={_regionStartBytes}-{_regionEndBytes})");
            }
            else
            {
                waveform.mrkInYellowVisible = false;
                waveform.mrkOutYellowVisible = false;
                // -1 is the "no range" value used for region bytes throughout this class.
                waveform._rangeStart = -1;
                waveform._rangeEnd = -1;
            }
            
            Helper.Utils.DeepLogWrite($"TweakerSlotItem: Slot {SlotIndex + 1} restored from bytes - Trigger: {_hasTriggerMarker}, Region: {_hasYellowRegion}");
        }
        
        /// <summary>
        /// Clear waveform state (for empty slots or reset).
        /// </summary>
        public void ClearWaveformState()
        {
            // Trigger state, byte fields and saved margins are reset. Of the normalized values,
            // only the trigger position and flag are reset and raised. -11.75 matches the margin
            // field's initial value.
            _triggerPositionBytes = 0;
            _regionStartBytes = -1;
            _regionEndBytes = -1;
            _hasTriggerMarker = false;
            _hasYellowRegion = false;
            _triggerMarkerMarginLeft = -11.75;
            _yellowInMarginLeft = 0.0;
            _yellowOutMarginLeft = 0.0;
            _waveformTrigPosition = 0.0;
            _waveformHasTrigMarker = false;
            this.RaisePropertyChanged(nameof(WaveformTrigPosition));
            this.RaisePropertyChanged(nameof(WaveformHasTrigMarker));
        }

        /// <summary>
        /// Converts MIDI note number to note name with octave
        /// </summary>
        private static string GetNoteName(int noteNumber)
        {
            string[] noteNames = { "C", "C#", "D", "D#", "E", "F", "F#", "G", "G#", "A", "A#", "B" };
            // Note 60 comes out as "C4": 60 / 12 - 1 = 4 and 60 % 12 = 0. Note 0 is "C-1" and 127
            // is "G9". The number must not be negative, or the remainder would index before the
            // start of the array.
            int octave = (noteNumber / 12) - 1;
            int note = noteNumber % 12;
            return $"{noteNames[note]}{octave}";
        }
        
        // MIDI Learn state
        private bool _isMidiLearning = false;
        public bool IsMidiLearning
        {
            get => _isMidiLearning;
            set => this.RaiseAndSetIfChanged(ref _isMidiLearning, value);
        }
        
        private bool _isLearnButtonBlinking = false;
        public bool IsLearnButtonBlinking
        {
            get => _isLearnButtonBlinking;
            set => this.RaiseAndSetIfChanged(ref _isLearnButtonBlinking, value);
        }
        
        private int _learnNoteCount = 0;
        private int _learnedLowKey = -1;
        private int _learnedHighKey = -1;
        
        /// <summary>
        /// Starts MIDI learn mode - listens for 2 MIDI notes
        /// </summary>
        public void StartMidiLearn()
        {
            // Cancel any other slot's MIDI learn mode
            CancelAllMidiLearn();
            CancelAllRootNoteLearn();
            
            // Learn was just cancelled on every slot, this one included. A restart therefore
            // disposes the previous blink timer before StartBlinking creates a new one.
            IsMidiLearning = true;
            _learnedLowKey = -1;
            _learnedHighKey = -1;
            _learnNoteCount = 0;
            StartBlinking();
            Helper.Utils.DeepLogWrite($"TweakerSlotItem: Slot {SlotIndex + 1} started MIDI learn mode - waiting for 2 notes");
        }
        
        /// <summary>
        /// Stops MIDI learn mode and applies the learned keys
        /// </summary>
        public void StopMidiLearn()
        {
            // If fewer than two notes were captured, learning stops and no key is changed.
            if (!IsMidiLearning) return;
            
            StopBlinking();
            IsMidiLearning = false;
            
            // Apply learned keys if we got both notes
            if (_learnedLowKey >= 0 && _learnedHighKey >= 0)
            {
                // Min and Max let the two learned notes arrive in either order.
                LowKey = 0;
                HighKey = Math.Max(_learnedLowKey, _learnedHighKey);
                LowKey = Math.Min(_learnedLowKey, _learnedHighKey);
                Helper.Utils.DeepLogWrite($"TweakerSlotItem: Slot {SlotIndex + 1} learned key range: {LowKeyName} - {HighKeyName}");
            }
        }
        
        /// <summary>
        /// Cancels MIDI learn mode without applying changes
        /// </summary>
        public void CancelMidiLearn()
        {
            // Works whether or not learning is active, and clears any captured notes either way.
            StopBlinking();
            IsMidiLearning = false;
            _learnedLowKey = -1;
            _learnedHighKey = -1;
            _learnNoteCount = 0;
        }
        
        /// <summary>
        /// Cancels MIDI learn mode across all slots
        /// </summary>
        private static void CancelAllMidiLearn()
        {
            if (TweakerRoot.Instance == null) return;
            
            foreach (var child in TweakerRoot.Instance.Children)
            {
                if (child is TweakerSlotItem slot && slot.IsMidiLearning)
                {
                    slot.CancelMidiLearn();
                }
            }
        }
        
        /// <summary>
        /// Process incoming MIDI note during learn mode
        /// </summary>
        public void ProcessMidiLearnNote(int noteNumber)
        {
            if (!IsMidiLearning) return;
            
            _learnNoteCount++;
            
            // The first note is stored as low and the second as high. The second note ends
            // learning through StopMidiLearn, so any later notes hit the IsMidiLearning guard and
            // are ignored.
            if (_learnNoteCount == 1)
            {
                _learnedLowKey = noteNumber;
                Helper.Utils.DeepLogWrite($"TweakerSlotItem: MIDI Learn - first note (low): {noteNumber} ({GetNoteName(noteNumber)})");
            }
            else if (_learnNoteCount == 2)
            {
                _learnedHighKey = noteNumber;
                Helper.Utils.DeepLogWrite($"TweakerSlotItem: MIDI Learn - second note (high): {noteNumber} ({GetNoteName(noteNumber)})");
                StopMidiLearn();
            }
        }
        
        private void StartBlinking()
        {
            IsLearnButtonBlinking = true;
            // First tick at once, then every 300 ms on a pool thread. The callback hands the
            // toggle to the UI thread.
            _blinkTimer = new Timer(BlinkCallback, null, 0, 300);
        }
        
        private void StopBlinking()
        {
            _blinkTimer?.Dispose();
            _blinkTimer = null;
            IsLearnButtonBlinking = false;
        }
        
        private void BlinkCallback(object? state)
        {
            // The property change is raised on the UI thread; the timer thread does not wait for
            // it.
            Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (_blinkTimer == null)
                    return;
                IsLearnButtonBlinking = !IsLearnButtonBlinking;
            });
        }
        
        // MARK: - ROOT Note MIDI Learn
        
        private bool _isRootNoteLearning = false;
        public bool IsRootNoteLearning
        {
            get => _isRootNoteLearning;
            set => this.RaiseAndSetIfChanged(ref _isRootNoteLearning, value);
        }
        
        private bool _isRootLearnButtonBlinking = false;
        public bool IsRootLearnButtonBlinking
        {
            get => _isRootLearnButtonBlinking;
            set => this.RaiseAndSetIfChanged(ref _isRootLearnButtonBlinking, value);
        }
        
        /// <summary>
        /// Starts MIDI learn mode for the ROOT note - listens for 1 MIDI note
        /// </summary>
        public void StartRootNoteLearn()
        {
            // Cancel pitch learn and any other root learn modes
            CancelAllMidiLearn();
            // Root learn cancels both kinds of learn on all slots, as StartMidiLearn does.
            CancelAllRootNoteLearn();
            
            IsRootNoteLearning = true;
            StartRootBlinking();
            Helper.Utils.DeepLogWrite($"TweakerSlotItem: Slot {SlotIndex + 1} started root note MIDI learn mode - waiting for 1 note");
        }
        
        /// <summary>
        /// Stops root note MIDI learn mode
        /// </summary>
        public void StopRootNoteLearn()
        {
            if (!IsRootNoteLearning) return;
            
            StopRootBlinking();
            IsRootNoteLearning = false;
            // Root note is applied in ProcessRootNoteLearn before StopRootNoteLearn is called
        }
        
        /// <summary>
        /// Cancels root note MIDI learn mode without applying changes
        /// </summary>
        public void CancelRootNoteLearn()
        {
            StopRootBlinking();
            IsRootNoteLearning = false;
        }
        
        /// <summary>
        /// Cancels root note MIDI learn mode across all slots
        /// </summary>
        private static void CancelAllRootNoteLearn()
        {
            if (TweakerRoot.Instance == null) return;
            
            foreach (var child in TweakerRoot.Instance.Children)
            {
                if (child is TweakerSlotItem slot && slot.IsRootNoteLearning)
                {
                    slot.CancelRootNoteLearn();
                }
            }
        }
        
        /// <summary>
        /// Cancel all MIDI learn modes across all slots.
        /// Called when user presses ESC key.
        /// </summary>
        public static void CancelAllMidiLearnModes()
        {
            if (TweakerRoot.Instance == null) return;
            
            bool wasActive = false;
            foreach (var child in TweakerRoot.Instance.Children)
            {
                if (child is TweakerSlotItem slot)
                {
                    if (slot.IsMidiLearning)
                    {
                        slot.CancelMidiLearn();
                        wasActive = true;
                    }
                    if (slot.IsRootNoteLearning)
                    {
                        slot.CancelRootNoteLearn();
                        wasActive = true;
                    }
                }
            }
            
            if (wasActive)
            {
                Helper.Utils.DeepLogWrite("TweakerSlotItem: All MIDI learn modes cancelled (ESC pressed)");
            }
        }
        
        /// <summary>
        /// Check if any slot currently has MIDI learn active.
        /// </summary>
        public static bool IsAnyMidiLearning()
        {
            if (TweakerRoot.Instance == null) return false;
            
            foreach (var child in TweakerRoot.Instance.Children)
            {
                if (child is TweakerSlotItem slot)
                {
                    if (slot.IsMidiLearning || slot.IsRootNoteLearning)
                        return true;
                }
            }
            return false;
        }
        
        /// <summary>
        /// Process incoming MIDI note during root note learn mode
        /// </summary>
        public void ProcessRootNoteLearn(int noteNumber)
        {
            if (!IsRootNoteLearning) return;
            
            RootNote = noteNumber;
            Helper.Utils.DeepLogWrite($"TweakerSlotItem: Root note learned: {noteNumber} ({GetNoteName(noteNumber)})");
            StopRootNoteLearn();
        }
        
        private void StartRootBlinking()
        {
            IsRootLearnButtonBlinking = true;
            _rootBlinkTimer = new Timer(RootBlinkCallback, null, 0, 300);
        }
        
        private void StopRootBlinking()
        {
            _rootBlinkTimer?.Dispose();
            _rootBlinkTimer = null;
            IsRootLearnButtonBlinking = false;
        }
        
        private void RootBlinkCallback(object? state)
        {
            Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (_rootBlinkTimer == null)
                    return;
                IsRootLearnButtonBlinking = !IsRootLearnButtonBlinking;
            });
        }
        
        /// <summary>
        /// Command to toggle MIDI learn mode for root note
        /// </summary>
        public ICommand ToggleRootNoteLearnCommand { get; private set; } = null!;
        
        // Blink timers
        private Timer? _blinkTimer;
        private Timer? _rootBlinkTimer;

        /// <summary>
        /// Clear this slot - removes the sample and resets properties
        /// </summary>
        public ICommand ClearSlotCommand { get; private set; } = null!;
        
        /// <summary>
        /// Command to toggle solo state
        /// </summary>
        public ICommand ToggleSoloCommand { get; private set; } = null!;
        
        /// <summary>
        /// Command to toggle mute state
        /// </summary>
        public ICommand ToggleMuteCommand { get; private set; } = null!;
        
        /// <summary>
        /// Command to reset volume to default
        /// </summary>
        public ICommand ResetVolumeCommand { get; private set; } = null!;
        
        /// <summary>
        /// Command to reset pan to center
        /// </summary>
        public ICommand ResetPanCommand { get; private set; } = null!;
        
        /// <summary>
        /// Command to start MIDI learn mode
        /// </summary>
        public ICommand ToggleMidiLearnCommand { get; private set; } = null!;
        
        /// <summary>
        /// Command to reset all controls back to initialized state
        /// Clears sample, volume, pan, solo, mute, MIDI settings, and root note
        /// </summary>
        public ICommand ResetAllCommand { get; private set; } = null!;

        public TweakerSlotItem()
        {
            // Set up click handler for slot selection
            ClickCommand = ReactiveCommand.Create(() =>
            {
                // The callback runs first. Then the slot is selected in ADSRViewModel, synced to
                // the sampler and shown in the InfoStrip.
                OnDoClickedCallBack?.Invoke();
                var vm = ADSRViewModel.Instance;
                if (vm != null)
                {
                    vm.SelectSlot(SlotIndex);
                    vm.RefreshSlotNames();
                }
                SyncToSamplerSlot();
                // Update InfoStrip to show sampler controls for this slot
                InfoStripViewModel.Instance?.EnterSamplerModeWithSlot(SlotIndex, FilePath, SlotColor);
            });
            
            // Clear slot command - removes the loaded sample
            ClearSlotCommand = ReactiveCommand.Create(() =>
            {
                // The view model side is cleared first, then the sampler slot unloads its file.
                ClearSlot();
                var slot = elvezo.Services.SamplerService.Instance.GetSlot(SlotIndex);
                if (slot != null)
                {
                    slot.UnloadFile();
                }
            });
            
            // Solo toggle
            ToggleSoloCommand = ReactiveCommand.Create(() =>
            {
                IsSolo = !IsSolo;
            });
            
            // Mute toggle
            ToggleMuteCommand = ReactiveCommand.Create(() =>
            {
                IsMuted = !IsMuted;
            });
            
            // Reset volume to default via Ctrl/Cmd+Click
            ResetVolumeCommand = ReactiveCommand.Create(() =>
            {
                ResetVolume();
            });
            
            // Reset pan to center via Ctrl/Cmd+Click
            ResetPanCommand = ReactiveCommand.Create(() =>
            {
                ResetPan();
            });
            
            // MIDI Learn toggle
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
            
            // Root note learn toggle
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
            
            // Reset all controls command
            ResetAllCommand = ReactiveCommand.Create(() =>
            {
                ResetAllControls();
            });
        }
        
        /// <summary>
        /// Resets all controls to their initialized/default state.
        /// Clears the sample file, resets volume, pan, solo, mute, MIDI keys, and root note.
        /// </summary>
        public void ResetAllControls()
        {
            // Clear the sample
            ClearSlot();
            var slot = elvezo.Services.SamplerService.Instance.GetSlot(SlotIndex);
            if (slot != null)
            {
                slot.UnloadFile();
            }
            
            // Reset volume and pan
            ResetVolume();
            ResetPan();
            
            // Reset MIDI key range to default (full range)
            LowKey = 0;
            // Low is set to 0 first, which always fits under any high key. Then 127 always fits
            // above it, so this order reaches the full range from any starting state.
            HighKey = 127;
            // Passes through the RootNote setter, which clamps to 0-127 and syncs the SamplerSlot.
            RootNote = 60; // Middle C
            
            // Reset solo/mute
            _wasMutedBySolo = false;
            // _wasMutedBySolo is cleared first. If this slot was soloed and others still hold
            // solo, IsSolo = false mutes it again through the disengage logic. IsMuted = false
            // right after leaves it unmuted.
            IsSolo = false;
            IsMuted = false;
            
            // Cancel any active MIDI learn modes
            CancelMidiLearn();
            CancelRootNoteLearn();
            
            // Clear waveform state
            ClearWaveformState();
            
            Helper.Utils.DeepLogWrite($"TweakerSlotItem: Slot {SlotIndex + 1} cleared and all controls reset");
        }

        /// <summary>
        /// Initialize the slot with default color
        /// </summary>
        public void InitializeSlot()
        {
            var defaultColors = new[]
            {
                Color.FromRgb(82, 109, 130),
                Color.FromRgb(88, 129, 87),
                Color.FromRgb(184, 134, 87),
                Color.FromRgb(139, 105, 155),
                Color.FromRgb(130, 82, 82),
                Color.FromRgb(82, 130, 118),
                Color.FromRgb(150, 130, 82),
                Color.FromRgb(100, 82, 130),
            };
            // Colors repeat every eight slots: SlotIndex 9 uses the color of index 1.
            SlotColor = defaultColors[SlotIndex % defaultColors.Length];
            UpdateDisplayName();
        }

        private void UpdateDisplayName()
        {
            // Show download progress if downloading
            if (_isDownloading)
            {
                // Download text takes precedence over the file name, e.g. "S3: Downloading...
                // (42%)" for SlotIndex 2, with progress shown without decimals.
                DisplayName = $"S{SlotIndex + 1}: Downloading... ({_downloadProgress:F0}%)";
                Title = DisplayName;
                return;
            }
            
            if (string.IsNullOrEmpty(FilePath))
            {
                DisplayName = $"Slot {SlotIndex + 1}";
                Title = DisplayName;
            }
            else
            {
                // Names longer than 40 characters are cut to the first 37 plus "...", so the shown
                // name is at most 40 characters long.
                var fileName = System.IO.Path.GetFileName(FilePath);
                // Truncate long file names
                if (fileName.Length > 40)
                    fileName = fileName.Substring(0, 37) + "...";
                DisplayName = $"S{SlotIndex + 1}: {fileName}";
                Title = DisplayName;
            }
        }

        /// <summary>
        /// Clear this slot - removes the sample and resets properties
        /// </summary>
        public void ClearSlot()
        {
            // Set first so a running watcher or independent download sees it on its next poll. It
            // then exits without loading the file into the cleared slot.
            _cancelDownload = true;
            _downloadGeneration++;
            IsDownloading = false;
            // An actual path change also resets the waveform region through the FilePath setter.
            FilePath = string.Empty;
            // The FilePath setter has already set IsLoaded from the empty path; this repeats it.
            IsLoaded = false;
            UpdateDisplayName();
        }
        
        /// <summary>
        /// Sync all properties to the underlying SamplerSlot for audio playback
        /// </summary>
        private void SyncToSamplerSlot()
        {
            var slot = elvezo.Services.SamplerService.Instance?.GetSlot(SlotIndex);
            if (slot == null) return;
            
            slot.Volume = Volume;
            slot.Pan = Pan;
            slot.IsMuted = IsMuted;
            slot.IsSolo = IsSolo;
            slot.MidiNoteLow = LowKey;
            slot.MidiNoteHigh = HighKey;
            slot.RootNote = RootNote;
        }
        
        /// <summary>
        /// Loads a file into this slot using the sampler service.
        /// Handles both local files and cloud drag-drops.
        /// </summary>
        public void LoadFileIntoSlot(string filePath)
        {
            // 1. Is it a raw Web URL?
            if (filePath.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                // "http" also matches "https", case-insensitively, so every URL takes the cloud
                // download path.
                HandleCloudFileDrop(filePath);
                return;
            }

            // The checks run in this order: URL, cloud cache path not yet ready, any path missing
            // on disk, then a plain local load. A missing local file is therefore also handled as
            // a pending cloud file.
            var mainVm = MainWindowViewModel.Instance;
            
            // 2. Does it look like a cloud cache path?
            if (mainVm != null && !string.IsNullOrEmpty(mainVm.appDataCloud) &&
                filePath.StartsWith(mainVm.appDataCloud, StringComparison.OrdinalIgnoreCase) &&
                !Utils.DetermineLocalCloud(filePath))
            {
                HandlePendingCloudFile(filePath);
                return;
            }

            // 3. If the file doesn't exist on disk.
            if (!System.IO.File.Exists(filePath))
            {
                HandlePendingCloudFile(filePath);
                return;
            }

            // 4. Safe local file
            LoadLocalFileIntoSlot(filePath);
        }
        
        private void HandlePendingCloudFile(string localPath)
        {
            // If the .fin file is completely missing, start a non-blocking Download Watcher
            if (!Utils.DetermineLocalCloud(localPath))
            {
                Utils.DeepLogWrite($"TweakerSlotItem: Cloud file not ready, watching for .fin: {System.IO.Path.GetFileName(localPath)}");
                
                // Show progress indicator in UI INSTANTLY
                IsDownloading = true;
                // IsDownloading is already true when FilePath is cleared below. So the name update
                // in the FilePath setter shows the download text rather than "Slot N".
                DownloadProgress = 0;
                FilePath = string.Empty;
                
                // The cancel flag is reset before the task starts; ClearSlot sets it to stop the
                // watch.
                _pendingLocalPath = localPath;
                _cancelDownload = false;
                
                // Run watch loop on a background thread to avoid freezing UI
                System.Threading.Tasks.Task.Run(() => WatchForDownloadCompletion(localPath));
            }
            else
            {
                // .fin exists, file is fully downloaded
                Utils.DeepLogWrite($"TweakerSlotItem: Cloud file ready, loading: {System.IO.Path.GetFileName(localPath)}");
                LoadLocalFileIntoSlot(localPath);
            }
        }

        private void LoadLocalFileIntoSlot(string filePath)
        {
            FilePath = filePath;
            var service = elvezo.Services.SamplerService.Instance;
            // Without a sampler service the path is shown, but nothing is loaded or synced.
            if (service != null)
            {
                service.LoadFileIntoSlot(SlotIndex, filePath);
                SyncToSamplerSlot();
                
                Utils.DeepLogWrite($"TweakerSlotItem: Loaded '{System.IO.Path.GetFileName(filePath)}' into Slot {SlotIndex + 1}");

                // Always resume MIDI listening after loading a sample
                var root = elvezo.Models.NodeTree.TweakerRoot.Instance;
                // MIDI listening is resumed only when it was suspended.
                if (root != null && root.IsMidiListeningSuspended)
                {
                    Utils.DeepLogWrite($"TweakerSlotItem: Starting MIDI listening after slot load");
                    root.ResumeMidiListening();
                }
            }
        }
        
        private void HandleCloudFileDrop(string url)
        {
            var mainVm = MainWindowViewModel.Instance;
            if (mainVm == null) return;

            // The query string is cut off, the last path segment taken and unescaped. A last
            // segment "My%20Loop.wav" followed by a query becomes "My Loop.wav", and the cache
            // path is that name under appDataCloud.
            string fileName = System.IO.Path.GetFileName(System.Uri.UnescapeDataString(System.IO.Path.GetFileName(url.Contains("?") ? url.Substring(0, url.IndexOf("?")) : url)));
            string localPath = System.IO.Path.Combine(mainVm.appDataCloud, fileName);
            _pendingLocalPath = localPath;
            
            // Check if already cached
            if (Utils.DetermineLocalCloud(localPath))
            {
                Utils.DeepLogWrite($"TweakerSlotItem: Cloud file already cached, loading: {fileName}");
                LoadLocalFileIntoSlot(localPath);
                return;
            }
            
            // Not cached — check if main player is already downloading this file
            IsDownloading = true;
            DownloadProgress = 0;
            FilePath = string.Empty;
            
            // If the main player is already downloading a file of the same name
            // (case-insensitive), this slot only watches that download instead of starting a
            // second one.
            if (mainVm.isDownloading && !string.IsNullOrEmpty(mainVm.cloudTempFullPath) &&
                string.Equals(System.IO.Path.GetFileName(mainVm.cloudTempFullPath), fileName, StringComparison.OrdinalIgnoreCase))
            {
                Utils.DeepLogWrite($"TweakerSlotItem: Main player downloading same file, watching for completion: {fileName}");
                _cancelDownload = false;
                // Watch using main player's progress and completion
                System.Threading.Tasks.Task.Run(() => WatchForDownloadCompletion(localPath));
                return;
            }
            
            // Independent download path
            Utils.DeepLogWrite($"TweakerSlotItem: Starting independent cloud download: {fileName}");
            _cancelDownload = false;
            
            System.Threading.Tasks.Task.Run(() => StartIndependentDownload(url, localPath));
        }
        
        /// <summary>
        /// Watches for download completion then loads the file.
        /// </summary>
        private void WatchForDownloadCompletion(string localPath)
        {
            int generation = _downloadGeneration;
            // 120,000 ms at 200 ms per pass is at most 600 polls.
            int maxWaitTime = 120000; // 2 minute timeout
            int waitTime = 0;
            
            while (!Utils.DetermineLocalCloud(localPath) && waitTime < maxWaitTime && !_cancelDownload && generation == _downloadGeneration)
            {
                // Update progress from main player
                var mainVm = MainWindowViewModel.Instance;
                if (mainVm != null)
                {
                    // Progress is read on the background thread and captured, so each scheduled
                    // update shows the value from its own pass.
                    var prog = mainVm.DownloadProgress;
                    // Property changes are marshaled to the UI thread.
                    RxApp.MainThreadScheduler.Schedule(() =>
                    {
                        DownloadProgress = prog;
                        UpdateDisplayName();
                    });
                }
                System.Threading.Thread.Sleep(200);
                waitTime += 200;
            }
            
            // On cancel nothing is scheduled; ClearSlot has already reset the download state.
            if (_cancelDownload || generation != _downloadGeneration) return;
            
            RxApp.MainThreadScheduler.Schedule(() =>
            {
                if (generation != _downloadGeneration) return;
                IsDownloading = false;
                DownloadProgress = 100;
                
                // Checked again on the UI thread. After a timeout the slot stays empty, with
                // IsDownloading false.
                if (Utils.DetermineLocalCloud(localPath))
                {
                    Utils.DeepLogWrite($"TweakerSlotItem: Watch complete, loading: {System.IO.Path.GetFileName(localPath)}");
                    LoadLocalFileIntoSlot(localPath);
                }
                else
                {
                    Utils.DeepLogWrite($"TweakerSlotItem: Download watch timed out: {System.IO.Path.GetFileName(localPath)}");
                }
            });
        }
        
        private volatile bool _isDownloadComplete = false;
        private volatile bool _cancelDownload = false;
        private volatile int _downloadGeneration;
        private volatile bool _downloadWriteFailed;
        private System.IO.FileStream? _cloudDownloadStream;
        private byte[]? _cloudDownloadBuffer;
        private Un4seen.Bass.DOWNLOADPROC? _cloudDownloadProc;
        private string? _pendingLocalPath;
        
        /// <summary>
        /// Starts an independent cloud download that doesn't affect the main audio player.
        /// Uses its own BASS stream to download the file in a background thread.
        /// </summary>
        private void StartIndependentDownload(string url, string localPath)
        {
            _isDownloadComplete = false;
            _downloadWriteFailed = false;
            int generation = _downloadGeneration;
            
            // Create download callback closure
            _cloudDownloadProc = (nint buffer, int length, nint user) =>
            {
                // BASS signals the end of the download with a null buffer. The file is flushed and
                // closed and, if every chunk was written, the ".fin" marker written before
                // _isDownloadComplete is set. So when the poll loop exits on that flag, the cache
                // file and any marker are already on disk. For "Loop.wav" the marker is "Loop.fin".
                if (buffer == nint.Zero)
                {
                    // Download finished
                    try
                    {
                        _cloudDownloadStream?.Flush();
                        _cloudDownloadStream?.Close();
                        _cloudDownloadStream = null;
                        
                        string finPath = System.IO.Path.ChangeExtension(localPath, ".fin");
                        if (!_downloadWriteFailed && !System.IO.File.Exists(finPath))
                            System.IO.File.WriteAllText(finPath, "");
                    }
                    catch (Exception ex)
                    {
                        Utils.DeepLogWrite($"TweakerSlotItem: Download finish error: {ex.Message}");
                    }
                    
                    _isDownloadComplete = true;
                    return;
                }
                
                // Write downloaded bytes to cache file
                if (length > 0)
                {
                    try
                    {
                        // The cache file is opened on the first non-empty chunk and kept open
                        // across callbacks.
                        if (_cloudDownloadStream == null)
                            _cloudDownloadStream = System.IO.File.OpenWrite(localPath);
                        
                        // The buffer is reused across chunks and replaced only by a larger one.
                        if (_cloudDownloadBuffer == null || _cloudDownloadBuffer.Length < length)
                            _cloudDownloadBuffer = new byte[length];
                        
                        System.Runtime.InteropServices.Marshal.Copy(buffer, _cloudDownloadBuffer, 0, length);
                        _cloudDownloadStream.Write(_cloudDownloadBuffer, 0, length);
                    }
                    catch (Exception ex)
                    {
                        _downloadWriteFailed = true;
                        Utils.DeepLogWrite($"TweakerSlotItem: Download write error: {ex.Message}");
                    }
                }
            };
            
            // Create a separate BASS stream in URL mode with callback
            int stream = Bass.BASS_StreamCreateURL(
                url, 0,
                BASSFlag.BASS_STREAM_DECODE,
                _cloudDownloadProc, nint.Zero);
            
            // The stream is created with BASS_STREAM_DECODE, so it is never sent to the output
            // device. A zero handle means creation failed: IsDownloading is cleared on the UI
            // thread and the slot stays empty.
            if (stream == 0)
            {
                Utils.DeepLogWrite($"TweakerSlotItem: Failed to create URL stream: {Bass.BASS_ErrorGetCode()}");
                RxApp.MainThreadScheduler.Schedule(() => { IsDownloading = false; });
                return;
            }
            
            // Poll progress while downloading
            long totalSize = Bass.BASS_StreamGetFilePosition(stream, BASSStreamFilePosition.BASS_FILEPOS_END);
            
            // Polls every 100 ms for at most 6,000 passes, about 10 minutes. If the total size is
            // unknown (0 or less), no progress is shown.
            for (int i = 0; !_isDownloadComplete && !_cancelDownload && generation == _downloadGeneration && i < 6000; i++)
            {
                long pos = Bass.BASS_StreamGetFilePosition(stream, BASSStreamFilePosition.BASS_FILEPOS_DOWNLOAD);
                if (totalSize > 0 && pos >= 0)
                {
                    // Example: 3,000,000 of 12,000,000 bytes downloaded is 25%, capped at 100.
                    var progress = Math.Min(100.0, (double)pos / totalSize * 100);
                    RxApp.MainThreadScheduler.Schedule(() =>
                    {
                        DownloadProgress = progress;
                        UpdateDisplayName();
                    });
                }
                System.Threading.Thread.Sleep(100);
            }
            
            // The stream is freed on every way out of the loop: complete, cancelled or timed out.
            Bass.BASS_StreamFree(stream);
            _cloudDownloadStream?.Close();
            _cloudDownloadStream = null;
            
            // Check results
            if (_cancelDownload || generation != _downloadGeneration) return; // Cancelled
            
            RxApp.MainThreadScheduler.Schedule(() =>
            {
                if (generation != _downloadGeneration) return;
                IsDownloading = false;
                DownloadProgress = 100;
                
                // Same final step as the watcher: the slot loads only if the cached file is ready.
                if (Utils.DetermineLocalCloud(localPath))
                {
                    Utils.DeepLogWrite($"TweakerSlotItem: Independent download complete, loading: {System.IO.Path.GetFileName(localPath)}");
                    LoadLocalFileIntoSlot(localPath);
                }
                else
                {
                    Utils.DeepLogWrite($"TweakerSlotItem: Independent download failed or timed out.");
                }
            });
        }
        
        /// <summary>
        /// Export the current slot state to a preset data model.
        /// </summary>
        public TweakerSlotPresetData ExportToPresetData()
        {
            // Positions are exported normalized (0-1), not as bytes.
            return new TweakerSlotPresetData
            {
                FilePath = _filePath,
                FileName = string.IsNullOrEmpty(_filePath) ? string.Empty : System.IO.Path.GetFileName(_filePath),
                Volume = _volume,
                Pan = _pan,
                IsSolo = _isSolo,
                IsMuted = _isMuted,
                LowKey = _lowKey,
                HighKey = _highKey,
                RootNote = _rootNote,
                Direction = (int)_direction,
                LoopMode = (int)_loopMode,
                TriggerPosition = _waveformTrigPosition,
                HasTriggerMarker = _waveformHasTrigMarker,
                RegionStart = _waveformRegionStart,
                RegionEnd = _waveformRegionEnd,
                HasRegion = _waveformHasRegion
            };
        }
        
        /// <summary>
        /// Import slot state from a preset data model.
        /// Clears all current state before applying, ensuring no leakage from current session.
        /// </summary>
        public void ImportFromPresetData(TweakerSlotPresetData? data)
        {
            // If data is null, this preset has no slot info (e.g., older preset)
            // Clear any current state - there's nothing to restore
            if (data == null)
            {
                // A null preset gets a full reset: sample, controls, learn modes and waveform
                // state.
                ResetAllControls();
                return;
            }
            
            // FIRST CHECK: Prevent state leakage from current session
            // Cancel any active MIDI learn modes that might interfere
            CancelMidiLearn();
            CancelRootNoteLearn();
            
            // Now apply the saved state
            _volume = data.Volume;
            // These fields are assigned directly. The setters' clamps, the solo mute logic and the
            // per-property syncs do not run, so the preset's values are stored as they are. One
            // sync at the end pushes them to the sampler.
            _pan = data.Pan;
            _isSolo = data.IsSolo;
            _isMuted = data.IsMuted;
            _wasMutedBySolo = false; // Clear with new preset
            _lowKey = data.LowKey;
            _highKey = data.HighKey;
            _rootNote = data.RootNote;
            _direction = (SlotDirection)data.Direction;
            _loopMode = (SlotLoopMode)data.LoopMode;
            
            // Sync combined playback mode
            UpdateCombinedPlaybackMode();
            _waveformTrigPosition = data.TriggerPosition;
            _waveformHasTrigMarker = data.HasTriggerMarker;
            _waveformRegionStart = data.RegionStart;
            _waveformRegionEnd = data.RegionEnd;
            _waveformHasRegion = data.HasRegion;
            
            // Load the file if path exists
            if (!string.IsNullOrEmpty(data.FilePath))
            {
                // A missing file is not loaded and no cloud download starts; the path is kept for
                // display.
                if (System.IO.File.Exists(data.FilePath))
                {
                    LoadFileIntoSlot(data.FilePath);
                    // The FilePath setter resets the waveform fields, so the preset values are applied again.
                    _waveformTrigPosition = data.TriggerPosition;
                    _waveformHasTrigMarker = data.HasTriggerMarker;
                    _waveformRegionStart = data.RegionStart;
                    _waveformRegionEnd = data.RegionEnd;
                    _waveformHasRegion = data.HasRegion;
                    
                    // Re-calculate trigger and region bytes from normalized values
                    if (_totalLengthBytes > 0)
                    {
                        // Recomputed only when the file length is known, using the same truncating
                        // conversion as the setters.
                        if (_waveformHasTrigMarker)
                        {
                            _triggerPositionBytes = (long)(_waveformTrigPosition * _totalLengthBytes);
                            _hasTriggerMarker = true;
                        }
                        if (_waveformHasRegion)
                        {
                            _regionStartBytes = (long)(_waveformRegionStart * _totalLengthBytes);
                            _regionEndBytes = (long)(_waveformRegionEnd * _totalLengthBytes);
                            _hasYellowRegion = true;
                            UpdateRegionBytesFromNormalized();
                        }
                    }
                }
                else
                {
                    // Written to the field, so the FilePath setter's waveform reset does not run
                    // and IsLoaded stays false.
                    _filePath = data.FilePath;
                    _isLoaded = false;
                    UpdateDisplayName();
                    Helper.Utils.DeepLogWrite($"TweakerSlotItem: Preset file not found: {data.FilePath}");
                }
            }
            else
            {
                // Empty slot - ensure it's cleared
                ClearSlot();
            }
            
            // Update all UI bindings
            this.RaisePropertyChanged(nameof(Volume));
            this.RaisePropertyChanged(nameof(VolumeTooltip));
            this.RaisePropertyChanged(nameof(Pan));
            this.RaisePropertyChanged(nameof(PanTooltip));
            this.RaisePropertyChanged(nameof(IsSolo));
            this.RaisePropertyChanged(nameof(IsMuted));
            this.RaisePropertyChanged(nameof(LowKey));
            this.RaisePropertyChanged(nameof(LowKeyName));
            this.RaisePropertyChanged(nameof(HighKey));
            this.RaisePropertyChanged(nameof(HighKeyName));
            this.RaisePropertyChanged(nameof(RootNote));
            this.RaisePropertyChanged(nameof(RootNoteName));
            this.RaisePropertyChanged(nameof(Direction));
            this.RaisePropertyChanged(nameof(DirectionIcon));
            this.RaisePropertyChanged(nameof(DirectionTooltip));
            this.RaisePropertyChanged(nameof(LoopMode));
            this.RaisePropertyChanged(nameof(LoopModeIcon));
            this.RaisePropertyChanged(nameof(LoopModeTooltip));
            this.RaisePropertyChanged(nameof(WaveformTrigPosition));
            this.RaisePropertyChanged(nameof(WaveformHasTrigMarker));
            this.RaisePropertyChanged(nameof(WaveformRegionStart));
            this.RaisePropertyChanged(nameof(WaveformRegionEnd));
            this.RaisePropertyChanged(nameof(WaveformHasRegion));
            
            // Sync to sampler slot
            SyncToSamplerSlot();
        }



        /// <summary>
        /// Delegate type for slot click callbacks.
        /// </summary>
        public delegate void delegateOnDoClicked();
    }
}
