using System;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using elvezo.MenuBinding;
using elvezo.Model.Enum;
using elvezo.Models;
using elvezo.ViewModels;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Tools;

namespace AppUI.Tests
{
    /// <summary>The main window view model's commands, the ones the main menu and its keys are bound to.</summary>
    public class MainCommandTests
    {
        private static void RunUntil(Func<bool> done, int ms = 15000)
        {
            var end = DateTime.Now.AddMilliseconds(ms);
            while (!done() && DateTime.Now < end)
            {
                Dispatcher.UIThread.RunJobs();
                System.Threading.Thread.Sleep(10);
            }
            Dispatcher.UIThread.RunJobs();
        }

        private static string[] Ids() => MainLayoutTests.Dockables(MainWindowViewModel.Instance.Layout).Select(d => d.Id).ToArray();

        // A 16-bit mono PCM WAV of a second of a tone.
        private static string WriteWav(string dir, string name, int rate = 22050)
        {
            string path = Path.Combine(dir, name);
            using var w = new BinaryWriter(File.Create(path));
            w.Write("RIFF"u8.ToArray()); w.Write(36 + rate * 2); w.Write("WAVE"u8.ToArray());
            w.Write("fmt "u8.ToArray()); w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
            w.Write("data"u8.ToArray()); w.Write(rate * 2);
            for (int i = 0; i < rate; i++) w.Write((short)(Math.Sin(i * 0.1) * 6000));
            return path;
        }

        [AvaloniaFact]
        public void Layout_commands_reset_the_layout_add_a_results_list_and_show_other_tools()
        {
            var vm = MainWindowViewModel.Instance;
            var (window, _) = MainLayoutTests.ShowMainView();
            try
            {
                // View > Window Layouts > 1 puts back what was taken out of the layout.
                vm.ShowHideLeftSidebarCommand.Execute(false);
                Assert.DoesNotContain("NodeTree", Ids());
                MainMenuService.Instance.ViewPanel_ResetLayout_Layout1.Command.Execute(null);
                Assert.Contains("NodeTree", Ids());
                Assert.Equal(1, elvezoOptions.Instance.MainOption.LayoutIndex);

                // A new results list is a new results document beside the first.
                int results = Ids().Count(id => id?.StartsWith("Results") == true);
                vm.NewResultsListCommand.Execute(null);
                Assert.Equal(results + 1, Ids().Count(id => id?.StartsWith("Results") == true));

                // View > Generator and View > Markers show their tools in the right sidebar.
                var details = elvezo.ViewModels.elvezoFactory.Instance.DetailsDock;
                vm.ShowHideGeneratorCommand.Execute(null);
                Assert.Equal("Generator", details.ActiveDockable.Id);
                vm.ShowHideMarkerCommand.Execute(null);
                Assert.Equal("Marker", details.ActiveDockable.Id);
                vm.ShowHideDetailsCommand.Execute(null);
                Assert.Equal("Details", details.ActiveDockable.Id);
            }
            finally
            {
                MainMenuService.Instance.ViewPanel_ResetLayout_Layout1.Command.Execute(null);
                window.Close();
            }
        }

