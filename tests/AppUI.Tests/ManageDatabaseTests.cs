using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Platform.Storage;
using elvezo;
using elvezo.Database;
using elvezo.Database.Domain.Entities;
using elvezo.Helper;
using elvezo.MenuBinding;
using elvezo.Models;
using elvezo.ViewModels;
using elvezo.ViewModels.Options;
using elvezo.ViewModels.Tools;
using elvezo.Views;
using Microsoft.Data.Sqlite;
using Utils = elvezo.Helper.Utils;

namespace AppUI.Tests
{
    /// <summary>
    /// The Manage Databases page (ManageDBOptionViewModel) and the main window's database hot-swap box on catalogues the
    /// test makes in the app's databases folder with the app's own database code; the app goes back to its own catalogue
    /// and the test's files go on Dispose.
    /// </summary>
    public class ManageDatabaseTests : IDisposable
    {
        /// <summary>
        /// The main window as far as the app's pickers go (the pages ask MainWindow.Instance for them): the headless
        /// platform has no pickers, Avalonia lets no one else hand a window its own, and the whole main window can't be
        /// built again in the middle of a run. So the main window object is only allocated, its picker field set to
        /// pickers answering with the paths queued in <see cref="Picked"/> as the user would pick them; it is the app's
        /// main window for the test's length.
        /// </summary>
        internal sealed class PickingMainWindow : IDisposable
        {
            private readonly MainWindow _before = MainWindow.Instance;
            private readonly Picking _picker;

            public Queue<string> Picked => _picker.Picked;

            public PickingMainWindow()
            {
                var window = (MainWindow)System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(typeof(MainWindow));
                var picker = DispatchProxy.Create<IStorageProvider, Picking>();
                _picker = (Picking)(object)picker;
                typeof(TopLevel).GetField("_storageProvider", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(window, picker);
                MainWindow.Instance = window;
            }

            public void Dispose() => MainWindow.Instance = _before;
        }

        /// <summary>
        /// The pickers (Avalonia lets no test class implement them, so they answer through a proxy): the file and folder
        /// pickers give the next queued path (none when the queue is empty); a picked item gives its name and file address.
        /// </summary>
        public class Picking : DispatchProxy
        {
            internal Queue<string> Picked = new();
            private string _path;

            private static T Item<T>(string path) where T : class
            {
                var item = DispatchProxy.Create<T, Picking>();
                ((Picking)(object)item)._path = path;
                return item;
            }

            protected override object Invoke(MethodInfo method, object[] args) => method.Name switch
            {
                "OpenFilePickerAsync" => Task.FromResult<IReadOnlyList<IStorageFile>>(Picked.Count == 0 ? [] : [Item<IStorageFile>(Picked.Dequeue())]),
                "OpenFolderPickerAsync" => Task.FromResult<IReadOnlyList<IStorageFolder>>(Picked.Count == 0 ? [] : [Item<IStorageFolder>(Picked.Dequeue())]),
                "get_Name" => Path.GetFileName(_path),
                "get_Path" => new Uri(_path),
                "Dispose" => null,
                _ => throw new NotSupportedException(method.Name),
            };
        }

        private static App App => (App)Application.Current;
        private static MainWindowViewModel Main => MainWindowViewModel.Instance;
        private static ManageDBOptionViewModel Page => ManageDBOptionViewModel.Instance;

        /// <summary>The catalogue the app had open, and a name prefix all this test's catalogues share.</summary>
        private readonly string _start = elvezoOptions.Instance.MainOption.LastDBItem.FullPath;
        private readonly string _prefix = "mdb" + Guid.NewGuid().ToString("N")[..8] + "-";
        private readonly string _outside = Path.Combine(Path.GetTempPath(), "appui-managedb-" + Guid.NewGuid().ToString("N"));
        private readonly List<string> _messages = new();
        private readonly IDisposable _hearing;
        private PickingMainWindow _window;

        /// <summary>The app's main window with its pickers, made on the test's UI thread on first use.</summary>
        private PickingMainWindow Window => _window ??= new PickingMainWindow();

        public ManageDatabaseTests()
        {
            Directory.CreateDirectory(_outside);
            // The app opens a chosen catalogue only once its main window has loaded.
            Main.IsInitializing = false;
            _hearing = LibraryTreeTests.Hear(_messages);
        }

