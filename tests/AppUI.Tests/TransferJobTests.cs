/*
 * Drives the taglist copy, burn-in, preset-rack listing and silent-tail writers against the
 * started app. Each test builds its own WAV or AIFF files in a temporary folder and adds them to
 * the open catalogue. It then runs the commands or writers, waits while pumping the UI dispatcher,
 * and reads the written files or view model state back. Shared singletons such as the tab state,
 * the selected sounds and the burn-in flags are saved first and restored in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Threading;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using elvezo.Chunks;
using elvezo.Database;

using elvezo.FileImport;
using elvezo.Model.Enum;
using elvezo.Models;
using elvezo.ViewModels;
using elvezo.ViewModels.Documents;
using elvezo.Database.Domain.Entities;
using elvezo.ViewModels.Tools;

namespace AppUI.Tests
{
    /// <summary>The transfer, burn-in, text-file and process jobs, through the started app's view models.</summary>
    public class TransferJobTests : IDisposable
    {
        private readonly string _dir = Directory.CreateTempSubdirectory("appui-transfer-").FullName;

        public void Dispose()
        {
            // A failure to delete the temporary folder is ignored, so cleanup cannot turn a passed
            // test into a failed one.
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }

        // A 16-bit PCM WAV of a sine, the given seconds long.
        private string Wav(string name, int rate = 48000, short channels = 1, double seconds = 0.5)
        {
            string path = Path.Combine(_dir, name);
            int frames = (int)(rate * seconds);
            using var w = new BinaryWriter(File.Create(path));
            // The RIFF size is 36 plus the data bytes; for 0.5 s mono at 48 kHz that is 24,000
            // frames, so 36 + 48,000.
            w.Write("RIFF"u8.ToArray()); w.Write(36 + frames * 2 * channels); w.Write("WAVE"u8.ToArray());
            // The byte rate and block align follow from 16-bit samples: 48 kHz mono gives 96,000
            // bytes a second and a 2-byte block.
            w.Write("fmt "u8.ToArray()); w.Write(16); w.Write((short)1); w.Write(channels); w.Write(rate); w.Write(rate * 2 * channels); w.Write((short)(2 * channels)); w.Write((short)16);
            w.Write("data"u8.ToArray()); w.Write(frames * 2 * channels);
            // The sine index counts samples, not frames, so in a stereo file the two channels take
            // alternating points of the same curve.
            for (int i = 0; i < frames * channels; i++) w.Write((short)(Math.Sin(i * 0.03) * 9000));
            return path;
        }

        private static IDBProvider Db => ((elvezo.App)Avalonia.Application.Current).GetDBProvider();

        // Sounds added to the app's open catalogue, read back with their ids.
        private List<Sound> Catalogue(params Sound[] sounds)
        {
            var db = Db;
            db.BeginTransaction();
            foreach (var s in sounds)
                db.AddSound(s).GetAwaiter().GetResult();
            db.CommitTransaction();
            var paths = sounds.Select(s => s.path).ToHashSet();
            // Rows are matched by path and sorted by filename, so callers can index them;
            // "door.wav" comes before "horn.wav".
            return db.OnGetAllRecords().GetAwaiter().GetResult().Where(s => paths.Contains(s.path)).OrderBy(s => s.filename).ToList();
        }

        private Sound NewSound(string path, string description) => new Sound
        {
            folder = Path.GetDirectoryName(path), filename = Path.GetFileName(path), path = path, description = description,
            sample_rate = 48000, channels = 1, bit_depth = 16, length = 0.5, is_split = 0, is_cloudpack = 0,
        };

        /// <summary>
        /// Polls every 20 ms while running the UI jobs, for 15 s by default. It does not throw on
        /// timeout, so the caller's asserts report the failure.
        /// </summary>
        private static void Wait(Func<bool> done, int ms = 15000)
        {
            var until = DateTime.Now.AddMilliseconds(ms);
            while (!done() && DateTime.Now < until)
            {
                Dispatcher.UIThread.RunJobs();
                Thread.Sleep(20);
            }
            // A last RunJobs lets work posted by the final step run before the caller asserts.
            Dispatcher.UIThread.RunJobs();
        }

        [AvaloniaFact]
        public void Taglist_sounds_are_added_transferred_marked_and_removed()
        {
            var main = MainWindowViewModel.Instance;
            var taglist = TaglistViewModel.Instance;
            string transfer = elvezoOptions.Instance.InfoStripOption.TransferPath;
            var tab = main.TabState;
            var sounds = Catalogue(NewSound(Wav("door.wav"), "Door"), NewSound(Wav("horn.wav"), "Horn")).Select(r => new SoundViewModel(r)).ToList();
            try
            {
                taglist.SelectedTag = taglist.TagList[0];
                taglist.SelectedTag.TagChildren.Clear();
                // The results tab is made current so that AddTag takes the results selection set
                // on the next line.
                main.TabState = TabStateEnum.TAB_RESULTS;
                ResultsViewModel.Instance.SelectedSounds = sounds;
                taglist.AddTag();
                Assert.Equal(new[] { "door.wav", "horn.wav" }, taglist.SelectedTag.TagChildren.Select(t => t.FileName));

                main.TabState = TabStateEnum.TagList;
                main.CopyTagFileCommand.Execute(null);
                // Waits for both the two files and the falling IsTransfering flag, because the
                // files can show up before the job has ended.
                Wait(() => Directory.GetFiles(transfer, "*.wav").Length == 2 && !main.IsTransfering);
                var written = Directory.GetFiles(transfer, "*.wav").Select(Path.GetFileName).ToList();
                Assert.Contains(written, f => f.StartsWith("door"));
                Assert.Contains(written, f => f.StartsWith("horn"));

                taglist.ResetListCommand.Execute(null);
                // After ResetList no row is checked, so the next two commands first mark every row
                // and then remove every marked row.
                Assert.All(taglist.SelectedTag.TagChildren, t => Assert.False(t.IsChecked));
                taglist.MarkAllAsXferedCommand.Execute(null);
                taglist.RemoveAllCheckedFromListCommand.Execute(null);
                Assert.Empty(taglist.SelectedTag.TagChildren);
            }
            finally
            {
                main.TabState = tab;
                ResultsViewModel.Instance.SelectedSounds = new();
                // Every file in the transfer folder is deleted, including files the test did not
                // write.
                foreach (var f in Directory.GetFiles(transfer)) File.Delete(f);
            }
        }

        [AvaloniaFact]
        public void Burn_in_writes_the_catalogue_metadata_into_the_selected_files()
        {
            var burn = BurnInViewModel.Instance;
            var rows = Catalogue(NewSound(Wav("rain.wav"), "Rain on a tin roof"));
            // The originator is set only on the in-memory record after it was added; the file
            // assert later expects it, so burn-in takes it from the selected rows.
            rows[0].originator = "Storm team";
            bool sel = burn.IsSelectedRecords, bext = burn.IsBext;
            try
            {
                ResultsViewModel.Instance.SelectedSounds = rows.Select(r => new SoundViewModel(r)).ToList();
                burn.IsSelectedRecords = true;
                burn.IsBext = true;
                burn.BurnInCommand.Execute(null);
                Wait(() => burn.ProgressText.StartsWith("Completed"));
                // The exact summary checks that the single selected file was written without
                // error.
                Assert.StartsWith("Completed: 1 successful, 0 errors", burn.ProgressText);

                var parms = new ImportingParameter();
                using var parser = new ChunkParser();
                // Parsing the file anew shows the metadata really went into the WAV; the 1 is the
                // parser's return value for this file.
                Assert.Equal(1, parser.ParseWaveTags(rows[0].path, parms, new StringCollection()));
                var tags = parser.tags.ToDictionary(t => t.Chunk + "." + t.Name, t => t.Value);
                Assert.Equal("Rain on a tin roof", tags["WAV.BEXT.Description"]);
                Assert.Equal("Storm team", tags["WAV.BEXT.Originator"]);
            }
            finally
            {
                burn.IsSelectedRecords = sel;
                burn.IsBext = bext;
                ResultsViewModel.Instance.SelectedSounds = new();
            }
        }

        [AvaloniaFact]
        public void Process_rack_lists_its_saved_presets_after_the_default()
        {
            var process = ProcessViewModel.Instance;
            string racks = elvezo.Helper.Utils.GetVSTRackFolder();
            // A 6-character suffix from a new Guid keeps the folder name from clashing with an
            // existing preset.
            string preset = Path.Combine(racks, "Dialog Cleanup " + Guid.NewGuid().ToString("N")[..6]);
            Directory.CreateDirectory(preset);
            try
            {
                process.ReadPresetRacks();
                // The default entry comes first and has an empty path; saved racks follow it.
                Assert.Equal("", process.PresetRacks[0].FullPath);
                Assert.Contains(process.PresetRacks, p => p.FullPath == preset);
            }
            finally
            {
                Directory.Delete(preset, true);
                // Reading again after the delete leaves the shared list without the removed
                // folder.
                process.ReadPresetRacks();
            }
        }

        [AvaloniaFact]
        public void A_silent_tail_added_to_an_aiff_counts_in_its_frame_count()
        {
            // An 8 kHz 16-bit mono AIFF of 800 frames with a 5 MB APPL chunk; the tail is 0.5 s, 4000 frames.
            string source = Path.Combine(_dir, "gust.aif"), output = Path.Combine(_dir, "gust_tail.aif");
            byte[] big = Enumerable.Range(0, 5 << 20).Select(i => (byte)i).ToArray();
            using (var w = new BinaryWriter(File.Create(source)))
            {
                void Big(int v) => w.Write(new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v });
                // The FORM size adds the "AIFF" id (4), the COMM chunk with its header (26), the
                // APPL header (8) and data, the SSND header and its offset and block fields (16),
                // and 800 frames × 2 bytes (1600).
                w.Write("FORM"u8.ToArray()); Big(4 + 26 + 8 + big.Length + 16 + 1600);
                // The COMM data holds 1 channel, then a 32-bit big-endian count of 800 frames.
                w.Write("AIFFCOMM"u8.ToArray()); Big(18); w.Write(new byte[] { 0, 1 }); Big(800);
                w.Write(new byte[] { 0, 16, 0x40, 0x0B, 0xFA, 0, 0, 0, 0, 0, 0, 0 });
                w.Write("APPL"u8.ToArray()); Big(big.Length); w.Write(big);
                w.Write("SSND"u8.ToArray()); Big(8 + 1600); w.Write(new byte[8 + 1600]);
            }
            using (var tail = new elvezo.Chunks.Writers.ZeroTailWriter())
                Assert.True(tail.Write(source, output, 0.5));

            byte[] comm = ChunkParser.GetChunkListFromAIFFile(output).Single(c => c.signature == "COMM").data;
            // COMM bytes 2 to 5 are the big-endian frame count: 800 source frames plus 0.5 s ×
            // 8000 Hz = 4000 tail frames.
            Assert.Equal(800 + 4000, (comm[2] << 24) | (comm[3] << 16) | (comm[4] << 8) | comm[5]);
            byte[] bytes = File.ReadAllBytes(output);
            int at = bytes.AsSpan().IndexOf("APPL"u8);
            // The 5 MB APPL chunk must be copied byte for byte, not dropped or cut.
            Assert.True(at > 0 && bytes.AsSpan(at + 8, big.Length).SequenceEqual(big));
        }

        [AvaloniaFact]
        public void A_silent_tail_added_to_a_decoded_24_bit_source_has_the_decoded_sample_size()
        {
            // 0.25 s of 24-bit mono at 8 kHz under a name that is neither WAV nor AIFF, so the writer decodes it
            // (the decoder reads it by its content) to 16-bit samples and adds 0.5 s of 16-bit silence.
            string source = Path.Combine(_dir, "hit.flac"), output = Path.Combine(_dir, "hit_tail.wav");
            using (var w = new BinaryWriter(File.Create(source)))
            {
                w.Write("RIFF"u8.ToArray()); w.Write(36 + 6000); w.Write("WAVEfmt "u8.ToArray());
                // The fmt chunk is PCM, mono, 8000 Hz, 24,000 bytes a second, 3-byte blocks, 24
                // bits; 6000 data bytes are 2000 frames.
                w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(24000); w.Write((short)3); w.Write((short)24);
                w.Write("data"u8.ToArray()); w.Write(6000); w.Write(new byte[6000]);
            }
            using (var tail = new elvezo.Chunks.Writers.ZeroTailWriter())
                Assert.True(tail.Write(source, output, 0.5));

            using var reader = new WaveStreamReader(output);
            Assert.Equal(16, reader.BitsPerSample);
            // The decoded 2000 frames take 2 bytes each (4000 bytes), and the 4000-frame tail adds
            // 8000 more, so the expected length is 12,000.
            Assert.Equal(2000 * 2 + 4000 * 2, reader.Length);
        }
    }
}
