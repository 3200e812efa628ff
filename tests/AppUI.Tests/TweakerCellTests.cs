using System;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using elvezo.Model.Enum;
using elvezo.Models.NodeTree;
using elvezo.Services;
using elvezo.ViewModels;
using elvezo.ViewModels.Tools;
using elvezo.Views.NodeTree;
using static AppUI.Tests.LibraryTreeTests;
using static AppUI.Tests.TreeCellTests;

namespace AppUI.Tests
{
    /// <summary>The Tweaker add-on's rows in the library tree: presets from the root's cell, solo/mute/reset from a slot's.</summary>
    public class TweakerCellTests
    {
        /// <summary>
        /// The main view with the Tweaker root shown and expanded, as a Temple user with the Tweaker add-on who shows
        /// the Modules section sees it; disposing takes the section away and puts the flags and slots back.
        /// </summary>
        private static IDisposable ShowTweaker(out Window window, out Control main, out TweakerRoot root)
        {
            var vm = MainWindowViewModel.Instance;
            var tree = NodeTreeViewModel.Instance;
            var was = (vm.HasTweaker, vm.Version);
            (vm.HasTweaker, vm.Version) = (true, VersionControl.Temple);
            // On top, so its rows are realized however many roots earlier imports left below.
            if (!tree.CommonTreeViewModel.Exists(tree.Modules))
                tree.CommonTreeViewModel.Insert(0, tree.Modules);
            tree.Modules.Expand();
            root = (TweakerRoot)tree.Modules.Children.Single();
            root.Expand();
            // A wide window: the slots' cells are at least 420 wide, more than the tree's share of the default one.
            var shown = new Window { Width = 2400, Height = 900, Content = new elvezo.Views.MainView { DataContext = vm } };
            shown.Show();
            Dispatcher.UIThread.RunJobs();
            (window, main) = (shown, (Control)shown.Content);
            var tweaker = root;
            return System.Reactive.Disposables.Disposable.Create(() =>
            {
                shown.Close();
                tweaker.ResetAllSlots();
                tree.CommonTreeViewModel.Remove(tree.Modules);
                (vm.HasTweaker, vm.Version) = was;
            });
        }

        private static T Shown<T>(Control within, Func<T, bool> which) where T : Control
        {
            T found = null;
            Until(() => (found = within.GetVisualDescendants().OfType<T>().FirstOrDefault(c => which(c) && c.IsEffectivelyVisible)) != null);
            return found;
        }

        [AvaloniaFact]
        public void Slots_saved_as_a_preset_from_the_root_cell_load_again_when_the_preset_is_picked()
        {
            string wav = Path.Combine(TestApp.Home, "tweaker", "Pad.wav");
            WriteWav(wav);
            using var shown = ShowTweaker(out var window, out var main, out var root);
            var slot = root.Children.OfType<TweakerSlotItem>().First();
            slot.LoadFileIntoSlot(wav);
            slot.Volume = 0.3;
            var cell = Cell(main, root);

            // A note played on the loaded slot sounds until the root's Stop button stops every note.
            root.PlayVirtualNote(slot.RootNote);
            Until(() => SamplerService.Instance.HasActiveNotes());
            Click(window, Shown<Button>(cell, b => b.Command == root.AllStopCommand));
            Until(() => !SamplerService.Instance.HasActiveNotes());

            // Save opens the name popup; the name typed and its Save Preset button write the preset and close it.
            Click(window, Shown<Button>(cell, b => b.Command == root.SavePresetCommand));
            var popup = Shown<Popup>(cell, p => p.IsOpen);
            var form = (Control)popup.Child;
            Shown<TextBox>(form, _ => true).Text = "Rain pad";
            Click(window, Shown<Button>(form, b => b.Command == root.ConfirmSavePresetCommand));
            string file = Path.Combine(TweakerPresetService.GetTweakerPresetsFolder(), "Rain pad.json");
            Until(() => File.Exists(file) && !popup.IsOpen);
            try
            {
                // The list resets the slots with its first entry and loads the saved preset when it is picked.
                var presets = Shown<ComboBox>(cell, c => c.ItemsSource == root.Presets);
                presets.SelectedItem = root.Presets.First();
                Until(() => !slot.IsLoaded && slot.Volume == TweakerSlotItem.DefaultVolume);
                presets.SelectedItem = root.Presets.Single(p => p.Title == "Rain pad");
                Until(() => slot.IsLoaded && slot.FilePath == wav && slot.Volume == 0.3);
            }
            finally
            {
                File.Delete(file);
            }
        }

