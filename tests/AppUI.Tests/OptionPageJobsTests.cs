/*
 * Headless Avalonia tests that drive the options pages through their own controls and check what
 * the jobs behind them leave on disk, in settings and in the app's messages. Each test builds its
 * catalogues with the ManageDatabaseTests helper and shows one page in a window through Show. It
 * then clicks or types into that page and polls with LibraryTreeTests.Until until a file, setting
 * or message appears. Results are checked by querying the catalogue files directly through
 * ManageDatabaseTests.Scalar. Show must run before Click or a key press, because both act on the
 * window that Show stores, and Dispose closes that window and removes everything the test made.
 */
using System;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.LogicalTree;
using elvezo;
using elvezo.Database;
using elvezo.Models;
using elvezo.ViewModels;
using elvezo.ViewModels.Options;
using elvezo.Views.Options;
using elvezo.MenuBinding;
using Microsoft.Data.Sqlite;
using Avalonia.Headless.XUnit;

namespace AppUI.Tests
{
    /// <summary>
    /// Jobs run from the options pages' own controls (clicked, typed into) in a shown page, on catalogues made with
    /// ManageDatabaseTests' helpers (which also put the app's own catalogue back and remove the files).
    /// </summary>
    public class OptionPageJobsTests : IDisposable
    {
        /// <summary>
        /// Owns the test catalogues, and its Dispose restores the app's own catalogue and deletes
        /// every file carrying the test prefix.
        /// </summary>
        private readonly ManageDatabaseTests _dbs = new();
        /// <summary>
        /// A per-instance temporary folder for files that live outside the app's database folder;
        /// the Guid keeps parallel or repeated runs apart, and Dispose deletes it recursively.
        /// </summary>
        private readonly string _outside = Path.Combine(Path.GetTempPath(), "appui-pagejobs-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Only the add-and-backup test sets this; it queues the paths the page's pickers will
        /// receive, in the order the flow asks for them.
        /// </summary>
        private ManageDatabaseTests.PickingMainWindow _picking;
        /// <summary>
        /// The window last shown by Show; Click maps its points into this window and key presses go
        /// to it.
        /// </summary>
        private Window _window;

        private static App App => (App)Application.Current;
        /// <summary>
        /// The page's state is read through the view model singleton rather than through the view,
        /// so asserts see what the bindings pushed.
        /// </summary>
        private static ManageDBOptionViewModel Page => ManageDBOptionViewModel.Instance;

        public OptionPageJobsTests() => Directory.CreateDirectory(_outside);

        /// <summary>
        /// The null-conditional calls cover tests that never show a page or never create a picking
        /// window.
        /// </summary>
        public void Dispose()
        {
            _window?.Close();
            _picking?.Dispose();
            _dbs.Dispose();
            // Recursive delete, so caches, sessions and catalogues written under the folder go
            // with it.
            Directory.Delete(_outside, true);
        }

        private T Show<T>(T page) where T : Control
        {
            // The large size lets every control be laid out inside the window, so the centre point
            // Click computes lands on the control.
            _window = new Window { Width = 1400, Height = 1400, Content = page };
            _window.Show();
            // Runs layout and bindings now, so Bounds and named controls are ready before the test
            // reads them.
            Dispatcher.UIThread.RunJobs();
            return page;
        }

        /// <summary>A click on the control as the user makes it (its command runs).</summary>
        private void Click(Control control)
        {
            // Flushes pending layout first; otherwise Bounds could still be empty and the centre
            // would be wrong.
            Dispatcher.UIThread.RunJobs();
            // Converts the control's centre into window coordinates; Value throws if the control
            // isn't in the window's visual tree, which fails the test early instead of clicking
            // elsewhere.
            var point = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), _window).Value;
            // A down and up pair at the same point goes through the real input path, so the
            // button's command runs as it would for a user.
            _window.MouseDown(point, MouseButton.Left);
            _window.MouseUp(point, MouseButton.Left);
            // Lets work the command posted to the UI thread run before the caller checks anything.
            Dispatcher.UIThread.RunJobs();
        }

