using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Avalonia.Threading;
using elvezo.Controls;
using elvezo.Helper;
using elvezo.Model.Enum;
using elvezo.Models;
using elvezo.Models.Options;
using elvezo.Models.Tools;
using elvezo.Views;
using Dock.Model.Mvvm.Controls;
using DynamicData.Binding;
using FluentAvalonia.UI.Controls;
using FluentAvalonia.UI.Media.Animation;
using ReactiveUI;
using SharpHook;
using SharpHook.Data;
using SharpHook.Reactive;

namespace elvezo.ViewModels.Tools;

public partial class ProcessViewModel : Tool
{
    public void ReadPresetMons()
    {
        // Clear all collections first - this ensures UI updates when rack changes
        OriginalPresetMons.Clear();
        PresetMons.Clear();

        var folderMons = Utils.GetVSTMonitorFolder();

        try
        {
            // Any exception in this block is swallowed, so the lists may be only partly filled.
            // The default is still added below.
            var monFolders = Directory.GetDirectories(folderMons);

            // Always include the _default preset first since it's special
            foreach (var folder in monFolders)
            {
                var folderName = Path.GetFileName(folder);
                // Only the first folder named exactly "_default" is used. It becomes the head of
                // the list under its display text rather than its folder name.
                if (folderName == "_default")
                {
                    var defaultItem = new VSTPresetItemViewModel();
                    _defaultPresetMon = defaultItem;

                    defaultItem.Title = ProcessViewModel.DEFAULT_MON_TEXT;
                    defaultItem.FullPath = Path.Combine(folderMons, "_default");
                    PresetMons.Add(defaultItem);
                    OriginalPresetMons.Add(defaultItem);

                    break;
                }
            }

            // 1. First get all folders (excluding _default)
            var folders = monFolders.Where(f => Path.GetFileName(f) != "_default").ToList();

            // 2. Sort them alphabetically (non-nullable string)
            var sortedFolders = folders.OrderBy(f => Path.GetFileName(f)).ToList();

            // 3. Log the total count of presets
            Utils.DeepLogWrite($"Loading {sortedFolders.Count} monitor presets");

            // 4. Add each folder to the collection (storing full paths)
            int vstCount = 0;
            foreach (var folder in sortedFolders)
            {
                var item = new VSTPresetItemViewModel();
                var folderName = Path.GetFileName(folder);
                item.Title = folderName;

                // Check if it's a VST2 preset (has FXP files)
                if (IsVST2Preset(folder))
                {
                    item.Title += " (VST2)";
                    vstCount++;

                    // Log that we found a VST2 preset
                    Utils.DeepLogWrite(
                        $"Detected VST2 preset: {folderName} - Has FXP: {Directory.GetFiles(folder, "*.fxp").Length > 0}, Has XML: {Directory.GetFiles(folder, "*.xml").Length > 0}");
                }

                item.FullPath = folder;
                PresetMons.Add(item);
                OriginalPresetMons.Add(item);
            }

            Utils.DeepLogWrite($"Loaded monitor presets: {sortedFolders.Count} total, {vstCount} VST2 presets");
        }
        catch
        {
            // Silently handle folder access exceptions
        }

        // A default entry exists even when the folder is missing or unreadable, so the monitor
        // list is never left without it.
        if (_defaultPresetMon == null) // fallback to _default when missing
        {
            _defaultPresetMon = new VSTPresetItemViewModel
            {
                Title = ProcessViewModel.DEFAULT_MON_TEXT,
                FullPath = Path.Combine(folderMons, "_default")
            };
        }

        if (_defaultPresetMon != null)
        {
            // The check uses reference equality. A default found in the folder is already in the
            // list, and only the fallback instance gets inserted.
            var getDefault = PresetMons.Where(x => x == _defaultPresetMon).FirstOrDefault();
            if (getDefault == null)
            {
                if (PresetMons.Count == 0)
                {
                    PresetMons.Add(_defaultPresetMon);
                    OriginalPresetMons.Add(_defaultPresetMon);
                }
                else
                {
                    // The default always sits at index 0, ahead of the sorted folders.
                    PresetMons.Insert(0, _defaultPresetMon);
                    OriginalPresetMons.Insert(0, _defaultPresetMon);
                }
            }
        }
    }

