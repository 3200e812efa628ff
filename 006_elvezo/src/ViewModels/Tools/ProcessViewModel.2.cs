using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using ReactiveUI;
using Dock.Model.Mvvm.Controls;
using elvezo.Helper;
using elvezo.Models.Tools;

namespace elvezo.ViewModels.Tools
{
    public partial class ProcessViewModel : Tool
    {
        /// 

        /// ENHANCED: Checks plugin readiness with current stream validation and better error handling
        /// 
        private async Task WaitForPluginReadiness(int itemId, string vstName, int displaySlot)
        {
            if (itemId >= VSTPluginList.Count || VSTPluginList[itemId] == null)
            {
                Utils.LogWrite(LogEventType.Warning, $"Plugin not found in VSTPluginList for slot {displaySlot}");
                return;
            }

            VSTPlugin vstPlugin = VSTPluginList[itemId];
            bool pluginReady = false;
            int pollAttempts = 0;

            Utils.LogWrite(LogEventType.Information, $"Checking readiness for slot {displaySlot} ({vstName})...");

            // Wait for plugin to be ready using our ENHANCED validation approach
            while (!pluginReady && pollAttempts < 50) // Max 50 attempts = ~10 seconds
            {
                try
                {
                    // ENHANCED: Check if this stream still exists and is the same plugin
                    if (vstPlugin.Stream != 0 && !vstPlugin.IsClosed && vstPlugin.Name == vstName)
                    {
                        // Readiness is only asked while the stream is live, open and still carries
                        // the expected name.
                        pluginReady = vstPlugin.IsPluginReadyForPresets();

                        if (pluginReady)
                        {
                            // Elapsed time is counted in whole polls, e.g. ready on the third
                            // check gives 2 × 200 = 400ms; the time spent in each readiness call
                            // is not included.
                            Utils.LogWrite(LogEventType.Information, $"Plugin ready for slot {displaySlot} after {pollAttempts * 200}ms");
                            break;
                        }
                    }
                    else
                    {
                        // A mismatch means the slot was emptied, closed or reloaded with another
                        // plugin. The loop ends with pluginReady false, so the "never became
                        // ready" warning below is logged as well.
                        Utils.LogWrite(LogEventType.Warning, $"Plugin validation failed for slot {displaySlot}: Stream={vstPlugin.Stream}, IsClosed={vstPlugin.IsClosed}, Name={vstPlugin.Name}");
                        break; // Plugin was removed or changed
                    }
                }
                catch (Exception ex)
                {
                    // An exception counts as a failed poll; polling continues until the 50-attempt
                    // limit.
                    Utils.DeepLogWrite($"Error checking plugin readiness for slot {displaySlot}: {ex.Message}");
                }

                pollAttempts++;
                await Task.Delay(200); // Poll every 200ms
            }

            if (!pluginReady)
            {
                // 50 × 200 = 10000ms is the nominal limit, not the measured time.
                Utils.LogWrite(LogEventType.Warning, $"Plugin for slot {displaySlot} never became ready after {50 * 200}ms");
            }
        }

        /// 

