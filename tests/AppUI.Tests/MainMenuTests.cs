using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using elvezo.MenuBinding;
using elvezo.ViewModels;
using elvezo.ViewModels.Tools;
using elvezo.Views;

namespace AppUI.Tests
{
    /// <summary>
    /// The main menu as the main window shows it where there is no system menu bar: the NativeMenuBar above the main view,
    /// its items clicked with the mouse as a user picks them.
    /// </summary>
    public class MainMenuTests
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
        private static void Click(MenuItem item)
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

        /// <summary>Opens each menu of the path on the menu bar in turn and clicks its last item, as a user picks it.</summary>
        internal static void Pick(NativeMenuBar bar, params string[] path)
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
        /// The menu bar of a main window of this test's app on the app's main window view model, past the licence view as the
        /// user closes it; disposing puts the window, the view model and its menu back.
        /// </summary>
        internal static System.IDisposable MenuBar(out NativeMenuBar bar)
        {
            // A main window of this test's app: one an earlier test made is drawn by that test's platform, which has ended.
            var before = MainWindow.Instance;
            MainWindow.Instance = null;
            TransferCommandTests.MainWindowUp();
            var window = MainWindow.Instance;
            bool licence = Main.IsVisibleLicenseView;
            // The window on the app's main window view model, as App sets it; its main view stays as the tests keep it
            // (the views it would dock are other tests' to show).
            var mainView = window.GetVisualDescendants().OfType<MainView>().Single();
            mainView.DataContext = null;
            window.DataContext = Main;
            // The window's press handler, as its start-up on opening (skipped here) hands it on.
            var position = Main.GetMousePosition;
            Main.GetMousePosition = window.GetMousePosition;
            // Past the licence view, as the user closes it.
            Main.IsVisibleLicenseView = false;
            Dispatcher.UIThread.RunJobs();
            bar = window.GetVisualDescendants().OfType<NativeMenuBar>().Single();
            return System.Reactive.Disposables.Disposable.Create(() =>
            {
                Main.IsVisibleLicenseView = licence;
                Main.MenuViewModel = MainMenuService.Instance.GetMainMenu();
                Main.MenuItems = Main.MenuViewModel.Items;
                window.DataContext = null;
                mainView.ClearValue(StyledElement.DataContextProperty);
                Main.GetMousePosition = position;
                MainWindow.Instance = before ?? window;
            });
        }

        [AvaloniaFact]
        public void Menu_bar_shows_the_main_menu_and_its_items_run_their_commands()
        {
            var fts = MainMenuService.Instance.Database_Indexing_FTS_Virtual_Table;
            try
            {
                using var menu = MenuBar(out var bar);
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
                Main.IsVisibleImportView = false;
                fts.IsChecked = false;
            }
        }

        [AvaloniaFact]
        public void Help_create_log_for_support_shows_the_log_panel_with_deep_logging_and_hides_it_again()
        {
            var factory = elvezoFactory.Instance;
            using var menu = MenuBar(out var bar);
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
