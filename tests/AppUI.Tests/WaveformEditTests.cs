/*
 * Tests the waveform editor end to end on 16-bit WAV files written into a temp folder. It covers
 * zooming and selecting with synthetic mouse drags, destructive trim, reverse and overwrite,
 * sum-to-mono and channel extraction, the menu's gain and cache options, and cue, region and loop
 * markers written into the file. Load must run first in each test: it opens the waveform window
 * that Drag and the wheel send input to, and waits until the sound is drawn. Results are read back
 * with ReadWav or from the drawn point arrays. Each test restores the edition, options and dialog
 * hook it changed and ends with Settle.
 */
using System;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using elvezo;
using elvezo.Model.Enum;
using elvezo.ViewModels;
using elvezo.ViewModels.Tools;

namespace AppUI.Tests
{
    /// <summary>The waveform's edits as its menu and mouse run them, on a stereo WAV the test writes.</summary>
    public class WaveformEditTests
    {
        /// <summary>
        /// Sample rate of the test files; with 16-bit stereo a frame is 4 bytes, so 1 s is 8000
        /// frames or 32000 bytes.
        /// </summary>
        private const int Rate = 8000;

        // A 16-bit PCM WAV of interleaved samples.
        internal static void WriteWav(string path, short[] interleaved, int rate, int channels)
        {
            // Writes only the 44-byte canonical header: a RIFF size of 36 plus the data bytes, a
            // 16-byte PCM fmt chunk, then the data chunk.
            using var w = new BinaryWriter(File.Create(path));
            w.Write("RIFF"u8.ToArray()); w.Write(36 + interleaved.Length * 2); w.Write("WAVE"u8.ToArray());
            // Byte rate and block align follow from 2 bytes per sample: 8000 Hz stereo gives 32000
            // bytes per second and 4 bytes per frame.
            w.Write("fmt "u8.ToArray()); w.Write(16); w.Write((short)1); w.Write((short)channels); w.Write(rate); w.Write(rate * 2 * channels); w.Write((short)(2 * channels)); w.Write((short)16);
            w.Write("data"u8.ToArray()); w.Write(interleaved.Length * 2);
            foreach (var s in interleaved) w.Write(s);
        }

        // The channel count and the interleaved samples of a 16-bit PCM or a 32-bit float WAV (as 16-bit values): the app's
        // own encodes are float once its player has turned on BASS_CONFIG_FLOATDSP.
        internal static (int channels, short[] samples) ReadWav(string path)
        {
            var b = File.ReadAllBytes(path);
            int channels = 0;
            bool isFloat = false;
            // Walks the RIFF chunks from byte 12, past the RIFF header and the WAVE tag; each
            // chunk starts with a 4-byte id and a 4-byte length.
            for (int p = 12; p + 8 <= b.Length;)
            {
                string id = System.Text.Encoding.ASCII.GetString(b, p, 4);
                int len = BitConverter.ToInt32(b, p + 4);
                // In fmt, the format tag sits at chunk offset 8 and the channel count at 10, and
                // tag 3 marks IEEE float; fmt must come before data for a float file to be read as
                // float.
                if (id == "fmt ") (channels, isFloat) = (BitConverter.ToInt16(b, p + 10), BitConverter.ToInt16(b, p + 8) == 3);
                if (id == "data")
                {
                    // The length is capped at the bytes actually present, for a data chunk whose
                    // stated size runs past the end of the file.
                    len = Math.Min(len, b.Length - p - 8);
                    if (isFloat)
                        return (channels, Enumerable.Range(0, len / 4).Select(i => (short)Math.Round(BitConverter.ToSingle(b, p + 8 + 4 * i) * 32768)).ToArray());
                    var s = new short[len / 2];
                    Buffer.BlockCopy(b, p + 8, s, 0, s.Length * 2);
                    return (channels, s);
                }
                // Chunks are padded to an even length, so an odd length skips one more byte.
                p += 8 + len + (len & 1);
            }
            // With no data chunk, the samples are null and the channel count is what was found so
            // far, 0 if there was no fmt chunk.
            return (channels, null);
        }

        // 2 s of stereo: the left channel counts the frame (frame / 4), the right is its negative.
        private static short[] Ramp(int frames) =>
            Enumerable.Range(0, frames).SelectMany(i => new[] { (short)(i / 4), (short)(-i / 4) }).ToArray();

