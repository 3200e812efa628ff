/*
 * Tests of the main window's file commands, run against the app's shared singletons and its open
 * catalogue. The constructor brings the main window up and starts collecting the app's messages
 * into _said, which Said searches. Rows writes silent WAVs under a per-test temp folder, adds
 * their records in one transaction, reads them back and puts their rows in the results list. Each
 * test then drives a MainWindowViewModel command and checks the disk, the catalogue through Ids,
 * the lists and the messages. Because the state is shared, Dispose puts back the tab, removes the
 * added rows, empties the selection and the selected tag, and deletes the temp folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using elvezo;
using elvezo.Database.Domain.Entities;
using elvezo.Helper;
using elvezo.Model.Enum;
using elvezo.Models;
using elvezo.ViewModels;
using elvezo.ViewModels.Documents;

namespace AppUI.Tests
{
    /// <summary>
    /// The main window's file commands as the menus and keys call them: new catalogue, import files, delete records and
    /// files (results list and taglist), remove offline records, show folder contents and select all, on records the
    /// test adds to the app's open catalogue and small WAVs it writes.
    /// </summary>
    public class FileCommandTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own uniquely named temp folder. Dispose deletes it
        /// recursively and also removes the results rows whose folder is exactly this path.
        /// </summary>
        private readonly string _dir = Directory.CreateTempSubdirectory("appui-filecmd-").FullName;
        /// <summary>
        /// Holds the messages collected by the hook started in the constructor. Said reads it under
        /// a lock on the list itself.
        /// </summary>
        private readonly List<string> _said = new();
        private readonly IDisposable _hearing;
        /// <summary>
        /// Captured at construction, before Rows switches to the results tab, so that Dispose can
        /// restore it.
        /// </summary>
        private readonly TabStateEnum _tab = MainWindowViewModel.Instance.TabState;
        private static App App => (App)Avalonia.Application.Current;

        public FileCommandTests()
        {
            // The main window is brought up before the message hook is attached.
            TransferCommandTests.MainWindowUp();
            _hearing = LibraryTreeTests.Hear(_said);
        }

        public void Dispose()
        {
            // The hook is detached first, so nothing said during the cleanup below is recorded.
            _hearing.Dispose();
            MainWindowViewModel.Instance.TabState = _tab;
            var results = ResultsViewModel.Instance;
            // ToList takes a snapshot of the matching rows, so SoundTable is not changed while it
            // is being enumerated.
            foreach (var r in results.SoundTable.Where(r => r.folder == _dir).ToList()) results.SoundTable.Remove(r);
            results.SelectedSounds = new();
            // The null-conditional covers tests that never selected a tag. In the taglist test it
            // clears the two tag rows added there.
            TaglistViewModel.Instance.SelectedTag?.TagChildren.Clear();
            // The recursive delete also takes the subfolders, such as Doors, Rain and Moved/Rain.
            Directory.Delete(_dir, true);
        }

        private bool Said(string text)
        {
            // This is a substring match, so a test can look for a fragment of a longer message.
            lock (_said) return _said.Any(m => m.Contains(text));
        }

        // Silent 16-bit mono WAVs added to the app's open catalogue; their results rows, shown in the results list.
        private List<SoundViewModel> Rows(params string[] names)
        {
            // All records go in under one transaction, which is committed before the read-back
            // below.
            var db = App.GetDBProvider();
            db.BeginTransaction();
            foreach (var name in names)
            {
                string path = Path.Combine(_dir, name);
                // A name may carry a subfolder, as Path.Combine("Doors", "slam.wav") does, so its
                // folder is created first.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // 2400 zero samples at 24000 Hz mono last 0.1 s, which matches the length stored
                // in the record.
                WaveformEditTests.WriteWav(path, new short[2400], 24000, 1);
                db.AddSound(new Sound
                {
                    folder = Path.GetDirectoryName(path), filename = Path.GetFileName(path), path = path, description = name, sample_rate = 24000,
                    channels = 1, bit_depth = 16, length = 0.1, is_split = 0, is_cloudpack = 0,
                }).GetAwaiter().GetResult();
            }
            db.CommitTransaction();
            var paths = names.Select(n => Path.Combine(_dir, n)).ToList();
            // Rows are found by full path and ordered by their position in names, so rows[i]
            // always belongs to names[i]. For example, Rows("a.wav", "b.wav", "c.wav") gives b.wav
            // as rows[1], whatever order the catalogue returns.
            var rows = db.OnGetAllRecords().GetAwaiter().GetResult().Where(s => paths.Contains(s.path)).OrderBy(s => paths.IndexOf(s.path))
                .Select(s => new SoundViewModel(s)).ToList();
            foreach (var r in rows) ResultsViewModel.Instance.SoundTable.Add(r);
            // Every test that uses Rows starts on the results tab. The taglist test switches away
            // afterwards, and Dispose restores the tab saved in _tab.
            MainWindowViewModel.Instance.TabState = TabStateEnum.TAB_RESULTS;
            return rows;
        }

        /// <summary>
        /// Reads the ids of all records in the open catalogue afresh on each call. id.Value
        /// requires every record to have an id.
        /// </summary>
        private static List<long> Ids() => App.GetDBProvider().OnGetAllRecords().GetAwaiter().GetResult().Select(s => s.id.Value).ToList();

        [AvaloniaFact]
        public void New_catalogue_is_created_under_the_typed_name_and_a_name_with_illegal_characters_makes_none()
        {
            var main = MainWindowViewModel.Instance;
            var input = Utils.OnInputDialog;
            string before = elvezoOptions.Instance.MainOption.LastDBItem.FullPath;
            // Six hex characters of a new Guid make the name unique to this run, so a leftover
            // file cannot satisfy the File.Exists wait below.
            string name = "Foley " + Guid.NewGuid().ToString("N")[..6];
            string file = Path.Combine(Utils.GetAppDatabasePath(), name + ".db");
            // The app opens a chosen catalogue only once its main window has loaded.
            main.IsInitializing = false;
            try
            {
                // The input dialog is replaced by a delegate that answers at once. The illegal
                // name is tried first, and the test checks for its message and that no "bad*" file
                // exists.
                Utils.OnInputDialog = (_, _, _, _, _) => Task.FromResult("bad:name?");
                main.NewDBCommand.Execute(false);
                LibraryTreeTests.Until(() => Said("That File Name Contained Invalid Characters"));
                Assert.Empty(Directory.GetFiles(Utils.GetAppDatabasePath(), "bad*"));

                Utils.OnInputDialog = (_, _, _, _, _) => Task.FromResult(name);
                main.NewDBCommand.Execute(false);
                // The new catalogue is made and then activated by a callback; the test goes back only after that.
                LibraryTreeTests.Until(() => File.Exists(file) && main.SelectedHotSwapDB?.FullPath == file && main.SelectedHotSwapDB.IsOpened, 60);
                // A non-empty file shows the catalogue was written, not merely created.
                Assert.True(new FileInfo(file).Length > 0);
            }
            finally
            {
                Utils.OnInputDialog = input;
                // Back to the catalogue the app had open, as picking it in the catalogue box does.
                main.ProcessHotSwapDBBox(before);
                // The test waits until the previous catalogue is selected and open again before
                // IsInitializing goes back to true.
                LibraryTreeTests.Until(() => main.SelectedHotSwapDB?.FullPath == before && main.SelectedHotSwapDB.IsOpened, 60);
                main.IsInitializing = true;
                // Pooled SQLite connections can keep the new catalogue's file open; clearing every
                // pool lets the files below be deleted.
                Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
                // The name + "*" pattern also removes any side files that start with the
                // catalogue's name.
                foreach (var f in Directory.GetFiles(Utils.GetAppDatabasePath(), name + "*")) File.Delete(f);
            }
        }

        [AvaloniaFact]
        public void Import_files_opens_the_import_window_on_the_dropped_folder_and_waits_while_an_import_runs()
        {
            var main = MainWindowViewModel.Instance;
            string folder = Path.Combine(_dir, "Ambience");
            Directory.CreateDirectory(folder);
            var window = ImportWindowViewModel.Instance;
            try
            {
                // The view is hidden first, so the assertion below shows that ImportFiles itself
                // made it visible.
                main.IsVisibleImportView = false;
                main.ImportFiles(new[] { folder });
                Assert.True(main.IsVisibleImportView);
                Assert.Equal(folder, window.ImportPath);
                Assert.StartsWith("Ambience", window.ImportName);

                // The menu item while another import runs: no window, a message.
                main.IsVisibleImportView = false;
                // IsImporting is set by hand with no import actually running. The finally block
                // sets it back to false.
                main.IsImporting = true;
                main.ImportFilesCommand.Execute(null);
                Assert.False(main.IsVisibleImportView);
                Assert.True(Said("Importing in Progress:"));
            }
            finally
            {
                main.IsImporting = false;
                main.IsVisibleImportView = false;
                // The singleton import window is cleared, since ImportFiles filled its path and
                // name above.
                window.Clear();
            }
        }

        [AvaloniaFact]
        public void Delete_record_and_delete_file_take_the_selected_rows_out_after_the_question()
        {
            var main = MainWindowViewModel.Instance;
            var results = ResultsViewModel.Instance;
            // Each part of the test below uses its own row, and rows[2] is never selected.
            var rows = Rows("a.wav", "b.wav", "c.wav");

            // Delete Record: the records leave the catalogue and the list, their files stay.
            results.SelectedSounds = new() { rows[0] };
            using (LibraryTreeTests.Answer(yes: true))
            {
                main.DeleteRecordCommand.Execute(null);
                LibraryTreeTests.Until(() => !results.SoundTable.Contains(rows[0]));
            }
            // The record is gone from the catalogue, while its WAV is still on disk.
            Assert.DoesNotContain(rows[0].id.Value, Ids());
            Assert.True(File.Exists(rows[0].GetFullPath()));

            // Delete File answered No: nothing goes.
            results.SelectedSounds = new() { rows[1] };
            // answered is set by the callback given to Answer, so the wait ends once the No has
            // been given.
            bool answered = false;
            using (LibraryTreeTests.Answer(yes: false, () => answered = true))
            {
                main.DeleteFileCommand.Execute(null);
                LibraryTreeTests.Until(() => answered);
            }
            LibraryTreeTests.Until(() => true);
            Assert.True(File.Exists(rows[1].GetFullPath()));
            Assert.Contains(rows[1], results.SoundTable);

            // Answered Yes: the file goes and its row leaves the list; the record stays for Remove Offline Media.
            using (LibraryTreeTests.Answer(yes: true))
            {
                main.DeleteFileCommand.Execute(null);
                LibraryTreeTests.Until(() => !File.Exists(rows[1].GetFullPath()));
            }
            LibraryTreeTests.Until(() => !results.SoundTable.Contains(rows[1]));
            Assert.Contains(rows[1].id.Value, Ids());
            // The unselected row is untouched, which shows the commands act only on the selected
            // rows.
            Assert.Contains(rows[2], results.SoundTable);
        }

        [AvaloniaFact]
        public void Delete_file_on_the_taglist_deletes_the_selected_tags_files_and_takes_them_off_the_list()
        {
            var main = MainWindowViewModel.Instance;
            var taglist = TaglistViewModel.Instance;
            var rows = Rows("tag1.wav", "tag2.wav");
            // The first tag is taken and emptied, so its children are exactly the two rows added
            // below.
            taglist.SelectedTag = taglist.TagList[0];
            taglist.SelectedTag.TagChildren.Clear();
            ResultsViewModel.Instance.SelectedSounds = rows;
            // The results selection, both rows, is added to the selected tag, producing the tag
            // children checked next.
            main.AddTaglistCommand.Execute(null);
            main.TabState = TabStateEnum.TAB_TAGLIST;
            var tags = taglist.SelectedTag.TagChildren.ToList();
            Assert.Equal(2, tags.Count);
            // Only the first tag child is selected; the second is the one expected to survive.
            taglist.SelectedSounds = new() { tags[0] };

            using (LibraryTreeTests.Answer(yes: true))
            {
                main.DeleteFileCommand.Execute(null);
                LibraryTreeTests.Until(() => !taglist.SelectedTag.TagChildren.Contains(tags[0]));
            }
            Assert.False(File.Exists(rows[0].GetFullPath()));
            Assert.True(File.Exists(rows[1].GetFullPath()));
            Assert.Contains(tags[1], taglist.SelectedTag.TagChildren);
        }

        [AvaloniaFact]
        public void Relinking_moved_split_files_puts_them_and_their_sound_in_the_folder_they_were_found_in()
        {
            var main = MainWindowViewModel.Instance;
            // A stereo take split into two mono files, listed as one sound beside them; the files were then moved.
            var parts = Rows("rain.L.wav", "rain.R.wav");
            var sound = new SoundViewModel(parts[0].Model, true) { filename = "rain.wav", path = Path.Combine(_dir, "rain.wav"), is_split = -2 };
            parts.ForEach(sound.AddSplitSound);
            string moved = Path.Combine(_dir, "Moved", "Rain");
            Directory.CreateDirectory(moved);
            // Both part files are moved into Moved/Rain, so the paths recorded for them no longer
            // exist.
            parts.ForEach(p => File.Move(p.path, Path.Combine(moved, p.filename)));
            try
            {
                // Searched for from the catalogue's folder, and relinked as the question is answered Yes.
                using var yes = LibraryTreeTests.Answer(true);
                // The search starts at the temp folder, one level above Moved/Rain.
                main.RelinkMissingSplitFiles(sound, _dir);
                LibraryTreeTests.Until(() => Said("Split Files Relinked:"), 60);
                Assert.All(parts, p => Assert.Equal(moved, p.folder));
                Assert.Equal(moved, sound.folder);
            }
            finally
            {
                // The part rows must be removed here because their folder is now Moved/Rain, which
                // the exact folder match in Dispose would not find.
                parts.ForEach(p => ResultsViewModel.Instance.SoundTable.Remove(p));
            }
        }

        [AvaloniaFact]
        public void Remove_offline_records_takes_out_the_records_whose_files_are_gone()
        {
            var main = MainWindowViewModel.Instance;
            var rows = Rows("here.wav", "gone.wav");
            // Only gone.wav's file is deleted, which leaves its record pointing at a missing file.
            File.Delete(rows[1].GetFullPath());

            using (LibraryTreeTests.Answer(yes: true))
            {
                main.RemoveOfflineRecordsCommand.Execute(null);
                LibraryTreeTests.Until(() => Said("records removed from the database"), 60);
            }
            var ids = Ids();
            Assert.Contains(rows[0].id.Value, ids);
            Assert.DoesNotContain(rows[1].id.Value, ids);
        }

        [AvaloniaFact]
        public void Build_all_waveforms_from_the_menu_builds_only_the_missing_cache_files_when_asked_to()
        {
            var main = MainWindowViewModel.Instance;
            var rows = Rows("cached.wav", "uncached.wav");
            // The first row selected, as a click on it leaves it; its cache file is there already.
            ResultsViewModel.Instance.SelectedSounds = new() { rows[0] };
            // Cache paths are made for both rows, but only the first file is created. Its text
            // content lets the final check show it was not rewritten.
            string cached = main.CreateCachePath(rows[0], false), uncached = main.CreateCachePath(rows[1], false);
            Directory.CreateDirectory(Path.GetDirectoryName(cached));
            File.WriteAllText(cached, "kept");

            // The build worker's handlers, as the main window's start-up on loading (skipped here) hands them on.
            var work = (System.ComponentModel.DoWorkEventHandler)Delegate.CreateDelegate(typeof(System.ComponentModel.DoWorkEventHandler), main, "buildWaveformWorker_DoWork");
            main.buildWaveformWorker.DoWork += work;
            main.buildWaveformWorker.RunWorkerCompleted += main.buildWaveformWorker_RunWorkerCompleted;
            try
            {
                using var menu = MainMenuTests.MenuBar(out var bar);
                // SecondaryButton is the answer given to the build question. The completion
                // message waited for below shows it selects Build Missing.
                using var answer = LibraryTreeTests.Answer("SecondaryButton");
                // Menu items are found by their labels, and the spaces and >> are part of the
                // submenu's text.
                MainMenuTests.Pick(bar, "Actions", "Waveform   >>", "Build All Waveforms");
                LibraryTreeTests.Until(() => Said("Waveform Building Completed (Build Missing)"), 60);
            }
            finally
            {
                main.buildWaveformWorker.DoWork -= work;
                main.buildWaveformWorker.RunWorkerCompleted -= main.buildWaveformWorker_RunWorkerCompleted;
            }
            Assert.True(File.Exists(uncached));
            // The cached file still reads "kept", while the uncached path now exists.
            Assert.Equal("kept", File.ReadAllText(cached));
        }

        [AvaloniaFact]
        public void Show_folder_contents_lists_the_selected_sounds_folder_and_select_all_selects_every_row()
        {
            var main = MainWindowViewModel.Instance;
            var results = ResultsViewModel.Instance;
            // Two sounds sit in Doors and one in Rain, so showing the folder of slam.wav should
            // leave exactly the two Doors rows.
            var rows = Rows(Path.Combine("Doors", "slam.wav"), Path.Combine("Doors", "creak.wav"), Path.Combine("Rain", "light.wav"));
            // The results list as the app shows it: the view locator builds its view (its grid is the one Select All selects in).
            var view = new ViewLocator().Build(results);
            view.DataContext = results;
            var window = new Window { Width = 1000, Height = 700, Content = view };
            window.Show();
            // Pending dispatcher jobs are run, so the view is built and shown before the commands
            // execute.
            Dispatcher.UIThread.RunJobs();
            try
            {
                results.SelectedSounds = new() { rows[0] };
                main.ShowFolderContentsCommand.Execute(null);
                LibraryTreeTests.Until(() => results.SoundTable.Count == 2 && results.SoundTable.All(s => s.folder == Path.Combine(_dir, "Doors")), 60);
                // The names are sorted before comparing, so the order of the list is not checked.
                Assert.Equal(new[] { "creak.wav", "slam.wav" }, results.SoundTable.Select(s => s.filename).OrderBy(n => n));

                // Selected without audition: an auditioning selection clears the markers of the waveform view, not shown here.
                results.bPreventPlay = true;
                main.SelectAllRecordsCommand.Execute(null);
                LibraryTreeTests.Until(() => results.SelectedSounds.Count == 2);
            }
            finally
            {
                // The window is closed even when an assertion fails, so it does not stay open for
                // later tests.
                window.Close();
            }
        }

        [AvaloniaFact]
        public void Open_in_wave_editor_names_the_missing_editor_when_no_second_editor_is_set()
        {
            var apps = elvezoOptions.Instance.TargetAppsOption;
            // Both editor paths live in a shared options object, so they are saved here and
            // restored in finally.
            var (primary, secondary) = (apps.PrimaryWaveEditorPath, apps.SecondaryWaveEditorPath);
            using var edition = TreeCellTests.Edition(VersionControl.Ultra);
            try
            {
                // The primary editor points at a path under the temp folder that is never created,
                // and the secondary editor is left empty.
                apps.PrimaryWaveEditorPath = Path.Combine(_dir, "Editor");
                apps.SecondaryWaveEditorPath = "";
                elvezo.MenuBinding.MainMenuService.Instance.Action_Open_In_Wave_Editor.Command.Execute(null);
                Assert.True(Said("'Editor' is Missing."));
                Assert.False(Said("is not set"));
            }
            finally
            {
                (apps.PrimaryWaveEditorPath, apps.SecondaryWaveEditorPath) = (primary, secondary);
            }
        }
    }
}
