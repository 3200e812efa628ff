using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using Dock.Model.Mvvm.Controls;
using elvezo.Helper;
using elvezo.Model.Enum;
using elvezo.Models;
using elvezo.Models.Options;
using elvezo.Models.Tools;
using elvezo.Theme.UI.Controls;

namespace elvezo.ViewModels.Tools
{
    /// <summary>What a VST scan covers: the plug-in files, and whether the whole list is rebuilt.</summary>
    public class ScanParam
    {
        public List<string> Files { get; set; } = new List<string>();
        public bool IsFullRescan { get; set; } = true;
        /// <summary>For an incremental scan, the names of the plug-ins it adds.</summary>
        public List<string> VSTList { get; set; } = new List<string>();
    }

    /// <summary>
    /// State of the VST rack: the loaded plug-ins (index 0 and 1 are the two monitors, 2 and up
    /// the rack slots), the slot view models, the known plug-ins from the scans, the monitor and
    /// rack presets, the blacklist and the hidden plug-ins.
    /// </summary>
    public partial class ProcessViewModel : Tool
    {
        public static ProcessViewModel Instance;

        public const string DEFAULT_MON_TEXT = "(-- reset monitor section --)";
        public const string DEFAULT_RACK_TEXT = "(-- reset main rack --)";

        public ProcessViewModel()
        {
            Instance = this;
            var scanOption = elvezoOptions.Instance?.PluginScanOption;
            _blacklistedPlugins = new List<string>(scanOption?.VSTBlackList ?? new List<string>());
            HiddenPlugins = new List<string>(elvezoOptions.Instance?.ProcessOption?.VSTHidden ?? new List<string>());
        }

        private VersionControl _Version;
        public VersionControl Version
        {
            get => _Version;
            set => SetProperty(ref _Version, value);
        }

        /// <summary>The loaded plug-in of each slot (0, 1: monitors; 2 and up: rack).</summary>
        public List<VSTPlugin> VSTPluginList { get; set; } = new List<VSTPlugin>();

        /// <summary>Known plug-ins by name, from the scans (each with its connection string).</summary>
        public Dictionary<string, VSTPlugin> VSTPlugins { get; set; } = new Dictionary<string, VSTPlugin>();

        private ObservableCollection<VSTItemViewModel> _VSTItemList = new ObservableCollection<VSTItemViewModel>();
        /// <summary>The rack slots.</summary>
        public ObservableCollection<VSTItemViewModel> VSTItemList
        {
            get => _VSTItemList;
            set => SetProperty(ref _VSTItemList, value);
        }

        private VSTItemViewModel _Monitor1VST;
        public VSTItemViewModel Monitor1VST
        {
            get => _Monitor1VST;
            set => SetProperty(ref _Monitor1VST, value);
        }

        private VSTItemViewModel _Monitor2VST;
        public VSTItemViewModel Monitor2VST
        {
            get => _Monitor2VST;
            set => SetProperty(ref _Monitor2VST, value);
        }

        private ObservableCollection<VSTPluginViewModel> _VSTPluginsList = new ObservableCollection<VSTPluginViewModel>();
        /// <summary>The plug-ins list of the Plugins tab (enable/blacklist and show/hide).</summary>
        public ObservableCollection<VSTPluginViewModel> VSTPluginsList
        {
            get => _VSTPluginsList;
            set => SetProperty(ref _VSTPluginsList, value);
        }

        public List<string> HiddenPlugins { get; set; } = new List<string>();

        private List<string> _blacklistedPlugins = new List<string>();
        public List<string> BlacklistedPlugins
        {
            get => _blacklistedPlugins;
            set => SetProperty(ref _blacklistedPlugins, value);
        }

        /// <summary>Plug-ins never offered (they are known to break the host).</summary>
        private readonly List<string> internalBlackList = new List<string>();

        #region Presets

        public ObservableCollection<VSTPresetItemViewModel> PresetMons { get; } = new ObservableCollection<VSTPresetItemViewModel>();
        public ObservableCollection<VSTPresetItemViewModel> PresetRacks { get; } = new ObservableCollection<VSTPresetItemViewModel>();
        /// <summary>The unfiltered lists behind PresetMons/PresetRacks.</summary>
        public List<VSTPresetItemViewModel> OriginalPresetMons { get; } = new List<VSTPresetItemViewModel>();
        public List<VSTPresetItemViewModel> OriginalPresetRacks { get; } = new List<VSTPresetItemViewModel>();

