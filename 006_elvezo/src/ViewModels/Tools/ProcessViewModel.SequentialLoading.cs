using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using elvezo.Helper;
using elvezo.Models.Tools;
using Dock.Model.Mvvm.Controls;
using ReactiveUI;

namespace elvezo.ViewModels.Tools
{
    public partial class ProcessViewModel : Tool
    {
        /// <summary>
        /// Loads one slot per call and then calls itself with index + 1, so a list of N entries is
        /// handled by N + 1 calls that run one after another, each started only after the previous
        /// slot's waits finish. The method is async void, so a caller cannot await the whole chain.
        /// Exceptions inside a slot are caught below, which keeps the chain moving.
        /// </summary>
        private async void LoadNextPluginSequentially(List<(int itemId, string vstName, string presetFile, VSTItemViewModel vstItem)> presetsToLoad, string presetPath, int index)
        {
            // Terminal case, reached once every entry has been tried, including slots skipped as
            // missing or failed. An empty list lands here on the first call and only runs the
            // cleanup and refresh.
            if (index >= presetsToLoad.Count)
            {
                // All plugins loaded - clear preset restoration state for all slots
                Utils.DeepLogWrite("All plugins loaded sequentially - clearing preset restoration state for all slots");
                 
                 // Reset every slot, not just the ones in the list, so that no slot keeps its UI
                 // hidden after restoration ends.
                 foreach (var item in VSTItemList)
                 {
                     item.SetPresetRestorationState(false);
                 }
                 _isApplyingPresetParameters = false; 
                 
                 Utils.DeepLogWrite("All plugins loaded sequentially and presets applied successfully");
                 
                 // FORCE UI REFRESH: Ensure all VST plugins with visible UIs are properly displayed
                 Utils.DeepLogWrite("Forcing UI visibility for plugins that should be visible");
                 // The 500 ms wait comes before the eye toggling so that plugins that have just
                 // been given presets are not asked to show their UI at once.
                 await Task.Delay(500); // Give plugins time to settle
                 // The preset load ends here (a newer load that has started keeps its flag), so
                 // the eye toggles below are no longer held back.
                 IsLoadingPreset = _isApplyingPresetParameters;
                 
                 foreach (var item in VSTItemList)
                 {
                     // Only slots whose eye is already on and that hold a named plugin are
                     // toggled. Slots marked missing or left empty are not touched.
                     if (item.IsShowEye && item.SelectedVST != null && !string.IsNullOrEmpty(item.SelectedVST.Name))
                     {
                         Utils.DeepLogWrite($"Forcing UI visibility for slot {item.ItemId - 2}: {item.SelectedVST.Name}");
                         // Trigger UI visibility by manually calling the visibility logic
                         item.IsShowEye = false;
                         // Setting the flag to false and back to true, with a 100 ms gap, makes
                         // two separate property changes, so the visibility logic runs again even
                         // though the final value is unchanged.
                         await Task.Delay(100);
                         item.IsShowEye = true;
                     }
                 }
                
                return;
            }

            var loadData = presetsToLoad[index];
            // Displayed slot numbers are the item id minus 2. For example, item id 3 is shown as
            // slot 1.
            var (itemId, vstName, presetFile, vstItem) = loadData;
            
            var displaySlot = itemId - 2;
            
            try
            {
                // Find and validate plugin before starting any operations
                var whiteListItem = vstItem.VSTWhitelist.FirstOrDefault(x => x.Name == vstName);
                // A plugin that is not in this slot's whitelist is flagged as missing and then
                // skipped. It does not stop the chain, and no stream is created for it.
                if (whiteListItem == null)
                {
                    Utils.LogWrite(LogEventType.Warning, $"Plugin '{vstName}' not found on system - marking as missing for slot {displaySlot}");
                    
                    // Set the missing plugin name to show the missing plugin message
                    vstItem.MissingPluginName = vstName;
                    Utils.LogWrite(LogEventType.Event, $"Marked plugin '{vstName}' as missing for slot {displaySlot}");
                    
                    // Continue with next plugin instead of returning
                    LoadNextPluginSequentially(presetsToLoad, presetPath, index + 1);
                    return;
                }
                
                Utils.LogWrite(LogEventType.Event, $"SEQUENTIAL LOAD {index + 1}/{presetsToLoad.Count}: Loading plugin '{vstName}' in slot {displaySlot}");
                
                // Clear any previous missing plugin state before loading
                vstItem.ClearMissingPlugin();
                
                // Set restoration flag BEFORE assigning the plugin to prevent UI visibility
                vstItem.SetPresetRestorationState(true);
                
                // Set the plugin (this creates the stream)
                vstItem.SelectedVST = whiteListItem;
                // The change is raised explicitly after assignment so that listeners run even if
                // the setter did not raise it for this value.
                vstItem.RaisePropertyChanged(nameof(vstItem.SelectedVST));
                
                // The restoration flag was set before SelectedVST, so the plugin's UI stays hidden
                // until its preset has been applied and the flag is cleared below.
                Utils.LogWrite(LogEventType.Event, $"Plugin loaded for slot {displaySlot}: {vstName}, waiting for readiness...");

                // Poll plugin readiness before proceeding
                await WaitForPluginReadiness(itemId, vstName, displaySlot);

                // CRITICAL: Extra wait for first plugin in sequence to ensure XML loading completes
                if (index == 0)
                {
                    // Only the first slot in the sequence gets this extra 200 ms before its preset
                    // is applied.
                    Utils.DeepLogWrite("First plugin in sequence - adding extra delay to ensure XML loading completes before parameter application");
                    await Task.Delay(200);
                }

                // Apply preset with verification of parameter changes
                await ApplyPresetWithVerification(itemId, vstName, presetFile, displaySlot);

                // Clear restoration flag AFTER preset is applied to allow UI visibility
                vstItem.SetPresetRestorationState(false);
                
                // Readiness and preset failures inside the two awaited helpers are only logged.
                // The slot still counts as completed and the chain moves on.
                Utils.LogWrite(LogEventType.Event, $"Completed slot {displaySlot}: {vstName}");

                // The 300 ms gap between slots means that a chain of N plugins takes at least N ×
                // 300 ms on top of the readiness and preset waits.
                await Task.Delay(300); // Longer delay between plugins
                
                // Process next plugin sequentially
                LoadNextPluginSequentially(presetsToLoad, presetPath, index + 1);
            }
            catch (Exception error)
            {
                // Any failure clears this slot's restoration flag so its UI is not left hidden,
                // and the next slot is still loaded.
                Utils.LogWrite(LogEventType.Error, $"Error loading plugin for slot {displaySlot}: {error.Message}");
                vstItem.SetPresetRestorationState(false);
                LoadNextPluginSequentially(presetsToLoad, presetPath, index + 1);
            }
        }

