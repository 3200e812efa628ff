/*
 * Keeps each slot's plugin dropdown in step with saved plugin names, the hidden list and the scan
 * blacklist, and runs the edit-mode workflow for the plugin list. A saved name that has no
 * dropdown entry gets a placeholder entry, which is then selected. Placeholders are later stripped
 * from every rack slot and from both monitor slots, and any non-placeholder selection is restored
 * by name. Blacklist removal matches entries by full path and by file name, then saves the scan
 * options and refreshes the affected views. Turning edit mode on can clear the rack after a
 * confirmation, and every plugin toggle command is rebuilt so that it can run only while edit mode
 * is on.
 */
using Avalonia.Media;
using elvezo.Helper;
using elvezo.Models;
using elvezo.Models.Options;
using elvezo.Models.Tools;
using Dock.Model.Mvvm.Controls;
using FluentAvalonia.UI.Controls;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace elvezo.ViewModels.Tools;

public partial class ProcessViewModel : Tool
{
    /// <summary>
    /// The add step always runs before the lookup, so the lookup normally finds either a real entry
    /// or the new placeholder. Names match case-insensitively and the first match wins. Any
    /// exception is logged and not rethrown, so callers never see a failure here.
    /// </summary>
    private void SetDropdownSelectionSafely(VSTItemViewModel vstItem, string pluginName, object slotIdentifier)
    {
        try
        {
            // First, ensure the missing plugin exists in the dropdown list
            AddMissingPluginToDropdown(vstItem, pluginName, slotIdentifier);

            // Using FirstOrDefault to handle potential duplicates in the dropdown collection
            // This prevents the "Sequence contains more than one matching element" error
            var pluginItem = vstItem.VSTWhitelist.FirstOrDefault(p => p.Name.Equals(pluginName, StringComparison.OrdinalIgnoreCase));

            // A null result means the add step produced no matching entry, for example because it
            // failed and logged its own error.
            if (pluginItem != null)
            {
                vstItem.SelectedVST = pluginItem;
                // A placeholder entry is still selected; the warning only records that the slot
                // now points at a plugin the scan did not find.
                if (pluginItem.IsMissing)
                {
                    Utils.LogWrite(LogEventType.Warning, $"Slot {slotIdentifier}: Set dropdown to MISSING plugin: {pluginItem.DisplayName}");
                }
            }
            else
            {
                Utils.LogWrite(LogEventType.Error, $"Slot {slotIdentifier}: Could not find plugin '{pluginName}' in whitelist after adding");
            }
        }
        catch (Exception ex)
        {
            Utils.LogWrite(LogEventType.Error, $"Error setting dropdown selection for slot {slotIdentifier}: {ex.Message}");
        }
    }

    /// <summary>
    /// The placeholder is built from the name plus a true flag. It is appended to the whitelist
    /// only, and the filtered copy used by the dropdown is not rebuilt here. Errors are logged and
    /// swallowed, so SetDropdownSelectionSafely still goes on to its lookup.
    /// </summary>
    private void AddMissingPluginToDropdown(VSTItemViewModel vstItem, string pluginName, object slotIdentifier)
    {
        try
        {
            // Check for existing plugins before adding to prevent duplicates
            // This prevents the "Sequence contains more than one matching element" error
            var existingPlugin = vstItem.VSTWhitelist.FirstOrDefault(p => p.Name.Equals(pluginName, StringComparison.OrdinalIgnoreCase));
            var existingMissingPlugin = vstItem.VSTWhitelist.FirstOrDefault(p => p.Name.Equals(pluginName, StringComparison.OrdinalIgnoreCase) && p.IsMissing);

            // A placeholder is added only when no entry with that name exists, compared
            // case-insensitively. Repeated calls for the same slot and name therefore add at most
            // one entry.
            if (existingPlugin == null && existingMissingPlugin == null)
            {
                var missingPlugin = new VSTWhiteListItemViewModel(pluginName, true);
                vstItem.VSTWhitelist.Add(missingPlugin);
                Utils.LogWrite(LogEventType.Warning, $"Slot {slotIdentifier}: Plugin '{pluginName}' not found in scan list - added as missing entry");
            }
        }
        catch (Exception ex)
        {
            Utils.LogWrite(LogEventType.Error, $"Error adding missing plugin for slot {slotIdentifier}: {ex.Message}");
        }
    }

