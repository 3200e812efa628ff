using Avalonia.Controls;
using elvezo.Helper;
using elvezo.Models.Tools;
using Dock.Model.Mvvm.Controls;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;

namespace elvezo.ViewModels.Tools
{
    /// <summary>
    /// VST plugin processing view model for managing audio effect slots and rack presets.
    /// </summary>
    public partial class ProcessViewModel : Tool
    {
        #region Private Methods

        /// <summary>
        /// Safely resets all VST plugins and bypasses to prevent crashes when loading presets
        /// without VST presets. More conservative approach than FillVSTPlugins.
        /// </summary>
        private void ResetAllVSTPlugins()
        {
            // The previous flag value is kept so that a reset called during a preset load does not
            // end that load's loading state early.
            bool wasLoading = IsLoadingPreset; // Store original state
            try
            {
                IsLoadingPreset = true; // Set flag to prevent selection events

                // First, safely close any existing VST instances
                foreach (VSTPlugin vstPlugin in VSTPluginList)
                {
                    // Closing and resetting are done per item with errors swallowed, so one
                    // failing plugin or slot does not stop the rest from being cleared.
                    if (vstPlugin != null)
                    {
                        try
                        {
                            vstPlugin.Close();
                        }
                        catch (Exception)
                        {
                            // Ignore cleanup errors
                        }
                    }
                }

                // Reset all VST slots with safety checks
                foreach (VSTItemViewModel item in VSTItemList)
                {
                    if (item != null)
                    {
                        try
                        {
                            item.OnNoEffect(); // Use the gentler reset method
                        }
                        catch (Exception)
                        {
                            // Ignore individual slot reset errors
                        }
                    }
                }

                UpdateButtonStates();
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, $"Error resetting VST plugins: {ex.Message}");
            }
            finally
            {
                // Restored even when the reset throws, so the caller's loading state is never left
                // changed by this method.
                IsLoadingPreset = wasLoading; // Always restore original state
            }
        }

