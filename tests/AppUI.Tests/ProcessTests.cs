/*
 * Drives the process tool's VST rack through the headless Avalonia UI and checks
 * ProcessViewModel.Instance: scanning plug-in bundles made as empty folders under the test home's
 * .vst3 folder, adding, removing and bypassing slots, and saving, recalling, renaming and removing
 * rack presets kept as folders in the rack folder. Each test opens the Process tool view, acts
 * through clicks, key presses or control properties, and polls the singleton view model with
 * waiting helpers from other test classes. Because the view model outlives each test, tests that
 * change the rack clear VSTItemList, and those that touch presets call ReadPresetRacks in their
 * finally blocks, so the next test starts from the same state. Scans are awaited until the
 * ScanVstDialog caught by a LoadedEvent class handler has loaded and then left the visual tree.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using elvezo.Controls;
using elvezo.ViewModels;
using elvezo.ViewModels.Tools;

namespace AppUI.Tests
{
    /// <summary>The process tool's VST rack: its plug-in scan, its slots and rack presets.</summary>
    public class ProcessTests
    {
        [AvaloniaFact]
        public async System.Threading.Tasks.Task Plug_in_scan_shows_its_progress_dialog_whose_cancel_asks_once()
        {
            var process = ProcessViewModel.Instance;
            ScanVstDialog dialog = null;
            // The class handler fires for every ScanVstDialog that loads while it is registered,
            // so dialog ends up as the last one loaded; the using removes the handler when the
            // test returns, so later tests' dialogs don't land in this local.
            using var opened = Control.LoadedEvent.AddClassHandler<ScanVstDialog>((d, _) => dialog = d);
            try
            {
                // The scan runs the scanner program (its stand-in here) under the dialog.
                await process.ScanVST();
                // ScanVST has returned, but the dialog is only known once its Loaded event has
                // run, so this polls until the handler has set it.
                LibraryTreeTests.Until(() => dialog != null);
                Assert.Equal("VST3 Full Scan In Progress...", dialog.ViewModel.Title);

                // Its cancel button asks the scan to stop once.
                int cancelled = 0;
                // Subscribed before the command runs so its raise is counted; a second raise would
                // make cancelled 2 and fail the next assert.
                dialog.CancelRequested += (_, _) => cancelled++;
                dialog.ViewModel.CancelCommand.Execute(null);
                Assert.Equal(1, cancelled);
                // The cancel button being disabled after one request is the state that keeps a
                // second press from asking again.
                Assert.False(dialog.ViewModel.IsCancelEnabled);
            }
            finally
            {
                // The dialog closes as a finished scan closes it.
                dialog?.Complete();
                // Running the dispatcher's queued jobs lets the dialog's close finish before the
                // next test starts.
                Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            }
        }

        [AvaloniaFact]
        public async Task A_finished_plug_in_scan_reports_its_blacklist_as_changed()
        {
            var process = ProcessViewModel.Instance;
            var (window, view) = ToolViewTests.Open("Process");
            ScanVstDialog dialog = null;
            using var opened = Control.LoadedEvent.AddClassHandler<ScanVstDialog>((d, _) => dialog = d);
            var changed = new System.Collections.Generic.List<string>();
            // The handler is held in a local so the finally block can detach it from the
            // singleton; left attached, it would keep collecting names during later tests.
            System.ComponentModel.PropertyChangedEventHandler heard = (_, e) => changed.Add(e.PropertyName);
            process.PropertyChanged += heard;
            try
            {
                // The scan ends (its dialog closed): the blacklist it read back from the options is announced under its name.
                ToolPanelJobTests.Click(view, "Scan Plug-ins");
                // The scan counts as over once the dialog has loaded and then left the visual tree
                // (GetVisualRoot is null); up to 30000 ms is allowed for the scanner program to
                // run.
                await SearchResultsTests.Until(() => dialog != null && dialog.GetVisualRoot() == null, 30000);
                Assert.Contains(nameof(ProcessViewModel.BlacklistedPlugins), changed);
                // Same checks reference identity: BlacklistedPlugins must be the very list held in
                // the options, not an equal copy.
                Assert.Same(elvezo.Models.elvezoOptions.Instance.PluginScanOption.VSTBlackList, process.BlacklistedPlugins);
            }
            finally
            {
                process.PropertyChanged -= heard;
                window.Close();
            }
        }

        [AvaloniaFact]
        public async Task A_plug_in_chosen_in_a_slot_loads_and_its_saved_rack_preset_chosen_again_brings_the_slot_back()
        {
            var process = ProcessViewModel.Instance;
            // Six hex digits from a fresh GUID make the preset folder name differ on each run, so
            // a folder left by an aborted run can't clash.
            string racks = elvezo.Helper.Utils.GetVSTRackFolder(), saved = "Fake rack " + Guid.NewGuid().ToString("N")[..6];
            // Empty Fake.vst3 and Other.vst3 folders under the home's .vst3 folder are what the
            // scan reports as the Fake and Other plug-ins.
            var bundles = new[] { "Fake", "Other" }.Select(n => Path.Combine(TestApp.Home, ".vst3", n + ".vst3")).ToList();
            bundles.ForEach(b => Directory.CreateDirectory(b));
            // Cleared before the view opens so the panel starts with no slot and Slot() finds
            // exactly one box after one Add Slot.
            process.VSTItemList.Clear();
            var (window, view) = ToolViewTests.Open("Process");
            ScanVstDialog dialog = null;
            using var opened = Control.LoadedEvent.AddClassHandler<ScanVstDialog>((d, _) => dialog = d);
            // Single throws unless the panel holds exactly one plug-in box, so each call also
            // checks that the rack still has one slot.
            elvezo.Theme.UI.Controls.BHFilterComboBox Slot() =>
                view.FindControl<ItemsControl>("VSTItemPanel").GetVisualDescendants().OfType<elvezo.Theme.UI.Controls.BHFilterComboBox>().Single();
            try
            {
                // The two bundles scanned, a slot added, Fake chosen in it: the plug-in opens on the player's mixer.
                ToolPanelJobTests.Click(view, "Scan Plug-ins");
                // Both names must be in VSTPlugins and the dialog gone before slots are added, so
                // the slot's box already lists both plug-ins.
                await SearchResultsTests.Until(() => process.VSTPlugins.ContainsKey("Fake") && process.VSTPlugins.ContainsKey("Other") && dialog != null && dialog.GetVisualRoot() == null, 30000);
                ToolPanelJobTests.Click(view, "Add Slot");
                Dispatcher.UIThread.RunJobs();
                // Setting SelectedItem on the box is what makes the view model open the chosen
                // plug-in in the slot.
                Slot().SelectedItem = Slot().Items.OfType<elvezo.Models.Tools.VSTWhiteListItemViewModel>().Single(p => p.Name == "Fake");
                var slot = process.VSTItemList.Single();
                Assert.Equal("Fake", process.VSTPluginList[slot.ItemId].Name);
                // A non-zero Stream is the BASS handle of the opened plug-in; zero is BASS's
                // failure value.
                Assert.NotEqual(0, process.VSTPluginList[slot.ItemId].Stream);

                // Its first parameter turned and its bypass box ticked, Add Slot leaves the slot as it is (the added slot
                // taken away again).
                elvezo.VSTPlugin.BASS_VST3_SetParam(process.VSTPluginList[slot.ItemId].Stream, 0, 0.5f);
                // A forced render gives the bypass box bounds, since the pointer hits only what
                // was last drawn.
                AvaloniaHeadlessPlatform.ForceRenderTimerTick();
                TreeCellTests.Click(window, view.FindControl<ItemsControl>("VSTItemPanel").GetVisualDescendants().OfType<CheckBox>().Single(c => c.Name == "chkBypassVST"));
                ToolPanelJobTests.Click(view, "Add Slot");
                Dispatcher.UIThread.RunJobs();
                // Read back after Add Slot: the first slot's plug-in must keep the 0.5 it was
                // given.
                Assert.Equal(0.5f, elvezo.VSTPlugin.BASS_VST3_GetParam(process.VSTPluginList[slot.ItemId].Stream, 0));
                // The slot's box state and the plug-in's ByPass flag must both survive the added
                // slot.
                Assert.True(slot.chkBypassVSTActive && process.VSTPluginList[slot.ItemId].ByPass);
                // The added slot is the last box; removing it through its context menu leaves the
                // one slot that Save Preset should store and that Slot() expects.
                var added = (MenuFlyout)Slots(view).Last().ContextFlyout;
                added.ShowAt(Slots(view).Last());
                TreeCellTests.Pick(added, "Remove Slot");

                // Save Preset stores the slot's plug-in under the slot's number.
                ToolPanelJobTests.Click(view, "Save Preset");
                var name = view.FindControl<TextBox>("PresetFilterTextBox");
                name.Text = saved;
                ToolPanelJobTests.Key(name, Avalonia.Input.Key.Enter);
                // The preset file is named from the slot's number, an underscore and the plug-in's
                // name, so slot 1 holding Fake gives 1_Fake.preset; ReadAllText also throws if the
                // file is missing.
                Assert.NotEmpty(File.ReadAllText(Path.Combine(racks, saved, "1_Fake.preset")));

                // The slot removed from its menu, the preset chosen again (after the default rack): the rack gets its
                // slot back with Fake open in it.
                var menu = (MenuFlyout)Slot().ContextFlyout;
                menu.ShowAt(Slot());
                TreeCellTests.Pick(menu, "Remove Slot");
                Assert.Empty(process.VSTItemList);
                var presets = view.FindControl<ListBox>("lstPresetRacks");
                // Selecting the default rack first makes the next selection a change, so choosing
                // the saved preset starts its load even though saving may have left it selected.
                presets.SelectedItem = process.PresetRacks.Single(p => p.Title == ProcessViewModel.DEFAULT_RACK_TEXT);
                presets.SelectedItem = process.PresetRacks.Single(p => p.Title == saved);
                // The load runs asynchronously; the wait ends only when one slot shows Fake and
                // IsLoadingPreset is cleared, so the asserts below see the finished rack.
                await SearchResultsTests.Until(() => process.VSTItemList.Count == 1 && process.VSTItemList[0].SelectedVST?.Name == "Fake" && !ProcessViewModel.IsLoadingPreset);
                Assert.Equal("Fake", ((elvezo.Models.Tools.VSTWhiteListItemViewModel)Slot().SelectedItem).Name);
                Assert.NotEqual(0, process.VSTPluginList[process.VSTItemList[0].ItemId].Stream);
            }
            finally
            {
                window.Close();
                // Only folders that exist are deleted, so a test that failed before creating them
                // doesn't throw here and hide its own failure.
                foreach (var folder in bundles.Append(Path.Combine(racks, saved)).Where(Directory.Exists))
                    Directory.Delete(folder, true);
                process.VSTItemList.Clear();
                // Rereading the rack folder drops the deleted preset from PresetRacks before later
                // tests look at it.
                process.ReadPresetRacks();
            }
        }

        [AvaloniaFact]
        public async Task A_plug_in_chosen_in_a_slot_loads_itself_not_a_plug_in_scanned_before_it_whose_name_it_begins()
        {
            var process = ProcessViewModel.Instance;
            // comp is a prefix of compressor, for example Comp1a2b3c and Comp1a2b3cressor, so a
            // lookup that matched by name start would find the longer, earlier-scanned one when
            // asked for the shorter.
            string comp = "Comp" + Guid.NewGuid().ToString("N")[..6], compressor = comp + "ressor";
            var bundles = new[] { compressor, comp }.Select(n => Path.Combine(TestApp.Home, ".vst3", n + ".vst3")).ToList();
            process.VSTItemList.Clear();
            var (window, view) = ToolViewTests.Open("Process");
            ScanVstDialog dialog = null;
            using var opened = Control.LoadedEvent.AddClassHandler<ScanVstDialog>((d, _) => dialog = d);
            try
            {
                // The longer-named plug-in installed and scanned first, then the one whose name begins it.
                foreach (var (bundle, name) in bundles.Zip(new[] { compressor, comp }))
                {
                    Directory.CreateDirectory(bundle);
                    // Cleared before each scan so the wait sees this scan's dialog, not the one
                    // the pass before closed.
                    dialog = null;
                    ToolPanelJobTests.Click(view, "Scan Plug-ins");
                    // Each pass waits for its own name, so compressor is known to the view model
                    // before comp's bundle even exists.
                    await SearchResultsTests.Until(() => process.VSTPlugins.ContainsKey(name) && dialog != null && dialog.GetVisualRoot() == null, 30000);
                }

                // The shorter one chosen in a slot: that one opens in it.
                ToolPanelJobTests.Click(view, "Add Slot");
                Dispatcher.UIThread.RunJobs();
                var box = Slots(view).Single();
                box.SelectedItem = box.Items.OfType<elvezo.Models.Tools.VSTWhiteListItemViewModel>().Single(p => p.Name == comp);
                var slot = process.VSTItemList.Single();
                // The opened plug-in must carry the exact shorter name, not the longer one that
                // begins the same way.
                Assert.Equal(comp, process.VSTPluginList[slot.ItemId].Name);
                Assert.NotEqual(0, process.VSTPluginList[slot.ItemId].Stream);
            }
            finally
            {
                window.Close();
                foreach (var folder in bundles.Where(Directory.Exists))
                    Directory.Delete(folder, true);
                process.VSTItemList.Clear();
            }
        }

        [AvaloniaFact]
        public void Save_Preset_focuses_the_preset_box_and_Enter_there_saves_the_rack_under_the_name_typed_in_it()
        {
            var process = ProcessViewModel.Instance;
            string saved = "Rack " + Guid.NewGuid().ToString("N")[..6], folder = Path.Combine(elvezo.Helper.Utils.GetVSTRackFolder(), saved);
            var (window, view) = ToolViewTests.Open("Process");
            try
            {
                ToolPanelJobTests.Click(view, "Save Preset");
                Dispatcher.UIThread.RunJobs();
                var box = view.FindControl<TextBox>("PresetFilterTextBox");
                Assert.True(box.IsFocused);
                // KeyTextInput goes to the focused control, so the name reaches the preset box
                // only if Save Preset really moved the focus there.
                window.KeyTextInput(saved);
                window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
                Assert.True(Directory.Exists(folder));
                // The saved rack must show in PresetRacks at once, without rereading the folder.
                Assert.Contains(process.PresetRacks, p => p.Title == saved);
                Assert.False(process.IsSavePresetMode);
            }
            finally
            {
                window.Close();
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
                // ReadPresetRacks runs after the folder is deleted so the list no longer shows
                // this test's preset.
                process.ReadPresetRacks();
            }
        }

        // The row of the rack preset list that shows the preset, drawn (pointers hit what was last drawn).
        private static ListBoxItem PresetRow(Control view, string title)
        {
            // A render tick and then the dispatcher's jobs give the rows current bounds; without
            // them a newly added preset may have no ListBoxItem yet, and the pointer could miss a
            // row that moved.
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
            Dispatcher.UIThread.RunJobs();
            return view.FindControl<ListBox>("lstPresetRacks").GetVisualDescendants().OfType<ListBoxItem>()
                .Single(r => ((VSTPresetItemViewModel)r.DataContext).Title == title);
        }

        [AvaloniaFact]
        public async Task A_preset_rows_remove_button_shows_under_the_pointer_and_Enter_in_the_preset_box_removes_the_preset_Escape_keeps_it()
        {
            var process = ProcessViewModel.Instance;
            string saved = "Rack " + Guid.NewGuid().ToString("N")[..6], folder = Path.Combine(elvezo.Helper.Utils.GetVSTRackFolder(), saved);
            // An empty folder is enough for the preset to be listed once the view reads the rack
            // folder.
            Directory.CreateDirectory(folder);
            process.VSTItemList.Clear();
            var (window, view) = ToolViewTests.Open("Process");
            // The pointer moved onto the preset's row: the remove button it shows, if any.
            Button RemoveShown(string title)
            {
                var row = PresetRow(view, title);
                // The move goes to the row's centre, converted to window coordinates, so the row
                // is under the pointer.
                window.MouseMove(row.TranslatePoint(new Point(row.Bounds.Width / 2, row.Bounds.Height / 2), window).Value);
                Dispatcher.UIThread.RunJobs();
                // SingleOrDefault gives null when the row has no visible button, the result
                // expected for the default rack.
                return row.GetVisualDescendants().OfType<Button>().SingleOrDefault(b => b.IsEffectivelyVisible);
            }
            try
            {
                Assert.Null(RemoveShown(ProcessViewModel.DEFAULT_RACK_TEXT));
                // The default rack recalled: the row Escape selects again.
                TreeCellTests.Click(window, PresetRow(view, ProcessViewModel.DEFAULT_RACK_TEXT));
                // A slot added and bypassed from its box: the rack that no remove must load a preset over.
                ToolPanelJobTests.Click(view, "Add Slot");
                Dispatcher.UIThread.RunJobs();
                AvaloniaHeadlessPlatform.ForceRenderTimerTick();
                TreeCellTests.Click(window, view.FindControl<ItemsControl>("VSTItemPanel").GetVisualDescendants().OfType<CheckBox>().Single(c => c.Name == "chkBypassVST"));
                // Escape runs first so the preset still exists for the Enter pass; each pair is
                // the key and whether the preset should remain.
                foreach (var (key, kept) in new[] { (Key.Escape, true), (Key.Enter, false) })
                {
                    // Clicking the remove button puts the focus in the preset box, where the key
                    // then confirms or cancels.
                    TreeCellTests.Click(window, RemoveShown(saved));
                    Assert.True(view.FindControl<TextBox>("PresetFilterTextBox").IsFocused);
                    window.KeyPress(key, RawInputModifiers.None, key == Key.Enter ? PhysicalKey.Enter : PhysicalKey.Escape, null);
                    Assert.Equal(kept, Directory.Exists(folder));
                    Assert.Equal(kept, process.PresetRacks.Any(p => p.Title == saved));
                    // Checked after either key: neither cancelling nor removing may load a preset
                    // over the rack, which would undo the bypass.
                    Assert.True(process.VSTItemList.Single().chkBypassVSTActive);
                    // After Enter the preset is gone, so the default-rack click below only runs on
                    // the Escape pass.
                    if (!kept)
                        continue;
                    // The default rack selected again, a click on it loads nothing (the slot stays bypassed).
                    TreeCellTests.Click(window, PresetRow(view, ProcessViewModel.DEFAULT_RACK_TEXT));
                    // The default rack was already selected before the remove button, so clicking
                    // it is no change and must load nothing.
                    Assert.True(process.VSTItemList.Single().chkBypassVSTActive);
                }
            }
            finally
            {
                // A preset load that a remove started (it should start none) ends before the next test.
                await SearchResultsTests.Until(() => !ProcessViewModel.IsLoadingPreset);
                window.Close();
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
                process.VSTItemList.Clear();
                process.ReadPresetRacks();
            }
        }

        [AvaloniaFact]
        public async Task A_rack_preset_renamed_to_its_own_name_with_Enter_keeps_its_folder()
        {
            var process = ProcessViewModel.Instance;
            string saved = "Rack " + Guid.NewGuid().ToString("N")[..6], folder = Path.Combine(elvezo.Helper.Utils.GetVSTRackFolder(), saved);
            Directory.CreateDirectory(folder);
            process.VSTItemList.Clear();
            var (window, view) = ToolViewTests.Open("Process");
            // A question the rename asks, if any, is answered Replace.
            bool asked = false;
            // Disposed when the test returns, so its answer can't reach questions in later tests.
            using var answer = LibraryTreeTests.Answer(true, () => asked = true);
            try
            {
                // The preset chosen (its load ended), a double-tap opens its rename box; Enter there with the name unchanged.
                TreeCellTests.Click(window, PresetRow(view, saved));
                // The click starts the preset's load; it must end before the double-tap, whose two
                // clicks must come close together.
                await SearchResultsTests.Until(() => !ProcessViewModel.IsLoadingPreset);
                DoubleTap(window, PresetRow(view, saved));
                Assert.True(process.PresetRacks.Single(p => p.Title == saved).IsEditing);
                // Enter goes to the rename TextBox inside the row, which still holds the unchanged
                // name.
                ToolPanelJobTests.Key(PresetRow(view, saved).GetVisualDescendants().OfType<TextBox>().Single(), Key.Enter);
                // This wait ends early only if the folder disappears after the question; its
                // normal end is the 3000 ms timeout, after which the folder must still exist.
                await SearchResultsTests.Until(() => asked && !Directory.Exists(folder), 3000);
                Assert.True(Directory.Exists(folder));
            }
            finally
            {
                await SearchResultsTests.Until(() => !ProcessViewModel.IsLoadingPreset);
                window.Close();
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
                process.VSTItemList.Clear();
                process.ReadPresetRacks();
            }
        }

        /// <summary>
        /// Two clicks in quick succession on the same control count as a double-tap for the
        /// headless pointer.
        /// </summary>
        private static void DoubleTap(Window window, Control row)
        {
            TreeCellTests.Click(window, row);
            TreeCellTests.Click(window, row);
        }

        // The rack's slots' plug-in boxes, in slot order.
        private static System.Collections.Generic.List<elvezo.Theme.UI.Controls.BHFilterComboBox> Slots(Control view) =>
            view.FindControl<ItemsControl>("VSTItemPanel").GetVisualDescendants().OfType<elvezo.Theme.UI.Controls.BHFilterComboBox>().ToList();

        [AvaloniaFact]
        public void Every_slot_added_is_taken_away_by_its_Remove_Slot_one_per_click()
        {
            var process = ProcessViewModel.Instance;
            process.VSTItemList.Clear();
            // The count is reset to a fresh ProcessOption's value so a setting left by an earlier
            // test can't change how the seven Add Slot clicks behave.
            elvezo.Models.elvezoOptions.Instance.ProcessOption.VSTItemCount = new elvezo.Models.Options.ProcessOption().VSTItemCount;
            var (window, view) = ToolViewTests.Open("Process");
            try
            {
                for (int i = 0; i < 7; i++)
                    ToolPanelJobTests.Click(view, "Add Slot");
                Dispatcher.UIThread.RunJobs();
                // Removing from the last box each time checks that one click takes away one slot:
                // 7 slots give 6 after the first removal, down to 0.
                for (int left = 6; left >= 0; left--)
                {
                    var last = Slots(view).Last();
                    var menu = (MenuFlyout)last.ContextFlyout;
                    menu.ShowAt(last);
                    TreeCellTests.Pick(menu, "Remove Slot");
                    Assert.Equal(left, process.VSTItemList.Count);
                    // The panel's box count must follow VSTItemList, so no stale box is left
                    // behind after a removal.
                    Assert.Equal(left, Slots(view).Count);
                }
            }
            finally
            {
                window.Close();
                process.VSTItemList.Clear();
            }
        }

        [AvaloniaFact]
        public void A_click_on_a_slots_bypass_box_bypasses_the_slot_and_a_second_click_lets_it_play()
        {
            var process = ProcessViewModel.Instance;
            process.VSTItemList.Clear();
            var (window, view) = ToolViewTests.Open("Process");
            try
            {
                ToolPanelJobTests.Click(view, "Add Slot");
                Dispatcher.UIThread.RunJobs();
                // Pointers hit what was last drawn: the new slot is drawn first.
                AvaloniaHeadlessPlatform.ForceRenderTimerTick();
                Dispatcher.UIThread.RunJobs();
                var box = view.FindControl<ItemsControl>("VSTItemPanel").GetVisualDescendants().OfType<CheckBox>().Single(c => c.Name == "chkBypassVST");
                // The point is taken once, since the box stays in place between the two clicks.
                var at = box.TranslatePoint(new Point(box.Bounds.Width / 2, box.Bounds.Height / 2), window).Value;
                // The first click should tick the box and bypass the slot; the second should clear
                // both.
                foreach (bool bypassed in new[] { true, false })
                {
                    window.MouseDown(at, MouseButton.Left);
                    window.MouseUp(at, MouseButton.Left);
                    Dispatcher.UIThread.RunJobs();
                    Assert.Equal(bypassed, box.IsChecked);
                    Assert.Equal(bypassed, process.VSTItemList.Single().chkBypassVSTActive);
                }
            }
            finally
            {
                window.Close();
                process.VSTItemList.Clear();
            }
        }

        [AvaloniaFact]
        public async Task The_default_rack_clicked_after_a_two_plug_in_preset_is_recalled_leaves_the_rack_empty()
        {
            var process = ProcessViewModel.Instance;
            string racks = elvezo.Helper.Utils.GetVSTRackFolder(), saved = "Two " + Guid.NewGuid().ToString("N")[..6];
            var names = new[] { "Fake", "Other" };
            var bundles = names.Select(n => Path.Combine(TestApp.Home, ".vst3", n + ".vst3")).ToList();
            bundles.ForEach(b => Directory.CreateDirectory(b));
            process.VSTItemList.Clear();
            var (window, view) = ToolViewTests.Open("Process");
            ScanVstDialog dialog = null;
            using var opened = Control.LoadedEvent.AddClassHandler<ScanVstDialog>((d, _) => dialog = d);
            try
            {
                // The two bundles scanned, two slots holding them saved as a preset.
                ToolPanelJobTests.Click(view, "Scan Plug-ins");
                // All checks that both names are in VSTPlugins before the slots are filled.
                await SearchResultsTests.Until(() => names.All(process.VSTPlugins.ContainsKey) && dialog != null && dialog.GetVisualRoot() == null, 30000);
                ToolPanelJobTests.Click(view, "Add Slot");
                ToolPanelJobTests.Click(view, "Add Slot");
                Dispatcher.UIThread.RunJobs();
                // Zip gives the first box Fake and the second Other, the order the recall below
                // must restore.
                foreach (var (slot, name) in Slots(view).Zip(names))
                    slot.SelectedItem = slot.Items.OfType<elvezo.Models.Tools.VSTWhiteListItemViewModel>().Single(p => p.Name == name);
                ToolPanelJobTests.Click(view, "Save Preset");
                var box = view.FindControl<TextBox>("PresetFilterTextBox");
                box.Text = saved;
                ToolPanelJobTests.Key(box, Key.Enter);

                // The preset recalled (after the default rack), then the default rack clicked: the rack stays empty while the
                // recall's loading would still run.
                TreeCellTests.Click(window, PresetRow(view, ProcessViewModel.DEFAULT_RACK_TEXT));
                TreeCellTests.Click(window, PresetRow(view, saved));
                // The wait needs the slots in order, Fake then Other, and the load finished before
                // the default rack is clicked.
                await SearchResultsTests.Until(() => process.VSTItemList.Select(s => s.SelectedVST?.Name).SequenceEqual(names) && !ProcessViewModel.IsLoadingPreset);
                Assert.Equal(names, process.VSTItemList.Select(s => s.SelectedVST?.Name));
                TreeCellTests.Click(window, PresetRow(view, ProcessViewModel.DEFAULT_RACK_TEXT));
                // This wait normally times out after 5000 ms; it ends early only if a late load
                // puts a plug-in back in a slot, which the next assert then catches.
                await SearchResultsTests.Until(() => process.VSTItemList.Any(s => s.SelectedVST != null), 5000);
                Assert.All(process.VSTItemList, s => Assert.Null(s.SelectedVST));

                // A double-tap on a reset row (rack, then monitor) warns and opens no rename box; one on the saved preset does.
                var said = new System.Collections.Generic.List<string>();
                using (LibraryTreeTests.Hear(said))
                {
                    DoubleTap(window, PresetRow(view, ProcessViewModel.DEFAULT_RACK_TEXT));
                    TreeCellTests.Click(window, view.GetVisualDescendants().OfType<TabItem>().Single(t => (string)t.Header == "Monitor"));
                    DoubleTap(window, view.FindControl<ListBox>("lstPresetMons").GetVisualDescendants().OfType<ListBoxItem>()
                        .Single(r => ((VSTPresetItemViewModel)r.DataContext).Title == ProcessViewModel.DEFAULT_MON_TEXT));
                }
                // Two warnings are expected, one from the default rack row and one from the
                // default monitor row.
                Assert.Equal(2, said.Count(m => m.Contains("You can't rename the 'Default' item")));
                // Neither default row may be left in edit mode by the double-taps.
                Assert.DoesNotContain(process.PresetRacks.Concat(process.PresetMons), p => p.IsEditing);
                TreeCellTests.Click(window, view.GetVisualDescendants().OfType<TabItem>().Single(t => (string)t.Header == "Rack"));
                // (its load, once chosen, ended first: a double-tap is two clicks close in time)
                TreeCellTests.Click(window, PresetRow(view, saved));
                // The load must end before the double-tap, or the two clicks would not come close
                // enough together.
                await SearchResultsTests.Until(() => !ProcessViewModel.IsLoadingPreset);
                DoubleTap(window, PresetRow(view, saved));
                Assert.True(process.PresetRacks.Single(p => p.Title == saved).IsEditing);
            }
            finally
            {
                window.Close();
                foreach (var folder in bundles.Append(Path.Combine(racks, saved)).Where(Directory.Exists))
                    Directory.Delete(folder, true);
                process.VSTItemList.Clear();
                process.ReadPresetRacks();
            }
        }

        [AvaloniaFact]
        public async Task A_rack_preset_picked_while_the_one_before_still_loads_its_plug_ins_leaves_that_one_loaded_whole()
        {
            var process = ProcessViewModel.Instance;
            string racks = elvezo.Helper.Utils.GetVSTRackFolder(), id = Guid.NewGuid().ToString("N")[..6];
            string both = "Both " + id, other = "Other " + id;
            var names = new[] { "Fake", "Other" };
            var bundles = names.Select(n => Path.Combine(TestApp.Home, ".vst3", n + ".vst3")).ToList();
            bundles.ForEach(b => Directory.CreateDirectory(b));
            process.VSTItemList.Clear();
            var (window, view) = ToolViewTests.Open("Process");
            ScanVstDialog dialog = null;
            using var opened = Control.LoadedEvent.AddClassHandler<ScanVstDialog>((d, _) => dialog = d);
            // A rack saved under a title (its row selected once saved).
            async Task Save(string title)
            {
                ToolPanelJobTests.Click(view, "Save Preset");
                var box = view.FindControl<TextBox>("PresetFilterTextBox");
                box.Text = title;
                ToolPanelJobTests.Key(box, Key.Enter);
                // Waiting until the new row is selected shows the save finished before the rack is
                // changed again.
                await SearchResultsTests.Until(() => process.SelectedPresetRack?.Title == title);
            }
            try
            {
                // Two presets: Fake and Other in two slots, and Other alone in one slot.
                ToolPanelJobTests.Click(view, "Scan Plug-ins");
                await SearchResultsTests.Until(() => names.All(process.VSTPlugins.ContainsKey) && dialog != null && dialog.GetVisualRoot() == null, 30000);
                ToolPanelJobTests.Click(view, "Add Slot");
                ToolPanelJobTests.Click(view, "Add Slot");
                Dispatcher.UIThread.RunJobs();
                foreach (var (slot, name) in Slots(view).Zip(names))
                    slot.SelectedItem = slot.Items.OfType<elvezo.Models.Tools.VSTWhiteListItemViewModel>().Single(p => p.Name == name);
                await Save(both);
                // The second slot removed leaves one slot, which then gets Other for the one-slot
                // preset.
                var last = (MenuFlyout)Slots(view).Last().ContextFlyout;
                last.ShowAt(Slots(view).Last());
                TreeCellTests.Pick(last, "Remove Slot");
                Slots(view).Single().SelectedItem = Slots(view).Single().Items.OfType<elvezo.Models.Tools.VSTWhiteListItemViewModel>().Single(p => p.Name == "Other");
                await Save(other);

                // The two-slot preset recalled (after the default rack); while its first plug-in still loads, the one-slot
                // preset is picked: the rack ends with the first preset's plug-ins, not a mix of both.
                TreeCellTests.Click(window, PresetRow(view, ProcessViewModel.DEFAULT_RACK_TEXT));
                TreeCellTests.Click(window, PresetRow(view, both));
                // Fake in the first slot shows the two-slot load has begun; Until with a condition
                // that is never true just waits out its 500 ms before the other preset is picked.
                await SearchResultsTests.Until(() => process.VSTItemList.FirstOrDefault()?.SelectedVST?.Name == "Fake");
                await SearchResultsTests.Until(() => false, 500);
                TreeCellTests.Click(window, PresetRow(view, other));
                // Up to 20000 ms for loading to end, then a further 1500 ms lets any late slot
                // change show before the assert.
                await SearchResultsTests.Until(() => !ProcessViewModel.IsLoadingPreset, 20000);
                await SearchResultsTests.Until(() => false, 1500);
                // The rack must hold Fake then Other, the whole first preset, not Other alone or a
                // mix of both.
                Assert.Equal(names, process.VSTItemList.Select(s => s.SelectedVST?.Name));
            }
            finally
            {
                // Waited on again so a load still running after a failed assert ends before the
                // folders are deleted and the next test starts.
                await SearchResultsTests.Until(() => !ProcessViewModel.IsLoadingPreset, 20000);
                window.Close();
                foreach (var folder in bundles.Concat(new[] { both, other }.Select(t => Path.Combine(racks, t))).Where(Directory.Exists))
                    Directory.Delete(folder, true);
                process.VSTItemList.Clear();
                process.ReadPresetRacks();
            }
        }
    }
}