        /// <summary>
        /// Polls every 200 ms for at most 50 attempts, about 10 s in all. The method returns
        /// quietly either when the plugin is ready or when it gives up, so callers go on to apply
        /// the preset in both cases.
        /// </summary>
        private async Task WaitForPluginReadiness(int itemId, string vstName, int displaySlot)
        {
            // An item id past the end of the list, or an empty entry, skips polling completely.
            if (itemId >= VSTPluginList.Count || VSTPluginList[itemId] == null)
            {
                Utils.LogWrite(LogEventType.Warning, $"Plugin not found in VSTPluginList for slot {displaySlot}");
                return;
            }

            var vstPlugin = VSTPluginList[itemId];
            bool pluginReady = false;
            var pollAttempts = 0;
            const int maxPollAttempts = 50;   // 10000ms max wait (50 × 200ms)
            const int pollInterval = 200;     // Poll every 200ms
            
            Utils.LogWrite(LogEventType.Event, $"Checking readiness for slot {displaySlot} ({vstName})...");
            
            // If the stream is gone, the plugin is closed or the name does not match, polling
            // stops at once instead of waiting out the timeout. Exceptions thrown by the readiness
            // check are logged and the poll is retried.
            while (!pluginReady && pollAttempts < maxPollAttempts)
            {
                try
                {
                    // Simple validation check
                    if (vstPlugin.Stream != 0 && !vstPlugin.IsClosed && vstPlugin.Name == vstName)
                    {
                        // Try to determine if plugin is ready for presets
                        pluginReady = vstPlugin.IsPluginReadyForPresets();
                        
                        if (pluginReady)
                        {
                            // The logged time counts completed poll intervals only. A plugin that
                            // is ready on the first check reports 0 ms.
                            Utils.LogWrite(LogEventType.Event, $"Plugin ready for slot {displaySlot} after {pollAttempts * pollInterval}ms");
                            break;
                        }
                    }
                    else
                    {
                        Utils.LogWrite(LogEventType.Warning, $"Plugin validation failed for slot {displaySlot}: Stream={vstPlugin.Stream}, IsClosed={vstPlugin.IsClosed}, Name={vstPlugin.Name}");
                        break;
                    }
                }
                catch (Exception pollError)
                {
                    Utils.DeepLogWrite($"Error checking plugin readiness for slot {displaySlot}: {pollError.Message}");
                }
                
                pollAttempts++;
                await Task.Delay(pollInterval);
            }
            
            if (!pluginReady)
            {
                // This message is also logged after the early break for a failed validation, even
                // though the full 10 s did not pass.
                Utils.LogWrite(LogEventType.Warning, $"Plugin for slot {displaySlot} never became ready after {maxPollAttempts * pollInterval}ms");
            }
        }

