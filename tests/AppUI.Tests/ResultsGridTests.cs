using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using elvezo.ViewModels;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Tools;

namespace AppUI.Tests
{
    /// <summary>The results grid as the app shows it: its columns, sorting by a header, the selection the other tools read.</summary>
    public class ResultsGridTests
    {
        private static string[] Shown(BHDataGrid grid) =>
            grid.GetVisibleRows().Select(r => ((SoundViewModel)r.DataContext).filename).ToArray();

        [AvaloniaFact]
        public async Task Results_view_sorts_by_a_clicked_column_and_its_selection_reaches_the_other_tools()
        {
            string dir = await SearchResultsTests.AddSounds(("zgb.wav", "Zgrid bell", "ZGRID"), ("zgc.wav", "Zgrid anvil", "ZGRID"),
                ("zga.wav", "Zgrid chime", "ZGRID"));
            var main = MainWindowViewModel.Instance;
            var tab = main.TabState;
            // The main view as the app shows it (left open, as the layout tests leave it: the dock host's close handler needs the app window).
            var (window, _) = MainLayoutTests.ShowMainView();
            var view = window.GetVisualDescendants().OfType<elvezo.Views.Documents.ResultsView>().First();
            var results = (ResultsViewModel)view.DataContext;
            try
            {
                // The loaded view hands the view model its grid; the columns take the saved header options by field name.
                var grid = view.GetVisualDescendants().OfType<BHDataGrid>().Single(g => g.Name == "dataGridResults");
                Assert.Same(grid, results.DataGrid);
                Assert.Contains("description", results.FieldItems.Select(f => f.Name));
                Assert.False(grid.Columns.Single(c => (string)c.Header == "path").IsVisible);

                SearchBarViewModel.Instance.SearchWord = "zgrid";
                SearchBarViewModel.Instance.SearchCommand.Execute(null);
                await SearchResultsTests.Until(() => Shown(grid).Length == 3);

                // A click on the Description header orders the rows by description, a second click reverses them.
                var header = grid.GetVisualDescendants().OfType<DataGridColumnHeader>().Single(h => Equals(h.Content, "description"));
                var point = header.TranslatePoint(new Point(header.Bounds.Width / 2, header.Bounds.Height / 2), window).Value;
                window.MouseDown(point, MouseButton.Left);
                window.MouseUp(point, MouseButton.Left);
                Dispatcher.UIThread.RunJobs();
                Assert.Equal(new[] { "zgc.wav", "zgb.wav", "zga.wav" }, Shown(grid));
                window.MouseDown(point, MouseButton.Left);
                window.MouseUp(point, MouseButton.Left);
                Dispatcher.UIThread.RunJobs();
                Assert.Equal(new[] { "zga.wav", "zgb.wav", "zgc.wav" }, Shown(grid));

                // Rows selected in the grid are the selection the tools work on (selected as a right-click selects, without
                // audition: clearing the waveform's markers needs the waveform view's hooks).
                main.TabState = elvezo.Model.Enum.TabStateEnum.TAB_RESULTS; // as the results tab sets it when it becomes active
                results.bPreventPlay = true;
                results.SelectAllRecords();
                await SearchResultsTests.Until(() => results.SelectedSounds.Count == 3);
                Assert.Equal(new[] { "zga.wav", "zgb.wav", "zgc.wav" }, results.SelectedSounds.Select(s => s.filename).OrderBy(f => f));
                Assert.Equal(new[] { "zga.wav", "zgb.wav", "zgc.wav" }, main.GetFilesInfo().Select(s => s.filename).OrderBy(f => f));

                // One row: the details panel takes it.
                results.bPreventPlay = true;
                grid.SelectedItem = results.SoundTable.Single(s => s.filename == "zgb.wav");
                await SearchResultsTests.Until(() => results.SelectedSounds.Count == 1);
                Assert.Equal("zgb.wav", Assert.Single(results.SelectedSounds).filename);
                Assert.Equal("zgb.wav", main.GetFileInfo().filename);
                Assert.Equal("zgb.wav", DetailsViewModel.Instance.CurSoundViewModel.filename);
            }
            finally
            {
                results.SelectedSounds = new();
                results.bPreventPlay = false;
                main.TabState = tab;
                SearchBarViewModel.Instance.SearchWord = "";
                Directory.Delete(dir, true);
            }
        }
    }
}
