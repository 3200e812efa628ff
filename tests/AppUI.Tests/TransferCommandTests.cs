using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using elvezo.Database.Domain.Entities;
using elvezo.Helper;
using elvezo.Model.Enum;
using elvezo.Models;
using elvezo.ViewModels;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Tools;

namespace AppUI.Tests
{
    /// <summary>
    /// The main window's transfer commands as the menus and keys call them: copy to the transfer folder from the results
    /// list and the taglist (WAV and FLAC), spot to track, spot with handles and transfer to pool, handed to the target
    /// host (Pro Tools through its native stand-in, REAPER through the permission library's call).
    /// </summary>
    public class TransferCommandTests : IDisposable
    {
        private readonly string _dir = Directory.CreateTempSubdirectory("appui-xfercmd-").FullName;
        private readonly elvezoOptions _options = elvezoOptions.Instance;
        private readonly List<string> _said = new();
        private readonly IDisposable _hearing;
        private readonly (string, int, int, bool, int, bool, TabStateEnum) _saved;
        private readonly int _secondary = elvezoOptions.Instance.TargetAppsOption.IdxSecondaryDAW;

        /// <summary>
        /// The app's main window (MainWindow.Instance: the commands focus it and take its storage provider), without
        /// its start-up on opening (the licence check and the timers): the test app starts behind the licence check.
        /// The message handlers it sets are put back.
        /// </summary>
        internal sealed class StartedMainWindow : elvezo.Views.MainWindow
        {
            protected override void OnOpened(EventArgs e) { }
        }

        internal static void MainWindowUp()
        {
            if (elvezo.Views.MainWindow.Instance != null)
                return;
            var (show, input, status, bar) = (Utils.OnShowMessage, Utils.OnInputDialog, Utils.OnStatusText, Utils.MainInfoBar);
            new StartedMainWindow().Show();
            (Utils.OnShowMessage, Utils.OnInputDialog, Utils.OnStatusText, Utils.MainInfoBar) = (show, input, status, bar);
        }

        public TransferCommandTests()
        {
            MainWindowUp();
            // The main view as the app shows it (the writer's end reads its info strip); it stays open.
            if (InfoStripViewModel.Instance == null)
                MainLayoutTests.ShowMainView();
            var t = _options.TargetAppsOption;
            _saved = (_options.InfoStripOption.TransferPath, _options.TransfersOption.IdxFileFormat, t.IdxPrimaryDAW, t.IsSpotWithHandles,
                t.IdxSpotWithHandles, t.IsUseLegacySpotting, MainWindowViewModel.Instance.TabState);
            _options.InfoStripOption.TransferPath = Path.Combine(_dir, "out");
            Directory.CreateDirectory(_options.InfoStripOption.TransferPath);
            _options.TransfersOption.IdxFileFormat = 0;
            t.IsUseLegacySpotting = false;
            // The messages the app shows, seen as they go out.
            _hearing = LibraryTreeTests.Hear(_said);
        }

        public void Dispose()
        {
            var t = _options.TargetAppsOption;
            (_options.InfoStripOption.TransferPath, _options.TransfersOption.IdxFileFormat, t.IdxPrimaryDAW, t.IsSpotWithHandles,
                t.IdxSpotWithHandles, t.IsUseLegacySpotting, MainWindowViewModel.Instance.TabState) = _saved;
            t.IdxSecondaryDAW = _secondary;
            _hearing.Dispose();
            var main = MainWindowViewModel.Instance;
            main.IsSpotting = main.IsXfering = main.IsTransfering = false;
            ResultsViewModel.Instance.SelectedSounds = new();
            TaglistViewModel.Instance.SelectedTag?.TagChildren.Clear();
            Directory.Delete(_dir, true);
        }

        private bool Said(string text)
        {
            lock (_said) return _said.Any(m => m.Contains(text));
        }

        private string[] Out(string pattern = "*") => Directory.GetFiles(_options.InfoStripOption.TransferPath, pattern).Select(Path.GetFileName).ToArray();

        // A 16-bit mono PCM WAV of a sine (48 kHz unless told), added to the app's open catalogue; its results row.
        private SoundViewModel Sound(string name, double seconds = 0.5, int rate = 48000)
        {
            string path = Path.Combine(_dir, name);
            int frames = (int)(rate * seconds);
            WaveformEditTests.WriteWav(path, Enumerable.Range(0, frames).Select(i => (short)(Math.Sin(i * 0.03) * 9000)).ToArray(), rate, 1);
            var db = ((elvezo.App)Avalonia.Application.Current).GetDBProvider();
            db.BeginTransaction();
            db.AddSound(new Sound
            {
                folder = _dir, filename = name, path = path, description = Path.GetFileNameWithoutExtension(name), sample_rate = rate,
                channels = 1, bit_depth = 16, length = seconds, is_split = 0, is_cloudpack = 0,
            }).GetAwaiter().GetResult();
            db.CommitTransaction();
            return new SoundViewModel(db.OnGetAllRecords().GetAwaiter().GetResult().Single(s => s.path == path));
        }

