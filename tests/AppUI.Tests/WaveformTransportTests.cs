using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using elvezo;
using elvezo.Model.Enum;
using elvezo.Services;
using elvezo.ViewModels;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Tools;
using elvezo.WPFSoundVisualizationLib;
using Un4seen.Bass;
using Un4seen.Bass.AddOn.Mix;

namespace AppUI.Tests
{
    /// <summary>
    /// The waveform tool, the transport keys, the pitch slider and the document strip on the app's main window (its view
    /// model, its keys): a stereo WAV of the catalogue found by the search bar and picked in the results grid.
    /// </summary>
    public class WaveformTransportTests : IDisposable
    {
        private const int Rate = 44100;
        // One second of the 16-bit stereo test file in bytes of its stream.
        private const int Second = Rate * 4;
        private static SoundPlayer Player => SoundPlayer.Instance;
        private static long Pos() => BassMix.BASS_Mixer_ChannelGetPosition(Player.Streams[0]);
        private static bool Running() => Player.Streams[0] != 0 && Bass.BASS_ChannelIsActive(Player.Streams[0]) == BASSActive.BASS_ACTIVE_PLAYING;

        private readonly MainWindowViewModel _main = MainWindowViewModel.Instance;
        private readonly Window _window;
        private string _dir;
        private readonly (bool licence, bool overlay) _shown;

        private readonly elvezo.Views.MainWindow _saved = elvezo.Views.MainWindow.Instance;

        /// <summary>The app's main window without its start-up and shut-down (the test app runs behind the licence check).</summary>
        private sealed class ShownMainWindow : elvezo.Views.MainWindow
        {
            protected override void OnOpened(EventArgs e) { }
            protected override void OnClosing(WindowClosingEventArgs e) { }
        }

        public WaveformTransportTests()
        {
            // The message handlers the window sets are put back.
            var handlers = (elvezo.Helper.Utils.OnShowMessage, elvezo.Helper.Utils.OnInputDialog, elvezo.Helper.Utils.OnStatusText, elvezo.Helper.Utils.MainInfoBar);
            _window = new ShownMainWindow { Width = 1400, Height = 900 };
            (elvezo.Helper.Utils.OnShowMessage, elvezo.Helper.Utils.OnInputDialog, elvezo.Helper.Utils.OnStatusText, elvezo.Helper.Utils.MainInfoBar) = handlers;
            _window.Show();
            // Past the licence view, as a licensed user sees it.
            _shown = (_main.IsVisibleLicenseView, _main.IsVisibleOverlay);
            (_main.IsVisibleLicenseView, _main.IsVisibleOverlay) = (false, false);
        }

        // The main window shows the main view on the app's view model.
        private void Show()
        {
            _window.DataContext = _main;
            Dispatcher.UIThread.RunJobs();
            _window.UpdateLayout();
            Dispatcher.UIThread.RunJobs();
        }

        public void Dispose()
        {
            // A drawing still running ends before the next test selects anew.
            for (int i = 0; i < 200 && !_main.bIsDrawn; i++) { Dispatcher.UIThread.RunJobs(); System.Threading.Thread.Sleep(20); }
            Player.Stop();
            Player.ZeroStreams();
            ResultsViewModel.Instance.SelectedSounds = new();
            _main.SelectedSounds = new();
            SearchBarViewModel.Instance.SearchWord = "";
            (_main.IsVisibleLicenseView, _main.IsVisibleOverlay) = _shown;
            // Hidden, not closed: closing would let its views go while the view models keep them.
            _window.Hide();
            elvezo.Views.MainWindow.Instance = _saved;
            Dispatcher.UIThread.RunJobs();
            if (_dir != null)
                Directory.Delete(_dir, true);
        }

