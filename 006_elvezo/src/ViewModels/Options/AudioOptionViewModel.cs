using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Input;
using FluentAvalonia.UI.Controls;
using elvezo.Models;
using elvezo.Models.Options;
using elvezo.Models.Tools;
using elvezo.Helper;
using elvezo.Services;
using elvezo.Model;
using elvezo.Model.Enum;
using ReactiveUI;
using elvezo.ViewModels.Tools;
using elvezo.Views.Options;
using System.Reactive.Concurrency;
using System.ComponentModel;
using System.Threading;
using System.Windows.Input;
using System.Reactive;
using System.Threading.Tasks;
using static elvezo.Helper.Utils;

namespace elvezo.ViewModels.Options
{
    /// <summary>
    /// ViewModel for the Audio Options tab that manages all audio settings including:
    /// - Audio device selection and configuration
    /// - Channel routing matrix and free routing mode
    /// - Audio quality and latency settings
    /// - VST plugin integration
    /// - Audio engine selection (BASS/WASAPI)
    /// </summary>
    public class AudioOptionViewModel : ReactiveObject
    {
        /// <summary>Singleton instance of AudioOptionViewModel</summary>
        public static AudioOptionViewModel Instance;
        /// <summary>Reference to audio option model containing all settings</summary>
        private AudioOption _AudioOption;
        /// <summary>Maximum number of audio outputs available</summary>
        private int outputMax = 32;
        /// <summary>Maximum number of audio channels supported</summary>
        private int channelMax = 10;
        /// <summary>Flag indicating if this is the first initialization</summary>
        private bool isFirst = true;
        /// <summary>Collection of audio device names</summary>
        private IList<string> _audioDevices;
        
        /// <summary>Collection to store Free Routing checkbox states for current device</summary>
        private ObservableCollection<bool> _freeRoutingStates;
        
        /// <summary>
        /// Saves the current Free Routing checkbox states to the AudioOption model for the current device
        /// </summary>
        private void SaveFreeRoutingStates()
        {
            string currentDevice = _AudioOption.OutputDevice;
            if (string.IsNullOrEmpty(currentDevice)) return;
            
            // Ensure the dictionary entry exists for current device
            if (!_AudioOption.FreeRoutingStates.ContainsKey(currentDevice))
            {
                _AudioOption.FreeRoutingStates[currentDevice] = new ObservableCollection<bool>();
            }
            
            // Clear and copy current states from UI binding to AudioOption for this device
            _AudioOption.FreeRoutingStates[currentDevice].Clear();
            for (int i = 0; i < IsTBChecked.Count; i++)
            {
                _AudioOption.FreeRoutingStates[currentDevice].Add(IsTBChecked[i]);
            }
            
            Utils.DeepLogWrite($"Saved Free Routing for device '{currentDevice}': {_AudioOption.FreeRoutingStates[currentDevice].Count(x => x)} active toggles");
        }
        
        /// <summary>
        /// Restores Free Routing checkbox states from the AudioOption model for the current device
        /// </summary>
        private void RestoreFreeRoutingStates()
        {
            string currentDevice = _AudioOption.OutputDevice;
            if (string.IsNullOrEmpty(currentDevice)) return;
            
            // Check if we have saved states for this device and they match current dimensions
            if (_AudioOption.FreeRoutingStates.ContainsKey(currentDevice) && 
                _AudioOption.FreeRoutingStates[currentDevice] != null &&
                _AudioOption.FreeRoutingStates[currentDevice].Count == IsTBChecked.Count)
            {
                // Restore saved states from AudioOption to UI binding
                for (int i = 0; i < _AudioOption.FreeRoutingStates[currentDevice].Count; i++)
                {
                    IsTBChecked[i] = _AudioOption.FreeRoutingStates[currentDevice][i];
                }
                Utils.DeepLogWrite($"Restored Free Routing for device '{currentDevice}': {_AudioOption.FreeRoutingStates[currentDevice].Count(x => x)} active toggles");
            }
            else
            {
                // No saved states for this device or dimensions don't match, initialize with SMPTE defaults
                Utils.DeepLogWrite($"No saved Free Routing found for device '{currentDevice}', initializing with SMPTE defaults");
                
                // Clear all states first
                for (int i = 0; i < IsTBChecked.Count; i++)
                {
                    IsTBChecked[i] = false;
                }
                
                // Set SMPTE diagonal pattern: 0, 11, 22, 33, 44, 55, 66, 77, 88, 99
                int[] smptePattern = {0, 11, 22, 33, 44, 55, 66, 77, 88, 99};
                int currentChannel = 0; // Start with first channel
                
                foreach (int baseIndex in smptePattern)
                {
                    int actualIndex = baseIndex + (currentChannel * 10);
                    if (actualIndex < IsTBChecked.Count)
                    {
                        IsTBChecked[actualIndex] = true;
                    }
                }
                
                Utils.DeepLogWrite($"Initialized Free Routing with SMPTE defaults for device '{currentDevice}': {IsTBChecked.Count(x => x)} active toggles");

                SaveFreeRoutingStates();
            }
        }
        
        /// <summary>Function to initialize the routing control after device change</summary>
        public Func<int> InitRoutingControl { get; set; }
        /// <summary>Command to open audio device control panel</summary>
        public ICommand DisplayControlPanel { get; }

        /// <summary>Command to refresh audio devices list</summary>
        public ReactiveCommand<Unit, Unit> RefreshDevicesCommand { get; }
        
        /// <summary>
        /// Command to force a standard refresh of audio devices when user clicks Hardware button
        /// </summary>
        public ReactiveCommand<Unit, Unit> ForceRefreshAudioDevicesCommand { get; }
        /// <summary>
        /// Command to reset Free Routing sub-options to default (All)
        /// </summary>
        public ReactiveCommand<Unit, Unit> ResetFreeRoutingSubOptionsCommand { get; }

