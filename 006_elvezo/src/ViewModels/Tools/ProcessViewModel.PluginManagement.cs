using ReactiveUI;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reactive.Concurrency;
using System.Threading;
using Avalonia;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Dock.Model.Core;
using Dock.Model.Mvvm.Controls;
using FluentAvalonia.UI.Controls;
using elvezo.Helper;
using elvezo.Models;
using elvezo.Models.Options;
using elvezo.Models.Tools;
using Timer = System.Threading.Timer;

namespace elvezo.ViewModels.Tools
{
    public partial class ProcessViewModel : Tool
    {
        #region Private Methods

        #region VST Management

        /// <summary>
        /// Safely sets dropdown selection with fallback for missing plugins
        /// </summary>
        private void SetDropdownSelectionSafely(VSTItemViewModel vstItem, string pluginName, object slotIdentifier)
        {
            // Adding the placeholder before the lookup means the search below can fail only if the
            // add itself threw, because the add is caught and logged inside
            // AddMissingPluginToDropdown.
            try
            {
                // First, ensure the plugin exists in the whitelist
                AddMissingPluginToDropdown(vstItem, pluginName, slotIdentifier);

                // Now try to find the plugin
                var foundPlugin = vstItem.VSTWhitelist.FirstOrDefault(p =>
                    p.Name.Equals(pluginName, StringComparison.OrdinalIgnoreCase));

                if (foundPlugin != null)
                {
                    vstItem.SelectedVST = foundPlugin;

                    if (foundPlugin.IsMissing)
                    {
                        // Only a missing entry is logged here; a plugin found by the scan is
                        // selected silently.
                        Utils.LogWrite(LogEventType.Warning,
                            $"Slot {slotIdentifier}: Set dropdown to MISSING plugin: {foundPlugin.DisplayName}");
                    }
                }
                else
                {
                    // This branch is reached only when AddMissingPluginToDropdown failed and
                    // swallowed its exception, so no entry named pluginName exists.
                    Utils.LogWrite(LogEventType.Error,
                        $"Slot {slotIdentifier}: Could not find plugin '{pluginName}' in whitelist after adding");
                }
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error,
                    $"Error setting dropdown selection for slot {slotIdentifier}: {ex.Message}");
            }
        }

