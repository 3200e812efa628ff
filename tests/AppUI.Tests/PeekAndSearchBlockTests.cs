/*
 * Tests that drive the peek tree panel and the search bar through their buttons, menus and
 * commands, then check the catalogue, the stored collection files or what the user was told. Work
 * that finishes later is polled with LibraryTreeTests.Until, and confirmation prompts are answered
 * with LibraryTreeTests.Answer(yes: true). Process-wide hooks, such as the input dialog delegate
 * and an environment variable, are replaced inside a try and put back in finally. Catalogue tests
 * hold a disposable edition and a LibraryTreeTests.TreeCatalogue for their whole scope.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using elvezo.Database.Domain.Entities;
using elvezo.FileImport;
using elvezo.Helper;
using elvezo.Model.Enum;
using elvezo.Models.NodeTree;
using elvezo.Services;
using elvezo.ViewModels;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Tools;
using elvezo.Views.Tools;
using FluentAvalonia.UI.Controls;
using static AppUI.Tests.TreeCellTests;

namespace AppUI.Tests
{
    /// <summary>The peek panel's nodes and the search bar's filter blocks, run from their own controls and commands.</summary>
    public class PeekAndSearchBlockTests
    {
        [AvaloniaFact]
        public void CloudPacks_node_menu_asks_for_an_activation_code_and_sends_an_SES_code_to_the_shop()
        {
            var peek = new PeekTreeViewModel();
            var window = new Window { Width = 500, Height = 700, Content = new PeekTreeView { DataContext = peek } };
            window.Show();
            Dispatcher.UIThread.RunJobs();
            // Both the dialog hook and the server URL variable are saved, so finally can restore
            // them for the tests that run afterwards.
            var (input, url) = (Utils.OnInputDialog, Environment.GetEnvironmentVariable("ELVEZO_CLOUD_SERVER_URL"));
            var said = new List<string>();
            string asked = null;
            try
            {
                // The panel's CloudPacks button shows the CloudPacks node; its cell's menu holds "Activate Code".
                Click(window, window.GetVisualDescendants().OfType<Button>().Single(b => b.Name == "btnCloudPack"));
                Control cell = null;
                // The cell shows up only once the button's click has been handled, so the test
                // polls for a presenter child whose DataContext is the CloudPacks node.
                LibraryTreeTests.Until(() => (cell = window.GetVisualDescendants().OfType<ContentPresenter>()
                    .Select(p => p.Child).FirstOrDefault(c => c != null && c.DataContext == peek.CloudPacks)) != null);
                // The right click opens the cell's context flyout; the wait below ensures the menu
                // is open before its items are read.
                Click(window, cell, MouseButton.Right);
                var menu = (MenuFlyout)cell.ContextFlyout;
                LibraryTreeTests.Until(() => menu.IsOpen);

                // The code goes to the shop (none is reachable here): the shop's empty answer is logged and the
                // user is told the code was not taken.
                Environment.SetEnvironmentVariable("ELVEZO_CLOUD_SERVER_URL", null);
                // The replacement dialog records the title and message it was called with and
                // answers with a fixed code that begins with "SES:", so no real prompt appears.
                Utils.OnInputDialog = (title, message, _, _, _) => { asked = title + " " + message; return Task.FromResult("SES:ABCD-1234"); };
                // While this scope is open, messages shown to the user are collected into said.
                using (LibraryTreeTests.Hear(said))
                {
                    // The menu item's Click is raised directly as a routed event instead of
                    // through a pointer.
                    menu.Items.OfType<MenuFlyoutItem>().Single(i => i.Text == "Activate Code").RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
                    LibraryTreeTests.Until(() => said.Count > 0);
                }
                Assert.Equal("CloudPack Activation Enter CPM Activation Code", asked);
                // Assert.Single also checks that exactly one message was shown.
                Assert.Equal("CloudPack Activation: Wrong Code or Format! Please enter the correct code and try again.", Assert.Single(said));
                Assert.Contains("Activate CloudPacks Error", File.ReadAllText(Utils.GetLogFilePath()));
                Assert.Empty(peek.CloudPacks.Children);
            }
            finally
            {
                Utils.OnInputDialog = input;
                Environment.SetEnvironmentVariable("ELVEZO_CLOUD_SERVER_URL", url);
                window.Close();
            }
        }

        [AvaloniaFact]
        public async Task A_blocks_icon_switches_it_out_of_the_search_and_back_in()
        {
            // The bar is the shared instance, so its blocks and word are cleared in finally.
            var bar = SearchBarViewModel.Instance;
            string dir = await SearchResultsTests.AddSounds(("zpa.wav", "Wooden zpeek slam", "ZPEEK"), ("zpb.wav", "Metal zpeek creak", "ZPEEK"));
            // Only rows from this test's folder count, and they are sorted so the comparisons do
            // not depend on result order.
            string[] Rows() => ResultsViewModel.Instance.SoundTable.Where(s => s.folder == dir).Select(s => s.filename).OrderBy(f => f).ToArray();
            var window = SearchResultsTests.Open("SearchBar");
            try
            {
                bar.SearchWord = "zpeek";
                bar.AddNewSearchBlockCommand.Execute("New");
                // The word is set on the block being edited, between the "New" and "Add" commands;
                // the assertion after them shows they leave one block.
                bar.CurEditBlock.Word = "Metal";
                bar.AddNewSearchBlockCommand.Execute("Add");
                var block = Assert.Single(bar.SearchBlocks);
                bar.SearchCommand.Execute(null);
                // "zpeek" matches both sounds, and the "Metal" block narrows that to "Metal zpeek
                // creak", which is zpb.wav.
                await SearchResultsTests.Until(() => Rows().SequenceEqual(new[] { "zpb.wav" }));
                Assert.Equal(new[] { "zpb.wav" }, Rows());

                // The block's chip shows in the bar; its icon switches it off: the search no longer narrows to it.
                Button ShowHide() => window.GetVisualDescendants().OfType<Button>()
                    .Single(b => b.DataContext == block && b.Command == block.ShowHideCommand && b.IsEffectivelyVisible);
                Click(window, ShowHide());
                Assert.True(block.IsDisabled);
                bar.SearchCommand.Execute(null);
                // The search runs asynchronously, so the test waits for the row count to change
                // before comparing names.
                await SearchResultsTests.Until(() => Rows().Length == 2);
                Assert.Equal(new[] { "zpa.wav", "zpb.wav" }, Rows());

                // The hidden icon in its place switches it on again: the block narrows the search once more.
                Click(window, ShowHide());
                Assert.False(block.IsDisabled);
                bar.SearchCommand.Execute(null);
                await SearchResultsTests.Until(() => Rows().Length == 1);
                Assert.Equal(new[] { "zpb.wav" }, Rows());
            }
            finally
            {
                window.Close();
                bar.SearchBlocks.Clear();
                // The stored option's blocks are cleared as well as the bar's, so the block does
                // not carry into later tests.
                elvezo.Models.elvezoOptions.Instance.SearchPanelOption.SearchBlocks.Clear();
                bar.SearchWord = "";
                Directory.Delete(dir, true);
            }
        }

        [AvaloniaFact]
        public void Removing_a_root_folder_of_a_peek_import_keeps_the_sounds_of_a_root_whose_name_begins_alike()
        {
            using var edition = Edition(VersionControl.Ultra);
            using var cat = new LibraryTreeTests.TreeCatalogue();
            // "Sfx" is a prefix of "Sfx2": the case under test is a root whose path begins like
            // another root's.
            string sfx = Path.Combine(cat.Folder, "Sfx"), sfx2 = Path.Combine(cat.Folder, "Sfx2");
            // One past the largest sound id before the adds; it is passed to AddImportSoundId as
            // the import's sound id.
            long first = cat.Db.GetSoundMaxId().Result + 1;
            cat.Db.BeginTransaction();
            foreach (var file in new[] { Path.Combine(sfx, "Door slam.wav"), Path.Combine(sfx2, "Rain light.wav") })
            {
                LibraryTreeTests.WriteWav(file);
                // The record is built with both roots supplied; each add must report 1.
                Assert.Equal(1, cat.Db.AddSound(ImportBackgroundWorker.ScanAudioFile(file, new StringCollection(), false, new() { sfx, sfx2 })).Result);
            }
            cat.Db.CommitTransaction();
            // FolderPath holds both roots joined by a comma, which gives the import two roots.
            long id = cat.Db.AddImport(new Import { ImportName = "Both", FolderPath = sfx + "," + sfx2, DateAdded = "2026/01/01 00:00:00", DateScanned = "2026-01-01 00:00:00" }).Result;
            cat.Db.AddImportSoundId(id.ToString(), first.ToString()).Wait();

            // The import exploded in the peek tree shows its two roots; the one named Sfx is removed (asked first).
            var peek = new PeekTreeViewModel();
            // The peek tree loads imports in the background, so the test polls for the single
            // import.
            LibraryTreeTests.Until(() => peek.Imports.Children.Count == 1);
            var both = (elvezo.Models.PeekTree.ImportItem)peek.Imports.Children.Single();
            both.ExplodeFolderCommand.Execute(null);
            // Exploding the import splits it into one child per root folder, two here.
            LibraryTreeTests.Until(() => both.Children.Count == 2);
            var root = both.Children.OfType<elvezo.Models.PeekTree.ImportFolder>().Single(f => f.Id == sfx);
            using (LibraryTreeTests.Answer(yes: true))
            {
                root.RemoveCommand.Execute(null);
                // The wait ends once FolderPath holds only sfx2, which means the removed root was
                // taken out of the import's path list.
                LibraryTreeTests.Until(() => both.FolderPath == sfx2);
            }
            // The Sfx2 record remains even though its path starts with the Sfx folder's path
            // followed by "2".
            Assert.Equal(new[] { "Rain light.wav" }, cat.Db.OnGetAllRecords().Result.Select(s => s.filename));
        }

        [AvaloniaFact]
        public void A_peek_import_rescan_committed_imports_the_new_file_and_the_changed_file_again()
        {
            using var edition = Edition(VersionControl.Ultra);
            using var cat = new LibraryTreeTests.TreeCatalogue();
            long id = cat.Import("Doors", "Door slam.wav", "Door creak.wav");
            string root = Path.Combine(cat.Folder, "Doors");
            // Scanned a minute ago, its files older; since then one file was written again and one was added.
            var model = Assert.Single(cat.Db.OnGetImportAllAsync().Result);
            // The scan time is set a minute back and every file's write time two minutes back, so
            // all files are older than the scan. The two writes below then make "Door creak" newer
            // than the scan and add "Door knock".
            model.DateScanned = DateTime.Now.AddMinutes(-1).ToString("yyyy-MM-dd HH:mm:ss");
            cat.Db.OnUpdateImport(model).Wait();
            foreach (var file in Directory.GetFiles(root))
                File.SetLastWriteTime(file, DateTime.Now.AddMinutes(-2));
            LibraryTreeTests.WriteWav(Path.Combine(root, "Door creak.wav"));
            LibraryTreeTests.WriteWav(Path.Combine(root, "Door knock.wav"));
            // The node tree reloads its imports; the wait below checks that both trees show the
            // import before the rescan.
            NodeTreeViewModel.Instance.ReadImports();
            var peek = new PeekTreeViewModel();
            LibraryTreeTests.Until(() => peek.Imports.Children.Count == 1 && NodeTreeViewModel.Instance.Imports.Children.Count == 1);

            // The peek tree's rescan, its report committed: the changed file's record is made again, the new file's added.
            var doors = (elvezo.Models.PeekTree.ImportItem)peek.Imports.Children.Single();
            using (LibraryTreeTests.Answer(yes: true))
            {
                doors.RescanCommand.Execute(null);
                // Three links are expected: slam kept, creak made again and knock added. The
                // second argument gives the rescan a longer wait limit.
                LibraryTreeTests.Until(() => !ImportWindowViewModel.Instance.IsRescan
                    && (long)cat.Scalar($"SELECT count(*) FROM imports_sound WHERE idImport = {id}") == 3, 60);
            }
            Assert.Equal(new[] { "Door creak.wav", "Door knock.wav", "Door slam.wav" },
                cat.Db.OnGetAllSoundInImport(id).Result.Select(s => s.filename).OrderBy(n => n));
        }

        /// <summary>A new collection from the peek tree's add command, named and committed: it gets a first folder and is written.</summary>
        private static CollectionRoot NewCollection(elvezo.Models.PeekTree.CollectionModel collections, string title)
        {
            // The count before the add lets the wait detect the new child.
            int before = collections.Children.Count;
            collections.AddCollectionCommand.Execute(null);
            LibraryTreeTests.Until(() => collections.Children.Count == before + 1);
            var root = (CollectionRoot)collections.Children.Last();
            // The title is set before the BeginEdit and EndEdit pair, so the commit carries the
            // new name and the collection is written.
            root.Title = title;
            root.BeginEdit();
            root.EndEdit();
            return root;
        }

        [AvaloniaFact]
        public void A_folder_moved_into_another_peek_collection_leaves_the_file_of_the_collection_it_left()
        {
            var peek = new PeekTreeViewModel();
            // Six characters of a GUID make the titles unique, so collection files from other runs
            // cannot clash with them.
            string from = "Peek from " + Guid.NewGuid().ToString("N")[..6], to = "Peek to " + Guid.NewGuid().ToString("N")[..6];
            var source = NewCollection(peek.Collections, from);
            var target = NewCollection(peek.Collections, to);
            try
            {
                source.AddFolderCommand.Execute(null);
                // Two children: the first folder the collection got when it was created, plus the
                // added one.
                LibraryTreeTests.Until(() => source.Children.Count == 2);
                // The source's first folder is moved under the target's first folder.
                peek.Collections.OnMove(source.Children[0].Id, target.Children[0]);
                // After the move, the source's file keeps only "Folder 02", and the target's first
                // folder holds "Folder 01".
                Assert.Equal(new[] { "Folder 02" }, LibraryTreeTests.Stored(from).Folders.Select(f => f.Title));
                Assert.Equal("Folder 01", LibraryTreeTests.Stored(to).Folders[0].Folders.Single().Title);
            }
            finally
            {
                // Both collection files are deleted even when an assertion fails.
                File.Delete(source.GetCollectionPath());
                File.Delete(target.GetCollectionPath());
            }
        }

        [AvaloniaFact]
        public void A_collection_file_imported_into_the_peek_tree_is_written_with_its_folders()
        {
            var peek = new PeekTreeViewModel();
            string title = "Peek import " + Guid.NewGuid().ToString("N")[..6];
            string dir = Directory.CreateTempSubdirectory("appui-peekcol-").FullName, file = Path.Combine(dir, "picked.col");
            // A collection file with one folder, "Hits", is written in a temporary folder for the
            // picker to return.
            CollectionService.Instance.Save(new RootCollection { Title = title, Folders = new() { new FolderCollection { Title = "Hits" } } }, file);
            using var main = new ManageDatabaseTests.PickingMainWindow();
            // The next picker request made through this main window is answered with the file
            // queued here.
            main.Picked.Enqueue(file);
            try
            {
                peek.Collections.ImportCollectionFileCommand.Execute(null);
                LibraryTreeTests.Until(() => peek.Collections.Children.Count == 1);
                // Stored reads the collection file written under the title, which proves the
                // import wrote it together with its folder.
                Assert.Equal("Hits", LibraryTreeTests.Stored(title).Folders.Single().Title);
            }
            finally
            {
                // The imported collection is written to the collections folder as the title plus
                // ".col", so that file is removed along with the temporary folder.
                File.Delete(Path.Combine(Utils.GetCollectionsFolder(), title + ".col"));
                Directory.Delete(dir, true);
            }
        }
    }
}
