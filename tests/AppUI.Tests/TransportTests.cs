using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using elvezo.Database.Domain.Entities;
using elvezo.Services;
using elvezo.ViewModels;
using elvezo.WPFSoundVisualizationLib;
using elvezo.ViewModels.Tools;
using elvezo.Views.Tools;
using Un4seen.Bass;

namespace AppUI.Tests
{
    /// <summary>The transport strip and the pitch slider acting on the app's player (BASS stand-in).</summary>
    public class TransportTests
    {
        [AvaloniaFact]
        public async Task Audition_volume_and_pitch_act_on_the_player()
        {
            string dir = Path.Combine(Path.GetTempPath(), "appui-transport-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var player = SoundPlayer.Instance;
            var strip = InfoStripViewModel.Instance ?? new InfoStripViewModel();
            float volume = strip.Volume;
            try
            {
                string path = Path.Combine(dir, "tone.wav");
                SearchResultsTests.WriteWav(path, 2.0);

                // Audition: the player starts and its position moves.
                player.Play(path);
                Assert.True(player.IsPlaying());
                long start = Bass.BASS_ChannelGetPosition(player.Streams[0]);
                await SearchResultsTests.Until(() => Bass.BASS_ChannelGetPosition(player.Streams[0]) > start, 10000);
                Assert.True(Bass.BASS_ChannelGetPosition(player.Streams[0]) > start);

                // The strip's volume is the player's mixer volume.
                strip.Volume = 0.25f;
                float mixerVolume = 0;
                Assert.True(Bass.BASS_ChannelGetAttribute(player.MixerVST, BASSAttribute.BASS_ATTRIB_VOL, ref mixerVolume));
                Assert.Equal(0.25f, mixerVolume, 3);

                // The pitch slider in semitones: +12 plays the 44.1 kHz file at twice its rate.
                PitchSliderViewModel.Instance.SetPitchSliderModeAndValue(44100, null, 12);
                Assert.Equal(88200f, player.Pitch, 0);
                PitchSliderViewModel.Instance.SetPitchSliderModeAndValue(44100, null, 0);

                // Stop lets the file go.
                player.Stop();
                Assert.Equal(0, player.Streams[0]);
            }
            finally
            {
                strip.Volume = volume;
                player.Stop();
                player.ZeroStreams();
                Directory.Delete(dir, true);
            }
        }
        // Peak of each of the two outputs over what the player's output mixer played last.
        private static float[] Peaks(int mixer)
        {
            var data = new float[2 * 2048];
            int got = Bass.BASS_ChannelGetData(mixer, data, data.Length * 4 | (int)BASSData.BASS_DATA_FLOAT) / 4;
            var peaks = new float[2];
            for (int i = 0; i < got; i++) peaks[i % 2] = Math.Max(peaks[i % 2], Math.Abs(data[i]));
            return peaks;
        }

        [AvaloniaFact]
        public async Task Muting_and_soloing_a_channel_act_on_the_player_and_dim_it_in_the_waveform()
        {
            string dir = Path.Combine(Path.GetTempPath(), "appui-qap-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, "leftonly.wav");
            // Stereo: a tone on the left channel, silence on the right.
            using (var w = new BinaryWriter(File.Create(path)))
            {
                int n = 44100 * 3;
                w.Write("RIFF"u8.ToArray()); w.Write(36 + n * 4); w.Write("WAVEfmt "u8.ToArray());
                w.Write(16); w.Write((short)1); w.Write((short)2); w.Write(44100); w.Write(44100 * 4); w.Write((short)4); w.Write((short)16);
                w.Write("data"u8.ToArray()); w.Write(n * 4);
                for (int i = 0; i < n; i++) { w.Write((short)(Math.Sin(i * 0.05) * 8000)); w.Write((short)0); }
            }
            var main = MainWindowViewModel.Instance;
            var player = SoundPlayer.Instance;
            var qap = QAPViewModel.Instance;
            var (tab, searched, selected) = (main.TabState, main.bSearched, main.SelectedSounds);
            // The waveform tool as Dock shows it: its timeline answers the waveform hooks the channel buttons call.
            var window = SearchResultsTests.Open("Waveform");
            _ = InfoStripViewModel.Instance ?? new InfoStripViewModel();
            try
            {
                main.TabState = elvezo.Model.Enum.TabStateEnum.TAB_RESULTS;
                main.bSearched = true;
                main.SelectedSounds = new() { new SoundViewModel(new Sound { id = -1, folder = dir, filename = "leftonly.wav", path = path, channels = 2, sample_rate = 44100, bit_depth = 16, length = 3 }) };
                player.Play(path);
                await SearchResultsTests.Until(() => Peaks(player.Mixer)[0] > 0.1f, 5000);
                Assert.True(Peaks(player.Mixer)[0] > 0.1f);

                // Mute channel 1: the player's matrix drops it and the waveform dims it.
                qap.chkMute01 = true;
                Assert.Contains(1, WaveformTimeline.Instance.waveformCanvas.dimSelChannels);
                await SearchResultsTests.Until(() => Peaks(player.Mixer)[0] == 0, 5000);
                Assert.Equal(new[] { 0f, 0f }, Peaks(player.Mixer));

                // Unmute: back on the left.
                qap.chkMute01 = false;
                Assert.DoesNotContain(1, WaveformTimeline.Instance.waveformCanvas.dimSelChannels);
                await SearchResultsTests.Until(() => Peaks(player.Mixer)[0] > 0.1f, 5000);
                Assert.True(Peaks(player.Mixer)[0] > 0.1f);

                // Solo channel 2 (the silent one): nothing else is heard. Solo channel 1: it plays on both outputs.
                qap.radioSolo02 = true;
                Assert.Equal(2, main.iSoloed);
                await SearchResultsTests.Until(() => Peaks(player.Mixer)[0] == 0, 5000);
                Assert.Equal(new[] { 0f, 0f }, Peaks(player.Mixer));
                qap.radioSolo01 = true;
                await SearchResultsTests.Until(() => Peaks(player.Mixer)[1] > 0.1f, 5000);
                Assert.All(Peaks(player.Mixer), p => Assert.True(p > 0.1f));
            }
            finally
            {
                qap.SoloClear();
                player.Stop();
                player.ZeroStreams();
                window.Close();
                (main.TabState, main.bSearched, main.SelectedSounds) = (tab, searched, selected);
                Directory.Delete(dir, true);
            }
        }

        [AvaloniaFact]
        public async Task Info_strip_meters_lie_in_the_strip_and_show_the_left_and_right_levels_while_a_sound_plays()
        {
            string dir = Path.Combine(Path.GetTempPath(), "appui-meters-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var player = SoundPlayer.Instance;
            // The main view as the app shows it, the info strip in its row at the foot of the window.
            var (window, view) = MainLayoutTests.ShowMainView();
            var strip = view.GetVisualDescendants().OfType<InfoStripView>().Single();
            var left = strip.FindControl<ProgressBar>("meterLeft");
            var right = strip.FindControl<ProgressBar>("meterRight");
            var shown = new System.Collections.Generic.List<double>();
            using var watch = left.GetObservable(RangeBase.ValueProperty).Subscribe(v => shown.Add(v));
            try
            {
                // Both bars lie inside the strip's row.
                Rect Placed(Visual v) => new(v.TranslatePoint(new Point(), window).Value, v.Bounds.Size);
                var row = Placed(strip.GetVisualParent());
                Assert.True(row.Contains(Placed(left)) && row.Contains(Placed(right)), $"{Placed(left)} {Placed(right)} not in {row}");

                // Stereo: a loud tone on the left, a quiet one on the right. The bars show their one measure (RMS 0.52 and
                // 0.09), never also their peaks (0.73 and 0.12).
                string path = Path.Combine(dir, "levels.wav");
                WaveformEditTests.WriteWav(path, Enumerable.Range(0, 44100 * 3).SelectMany(i => new[] { (short)(Math.Sin(i * 0.05) * 24000), (short)(Math.Sin(i * 0.05) * 4000) }).ToArray(), 44100, 2);
                player.Play(path);
                await SearchResultsTests.Until(() => left.Value > 0.45);
                await SearchResultsTests.Until(() => false, 500);
                Assert.InRange(left.Value, 0.45, 0.6);
                Assert.InRange(right.Value, 0.05, 0.1);
                Assert.DoesNotContain(shown, v => v > 0.6);

                // Stopped, they fall back to nothing.
                player.Stop();
                await SearchResultsTests.Until(() => left.Value == 0);
                Assert.Equal(0, left.Value);
                Assert.Equal(0, right.Value);
            }
            finally
            {
                player.Stop();
                player.ZeroStreams();
                window.Close();
                Directory.Delete(dir, true);
            }
        }
    }
}
