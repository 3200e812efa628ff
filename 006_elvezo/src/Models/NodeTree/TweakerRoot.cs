/*
 * Acts as the root of the node tree: it owns the slot children and ties together MIDI input, the
 * on-screen keyboard and preset management for those slots. Incoming MIDI reaches OnMidiMessage
 * through a native callback and is sent to SamplerService, or to a slot that is in learn mode.
 * Preset entries come from TweakerPresetService. Choosing a preset either loads it from file or
 * resets the slots. The _isLoadingPreset flag is shared by every path that selects a preset, so
 * those selections do not load anything, and _activeMidiDevices records which devices must be
 * stopped and freed. Device changes follow the order stop listening, rebuild the device list,
 * start listening again.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using elvezo.Helper;
using elvezo.Model.Interface;
using elvezo.Models.NodeTree;
using elvezo.Services;
using elvezo.ViewModels;
using elvezo.ViewModels.Tools;
using ReactiveUI;

namespace elvezo.Models.NodeTree {

    /// <summary>
    /// The Children collection is expected to contain TweakerSlotItem nodes; the loops below skip
    /// any child of another type.
    /// </summary>
    public class TweakerRoot : ParentItemBase, IParentItem, IChildItemBase {

        /// <summary>
        /// Assigned in the constructor, so the most recently constructed root replaces any earlier
        /// one here.
        /// </summary>
        public static TweakerRoot Instance { get; private set; }

        private MidiInputDevice _selectedMidiDevice;
        private ObservableCollection<MidiInputDevice> _midiDevices;
        private bool _isMidiActive;
        private bool _isCompactMode;
        /// <summary>
        /// The same delegate instance is passed to every NativeMidiInput.Init call and stays
        /// referenced by this field for the object's lifetime.
        /// </summary>
        private elvezo.Services.NativeMidiInput.MidiInCallback _midiCallback;
        /// <summary>
        /// Holds only device indexes where both Init and Start succeeded. StopMidiListening stops
        /// and frees exactly these entries and then empties the list.
        /// </summary>
        private List<int> _activeMidiDevices = new List<int>();
        /// <summary>
        /// The pending reset for the activity indicator. TriggerMidiActivity swaps it out
        /// atomically and cancels the old one, so the newest pulse controls when the light goes
        /// off.
        /// </summary>
        private System.Threading.CancellationTokenSource _midiActivityCts;
        /// <summary>
        /// While true, StartMidiListening does nothing, virtual note-ons are refused and incoming
        /// messages are dropped. It is changed only by Suspend/ResumeMidiListening.
        /// </summary>
        private bool _midiListeningSuspended = false;
        private bool _isDisabled;
        /// <summary>
        /// Re-entrancy guard. While it is true, the SelectedPreset setter ignores writes, so
        /// selections made in code and bindings that write back during a load cannot start another
        /// load.
        /// </summary>
        private bool _isLoadingPreset;

        public ObservableCollection<MidiInputDevice> MidiDevices {
            get { return _midiDevices; }
            set { this.RaiseAndSetIfChanged(ref _midiDevices, value); }
        }

        public MidiInputDevice SelectedMidiDevice {
            get { return _selectedMidiDevice; }
            set {
                this.RaiseAndSetIfChanged(ref _selectedMidiDevice, value);
                // This runs even when the value is unchanged, so assigning the same device again
                // still restarts listening. OnMidiDeviceChanged ignores null.
                OnMidiDeviceChanged();
            }
        }

        public bool IsMidiActive {
            get { return _isMidiActive; }
            set { this.RaiseAndSetIfChanged(ref _isMidiActive, value); }
        }

        public bool IsCompactMode {
            get => _isCompactMode;
            set {
                if (_isCompactMode != value) {
                    _isCompactMode = value;
                    this.RaisePropertyChanged(nameof(IsCompactMode));
                    // IsNotCompactMode is computed from the same field, so it needs its own change
                    // notification.
                    this.RaisePropertyChanged(nameof(IsNotCompactMode));

                    // Notify all slot items of compact mode change
                    foreach (var child in Children) {
                        if (child is TweakerSlotItem slotItem) {
                            slotItem.OnCompactModeChanged();
                        }
                    }
                }
            }
        }

        public bool IsNotCompactMode => !_isCompactMode;

        public bool IsDisabled {
            get => _isDisabled;
            set {
                this.RaiseAndSetIfChanged(ref _isDisabled, value);
                // PanelOpacity is derived, and the slot notifications below fire on every
                // assignment, even when the value has not changed.
                this.RaisePropertyChanged(nameof(PanelOpacity));

                // Notify all slot items of disabled state change
                foreach (var child in Children) {
                    if (child is TweakerSlotItem slotItem) {
                        slotItem.NotifyDisabledStateChanged();
                    }
                }
            }
        }

        /// <summary>
        /// Disabled panels are drawn at 40% opacity and enabled panels at full opacity.
        /// </summary>
        public double PanelOpacity => IsDisabled ? 0.4 : 1.0;

        public bool IsMidiListeningSuspended => _midiListeningSuspended;

        public void ShowADSRPanel() {
            elvezoFactory.Instance?.ShowADSRPage();
        }

        public ICommand RefreshMidiDevicesCommand { get; }
        public ICommand AllStopCommand { get; }

        public void PlayVirtualNote(int midiNote, int velocity = 100) {
            // Only note-on is blocked here. StopVirtualNote has no guard, so keys pressed before a
            // suspend can still be released.
            if (_isDisabled || _midiListeningSuspended) return;

            TriggerMidiActivity();
            // If SamplerService.Instance is null, the conditional call means the note is dropped
            // without an error.
            SamplerService.Instance?.PlayNote(midiNote, velocity);
            Utils.DeepLogWrite($"TweakerRoot: Virtual keyboard note ON - {midiNote}");
        }

        public void StopVirtualNote(int midiNote) {
            SamplerService.Instance?.StopNote(midiNote);
            Utils.DeepLogWrite($"TweakerRoot: Virtual keyboard note OFF - {midiNote}");
        }

        public void AllStop() {
            SamplerService.Instance?.StopAllNotes();
            Utils.DeepLogWrite("TweakerRoot: All Stop - stopped all playing notes");
        }

        // --- Preset UI state ---

        private ObservableCollection<TweakerPresetItem> _presets = new();
        public ObservableCollection<TweakerPresetItem> Presets {
            get => _presets;
            set => this.RaiseAndSetIfChanged(ref _presets, value);
        }

        /// <summary>
        /// Returns true as soon as one slot reports IsLoaded. With no slot children it returns
        /// false, and the save flow uses this to refuse saving.
        /// </summary>
        public bool HasAnySampleLoaded {
            get {
                foreach (var child in Children) {
                    if (child is TweakerSlotItem slot && slot.IsLoaded) return true;
                }
                return false;
            }
        }

        private TweakerPresetItem _selectedPreset;
        public TweakerPresetItem SelectedPreset {
            get => _selectedPreset;
            set {
                // Choosing the preset that is already selected does nothing, and so does any write
                // while a load or programmatic selection is in progress. Re-picking the current
                // preset therefore does not reload it.
                if (ReferenceEquals(_selectedPreset, value) || _isLoadingPreset) return;
                this.RaiseAndSetIfChanged(ref _selectedPreset, value);
                OnPresetSelected(value);
            }
        }

        private string _savePresetName = string.Empty;
        public string SavePresetName {
            get => _savePresetName;
            set => this.RaiseAndSetIfChanged(ref _savePresetName, value);
        }

        private bool _isSaveFlyoutOpen;
        public bool IsSaveFlyoutOpen {
            get => _isSaveFlyoutOpen;
            set => this.RaiseAndSetIfChanged(ref _isSaveFlyoutOpen, value);
        }

        private string _presetFilterText = string.Empty;
        public string PresetFilterText {
            get => _presetFilterText;
            set {
                this.RaiseAndSetIfChanged(ref _presetFilterText, value);
                // FilteredPresets is recomputed on every read, so views must be told about it
                // whenever the filter text changes.
                this.RaisePropertyChanged(nameof(FilteredPresets));
            }
        }

        private bool _isUpdateConfirmOpen;
        public bool IsUpdateConfirmOpen {
            get => _isUpdateConfirmOpen;
            set => this.RaiseAndSetIfChanged(ref _isUpdateConfirmOpen, value);
        }

        private bool _isReplaceConfirmVisible;
        public bool IsReplaceConfirmVisible {
            get => _isReplaceConfirmVisible;
            set => this.RaiseAndSetIfChanged(ref _isReplaceConfirmVisible, value);
        }

        private string _savePresetError = string.Empty;
        public string SavePresetError {
            get => _savePresetError;
            set {
                this.RaiseAndSetIfChanged(ref _savePresetError, value);
                this.RaisePropertyChanged(nameof(HasSaveError));
            }
        }
        public bool HasSaveError => !string.IsNullOrEmpty(_savePresetError);

        private string _pendingReplaceName = string.Empty;
        /// <summary>
        /// Built from _pendingReplaceName. InitiateSavePreset raises its change notification by
        /// hand after storing that name.
        /// </summary>
        public string ReplaceConfirmMessage => $"'{_pendingReplaceName}' already exists. Replace it?";

        // --- Filtered preset list ---

        public IEnumerable<TweakerPresetItem> FilteredPresets {
            get {
                // A null, empty or whitespace-only filter returns the Presets collection itself
                // instead of a filtered copy.
                if (string.IsNullOrWhiteSpace(_presetFilterText))
                    return _presets;

                // The match is a case-insensitive substring test, and default presets always pass.
                // For example, " Pad " becomes "pad" and matches "Warm PAD". The Where call is
                // deferred, so it is evaluated against _presets each time it is enumerated.
                var filter = _presetFilterText.Trim().ToLowerInvariant();
                return System.Linq.Enumerable.Where(_presets,
                    p => p.IsDefault || p.Title.ToLowerInvariant().Contains(filter));
            }
        }

        /// <summary>
        /// Default presets can never be deleted. The delete and update handlers repeat this check
        /// themselves.
        /// </summary>
        public bool CanDeletePreset => _selectedPreset != null && !_selectedPreset.IsDefault;

        // --- Preset commands ---

        public ICommand SavePresetCommand { get; private set; }
        public ICommand ConfirmSavePresetCommand { get; private set; }
        public ICommand DeletePresetCommand { get; private set; }

        public ICommand UpdatePresetCommand { get; private set; }
        public ICommand ShowUpdateConfirmCommand { get; private set; }
        public ICommand CancelUpdateCommand { get; private set; }
        public ICommand ConfirmUpdateCommand { get; private set; }

        public ICommand ConfirmReplacePresetCommand { get; private set; }
        public ICommand CancelReplaceCommand { get; private set; }

        // --- Preset list management ---

        public void RefreshPresetList() {
            // The title is remembered because the service returns new item objects, so the
            // selection can only be found again by title.
            var currentSelection = _selectedPreset?.Title;
            var list = TweakerPresetService.GetPresetList();
            // The list is refilled in place, so anything bound to Presets keeps the same
            // collection instance.
            _presets.Clear();
            foreach (var item in list) _presets.Add(item);
            this.RaisePropertyChanged(nameof(FilteredPresets));

            // Restore selection
            if (!string.IsNullOrEmpty(currentSelection)) {
                var restored = System.Linq.Enumerable.FirstOrDefault(_presets,
                    p => p.Title == currentSelection);
                if (restored != null) {
                    // The field is set directly inside the guard, so restoring the selection does
                    // not load the preset again.
                    _isLoadingPreset = true;
                    _selectedPreset = restored;
                    this.RaisePropertyChanged(nameof(SelectedPreset));
                    this.RaisePropertyChanged(nameof(CanDeletePreset));
                    _isLoadingPreset = false;
                }
            }
            // Only when nothing is selected at all, such as the first call from the constructor,
            // does the first entry become selected, again without loading it.
            if (_selectedPreset == null && _presets.Count > 0) {
                _isLoadingPreset = true;
                _selectedPreset = _presets[0];
                this.RaisePropertyChanged(nameof(SelectedPreset));
                this.RaisePropertyChanged(nameof(CanDeletePreset));
                _isLoadingPreset = false;
            }
        }

        private void OnPresetSelected(TweakerPresetItem preset) {
            if (preset == null) return;
            this.RaisePropertyChanged(nameof(CanDeletePreset));

            // The default entry has no file behind it. Selecting it resets every slot instead of
            // reading a preset.
            if (preset.IsDefault) {
                ResetAllSlots();
                Utils.DeepLogWrite("TweakerRoot: Reset all slots to defaults");
                return;
            }

            LoadPresetFromFile(preset.FullPath);
        }

        private void LoadPresetFromFile(string path) {
            var preset = TweakerPresetService.LoadPreset(path);
            // If loading fails, the problem is logged and the current slot and device state is
            // left unchanged.
            if (preset == null) {
                Utils.DeepLogWrite($"TweakerRoot: Failed to load preset from {path}");
                return;
            }

            // The try/finally clears the guard even if a slot import throws.
            _isLoadingPreset = true;
            try {
                IsCompactMode = preset.IsCompactMode;

                // Restore MIDI device selection by index
                if (preset.SelectedMidiDeviceIndex != -1) {
                    var device = System.Linq.Enumerable.FirstOrDefault(MidiDevices,
                        d => d.DeviceIndex == preset.SelectedMidiDeviceIndex);
                    if (device != null) SelectedMidiDevice = device;
                }

                // Only slot children are counted. For example, a 2-slot preset over 4 slots
                // imports slots 0 and 1 and resets slots 2 and 3. Extra slots in the preset beyond
                // the available children are ignored.
                int slotIndex = 0;
                foreach (var child in Children) {
                    if (child is TweakerSlotItem slotItem) {
                        if (slotIndex < preset.Slots.Count) {
                            slotItem.ImportFromPresetData(preset.Slots[slotIndex]);
                        } else {
                            slotItem.ResetAllControls();
                        }
                        slotIndex++;
                    }
                }

                Utils.DeepLogWrite($"TweakerRoot: Loaded preset '{preset.PresetName}' with {preset.Slots.Count} slots");
            } finally {
                _isLoadingPreset = false;
            }
        }

        public void ResetAllSlots() {
            foreach (var child in Children) {
                if (child is TweakerSlotItem slotItem) {
                    slotItem.ResetAllControls();
                }
            }
        }

        private void OnSavePresetClicked() {
            // The flyout opens only if something is loaded. Name, error and replace prompt are
            // cleared first so a previous attempt does not show through.
            if (!HasAnySampleLoaded) {
                Utils.ShowInfoMessage(LogEventType.Warning, "Save Tweaker Preset:", "No samples are loaded in any slot currently.");
                return;
            }
            SavePresetName = string.Empty;
            SavePresetError = string.Empty;
            IsReplaceConfirmVisible = false;
            IsSaveFlyoutOpen = true;
        }

        /// <summary>
        /// Returns true only when the file was written. A false result tells the caller to keep the
        /// flyout open for an error or the replace prompt.
        /// </summary>
        public bool InitiateSavePreset() {
            SavePresetError = string.Empty;

            if (string.IsNullOrWhiteSpace(SavePresetName)) {
                SavePresetError = "Enter a preset name.";
                return false;
            }

            // The trimmed name is used for both the existence check and the save, so "  Bass " is
            // saved as "Bass".
            var trimmedName = SavePresetName.Trim();

            // When the name already exists, the name is stored and the question is shown. The
            // actual save waits for ConfirmReplacePreset.
            if (TweakerPresetService.PresetExists(trimmedName)) {
                _pendingReplaceName = trimmedName;
                this.RaisePropertyChanged(nameof(ReplaceConfirmMessage));
                IsReplaceConfirmVisible = true;
                return false;  // caller keeps flyout open
            }

            return ExecuteSavePreset(trimmedName);
        }

        private bool ExecuteSavePreset(string name) {
            try {
                // The service returns the written path. After the refresh, the new entry is found
                // by that path and selected inside the guard, so it is not loaded back.
                var path = TweakerPresetService.SavePreset(name, this);
                RefreshPresetList();
                var saved = System.Linq.Enumerable.FirstOrDefault(_presets, p => p.FullPath == path);
                if (saved != null) {
                    _isLoadingPreset = true;
                    _selectedPreset = saved;
                    this.RaisePropertyChanged(nameof(SelectedPreset));
                    this.RaisePropertyChanged(nameof(CanDeletePreset));
                    _isLoadingPreset = false;
                }
                Utils.DeepLogWrite($"TweakerRoot: Saved preset '{name}'");
                return true;
            } catch (Exception ex) {
                // On failure the exception is logged, a short error is shown and the replace
                // prompt is hidden, leaving the flyout open to try again.
                Utils.LogWrite(LogEventType.Error, $"Failed to save preset: {ex.Message}");
                SavePresetError = "Failed to save preset.";
                IsReplaceConfirmVisible = false;
                return false;
            }
        }

        /// <summary>
        /// Saves under the name stored by InitiateSavePreset. OnCancelReplace clears that name.
        /// </summary>
        public bool ConfirmReplacePreset() => ExecuteSavePreset(_pendingReplaceName);

        private void OnCancelReplace() {
            IsReplaceConfirmVisible = false;
            _pendingReplaceName = string.Empty;
        }

        private void OnDeletePresetClicked() {
            if (_selectedPreset == null || _selectedPreset.IsDefault) return;
            var path = _selectedPreset.FullPath;
            // Only after a successful delete does the selection move, to the default entry or else
            // the first entry, without loading. If the list is empty, the selection becomes null.
            if (TweakerPresetService.DeletePreset(path)) {
                RefreshPresetList();
                _isLoadingPreset = true;
                _selectedPreset = System.Linq.Enumerable.FirstOrDefault(_presets, p => p.IsDefault)
                               ?? System.Linq.Enumerable.FirstOrDefault(_presets);
                this.RaisePropertyChanged(nameof(SelectedPreset));
                this.RaisePropertyChanged(nameof(CanDeletePreset));
                _isLoadingPreset = false;
                Utils.DeepLogWrite($"TweakerRoot: Deleted preset at {path}");
            }
        }

        /// <summary>
        /// Overwrites the selected preset by saving current state under its title. The list is not
        /// refreshed, and errors are only logged.
        /// </summary>
        private void OnUpdatePresetClicked() {
            if (_selectedPreset == null || _selectedPreset.IsDefault) return;
            try {
                var name = _selectedPreset.Title;
                TweakerPresetService.SavePreset(name, this);
                Utils.DeepLogWrite($"TweakerRoot: Updated preset '{name}'");
            } catch (Exception ex) {
                Utils.LogWrite(LogEventType.Error, $"Failed to update preset: {ex.Message}");
            }
        }

        private void OnShowUpdateConfirm() {
            if (_selectedPreset == null || _selectedPreset.IsDefault) return;
            IsUpdateConfirmOpen = true;
        }

        private void OnCancelUpdate() => IsUpdateConfirmOpen = false;

        private void OnConfirmUpdate() {
            // The confirmation is closed before saving, so a failed save does not leave the dialog
            // open.
            IsUpdateConfirmOpen = false;
            OnUpdatePresetClicked();
        }

        /// <summary>
        /// Order matters here: commands exist before anything can bind to them, the callback and
        /// device collection are assigned before RefreshMidiDevices clears that collection, and
        /// listening starts last. With no earlier selection, the refresh picks "All", so startup
        /// tries every device.
        /// </summary>
        public TweakerRoot() {
            Instance = this;
            Id = "TWEAKER";
            Title = "TWEAKER";
            Children = new ObservableCollection<IChildItemBase>();
            // Clicking the root node toggles whether it is expanded.
            ClickCommand = ReactiveCommand.Create(() => { IsExpanded = !IsExpanded; });
            RefreshMidiDevicesCommand = ReactiveCommand.Create(RefreshAndRestartMidi);
            AllStopCommand = ReactiveCommand.Create(AllStop);
            SavePresetCommand = ReactiveCommand.Create(OnSavePresetClicked);
            // The command returns InitiateSavePreset's result, so the view can decide whether to
            // close the flyout.
            ConfirmSavePresetCommand = ReactiveCommand.Create<bool>(() => InitiateSavePreset());
            DeletePresetCommand = ReactiveCommand.Create(OnDeletePresetClicked);
            UpdatePresetCommand = ReactiveCommand.Create(OnUpdatePresetClicked);
            ShowUpdateConfirmCommand = ReactiveCommand.Create(OnShowUpdateConfirm);
            CancelUpdateCommand = ReactiveCommand.Create(OnCancelUpdate);
            ConfirmUpdateCommand = ReactiveCommand.Create(OnConfirmUpdate);
            ConfirmReplacePresetCommand = ReactiveCommand.Create<bool>(() => ConfirmReplacePreset());
            CancelReplaceCommand = ReactiveCommand.Create(OnCancelReplace);
            RefreshPresetList();
            _midiCallback = OnMidiMessage;
            _midiDevices = new ObservableCollection<MidiInputDevice>();
            RefreshMidiDevices();
            StartMidiListening();
        }

        private void RefreshAndRestartMidi() {
            Utils.DeepLogWrite("TweakerRoot: Manual MIDI device refresh requested");
            // Open handles are released before the list is rebuilt, because device indexes may
            // change after a rescan.
            StopMidiListening();
            RefreshMidiDevices();
            StartMidiListening();
        }

        public void RefreshMidiDevices() {
            var previous = _selectedMidiDevice;
            MidiDevices.Clear();
            // The two sentinel entries always come first: -1 means listen on every device and -2
            // means MIDI is off. Real devices use indexes from 0 upward.
            MidiInputDevice allDevice = new MidiInputDevice { DeviceIndex = -1, DeviceName = "All MIDI Inputs" };
            MidiDevices.Add(allDevice);
            MidiInputDevice noneDevice = new MidiInputDevice { DeviceIndex = -2, DeviceName = "None (Disabled)" };
            MidiDevices.Add(noneDevice);
            var deviceCount = NativeMidiInput.GetDeviceCount();
            for (int i = 0; i < deviceCount; i++) {
                var deviceName = NativeMidiInput.GetDeviceName(i);
                // Devices with empty names are skipped, so the indexes in the list can have gaps.
                if (!string.IsNullOrEmpty(deviceName)) {
                    MidiDevices.Add(new MidiInputDevice { DeviceIndex = i, DeviceName = deviceName });
                }
            }
            // The selection is matched against the new list; only a missing selection falls back
            // to "All". The field is set directly so OnMidiDeviceChanged does not restart
            // listening; callers start listening themselves afterwards.
            _selectedMidiDevice = previous == null ? null
                : System.Linq.Enumerable.FirstOrDefault(MidiDevices, d => d.DeviceName == previous.DeviceName && d.DeviceIndex == previous.DeviceIndex)
                  ?? System.Linq.Enumerable.FirstOrDefault(MidiDevices, d => d.DeviceName == previous.DeviceName);
            // The fallback to "All" covers a first run and a vanished device. The list is never
            // empty at this point because the two sentinel entries were just added.
            if (_selectedMidiDevice == null && MidiDevices.Count > 0) {
                _selectedMidiDevice = allDevice;
            }
            // The field was set directly, so the change notification has to be raised by hand.
            this.RaisePropertyChanged(nameof(SelectedMidiDevice));
        }

        public void RefreshMidiDevicesWithNotification(ComboBox comboBox) {
            // Only names of real devices are compared. For example, before {A} and after {A, B, C}
            // gives "2 new MIDI devices found and added". A name that already existed is never
            // reported, even if its index changed.
            var existingDevices = new HashSet<string>();
            foreach (var d in MidiDevices) {
                if (d.DeviceIndex >= 0) existingDevices.Add(d.DeviceName);
            }

            StopMidiListening();
            RefreshMidiDevices();
            StartMidiListening();

            var newDevices = new List<string>();
            foreach (var device in MidiDevices) {
                if (device.DeviceIndex >= 0 && !existingDevices.Contains(device.DeviceName))
                    newDevices.Add(device.DeviceName);
            }

            if (newDevices.Count > 0 && comboBox != null) {
                var message = newDevices.Count == 1
                    ? $"'{newDevices[0]}' found and added"
                    : $"{newDevices.Count} new MIDI devices found and added";
                Utils.DeepLogWrite($"TweakerRoot: {message}");

                // The flyout is created and shown on the UI thread. After 3000 ms a second
                // dispatch hides it.
                Dispatcher.UIThread.InvokeAsync(() => {
                    var flyout = new Flyout {
                        Content = new TextBlock {
                            Text = message,
                            Foreground = new SolidColorBrush(Color.FromRgb(255, 200, 120)),
                            FontSize = 12,
                            Margin = new Thickness(8, 4)
                        },
                        Placement = PlacementMode.Top,
                        ShowMode = FlyoutShowMode.TransientWithDismissOnPointerMoveAway
                    };
                    flyout.ShowAt(comboBox);
                    System.Threading.Tasks.Task.Delay(3000).ContinueWith(_ => {
                        Dispatcher.UIThread.InvokeAsync(() => flyout.Hide());
                    });
                });
            }
        }

        private void OnMidiDeviceChanged() {
            // Any non-null choice causes a full stop and restart, even for the same device.
            if (_selectedMidiDevice == null) return;
            Utils.DeepLogWrite($"TweakerRoot: MIDI device changed to: {_selectedMidiDevice.DeviceName} (index: {_selectedMidiDevice.DeviceIndex})");
            StopMidiListening();
            StartMidiListening();
        }

        /// <summary>
        /// The checks run in this order: no selection, suspended, then the "None" sentinel. Any of
        /// them leaves no device open.
        /// </summary>
        private void StartMidiListening() {
            if (_selectedMidiDevice == null) return;
            if (_midiListeningSuspended) {
                Utils.DeepLogWrite("TweakerRoot: MIDI listening suspended, not starting");
                return;
            }
            if (_selectedMidiDevice.DeviceIndex == -2) {
                Utils.DeepLogWrite("TweakerRoot: MIDI input disabled");
                return;
            }
            try {
                var deviceCount = NativeMidiInput.GetDeviceCount();
                // With "All", every index is tried. If Init fails, that index is skipped. If Start
                // fails after Init succeeds, the device is freed and not recorded.
                if (_selectedMidiDevice.DeviceIndex == -1) {
                    for (int i = 0; i < deviceCount; i++) {
                        if (NativeMidiInput.Init(i, _midiCallback)) {
                            if (NativeMidiInput.Start(i)) {
                                _activeMidiDevices.Add(i);
                                Utils.DeepLogWrite($"TweakerRoot: Started listening on MIDI device {i}");
                            } else {
                                NativeMidiInput.Free(i);
                            }
                        }
                    }
                } else {
                    var deviceIndex = _selectedMidiDevice.DeviceIndex;
                    // The stored index is checked against the current device count, since the
                    // device may have been unplugged after the list was built.
                    if (deviceIndex >= 0 && deviceIndex < deviceCount) {
                        if (NativeMidiInput.Init(deviceIndex, _midiCallback)) {
                            if (NativeMidiInput.Start(deviceIndex)) {
                                _activeMidiDevices.Add(deviceIndex);
                                Utils.DeepLogWrite($"TweakerRoot: Started listening on MIDI device {deviceIndex}");
                            } else {
                                NativeMidiInput.Free(deviceIndex);
                            }
                        }
                    }
                }
                Utils.DeepLogWrite($"TweakerRoot: Listening on {_activeMidiDevices.Count} MIDI device(s)");
            } catch (Exception ex) {
                // Devices opened before an exception stay in _activeMidiDevices, so a later
                // StopMidiListening still releases them.
                Utils.DeepLogWrite($"TweakerRoot: Error starting MIDI listening: {ex.Message}");
            }
        }

        private void StopMidiListening() {
            foreach (var deviceIndex in _activeMidiDevices) {
                NativeMidiInput.Stop(deviceIndex);
                // Each recorded device is stopped and then freed, in that order.
                NativeMidiInput.Free(deviceIndex);
            }
            _activeMidiDevices.Clear();
            Utils.DeepLogWrite("TweakerRoot: Stopped MIDI listening");
        }

        public void SuspendMidiListening() {
            // Calling this a second time does nothing. The UI flag is set on the UI thread because
            // this may be called from elsewhere.
            if (_midiListeningSuspended) return;
            _midiListeningSuspended = true;
            StopMidiListening();
            Dispatcher.UIThread.InvokeAsync(() => { IsDisabled = true; });
            Utils.DeepLogWrite("TweakerRoot: MIDI listening suspended (Trigger Mode active)");
        }

        public void ResumeMidiListening() {
            if (!_midiListeningSuspended) return;
            // The flag is cleared before StartMidiListening, which would otherwise refuse to
            // start.
            _midiListeningSuspended = false;
            StartMidiListening();
            Dispatcher.UIThread.InvokeAsync(() => { IsDisabled = false; });
            Utils.DeepLogWrite("TweakerRoot: MIDI listening resumed");
        }

        private void OnMidiMessage(int device, byte[] midiData, int length) {
            // Exceptions are caught and logged so none escape the native callback.
            try {
                // Empty or null messages are dropped before any parsing.
                if (length < 1 || midiData == null) return;

                // Ignore MIDI input while listening is suspended or while in trigger mode
                if (_midiListeningSuspended) {
                    Utils.DeepLogWrite("TweakerRoot: MIDI received but listening is suspended - ignoring");
                    return;
                }
                // Trigger mode is checked separately from the suspend flag, so input is also
                // ignored if the mode is on before a suspend happens.
                if (InfoStripViewModel.Instance?.IsTriggerMode ?? false) {
                    Utils.DeepLogWrite("TweakerRoot: MIDI received but in Trigger Mode - ignoring");
                    return;
                }

                bassmidi.ParseMidiMessage(midiData, out byte status, out byte note, out byte velocity);
                // The activity light pulses for every parsed message, including ones that are
                // neither note-on nor note-off.
                TriggerMidiActivity();

                if (bassmidi.IsNoteOn(status, velocity)) {
                    // Velocity has a floor of 40: a note at 25 plays at 40, and one at 90 stays at
                    // 90.
                    int sampleVelocity = Math.Max((int)velocity, 40);

                    if (sampleVelocity != velocity)
                        Utils.DeepLogWrite($"TweakerRoot: MIDI Note ON - note:{note} vel:{velocity} (remapped to {sampleVelocity})");
                    else
                        Utils.DeepLogWrite($"TweakerRoot: MIDI Note ON - note:{note} vel:{velocity}");

                    bool midiLearnHandled = false;
                    // The first slot found in MIDI-learn or root-note-learn mode takes the note,
                    // and the search stops there. This work runs later on the UI thread.
                    Dispatcher.UIThread.InvokeAsync(() => {
                        foreach (var child in Children) {
                            if (child is not TweakerSlotItem slotItem) continue;
                            if (slotItem.IsMidiLearning) {
                                slotItem.ProcessMidiLearnNote(note);
                                midiLearnHandled = true;
                                break;
                            }
                            if (slotItem.IsRootNoteLearning) {
                                slotItem.ProcessRootNoteLearn(note);
                                midiLearnHandled = true;
                                break;
                            }
                        }
                    });

                    // Whether to play is decided here and now, apart from the dispatched work, so
                    // a note used for learning is not also played.
                    if (!TweakerSlotItem.IsAnyMidiLearning()) {
                        SamplerService.Instance?.PlayNote(note, sampleVelocity);
                    }
                } else if (bassmidi.IsNoteOff(status, velocity)) {
                    Utils.DeepLogWrite($"TweakerRoot: MIDI Note OFF - note:{note}");
                    // Note-off passes only the note number. Velocity plays no part in releasing a
                    // note.
                    SamplerService.Instance?.StopNote(note);
                }
            } catch (Exception ex) {
                Utils.DeepLogWrite($"TweakerRoot: Error in MIDI callback: {ex.Message}");
            }
        }

        private void TriggerMidiActivity() {
            try {
                var cts = new System.Threading.CancellationTokenSource();
                // Each call replaces the pending token and cancels the older one, restarting the
                // 100 ms timer. For example, messages at 0 ms and 60 ms keep the light on until
                // about 160 ms.
                System.Threading.Interlocked.Exchange(ref _midiActivityCts, cts)?.Cancel();
                var token = cts.Token;
                Dispatcher.UIThread.InvokeAsync(() => { IsMidiActive = true; });
                // The light is switched off only if no newer pulse cancelled this delay. The
                // continuation runs on the default scheduler and then dispatches back to the UI
                // thread.
                System.Threading.Tasks.Task.Delay(100, token).ContinueWith(t => {
                    if (!t.IsCanceled) Dispatcher.UIThread.InvokeAsync(() => { IsMidiActive = false; });
                }, System.Threading.Tasks.TaskScheduler.Default);
            } catch (Exception ex) {
                Utils.DeepLogWrite($"TweakerRoot: Error triggering MIDI activity: {ex.Message}");
            }
        }
    }
}