    /// <summary>
    /// Clear missing plugins from dropdown lists to ensure missing plugins don't persist after refresh
    /// </summary>
    private void ClearMissingPluginsFromDropdowns()
    {
        try
        {
            Utils.LogWrite(LogEventType.Information, $"Clearing missing plugins from all dropdowns");

            // Counts removals across all rack slots and both monitor slots, for the summary log at
            // the end.
            int clearedCount = 0;

            // Clear missing plugins from all rack slots
            foreach (var vstItem in VSTItemList)
            {
                // Null slots, and slots whose whitelist is null, are skipped without any change.
                if (vstItem?.VSTWhitelist != null)
                {
                    // ToList takes a snapshot of the matches, so the loop below can remove items
                    // from the whitelist without changing the sequence it is iterating.
                    var missingPluginsToRemove = vstItem.VSTWhitelist.Where(p => p.IsMissing).ToList();
                    if (missingPluginsToRemove.Count > 0)
                    {
                        Utils.LogWrite(LogEventType.Information, $"Clearing {missingPluginsToRemove.Count} missing plugins from rack slot {vstItem.ItemId}");
                    }

                    foreach (var missingPlugin in missingPluginsToRemove)
                    {
                        vstItem.VSTWhitelist.Remove(missingPlugin);
                        clearedCount++;
                    }

                    // The selection is read before the filtered list is replaced, so it can be
                    // matched again by name afterwards.
                    var currentSelection = vstItem.SelectedVST;

                    // The filtered list is rebuilt from the cleaned whitelist, so it no longer
                    // contains any placeholder entries.
                    vstItem.FilterVSTWhitelist = new ObservableCollection<VSTWhiteListItemViewModel>(vstItem.VSTWhitelist.ToArray());

                    if (currentSelection != null && !currentSelection.IsMissing)
                    {
                        // This name comparison uses == and is case-sensitive, unlike the
                        // case-insensitive lookups in the add path. The entry found in the
                        // whitelist is reassigned as the selection.
                        var preservedSelection = vstItem.VSTWhitelist.FirstOrDefault(x => x.Name == currentSelection.Name);
                        if (preservedSelection != null)
                        {
                            Utils.DeepLogWrite($"Preserving selection for slot {vstItem.ItemId}: {preservedSelection.Name}");
                            vstItem.SelectedVST = preservedSelection;
                        }
                    }

                    // This handles a slot whose selection was a placeholder. For example, if the
                    // slot had selected a placeholder "X", that entry was removed above and the
                    // restore step was skipped, so the selection is set to null here.
                    if (vstItem.SelectedVST?.IsMissing == true)
                    {
                        Utils.LogWrite(LogEventType.Information, $"Clearing missing plugin selection from rack slot {vstItem.ItemId}");
                        vstItem.SelectedVST = null;
                    }
                }
            }

            // Clear from Monitor1
            if (Monitor1VST?.VSTWhitelist != null)
            {
                // Monitor1 goes through the same sequence as each rack slot: remove placeholders,
                // rebuild the filtered list, restore the selection by name, then clear a leftover
                // placeholder selection.
                var missingPluginsToRemove = Monitor1VST.VSTWhitelist.Where(p => p.IsMissing).ToList();
                if (missingPluginsToRemove.Count > 0)
                {
                    Utils.LogWrite(LogEventType.Information, $"Clearing {missingPluginsToRemove.Count} missing plugins from Monitor1");
                }

                foreach (var missingPlugin in missingPluginsToRemove)
                {
                    Monitor1VST.VSTWhitelist.Remove(missingPlugin);
                    clearedCount++;
                }

                var currentSelection = Monitor1VST.SelectedVST;
                Monitor1VST.FilterVSTWhitelist = new ObservableCollection<VSTWhiteListItemViewModel>(Monitor1VST.VSTWhitelist.ToArray());

                if (currentSelection != null && !currentSelection.IsMissing)
                {
                    var preservedSelection = Monitor1VST.VSTWhitelist.FirstOrDefault(x => x.Name == currentSelection.Name);
                    if (preservedSelection != null)
                    {
                        Utils.DeepLogWrite($"Preserving Monitor1 selection: {preservedSelection.Name}");
                        Monitor1VST.SelectedVST = preservedSelection;
                    }
                }

                if (Monitor1VST.SelectedVST?.IsMissing == true)
                {
                    Utils.LogWrite(LogEventType.Information, $"Clearing missing plugin selection from Monitor1");
                    Monitor1VST.SelectedVST = null;
                }
            }

            // Clear from Monitor2
            if (Monitor2VST?.VSTWhitelist != null)
            {
                // Monitor2 repeats the same sequence as Monitor1.
                var missingPluginsToRemove = Monitor2VST.VSTWhitelist.Where(p => p.IsMissing).ToList();
                if (missingPluginsToRemove.Count > 0)
                {
                    Utils.LogWrite(LogEventType.Information, $"Clearing {missingPluginsToRemove.Count} missing plugins from Monitor2");
                }

                foreach (var missingPlugin in missingPluginsToRemove)
                {
                    Monitor2VST.VSTWhitelist.Remove(missingPlugin);
                    clearedCount++;
                }

                var currentSelection = Monitor2VST.SelectedVST;
                Monitor2VST.FilterVSTWhitelist = new ObservableCollection<VSTWhiteListItemViewModel>(Monitor2VST.VSTWhitelist.ToArray());

                if (currentSelection != null && !currentSelection.IsMissing)
                {
                    var preservedSelection = Monitor2VST.VSTWhitelist.FirstOrDefault(x => x.Name == currentSelection.Name);
                    if (preservedSelection != null)
                    {
                        Utils.DeepLogWrite($"Preserving Monitor2 selection: {preservedSelection.Name}");
                        Monitor2VST.SelectedVST = preservedSelection;
                    }
                }

                if (Monitor2VST.SelectedVST?.IsMissing == true)
                {
                    Utils.LogWrite(LogEventType.Information, $"Clearing missing plugin selection from Monitor2");
                    Monitor2VST.SelectedVST = null;
                }
            }

            // For example, two rack slots with one placeholder each plus one placeholder in
            // Monitor1 report 3.
            Utils.LogWrite(LogEventType.Information, $"Completed clearing {clearedCount} missing plugins from dropdowns");
        }
        catch (Exception ex)
        {
            // An exception stops the remaining slots from being processed, while slots already
            // handled keep their changes.
            Utils.LogWrite(LogEventType.Error, $"Error clearing missing plugins from dropdowns: {ex.Message}");
        }
    }