        // A WAV's length in seconds from its fmt and data chunks.
        private static double Seconds(string path)
        {
            var b = File.ReadAllBytes(path);
            int rate = 0, block = 0, data = 0;
            for (int p = 12; p + 8 <= b.Length; p += 8 + BitConverter.ToInt32(b, p + 4) + (BitConverter.ToInt32(b, p + 4) & 1))
            {
                string id = System.Text.Encoding.ASCII.GetString(b, p, 4);
                if (id == "fmt ")
                    (rate, block) = (BitConverter.ToInt32(b, p + 12), BitConverter.ToInt16(b, p + 20));
                else if (id == "data")
                    data = BitConverter.ToInt32(b, p + 4);
            }
            return (double)data / block / rate;
        }

        // The sounds put on the taglist as Add to Taglist puts the selected results there.
        private List<TagViewModel> Tag(params SoundViewModel[] sounds)
        {
            var main = MainWindowViewModel.Instance;
            var taglist = TaglistViewModel.Instance;
            taglist.SelectedTag = taglist.TagList[0];
            taglist.SelectedTag.TagChildren.Clear();
            main.TabState = TabStateEnum.TAB_RESULTS;
            ResultsViewModel.Instance.SelectedSounds = sounds.ToList();
            main.AddTaglistCommand.Execute(null);
            main.TabState = TabStateEnum.TAB_TAGLIST;
            return taglist.SelectedTag.TagChildren.ToList();
        }

        // Runs the command and waits until its transfer has started and ended.
        private static void Transfer(Action command)
        {
            var main = MainWindowViewModel.Instance;
            bool started = false;
            command();
            LibraryTreeTests.Until(() => (started |= main.IsTransfering) && !main.IsTransfering, 60);
            // The writer's end and the host hand-off are posted to the UI thread.
            LibraryTreeTests.Until(() => true);
            System.Threading.Thread.Sleep(200);
            LibraryTreeTests.Until(() => true);
        }

        [AvaloniaFact]
        public void Copy_file_from_the_results_list_renders_the_selected_sound_not_the_taglist()
        {
            var main = MainWindowViewModel.Instance;
            var door = Sound("door.wav");
            Tag(Sound("horn.wav"));
            main.TabState = TabStateEnum.TAB_RESULTS;
            ResultsViewModel.Instance.SelectedSounds = new() { door };

            Transfer(() => main.CopyFileCommand.Execute(null));

            var written = Assert.Single(Out("*.wav"));
            Assert.StartsWith("door", written);
            Assert.True(new FileInfo(Path.Combine(_options.InfoStripOption.TransferPath, written)).Length > 44);
        }

