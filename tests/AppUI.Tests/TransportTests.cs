using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Headless.XUnit;
using elvezo.Services;
using elvezo.ViewModels.Tools;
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
                await SearchResultsTests.Until(() => Bass.BASS_ChannelGetPosition(player.Streams[0]) > start, 1000);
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
    }
}
