/*
 * Loads monitor and rack presets from their folders into paired display and original collections,
 * and renames preset folders, asking before it replaces an existing one. It also opens, closes and
 * reconfigures the plugin slots in VSTPluginList. During a preset restore it sets flags and hides
 * the editor windows, then afterwards re-shows or hides each editor according to the slot's eye
 * state. Monitors sit at plugin index 0 and 1, and item slot i sits at plugin index i + 2.
 * RunVstScan starts the external scanner again in batches until the stored scan options report
 * Finalized, then merges the results into VSTPlugins.
 */
using Avalonia.Threading;
using elvezo.Controls;
using elvezo.Helper;
using elvezo.Models;
using elvezo.Models.Options;
using elvezo.Models.Tools;
using elvezo.Model.Enum;
using elvezo.Services;
using Dock.Model.Mvvm.Controls;
using FluentAvalonia.UI.Controls;
using FluentAvalonia.UI.Windowing;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace elvezo.ViewModels.Tools
{
    public partial class ProcessViewModel : Tool
    {
        #region preset commands

        /// <summary>
        /// Rebuilds PresetMons and OriginalPresetMons, which hold the same item instances in the
        /// same order. The "_default" subfolder comes first under DEFAULT_MON_TEXT, followed by the
        /// remaining subfolders sorted by name. Any exception while reading the folders is
        /// swallowed, and the fallback below still makes sure a default entry heads the list.
        /// </summary>
        public void ReadPresetMons()
        {
            // Both lists are cleared up front, so a read that fails partway leaves only the items
            // added before the failure, plus the default entry.
            OriginalPresetMons.Clear();
            PresetMons.Clear();

            // If this folder does not exist, GetDirectories throws, the catch swallows it, and
            // only the fallback default entry ends up in the lists.
            string folder = elvezo.Helper.Utils.GetVSTMonitorFolder();

            //put _default folder first
            try
            {
                string[] presetFolders = Directory.GetDirectories(folder);
                foreach (string item in presetFolders)
                {
                    string folderName = Path.GetFileName(item);
                    // The == comparison is ordinal and case-sensitive, so a folder named
                    // "_Default" is listed as an ordinary preset.
                    if (folderName == "_default")
                    {
                        var presetItem = new VSTPresetItemViewModel();
                        // The field is not reset at the top of the method, so an instance from an
                        // earlier call can remain here when this branch is not reached. The
                        // identity check further down then inserts that instance.
                        _defaultPresetMon = presetItem;
                        presetItem.Title = DEFAULT_MON_TEXT;
                        presetItem.FullPath = Path.Combine(folder, "_default");
                        PresetMons.Add(presetItem);
                        OriginalPresetMons.Add(presetItem);
                        break;  // there can be only one default folder, no?
                    }
                }

                // ToList never returns null, so the ?. and ?? in the log lines below do not change
                // the counts that are written.
                var presetFolders2 = presetFolders.Where(f => Path.GetFileName(f) != "_default").OrderBy(f => Path.GetFileName(f)).ToList<string>();

                Utils.DeepLogWrite($"Loading {presetFolders2?.Count} monitor presets");

                int vst2PresetCount = 0;
                foreach (string item in presetFolders2)
                {
                    var presetItem = new VSTPresetItemViewModel();
                    string folderName = Path.GetFileName(item);
                    presetItem.Title = folderName;
                    
                    // The " (VST2)" suffix becomes part of Title, while FullPath keeps the real
                    // folder path. RenamePreset strips the suffix again to get back to folder
                    // names. For example, folder "Vocal" is shown as "Vocal (VST2)".
                    if (IsVST2Preset(item))
                    {
                        presetItem.Title += " (VST2)";
                        vst2PresetCount++;
                        // Logging only; it enumerates the preset folder twice more to report which
                        // file types are present.
                        Utils.DeepLogWrite($"Detected VST2 preset: {folderName} - " +
                            $"Has FXP: {Directory.GetFiles(item, "*.fxp").Length > 0}, " +
                            $"Has XML: {Directory.GetFiles(item, "*.xml").Length == 0}");
                    }
                    
                    presetItem.FullPath = item;
                    PresetMons.Add(presetItem);
                    OriginalPresetMons.Add(presetItem);
                }
                
                Utils.DeepLogWrite($"Loaded monitor presets: {presetFolders2?.Count ?? 0} total, {vst2PresetCount} VST2 presets");
            }
            catch (Exception)
            {
            }

            // Ensure _defaultPresetMon exists before using it
            if (_defaultPresetMon == null)
            {
                // Runs when no "_default" folder was found or the read threw before reaching it.
                // The path points to where that folder would be, but nothing is created on disk.
                _defaultPresetMon = new VSTPresetItemViewModel
                {
                    Title = DEFAULT_MON_TEXT,
                    FullPath = Path.Combine(folder, "_default")
                };
            }

            // Place 'DefaultPresetMon' as the first item in the collection
            if (_defaultPresetMon != null && PresetMons.Where(x => x == _defaultPresetMon).FirstOrDefault() == null)
            {
                // The identity check above adds the default only when that exact instance is
                // missing. Inserting at 0 keeps it first, and the empty-list branch gives the same
                // result.
                if (PresetMons.Count == 0)
                {
                    PresetMons.Add(_defaultPresetMon);
                    OriginalPresetMons.Add(_defaultPresetMon);
                }
                else
                {
                    PresetMons.Insert(0, _defaultPresetMon);
                    OriginalPresetMons.Insert(0, _defaultPresetMon);
                }
            }
        }

        /// <summary>
        /// Rebuilds PresetRacks and OriginalPresetRacks with shared instances. Unlike the monitor
        /// list, the first entry is always a synthetic DEFAULT_RACK_TEXT item, and any "_default"
        /// subfolder in the rack folder is left out entirely.
        /// </summary>
        public void ReadPresetRacks()
        {
            OriginalPresetRacks.Clear();
            PresetRacks.Clear();

            string folder = Utils.GetVSTRackFolder();

            //always insert the default string on the top
            {
                var presetItem = new VSTPresetItemViewModel();
                presetItem.Title = DEFAULT_RACK_TEXT;
                // An empty FullPath marks the entry that stands for no rack preset on disk.
                presetItem.FullPath = "";
                OriginalPresetRacks.Add(presetItem);
                PresetRacks.Add(presetItem);
            }
            try
            {
                // A missing rack folder throws here and the catch swallows it, so only the
                // synthetic default entry remains.
                string[] presetFolders = Directory.GetDirectories(folder);

                // Same name sort as the monitor list; the list cannot be null, so the ?. in the
                // logs has no effect.
                var presetFolders2 = presetFolders.Where(f => Path.GetFileName(f) != "_default").OrderBy(f => Path.GetFileName(f)).ToList<string>();

                Utils.DeepLogWrite($"Loading {presetFolders2?.Count} rack presets");

                int vst2PresetCount = 0;
                foreach (string item in presetFolders2)
                {
                    var presetItem = new VSTPresetItemViewModel();
                    string folderName = Path.GetFileName(item);
                    presetItem.Title = folderName;
                    
                    if (IsVST2Preset(item))
                    {
                        presetItem.Title += " (VST2)";
                        vst2PresetCount++;
                        Utils.DeepLogWrite($"Detected VST2 preset: {folderName} - " +
                            $"Has FXP: {Directory.GetFiles(item, "*.fxp").Length > 0}, " +
                            $"Has XML: {Directory.GetFiles(item, "*.xml").Length == 0}");
                    }
                    
                    presetItem.FullPath = item;
                    PresetRacks.Add(presetItem);
                    OriginalPresetRacks.Add(presetItem);
                }
                
                Utils.DeepLogWrite($"Loaded rack presets: {presetFolders2?.Count ?? 0} total, {vst2PresetCount} VST2 presets");
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Stores the edition, and at Producer or lower turns the rack off. This method does not
        /// set IsVSTRackEnabled back to true for a higher edition.
        /// </summary>
        public void UpdateVersion(VersionControl version)
        {
            Version = version;
            if (version <= VersionControl.Producer)
            {
                IsVSTRackEnabled = false;
            }
        }


        private bool HideAllVSTEditors()
        {
            // The first pass only looks for any open editor. If none is open, nothing is changed
            // and false is returned, so a caller can tell whether editors need re-showing
            // afterwards.
            bool hidden = false;
            foreach (var item in VSTPluginList)
            {
                if (item.isEditorOpen)
                {
                    hidden = true;
                    break;
                }
            }

            if (hidden)
            {
                // Close all VST editors
                foreach (var item in VSTPluginList)
                {
                    // Once any editor is open, every plugin gets ShowHideEditor(false) and every
                    // slot's eye flag is cleared, not only the open ones.
                    item.ShowHideEditor(false);
                }
                foreach (var item in VSTItemList)
                {
                    item.IsShowEye = false;
                }
                IsShowAllEye = false;
            }

            return hidden;
        }

        /// <summary>
        /// Shows every plugin's editor and sets every eye flag without checking which slots hold a
        /// plugin.
        /// </summary>
        private void ShowAllVSTEditors()
        {
            foreach (var item in VSTPluginList)
            {
                item.ShowHideEditor(true);
            }
            foreach (var item in VSTItemList)
            {
                item.IsShowEye = true;
            }
            IsShowAllEye = true;
        }

        /// <summary>
        /// The current plugin at index is always closed first. If the rack is disabled the slot
        /// stays closed. An empty name or clearflag replaces the slot with a fresh VSTPlugin.
        /// Otherwise the name is looked up in VSTPlugins, its connection string is copied in, and
        /// the plugin is reopened when Mixer is nonzero.
        /// </summary>
        public void VSTSetupPlugin(int index, string stringVST, int Mixer, int MixerVST, bool clearflag = false, bool isShow = true)
        {
            // Only the upper bound is checked; an index beyond the list returns without closing
            // anything.
            if (index >= VSTPluginList.Count) return;

            // Captured before Close and written back only after a reopen in the Mixer branch
            // below.
            bool saveflag = isVSTEditorOpen;
            VSTPluginList[index].Close();

            // Checked after Close, so with the rack disabled the slot is still closed, but
            // UpdateButtonStates is not called.
            if (!ProcessViewModel.Instance.IsVSTRackEnabled) return;

            // Stays false when VSTBypassList is shorter than the plugin list.
            bool prevBypassState = false;
            if (index < ProcessViewModel.Instance.VSTBypassList.Count)
            {
                prevBypassState = ProcessViewModel.Instance.VSTBypassList[index];
            }

            if (stringVST == "" | clearflag)
            {
                // Replaces the closed plugin object with an empty one, so the slot no longer
                // carries a connection string.
                VSTPluginList[index] = new VSTPlugin();
                UpdateButtonStates();
                return;
            }

            string newStringVST = "";
            try
            {
                // Matching is by the whole name in dictionary key order, so "Comp" picks "Comp"
                // and never "Compressor". The loop stops at the smaller of the scan list count and
                // the key count.
                for (int j = 0; j < elvezoOptions.Instance.PluginScanOption.VSTPlugins.Count; j++)
                {
                    // When a match is found, newStringVST ends up equal to stringVST. The loop
                    // only confirms that the name is among the keys within the scanned range.
                    if ((j < ProcessViewModel.Instance.VSTPlugins.Keys.Count) && ProcessViewModel.Instance.VSTPlugins.Keys.ElementAt(j).ToString() == stringVST)
                    {
                        newStringVST = ProcessViewModel.Instance.VSTPlugins.Keys.ElementAt(j).ToString();
                        break;
                    }
                }
            }
            catch (ArgumentOutOfRangeException)
            {
                // ElementAt throwing aborts setup, leaving the slot closed and the button states
                // unchanged.
                return;
            }
            // If the name was not found, the slot keeps its closed plugin object and only the
            // buttons are refreshed.
            if (newStringVST != "")
            {
                // With Mixer nonzero the plugin is opened on MixerVST using the channel count
                // current at this moment. With zero, only the connection string is stored and the
                // plugin stays closed.
                if (Mixer != 0)
                {
                    this.VSTPluginList[index].ConnectionString = this.VSTPlugins[newStringVST].ConnectionString;


                    int channelCount = SoundPlayer.Instance.CurrentChannelCount;
                    this.VSTPluginList[index].Open(MixerVST, index, channelCount, false);
                    // Reapplies the bypass state read before Close, so reopening a plugin keeps
                    // its bypass setting.
                    this.VSTPluginList[index].SetByPass(prevBypassState);
                    isVSTEditorOpen = saveflag;
                }
                else
                {
                    this.VSTPluginList[index].ConnectionString = this.VSTPlugins[newStringVST].ConnectionString;
                }
            }

            UpdateButtonStates();
        }

        /// <summary>
        /// Works in the rack folder unless tab 1 (monitors) is selected. Suffix-free titles map to
        /// folder names. An existing target folder triggers a replace question, the folder is
        /// moved, and the matching list is reloaded on the UI thread.
        /// </summary>
        public async void RenamePreset(VSTPresetItemViewModel item)
        {
            item.IsEditing = false;

            string folder = Utils.GetVSTRackFolder();
            if (this.SelectedPresetTabIndex == 1)
                folder = Utils.GetVSTMonitorFolder();

            bool isVST2Preset = false;
            string oldTitleClean = item.OldTitle;
            string newTitleClean = item.Title;
            
            if (item.OldTitle.EndsWith(" (VST2)"))
            {
                // 7 is the length of " (VST2)". For example, "Bass (VST2)" becomes "Bass".
                oldTitleClean = item.OldTitle.Substring(0, item.OldTitle.Length - 7); // Remove " (VST2)"
                isVST2Preset = true;
            }
            
            if (item.Title.EndsWith(" (VST2)"))
            {
                newTitleClean = item.Title.Substring(0, item.Title.Length - 7); // Remove " (VST2)"
                isVST2Preset = true;
            }
            
            // Ensure VST2 suffix for VST2 presets
            if (isVST2Preset && !item.Title.EndsWith(" (VST2)"))
            {
                // If the old title carried the suffix but the edited one does not, it is added
                // back, so Title matches what the reload will produce.
                item.Title += " (VST2)";
            }
            
            // Both paths come from suffix-free titles, so the folder itself never gets " (VST2)"
            // in its name.
            string oldDir = Path.Combine(folder, oldTitleClean);
            string newDir = Path.Combine(folder, newTitleClean);
            // For a change of case only, such as "bass" to "Bass", Exists can be true for the same
            // folder on a case-insensitive file system. The prompt then appears only if a folder
            // whose name is exactly newTitleClean is already listed. Old "bass" with only folder
            // "bass" present gives no prompt and goes straight to the move.
            if (Directory.Exists(newDir) && !string.Equals(oldDir, newDir, StringComparison.Ordinal)
                && (!string.Equals(oldDir, newDir, StringComparison.OrdinalIgnoreCase)
                    || Directory.GetDirectories(folder).Any(d => Path.GetFileName(d) == newTitleClean)))
            {
                //Override requested.
                bool savedShowAllEyeState = this.IsShowAllEye;

                // Eye states are saved by slot position, and all editors are hidden while the
                // question dialog is shown.
                var currentEyeStates = this.VSTItemList.Select(i => i.IsShowEye).ToList();

                foreach (var p in VSTPluginList) p.ShowHideEditor(false);
                foreach (var item2 in VSTItemList) item2.IsShowEye = false;
                IsShowAllEye = false;

                // Display message box
                var result = Utils.ShowQuestion($"Replace Preset '{item.Title}'", "This preset already exists. Do you want to replace it?", false);
                var res = await result;
                this.IsShowAllEye = savedShowAllEyeState;
                // Eye state i belongs to plugin i + 2, because plugin indices 0 and 1 are the
                // monitors. Only slot editors are re-shown here; monitor editors stay hidden.
                for (int i = 0; i < VSTItemList.Count && i < currentEyeStates.Count; i++)
                {
                    VSTItemList[i].IsShowEye = currentEyeStates[i];
                    if (currentEyeStates[i])
                    {
                        VSTPluginList[i + 2].ShowHideEditor(true);
                    }
                }

                // Any answer other than Primary cancels the rename and puts the old title back.
                if (res != ContentDialogResult.Primary)
                {
                    EscapeRenamePreset(item);
                    return;
                }

                // delete the existing preset dir
                try
                {
                    // Recursive delete of the existing target. If it fails, the title is reverted
                    // and the move is not attempted.
                    Directory.Delete(newDir, true);
                }
                catch (Exception ex)
                {
                    Utils.LogWrite(LogEventType.Error, "Error deleting existing preset folder: " + ex.Message);
                    EscapeRenamePreset(item);
                    return;
                }
            }

            try
            {
                // If the old folder no longer exists, nothing is moved or reloaded, and the item
                // keeps the edited title.
                if (Directory.Exists(oldDir))
                {
                    Directory.Move(oldDir, newDir);
                    
                    // Clearing the filter makes sure the renamed entry is listed. The reload
                    // builds new item objects, so the selection is found again by Title, including
                    // any " (VST2)" suffix restored above.
                    Dispatcher.UIThread.Post(async () => {
                        PresetFilterText = string.Empty;

                        await Task.Delay(50);

                        //update the selected preset item

                        if (this.SelectedPresetTabIndex == 0)
                        {
                            var renamedItem = item; // Capture renamed item
                            ReadPresetRacks(); // Reloads from disk - creates NEW objects
                            var selectedItem = PresetRacks.FirstOrDefault(p => p.Title == renamedItem.Title);
                            
                            if (selectedItem != null)
                            {
                                SelectedPresetRack = selectedItem;
                                Utils.DeepLogWrite($"SELECTION DEBUG: Selected renamed preset: {selectedItem.Title}");
                            }
                        }
                        else
                        {
                            var renamedItem = item; // Capture renamed item
                            ReadPresetMons(); // Reloads from disk - creates NEW objects
                            var selectedItem = PresetMons.FirstOrDefault(p => p.Title == renamedItem.Title);
                            
                            if (selectedItem != null)
                            {
                                SelectedPresetMon = selectedItem;
                                Utils.DeepLogWrite($"SELECTION DEBUG: Selected renamed preset: {selectedItem.Title}");
                            }
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "Error renaming preset folder: " + ex.Message);
                EscapeRenamePreset(item);
            }
        }

        /// <summary>
        /// Ends editing and puts back OldTitle; it touches no folders on disk.
        /// </summary>
        public void EscapeRenamePreset(VSTPresetItemViewModel item)
        {
            item.IsEditing = false;

            //restore the title, and nothing else changed
            item.Title = item.OldTitle;
        }

        #endregion


        /// <summary>
        /// handle VST3 as  Master ON/OFF (SetMasterVST)
        /// </summary>
        public void VSTSetup(int Mixer, int MixerVST)
        {
            // Names are copied before the loop because VSTSetupPlugin may replace list entries
            // with new VSTPlugin objects whose names differ.
            var vstList = VSTPluginList.Select(p => p.Name).ToList();
            for (int i = 0; i < VSTPluginList.Count; i++)
            {
                VSTSetupPlugin(i, vstList[i], Mixer, MixerVST, false, false);
            }
        }

        /// <summary>
        /// Closes every plugin in VSTPluginList and clears isVSTEditorOpen, keeping each slot's
        /// connection string.
        /// </summary>
        public void VSTCleanup()
        {
            for (int i = 0; i < VSTPluginList.Count; i++)
            {
                VSTPluginList[i].Close();
            }
            isVSTEditorOpen = false;
        }

        /// <summary>
        /// Starts a restore that must be paired with EndPresetRestoration. While
        /// _isPresetRestoration is set, CheckAllHideEditor and UpdateAllEyeState return at once.
        /// The flag is set before the try, so it stays set even if hiding the editors throws.
        /// </summary>
        internal void BeginPresetRestoration()
        {
            _isPresetRestoration = true;

            try
            {
                // Set restoration flag on all VST item view models to avoid processing loops
                SetAllRestorationFlags(true);
                HideAllEditors();
                // Always start with all windows closed (to sync with ui)
                IsShowAllEye = false;
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "Error hiding VST editors: " + ex.Message);
            }
        }

        /// <summary>
        /// Writes the private _isRestoringPreset field of every monitor and slot view model by
        /// name. If reflection cannot find the field, the method returns without changing any item.
        /// </summary>
        private void SetAllRestorationFlags(bool flagValue)
        {
            // Access the _isRestoringPreset field directly through reflection
            var field = typeof(VSTItemViewModel).GetField("_isRestoringPreset",
                                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

            if (field == null)
            {
                return;
            }

            // Set restoration flag on monitor VSTs
            if (Monitor1VST != null) field.SetValue(Monitor1VST, flagValue);
            // Monitor view models are checked separately because they are not part of VSTItemList.
            if (Monitor2VST != null) field.SetValue(Monitor2VST, flagValue);

            // Set restoration flag on slot VSTs
            foreach (var item in VSTItemList)
            {
                if (item != null) field.SetValue(item, flagValue);
            }
        }

        /// <summary>
        /// Hides every plugin editor and marks it fully closed (IsClosed).
        /// IsProgrammaticEditorAction is reset in finally, even when HideEditor throws.
        /// </summary>
        private void HideAllEditors()
        {
            // Hide all VST editors directly
            foreach (var plugin in VSTPluginList)
            {
                if (plugin != null)
                {
                    // Set flag to ensure minimal UI updates during preset loading
                    plugin.IsProgrammaticEditorAction = true;
                    try
                    {
                        plugin.HideEditor();
                        plugin.isEditorOpen = false;
                        plugin.IsShowingEditor = false;
                        plugin.IsClosed = true; // We want these to be completely closed
                    }
                    finally
                    {
                        plugin.IsProgrammaticEditorAction = false;
                    }
                }
            }
        }

        /// <summary>
        /// The order matters: item flags are cleared first, then the global flag, and only then is
        /// visibility applied. IsShowAllEye is set last from the resulting eye states. If anything
        /// throws, the catch still clears _isPresetRestoration so later eye updates are not
        /// blocked.
        /// </summary>
        internal void EndPresetRestoration()
        {
            try
            {
                SetAllRestorationFlags(false);
                
                _isPresetRestoration = false;
                ApplyAllVSTVisibilityStates();
                // For example, if every slot eye is off and only Monitor2VST shows its eye,
                // anyVisible is true and IsShowAllEye is turned on.
                bool anyVisible = this.VSTItemList.Any(i => i?.IsShowEye == true) || Monitor1VST?.IsShowEye == true || Monitor2VST?.IsShowEye == true;
                if (this.IsShowAllEye != anyVisible) this.IsShowAllEye = anyVisible;
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "Error finalizing VST visibility: " + ex.Message);
                _isPresetRestoration = false;
            }
        }

        /// <summary>
        /// Monitor 1 maps to plugin 0, monitor 2 to plugin 1, and slot i to plugin i + 2; slots
        /// with no matching plugin are skipped. All hides run before any shows, and unlike
        /// HideAllEditors the hides here leave IsClosed unchanged.
        /// </summary>
        private void ApplyAllVSTVisibilityStates()
        {
            var showOps = new List<VSTPlugin>();
            var hideOps = new List<VSTPlugin>();

            // 1. Gather all intended operations
            GatherVSTVisibilityOperation(Monitor1VST, 0, showOps, hideOps);
            GatherVSTVisibilityOperation(Monitor2VST, 1, showOps, hideOps);

            for (int i = 0; i < VSTItemList.Count; i++)
            {
                if (i + 2 < VSTPluginList.Count)
                {
                    GatherVSTVisibilityOperation(VSTItemList[i], i + 2, showOps, hideOps);
                }
            }

            // 2. Execute hide operations first
            foreach (var plugin in hideOps)
            {
                plugin.IsProgrammaticEditorAction = true;
                try
                {
                    plugin.HideEditor();
                    plugin.isEditorOpen = false;
                    plugin.IsShowingEditor = false;
                }
                finally
                {
                    plugin.IsProgrammaticEditorAction = false;
                }
            }

            // 3. Execute show operations second
            // This is the key part where we restore the intended visibility of the VST.
            // No artificial delay should be needed now.
            foreach (var plugin in showOps)
            {
                plugin.IsProgrammaticEditorAction = true;
                try
                {
                    // We want the native editor window to be visible now.
                    plugin.ShowEditor();
                    // The plugin state flags are set by hand after ShowEditor, in the same way the
                    // hide pass clears them.
                    plugin.isEditorOpen = true;     // Explicitly tell the plugin object's state.
                    plugin.IsShowingEditor = true;  // Explicitly tell the plugin object's state.
                }
                finally
                {
                    plugin.IsProgrammaticEditorAction = false;
                }
            }
        }

        /// <summary>
        /// Gathers a restoration operation for a single VST slot into either the 'showOps' or 'hideOps' list,
        /// without executing it. This supports the gather-then-execute pattern.
        /// </summary>
        /// <param name="item">The view model for the slot (can be null).</param>
        /// <param name="pluginIndex">The index of the plugin in VSTPluginList.</param>
        /// <param name="showOps">The list to add plugins to if they need to be shown.</param>
        /// <param name="hideOps">The list to add plugins to if they need to be hidden.</param>
        private void GatherVSTVisibilityOperation(VSTItemViewModel? item, int pluginIndex, List<VSTPlugin> showOps, List<VSTPlugin> hideOps)
        {
            // A null item or a missing or null plugin adds nothing, so that editor is left as it
            // is. A slot whose eye is on but has no SelectedVST is hidden.
            if (item is null || pluginIndex >= VSTPluginList.Count) return;
            var plugin = VSTPluginList[pluginIndex];
            if (plugin is null) return;

            // Check if the slot should be visible and has a plugin loaded.
            if (item.IsShowEye && item.SelectedVST is not null)
            {
                showOps.Add(plugin);
            }
            else
            {
                // The default operation is to hide, if it's not explicitly meant to be shown.
                hideOps.Add(plugin);
            }
        }

        /// <summary>
        /// Only records the source index and logs it; the swap itself happens in SwapVSTSlots.
        /// </summary>
        public void StartDragAction(int sourceId)
        {
            _dragSourceIndex = sourceId;
            Utils.DeepLogWrite($"ProcessViewModel notified of drag start for VST ID {sourceId}");
        }

        /// <summary>
        /// Swaps only the view models in VSTItemList; entries in VSTPluginList are not moved here.
        /// Out-of-range indices do nothing.
        /// </summary>
        public void SwapVSTSlots(int sourceIndex, int targetIndex, bool wasSourceVisible)
        {
            // Validate indices
            if (sourceIndex < 0 || sourceIndex >= VSTItemList.Count ||
                targetIndex < 0 || targetIndex >= VSTItemList.Count)
                return;

            // Store visibility states before swapping
            bool sourceVisibility = VSTItemList[sourceIndex].IsShowEye;
            bool targetVisibility = VSTItemList[targetIndex].IsShowEye;

            // Hide both VSTs first to prevent UI smearing
            VSTItemList[sourceIndex].IsShowEye = false;
            // Both eyes are turned off before the swap, so each editor is hidden before its view
            // model changes position.
            VSTItemList[targetIndex].IsShowEye = false;

            // Swap the VST item view models
            var temp = VSTItemList[sourceIndex];
            VSTItemList[sourceIndex] = VSTItemList[targetIndex];
            VSTItemList[targetIndex] = temp;

            // Update the internal ViewId references to match their new positions
            VSTItemList[sourceIndex].SetViewId(sourceIndex + 2); // +2 because indices 0-1 are monitors
            // ViewId follows the plugin-list numbering, slot position + 2.
            VSTItemList[targetIndex].SetViewId(targetIndex + 2);

            // Restore visibility states
            VSTItemList[sourceIndex].IsShowEye = targetVisibility;
            // Each view model gets its own earlier value back, because the value moves with it.
            // For example, the old source item, now at targetIndex, receives sourceVisibility.
            VSTItemList[targetIndex].IsShowEye = sourceVisibility;

            // Force UI refresh for the entire VSTItemList
            OnPropertyChanged(nameof(VSTItemList));

            // Update dropdown options if needed
            RefreshVSTDropdowns(false);

            // Check if any editors need to be restored after the swap
            CheckAllHideEditor();
        }

        // New method to specifically check for hidden editors after layout changes
        internal void CheckAllHideEditor()
        {
            // Does nothing while a preset restore is running; EndPresetRestoration recalculates
            // IsShowAllEye itself.
            if (_isPresetRestoration) return;

            // Check if any VST has IsShowEye = true
            UpdateAllEyeState();
        }

        // Helper method to update all editors visibility state to match IsShowAllEye
        private void UpdateAllEyeState()
        {
            if (_isPresetRestoration) return;

            try
            {
                // Determine if any editor should be visible
                bool anyEditorVisible = this.VSTItemList.Any(item => item != null && item.IsShowEye);

                // Also check monitors
                anyEditorVisible = anyEditorVisible || (Monitor1VST != null && Monitor1VST.IsShowEye) ||
                                                     (Monitor2VST != null && Monitor2VST.IsShowEye);

                // Update the IsShowAllEye property if needed
                if (this.IsShowAllEye != anyEditorVisible)
                {
                    this.IsShowAllEye = anyEditorVisible;
                }

                // We no longer restore editors when reordering
                // Let VST editors be explicitly closed by user interaction
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "Error updating eye state: " + ex.Message);
            }
        }

        /// <summary>
        /// Blocks on WaitForExit and Thread.Sleep, and sends its final UI work through the
        /// dispatcher. Each batch runs the scanner once. The loop stops when the reloaded options
        /// report Finalized, the scan is cancelled, the process fails to start, or 250 batches have
        /// run.
        /// </summary>
        private void RunVstScan(ScanParam scanParam, ScanVstDialog scanDialog)
        {
            const int MAX_RESTART_COUNT = 250;

            List<string> scanFiles = scanParam.Files;
            var fileCount = scanFiles.Count;
            // Reset once for the whole scan rather than per batch, so progress builds across
            // batches. For example, with 40 files the tenth parsed line gives 25 percent.
            currentScan = 0;

            try
            {
                // On Windows this is a relative path; on macOS it is an absolute path under the
                // application's local folder.
                string relativePath = "Engine\\Windows\\ScanVST";
                if (Utils.IsMacOS())
                    relativePath = System.IO.Path.Combine(Utils.GetAppLocalPath(), "Engine/OSX/ScanVST");

                HashSet<string> combinedSkipList = new HashSet<string>();

                foreach (var skipFileOrDir in internalBlackList)
                {
                    // Names without ".vst3" get it appended, so "Foo" becomes "Foo.vst3". The
                    // HashSet uses the default case-sensitive comparer, so "Foo.vst3" and
                    // "foo.VST3" are both kept.
                    var fileToAdd = skipFileOrDir.EndsWith(".vst3", StringComparison.OrdinalIgnoreCase)
                        ? skipFileOrDir
                        : skipFileOrDir + ".vst3";
                    combinedSkipList.Add(fileToAdd);
                }

                // This string is used only in the log line. The real arguments go through
                // ArgumentList, so a name containing spaces stays a single argument.
                var skipFilesString = "";
                foreach (var skipFile in combinedSkipList)
                {
                    skipFilesString += " --skipfile " + skipFile;
                }

                bool isAllScanned = false;
                int restartCount = 0;

                do
                {
                    // Build ProcessStartInfo with skip files as arguments (more cross-platform)
                    var startInfo = new ProcessStartInfo(relativePath)
                    {
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden,
                        ErrorDialog = false,
                        UseShellExecute = false,
                        RedirectStandardError = true,
                        RedirectStandardOutput = true,
                        Verb = "runas"
                    };

                    foreach (var skipFile in combinedSkipList)
                    {
                        startInfo.ArgumentList.Add("--skipfile");
                        startInfo.ArgumentList.Add(skipFile);
                    }

                    Utils.DeepLogWrite($"RunVstScan batch {restartCount + 1}: {relativePath} {skipFilesString}");

                    // Initialize process
                    process?.Dispose();
                    process = new Process();
                    process.StartInfo = startInfo;
                    process.EnableRaisingEvents = true;

                    process.OutputDataReceived += (sender, e) =>
                    {
                        if (e.Data != null)
                        {
                            string data = e.Data;
                            // Lines shorter than 8 characters or with fewer than three
                            // tab-separated fields are ignored. The first field is taken as the
                            // module path, and each accepted line counts as one scanned file.
                            if (data.Length >= 8)
                            {
                                var dataSubs = data.Split('\t');
                                if (dataSubs.Length > 2)
                                {
                                    string scanModule = dataSubs[0];
                                    currentScan++;
                                    var percentage = ((double)currentScan / fileCount) * 100;
                                    string pluginFileName = Path.GetFileNameWithoutExtension(scanModule);

                                    // Track current plugin and update time for watchdog
                                    currentScanningPlugin = scanModule;
                                    // These two fields are what CheckProgressWatchdog reads while
                                    // the timer runs.
                                    lastProgressTime = DateTime.Now;

                                    scanDialog.UpdateProgress(percentage, "Scanning: " + pluginFileName);
                                }
                            }
                        }
                    };

                    process.ErrorDataReceived += (sender, e) =>
                    {
                        if (e.Data != null)
                        {
                            Utils.LogWrite(LogEventType.Error, "Scanner error: " + e.Data);
                        }
                    };

                    process.Exited += process_Exited;

                    if (process.Start())
                    {
                        currentScanProcess = process;
                        process.BeginOutputReadLine();
                        process.BeginErrorReadLine();

                        // Start watchdog timer to detect hangs (check every 30 seconds)
                        lastProgressTime = DateTime.Now;
                        // The first check fires after 30000 ms and then every 30000 ms; the timer
                        // is disposed right after the process exits.
                        progressWatchdog = new Timer(CheckProgressWatchdog, null, 30000, 30000);

                        process.WaitForExit();

                        // Stop watchdog
                        progressWatchdog?.Dispose();
                        progressWatchdog = null;

                        // Cancellation is checked only after the scanner process has exited.
                        if (_scanCancelled)
                        {
                            Utils.DeepLogWrite("RunVstScan: Scan cancelled by user");
                            break;
                        }

                        System.Threading.Thread.Sleep(200);

                        // Re-read the scan results to check if more scanning needed
                        elvezoOptions.Instance.PluginScanOption = elvezoOptions.Instance.Open(typeof(PluginScanOption)) as PluginScanOption;
                        // If the options cannot be loaded, the result counts as finalized, which
                        // ends the loop.
                        isAllScanned = elvezoOptions.Instance.PluginScanOption?.Finalized ?? true;
                        restartCount++;

                        Utils.DeepLogWrite($"RunVstScan: Batch {restartCount} exit code {process.ExitCode}, " +
                            $"Finalized={isAllScanned}, Plugins so far: {elvezoOptions.Instance.PluginScanOption?.VSTPlugins?.Count ?? 0}");
                    }
                    else
                    {
                        Utils.LogWrite(LogEventType.Error, "RunVstScan: Failed to start ScanVST process");
                        break;
                    }
                }
                while (!isAllScanned && !_scanCancelled && restartCount < MAX_RESTART_COUNT);

                // If we hit the restart limit, log a warning
                if (!isAllScanned && !_scanCancelled)
                {
                    // Reached only when the 250-batch limit stopped the loop without cancellation.
                    Utils.LogWrite(LogEventType.Warning,
                        $"VST scan reached max restart limit ({MAX_RESTART_COUNT}). Some plugins may not have been scanned.");
                }

                // Complete the progress bar when scanning is done
                Dispatcher.UIThread.InvokeAsync(() =>
                {
                    scanDialog.UpdateProgress(100, "Finalizing scan results...");
                });

                // Loaded again here because the re-read inside the loop can leave the options
                // null.
                if (elvezoOptions.Instance.PluginScanOption == null)
                    elvezoOptions.Instance.PluginScanOption = elvezoOptions.Instance.Open(typeof(PluginScanOption)) as PluginScanOption;

                var fileList = elvezoOptions.Instance.PluginScanOption.VSTPlugins;
                // Keys are file names without extension, so when two scanned paths share a name
                // only the first is added. The connection string holds name, empty description,
                // full path and last write time, separated by tabs.
                foreach (var item in fileList)
                {
                    string desc = "";
                    DateTime lastUpdateTime = File.GetLastWriteTime(item);

                    string pluginFile = Path.GetFileNameWithoutExtension(item);
                    if (!VSTPlugins.Keys.Contains(pluginFile))
                    {
                        var connectionString = pluginFile + "\t" + desc + "\t" + item + "\t" + lastUpdateTime.ToString();
                        var p = new VSTPlugin { ConnectionString = connectionString };
                        VSTPlugins.Add(pluginFile, p);
                    }
                }

                // A full rescan fills the list from everything; otherwise only the entries in
                // scanParam.VSTList are filled.
                if (scanParam.IsFullRescan)
                {
                    FillVSTPlugins();
                }
                else
                {
                    FillVSTPlugins(scanParam.VSTList);
                }

                Utils.DeepLogWrite("VST3 SCAN COMPLETED >>>>>>>>>>>>>>>>>>>");

                // Update UI on main thread
                Dispatcher.UIThread.InvokeAsync(() =>
                {
                    scanDialog.Complete();

                    //update VST list in the  the option tab
                    InitializePluginsList();

                    //update blacklist in the options
                    SetProperty(ref _blacklistedPlugins, elvezoOptions.Instance.PluginScanOption.VSTBlackList, nameof(BlacklistedPlugins));

                    // Runs after the options plugin list and blacklist are refreshed from the
                    // loaded scan options.
                    Utils.SetMark("VST3 Plugin Scan Completed");
                });
            }
            catch (Exception ex)
            {
                // On any failure the dialog is still completed on the UI thread, and the exception
                // message is shown as an error.
                Utils.LogWrite(LogEventType.Error, "VST scan error: " + ex.Message);

                // Handle errors on UI thread
                Dispatcher.UIThread.InvokeAsync(() =>
                {
                    scanDialog.Complete();
                    Utils.ShowInfoMessage(LogEventType.Error, "VST3 Scan Error", ex.Message, 15000);
                });
            }
        }
    }
}