        [AvaloniaFact]
        public void Copy_from_the_command_bar_writes_the_whole_take_at_its_own_rate_and_converted()
        {
            var main = MainWindowViewModel.Instance;
            var t = _options.TransfersOption;
            var saved = (t.IdxSampleRate, t.IdxBitDepth, main.bSearched);
            var (window, view) = MainLayoutTests.ShowMainView();
            try
            {
                var copy = view.GetVisualDescendants().OfType<Button>().First(b => b.Command == CommandBarViewModel.Instance.CopyFileCommand && b.IsEffectivelyVisible);
                double Frames(string name, int rate) => Seconds(Path.Combine(_options.InfoStripOption.TransferPath, Assert.Single(Out(name + "*.wav")))) * rate;
                main.TabState = TabStateEnum.TAB_RESULTS;
                // Options > Transfers keeping the original rate and depth: 1.3 s at 44.1 kHz is 57,330 frames.
                (t.IdxSampleRate, t.IdxBitDepth) = (0, 0);
                // Each row is listed (as by a search) and clicked, which loads it at its own rate; then Copy (a copy can end
                // between two looks at IsTransfering, so its file and the flag's fall tell that it is done).
                main.bSearched = true;
                var results = ResultsViewModel.Instance;
                results.SoundTable.Clear();
                results.SoundTable.Add(Sound("surf.wav", 1.3, 44100));
                results.SoundTable.Add(Sound("gust.wav", 1));
                var grid = view.GetVisualDescendants().OfType<BHDataGrid>().Single(g => g.Name == "dataGridResults");
                void CopyRow(int index, int rate, string name)
                {
                    LibraryTreeTests.Until(() => grid.GetVisibleRows().Count() == 2);
                    TreeCellTests.Click(window, grid.GetVisibleRows().OfType<DataGridRow>().Single(r => r.GetIndex() == index));
                    LibraryTreeTests.Until(() => results.SelectedIdx == index && elvezo.Services.SoundPlayer.Instance.Pitch == rate);
                    TreeCellTests.Click(window, copy);
                    LibraryTreeTests.Until(() => Out(name + "*.wav").Length == 1 && !main.IsTransfering, 60);
                }
                CopyRow(0, 44100, "surf");
                Assert.InRange(Frames("surf", 44100), 57329, 57331);
                // ...and it ends with the source's tone, not the silence of a mixer that dropped its resampler's last input.
                var (_, tail) = WaveformEditTests.ReadWav(Path.Combine(_options.InfoStripOption.TransferPath, Assert.Single(Out("surf*.wav"))));
                for (int i = 57000; i < 57329; i++)
                    Assert.InRange((double)tail[i], Math.Sin(i * 0.03) * 9000 - 300, Math.Sin(i * 0.03) * 9000 + 300);

                // 1 s at 48 kHz converted to 96 kHz is 96,000 frames.
                t.IdxSampleRate = 4;
                CopyRow(1, 48000, "gust");
                Assert.InRange(Frames("gust", 96000), 95999, 96001);
            }
            finally
            {
                (t.IdxSampleRate, t.IdxBitDepth, main.bSearched) = saved;
                window.Close();
            }
        }

        [AvaloniaFact]
        public void Taglist_copy_marks_its_rows_transferred_and_a_flac_copy_the_encoder_cannot_make_leaves_them_to_do()
        {
            var main = MainWindowViewModel.Instance;
            var rows = Tag(Sound("rain.wav"), Sound("wind.wav"));

            // FLAC: the BASS stand-in has no FLAC encoder (BASS_ERROR_NOTAVAIL), so nothing is written and no row counts as sent.
            _options.TransfersOption.IdxFileFormat = (int)TransferFileFormat.FLAC;
            Transfer(() => main.CopyTagFileCommand.Execute(null));
            Assert.Empty(Out());
            Assert.All(rows, r => Assert.False(r.IsChecked));

            // WAV: both are written and their rows are marked transferred.
            _options.TransfersOption.IdxFileFormat = (int)TransferFileFormat.WAV;
            Transfer(() => main.CopyTagFileCommand.Execute(null));
            Assert.Equal(2, Out("*.wav").Length);
            Assert.All(rows, r => Assert.True(r.IsChecked));
        }

        [AvaloniaFact]
        public void Taglist_copy_goes_on_past_a_file_that_cannot_be_opened_and_ends()
        {
            var main = MainWindowViewModel.Instance;
            Tag(Sound("crack.wav"), Sound("hail.wav"));
            // The first file is damaged after it was listed: no stream can be made from it.
            File.WriteAllBytes(Path.Combine(_dir, "crack.wav"), new byte[64]);

            Transfer(() => main.CopyTagFileCommand.Execute(null));
            Assert.StartsWith("hail", Assert.Single(Out("*.wav")));
        }

        [AvaloniaFact]
        public void Spot_to_track_renders_the_sound_and_hands_it_to_pro_tools_whose_failure_is_shown()
        {
            var main = MainWindowViewModel.Instance;
            _options.TargetAppsOption.IdxPrimaryDAW = Array.FindIndex(elvezo.Model.GeneralDataService.TargetApps, a => a.sTargetAppProc == "ProTools");
            _options.TargetAppsOption.IsSpotWithHandles = false;
            var door = Sound("slam.wav");
            main.TabState = TabStateEnum.TAB_RESULTS;
            ResultsViewModel.Instance.SelectedSounds = new() { door };
            var before = DateTime.Now;

            Transfer(() => main.SpotToTrackCommand.Execute(false));

            // The new SDK takes a copy: the render goes to the app's temp folder and is imported from there.
            LibraryTreeTests.Until(() => Said("Pro Tools Spot Failed:"), 60);
            Assert.True(Said("Pro Tools is not running (no host connection)"));
            Assert.Contains(Directory.GetFiles(main.appDataTemp, "slam*.wav"), f => File.GetLastWriteTime(f) >= before.AddSeconds(-1));
            Assert.False(main.IsSpotting);
        }