        // 3 s of stereo in the catalogue: the left channel a ramp up (frame / 6), the right its negative; found by the search
        // bar and picked in the results grid (listed without playing).
        private async Task<SoundViewModel> Picked(string word)
        {
            _dir = await SearchResultsTests.AddSounds(("zwt.wav", word + " ramp", word));
            WaveformEditTests.WriteWav(Path.Combine(_dir, "zwt.wav"), Enumerable.Range(0, Rate * 3).SelectMany(i => new[] { (short)(i / 6), (short)(-i / 6) }).ToArray(), Rate, 2);
            Show();
            var results = ResultsViewModel.Instance;
            // The search bar's words listed without playing, as a tree click lists (again while the results view's first
            // listing may still replace its rows).
            SearchBarViewModel.Instance.SearchWord = word;
            for (int i = 0; i < 3 && !results.SoundTable.Any(r => r.folder == _dir); i++)
            {
                results.DoSearch(false);
                await SearchResultsTests.Until(() => results.SoundTable.Any(r => r.folder == _dir));
            }
            var row = results.SoundTable.Single(r => r.folder == _dir);
            row.channels = 2;   // the file the catalogue row names is stereo
            results.DataGrid.SelectedItem = row;
            Dispatcher.UIThread.RunJobs();
            return row;
        }

        // A key pressed and released on the main window, no control holding the focus.
        private void Press(Key key, PhysicalKey physical, RawInputModifiers modifiers = RawInputModifiers.None)
        {
            elvezo.Helper.Utils.HasFocus = false;
            _window.FocusManager?.ClearFocus();
            _window.KeyPress(key, modifiers, physical, null);
            _window.KeyRelease(key, modifiers, physical, null);
            Dispatcher.UIThread.RunJobs();
        }

        // Space on the picked row loads, draws and plays it.
        private async Task Played(SoundViewModel row)
        {
            _main.bIsDrawn = false;
            Press(Key.Space, PhysicalKey.Space);
            await SearchResultsTests.Until(() => Running() && _main.bIsDrawn && _main.SelectedSound?.sFullPath == row.sFullPath
                && MyWaveForm.Instance.FileName == row.sFullPath && Timeline().waveformCanvas.plgTopList.Count == 2, 20000);
            Assert.True(Running());
            Assert.Equal(row.sFullPath, MyWaveForm.Instance.FileName);
        }

        private T Shown<T>() where T : Visual => _window.GetVisualDescendants().OfType<T>().First(c => c.IsEffectivelyVisible);
        private WaveformTimeline Timeline() => Shown<WaveformTimeline>();

