/*
 * Restores saved VST state and editor visibility for the two monitor slots, switches the library
 * grouping view from menu clicks, and selects or saves preset racks while keeping each plugin
 * editor's open or closed state. VSTItemList holds the view items and VSTPluginList holds the
 * plugin objects; indexes 0 and 1 belong to Monitor1VST and Monitor2VST, and rack plugins start at
 * index 2. Editor opening is deferred with short delays and then queued on
 * RxApp.MainThreadScheduler, so it runs after the calling method has returned. The class-level
 * flags _isPresetRestoration and _isReselectionAfterSave are set and cleared around these steps.
 * Three Avalonia value converters follow: bool to int, bool to opacity, and an edition-tier check.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Policy;
using System.Text.Json;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using elvezo.Controls;
using elvezo.Database;
using elvezo.Helper;
using elvezo.Interfaces;
using elvezo.Models.Tools;
using elvezo.Properties;
using elvezo.Services;
using elvezo.ViewModels.Settings;
using elvezo.ViewModels.Themes;
using elvezo.Views;
using Dock.Model.Mvvm.Controls;
using DynamicData;
using Interpreter2010;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Playground.ViewModels.Themes;
using ReactiveUI;
using DateTime = System.DateTime;
using TimeSpan = System.TimeSpan;
using Artist = Database.Artist;
using System.Text.Json.Serialization;
using Splat;
using static System.Reflection.Metadata.BlobBuilder;
using System.Reflection.Metadata;
using System.Collections.Immutable;

namespace elvezo.ViewModels.Tools
{
    public partial class ProcessViewModel : Tool
    {
        /// <summary>
        /// Copies a saved MonitorVST onto the item and plugin at pluginIndex, loads the plugin
        /// state when state data exists, and can schedule the editor to reopen. An index at or past
        /// VSTItemList.Count does nothing, and any exception is logged rather than thrown.
        /// </summary>
        private void LoadVSTStateForMonitor(int pluginIndex, MonitorVST? monitorVST, string monitorName)
        {
            try
            {
                if (pluginIndex < VSTItemList.Count)
                {
                    var vstItem = VSTItemList[pluginIndex];
                    // Links the view item to the plugin object at the same index before the saved
                    // fields are copied onto it.
                    vstItem.SetOriginalPluginObject(VSTPluginList[pluginIndex]);
                    vstItem.PluginInfo = monitorVST.PluginInfo;
                    vstItem.Title = monitorVST.Title;
                    // UUID and file are also written onto the plugin object, so the item and the
                    // plugin describe the same plugin.
                    VSTPluginList[pluginIndex].PluginUUID = monitorVST.PluginInfo.PluginUUID;
                    VSTPluginList[pluginIndex].PluginFile = monitorVST.PluginInfo.PluginFile;
                    vstItem.StateData = monitorVST.StateData;
                    vstItem.TextContent = monitorVST.TextContent;
                    vstItem.BinaryStateData = monitorVST.BinaryStateData;
                    vstItem.IsAudioset = true;
                    vstItem.OpacityMyset = 1.0;
                    // Loading runs only when binary state exists; without it the item still gets
                    // the title and text but the plugin keeps its current state.
                    if (monitorVST.StateData != null && VSTPluginList[pluginIndex] != null)
                    {
                        // The format is normalised before the loader is chosen, e.g. " VST3 "
                        // becomes "vst3"; a null format falls back to "vst3".
                        var loader = VSTLoadFactory.GetLoader(monitorVST.PluginInfo.PluginFormat?.ToLower()?.Trim() ?? "vst3");
                        // The binary state is loaded first, and the text parameters are then
                        // applied to the same plugin object.
                        loader.LoadState(VSTPluginList[pluginIndex], monitorVST.StateData);
                        loader.ApplyParameters(VSTPluginList[pluginIndex], monitorVST.TextContent);
                        // Registers the plugin with the host manager under the Monitor deck at
                        // this slot index.
                        _parentPlaygroundProcessor.PluginHostManager.AssociatePluginWithTrack(DeckType.Monitor, VSTPluginList[pluginIndex], pluginIndex);
                    }
                    // Only a saved eye flag of true schedules any editor work; false leaves the
                    // editor as it is.
                    if (monitorVST.IsShowEye)
                    {
                        Utils.DeepLogWrite($"Storing eye state for {monitorName}: {monitorVST.IsShowEye}");
                        // The flag is copied into a local so the deferred callback uses the value
                        // read at load time.
                        var capturedVisibility = monitorVST.IsShowEye;
                        Dispatcher.UIThread.InvokeAsync(async () =>
                        {
                            try
                            {
                                // Waits 250 ms in total before queueing the editor work on the
                                // main-thread scheduler.
                                await Task.Delay(200);
                                await Task.Delay(50);
                                Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                                {
                                    try
                                    {
                                        // The list is checked again because it may have changed
                                        // during the delay.
                                        if (VSTPluginList.Count > pluginIndex)
                                        {
                                            var proc = VSTPluginList[pluginIndex];
                                            var win = proc?.EditorWindow?.Window;

                                            // An editor window that is already visible and active
                                            // forces the eye flag to true.
                                            bool preactivePaint =
                                               win != null && win.IsVisible && win.IsActive;

                                            MonitorVST? target = null;
                                            // Index 0 maps to Monitor1VST and index 1 to
                                            // Monitor2VST; any other index leaves target null and
                                            // nothing is changed.
                                            if (pluginIndex == 0)
                                                target = Monitor1VST;
                                            else if (pluginIndex == 1)
                                                target = Monitor2VST;

                                            if (target != null)
                                            {
                                                target.IsShowEye = preactivePaint ? true : capturedVisibility;

                                                if (target.IsShowEye)
                                                {
                                                    VSTItemList[pluginIndex].IsShowEye = true;

                                                    if (proc != null)
                                                    {
                                                        // The flag marks the toggle as programmatic, and the
                                                        // finally block clears it even if ShowHideEditor
                                                        // throws.
                                                        proc.IsProgrammaticEditorAction = true;
                                                        try
                                                        {
                                                            // Toggles only when the open state differs from the
                                                            // wanted state, so an editor that is already open is
                                                            // not shown again.
                                                            if (proc.isEditorOpen != target.IsShowEye)
                                                                proc.ShowHideEditor(target.IsShowEye);
                                                        }
                                                        finally
                                                        {
                                                            proc.IsProgrammaticEditorAction = false;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        Utils.LogWrite(ex);
                                    }
                                });
                            }
                            catch (Exception ex)
                            {
                                Utils.LogWrite(ex);
                            }
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.LogWrite(ex);
            }
        }
        /// <summary>
        /// Sets DataGridGroupLibraryIndex from the clicked item's name, runs a filter while that
        /// index is in effect, and then resets the index to 0. For example, MyGenreMenuItem sets 3,
        /// the filter runs with 3, and the index returns to 0. Unknown names keep the current
        /// index, and senders of other types do nothing.
        /// </summary>
        private void OnMenuItemGroupClick(object? sender)
        {
            // The transition is used only by the BHMenuItem branch.
            var transition = new SlideTransition();

            switch (sender)
            {
                case BHMenuItem item:
                    if (item.Name == "MyLibraryMenuItem") DataGridGroupLibraryIndex = 0;
                    else if (item.Name == "MyPlaylistsMenuItem") DataGridGroupLibraryIndex = 1;
                    else if (item.Name == "MyArtistsMenuItem") DataGridGroupLibraryIndex = 2;
                    else if (item.Name == "MyGenreMenuItem") DataGridGroupLibraryIndex = 3;
                    else if (item.Name == "MyESPMenuItem") DataGridGroupLibraryIndex = 4;
                    else if (item.Name == "MyLabelsMenuItem") DataGridGroupLibraryIndex = 5;
                    else if (item.Name == "MyLabelIndexMenuItem") DataGridGroupLibraryIndex = 6;
                    // A 250 ms slide is applied to the grouping control before filtering.
                    transition.Duration = new TimeSpan(0, 0, 0, 0, 250);
                    GroupingTransitioningControl.PageTransition = transition;
                    // Both manual-change flags are cleared before the filter runs.
                    _isGenreListManuallyChanged = false;
                    _isArtistListManuallyChanged = false;
                    ESPFilterCommand();
                    DataGridGroupLibraryIndex = 0;
                    break;
                // BHMenuItem2 also maps MyLabelPackMenuItem to 7, sets no page transition, and
                // runs MyCollectionListFilter instead of ESPFilterCommand.
                case BHMenuItem2 item:
                    if (item.Name == "MyLibraryMenuItem") DataGridGroupLibraryIndex = 0;
                    else if (item.Name == "MyPlaylistsMenuItem") DataGridGroupLibraryIndex = 1;
                    else if (item.Name == "MyArtistsMenuItem") DataGridGroupLibraryIndex = 2;
                    else if (item.Name == "MyGenreMenuItem") DataGridGroupLibraryIndex = 3;
                    else if (item.Name == "MyESPMenuItem") DataGridGroupLibraryIndex = 4;
                    else if (item.Name == "MyLabelsMenuItem") DataGridGroupLibraryIndex = 5;
                    else if (item.Name == "MyLabelIndexMenuItem") DataGridGroupLibraryIndex = 6;
                    else if (item.Name == "MyLabelPackMenuItem") DataGridGroupLibraryIndex = 7;
                    _isGenreListManuallyChanged = false;
                    _isArtistListManuallyChanged = false;
                    MyCollectionListFilter();
                    DataGridGroupLibraryIndex = 0;
                    break;
            }
        }

        /// <summary>
        /// Reopens one monitor's editor from its stored eye flag. Monitor 1 is chosen when
        /// playerIndex is 1, or when the current deck is not playing and dual-deck sync is off;
        /// otherwise Monitor 2 is chosen. For example, playerIndex 2 with the deck playing selects
        /// Monitor 2. The editor work runs in a discarded Task, so this method returns before any
        /// editor opens.
        /// </summary>
        async Task LoadVSTStateForMonitor(int? playerIndex)
        {
            try
            {
                // Does nothing at all while a redock is in progress.
                if (_redock == true)
                    return;
                if ((_isCurrentDeckPlaying == false && IsDualDeckSync == false) || playerIndex == 1)
                {
                    // Monitor 1 needs at least one view item.
                    if (VSTItemList.Count() >= 1)
                    {
                        // The eye flag is read now, before the delay, and written back unchanged
                        // later.
                        var capturedVisibility = Monitor1VST!.IsShowEye;
                        Utils.DeepLogWrite($"XML loader capturedVisibility for Monitor 1: {capturedVisibility}");
                        // After 200 ms on a pool thread, the UI work is queued on the main-thread
                        // scheduler; exceptions inside it are caught and logged there.
                        _ = Task.Run(async () =>
                        {
                            await Task.Delay(200);
                            Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                            {
                                try
                                {
                                    // The plugin list is checked again after the delay; when the
                                    // slot is missing, a warning is logged instead.
                                    if (VSTPluginList.Count >= 1)
                                    {
                                        Monitor1VST.IsShowEye = capturedVisibility;
                                        Utils.DeepLogWrite($"XML loader setting final eye state for Monitor 1: {capturedVisibility}");
                                        // A true flag opens the editor, and a false flag leaves it
                                        // as it is; this path never closes an editor.
                                        if (capturedVisibility)
                                        {
                                            VSTPluginList[0].ShowHideEditor(true);
                                            Utils.DeepLogWrite($"XML loader showing editor for Monitor 1");
                                        }
                                    }
                                    else
                                    {
                                        Utils.LogWrite(LogEventType.Warning, $"XML loader: Unable to set Monitor 1 visibility, VSTPluginList.Count={VSTPluginList.Count}");
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Utils.LogWrite(LogEventType.Error, $"Error in XML loader task for Monitor 1: {ex.Message}");
                                }
                            });
                        });
                    }
                }
                else
                {
                    // Monitor 2 needs at least two view items and, after the delay, at least two
                    // plugins.
                    if (VSTItemList.Count() >= 2)
                    {
                        var capturedVisibility = Monitor2VST!.IsShowEye;
                        Utils.DeepLogWrite($"XML loader capturedVisibility for Monitor 2: {capturedVisibility}");
                        _ = Task.Run(async () =>
                        {
                            await Task.Delay(200);
                            Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                            {
                                try
                                {
                                    if (VSTPluginList.Count >= 2)
                                    {
                                        Monitor2VST.IsShowEye = capturedVisibility;
                                        Utils.DeepLogWrite($"XML loader setting final eye state for Monitor 2: {capturedVisibility}");
                                        if (capturedVisibility)
                                        {
                                            VSTPluginList[1].ShowHideEditor(true);
                                            Utils.DeepLogWrite($"XML loader showing editor for Monitor 2");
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
                        });
                    }
                }
                
            }
            catch (Exception ex)
            {
                Utils.LogWrite(ex);
            }
        }
        /// <summary>
        /// Selects the first rack whose title matches exactly, using case-sensitive ordinal
        /// comparison. No match leaves the selection unchanged, and any exception is ignored.
        /// </summary>
        public void SelectPresetByTitle(string title)
        {
            try
            {
                var item = PresetRacks
                    .FirstOrDefault(p => p.Title == title);

                if (item != null)
                    SelectedPresetRack = item;
            }
            catch 
            { 
            }
        }
        /// <summary>
        /// Saves the current rack through the preset dialog while keeping each editor's visibility.
        /// A snapshot is taken first, keyed by plugin-list index. On a successful save, the new
        /// preset is selected without reloading, so the current state stays as it is. When the
        /// dialog is cancelled or an exception occurs, the snapshot is put back.
        /// </summary>
        private async Task OnSavePreset(VSTPresetItemViewModel newItem)
        {
            var savedVisibilityStates = new Dictionary<int, bool>();

            // A local function that closes over the snapshot dictionary and reapplies it to the
            // rack slots and both monitors.
            void RestoreVisibilityStates()
            {
                try
                {
                    _isPresetRestoration = true;
                    // View item i is paired with plugin slot i + 2, and the bound keeps that slot
                    // inside the plugin list. For example, 5 plugins and 3 items give i = 0..2 and
                    // slots 2..4. With two plugins or fewer, the loop does not run.
                    for (int i = 0; i < VSTItemList.Count && i < VSTPluginList.Count - 2; i++)
                    {
                        int slot = i + 2;
                        // Slots with no snapshot entry, because their plugin was null at save
                        // time, are skipped.
                        if (savedVisibilityStates.TryGetValue(slot, out bool isVisible))
                        {
                            Utils.DeepLogWrite($"Restoring visibility state for slot {slot}: {isVisible}");
                            VSTPluginList[slot].IsProgrammaticEditorAction = true;
                            // The open flag is written before ShowEditor or HideEditor is called,
                            // and the programmatic flag is set around both calls.
                            VSTPluginList[slot].isEditorOpen = isVisible;
                            VSTItemList[i].IsShowEye = isVisible;
                            if (isVisible)
                                VSTPluginList[slot].ShowEditor();
                            else
                                VSTPluginList[slot].HideEditor();
                            VSTPluginList[slot].IsProgrammaticEditorAction = false;
                        }
                    }

                    // The monitors are restored from keys 0 and 1 through ShowHideEditor, and only
                    // when the plugin list reaches that slot.
                    if (Monitor1VST != null && savedVisibilityStates.TryGetValue(0, out bool monitor1Visible))
                    {
                        Monitor1VST.IsShowEye = monitor1Visible;
                        if (VSTPluginList.Count > 0)
                        {
                            VSTPluginList[0].IsProgrammaticEditorAction = true;
                            VSTPluginList[0].isEditorOpen = monitor1Visible;
                            VSTPluginList[0].ShowHideEditor(monitor1Visible);
                            VSTPluginList[0].IsProgrammaticEditorAction = false;
                        }
                    }

                    if (Monitor2VST != null && savedVisibilityStates.TryGetValue(1, out bool monitor2Visible))
                    {
                        Monitor2VST.IsShowEye = monitor2Visible;
                        if (VSTPluginList.Count > 1)
                        {
                            VSTPluginList[1].IsProgrammaticEditorAction = true;
                            VSTPluginList[1].isEditorOpen = monitor2Visible;
                            VSTPluginList[1].ShowHideEditor(monitor2Visible);
                            VSTPluginList[1].IsProgrammaticEditorAction = false;
                        }
                    }

                    // UpdateAllEyeState runs while _isPresetRestoration is still true. The flag is
                    // cleared after it, and also in the catch block, so a failure does not leave
                    // it set.
                    UpdateAllEyeState();
                    _isPresetRestoration = false;
                    Utils.DeepLogWrite("Visibility states restored after preset save");
                }
                catch (Exception ex)
                {
                    Utils.LogWrite(LogEventType.Error, $"Error restoring visibility states: {ex.Message}");
                    _isPresetRestoration = false;
                }
            }

            try
            {
                // Rack slots start at index 2, and the monitors are captured separately below. The
                // log shows i - 1, so index 2 appears as slot 1.
                for (int i = 2; i < VSTPluginList.Count; i++)
                {
                    if (VSTPluginList[i] != null)
                    {
                        savedVisibilityStates[i] = VSTPluginList[i].isEditorOpen;
                        Utils.DeepLogWrite($"Storing visibility for slot {i - 1}: {VSTPluginList[i].isEditorOpen}");
                    }
                }

                // Monitor entries come from the view model's eye flag, not from the plugin's
                // isEditorOpen, and only when the plugin list has that index.
                if (Monitor1VST != null && VSTPluginList.Count > 0)
                {
                    savedVisibilityStates[0] = Monitor1VST.IsShowEye;
                    Utils.DeepLogWrite($"Storing visibility for Monitor1: {Monitor1VST.IsShowEye}");
                }

                if (Monitor2VST != null && VSTPluginList.Count > 1)
                {
                    savedVisibilityStates[1] = Monitor2VST.IsShowEye;
                    Utils.DeepLogWrite($"Storing visibility for Monitor2: {Monitor2VST.IsShowEye}");
                }

                // Set before the dialog opens. It stays true after a successful save and is
                // cleared on cancel, on a selection error, or on any other exception.
                _isReselectionAfterSave = true;

                await Task.Delay(100);

                // Returns true when the rack was saved; false takes the cancel path and restores
                // the snapshot.
                if (PresetDialogDataCommand("Save Rack", this, newItem))
                {
                    try
                    {
                        // When several presets share the title, the first one is selected.
                        var newPresetItem = PresetRacks.FirstOrDefault(p => p.Title == newItem.Title);
                        if (newPresetItem != null)
                        {
                            Utils.DeepLogWrite($"Selecting newly saved preset: {newItem.Title} (no reload)");
                            SelectedPresetRack = newPresetItem;
                        }

                        Utils.DeepLogWrite($"Preset save completed - no UI restoration needed (current state preserved)");
                    }
                    catch (Exception ex)
                    {
                        Utils.LogWrite(LogEventType.Error, $"SELECTION ERROR: {ex.Message}\n{ex.StackTrace}");
                        _isReselectionAfterSave = false;
                    }
                }
                else
                {
                    _isReselectionAfterSave = false;
                    // Restore visibility states even if save was cancelled
                    RestoreVisibilityStates();
                }
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, $"Error in OnSavePreset: {ex.Message}");
                _isReselectionAfterSave = false;
                // Restore visibility states on error
                RestoreVisibilityStates();
            }
        }

        
    }
    /// <summary>
    /// Maps true to 1 and false to 0; any value that is not a bool, including null, gives 0.
    /// </summary>
    public class BooleanToIntConverter : IValueConverter
    {
        
        public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            if (value is bool boolean)
            {
                return boolean ? 1 : 0;
            }
            return 0;
        }

        // Convert Int (0 or 1) back into Bool
        public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            // Any non-zero int converts back to true, e.g. 5 or -1; 0 and any value that is not an
            // int give false.
            if (value is int integer)
            {
                return integer != 0;
            }
            return false;
        }

    }

    /// <summary>
    /// Converts boolean to opacity value (0.0-1.0)
    /// </summary>
    public class BooleanToOpacityConverter : IValueConverter
    {
        /// <summary>
        /// Convert boolean to opacity: true = 1.0 (fully visible), false = 0.6 or the value given as parameter
        /// </summary>
        public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            // Values that are not bool skip this block and give 1.0.
            if (value is bool boolValue)
            {
                // If parameter is specified, use it as the "off" opacity value
                if (parameter != null)
                {
                    // The parameter must be a string. It is parsed with the invariant culture,
                    // so "0.3" reads the same under every culture. With "0.3", false gives 0.3. A
                    // non-string or unparsable parameter falls through to 0.6.
                    if (parameter is string paramString && double.TryParse(paramString, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double offOpacity))
                    {
                        return boolValue ? 1.0 : offOpacity;
                    }
                }

                // Default: true = 1.0, false = 0.6 (semi-transparent)
                return boolValue ? 1.0 : 0.6;
            }

            return 1.0; // Default to fully visible for any non-boolean values
        }

        /// <summary>
        /// Convert opacity back to boolean (not supported)
        /// </summary>
        public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            // With UnsetValue there is no value to write back, so a two-way binding leaves its
            // source unchanged.
            return AvaloniaProperty.UnsetValue;
        }
    }
    /// <summary>
    /// Checks whether the edition in the value meets the tier named in the parameter,
    /// case-insensitively. The order is standard &lt; pro &lt; ultra, with enterprise equal to
    /// ultra. For example, value "Pro" with parameter "standard" gives true, and "pro" with "ULTRA"
    /// gives false. A null value or parameter, or an unknown tier name on either side, gives false.
    /// </summary>
    public class VersionConverter : IValueConverter
    {
        
        public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            if (value is null || parameter is null)
            {
                return false;
            }
            // Both strings are lower-cased with the current culture before the comparisons below.
            string currentVal = value.ToString().ToLower();
            string expectedVal = parameter.ToString().ToLower();

            if (expectedVal == "ultra" || expectedVal == "enterprise")
            {
                return currentVal == "ultra" || currentVal == "enterprise";
            }

            if (expectedVal == "pro")
            {
                return currentVal == "ultra" || currentVal == "enterprise" || currentVal == "pro";
            }

            if (expectedVal == "standard")
            {
                return currentVal == "ultra" || currentVal == "enterprise" || currentVal == "pro" || currentVal == "standard";
            }

            return false;
        }

        /// <summary>
        /// There is no reverse mapping from a bool back to an edition name.
        /// </summary>
        public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            return AvaloniaProperty.UnsetValue;
        }
    }
}
