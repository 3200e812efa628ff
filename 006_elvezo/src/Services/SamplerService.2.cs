using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using Avalonia.Threading;
using elvezo.Helper;
using Un4seen.Bass;
using Un4seen.Bass.AddOn.Fx;
using Un4seen.Bass.AddOn.Mix;
using SharpHook;

namespace elvezo.Services
{
    /// <summary>
    /// Manages MIDI-to-Audio sampler functionality with 8 polyphonic sample slots.
    /// Each slot can be assigned different MIDI note ranges and independent audio settings.
    /// </summary>
    public class SamplerService
    {
        private static SamplerService _instance;
        private string className = "SamplerService";

        // MIDI Activity State
        private CancellationTokenSource _midiActivityCts;

        // Animated Playhead State
        private System.Threading.Timer _playheadTimer;
        private long _playheadStartPos;
        private double _playheadStartPixel;  // Center pixel where playhead starts
        private long _playheadStreamLength;
        private double _playheadWaveformWidth;
        private volatile bool _playheadUpdatePending;

        // Channels whose release envelope has started (attack ramps stop raising their volume)
        private readonly ConcurrentDictionary<int, byte> _releasingChannels = new ConcurrentDictionary<int, byte>();

        // 8 Sample Slots (each one is an independent sampler)
        private SamplerSlot[] _slots;
        private int _currentSlotIndex;  // Which slot the UI is currently editing
        private const int NUM_SLOTS = 8;

        // MIDI Input
        private NativeMidiInput.MidiInCallback _midiCallback;
        private List<int> _midiDevices = new List<int>();

        // Passive MIDI Listener (for auto-entry)
        private NativeMidiInput.MidiInCallback _passiveMidiCallback;
        private List<int> _passiveMidiDevices = new List<int>();
        private bool _passiveListenerActive = false;

        // Sampler State
        private bool _isEnabled;
        private const int MIDDLE_C_NOTE = 60;
        private const int MIN_VELOCITY = 40; // Minimum velocity to produce sound

        public static SamplerService Instance
        {
            // The instance is created lazily with no lock, so two threads calling it the first
            // time could each build one.
            get { return _instance ?? (_instance = new SamplerService()); }
        }

        private SamplerService()
        {
            // Initialize 8 sample slots with different colors
            Color[] slotColors = new Color[]
            {
                Color.FromRgb(74, 74, 83),    // Slot 0: #4A4A53 (dark slate gray)
                Color.FromRgb(58, 71, 62),    // Slot 1: #3A473E (muted sage)
                Color.FromRgb(89, 75, 55),    // Slot 2: #594B37 (warm brown/tan)
                Color.FromRgb(79, 56, 61),    // Slot 3: #4F383D (muted burgundy/rose)
                Color.FromRgb(71, 71, 54),    // Slot 4: #474736 (muted olive/tan)
                Color.FromRgb(62, 66, 54),    // Slot 5: #3E4236 (muted sage-olive)
                Color.FromRgb(66, 60, 74),    // Slot 6: #423C4A (muted purple-slate)
                Color.FromRgb(54, 70, 74)     // Slot 7: #36464A (muted gunmetal)
            };

            _slots = new SamplerSlot[NUM_SLOTS];
            for (int i = 0; i < NUM_SLOTS; i++)
            {
                _slots[i] = new SamplerSlot(i);
                // The index is wrapped by the palette length. A palette shorter than NUM_SLOTS
                // would make colours repeat rather than throw.
                _slots[i].SlotColor = slotColors[i % slotColors.Length];
            }

            // Setup MIDI callback (for full sampler mode)
            _midiCallback = new NativeMidiInput.MidiInCallback(OnMidiMessage);

            // Setup passive MIDI callback (for auto-entry detection)
            _passiveMidiCallback = new NativeMidiInput.MidiInCallback(OnPassiveMidiMessage);

            Utils.DeepLogWrite(className + $": Initialized {NUM_SLOTS} sampler slots");
        }

        // =================================================================================================================== //
        // ============  PUBLIC API  ================================================================================== START //
        // =================================================================================================================== //

        private bool _enteringViaShiftClick = false;

        public void SetShiftClickEntry(bool value)
        {
            _enteringViaShiftClick = value;
        }

        /// <summary>
        /// Enables Sampler Mode - loads soundfile and starts MIDI listening
        /// </summary>
        public bool EnableSamplerMode()
        {
            if (_isEnabled)
                return true;

            try
            {
                Utils.DeepLogWrite(className + ": Enabling Sampler Mode");

                // Load the current sound file
                if (!LoadCurrentSound())
                {
                    Utils.LogWrite(LogEventType.Warning,
                        className + ": No sound selected for sampler");

                    Utils.ShowMessage(LogEventType.Warning,
                        className + ": No sound selected for sampler",
                        "Please select a sound file to use in Sampler Mode.");
                    return false;
                }

                // Suspend generic MIDI Tweaker assignments so sampler can own the MIDI input
                var tweakerRoot = elvezo.Models.NodeTree.TweakerRoot.Instance;
                if (tweakerRoot != null)
                {
                    tweakerRoot.SuspendMidiListening();
                }

                // Initialize MIDI input devices
                if (!InitializeMidiDevices())
                {
                    Utils.LogWrite(LogEventType.Error,
                        className + ": No MIDI devices available");

                    Utils.ShowMessage(LogEventType.Error,
                        className + ": No MIDI devices available",
                        "Sampler Mode requires at least one MIDI input device to function.");

                    if (tweakerRoot != null)
                    {
                        tweakerRoot.ResumeMidiListening();
                    }

                    // Unload the file we just loaded since we're not entering Sampler Mode
                    _slots[_currentSlotIndex].UnloadFile();

                    return false;
                }

                // Success! Now we can set enabled flag and proceed
                _isEnabled = true;
                // Called after the flag is set, this copies the current ADSR and filter settings
                // into the edit slot before any note can play.
                UpdateAudioParameters();

                // Only pause if NOT entering via shift+click
                // Shift+click already triggered playback, so we want it to keep playing
                if (!_enteringViaShiftClick)
                {
                    SoundPlayer.Instance.Pause();
                }
                // The flag applies to one entry only. It is reset whether or not playback was
                // paused.
                _enteringViaShiftClick = false; // Reset flag

                // Auto-place mrkTrigger (yellow stream position marker) at start (position 0)
                // Don't touch mrkStart/mrkEnd - those are for manual range selection in Basic mode
                Dispatcher.UIThread.InvokeAsync(() =>
                {
                    var vm = elvezo.ViewModels.Tools.WaveformViewModel.Instance;
                    if (vm != null)
                    {
                        // Check if user has a yellow range selected
                        bool hasYellowRange = vm._rangeStart >= 0 && vm._rangeEnd > vm._rangeStart;

                        // Only auto-place trigger if not already visible (user-placed marker takes priority)
                        // If yellow range exists, don't auto-place trigger (range takes priority)
                        if (!vm.mrkTriggerVisible && !hasYellowRange)
                        {
                            vm.mrkTriggerVisible = true;
                            vm.mrkTriggerMargin = new Avalonia.Thickness(-11.75, 0, 0, 0);
                            SoundPlayer.Instance._PausePos = 0; // File start (position 0)
                            Utils.DeepLogWrite(className + ": Auto-placed trigger marker at position 0");
                        }
                        else if (hasYellowRange)
                        {
                            Utils.DeepLogWrite(className + ": Yellow range exists, skipping auto-trigger placement");
                        }
                        else
                        {
                            Utils.DeepLogWrite(className + ": Trigger marker already visible (user-placed), keeping current position");
                        }

                        // Hide start/end markers (only used in Basic mode)
                        vm.IsmrkStartVisible = false;
                        vm.IsmrkEndVisible = false;
                    }
                });

                // Force region boundary update to ensure correct boundaries on initial entry
                UpdateRegionBoundaries();

                Utils.DeepLogWrite(className + $": Sampler Mode enabled with {_midiDevices.Count} MIDI devices");
                return true;
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error,
                    className + ": Failed to enable Sampler Mode\n" + ex.ToString());
                // DisableSamplerMode returns at once unless the enabled flag is set. An exception
                // thrown before that point cleans up nothing here.
                DisableSamplerMode();
                return false;
            }
        }