        /// ENHANCED: Applies preset with exact-order verification and error recovery
        /// 
        private async Task ApplyPresetWithVerification(int itemId, string vstName, string presetFile, int displaySlot)
        {
            if (itemId >= VSTPluginList.Count || VSTPluginList[itemId] == null)
            {
                Utils.LogWrite(LogEventType.Warning, $"Cannot apply preset - plugin not found for slot {displaySlot}");
                return;
            }

            VSTPlugin vstPlugin = VSTPluginList[itemId];
            bool success = false;
            const int maxRetries = 10;
            int attempt = 1;

            while (attempt <= maxRetries && !success)
            {
                try
                {
                    Utils.LogWrite(LogEventType.Information, $"Applying preset for slot {displaySlot} (attempt {attempt}/{maxRetries})");

                    // CRITICAL: Get baseline parameters before preset application
                    var paramsBefore = await ReadPluginParameters(vstPlugin, displaySlot);

                    // Apply preset with longer wait
                    await vstPlugin.RecallPreset(Path.GetDirectoryName(presetFile), itemId);

                    // Wait for preset to take effect
                    await Task.Delay(200);

                    // CRITICAL: Verify preset was actually applied by comparing parameters
                    var paramsAfter = await ReadPluginParameters(vstPlugin, displaySlot);

                    // An empty read (no parameters, no stream or a read error) cannot be compared,
                    // so the attempt counts as a success.
                    if (paramsAfter != null && paramsAfter.Count > 0)
                    {
                        bool parametersChanged = false;

                        // A different parameter count, or nothing readable before the recall, is
                        // taken as proof that the preset changed the plugin.
                        if (paramsBefore == null || paramsBefore.Count == 0 || paramsBefore.Count != paramsAfter.Count)
                        {
                            parametersChanged = true; // Parameters were empty or count changed = preset applied
                        }
                        else
                        {
                            // Check if any parameters actually changed
                            for (int i = 0; i < Math.Min(paramsBefore.Count, paramsAfter.Count); i++)
                            {
                                // The 0.001 tolerance keeps float rounding from counting as a
                                // change. A preset whose values already match the current ones
                                // reads as unchanged and is retried up to maxRetries times.
                                if (Math.Abs(paramsBefore[i] - paramsAfter[i]) > 0.001)
                                {
                                    parametersChanged = true;
                                    break;
                                }
                            }
                        }

                        if (parametersChanged)
                        {
                            success = true;
                            Utils.LogWrite(LogEventType.Information, $"Preset applied successfully for slot {displaySlot} on attempt {attempt}");
                        }
                        else
                        {
                            Utils.LogWrite(LogEventType.Warning, $"Parameters unchanged after preset application for slot {displaySlot} (attempt {attempt})");
                        }
                    }
                    else
                    {
                        // For plugins that don't report readable parameters, assume success
                        success = true;
                        Utils.LogWrite(LogEventType.Information, $"Preset applied for slot {displaySlot} (attempt {attempt}) - cannot verify parameters");
                    }
                }
                catch (Exception ex)
                {
                    Utils.LogWrite(LogEventType.Warning, $"Preset application failed for slot {displaySlot} (attempt {attempt}): {ex.Message}");
                }

                // There is no pause after the last attempt, so the worst case adds 9 × 500 ms of
                // waiting on top of ten recalls.
                if (!success && attempt < maxRetries)
                {
                    await Task.Delay(500); // Longer wait between retries
                }

                attempt++;
            }

            if (!success)
            {
                Utils.LogWrite(LogEventType.Error, $"FAILED: Could not apply preset for slot {displaySlot} after {maxRetries} attempts");
            }
        }

        /// 

        /// ENHANCED: Parameter retry mechanism for cross-OS differences
        /// Re-applies the preset, retrying on failure, to ensure parameters are correctly set
        /// 
        private async Task ReapplyPresetParametersOnly(int itemId, string vstName, string presetFile, int displaySlot)
        {
            if (itemId >= VSTPluginList.Count || VSTPluginList[itemId] == null)
            {
                Utils.DeepLogWrite($"Cannot reapply parameters - plugin not found for slot {displaySlot}");
                return;
            }

            VSTPlugin vstPlugin = VSTPluginList[itemId];
            int attempt = 1;
            const int retries = 3;

            while (attempt <= retries)
            {
                try
                {
                    Utils.DeepLogWrite($"PARAMETER RETRY for slot {displaySlot} (attempt {attempt}/{retries}) - ensuring parameters are correct");

                    // Re-recall the EXACT same preset to overwrite any incorrect parameters
                    await vstPlugin.RecallPreset(presetFile, itemId);

                    // Wait for parameter changes to take effect
                    await Task.Delay(300);

                    Utils.DeepLogWrite($"PARAMETER RETRY completed for slot {displaySlot} (attempt {attempt})");

                    // Leaves after the first recall that does not throw; only exceptions cause
                    // another of the up to 3 attempts.
                    break;
                }
                catch (Exception ex)
                {
                    Utils.DeepLogWrite($"Parameter retry failed for slot {displaySlot} (attempt {attempt}): {ex.Message}");
                }

                if (attempt < retries)
                {
                    await Task.Delay(200); // Wait between retries
                }

                attempt++;
            }
        }

        /// 