    /// <summary>
    /// IsVisible is read as the plugin's new state; this method does not flip it. The options and
    /// the hidden list are created on demand if they are null. Showing a plugin removes its name
    /// from the hidden list, and hiding it adds the name only if it is absent, so the list holds no
    /// duplicates.
    /// </summary>
    private void TogglePluginVisibility(VSTPluginViewModel plugin)
    {
        try
        {
            if (plugin == null)
                return;

            // Initialize ProcessOption if null
            if (elvezoOptions.Instance.ProcessOption == null)
                elvezoOptions.Instance.ProcessOption = elvezoOptions.Instance.Open(typeof(ProcessOption)) as ProcessOption;

            // Initialize hidden list if null
            if (elvezoOptions.Instance.ProcessOption.VSTHidden == null)
                elvezoOptions.Instance.ProcessOption.VSTHidden = new List<string>();

            // A shown plugin is taken out of the hidden list, if present.
            if (plugin.IsVisible)
            {
                // Plugin is being shown - remove from hidden list
                if (elvezoOptions.Instance.ProcessOption.VSTHidden.Contains(plugin.Name))
                {
                    elvezoOptions.Instance.ProcessOption.VSTHidden.Remove(plugin.Name);
                }
                // This flag is set on every show, even when the name was not in the hidden list.
                _needsScanAfterPluginEnabled = true;
            }
            else
            {
                // Plugin is being hidden - add to hidden list
                if (!elvezoOptions.Instance.ProcessOption.VSTHidden.Contains(plugin.Name))
                {
                    elvezoOptions.Instance.ProcessOption.VSTHidden.Add(plugin.Name);
                }
            }

            // Save changes
            SaveProcessOptionWithCooldown();

            // Update HiddenPlugins property
            HiddenPlugins = new List<string>(elvezoOptions.Instance.ProcessOption.VSTHidden);

            // Refresh VST dropdowns to reflect changes
            var action = plugin.IsVisible ? "showing" : "hiding";
            // HiddenPlugins was assigned a copy just above, so later edits to the options list do
            // not alter it.
            Utils.LogWrite(LogEventType.Information, $"{action} plugin '{plugin.Name}' in dropdown lists");
            // The dropdowns are rebuilt right away with false, unlike TogglePluginBlacklist, which
            // leaves the refresh for later.
            RefreshVSTDropdowns(false);
        }
        catch (Exception ex)
        {
            Utils.LogWrite(LogEventType.Error, $"Error toggling plugin visibility: {ex.Message}");
        }
    }

