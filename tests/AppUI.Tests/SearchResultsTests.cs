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
using elvezo;
using elvezo.Database.Domain.Entities;
using elvezo.ViewModels;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Tools;
using FluentAvalonia.UI.Controls;

namespace AppUI.Tests
{
    /// <summary>
    /// The search bar, the results, the details and the metadata panel on sounds the test puts in the app's own catalogue
    /// (WAV files it writes in a temp folder).
    /// </summary>
    public class SearchResultsTests
    {
        // A 16-bit mono PCM WAV of the given length.
        internal static void WriteWav(string path, double seconds, int rate = 44100)
        {
            int n = (int)(rate * seconds);
            using var w = new BinaryWriter(File.Create(path));
            w.Write("RIFF"u8.ToArray()); w.Write(36 + n * 2); w.Write("WAVE"u8.ToArray());
            w.Write("fmt "u8.ToArray()); w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
            w.Write("data"u8.ToArray()); w.Write(n * 2);
            for (int i = 0; i < n; i++) w.Write((short)(Math.Sin(i * 0.05) * 8000));
        }

        /// <summary>Writes the WAVs and adds their rows to the app's catalogue; gives the folder.</summary>
        internal static async Task<string> AddSounds(params (string file, string description, string category)[] sounds)
        {
            string dir = Path.Combine(Path.GetTempPath(), "appui-search-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var db = ((App)Avalonia.Application.Current).GetDBProvider();
            db.BeginTransaction();
            foreach (var (file, description, category) in sounds)
            {
                string path = Path.Combine(dir, file);
                WriteWav(path, 1.0);
                await db.AddSound(new Sound
                {
                    folder = dir, filename = file, path = path, description = description, category = category,
                    sample_rate = 44100, bit_depth = 16, channels = 1, length = 1.0
                });
            }
            db.CommitTransaction();
            return dir;
        }

        internal static async Task Until(Func<bool> done, int ms = 10000)
        {
            for (int i = 0; i < ms / 10 && !done(); i++)
            {
                Dispatcher.UIThread.RunJobs();
                await Task.Delay(10);
            }
            Dispatcher.UIThread.RunJobs();
        }

        private static string[] Rows() => ResultsViewModel.Instance.SoundTable.Select(s => s.filename).OrderBy(f => f).ToArray();

        // Runs the search bar's search and waits until the results show the expected rows.
        private static async Task<string[]> Search(params string[] expected)
        {
            SearchBarViewModel.Instance.SearchCommand.Execute(null);
            await Until(() => Rows().SequenceEqual(expected));
            return Rows();
        }

        // Opens a tool of the main layout in a window, as Dock shows it (its view hands the view model its focus actions).
        internal static Window Open(string id)
        {
            var vm = MainLayoutTests.Dockables(elvezo.ViewModels.MainWindowViewModel.Instance.Layout).Single(d => d.Id == id);
            var view = new ViewLocator().Build(vm);
            view.DataContext = vm;
            var window = new Window { Width = 1200, Height = 700, Content = view };
            window.Show();
            Dispatcher.UIThread.RunJobs();
            return window;
        }

        [AvaloniaFact]
        public async Task Search_bar_text_blocks_exclude_history_and_clear_fill_the_results()
        {
            var bar = SearchBarViewModel.Instance;
            string dir = await AddSounds(("qslam.wav", "Wooden door slam", "QDOORS"), ("qcreak.wav", "Metal door creak", "QDOORS"),
                ("qbark.wav", "Dog barking loud", "QANIMALS"));
            IDisposable dialogs = null;
            var window = Open("SearchBar");
            try
            {
                // The search word looks in the checked fields.
                bar.SearchWord = "qdoors";
                Assert.Equal(new[] { "qcreak.wav", "qslam.wav" }, await Search("qcreak.wav", "qslam.wav"));

                // A text block (field, condition, word) made as the bar's "+" and Enter make it narrows the search.
                bar.AddNewSearchBlockCommand.Execute("New");
                Assert.True(bar.IsEditMode);
                bar.CurEditBlock.Field = "description";
                bar.CurEditBlock.Condition = "starts with";
                bar.CurEditBlock.Word = "Metal";
                bar.AddNewSearchBlockCommand.Execute("Add");
                var block = Assert.Single(bar.SearchBlocks);
                Assert.Equal(new[] { "qcreak.wav" }, await Search("qcreak.wav"));

                // A switched-off block is left out of the search.
                block.ShowHideCommand.Execute(null);
                Assert.Equal(new[] { "qcreak.wav", "qslam.wav" }, await Search("qcreak.wav", "qslam.wav"));
                block.ShowHideCommand.Execute(null);

                // Another word; the history button goes back to the rows of the search before.
                bar.SearchWord = "barking";
                bar.SearchBlocks.Clear();
                Assert.Equal(new[] { "qbark.wav" }, await Search("qbark.wav"));
                bar.SearchHistoryCommand.Execute(null);
                await Until(() => Rows().SequenceEqual(new[] { "qcreak.wav", "qslam.wav" }));
                Assert.Equal(new[] { "qcreak.wav", "qslam.wav" }, Rows());

                // Clear asks first; on Yes every block goes, from the bar and from the saved options.
                bar.SearchBlocks.Add(block);
                dialogs = Control.LoadedEvent.AddClassHandler<ContentDialog>((dialog, _) =>
                {
                    var yes = dialog.GetVisualDescendants().OfType<Button>().Single(b => b.Name == "PrimaryButton");
                    yes.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                });
                bar.ClearSearchBlockCommand.Execute(null);
                await Until(() => bar.SearchBlocks.Count == 0);
                Assert.Empty(bar.SearchBlocks);
                Assert.Empty(elvezo.Models.elvezoOptions.Instance.SearchPanelOption.SearchBlocks);

                // An empty search with no blocks lists the whole catalogue.
                bar.SearchWord = "";
                var all = (await ((App)Avalonia.Application.Current).GetDBProvider().OnGetAllRecords()).Select(s => s.filename).OrderBy(f => f).ToArray();
                Assert.Equal(all, await Search(all));
            }
            finally
            {
                dialogs?.Dispose();
                window.Close();
                bar.SearchBlocks.Clear();
                elvezo.Models.elvezoOptions.Instance.SearchPanelOption.SearchBlocks.Clear();
                bar.SearchWord = "";
                Directory.Delete(dir, true);
            }
        }
        [AvaloniaFact]
        public async Task Recent_search_clicked_after_the_back_button_lists_its_own_sounds()
        {
            var bar = SearchBarViewModel.Instance;
            var tree = NodeTreeViewModel.Instance;
            string dir = await AddSounds(("door_slam.wav", "Zrdoor slam", "ZRECENT"), ("door_creak.wav", "Zrdoor creak", "ZRECENT"),
                ("glass_break.wav", "Zrglass break", "ZRECENT"), ("rain_heavy.wav", "Zrrain heavy", "ZRECENT"), ("wind_gust.wav", "Zrwind gust", "ZRECENT"));
            string[] Shown() => ResultsViewModel.Instance.SoundTable.Where(s => s.folder == dir).Select(s => s.filename).OrderBy(f => f).ToArray();
            // Each sound is listed on its own row (the rows added here are not split files).
            var general = elvezo.Models.elvezoOptions.Instance.GeneralOption;
            bool split = general.IsDisableSplitPlayback;
            general.IsDisableSplitPlayback = true;
            var (window, main) = MainLayoutTests.ShowMainView();
            try
            {
                // Three searches typed in the search box, each run with Enter.
                var box = main.GetVisualDescendants().OfType<Control>().Single(c => c.Name == "txtSearchBox");
                foreach (var (word, expected) in new[] { ("zrdoor", new[] { "door_creak.wav", "door_slam.wav" }), ("zrglass", new[] { "glass_break.wav" }), ("zrrain", new[] { "rain_heavy.wav" }) })
                {
                    bar.SearchWord = "";
                    box.Focus();
                    window.KeyTextInput(word);
                    window.KeyPressQwerty(Avalonia.Input.PhysicalKey.Enter, Avalonia.Input.RawInputModifiers.None);
                    await Until(() => Shown().SequenceEqual(expected) && tree.RecentSearches.Children.FirstOrDefault()?.Title == word);
                    Assert.Equal(expected, Shown());
                }

                // The search bar's Back button lists the search before.
                var back = main.GetVisualDescendants().OfType<Button>().Single(b => b.Command == bar.SearchHistoryCommand && b.IsEffectivelyVisible);
                TreeCellTests.Click(window, back);
                await Until(() => Shown().SequenceEqual(new[] { "glass_break.wav" }));
                Assert.Equal(new[] { "glass_break.wav" }, Shown());

                // The first search clicked in the tree's Recent Searches lists its sounds again.
                tree.RecentSearches.Expand();
                var recent = tree.RecentSearches.Children.Single(c => c.Title == "zrdoor");
                TreeCellTests.Click(window, TreeCellTests.Cell(main, recent).GetVisualDescendants().OfType<TextBlock>().First(t => t.Text == "zrdoor"));
                await Until(() => Shown().SequenceEqual(new[] { "door_creak.wav", "door_slam.wav" }));
                Assert.Equal("zrdoor", bar.SearchWord);
                Assert.Equal(new[] { "door_creak.wav", "door_slam.wav" }, Shown());
            }
            finally
            {
                window.Close();
                tree.RecentSearches.Children.Clear();
                elvezo.Models.elvezoOptions.Instance.SearchStoreOption.RecentSearchStores.Clear();
                bar.SearchWord = "";
                general.IsDisableSplitPlayback = split;
                Directory.Delete(dir, true);
            }
        }

        [AvaloniaFact]
        public async Task Search_box_lists_the_matches_of_both_sound_stores_on_an_empty_catalogue_and_a_store_row_lists_its_own_once()
        {
            // An empty catalogue.
            using var catalogue = new LibraryTreeTests.TreeCatalogue();
            // The stores' stand-in with one matching sound in the PSE catalogue and two in the SES one; both stores were signed
            // in on an earlier run of the app.
            await using var signedIn = await SignedInStores.Start(@"{""libraries"": [{""library"": {""id"": ""L1"", ""name"": ""Doors"", ""totalSounds"": 1, ""childLibraries"": []}}],
                ""sounds"": [{""id"": ""p1"", ""libraryId"": ""L1"", ""library"": ""Doors"", ""filename"": ""zibble_door.wav"", ""category"": ""Doors""}]}",
                @"{""libraries"": [{""library"": {""id"": ""S1"", ""name"": ""Weather"", ""publisherName"": ""SES"", ""totalSounds"": 2, ""childLibraries"": []}}],
                ""sounds"": [{""id"": ""r1"", ""libraryId"": ""S1"", ""filename"": ""zibble_rain.wav"", ""soundFiles"": []}, {""id"": ""r2"", ""libraryId"": ""S1"", ""filename"": ""zibble_wind.wav"", ""soundFiles"": []}]}");
            var (tree, bar, window, main) = (NodeTreeViewModel.Instance, SearchBarViewModel.Instance, signedIn.Window, signedIn.Main);
            try
            {
                // The icon of each store's row signs it in again from its saved key.
                foreach (elvezo.Models.NodeTree.StoreItem store in new elvezo.Models.NodeTree.StoreItem[] { tree.PSELibrary, tree.SESLibrary })
                    TreeCellTests.Click(window, TreeCellTests.ButtonOf(TreeCellTests.Cell(main, store), store.EnableDisableCommand));
                await Until(() => tree.PSELibrary.Children.Count == 1 && tree.SESLibrary.Children.Count == 1);
                Assert.Equal(("Doors", "Weather"), (tree.PSELibrary.Children[0].Title, tree.SESLibrary.Children[0].Title));

                // The word typed in the search box and Enter: every match of both stores.
                bar.SearchWord = "";
                main.GetVisualDescendants().OfType<Control>().Single(c => c.Name == "txtSearchBox").Focus();
                window.KeyTextInput("zibble");
                window.KeyPressQwerty(Avalonia.Input.PhysicalKey.Enter, Avalonia.Input.RawInputModifiers.None);
                string[] Shown() => ResultsViewModel.Instance.SoundTable.Select(s => s.filename).OrderBy(f => f).ToArray();
                var expected = new[] { "zibble_door.wav", "zibble_rain.wav", "zibble_wind.wav" };
                await Until(() => Shown().SequenceEqual(expected));
                Assert.Equal(expected, Shown());

                // A click on the SES row lists that store's matches alone, each once.
                TreeCellTests.Click(window, TreeCellTests.Cell(main, tree.SESLibrary).GetVisualDescendants().OfType<TextBlock>().First(t => t.Text == tree.SESLibrary.Title));
                var ses = new[] { "zibble_rain.wav", "zibble_wind.wav" };
                await Until(() => Shown().SequenceEqual(ses));
                Assert.Equal(ses, Shown());
            }
            finally
            {
                bar.SearchWord = "";
            }
        }

