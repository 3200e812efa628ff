using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Dock.Model.Core;
using elvezo.Helper;
using elvezo.MenuBinding;
using elvezo.Model.Enum;
using elvezo.Theme.UI.Controls;
using elvezo.ViewModels;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Tools;
using elvezo.Views;

namespace AppUI.Tests
{
    /// <summary>
    /// The main menu as the main window shows it where there is no system menu bar: the NativeMenuBar above the main view,
    /// its items clicked with the mouse as a user picks them.
    /// </summary>
    public class MainMenuTests : IDisposable
    {
        private static MainWindowViewModel Main => MainWindowViewModel.Instance;

        /// <summary>The menu bar's item with this header: a top-level item, or one of the open item's submenu.</summary>
        private static MenuItem Item(Control owner, string header)
        {
            Dispatcher.UIThread.RunJobs();
            var items = owner is MenuItem open ? open.GetLogicalChildren().OfType<MenuItem>() : owner.GetVisualDescendants().OfType<MenuItem>();
            return items.Single(i => i.Header as string == header);
        }

        /// <summary>A left click in the middle of the item, on the window or popup that shows it.</summary>
        internal static void Click(Control item)
        {
            // Pointers hit what was last drawn: the window is drawn as it stands first.
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
            Dispatcher.UIThread.RunJobs();
            var top = TopLevel.GetTopLevel(item);
            var at = item.TranslatePoint(new Point(item.Bounds.Width / 2, item.Bounds.Height / 2), top).Value;
            top.MouseDown(at, MouseButton.Left);
            top.MouseUp(at, MouseButton.Left);
            Dispatcher.UIThread.RunJobs();
        }

        private readonly MainWindow _before = MainWindow.Instance;
        private readonly MainWindow _window;
        private readonly MainView _mainView;
        private readonly bool _licence = Main.IsVisibleLicenseView;
        private readonly Func<PointerEventArgs, Point> _position = Main.GetMousePosition;
        private readonly (Func<InfoMessage, Task>, Func<string, string, string, string, bool, Task<string>>, Action<string, string>, Panel) _handlers =
            (Utils.OnShowMessage, Utils.OnInputDialog, Utils.OnStatusText, Utils.MainInfoBar);

        /// <summary>
        /// A main window of this test's app (one an earlier test made is drawn by that test's platform, which has ended), on
        /// the app's main window view model as App sets it, past the licence view as the user closes it; it shows the app's
        /// messages while the test runs.
        /// </summary>
        public MainMenuTests()
        {
            _window = new TransferCommandTests.StartedMainWindow();
            _window.Show();
            // Its main view stays as the tests keep it (the views it would dock are other tests' to show).
            _mainView = _window.GetVisualDescendants().OfType<MainView>().Single();
            _mainView.DataContext = null;
            _window.DataContext = Main;
            // The window's press handler, as its start-up on opening (skipped here) hands it on.
            Main.GetMousePosition = _window.GetMousePosition;
            Main.IsVisibleLicenseView = false;
            Dispatcher.UIThread.RunJobs();
        }

        public void Dispose()
        {
            Main.IsVisibleImportView = false;
            Main.IsVisibleLicenseView = _licence;
            Main.MenuViewModel = MainMenuService.Instance.GetMainMenu();
            Main.MenuItems = Main.MenuViewModel.Items;
            _window.DataContext = null;
            _mainView.ClearValue(StyledElement.DataContextProperty);
            Main.GetMousePosition = _position;
            (Utils.OnShowMessage, Utils.OnInputDialog, Utils.OnStatusText, Utils.MainInfoBar) = _handlers;
            // Hidden, not closed (its views stay with the view models): a window left shown keeps the next one's from
            // being hit.
            _window.Hide();
            MainWindow.Instance = _before;
        }

        /// <summary>Opens each menu of the path on the menu bar (or an open menu's window) in turn and clicks its last item, as a user picks it.</summary>
        internal static void Pick(Control bar, params string[] path)
        {
            Control owner = bar;
            foreach (var header in path)
            {
                var item = Item(owner, header);
                Click(item);
                owner = item;
            }
        }

