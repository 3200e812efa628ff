using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using elvezo;
using elvezo.Models;
using elvezo.Services;
using elvezo.ViewModels;
using elvezo.WPFSoundVisualizationLib;

namespace AppUI.Tests
{
    /// <summary>
    /// The waveform of a file as the app draws it: WaveformEngine.OpenFile decodes the file on its worker into peak
    /// pairs held by MyWaveForm, which writes them to the sound's .wf cache; checkCacheDrawing loads them back.
    /// </summary>
    public class WaveformPeaksTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "appui-wave-" + Guid.NewGuid().ToString("N"));
        private readonly bool _caching = elvezoOptions.Instance.WaveformOption.IsUseWaveformCaching;

        public WaveformPeaksTests()
        {
            Directory.CreateDirectory(_dir);
            // The main view as the app shows it (its info strip and waveform tools take the drawn peaks); it stays open.
            if (elvezo.ViewModels.Tools.InfoStripViewModel.Instance == null)
                MainLayoutTests.ShowMainView();
            elvezoOptions.Instance.WaveformOption.IsUseWaveformCaching = true;
        }

        public void Dispose()
        {
            elvezoOptions.Instance.WaveformOption.IsUseWaveformCaching = _caching;
            MainWindowViewModel.Instance.sCachePath = "";
            MyWaveForm.Instance = null;
            Directory.Delete(_dir, true);
        }

        // 16-bit mono PCM at 44.1 kHz, 1 s for each amplitude given: a sine of that amplitude (0: silence).
        private string WriteWav(string name, params short[] amplitudes)
        {
            const int rate = 44100;
            int n = rate * amplitudes.Length;
            string path = Path.Combine(_dir, name);
            using var w = new BinaryWriter(File.Create(path));
            w.Write("RIFF"u8.ToArray()); w.Write(36 + n * 2); w.Write("WAVE"u8.ToArray());
            w.Write("fmt "u8.ToArray()); w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
            w.Write("data"u8.ToArray()); w.Write(n * 2);
            for (int i = 0; i < n; i++)
                w.Write((short)Math.Round(amplitudes[i / rate] * Math.Sin(2 * Math.PI * 100 * i / rate)));
            return path;
        }

        // Opens the file as the waveform view does and waits for the worker to write the cache.
        private static short[][] Draw(string path, string cache)
        {
            MainWindowViewModel.Instance.sCachePath = cache;
            MyWaveForm.Instance = null;
            Assert.True(WaveformEngine.Instance.OpenFile(path, false, false, false, false));
            var clock = Stopwatch.StartNew();
            while (!File.Exists(cache) && clock.Elapsed < TimeSpan.FromSeconds(30))
            {
                Dispatcher.UIThread.RunJobs();
                System.Threading.Thread.Sleep(20);
            }
            Assert.True(File.Exists(cache), "no .wf cache written");
            return MyWaveForm.Instance.Wave;
        }

        [AvaloniaFact]
        public void Peaks_of_a_file_are_cached_and_reloaded_from_the_cache()
        {
            string path = WriteWav("tone.wav", 12000);
            string cache = Path.Combine(_dir, "cache", "tone.wf");

            short[][] wave = Draw(path, cache);

            Assert.Equal(1, MyWaveForm.Instance.ChannelNumber);
            Assert.Equal(44100, MyWaveForm.Instance.TotalSampleCount);
            var points = Assert.Single(wave);
            Assert.InRange(points.Max(), (short)11500, (short)12000);
            Assert.InRange(points.Min(), (short)-12000, (short)-11500);

            // The next draw of the unchanged file takes the peaks from the cache.
            File.SetLastWriteTime(path, DateTime.Now.AddMinutes(-1));
            MainWindowViewModel.Instance.sCachePath = cache;
            Assert.True(WaveformEngine.Instance.checkCacheDrawing(path, true));
            Assert.Equal(points, MyWaveForm.Instance.Wave[0]);
            Assert.Equal(path, MyWaveForm.Instance.FileName);

            // A file changed after its cache was written is drawn anew.
            File.SetLastWriteTime(path, DateTime.Now.AddMinutes(1));
            Assert.False(WaveformEngine.Instance.checkCacheDrawing(path, true));
        }

        [AvaloniaFact]
        public void The_zoom_copy_of_a_file_that_does_not_decode_ends()
        {
            string path = Path.Combine(_dir, "bad.wav");
            File.WriteAllText(path, "not a sound");

            WaveformEngine.Instance.GenerateTempWaveform(path, null);
            var clock = Stopwatch.StartNew();
            while (!WaveformEngine.Instance.bFinishedCompWaveformTemp && clock.Elapsed < TimeSpan.FromSeconds(5))
            {
                Dispatcher.UIThread.RunJobs();
                System.Threading.Thread.Sleep(20);
            }

            Assert.True(WaveformEngine.Instance.bFinishedCompWaveformTemp);
        }

        [AvaloniaFact]
        public void A_file_opened_while_the_one_before_still_waits_to_open_is_drawn_and_stays_drawn()
        {
            // The first file is not there yet (a link to a file still to come): its drawing waits for it to open.
            string first = Path.Combine(_dir, "first.wav"), late = Path.Combine(_dir, "late.wav");
            File.CreateSymbolicLink(first, late);
            string second = WriteWav("second.wav", 6000);
            var engine = WaveformEngine.Instance;
            MainWindowViewModel.Instance.sCachePath = Path.Combine(_dir, "second.wf");
            MyWaveForm.Instance = null;
            static bool Until(Func<bool> done, int ms)
            {
                var clock = Stopwatch.StartNew();
                while (!done() && clock.ElapsedMilliseconds < ms)
                {
                    Dispatcher.UIThread.RunJobs();
                    System.Threading.Thread.Sleep(20);
                }
                return done();
            }
            Assert.True(engine.OpenFile(first, false, false, false, false));
            Until(() => false, 300);

            // The second file opened meanwhile is drawn; the first one arriving afterwards is not drawn over it.
            Assert.True(engine.OpenFile(second, false, false, false, false));
            Assert.True(Until(() => engine.FileName == second && MainWindowViewModel.Instance.bIsDrawn, 30000), "second file not drawn");
            File.Move(WriteWav("late.tmp", 12000), late);
            Until(() => engine.FileName == first || MyWaveForm.Instance.FileName == first, 2000);
            Assert.Equal(second, engine.FileName);
            Assert.Equal(second, MyWaveForm.Instance.FileName);
        }

        [AvaloniaFact]
        public void A_split_channel_longer_than_the_first_file_is_drawn_from_its_start_for_the_first_files_length()
        {
            // A split pair as the player hands it to the waveform: the right file runs a second longer than the left,
            // silent for the left file's length and loud after it.
            string left = WriteWav("drum.L.wav", 12000), right = WriteWav("drum.R.wav", 0, 12000);
            var player = SoundPlayer.Instance;
            player._IsSplitFiles = true;
            player.SplitCount = 2;
            player.pathSplit = "";
            player.SplitPaths = new[] { left, right };
            try
            {
                short[][] wave = Draw(left, Path.Combine(_dir, "drum.wf"));

                Assert.Equal(2, wave.Length);
                Assert.InRange(wave[0].Max(), (short)11500, (short)12000);
                Assert.NotEmpty(wave[1]);
                Assert.All(wave[1], p => Assert.Equal(0, p));
            }
            finally
            {
                player._IsSplitFiles = false;
                player.SplitCount = 0;
            }
        }

        [AvaloniaFact]
        public void A_split_sound_of_two_files_builds_its_cache_each_channel_from_its_start()
        {
            // The cache build of a split sound, as Build All Waveforms asks it: the part paths only, one per part.
            string left = WriteWav("kick.L.wav", 12000), right = WriteWav("kick.R.wav", 0, 12000);
            string cache = Path.Combine(_dir, "kick.wf");
            var engine = WaveformEngine.Instance;
            engine.IsBuiltResult = MainWindowViewModel.BuildResult.Unset;
            engine.BuildWaveformData(new SoundViewModel { sFolder = _dir, sFilename = "kick.L.wav" }, cache,
                new MainWindowViewModel.SplitWFParams(true, "", new[] { left, right }, 2));
            var clock = Stopwatch.StartNew();
            while (engine.IsBuiltResult == MainWindowViewModel.BuildResult.Unset && clock.Elapsed < TimeSpan.FromSeconds(15))
            {
                Dispatcher.UIThread.RunJobs();
                System.Threading.Thread.Sleep(20);
            }

            Assert.Equal(MainWindowViewModel.BuildResult.Completed, engine.IsBuiltResult);
            var built = new MyWaveForm();
            Assert.True(built.WaveFormLoadFromJSONFile(cache));
            Assert.Equal(2, MyWaveForm.Instance.Wave.Length);
            Assert.InRange(MyWaveForm.Instance.Wave[0].Max(), (short)11500, (short)12000);
            Assert.NotEmpty(MyWaveForm.Instance.Wave[1]);
            Assert.All(MyWaveForm.Instance.Wave[1], p => Assert.Equal(0, p));
        }

        [AvaloniaFact]
        public void A_silent_file_gives_flat_peaks()
        {
            string path = WriteWav("silence.wav", 0);

            short[][] wave = Draw(path, Path.Combine(_dir, "silence.wf"));

            var points = Assert.Single(wave);
            Assert.NotEmpty(points);
            Assert.All(points, p => Assert.Equal(0, p));
        }
    }
}