        [AvaloniaFact]
        public async Task SES_store_signed_out_from_its_row_keeps_no_saved_key_to_sign_in_with_again()
        {
            await using var signedIn = await SignedInStores.Start(null,
                @"{""libraries"": [{""library"": {""id"": ""S1"", ""name"": ""Weather"", ""publisherName"": ""SES"", ""totalSounds"": 0, ""childLibraries"": []}}], ""sounds"": []}");
            var (ses, window, main) = (NodeTreeViewModel.Instance.SESLibrary, signedIn.Window, signedIn.Main);

            // The row's icon signs the store in from its saved key; pressed again, it signs out.
            TreeCellTests.Click(window, TreeCellTests.ButtonOf(TreeCellTests.Cell(main, ses), ses.EnableDisableCommand));
            await Until(() => ses.IsIdentify && ses.Children.Count == 1);
            TreeCellTests.Click(window, TreeCellTests.ButtonOf(TreeCellTests.Cell(main, ses), ses.EnableDisableCommand));
            await Until(() => !ses.IsIdentify);
            Assert.Equal("", elvezo.Models.elvezoOptions.Instance.StoreOption.SES_USER_API);
        }

        [AvaloniaFact]
        public async Task SES_store_whose_library_list_is_no_list_leaves_its_getting_libraries_title()
        {
            await using var signedIn = await SignedInStores.Start(null, @"{""libraries"": {""error"": ""busy""}, ""sounds"": []}");
            var (ses, window, main) = (NodeTreeViewModel.Instance.SESLibrary, signedIn.Window, signedIn.Main);

            TreeCellTests.Click(window, TreeCellTests.ButtonOf(TreeCellTests.Cell(main, ses), ses.EnableDisableCommand));
            await Until(() => ses.IsIdentify && ses.ProcessingTitle != "Getting Libraries...");
            Assert.Equal("World Class SFX from Award-Winning Artists", ses.ProcessingTitle);
            Assert.Empty(ses.Children);
        }

