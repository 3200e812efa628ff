/*
 * Headless end-to-end tests that run the app's tool panels from their own controls: batch rename,
 * the taglist grid and list, rack presets with the plug-in scan, and text file export and import.
 * The tests share app state: singleton view models, the catalogue behind Db, and folders under
 * TestApp.Home. So each test puts its files in a fresh, uniquely named folder and undoes its
 * changes in finally. Helpers from the other test classes add catalogue rows, poll until
 * background work is done, and open a tool view in a window. Click and Key feed input straight to
 * controls, without pointer or keyboard devices.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using elvezo;
using elvezo.Controls;
using elvezo.Models;
using elvezo.ViewModels;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Tools;
using elvezo.Views.Rules;
using elvezo.Views.Tools;

namespace AppUI.Tests
{
    /// <summary>The rename tool, the taglist grid, the process rack and the text file tool, each run from its own controls.</summary>
    public class ToolPanelJobTests
    {
        /// <summary>
        /// Read from Application.Current on each use, so it always follows the app started for the
        /// running test.
        /// </summary>
        private static elvezo.Database.IDBProvider Db => ((App)Avalonia.Application.Current).GetDBProvider();

        // Presses a button as a click does (the button runs its command and raises Click).
        internal static void Click(Button button) =>
            typeof(Button).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(button, null);

        /// <summary>
        /// Takes the first button whose Content is exactly the given string, so buttons with
        /// non-string content never match. First throws if there is no such button.
        /// </summary>
        internal static void Click(Control root, string content) =>
            Click(root.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == content));

        /// <summary>
        /// The KeyDown event is raised on the control itself, with the control as its source, so
        /// its handlers run whether or not it has focus.
        /// </summary>
        internal static void Key(Control box, Key key) =>
            box.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = key, Source = box });

        // The test's two catalogue rows (read again while a worker of an earlier test still holds the catalogue).
        private static async Task<List<SoundViewModel>> Rows(string dir)
        {
            // Each poll reads every record synchronously and keeps this folder's rows. Sorting by
            // filename makes the order fixed, so car_horn comes before door_slam.
            var rows = new List<SoundViewModel>();
            await SearchResultsTests.Until(() => (rows = Db.OnGetAllRecords().GetAwaiter().GetResult()
                .Where(s => s.folder == dir).OrderBy(s => s.filename).Select(s => new SoundViewModel(s)).ToList()).Count == 2);
            return rows;
        }

        [AvaloniaFact]
        public async Task Two_files_are_renamed_by_rules_added_from_the_rename_tab()
        {
            string dir = await SearchResultsTests.AddSounds(("door_slam.wav", "Door slam", "DOORS"), ("car_horn.wav", "Car horn", "CARS"));
            var rename = RenameViewModel.Instance;
            // The tab's field and mode indexes are saved so RenameToolTests.Reset can restore them
            // in finally.
            int field = rename.IdxField, mode = rename.IdxMode;
            var (window, view) = ToolViewTests.Open("Rename");
            var results = ResultsViewModel.Instance;
            try
            {
                // Rows come back sorted, so car_horn.wav is row 0 and door_slam.wav is row 1,
                // which sets the numbers 0 and 1 below.
                results.SelectedSounds = await Rows(dir);
                view.FindControl<ComboBox>("cmbTargetField").SelectedItem = "filename";
                view.FindControl<ComboBox>("cmbMode").SelectedIndex = 0;

                // The rules, added with the tab's buttons: the filename, upper case, a number per row.
                Click(view, "+ Source");
                Click(view, "+ Case");
                Click(view, "+ Number");
                Dispatcher.UIThread.RunJobs();
                // The rule views are found in the panel's visual tree; the assertion checks they
                // appear in the order their buttons were clicked.
                var panels = view.FindControl<ItemsControl>("rulePanel").GetVisualDescendants().OfType<Control>().Where(v => v is Rule_SourceView || v is Rule_CaseView || v is Rule_NumberView).ToList();
                Assert.Equal(new[] { typeof(Rule_SourceView), typeof(Rule_CaseView), typeof(Rule_NumberView) }, panels.Select(p => p.GetType()));
                // The source panel's field box set to filename, the case panel's box to upper case.
                var source = panels[0].GetVisualDescendants().OfType<ComboBox>().Single();
                source.SelectedItem = "filename";
                // Index 5 of the case box is upper case here, as the comment above states.
                panels[1].GetVisualDescendants().OfType<ComboBox>().Single().SelectedIndex = 5;

                // The output shows the new name with the extension kept apart.
                Assert.Equal("CAR_HORN0.wav", view.FindControl<TextBlock>("txtBatchOututput").Text);

                // The rename runs in the background. The second file's new name (DOOR_SLAM1.wav:
                // upper case, row number 1) is awaited, then the folder and the catalogue are both
                // checked.
                Click(view, "Rename");
                await SearchResultsTests.Until(() => File.Exists(Path.Combine(dir, "DOOR_SLAM1.wav")));
                Assert.Equal(new[] { "CAR_HORN0.wav", "DOOR_SLAM1.wav" }, Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(f => f));
                Assert.Equal(new[] { "CAR_HORN0.wav", "DOOR_SLAM1.wav" }, (await Rows(dir)).Select(r => r.filename));

                // A function chosen in the Functions list lays out its rules: the filename replaced by the description.
                view.FindControl<TabControl>("tabPreset").SelectedIndex = 1;
                Dispatcher.UIThread.RunJobs();
                // The function is chosen by its index in RenameBatchFunctionList. Its rules
                // replace the three added above with a single Rule_Source, and the preview becomes
                // car_horn's description plus the kept extension.
                view.FindControl<ListBox>("internalPresetListBox").SelectedIndex = Array.IndexOf(elvezo.Model.GeneralDataService.RenameBatchFunctionList, "Replace [filename] with [description]");
                Assert.Equal(new[] { "Rule_Source" }, rename.ruleTypeArray);
                Assert.Equal("Car horn.wav", view.FindControl<TextBlock>("txtBatchOututput").Text);
            }
            finally
            {
                // The function index is reset before Reset, so the next use of the shared tab
                // starts from the first function.
                rename.IdxFunction = 0;
                RenameToolTests.Reset(field, mode);
                window.Close();
                Directory.Delete(dir, true);
            }
        }

        [AvaloniaFact]
        public async Task A_taglist_row_selected_in_the_grid_is_removed_from_its_context_menu_and_a_taglist_is_renamed_in_its_box()
        {
            string dir = await SearchResultsTests.AddSounds(("rain.wav", "Rain", "WEATHER"), ("wind.wav", "Wind", "WEATHER"));
            var (window, view) = ToolViewTests.Open("Taglist");
            var taglist = (TaglistViewModel)view.DataContext;
            // The 6-character suffix keeps the copied taglist's name apart from those of other
            // runs; finally deletes every file that starts with it.
            string folder = elvezo.Helper.Utils.GetTaglistFolder(), named = "Walla " + Guid.NewGuid().ToString("N")[..6];
            try
            {
                // Two sounds in the default list, as Add to Taglist puts them there.
                taglist.SelectedTag = taglist.TagList[0];
                // The default list's children are cleared first, so the two added below are its
                // only rows.
                taglist.SelectedTag.TagChildren.Clear();
                foreach (var (sound, i) in (await Rows(dir)).Select((s, i) => (s, i)))
                    taglist.SelectedTag.TagChildren.Add(new TagViewModel(TaglistViewModel.CreateTagModel(sound, i)) { FileName = sound.filename, Path = sound.folder });
                Dispatcher.UIThread.RunJobs();

                var grid = view.FindControl<Avalonia.Controls.BHDataGrid>("dataGridTaglist");
                // Selecting in the grid must flow into the view model's SelectedSounds, which the
                // assertion after it checks.
                grid.SelectedItem = taglist.TagChildren.Single(t => t.FileName == "rain.wav");
                Assert.Equal(new[] { "rain.wav" }, taglist.SelectedSounds.Select(t => t.FileName));

                // The context menu is opened so its items exist before one is clicked.
                grid.ContextMenu.Open(grid);
                Dispatcher.UIThread.RunJobs();
                // The click and the wait for one remaining child both sit inside the Answer scope,
                // because the removal finishes after the click returns.
                using (LibraryTreeTests.Answer(yes: true))
                {
                    grid.ContextMenu.Items.OfType<MenuItem>().Single(m => m.Header as string == "Remove selected from list").RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
                    await SearchResultsTests.Until(() => taglist.TagChildren.Count == 1);
                }
                grid.ContextMenu.Close();
                Assert.Equal(new[] { "wind.wav" }, taglist.TagChildren.Select(t => t.FileName));
                // The grid's ItemsSource is checked as well as the view model, so the row must
                // also be gone from what the grid shows.
                Assert.Equal(new[] { "wind.wav" }, grid.ItemsSource.Cast<TagViewModel>().Select(t => t.FileName));

                // A taglist double-clicked in the list shows its rename box; Enter there renames its file.
                File.Copy(Path.Combine(folder, "default.xml"), Path.Combine(folder, named + ".xml"));
                // The taglist folder is read again, so the copied file appears in lstTaglists.
                taglist.LoadTaglist(false);
                Dispatcher.UIThread.RunJobs();
                // The row is found as the Panel bound to the new taglist that also holds a
                // TextBox, which is the rename box being tested.
                var row = view.FindControl<ListBox>("lstTaglists").GetVisualDescendants().OfType<Panel>().First(p => (p.DataContext as TagItemViewModel)?.Title == named && p.Children.OfType<TextBox>().Any());
                // A point 5,5 inside the row is converted to window coordinates. Two press and
                // release pairs there make a double-click.
                var at = Avalonia.VisualExtensions.TranslatePoint(row, new Avalonia.Point(5, 5), window).Value;
                window.MouseDown(at, MouseButton.Left);
                window.MouseUp(at, MouseButton.Left);
                window.MouseDown(at, MouseButton.Left);
                window.MouseUp(at, MouseButton.Left);
                Dispatcher.UIThread.RunJobs();
                Assert.True(((TagItemViewModel)row.DataContext).IsEditing);
                var box = row.Children.OfType<TextBox>().Single();
                box.Text = named + " renamed";
                // The file checks follow Enter directly, so the rename of the .xml file must
                // happen within the key handler.
                Key(box, Avalonia.Input.Key.Enter);
                Assert.True(File.Exists(Path.Combine(folder, named + " renamed.xml")));
                Assert.False(File.Exists(Path.Combine(folder, named + ".xml")));
            }
            finally
            {
                // The default list is cleared again, so later tests do not find this test's rows
                // in it.
                taglist.SelectedTag.TagChildren.Clear();
                window.Close();
                Directory.Delete(dir, true);
                foreach (var file in Directory.GetFiles(folder, named + "*.xml"))
                    File.Delete(file);
            }
        }

        [AvaloniaFact]
        public async Task A_rack_slot_is_added_a_preset_loads_and_saves_and_the_plug_in_scan_ends()
        {
            var process = ProcessViewModel.Instance;
            string racks = elvezo.Helper.Utils.GetVSTRackFolder();
            string preset = Path.Combine(racks, "Verb rack " + Guid.NewGuid().ToString("N")[..6]);
            string saved = "Saved rack " + Guid.NewGuid().ToString("N")[..6];
            // An empty folder named TestVerb.vst3 under the temporary home serves as the bundle
            // the scan must find. The working folder is saved because the scan step changes it.
            string bundle = Path.Combine(TestApp.Home, ".vst3", "TestVerb.vst3"), workingFolder = Environment.CurrentDirectory;
            Directory.CreateDirectory(preset);
            // The preset file's name carries a "2_" prefix; the later assertion expects "Plate
            // Verb" as the missing plug-in's name.
            File.WriteAllText(Path.Combine(preset, "2_Plate Verb.preset"), "");
            Directory.CreateDirectory(bundle);
            // Racks are read again so the new preset folder is in PresetRacks. The rack is emptied
            // so the added slot is its only item.
            process.ReadPresetRacks();
            process.VSTItemList.Clear();
            var (window, view) = ToolViewTests.Open("Process");
            ScanVstDialog dialog = null;
            // A class handler records each ScanVstDialog when it loads; the using disposes the
            // handler when the test method ends.
            using var opened = Control.LoadedEvent.AddClassHandler<ScanVstDialog>((d, _) => dialog = d);
            try
            {
                // A slot added from its button shows in the rack, with the id of its plug-in (monitors are 0 and 1).
                Click(view, "Add Slot");
                Dispatcher.UIThread.RunJobs();
                Assert.Single(process.VSTItemList);
                Assert.Same(process.VSTItemList, view.FindControl<ItemsControl>("VSTItemPanel").ItemsSource);
                var panel = view.FindControl<ItemsControl>("VSTItemPanel");
                Assert.Single(panel.GetVisualDescendants().OfType<elvezo.Theme.UI.Controls.BHFilterComboBox>());
                // With the monitors taking ids 0 and 1, the first added slot gets id 2.
                Assert.Equal(2, process.VSTItemList[0].ItemId);

                // A rack preset chosen in its list loads: the rack grows to the preset's slots and the plug-in it names,
                // which is not installed here, is flagged on its slot.
                view.FindControl<ListBox>("lstPresetRacks").SelectedItem = process.PresetRacks.Single(p => p.FullPath == preset);
                // The preset loads in the background; the wait ends once the second slot is
                // flagged and IsLoadingPreset is false.
                await SearchResultsTests.Until(() => process.VSTItemList.Count == 2 && process.VSTItemList[1].ShowMissingPluginAlert && !ProcessViewModel.IsLoadingPreset);
                Assert.Equal("Plate Verb", process.VSTItemList[1].MissingPluginName);

                // Save Preset asks for a name; Enter in the name box saves the rack under it.
                Click(view, "Save Preset");
                var name = view.FindControl<TextBox>("PresetFilterTextBox");
                Assert.True(name.IsVisible);
                name.Text = saved;
                Key(name, Avalonia.Input.Key.Enter);
                // Checked right after Enter, so the save must happen within the key handler.
                Assert.True(Directory.Exists(Path.Combine(racks, saved)));
                Assert.Contains(process.PresetRacks, p => p.Title == saved);

                // The scan runs the scanner beside the app, whatever the working folder, which finds the bundle; its
                // dialog closes when it ends.
                Environment.CurrentDirectory = TestApp.Home;
                Click(view, "Scan Plug-ins");
                // The wait ends when the plug-in list has TestVerb and the dialog has been seen
                // and has left the visual tree; 30000 is passed as Until's limit.
                await SearchResultsTests.Until(() => process.VSTPlugins.ContainsKey("TestVerb") && dialog != null && dialog.GetVisualRoot() == null, 30000);
                Assert.Equal("VST3 Full Scan In Progress...", dialog.ViewModel.Title);
                Assert.Contains(elvezoOptions.Instance.PluginScanOption.VSTPlugins, p => p.StartsWith("TestVerb\t"));
                Assert.Null(dialog.GetVisualRoot());
            }
            finally
            {
                // The working folder is restored before anything else, so the later clean-up and
                // tests run from it.
                Environment.CurrentDirectory = workingFolder;
                window.Close();
                // Only folders that exist are deleted, so a test that failed early does not throw
                // here.
                foreach (var folder in new[] { preset, Path.Combine(racks, saved), bundle }.Where(Directory.Exists))
                    Directory.Delete(folder, true);
                process.VSTItemList.Clear();
                process.ReadPresetRacks();
            }
        }

        /// <summary>The platform's save and open pickers, answering with the path the test gives (headless has none).</summary>
        public class SavingPicker : DispatchProxy
        {
            /// <summary>
            /// Set on the provider proxy; each file proxy copies it into _path when the picker call
            /// creates that file.
            /// </summary>
            internal string Next;
            private string _path;

            /// <summary>
            /// One DispatchProxy class stands in both for IStorageProvider and for each
            /// IStorageFile it returns, so calls are dispatched by method name.
            /// </summary>
            protected override object Invoke(MethodInfo method, object[] args)
            {
                T Item<T>() where T : class
                {
                    // A new proxy is made for each picker call; later changes to Next do not alter
                    // files already handed out.
                    var item = Create<T, SavingPicker>();
                    ((SavingPicker)(object)item)._path = Next;
                    return item;
                }
                return method.Name switch
                {
                    "SaveFilePickerAsync" => Task.FromResult(Item<IStorageFile>()),
                    "OpenFilePickerAsync" => Task.FromResult<IReadOnlyList<IStorageFile>>(new[] { Item<IStorageFile>() }),
                    "get_Path" => new Uri(_path),
                    "get_Name" => Path.GetFileName(_path),
                    "Dispose" => null,
                    _ => throw new NotSupportedException(method.Name),
                };
            }
        }

        [AvaloniaFact]
        public async Task An_exported_text_file_edited_and_imported_back_changes_its_rows()
        {
            string dir = Directory.CreateTempSubdirectory("appui-textfile-").FullName;
            var db = Db;
            // Both sounds are added in one transaction; it is committed before the export reads
            // the catalogue.
            db.BeginTransaction();
            foreach (var (file, description) in new[] { ("gust.wav", "Gale at the pier"), ("surf.wav", "Surf") })
            {
                string path = Path.Combine(dir, file);
                SearchResultsTests.WriteWav(path, 0.2);
                // The stored path as the importer keeps it here: with its volume prefix, not folder + filename.
                await db.AddSound(new elvezo.Database.Domain.Entities.Sound
                {
                    folder = dir, filename = file, path = "/Volumes" + path, description = description,
                    sample_rate = 44100, bit_depth = 16, channels = 1, length = 0.2
                });
            }
            db.CommitTransaction();
            string csv = Path.Combine(dir, "export.csv");
            var view = new TextFileView();
            var window = new Window { Width = 900, Height = 900, Content = view };
            window.Show();
            using var main = new ManageDatabaseTests.PickingMainWindow();
            var picker = DispatchProxy.Create<IStorageProvider, SavingPicker>();
            // MainWindow.Instance's private storage provider is replaced, so pickers asked for
            // through the main window get the proxy.
            typeof(TopLevel).GetField("_storageProvider", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(elvezo.Views.MainWindow.Instance, picker);
            try
            {
                var text = (TextFileViewModel)view.DataContext;
                text.IdxRecords = 1;
                // The format is chosen by its index in FormatList, so the export writes
                // comma-separated values to csv.
                view.FindControl<ComboBox>("cmbFormat").SelectedIndex = Array.IndexOf(text.FormatList, ".CSV");
                ((SavingPicker)(object)picker).Next = csv;
                var tabs = view.GetVisualDescendants().OfType<TabControl>().First();
                tabs.SelectedIndex = 1;
                Dispatcher.UIThread.RunJobs();
                Click(view, "Export");
                // The export runs in the background; the wait needs both the file and IsExporting
                // back at false.
                await SearchResultsTests.Until(() => File.Exists(csv) && !text.IsExporting);

                // The file edited: only these rows, one description changed.
                var lines = File.ReadAllLines(csv).ToList();
                var header = TextFileViewModel.SplitLine(lines[0], ',');
                // The export may hold other tests' rows, so only rows whose folder column is this
                // test's folder are kept.
                var mine = lines.Skip(1).Select(l => TextFileViewModel.SplitLine(l, ',')).Where(c => c[header.IndexOf("folder")] == dir).ToList();
                Assert.Equal(2, mine.Count);
                var gust = mine.Single(c => c[header.IndexOf("filename")] == "gust.wav");
                gust[header.IndexOf("description")] = "Gale at the pier, strong";
                // Every value is written back wrapped in double quotes. The new description
                // contains a comma ("Gale at the pier, strong") and must stay one field.
                File.WriteAllLines(csv, new[] { lines[0] }.Concat(mine.Select(c => string.Join(",", c.Select(v => "\"" + v + "\"")))));

                tabs.SelectedIndex = 0;
                Dispatcher.UIThread.RunJobs();
                // The button showing ImportFileName opens the file picker, which answers with csv
                // again because Next is unchanged.
                Click(view, text.ImportFileName);
                Assert.True(text.HasFileLoaded);
                Click(view, "Import");
                await SearchResultsTests.Until(() => text.ProgressText.StartsWith("Updated"));
                // "2 of 2" shows both rows kept in the edited file were matched and updated.
                Assert.Equal("Updated 2 of 2 Records", text.ProgressText);
                var after = (await Rows(dir)).ToDictionary(r => r.filename, r => r.description);
                Assert.Equal("Gale at the pier, strong", after["gust.wav"]);
                Assert.Equal("Surf", after["surf.wav"]);
            }
            finally
            {
                // The window is closed before the folder is deleted.
                window.Close();
                Directory.Delete(dir, true);
            }
        }
    }
}
