using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using elvezo;
using elvezo.Database;
using elvezo.Database.Domain.Entities;
using elvezo.FileImport;
using elvezo.Models;
using elvezo.Models.NodeTree;
using elvezo.ViewModels;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Tools;

namespace AppUI.Tests
{
    /// <summary>
    /// The library tree (NodeTreeViewModel and its nodes) of the started app on a temp catalogue the app opens as it
    /// switches databases; the catalogue's records are written with the app's own import scan and database calls.
    /// </summary>
    public class LibraryTreeTests
    {
        /// <summary>A temp catalogue the app switches to; on Dispose the app goes back to its own and the folder goes.</summary>
        internal sealed class TreeCatalogue : IDisposable
        {
            public string Folder { get; } = Path.Combine(Path.GetTempPath(), "appui-tree-" + Guid.NewGuid().ToString("N"));
            public IDBProvider Db => App.GetDBProvider();
            private static App App => (App)Avalonia.Application.Current;

            public TreeCatalogue()
            {
                Directory.CreateDirectory(Folder);
                App.SwitchDB(Path.Combine(Folder, "catalogue.db"));
            }

            /// <summary>Writes silent WAVs under Folder/name and imports them as the import worker does: an import, its records, their links.</summary>
            public long Import(string name, params string[] files)
            {
                string root = Path.Combine(Folder, name);
                foreach (var f in files)
                    WriteWav(Path.Combine(root, f));
                long first = Db.GetSoundMaxId().Result + 1;
                Db.BeginTransaction();
                foreach (var file in ImportBackgroundWorker.SearchFiles(root).OrderBy(f => f))
                {
                    var sound = ImportBackgroundWorker.ScanAudioFile(file, new StringCollection(), false, new() { root });
                    Assert.Equal(1, Db.AddSound(sound).Result);
                }
                Db.CommitTransaction();
                var import = new Import { ImportName = name, FolderPath = root, DateAdded = "2026/01/01 00:00:00", DateScanned = "2026-01-01 00:00:00" };
                long id = Db.AddImport(import).Result;
                Db.AddImportSoundId(id.ToString(), first.ToString()).Wait();
                return id;
            }

            /// <summary>One value read on a connection of its own, so a wait doesn't use the app's while its work runs.</summary>
            public object Scalar(string sql)
            {
                using var conn = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={Path.Combine(Folder, "catalogue.db")};Pooling=False;Mode=ReadOnly");
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = sql;
                return cmd.ExecuteScalar();
            }

            public void Dispose()
            {
                try
                {
                    App.SwitchDB(elvezoOptions.Instance.MainOption.LastDBItem.ConnectionString);
                }
                finally
                {
                    Directory.Delete(Folder, true);
                }
            }
        }

        internal static void WriteWav(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            const int rate = 44100, bytes = rate / 10 * 2;
            using var w = new BinaryWriter(File.Create(path));
            w.Write("RIFF"u8.ToArray()); w.Write(36 + bytes); w.Write("WAVE"u8.ToArray());
            w.Write("fmt "u8.ToArray()); w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
            w.Write("data"u8.ToArray()); w.Write(bytes); w.Write(new byte[bytes]);
        }

