/*
 * Drives the library tree of the shown main view on Avalonia's headless platform with pointer and
 * key input, and checks the result both in the tree's view models and in the SQL tables of the
 * catalogue each test builds. The helpers at the top find a node's realized row and cell and move,
 * click, hover or pick menu items on them. The other tests build on them: read a catalogue into
 * the NodeTreeViewModel singleton, show the main view, act through its controls, then assert.
 * Buttons shown only on hover are found after Hover. HeldKey and DropOn stand in for the operating
 * system's keyboard and drag. Every finally block restores the singletons and options it changed,
 * since all tests share them.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using elvezo.Model.Enum;
using elvezo.Models.NodeTree;
using elvezo.ViewModels;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Tools;
using ImportWindowViewModel = elvezo.ViewModels.ImportWindowViewModel;
using elvezo.Views.NodeTree;
using FluentAvalonia.UI.Controls;
using static AppUI.Tests.LibraryTreeTests;

namespace AppUI.Tests
{
    /// <summary>
    /// The library tree's node cells in the shown main view: each node's jobs run from its own buttons and menus.
    /// </summary>
    public class TreeCellTests
    {
        /// <summary>
        /// Takes the first tree grid among the main view's descendants. Row searches only under it,
        /// so a row with the same DataContext in another grid is never matched.
        /// </summary>
        private static CommonTreeDataGridView TreeView(Control main) =>
            main.GetVisualDescendants().OfType<CommonTreeDataGridView>().First();

        /// <summary>The shown cell content of a node's row (waits for the row to be realized).</summary>
        internal static Control Cell(Control main, object node)
        {
            // Set inside the lambda, so each poll both looks again and keeps what it found. Rows
            // are realized lazily, so the lookup has to be repeated until the row exists.
            Control cell = null;
            // Only the presenter whose child is bound to the node itself counts. Presenters that
            // are empty, or whose child has some other DataContext, are skipped.
            Until(() => (cell = Row(main, node)?.GetVisualDescendants().OfType<ContentPresenter>()
                .Select(p => p.Child).FirstOrDefault(c => c != null && c.DataContext == node)) != null);
            return cell;
        }

        /// <summary>
        /// Returns null while the node's row is not realized, which is why callers follow it with
        /// ?.
        /// </summary>
        internal static TreeDataGridRow Row(Control main, object node) =>
            TreeView(main).GetVisualDescendants().OfType<TreeDataGridRow>().FirstOrDefault(r => r.DataContext == node);

        /// <summary>
        /// Takes the control's middle in window coordinates. TranslatePoint returns null when the
        /// control is not under the window, and .Value then throws instead of clicking somewhere
        /// else.
        /// </summary>
        private static Point Center(Window window, Control control) =>
            control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), window).Value;

        /// <summary>The pointer moved onto the control, as the user moves the mouse over a row.</summary>
        internal static void Hover(Window window, Control control)
        {
            // A move only, with no press. It sets the pointer-over state that shows a row's hidden
            // buttons. RunJobs drains the dispatcher so that state is applied before the next
            // lookup.
            window.MouseMove(Center(window, control));
            Dispatcher.UIThread.RunJobs();
        }

        internal static void Click(Window window, Control control, MouseButton button = MouseButton.Left,
            RawInputModifiers modifiers = RawInputModifiers.None)
        {
            // The down and up land on the same point the move went to, so there is no travel that
            // could start a drag. The modifiers are sent with both.
            var at = Center(window, control);
            window.MouseMove(at);
            window.MouseDown(at, button, modifiers);
            window.MouseUp(at, button, modifiers);
            // Runs the jobs the click queued (command handlers, layout) before the caller looks at
            // the result.
            Dispatcher.UIThread.RunJobs();
        }

        /// <summary>The cell's shown button that runs the command (waits for it to show).</summary>
        internal static Button ButtonOf(Control cell, ICommand command)
        {
            Button button = null;
            // Matched by its Command, and only while effectively visible. Hover-only buttons stay
            // in the visual tree while hidden, so a plain lookup would find them before they show.
            Until(() => (button = cell.GetVisualDescendants().OfType<Button>().FirstOrDefault(b => b.Command == command && b.IsEffectivelyVisible)) != null);
            return button;
        }

        /// <summary>Right-clicks the cell and picks the item of its context menu.</summary>
        internal static void Choose(Window window, Control cell, string text)
        {
            // A right press on the cell's first TextBlock is what opens its context flyout.
            Click(window, cell.GetVisualDescendants().OfType<TextBlock>().First(), MouseButton.Right);
            // Assumes the cell's ContextFlyout is a MenuFlyout; any other flyout type fails the
            // cast.
            Pick((MenuFlyout)cell.ContextFlyout, text);
        }

        /// <summary>Picks the item of an opened menu, as the user clicks it.</summary>
        internal static void Pick(MenuFlyout menu, string text)
        {
            // Opening happens through the dispatcher, so the code waits for IsOpen before reading
            // the items.
            Until(() => menu.IsOpen);
            // Reads ItemsSource when it is set and Items otherwise. Single throws when no visible
            // item has the text or when two do, so the label must match exactly.
            var item = (menu.ItemsSource ?? menu.Items).OfType<MenuFlyoutItem>().Single(i => i.Text == text && i.IsVisible);
            // Raises the click on the item directly rather than through pointer input, then hides
            // the menu itself and drains the dispatcher.
            item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            menu.Hide();
            Dispatcher.UIThread.RunJobs();
        }

        /// <summary>The edition the test's user holds for the while of the test.</summary>
        internal static IDisposable Edition(VersionControl version)
        {
            // Changes MainWindowViewModel.Version for as long as the returned disposable lives.
            // Disposing sets back the value read here, so a using block restores it even when the
            // test fails.
            var main = MainWindowViewModel.Instance;
            var was = main.Version;
            main.Version = version;
            return System.Reactive.Disposables.Disposable.Create(() => main.Version = was);
        }

        /// <summary>
        /// Covers the import row's explode button, rename from the context menu, and rescan from
        /// its button.
        /// </summary>
        [AvaloniaFact]
        public void Import_rows_show_their_cells_explode_rescan_and_rename_in_place_from_them()
        {
            var tree = NodeTreeViewModel.Instance;
            using var edition = Edition(VersionControl.Ultra);
            using var cat = new TreeCatalogue();
            // The returned id is what the SQL checks below filter on.
            long doorsId = cat.Import("Doors", "Door slam.wav", "Door creak.wav");
            tree.ReadImports();
            // Waits until the tree lists exactly the one import before the view is shown.
            Until(() => tree.Imports.Children.Count == 1);
            var (window, main) = MainLayoutTests.ShowMainView();
            try
            {
                // Every root shows the first commit's cell: its header with buttons, not a plain title.
                foreach (var root in new object[] { tree.Imports, tree.Groups, tree.FavoriteSearches, tree.RecentSearches, tree.History })
                    Assert.NotEmpty(Cell(main, root).GetVisualDescendants().OfType<Button>());
                // Expanded so that the import's own row is realized and Cell can find it.
                tree.Imports.Expand();
                var doors = (ImportItem)tree.Imports.Children.Single();
                var cell = Cell(main, doors);

                // The explode button (shown while the pointer is over the row) lists the import's root folder.
                Hover(window, cell);
                // ButtonOf waits for the button the hover above revealed.
                Click(window, ButtonOf(cell, doors.ExplodeFolderCommand));
                // Exploding lists the import's root folder as an ImportFolder child, which is the
                // point the code waits for.
                Until(() => doors.Children.OfType<ImportFolder>().Any(), 30);
                var folder = doors.Children.OfType<ImportFolder>().Single();
                Assert.Equal("Doors", folder.Title);
                // Reads Items, not ItemsSource, of the folder cell's menu, and needs only the one
                // label to be present.
                Assert.Contains("Relocate Root Folder", ((MenuFlyout)Cell(main, folder).ContextFlyout).Items.OfType<MenuFlyoutItem>().Select(i => i.Text));

                // Renamed in place from its menu: the row's editor takes the new name, Enter keeps it.
                cell = Cell(main, doors);
                // The menu label must match exactly, quotes included, for Pick's Single to find
                // it.
                Choose(window, cell, "Rename 'Import'");
                TextBox box = null;
                // The rename shows a TextBox in the row. The code waits for it to appear and does
                // not check that it already holds the old name.
                Until(() => (box = Row(main, doors)?.GetVisualDescendants().OfType<TextBox>().FirstOrDefault()) != null);
                box.Text = "Doors and hinges";
                // Enter is raised straight on the box as a KeyDown. Whether the name was kept is
                // judged by the database below, not by the tree.
                box.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
                // Reads the import's stored name by its id until it matches the text that was
                // typed.
                Until(() => (string)cat.Scalar($"SELECT ImportName FROM imports WHERE idImport = {doorsId}") == "Doors and hinges");

                // The rescan button imports a file added on disk, linked once to the import.
                WriteWav(Path.Combine(cat.Folder, "Doors", "Door knock.wav"));
                // The node and its cell are looked up afresh, so the button found is the one bound
                // to the tree's current item.
                doors = (ImportItem)tree.Imports.Children.Single();
                cell = Cell(main, doors);
                // The rescan click and the wait for it both run inside the Answer(yes: true)
                // scope, which closes only after the new file is linked.
                using (Answer(yes: true))
                {
                    Click(window, ButtonOf(cell, doors.RescanCommand));
                    // Done means both that the import window's rescan flag is off and that the new
                    // file has a link row. The 60 is passed on to Until.
                    Until(() => !ImportWindowViewModel.Instance.IsRescan && (long)cat.Scalar(
                        "SELECT count(*) FROM imports_sound i JOIN sound s ON s.id = i.idSound WHERE s.filename = 'Door knock.wav'") > 0, 60);
                }
                // Exactly one link, and to this import: a second link or a link to another import
                // fails the test.
                Assert.Equal(1L, cat.Scalar($"SELECT count(*) FROM imports_sound i JOIN sound s ON s.id = i.idSound WHERE s.filename = 'Door knock.wav' AND i.idImport = {doorsId}"));
            }
            finally
            {
                // Only the window is closed here. The catalogue and the edition are undone by
                // their using declarations when the method returns.
                window.Close();
            }
        }
        /// <summary>
        /// The same add button, clicked twice, must give two imports whose names differ in both the
        /// database and the tree.
        /// </summary>
        [AvaloniaFact]
        public void Imports_header_add_button_clicked_twice_makes_two_empty_imports_with_their_own_names()
        {
            var tree = NodeTreeViewModel.Instance;
            using var edition = Edition(VersionControl.Ultra);
            using var cat = new TreeCatalogue();
            tree.ReadImports();
            // Starts only once the fresh catalogue has left the imports list empty.
            Until(() => tree.Imports.Children.Count == 0);
            var (window, main) = MainLayoutTests.ShowMainView();
            try
            {
                var header = Cell(main, tree.Imports);
                Hover(window, header);
                // One button found and clicked twice. The second click does not wait for the first
                // import to show.
                var add = ButtonOf(header, tree.Imports.CreateEmptyImportCommand);
                Click(window, add);
                Click(window, add);
                // Waits for both the tree and the table to hold two imports, since either can lag
                // behind the other.
                Until(() => tree.Imports.Children.Count == 2 && (long)cat.Scalar("SELECT count(*) FROM imports") == 2);
                // Two distinct ImportName values mean the second import did not reuse the first
                // import's name.
                Assert.Equal(2L, cat.Scalar("SELECT count(DISTINCT ImportName) FROM imports"));
                Assert.Equal(2, tree.Imports.Children.Select(i => i.Title).Distinct().Count());
            }
            finally
            {
                window.Close();
            }
        }

        /// <summary>
        /// The groups header's add button (shown while the pointer is over it) makes a group; its name cell opens for
        /// editing, Enter keeps the name.
        /// </summary>
        internal static GroupItem CreateGroup(Window window, Control main)
        {
            // Assumes the Groups root is empty when called. Single below throws if more than one
            // group ends up listed.
            var groups = NodeTreeViewModel.Instance.Groups;
            var header = Cell(main, groups);
            Hover(window, header);
            Click(window, ButtonOf(header, groups.AddCommand));
            Until(() => groups.Children.Count == 1);
            var group = (GroupItem)groups.Children.Single();
            // The name is kept before the group is returned, so the caller's next clicks reach the
            // row and not the name box.
            KeepNewName(main, group);
            return group;
        }

        /// <summary>
        /// A new node's name box opens on its own a moment after its row first shows (a timer): waits for it and keeps
        /// the name with Enter, so the box can't open later and take a click meant for the row.
        /// </summary>
        internal static void KeepNewName(Control main, object node)
        {
            // Waits for the box the row opens on its own, however long its timer takes.
            TextBox box = null;
            Until(() => (box = Row(main, node)?.GetVisualDescendants().OfType<TextBox>().FirstOrDefault()) != null);
            box.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
            // One tick of the headless render timer plus a dispatcher drain, so the row is laid
            // out again with the box closed before the caller clicks.
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
            Dispatcher.UIThread.RunJobs();
        }

        /// <summary>
        /// Covers three things: a group made from the header, its colour chosen in the picker, and
        /// its removal.
        /// </summary>
        [AvaloniaFact]
        public void Group_rows_add_colour_and_remove_groups_from_their_buttons()
        {
            var tree = NodeTreeViewModel.Instance;
            using var cat = new TreeCatalogue();
            bool read = false;
            // The callback flags that the read finished. Waiting on both the flag and an empty
            // list keeps the catalogue's earlier groups out of the count.
            tree.ReadGroups(() => read = true);
            Until(() => read && tree.Groups.Children.Count == 0);
            var (window, main) = MainLayoutTests.ShowMainView();
            try
            {
                var group = CreateGroup(window, main);
                // The group made through the UI must also be written as one row in the groups
                // table.
                Until(() => (long)cat.Scalar("SELECT count(*) FROM groups") == 1);

                // The colour button opens the picker; the colour clicked in its palette tab is stored with the group and
                // shown on the button.
                var cell = Cell(main, group);
                // Each group cell holds exactly one colour picker button, or Single throws.
                var picker = cell.GetVisualDescendants().OfType<elvezo.Theme.UI.Controls.BHColorPickerButton>().Single();
                ColorView colours = null;
                // A class handler catches whichever ColorView loads next, which is the one the
                // picker opens. Disposing it when the block ends removes the handler, so later
                // tests are not affected.
                using (Control.LoadedEvent.AddClassHandler<ColorView>((view, _) => colours = view))
                {
                    Click(window, picker);
                    Until(() => colours != null);
                }
                // Waits for the picker's three tabs to exist, then clicks the second one (index
                // 1).
                Until(() => colours.GetVisualDescendants().OfType<TabItem>().Count() == 3);
                Click(window, colours.GetVisualDescendants().OfType<TabItem>().ElementAt(1));
                ListBoxItem swatch = null;
                // The swatch's colour must differ from the picker's current one, or the store and
                // display checks could pass with nothing changed.
                Until(() => (swatch = colours.GetVisualDescendants().OfType<ListBoxItem>().FirstOrDefault(i => i.IsEffectivelyVisible && i.DataContext is Avalonia.Media.Color c && c != picker.Color)) != null);
                var chosen = (Avalonia.Media.Color)swatch.DataContext;
                Click(window, swatch);
                // The table holds the ARGB value as a signed 32-bit number. unchecked wraps opaque
                // colours, for example 0xFF000000 becomes -16777216, before comparing with the
                // long that SQLite returns.
                Until(() => (long)cat.Scalar("SELECT Color FROM groups") == unchecked((int)chosen.ToUInt32()));
                // The picker shows the stored colour as the background of the Border it uses as
                // content.
                Assert.Equal(chosen, ((Avalonia.Media.ISolidColorBrush)((Border)picker.Content).Background).Color);

                // The remove button (shown while the pointer is over the row), confirmed, removes the group.
                // The picker put away.
                var popup = Avalonia.LogicalTree.LogicalExtensions.GetLogicalAncestors(colours).OfType<Popup>().First();
                // The popup is found among the ColorView's logical ancestors. The code waits until
                // it has closed before moving the pointer to the row.
                popup.Close();
                Until(() => !popup.IsOpen);
                using (Answer(yes: true))
                {
                    // The cell is found again after the picker work, then hovered so the remove
                    // button shows.
                    cell = Cell(main, group);
                    Hover(window, cell);
                    Click(window, ButtonOf(cell, group.RemoveCommand));
                    Until(() => tree.Groups.Children.Count == 0);
                }
                // Removal must reach the table as well as the tree.
                Assert.Equal(0L, cat.Scalar("SELECT count(*) FROM groups"));
            }
            finally
            {
                window.Close();
            }
        }

        /// <summary>
        /// Each root header's add and options buttons must show an image and no text.
        /// </summary>
        [AvaloniaFact]
        public void Root_headers_add_and_options_buttons_show_their_icons()
        {
            var groups = NodeTreeViewModel.Instance.Groups;
            // Tall enough that every root row is realized, whatever the imports listed above them.
            var (window, main) = MainLayoutTests.ShowMainView(1400, 2400);
            try
            {
                var header = Cell(main, groups);
                Hover(window, header);
                var add = ButtonOf(header, groups.AddCommand);
                // The options button is the only button in the header with a Flyout. Single fails
                // if none or more than one has one.
                var options = header.GetVisualDescendants().OfType<Button>().Single(b => b.Flyout != null);
                var tree = NodeTreeViewModel.Instance;
                // Each other root is hovered in turn before its options button is found, since
                // hover is what shows it.
                var others = new object[] { tree.Xfers, tree.CloudPacks, tree.RecentSearches, tree.History }.Select(root =>
                {
                    var cell = Cell(main, root);
                    Hover(window, cell);
                    return cell.GetVisualDescendants().OfType<Button>().Single(b => b.Flyout != null);
                }).ToList();
                // Checks the Groups add button, then its options button, then the options buttons
                // of the other roots.
                foreach (var button in others.Prepend(options).Prepend(add))
                {
                    // Exactly one Image with a source, and no TextBlock at all: an icon, not a
                    // label.
                    Assert.NotNull(button.GetVisualDescendants().OfType<Image>().Single().Source);
                    Assert.Empty(button.GetVisualDescendants().OfType<TextBlock>());
                }
            }
            finally
            {
                window.Close();
            }
        }

        /// <summary>
        /// An X display of the test's own (Xvfb) on which a key is held down as a keyboard holds it (XTEST), with the app's
        /// global key hook started on it as the program starts it. Disposing releases the key, stops the hook and the display.
        /// </summary>
        private sealed class HeldKey : IDisposable
        {
            /// <summary>
            /// The private Xvfb server process. It is killed when the object is disposed.
            /// </summary>
            private readonly System.Diagnostics.Process _server;
            private readonly IntPtr _display;
            private readonly byte _key;
            /// <summary>
            /// Read when the object is constructed, so Dispose can put back the DISPLAY the process
            /// had before.
            /// </summary>
            private readonly string _before = Environment.GetEnvironmentVariable("DISPLAY");
            /// <summary>
            /// Found by name through reflection. Its non-public static StartGlobalHook and
            /// StopGlobalHook are called the same way.
            /// </summary>
            private static readonly Type Program = typeof(elvezo.App).Assembly.GetType("elvezo.Program");

            public HeldKey(ulong keySym)
            {
                // With -displayfd 1, Xvfb picks a free display number and writes it to its stdout,
                // which is redirected here. ReadLine blocks until that number arrives.
                _server = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("Xvfb", "-displayfd 1 -nolisten tcp") { RedirectStandardOutput = true });
                string display = ":" + _server.StandardOutput.ReadLine();
                // DISPLAY is set before the hook starts, so the hook connects to this server and
                // not to the machine's own display.
                Environment.SetEnvironmentVariable("DISPLAY", display);
                _display = XOpenDisplay(display);
                // Turns the keysym passed in into this display's keycode. The constructor has no
                // check for a keysym with no keycode.
                _key = XKeysymToKeycode(_display, keySym);
                // The hook starts before the press, so the press reaches it as an event on the
                // display.
                Program.GetMethod("StartGlobalHook", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).Invoke(null, null);
                // XTEST presses the key with no delay. XFlush sends the buffered request to the
                // server at once.
                XTestFakeKeyEvent(_display, _key, true, 0);
                XFlush(_display);
            }

            public void Dispose()
            {
                // The release is flushed, and 100 ms pass before the hook is stopped.
                XTestFakeKeyEvent(_display, _key, false, 0);
                XFlush(_display);
                System.Threading.Thread.Sleep(100);
                Program.GetMethod("StopGlobalHook", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).Invoke(null, null);
                // The hook's reader reads the display every 20 ms: it has let go of it before the server goes.
                System.Threading.Thread.Sleep(200);
                // The order matters: close the display connection, restore DISPLAY, then kill the
                // server and wait for it to exit.
                XCloseDisplay(_display);
                Environment.SetEnvironmentVariable("DISPLAY", _before);
                _server.Kill();
                _server.WaitForExit();
            }

            /// <summary>
            /// Bound to the Linux shared library names of libX11 and libXtst, so these calls load
            /// only where those libraries exist.
            /// </summary>
            [System.Runtime.InteropServices.DllImport("libX11.so.6")]
            private static extern IntPtr XOpenDisplay(string name);
            [System.Runtime.InteropServices.DllImport("libX11.so.6")]
            private static extern int XCloseDisplay(IntPtr display);
            [System.Runtime.InteropServices.DllImport("libX11.so.6")]
            private static extern int XFlush(IntPtr display);
            [System.Runtime.InteropServices.DllImport("libX11.so.6")]
            private static extern byte XKeysymToKeycode(IntPtr display, ulong keySym);
            [System.Runtime.InteropServices.DllImport("libXtst.so.6")]
            private static extern int XTestFakeKeyEvent(IntPtr display, uint keyCode, bool isPress, ulong delay);
        }

        /// <summary>
        /// The platform's drag (Avalonia lets no test class implement it, so it answers through a proxy): the drag the app
        /// starts is dropped on the target control, as the user lets go over it.
        /// </summary>
        public class DropOn : System.Reflection.DispatchProxy
        {
            /// <summary>
            /// Set by the test before any drag. Target can be changed between drags to drop on
            /// another control.
            /// </summary>
            internal Window Window;
            internal Control Target;

            /// <summary>
            /// Every call on the proxied interface is handled as a drag start: args[1] holds the
            /// data and args[2] the allowed effects.
            /// </summary>
            protected override object Invoke(System.Reflection.MethodInfo method, object[] args)
            {
                // The drop point is the centre of whatever Target is at the moment the drag
                // starts.
                var (window, at, effects) = (Window, Center(Window, Target), (DragDropEffects)args[2]);
                // Completed only once the posted drop has run. Until then the app's await on the
                // drag stays pending.
                var done = new System.Threading.Tasks.TaskCompletionSource<DragDropEffects>();
                // The pointer reaches the target once the app's press and move have been handled.
                Dispatcher.UIThread.Post(() =>
                {
                    // Enter, then Over, then Drop, all at the same point, as a pointer that
                    // arrives and lets go.
                    foreach (var type in new[] { RawDragEventType.DragEnter, RawDragEventType.DragOver, RawDragEventType.Drop })
                    {
                        // The data is either an IDataTransfer or an IDataObject, and the matching
                        // DragDrop overload is called for each.
                        if (args[1] is IDataTransfer transfer)
                            window.DragDrop(at, type, transfer, effects);
                        else
                            window.DragDrop(at, type, (IDataObject)args[1], effects);
                    }
                    // The drag reports the effects it was offered as the ones that took place.
                    done.SetResult(effects);
                });
                // Returned before the drop runs. The posted work completes it after the app's
                // pending input has been handled.
                return done.Task;
            }
        }

        /// <summary>
        /// With Alt held on a real X display, dragging the two selected result rows onto a group
        /// and onto a collection folder adds them to both.
        /// </summary>
        [AvaloniaFact]
        public void Holding_Alt_and_dragging_result_rows_onto_a_group_or_a_collection_folder_adds_them()
        {
            TransferCommandTests.MainWindowUp();
            var tree = NodeTreeViewModel.Instance;
            var results = ResultsViewModel.Instance;
            // Uses the Temple edition.
            using var edition = Edition(VersionControl.Temple);
            using var cat = new TreeCatalogue();
            cat.Import("Doors", "Knock.wav", "Slam.wav");
            bool read = false;
            tree.ReadGroups(() => read = true);
            Until(() => read && tree.Groups.Children.Count == 0);
            // The group is made through its command, with no UI, and the code waits for it to be
            // listed.
            tree.Groups.AddCommand.Execute(null);
            Until(() => tree.Groups.Children.Count == 1);
            var group = (GroupItem)tree.Groups.Children.Single();
            var collection = NewCollection(tree.Collections);
            var folder = (CollectionFolderItem)collection.Children.Single();
            // The Collections root shown in the tree (on top, so its rows are realized), as in the Temple edition's layout.
            tree.CommonTreeViewModel.Insert(0, tree.Collections);
            var (window, main) = MainLayoutTests.ShowMainView();
            // DispatchProxy gives an IPlatformDragSource backed by DropOn. The cast back to DropOn
            // lets the test set its window and target.
            var source = System.Reflection.DispatchProxy.Create<Avalonia.Input.Platform.IPlatformDragSource, DropOn>();
            var drop = (DropOn)(object)source;
            drop.Window = window;
            // The proxy is passed to Picker.Use, and the finally block passes null to undo this.
            OptionPagesTests.Picker.Use(source);
            try
            {
                // The catalogue's rows listed in the results (a search groups the test's silent mono files as split parts).
                results.SoundTable.Clear();
                // Each row from SelectAll(cat) is added to the results table, which was emptied
                // first.
                foreach (var row in SelectAll(cat))
                    results.SoundTable.Add(row);
                // bPreventPlay stays set for the test and is cleared in finally.
                results.bPreventPlay = true;
                results.SelectAllRecords();
                // Both rows must be selected before the drag, since the drop is expected to add
                // two sounds.
                Until(() => results.SelectedSounds.Count == 2);
                var grid = main.GetVisualDescendants().OfType<Avalonia.Controls.BHDataGrid>().Single(g => g.Name == "dataGridResults");

                // Alt held on the display: the hook tells the app, and a drag of the selected rows carries their ids.
                using (new HeldKey(0xFFE9))
                {
                    // Waits until the app reports Alt down through its hook, so the drags start
                    // with Alt already held.
                    Until(() => elvezo.Helper.Utils.IsAltKeyDown());
                    tree.Groups.Expand();
                    collection.Expand();
                    foreach (var target in new object[] { group, folder })
                    {
                        // A group drops on its own title and the folder on the folder's title.
                        var title = target is GroupItem g ? g.Title : folder.Title;
                        // A new node's name opens for editing: Enter keeps it.
                        if (Row(main, target)?.GetVisualDescendants().OfType<TextBox>().FirstOrDefault() is { } box)
                            box.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
                        TextBlock name = null;
                        // The drop target is the node's visible title TextBlock, taken after any
                        // name box has been closed.
                        Until(() => (name = Cell(main, target).GetVisualDescendants().OfType<TextBlock>().FirstOrDefault(t => t.Text == title && t.IsEffectivelyVisible)) != null);
                        // Set before the press, because DropOn reads Target when the app starts
                        // the drag.
                        drop.Target = name;
                        var file = grid.GetVisualDescendants().OfType<TextBlock>().First(t => t.Text == results.SoundTable[0].filename);
                        // The press lands 2 px into the first result's file name, at half its
                        // height.
                        var at = file.TranslatePoint(new Point(2, file.Bounds.Height / 2), window).Value;
                        window.MouseMove(at);
                        window.MouseDown(at, MouseButton.Left);
                        // Two moves, 40 and then 100 px right of the press, with the button held,
                        // so the grid sees the pointer travel and starts a drag. Then the button
                        // is released.
                        window.MouseMove(at + new Point(40, 0));
                        window.MouseMove(at + new Point(100, 0));
                        window.MouseUp(at + new Point(100, 0), MouseButton.Left);
                        // Runs the drop the proxy posted, before the next target is dragged to.
                        Dispatcher.UIThread.RunJobs();
                    }
                    // Done means both that groups_sound holds two rows and that the folder lists
                    // two children.
                    Until(() => (long)cat.Scalar("SELECT count(*) FROM groups_sound") == 2 && folder.Children.Count == 2);
                }
                Assert.Equal(new[] { "Knock.wav", "Slam.wav" }, folder.Children.Select(f => f.Title).OrderBy(t => t));
            }
            finally
            {
                // The proxy is removed first. The collection is then taken off the shown roots and
                // deleted with its removal confirmed.
                OptionPagesTests.Picker.Use<Avalonia.Input.Platform.IPlatformDragSource>(null);
                results.bPreventPlay = false;
                results.SelectedSounds = new();
                window.Close();
                tree.CommonTreeViewModel.Remove(tree.Collections);
                using (Answer(yes: true))
                {
                    collection.RemoveRootCommand.Execute(null);
                    Until(() => !tree.Collections.Children.Contains(collection));
                }
            }
        }

        [AvaloniaFact]
        public void A_catalogue_made_from_the_database_menu_leaves_a_drag_the_input_manager_that_the_main_windows_input_reaches()
        {
            var main = MainWindowViewModel.Instance;
            // before holds the catalogue to reopen afterwards. name gets the first six hex digits
            // of a new Guid, so repeated runs do not clash.
            string before = elvezo.Models.elvezoOptions.Instance.MainOption.LastDBItem.FullPath, name = "Drag " + Guid.NewGuid().ToString("N")[..6];
            string file = Path.Combine(elvezo.Helper.Utils.GetAppDatabasePath(), name + ".db");
            // The app opens a chosen catalogue only once its main window has loaded.
            main.IsInitializing = false;
            try
            {
                using (MainMenuTests.MenuBar(out var bar))
                {
                    // The input dialog is replaced with one that returns the chosen name at once
                    // and ignores its five arguments.
                    elvezo.Helper.Utils.OnInputDialog = (_, _, _, _, _) => System.Threading.Tasks.Task.FromResult(name);
                    MainMenuTests.Pick(bar, "Database", "Create New Database");
                    // Waits until the new file is the selected catalogue and is open.
                    Until(() => main.SelectedHotSwapDB?.FullPath == file && main.SelectedHotSwapDB.IsOpened, 60);
                    // A drag takes its input from the input manager of the app's services: the one the window sends its input to.
                    var locator = typeof(AvaloniaLocator).GetProperty("Current").GetValue(null);
                    // Reads the input manager registered with Avalonia's service locator, reaching
                    // Current and GetService through reflection.
                    var input = locator.GetType().GetMethod("GetService").Invoke(locator, new object[] { typeof(IInputManager) });
                    // Reads the non-public _inputManager field of the TopLevel that holds the menu
                    // bar.
                    var windows = typeof(TopLevel).GetField("_inputManager", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(TopLevel.GetTopLevel(bar));
                    // Both must be the same instance, so a drag started after the new catalogue
                    // opens gets the window's input.
                    Assert.Same(windows, input);
                }
            }
            finally
            {
                // Reopens the earlier catalogue and waits until it is selected and open, before
                // the flag is set back.
                main.ProcessHotSwapDBBox(before);
                Until(() => main.SelectedHotSwapDB?.FullPath == before && main.SelectedHotSwapDB.IsOpened, 60);
                // Set back to true, not to whatever value it had before the test.
                main.IsInitializing = true;
                // Clearing SQLite's connection pools releases the new file, so it can be deleted.
                Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
                // Deletes every file whose name starts with the catalogue's name, including side
                // files kept next to the .db.
                foreach (var f in Directory.GetFiles(elvezo.Helper.Utils.GetAppDatabasePath(), name + "*")) File.Delete(f);
            }
        }

        /// <summary>
        /// Covers a recent search made a favourite from its button, and a history entry removed
        /// from its button.
        /// </summary>
        [AvaloniaFact]
        public void Search_rows_favourite_a_recent_search_and_remove_a_history_entry_from_their_buttons()
        {
            var tree = NodeTreeViewModel.Instance;
            var results = ResultsViewModel.Instance;
            var search = SearchBarViewModel.Instance;
            using var cat = new TreeCatalogue();
            cat.Import("Doors", "Door slam.wav", "Door creak.wav");
            // Both lists start empty, so the first recent search and the only history entry are
            // the ones this test makes.
            tree.RecentSearches.Children.Clear();
            tree.History.Children.Clear();
            var (window, main) = MainLayoutTests.ShowMainView();
            try
            {
                search.SearchWord = "slam";
                // Searches the word set in the search bar. The next line waits for it to show as a
                // recent search and give one result.
                results.DoSearch(false);
                Until(() => tree.RecentSearches.Children.FirstOrDefault()?.Title == "slam" && results.SoundTable.Count == 1);
                tree.RecentSearches.Expand();
                var recent = (RecentSearchItem)tree.RecentSearches.Children.First();
                var cell = Cell(main, recent);
                Hover(window, cell);
                // Hovered first, so the favourite button is visible.
                Click(window, ButtonOf(cell, recent.AddToFavoriteCommand));
                Until(() => tree.FavoriteSearches.Children.Any(f => f.Title == "slam"));

                // The single result goes into the history directly, with no playback.
                tree.AddPlayHistory(results.SoundTable.Single());
                tree.History.Expand();
                // Assert.Single both checks that there is one entry and returns it.
                var played = (HistoryItem)Assert.Single(tree.History.Children);
                cell = Cell(main, played);
                Hover(window, cell);
                Click(window, ButtonOf(cell, played.RemoveCommand));
                Until(() => tree.History.Children.Count == 0);
            }
            finally
            {
                window.Close();
                // Clears the tree lists and the stored option lists both, so the next tests do not
                // see this search.
                tree.RecentSearches.Children.Clear();
                tree.FavoriteSearches.Children.Clear();
                elvezo.Models.elvezoOptions.Instance.SearchStoreOption.RecentSearchStores.Clear();
                elvezo.Models.elvezoOptions.Instance.SearchStoreOption.FavoriteSearchStores.RemoveAll(f => f.Value == "slam");
                search.SearchWord = "";
            }
        }
        /// <summary>
        /// A second click on the same favourite row must run its search again.
        /// </summary>
        [AvaloniaFact]
        public void Favourite_search_row_clicked_again_runs_its_search_again()
        {
            var tree = NodeTreeViewModel.Instance;
            var results = ResultsViewModel.Instance;
            using var cat = new TreeCatalogue();
            cat.Import("Doors", "Door slam.wav", "Door creak.wav");
            // Adds a favourite search of the filename field for "creak".
            tree.FavoriteSearches.Add("filename", "creak");
            var favorite = tree.FavoriteSearches.Children.First();
            var (window, main) = MainLayoutTests.ShowMainView();
            try
            {
                // Each click on the same row lists its sound, the second one too (the row is deselected after its search).
                tree.FavoriteSearches.Expand();
                // Two passes. The table is emptied each time, so the second pass fails unless the
                // second click searched again.
                for (int click = 0; click < 2; click++)
                {
                    results.SoundTable.Clear();
                    // Clicks the row's "creak" TextBlock, which is the favourite's title.
                    Click(window, Cell(main, favorite).GetVisualDescendants().OfType<TextBlock>().First(t => t.Text == "creak"));
                    Until(() => results.SoundTable.Count == 1 && results.SoundTable[0].filename == "Door creak.wav");
                }
            }
            finally
            {
                window.Close();
                tree.FavoriteSearches.Children.Remove(favorite);
                tree.RecentSearches.Children.Clear();
                elvezo.Models.elvezoOptions.Instance.SearchStoreOption.RecentSearchStores.Clear();
                elvezo.Models.elvezoOptions.Instance.SearchStoreOption.FavoriteSearchStores.RemoveAll(f => f.Value == "creak");
                SearchBarViewModel.Instance.SearchWord = "";
            }
        }

        /// <summary>Sets a field of the catalogue's records, as an edit of their metadata leaves it.</summary>
        private static void Write(TreeCatalogue cat, string sql)
        {
            // Opens catalogue.db in the catalogue folder with pooling off, so the file is let go
            // when the connection is disposed.
            using var conn = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={Path.Combine(cat.Folder, "catalogue.db")};Pooling=False");
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            cmd.ExecuteNonQuery();
        }

        [AvaloniaFact]
        public void UCS_tab_shows_the_categories_and_a_click_on_one_lists_its_records()
        {
            var results = ResultsViewModel.Instance;
            var ucs = elvezo.ViewModels.NodeTree.UCSTreeViewModel.Instance;
            using var cat = new TreeCatalogue();
            cat.Import("Doors", "Door slam.wav", "Door creak.wav");
            cat.Import("Rain", "Rain light.wav");
            // Only the Door files get a category and subcategory. The Rain file keeps none, so it
            // must stay out of the DOORS list.
            Write(cat, "UPDATE sound SET category = 'DOORS', subcategory = 'WOOD' WHERE filename LIKE 'Door%'");
            var (window, main) = MainLayoutTests.ShowMainView();
            try
            {
                // The UCS tab of the tree panel, chosen as the user chooses it.
                var tab = main.GetVisualDescendants().OfType<Control>().First(c => c.DataContext == elvezoFactory.Instance.UCSTree && c.GetType().Name.Contains("TabStripItem"));
                Click(window, tab);
                UCSTreeView view = null;
                Until(() => (view = main.GetVisualDescendants().OfType<UCSTreeView>().FirstOrDefault()) != null);
                // Exactly one category titled DOORS must exist, or Single throws.
                var doors = ucs.Items.Single(c => c.Title == "DOORS");
                TreeDataGridRow row = null;
                Until(() => (row = view.GetVisualDescendants().OfType<TreeDataGridRow>().FirstOrDefault(r => r.DataContext == doors)) != null);
                results.SoundTable.Clear();
                // Clicks the DOORS row's title with the results table emptied first.
                Click(window, row.GetVisualDescendants().OfType<TextBlock>().First(t => t.Text == "DOORS"));
                Until(() => results.SoundTable.Count == 2);
                // Both records start with "Door", so the Rain file was not listed.
                Assert.All(results.SoundTable, r => Assert.StartsWith("Door", r.filename));
            }
            finally
            {
                // Shows the node tree tab again before the window closes, so later tests start on
                // it.
                elvezoFactory.Instance.ShowNodeTreeItem(NodeTreeViewModel.Instance);
                window.Close();
            }
        }

        [AvaloniaFact]
        public void Choosing_a_collection_lists_its_files()
        {
            var tree = NodeTreeViewModel.Instance;
            var collections = tree.Collections;
            var results = ResultsViewModel.Instance;
            using var cat = new TreeCatalogue();
            cat.Import("Doors", "Door slam.wav", "Door creak.wav");
            cat.Import("Rain", "Rain light.wav");
            var root = NewCollection(collections);
            try
            {
                // Selects the Doors records. The next line adds the two selected files to the
                // collection's only folder.
                SelectAll(cat, "Doors");
                ((CollectionFolderItem)root.Children.Single()).AddFiles(2);

                // The collection node chosen in the tree (a click selects it) searches its files.
                results.SoundTable.Clear();
                // Sets SelectedItem directly, in place of a click, to start the collection's
                // search.
                tree.CommonTreeViewModel.SelectedItem = root;
                Until(() => results.SoundTable.Count == 2);
                // Names are sorted before comparing, since their order in the table does not
                // matter.
                Assert.Equal(new[] { "Door creak.wav", "Door slam.wav" }, results.SoundTable.Select(s => s.filename).OrderBy(n => n));
            }
            finally
            {
                // The selection is emptied, then the collection is deleted with its removal
                // confirmed.
                ResultsViewModel.Instance.SelectedSounds = new();
                using (Answer(yes: true))
                {
                    root.RemoveRootCommand.Execute(null);
                    Until(() => !collections.Children.Contains(root));
                }
            }
        }

        [AvaloniaFact]
        public void Expanding_a_collection_folder_lists_its_files_each_with_its_remove_button()
        {
            var tree = NodeTreeViewModel.Instance;
            using var cat = new TreeCatalogue();
            cat.Import("Doors", "Knock.wav", "Slam.wav");
            var collection = NewCollection(tree.Collections);
            var folder = (CollectionFolderItem)collection.Children.Single();
            SelectAll(cat);
            // Both catalogue files are added to the new collection's only folder.
            folder.AddFiles(2);
            // Shown folded, so that a click on its expander lists its files.
            folder.Collapse();
            // The Collections root shown in the tree (on top, so its rows are realized), as in the Temple edition's layout.
            tree.CommonTreeViewModel.Insert(0, tree.Collections);
            var (window, main) = MainLayoutTests.ShowMainView();
            try
            {
                // The new collection's row opens its name box after a delay. Keeping the name
                // first stops the box from taking the expander click.
                KeepNewName(main, collection);
                collection.Expand();
                ToggleButton expander = null;
                // Waits for a visible toggle in the folder's row, which is its expander.
                Until(() => (expander = Row(main, folder)?.GetVisualDescendants().OfType<ToggleButton>().FirstOrDefault(t => t.IsEffectivelyVisible)) != null);
                Click(window, expander);

                // Each file's row is listed under the folder, its remove button shown while the pointer is over it.
                var files = folder.Children.Cast<CollectionFileItem>().ToList();
                // Sorted before comparing, since the order of the files is not checked.
                Assert.Equal(new[] { "Knock.wav", "Slam.wav" }, files.Select(f => f.Title).OrderBy(t => t));
                foreach (var file in files)
                {
                    var cell = Cell(main, file);
                    Hover(window, cell);
                    // Each file row is hovered first, so its remove button is visible.
                    Assert.NotNull(ButtonOf(cell, file.RemoveCommand));
                }
            }
            finally
            {
                ResultsViewModel.Instance.SelectedSounds = new();
                window.Close();
                tree.CommonTreeViewModel.Remove(tree.Collections);
                using (Answer(yes: true))
                {
                    collection.RemoveRootCommand.Execute(null);
                    Until(() => !tree.Collections.Children.Contains(collection));
                }
            }
        }

        [AvaloniaFact]
        public void Copy_with_a_history_row_chosen_writes_that_sound()
        {
            TransferCommandTests.MainWindowUp();
            var tree = NodeTreeViewModel.Instance;
            var results = ResultsViewModel.Instance;
            var main = MainWindowViewModel.Instance;
            var options = elvezo.Models.elvezoOptions.Instance;
            // The transfer path, the file format index and the tab state are saved here and
            // restored in finally.
            var saved = (options.InfoStripOption.TransferPath, options.TransfersOption.IdxFileFormat, main.TabState);
            using var cat = new TreeCatalogue();
            cat.Import("Doors", "Door slam.wav", "Door creak.wav");
            string written = Path.Combine(cat.Folder, "out");
            Directory.CreateDirectory(written);
            (options.InfoStripOption.TransferPath, options.TransfersOption.IdxFileFormat) = (written, 0);
            var (window, view) = MainLayoutTests.ShowMainView();
            try
            {
                results.DoSearch(false);
                Until(() => results.SoundTable.Count == 2);
                tree.History.Children.Clear();
                // History holds the creak sound, while the next step selects the slam sound in the
                // results.
                tree.AddPlayHistory(results.SoundTable.Single(s => s.filename == "Door creak.wav"));
                // The results list holds the other sound selected: the copy must take the tree's row.
                results.SelectedSounds = new() { results.SoundTable.Single(s => s.filename == "Door slam.wav") };
                tree.History.Expand();
                var played = tree.History.Children.Single();
                // Clicking the history row's title chooses it in the tree.
                Click(window, Cell(view, played).GetVisualDescendants().OfType<TextBlock>().First(t => t.Text == played.Title));
                // PrevSelectedItem is where the code waits to see that the tree kept the history
                // row as the one chosen.
                Until(() => tree.CommonTreeViewModel.PrevSelectedItem == played);

                // The first visible button bound to the command bar's copy command.
                var copy = view.GetVisualDescendants().OfType<Button>().First(b => b.Command == CommandBarViewModel.Instance.CopyFileCommand && b.IsEffectivelyVisible);
                Click(window, copy);
                // Waits for a .wav to appear and the transfer flag to clear. 60 is passed on to
                // Until.
                Until(() => Directory.GetFiles(written, "*.wav").Length > 0 && !main.IsTransfering, 60);
                // The single written file must start with "Door creak", the history row's sound,
                // not the one selected in the results.
                Assert.StartsWith("Door creak", Path.GetFileName(Assert.Single(Directory.GetFiles(written, "*.wav"))));
            }
            finally
            {
                (options.InfoStripOption.TransferPath, options.TransfersOption.IdxFileFormat, main.TabState) = saved;
                tree.History.Children.Clear();
                results.SelectedSounds = new();
                window.Close();
            }
        }

        [AvaloniaFact]
        public void Before_any_search_a_row_listed_by_the_import_node_gets_its_own_rate_and_copies_unpitched()
        {
            TransferCommandTests.MainWindowUp();
            var tree = NodeTreeViewModel.Instance;
            var results = ResultsViewModel.Instance;
            var main = MainWindowViewModel.Instance;
            var pitch = PitchSliderViewModel.Instance;
            var options = elvezo.Models.elvezoOptions.Instance;
            // Six values saved. The first four are restored by assignment, and the pitch mode and
            // value by SetPitchSliderModeAndValue.
            var saved = (options.InfoStripOption.TransferPath, options.TransfersOption.IdxFileFormat, main.TabState, main.bSearched, pitch.IsPitchSliderMode, pitch.sliderPitch);
            // As on a fresh start: no search-bar search yet, the slider in Hz at its minimum.
            (main.bSearched, main.TabState) = (false, TabStateEnum.Results);
            // Sets the slider against 48000 with mode false and value 50 before any row is chosen.
            pitch.SetPitchSliderModeAndValue(48000, false, 50);
            using var cat = new TreeCatalogue();
            cat.Import("Doors", "Door slam.wav", "Door creak.wav");
            tree.ReadImports();
            Until(() => tree.Imports.Children.Count == 1);
            string written = Path.Combine(cat.Folder, "out");
            Directory.CreateDirectory(written);
            (options.InfoStripOption.TransferPath, options.TransfersOption.IdxFileFormat) = (written, 0);
            var (window, view) = MainLayoutTests.ShowMainView();
            try
            {
                tree.Imports.Expand();
                var doors = tree.Imports.Children.Single();
                Click(window, Cell(view, doors).GetVisualDescendants().OfType<TextBlock>().First(t => t.Text == doors.Title));
                // Clicking the import lists its two sounds and selects the first, index 0.
                Until(() => results.SoundTable.Count == 2 && results.SelectedIdx == 0);

                // A click on the other row (a 44.1 kHz file) puts the slider at its rate; the copy keeps the plain name.
                var grid = view.GetVisualDescendants().OfType<BHDataGrid>().Single(g => g.Name == "dataGridResults");
                // Waits until both grid rows are realized before clicking one by index.
                Until(() => grid.GetVisibleRows().Count() == 2);
                // Clicks the row whose index is 1, the second sound.
                Click(window, grid.GetVisibleRows().OfType<DataGridRow>().Single(r => r.GetIndex() == 1));
                Until(() => results.SelectedIdx == 1);
                // The time display shows the clicked row's rate.
                Assert.Equal("44100 Hz", view.GetVisualDescendants().OfType<TextBox>().Single(t => t.Name == "txtTimeDisplay").Text);
                var copy = view.GetVisualDescendants().OfType<Button>().First(b => b.Command == CommandBarViewModel.Instance.CopyFileCommand && b.IsEffectivelyVisible);
                Click(window, copy);
                Until(() => Directory.GetFiles(written, "*.wav").Length > 0 && !main.IsTransfering, 60);
                // The written name must equal the source file name exactly, with nothing added for
                // pitch.
                Assert.Equal(results.SoundTable[1].filename, Path.GetFileName(Assert.Single(Directory.GetFiles(written, "*.wav"))));
            }
            finally
            {
                (options.InfoStripOption.TransferPath, options.TransfersOption.IdxFileFormat, main.TabState, main.bSearched) = (saved.Item1, saved.Item2, saved.Item3, saved.Item4);
                // Restores the saved mode and value, given 44100 as the rate.
                pitch.SetPitchSliderModeAndValue(44100, saved.Item5, saved.Item6);
                results.SelectedSounds = new();
                window.Close();
            }
        }
    }
}
