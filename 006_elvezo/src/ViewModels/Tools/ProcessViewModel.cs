using System;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Collections.Generic;

using elvezo.Helper;
using elvezo.Models.Tools;

using ReactiveUI;
using System.Reactive.Linq;
using System.Reactive.Concurrency;
using Dock.Model.Mvvm.Controls;
using System.Threading.Tasks;

namespace elvezo.ViewModels.Tools
{
	public partial class ProcessViewModel : Tool
	{
		/// <summary>
		/// Unified method to reset all VST plugins - unloads them and clears all slots
		/// </summary>
		private void ResetAllVSTPlugins()
		{
			// The previous flag is restored rather than cleared, so a reset called during a preset
			// load does not end that load's guard.
			bool prevLoading = IsLoadingPreset;
			try
			{
				IsLoadingPreset = true;

				// First, properly close all VST plugins to ensure clean unload
				foreach (var plugin in VSTPluginList)
				{
					if (plugin != null)
					{
						try
						{
							// Each Close failure is swallowed on its own, so one plugin cannot
							// stop the others from closing.
							plugin.Close();
						}
						catch (Exception)
						{
							// Silent error handling - plugin might already be closed or unloaded
						}
					}
				}

				// Then clear all VST items in the UI
				foreach (var item in VSTItemList)
				{
					if (item != null)
					{
						try
						{
							item.OnNoEffect();
						}
						catch (Exception)
						{
							// Silent error handling for cleanup
						}
					}
				}

				// Update button states after clearing all plugins
				UpdateButtonStates();
			}
			catch (Exception ex)
			{
				Utils.LogWrite(LogEventType.Error, $"Error resetting VST plugins: {ex.Message}");
			}
			finally
			{
				IsLoadingPreset = prevLoading;
			}
		}

