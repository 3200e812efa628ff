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
using elvezo.Chunks;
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

                // Rows selected in the grid are the selection the tools work on. Selected without audition (bPreventPlay): an
                // auditioning selection clears the waveform's markers through WaveformViewModel.ClearMarkerControls, a hook
                // the built waveform view does not set yet.
                main.TabState = elvezo.Model.Enum.TabStateEnum.TAB_RESULTS; // as the results tab sets it when it becomes active
                results.bPreventPlay = true;
                results.SelectAllRecords();
                await SearchResultsTests.Until(() => results.SelectedSounds.Count == 3);
                Assert.Equal(new[] { "zga.wav", "zgb.wav", "zgc.wav" }, results.SelectedSounds.Select(s => s.filename).OrderBy(f => f));
                Assert.Equal(new[] { "zga.wav", "zgb.wav", "zgc.wav" }, main.GetFilesInfo().Select(s => s.filename).OrderBy(f => f));

                // One row: the details panel takes it.
                results.bPreventPlay = true;
                grid.SelectedItems.Clear(); // the row the search selected first is still the grid's current one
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
        [AvaloniaFact]
        public async Task Font_size_of_the_document_strip_menu_and_the_size_slider_size_the_results_cells()
        {
            string dir = await SearchResultsTests.AddSounds(("zfont.wav", "Zfont bell", "ZFONT"));
            var (window, view) = MainLayoutTests.ShowMainView();
            var resultsView = view.GetVisualDescendants().OfType<elvezo.Views.Documents.ResultsView>().First();
            var results = (ResultsViewModel)resultsView.DataContext;
            double was = results.ResultsListFontSize;
            TextBlock Cell() => resultsView.GetVisualDescendants().OfType<TextBlock>().FirstOrDefault(t => t.Text == "zfont.wav");
            try
            {
                SearchBarViewModel.Instance.SearchWord = "zfont";
                SearchBarViewModel.Instance.SearchCommand.Execute(null);
                await SearchResultsTests.Until(() => Cell() != null);

                // 18 pt chosen in the strip's menu sizes the cells at once and is the stored size.
                MainLayoutTests.PickDocumentsMenu(view, "Font Size", "18 pt");
                Assert.Equal(18, Cell().FontSize);
                Assert.Equal(18, elvezo.Models.elvezoOptions.Instance.MainOption.ResultsListFontSize);

                // The Size slider writes the same size: one step up with its key.
                var slider = resultsView.GetVisualDescendants().OfType<Slider>().Single(s => s.Name == "FontSizeSlider");
                slider.Focus();
                window.KeyPress(Key.Right, RawInputModifiers.None, PhysicalKey.ArrowRight, null);
                Dispatcher.UIThread.RunJobs();
                Assert.Equal(19, elvezo.Models.elvezoOptions.Instance.MainOption.ResultsListFontSize);
                Assert.Equal(19, Cell().FontSize);
            }
            finally
            {
                results.ResultsListFontSize = was;
                SearchBarViewModel.Instance.SearchWord = "";
                Directory.Delete(dir, true);
            }
        }

        [AvaloniaFact]
        public async Task Metadata_view_lists_the_chunks_of_the_selected_file()
        {
            string dir = await SearchResultsTests.AddSounds(("zmeta.wav", "Zmeta door", "ZMETA"));
            string path = Path.Combine(dir, "zmeta.wav");
            // The file's chunks as the app's chunk classes write them: bext, LIST, iXML and cue between fmt and data.
            var list = new LISTChunk { Artist = "Zmeta Jane" };
            list.Load();
            var cue = new CueChunk();
            cue.CuePoints.Add(new CuePoint { dwIdentifier = 1, dwPosition = 4000, fccChunk = "data", dwSampleOffset = 4000 });
            cue.Rebuild();
            Chunk[] chunks = { new BextChunk { Description = "Zmeta heavy door" }, list,
                new iXmlChunk(new Chunk(0, "iXML", System.Text.Encoding.UTF8.GetBytes("<?xml version=\"1.0\"?><BWFXML><SCENE>12</SCENE></BWFXML>"))), cue };
            using (var w = new BinaryWriter(File.Create(path)))
            {
                w.Write("RIFF"u8.ToArray()); w.Write(0); w.Write("WAVEfmt "u8.ToArray());
                w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(44100); w.Write(88200); w.Write((short)2); w.Write((short)16);
                foreach (var c in chunks) { c.Align(2); c.Save(w); }
                w.Write("data"u8.ToArray()); w.Write(8000); w.Write(new byte[8000]);
                w.Seek(4, SeekOrigin.Begin); w.Write((int)w.BaseStream.Length - 8);
            }
            var main = MainWindowViewModel.Instance;
            var tab = main.TabState;
            var results = ResultsViewModel.Instance;
            Window window = null;
            try
            {
                SearchBarViewModel.Instance.SearchWord = "zmeta";
                SearchBarViewModel.Instance.SearchCommand.Execute(null);
                await SearchResultsTests.Until(() => results.SoundTable.Count == 1);
                main.TabState = elvezo.Model.Enum.TabStateEnum.TAB_RESULTS;
                results.SelectedSounds = results.SoundTable.ToList();

                // The Metadata tab opened on the selected sound lists its chunks.
                var meta = MetadataViewModel.Instance;
                var view = new elvezo.ViewLocator().Build(meta);
                view.DataContext = meta;
                window = new Window { Width = 600, Height = 700, Content = view };
                window.Show();
                Dispatcher.UIThread.RunJobs();
                string Section(string name) => string.Join("|", view.FindControl<TreeViewItem>(name).Items.OfType<TreeViewItem>()
                    .Select(i => ((TextBlock)((StackPanel)i.Header).Children[0]).Text));
                Assert.Contains("Description: Zmeta heavy door", Section("treeBext"));
                Assert.Contains("Zmeta Jane", Section("treeLIST"));
                Assert.Contains("<SCENE>12</SCENE>", Section("treeIXML"));
                Assert.Contains("4000", Section("treeCUE"));
                Assert.False(view.FindControl<TreeViewItem>("treeID3v2").IsVisible);
            }
            finally
            {
                window?.Close();
                results.SelectedSounds = new();
                main.TabState = tab;
                SearchBarViewModel.Instance.SearchWord = "";
                Directory.Delete(dir, true);
            }
        }
    }
}