    /// <summary>
    /// Null or empty input returns before any work. Entries are removed in two passes: first by
    /// exact string, then by file name without extension, ignoring case. For example, "A/Foo.dll"
    /// removes that exact entry and also "B/foo.vst3".
    /// </summary>
    public void RemovePluginFromBlacklist(string pluginPath)
    {
        if (string.IsNullOrEmpty(pluginPath))
            return;

        try
        {
            Utils.LogWrite(LogEventType.Information, $"Attempting to remove plugin from blacklist: '{pluginPath}'");

            // Initialize PluginScanOption if needed
            if (elvezoOptions.Instance.PluginScanOption == null)
                elvezoOptions.Instance.PluginScanOption = elvezoOptions.Instance.Open(typeof(PluginScanOption)) as PluginScanOption;

            // This is set by either pass. Saving, re-enabling the plugin, refreshing the lists and
            // showing the message all happen only when it is true.
            bool modified = false;

            // Get just the filename without extension for comparison (do this once)
            string pluginName = System.IO.Path.GetFileNameWithoutExtension(pluginPath);

            // Try the original path first
            if (elvezoOptions.Instance.PluginScanOption.VSTBlackList.Contains(pluginPath))
            {
                elvezoOptions.Instance.PluginScanOption.VSTBlackList.Remove(pluginPath);
                modified = true;
                Utils.LogWrite(LogEventType.Information, $"Removed by full path: '{pluginPath}'");
            }

            // Try matching by filename without extension
            var itemsToRemove = elvezoOptions.Instance.PluginScanOption.VSTBlackList
                .Where(blacklistItem => System.IO.Path.GetFileNameWithoutExtension(blacklistItem)
                    .Equals(pluginName, StringComparison.OrdinalIgnoreCase))
                .ToList();

            // The snapshot taken by ToList allows removal inside this loop. An entry already
            // removed by the exact-path pass is no longer in the list, so it is not counted twice.
            foreach (var item in itemsToRemove)
            {
                elvezoOptions.Instance.PluginScanOption.VSTBlackList.Remove(item);
                modified = true;
                Utils.LogWrite(LogEventType.Information, $"Removed by filename match: '{item}'");
            }

            if (modified)
            {
                // Only the scan options are saved; other option groups are not written here.
                elvezoOptions.Instance.Save(elvezoOptions.Instance.PluginScanOption);
                Utils.LogWrite(LogEventType.Information, $"Blacklist changes saved to disk");

                // Re-check the plugin in the main list
                foreach (var vstPlugin in VSTPluginsList)
                {
                    // Because of the break, only the first plugin whose name matches is re-enabled
                    // and restyled to normal text at full opacity.
                    if (vstPlugin.Name.Equals(pluginName, StringComparison.OrdinalIgnoreCase))
                    {
                        vstPlugin.IsEnabled = true;
                        vstPlugin.FontStyle = FontStyle.Normal;
                        vstPlugin.TextOpacity = 1.0;
                        Utils.LogWrite(LogEventType.Information, $"Re-enabled plugin in main list: '{vstPlugin.Name}'");
                        break;
                    }
                }

                // Update the blacklisted plugins list
                this.SetProperty(ref _blacklistedPlugins, new List<string>(elvezoOptions.Instance.PluginScanOption.VSTBlackList));

                // Runs after the blacklisted list has been replaced with a copy of the saved
                // blacklist.
                UpdateBlacklistViewModels();

                Utils.LogWrite(LogEventType.Information, $"Successfully removed plugin '{pluginName}' from blacklist");

                // Show success message
                Utils.ShowMessage(LogEventType.Success, "Plugin Removed from Blacklist",
                    $"'{pluginName}' has been removed from the blacklist and will be included again in the next scan.");
            }
            else
            {
                // Nothing is saved and no view is updated when neither pass removed an entry.
                Utils.LogWrite(LogEventType.Warning, $"Plugin '{pluginPath}' was not found in blacklist");
            }
        }
        catch (Exception ex)
        {
            // Errors are logged only; the user sees no message.
            Utils.LogWrite(LogEventType.Error, $"Error removing plugin from blacklist: {ex.Message}");
        }
    }

