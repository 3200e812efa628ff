/*
 * Handles editor visibility around preset loading and saving, and the VST scan with its
 * cancellation. Plugin slots follow one layout throughout: slot 0 is Monitor 1, slot 1 is Monitor
 * 2, and slot i + 2 holds the standard plugin shown by VSTItemList[i]. Saving a monitor preset
 * takes a snapshot of each slot's editor state and replays it 300 ms later on the main thread,
 * while _isPresetRestoration is set. Scanning runs RunVstScan on a background thread, and both
 * cancel paths kill the process held in the shared process field.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reactive.Concurrency;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Dock.Model.Mvvm.Controls;
using Newtonsoft.Json;
using ReactiveUI;
using SharpHook;
using SharpHook.Reactive;
using static System.Runtime.InteropServices.JavaScript.JSType;
using elvezo.Controls;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Services;
using elvezo.Theme;
using elvezo.Views;
using FlacLibSharp;
namespace elvezo.ViewModels.Tools
{
    public partial class ProcessViewModel : Tool
    {      
        /// <summary>
        /// The captured visibility is read before the 200 ms wait, so a change to
        /// _capturedMonitor2Visibility during the wait does not alter what is applied. The UI work
        /// then runs on the main thread scheduler. Because the method is async void, callers cannot
        /// await it, and exceptions inside the scheduled action are logged rather than thrown.
        /// </summary>
        private async void LoadVSTStateForMonitor()
        {                    
            bool capturedVisibility = _capturedMonitor2Visibility; // Use captured value

            // Add delay to ensure XML loading completes
            await System.Threading.Tasks.Task.Delay(200);
                
            // Restore visibility specifically for Monitor 2 (VSTPluginList[1])
            RxApp.MainThreadScheduler.Schedule(() =>
            {
                try
                {
                    // Monitor 2 is slot 1, so at least two plugins must exist; with fewer, only a
                    // warning is logged and Monitor2VST is left unchanged.
                    if (VSTPluginList.Count >= 2)
                    {
                        Monitor2VST.IsShowEye = capturedVisibility;
                        Utils.DeepLogWrite($"XML loader setting final eye state for Monitor 2: {capturedVisibility}");
                            
                        // The editor is only opened here, never closed: a false value just updates
                        // the eye flag.
                        if (capturedVisibility)
                        {
                            VSTPluginList[1].ShowHideEditor(true);
                            Utils.DeepLogWrite("XML loader showing editor for Monitor 2");
                        }
                    }
                    else
                    {
                        Utils.LogWrite(LogEventType.Warning, $"XML loader: Unable to set Monitor 2 visibility, VSTPluginList.Count={VSTPluginList.Count}");
                    }
                }
                catch (Exception ex)
                {
                    Utils.LogWrite(LogEventType.Error, $"Error in XML loader task for Monitor 2: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// The preset kind is decided by title: a title found in PresetMons is treated as a monitor
        /// preset, and any other title as a rack preset. For a rack preset only the selection moves
        /// and the editors keep their current state. For a monitor preset, editor visibility is
        /// recorded first and replayed after the save has restarted the monitor plugins.
        /// </summary>
        private async void OnSavePreset(VSTPresetItemViewModel newItem)
        {
            bool isMonitorPreset = PresetMons.Any(p => p.Title == newItem.Title);

            if (!isMonitorPreset)
            {
                // Set flag to indicate this is a reselection after saving
                _isReselectionAfterSave = true;
                // On success _isReselectionAfterSave is left set; this method resets it only when
                // selecting throws.
                try
                {
                    // Wait a moment for file system to complete preset save operation
                    await Task.Delay(100);

                    // The lookup is by title, so when two rack presets share a title the first one
                    // is chosen, and when none matches the selection stays as it was.
                    var presetRackItem = PresetRacks.FirstOrDefault(p => p.Title == newItem.Title);
                    if (presetRackItem != null)
                    {
                        Utils.DeepLogWrite($"Selecting newly saved preset: {newItem.Title} (no reload)");
                        SelectedPresetRack = presetRackItem;
                    }

                    Utils.DeepLogWrite("Preset save completed - no UI restoration needed (current state preserved)");
                }
                catch (Exception ex)
                {
                    Utils.LogWrite(LogEventType.Error, $"SELECTION ERROR: {ex.Message}\n{ex.StackTrace}");
                    // If selection fails, ensure flag is cleared
                    _isReselectionAfterSave = false;
                }
                return;
            }

            // Save current visibility state (Monitor plugins are closed and reopened during preset save)
            var savedVisibilityStates = new Dictionary<int, bool>();
            // The snapshot is keyed by slot index and taken before the first await, so it records
            // the editor state from before the save restarted any plugin.
            for (int i = 0; i < VSTPluginList.Count; i++)
            {
                var plugin = VSTPluginList[i];
                savedVisibilityStates[i] = plugin.isEditorOpen;
                Utils.DeepLogWrite($"Saved visibility state for slot {i}: {plugin.isEditorOpen}");
            }
                
            // Set flag to indicate this is a reselection after saving
            _isReselectionAfterSave = true;
            Utils.DeepLogWrite($"SELECTION DEBUG: Selecting new monitor preset: {newItem.Title}");
                
            try
            {
                // This short wait lets PresetMons pick up the new entry before the lookup by
                // title.
                await Task.Delay(50);

                var presetMonItem = PresetMons.FirstOrDefault(p => p.Title == newItem.Title);
                if (presetMonItem != null)
                {
                    SelectedPresetMon = presetMonItem;
                    Utils.DeepLogWrite($"SELECTION DEBUG: Selected new preset: {presetMonItem.Title}");
                }
                    
                // Wait for preset save operations to complete (including Monitor plugin restart)
                RxApp.MainThreadScheduler.Schedule(TimeSpan.FromMilliseconds(300), () =>
                {
                    // This block runs 300 ms later on the main thread, after the enclosing try has
                    // finished, so its errors are handled by its own catch and not the outer one.
                    try
                    {
                        // This flag stays set for the whole restore so editor changes below are
                        // treated as restoration, and it is cleared at the end or if an exception
                        // is thrown before the end.
                        _isPresetRestoration = true;

                        // Restore visibility for all standard plugins based on saved state
                        for (int i = 0; i < VSTItemList.Count && i < VSTPluginList.Count - 2; i++) // Skip Monitor plugins
                        {
                            // The loop stops at whichever list runs out first. Example: 3 items
                            // and 4 plugins allow i = 0 and 1, which restores slots 2 and 3 while
                            // item 2 is left untouched.
                            int slotIndex = i + 2; // Slots 2+ are standard plugins
                                
                            // Slots missing from the snapshot are skipped and keep whatever state
                            // they have now.
                            if (savedVisibilityStates.TryGetValue(slotIndex, out bool wasVisible))
                            {
                                Utils.DeepLogWrite($"Restoring visibility state for slot {slotIndex}: {wasVisible}");
                                    
                                // Set programmatic action flag before visibility change
                                VSTPluginList[slotIndex].IsProgrammaticEditorAction = true;
                                    
                                // Set visibility state directly without triggering plugin's event handlers
                                VSTPluginList[slotIndex].isEditorOpen = wasVisible;
                                // isEditorOpen and the eye icon are set to the recorded value
                                // before ShowEditor or HideEditor runs, and
                                // IsProgrammaticEditorAction is raised around the whole sequence
                                // so those calls are marked as programmatic.
                                VSTItemList[i].IsShowEye = wasVisible;
                                    
                                // Now properly show/hide the editor if needed
                                if (wasVisible)
                                {
                                    VSTPluginList[slotIndex].ShowEditor();
                                }
                                else
                                {
                                    VSTPluginList[slotIndex].HideEditor();
                                }
                                    
                                // The flag is cleared per slot, so it is raised only while this
                                // loop drives that slot's editor.
                                VSTPluginList[slotIndex].IsProgrammaticEditorAction = false;
                            }
                        }
                            
                        // Restore Monitor 1 visibility if we have a record for it
                        if (Monitor1VST != null && savedVisibilityStates.TryGetValue(0, out bool monitor1Visible))
                        {
                            // The eye flag for Monitor 1 is set even if the plugin list is now
                            // empty; the editor at slot 0 is touched only when that slot exists.
                            Monitor1VST.IsShowEye = monitor1Visible;
                            if (VSTPluginList.Count > 0)
                            {
                                // Set programmatic action flag before visibility change
                                VSTPluginList[0].IsProgrammaticEditorAction = true;
                                VSTPluginList[0].isEditorOpen = monitor1Visible;
                                VSTPluginList[0].ShowHideEditor(monitor1Visible);
                                VSTPluginList[0].IsProgrammaticEditorAction = false;
                            }
                        }
                            
                        // Restore Monitor 2 visibility if we have a record for it
                        if (Monitor2VST != null && savedVisibilityStates.TryGetValue(1, out bool monitor2Visible))
                        {
                            // Monitor 2 follows the same steps as Monitor 1, using slot 1 and a
                            // count check of at least two plugins.
                            Monitor2VST.IsShowEye = monitor2Visible;
                            if (VSTPluginList.Count > 1)
                            {
                                // Set programmatic action flag before visibility change
                                VSTPluginList[1].IsProgrammaticEditorAction = true;
                                VSTPluginList[1].isEditorOpen = monitor2Visible;
                                VSTPluginList[1].ShowHideEditor(monitor2Visible);
                                VSTPluginList[1].IsProgrammaticEditorAction = false;
                            }
                        }
                            
                        // Ensure UI updates
                        UpdateAllEyeState();
                        // The flag is cleared only after UpdateAllEyeState, so that refresh also
                        // runs while restoration is marked.
                        _isPresetRestoration = false;
                        
                        Utils.DeepLogWrite($"Visibility states restored after preset save");
                    }
                    catch (Exception ex)
                    {
                        Utils.LogWrite(LogEventType.Error, $"Error restoring visibility states: {ex.Message}");
                        // It is also cleared on failure, so an exception partway through does not
                        // leave later editor changes treated as restoration.
                        _isPresetRestoration = false;
                    }
                });
                    
                // This log runs right after scheduling, before the delayed visibility restore has
                // taken place.
                Utils.DeepLogWrite($"SELECTION DEBUG: Final selection - Title: {SelectedPresetMon?.Title ?? "null"}, IsUpdateEnable: {IsUpdateEnable}");
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, $"SELECTION ERROR: {ex.Message}\n{ex.StackTrace}");
            }
        }
        
        /// <summary>
        /// Playback is paused before the dialog opens, and the dialog's cancel event kills the scan
        /// process held in the process field. Awaiting Task.Run keeps this method pending until
        /// RunVstScan returns. Any exception from showing the dialog or from the scan is logged,
        /// not rethrown.
        /// </summary>
        public async Task ScanVST()
        {
            var scanParam = new ScanParam();
            try
            {
                SoundPlayer.Instance.Pause();
                var scanDialog = await ScanVstDialog.ShowDialog(MainWindow.Instance, "VST3 Full Scan In Progress...");
                
                // Subscribe to cancel request
                EventHandler cancelHandler = (s, e) => 
                {
                    // Only a running process is killed, and clearing the field afterwards makes
                    // any further cancel request do nothing.
                    if (process != null && !process.HasExited)
                    {
                        try
                        {
                            process.Kill();
                            Utils.LogWrite(LogEventType.Information, "VST Scan Cancelled by User");
                            Utils.SetMark("VST Scan Cancelled by User");
                            process = null;
                        }
                        catch (Exception ex)
                        {
                            Utils.LogWrite(LogEventType.Error, "Error cancelling VST scan: " + ex.Message);
                        }
                    }
                };
                scanDialog.CancelRequested += cancelHandler;
                
                // Start the scan in the background
                await Task.Run(() => RunVstScan(scanParam, scanDialog));
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "Error during VST scan: " + ex.Message);
            }
        }
        private async void CancelVstScan()
        {
            // The kill is skipped when no scan process exists or it has already exited, but the
            // cleanup below still runs in both cases.
            if (process != null && !process.HasExited)
            {
                try
                {
                    process.Kill();  // Force kill the process
                    Utils.LogWrite(LogEventType.Information, "VST Scan Cancelled by User");
                    Utils.SetMark("VST Scan Cancelled by User");
                }
                catch (Exception ex)
                {
                    Utils.LogWrite(LogEventType.Error, "Error cancelling VST scan: " + ex.Message);
                }
            }

            // Hide the progress window
            infobar.Hide();

            // Stop any background tasks
            if (scanVSTWorker != null)
            {
                // The field is set to null after disposing, so a later call skips this step;
                // progressWatchdog is handled the same way through the null-conditional call.
                scanVSTWorker.Dispose();
                scanVSTWorker = null;
            }
            progressWatchdog?.Dispose();
            progressWatchdog = null;
        }
    }
}