        /// <summary>The Manage Databases page shown on its Local tab with the catalogue at the path selected in its list.</summary>
        private ManageDatabaseOptionView ShowLocal(string selected)
        {
            var page = Show(new ManageDatabaseOptionView());
            page.FindControl<TabControl>("tabDatabases").SelectedIndex = 0;
            var list = page.FindControl<ListBox>("lstLocal");
            // The list can fill after the page is shown, so selection waits until the catalogue's
            // entry is there.
            LibraryTreeTests.Until(() => Page.LocalDBNameList.Any(d => d.FullPath == selected));
            // Single also fails the test if two entries share the path.
            list.SelectedItem = Page.LocalDBNameList.Single(d => d.FullPath == selected);
            Dispatcher.UIThread.RunJobs();
            // Proves the ListBox selection reached the view model, which the page's buttons act
            // on.
            Assert.Equal(selected, Page.SelectedLocalDB.FullPath);
            return page;
        }

        /// <summary>The name prefix of the test's catalogues (ManageDatabaseTests removes every file that has it).</summary>
        private static string Prefix(HotSwapDBViewModel made, string name) => made.Name[..^name.Length];

        [AvaloniaFact]
        public void Manage_databases_page_adds_a_picked_catalogue_and_backs_it_up_into_the_backup_folder_under_its_own_name()
        {
            // The catalogue is made only to learn the prefix, so the picked file and its copy fall
            // under the helper's cleanup.
            string prefix = Prefix(_dbs.Make("Other"), "Other");
            // A name a shell would read as a command: the backup tool is started with it as it is.
            string picked = Path.Combine(_outside, prefix + "odd$(echo X).db");
            Assert.True(DBUtils.CreateDatabase(picked));
            // Adding places the picked file in the app's database folder under its own file name;
            // the wait below expects that copy to become the active catalogue.
            string added = Path.Combine(elvezo.Helper.Utils.GetAppDatabasePath(), Path.GetFileName(picked));
            var page = Show(new ManageDatabaseOptionView());
            page.FindControl<TabControl>("tabDatabases").SelectedIndex = 0;
            _picking = new ManageDatabaseTests.PickingMainWindow();
            // The first pick answers the add button's file dialog.
            _picking.Picked.Enqueue(picked);

            // Questions the page asks while this block runs are answered yes.
            using (LibraryTreeTests.Answer(yes: true))
            {
                Click(page.FindControl<Button>("btnAddDatabase"));
                // Done only when the copy is active, opened and the activation message has been
                // shown; 60 widens the wait.
                LibraryTreeTests.Until(() => ManageDatabaseTests.Active() == added && MainWindowViewModel.Instance.SelectedHotSwapDB?.IsOpened == true && _dbs.Shown("is now activated"), 60);
            }
            // Two sounds go into the newly active catalogue, so the backup's row count can be
            // checked as 2.
            _dbs.AddSounds("Door slam.wav", "Rain light.wav");

            ShowLocal(added);
            // The folder the user picks the backup's place in.
            Directory.CreateDirectory(Page.BackupPath);
            // The backup keeps the picked file's name, shell characters included.
            string backup = Path.Combine(Page.BackupPath, Path.GetFileName(picked));
            // The second pick answers the backup's save dialog.
            _picking.Picked.Enqueue(backup);
            try
            {
                using (LibraryTreeTests.Answer(yes: true))
                {
                    Click(((ManageDatabaseOptionView)_window.Content).FindControl<Button>("btnBackup"));
                    // Waits for the progress dialog to close as well as for the file, so the copy
                    // is finished before it is opened.
                    LibraryTreeTests.Until(() => File.Exists(backup) && !MainWindowViewModel.Instance.IsVisibleProgressDialog, 60);
                }
                Assert.Equal(2L, ManageDatabaseTests.Scalar(backup, "Select count(*) From sound"));
                // No file carries the name the command substitution would have produced, so the
                // name reached the backup tool unexpanded.
                Assert.False(File.Exists(Path.Combine(Page.BackupPath, prefix + "oddX.db")));
            }
            finally
            {
                // The backup lies outside the helper's cleanup, so it is removed here even when an
                // assert fails.
                if (File.Exists(backup))
                    File.Delete(backup);
            }
        }

