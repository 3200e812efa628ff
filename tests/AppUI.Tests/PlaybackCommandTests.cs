using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using Avalonia.Headless.XUnit;
using elvezo.Services;
using elvezo.ViewModels;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Tools;
using Un4seen.Bass;
using Un4seen.Bass.AddOn.Mix;

namespace AppUI.Tests
{
    /// <summary>
    /// The main window's playback commands (the transport keys and menu items) on a row of the results, played by the app's
    /// player on the BASS stand-in.
    /// </summary>
    public class PlaybackCommandTests
    {
        private static SoundPlayer Player => SoundPlayer.Instance;
        private static long Pos() => BassMix.BASS_Mixer_ChannelGetPosition(Player.Streams[0]);
        // The selected file's stream runs (the output mixer runs all the time).
        private static bool Running() => Bass.BASS_ChannelIsActive(Player.Streams[0]) == BASSActive.BASS_ACTIVE_PLAYING;
        // Bytes of the 16-bit mono 44.1 kHz test files.
        private static long Length() => Bass.BASS_ChannelGetLength(Player.Streams[0]);
        private const int Second = 88200;

        private static async Task Wait(int ms)
        {
            await Task.Delay(ms);
            Dispatcher.UIThread.RunJobs();
        }

        /// <summary>Two rows in the catalogue (3 s and 6 s WAVs), searched for by the search bar, with the main view shown.</summary>
        private static async Task<(string dir, Avalonia.Controls.Window window)> Results(string word)
        {
            string dir = await SearchResultsTests.AddSounds(("zpla.wav", word + " short", word), ("zplb.wav", word + " long", word));
            SearchResultsTests.WriteWav(Path.Combine(dir, "zpla.wav"), 3.0);
            SearchResultsTests.WriteWav(Path.Combine(dir, "zplb.wav"), 6.0);
            var (window, _) = MainLayoutTests.ShowMainView();
            SearchBarViewModel.Instance.SearchWord = word;
            SearchBarViewModel.Instance.SearchCommand.Execute(null);
            await SearchResultsTests.Until(() => ResultsViewModel.Instance.SoundTable.Count(r => r.folder == dir) == 2);
            return (dir, window);
        }

        private static void CleanUp(string dir, Avalonia.Controls.Window window)
        {
            Player.Stop();
            ResultsViewModel.Instance.SelectedSounds = new();
            MainWindowViewModel.Instance.SelectedSounds = new();
            SearchBarViewModel.Instance.SearchWord = "";
            window.Close();
            Directory.Delete(dir, true);
        }

        [AvaloniaFact]
        public async Task Play_pause_skip_retrigger_restore_direction_and_pitch_act_on_the_selected_row()
        {
            var (dir, window) = await Results("zplay");
            var main = MainWindowViewModel.Instance;
            var results = ResultsViewModel.Instance;
            bool direction = InfoStripViewModel.Instance.IsDirection;
            try
            {
                // A row selected without playing (as an import selects its first); play/pause then loads and plays it.
                results.bPreventPlay = true;
                results.DataGrid.SelectedItem = results.SoundTable.Single(r => r.filename == "zplb.wav");
                Dispatcher.UIThread.RunJobs();
                Assert.True(main.bFirstIndex);
                // The keys act while no text box has the focus (a window an earlier test closed may have left it set).
                elvezo.Helper.Utils.HasFocus = false;
                main.PlayPauseCommand.Execute(null);
                await SearchResultsTests.Until(Running);
                Assert.Equal("zplb.wav", main.SelectedSound.filename);
                Assert.Equal(6 * Second, Length());

                // Pause holds the position; play goes on from it.
                await Wait(300);
                main.PlayPauseCommand.Execute(null);
                Assert.False(Running());
                long held = Pos();
                await Wait(200);
                Assert.Equal(held, Pos());
                main.PlayPauseCommand.Execute(null);
                Assert.True(Running());
                await Wait(200);
                Assert.True(Pos() > held);

                // Skip forward and back move the playhead by a step of the sound's rate.
                long before = Pos();
                main.SkipForwardCommand.Execute(null);
                Assert.True(Pos() >= before + 44100);
                before = Pos();
                main.SkipReverseCommand.Execute(null);
                Assert.True(Pos() <= before - 40000);

                // Retrigger starts again from the top; restore with nothing edited does the same.
                main.RetriggerPlaybackCommand.Execute(null);
                Assert.True(Pos() < 10000);
                main.SkipForwardCommand.Execute(null);
                main.SkipForwardCommand.Execute(null);
                main.RestorePlaybackCommand.Execute(null);
                Assert.True(Pos() < 10000);
                Assert.True(Running());

                // Play direction turns the playing sound round, and back.
                main.SkipForwardCommand.Execute(null);
                main.SkipForwardCommand.Execute(null);
                main.PlayDirectionCommand.Execute(null);
                Assert.True(InfoStripViewModel.Instance.IsDirection);
                before = Pos();
                await Wait(300);
                Assert.True(Running());
                Assert.True(Pos() < before);
                main.PlayDirectionCommand.Execute(null);
                Assert.False(InfoStripViewModel.Instance.IsDirection);
                before = Pos();
                await Wait(300);
                Assert.True(Pos() > before);

                // Pitch keys: direction then semitones; 12 down plays the 44.1 kHz file at half its rate, 12 up at twice.
                main.PitchDirectionCommand.Execute("-");
                main.SetPitchCommand.Execute("12");
                Assert.Equal(22050f, Player.Pitch, 0);
                main.PitchDirectionCommand.Execute("+");
                main.SetPitchCommand.Execute("12");
                Assert.Equal(88200f, Player.Pitch, 0);
                main.SetPitchCommand.Execute("0");
                Assert.Equal(44100f, Player.Pitch, 0);
            }
            finally
            {
                InfoStripViewModel.Instance.IsDirection = direction;
                main.SetPitchCommand.Execute("0");
                CleanUp(dir, window);
            }
        }

        [AvaloniaFact]
        public async Task Play_random_sound_selects_a_row_of_the_results_and_plays_it()
        {
            var (dir, window) = await Results("zrandom");
            var main = MainWindowViewModel.Instance;
            var results = ResultsViewModel.Instance;
            try
            {
                // A row chosen and then let go: nothing is selected, nothing plays.
                results.DataGrid.SelectedItem = results.SoundTable[0];
                results.DataGrid.SelectedItem = null;
                Dispatcher.UIThread.RunJobs();
                Assert.Empty(results.SelectedSounds);

                main.PlayRandomSoundCommand.Execute(null);
                await SearchResultsTests.Until(Running);
                var row = Assert.Single(results.SelectedSounds);
                Assert.Same(row, main.SelectedSound);
                Assert.True(Running());
                Assert.Equal((row.filename == "zpla.wav" ? 3 : 6) * Second, Length());
            }
            finally
            {
                CleanUp(dir, window);
            }
        }
    }
}