		/// <summary>
		/// Prepare and load a preset:
		/// 1. Clear existing slots
		/// 2. Add enough slots for the preset
		/// 3. Load plugins and preset parameters sequentially
		/// 4. Load visibility settings from XML
		/// </summary>
		/// <param name="preset">The preset to load</param>
		private void PrepareAndLoadPreset(VSTPresetItemViewModel preset)
		{
			try
			{
				// Prevent loading multiple presets simultaneously
				if (IsLoadingPreset)
				{
					Utils.DeepLogWrite($"Preset loading already in progress, ignoring request for: {preset.Title}");
					return;
				}

				IsLoadingPreset = true;

				if (preset.Title == DEFAULT_RACK_TEXT)
				{
					Utils.DeepLogWrite("Processing Reset Rack - clearing all VST slots");
					
					// Clear all slots
					Utils.DeepLogWrite("Reset Rack: Clearing slots and resetting bypass states");
					foreach (var item in VSTItemList)
					{
						item.OnNoEffect();
						item.chkBypassVSTActive = false; // Ensure bypass is reset
						// ItemId - 2 is the zero-based slot shown in logs; VSTItemList[i] has
						// ItemId i + 2.
						Utils.DeepLogWrite($"Reset bypass for slot {item.ItemId - 2}: {item.chkBypassVSTActive}");
					}
					
					// Clear any missing plugins from dropdown items
					Utils.DeepLogWrite("Reset Rack: Force clearing missing plugins from dropdowns");
					ClearMissingPluginsFromDropdowns();
					
					// Refresh dropdowns
					RefreshVSTDropdowns(true);
					
					// This path returns before the scheduled callback that clears the flag
					// otherwise, so it must clear it itself.
					IsLoadingPreset = false;
					Utils.DeepLogWrite("Reset Rack completed");
					return;
				}

				Utils.DeepLogWrite("Loading preset: " + preset.Title);

				// Step 1: Clear existing slots
				Utils.DeepLogWrite("Step 1: Clearing all VST slots and closing UIs");
				
				// Clear any missing plugins from dropdown lists before loading new preset
				ClearMissingPluginsFromDropdowns();
				
				foreach (var item in VSTItemList)
				{
					item.OnNoEffect();
					item.chkBypassVSTActive = false; // Reset bypass state before loading preset
				}

				FillVSTPlugins(); // Initialize plugin list if needed

				// Force clear existing preset files to ensure clean load
				string presetCachePath = Path.Combine(Utils.GetVSTRackFolder(), "_default");
				// Cached .preset and .xml files are removed before loading. A file that cannot be
				// deleted is left in place and loading continues.
				if (Directory.Exists(presetCachePath))
				{
					// Delete all preset files to force fresh load from source
					foreach (string file in Directory.GetFiles(presetCachePath, "*.preset"))
					{
						try {
							File.Delete(file);
						}
						catch {
							// Ignore delete errors
						}
					}
					
					// Also delete the current preset selection XML
					foreach (string file in Directory.GetFiles(presetCachePath, "*.xml"))
					{
						try {
							File.Delete(file);
						}
						catch {
							// Ignore delete errors
						}
					}
				}

				// Detect number of plugins BEFORE calculating slots
				string[] vst3Files = Directory.GetFiles(preset.FullPath, "*.preset");
				int resolvedSlots = 0;
				
				// Parse .preset files
				foreach (string file in vst3Files)
				{
					string[] parts = new FileInfo(file).Name.Split("_");
					if (parts.Length >= 2 && int.TryParse(parts[0], out int oldSlot))
					{
						// Prefixes 0 and 1 are kept and higher ones gain 1, so requiredSlots
						// equals the highest prefix. For example, files "1_A.preset" and
						// "3_B.preset" give 1 and 4, so resolvedSlots is 4 and requiredSlots is 3.
						// With no numbered files, requiredSlots is -1 and no slot is added.
						int item = (oldSlot <= 1 ? oldSlot : oldSlot + 1);
						resolvedSlots = Math.Max(resolvedSlots, item);
					}
				}
				
				// Calculate how many slots we need based on actual detected plugins
				int requiredSlots = resolvedSlots - 1;

				// Add enough VST slots to accommodate the actual plugins in the preset
				while (VSTItemList.Count < requiredSlots)
				{
					// This loop ends only if each OnAddVSTSlot call grows VSTItemList.
					OnAddVSTSlot();
				}

				// Step 2: Load plugins by simulating user dropdown selection
				Utils.DeepLogWrite("Step 2: Loading plugins by simulating user dropdown selections");
				
				// Directly load plugins and presets from the files
				_isApplyingPresetParameters = true; // Mark that parameters are about to be applied
				LoadPresetsIntoSlotsDirectly(preset.FullPath);

				// Step 3: Load preset visibility settings from XML
				Utils.DeepLogWrite("Step 3: Loading XML visibility settings (UIs will be shown after sequential loading completes)");
				
				// This runs about 100 ms later on the UI thread, after
				// LoadPresetsIntoSlotsDirectly has already returned at the first await of the
				// sequential chain. _isApplyingPresetParameters stays true until the chain reaches
				// its base case, and IsLoadingPreset with it, so a new request waits for the chain.
				RxApp.MainThreadScheduler.Schedule(TimeSpan.FromMilliseconds(100), () =>
				{
					LoadVSTStateFromXml(preset.FullPath, false); // false = don't apply parameters
					
					EndPresetRestoration();
					IsLoadingPreset = _isApplyingPresetParameters; // Cleared now unless the chain still loads
					Utils.DeepLogWrite($"XML visibility loaded - IsLoadingPreset: {IsLoadingPreset}, applying parameters: {_isApplyingPresetParameters}");
					Utils.DeepLogWrite("UIs will be shown after all plugins load sequentially");
				});

			}
			catch (Exception ex)
			{
				// Clearing the flag here keeps a failed load from blocking every later request.
				Utils.LogWrite(LogEventType.Error, "Error loading preset " + preset.Title + ": " + ex.Message);
				IsLoadingPreset = false; // Clear flag on error
				_isApplyingPresetParameters = false;
			}
		}