    public void ReadPresetRacks()
    {
        // Clear all collections first - this ensures UI updates when rack changes
        OriginalPresetRacks.Clear();
        PresetRacks.Clear();

        var folderRack = Utils.GetVSTRackFolder();

        try
        {
            // The default rack is added before the folder scan, so it stays first even when
            // reading the folder throws.
            var itemDefault = new VSTPresetItemViewModel();

            // Set the Title to the constant value
            itemDefault.Title = DEFAULT_RACK_TEXT;
            // An empty FullPath marks the synthetic default rack, which has no folder. A real
            // "_default" folder is therefore excluded below.
            itemDefault.FullPath = ""; // Mark as a special default item

            OriginalPresetRacks.Add(itemDefault);
            PresetRacks.Add(itemDefault);

            // Get all folders
            var rackFolders = Directory.GetDirectories(folderRack);

            // 1. First get all folders (excluding _default)
            var folders = rackFolders.Where(f => Path.GetFileName(f) != "_default").ToList();

            // 2. Sort them alphabetically (non-nullable string)
            var sortedFolders = folders.OrderBy(f => Path.GetFileName(f)).ToList();

            // 3. Log the total count of presets
            Utils.DeepLogWrite($"Loading {sortedFolders.Count} rack presets");

            // 4. Add each folder to the collection (storing full paths)
            int vstCount = 0;
            foreach (var folder in sortedFolders)
            {
                var item = new VSTPresetItemViewModel();
                var folderName = Path.GetFileName(folder);
                item.Title = folderName;

                // Check if it's a VST2 preset (has FXP files)
                if (IsVST2Preset(folder))
                {
                    item.Title += " (VST2)";
                    vstCount++;

                    // Log that we found a VST2 preset
                    Utils.DeepLogWrite(
                        $"Detected VST2 preset: {folderName} - Has FXP: {Directory.GetFiles(folder, "*.fxp").Length > 0}, Has XML: {Directory.GetFiles(folder, "*.xml").Length > 0}");
                }

                item.FullPath = folder;
                PresetRacks.Add(item);
                OriginalPresetRacks.Add(item);
            }

            Utils.DeepLogWrite($"Loaded rack presets: {sortedFolders.Count} total, {vstCount} VST2 presets");
        }
        catch
        {
            // Silently handle folder access exceptions
        }
    }

    public void UpdateVersion(VersionControl version)
    {
        Version = version;

        // clear rack
        if (version <= VersionControl.Mixer)
        {
            IsVSTRackEnabled = false;
        }
    }
    
    /// <summary>
    /// Hides all VST editors and unchecks their eye buttons if any are currently open
    /// </summary>
    /// <returns>True if any VST editor was open and hidden, false otherwise</returns>
    private bool HideAllVSTEditors()
    {
        var anyEditorOpen = false;
    
        // Check if any editor is open
        foreach (var plugin in VSTPluginList)
        {
            // One open editor is enough to switch everything off, so the scan stops at the first
            // one found.
            if (plugin.isEditorOpen)
            {
                anyEditorOpen = true;
                break;
            }
        }
    
        // If any editor is open, close all of them
        if (anyEditorOpen)
        {
            // Every plugin is hidden, not just the open ones, so slots and eye buttons end up
            // consistent.
            foreach (var plugin in VSTPluginList)
            {
                plugin.ShowHideEditor(false);
            }
        
            // Uncheck all eye buttons
            foreach (var item in VSTItemList)
            {
                item.IsShowEye = false;
            }
        
            // Globally update the ShowAllVST3EditorsCommand IsChecked state
            IsShowAllEye = false;
        }
    
        return anyEditorOpen;
    }

    /// <summary>
    /// Shows all VST editors for plugins that have a selected VST
    /// </summary>
    private void ShowAllVSTEditors()
    {
        // Show all editors
        foreach (var plugin in VSTPluginList)
        {
            plugin.ShowHideEditor(true);
        }

        // Check all eye buttons
        foreach (var item in VSTItemList)
        {
            item.IsShowEye = true;
        }

        // Globally update the ShowAllVST3EditorsCommand IsChecked state
        IsShowAllEye = true;
    }