        /// <summary>Runs the UI thread's queue until the condition holds (the tree's readers and searches finish off it).</summary>
        internal static void Until(Func<bool> done, int seconds = 30)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!done())
            {
                Assert.True(DateTime.Now < end, "timed out");
                Dispatcher.UIThread.RunJobs();
                System.Threading.Thread.Sleep(20);
            }
            Dispatcher.UIThread.RunJobs();
        }

        /// <summary>Notes each message the app shows ("title message") as it goes out; disposing puts the earlier handler back.</summary>
        internal static IDisposable Hear(System.Collections.Generic.List<string> said)
        {
            var show = elvezo.Helper.Utils.OnShowMessage;
            elvezo.Helper.Utils.OnShowMessage = m =>
            {
                lock (said) said.Add(m.Title + " " + m.Message);
                return show?.Invoke(m) ?? Task.CompletedTask;
            };
            return System.Reactive.Disposables.Disposable.Create(() => elvezo.Helper.Utils.OnShowMessage = show);
        }

        /// <summary>Answers the next Yes/No question the app asks with the given button, as the user would press it.</summary>
        internal static IDisposable Answer(bool yes, Action answered = null) => Answer(yes ? "PrimaryButton" : "CloseButton", answered);

        /// <summary>Answers the next dialog the app shows with its button of this name (PrimaryButton, SecondaryButton, CloseButton).</summary>
        internal static IDisposable Answer(string name, Action answered = null) =>
            Avalonia.Controls.Control.LoadedEvent.AddClassHandler<FluentAvalonia.UI.Controls.ContentDialog>((dialog, _) => Dispatcher.UIThread.Post(() =>
            {
                var button = dialog.GetVisualDescendants().OfType<Avalonia.Controls.Button>().Single(b => b.Name == name);
                button.Command = null;
                button.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
                answered?.Invoke();
            }));

        [AvaloniaFact]
        public void Browse_lists_the_catalogue_and_choosing_a_node_fills_the_results()
        {
            var tree = NodeTreeViewModel.Instance;
            var results = ResultsViewModel.Instance;
            using var cat = new TreeCatalogue();
            cat.Import("Doors", "Door slam.wav", "Door creak.wav");
            cat.Import("Rain", "Rain light.wav");
            var group = new Group { GroupName = "Picks", Color = 3, isDimmed = 0 };
            cat.Db.OnAddGroup(group).Wait();
            var rain = cat.Db.OnGetAllRecords().Result.Single(s => s.filename == "Rain light.wav");
            Assert.True(cat.Db.AddFilesToGroup(group.idGroup, new long?[] { rain.id }).Result);

            tree.ReloadNodeTree();
            Until(() => tree.Imports.Children.Count == 2 && tree.Groups.Children.Count == 1);
            Assert.Equal(new[] { "Doors", "Rain" }, tree.Imports.Children.Select(c => c.Title));
            Assert.Equal("Picks", tree.Groups.Children.Single().Title);

            // An import node shows its records, a group node its members.
            tree.CommonTreeViewModel.SelectedItem = tree.Imports.Children.Single(i => i.Title == "Doors");
            Until(() => results.SoundTable.Count == 2);
            Assert.Equal(new[] { "Door creak.wav", "Door slam.wav" }, results.SoundTable.Select(s => s.filename).OrderBy(n => n));
            tree.CommonTreeViewModel.SelectedItem = tree.Groups.Children.Single();
            Until(() => results.SoundTable.Count == 1);
            Assert.Equal("Rain light.wav", results.SoundTable.Single().filename);

            // A search with a word that finds records is listed under the recent searches, and runs again from there.
            var search = SearchBarViewModel.Instance;
            search.SearchWord = "slam";
            results.DoSearch(false);
            Until(() => tree.RecentSearches.Children.FirstOrDefault()?.Title == "slam");
            var recent = tree.RecentSearches.Children.First();
            search.SearchWord = "";
            results.DoSearch(false);
            Until(() => results.SoundTable.Count == 3);
            try
            {
                tree.CommonTreeViewModel.SelectedItem = recent;
                Until(() => results.SoundTable.Count == 1 && results.SoundTable[0].filename == "Door slam.wav");
            }
            finally
            {
                tree.RecentSearches.Children.Clear();
                elvezoOptions.Instance.SearchStoreOption.RecentSearchStores.Clear();
                search.SearchWord = "";
            }

            // A favourite search runs its word; a played sound is listed in the history.
            tree.FavoriteSearches.Add("filename", "creak");
            var favorite = tree.FavoriteSearches.Children.First();
            Assert.Equal("creak", favorite.Title);
            try
            {
                tree.CommonTreeViewModel.SelectedItem = favorite;
                Until(() => results.SoundTable.Count == 1 && results.SoundTable[0].filename == "Door creak.wav");
            }
            finally
            {
                tree.FavoriteSearches.Children.Remove(favorite);
                elvezoOptions.Instance.SearchStoreOption.FavoriteSearchStores.RemoveAll(f => f.Value == "creak");
                SearchBarViewModel.Instance.SearchWord = "";
            }
            var played = results.SoundTable.Single();
            // What earlier tests played goes first: the history knows a sound by its record id, which another catalogue's sound may share.
            tree.History.Children.Clear();
            tree.AddPlayHistory(played);
            Assert.Equal("Door creak.wav", Assert.Single(tree.History.Children).Title);
            tree.History.Children.Clear();
        }

        /// <summary>The selected result rows, as the results list holds them after a search of the catalogue.</summary>
        internal static System.Collections.Generic.List<SoundViewModel> SelectAll(TreeCatalogue cat, string import = null)
        {
            var rows = cat.Db.OnGetAllRecords().Result.Where(s => import == null || s.folder.EndsWith(import)).OrderBy(s => s.filename).Select(s => new SoundViewModel(s)).ToList();
            ResultsViewModel.Instance.SelectedSounds = rows;
            return rows;
        }

        [AvaloniaFact]
        public void Groups_are_added_renamed_filled_and_removed_from_the_tree_and_the_catalogue_follows()
        {
            var tree = NodeTreeViewModel.Instance;
            using var cat = new TreeCatalogue();
            cat.Import("Doors", "Door slam.wav", "Door creak.wav");
            bool read = false;
            tree.ReadGroups(() => read = true);
            Until(() => read && tree.Groups.Children.Count == 0);

            tree.Groups.AddCommand.Execute(null);
            Until(() => tree.Groups.Children.Count == 1);
            var item = (GroupItem)tree.Groups.Children.Single();
            Assert.Equal(item.Title, Assert.Single(cat.Db.OnGetGroupAllAsync().Result).GroupName);

            // The cell's edit commits the new name.
            ((System.ComponentModel.IEditableObject)item).BeginEdit();
            item.Title = "Keepers";
            ((System.ComponentModel.IEditableObject)item).EndEdit();
            Until(() => (string)cat.Scalar("SELECT GroupName FROM groups") == "Keepers");

            // Dropping the selected results on the group adds them.
            var rows = SelectAll(cat);
            MainWindowViewModel.Instance.AddSelectedSoundsToGroup(item);
            Until(() => rows.All(r => r.GroupItems.Contains(item)));
            Assert.Equal(2, cat.Db.ReadGroupSound(item.Model.idGroup).Result.Count);

            using (Answer(yes: true))
            {
                item.RemoveCommand.Execute(null);
                Until(() => tree.Groups.Children.Count == 0);
            }
            Assert.Empty(cat.Db.OnGetGroupAllAsync().Result);
            ResultsViewModel.Instance.SelectedSounds = new();
        }

        internal static elvezo.Services.RootCollection Stored(string title) =>
            System.Reactive.Linq.Observable.ToEnumerable(elvezo.Services.CollectionService.Instance.GetCollectionData()).Single(c => c.Title == title);

        /// <summary>A new collection from the Collections root's add command, its name committed: it gets a first folder and is written.</summary>
        internal static CollectionRoot NewCollection(CollectionModel collections)
        {
            int before = collections.Children.Count;
            collections.AddCollectionCommand.Execute(null);
            Until(() => collections.Children.Count == before + 1);
            var root = (CollectionRoot)collections.Children.Last();
            root.BeginEdit();
            root.EndEdit();
            return root;
        }

        [AvaloniaFact]
        public void Collections_are_edited_from_the_tree_and_their_file_follows()
        {
            var tree = NodeTreeViewModel.Instance;
            var collections = tree.Collections;
            using var cat = new TreeCatalogue();
            cat.Import("Doors", "Door slam.wav", "Door creak.wav");

            // A new collection, its name committed: it gets a first folder and is written.
            var root = NewCollection(collections);
            string name = root.Title;
            var first = (CollectionFolderItem)root.Children.Single();
            try
            {
                // A second folder, and a sub folder in the first, renamed.
                root.AddFolderCommand.Execute(null);
                Until(() => root.Children.Count == 2);
                var second = (CollectionFolderItem)root.Children[1];
                first.AddFolderCommand.Execute(null);
                var sub = (CollectionFolderItem)first.Children.Single();
                sub.Title = "Hits";
                sub.EndEdit();
                Assert.Equal(new[] { "Folder 01", "Folder 02" }, Stored(name).Folders.Select(f => f.Title));
                Assert.Equal("Hits", Stored(name).Folders[0].Folders.Single().Title);

                // The selected results dropped on the sub folder.
                SelectAll(cat);
                sub.AddFiles(2);
                Assert.Equal(new[] { "Door creak.wav", "Door slam.wav" }, Stored(name).Folders[0].Folders[0].Sounds.Select(x => x.Title));

                // The sub folder moved into the second folder, then the second folder put before the first.
                collections.OnMove(sub.Id, second);
                Assert.Empty(Stored(name).Folders[0].Folders);
                Assert.Equal("Hits", Stored(name).Folders[1].Folders.Single().Title);
                collections.OnReArrange(second.Id, first, true);
                Assert.Equal(new[] { "Folder 02", "Folder 01" }, Stored(name).Folders.Select(f => f.Title));

                // One file removed, then the folder with the other (asked first).
                ((CollectionFileItem)sub.Children[0]).RemoveCommand.Execute(null);
                Assert.Single(Stored(name).Folders[0].Folders[0].Sounds);
                using (Answer(yes: true))
                {
                    sub.RemoveFolderCommand.Execute(null);
                    Until(() => Stored(name).Folders[0].Folders.Count == 0);
                }
            }
            finally
            {
                ResultsViewModel.Instance.SelectedSounds = new();
                using (Answer(yes: true))
                {
                    root.RemoveRootCommand.Execute(null);
                    Until(() => !collections.Children.Contains(root));
                }
            }
            Assert.DoesNotContain(System.Reactive.Linq.Observable.ToEnumerable(elvezo.Services.CollectionService.Instance.GetCollectionData()), c => c.Title == name);
        }

        [AvaloniaFact]
        public void A_folder_moved_into_another_collection_leaves_the_file_of_the_one_it_came_from()
        {
            var collections = NodeTreeViewModel.Instance.Collections;
            var from = NewCollection(collections);
            var to = NewCollection(collections);
            try
            {
                collections.OnMove(from.Children.Single().Id, to.Children.Single());
                Assert.Empty(Stored(from.Title).Folders);
                Assert.Equal("Folder 01", Stored(to.Title).Folders.Single().Folders.Single().Title);
            }
            finally
            {
                foreach (var root in new[] { from, to })
                {
                    elvezo.Services.CollectionService.Instance.Remove(root.GetCollectionPath());
                    collections.Children.Remove(root);
                }
            }
        }

        [AvaloniaFact]
        public void A_collection_renamed_to_a_name_with_a_slash_is_kept_under_that_name_made_a_file_name()
        {
            var collections = NodeTreeViewModel.Instance.Collections;
            var root = NewCollection(collections);
            try
            {
                root.BeginEdit();
                root.Title = "Rain/Snow";
                root.EndEdit();
                Assert.Equal("Folder 01", Stored("Rain_Snow").Folders.Single().Title);
            }
            finally
            {
                elvezo.Services.CollectionService.Instance.Remove(root.GetCollectionPath());
                collections.Children.Remove(root);
            }
        }

        private static string[] ImportFiles(TreeCatalogue cat, long importId) =>
            cat.Db.OnGetAllSoundInImport(importId).Result.Select(s => s.filename).OrderBy(n => n).ToArray();

        [AvaloniaFact]
        public void Imports_are_rescanned_combined_and_removed_from_the_tree()
        {
            var tree = NodeTreeViewModel.Instance;
            using var cat = new TreeCatalogue();
            long doorsId = cat.Import("Doors", "Door slam.wav", "Door creak.wav");
            long rainId = cat.Import("Rain", "Rain light.wav");
            tree.ReadImports();
            Until(() => tree.Imports.Children.Count == 2);
            var doors = (ImportItem)tree.Imports.Children.Single(i => i.Title == "Doors");

            // A file gone and a file added on disk: the rescan, confirmed twice, drops the one and imports the other.
            File.Delete(Path.Combine(cat.Folder, "Doors", "Door creak.wav"));
            WriteWav(Path.Combine(cat.Folder, "Doors", "Door knock.wav"));
            using (Answer(yes: true))
            {
                doors.RescanCommand.Execute(null);
                // The import worker's end reads the imports into the tree again (the catalogue is read only then:
                // a read while the worker writes would share its connection).
                // The rescan's worker imports the new file after the missing one is dropped; its end resets the import window.
                Until(() => !tree.Imports.Children.Contains(doors) && tree.Imports.Children.Count == 2 && !ImportWindowViewModel.Instance.IsRescan
                    && (long)ManageDatabaseTests.Scalar(Path.Combine(cat.Folder, "catalogue.db"),
                        $"Select count(*) From imports_sound i Join sound s On s.id = i.idSound Where s.filename = 'Door knock.wav' And i.idImport = {doorsId}") > 0, 60);
            }
            Assert.Equal(new[] { "Door knock.wav", "Door slam.wav" }, ImportFiles(cat, doorsId));
            doors = (ImportItem)tree.Imports.Children.Single(i => i.Title == "Doors");

            // Dropping the Rain import on the Doors import combines them into Doors.
            MainWindowViewModel.Instance.CombineImports(tree.Imports.Children, rainId, doorsId);
            Until(() => tree.Imports.Children.Count == 1);
            Assert.Equal(doorsId, Assert.Single(cat.Db.OnGetImportAllAsync().Result).idImport);
            Assert.Equal(new[] { "Door knock.wav", "Door slam.wav", "Rain light.wav" }, ImportFiles(cat, doorsId));

            using (Answer(yes: true))
            {
                doors.RemoveCommand.Execute(null);
                Until(() => tree.Imports.Children.Count == 0);
            }
            Assert.Empty(cat.Db.OnGetImportAllAsync().Result);
            Assert.Empty(cat.Db.OnGetAllRecords().Result);
        }

        [AvaloniaFact]
        public void A_missing_root_folder_removed_from_the_tree_leaves_the_records_of_a_root_whose_name_starts_the_same()
        {
            var tree = NodeTreeViewModel.Instance;
            using var cat = new TreeCatalogue();
            long id = cat.Import("Sfx", Path.Combine("Doors", "Door slam.wav"), Path.Combine("Doors Extra", "Door knock.wav"));
            // One import of two roots, the first gone from disk.
            var model = Assert.Single(cat.Db.OnGetImportAllAsync().Result);
            model.FolderPath = Path.Combine(cat.Folder, "Sfx", "Doors") + "$$$" + Path.Combine(cat.Folder, "Sfx", "Doors Extra");
            cat.Db.OnUpdateImport(model).Wait();
            Directory.Delete(Path.Combine(cat.Folder, "Sfx", "Doors"), true);
            tree.ReadImports();
            Until(() => tree.Imports.Children.Count == 1);
            var import = (ImportItem)tree.Imports.Children.Single();
            import.ExplodeFolderCommand.Execute(null);
            Until(() => import.Children.Count == 2);

            using (Answer(yes: true))
            {
                ((ImportFolder)import.Children.Single(c => c.Title == "Doors")).RemoveRootFolderCommand.Execute(null);
                Until(() => import.Children.Count == 1);
            }
            Assert.Equal(new[] { "Door knock.wav" }, ImportFiles(cat, id));
        }

        [AvaloniaFact]
        public void Relinking_the_missing_root_of_an_import_of_two_roots_keeps_the_root_still_found()
        {
            var tree = NodeTreeViewModel.Instance;
            using var edition = TreeCellTests.Edition(elvezo.Model.Enum.VersionControl.Standard);
            using var cat = new TreeCatalogue();
            cat.Import("Sfx", Path.Combine("Doors", "Door slam.wav"), Path.Combine("Rain", "Rain light.wav"));
            // One import of two roots; the Doors root was on a drive that is gone (a drive-letter path: a missing root
            // starting with "/" is taken here for one made on the other system, which offers no relink), its files
            // are found again elsewhere.
            string rain = Path.Combine(cat.Folder, "Sfx", "Rain"), moved = Path.Combine(cat.Folder, "Sfx", "Doors");
            var model = Assert.Single(cat.Db.OnGetImportAllAsync().Result);
            model.FolderPath = @"D:\Sfx\Doors" + "$$$" + rain;
            cat.Db.OnUpdateImport(model).Wait();
            tree.ReadImports();
            Until(() => tree.Imports.Children.Count == 1);

            // Choosing the import finds the root missing: below Pro the user is offered to relink it.
            elvezo.Helper.InfoMessage relink = null;
            var show = elvezo.Helper.Utils.OnShowMessage;
            elvezo.Helper.Utils.OnShowMessage = m =>
            {
                if (m.ActionText == "Relink Folder")
                    relink = m;
                return show?.Invoke(m) ?? Task.CompletedTask;
            };
            try
            {
                tree.CommonTreeViewModel.SelectedItem = tree.Imports.Children.Single();
                Until(() => relink != null);
            }
            finally
            {
                elvezo.Helper.Utils.OnShowMessage = show;
            }

            // Its button, as the info bar runs it, picks the new place in the main window's picker; the rescan asked
            // afterwards is declined.
            TransferCommandTests.MainWindowUp();
            var storage = typeof(Avalonia.Controls.TopLevel).GetField("_storageProvider", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            var had = storage.GetValue(elvezo.Views.MainWindow.Instance);
            var picker = System.Reflection.DispatchProxy.Create<Avalonia.Platform.Storage.IStorageProvider, ManageDatabaseTests.Picking>();
            ((ManageDatabaseTests.Picking)(object)picker).Picked.Enqueue(moved);
            storage.SetValue(elvezo.Views.MainWindow.Instance, picker);
            bool answered = false;
            try
            {
                using (Answer(yes: false, () => answered = true))
                {
                    relink.Action();
                    Until(() => answered);
                }
            }
            finally
            {
                storage.SetValue(elvezo.Views.MainWindow.Instance, had);
            }
            Assert.Equal(rain + "$$$" + moved, Assert.Single(cat.Db.OnGetImportAllAsync().Result).FolderPath);
        }

        [AvaloniaFact]
        public void UCS_categories_are_listed_and_one_is_applied_to_the_selected_files()
        {
            var tree = NodeTreeViewModel.Instance;
            using var cat = new TreeCatalogue();
            cat.Import("Doors", "Door slam.wav", "Door creak.wav");
            cat.Import("Rain", "Rain light.wav");
            // The category list the app ships next to its program.
            var categories = File.ReadLines(Path.Combine(AppContext.BaseDirectory, "UCS v8.2.tsv")).Skip(1).Select(l => l.Split('\t')[0]).Distinct().ToList();
            try
            {
                _ = elvezo.ViewModels.NodeTree.UCSTreeViewModel.Instance; // reads the list when first made
                Until(() => tree.UCS.Children.Count == categories.Count);
                Assert.Equal(categories, tree.UCS.Children.Select(c => c.Title));
                var wood = (UCSItem)tree.UCS.Children.Single(c => c.Title == "DOORS").Children.Single(c => c.Title == "WOOD");

                // The selected results dropped on DOORS/WOOD, confirmed.
                var rows = SelectAll(cat, "Doors");
                string mark = null;
                var status = elvezo.Helper.Utils.OnStatusText;
                elvezo.Helper.Utils.OnStatusText = (what, text) => mark = what == "Mark" ? text : mark;
                using (Answer(yes: true))
                {
                    MainWindowViewModel.Instance.ApplyUCSToFiles(wood, rows.Count);
                    // Its status mark tells when every record is written (the catalogue is read only then).
                    try { Until(() => mark == "2 records added to 'DOORS/WOOD'"); }
                    finally { elvezo.Helper.Utils.OnStatusText = status; }
                }
                var records = cat.Db.OnGetAllRecords().Result.OrderBy(s => s.filename).ToList();
                Assert.Equal(new[] { ("DOORS", "WOOD", "DOOR"), ("DOORS", "WOOD", "DOOR"), ("Rain", "", "") }, records.Select(s => (s.category, s.subcategory, s.short_id)));

                // Choosing the category lists its records.
                var results = ResultsViewModel.Instance;
                results.SoundTable.Clear();
                tree.CommonTreeViewModel.SelectedItem = wood;
                Until(() => results.SoundTable.Count == 2);
                Assert.All(results.SoundTable, r => Assert.StartsWith("Door", r.filename));

                // With the CatID added to file names, a file whose new name is taken on disk keeps its name in the record too.
                elvezoOptions.Instance.MetadataUCSOption.IsAddCatIDToFilename = true;
                WriteWav(Path.Combine(cat.Folder, "Doors", "DOORWood_Door slam.wav"));
                rows = SelectAll(cat, "Doors");
                mark = null;
                elvezo.Helper.Utils.OnStatusText = (what, text) => mark = what == "Mark" ? text : mark;
                using (Answer(yes: true))
                {
                    MainWindowViewModel.Instance.ApplyUCSToFiles(wood, rows.Count);
                    try { Until(() => mark == "2 records added to 'DOORS/WOOD'"); }
                    finally { elvezo.Helper.Utils.OnStatusText = status; elvezoOptions.Instance.MetadataUCSOption.IsAddCatIDToFilename = false; }
                }
                Assert.Equal(new[] { "DOORWood_Door creak.wav", "Door slam.wav" }, cat.Db.OnGetAllRecords().Result.Where(s => s.category == "DOORS").Select(s => s.filename).OrderBy(n => n, StringComparer.Ordinal));
            }
            finally
            {
                ResultsViewModel.Instance.SelectedSounds = new();
            }
        }

        [AvaloniaFact]
        public async Task Cloud_pack_node_lists_what_the_cloud_pack_client_reads_from_the_server_and_stores_stay_shut_without_a_licence()
        {
            var tree = NodeTreeViewModel.Instance;
            string served = Path.Combine(Path.GetTempPath(), "appui-cloud-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(served, "cloudpacks", "_000"));
            Directory.CreateDirectory(Path.Combine(served, "cloudpacks", "_Common"));
            File.WriteAllText(Path.Combine(served, "cloudpacks", "_000", "_FreeCloudPacks.tsv"), string.Join(Environment.NewLine,
                "sku\tvendor\tdescription\tis_visible\tdate_added\temail",
                "XY-000\tXyz Audio\tFree sampler\t1\t01/10/2024\tinfo@xyz.example",
                "QR-000\tQr Sound\tHidden pack\t0\t01/10/2024\tinfo@qr.example", ""));
            File.WriteAllText(Path.Combine(served, "cloudpacks", "_Common", "CloudPackList.tsv"), string.Join(Environment.NewLine,
                "SKU\tcompany\tlibrary_name\tshort_description\tprice\tdate_added\tsale\tsale_start_date\tsale_end_date",
                "AB-1001A\tAcme\tDoors\tDoor sounds\t49.00\t01/15/2024\t\t\t", ""));
            var server = await CloudServer.CloudServer.StartAsync(served);
            string oldUrl = Environment.GetEnvironmentVariable("ELVEZO_CLOUD_SERVER_URL");
            Environment.SetEnvironmentVariable("ELVEZO_CLOUD_SERVER_URL", server.BaseUrl);
            try
            {
                // What the licence window runs for a signed-in user (here started behind the sign-in): the free packs
                // listed to all, the shop's purchases (none: unpaid) from the paid catalogue.
                var load = typeof(LicenseWindowViewModel).GetMethod("LoadCloudPackItems", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                var run = Task.Run(() => load.Invoke(LicenseWindowViewModel.Instance, new object[] { "12" }));
                Until(() => run.IsCompleted, 60);
                Until(() => tree.CloudPacks.Children.Count > 0);
                var free = (CloudPackItem)Assert.Single(tree.CloudPacks.Children);
                Assert.Equal(("XY-000", "Xyz Audio", "Free", "Free sampler"), (free.SKU, free.Title, free.Price, free.Description));

                // The store node answers only behind an activated licence: no libraries, no kept key.
                tree.PSELibrary.OnEnable("pse_api_key");
                Dispatcher.UIThread.RunJobs();
                Assert.Empty(tree.PSELibrary.Children);
                Assert.Equal("", elvezoOptions.Instance.StoreOption.PSE_USER_API);
            }
            finally
            {
                tree.CloudPacks.Children.Clear();
                tree.CloudPacks.BackItems.Clear();
                Environment.SetEnvironmentVariable("ELVEZO_CLOUD_SERVER_URL", oldUrl);
                await server.DisposeAsync();
                Directory.Delete(served, true);
            }
        }

        [AvaloniaFact]
        public async Task SES_store_signed_in_before_a_restart_lists_its_libraries_after_the_start_s_cloud_pack_load()
        {
            var tree = NodeTreeViewModel.Instance;
            long lastLoad = elvezoOptions.Instance.MainOption.LastCPDate;
            // A signed-in user whose licence opens the SES store, signed in to it on an earlier run (its token saved in the options).
            await using var signedIn = await SearchResultsTests.SignedInStores.Start(null,
                @"{""libraries"": [{""library"": {""id"": ""S1"", ""name"": ""Weather"", ""publisherName"": ""SES"", ""totalSounds"": 0, ""childLibraries"": []}}], ""sounds"": []}");
            try
            {
                // What the licence window runs at start for a signed-in user: the SES row lists its library without a new sign-in.
                var load = typeof(LicenseWindowViewModel).GetMethod("LoadCloudPackItems", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                await Task.Run(() => load.Invoke(LicenseWindowViewModel.Instance, new object[] { "1" }));
                Until(() => tree.SESLibrary.Children.Count == 1);
                tree.SESLibrary.IsExpanded = true;
                Assert.Equal("Weather", TreeCellTests.Cell(signedIn.Main, tree.SESLibrary.Children[0]).GetVisualDescendants().OfType<Avalonia.Controls.TextBlock>().First().Text);
            }
            finally
            {
                tree.CloudPacks.Children.Clear();
                tree.CloudPacks.BackItems.Clear();
                elvezoOptions.Instance.MainOption.LastCPDate = lastLoad;
            }
        }

        [AvaloniaFact]
        public void Tree_edits_answered_no_or_into_their_own_sub_folder_leave_the_catalogue_as_it_was()
        {
            var tree = NodeTreeViewModel.Instance;
            using var cat = new TreeCatalogue();
            long doorsId = cat.Import("Doors", "Door slam.wav");
            bool read = false;
            tree.ReadGroups(() => read = true);
            tree.ReadImports();
            Until(() => read && tree.Imports.Children.Count == 1);

            // Removals answered No.
            tree.Groups.AddCommand.Execute(null);
            Until(() => tree.Groups.Children.Count == 1);
            var group = (GroupItem)tree.Groups.Children.Single();
            var import = (ImportItem)tree.Imports.Children.Single();
            int answered = 0;
            using (Answer(yes: false, () => answered++))
            {
                group.RemoveCommand.Execute(null);
                import.RemoveCommand.Execute(null);
                Until(() => answered == 2);
            }
            Assert.Same(group, Assert.Single(tree.Groups.Children));
            Assert.Same(import, Assert.Single(tree.Imports.Children));
            Assert.Single(cat.Db.OnGetGroupAllAsync().Result);
            Assert.Equal(doorsId, Assert.Single(cat.Db.OnGetImportAllAsync().Result).idImport);

            // A folder can't go below itself: the collection keeps its shape.
            var collections = tree.Collections;
            var root = NewCollection(collections);
            try
            {
                var folder = (CollectionFolderItem)root.Children.Single();
                folder.AddFolderCommand.Execute(null);
                var sub = (CollectionFolderItem)folder.Children.Single();
                collections.OnReArrange(folder.Id, sub, true);
                collections.OnMove(sub.Id, folder);
                collections.OnMove(folder.Id, sub);
                Assert.Same(folder, root.Children.Single());
                Assert.Same(sub, folder.Children.Single());
                Assert.Equal("Sub Folder 01", Stored(root.Title).Folders.Single().Folders.Single().Title);
            }
            finally
            {
                elvezo.Services.CollectionService.Instance.Remove(root.GetCollectionPath());
                collections.Children.Remove(root);
            }
        }
    }
}