        public void Dispose()
        {
            try
            {
                if (Active() != _start)
                    Opened(() => Main.ProcessHotSwapDBBox(_start), _start);
            }
            finally
            {
                _hearing.Dispose();
                Main.IsInitializing = true;
                _window?.Dispose();
                foreach (var f in Directory.GetFiles(Utils.GetAppDatabasePath(), _prefix + "*", SearchOption.AllDirectories))
                    File.Delete(f);
                // The app's folder watcher takes them off its lists before the test ends.
                LibraryTreeTests.Until(() => Main.AllDBNameList.All(d => !d.Name.StartsWith(_prefix)));
                Directory.Delete(_outside, true);
            }
        }

        /// <summary>The catalogue file the app's database provider reads and writes now (none while a switch closes its connection).</summary>
        internal static string Active()
        {
            try { return ((DBProvider)App.GetDBProvider()).GetSqliteConnection().DataSource; }
            catch (ObjectDisposedException) { return null; }
        }

        /// <summary>A new catalogue in the app's databases folder, made as Create New Database makes it, once the page lists it.</summary>
        internal HotSwapDBViewModel Make(string name)
        {
            // The main view as the app shows it (the tree and results an opened catalogue is read into); it stays open.
            if (InfoStripViewModel.Instance == null)
                MainLayoutTests.ShowMainView();
            string path = Path.Combine(Utils.GetAppDatabasePath(), _prefix + name + ".db");
            Assert.True(DBUtils.CreateDatabase(path));
            LibraryTreeTests.Until(() => Page.LocalDBNameList.Any(d => d.FullPath == path));
            return Page.LocalDBNameList.Single(d => d.FullPath == path);
        }

        /// <summary>
        /// Runs what opens a catalogue and waits till the app has it open and has said so (its tree, search and message
        /// run on after the switch; a test ending before them leaves them to the next test's app).
        /// </summary>
        private void Opened(Action open, string path)
        {
            int said;
            lock (_messages) said = _messages.Count(m => m.Contains("is now activated"));
            open();
            LibraryTreeTests.Until(() => Active() == path && Main.SelectedHotSwapDB?.IsOpened == true && Shown("is now activated", said + 1), 60);
        }

        /// <summary>Makes the catalogue the active one as the page's Activate button does.</summary>
        internal void Activate(HotSwapDBViewModel db)
        {
            Page.SelectedTabIndex = 0;
            Page.SelectedLocalDB = db;
            Opened(() => Page.SetAsActiveCommand.Execute(null), db.FullPath);
        }

        /// <summary>Records for the named files written into the active catalogue as the import worker writes them: the records, an import, their links.</summary>
        internal void AddSounds(params string[] files)
        {
            var db = App.GetDBProvider();
            long first = db.GetSoundMaxId().Result + 1;
            db.BeginTransaction();
            foreach (var f in files)
                Assert.Equal(1, db.AddSound(new Sound { filename = f, folder = _outside, path = Path.Combine(_outside, f), description = Path.GetFileNameWithoutExtension(f) }).Result);
            db.CommitTransaction();
            long id = db.AddImport(new Import { ImportName = "Library", FolderPath = _outside, DateAdded = "2026/01/01 00:00:00", DateScanned = "2026-01-01 00:00:00" }).Result;
            db.AddImportSoundId(id.ToString(), first.ToString()).Wait();
        }

        /// <summary>One value read from a catalogue file on a connection of its own.</summary>
        internal static object Scalar(string path, string sql)
        {
            using var conn = new SqliteConnection($"Data Source={path};Pooling=False;Mode=ReadOnly");
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            return cmd.ExecuteScalar();
        }

        /// <summary>A catalogue in the older program's layout (its start and hide_me columns, no bit_depth) with one record.</summary>
        private static void MakeOlder(string path)
        {
            using var conn = new SqliteConnection($"Data Source={path};Pooling=False");
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "Create Table sound (id INTEGER PRIMARY KEY, path TEXT NOT NULL, filename TEXT NOT NULL, description TEXT NOT NULL, start TEXT NOT NULL, length TEXT NOT NULL, hide_me INTEGER NOT NULL, folder TEXT NOT NULL);" +
                "Insert Into sound Values (1, '/lib/Door slam.wav', 'Door slam.wav', 'Door slam', '0', '2', 0, '/lib')";
            cmd.ExecuteNonQuery();
        }

        internal bool Shown(string text, int times = 1)
        {
            lock (_messages) return _messages.Count(m => m.Contains(text)) >= times;
        }

