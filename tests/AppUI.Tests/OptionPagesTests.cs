using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Platform;
using Avalonia.Headless.XUnit;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using elvezo;
using elvezo.Models;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Options;
using elvezo.Views.Options;

namespace AppUI.Tests
{
    /// <summary>
    /// The options pages: a change made through a page's view model (as its view binds or commands it) lands in the options
    /// the app writes to its settings files, and a fresh read of those files gives it back.
    /// </summary>
    public class OptionPagesTests
    {
        private static App App => (App)Application.Current;

        public OptionPagesTests()
        {
            // The pages reach the tools of the main view, which is open whenever the options are; it stays open.
            if (elvezo.ViewModels.Tools.InfoStripViewModel.Instance == null)
                MainLayoutTests.ShowMainView();
        }

        /// <summary>The settings files read again, as the app reads them when it starts.</summary>
        private static elvezoOptions Reread()
        {
            var options = new elvezoOptions();
            options.ReadOptions();
            return options;
        }

        /// <summary>Leaving the options document writes every option group (a write within a second of the last one is skipped).</summary>
        private static void LeaveOptions()
        {
            System.Threading.Thread.Sleep(1100);
            (OptionsViewModel.Instance ?? new OptionsViewModel()).OnDeselected();
        }

        private static Window Show(Control page)
        {
            var window = new Window { Width = 1200, Height = 900, Content = page };
            window.Show();
            Dispatcher.UIThread.RunJobs();
            return window;
        }

        /// <summary>
        /// The platform's file and folder pickers, answered with the path the test gives (headless has none).
        /// </summary>
        public class Picker : DispatchProxy, IStorageProviderFactory
        {
            public static string Next;
            private string _path;

            public IStorageProvider CreateProvider(TopLevel topLevel) => Create<IStorageProvider>(null);

            /// <summary>Registers the platform service (here the factory windows take their storage provider from; the locator's setter is left out of Avalonia's reference assembly).</summary>
            public static void Use<T>(T service)
            {
                var locator = typeof(AvaloniaLocator).GetProperty("CurrentMutable").GetValue(null);
                var bind = locator.GetType().GetMethod("Bind").MakeGenericMethod(typeof(T)).Invoke(locator, null);
                bind.GetType().GetMethod("ToConstant").MakeGenericMethod(typeof(T)).Invoke(bind, new object[] { service });
            }

            private static T Create<T>(string path) where T : class
            {
                var proxy = Create<T, Picker>();
                ((Picker)(object)proxy)._path = path;
                return proxy;
            }