		/// <summary>
		/// Set plugin names from preset files without triggering dropdown events
		/// </summary>
		private void SetPluginNamesFromPreset(string presetPath)
		{
			foreach (string file in Directory.GetFiles(presetPath, "*.preset"))
			{
				// The plugin name is the text between the first and second underscore. ".preset"
				// is stripped only when the name has no further underscore.
				string[] parts = new FileInfo(file).Name.Split("_");
				if (parts.Length >= 2 && int.TryParse(parts[0], out int slotIndex))
				{
					int itemId = slotIndex + 1;
					// Prefix n maps to itemId n + 1 and to VSTItemList[n - 1], so only prefixes 1
					// to Count are used. For example, "2_X.preset" goes to VSTItemList[1]; prefix
					// 0 and larger prefixes are skipped.
					if (itemId >= 2 && itemId < VSTItemList.Count + 2)
					{
						string vstName = parts[1];
						if (vstName.EndsWith(".preset"))
							vstName = vstName.Substring(0, vstName.Length - 7);

						var vstItem = VSTItemList[itemId - 2];
						// This only logs a match; SelectedVST is not changed.
						var plugin = vstItem.FilterVSTWhitelist.FirstOrDefault(x => x.Name == vstName);
						if (plugin != null)
						{
							Utils.DeepLogWrite($"Found plugin for slot {itemId - 2}: {vstName} (dropdown update skipped)");
						}
					}
				}
			}
		}

		/// <summary>
		/// Load plugins by simulating the exact user action of selecting from dropdown
		/// This triggers the automatic DLL loading through the SelectionChanged event
		/// </summary>
		private void LoadPluginsByDropdownSelection(string presetPath)
		{
			foreach (string file in Directory.GetFiles(presetPath, "*.preset"))
			{
				string[] parts = new FileInfo(file).Name.Split("_");
				if (parts.Length >= 2 && int.TryParse(parts[0], out int slotIndex))
				{
					int itemId = slotIndex + 1;
					if (itemId >= 2 && itemId < VSTItemList.Count + 2)
					{
						string vstName = parts[1];
						if (vstName.EndsWith(".preset"))
							vstName = vstName.Substring(0, vstName.Length - 7);

						var vstItem = VSTItemList[itemId - 2];
						var plugin = vstItem.VSTWhitelist.FirstOrDefault(x => x.Name == vstName);
						if (plugin != null)
						{
							// Simulate user selecting from dropdown - this triggers the automatic DLL loading
							Utils.DeepLogWrite($"Loading plugin for slot {itemId - 2} by setting dropdown selection: {vstName}");
							
							Utils.DeepLogWrite("Before selection - SelectedVST: " + (vstItem.SelectedVST?.Name ?? "NULL"));
							
							// Mark this VSTItemViewModel as being in preset restoration mode
							vstItem.SetPresetRestorationState(true);
							
							vstItem.SelectedVST = plugin;
							
							Utils.DeepLogWrite("After selection - SelectedVST: " + (vstItem.SelectedVST?.Name ?? "NULL"));
							
							// Trigger UI refresh
							vstItem.RaisePropertyChanged(nameof(vstItem.SelectedVST));
							
							// Small delay to ensure plugin loads, then load preset parameters
							Task.Delay(500).ContinueWith(async _ =>
							{
								try
								{
									// Check if preset loading was cancelled/interrupted
									if (!IsLoadingPreset)
									{
										Utils.DeepLogWrite($"Preset loading was cancelled before parameter application for slot {itemId - 2}");
										vstItem.SetPresetRestorationState(false);
										return;
									}
									
									// Double-check plugin is ready before loading preset
									int retryCount = 0;
									const int maxRetries = 5;
									bool pluginReady = false;
									
									// Up to 5 checks with a 100 ms wait between them, so at most
									// about 400 ms on top of the initial 500 ms delay.
									while (retryCount < maxRetries && !pluginReady)
									{
										// VSTPluginList is indexed by itemId itself, unlike
										// VSTItemList, which uses itemId - 2. The name check
										// rejects a slot that meanwhile holds a different plugin.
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
										if (retryCount < maxRetries)
										{
											Utils.DeepLogWrite($"Plugin not ready for slot {itemId - 2}, retry {retryCount}/{maxRetries}");
											await Task.Delay(100);
										}
									}
									
									if (pluginReady)
									{
										Utils.DeepLogWrite($"Loading preset parameters for slot {itemId - 2}: {vstName} (Stream: {VSTPluginList[itemId].Stream})");
										
										// Load preset parameters
										await VSTPluginList[itemId].RecallPreset(presetPath, itemId);
										
										Utils.DeepLogWrite($"Preset parameters loaded for slot {itemId - 2}");
									}
									else
									{
										// Bounds are checked again because the plugin list may
										// have changed while retrying.
										Utils.LogWrite(LogEventType.Warning, $"Plugin not ready after {maxRetries} retries for slot {itemId - 2} - Stream: {(itemId < VSTPluginList.Count && VSTPluginList[itemId] != null ? VSTPluginList[itemId].Stream.ToString() : "NULL")}, Name: {(itemId < VSTPluginList.Count && VSTPluginList[itemId] != null ? VSTPluginList[itemId].Name : "NULL")}");
									}
									
									// Clear preset restoration state after attempt
									vstItem.SetPresetRestorationState(false);
								}
								catch (Exception ex)
								{
									Utils.LogWrite(LogEventType.Error, $"Error loading preset parameters for slot {itemId - 2}: {ex.Message}");
									// Ensure we always clear the restoration state
									vstItem.SetPresetRestorationState(false);
								}
							});
							
							Utils.DeepLogWrite("Final check - SelectedVST: " + (vstItem.SelectedVST?.Name ?? "NULL"));
						}
						else
						{
							Utils.LogWrite(LogEventType.Warning, $"Plugin '{vstName}' not found in dropdown for slot {itemId - 2}");
						}
					}
				}
			}
			
			// Final verification - check all dropdown selections
			Utils.DeepLogWrite("Verifying dropdown selections after plugin loading:");
			for (int i = 0; i < VSTItemList.Count; i++)
			{
				var item = VSTItemList[i];
				Utils.DeepLogWrite($"Slot {i + 1} dropdown shows: {item.SelectedVST?.Name ?? "NOTHING SELECTED"}");
			}
		}

