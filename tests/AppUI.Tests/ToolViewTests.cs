/*
 * Opens each docked tool of the main layout in its own headless window and checks that the right
 * view class appears, carries its view model and shows expected text. Open looks up a dockable by
 * Id, lets the app's view locator build its view, shows it, and returns the window for the caller
 * to close. Texts gathers the visible non-empty text of a view for the asserts.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using elvezo.ViewModels;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Tools;
using elvezo.Views.Documents;
using elvezo.Views.Tools;

namespace AppUI.Tests
{
    /// <summary>The tools of the main layout, each opened the way Dock opens it: the app's view locator builds the view for the layout's view model.</summary>
    public class ToolViewTests
    {
        internal static (Window, Control) Open(string id)
        {
            // Single throws if the layout holds no dockable with this Id, or more than one.
            var vm = MainLayoutTests.Dockables(MainWindowViewModel.Instance.Layout).Single(d => d.Id == id);
            var locator = new elvezo.ViewLocator();
            // Build is only called after Match accepts the view model, following the view
            // locator's contract.
            Assert.True(locator.Match(vm));
            var view = locator.Build(vm);
            // The built view does not get a DataContext here until it is set, so bindings only see
            // the view model from this line on.
            view.DataContext = vm;
            var window = new Window { Width = 1000, Height = 700, Content = view };
            window.Show();
            // Runs the queued UI jobs so that layout and bindings settle before any visual tree
            // search.
            Dispatcher.UIThread.RunJobs();
            return (window, view);
        }

        /// <summary>
        /// Empty and null texts are dropped, so an unbound or blank TextBlock does not count as
        /// shown text.
        /// </summary>
        private static string[] Texts(Control view) =>
            view.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).Where(t => !string.IsNullOrEmpty(t)).ToArray();

        [AvaloniaFact]
        public void Search_bar_details_taglist_and_command_bar_open_on_their_view_models()
        {
            var (w1, search) = Open("SearchBar");
            Assert.IsType<SearchBarView>(search);
            // The names the search bar's code looks up are there.
            Assert.NotNull(search.FindControl<Control>("txtSearchBox"));
            Assert.NotNull(search.FindControl<Control>("cmbCurFields"));

            var (w2, details) = Open("Details");
            Assert.IsType<DetailsView>(details);
            Assert.Contains("field", Texts(details));

            // The taglist shows the lists its view model holds (the default list on a fresh start).
            var (w3, taglist) = Open("Taglist");
            Assert.IsType<TaglistView>(taglist);
            // The asserts read the list back from the view model the locator was given, not from a
            // copy.
            var lists = ((TaglistViewModel)taglist.DataContext).TagList;
            Assert.NotEmpty(lists);
            Assert.Contains(lists[0].Title, Texts(taglist));

            var (w4, commandBar) = Open("CommandBar");
            Assert.IsType<CommandBarView>(commandBar);
            Assert.Contains("Sampler Slot:", Texts(commandBar));

            // Each window from Open stays open until closed here, so all four live side by side
            // during the test.
            foreach (var w in new[] { w1, w2, w3, w4 })
                w.Close();
        }

        [AvaloniaFact]
        public void Info_strip_creates_its_view_model_and_shows_it()
        {
            var strip = new InfoStripView();
            var window = new Window { Width = 1400, Height = 60, Content = strip };
            window.Show();
            Dispatcher.UIThread.RunJobs();
            // No DataContext is set by the test, so this checks that the view takes the shared
            // view model instance itself.
            Assert.Same(InfoStripViewModel.Instance, strip.DataContext);
            Assert.NotEmpty(Texts(strip));
            window.Close();
        }
    }
}