        [AvaloniaFact]
        public void Spot_with_handles_renders_the_taglist_region_with_its_handles()
        {
            var main = MainWindowViewModel.Instance;
            _options.TargetAppsOption.IdxPrimaryDAW = Array.FindIndex(elvezo.Model.GeneralDataService.TargetApps, a => a.sTargetAppProc == "ProTools");
            _options.TargetAppsOption.IsSpotWithHandles = false;
            _options.TargetAppsOption.IdxSpotWithHandles = (int)SpotHandleType.Msec500;
            var row = Tag(Sound("thunder.wav", 3)).Single();
            // The region 1.0 s to 1.5 s of the 3 s take, as the waveform's marks put it on the tag.
            var tag = row.TagModel;
            (tag.mrkYellowVisible, tag.zoomStartBytes, tag.zoomEndBytes, tag.startSec, tag.endSec) = (true, 96000, 144000, 1.0, 1.5);
            var before = DateTime.Now;

            // The command bar's Spot with Handles switch, then Spot Taglist.
            main.SpotFileWithHandlesCommand.Execute(null);
            Assert.True(_options.TargetAppsOption.IsSpotWithHandles);
            Transfer(() => main.SpotToTrackFromTagCommand.Execute(null));

            LibraryTreeTests.Until(() => Said("Pro Tools Spot Failed:"), 60);
            var render = Directory.GetFiles(main.appDataTemp, "thunder*.wav").Where(f => File.GetLastWriteTime(f) >= before.AddSeconds(-1)).ToList();
            // The handles take the region's start back to 0 and its end on by twice the handle: 0 to 2.5 s.
            Assert.Equal(2.5, Seconds(Assert.Single(render)), 1);
        }

        [AvaloniaFact]
        public void Spot_with_handles_to_premiere_sends_a_region_at_the_start_of_the_take_in_at_zero()
        {
            var main = MainWindowViewModel.Instance;
            var t = _options.TargetAppsOption;
            t.IdxPrimaryDAW = Array.FindIndex(elvezo.Model.GeneralDataService.TargetApps, a => a.sTargetAppProc == "Adobe Premiere Pro");
            (t.IsSpotWithHandles, t.IdxSpotWithHandles, t.IsUseLegacySpotting) = (false, (int)SpotHandleType.None, true);
            var gong = Sound("gong.wav", 3);
            var tag = Tag(gong).Single().TagModel;
            // The region 0 s to 1 s of the 3 s take, as the waveform's marks put it on the tag; the take was auditioned.
            (tag.mrkYellowVisible, tag.zoomStartBytes, tag.zoomEndBytes, tag.startSec, tag.endSec) = (true, 0, 96000, 0.0, 1.0);
            elvezo.Services.SoundPlayer.Instance.LoadStreams(gong.GetFullPath());
            // The Premiere panel on its local port: it answers every command and keeps its headers.
            var commands = new List<System.Collections.Specialized.NameValueCollection>();
            using var panel = new System.Net.HttpListener();
            panel.Prefixes.Add("http://127.0.0.1:8007/");
            panel.Start();
            _ = Task.Run(async () =>
            {
                try
                {
                    while (true)
                    {
                        var call = await panel.GetContextAsync();
                        lock (commands) commands.Add(call.Request.Headers);
                        call.Response.OutputStream.Write("{}"u8);
                        call.Response.Close();
                    }
                }
                catch (Exception) { }
            });

            // The command bar's Spot with Handles switch, then Spot Taglist.
            main.SpotFileWithHandlesCommand.Execute(null);
            Transfer(() => main.SpotToTrackFromTagCommand.Execute(null));

            System.Collections.Specialized.NameValueCollection Metadata()
            {
                lock (commands) return commands.FirstOrDefault(c => c["setmetadata"] != null);
            }
            LibraryTreeTests.Until(() => Metadata() != null, 60);
            // In at the take's start, out at the region's end.
            Assert.Equal("00:00:00:00000", Metadata()["audioin"]);
            Assert.Equal("00:00:01:00000", Metadata()["audioout"]);
        }

        [AvaloniaFact]
        public void Transfer_to_pool_renders_the_sound_and_tells_when_the_reaper_plugin_does_not_answer()
        {
            var main = MainWindowViewModel.Instance;
            _options.TargetAppsOption.IdxPrimaryDAW = Array.FindIndex(elvezo.Model.GeneralDataService.TargetApps, a => a.sTargetAppProc == "Reaper");
            var door = Sound("creak.wav");
            main.TabState = TabStateEnum.TAB_RESULTS;
            ResultsViewModel.Instance.SelectedSounds = new() { door };

            Transfer(() => main.XferToPoolCommand.Execute(false));

            LibraryTreeTests.Until(() => Said("RPI Plugin NOT Running!"), 60);
            Assert.StartsWith("creak", Assert.Single(Out("*.wav")));
        }

