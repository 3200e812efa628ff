using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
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
            using var opened = Control.LoadedEvent.AddClassHandler<ScanVstDialog>((d, _) => dialog = d);
            try
            {
                // The scan runs the scanner program (its stand-in here) under the dialog.
                await process.ScanVST();
                LibraryTreeTests.Until(() => dialog != null);
                Assert.Equal("VST3 Full Scan In Progress...", dialog.ViewModel.Title);

                // Its cancel button asks the scan to stop once.
                int cancelled = 0;
                dialog.CancelRequested += (_, _) => cancelled++;
                dialog.ViewModel.CancelCommand.Execute(null);
                Assert.Equal(1, cancelled);
                Assert.False(dialog.ViewModel.IsCancelEnabled);
            }
            finally
            {
                // The dialog closes as a finished scan closes it.
                dialog?.Complete();
                Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            }
        }

        [AvaloniaFact]
        public async Task A_plug_in_chosen_in_a_slot_loads_and_its_saved_rack_preset_chosen_again_brings_the_slot_back()
        {
            var process = ProcessViewModel.Instance;
            string racks = elvezo.Helper.Utils.GetVSTRackFolder(), saved = "Fake rack " + Guid.NewGuid().ToString("N")[..6];
            var bundles = new[] { "Fake", "Other" }.Select(n => Path.Combine(TestApp.Home, ".vst3", n + ".vst3")).ToList();
            bundles.ForEach(b => Directory.CreateDirectory(b));
            process.VSTItemList.Clear();
            var (window, view) = ToolViewTests.Open("Process");
            ScanVstDialog dialog = null;
            using var opened = Control.LoadedEvent.AddClassHandler<ScanVstDialog>((d, _) => dialog = d);
            elvezo.Theme.UI.Controls.BHFilterComboBox Slot() =>
                view.FindControl<ItemsControl>("VSTItemPanel").GetVisualDescendants().OfType<elvezo.Theme.UI.Controls.BHFilterComboBox>().Single();
            try
            {
                // The two bundles scanned, a slot added, Fake chosen in it: the plug-in opens on the player's mixer.
                ToolPanelJobTests.Click(view, "Scan Plug-ins");
                await SearchResultsTests.Until(() => process.VSTPlugins.ContainsKey("Fake") && process.VSTPlugins.ContainsKey("Other") && dialog != null && dialog.GetVisualRoot() == null, 30000);
                ToolPanelJobTests.Click(view, "Add Slot");
                Dispatcher.UIThread.RunJobs();
                Slot().SelectedItem = Slot().Items.OfType<elvezo.Models.Tools.VSTWhiteListItemViewModel>().Single(p => p.Name == "Fake");
                var slot = process.VSTItemList.Single();
                Assert.Equal("Fake", process.VSTPluginList[slot.ItemId].Name);
                Assert.NotEqual(0, process.VSTPluginList[slot.ItemId].Stream);

                // Save Preset stores the slot's plug-in under the slot's number.
                ToolPanelJobTests.Click(view, "Save Preset");
                var name = view.FindControl<TextBox>("SavePresetTextBox");
                name.Text = saved;
                ToolPanelJobTests.Key(name, Avalonia.Input.Key.Enter);
                Assert.NotEmpty(File.ReadAllText(Path.Combine(racks, saved, "1_Fake.preset")));

                // The slot removed from its menu, the preset chosen again (after the default rack): the rack gets its
                // slot back with Fake open in it.
                var menu = (MenuFlyout)Slot().ContextFlyout;
                menu.ShowAt(Slot());
                TreeCellTests.Pick(menu, "Remove Slot");
                Assert.Empty(process.VSTItemList);
                var presets = view.FindControl<ListBox>("lstPresetRacks");
                presets.SelectedItem = process.PresetRacks.Single(p => p.Title == ProcessViewModel.DEFAULT_RACK_TEXT);
                presets.SelectedItem = process.PresetRacks.Single(p => p.Title == saved);
                await SearchResultsTests.Until(() => process.VSTItemList.Count == 1 && process.VSTItemList[0].SelectedVST?.Name == "Fake" && !ProcessViewModel.IsLoadingPreset);
                Assert.Equal("Fake", ((elvezo.Models.Tools.VSTWhiteListItemViewModel)Slot().SelectedItem).Name);
                Assert.NotEqual(0, process.VSTPluginList[process.VSTItemList[0].ItemId].Stream);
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
    }
}