        /// Helper method to safely read plugin parameters for verification
        /// 
        private async Task<List<double>> ReadPluginParameters(VSTPlugin vstPlugin, int displaySlot)
        {
            try
            {
                // Basic validation
                if (vstPlugin.Stream == 0 || vstPlugin.IsClosed)
                {
                    // An empty list, never null, means "cannot read"; the verification step treats
                    // it as nothing to compare.
                    return new List<double>();
                }

                // Give plugin a moment if it's recently restored
                await Task.Run(() => { }); // Just yield control briefly

                // Get actual parameter count
                int paramCount = VSTPlugin.BASS_VST3_GetParamCount(vstPlugin.Stream);

                if (paramCount <= 0)
                {
                    return new List<double>();
                }

                // At most the first 100 parameters are read, so verification only sees changes
                // within that range.
                var parameters = new List<double>();

                // Read all parameters with safe access
                for (int i = 0; i < Math.Min(paramCount, 100); i++) // Limit to first 100 for safety
                {
                    try
                    {
                        double paramValue = VSTPlugin.BASS_VST3_GetParam(vstPlugin.Stream, i);

                        parameters.Add(paramValue);
                    }
                    catch
                    {
                        // Reading stops at the first failing index, so the list can be shorter
                        // than paramCount.
                        break; // Parameter index out of range
                    }
                }

                return parameters;
            }
            catch (Exception ex)
            {
                Utils.DeepLogWrite($"Error reading parameters for slot {displaySlot}: {ex.Message}");
                // Errors are only deep-logged and give an empty list, which the verification step
                // treats as unverifiable.
                return new List<double>();
            }
        }

        /// 