        private VSTPresetItemViewModel _defaultPresetMon;

        private VSTPresetItemViewModel _SelectedPresetMon;
        public VSTPresetItemViewModel SelectedPresetMon
        {
            get => _SelectedPresetMon;
            set => SetProperty(ref _SelectedPresetMon, value);
        }

        private VSTPresetItemViewModel _SelectedPresetRack;
        public VSTPresetItemViewModel SelectedPresetRack
        {
            get => _SelectedPresetRack;
            set
            {
                if (!SetProperty(ref _SelectedPresetRack, value) || value == null)
                    return;
                UpdateButtonStates();
                // A row chosen while a remove waits is the one its Escape selects again.
                _presetRackBeforeDelete = value;
                // A rack preset chosen in the list loads into the rack; the reselection after a save keeps the rack as it is.
                if (_isReselectionAfterSave)
                {
                    _isReselectionAfterSave = false;
                    return;
                }
                PrepareAndLoadPreset(value);
            }
        }

        private int _SelectedPresetTabIndex;
        public int SelectedPresetTabIndex
        {
            get => _SelectedPresetTabIndex;
            set => SetProperty(ref _SelectedPresetTabIndex, value);
        }

        private int _SelectedMainTabIndex;
        public int SelectedMainTabIndex
        {
            get => _SelectedMainTabIndex;
            set => SetProperty(ref _SelectedMainTabIndex, value);
        }

        private string _PresetFilterText = string.Empty;
        /// <summary>Filters both preset lists by title.</summary>
        public string PresetFilterText
        {
            get => _PresetFilterText;
            set
            {
                if (!SetProperty(ref _PresetFilterText, value ?? string.Empty)) return;
                ApplyPresetFilter(PresetMons, OriginalPresetMons);
                ApplyPresetFilter(PresetRacks, OriginalPresetRacks);
            }
        }

        private void ApplyPresetFilter(ObservableCollection<VSTPresetItemViewModel> shown, List<VSTPresetItemViewModel> all)
        {
            shown.Clear();
            foreach (var item in all)
            {
                if (string.IsNullOrEmpty(_PresetFilterText) ||
                    (item.Title ?? "").Contains(_PresetFilterText, StringComparison.OrdinalIgnoreCase))
                    shown.Add(item);
            }
        }

        // Static: the plug-in slots and VST items read it without an instance.
        public static bool IsLoadingPreset { get; set; }

        private bool _IsUpdateEnable;
        public bool IsUpdateEnable
        {
            get => _IsUpdateEnable;
            set => SetProperty(ref _IsUpdateEnable, value);
        }

        private bool _isApplyingPresetParameters;
        private bool _isPresetRestoration;
        private bool _isReselectionAfterSave;
        private bool _needsDefaultPresetLoad;
        private CancellationTokenSource _presetOperationCancellation;

        #endregion

        #region Rack state

        private bool _IsShowAllEye;
        public bool IsShowAllEye
        {
            get => _IsShowAllEye;
            set => SetProperty(ref _IsShowAllEye, value);
        }

        private bool _IsVSTRackEnabled = true;
        public bool IsVSTRackEnabled
        {
            get => _IsVSTRackEnabled;
            set => SetProperty(ref _IsVSTRackEnabled, value);
        }

        private bool _isEditModeEnabled;
        /// <summary>While on, the plug-ins list can enable/disable (blacklist) plug-ins.</summary>
        public bool IsEditModeEnabled
        {
            get => _isEditModeEnabled;
            set => SetProperty(ref _isEditModeEnabled, value);
        }

        private bool isVSTEditorOpen;
        private bool _capturedMonitor2Visibility;
        private int _dragSourceIndex = -1;
        private bool _needsScanAfterPluginEnabled;

        #endregion

        #region Scan