        [AvaloniaFact]
        public void Saving_a_name_that_is_stored_as_an_existing_preset_asks_before_replacing_it()
        {
            string wav = Path.Combine(TestApp.Home, "tweaker", "Storm.wav");
            WriteWav(wav);
            using var shown = ShowTweaker(out var window, out var main, out var root);
            root.Children.OfType<TweakerSlotItem>().First().LoadFileIntoSlot(wav);
            var cell = Cell(main, root);
            string file = Path.Combine(TweakerPresetService.GetTweakerPresetsFolder(), "Storm pad.json");
            void Save(string name)
            {
                Click(window, Shown<Button>(cell, b => b.Command == root.SavePresetCommand));
                var form = (Control)Shown<Popup>(cell, p => p.IsOpen).Child;
                Shown<TextBox>(form, _ => true).Text = name;
                Click(window, Shown<Button>(form, b => b.Command == root.ConfirmSavePresetCommand));
            }
            try
            {
                Save("Storm pad");
                Until(() => File.Exists(file) && !root.IsSaveFlyoutOpen);

                // "Storm pad?" is stored as "Storm pad" (the "?" is dropped): the popup asks before it replaces that preset.
                Save("Storm pad?");
                Shown<Button>((Control)Shown<Popup>(cell, p => p.IsOpen).Child, b => b.Command == root.ConfirmReplacePresetCommand);
            }
            finally
            {
                root.IsSaveFlyoutOpen = false;
                File.Delete(file);
            }
        }

        [AvaloniaFact]
        public void Slot_cell_solos_mutes_and_resets_volume_and_pan_from_its_controls()
        {
            using var shown = ShowTweaker(out var window, out var main, out var root);
            var slots = root.Children.OfType<TweakerSlotItem>().ToList();
            var (first, second) = (slots[0], slots[1]);
            var cell = Cell(main, first);
            var solo = Shown<ToggleButton>(cell, t => Equals(t.Content, "S"));
            var mute = Shown<ToggleButton>(cell, t => Equals(t.Content, "M"));
            var otherMute = Shown<ToggleButton>(Cell(main, second), t => Equals(t.Content, "M"));

            // S solos the slot (the others go quiet) and, pressed again, gives the others back their sound.
            Click(window, solo);
            Until(() => first.IsSolo && second.IsMuted);
            Assert.True(solo.IsChecked == true && otherMute.IsChecked == true);
            Click(window, solo);
            Until(() => !first.IsSolo && !second.IsMuted);
            Assert.False(solo.IsChecked == true || otherMute.IsChecked == true);

            // M mutes the slot once per click.
            Click(window, mute);
            Until(() => first.IsMuted && mute.IsChecked == true);
            Click(window, mute);
            Until(() => !first.IsMuted && mute.IsChecked == false);

            // The reset modifier (Cmd on macOS, Shift elsewhere) with a click puts a slider back to its default.
            var reset = elvezo.Helper.Utils.IsMacOS() ? RawInputModifiers.Meta : RawInputModifiers.Shift;
            (first.Volume, first.Pan) = (0.2, 0.5);
            Click(window, Shown<Slider>(cell, s => s.Name == "VolumeSlider"), modifiers: reset);
            Until(() => first.Volume == TweakerSlotItem.DefaultVolume);
            Click(window, Shown<Slider>(cell, s => s.Name == "PanSlider"), modifiers: reset);
            Until(() => first.Pan == TweakerSlotItem.DefaultPan);
        }

        [AvaloniaFact]
        public void Range_learn_from_the_slot_cell_takes_two_played_notes_above_the_slot_s_range()
        {
            using var shown = ShowTweaker(out var window, out var main, out var root);
            var slot = root.Children.OfType<TweakerSlotItem>().First();
            slot.HighKey = 40;
            var cell = Cell(main, slot);

            // The range button starts learning; the next two notes the MIDI input reports (its callback) become the range.
            Click(window, Shown<ToggleButton>(cell, b => b.Command == slot.ToggleMidiLearnCommand));
            Until(() => slot.IsMidiLearning);
            var midiIn = typeof(TweakerRoot).GetMethod("OnMidiMessage", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            foreach (byte note in new byte[] { 60, 80 })
                midiIn.Invoke(root, new object[] { 0, new byte[] { 0x90, note, 100 }, 3 });
            Until(() => !slot.IsMidiLearning);
            Assert.Equal((60, 80), (slot.LowKey, slot.HighKey));
        }
    }
}
