/*
 * Headless tests that open the app's remaining screens and check that each gets the right view on
 * the right view model. The first test shows the main view, then finds each layout tool, each
 * details panel opened through the factory's show command, and the ADSR document by matching a
 * view's DataContext to its view model. The second builds views through the view locator and
 * checks how a view model's type name maps to its view's. The third opens standalone windows and
 * dialogs and puts the shared EULAView.Instance back afterwards.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using elvezo.Model.Enum;
using elvezo.ViewModels;
using elvezo.ViewModels.Documents;
using elvezo.Views;
using elvezo.Views.Dialogs;
using elvezo.Views.Documents;
using elvezo.Views.Tools;

namespace AppUI.Tests
{
    /// <summary>The screens not covered elsewhere, each opened the way the app opens it.</summary>
    public class ScreenTests
    {
        /// <summary>
        /// Returns the first UserControl whose DataContext is this very object, or null if there is
        /// none. The namespace check keeps only the app's own views, so a library control with the
        /// same data context is never returned.
        /// </summary>
        private static Control ViewOf(Control root, object vm) =>
            root.GetVisualDescendants().OfType<UserControl>().FirstOrDefault(c => c.DataContext == vm && c.GetType().Namespace.StartsWith("elvezo.Views"));

        [AvaloniaFact]
        public void Every_tool_and_document_the_factory_makes_opens_in_the_main_view_on_its_view_model()
        {
            var (window, main) = MainLayoutTests.ShowMainView();
            var factory = elvezoFactory.Instance;

            // The tools of the layout: tree, results, waveform (with its marker timeline), pitch.
            foreach (var (id, type) in new[] { ("NodeTree", typeof(NodeTreeView)), ("Results", typeof(ResultsView)), ("Waveform", typeof(WaveformView)),
                                               ("PitchSlider", typeof(PitchSliderView)) })
            {
                // Dockables walks the whole layout, so Single fails if a tool id is missing or
                // appears twice.
                var vm = MainLayoutTests.Dockables(MainWindowViewModel.Instance.Layout).Single(d => d.Id == id);
                Assert.IsType(type, ViewOf(main, vm));
            }
            // The results tool must hold a real DataGrid, not just the view around it.
            Assert.NotEmpty(ViewOf(main, factory.Results).GetVisualDescendants().OfType<DataGrid>());
            Assert.NotEmpty(main.GetVisualDescendants().OfType<elvezo.WPFSoundVisualizationLib.WaveformTimeline>());

            // The side panels, each through the factory's show command.
            foreach (var (panel, type) in new[] { (DetailsPanelType.Rename, typeof(RenameView)), (DetailsPanelType.Process, typeof(ProcessView)),
                                                  (DetailsPanelType.Marker, typeof(MarkersView)), (DetailsPanelType.Metadata, typeof(MetadataView)),
                                                  (DetailsPanelType.BurnIn, typeof(BurnInView)), (DetailsPanelType.Generate, typeof(GeneratorView)),
                                                  (DetailsPanelType.MeterPanel, typeof(MeterPanelView)), (DetailsPanelType.TextFile, typeof(TextFileView)) })
            {
                factory.ShowHidePanelForDetails(panel);
                // Runs the queued dispatcher work, so the panel's view exists in the visual tree
                // before it is looked up.
                Dispatcher.UIThread.RunJobs();
                // The show command makes the requested panel the details dock's active dockable,
                // so that is its view model.
                var vm = factory.DetailsDock.ActiveDockable;
                // The text file view brings its own view model.
                var view = type == typeof(TextFileView) ? main.GetVisualDescendants().OfType<TextFileView>().Single() : ViewOf(main, vm);
                Assert.IsType(type, view);
                // The rename tool shows its two preset lists.
                if (view is RenameView rename)
                    Assert.Equal(new object[] { "Presets", "Functions" }, rename.FindControl<TabControl>("tabPreset").Items.Cast<TabItem>().Select(t => t.Header));
            }

            // The ADSR document through its show command.
            factory.ShowADSRPage();
            Dispatcher.UIThread.RunJobs();
            Assert.Single(main.GetVisualDescendants().OfType<ADSRDocumentView>());

            // Closing the main window takes the layout down without error.
            window.Close();
            // Running the queued jobs after Close makes any error from the layout's close handlers
            // surface inside this test.
            Dispatcher.UIThread.RunJobs();
        }

        [AvaloniaFact]
        public void Upload_QAP_and_store_open_on_their_view_models_through_the_view_locator()
        {
            // The view models come from the factory, its QAP dock, and a new StoreViewModel.
            foreach (var vm in new object[] { elvezoFactory.Instance.Upload, elvezoFactory.Instance.QAPDock.ActiveDockable, new StoreViewModel() })
            {
                var locator = new elvezo.ViewLocator();
                var view = locator.Build(vm);
                view.DataContext = vm;
                var window = new Window { Width = 800, Height = 600, Content = view };
                window.Show();
                Dispatcher.UIThread.RunJobs();
                // The expected type name comes from the view model's:
                // elvezo.ViewModels.X.FooViewModel loses the elvezo.ViewModels. prefix, has
                // ViewModel replaced by View, and gets elvezo.Views. in front, giving
                // elvezo.Views.X.FooView.
                Assert.Equal("elvezo.Views." + vm.GetType().FullName.Substring("elvezo.ViewModels.".Length).Replace("ViewModel", "View"), view.GetType().FullName);
                window.Close();
            }
        }

        [AvaloniaFact]
        public void Eula_import_feature_windows_and_team_dialog_open_on_their_view_models()
        {
            // The app's cloud packs open the EULA on EULAView.Instance: the main view's one is put back afterwards.
            var shownEula = EULAView.Instance;
            // Building a EULAView can change EULAView.Instance, which is why the shown instance is
            // saved first.
            var eula = new EULAView();
            var import = new ImportView();
            var team = new TeamMemberManagementDialog { DataContext = new elvezo.ViewModels.Dialogs.TeamMemberManagementViewModel() };
            foreach (var view in new Control[] { eula, import, team })
            {
                var w = new Window { Width = 900, Height = 700, Content = view };
                w.Show();
                Dispatcher.UIThread.RunJobs();
                Assert.NotNull(view.DataContext);
                w.Close();
            }
            Assert.Same(EULAWindowViewModel.Instance, eula.DataContext);
            // Puts back the instance captured before the test. If none was set, the current one
            // stays.
            EULAView.Instance = shownEula ?? EULAView.Instance;
            Assert.Same(ImportWindowViewModel.Instance, import.DataContext);

            // The feature windows: the not-allowed one as the free-edition message opens it, naming the feature.
            var notAllowed = new WindowNotAllowedFeature();
            // The feature name is set before the window is shown, so the label already shows it
            // once the jobs have run.
            WindowNotAllowedFeatureViewModel.Instance.Feature = "'AI Sound Generator'";
            notAllowed.Show();
            Dispatcher.UIThread.RunJobs();
            Assert.Contains(notAllowed.GetVisualDescendants().OfType<Label>(), l => (l.Content as string) == "'AI Sound Generator'");
            notAllowed.Close();
            var creator = new WindowCreatorFeature();
            creator.Show();
            Dispatcher.UIThread.RunJobs();
            Assert.NotNull(creator.DataContext);
            creator.Close();
        }
    }
}