		private void LoadPresetsIntoSlotsDirectly(string presetPath)
		{
			// Clear missing plugin flags before loading new preset
			foreach (var item in VSTItemList)
			{
				// Missing-plugin flags from the previous preset are cleared so they do not carry
				// over to slots this preset leaves empty.
				item.ClearMissingPlugin();
			}

			// Check if this is a VST2 preset (.fxp files)
			if (IsVST2Preset(presetPath))
			{
				Utils.DeepLogWrite($"Detected VST2 preset - loading .fxp files and mapping to VST3 plugins");
				
				var vst2Data = LoadVST2PresetsData(presetPath);
				if (vst2Data.Count > 0)
				{
					Utils.DeepLogWrite($"Loading {vst2Data.Count} VST2 plugins SEQUENTIALLY with parameter transfer");
					LoadNextVST2PluginSequentially(vst2Data, presetPath, 0);
				}
				else
				{
					Utils.DeepLogWrite("No valid VST2 presets found to load");
					_isApplyingPresetParameters = false;
				}
				return;
			}

			// Handle VST3 preset loading (.preset files)
			Utils.DeepLogWrite($"Detected VST3 preset - loading .preset files");
			
			var vst3Data = LoadVST3PresetsData(presetPath);
			if (vst3Data.Count > 0)
			{
				Utils.DeepLogWrite($"Loading {vst3Data.Count} VST3 plugins SEQUENTIALLY");
				LoadNextPluginSequentially(vst3Data, presetPath, 0);
			}
			else
			{
				Utils.DeepLogWrite("No valid VST3 presets found to load");
				_isApplyingPresetParameters = false;
			}
		}