        [AvaloniaFact]
        public void Renaming_the_open_catalogue_on_the_page_reopens_the_renamed_file_and_remembers_it()
        {
            var db = _dbs.Make("Open");
            string old = db.FullPath;
            // Same folder and prefix, so the renamed file still falls under the helper's cleanup.
            string renamed = Path.Combine(Path.GetDirectoryName(old), Prefix(db, "Open") + "Renamed.db");
            _dbs.Activate(db);
            _dbs.AddSounds("Door slam.wav", "Rain light.wav");
            var page = ShowLocal(old);

            var box = page.FindControl<TextBox>("txtRename");
            // Focus sends the Enter key to the box, and Enter commits the new name.
            box.Focus();
            box.Text = Path.GetFileNameWithoutExtension(renamed);
            _window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
            // Ends once the file exists under the new name and is the active catalogue.
            LibraryTreeTests.Until(() => File.Exists(renamed) && ManageDatabaseTests.Active() == renamed);

            Assert.False(File.Exists(old));
            // Checks the setting in memory, then checks a fresh options object read from disk, so
            // the saved file holds the new path too.
            Assert.Equal(renamed, elvezoOptions.Instance.MainOption.LastDBItem.ConnectionString);
            var saved = new elvezoOptions();
            saved.ReadOptions();
            Assert.Equal(renamed, saved.MainOption.LastDBItem.ConnectionString);
            // The app goes on with the renamed catalogue's rows, not a new empty file under the old name.
            Assert.Equal(2, App.GetDBProvider().OnGetAllRecords().Result.Count);
            Assert.False(File.Exists(old));
        }

        [AvaloniaFact]
        public void Repair_on_the_page_replaces_a_catalogue_with_a_damaged_page_by_its_recovered_rows()
        {
            var broken = _dbs.Make("Broken");
            // Broken is active only while its sounds are added; it is closed again before its file
            // is damaged.
            _dbs.Activate(broken);
            _dbs.AddSounds("Door slam.wav", "Rain light.wav");
            _dbs.Activate(_dbs.Make("Other"));
            // An index over the sounds whose page is then overwritten with garbage.
            const string byIndex = "Select count(*) From sound Indexed By t_filename Where filename > ''";
            long page, size;
            // Pooling=False makes the connection really release the file when disposed, before
            // Overwrite writes into it.
            using (var conn = new SqliteConnection($"Data Source={broken.FullPath};Pooling=False"))
            {
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "Create Index t_filename On sound(filename)";
                cmd.ExecuteNonQuery();
                // The index's root page is the page number that Overwrite damages.
                cmd.CommandText = "Select rootpage From sqlite_master Where name = 't_filename'";
                page = (long)cmd.ExecuteScalar();
                cmd.CommandText = "PRAGMA page_size";
                size = (long)cmd.ExecuteScalar();
            }
            Overwrite(broken.FullPath, page, size);
            // Forcing the query through the damaged index must fail, which proves the damage took
            // effect before the repair runs.
            Assert.Throws<SqliteException>(() => ManageDatabaseTests.Scalar(broken.FullPath, byIndex));

            Repair(broken.FullPath);
            Assert.True(_dbs.Shown("was just repaired"));
            // After repair the file passes SQLite's integrity check, the rebuilt index counts both
            // rows, and full-text search finds only the door sound.
            Assert.Equal("ok", ManageDatabaseTests.Scalar(broken.FullPath, "PRAGMA integrity_check"));
            Assert.Equal(2L, ManageDatabaseTests.Scalar(broken.FullPath, byIndex));
            Assert.Equal(1L, ManageDatabaseTests.Scalar(broken.FullPath, "Select count(*) From v_sound Where v_sound Match 'door*'"));
        }

        /// <summary>The catalogue's page (numbered from 1) overwritten with garbage on disk.</summary>
        private static void Overwrite(string path, long page, long size)
        {
            // Opened for writing only; the rest of the file is left untouched.
            using var file = new FileStream(path, FileMode.Open, FileAccess.Write);
            // Pages are numbered from 1, so with page 3 and size 4096 the write starts at byte
            // 8192.
            file.Seek((page - 1) * size, SeekOrigin.Begin);
            // Exactly one page of 0xFF bytes is written; the size is cast to int for the buffer
            // length.
            file.Write(Enumerable.Repeat((byte)0xFF, (int)size).ToArray());
        }

        /// <summary>The catalogue selected on the page and its Repair button clicked and answered yes, till the app says how it went.</summary>
        private void Repair(string path)
        {
            var shown = ShowLocal(path);
            using (LibraryTreeTests.Answer(yes: true))
            {
                Click(shown.FindControl<Button>("btnRepair"));
                // Stops on either outcome message, so a failed repair ends the wait instead of
                // timing out; callers assert which message it was.
                LibraryTreeTests.Until(() => _dbs.Shown("was just repaired") || _dbs.Shown("Repair Failed"), 120);
            }
        }