        /// <summary>Gets or sets whether mono audio is routed to center channel</summary>
        public bool IsMonoToCenterChannel
        {
            get { return _AudioOption.IsMonoToCenterChannel; }
            set
            {
                this.RaiseAndSetIfChanged(ref _AudioOption.IsMonoToCenterChannel, value);
            }
        }
        private bool _IsAutoMSActive = true;
        /// <summary>Gets or sets whether automatic Sound Field detection is active</summary>
        public bool IsAutoMSActive
        {
            get { return _IsAutoMSActive; }
            set
            {
                this.RaiseAndSetIfChanged(ref _IsAutoMSActive, value);
            }
        }
        private bool _IsFoldDownFieldActive = true;
        /// <summary>Gets or sets whether field recorder fold-down is active</summary>
        public bool IsFoldDownFieldActive
        {
            get { return _IsFoldDownFieldActive; } 
            set
            {
                this.RaiseAndSetIfChanged(ref _IsFoldDownFieldActive, value);
            }
        }
        private bool _IsMonoToCenterChannelActive = true;
        /// <summary>Gets or sets whether mono-to-center channel routing is active</summary>
        public bool IsMonoToCenterChannelActive
        {
            get { return _IsMonoToCenterChannelActive; }
            set
            {
                this.RaiseAndSetIfChanged(ref _IsMonoToCenterChannelActive, value);
            }
        }        /// <summary>Gets or sets whether MS should be set automatically, based on mono/stereo content</summary>
        public bool IsAutoMS
        {
            get { return _AudioOption.IsAutoToggleMSDecoder; }
            set
            {
                this.RaiseAndSetIfChanged(ref _AudioOption.IsAutoToggleMSDecoder, value);
            }
        }
        /// <summary>Gets or sets whether field recorders should be checked for multiple inputs</summary>
        public bool IsFoldDownFieldRecorders
        {
            get { return _AudioOption.IsFoldDownFieldRecorders; }
            set
            {
                if (!MainWindowViewModel.Instance.bSearched)
                    return;
                this.RaiseAndSetIfChanged(ref _AudioOption.IsFoldDownFieldRecorders, value);
                if (value)
                    Utils.SetMark("Field Recorder Detection Active", true, false);
                else
                {
                    InfoStripViewModel.Instance.IsDMixFold = false;
                    Utils.SetMark("Field Recorder Detection Disabled", true, false);
                }
            }
        }
        /// <summary>Gets or sets whether the audio driver should be released when not playing</summary>
        public bool IsReleaseDriver
        {
            get { return _AudioOption.IsReleaseDriver; }
            set
            {
                this.RaiseAndSetIfChanged(ref _AudioOption.IsReleaseDriver, value);
            }
        }
        /// <summary>Gets or sets whether exclusive WASAPI mode should be used for lower latency</summary>
        public bool IsExclusiveMode
        {
            get { return _AudioOption.IsExclusiveMode; }
            set
            {
                this.RaiseAndSetIfChanged(ref _AudioOption.IsExclusiveMode, value);
            }
        }
        /// <summary>Gets or sets whether exclusive mode checkbox should be enabled</summary>
        public bool IsExclusiveModeActive
        {
            get { return _AudioOption.IsExclusiveModeActive; }
            set
            {
                this.RaiseAndSetIfChanged(ref _AudioOption.IsExclusiveModeActive, value);
            }
        }

        /// <summary>Gets or sets whether the latency slider is active</summary>
        public bool IsSliderBufferActive
        {
            get { return _AudioOption.IsSliderBufferActive; }
            set
            {
                this.RaiseAndSetIfChanged(ref _AudioOption.IsSliderBufferActive, value);
            }
        }
        /// <summary>Gets or sets the horizontal offset of the output name tooltip</summary>
        public int TipOffset
        {
            get { return _AudioOption.TipOffset; }
            set
            {
                this.RaiseAndSetIfChanged(ref _AudioOption.TipOffset, value);
            }
        }
        /// <summary>Gets or sets length of output name grid</summary>
        public int OutputNameGridLength
        {
            get { return _AudioOption.OutputNameGridLength; }
            set
            {
                this.RaiseAndSetIfChanged(ref _AudioOption.OutputNameGridLength, value);
            }
        }
        /// <summary>Gets or sets whether channel order combobox should be enabled</summary>
        public bool IsCmbChnlOrderActive
        {
            get { return _AudioOption.IsCmbChnlOrderActive; }
            set
            {
                this.RaiseAndSetIfChanged(ref _AudioOption.IsCmbChnlOrderActive, value);
            }
        }
        /// <summary>Gets or sets whether the control panel button should be enabled</summary>
        public bool IsControlPanelActive
        {
            get { return _AudioOption.IsControlPanelActive; }
            set
            {
                this.RaiseAndSetIfChanged(ref _AudioOption.IsControlPanelActive, value);
            }
        }
        
        /// <summary>Gets whether Free Routing sub-options are visible (only when Free Routing is selected)</summary>
        public bool IsFreeRoutingSubOptionsVisible
        {
            get { return IdxChannelOrder == 3; }
        }
        
        private int _IdxFreeRoutingSubOption = 0;
        /// <summary>Gets or sets the index of the selected Free Routing sub-option</summary>
        public int IdxFreeRoutingSubOption
        {
            get { return _IdxFreeRoutingSubOption; }
            set
            {
                this.RaiseAndSetIfChanged(ref _IdxFreeRoutingSubOption, value);
            }
        }
        
