/*
 * Runs Database menu commands on a catalogue that ManageDatabaseTests makes and activates.
 * Commands are reached either as MainWindowViewModel menu items looked up by label or by clicking
 * through the menu bar. Confirmations are answered yes with LibraryTreeTests.Answer, and
 * LibraryTreeTests.Until waits for messages or file changes because the commands finish later.
 * Results are checked against the catalogue file itself with ManageDatabaseTests.Scalar.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Headless.XUnit;
using elvezo.ViewModels;
using Utils = elvezo.Helper.Utils;

namespace AppUI.Tests
{
    /// <summary>
    /// The Database menu's items for the current catalogue, as the main window shows them, on a catalogue made and
    /// activated with ManageDatabaseTests' helpers (which also put the app's own catalogue back and remove the files).
    /// </summary>
    public class DatabaseMenuTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own helper, which
        /// Dispose disposes.
        /// </summary>
        private readonly ManageDatabaseTests _dbs = new();

        public void Dispose() => _dbs.Dispose();

        /// <summary>
        /// Labels must match exactly, including the underscore in "_Database"; Single throws if a
        /// label matches no item or more than one.
        /// </summary>
        private static ICommand Item(string label) =>
            MainWindowViewModel.Instance.MenuViewModel.Items.Single(i => i.Label == "_Database").Children.Single(i => i.Label == label).Command;

        [AvaloniaFact]
        public void Database_menu_clears_renames_and_refuses_to_delete_or_share_the_active_catalogue()
        {
            var db = _dbs.Make("Menu");
            _dbs.Activate(db);
            _dbs.AddSounds("Door slam.wav", "Rain light.wav");
            // The path is kept before the rename so the old file can be queried and checked for
            // afterwards.
            string old = db.FullPath;

            using (LibraryTreeTests.Answer(yes: true))
            {
                Item("Clear All Records in Database").Execute(null);
                LibraryTreeTests.Until(() => _dbs.Shown("All Local Records Removed"), 60);
            }
            // The count is read straight from the catalogue file, not from the results list.
            Assert.Equal(0L, ManageDatabaseTests.Scalar(old, "Select count(*) From sound"));

            // The open catalogue is never deleted; without a database server licence nothing is shared.
            Item("Delete Current Database").Execute(null);
            Item("Share Database with Team").Execute(null);
            LibraryTreeTests.Until(() => _dbs.Shown("currently Active") && _dbs.Shown("Database Server License NOT Found"));
            Assert.True(File.Exists(old));
            // The search covers the whole database folder, subfolders included, for a copy whose
            // name starts with "(S)"; none may exist.
            Assert.Empty(Directory.GetFiles(Utils.GetAppDatabasePath(), "(S)" + Path.GetFileName(old), SearchOption.AllDirectories));

            // "[..^4]" drops the last four characters of the stem before "Renamed" is appended, so
            // a stem "Test_Menu" would become "Test_Renamed.db".
            string renamed = Path.Combine(Path.GetDirectoryName(old), Path.GetFileNameWithoutExtension(old)[..^4] + "Renamed.db");
            // The dialog hook is saved and restored in the finally block, so the stubbed answer
            // doesn't reach other tests.
            var input = Utils.OnInputDialog;
            try
            {
                // The stub answers with the stem only; the wait below expects the file to reappear
                // under the name with ".db".
                Utils.OnInputDialog = (_, _, _, _, _) => Task.FromResult(Path.GetFileNameWithoutExtension(renamed));
                Item("Rename Current Database").Execute(null);
                LibraryTreeTests.Until(() => File.Exists(renamed) && !File.Exists(old));
            }
            finally
            {
                Utils.OnInputDialog = input;
            }
        }

        [AvaloniaFact]
        public void Remove_duplicate_records_from_the_menu_takes_the_removed_rows_off_the_results_list()
        {
            var db = _dbs.Make("Twice");
            _dbs.Activate(db);
            // The same folder imported twice: each file has a second record.
            _dbs.AddSounds("Door slam.wav", "Rain light.wav");
            _dbs.AddSounds("Door slam.wav", "Rain light.wav");
            var results = elvezo.ViewModels.Documents.ResultsViewModel.Instance;
            // Two files imported twice give four rows, which the wait below expects before
            // removing duplicates.
            results.DoSearch(false);
            LibraryTreeTests.Until(() => results.SoundTable.Count == 4);

            using (MainMenuTests.MenuBar(out var bar))
            using (LibraryTreeTests.Answer(yes: true))
            {
                MainMenuTests.Pick(bar, "Database", "Remove 'Duplicate Records'");
                LibraryTreeTests.Until(() => _dbs.Shown("2 Duplicates were Removed"), 60);
            }
            LibraryTreeTests.Until(() => results.SoundTable.Count == 2);
            // This counts how many of the ids still listed are also in the file; 2 means the list
            // holds only the rows that survived.
            Assert.Equal(2L, ManageDatabaseTests.Scalar(db.FullPath, $"Select count(*) From sound Where id in ({string.Join(",", results.SoundTable.Select(r => r.id))})"));
        }
    }
}