        /// Updated LoadNextVST2PluginSequentially to wait for readiness before applying params
        /// 
        private async void LoadNextVST2PluginSequentially(List<(int itemId, string vstName, string presetFile, List<float> parameters, byte[] chunkData, VSTItemViewModel vstItem)> presetsToLoad, string presetPath, int index)
        {
            // Once the index passes the end, every slot's restoration state is cleared, not only
            // the ones in this list.
            if (index >= presetsToLoad.Count)
            {
                Utils.DeepLogWrite("All VST2 plugins loaded sequentially with FXP parameter transfer complete");

                foreach (var item in VSTItemList)
                {
                    item.SetPresetRestorationState(false);
                }

                // Clear parameter application flag
                _isApplyingPresetParameters = false;

                // Force UI refresh for VST2 preset loading completion
                Utils.DeepLogWrite("VST2 to VST3 conversion completed successfully");

                // CRITICAL: Force UI refresh by temporarily hiding and re-showing plugin UIs
                Utils.DeepLogWrite("Forcing UI visibility for converted VST2 plugins");
                await Task.Delay(500);
                // The preset load ends here (a newer load that has started keeps its flag), so
                // the eye toggles below are no longer held back.
                IsLoadingPreset = _isApplyingPresetParameters;

                // Each visible slot with a named plugin has IsShowEye switched off for 100 ms and
                // then on again, one slot after another.
                foreach (var item in VSTItemList)
                {
                    if (item.IsShowEye && item.SelectedVST != null && !string.IsNullOrEmpty(item.SelectedVST.Name))
                    {
                        Utils.DeepLogWrite($"Forcing UI visibility for converted slot {item.ItemId - 2}: {item.SelectedVST.Name}");

                        // Temporarily disable and re-enable to force UI refresh
                        item.IsShowEye = false;
                        await Task.Delay(100);
                        item.IsShowEye = true;
                    }
                }

                return;
            }

            var (itemId, vstName, presetFile, parameters, chunkData, vstItem) = presetsToLoad[index];
            // Display slots are offset by 2 from item ids, e.g. itemId 5 is shown as slot 3.
            int displaySlot = itemId - 2;

            try
            {
                // Find the VST3 plugin in the list
                var vstPlugin = vstItem.VSTWhitelist.FirstOrDefault(x => x.Name == vstName);
                // The match is on the exact Name in this slot's own whitelist.
                if (vstPlugin == null)
                {
                    // A missing plugin does not stop the chain; the slot is marked and loading
                    // goes on with the next index.
                    Utils.LogWrite(LogEventType.Warning, $"VST3 plugin '{vstName}' not found on system - marking as missing for slot {displaySlot}");

                    vstItem.MissingPluginName = vstName;

                    Utils.LogWrite(LogEventType.Information, $"Marked plugin '{vstName}' as missing for slot {displaySlot}");

                    // Continue to next plugin
                    LoadNextVST2PluginSequentially(presetsToLoad, presetPath, index + 1);
                    return;
                }

                Utils.LogWrite(LogEventType.Information, $"VST2→VST3 LOAD {index + 1}/{presetsToLoad.Count}: Loading VST3 plugin '{vstName}' in slot {displaySlot} with FXP parameters");

                // Load the VST3 plugin in the target slot
                vstItem.ClearMissingPlugin();

                // Set preset restoration flag to keep UI enabled during loading
                vstItem.SetPresetRestorationState(true);

                // WaitForPluginReadiness looks for this name in VSTPluginList[itemId]; if that
                // entry is absent or shorter than itemId it returns at once.
                vstItem.SelectedVST = vstPlugin;
                vstItem.RaisePropertyChanged(nameof(vstItem.SelectedVST));

                Utils.LogWrite(LogEventType.Information, $"VST3 plugin loaded for slot {displaySlot}: {vstName}, waiting for readiness...");

                // Wait for plugin to be fully loaded and ready
                await WaitForPluginReadiness(itemId, vstName, displaySlot);

                // A chunk alone also enters this branch, so the reported parameter count may be 0.
                if (parameters.Count > 0 || chunkData != null)
                {
                    Utils.LogWrite(LogEventType.Information, $"[VST2→VST3] VST3 plugin loaded in slot {displaySlot}. VST2 parameters detected but cannot be automatically converted.");

                    // Show the preset saving method flyout to inform user
                    await ShowVST2PresetFlyoutNotification(vstName, displaySlot, parameters.Count);

                    // Wait for UI to process the dialog properly
                    await Task.Delay(100);

                    // Attempt to apply parameters as VST3 preset for proper display
                    if (await TryApplyVST2ParamsAsVST3Preset(vstItem, parameters, vstName))
                    {
                        Utils.LogWrite(LogEventType.Information, $"[VST2→VST3] Plugin chain loaded successfully for slot {displaySlot}");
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

                // Clear preset restoration flag after VST2 loading is complete
                vstItem.SetPresetRestorationState(false);

                Utils.LogWrite(LogEventType.Information, $"Completed VST2→VST3 conversion for slot {displaySlot}: {vstName} with {parameters.Count} parameters");

                // Wait before loading next plugin to prevent conflicts
                await Task.Delay(300);

                // Continue to next VST2 plugin
                LoadNextVST2PluginSequentially(presetsToLoad, presetPath, index + 1);
            }
            catch (Exception ex)
            {
                // Any error clears this slot's restoration state and continues with the next
                // entry, so one failing slot does not stop the later ones.
                Utils.LogWrite(LogEventType.Error, $"Error in VST2→VST3 conversion for slot {displaySlot}: {ex.Message}");

                // Clear preset restoration flag even on error
                vstItem.SetPresetRestorationState(false);
                // Continue to next VST2 plugin even on error
                LoadNextVST2PluginSequentially(presetsToLoad, presetPath, index + 1);
            }
        }

        private async void ApplyPresetsSequentially(List<(int itemId, string vstName, string presetFile, VSTItemViewModel vstItem)> presetsToApply, string presetPath, int index)
        {
            // Both this method and ApplyAllPresetsAfterLoading use the same
            // _presetOperationCancellation, so starting either one cancels whichever run was in
            // progress. The old run stops at its next cancellation check.
            _presetOperationCancellation?.Cancel();
            _presetOperationCancellation = new CancellationTokenSource();
            var cancellationToken = _presetOperationCancellation.Token;

            try
            {
                await ApplyPresetsSequentiallyInternal(presetsToApply, presetPath, index, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is caught here because an exception that escapes an async void
                // method cannot be observed by any caller.
                Utils.DeepLogWrite("Preset operation was cancelled");
            }
        }

        private async Task ApplyPresetsSequentiallyInternal(List<(int itemId, string vstName, string presetFile, VSTItemViewModel vstItem)> presetsToApply, string presetPath, int index, CancellationToken cancellationToken)
        {
            // Only a chain that reaches the end clears _isApplyingPresetParameters; a cancelled
            // chain leaves it as it was.
            if (index >= presetsToApply.Count)
            {
                _isApplyingPresetParameters = false;
                Utils.DeepLogWrite("All presets applied successfully - parameter application completed");
                return;
            }

            // 检查是否被取消
            cancellationToken.ThrowIfCancellationRequested();

            // The slot must still hold an open stream whose non-empty name equals the saved one;
            // otherwise no preset is recalled and the chain moves on.
            var (itemId, vstName, presetFile, vstItem) = presetsToApply[index];

            try
            {
                // Validate that the plugin is still loaded in the slot
                if (itemId < VSTPluginList.Count && VSTPluginList[itemId] != null && VSTPluginList[itemId].Stream != 0 && !VSTPluginList[itemId].IsClosed && VSTPluginList[itemId].Name == vstName && !string.IsNullOrEmpty(VSTPluginList[itemId].Name))
                {
                    VSTPlugin vstPlugin = VSTPluginList[itemId];
                    // A reload of the slot gives it a new stream handle, so comparing against this
                    // value detects replacement even when the name is unchanged.
                    int originalStream = vstPlugin.Stream; // Track the original stream to detect changes
                    int displaySlot = itemId - 2;

                    Utils.LogWrite(LogEventType.Information, $"Waiting for plugin in slot {displaySlot} ({vstPlugin.Name}) to be ready for presets");

                    // Poll plugin readiness with proper cancellation checks
                    bool pluginReady = false;
                    int pollAttempts = 0;

                    while (!pluginReady && pollAttempts < 50) // Max 50 attempts = ~10 seconds
                    {
                        // 检查取消令牌
                        cancellationToken.ThrowIfCancellationRequested();

                        // Check if stream changed or plugin was removed
                        if (vstPlugin.Stream != originalStream || !vstPlugin.IsStreamValid())
                        {
                            Utils.LogWrite(LogEventType.Warning, $"Plugin stream changed during readiness check for slot {displaySlot}");
                            break;
                        }

                        try
                        {
                            // Use background thread for plugin readiness check
                            pluginReady = await Task.Run(() => vstPlugin.IsPluginReadyForPresets(), cancellationToken);

                            if (pluginReady)
                            {
                                Utils.LogWrite(LogEventType.Information, $"Plugin in slot {displaySlot} is ready after {pollAttempts * 200}ms");
                                break;
                            }
                        }
                        catch (Exception ex)
                        {
                            // Task.Run throws OperationCanceledException if the token is already
                            // cancelled, and that lands in this catch like any other error; the
                            // Task.Delay below then throws it again and ends the chain.
                            Utils.DeepLogWrite($"Error checking plugin readiness for slot {displaySlot}: {ex.Message}");
                        }

                        pollAttempts++;
                        await Task.Delay(200, cancellationToken); // Poll every 200ms with cancellation support
                    }

                    if (!pluginReady)
                    {
                        Utils.LogWrite(LogEventType.Warning, $"Plugin in slot {displaySlot} never became ready after {50 * 200}ms");
                        vstItem.SetPresetRestorationState(false);
                        // No preset is recalled for this slot, but the chain still goes on to the
                        // presets after this index. The same happens after the stream-change
                        // break above, because pluginReady is still false.
                    }

                    // Check cancellation before applying preset
                    cancellationToken.ThrowIfCancellationRequested();

                    // Final validation before applying preset
                    if (pluginReady && vstPlugin.Stream == originalStream && vstPlugin.Stream != 0 && !vstPlugin.IsClosed && vstPlugin.Name == vstName)
                    {
                        try
                        {
                            // The whole presetPath is passed here, not a path built from
                            // presetFile.
                            Utils.LogWrite(LogEventType.Information, $"Applying preset for slot {itemId - 2}: {vstName}");
                            await vstPlugin.RecallPreset(presetPath, itemId);

                            // Wait for preset to be applied with cancellation support
                            await Task.Delay(100, cancellationToken);
                        }
                        catch (Exception ex)
                        {
                            // A cancellation during the 100 ms delay above is caught here and
                            // logged as a recall failure; the Task.Delay after this slot throws it
                            // again and stops the chain.
                            Utils.LogWrite(LogEventType.Warning, $"Preset recall failed for slot {itemId - 2}: {ex.Message}");

                            // Mark plugin as invalid if it threw a memory exception
                            if (ex is AccessViolationException || ex is SEHException)
                            {
                                // Zero Stream and IsClosed = true make every later validity check
                                // in this class skip this plugin.
                                vstPlugin.IsClosed = true;
                                vstPlugin.Stream = 0;
                            }
                        }
                    }
                }

                // Clear the preset restoration flag for this plugin now that preset loading is complete
                vstItem.SetPresetRestorationState(false);
            }
            catch (OperationCanceledException)
            {
                // Re-throw cancellation to stop the entire chain
                throw;
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, $"Error applying preset for slot {itemId - 2}: {ex.Message}");
                vstItem.SetPresetRestorationState(false);
            }

            // Add a delay between preset applications with cancellation support
            await Task.Delay(200, cancellationToken);

            // Continue with recursion using Task-based approach
            await ApplyPresetsSequentiallyInternal(presetsToApply, presetPath, index + 1, cancellationToken);
        }

        /// 

        /// Fallback method: Apply presets after all plugins are loaded - ENHANCED VERSION
        /// Uses background threads to avoid UI blocking during plugin initialization
        /// 

        /// Presets to apply with plugin information
        /// Path to preset files
        /// Handles the complexity of plugin loading, readiness detection, and preset application
        /// 
        private async void ApplyAllPresetsAfterLoading(List<(int itemId, string vstName, string presetFile, VSTItemViewModel vstItem)> presetsToApply, string presetPath)
        {
            _presetOperationCancellation?.Cancel();
            _presetOperationCancellation = new CancellationTokenSource();
            var cancellationToken = _presetOperationCancellation.Token;

            try
            {
                // ENHANCED: Add initial stabilization delay
                Utils.DeepLogWrite("Waiting for all plugins to be fully ready before applying presets");
                // A cancellation during this delay goes to the OperationCanceledException handler
                // before any recall starts.
                await Task.Delay(1000, cancellationToken); // Give all plugins time to fully initialize

                // Apply presets quickly but with lighter operations
                var applicationTasks = new List<Task>();

                // Presets are started together, one task per slot; unlike the sequential chain,
                // their order of completion is not fixed.
                foreach (var (itemId, vstName, presetFile, vstItem) in presetsToApply)
                {
                    // Use Task.Run to move plugin operations off UI thread
                    var applicationTask = Task.Run(async () =>
                    {
                        try
                        {
                            // Quick validation before preset application
                            if (itemId < VSTPluginList.Count &&
                                VSTPluginList[itemId] != null &&
                                VSTPluginList[itemId].Stream != 0 &&
                                !VSTPluginList[itemId].IsClosed &&
                                VSTPluginList[itemId].Name == vstName)
                            {
                                // The full file path is built here, while the sequential chain
                                // passes only presetPath.
                                string fullPresetPath = Path.Combine(presetPath, presetFile);

                                Utils.LogWrite(LogEventType.Information, $"Applying preset for slot {itemId - 2}: {vstName}");

                                // Just apply the preset without complex verification
                                await VSTPluginList[itemId].RecallPreset(fullPresetPath, itemId);
                            }
                            else
                            {
                                Utils.DeepLogWrite($"Plugin validation failed for slot {itemId - 2}: {vstName}");
                            }
                        }
                        catch (Exception ex)
                        {
                            Utils.LogWrite(LogEventType.Warning, $"Preset application failed for slot {itemId - 2}: {ex.Message}");
                        }
                        finally
                        {
                            // Always clear the preset restoration flag
                            vstItem.SetPresetRestorationState(false);
                        }
                    }, cancellationToken);

                    // The token passed to Task.Run only keeps a task from starting once cancelled;
                    // a recall already running is not interrupted.
                    applicationTasks.Add(applicationTask);
                }

                // Wait for all applications to complete
                Utils.DeepLogWrite($"Waiting for {applicationTasks.Count} preset applications to complete");
                // Errors inside the tasks are caught there, so WhenAll throws only for tasks
                // cancelled before they started.
                await Task.WhenAll(applicationTasks);

                Utils.DeepLogWrite("All preset applications completed");
            }
            catch (OperationCanceledException)
            {
                Utils.DeepLogWrite("Preset operation was cancelled");
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "Error in ApplyAllPresetsAfterLoading: " + ex.Message);
            }
            finally
            {
                // Force clear all flags
                foreach (var (_, _, _, vstItem) in presetsToApply)
                {
                    // This also runs after cancellation, covering slots whose tasks never started;
                    // clearing again after the per-task finally has no further effect here.
                    vstItem.SetPresetRestorationState(false);
                }
            }
        }
    }
}
