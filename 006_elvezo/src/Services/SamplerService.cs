/*
 * Plays audio files as an eight-slot, MIDI-driven sampler that feeds the shared BASS mixer chain.
 * Enabling sampler mode loads the current sound into the current slot and opens every MIDI input.
 * From then on, each note-on cuts a fresh decoding stream from a slot's sample, positions it by
 * region, trigger point or round-robin variation, sets pitch, filters, pan and attack, and adds it
 * to the VST mixer. Note-off handling, end-of-region sync callbacks and a 50 ms cleanup timer
 * fade, unhook and free those streams. A 16 ms timer drives the playheads, level meters and the
 * filter and pitch envelopes while notes sound.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Un4seen.Bass;
using Un4seen.Bass.AddOn.Fx;
using Un4seen.Bass.AddOn.Mix;
using Avalonia.Media;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia;
using System.Runtime.InteropServices;
using elvezo.Helper;
using elvezo.ViewModels;
using elvezo.ViewModels.Tools;
using elvezo.Models.NodeTree;

namespace elvezo.Services;

/// <summary>
/// A single shared instance is reached through Instance. The private constructor builds all eight
/// slots before anything else runs, so _slots is never null and always holds NUM_SLOTS entries.
/// Work arrives on MIDI input callback threads, BASS sync callbacks, timer threads and the UI
/// thread. View models are mostly updated through Dispatcher posts, while slot state is read and
/// written directly from those threads.
/// </summary>
public class SamplerService
{
    /// <summary>
    /// Filled the first time Instance is read; nothing in this class resets it.
    /// </summary>
    private static SamplerService? _instance;
    private string className = "SamplerService";
    private List<int> _midiDevices = new List<int>();
    /// <summary>
    /// Maps each stream handle to the GCHandles pinning every SYNCPROC delegate installed on it.
    /// Pinning keeps a delegate reachable while BASS can still call it. StoreSyncCallback appends
    /// to the list, and CleanupSyncCallbacks frees the whole list once the stream is freed. A
    /// single stream can hold up to three entries (region end, region start or bounce, and end of
    /// stream). The map is guarded by _syncCallbackLock.
    /// </summary>
    private Dictionary<int, List<GCHandle>> _activeSyncHandles = new Dictionary<int, List<GCHandle>>();
    private readonly object _syncCallbackLock = new object();
    /// <summary>
    /// Cancels the pending 100 ms switch-off of the MIDI activity indicator when a newer note
    /// arrives. Rapid notes therefore keep the indicator lit, and only the last delay turns it off.
    /// </summary>
    private System.Threading.CancellationTokenSource? _midiActivityCts;
    /// <summary>
    /// Exists only while the playhead animation runs; a non-null value makes StartPlayheadAnimation
    /// return early. StopPlayheadAnimation disposes it and sets it back to null.
    /// </summary>
    private System.Threading.Timer? _playheadTimer;
    /// <summary>
    /// Playhead mapping captured once per animation by StartPlayheadAnimation. The start pixel and
    /// byte come from the trigger marker. The waveform width and stream length convert between
    /// stream time and pixels in UpdatePlayheadPosition.
    /// </summary>
    private long _playheadStartPos = 0;
    private double _playheadStartPixel = 0;
    private long _playheadStreamLength = 0;
    private double _playheadWaveformWidth = 0;
    /// <summary>
    /// Set just before the timer posts its UI work and cleared in that work's finally block. While
    /// a post is still queued, each 16 ms tick returns at once instead of stacking more posts on
    /// the UI thread. It is volatile because the timer thread writes it and the UI thread clears
    /// it.
    /// </summary>
    private volatile bool _playheadUpdatePending = false;
    private SamplerSlot[] _slots;
    private int _currentSlotIndex = 0;
    private const int NUM_SLOTS = 8;
    private NativeMidiInput.MidiInCallback? _midiCallback;
    /// <summary>
    /// Streams whose sync callbacks decided they are finished. A callback only enqueues the handle.
    /// ProcessDeferredCleanup, run every 50 ms on a timer thread, removes the stream from the mixer
    /// and frees it, so no stream is freed from inside its own sync callback.
    /// </summary>
    private Queue<int> _deferredCleanupQueue = new Queue<int>();
    private readonly object _cleanupQueueLock = new object();
    private System.Threading.Timer? _cleanupTimer;
    /// <summary>
    /// Serializes BASS_FX_ReverseCreate calls coming from concurrent note-on paths.
    /// </summary>
    private readonly object _bassFxLock = new object();
    /// <summary>
    /// Live reverse-capable streams, capped at MAX_CONCURRENT_REVERSE_STREAMS. The count is raised
    /// with Interlocked when a stream joins _reverseStreamChannels. It is lowered only when
    /// CleanupReverseStreamTracking actually removes a member, so cleaning the same stream twice
    /// does not push the count below the number of tracked streams.
    /// </summary>
    private int _activeReverseStreamCount = 0;
    private const int MAX_CONCURRENT_REVERSE_STREAMS = 4;
    private DateTime _lastPlayheadStart = DateTime.MinValue;
    private HashSet<int> _reverseStreamChannels = new HashSet<int>();
    /// <summary>
    /// Streams whose release fade is running. ApplyAttackEnvelope checks this set on every step and
    /// stops, so a slow attack cannot raise the volume again under the release. A concurrent
    /// dictionary is used as a set because StopNote and the attack tasks touch it from different
    /// threads.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<int, byte> _releasingChannels = new System.Collections.Concurrent.ConcurrentDictionary<int, byte>();
    /// <summary>
    /// The passive callback and its device list are kept apart from the sampler's own, so starting
    /// and stopping the passive listener never touches _midiDevices.
    /// </summary>
    private NativeMidiInput.MidiInCallback? _passiveMidiCallback;
    private bool _passiveListenerActive = false;
    private List<int> _passiveMidiDevices = new List<int>();
    private bool _isEnabled = false;
    private const int MIDDLE_C_NOTE = 60;
    /// <summary>
    /// Note-on velocities below this floor are raised to it in OnMidiMessage. A key pressed at
    /// velocity 10 therefore plays at 40/127 of the slot's volume.
    /// </summary>
    private const int MIN_VELOCITY = 40;
    /// <summary>
    /// Set through SetShiftClickEntry before EnableSamplerMode. When true, the main player is not
    /// paused on entry. EnableSamplerMode resets it to false after reading it on its successful
    /// path, so it affects a single entry.
    /// </summary>
    private bool _enteringViaShiftClick;

    public static SamplerService Instance => _instance ??= new SamplerService();

    /// <summary>
    /// Builds the eight slots, taking each slot's color from the table by index modulo its length.
    /// Both MIDI callbacks are stored in fields so the delegates handed to NativeMidiInput stay
    /// referenced for the life of the service. The 50 ms cleanup timer then starts and keeps
    /// running until the process ends.
    /// </summary>
    private SamplerService()
    {
        var slotColors = new[]
        {
            Avalonia.Media.Color.FromRgb(74, 74, 83),
            Avalonia.Media.Color.FromRgb(58, 71, 62),
            Avalonia.Media.Color.FromRgb(89, 75, 55),
            Avalonia.Media.Color.FromRgb(79, 56, 61),
            Avalonia.Media.Color.FromRgb(71, 71, 54),
            Avalonia.Media.Color.FromRgb(62, 66, 54),
            Avalonia.Media.Color.FromRgb(66, 60, 74),
            Avalonia.Media.Color.FromRgb(54, 70, 74),
        };

        _slots = new SamplerSlot[NUM_SLOTS];
        for (int i = 0; i < NUM_SLOTS; i++)
        {
            _slots[i] = new SamplerSlot(i, null);
            _slots[i].SlotColor = slotColors[i % slotColors.Length];
        }

        _midiCallback = OnMidiMessage;
        _passiveMidiCallback = OnPassiveMidiMessage;
        Utils.DeepLogWrite($"{className}: Initialized {NUM_SLOTS} sampler slots");
        // First run after 50 ms, then every 50 ms, so a stream queued by a sync callback is freed
        // within about that time.
        _cleanupTimer = new System.Threading.Timer(ProcessDeferredCleanup, null,
            TimeSpan.FromMilliseconds(50), TimeSpan.FromMilliseconds(50));
    }

    public void SetShiftClickEntry(bool value) => _enteringViaShiftClick = value;
    public bool IsEnteringViaShiftClick() => _enteringViaShiftClick;

    /// <summary>
    /// True as soon as any slot holds an active note. Notes that are only fading out are not
    /// counted, because StopNote removes them from the active list before the release starts.
    /// </summary>
    public bool HasActiveNotes()
    {
        foreach (var slot in _slots)
        {
            if (slot.GetActiveNotes().Count > 0)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Keyboard path into the sampler. It plays slot 0 at note 60 with full velocity, but only
    /// while sampler mode is on and slot 0 is enabled with a sample handle. Mute, solo and the
    /// polyphony limit still apply inside PlayNoteOnSlot, and the pitch equals the recording only
    /// when the slot's RootNote is 60.
    /// </summary>
    public void TriggerFromKeyboard()
    {
        if (!_isEnabled) return;
        var slot0 = _slots[0];
        if (slot0.IsEnabled && slot0.SampleHandle != 0)
        {
            Utils.DeepLogWrite($"{className}: TriggerFromKeyboard - triggering slot 0 with Middle C");
            PlayNoteOnSlot(slot0, MIDDLE_C_NOTE, 127);
        }
    }

    /// <summary>
    /// Turns sampler mode on in a fixed order. It rejects a CloudPack download still in progress,
    /// makes sure the mixers exist, loads the current sound into the current slot, suspends Tweaker
    /// MIDI, opens every MIDI input, and only then sets _isEnabled. After that it copies the ADSR
    /// settings, places the trigger marker, derives the slot region and builds round-robin
    /// variations. Returns true at once if already enabled. Any failure returns false after showing
    /// a message where the cause is known.
    /// </summary>
    public bool EnableSamplerMode()
    {
        if (_isEnabled)
            return true;

        try
        {
            Utils.DeepLogWrite($"{className}: Enabling Sampler Mode");

            var vm = MainWindowViewModel.Instance;
            if (vm != null && vm.isDownloading)
            {
                Utils.DeepLogWrite($"{className}: CloudPack file is still downloading - aborting early");
                Dispatcher.UIThread.InvokeAsync(() =>
                {
                    Utils.ShowMessage(LogEventType.Warning,
                        "The Cloud File is Still Downloading:",
                        "Try again once it hits 100%");
                });
                return false;
            }

            // Explicit init if mixers are zero
            int existingVST = SoundPlayer.Instance.MixerVST;
            int existingMixer = SoundPlayer.Instance.Mixer;

            // A zero handle for either mixer makes InitBASS run before LoadCurrentSound. The
            // sample is then created under the BASS state that notes will later be mixed into.
            if (existingVST == 0 || existingMixer == 0)
            {
                Utils.DeepLogWrite($"{className}: Mixers zero (MixerVST={existingVST}, Mixer={existingMixer}) - reinitializing BASS");
                SoundPlayer.Instance.InitBASS();
            }

            // When no sound can be loaded, split or multi-mono selections get their own message,
            // since they are reported apart from having no file at all.
            if (!LoadCurrentSound())
            {
                if (SoundPlayer.Instance._IsSplitFiles)
                {
                    Utils.DeepLogWrite($"{className}: Can NOT load split files in MIDI Trigger Mode");
                    Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        Utils.ShowMessage(LogEventType.Warning,
                            "Split Files NOT Supported:",
                            "MIDI Trigger Mode cannot load split/multi-mono files. Please select a single audio file.");
                    });
                }
                else
                {
                    Utils.LogWrite(LogEventType.Warning, $"{className}: No sound selected for sampler");
                    Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        Utils.ShowMessage(LogEventType.Warning,
                            $"{className}: No sound selected for sampler",
                            "Please select a sound file to use in Sampler Mode.");
                    });
                }
                return false;
            }

            // TweakerRoot stops listening before this service opens the MIDI inputs. It is resumed
            // right away if no device opens. On success it stays suspended, and only the
            // preserving path of DisableSamplerMode resumes it.
            TweakerRoot.Instance?.SuspendMidiListening();

            if (!InitializeMidiDevices())
            {
                Utils.LogWrite(LogEventType.Error, $"{className}: No MIDI devices available");
                Dispatcher.UIThread.InvokeAsync(() =>
                {
                    Utils.ShowMessage(LogEventType.Error,
                        $"{className}: No MIDI devices available",
                        "Sampler Mode requires at least one MIDI input device to function.");
                });
                TweakerRoot.Instance?.ResumeMidiListening();
                // Undoes the load done above, so a failed enable leaves the current slot empty.
                _slots[_currentSlotIndex].UnloadFile();
                return false;
            }

            // Set before the remaining steps because UpdateRegionBoundaries returns without work
            // unless sampler mode is enabled or the sampler panel is open.
            _isEnabled = true;

            UpdateAudioParameters();

            // Only pause playback if NOT entering via ShiftClick.
            if (!_enteringViaShiftClick)
            {
                SoundPlayer.Instance.Pause();
            }
            _enteringViaShiftClick = false;

            // With neither a visible trigger marker nor a yellow range, the trigger marker is
            // shown at the left edge. A margin of -11.75 is the marker's pixel-0 position, as
            // StartPlayheadAnimation adds 11.75 back, and _PausePos 0 puts the trigger at byte 0.
            // The start and end markers are hidden in every case. This runs later on the UI
            // thread, while the steps below continue on this thread.
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                var wfVM = WaveformViewModel.Instance;
                if (wfVM != null)
                {
                    bool hasYellowRange = wfVM._rangeStart >= 0 && wfVM._rangeEnd > wfVM._rangeStart;
                    if (!wfVM.mrkTriggerVisible && !hasYellowRange)
                    {
                        wfVM.mrkTriggerVisible = true;
                        wfVM.mrkTriggerMargin = new Thickness(-11.75, 0, 0, 0);
                        SoundPlayer.Instance._PausePos = 0;
                        Utils.DeepLogWrite($"{className}: Auto-placed trigger marker at position 0");
                    }
                    else if (hasYellowRange)
                    {
                        Utils.DeepLogWrite($"{className}: Yellow range exists, skipping auto-trigger placement");
                    }
                    else
                    {
                        Utils.DeepLogWrite($"{className}: Trigger marker already visible (user-placed), keeping current position");
                    }

                    wfVM.IsmrkStartVisible = false;
                    wfVM.IsmrkEndVisible = false;
                }
            });

            // Reads the trigger marker, range or zoom into the slot's playback fields, then builds
            // round-robin variations from the main waveform's CUE markers. Variations need the
            // slot's sample handle for its byte length, so they can only be built after
            // LoadCurrentSound has filled the slot.
            UpdateRegionBoundaries();
            LoadVariationsFromMarkers();
            // A TrigPositionBytes of 0 counts as no trigger in PlayNoteOnSlot, which lets its
            // round-robin branch run. A region set from a yellow range or zoom still wins over
            // round-robin.
            if (_slots[_currentSlotIndex].IsRoundRobinActive)
            {
                // RR mode: skip the auto-placed TRIG marker position, let round-robin cycle handle it
                _slots[_currentSlotIndex].TrigPositionBytes = 0;
                Dispatcher.UIThread.InvokeAsync(() =>
                {
                    var wfVM = WaveformViewModel.Instance;
                    if (wfVM != null)
                    {
                        wfVM.mrkTriggerVisible = false;
                        if (InfoStripViewModel.Instance != null)
                        {
                            InfoStripViewModel.Instance.RoundRobinDisplayText = _slots[_currentSlotIndex].VariationDisplayText;
                        }
                    }
                });
                Utils.DeepLogWrite($"{className}: RR active - hiding auto-placed TRIG marker");
            }

            Utils.DeepLogWrite($"{className}: Sampler Mode enabled with {_midiDevices.Count} MIDI devices");
            return true;
        }
        catch (Exception ex)
        {
            Utils.LogWrite(LogEventType.Error, $"{className}: Failed to enable Sampler Mode\n{ex.ToString()}");
            // A failure after _isEnabled was set is unwound through DisableSamplerMode. A failure
            // before that point finds _isEnabled false, and DisableSamplerMode returns at once.
            DisableSamplerMode();
            return false;
        }
    }

    /// <summary>
    /// Does nothing unless sampler mode is on. Active notes are stopped first so no stream keeps
    /// playing from a sample about to be unloaded.
    /// </summary>
    public void DisableSamplerMode(bool preserveTweakerSlots = false)
    {
        if (!_isEnabled)
            return;

        try
        {
            Utils.DeepLogWrite($"{className}: Disabling Sampler Mode (preserveTweakerSlots={preserveTweakerSlots})");

            StopAllNotes();

            bool tweakerHasSlots = false;
            // Only slots 1 to 7 are checked; slot 0 belongs to trigger mode and is unloaded either
            // way.
            if (preserveTweakerSlots)
            {
                for (int i = 1; i < NUM_SLOTS; i++)
                {
                    if (!string.IsNullOrEmpty(_slots[i].FilePath))
                    {
                        tweakerHasSlots = true;
                        break;
                    }
                }
                Utils.DeepLogWrite($"{className}: Tweaker has loaded slots: {tweakerHasSlots}");
            }

            // Preserving path: only slot 0 is unloaded and MIDI listening is handed back to
            // TweakerRoot. The MIDI devices opened here stay open, _isEnabled stays true, and
            // slots 1 to 7 keep their samples.
            if (preserveTweakerSlots && tweakerHasSlots)
            {
                _slots[0].UnloadFile();
                Utils.DeepLogWrite($"{className}: Only unloaded slot 0, preserving Tweaker slots");
                TweakerRoot.Instance?.ResumeMidiListening();
            }
            else
            {
                // Full path: every device opened by InitializeMidiDevices is stopped and freed,
                // all eight slots are unloaded and _isEnabled goes false. TweakerRoot is not
                // resumed here.
                foreach (int deviceId in _midiDevices)
                {
                    NativeMidiInput.Stop(deviceId);
                    NativeMidiInput.Free(deviceId);
                }
                _midiDevices.Clear();

                foreach (var slot in _slots)
                {
                    slot.UnloadFile();
                }

                _isEnabled = false;

                Utils.DeepLogWrite($"{className}: Sampler Mode fully disabled - all samples unloaded, TweakerRoot MIDI stays suspended");
            }
        }
        catch (Exception ex)
        {
            Utils.LogWrite(LogEventType.Error, $"{className}: Error disabling Sampler Mode\n{ex.ToString()}");
        }
    }

    /// <summary>
    /// Unlike DisableSamplerMode, this closes this service's MIDI devices unconditionally yet keeps
    /// slots 1 to 7 loaded. It leaves their notes and the value of _isEnabled untouched. Slot 0's
    /// active-note list is cleared before its file is unloaded.
    /// </summary>
    public void ExitTriggerModePreservingTweaker()
    {
        try
        {
            Utils.DeepLogWrite($"{className}: Exiting Trigger Mode - preserving Tweaker slots");

            _slots[0].ClearActiveNotes();

            foreach (int deviceId in _midiDevices)
            {
                NativeMidiInput.Stop(deviceId);
                NativeMidiInput.Free(deviceId);
            }
            _midiDevices.Clear();

            Utils.DeepLogWrite($"{className}: Freed SamplerService MIDI devices");

            _slots[0].UnloadFile();

            Utils.DeepLogWrite($"{className}: Unloaded slot 0 only, Tweaker slots preserved");
        }
        catch (Exception ex)
        {
            Utils.LogWrite(LogEventType.Error, $"{className}: Error in ExitTriggerModePreservingTweaker\n{ex.ToString()}");
        }
    }

    /// <summary>
    /// Opens every MIDI input with the passive callback, so that a first note can switch the app
    /// into trigger mode. It does nothing while already listening or while sampler mode is on. A
    /// device that opens but fails to start is freed again. The listener counts as active only when
    /// at least one device started.
    /// </summary>
    private void StartPassiveMidiListener()
    {
        if (_passiveListenerActive || _isEnabled)
            return;

        try
        {
            Utils.DeepLogWrite($"{className}: Starting passive MIDI listener");

            int devicesStarted = 0;
            int deviceCount = NativeMidiInput.GetDeviceCount();

            for (int i = 0; i < deviceCount; i++)
            {
                if (NativeMidiInput.Init(i, _passiveMidiCallback!))
                {
                    if (NativeMidiInput.Start(i))
                    {
                        _passiveMidiDevices.Add(i);
                        devicesStarted++;
                    }
                    else
                    {
                        NativeMidiInput.Free(i);
                    }
                }
            }

            _passiveListenerActive = devicesStarted > 0;
            Utils.DeepLogWrite($"{className}: Passive MIDI listener started with {devicesStarted} devices");
        }
        catch (Exception ex)
        {
            Utils.DeepLogWrite($"{className}: Error starting passive MIDI listener: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns without work when the listener never started. Otherwise it stops and frees each
    /// passive device and marks the listener inactive so it can be started again.
    /// </summary>
    private void StopPassiveMidiListener()
    {
        if (!_passiveListenerActive)
            return;

        try
        {
            Utils.DeepLogWrite($"{className}: Stopping passive MIDI listener");

            foreach (int deviceId in _passiveMidiDevices)
            {
                NativeMidiInput.Stop(deviceId);
                NativeMidiInput.Free(deviceId);
            }
            _passiveMidiDevices.Clear();
            _passiveListenerActive = false;

            Utils.DeepLogWrite($"{className}: Passive MIDI listener stopped");
        }
        catch (Exception ex)
        {
            Utils.DeepLogWrite($"{className}: Error stopping passive MIDI listener: {ex.Message}");
        }
    }

    /// <summary>
    /// On the first note-on from any device, this pauses main playback, sets IsTriggerMode on the
    /// UI thread and closes the passive devices. That note itself is not played. Every other
    /// message is ignored, and exceptions are only logged so none escapes into the native callback.
    /// </summary>
    private void OnPassiveMidiMessage(int device, byte[] midiData, int length)
    {
        try
        {
            if (length < 1 || midiData == null)
                return;

            bassmidi.ParseMidiMessage(midiData, out byte status, out byte data1, out byte data2);

            if (bassmidi.IsNoteOn(status, data2))
            {
                Utils.DeepLogWrite($"{className}: Passive listener detected MIDI note - auto-enabling sampler mode");

                SoundPlayer.Instance.Pause();

                Dispatcher.UIThread.InvokeAsync(() =>
                {
                    InfoStripViewModel.Instance.IsTriggerMode = true;
                });

                StopPassiveMidiListener();
            }
        }
        catch (Exception ex)
        {
            Utils.DeepLogWrite($"{className}: Error in passive MIDI callback: {ex.Message}");
        }
    }

    /// <summary>
    /// Tries every input index reported by NativeMidiInput. A device that opens but will not start
    /// is freed at once, so no half-open device is left behind. Each running index is kept in
    /// _midiDevices for the later Stop and Free calls. Returns true when at least one device is
    /// running.
    /// </summary>
    private bool InitializeMidiDevices()
    {
        int devicesStarted = 0;
        int deviceCount = NativeMidiInput.GetDeviceCount();

        Utils.DeepLogWrite($"{className}: Found {deviceCount} MIDI input devices");

        for (int i = 0; i < deviceCount; i++)
        {
            string deviceName = NativeMidiInput.GetDeviceName(i);
            Utils.DeepLogWrite($"{className}: Found MIDI device {i}: {deviceName}");

            if (NativeMidiInput.Init(i, _midiCallback!))
            {
                if (NativeMidiInput.Start(i))
                {
                    _midiDevices.Add(i);
                    devicesStarted++;
                    Utils.DeepLogWrite($"{className}: Initialized MIDI device {i}: {deviceName}");
                }
                else
                {
                    Utils.DeepLogWrite($"{className}: Failed to start MIDI device {i}");
                    NativeMidiInput.Free(i);
                }
            }
            else
            {
                Utils.DeepLogWrite($"{className}: Failed to initialize MIDI device {i}");
            }
        }

        Utils.DeepLogWrite($"{className}: Total MIDI devices initialized: {devicesStarted}");
        return devicesStarted > 0;
    }

    /// <summary>
    /// Chooses which part of the current file goes into the current slot, using the same priority
    /// as UpdateRegionBoundaries. A visible trigger marker loads from _PausePos to the file end.
    /// Otherwise a yellow range is used, then the zoomed region, and failing all three the whole
    /// file, passed as -1 and -1. A missing file or any exception returns false.
    /// </summary>
    private bool LoadCurrentSound()
    {
        try
        {
            string? filePath = GetCurrentSoundFilePath();
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                Utils.DeepLogWrite($"{className}: No valid sound file to load");
                return false;
            }

            var wfViewModel = WaveformViewModel.Instance;

            if (wfViewModel != null && wfViewModel.mrkTriggerVisible && SoundPlayer.Instance._PausePos >= 0)
            {
                Utils.DeepLogWrite($"{className}: Loading sound with trigger marker - Start:{SoundPlayer.Instance._PausePos} End:file-end");
                return LoadSound(filePath, SoundPlayer.Instance._PausePos, -1);
            }
            else if (wfViewModel != null && wfViewModel._rangeStart >= 0 && wfViewModel._rangeEnd > wfViewModel._rangeStart)
            {
                Utils.DeepLogWrite($"{className}: Loading sound with yellow range - Start:{wfViewModel._rangeStart} End:{wfViewModel._rangeEnd}");
                return LoadSound(filePath, wfViewModel._rangeStart, wfViewModel._rangeEnd);
            }
            else if (wfViewModel != null && wfViewModel._zoomed && wfViewModel._zoomStartBytes >= 0 && wfViewModel._zoomEndBytes > wfViewModel._zoomStartBytes)
            {
                Utils.DeepLogWrite($"{className}: Loading sound with zoom region - Start:{wfViewModel._zoomStartBytes} End:{wfViewModel._zoomEndBytes}");
                return LoadSound(filePath, wfViewModel._zoomStartBytes, wfViewModel._zoomEndBytes);
            }
            else
            {
                Utils.DeepLogWrite($"{className}: Loading full sound file");
                return LoadSound(filePath, -1, -1);
            }
        }
        catch (Exception ex)
        {
            Utils.LogWrite(LogEventType.Error, $"{className}: Error loading sound\n{ex.ToString()}");
            return false;
        }
    }

    public bool LoadSound(string filePath, long startBytes = -1, long endBytes = -1)
    {
        return LoadSoundIntoSlot(_currentSlotIndex, filePath, startBytes, endBytes);
    }

    /// <summary>
    /// Opens a temporary decode-only stream just to read the file's sample rate and channel count,
    /// frees it, and hands file, format and region to the slot's LoadFile. An index outside 0 to 7
    /// or a missing file returns false before anything is opened. The region counts only when end
    /// is greater than start, which is also the test PlayNoteOnSlot uses.
    /// </summary>
    public bool LoadSoundIntoSlot(int slotIndex, string filePath, long startBytes = -1, long endBytes = -1)
    {
        try
        {
            if (slotIndex < 0 || slotIndex >= NUM_SLOTS)
                return false;

            if (!File.Exists(filePath))
                return false;

            Utils.DeepLogWrite($"{className}: Loading sound into slot {slotIndex}: {Path.GetFileName(filePath)}");

            int tempStream = Bass.BASS_StreamCreateFile(filePath, 0, 0, BASSFlag.BASS_STREAM_DECODE);
            if (tempStream == 0)
            {
                Utils.LogWrite(LogEventType.Error, $"{className}: Failed to create temp stream: {Bass.BASS_ErrorGetCode()}");
                return false;
            }

            BASS_CHANNELINFO info = Bass.BASS_ChannelGetInfo(tempStream);
            int sampleRate = info.freq;
            int channels = info.chans;

            Bass.BASS_StreamFree(tempStream);

            _slots[slotIndex].LoadFile(filePath, sampleRate, channels, startBytes, endBytes);

            if (startBytes >= 0 && endBytes > startBytes)
            {
                Utils.DeepLogWrite($"{className}: Sound loaded into slot {slotIndex} - {sampleRate}Hz, {channels}ch, region {startBytes}-{endBytes}");
            }
            else
            {
                Utils.DeepLogWrite($"{className}: Sound loaded into slot {slotIndex} - {sampleRate}Hz, {channels}ch");
            }
            return true;
        }
        catch (Exception ex)
        {
            Utils.LogWrite(LogEventType.Error, $"{className}: Error loading sound into slot {slotIndex}\n{ex.ToString()}");
            return false;
        }
    }

    /// <summary>
    /// Prefers the CloudPack temp file when it exists on disk, otherwise uses the first selected
    /// sound in the results list. A selected sound whose path starts with http falls back to the
    /// temp file again when that file exists. An empty string means nothing usable, which
    /// LoadCurrentSound treats as failure.
    /// </summary>
    private string GetCurrentSoundFilePath()
    {
        try
        {
            var vm = MainWindowViewModel.Instance;

            if (vm != null && !string.IsNullOrEmpty(vm.cloudTempFullPath) && File.Exists(vm.cloudTempFullPath))
            {
                Utils.DeepLogWrite($"{className}: Using CloudPack temp path: {vm.cloudTempFullPath}");
                return vm.cloudTempFullPath;
            }

            var selectedSounds = elvezo.ViewModels.Documents.ResultsViewModel.Instance?.SelectedSounds;
            if (selectedSounds != null && selectedSounds.Count > 0)
            {
                var sound = selectedSounds[0];
                if (sound != null)
                {
                    var fullPath = sound.GetFullPath();

                    if (fullPath.StartsWith("http") && vm != null && !string.IsNullOrEmpty(vm.cloudTempFullPath) && File.Exists(vm.cloudTempFullPath))
                    {
                        Utils.DeepLogWrite($"{className}: CloudPack file using cached path: {vm.cloudTempFullPath}");
                        return vm.cloudTempFullPath;
                    }

                    return fullPath;
                }
            }
        }
        catch (Exception ex)
        {
            Utils.DeepLogWrite($"{className}: Error getting current sound path: {ex.Message}");
        }
        return string.Empty;
    }

    /// <summary>
    /// Builds round-robin variations for the current slot from the main waveform's CUE markers,
    /// meaning markers with SampleCount 0 sorted by position. Each marker gives a start byte. The
    /// next marker, or the sample end for the last one, gives its end. The list is cleared first,
    /// so fewer than two markers, no sample or no waveform length leaves the slot with no
    /// variations.
    /// </summary>
    public void LoadVariationsFromMarkers()
    {
        try
        {
            var slot = _slots[_currentSlotIndex];
            slot.ClearVariations();

            if (MyWaveForm.Instance?.ListMarker == null)
                return;

            var cueMarkers = MyWaveForm.Instance.ListMarker
                .Where(m => m.SampleCount == 0)
                .OrderBy(m => m.SamplePosition)
                .ToList();

            if (cueMarkers.Count < 2)
            {
                Utils.DeepLogWrite($"{className}: {cueMarkers.Count} CUE marker(s) found - round-robin requires 2+, skipping");
                return;
            }

            if (slot.SampleHandle == 0)
                return;

            BASS_SAMPLE? sampleInfo = Bass.BASS_SampleGetInfo(slot.SampleHandle);
            if (sampleInfo == null)
                return;

            long sampleLengthBytes = sampleInfo.length;
            long totalSamples = MyWaveForm.Instance.TotalSampleCount;
            double channelLength = MyWaveForm.Instance.ChannelLength;

            if (totalSamples <= 0 || channelLength <= 0)
                return;

            for (int i = 0; i < cueMarkers.Count; i++)
            {
                // Positions scale by SamplePosition / TotalSampleCount. With 1,000,000 samples on
                // the waveform and a 4,000,000-byte sample, a marker at 250,000 maps to byte
                // 1,000,000. Starts are clamped to length - 1 so a marker at the very end still
                // names a real byte, while ends may equal the length.
                long position = (long)((double)cueMarkers[i].SamplePosition / totalSamples * sampleLengthBytes);
                position = Math.Clamp(position, 0, sampleLengthBytes - 1);
                slot.VariationPositions.Add(position);

                if (i < cueMarkers.Count - 1)
                {
                    long nextPosition = (long)((double)cueMarkers[i + 1].SamplePosition / totalSamples * sampleLengthBytes);
                    nextPosition = Math.Clamp(nextPosition, 0, sampleLengthBytes);
                    slot.VariationEndPositions.Add(nextPosition);
                }
                else
                {
                    slot.VariationEndPositions.Add(sampleLengthBytes);
                }
            }

            Utils.DeepLogWrite($"{className}: Loaded {slot.VariationPositions.Count} round-robin variations from CUE markers");
        }
        catch (Exception ex)
        {
            Utils.DeepLogWrite($"{className}: Error loading variations from markers: {ex.Message}");
        }
    }

    /// <summary>
    /// Same variation layout as LoadVariationsFromMarkers, but it reads CUE markers straight from a
    /// WAV file and works for any slot. It also stores the sample's byte length in
    /// SampleLengthBytes, which the round-robin UI uses to turn byte offsets into fractions. A
    /// non-WAV file leaves the slot with no variations.
    /// </summary>
    public void LoadVariationsFromFileMarkers(int slotIndex, string filePath)
    {
        try
        {
            if (slotIndex < 0 || slotIndex >= NUM_SLOTS)
                return;

            var slot = _slots[slotIndex];
            slot.ClearVariations();

            if (string.IsNullOrEmpty(filePath) || !Utils.isWaveFile(Path.GetFileName(filePath)))
                return;

            List<MarkerClass.MarkerStruct>? allMarkers = MarkerClass.LoadMarkerInfo(filePath);
            if (allMarkers == null)
                return;

            var cueMarkers = allMarkers
                .Where(m => m.SampleCount == 0)
                .OrderBy(m => m.SamplePosition)
                .ToList();

            if (cueMarkers.Count < 2)
            {
                Utils.DeepLogWrite($"{className}: Slot {slotIndex} - {cueMarkers.Count} CUE marker(s) in file - round-robin requires 2+");
                return;
            }

            if (slot.SampleHandle == 0)
                return;

            BASS_SAMPLE? sampleInfo = Bass.BASS_SampleGetInfo(slot.SampleHandle);
            if (sampleInfo == null)
                return;

            long sampleLengthBytes = sampleInfo.length;
            slot.SampleLengthBytes = sampleLengthBytes;

            // Marker positions here are in frames of two bytes per channel. A stereo
            // 1,764,000-byte sample has 441,000 frames, so a marker at frame 220,500 maps to byte
            // 882,000.
            int bytesPerFrame = slot.Channels * 2;
            long totalFrames = sampleLengthBytes / bytesPerFrame;

            for (int i = 0; i < cueMarkers.Count; i++)
            {
                long position = (long)((double)cueMarkers[i].SamplePosition / totalFrames * sampleLengthBytes);
                position = Math.Clamp(position, 0, sampleLengthBytes - 1);
                slot.VariationPositions.Add(position);

                if (i < cueMarkers.Count - 1)
                {
                    long nextPosition = (long)((double)cueMarkers[i + 1].SamplePosition / totalFrames * sampleLengthBytes);
                    nextPosition = Math.Clamp(nextPosition, 0, sampleLengthBytes);
                    slot.VariationEndPositions.Add(nextPosition);
                }
                else
                {
                    slot.VariationEndPositions.Add(sampleLengthBytes);
                }
            }

            Utils.DeepLogWrite($"{className}: Slot {slotIndex} - Loaded {slot.VariationPositions.Count} round-robin variations from file CUE markers");
        }
        catch (Exception ex)
        {
            Utils.DeepLogWrite($"{className}: Error loading variations from file markers for slot {slotIndex}: {ex.Message}");
        }
    }

    /// <summary>
    /// Runs on the MIDI input callback thread. Messages are dropped early when no slot is enabled
    /// with a sample and the Tweaker has nothing loaded. Otherwise a note-on goes to PlayNote with
    /// the velocity floor applied, a note-off goes to StopNote, and every other message type is
    /// ignored. Exceptions are only logged, so none escapes into native code.
    /// </summary>
    private void OnMidiMessage(int device, byte[] midiData, int length)
    {
        try
        {
            if (length < 1 || midiData == null)
                return;

            bool anySlotEnabled = false;
            for (int i = 0; i < NUM_SLOTS; i++)
            {
                if (_slots[i].IsEnabled && _slots[i].SampleHandle != 0)
                {
                    anySlotEnabled = true;
                    break;
                }
            }

            bool tweakerHasSlots = TweakerRoot.Instance?.HasAnySampleLoaded ?? false;

            if (!anySlotEnabled && !tweakerHasSlots)
                return;

            byte status, data1, data2;
            bassmidi.ParseMidiMessage(midiData, out status, out data1, out data2);

            if (bassmidi.IsNoteOn(status, data2))
            {
                int velocity = Math.Max((int)data2, MIN_VELOCITY);
                string dbg = className;
                Utils.DeepLogWrite(dbg + $": Note ON - note:{data1} vel:{data2}" + (velocity != data2 ? $" (remapped to {velocity})" : ""));
                PlayNote((int)data1, (byte)velocity);
            }
            else if (bassmidi.IsNoteOff(status, data2))
            {
                string dbg = className;
                Utils.DeepLogWrite(dbg + $": Note OFF - note:{data1}");
                StopNote((int)data1);
            }
        }
        catch (Exception ex)
        {
            Utils.DeepLogWrite($"{className}: Error in MIDI callback: {ex.Message}");
        }
    }

    /// <summary>
    /// Plays one slot directly, bypassing key ranges and trigger-mode filtering. Defaults are note
    /// 60 at velocity 100. A slot without a file path is refused. Unlike PlayNote, it does not
    /// reload a slot whose sample handle is 0.
    /// </summary>
    public void TriggerSlot(int slotIndex, int midiNote = 60, int velocity = 100)
    {
        if (slotIndex < 0 || slotIndex >= NUM_SLOTS)
            return;

        var targetSlot = _slots[slotIndex];
        if (targetSlot == null || string.IsNullOrEmpty(targetSlot.FilePath))
        {
            Utils.DeepLogWrite($"{className}: Slot {slotIndex} cannot be triggered (empty)");
            return;
        }

        PlayNoteOnSlot(targetSlot, midiNote, velocity);
    }

    /// <summary>
    /// Offers the note to every slot whose key range contains it, so overlapping ranges layer
    /// several slots on one key. In trigger mode only slot 0 is considered. A slot that has a file
    /// but a zero sample handle is reloaded once; if the handle is still 0 the slot is skipped.
    /// When nothing plays, every slot's state is logged to show why.
    /// </summary>
    public void PlayNote(int midiNote, int velocity)
    {
        bool isTriggerMode = InfoStripViewModel.Instance?.IsTriggerMode ?? false;
        bool anyNotePlayed = false;

        foreach (var slot in _slots)
        {
            if (isTriggerMode && slot.SlotIndex != 0)
                continue;

            if (!slot.IsNoteInRange(midiNote))
                continue;

            if (string.IsNullOrEmpty(slot.FilePath))
            {
                Utils.DeepLogWrite($"{className}: Slot {slot.SlotIndex} has no file loaded, skipping");
                continue;
            }

            if (slot.SampleHandle == 0)
            {
                Utils.DeepLogWrite($"{className}: Slot {slot.SlotIndex} has file '{slot.FileName}' but SampleHandle is 0 - reloading sample");
                LoadFileIntoSlot(slot.SlotIndex, slot.FilePath);
                if (slot.SampleHandle == 0)
                {
                    Utils.DeepLogWrite($"{className}: Slot {slot.SlotIndex} reload FAILED - still no valid handle");
                    continue;
                }
            }

            PlayNoteOnSlot(slot, midiNote, velocity);
            anyNotePlayed = true;
        }

        if (!anyNotePlayed)
        {
            Utils.DeepLogWrite($"{className}: Note {midiNote} not in any slot range or no files loaded. Slot states:");
            foreach (var slot in _slots)
            {
                Utils.DeepLogWrite($"{className}:   Slot {slot.SlotIndex}: Enabled={slot.IsEnabled}, Range={slot.MidiNoteLow}-{slot.MidiNoteHigh}, File={slot.FileName}, Handle={slot.SampleHandle}");
            }
        }
    }

    /// <summary>
    /// Converts a byte offset on the main player's first stream into the matching offset on a
    /// sample channel by way of seconds, so the offset holds across different rates or channel
    /// counts. Any failure returns the input unchanged. Example: 88,200 bytes on a 44.1 kHz stereo
    /// 16-bit stream is 0.5 s, which is 48,000 bytes on a 48 kHz mono 16-bit channel.
    /// </summary>
    private long ConvertStreamBytesToSampleBytes(long streamBytes, int sampleChannel)
    {
        try
        {
            int soundStream = SoundPlayer.Instance.Streams[0];

            if (soundStream == 0)
            {
                Utils.DeepLogWrite($"{className}: ConvertStreamBytesToSampleBytes - Main stream not available, using original bytes");
                return streamBytes;
            }

            double timeSeconds = Bass.BASS_ChannelBytes2Seconds(soundStream, streamBytes);

            if (timeSeconds < 0)
            {
                Utils.DeepLogWrite($"{className}: ConvertStreamBytesToSampleBytes - Failed to convert {streamBytes} bytes to seconds");
                return streamBytes;
            }

            long sampleBytes = Bass.BASS_ChannelSeconds2Bytes(sampleChannel, timeSeconds);

            if (sampleBytes < 0)
            {
                Utils.DeepLogWrite($"{className}: ConvertStreamBytesToSampleBytes - Failed to convert {timeSeconds}s to sample bytes");
                return streamBytes;
            }

            return sampleBytes;
        }
        catch (Exception ex)
        {
            Utils.DeepLogWrite($"{className}: ConvertStreamBytesToSampleBytes error: {ex.Message}");
            return streamBytes;
        }
    }

    /// <summary>
    /// Core note-on. Each note gets its own decoding stream cut from the slot's sample, so notes on
    /// one slot play independently. The steps run in order: gate on mute, solo and the per-slot
    /// limit; create the stream, wrapped in a reverse-capable stream for modes 2 to 5; choose the
    /// start and end bytes; set direction and position; install region syncs; set pitch, filters,
    /// pan and volume; add the stream to the VST mixer; install the end-of-stream sync. The note is
    /// recorded only last.
    /// </summary>
    private void PlayNoteOnSlot(SamplerSlot targetSlot, int midiNote, int velocity)
    {
        if (targetSlot.IsMuted)
        {
            Utils.DeepLogWrite($"{className}: Slot {targetSlot.SlotIndex} is muted, ignoring note");
            return;
        }

        // A muted slot stays silent even when soloed, because mute is checked first. While any
        // slot is soloed, only soloed slots sound.
        bool anySlotSoloed = false;
        for (int i = 0; i < NUM_SLOTS; i++)
        {
            if (_slots[i].IsSolo)
            {
                anySlotSoloed = true;
                break;
            }
        }

        if (anySlotSoloed && !targetSlot.IsSolo)
        {
            Utils.DeepLogWrite($"{className}: Slot {targetSlot.SlotIndex} is not soloed (other slot is solo), ignoring note");
            return;
        }

        // At most eight sounding notes per slot. A ninth is ignored rather than stealing an older
        // voice, and release fades do not count toward the limit.
        if (targetSlot.GetActiveNotes().Count >= 8)
        {
            Utils.DeepLogWrite($"{className}: Slot {targetSlot.SlotIndex} polyphony limit reached, ignoring note");
            return;
        }

        try
        {
            TriggerMidiActivity();

            // A decoding stream made from the sample can be fed into a mixer, which a plain sample
            // channel cannot. A new one is made for every note.
            int channel = Bass.BASS_SampleGetChannel(targetSlot.SampleHandle, BASSFlag.BASS_STREAM_DECODE | BASSFlag.BASS_SAMCHAN_STREAM);
            if (channel == 0)
            {
                Utils.DeepLogWrite($"{className}: Failed to get sample channel: {Bass.BASS_ErrorGetCode()}");
                return;
            }

            // Modes as the callbacks below treat them: 1 loops forward, 2 plays once in reverse, 3
            // ping-pongs starting forward, 4 loops in reverse, 5 ping-pongs starting in reverse.
            // Any other value plays once forward. Modes 2 to 5 need a reverse-capable stream, and
            // at most four of those may live at once. A note over that limit is dropped and its
            // plain stream freed.
            int playbackMode = targetSlot.PlaybackMode;

            // For reverse/pingpong modes, create a reverse-capable stream
            if (playbackMode == 2 || playbackMode == 3 || playbackMode == 4 || playbackMode == 5)
            {
                // Rate limiting: check concurrent reverse stream count
                if (_activeReverseStreamCount >= MAX_CONCURRENT_REVERSE_STREAMS)
                {
                    Utils.DeepLogWrite($"{className}: Max concurrent reverse streams ({MAX_CONCURRENT_REVERSE_STREAMS}) reached, skipping note");
                    Bass.BASS_StreamFree(channel);
                    return;
                }

                int reverseChannel;
                // BASS_FX_FREESOURCE makes freeing the reverse stream also free the stream it
                // wraps, so later cleanup only needs the single handle kept in channel.
                lock (_bassFxLock)
                {
                    reverseChannel = BassFx.BASS_FX_ReverseCreate(channel,
                        0.1f,
                        BASSFlag.BASS_STREAM_DECODE | BASSFlag.BASS_FX_FREESOURCE);
                }

                if (reverseChannel == 0)
                {
                    Utils.DeepLogWrite($"{className}: Failed to create reverse stream: {Bass.BASS_ErrorGetCode()}");
                    Bass.BASS_StreamFree(channel);
                    return;
                }

                // Replace channel with reverse-capable stream
                channel = reverseChannel;

                // Track reverse stream
                Interlocked.Increment(ref _activeReverseStreamCount);
                // The stream is counted as soon as it exists. StopNote, StopAllNotes and
                // ProcessDeferredCleanup give the slot back through CleanupReverseStreamTracking
                // when they free it.
                lock (_reverseStreamChannels)
                {
                    _reverseStreamChannels.Add(channel);
                }

                Utils.DeepLogWrite($"{className}: Created reverse-capable stream for mode {playbackMode} (active: {_activeReverseStreamCount}/{MAX_CONCURRENT_REVERSE_STREAMS})");
            }

            // Start and end default to the whole stream. A slot region, set from a yellow range or
            // zoom, wins first; a TRIG marker comes next and moves only the start; round-robin
            // comes last. A region needs end greater than start, and -1 marks it unset, while a
            // TrigPositionBytes of 0 counts as no trigger.
            long fullChannelLength = Bass.BASS_ChannelGetLength(channel);
            long regionStart = 0;
            long regionEnd = fullChannelLength;
            bool hasRegion = false;

            if (targetSlot.RegionStartBytes >= 0 && targetSlot.RegionEndBytes > targetSlot.RegionStartBytes)
            {
                regionStart = targetSlot.RegionStartBytes;
                regionEnd = targetSlot.RegionEndBytes;
                hasRegion = true;
                Utils.DeepLogWrite($"{className}: Region detected: {regionStart} to {regionEnd} bytes (total: {fullChannelLength})");
            }
            else if (targetSlot.TrigPositionBytes > 0)
            {
                regionStart = targetSlot.TrigPositionBytes;
                Utils.DeepLogWrite($"{className}: TRIG marker at {regionStart} bytes");
            }
            else if (targetSlot.IsRoundRobinActive)
            {
                // GetNextVariation advances the slot's cycle and returns start and end bytes. An
                // end of 0 or less keeps the stream end, so only the start moves and no region
                // syncs are installed.
                var variation = targetSlot.GetNextVariation();
                long varStart = variation.Item1;
                long varEnd = variation.Item2;
                regionStart = varStart;
                if (varEnd > 0)
                {
                    regionEnd = varEnd;
                    hasRegion = true;
                }
                string displayText = targetSlot.VariationDisplayText;
                Utils.DeepLogWrite($"{className}: Round-robin {displayText}: start={varStart}, end={varEnd}");

                // Copied into locals before posting, so the UI shows this note's variation even if
                // later notes advance the cycle before the lambda runs. Fractions use
                // SampleLengthBytes when set, otherwise the stream length. A variation from byte
                // 441,000 to 882,000 of 1,764,000 shows as 0.25 to 0.5.
                int rrSlotIdx = targetSlot.SlotIndex;
                int rrVarCount = targetSlot.VariationPositions.Count;
                long rrStartForUI = varStart;
                long rrEndForUI = varEnd;
                long rrChannelLen = targetSlot.SampleLengthBytes > 0 ? targetSlot.SampleLengthBytes : fullChannelLength;
                Dispatcher.UIThread.InvokeAsync(() =>
                {
                    var infoStrip = InfoStripViewModel.Instance;
                    bool isTriggerMode = infoStrip?.IsTriggerMode ?? false;
                    var tweakerRoot = TweakerRoot.Instance;
                    if (tweakerRoot?.Children != null && rrSlotIdx < tweakerRoot.Children.Count)
                    {
                        var slotItem = tweakerRoot.Children[rrSlotIdx] as TweakerSlotItem;
                        if (slotItem != null)
                        {
                            slotItem.RoundRobinDisplayText = displayText;
                            if (rrChannelLen > 0)
                            {
                                slotItem.RRRegionStart = (double)rrStartForUI / rrChannelLen;
                                slotItem.RRRegionEnd = (double)rrEndForUI / rrChannelLen;
                                slotItem.HasRRRegion = true;
                            }
                        }
                    }
                    if (isTriggerMode)
                    {
                        if (infoStrip != null)
                        {
                            infoStrip.RoundRobinDisplayText = displayText;
                        }
                        var wfVM = WaveformViewModel.Instance;
                        if (wfVM != null)
                        {
                            wfVM.HighlightRoundRobinRegion(rrStartForUI, rrEndForUI, rrChannelLen);
                        }
                    }
                });
            }

            // Modes 2 and 4 start at the region end, or else at the TRIG or variation start, or
            // else at the last byte, and play toward the beginning. A TRIG at 50,000 bytes with no
            // region plays bytes 50,000 down to 0.
            if (playbackMode == 2 || playbackMode == 4)
            {
                Bass.BASS_ChannelSetAttribute(channel, BASSAttribute.BASS_ATTRIB_REVERSE_DIR, -1f);
                long startPos = hasRegion ? regionEnd : (regionStart > 0 ? regionStart : fullChannelLength - 1);
                Bass.BASS_ChannelSetPosition(channel, startPos, BASSMode.BASS_POS_BYTE);
                Utils.DeepLogWrite($"{className}: Reverse mode ({playbackMode}) - starting from position {startPos} (hasRegion={hasRegion}, hasTrig={regionStart > 0})");
            }
            else if (playbackMode == 3)
            {
                // Mode 3 starts forward from the chosen start, so a TRIG or variation start
                // applies just as it does in forward mode.
                Bass.BASS_ChannelSetAttribute(channel, BASSAttribute.BASS_ATTRIB_REVERSE_DIR, 1f);
                Bass.BASS_ChannelSetPosition(channel, regionStart, BASSMode.BASS_POS_BYTE);
                Utils.DeepLogWrite($"{className}: PingPongForward mode - starting FORWARD from position {regionStart}");
            }
            else if (playbackMode == 5)
            {
                // Mode 5 uses the same starting point as reverse mode, and the syncs below later
                // turn it forward.
                Bass.BASS_ChannelSetAttribute(channel, BASSAttribute.BASS_ATTRIB_REVERSE_DIR, -1f);
                long endPos = hasRegion ? regionEnd : (regionStart > 0 ? regionStart : fullChannelLength - 1);
                Bass.BASS_ChannelSetPosition(channel, endPos, BASSMode.BASS_POS_BYTE);
                Utils.DeepLogWrite($"{className}: PingPongReverse mode - starting REVERSE from position {endPos} (hasRegion={hasRegion}, hasTrig={regionStart > 0})");
            }
            else
            {
                Bass.BASS_ChannelSetPosition(channel, regionStart, BASSMode.BASS_POS_BYTE);
                Utils.DeepLogWrite($"{className}: Forward mode - starting from position {regionStart}");
            }

            // With a region, position syncs are needed because the stream itself runs past the
            // region; the end sync is always set, and the start sync only for modes 2 to 5.
            if (hasRegion)
            {
                int regionSlotIdx = targetSlot.SlotIndex;
                int regionNoteNum = midiNote;

                if (targetSlot.IsRoundRobinActive)
                {
                    // For round-robin, the end sync moves 100 ms earlier, rounded down to whole
                    // frames, provided it stays past the start. At 44.1 kHz stereo that is 44,100
                    // × 2 × 2 × 0.1 = 17,640 bytes. A variation shorter than that keeps its full
                    // end.
                    long minBufferBytes = (long)(targetSlot.SampleRate * targetSlot.Channels * sizeof(short) * 0.1);
                    int bytesPerChannel = targetSlot.Channels * sizeof(short);
                    minBufferBytes = (minBufferBytes / bytesPerChannel) * bytesPerChannel;
                    if (regionEnd - minBufferBytes > regionStart)
                    {
                        regionEnd = regionEnd - minBufferBytes;
                    }
                }

                Utils.DeepLogWrite($"{className}: Setting up region sync at position {regionEnd} for slot {regionSlotIdx}, channel={channel}");

                // Runs on BASS's mixing thread (MIXTIME) when the stream reaches regionEnd. It
                // reads the slot's current PlaybackMode rather than the mode at note-on, so a mode
                // change reaches notes already sounding. For modes 2 to 5 it acts only while
                // playing forward; a reversed stream is left to the start sync.
                SYNCPROC regionEndCallback = (handle, ch, data, user) =>
                {
                    try
                    {
                        Utils.DeepLogWrite($"{className}: Region END sync fired for slot {regionSlotIdx}");

                        var slot = _slots[regionSlotIdx];
                        int region_playbackMode = slot.PlaybackMode;

                        // For reverse/pingpong modes, check playback direction
                        // Only act if playing forward (position moving toward end)
                        // If playing backwards (position moving toward start), ignore this sync
                        if (region_playbackMode == 2 || region_playbackMode == 3 || region_playbackMode == 4 || region_playbackMode == 5)
                        {
                            float playbackRate = 0;
                            Bass.BASS_ChannelGetAttribute(ch, BASSAttribute.BASS_ATTRIB_REVERSE_DIR, ref playbackRate);

                            // If playing backwards (negative direction), ignore FORWARD end sync
                            // Let the reverse region start sync handle it instead
                            if (playbackRate < 0)
                            {
                                Utils.DeepLogWrite($"{className}: Playing backwards, ignoring region end sync");
                                return;
                            }
                        }

                        // Mode 1 loops the region by jumping back to regionStart from within the
                        // callback, so the loop point is sample-accurate.
                        if (region_playbackMode == 1)
                        {
                            Bass.BASS_ChannelSetPosition(ch, regionStart, BASSMode.BASS_POS_BYTE);
                            Utils.DeepLogWrite($"{className}: Loop - restarting at region start {regionStart}");
                        }
                        else if (region_playbackMode == 3 || region_playbackMode == 5)
                        {
                            Bass.BASS_ChannelSetAttribute(ch, BASSAttribute.BASS_ATTRIB_REVERSE_DIR, -1f);
                            Utils.DeepLogWrite($"{className}: PingPong ({region_playbackMode}) - reversing at region end");
                        }
                        else
                        {
                            slot.RemoveActiveNote(regionNoteNum);
                            slot.ActiveFilterFxHandles.TryRemove(ch, out _);
                            slot.ActiveLpfFxHandles.TryRemove(ch, out _);
                            slot.ActiveHpfFxHandles.TryRemove(ch, out _);
                            slot.ActiveBaseFrequencies.TryRemove(ch, out _);
                            QueueDeferredCleanup(ch);
                            Utils.DeepLogWrite($"{className}: OneShot region end - slot {regionSlotIdx} queued for cleanup");

                            Dispatcher.UIThread.Post(() =>
                            {
                                bool anyNotes = false;
                                bool anyRelease = false;
                                foreach (var s in _slots)
                                {
                                    if (s.GetActiveNotes().Count > 0) { anyNotes = true; break; }
                                    if (s.IsInReleasePhase) anyRelease = true;
                                }
                                if (!anyNotes && !anyRelease)
                                {
                                    StopPlayheadAnimation();
                                }
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        Utils.DeepLogWrite($"{className}: Error in region end sync: {ex.Message}");
                    }
                };

                // Pinned before BASS_ChannelSetSync, so the delegate cannot be collected while
                // BASS holds a pointer to it. CleanupSyncCallbacks releases it together with the
                // stream.
                StoreSyncCallback(channel, regionEndCallback);
                // A failed sync is only logged. The note still plays until the end-of-stream sync
                // or a note-off stops it.
                int endSyncHandle = Bass.BASS_ChannelSetSync(channel, BASSSync.BASS_SYNC_POS | BASSSync.BASS_SYNC_MIXTIME, regionEnd, regionEndCallback, IntPtr.Zero);
                if (endSyncHandle == 0)
                {
                    Utils.DeepLogWrite($"{className}: ERROR - Failed to set region END sync: {Bass.BASS_ErrorGetCode()}");
                }
                else
                {
                    Utils.DeepLogWrite($"{className}: Region END sync handle = {endSyncHandle}");
                }

                // Set up region START sync for reverse/pingpong modes
                if (playbackMode == 2 || playbackMode == 3 || playbackMode == 4 || playbackMode == 5)
                {
                    Utils.DeepLogWrite($"{className}: Setting up region START sync at position {regionStart} for reverse/pingpong");

                    // Fires at regionStart and acts only while the stream plays backwards. Mode 2
                    // ends the note the same way the end callback does, mode 4 jumps back to
                    // regionEnd to reverse again, and modes 3 and 5 turn forward.
                    SYNCPROC regionStartCallback = (handle, ch, data, user) =>
                    {
                        try
                        {
                            Utils.DeepLogWrite($"{className}: Region START sync fired for slot {regionSlotIdx}");

                            var slot = _slots[regionSlotIdx];
                            int region_playbackMode = slot.PlaybackMode;

                            // Only act if playing backwards (direction is negative)
                            float playbackRate = 0;
                            Bass.BASS_ChannelGetAttribute(ch, BASSAttribute.BASS_ATTRIB_REVERSE_DIR, ref playbackRate);

                            if (playbackRate >= 0)
                            {
                                // Playing forward, ignore this sync (shouldn't fire, but safety check)
                                Utils.DeepLogWrite($"{className}: Playing forward, ignoring region start sync");
                                return;
                            }

                            if (region_playbackMode == 2)
                            {
                                slot.RemoveActiveNote(regionNoteNum);
                                slot.ActiveFilterFxHandles.TryRemove(ch, out _);
                                slot.ActiveLpfFxHandles.TryRemove(ch, out _);
                                slot.ActiveHpfFxHandles.TryRemove(ch, out _);
                                slot.ActiveBaseFrequencies.TryRemove(ch, out _);
                                QueueDeferredCleanup(ch);
                                Utils.DeepLogWrite($"{className}: Reverse region start - slot {regionSlotIdx} queued for cleanup");

                                Dispatcher.UIThread.Post(() =>
                                {
                                    bool anyNotes = false;
                                    bool anyRelease = false;
                                    foreach (var s in _slots)
                                    {
                                        if (s.GetActiveNotes().Count > 0) { anyNotes = true; break; }
                                        if (s.IsInReleasePhase) anyRelease = true;
                                    }
                                    if (!anyNotes && !anyRelease)
                                    {
                                        StopPlayheadAnimation();
                                    }
                                });
                            }
                            else if (region_playbackMode == 4)
                            {
                                // ReverseLoop: jump back to region end and continue reversing
                                Bass.BASS_ChannelSetPosition(ch, regionEnd, BASSMode.BASS_POS_BYTE);
                                Utils.DeepLogWrite($"{className}: ReverseLoop - looping back to region end {regionEnd}");
                            }
                            else if (region_playbackMode == 3 || region_playbackMode == 5)
                            {
                                // PingPong: switch to forward
                                Bass.BASS_ChannelSetAttribute(ch, BASSAttribute.BASS_ATTRIB_REVERSE_DIR, 1f);
                                Utils.DeepLogWrite($"{className}: PingPong ({region_playbackMode}) - switching to forward at region start");
                            }
                        }
                        catch (Exception ex)
                        {
                            Utils.DeepLogWrite($"{className}: Error in region start sync: {ex.Message}");
                        }
                    };

                    StoreSyncCallback(channel, regionStartCallback);
                    int startSyncHandle = Bass.BASS_ChannelSetSync(channel, BASSSync.BASS_SYNC_POS | BASSSync.BASS_SYNC_MIXTIME, regionStart, regionStartCallback, IntPtr.Zero);
                    if (startSyncHandle == 0)
                    {
                        Utils.DeepLogWrite($"{className}: ERROR - Failed to set region START sync: {Bass.BASS_ErrorGetCode()}");
                    }
                    else
                    {
                        Utils.DeepLogWrite($"{className}: Region START sync handle = {startSyncHandle}");
                    }
                }
            }

            // Pitch follows the note's distance from the slot's RootNote by changing the playback
            // rate. Note 64 on root 60 is 4 semitones, and 2^(4/12) ≈ 1.26, so a 44,100 Hz sample
            // plays at about 55,562 Hz; an octave down halves it to 22,050 Hz. Length and speed
            // change with the pitch.
            float semitones = midiNote - targetSlot.RootNote;
            float rateMultiplier = (float)Math.Pow(2, semitones / 12.0);
            float targetRate = targetSlot.SampleRate * rateMultiplier;

            // In trigger mode the pitch slider mirrors the semitone offset, the MIDI playhead
            // replaces the normal playhead and main playback is paused. In every mode the playhead
            // timer is started, which does nothing if it already runs.
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                try
                {
                    var wfVM = WaveformViewModel.Instance;
                    var infoVM = InfoStripViewModel.Instance;
                    bool isSamplerMode = infoVM?.IsSamplerMode ?? false;
                    bool isTriggerMode = infoVM?.IsTriggerMode ?? false;

                    if (isTriggerMode)
                    {
                        var pitchVM = PitchSliderViewModel.Instance;
                        if (pitchVM == null || wfVM == null)
                        {
                            Utils.DeepLogWrite($"{className}: Cannot update UI - ViewModels not initialized");
                            return;
                        }

                        if (float.IsNaN(semitones) || float.IsInfinity(semitones))
                        {
                            Utils.DeepLogWrite($"{className}: Invalid semitones value: {semitones}");
                            return;
                        }

                        if (pitchVM.IsPitchSliderMode != null)
                        {
                            pitchVM.IsPitchSliderMode = null;
                        }

                        string sign = semitones >= 0 ? "+" : "";
                        pitchVM.txtTimeDisplay = $"{sign}{semitones:F0} semi";
                        pitchVM.UpdateSliderVisualOnly(semitones);

                        wfVM.mrkMidiPlayheadVisible = true;
                        wfVM.mrkMidiPlayheadColor = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromArgb(255, 205, 160, 160));

                        if (SoundPlayer.Instance.IsPlaying())
                        {
                            SoundPlayer.Instance.Pause();
                        }

                        wfVM.mrkPlayHeadVisible = false;
                    }

                    StartPlayheadAnimation();
                }
                catch (Exception ex)
                {
                    Utils.DeepLogWrite($"{className}: Error updating UI during note on: {ex.Message}");
                }
            });

            Bass.BASS_ChannelSetAttribute(channel, BASSAttribute.BASS_ATTRIB_FREQ, targetRate);

            Utils.DeepLogWrite($"{className}: === SLOT {targetSlot.SlotIndex} PARAMS ===");
            Utils.DeepLogWrite($"{className}:   Attack={targetSlot.AttackMs}ms Decay={targetSlot.DecayMs}ms Hold={targetSlot.HoldMs}ms Sustain={targetSlot.SustainPercent}% Release={targetSlot.ReleaseMs}ms");
            Utils.DeepLogWrite($"{className}:   LPF: Enabled={targetSlot.LowPassEnabled} Freq={targetSlot.LowPassFreqHz}Hz Reso={targetSlot.LowPassResonance}%");
            Utils.DeepLogWrite($"{className}:   HPF: Enabled={targetSlot.HighPassEnabled} Freq={targetSlot.HighPassFreqHz}Hz Reso={targetSlot.HighPassResonance}%");
            Utils.DeepLogWrite($"{className}:   FilterEnv: Enabled={targetSlot.FilterEnvelopeEnabled} Target={(targetSlot.FilterEnvelopeTargetIsLowPass ? "LPF" : "HPF")} Range={targetSlot.FilterEnvelopeRangeHz}Hz");
            Utils.DeepLogWrite($"{className}:   PitchEnv: Enabled={targetSlot.PitchEnvelopeEnabled} Range={targetSlot.PitchEnvelopeRangeSemitones}st");

            int lpfHandle = 0;
            int hpfHandle = 0;

            // Filter handles are stored per stream so UpdateSlotFilterParams can retune notes
            // already sounding. A zero handle, meaning no filter or a failed one, is not stored.
            if (targetSlot.LowPassEnabled)
            {
                lpfHandle = ApplyLowPassFilter(channel, targetSlot.LowPassFreqHz, targetSlot.LowPassResonance);
                if (lpfHandle != 0)
                {
                    targetSlot.ActiveLpfFxHandles[channel] = lpfHandle;
                }
                Utils.DeepLogWrite($"{className}:   LPF result: handle={lpfHandle}");
            }

            if (targetSlot.HighPassEnabled)
            {
                hpfHandle = ApplyHighPassFilter(channel, targetSlot.HighPassFreqHz, targetSlot.HighPassResonance);
                if (hpfHandle != 0)
                {
                    targetSlot.ActiveHpfFxHandles[channel] = hpfHandle;
                }
                Utils.DeepLogWrite($"{className}:   HPF result: handle={hpfHandle}");
            }

            if (targetSlot.FilterEnvelopeEnabled)
            {
                if (targetSlot.FilterEnvelopeTargetIsLowPass && lpfHandle == 0)
                {
                    lpfHandle = ApplyLowPassFilter(channel, 20000, 0);
                }
                if (!targetSlot.FilterEnvelopeTargetIsLowPass && hpfHandle == 0)
                {
                    hpfHandle = ApplyHighPassFilter(channel, 20, 0);
                }

                // The filter envelope drives whichever filter it targets. The handle is stored for
                // the playhead timer only when that filter exists on this stream.
                int envelopeFxHandle = targetSlot.FilterEnvelopeTargetIsLowPass ? lpfHandle : hpfHandle;
                if (envelopeFxHandle != 0)
                {
                    targetSlot.ActiveFilterFxHandles[channel] = envelopeFxHandle;
                    Utils.DeepLogWrite($"{className}:   FilterEnv FX handle stored: ch={channel} handle={envelopeFxHandle}");
                }
            }

            // The pitch envelope multiplies this note-on rate on every tick. Storing the base
            // keeps the bends from compounding and keeps each note's own key pitch.
            if (targetSlot.PitchEnvelopeEnabled)
            {
                targetSlot.ActiveBaseFrequencies[channel] = targetRate;
                Utils.DeepLogWrite($"{className}:   PitchEnv base freq stored: ch={channel} freq={targetRate}Hz");
            }

            // Velocity scales a curved slot volume. Velocity 100 at slot volume 1.0 gives 100/127
            // × 1.0 ≈ 0.79. The same velocity at slot volume 0.5 gives about 0.79 × 0.086 ≈ 0.068.
            float targetVolume = (velocity / 127.0f) * ConvertToLogarithmicVolume(targetSlot.Volume);
            Utils.DeepLogWrite($"{className}:   Volume: vel={velocity}/127={velocity/127.0f:F2} * slot={targetSlot.Volume:F2}(log={ConvertToLogarithmicVolume(targetSlot.Volume):F2}) = {targetVolume:F2}");

            Bass.BASS_ChannelSetAttribute(channel, BASSAttribute.BASS_ATTRIB_PAN, (float)targetSlot.Pan);

            // With an attack time, the stream starts silent and a background task ramps it toward
            // the target. The ramp runs alongside the rest of this method, so the MIDI thread is
            // not held for the attack's length.
            if (targetSlot.AttackMs > 0)
            {
                Bass.BASS_ChannelSetAttribute(channel, BASSAttribute.BASS_ATTRIB_VOL, 0.0f);
                Utils.DeepLogWrite($"{className}:   Starting Attack envelope: {targetSlot.AttackMs}ms to vol {targetVolume:F2}");
                _ = Task.Run(async () => await ApplyAttackEnvelope(channel, targetVolume, targetSlot.AttackMs, targetSlot.AttackCurve));
            }
            else
            {
                Bass.BASS_ChannelSetAttribute(channel, BASSAttribute.BASS_ATTRIB_VOL, targetVolume);
                Utils.DeepLogWrite($"{className}:   No Attack - volume set to {targetVolume:F2}");
            }

            // If either mixer is gone, BASS is reinitialized. When that works, every slot sample
            // is loaded again and this note is dropped, because its stream came from a sample made
            // before the reinit. When it fails, the stream is freed and the note dropped.
            int mixerVST = SoundPlayer.Instance.MixerVST;
            int mixer = SoundPlayer.Instance.Mixer;

            if (mixerVST == 0 || mixer == 0)
            {
                Utils.DeepLogWrite($"{className}: Mixer handles zero (MixerVST={mixerVST}, Mixer={mixer}) - reinitializing BASS");
                SoundPlayer.Instance.InitBASS();

                mixerVST = SoundPlayer.Instance.MixerVST;
                mixer = SoundPlayer.Instance.Mixer;
                if (mixerVST == 0 || mixer == 0)
                {
                    Utils.DeepLogWrite($"{className}: BASS reinit failed - still no valid mixers");
                    Bass.BASS_StreamFree(channel);
                    return;
                }
                ReloadAllSamples();
                Bass.BASS_StreamFree(channel);
                return;
            }

            BassMix.BASS_Mixer_StreamAddChannel(mixer, mixerVST,
                BASSFlag.BASS_MIXER_BUFFER | BASSFlag.BASS_MIXER_MATRIX | BASSFlag.BASS_MIXER_CHAN_NORAMPIN);

            // BASS_MIXER_BUFFER keeps recent data so the playhead timer can meter this stream with
            // BASS_Mixer_ChannelGetLevel. NORAMPIN stops the mixer from adding its own fade-in, so
            // the start level is the one set above.
            bool addSuccess = BassMix.BASS_Mixer_StreamAddChannel(mixerVST, channel,
                BASSFlag.BASS_MIXER_BUFFER | BASSFlag.BASS_MIXER_BUFFER | BASSFlag.BASS_MIXER_CHAN_NORAMPIN);

            if (!addSuccess)
            {
                BASSError err = Bass.BASS_ErrorGetCode();
                Utils.DeepLogWrite($"{className}: Failed to add sample channel to VST mixer: {err}");

                // A handle error means BASS lost its state, so it is rebuilt and the samples
                // reloaded for the next note. This note is still dropped.
                if (err == BASSError.BASS_ERROR_HANDLE)
                {
                    Utils.DeepLogWrite($"{className}: BASS_ERROR_HANDLE - reinitializing BASS");
                    SoundPlayer.Instance.InitBASS();
                    ReloadAllSamples();
                }

                Bass.BASS_StreamFree(channel);
                return;
            }

            // Plain copies for the end callback, so it does not hold on to targetSlot or to
            // variables that later notes would change.
            int slotIdx = targetSlot.SlotIndex;
            int noteNum = midiNote;
            long loopStartPos = regionStart;

            // Fires when the stream runs out (BASS_SYNC_END). The loop modes jump back instead of
            // ending: mode 1 to the note's start byte, mode 4 to the last byte, mode 3 turns to
            // reverse from the last byte, and mode 5 turns forward from the start byte. Every
            // other mode ends the note just as the region end callback does.
            SYNCPROC channelFinishedCallback = (handle, ch, data, user) =>
            {
                try
                {
                    var slot = _slots[slotIdx];
                    int playbackMode = slot.PlaybackMode;

                    Utils.DeepLogWrite($"{className}: END sync fired for slot {slotIdx}, mode {playbackMode}");

                    if (playbackMode == 1) // LOOP
                    {
                        Bass.BASS_ChannelSetPosition(ch, loopStartPos, BASSMode.BASS_POS_BYTE);
                        Utils.DeepLogWrite($"{className}: Loop - restarting slot {slotIdx} from position {loopStartPos}");
                    }
                    else if (playbackMode == 4) // ReverseLoop - loop back to end
                    {
                        Bass.BASS_ChannelSetPosition(ch, fullChannelLength - 1, BASSMode.BASS_POS_BYTE);
                        Utils.DeepLogWrite($"{className}: ReverseLoop - restarting slot {slotIdx} from end position");
                    }
                    else if (playbackMode == 3) // PingPongForward
                    {
                        Bass.BASS_ChannelSetAttribute(ch, BASSAttribute.BASS_ATTRIB_REVERSE_DIR, -1f);
                        Bass.BASS_ChannelSetPosition(ch, fullChannelLength - 1, BASSMode.BASS_POS_BYTE);
                        Utils.DeepLogWrite($"{className}: PingPongForward - reversing slot {slotIdx}");
                    }
                    else if (playbackMode == 5) // PingPongReverse
                    {
                        Bass.BASS_ChannelSetAttribute(ch, BASSAttribute.BASS_ATTRIB_REVERSE_DIR, 1f);
                        Bass.BASS_ChannelSetPosition(ch, loopStartPos, BASSMode.BASS_POS_BYTE);
                        Utils.DeepLogWrite($"{className}: PingPongReverse - switching to forward at slot {slotIdx}");
                    }
                    else // OneShot or Reverse - track active notes
                    {
                        slot.RemoveActiveNote(noteNum);
                        slot.ActiveFilterFxHandles.TryRemove(ch, out _);
                        slot.ActiveLpfFxHandles.TryRemove(ch, out _);
                        slot.ActiveHpfFxHandles.TryRemove(ch, out _);
                        slot.ActiveBaseFrequencies.TryRemove(ch, out _);

                        QueueDeferredCleanup(ch);

                        Utils.DeepLogWrite($"{className}: OneShot/Reverse ended - slot {slotIdx} note {noteNum} queued for cleanup");

                        // Check if all slots have no more notes and no notes in release phase - stop playhead if so
                        Dispatcher.UIThread.Post(() =>
                        {
                            bool anyNotes = false;
                            bool anyRelease = false;
                            foreach (var s in _slots)
                            {
                                if (s.GetActiveNotes().Count > 0)
                                {
                                    anyNotes = true;
                                    break;
                                }
                                if (s.IsInReleasePhase) anyRelease = true;
                            }
                            if (!anyNotes && !anyRelease)
                            {
                                StopPlayheadAnimation();
                            }
                        });
                    }
                }
                catch (Exception ex)
                {
                    Utils.DeepLogWrite($"{className}: Error in END sync callback: {ex.Message}");
                }
            };

            StoreSyncCallback(channel, channelFinishedCallback);
            Bass.BASS_ChannelSetSync(channel, BASSSync.BASS_SYNC_END, 0, channelFinishedCallback, IntPtr.Zero);

            // Without a region, a position sync turns a ping-pong around at its starting edge.
            // Mode 3 turns forward again when reversing back to its start byte. Mode 5 turns to
            // reverse when moving forward into the last byte. With a region, the region syncs
            // already handle both edges.
            if (targetSlot.PlaybackMode == 3 || targetSlot.PlaybackMode == 5)
            {
                if (!hasRegion)
                {
                    SYNCPROC bounceCallback = (handle, ch, data, user) =>
                    {
                        try
                        {
                            int bounceMode = _slots[slotIdx].PlaybackMode;
                            float playbackRate = 0;
                            Bass.BASS_ChannelGetAttribute(ch, BASSAttribute.BASS_ATTRIB_REVERSE_DIR, ref playbackRate);

                            if (bounceMode == 3 && playbackRate < 0)
                            {
                                Bass.BASS_ChannelSetAttribute(ch, BASSAttribute.BASS_ATTRIB_REVERSE_DIR, 1f);
                                Utils.DeepLogWrite($"{className}: PingPongForward - switching to forward at start position");
                            }
                            else if (bounceMode == 5 && playbackRate > 0)
                            {
                                Bass.BASS_ChannelSetAttribute(ch, BASSAttribute.BASS_ATTRIB_REVERSE_DIR, -1f);
                                Utils.DeepLogWrite($"{className}: PingPongReverse - switching to reverse at end position");
                            }
                        }
                        catch (Exception ex)
                        {
                            Utils.DeepLogWrite($"{className}: Error in PingPong bounce sync: {ex.Message}");
                        }
                    };

                    StoreSyncCallback(channel, bounceCallback);
                    long bouncePos = targetSlot.PlaybackMode == 3 ? loopStartPos : fullChannelLength - 1;
                    Bass.BASS_ChannelSetSync(channel, BASSSync.BASS_SYNC_POS | BASSSync.BASS_SYNC_MIXTIME, bouncePos, bounceCallback, IntPtr.Zero);
                    Utils.DeepLogWrite($"{className}: Set up PingPong bounce sync at position {bouncePos}");
                }
            }

            // Recorded last, so StopNote, the polyphony check and the timer only ever see notes
            // whose stream reached the mixer. NoteOnTimestamp is per slot, so a new note restarts
            // the envelopes and ADSR playhead of every note still sounding on that slot.
            targetSlot.AddActiveNote(midiNote, channel);
            targetSlot.SetNoteOnTimestamp(System.Diagnostics.Stopwatch.GetTimestamp());
        }
        catch (Exception ex)
        {
            Utils.DeepLogWrite($"{className}: Error playing note: {ex.Message}");
        }
    }

    /// <summary>
    /// Flashes IsMidiActive for 100 ms on each note, except while the sampler panel is open. Each
    /// call cancels the previous delay, so notes less than 100 ms apart keep the indicator lit
    /// until 100 ms after the last one.
    /// </summary>
    private void TriggerMidiActivity()
    {
        try
        {
            var infoStripVM = InfoStripViewModel.Instance;
            if (infoStripVM == null)
                return;

            if (infoStripVM.IsSamplerMode)
                return;

            _midiActivityCts?.Cancel();
            _midiActivityCts = new System.Threading.CancellationTokenSource();
            var token = _midiActivityCts.Token;

            Dispatcher.UIThread.InvokeAsync(() =>
            {
                infoStripVM.IsMidiActive = true;
            });

            System.Threading.Tasks.Task.Delay(100, token).ContinueWith(t =>
            {
                if (!t.IsCanceled)
                {
                    Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        infoStripVM.IsMidiActive = false;
                    });
                }
            }, System.Threading.Tasks.TaskScheduler.Default);
        }
        catch (Exception ex)
        {
            Utils.DeepLogWrite($"{className}: Error triggering MIDI activity: {ex.Message}");
        }
    }

    /// <summary>
    /// Ends the note on every slot that holds it, since PlayNote may have layered it across slots.
    /// Removing the note and its handle entries first frees a polyphony place at once and stops the
    /// timer from moving this note's filter and pitch. The stream itself keeps sounding until its
    /// release fade ends.
    /// </summary>
    public void StopNote(int midiNote)
    {
        try
        {
            bool anyNoteStopped = false;
            foreach (var slot in _slots)
            {
                int channel = slot.RemoveActiveNote(midiNote);
                if (channel != 0)
                {
                    anyNoteStopped = true;
                    slot.SetNoteOffTimestamp(System.Diagnostics.Stopwatch.GetTimestamp());

                    // Clean up per-channel FX handles (actual playhead logic is in UpdatePlayheadPosition)
                    slot.ActiveFilterFxHandles.TryRemove(channel, out _);
                    slot.ActiveLpfFxHandles.TryRemove(channel, out _);
                    slot.ActiveHpfFxHandles.TryRemove(channel, out _);
                    slot.ActiveBaseFrequencies.TryRemove(channel, out _);

                    // With a release time, the stream is flagged so a running attack stops. It
                    // then fades on a background task and only afterwards leaves the mixer and is
                    // freed, after which its pinned callbacks are released. Without a release
                    // time, all of that happens at once.
                    if (slot.ReleaseMs > 0)
                    {
                        Utils.DeepLogWrite($"{className}: Note OFF - MIDI:{midiNote} Slot:{slot.SlotIndex} Channel:{channel} - Starting release envelope");
                        _releasingChannels[channel] = 0;
                        _ = Task.Run(async () =>
                        {
                            await ApplyReleaseEnvelope(channel, slot.ReleaseMs, slot.ReleaseCurve);
                            _releasingChannels.TryRemove(channel, out _);
                            slot.ClearReleasePhase();
                            CleanupReverseStreamTracking(channel);
                            BassMix.BASS_Mixer_ChannelRemove(channel);
                            Bass.BASS_StreamFree(channel);
                            CleanupSyncCallbacks(channel);
                            Utils.DeepLogWrite($"{className}: Note OFF complete - MIDI:{midiNote} Slot:{slot.SlotIndex} Channel:{channel}");
                        });
                    }
                    else
                    {
                        slot.ClearReleasePhase();
                        CleanupReverseStreamTracking(channel);
                        BassMix.BASS_Mixer_ChannelRemove(channel);
                        Bass.BASS_StreamFree(channel);
                        CleanupSyncCallbacks(channel);
                        Utils.DeepLogWrite($"{className}: Note OFF (immediate) - MIDI:{midiNote} Slot:{slot.SlotIndex} Channel:{channel}");
                    }
                }
            }

            if (anyNoteStopped)
            {
                // When no slot has active notes, the MIDI playhead is hidden. The playhead timer
                // stops only if no release is running either, so a fade keeps its meters and ADSR
                // playhead moving until it ends.
                Dispatcher.UIThread.InvokeAsync(() =>
                {
                    bool anyNotes = false;
                    bool anyRelease = false;
                    foreach (var s in _slots)
                    {
                        if (s.GetActiveNotes().Count > 0)
                        {
                            anyNotes = true;
                            break;
                        }
                        if (s.IsInReleasePhase) anyRelease = true;
                    }
                    if (!anyNotes && !anyRelease)
                    {
                        StopPlayheadAnimation();
                        WaveformViewModel.Instance.mrkMidiPlayheadVisible = false;
                        Utils.DeepLogWrite($"{className}: All notes released - hiding MIDI playhead");
                    }
                    else if (!anyNotes)
                    {
                        // Notes removed from active list but some in release phase - hide note playhead but keep timer
                        WaveformViewModel.Instance.mrkMidiPlayheadVisible = false;
                    }
                });
            }
        }
        catch (Exception ex)
        {
            Utils.DeepLogWrite($"{className}: Error stopping note: {ex.Message}");
        }
    }

    /// <summary>
    /// Stops the playhead, then for each slot frees every active stream along with its reverse
    /// count and pinned callbacks, and clears all per-stream maps. Release fades already running
    /// are not in the active lists; their own tasks free those streams.
    /// </summary>
    public void StopAllNotes()
    {
        try
        {
            StopPlayheadAnimation();
            foreach (var slot in _slots)
            {
                if (slot.SampleHandle != 0)
                {
                    Bass.BASS_SampleStop(slot.SampleHandle);
                }
                foreach (var kvp in slot.GetActiveNotes())
                {
                    CleanupReverseStreamTracking(kvp.Value);
                    BassMix.BASS_Mixer_ChannelRemove(kvp.Value);
                    Bass.BASS_StreamFree(kvp.Value);
                    CleanupSyncCallbacks(kvp.Value);
                }
                slot.ClearActiveNotes();
                slot.ActiveFilterFxHandles.Clear();
                slot.ActiveLpfFxHandles.Clear();
                slot.ActiveHpfFxHandles.Clear();
                slot.ActiveBaseFrequencies.Clear();
            }

            // Checks each loaded sample by making and freeing a throwaway stream. If none can be
            // made, the slot's file is loaded again so the next note has a valid handle.
            foreach (var slot in _slots)
            {
                if (slot.SampleHandle != 0 && !string.IsNullOrEmpty(slot.FilePath))
                {
                    int testChannel = Bass.BASS_SampleGetChannel(slot.SampleHandle, BASSFlag.BASS_SAMCHAN_STREAM);
                    if (testChannel == 0)
                    {
                        Utils.DeepLogWrite($"{className}: Slot {slot.SlotIndex} sample invalid after cleanup, reloading");
                        LoadFileIntoSlot(slot.SlotIndex, slot.FilePath);
                    }
                    else
                    {
                        Bass.BASS_StreamFree(testChannel);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Utils.DeepLogWrite($"{className}: Error stopping all notes: {ex.Message}");
        }
    }

    public bool IsEnabled => _isEnabled;
    public int ActiveMidiDeviceCount => _midiDevices.Count;
    public int CurrentSlotIndex => _currentSlotIndex;
    public SamplerSlot CurrentSlot => _slots[_currentSlotIndex];
    public int SlotCount => NUM_SLOTS;

    /// <summary>
    /// Returns null for an index outside 0 to 7, despite the non-nullable return type.
    /// </summary>
    public SamplerSlot GetSlot(int index)
    {
        if (index < 0 || index >= NUM_SLOTS)
            return null!;
        return _slots[index];
    }

    /// <summary>
    /// Changes which slot LoadSound, UpdateAudioParameters and the marker-based variation loader
    /// act on. An out-of-range index leaves the current slot unchanged.
    /// </summary>
    public bool SetCurrentSlot(int index)
    {
        if (index < 0 || index >= NUM_SLOTS)
            return false;

        _currentSlotIndex = index;
        Utils.DeepLogWrite($"{className}: Switched to slot {index} ({_slots[index].SlotName})");
        return true;
    }

    /// <summary>
    /// Returns the live array, so callers see and can change the same slot objects the audio paths
    /// use.
    /// </summary>
    public SamplerSlot[] GetAllSlots()
    {
        return _slots;
    }

    /// <summary>
    /// Loads a whole file into a slot with no region. It records the decoded length on the matching
    /// Tweaker item and rebuilds round-robin variations from the file's own CUE markers. PlayNote,
    /// StopAllNotes and ReloadAllSamples call it to recover a slot whose sample handle became
    /// unusable.
    /// </summary>
    public bool LoadFileIntoSlot(int slotIndex, string filePath)
    {
        if (slotIndex < 0 || slotIndex >= NUM_SLOTS)
        {
            Utils.DeepLogWrite($"{className}: Invalid slot index {slotIndex}");
            return false;
        }

        if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
        {
            Utils.DeepLogWrite($"{className}: File not found: {filePath}");
            return false;
        }

        try
        {
            var slot = _slots[slotIndex];

            int tempStream = Bass.BASS_StreamCreateFile(filePath, 0L, 0L, BASSFlag.BASS_STREAM_DECODE);
            if (tempStream == 0)
            {
                Utils.DeepLogWrite($"{className}: Failed to create temp stream: {Bass.BASS_ErrorGetCode()}");
                return false;
            }

            BASS_CHANNELINFO info = Bass.BASS_ChannelGetInfo(tempStream);
            int sampleRate = info.freq;
            int channels = info.chans;
            // The decoded length in bytes, read from the temporary stream before it is freed, is
            // what the Tweaker item uses as the file's total length.
            long lengthBytes = Bass.BASS_ChannelGetLength(tempStream);
            Bass.BASS_StreamFree(tempStream);

            slot.LoadFile(filePath, sampleRate, channels, -1, -1);

            var root = elvezo.Models.NodeTree.TweakerRoot.Instance;
            if (root != null && slotIndex < root.Children.Count)
            {
                var targetSlot = root.Children[slotIndex] as elvezo.Models.NodeTree.TweakerSlotItem;
                if (targetSlot != null)
                {
                    targetSlot.TotalLengthBytes = lengthBytes;
                }
            }

            LoadVariationsFromFileMarkers(slotIndex, filePath);

            if (slot.IsRoundRobinActive && root != null && slotIndex < root.Children.Count)
            {
                var childItem = root.Children[slotIndex];
                var targetSlot = childItem as elvezo.Models.NodeTree.TweakerSlotItem;
                if (targetSlot != null)
                {
                    Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        targetSlot.RoundRobinDisplayText = slot.VariationDisplayText;
                    });
                }
            }

            Utils.DeepLogWrite($"{className}: Loaded '{Path.GetFileName(filePath)}' into Slot {slotIndex} ({sampleRate}Hz, {channels}ch, {lengthBytes} bytes, RR:{slot.IsRoundRobinActive})");
            return true;
        }
        catch (Exception ex)
        {
            Utils.DeepLogWrite($"{className}: Error loading file into slot {slotIndex}: {ex.Message}");
            return false;
        }
    }

    public string CurrentSound => _slots[_currentSlotIndex].FileName;

    /// <summary>
    /// Called when the region or range changes; outside sampler mode it does nothing. In sampler
    /// mode it runs LoadCurrentSound again into the current slot.
    /// </summary>
    public void ReloadCurrentSound()
    {
        if (!_isEnabled)
            return;

        Utils.DeepLogWrite($"{className}: Reloading sound due to region/range change");
        LoadCurrentSound();
    }

    /// <summary>
    /// Loads every slot whose file still exists again, one by one through LoadFileIntoSlot. It
    /// counts successes only for the log. A slot whose file has vanished keeps its old state.
    /// </summary>
    public void ReloadAllSamples()
    {
        Utils.DeepLogWrite($"{className}: ReloadAllSamples - reloading samples after BASS reinit");

        int reloaded = 0;
        for (int i = 0; i < NUM_SLOTS; i++)
        {
            var slot = _slots[i];
            if (!string.IsNullOrEmpty(slot.FilePath) && File.Exists(slot.FilePath))
            {
                string filePath = slot.FilePath;
                if (LoadFileIntoSlot(i, filePath))
                {
                    reloaded++;
                    Utils.DeepLogWrite($"{className}: Reloaded slot {i}: {slot.FileName}");
                }
            }
        }

        Utils.DeepLogWrite($"{className}: ReloadAllSamples - reloaded {reloaded} samples");
    }

    /// <summary>
    /// Copies the waveform's current selection into a slot's playback fields without reloading the
    /// sample. It works while sampler mode is on or the sampler panel is open, and with the panel
    /// open it targets the panel's selected slot. Priority matches LoadCurrentSound: trigger
    /// marker, then yellow range, then zoom, else the whole file. Each branch sets
    /// TrigPositionBytes and the region together, so only one of them acts in PlayNoteOnSlot.
    /// </summary>
    public void UpdateRegionBoundaries()
    {
        bool isSamplerMode = InfoStripViewModel.Instance?.IsSamplerMode ?? false;
        if (!_isEnabled && !isSamplerMode)
            return;

        try
        {
            int slotIndex = isSamplerMode ? (InfoStripViewModel.Instance?.SelectedSamplerSlot ?? _currentSlotIndex) : _currentSlotIndex;
            if (slotIndex < 0 || slotIndex >= NUM_SLOTS) return;

            var slot = _slots[slotIndex];
            var wfViewModel = WaveformViewModel.Instance;

            if (wfViewModel != null && wfViewModel.mrkTriggerVisible && SoundPlayer.Instance._PausePos >= 0)
            {
                // Notes already playing are stopped before the trigger moves, so no stream keeps
                // playing from the old start point.
                StopAllNotes();

                slot.TrigPositionBytes = SoundPlayer.Instance._PausePos;
                slot.RegionStartBytes = -1;
                slot.RegionEndBytes = -1;

                // A trigger wins over round-robin in PlayNoteOnSlot, so the variation highlight is
                // hidden and the display shows that the trigger is in control.
                if (slot.IsRoundRobinActive)
                {
                    wfViewModel.HideRoundRobinHighlight();

                    var infoStrip = InfoStripViewModel.Instance;
                    if (infoStrip != null)
                    {
                        infoStrip.RoundRobinDisplayText = $"RR ―/{slot.VariationPositions.Count} (TRIG)";
                    }
                }

                Utils.DeepLogWrite($"{className}: Slot {slotIndex} - Updated trigger marker - TrigPosition:{slot.TrigPositionBytes}");
            }
            else if (wfViewModel != null && wfViewModel._rangeStart >= 0 && wfViewModel._rangeEnd > wfViewModel._rangeStart)
            {
                slot.RegionStartBytes = wfViewModel._rangeStart;
                slot.RegionEndBytes = wfViewModel._rangeEnd;
                slot.TrigPositionBytes = 0;

                Utils.DeepLogWrite($"{className}: Slot {slotIndex} - Updated region to yellow range - Start:{slot.RegionStartBytes} End:{slot.RegionEndBytes}");
            }
            else if (wfViewModel != null && wfViewModel._zoomed && wfViewModel._zoomStartBytes >= 0 && wfViewModel._zoomEndBytes > wfViewModel._zoomStartBytes)
            {
                slot.RegionStartBytes = wfViewModel._zoomStartBytes;
                slot.RegionEndBytes = wfViewModel._zoomEndBytes;
                slot.TrigPositionBytes = 0;

                Utils.DeepLogWrite($"{className}: Slot {slotIndex} - Updated region to zoom - Start:{slot.RegionStartBytes} End:{slot.RegionEndBytes}");
            }
            else
            {
                slot.RegionStartBytes = -1;
                slot.RegionEndBytes = -1;
                slot.TrigPositionBytes = 0;

                Utils.DeepLogWrite($"{className}: Slot {slotIndex} - Cleared region boundaries (full file)");
            }
        }
        catch (Exception ex)
        {
            Utils.DeepLogWrite($"{className}: Error updating region boundaries: {ex.Message}");
        }
    }

    /// <summary>
    /// Squares the linear volume, then maps it through (10^x - 1) / 9. The ends stay fixed: 0 gives
    /// 0 and 1 gives 1. At 0.5 the square is 0.25 and the result is (1.778 - 1) / 9 ≈ 0.086, so the
    /// low half of the range stays quiet.
    /// </summary>
    private float ConvertToLogarithmicVolume(double linearVolume)
    {
        float volumeScaled = (float)Math.Pow(linearVolume, 2);
        return (float)((Math.Pow(10, volumeScaled) - 1) / 9);
    }

    /// <summary>
    /// Ramps volume from 0 to targetVolume in 10 ms steps, shaped by attackCurve. It stops early
    /// once the channel reports stopped or its release envelope has started.
    /// </summary>
    private async Task ApplyAttackEnvelope(int stream, float targetVolume, double attackMs, double attackCurve)
    {
        try
        {
            // One step per 10 ms, with at least one. A 250 ms attack gives 25 steps: 26 volume
            // writes with 25 waits between them. A 5 ms attack becomes a single step, so it jumps
            // from 0 to the target in one wait.
            int steps = (int)(attackMs / 10);
            if (steps < 1) steps = 1;

            for (int i = 0; i <= steps; i++)
            {
                if (Bass.BASS_ChannelIsActive(stream) == BASSActive.BASS_ACTIVE_STOPPED)
                    break;
                // The release envelope has taken over this channel's volume.
                if (_releasingChannels.ContainsKey(stream))
                    break;

                double t = (double)i / steps;
                double curved = ApplyCurveShaping(t, attackCurve);
                float vol = (float)(curved * targetVolume);
                Bass.BASS_ChannelSetAttribute(stream, BASSAttribute.BASS_ATTRIB_VOL, vol);

                if (i < steps)
                {
                    await Task.Delay(10);
                }
            }
        }
        catch (Exception ex)
        {
            Utils.DeepLogWrite($"{className}: Error in attack envelope: {ex.Message}");
        }
    }

    /// <summary>
    /// Fades from whatever volume the stream has now, so a note released mid-attack fades from its
    /// partial level. It uses the same 10 ms steps as the attack, and the curve shapes the amount
    /// removed, giving volume = current × (1 - shaped t). It stops early if the stream has stopped,
    /// and the caller frees the stream either way.
    /// </summary>
    private async Task ApplyReleaseEnvelope(int stream, double releaseMs, double releaseCurve)
    {
        try
        {
            float currentVolume = 0;
            if (!Bass.BASS_ChannelGetAttribute(stream, BASSAttribute.BASS_ATTRIB_VOL, ref currentVolume))
            {
                Utils.DeepLogWrite($"{className}: Failed to get current volume for release envelope");
                return;
            }

            int steps = (int)(releaseMs / 10);
            if (steps < 1) steps = 1;

            for (int i = 0; i <= steps; i++)
            {
                if (Bass.BASS_ChannelIsActive(stream) == BASSActive.BASS_ACTIVE_STOPPED)
                    break;

                double t = (double)i / steps;
                double curved = ApplyCurveShaping(t, releaseCurve);
                float vol = (float)(currentVolume * (1 - curved));
                Bass.BASS_ChannelSetAttribute(stream, BASSAttribute.BASS_ATTRIB_VOL, vol);

                if (i < steps)
                {
                    await Task.Delay(10);
                }
            }

            Utils.DeepLogWrite($"{className}: Release envelope completed - Stream:{stream} Time:{releaseMs}ms");
        }
        catch (Exception ex)
        {
            Utils.DeepLogWrite($"{className}: Error in release envelope: {ex.Message}");
        }
    }

    /// <summary>
    /// Curve 50 is linear. Below 50, t is raised to 1 + (50 - curve) / 10, which starts slow: curve
    /// 30 gives exponent 3, and t = 0.5 becomes 0.125. Above 50 the mirror shape starts fast: curve
    /// 70 turns t = 0.5 into 1 - 0.5³ = 0.875. Curve 0 or 100 gives exponent 6.
    /// </summary>
    private double ApplyCurveShaping(double t, double curve)
    {
        if (curve < 50)
        {
            double exponent = 1.0 + (50 - curve) / 10.0;
            return Math.Pow(t, exponent);
        }
        else if (curve > 50)
        {
            double exponent = 1.0 + (curve - 50) / 10.0;
            return 1.0 - Math.Pow(1.0 - t, exponent);
        }
        else
        {
            return t;
        }
    }

    /// <summary>
    /// Retunes the filters of notes already sounding on a slot to its current cutoff and resonance.
    /// A failure on one stream is swallowed so the rest still update. When the slot's filter
    /// envelope is active on the same handle, the next playhead tick overwrites the cutoff again.
    /// </summary>
    public void UpdateSlotFilterParams(int slotIndex)
    {
        if (slotIndex < 0 || slotIndex >= NUM_SLOTS)
            return;

        var slot = _slots[slotIndex];

        foreach (var kvp in slot.ActiveLpfFxHandles)
        {
            try
            {
                var lpParams = new BASS_BFX_BQF();
                lpParams.lFilter = BASSBFXBQF.BASS_BFX_BQF_LOWPASS;
                lpParams.fCenter = (float)slot.LowPassFreqHz;
                lpParams.fQ = ResonanceToQ(slot.LowPassResonance);
                lpParams.lChannel = BASSFXChan.BASS_BFX_CHANALL;
                Bass.BASS_FXSetParameters(kvp.Value, lpParams);
            }
            catch { }
        }

        foreach (var kvp in slot.ActiveHpfFxHandles)
        {
            try
            {
                var hpParams = new BASS_BFX_BQF();
                hpParams.lFilter = BASSBFXBQF.BASS_BFX_BQF_HIGHPASS;
                hpParams.fCenter = (float)slot.HighPassFreqHz;
                hpParams.fQ = ResonanceToQ(slot.HighPassResonance);
                hpParams.lChannel = BASSFXChan.BASS_BFX_CHANALL;
                Bass.BASS_FXSetParameters(kvp.Value, hpParams);
            }
            catch { }
        }
    }

    /// <summary>
    /// Maps 0 to 100 percent onto Q exponentially, from 0.707 up to 50, clamping out-of-range
    /// input. At 50 percent, 0.707 × (50 / 0.707)^0.5 ≈ 5.9.
    /// </summary>
    private static float ResonanceToQ(double resonancePercent)
    {
        double normalized = Math.Clamp(resonancePercent / 100.0, 0.0, 1.0);
        return (float)(0.707 * Math.Pow(50.0 / 0.707, normalized));
    }

    /// <summary>
    /// Adds a biquad low-pass to one stream. A cutoff of 20 kHz or more adds nothing and returns 0,
    /// which callers read as no filter. A returned handle lives on the stream and goes away when
    /// the stream is freed.
    /// </summary>
    private int ApplyLowPassFilter(int stream, double cutoffHz, double resonancePercent)
    {
        try
        {
            if (cutoffHz >= 20000)
            {
                return 0;
            }

            int lpfHandle = Bass.BASS_ChannelSetFX(stream, BASSFXType.BASS_FX_BFX_BQF, 0);

            if (lpfHandle == 0)
            {
                Utils.DeepLogWrite($"{className}: Failed to add Low-Pass filter: {Bass.BASS_ErrorGetCode()}");
                return 0;
            }

            var lpParams = new BASS_BFX_BQF();
            lpParams.lFilter = BASSBFXBQF.BASS_BFX_BQF_LOWPASS;
            lpParams.fCenter = (float)cutoffHz;
            lpParams.fQ = ResonanceToQ(resonancePercent);
            lpParams.lChannel = BASSFXChan.BASS_BFX_CHANALL;

            if (!Bass.BASS_FXSetParameters(lpfHandle, lpParams))
            {
                Utils.DeepLogWrite($"{className}: Failed to set Low-Pass filter parameters: {Bass.BASS_ErrorGetCode()}");
                return 0;
            }

            Utils.DeepLogWrite($"{className}: Applied Low-Pass Filter - Freq:{cutoffHz}Hz Q:{ResonanceToQ(resonancePercent):F2} FX:{lpfHandle}");

            return lpfHandle;
        }
        catch (Exception ex)
        {
            Utils.DeepLogWrite($"{className}: Error applying Low-Pass filter: {ex.Message}");
            return 0;
        }
    }

    /// <summary>
    /// Mirror of ApplyLowPassFilter: a cutoff of 20 Hz or less adds nothing and returns 0.
    /// </summary>
    private int ApplyHighPassFilter(int stream, double cutoffHz, double resonancePercent)
    {
        try
        {
            if (cutoffHz <= 20)
            {
                return 0;
            }

            int hpfHandle = Bass.BASS_ChannelSetFX(stream, BASSFXType.BASS_FX_BFX_BQF, 0);

            if (hpfHandle == 0)
            {
                Utils.DeepLogWrite($"{className}: Failed to add High-Pass filter: {Bass.BASS_ErrorGetCode()}");
                return 0;
            }

            var hpParams = new BASS_BFX_BQF();
            hpParams.lFilter = BASSBFXBQF.BASS_BFX_BQF_HIGHPASS;
            hpParams.fCenter = (float)cutoffHz;
            hpParams.fQ = ResonanceToQ(resonancePercent);
            hpParams.lChannel = BASSFXChan.BASS_BFX_CHANALL;

            if (!Bass.BASS_FXSetParameters(hpfHandle, hpParams))
            {
                Utils.DeepLogWrite($"{className}: Failed to set High-Pass filter parameters: {Bass.BASS_ErrorGetCode()}");
                return 0;
            }

            Utils.DeepLogWrite($"{className}: Applied High-Pass Filter - Freq:{cutoffHz}Hz Q:{resonancePercent}% FX:{hpfHandle}");

            return hpfHandle;
        }
        catch (Exception ex)
        {
            Utils.DeepLogWrite($"{className}: Error applying High-Pass filter: {ex.Message}");
            return 0;
        }
    }

    /// <summary>
    /// Copies the ADSR editor's settings into the current slot. Notes already playing keep the
    /// envelope times they started with, and their filters follow only through
    /// UpdateSlotFilterParams or the envelope tick. The point lists are copied into new lists, so
    /// later edits in the editor do not reach the slot until the next call. With no ADSR view
    /// model, the slot is left unchanged.
    /// </summary>
    public void UpdateAudioParameters()
    {
        var adsrVM = ADSRViewModel.Instance;
        if (adsrVM == null)
        {
            Utils.DeepLogWrite($"{className}: UpdateAudioParameters - ADSRViewModel is NULL!");
            return;
        }

        var slot = _slots[_currentSlotIndex];
        Utils.DeepLogWrite($"{className}: UpdateAudioParameters - copying to slot {_currentSlotIndex}, LPF Enabled={adsrVM.LowPassEnabled} Freq={adsrVM.LowPassFreqHz}Hz");

        slot.AttackMs = adsrVM.AttackMs;
        slot.DecayMs = adsrVM.DecayMs;
        slot.HoldMs = adsrVM.HoldMs;
        slot.SustainPercent = adsrVM.SustainPercent;
        slot.ReleaseMs = adsrVM.ReleaseMs;
        slot.AttackCurve = adsrVM.AttackCurve;
        slot.ReleaseCurve = adsrVM.ReleaseCurve;

        slot.LowPassEnabled = adsrVM.LowPassEnabled;
        slot.LowPassFreqHz = adsrVM.LowPassFreqHz;
        slot.LowPassResonance = adsrVM.LowPassResonance;

        slot.HighPassEnabled = adsrVM.HighPassEnabled;
        slot.HighPassFreqHz = adsrVM.HighPassFreqHz;
        slot.HighPassResonance = adsrVM.HighPassResonance;

        slot.FilterEnvelopePoints = new List<Point>(adsrVM.FilterEnvelopePoints);
        slot.FilterEnvelopeTargetIsLowPass = adsrVM.FilterEnvelopeTargetIsLowPass;
        slot.FilterEnvelopeRangeHz = adsrVM.FilterEnvelopeRangeHz;
        slot.FilterEnvelopeEnabled = adsrVM.FilterEnvelopeEnabled;

        slot.PitchEnvelopePoints = new List<Point>(adsrVM.PitchEnvelopePoints);
        slot.PitchEnvelopeRangeSemitones = adsrVM.PitchEnvelopeRangeSemitones;
        slot.PitchEnvelopeEnabled = adsrVM.PitchEnvelopeEnabled;

        Utils.DeepLogWrite($"{className}: Updated Slot {_currentSlotIndex} parameters - " +
            $"A:{slot.AttackMs}ms D:{slot.DecayMs}ms H:{slot.HoldMs}ms S:{slot.SustainPercent}% R:{slot.ReleaseMs}ms " +
            $"LPF:{slot.LowPassFreqHz}Hz HPF:{slot.HighPassFreqHz}Hz " +
            $"FilterEnv:{(slot.FilterEnvelopeEnabled?"ON":"OFF")} PitchEnv:{(slot.PitchEnvelopeEnabled?"ON":"OFF")}");
    }

    /// <summary>
    /// Starts the 16 ms playhead timer unless it already runs. A running timer reads live stream
    /// positions, so newer notes show up without a restart.
    /// </summary>
    private void StartPlayheadAnimation()
    {
        try
        {
            if (_playheadTimer != null)
            {
                // Timer is already running — don't restart or reset it.
                // The playhead position calculation in UpdatePlayheadPosition
                // uses BASS stream position directly, so it will automatically
                // reflect whichever notes are still playing.
                return;
            }

            StopPlayheadAnimation();

            var wfViewModel = WaveformViewModel.Instance;
            bool hasMainWF = wfViewModel?.GetGrdWaveformWidth != null;

            if (hasMainWF)
            {
                // The usable width is one pixel less than the grid, so the last byte maps onto the
                // last visible pixel.
                _playheadWaveformWidth = wfViewModel!.GetGrdWaveformWidth() - 1;
                _playheadStreamLength = wfViewModel.streamLength;

                // With no stream length from the waveform, the current slot's sample length is
                // used so positions can still map to pixels.
                if (_playheadStreamLength <= 0)
                {
                    var slot = _slots[_currentSlotIndex];
                    if (slot.SampleHandle != 0)
                    {
                        BASS_SAMPLE info = Bass.BASS_SampleGetInfo(slot.SampleHandle);
                        if (info != null)
                        {
                            _playheadStreamLength = info.length;
                        }
                    }
                }

                if (wfViewModel.mrkTriggerVisible)
                {
                    // The marker's margin sits 11.75 pixels left of its position. A margin of
                    // -11.75 is pixel 0, and one of 188.25 is pixel 200. On an 800-pixel width
                    // with a 1,000,000-byte stream, pixel 200 gives a start byte of 250,000.
                    double triggerX = wfViewModel.mrkTriggerMargin.Left + 11.75;
                    if (!double.IsNaN(triggerX) && !double.IsInfinity(triggerX) && triggerX >= 0 && _playheadWaveformWidth > 0)
                    {
                        _playheadStartPos = (long)(triggerX / _playheadWaveformWidth * _playheadStreamLength);
                        _playheadStartPixel = triggerX;
                    }
                    else
                    {
                        _playheadStartPos = 0;
                        _playheadStartPixel = 0;
                    }
                }
                else
                {
                    _playheadStartPos = 0;
                    _playheadStartPixel = 0;
                }
            }
            else
            {
                // Without the main waveform, placeholder values keep the timer's arithmetic
                // finite. A length of 1 is replaced by a stream's real length on the first tick
                // only when the stored length is 0 or less, so here it stays 1.
                _playheadWaveformWidth = 400;
                _playheadStreamLength = 1;
                _playheadStartPos = 0;
                _playheadStartPixel = 0;
            }

            // First tick at once, then every 16 ms, about 60 updates a second, on a thread-pool
            // thread.
            _playheadTimer = new System.Threading.Timer(
                UpdatePlayheadPosition,
                null,
                0,
                16
            );

            Utils.DeepLogWrite($"{className}: Started playhead animation - MainWF:{hasMainWF} StartPos:{_playheadStartPos}");
        }
        catch (Exception ex)
        {
            Utils.DeepLogWrite($"{className}: Error starting playhead animation: {ex.Message}");
        }
    }

    /// <summary>
    /// Disposing the timer stops further ticks. The UI reset is posted even when no timer was
    /// running, so the mini waveforms and the ADSR playhead are cleared in either case.
    /// </summary>
    private void StopPlayheadAnimation()
    {
        try
        {
            if (_playheadTimer != null)
            {
                _playheadTimer.Dispose();
                _playheadTimer = null;
                Utils.DeepLogWrite($"{className}: Stopped playhead animation");
            }

            Dispatcher.UIThread.Post(() =>
            {
                ClearMiniWaveformPlayingState();

                var adsrVM = ADSRViewModel.Instance;
                adsrVM.IsPlayheadVisible = false;
                adsrVM.PlayheadX = -1;
            });
        }
        catch (Exception ex)
        {
            Utils.DeepLogWrite($"{className}: Error stopping playhead animation: {ex.Message}");
        }
    }

    /// <summary>
    /// Resets every Tweaker slot item's playhead, playing flag and level meter. It must run on the
    /// UI thread, and StopPlayheadAnimation posts it there.
    /// </summary>
    private void ClearMiniWaveformPlayingState()
    {
        try
        {
            var root = TweakerRoot.Instance;
            if (root == null) return;

            foreach (var child in root.Children)
            {
                var slot = child as TweakerSlotItem;
                if (slot != null)
                {
                    slot.WaveformIsPlaying = false;
                    slot.WaveformPlayheadPosition = 0;
                    slot.LevelMeter = 0;
                }
            }
        }
        catch (Exception ex)
        {
            Utils.DeepLogWrite($"{className}: Error clearing mini waveform state: {ex.Message}");
        }
    }

    /// <summary>
    /// One tick of the animation timer, on a thread-pool thread. It reads positions and levels,
    /// computes the ADSR playhead, and also applies the filter and pitch envelopes to sounding
    /// notes. The UI work is then posted as one lambda. It returns early while a previous post is
    /// still pending, or when no slot has an active note and none is releasing; the timer keeps
    /// running in that case.
    /// </summary>
    private void UpdatePlayheadPosition(object? state)
    {
        try
        {
            if (_playheadUpdatePending)
                return;

            int activeChannel = 0;

            // The main waveform playhead follows a single stream: the first note of the first slot
            // that has any.
            foreach (var slot in _slots)
            {
                var notes = slot.GetActiveNotes();
                if (notes.Count > 0)
                {
                    activeChannel = notes.Values.First();
                    break;
                }
            }

            bool anyInRelease = false;
            if (activeChannel == 0)
            {
                foreach (var slot in _slots)
                {
                    if (slot.IsInReleasePhase)
                    {
                        anyInRelease = true;
                        break;
                    }
                }
                if (!anyInRelease)
                    return;
            }

            // When no stream length is known yet, the active stream's own length is used from now
            // on.
            if (_playheadStreamLength <= 0 && activeChannel != 0)
            {
                long len = Bass.BASS_ChannelGetLength(activeChannel);
                if (len > 0)
                {
                    _playheadStreamLength = len;
                }
            }

            bool canUpdateMainWaveform = _playheadStreamLength > 0 && _playheadWaveformWidth > 0 && !double.IsNaN(_playheadWaveformWidth) && !double.IsInfinity(_playheadWaveformWidth);
            double mainPixelPos = 0;
            double mainHeight = 100;

            if (canUpdateMainWaveform && activeChannel != 0)
            {
                long pos = Bass.BASS_ChannelGetPosition(activeChannel, BASSMode.BASS_POS_BYTE);
                double currentTime = Bass.BASS_ChannelBytes2Seconds(activeChannel, pos);
                long length = Bass.BASS_ChannelGetLength(activeChannel, BASSMode.BASS_POS_BYTE);
                double lengthSeconds = Bass.BASS_ChannelBytes2Seconds(activeChannel, length);

                if (lengthSeconds > 0 && currentTime >= 0)
                {
                    // The pixel position is time over total length times width. The height ratio
                    // measures progress only from the trigger marker onward. With the trigger at
                    // pixel 200 of 800 on a 4-second stream, the start is at 1 s, and at 2.5 s the
                    // ratio is 1.5 / 3 = 0.5.
                    mainPixelPos = currentTime / lengthSeconds * _playheadWaveformWidth;

                    double startTimeSeconds = _playheadStartPixel / _playheadWaveformWidth * lengthSeconds;
                    double availableLength = lengthSeconds - startTimeSeconds;

                    double positionRatio = 0;
                    if (availableLength > 0)
                    {
                        positionRatio = (currentTime - startTimeSeconds) / availableLength;
                    }

                    positionRatio = Math.Clamp(positionRatio, 0.0, 1.0);

                    if (double.IsNaN(mainPixelPos) || double.IsInfinity(mainPixelPos))
                    {
                        mainPixelPos = _playheadStartPixel;
                    }

                    // Height shrinks from 200 at the start to 100 at the end along ratio^0.3. At
                    // ratio 0.5 that is 200 - 100 × 0.812 ≈ 119, so most of the drop happens
                    // early.
                    mainHeight = 200 - (double)(100 * Math.Pow(positionRatio, (double)(0.3)));

                    if (double.IsNaN(mainHeight) || double.IsInfinity(mainHeight) || mainHeight <= 0)
                    {
                        mainHeight = 100;
                    }
                }
            }

            // Snapshot arrays for the eight Tweaker slots. They are built fresh on every tick, so
            // the posted UI lambda reads values that later ticks cannot change.
            var capturedSlotPositions = new double[8];
            var capturedSlotLevels = new double[8];
            var capturedSlotIsPlaying = new bool[8];
            for (int si = 0; si < 8; si++)
            {
                var slot = _slots[si];
                var notes = slot.GetActiveNotes();
                if (notes.Count > 0)
                {
                    capturedSlotIsPlaying[si] = true;
                    double maxLevel = 0;
                    // Each slot's mini playhead follows its most recently triggered stream, as a 0
                    // to 1 fraction of that stream's length.
                    int latestStream = slot.GetLastTriggeredStream();
                    if (latestStream != 0)
                    {
                        long sPos = Bass.BASS_ChannelGetPosition(latestStream, BASSMode.BASS_POS_BYTE);
                        long sLen = Bass.BASS_ChannelGetLength(latestStream, BASSMode.BASS_POS_BYTE);
                        if (sLen > 0)
                        {
                            capturedSlotPositions[si] = Math.Clamp((double)sPos / sLen, 0, 1);
                        }
                    }
                    // Sum levels across ALL active channels for this slot
                    foreach (var ch in notes.Values)
                    {
                        try
                        {
                            // The level is the square root of the mean of the two RMS readings
                            // over 80 ms, boosted by 1.4. The highest value among the slot's notes
                            // is kept and clamped to 1. Readings of 0.25 on both sides give
                            // sqrt(0.25) × 1.4 = 0.7.
                            float[] levels = BassMix.BASS_Mixer_ChannelGetLevel(ch, 0.08f, BASSLevel.BASS_LEVEL_STEREO | BASSLevel.BASS_LEVEL_RMS);
                            if (levels != null && levels.Length >= 2)
                            {
                                double rms = Math.Sqrt((double)(levels[0] + levels[1]) / 2.0);
                                double boosted = rms * 1.4;
                                maxLevel = Math.Max(maxLevel, boosted);
                            }
                        }
                        catch { }
                    }
                    capturedSlotLevels[si] = Math.Clamp(maxLevel, 0, 1);
                }
                else
                {
                    capturedSlotLevels[si] = 0;
                }
            }

            // --- ADSR playhead: capture NoteOnTimestamp and compute position ---
            double capturedAdsrX = -1;
            bool capturedAdsrVisible = false;
            // The ADSR playhead follows the slot selected in the ADSR editor, or else the current
            // slot. It shows only while that slot has notes or a release running.
            int adsrSlotIdx = ADSRViewModel.Instance.SelectedSlotItem?.SlotIndex ?? _currentSlotIndex;
            if (adsrSlotIdx >= 0 && adsrSlotIdx < 8)
            {
                var adsrSlot = _slots[adsrSlotIdx];
                long noteOnTs = adsrSlot.NoteOnTimestamp;
                if (noteOnTs > 0)
                {
                    // Show playhead while notes are active OR any are still in release phase
                    bool adsrPlaying = adsrSlot.GetActiveNotes().Count > 0 || adsrSlot.IsInReleasePhase;
                    if (adsrPlaying)
                    {
                        long nowTs = System.Diagnostics.Stopwatch.GetTimestamp();
                        double freq = System.Diagnostics.Stopwatch.Frequency;

                        double ap = adsrSlot.AttackMs;
                        double hp = adsrSlot.HoldMs;
                        double dp = adsrSlot.DecayMs;
                        double rp = adsrSlot.ReleaseMs;
                        // The display treats the envelope as attack, hold, decay, a fixed 100 ms
                        // sustain segment and release. With A 100, H 0, D 200 and R 300, the total
                        // is 700, and 150 ms after note-on the playhead sits at 150 / 700 ≈ 0.21.
                        double nominalTotal = ap + hp + dp + 100 + rp;
                        if (nominalTotal < 1) nominalTotal = 1;

                        if (!adsrSlot.IsInReleasePhase)
                        {
                            double elapsedMs = (nowTs - noteOnTs) / freq * 1000.0;
                            if (elapsedMs < ap + hp + dp)
                            {
                                capturedAdsrX = elapsedMs / nominalTotal;
                            }
                            else
                            {
                                // Sustain: sweep back and forth across the 100ms sustain segment every 600ms
                                double sustainStart = ap + hp + dp;
                                // With A 100, H 0 and D 200, at 400 ms the sustain has run 100 ms.
                                // The phase is 1/6, the sweep is 1/3, and x = (300 + 33.3) / 700 ≈
                                // 0.48.
                                double sustainElapsed = elapsedMs - sustainStart;
                                double sustainPeriod = 600;
                                double phase = sustainElapsed % sustainPeriod / sustainPeriod;
                                double sweep = phase < 0.5 ? phase * 2 : 2 - phase * 2;
                                capturedAdsrX = (sustainStart + sweep * 100) / nominalTotal;
                            }
                            capturedAdsrVisible = true;
                        }
                        else if (adsrSlot.NoteOffTimestamp > 0)
                        {
                            // The release position runs from note-off. With the numbers above, 150
                            // ms into a 300 ms release gives (300 + 100 + 150) / 700 ≈ 0.79. Past
                            // the release time the playhead is hidden.
                            double releaseElapsed = (nowTs - adsrSlot.NoteOffTimestamp) / freq * 1000.0;
                            if (releaseElapsed < rp && rp > 0)
                            {
                                double releaseFraction = releaseElapsed / rp;
                                capturedAdsrX = (ap + hp + dp + 100 + releaseFraction * rp) / nominalTotal;
                                capturedAdsrVisible = true;
                            }
                        }
                    }
                }
            }

            // --- Per-slot filter/pitch envelope application ---
            for (int ei = 0; ei < 8; ei++)
            {
                // Envelope modulation happens here, so its resolution is the 16 ms timer period.
                // Position is elapsed time over the same nominal length as the ADSR display,
                // clamped to 0 to 1. Only notes still listed in the handle maps are changed, so a
                // released note's filter and pitch stay where they were at note-off.
                var slot = _slots[ei];
                var activeNotes = slot.GetActiveNotes();
                long noteOnTs = slot.NoteOnTimestamp;
                if (activeNotes.Count == 0 && !slot.IsInReleasePhase) continue;
                if (noteOnTs == 0) continue;

                double elapsedMs = (System.Diagnostics.Stopwatch.GetTimestamp() - noteOnTs)
                    / (double)System.Diagnostics.Stopwatch.Frequency * 1000.0;

                double nominalTotal = slot.AttackMs + slot.HoldMs + slot.DecayMs + 100 + slot.ReleaseMs;
                if (nominalTotal < 1) nominalTotal = 1;

                double envelopePos = Math.Clamp(elapsedMs / nominalTotal, 0, 1);

                // Filter envelope for this slot
                if (slot.FilterEnvelopeEnabled &&
                    (slot.FilterEnvelopePoints.Count >= 2 || slot.FilterLfoShape != 0))
                {
                    double filterNormalized;
                    // A nonzero LFO shape replaces the drawn envelope, and its phase counts from
                    // note-on rather than from envelope progress.
                    if (slot.FilterLfoShape != 0)
                    {
                        filterNormalized = ComputeLfoValue(slot.FilterLfoShape, elapsedMs, slot.FilterLfoSpeed);
                    }
                    else
                    {
                        filterNormalized = elvezo.Controls.BreakpointEnvelopeCanvas.InterpolateValue(
                            slot.FilterEnvelopePoints, envelopePos);
                    }

                    // The envelope value 0 to 1 becomes -1 to 1. A low-pass cutoff moves down as
                    // the value rises, and a high-pass cutoff moves up. Low-pass at 1,000 Hz with
                    // a 500 Hz range and value 1 gives 500 Hz. Results are clamped to 20 to 20,000
                    // Hz.
                    double scaledLfo = (filterNormalized - 0.5) * 2;
                    foreach (var kvp in slot.ActiveFilterFxHandles)
                    {
                        try
                        {
                            if (slot.FilterEnvelopeTargetIsLowPass)
                            {
                                double dynFreq = Math.Clamp(slot.LowPassFreqHz - scaledLfo * slot.FilterEnvelopeRangeHz, 20, 20000);
                                var lpParams = new BASS_BFX_BQF();
                                lpParams.lFilter = BASSBFXBQF.BASS_BFX_BQF_LOWPASS;
                                lpParams.fCenter = (float)dynFreq;
                                lpParams.fQ = ResonanceToQ(slot.LowPassResonance);
                                lpParams.lChannel = BASSFXChan.BASS_BFX_CHANALL;
                                Bass.BASS_FXSetParameters(kvp.Value, lpParams);
                            }
                            else
                            {
                                double dynFreq = Math.Clamp(slot.HighPassFreqHz + scaledLfo * slot.FilterEnvelopeRangeHz, 20, 20000);
                                var hpParams = new BASS_BFX_BQF();
                                hpParams.lFilter = BASSBFXBQF.BASS_BFX_BQF_HIGHPASS;
                                hpParams.fCenter = (float)dynFreq;
                                hpParams.fQ = ResonanceToQ(slot.HighPassResonance);
                                hpParams.lChannel = BASSFXChan.BASS_BFX_CHANALL;
                                Bass.BASS_FXSetParameters(kvp.Value, hpParams);
                            }
                        }
                        catch { }
                    }
                }

                // Pitch envelope for this slot
                if (slot.PitchEnvelopeEnabled &&
                    (slot.PitchEnvelopePoints.Count >= 2 || slot.PitchLfoShape != 0))
                {
                    double pitchNormalized;
                    if (slot.PitchLfoShape != 0)
                    {
                        pitchNormalized = ComputeLfoValue(slot.PitchLfoShape, elapsedMs, slot.PitchLfoSpeed);
                    }
                    else
                    {
                        pitchNormalized = elvezo.Controls.BreakpointEnvelopeCanvas.InterpolateValue(
                            slot.PitchEnvelopePoints, envelopePos);
                    }

                    // Value 0.5 is no bend. With a 12-semitone range, value 0.75 gives +6
                    // semitones, so the note-on rate is multiplied by about 1.414. The new rate is
                    // clamped to 100 to 100,000 Hz.
                    double pitchSemitones = (pitchNormalized - 0.5) * 2 * slot.PitchEnvelopeRangeSemitones;
                    double pitchRateMultiplier = Math.Pow(2, pitchSemitones / 12.0);

                    foreach (var kvp in slot.ActiveBaseFrequencies)
                    {
                        try
                        {
                            float newFreq = Math.Clamp((float)(kvp.Value * pitchRateMultiplier), 100f, 100000f);
                            Bass.BASS_ChannelSetAttribute(kvp.Key, BASSAttribute.BASS_ATTRIB_FREQ, newFreq);
                        }
                        catch { }
                    }
                }
            }

            // Post a single UI lambda for all UI work
            _playheadUpdatePending = true;
            // Pending is set before posting, so later ticks skip until this UI work has run. The
            // finally block clears it even if that work throws.
            var updateMainWaveform = canUpdateMainWaveform;
            var mainPixelPos_ = mainPixelPos;
            var mainHeight_ = mainHeight;
            var slotPositions_ = capturedSlotPositions;
            var slotLevels_ = capturedSlotLevels;
            var slotIsPlaying_ = capturedSlotIsPlaying;

            Dispatcher.UIThread.Post(() =>
            {
                try
                {
                    var infoVM = InfoStripViewModel.Instance;
                    bool isSamplerMode = infoVM?.IsSamplerMode ?? false;
                    bool isTriggerMode = infoVM?.IsTriggerMode ?? false;

                    // The main waveform's MIDI playhead moves only in trigger mode while the
                    // sampler panel is closed.
                    if (updateMainWaveform && isTriggerMode && !isSamplerMode)
                    {
                        var wfVM = WaveformViewModel.Instance;
                        if (wfVM != null)
                        {
                            wfVM.mrkMidiPlayheadMargin = new Thickness(mainPixelPos_, 0.0, 0.0, 0.0);
                            wfVM.mrkMidiPlayheadHeight = mainHeight_;
                        }
                    }

                    UpdateMiniWaveformPlayheadUI(slotPositions_, slotLevels_, slotIsPlaying_);

                    // ADSR playhead
                    var adsrVM = ADSRViewModel.Instance;
                    adsrVM.PlayheadX = capturedAdsrX;
                    adsrVM.IsPlayheadVisible = capturedAdsrVisible;
                }
                finally
                {
                    _playheadUpdatePending = false;
                }
            });
        }
        catch (Exception ex)
        {
            _playheadUpdatePending = false;
            Utils.DeepLogWrite($"{className}: Error updating playhead position: {ex.Message}");
        }
    }

    /// <summary>
    /// Runs on the UI thread. Playing slots take the fresh position and level. Idle slots decay
    /// their meter by 0.7 per tick and snap to 0 below 0.01, so a full-scale meter falls to 0 after
    /// 13 ticks, about 0.2 s.
    /// </summary>
    private void UpdateMiniWaveformPlayheadUI(double[] slotPositions, double[] slotLevels, bool[] slotIsPlaying)
    {
        try
        {
            var root = TweakerRoot.Instance;
            if (root == null) return;

            for (int i = 0; i < NUM_SLOTS && i < root.Children.Count; i++)
            {
                var slot = root.Children[i] as TweakerSlotItem;
                if (slot != null)
                {
                    if (slotIsPlaying[i])
                    {
                        slot.WaveformPlayheadPosition = slotPositions[i];
                        slot.WaveformIsPlaying = true;
                        slot.LevelMeter = slotLevels[i];
                    }
                    else
                    {
                        slot.WaveformIsPlaying = false;
                        slot.LevelMeter *= 0.7;
                        if (slot.LevelMeter < 0.01) slot.LevelMeter = 0;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Utils.DeepLogWrite($"{className}: Error updating mini waveform playhead UI: {ex.Message}");
        }
    }

    /// <summary>
    /// Phase is cycles since note-on, wrapped to 0 to 1; at 2 Hz and 300 ms the phase is 0.6. Sine
    /// and triangle start at 0.5, the triangle peaking at phase 0.25 and bottoming at 0.75 (phase
    /// 0.6 gives 0.3). Square gives 1 for the first half-cycle and 0 for the second. Sawtooth
    /// returns the phase itself. Any other shape gives the neutral 0.5.
    /// </summary>
    private static double ComputeLfoValue(int shape, double elapsedMs, double speedHz)
    {
        double phase = (elapsedMs / 1000.0 * speedHz) % 1.0;
        if (phase < 0) phase += 1.0;

        switch (shape)
        {
            case 1: // Sine
                return 0.5 + 0.5 * Math.Sin(2 * Math.PI * phase);
            case 2: // Triangle
                if (phase < 0.25) return 0.5 + 2d * phase;
                if (phase < 0.75) return 1.0 - 2d * (phase - 0.25);
                return 2d * (phase - 0.75);
            case 3: // Square
                return phase < 0.5 ? 1.0 : 0.0;
            case 4: // Sawtooth
                return phase;
            default:
                return 0.5;
        }
    }

    /// <summary>
    /// Releases everything in order: the playhead timer, the activity-light delay, every sounding
    /// note, the sampler and passive MIDI devices, and then each slot's sample. Each device and
    /// slot is wrapped separately, so one failure does not stop the rest. The cleanup timer is left
    /// running.
    /// </summary>
    public void Shutdown()
    {
        try
        {
            Utils.LogWrite(LogEventType.Information, $"{className}: Shutdown - releasing all resources");

            StopPlayheadAnimation();

            try
            {
                _midiActivityCts?.Cancel();
                _midiActivityCts?.Dispose();
                _midiActivityCts = null;
            }
            catch { }

            StopAllNotes();

            foreach (int deviceId in _midiDevices)
            {
                try
                {
                    NativeMidiInput.Stop(deviceId);
                    NativeMidiInput.Free(deviceId);
                }
                catch { }
            }
            _midiDevices.Clear();

            foreach (int deviceId in _passiveMidiDevices)
            {
                try
                {
                    NativeMidiInput.Stop(deviceId);
                    NativeMidiInput.Free(deviceId);
                }
                catch { }
            }
            _passiveMidiDevices.Clear();
            _passiveListenerActive = false;

            if (_slots != null)
            {
                foreach (var slot in _slots)
                {
                    try
                    {
                        slot.UnloadFile();
                    }
                    catch { }
                }
            }

            _isEnabled = false;

            Utils.LogWrite(LogEventType.Information, $"{className}: Shutdown complete - all resources released");
        }
        catch (Exception ex)
        {
            Utils.LogWrite(LogEventType.Error, $"{className}: Shutdown error: {ex.Message}");
        }
    }

    /// <summary>
    /// Appends rather than replaces, because one stream can carry several syncs and each delegate
    /// must stay pinned until the stream is freed.
    /// </summary>
    private void StoreSyncCallback(int channel, SYNCPROC callback)
    {
        lock (_syncCallbackLock)
        {
            if (!_activeSyncHandles.ContainsKey(channel))
            {
                _activeSyncHandles[channel] = new List<GCHandle>();
            }

            var handle = GCHandle.Alloc(callback);
            _activeSyncHandles[channel].Add(handle);

            Utils.DeepLogWrite($"{className}: Stored sync callback GCHandle for channel {channel}, total handles: {_activeSyncHandles[channel].Count}");
        }
    }

    /// <summary>
    /// Frees every handle pinned for the stream and forgets the stream. Callers free the stream
    /// first and release the handles only afterwards, so BASS can no longer call a delegate whose
    /// handle is gone.
    /// </summary>
    private void CleanupSyncCallbacks(int channel)
    {
        lock (_syncCallbackLock)
        {
            if (_activeSyncHandles.ContainsKey(channel))
            {
                var handles = _activeSyncHandles[channel];
                int count = handles.Count;

                foreach (var handle in handles)
                {
                    if (handle.IsAllocated)
                    {
                        handle.Free();
                    }
                }

                _activeSyncHandles.Remove(channel);
                Utils.DeepLogWrite($"{className}: Cleaned up {count} sync callback GCHandles for channel {channel}");
            }
        }
    }

    /// <summary>
    /// Lowers the reverse count only when the stream was in the tracked set. Calling it for a plain
    /// stream, or twice for the same stream, changes nothing.
    /// </summary>
    private void CleanupReverseStreamTracking(int channel)
    {
        bool wasTracked = false;
        lock (_reverseStreamChannels)
        {
            if (_reverseStreamChannels.Contains(channel))
            {
                _reverseStreamChannels.Remove(channel);
                wasTracked = true;
            }
        }

        if (wasTracked)
        {
            Interlocked.Decrement(ref _activeReverseStreamCount);
            Utils.DeepLogWrite($"{className}: Reverse stream tracking cleanup (active: {_activeReverseStreamCount}/{MAX_CONCURRENT_REVERSE_STREAMS})");
        }
    }

    /// <summary>
    /// Called from inside sync callbacks. It only enqueues under the lock, so the callback returns
    /// quickly and the stream is freed later on the cleanup timer.
    /// </summary>
    private void QueueDeferredCleanup(int channel)
    {
        lock (_cleanupQueueLock)
        {
            _deferredCleanupQueue.Enqueue(channel);
            Utils.DeepLogWrite($"{className}: Queued channel {channel} for deferred cleanup");
        }
    }

    /// <summary>
    /// Drains the whole queue under the lock, then does the BASS work outside it, so callbacks
    /// queuing new streams never wait on mixer or free calls. Each stream is cleaned up separately,
    /// and a failure on one is only logged.
    /// </summary>
    private void ProcessDeferredCleanup(object? state)
    {
        List<int> channelsToProcess = new List<int>();

        lock (_cleanupQueueLock)
        {
            while (_deferredCleanupQueue.Count > 0)
            {
                channelsToProcess.Add(_deferredCleanupQueue.Dequeue());
            }
        }

        foreach (int channel in channelsToProcess)
        {
            try
            {
                CleanupReverseStreamTracking(channel);
                BassMix.BASS_Mixer_ChannelRemove(channel);
                Bass.BASS_StreamFree(channel);
                CleanupSyncCallbacks(channel);
                Utils.DeepLogWrite($"{className}: Deferred cleanup completed for channel {channel}");
            }
            catch (Exception ex)
            {
                Utils.DeepLogWrite($"{className}: Error in deferred cleanup for channel {channel}: {ex.Message}");
            }
        }
    }
}
