/*
 * Headless UI tests for the theme's own controls: a content dialog, an auto-complete box, a slider
 * and a rotary knob, the ComboBox letter jump and the mini waveform row. Each test builds its
 * control in code, shows it in a window through Show, and drives it with raised events or
 * simulated keys. It then runs the dispatcher's queued jobs before asserting, because the
 * controls' reactions are posted to the UI thread. The waveform test also changes the shared main
 * window view model's Version and restores it in its finally block.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using elvezo.Controls;
using elvezo.Theme.UI.Controls;
using FluentAvalonia.UI.Controls;
using AutoCompleteBox = elvezo.Theme.UI.Controls.AutoCompleteBox;

namespace AppUI.Tests
{
    public class ThemeControlTests
    {
        /// <summary>
        /// A minimal bindable source. Every set raises PropertyChanged for Value, even when the
        /// value is unchanged.
        /// </summary>
        private sealed class Vm : INotifyPropertyChanged
        {
            private double _value;
            public double Value { get => _value; set { _value = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Value))); } }
            public event PropertyChangedEventHandler PropertyChanged;
        }

        /// <summary>
        /// RunJobs after Show lets layout, template application and loaded handlers finish, so
        /// callers can look up template parts as soon as this returns.
        /// </summary>
        private static Window Show(Control content)
        {
            var window = new Window { Width = 600, Height = 400, Content = content };
            window.Show();
            Dispatcher.UIThread.RunJobs();
            return window;
        }

        [AvaloniaFact]
        public void ContentDialog_returns_the_button_the_user_pressed()
        {
            var owner = Show(new Border());
            // Built the way the app's delete confirmation builds it.
            var dialog = new BHContentDialog
            {
                Title = "Delete User",
                Content = "Are you sure?",
                PrimaryButtonText = "Delete",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Close
            };
            // ShowAsync returns a task that stays pending until a button closes the dialog; the
            // assertion after RunJobs shows it did not end by itself.
            var task = dialog.ShowAsync(owner);
            Dispatcher.UIThread.RunJobs();
            Assert.False(task.IsCompleted);

            // PrimaryButton is a part of the dialog's template, so it can only be found after the
            // RunJobs above has applied that template.
            var delete = dialog.GetVisualDescendants().OfType<Button>().Single(b => b.Name == "PrimaryButton");
            delete.Command = null;
            // Raising ClickEvent directly runs the Click handlers without pointer input.
            delete.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
            Dispatcher.UIThread.RunJobs();

            Assert.True(task.IsCompleted);
            Assert.Equal(ContentDialogResult.Primary, task.Result);
        }

        [AvaloniaFact]
        public void AutoCompleteBox_offers_the_values_that_start_with_the_typed_text()
        {
            var box = new AutoCompleteBox { IsAutoComplete = true, IsAutoSuggest = false, Width = 200 };
            var window = Show(box);
            // The app hands the box the field's known values when a cell goes into edit.
            box.ItemsSource = new HashSet<string> { "Footsteps", "Forest", "Rain", "Foley" }.ToList();
            // Captures the data the box hands out in Populated, which is the set of values it kept
            // for the typed text.
            List<string> offered = null;
            box.Populated += (_, e) => offered = e.Data.Cast<string>().ToList();
            // The window's text input goes to the focused element, so the box must have focus
            // first.
            box.Focus();
            // With "Fo" typed, Footsteps, Forest and Foley start with the text and Rain does not,
            // so three of the four values are expected.
            window.KeyTextInput("Fo");
            Dispatcher.UIThread.RunJobs();

            Assert.True(box.IsDropDownOpen);
            Assert.Equal(new[] { "Footsteps", "Forest", "Foley" }, offered);

            // Off, the box offers nothing.
            box.IsDropDownOpen = false;
            // The text is cleared and the drop-down closed first, so the second input starts from
            // an empty box; "Ra" would match Rain, yet the drop-down must stay closed.
            box.Text = "";
            box.IsAutoComplete = false;
            window.KeyTextInput("Ra");
            Dispatcher.UIThread.RunJobs();
            Assert.False(box.IsDropDownOpen);
        }

        [AvaloniaFact]
        public void BHSlider_and_RotaryKnob_change_their_bound_value()
        {
            var sliderVm = new Vm { Value = 50 };
            var knobVm = new Vm { Value = 100 };
            var released = new List<object>();
            // ReleasedCommand records each parameter it is run with, so a non-empty list shows the
            // command ran.
            var slider = new BHSlider { Minimum = 0, Maximum = 100, Width = 140, DefaultValue = 50, SmallChange = 1,
                ReleasedCommand = new RelayCommand(released.Add), DataContext = sliderVm };
            // TwoWay is what carries the slider's own change back into sliderVm.
            slider.Bind(BHSlider.ValueProperty, new Binding(nameof(Vm.Value)) { Mode = BindingMode.TwoWay });
            var knob = new RotaryKnob { Minimum = 0, Maximum = 5000, Label = "Attack", ValueSuffix = "ms", DataContext = knobVm };
            // No mode is given here, yet the test expects knobVm to change after the key press, so
            // the knob's ValueProperty must push changes back by default.
            knob.Bind(RotaryKnob.ValueProperty, new Binding(nameof(Vm.Value)));
            var panel = new StackPanel();
            panel.Children.Add(slider);
            panel.Children.Add(knob);
            var window = Show(panel);

            slider.Focus();
            window.KeyPressQwerty(PhysicalKey.ArrowRight, RawInputModifiers.None);
            // The key release follows the press; the assertions expect the value above 50 and
            // ReleasedCommand run once the pair is processed.
            window.KeyReleaseQwerty(PhysicalKey.ArrowRight, RawInputModifiers.None);
            Dispatcher.UIThread.RunJobs();
            Assert.True(sliderVm.Value > 50);
            Assert.NotEmpty(released);

            knob.Focus();
            window.KeyPressQwerty(PhysicalKey.ArrowUp, RawInputModifiers.None);
            Dispatcher.UIThread.RunJobs();
            // One ArrowUp is expected to move 100 to 150, and ValueText to join the number with
            // ValueSuffix, giving "150ms".
            Assert.Equal(150, knobVm.Value);
            Assert.Equal("150ms", knob.ValueText);

            // 9000 lies above Maximum (5000); the test expects the knob to clamp it and write 5000
            // back to knobVm.
            knob.Value = 9000;
            Assert.Equal(5000, knobVm.Value);
        }

        [AvaloniaFact]
        public void ComboBox_with_no_selection_takes_a_letter_no_item_starts_with_and_still_jumps_to_a_match()
        {
            // The app's style gives every ComboBox its letter-jump behaviour.
            var box = new ComboBox { Width = 200, ItemsSource = new[] { "Rain", "Wind" } };
            var window = Show(box);
            box.Focus();
            box.IsDropDownOpen = true;
            Dispatcher.UIThread.RunJobs();

            // Q matches neither item and W matches Wind; with nothing selected, the unmatched Q
            // must not stop W from jumping, and Enter commits the match.
            window.KeyPressQwerty(PhysicalKey.Q, RawInputModifiers.None);
            window.KeyPressQwerty(PhysicalKey.W, RawInputModifiers.None);
            window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
            Dispatcher.UIThread.RunJobs();

            Assert.Equal("Wind", box.SelectedItem);
            window.Close();
        }

        [AvaloniaFact]
        public void MiniWaveform_row_given_another_file_during_its_cache_read_shows_no_waveform_of_the_first()
        {
            var main = elvezo.ViewModels.MainWindowViewModel.Instance;
            // The shared Version is kept so the finally block can restore it for later tests.
            var version = main.Version;
            string dir = Path.Combine(Path.GetTempPath(), "appui-mini-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "_wfCache"));
            // The first file's .wf cache, as the main waveform writes it (long, so its read takes a while); the second has none.
            var points = Enumerable.Range(0, 400000).Select(i => (short)(i % 2 == 0 ? 8000 : -8000)).ToArray();
            File.WriteAllText(Path.Combine(dir, "_wfCache", "zmini-rain.wf"),
                Newtonsoft.Json.JsonConvert.SerializeObject(new MiniWaveformData { Wave = new[] { points }, ChannelNumber = 1, ChannelLength = 1 }));
            var row = new MiniWaveformControl { Width = 200, Height = 40, WaveformFill = Brushes.Lime, FilePath = Path.Combine(dir, "zmini-rain.wav") };
            try
            {
                main.Version = elvezo.Model.Enum.VersionControl.Advanced;
                var window = Show(row);
                // The grid reuses the row for another file while the first file's cache is still being read.
                row.FilePath = Path.Combine(dir, "zmini-wind.wav");
                // The two-second wait lets the first file's background read finish; RunJobs then
                // runs whatever that read posted to the UI thread.
                System.Threading.Thread.Sleep(2000);
                Dispatcher.UIThread.RunJobs();

                // Renders the row into a DrawingGroup. Any geometry filled with WaveformFill would
                // be the first file's waveform, because the second file has no cache.
                var drawn = new DrawingGroup();
                using (var context = drawn.Open())
                    row.Render(context);
                Assert.DoesNotContain(drawn.Children, d => d is GeometryDrawing g && g.Brush == row.WaveformFill);
                window.Close();
            }
            finally
            {
                main.Version = version;
                Directory.Delete(dir, true);
            }
        }

        /// <summary>
        /// CanExecute is always true, so CanExecuteChanged never needs to be raised and ignores its
        /// subscribers.
        /// </summary>
        private sealed class RelayCommand : System.Windows.Input.ICommand
        {
            private readonly System.Action<object> _run;
            public RelayCommand(System.Action<object> run) => _run = run;
            public event System.EventHandler CanExecuteChanged { add { } remove { } }
            public bool CanExecute(object parameter) => true;
            public void Execute(object parameter) => _run(parameter);
        }
    }
}