        /// <summary>
        /// Disables Sampler Mode - stops MIDI listening and cleans up
        /// </summary>
        public void DisableSamplerMode()
        {
            if (!_isEnabled)
                return;

            try
            {
                Utils.DeepLogWrite(className + ": Disabling Sampler Mode");

                // Stop all notes
                StopAllNotes();

                // Stop MIDI devices
                foreach (int device in _midiDevices)
                {
                    NativeMidiInput.Stop(device);
                    NativeMidiInput.Free(device);
                }
                _midiDevices.Clear();

                // The flag is cleared only after the devices have been freed. The tweaker resumes
                // afterwards, so the inputs are never opened twice.
                _isEnabled = false;

                // Re-enable MIDI Tweaker assignments
                var tweakerRoot = elvezo.Models.NodeTree.TweakerRoot.Instance;
                if (tweakerRoot != null)
                {
                    tweakerRoot.ResumeMidiListening();
                }

                Utils.DeepLogWrite(className + ": Sampler Mode disabled");
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error,
                    className + ": Error disabling Sampler Mode\n" + ex.ToString());
            }
        }

        // =================================================================================================================== //
        // ============  PASSIVE MIDI LISTENER  ======================================================================= START //
        // =================================================================================================================== //

        /// <summary>
        /// Starts passive MIDI listening for auto-entry detection.
        /// Only starts when not already in Sampler Mode.
        /// </summary>
        private void StartPassiveMidiListener()
        {
            // The passive listener and the sampler's own listener use the same devices, so the
            // passive one is never started while the sampler is enabled.
            if (_passiveListenerActive || _isEnabled)
                return; // Don't start if already active or if in sampler mode

            try
            {
                Utils.DeepLogWrite(className + ": Starting passive MIDI listener");

                int numDevices = 0;
                int deviceCount = NativeMidiInput.GetDeviceCount();

                for (int device = 0; device < deviceCount; device++)
                {
                    if (NativeMidiInput.Init(device, _passiveMidiCallback))
                    {
                        if (NativeMidiInput.Start(device))
                        {
                            _passiveMidiDevices.Add(device);
                            numDevices++;
                        }
                        else
                        {
                            // A device that opened but would not start is freed here, so it is not
                            // left half-held.
                            NativeMidiInput.Free(device);
                        }
                    }
                }

                _passiveListenerActive = numDevices > 0;
                Utils.DeepLogWrite(className + $": Passive MIDI listener started with {numDevices} devices");
            }
            catch (Exception ex)
            {
                Utils.DeepLogWrite(className + ": Error starting passive MIDI listener: " + ex.Message);
            }
        }

        /// <summary>
        /// Stops passive MIDI listening.
        /// </summary>
        private void StopPassiveMidiListener()
        {
            if (!_passiveListenerActive)
                return;

            try
            {
                Utils.DeepLogWrite(className + ": Stopping passive MIDI listener");

                foreach (int device in _passiveMidiDevices)
                {
                    NativeMidiInput.Stop(device);
                    NativeMidiInput.Free(device);
                }
                _passiveMidiDevices.Clear();
                _passiveListenerActive = false;

                Utils.DeepLogWrite(className + ": Passive MIDI listener stopped");
            }
            catch (Exception ex)
            {
                Utils.DeepLogWrite(className + ": Error stopping passive MIDI listener: " + ex.Message);
            }
        }

        /// <summary>
        /// Callback for passive MIDI listener - just detects note ON.
        /// Auto-enables sampler mode instead of triggering sound.
        /// </summary>
        private void OnPassiveMidiMessage(int device, byte[] midiData, int length)
        {
            try
            {
                if (length < 1 || midiData == null)
                    return;

                // Parse MIDI message using standard parser
                byte status, note, velocity;
                bassmidi.ParseMidiMessage(midiData, out status, out note, out velocity);

                // Check if it's a Note ON message
                if (bassmidi.IsNoteOn(status, velocity))
                {
                    Utils.DeepLogWrite(className + ": Passive listener detected MIDI note - auto-enabling sampler mode");

                    // Pause local playback to prevent two copies playing
                    SoundPlayer.Instance.Pause();

                    // Enable sampler mode
                    Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        elvezo.ViewModels.Tools.InfoStripViewModel.Instance.IsTriggerMode = true;
                    });

                    // Stop passive listening - now in sampler mode
                    StopPassiveMidiListener();
                }
            }
            catch (Exception ex)
            {
                Utils.DeepLogWrite(className + ": Error in passive MIDI callback: " + ex.Message);
            }
        }

        // =================================================================================================================== //
        // ============  PASSIVE MIDI LISTENER  ========================================================================= END //
        // =================================================================================================================== //

        // =================================================================================================================== //
        // ============  PUBLIC API  ==================================================================================== END //
        // =================================================================================================================== //

        /// <summary>
        /// Initialize MIDI input devices
        /// </summary>
        private bool InitializeMidiDevices()
        {
            int numDevices = 0;
            int deviceCount = NativeMidiInput.GetDeviceCount();

            Utils.DeepLogWrite(className + $": Found {deviceCount} MIDI input devices");

            for (int device = 0; device < deviceCount; device++)
            {
                string name = NativeMidiInput.GetDeviceName(device);
                Utils.DeepLogWrite(className + $": Found MIDI device {device}: {name}");

                // Any device that fails to open is skipped. Setup succeeds if at least one device
                // starts.
                if (NativeMidiInput.Init(device, _midiCallback))
                {
                    if (NativeMidiInput.Start(device))
                    {
                        _midiDevices.Add(device);
                        numDevices++;
                        Utils.DeepLogWrite(className + $": Initialized MIDI device {device}: {name}");
                    }
                    else
                    {
                        Utils.DeepLogWrite(className + $": Failed to start MIDI device {device}");
                        NativeMidiInput.Free(device);
                    }
                }
                else
                {
                    Utils.DeepLogWrite(className + $": Failed to initialize MIDI device {device}");
                }
            }

            Utils.DeepLogWrite(className + $": Total MIDI devices initialized: {numDevices}");
            return numDevices > 0;
        }

        /// <summary>
        /// Load the currently selected sound file, respecting RANGE and MARKER boundaries
        /// </summary>
        private bool LoadCurrentSound()
        {
            try
            {
                string filePath = GetCurrentSoundFilePath();

                if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
                {
                    Utils.DeepLogWrite(className + ": No valid sound file to load");
                    return false;
                }

                // Check for trigger marker first (highest priority for region)
                var vm = elvezo.ViewModels.Tools.WaveformViewModel.Instance;
                // A trigger marker defines a region from the marker to the end of the file. A
                // negative pause position means there is no usable trigger.
                if (vm != null && vm.mrkTriggerVisible && SoundPlayer.Instance._PausePos >= 0)
                {
                    // Trigger marker exists: region = trigger to end of file
                    Utils.DeepLogWrite(className + $": Loading sound with trigger marker - Start:{SoundPlayer.Instance._PausePos} End:file-end");
                    return LoadSound(filePath, SoundPlayer.Instance._PausePos, -1);
                }
                // Check if yellow range bounds exist (second priority)
                else if (vm != null && vm._rangeStart >= 0 && vm._rangeEnd > vm._rangeStart)
                {
                    // Yellow range exists: region = marker to marker
                    Utils.DeepLogWrite(className + $": Loading sound with yellow range - Start:{vm._rangeStart} End:{vm._rangeEnd}");
                    return LoadSound(filePath, vm._rangeStart, vm._rangeEnd);
                }
                // Check if waveform is zoomed (third priority)
                else if (vm != null && vm._zoomed && vm._zoomStartBytes >= 0 && vm._zoomEndBytes > vm._zoomStartBytes)
                {
                    // Zoom region: waveform is showing partial file
                    Utils.DeepLogWrite(className + $": Loading sound with zoom region - Start:{vm._zoomStartBytes} End:{vm._zoomEndBytes}");
                    return LoadSound(filePath, vm._zoomStartBytes, vm._zoomEndBytes);
                }

                // No markers, no range - load entire file
                Utils.DeepLogWrite(className + ": Loading full sound file");
                return LoadSound(filePath);
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error,
                    className + ": Error loading sound\n" + ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Load a sound file for sampling into the CURRENT slot
        /// </summary>
        public bool LoadSound(string filePath, long startBytes = -1, long endBytes = -1)
        {
            return LoadSoundIntoSlot(_currentSlotIndex, filePath, startBytes, endBytes);
        }

        /// <summary>
        /// Load a sound file for sampling into a SPECIFIC slot
        /// </summary>
        public bool LoadSoundIntoSlot(int slotIndex, string filePath, long startBytes = -1, long endBytes = -1)
        {
            try
            {
                if (slotIndex < 0 || slotIndex >= NUM_SLOTS)
                    return false;

                if (!File.Exists(filePath))
                    return false;

                Utils.DeepLogWrite(className + $": Loading sound into slot {slotIndex}: {Path.GetFileName(filePath)}");

                // Create temporary stream to get sample rate and channels
                int tempStream = Bass.BASS_StreamCreateFile(filePath, 0, 0, BASSFlag.BASS_STREAM_DECODE);
                if (tempStream == 0)
                {
                    Utils.LogWrite(LogEventType.Error,
                        className + ": Failed to create temp stream: " + Bass.BASS_ErrorGetCode());
                    return false;
                }

                BASS_CHANNELINFO info = Bass.BASS_ChannelGetInfo(tempStream);
                int sampleRate = info.freq;
                int channels = info.chans;

                Bass.BASS_StreamFree(tempStream);

                // Load into the specified slot (with region/range boundaries if provided)
                _slots[slotIndex].LoadFile(filePath, sampleRate, channels, startBytes, endBytes);

                // A region is logged only when the end lies after the start. A start with an end
                // of -1 is still passed on to the slot.
                if (startBytes >= 0 && endBytes > startBytes)
                {
                    Utils.DeepLogWrite(className + $": Sound loaded into slot {slotIndex} - {sampleRate}Hz, {channels}ch, region {startBytes}-{endBytes}");
                }
                else
                {
                    Utils.DeepLogWrite(className + $": Sound loaded into slot {slotIndex} - {sampleRate}Hz, {channels}ch");
                }

                return true;
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error,
                    className + $": Error loading sound into slot {slotIndex}\n" + ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Get current sound file path from ResultsViewModel
        /// </summary>
        private string GetCurrentSoundFilePath()
        {
            try
            {
                var selectedSounds = elvezo.ViewModels.Documents.ResultsViewModel.Instance?.SelectedSounds;
                if (selectedSounds != null && selectedSounds.Count > 0)
                {
                    var sound = selectedSounds[0];
                    if (sound != null)
                        return sound.GetFullPath();
                }
            }
            catch (Exception ex)
            {
                Utils.DeepLogWrite(className + ": Error getting current sound path: " + ex.Message);
            }

            return string.Empty;
        }

        /// <summary>
        /// Called when a MIDI message is received
        /// </summary>
        private void OnMidiMessage(int device, byte[] midiData, int length)
        {
            try
            {
                Utils.DeepLogWrite(className + $": MIDI callback triggered - device:{device} length:{length}");

                if (length < 1 || midiData == null)
                {
                    Utils.DeepLogWrite(className + ": MIDI callback - invalid data");
                    return;
                }

                // Parse MIDI message
                byte status, note, velocity;
                bassmidi.ParseMidiMessage(midiData, out status, out note, out velocity);

                Utils.DeepLogWrite(className + $": MIDI message - status:0x{status:X2} note:{note} vel:{velocity}");

                // Check if it's a Note ON message
                if (bassmidi.IsNoteOn(status, velocity))
                {
                    // Remap velocity to minimum audible threshold
                    int actualVelocity = Math.Max((int)velocity, MIN_VELOCITY);
                    if (actualVelocity != velocity)
                    {
                        Utils.DeepLogWrite(className + $": Detected Note ON (velocity {velocity} remapped to {actualVelocity})");
                    }
                    else
                    {
                        Utils.DeepLogWrite(className + $": Detected Note ON (velocity {velocity})");
                    }
                    PlayNote(note, actualVelocity);
                }
                // Check if it's a Note OFF message
                else if (bassmidi.IsNoteOff(status, velocity))
                {
                    Utils.DeepLogWrite(className + ": Detected Note OFF");
                    // Note OFF releases this note number in every slot that holds it, not only the
                    // slot that started it.
                    StopNote(note);
                }
                else
                {
                    Utils.DeepLogWrite(className + ": Unhandled MIDI message type");
                }
            }
            catch (Exception ex)
            {
                Utils.DeepLogWrite(className + ": Error in MIDI callback: " + ex.Message);
            }
        }

        // =================================================================================================================== //
        // ============  PUBLIC API (Hotkey Testing)  ============================================================= START //
        // =================================================================================================================== //

        /// <summary>
        /// Trigger a slot programmatically (for hotkey testing)
        /// </summary>
        public void TriggerSlot(int slotIndex, int midiNote = MIDDLE_C_NOTE, int velocity = 100)
        {
            if (slotIndex < 0 || slotIndex >= NUM_SLOTS)
                return;

            SamplerSlot slot = _slots[slotIndex];
            if (slot == null || string.IsNullOrEmpty(slot.FilePath))
            {
                Utils.DeepLogWrite(className + $": Slot {slotIndex} cannot be triggered (empty)");
                return;
            }

            PlayNoteOnSlot(slot, midiNote, velocity);
        }

        /// <summary>
        /// Play a note by triggering ALL slots that have MIDI note enabled and match the note
        /// </summary>
        public void PlayNote(int midiNote, int velocity)
        {
            // Find all slots that have MIDI note enabled and whose note range matches
            bool anySlotTriggered = false;
            foreach (var slot in _slots)
            {
                if (slot.IsNoteInRange(midiNote))
                {
                    // Check if slot has a file loaded
                    if (!string.IsNullOrEmpty(slot.FilePath))
                    {
                        // Ensure sample is loaded (safety check)
                        if (slot.SampleHandle == 0)
                        {
                            Utils.DeepLogWrite(className + $": Slot {slot.SlotIndex} has file but SampleHandle is 0 - reloading sample");
                            // This reload loads the full file and drops any region the slot had.
                            LoadFileIntoSlot(slot.SlotIndex, slot.FilePath);
                        }

                        PlayNoteOnSlot(slot, midiNote, velocity);
                        anySlotTriggered = true;
                    }
                    else
                    {
                        Utils.DeepLogWrite(className + $": Slot {slot.SlotIndex} has no file loaded, skipping");
                    }
                }
            }

            if (!anySlotTriggered)
            {
                Utils.DeepLogWrite(className + $": Note {midiNote} not in any slot range or no files loaded. Slot states:");
                foreach (var slot in _slots)
                {
                    Utils.DeepLogWrite(className + $":   Slot {slot.SlotIndex}: Enabled={slot.IsEnabled}, Range={slot.MidiNoteLow}-{slot.MidiNoteHigh}, File={slot.FileName}, Handle={slot.SampleHandle}");
                }
            }
        }

        /// <summary>
        /// Play a note on a specific slot
        /// </summary>
        private void PlayNoteOnSlot(SamplerSlot targetSlot, int midiNote, int velocity)
        {
            // Check mute/solo
            if (targetSlot.IsMuted)
            {
                Utils.DeepLogWrite(className + $": Slot {targetSlot.SlotIndex} is muted, ignoring note");
                return;
            }

            // Check if any slot is soloed - if so, only play soloed slots
            bool anySoloed = false;
            // If any slot is soloed, every slot that is not soloed stays silent. Mute is checked
            // first, so a slot that is both muted and soloed never plays.
            for (int i = 0; i < NUM_SLOTS; i++)
            {
                if (_slots[i].IsSolo)
                {
                    anySoloed = true;
                    break;
                }
            }

            if (anySoloed && !targetSlot.IsSolo)
            {
                Utils.DeepLogWrite(className + $": Slot {targetSlot.SlotIndex} is not soloed (other slot is solo), ignoring note");
                return;
            }

            // Check polyphony limit (8 max per slot)
            if (targetSlot.GetActiveNotes().Count >= 8)
            {
                Utils.DeepLogWrite(className + $": Slot {targetSlot.SlotIndex} polyphony limit reached, ignoring note");
                return;
            }

            try
            {
                // Trigger MIDI activity indicator
                TriggerMidiActivity();

                // Create a decoding channel from the sample (for BassMix)
                int channel = Bass.BASS_SampleGetChannel(targetSlot.SampleHandle, BASSFlag.BASS_STREAM_DECODE | BASSFlag.BASS_SAMPLECHAN_STREAM);
                if (channel == 0)
                {
                    Utils.DeepLogWrite(className + $": Failed to get sample channel: {Bass.BASS_ErrorGetCode()}");
                    return;
                }

                // If boundaries exist, set position to region/range start
                if (targetSlot.RegionStartBytes >= 0)
                {
                    // The position is set before the end sync is registered and before the channel
                    // joins the mixer. That way the first decoded data already comes from the
                    // region start.
                    Bass.BASS_ChannelSetPosition(channel, targetSlot.RegionStartBytes, BASSMode.BASS_POS_BYTE);
                    Utils.DeepLogWrite(className + $": Slot {targetSlot.SlotIndex} - Set channel start position to {targetSlot.RegionStartBytes} bytes");

                    // Set up BASS Sync callback to stop playback at region/range end (if specified)
                    if (targetSlot.RegionEndBytes > targetSlot.RegionStartBytes)
                    {
                        Utils.DeepLogWrite(className + $": Slot {targetSlot.SlotIndex} - Set channel end sync at {targetSlot.RegionEndBytes} bytes");
                        Bass.BASS_ChannelSetSync(
                            channel,
                            BASSSync.BASS_SYNC_POS,
                            targetSlot.RegionEndBytes,
                            (handle, ch, data, user) =>
                            {
                                // This runs on a BASS sync thread when the channel reaches the
                                // region end. The channel is removed from the mixer before it is
                                // freed, but the slot's active-note entry still holds this handle
                                // until Note OFF or StopAllNotes.
                                BassMix.BASS_Mixer_ChannelRemove(ch);  // Remove from mixer before freeing
                                Bass.BASS_StreamFree(ch);  // Stop and free channel when boundary reached
                            },
                            IntPtr.Zero
                        );
                    }
                }

                // Calculate pitch shift for this specific slot's root note
                float semitones = midiNote - targetSlot.RootNote;
                float playbackRate = (float)Math.Pow(2.0, semitones / 12.0);
                float effectiveSampleRate = targetSlot.SampleRate * playbackRate;

                // Update UI to show triggered note
                Dispatcher.UIThread.InvokeAsync(() =>
                {
                    try
                    {
                        var pitchVM = elvezo.ViewModels.Tools.PitchSliderViewModel.Instance;
                        var waveformVM = elvezo.ViewModels.Tools.WaveformViewModel.Instance;

                        if (pitchVM == null || waveformVM == null)
                        {
                            Utils.DeepLogWrite(className + ": Cannot update UI - ViewModels not initialized");
                            return;
                        }

                        // Validate semitones value before formatting
                        if (float.IsNaN(semitones) || float.IsInfinity(semitones))
                        {
                            Utils.DeepLogWrite(className + $": Invalid semitones value: {semitones}");
                            return;
                        }

                        // Pitch slider is synthesizer-only, don't change DSP pitch controls
                        // Just update the visual display to show the triggered note's pitch offset
                        if (pitchVM.IsPitchSliderMode.HasValue)
                        {
                            pitchVM.IsPitchSliderMode = null; // No DSP connection
                        }

                        // Update display text
                        string sign = semitones >= 0 ? "+" : "";
                        pitchVM.txtTimeDisplay = $"{sign}{semitones:F0} semi";

                        // Update visual slider position without changing DSP
                        pitchVM.UpdateSliderVisualOnly(semitones);

                        // Show MIDI playhead
                        waveformVM.mrkMidiPlayheadVisible = true;

                        // Color the playhead based on sampler mode and slot color
                        bool isInSamplerMode = elvezo.ViewModels.Tools.InfoStripViewModel.Instance?.IsSamplerMode ?? false;

                        if (isInSamplerMode)
                        {
                            // Sampler Mode: Use lighter version of slot color
                            Color slotColor = targetSlot.SlotColor;
                            // Each RGB component is raised by 60 and capped at 255. For example,
                            // slot colour (74,74,83) becomes (134,134,143).
                            Color lightColor = Color.FromArgb(255,
                                (byte)Math.Min(255, slotColor.R + 60),
                                (byte)Math.Min(255, slotColor.G + 60),
                                (byte)Math.Min(255, slotColor.B + 60));
                            waveformVM.mrkMidiPlayheadColor = new SolidColorBrush(lightColor, 1);
                        }
                        else
                        {
                            // Basic Mode: Use dusty rose color (like volmeter)
                            waveformVM.mrkMidiPlayheadColor = new SolidColorBrush(Color.FromArgb(255, 205, 160, 160), 1);
                        }

                        // Start animated playhead
                        StartPlayheadAnimation();

                        // DSP settings remain completely independent!
                        // Pause playback only if playing, then hide main playhead
                        if (SoundPlayer.Instance.IsPlaying())
                        {
                            SoundPlayer.Instance.Pause();
                        }
                        waveformVM.mrkPlayHeadVisible = false;

                        Utils.DeepLogWrite(className + $": Updated pitch slider: {semitones:F0} semitones from Middle C");
                    }
                    catch (Exception uiEx)
                    {
                        Utils.DeepLogWrite(className + ": Error updating UI during note on: " + uiEx.Message);
                    }
                });

                Bass.BASS_ChannelSetAttribute(channel, BASSAttribute.BASS_ATTRIB_FREQ, effectiveSampleRate);

                // Apply filters
                ApplyLowPassFilter(channel, targetSlot.LowPassFreqHz, targetSlot.LowPassResonance);
                ApplyHighPassFilter(channel, targetSlot.HighPassFreqHz, targetSlot.HighPassResonance);

                // Remap velocity (0-127) to volume (0.0-1.0) and apply slot volume as master
                float velocityLevel = velocity / 127f;
                float targetVolume = velocityLevel * (float)targetSlot.Volume; // Slot volume is master

                Bass.BASS_ChannelSetAttribute(channel, BASSAttribute.BASS_ATTRIB_PAN, (float)targetSlot.Pan);

                // Check if we need attack envelope
                if (targetSlot.AttackMs > 0)
                {
                    // Start at zero, apply attack envelope
                    Bass.BASS_ChannelSetAttribute(channel, BASSAttribute.BASS_ATTRIB_VOL, 0f);
                    Utils.DeepLogWrite(className + $": Starting Attack envelope - Channel:{channel} AttackMs:{targetSlot.AttackMs} TargetVol:{targetVolume:F2} (vel:{velocityLevel:F2} * slot:{targetSlot.Volume:F2})");

                    // Run attack envelope in background
                    Task.Run(() => ApplyAttackEnvelope(channel, targetVolume, targetSlot.AttackMs, targetSlot.AttackCurve));
                }
                else
                {
                    // No attack, set volume immediately
                    Bass.BASS_ChannelSetAttribute(channel, BASSAttribute.BASS_ATTRIB_VOL, targetVolume);
                    Utils.DeepLogWrite(className + $": No Attack - Set volume immediately - Channel:{channel} Vol:{targetVolume:F2} (vel:{velocityLevel:F2} * slot:{targetSlot.Volume:F2})");
                }

                // Add channel to the shared VST mixer (from SoundPlayer) for DSP processing
                // This ensures sampled notes get the same DSP chain as manual playback
                int vstMixer = SoundPlayer.Instance.MixerVST;
                if (vstMixer != 0)
                {
                    // BUFFER lets the channel's position be read in step with the mixer output.
                    // NORAMPIN skips the mixer's own fade-in so the attack envelope alone shapes
                    // the start.
                    if (!BassMix.BASS_Mixer_StreamAddChannel(vstMixer, channel, BASSFlag.BASS_MIXER_CHAN_BUFFER | BASSFlag.BASS_MIXER_CHAN_NORAMPIN))
                    {
                        Utils.DeepLogWrite(className + $": Failed to add sample channel to VST mixer: {Bass.BASS_ErrorGetCode()}");
                        // On failure the channel is freed here. It was never added to the active
                        // notes, so nothing else would free it.
                        Bass.BASS_StreamFree(channel);
                        return;
                    }
                }
                else
                {
                    Utils.DeepLogWrite(className + ": VST mixer not initialized, cannot route audio");
                    Bass.BASS_StreamFree(channel);
                    return;
                }

                // Track this note in the slot
                targetSlot.AddActiveNote(midiNote, channel);

                Utils.DeepLogWrite(className + $": Note ON - MIDI:{midiNote} Semitones:{semitones:F1} Vel:{velocity} Channel:{channel} MixerVST:{vstMixer}");
            }
            catch (Exception ex)
            {
                Utils.DeepLogWrite(className + ": Error playing note: " + ex.Message);
            }
        }

        /// <summary>
        /// Trigger MIDI activity indicator with auto-release timer (Theremin-style)
        /// </summary>
        private void TriggerMidiActivity()
        {
            try
            {
                // Cancel previous activity timer if exists
                _midiActivityCts?.Cancel();

                // Create new cancellation token
                _midiActivityCts = new CancellationTokenSource();
                CancellationToken token = _midiActivityCts.Token;

                // Set MIDI activity to active
                Dispatcher.UIThread.InvokeAsync(() =>
                {
                    var vm = elvezo.ViewModels.Tools.InfoStripViewModel.Instance;
                    if (vm != null)
                    {
                        vm.IsMidiActive = true;
                    }
                });

                // Start 100ms release timer
                Task.Delay(100, token).ContinueWith(t =>
                {
                    if (!t.IsCanceled)
                    {
                        Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            var vm = elvezo.ViewModels.Tools.InfoStripViewModel.Instance;
                            if (vm != null)
                            {
                                vm.IsMidiActive = false;
                            }
                        });
                    }
                }, TaskScheduler.Default);
            }
            catch (Exception ex)
            {
                Utils.DeepLogWrite(className + ": Error triggering MIDI activity: " + ex.Message);
            }
        }

        /// <summary>
        /// Stop a note by finding and stopping playing channels associated with the MIDI note across all slots
        /// </summary>
        public void StopNote(int midiNote)
        {
            try
            {
                bool anyNoteReleased = false;

                // Find and stop the note in whichever slot has it
                foreach (var slot in _slots)
                {
                    // RemoveActiveNote returns 0 when this slot has no channel for the note. A
                    // note number held by several slots is released in each of them.
                    int channel = slot.RemoveActiveNote(midiNote);

                    if (channel != 0)
                    {
                        anyNoteReleased = true;

                        // Check if we need release envelope
                        if (slot.ReleaseMs > 0)
                        {
                            Utils.DeepLogWrite(className + $": Note OFF - MIDI:{midiNote} Slot:{slot.SlotIndex} Channel:{channel} - Starting release envelope");

                            // Run release envelope in background
                            var capturedSlot = slot;
                            var capturedChannel = channel;
                            var capturedMidiNote = midiNote;
                            _releasingChannels[capturedChannel] = 0;
                            Task.Run(async () =>
                            {
                                // The channel stays in the mixer until the release ramp finishes
                                // and is freed only afterwards. It is already gone from the active
                                // notes, so a new note on the same number can start meanwhile.
                                await ApplyReleaseEnvelope(capturedChannel, capturedSlot.ReleaseMs, capturedSlot.ReleaseCurve);
                                BassMix.BASS_Mixer_ChannelRemove(capturedChannel);
                                Bass.BASS_StreamFree(capturedChannel);
                                _releasingChannels.TryRemove(capturedChannel, out _);
                                Utils.DeepLogWrite(className + $": Note OFF complete - MIDI:{capturedMidiNote} Slot:{capturedSlot.SlotIndex} Channel:{capturedChannel}");
                            });
                        }
                        else
                        {
                            // No release, stop immediately
                            BassMix.BASS_Mixer_ChannelRemove(channel);
                            Bass.BASS_StreamFree(channel);
                            Utils.DeepLogWrite(className + $": Note OFF (immediate) - MIDI:{midiNote} Slot:{slot.SlotIndex} Channel:{channel}");
                        }
                    }
                }

                // If any note was released, check if all notes from all slots are off
                if (anyNoteReleased)
                {
                    // The check runs later on the UI thread. Notes that arrive in the meantime
                    // keep the playhead visible.
                    Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        bool noNotesActive = true;
                        foreach (var slot in _slots)
                        {
                            if (slot.GetActiveNotes().Count > 0)
                            {
                                noNotesActive = false;
                                break;
                            }
                        }

                        if (noNotesActive)
                        {
                            // Stop playhead animation
                            StopPlayheadAnimation();

                            // Hide MIDI playhead
                            elvezo.ViewModels.Tools.WaveformViewModel.Instance.mrkMidiPlayheadVisible = false;
                            Utils.DeepLogWrite(className + ": All notes released - hiding MIDI playhead");
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                Utils.DeepLogWrite(className + ": Error stopping note: " + ex.Message);
            }
        }

        /// <summary>
        /// Stop all playing notes across all slots
        /// </summary>
        public void StopAllNotes()
        {
            try
            {
                // Stop playhead animation
                StopPlayheadAnimation();

                // Stop all notes in all slots
                foreach (var slot in _slots)
                {
                    foreach (var noteChannel in slot.GetActiveNotes())
                    {
                        // Each channel is removed from the mixer before it is freed, the same
                        // order as in StopNote.
                        BassMix.BASS_Mixer_ChannelRemove(noteChannel.Value);
                        Bass.BASS_StreamFree(noteChannel.Value);
                    }

                    // Every slot's note table is cleared after the loop. Handles already freed by
                    // an end-of-region sync are freed a second time here.
                    slot.ClearActiveNotes();
                }
            }
            catch (Exception ex)
            {
                Utils.DeepLogWrite(className + ": Error stopping all notes: " + ex.Message);
            }
        }

        // =================================================================================================================== //
        // ============  PROPERTIES  ================================================================================= START //
        // =================================================================================================================== //

        public bool IsEnabled
        {
            get { return _isEnabled; }
        }

        // =================================================================================================================== //
        // ============  PROPERTIES & PUBLIC API FOR SLOT MANAGEMENT  =============================================== START //
        // =================================================================================================================== //

        public int ActiveMidiDeviceCount
        {
            get { return _midiDevices.Count; }
        }

        /// <summary>
        /// Get the currently selected sample slot index
        /// </summary>
        public int CurrentSlotIndex
        {
            get { return _currentSlotIndex; }
        }

        /// <summary>
        /// Get the currently selected sample slot
        /// </summary>
        public SamplerSlot CurrentSlot
        {
            get { return _slots[_currentSlotIndex]; }
        }

        /// <summary>
        /// Get total number of sample slots
        /// </summary>
        public int SlotCount
        {
            get { return NUM_SLOTS; }
        }

        /// <summary>
        /// Get a specific sample slot by index
        /// </summary>
        public SamplerSlot GetSlot(int index)
        {
            if (index < 0 || index >= NUM_SLOTS)
                return null;
            return _slots[index];
        }

        /// <summary>
        /// Set the current slot (for UI editing)
        /// </summary>
        public bool SetCurrentSlot(int index)
        {
            if (index < 0 || index >= NUM_SLOTS)
                return false;

            _currentSlotIndex = index;
            Utils.DeepLogWrite(className + $": Switched to slot {index} ({_slots[index].SlotName})");
            return true;
        }

        /// <summary>
        /// Get all slots (for mixer/external control)
        /// </summary>
        public SamplerSlot[] GetAllSlots()
        {
            return _slots;
        }

        /// <summary>
        /// Load a sound file into a specific slot
        /// </summary>
        public bool LoadFileIntoSlot(int slotIndex, string filePath)
        {
            if (slotIndex < 0 || slotIndex >= NUM_SLOTS)
            {
                Utils.DeepLogWrite(className + $": Invalid slot index {slotIndex}");
                return false;
            }

            if (string.IsNullOrEmpty(filePath) || !System.IO.File.Exists(filePath))
            {
                Utils.DeepLogWrite(className + $": File not found: {filePath}");
                return false;
            }

            try
            {
                SamplerSlot slot = _slots[slotIndex];

                // Create temp stream to get sample rate and channels
                int tempStream = Bass.BASS_StreamCreateFile(filePath, 0, 0, BASSFlag.BASS_STREAM_DECODE);
                if (tempStream == 0)
                {
                    Utils.DeepLogWrite(className + $": Failed to create temp stream: {Bass.BASS_ErrorGetCode()}");
                    return false;
                }

                BASS_CHANNELINFO info = Bass.BASS_ChannelGetInfo(tempStream);
                int sampleRate = info.freq;
                int channels = info.chans;

                Bass.BASS_StreamFree(tempStream);

                // Load file into slot (no boundaries for manual loading - uses full file)
                slot.LoadFile(filePath, sampleRate, channels);

                Utils.DeepLogWrite(className + $": Loaded '{System.IO.Path.GetFileName(filePath)}' into Slot {slotIndex} ({sampleRate}Hz, {channels}ch)");
                return true;
            }
            catch (Exception ex)
            {
                Utils.DeepLogWrite(className + $": Error loading file into slot {slotIndex}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Get current sound filename (for UI display)
        /// </summary>
        public string CurrentSound
        {
            get { return _slots[_currentSlotIndex].FileName; }
        }

        // =================================================================================================================== //
        // ============  PROPERTIES & PUBLIC API FOR SLOT MANAGEMENT  ================================================= END //
        // =================================================================================================================== //

        // =================================================================================================================== //
        // ============  PROPERTIES  =================================================================================== END //
        // =================================================================================================================== //

        /// <summary>
        /// Reload current sound (called when region/range changes while in Sampler Mode)
        /// </summary>
        public void ReloadCurrentSound()
        {
            if (!_isEnabled)
                return;

            Utils.DeepLogWrite(className + ": Reloading sound due to region/range change");
            LoadCurrentSound();
        }

        /// <summary>
        /// Update BASS Sync boundaries for current slot based on trigger marker or yellow range
        /// Called when trigger marker is dragged, yellow range is drag-extended, or page changes
        /// </summary>
        public void UpdateRegionBoundaries()
        {
            // Update boundaries whenever sampler is enabled OR when the info strip shows Sampler Mode
            bool isSamplerMode = elvezo.ViewModels.Tools.InfoStripViewModel.Instance?.IsSamplerMode ?? false;
            // Boundaries are also kept up to date when the info strip already shows Sampler Mode
            // but the service is not yet enabled.
            if (!_isEnabled && !isSamplerMode)
                return;

            try
            {
                // Determine which slot to update:
                // - When the info strip shows Sampler Mode: use the slot that user selected in Sampler tab
                // - Otherwise: use current slot
                int slotToUpdate;
                if (isSamplerMode)
                {
                    // Sampler Mode is shown - use selected slot from Sampler tab
                    var infoVM = elvezo.ViewModels.Tools.InfoStripViewModel.Instance;
                    // The slot selected on the Sampler tab takes priority over the edit slot. The
                    // index is range-checked below because it comes from the view model.
                    slotToUpdate = infoVM != null ? infoVM.SelectedSamplerSlot : _currentSlotIndex;
                }
                else
                {
                    // Use current slot
                    slotToUpdate = _currentSlotIndex;
                }

                if (slotToUpdate < 0 || slotToUpdate >= NUM_SLOTS)
                    return;

                SamplerSlot slot = _slots[slotToUpdate];

                // Calculate boundaries using hierarchy: TRIGGER > YELLOW RANGE > ZOOM > FULL FILE
                var vm = elvezo.ViewModels.Tools.WaveformViewModel.Instance;
                // The order of priority is trigger marker, then yellow range, then zoom, then the
                // full file. This must stay the same as in LoadCurrentSound so that a reload and a
                // boundary update choose the same region.
                if (vm != null && vm.mrkTriggerVisible && SoundPlayer.Instance._PausePos >= 0)
                {
                    // Trigger marker exists: boundaries = trigger to file end
                    slot.RegionStartBytes = SoundPlayer.Instance._PausePos;
                    // An end of -1 means no end sync is registered, so the note plays on to the
                    // end of the file.
                    slot.RegionEndBytes = -1;  // -1 = play to natural file end
                    Utils.DeepLogWrite(className + $": Slot {slotToUpdate} - Updated region to trigger marker - Start:{slot.RegionStartBytes} End:file-end");
                }
                else if (vm != null && vm._rangeStart >= 0 && vm._rangeEnd > vm._rangeStart)
                {
                    // Yellow range exists (no trigger): use marker-to-marker bounds
                    slot.RegionStartBytes = vm._rangeStart;
                    slot.RegionEndBytes = vm._rangeEnd;
                    Utils.DeepLogWrite(className + $": Slot {slotToUpdate} - Updated region to yellow range - Start:{slot.RegionStartBytes} End:{slot.RegionEndBytes}");
                }
                else if (vm != null && vm._zoomed && vm._zoomStartBytes >= 0 && vm._zoomEndBytes > vm._zoomStartBytes)
                {
                    // Zoomed (no trigger/range): use zoom region bounds
                    slot.RegionStartBytes = vm._zoomStartBytes;
                    slot.RegionEndBytes = vm._zoomEndBytes;
                    Utils.DeepLogWrite(className + $": Slot {slotToUpdate} - Updated region to zoom - Start:{slot.RegionStartBytes} End:{slot.RegionEndBytes}");
                }
                else
                {
                    // Clear boundaries (full file)
                    slot.RegionStartBytes = -1;
                    slot.RegionEndBytes = -1;
                    Utils.DeepLogWrite(className + $": Slot {slotToUpdate} - Cleared region boundaries (full file)");
                }
            }
            catch (Exception ex)
            {
                Utils.DeepLogWrite(className + ": Error updating region boundaries: " + ex.Message);
            }
        }

        /// <summary>
        /// Apply attack envelope - ramps up volume over specified attack time
        /// </summary>
        private async Task ApplyAttackEnvelope(int stream, float targetVolume, double attackMs, double attackCurve)
        {
            try
            {
                // Calculate number of steps for smooth ramp
                int steps = (int)(attackMs / 10.0); // Update every 10ms
                if (steps < 1) steps = 1;

                for (int i = 0; i <= steps; i++)
                {
                    // Check if channel is still active
                    if (Bass.BASS_ChannelIsActive(stream) == BASSActive.BASS_ACTIVE_STOPPED)
                        break;

                    // Stop raising volume once the release envelope has taken over
                    if (_releasingChannels.ContainsKey(stream))
                        break;

                    // Calculate progress (0.0 to 1.0)
                    double progress = (double)i / steps;

                    // Apply curve shaping
                    double curvedProgress = ApplyCurveShaping(progress, attackCurve);

                    // Calculate current volume
                    float currentVolume = (float)(curvedProgress * targetVolume);

                    // Set volume
                    Bass.BASS_ChannelSetAttribute(stream, BASSAttribute.BASS_ATTRIB_VOL, currentVolume);

                    // Wait for next update (except on last iteration)
                    if (i < steps)
                        await Task.Delay(10);
                }

                Utils.DeepLogWrite(className + $": Attack envelope completed - Stream:{stream} Time:{attackMs}ms");
            }
            catch (Exception ex)
            {
                Utils.DeepLogWrite(className + ": Error in attack envelope: " + ex.Message);
            }
        }

        /// <summary>
        /// Apply release envelope - ramps down volume over specified release time
        /// </summary>
        private async Task ApplyReleaseEnvelope(int stream, double releaseMs, double releaseCurve)
        {
            try
            {
                // Get current volume
                float currentVolume = 0f;
                if (!Bass.BASS_ChannelGetAttribute(stream, BASSAttribute.BASS_ATTRIB_VOL, ref currentVolume))
                {
                    Utils.DeepLogWrite(className + ": Failed to get current volume for release envelope");
                    return;
                }

                // Calculate number of steps for smooth ramp
                int steps = (int)(releaseMs / 10.0); // Update every 10ms
                if (steps < 1) steps = 1;

                for (int i = 0; i <= steps; i++)
                {
                    // Check if channel is still active
                    if (Bass.BASS_ChannelIsActive(stream) == BASSActive.BASS_ACTIVE_STOPPED)
                        break;

                    // Calculate progress (0.0 to 1.0)
                    double progress = (double)i / steps;

                    // Apply curve shaping (inverted - going from target to 0)
                    double curvedProgress = ApplyCurveShaping(progress, releaseCurve);

                    // Calculate current volume (ramp down)
                    float newVolume = (float)(currentVolume * (1.0 - curvedProgress));

                    // Set volume
                    Bass.BASS_ChannelSetAttribute(stream, BASSAttribute.BASS_ATTRIB_VOL, newVolume);

                    // Wait for next update (except on last iteration)
                    if (i < steps)
                        await Task.Delay(10);
                }

                Utils.DeepLogWrite(className + $": Release envelope completed - Stream:{stream} Time:{releaseMs}ms");
            }
            catch (Exception ex)
            {
                Utils.DeepLogWrite(className + ": Error in release envelope: " + ex.Message);
            }
        }

        /// <summary>
        /// Apply curve shaping to envelope progress
        /// Curve 0-50: Logarithmic (fast to slow)
        /// Curve 50: Linear
        /// Curve 50-100: Exponential (slow to fast)
        /// </summary>
        private double ApplyCurveShaping(double t, double curve)
        {
            // Curves below 50 use t^k, which starts slow and ends fast. Curves above 50 use 1 -
            // (1-t)^k, which starts fast. k grows from 1 at 50 to 6 at either end. For example,
            // curve 30 gives k = 3, and t = 0.5 maps to 0.125.
            if (curve < 50.0)
            {
                // Logarithmic curve (fast to slow)
                // 0.0 = very fast attack/release
                // 49.9 = slightly faster than linear
                double curveFactor = 1.0 + (50.0 - curve) / 10.0; // 1.0 to 6.0
                return Math.Pow(t, curveFactor);
            }
            else if (curve > 50.0)
            {
                // Exponential curve (slow to fast)
                // 50.1 = slightly slower than linear
                // 100.0 = very slow attack/release
                double curveFactor = 1.0 + (curve - 50.0) / 10.0; // 1.0 to 6.0
                return 1.0 - Math.Pow(1.0 - t, curveFactor);
            }
            else
            {
                // Linear curve
                return t;
            }
        }

        /// <summary>
        /// Apply Low-Pass filter to sample stream
        /// </summary>
        private int ApplyLowPassFilter(int stream, double cutoffHz, double resonancePercent)
        {
            try
            {
                // If cutoff is at max (20000 Hz), bypass filter processing
                if (cutoffHz >= 20000.0)
                {
                    Utils.DeepLogWrite(className + $": Low-Pass filter bypassed (cutoff at max: {cutoffHz}Hz)");
                    return 0; // No filter needed
                }

                // Add LPF effect
                int fxLPF = Bass.BASS_ChannelSetFX(stream, BASSFXType.BASS_FX_BFX_LPF, 0);
                if (fxLPF == 0)
                {
                    Utils.DeepLogWrite(className + $": Failed to add Low-Pass filter: {Bass.BASS_ErrorGetCode()}");
                    return 0;
                }

                BASS_BFX_LPF lpfParams = new BASS_BFX_LPF();
                lpfParams.fCutOffFreq = (float)cutoffHz;
                // Resonance is given in percent and passed as a 0-1 fraction. For example, 70
                // becomes 0.7.
                lpfParams.fResonance = (float)(resonancePercent / 100.0);
                lpfParams.lChannel = BASSFXChan.BASS_BFX_CHANALL;

                if (!Bass.BASS_FXSetParameters(fxLPF, lpfParams))
                {
                    Utils.DeepLogWrite(className + $": Failed to set Low-Pass filter parameters: {Bass.BASS_ErrorGetCode()}");
                    return 0;
                }

                Utils.DeepLogWrite(className + $": Applied Low-Pass Filter - Freq:{cutoffHz}Hz Reso:{resonancePercent}% FX:{fxLPF}");
                return fxLPF;
            }
            catch (Exception ex)
            {
                Utils.DeepLogWrite(className + ": Error applying Low-Pass filter: " + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Apply High-Pass filter to sample stream
        /// </summary>
        private int ApplyHighPassFilter(int stream, double cutoffHz, double resonancePercent)
        {
            try
            {
                // If cutoff is at min (20 Hz), bypass filter processing
                if (cutoffHz <= 20.0)
                {
                    Utils.DeepLogWrite(className + $": High-Pass filter bypassed (cutoff at min: {cutoffHz}Hz)");
                    return 0; // No filter needed
                }

                // Add BQF effect
                int fxHPF = Bass.BASS_ChannelSetFX(stream, BASSFXType.BASS_FX_BFX_BQF, 0);
                if (fxHPF == 0)
                {
                    Utils.DeepLogWrite(className + $": Failed to add High-Pass filter: {Bass.BASS_ErrorGetCode()}");
                    return 0;
                }

                BASS_BFX_BQF hpfParams = new BASS_BFX_BQF();
                hpfParams.lFilter = BASSBFXBQF.BASS_BFX_BQF_HIGHPASS;
                hpfParams.fCenter = (float)cutoffHz;
                // Q is the resonance percent divided by 100. A value of 0 gives Q = 0.
                hpfParams.fQ = (float)(resonancePercent / 100.0);
                hpfParams.lChannel = BASSFXChan.BASS_BFX_CHANALL;

                if (!Bass.BASS_FXSetParameters(fxHPF, hpfParams))
                {
                    Utils.DeepLogWrite(className + $": Failed to set High-Pass filter parameters: {Bass.BASS_ErrorGetCode()}");
                    return 0;
                }

                Utils.DeepLogWrite(className + $": Applied High-Pass Filter - Freq:{cutoffHz}Hz Q:{resonancePercent}% FX:{fxHPF}");
                return fxHPF;
            }
            catch (Exception ex)
            {
                Utils.DeepLogWrite(className + ": Error applying High-Pass filter: " + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Update audio parameters from ADSR ViewModel
        /// </summary>
        public void UpdateAudioParameters()
        {
            var adsrVM = elvezo.ViewModels.Tools.ADSRViewModel.Instance;
            if (adsrVM != null)
            {
                // Only the slot being edited picks up the ADSR and filter values. Other slots keep
                // their own settings.
                SamplerSlot slot = _slots[_currentSlotIndex];

                // Update current slot's parameters
                slot.AttackMs = adsrVM.AttackMs;
                slot.DecayMs = adsrVM.DecayMs;
                slot.HoldMs = adsrVM.HoldMs;
                slot.SustainPercent = adsrVM.SustainPercent;
                slot.ReleaseMs = adsrVM.ReleaseMs;
                slot.AttackCurve = adsrVM.AttackCurve;
                slot.ReleaseCurve = adsrVM.ReleaseCurve;
                slot.LowPassFreqHz = adsrVM.LowPassFreqHz;
                slot.LowPassResonance = adsrVM.LowPassResonance;
                slot.HighPassFreqHz = adsrVM.HighPassFreqHz;
                slot.HighPassResonance = adsrVM.HighPassResonance;

                Utils.DeepLogWrite(className + $": Updated Slot {_currentSlotIndex} parameters - " +
                    $"A:{slot.AttackMs}ms D:{slot.DecayMs}ms H:{slot.HoldMs}ms S:{slot.SustainPercent}% R:{slot.ReleaseMs}ms " +
                    $"LPF:{slot.LowPassFreqHz}Hz/{slot.LowPassResonance}% HPF:{slot.HighPassFreqHz}Hz/{slot.HighPassResonance}%");
            }
        }

        // =================================================================================================================== //
        // ============  ANIMATED PLAYHEAD  ================================================================[PLAYHEAD]=== START //
        // =================================================================================================================== //

        /// <summary>
        /// Start animated playhead - captures starting position and begins background timer
        /// </summary>
        private void StartPlayheadAnimation()
        {
            try
            {
                // Stop any existing playhead animation
                StopPlayheadAnimation();

                var vm = elvezo.ViewModels.Tools.WaveformViewModel.Instance;
                if (vm == null || vm.GetGrdWaveformWidth == null)
                {
                    Utils.DeepLogWrite(className + ": Cannot start playhead animation - WaveformViewModel not ready");
                    return;
                }

                // Capture playhead start parameters
                // Subtract 1 to align with actual waveform pixel region (BASS stream length is larger)
                _playheadWaveformWidth = vm.GetGrdWaveformWidth() - 1;
                _playheadStreamLength = vm.streamLength;

                // Validate parameters
                if (_playheadWaveformWidth <= 0 || _playheadStreamLength <= 0 ||
                    double.IsNaN(_playheadWaveformWidth) || double.IsInfinity(_playheadWaveformWidth))
                {
                    Utils.DeepLogWrite(className + $": Cannot start playhead animation - invalid values: Width={_playheadWaveformWidth}, Length={_playheadStreamLength}");
                    return;
                }

                // Determine starting position based on trigger marker
                if (vm.mrkTriggerVisible)
                {
                    // Calculate marker position: marker left edge + half width (11.75) = center
                    double markerCenterPixel = vm.mrkTriggerMargin.Left + 11.75;

                    // Validate marker position
                    if (!double.IsNaN(markerCenterPixel) && !double.IsInfinity(markerCenterPixel) && markerCenterPixel >= 0)
                    {
                        // This maps the marker's pixel centre back to a byte offset using the same
                        // width and length ratio that UpdatePlayheadPosition uses to go forward.
                        _playheadStartPos = (long)((markerCenterPixel / _playheadWaveformWidth) * _playheadStreamLength);
                        _playheadStartPixel = markerCenterPixel;
                    }
                    else
                    {
                        _playheadStartPos = 0;
                        _playheadStartPixel = 0;
                    }
                }
                else
                {
                    // No trigger marker - start at beginning (left edge)
                    _playheadStartPos = 0;
                    _playheadStartPixel = 0;
                }

                // Start background timer - direct thread, no Dispatcher
                _playheadTimer = new System.Threading.Timer(UpdatePlayheadPosition, null, 0, 16);

                Utils.DeepLogWrite(className + $": Started playhead animation - StartPos:{_playheadStartPos} StartPixel:{_playheadStartPixel} Length:{_playheadStreamLength} Width:{_playheadWaveformWidth}px");
            }
            catch (Exception ex)
            {
                Utils.DeepLogWrite(className + ": Error starting playhead animation: " + ex.Message);
            }
        }

        /// <summary>
        /// Stop animated playhead - cancels background timer
        /// </summary>
        private void StopPlayheadAnimation()
        {
            try
            {
                if (_playheadTimer != null)
                {
                    _playheadTimer.Dispose();
                    _playheadTimer = null;
                    Utils.DeepLogWrite(className + ": Stopped playhead animation");
                }
            }
            catch (Exception ex)
            {
                Utils.DeepLogWrite(className + ": Error stopping playhead animation: " + ex.Message);
            }
        }

        /// <summary>
        /// Update playhead position and height on background thread - called every 16ms
        /// Reads position from one of the active notes (they're all synchronized)
        /// </summary>
        private void UpdatePlayheadPosition(object? state)
        {
            try
            {
                // Guard: prevent stacking dispatched operations
                if (_playheadUpdatePending)
                    return;

                // Validate parameters to prevent division by zero or NaN
                if (_playheadStreamLength <= 0 || _playheadWaveformWidth <= 0 ||
                    double.IsNaN(_playheadWaveformWidth) || double.IsInfinity(_playheadWaveformWidth))
                {
                    // Skipped when setup failed validation, so the division below never uses a
                    // zero length.
                    return;
                }

                // Find any active note from sampler slots (all playing notes are synchronized from same start position)
                int anyActiveChannel = 0;
                foreach (var slot in _slots)
                {
                    var activeNotes = slot.GetActiveNotes();
                    if (activeNotes.Count > 0)
                    {
                        // Takes the first active note of the lowest-numbered slot that has one.
                        // Only this channel's position drives the playhead, so notes started at
                        // other times or on other slots are not tracked.
                        anyActiveChannel = activeNotes.Values.First();
                        break;
                    }
                }

                if (anyActiveChannel == 0)
                    return;

                // Get current RAW stream position from BASS channel
                long currentBytes = Bass.BASS_ChannelGetPosition(anyActiveChannel, BASSMode.BASS_POS_BYTE);

                // Calculate new X position in pixels using RAW byte position
                double pixelPos = _playheadStartPixel + ((currentBytes - _playheadStartPos) / (double)_playheadStreamLength) * _playheadWaveformWidth;

                // Final validation of pixel position
                if (double.IsNaN(pixelPos) || double.IsInfinity(pixelPos))
                    pixelPos = _playheadStartPixel;

                // Calculate height based on position
                // Height: normalized position in file (0.0 to 1.0)
                double normalizedPlayheadPos = (double)currentBytes / _playheadStreamLength;

                // Clamp normalized position to valid range
                if (normalizedPlayheadPos > 1.0) normalizedPlayheadPos = 1.0;
                if (normalizedPlayheadPos < 0.0) normalizedPlayheadPos = 0.0;

                // Height formula (200 to 100)
                double height = 200.0 - (100.0 * Math.Pow(normalizedPlayheadPos, 0.3));

                // Validate height is finite and in valid range
                if (double.IsNaN(height) || double.IsInfinity(height) || height <= 0)
                    height = 100.0;

                // Guard: set pending flag to prevent stacking updates
                _playheadUpdatePending = true;

                // Update UI on main thread
                Dispatcher.UIThread.Post(() =>
                {
                    // Update pixel position
                    elvezo.ViewModels.Tools.WaveformViewModel.Instance.mrkMidiPlayheadMargin = new Avalonia.Thickness(pixelPos, 0, 0, 0);

                    // Update playhead height
                    elvezo.ViewModels.Tools.WaveformViewModel.Instance.mrkMidiPlayheadHeight = height;

                    // Clear pending flag - ready for next timer tick
                    _playheadUpdatePending = false;
                });
            }
            catch (Exception ex)
            {
                // This is cleared here too; otherwise an exception thrown after the flag was set
                // would freeze the playhead for good.
                _playheadUpdatePending = false;
                Utils.DeepLogWrite(className + ": Error updating playhead position: " + ex.Message);
            }
        }

        // =================================================================================================================== //
        // ============  ANIMATED PLAYHEAD  ================================================================[PLAYHEAD]=== END //
        // =================================================================================================================== //
    }
}