        [AvaloniaFact]
        public void Repair_on_the_page_keeps_the_rows_outside_a_damaged_page_of_the_sound_table()
        {
            var broken = _dbs.Make("Sounds");
            _dbs.Activate(broken);
            // Long names, so that a page holds a few of the records.
            _dbs.AddSounds(Enumerable.Range(1, 40).Select(i => $"Door slam {i} {new string('x', 200)}.wav").ToArray());
            _dbs.Activate(_dbs.Make("Other"));
            // A leaf page of the sound table between others, so rows stand before and after it.
            const string leaves = "From dbstat Where name = 'sound' And pagetype = 'leaf' Order By pageno Limit 1 Offset 1";
            long page = (long)ManageDatabaseTests.Scalar(broken.FullPath, "Select pageno " + leaves);
            // The page's cell count is the number of rows lost with it; with 6 cells, 34 rows
            // should remain.
            long lost = (long)ManageDatabaseTests.Scalar(broken.FullPath, "Select ncell " + leaves);
            Overwrite(broken.FullPath, page, (long)ManageDatabaseTests.Scalar(broken.FullPath, "PRAGMA page_size"));

            Repair(broken.FullPath);
            Assert.True(_dbs.Shown("was just repaired"));
            Assert.Equal("ok", ManageDatabaseTests.Scalar(broken.FullPath, "PRAGMA integrity_check"));
            Assert.Equal(40 - lost, ManageDatabaseTests.Scalar(broken.FullPath, "Select count(*) From sound"));
            // Every surviving row is also found through full-text search, so the search index was
            // rebuilt from the recovered rows.
            Assert.Equal(40 - lost, ManageDatabaseTests.Scalar(broken.FullPath, "Select count(*) From sound Where id In (Select rowid From v_sound Where v_sound Match 'door*')"));
            // The single import row from the one AddSounds call survives.
            Assert.Equal(1L, ManageDatabaseTests.Scalar(broken.FullPath, "Select count(*) From imports"));

            // Opened, the app reads them.
            _dbs.Activate(broken);
            Assert.Equal(40 - lost, App.GetDBProvider().OnGetAllRecords().Result.Count);
        }

