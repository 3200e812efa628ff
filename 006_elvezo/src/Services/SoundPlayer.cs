/*
 * Plays audio through BASS in a fixed chain: each file or URL is decoded into StreamsRev, passed
 * through a reverse stage (StreamsTempo) and a tempo stage (Streams), and mixed into the
 * 16-channel decoding mixer MixerVST. MixerVST then feeds the playback Mixer through an
 * output-by-input gain matrix. InitBASS chooses and opens the output device and builds both
 * mixers. SetupPlayStream, or the async cloud path ending in ContinueCloudStreamSetup, wires a
 * track into that chain. Play, Pause and Stop move the track, and UpdateMatrix with its helpers
 * turns the per-channel mute values and fader positions from the view models into matrix cells. On
 * macOS a CoreAudio listener reruns UpdateAudioDeviceList when devices come or go, which rewrites
 * the device list in the options, switches to a fallback or restored device and rebuilds the
 * mixers, all through the shared Instance and its handle arrays.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.Models;
using elvezo.Models.Options;
using elvezo.Transmitter;
using elvezo.ViewModels;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Options;
using elvezo.ViewModels.Tools;
using elvezo.Views.Documents;
using elvezo.WPFSoundVisualizationLib;
using ReactiveUI;
using Un4seen.Bass;
using Un4seen.Bass.AddOn.Fx;
using Un4seen.Bass.AddOn.Mix;
using Un4seen.Bass.Misc;
using Un4seen.BassWasapi;
using static elvezo.Transmitter.Transmitter;

namespace elvezo.Services
{
    /// <summary>
    /// Serves the visualization library through ISpectrumPlayer (GetFFTData and
    /// GetFFTFrequencyIndex, both reading the mixed output from Mixer) and raises PropertyChanged
    /// for ChannelLength and ChannelPosition.
    /// </summary>
    public class SoundPlayer : INotifyPropertyChanged, ISpectrumPlayer
    {
        #region VARIABLES
        /// <summary>
        /// Replaced on every Play by a new meter on Streams[0]; its Notification event drives
        /// UpdatePeakMeterDisplay, and the finalizer disposes the last one.
        /// </summary>
        private DSP_PeakLevelMeter peakLevelMeter;
        /// <summary>
        /// Tempo-stage handles, one per slot, and the outer end of each chain: these are what
        /// MixerVST mixes and what positions, pitch and speed are set on. Slot 0 is the track in
        /// single-file mode; slots 1 to 15 are used only when _IsSplitFiles is set. A 0 marks an
        /// empty slot.
        /// </summary>
        public int[] Streams = new int[16];
        /// <summary>
        /// Source decoders opened from the file or URL, the first stage of each slot's chain. The
        /// stages above are created with BASS_FX_FREESOURCE, so freeing the outer handle also frees
        /// the one it wraps.
        /// </summary>
        public int[] StreamsRev = new int[16];
        /// <summary>
        /// Reverse-effect stage between StreamsRev and Streams, where BASS_ATTRIB_REVERSE_DIR is
        /// set. It stays 0 for URL and IsCloudNAS loads, which put the tempo stage directly on the
        /// source.
        /// </summary>
        public int[] StreamsTempo = new int[16];
        /// <summary>
        /// Playback mixer built with the device's rate and output count. It is the channel that is
        /// played, that IsPlaying tests, and that WASAPIPROC and GetFFTData read. A value of 0
        /// means not built, which is what makes InitBASS choose a device and build both mixers.
        /// </summary>
        public int Mixer;
        /// <summary>
        /// Sixteen-channel decoding mixer that collects the Streams slots and is added to Mixer
        /// with BASS_MIXER_MATRIX, so the matrix from UpdateMatrix decides which of its channels
        /// reach which output. Volume is applied to this handle.
        /// </summary>
        public int MixerVST;
        /// <summary>
        /// True once ProcessViewModel.VSTSetup has run for the current mixer pair. InitBASS clears
        /// it whenever it builds new mixers, so the next setup call attaches processing again.
        /// </summary>
        public bool VSTInit = false;
        /// <summary>
        /// Per-channel file paths for split mode. LoadStreams opens every non-empty entry in order
        /// and packs the results into the lowest StreamsRev slots.
        /// </summary>
        public string[] SplitPaths = new string[16];
        /// <summary>
        /// When nonzero, GetMatrixParameters uses this as the real channel count instead of the
        /// selected sound's channel count.
        /// </summary>
        public int SplitCount = 0;
        public string pathSplit = "";
        private int plgWMA;
        private int plgAAC;
        private int plgFLAC;
        private string _FolderPath;
        /// <summary>
        /// Backing fields are public. Writing one directly skips the BASS call in the matching
        /// setter, which is how SetupPlayStream stores a native rate in _Pitch before Play
        /// reapplies it through Pitch.
        /// </summary>
        public float _Volume;
        public float _Pan;
        public float _Pitch;
        public float _PitchFX;
        public float _Speed;
        public float _Buffer = 0.04f;
        /// <summary>
        /// Resume position in bytes of Streams[0]. Pause and the mini-waveform seek in Play write
        /// it; Play and SetupPlayStream read it. Stop leaves it unchanged, so the next Play resumes
        /// there.
        /// </summary>
        public long _PausePos = 0;
        /// <summary>
        /// -1 means no saved position. Any other value replaces _PausePos on the next Play and is
        /// then reset to -1. The constructor starts it at -1.
        /// </summary>
        public long _DeActivePos = 0L;
        /// <summary>
        /// Above 0, the next Play starts at this byte position instead of _PausePos and then clears
        /// it back to 0.
        /// </summary>
        public long _SkipSilencePos = 0L;
        public bool _ManualSeekActive = false;
        public bool _IsPaused = false;
        public bool _IsSplitFiles;
        /// <summary>
        /// Set by GetMatrixParameters when a Transmitter connection reports more than two channels
        /// while Version is at most 1. Nothing in this class clears it. While set, playback outside
        /// copy processing uses the stereo routing.
        /// </summary>
        public bool _IsFieldRecorder = false;
        public bool _ReleaseDriver = false;
        private GeneralOption _GeneralOption = elvezoOptions.Instance.GeneralOption;
        private AudioOption _AudioOption = elvezoOptions.Instance.AudioOption;

        /// <summary>
        /// Holds the result of the first BASS_Init in InitBASS, the one on the default device, and
        /// not the result of the later device-specific init.
        /// </summary>
        public bool isInitializedBASS = false;
        /// <summary>
        /// Result of the constructor's InitBASS: 0 normally, 1 when OutputDeviceCandidate was set
        /// and differed from OutputDevice, and 2 when InitBASS fell back to the enabled system
        /// default device.
        /// </summary>
        public int iDeviceChanged = 0;
        /// <summary>
        /// Cancels the in-flight URL stream creation started by LoadCloudStreamAsync. Each request
        /// replaces it, and CancelPendingCloudStream sets it to null.
        /// </summary>
        private CancellationTokenSource _cloudStreamCts;
        public int left;
        public int right;
        /// <summary>
        /// Set by the Instance getter or by the first constructor to run, whichever comes first.
        /// </summary>
        private static SoundPlayer _Instance;

        //MacOS audio device manager ======================================
        [DllImport("/System/Library/Frameworks/CoreAudio.framework/CoreAudio")]
        static extern int AudioObjectAddPropertyListener(
            uint inObjectID,
            ref AudioObjectPropertyAddress inAddress,
            IntPtr inListener,
            IntPtr inClientData);

        // Audio Object Property structures
        public struct AudioObjectPropertyAddress
        {
            /// <summary>
            /// Three unsigned 32-bit fields in this order, the layout CoreAudio reads for a
            /// property address: selector, scope, then element.
            /// </summary>
            public uint mSelector;
            public uint mScope;
            public uint mElement;
        }

        /// <summary>
        /// Object ID of the CoreAudio system object, whose device-list property the listener
        /// watches.
        /// </summary>
        const uint kAudioObjectSystemObject = 1;
        const uint kAudioHardwarePropertyDevices = 0x64657623; // 'dev#'
        const uint kAudioObjectPropertyScopeGlobal = 0x676C6F62; // 'glob'

        /// <summary>
        /// Cdecl matches the C calling convention CoreAudio uses for listener callbacks.
        /// StartListeningForAudioDeviceChanges turns the delegate into the function pointer that is
        /// passed in.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void AudioObjectPropertyListenerProc(IntPtr inClientData, uint inObjectID, ref AudioObjectPropertyAddress inPropertyAddress);

        /// <summary>
        /// Static field keeps the delegate reachable for as long as CoreAudio holds its function
        /// pointer. A delegate referenced only by a local variable could be collected while native
        /// code still calls it.
        /// </summary>
        private static AudioObjectPropertyListenerProc _DeviceCallback;
        //end MacOS audio device manager ======================================
        #endregion
        #region PROPERTIES



        public int CurrentChannelCount
        {
            // Returns 2 when no track is loaded. Otherwise it returns the channel count of the
            // tempo stage in slot 0, which carries the channel count of its source.
            get
            {
                if (Streams == null || Streams[0] == 0)
                    return 2;

                BASS_CHANNELINFO info = new BASS_CHANNELINFO();
                Bass.BASS_ChannelGetInfo(Streams[0], info);
                return (int)info.chans;
            }
        }

        /// <summary>
        /// Creates the shared player on first use. The constructor also stores itself in _Instance
        /// if it is the first one, so code it calls through Instance during construction receives
        /// this same object.
        /// </summary>
        public static SoundPlayer Instance
        {
            get
            {
                if (_Instance == null) {
                    _Instance = new SoundPlayer();
                }
                return _Instance;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public string FolderPath
        {
            get { return _FolderPath; }
            set { _FolderPath = value; }
        }
        /// <summary>
        /// Stores the value and sets BASS_ATTRIB_VOL on MixerVST, not on Mixer, so it scales the
        /// sum of all slots. A newly built MixerVST starts without this value, which is why
        /// SetupPlayStream and ContinueCloudStreamSetup reassign Volume from _Volume.
        /// </summary>
        public float Volume
        {
            get { return _Volume; }
            set
            {
                _Volume = value;
                Bass.BASS_ChannelSetAttribute(this.MixerVST, BASSAttribute.BASS_ATTRIB_VOL, value);
            }
        }

        public float Pan
        {
            get { return _Pan; }
            set
            {
            }
        }
        /// <summary>
        /// Sets the playback sample rate (BASS_ATTRIB_FREQ, in Hz) on the tempo stage of slot 0,
        /// and in split mode on slots 1 to 15 as well. A value below 1000 is raised to 1000; for
        /// example, 500 becomes 1000. The change slides over 50 ms while Mixer is playing and over
        /// 5 ms otherwise.
        /// </summary>
        public float Pitch
        {
            get { return _Pitch; }
            set
            {
                int time = 5;
                if (this.IsPlaying()) {
                    time = 50;
                }
                _Pitch = value;
                if (_Pitch < 1000) {
                    _Pitch = 1000;
                }
                Bass.BASS_ChannelSlideAttribute(Streams[0], BASSAttribute.BASS_ATTRIB_FREQ, (float)_Pitch, time);
                if (_IsSplitFiles) {
                    for (int i = 1; i < 16; i++) {
                        Bass.BASS_ChannelSlideAttribute(Streams[i], BASSAttribute.BASS_ATTRIB_FREQ, (float)_Pitch, time);
                    }
                }
            }
        }

        /// <summary>
        /// Sets BASS_FX's tempo pitch shift, in semitones, on the same tempo stages. It slides over
        /// 250 ms while Mixer is playing and 5 ms otherwise. Unlike Pitch, it has no lower clamp.
        /// </summary>
        public float PitchFX
        {
            get { return _PitchFX; }
            set
            {
                int time = 5;
                if (this.IsPlaying()) {
                    time = 250;
                }
                _PitchFX = value;
                Bass.BASS_ChannelSlideAttribute(Streams[0], BASSAttribute.BASS_ATTRIB_TEMPO_PITCH, value, time);
                if (_IsSplitFiles) {
                    for (int i = 1; i < 16; i++) {
                        Bass.BASS_ChannelSlideAttribute(Streams[i], BASSAttribute.BASS_ATTRIB_TEMPO_PITCH, value, time);
                    }
                }
            }
        }
        /// <summary>
        /// Sets BASS_FX's tempo as a percentage change, applied at once without a slide, on slot 0
        /// and in split mode on slots 1 to 15. These attributes live on the tempo handles, so Play
        /// and SetupPlayStream_Proc reassign Speed, Pitch and PitchFX after new handles are
        /// created.
        /// </summary>
        public float Speed
        {
            get { return _Speed; }
            set
            {
                _Speed = value;
                Bass.BASS_ChannelSetAttribute(Streams[0], BASSAttribute.BASS_ATTRIB_TEMPO, value);
                if (_IsSplitFiles) {
                    for (int i = 1; i < 16; i++) {
                        Bass.BASS_ChannelSetAttribute(Streams[i], BASSAttribute.BASS_ATTRIB_TEMPO, value);
                    }
                }
            }
        }
        /// <summary>
        /// Write-only. It sets BASS_ATTRIB_TEMPO_FREQ on the tempo stages but keeps no backing
        /// field, so unlike Speed it is not reapplied when new handles are created.
        /// </summary>
        public float TempoFreq
        {
            set
            {
                Bass.BASS_ChannelSetAttribute(Streams[0], BASSAttribute.BASS_ATTRIB_TEMPO_FREQ, value);
                if (_IsSplitFiles) {
                    for (int i = 1; i < 16; i++) {
                        Bass.BASS_ChannelSetAttribute(Streams[i], BASSAttribute.BASS_ATTRIB_TEMPO_FREQ, value);
                    }
                }
            }
        }
        #endregion
        #region CONSTRUCTOR

        /// <summary>
        /// Order matters here. InitBASS opens the device and builds both mixers before Volume
        /// writes to MixerVST. Pitch is seeded from the sampleRate that InitBASS just read from the
        /// device. _Instance is assigned before the device listener starts, so
        /// UpdateAudioDeviceList, which reaches the player through Instance, gets this object
        /// instead of constructing a second one.
        /// </summary>
        public SoundPlayer()
        {
            BassNet.Registration("licensee@company.example", "YOUR_BASS_REGISTRATION_KEY");
            this.iDeviceChanged = InitBASS();

            // Loads the FLAC plugin by file name through the lower-level bass binding and keeps
            // the returned plugin handle in plgFLAC.
            plgFLAC = bass.BASS_PluginLoad(Marshal.StringToHGlobalAnsi("libbassflac.dylib"), 0);
            this.ZeroStreams();
            this.Volume = 0.8f;
            // sampleRate now holds the device rate read by InitBASS, for example 44100. Streams
            // were just zeroed, so only _Pitch keeps the value until a track is loaded and Play
            // reapplies it.
            this.Pitch = sampleRate;
            _FolderPath = "";
            _DeActivePos = -1L;
            if (_Instance == null) {
                _Instance = this;
            }
            StartListeningForAudioDeviceChanges();
        }
        #endregion

        /// <summary>
        /// Rebuilds AudioOption.AudioDeviceList from the BASS device enumeration and handles two
        /// events: the selected output vanishing, and the saved candidate device coming back. In
        /// both cases it changes OutputDevice and OutputDeviceCandidate, posts combo-box and
        /// notification updates to the UI thread, and rebuilds BASS and both mixers through
        /// Instance.InitBASS followed by VSTSetup. It runs once from the constructor and again
        /// through DeviceCallback on each device-list change. Any exception is logged and
        /// swallowed.
        /// </summary>
        static void UpdateAudioDeviceList()
        {
            try
            {
                // Log the audio device list update on macOS
                Utils.DeepLogWrite("UpdateAudioDeviceList: Starting device refresh on macOS");

                // Validate that all objects are properly initialized before use
                if (elvezoOptions.Instance?.AudioOption?.AudioDeviceList == null)
                {
                    Utils.DeepLogWrite("UpdateAudioDeviceList: AudioOption or AudioDeviceList is null");
                    return;
                }

                // Store the currently selected device name before refreshing
                string currentDeviceName = null;
                // A non-empty OutputDeviceCandidate is the name of a previously selected device
                // that disappeared. It is read before the list changes, so the restore and offline
                // checks below both compare against the old value.
                string candidateDeviceName = elvezoOptions.Instance.AudioOption.OutputDeviceCandidate;

                // The current selection is resolved against the old list. If the index is out of
                // range, currentDeviceName stays null and the method only refreshes the list,
                // apart from the restore and offline checks.
                int currentDeviceIndex = elvezoOptions.Instance.AudioOption.GetAudioDeviceIndex();
                if (currentDeviceIndex >= 0 && currentDeviceIndex < elvezoOptions.Instance.AudioOption.AudioDeviceList.Count)
                {
                    currentDeviceName = elvezoOptions.Instance.AudioOption.AudioDeviceList[currentDeviceIndex].DeviceName;
                    Utils.DeepLogWrite($"UpdateAudioDeviceList: Current device is '{currentDeviceName}' at index {currentDeviceIndex}");
                    Utils.DeepLogWrite($"UpdateAudioDeviceList: Device candidate is '{candidateDeviceName}'");
                }

                List<AudioDevice> audioDevices = new List<AudioDevice>();
                bass.BASS_DEVICEINFO info = new bass.BASS_DEVICEINFO();

                // Track if we found a restored device
                bool foundRestoredDevice = false;
                string restoredDeviceName = "";
                AudioDevice restoredDevice = null;

                // Also track the system default device
                int defaultDeviceId = -1;

                // BASS_GetDeviceInfo returns false past the last device, which ends the loop. The
                // loop counter i is the BASS device number and is kept as DeviceID.
                for (int i = 0; bass.BASS_GetDeviceInfo(i, ref info); i++)
                {
                    bool isEnabled = (info.flags & bass.BASS_DEVICE_ENABLED) > 0;
                    bool isDefault = (info.flags & bass.BASS_DEVICE_DEFAULT) > 0;

                    // Safe string access with null check
                    string deviceName = "Unknown Device";
                    if (info.name != IntPtr.Zero)
                    {
                        // The name pointer is read as ANSI text. The fallback labels carry the
                        // device number; for example, device 3 with no name becomes "Audio Device
                        // 3".
                        deviceName = Marshal.PtrToStringAnsi(info.name) ?? $"Device {i}";
                    }
                    else
                    {
                        deviceName = $"Audio Device {i}";
                    }

                    Utils.DeepLogWrite($"UpdateAudioDeviceList: Found device - {deviceName}, ID: {i}, Enabled: {isEnabled}, Default: {isDefault}");

                    // Check if this is the candidate device being restored
                    if (!string.IsNullOrEmpty(candidateDeviceName) && deviceName == candidateDeviceName && isEnabled)
                    {
                        // Only mark as restored if we're not already using this device
                        if (currentDeviceName == null || currentDeviceName != candidateDeviceName)
                        {
                            // A device counts as restored only when it matches the candidate by
                            // name, is enabled, is not the current device, and was absent from the
                            // old list. A candidate that stayed listed the whole time is not
                            // treated as newly back.
                            if (!elvezoOptions.Instance.AudioOption.AudioDeviceList.Any(d => d.DeviceName == candidateDeviceName))
                            {
                                // This is indeed a restored device
                                foundRestoredDevice = true;
                                restoredDeviceName = deviceName;
                                restoredDevice = new AudioDevice
                                {
                                    DeviceName = deviceName,
                                    DeviceID = i
                                };
                                Utils.DeepLogWrite($"UpdateAudioDeviceList: Found restored device '{deviceName}' with ID {i}");
                            }
                        }
                    }

                    // Check if this is the system default device
                    if (isDefault && isEnabled && defaultDeviceId == -1)
                    {
                        // Only the first enabled device flagged as default is kept. It is the
                        // preferred fallback if the current device has disappeared.
                        defaultDeviceId = i;
                        Utils.DeepLogWrite($"UpdateAudioDeviceList: Found default device '{deviceName}' with ID {i}");
                    }

                    // Add all devices (both enabled and default)
                    if (isEnabled || isDefault)
                    {
                        // Disabled devices are left out unless BASS flags them as the default.
                        audioDevices.Add(new AudioDevice
                        {
                            DeviceName = deviceName,
                            DeviceID = i
                        });
                    }
                }

                // If no devices found, add a fallback
                if (audioDevices.Count == 0)
                {
                    // The list is never left empty. This placeholder uses BASS device number 0.
                    audioDevices.Add(new AudioDevice
                    {
                        DeviceName = "Default Output Device",
                        DeviceID = 0
                    });
                    Utils.DeepLogWrite("UpdateAudioDeviceList: Added fallback default device since no devices were found");
                }

                // Check if the currently selected device was removed
                if (currentDeviceName != null)
                {
                    // Check if the current device is still available
                    bool currentDeviceFound = audioDevices.Any(d => d.DeviceName == currentDeviceName);

                    // The branches below cover three cases: the current device vanished, it is
                    // still present, or nothing was selected. Each case replaces the options list
                    // with the fresh one, but only the first case switches devices.
                    if (!currentDeviceFound)
                    {
                        // The current device was removed - fall back to system default
                        if (!string.IsNullOrEmpty(currentDeviceName))
                        {
                            // Save the removed device as candidate for later restoration
                            elvezoOptions.Instance.AudioOption.OutputDeviceCandidate = currentDeviceName;
                            // The vanished device's name becomes the candidate, so a later pass
                            // can switch back to it when it reappears.
                            Utils.DeepLogWrite($"UpdateAudioDeviceList: Current device '{currentDeviceName}' was removed, saving as candidate");

                            // Update the list with new devices
                            elvezoOptions.Instance.AudioOption.AudioDeviceList.Clear();
                            foreach (var device in audioDevices)
                            {
                                elvezoOptions.Instance.AudioOption.AudioDeviceList.Add(device);
                            }

                            // Select the system default device instead
                            AudioDevice fallbackDevice = null;
                            // Prefers the system default recorded in the loop, otherwise the first
                            // listed device. Only OutputDevice changes here; the BASS rebuild
                            // further down acts on it.
                            if (defaultDeviceId != -1)
                            {
                                // Find the system default device
                                fallbackDevice = audioDevices.FirstOrDefault(d => d.DeviceID == defaultDeviceId);
                                if (fallbackDevice != null)
                                {
                                    elvezoOptions.Instance.AudioOption.OutputDevice = fallbackDevice.DeviceName;
                                    Utils.DeepLogWrite($"UpdateAudioDeviceList: Selecting system default device '{fallbackDevice.DeviceName}' after removal");
                                }
                            }
                            if (fallbackDevice == null && audioDevices.Count > 0)
                            {
                                // Fallback to first available device
                                fallbackDevice = audioDevices[0];
                                elvezoOptions.Instance.AudioOption.OutputDevice = fallbackDevice.DeviceName;
                                Utils.DeepLogWrite($"UpdateAudioDeviceList: Selecting first available device '{fallbackDevice.DeviceName}' after removal");
                            }

                            // Update the UI
                            Dispatcher.UIThread.Post(() =>
                            {
                                // Post queues this work for the UI thread to run later, so by the
                                // time it runs, the options list has already been replaced and
                                // OutputDevice names the fallback device.
                                Utils.ShowMessage(
                                                LogEventType.Warning,
                "Audio Device Removed:",
                "The system default device will be used until the last selected one comes back online. " +
                        "You can select another one on the Option/Audio Engine page.");
                                Utils.DeepLogWrite($"UpdateAudioDeviceList: Showed device removed message");

                                // Clear and refresh the audio device combo box
                                if (AudioOptionViewModel.Instance != null)
                                {
                                    // If OutputDevice is not found in the new list, the combo box
                                    // shows the first entry instead of an index of -1.
                                    int newDeviceIndex = elvezoOptions.Instance.AudioOption.GetAudioDeviceIndex();
                                    if (newDeviceIndex < 0 && elvezoOptions.Instance.AudioOption.AudioDeviceList.Count > 0)
                                    {
                                        newDeviceIndex = 0;
                                    }

                                    AudioOptionViewModel.Instance.AudioDevices.Clear();
                                    foreach (var device in elvezoOptions.Instance.AudioOption.AudioDeviceList)
                                    {
                                        AudioOptionViewModel.Instance.AudioDevices.Add(device.DeviceName);
                                    }

                                    // Update UI without triggering the combobox event
                                    MainWindowViewModel.Instance.isManualDeviceSelect = false;
                                    AudioOptionViewModel.Instance.IdxAudioDevice = newDeviceIndex;
                                    MainWindowViewModel.Instance.isManualDeviceSelect = true;

                                    // Both notifications are raised after the collection and the
                                    // index are in place, so bound views re-read them even when
                                    // the index number stays the same.
                                    AudioOptionViewModel.Instance.RaisePropertyChanged("AudioDevices");
                                    AudioOptionViewModel.Instance.RaisePropertyChanged("IdxAudioDevice");
                                }
                            });

                            // Reinitialize BASS with the fallback device
                            try
                            {
                                Utils.DeepLogWrite("UpdateAudioDeviceList: Reinitializing BASS after device removal");
                                // Zeroing both handles makes InitBASS take its device-selection
                                // branch and build new mixers. InitBASS first looks up
                                // OutputDeviceCandidate, which now holds the vanished name and is
                                // no longer listed, so it falls through to the fallback
                                // OutputDevice chosen above. VSTSetup then attaches processing to
                                // the new pair.
                                Instance.Mixer = 0;
                                Instance.MixerVST = 0;
                                int initResult = Instance.InitBASS();
                                ProcessViewModel.Instance.VSTSetup(Instance.Mixer, Instance.MixerVST);
                            }
                            catch (Exception ex)
                            {
                                Utils.DeepLogWrite($"UpdateAudioDeviceList: Error reinitializing BASS: {ex.Message}");
                            }
                        }
                    }
                    else
                    {
                        // Current device still available, just update the list
                        elvezoOptions.Instance.AudioOption.AudioDeviceList.Clear();
                        foreach (var device in audioDevices)
                        {
                            elvezoOptions.Instance.AudioOption.AudioDeviceList.Add(device);
                        }
                    }
                }
                else
                {
                    // No device was selected before (first time or after reset)
                    elvezoOptions.Instance.AudioOption.AudioDeviceList.Clear();
                    foreach (var device in audioDevices)
                    {
                        elvezoOptions.Instance.AudioOption.AudioDeviceList.Add(device);
                    }
                }

                // Handle the restored device case (if we found the candidate device back)
                if (foundRestoredDevice && restoredDevice != null)
                {
                    // The candidate device came back online - switch to it
                    elvezoOptions.Instance.AudioOption.OutputDevice = restoredDeviceName;
                    // The candidate is cleared before InitBASS runs, so InitBASS selects by
                    // OutputDevice, which now names the restored device.
                    elvezoOptions.Instance.AudioOption.OutputDeviceCandidate = "";
                    Utils.DeepLogWrite($"UpdateAudioDeviceList: Set restored device '{restoredDeviceName}' as active output device");

                    // Update the combo box in the UI thread
                    Dispatcher.UIThread.Post(() =>
                    {
                        if (AudioOptionViewModel.Instance != null)
                        {
                            AudioOptionViewModel.Instance.AudioDevices.Clear();
                            foreach (var device in elvezoOptions.Instance.AudioOption.AudioDeviceList)
                            {
                                AudioOptionViewModel.Instance.AudioDevices.Add(device.DeviceName);
                            }

                            // Find the index of the restored device
                            int restoredIndex = elvezoOptions.Instance.AudioOption.AudioDeviceList
                                .FindIndex(d => d.DeviceName == restoredDeviceName);

                            // restoredIndex comes from the refreshed options list, whose order
                            // matches the combo-box entries that were just added.
                            if (restoredIndex >= 0)
                            {
                                Utils.DeepLogWrite($"UpdateAudioDeviceList: Setting UI combobox to restored device at index {restoredIndex}");

                                // Update UI without triggering the combobox change event
                                MainWindowViewModel.Instance.isManualDeviceSelect = false;
                                AudioOptionViewModel.Instance.IdxAudioDevice = restoredIndex;
                                MainWindowViewModel.Instance.isManualDeviceSelect = true;

                                AudioOptionViewModel.Instance.RaisePropertyChanged("AudioDevices");
                                AudioOptionViewModel.Instance.RaisePropertyChanged("IdxAudioDevice");

                                Utils.DeepLogWrite($"UpdateAudioDeviceList: UI updated with restored device: {restoredDeviceName} at index {restoredIndex}");
                            }
                        }

                        // Show notification that the preferred device is back
                        Utils.ShowInfoMessageWithAction(LogEventType.Success,
                            "Audio Device was Restored:",
                            "The last selected audio device is back online now.",
                            "View it on Audio Engine Page",
                            false, 8000, true, false,
                            () => {
                                // The callback opens the options page only when the options view
                                // exists, and in that case it also records Audio as the last
                                // opened tab.
                                if (OptionsView.Instance != null)
                                {
                                    elvezoOptions.Instance.MainOption.LastOpenedOptionTab = OptionTabs.Audio;
                                    OptionsView.Instance.OptionNavigate(typeof(elvezo.Views.Options.AudioOptionView));
                                    elvezoFactory.Instance.ShowOptionsPage();
                                }
                            });
                    });

                    // Reinitialize BASS with the restored device
                    try
                    {
                        // As in the removal case, zeroing Mixer and MixerVST makes InitBASS reopen
                        // BASS on the selected device and build new mixers. VSTInit is then false,
                        // and VSTSetup is called directly on the new pair.
                        Utils.DeepLogWrite($"UpdateAudioDeviceList: Reinitializing BASS with restored device '{restoredDeviceName}' (ID: {restoredDevice.DeviceID})");

                        // Reset audio handles
                        Instance.Mixer = 0;
                        Instance.MixerVST = 0;

                        // Initialize BASS with the restored device
                        int initResult = Instance.InitBASS();
                        ProcessViewModel.Instance.VSTSetup(Instance.Mixer, Instance.MixerVST);

                        Utils.DeepLogWrite($"UpdateAudioDeviceList: BASS reinitialized successfully with restored device");
                    }
                    catch (Exception ex)
                    {
                        Utils.DeepLogWrite($"UpdateAudioDeviceList Error reinitializing BASS: {ex.Message}");
                    }
                }

                // Check if the candidate device is offline and we need to notify the user
                if (!string.IsNullOrEmpty(candidateDeviceName) &&
                    !foundRestoredDevice && // Don't show if we're actively switching to it
                    !audioDevices.Any(d => d.DeviceName == candidateDeviceName))
                {
                    // Also runs on the first pass from the constructor, so a candidate missing at
                    // that moment is reported. The message repeats on every device change for as
                    // long as the candidate stays absent and is not being restored.
                    Utils.DeepLogWrite($"UpdateAudioDeviceList: Candidate device '{candidateDeviceName}' is still offline");

                    // Notify the user that the preferred device is offline
                    Dispatcher.UIThread.Post(() =>
                    {
                        Utils.ShowMessage(
                                                        LogEventType.Warning,
                                        "Audio Device Offline:",
                                        "The last selected audio device '" + candidateDeviceName + "' is still offline. " +
                                                                "The system default device will be used until it comes back online. " +
                                                                "You can select another one on the Option/Audio Engine page.");
                        Utils.DeepLogWrite($"UpdateAudioDeviceList: Showed device offline message at startup");
                    });
                }

                Utils.DeepLogWrite($"UpdateAudioDeviceList: Device list update completed successfully");
            }
            catch (Exception ex)
            {
                Utils.DeepLogWrite($"UpdateAudioDeviceList Error: {ex.Message}");
                Utils.DeepLogWrite($"UpdateAudioDeviceList Error Stack: {ex.StackTrace}");
            }
        }

        // Start Listening for macOS audio device changes ============================
        private void StartListeningForAudioDeviceChanges()
        {
            // Registers DeviceCallback on the CoreAudio system object for changes to the device
            // list, then runs one UpdateAudioDeviceList pass so the list is current before any
            // change arrives. The registration result is only logged. Off macOS the CoreAudio
            // import cannot be loaded, the call throws, and the error is logged; in that case the
            // initial pass is skipped.
            try
            {
                Utils.DeepLogWrite("Starting audio device monitoring...");
                _DeviceCallback = new AudioObjectPropertyListenerProc(DeviceCallback);

                AudioObjectPropertyAddress address = new AudioObjectPropertyAddress
                {
                    mSelector = kAudioHardwarePropertyDevices,
                    mScope = kAudioObjectPropertyScopeGlobal,
                    mElement = 0
                };

                int result = AudioObjectAddPropertyListener(
                    kAudioObjectSystemObject,
                    ref address,
                    Marshal.GetFunctionPointerForDelegate(_DeviceCallback),
                    IntPtr.Zero);

                Utils.DeepLogWrite($"Audio monitoring setup result: {result}");
                UpdateAudioDeviceList();
            }
            catch (Exception e)
            {
                Utils.LogWrite(LogEventType.Error, "StartListeningForAudioDeviceChanges: " + e.ToString());
            }
        }


        /// <summary>
        /// CoreAudio invokes this on its own thread. The callback hands UpdateAudioDeviceList to
        /// the Avalonia UI thread and returns without waiting for it.
        /// </summary>
        private static void DeviceCallback(
       IntPtr inClientData,
       UInt32 inObjectID,
       ref AudioObjectPropertyAddress inAddress)
        {
            Utils.DeepLogWrite($"macOS Audio Device Changed - selector: {inAddress.mSelector:X}");
            Un4seen.Bass.Bass.BASS_GetDeviceInfos();
            Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                UpdateAudioDeviceList();
            });
        }


        #region METHODS    

        /// <summary>
        /// Tests Mixer, not a track slot. The pitch setters use it to choose their slide time, and
        /// Pause uses it to decide whether to record a position.
        /// </summary>
        public bool IsPlaying()
        {
            return (Bass.BASS_ChannelIsActive(this.Mixer) == BASSActive.BASS_ACTIVE_PLAYING);
        }


        /// <summary>
        /// Opens BASS on the default device and sets global configuration. Then, only when Mixer is
        /// 0, it chooses the output device, reopens BASS on that device and builds both mixers from
        /// the rate and output count BASS reports. When Mixer is nonzero it stops after the first
        /// init. Callers that need new mixers therefore zero Mixer and MixerVST first, as
        /// UpdateAudioDeviceList, Play and SetupPlayStream do. The return value is the code stored
        /// in iDeviceChanged.
        /// </summary>
        public int InitBASS()
        {
            int secure = 0;
            // While ImportingStarted reports true, nothing here runs and 0 is returned.
            if (!this.ImportingStarted()) {
                // BASS_Free releases every channel, so all existing stream and mixer handles are
                // invalid after this call.
                Bass.BASS_Free();
                if (isInitializedBASS = Bass.BASS_Init(-1, sampleRate, BASSInit.BASS_DEVICE_DEFAULT, IntPtr.Zero)) {
                    // Global settings for channels created afterwards: a 50 ms playback buffer, a
                    // 3 ms update period, 32-bit float data for DSP, the sample-rate converter
                    // quality from IdxPlaybackQuality, a 6000 ms network timeout, a 16384 ms
                    // network buffer, and a 50 percent pre-buffer.
                    Bass.BASS_SetConfig(BASSConfig.BASS_CONFIG_BUFFER, 50);
                    Bass.BASS_SetConfig(BASSConfig.BASS_CONFIG_UPDATEPERIOD, 3);
                    Bass.BASS_SetConfig(BASSConfig.BASS_CONFIG_FLOATDSP, 1);
                    Bass.BASS_SetConfig(BASSConfig.BASS_CONFIG_SRC, _AudioOption.IdxPlaybackQuality);
                    Bass.BASS_SetConfig(BASSConfig.BASS_CONFIG_NET_TIMEOUT, 6000);
                    Bass.BASS_SetConfig(BASSConfig.BASS_CONFIG_NET_BUFFER, 16384);
                    Bass.BASS_SetConfig(BASSConfig.BASS_CONFIG_NET_PREBUF, 50);
                    Utils.LogWrite(LogEventType.Information, "SoundPlayer InitBASS: OK!");

                } else {
                    // A failed first init is only logged. The method still goes on to choose and
                    // open a device below.
                    BASSError code = Bass.BASS_ErrorGetCode();
                    if (code != BASSError.BASS_OK) {

                        Utils.LogWrite(LogEventType.Error, "SoundPlayer InitBASS Error Code: >> " + code.ToString());

                    }
                }
                if (this.Mixer == 0) {
                    int index = -1;
                    Bass.BASS_GetDeviceInfos();
                    // DeviceID in the options list is the BASS device number, so the entry found
                    // by name gives the index passed to BASS_Init.
                    if (_AudioOption.AudioDeviceList.Count > 0) {
                        string selDeviceName = "";
                        AudioDevice audioDevice = null;
                        // The candidate is tried first. If it is listed, OutputDevice is later
                        // overwritten with the candidate's name in the else branch.
                        if (_AudioOption.OutputDeviceCandidate != "") {
                            selDeviceName = _AudioOption.OutputDeviceCandidate;
                            var selectedAudioDevices = from x in _AudioOption.AudioDeviceList where x.DeviceName == selDeviceName select x;
                            audioDevice = selectedAudioDevices.FirstOrDefault();
                            if (_AudioOption.OutputDeviceCandidate != _AudioOption.OutputDevice) {
                                secure = 1;
                            }
                        }
                        if (audioDevice == null) {
                            selDeviceName = _AudioOption.OutputDevice;
                            var selectedAudioDevices2 = from x in _AudioOption.AudioDeviceList where x.DeviceName == selDeviceName select x;
                            audioDevice = selectedAudioDevices2.FirstOrDefault();
                            // Neither name is listed, so the first BASS device that is both
                            // enabled and flagged default is used, and its name is saved as
                            // OutputDevice.
                            if (audioDevice == null) {
                                bass.BASS_DEVICEINFO dInfo = new bass.BASS_DEVICEINFO();
                                for (int i = 0; bass.BASS_GetDeviceInfo(i, ref dInfo); i++) {
                                    if ((dInfo.flags & bass.BASS_DEVICE_ENABLED) > 0 && (dInfo.flags & bass.BASS_DEVICE_DEFAULT) > 0) {
                                        audioDevice = new AudioDevice();
                                        audioDevice.DeviceID = i;
                                        audioDevice.DeviceName = Marshal.PtrToStringAnsi(dInfo.name);
                                        _AudioOption.OutputDevice = Marshal.PtrToStringAnsi(dInfo.name);
                                        secure = 2;
                                        break;
                                    }
                                }
                                // Last resort when BASS reports no enabled default device: entry 1
                                // if the list has two or more entries, otherwise entry 0. For
                                // example, a three-entry list yields its second entry.
                                if (audioDevice == null) {
                                    audioDevice = _AudioOption.AudioDeviceList[_AudioOption.AudioDeviceList.Count > 1 ? 1 : 0];
                                    _AudioOption.OutputDevice = audioDevice.DeviceName;

                                }
                            }
                        } else {
                            _AudioOption.OutputDevice = _AudioOption.OutputDeviceCandidate;
                        }
                        index = audioDevice.DeviceID;
                        Utils.UserLogWrite(LogEventType.Information, "InitBASS: Selected Audio Device: " + audioDevice.DeviceName);
                    } else {
                        // With an empty options list, the first enabled BASS device number is
                        // used. If none is enabled, index stays -1, which BASS_Init treats as the
                        // default device.
                        bass.BASS_DEVICEINFO dInfo = new bass.BASS_DEVICEINFO();
                        for (int j = 0; bass.BASS_GetDeviceInfo(j, ref dInfo); j++) {
                            if ((dInfo.flags & bass.BASS_DEVICE_ENABLED) > 0) {
                                index = j;
                                break;
                            }
                        }
                    }
                    // The first init is released before opening the chosen device.
                    Bass.BASS_Free();
                    try {
                        if (!Bass.BASS_Init(index, sampleRate, BASSInit.BASS_DEVICE_DEFAULT, IntPtr.Zero)) {
                            BASSError code2 = Bass.BASS_ErrorGetCode();
                            if (code2 != BASSError.BASS_OK) {

                                Utils.LogWrite(LogEventType.Error, "InitBASS: Failed to Set Device:" + index.ToString() + " - BASS ERROR CODE:" + code2.ToString());
                                Utils.DeepLogWrite("InitBASS: Failed to Set Device:" + index.ToString() + " - BASS ERROR CODE:" + code2.ToString());
                                // If the chosen device cannot be opened, the enabled system
                                // default is tried once and saved as OutputDevice. A second
                                // failure is only logged, and the mixers are still created below.
                                bass.BASS_DEVICEINFO dInfo = new bass.BASS_DEVICEINFO();
                                for (int k = 0; bass.BASS_GetDeviceInfo(k, ref dInfo); k++) {
                                    if ((dInfo.flags & bass.BASS_DEVICE_ENABLED) > 0 && (dInfo.flags & bass.BASS_DEVICE_DEFAULT) > 0) {
                                        index = k;
                                        _AudioOption.OutputDevice = Marshal.PtrToStringAnsi(dInfo.name);
                                        secure = 2;
                                        break;
                                    }
                                }
                                if (!Bass.BASS_Init(index, sampleRate, BASSInit.BASS_DEVICE_DEFAULT, IntPtr.Zero)) {
                                    Utils.DeepLogWrite("InitBASS: Failed to Set Even Default Device:" + index.ToString() + " - BASS ERROR CODE:" + code2.ToString());
                                }
                            }
                        }
                    } catch (Exception ex) {
                        Utils.LogWrite(LogEventType.Error, "Error initializing BASS: " + ex.ToString());
                        return secure;
                    }
                    // Rate and output count are read from the device as opened, for example 44100
                    // Hz with 2 outputs. Mixer gets that many channels and BASS_MIXER_BUFFER.
                    // MixerVST is a 16-channel decoding mixer with BASS_MIXER_NONSTOP, so it keeps
                    // producing data, silence when it has no sources.
                    BASS_INFO bassInfo = new BASS_INFO();
                    Bass.BASS_GetInfo(bassInfo);
                    this.speakers = bassInfo.speakers;
                    this.sampleRate = bassInfo.freq;
                    this.Mixer = BassMix.BASS_Mixer_StreamCreate(this.sampleRate, this.speakers, BASSFlag.BASS_MIXER_BUFFER | BASSFlag.BASS_SAMPLE_FLOAT);
                    this.MixerVST = BassMix.BASS_Mixer_StreamCreate(this.sampleRate, 16, (BASSFlag.BASS_STREAM_DECODE | BASSFlag.BASS_SAMPLE_FLOAT | BASSFlag.BASS_MIXER_BUFFER | BASSFlag.BASS_MIXER_POSEX | BASSFlag.BASS_MIXER_NONSTOP));
                    this.VSTInit = false;
                }
            }
            return secure;
        }
        /// <summary>
        /// Creates a new Random on each call. The range is [min, max), so with the defaults the
        /// result is never int.MaxValue. LoadCloudStreamAsync passes the result as the user value
        /// of its URL stream.
        /// </summary>
        public int RandomNumber(int min = 1, int max = int.MaxValue)
        {
            Random rnd = new Random();
            return rnd.Next(min, max);
        }

        /// <summary>
        /// Builds the decode chain for path in the handle arrays without attaching it to any mixer.
        /// A URL either reads the local temp copy, starts the async cloud load, or opens the URL
        /// synchronously during copy processing. The async path returns early and leaves Streams[0]
        /// at 0 until LoadCloudStreamAsync fills it. A local file opens one source, or one source
        /// per SplitPaths entry in split mode.
        /// </summary>
        public void LoadStreams(string path)
        {
            if (path == null)
                return;

            // Safety check for MainWindowViewModel.Instance
            if (MainWindowViewModel.Instance == null)
            {
                Utils.LogWrite(LogEventType.Error, "LoadStreams: MainWindowViewModel.Instance is null");
                return;
            }

            // While slot 0 reports playing, the existing chain is kept and the call does nothing.
            if (Bass.BASS_ChannelIsActive(this.Streams[0]) == BASSActive.BASS_ACTIVE_PLAYING) {
                return;
            }
            // Frees the previous chain. Everything below assumes all slots start at 0.
            this.ZeroStreams();

            if (path.StartsWith("http")) {
                try {
                    // Safety check for cloudTempFullPath
                    if (string.IsNullOrEmpty(MainWindowViewModel.Instance.cloudTempFullPath))
                    {
                        Utils.LogWrite(LogEventType.Error, "LoadStreams: cloudTempFullPath is null or empty");
                        return;
                    }

                    // When DetermineLocalCloud accepts cloudTempFullPath, that local file is
                    // decoded instead of the URL.
                    if (Utils.DetermineLocalCloud(MainWindowViewModel.Instance.cloudTempFullPath)) {
                        this.StreamsRev[0] = Bass.BASS_StreamCreateFile(MainWindowViewModel.Instance.cloudTempFullPath, 0L, 0L, BASSFlag.BASS_STREAM_DECODE | BASSFlag.BASS_STREAM_PRESCAN);
                    } else {
                        if (Utils.IsMacOS()) {
                            // Spaces are percent-encoded on macOS only; for example, "a b.wav"
                            // becomes "a%20b.wav".
                            path = path.Replace(" ", "%20");
                        }
                        if (!MainWindowViewModel.Instance.IsCopyProcessing) {
                            // Outside copy processing, any open download is closed and the stream
                            // is created on a background task. ContinueCloudStreamSetup then does
                            // the mixer wiring and starts playback.
                            MainWindowViewModel.Instance.CloseDownloadFile();
                            // Safety check for streamCreateUrlProc
                            if (MainWindowViewModel.Instance.streamCreateUrlProc == null)
                            {
                                Utils.LogWrite(LogEventType.Error, "LoadStreams: streamCreateUrlProc is null");
                                return;
                            }
                            _ = this.LoadCloudStreamAsync(path, MainWindowViewModel.Instance.streamCreateUrlProc);
                            return;
                        } else {
                            // During copy processing the URL stream is opened on the calling
                            // thread without a download callback.
                            this.StreamsRev[0] = Bass.BASS_StreamCreateURL(path, 0, BASSFlag.BASS_STREAM_DECODE, null, IntPtr.Zero);
                            if (this.StreamsRev[0] != 0) {
                                Dispatcher.UIThread.InvokeAsync(() =>
                                {
                                    WaveformViewModel.Instance.IsWaveformVisible = true;
                                });
                            }
                        }
                    }
                } catch (Exception ex3) {
                    Utils.LogWrite(LogEventType.Error, "LoadCloudStream Error: " + ex3.ToString());
                }
            } else {
                // IsCloudNAS files are opened without BASS_STREAM_PRESCAN, which would scan the
                // whole file for exact length and seek points. Other local files keep the prescan.
                if (!_IsSplitFiles) {
                    if (_GeneralOption.IsCloudNAS) {
                        // The UTF-8 path buffer from GetIntPtrForPath is freed right after the
                        // create call, as that helper expects of its callers.
                        IntPtr pathPtr = GetIntPtrForPath(path);
                        this.StreamsRev[0] = bass.BASS_StreamCreateFile(false, pathPtr, 0L, 0L, bass.BASS_STREAM_DECODE);
                        Marshal.FreeHGlobal(pathPtr);
                    } else {
                        IntPtr pathPtr = GetIntPtrForPath(path);
                        this.StreamsRev[0] = bass.BASS_StreamCreateFile(false, pathPtr, 0L, 0L, bass.BASS_STREAM_DECODE | bass.BASS_STREAM_PRESCAN);
                        Marshal.FreeHGlobal(pathPtr);
                    }
                } else {
                    // This local counter hides the SplitCount field, so the field keeps its value.
                    // Slots are packed: if SplitPaths[1] is empty, SplitPaths[2] lands in
                    // StreamsRev[1].
                    int SplitCount = 0;
                    for (int i = 0; i < this.Streams.Length; i++) {
                        if (i < this.SplitPaths.Length && this.SplitPaths[i] != "") {
                            IntPtr pathPtr = GetIntPtrForPath(this.SplitPaths[i]);
                            this.StreamsRev[SplitCount] = bass.BASS_StreamCreateFile(false, pathPtr, 0L, 0L, bass.BASS_STREAM_DECODE | bass.BASS_STREAM_PRESCAN);
                            Marshal.FreeHGlobal(pathPtr);
                            SplitCount++;
                        }
                    }
                }

                // Only slot 0 is checked. Returning here leaves no tempo stage, so callers see
                // Streams[0] equal to 0.
                if (this.StreamsRev[0] == 0) {
                    BASSError myerrorcode3 = Bass.BASS_ErrorGetCode();
                    Utils.LogWrite(LogEventType.Error, "LoadStreams: BASS Stream Error: A>> " + myerrorcode3.ToString());
                    return;
                }
            }
            // URL and IsCloudNAS sources go straight into the tempo stage, so StreamsTempo[0]
            // stays 0 and direction settings have no reverse stage to act on. Local files get the
            // reverse stage first, then the tempo stage.
            if (path.ToLower().StartsWith("http") || _GeneralOption.IsCloudNAS) {
                this.Streams[0] = BassFx.BASS_FX_TempoCreate(this.StreamsRev[0], BASSFlag.BASS_FX_FREESOURCE | BASSFlag.BASS_STREAM_DECODE);
            } else {
                // The 2f argument is the reverse effect's decoding block length in seconds.
                this.StreamsTempo[0] = BassFx.BASS_FX_ReverseCreate(this.StreamsRev[0], 2f, BASSFlag.BASS_STREAM_DECODE | BASSFlag.BASS_FX_FREESOURCE);
                this.Streams[0] = BassFx.BASS_FX_TempoCreate(this.StreamsTempo[0], BASSFlag.BASS_FX_FREESOURCE | BASSFlag.BASS_STREAM_DECODE);
            }
            // In split mode, each slot from 1 to 15 is wrapped the same way as slot 0: reverse
            // stage, then tempo stage.
            if (_IsSplitFiles) {
                for (int i = 1; i < this.Streams.Length; i++) {
                    this.StreamsTempo[i] = BassFx.BASS_FX_ReverseCreate(this.StreamsRev[i], 2f, BASSFlag.BASS_STREAM_DECODE | BASSFlag.BASS_FX_FREESOURCE);
                    this.Streams[i] = BassFx.BASS_FX_TempoCreate(this.StreamsTempo[i], BASSFlag.BASS_FX_FREESOURCE | BASSFlag.BASS_STREAM_DECODE);

                }
            }
        }


        /// <summary>
        /// Loads path and, if a chain was built, wires it in. It sets the direction, runs
        /// processing setup once per mixer pair, adds the slots to MixerVST and MixerVST to Mixer,
        /// checks the device format, restores the paused position, applies the matrix and reapplies
        /// volume. On the async cloud path Streams[0] is still 0 here, so nothing is wired;
        /// ContinueCloudStreamSetup does that later.
        /// </summary>
        public void SetupPlayStream(string path)
        {
            this.LoadStreams(path);
            if (this.Streams[0] != 0) {
                BASS_CHANNELINFO streamInfo = new BASS_CHANNELINFO();
                Bass.BASS_ChannelGetInfo(this.Streams[0], streamInfo);
                // Stores the stream's native rate without calling the Pitch setter, so the tempo
                // stage keeps that rate until Pitch is next assigned. For example, a 44100 Hz file
                // sets _Pitch to 44100.
                this._Pitch = (int)streamInfo.freq;

                // Log sample rate changes
                Utils.DeepLogWrite($"SetupPlayStream - Sample rate: {streamInfo.freq}Hz, updating Pitch to {this._Pitch}");

                // Re-apply the locked pitch now that the stream's actual sample rate is known.
                PitchSliderViewModel.Instance?.ReapplyLockedPitch((float)streamInfo.freq);

                // IsDirection set means backwards: -1 plays the reverse stage backwards and 1
                // plays it forwards, applied to each slot's reverse stage.
                if (InfoStripViewModel.Instance.IsDirection) {
                    Bass.BASS_ChannelSetAttribute(this.StreamsTempo[0], BASSAttribute.BASS_ATTRIB_REVERSE_DIR, -1f);
                    if (_IsSplitFiles) {
                        for (int i = 1; i < 16; i++) {
                            Bass.BASS_ChannelSetAttribute(this.StreamsTempo[i], BASSAttribute.BASS_ATTRIB_REVERSE_DIR, -1f);
                        }
                    }
                } else {
                    Bass.BASS_ChannelSetAttribute(this.StreamsTempo[0], BASSAttribute.BASS_ATTRIB_REVERSE_DIR, 1f);
                    if (_IsSplitFiles) {
                        for (int i = 1; i < 16; i++) {
                            Bass.BASS_ChannelSetAttribute(this.StreamsTempo[i], BASSAttribute.BASS_ATTRIB_REVERSE_DIR, 1f);
                        }
                    }
                }
                if (!this.VSTInit) {
                    ProcessViewModel.Instance.VSTSetup(this.Mixer, this.MixerVST);
                    this.VSTInit = true;
                }
                // Single file: the track enters MixerVST at its front speakers. MixerVST joins
                // Mixer with BASS_MIXER_MATRIX, so UpdateMatrix decides which of MixerVST's 16
                // channels reach which output.
                if (!_IsSplitFiles) {
                    BassMix.BASS_Mixer_StreamAddChannel(this.MixerVST, this.Streams[0], BASSFlag.BASS_SPEAKER_FRONT | BASSFlag.BASS_MIXER_BUFFER | BASSFlag.BASS_MIXER_NORAMPIN);
                    BassMix.BASS_Mixer_StreamAddChannel(this.Mixer, this.MixerVST, BASSFlag.BASS_MIXER_MATRIX | BASSFlag.BASS_MIXER_BUFFER | BASSFlag.BASS_MIXER_NORAMPIN);
                    BASSError myerrorcode9 = Bass.BASS_ErrorGetCode();
                    Bass.BASS_ChannelSetAttribute(this.Mixer, BASSAttribute.BASS_ATTRIB_NORAMP, 2f);
                    Bass.BASS_ChannelSetAttribute(this.MixerVST, BASSAttribute.BASS_ATTRIB_NORAMP, 2f);
                } else {
                    // Split mode: each mono slot takes one MixerVST channel. Slot i goes to
                    // speaker pair i/2+1, on the left when i is even and the right when i is odd.
                    // For example, slot 5 goes to pair 3 right, the sixth channel, which matches
                    // matrix input 5.
                    BassMix.BASS_Mixer_StreamAddChannel(this.MixerVST, this.Streams[0], BASSFlag.BASS_SPEAKER_PAIR1 | BASSFlag.BASS_SPEAKER_LEFT | BASSFlag.BASS_MIXER_BUFFER | BASSFlag.BASS_MIXER_NORAMPIN);
                    BassMix.BASS_Mixer_StreamAddChannel(this.MixerVST, this.Streams[1], BASSFlag.BASS_SPEAKER_PAIR1 | BASSFlag.BASS_SPEAKER_RIGHT | BASSFlag.BASS_MIXER_BUFFER | BASSFlag.BASS_MIXER_NORAMPIN);
                    BassMix.BASS_Mixer_StreamAddChannel(this.MixerVST, this.Streams[2], BASSFlag.BASS_SPEAKER_PAIR2 | BASSFlag.BASS_SPEAKER_LEFT | BASSFlag.BASS_MIXER_BUFFER | BASSFlag.BASS_MIXER_NORAMPIN);
                    BassMix.BASS_Mixer_StreamAddChannel(this.MixerVST, this.Streams[3], BASSFlag.BASS_SPEAKER_PAIR2 | BASSFlag.BASS_SPEAKER_RIGHT | BASSFlag.BASS_MIXER_BUFFER | BASSFlag.BASS_MIXER_NORAMPIN);
                    BassMix.BASS_Mixer_StreamAddChannel(this.MixerVST, this.Streams[4], BASSFlag.BASS_SPEAKER_PAIR3 | BASSFlag.BASS_SPEAKER_LEFT | BASSFlag.BASS_MIXER_BUFFER | BASSFlag.BASS_MIXER_NORAMPIN);
                    BassMix.BASS_Mixer_StreamAddChannel(this.MixerVST, this.Streams[5], BASSFlag.BASS_SPEAKER_PAIR3 | BASSFlag.BASS_SPEAKER_RIGHT | BASSFlag.BASS_MIXER_BUFFER | BASSFlag.BASS_MIXER_NORAMPIN);
                    BassMix.BASS_Mixer_StreamAddChannel(this.MixerVST, this.Streams[6], BASSFlag.BASS_SPEAKER_PAIR4 | BASSFlag.BASS_SPEAKER_LEFT | BASSFlag.BASS_MIXER_BUFFER | BASSFlag.BASS_MIXER_NORAMPIN);
                    BassMix.BASS_Mixer_StreamAddChannel(this.MixerVST, this.Streams[7], BASSFlag.BASS_SPEAKER_PAIR4 | BASSFlag.BASS_SPEAKER_RIGHT | BASSFlag.BASS_MIXER_BUFFER | BASSFlag.BASS_MIXER_NORAMPIN);
                    BassMix.BASS_Mixer_StreamAddChannel(this.MixerVST, this.Streams[8], BASSFlag.BASS_SPEAKER_PAIR5 | BASSFlag.BASS_SPEAKER_LEFT | BASSFlag.BASS_MIXER_BUFFER | BASSFlag.BASS_MIXER_NORAMPIN);
                    BassMix.BASS_Mixer_StreamAddChannel(this.MixerVST, this.Streams[9], BASSFlag.BASS_SPEAKER_PAIR5 | BASSFlag.BASS_SPEAKER_RIGHT | BASSFlag.BASS_MIXER_BUFFER | BASSFlag.BASS_MIXER_NORAMPIN);
                    BassMix.BASS_Mixer_StreamAddChannel(this.MixerVST, this.Streams[10], BASSFlag.BASS_SPEAKER_PAIR6 | BASSFlag.BASS_SPEAKER_LEFT | BASSFlag.BASS_MIXER_BUFFER | BASSFlag.BASS_MIXER_NORAMPIN);
                    BassMix.BASS_Mixer_StreamAddChannel(this.MixerVST, this.Streams[11], BASSFlag.BASS_SPEAKER_PAIR6 | BASSFlag.BASS_SPEAKER_RIGHT | BASSFlag.BASS_MIXER_BUFFER | BASSFlag.BASS_MIXER_NORAMPIN);
                    BassMix.BASS_Mixer_StreamAddChannel(this.MixerVST, this.Streams[12], BASSFlag.BASS_SPEAKER_PAIR7 | BASSFlag.BASS_SPEAKER_LEFT | BASSFlag.BASS_MIXER_BUFFER | BASSFlag.BASS_MIXER_NORAMPIN);
                    BassMix.BASS_Mixer_StreamAddChannel(this.MixerVST, this.Streams[13], BASSFlag.BASS_SPEAKER_PAIR7 | BASSFlag.BASS_SPEAKER_RIGHT | BASSFlag.BASS_MIXER_BUFFER | BASSFlag.BASS_MIXER_NORAMPIN);
                    BassMix.BASS_Mixer_StreamAddChannel(this.MixerVST, this.Streams[14], BASSFlag.BASS_SPEAKER_PAIR8 | BASSFlag.BASS_SPEAKER_LEFT | BASSFlag.BASS_MIXER_BUFFER | BASSFlag.BASS_MIXER_NORAMPIN);
                    BassMix.BASS_Mixer_StreamAddChannel(this.MixerVST, this.Streams[15], BASSFlag.BASS_SPEAKER_PAIR8 | BASSFlag.BASS_SPEAKER_RIGHT | BASSFlag.BASS_MIXER_BUFFER | BASSFlag.BASS_MIXER_NORAMPIN);
                    BassMix.BASS_Mixer_StreamAddChannel(this.Mixer, this.MixerVST, BASSFlag.BASS_MIXER_MATRIX | BASSFlag.BASS_MIXER_BUFFER | BASSFlag.BASS_MIXER_NORAMPIN);
                    Bass.BASS_ChannelSetAttribute(this.Mixer, BASSAttribute.BASS_ATTRIB_NORAMP, 1f);
                    Bass.BASS_ChannelSetAttribute(this.MixerVST, BASSAttribute.BASS_ATTRIB_NORAMP, 1f);
                }
                // The device check and possible rebuild below are skipped while a Transmitter
                // connection is active.
                if (!InfoStripViewModel.Instance.IsElvezoConnect) {
                    IntPtr mixerHandle = new IntPtr(this.Mixer);
                    String selDeviceName = _AudioOption.OutputDevice;
                    var selectedAudioDevices = from x in _AudioOption.AudioDeviceList where x.DeviceName == selDeviceName select x;
                    AudioDevice audioDevice = selectedAudioDevices.FirstOrDefault();
                    Utils.DeepLogWrite("SetupPlayStream: Mixer=" + this.Mixer.ToString());
                    // A missing device entry, mixer or track makes this rebuild BASS and the
                    // processing setup, then look up the device again by OutputDevice, which
                    // InitBASS may have changed.
                    if (audioDevice == null || this.Mixer == 0 || this.Streams[0] == 0) {
                        Utils.DeepLogWrite("SetupPlayStream: Re-call InitBASS selDeviceName=" + selDeviceName);
                        this.InitBASS();
                        ProcessViewModel.Instance.VSTSetup(this.Mixer, this.MixerVST);
                        audioDevice = _AudioOption.AudioDeviceList.FirstOrDefault(x => x.DeviceName == _AudioOption.OutputDevice);
                    }
                    try {
                        if (audioDevice != null) {
                            // BASS_SetDevice chooses the device for later device-level calls on
                            // this thread, such as the BASS_GetInfo that follows.
                            Bass.BASS_SetDevice(audioDevice.DeviceID);
                        }
                    } catch (Exception ex) {
                        Utils.LogWrite(LogEventType.Error, "Error setting audio device: " + ex.ToString());
                        return;
                    }
                    BASS_INFO bassInfo = new BASS_INFO();
                    Bass.BASS_GetInfo(bassInfo);
                    // If the open device's rate or output count differs from what the mixers were
                    // built with, both are zeroed so that InitBASS rebuilds them in the new
                    // format. InitBASS frees every channel (the chain just built with them), so
                    // the chain is built again on the new mixers.
                    if ((sampleRate != bassInfo.freq || speakers != bassInfo.speakers)) {
                        this.Mixer = 0;
                        this.MixerVST = 0;
                        this.InitBASS();
                        ProcessViewModel.Instance.VSTSetup(this.Mixer, this.MixerVST);
                        this.SetupPlayStream(path);
                        return;
                    }
                }
            }
            // The paused position is restored only after a pause that recorded a nonzero position.
            if (this.Streams[0] != 0) {
                if (this._IsPaused && this._PausePos != 0) {
                    this.SetPosition(this._PausePos);
                }
                try {
                    // An exception while building the matrix is swallowed, so the volume and pan
                    // steps below still run.
                    this.UpdateMatrix(path);
                } catch (Exception ex) { }

                this.Volume = this._Volume;
                this.Pan = this._Pan;
            }
        }
        /// <summary>
        /// Runs all of SetupPlayStream on a thread-pool thread and completes when it returns.
        /// </summary>
        public async Task SetupPlayStreamAsync(string path)
        {
            await Task.Run(() =>
            {
                SetupPlayStream(path);
            });
        }
        /// <summary>
        /// Rebuilds the chain for path without playing it. MixerVST is paused and taken out of
        /// Mixer, every handle is released through KillBASS, and the new slots are added to
        /// MixerVST only. Direction is always forward here. MixerVST is neither added back to Mixer
        /// nor given a matrix, so it stays a detached decoding mixer. Pitch, PitchFX and Speed are
        /// reapplied at the end because the new tempo handles start with default attributes.
        /// </summary>
        public void SetupPlayStream_Proc(string path)
        {
            Bass.BASS_ChannelPause(this.MixerVST);
            BassMix.BASS_Mixer_ChannelRemove(this.MixerVST);
            this.KillBASS();
            this.LoadStreams(path);
            if (this.Streams[0] != 0) {
                BASS_CHANNELINFO streamInfo = new BASS_CHANNELINFO();
                Bass.BASS_ChannelGetInfo(this.Streams[0], streamInfo);
                this._Pitch = (int)streamInfo.freq;
                Bass.BASS_ChannelSetAttribute(this.StreamsTempo[0], BASSAttribute.BASS_ATTRIB_REVERSE_DIR, 1f);
                if (_IsSplitFiles) {
                    for (int i = 1; i < 16; i++) {
                        Bass.BASS_ChannelSetAttribute(this.StreamsTempo[i], BASSAttribute.BASS_ATTRIB_REVERSE_DIR, 1f);
                    }
                }
                // Log sample rate changes
                Utils.DeepLogWrite($"Stream loaded: {path} - Sample rate: {streamInfo.freq}Hz, updating Pitch to {this._Pitch}");

                // Re-apply the locked pitch now that the stream's actual sample rate is known.
                PitchSliderViewModel.Instance?.ReapplyLockedPitch((float)streamInfo.freq);

                if (!_IsSplitFiles) {
                    // Unlike SetupPlayStream, the single-file slot is added here without
                    // BASS_MIXER_BUFFER.
                    BassMix.BASS_Mixer_StreamAddChannel(this.MixerVST, this.Streams[0], BASSFlag.BASS_SPEAKER_FRONT | BASSFlag.BASS_MIXER_NORAMPIN);
                } else {
                    BassMix.BASS_Mixer_StreamAddChannel(this.MixerVST, this.Streams[0], BASSFlag.BASS_SPEAKER_PAIR1 | BASSFlag.BASS_SPEAKER_LEFT | BASSFlag.BASS_MIXER_BUFFER | BASSFlag.BASS_MIXER_NORAMPIN);
                    BassMix.BASS_Mixer_StreamAddChannel(this.MixerVST, this.Streams[1], BASSFlag.BASS_SPEAKER_PAIR1 | BASSFlag.BASS_SPEAKER_RIGHT | BASSFlag.BASS_MIXER_BUFFER | BASSFlag.BASS_MIXER_NORAMPIN);
                    BassMix.BASS_Mixer_StreamAddChannel(this.MixerVST, this.Streams[2], BASSFlag.BASS_SPEAKER_PAIR2 | BASSFlag.BASS_SPEAKER_LEFT | BASSFlag.BASS_MIXER_BUFFER | BASSFlag.BASS_MIXER_NORAMPIN);
                    BassMix.BASS_Mixer_StreamAddChannel(this.MixerVST, this.Streams[3], BASSFlag.BASS_SPEAKER_PAIR2 | BASSFlag.BASS_SPEAKER_RIGHT | BASSFlag.BASS_MIXER_BUFFER | BASSFlag.BASS_MIXER_NORAMPIN);
                    BassMix.BASS_Mixer_StreamAddChannel(this.MixerVST, this.Streams[4], BASSFlag.BASS_SPEAKER_PAIR3 | BASSFlag.BASS_SPEAKER_LEFT | BASSFlag.BASS_MIXER_BUFFER | BASSFlag.BASS_MIXER_NORAMPIN);
                    BassMix.BASS_Mixer_StreamAddChannel(this.MixerVST, this.Streams[5], BASSFlag.BASS_SPEAKER_PAIR3 | BASSFlag.BASS_SPEAKER_RIGHT | BASSFlag.BASS_MIXER_BUFFER | BASSFlag.BASS_MIXER_NORAMPIN);
                    BassMix.BASS_Mixer_StreamAddChannel(this.MixerVST, this.Streams[6], BASSFlag.BASS_SPEAKER_PAIR4 | BASSFlag.BASS_SPEAKER_LEFT | BASSFlag.BASS_MIXER_BUFFER | BASSFlag.BASS_MIXER_NORAMPIN);
                    BassMix.BASS_Mixer_StreamAddChannel(this.MixerVST, this.Streams[7], BASSFlag.BASS_SPEAKER_PAIR4 | BASSFlag.BASS_SPEAKER_RIGHT | BASSFlag.BASS_MIXER_BUFFER | BASSFlag.BASS_MIXER_NORAMPIN);
                    BassMix.BASS_Mixer_StreamAddChannel(this.MixerVST, this.Streams[8], BASSFlag.BASS_SPEAKER_PAIR5 | BASSFlag.BASS_SPEAKER_LEFT | BASSFlag.BASS_MIXER_BUFFER | BASSFlag.BASS_MIXER_NORAMPIN);
                    BassMix.BASS_Mixer_StreamAddChannel(this.MixerVST, this.Streams[9], BASSFlag.BASS_SPEAKER_PAIR5 | BASSFlag.BASS_SPEAKER_RIGHT | BASSFlag.BASS_MIXER_BUFFER | BASSFlag.BASS_MIXER_NORAMPIN);
                    BassMix.BASS_Mixer_StreamAddChannel(this.MixerVST, this.Streams[10], BASSFlag.BASS_SPEAKER_PAIR6 | BASSFlag.BASS_SPEAKER_LEFT | BASSFlag.BASS_MIXER_BUFFER | BASSFlag.BASS_MIXER_NORAMPIN);
                    BassMix.BASS_Mixer_StreamAddChannel(this.MixerVST, this.Streams[11], BASSFlag.BASS_SPEAKER_PAIR6 | BASSFlag.BASS_SPEAKER_RIGHT | BASSFlag.BASS_MIXER_BUFFER | BASSFlag.BASS_MIXER_NORAMPIN);
                    BassMix.BASS_Mixer_StreamAddChannel(this.MixerVST, this.Streams[12], BASSFlag.BASS_SPEAKER_PAIR7 | BASSFlag.BASS_SPEAKER_LEFT | BASSFlag.BASS_MIXER_BUFFER | BASSFlag.BASS_MIXER_NORAMPIN);
                    BassMix.BASS_Mixer_StreamAddChannel(this.MixerVST, this.Streams[13], BASSFlag.BASS_SPEAKER_PAIR7 | BASSFlag.BASS_SPEAKER_RIGHT | BASSFlag.BASS_MIXER_BUFFER | BASSFlag.BASS_MIXER_NORAMPIN);
                    BassMix.BASS_Mixer_StreamAddChannel(this.MixerVST, this.Streams[14], BASSFlag.BASS_SPEAKER_PAIR8 | BASSFlag.BASS_SPEAKER_LEFT | BASSFlag.BASS_MIXER_BUFFER | BASSFlag.BASS_MIXER_NORAMPIN);
                    BassMix.BASS_Mixer_StreamAddChannel(this.MixerVST, this.Streams[15], BASSFlag.BASS_SPEAKER_PAIR8 | BASSFlag.BASS_SPEAKER_RIGHT | BASSFlag.BASS_MIXER_BUFFER | BASSFlag.BASS_MIXER_NORAMPIN);
                }
            }
            this.Pitch = this._Pitch;
            this.PitchFX = this._PitchFX;
            this.Speed = this._Speed;
        }

        /// <summary>
        /// Offsets are byte positions within each tempo stage. BassMix's setter is used because the
        /// slots are mixer sources, and every split slot receives the same offset. Does nothing
        /// when no track is loaded.
        /// </summary>
        public void SetPosition(long pausePos)
        {
            if (this.Streams[0] == 0) {
                return;
            }
            BassMix.BASS_Mixer_ChannelSetPosition(this.Streams[0], pausePos);
            if (_IsSplitFiles) {
                for (int i = 1; i < 16; i++) {
                    BassMix.BASS_Mixer_ChannelSetPosition(this.Streams[i], pausePos);
                }
            }
            // Flag and mask are both BASS_MIXER_NORAMPIN, which sets that flag on slot 0 so it
            // resumes without a volume ramp-in.
            BassMix.BASS_Mixer_ChannelFlags(this.Streams[0], BASSFlag.BASS_MIXER_NORAMPIN, BASSFlag.BASS_MIXER_NORAMPIN);
        }
        /// <summary>
        /// Output callback: fills buffer with up to length bytes pulled from Mixer. A short read is
        /// padded with zeros; for example, 3000 bytes returned for 4096 requested leaves bytes 3000
        /// to 4095 at 0, while the returned count stays 3000. When a record stream exists, its data
        /// is then read into the same buffer. Exceptions are swallowed, and a BASS error of -1 is
        /// reported as 0 bytes.
        /// </summary>
        public unsafe int WASAPIPROC(IntPtr buffer, int length, IntPtr user)
        {
            int ret = -1;
            try {
                ret = Bass.BASS_ChannelGetData(this.Mixer, buffer, length);
                if (ret > 0 && ret < length) {
                    byte* pBuffer = (byte*)buffer;
                    for (int i = ret; i < length; i++) {
                        pBuffer[i] = 0;
                    }
                }
                if (MainWindowViewModel.Instance.recordStream != 0) {
                    BASS_WASAPI_INFO wInfo = BassWasapi.BASS_WASAPI_GetInfo();
                    if (wInfo != null) {
                        int chns = wInfo.chans;
                        int res = Bass.BASS_ChannelGetData(MainWindowViewModel.Instance.recordStream, buffer, length);
                    }
                }
            } catch (Exception ex) {
            }
            if (ret != -1) {
                return ret;
            }
            return 0;
        }

        /// <summary>Cancel any in-flight cloud stream request.</summary>
        public void CancelPendingCloudStream()
        {
            // After this, a running LoadCloudStreamAsync sees its token cancelled, frees any
            // stream it created, and does not attach it.
            _cloudStreamCts?.Cancel();
            _cloudStreamCts?.Dispose();
            _cloudStreamCts = null;
        }

        /// <summary>
        /// Creates the URL stream off the UI thread, then attaches it on the UI thread. Each call
        /// cancels the previous request. The token is checked after creation and again inside the
        /// UI callback, so a request superseded at any point frees its stream instead of
        /// overwriting Streams[0]. Failure and cancellation only turn the loading indicator off.
        /// </summary>
        private async Task LoadCloudStreamAsync(string path, DOWNLOADPROC downloadProc)
        {
            // Cancel any previous in-flight request
            _cloudStreamCts?.Cancel();
            _cloudStreamCts?.Dispose();
            _cloudStreamCts = new CancellationTokenSource();
            var token = _cloudStreamCts.Token;

            // The loading indicator is shown and the playhead hidden before the blocking create
            // call starts.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                WaveformViewModel.Instance.IsCloudLoading = true;
                WaveformViewModel.Instance.CloudLoadingText = "Streaming...";
                WaveformViewModel.Instance.mrkPlayHeadVisible = false;
            });

            try
            {
                // With the token, Task.Run skips the work if cancellation came before it started
                // and raises OperationCanceledException. Once BASS_StreamCreateURL is running, it
                // is not interrupted; the checks after it handle that case.
                int stream = await Task.Run(() =>
                {
                    token.ThrowIfCancellationRequested();
                    // The random number is passed as the user value that BASS hands to
                    // downloadProc.
                    return Bass.BASS_StreamCreateURL(path, 0, BASSFlag.BASS_STREAM_DECODE, downloadProc, new IntPtr(this.RandomNumber()));
                }, token);

                if (token.IsCancellationRequested)
                {
                    // Free the stream handle safely if it was created
                    if (stream != 0) Bass.BASS_StreamFree(stream);
                    return;
                }

                if (stream == 0)
                {
                    Utils.LogWrite(LogEventType.Error, "LoadCloudStreamAsync: Failed to create stream for: " + path);
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        WaveformViewModel.Instance.IsCloudLoading = false;
                    });
                    return;
                }

                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (token.IsCancellationRequested)
                    {
                        Bass.BASS_StreamFree(stream);
                        return;
                    }
                    // As in LoadStreams for URLs, the source goes straight into the tempo stage
                    // with no reverse stage.
                    this.StreamsRev[0] = stream;
                    this.Streams[0] = BassFx.BASS_FX_TempoCreate(this.StreamsRev[0], BASSFlag.BASS_FX_FREESOURCE | BASSFlag.BASS_STREAM_DECODE);
                    WaveformViewModel.Instance.IsWaveformVisible = true;
                    MainWindowViewModel.ShowCloudControls(true);
                    WaveformViewModel.Instance.IsCloudLoading = false;
                    this.ContinueCloudStreamSetup(path);
                });
            }
            catch (OperationCanceledException)
            {
                Utils.DeepLogWrite("LoadCloudStreamAsync: Cancelled by user");
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    WaveformViewModel.Instance.IsCloudLoading = false;
                });
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "LoadCloudStreamAsync Error: " + ex.ToString());
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    WaveformViewModel.Instance.IsCloudLoading = false;
                });
            }
        }

        /// <summary>
        /// Does for the async cloud stream what SetupPlayStream does for local files, then starts
        /// playback through Play. Play finds Streams[0] already set and does not load again.
        /// MixerVST is removed from Mixer first, so the re-add below starts from a single
        /// connection.
        /// </summary>
        private void ContinueCloudStreamSetup(string path)
        {
            if (this.Streams[0] == 0)
                return;

            BassMix.BASS_Mixer_ChannelPause(this.MixerVST);
            BassMix.BASS_Mixer_ChannelRemove(this.MixerVST);

            var info = Bass.BASS_ChannelGetInfo(this.Streams[0]);
            // This overload returns null when the handle is no longer valid, for example after a
            // newer request has freed it.
            if (info == null)
            {
                Utils.DeepLogWrite("ContinueCloudStreamSetup: BASS_ChannelGetInfo returned null — stream may have been freed");
                return;
            }

            this._Pitch = info.freq;
            Utils.DeepLogWrite($"ContinueCloudStreamSetup - Sample rate: {info.freq}Hz, updating Pitch to {this._Pitch}");

            PitchSliderViewModel.Instance?.ReapplyLockedPitch(info.freq);

            if (!this.VSTInit) {
                ProcessViewModel.Instance.VSTSetup(this.Mixer, this.MixerVST);
                this.VSTInit = true;
            }

            BassMix.BASS_Mixer_StreamAddChannel(this.MixerVST, this.Streams[0], BASSFlag.BASS_SPEAKER_FRONT | BASSFlag.BASS_MIXER_BUFFER | BASSFlag.BASS_MIXER_NORAMPIN);
            BassMix.BASS_Mixer_StreamAddChannel(this.Mixer, this.MixerVST, BASSFlag.BASS_MIXER_MATRIX | BASSFlag.BASS_MIXER_BUFFER | BASSFlag.BASS_MIXER_NORAMPIN);

            var errorCode = Bass.BASS_ErrorGetCode();
            if (errorCode != BASSError.BASS_OK)
                Utils.DeepLogWrite($"ContinueCloudStreamSetup BASS Error: >> {errorCode}");

            Bass.BASS_ChannelSetAttribute(this.Mixer, BASSAttribute.BASS_ATTRIB_NORAMP, 2.0f);
            Bass.BASS_ChannelSetAttribute(this.MixerVST, BASSAttribute.BASS_ATTRIB_NORAMP, 2.0f);

            this.UpdateMatrix(path);
            this.Volume = this._Volume;
            this.Pan = this._Pan;

            MainWindowViewModel.Instance.StartCloudProgress();

            Play(path);
        }
        /// <summary>
        /// Pause runs first, so the current position lands in _PausePos, which Stop does not clear.
        /// All slots and their inner stages are stopped and freed, then ZeroStreams zeroes the
        /// arrays and _IsPaused is cleared. Errors are logged and swallowed.
        /// </summary>
        public void Stop()
        {
            try {
                Pause();
                ZeroMeters();
                RealTimeMeterService.Instance.OnPlaybackStateChanged();
                if (this.Streams[0] != 0) {
                    Bass.BASS_ChannelStop(this.Streams[0]);
                    BassMix.BASS_Mixer_ChannelRemove(this.Streams[0]);
                    Bass.BASS_StreamFree(this.Streams[0]);
                    Bass.BASS_StreamFree(this.StreamsRev[0]);
                    Bass.BASS_StreamFree(this.StreamsTempo[0]);
                }
                if (_IsSplitFiles) {
                    for (int i = 1; i < this.Streams.Length; i++) {
                        if (this.Streams[i] != 0) {
                            Bass.BASS_ChannelStop(this.Streams[i]);
                            Bass.BASS_StreamFree(this.Streams[i]);
                            Bass.BASS_StreamFree(this.StreamsRev[i]);
                            Bass.BASS_StreamFree(this.StreamsTempo[i]);
                        }
                    }
                }
                this.ZeroStreams();
                this._IsPaused = false;
            } catch (Exception ex) {
                Utils.DeepLogWrite("Stop: Exception occured. ex:" + ex.ToString());
            }
        }
        /// <summary>
        /// Records the position and stops the tempo stages; the mixers are left running. The
        /// position is read only while Mixer is playing and none of the three waveform markers is
        /// visible; otherwise the earlier _PausePos stays. A position at or past the end wraps to
        /// 0, so a 1,000,000-byte track paused at byte 1,000,000 resumes from the start.
        /// </summary>
        public void Pause()
        {
            ZeroMeters();
            RealTimeMeterService.Instance.OnPlaybackStateChanged();
            if (IsPlaying()) {
                if (!WaveformViewModel.Instance.mrkSyncVisible && !WaveformViewModel.Instance.mrkInYellowVisible && !WaveformViewModel.Instance.mrkTriggerVisible) {
                    this._PausePos = BassMix.BASS_Mixer_ChannelGetPosition(this.Streams[0], BASSMode.BASS_POS_BYTE);
                }

                long length = Bass.BASS_ChannelGetLength(this.Streams[0], BASSMode.BASS_POS_BYTE);
                if (this._PausePos >= length)
                    this._PausePos = 0;
            }

            this._IsPaused = true;
            if (this.Streams[0] != 0) {
                Bass.BASS_ChannelStop(this.Streams[0]);
            }
            if (_IsSplitFiles) {
                for (int i = 1; i < this.Streams.Length; i++) {
                    if (this.Streams[i] != 0) {
                        Bass.BASS_ChannelStop(this.Streams[i]);
                    }
                }
            }
        }

        public int GetDevice()
        {
            return Bass.BASS_GetDevice();
        }
        /// <summary>
        /// Returns BASS's result and always logs the last error code, which reads BASS_OK after a
        /// success.
        /// </summary>
        public bool SetDevice(int device)
        {
            bool result = Bass.BASS_SetDevice(device);
            BASSError ErrCode = Bass.BASS_ErrorGetCode();
            Utils.UserLogWrite(LogEventType.Information, "SetDevice Error code:" + ErrCode.ToString());
            return result;
        }

        /// <summary>
        /// Shapes the 16 meters for chans channels on the main thread. At least 8 stay visible,
        /// meters past the channel count are dimmed to 0.2 opacity, and meters past the visible
        /// range get zero width. For example, chans 4 shows meters 1 to 8 with 5 to 8 dimmed, and
        /// chans 12 shows 1 to 12 and hides 13 to 16.
        /// </summary>
        public void Init_QAP(int chans)
        {
            if (QAPViewModel.Instance == null)
                return;

            System.Reactive.Concurrency.Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
            {
                // Ensure at least 8 channels are visible
                QAPViewModel.Instance.SetMeterVisibleRange(true, 1, chans > 8 ? chans : 8);
                QAPViewModel.Instance.SetMeterVisibleRange(false, chans > 8 ? chans + 1 : 9, 16);

                // Adjust opacity for visible and hidden channels
                QAPViewModel.Instance.SetMeterOpacityRange(1, 1, chans);
                QAPViewModel.Instance.SetMeterOpacityRange(0.2, chans + 1, 16);

                // Distribute widths
                QAPViewModel.Instance.SetMeterWidthRange(new GridLength(1, GridUnitType.Star), 1, chans > 8 ? chans : 8);
                QAPViewModel.Instance.SetMeterWidthRange(new GridLength(0, GridUnitType.Pixel), chans > 8 ? chans + 1 : 9, 16);
            });
        }


        /// <summary>
        /// Builds the chain if needed, reapplies pitch, pitch shift and speed to the tempo handles,
        /// seeks, starts Mixer and recreates the peak meter. The start byte is _PausePos, replaced
        /// by _DeActivePos when set, then by a pending skip-silence position, and last by a pending
        /// mini-waveform seek, which overrides all the others. Nothing happens during copy
        /// processing or when no chain can be built.
        /// </summary>
        public void Play(string path)
        {
            if (MainWindowViewModel.Instance.IsCopyProcessing) {
                return;
            }
            if (this.Streams[0] == 0) {
                this.SetupPlayStream(path);
            }
            if (Streams[0] == 0) {
                return;
            }
            this.Pitch = this._Pitch;
            this.PitchFX = this._PitchFX;
            this.Speed = this._Speed;
            // De-Activated But Remain Pos
            if (_DeActivePos != -1L) {
                // Reactived
                _PausePos = _DeActivePos;
                _DeActivePos = -1L;
            }

            // If a skip-silence position is pending, start at that time, otherwise start at _PausePos
            long _PlayPos = _PausePos;
            if (_SkipSilencePos > 0) {
                WaveformViewModel.Instance.mrkPlayHeadVisible = false;
                _PlayPos = _SkipSilencePos;
                _SkipSilencePos = 0;
            } else {
                // For local files the playhead moves to the left edge of the waveform and is
                // shown. URL playback does the same near the end of this method.
                if (!path.StartsWith("http")) {
                    Thickness margin1 = WaveformViewModel.Instance.mrkPlayHeadMargin;
                    WaveformViewModel.Instance.mrkPlayHeadMargin = new Thickness(0, margin1.Top, margin1.Right, margin1.Bottom);
                    WaveformViewModel.Instance.mrkPlayHeadVisible = true;
                }
            }

            // Mini-waveform seek override: apply pending seek position
            var mwResultsVM = ResultsViewModel.Instance;
            // The ratio is a fraction of the stream's byte length, and -1 means no seek is
            // pending. For example, 0.25 of a 4,000,000-byte stream starts at byte 1,000,000, and
            // that value is also stored as _PausePos.
            if (mwResultsVM != null && mwResultsVM.dMiniWaveformPendingSeekRatio >= 0)
            {
                double ratio = mwResultsVM.dMiniWaveformPendingSeekRatio;
                mwResultsVM.dMiniWaveformPendingSeekRatio = -1;
                mwResultsVM.bMiniWaveformSeekPending = false;

                // Convert ratio to byte position
                long streamLength = Bass.BASS_ChannelGetLength(this.Streams[0]);
                if (streamLength > 0)
                {
                    _PlayPos = (long)(ratio * streamLength);
                    _PausePos = _PlayPos;
                }
            }


            BassMix.BASS_Mixer_ChannelSetPosition(Mixer, _PlayPos);
            BassMix.BASS_Mixer_ChannelSetPosition(Streams[0], _PlayPos);
            // Restart is true, so Mixer's playback buffer is discarded and refilled from the new
            // positions.
            Bass.BASS_ChannelPlay(Mixer, true);

            var errorCode = Bass.BASS_ErrorGetCode();
            if (errorCode != BASSError.BASS_OK) {
                Utils.DeepLogWrite("Play: BASS Error Code: >>  B-" + errorCode);
            }
            // On a start or handle error, all slots are freed, both mixers are zeroed and rebuilt
            // by InitBASS, and Play returns without starting, so playback must be requested again.
            // InitBASS has cleared VSTInit, so the next SetupPlayStream runs VSTSetup on the new
            // pair.
            if (errorCode == BASSError.BASS_ERROR_START || errorCode == BASSError.BASS_ERROR_HANDLE) {
                ZeroStreams();
                Mixer = 0;
                MixerVST = 0;
                InitBASS();
                Utils.LogWrite(LogEventType.Error, "Play: BASS_ERROR_START: Audio Engine was reinitialized.");
                return;
            }
            // The waveform is made visible only for local-cloud tracks or tracks that are not
            // HTTP.
            Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (MainWindowViewModel.Instance.isLocalCloud || !MainWindowViewModel.Instance.IsHttp) {
                    WaveformViewModel.Instance.IsWaveformVisible = true;
                }
            });

            // Split slots are moved to the same byte position as slot 0.
            if (this._IsSplitFiles) {
                for (int i = 1; i < this.Streams.Length; i++) {
                    if (this.Streams[i] != 0) {
                        BassMix.BASS_Mixer_ChannelSetPosition(this.Streams[i], _PlayPos);
                    }
                }
            }
            this._IsPaused = false;
            RealTimeMeterService.Instance.OnPlaybackStateChanged();
            try {
                if (this.Streams[0] != 0) {
                    // The old meter is unhooked before it is disposed, so only the new meter's
                    // Notification reaches UpdatePeakMeterDisplay. The new meter measures slot 0,
                    // computes RMS and reports every 0.01 s.
                    if (this.peakLevelMeter != null) {
                        this.peakLevelMeter.Notification -= new EventHandler(this.UpdatePeakMeterDisplay);
                        this.peakLevelMeter.Dispose();
                    }
                    this.peakLevelMeter = new DSP_PeakLevelMeter(this.Streams[0], 1000);
                    this.peakLevelMeter.CalcRMS = true;
                    this.peakLevelMeter.UpdateTime = 0.01f;
                    this.peakLevelMeter.Notification += new EventHandler(this.UpdatePeakMeterDisplay);
                } else {
                    // Stream creation failed, likely due to a missing file or device issues
                    if (path.StartsWith("http")) {
                        System.Reactive.Concurrency.Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                        {
                            Utils.SetWaveformLabel("Cloud File Missing or Audio Device Playback Issue:");
                            Utils.ClearWaveform();
                        });
                    } else {
                        if (!File.Exists(path)) {
                            Utils.SetMark("File Missing:", true);
                            return;
                        }
                        BASSError myerrorcode16 = Bass.BASS_ErrorGetCode();
                        Utils.LogWrite(LogEventType.Error, "BASS Stream Error: >> D" + myerrorcode16.ToString());
                        Utils.ShowInfoMessageWithAction(
                                    LogEventType.Error,
                                    "Audio Engine Playback Issue:",
                                    "Error: " + myerrorcode16.ToString() + "\r\n" + "If you keep seeing this, try changing your audio device in the 'Audio Engine' section of the 'Options Page'.",
                                    "Go to the Audio Engine Page",
                                    false, 8000, true, false,
                                    () => {
                                        elvezoOptions.Instance.MainOption.LastOpenedOptionTab = OptionTabs.Audio;
                                        if (OptionsView.Instance != null) {
                                            OptionsView.Instance.OptionNavigate(typeof(elvezo.Views.Options.AudioOptionView));
                                        }
                                        elvezoFactory.Instance.ShowOptionsPage();
                                    });
                    }
                }
            } catch (Exception) {
            }

            // URLs start the cloud progress display; local files hide the cloud controls and clear
            // isDownloading.
            if (path.StartsWith("http")) {
                MainWindowViewModel.Instance.StartCloudProgress();
            } else {
                MainWindowViewModel.ShowCloudControls(false);
                MainWindowViewModel.Instance.isDownloading = false;
            }
            if (path.StartsWith("http")) {
                Thickness margin2 = WaveformViewModel.Instance.mrkPlayHeadMargin;
                WaveformViewModel.Instance.mrkPlayHeadMargin = new Thickness(0, margin2.Top, margin2.Right, margin2.Bottom);
                WaveformViewModel.Instance.mrkPlayHeadVisible = true;
            }
            // When dTimeCode is 0, the remaining-time field is 70 units wide and the time-code
            // checkbox is dimmed to 0.3; otherwise the field is 40 units wide at full opacity.
            System.Reactive.Concurrency.Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
            {
                if (MainWindowViewModel.Instance.dTimeCode == 0) {
                    InfoStripViewModel.Instance.ChkTCOpacity = 0.3;
                    InfoStripViewModel.Instance.TxtTimeRemainingWidth = 70.0;
                } else {
                    InfoStripViewModel.Instance.ChkTCOpacity = 1.0;
                    InfoStripViewModel.Instance.TxtTimeRemainingWidth = 40.0;

                }
            });
        }

        /// <summary>
        /// Only builds and wires the chain; playback is left to a later Play or toggle.
        /// </summary>
        public void PlayAndPause(string path)
        {
            this.SetupPlayStream(path);
        }


        public void FreeBASS()
        {
            return;
        }

        /// <summary>
        /// Pause records the position and Stop frees and zeroes every slot. The loops after them
        /// run only if slot 0 is still nonzero at that point.
        /// </summary>
        public void KillBASS()
        {
            this.Pause();
            this.Stop();
            if (this.Streams[0] != 0) {
                for (int i = 0; i < this.Streams.Length; i++) {
                    if (Streams[i] != 0) {
                        Bass.BASS_ChannelStop(Streams[i]);
                        BassMix.BASS_Mixer_ChannelRemove(this.Streams[i]);
                        Bass.BASS_StreamFree(this.Streams[i]);
                        this.Streams[i] = 0;
                    }
                }
                for (int i = 0; i < this.StreamsRev.Length; i++) {
                    if (StreamsRev[i] != 0) {
                        Bass.BASS_ChannelStop(StreamsRev[i]);
                        Bass.BASS_StreamFree(this.StreamsRev[i]);
                        this.StreamsRev[i] = 0;
                    }
                }
                for (int i = 0; i < this.StreamsTempo.Length; i++) {
                    if (StreamsTempo[i] != 0) {
                        Bass.BASS_ChannelStop(StreamsTempo[i]);
                        Bass.BASS_StreamFree(this.StreamsTempo[i]);
                        this.StreamsTempo[i] = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Branches on slot 0's state: playing pauses, stopped plays, stalled is only logged, and
        /// paused does nothing.
        /// </summary>
        public void TogglePausePlay(string path)
        {
            BASSActive state = Bass.BASS_ChannelIsActive(this.Streams[0]);
            if (state != BASSActive.BASS_ACTIVE_PAUSED) {
                if (state == BASSActive.BASS_ACTIVE_PLAYING) {
                    this.Pause();
                    return;
                }
                if (state == BASSActive.BASS_ACTIVE_STALLED) {
                    Utils.LogWrite(LogEventType.Error, "Bass Stalled!!");
                    return;
                }
                if (state == BASSActive.BASS_ACTIVE_STOPPED) {
                    this.Play(path);
                    return;
                }
            }
        }
        public bool ImportingStarted()
        {
            return false;
        }


        private delegate uint WASAPISTREAMPROC(IntPtr buffer, uint length, IntPtr user);

        public delegate uint StreamProc(IntPtr bffer, uint length);

        private StreamProc originalStreamProc;
        #endregion
        /// <summary>
        /// Runs on the finalizer thread when the player is collected. It disposes the meter, stops
        /// and frees the slots, frees plugins (handle 0 means every loaded plugin), and releases
        /// BASS.
        /// </summary>
        ~SoundPlayer()
        {
            if (peakLevelMeter != null) {
                peakLevelMeter.Dispose();
                peakLevelMeter = null;
            }
            this.Stop();
            Bass.BASS_PluginFree(0);

            Bass.BASS_PluginFree(plgWMA);
            Bass.BASS_PluginFree(plgAAC);
            Bass.BASS_Free();
        }

        #region AVALONIA DISPATCHER TIMER
        private DispatcherTimer positionTimer = new DispatcherTimer(DispatcherPriority.ApplicationIdle);
        private long channelLength = 0;
        private long currentChannelPosition = 0;

        /// <summary>
        /// Raises PropertyChanged only when the value actually changes. The setter is protected, so
        /// only this class and its subclasses update it.
        /// </summary>
        public long ChannelLength
        {
            get { return channelLength; }
            protected set
            {
                long oldValue = channelLength;
                channelLength = value;
                if (oldValue != channelLength) {
                    NotifyPropertyChanged("ChannelLength");
                }
            }
        }
        /// <summary>
        /// Public setter with the same notify-only-on-change behavior as ChannelLength.
        /// </summary>
        public long ChannelPosition
        {
            get { return currentChannelPosition; }
            set
            {
                long oldValue = currentChannelPosition;
                currentChannelPosition = value;
                if (oldValue != currentChannelPosition) {
                    NotifyPropertyChanged("ChannelPosition");
                }
            }
        }
        private void NotifyPropertyChanged(String info)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(info));
        }
        #endregion
        #region ISpectrumPlayer Members

        /// <summary>
        /// Passed as the length argument of BASS_ChannelGetData, where BASS reads it as a
        /// 4096-point FFT request rather than a byte count.
        /// </summary>
        private int maxFFT = (int)BASSData.BASS_DATA_FFT4096;
        /// <summary>
        /// Used only by GetFFTFrequencyIndex. Unlike sampleRate, InitBASS does not update it from
        /// the device.
        /// </summary>
        private int sampleFrequency = 48000;
        /// <summary>
        /// Device output rate. It starts at 48000 and InitBASS overwrites it from BASS_GetInfo.
        /// SetupPlayStream compares it with the open device to decide whether the mixers must be
        /// rebuilt.
        /// </summary>
        public int sampleRate = 48000;

        /// <summary>
        /// Output count of the open device, set by InitBASS. It sizes Mixer and the matrix rows,
        /// and MM clamps output indexes to it.
        /// </summary>
        public int speakers = 2;

        /// <summary>
        /// Method used in WPFSoundVisualizationLib to get FFT data and display the sonogram
        /// </summary>
        public int GetFFTData(float[] fftDataBuffer)
        {
            // Reads the FFT of the mixed output from Mixer into a temporary unmanaged buffer sized
            // for fftDataBuffer, then copies fftDataBuffer.Length floats back. Returns BASS's byte
            // count, or 0 on a BASS error or an exception.
            int value = -1;
            try {
                IntPtr ptrPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(float)) * fftDataBuffer.Length);
                value = Bass.BASS_ChannelGetData(this.Mixer, ptrPtr, maxFFT);
                Marshal.Copy(ptrPtr, fftDataBuffer, 0, fftDataBuffer.Length);
                Marshal.FreeHGlobal(ptrPtr);
            } catch {
                value = 0;
            }
            if (value != -1) {
                return value;
            }
            return 0;
        }

        /// <summary>
        /// Converts a frequency in Hz to a bin of a 4096-point FFT at sampleFrequency. For example,
        /// 1000 Hz at 48000 gives 4096 × 1000 / 48000, about bin 85.
        /// </summary>
        public int GetFFTFrequencyIndex(int frequency)
        {
            return Un4seen.Bass.Utils.FFTFrequency2Index(frequency, 4096, sampleFrequency);
        }

        /// <summary>
        /// Drops the stereo meters to 0 and the 16 QAP meters to 0.02, each only when its view
        /// model exists.
        /// </summary>
        public void ZeroMeters()
        {
            // InfoStripViewModel Meters
            if (InfoStripViewModel.Instance != null) {
                InfoStripViewModel.Instance.LeftMeter = 0;
                InfoStripViewModel.Instance.RightMeter = 0;
            }
            // QAP Meters
            if (QAPViewModel.Instance != null) {
                QAPViewModel.Instance.Meter01 = 0.02;
                QAPViewModel.Instance.Meter02 = 0.02;
                QAPViewModel.Instance.Meter03 = 0.02;
                QAPViewModel.Instance.Meter04 = 0.02;
                QAPViewModel.Instance.Meter05 = 0.02;
                QAPViewModel.Instance.Meter06 = 0.02;
                QAPViewModel.Instance.Meter07 = 0.02;
                QAPViewModel.Instance.Meter08 = 0.02;
                QAPViewModel.Instance.Meter09 = 0.02;
                QAPViewModel.Instance.Meter10 = 0.02;
                QAPViewModel.Instance.Meter11 = 0.02;
                QAPViewModel.Instance.Meter12 = 0.02;
                QAPViewModel.Instance.Meter13 = 0.02;
                QAPViewModel.Instance.Meter14 = 0.02;
                QAPViewModel.Instance.Meter15 = 0.02;
                QAPViewModel.Instance.Meter16 = 0.02;
            }
        }

        /// <summary>
        /// Runs on each peak-meter notification and reads levels on the main thread for the stereo
        /// and QAP meters. Non-split tracks read all 16 MixerVST channels in one call. Split tracks
        /// read each slot's own level and use its first value. Skipped during copy processing or
        /// when there is no meter or no track.
        /// </summary>
        private void UpdatePeakMeterDisplay(object sender, EventArgs e)
        {
            if (MainWindowViewModel.Instance.IsCopyProcessing) {
                return;
            }
            if (this.peakLevelMeter != null && this.Streams[0] != 0) {
                System.Reactive.Concurrency.Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                {
                    int floatSize = Marshal.SizeOf(typeof(float));
                    if (!_IsSplitFiles) {
                        if (this.Streams.Length != 0) {
                            float[] level = new float[16];
                            IntPtr ptr = Marshal.AllocHGlobal((floatSize * 16));
                            // Each read measures 0.12 s of audio and fills up to 16 floats, one
                            // per channel.
                            bool gotLevel = bassmix.BASS_Mixer_ChannelGetLevelEx(this.MixerVST, ptr, 0.12f, 4);
                            Marshal.Copy(ptr, level, 0, 16);
                            Marshal.FreeHGlobal(ptr);
                            if (gotLevel) {
                                // With more than two channels, levels fold into the two meters by
                                // maximum. For example, six channels give left = max(level 0, 2,
                                // 4) and right = max(level 1, 3, 5).
                                if (WaveformEngine.Instance.channels > 2) {
                                    // Use waveform engine data for more accurate multi-channel meters
                                    int visibleChannels = Math.Min(WaveformEngine.Instance.channels, level.Length);

                                    // Find peak values for left and right channels
                                    float leftPeak = 0, rightPeak = 0;
                                    for (int i = 0; i < visibleChannels; i++) {
                                        if (i % 2 == 0) // Even channels (0,2,4...) go to left meter
                                            leftPeak = Math.Max(leftPeak, level[i]);
                                        else            // Odd channels (1,3,5...) go to right meter  
                                            rightPeak = Math.Max(rightPeak, level[i]);
                                    }
                                    // If only mono, use the same value for both meters
                                    if (visibleChannels == 1)
                                        rightPeak = leftPeak;

                                    InfoStripViewModel.Instance.LeftMeter = leftPeak;
                                    InfoStripViewModel.Instance.RightMeter = rightPeak;
                                } else {
                                    // Keep central stereo displays synchronized with first channel
                                    InfoStripViewModel.Instance.LeftMeter = level[0];
                                    if (level.Length > 1) {
                                        InfoStripViewModel.Instance.RightMeter = level[1];
                                    }
                                }
                            }
                        }
                    } else {
                        // For multiple mono files, read each channel separately from the mixer
                        if (this.Streams.Length != 0) {
                            // Split mode: slot 0's level drives the left meter and slot 1's level
                            // drives the right meter.
                            float[] level = new float[16];
                            IntPtr ptr = Marshal.AllocHGlobal((floatSize * 16));
                            bool gotLevel = bassmix.BASS_Mixer_ChannelGetLevelEx(this.Streams[0], ptr, 0.12f, 4);
                            Marshal.Copy(ptr, level, 0, 16);
                            Marshal.FreeHGlobal(ptr);
                            if (gotLevel) {
                                InfoStripViewModel.Instance.LeftMeter = level[0];
                            }
                        }
                        if (this.Streams.Length > 1) {
                            float[] level = new float[16];
                            IntPtr ptr = Marshal.AllocHGlobal((floatSize * 16));
                            bool gotLevel = bassmix.BASS_Mixer_ChannelGetLevelEx(this.Streams[1], ptr, 0.12f, 4);
                            Marshal.Copy(ptr, level, 0, 16);
                            Marshal.FreeHGlobal(ptr);
                            if (gotLevel) {
                                InfoStripViewModel.Instance.RightMeter = level[0];
                            }
                        }
                    }

                    // QAP
                    if (MainWindowViewModel.Instance.Version == VersionControl.QAP) {
                        // QAP meter n shows level n-1 for each channel WaveformEngine reports.
                        // Meters beyond that count keep their last value.
                        if (!_IsSplitFiles) {
                            float[] level = new float[16];
                            IntPtr ptr = Marshal.AllocHGlobal((floatSize * 16));
                            bool gotLevel = bassmix.BASS_Mixer_ChannelGetLevelEx(this.MixerVST, ptr, 0.12f, 4);
                            Marshal.Copy(ptr, level, 0, 16);
                            Marshal.FreeHGlobal(ptr);
                            if (gotLevel) {
                                QAPViewModel.Instance.Meter01 = level[0];
                                if (WaveformEngine.Instance.channels > 1) {
                                    QAPViewModel.Instance.Meter02 = level[1];
                                }
                                if (WaveformEngine.Instance.channels > 2) {
                                    QAPViewModel.Instance.Meter03 = level[2];
                                }
                                if (WaveformEngine.Instance.channels > 3) {
                                    QAPViewModel.Instance.Meter04 = level[3];
                                }
                                if (WaveformEngine.Instance.channels > 4) {
                                    QAPViewModel.Instance.Meter05 = level[4];
                                }
                                if (WaveformEngine.Instance.channels > 5) {
                                    QAPViewModel.Instance.Meter06 = level[5];
                                }
                                if (WaveformEngine.Instance.channels > 6) {
                                    QAPViewModel.Instance.Meter07 = level[6];
                                }
                                if (WaveformEngine.Instance.channels > 7) {
                                    QAPViewModel.Instance.Meter08 = level[7];
                                }
                                if (WaveformEngine.Instance.channels > 8) {
                                    QAPViewModel.Instance.Meter09 = level[8];
                                }
                                if (WaveformEngine.Instance.channels > 9) {
                                    QAPViewModel.Instance.Meter10 = level[9];
                                }
                                if (WaveformEngine.Instance.channels > 10) {
                                    QAPViewModel.Instance.Meter11 = level[10];
                                }
                                if (WaveformEngine.Instance.channels > 11) {
                                    QAPViewModel.Instance.Meter12 = level[11];
                                }
                                if (WaveformEngine.Instance.channels > 12) {
                                    QAPViewModel.Instance.Meter13 = level[12];
                                }
                                if (WaveformEngine.Instance.channels > 13) {
                                    QAPViewModel.Instance.Meter14 = level[13];
                                }
                                if (WaveformEngine.Instance.channels > 14) {
                                    QAPViewModel.Instance.Meter15 = level[14];
                                }
                                if (WaveformEngine.Instance.channels > 15) {
                                    QAPViewModel.Instance.Meter16 = level[15];
                                }
                            }
                        } else {
                            // Split mode: each slot's first level value drives the QAP meter with
                            // the same number, slot 0 feeding Meter01.
                            if (this.Streams.Length != 0) {
                                float[] level = new float[16];
                                IntPtr ptr = Marshal.AllocHGlobal((floatSize * 16));
                                bassmix.BASS_Mixer_ChannelGetLevelEx(this.Streams[0], ptr, 0.12f, 4);
                                Marshal.Copy(ptr, level, 0, 16);
                                Marshal.FreeHGlobal(ptr);
                                if (level != null) {
                                    QAPViewModel.Instance.Meter01 = level[0];
                                }
                            }
                            if (this.Streams.Length > 1) {
                                float[] level = new float[16];
                                IntPtr ptr = Marshal.AllocHGlobal((floatSize * 16));
                                bassmix.BASS_Mixer_ChannelGetLevelEx(this.Streams[1], ptr, 0.12f, 4);
                                Marshal.Copy(ptr, level, 0, 16);
                                Marshal.FreeHGlobal(ptr);
                                if (level != null) {
                                    QAPViewModel.Instance.Meter02 = level[0];
                                }
                            }
                            if (this.Streams.Length > 2) {
                                float[] level = new float[16];
                                IntPtr ptr = Marshal.AllocHGlobal((floatSize * 16));
                                bassmix.BASS_Mixer_ChannelGetLevelEx(this.Streams[2], ptr, 0.12f, 4);
                                Marshal.Copy(ptr, level, 0, 16);
                                Marshal.FreeHGlobal(ptr);
                                if (level != null) {
                                    QAPViewModel.Instance.Meter03 = level[0];
                                }
                            }
                            if (this.Streams.Length > 3) {
                                float[] level = new float[16];
                                IntPtr ptr = Marshal.AllocHGlobal((floatSize * 10));
                                bassmix.BASS_Mixer_ChannelGetLevelEx(this.Streams[3], ptr, 0.12f, 4);
                                Marshal.Copy(ptr, level, 0, 10);
                                Marshal.FreeHGlobal(ptr);
                                if (level != null) {
                                    QAPViewModel.Instance.Meter04 = level[0];
                                }
                            }
                            if (this.Streams.Length > 4) {
                                float[] level = new float[16];
                                IntPtr ptr = Marshal.AllocHGlobal((floatSize * 10));
                                bassmix.BASS_Mixer_ChannelGetLevelEx(this.Streams[4], ptr, 0.12f, 4);
                                Marshal.Copy(ptr, level, 0, 10);
                                Marshal.FreeHGlobal(ptr);
                                if (level != null) {
                                    QAPViewModel.Instance.Meter05 = level[0];
                                }
                            }
                            if (this.Streams.Length > 5) {
                                float[] level = new float[16];
                                IntPtr ptr = Marshal.AllocHGlobal((floatSize * 10));
                                bassmix.BASS_Mixer_ChannelGetLevelEx(this.Streams[5], ptr, 0.12f, 4);
                                Marshal.Copy(ptr, level, 0, 10);
                                Marshal.FreeHGlobal(ptr);
                                if (level != null) {
                                    QAPViewModel.Instance.Meter06 = level[0];
                                }
                            }
                            if (this.Streams.Length > 6) {
                                float[] level = new float[16];
                                IntPtr ptr = Marshal.AllocHGlobal((floatSize * 16));
                                bassmix.BASS_Mixer_ChannelGetLevelEx(this.Streams[6], ptr, 0.12f, 4);
                                Marshal.Copy(ptr, level, 0, 16);
                                Marshal.FreeHGlobal(ptr);
                                if (level != null) {
                                    QAPViewModel.Instance.Meter07 = level[0];
                                }
                            }
                            if (this.Streams.Length > 7) {
                                float[] level = new float[16];
                                IntPtr ptr = Marshal.AllocHGlobal((floatSize * 10));
                                bassmix.BASS_Mixer_ChannelGetLevelEx(this.Streams[7], ptr, 0.12f, 4);
                                Marshal.Copy(ptr, level, 0, 10);
                                Marshal.FreeHGlobal(ptr);
                                if (level != null) {
                                    QAPViewModel.Instance.Meter08 = level[0];
                                }
                            }
                            if (this.Streams.Length > 8) {
                                float[] level = new float[16];
                                IntPtr ptr = Marshal.AllocHGlobal((floatSize * 10));
                                bassmix.BASS_Mixer_ChannelGetLevelEx(this.Streams[8], ptr, 0.12f, 4);
                                Marshal.Copy(ptr, level, 0, 10);
                                Marshal.FreeHGlobal(ptr);
                                if (level != null) {
                                    QAPViewModel.Instance.Meter09 = level[0];
                                }
                            }
                            if (this.Streams.Length > 9) {
                                float[] level = new float[16];
                                IntPtr ptr = Marshal.AllocHGlobal((floatSize * 16));
                                bassmix.BASS_Mixer_ChannelGetLevelEx(this.Streams[9], ptr, 0.12f, 4);
                                Marshal.Copy(ptr, level, 0, 16);
                                Marshal.FreeHGlobal(ptr);
                                if (level != null) {
                                    QAPViewModel.Instance.Meter10 = level[0];
                                }
                            }
                            if (this.Streams.Length > 10) {
                                float[] level = new float[16];
                                IntPtr ptr = Marshal.AllocHGlobal((floatSize * 16));
                                bassmix.BASS_Mixer_ChannelGetLevelEx(this.Streams[10], ptr, 0.12f, 4);
                                Marshal.Copy(ptr, level, 0, 16);
                                Marshal.FreeHGlobal(ptr);
                                if (level != null) {
                                    QAPViewModel.Instance.Meter11 = level[0];
                                }
                            }
                            if (this.Streams.Length > 11) {
                                float[] level = new float[16];
                                IntPtr ptr = Marshal.AllocHGlobal((floatSize * 16));
                                bassmix.BASS_Mixer_ChannelGetLevelEx(this.Streams[11], ptr, 0.12f, 4);
                                Marshal.Copy(ptr, level, 0, 16);
                                Marshal.FreeHGlobal(ptr);
                                if (level != null) {
                                    QAPViewModel.Instance.Meter12 = level[0];
                                }
                            }
                            if (this.Streams.Length > 12) {
                                float[] level = new float[16];
                                IntPtr ptr = Marshal.AllocHGlobal((floatSize * 16));
                                bassmix.BASS_Mixer_ChannelGetLevelEx(this.Streams[12], ptr, 0.12f, 4);
                                Marshal.Copy(ptr, level, 0, 16);
                                Marshal.FreeHGlobal(ptr);
                                if (level != null) {
                                    QAPViewModel.Instance.Meter13 = level[0];
                                }
                            }
                            if (this.Streams.Length > 13) {
                                float[] level = new float[16];
                                IntPtr ptr = Marshal.AllocHGlobal((floatSize * 16));
                                bassmix.BASS_Mixer_ChannelGetLevelEx(this.Streams[13], ptr, 0.12f, 4);
                                Marshal.Copy(ptr, level, 0, 16);
                                Marshal.FreeHGlobal(ptr);
                                if (level != null) {
                                    QAPViewModel.Instance.Meter14 = level[0];
                                }
                            }
                            if (this.Streams.Length > 14) {
                                float[] level = new float[16];
                                IntPtr ptr = Marshal.AllocHGlobal((floatSize * 16));
                                bassmix.BASS_Mixer_ChannelGetLevelEx(this.Streams[14], ptr, 0.12f, 4);
                                Marshal.Copy(ptr, level, 0, 16);
                                Marshal.FreeHGlobal(ptr);
                                if (level != null) {
                                    QAPViewModel.Instance.Meter15 = level[0];
                                }
                            }
                            if (this.Streams.Length > 15) {
                                float[] level = new float[16];
                                IntPtr ptr = Marshal.AllocHGlobal((floatSize * 16));
                                bassmix.BASS_Mixer_ChannelGetLevelEx(this.Streams[15], ptr, 0.12f, 4);
                                Marshal.Copy(ptr, level, 0, 16);
                                Marshal.FreeHGlobal(ptr);
                                if (level != null) {
                                    QAPViewModel.Instance.Meter16 = level[0];
                                }
                            }

                        }
                    }
                });
            }

        }

        #endregion

        #region MATRIX

        /// <summary>
        /// Frees and zeroes all three handle arrays slot by slot, outer stage first. Slots already
        /// at 0 are skipped, so a second call does nothing.
        /// </summary>
        public void ZeroStreams()
        {
            for (int i = 0; i < this.Streams.Length; i++) {
                if (this.Streams[i] != 0) {
                    Bass.BASS_StreamFree(this.Streams[i]);
                    this.Streams[i] = 0;
                }
                if (this.StreamsRev[i] != 0) {
                    Bass.BASS_StreamFree(this.StreamsRev[i]);
                    this.StreamsRev[i] = 0;
                }
                if (this.StreamsTempo[i] != 0) {
                    Bass.BASS_StreamFree(this.StreamsTempo[i]);
                    this.StreamsTempo[i] = 0;
                }
            }
        }

        /// <summary>
        /// Maps a logical output index onto Mixer's outputs. With more than two outputs and no copy
        /// processing running, it adds AudioOption.ChannelOffset, then clamps the result to [0,
        /// speakers-1]. For example, with 6 outputs and offset 2, value 1 gives 3, and value 4
        /// gives 6, which is clamped to 5. With 2 outputs, value 3 gives 1.
        /// </summary>
        private int MM(int value)
        {
            int mixwidth = speakers;
            int channelOffset = 0;
            if (mixwidth == 2) {
                channelOffset = 0;
            } else {
                channelOffset = _AudioOption.ChannelOffset;
            }
            if (channelOffset == 0 || MainWindowViewModel.Instance.IsCopyProcessing) {
                return Math.Max(0, Math.Min(value, mixwidth - 1));
            }
            value += channelOffset;
            if (value + 1 > mixwidth) {
                return mixwidth - 1;
            }
            return Math.Max(0, Math.Min(value, mixwidth - 1));

        }

        /// <summary>
        /// Sets a matrix value with bounds checking to prevent IndexOutOfRangeException
        /// </summary>
        private void SetMatrixValue(float[,] matrix, int speakerIndex, int channelIndex, float value)
        {
            // Dimension 0 holds outputs and dimension 1 holds inputs. An out-of-range cell is
            // logged and skipped; for example, output 2 on a [2,16] matrix.
            int matrixWidth = matrix.GetLength(0);
            int matrixHeight = matrix.GetLength(1);

            if (speakerIndex >= 0 && speakerIndex < matrixWidth &&
                channelIndex >= 0 && channelIndex < matrixHeight)
            {
                matrix[speakerIndex, channelIndex] = value;
            }
            else
            {
                // Log when bounds are exceeded to help debugging
                Utils.DeepLogWrite($"Matrix bounds error: speaker={speakerIndex}/{matrixWidth}, channel={channelIndex}/{matrixHeight}");
            }
        }
        /// <summary>
        /// Acts only while the sound is extracted or summed to mono. It then clears the solo,
        /// unmutes all 16 channels and rebuilds the matrix for the selected sound.
        /// </summary>
        public void ResetMatrix()
        {
            if (!WaveformViewModel.Instance.IsExtracted && !MainWindowViewModel.Instance.IsSummed2Mono) {
                return;
            }
            MainWindowViewModel.Instance.iSoloed = 0;
            MainWindowViewModel.Instance.Chan1 = 1;
            MainWindowViewModel.Instance.Chan2 = 1;
            MainWindowViewModel.Instance.Chan3 = 1;
            MainWindowViewModel.Instance.Chan4 = 1;
            MainWindowViewModel.Instance.Chan5 = 1;
            MainWindowViewModel.Instance.Chan6 = 1;
            MainWindowViewModel.Instance.Chan7 = 1;
            MainWindowViewModel.Instance.Chan8 = 1;
            MainWindowViewModel.Instance.Chan9 = 1;
            MainWindowViewModel.Instance.Chan10 = 1;
            MainWindowViewModel.Instance.Chan11 = 1;
            MainWindowViewModel.Instance.Chan12 = 1;
            MainWindowViewModel.Instance.Chan13 = 1;
            MainWindowViewModel.Instance.Chan14 = 1;
            MainWindowViewModel.Instance.Chan15 = 1;
            MainWindowViewModel.Instance.Chan16 = 1;
            this.UpdateMatrix("");
        }

        /// <summary>
        /// Mutes all 16 channels, then unmutes the given 1-based channel; any other value leaves
        /// every channel muted. It neither sets iSoloed nor calls UpdateMatrix.
        /// </summary>
        public void SoloMatrix(int channel)
        {
            MainWindowViewModel.Instance.Chan1 = 0;
            MainWindowViewModel.Instance.Chan2 = 0;
            MainWindowViewModel.Instance.Chan3 = 0;
            MainWindowViewModel.Instance.Chan4 = 0;
            MainWindowViewModel.Instance.Chan5 = 0;
            MainWindowViewModel.Instance.Chan6 = 0;
            MainWindowViewModel.Instance.Chan7 = 0;
            MainWindowViewModel.Instance.Chan8 = 0;
            MainWindowViewModel.Instance.Chan9 = 0;
            MainWindowViewModel.Instance.Chan10 = 0;
            MainWindowViewModel.Instance.Chan11 = 0;
            MainWindowViewModel.Instance.Chan12 = 0;
            MainWindowViewModel.Instance.Chan13 = 0;
            MainWindowViewModel.Instance.Chan14 = 0;
            MainWindowViewModel.Instance.Chan15 = 0;
            MainWindowViewModel.Instance.Chan16 = 0;
            switch (channel) {
            default:
                return;
            case 1:
                MainWindowViewModel.Instance.Chan1 = 1;
                return;
            case 2:
                MainWindowViewModel.Instance.Chan2 = 1;
                return;
            case 3:
                MainWindowViewModel.Instance.Chan3 = 1;
                return;
            case 4:
                MainWindowViewModel.Instance.Chan4 = 1;
                return;
            case 5:
                MainWindowViewModel.Instance.Chan5 = 1;
                return;
            case 6:
                MainWindowViewModel.Instance.Chan6 = 1;
                return;
            case 7:
                MainWindowViewModel.Instance.Chan7 = 1;
                return;
            case 8:
                MainWindowViewModel.Instance.Chan8 = 1;
                return;
            case 9:
                MainWindowViewModel.Instance.Chan9 = 1;
                return;
            case 10:
                MainWindowViewModel.Instance.Chan10 = 1;
                return;
            case 11:
                MainWindowViewModel.Instance.Chan11 = 1;
                return;
            case 12:
                MainWindowViewModel.Instance.Chan12 = 1;
                return;
            case 13:
                MainWindowViewModel.Instance.Chan13 = 1;
                return;
            case 14:
                MainWindowViewModel.Instance.Chan14 = 1;
                return;
            case 15:
                MainWindowViewModel.Instance.Chan15 = 1;
                return;
            case 16:
                MainWindowViewModel.Instance.Chan16 = 1;
                return;
            }
        }
        /// <summary>
        /// Clears the solo and unmutes all channels like ResetMatrix, but without its condition and
        /// without rebuilding the matrix.
        /// </summary>
        public void ResetMatrixForExtractOrMerge()
        {
            MainWindowViewModel.Instance.iSoloed = 0;
            MainWindowViewModel.Instance.Chan1 = 1;
            MainWindowViewModel.Instance.Chan2 = 1;
            MainWindowViewModel.Instance.Chan3 = 1;
            MainWindowViewModel.Instance.Chan4 = 1;
            MainWindowViewModel.Instance.Chan5 = 1;
            MainWindowViewModel.Instance.Chan6 = 1;
            MainWindowViewModel.Instance.Chan7 = 1;
            MainWindowViewModel.Instance.Chan8 = 1;
            MainWindowViewModel.Instance.Chan9 = 1;
            MainWindowViewModel.Instance.Chan10 = 1;
            MainWindowViewModel.Instance.Chan11 = 1;
            MainWindowViewModel.Instance.Chan12 = 1;
            MainWindowViewModel.Instance.Chan13 = 1;
            MainWindowViewModel.Instance.Chan14 = 1;
            MainWindowViewModel.Instance.Chan15 = 1;
            MainWindowViewModel.Instance.Chan16 = 1;
        }

        /// <summary>
        /// Takes mute values from the tag's per-channel flags: a muted flag gives 0, otherwise 1.
        /// The solo is cleared, and the matrix is not rebuilt here.
        /// </summary>
        public void ResetMatrixForCopy(TagModel tagModel)
        {

            MainWindowViewModel.Instance.iSoloed = 0;
            MainWindowViewModel.Instance.Chan1 = !tagModel.isMuteChans01 ? 1 : 0;
            MainWindowViewModel.Instance.Chan2 = !tagModel.isMuteChans02 ? 1 : 0;
            MainWindowViewModel.Instance.Chan3 = !tagModel.isMuteChans03 ? 1 : 0;
            MainWindowViewModel.Instance.Chan4 = !tagModel.isMuteChans04 ? 1 : 0;
            MainWindowViewModel.Instance.Chan5 = !tagModel.isMuteChans05 ? 1 : 0;
            MainWindowViewModel.Instance.Chan6 = !tagModel.isMuteChans06 ? 1 : 0;
            MainWindowViewModel.Instance.Chan7 = !tagModel.isMuteChans07 ? 1 : 0;
            MainWindowViewModel.Instance.Chan8 = !tagModel.isMuteChans08 ? 1 : 0;
            MainWindowViewModel.Instance.Chan9 = !tagModel.isMuteChans09 ? 1 : 0;
            MainWindowViewModel.Instance.Chan10 = !tagModel.isMuteChans10 ? 1 : 0;
            MainWindowViewModel.Instance.Chan11 = !tagModel.isMuteChans11 ? 1 : 0;
            MainWindowViewModel.Instance.Chan12 = !tagModel.isMuteChans12 ? 1 : 0;
            MainWindowViewModel.Instance.Chan13 = !tagModel.isMuteChans13 ? 1 : 0;
            MainWindowViewModel.Instance.Chan14 = !tagModel.isMuteChans14 ? 1 : 0;
            MainWindowViewModel.Instance.Chan15 = !tagModel.isMuteChans15 ? 1 : 0;
            MainWindowViewModel.Instance.Chan16 = !tagModel.isMuteChans16 ? 1 : 0;
        }

        /// <summary>
        /// Gathers what the matrix builders need. Returns null when no search has run, nothing is
        /// selected, no file is loaded outside copy processing, or the output count is 1 or less. A
        /// writer overrides the channel count and the per-item flags. The first tuple element is
        /// always 16 (the MixerVST width), the second is the real channel count, and the third is
        /// the output count.
        /// </summary>
        private (int mixerHeight, int writerChannelCount, int speakerCount, bool isExtracted, bool isSplitFiles, bool isDMixMono, bool isDMixStereo, bool isSummed2Mono, int solo)? GetMatrixParameters(string path, WriterData writer)
        {
            if (!MainWindowViewModel.Instance.bSearched) {
                return null;
            }
            SoundViewModel selectedSound = MainWindowViewModel.Instance.SelectedSound;
            if (selectedSound == null) {
                return null;
            }
            // An empty path stands for the selected sound's path.
            if (path == "")
                path = selectedSound.sFullPath;
            if (selectedSound.sFullPath == @"\" && !MainWindowViewModel.Instance.IsCopyProcessing) {
                // No Playback file is loaded
                return null;
            }
            // The message is shown when the sound is not extracted, no channel is soloed, and no
            // channel is muted.
            if (!WaveformViewModel.Instance.IsExtracted && (MainWindowViewModel.Instance.iSoloed == 0) && !MainWindowViewModel.Instance.bIsAnyChannelMuted()) {
                InfoStripViewModel.Instance.ShowBCMessage();
            }

            // Initialize with current values
            bool isExtracted = WaveformViewModel.Instance.IsExtracted;
            bool isSplitFiles = _IsSplitFiles;
            bool isDMixMono = QAPViewModel.Instance.IsDmixMono;
            bool isDMixStereo = QAPViewModel.Instance.IsDmixStereo;
            bool isSummed2Mono = MainWindowViewModel.Instance.IsSummed2Mono;
            int solo = MainWindowViewModel.Instance.iSoloed;

            // Get values from writer if available
            int channels = 0;
            if (isSplitFiles)
                channels = SplitCount;
            else
                channels = (int)selectedSound.channels;

            if (writer != null) {
                channels = writer.ChannelCount;
                var processedItem = writer.currentProcessedItem;
                if (processedItem != null) {
                    isSplitFiles = processedItem.isSplitFiles;
                    isDMixMono = processedItem.isDMixMono;
                    isDMixStereo = processedItem.isDMixStereo;
                    isSummed2Mono = processedItem.isSummed2Mono;
                    isExtracted = processedItem.isExtracted;
                    solo = processedItem.solo;
                }
            }

            // Fall back if channels is 0
            if (MainWindowViewModel.Instance.IsCopyProcessing || channels == 0) {
                // During copy processing, or when the count is still 0, the count is re-read by
                // opening the file; split mode keeps its count.
                if (!isSplitFiles) {
                    channels = GetChannelCountFromStream(path);
                }
            }

            // Determine mixer height
            int mixerHeight = speakers;

            // Update with Transmitter information if connected
            if (InfoStripViewModel.Instance.IsElvezoConnect) {
                // While connected, the Transmitter's channel count replaces Mixer's output count
                // as the number of matrix rows.
                mixerHeight = Transmitter.Transmitter.mChannels;
            }

            // Early return if low channel count
            if (mixerHeight <= 1) {
                return null;
            }

            // Detect a field recorder that sends 3+ channels
            if (InfoStripViewModel.Instance.IsElvezoConnect
                && (int)MainWindowViewModel.Instance.Version <= 1
                && mixerHeight > 2)
            {
                _IsFieldRecorder = true;
            }

            // License handling
            if (MainWindowViewModel.Instance.Version == VersionControl.None) {
                // With Version None, mono-to-center is switched off in the saved audio options.
                _AudioOption.IsMonoToCenterChannel = false;
            }

            // Final adjustments
            int writerChannelCount = channels;
            // A nonzero SplitCount overrides every other channel count, including the writer's.
            if (SplitCount != 0) {
                writerChannelCount = SplitCount;
            }
            channels = 16;

            return (channels, writerChannelCount, mixerHeight, isExtracted, isSplitFiles, isDMixMono,
                   isDMixStereo, isSummed2Mono, solo);
        }

        private int GetChannelCountFromStream(string path)
        {
            // Opens a throwaway decoding stream only to read its channel count and frees it in the
            // finally block. If opening fails, the count stays 0. URLs get spaces percent-encoded,
            // so "a b" becomes "a%20b".
            int tempStream = 0;
            int channels = 0;
            BASS_CHANNELINFO info = new BASS_CHANNELINFO();
            try {
                // Create a temporary stream to analyze channel info
                if (!path.StartsWith("http")) {
                    tempStream = bass.BASS_StreamCreateFile(false, GetIntPtrForPath(path), 0,
                                                           0, bass.BASS_STREAM_DECODE);
                } else {
                    // Handle URL path encoding
                    path = path.Replace(" ", "%20");
                    tempStream = bass.BASS_StreamCreateURL(Marshal.StringToHGlobalAnsi(path),
                        0, bass.BASS_STREAM_DECODE, IntPtr.Zero, IntPtr.Zero);
                }
                if (tempStream != 0) {
                    Bass.BASS_ChannelGetInfo(tempStream, info);
                }
                channels = (int)info.chans;
            } finally {
                // Clean up temporary stream if needed
                if (tempStream != 0) {
                    Bass.BASS_StreamFree(tempStream);
                }
            }
            return channels;
        }

        /// <summary>
        /// Sets the gains of MixerVST as a source of Mixer, or of writer.MixStream when a writer is
        /// given. The 2D array carries its own dimensions.
        /// </summary>
        private void ApplyMatrixToMixer(float[,] matrix, int speakers, int chans, WriterData writer)
        {
            if (writer == null) {
                // Standard playback mixer
                BassMix.BASS_Mixer_ChannelSetMatrix(MixerVST, matrix);
            } else {
                // Export/processing mixer - always 2D in this context
                BassMix.BASS_Mixer_ChannelSetMatrix(writer.MixStream, matrix);
            }
        }

        /// <summary>
        /// The flat array is row-major by output: cell (output i, input j) sits at i*chans + j. For
        /// example, with 16 inputs, output 1 input 3 is element 19.
        /// </summary>
        private void ApplyMatrixToMixer(float[] matrix, int speakers, int chans, WriterData writer)
        {
            // Convert 1D array to 2D for BASS function
            float[,] tempMatrix = new float[speakers, chans];
            for (int i = 0; i < speakers; i++) {
                for (int j = 0; j < chans; j++) {
                    tempMatrix[i, j] = matrix[i * chans + j];
                }
            }

            if (writer == null) {
                BassMix.BASS_Mixer_ChannelSetMatrix(MixerVST, tempMatrix);
            } else {
                BassMix.BASS_Mixer_ChannelSetMatrix(writer.MixStream, tempMatrix);
            }
        }

        /// <summary>
        /// Sends every input to both outputs l and r, so the summed signal plays on two speakers,
        /// or on one when l equals r. Each cell is the channel's mute value times mono times its
        /// fader gain, for inputs up to chnl. For example, with 6 outputs, order 0 and
        /// mono-to-center on, l = r = 2, so every input lands on output 2 shifted by MM's offset.
        /// </summary>
        private void ApplyMonoMatrixRouting(float[,] matrix, int speakers, int chnl, int chans,
                                          int channelOrder, int l, int r)
        {
            // Mono-to-center applies only with more than four outputs and outside copy processing.
            // The chosen output depends on whether channel order is 0, 1 or something else.
            if (_AudioOption.IsMonoToCenterChannel && speakers > 4 && !MainWindowViewModel.Instance.IsCopyProcessing) {
                if (channelOrder == 0) {
                    l = 2; r = 2;
                } else if (channelOrder == 1) {
                    l = 1; r = 1;
                } else {
                    l = 4; r = 4;
                }
            }

            float mono = 1.0f;
            // A two-channel source gets 0.7 per input, so two full-scale channels sum to 1.4 on
            // each output instead of 2.0.
            if (QAPViewModel.Instance.IsDmixMono || MainWindowViewModel.Instance.IsSummed2Mono) {
                if (chnl == 2) {
                    mono = 0.7f;
                }
            }

            // FIRST CHANNEL: Apply to both L and R outputs
            SetMatrixValue(matrix, MM(l), 0, MainWindowViewModel.Instance.Chan1 * mono * GetFaderGain(1));
            SetMatrixValue(matrix, MM(r), 0, MainWindowViewModel.Instance.Chan1 * mono * GetFaderGain(1));
            // SECOND CHANNEL: Only apply if we have 2+ channels
            if (chnl >= 2) {
                SetMatrixValue(matrix, MM(l), 1, MainWindowViewModel.Instance.Chan2 * mono * GetFaderGain(2));
                SetMatrixValue(matrix, MM(r), 1, MainWindowViewModel.Instance.Chan2 * mono * GetFaderGain(2));
            }

            if (chnl >= 3) {
                SetMatrixValue(matrix, MM(l), 2, MainWindowViewModel.Instance.Chan3 * mono * GetFaderGain(3));
                SetMatrixValue(matrix, MM(r), 2, MainWindowViewModel.Instance.Chan3 * mono * GetFaderGain(3));
            }

            if (chnl >= 4) {
                if (SplitCount == 4) {
                    // Apply Chan3 values to indices 2 and 3
                    SetMatrixValue(matrix, MM(l), 2, MainWindowViewModel.Instance.Chan3 * mono * GetFaderGain(3));
                    SetMatrixValue(matrix, MM(r), 2, MainWindowViewModel.Instance.Chan3 * mono * GetFaderGain(3));
                    SetMatrixValue(matrix, MM(l), 3, MainWindowViewModel.Instance.Chan4 * mono * GetFaderGain(4));
                    SetMatrixValue(matrix, MM(r), 3, MainWindowViewModel.Instance.Chan4 * mono * GetFaderGain(4));
                } else {
                    // Apply Chan4 to index 3
                    SetMatrixValue(matrix, MM(l), 3, MainWindowViewModel.Instance.Chan4 * mono * GetFaderGain(4));
                    SetMatrixValue(matrix, MM(r), 3, MainWindowViewModel.Instance.Chan4 * mono * GetFaderGain(4));
                }
            }

            if (chnl >= 5) {
                SetMatrixValue(matrix, MM(l), 4, MainWindowViewModel.Instance.Chan5 * mono * GetFaderGain(5));
                SetMatrixValue(matrix, MM(r), 4, MainWindowViewModel.Instance.Chan5 * mono * GetFaderGain(5));
            }

            if (chnl >= 6) {
                SetMatrixValue(matrix, MM(l), 5, MainWindowViewModel.Instance.Chan6 * mono * GetFaderGain(6));
                SetMatrixValue(matrix, MM(r), 5, MainWindowViewModel.Instance.Chan6 * mono * GetFaderGain(6));
            }

            if (chnl >= 7) {
                SetMatrixValue(matrix, MM(l), 6, MainWindowViewModel.Instance.Chan7 * mono * GetFaderGain(7));
                SetMatrixValue(matrix, MM(r), 6, MainWindowViewModel.Instance.Chan7 * mono * GetFaderGain(7));
            }

            if (chnl >= 8) {
                SetMatrixValue(matrix, MM(l), 7, MainWindowViewModel.Instance.Chan8 * mono * GetFaderGain(8));
                SetMatrixValue(matrix, MM(r), 7, MainWindowViewModel.Instance.Chan8 * mono * GetFaderGain(8));
            }

            if (chnl >= 9) {
                SetMatrixValue(matrix, MM(l), 8, MainWindowViewModel.Instance.Chan9 * mono * GetFaderGain(9));
                SetMatrixValue(matrix, MM(r), 8, MainWindowViewModel.Instance.Chan9 * mono * GetFaderGain(9));
            }

            if (chnl >= 10) {
                SetMatrixValue(matrix, MM(l), 9, MainWindowViewModel.Instance.Chan10 * mono * GetFaderGain(10));
                SetMatrixValue(matrix, MM(r), 9, MainWindowViewModel.Instance.Chan10 * mono * GetFaderGain(10));
            }

            if (chnl >= 11) {
                SetMatrixValue(matrix, MM(l), 10, MainWindowViewModel.Instance.Chan11 * mono * GetFaderGain(11));
                SetMatrixValue(matrix, MM(r), 10, MainWindowViewModel.Instance.Chan11 * mono * GetFaderGain(11));
            }

            if (chnl >= 12) {
                SetMatrixValue(matrix, MM(l), 11, MainWindowViewModel.Instance.Chan12 * mono * GetFaderGain(12));
                SetMatrixValue(matrix, MM(r), 11, MainWindowViewModel.Instance.Chan12 * mono * GetFaderGain(12));
            }

            if (chnl >= 13) {
                SetMatrixValue(matrix, MM(l), 12, MainWindowViewModel.Instance.Chan13 * mono * GetFaderGain(13));
                SetMatrixValue(matrix, MM(r), 12, MainWindowViewModel.Instance.Chan13 * mono * GetFaderGain(13));
            }

            if (chnl >= 14) {
                SetMatrixValue(matrix, MM(l), 13, MainWindowViewModel.Instance.Chan14 * mono * GetFaderGain(14));
                SetMatrixValue(matrix, MM(r), 13, MainWindowViewModel.Instance.Chan14 * mono * GetFaderGain(14));
            }

            if (chnl >= 15) {
                SetMatrixValue(matrix, MM(l), 14, MainWindowViewModel.Instance.Chan15 * mono * GetFaderGain(15));
                SetMatrixValue(matrix, MM(r), 14, MainWindowViewModel.Instance.Chan15 * mono * GetFaderGain(15));
            }

            if (chnl >= 16) {
                SetMatrixValue(matrix, MM(l), 15, MainWindowViewModel.Instance.Chan16 * mono * GetFaderGain(16));
                SetMatrixValue(matrix, MM(r), 15, MainWindowViewModel.Instance.Chan16 * mono * GetFaderGain(16));
            }
        }

        /// <summary>
        /// Input 0 goes to output 0 and input 1 to output r (1, or 2 for channel order 1). With
        /// three channels input 2 goes to both sides; with four, input 2 goes left and input 3
        /// right. From five channels on, inputs 2 and 3 go to both sides, inputs 4, 6 and 8 go
        /// left, and inputs 5, 7 and 9 through 15 go right. MM applies the channel offset to every
        /// output.
        /// </summary>
        private void ApplyStereoMatrixRouting(float[,] matrix, int speakers, int chnl, int chans, int r)
        {
            SetMatrixValue(matrix, MM(0), 0, MainWindowViewModel.Instance.Chan1 * GetFaderGain(1));

            // A single channel is also copied to output r, so it is heard on both sides.
            if (chnl == 1) {
                SetMatrixValue(matrix, MM(r), 0, 1.0f * GetFaderGain(1));
            } else {
                SetMatrixValue(matrix, MM(r), 1, MainWindowViewModel.Instance.Chan2 * GetFaderGain(2));
            }

            if (chnl == 3) {
                SetMatrixValue(matrix, MM(r), 1, MainWindowViewModel.Instance.Chan2 * GetFaderGain(2));
                SetMatrixValue(matrix, MM(0), 2, MainWindowViewModel.Instance.Chan3 * GetFaderGain(3));
                SetMatrixValue(matrix, MM(r), 2, MainWindowViewModel.Instance.Chan3 * GetFaderGain(3));
            }
            if (chnl == 4) {
                SetMatrixValue(matrix, MM(0), 2, MainWindowViewModel.Instance.Chan3 * GetFaderGain(3));
                SetMatrixValue(matrix, MM(r), 3, MainWindowViewModel.Instance.Chan4 * GetFaderGain(4));
            }
            if (chnl >= 5) {
                SetMatrixValue(matrix, MM(0), 4, MainWindowViewModel.Instance.Chan5 * GetFaderGain(5));
                SetMatrixValue(matrix, MM(0), 2, MainWindowViewModel.Instance.Chan3 * GetFaderGain(3));
                SetMatrixValue(matrix, MM(r), 2, MainWindowViewModel.Instance.Chan3 * GetFaderGain(3));
                SetMatrixValue(matrix, MM(0), 3, MainWindowViewModel.Instance.Chan4 * GetFaderGain(4));
                SetMatrixValue(matrix, MM(r), 3, MainWindowViewModel.Instance.Chan4 * GetFaderGain(4));
            }
            if (chnl >= 6) {
                SetMatrixValue(matrix, MM(r), 5, MainWindowViewModel.Instance.Chan6 * GetFaderGain(6));
            }
            if (chnl >= 7) {
                SetMatrixValue(matrix, MM(0), 6, MainWindowViewModel.Instance.Chan7 * GetFaderGain(7));
            }
            if (chnl >= 8) {
                SetMatrixValue(matrix, MM(r), 7, MainWindowViewModel.Instance.Chan8 * GetFaderGain(8));
            }
            if (chnl >= 9) {
                SetMatrixValue(matrix, MM(0), 8, MainWindowViewModel.Instance.Chan9 * GetFaderGain(9));
            }
            if (chnl >= 10) {
                SetMatrixValue(matrix, MM(r), 9, MainWindowViewModel.Instance.Chan10 * GetFaderGain(10));
            }
            if (chnl >= 11) {
                SetMatrixValue(matrix, MM(r), 10, MainWindowViewModel.Instance.Chan11 * GetFaderGain(11));
            }
            if (chnl >= 12) {
                SetMatrixValue(matrix, MM(r), 11, MainWindowViewModel.Instance.Chan12 * GetFaderGain(12));
            }
            if (chnl >= 13) {
                SetMatrixValue(matrix, MM(r), 12, MainWindowViewModel.Instance.Chan13 * GetFaderGain(13));
            }
            if (chnl >= 14) {
                SetMatrixValue(matrix, MM(r), 13, MainWindowViewModel.Instance.Chan14 * GetFaderGain(14));
            }
            if (chnl >= 15) {
                SetMatrixValue(matrix, MM(r), 14, MainWindowViewModel.Instance.Chan15 * GetFaderGain(15));
            }
            if (chnl >= 16) {
                SetMatrixValue(matrix, MM(r), 15, MainWindowViewModel.Instance.Chan16 * GetFaderGain(16));
            }
        }

        /// <summary>
        /// Maps inputs onto surround outputs by channel order, with separate layouts for exactly
        /// four and exactly five channels. Inputs 3-4 need at least 4 outputs, inputs 5-6 need 6,
        /// and inputs 7-8 need 8; inputs 9-16 get no cell here. With 6 outputs and 6 channels,
        /// order 0 is the identity, while order 1 sends inputs 0 to 5 to outputs 0, 2, 1, 5, 3 and
        /// 4.
        /// </summary>
        private void ApplyMultiChannelMatrixRouting(float[,] matrix, int speakers, int chnl, int chans,
                                                  int channelOrder, int iSolo)
        {
            // Always route Chan1 to output 0
            SetMatrixValue(matrix, MM(0), 0, MainWindowViewModel.Instance.Chan1 * GetFaderGain(1));

            // Always route Chan2 to appropriate output based on channel order
            if (channelOrder == 1 && speakers != 2) {
                SetMatrixValue(matrix, MM(2), 1, MainWindowViewModel.Instance.Chan2 * GetFaderGain(2));
            } else {
                SetMatrixValue(matrix, MM(1), 1, MainWindowViewModel.Instance.Chan2 * GetFaderGain(2));
            }

            // --- SPEAKERS >= 4: Handle channels 3-4 ---
            if (speakers >= 4) {
                // Exactly four channels: inputs 2 and 3 go to outputs 4 and 5 for order 0, 3 and 4
                // for order 1, and 2 and 3 otherwise.
                if (chnl == 4) {
                    // Case: Exactly 4 channels, but need special handling for Chan3 to outputs 2-3
                    if (channelOrder == 0) {
                        SetMatrixValue(matrix, MM(4), 2, MainWindowViewModel.Instance.Chan3 * GetFaderGain(3));
                        SetMatrixValue(matrix, MM(5), 3, MainWindowViewModel.Instance.Chan4 * GetFaderGain(4));
                    } else if (channelOrder == 1) {
                        SetMatrixValue(matrix, MM(3), 2, MainWindowViewModel.Instance.Chan3 * GetFaderGain(3));
                        SetMatrixValue(matrix, MM(4), 3, MainWindowViewModel.Instance.Chan4 * GetFaderGain(4));
                    } else {
                        SetMatrixValue(matrix, MM(2), 2, MainWindowViewModel.Instance.Chan3 * GetFaderGain(3));
                        SetMatrixValue(matrix, MM(3), 3, MainWindowViewModel.Instance.Chan4 * GetFaderGain(4));
                    }
                } else {
                    // Normal case: Handle channels 3-4 based on channel order
                    if (channelOrder == 0) {
                        if (chnl > 2) {
                            SetMatrixValue(matrix, MM(2), 2, MainWindowViewModel.Instance.Chan3 * GetFaderGain(3));
                        }

                        if (chnl != 5 && chnl > 3) {
                            SetMatrixValue(matrix, MM(3), 3, MainWindowViewModel.Instance.Chan4 * GetFaderGain(4));
                        }
                    } else if (channelOrder == 1) {
                        if (chnl > 2) {
                            SetMatrixValue(matrix, MM(1), 2, MainWindowViewModel.Instance.Chan3 * GetFaderGain(3));
                        }

                        if (chnl != 5 && chnl > 3) {
                            SetMatrixValue(matrix, MM(5), 3, MainWindowViewModel.Instance.Chan4 * GetFaderGain(4));
                        }
                    } else {
                        if (chnl > 2) {
                            SetMatrixValue(matrix, MM(4), 2, MainWindowViewModel.Instance.Chan3 * GetFaderGain(3));
                        }

                        if (chnl != 5 && chnl > 3) {
                            SetMatrixValue(matrix, MM(5), 3, MainWindowViewModel.Instance.Chan4 * GetFaderGain(4));
                        }
                    }
                }
            }

            // --- SPEAKERS >= 6: Handle channels 5-6 ---
            if (speakers >= 6) {
                if (channelOrder == 0) {
                    // Five channels: input 3 is placed only in this block, because the four-output
                    // step skips it when there are five channels.
                    if (chnl == 5) {
                        // Special case for 5 channels
                        SetMatrixValue(matrix, MM(4), 3, MainWindowViewModel.Instance.Chan4 * GetFaderGain(4));
                        SetMatrixValue(matrix, MM(5), 4, MainWindowViewModel.Instance.Chan5 * GetFaderGain(5));
                    } else {
                        // Normal case for 6+ channels
                        if (chnl > 4) {
                            SetMatrixValue(matrix, MM(4), 4, MainWindowViewModel.Instance.Chan5 * GetFaderGain(5));
                        }

                        if (chnl > 5) {
                            SetMatrixValue(matrix, MM(5), 5, MainWindowViewModel.Instance.Chan6 * GetFaderGain(6));
                        }
                    }
                } else if (channelOrder == 1) {
                    // Channel order 1 handling
                    if (chnl == 5) {
                        SetMatrixValue(matrix, MM(3), 3, MainWindowViewModel.Instance.Chan4 * GetFaderGain(4));
                        SetMatrixValue(matrix, MM(4), 4, MainWindowViewModel.Instance.Chan5 * GetFaderGain(5));
                    } else {
                        // For order 1, a solo on channel 5 or 6 places that input even when chnl
                        // is lower.
                        if (chnl > 4 || iSolo == 5) {
                            SetMatrixValue(matrix, MM(3), 4, MainWindowViewModel.Instance.Chan5 * GetFaderGain(5));
                        }

                        if (chnl > 5 || iSolo == 6) {
                            SetMatrixValue(matrix, MM(4), 5, MainWindowViewModel.Instance.Chan6 * GetFaderGain(6));
                        }
                    }
                } else {
                    // Other channel order handling
                    if (chnl == 5) {
                        SetMatrixValue(matrix, MM(2), 3, MainWindowViewModel.Instance.Chan4 * GetFaderGain(4));
                        SetMatrixValue(matrix, MM(3), 4, MainWindowViewModel.Instance.Chan5 * GetFaderGain(5));
                    } else {
                        if (chnl > 4) {
                            SetMatrixValue(matrix, MM(2), 4, MainWindowViewModel.Instance.Chan5 * GetFaderGain(5));
                        }

                        if (chnl > 5) {
                            SetMatrixValue(matrix, MM(3), 5, MainWindowViewModel.Instance.Chan6 * GetFaderGain(6));
                        }
                    }
                }
            }

            // --- SPEAKERS >= 8: Handle channels 7-8 ---
            if (speakers >= 8) {
                if (chnl > 6) {
                    SetMatrixValue(matrix, MM(6), 6, MainWindowViewModel.Instance.Chan7 * GetFaderGain(7));
                }

                if (chnl > 7) {
                    SetMatrixValue(matrix, MM(7), 7, MainWindowViewModel.Instance.Chan8 * GetFaderGain(8));
                }
            }
        }

        /// <summary>
        /// Applies channel routing matrix for processing operations with up to 24 internal channels.
        /// </summary>
        /// <param name="matrix">2D matrix</param>
        /// <param name="speakers">Original speaker count</param>
        /// <param name="chnl">Channel count</param>
        /// <param name="chans">Channel count</param>
        /// <param name="iSolo">Solo state</param>
        private float[,] ApplyProcessingMatrixRouting(float[,] matrix, int speakers, int chnl, int chans, int iSolo, bool isSplitFiles)
        {
            // A single non-split source keeps the matrix passed in. Otherwise a 24-row matrix
            // replaces it with a straight diagonal, input i to row i, scaled by mute values and,
            // only when a single file is selected, by fader gains. With a solo active, only input
            // 0 is written. An exception marks "Matrix Error:" and returns the matrix as built so
            // far.
            if (chnl == 1 && !isSplitFiles)
                return matrix;

            try {
                // Initialize matrix - we'll use 24 speakers internally regardless of the output speakers
                matrix = new float[24, chans];

                // Override speakers value - we're using a different approach for processing
                // This bypasses normal channel mapping
                speakers = 24;

                // Determine if we need to check for faders
                bool isSingleFileSelected = MainWindowViewModel.Instance.isSingleSelected();

                // Process first channel - direct mapping with optional fader
                SetMatrixValue(matrix, 0, 0, MainWindowViewModel.Instance.Chan1 * (isSingleFileSelected ? GetFaderGain(1) : 1));
                // Process additional channels - continue only if not soloing
                if (iSolo == 0) {
                    // Channel 2
                    if (chnl >= 2) {
                        SetMatrixValue(matrix, 1, 1, MainWindowViewModel.Instance.Chan2 * (isSingleFileSelected ? GetFaderGain(2) : 1));
                    }

                    // Channel 3
                    if (chnl >= 3) {
                        SetMatrixValue(matrix, 2, 2, MainWindowViewModel.Instance.Chan3 * (isSingleFileSelected ? GetFaderGain(3) : 1));
                    }

                    // Channel 4
                    if (chnl >= 4) {
                        SetMatrixValue(matrix, 3, 3, MainWindowViewModel.Instance.Chan4 * (isSingleFileSelected ? GetFaderGain(4) : 1));
                    }

                    // Channel 5
                    if (chnl >= 5) {
                        SetMatrixValue(matrix, 4, 4, MainWindowViewModel.Instance.Chan5 * (isSingleFileSelected ? GetFaderGain(5) : 1));
                    }

                    // Channel 6
                    if (chnl >= 6) {
                        SetMatrixValue(matrix, 5, 5, MainWindowViewModel.Instance.Chan6 * (isSingleFileSelected ? GetFaderGain(6) : 1));
                    }

                    // Channel 7
                    if (chnl >= 7) {
                        SetMatrixValue(matrix, 6, 6, MainWindowViewModel.Instance.Chan7 * (isSingleFileSelected ? GetFaderGain(7) : 1));
                    }

                    // Channel 8
                    if (chnl >= 8) {
                        SetMatrixValue(matrix, 7, 7, MainWindowViewModel.Instance.Chan8 * (isSingleFileSelected ? GetFaderGain(8) : 1));
                    }

                    // Channel 9
                    if (chnl >= 9) {
                        SetMatrixValue(matrix, 8, 8, MainWindowViewModel.Instance.Chan9 * (isSingleFileSelected ? GetFaderGain(9) : 1));
                    }

                    // Channel 10
                    if (chnl >= 10) {
                        SetMatrixValue(matrix, 9, 9, MainWindowViewModel.Instance.Chan10 * (isSingleFileSelected ? GetFaderGain(10) : 1));
                    }

                    // Channel 11
                    if (chnl >= 11) {
                        SetMatrixValue(matrix, 10, 10, MainWindowViewModel.Instance.Chan11 * (isSingleFileSelected ? GetFaderGain(11) : 1));
                    }

                    // Channel 12
                    if (chnl >= 12) {
                        SetMatrixValue(matrix, 11, 11, MainWindowViewModel.Instance.Chan12 * (isSingleFileSelected ? GetFaderGain(12) : 1));
                    }

                    // Channel 13
                    if (chnl >= 13) {
                        SetMatrixValue(matrix, 12, 12, MainWindowViewModel.Instance.Chan13 * (isSingleFileSelected ? GetFaderGain(13) : 1));
                    }

                    // Channel 14
                    if (chnl >= 14) {
                        SetMatrixValue(matrix, 13, 13, MainWindowViewModel.Instance.Chan14 * (isSingleFileSelected ? GetFaderGain(14) : 1));
                    }

                    // Channel 15
                    if (chnl >= 15) {
                        SetMatrixValue(matrix, 14, 14, MainWindowViewModel.Instance.Chan15 * (isSingleFileSelected ? GetFaderGain(15) : 1));
                    }

                    // Channel 16
                    if (chnl >= 16) {
                        SetMatrixValue(matrix, 15, 15, MainWindowViewModel.Instance.Chan16 * (isSingleFileSelected ? GetFaderGain(16) : 1));
                    }
                }
            } catch {
                Utils.SetMark("Matrix Error:", true);
            }

            return matrix;
        }

        /// <summary>
        /// Builds the output-by-input gain matrix and sets it on MixerVST for playback, or on
        /// writer.MixStream when a writer is given. Each cell is the channel's mute value (0 or 1)
        /// times its fader gain. An empty path (the default) takes the selected sound.
        /// </summary>
        public void UpdateMatrix(string path = "", WriterData writer = null)
        {
            // Free routing mode uses the toggle grid
            if (_AudioOption.IdxChannelOrder == 3 && !MainWindowViewModel.Instance.IsCopyProcessing) {
                // Channel order 3 selects free routing for playback. Copy processing always uses
                // the fixed routings below. In every case the gains go to MixerVST, or to
                // writer.MixStream when a writer is given.
                UpdateMatrixFreeRouting(path, writer);
                return;
            }

            // Early exit if no media is loaded
            var data = GetMatrixParameters(path, writer);
            // Null means there is nothing to route (see GetMatrixParameters), and the mixer keeps
            // its current matrix.
            if (data == null)
                return;

            // Positional unpack: mixerWidth receives the fixed 16, channels the real channel
            // count, and speakers the output count, so the matrix has one row per output and 16
            // input columns.
            var (
                mixerWidth, channels, speakers, bIsExtracted, bIsSplitFiles,
                bIsDMixMono, bIsDMixStereo, bIsSummed2Mono, iSolo
            ) = data.Value;

            // Initialize matrix
            float[,] matrix = new float[speakers, mixerWidth];

            // l and r are the left and right outputs for the mono and stereo layouts; r moves to 2
            // for channel order 1 when there are more than two outputs. Mono routing covers
            // down-mix mono, summed mono, extraction, solo or one channel. Stereo covers two
            // outputs, a field recorder, down-mix stereo or Version None. Anything else is
            // multichannel, or the processing layout during copy processing.
            int channelOrder = _AudioOption.IdxChannelOrder;
            int l = 0;
            int r = 1;
            if (channelOrder == 1 && speakers != 2) {
                r = 2;
            }

            // Determine appropriate routing method
            if (bIsDMixMono || bIsSummed2Mono || bIsExtracted ||
                iSolo != 0 || channels == 1) {
                // Mono content routing
                ApplyMonoMatrixRouting(matrix, speakers, channels, mixerWidth, channelOrder, l, r);
            } else if ((!MainWindowViewModel.Instance.IsCopyProcessing && (speakers == 2 || _IsFieldRecorder)) || bIsDMixStereo || MainWindowViewModel.Instance.Version == VersionControl.None) {
                // Stereo content routing or null license (stereo only)
                ApplyStereoMatrixRouting(matrix, speakers, channels, mixerWidth, r);
            } else {
                // Process different from playback mixer. Variables are controlled in the different instance.
                if (!MainWindowViewModel.Instance.IsCopyProcessing) {
                    // Multi-channel content routing
                    ApplyMultiChannelMatrixRouting(matrix, speakers, channels, mixerWidth, channelOrder, iSolo);
                } else {
                    // The processing layout returns a new matrix, so the result replaces the one
                    // allocated above.
                    matrix = ApplyProcessingMatrixRouting(matrix, speakers, channels, mixerWidth, iSolo, bIsSplitFiles);
                }

            }

            // Apply matrix to the appropriate mixers
            ApplyMatrixToMixer(matrix, speakers, mixerWidth, writer);
        }

        /// <summary>
        /// Free routing mode: routes input channels to outputs according to the toggle grid,
        /// or keeps channels in their original positions when no grid is available.
        /// </summary>
        public void UpdateMatrixFreeRouting(string path, WriterData writer = null)
        {
            // The toggle grid is read as rows of 10 per output: toggle (output o, input i) is at
            // o*10 + i, so only the first 10 inputs can be routed. A checked toggle sets the cell
            // to the mute value times the fader gain. For example, output 2, input 3 (o = 1, i =
            // 2) reads toggle 12 and writes flat cell 1*16 + 2 = 18. With no grid, or after an
            // exception, each input goes to the output with the same number.
            var data = GetMatrixParameters(path, writer);
            if (data == null)
                return;

            var (mixerWidth, channels, speakers, _, _, _, _, _, _) = data.Value;

            float[] matrix = new float[speakers * mixerWidth];

            try {
                var tbViewModel = AudioOptionViewModel.Instance;
                if (tbViewModel != null && tbViewModel.IsTBChecked != null) {
                    int numOutputs = speakers;
                    int maxChannels = 10;

                    for (int outputIdx = 0; outputIdx < numOutputs; outputIdx++) {
                        for (int inputIdx = 0; inputIdx < maxChannels; inputIdx++) {
                            int toggleIndex = (outputIdx * 10) + inputIdx;

                            // Toggles past the end of the list, and inputs at or beyond the real
                            // channel count, are ignored.
                            if (toggleIndex < tbViewModel.IsTBChecked.Count &&
                                tbViewModel.IsTBChecked[toggleIndex] &&
                                inputIdx < channels) {

                                float channelValue = GetChannelValue(inputIdx + 1);
                                matrix[outputIdx * mixerWidth + inputIdx] = channelValue * GetFaderGain(inputIdx+1);
                                Utils.DeepLogWrite($"UpdateMatrixFreeRouting: Input {inputIdx + 1} -> Output {outputIdx + 1} (value: {channelValue})");
                            }
                        }
                    }
                } else {
                    // Diagonal fallback up to the smaller of channel and output count; for
                    // example, 8 channels on 2 outputs routes only inputs 1 and 2.
                    for (int i = 0; i < Math.Min(channels, speakers); i++) {
                        matrix[i * mixerWidth + i] = GetChannelValue(i + 1) * GetFaderGain(i+1);  // Channels stay in original positions!
                    }
                }
            } catch (Exception ex) {
                Utils.DeepLogWrite($"UpdateMatrixFreeRouting: Error processing toggle states: {ex.Message}");
                for (int i = 0; i < Math.Min(channels, speakers); i++) {
                    matrix[i * mixerWidth + i] = GetChannelValue(i + 1) * GetFaderGain(i + 1);
                }
            }

            ApplyMatrixToMixer(matrix, speakers, mixerWidth, writer);
        }

        /// <summary>
        /// Mute value of a 1-based channel from MainWindowViewModel. Any number outside 1 to 16
        /// counts as muted (0).
        /// </summary>
        private float GetChannelValue(int channelNumber)
        {
            switch (channelNumber) {
                case 1: return MainWindowViewModel.Instance.Chan1;
                case 2: return MainWindowViewModel.Instance.Chan2;
                case 3: return MainWindowViewModel.Instance.Chan3;
                case 4: return MainWindowViewModel.Instance.Chan4;
                case 5: return MainWindowViewModel.Instance.Chan5;
                case 6: return MainWindowViewModel.Instance.Chan6;
                case 7: return MainWindowViewModel.Instance.Chan7;
                case 8: return MainWindowViewModel.Instance.Chan8;
                case 9: return MainWindowViewModel.Instance.Chan9;
                case 10: return MainWindowViewModel.Instance.Chan10;
                case 11: return MainWindowViewModel.Instance.Chan11;
                case 12: return MainWindowViewModel.Instance.Chan12;
                case 13: return MainWindowViewModel.Instance.Chan13;
                case 14: return MainWindowViewModel.Instance.Chan14;
                case 15: return MainWindowViewModel.Instance.Chan15;
                case 16: return MainWindowViewModel.Instance.Chan16;
                default: return 0;
            }
        }
        /// <summary>
        /// Calculates the gain multiplier for a channel based on its fader value.
        /// Uses exponential scaling: (10^(f^2) - 1) / 9. This provides:
        /// - Fader at 1.0 (max) = gain of 1.0 (unity)
        /// - Fader at 0.5 (mid) = gain of ~0.086 (about -21dB) with exponential curve
        /// - Fader at 0.0 (min) = gain of 0.0 (mute/silence)
        /// </summary>
        /// <param name="channelNumber">Channel number (1-16)</param>
        /// <returns>Gain multiplier (0.0 to 1.0)</returns>
        private float GetFaderGain(int channelNumber)
        {
            // Gives unity gain when the view model is absent, when faders are hidden, and for
            // channel numbers outside 1 to 16. Two points on the curve: fader 0.8 squares to 0.64,
            // 10^0.64 is about 4.365, and (4.365 - 1) / 9 is about 0.374; fader 0.9 gives about
            // 0.606.
            var qapVM = QAPViewModel.Instance;

            // If fader visualization is disabled, return unity gain
            if (qapVM == null || !qapVM.FadersVisible) {
                return 1.0f;
            }

            // Get linear position (0-1) from the fader slider
            float normalizedValue;
            switch (channelNumber) {
                case 1: normalizedValue = (float)qapVM.Fader01; break;
                case 2: normalizedValue = (float)qapVM.Fader02; break;
                case 3: normalizedValue = (float)qapVM.Fader03; break;
                case 4: normalizedValue = (float)qapVM.Fader04; break;
                case 5: normalizedValue = (float)qapVM.Fader05; break;
                case 6: normalizedValue = (float)qapVM.Fader06; break;
                case 7: normalizedValue = (float)qapVM.Fader07; break;
                case 8: normalizedValue = (float)qapVM.Fader08; break;
                case 9: normalizedValue = (float)qapVM.Fader09; break;
                case 10: normalizedValue = (float)qapVM.Fader10; break;
                case 11: normalizedValue = (float)qapVM.Fader11; break;
                case 12: normalizedValue = (float)qapVM.Fader12; break;
                case 13: normalizedValue = (float)qapVM.Fader13; break;
                case 14: normalizedValue = (float)qapVM.Fader14; break;
                case 15: normalizedValue = (float)qapVM.Fader15; break;
                case 16: normalizedValue = (float)qapVM.Fader16; break;
                default: normalizedValue = 1.0f; break;
            }

            // Convert linear slider value to logarithmic volume
            // Step 1: Apply squaring to make volume change more pronounced (slower at top end)
            float scaledValue = (float)Math.Pow(normalizedValue, 2);

            // Step 2: Apply exponential scaling for gain
            // Formula: (10^x - 1) / 9 gives us exponential scaling with range 0-1
            // At x=0: (10^0 - 1) / 9 = 0
            // At x=1: (10^1 - 1) / 9 = 1
            // This maintains unity gain at max while providing smooth fade to silence
            return (float)(Math.Pow(10, scaledValue) - 1.0) / 9.0f;
        }


        #endregion

        #region AUDIO HELPERS

        /// <summary>
        /// Builds a null-terminated UTF-8 copy of path in unmanaged memory for BASS calls that take
        /// a file name pointer. For example, "Été.wav" is 7 characters but 9 UTF-8 bytes, so the
        /// buffer is 10 bytes.
        /// </summary>
        public IntPtr GetIntPtrForPath(string path)
        {
            // Encode path with UTF-8
            byte[] pathBytes = Encoding.UTF8.GetBytes(path);
            byte[] buffer = new byte[pathBytes.Length + 1];
            // Copy bytes to buffer and null-terminate
            Array.Copy(pathBytes, buffer, pathBytes.Length);
            // The trailing zero byte marks the end of the string for the native side.
            buffer[pathBytes.Length] = 0x00;

            // Allocate unmanaged memory and copy the buffer to it
            IntPtr unmanagedPnt = Marshal.AllocHGlobal(buffer.Length);
            Marshal.Copy(buffer, 0, unmanagedPnt, buffer.Length);

            // The caller is responsible for freeing the memory with Marshal.FreeHGlobal
            return unmanagedPnt;
        }

        #endregion

    }
}