        /// <summary>
        /// Adds missing plugin to dropdown lists
        /// </summary>
        private void AddMissingPluginToDropdown(VSTItemViewModel vstItem, string pluginName, object slotIdentifier)
        {
            try
            {
                // Check if plugin already exists in whitelist
                var existingPlugin = vstItem.VSTWhitelist.FirstOrDefault(p =>
                    p.Name.Equals(pluginName, StringComparison.OrdinalIgnoreCase));

                // Names are compared case-insensitively, so a scanned plugin whose name differs
                // only in case counts as present and no missing entry is added.
                if (existingPlugin == null)
                {
                    // Only add if this exact missing plugin doesn't already exist
                    var existingMissingEntry = vstItem.VSTWhitelist.FirstOrDefault(p =>
                        p.Name.Equals(pluginName, StringComparison.OrdinalIgnoreCase) && p.IsMissing);

                    // Any entry that matches the inner search also matches the outer one, so this
                    // check always passes once the outer check has passed.
                    if (existingMissingEntry == null)
                    {
                        // Create a new missing plugin entry for the dropdown
                        var missingPlugin = new VSTWhiteListItemViewModel(pluginName, true);

                        // Add to this specific item's dropdown
                        vstItem.VSTWhitelist.Add(missingPlugin);

                        // The placeholder is added only to this slot's VSTWhitelist; other slots
                        // and monitors get their own entry when their selection is restored.
                        Utils.LogWrite(LogEventType.Warning,
                            $"Slot {slotIdentifier}: Plugin '{pluginName}' not found in scan list - added as missing entry");
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error,
                    $"Error adding missing plugin for slot {slotIdentifier}: {ex.Message}");
            }
        }

        /// <summary>
        /// Clears missing plugins from all dropdown lists
        /// </summary>
        private void ClearMissingPluginsFromDropdowns()
        {
            // Each of the three sections (rack slots, Monitor1, Monitor2) follows the same order:
            // remove missing entries, rebuild FilterVSTWhitelist, restore the selection, then drop
            // a selection that is still missing.
            try
            {
                Utils.LogWrite(LogEventType.Debug, "Clearing missing plugins from all dropdowns");

                int totalRemoved = 0;

                // Clear from all VST items in the rack
                foreach (var vstItem in VSTItemList)
                {
                    // Slots with a null item or a null whitelist are skipped and removed from
                    // nothing.
                    if (vstItem?.VSTWhitelist != null)
                    {
                        // Find and remove missing plugins
                        var missingPlugins = vstItem.VSTWhitelist.Where(p => p.IsMissing).ToList();

                        if (missingPlugins.Count > 0)
                        {
                            Utils.LogWrite(LogEventType.Debug,
                                $"Clearing {missingPlugins.Count} missing plugins from rack slot {vstItem.ItemId}");
                        }

                        foreach (var missingPlugin in missingPlugins)
                        {
                            vstItem.VSTWhitelist.Remove(missingPlugin);
                            totalRemoved++;
                        }

                        // Store current selection before refreshing FilterVSTWhitelist
                        var currentSelection = vstItem.SelectedVST;

                        // Refresh the filtered list
                        vstItem.FilterVSTWhitelist =
                            new ObservableCollection<VSTWhiteListItemViewModel>(vstItem.VSTWhitelist.ToArray());

                        // Restore selection if it's still valid (and not missing)
                        if (currentSelection != null && !currentSelection.IsMissing)
                        {
                            // Unlike the case-insensitive lookups above, this match is exact and
                            // case-sensitive, so a name differing only in case does not restore
                            // the selection.
                            var validPlugin = vstItem.VSTWhitelist.FirstOrDefault(x => x.Name == currentSelection.Name);
                            if (validPlugin != null)
                            {
                                Utils.DeepLogWrite($"Preserving selection for slot {vstItem.ItemId}: {validPlugin.Name}");
                                vstItem.SelectedVST = validPlugin;
                            }
                        }

                        // Clear selection if it was missing
                        if (vstItem.SelectedVST?.IsMissing == true)
                        {
                            Utils.LogWrite(LogEventType.Debug,
                                $"Clearing missing plugin selection from rack slot {vstItem.ItemId}");
                            vstItem.SelectedVST = null;
                        }
                    }
                }

                // Clear from Monitor1VST
                if (Monitor1VST?.VSTWhitelist != null)
                {
                    // The monitor slot repeats the rack-slot sequence. The counts from all three
                    // sections add up in totalRemoved. For example, 2 missing entries in the rack
                    // plus 1 in Monitor1 logs 3.
                    var missingPlugins = Monitor1VST.VSTWhitelist.Where(p => p.IsMissing).ToList();
                    if (missingPlugins.Count > 0)
                    {
                        Utils.LogWrite(LogEventType.Debug, $"Clearing {missingPlugins.Count} missing plugins from Monitor1");
                    }

                    foreach (var missingPlugin in missingPlugins)
                    {
                        Monitor1VST.VSTWhitelist.Remove(missingPlugin);
                        totalRemoved++;
                    }

                    // Store current selection before refreshing FilterVSTWhitelist
                    var currentSelection = Monitor1VST.SelectedVST;

                    // Refresh the filtered list
                    Monitor1VST.FilterVSTWhitelist =
                        new ObservableCollection<VSTWhiteListItemViewModel>(Monitor1VST.VSTWhitelist.ToArray());

                    // Restore selection if it's still valid (and not missing)
                    if (currentSelection != null && !currentSelection.IsMissing)
                    {
                        var validPlugin = Monitor1VST.VSTWhitelist.FirstOrDefault(x => x.Name == currentSelection.Name);
                        if (validPlugin != null)
                        {
                            Utils.DeepLogWrite("Preserving Monitor1 selection: " + validPlugin.Name);
                            Monitor1VST.SelectedVST = validPlugin;
                        }
                    }

                    // Clear selection if it was missing
                    if (Monitor1VST.SelectedVST?.IsMissing == true)
                    {
                        Utils.LogWrite(LogEventType.Debug, "Clearing missing plugin selection from Monitor1");
                        Monitor1VST.SelectedVST = null;
                    }
                }

                // Clear from Monitor2VST  
                if (Monitor2VST?.VSTWhitelist != null)
                {
                    var missingPlugins = Monitor2VST.VSTWhitelist.Where(p => p.IsMissing).ToList();
                    if (missingPlugins.Count > 0)
                    {
                        Utils.LogWrite(LogEventType.Debug, $"Clearing {missingPlugins.Count} missing plugins from Monitor2");
                    }

                    foreach (var missingPlugin in missingPlugins)
                    {
                        Monitor2VST.VSTWhitelist.Remove(missingPlugin);
                        totalRemoved++;
                    }

                    // Store current selection before refreshing FilterVSTWhitelist
                    var currentSelection = Monitor2VST.SelectedVST;

                    // Refresh the filtered list
                    Monitor2VST.FilterVSTWhitelist =
                        new ObservableCollection<VSTWhiteListItemViewModel>(Monitor2VST.VSTWhitelist.ToArray());

                    // Restore selection if it's still valid (and not missing)
                    if (currentSelection != null && !currentSelection.IsMissing)
                    {
                        var validPlugin = Monitor2VST.VSTWhitelist.FirstOrDefault(x => x.Name == currentSelection.Name);
                        if (validPlugin != null)
                        {
                            Utils.DeepLogWrite("Preserving Monitor2 selection: " + validPlugin.Name);
                            Monitor2VST.SelectedVST = validPlugin;
                        }
                    }

                    // Clear selection if it was missing
                    if (Monitor2VST.SelectedVST?.IsMissing == true)
                    {
                        Utils.LogWrite(LogEventType.Debug, "Clearing missing plugin selection from Monitor2");
                        Monitor2VST.SelectedVST = null;
                    }
                }

                Utils.LogWrite(LogEventType.Debug, $"Completed clearing {totalRemoved} missing plugins from dropdowns");
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "Error clearing missing plugins from dropdowns: " + ex.Message);
            }
        }