        private int currentScan;
        private Process process;
        private BHInfoBar infobar;
        private BackgroundWorker scanVSTWorker;
        private IDisposable progressWatchdog;

        /// <summary>
        /// Writes the known plug-ins into the scan option: all of them after a full scan, or only
        /// those an incremental scan names.
        /// </summary>
        private void FillVSTPlugins(List<string> vstList = null)
        {
            var option = elvezoOptions.Instance.PluginScanOption;
            if (vstList == null)
                option.VSTPlugins.Clear();
            foreach (var pair in VSTPlugins)
            {
                if (vstList != null && !vstList.Contains(pair.Key))
                    continue;
                string connection = pair.Value?.ConnectionString;
                if (string.IsNullOrEmpty(connection) || option.VSTPlugins.Contains(connection))
                    continue;
                option.VSTPlugins.Add(connection);
            }
            elvezoOptions.Instance.Save(option);
            RefreshVSTDropdowns(true);
        }

        /// <summary>Plug-in name of a stored connection string ("name\tresult\tpath\tdate").</summary>
        private static string PluginNameOf(string connectionString)
        {
            if (string.IsNullOrEmpty(connectionString))
                return "";
            int tab = connectionString.IndexOf('\t');
            return tab < 0 ? connectionString : connectionString.Substring(0, tab);
        }

        /// <summary>Builds the plug-ins list from the scan option, the blacklist and the hidden plug-ins.</summary>
        private void InitializePluginsList()
        {
            var option = elvezoOptions.Instance.PluginScanOption;
            var names = option.VSTPlugins.Select(PluginNameOf)
                .Concat(option.VSTBlackList)
                .Where(n => !string.IsNullOrEmpty(n))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase);
            var list = new ObservableCollection<VSTPluginViewModel>();
            foreach (var name in names)
            {
                list.Add(new VSTPluginViewModel
                {
                    Name = name,
                    IsEnabled = !option.VSTBlackList.Contains(name, StringComparer.OrdinalIgnoreCase),
                    IsVisible = !HiddenPlugins.Contains(name, StringComparer.OrdinalIgnoreCase)
                });
            }
            VSTPluginsList = list;
            UpdateAllPluginsCheckboxState();
        }

        private bool _IsAllPluginsChecked;
        public bool IsAllPluginsChecked
        {
            get => _IsAllPluginsChecked;
            set => SetProperty(ref _IsAllPluginsChecked, value);
        }

        private void UpdateAllPluginsCheckboxState()
        {
            IsAllPluginsChecked = VSTPluginsList.Count > 0 && VSTPluginsList.All(p => p.IsEnabled);
        }

        private ObservableCollection<VSTBlacklistItemViewModel> _BlacklistItems = new ObservableCollection<VSTBlacklistItemViewModel>();
        public ObservableCollection<VSTBlacklistItemViewModel> BlacklistItems
        {
            get => _BlacklistItems;
            set => SetProperty(ref _BlacklistItems, value);
        }

        private void UpdateBlacklistViewModels()
        {
            var items = new ObservableCollection<VSTBlacklistItemViewModel>();
            foreach (var name in elvezoOptions.Instance.PluginScanOption.VSTBlackList)
                items.Add(new VSTBlacklistItemViewModel(name));
            BlacklistItems = items;
        }

        /// <summary>Shows or hides a plug-in in the slot dropdowns and remembers it in the options.</summary>
        private void UpdatePluginVisibility(VSTPluginViewModel plugin, bool isVisible)
        {
            var option = elvezoOptions.Instance.ProcessOption;
            option.VSTHidden ??= new List<string>();
            if (isVisible)
                option.VSTHidden.RemoveAll(x => string.Equals(x, plugin.Name, StringComparison.OrdinalIgnoreCase));
            else if (!option.VSTHidden.Contains(plugin.Name, StringComparer.OrdinalIgnoreCase))
                option.VSTHidden.Add(plugin.Name);
            HiddenPlugins = new List<string>(option.VSTHidden);
            SaveProcessOptionWithCooldown();
            RefreshVSTDropdowns(true);
        }

