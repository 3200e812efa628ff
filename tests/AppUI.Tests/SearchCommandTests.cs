using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Headless.XUnit;
using elvezo.Model.Enum;
using elvezo.Models;
using elvezo.ViewModels;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Tools;

namespace AppUI.Tests
{
    /// <summary>The main window's search commands (menu items and keys of the search bar) on sounds the test puts in the catalogue.</summary>
    public class SearchCommandTests
    {
        private static string[] Rows(string dir) =>
            ResultsViewModel.Instance.SoundTable.Where(s => s.folder == dir).Select(s => s.filename).OrderBy(f => f).ToArray();

        // Runs the search bar's search and waits until the results show the expected rows of the test's folder.
        private static async Task<string[]> Search(string dir, params string[] expected)
        {
            SearchBarViewModel.Instance.SearchCommand.Execute(null);
            await SearchResultsTests.Until(() => Rows(dir).SequenceEqual(expected));
            return Rows(dir);
        }

        [AvaloniaFact]
        public async Task Block_commands_add_disable_enable_bookmark_and_clear_the_search_blocks()
        {
            var main = MainWindowViewModel.Instance;
            var bar = SearchBarViewModel.Instance;
            string dir = await SearchResultsTests.AddSounds(("zsa.wav", "Wooden zsrch slam", "ZSRCH"), ("zsb.wav", "Metal zsrch creak", "ZSRCH"));
            var window = SearchResultsTests.Open("SearchBar");
            var favorites = NodeTreeViewModel.Instance.FavoriteSearches;
            System.IDisposable answer = null;
            try
            {
                bar.SearchWord = "zsrch";
                Assert.Equal(new[] { "zsa.wav", "zsb.wav" }, await Search(dir, "zsa.wav", "zsb.wav"));

                // Add block (its key): a new block opens for editing; the key again commits it and opens the next.
                main.AddSearchBlockCommand.Execute(null);
                Assert.True(bar.IsEditMode);
                bar.CurEditBlock.Word = "Metal";
                main.AddSearchBlockCommand.Execute(null);
                var block = Assert.Single(bar.SearchBlocks);
                Assert.Equal("Metal", block.Word);
                bar.AddNewSearchBlockCommand.Execute("Cancel");
                Assert.False(bar.IsEditMode);
                Assert.Equal(new[] { "zsb.wav" }, await Search(dir, "zsb.wav"));

                // Disable all blocks: the search leaves them out; enable all: they narrow it again.
                main.DisableBlockCommand.Execute(null);
                Assert.True(block.IsDisabled);
                Assert.Equal(new[] { "zsa.wav", "zsb.wav" }, await Search(dir, "zsa.wav", "zsb.wav"));
                main.EnableBlockCommand.Execute(null);
                Assert.False(block.IsDisabled);
                Assert.Equal(new[] { "zsb.wav" }, await Search(dir, "zsb.wav"));

                // Bookmark the search with its blocks: the favourites node and its saved store take it.
                main.AddFavoriteSearchBlockCommand.Execute(null);
                var stored = elvezoOptions.Instance.SearchStoreOption.FavoriteSearchStores.Single(s => s.Value == "zsrch");
                Assert.Equal("Metal", Assert.Single(stored.SearchBlocks).Word);

                // Clear search values, keep blocks (asks first): the block stays, its word goes, here and in the saved options.
                answer = LibraryTreeTests.Answer(true);
                main.ClearSearchValueAndKeepBlocksCommand.Execute(null);
                await SearchResultsTests.Until(() => block.Word == "");
                Assert.Equal("", Assert.Single(bar.SearchBlocks).Word);
                Assert.All(elvezoOptions.Instance.SearchPanelOption.SearchBlocks, b => Assert.Equal("", b.Word));
            }
            finally
            {
                answer?.Dispose();
                foreach (var item in favorites.Children.OfType<elvezo.Models.NodeTree.FavoriteSearchItem>().Where(f => f.Value == "zsrch").ToList())
                {
                    favorites.Children.Remove(item);
                    elvezoOptions.Instance.SearchStoreOption.FavoriteSearchStores.Remove(item.Model);
                }
                bar.IsEditMode = false;
                bar.SearchBlocks.Clear();
                elvezoOptions.Instance.SearchPanelOption.SearchBlocks.Clear();
                bar.SearchWord = "";
                window.Close();
                Directory.Delete(dir, true);
            }
        }