        /// <summary>Collection of available Free Routing sub-options</summary>
        public IList<string> FreeRoutingSubOptionList { get; } = new List<string> { "All", "5.0", "Quad", "LCR" };
        /// <summary>Gets the index of the currently selected audio device</summary>
        private int _IdxAudioDevice;
        /// <summary>Gets or sets the index of the currently selected audio device</summary>
        public int IdxAudioDevice
        {
            get { return _IdxAudioDevice; }
            set
            {
                this.RaiseAndSetIfChanged(ref _IdxAudioDevice, value);
                _AudioOption.SetAudioDeviceIndex(value);

                // Handle case where AudioDevices is uninitialized or device list is incomplete
                if (value == -1)
                {
                    Utils.UserLogWrite(LogEventType.Info, "IdxAudioDevice: value=" + value.ToString());
                    SoundPlayer.Instance.Mixer = 0;
                    SoundPlayer.Instance.MixerVST = 0;
                    SoundPlayer.Instance.InitBASS();
                    return;
                }
                
                // Double-check bounds to prevent invalid index access
                if (AudioDevices == null || AudioDevices.Count == 0)
                {
                    return; // Skip processing if device list isn't ready
                }
                
                if (value < 0 || value >= AudioDevices.Count)
                {
                    return; // Skip processing for invalid index
                }
                
                // Only record device name for manual selection
                if (MainWindowViewModel.Instance.isManualDeviceSelect)
                {
                    _AudioOption.OutputDeviceCandidate = AudioDevices[value];
                }
                
                Utils.UserLogWrite(LogEventType.Info, "IdxAudioDevice: value=" + value.ToString() + " Audio device: " + AudioDevices[value]);
                SoundPlayer.Instance.Mixer = 0;
                SoundPlayer.Instance.MixerVST = 0;
                SoundPlayer.Instance.InitBASS();
                
                ProcessViewModel.Instance.VSTSetup(SoundPlayer.Instance.Mixer, SoundPlayer.Instance.MixerVST);
                
                if (InfoStripViewModel.Instance.IsElvezoConnect)
                {
                    InfoStripViewModel.ChangeStreamCallback();
                }
                SetChannelRouting();

                if (InitRoutingControl != null)
                    RxApp.MainThreadScheduler.Schedule(() => { InitRoutingControl(); });

                if (_AudioOption.OutputDevice.Contains("Voicemeeter") || 
                    _AudioOption.SystemAudioEngine == "WASAPI" ||
                    Utils.IsMacOS())
                    IsControlPanelActive = false;
                else
                    IsControlPanelActive = true;

                if (SoundPlayer.Instance.speakers <= 4 || MainWindowViewModel.Instance.Version == VersionControl.Conventional)
                    IsMonoToCenterChannelActive = false;
                else
                {
                    IsMonoToCenterChannelActive = true;

                }
            }
        }
        /// <summary>Updates UI options based on MARSE version</summary>
        /// <param name="version">MARSE version</param>
        public void UpdateVersion(VersionControl version)
        {
            if (version == VersionControl.Conventional)
            {
                IsMonoToCenterChannelActive = false;
                IsAutoMSActive = false;
                IsFoldDownFieldActive = false;
            }
            else
            {
                if (SoundPlayer.Instance.speakers <= 4)
                    IsMonoToCenterChannelActive = false;
                else
                {
                    IsMonoToCenterChannelActive = true;
                }

                IsAutoMSActive = true;
                IsFoldDownFieldActive = true;
            }
        }
        /// <summary>Gets the index of the currently selected playback quality</summary>
        public int IdxPlaybackQuality
        {
            get { return _AudioOption.IdxPlaybackQuality; }
            set
            {
                this.RaiseAndSetIfChanged(ref _AudioOption.IdxPlaybackQuality, value);
                _AudioOption.PlaybackQuality = PlaybackQualityList[value];
                switch (value)
                {
                    case 0:
                        bass.BASS_SetConfig(bass.BASS_CONFIG_SRC, 0);
                        break;
                    case 1:
                        bass.BASS_SetConfig(bass.BASS_CONFIG_SRC, 1);
                        break;
                    case 2:
                        bass.BASS_SetConfig(bass.BASS_CONFIG_SRC, 2);
                        break;
                    case 3:
                        bass.BASS_SetConfig(bass.BASS_CONFIG_SRC, 3);
                        break;
                    default:
                        break;
                }
            }
        }
        /// <summary>Gets the index of the currently selected channel order</summary>
        public int IdxChannelOrder
        {
            get { return _AudioOption.IdxChannelOrder; }
            set
            {
                // Save current Free Routing states if switching away from Free Routing mode
                if (_AudioOption.IdxChannelOrder == 3 && value != 3)
                {
                    SaveFreeRoutingStates();   
                    elvezoOptions.Instance.Save(this._AudioOption);              
                    DeepLogWrite("Free Routing states saved to disk when switching away from Free Routing mode");
                }
                this.RaiseAndSetIfChanged(ref _AudioOption.IdxChannelOrder, value);
                _AudioOption.ChannelOrder = ChannelOrderList[value];
                
                // Notify that IsFreeRoutingSubOptionsVisible has changed
                this.RaisePropertyChanged(nameof(IsFreeRoutingSubOptionsVisible));

                SoundPlayer.Instance.Mixer = 0;
                SoundPlayer.Instance.MixerVST = 0;
                SoundPlayer.Instance.InitBASS();
                ProcessViewModel.Instance.VSTSetup(SoundPlayer.Instance.Mixer, SoundPlayer.Instance.MixerVST);

                // Clear existing states
                for (int i = 0; i < IsTBChecked.Count; i++)
                    IsTBChecked[i] = false;
                
                if (value == 3) // Free Routing
                {
                    // Restore saved Free Routing states for current device
                    RestoreFreeRoutingStates();
                }
                else
                {
                    SetChannelOrder(_AudioOption.ChannelOffset);
                }

                if (this.InitRoutingControl != null)
                    RxApp.MainThreadScheduler.Schedule(() => { InitRoutingControl(); });
            }
        }

        /// <summary>Gets or sets the current latency setting in milliseconds</summary>
        public double Latency
        {
            get { return _AudioOption.Latency; }
            set
            {
                this.RaiseAndSetIfChanged(ref _AudioOption.Latency, value);
                SoundPlayer.Instance._Buffer = (float)value / 1000;
            }
        }
        /// <summary>Gets the list of available system audio engines</summary>
        public IList<string> SystemEngineList
        {
            get { return GeneralDataService.SystemEngineList; }
        }
        /// <summary>Gets the list of playback quality options</summary>
        public IList<string> PlaybackQualityList
        {
            get { return GeneralDataService.PlaybackQualityList.Select(x => x.Title).ToList(); }
        }
        /// <summary>Gets the list of channel order options</summary>
        public IList<string> ChannelOrderList
        {
            get { return GeneralDataService.ChannelOrderList; }
        }

        /// <summary>
        /// Gets or sets the list of available audio devices and initializes device selection using persisted index-based approach
        /// </summary>
        public IList<string> AudioDevices
        {
            get { return _audioDevices; }
            set
            {
                // Use the index-based approach to find the saved device - should be same approach as manual selection
                int savedIndex = _AudioOption.GetAudioDeviceIndex();
                
                MainWindowViewModel.Instance.isManualDeviceSelect = false;
                
                // Update the device list
                this.RaiseAndSetIfChanged(ref _audioDevices, value);
                
                if (value != null && value.Count > 0)
                {
                    // Try to re-select the saved device based on its index
                    if (savedIndex >= 0 && savedIndex < value.Count)
                    {
                        IdxAudioDevice = savedIndex;
                    }
                    else if (value.Count > 0)
                    {
                        // Select first device as fallback
                        IdxAudioDevice = 0;
                    }
                    else
                    {
                        IdxAudioDevice = -1;
                    }
                    
                    // Double-check that the selection is still valid after device list update
                    if (IdxAudioDevice == -1 && value.Count > 0)
                    {
                        // Fallback to found device or first available
                        // Use saved index to ensure we don't change the device name unintentionally
                        savedIndex = _AudioOption.GetAudioDeviceIndex();
                        if (savedIndex >= 0 && savedIndex < value.Count)
                        {
                            IdxAudioDevice = savedIndex;
                        }
                        else
                        {
                            IdxAudioDevice = 0;
                        }
                    }
                }
                else
                {
                    IdxAudioDevice = -1;
                }
                
                // Re-enable manual device selection handling
                MainWindowViewModel.Instance.isManualDeviceSelect = true;
            }
        }