		/// <summary>
		/// Load VST3 preset data into a structured list for sequential processing
		/// </summary>
		private List<(int itemId, string vstName, string presetFile, VSTItemViewModel vstItem)> LoadVST3PresetsData(string presetPath)
		{
			// Directory.GetFiles gives no guaranteed order, so the list is sorted by itemId before
			// return. Files with the same prefix are all kept, and OrderBy keeps their relative
			// order, so they load one after another into the same slot.
			string[] presetFiles = Directory.GetFiles(presetPath, "*.preset");
			var presetsToLoad = new List<(int itemId, string vstName, string presetFile, VSTItemViewModel vstItem)>();
			
			// First, collect all presets and sort by slot index to ensure correct load order
			Utils.DeepLogWrite("Collecting presets and sorting by slot order");
			foreach (string file in presetFiles)
			{
				string[] parts = new FileInfo(file).Name.Split("_");
				if (parts.Length >= 2 && int.TryParse(parts[0], out int slotIndex))
				{
					int itemId = slotIndex + 1;
					if (itemId >= 2 && itemId < VSTItemList.Count + 2)
					{
						string vstName = parts[1];
						if (vstName.EndsWith(".preset"))
							vstName = vstName.Substring(0, vstName.Length - 7);

						var vstItem = VSTItemList[itemId - 2];
						presetsToLoad.Add((itemId, vstName, file, vstItem));
					}
				}
			}
			
			// Sort presets by itemId to ensure correct slot order (Slot 1 -> Slot 2 -> etc.)
			presetsToLoad = presetsToLoad.OrderBy(x => x.itemId).ToList();
			
			return presetsToLoad;
		}

		/// <summary>
		/// Re-check the UI visibility of a loaded plugin
		/// </summary>
		private async Task ShowDebugDialog(string pluginName, int slotIndex, string presetFile)
		{
			try
			{
				// slotIndex here is the zero-based display slot, matching ItemId - 2.
				var vstItem = VSTItemList.FirstOrDefault(x => x.ItemId == slotIndex + 2);
				if (vstItem == null) return;
				
				Utils.DeepLogWrite($"Auto-verifying plugin {pluginName} (slot {slotIndex}) - checking UI visibility only");
				
				// Wait a moment for plugin state to stabilize
				await Task.Delay(500);
				
				// Double-check plugin UI is properly visible if needed
				if (vstItem.IsShowEye)
				{
					Utils.DeepLogWrite($"Plugin {pluginName} should be visible - ensuring UI is properly shown");
					
					// Force refresh the plugin's visual state
					vstItem.IsShowEye = false;
					// The gap lets the hide take effect before the window is shown again.
					await Task.Delay(200);
					vstItem.IsShowEye = true;
					
					// Give the plugin time to fully load its UI
					await Task.Delay(800);
				}
				
				// Parameters are not re-applied here; they were applied during the initial load
				Utils.DeepLogWrite($"Skipping parameter reapplication for {pluginName} - parameters should be correct from initial load");
				
				Utils.DeepLogWrite($"Completed auto-verification for plugin {pluginName} (slot {slotIndex}) - UI only");
			}
			catch (Exception ex)
			{
				Utils.DeepLogWrite($"Error during auto-verification: {ex.Message}");
			}
		}