        /// <summary>
        /// The stores' stand-in serving the given PSE (if any) and SES catalogues, a licensed user whose licence opens both
        /// stores (the app's own checks read it) and those stores' keys saved in the options, as signing in saves them; the main
        /// view shown with the tree's Stores section, as the licensed app's edition set-up lists it. Disposing puts all back.
        /// </summary>
        internal sealed class SignedInStores : IAsyncDisposable
        {
            private readonly string _served = Directory.CreateTempSubdirectory("appui-stores-").FullName;
            private CloudServer.CloudServer _server;
            private string _oldUrl;
            private LicenseViewModel _licence;
            private List<elvezo.Model.Interface.IChildItemBase> _shown;
            private bool _stores;
            private List<elvezo.Models.Options.SnapshotOption> _layout;
            public Window Window { get; private set; }
            public elvezo.Views.MainView Main { get; private set; }

            internal static async Task<SignedInStores> Start(string pseJson, string sesJson)
            {
                var s = new SignedInStores();
                var tree = NodeTreeViewModel.Instance;
                Directory.CreateDirectory(Path.Combine(s._served, "stores"));
                if (pseJson != null)
                    File.WriteAllText(Path.Combine(s._served, "stores", "pse.json"), pseJson);
                File.WriteAllText(Path.Combine(s._served, "stores", "ses.json"), sesJson);
                s._server = await CloudServer.CloudServer.StartAsync(s._served);
                s._oldUrl = Environment.GetEnvironmentVariable("ELVEZO_CLOUD_SERVER_URL");
                Environment.SetEnvironmentVariable("ELVEZO_CLOUD_SERVER_URL", s._server.BaseUrl);
                var licences = LicenseWindowViewModel.Instance;
                s._licence = licences.ActivatedLicense;
                licences.ActivatedLicense = new LicenseViewModel(new elvezo.License.License { UserID = "1", SubscriptionEnd = DateTime.Now.AddYears(1) });
                string sesToken = Newtonsoft.Json.Linq.JObject.Parse(await elvezo.CPM.CPManager.LoginSES("user", "password", "Y2xpZW50OnNlY3JldA=="))["access_token"].ToString();
                var saved = elvezo.Models.elvezoOptions.Instance.StoreOption;
                if (pseJson != null)
                    saved.PSE_USER_API = elvezo.Helper.Encryption.Encrypt("pse_api_key", licences.LoginId, false);
                saved.SES_USER_API = elvezo.Helper.Encryption.Encrypt(sesToken, licences.LoginId, false);
                (s._shown, s._stores, s._layout) = (tree.CommonTreeViewModel.Items.ToList(), tree.IsStores, elvezo.Models.elvezoOptions.Instance.NodeTreeSnapshotOption.Snapshot0);
                (s.Window, s.Main) = MainLayoutTests.ShowMainView();
                tree.UpdateVersion(MainWindowViewModel.Instance.Version);
                var sections = s.Main.GetVisualDescendants().OfType<elvezo.Views.Tools.NodeTreeView>().First();
                TreeCellTests.Click(s.Window, sections.GetVisualDescendants().OfType<Button>().Single(b => b.Name == "btnStore"));
                tree.Stores.Expand();
                return s;
            }

