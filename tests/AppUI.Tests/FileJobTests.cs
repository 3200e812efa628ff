/*
 * Tests of file jobs that go through app singletons: markers saved from the marker panel into a
 * WAV and read back by sample, rename rules applied to selected results rows, and the player
 * opening a stereo WAV. WriteWav and DataChunk write and read plain RIFF WAVs. The marker test
 * compares the data chunk before and after saving, so any change must be outside the audio. Each
 * test sets shared singleton state and restores or clears it in finally.
 */
using System;
using System.IO;
using System.Linq;
using Avalonia.Headless.XUnit;
using elvezo;
using elvezo.Models.Tools;
using elvezo.ViewModels;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Tools;

namespace AppUI.Tests
{
    /// <summary>File jobs that need the app's singletons (the marker panel, the waveform).</summary>
    public class FileJobTests
    {
        // A 16-bit mono PCM WAV of the given samples.
        private static void WriteWav(string path, short[] samples, int rate)
        {
            // Writes a 44-byte header. The RIFF size is 36 plus the data bytes, and fmt is PCM,
            // mono, with byte rate rate*2 and block align 2. At 44100 Hz the byte rate is 88200.
            using var w = new BinaryWriter(File.Create(path));
            w.Write("RIFF"u8.ToArray()); w.Write(36 + samples.Length * 2); w.Write("WAVE"u8.ToArray());
            w.Write("fmt "u8.ToArray()); w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
            w.Write("data"u8.ToArray()); w.Write(samples.Length * 2);
            foreach (var s in samples) w.Write(s);
        }

        // The bytes of the file's data chunk.
        private static byte[] DataChunk(string path)
        {
            var b = File.ReadAllBytes(path);
            // Chunks are walked from offset 12, past the RIFF header and the WAVE tag. Each chunk
            // is a 4-byte id and a 4-byte length, followed by its body.
            for (int p = 12; p + 8 <= b.Length;)
            {
                int len = BitConverter.ToInt32(b, p + 4);
                if (System.Text.Encoding.ASCII.GetString(b, p, 4) == "data")
                    return b.Skip(p + 8).Take(len).ToArray();
                // An odd-length body is followed by one pad byte, so a 7-byte chunk advances 8 + 7
                // + 1 = 16 bytes.
                p += 8 + len + (len & 1);
            }
            // Returns null when no data chunk is found before the end of the file.
            return null;
        }