        /// <summary>
        /// Applies the preset up to 10 times, with 500 ms between attempts. An attempt succeeds
        /// when the parameter values read after the recall differ from those read before it.
        /// </summary>
        private async Task ApplyPresetWithVerification(int itemId, string vstName, string presetFile, int displaySlot)
        {
            if (itemId >= VSTPluginList.Count || VSTPluginList[itemId] == null)
            {
                Utils.LogWrite(LogEventType.Warning, $"Cannot apply preset - plugin not found for slot {displaySlot}");
                return;
            }

            var vstPlugin = VSTPluginList[itemId];
            // This count bounds both the loop and the failure message below.
            var maxAttempts = 10; // Increased retry attempts for verification
            var success = false;
            
            for (int attempt = 1; attempt <= maxAttempts && !success; attempt++)
            {
                try
                {
                    Utils.LogWrite(LogEventType.Event, $"Applying preset for slot {displaySlot} (attempt {attempt}/{10})");
                    
                    // Store parameters before preset application
                    var parametersBefore = await ReadPluginParameters(vstPlugin, displaySlot);
                    
                    // Apply preset
                    await vstPlugin.RecallPreset(Path.GetDirectoryName(presetFile), itemId);
                    // Parameters are read again only after this 200 ms pause, so that the recalled
                    // values have had time to land.
                    await Task.Delay(200); // Wait for parameters to be applied
                    
                    // Verify parameters changed (only if we had parameters to begin with)
                    List<double> parametersAfter = await ReadPluginParameters(vstPlugin, displaySlot);
                    
                    // If no parameters can be read afterwards, the attempt is counted as a success
                    // rather than retried, since there is nothing to compare.
                    if (parametersAfter != null && parametersAfter.Count > 0)
                    {
                        var parametersChanged = false;
                        
                        // With no baseline, the presence of parameters after the recall is taken
                        // as success.
                        if (parametersBefore == null || parametersBefore.Count == 0)
                        {
                            // No baseline - check if we now have parameters (indicates success)
                            parametersChanged = true;
                        }
                        else if (parametersBefore.Count != parametersAfter.Count)
                        {
                            // Different parameter counts = definite change
                            parametersChanged = true;
                        }
                        else
                        {
                            // Compare common parameter values
                            for (int i = 0; i < Math.Min(parametersBefore.Count, parametersAfter.Count); i++)
                            {
                                // Values are compared with a tolerance of 0.001. For example,
                                // 0.5000 against 0.5008 counts as unchanged, while 0.500 against
                                // 0.502 counts as changed. A preset that matches the current
                                // values therefore never verifies and uses up all 10 attempts.
                                if (Math.Abs(parametersBefore[i] - parametersAfter[i]) > 0.001)
                                {
                                    parametersChanged = true;
                                    break;
                                }
                            }
                        }
                        
                        if (parametersChanged)
                        {
                            success = true;
                            Utils.LogWrite(LogEventType.Event, $"Preset applied successfully for slot {displaySlot} on attempt {attempt}");
                        }
                        else
                        {
                            Utils.LogWrite(LogEventType.Warning, $"Parameters unchanged after preset application for slot {displaySlot} (attempt {attempt})");
                        }
                    }
                    else
                    {
                        // Can't verify but assume success - better than infinite retry
                        success = true;
                        Utils.LogWrite(LogEventType.Event, $"Preset applied for slot {displaySlot} (attempt {attempt}) - cannot verify parameters");
                    }
                }
                catch (Exception presetError)
                {
                    Utils.LogWrite(LogEventType.Warning, $"Preset application failed for slot {displaySlot} (attempt {attempt}): {presetError.Message}");
                }
                
                // There is no delay after the last attempt, so a full failure takes roughly 9 ×
                // 500 ms plus the time spent on each attempt.
                if (!success && attempt < maxAttempts)
                {
                    await Task.Delay(500); // Delay between attempts
                }
            }
            
            if (!success)
            {
                Utils.LogWrite(LogEventType.Error, $"FAILED: Could not apply preset for slot {displaySlot} after {maxAttempts} attempts");
            }
        }

