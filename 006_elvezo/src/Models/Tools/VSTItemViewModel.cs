/*
 * Backs one effect slot in a chain of VST plugins. It holds the slot's plugin picker with a name
 * filter, the bypass and editor-visibility toggles, copy and paste between slots, drag and drop,
 * and loading the slot from a folder of preset files. Most work goes to the shared
 * ProcessViewModel.Instance, whose VSTPluginList, VSTBypassList and VSTItemList are indexed by
 * this slot's itemId. Choosing a plugin goes through the SelectedVST setter, which loads the
 * plugin and, after a scheduled delay, opens its editor through IsShowEye. The _isRestoringPreset
 * and _isUpdatingUIBinding flags let restore code set the selection without those side effects.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using elvezo.Helper;
using elvezo.Model.Enum;
using elvezo.Services;
using elvezo.ViewModels;
using elvezo.ViewModels.Tools;
using ReactiveUI;
using System.Reactive;
using System.Reactive.Concurrency;

namespace elvezo.Models.Tools;

/// <summary>
/// Each instance is created for one slot id, and most members act on that slot's entries in the
/// shared ProcessViewModel lists.
/// </summary>
public class VSTItemViewModel : ReactiveObject
{
    // Public properties
    public ICommand ShowVSTCommand { get; }
    public ICommand NoEffectCommand { get; }
    public ICommand CopyPluginCommand { get; }
    /// <summary>
    /// Works with CopyPluginCommand through the shared CopyVST, CopyVSTSlotId and CopyPlugin state
    /// on ProcessViewModel.Instance.
    /// </summary>
    public ICommand PastePlguinCommand { get; }
    public ICommand RemovePluginCommand { get; }
    /// <summary>
    /// Replacing the list also rebuilds FilterVSTWhitelist as a full, unfiltered copy, so any
    /// current FilterText is not reapplied. A null value throws at ToArray. The selection is
    /// carried over by name because the old SelectedVST object may not be an item of the new list.
    /// </summary>
    public ObservableCollection<VSTWhiteListItemViewModel> VSTWhitelist
    {
        get => _VSTWhitelist;
        set
        {
            // Preserve current selection by name before rebuilding
            var currentSelection = SelectedVST;
            this.RaiseAndSetIfChanged(ref _VSTWhitelist, value);
            FilterVSTWhitelist = new ObservableCollection<VSTWhiteListItemViewModel>(value.ToArray());
            
            // Restore selection FIRST so the dropdown can find the VST plugin
            if (currentSelection != null)
            {
                var restored = VSTWhitelist.FirstOrDefault(x => x.Name == currentSelection.Name);
                if (restored != null)
                {
                    Utils.DeepLogWrite($"Preserving SelectedVST after VSTWhitelist rebuild: {restored.Name}");
                    // This runs the whole SelectedVST setter even when restored is the object
                    // already selected. RaiseAndSetIfChanged then raises nothing, but
                    // VSTSetupPlugin is still called, and the auto-show is still scheduled unless
                    // a restore flag is set.
                    SelectedVST = restored;
                }
            }
        }
    }
    /// <summary>
    /// These are the items the picker lists. It is a subset of VSTWhitelist, rebuilt by the
    /// FilterText and VSTWhitelist setters, and items are added to it directly when RestorePreset
    /// creates a missing placeholder.
    /// </summary>
    public ObservableCollection<VSTWhiteListItemViewModel> FilterVSTWhitelist
    {
        get => _FilterVSTWhitelist;
        set => this.RaiseAndSetIfChanged(ref _FilterVSTWhitelist, value);
    }

    /// <summary>
    /// Sets the preset restoration flag to prevent automatic UI changes
    /// </summary>
    public void SetPresetRestorationState(bool isRestoring)
    {
        // Only the flag is set, with no other side effects. While it is true, a selection does not
        // auto-show the editor and a null selection does not hide it.
        _isRestoringPreset = isRestoring;
    }

    /// <summary>
    /// Updates the UI selection without triggering eye toggle or automatic actions
    /// Used during preset restoration to set the plugin name in the dropdown
    /// </summary>
    public void UpdateUISelectionOnly(VSTWhiteListItemViewModel plugin)
    {
        // The flag is raised only around this one assignment. That single pass through the
        // SelectedVST setter skips VSTSetupPlugin and the auto-show, but the shared editor and
        // button refreshes still run.
        _isUpdatingUIBinding = true;
        SelectedVST = plugin;
        _isUpdatingUIBinding = false;
    }
    
    /// <summary>
    /// Every assignment runs the side effects below, whether or not the value changed: the
    /// missing-plugin notifications, the font style, plugin setup for a non-null value, and the
    /// shared CheckAllHideEditor and UpdateButtonStates calls. _isUpdatingUIBinding skips the setup
    /// and the auto-show. _isRestoringPreset skips only the auto-show and the editor close on null.
    /// </summary>
    public VSTWhiteListItemViewModel SelectedVST
    {
        get => _SelectedVST;
        set
        {
            this.RaiseAndSetIfChanged(ref _SelectedVST, value);
            
            // Clear missing plugin emergency state if user selects a valid plugin
            if (value != null && !string.IsNullOrEmpty(value.Name))
            {
                // Only the _missingPluginName override is cleared. If the chosen item is itself a
                // missing placeholder, IsPluginMissing stays true through SelectedVST.IsMissing.
                ClearMissingPlugin();
            }
            
            // Notify missing plugin properties
            this.RaisePropertyChanged(nameof(IsPluginMissing));
            this.RaisePropertyChanged(nameof(ShowMissingPluginAlert));
            this.RaisePropertyChanged(nameof(ShowBypassButton));
            this.RaisePropertyChanged(nameof(ShowEyeIcon));
            this.RaisePropertyChanged(nameof(MissingPluginName));
            
            UpdateFontStyle();
            
            if (value != null)
            {
                // Set up the plugin unless only the UI binding is being updated
                if (!_isUpdatingUIBinding)
                {
                    // Loads the chosen plugin into this slot using the shared mixers. This happens
                    // for picks made by the user, for paste, and when a list rebuild restores the
                    // selection.
                    ProcessViewModel.Instance.VSTSetupPlugin(itemId, value.Name, SoundPlayer.Instance.Mixer,
                        SoundPlayer.Instance.MixerVST, clearflag: false, isShow: true);
                }
                
                // Automatically show editor after loading plugin (skip during preset restoration or UI updates)
                // Add delay to ensure plugin loads completely and prevent immediate disappearance
                if (!_isRestoringPreset && !_isUpdatingUIBinding)
                {
                    // The 200 ms wait runs on the task pool and then moves to the main thread,
                    // because IsShowEye opens a plugin window and raises bindings. The flags and
                    // SelectedVST are checked again there. For example, if the user picks A and
                    // then B within 200 ms, A's callback sees SelectedVST == B and does nothing.
                    Scheduler.Schedule(RxApp.TaskpoolScheduler, TimeSpan.FromMilliseconds(200), () =>
                    {
                        Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                        {
                            try
                            {
                                // Only auto-show if still the selected plugin (avoid race conditions)
                                if (!_isRestoringPreset && !_isUpdatingUIBinding && SelectedVST == value)
                                {
                                    Utils.DeepLogWrite($"Auto-showing editor for {value.Name} in slot {itemId} after 200ms delay");
                                    IsShowEye = true;
                                }
                            }
                            catch (Exception e)
                            {
                                Utils.LogWrite(LogEventType.Error, $"Error auto-showing editor: {e.Message}");
                            }
                        });
                    });
                }
            }
            else
            {
                // Only close editor when not restoring preset
                if (!_isRestoringPreset)
                {
                    // With no selection the editor is hidden through IsShowEye. That setter
                    // refuses false while ProcessViewModel.IsLoadingPreset is set.
                    IsShowEye = false;
                }
            }
            // These shared refreshes run on every path through the setter, including UI-only and
            // restore assignments.
            ProcessViewModel.Instance.CheckAllHideEditor();
            ProcessViewModel.Instance.UpdateButtonStates();
        }
    }
    /// <summary>
    /// In this class it is set to true only by OnNoEffect, and nothing here sets it back to false.
    /// </summary>
    public bool IsFromNoEffect
    {
        get => _IsFromNoEffect;
        set => this.RaiseAndSetIfChanged(ref _IsFromNoEffect, value);
    }
    /// <summary>
    /// Expects a non-null string, because Length is read first. A non-empty filter refills the same
    /// FilterVSTWhitelist instance in place. An empty filter replaces it with a new copy of
    /// VSTWhitelist.
    /// </summary>
    public string FilterText
    {
        get => _FilterText;
        set
        {
            this.RaiseAndSetIfChanged(ref _FilterText, value);
            if (value.Length > 0)
            {
                // Unlike the empty-filter branch, this branch does not restore SelectedVST after
                // rebuilding the list.
                FilterVSTWhitelist.Clear();

                foreach (var item in VSTWhitelist)
                {
                    // This is a case-insensitive substring match, using ToLower on both sides. For
                    // example, the filter "rev" keeps "Reverb" and "ProRev" but not "Delay".
                    if (item.Name.ToLower().Contains(value.ToLower()))
                    {
                        FilterVSTWhitelist.Add(item);
                    }
                }
            }
            else
            {
                // Preserve current selection when clearing filter
                var currentSelection = SelectedVST;
                // A new collection is assigned here rather than refilled, so bindings get a
                // property change for FilterVSTWhitelist.
                FilterVSTWhitelist = new ObservableCollection<VSTWhiteListItemViewModel>(VSTWhitelist.ToArray());
                
                // Restore selection if it exists in the new filtered list
                if (currentSelection != null)
                {
                    var restored = VSTWhitelist.FirstOrDefault(x => x.Name == currentSelection.Name);
                    // The restored != SelectedVST test avoids running the SelectedVST setter
                    // again, and VSTSetupPlugin with it, when the selected object is already in
                    // the whitelist.
                    if (restored != null && restored != SelectedVST)
                    {
                        Utils.DeepLogWrite($"Preserving SelectedVST after filter clear: {restored.Name}");
                        SelectedVST = restored;
                    }
                }
            }
        }
    }
    /// <summary>
    /// Opacity of the plugin picker. It is written only by UpdateFontStyle and by the
    /// missing-plugin branch of RestorePreset.
    /// </summary>
    public double cmbVSTPluginsOpacity
    {
        get => _cmbVSTPluginsOpacity;
        set => this.RaiseAndSetIfChanged(ref _cmbVSTPluginsOpacity, value);
    }
    public FontStyle cmbVSTPluginsFontStyle
    {
        get => _cmbVSTPluginsFontStyle;
        set => this.RaiseAndSetIfChanged(ref _cmbVSTPluginsFontStyle, value);
    }
    /// <summary>
    /// Every set passes the bypass state to VSTPluginList[itemId]. IsShowVSTActive then gets the
    /// opposite value: bypassing makes it false and un-bypassing makes it true.
    /// </summary>
    public bool chkBypassVSTActive
    {
        get => _chkBypassVSTActive;
        set
        {
            this.RaiseAndSetIfChanged(ref _chkBypassVSTActive, value);
            ProcessViewModel.Instance.VSTPluginList[itemId].SetByPass(value);
            if (value)
            {
                IsShowVSTActive = false;
            }
            else
            {
                IsShowVSTActive = true;
            }
            UpdateFontStyle();
        }
    }

    /// <summary>
    /// Works out the picker's look from the bypass and missing states. For opacity, bypass wins.
    /// The italic test reduces to "bypassed or missing".
    /// </summary>
    private void UpdateFontStyle()
    {
        // For example: bypassed gives italic at 0.6; not bypassed with a missing placeholder
        // selected gives italic at 0.7; otherwise the picker is normal at 1.0. Only
        // SelectedVST.IsMissing counts here, not a _missingPluginName override.
        var shouldBeItalic = (!chkBypassVSTActive && SelectedVST?.IsMissing == true) || chkBypassVSTActive;
        cmbVSTPluginsFontStyle = shouldBeItalic ? FontStyle.Italic : FontStyle.Normal;
        
        if (chkBypassVSTActive)
        {
            cmbVSTPluginsOpacity = 0.6; // More faded for bypassed plugins
        }
        else if (SelectedVST?.IsMissing == true)
        {
            cmbVSTPluginsOpacity = 0.7; // Slightly faded for missing plugins
        }
        else
        {
            cmbVSTPluginsOpacity = 1.0; // Full opacity for normal plugins
        }
    }
    
    // Emergency handling for missing plugin names from corrupted presets
    public string MissingPluginName
    {
        // Falls back to the selected item's name, then to the literal "Unknown Plugin". The text
        // is therefore never null, even with no override and no selection.
        get => _missingPluginName ?? SelectedVST?.Name ?? "Unknown Plugin";
        set
        {
            // The four derived properties below read _missingPluginName, so they are announced
            // again whenever it changes.
            this.RaiseAndSetIfChanged(ref _missingPluginName, value);
            this.RaisePropertyChanged(nameof(IsPluginMissing));
            this.RaisePropertyChanged(nameof(ShowMissingPluginAlert));
            this.RaisePropertyChanged(nameof(ShowBypassButton));
            this.RaisePropertyChanged(nameof(ShowEyeIcon));
        }
    }
    
    /// <summary>
    /// True when a missing-name override is set or when the selected item is a missing placeholder.
    /// The alert shows exactly when the bypass button and the eye icon are hidden.
    /// </summary>
    public bool IsPluginMissing
    {
        get => !string.IsNullOrEmpty(_missingPluginName) || SelectedVST?.IsMissing == true;
    }
    
    public bool ShowMissingPluginAlert
    {
        get => IsPluginMissing;
    }
    
    public bool ShowBypassButton
    {
        get => !IsPluginMissing;
    }
    
    public bool ShowEyeIcon
    {
        get => !IsPluginMissing;
    }
    
    /// <summary>
    /// Goes through the MissingPluginName setter, so the derived properties are announced.
    /// </summary>
    public void ClearMissingPlugin()
    {
        MissingPluginName = null;
    }
    /// <summary>
    /// Sets bypass on the slot's plugin directly. It does not update chkBypassVSTActive,
    /// IsShowVSTActive or the font style.
    /// </summary>
    public void SetByPass(bool value)
    {
        ProcessViewModel.Instance.VSTPluginList[itemId].SetByPass(value);
    }
    /// <summary>
    /// The chkBypassVSTActive setter writes this as the opposite of the bypass state. It starts as
    /// true.
    /// </summary>
    public bool IsShowVSTActive
    {
        get => _IsShowVSTActive;
        set => this.RaiseAndSetIfChanged(ref _IsShowVSTActive, value);
    }
    /// <summary>
    /// Keeps the eye toggle and the slot's plugin window in step. Unlike most setters here, it
    /// raises PropertyChanged even when the value is unchanged.
    /// </summary>
    public bool IsShowEye
    {
        get => _IsShowEye;
        set
        {
            // Defensive guard: Do not allow any attempts to set IsShowEye = false during preset loading
            if (ProcessViewModel.Instance != null && 
                ProcessViewModel.IsLoadingPreset && 
                !value) 
            {
                // While ProcessViewModel.IsLoadingPreset is set, only attempts to hide are
                // dropped; showing still goes through.
                Utils.DeepLogWrite($"BLOCKED attempt to set IsShowEye = false for slot {itemId} during preset loading");
                return;
            }
            
            _IsShowEye = value;
            this.RaisePropertyChanged();
            
            // Only update plugin editor state if we have valid ItemId and plugin
            if (itemId < (ProcessViewModel.Instance.VSTPluginList?.Count ?? 0) && 
                ProcessViewModel.Instance.VSTPluginList[itemId] != null)
            {
                // The bounds check skips plugin work for slot ids past the end of the shared list.
                // isEditorOpen is updated even during a restore, but the window is shown or hidden
                // only outside a restore. A restore can therefore leave isEditorOpen and
                // IsShowingEditor disagreeing.
                var plugin = ProcessViewModel.Instance.VSTPluginList[itemId];
                
                // Set the plugin's isEditorOpen property to match the eye state
                plugin.isEditorOpen = value;
                
                // Show or hide the plugin window (real-time) - but only if not restoring preset
                if (!_isRestoringPreset)
                {
                    // Mark as programmatic action to prevent event handler interference
                    plugin.IsProgrammaticEditorAction = true;
                    // IsProgrammaticEditorAction is reset in finally, so it is lowered even if
                    // ShowEditor or HideEditor throws. The exception still leaves this setter.
                    try
                    {
                        if (value)
                        {
                            // Ensure plugin is not closed before showing
                            plugin.IsClosed = false;
                            // IsClosed is cleared before ShowEditor. The editor flags are set only
                            // after ShowEditor returns, so if it throws they keep their old
                            // values.
                            plugin.ShowEditor();
                            
                            // Set IsShowingEditor after ShowEditor completes
                            plugin.isEditorOpen = true;
                            plugin.IsShowingEditor = true;
                        }
                        else
                        {
                            plugin.HideEditor();
                            plugin.isEditorOpen = false;
                            plugin.IsShowingEditor = false;
                        }
                    }
                    finally
                    {
                        // Clear the flag
                        plugin.IsProgrammaticEditorAction = false;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Read-only view of the slot id. It changes when SetViewId renumbers the slot.
    /// </summary>
    public int ItemId => itemId;

    public bool IsPasteEnable
    {
        get => _IsPasteEnable;
        set => this.RaiseAndSetIfChanged(ref _IsPasteEnable, value);
    }

    /// <summary>
    /// Bound to pointer events on the plugin picker. Together they detect a left-button drag and
    /// start a drag-and-drop of this slot.
    /// </summary>
    public ICommand FilterComboBoxPointerPressedCommand { get; }
    public ICommand FilterComboBoxPointerMovedCommand { get; }
    public ICommand FilterComboBoxPointerReleasedCommand { get; }

    // DND status of VST Item
    private POINTER_STATUS _MouseStatusOnItem;
    /// <summary>
    /// Where the left button was pressed, relative to the event's source control. Drag distance is
    /// measured from here.
    /// </summary>
    private Point _LeftDownPos;
    /// <summary>
    /// The move handler sets this when a drag starts, and the release handler clears it.
    /// </summary>
    private bool _IsDragging;

    private VSTWhiteListItemViewModel _SelectedVST;
    /// <summary>
    /// While true, the editor does not auto-show and a null selection does not hide it.
    /// RestorePreset clears it at the end of its scheduled steps. RestorePresetSilently leaves it
    /// set.
    /// </summary>
    private bool _isRestoringPreset;
    /// <summary>
    /// True only while UpdateUISelectionOnly makes its assignment.
    /// </summary>
    private bool _isUpdatingUIBinding;
    private bool _IsFromNoEffect;
    private FontStyle _cmbVSTPluginsFontStyle;
    private bool _chkBypassVSTActive;
    /// <summary>
    /// Name override for the missing-plugin alert; null or empty means there is no override.
    /// </summary>
    private string _missingPluginName;
    private bool _IsShowEye;
    /// <summary>
    /// Index into VSTPluginList and VSTBypassList. VSTItemList holds this slot at itemId - 2.
    /// </summary>
    private int itemId;
    private bool _IsPasteEnable;
    private ObservableCollection<VSTWhiteListItemViewModel> _VSTWhitelist = new();
    private ObservableCollection<VSTWhiteListItemViewModel> _FilterVSTWhitelist = new();
    private string _FilterText = "";
    private double _cmbVSTPluginsOpacity = 1.0;
    private bool _IsShowVSTActive = true;


    /// <summary>
    /// Only stores the slot id and wires up the commands. The whitelist starts empty, and no plugin
    /// is loaded until SelectedVST or a restore sets one.
    /// </summary>
    public VSTItemViewModel(int p_itemId)
    {
        itemId = p_itemId;
        ShowVSTCommand = ReactiveCommand.Create(OnShowVST);
        RemovePluginCommand = ReactiveCommand.Create(OnRemoveVST);
        CopyPluginCommand = ReactiveCommand.Create(OnCopyPlugin);
        PastePlguinCommand = ReactiveCommand.Create(OnPastePlugin);
        NoEffectCommand = ReactiveCommand.Create(OnNoEffect);
        FilterComboBoxPointerPressedCommand = ReactiveCommand.Create<PointerPressedEventArgs>(OnFilterComboBoxPointerPressed);
        FilterComboBoxPointerMovedCommand = ReactiveCommand.Create<PointerEventArgs>(OnFilterComboBoxPointerMoved);
        FilterComboBoxPointerReleasedCommand = ReactiveCommand.Create<PointerReleasedEventArgs>(OnFilterComboBoxPointerReleased);
    }

    // DND Process
    private void OnFilterComboBoxPointerReleased(PointerReleasedEventArgs e)
    {
        // The release is marked handled only when it ends a drag, so later handlers see a drag's
        // release as handled.
        _MouseStatusOnItem = POINTER_STATUS.None;
        e.Handled = _IsDragging;
        _IsDragging = false;
    }

    private void OnFilterComboBoxPointerMoved(PointerEventArgs e)
    {
        // Only a move that follows a left-button press (OnBase set) is measured. For example, a
        // press at (10,10) and a move to (40,30) is about 36 units away, so a drag starts; a move
        // to (20,20) is about 14 units away, so it does not.
        if ((_MouseStatusOnItem & POINTER_STATUS.OnBase) == POINTER_STATUS.OnBase)
        {
            var p_PointerPoint = e.GetCurrentPoint(e.Source as Control);
            var p_CurrentPosition = p_PointerPoint.Position;
            //calc distance
            var p_Distance = Point.Distance(_LeftDownPos, p_CurrentPosition);
            if (p_Distance > 30)
            {
                // Start drag action to prevent deletion
                if (ProcessViewModel.Instance != null)
                {
                    ProcessViewModel.Instance.StartDragAction(itemId);
                }
                _IsDragging = true;
                // DoDND is async void and is not awaited, so this handler returns while the drag
                // is still running. StartDragAction is called here and again inside DoDND.
                // Resetting the status keeps the same press from starting a second drag.
                DoDND(e);
                _MouseStatusOnItem = POINTER_STATUS.None;
                return;
            }
        }
        // A move that does not start a drag adds OnFree. OnBase stays set, so later moves are
        // still measured from the original press point.
        _MouseStatusOnItem |= POINTER_STATUS.OnFree;
    }

    /// <summary>
    /// Exposes the same _IsDragging field that the pointer handlers use. DoDND sets it through this
    /// property so bindings are notified, while the handlers write the field directly.
    /// </summary>
    public bool IsDragging
    {
        get => _IsDragging;
        set => this.RaiseAndSetIfChanged(ref _IsDragging, value);
    }

    /// <summary>
    /// A new press resets the status first, so a press with another button cancels a pending drag.
    /// </summary>
    private void OnFilterComboBoxPointerPressed(PointerPressedEventArgs e)
    {
        _MouseStatusOnItem = POINTER_STATUS.None;
        var p_PointerPoint = e.GetCurrentPoint(e.Source as Control);
        if (p_PointerPoint.Properties.IsLeftButtonPressed)
        {
            _MouseStatusOnItem = POINTER_STATUS.OnBase;
            _LeftDownPos = p_PointerPoint.Position;
        }
    }

    /// <summary>
    /// The drag payload's text is "VST-" plus the slot id, for example "VST-3" for slot 3. Its
    /// "EditorVisible" entry holds IsShowEye as "True" or "False".
    /// </summary>
    private async void DoDND(PointerEventArgs e)
    {
        // Playback is paused before the drag and is not resumed here.
        MainWindowViewModel.Instance.soundPlayer.Pause();
        try
        {
            IsDragging = true;

            // Create the DataObject outside of Invoke
            Action<DataObject> setDataAction = (d) => 
            {
                try
                {
                    d.Set(DataFormats.Text,$"VST-{itemId}");
                    d.Set("EditorVisible", IsShowEye.ToString());
                }
                catch (Exception ex)
                {
                    Utils.LogWrite(LogEventType.Error, $"DoDnD Action Factory: {ex.Message}");
                }
            };
            
            var dragData = new DataObject();
            setDataAction.Invoke(dragData);

            // Start drag action to prevent deletion
            ProcessViewModel.Instance.StartDragAction(itemId);
            
            // Begin drag and drop operation
            Utils.DeepLogWrite($"Starting drag of VST slot {itemId}");
            // Waits until the drop completes or is cancelled. The finally block then clears
            // IsDragging whether or not DoDragDrop throws.
            await DragDrop.DoDragDrop(e, dragData, DragDropEffects.Move);
        }
        catch (Exception ex)
        {
            Utils.LogWrite(LogEventType.Error, $"Error during VST drag and drop: {ex.Message}");
        }
        finally
        {
            IsDragging = false;
        }
    }

    /// <summary>
    /// Pastes the slot that OnCopyPlugin recorded. It selects the same plugin here, then, in two
    /// delayed main-thread steps, copies the source slot's saved preset to this slot and recalls
    /// it. When nothing was copied, it only pauses playback.
    /// </summary>
    private void OnPastePlugin()
    {

        SoundPlayer.Instance.Pause();

        try
        {
            if (ProcessViewModel.Instance.CopyVST != null)
            {
                // ChangeCopyStatue(false) runs before any step that can fail.
                ProcessViewModel.Instance.ChangeCopyStatue(false);

                Utils.DeepLogWrite("Paste Plugin Starting....");

                // If the copied plugin's name is not in this slot's whitelist, the selection stays
                // as it is, but the preset copy and recall below still run.
                var p_IsExsit = VSTWhitelist.Where(x => x.Name == ProcessViewModel.Instance.CopyVST.Name).FirstOrDefault();
                if (p_IsExsit != null)
                {
                    Utils.DeepLogWrite("Paste Plugin 01");

                    // This goes through the full SelectedVST setter, so the plugin is loaded here
                    // and its editor auto-show is scheduled for 200 ms later.
                    SelectedVST = p_IsExsit;

                    Utils.DeepLogWrite("Paste Plugin 02");
                }


                // Waits 300 ms on the task pool after the selection has loaded the plugin, then
                // continues on the main thread.
                Scheduler.Schedule(RxApp.TaskpoolScheduler, () =>
                {
                    System.Threading.Thread.Sleep(300);
					Scheduler.Schedule(RxApp.MainThreadScheduler, () => 
					{
						try
						{
						    Utils.DeepLogWrite("Paste Plugin 03");

						    // The folder is the selected preset rack, or the first rack when none
						    // is selected. OnCopyPlugin picks its folder the same way, so changing
						    // the selected rack between copy and paste makes the paste read from a
						    // different folder.
						    string p_SelectPreset = ProcessViewModel.Instance.PresetRacks[0].FullPath;

						    if (ProcessViewModel.Instance.SelectedPresetRack != null)
						    {
							    p_SelectPreset = ProcessViewModel.Instance.SelectedPresetRack.FullPath;
						    }

						    Utils.DeepLogWrite("Paste Plugin 04");
						    // CopyPreset is called on the source plugin (CopyPlugin) with this
						    // slot's id. After another 200 ms, this slot's plugin recalls from the
						    // same folder.
						    ProcessViewModel.Instance.CopyPlugin.CopyPreset(p_SelectPreset, itemId);

						    Scheduler.Schedule(RxApp.TaskpoolScheduler, () =>
						    {
							    System.Threading.Thread.Sleep(200);
								Scheduler.Schedule(RxApp.MainThreadScheduler, () => 
								{
									try
									{
									    Utils.DeepLogWrite("Paste Plugin 05");

									    ProcessViewModel.Instance.VSTPluginList[itemId].RecallPreset(p_SelectPreset,itemId);

									    Utils.DeepLogWrite($"{ProcessViewModel.Instance.CopyPlugin.Name}" + " Plugin Pasted!");

									    // The shared copy state is cleared only when the recall
									    // succeeds; -1 marks no copy source slot. If this step
									    // throws, the state stays set.
									    ProcessViewModel.Instance.CopyVST = null;
									    ProcessViewModel.Instance.CopyVSTSlotId = -1;
									    ProcessViewModel.Instance.CopyPlugin = null;

									    Utils.DeepLogWrite("Paste Plugin Done!");
									}
									catch (Exception ex)
									{
									    Utils.DeepLogWrite("Paste Plugin Error in Main Thread 02: " + ex.Message);
									}
								});
						    });
						}
						catch (Exception ex)
						{
						    Utils.DeepLogWrite("Paste Plugin Error in Main Thread 01: " + ex.Message);
						}
					});
                });
            }

        }
        catch (Exception ex)
        {
            Utils.DeepLogWrite("Paste Plugin Error: " + ex.Message);
        }

        
        
    }

    /// <summary>
    /// Records this slot as the copy source in the shared ProcessViewModel state, and saves its
    /// plugin preset to the rack folder for OnPastePlugin to copy. With no selection, it returns
    /// before pausing playback.
    /// </summary>
    private void OnCopyPlugin()
    {
        
        if (SelectedVST == null)
        {
            return;
        }

        SoundPlayer.Instance.Pause();

       
 
        Utils.DeepLogWrite("Copy Plugin Starting....");

        try
        {
            ProcessViewModel.Instance.CopyVST = SelectedVST;
            ProcessViewModel.Instance.CopyVSTSlotId = itemId;
            ProcessViewModel.Instance.CopyPlugin = ProcessViewModel.Instance.VSTPluginList[itemId];

            string p_SelectPreset = ProcessViewModel.Instance.PresetRacks[0].FullPath;

            if (ProcessViewModel.Instance.SelectedPresetRack != null)
            {
                p_SelectPreset = ProcessViewModel.Instance.SelectedPresetRack.FullPath;
            }

            // ChangeCopyStatue(true) runs only if saving and everything before it succeeded.
            SavePreset(p_SelectPreset);


            Utils.DeepLogWrite($"{ProcessViewModel.Instance.CopyPlugin.Name}" + " Plugin Copied");

            ProcessViewModel.Instance.ChangeCopyStatue(true);
        }
        catch (Exception ex)
        {
            Utils.DeepLogWrite("Copy Plugin Error: " + ex.Message);
        }

        Utils.DeepLogWrite("Copy Plugin Done");
 
    }

    /// <summary>
    /// Empties the slot. It closes the plugin, sets the slot up again with an empty name and
    /// clearflag true, and clears the selection. Callers include the no-effect command and
    /// RestorePreset when no file matches the slot.
    /// </summary>
    public void OnNoEffect()
    {
        IsFromNoEffect = true;
        ProcessViewModel.Instance.VSTPluginList[itemId].Close();
        ProcessViewModel.Instance.VSTSetupPlugin(itemId, "", SoundPlayer.Instance.Mixer,
            SoundPlayer.Instance.MixerVST,
            clearflag: true, isShow: false);

        // Outside a restore, the null branch of the SelectedVST setter already hides the editor,
        // and the assignment below does the same again. During a restore both are skipped, and the
        // editor state is left as it was.
        SelectedVST = null;
        
        // Only set IsShowEye = false if not restoring preset
        if (!_isRestoringPreset)
        {
            IsShowEye = false;
        }
    }

    /// <summary>
    /// Changes which shared list entries this view model works on. OnRemoveVST uses it to renumber
    /// the remaining slots.
    /// </summary>
    public void SetViewId(int id)
    {
        itemId = id;
    }

    /// <summary>
    /// Saves only when a plugin is selected and the slot id is inside VSTPluginList. Errors are
    /// logged, not thrown.
    /// </summary>
    public void SavePreset(string presetPath)
    {
        if (SelectedVST == null) 
        {
            Utils.DeepLogWrite($"SavePreset: Skipping slot {itemId} - no selected VST");
            return;
        }

        try
        {
            if (itemId < ProcessViewModel.Instance.VSTPluginList.Count)
            {
                Utils.DeepLogWrite($"SavePreset: Saving plugin for slot {itemId}: {SelectedVST.Name}");
                ProcessViewModel.Instance.VSTPluginList[itemId].SavePreset(presetPath,itemId);
            }
            else
            {
                Utils.DeepLogWrite($"SavePreset: Plugin list index out of range for slot {itemId}");
            }
        }
        catch (Exception e)
        {
            Utils.LogWrite(LogEventType.Error, $"Error saving VST preset for slot {itemId}: {e.Message}");
        }
    }

    /// <summary>
    /// Exceptions from the list lookup or from RecallPreset reach the caller.
    /// </summary>
    public void RecallPreset(string presetPath)
    {
        if (SelectedVST == null)
        {
            return;
        }

        ProcessViewModel.Instance.VSTPluginList[itemId].RecallPreset(presetPath,itemId);
    }
    
    /// <summary>
    /// Loads preset data WITHOUT opening the editor window
    /// </summary>
    public void RestorePresetSilently(string presetPath)
    {
        // Ensure we don't affect UI either
        _isRestoringPreset = true;
        // The field is written directly, so no PropertyChanged is raised and the IsShowEye
        // setter's window code does not run.
        _IsShowEye = false; 
        
        Utils.DeepLogWrite($"Silently loading preset for slot {itemId}");
        
        // Find preset file for this slot
        string[] filePaths = Directory.GetFiles(presetPath, "*.preset");
        
        // Extract plugin name for this slot
        int pluginSlotNum = itemId - 1;
        
        // Preset files are named as a slot number, an underscore and the plugin name. Here the
        // slot number sought is itemId - 1, so slot 4 matches a file such as "3_Reverb.preset".
        foreach (string preset in filePaths)
        {
            FileInfo fileInfo = new FileInfo(preset);
            string fileName = fileInfo.Name;
            string[] splits = fileName.Split("_");
            
            if (splits.Length >= 2 && int.TryParse(splits[0], out int fileSlotNum) && fileSlotNum == pluginSlotNum)
            {
                string vstName = splits[1];
                // Strips the 7-character ".preset" suffix, so "Reverb.preset" becomes "Reverb".
                // Only the text between the first and second underscore is used, so
                // "3_My_Verb.preset" gives "My", with nothing to strip.
                if (vstName.EndsWith(".preset")) 
                    vstName = vstName.Substring(0, vstName.Length - 7);
                
                // Matches against FilterVSTWhitelist, so an active name filter can hide the
                // plugin. Unlike RestorePreset, missing placeholders are not excluded.
                var selectedVST = FilterVSTWhitelist.FirstOrDefault(x => x.Name == vstName);
                
                if (selectedVST != null)
                {
                    // 1. Silently load the plugin
                    try 
                    {
                        // The setup passes false and true as its last two arguments.
                        // UpdateUISelectionOnly then sets SelectedVST with _isUpdatingUIBinding
                        // raised, so the setter neither loads the plugin again nor auto-shows its
                        // editor.
                        Utils.DeepLogWrite($"Loading plugin silently for slot {itemId}: {selectedVST.Name}");
                        // Load the plugin in stealth mode without showing the editor window
                        ProcessViewModel.Instance.VSTSetupPlugin(itemId, selectedVST.Name, 
                            SoundPlayer.Instance.Mixer, SoundPlayer.Instance.MixerVST,
                            false, true); 
                            
                        // Update UI to show plugin name without triggering eye toggle
                        UpdateUISelectionOnly(selectedVST);
                            
                        // 2. Recall preset data in background
                        Scheduler.Schedule(RxApp.TaskpoolScheduler, () => 
                        {
                            try
                            {
                                // RecallPreset runs here on a task-pool thread, with no move back
                                // to the main thread.
                                ProcessViewModel.Instance.VSTPluginList[itemId].RecallPreset(presetPath, itemId);
                                Utils.DeepLogWrite($"Preset data loaded silently for slot {itemId}");
                            }
                            catch (Exception e)
                            {
                                Utils.LogWrite(LogEventType.Error, $"Error loading preset data for slot {itemId}: {e.Message}");
                            }
                        });
                    }
                    catch (Exception e)
                    {
                        Utils.LogWrite(LogEventType.Error, $"Error setting up plugin silently for slot {itemId}: {e.Message}");
                    }
                    
                    // Stops at the first matching file whose plugin is in the list. A match whose
                    // plugin is absent is skipped, and the scan goes on.
                    break;
                }
            }
        }
        
        // Don't reset _isRestoringPreset here; let the caller (RestorePresets) handle the batch
    }
    
    /// <summary>
    /// Loads this slot from a rack folder without opening its editor. A matching file with an
    /// available plugin loads it and recalls the preset through scheduled steps. A matching file
    /// for an unavailable plugin shows a missing placeholder. No matching file empties the slot
    /// after 100 ms. Each of these outcomes clears _isRestoringPreset at the end of its own steps.
    /// </summary>
    public void RestorePreset(string presetPath)
    {
        // Set the preset restoration flag to prevent eye toggle during plugin operations
        _isRestoringPreset = true;
        
        // Clean up any existing plugin before loading preset
        if (_SelectedVST != null)
        {
            // The previous plugin is closed whenever one was selected, even if the folder then
            // holds nothing for this slot.
            ProcessViewModel.Instance.VSTPluginList[itemId].Close();
        }
        
        // Determine if this is a rack preset (checking for slot name)
        var isRackPreset = false;
        
        // Search for VST preset files that match this slot
        var filePaths = Directory.GetFiles(presetPath, "*.preset");
        // Calculate the plugin slot number based on UI slot
        int pluginSlotNum = itemId >= 2 ? itemId - 1 : itemId + 1;
        
        // The file's slot number is itemId - 1 from slot 2 upward and itemId + 1 below it. For
        // example, slot 4 looks for "3_..." and slot 1 looks for "2_...". The name is taken from
        // the file name as in RestorePresetSilently.
        foreach (var preset in filePaths)
        {
            var fileInfo = new FileInfo(preset);
            var fileName = fileInfo.Name;
            var splits = fileName.Split("_");
            
            // isRackPreset only records that a file for this slot exists, whether or not its
            // plugin can be loaded. Only when it is false is the slot cleared.
            if (splits.Length >= 2 && int.TryParse(splits[0], out int fileSlotNum) && fileSlotNum == pluginSlotNum)
            {
                // This preset is for our slot
                isRackPreset = true;
                
                // Extract the VST name from the filename
                var vstName = splits[1];
                if (vstName.EndsWith(".preset"))
                    vstName = vstName.Substring(0, vstName.Length - 7);
                
                // Find matching VST in available VSTs
                var selectedVST = VSTWhitelist.FirstOrDefault(x => x.Name == vstName && !x.IsMissing);
                
                // Placeholders are excluded from the lookup, so a plugin still marked missing goes
                // to the missing branch even if an entry of that name exists.
                if (selectedVST != null)
                {
                    // Set eye to false BEFORE loading plugin to prevent interference
                    _IsShowEye = false;
                    
                    // Load the plugin without showing its editor
                    try
                    {
                        // _IsShowEye and _SelectedVST are written as fields, bypassing their
                        // setters, so nothing auto-shows and nothing is announced until the
                        // main-thread step below. If setup throws, the background recall is still
                        // scheduled.
                        ProcessViewModel.Instance.VSTSetupPlugin(itemId, selectedVST.Name, 
                            SoundPlayer.Instance.Mixer, SoundPlayer.Instance.MixerVST,
                            clearflag: false, isShow: false);
                        
                        // Update the SelectedVST property directly (bypass the setter that triggers eye toggle)
                        _SelectedVST = selectedVST;
                    }
                    catch (Exception ex)
                    {
                        Utils.DeepLogWrite("Error setting up VST silently: " + ex.Message);
                    }
                    
                    // Load preset data in the background
                    Scheduler.Schedule(RxApp.TaskpoolScheduler, () =>
                    {
                        // RecallPreset runs on the task pool. The notification step that follows
                        // goes back to the main thread because it raises bindings.
                        try
                        {
                            // Just load the preset parameters without any editor interaction
                            ProcessViewModel.Instance.VSTPluginList[itemId].RecallPreset(presetPath, itemId);

                            Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                            {
                                try
                                {
                                    // First ensure IsProgrammaticEditorAction is still true to prevent plugin events
                                    if (ProcessViewModel.Instance.VSTPluginList[itemId] != null)
                                    {
                                        ProcessViewModel.Instance.VSTPluginList[itemId].IsProgrammaticEditorAction = true;

                                        // Explicitly clear editor flags
                                        ProcessViewModel.Instance.VSTPluginList[itemId].isEditorOpen = false;
                                        ProcessViewModel.Instance.VSTPluginList[itemId].IsShowingEditor = false;
                                    }

                                    // These are the delayed notifications for the directly written
                                    // _SelectedVST. ClearMissingPlugin drops any earlier
                                    // missing-name override now that a real plugin is loaded.
                                    this.RaisePropertyChanged(nameof(SelectedVST));
                                    ClearMissingPlugin();
                                    this.RaisePropertyChanged(nameof(IsPluginMissing));
                                    this.RaisePropertyChanged(nameof(ShowMissingPluginAlert));
                                    this.RaisePropertyChanged(nameof(ShowBypassButton));
                                    this.RaisePropertyChanged(nameof(ShowEyeIcon));
                                    this.RaisePropertyChanged(nameof(MissingPluginName));
                                    UpdateFontStyle();

                                    // Remove the flag
                                    if (ProcessViewModel.Instance.VSTPluginList[itemId] != null)
                                    {
                                        ProcessViewModel.Instance.VSTPluginList[itemId].IsProgrammaticEditorAction = false;
                                    }

                                    // Clear restoration flag after everything is done
                                    Scheduler.Schedule(RxApp.TaskpoolScheduler, () =>
                                    {
                                        // Wait a bit to ensure all UI updates are complete
                                        System.Threading.Thread.Sleep(1000);

                                        // After another 1000 ms the eye binding is refreshed, and
                                        // the plugin's editor flags are copied from _IsShowEye.
                                        // That value was set to false at the start of this
                                        // restore, unless it was set again in the meantime. Only
                                        // then is _isRestoringPreset cleared, so auto-show stays
                                        // off through the whole chain.
                                        Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                                        {
                                            try
                                            {
                                                // Force notification to ensure any bindings are updated
                                                this.RaisePropertyChanged(nameof(IsShowEye));

                                                // Sync the plugin's editor state with the eye state
                                                if (itemId < ProcessViewModel.Instance.VSTPluginList.Count)
                                                {
                                                    var plugin = ProcessViewModel.Instance.VSTPluginList[itemId];
                                                    plugin.isEditorOpen = _IsShowEye;
                                                    plugin.IsShowingEditor = _IsShowEye;
                                                }

                                                // Now restore editor toggling functionality
                                                _isRestoringPreset = false;
                                            }
                                            catch (Exception ex)
                                            {
                                                Utils.LogWrite(LogEventType.Error, $"Error preserving eye state during preset restoration: {ex.Message}");
                                                // Always ensure flag is reset on error
                                                _isRestoringPreset = false;
                                            }
                                        });
                                    });
                                }
                                catch (Exception ex)
                                {
                                    Utils.DeepLogWrite("Error in preset notification: " + ex.Message);
                                    // Ensure flag is reset on error
                                    _isRestoringPreset = false;
                                }
                            });
                        }
                        catch (Exception ex)
                        {
                            Utils.DeepLogWrite("Error loading preset: " + ex.Message);
                            // Ensure flag is reset on error
                            _isRestoringPreset = false;
                        }
                    });
                }
                else
                {
                    // The file names a plugin that is not available here. The slot shows that name
                    // as a missing placeholder instead of loading anything.
                    Utils.LogWrite(LogEventType.Warning, $"VST plugin '{vstName}' not found in the whitelist for slot {itemId}");
                    
                    // Add missing plugin entry to dropdown with ! identifier
                    try
                    {
                        // An existing placeholder of the same name is reused, and the Contains
                        // checks stop it from being added twice, so restoring the same rack again
                        // does not grow the lists. When a name filter is active, the placeholder
                        // is still added to FilterVSTWhitelist.
                        var missingPluginViewModel = VSTWhitelist.FirstOrDefault(x => x.IsMissing && x.Name == vstName)
                            ?? new VSTWhiteListItemViewModel(vstName, isMissing: true);
                        
                        // Add to both whitelists using proper ObservableCollection methods
                        if (!VSTWhitelist.Contains(missingPluginViewModel))
                            VSTWhitelist.Add(missingPluginViewModel);
                        if (!FilterVSTWhitelist.Contains(missingPluginViewModel))
                            FilterVSTWhitelist.Add(missingPluginViewModel);
                        
                        // Set as selected for this slot
                        _SelectedVST = missingPluginViewModel;
                        
                        // Apply italic font style for missing plugins and grey them out
                        cmbVSTPluginsFontStyle = FontStyle.Italic;
                        // Gives the same italic 0.7 look that UpdateFontStyle gives a missing
                        // selection. The notifications below are queued to the main thread.
                        cmbVSTPluginsOpacity = 0.7; // Slightly faded for missing plugins
                        
                        // Notify UI of changes on the main thread
                        Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                        {
                            this.RaisePropertyChanged(nameof(SelectedVST));
                            this.RaisePropertyChanged(nameof(cmbVSTPluginsFontStyle));
                            this.RaisePropertyChanged(nameof(cmbVSTPluginsOpacity));
                            this.RaisePropertyChanged(nameof(IsPluginMissing));
                            this.RaisePropertyChanged(nameof(ShowMissingPluginAlert));
                            this.RaisePropertyChanged(nameof(ShowBypassButton));
                            this.RaisePropertyChanged(nameof(ShowEyeIcon));
                            this.RaisePropertyChanged(nameof(MissingPluginName));
                        });
                        
                        Utils.LogWrite(LogEventType.Warning, $"Added missing plugin '{vstName}' to dropdown for slot {itemId} with !! format");
                    }
                    catch (Exception ex)
                    {
                        Utils.LogWrite(LogEventType.Error, $"Error adding missing plugin '{vstName}' to dropdown: {ex.Message}");
                    }
                    
                    // Clear the restoration flag since we didn't load a plugin
                    _isRestoringPreset = false;
                }
                
                // Only the first file for this slot is used, whether or not its plugin was found.
                // The missing branch has already cleared the flag.
                break;
            }
        }
        
        // If no preset found for this slot, clear it out
        if (!isRackPreset)
        {
            // Schedule clearing on background thread with delay
            Scheduler.Schedule(RxApp.TaskpoolScheduler, () =>
            {
                // After 100 ms, OnNoEffect empties the slot on the main thread. _isRestoringPreset
                // is still true then, so neither the null selection nor OnNoEffect hides the
                // editor through IsShowEye. The flag is cleared in finally even if OnNoEffect
                // throws.
                System.Threading.Thread.Sleep(100); // Short delay to let any UI transitions complete
                
                // Switch back to main thread for UI operations
                Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                {
                    try
                    {
                        // Clear this slot
                        OnNoEffect();
                    }
                    catch (Exception ex)
                    {
                        Utils.LogWrite(LogEventType.Error, $"Error clearing slot {itemId} during preset loading: {ex.Message}");
                    }
                    finally
                    {
                        // Always clear the restoration flag
                        _isRestoringPreset = false;
                    }
                });
            });
        }
    }

    /// <summary>
    /// Handles the eye button. It toggles IsShowEye, then compares the plugin's IsShowingEditor
    /// with the intended state and, if they differ, shows or hides the window directly. For
    /// example, during a restore the setter updates only isEditorOpen, so the mismatch branch opens
    /// or closes the window itself. While IsLoadingPreset blocks hiding, IsShowEye stays true but
    /// this branch still hides the window.
    /// </summary>
    private void OnShowVST()
    {
        // Prevent setting eye state when no VST is selected (engine emptied)
        if (SelectedVST == null)
        {
            return;
        }

        // A slot id past the end of the shared plugin list gives no plugin, and the toggle is
        // skipped.
        var plugin = itemId < ProcessViewModel.Instance.VSTPluginList.Count ? 
            ProcessViewModel.Instance.VSTPluginList[itemId] : null;
            
        if (plugin == null)
        {
            Utils.DeepLogWrite($"OnShowVST: No plugin available for slot {itemId}");
            return;
        }

        // The user clicked the EYE button. We want to toggle the window.
        var intent = !IsShowEye;
        
        Utils.DeepLogWrite($"OnShowVST: Toggling visibility for slot {itemId} from {IsShowEye} to {intent} (actual plugin state: {plugin.IsShowingEditor})");
        
        // Update the property, which binds to UI, but we rely on the setter setting IsShowingEditor and calling ShowEditor()
        IsShowEye = intent;
        
        // If the plugin state does not match the intent, force it.
        if (plugin.IsShowingEditor != intent)
        {
            Utils.DeepLogWrite($"OnShowVST: Detected mismatch between eye state and actual plugin state. Forcing sync...");
            // Mark as programmatic action to prevent event handler interference
            plugin.IsProgrammaticEditorAction = true;
            try
            {
                if (intent)
                {
                    plugin.ShowEditor();
                }
                else
                {
                    plugin.HideEditor();
                }
                // After the direct call, both editor flags are set to the intended state.
                // IsProgrammaticEditorAction is lowered in finally, as in the IsShowEye setter.
                plugin.IsShowingEditor = intent;
                plugin.isEditorOpen = intent;
            }
            finally
            {
                plugin.IsProgrammaticEditorAction = false;
            }
        }
        
        // Runs once per click after any forced sync, so the shared check sees the final editor
        // flags.
        ProcessViewModel.Instance.CheckAllHideEditor();
        Utils.DeepLogWrite($"OnShowVST: Completed visibility toggle for slot {itemId}. New state: {IsShowEye}, Plugin state: {plugin.IsShowingEditor}");
    }

    /// <summary>
    /// Removes this slot from the three shared lists and renumbers the rest. It returns early when
    /// there is no item list, or when the slot id is -1 or not below the configured VSTItemCount.
    /// </summary>
    private void OnRemoveVST()
    {
        if (ProcessViewModel.Instance.VSTItemList == null)
        {
            return;
        }

        if (itemId >= elvezoOptions.Instance.ProcessOption.VSTItemCount || itemId == -1)
        {
            return;
        }

        // Close the plugin before removing the slot from the list
        if (itemId < ProcessViewModel.Instance.VSTPluginList.Count)
        {
            try
            {
                // The plugin is closed before its list entry is removed. If closing fails, the
                // error is logged and removal continues.
                ProcessViewModel.Instance.VSTPluginList[itemId].Close();
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, $"Error closing VST plugin: {ex.Message}");
            }
        }

        int arrayIndex = itemId - 2; // Array index (0-based), slot 0=USER, slot 1=MASTER, slot 2=index 0

        // Remove the actual item from the collection at the correct index
        if (arrayIndex >= 0 && arrayIndex < ProcessViewModel.Instance.VSTItemList.Count)
        {
            // Each RemoveAt has its own range check, so a list shorter than expected is skipped
            // instead of throwing. The configured count is reduced by one in every case.
            ProcessViewModel.Instance.VSTItemList.RemoveAt(arrayIndex);
        }
        if (itemId >= 0 && itemId < ProcessViewModel.Instance.VSTPluginList.Count)
        {
            ProcessViewModel.Instance.VSTPluginList.RemoveAt(itemId);
        }
        if (itemId >= 0 && itemId < ProcessViewModel.Instance.VSTBypassList.Count)
        {
            ProcessViewModel.Instance.VSTBypassList.RemoveAt(itemId);
        }

        // Decrement the VST count after removal
        elvezoOptions.Instance.ProcessOption.VSTItemCount--;

        // Update IDs of remaining VST items to ensure they're sequential
        for (int i = 0; i < ProcessViewModel.Instance.VSTItemList.Count; i++)
        {
            var vstItem = ProcessViewModel.Instance.VSTItemList[i];
            // Item i of VSTItemList gets slot id i + 2, the same offset used above. For example,
            // after removing slot 3 from slots 2, 3 and 4, the old slot 4 becomes slot 3, in line
            // with its shifted plugin and bypass entries.
            vstItem.SetViewId(i + 2);
        }

        // Refreshes the shared button state once the counts and ids are final.
        ProcessViewModel.Instance.UpdateButtonStates();
    }
}