        /// <summary>
        /// The menu bar of a main window set up as for this class's tests, the app's messages and dialogs left with the
        /// caller's handlers; disposing puts it all back.
        /// </summary>
        internal static IDisposable MenuBar(out NativeMenuBar bar)
        {
            var menu = new MainMenuTests();
            (Utils.OnShowMessage, Utils.OnInputDialog, Utils.OnStatusText, Utils.MainInfoBar) = menu._handlers;
            bar = menu._window.GetVisualDescendants().OfType<NativeMenuBar>().Single();
            return menu;
        }

        [AvaloniaFact]
        public void Menu_bar_shows_the_main_menu_and_its_items_run_their_commands()
        {
            var window = _window;
            var fts = MainMenuService.Instance.Database_Indexing_FTS_Virtual_Table;
            try
            {
                Dispatcher.UIThread.RunJobs();
                var bar = window.GetVisualDescendants().OfType<NativeMenuBar>().Single();
                Assert.True(bar.IsEffectivelyVisible);
                Assert.Equal(new[] { "Actions", "Database", "View", "Help" },
                    bar.GetVisualDescendants().OfType<MenuItem>().Select(i => i.Header as string));

                // Database > Import to Database opens the import view.
                Main.IsVisibleImportView = false;
                var database = Item(bar, "Database");
                Click(database);
                Assert.True(database.IsSubMenuOpen);
                Click(Item(database, "Import to Database"));
                Assert.True(Main.IsVisibleImportView);
                Main.IsVisibleImportView = false;
                ImportWindowViewModel.Instance.Clear();

                // View > Hide/Show Left Sidebar takes the library tree out of the layout and puts it back.
                var view = Item(bar, "View");
                Click(view);
                Click(Item(view, "Hide/Show Left Sidebar"));
                Assert.DoesNotContain("NodeTree", MainLayoutTests.Dockables(Main.Layout).Select(d => d.Id));
                Click(view);
                Click(Item(view, "Hide/Show Left Sidebar"));
                Assert.Contains("NodeTree", MainLayoutTests.Dockables(Main.Layout).Select(d => d.Id));

                // An item checked after the menu is shown shows its check.
                fts.IsChecked = true;
                Click(database);
                var indexing = Item(database, "Indexing");
                Click(indexing);
                var shown = Item(indexing, "FTS Virtual Table");
                Assert.Equal(MenuItemToggleType.CheckBox, shown.ToggleType);
                Assert.True(shown.IsChecked);
                Assert.False(Item(indexing, "Description+Filename").IsChecked);
            }
            finally
            {
                fts.IsChecked = false;
            }
        }

        [AvaloniaFact]
        public async Task Keys_the_menu_shows_run_their_items()
        {
            string dir = await SearchResultsTests.AddSounds(("menukey.wav", "Menu key door", "DOORS"));
            var rows = (await ((elvezo.App)Application.Current).GetDBProvider().OnGetAllRecords()).Where(s => s.folder == dir).Select(s => new SoundViewModel(s)).ToList();
            var taglist = TaglistViewModel.Instance;
            var documents = MainLayoutTests.Dockables(Main.Layout).OfType<IDock>().First(d => d.VisibleDockables?.OfType<ResultsViewModel>().Any() == true);
            var (shown, tab) = (documents.ActiveDockable, Main.TabState);
            // A results row selected on the results tab, the default taglist open.
            documents.ActiveDockable = documents.VisibleDockables.OfType<ResultsViewModel>().First();
            Main.TabState = TabStateEnum.TAB_RESULTS;
            ResultsViewModel.Instance.SelectedSounds = rows;
            taglist.SelectedTag = taglist.TagList[0];
            taglist.SelectedTag.TagChildren.Clear();
            try
            {
                // T, as the menu shows on Actions > Add to Taglist, adds the row to the taglist.
                _window.KeyPress(Key.T, RawInputModifiers.None, PhysicalKey.T, "t");
                Assert.Equal(new[] { "menukey.wav" }, taglist.SelectedTag.TagChildren.Select(t => t.FileName));

                // Ctrl+, (View > Options Page) shows the options page.
                _window.KeyPress(Key.OemComma, RawInputModifiers.Control, PhysicalKey.Comma, ",");
                Assert.IsType<OptionsViewModel>(documents.ActiveDockable);
            }
            finally
            {
                documents.ActiveDockable = shown;
                Main.TabState = tab;
                ResultsViewModel.Instance.SelectedSounds = new();
                taglist.SelectedTag.TagChildren.Clear();
                Directory.Delete(dir, true);
            }
        }