            protected override object Invoke(MethodInfo method, object[] args)
            {
                var type = method.ReturnType;
                switch (method.Name)
                {
                    case "OpenFilePickerAsync":
                        return Task.FromResult<IReadOnlyList<IStorageFile>>(new[] { Create<IStorageFile>(Next) });
                    case "OpenFolderPickerAsync":
                        return Task.FromResult<IReadOnlyList<IStorageFolder>>(new[] { Create<IStorageFolder>(Next) });
                    case "get_Path":
                        return new Uri(_path);
                    case "get_Name":
                        return Path.GetFileName(_path);
                }
                if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>))
                    return typeof(Task).GetMethod(nameof(Task.FromResult)).MakeGenericMethod(type.GetGenericArguments()).Invoke(null, new object[] { null });
                return type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
            }
        }

        [AvaloniaFact]
        public void Settings_changed_on_the_pages_are_saved_and_read_back()
        {
            var options = elvezoOptions.Instance;
            var general = (GeneralOptionViewModel)new GeneralOptionView().DataContext;
            var metadata = (MetadataOptionViewModel)new MetadataOptionView().DataContext;
            var personalize = (PersonalizeOptionViewModel)new PersonalizeOptionView().DataContext;
            int records = general.SelectedMaxRecordsIdx;
            bool ixml = metadata.IsiXMLImport, monochrome = personalize.IsMonochromeIcon;
            try
            {
                // A page marked changed (General) is written when the app switches documents.
                general.SelectedMaxRecordsIdx = 1;
                Assert.Equal(500, options.GeneralOption.MaxRecordsReturned);
                options.SaveWhenPanelChanged();
                Assert.Equal(500, Reread().GeneralOption.MaxRecordsReturned);

                // The metadata page writes its group at once.
                metadata.IsiXMLImport = !ixml;
                Assert.Equal(!ixml, Reread().MetadataUCSOption.IsiXMLImport);

                // The others are written when the options document is left.
                personalize.IsMonochromeIcon = !monochrome;
                Assert.Equal(monochrome, Reread().PersonalizeOption.IsMonochromeIcons);
                LeaveOptions();
                Assert.Equal(!monochrome, Reread().PersonalizeOption.IsMonochromeIcons);
            }
            finally
            {
                general.SelectedMaxRecordsIdx = records;
                metadata.IsiXMLImport = ixml;
                personalize.IsMonochromeIcon = monochrome;
                options.Save(options.GeneralOption);
                options.Save(options.PersonalizeOption);
            }
        }

        [AvaloniaFact]
        public void Library_tree_page_shows_the_stored_node_switches_after_a_restart()
        {
            static ToggleSwitch Imports(Window window) =>
                ((Control)window.Content).GetVisualDescendants().OfType<ToggleSwitch>().Single(t => (string)t.OnContent == "Imports");
            var window = Show(new NodeTreeOptionView());
            try
            {
                // Imports switched off on the page: the tree hides it and leaving the options writes it.
                Assert.True(Imports(window).IsChecked);
                TreeCellTests.Click(window, Imports(window));
                Assert.False(elvezo.ViewModels.Tools.NodeTreeViewModel.Instance.IsImports);
                LeaveOptions();
                Assert.False(Reread().NodeTreeOption.IsImports);
                window.Close();

                // Started again (a new tree settings model, as the tree makes on start), the page shows it off.
                new elvezo.Models.NodeTree.NodeTreeSettingsModel();
                window = Show(new NodeTreeOptionView());
                Assert.False(Imports(window).IsChecked);
                TreeCellTests.Click(window, Imports(window));
                Assert.True(elvezo.ViewModels.Tools.NodeTreeViewModel.Instance.IsImports);
            }
            finally
            {
                window.Close();
                elvezo.ViewModels.Tools.NodeTreeViewModel.Instance.IsImports = true;
                elvezoOptions.Instance.SaveNodeTreeOption();
            }
        }

        [AvaloniaFact]
        public void Library_tree_page_recents_count_starts_from_the_tree_option_stores_it_and_cuts_the_tree_list()
        {
            var tree = elvezo.ViewModels.Tools.NodeTreeViewModel.Instance;
            var option = elvezoOptions.Instance.NodeTreeOption;
            string was = option.MaxShownRSearches;
            option.MaxShownRSearches = "20";
            for (int i = 0; i < 12; i++)
                tree.RecentSearches.Children.Add(new elvezo.Models.NodeTree.RecentSearchItem { Title = "zmax" + i, Value = "zmax" + i, Field = "" });
            var window = Show(new NodeTreeOptionView());
            try
            {
                // The Recents box shows the tree's count; choosing 10 in it cuts the tree's list and is written with the options.
                var recents = ((Control)window.Content).GetVisualDescendants().OfType<ComboBox>().First();
                Assert.Equal("20", ((ComboBoxItem)recents.SelectedItem).Content);
                recents.SelectedIndex = 0;
                Dispatcher.UIThread.RunJobs();
                Assert.Equal(10, tree.RecentSearches.Children.Count);
                LeaveOptions();
                Assert.Equal("10", Reread().NodeTreeOption.MaxShownRSearches);
            }
            finally
            {
                window.Close();
                tree.RecentSearches.Children.Clear();
                option.MaxShownRSearches = was;
                elvezoOptions.Instance.SaveNodeTreeOption();
            }
        }

        [AvaloniaFact]
        public void Thesaurus_file_is_imported_and_user_entries_are_added_and_removed()
        {
            string file = Path.Combine(Path.GetTempPath(), "appui-thesaurus-" + Guid.NewGuid().ToString("N") + ".xml");
            File.WriteAllText(file, "<Thesaurus><WL><v>rain</v><v>drizzle</v><v>shower</v></WL><WL><v>door</v><v>gate</v></WL></Thesaurus>");
            var before = elvezoOptions.Instance.ThesaurusOption;
            // The import asks for its file through the main window's picker.
            Picker.Use<IStorageProviderFactory>(new Picker());
            Picker.Next = file;
            // Only its storage provider is used: a main window object without its layout (building that would replace the tools the other tests use).
            elvezo.Views.MainWindow.Instance = (elvezo.Views.MainWindow)System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(typeof(elvezo.Views.MainWindow));
            var window = Show(new ThesaurusOptionView());
            var vm = (ThesaurusOptionViewModel)((Control)window.Content).DataContext;
            var internalOff = ((Control)window.Content).GetVisualDescendants().OfType<ToggleSwitch>().First();
            try
            {
                // The internal thesaurus switched off on the page, then the file imported: the switch stays off.
                TreeCellTests.Click(window, internalOff);
                Assert.True(vm.IsInternalDisable);
                using (LibraryTreeTests.Answer(yes: true))
                {
                    vm.ImportThesaurusCommand.Execute(null);
                    LibraryTreeTests.Until(() => vm.UserThesaurus.Count == 2);
                }
                Assert.True(vm.IsInternalDisable);
                Assert.True(Reread().ThesaurusOption.IsInternalDisable);
                // The search bar's user entries are the imported ones.
                Assert.Equal(new[] { "rain", "door" }, elvezo.ViewModels.Tools.SearchBarViewModel.Instance.UserThesaurus.Select(t => t.Root));
                Assert.Equal(new[] { "rain", "door" }, vm.UserThesaurus.Select(t => t.Root));
                Assert.Equal("shower", vm.UserThesaurus[0].syn2);
                Assert.Equal(new[] { "rain", "door" }, Reread().ThesaurusOption.UserList.Select(t => t.Root));

                // A user entry added, an imported one removed: the options the app writes follow.
                vm.AddUserThesaurusCommand.Execute(null);
                vm.SelectedUserThesaurus.Root = "wind";
                vm.SelectedUserThesaurus = vm.UserThesaurus.Single(t => t.Root == "door");
                vm.RemoveUserThesaurusCommand.Execute(null);
                Assert.Equal(new[] { "rain", "wind" }, vm.UserThesaurus.Select(t => t.Root));
                LeaveOptions();
                Assert.Equal(new[] { "rain", "wind" }, Reread().ThesaurusOption.UserList.Select(t => t.Root));
            }
            finally
            {
                window.Close();
                elvezo.Views.MainWindow.Instance = null;
                Picker.Use<IStorageProviderFactory>(null);
                vm.IsInternalDisable = false;
                before.IsInternalDisable = false;
                elvezoOptions.Instance.ThesaurusOption = before;
                elvezoOptions.Instance.Save(before);
                elvezo.ViewModels.Tools.SearchBarViewModel.Instance.InitUserThesaurus();
                File.Delete(file);
            }
        }

        [AvaloniaFact]
        public async Task Path_remapping_rule_moves_the_catalogue_paths_to_the_new_folder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "appui-remap-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            App.SwitchDB(Path.Combine(dir, "catalogue.db"));
            string old = await SearchResultsTests.AddSounds(("qdrip.wav", "Water drip", "QWATER"), ("qpour.wav", "Water pour", "QWATER"));
            string moved = Path.Combine(dir, "Moved");
            Directory.Move(old, moved);
            var vm = ReMappingOptionViewModel.Instance;
            var window = Show(new ReMappingOptionView());
            try
            {
                // A rule added and filled in as the page's boxes fill it, then committed.
                vm.AddReMappingItemCommand.Execute(null);
                var rule = vm.ReMappingItems.Last();
                rule.FromText = old;
                rule.ToText = moved;
                Assert.Contains(elvezoOptions.Instance.ReMappingOption.ReMappingItems, r => r.FromText == old && r.ToText == moved);
                using (LibraryTreeTests.Answer(yes: true))
                {
                    rule.ApplyCommand.Execute(rule);
                    LibraryTreeTests.Until(() => !rule.IsChecked);
                }
                var rows = App.GetDBProvider().OnGetAllRecords().Result;
                Assert.Equal(2, rows.Count);
                Assert.All(rows, s => Assert.Equal(Path.Combine(moved, s.filename), s.path));
                Assert.All(rows, s => Assert.True(File.Exists(s.path)));

                // The rule's own remove button takes it out of the options again.
                using (LibraryTreeTests.Answer(yes: true))
                {
                    var remove = ((Control)window.Content).GetVisualDescendants().OfType<Button>().Last(b => (string)b.Content == "Remove");
                    remove.Command.Execute(remove.CommandParameter);
                    LibraryTreeTests.Until(() => !elvezoOptions.Instance.ReMappingOption.ReMappingItems.Any(r => r.FromText == old));
                }
            }
            finally
            {
                window.Close();
                App.SwitchDB(elvezoOptions.Instance.MainOption.LastDBItem.ConnectionString);
                Directory.Delete(dir, true);
            }
        }

        [AvaloniaFact]
        public async Task Try_to_fix_suggests_a_named_drive_tag_as_the_rule_source()
        {
            string dir = Path.Combine(Path.GetTempPath(), "appui-remap-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            App.SwitchDB(Path.Combine(dir, "catalogue.db"));
            // A sound stored under a drive named "Sounds" that is not mounted.
            var db = App.GetDBProvider();
            db.BeginTransaction();
            await db.AddSound(new elvezo.Database.Domain.Entities.Sound
            {
                folder = @"<Sounds>\fx", filename = "hit.wav", path = @"<Sounds>\fx\hit.wav", description = "Hit",
                sample_rate = 44100, bit_depth = 16, channels = 1, length = 1.0
            });
            db.CommitTransaction();
            var rules = elvezoOptions.Instance.ReMappingOption.ReMappingItems;
            var window = Show(new ReMappingOptionView());
            try
            {
                using (LibraryTreeTests.Answer(yes: true))
                {
                    var fix = ((Control)window.Content).GetVisualDescendants().OfType<Button>().Single(b => (string)b.Content == "Try to Fix");
                    fix.Command.Execute(null);
                    LibraryTreeTests.Until(() => rules.Any(r => r.FromText.StartsWith("<Sounds")));
                }
                Assert.Equal("<Sounds>", rules.Single(r => r.FromText.StartsWith("<Sounds")).FromText);
            }
            finally
            {
                rules.RemoveAll(r => r.FromText.StartsWith("<Sounds"));
                ReMappingOptionViewModel.Instance.RefreshReMappingItem();
                window.Close();
                App.SwitchDB(elvezoOptions.Instance.MainOption.LastDBItem.ConnectionString);
                Directory.Delete(dir, true);
            }
        }

        [AvaloniaFact]
        public void Auto_complete_page_keeps_its_filter_when_terms_are_removed()
        {
            var stored = elvezoOptions.Instance.AutoCompleteOption.AutoCompleteList;
            var before = stored.ToList();
            stored.Clear();
            stored.AddRange(new[] { "rain", "rail", "door" }.Select(t => new elvezo.Models.Options.AutoCompleteItem { Text = t }));
            AutoCompleteOptionViewModel.Instance = null;
            var window = Show(new AutoCompleteOptionView());
            try
            {
                window.GetVisualDescendants().OfType<TextBox>().Single().Text = "ra";
                Dispatcher.UIThread.RunJobs();
                var list = window.GetVisualDescendants().OfType<ListBox>().Single();
                string[] Shown() => list.Items.Cast<AutoCompleteItemViewModel>().Select(i => i.Text).ToArray();
                Assert.Equal(new[] { "rail", "rain" }, Shown());

                // A row's own Remove button, then the page's Remove with the other row selected.
                MainMenuTests.Click(list.GetVisualDescendants().OfType<Button>().Single(b => b.Content as string == "Remove" && (b.DataContext as AutoCompleteItemViewModel)?.Text == "rain"));
                Assert.Equal(new[] { "rail" }, Shown());
                list.SelectedItem = list.Items[0];
                MainMenuTests.Click(window.GetVisualDescendants().OfType<Button>().Single(b => b.Content as string == "Remove" && b.DataContext is AutoCompleteOptionViewModel));
                Assert.Empty(Shown());
            }
            finally
            {
                window.Close();
                stored.Clear();
                stored.AddRange(before);
            }
        }

        [AvaloniaFact]
        public void Audio_page_lists_the_output_devices_and_saves_the_chosen_one()
        {
            var options = elvezoOptions.Instance;
            // The app has one audio page: the one an earlier test's app opened is not this one.
            AudioOptionViewModel.Instance = null;
            var window = Show(new AudioOptionView());
            var vm = (AudioOptionViewModel)((Control)window.Content).DataContext;
            int before = -1;
            try
            {
                // The devices the audio library reports (the stand-in's silent outputs).
                LibraryTreeTests.Until(() => vm.AudioDevices?.Contains("Default") == true);
                Assert.Equal(new[] { "No sound", "Default" }, vm.AudioDevices);
                before = vm.IdxAudioDevice;
                int other = 1 - Math.Max(before, 0);

                vm.IdxAudioDevice = other;
                Assert.Equal(vm.AudioDevices[other], options.AudioOption.OutputDevice);
                options.SaveWhenPanelChanged();
                Assert.Equal(vm.AudioDevices[other], Reread().AudioOption.OutputDevice);

                // The page opened again shows the chosen device.
                window.Close();
                window = Show(new AudioOptionView());
                var again = (AudioOptionViewModel)((Control)window.Content).DataContext;
                LibraryTreeTests.Until(() => again.AudioDevices?.Contains("Default") == true);
                Assert.Equal(other, again.IdxAudioDevice);
            }
            finally
            {
                window.Close();
                if (before >= 0)
                {
                    vm.IdxAudioDevice = before;
                    options.Save(options.AudioOption);
                }
            }
        }
    }
}