        #endregion VST Management

        #region Plugin Visibility Management

        /// <summary>
        /// Toggles plugin visibility in dropdown lists separately from blacklist functionality.
        /// This controls whether plugins can be selected in VST racks and preset lists.
        /// </summary>
        /// <param name="plugin">VSTPluginViewModel to toggle visibility for</param>
        private void TogglePluginVisibility(VSTPluginViewModel plugin)
        {
            try
            {
                // A null plugin returns before anything is read or saved, so the hidden list and
                // the dropdowns stay as they are.
                if (plugin == null)
                {
                    return;
                }

                // Ensure VSTHidden list exists
                if (elvezoOptions.Instance.ProcessOption == null)
                {
                    // Open is called only when ProcessOption has not been loaded yet. If Open
                    // returns some other type, the cast yields null and the next line throws,
                    // which the catch below logs.
                    elvezoOptions.Instance.ProcessOption = 
                        elvezoOptions.Instance.Open(typeof(ProcessOption)) as ProcessOption;
                }

                if (elvezoOptions.Instance.ProcessOption.VSTHidden == null)
                {
                    elvezoOptions.Instance.ProcessOption.VSTHidden = new List<string>();
                }

                if (plugin.IsVisible)
                {
                    // Plugin is visible - remove from hidden list if it exists
                    if (elvezoOptions.Instance.ProcessOption.VSTHidden.Contains(plugin.Name))
                    {
                        // Contains comes before Remove and Add so that VSTHidden holds each name
                        // at most once. Matching is exact and case-sensitive on plugin.Name.
                        elvezoOptions.Instance.ProcessOption.VSTHidden.Remove(plugin.Name);
                    }
                    
                    // Mark that we need a scan to pick up this re-enabled plugin
                    _needsScanAfterPluginEnabled = true;
                }
                else
                {
                    // Plugin is hidden - add to hidden list if not already there
                    if (!elvezoOptions.Instance.ProcessOption.VSTHidden.Contains(plugin.Name))
                    {
                        elvezoOptions.Instance.ProcessOption.VSTHidden.Add(plugin.Name);
                    }
                }

                // Save the option
                SaveProcessOptionWithCooldown();

                // Update local cache
                HiddenPlugins = new List<string>(elvezoOptions.Instance.ProcessOption.VSTHidden);

                // The state is saved before the local HiddenPlugins copy is rebuilt. The copy is a
                // new list, so later edits to VSTHidden do not reach it.
                string action = plugin.IsVisible ? "showing" : "hiding";
                Utils.LogWrite(LogEventType.Debug, $"{action} plugin '{plugin.Name}' in dropdown lists");
                
                // Refresh VST dropdowns without triggering a scan
                RefreshVSTDropdowns(false);
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "Error toggling plugin visibility: " + ex.Message);
            }
        }

        #endregion Plugin Visibility Management

        #region Plugin Blacklist Management

        public void RemovePluginFromBlacklist(string pluginPath)
        {
            // A null or empty path returns without logging or saving.
            if (string.IsNullOrEmpty(pluginPath)) return;

            try
            {
                Utils.LogWrite(LogEventType.Debug, $"Attempting to remove plugin from blacklist: '{pluginPath}'");

                // Remove from options
                if (elvezoOptions.Instance.PluginScanOption == null)
                {
                    elvezoOptions.Instance.PluginScanOption =
                        elvezoOptions.Instance.Open(typeof(PluginScanOption)) as PluginScanOption;
                }

                // Try to remove any blacklist entry that matches this plugin
                bool removed = false;
                // Both the full path and the bare file name are tried. An entry stored under
                // another folder, or stored as a bare name, still matches by name.
                string pluginName = Path.GetFileNameWithoutExtension(pluginPath);

                // First try exact path match
                if (elvezoOptions.Instance.PluginScanOption.VSTBlackList.Contains(pluginPath))
                {
                    // After an exact-path entry is removed, the file-name pass below can still
                    // remove more entries that share the name. For example, with "C:\a\X.dll" and
                    // "D:\b\x.dll" in the list, removing "C:\a\X.dll" clears both.
                    elvezoOptions.Instance.PluginScanOption.VSTBlackList.Remove(pluginPath);
                    removed = true;
                    Utils.LogWrite(LogEventType.Debug, $"Removed by full path: '{pluginPath}'");
                }

                // Then try filename match
                var entriesToRemove = elvezoOptions.Instance.PluginScanOption.VSTBlackList
                    .Where(p => Path.GetFileNameWithoutExtension(p).Equals(pluginName, StringComparison.OrdinalIgnoreCase))
                    .ToList();

                // entriesToRemove is a ToList snapshot, so removing from VSTBlackList inside this
                // loop is allowed.
                foreach (var entry in entriesToRemove)
                {
                    elvezoOptions.Instance.PluginScanOption.VSTBlackList.Remove(entry);
                    removed = true;
                    Utils.LogWrite(LogEventType.Debug, $"Removed by filename match: '{entry}'");
                }

                // Update UI
                if (removed)
                {
                    // Save and update UI
                    elvezoOptions.Instance.Save(elvezoOptions.Instance.PluginScanOption);
                    Utils.LogWrite(LogEventType.Debug, "Blacklist changes saved to disk");

                    // Update checkbox state in the main plugin list
                    foreach (var plugin in VSTPluginsList)
                    {
                        // Only the first plugin in VSTPluginsList with a matching name is
                        // re-enabled, because of the break below.
                        if (plugin.Name.Equals(pluginName, StringComparison.OrdinalIgnoreCase))
                        {
                            plugin.IsEnabled = true;
                            plugin.FontStyle = FontStyle.Normal;
                            plugin.TextOpacity = 1.0;
                            Utils.LogWrite(LogEventType.Debug, $"Re-enabled plugin in main list: '{plugin.Name}'");
                            break;
                        }
                    }

                    // Refresh blacklist viewmodels
                    SetProperty(ref _blacklistedPlugins, new List<string>(elvezoOptions.Instance.PluginScanOption.VSTBlackList));
                    UpdateBlacklistViewModels();

                    Utils.LogWrite(LogEventType.Debug, $"Successfully removed plugin '{pluginName}' from blacklist");

                    // Show success message to user
                    Utils.ShowMessage(LogEventType.Information,
                        "Plugin Removed from Blacklist",
                        $"'{pluginName}' has been removed from the blacklist and will be included again in the next scan.");
                }
                else
                {
                    Utils.LogWrite(LogEventType.Warning, $"Plugin '{pluginPath}' was not found in blacklist");
                }
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "Error removing plugin from blacklist: " + ex.Message);
            }
        }

        /// <summary>
        /// Refreshes the local blacklist cache from the options
        /// </summary>
        public void RefreshBlacklistedPluginsList()
        {
            // The field holds a reference to the options list itself, not a copy. Later edits to
            // VSTBlackList show up here without another refresh.
            SetProperty(ref _blacklistedPlugins, elvezoOptions.Instance.PluginScanOption.VSTBlackList);
        }

        #endregion Plugin Blacklist Management

        #region elvezoEDIT MODE

        /// <summary>
        /// Handles changes to the Edit mode setting
        /// </summary>
        private async void OnEditModeChanged()
        {
            // This is async void, so an exception thrown after the await is not caught by any
            // caller.
            Utils.DeepLogWrite($"Edit mode changed to: {IsEditModeEnabled}");

            if (IsEditModeEnabled)
            {
                // First show confirmation dialog before clearing anything
                bool hasVSTs = !Utils.IsVSTEmpty(true);

                if (hasVSTs)
                {
                    // We need to temporarily hide windows first
                    bool wasShowingAllEye = IsShowAllEye;

                    Utils.DeepLogWrite("Temporarily hiding all VST plugin windows before showing confirmation dialog");

                    // OnShowAllVST(null) acts as a toggle: one call here hides the plugin windows,
                    // and a second call on cancel shows them again. Both calls depend on the
                    // IsShowAllEye state captured above.
                    if (IsShowAllEye)
                    {
                        // Hide VST windows
                        OnShowAllVST(null);
                    }

                    // Now show the dialog
                    var result = await Utils.ShowQuestion(
                        "Clear VST Rack?",
                        "Enabling Edit mode will clear all currently loaded VST plugins from the rack.\n\nDo you want to continue?",
                        false);

                    // Any answer other than Primary counts as a cancel, including a dialog that is
                    // closed without choosing.
                    if (result != ContentDialogResult.Primary)
                    {
                        Utils.DeepLogWrite(
                            "Edit mode activation cancelled by user - restoring original plugin visibility");

                        // Restore windows if needed
                        if (wasShowingAllEye)
                        {
                            OnShowAllVST(null);
                        }

                        // Reset the toggle back to OFF state
                        _isEditModeEnabled = false;
                        OnPropertyChanged(nameof(IsEditModeEnabled));
                        UpdatePluginCheckboxEnabledStates();
                        UpdateExistingPluginCommands();

                        return;
                    }
                }

                // Continue with edit mode activation after confirmation
                Utils.DeepLogWrite("Edit mode ON - clearing VST rack");

                // Clear all VSTs from the rack and ensure bypass is off
                foreach (var vstItem in VSTItemList)
                {
                    // The rack is cleared only after the user has confirmed, or when it was
                    // already empty. Bypass is turned off for every non-null slot.
                    if (vstItem != null)
                    {
                        vstItem.OnNoEffect();
                        vstItem.chkBypassVSTActive = false;
                    }
                }

                // Mark with flag and load when window becomes available
                _needsDefaultPresetLoad = true;
            }
            else
            {
                // When edit mode is turned OFF
                Utils.DeepLogWrite("Edit mode OFF - ensuring clean slate");
            }

            // Update all plugin states based on edit mode
            UpdatePluginCheckboxEnabledStates();

            // Update commands for existing plugins
            UpdateExistingPluginCommands();
        }

        /// <summary>
        /// Updates plugin checkbox states based on edit mode
        /// </summary>
        private void UpdatePluginCheckboxEnabledStates()
        {
            // Log the current state for debugging
            Utils.DeepLogWrite("Plugin checkbox editing is now: " + (IsEditModeEnabled ? "ENABLED" : "DISABLED"));
        }

        /// <summary>
        /// Updates commands for existing plugins based on edit mode change
        /// </summary>
        private void UpdateExistingPluginCommands()
        {
            // Update all existing plugins to use the new command implementation
            foreach (var plugin in VSTPluginsList)
            {
                // Create commands using WhenAnyValue to check IsEditModeEnabled
                (plugin.TogglePluginCommand as IDisposable)?.Dispose();
                plugin.TogglePluginCommand = ReactiveCommand.Create(
                    () => this.TogglePluginBlacklist(plugin),
                    this.WhenAnyValue(x => x.IsEditModeEnabled));
            }

            // Each command is rebuilt with a new ReactiveCommand on every edit-mode change. Its
            // CanExecute follows IsEditModeEnabled through WhenAnyValue.
            Utils.DeepLogWrite(
                $"Updated {VSTPluginsList.Count} plugin commands for edit mode: {IsEditModeEnabled}");
        }

        /// <summary>
        /// SMART EDIT MODE: Applies smart edit mode based on post-scan VST state
        /// Called after VST scan completion to ensure decision is based on actual rack contents
        /// </summary>
        private void ApplySmartEditModeAfterScan()
        {
            try
            {
                Utils.DeepLogWrite("Applying smart edit mode after VST scan completion");

                // Check if we're on the Plugins tab (SelectedMainTabIndex == 1 means Plugins tab)
                if (SelectedMainTabIndex == 1)
                {
                    Utils.DeepLogWrite("On Plugins tab after scan - checking if rack is empty for smart edit mode");

                    // Check if VST rack is empty using POST-SCAN state
                    bool isRackEmpty = Utils.IsVSTEmpty(false);

                    Utils.DeepLogWrite($"Smart Edit Mode (post-scan): Rack is empty = {isRackEmpty}");

                    if (isRackEmpty)
                    {
                        // Rack is empty - enable edit mode (now based on actual VST state)
                        Utils.DeepLogWrite(
                            "Smart Edit Mode (post-scan): Rack is empty - automatically enabling edit mode");
                        // Assigning the property goes through its setter. With an empty rack,
                        // OnEditModeChanged skips the confirmation dialog.
                        IsEditModeEnabled = true;
                    }
                    else
                    {
                        // Rack has plugins - keep edit mode disabled for safety
                        Utils.DeepLogWrite(
                            "Smart Edit Mode (post-scan): Rack has plugins - keeping edit mode disabled for safety");
                        // A rack that holds plugins always forces edit mode off after a scan, even
                        // if the user had turned it on.
                        IsEditModeEnabled = false;
                    }
                }
                else
                {
                    Utils.DeepLogWrite(
                        $"Not on Plugins tab (current tab: {SelectedMainTabIndex}) - skipping smart edit mode");
                }
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "Error applying smart edit mode after scan: " + ex.Message);
            }
        }

        #endregion elvezoEDIT MODE

        #endregion Private Methods

        #region Plugin Management

        /// <summary>
        /// Handles when a plugin checkbox state changes to add/remove it from the blacklist
        /// </summary>
        /// <param name="plugin">VSTPluginViewModel that was toggled</param>
        private void TogglePluginBlacklist(VSTPluginViewModel plugin)
        {
            try
            {
                // A null plugin returns early, and the All checkbox state is not recalculated.
                if (plugin == null)
                {
                    return;
                }

                // Only allow checkbox interaction when Edit mode is enabled
                if (!IsEditModeEnabled)
                {
                    Utils.DeepLogWrite("Plugin checkbox toggle ignored - Edit mode is disabled");
                    return;
                }

                // Apply formatting to the plugin that was toggled
                plugin.FontStyle = plugin.IsEnabled ? FontStyle.Normal : FontStyle.Italic;
                // A disabled plugin is shown in italics at half opacity, and an enabled one in
                // normal style at full opacity.
                plugin.TextOpacity = plugin.IsEnabled ? 1.0 : 0.5;

                Utils.DeepLogWrite("Plugin checkbox changed in Edit mode: " + plugin.Name + " -> " +
                                   (plugin.IsEnabled ? "enabled" : "disabled"));

                // Use the visibility toggle method instead of blacklist method
                UpdatePluginVisibility(plugin, plugin.IsEnabled);

                Utils.DeepLogWrite("VST dropdown refresh deferred until Rack tab switch");

                // Update the All checkbox state after changing an item
                UpdateAllPluginsCheckboxState();
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "Error toggling plugin visibility: " + ex.Message);
            }
        }

        #endregion Plugin Management
    }
}
