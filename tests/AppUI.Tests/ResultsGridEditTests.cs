/*
 * Drives the main view's results grid and details panel with headless mouse and keyboard input.
 * Search opens the main view, runs a search through the search bar, and waits for the expected
 * rows with row 0 selected. Cell scrolls a row and column into view and returns the realized cell;
 * Click presses at a visual's centre and flushes the dispatcher. Tests add sounds to the
 * catalogue, or import them into a temporary one, act on the grid, then check the catalogue
 * through a separate read-only SQLite connection, plus the view models and cells. Settings a test
 * changes are restored before CleanUp closes the window and deletes the temporary folder.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using elvezo;
using elvezo.Model.Enum;
using elvezo.Models;
using elvezo.Services;
using elvezo.ViewModels;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Tools;
using Un4seen.Bass;

namespace AppUI.Tests
{
    /// <summary>The results grid worked with the mouse and keys: the first row after a search, sorting by length, a cell edit.</summary>
    public class ResultsGridEditTests
    {
        /// <summary>The main view as the app shows it with the rows the search bar finds for <paramref name="word"/>.</summary>
        private static async Task<(Window window, BHDataGrid grid)> Search(string word, int rows, double width = 1400, double height = 900)
        {
            // The default size is 1400x900; two tests pass 1280x770 instead.
            var (window, view) = MainLayoutTests.ShowMainView(width, height);
            var grid = view.GetVisualDescendants().OfType<BHDataGrid>().Single(g => g.Name == "dataGridResults");
            SearchBarViewModel.Instance.SearchWord = word;
            SearchBarViewModel.Instance.SearchCommand.Execute(null);
            // This waits on both the visible row count and row 0 being selected, because callers
            // use SelectedItem as the first row.
            await SearchResultsTests.Until(() => grid.GetVisibleRows().Count() == rows && grid.SelectedIndex == 0);
            return (window, grid);
        }

        // The cell of the field's column in the row, scrolled into view as the user scrolls to it.
        private static DataGridCell Cell(BHDataGrid grid, int row, string field)
        {
            // The column is matched by header text equal to the field name; Single throws if there
            // is none or more than one.
            var column = grid.Columns.Single(c => (string)c.Header == field);
            // Rows and cells off screen may not exist as controls. The item and column are
            // scrolled into view and the dispatcher run before the cell is searched for.
            grid.ScrollIntoView(((System.Collections.IList)grid.ItemsSource)[row], column);
            Dispatcher.UIThread.RunJobs();
            // The row is matched by its index in the items, not by its place on screen.
            var gridRow = grid.GetVisibleRows().OfType<DataGridRow>().Single(r => r.GetIndex() == row);
            // The cell is the one whose Content is this column's element for this row.
            return gridRow.GetVisualDescendants().OfType<DataGridCell>().Single(c => c.Content == column.GetCellContent(gridRow));
        }

        private static void Click(Window window, Visual target, int times = 1)
        {
            // The press lands at the target's centre, converted to window coordinates.
            var point = target.TranslatePoint(new Point(target.Bounds.Width / 2, target.Bounds.Height / 2), window).Value;
            // times = 2 gives a double click as two down/up pairs at the same point.
            for (int i = 0; i < times; i++)
            {
                window.MouseDown(point, MouseButton.Left);
                window.MouseUp(point, MouseButton.Left);
            }
            Dispatcher.UIThread.RunJobs();
        }

        private static void CleanUp(Window window, string dir)
        {
            // Playback is stopped first so no stream keeps running into the next test.
            SoundPlayer.Instance.Stop();
            ResultsViewModel.Instance.SelectedSounds = new();
            SearchBarViewModel.Instance.SearchWord = "";
            window.Close();
            // The folder holding the test's sounds is deleted with everything in it.
            Directory.Delete(dir, true);
        }

        [AvaloniaFact]
        public async Task Length_header_sorts_the_rows_by_their_length()
        {
            // Five sounds sharing "zlen" so that one search finds exactly these rows.
            string dir = await SearchResultsTests.AddSounds(("zlena.wav", "Zlen a", "ZLEN"), ("zlenb.wav", "Zlen b", "ZLEN"),
                ("zlenc.wav", "Zlen c", "ZLEN"), ("zlend.wav", "Zlen d", "ZLEN"), ("zlene.wav", "Zlen e", "ZLEN"));
            var db = ((App)Application.Current).GetDBProvider();
            // Worked case: by seconds the order is a (0.8), e (1.5), c (2), b (3), d (12). As
            // plain strings, "12" would sort before "2" and give a, e, d, c, b, so the first
            // assertion tells the two sorts apart.
            var lengths = new System.Collections.Generic.Dictionary<string, double>
                { ["zlena.wav"] = 0.8, ["zlenb.wav"] = 3, ["zlenc.wav"] = 2, ["zlend.wav"] = 12, ["zlene.wav"] = 1.5 };
            foreach (var sound in (await db.OnGetAllRecords()).Where(s => lengths.ContainsKey(s.filename)))
            {
                sound.length = lengths[sound.filename];
                // Each changed record is written back before the search, so the grid reads the new
                // lengths.
                await db.OnUpdateSound(sound);
            }
            var (window, grid) = await Search("zlen", 5);
            try
            {
                // The first click sorts up, the second down, by the number of seconds (not by the shown text).
                grid.ScrollIntoView(grid.SelectedItem, grid.Columns.Single(c => (string)c.Header == "length"));
                Dispatcher.UIThread.RunJobs();
                var header = grid.GetVisualDescendants().OfType<DataGridColumnHeader>().Single(h => Equals(h.Content, "length"));
                // The first click sorts ascending and the second descending.
                Click(window, header);
                Assert.Equal(new[] { "zlena.wav", "zlene.wav", "zlenc.wav", "zlenb.wav", "zlend.wav" },
                    grid.GetVisibleRows().Select(r => ((SoundViewModel)r.DataContext).filename));
                Click(window, header);
                Assert.Equal(new[] { "zlend.wav", "zlenb.wav", "zlenc.wav", "zlene.wav", "zlena.wav" },
                    grid.GetVisibleRows().Select(r => ((SoundViewModel)r.DataContext).filename));
            }
            finally
            {
                CleanUp(window, dir);
            }
        }

        [AvaloniaFact]
        public async Task First_row_is_selected_after_an_import_and_a_click_on_it_plays_it()
        {
            // A GUID in the folder name keeps separate runs from sharing files.
            string dir = Path.Combine(Path.GetTempPath(), "appui-first-" + System.Guid.NewGuid().ToString("N"));
            string library = Path.Combine(dir, "Zfirst");
            Directory.CreateDirectory(library);
            SearchResultsTests.WriteWav(Path.Combine(library, "zfira.wav"), 4.0);
            SearchResultsTests.WriteWav(Path.Combine(library, "zfirb.wav"), 4.0);
            var app = (App)Application.Current;
            var (window, view) = MainLayoutTests.ShowMainView();
            var grid = view.GetVisualDescendants().OfType<BHDataGrid>().Single(g => g.Name == "dataGridResults");
            var results = ResultsViewModel.Instance;
            var player = SoundPlayer.Instance;
            // The selected file's stream runs (the output mixer runs all the time).
            bool Running() => Bass.BASS_ChannelIsActive(player.Streams[0]) == BASSActive.BASS_ACTIVE_PLAYING;
            // The app switches to a catalogue file inside the temporary folder; the finally block
            // switches back to the options' last database.
            app.SwitchDB(Path.Combine(dir, "catalogue.db"));
            try
            {
                // The import lists its records and selects the first without playing it; the details show it.
                var import = ImportWindowViewModel.Instance;
                import.ImportPath = library;
                import.ImportName = "Zfirst";
                import.IsNewImport = true;
                import.ImportCommand.Execute(null);
                // The import is not awaited. The wait ends once the importing flag clears, two
                // rows show and row 0 is selected.
                await SearchResultsTests.Until(() => !MainWindowViewModel.Instance.IsImporting && grid.GetVisibleRows().Count() == 2
                    && grid.SelectedIndex == 0, 60000);
                var first = results.SoundTable[0];
                Assert.Same(first, grid.SelectedItem);
                Assert.Same(first, Assert.Single(results.SelectedSounds));
                Assert.Equal(first.filename, DetailsViewModel.Instance.CurSoundViewModel.filename);
                // Selecting the first imported row must not start playback.
                Assert.False(Running());

                // The first click on that row plays it: the player's position moves on.
                Click(window, Cell(grid, 0, "filename"));
                await SearchResultsTests.Until(() => Running() && Bass.BASS_ChannelGetPosition(player.Streams[0]) > 0);
                Assert.Equal(first.filename, MainWindowViewModel.Instance.SelectedSound.filename);
                // The position is sampled and must grow, so a stream that started but stalled
                // still fails.
                long at = Bass.BASS_ChannelGetPosition(player.Streams[0]);
                await SearchResultsTests.Until(() => Bass.BASS_ChannelGetPosition(player.Streams[0]) > at);
                Assert.True(Bass.BASS_ChannelGetPosition(player.Streams[0]) > at);
            }
            finally
            {
                player.Stop();
                results.SelectedSounds = new();
                window.Close();
                // The app returns to the database the options name as the last one used.
                app.SwitchDB(elvezoOptions.Instance.MainOption.LastDBItem.ConnectionString);
                NodeTreeViewModel.Instance.ReadImports();
                // The imports are re-read and awaited until "Zfirst" has gone, so later tests
                // don't see it in the library tree.
                LibraryTreeTests.Until(() => NodeTreeViewModel.Instance.Imports.Children.All(i => i.Title != "Zfirst"), 60);
                // The folder, including its catalogue file, is deleted only after the app has
                // switched away from that file.
                Directory.Delete(dir, true);
            }
        }

        [AvaloniaFact]
        public async Task Header_right_click_opens_the_fields_panel_whose_show_all_shows_the_hidden_columns()
        {
            string dir = await SearchResultsTests.AddSounds(("zfld.wav", "Zfld", "ZFLD"));
            var (window, grid) = await Search("zfld", 1);
            var results = ResultsViewModel.Instance;
            // Fields hidden now are recorded, because "Show all" makes them visible; the finally
            // block hides them again.
            var hidden = results.FieldItems.Where(f => !f.IsVisible).ToList();
            try
            {
                // Precondition: the path column starts hidden.
                Assert.False(grid.Columns.Single(c => (string)c.Header == "path").IsVisible);
                var header = grid.GetVisualDescendants().OfType<DataGridColumnHeader>().Single(h => Equals(h.Content, "description"));
                var point = header.TranslatePoint(new Point(header.Bounds.Width / 2, header.Bounds.Height / 2), window).Value;
                window.MouseDown(point, MouseButton.Right);
                window.MouseUp(point, MouseButton.Right);
                Dispatcher.UIThread.RunJobs();
                // The popup belongs to the ResultsView that contains the grid.
                var panel = grid.FindAncestorOfType<elvezo.Views.Documents.ResultsView>().FindControl<Popup>("popupFieldsPanel");
                Assert.True(panel.IsOpen);
                // The check boxes are captured before "Show all" is clicked, so the later
                // assertion needs these same boxes to update in place.
                var fields = ((Control)panel.Child).GetVisualDescendants().OfType<CheckBox>().ToList();
                Assert.Contains(fields, c => Equals(c.Content, "path") && c.IsChecked == false);

                Click(window, ((Control)panel.Child).GetVisualDescendants().OfType<Button>().Single(b => b.Name == "btnShowAllFields"));
                Assert.True(grid.Columns.Single(c => (string)c.Header == "path").IsVisible);
                Assert.Contains(fields, c => Equals(c.Content, "path") && c.IsChecked == true);
            }
            finally
            {
                foreach (var field in hidden)
                    field.IsVisible = false;
                // The header option is saved so the stored column layout again matches the hidden
                // fields.
                elvezoOptions.Instance.SaveHeaderOption();
                CleanUp(window, dir);
            }
        }

        [AvaloniaFact]
        public async Task Description_cell_edited_in_the_grid_reaches_the_catalogue_and_the_details()
        {
            string dir = await SearchResultsTests.AddSounds(("zcell.wav", "Zcell old text", "ZCELL"));
            var main = MainWindowViewModel.Instance;
            // Version and the database-only setting are saved here and restored in the finally
            // block.
            var version = main.Version;
            bool databaseOnly = elvezoOptions.Instance.MetadataUCSOption.IsEditDatabaseOnly;
            var (window, grid) = await Search("zcell", 1);
            try
            {
                main.Version = VersionControl.Advanced;
                elvezoOptions.Instance.MetadataUCSOption.IsEditDatabaseOnly = true;

                // A double click on the description cell opens its editor, which holds the focus (playback and the keys leave it).
                Click(window, Cell(grid, 0, "description"), 2);
                // The cell is fetched again because opening the editor replaced its content.
                var editor = Cell(grid, 0, "description").GetVisualDescendants().OfType<elvezo.Theme.UI.Controls.AutoCompleteBox>().Single();
                Assert.Equal("Zcell old text", editor.Text);
                editor.TextBox.Focus();
                Dispatcher.UIThread.RunJobs();
                // HasFocus is true while the editor holds the focus, and false after Enter
                // commits.
                Assert.True(elvezo.Helper.Utils.HasFocus);
                // Selecting all first makes the typed text replace the old description.
                editor.TextBox.SelectAll();
                window.KeyTextInput("Zcell new text");
                window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
                Dispatcher.UIThread.RunJobs();
                Assert.False(elvezo.Helper.Utils.HasFocus);

                // Enter commits: the catalogue row, the grid's cell and the details panel take the new text.
                string Description()
                {
                    // A separate read-only connection reads the stored value. With pooling off,
                    // disposing it really closes the file.
                    using var conn = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={elvezoOptions.Instance.MainOption.LastDBItem.ConnectionString};Pooling=False;Mode=ReadOnly");
                    conn.Open();
                    using var cmd = conn.CreateCommand();
                    cmd.CommandText = "SELECT description FROM sound WHERE filename = 'zcell.wav'";
                    return cmd.ExecuteScalar() as string;
                }
                var details = DetailsViewModel.Instance;
                // The save is not awaited, so the test polls until both the catalogue and the
                // details row show the new text.
                await SearchResultsTests.Until(() => Description() == "Zcell new text" && details.DetailsItem.Any(d => d.field == "description" && (string)d.value == "Zcell new text"));
                Assert.Equal("Zcell new text", Description());
                Assert.Equal("Zcell new text", details.DetailsItem.Single(d => d.field == "description").value);
                // After commit the cell's content is a TextBlock again, holding the new text.
                Assert.Equal("Zcell new text", ((TextBlock)Cell(grid, 0, "description").Content).Text);
            }
            finally
            {
                main.Version = version;
                elvezoOptions.Instance.MetadataUCSOption.IsEditDatabaseOnly = databaseOnly;
                CleanUp(window, dir);
            }
        }

        [AvaloniaFact]
        public async Task A_cell_edit_keeps_the_records_year_month_day_dates_in_the_catalogue_while_the_row_shows_them_in_the_local_form()
        {
            string dir = await SearchResultsTests.AddSounds(("zdate.wav", "Zdate old text", "ZDATE"));
            var db = ((App)Application.Current).GetDBProvider();
            var sound = (await db.OnGetAllRecords()).Single(s => s.filename == "zdate.wav");
            // The dates are stored as year-month-day strings before the search loads the row.
            sound.date_added = "2021-03-04";
            sound.original_date = "2019-07-21";
            await db.OnUpdateSound(sound);
            var main = MainWindowViewModel.Instance;
            var version = main.Version;
            bool databaseOnly = elvezoOptions.Instance.MetadataUCSOption.IsEditDatabaseOnly;
            var (window, grid) = await Search("zdate", 1);
            // The record's columns as the catalogue holds them.
            string Stored(string column)
            {
                using var conn = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={elvezoOptions.Instance.MainOption.LastDBItem.ConnectionString};Pooling=False;Mode=ReadOnly");
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = $"SELECT {column} FROM sound WHERE filename = 'zdate.wav'";
                return cmd.ExecuteScalar() as string;
            }
            try
            {
                main.Version = VersionControl.Advanced;
                elvezoOptions.Instance.MetadataUCSOption.IsEditDatabaseOnly = true;
                var row = (SoundViewModel)grid.SelectedItem;
                // The row shows the dates in the local short form; in an en-US culture, for
                // example, "2021-03-04" shows as "3/4/2021".
                Assert.Equal(new System.DateTime(2021, 3, 4).ToShortDateString(), row.date_added);
                Assert.Equal(new System.DateTime(2019, 7, 21).ToShortDateString(), row.original_date);

                // The description edited in its cell and committed with Enter: the record is saved with its dates as stored.
                Click(window, Cell(grid, 0, "description"), 2);
                var editor = Cell(grid, 0, "description").GetVisualDescendants().OfType<elvezo.Theme.UI.Controls.AutoCompleteBox>().Single();
                editor.TextBox.Focus();
                editor.TextBox.SelectAll();
                window.KeyTextInput("Zdate new text");
                window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
                // Once the description is saved, both dates must still be year-month-day, so
                // saving the row must not write the local form back.
                await SearchResultsTests.Until(() => Stored("description") == "Zdate new text");
                Assert.Equal("Zdate new text", Stored("description"));
                Assert.Equal("2021-03-04", Stored("date_added"));
                Assert.Equal("2019-07-21", Stored("original_date"));
            }
            finally
            {
                main.Version = version;
                elvezoOptions.Instance.MetadataUCSOption.IsEditDatabaseOnly = databaseOnly;
                CleanUp(window, dir);
            }
        }

        [AvaloniaFact]
        public async Task Keywords_ticked_in_the_details_fields_panel_get_an_editable_details_row()
        {
            string dir = await SearchResultsTests.AddSounds(("zkey.wav", "Zkey", "ZKEY"));
            var db = ((App)Application.Current).GetDBProvider();
            var sound = (await db.OnGetAllRecords()).Single(s => s.filename == "zkey.wav");
            sound.keywords = "knock wood";
            await db.OnUpdateSound(sound);
            var details = DetailsViewModel.Instance;
            var options = elvezoOptions.Instance;
            // The display mode and the keywords field's visibility are saved here and restored in
            // the finally block.
            bool userDefined = options.DetailsPanelOption.IsUserDefinedDisplay;
            var keywords = details.FieldItems.Single(f => f.Name == "keywords");
            bool keywordsShown = keywords.IsVisible;
            // The edition is set to Ultra for the rest of the method, and the using declaration
            // disposes it when the method ends.
            using var edition = TreeCellTests.Edition(VersionControl.Ultra);
            options.DetailsPanelOption.IsUserDefinedDisplay = false;
            // Keywords starts hidden, so the tick below is what shows its row. IsSkipRefresh is
            // lowered only around this change.
            keywords.IsSkipRefresh = false;
            keywords.IsVisible = false;
            keywords.IsSkipRefresh = true;
            // The grid is opened at 1280x770 rather than the default size.
            var (window, grid) = await Search("zkey", 1, 1280, 770);
            try
            {
                // The details settings: the user-defined display switched on, then its fields button, inside the settings.
                // The Details panel shown (as the View menu shows it: another panel of its dock may be the one shown, and
                // the panels earlier tests added may have pushed its tab out of the strip).
                var main = grid.FindAncestorOfType<elvezo.Views.MainView>();
                // The Details panel is shown through the factory, the way the View menu shows it.
                elvezo.ViewModels.elvezoFactory.Instance.ShowHidePanelForDetails(DetailsPanelType.Details);
                Dispatcher.UIThread.RunJobs();
                var view = main.GetVisualDescendants().OfType<elvezo.Views.Tools.DetailsView>().Single();
                Click(window, view.FindControl<Button>("btnMoreOption"));
                var settings = (Control)view.FindControl<Popup>("popupMoreOptions").Child;
                // The toggle is found by its OnContent text.
                Click(window, settings.GetVisualDescendants().OfType<ToggleSwitch>().Single(t => Equals(t.OnContent, "User Defined Display")));
                Assert.True(details.IsUserDefinedDisplay);
                Click(window, view.FindControl<Button>("btnFieldsPanel"));
                var fields = view.FindControl<Popup>("popupFieldsPanel");
                Assert.True(fields.IsOpen);

                // Keywords, which the results grid has no column for, ticked there: the details show its editable row.
                Click(window, ((Control)fields.Child).GetVisualDescendants().OfType<CheckBox>().Single(c => Equals(c.Content, "keywords")));
                Dispatcher.UIThread.RunJobs();
                // The details row is found by the field of its data item, not by its position in
                // the grid.
                var row = view.FindControl<BHDataGrid>("dataGridDetails").GetVisibleRows().Select(r => r.DataContext).OfType<elvezo.Models.Tools.DetailPanelModel>().Single(d => d.field == "keywords");
                Assert.Equal("knock wood", row.value);
                Assert.True(row.isEditable);
            }
            finally
            {
                // Keywords visibility, both popups and the display mode are put back before
                // cleanup.
                keywords.IsVisible = keywordsShown;
                details.IsVisibleFieldsPanel = false;
                details.IsVisibleMoreOptionPanel = false;
                options.DetailsPanelOption.IsUserDefinedDisplay = userDefined;
                CleanUp(window, dir);
            }
        }

        [AvaloniaFact]
        public async Task Pitch_slider_dragged_by_hand_at_the_default_window_size_stops_between_its_ends()
        {
            string dir = await SearchResultsTests.AddSounds(("zpitch.wav", "Zpitch", "ZPITCH"));
            var pitch = PitchSliderViewModel.Instance;
            // The slider's value is saved here and written back in the finally block.
            var was = pitch.sliderPitch;
            var (window, grid) = await Search("zpitch", 1, 1280, 770);
            try
            {
                // The selected row lets the slider be set; its thumb is dragged 40 px to the right.
                Assert.True(pitch.IsPitchSliderEnabled);
                var slider = grid.FindAncestorOfType<elvezo.Views.MainView>().GetVisualDescendants().OfType<Slider>().Single(s => s.Name == "sliderPitch");
                var thumb = slider.GetVisualDescendants().OfType<Thumb>().Single();
                // The drag starts at the thumb's centre, converted to window coordinates.
                var from = thumb.TranslatePoint(new Point(thumb.Bounds.Width / 2, thumb.Bounds.Height / 2), window).Value;
                double before = slider.Value;
                window.MouseDown(from, MouseButton.Left);
                // The two moves are made with the left button held, at 20 px and then 40 px, so
                // the thumb is dragged in steps.
                window.MouseMove(from + new Point(20, 0), RawInputModifiers.LeftMouseButton);
                window.MouseMove(from + new Point(40, 0), RawInputModifiers.LeftMouseButton);
                window.MouseUp(from + new Point(40, 0), MouseButton.Left);
                Dispatcher.UIThread.RunJobs();
                // The value must rise yet stay below Maximum, so a 40 px drag must not jump to the
                // slider's end.
                Assert.True(slider.Value > before);
                Assert.True(slider.Value < slider.Maximum);
            }
            finally
            {
                // The slider's value is restored before cleanup.
                pitch.sliderPitch = was;
                CleanUp(window, dir);
            }
        }
    }
}