        /// <summary>
        /// Recalls the preset up to 3 times and stops after the first recall that does not throw.
        /// The parameter values are not checked here.
        /// </summary>
        private async Task ReapplyPresetParametersOnly(int itemId, string vstName, string presetFile, int displaySlot)
        {
            if (itemId >= VSTPluginList.Count || VSTPluginList[itemId] == null)
            {
                Utils.DeepLogWrite($"Cannot reapply parameters - plugin not found for slot {displaySlot}");
                return;
            }

            var vstPlugin = VSTPluginList[itemId];
            var maxParameterRetries = 3;
            
            for (int paramAttempt = 1; paramAttempt <= maxParameterRetries; paramAttempt++)
            {
                try
                {
                    Utils.DeepLogWrite($"PARAMETER RETRY for slot {displaySlot} (attempt {paramAttempt}/{maxParameterRetries}) - ensuring parameters are correct");
                    
                    // Re-apply preset but focus on parameters, not full preset
                    await vstPlugin.RecallPreset(presetFile, itemId);
                    await Task.Delay(300); // Longer delay to ensure parameters settle
                    
                    Utils.DeepLogWrite($"PARAMETER RETRY completed for slot {displaySlot} (attempt {paramAttempt})");
                    break; // Successfully applied
                }
                catch (Exception paramError)
                {
                    Utils.DeepLogWrite($"Parameter retry failed for slot {displaySlot} (attempt {paramAttempt}): {paramError.Message}");
                    
                    if (paramAttempt < maxParameterRetries)
                    {
                        await Task.Delay(200);
                    }
                }
            }
        }

        /// <summary>
        /// Returns at most the first 100 parameter values. An empty list means there was no open
        /// stream, no parameters, or a failure, and callers treat an empty list as "cannot verify".
        /// </summary>
        private async Task<List<double>> ReadPluginParameters(VSTPlugin vstPlugin, int displaySlot)
        {
            try
            {
                if (vstPlugin.Stream == 0 || vstPlugin.IsClosed)
                    return new List<double>();

                await Task.Run(() => 
                {
                    return;
                });

                var paramCount = VSTPlugin.BASS_VST3_GetParamCount(vstPlugin.Stream);
                if (paramCount <= 0)
                    return new List<double>();

                var parameters = new List<double>();
                // The cap of 100 bounds how long verification takes on plugins that expose many
                // parameters. Only this prefix is compared.
                for (int i = 0; i < Math.Min(paramCount, 100); i++) // Limit to prevent excessive reads
                {
                    try
                    {
                        var paramValue = VSTPlugin.BASS_VST3_GetParam(vstPlugin.Stream, i);
                        parameters.Add(paramValue);
                    }
                    catch
                    {
                        // A read that fails stops the loop and keeps the values read so far, so
                        // the list can be shorter than the count.
                        break; // Parameter read failed, stop reading
                    }
                }
                return parameters;
            }
            catch (Exception error)
            {
                Utils.DeepLogWrite($"Error reading parameters for slot {displaySlot}: {error.Message}");
                return new List<double>();
            }
        }