    public void VSTSetupPlugin(int index, string stringVST, int Mixer, int MixerVST, bool clearflag = false,
        bool isShow = true)
    {
        if (index >= VSTPluginList.Count)
        {
            return;
        }

        // The editor-open state is read before Close and restored after a successful reopen, so
        // closing and reopening a slot does not lose whether editors were showing.
        var checkOpen = isVSTEditorOpen;
        
        VSTPluginList[index].Close();
        
        // The slot is always closed first. When the rack is disabled it stays closed and no plugin
        // is reopened.
        if (!ProcessViewModel.Instance.IsVSTRackEnabled)
        {
            return;
        }

        // Remember bypass state
        bool savedBypassState = false;
        // The bypass state is read only if the slot has an entry. Otherwise the plugin reopens
        // unbypassed.
        if (index < ProcessViewModel.Instance.VSTBypassList.Count)
        {
            savedBypassState = ProcessViewModel.Instance.VSTBypassList[index];
        }

        // Use the clearflag instead
        if (stringVST == "" | clearflag)
        {
            VSTPluginList[index] = new VSTPlugin();

            // Update button states
            UpdateButtonStates();
            return;
        }

        string vstConnect = "";

        try
        {
            // look up from database
            for (int j = 0; j < elvezoOptions.Instance.PluginScanOption.VSTPlugins.Count; j++)
            {
                // Matching is by the whole name, so "Comp" picks "Comp" and never "Compressor".
                // The loop is bounded by both the options count and the key count.
                if (j < ProcessViewModel.Instance.VSTPlugins.Keys.Count
                    && ProcessViewModel.Instance.VSTPlugins.Keys.ElementAt(j).ToString() == stringVST)
                {
                    vstConnect = ProcessViewModel.Instance.VSTPlugins.Keys.ElementAt(j).ToString();
                    break;
                }
            }
        }
        catch (ArgumentOutOfRangeException)
        {
            // This catch block will capture the exception and prevent it from propagating
            return;
        }

        if (vstConnect != "")
        {
            // With Mixer 0 there is no mixer to attach to, so only the connection string is stored
            // and the plugin stays closed.
            if (Mixer != 0)
            {
                VSTPluginList[index].ConnectionString = VSTPlugins[vstConnect].ConnectionString;

                // Open with saved bypass state
                VSTPluginList[index].Open(MixerVST, index, false);

                // Restore bypass state
                VSTPluginList[index].SetByPass(savedBypassState);

                // restore open editor
                isVSTEditorOpen = checkOpen;
            }
            else
            {
                VSTPluginList[index].ConnectionString = VSTPlugins[vstConnect].ConnectionString;
            }
        }

        // Update button states
        UpdateButtonStates();
    }

    public bool IsVSTPluginAvailable(int index)
    {
        bool result = false;

        return result;
    }
    