    public void RefreshBlacklistedPluginsList()
    {
        // Unlike RemovePluginFromBlacklist, this stores the options list instance itself rather
        // than a copy, and it assumes PluginScanOption is already loaded.
        this.SetProperty(ref _blacklistedPlugins, elvezoOptions.Instance.PluginScanOption.VSTBlackList);
    }

    /// <summary>
    /// When edit mode is on and the rack holds plugins, this hides the plugin windows and asks the
    /// user. On cancel it restores the windows, turns edit mode back off and returns early. On
    /// confirmation, or when the rack is already empty, it clears every slot and marks the default
    /// preset for loading. Because the method is async void, exceptions are not caught here.
    /// </summary>
    private async void OnEditModeChanged()
    {
        Utils.DeepLogWrite($"Edit mode changed to: {IsEditModeEnabled}");

        if (IsEditModeEnabled)
        {
            // WILL CLEAR THE VST RACK - ASK USER FIRST
            if (!Utils.IsVSTEmpty(true)) // Only ask if rack has plugins
            {
                // Remembers whether the plugin windows were showing, so a cancel can restore that
                // state.
                bool wasShowingAllEye = IsShowAllEye;
                Utils.DeepLogWrite($"Temporarily hiding all VST plugin windows before showing confirmation dialog");

                if (IsShowAllEye)
                {
                    // When the windows had been showing, the same call is made again on cancel.
                    OnShowAllVST(null);
                }

                // Any result other than Primary, including closing the dialog, counts as cancel.
                var confirm = await Utils.ShowQuestion("Clear VST Rack?",
                    "Enabling Edit mode will clear all currently loaded VST plugins from the rack.\n\nDo you want to continue?");

                // Check user response and revert state if they cancel
                if (confirm != ContentDialogResult.Primary)
                {
                    // User said NO - revert edit mode to OFF and exit
                    Utils.DeepLogWrite($"Edit mode activation cancelled by user - restoring original plugin visibility");

                    // Restore plugin visibility if it was originally hidden
                    if (wasShowingAllEye)
                    {
                        OnShowAllVST(null); // Restore complete state
                    }

                    // Writes the backing field and raises the change notification directly instead
                    // of using the property setter. The checkbox state and the commands are then
                    // refreshed for the reverted mode.
                    _isEditModeEnabled = false;
                    this.OnPropertyChanged(nameof(IsEditModeEnabled));
                    UpdatePluginCheckboxEnabledStates();
                    UpdateExistingPluginCommands();
                    return; // EXIT - don't proceed with edit mode activation
                }
            }

            // Reached when the rack was already empty, with no question asked, or after the user
            // confirmed.
            Utils.DeepLogWrite($"Edit mode ON - clearing VST rack");

            // Clear all plugins from rack
            foreach (var item in VSTItemList)
            {
                // Null slots are skipped. Each cleared slot also has its bypass checkbox
                // unchecked.
                if (item != null)
                {
                    // Clear the plugin
                    item.OnNoEffect();

                    // Uncheck the Bypass checkbox
                    item.chkBypassVSTActive = false;
                }
            }

            // Mark that the default preset needs to be loaded
            _needsDefaultPresetLoad = true;
        }
        else
        {
            // Turning edit mode off only logs here; the commands below are still rebuilt for the
            // new mode.
            Utils.DeepLogWrite($"Edit mode OFF - ensuring clean slate");
        }

        UpdatePluginCheckboxEnabledStates();
        UpdateExistingPluginCommands();
    }

    /// <summary>
    /// Only logs the current mode. The commands' canExecute, set in UpdateExistingPluginCommands,
    /// is what actually gates the toggles.
    /// </summary>
    private void UpdatePluginCheckboxEnabledStates()
    {
        Utils.DeepLogWrite($"Plugin checkbox editing is now: {(IsEditModeEnabled ? "ENABLED" : "DISABLED")}");
    }