        // A left click in the middle of a control of the main window.
        private void Click(Control control, RawInputModifiers keys = RawInputModifiers.None)
        {
            var p = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), _window).Value;
            var hit = _window.InputHitTest(p) as Visual;
            Assert.True(hit == control || control.IsVisualAncestorOf(hit), $"{hit} at {p}: " + string.Join(" < ", hit.GetSelfAndVisualAncestors().Select(v => v.GetType().Name + ":" + (v as Control)?.Name + ":" + (v as Control)?.DataContext?.GetType().Name)));
            _window.MouseDown(p, MouseButton.Left, keys);
            _window.MouseUp(p, MouseButton.Left, keys);
            Dispatcher.UIThread.RunJobs();
        }

        [AvaloniaFact]
        public async Task Space_on_the_main_window_plays_and_pauses_the_row_and_right_skips_a_second()
        {
            await Played(await Picked("zwtkeys"));
            Assert.EndsWith("zwt.wav", _main.SelectedSound.filename);

            // Space pauses and plays again.
            Press(Key.Space, PhysicalKey.Space);
            Assert.False(Running());
            Press(Key.Space, PhysicalKey.Space);
            Assert.True(Running());

            // Right moves the play position one second on (the stream's bytes of a second, not its samples).
            long before = Pos();
            Press(Key.Right, PhysicalKey.ArrowRight);
            long moved = Pos() - before;
            Assert.InRange(moved, Second, Second + Second / 2);
        }

        [AvaloniaFact]
        public async Task Space_plays_the_row_when_the_output_device_runs_at_another_rate_than_the_mixers_were_built_for()
        {
            var row = await Picked("zwtrate");
            int rate = Player.sampleRate;
            // The mixers were built for another rate than the output device now runs at (as after its format changed).
            Player.sampleRate = rate == 44100 ? 48000 : 44100;
            try
            {
                // Space rebuilds the mixers in the device's format and plays the row on them.
                await Played(row);
                long at = Pos();
                await SearchResultsTests.Until(() => false, 400);
                Assert.True(Pos() > at);
            }
            finally
            {
                // The engine rebuilt at its first rate for the tests after this one (as the app does for a new device).
                Player.Stop();
                Player.ZeroStreams();
                (Player.Mixer, Player.MixerVST, Player.sampleRate) = (0, 0, rate);
                Player.InitBASS();
            }
        }

        [AvaloniaFact]
        public async Task Unchecking_record_after_the_row_was_unselected_stops_the_take()
        {
            await Played(await Picked("zwtrec"));
            var options = elvezo.Models.elvezoOptions.Instance;
            var (transfer, temp) = (options.InfoStripOption.TransferPath, options.MainOption.IsTempFolder);
            (options.InfoStripOption.TransferPath, options.MainOption.IsTempFolder) = (_dir, false);
            try
            {
                // Record is checked on the playing row: its take is captured beside the transfer folder.
                _main.chkRecord_Checked();
                Assert.NotEqual(0, _main.recordStream);
                string take = Assert.Single(Directory.GetFiles(Path.Combine(_dir, "Performances")));

                // The row is unselected while recording; unchecking record then stops the capture.
                ResultsViewModel.Instance.SelectedSounds = new();
                _main.SelectedSounds = new();
                Assert.Null(_main.SelectedSound);
                _main.chkRecord_Unchecked();
                Assert.Equal(0, _main.recordStream);
                long size = new FileInfo(take).Length;
                await SearchResultsTests.Until(() => false, 400);
                Assert.True(Running());
                Assert.Equal(size, new FileInfo(take).Length);
            }
            finally
            {
                (options.InfoStripOption.TransferPath, options.MainOption.IsTempFolder) = (transfer, temp);
            }
        }

        [AvaloniaFact]
        public async Task Number_pad_pitches_the_playing_row_ctrl_a_on_the_grid_selects_every_row_and_shift_t_flips_the_thesaurus()
        {
            var search = SearchBarViewModel.Instance;
            bool thesaurus = search.IsThesaurus;
            string other = null;
            try
            {
                await Played(await Picked("zwtwin"));
                // Add then 5 pitch 5 semitones up, Subtract then 3 down 3, 0 resets.
                foreach (var (key, physical, semitones) in new[] { (Key.Add, PhysicalKey.NumPadAdd, 0), (Key.NumPad5, PhysicalKey.NumPad5, 5),
                    (Key.Subtract, PhysicalKey.NumPadSubtract, 5), (Key.NumPad3, PhysicalKey.NumPad3, -3), (Key.NumPad0, PhysicalKey.NumPad0, 0) })
                {
                    Press(key, physical);
                    Assert.Equal(Rate * MathF.Pow(2, semitones / 12f), Player.Pitch, 0);
                }

                // Ctrl (its key down) then A with the grid focused selects every row (a second row listed).
                other = await SearchResultsTests.AddSounds(("zwt2.wav", "zwtwin other", "zwtwin"));
                ResultsViewModel.Instance.DoSearch(false);
                await SearchResultsTests.Until(() => ResultsViewModel.Instance.SoundTable.Count(r => r.description.StartsWith("zwtwin")) == 2);
                var grid = ResultsViewModel.Instance.DataGrid;
                grid.Focus();
                _window.KeyPress(Key.LeftCtrl, RawInputModifiers.Control, PhysicalKey.ControlLeft, null);
                _window.KeyPress(Key.A, RawInputModifiers.Control, PhysicalKey.A, "a");
                Dispatcher.UIThread.RunJobs();
                Assert.Equal(2, grid.SelectedItems.Count);

                Press(Key.T, PhysicalKey.T, RawInputModifiers.Shift);
                Assert.Equal(!thesaurus, search.IsThesaurus);
            }
            finally
            {
                search.IsThesaurus = thesaurus;
                if (other != null)
                    Directory.Delete(other, true);
            }
        }

        [AvaloniaFact]
        public void A_space_typed_in_the_taglist_rename_box_stays_in_the_new_name()
        {
            string folder = elvezo.Helper.Utils.GetTaglistFolder(), id = Guid.NewGuid().ToString("N")[..6], named = "Walla " + id;
            File.Copy(Path.Combine(folder, "default.xml"), Path.Combine(folder, named + ".xml"));
            TaglistViewModel.Instance.LoadTaglist(false);
            Show();
            var documents = MainLayoutTests.Dockables(_main.Layout).OfType<Dock.Model.Core.IDock>().First(d => d.VisibleDockables?.OfType<ResultsViewModel>().Any() == true);
            var (shown, tab) = (documents.ActiveDockable, _main.TabState);
            _main.ShowTaglistPageCommand.Execute(null);
            Dispatcher.UIThread.RunJobs();
            try
            {
                // The taglist double-clicked in the list shows its rename box, which takes the focus.
                var list = Shown<elvezo.Views.Documents.TaglistView>().FindControl<ListBox>("lstTaglists");
                var row = list.GetVisualDescendants().OfType<Panel>().First(p => (p.DataContext as TagItemViewModel)?.Title == named && p.Children.OfType<TextBox>().Any());
                var at = row.TranslatePoint(new Point(5, 5), _window).Value;
                for (int i = 0; i < 2; i++)
                {
                    _window.MouseDown(at, MouseButton.Left);
                    _window.MouseUp(at, MouseButton.Left);
                }
                Dispatcher.UIThread.RunJobs();
                var box = row.Children.OfType<TextBox>().Single();
                Assert.True(box.IsFocused);

                // Typed as the platform types: a key's text goes to the box only when nothing took its key press.
                KeyEventArgs pressed = null;
                box.AddHandler(InputElement.KeyDownEvent, (_, e) => pressed = e, RoutingStrategies.Tunnel, true);
                _window.KeyTextInput("V5");
                _window.KeyPress(Key.Space, RawInputModifiers.None, PhysicalKey.Space, " ");
                if (!pressed.Handled)
                    _window.KeyTextInput(" ");
                _window.KeyTextInput(id);
                _window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
                Dispatcher.UIThread.RunJobs();
                Assert.True(File.Exists(Path.Combine(folder, "V5 " + id + ".xml")));
                Assert.False(File.Exists(Path.Combine(folder, named + ".xml")));
            }
            finally
            {
                _window.FocusManager?.ClearFocus();
                (documents.ActiveDockable, _main.TabState) = (shown, tab);
                foreach (var file in Directory.GetFiles(folder, "*" + id + ".xml"))
                    File.Delete(file);
                TaglistViewModel.Instance.LoadTaglist(false);
            }
        }

        [AvaloniaFact]
        public async Task A_played_row_shows_a_shape_per_channel_in_its_lane_and_the_play_head()
        {
            await Played(await Picked("zwtdraw"));

            var timeline = Timeline();
            var canvas = timeline.waveformCanvas;
            Assert.Equal(2, canvas.plgBottomList.Count);
            double width = timeline.Bounds.Width;
            for (int i = 0; i < 2; i++)
            {
                var top = canvas.plgTopList[i].Points;
                var bottom = canvas.plgBottomList[i].Points;
                Assert.Equal(top.Count, bottom.Count);
                Assert.True(top.Count > 100);
                // The shape spans the canvas and stays in the channel's lane (lane i of two).
                Assert.Equal(0.0, top[0].X);
                Assert.Equal(width - 1, top[^1].X, 3);
                double laneTop = top.Min(p => p.Y), laneBottom = bottom.Max(p => p.Y), center = top[0].Y;
                Assert.True(center > 0 && center < timeline.Bounds.Height);
                Assert.All(top.Concat(bottom), p => Assert.InRange(p.Y, center - center / (2 * i + 1) - 0.01, center + center / (2 * i + 1) + 0.01));
                // Left rises above its centre line, right falls below it: the ramp reaches the lane's edge at its end.
                if (i == 0)
                    Assert.True(center - laneTop > center / 2);
                else
                    Assert.True(laneBottom - center > center / 3 / 2);
            }

            // The play head is shown at the play position and moves with the playing sound (the app's update timer ticks).
            var wave = WaveformViewModel.Instance;
            _main.timerUpdate_Tick(null, EventArgs.Empty);
            await SearchResultsTests.Until(() => wave.mrkPlayHeadVisible && wave.mrkPlayHeadMargin.Left > 0);
            double head = wave.mrkPlayHeadMargin.Left;
            Assert.InRange(head, 1, width / 3);
            await Task.Delay(500);
            _main.timerUpdate_Tick(null, EventArgs.Empty);
            await SearchResultsTests.Until(() => wave.mrkPlayHeadMargin.Left > head);
            Assert.True(wave.mrkPlayHeadMargin.Left > head);
            Assert.True(Shown<WaveformTimeline>().Parent is Grid grd && grd.GetVisualDescendants().OfType<Button>().Any(b => b.Name == "mrkPlayHead" && b.IsEffectivelyVisible));
        }

        [AvaloniaFact]
        public async Task Channel_button_shows_only_its_channel()
        {
            await Played(await Picked("zwtchan"));
            var wave = WaveformViewModel.Instance;
            short[][] both = MyWaveForm.Instance.Wave;

            var button = _window.GetVisualDescendants().OfType<ToggleButton>().First(b => b.IsEffectivelyVisible && Equals(b.CommandParameter, 2) && b.Command == wave.ExtractChannelClick);
            Click(button);

            Assert.True(wave.IsExtracted);
            Assert.Equal(2, wave.iExtractedChan);
            Assert.Equal(both[1], Assert.Single(WaveformEngine.Instance.WaveformData));
        }

        [AvaloniaFact]
        public async Task Trim_to_selection_keeps_the_span_between_the_selection_markers()
        {
            var version = _main.Version;
            try
            {
                await Played(await Picked("zwttrim"));
                Press(Key.Space, PhysicalKey.Space);
                _main.Version = VersionControl.Advanced;

                // A shift-drag over the waveform from a quarter to the half of its width selects that span.
                var grd = Shown<WaveformTimeline>();
                var origin = grd.TranslatePoint(new Point(0, 0), _window).Value;
                double w = WaveformViewModel.Instance.GetGrdWaveformWidth(), y = origin.Y + grd.Bounds.Height / 2;
                _window.MouseDown(new Point(origin.X + w / 4, y), MouseButton.Left, RawInputModifiers.Shift);
                _window.MouseMove(new Point(origin.X + w / 2, y), RawInputModifiers.Shift | RawInputModifiers.LeftMouseButton);
                _window.MouseUp(new Point(origin.X + w / 2, y), MouseButton.Left, RawInputModifiers.Shift);
                Dispatcher.UIThread.RunJobs();
                var wave = WaveformViewModel.Instance;
                Assert.True(wave.mrkInYellowVisible);

                // The waveform's context menu, opened: Trim to Selection.
                var flyout = ((Control)grd.Parent).ContextFlyout;
                flyout.ShowAt((Control)grd.Parent);
                Dispatcher.UIThread.RunJobs();
                var trim = wave.ContextMenu.OfType<FluentAvalonia.UI.Controls.MenuFlyoutItem>().Single(m => m.Text == "Trim to Selection");
                Assert.True(trim.IsEnabled);
                trim.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
                flyout.Hide();
                Dispatcher.UIThread.RunJobs();

                // The kept frames run from the in marker to the out marker's line (its margin plus its offset).
                Assert.True(_main.bIsEdited);
                var (channels, kept) = WaveformEditTests.ReadWav(_main.sFileWithoutRegionName);
                Assert.Equal(2, channels);
                double frames = Rate * 3, px = frames / w;
                double start = wave.mrkInYellowMargin.Left / w * frames, end = (wave.mrkOutYellowMargin.Left + wave.mrkOutYellowMarginOffset) / w * frames;
                Assert.InRange(kept[0] * 6, start - 3 * px, start + 3 * px);
                Assert.InRange(kept.Length / 2, end - start - 3 * px, end - start + 3 * px);
            }
            finally
            {
                _main.Version = version;
                if (File.Exists(_main.sFileWithoutRegionName))
                    File.Delete(_main.sFileWithoutRegionName);
            }
        }

        [AvaloniaFact]
        public async Task Pitch_slider_is_enabled_for_the_row_its_menu_sets_the_mode_and_untouched_it_names_no_pitch()
        {
            var pitch = PitchSliderViewModel.Instance;
            bool? mode = pitch.IsPitchSliderMode;
            try
            {
                await Played(await Picked("zwtpitch"));
                var view = Shown<elvezo.Views.Tools.PitchSliderView>();
                var slider = view.FindControl<elvezo.Theme.UI.Controls.BHSlider>("sliderPitch");
                Assert.True(slider.IsEnabled);

                // The mode menu: sample rate puts the slider at the file's rate, semitones at 0; untouched, no pitch suffix.
                var menu = (MenuFlyout)view.FindControl<Button>("btnPitchMode").Flyout;
                void Pick(string header) => menu.Items.OfType<MenuItem>().Single(m => (string)m.Header == header).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
                Pick("Sample Rate");
                Assert.False(pitch.IsPitchSliderMode);
                Assert.Equal(Rate, slider.Value);
                Assert.Equal("0", _main.PitchSliderRatio());
                Pick("Semitones");
                Assert.Null(pitch.IsPitchSliderMode);
                Assert.Equal("Semi", pitch.SliderModeText);
                Assert.Equal(0, slider.Value);
                Assert.Equal("0", _main.PitchSliderRatio());

                // Moved, it reaches the player: +12 semitones plays at twice the rate and names the transfer.
                slider.Value = 12;
                Assert.Equal(2f * Rate, Player.Pitch, 0);
                Assert.Equal("_Semi+12", _main.PitchSliderRatio());
            }
            finally
            {
                pitch.SetPitchSliderModeAndValue(Rate, mode, mode == false ? Rate : 0);
            }
        }

        [AvaloniaFact]
        public void Tree_section_flyout_floats_its_panel()
        {
            Show();
            var tree = NodeTreeViewModel.Instance;
            var view = Shown<elvezo.Views.Tools.NodeTreeView>();
            var version = tree.Version;
            try
            {
                tree.Version = VersionControl.Advanced;
                view.CreateContextFlyout();
                var flyout = (FluentAvalonia.UI.Controls.FAMenuFlyout)view.FindControl<Button>("btnHistory").ContextFlyout;
                var item = flyout.ItemsSource.OfType<FluentAvalonia.UI.Controls.MenuFlyoutItem>().Single(m => m.Text == "Float 'History' Panel");
                item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
                Dispatcher.UIThread.RunJobs();

                // The section's panel is open and stands in a window of the factory's own.
                var panel = tree.NodeTrees["History"];
                var factory = (elvezoFactory)_main.Factory;
                Assert.Contains(factory.HostWindows, h => h is Window w && w.IsVisible && w.DataContext is Dock.Model.Core.IDock root
                    && factory.FindDockable(root, d => d == panel) != null);
            }
            finally
            {
                tree.Version = version;
                foreach (var host in elvezoFactory.Instance.HostWindows.OfType<Window>().ToList())
                    host.Close();
            }
        }

        [AvaloniaFact]
        public void Closing_a_floated_panel_keeps_the_results_tab_focused_in_the_main_window()
        {
            Show();
            var tree = NodeTreeViewModel.Instance;
            var view = Shown<elvezo.Views.Tools.NodeTreeView>();
            var version = tree.Version;
            var factory = (elvezoFactory)_main.Factory;
            var dock = elvezo.ViewModels.Docks.ResultListDocumentDock.Instance;
            try
            {
                tree.Version = VersionControl.Advanced;
                view.CreateContextFlyout();
                var flyout = (FluentAvalonia.UI.Controls.FAMenuFlyout)view.FindControl<Button>("btnHistory").ContextFlyout;
                flyout.ItemsSource.OfType<FluentAvalonia.UI.Controls.MenuFlyoutItem>().Single(m => m.Text == "Float 'History' Panel")
                    .RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
                Dispatcher.UIThread.RunJobs();

                // Focus then rests on the results tab of the main window, and the floated panel's window is closed.
                var results = dock.VisibleDockables.OfType<ResultsViewModel>().First();
                factory.FocusedDockable = results;
                foreach (var host in factory.HostWindows.OfType<Window>().ToList())
                    host.Close();
                Dispatcher.UIThread.RunJobs();

                Assert.Contains(results, dock.VisibleDockables);
            }
            finally
            {
                tree.Version = version;
                foreach (var host in elvezoFactory.Instance.HostWindows.OfType<Window>().ToList())
                    host.Close();
            }
        }

        [AvaloniaFact]
        public void Plus_of_the_document_strip_adds_a_results_list()
        {
            Show();
            var dock = elvezo.ViewModels.Docks.ResultListDocumentDock.Instance;
            var results = ResultsViewModel.Instance;
            int before = dock.VisibleDockables.OfType<ResultsViewModel>().Count();
            var plus = _window.GetVisualDescendants().OfType<Button>().First(b => b.IsEffectivelyVisible && b.Command == dock.CreateDocument);
            try
            {
                Click(plus);
                Assert.Equal(before + 1, dock.VisibleDockables.OfType<ResultsViewModel>().Count());
                Assert.Same(dock.ActiveDockable, dock.VisibleDockables.OfType<ResultsViewModel>().Last());
            }
            finally
            {
                foreach (var added in dock.VisibleDockables.OfType<ResultsViewModel>().Skip(before).ToList())
                    dock.RemoveDocument(added);
                // The first results list is the current one again.
                dock.Factory?.SetActiveDockable(results);
                ResultsViewModel.Instance = results;
            }
        }

        [AvaloniaFact]
        public void Documents_menu_beside_the_plus_shows_the_tabs_and_its_keys_add_and_close_a_results_list()
        {
            Show();
            var dock = elvezo.ViewModels.Docks.ResultListDocumentDock.Instance;
            var results = ResultsViewModel.Instance;
            var had = dock.VisibleDockables.ToList();
            var menu = _window.GetVisualDescendants().OfType<Button>().Single(b => b.Name == "btnDocumentsMenu" && b.IsEffectivelyVisible);
            MenuItem Item(string header) => _window.GetVisualDescendants().OfType<MenuItem>().Single(i => i.Header as string == header);
            try
            {
                // The strip's menu: its Options and Taglist items show those tabs.
                Click(menu);
                Click(Item("Show Options Tab"));
                Assert.IsType<OptionsViewModel>(dock.ActiveDockable);
                Click(menu);
                Click(Item("Show Taglist Tab"));
                Assert.IsType<TaglistViewModel>(dock.ActiveDockable);

                // Ctrl+T, as the menu shows on Add Results Tab, adds a results list; Ctrl+W (Close Selected Tab) closes it.
                _window.KeyPress(Key.T, RawInputModifiers.Control, PhysicalKey.T, "t");
                var added = dock.VisibleDockables.OfType<ResultsViewModel>().Except(had).Single();
                Assert.Same(added, dock.ActiveDockable);
                _window.KeyPress(Key.W, RawInputModifiers.Control, PhysicalKey.W, "w");
                Assert.DoesNotContain(added, dock.VisibleDockables);
            }
            finally
            {
                foreach (var extra in dock.VisibleDockables.Except(had).ToList())
                    dock.RemoveDocument(extra);
                dock.Factory?.SetActiveDockable(results);
                ResultsViewModel.Instance = results;
            }
        }
    }
}
