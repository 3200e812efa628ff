/*
 * Drives the import window from the Database menu to its Import button. The first test imports
 * into a fresh catalogue in a temp folder; the second adds a folder to an existing import of a
 * tree catalogue. Folders are chosen through PickingMainWindow, whose Picked queue is filled
 * before Select is pressed. Dispose switches back to the last catalogue in the options, rereads
 * the imports, waits until Foley Hits is gone from the tree, and then deletes the temp folder.
 */
using System;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using elvezo;
using elvezo.MenuBinding;
using elvezo.Models;
using elvezo.ViewModels;
using elvezo.ViewModels.Tools;

namespace AppUI.Tests
{
    /// <summary>
    /// The import window's own path (Database > Import to Database, its folder picker, its Import button) into a temp
    /// catalogue the app switches to; what the worker then writes is ImportWorkerTests' part.
    /// </summary>
    public class ImportWindowTests : IDisposable
    {
        /// <summary>
        /// Unique per test instance; the first test's catalogue.db is created here.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "appui-importwin-" + Guid.NewGuid().ToString("N"));
        private static App App => (App)Avalonia.Application.Current;

        public ImportWindowTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            try
            {
                // Switches back to the catalogue from the options before the temp folder holding
                // catalogue.db is deleted.
                App.SwitchDB(elvezoOptions.Instance.MainOption.LastDBItem.ConnectionString);
                NodeTreeViewModel.Instance.ReadImports();
                LibraryTreeTests.Until(() => NodeTreeViewModel.Instance.Imports.Children.All(i => i.Title != "Foley Hits"), 60);
            }
            finally
            {
                Directory.Delete(_dir, true);
            }
        }

        [AvaloniaFact]
        public void Choosing_a_folder_names_the_import_after_it_and_import_brings_it_into_the_active_catalogue()
        {
            // The main view is shown only when the info strip singleton does not exist yet.
            if (InfoStripViewModel.Instance == null)
                MainLayoutTests.ShowMainView();
            App.SwitchDB(Path.Combine(_dir, "catalogue.db"));
            string folder = Path.Combine(_dir, "Foley Hits");
            Directory.CreateDirectory(folder);
            WaveformEditTests.WriteWav(Path.Combine(folder, "Punch.wav"), new short[22050], 22050, 1);
            // The file is backdated by a minute, so it is older than the import's scan time, which
            // the catalogue keeps only to the second.
            File.SetLastWriteTime(Path.Combine(folder, "Punch.wav"), DateTime.Now.AddMinutes(-1));
            var main = MainWindowViewModel.Instance;
            var window = ImportWindowViewModel.Instance;

            using var picking = new ManageDatabaseTests.PickingMainWindow();
            // The import view the main window holds (it focuses the name field once shown).
            var shown = new Avalonia.Controls.Window { Content = new elvezo.Views.Tools.ImportView() };
            shown.Show();
            MainMenuService.Instance.Database_Import_Files.Command.Execute(null);
            Assert.True(main.IsVisibleImportView);
            // The window keeps the kind it was last used with (a drop on an import adds to that import): New import is picked.
            window.IsNewImport = true;
            window.IsExistingImport = false;

            // Import before a folder is chosen: the window asks for one and starts nothing.
            window.ImportCommand.Execute(null);
            // With no folder chosen, SelectedPath holds the prompt and the view stays open.
            Assert.Equal("Please select a Folder.", window.SelectedPath);
            Assert.True(main.IsVisibleImportView);

            // Select: the picked folder becomes the import's folder and, while no name is typed, its name.
            picking.Picked.Enqueue(folder);
            window.SelectFolderCommand.Execute(null);
            LibraryTreeTests.Until(() => window.ImportPath == folder && window.btnSelect);
            Assert.Equal("Foley Hits", window.ImportName);
            Assert.EndsWith("Foley Hits", window.SelectedPath);

            window.ImportCommand.Execute(null);
            // Import hides the view at once. The wait then covers the run until the new import
            // appears in the tree, and the catalogue holds just the one WAV.
            Assert.False(main.IsVisibleImportView);
            LibraryTreeTests.Until(() => !main.IsImporting && NodeTreeViewModel.Instance.Imports.Children.Any(i => i.Title == "Foley Hits"), 60);
            Assert.Equal("Punch.wav", App.GetDBProvider().OnGetAllRecords().Result.Single().filename);
            shown.Close();
        }