        /// <summary>A sound record written into the catalogue file that no import, group or pack links to (a junk record).</summary>
        private static void AddJunk(string path, string file)
        {
            // Written with plain SQL outside the app, so no import, group or pack row references
            // the record.
            using var conn = new SqliteConnection($"Data Source={path};Pooling=False");
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "Insert Into sound(path, filename, description, length, bit_depth, channels, date_added, sample_rate, folder) " +
                              $"Values('/lib/{file}', '{file}', 'Loose', 1, 16, 1, '2026-01-01', 48000, '/lib')";
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Two catalogues with a junk record each, the second one open; the page shows the first selected, its button of
        /// this name is clicked (a question answered yes) till the app says the words given.
        /// </summary>
        private (string selected, string open) JunkInTheSelectedAndTheOpen(string button, string said)
        {
            var selected = _dbs.Make("Selected");
            var open = _dbs.Make("Open");
            // The second catalogue is made active, so the page's selection and the open catalogue
            // differ.
            _dbs.Activate(open);
            AddJunk(selected.FullPath, "Loose.wav");
            AddJunk(open.FullPath, "Stray.wav");
            var page = ShowLocal(selected.FullPath);
            using (LibraryTreeTests.Answer(yes: true))
            {
                Click(page.FindControl<Button>(button));
                LibraryTreeTests.Until(() => _dbs.Shown(said) && !MainWindowViewModel.Instance.IsVisibleProgressDialog, 120);
            }
            // Returns both paths so callers can check that the job touched only the selected file.
            return (selected.FullPath, open.FullPath);
        }

        [AvaloniaFact]
        public void Remove_junk_records_on_the_page_removes_those_of_the_selected_catalogue_not_of_the_open_one()
        {
            var (selected, open) = JunkInTheSelectedAndTheOpen("btnJunk", "junk record(s) removed");
            // The selected catalogue's only record was junk, so none remain, while the open one
            // keeps its single junk record.
            Assert.Equal(0L, ManageDatabaseTests.Scalar(selected, "Select count(*) From sound"));
            Assert.Equal(1L, ManageDatabaseTests.Scalar(open, "Select count(*) From sound"));
        }

        [AvaloniaFact]
        public void Vacuum_on_the_page_removes_the_junk_records_of_the_selected_catalogue_not_of_the_open_one()
        {
            var (selected, open) = JunkInTheSelectedAndTheOpen("btnVacuum", "VACUUM Completed");
            // Vacuum also reports the junk it removed before reporting completion.
            Assert.True(_dbs.Shown("Removed 1 junk record(s)"));
            Assert.Equal(0L, ManageDatabaseTests.Scalar(selected, "Select count(*) From sound"));
            Assert.Equal(1L, ManageDatabaseTests.Scalar(open, "Select count(*) From sound"));
        }

        [AvaloniaFact]
        public void Vacuum_on_the_page_of_a_catalogue_with_a_damaged_page_hides_its_wait_dialog_and_says_it_failed()
        {
            var broken = _dbs.Make("Damaged");
            _dbs.Activate(broken);
            _dbs.AddSounds(Enumerable.Range(1, 40).Select(i => $"Door slam {i} {new string('x', 200)}.wav").ToArray());
            _dbs.Activate(_dbs.Make("Other"));
            // A leaf page of the sound table overwritten with garbage: the junk count over the sounds fails.
            const string leaves = "From dbstat Where name = 'sound' And pagetype = 'leaf' Order By pageno Limit 1 Offset 1";
            long page = (long)ManageDatabaseTests.Scalar(broken.FullPath, "Select pageno " + leaves);
            Overwrite(broken.FullPath, page, (long)ManageDatabaseTests.Scalar(broken.FullPath, "PRAGMA page_size"));

            // Vacuum asks nothing: it runs under its wait dialog till the app says how it went.
            Click(ShowLocal(broken.FullPath).FindControl<Button>("btnVacuum"));
            // Waits for either outcome and for the dialog to close, so the asserts below cannot
            // pass on a half-finished run.
            LibraryTreeTests.Until(() => (_dbs.Shown("VACUUM Failed") || _dbs.Shown("VACUUM Completed")) && !MainWindowViewModel.Instance.IsVisibleProgressDialog, 120);
            Assert.True(_dbs.Shown("VACUUM Failed"));
            Assert.False(_dbs.Shown("VACUUM Completed"));
            // The wait dialog must close after a failure as well.
            Assert.False(MainWindowViewModel.Instance.IsVisibleProgressDialog);
        }

        [AvaloniaFact]
        public void Repair_on_the_page_removes_the_junk_records_of_the_repaired_catalogue_not_of_the_open_one()
        {
            var (selected, open) = JunkInTheSelectedAndTheOpen("btnRepair", "was just repaired");
            Assert.True(_dbs.Shown("Removed 1 junk record(s)"));
            Assert.Equal(0L, ManageDatabaseTests.Scalar(selected, "Select count(*) From sound"));
            Assert.Equal(1L, ManageDatabaseTests.Scalar(open, "Select count(*) From sound"));
        }

        [AvaloniaFact]
        public void Target_apps_page_removes_the_wave_editor_with_its_button()
        {
            // Builds the main view first when its info strip view model doesn't exist yet.
            if (elvezo.ViewModels.Tools.InfoStripViewModel.Instance == null)
                MainLayoutTests.ShowMainView();
            var apps = TargetAppsOptionViewModel.Instance;
            // The tooltip is saved so the path can be restored afterwards.
            string before = apps.PrimaryWaveEditorToolTip;
            try
            {
                apps.PrimaryWaveEditorPath = "/usr/bin/audacity";
                var page = Show(new TargetAppsOptionView());
                var box = page.FindControl<TextBox>("txtPrimaryWaveEditor");
                // The box shows only the file name of the editor's path.
                Assert.Equal("audacity", box.Text);

                Click(page.FindControl<Button>("btnRemovePrimary"));
                // After removal the box shows the placeholder, and the tooltip no longer carries
                // the old path.
                Assert.Equal("(not set)", box.Text);
                Assert.NotEqual("/usr/bin/audacity", apps.PrimaryWaveEditorToolTip);
            }
            finally
            {
                // If the tooltip was the default one, no path was set, so the empty string
                // restores that state; otherwise the tooltip held the path.
                apps.PrimaryWaveEditorPath = before == ToolTipService.Instance.PrimaryWaveEditoDefaultToolTip ? "" : before;
            }
        }

        [AvaloniaFact]
        public void Cloud_packs_page_clearing_the_local_path_deletes_its_waveform_caches_and_keeps_the_users_folders()
        {
            if (elvezo.ViewModels.Tools.InfoStripViewModel.Instance == null)
                MainLayoutTests.ShowMainView();
            var page = Show(new CPMOptionView());
            var cpm = CPMOptionViewModel.Instance;
            string before = cpm.CloudPackPath;
            // A general folder set as the local path: a pack's waveform cache beside the user's own folder.
            string cache = Path.Combine(_outside, "Acme", "AB-1001A", "_wfCache");
            string own = Path.Combine(_outside, "Sessions", "take1.wav");
            Directory.CreateDirectory(cache);
            File.WriteAllText(Path.Combine(cache, "door.wf"), "wf");
            Directory.CreateDirectory(Path.GetDirectoryName(own));
            File.WriteAllText(own, "take");
            // The general temporary folder is set as the cloud pack path, so clearing has to tell
            // caches apart from the user's files.
            cpm.CloudPackPath = _outside;
            try
            {
                using (LibraryTreeTests.Answer(yes: true))
                {
                    // The page's clear button (the page keeps it hidden) runs its command.
                    page.FindControl<Button>("btnClearFolder").Command.Execute(null);
                    // Clearing finishes when the path is empty.
                    LibraryTreeTests.Until(() => cpm.CloudPackPath == "");
                }
                // Only the cache folder is gone; the user's session file remains.
                Assert.False(Directory.Exists(cache));
                Assert.True(File.Exists(own));
            }
            finally
            {
                // Restores the path the app had before the test.
                cpm.CloudPackPath = before;
            }
        }

        [AvaloniaFact]
        public void General_page_prefs_wipe_leaves_the_flag_that_wipes_the_settings_at_the_next_start()
        {
            if (elvezo.ViewModels.Tools.InfoStripViewModel.Instance == null)
                MainLayoutTests.ShowMainView();
            // The flag file lives in the options base folder.
            string flag = Path.Combine(elvezoOptions.GetBaseFolderPath(), "PrefsWipe.settings");
            var page = Show(new GeneralOptionView());
            try
            {
                using (LibraryTreeTests.Answer(yes: true))
                {
                    Click(page.FindControl<Button>("btnResetPreferences"));
                    LibraryTreeTests.Until(() => File.Exists(flag));
                }
            }
            finally
            {
                // The flag is removed even on failure, so a later start of the app doesn't wipe
                // the settings; File.Delete doesn't throw if the file is missing.
                File.Delete(flag);
            }
        }

        [AvaloniaFact]
        public void Teams_page_permission_switch_sends_its_change_to_the_licence_server()
        {
            if (elvezo.ViewModels.Tools.InfoStripViewModel.Instance == null)
                MainLayoutTests.ShowMainView();
            var said = new System.Collections.Generic.List<string>();
            // Messages the app shows while this is in scope are collected into said.
            using var hearing = LibraryTreeTests.Hear(said);
            var page = Show(new TeamsOptionView());
            // The page holds exactly one TabControl; Single fails if that changes.
            var tabs = page.GetLogicalDescendants().OfType<TabControl>().Single();
            tabs.SelectedIndex = TeamsOptionViewModel.TAB_SETTINGS;
            Dispatcher.UIThread.RunJobs();
            var permissions = page.FindControl<ToggleSwitch>("tglPermissions");
            bool was = TeamsOptionViewModel.Instance.PermissionsEnabled;
            try
            {
                // No licence server answers here: the change the switch sends finds no connection.
                Click(permissions);
                // The switch flips the setting at once, before the server is reached.
                Assert.Equal(!was, TeamsOptionViewModel.Instance.PermissionsEnabled);
                // The list is read under a lock on itself; the test ends when the failed send is
                // reported.
                LibraryTreeTests.Until(() => { lock (said) return said.Any(m => m.Contains("Not connected to License Server")); });
            }
            finally
            {
                // The original permission setting is put back whatever happened.
                TeamsOptionViewModel.Instance.PermissionsEnabled = was;
            }
        }
    }
}