        /// <summary>
        /// The window holding the waveform view, set by Load; Drag and the wheel send mouse input
        /// to it, so Load must run first.
        /// </summary>
        private static Window _waveWindow;

        // The waveform view and the info strip as the main window shows them; the sound is selected and drawn.
        private static SoundViewModel Load(string dir, string name, short[] samples, int rate = Rate)
        {
            (_waveWindow, _) = ToolViewTests.Open("Waveform");
            // The info strip is shown in a window of its own, next to the waveform one.
            new Window { Content = new elvezo.Views.Tools.InfoStripView() }.Show();
            // The file is always written as stereo, so samples must be interleaved left and right
            // pairs.
            WriteWav(Path.Combine(dir, name), samples, rate, 2);
            var mw = MainWindowViewModel.Instance;
            var sound = new SoundViewModel { id = 1, folder = dir, path = Path.Combine(dir, name), sFolder = dir, sFilename = name, filename = name, sample_rate = rate, channels = 2 };
            mw.SelectedSounds = new() { sound };
            // bIsDrawn is cleared before drawing, so the wait below sees this drawing finish
            // rather than an earlier one.
            mw.bIsDrawn = false;
            mw.isLocalCloud = false;   // as the results row change sets it for a local file
            mw.WaveformDraw(sound);
            // Polls the dispatcher for up to 200 passes of 20 ms, about 4 s, and the assert then
            // fails if the drawing never finished.
            for (int i = 0; i < 200 && !mw.bIsDrawn; i++) { Dispatcher.UIThread.RunJobs(); System.Threading.Thread.Sleep(20); }
            Dispatcher.UIThread.RunJobs();
            Assert.True(mw.bIsDrawn);
            // Loads the player's streams for the file the edits below work on.
            elvezo.Services.SoundPlayer.Instance.LoadStreams(sound.sFullPath);
            return sound;
        }

        // A drag across the waveform from a quarter to the half of its width (or between the given parts of it), Shift held or not.
        private static void Drag(RawInputModifiers keys, double from = 0.25, double to = 0.5)
        {
            // Drag positions are fractions of the grid's drawn width, measured from its top-left
            // in window coordinates, at half its height.
            var grd = elvezo.Views.Tools.WaveformView.Instance.FindControl<Control>("grdWaveform");
            var origin = grd.TranslatePoint(new Point(0, 0), _waveWindow).Value;
            double w = WaveformViewModel.Instance.GetGrdWaveformWidth(), y = origin.Y + grd.Bounds.Height / 2;
            _waveWindow.MouseDown(new Point(origin.X + w * from, y), MouseButton.Left, keys);
            // The move carries the left-button flag, so it counts as a drag between the press and
            // the release.
            _waveWindow.MouseMove(new Point(origin.X + w * to, y), keys | RawInputModifiers.LeftMouseButton);
            _waveWindow.MouseUp(new Point(origin.X + w * to, y), MouseButton.Left, keys);
            Dispatcher.UIThread.RunJobs();
        }