        /// <summary>Gets or sets the tooltip text for output name display</summary>
        public string ToolTipOutputName
        {
            get { return _AudioOption.ToolTipOutputName; }
            set
            {
                this.RaiseAndSetIfChanged(ref _AudioOption.ToolTipOutputName, value);
            }
        }
        /// <summary>Function to get mouse position for output channel selection</summary>
        public Func<PointerEventArgs, Avalonia.Point> GetMousePosition { get; set; }
        /// <summary>Function to get mouse position over output name grid</summary>
        public Func<PointerEventArgs, Avalonia.Point> GetOutputNameGridMousePosition { get; set; }

        /// <summary>
        /// Initializes a new AudioOptionViewModel and sets up all audio-related functionality
        /// </summary>
        public AudioOptionViewModel()
        {
            _AudioOption = elvezoOptions.Instance.AudioOption;
            if (Instance == null)
                Instance = this;
            outputMax = SoundPlayer.Instance.speakers;

            int savedIndex = _AudioOption.GetAudioDeviceIndex();

            // Initialize reactive commands
            RefreshDevicesCommand = ReactiveCommand.Create(() => { RefreshAudioDevices(); });
            ForceRefreshAudioDevicesCommand = ReactiveCommand.Create<Unit>(() => 
            {
                DeepLogWrite("ForceRefreshAudioDevicesCommand: Forcing audio device refresh");
                ForceRefreshAudioDevices();
                return Unit.Default;
            });
            ResetFreeRoutingSubOptionsCommand = ReactiveCommand.Create(() =>
            {
                IdxFreeRoutingSubOption = 0; // Reset to "All"
            });
            StackPanelMouseDownHandler = ReactiveCommand.Create<PointerEventArgs>(OnStackPanelMouseDownHandler);
            OutputNameGridMouseOver = ReactiveCommand.Create<PointerEventArgs>(OnOutputNameGridMouseOver);

            this.PropertyChanged += AudioOptionViewModel_PropertyChanged;

            // Ensure FreeRoutingStates dictionary is initialized
            if (_AudioOption.FreeRoutingStates == null)
            {
                _AudioOption.FreeRoutingStates = new Dictionary<string, ObservableCollection<bool>>();
            }
            
            Utils.LogWrite(LogEventType.Info, $"AudioOptionViewModel initialized, Free Routing states: {_AudioOption.FreeRoutingStates.Count} devices, current channel order: {_AudioOption.IdxChannelOrder}");

            IsExclusiveModeActive = true;
            IsSliderBufferActive = true;
            isFirst = false;

            RefreshAudioDevices();

            UpdateVersion(MainWindowViewModel.Instance.Version);
        }
        /// <summary>
        /// Initializes the visibility collection for channel routing toggle buttons
        /// </summary>
        public void InitTBVisible()
        {
            if (IsTBVisible.Count < 1)
            {
                for (int out_ch = 0; out_ch < outputMax; ++out_ch)
                    for (int chan_ch = 0; chan_ch < channelMax; ++chan_ch)
                        IsTBVisible.Add(false);
            }
            else
            {
                ObservableCollection<bool> tmpCollection = new ObservableCollection<bool>();
                for (int out_ch = 0; out_ch < outputMax; ++out_ch)
                    for (int chan_ch = 0; chan_ch < channelMax; ++chan_ch)
                        tmpCollection.Add(false);
                IsTBVisible = tmpCollection;
            }
        }
        /// <summary>
        /// Initializes the checked state collection for channel routing toggle buttons
        /// </summary>
        public void InitTBChecked()
        {
            if (IsTBChecked.Count < 1)
            {
                for (int out_ch = 0; out_ch < outputMax; ++out_ch)
                    for (int chan_ch = 0; chan_ch < channelMax; ++chan_ch)
                        IsTBChecked.Add(false);
            }
            else
            {
                ObservableCollection<bool> tmpCollection = new ObservableCollection<bool>();
                for (int out_ch = 0; out_ch < outputMax; ++out_ch)
                    for (int chan_ch = 0; chan_ch < channelMax; ++chan_ch)
                        tmpCollection.Add(false);
                IsTBChecked = tmpCollection;
            }
        }
        /// <summary>
        /// Sets up the complete channel routing matrix for the current audio device
        /// </summary>
        public void SetChannelRouting()
        {
            outputMax = SoundPlayer.Instance.speakers;
            _AudioOption.AudioOutputList.Clear();

            int intOutputMax = 10;
            if (outputMax <= 8)
            {
                intOutputMax = outputMax;
            }

            InitTBChecked();
            InitTBVisible();

            for (int a = 0; a < channelMax; a++)
            {
                ChannelsActive[a] = (a < intOutputMax);
            }
            SetOutputNames();

            // Display all possible channel/output combinations 
            for (int i = 0; i < SoundPlayer.Instance.speakers; i++)
            {
                for (int j = 0; j < intOutputMax; j++)
                {
                    IsTBVisible[i * 10 + j] = true;
                }
            }

            if (SoundPlayer.Instance.speakers <= 2 || MainWindowViewModel.Instance.Version == VersionControl.Conventional)
                IsCmbChnlOrderActive = false;
            else
                IsCmbChnlOrderActive = true;
            SetChannelOrder(_AudioOption.ChannelOffset);
            
            // If we're currently in Free Routing mode, restore the saved states
            if (_AudioOption.IdxChannelOrder == 3) // Free Routing
            {
                Utils.LogWrite(LogEventType.Info, "SetChannelRouting: Currently in Free Routing mode, restoring saved states");
                RestoreFreeRoutingStates();
            }
        }
        /// <summary>
        /// Sets default output names for the current device
        /// </summary>
        public void SetOutputNames()
        {
            int output_ch = SoundPlayer.Instance.speakers;

            OutputNames.Clear();
            for (int nCntOut = 0; nCntOut < output_ch; nCntOut++)
            {
                OutputNames.Add("");
            }

            for (int out_ch = 0; out_ch < SoundPlayer.Instance.speakers; ++out_ch)
            {
                OutputNames[out_ch] = String.Format("Output {0}", out_ch + 1);
            }
            this.RaisePropertyChanged(nameof(OutputShortNames));
        }
        /// <summary>
        /// Configures channel routing based on predefined speaker layouts (SMPTE, SDDS, ITU, Free)
        /// </summary>
        /// <param name="col">Column offset for routing configuration</param>
        public void SetChannelOrder(int col)
        {
            int[] fiveOneSMPTE = { 0, 11, 22, 33, 44, 55, 66, 77, 88, 99 };    // SMPTE channel layout
            int[] fiveOneSDDS = { 0, 12, 21, 34, 45, 53, 66, 77, 88, 99 };     // SDDS channel layout  
            int[] fiveOneITU = { 0, 11, 24, 35, 42, 53, 66, 77, 88, 99 };      // ITU channel layout
            int[] stereoDefault = { 0, 11 }; // Default Stereo order

            int[] fiveOne = null; // 5.1 channel layout
            switch (IdxChannelOrder)
            {
                case 0:
                    fiveOne = fiveOneSMPTE;
                    break;
                case 1:
                    fiveOne = fiveOneSDDS;
                    break;
                case 2:
                    fiveOne = fiveOneITU;
                    break;
                case 3:
                    // FREE ROUTING MODE: Toggle buttons are NOT reset or modified
                    // Free routing preserves user-configured button states exactly as set by user
                    // Only standard layout modes (0,1,2) modify toggle states
                    _AudioOption.ChannelOffset = col;
                    SoundPlayer.Instance.UpdateMatrix();
                    return;
                default:
                    break;
            }
            if (MainWindowViewModel.Instance.Version == VersionControl.Conventional)
                fiveOne = stereoDefault;

            // SET TOGGLE BUTTONS FOR STANDARD LAYOUT MODES (SMPTE, SDDS, ITU)
            // This applies the standard channel routing pattern (diagonal/predefined pattern)
            // Only executed when not in Free Routing mode (case 3 returns early)
            try
            {
                foreach (int iFiveOne in fiveOne)
                {
                    int toggleIndex = iFiveOne + (col * 10);
                    if (toggleIndex < IsTBChecked.Count())
                    {
                        IsTBChecked[toggleIndex] = true;
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                _AudioOption.ChannelOffset = col;
                
                // Notify the service that toggle states are complete and ready to process
                SoundPlayer.Instance.UpdateMatrix();
            }
        }
        /// <summary>Command to handle mouse down events on channel selection panel</summary>
        public ReactiveCommand<PointerEventArgs, Unit> StackPanelMouseDownHandler { get; }
        /// <summary>Command to handle mouse over events on output name grid</summary>
        public ReactiveCommand<PointerEventArgs, Unit> OutputNameGridMouseOver { get; }
        /// <summary>
        /// Handles mouse down events on the channel selection panel
        /// </summary>
        /// <param name="e">Pointer event arguments</param>
        private void OnStackPanelMouseDownHandler(PointerEventArgs e)
        {
            // Only allow offset changes in standard layout modes (SMPTE, SDDS, ITU)
            // Free Routing mode (IdxChannelOrder == 3) maintains manually configured toggle states
            if (IdxChannelOrder == 3) // Free Routing
                return;

            if (GetMousePosition == null)
                return;

            var pos = GetMousePosition(e); // used in OnStackPanelMouseDown method

            int clickedIndex_ch = (int)((pos.X) / 27);
            if (clickedIndex_ch >= outputMax)
                return;

            if (outputMax == 2)
                return;

            if (clickedIndex_ch == _AudioOption.ChannelOffset)
                return;

            // Clear all toggle states in current matrix layout before applying new offset
            // This ensures only the new clickedoffset positions are active 
            for (int i = 0; i < IsTBChecked.Count(); i++)
            {
                IsTBChecked[i] = false;
            }

            SetChannelOrder(clickedIndex_ch);
            Utils.ShowMessage(title: "Audio Channels Offset:", messageId: "The Left Channels now start at '" + this.OutputNames[clickedIndex_ch] + "'");
        }
        /// <summary>
        /// Handles mouse over events on the output name grid for tooltip display
        /// </summary>
        /// <param name="e">Pointer event arguments</param>
        private void OnOutputNameGridMouseOver(PointerEventArgs e)
        {
            if (GetOutputNameGridMousePosition == null)
                return;

            var pos = GetOutputNameGridMousePosition(e); // used in OnOutputNameGridMouseOver method

            int clickedIndex_ch = (int)((pos.X) / 27);
            if (clickedIndex_ch >= outputMax)
                return;

            TipOffset = (int)(clickedIndex_ch * 25.5);
            if (OutputNames.Count > clickedIndex_ch)
                ToolTipOutputName = OutputNames[clickedIndex_ch];
        }

        /// <summary>
        /// Handles property change events and marks the ViewModel as dirty
        /// </summary>
        /// <param name="sender">Event sender</param>
        /// <param name="e">Property change event arguments</param>
        private void AudioOptionViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            this.IsDirty = true;
        }

        /// <summary>Gets or sets channel when applying changed, for snapshot when closing form</summary>
        public bool IsDirty;
        /// <summary>Gets or sets the collection of toggle button checked states for channel routing</summary>
        public ObservableCollection<bool> IsTBChecked
        {
            get { return _AudioOption.IsTBChecked; }
            set { this.RaiseAndSetIfChanged(ref _AudioOption.IsTBChecked, value); }
        }
        
        /// <summary>
        /// Handles toggle button changes and updates audio routing configuration
        /// </summary>
        /// <param name="toggleIndex">Index of the toggle button that was changed</param>
        /// <param name="newValue">New state of the toggle button (true/false)</param>
        public void OnToggleButtonChanged(int toggleIndex, bool newValue)
        {
            // Only process changes in Free Routing mode
            if (IdxChannelOrder != 3 || !newValue)
                return; // Only process activations, not deactivations
            
            // In Free Routing mode: Enforce one toggle per column rule
            // Clear all other toggles in the same column to maintain proper routing
            int columnIndex = toggleIndex % 10;
            int rowIndex = toggleIndex / 10;
            
            // Clear ALL other toggles in the same column, including the current row
            // This ensures only one audio channel can route to each output
            int speakers = SoundPlayer.Instance.speakers;
            for (int i = 0; i < speakers; i++)
            {
                int otherToggleIndex = (i * 10) + columnIndex;
                if (otherToggleIndex != toggleIndex && otherToggleIndex < IsTBChecked.Count)
                {
                    IsTBChecked[otherToggleIndex] = false;
                }
            }
            
            // Save the Free Routing states after modification
            SaveFreeRoutingStates();
            
            IsDirty = true;
            Utils.DeepLogWrite($"Free Routing: Cleared row {columnIndex}, kept toggle at column {rowIndex}, saved states");
        }
        /// <summary>Gets or sets the collection of toggle button visibility states for channel routing</summary>
        public ObservableCollection<bool> IsTBVisible
        {
            get { return _AudioOption.IsTBVisible; }
            set { this.RaiseAndSetIfChanged(ref _AudioOption.IsTBVisible, value); }
        }
        /// <summary>Gets or sets the collection of custom output names</summary>
        public ObservableCollection<string> OutputNames
        {
            get { return _AudioOption.AudioOutputList; }
            set { this.RaiseAndSetIfChanged(ref _AudioOption.AudioOutputList, value); }
        }
        
        /// <summary>Gets the collection of shortened output names (10 chars + ellipsis) for UI display</summary>
        public ObservableCollection<string> OutputShortNames
        {
            get 
            {
                var shortNames = new ObservableCollection<string>();
                foreach (var name in _AudioOption.AudioOutputList)
                {
                    if (name == null)
                    {
                        shortNames.Add("");
                    }
                    else if (name.Length > 10)
                    {
                        shortNames.Add(name.Substring(0, 10) + "...");
                    }
                    else
                    {
                        shortNames.Add(name);
                    }
                }
                return shortNames;
            }
        }
        /// <summary>Gets channel active states for toggle button visibility</summary>
        private ObservableCollection<bool> _ChannelsActive = new ObservableCollection<bool>
            {
            
                false,
                false,
                false,
                false,
                false,
                false,
                false,
                false,
                false,
                false,
                false
            };
        /// <summary>Gets or sets channel active states for toggle button visibility</summary>
        public ObservableCollection<bool> ChannelsActive
        {
            get { return _ChannelsActive; }
            set { this.RaiseAndSetIfChanged(ref _ChannelsActive, value); }
        }
        /// <summary>Plays a test beep sound at the specified file path</summary>
        /// <param name="path">File path to the audio file to play</param>
        public void TestBeepSound(string path)
        {
            if (!isFirst)
                RxApp.MainThreadScheduler.Schedule(() => { BeepPlayer.Play(path); });
        }        
        /// <summary>Stores the current active state of the refresh operation</summary>
        private bool _isRefreshing = false;
        
        /// <summary>Timestamp of the last refresh operation for throttling</summary>
        private DateTime _lastRefreshTime = DateTime.MinValue;
        
        /// <summary>Minimum interval between refresh operations to prevent UI freezes</summary>
        private readonly TimeSpan _minRefreshInterval = TimeSpan.FromMilliseconds(500);
        
        /// <summary>Tracks whether the audio device combobox is currently open</summary>
        private bool _isComboBoxOpen = false;
        
        /// <summary>Tracks whether a cancellation token is being used for pending refresh</summary>
        private CancellationTokenSource _refreshCancellationSource;
        
        /// <summary>Lock object for thread safety during refresh operations</summary>
        private readonly object _refreshLock = new object();
        
        /// <summary>Tracks whether this is the first refresh at application startup</summary>
        private bool _isInitialRefresh = true;
        
        /// <summary>Stores the currently selected device name during refresh</summary>
        private string _currentDeviceSelection;

        /// <summary>Tracks whether the device list has been prepared and populated</summary>
        private bool _deviceListPrepared = false;
        
        /// <summary>Fallback storage for last known good device list</summary>
        private IList<string> _lastKnownGoodDevices = null;
        
        /// <summary>Fallback storage for last known good device index</summary>
        private int _lastKnownGoodIndex = -1;
        
        /// <summary>
        /// Refreshes the list of available audio devices from the system
        /// </summary>
        /// <remarks>Uses a throttling mechanism to prevent UI freezes by limiting refresh frequency</remarks>
        public void RefreshAudioDevices()
        {
            // First, store the current valid device list and selection for fallback
            if (_audioDevices != null && _audioDevices.Count > 0 && _audioDevices[0] != "Loading audio devices...")
            {
                _lastKnownGoodDevices = new List<string>(_audioDevices);
                _lastKnownGoodIndex = IdxAudioDevice;
                DeepLogWrite($"RefreshAudioDevices: Stored {_lastKnownGoodDevices.Count} devices as backup");
            }
            
            // If we've already successfully prepared the device list and this is just a refresh when opening the combobox,
            // skip the full refresh to avoid breaking the already displayed list
            if (_deviceListPrepared && _isComboBoxOpen && !_isInitialRefresh)
            {
                DeepLogWrite("RefreshAudioDevices: Devices already loaded, skipping refresh during selection");
                return;
            }
            
            // Use thread-safe flag check and update
            lock (_refreshLock)
            {
                // If a refresh is already in progress, don't start another one
                if (_isRefreshing)
                {
                    DeepLogWrite("RefreshAudioDevices: Already refreshing, ignoring duplicate request");
                    return;
                }
                
                // Check if we should throttle this refresh (skip throttling on initial refresh)
                if (!_isInitialRefresh)
                {
                    var now = DateTime.Now;
                    if ((now - _lastRefreshTime) < _minRefreshInterval)
                    {
                        DeepLogWrite($"RefreshAudioDevices: Throttling - last refresh was {(now - _lastRefreshTime).TotalMilliseconds}ms ago");
                        
                        // Cancel any existing refresh and schedule a new one after delay
                        SafelyCancelDelayedRefresh();
                        
                        // Before starting the delayed task
                        var cancellationSource = new CancellationTokenSource();
                        _refreshCancellationSource = cancellationSource;
                        
                        // When starting the task
                        Task.Delay(300, cancellationSource.Token)
                            .ContinueWith(a => 
                            {
                                if (!a.IsCanceled && !_deviceListPrepared)
                                {
                                    Avalonia.Threading.Dispatcher.UIThread.Post(() => 
                                    {
                                        if (!_isRefreshing)
                                        {
                                            RefreshAudioDevices();
                                        }
                                    });
                                }
                            }, TaskContinuationOptions.OnlyOnRanToCompletion);
                        return;
                    }
                }
                
                // Set the refreshing flag immediately once we proceed
                _isRefreshing = true;
                _lastRefreshTime = DateTime.Now;
            }

            // Move the actual refresh work off the UI thread
            DeepLogWrite("RefreshAudioDevices: Starting refresh on background thread");
            
            // Don't show loading placeholder if we already have devices
            if (_audioDevices == null || _audioDevices.Count == 0 || _isInitialRefresh)
            {
                // Only show loading placeholder if we don't have any devices to display
                if (_lastKnownGoodDevices == null || _lastKnownGoodDevices.Count == 0)
                {
                    _audioDevices = new List<string> { "Loading audio devices..." };
                    this.RaisePropertyChanged(nameof(AudioDevices));
                }
            }

            // Store the current device selection name before clearing the list
            if (_audioDevices != null && _audioDevices.Count > 0 && 
                IdxAudioDevice >= 0 && IdxAudioDevice < _audioDevices.Count &&
                _audioDevices[0] != "Loading audio devices...")
            {
                _currentDeviceSelection = _audioDevices[IdxAudioDevice];
                DeepLogWrite($"RefreshAudioDevices: Preserving current device selection: {_currentDeviceSelection}");
            }
            
            // Schedule device enumeration on background thread
            Task.Run(() => 
            {
                try
                {
                    // Build a list of devices off-thread
                    List<AudioDevice> deviceList = new List<AudioDevice>();
                    
                    // First enumerate devices using BASS_GetDeviceInfo
                    bass.BASS_DEVICEINFO info = new bass.BASS_DEVICEINFO();
                    int deviceCount = 0;
                    
                    for (int i = 0; bass.BASS_GetDeviceInfo(i, ref info); i++)
                    {
                        deviceCount++;
                        
                        // Get the device name string first
                        string deviceName = "Unknown Device";
                        if (info.name != IntPtr.Zero)
                        {
                            deviceName = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(info.name) ?? $"Device {i}";
                        }
                        else
                        {
                            deviceName = $"Audio Device {i}";
                        }
                            
                        // Check if the device is enabled or default and add it
                        bool isEnabled = (info.flags & bass.BASS_DEVICE_ENABLED) > 0;
                        bool isDefault = (info.flags & bass.BASS_DEVICE_DEFAULT) > 0; 

                        DeepLogWrite($"RefreshAudioDevices: Found device - {deviceName}, ID: {i}, Enabled: {isEnabled}, Default: {isDefault}");
                        
                        if (isEnabled || isDefault)
                        {
                            deviceList.Add(new AudioDevice { DeviceName = deviceName, DeviceID = i });
                        }
                    }
                    
                    DeepLogWrite($"RefreshAudioDevices: Found {deviceCount} total devices, {deviceList.Count} enabled");
                    
                    // If no devices were found, add a default device
                    if (deviceList.Count == 0)
                    {
                        deviceList.Add(new AudioDevice { DeviceName = "Default Output Device", DeviceID = 0 });
                        DeepLogWrite("RefreshAudioDevices: Added default device since no devices were found");
                    }
                    
                    // Update UI on main thread
                    Avalonia.Threading.Dispatcher.UIThread.Post(() => 
                    {
                        try
                        {
                            // Get current selection index before modifying the list
                            int savedIndex = _AudioOption.GetAudioDeviceIndex();
                            string savedDeviceName = null;
                            
                            // Try to get current device name for comparison
                            if (savedIndex >= 0 && _AudioOption.AudioDeviceList.Count > savedIndex)
                            {
                                savedDeviceName = _AudioOption.AudioDeviceList[savedIndex].DeviceName;
                            }
                            
                            // Check if ComboBox is currently open - we need special handling in this case
                            bool isComboOpen = _isComboBoxOpen;
                            
                            // Create a temporary list of device names for comparison
                            var newDeviceNames = deviceList.Select(x => x.DeviceName).ToList();
                            
                            // Special handling: If we're coming back from a background refresh with no devices
                            // but we previously had devices, don't update with an empty list
                            if ((newDeviceNames.Count == 0 || 
                                 (newDeviceNames.Count == 1 && newDeviceNames[0] == "Loading audio devices...")))
                            {
                                DeepLogWrite("RefreshAudioDevices: Device list empty, using last known good devices if available");
                                
                                // If we have last known good devices, use those instead
                                if (_lastKnownGoodDevices != null && _lastKnownGoodDevices.Count > 0)
                                {
                                    newDeviceNames = new List<string>(_lastKnownGoodDevices);
                                }
                            }
                            
                            // Mark device list as prepared if we have valid object we're about to set
                            if (newDeviceNames.Count > 0 && newDeviceNames[0] != "Loading audio devices...")
                            {
                                _deviceListPrepared = true;
                            }
                            
                            // Update the device list regardless of ComboBox state
                            _AudioOption.AudioDeviceList.Clear();
                            foreach (var device in deviceList)
                            {
                                _AudioOption.AudioDeviceList.Add(device);
                            }
                            
                            // Now, we handle the device selection index differently depending on context
                            MainWindowViewModel.Instance.isManualDeviceSelect = false;
                            
                            if (newDeviceNames.Count > 0 && !newDeviceNames.Contains("Loading audio devices..."))
                            {
                                // Set the actual device list - but only if it's not the loading placeholder
                                _audioDevices = newDeviceNames;
                                this.RaisePropertyChanged(nameof(AudioDevices));
                                
                                // Only update selection if this is initial or ComboBox is not open
                                if (_isInitialRefresh || !isComboOpen)
                                {
                                    // Find previously selected device
                                    int newIndex = -1;
                                    
                                    // First try to find by device name
                                    if (_currentDeviceSelection != null && newDeviceNames.Contains(_currentDeviceSelection))
                                    {
                                        newIndex = newDeviceNames.IndexOf(_currentDeviceSelection);
                                        DeepLogWrite($"RefreshAudioDevices: Restoring selection to {_currentDeviceSelection}");
                                    }
                                    // Fall back to saved device name from our model
                                    else if (savedDeviceName != null && newDeviceNames.Contains(savedDeviceName))
                                    {
                                        newIndex = newDeviceNames.IndexOf(savedDeviceName);
                                        DeepLogWrite($"RefreshAudioDevices: Restoring selection to {savedDeviceName}");
                                    }
                                    // If we have a last known good index, use that
                                    else if (_lastKnownGoodIndex >= 0 && _lastKnownGoodIndex < newDeviceNames.Count)
                                    {
                                        newIndex = _lastKnownGoodIndex;
                                        DeepLogWrite($"RefreshAudioDevices: Using last known good index {newIndex}");
                                    }
                                    // On macOS, prefer "Default Sound" (usually index 1) over "No Sound" (index 0)
                                    else if (newDeviceNames.Count > 1)
                                    {
                                        newIndex = 1;  // Use "Default Sound" on macOS instead of "No Sound" at index 0
                                        DeepLogWrite("RefreshAudioDevices: Previous device not found, using index 1 (Default Sound) on macOS");
                                    }
                                    
                                    // Set the index
                                    if (newIndex >= 0 && newIndex < newDeviceNames.Count)
                                    {
                                        if (newIndex != IdxAudioDevice || newDeviceNames[newIndex] != _currentDeviceSelection)
                                            IdxAudioDevice = newIndex;
                                        else
                                            this.RaisePropertyChanged(nameof(IdxAudioDevice));
                                    }
                                    // If no matching device or this is the initial refresh, set to first item
                                    else if (newDeviceNames.Count > 0 && (_isInitialRefresh || IdxAudioDevice < 0))
                                    {
                                        // Prefer Default Sound (index 1) on macOS instead of No Sound (index 0)
                                        if (newDeviceNames.Count > 1)
                                        {
                                            IdxAudioDevice = 1;  // Use "Default Sound" on macOS
                                            DeepLogWrite("RefreshAudioDevices: Setting to index 1 (Default Sound) on macOS");
                                        }
                                        else
                                        {
                                            IdxAudioDevice = 0;
                                        }
                                    }
                                }
                                else
                                {
                                    DeepLogWrite("RefreshAudioDevices: ComboBox is open, keeping current selection");
                                }
                            }
                            else if (newDeviceNames.Count == 0)
                            {
                                // If no actual devices available, show a placeholder
                                _audioDevices = new List<string> { "No audio devices found" };
                                this.RaisePropertyChanged(nameof(AudioDevices));
                                DeepLogWrite("RefreshAudioDevices: No devices found, showing placeholder");
                            }
                            
                            // Re-enable device selection handling
                            MainWindowViewModel.Instance.isManualDeviceSelect = true;
                            
                            DeepLogWrite($"RefreshAudioDevices: Updated AudioDevices with {newDeviceNames.Count} devices");
                            
                            // Complete this refresh and mark as no longer refreshing
                            _isInitialRefresh = false;
                            _isRefreshing = false;
                        }
                        catch (Exception ex)
                        {
                            DeepLogWrite($"Error updating UI after device refresh: {ex.Message}");
                            DeepLogWrite($"Stack trace: {ex.StackTrace}");
                            
                            // Try to recover with the last known good devices if UI update failed
                            if (_lastKnownGoodDevices != null && _lastKnownGoodDevices.Count > 0)
                            {
                                _audioDevices = new List<string>(_lastKnownGoodDevices);
                                this.RaisePropertyChanged(nameof(AudioDevices));
                                
                                DeepLogWrite($"RefreshAudioDevices: Recovered with {_lastKnownGoodDevices.Count} last known good devices");
                                
                                // Restore last known good index if we can
                                if (_lastKnownGoodIndex >= 0 && _lastKnownGoodIndex < _lastKnownGoodDevices.Count)
                                {
                                    IdxAudioDevice = _lastKnownGoodIndex;
                                }
                            }
                            
                            _isRefreshing = false;
                            _isInitialRefresh = false;
                        }
                    });
                }
                catch (Exception ex)
                {
                    DeepLogWrite($"Error in RefreshAudioDevices background task: {ex.Message}");
                    DeepLogWrite($"Exception stack trace: {ex.StackTrace}");
                    
                    // Make sure we reset the refreshing flag even if there's an error
                    Avalonia.Threading.Dispatcher.UIThread.Post(() => 
                    {
                        _isRefreshing = false;
                        _isInitialRefresh = false;
                        
                        // Try to recover with the last known good devices
                        if (_lastKnownGoodDevices != null && _lastKnownGoodDevices.Count > 0)
                        {
                            _audioDevices = new List<string>(_lastKnownGoodDevices);
                            this.RaisePropertyChanged(nameof(AudioDevices));
                            
                            DeepLogWrite($"RefreshAudioDevices: Recovered with {_lastKnownGoodDevices.Count} last known good devices after error");
                            
                            // Restore last known good index if we can
                            if (_lastKnownGoodIndex >= 0 && _lastKnownGoodIndex < _lastKnownGoodDevices.Count)
                            {
                                IdxAudioDevice = _lastKnownGoodIndex;
                            }
                        }
                    });
                }
            });
        }

        /// <summary>
        /// Safely cancels any pending delayed refresh task with proper error handling
        /// </summary>
        private void SafelyCancelDelayedRefresh()
        {
            try
            {
                if (_refreshCancellationSource != null)
                {
                    // Only try to cancel if it hasn't been canceled already
                    if (!_refreshCancellationSource.IsCancellationRequested)
                    {
                        _refreshCancellationSource.Cancel();
                    }
                    _refreshCancellationSource = null;
                }
            }
            catch (Exception ex)
            {
                // Log but continue - we don't want to interrupt main flow
                DeepLogWrite($"Error canceling delayed refresh: {ex.Message}");
            }
        }

        /// <summary>
        /// Handles the audio device combobox pointer pressed event
        /// </summary>
        public void cmbAudioDevice_PointerPressed(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            DeepLogWrite("cmbAudioDevice_PointerPressed: Audio device combo box pressed");
            
            // Manually force refresh if devices appear to be missing
            if (!_deviceListPrepared || _audioDevices == null || _audioDevices.Count == 0)
            {
                RefreshAudioDevices();
            }
            else
            {
                // If we've already prepared the list, just notify UI that it might have changed
                this.RaisePropertyChanged(nameof(AudioDevices));
            }
        }
        
        /// <summary>
        /// Method to handle ComboBox open event
        /// </summary>
        public void OnCmbAudioDeviceOpened()
        {
            DeepLogWrite("OnCmbAudioDeviceOpened: cmbAudioDevice combobox is opened");
            _isComboBoxOpen = true;
            
            // Remember current device to preserve selection
            if (_audioDevices != null && _audioDevices.Count > 0 && 
                IdxAudioDevice >= 0 && IdxAudioDevice < _audioDevices.Count)
            {
                _currentDeviceSelection = _audioDevices[IdxAudioDevice];
                _lastKnownGoodIndex = IdxAudioDevice;
                DeepLogWrite($"OnCmbAudioDeviceOpened: Current device is {_currentDeviceSelection} at index {_lastKnownGoodIndex}");
            }
            
            // If we don't have a prepared device list, refresh
            if (!_deviceListPrepared || _audioDevices == null || _audioDevices.Count == 0)
            {
                RefreshAudioDevices();
            }
            else
            {
                // If we've already prepared the list, just notify UI that it might have changed
                this.RaisePropertyChanged(nameof(AudioDevices));
            }
        }
        
        /// <summary>
        /// Method to handle ComboBox close event
        /// </summary>
        public void OnCmbAudioDeviceClosed()
        {
            DeepLogWrite("OnCmbAudioDeviceClosed: cmbAudioDevice combobox is closed");
            _isComboBoxOpen = false;
            
            // After ComboBox is closed, we need to cancel any pending refresh
            SafelyCancelDelayedRefresh();
            
            // If we have a valid device list, refresh in the background after a delay
            // This allows us to catch any new devices that might have been connected
            if (_deviceListPrepared && !_isRefreshing)
            {
                Task.Delay(500).ContinueWith(_ => 
                {
                    Avalonia.Threading.Dispatcher.UIThread.Post(() => 
                    {
                        if (!_isComboBoxOpen && !_isRefreshing)
                        {
                            RefreshAudioDevices();
                        }
                    });
                });
            }
        }
            
        /// <summary>
        /// Cancels any pending delayed refresh
        /// </summary>
        public void Cleanup()
        {
            // Cancel any pending refreshes
            SafelyCancelDelayedRefresh();
        }

        /// <summary>
        /// Forces a standard refresh of audio devices when user clicks Hardware button
        /// </summary>
        /// <remarks>This is the standard refresh that should be called from the UI side</remarks>
        public void ForceRefreshAudioDevices()
        {
            // Force reset the prepared state to ensure a full refresh
            _deviceListPrepared = false;
            SafelyCancelDelayedRefresh();
            
            RefreshAudioDevices();
        }
    }
}
