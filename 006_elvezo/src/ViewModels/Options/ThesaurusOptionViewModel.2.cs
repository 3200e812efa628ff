/*
 * Backs the thesaurus options page with two lists of ThesaurusViewModel rows: one built from the
 * built-in thesaurus returned by GeneralDataService, and one from the user entries in the
 * thesaurus options. Setting FilterWord rebuilds whichever list IsSelectedInternal picks. The add,
 * remove and cell-edit handlers change the user entries in both the options' UserList and the
 * bound collection, then call SearchBarViewModel.Instance.InitUserThesaurus so the search bar
 * matches. The import command asks for confirmation, lets the user pick a legacy XML file,
 * converts its WL entries into a new ThesaurusOption, writes it to a settings file and swaps it
 * in, refreshing the rows on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Controls.Models.TreeDataGrid;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Models;
using elvezo.Models.Options;
using elvezo.ViewModels.Tools;
using elvezo.Views;
using FluentAvalonia.UI.Controls;
using ReactiveUI;

namespace elvezo.ViewModels.Options;

public class ThesaurusOptionViewModel : ReactiveObject
{
    /// <summary>
    /// Holds the most recently constructed view model; the static import method reaches the live
    /// object through it, so it must be set before that command runs.
    /// </summary>
    public static ThesaurusOptionViewModel Instance;

    public ThesaurusOptionViewModel()
    {
        Instance = this;

        ImportThesaurusCommand = ReactiveCommand.CreateFromTask(async () =>
        {
            elvezo.Helper.Utils.DeepLogWrite("ThesaurusOptionViewModel: Import command executed");
            await ImportLegacyThesaurusAsync();
        });
        InternalThesaurus = new ObservableCollection<ThesaurusViewModel>();
        UserThesaurus = new ObservableCollection<ThesaurusViewModel>();

        // The grid source wraps the UserThesaurus collection created just above. Each column has a
        // getter and a setter, so a cell edit writes straight into the row's property without any
        // handler here.
        var source = new FlatTreeDataGridSource<ThesaurusViewModel>(UserThesaurus)
        {
            Columns =
            {
                new TextColumn<ThesaurusViewModel, string>("Root", 
                    x => x.Root, 
                    (b, v) => b.Root = v),
                new TextColumn<ThesaurusViewModel, string>("syn1", 
                    x => x.syn1, 
                    (b, v) => b.syn1 = v),
                new TextColumn<ThesaurusViewModel, string>("syn2", 
                    x => x.syn2, 
                    (b, v) => b.syn2 = v),
                new TextColumn<ThesaurusViewModel, string>("syn3", 
                    x => x.syn3, 
                    (b, v) => b.syn3 = v),
                new TextColumn<ThesaurusViewModel, string>("syn4", 
                    x => x.syn4, 
                    (b, v) => b.syn4 = v),
                new TextColumn<ThesaurusViewModel, string>("syn5", 
                    x => x.syn5, 
                    (b, v) => b.syn5 = v),
                new TextColumn<ThesaurusViewModel, string>("syn6", 
                    x => x.syn6, 
                    (b, v) => b.syn6 = v),
                new TextColumn<ThesaurusViewModel, string>("syn7", 
                    x => x.syn7, 
                    (b, v) => b.syn7 = v),
                new TextColumn<ThesaurusViewModel, string>("syn8", 
                    x => x.syn8, 
                    (b, v) => b.syn8 = v),
            },
        };
        UserThesaurusEx = source;
        // The built-in array must be loaded before InitInternalThesaurusWithFilter enumerates it,
        // and both collections must already exist because the init methods start by calling Clear
        // on them.
        _internalThesaurus = GeneralDataService.GetInternalThesaurus();
        InitInternalThesaurusWithFilter("");
        InitUserThesaurusWithFilter("");

        AddUserThesaurusCommand = ReactiveCommand.Create(OnAddUserThesaurus);
        RemoveUserThesaurusCommand = ReactiveCommand.Create(OnRemoveUserThesaurus);
        DataGridCellEditEndedCommand = ReactiveCommand.Create<BHDataGridCellEditEndedEventArgs>(OnDataGridCellEditEnded);
        DataGridBeginningEditCommand = ReactiveCommand.Create<BHDataGridBeginningEditEventArgs>(OnDataGridBeginningEdit);
        DataGridCellEditEndingCommand = ReactiveCommand.Create<BHDataGridCellEditEndingEventArgs>(OnDataGridCellEditEnding);

        Instance = this;
    }

    public ICommand ImportThesaurusCommand { get; }
    
    /// <summary>
    /// Confirms, picks a file, hands the path to ImportThesaurusFile on Instance, then writes the
    /// options again to the settings path under GetAppDataPath.
    /// </summary>
    private static async Task ImportLegacyThesaurusAsync()
    {
        // Only the primary button continues; any other dialog result returns without touching
        // data.
        if (await Utils.ShowQuestion(
                "Import Legacy User Thesaurus:", 
                "This will replace your current User Thesaurus. Are you sure you want to continue?\r\n\r\nNOTE: The Location of the old file is:\r\n~Documents/ElveZo 5.x/ThesaurusUser.xml") 
            == ContentDialogResult.Primary)
        {
            var options = new FilePickerOpenOptions
            {
                Title = "Select ThesaurusUser.xml file",
                AllowMultiple = false,
                FileTypeFilter = new List<FilePickerFileType>
                {
                    new("XML files")
                    {
                        Patterns = new[] { "*.xml" }
                    }
                },
                SuggestedStartLocation = await MainWindow.Instance.StorageProvider.TryGetFolderFromPathAsync(
                    Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments))
            };

            var result = await MainWindow.Instance.StorageProvider.OpenFilePickerAsync(options);
            // A null or empty result means the picker was closed without a choice, and nothing
            // further happens.
            if (result != null && result.Count > 0)
            {
                // AbsolutePath is percent-encoded, so it is unescaped first; for a file URI that
                // names a host, LocalPath is used instead, since it keeps the host part of the
                // path.
                string filePath = elvezo.Helper.Utils.UnescapeDataString(result[0].Path.AbsolutePath);
                if (result[0].Path.HostNameType != UriHostNameType.Basic)
                {
                    filePath = result[0].Path.LocalPath;
                }
                // ImportThesaurusFile catches every exception and reports it itself, so this await
                // returns normally and the save below runs whether or not the import worked.
                await Instance.ImportThesaurusFile(filePath);
                
                // Save imported data to settings file
                try
                {
                    // This second save writes elvezoOptions.Instance.ThesaurusOption, which
                    // ImportThesaurusFile has replaced on success; if the import failed, the
                    // unchanged current options are written.
                    string settingsPath = Path.Combine(elvezo.Helper.Utils.GetAppDataPath(), "Thesaurus.settings");
                    Directory.CreateDirectory(Path.GetDirectoryName(settingsPath));
                    
                    var serializer = new System.Xml.Serialization.XmlSerializer(typeof(ThesaurusOption));
                    using (var writer = new StreamWriter(settingsPath))
                    {
                        serializer.Serialize(writer, elvezoOptions.Instance.ThesaurusOption);
                    }
                    elvezo.Helper.Utils.DeepLogWrite($"Thesaurus settings saved to: {settingsPath}");
                }
                catch (Exception ex)
                {
                    elvezo.Helper.Utils.DeepLogWrite($"Error saving Thesaurus settings: {ex.Message}");
                    await Utils.ShowQuestion("Save Error", "Failed to save Thesaurus settings");
                }
            }
        }
    }

    /// <summary>
    /// Reads a legacy file of WL elements, builds a replacement ThesaurusOption that keeps the
    /// current internal-disable settings, serializes it to Thesaurus.settings under the roaming
    /// application data folder, then points the global options and this view model at it and
    /// rebuilds the user rows.
    /// </summary>
    private async Task ImportThesaurusFile(string filePath)
    {
        try
        {
            if (string.IsNullOrEmpty(filePath))
            {
                elvezo.Helper.Utils.DeepLogWrite("Invalid file path");
                return;
            }

            // Check directory permissions first
            string directory = Path.GetDirectoryName(filePath);
            if (!Directory.Exists(directory))
            {
                try
                {
                    // Test if we can write to directory
                    string testFile = Path.Combine(directory, "test.tmp");
                    File.WriteAllText(testFile, "test");
                    File.Delete(testFile);
                }
                catch (Exception ex)
                {
                    elvezo.Helper.Utils.DeepLogWrite($"Directory not writable: {directory}, Error: {ex.Message}");
                    await Utils.ShowDialog(
                        "Directory Access Error:", 
                        "Cannot write to selected directory. Try running as administrator.");
                    return;
                }
            }

            // Ensure directory exists
            try
            {
                if (!Directory.Exists(Path.GetDirectoryName(filePath)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                elvezo.Helper.Utils.DeepLogWrite($"Access denied creating directory: {ex.Message}");
                await Utils.ShowDialog(
                    "Permission Error:", 
                    "Access denied. Please select a different location or run as administrator.");
                return;
            }
            catch (IOException ex)
            {
                elvezo.Helper.Utils.DeepLogWrite($"IO error creating directory: {ex.Message}");
                await Utils.ShowDialog(
                    "File System Error:", 
                    "Cannot create directory. Please check disk space and permissions.");
                return;
            }

            // Everything from here to the end of the try block shares the outer catch, so a load,
            // parse or write failure shows the generic import error dialog.
            elvezo.Helper.Utils.DeepLogWrite("Starting Legacy Thesaurus Import Process...");
            
            // Use LINQ to XML for legacy format parsing
            var doc = System.Xml.Linq.XDocument.Load(filePath);
            elvezo.Helper.Utils.DeepLogWrite($"Loaded XML structure: {doc.Root.Name}");
            
            // Convert legacy format to current format
            var newThesaurus = new ThesaurusOption
            {
                UserList = new List<Thesaurus>(),
                IsInternalDisable = _thesaurusOption.IsInternalDisable,
                InternalDisableList = _thesaurusOption.InternalDisableList
            };

            // Parse legacy XML structure
            foreach (var wlElement in doc.Descendants("WL"))
            {
                // Descendants finds WL elements at any depth, and the v children are read in
                // document order, so the first one becomes the root word; a WL with no v children
                // adds no entry.
                var values = wlElement.Elements("v").Select(v => v.Value).ToList();
                if (values.Count > 0)
                {
                    // Example: a WL holding the values A, B and C gives Root A, syn1 B, syn2 C and
                    // empty syn3 through syn8. Values after the ninth are dropped. Every imported
                    // entry gets Id 0 and IsSelected true.
                    var thesaurus = new Thesaurus
                    {
                        Id = 0,
                        IsSelected = true,
                        Root = values[0],
                        syn1 = values.Count > 1 ? values[1] : string.Empty,
                        syn2 = values.Count > 2 ? values[2] : string.Empty,
                        syn3 = values.Count > 3 ? values[3] : string.Empty,
                        syn4 = values.Count > 4 ? values[4] : string.Empty,
                        syn5 = values.Count > 5 ? values[5] : string.Empty,
                        syn6 = values.Count > 6 ? values[6] : string.Empty,
                        syn7 = values.Count > 7 ? values[7] : string.Empty,
                        syn8 = values.Count > 8 ? values[8] : string.Empty
                    };
                    
                    newThesaurus.UserList.Add(thesaurus);
                    elvezo.Helper.Utils.DeepLogWrite($"Added thesaurus entry: {thesaurus.Root}");
                }
            }

            // Save the converted format
            string settingsPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "ElveZo", "Thesaurus.settings");

            // Creates the ElveZo folder under application data if it is missing and does nothing
            // if it exists.
            Directory.CreateDirectory(Path.GetDirectoryName(settingsPath));
            elvezo.Helper.Utils.DeepLogWrite($"Saving to: {settingsPath}");

            // The file is written before the in-memory options are swapped, so a failure in
            // loading, parsing or writing leaves both the global options and this view model on
            // the old data. StreamWriter replaces any existing file.
            var serializer = new System.Xml.Serialization.XmlSerializer(typeof(ThesaurusOption));
            using (var writer = new StreamWriter(settingsPath))
            {
                serializer.Serialize(writer, newThesaurus);
            }

            // Update the current options
            elvezoOptions.Instance.ThesaurusOption = newThesaurus;
            _thesaurusOption = newThesaurus;
            // IsInternalDisable reads through _thesaurusOption, which now refers to the new
            // object, so bound views are told to read it again.
            this.RaisePropertyChanged(nameof(IsInternalDisable));

            // Update the UI
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                // This block runs on the Avalonia UI thread through the dispatcher, since
                // UserThesaurus is bound to the grid.
                elvezo.Helper.Utils.DeepLogWrite("Updating UI on main thread");
                
                // Ensure UserThesaurus collection exists
                if (UserThesaurus == null)
                {
                    UserThesaurus = new ObservableCollection<ThesaurusViewModel>();
                }
                
                // The collection is cleared and refilled rather than replaced, so the grid source,
                // built over this collection object in the constructor, still shows it.
                UserThesaurus.Clear();
                
                foreach (var item in newThesaurus.UserList)
                {
                    var viewModel = new ThesaurusViewModel(item);
                    UserThesaurus.Add(viewModel);
                    elvezo.Helper.Utils.DeepLogWrite($"Added to UI: {item.Root}");
                }
                SearchBarViewModel.Instance.InitUserThesaurus();
            });

            elvezo.Helper.Utils.DeepLogWrite("Import completed and UI updated");
            Utils.SetMark("Thesaurus Imported Successfully");
        }
        catch (Exception ex)
        {
            // The error is logged with its stack trace and shown, and the method then returns
            // normally to its caller.
            elvezo.Helper.Utils.DeepLogWrite($"Import error: {ex.Message}\nStack trace: {ex.StackTrace}");
            await Utils.ShowDialog(
                "Import Error:", 
                "Failed to import thesaurus file. Please check permissions and try again.");
        }
    }

    private ObservableCollection<ThesaurusViewModel> _UserThesaurus;

    public ObservableCollection<ThesaurusViewModel> UserThesaurus
    {
        get => _UserThesaurus;
        set => this.RaiseAndSetIfChanged(ref _UserThesaurus, value);
    }

    private FlatTreeDataGridSource<ThesaurusViewModel> _UserThesaurusEx;

    public FlatTreeDataGridSource<ThesaurusViewModel> UserThesaurusEx
    {
        get => _UserThesaurusEx;
        set => this.RaiseAndSetIfChanged(ref _UserThesaurusEx, value);
    }

    private ThesaurusViewModel _SelectedUserThesaurus;

    public ThesaurusViewModel SelectedUserThesaurus
    {
        get => _SelectedUserThesaurus;
        set => this.RaiseAndSetIfChanged(ref _SelectedUserThesaurus, value);
    }

    private ObservableCollection<ThesaurusViewModel> _InternalThesaurus;

    public ObservableCollection<ThesaurusViewModel> InternalThesaurus
    {
        get => _InternalThesaurus;
        set => this.RaiseAndSetIfChanged(ref _InternalThesaurus, value);
    }

    /// <summary>
    /// Built-in entries loaded once in the constructor; each call to
    /// InitInternalThesaurusWithFilter rewrites their Id values.
    /// </summary>
    private Thesaurus[] _internalThesaurus;

    /// <summary>
    /// The initializer runs before the constructor body. This is the options object the user-list
    /// methods edit, and import replaces it.
    /// </summary>
    private ThesaurusOption _thesaurusOption = elvezoOptions.Instance.ThesaurusOption;

    public bool IsInternalDisable
    {
        get => _thesaurusOption.IsInternalDisable;
        // The ref goes to the options object's own IsInternalDisable member, so the setter writes
        // the flag straight into _thesaurusOption and raises a change only when the value differs.
        set => this.RaiseAndSetIfChanged(ref _thesaurusOption.IsInternalDisable, value);
    }

    public ICommand AddUserThesaurusCommand { get; }
    public ICommand RemoveUserThesaurusCommand { get; }

    public ICommand DataGridCellEditEndedCommand { get; }
    public ICommand DataGridBeginningEditCommand { get; }
    public ICommand DataGridCellEditEndingCommand { get; }
    /// <summary>
    /// The view must assign this grid before OnRemoveUserThesaurusFromDatagrid runs, because that
    /// method reads its SelectedItems.
    /// </summary>
    public BHDataGrid UserThesaurusDataGrid;

    /// <summary>
    /// Starts true, so FilterWord filters the built-in list until the user list is chosen.
    /// </summary>
    private bool _IsSelectedInternal = true;

    public bool IsSelectedInternal
    {
        get => _IsSelectedInternal;
        set => this.RaiseAndSetIfChanged(ref _IsSelectedInternal, value);
    }

    private string _FilterWord = "";

    /// <summary>
    /// Undoes OnDataGridBeginningEdit: it clears Utils.HasFocus and sets the text-box gestures
    /// again when a cell edit ends.
    /// </summary>
    private void OnDataGridCellEditEnding(BHDataGridCellEditEndingEventArgs args)
    {
        Utils.HasFocus = false;
        MainWindowViewModel.Instance.KeyBindingService.SetGestureForTextBox();
    }

    /// <summary>
    /// When a cell edit starts, it marks focus as held and resets the text-box gestures on the key
    /// binding service.
    /// </summary>
    private void OnDataGridBeginningEdit(BHDataGridBeginningEditEventArgs args)
    {
        Utils.HasFocus = true;
        MainWindowViewModel.Instance.KeyBindingService.ResetGestureForTextBox();
    }

    /// <summary>
    /// Removes every selected grid row from the global options' UserList and from the bound
    /// collection, then clears the selection and refreshes the search bar.
    /// </summary>
    public void OnRemoveUserThesaurusFromDatagrid()
    {
        List<ThesaurusViewModel>? selectedList = new List<ThesaurusViewModel>();
        // The selection is copied first, so the removal loop does not enumerate a selection that
        // changes as rows are removed.
        foreach (ThesaurusViewModel item in UserThesaurusDataGrid.SelectedItems)
        {
            selectedList.Add(item);
        }

        foreach (var item in selectedList)
        {
            elvezoOptions.Instance.ThesaurusOption.UserList.Remove(item.Thesaurus);
            UserThesaurus.Remove(item);
        }

        SelectedUserThesaurus = null;
        SearchBarViewModel.Instance.InitUserThesaurus();
    }

    /// <summary>
    /// The column setter has already written the new cell value into the entry, so only the search
    /// bar needs rebuilding here.
    /// </summary>
    private void OnDataGridCellEditEnded(BHDataGridCellEditEndedEventArgs e)
    {
        SearchBarViewModel.Instance.InitUserThesaurus();
    }

    public string FilterWord
    {
        get => _FilterWord;
        set
        {
            // After storing the value, it rebuilds only the list chosen by IsSelectedInternal; the
            // other list keeps its last filtered contents.
            this.RaiseAndSetIfChanged(ref _FilterWord, value);
            if (IsSelectedInternal)
                InitInternalThesaurusWithFilter(value);
            else
                InitUserThesaurusWithFilter(value);
        }
    }

    /// <summary>
    /// Rebuilds the built-in rows from _internalThesaurus, unchecking entries listed in
    /// InternalDisableList and keeping only those that match a non-empty filter.
    /// </summary>
    private void InitInternalThesaurusWithFilter(string filter)
    {
        InternalThesaurus.Clear();
        // Ids are given to every entry before filtering, so an entry keeps its number whatever the
        // filter. Example: with three entries and a filter matching only the third, the single row
        // shown has Id 3.
        int id = 1;
        foreach (var thesaurus in _internalThesaurus)
        {
            thesaurus.Id = id;
            ++id;
            ThesaurusViewModel thesaurusViewModel = new ThesaurusViewModel(thesaurus);
            // InternalDisableList is matched against the row's ToString text, so an entry counts
            // as disabled only when that text is in the list exactly.
            if (elvezoOptions.Instance.ThesaurusOption.InternalDisableList.Contains(thesaurusViewModel.ToString()))
                thesaurusViewModel.IsSelected = false;
            
            // A null or empty filter keeps every entry; otherwise the row's own Contains method
            // decides.
            if (string.IsNullOrEmpty(filter))
                InternalThesaurus.Add(thesaurusViewModel);
            else if (thesaurusViewModel.Contains(filter))
                InternalThesaurus.Add(thesaurusViewModel);
        }
    }

    /// <summary>
    /// Rebuilds the user rows from _thesaurusOption.UserList with the same filter rule, without
    /// renumbering.
    /// </summary>
    private void InitUserThesaurusWithFilter(string filter)
    {
        UserThesaurus.Clear();
        foreach (var thesaurus in _thesaurusOption.UserList)
        {
            ThesaurusViewModel thesaurusViewModel = new ThesaurusViewModel(thesaurus);
            if (string.IsNullOrEmpty(filter))
                UserThesaurus.Add(new ThesaurusViewModel(thesaurus));
            else if (thesaurusViewModel.Contains(filter))
                UserThesaurus.Add(thesaurusViewModel);
        }
    }

    /// <summary>
    /// Appends a placeholder entry with root word "Root" and empty synonyms, selects its row and
    /// refreshes the search bar.
    /// </summary>
    private void OnAddUserThesaurus()
    {
        if (UserThesaurus == null)
        {
            UserThesaurus = new ObservableCollection<ThesaurusViewModel>();
        }

        Thesaurus thesaurus = new Thesaurus
        {
            Root = "Root",
            syn1 = "",
            syn2 = "",
            syn3 = "",
            syn4 = "",
            syn5 = "",
            syn6 = "",
            syn7 = "",
            syn8 = "",
        };
        // The entry goes into the options list and its row wraps that same object, so later edits
        // in the grid change the stored entry.
        _thesaurusOption.UserList.Add(thesaurus);
        var thesaurusViewModel = new ThesaurusViewModel(thesaurus);
        UserThesaurus.Add(thesaurusViewModel);
        // Selecting the new row lets the remove command act on it straight away.
        SelectedUserThesaurus =
            thesaurusViewModel;
        
        SearchBarViewModel.Instance.InitUserThesaurus();
    }

    /// <summary>
    /// Does nothing when no row is selected; otherwise removes the selected entry from the options
    /// and the grid and refreshes the search bar.
    /// </summary>
    private void OnRemoveUserThesaurus()
    {
        if (SelectedUserThesaurus != null)
        {
            // Removes the Thesaurus object that the selected row wraps.
            _thesaurusOption.UserList.Remove(SelectedUserThesaurus.Thesaurus);
            UserThesaurus.Remove(SelectedUserThesaurus);
            SelectedUserThesaurus = null;
            SearchBarViewModel.Instance.InitUserThesaurus();
        }
    }
}