        /// <summary>
        /// Prepares the VST system for preset loading by resetting slots and loading all needed plugins.
        /// </summary>
        /// <param name="preset">The preset item to load</param>
        private void PrepareAndLoadPreset(VSTPresetItemViewModel preset)
        {
            try
            {
                // Re-entrant requests are dropped rather than queued, so a second preset picked
                // while one loads is ignored until the flag is cleared.
                if (IsLoadingPreset)
                {
                    Utils.DeepLogWrite($"Preset loading already in progress, ignoring request for: {preset.Title}");
                    return;
                }

                IsLoadingPreset = true;

                // Handle Reset Rack option
                if (preset.Title == DEFAULT_RACK_TEXT)
                {
                    Utils.DeepLogWrite($"Processing Reset Rack - clearing all VST slots");

                    Utils.DeepLogWrite($"Reset Rack: Clearing slots and resetting bypass states");

                    // STEP 1: Clear all slots and reset bypass states
                    foreach (var vstItem in VSTItemList)
                    {
                        vstItem.OnNoEffect();

                        // CRITICAL: Also reset the bypass state after OnNoEffect()
                        vstItem.chkBypassVSTActive = false;
                        // Slot numbers in log messages use ItemId - 2, matching the zero-based
                        // VSTItemList position.
                        Utils.DeepLogWrite($"Reset bypass for slot {vstItem.ItemId - 2}: {vstItem.chkBypassVSTActive}");
                    }

                    // STEP 2: Force clear missing plugins from dropdowns
                    Utils.DeepLogWrite($"Reset Rack: Force clearing missing plugins from dropdowns");
                    ClearMissingPluginsFromDropdowns();

                    // STEP 3: Refresh dropdowns to show all available plugins
                    RefreshVSTDropdowns(forceRefresh: true);

                    // The reset branch clears the flag itself before returning, because the
                    // scheduled step that clears it for normal presets is never reached here.
                    IsLoadingPreset = false;
                    Utils.DeepLogWrite($"Reset Rack completed");
                    return;
                }

                // Handle normal preset loading
                Utils.DeepLogWrite($"Loading preset: {preset.Title}");

                // STEP 1: Complete cleanup using gentler OnNoEffect approach
                Utils.DeepLogWrite($"Step 1: Clearing all VST slots and closing UIs");

                // Use the simpler OnNoEffect for each slot instead of aggressive cleanup
                ClearMissingPluginsFromDropdowns();
                foreach (var vstItem in VSTItemList)
                {
                    vstItem.OnNoEffect();
                    vstItem.chkBypassVSTActive = false;
                }

                FillVSTPlugins();

                // Clean _default folder before copying new preset files
                string defaultFolder = Path.Combine(Utils.GetVSTRackFolder(), "_default");
                // Old .preset and .xml files in the _default folder are removed one by one; a file
                // that cannot be deleted is left in place and the load continues.
                if (Directory.Exists(defaultFolder))
                {
                    string[] oldPresetFiles = Directory.GetFiles(defaultFolder, "*.preset");
                    foreach (string presetFile in oldPresetFiles)
                    {
                        try
                        {
                            File.Delete(presetFile);
                        }
                        catch
                        {
                        }
                    }
                    string[] oldXmlFiles = Directory.GetFiles(defaultFolder, "*.xml");
                    foreach (string xmlFile in oldXmlFiles)
                    {
                        try
                        {
                            File.Delete(xmlFile);
                        }
                        catch
                        {
                        }
                    }
                }

                // Ensure we have enough slots before starting
                string[] presetFiles = Directory.GetFiles(preset.FullPath, "*.preset");
                int maxSlotNeeded = 0;
                foreach (string presetFile in presetFiles)
                {
                    FileInfo fileInfo = new FileInfo(presetFile);
                    string filename = fileInfo.Name;
                    string[] nameParts = filename.Split("_");
                    if (nameParts.Length >= 2 && int.TryParse(nameParts[0], out int slotIndex))
                    {
                        // File index N is the slot of itemId N + 1, as the preset files are named
                        // and read back (LoadVST3PresetsData).
                        int itemId = slotIndex + 1;
                        maxSlotNeeded = Math.Max(maxSlotNeeded, itemId); // max slot index needed
                    }
                }
                // Slot count must reach maxSlotNeeded - 1 so that the highest file index still
                // maps to an existing slot; e.g. files "0_A.preset" and "4_B.preset" give itemId
                // 5, so the loop adds slots until VSTItemList holds 4.
                while (VSTItemList.Count < maxSlotNeeded - 1)
                {
                    OnAddVSTSlot();
                }

                // STEP 2: Load plugins by simulating dropdown selections
                Utils.DeepLogWrite($"Step 2: Loading plugins by simulating user dropdown selections");
                _isApplyingPresetParameters = true; // Flag that we're applying preset parameters
                LoadPresetsIntoSlotsDirectly(preset.FullPath);

                // STEP 3: Load XML settings and show UIs with proper timing
                Utils.DeepLogWrite($"Step 3: Loading XML visibility settings (UIs will be shown after sequential loading completes)");

                // Use ReactiveUI scheduler for delay instead of Task.Delay
                RxApp.MainThreadScheduler.Schedule(TimeSpan.FromMilliseconds(100), () =>
                {
                    LoadVSTStateFromXml(preset.FullPath, false);
                    EndPresetRestoration();
                    // Clearing this flag makes any still-pending parameter tasks from
                    // LoadPluginsByDropdownSelection bail out when they next check it. While the
                    // sequential chain still loads plug-ins it stays set (the chain's end clears
                    // it), so a preset picked meanwhile starts no second chain.
                    IsLoadingPreset = _isApplyingPresetParameters;

                    Utils.DeepLogWrite($"XML visibility loaded - IsLoadingPreset: {IsLoadingPreset}, applying parameters: {_isApplyingPresetParameters}");
                    Utils.DeepLogWrite($"UIs will be shown after all plugins load sequentially");
                });
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, $"Error loading preset {preset.Title}: {ex.Message}");
                // On an exception the flag is cleared here because the scheduled callback that
                // would normally clear it was never queued.
                IsLoadingPreset = false;
                _isApplyingPresetParameters = false;
            }
        }

        /// <summary>
        /// Sets plugin names from preset directory without triggering dropdown selection events.
        /// This prevents deadlocks during preset loading.
        /// </summary>
        /// <param name="presetPath">Path to the preset directory</param>
        private void SetPluginNamesFromPreset(string presetPath)
        {
            string[] presetFiles = Directory.GetFiles(presetPath, "*.preset");

            foreach (string presetFile in presetFiles)
            {
                FileInfo fileInfo = new FileInfo(presetFile);
                string filename = fileInfo.Name;
                string[] nameParts = filename.Split("_");

                if (nameParts.Length >= 2 && int.TryParse(nameParts[0], out int slotIndex))
                {
                    // This mapping uses file index + 1 for every index, unlike the shifted mapping
                    // used when counting slots in PrepareAndLoadPreset.
                    int itemId = slotIndex + 1; // 0-based file index to 1-based ItemId

                    if (itemId >= 2 && (itemId - 2) < VSTItemList.Count)
                    {
                        string vstName = nameParts[1];
                        // Remove .preset extension if present
                        if (vstName.EndsWith(".preset"))
                        {
                            // Seven characters is the length of ".preset".
                            vstName = vstName.Substring(0, vstName.Length - 7);
                        }

                        // Find the plugin in any available whitelist
                        var vstItem = VSTItemList[itemId - 2];
                        // Only reports whether the plugin is present; no selection is made, so no
                        // change handler fires.
                        var plugin = vstItem.FilterVSTWhitelist.FirstOrDefault(x => x.Name == vstName);
                        if (plugin != null)
                        {
                            // Just verify the plugin is available, but don't trigger dropdown selection yet
                            // The dropdown selection will happen later in the process
                            Utils.DeepLogWrite(
                                $"Found plugin for slot {itemId - 2}: {vstName} (dropdown update skipped)");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Loads plugins using dropdown selection simulation instead of direct stream creation.
        /// This ensures the UI state is properly initialized.
        /// </summary>
        /// <param name="presetPath">Path to the preset directory</param>
        private void LoadPluginsByDropdownSelection(string presetPath)
        {
            string[] presetFiles = Directory.GetFiles(presetPath, "*.preset");

            foreach (string presetFile in presetFiles)
            {
                FileInfo fileInfo = new FileInfo(presetFile);
                string filename = fileInfo.Name;
                string[] nameParts = filename.Split("_");

                if (nameParts.Length >= 2 && int.TryParse(nameParts[0], out int slotIndex))
                {
                    int itemId = slotIndex + 1;

                    if (itemId >= 2 && (itemId - 2) < VSTItemList.Count)
                    {
                        string vstName = nameParts[1];
                        if (vstName.EndsWith(".preset"))
                        {
                            vstName = vstName.Substring(0, vstName.Length - 7);
                        }

                        // Simulate dropdown selection to initialize UI properly
                        var vstItem = VSTItemList[itemId - 2];
                        var plugin = vstItem.VSTWhitelist.FirstOrDefault(x => x.Name == vstName);
                        if (plugin != null)
                        {
                            Utils.DeepLogWrite(
                                $"Loading plugin for slot {itemId - 2} by setting dropdown selection: {vstName}");

                            // Debug: Check SelectedVST before setting
                            Utils.DeepLogWrite("Before selection - SelectedVST: " + (vstItem.SelectedVST?.Name ?? "NULL"));

                            // Set a flag to indicate this is from preset loading
                            vstItem.SetPresetRestorationState(true);

                            // Set the selected VST to trigger the OnIndexChanged handler
                            vstItem.SelectedVST = plugin;
                            Utils.DeepLogWrite("After selection - SelectedVST: " + (vstItem.SelectedVST?.Name ?? "NULL"));

                            // Force UI refresh to ensure the ComboBox displays the selected item
                            vstItem.RaisePropertyChanged(nameof(vstItem.SelectedVST));

                            // Load the parameter values from preset after plugin is loaded - NON-BLOCKING
                            System.Threading.Tasks.Task.Delay(500).ContinueWith(async _ =>
                            {
                                try
                                {
                                    // Check if we're still in preset loading mode before applying parameters
                                    if (!IsLoadingPreset)
                                    {
                                        Utils.DeepLogWrite($"Preset loading was cancelled before parameter application for slot {itemId - 2}");
                                        vstItem.SetPresetRestorationState(false);
                                        return;
                                    }

                                    // Wait for plugin to be ready with retry logic
                                    int retryCount = 0;
                                    bool pluginReady = false;

                                    // Up to five checks spaced 100 ms apart after the initial 500
                                    // ms wait, so parameters are abandoned roughly 0.9 s after the
                                    // selection if the stream never opens.
                                    while (retryCount < 5 && !pluginReady)
                                    {
                                        // VSTPluginList is indexed by itemId directly, while
                                        // VSTItemList uses itemId - 2, so the two lists are offset
                                        // by two entries for the same slot.
                                        if (itemId < VSTPluginList.Count &&
                                            VSTPluginList[itemId] != null &&
                                            VSTPluginList[itemId].Stream != 0 &&
                                            !VSTPluginList[itemId].IsClosed &&
                                            VSTPluginList[itemId].Name == vstName)
                                        {
                                            pluginReady = true;
                                            break;
                                        }

                                        retryCount++;
                                        if (retryCount < 5)
                                        {
                                            Utils.DeepLogWrite($"Plugin not ready for slot {itemId - 2}, retry {retryCount}/{5}");
                                            await System.Threading.Tasks.Task.Delay(100); // Shorter delays between retries
                                        }
                                    }

                                    if (pluginReady)
                                    {
                                        Utils.DeepLogWrite(
                                            $"Loading preset parameters for slot {itemId - 2}: {vstName} (Stream: {VSTPluginList[itemId].Stream})");

                                        // Recall the preset parameters for this plugin
                                        await VSTPluginList[itemId].RecallPreset(presetPath, itemId);
                                        Utils.DeepLogWrite($"Preset parameters loaded for slot {itemId - 2}");
                                    }
                                    else
                                    {
                                        Utils.LogWrite(LogEventType.Warning,
                                            $"Plugin not ready after {5} retries for slot {itemId - 2} - Stream: {(itemId < VSTPluginList.Count && VSTPluginList[itemId] != null ? (object)VSTPluginList[itemId].Stream : "NULL")}, Name: {(itemId < VSTPluginList.Count && VSTPluginList[itemId] != null ? VSTPluginList[itemId].Name : "NULL")}");
                                    }

                                    // The restoration state is cleared on every exit path of this
                                    // task so the slot does not stay in preset mode after success,
                                    // timeout or error.
                                    vstItem.SetPresetRestorationState(false);
                                }
                                catch (Exception ex)
                                {
                                    Utils.LogWrite(LogEventType.Error,
                                        $"Error loading preset parameters for slot {itemId - 2}: {ex.Message}");
                                    vstItem.SetPresetRestorationState(false);
                                }
                            });

                            Utils.DeepLogWrite("Final check - SelectedVST: " + (vstItem.SelectedVST?.Name ?? "NULL"));
                        }
                        else
                        {
                            Utils.LogWrite(LogEventType.Warning,
                                $"Plugin '{vstName}' not found in dropdown for slot {itemId - 2}");
                        }
                    }
                }
            }

            // Check dropdown selections after loading loop
            Utils.DeepLogWrite("Verifying dropdown selections after plugin loading:");
            for (int i = 0; i < VSTItemList.Count; i++)
            {
                var vstItem = VSTItemList[i];
                Utils.DeepLogWrite(
                    $"Slot {i + 1} dropdown shows: {vstItem.SelectedVST?.Name ?? "NOTHING SELECTED"}");
            }
        }

        /// <summary>
        /// Supports both VST2 .fxp and VST3 .preset files - automatically detects format and loads accordingly.
        /// </summary>
        /// <param name="presetPath">Path to the preset directory</param>
        private void LoadPresetsIntoSlotsDirectly(string presetPath)
        {
            // Clear missing plugins from all slots before loading new preset
            foreach (var vstItem in VSTItemList)
            {
                vstItem.ClearMissingPlugin();
            }

            // Check if this is a VST2 preset collection by examining file extensions
            bool isVST2Preset = IsVST2Preset(presetPath);

            // Format is decided once for the whole folder, so a folder mixing .fxp and .preset
            // files loads only one kind.
            if (isVST2Preset)
            {
                Utils.DeepLogWrite("Detected VST2 preset - loading .fxp files and mapping to VST3 plugins");
                var vst2Results = LoadVST2PresetsData(presetPath);
                if (vst2Results.Count > 0)
                {
                    Utils.DeepLogWrite($"Loading {vst2Results.Count} VST2 plugins SEQUENTIALLY with parameter transfer");
                    LoadNextVST2PluginSequentially(vst2Results, presetPath, 0);
                }
                else
                {
                    Utils.DeepLogWrite($"No valid VST2 presets found to load");
                    _isApplyingPresetParameters = false;
                }
            }
            else
            {
                Utils.DeepLogWrite("Detected VST3 preset - loading .preset files");

                var results = LoadVST3PresetsData(presetPath);
                if (results.Count > 0)
                {
                    Utils.DeepLogWrite($"Loading {results.Count} VST3 plugins SEQUENTIALLY");
                    LoadNextPluginSequentially(results, presetPath, 0);  // Start the chain!
                }
                else
                {
                    Utils.DeepLogWrite($"No valid VST3 presets found to load");
                    _isApplyingPresetParameters = false;
                }
            }
        }

        private List<(int slotIndex, string vstName, string presetFile, VSTItemViewModel vstItem)>
            LoadVST3PresetsData(string presetPath)
        {
            string[] presetFiles = Directory.GetFiles(presetPath, "*.preset");
            List<(int slotIndex, string vstName, string presetFile, VSTItemViewModel vstItem)>
                presetsToLoad = new List<(int, string, string, VSTItemViewModel)>();

            Utils.DeepLogWrite($"Collecting presets and sorting by slot order");

            // Build the list directly without ProcessEachPreset
            foreach (string presetFile in presetFiles)
            {
                FileInfo fileInfo = new FileInfo(presetFile);
                string filename = fileInfo.Name;
                string[] nameParts = filename.Split("_");

                if (nameParts.Length >= 2 && int.TryParse(nameParts[0], out int slotIndex))
                {
                    // File index N is stored as tuple slotIndex N + 1, so the sort below orders by
                    // itemId and slot N + 1 - 2 is the list entry; file index 0 gives itemId 1 and
                    // is skipped by the check below.
                    int itemId = slotIndex + 1;

                    // Only files whose slot already exists are collected; files for index 0 or for
                    // slots beyond the current list are dropped without a log entry.
                    if (itemId >= 2 && (itemId - 2) < VSTItemList.Count)
                    {
                        string vstName = nameParts[1];
                        if (vstName.EndsWith(".preset"))
                        {
                            vstName = vstName.Substring(0, vstName.Length - 7);
                        }

                        var vstItem = VSTItemList[itemId - 2];
                        presetsToLoad.Add((itemId, vstName, presetFile, vstItem));
                    }
                }
            }

            // Sorting by itemId makes the caller's chain load slots in rack order regardless of the
            // order Directory.GetFiles returns files.
            presetsToLoad = presetsToLoad.OrderBy(x => x.slotIndex).ToList();

            return presetsToLoad;
        }

        /// <summary>
        /// Ensures the plugin UI is properly shown after plugin loading completes.
        /// </summary>
        private async System.Threading.Tasks.Task ShowDebugDialog(string pluginName, int slotIndex,
            string presetFile)
        {
            try
            {
                // Get the VST item for this slot
                var vstItem = VSTItemList.FirstOrDefault(x => x.ItemId == slotIndex + 2);
                if (vstItem == null) return;

                Utils.DeepLogWrite(
                    $"Auto-verifying plugin {pluginName} (slot {slotIndex}) - checking UI visibility only");

                // Wait for plugin to be fully ready
                await System.Threading.Tasks.Task.Delay(500);

                // Ensure UI is properly shown - important because sequential loading now saves visibility state first
                if (vstItem.IsShowEye)
                {
                    Utils.DeepLogWrite(
                        $"Plugin {pluginName} should be visible - ensuring UI is properly shown");

                    // Force a UI refresh by toggling visibility
                    vstItem.IsShowEye = false;
                    await System.Threading.Tasks.Task.Delay(200);
                    vstItem.IsShowEye = true;
                    await System.Threading.Tasks.Task.Delay(800); // Wait for UI to fully initialize
                }

                // Skip resetting/reapplying parameters as this can cause visibility or initialization issues
                Utils.DeepLogWrite($"Skipping parameter reapplication for {pluginName} - parameters should be correct from initial load");

                Utils.DeepLogWrite(
                    $"Completed auto-verification for plugin {pluginName} (slot {slotIndex}) - UI only");
            }
            catch (Exception ex)
            {
                Utils.DeepLogWrite(
                    "Error during auto-verification: " + ex.Message);
            }
        }

        #endregion Private Methods
    }
}
