/*
 * Headless Avalonia tests that show the main view and drive the library tree through its cells,
 * section buttons, options buttons and flyout menus. The tree, results, search bar, session and
 * option objects are process-wide singletons, so each test changes them in place. Each test sets
 * up a temporary catalogue, edition, permission or option state, acts through clicks and menu
 * choices, and then waits on conditions over view-model or stored state before asserting. Every
 * finally block closes the window and restores what the test changed, so later tests start from
 * the same singleton state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using elvezo.Database.Domain.Entities;
using elvezo.Model.Enum;
using elvezo.Model.Services;
using elvezo.Models.NodeTree;
using elvezo.Theme.UI.Controls;
using elvezo.ViewModels;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Tools;
using elvezo.Views.NodeTree;
using FluentAvalonia.UI.Controls;
using static AppUI.Tests.LibraryTreeTests;
using static AppUI.Tests.TreeCellTests;

namespace AppUI.Tests
{
    /// <summary>
    /// Jobs of the library tree's node menus and buttons, and of the tree's own options menu, in the shown main view.
    /// </summary>
    public class TreeNodeMenuTests
    {
        [AvaloniaFact]
        public void Group_colour_button_keeps_the_picker_shut_for_a_user_without_write_permission()
        {
            var tree = NodeTreeViewModel.Instance;
            var session = UserSessionManager.Instance;
            // Records whether a session was signed in, so the finally block can put the session
            // back in that state.
            bool signedIn = session.IsAuthenticated;
            using var cat = new TreeCatalogue();
            bool read = false;
            // Waits for both the read callback and an empty group list, so the add below starts
            // from this catalogue and Single() finds only the created group.
            tree.ReadGroups(() => read = true);
            Until(() => read && tree.Groups.Children.Count == 0);
            tree.Groups.AddCommand.Execute(null);
            Until(() => tree.Groups.Children.Count == 1);
            tree.Groups.NewGroupName = "";
            var group = (GroupItem)tree.Groups.Children.Single();
            var (window, main) = MainLayoutTests.ShowMainView();
            var said = new List<string>();
            // Stays null unless a ColorView raises Loaded while the class handler below is
            // attached.
            ColorView colours = null;
            try
            {
                var picker = Cell(main, group).GetVisualDescendants().OfType<BHColorPickerButton>().Single();
                // A reader on a shared catalogue with permissions on: no write permission.
                session.SetPermissionsEnabled(true);
                session.IsCurrentDatabaseShared = true;
                using (Hear(said))
                using (Control.LoadedEvent.AddClassHandler<ColorView>((view, _) => colours = view))
                {
                    Click(window, picker);
                    // Waits for either outcome, a Permission Denied message or a loaded ColorView,
                    // so the wait ends whichever way the click goes and the assert decides.
                    Until(() => said.Any(m => m.StartsWith("Permission Denied")) || colours != null);
                }
                Assert.Null(colours);
            }
            finally
            {
                // Put back in reverse of the setup, permissions off and the catalogue unshared,
                // even when an assert failed.
                session.SetPermissionsEnabled(false);
                session.IsCurrentDatabaseShared = false;
                // Turning permissions off signs the session in (legacy mode): a session that was out goes out again.
                if (!signedIn)
                    session.Logout();
                window.Close();
            }
        }

        [AvaloniaFact]
        public void Import_menu_collapses_the_root_folders_of_an_exploded_import()
        {
            var tree = NodeTreeViewModel.Instance;
            // Scoped edition change: it is undone when the test method ends.
            using var edition = Edition(VersionControl.Ultra);
            using var cat = new TreeCatalogue();
            string doors = Path.Combine(cat.Folder, "Doors"), rain = Path.Combine(cat.Folder, "Rain");
            WriteWav(Path.Combine(doors, "Hinges", "Door creak.wav"));
            WriteWav(Path.Combine(rain, "Light", "Rain light.wav"));
            // The two folder paths are joined with "$$$" into one FolderPath, giving a single
            // import whose content spans two root folders.
            cat.Db.AddImport(new Import { ImportName = "Both", FolderPath = doors + "$$$" + rain, DateAdded = "2026/01/01 00:00:00", DateScanned = "2026-01-01 00:00:00" }).Wait();
            tree.ReadImports();
            Until(() => tree.Imports.Children.Count == 1);
            var (window, main) = MainLayoutTests.ShowMainView();
            try
            {
                tree.Imports.Expand();
                var both = (ImportItem)tree.Imports.Children.Single();
                // Exploding the import turns it into one ImportFolder child per root path, which
                // is why two folders are expected below.
                both.ExplodeFolderCommand.Execute(null);
                Until(() => both.HasMultipleRootFolders);
                var folders = both.Children.OfType<ImportFolder>().ToList();
                Assert.Equal(2, folders.Count);
                // Both roots are expanded first; without this, the collapse check would pass even
                // if the menu entry did nothing.
                foreach (var folder in folders)
                    folder.Expand();

                Choose(window, Cell(main, both), "Collapse Root Folders");
                Assert.All(folders, f => Assert.False(f.IsExpanded));
            }
            finally
            {
                window.Close();
            }
        }

        [AvaloniaFact]
        public void Collection_folder_menu_renames_the_folder_in_place()
        {
            var tree = NodeTreeViewModel.Instance;
            var collections = tree.Collections;
            // Collection folders are exercised under the Temple edition, scoped like the other
            // edition changes.
            using var edition = Edition(VersionControl.Temple);
            using var cat = new TreeCatalogue();
            var root = NewCollection(collections);
            // The title is kept so the stored collection can be looked up again after the rename.
            string name = root.Title;
            var folder = (CollectionFolderItem)root.Children.Single();
            // The Collections root shown in the tree, as in the Temple edition's layout (on top, so its rows are
            // realized however many roots earlier imports left below).
            tree.CommonTreeViewModel.Insert(0, collections);
            var (window, main) = MainLayoutTests.ShowMainView();
            try
            {
                collections.Expand();
                root.Expand();
                KeepNewName(main, root);
                Choose(window, Cell(main, folder), "Rename Folder");
                TextBox box = null;
                // The rename shows an inline TextBox in the folder's row; the wait runs until the
                // row exists and holds one.
                Until(() => (box = Row(main, folder)?.GetVisualDescendants().OfType<TextBox>().FirstOrDefault()) != null);
                box.Text = "Hits";
                // Enter commits the edit, as a user would.
                box.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
                // Reads the collection back from storage by its title, so the check covers the
                // saved folder name and not just the view model.
                Until(() => Stored(name).Folders.Single().Title == "Hits");
            }
            finally
            {
                window.Close();
                // Undoes the Insert(0) above before the root is removed, so the shared tree's
                // roots are left as they were found.
                tree.CommonTreeViewModel.Remove(collections);
                using (Answer(yes: true))
                {
                    root.RemoveRootCommand.Execute(null);
                    Until(() => !collections.Children.Contains(root));
                }
            }
        }

        [AvaloniaFact]
        public void Show_All_Nodes_in_the_tree_options_brings_back_the_roots_a_section_button_hid()
        {
            var tree = NodeTreeViewModel.Instance;
            // ToList copies the shown roots, so the Clear in the finally block cannot empty this
            // copy.
            var shown = tree.CommonTreeViewModel.Items.ToList();
            var option = elvezo.Models.elvezoOptions.Instance.NodeTreeSnapshotOption;
            // The working layout snapshot is kept, because the section button and Show All Nodes
            // both change it.
            var layout = option.Snapshot0;
            var (window, main) = MainLayoutTests.ShowMainView();
            try
            {
                // A plain click on the History section button leaves History alone in the tree.
                var panel = main.GetVisualDescendants().OfType<elvezo.Views.Tools.NodeTreeView>().First();
                var buttons = panel.GetVisualDescendants().OfType<Button>().ToList();
                Click(window, buttons.Single(b => b.Name == "btnHistory"));
                Until(() => Row(main, tree.History) != null);
                // History alone: the Imports row is gone and Recent Searches has left the root
                // list.
                Assert.Null(Row(main, tree.Imports));
                Assert.DoesNotContain(tree.RecentSearches, tree.CommonTreeViewModel.Items);

                // The tree's options button (shown while the pointer is over its header) offers Show All Nodes.
                var options = buttons.Single(b => b.Name == "btnMoreOption");
                var header = panel.GetVisualDescendants().OfType<Border>().Single(b => b.Name == "brdMousePanel");
                // Moves the pointer to the header's centre, translated into window coordinates,
                // because the options button shows only on hover.
                window.MouseMove(header.TranslatePoint(new Point(header.Bounds.Width / 2, header.Bounds.Height / 2), window).Value);
                Until(() => options.IsEffectivelyVisible);
                Click(window, options);
                Pick((MenuFlyout)options.Flyout, "Show All Nodes");
                Until(() => Row(main, tree.Imports) != null);
                // Show All Nodes brings back the hidden roots and keeps History.
                Assert.Contains(tree.RecentSearches, tree.CommonTreeViewModel.Items);
                Assert.Contains(tree.History, tree.CommonTreeViewModel.Items);
            }
            finally
            {
                // The working layout and the roots put back as they were.
                option.Snapshot0 = layout;
                // Clears and then re-adds the copied roots, so both their order and their
                // membership are restored.
                tree.CommonTreeViewModel.Clear();
                foreach (var root in shown)
                    tree.CommonTreeViewModel.Add(root);
                window.Close();
            }
        }

        [AvaloniaFact]
        public void Recent_searches_options_menu_cuts_the_list_to_a_max_shown_count_and_clears_it()
        {
            var tree = NodeTreeViewModel.Instance;
            var option = elvezo.Models.elvezoOptions.Instance.NodeTreeOption;
            string was = option.MaxShownRSearches;
            // Starting from 30 lets all 12 entries below stay, so the later choice of 10 is the
            // only cut.
            option.MaxShownRSearches = "30";
            var stored = elvezo.Models.elvezoOptions.Instance.SearchStoreOption;
            tree.RecentSearches.Children.Clear();
            // The stored list may be null at this point, hence the null-conditional clear.
            stored.RecentSearchStores?.Clear();
            // 12 searches, stored as a search from the search bar stores them.
            for (int i = 0; i < 12; i++)
                tree.RecentSearches.Add("", "zopt" + i, new List<SearchBlockViewModel>());
            Until(() => tree.RecentSearches.Children.Count == 12);
            var (window, main) = MainLayoutTests.ShowMainView();
            var shown = new List<MenuFlyoutItemBase>();
            // Opens the root's options menu (its button shows while the pointer is over the root) and clicks down the path of
            // its entries (a click on a sub-menu opens it).
            void ChooseOption(params string[] path)
            {
                var header = Cell(main, tree.RecentSearches);
                Hover(window, header);
                // The options button is found by its tooltip text rather than by name.
                var options = header.GetVisualDescendants().OfType<Button>().Single(b => (string)ToolTip.GetTip(b) == "'Recent Search' Options");
                Until(() => options.IsEffectivelyVisible);
                // Emptied before each opening, so the search below only sees items that loaded for
                // this menu.
                shown.Clear();
                Click(window, options);
                MenuFlyoutItemBase item = null;
                foreach (var text in path)
                {
                    // Takes the latest visible, non-zero-height item with that text; earlier
                    // copies from closed menus may still be in the list.
                    Until(() => (item = shown.LastOrDefault(i => i.Text == text && i.IsEffectivelyVisible && i.Bounds.Height > 0)) != null);
                    Click(window, item);
                }
            }
            try
            {
                // While this scope lasts, every loaded menu item is recorded in shown; that is how
                // ChooseOption finds entries.
                using (Control.LoadedEvent.AddClassHandler<MenuFlyoutItemBase>((item, _) => shown.Add(item)))
                {
                    // Max. Shown 10: the count is checked and stored in the tree's option, the list cut to it.
                    ChooseOption("Max. Shown", "10");
                    // Both the option's stored text and the list length must reach 10: 12 entries
                    // cut to the new maximum.
                    Until(() => option.MaxShownRSearches == "10" && tree.RecentSearches.Children.Count == 10);
                    // Of the radio items, only 10 is checked.
                    Assert.Equal(new[] { "10" }, shown.OfType<RadioMenuFlyoutItem>().Where(i => i.IsChecked).Select(i => i.Text));
                    Assert.Contains(shown, i => i.Text == "Pin 'Recents' Node");

                    // Clear empties the list and the stored recent searches.
                    ChooseOption("Clear 'Recent Searches'");
                    Until(() => tree.RecentSearches.Children.Count == 0);
                    // Clear empties the saved search stores too, not only the tree's children.
                    Assert.Empty(stored.RecentSearchStores);
                }
            }
            finally
            {
                window.Close();
                tree.RecentSearches.Children.Clear();
                stored.RecentSearchStores.Clear();
                // Saves the emptied store so no test searches persist in the saved options.
                elvezo.Models.elvezoOptions.Instance.SaveSearchStoreOption();
                option.MaxShownRSearches = was;
            }
        }

        [AvaloniaFact]
        public void New_group_clicked_again_after_another_search_lists_its_rows_again()
        {
            var tree = NodeTreeViewModel.Instance;
            var results = ResultsViewModel.Instance;
            var search = SearchBarViewModel.Instance;
            using var cat = new TreeCatalogue();
            // Three files in two imports; only the two door files go into the group.
            cat.Import("Doors", "Door slam.wav", "Door creak.wav");
            cat.Import("Rain", "Rain light.wav");
            bool read = false;
            tree.ReadGroups(() => read = true);
            Until(() => read && tree.Groups.Children.Count == 0);
            var (window, main) = MainLayoutTests.ShowMainView();
            try
            {
                // A group made with the groups header's add button (its name kept with Enter), the two door rows put in it.
                var group = CreateGroup(window, main);
                // Ids of the two door records, cast to long? as AddFilesToGroup takes them.
                var doors = cat.Db.OnGetAllRecords().Result.Where(s => s.filename.StartsWith("Door")).Select(s => (long?)s.id).ToArray();
                // The group's Id is a string, so it is parsed before being passed to the
                // catalogue.
                Assert.True(cat.Db.AddFilesToGroup(long.Parse(group.Id), doors).Result);

                // After another search (its word then cleared), each click on the group's row lists its two rows, the second
                // click too.
                for (int click = 0; click < 2; click++)
                {
                    search.SearchWord = "rain";
                    // A rain search that lists one row, so the table holds something else before
                    // the group is clicked.
                    results.DoSearch(false);
                    Until(() => results.SoundTable.Count == 1 && results.SoundTable[0].filename == "Rain light.wav");
                    // The word is cleared before the group click.
                    search.SearchWord = "";
                    TextBlock title = null;
                    // Waits for the group's title text to be realized in its cell, then clicks
                    // that text.
                    Until(() => (title = Cell(main, group).GetVisualDescendants().OfType<TextBlock>().FirstOrDefault(t => t.Text == group.Title)) != null);
                    Click(window, title);
                    // Exactly the two door rows, on each round.
                    Until(() => results.SoundTable.Count == 2 && results.SoundTable.All(s => s.filename.StartsWith("Door")));
                }
            }
            finally
            {
                window.Close();
                // The searches above can add recent-search entries, so the tree list and the saved
                // stores are both cleared.
                tree.RecentSearches.Children.Clear();
                elvezo.Models.elvezoOptions.Instance.SearchStoreOption.RecentSearchStores.Clear();
                search.SearchWord = "";
            }
        }
    }
}