        [AvaloniaFact]
        public void Messages_left_open_cover_no_button_of_the_licence_view()
        {
            var licence = LicenseWindowViewModel.Instance;
            var (tab, trial) = (licence.SelectedTabIndex, licence.IsVisibleTrialTab);
            Main.IsVisibleLicenseView = true;
            licence.SelectedTabIndex = LicenseWindowViewModel.TAB_WELCOME;
            try
            {
                // Messages the app shows as catalogues are switched, each staying until the user closes it.
                foreach (var name in new[] { "Foley", "Ambience", "Doors", "Weather", "Vehicles" })
                    Utils.ShowMessage(LogEventType.Information, "Open Database:", "'" + name + "' is now activated.");
                Dispatcher.UIThread.RunJobs();
                var bars = Utils.MainInfoBar.Children.OfType<BHInfoBar>().ToList();
                Assert.Equal(5, bars.Count(b => b.IsEffectivelyVisible));

                // None lies over the button, which takes its click.
                var server = _window.GetVisualDescendants().OfType<Button>().Single(b => b.Name == "btnLANServer");
                Rect Placed(Visual v) => new(v.TranslatePoint(new Point(), _window).Value, v.Bounds.Size);
                Assert.DoesNotContain(bars, b => Placed(b).Intersects(Placed(server)));
                Click(server);
                Assert.Equal(LicenseWindowViewModel.TAB_LANSERVER, licence.SelectedTabIndex);
            }
            finally
            {
                (licence.SelectedTabIndex, licence.IsVisibleTrialTab) = (tab, trial);
                // The activation tab, shown again, scans the devices anew.
                if (tab == LicenseWindowViewModel.TAB_ACTIVATION)
                    LibraryTreeTests.Until(() => LicenceViewTests.Scanned(licence));
            }
        }

        [AvaloniaFact]
        public void Share_refusal_shows_its_action_button_which_opens_the_licence_page()
        {
            string dir = Directory.CreateTempSubdirectory("appui-share-").FullName;
            string path = Environment.GetEnvironmentVariable("PATH");
            try
            {
                string record = MainCommandTests.RecordingOpener(dir);
                var database = Item(_window.GetVisualDescendants().OfType<NativeMenuBar>().Single(), "Database");
                Click(database);
                Click(Item(database, "Share Database with Team"));
                Dispatcher.UIThread.RunJobs();
                var refusal = Utils.MainInfoBar.Children.OfType<BHInfoBar>().Single(b => b.Title == "Database Server License NOT Found:");
                var action = Assert.IsType<Button>(refusal.ActionButton);
                Assert.Equal("Get Database Server License", action.Content);

                Click(action);
                LibraryTreeTests.Until(() => File.Exists(record));
                Assert.Equal(new[] { "https://vendor.example/kb/database-sharing-and-sync/" }, File.ReadAllLines(record));
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
                Directory.Delete(dir, true);
            }
        }

        [AvaloniaFact]
        public void Help_create_log_for_support_shows_the_log_panel_with_deep_logging_and_hides_it_again()
        {
            var factory = elvezoFactory.Instance;
            var bar = _window.GetVisualDescendants().OfType<NativeMenuBar>().Single();
            try
            {
                Pick(bar, "Help", "Create Log For Support");
                Assert.Same(factory.ExtraLog, factory.DetailsDock.ActiveDockable);
                Assert.True(elvezo.Helper.Utils.IsDebugLog);

                Pick(bar, "Help", "Create Log For Support");
                Assert.DoesNotContain(factory.ExtraLog, factory.DetailsDock.VisibleDockables);
                Assert.False(elvezo.Helper.Utils.IsDebugLog);
            }
            finally
            {
                if (factory.DetailsDock.VisibleDockables.Contains(factory.ExtraLog))
                    factory.ShowHidePanelForDetails(elvezo.Model.Enum.DetailsPanelType.CreateLog);
            }
        }
    }
}