        [AvaloniaFact]
        public void Add_copies_a_picked_catalogue_into_the_databases_folder_and_activates_it()
        {
            Make("Other");
            string picked = Path.Combine(_outside, _prefix + "Foley.db");
            Assert.True(DBUtils.CreateDatabase(picked));
            Window.Picked.Enqueue(picked);

            using (LibraryTreeTests.Answer(yes: true))
            {
                Opened(() => Page.AddDatabaseCommand.Execute(null), Path.Combine(Utils.GetAppDatabasePath(), _prefix + "Foley.db"));
            }
            Assert.True(File.Exists(picked));
            Assert.Equal(_prefix + "Foley", Main.SelectedHotSwapDB.Name);
            Assert.Equal(Main.SelectedHotSwapDB.FullPath, elvezoOptions.Instance.MainOption.LastDBItem.FullPath);
            LibraryTreeTests.Until(() => Page.LocalDBNameList.Any(d => d.Name == _prefix + "Foley"));
        }

        [AvaloniaFact]
        public void Add_of_a_catalogue_that_cannot_be_copied_says_so_and_the_open_one_stays()
        {
            Make("Other");
            string picked = Path.Combine(_outside, _prefix + "Locked.db");
            Assert.True(DBUtils.CreateDatabase(picked));
            Window.Picked.Enqueue(picked);

            // Another program holds the file unshared: the copy into the databases folder fails.
            using (new FileStream(picked, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            using (LibraryTreeTests.Answer(yes: true))
            {
                Page.AddDatabaseCommand.Execute(null);
                LibraryTreeTests.Until(() => Shown("Couldn't Open Database"), 60);
            }
            Assert.False(Main.IsProcessingOldDB);
            Assert.Equal(_start, Active());
        }

        [AvaloniaFact]
        public void An_older_catalogue_that_fails_to_convert_is_reported_and_neither_opened_nor_deleted()
        {
            Make("Other");
            // Added from outside the databases folder: it is converted into a new file there without a question.
            string picked = Path.Combine(_outside, _prefix + "Older.db");
            MakeOlder(picked);
            Window.Picked.Enqueue(picked);
            Page.AddDatabaseCommand.Execute(null);
            LibraryTreeTests.Until(() => Shown("Couldn't Convert Database"), 60);
            Assert.False(Shown("The Database was Upgraded"));
            Assert.False(Main.IsProcessingOldDB);
            Assert.Equal(_start, Active());

            // One in the databases folder, activated on the page: the user is asked, and the original is replaced only on success.
            string inside = Path.Combine(Utils.GetAppDatabasePath(), _prefix + "Kept.db");
            MakeOlder(inside);
            LibraryTreeTests.Until(() => Page.LocalDBNameList.Any(d => d.FullPath == inside));
            Page.SelectedTabIndex = 0;
            Page.SelectedLocalDB = Page.LocalDBNameList.Single(d => d.FullPath == inside);
            using (LibraryTreeTests.Answer(yes: true))
            {
                Page.SetAsActiveCommand.Execute(null);
                LibraryTreeTests.Until(() => Shown("Couldn't Convert Database", 2), 60);
            }
            LibraryTreeTests.Until(() => Main.SelectedHotSwapDB?.FullPath == _start);
            Assert.True(File.Exists(inside));
            Assert.Equal(_start, Active());
        }

        [AvaloniaFact]
        public void Activate_on_the_page_and_the_hot_swap_box_switch_the_catalogue_the_app_uses()
        {
            var sfx = Make("Sfx");
            var music = Make("Music");
            Activate(sfx);
            AddSounds("Door slam.wav");
            Assert.Equal(1L, Scalar(sfx.FullPath, "Select count(*) From sound"));

            // The toolbar's hot-swap box: choosing the other catalogue there closes this one and opens that one.
            Opened(() => Main.SelectedHotSwapDB = Main.HotSwapDBList.Single(d => d.FullPath == music.FullPath), music.FullPath);
            Assert.False(sfx.IsOpened);
            Assert.Equal(music.FullPath, elvezoOptions.Instance.MainOption.LastDBItem.FullPath);
            Assert.Equal(0L, App.GetDBProvider().OnGetAllRecords().Result.Count);

            // Activating the open one again changes nothing and says so.
            Page.SelectedLocalDB = music;
            Page.SetAsActiveCommand.Execute(null);
            Assert.True(Shown("already activated"));
            Assert.Equal(music.FullPath, Active());
        }

        [AvaloniaFact]
        public void Rename_moves_the_catalogue_file_and_a_taken_name_leaves_it_as_it_was()
        {
            var db = Make("Old");
            var taken = Make("Taken");
            string old = db.FullPath;

            // The page's list edits the name in place, then hands the entry to RenameDatabase.
            db.Name = _prefix + "New";
            Page.RenameDatabase(db);
            string renamed = Path.Combine(Utils.GetAppDatabasePath(), _prefix + "New.db");
            Assert.Equal(renamed, db.FullPath);
            Assert.True(File.Exists(renamed));
            Assert.False(File.Exists(old));

            // A name another catalogue has: nothing moves and the entry shows its file's name again.
            db.Name = _prefix + "Taken";
            Page.RenameDatabase(db);
            Assert.Equal((renamed, _prefix + "New"), (db.FullPath, db.Name));
            Assert.True(File.Exists(renamed) && File.Exists(taken.FullPath));
        }

        [AvaloniaFact]
        public void Remove_deletes_a_catalogue_with_its_side_files_but_never_the_active_one()
        {
            var active = Make("Active");
            var gone = Make("Gone");
            File.WriteAllText(gone.FullPath + "-wal", "");
            Activate(active);

            Page.SelectedTabIndex = 0;
            Page.SelectedLocalDB = gone;
            using (LibraryTreeTests.Answer(yes: true))
            {
                Page.DeleteDBCommand.Execute(null);
                LibraryTreeTests.Until(() => !File.Exists(gone.FullPath) && !Page.LocalDBNameList.Contains(gone));
            }
            Assert.False(File.Exists(gone.FullPath + "-wal"));

            // The open catalogue is refused without a question.
            Page.SelectedLocalDB = active;
            Page.DeleteDBCommand.Execute(null);
            LibraryTreeTests.Until(() => Shown("currently Active"));
            Assert.True(File.Exists(active.FullPath));
        }

        [AvaloniaFact]
        public void Backup_writes_a_copy_of_the_selected_catalogue_to_the_picked_file()
        {
            var db = Make("Library");
            Activate(db);
            AddSounds("Rain light.wav", "Wind gust.wav");
            string copy = Path.Combine(_outside, "Library backup.db");
            Window.Picked.Enqueue(copy);

            using (LibraryTreeTests.Answer(yes: true))
            {
                Page.ManagedCommandButtonCommand.Execute(ManageDbCommand.BackupDatabase);
                LibraryTreeTests.Until(() => File.Exists(copy) && !Main.IsVisibleProgressDialog, 60);
            }
            Assert.Equal(2L, Scalar(copy, "Select count(*) From sound"));
        }

        [AvaloniaFact]
        public void Clear_removes_every_record_of_the_active_catalogue()
        {
            var db = Make("Clear");
            Activate(db);
            AddSounds("Door slam.wav", "Door creak.wav");
            Page.SelectedLocalDB = db;

            using (LibraryTreeTests.Answer(yes: true))
            {
                Page.ManagedCommandButtonCommand.Execute(ManageDbCommand.ClearRecords);
                LibraryTreeTests.Until(() => Shown("All Local Records Removed"), 60);
            }
            Assert.Equal(0L, Scalar(db.FullPath, "Select count(*) From sound"));
            Assert.Equal(db.FullPath, Active());
        }

        [AvaloniaFact]
        public void Database_menu_indexing_rebuild_restores_the_search_index_of_the_active_catalogue()
        {
            var db = Make("Index");
            Activate(db);
            AddSounds("Door slam.wav", "Rain light.wav");
            const string found = "Select count(*) From v_sound Where v_sound Match 'door*'";
            Assert.Equal(1L, Scalar(db.FullPath, found));
            using (var conn = new SqliteConnection($"Data Source={db.FullPath};Pooling=False"))
            {
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "Insert Into v_sound(v_sound) Values('delete-all')";
                cmd.ExecuteNonQuery();
            }
            Assert.Equal(0L, Scalar(db.FullPath, found));

            // Database > Indexing > Rebuild Indexes in the menu the main window shows.
            var database = Main.MenuViewModel.Items.Single(i => i.Label == "_Database");
            var indexing = database.Children.Single(i => i.Label == "Indexing");
            using (LibraryTreeTests.Answer(yes: true))
            {
                indexing.Children.Single(i => i.Label == "Rebuild Indexes").Command.Execute(null);
                LibraryTreeTests.Until(() => Shown("Database Index Rebuild Completed"), 60);
            }
            Assert.Equal(1L, Scalar(db.FullPath, found));
        }
    }
}