		/// <summary>
		/// Load plugins SEQUENTIALLY - each waits for completion before next begins
		/// </summary>
		private async void LoadNextPluginSequentially(
			List<(int itemId, string vstName, string presetFile, VSTItemViewModel vstItem)> presetsToLoad, 
			string presetPath, 
			int index)
		{
			// Base case: all plugins loaded - ensure proper visibility and cleanup
			if (index >= presetsToLoad.Count)
			{
				// Clear preset restoration state for all slots after all plugins are loaded
				Utils.DeepLogWrite("All plugins loaded sequentially - clearing preset restoration state for all slots");
				// This covers every slot, including those the preset did not fill, so no slot is
				// left in restoration mode.
				foreach (var item in VSTItemList)
				{
					item.SetPresetRestorationState(false);
				}
				
				// Clear the parameter loading flag - this allows normal bypass behavior now
				_isApplyingPresetParameters = false;
				
				Utils.DeepLogWrite($"All plugins loaded sequentially and presets applied successfully");
				
				// Ensure all plugins that should be visible are actually shown
				Utils.DeepLogWrite($"Forcing UI visibility for plugins that should be visible");
				await Task.Delay(500); // Longer delay to ensure all plugins are fully loaded
				// The preset load ends here (a newer load that has started keeps its flag), so
				// the eye toggles below are no longer held back.
				IsLoadingPreset = _isApplyingPresetParameters;
				
				foreach (var item in VSTItemList)
				{
					// Only slots with the eye on and a named selection are toggled off and on
					// again to refresh their windows.
					if (item.IsShowEye && item.SelectedVST != null && !string.IsNullOrEmpty(item.SelectedVST.Name))
					{
						Utils.DeepLogWrite($"Forcing UI visibility for slot {item.ItemId - 2}: {item.SelectedVST.Name}");
						
						// Toggle eye button to force refresh
						item.IsShowEye = false;
						await Task.Delay(100);
						item.IsShowEye = true;
					}
				}
				return; // All plugins processed!
			}

			// Process CURRENT plugin and WAIT for it to be fully record-ready
			var (itemId, vstName, presetFile, vstItem) = presetsToLoad[index];
			// Zero-based display slot, equal to the file prefix minus 1.
			int displaySlot = itemId - 2;
			
			try
			{
				// Check if plugin exists in available plugins list
				var selectedPlugin = vstItem.VSTWhitelist.FirstOrDefault(x => x.Name == vstName);
				// A plugin absent from VSTWhitelist is only flagged. SelectedVST stays as cleared
				// and the chain moves on.
				if (selectedPlugin == null)
				{
					Utils.LogWrite(LogEventType.Warning, $"Plugin '{vstName}' not found on system - marking as missing for slot {displaySlot}");
					
					// Flag the plugin as missing instead of adding to dropdown
					vstItem.MissingPluginName = vstName;
					
					Utils.LogWrite(LogEventType.Information, $"Marked plugin '{vstName}' as missing for slot {displaySlot}");
					
					// Continue to next plugin without popup
					LoadNextPluginSequentially(presetsToLoad, presetPath, index + 1);
					return;
				}

				Utils.LogWrite(LogEventType.Information, $"SEQUENTIAL LOAD {index + 1}/{presetsToLoad.Count}: Loading plugin '{vstName}' in slot {displaySlot}");

			// Clear any missing plugin state before loading valid plugin
			vstItem.ClearMissingPlugin();

			// Load the plugin
			vstItem.SetPresetRestorationState(true);
			vstItem.SelectedVST = selectedPlugin; // Triggers async loading
			vstItem.RaisePropertyChanged(nameof(vstItem.SelectedVST));

			Utils.LogWrite(LogEventType.Information, $"Plugin loaded for slot {displaySlot}: {vstName}, waiting for readiness...");

				// Wait for plugin to be record-ready before applying preset
			await WaitForPluginReadiness(itemId, vstName, displaySlot);

			// Extra delay for the first plugin so XML visibility loading completes before parameter application
			if (index == 0)
			{
				Utils.DeepLogWrite("First plugin in sequence - adding extra delay to ensure XML loading completes before parameter application");
				await Task.Delay(200);
			}

			// NOW apply preset with verification (plugin is ready and stable)
			await ApplyPresetWithVerification(itemId, vstName, presetFile, displaySlot);


			// Clear preset restoration state after applying preset
			vstItem.SetPresetRestorationState(false);

			Utils.LogWrite(LogEventType.Information, $"Completed slot {displaySlot}: {vstName}");

				// Wait longer before next plugin to ensure full stabilization 
				await Task.Delay(300);
				
				// Continue with NEXT plugin only after current is 100% complete
				LoadNextPluginSequentially(presetsToLoad, presetPath, index + 1);
			}
			catch (Exception ex)
			{
				Utils.LogWrite(LogEventType.Error, $"Error loading plugin for slot {displaySlot}: {ex.Message}");
				vstItem.SetPresetRestorationState(false);
				// Continue with next plugin despite error
				LoadNextPluginSequentially(presetsToLoad, presetPath, index + 1);
			}
		}
	}
}
