using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Dock.Model.Core;
using elvezo.ViewModels;
using elvezo.Views;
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
    }
}
