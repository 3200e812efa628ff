/*
 * Holds the state of the transport strip and connects it to the services that act on it. Display
 * state lives in this tool's own fields: the range boxes, time display, meters, sampler slot and
 * status line. Saved switches read and write the main option directly and save it on each real
 * change. The trigger and sampler toggles share one sampler service. The transfer-path flyout is
 * built once, then rebuilt whenever the path, the max shown count or a menu click changes what it
 * shows. Other code reaches this tool through the static Instance, which the constructor sets.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Threading;
using Dock.Model.Mvvm.Controls;
using elvezo.Helper;
using elvezo.Model.Enum;
using elvezo.Models;
using elvezo.Models.Options;
using elvezo.Services;
using elvezo.Theme.UI.Controls;
using elvezo.ViewModels.Options;

namespace elvezo.ViewModels.Tools
{
    /// <summary>
    /// The transport strip under the waveform: playback switches (loop, auto-play, direction,
    /// continue, shuffle), recording, the in/out time boxes of the selected range, the time
    /// display, the level meters, the output bus layout and the transfer path. Switches that are
    /// saved settings read and write the main option.
    /// </summary>
    public class InfoStripViewModel : Tool
    {
        /// <summary>
        /// Set by the constructor, so it points at the most recently built strip and stays null
        /// until one exists.
        /// </summary>
        public static InfoStripViewModel Instance;

        /// <summary>Raised so the view selects the whole text of the in/out boxes.</summary>
        public event Action SelectAllStart;
        /// <summary>
        /// Raised through OnSelectAllEnd; with no subscriber, nothing happens.
        /// </summary>
        public event Action SelectAllEnd;

        /// <summary>
        /// Looked up on every access rather than cached, so switches follow the current MainOption
        /// object. It has no null guard, so the options must be loaded before any switch or bus
        /// property is read.
        /// </summary>
        private MainOption _MainOption => elvezoOptions.Instance.MainOption;

        public InfoStripViewModel()
        {
            Instance = this;
            // Writes the field directly, so the setter's save, the PrevTransferPath update and the
            // menu rebuild do not run during construction. Falls back to the helper folder when no
            // option or path is stored.
            _TransferPath = elvezoOptions.Instance?.InfoStripOption?.TransferPath ?? Utils.GetTransferPathFolder();
        }

        #region Range boxes

        private string _StartSec = "";
        /// <summary>Start of the selected range in seconds; "" when nothing is selected.</summary>
        public string StartSec
        {
            get => _StartSec;
            set
            {
                // StartFormatted is only an alias of StartSec, so a real change must also notify
                // the alias's binding. SetProperty reports whether the stored value changed.
                if (SetProperty(ref _StartSec, value))
                    OnPropertyChanged(nameof(StartFormatted));
            }
        }

        private string _EndSec = "";
        /// <summary>End of the selected range in seconds; "" when nothing is selected.</summary>
        public string EndSec
        {
            get => _EndSec;
            set
            {
                if (SetProperty(ref _EndSec, value))
                    OnPropertyChanged(nameof(EndFormatted));
            }
        }

        /// <summary>The in/out boxes of the view show the same values.</summary>
        public string StartFormatted
        {
            get => StartSec;
            set => StartSec = value;
        }

        /// <summary>
        /// Writing this alias goes through EndSec's setter, so both names are notified.
        /// </summary>
        public string EndFormatted
        {
            get => EndSec;
            set => EndSec = value;
        }

        /// <summary>
        /// Fills the in/out boxes from the waveform's current range (frames of the drawn wave).
        /// clear: no range is selected any more, so both boxes are emptied.
        /// </summary>
        public void MyWFUpdateStartEndLength(bool clear = false)
        {
            var wf = WaveformViewModel.Instance;
            // With clear set, or when either waveform instance is missing, both boxes are emptied
            // instead of showing stale times.
            if (clear || wf == null || MyWaveForm.Instance == null)
            {
                StartSec = "";
                EndSec = "";
                return;
            }
            // The waveform's current range frames go through the same conversion a moving marker
            // uses.
            MyWFUpdateMoveLength(wf._zoomStart, wf._zoomEnd);
        }

        /// <summary>Shows the range between two frames of the drawn wave while a marker moves.</summary>
        public void MyWFUpdateMoveLength(int startFrame, int endFrame)
        {
            if (MyWaveForm.Instance == null)
                return;
            // A marker dragged past the other one still shows start before end: (900, 300) becomes
            // (300, 900).
            if (startFrame > endFrame)
                (startFrame, endFrame) = (endFrame, startFrame);
            // Start and end are converted with different flag values, so the same frame can give
            // different seconds for a start and an end.
            double startSec = MyWaveForm.Instance.FrameToSec(startFrame, true);
            double endSec = MyWaveForm.Instance.FrameToSec(endFrame, false);
            // Math.Round defaults to midpoint-to-even, so 0.125 becomes 0.12. ToString uses the
            // current culture, so the decimal separator can be a comma.
            StartSec = Math.Round(startSec, 2).ToString();
            EndSec = Math.Round(endSec, 2).ToString();
        }

        /// <summary>
        /// The view subscribes and selects the box text; the view model only raises the request.
        /// </summary>
        public void OnSelectAllStart() => SelectAllStart?.Invoke();
        public void OnSelectAllEnd() => SelectAllEnd?.Invoke();

        #endregion

        #region Playback switches

        /// <summary>
        /// Each saved switch follows the same pattern: it returns early when unchanged, which
        /// avoids a needless save and notification. Otherwise it writes the option, notifies its
        /// own name and its alias, then saves the whole main option.
        /// </summary>
        public bool IsAutoPlay
        {
            get => _MainOption.IsAutoPlay;
            set
            {
                if (_MainOption.IsAutoPlay == value) return;
                _MainOption.IsAutoPlay = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(Autoplay));
                elvezoOptions.Instance.SaveMainOption();
            }
        }

        public bool IsLoopPlayback
        {
            get => _MainOption.IsLoopPlayback;
            set
            {
                if (_MainOption.IsLoopPlayback == value) return;
                _MainOption.IsLoopPlayback = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(Loop));
                elvezoOptions.Instance.SaveMainOption();
            }
        }

        /// <summary>True plays the sound backwards.</summary>
        public bool IsDirection
        {
            // This setter notifies Forward but does not call the main window's direction handlers;
            // only Forward's setter does that.
            get => _MainOption.IsDirection;
            set
            {
                if (_MainOption.IsDirection == value) return;
                _MainOption.IsDirection = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(Forward));
                elvezoOptions.Instance.SaveMainOption();
            }
        }

        public bool IsContinue
        {
            get => _MainOption.IsContinue;
            set
            {
                if (_MainOption.IsContinue == value) return;
                _MainOption.IsContinue = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(Continue));
                elvezoOptions.Instance.SaveMainOption();
            }
        }

        public bool IsShuffle
        {
            get => _MainOption.IsShuffle;
            set
            {
                if (_MainOption.IsShuffle == value) return;
                _MainOption.IsShuffle = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(Shuffle));
                elvezoOptions.Instance.SaveMainOption();
            }
        }

        /// <summary>
        /// Only stored and notified here; others switch it to grey out the continue toggle.
        /// </summary>
        private bool _IsContinueEnabled = true;
        public bool IsContinueEnabled
        {
            get => _IsContinueEnabled;
            set => SetProperty(ref _IsContinueEnabled, value);
        }

        private bool _IsShuffleEnabled = true;
        public bool IsShuffleEnabled
        {
            get => _IsShuffleEnabled;
            set => SetProperty(ref _IsShuffleEnabled, value);
        }

        private float _LoopPlaybackOpacity = 0.85f;
        public float LoopPlaybackOpacity
        {
            get => _LoopPlaybackOpacity;
            set => SetProperty(ref _LoopPlaybackOpacity, value);
        }

        /// <summary>
        /// Only stored here; SmartLoop is the method form of the same setter.
        /// </summary>
        private bool _IsSmartLoop;
        /// <summary>While set (the pitch slider is held), playback keeps looping the sound.</summary>
        public bool IsSmartLoop
        {
            get => _IsSmartLoop;
            set => SetProperty(ref _IsSmartLoop, value);
        }

        public void SmartLoop(bool isOn)
        {
            IsSmartLoop = isOn;
        }

        /// <summary>
        /// Only stored and notified here.
        /// </summary>
        private bool _IsForceReference;
        public bool IsForceReference
        {
            get => _IsForceReference;
            set => SetProperty(ref _IsForceReference, value);
        }

        /// <summary>Names the view's toggles bind to.</summary>
        public bool Loop { get => IsLoopPlayback; set => IsLoopPlayback = value; }
        /// <summary>
        /// Each alias reads and writes its Is… property, so the option write and save run once
        /// whichever name the view binds.
        /// </summary>
        public bool Autoplay { get => IsAutoPlay; set => IsAutoPlay = value; }
        public bool Continue { get => IsContinue; set => IsContinue = value; }
        public bool Shuffle { get => IsShuffle; set => IsShuffle = value; }
        /// <summary>The direction toggle: checked plays the loaded sound backwards, through the main window's handlers.</summary>
        public bool Forward
        {
            get => IsDirection;
            set
            {
                // The option holds the new value before a handler runs. The handlers are still
                // called when the value did not change, because IsDirection's early return only
                // skips its own body. MainWindowViewModel.Instance must exist.
                IsDirection = value;
                if (value) MainWindowViewModel.Instance.chkDirection_Checked();
                else MainWindowViewModel.Instance.chkDirection_UnChecked();
            }
        }

        public float Volume
        {
            get => _MainOption.Volume;
            set
            {
                // float.Epsilon is the smallest positive float, so in practice only exactly equal
                // volumes are skipped: 0.5 to 0.5 returns, while 0.5 to 0.50001 is stored and
                // saved.
                if (Math.Abs(_MainOption.Volume - value) < float.Epsilon) return;
                _MainOption.Volume = value;
                // The volume is stored and saved even when no player exists yet.
                if (SoundPlayer.Instance != null)
                    SoundPlayer.Instance.Volume = value;
                OnPropertyChanged();
                elvezoOptions.Instance.SaveMainOption();
            }
        }

        #endregion

        #region Sampler / trigger mode

        private bool _IsTriggerMode;
        /// <summary>
        /// Trigger mode plays the selected sound from MIDI notes through the sampler. Entering
        /// fails (and the switch stays off) when the sampler can't load the sound or open MIDI.
        /// </summary>
        public bool IsTriggerMode
        {
            get => _IsTriggerMode;
            set
            {
                // Entering asks the sampler service first. If that fails, PropertyChanged is
                // raised without changing the field, so a toggle that already flipped reads back
                // false.
                if (_IsTriggerMode == value) return;
                if (value)
                {
                    if (!SamplerService.Instance.EnableSamplerMode())
                    {
                        OnPropertyChanged();
                        return;
                    }
                }
                else if (!_IsSamplerMode)
                {
                    SamplerService.Instance.DisableSamplerMode(true);
                }
                // The field is set last, so it only becomes true after the service accepted.
                SetProperty(ref _IsTriggerMode, value);
            }
        }

        private bool _IsSamplerMode;
        /// <summary>Sampler mode plays the Tweaker slots from MIDI notes.</summary>
        public bool IsSamplerMode
        {
            get => _IsSamplerMode;
            set
            {
                // Mirrors IsTriggerMode. Entering while trigger mode is on calls EnableSamplerMode
                // again, and leaving keeps the service running while trigger mode still needs it.
                if (_IsSamplerMode == value) return;
                if (value)
                {
                    if (!SamplerService.Instance.EnableSamplerMode())
                    {
                        OnPropertyChanged();
                        return;
                    }
                }
                else if (!_IsTriggerMode)
                {
                    SamplerService.Instance.DisableSamplerMode(true);
                }
                SetProperty(ref _IsSamplerMode, value);
            }
        }

        /// <summary>
        /// -1 means no slot is chosen; CycleRoundRobinMode then falls back to slot 0.
        /// </summary>
        private int _SelectedSamplerSlot = -1;
        public int SelectedSamplerSlot
        {
            get => _SelectedSamplerSlot;
            set => SetProperty(ref _SelectedSamplerSlot, value);
        }

        private Color _SamplerSlotColor;
        public Color SamplerSlotColor
        {
            get => _SamplerSlotColor;
            set => SetProperty(ref _SamplerSlotColor, value);
        }

        /// <summary>Makes a Tweaker slot the current sampler slot and enters sampler mode with it.</summary>
        public void EnterSamplerModeWithSlot(int slotIndex, string filePath, Color slotColor)
        {
            // The slot and colour are set before the service, and sampler mode is entered last, so
            // enabling happens with the slot already current and loaded. If sampler mode is
            // already on, the setter returns early and only the current slot changes.
            SelectedSamplerSlot = slotIndex;
            SamplerSlotColor = slotColor;
            SamplerService.Instance.SetCurrentSlot(slotIndex);
            // A file is loaded only when a path is given and the slot is empty or holds a
            // different file, so choosing the same slot again does not reload it.
            if (!string.IsNullOrEmpty(filePath))
            {
                var slot = SamplerService.Instance.GetSlot(slotIndex);
                if (slot == null || slot.FilePath != filePath)
                    SamplerService.Instance.LoadFileIntoSlot(slotIndex, filePath);
            }
            IsSamplerMode = true;
        }

        /// <summary>
        /// Steps the round-robin mode (up/down/random) of the current sampler slot, as the slot's
        /// own button in the Tweaker does.
        /// </summary>
        public void CycleRoundRobinMode()
        {
            var root = elvezo.Models.NodeTree.TweakerRoot.Instance;
            // Any negative selection maps to slot 0.
            int slot = SelectedSamplerSlot >= 0 ? SelectedSamplerSlot : 0;
            // An index past the tweaker's children, or a missing root, does nothing.
            if (root == null || slot >= root.Children.Count)
                return;
            // Only a TweakerSlotItem whose command can run is stepped; other child types are
            // ignored.
            if (root.Children[slot] is elvezo.Models.NodeTree.TweakerSlotItem item &&
                item.CycleRoundRobinModeCommand.CanExecute(null))
                item.CycleRoundRobinModeCommand.Execute(null);
        }

        /// <summary>
        /// Only stored here; others write the text shown for the slot's round-robin state.
        /// </summary>
        private string _RoundRobinDisplayText = "";
        public string RoundRobinDisplayText
        {
            get => _RoundRobinDisplayText;
            set => SetProperty(ref _RoundRobinDisplayText, value);
        }

        private bool _IsMidiActive;
        public bool IsMidiActive
        {
            get => _IsMidiActive;
            set => SetProperty(ref _IsMidiActive, value);
        }

        #endregion

        #region Recording and time display

        private bool _IsRecord;
        public bool IsRecord
        {
            get => _IsRecord;
            set
            {
                // Only a real change notifies the alias and recolours the time display.
                if (SetProperty(ref _IsRecord, value))
                {
                    OnPropertyChanged(nameof(RecordSession));
                    ChangeTimeForeground();
                }
            }
        }

        public bool RecordSession { get => IsRecord; set => IsRecord = value; }

        /// <summary>
        /// Has no alias. The flyout's temp-folder item toggles it, and that item's tick is read
        /// from it when the flyout is built.
        /// </summary>
        public bool IsTempFolder
        {
            get => _MainOption.IsTempFolder;
            set
            {
                if (_MainOption.IsTempFolder == value) return;
                _MainOption.IsTempFolder = value;
                OnPropertyChanged();
                elvezoOptions.Instance.SaveMainOption();
            }
        }

        private string _TimeDisplay = "00:00:00:00";
        public string TimeDisplay
        {
            get => _TimeDisplay;
            set => SetProperty(ref _TimeDisplay, value);
        }

        private string _TimeRemaining = "";
        public string TimeRemaining
        {
            get => _TimeRemaining;
            set => SetProperty(ref _TimeRemaining, value);
        }

        private double _TxtTimeRemainingWidth = 70.0;
        public double TxtTimeRemainingWidth
        {
            get => _TxtTimeRemainingWidth;
            set => SetProperty(ref _TxtTimeRemainingWidth, value);
        }

        private IBrush _TimeForeground = Brushes.White;
        public IBrush TimeForeground
        {
            get => _TimeForeground;
            set => SetProperty(ref _TimeForeground, value);
        }

        /// <summary>
        /// The time display is red while recording, otherwise in the accent colour of the theme
        /// (it follows a theme change).
        /// </summary>
        public void ChangeTimeForeground()
        {
            if (IsRecord)
            {
                TimeForeground = Brushes.Red;
                return;
            }
            // The resource is looked up for the current theme variant and must hold a Color, not a
            // brush. Anything else falls back to white.
            if (Application.Current != null &&
                Application.Current.TryGetResource("SystemAccentColor", Application.Current.ActualThemeVariant, out var accent) &&
                accent is Color color)
            {
                TimeForeground = new SolidColorBrush(color);
            }
            else
            {
                TimeForeground = Brushes.White;
            }
        }

        public bool IsTC
        {
            get => _MainOption.IsTC;
            set
            {
                if (_MainOption.IsTC == value) return;
                _MainOption.IsTC = value;
                OnPropertyChanged();
                elvezoOptions.Instance.SaveMainOption();
            }
        }

        private double _ChkTCOpacity = 1.0;
        public double ChkTCOpacity
        {
            get => _ChkTCOpacity;
            set => SetProperty(ref _ChkTCOpacity, value);
        }

        private string _InfoMark = "";
        /// <summary>The last status line of a transfer.</summary>
        public string InfoMark
        {
            get => _InfoMark;
            set => SetProperty(ref _InfoMark, value);
        }

        /// <summary>
        /// Only the status-line write goes through Utils.UIThread, so callers on any thread can use
        /// this. Logging runs on the calling thread and is skipped for null or empty text, although
        /// empty text still clears the mark.
        /// </summary>
        public void SetInfoMark(string text)
        {
            Utils.UIThread(() => InfoMark = text);
            if (!string.IsNullOrEmpty(text))
                Utils.DeepLogWrite(text);
        }

        #endregion

        #region Meters

        private double _LeftMeter;
        public double LeftMeter
        {
            get => _LeftMeter;
            set => SetProperty(ref _LeftMeter, value);
        }

        private double _RightMeter;
        public double RightMeter
        {
            get => _RightMeter;
            set => SetProperty(ref _RightMeter, value);
        }

        /// <summary>
        /// Null until someone sets a colour.
        /// </summary>
        private IBrush _MeterColorBrush;
        public IBrush MeterColorBrush
        {
            get => _MeterColorBrush;
            set => SetProperty(ref _MeterColorBrush, value);
        }

        #endregion

        #region Output: bus layout, M/S, fold-down, connect

        /// <summary>
        /// Each bus getter reads the option; each setter passes its own nameof, which must match
        /// the strings SetBus switches on.
        /// </summary>
        public bool IsMono { get => _MainOption.IsMono; set => SetBus(value, nameof(IsMono)); }
        public bool IsStereo { get => _MainOption.IsStereo; set => SetBus(value, nameof(IsStereo)); }
        public bool IsLRC { get => _MainOption.IsLRC; set => SetBus(value, nameof(IsLRC)); }
        public bool IsQuad { get => _MainOption.IsQuad; set => SetBus(value, nameof(IsQuad)); }
        public bool Is5_1 { get => _MainOption.Is5_1; set => SetBus(value, nameof(Is5_1)); }
        public bool Is7_1 { get => _MainOption.Is7_1; set => SetBus(value, nameof(Is7_1)); }

        /// <summary>The bus layouts are exclusive: choosing one clears the others.</summary>
        private void SetBus(bool value, string name)
        {
            var o = _MainOption;
            // Any name outside the first five falls to the Is7_1 arm in both switches.
            bool old = name switch
            {
                nameof(IsMono) => o.IsMono,
                nameof(IsStereo) => o.IsStereo,
                nameof(IsLRC) => o.IsLRC,
                nameof(IsQuad) => o.IsQuad,
                nameof(Is5_1) => o.Is5_1,
                _ => o.Is7_1
            };
            if (old == value) return;
            // Switching one layout on clears all six first. Switching one off clears only that
            // one, so all six can end up false, and BusConfiguration then reports "Stereo".
            if (value)
            {
                o.IsMono = o.IsStereo = o.IsLRC = o.IsQuad = o.Is5_1 = o.Is7_1 = false;
            }
            switch (name)
            {
                case nameof(IsMono): o.IsMono = value; break;
                case nameof(IsStereo): o.IsStereo = value; break;
                case nameof(IsLRC): o.IsLRC = value; break;
                case nameof(IsQuad): o.IsQuad = value; break;
                case nameof(Is5_1): o.Is5_1 = value; break;
                default: o.Is7_1 = value; break;
            }
            // All six are notified because the clearing may have changed any of them.
            foreach (var p in new[] { nameof(IsMono), nameof(IsStereo), nameof(IsLRC), nameof(IsQuad), nameof(Is5_1), nameof(Is7_1) })
                OnPropertyChanged(p);
            elvezoOptions.Instance.SaveMainOption();
        }

        /// <summary>Name of the output bus layout in use.</summary>
        public string BusConfiguration =>
            IsMono ? "Mono" : IsStereo ? "Stereo" : IsLRC ? "LCR" : IsQuad ? "Quad" : Is5_1 ? "5.1" : Is7_1 ? "7.1" : "Stereo";

        /// <summary>Shows which bus layout the sound is routed to.</summary>
        public void ShowBCMessage()
        {
            // With Is5_1 set, the status line becomes "Bus Configuration: 5.1"; IsLRC is shown as
            // "LCR".
            SetInfoMark("Bus Configuration: " + BusConfiguration);
        }

        public bool IsMS
        {
            get => _MainOption.IsMS;
            set
            {
                if (_MainOption.IsMS == value) return;
                _MainOption.IsMS = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(MidSide));
                elvezoOptions.Instance.SaveMainOption();
            }
        }

        public bool MidSide { get => IsMS; set => IsMS = value; }

        public bool IsDMixFold
        {
            get => _MainOption.IsDMixFold;
            set
            {
                if (_MainOption.IsDMixFold == value) return;
                _MainOption.IsDMixFold = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(DMixFold));
                elvezoOptions.Instance.SaveMainOption();
            }
        }

        public bool DMixFold { get => IsDMixFold; set => IsDMixFold = value; }

        /// <summary>
        /// Besides the pattern of the other switches, a change also rebuilds the player's channel
        /// matrix after the save.
        /// </summary>
        public bool IsElvezoConnect
        {
            get => _MainOption.IsElvezoConnect;
            set
            {
                if (_MainOption.IsElvezoConnect == value) return;
                _MainOption.IsElvezoConnect = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(Transmitter));
                elvezoOptions.Instance.SaveMainOption();
                ChangeStreamCallback();
            }
        }

        public bool Transmitter { get => IsElvezoConnect; set => IsElvezoConnect = value; }

        /// <summary>
        /// The player's channel matrix depends on the connected output: after the connection or
        /// the device changes, it is rebuilt for the selected sound.
        /// </summary>
        public static void ChangeStreamCallback()
        {
            // It is static, so callers need no strip instance. It does nothing without a player or
            // a selected sound; otherwise it passes the sound's full path.
            var player = SoundPlayer.Instance;
            var sound = MainWindowViewModel.Instance?.SelectedSound;
            if (player == null || sound == null)
                return;
            player.UpdateMatrix(sound.sFullPath);
        }

        /// <summary>
        /// The three Enable flags are only stored and notified here; others decide whether connect,
        /// M/S and timecode are available.
        /// </summary>
        private bool _EnableElvezoConnect;
        public bool EnableElvezoConnect
        {
            get => _EnableElvezoConnect;
            set => SetProperty(ref _EnableElvezoConnect, value);
        }

        private bool _EnableMS;
        public bool EnableMS
        {
            get => _EnableMS;
            set => SetProperty(ref _EnableMS, value);
        }

        private bool _EnableTC;
        public bool EnableTC
        {
            get => _EnableTC;
            set => SetProperty(ref _EnableTC, value);
        }

        #endregion

        private VersionControl _Version;
        /// <summary>The edition in use (set by the main window when the licence is read).</summary>
        public VersionControl Version
        {
            get => _Version;
            set => SetProperty(ref _Version, value);
        }

        /// <summary>
        /// Same as setting Version; the change is notified only when the edition differs.
        /// </summary>
        public void UpdateVersion(VersionControl version)
        {
            Version = version;
        }

        #region Transfer path

        private string _TransferPath;
        /// <summary>Folder that transfers and recordings go to; the previous one is kept too.</summary>
        public string TransferPath
        {
            get => _TransferPath;
            set
            {
                // The order matters: the previous path is kept only when it is not empty, the
                // options are updated, the field is notified, the options are saved and the flyout
                // is rebuilt. Going from A to B leaves PrevTransferPath A and TransferPath B.
                if (_TransferPath == value) return;
                var option = elvezoOptions.Instance.InfoStripOption;
                if (!string.IsNullOrEmpty(_TransferPath))
                    option.PrevTransferPath = _TransferPath;
                option.TransferPath = value;
                SetProperty(ref _TransferPath, value);
                elvezoOptions.Instance.SaveInfoStripOption();
                UpdateTransferPathMenu();
            }
        }

        /// <summary>A folder chosen for transfers also goes to the front of the node tree's paths.</summary>
        public void ChangeTransferPath(string path)
        {
            // Null or empty paths are ignored. A path equal to the current one is still passed to
            // the tree, but the setter then returns early.
            if (string.IsNullOrEmpty(path))
                return;
            NodeTreeViewModel.Instance?.AddPath(path);
            TransferPath = path;
        }

        private MenuFlyout _PathMenu;
        private MenuItem _FollowSessionFolderItem;
        private MenuItem _MaxShownItem;

        /// <summary>The flyout of the transfer path button.</summary>
        public FlyoutBase CreatePathContextMenu()
        {
            // Each call makes a new flyout and keeps only that one, so later rebuilds never update
            // an earlier flyout.
            _PathMenu = new MenuFlyout();
            UpdateTransferPathMenu();
            return _PathMenu;
        }

        /// <summary>
        /// Rebuilds the path flyout: the stored paths (newest first, up to the max shown, the
        /// current one ticked), then following the DAW session folder, recording to the temp
        /// folder and the max shown count.
        /// </summary>
        public void UpdateTransferPathMenu()
        {
            // Before CreatePathContextMenu has run, there is nothing to rebuild.
            if (_PathMenu == null)
                return;
            // The rebuild is posted to the UI thread, so any thread may request it. It runs later,
            // not before this method returns.
            Dispatcher.UIThread.Post(() =>
            {
                _PathMenu.Items.Clear();
                var stores = elvezoOptions.Instance.NodeTreeOption.PathsStores;
                // MaxShownPaths is a string: "5" shows the first five paths, and a value that
                // doesn't parse shows them all.
                int max = int.TryParse(elvezoOptions.Instance.NodeTreeOption.MaxShownPaths, out int m) ? m : int.MaxValue;
                // A null store gives an empty path list, but the fixed entries below still appear.
                foreach (var path in (stores ?? new()).Take(max))
                {
                    var item = new MenuItem
                    {
                        Header = path,
                        ToggleType = MenuItemToggleType.Radio,
                        IsChecked = path == TransferPath
                    };
                    string p = path;
                    // A click goes through ChangeTransferPath, whose setter then rebuilds this
                    // menu with the new tick.
                    item.Click += (_, _) => ChangeTransferPath(p);
                    _PathMenu.Items.Add(item);
                }
                _PathMenu.Items.Add(new Separator());

                // Kept in a field so UpdateFollowSessionFolder and VisibleFollowSessionFolder can
                // change it without a rebuild. Without the options view model, it is unticked and
                // visible.
                _FollowSessionFolderItem = new MenuItem
                {
                    Header = "Follow Session Folder",
                    ToggleType = MenuItemToggleType.CheckBox,
                    IsChecked = TargetAppsOptionViewModel.Instance?.IsFollowSessionFolder ?? false,
                    IsVisible = TargetAppsOptionViewModel.Instance?.IsVisibleFollowSessionFolder ?? true
                };
                _FollowSessionFolderItem.Click += (_, _) =>
                {
                    // Toggles the option on the target apps view model; this handler does not
                    // change the item's tick itself.
                    if (TargetAppsOptionViewModel.Instance != null)
                        TargetAppsOptionViewModel.Instance.IsFollowSessionFolder = !TargetAppsOptionViewModel.Instance.IsFollowSessionFolder;
                };
                _PathMenu.Items.Add(_FollowSessionFolderItem);

                var tempItem = new MenuItem
                {
                    Header = "Record to Temp Folder",
                    ToggleType = MenuItemToggleType.CheckBox,
                    IsChecked = IsTempFolder
                };
                // Goes through IsTempFolder, so the option is saved too.
                tempItem.Click += (_, _) => IsTempFolder = !IsTempFolder;
                _PathMenu.Items.Add(tempItem);

                _MaxShownItem = new MenuItem { Header = "Max. Shown" };
                foreach (var count in elvezo.Model.GeneralDataService.MaxShownList)
                {
                    // IsSkip is true while the first IsChecked is set and false afterwards, so
                    // only the later click sets IsChecked with IsSkip false.
                    var menuItem = new elvezo.ViewModels.Menus.MaxShownPathsMenuItem
                    {
                        Text = count,
                        GroupName = "Paths",
                        From = "InfoStrip",
                        IsSkip = true
                    };
                    menuItem.IsChecked = elvezoOptions.Instance.NodeTreeOption.MaxShownPaths == count;
                    menuItem.IsSkip = false;
                    var sub = new MenuItem
                    {
                        Header = count,
                        Tag = menuItem,
                        ToggleType = MenuItemToggleType.Radio,
                        IsChecked = menuItem.IsChecked
                    };
                    // After the companion item is ticked, the rebuild re-reads MaxShownPaths from
                    // the option, so the list length and ticks follow whatever value is left
                    // there.
                    sub.Click += (_, _) =>
                    {
                        menuItem.IsChecked = true;
                        UpdateTransferPathMenu();
                    };
                    _MaxShownItem.Items.Add(sub);
                }
                _PathMenu.Items.Add(_MaxShownItem);
            });
        }

        /// <summary>Ticks the max shown count chosen in the node tree's paths menu.</summary>
        public void CheckMaxShownItem(string maxShown)
        {
            // Before the flyout is first built, there are no submenu items to tick.
            if (_MaxShownItem == null)
                return;
            foreach (var item in _MaxShownItem.Items.OfType<MenuItem>())
            {
                // A header equal to maxShown is ticked and all others are cleared; if nothing
                // matches, none stays ticked.
                item.IsChecked = (item.Header as string) == maxShown;
            }
        }

        /// <summary>Ticks the follow-session-folder entry when the option changes elsewhere.</summary>
        public void UpdateFollowSessionFolder(bool isFollow)
        {
            // Before the first build, the call does nothing; the next build reads the option
            // itself.
            if (_FollowSessionFolderItem != null)
                _FollowSessionFolderItem.IsChecked = isFollow;
        }

        public void VisibleFollowSessionFolder(bool isVisible)
        {
            // Same guard as UpdateFollowSessionFolder; the next build reads visibility from the
            // options view model.
            if (_FollowSessionFolderItem != null)
                _FollowSessionFolderItem.IsVisible = isVisible;
        }

        #endregion

        /// <summary>
        /// Opens the progress bar that a file repair shows while a transfer rewrites a WAVE file
        /// that is not plain PCM. Returns the bar and whether the details panel must be read
        /// again afterwards (the file shown there is the one being rewritten).
        /// </summary>
        public (BHInfoBar infoBar, bool reloadDetails) GetReadyCriticalFix(TabStateEnum tabState, string details)
        {
            // The status line is set and logged before the bar opens.
            SetInfoMark("Critical Fix: " + details);
            var infoBar = Utils.ShowProgressInfoBar(ProgressType.MarqueeWithBar, "Fixing Wave File:", details, true);
            // Only the TaglistOpen and TagList tab states ask for the details to be read again.
            bool reloadDetails = tabState == TabStateEnum.TaglistOpen || tabState == TabStateEnum.TagList;
            return (infoBar, reloadDetails);
        }
    }
}