        /// <summary>
        /// The legacy-format counterpart of the sequential loader. It follows the same
        /// one-slot-per-call chain and the same cleanup on completion, and it reports that the
        /// saved parameters cannot be converted automatically.
        /// </summary>
        private async void LoadNextVST2PluginSequentially(List<(int itemId, string vstName, string presetFile, List<float> parameters, byte[] chunkData, VSTItemViewModel vstItem)> presetsToLoad, string presetPath, int index)
        {
            if (index >= presetsToLoad.Count)
            {
                // VST2 to VST3 conversion complete - clear preset restoration state for all slots
                Utils.DeepLogWrite("All VST2 plugins loaded sequentially with FXP parameter transfer complete");
                
                foreach (var item in VSTItemList)
                {
                    item.SetPresetRestorationState(false);
                }
                _isApplyingPresetParameters = false;
                
                Utils.DeepLogWrite("VST2 to VST3 conversion completed successfully");
                
                // FORCE UI REFRESH: Ensure converted VST2→VST3 plugins are properly displayed
                Utils.DeepLogWrite("Forcing UI visibility for converted VST2 plugins");
                await Task.Delay(500); // Give converted plugins time to settle
                // The preset load ends here (a newer load that has started keeps its flag), so
                // the eye toggles below are no longer held back.
                IsLoadingPreset = _isApplyingPresetParameters;
                
                // Trigger UI refresh for all plugins that have UI visibility enabled
                foreach (var item in VSTItemList)
                {
                    if (item.IsShowEye && item.SelectedVST != null && !string.IsNullOrEmpty(item.SelectedVST.Name))
                    {
                        Utils.DeepLogWrite($"Forcing UI visibility for converted slot {item.ItemId - 2}: {item.SelectedVST.Name}");
                        // Trigger UI visibility by manually calling the visibility logic
                        item.IsShowEye = false;
                        await Task.Delay(100);
                        item.IsShowEye = true;
                    }
                }
                
                return;
            }

            var loadData = presetsToLoad[index];
            var (itemId, vstName, presetFile, parameters, chunkData, vstItem) = loadData;
            
            var displaySlot = itemId - 2;
            
            try
            {
                // Find and validate VST3 plugin that matches the VST2 plugin name
                var whiteListItem = vstItem.VSTWhitelist.FirstOrDefault(x => x.Name == vstName);
                // The legacy plugin name is looked up as-is in the whitelist. If there is no
                // plugin with the same name, the slot is flagged as missing and skipped.
                if (whiteListItem == null)
                {
                    Utils.LogWrite(LogEventType.Warning, $"VST3 plugin '{vstName}' not found on system - marking as missing for slot {displaySlot}");
                    
                    // Set the missing plugin name to show the missing plugin message
                    vstItem.MissingPluginName = vstName;
                    Utils.LogWrite(LogEventType.Event, $"Marked plugin '{vstName}' as missing for slot {displaySlot}");
                    
                    // Continue with next plugin instead of returning
                    LoadNextVST2PluginSequentially(presetsToLoad, presetPath, index + 1);
                    return;
                }
                
                Utils.LogWrite(LogEventType.Event, $"VST2→VST3 LOAD {index + 1}/{presetsToLoad.Count}: Loading VST3 plugin '{vstName}' in slot {displaySlot} with FXP parameters");
                
                // Clear any previous missing plugin state before loading
                vstItem.ClearMissingPlugin();
                
                // Set restoration flag BEFORE assigning to trigger preset loading
                vstItem.SetPresetRestorationState(true);
                
                // Set the VST3 plugin (this creates the VST3 stream)
                vstItem.SelectedVST = whiteListItem;
                vstItem.RaisePropertyChanged(nameof(vstItem.SelectedVST));
                
                Utils.LogWrite(LogEventType.Event, $"VST3 plugin loaded for slot {displaySlot}: {vstName}, waiting for readiness...");

                // Poll VST3 plugin readiness before proceeding
                await WaitForPluginReadiness(itemId, vstName, displaySlot);

                // Apply VST2 FXP parameters to the VST3 plugin
                if (parameters.Count > 0 || chunkData != null)
                {
                    Utils.LogWrite(LogEventType.Event, $"[VST2→VST3] VST3 plugin loaded in slot {displaySlot}. VST2 parameters detected but cannot be automatically converted.");
                    
                    // Show notification about the conversion limitation and provide guidance
                    await ShowVST2PresetFlyoutNotification(vstName, displaySlot, parameters.Count);
                    
                    // Additional delay to ensure plugin is fully ready, then try alternative approaches
                    await Task.Delay(100);
                    
                    // Try to apply the VST2 data using alternative methods
                    var conversionSuccess = await TryApplyVST2ParamsAsVST3Preset(vstItem, parameters, vstName);
                    
                    // Either result lets the chain continue. Failure is only logged as a warning.
                    if (conversionSuccess)
                    {
                        Utils.LogWrite(LogEventType.Event, $"[VST2→VST3] Plugin chain loaded successfully for slot {displaySlot}");
                    }
                    else
                    {
                        Utils.LogWrite(LogEventType.Warning, $"[VST2→VST3] Plugin loaded but may need manual configuration for slot {displaySlot}");
                    }
                }
                else
                {
                    Utils.DeepLogWrite($"[VST2→VST3] No VST2 parameters found for slot {displaySlot}");
                }

                // Clear restoration flag AFTER parameters are applied
                vstItem.SetPresetRestorationState(false);
                
                Utils.LogWrite(LogEventType.Event, $"Completed VST2→VST3 conversion for slot {displaySlot}: {vstName} with {parameters.Count} parameters");

                await Task.Delay(300); // Longer delay between plugins for VST2→VST3 conversion
                
                // Process next plugin sequentially
                LoadNextVST2PluginSequentially(presetsToLoad, presetPath, index + 1);
            }
            catch (Exception vst2Error)
            {
                Utils.LogWrite(LogEventType.Error, $"Error in VST2→VST3 conversion for slot {displaySlot}: {vst2Error.Message}");
                vstItem.SetPresetRestorationState(false);
                LoadNextVST2PluginSequentially(presetsToLoad, presetPath, index + 1);
            }
        }