        [AvaloniaFact]
        public void Silent_delete_file_deletes_the_selected_files_at_once_and_takes_their_rows_out()
        {
            var vm = MainWindowViewModel.Instance;
            var results = ResultsViewModel.Instance;
            string dir = Path.Combine(Path.GetTempPath(), "appui-commands-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // The results list as the app shows it: the view locator builds its view.
            var view = new elvezo.ViewLocator().Build(results);
            view.DataContext = results;
            var window = new Window { Width = 1000, Height = 700, Content = view };
            window.Show();
            Dispatcher.UIThread.RunJobs();
            try
            {
                var rows = new[] { "a.wav", "b.wav", "c.wav" }.Select((n, i) =>
                    new SoundViewModel { id = 990001 + i, folder = dir, filename = Path.GetFileName(WriteWav(dir, n)), sample_rate = 22050, channels = 1 }).ToList();
                foreach (var r in rows) results.SoundTable.Add(r);

                // The results list is the focused tab, as the app sets it.
                vm.TabState = TabStateEnum.TAB_RESULTS;

                results.SelectedSounds = rows.Take(2).ToList();
                // The silent variant (its key) deletes the selected files at once and takes their rows out; the others stay.
                vm.DeleteFileSilentlyCommand.Execute(null);
                RunUntil(() => !File.Exists(Path.Combine(dir, "b.wav")));
                Assert.False(File.Exists(Path.Combine(dir, "a.wav")));
                Assert.True(File.Exists(Path.Combine(dir, "c.wav")));
                Assert.DoesNotContain(rows[0], results.SoundTable);
                Assert.Contains(rows[2], results.SoundTable);
            }
            finally
            {
                foreach (var r in results.SoundTable.Where(r => r.folder == dir).ToList()) results.SoundTable.Remove(r);
                results.SelectedSounds = new();
                window.Close();
                Directory.Delete(dir, true);
            }
        }

        /// <summary>
        /// The system's opener as a script in the folder, first on the PATH, that records what it was handed (no browser
        /// starts); the file it writes to. The caller puts the PATH back.
        /// </summary>
        internal static string RecordingOpener(string dir)
        {
            string record = Path.Combine(dir, "opened.txt");
            string opener = Path.Combine(dir, "xdg-open");
            File.WriteAllText(opener, "#!/bin/sh\necho \"$1\" >> \"" + record + "\"\n");
            File.SetUnixFileMode(opener, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            Environment.SetEnvironmentVariable("PATH", dir + ":" + Environment.GetEnvironmentVariable("PATH"));
            return record;
        }

        [AvaloniaFact]
        public void Help_and_news_commands_hand_the_vendor_addresses_to_the_system_and_survive_no_network()
        {
            var vm = MainWindowViewModel.Instance;
            string dir = Path.Combine(Path.GetTempPath(), "appui-open-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string path = Environment.GetEnvironmentVariable("PATH");
            string check = Environment.GetEnvironmentVariable("ELVEZO_INTERNET_CHECK_URL");
            try
            {
                string record = RecordingOpener(dir);

                vm.CheckForUpdateCommand.Execute(null);
                vm.GotoKnowledgeBaseCommand.Execute(null);
                vm.OpenOnlineUserManualCommand.Execute(null);
                vm.OpenOnlineGetSupportCommand.Execute(null);
                vm.BuyNowCommand.Execute(null);
                vm.NavigateCommand.Execute("https://vendor.example/news/1");
                RunUntil(() => File.Exists(record) && File.ReadAllLines(record).Length == 6);
                var opened = File.ReadAllLines(record);
                Assert.Equal(6, opened.Length);
                Assert.Contains("https://vendor.example/latest-builds/", opened);
                Assert.Contains("https://vendor.example/my-account/get-support/", opened);
                Assert.Contains("https://vendor.example/news/1", opened);
                Assert.False(vm.IsVisibleAboutPanel);

                // No opener at all: the command logs the failure and carries on.
                Environment.SetEnvironmentVariable("PATH", dir + "/none");
                vm.CheckForUpdateCommand.Execute(null);

                // The news feed can't be had (the connection check goes to a closed loopback port): the panel says so.
                Environment.SetEnvironmentVariable("ELVEZO_INTERNET_CHECK_URL", "http://127.0.0.1:9/");
                vm.ShowConnectError = false;
                vm.DownloadRSSFeed();
                RunUntil(() => vm.ShowConnectError);
                Assert.True(vm.ShowConnectError);
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
                Environment.SetEnvironmentVariable("ELVEZO_INTERNET_CHECK_URL", check);
                Directory.Delete(dir, true);
            }
        }

        [AvaloniaFact]
        public void A_link_handed_on_by_a_second_copy_is_taken_up_once_by_the_running_copy()
        {
            // The second copy writes its elvezo:// argument here and exits (Program.Main).
            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "elvezo", "pse_url_callback.tmp");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, "elvezo://prosoundeffects/login/pse_api_test/");

            MainWindowViewModel.Instance.CheckPSEUrl("");
            RunUntil(() => !File.Exists(file));

            Assert.False(File.Exists(file));
        }
    }
}