        [AvaloniaFact]
        public void A_folder_added_to_the_existing_import_chosen_in_the_view_lands_in_that_import()
        {
            if (InfoStripViewModel.Instance == null)
                MainLayoutTests.ShowMainView();
            using var cat = new LibraryTreeTests.TreeCatalogue();
            cat.Import("Doors", "Door slam.wav");
            // The catalogue has two imports, Doors then Rain. rainId is the import the new file's
            // record should be linked to.
            long rainId = cat.Import("Rain", "Rain light.wav");
            NodeTreeViewModel.Instance.ReadImports();
            LibraryTreeTests.Until(() => NodeTreeViewModel.Instance.Imports.Children.Count == 2);
            string folder = Path.Combine(cat.Folder, "More rain");
            LibraryTreeTests.WriteWav(Path.Combine(folder, "Rain heavy.wav"));
            File.SetLastWriteTime(Path.Combine(folder, "Rain heavy.wav"), DateTime.Now.AddMinutes(-1));
            var main = MainWindowViewModel.Instance;

            using var picking = new ManageDatabaseTests.PickingMainWindow();
            var view = new elvezo.Views.Tools.ImportView();
            var shown = new Window { Width = 800, Height = 600, Content = view };
            shown.Show();
            try
            {
                MainMenuService.Instance.Database_Import_Files.Command.Execute(null);
                Dispatcher.UIThread.RunJobs();
                // The radio button is found by its label and clicked the way a user would.
                TreeCellTests.Click(shown, view.GetVisualDescendants().OfType<RadioButton>().Single(b => (string)b.Content == "Add to existing import"));

                // The import list shows the tree's imports by title; Rain (not the first) is chosen from it.
                var imports = view.FindControl<ComboBox>("cmbImportItems");
                TreeCellTests.Click(shown, imports);
                LibraryTreeTests.Until(() => imports.IsDropDownOpen);
                ComboBoxItem rain = null;
                // The open drop-down's items are searched in the window's visual tree, matching
                // the item whose text reads Rain.
                LibraryTreeTests.Until(() => (rain = shown.GetVisualDescendants().OfType<ComboBoxItem>()
                    .FirstOrDefault(i => i.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == "Rain"))) != null);
                TreeCellTests.Click(shown, rain);

                picking.Picked.Enqueue(folder);
                TreeCellTests.Click(shown, view.GetVisualDescendants().OfType<Button>().Single(b => b.Command == ImportWindowViewModel.Instance.SelectFolderCommand));
                LibraryTreeTests.Until(() => ImportWindowViewModel.Instance.ImportPath == folder && ImportWindowViewModel.Instance.btnSelect);
                TreeCellTests.Click(shown, view.GetVisualDescendants().OfType<Button>().Single(b => b.Command == ImportWindowViewModel.Instance.ImportCommand));

                // The count joins imports_sound to sound, so the wait ends only once the new file
                // is both in the catalogue and linked to an import.
                LibraryTreeTests.Until(() => !main.IsImporting && (long)cat.Scalar(
                    "SELECT count(*) FROM imports_sound i JOIN sound s ON s.id = i.idSound WHERE s.filename = 'Rain heavy.wav'") > 0, 60);
                // The link points to Rain's import id, not to Doors, the first import.
                Assert.Equal(rainId, cat.Scalar("SELECT i.idImport FROM imports_sound i JOIN sound s ON s.id = i.idSound WHERE s.filename = 'Rain heavy.wav'"));
            }
            finally
            {
                // The window is closed even if an assertion fails.
                shown.Close();
            }
        }
    }
}