        [AvaloniaFact]
        public async Task Deep_search_finds_a_word_inside_another()
        {
            var main = MainWindowViewModel.Instance;
            var bar = SearchBarViewModel.Instance;
            string dir = await SearchResultsTests.AddSounds(("zdeep.wav", "Thunderzqxboom far", "ZDEEP"), ("zdeep2.wav", "zqxrumble near", "ZDEEP"));
            bool deep = bar.IsDeepCharacterSearch;
            try
            {
                // The full-text search matches words by their start only; deep search matches characters anywhere.
                bar.IsDeepCharacterSearch = false;
                bar.SearchWord = "zqx";
                Assert.Equal(new[] { "zdeep2.wav" }, await Search(dir, "zdeep2.wav"));
                main.EnableDeepSearchCommand.Execute(null);
                Assert.True(elvezoOptions.Instance.SearchPanelOption.IsDeepSearch);
                Assert.Equal(new[] { "zdeep.wav", "zdeep2.wav" }, await Search(dir, "zdeep.wav", "zdeep2.wav"));
                main.EnableDeepSearchCommand.Execute(null);
                Assert.False(elvezoOptions.Instance.SearchPanelOption.IsDeepSearch);
                Assert.Equal(new[] { "zdeep2.wav" }, await Search(dir, "zdeep2.wav"));
            }
            finally
            {
                bar.IsDeepCharacterSearch = deep;
                bar.SearchWord = "";
                Directory.Delete(dir, true);
            }
        }

        [AvaloniaFact]
        public async Task Thesaurus_entry_widens_its_own_word_of_the_search_not_a_longer_word_holding_it()
        {
            var bar = SearchBarViewModel.Instance;
            bool thesaurus = bar.IsThesaurus;
            var entry = new elvezo.ViewModels.Options.ThesaurusViewModel(new elvezo.Model.Thesaurus { Root = "zqxcar", syn1 = "zqxauto", IsSelected = true });
            string dir = await SearchResultsTests.AddSounds(("zthb.wav", "Bzqxcar zqxauto", "ZTHES"), ("zthc.wav", "zqxauto alone", "ZTHES"));
            try
            {
                // "zqxcar" takes its synonym as a pill; "bzqxcar", which holds it, stays a word of its own.
                bar.InternalThesaurus.Add(entry);
                bar.IsThesaurus = true;
                bar.SearchWord = "bzqxcar zqxcar";
                Assert.Single(bar.SearchBlocks, b => b.Type == PeekItemType.Thesaurus);
                Assert.Equal(new[] { "zthb.wav" }, await Search(dir, "zthb.wav"));
            }
            finally
            {
                bar.InternalThesaurus.Remove(entry);
                bar.IsThesaurus = thesaurus;
                bar.SearchWord = "";
                Directory.Delete(dir, true);
            }
        }

        [AvaloniaFact]
        public void Thesaurus_command_shows_and_takes_away_the_pills_of_a_thesaurus_entry()
        {
            var main = MainWindowViewModel.Instance;
            var bar = SearchBarViewModel.Instance;
            bool thesaurus = bar.IsThesaurus;
            var users = elvezoOptions.Instance.ThesaurusOption.UserList;
            var entry = new elvezo.Model.Thesaurus { Id = 990001, Root = "zqxrumble", syn1 = "zqxgrowl" };
            try
            {
                // Thesaurus on: a word of a user entry shows the entry as a pill; off: the pill goes and the option is saved off.
                users.Add(entry);
                bar.InitUserThesaurus();
                bar.IsThesaurus = false;
                main.EnableThesaurusCommand.Execute(null);
                Assert.True(elvezoOptions.Instance.SearchPanelOption.IsThesaurus);
                bar.SearchWord = "zqxrumble";
                var pill = Assert.Single(bar.SearchBlocks, b => b.Type == PeekItemType.Thesaurus);
                Assert.Contains("zqxgrowl", pill.Field);
                main.EnableThesaurusCommand.Execute(null);
                Assert.False(elvezoOptions.Instance.SearchPanelOption.IsThesaurus);
                Assert.DoesNotContain(bar.SearchBlocks, b => b.Type == PeekItemType.Thesaurus);
            }
            finally
            {
                users.Remove(entry);
                bar.InitUserThesaurus();
                bar.IsThesaurus = thesaurus;
                bar.SearchWord = "";
            }
        }
    }
}