        /// <summary>
        /// Rebuilds the plug-in choices of the monitors and the rack slots: the known plug-ins
        /// that are neither blacklisted nor hidden.
        /// </summary>
        private void RefreshVSTDropdowns(bool forceRefresh = false)
        {
            var option = elvezoOptions.Instance.PluginScanOption;
            var names = option.VSTPlugins.Select(PluginNameOf)
                .Where(n => !string.IsNullOrEmpty(n)
                    && !option.VSTBlackList.Contains(n, StringComparer.OrdinalIgnoreCase)
                    && !internalBlackList.Contains(n, StringComparer.OrdinalIgnoreCase)
                    && !HiddenPlugins.Contains(n, StringComparer.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToList();
            foreach (var item in new[] { Monitor1VST, Monitor2VST }.Concat(VSTItemList))
            {
                if (item == null)
                    continue;
                if (!forceRefresh && item.VSTWhitelist != null && item.VSTWhitelist.Select(x => x.Name).SequenceEqual(names))
                    continue;
                item.VSTWhitelist = new ObservableCollection<VSTWhiteListItemViewModel>(names.Select(n => new VSTWhiteListItemViewModel(n)));
            }
        }

        private DateTime _lastProcessOptionSave = DateTime.MinValue;
        private bool _processOptionSavePending;

        /// <summary>Saves the process option at most once a second; a burst of changes is saved once.</summary>
        public void SaveProcessOptionWithCooldown()
        {
            var wait = TimeSpan.FromSeconds(1) - (DateTime.Now - _lastProcessOptionSave);
            if (wait <= TimeSpan.Zero)
            {
                _lastProcessOptionSave = DateTime.Now;
                elvezoOptions.Instance.Save(elvezoOptions.Instance.ProcessOption);
                return;
            }
            if (_processOptionSavePending)
                return;
            _processOptionSavePending = true;
            DispatcherTimer.RunOnce(() =>
            {
                _processOptionSavePending = false;
                _lastProcessOptionSave = DateTime.Now;
                elvezoOptions.Instance.Save(elvezoOptions.Instance.ProcessOption);
            }, wait);
        }

        #endregion

        #region Slots

        private System.Windows.Input.ICommand _AddVSTSlotCommand;
        /// <summary>Adds a rack slot at the end.</summary>
        public System.Windows.Input.ICommand AddVSTSlotCommand => _AddVSTSlotCommand ??= ReactiveUI.ReactiveCommand.Create(OnAddVSTSlot);

        private System.Windows.Input.ICommand _ScanVSTCommand;
        /// <summary>Scans for VST3 plug-ins (a full scan).</summary>
        public System.Windows.Input.ICommand ScanVSTCommand => _ScanVSTCommand ??= ReactiveUI.ReactiveCommand.CreateFromTask(ScanVST);

        /// <summary>Adds a rack slot at the end.</summary>
        private void OnAddVSTSlot()
        {
            int itemId = VSTItemList.Count + 2;
            var item = new VSTItemViewModel(itemId);
            // Its id is its index in VSTPluginList (0 and 1 are the monitors).
            item.SetViewId(itemId);
            VSTItemList.Add(item);
            // The slot's id stays under the slot count its Remove Slot reads.
            elvezoOptions.Instance.ProcessOption.VSTItemCount = Math.Max(elvezoOptions.Instance.ProcessOption.VSTItemCount, itemId + 1);
            // Every slot holds a plug-in object (closed until one is loaded): the slots close and reopen it.
            while (VSTPluginList.Count <= itemId)
                VSTPluginList.Add(new VSTPlugin());
            // Only the new slot gets its list: a new list makes a slot reselect and reopen its plug-in.
            RefreshVSTDropdowns();
            UpdateButtonStates();
        }

        /// <summary>Turns the editor "eye" of every slot on (or all off when all were on).</summary>
        private void OnShowAllVST(object parameter)
        {
            bool show = !IsShowAllEye;
            foreach (var item in new[] { Monitor1VST, Monitor2VST }.Concat(VSTItemList))
            {
                if (item != null)
                    item.IsShowEye = show;
            }
            IsShowAllEye = show;
        }

        private bool _IsAddSlotEnable = true;
        public bool IsAddSlotEnable
        {
            get => _IsAddSlotEnable;
            set => SetProperty(ref _IsAddSlotEnable, value);
        }

        /// <summary>Enables the preset and slot buttons for the current state of the rack.</summary>
        public void UpdateButtonStates()
        {
            IsUpdateEnable = (SelectedPresetTabIndex == 0 ? SelectedPresetRack : SelectedPresetMon) is { } preset
                && preset.Title is not (DEFAULT_RACK_TEXT or DEFAULT_MON_TEXT);
            IsAddSlotEnable = IsVSTRackEnabled;
        }

        #endregion

        #region Pitch/stretch matrix, copy/paste, presets (used by the view and the main window)

        /// <summary>Bypass state of each slot (same indices as VSTPluginList).</summary>
        public List<bool> VSTBypassList { get; set; } = new List<bool>();

        public bool IsDirty { get; set; }
        public bool IsFirstScan { get; set; } = true;

        private double _sliderStretch;
        public double sliderStretch
        {
            get => _sliderStretch;
            set => SetProperty(ref _sliderStretch, value);
        }

        private double _sliderPitchFx;
        public double sliderPitchFx
        {
            get => _sliderPitchFx;
            set => SetProperty(ref _sliderPitchFx, value);
        }

        private double _sliderDirection;
        public double sliderDirection
        {
            get => _sliderDirection;
            set
            {
                if (SetProperty(ref _sliderDirection, value))
                    isSldrDirectionChanged = true;
            }
        }

        public bool isSldrDirectionChanged { get; set; }

        private bool _sliderStrectchEnabled = true;
        public bool sliderStrectchEnabled
        {
            get => _sliderStrectchEnabled;
            set => SetProperty(ref _sliderStrectchEnabled, value);
        }

        private bool _IsProcessStretch;
        public bool IsProcessStretch
        {
            get => _IsProcessStretch;
            set
            {
                if (!SetProperty(ref _IsProcessStretch, value)) return;
                if (value) EnableSliderStretch?.Invoke(); else DisableSliderStretch?.Invoke();
            }
        }

        private bool _IsProcessPitchFx;
        public bool IsProcessPitchFx
        {
            get => _IsProcessPitchFx;
            set
            {
                if (!SetProperty(ref _IsProcessPitchFx, value)) return;
                if (value) EnableSliderPitchFx?.Invoke(); else DisableSliderPitchFx?.Invoke();
            }
        }

        /// <summary>The view enables/disables its stretch and pitch-fx sliders on these.</summary>
        public event Action EnableSliderStretch;
        public event Action DisableSliderStretch;
        public event Action EnableSliderPitchFx;
        public event Action DisableSliderPitchFx;

        /// <summary>The pitch/stretch matrix of the view: the ball moves over the matrix.</summary>
        public Avalonia.Controls.Grid grdPitchMatrix { get; set; }
        public Avalonia.Controls.Border rctPitchMatrix { get; set; }
        public Avalonia.Controls.Border rctPitchBall { get; set; }

        /// <summary>Centres the ball: no pitch effect and no stretch.</summary>
        public void ResetPitchBall()
        {
            sliderPitchFx = 0;
            sliderStretch = 0;
            isSldrDirectionChanged = false;
            if (rctPitchBall != null && rctPitchMatrix != null)
            {
                double x = (rctPitchMatrix.Bounds.Width - rctPitchBall.Bounds.Width) / 2;
                double y = (rctPitchMatrix.Bounds.Height - rctPitchBall.Bounds.Height) / 2;
                rctPitchBall.Margin = new Avalonia.Thickness(Math.Max(0, x), Math.Max(0, y), 0, 0);
            }
        }

        /// <summary>The plug-in (and its slot) copied for pasting into another slot.</summary>
        public VSTPlugin CopyPlugin { get; set; }
        public VSTWhiteListItemViewModel CopyVST { get; set; }
        public int CopyVSTSlotId { get; set; } = -1;

        /// <summary>Paste is offered on every slot while a plug-in is copied.</summary>
        public void ChangeCopyStatue(bool isCopied)
        {
            foreach (var item in new[] { Monitor1VST, Monitor2VST }.Concat(VSTItemList))
            {
                if (item != null)
                    item.IsPasteEnable = isCopied;
            }
        }

        private readonly List<VSTPlugin> _editorsHiddenOnDeactivate = new List<VSTPlugin>();

        /// <summary>Plug-in editors float over the app: they hide while it is in the background.</summary>
        public void DeactivatedWindow()
        {
            _editorsHiddenOnDeactivate.Clear();
            foreach (var plugin in VSTPluginList)
            {
                if (plugin != null && !plugin.IsClosed && plugin.IsShowingEditor)
                {
                    plugin.ShowHideEditor(false);
                    _editorsHiddenOnDeactivate.Add(plugin);
                }
            }
        }

        public void ActivatedWindow()
        {
            foreach (var plugin in _editorsHiddenOnDeactivate)
            {
                if (!plugin.IsClosed)
                    plugin.ShowHideEditor(true);
            }
            _editorsHiddenOnDeactivate.Clear();
        }

        private bool _IsSavePresetMode;
        public bool IsSavePresetMode
        {
            get => _IsSavePresetMode;
            set => SetProperty(ref _IsSavePresetMode, value);
        }

        private bool _IsDeletePresetMode;
        public bool IsDeletePresetMode
        {
            get => _IsDeletePresetMode;
            set => SetProperty(ref _IsDeletePresetMode, value);
        }

        /// <summary>Set by the view: puts the keyboard focus into the preset name box.</summary>
        public Action FocusPresetTextBox { get; set; }

        private System.Windows.Input.ICommand _SavePresetCommand;
        /// <summary>First press: asks for a name; second press: saves the rack under that name.</summary>
        public System.Windows.Input.ICommand SavePresetCommand => _SavePresetCommand ??= ReactiveUI.ReactiveCommand.Create(OnSavePresetCommand);

        private System.Windows.Input.ICommand _CancelSaveCommand;
        public System.Windows.Input.ICommand CancelSaveCommand => _CancelSaveCommand ??= ReactiveUI.ReactiveCommand.Create(() =>
        {
            IsSavePresetMode = false;
            PresetFilterText = "";
        });

        private System.Windows.Input.ICommand _DeletePresetCommand;
        public System.Windows.Input.ICommand DeletePresetCommand => _DeletePresetCommand ??= ReactiveUI.ReactiveCommand.Create(OnDeletePresetCommand);

        private System.Windows.Input.ICommand _CancelDeleteCommand;
        public System.Windows.Input.ICommand CancelDeleteCommand => _CancelDeleteCommand ??= ReactiveUI.ReactiveCommand.Create(() =>
        {
            IsDeletePresetMode = false;
            // The rack preset selected before the remove click is selected again, without loading it.
            if (SetProperty(ref _SelectedPresetRack, _presetRackBeforeDelete, nameof(SelectedPresetRack)))
                UpdateButtonStates();
        });

        private VSTPresetItemViewModel _presetRackBeforeDelete;

        private void OnSavePresetCommand()
        {
            if (!IsSavePresetMode)
            {
                IsSavePresetMode = true;
                FocusPresetTextBox?.Invoke();
                return;
            }
            string name = (PresetFilterText ?? "").Trim();
            if (name.Length == 0 || name == "_default" || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                Utils.SetMark("Enter a valid preset name", true);
                return;
            }
            string folder = Path.Combine(Utils.GetVSTRackFolder(), name);
            Directory.CreateDirectory(folder);
            foreach (var item in VSTItemList)
                item.SavePreset(folder);
            IsSavePresetMode = false;
            PresetFilterText = "";
            ReadPresetRacks();
            OnSavePreset(new VSTPresetItemViewModel { Title = name, FullPath = folder });
        }

        /// <summary>Asks to confirm the deletion of a preset (the item is selected, a rack preset without loading it).</summary>
        public void EnterDeleteMode(VSTPresetItemViewModel item)
        {
            if (item == null || item.Title == DEFAULT_RACK_TEXT)
                return;
            if (!IsDeletePresetMode)
                _presetRackBeforeDelete = _SelectedPresetRack;
            if (PresetMons.Contains(item))
                SelectedPresetMon = item;
            else if (SetProperty(ref _SelectedPresetRack, item, nameof(SelectedPresetRack)))
                UpdateButtonStates();
            IsDeletePresetMode = true;
            FocusPresetTextBox?.Invoke();
        }

        /// <summary>Deletes the selected rack preset folder (the default rack stays).</summary>
        private void OnDeletePresetCommand()
        {
            IsDeletePresetMode = false;
            var preset = SelectedPresetTabIndex == 0 ? SelectedPresetRack : SelectedPresetMon;
            if (preset == null || preset.Title is DEFAULT_RACK_TEXT or DEFAULT_MON_TEXT || string.IsNullOrEmpty(preset.FullPath))
                return;
            try
            {
                if (Directory.Exists(preset.FullPath))
                    Directory.Delete(preset.FullPath, true);
                else if (File.Exists(preset.FullPath))
                    File.Delete(preset.FullPath);
            }
            catch (Exception ex)
            {
                Utils.ShowMessage(LogEventType.Error, "Preset not deleted:", ex.Message);
            }
            ReadPresetMons();
            ReadPresetRacks();
        }

        private FileSystemWatcher _presetWatcher;

        /// <summary>
        /// Re-reads the preset lists now and for a few seconds after, while a preset that is
        /// being written (by a plug-in or another copy of the app) lands in the folder.
        /// </summary>
        public void RefreshPresetsWithTemporaryFileWatcher()
        {
            ReadPresetMons();
            ReadPresetRacks();
            StopFileWatcher();
            string folder = Utils.GetVSTRackFolder();
            if (!Directory.Exists(folder))
                return;
            _presetWatcher = new FileSystemWatcher(folder) { IncludeSubdirectories = true, EnableRaisingEvents = true };
            _presetWatcher.Created += (_, _) => Dispatcher.UIThread.Post(() => { ReadPresetMons(); ReadPresetRacks(); });
            DispatcherTimer.RunOnce(StopFileWatcher, TimeSpan.FromSeconds(5));
        }

        public void StopFileWatcher()
        {
            if (_presetWatcher == null)
                return;
            _presetWatcher.EnableRaisingEvents = false;
            _presetWatcher.Dispose();
            _presetWatcher = null;
        }

        #endregion

        #region VST2 presets

        /// <summary>A VST2 preset is an .fxp/.fxb file, or a preset folder holding them.</summary>
        private bool IsVST2Preset(string path)
        {
            if (string.IsNullOrEmpty(path))
                return false;
            string ext = Path.GetExtension(path).ToLowerInvariant();
            if (ext == ".fxp" || ext == ".fxb")
                return true;
            return Directory.Exists(path) &&
                   Directory.EnumerateFiles(path).Any(f => f.EndsWith(".fxp", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".fxb", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Reads the VST2 programs of a preset folder: files named "&lt;slot&gt;_&lt;plugin&gt;.fxp" hold
        /// either a parameter list (FxCk) or an opaque chunk (FPCh) for that rack slot.
        /// </summary>
        private List<(int itemId, string vstName, string presetFile, List<float> parameters, byte[] chunkData, VSTItemViewModel vstItem)> LoadVST2PresetsData(string presetPath)
        {
            var result = new List<(int, string, string, List<float>, byte[], VSTItemViewModel)>();
            if (!Directory.Exists(presetPath))
                return result;
            foreach (var file in Directory.EnumerateFiles(presetPath, "*.fxp").OrderBy(f => f))
            {
                var nameParts = Path.GetFileNameWithoutExtension(file).Split('_', 2);
                if (nameParts.Length < 2 || !int.TryParse(nameParts[0], out int itemId))
                    continue;
                if (itemId < 2 || itemId - 2 >= VSTItemList.Count)
                    continue;
                try
                {
                    var data = File.ReadAllBytes(file);
                    if (data.Length < 60 || System.Text.Encoding.ASCII.GetString(data, 0, 4) != "CcnK")
                        continue;
                    string fxMagic = System.Text.Encoding.ASCII.GetString(data, 8, 4);
                    int ReadInt(int at) => (data[at] << 24) | (data[at + 1] << 16) | (data[at + 2] << 8) | data[at + 3];
                    var parameters = new List<float>();
                    byte[] chunk = null;
                    if (fxMagic == "FxCk")
                    {
                        int count = ReadInt(24);
                        for (int i = 0; i < count && 56 + i * 4 + 4 <= data.Length; i++)
                        {
                            var bytes = new byte[] { data[59 + i * 4], data[58 + i * 4], data[57 + i * 4], data[56 + i * 4] };
                            parameters.Add(BitConverter.ToSingle(bytes, 0));
                        }
                    }
                    else if (fxMagic == "FPCh")
                    {
                        int size = ReadInt(56);
                        if (size > 0 && 60 + size <= data.Length)
                            chunk = data.Skip(60).Take(size).ToArray();
                    }
                    else
                    {
                        continue;
                    }
                    result.Add((itemId, nameParts[1], file, parameters, chunk, VSTItemList[itemId - 2]));
                }
                catch (Exception ex)
                {
                    Utils.LogWrite(LogEventType.Warning, $"VST2 preset not read: {file} ({ex.Message})");
                }
            }
            return result;
        }

        /// <summary>Tells the user that a slot's VST2 settings could not be carried over to its VST3 plug-in.</summary>
        private Task ShowVST2PresetFlyoutNotification(string vstName, int displaySlot, int parameterCount)
        {
            Dispatcher.UIThread.Post(() => Utils.ShowMessage(LogEventType.Warning,
                $"VST2 preset for '{vstName}' (slot {displaySlot}):",
                $"{parameterCount} VST2 parameters can't be converted to the VST3 plug-in. Set it up again and save the preset."));
            return Task.CompletedTask;
        }

        /// <summary>
        /// VST2 parameters map onto a VST3 plug-in only when it exposes as many parameters; then
        /// they are set one by one.
        /// </summary>
        private async Task<bool> TryApplyVST2ParamsAsVST3Preset(VSTItemViewModel vstItem, List<float> parameters, string vstName)
        {
            int slot = vstItem.ItemId;
            if (parameters == null || parameters.Count == 0 || slot < 0 || slot >= VSTPluginList.Count)
                return false;
            var plugin = VSTPluginList[slot];
            if (plugin == null || plugin.IsClosed)
                return false;
            return await Task.Run(() =>
            {
                int count = VSTPlugin.BASS_VST3_GetParamCount(plugin.Stream);
                if (count != parameters.Count)
                    return false;
                for (int i = 0; i < count; i++)
                    VSTPlugin.BASS_VST3_SetParam(plugin.Stream, i, parameters[i]);
                return true;
            });
        }

        /// <summary>
        /// Restores which plug-in editors are shown from the preset's XML file (elements with an
        /// "Id" slot index and a "Visible" flag): the rack slots at once, monitor 2 once its
        /// plug-in has been reloaded.
        /// </summary>
        private void LoadVSTStateFromXml(string presetPath, bool showEditors)
        {
            string folder = Directory.Exists(presetPath) ? presetPath : Path.GetDirectoryName(presetPath);
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                return;
            var xmlFile = Directory.EnumerateFiles(folder, "*.xml").FirstOrDefault();
            if (xmlFile == null)
                return;
            try
            {
                var doc = System.Xml.Linq.XDocument.Load(xmlFile);
                foreach (var element in doc.Descendants())
                {
                    if (!int.TryParse((string)element.Attribute("Id"), out int id) ||
                        !bool.TryParse((string)element.Attribute("Visible"), out bool visible))
                        continue;
                    if (id == 1)
                    {
                        _capturedMonitor2Visibility = visible;
                        LoadVSTStateForMonitor();
                    }
                    else if (id == 0 && Monitor1VST != null)
                    {
                        Monitor1VST.IsShowEye = visible;
                    }
                    else if (id >= 2 && id - 2 < VSTItemList.Count)
                    {
                        VSTItemList[id - 2].IsShowEye = visible;
                        if (showEditors && visible && id < VSTPluginList.Count && VSTPluginList[id] != null)
                            VSTPluginList[id].ShowHideEditor(true);
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Warning, $"Preset editor state not read: {xmlFile} ({ex.Message})");
            }
        }

        #endregion
    }
}