    /// <summary>
    /// The previous command is disposed before it is replaced. The new command's canExecute follows
    /// IsEditModeEnabled, so a plugin toggle can run only while edit mode is on.
    /// </summary>
    private void UpdateExistingPluginCommands()
    {
        for (int i = 0; i < VSTPluginsList.Count; i++)
        {
            // Copying to a local gives each lambda its own plugin, rather than the shared loop
            // index.
            var plugin = VSTPluginsList[i];
            (plugin.TogglePluginCommand as IDisposable)?.Dispose();
            plugin.TogglePluginCommand = ReactiveCommand.Create(
                () => TogglePluginBlacklist(plugin),
                this.WhenAnyValue(x => x.IsEditModeEnabled));
        }
        Utils.DeepLogWrite($"Updated {VSTPluginsList.Count} plugin commands for edit mode: {IsEditModeEnabled}");
    }

    /// <summary>
    /// Runs only when SelectedMainTabIndex is 1. An empty rack turns edit mode on, and a rack with
    /// plugins turns it off. Errors are logged and swallowed.
    /// </summary>
    private void ApplySmartEditModeAfterScan()
    {
        try
        {
            Utils.DeepLogWrite($"Applying smart edit mode after VST scan completion");

            // Only apply automatic edit mode if we're on the Plugins tab
            // AND the VST rack is empty
            if (SelectedMainTabIndex == 1)
            {
                Utils.DeepLogWrite($"On Plugins tab after scan - checking if rack is empty for smart edit mode");
                var isRackEmpty = Utils.IsVSTEmpty(false);

                Utils.DeepLogWrite($"Smart Edit Mode (post-scan): Rack is empty = {isRackEmpty}");

                if (isRackEmpty)
                {
                    Utils.DeepLogWrite($"Smart Edit Mode (post-scan): Rack is empty - automatically enabling edit mode");
                    IsEditModeEnabled = true;
                }
                else
                {
                    Utils.DeepLogWrite($"Smart Edit Mode (post-scan): Rack has plugins - keeping edit mode disabled for safety");
                    // A rack that holds plugins forces edit mode off, even if it was on before the
                    // scan.
                    IsEditModeEnabled = false;
                }
            }
            else
            {
                Utils.DeepLogWrite($"Not on Plugins tab (current tab: {SelectedMainTabIndex}) - skipping smart edit mode");
            }
        }
        catch (Exception ex)
        {
            Utils.LogWrite(LogEventType.Error, $"Error applying smart edit mode after scan: {ex.Message}");
        }
    }

    /// <summary>
    /// IsEnabled is read as the new checkbox state. Enabled gives normal text at 1.0 opacity, and
    /// disabled gives italic text at 0.5. The state is then passed to UpdatePluginVisibility, and
    /// the dropdown refresh is left for later.
    /// </summary>
    private void TogglePluginBlacklist(VSTPluginViewModel plugin)
    {
        try
        {
            if (plugin == null) return;

            // Additional safety check - should never happen with proper button disabling, but just in case
            if (!IsEditModeEnabled)
            {
                // This repeats the command's canExecute gate, in case the method is reached while
                // edit mode is off.
                Utils.DeepLogWrite($"Plugin checkbox toggle ignored - Edit mode is disabled");
                return;
            }

            // Update gray text styling
            plugin.FontStyle = plugin.IsEnabled ? FontStyle.Normal : FontStyle.Italic;
            plugin.TextOpacity = plugin.IsEnabled ? 1.0 : 0.5;

            Utils.DeepLogWrite($"Plugin checkbox changed in Edit mode: {plugin.Name} -> {(plugin.IsEnabled ? "enabled" : "disabled")}");

            // Update the blacklist using the existing plugin toggle functionality
            UpdatePluginVisibility(plugin, plugin.IsEnabled);

            // Defer VST dropdown refresh until Rack tab switch
            Utils.DeepLogWrite($"VST dropdown refresh deferred until Rack tab switch");

            // Runs after the blacklist update, so the aggregate checkbox reflects this plugin's
            // new state.
            UpdateAllPluginsCheckboxState();
        }
        catch (Exception ex)
        {
            // This error message says "visibility" although it comes from the blacklist toggle.
            Utils.LogWrite(LogEventType.Error, $"Error toggling plugin visibility: {ex.Message}");
        }
    }
}