        [AvaloniaFact]
        public void Drag_zooms_and_unzooms_shift_drag_selects_and_trim_keeps_only_the_selection()
        {
            // A fresh folder per test, deleted in finally with everything written into it.
            string dir = Path.Combine(Path.GetTempPath(), "appui-wave-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var mw = MainWindowViewModel.Instance;
            var wave = WaveformViewModel.Instance;
            var version = mw.Version;
            try
            {
                // 2 s of ramp is 16000 frames, so the default drag from 0.25 to 0.5 of the width
                // covers 0.5 s to 1 s.
                Load(dir, "trim.wav", Ramp(Rate * 2));

                // A plain drag zooms into 0.5 s .. 1 s (bytes of 4-byte stereo frames); the menu's unzoom goes back.
                Drag(RawInputModifiers.None);
                Assert.True(wave._zoomed);
                // Zoom bounds are in bytes: 0.5 s is 4000 frames times 4 = 16000 and 1 s is 32000;
                // the 200 bytes of slack are 50 frames.
                Assert.InRange(wave._zoomStartBytes, Rate / 2 * 4 - 200, Rate / 2 * 4 + 200);
                Assert.InRange(wave._zoomEndBytes, Rate * 4 - 200, Rate * 4 + 200);
                // One unzoom from the first level leaves no zoom and an empty zoom stack.
                mw.UnZoomWaveOneLevelCommand.Execute(null);
                Assert.False(wave._zoomed);
                Assert.Empty(wave.zoomList);

                // Shift selects the same span (the yellow range), unzoomed.
                Drag(RawInputModifiers.Shift);
                // The shift drag shows the yellow in-marker and the selection range without
                // zooming.
                Assert.True(wave.mrkInYellowVisible && wave.selectionRangeVisible);
                Assert.False(wave._zoomed);

                // Destructive edits belong to the Advanced edition.
                mw.Version = VersionControl.Advanced;
                mw.TrimDestructivelyCommand.Execute(null);
                Dispatcher.UIThread.RunJobs();

                Assert.True(mw.bIsEdited);
                // The trimmed copy is the file named by sFileWithoutRegionName.
                var (channels, kept) = ReadWav(mw.sFileWithoutRegionName);
                Assert.Equal(2, channels);
                // The kept frames are the original ones from 0.5 s on, both channels, and end inside the selection.
                int first = kept[0] * 4;
                Assert.InRange(first, Rate / 2 - 20, Rate / 2 + 40);
                // The right sample is still the negative of the left, so the two channels stayed
                // paired.
                Assert.Equal(-kept[0], kept[1]);
                // Between 3600 and 4040 frames are kept, which is no more than the 0.5 s selection
                // plus slack.
                Assert.InRange(kept.Length / 2, Rate / 2 - 400, Rate / 2 + 40);
                // Each left sample must continue the ramp from first, so a dropped or repeated
                // frame fails the test.
                for (int i = 0; i < kept.Length / 2; i++)
                    Assert.Equal((short)((first + i) / 4), kept[2 * i]);
            }
            finally
            {
                // The edition goes back first; Settle then waits out the redraw the trim started
                // before the files are removed.
                mw.Version = version;
                Settle();
                // The app keeps the trimmed copy in the temp folder while the edit is open.
                if (File.Exists(mw.sFileWithoutRegionName))
                    File.Delete(mw.sFileWithoutRegionName);
                Directory.Delete(dir, true);
            }
        }

        [AvaloniaFact]
        public void A_zoom_after_an_unzoom_zooms_on_inside_the_view_it_shows()
        {
            string dir = Path.Combine(Path.GetTempPath(), "appui-wave-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var mw = MainWindowViewModel.Instance;
            var wave = WaveformViewModel.Instance;
            try
            {
                // sync_point is set to 0 on the loaded sound before any zoom.
                Load(dir, "zoom.wav", Ramp(Rate * 2)).sync_point = 0;   // as its catalogue row has it

                // Zoom twice, back one level, then zoom into the other half of the first zoom.
                Drag(RawInputModifiers.None);
                Drag(RawInputModifiers.None);
                mw.UnZoomWaveOneLevelCommand.Execute(null);
                Drag(RawInputModifiers.None, 0.5, 0.75);
                // The bounds of that view: the next zoom must stay inside them, and one unzoom
                // must restore them exactly.
                var (start, end) = (wave._zoomStart, wave._zoomEnd);

                // A further drag zooms inside that view, and one level back shows it again.
                Drag(RawInputModifiers.None);
                Assert.InRange(wave._zoomStart, start, end);
                Assert.InRange(wave._zoomEnd, start, end);
                mw.UnZoomWaveOneLevelCommand.Execute(null);
                Assert.Equal((start, end), (wave._zoomStart, wave._zoomEnd));
            }
            finally
            {
                Settle();
                Directory.Delete(dir, true);
            }
        }

        [AvaloniaFact]
        public void Shift_wheel_zooms_the_trimmed_edit_and_the_row_keeps_its_name()
        {
            string dir = Path.Combine(Path.GetTempPath(), "appui-wave-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var mw = MainWindowViewModel.Instance;
            var wave = WaveformViewModel.Instance;
            var version = mw.Version;
            try
            {
                var sound = Load(dir, "wheel.wav", Ramp(Rate * 2));
                Drag(RawInputModifiers.Shift);
                mw.Version = VersionControl.Advanced;
                mw.TrimDestructivelyCommand.Execute(null);
                Dispatcher.UIThread.RunJobs();
                // The trim redraws the waveform, so the wheel is sent only after that drawing is
                // done.
                WaitDrawn();
                // A non-empty name shows that the trimmed edit exists.
                Assert.NotEqual("", mw.sFileWithoutRegionName);
                Assert.False(wave._zoomed);

                // Shift+wheel over the middle of the waveform zooms into the edit.
                var grd = elvezo.Views.Tools.WaveformView.Instance.FindControl<Control>("grdWaveform");
                var origin = grd.TranslatePoint(new Point(0, 0), _waveWindow).Value;
                // One wheel notch up with Shift held, over the centre of the grid.
                _waveWindow.MouseWheel(new Point(origin.X + wave.GetGrdWaveformWidth() / 2, origin.Y + grd.Bounds.Height / 2), new Vector(0, 1), RawInputModifiers.Shift);
                Dispatcher.UIThread.RunJobs();

                Assert.True(wave._zoomed);
                // The row's file name stays as loaded after the edit is zoomed.
                Assert.Equal("wheel.wav", sound.filename);
            }
            finally
            {
                mw.Version = version;
                Settle();
                if (File.Exists(mw.sFileWithoutRegionName))
                    File.Delete(mw.sFileWithoutRegionName);
                Directory.Delete(dir, true);
            }
        }

        [AvaloniaFact]
        public void Reverse_writes_the_frames_in_reverse_order()
        {
            string dir = Path.Combine(Path.GetTempPath(), "appui-wave-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var mw = MainWindowViewModel.Instance;
            var version = mw.Version;
            try
            {
                // 1 s of ramp: 8000 stereo frames, or 16000 samples.
                var samples = Ramp(Rate);
                Load(dir, "rev.wav", samples);
                mw.Version = VersionControl.Advanced;
                mw.ReverseCommand.Execute(null);
                Dispatcher.UIThread.RunJobs();

                Assert.True(mw.IsReversed);
                // The reversed copy is written to the app's temp folder under the name in
                // strTempReversedFile.
                var (channels, reversed) = ReadWav(Path.Combine(mw.appDataTemp, mw.strTempReversedFile));
                Assert.Equal(2, channels);
                Assert.Equal(samples.Length, reversed.Length);
                // Frame order is reversed, but each frame keeps its left and right order: with
                // 16000 samples, reversed[0] and reversed[1] are samples[15998] and
                // samples[15999], the last frame.
                for (int i = 0; i < samples.Length; i += 2)
                {
                    Assert.Equal(samples[samples.Length - 2 - i], reversed[i]);
                    Assert.Equal(samples[samples.Length - 1 - i], reversed[i + 1]);
                }
            }
            finally
            {
                mw.Version = version;
                Settle();
                Directory.Delete(dir, true);
            }
        }

        [AvaloniaFact]
        public void Reverse_of_a_file_that_does_not_decode_reverses_nothing()
        {
            string dir = Path.Combine(Path.GetTempPath(), "appui-wave-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var mw = MainWindowViewModel.Instance;
            var version = mw.Version;
            try
            {
                var sound = Load(dir, "bad.wav", Ramp(Rate));
                // The file is overwritten with text after it was loaded, so the reverse has
                // nothing to decode.
                File.WriteAllText(sound.sFullPath, "not a sound");
                mw.Version = VersionControl.Advanced;
                mw.ReverseCommand.Execute(null);
                Dispatcher.UIThread.RunJobs();

                // No reversed file is named, so nothing missing is loaded in its place.
                Assert.Equal("", mw.strTempReversedFile);
            }
            finally
            {
                mw.Version = version;
                Settle();
                Directory.Delete(dir, true);
            }
        }

        // Lets a drawing the edit started finish, then leaves nothing selected or loaded, so nothing late reaches the next test.
        private static void Settle()
        {
            var mw = MainWindowViewModel.Instance;
            // Waits up to about 4 s for a drawing to finish, then runs 10 more passes of 20 ms for
            // work queued after it.
            for (int i = 0; i < 200 && !mw.bIsDrawn; i++) { Dispatcher.UIThread.RunJobs(); System.Threading.Thread.Sleep(20); }
            for (int i = 0; i < 10; i++) { Dispatcher.UIThread.RunJobs(); System.Threading.Thread.Sleep(20); }
            // Clearing the selection and zeroing the player's streams leaves nothing loaded for
            // the next test.
            mw.SelectedSounds = new();
            elvezo.Services.SoundPlayer.Instance.ZeroStreams();
        }

        private static void WaitDrawn()
        {
            var mw = MainWindowViewModel.Instance;
            // The same wait as in Load; the test fails if the drawing is not done in about 4 s.
            for (int i = 0; i < 200 && !mw.bIsDrawn; i++) { Dispatcher.UIThread.RunJobs(); System.Threading.Thread.Sleep(20); }
            Dispatcher.UIThread.RunJobs();
            Assert.True(mw.bIsDrawn);
        }

        [AvaloniaFact]
        public void Sum_to_mono_shows_the_mean_of_the_channels_and_extract_shows_the_chosen_one()
        {
            string dir = Path.Combine(Path.GetTempPath(), "appui-wave-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var mw = MainWindowViewModel.Instance;
            var wave = WaveformViewModel.Instance;
            var engine = elvezo.WPFSoundVisualizationLib.WaveformEngine.Instance;
            var tab = mw.TabState;
            try
            {
                // Left: a saw up to 3960; right: a constant 2000.
                Load(dir, "chans.wav", Enumerable.Range(0, Rate).SelectMany(i => new[] { (short)(i % 100 * 40), (short)2000 }).ToArray());
                // The drawn point arrays, one per channel, captured before the sum so the expected
                // mean can be computed from them.
                short[][] points = MyWaveForm.Instance.Wave;
                Assert.Equal(2, engine.WaveformData.Length);

                // Sum to mono (the results list's command): one channel, the mean of both.
                mw.TabState = TabStateEnum.ResultsList;
                mw.Sum2MonoCommand.Execute(null);
                Assert.True(mw.IsSummed2Mono);
                var mono = Assert.Single(engine.WaveformData);
                // Each mono point is the integer mean of the two channels' points, (left + right)
                // / 2.
                Assert.Equal(points[0].Select((v, i) => (short)((v + points[1][i]) / 2)), mono);

                // The same command again restores both channels.
                mw.Sum2MonoCommand.Execute(null);
                Assert.False(mw.IsSummed2Mono);
                // Undoing the sum redraws, so the channel count is read only after that drawing
                // finishes.
                WaitDrawn();
                Assert.Equal(2, engine.WaveformData.Length);
                Assert.Equal(3, wave.extractChanBtns.Count);   // channel 1, channel 2, mono

                // Extracting channel 2 (as a recalled tag does, past the tab check) shows only the right channel.
                mw.TabState = TabStateEnum.Results;
                // The results view's selection is set to the sound, so the extraction has a row to
                // work on.
                elvezo.ViewModels.Documents.ResultsViewModel.Instance.SelectedSounds = new() { mw.SelectedSound };
                // Channel "2" is extracted with the second argument true, the call a recalled tag
                // makes.
                mw.ExtractWF("2", true);
                Assert.True(wave.IsExtracted);
                Assert.Equal(2, wave.iExtractedChan);
                Assert.Equal(points[1], Assert.Single(engine.WaveformData));
                // Every even-indexed point of the right channel equals the constant 2000 written
                // into it.
                Assert.All(points[1].Where((_, i) => i % 2 == 0), v => Assert.Equal(2000, v));
            }
            finally
            {
                mw.TabState = tab;
                Settle();
                Directory.Delete(dir, true);
            }
        }

        [AvaloniaFact]
        public void Sum_to_mono_with_no_sound_selected_leaves_the_sound_as_it_is()
        {
            string dir = Path.Combine(Path.GetTempPath(), "appui-wave-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var mw = MainWindowViewModel.Instance;
            var tab = mw.TabState;
            try
            {
                Load(dir, "nosel.wav", Ramp(Rate));
                // The selection is emptied after loading, so the command has no sound to sum.
                mw.SelectedSounds = new();
                mw.TabState = TabStateEnum.ResultsList;
                mw.Sum2MonoCommand.Execute(null);
                Dispatcher.UIThread.RunJobs();
                Assert.False(mw.IsSummed2Mono);
            }
            finally
            {
                mw.TabState = tab;
                Settle();
                Directory.Delete(dir, true);
            }
        }

        [AvaloniaFact]
        public void Waveform_menu_toggles_auto_gain_and_caching_options()
        {
            string dir = Path.Combine(Path.GetTempPath(), "appui-wave-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var mw = MainWindowViewModel.Instance;
            var options = elvezo.Models.elvezoOptions.Instance.WaveformOption;
            // The three options are saved here and put back in finally, because the options object
            // is shared.
            bool gain = options.IsAutoGainWavefrom, caching = options.IsUseWaveformCaching, local = options.CacheLocally;
            try
            {
                // A quiet file: peaks of +-1000.
                var quiet = Enumerable.Range(0, Rate).SelectMany(i => new[] { (short)(i % 2 == 0 ? 1000 : -1000), (short)(i % 2 == 0 ? 1000 : -1000) }).ToArray();
                options.IsAutoGainWavefrom = false;
                Load(dir, "quiet.wav", quiet);
                // With auto gain off, every channel's scale is the full 65535.
                Assert.All(MyWaveForm.Instance.Scales, s => Assert.Equal(65535, s));

                // Auto gain from the menu (no options page open): the next drawing scales to the file's own peaks.
                mw.WaveformAutoGainCommand.Execute(null);
                Assert.True(options.IsAutoGainWavefrom);
                // A second file is loaded to get a new drawing with auto gain on.
                Load(dir, "quiet2.wav", quiet);
                // Each scale now lies between 1000 and 2100, close to the file's peak of 1000.
                Assert.All(MyWaveForm.Instance.Scales, s => Assert.InRange(s, 1000, 2100));

                // Use caching and cache locally are separate options.
                mw.WaveformUseCachingCommand.Execute(null);
                // Each command flips only its own option: cache-locally leaves use-caching at the
                // value it was toggled to.
                Assert.Equal(!caching, options.IsUseWaveformCaching);
                mw.WaveformCacheLocallyCommand.Execute(null);
                Assert.Equal(!local, options.CacheLocally);
                Assert.Equal(!caching, options.IsUseWaveformCaching);
            }
            finally
            {
                options.IsAutoGainWavefrom = gain;
                options.IsUseWaveformCaching = caching;
                options.CacheLocally = local;
                Settle();
                Directory.Delete(dir, true);
            }
        }

        /// <summary>
        /// Casts a command held as object to ICommand and runs it with no parameter; the cast
        /// throws if it is not an ICommand.
        /// </summary>
        private static void Run(object command) => ((System.Windows.Input.ICommand)command).Execute(null);

        [AvaloniaFact]
        public void Marker_panel_adds_cue_region_and_loop_writes_them_and_deletes_a_cue()
        {
            string dir = Path.Combine(Path.GetTempPath(), "appui-wave-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var wave = WaveformViewModel.Instance;
            var panel = MarkersViewModel.Instance;
            var options = elvezo.Models.elvezoOptions.Instance.WaveformOption;
            bool autoWrite = options.IsAutoWrite;
            var names = new System.Collections.Generic.Queue<string>(new[] { "Hit", "Tail", "Spin" });
            // Each input dialog returns the next queued name, so the cue gets Hit, the region Tail
            // and the loop Spin; a fourth dialog would find the queue empty, and Dequeue would
            // throw.
            elvezo.Helper.Utils.OnInputDialog = (_, _, _, _, _) => System.Threading.Tasks.Task.FromResult(names.Dequeue());
            try
            {
                var sound = Load(dir, "marks.wav", Ramp(Rate * 2));
                // With auto-write on, each marker added is written straight into the WAV file.
                options.IsAutoWrite = true;

                // A cue at the play head, in the middle (1 s).
                wave.mrkPlayHeadMargin = new Thickness((elvezo.WPFSoundVisualizationLib.WaveformTimeline.Instance.Width - 1) / 2, 0, 0, 0);
                Run(panel.AddCue);
                Dispatcher.UIThread.RunJobs();
                // A region and a loop over the selection from 0.5 s to 1 s.
                Drag(RawInputModifiers.Shift);
                Run(panel.AddRegion);
                Dispatcher.UIThread.RunJobs();
                Drag(RawInputModifiers.Shift);
                Run(panel.AddLoop);
                Dispatcher.UIThread.RunJobs();

                // The names are sorted, so the panel's order does not matter.
                Assert.Equal(new[] { "Hit", "Spin", "Tail" }, panel.MarkerItems.Select(m => m.name).OrderBy(n => n));

                // Auto-write has put them into the file: the cue at 1 s, region and loop from 0.5 s for 0.5 s.
                Assert.NotNull(MarkerClass.LoadMarkerInfo(sound.sFullPath));
                var marks = MarkerClass.MarkerDict.Values.ToList();
                // The cue must sit at sample 8000, within 8 samples.
                Assert.Equal(Rate, Assert.Single(marks, m => m.Text.StartsWith("Hit")).SamplePosition, 8.0);
                foreach (var name in new[] { "Tail", "Spin" })
                {
                    var span = Assert.Single(marks, m => m.Text.StartsWith(name));
                    // Region and loop must start at sample 4000 and last 4000 samples, within 80,
                    // matching the 0.5 s to 1 s selection.
                    Assert.Equal(Rate / 2, span.SamplePosition, 80.0);
                    Assert.Equal(Rate / 2, span.SampleCount, 80.0);
                }

                // Deleting the selected cue row removes it from the file as well.
                panel.SelectMarker(panel.MarkerItems.Single(m => m.name == "Hit").identifier);
                panel.OnRemoveMarkerItem();
                Assert.DoesNotContain(panel.MarkerItems, m => m.name == "Hit");
                Assert.NotNull(MarkerClass.LoadMarkerInfo(sound.sFullPath));
                // Marker names read from the file may carry trailing NUL padding, which is trimmed
                // before comparing.
                Assert.Equal(new[] { "Spin", "Tail" }, MarkerClass.MarkerDict.Values.Select(m => m.Text.Trim('\0')).OrderBy(n => n));
            }
            finally
            {
                elvezo.Helper.Utils.OnInputDialog = null;
                options.IsAutoWrite = autoWrite;
                panel.MarkerItems.Clear();
                Settle();
                Directory.Delete(dir, true);
            }
        }

        [AvaloniaFact]
        public void Auto_detect_finds_the_clicks_and_accept_writes_them_as_cues()
        {
            string dir = Path.Combine(Path.GetTempPath(), "appui-wave-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var panel = MarkersViewModel.Instance;
            var options = elvezo.Models.elvezoOptions.Instance.WaveformOption;
            bool autoWrite = options.IsAutoWrite;
            try
            {
                // 4 s of near silence with a 2 ms click at 1 s and at 2.8 s (44.1 kHz: one analysis frame is 93 ms,
                // and onsets are at least 15 frames apart).
                const int rate = 44100;
                // A fixed seed keeps the ±20 noise the same on every run.
                var rnd = new Random(1);
                var samples = new short[rate * 4 * 2];
                for (int f = 0; f < rate * 4; f++)
                {
                    // 88 frames is 2 ms at 44.1 kHz; the clicks start at frames 44100 and 123480,
                    // which are 1 s and 2.8 s.
                    bool click = (f >= rate && f < rate + 88) || (f >= rate * 28 / 10 && f < rate * 28 / 10 + 88);
                    // Click frames alternate between +28000 and -28000, far above the noise.
                    short v = (short)(click ? (f % 2 == 0 ? 28000 : -28000) : rnd.Next(-20, 20));
                    samples[2 * f] = samples[2 * f + 1] = v;
                }
                var sound = Load(dir, "clicks.wav", samples, rate);
                options.IsAutoWrite = true;

                Run(panel.AutoDetect);
                // The preview arrives later, so this polls up to 250 passes of 20 ms, about 5 s.
                for (int i = 0; i < 250 && !panel.IsAutoDetectPreviewActive; i++) { Dispatcher.UIThread.RunJobs(); System.Threading.Thread.Sleep(20); }
                Assert.True(panel.IsAutoDetectPreviewActive);
                // Accepting turns the preview into markers, which are written to the file because
                // auto-write is on.
                Run(panel.AcceptAutoDetect);

                Assert.NotNull(MarkerClass.LoadMarkerInfo(sound.sFullPath));
                var onsets = MarkerClass.MarkerDict.Values.OrderBy(m => m.SamplePosition).ToList();
                // Exactly two onsets are expected, one between 0.85 and 1.05 s and one between
                // 2.65 and 2.85 s, so each may land up to 0.15 s before its click.
                Assert.Equal(2, onsets.Count);
                Assert.InRange(onsets[0].SamplePosition, rate * 0.85, rate * 1.05);
                Assert.InRange(onsets[1].SamplePosition, rate * 2.65, rate * 2.85);
            }
            finally
            {
                options.IsAutoWrite = autoWrite;
                panel.MarkerItems.Clear();
                Settle();
                Directory.Delete(dir, true);
            }
        }

        [AvaloniaFact]
        public void Marker_and_region_buttons_of_the_markers_tab_take_their_clicks_at_the_default_window_size()
        {
            string dir = Path.Combine(Path.GetTempPath(), "appui-wave-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var panel = MarkersViewModel.Instance;
            var names = new System.Collections.Generic.Queue<string>(new[] { "Knock", "Span" });
            // Knock names the cue and Span names the region.
            elvezo.Helper.Utils.OnInputDialog = (_, _, _, _, _) => System.Threading.Tasks.Task.FromResult(names.Dequeue());
            // The main window's default size (1280 x 800) less its menu bar.
            var (window, view) = MainLayoutTests.ShowMainView(1280, 770);
            try
            {
                Load(dir, "knock.wav", Ramp(Rate * 2));
                // The Markers panel shown as the View menu shows it (the panels earlier tests added may have pushed its tab
                // out of the strip).
                elvezo.ViewModels.elvezoFactory.Instance.ShowHidePanelForDetails(elvezo.Model.Enum.DetailsPanelType.Marker);
                Dispatcher.UIThread.RunJobs();
                // Single fails if the Markers panel is missing or shown twice.
                var markers = view.GetVisualDescendants().OfType<elvezo.Views.Tools.MarkersView>().Single();
                var buttons = markers.GetVisualDescendants().OfType<Button>().ToList();

                // The Marker button adds a cue at the play head; the Region button a region over the selection.
                TreeCellTests.Click(window, buttons.Single(b => b.Command == panel.AddCue));
                Drag(RawInputModifiers.Shift);
                TreeCellTests.Click(window, buttons.Single(b => b.Command == panel.AddRegion));
                Assert.Equal(new[] { "Knock", "Span" }, panel.MarkerItems.Select(m => m.name).OrderBy(n => n));
            }
            finally
            {
                elvezo.Helper.Utils.OnInputDialog = null;
                panel.MarkerItems.Clear();
                window.Close();
                Settle();
                Directory.Delete(dir, true);
            }
        }

        [AvaloniaFact]
        public void Waveform_menu_trims_to_the_selection_and_its_overwrite_item_writes_the_edit_over_the_file()
        {
            string dir = Path.Combine(Path.GetTempPath(), "appui-wave-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // The Advanced edition holds for the whole test; disposing puts the previous one back.
            using var edition = TreeCellTests.Edition(VersionControl.Advanced);
            var wave = WaveformViewModel.Instance;
            bool editItems = wave.TrimToSelectionMenu.IsVisible;
            try
            {
                // The edit items of the menu, shown as the edition switch shows them for an edition that edits.
                wave.IsMnuEditVisible = true;
                var sound = Load(dir, "over.wav", Ramp(Rate * 2));
                // The results selection holds the sound, so the menu's edits have a sound to act
                // on.
                elvezo.ViewModels.Documents.ResultsViewModel.Instance.SelectedSounds = new() { sound };
                var grd = elvezo.Views.Tools.WaveformView.Instance.FindControl<Control>("grdWaveform");
                // The grid's context flyout is the menu that the right clicks open.
                var menu = (MenuFlyout)grd.ContextFlyout;
                Drag(RawInputModifiers.Shift);
                // A right click opens the flyout, and Pick chooses an item by its header.
                TreeCellTests.Click(_waveWindow, grd, MouseButton.Right);
                TreeCellTests.Pick(menu, "Trim to Selection");
                // The trimmed edit is read before the overwrite, to compare with what ends up in
                // the file.
                var (_, trimmed) = ReadWav(MainWindowViewModel.Instance.sFileWithoutRegionName);

                // The right-click menu's overwrite item puts the trimmed sound in place of the file.
                TreeCellTests.Click(_waveWindow, grd, MouseButton.Right);
                TreeCellTests.Pick(menu, "Overwrite Edited File");
                var (channels, written) = ReadWav(sound.sFullPath);
                Assert.Equal(2, channels);
                // About 0.5 s of stereo: 4000 frames, or 8000 samples, between 7200 and 8080.
                Assert.InRange(written.Length, Rate / 2 * 2 - 800, Rate / 2 * 2 + 80);
                // The file must now hold exactly the trimmed samples.
                Assert.Equal(trimmed, written);
            }
            finally
            {
                wave.IsMnuEditVisible = editItems;
                elvezo.ViewModels.Documents.ResultsViewModel.Instance.SelectedSounds = new();
                Settle();
                if (File.Exists(MainWindowViewModel.Instance.sFileWithoutRegionName))
                    File.Delete(MainWindowViewModel.Instance.sFileWithoutRegionName);
                Directory.Delete(dir, true);
            }
        }
    }
}