        [AvaloniaFact]
        public void Spot_to_track_when_the_reaper_plugin_does_not_answer_says_so_and_ends_the_spot()
        {
            var main = MainWindowViewModel.Instance;
            _options.TargetAppsOption.IdxPrimaryDAW = Array.FindIndex(elvezo.Model.GeneralDataService.TargetApps, a => a.sTargetAppProc == "Reaper");
            main.TabState = TabStateEnum.TAB_RESULTS;
            ResultsViewModel.Instance.SelectedSounds = new() { Sound("clank.wav") };

            Transfer(() => main.SpotToTrackCommand.Execute(false));

            LibraryTreeTests.Until(() => Said("RPI Plugin NOT Running:"), 60);
            // No spot is under way, so a later bring-to-front follows the user's setting and Shift again.
            Assert.False(main.IsSpotting);
        }

        [AvaloniaFact]
        public void Choosing_pro_tools_in_the_command_bar_then_showing_a_message_keeps_the_window_laying_out()
        {
            var handlers = (Utils.OnShowMessage, Utils.OnInputDialog, Utils.OnStatusText, Utils.MainInfoBar);
            var (before, licence) = (elvezo.Views.MainWindow.Instance, MainWindowViewModel.Instance.IsVisibleLicenseView);
            // The main window with its docked layout, past the licence view as the user closes it; it shows the app's
            // messages in its bar while the test runs.
            var window = new StartedMainWindow { DataContext = MainWindowViewModel.Instance };
            MainWindowViewModel.Instance.IsVisibleLicenseView = false;
            window.Show();
            // Pointers hit what was last drawn: the window is drawn as it stands first.
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
            Dispatcher.UIThread.RunJobs();
            try
            {
                // The spot button's arrow opens the target-app menu; Pro Tools is picked.
                var spot = window.GetVisualDescendants().OfType<SplitButton>().Single(b => b.Command == CommandBarViewModel.Instance.SpotToTrackCommand);
                TreeCellTests.Click(window, spot.GetVisualDescendants().OfType<Button>().Single(b => b.Name == "PART_SecondaryButton"));
                var menu = (MenuFlyout)spot.Flyout;
                LibraryTreeTests.Until(() => menu.IsOpen);
                menu.Items.OfType<MenuItem>().Single(i => (string)i.Header == "Pro Tools").RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
                menu.Hide();
                Dispatcher.UIThread.RunJobs();
                Assert.Equal("/Assets/TargetApps/BHProTools.svg", spot.GetVisualDescendants().OfType<Avalonia.Svg.Skia.Svg>().Single().Path);

                // A message's bar pushes the layout down, and the docked panels' images are measured again.
                Utils.ShowMessage(LogEventType.Error, "Pro Tools Spot Failed:", "Pro Tools is not running (no host connection)");
                LibraryTreeTests.Until(() => Utils.MainInfoBar.Children.Count == 1);
                AvaloniaHeadlessPlatform.ForceRenderTimerTick();
                Dispatcher.UIThread.RunJobs();
                Assert.True(Utils.MainInfoBar.Children[0].Bounds.Height > 0);
                Assert.True(spot.Bounds.Height > 0);
            }
            finally
            {
                (Utils.OnShowMessage, Utils.OnInputDialog, Utils.OnStatusText, Utils.MainInfoBar) = handlers;
                window.Hide();
                (elvezo.Views.MainWindow.Instance, MainWindowViewModel.Instance.IsVisibleLicenseView) = (before, licence);
            }
        }

        [AvaloniaFact]
        public void Spotting_with_no_target_app_chosen_says_so_and_renders_nothing()
        {
            var main = MainWindowViewModel.Instance;
            _options.TargetAppsOption.IdxPrimaryDAW = 0;
            _options.TargetAppsOption.IdxSecondaryDAW = 0;
            main.TabState = TabStateEnum.TAB_RESULTS;
            ResultsViewModel.Instance.SelectedSounds = new() { Sound("bell.wav") };

            main.SpotToTrackCommand.Execute(false);
            LibraryTreeTests.Until(() => Said("No Target App Selected:"), 60);
            Assert.Empty(Out());
            Assert.False(main.IsSpotting);
        }
    }
}
