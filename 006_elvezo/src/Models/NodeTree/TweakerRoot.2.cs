/*
 * Lists native MIDI inputs and listens to the chosen one, or to all of them, through
 * NativeMidiInput with one shared callback. Note-on and note-off messages are turned into
 * SamplerService PlayNote and StopNote calls, and notes are routed to any TweakerSlotItem child
 * that is learning. MidiInputDevice is the list entry; negative indexes mark two special choices.
 * Changing the selection, or refreshing, stops and then restarts listening. Suspend and resume
 * toggle listening together with IsDisabled, and the most recently constructed TweakerRoot is
 * exposed as Instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using System.Windows.Input;
using elvezo.Model.Interface;
using ReactiveUI;

using Avalonia.Threading;

namespace elvezo.Models.NodeTree;

/// <summary>
/// Represents a MIDI input device
/// </summary>
public class MidiInputDevice
{
    /// <summary>
    /// Holds the native device index for real inputs; -1 means all inputs and -2 means none, as
    /// RefreshMidiDevices builds them and StartMidiListening reads them.
    /// </summary>
    public int DeviceIndex { get; set; }
    public string DeviceName { get; set; } = string.Empty;

    /// <summary>
    /// Returning the name lets controls that render items through ToString show the device name.
    /// </summary>
    public override string ToString() => DeviceName;
}

public class TweakerRoot : ParentItemBase
{
    public static TweakerRoot? Instance { get; private set; }

    private MidiInputDevice? _selectedMidiDevice;
    private ObservableCollection<MidiInputDevice>? _midiDevices;
    private bool _isMidiActive = false;
    /// <summary>
    /// Holds the indexes that both Init and Start accepted; StopMidiListening stops and frees
    /// exactly these.
    /// </summary>
    private List<int> _activeMidiDevices = new();
    /// <summary>
    /// The same delegate instance is handed to every Init call.
    /// </summary>
    private Services.NativeMidiInput.MidiInCallback? _midiCallback;
    /// <summary>
    /// Token source of the latest pending activity timeout; TriggerMidiActivity swaps it
    /// atomically.
    /// </summary>
    private System.Threading.CancellationTokenSource? _midiActivityCts;
    /// <summary>
    /// While true, StartMidiListening returns early; only SuspendMidiListening and
    /// ResumeMidiListening change it.
    /// </summary>
    private bool _midiListeningSuspended = false;
    private bool _isDisabled = false;

    public ObservableCollection<MidiInputDevice>? MidiDevices
    {
        get => _midiDevices;
        set => this.RaiseAndSetIfChanged(ref _midiDevices, value);
    }

    public MidiInputDevice? SelectedMidiDevice
    {
        get => _selectedMidiDevice;
        set
        {
            this.RaiseAndSetIfChanged(ref _selectedMidiDevice, value);
            // Runs on every assignment, even when the value is unchanged, so setting the same
            // device still stops and restarts listening.
            OnMidiDeviceChanged();
        }
    }

    public bool IsMidiActive
    {
        get => _isMidiActive;
        set => this.RaiseAndSetIfChanged(ref _isMidiActive, value);
    }

    public bool IsDisabled
    {
        get => _isDisabled;
        set
        {
            this.RaiseAndSetIfChanged(ref _isDisabled, value);
            // PanelOpacity is computed from IsDisabled, so its notification is raised here by
            // hand, even if the value did not change.
            this.RaisePropertyChanged(nameof(PanelOpacity));

            foreach (var child in this.Children)
            {
                // Non-slot children are skipped; every slot is told, so each can refresh its own
                // disabled look.
                if ((child as TweakerSlotItem) is var slot && slot != null)
                {
                    slot.NotifyDisabledStateChanged();
                }
            }
        }
    }

    // Opacity property for visual indication of disabled state
    public double PanelOpacity => IsDisabled ? 0.4 : 1.0;

    // Method to show ADSR panel (works even when disabled)
    public void ShowADSRPanel()
    {
        // Switch to ADSR settings page
        elvezo.ViewModels.elvezoFactory.Instance?.ShowADSRPage();
    }

    public System.Windows.Input.ICommand RefreshMidiDevicesCommand { get; }

    public TweakerRoot()
    {
        // Each new TweakerRoot replaces the previous one as Instance.
        Instance = this;

        Id = "TWEAKER";
        Title = "TWEAKER";
        // Children starts empty here.
        Children = new ObservableCollection<IChildItemBase>();

        // Initialize commands
        RefreshMidiDevicesCommand = ReactiveCommand.Create(() => RefreshAndRestartMidi());

        // Create persistent callback reference (prevents GC collection)
        _midiCallback = new Services.NativeMidiInput.MidiInCallback(OnMidiMessage);

        // Initialize observable collection
        _midiDevices = new ObservableCollection<MidiInputDevice>();

        // Initialize MIDI after device list is populated
        RefreshMidiDevices();
        // Must follow RefreshMidiDevices, which sets the selection StartMidiListening reads; on
        // first run that selection is "All MIDI Inputs".
        StartMidiListening();
    }

    private void RefreshAndRestartMidi()
    {
        Helper.Utils.DeepLogWrite($"TweakerRoot: Manual MIDI device refresh requested");
        // Stopping first releases the native devices that were opened before the list is re-read
        // and listening restarts on the refreshed selection.
        StopMidiListening();
        RefreshMidiDevices();
        StartMidiListening();
    }

    public void RefreshMidiDevices()
    {
        // Entries are rebuilt as new objects, so a kept selection is looked up again in the new
        // list below.
        var previous = _selectedMidiDevice;
        // Relies on MidiDevices being non-null; the constructor creates it before the first call.
        MidiDevices!.Clear();

        // Add special "All MIDI Inputs" option
        var allDevice = new MidiInputDevice
        {
            DeviceIndex = -1,
            DeviceName = "All MIDI Inputs"
        };
        // The two special entries always come first, "All" before "None".
        MidiDevices.Add(allDevice);

        // Add special "None" option
        var noneDevice = new MidiInputDevice
        {
            DeviceIndex = -2,
            DeviceName = "None (Disabled)"
        };
        MidiDevices.Add(noneDevice);

        var deviceCount = Services.NativeMidiInput.GetDeviceCount();

        // Enumerate available MIDI input devices
        for (int i = 0; i < deviceCount; i++)
        {
            var deviceName = Services.NativeMidiInput.GetDeviceName(i);
            // Unnamed devices are skipped, so list position does not match the native index;
            // DeviceIndex keeps the native one.
            if (!string.IsNullOrEmpty(deviceName))
            {
                MidiDevices.Add(new MidiInputDevice
                {
                    DeviceIndex = i,
                    DeviceName = deviceName
                });
            }
        }

        // Preserve user selection: special entries match by index, devices by name, since native
        // indexes may shift.
        var match = previous == null ? null : MidiDevices.FirstOrDefault(d => previous.DeviceIndex < 0
            ? d.DeviceIndex == previous.DeviceIndex
            : d.DeviceIndex >= 0 && d.DeviceName == previous.DeviceName);
        // Examples: a previous "None" (-2) matches the new None entry; a device "Keys" that moved
        // from index 1 to 0 matches by name, with the first of several same-named devices winning;
        // a vanished device or no earlier selection falls back to "All".
        if (match != null)
        {
            // The backing field is set instead of the property so that refreshing does not trigger
            // OnMidiDeviceChanged's restart; callers restart listening themselves.
            _selectedMidiDevice = match;
            this.RaisePropertyChanged(nameof(SelectedMidiDevice));
        }
        else if (MidiDevices.Count > 0)
        {
            _selectedMidiDevice = allDevice;
            this.RaisePropertyChanged(nameof(SelectedMidiDevice));
        }
    }

    /// <summary>
    /// Refresh MIDI devices and show flyout if new devices are found
    /// </summary>
    public void RefreshMidiDevicesWithNotification(Avalonia.Controls.ComboBox comboBox)
    {
        // Remember currently known device names before refresh
        var previouslyKnown = new System.Collections.Generic.HashSet<string>();
        // Snapshot of real device names only, taken before the list is rebuilt.
        foreach (var d in MidiDevices!)
        {
            if (d.DeviceIndex >= 0) // skip "None" and "All"
                previouslyKnown.Add(d.DeviceName);
        }

        // Perform the refresh
        StopMidiListening();
        RefreshMidiDevices();
        StartMidiListening();

        // Find new devices
        var newDeviceNames = new System.Collections.Generic.List<string>();
        foreach (var d in MidiDevices)
        {
            // Only names absent before count as new. For example, before {"A"} and after {"A","B"}
            // gives one entry, so the text reads "'B' found and added"; a known device that only
            // changed index is not reported.
            if (d.DeviceIndex >= 0 && !previouslyKnown.Contains(d.DeviceName))
                newDeviceNames.Add(d.DeviceName);
        }

        // Without a combo box the refresh still happens, but no flyout is shown.
        if (newDeviceNames.Count > 0 && comboBox != null)
        {
            string toolTipText = newDeviceNames.Count == 1
                ? $"'{newDeviceNames[0]}' found and added"
                : $"{newDeviceNames.Count} new MIDI devices found and added";

            Helper.Utils.DeepLogWrite($"TweakerRoot: {toolTipText}");

            // The flyout is built and shown on the UI thread.
            Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                var flyout = new Avalonia.Controls.Flyout
                {
                    Content = new Avalonia.Controls.TextBlock
                    {
                        Text = toolTipText,
                        Foreground = new Avalonia.Media.SolidColorBrush(
                            Avalonia.Media.Color.FromRgb(255, 200, 120)),
                        FontSize = 12,
                        Margin = new Avalonia.Thickness(8, 4)
                    },
                    Placement = Avalonia.Controls.PlacementMode.Top,
                    ShowMode = Avalonia.Controls.FlyoutShowMode.TransientWithDismissOnPointerMoveAway
                };

                flyout.ShowAt(comboBox);

                // The delay continuation runs off the UI thread, so hiding is posted back to it
                // after about three seconds; moving the pointer away can dismiss the flyout
                // sooner.
                _ = System.Threading.Tasks.Task.Delay(3000).ContinueWith(_ =>
                {
                    Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        flyout.Hide();
                    });
                });
            });
        }
    }

    private void OnMidiDeviceChanged()
    {
        // A null selection, such as while the list is being cleared, leaves listening stopped.
        if (_selectedMidiDevice == null) return;

        Helper.Utils.DeepLogWrite($"TweakerRoot: MIDI device changed to: {_selectedMidiDevice.DeviceName} (index: {_selectedMidiDevice.DeviceIndex})");

        // Stop current listeners and start listening on the selected device
        StopMidiListening();
        StartMidiListening();
    }

    private void StartMidiListening()
    {
        // Checks run in order: no selection, then suspension, then the "None" choice; any of them
        // leaves nothing open.
        if (_selectedMidiDevice == null) return;

        // Skip if listening is suspended (Trigger Mode with Computer MIDI active)
        if (_midiListeningSuspended)
        {
            Helper.Utils.DeepLogWrite($"TweakerRoot: MIDI listening suspended, not starting");
            return;
        }

        // Skip if MIDI is disabled (-2)
        if (_selectedMidiDevice.DeviceIndex == -2)
        {
            Helper.Utils.DeepLogWrite($"TweakerRoot: MIDI input disabled");
            return;
        }

        try
        {
            // Device count is read again here, so indexes reflect the current native state.
            var deviceCount = Services.NativeMidiInput.GetDeviceCount();

            if (_selectedMidiDevice.DeviceIndex == -1)
            {
                // "All MIDI Inputs" selected - start listening on all devices
                for (int i = 0; i < deviceCount; i++)
                {
                    // A device whose Init fails is skipped. One that initialises but fails to
                    // Start is freed, so only started devices are recorded.
                    if (Services.NativeMidiInput.Init(i, _midiCallback))
                    {
                        if (Services.NativeMidiInput.Start(i))
                        {
                            _activeMidiDevices.Add(i);
                            Helper.Utils.DeepLogWrite($"TweakerRoot: Started listening on MIDI device {i}");
                        }
                        else
                        {
                            Services.NativeMidiInput.Free(i);
                        }
                    }
                }
            }
            else
            {
                // Specific device selected
                var deviceIndex = _selectedMidiDevice.DeviceIndex;
                // A stored index that is now out of range is skipped silently, and the log below
                // then reports 0 devices.
                if (deviceIndex >= 0 && deviceIndex < deviceCount)
                {
                    if (Services.NativeMidiInput.Init(deviceIndex, _midiCallback))
                    {
                        if (Services.NativeMidiInput.Start(deviceIndex))
                        {
                            _activeMidiDevices.Add(deviceIndex);
                            Helper.Utils.DeepLogWrite($"TweakerRoot: Started listening on MIDI device {deviceIndex}");
                        }
                        else
                        {
                            Services.NativeMidiInput.Free(deviceIndex);
                        }
                    }
                }
            }

            Helper.Utils.DeepLogWrite($"TweakerRoot: Listening on {_activeMidiDevices.Count} MIDI device(s)");
        }
        catch (Exception ex)
        {
            // Devices started before the exception stay recorded, so the next StopMidiListening
            // still releases them.
            Helper.Utils.DeepLogWrite($"TweakerRoot: Error starting MIDI listening: {ex.Message}");
        }
    }

    private void StopMidiListening()
    {
        // Stop all active MIDI devices
        foreach (var deviceIndex in _activeMidiDevices)
        {
            // Each device is stopped before it is freed. With nothing active this only logs.
            Services.NativeMidiInput.Stop(deviceIndex);
            Services.NativeMidiInput.Free(deviceIndex);
        }
        _activeMidiDevices.Clear();

        Helper.Utils.DeepLogWrite($"TweakerRoot: Stopped MIDI listening");
    }

    /// <summary>
    /// Suspends MIDI Keyboard listening (when Trigger Mode + Computer MIDI is active).
    /// MIDI still works for triggering audio, just not for opening controls.
    /// </summary>
    public void SuspendMidiListening()
    {
        // Repeated calls are no-ops until ResumeMidiListening clears the flag.
        if (_midiListeningSuspended) return;

        _midiListeningSuspended = true;
        StopMidiListening();
        
        // Mark TWEAKER as disabled when suspended
        _ = Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
        {
            IsDisabled = true;
        });
        
        Helper.Utils.DeepLogWrite($"TweakerRoot: MIDI listening suspended (Trigger Mode active)");
    }

    /// <summary>
    /// Resumes MIDI Keyboard listening (when Trigger Mode + Computer MIDI is disabled).
    /// </summary>
    public void ResumeMidiListening()
    {
        // Restarts on whatever device is currently selected.
        if (!_midiListeningSuspended) return;

        _midiListeningSuspended = false;
        StartMidiListening();
        
        // Mark TWEAKER as enabled when resumed
        _ = Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
        {
            IsDisabled = false;
        });
        
        Helper.Utils.DeepLogWrite($"TweakerRoot: MIDI listening resumed");
    }

    /// <summary>
    /// Handles each message delivered to the callback registered in StartMidiListening; the device
    /// argument is not used, and exceptions are logged instead of reaching the caller.
    /// </summary>
    private void OnMidiMessage(int device, byte[] midiData, int length)
    {
        try
        {
            // Null or empty data is dropped before parsing.
            if (length < 1 || midiData == null) return;

            Services.bassmidi.ParseMidiMessage(midiData, out byte status, out byte note, out byte velocity);

            // Provide bass MIDI activity feedback
            TriggerMidiActivity();

            if (Services.bassmidi.IsNoteOn(status, velocity))
            {
                // Ensure velocity is at least 40
                // Some controllers may send lower velocities
                var adjustedVelocity = Math.Max((int)velocity, 40);
                // Example: velocity 25 logs as remapped to 40; 40 or higher logs unchanged.
                if (adjustedVelocity != velocity)
                {
                    Helper.Utils.DeepLogWrite($"TweakerRoot: MIDI Note ON - note:{note} vel:{velocity} (remapped to {adjustedVelocity})");
                }
                else
                {
                    Helper.Utils.DeepLogWrite($"TweakerRoot: MIDI Note ON - note:{note} vel:{velocity}");
                }

                // Check if any TweakerSlotItem is in MIDI Learn or Root Note Learn mode
                bool midiLearnHandled = false;
                // The scan runs later on the UI thread. Only the first slot in Children order that
                // is learning gets the note, and MIDI Learn is checked before Root Note Learn on
                // each slot.
                Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    foreach (var child in this.Children)
                    {
                        if (child is Models.NodeTree.TweakerSlotItem slotItem)
                        {
                            if (slotItem.IsMidiLearning)
                            {
                                slotItem.ProcessMidiLearnNote((byte)note);
                                midiLearnHandled = true;
                                break;
                            }
                            else if (slotItem.IsRootNoteLearning)
                            {
                                slotItem.ProcessRootNoteLearn((byte)note);
                                midiLearnHandled = true;
                                break;
                            }
                        }
                    }
                });

                // Only play note if not in MIDI Learn or Root Note Learn mode
                if (!Models.NodeTree.TweakerSlotItem.IsAnyMidiLearning())
                {
                    // Whether to play is decided right away on this thread through the static
                    // check, without waiting for the posted scan.
                    Services.SamplerService.Instance?.PlayNote(note, (int)adjustedVelocity);
                }
            }
            else if (Services.bassmidi.IsNoteOff(status, velocity))
            {
                Helper.Utils.DeepLogWrite($"TweakerRoot: MIDI Note OFF - note:{note}");
                // Note-off is always forwarded, even while learning.
                Services.SamplerService.Instance?.StopNote(note);
            }
        }
        catch (Exception ex)
        {
            Helper.Utils.DeepLogWrite($"TweakerRoot: Error in MIDI callback: {ex.Message}");
        }
    }

    /// <summary>
    /// Triggers the MIDI activity indicator to show animated bass when MIDI notes are received.
    /// </summary>
    private void TriggerMidiActivity()
    {
        try
        {
            var cts = new CancellationTokenSource();
            // Each message cancels the previous pending timeout. For notes at 0 and 60 ms, the
            // first timer is cancelled and the indicator turns off at about 160 ms.
            Interlocked.Exchange(ref _midiActivityCts, cts)?.Cancel();
            var token = cts.Token;

            Dispatcher.UIThread.InvokeAsync(() =>
            {
                IsMidiActive = true;
            });

            // Start delay in background thread
            _ = Task.Delay(100, token).ContinueWith(t =>
            {
                // A ContinueWith on TaskScheduler.Default runs even after cancellation, so a
                // cancelled delay must skip the reset here to keep a newer pulse lit.
                if (!t.IsCanceled)
                {
                    Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        IsMidiActive = false;
                    });
                }
            }, TaskScheduler.Default);
        }
        catch (Exception ex)
        {
            Helper.Utils.DeepLogWrite($"TweakerRoot: Error triggering MIDI activity: {ex.Message}");
        }
    }
}