            public async ValueTask DisposeAsync()
            {
                var tree = NodeTreeViewModel.Instance;
                Window.Close();
                tree.IsStores = _stores;
                elvezo.Models.elvezoOptions.Instance.NodeTreeSnapshotOption.Snapshot0 = _layout;
                tree.CommonTreeViewModel.Clear();
                foreach (var root in _shown)
                    tree.CommonTreeViewModel.Add(root);
                tree.Stores.Children.Remove(tree.SESLibrary);
                tree.SESLibrary.Children.Clear();
                tree.SESLibrary.ClearStatus();
                tree.PSELibrary.Children.Clear();
                tree.PSELibrary.ClearStatus();
                var saved = elvezo.Models.elvezoOptions.Instance.StoreOption;
                saved.PSE_USER_API = saved.SES_USER_API = "";
                LicenseWindowViewModel.Instance.ActivatedLicense = _licence;
                Environment.SetEnvironmentVariable("ELVEZO_CLOUD_SERVER_URL", _oldUrl);
                await _server.DisposeAsync();
                Directory.Delete(_served, true);
            }
        }

        [AvaloniaFact]
        public async Task Details_edit_of_a_sound_reaches_the_catalogue_and_the_file()
        {
            var results = ResultsViewModel.Instance;
            var details = DetailsViewModel.Instance;
            string dir = await AddSounds(("zdet1.wav", "Zdet first", "ZDET"), ("zdet2.wav", "Zdet second", "ZDET"));
            // The columns the results grid takes from the saved header options (its view hands them in when it loads).
            var columns = results.FieldItems;
            results.FieldItems = new(elvezo.Models.elvezoOptions.Instance.ResultListHeaderOption.HeaderOptions.Select(o => new ResultsListHeaderOptionViewModel(o)));
            try
            {
                SearchBarViewModel.Instance.SearchWord = "zdet";
                await Search("zdet1.wav", "zdet2.wav");
                var rows = results.SoundTable.OrderBy(s => s.filename).ToList();

                // The grid's edit of a details row: begin, new value, Enter.
                void Edit(string field, string value)
                {
                    var detail = details.DetailsItem.Single(d => d.field == field);
                    var gridRow = new DataGridRow { DataContext = detail };
                    details.DataGridBeginningEditCommand.Execute(new DataGridBeginningEditEventArgs(null, gridRow, null));
                    detail.value = value;
                    details.DataGridCellEditEndedCommand.Execute(new BHDataGridCellEditEndedEventArgs(null, gridRow, DataGridEditAction.Commit, true));
                }
                // The catalogue read on a connection of its own (as the tree tests read theirs), not on the app's, which the
                // edit's own work uses from the task pool meanwhile.
                string Description(string file)
                {
                    using var conn = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={elvezo.Models.elvezoOptions.Instance.MainOption.LastDBItem.ConnectionString};Pooling=False;Mode=ReadOnly");
                    conn.Open();
                    using var cmd = conn.CreateCommand();
                    cmd.CommandText = "SELECT description FROM sound WHERE filename = $file";
                    cmd.Parameters.AddWithValue("$file", file);
                    return cmd.ExecuteScalar() as string;
                }

                // One sound: the catalogue and the file's tags take the new description.
                results.SelectedSounds = rows.Take(1).ToList();
                results.FillDetailsPanel(rows[0], false);
                Edit("description", "Zdet door knock");
                await Until(() => Description("zdet1.wav") == "Zdet door knock", 10000);
                Assert.Equal("Zdet door knock", Description("zdet1.wav"));
                Assert.Equal("Zdet second", Description("zdet2.wav"));
                // The file's tags are written chunk by chunk, the bext chunk last, each through a temp copy that then
                // replaces the file: a read in between finds no file.
                string path = Path.Combine(dir, "zdet1.wav");
                string Bext()
                {
                    try
                    {
                        var text = System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(path));
                        int at = text.IndexOf("bext", StringComparison.Ordinal) + 8;
                        return at < 8 ? "" : text.Substring(at, Math.Min(256, text.Length - at)).TrimEnd('\0');
                    }
                    catch (IOException) { return ""; }
                }
                await Until(() => Bext() == "Zdet door knock", 10000);
                Assert.Equal("Zdet door knock", Bext());
            }
            finally
            {
                results.SelectedSounds = new();
                SearchBarViewModel.Instance.SearchWord = "";
                results.FieldItems = columns;
                Directory.Delete(dir, true);
            }
        }
    }
}
