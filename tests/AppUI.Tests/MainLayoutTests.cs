using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Dock.Model.Core;
using elvezo.Helper;
using elvezo.MenuBinding;
using elvezo.Model;
using elvezo.Models;
using elvezo.ViewModels;
using elvezo.ViewModels.Docks;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Options;
using elvezo.Views;
using elvezo.Views.Documents;
using elvezo.Views.Tools;

namespace AppUI.Tests
{
    /// <summary>The main layout the app builds on start (App creates the main window view model and its factory).</summary>
    public class MainLayoutTests
    {
        internal static IEnumerable<IDockable> Dockables(IDockable dockable)
        {
            yield return dockable;
            if (dockable is IDock dock && dock.VisibleDockables != null)
                foreach (var child in dock.VisibleDockables.SelectMany(Dockables))
                    yield return child;
        }

        /// <summary>The main window's content on the app's main window view model, as the app shows it.</summary>
        internal static (Window, MainView) ShowMainView(double width = 1400, double height = 900)
        {
            var view = new MainView { DataContext = MainWindowViewModel.Instance };
            var window = new Window { Width = width, Height = height, Content = view };
            window.Show();
            Dispatcher.UIThread.RunJobs();
            return (window, view);
        }

        /// <summary>Opens the drop-down beside the document strip's "+" and picks the items of the path, as a user does.</summary>
        internal static void PickDocumentsMenu(Control view, params string[] path)
        {
            MainMenuTests.Click(view.GetVisualDescendants().OfType<Button>().Single(b => b.Name == "btnDocumentsMenu" && b.IsEffectivelyVisible));
            MainMenuTests.Pick(TopLevel.GetTopLevel(view), path);
        }

        [AvaloniaFact]
        public void Layout_holds_the_tools_and_the_left_sidebar_command_toggles_the_tree()
        {
            var vm = MainWindowViewModel.Instance;
            Assert.NotNull(vm);
            var ids = Dockables(vm.Layout).Select(d => d.Id).ToList();
            Assert.Subset(ids.ToHashSet(), new HashSet<string> { "NodeTree", "SearchBar", "Results", "Details", "Waveform", "CommandBar", "Taglist", "Rename", "Marker" });

            // The main view shows the layout with the info strip below it.
            var (_, view) = ShowMainView();
            Assert.Single(view.GetVisualDescendants().OfType<InfoStripView>());

            // View > Hide/Show Left Sidebar takes the library tree out of the layout and puts it back.
            vm.ShowHideLeftSidebarCommand.Execute(false);
            Assert.DoesNotContain("NodeTree", Dockables(vm.Layout).Select(d => d.Id));
            vm.ShowHideLeftSidebarCommand.Execute(false);
            Assert.Contains("NodeTree", Dockables(vm.Layout).Select(d => d.Id));
        }

        [AvaloniaFact]
        public void Snapshots_of_the_document_strip_menu_show_its_buttons_which_store_and_bring_back_the_columns()
        {
            var (_, view) = ShowMainView();
            var dock = ResultListDocumentDock.Instance;
            int count = elvezoOptions.Instance.MainOption.SnapshotCount;
            BHDataGrid Grid() => view.GetVisualDescendants().OfType<ResultsView>().First().GetVisualDescendants().OfType<BHDataGrid>().Single(g => g.Name == "dataGridResults");
            Control Tab(object document) => view.GetVisualDescendants().OfType<Control>().First(c => c.DataContext == document && c.GetType().Name.Contains("TabStripItem"));
            var description = Grid().Columns.Single(c => (string)c.Header == "description");
            string stored = Path.Combine(Utils.GetAppDataPath(), "ResultsListSnapshot1.settings");
            Button[] Slots() => view.GetVisualDescendants().OfType<Button>().Where(b => b.DataContext is HeaderSnapshotViewModel && b.IsEffectivelyVisible).ToArray();
            try
            {
                // A count chosen in the menu shows that many slots in the strip, each with its title as tip.
                PickDocumentsMenu(view, "Snapshots", "4");
                Assert.Equal(new object[] { "Snapshot 1", "Snapshot 2", "Snapshot 3", "Snapshot 4" }, Slots().Select(ToolTip.GetTip));
                PickDocumentsMenu(view, "Snapshots", "1");
                var slot = Assert.Single(Slots());

                // Ctrl+click (Ctrl held as the app's key hook reads it) stores the columns; a plain click after a change brings them back.
                Utils.LastSpecialKeyDown = Key.LeftCtrl;
                MainMenuTests.Click(slot);
                Utils.LastSpecialKeyDown = Key.None;
                Assert.True(File.Exists(stored));

                // After the Taglist tab and back the dock shows a grid built anew, which the slot lays out.
                MainMenuTests.Click(Tab(TaglistViewModel.Instance));
                MainMenuTests.Click(Tab(ResultsViewModel.Instance));
                var shown = Grid().Columns.Single(c => (string)c.Header == "description");
                Assert.NotSame(description, shown);
                shown.IsVisible = false;
                MainMenuTests.Click(slot);
                Assert.True(shown.IsVisible);
            }
            finally
            {
                Utils.LastSpecialKeyDown = Key.None;
                description.IsVisible = true;
                File.Delete(stored);
                elvezoOptions.Instance.MainOption.SnapshotCount = count;
                for (int i = 0; i < dock.SnapshotItems.Count; i++)
                    dock.SnapshotItems[i].IsVisible = count > i;
            }
        }

        [AvaloniaFact]
        public void Results_list_option_of_the_document_strip_menu_flips_its_tick_and_its_option_with_one_click()
        {
            var (window, view) = ShowMainView();
            var item = MainMenuService.Instance.Options_ResultsList_Show_Mini_Waveforms;
            bool was = item.IsChecked;
            // The option as Options > General shows it.
            bool Option() => GeneralOptionViewModel.Instance?.IsShowMiniWaveforms ?? elvezoOptions.Instance.GeneralOption.IsShowMiniWaveforms;
            try
            {
                // A click on the item's text flips its tick once, and the option follows.
                PickDocumentsMenu(view, "Results List Options", "Show Mini Waveforms");
                Assert.Equal(!was, item.IsChecked);
                Assert.Equal(!was, Option());

                // So does a click on its box.
                PickDocumentsMenu(view, "Results List Options");
                var shown = window.GetVisualDescendants().OfType<MenuItem>().Single(i => i.Header as string == "Show Mini Waveforms");
                MainMenuTests.Click(shown.GetVisualDescendants().OfType<CheckBox>().Single());
                Assert.Equal(was, item.IsChecked);
                Assert.Equal(was, Option());
            }
            finally
            {
                item.IsChecked = was;
                elvezoOptions.Instance.GeneralOption.IsShowMiniWaveforms = was;
                if (GeneralOptionViewModel.Instance != null)
                    GeneralOptionViewModel.Instance.IsShowMiniWaveforms = was;
            }
        }
    }
}