        [AvaloniaFact]
        public void Marker_panel_rows_are_written_into_the_wav_and_read_back_at_their_samples()
        {
            const int rate = 44100;
            string dir = Path.Combine(Path.GetTempPath(), "appui-markers-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var panel = MarkersViewModel.Instance;
            var wave = MyWaveForm.Instance;
            try
            {
                string path = Path.Combine(dir, "clip.wav");
                // Three seconds at 44100 Hz gives 132300 samples of a sine wave.
                var samples = Enumerable.Range(0, rate * 3).Select(i => (short)(Math.Sin(i * 0.05) * 8000)).ToArray();
                WriteWav(path, samples, rate);
                byte[] before = DataChunk(path);

                var sound = new SoundViewModel { folder = dir, path = path, filename = "clip.wav", sFolder = dir, sFilename = "clip.wav", sample_rate = rate };
                // The waveform singleton is set to match this clip: 132300 samples, 3.0 s and one
                // channel.
                wave.TotalSampleCount = samples.Length;
                wave.ChannelLength = 3.0;
                wave.ChannelNumber = 1;
                wave.ListMarker = new();
                panel.MarkerItems.Clear();
                // Hit at 00:01.000 falls at sample 44100. Tail at 00:01.500 lasting one second
                // starts at 66150 and spans 44100 samples, the values checked below.
                panel.MarkerItems.Add(new MarkerPanelModel { identifier = -2, type = "CUE", name = "Hit", position = "00:01.000", duration = "--" });
                panel.MarkerItems.Add(new MarkerPanelModel { identifier = -2, type = "Region", name = "Tail", position = "00:01.500", duration = "00:01.00" });

                panel.SaveMarkerData(sound, true);

                Assert.True(MarkerClass.LoadMarkerInfo(path) != null);
                var marks = MarkerClass.MarkerDict.Values.ToList();
                var cue = Assert.Single(marks, m => m.Text.StartsWith("Hit"));
                var region = Assert.Single(marks, m => m.Text.StartsWith("Tail"));
                // The larger of position and offset is compared, so the sample is accepted in
                // either field.
                Assert.Equal(rate, Math.Max(cue.SamplePosition, cue.SampleOffset));
                Assert.Equal(rate * 3 / 2, Math.Max(region.SamplePosition, region.SampleOffset));
                Assert.Equal(rate, region.SampleCount);
                // The audio bytes are identical after the save.
                Assert.Equal(before, DataChunk(path));
            }
            finally
            {
                panel.MarkerItems.Clear();
                wave.TotalSampleCount = 0;
                wave.ChannelLength = 0;
                Directory.Delete(dir, true);
            }
        }
            [AvaloniaFact]
        public void Rename_rules_give_the_new_names_of_the_selected_sounds()
        {
            var rename = RenameViewModel.Instance;
            var results = ResultsViewModel.Instance;
            var rules = rename.renameRulesMgr;
            // The rename window's field, mode and separator indexes are shared, so they are saved
            // here and restored in finally.
            int field = rename.IdxField, mode = rename.IdxMode, sep = rename.IdxSep;
            var rows = new[] { "door_slam.wav", "car_horn_2.wav" }.Select((n, i) => new SoundViewModel { id = 900001 + i, folder = Path.GetTempPath(), filename = n }).ToList();
            try
            {
                results.SelectedSounds = rows;
                rename.IdxField = Array.IndexOf(rename.FieldList, "filename");
                rename.IdxMode = 0;

                // The whole filename, "_" replaced, upper case: the extension is kept apart from the rules.
                rules.ClearRules();
                rules.AddRenameRule(new RenameSourceRule());
                ((RenameSourceRule)rules.m_bradavanRenameRules[0]).SetSourceText("filename");
                var replace = new RenameReplaceRule();
                replace.SetSourceStr("_");
                replace.SetTargetStr("-");
                rules.AddRenameRule(replace);
                var upper = new RenameCaseRule();
                upper.SetCaseActionType(CaseActionType.MakeUppercase);
                rules.AddRenameRule(upper);
                // Each row is passed with its index. For example, door_slam becomes door-slam
                // after the replace, then DOOR-SLAM after the case rule, and gains .wav again.
                Assert.Equal(new[] { "DOOR-SLAM.wav", "CAR-HORN-2.wav" }, rows.Select((r, i) => rules.GetNewAttribute(r, false, i, true)));

                // Text and a number per selected row after the original name, "_" between: the original's extension.
                rules.ClearRules();
                var text = new RenameFreeTextRule();
                text.SetFreeText("Take");
                rules.AddRenameRule(text);
                var number = new RenameNumberRule();
                number.SetStartNum(1);
                number.SetMinDigits(2);
                rules.AddRenameRule(number);
                rename.IdxMode = 2;
                rename.IdxSep = 2;
                // Numbering starts at 1 with at least two digits, so row 0 gets 01 and row 1 gets
                // 02. With mode 2 and separator 2, they follow the name after "_".
                Assert.Equal(new[] { "door_slam_Take01.wav", "car_horn_2_Take02.wav" }, rows.Select((r, i) => rules.GetNewAttribute(r, false, i, true)));
            }
            finally
            {
                rules.ClearRules();
                results.SelectedSounds = new();
                rename.IdxField = field;
                rename.IdxMode = mode;
                rename.IdxSep = sep;
            }
        }

        [AvaloniaFact]
        public void Player_opens_a_wav_with_its_true_length_and_channel_count()
        {
            const int rate = 48000;
            string dir = Path.Combine(Path.GetTempPath(), "appui-player-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var player = elvezo.Services.SoundPlayer.Instance;
            try
            {
                // 1.5 s of stereo 16-bit PCM.
                string path = Path.Combine(dir, "stereo.wav");
                // 1.5 s at 48000 Hz is 72000 frames. Each stereo 16-bit frame takes 4 bytes, so
                // the data chunk is 288000 bytes.
                int frames = rate * 3 / 2;
                using (var w = new BinaryWriter(File.Create(path)))
                {
                    w.Write("RIFF"u8.ToArray()); w.Write(36 + frames * 4); w.Write("WAVE"u8.ToArray());
                    w.Write("fmt "u8.ToArray()); w.Write(16); w.Write((short)1); w.Write((short)2); w.Write(rate); w.Write(rate * 4); w.Write((short)4); w.Write((short)16);
                    w.Write("data"u8.ToArray()); w.Write(frames * 4);
                    // Writes frames*2 samples, one for each channel of each frame.
                    for (int i = 0; i < frames * 2; i++) w.Write((short)(i % 200));
                }

                player.LoadStreams(path);

                int stream = player.Streams[0];
                // A BASS stream handle of 0 means the stream failed to open.
                Assert.NotEqual(0, stream);
                var info = Un4seen.Bass.Bass.BASS_ChannelGetInfo(stream);
                Assert.Equal(2, info.chans);
                Assert.Equal(rate, info.freq);
                double seconds = Un4seen.Bass.Bass.BASS_ChannelBytes2Seconds(stream, Un4seen.Bass.Bass.BASS_ChannelGetLength(stream));
                Assert.Equal(1.5, seconds, 3);
            }
            finally
            {
                player.ZeroStreams();
                Directory.Delete(dir, true);
            }
        }
    }
}