    public async void RenamePreset(VSTPresetItemViewModel item)
    {
        item.IsEditing = false;

        // Get the appropriate folder path
        var folder = Utils.GetVSTRackFolder();
        if (SelectedPresetTabIndex == 1)
        {
            folder = Utils.GetVSTMonitorFolder();
        }

        // Handle VST2 suffix case conversion
        bool isVST2Rename = false;
        string oldTitle = item.OldTitle;
        string newTitle = item.Title;

        if (item.OldTitle.EndsWith(" (VST2)"))
        {
            // The 7 is the length of " (VST2)". For example, "Drums (VST2)" becomes the folder
            // name "Drums", because the suffix exists only for display and is never part of the
            // directory name.
            oldTitle = item.OldTitle.Substring(0, item.OldTitle.Length - 7);
            isVST2Rename = true;
        }

        if (item.Title.EndsWith(" (VST2)"))
        {
            newTitle = item.Title.Substring(0, item.Title.Length - 7);
            isVST2Rename = true;
        }

        // Ensure VST2 suffix is preserved for VST2 presets
        if (isVST2Rename && !item.Title.EndsWith(" (VST2)"))
        {
            item.Title += " (VST2)";
        }

        // Rename the folder
        string oldDir = Path.Combine(folder, oldTitle);
        string newDir = Path.Combine(folder, newTitle);

        // Check if destination folder already exists
        if (Directory.Exists(newDir) && !string.Equals(oldDir, newDir, StringComparison.Ordinal)
            && (!string.Equals(oldDir, newDir, StringComparison.OrdinalIgnoreCase)
                || Directory.GetDirectories(folder).Any(d => Path.GetFileName(d) == newTitle)))
        {
            // Save current state for restoration if user cancels
            var savedShowAllEyeState = this.IsShowAllEye;
            // The dialog is awaited while editor windows are hidden so it is not covered by them.
            // The eye states are saved by index so they can be restored afterwards.
            var savedEyeStates = VSTItemList.Select(i => i.IsShowEye).ToList();

            // Directly set all Eye buttons to false without calling methods
            foreach (var plugin in this.VSTPluginList)
            {
                plugin.ShowHideEditor(false);
            }

            foreach (var vstItem in this.VSTItemList)
            {
                vstItem.IsShowEye = false; // Direct property access to avoid calling UpdateAllEyeState
            }

            // Set global state directly
            this.IsShowAllEye = false;

            // Show confirmation dialog
            var result = await Utils.ShowQuestion($"Replace Preset '{item.Title}'", 
                                                  "This preset already exists. Do you want to replace it?",
                                        false);

            // IMPORTANT: Restore prior state BEFORE potential directory operations
            // Restore global state
            this.IsShowAllEye = savedShowAllEyeState;

            // Restore individual Eye button states
            for (int i = 0; i < this.VSTItemList.Count && i < savedEyeStates.Count; i++)
            {
                this.VSTItemList[i].IsShowEye = savedEyeStates[i];
                if (savedEyeStates[i])
                {
                    // Item slot i drives plugin i + 2, because plugin slots 0 and 1 belong to
                    // Monitor1VST and Monitor2VST. The eye states were saved by position before
                    // the dialog, so the restore assumes VSTItemList was not reordered while it
                    // was open.
                    this.VSTPluginList[i + 2].ShowHideEditor(true);
                }
            }

            // If user chooses not to replace, cancel rename operation
            if (result != ContentDialogResult.Primary)
            {
                EscapeRenamePreset(item);
                return;
            }
            else
            {
                // Delete existing directory
                try
                {
                    // The existing destination is removed before the move. If deleting fails, the
                    // rename is abandoned and the title reverts.
                    Directory.Delete(newDir, true);
                }
                catch (Exception ex)
                {
                    Utils.LogWrite(LogEventType.Error, $"Error deleting existing preset folder: {ex.Message}");
                    EscapeRenamePreset(item);
                    return;
                }
            }
        }

        // Now proceed with actual folder rename with safe error handling
        try
        {
            // If the old folder does not exist, nothing is moved and no reload happens, but the
            // edited title stays as typed.
            if (Directory.Exists(oldDir))
            {
                // Perform the rename
                Directory.Move(oldDir, newDir);

                // Post a task to execute after the rename completes
                Dispatcher.UIThread.Post(async () =>
                {
                    // Clear filter text first to avoid newly named preset being hidden by filter
                    PresetFilterText = string.Empty;

                    // Wait a moment for UI to process the filter change
                    await Task.Delay(50);

                    // Reload the appropriate collection and select the renamed preset
                    if (SelectedPresetTabIndex == 0)
                    {
                        // Store a reference to the renamed item before reloading
                        var renamedItem = item;

                        // Reload presets
                        ReadPresetRacks();

                        // Find and select the newly renamed preset using LINQ's FirstOrDefault
                        var matchingPreset = PresetRacks.FirstOrDefault(p => p.Title == renamedItem.Title);
                        if (matchingPreset != null)
                        {
                            SelectedPresetRack = matchingPreset;
                            Utils.DeepLogWrite($"SELECTION DEBUG: Selected renamed preset: {matchingPreset.Title}");
                        }
                    }
                    else
                    {
                        // Store a reference to the renamed item before reloading
                        var renamedItem = item;

                        // Reload presets
                        ReadPresetMons();

                        // Find and select the newly renamed preset using LINQ's FirstOrDefault
                        var matchingPreset = PresetMons.FirstOrDefault(p => p.Title == renamedItem.Title);
                        if (matchingPreset != null)
                        {
                            SelectedPresetMon = matchingPreset;
                            Utils.DeepLogWrite($"SELECTION DEBUG: Selected renamed preset: {matchingPreset.Title}");
                        }
                    }
                });
            }
        }
        catch (Exception ex)
        {
            Utils.LogWrite(LogEventType.Error, $"Error renaming preset folder: {ex.Message}");
            EscapeRenamePreset(item);
        }
    }

    public void EscapeRenamePreset(VSTPresetItemViewModel item)
    {
        item.IsEditing = false;
        item.Title = item.OldTitle;
    }

    public string VSTPluginName(int index)
    {
        string result = "";

        if (index >= VSTPluginList.Count)
        {
            return result;
        }

        string vstName = "";

        result = vstName;
        return result;
    }

    public void VSTSetup(int Mixer, int MixerVST)
    {
        // Names are copied first because VSTSetupPlugin may replace list entries with new
        // VSTPlugin objects, which would lose the original names.
        List<string> names = VSTPluginList.Select(p => p.Name).ToList();

        for (var i = 0; i < VSTPluginList.Count; i++)
        {
            VSTSetupPlugin(i, names[i], Mixer, MixerVST, false, false);
        }
    }

    public void VSTCleanup()
    {
        for (var i = 0; i < VSTPluginList.Count; i++)
        {
            VSTPluginList[i].Close();
        }

        // After every slot is closed, no editor can be open.
        isVSTEditorOpen = false;
    }