        /// <summary>
        /// Starting a new run cancels the previous run's token first, so that only the latest
        /// request keeps applying presets.
        /// </summary>
        private async void ApplyPresetsSequentially(List<(int itemId, string vstName, string presetFile, VSTItemViewModel vstItem)> presetsToApply, string presetPath, int index)
        {
            // Cancel any previous preset operation to prevent race conditions
            _presetOperationCancellation?.Cancel();
            _presetOperationCancellation = new CancellationTokenSource();
            
            var cancellation = _presetOperationCancellation.Token;
            
            try
            {
                await ApplyPresetsSequentiallyInternal(presetsToApply, presetPath, index, cancellation);
            }
            catch (OperationCanceledException)
            {
                // A cancelled run leaves the restoration flags alone, because the newer run now
                // owns them.
                Utils.DeepLogWrite("Preset operation was cancelled");
                // Don't call SetPresetRestorationState(false) here - let the new operation control it
            }
        }

        /// <summary>
        /// Applies presets only to slots whose current plugin stream is open and matches the saved
        /// name. Slots that do not match are skipped but still have their restoration flag cleared.
        /// </summary>
        private async Task ApplyPresetsSequentiallyInternal(List<(int itemId, string vstName, string presetFile, VSTItemViewModel vstItem)> presetsToApply, string presetPath, int index, CancellationToken cancellationToken)
        {
            if (index >= presetsToApply.Count)
            {
                // All presets applied - parameter application is complete
                _isApplyingPresetParameters = false;
                Utils.DeepLogWrite("All presets applied successfully - parameter application completed");
                return;
            }

            cancellationToken.ThrowIfCancellationRequested();

            var applyData = presetsToApply[index];
            var (itemId, vstName, presetFile, vstItem) = applyData;
            
            try
            {
                // Only apply preset if plugin is loaded in that slot
                if (itemId < VSTPluginList.Count && 
                    VSTPluginList[itemId] != null && 
                    VSTPluginList[itemId].Stream != 0 && 
                    !VSTPluginList[itemId].IsClosed &&
                    VSTPluginList[itemId].Name == vstName &&
                    !string.IsNullOrEmpty(VSTPluginList[itemId].Name))
                {
                    var vstPlugin = VSTPluginList[itemId];
                    // The stream handle captured here is used to detect that the user swapped
                    // plugins while polling or before recall. Either case stops the work for this
                    // slot.
                    var originalStream = vstPlugin.Stream;
                    var displaySlot = itemId - 2;
                    
                    // Add async plugin readiness polling before preset application
                    Utils.LogWrite(LogEventType.Event, $"Waiting for plugin in slot {displaySlot} ({vstPlugin.Name}) to be ready for presets");
                    
                    // Poll plugin readiness with reasonable timeout
                    bool pluginReady = false;
                    var pollAttempts = 0;
                    const int maxPollAttempts = 50;  // 10000ms max wait (50 × 200ms)
                    const int pollInterval = 200;    // Poll every 200ms
                    
                    while (!pluginReady && pollAttempts < maxPollAttempts)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        
                        // Check if plugin stream changed during polling (user switched plugins)
                        if (vstPlugin.Stream != originalStream || !vstPlugin.IsStreamValid())
                        {
                            Utils.LogWrite(LogEventType.Warning, $"Plugin stream changed during readiness check for slot {displaySlot}");
                            break;
                        }
                        
                        // Try to determine if plugin is ready for presets
                        try
                        {
                            // Check plugin readiness by attempting a lightweight operation
                            pluginReady = await Task.Run(() => vstPlugin.IsPluginReadyForPresets(), cancellationToken);
                            
                            if (pluginReady)
                            {
                                Utils.LogWrite(LogEventType.Event, $"Plugin in slot {displaySlot} is ready after {pollAttempts * pollInterval}ms");
                                break;
                            }
                        }
                        catch (Exception pollError)
                        {
                            // Ignore polling errors and continue polling
                            Utils.DeepLogWrite($"Error checking plugin readiness for slot {displaySlot}: {pollError.Message}");
                        }
                        
                        pollAttempts++;
                        // The delay uses the token, so cancelling the run also ends an in-progress
                        // wait.
                        await Task.Delay(pollInterval, cancellationToken);
                    }
                    
                    if (!pluginReady)
                    {
                        Utils.LogWrite(LogEventType.Warning, $"Plugin in slot {displaySlot} never became ready after {maxPollAttempts * pollInterval}ms");
                        vstItem.SetPresetRestorationState(false);
                        // A plugin that never becomes ready is skipped here, and the sequence
                        // goes on with the next slot.
                        await Task.Delay(200, cancellationToken);
                        await ApplyPresetsSequentiallyInternal(presetsToApply, presetPath, index + 1, cancellationToken);
                        return;
                    }
                    
                    cancellationToken.ThrowIfCancellationRequested();
                    
                    // Enhanced validation before preset recall
                    if (vstPlugin.Stream == originalStream && 
                        vstPlugin.Stream != 0 && 
                        !vstPlugin.IsClosed &&
                        vstPlugin.Name == vstName)
                    {
                        try
                        {
                            // Apply preset
                            Utils.LogWrite(LogEventType.Event, $"Applying preset for slot {itemId - 2}: {vstName}");
                            // The stream is checked again right before the recall, because the 10
                            // s readiness window leaves time for the slot to change.
                            await vstPlugin.RecallPreset(presetPath, itemId);
                            
                            // Give plugin UI more time to process the preset
                            await Task.Delay(100, cancellationToken);
                        }
                        catch (Exception presetError)
                        {
                            Utils.LogWrite(LogEventType.Warning, $"Preset recall failed for slot {itemId - 2}: {presetError.Message}");
                            
                            // Check if this is a critical error that might crash the stream
                            if (presetError is AccessViolationException || presetError is System.Runtime.InteropServices.SEHException)
                            {
                                // After a native access fault the stream is treated as unusable.
                                // Marking it closed with a zero stream makes later checks skip it.
                                vstPlugin.IsClosed = true;
                                vstPlugin.Stream = 0;
                            }
                        }
                    }
                }
                
                // Preset restoration complete - allow normal operation for this slot
                vstItem.SetPresetRestorationState(false);
            }
            catch (OperationCanceledException)
            {
                // Re-throw cancellation
                throw;
            }
            catch (Exception error)
            {
                // Any other error is logged and the slot is released, and the chain continues with
                // the next slot after the delay below.
                Utils.LogWrite(LogEventType.Error, $"Error applying preset for slot {itemId - 2}: {error.Message}");
                vstItem.SetPresetRestorationState(false);
            }
            
            // Longer delay between presets to prevent overwhelming plugins
            await Task.Delay(200, cancellationToken);
            
            // Process next preset
            await ApplyPresetsSequentiallyInternal(presetsToApply, presetPath, index + 1, cancellationToken);
        }
    }
}