    public bool VSTSetupPluginForPreset(int index, string connectionString, bool bypass,
        List<float> parameters)
    {
        bool result = false;
        
        return result;
    }

    internal void BeginPresetRestoration()
    {
        // The flag is set before the try block, so it stays set even if hiding fails, until
        // EndPresetRestoration clears it.
        _isPresetRestoration = true;

        try
        {
            // Step 1: Set flags to prevent recursive checks
            SetAllRestorationFlags(true);

            // Step 2: Hide all editors without showing any others
            HideAllEditors();

            // Step 3: Force flag states
            IsShowAllEye = false;
        }
        catch (Exception ex)
        {
            Utils.LogWrite(LogEventType.Error, $"Error hiding VST editors: {ex.Message}");
        }
    }

    /// <summary>
    /// Sets the restoration flag on all Monitor1, Monitor2, and all the VST item slots
    /// </summary>
    /// <param name="flagValue">Value to set for the restoration flag</param>
    private void SetAllRestorationFlags(bool flagValue)
    {
        // This looks up the private field by its name string. If that field is renamed in
        // VSTItemViewModel, GetField returns null and the method silently does nothing, so
        // restoration flags would never be set.
        var field = typeof(VSTItemViewModel).GetField("_isRestoringPreset",
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

        if (field == null)
        {
            return;
        }

        if (Monitor1VST != null)
            field.SetValue(Monitor1VST, flagValue);

        if (Monitor2VST != null)
            field.SetValue(Monitor2VST, flagValue);

        foreach (var item in VSTItemList)
        {
            if (item != null)
                field.SetValue(item, flagValue);
        }
    }

    /// <summary>
    /// Hides all VST editors and updates their state flags without showing any editors
    /// </summary>
    private void HideAllEditors()
    {
        foreach (var plugin in VSTPluginList)
        {
            if (plugin != null)
            {
                // Set programmatic flag to bypass event handling
                plugin.IsProgrammaticEditorAction = true;
                try
                {
                    // Hide editor and update all state flags directly (avoiding events)
                    plugin.HideEditor();
                    plugin.isEditorOpen = false;
                    plugin.IsShowingEditor = false;
                    plugin.IsClosed = true;
                }
                finally
                {
                    plugin.IsProgrammaticEditorAction = false;
                }
            }
        }
    }

    /// <summary>
    /// Finalizes the preset restoration process by clearing restoration flags and applying proper visibility states
    /// </summary>
    internal void EndPresetRestoration()
    {
        try
        {
            // Clear the restoration flags
            SetAllRestorationFlags(false);
            // Restoration flags are cleared before the visibility states are applied, so the later
            // eye updates are no longer suppressed.
            _isPresetRestoration = false;

            // Apply all VST visibility states atomically (prevents UI flicker)
            ApplyAllVSTVisibilityStates();

            // Update the 'all' button state based on individual states (without triggering commands)
            bool anyVisible = VSTItemList.Any(i => i?.IsShowEye == true) ||
                              Monitor1VST?.IsShowEye == true ||
                              Monitor2VST?.IsShowEye == true;
            bool finalState = anyVisible;

            // Update the 'all' button state directly
            if (this.IsShowAllEye != finalState)
            {
                this.IsShowAllEye = finalState; // Direct assignment without calling UpdateEyesCommand
            }
        }
        catch (Exception ex)
        {
            Utils.LogWrite(LogEventType.Error, $"Error finalizing VST visibility: {ex.Message}");
            // On failure only the global flag is reset. Per-item flags may keep whatever value
            // they had.
            _isPresetRestoration = false; // Ensure flag is cleared even if there's an error
        }
    }

    /// <summary>
    /// Applies the desired visibility state for all VST editors without causing flickering
    /// </summary>
    private void ApplyAllVSTVisibilityStates()
    {
        // Step 1: Collect all visibility operations first (without executing them)
        var pluginsToShow = new List<VSTPlugin>();
        var pluginsToHide = new List<VSTPlugin>();

        // Check Monitor1VST
        GatherVSTVisibilityOperation(Monitor1VST, 0, pluginsToShow, pluginsToHide);

        // Check Monitor2VST
        GatherVSTVisibilityOperation(Monitor2VST, 1, pluginsToShow, pluginsToHide);

        // Check all other VST items
        for (var i = 0; i < VSTItemList.Count; i++)
        {
            if (i + 2 < VSTPluginList.Count)
            {
                // Item i pairs with plugin i + 2. Items with no matching plugin slot are skipped
                // instead of indexing out of range.
                GatherVSTVisibilityOperation(VSTItemList[i], i + 2, pluginsToShow, pluginsToHide);
            }
        }

        // Step 2: Execute ALL hiding operations first to prevent flickering
        foreach (var plugin in pluginsToHide)
        {
            // Set programmatic flag to bypass event handling
            plugin.IsProgrammaticEditorAction = true;
            try
            {
                // Hide editor directly without triggering state events
                plugin.HideEditor();
                plugin.isEditorOpen = false;
                plugin.IsShowingEditor = false;
            }
            finally
            {
                // Clear the programmatic flag
                plugin.IsProgrammaticEditorAction = false;
            }
        }

        // Step 3: Then execute ALL showing operations
        foreach (var plugin in pluginsToShow)
        {
            // Set programmatic flag to bypass event handling
            plugin.IsProgrammaticEditorAction = true;
            try
            {
                // Show editor directly without triggering state events
                plugin.ShowEditor();
                plugin.isEditorOpen = true;
                plugin.IsShowingEditor = true;
            }
            finally
            {
                // Clear the programmatic flag
                plugin.IsProgrammaticEditorAction = false;
            }
        }
    }

    /// <summary>
    /// Determines if a VST editor should be shown and adds it to the appropriate operation list
    /// </summary>
    /// <param name="item">The VST item with visibility state</param>
    /// <param name="pluginIndex">The index in VSTPluginList</param>
    /// <param name="showOps">List to collect editors that should be shown</param>
    /// <param name="hideOps">List to collect editors that should be hidden</param>
    private void GatherVSTVisibilityOperation(VSTItemViewModel item, int pluginIndex,
        List<VSTPlugin> showOps, List<VSTPlugin> hideOps)
    {
        // Missing items or plugin slots are skipped, so neither list contains them.
        if (item == null || pluginIndex >= VSTPluginList.Count)
            return;

        VSTPlugin plugin = VSTPluginList[pluginIndex];
        if (plugin == null)
            return;

        // An editor is shown only when its eye is on and a VST is actually selected. An eye left
        // on over an empty slot still results in a hide.
        bool shouldBeVisible = item.IsShowEye && item.SelectedVST != null;

        // Instead of showing/hiding immediately, add to appropriate list
        if (shouldBeVisible)
            showOps.Add(plugin);
        else
            hideOps.Add(plugin);
    }
    
    /// <summary>
    /// Called when a VST item starts being dragged to prepare the view model for the operation
    /// </summary>
    /// <param name="sourceId">The ID of the VST being dragged</param>
    public void StartDragAction(int sourceId)
    {
        // Store drag information to aid in visibility handling
        _dragSourceIndex = sourceId;

        // Log the start of drag-drop operation for debugging
        Utils.DeepLogWrite($"ProcessViewModel notified of drag start for VST ID {sourceId}");
    }
    
    public void SwapVSTSlots(int sourceIndex, int targetIndex, bool wasSourceVisible)
    {
        // Validate indices
        if (sourceIndex < 0 || sourceIndex >= VSTItemList.Count ||
            targetIndex < 0 || targetIndex >= VSTItemList.Count)
        {
            return;
        }

        // Store eye states before swap
        var sourceEyeState = VSTItemList[sourceIndex].IsShowEye;
        var targetEyeState = VSTItemList[targetIndex].IsShowEye;

        // Hide both editors to prevent visual issues during swap
        VSTItemList[sourceIndex].IsShowEye = false;
        VSTItemList[targetIndex].IsShowEye = false;

        // Swap the items in our collection
        var sourceItem = VSTItemList[sourceIndex];
        VSTItemList[sourceIndex] = VSTItemList[targetIndex];
        VSTItemList[targetIndex] = sourceItem;

        // Update view IDs to match new positions
        VSTItemList[sourceIndex].SetViewId(sourceIndex + 2);
        VSTItemList[targetIndex].SetViewId(targetIndex + 2);

        // Preserve the eye button states - keep them as they were before swap
        VSTItemList[sourceIndex].IsShowEye = targetEyeState;  // Swap eye states
        VSTItemList[targetIndex].IsShowEye = sourceEyeState;  // Swap eye states

        // Notify about collection change to refresh UI
        OnPropertyChanged(nameof(VSTItemList));

        RefreshVSTDropdowns(false);

        // Update UI for "all" eye state based on individual eye buttons
        CheckAllHideEditor();
    }

    internal void CheckAllHideEditor()
    {
        // During preset restoration the "all" state is left untouched. EndPresetRestoration sets
        // it once at the end.
        if (_isPresetRestoration)
        {
            // During restoration, skip this check entirely
            return;
        }

        // Update the eye button state based on individual states
        UpdateAllEyeState();
    }


    /// <summary>
    /// Updates only the "All" eye button state based on individual item states
    /// without changing any actual eye states or editor visibility
    /// 
    /// Checks all VST slots, Monitor1, and Monitor2 to determine if ANY are visible
    /// </summary>
    private void UpdateAllEyeState()
    {
        if (_isPresetRestoration)
        {
            // During restoration, completely skip this check to prevent interference
            return;
        }

        // This method should ONLY update the global "all" button state based on
        // individual button states, but should NOT change any individual eye states
        // or trigger any editor visibility changes
        try
        {
            // Check all rack VST items - consider them "on" if ANY are visible
            bool anyRackItemsVisible = VSTItemList.Any(item => item != null && item.IsShowEye);

            // Check monitors too
            bool anyMonitorVisible = (Monitor1VST != null && Monitor1VST.IsShowEye) ||
                                     (Monitor2VST != null && Monitor2VST.IsShowEye);

            // Combined visibility - "all" is checked if ANY item or monitor is checked
            bool finalAllState = anyRackItemsVisible || anyMonitorVisible;

            // Update the "all" button state without triggering the ShowAllVST3Editors command
            if (this.IsShowAllEye != finalAllState)
            {
                this.IsShowAllEye = finalAllState;
            }
        }
        catch (Exception ex)
        {
            Utils.LogWrite(LogEventType.Error, $"Error updating eye state: {ex.Message}");
        }
    }

    private void RunVstScan(ScanParam scanParam, ScanVstDialog scanDialog)
    {
        var files = scanParam.Files;
        int fileCount = files.Count;
        // The counter is reset per scan because the output handler below only increments it.
        currentScan = 0;

        try
        {
            var strExeFilePath = @"Engine\Windows\ScanVST";
            if (Utils.IsMacOS())
            {
                strExeFilePath = @"Engine/OSX/ScanVST";

                // convert/made app has execuble flag
                var execuableFile = Path.Combine(Utils.GetAppLocalPath(), strExeFilePath);

                var chmodProcess = new Process();
                chmodProcess.StartInfo.FileName = "/bin/chmod";
                chmodProcess.StartInfo.ArgumentList.Add("+x");
                chmodProcess.StartInfo.ArgumentList.Add(execuableFile);
                // On macOS the scanner must carry the executable bit before it can be launched.
                // WaitForExit makes sure chmod has finished before the scan process starts.
                chmodProcess.Start();
                chmodProcess.WaitForExit();
            }

            // Create HashSet for skip patterns
            var skipPatterns = new HashSet<string>();
            if (elvezoOptions.Instance.PluginScanOption?.VSTBlackList != null) {
                foreach (var item in elvezoOptions.Instance.PluginScanOption.VSTBlackList) {
                    skipPatterns.Add(item);
                }
            }
            
            // add plugins from preferences
            if (elvezoOptions.Instance.ProcessOption?.VSTHidden != null) {
                foreach (var item in elvezoOptions.Instance.ProcessOption.VSTHidden) {
                    // Add .vst3 extension if missing
                    string patternItem = item.EndsWith(".vst3", StringComparison.OrdinalIgnoreCase) ? item : item + ".vst3";
                    skipPatterns.Add(patternItem);
                }
            }
            
            // Add internal blacklisted items (already with .vst3)
            foreach (var item in internalBlackList) {
                string patternItem = item.EndsWith(".vst3", StringComparison.OrdinalIgnoreCase) ? item : item + ".vst3";
                skipPatterns.Add(patternItem);
            }
            
            // Create process start info: the scanner lies beside the app, whatever the working folder
            var info = new ProcessStartInfo(Path.Combine(Utils.GetAppLocalPath(), strExeFilePath));
            info.CreateNoWindow = true;
            info.WindowStyle = ProcessWindowStyle.Hidden;
            info.ErrorDialog = false;
            info.UseShellExecute = false;
            info.RedirectStandardError = true;
            info.RedirectStandardOutput = true;
            info.Verb = "runas"; // Request elevation if needed
            
            // For debugging purposes
            string cmdArgs = "";
            // ArgumentList passes each pattern as a separate argument, so names with spaces stay
            // intact. cmdArgs is built only for the log line below and is not what the process
            // receives.
            foreach (var item in skipPatterns) {
                cmdArgs += " --skipfile " + item;
                info.ArgumentList.Add("--skipfile");
                info.ArgumentList.Add(item);
            }
            
            Utils.DeepLogWrite("RunVstScan Command: " + strExeFilePath + " " + cmdArgs);
            
            // Create process
            process?.Dispose();
            process = new Process();
            process.StartInfo = info;
            // This is needed for the process to raise events. Output is parsed line by line in the
            // handler below.
            process.EnableRaisingEvents = true;
            
            // Event handler for output data
            process.OutputDataReceived += (sender, e) => {
                if (e.Data != null) {
                    // Output lines shorter than 8 characters are ignored. Only lines with at least
                    // three tab-separated fields count as one scanned file and advance the
                    // progress.
                    if (e.Data.Length >= 8) {
                        // Split the output data - it contains path/filename/result
                        string[] items = e.Data.Split('\t');
                        if (items.Length > 2) {
                            string filePath = items[0];

                            // Increment the current processed file
                            currentScan++;

                            // Calculate percentage complete
                            double percentComplete = ((double)currentScan / fileCount) * 100;

                            // Update progress dialog
                            string status = $"Scanning: {Path.GetFileNameWithoutExtension(filePath)}";
                            scanDialog.UpdateProgress(percentComplete, status);
                        }
                    }
                }
            };
            
            // Event handler for error data
            process.ErrorDataReceived += (sender, e) => {
                if (e.Data != null) {
                    Utils.LogWrite(LogEventType.Error, "Scanner error: " + e.Data);
                }
            };
            
            // Start process and begin reading streams
            if (process.Start()) {
                // Asynchronous reads can only start after Start succeeds. Both streams are drained
                // so the scanner cannot block on a full pipe before WaitForExit returns.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                
                // Wait for process to exit
                process.WaitForExit();
                
                // Update final state
                Dispatcher.UIThread.InvokeAsync(() => {
                    scanDialog.UpdateProgress(100, "Finalizing scan results...");
                });

                // add/update known vst plugin list
                elvezoOptions.Instance.PluginScanOption = elvezoOptions.Instance.Open(typeof(PluginScanOption)) as PluginScanOption;

                // add file but check exist from database
                foreach (var item in elvezoOptions.Instance.PluginScanOption.VSTPlugins)
                {
                    string result = "";

                    // get modification date
                    var stringDateModified = File.GetLastWriteTime(item);

                    // parse name from full path
                    var nameOnly = Path.GetFileNameWithoutExtension(item);

                    // check if plugin known
                    if (!VSTPlugins.Keys.Contains(nameOnly))
                    {
                        // parse: get name and full path then send it
                        var connectionString = nameOnly + "\t" + result + "\t" + item +
                                               "\t" + stringDateModified.ToString();
                        // add connection to list
                        VSTPlugin vst = new VSTPlugin();
                        vst.ConnectionString = connectionString;
                        VSTPlugins.Add(nameOnly, vst);
                    }
                }

                // for incrementalscan order doesnt make sens

                if (scanParam.IsFullRescan)
                {
                    // A full rescan rebuilds the whole list. An incremental one passes only the
                    // VSTs named in the scan parameter.
                    FillVSTPlugins();
                }
                else
                {
                    FillVSTPlugins(scanParam.VSTList);
                }

                Utils.DeepLogWrite("VST3 SCAN COMPLETED >>>>>>>>>>>>>>>>>>>");

                // Update the progress dialog to show completion
                Dispatcher.UIThread.InvokeAsync(() => {
                    // Explicitly call completion method first
                    scanDialog.Complete();

                    // Then reinitialize the plugins list
                    InitializePluginsList();

                    // Update blacklisted plugins list
                    SetProperty(ref _blacklistedPlugins, elvezoOptions.Instance.PluginScanOption.VSTBlackList, nameof(BlacklistedPlugins));

                    // Obviously is finshed
                    Utils.SetMark("VST3 Plugin Scan Completed");
                });
            }
        }
        catch (Exception ex) {
            Utils.LogWrite(LogEventType.Error, "VST scan error: " + ex.Message);
            // A scanner that failed (or never started) leaves no process for Cancel to stop.
            process = null;
            // The exception is captured by the lambda, so its message is still available when the
            // dispatcher runs the update later.
            Dispatcher.UIThread.InvokeAsync(() => {
                scanDialog.UpdateProgress(0, "Error: " + ex.Message);
                Utils.ShowInfoMessage(LogEventType.Error, "VST3 Scan Error", ex.Message);
            });
        }
    }

}
