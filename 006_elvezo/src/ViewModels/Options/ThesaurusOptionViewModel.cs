/*
 * Backs the thesaurus options screen: it wraps the built-in word list and the user's list in view
 * models, rebuilds the visible list whenever the filter word changes, and turns add, remove and
 * grid-edit commands into changes on the user list. Every change to the user list is followed by a
 * call that makes the search bar rebuild its user thesaurus. The import command asks for
 * confirmation and lets the user pick an XML file. It parses that file into a new options object,
 * which replaces the global one. It then refreshes the grid on the UI thread and serializes the
 * options to a settings file.
 */
using Avalonia.Controls;
using Avalonia.Controls.Models.TreeDataGrid;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using elvezo.Helper;
using elvezo.Models;
using elvezo.Models.Options;
using elvezo.Model;
using elvezo.ViewModels.Tools;
using elvezo.Views;
using FluentAvalonia.UI.Controls;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace elvezo.ViewModels.Options;

public class ThesaurusOptionViewModel : ReactiveObject
{
    /// <summary>
    /// Captured once when the view model is built; the filter, add and remove code and
    /// IsInternalDisable all work on this object.
    /// </summary>
    private ThesaurusOption _thesaurusOption = elvezoOptions.Instance.ThesaurusOption;
    /// <summary>
    /// Set by the constructor; the static import routine reaches the instance through it, so a view
    /// model must exist before importing.
    /// </summary>
    public static ThesaurusOptionViewModel Instance;
    /// <summary>
    /// When true, FilterWord filters the built-in list; when false, it filters the user list.
    /// </summary>
    private bool _IsSelectedInternal = true;
    /// <summary>
    /// Assigned from outside; only OnRemoveUserThesaurusFromDatagrid reads it, so it must be set
    /// before that method runs.
    /// </summary>
    public BHDataGrid UserThesaurusDataGrid;
    public ICommand ImportThesaurusCommand { get; }

    private static async Task ImportLegacyThesaurusAsync()
    {
        // Only the Primary button continues; any other answer returns with nothing changed.
        if (await Utils.ShowQuestion("Import Legacy User Thesaurus:",
                "This will replace your current User Thesaurus. Are you sure you want to continue?" +
                "\r\n\r\nNOTE: The Location of the old file is:\r\n~Documents/ElveZo 5.x/ThesaurusUser.xml") == ContentDialogResult.Primary)
        {
            var options = new FilePickerOpenOptions
            {
                Title = "Select ThesaurusUser.xml file",
                AllowMultiple = false,
                FileTypeFilter = new List<FilePickerFileType>
                {
                    new("XML files") { Patterns = new[] { "*.xml" } }
                },
                SuggestedStartLocation =
                    await MainWindow.Instance.StorageProvider.TryGetFolderFromPathAsync(
                        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments))
            };

            var result = await MainWindow.Instance.StorageProvider.OpenFilePickerAsync(options);

            // A cancelled picker yields null or an empty list, and then nothing is imported or
            // saved.
            if (result is not null && result.Count > 0)
            {
                // The unescaped AbsolutePath is used by default; when the URI's host name type is
                // anything but Basic, LocalPath is used instead.
                var filePath = Utils.UnescapeDataString(result[0].Path.AbsolutePath);
                if (result[0].Path.HostNameType != UriHostNameType.Basic)
                    filePath = result[0].Path.LocalPath;
                // ImportThesaurusFile catches its own errors and shows its own dialog, so this
                // save still runs after a failed import and writes whatever the global options
                // hold at that point.
                await Instance.ImportThesaurusFile(filePath);
                try
                {
                    var settingsPath = Path.Combine(Utils.GetAppDataPath(), "Thesaurus.settings");
                    // Creating the folder first keeps StreamWriter from throwing when the app data
                    // folder does not exist yet.
                    Directory.CreateDirectory(Path.GetDirectoryName(settingsPath));
    
                    var serializer = new XmlSerializer(typeof(ThesaurusOption));
                    using (var writer = new StreamWriter(settingsPath))
                    {
                        serializer.Serialize(writer, elvezoOptions.Instance.ThesaurusOption);
                    }
                    Utils.DeepLogWrite($"Thesaurus settings saved to: {settingsPath}");
                }
                catch (Exception saveEx)
                {
                    Utils.DeepLogWrite($"Error saving Thesaurus settings: {saveEx.Message}");
                    await Utils.ShowQuestion("Save Error", "Failed to save Thesaurus settings");
                }
            }
        }
    }

    /// <summary>
    /// Steps run in order: check the path, probe and create the directory, parse the XML into a new
    /// options object, serialize it, swap it into the global options, then refill UserThesaurus on
    /// the UI thread. Any exception that escapes the inner handlers ends in the outer catch with an
    /// error dialog.
    /// </summary>
    private async Task ImportThesaurusFile(string filePath)
    {
        try
        {
            if (string.IsNullOrEmpty(filePath))
            {
                Utils.DeepLogWrite("Invalid file path");
                return;
            }

            // The write probe runs only when the file's directory does not exist; it writes and
            // deletes test.tmp there, and any exception ends the import with a dialog.
            var destinationDir = Path.GetDirectoryName(filePath);
            if (!Directory.Exists(destinationDir))
            {
                // Test write permissions
                try
                {
                    var testFile = Path.Combine(destinationDir, "test.tmp");
                    File.WriteAllText(testFile, "test");
                    File.Delete(testFile);
                }
                catch (Exception ex)
                {
                    Utils.DeepLogWrite($"Directory not writable: {destinationDir}, Error: {ex.Message}");
                    await Utils.ShowDialog("Directory Access Error:",
                        "Cannot write to selected directory. Try running as administrator.");
                    return;
                }
            }

            // Create the directory if it does not exist
            try
            {
                if (!Directory.Exists(Path.GetDirectoryName(filePath)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                Utils.DeepLogWrite($"Access denied creating directory: {ex.Message}");
                await Utils.ShowDialog("Permission Error:", "Access denied. Please select a different location or run as administrator.");
                return;
            }
            catch (IOException ex)
            {
                Utils.DeepLogWrite($"IO error creating directory: {ex.Message}");
                await Utils.ShowDialog("File System Error:", "Cannot create directory. Please check disk space and permissions.");
                return;
            }

            // Load and process XML
            Utils.DeepLogWrite("Starting Legacy Thesaurus Import Process...");
            // Malformed XML throws here and is handled by the outer catch, so no options are
            // replaced.
            var doc = XDocument.Load(filePath);
            Utils.DeepLogWrite($"Loaded XML structure: {doc.Root.Name}");

            // Built from scratch for the user entries; the built-in disable flag and list are
            // carried over.
            var newThesaurus = new ThesaurusOption
            {
                UserList = new List<Thesaurus>(),
                IsInternalDisable = _thesaurusOption.IsInternalDisable,
                InternalDisableList = _thesaurusOption.InternalDisableList
            };

            // Descendants finds WL elements at any depth, not only under the root.
            foreach (var wlElement in doc.Descendants("WL"))
            {
                // The first v is the root and the next eight are synonyms; for example, WL with v
                // values rain and drizzle gives Root rain, syn1 drizzle and syn2 to syn8 empty.
                // Values past the ninth are dropped, and a WL with no v children is skipped.
                var words = wlElement.Elements("v").Select(v => v.Value).ToList();
                if (words.Count > 0)
                {
                    var thesaurus = new Thesaurus
                    {
                        Id = 0,
                        IsSelected = true,
                        Root = words[0],
                        syn1 = words.Count > 1 ? words[1] : string.Empty,
                        syn2 = words.Count > 2 ? words[2] : string.Empty,
                        syn3 = words.Count > 3 ? words[3] : string.Empty,
                        syn4 = words.Count > 4 ? words[4] : string.Empty,
                        syn5 = words.Count > 5 ? words[5] : string.Empty,
                        syn6 = words.Count > 6 ? words[6] : string.Empty,
                        syn7 = words.Count > 7 ? words[7] : string.Empty,
                        syn8 = words.Count > 8 ? words[8] : string.Empty
                    };

                    newThesaurus.UserList.Add(thesaurus);
                    Utils.DeepLogWrite($"Added thesaurus entry: {thesaurus.Root}");
                }
            }

            // Save to user-specific location
            var appDataPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "ElveZo",
                "Thesaurus.settings");

            Directory.CreateDirectory(Path.GetDirectoryName(appDataPath));
            Utils.DeepLogWrite($"Saving to: {appDataPath}");

            var serializer = new XmlSerializer(typeof(ThesaurusOption));
            using (var writer = new StreamWriter(appDataPath))
            {
                serializer.Serialize(writer, newThesaurus);
            }

            // The global options and this page's add, remove and filter now use the imported object.
            elvezoOptions.Instance.ThesaurusOption = newThesaurus;
            _thesaurusOption = newThesaurus;

            // Update UI on main thread
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                Utils.DeepLogWrite("Updating UI on main thread");
                // Clearing and refilling the existing collection keeps UserThesaurusEx, which was
                // built over this instance, showing the imported rows; a new collection is only
                // made if none exists.
                if (UserThesaurus == null)
                {
                    UserThesaurus = new ObservableCollection<ThesaurusViewModel>();
                }

                UserThesaurus.Clear();
                foreach (var Thesaurus in newThesaurus.UserList)
                {
                    UserThesaurus.Add(new ThesaurusViewModel(Thesaurus));
                    Utils.DeepLogWrite($"Added to UI: {Thesaurus.Root}");
                }
                SearchBarViewModel.Instance.InitUserThesaurus();
            });
            Utils.DeepLogWrite("Import completed and UI updated");
            Utils.SetMark("Thesaurus Imported Successfully");
        }
        catch (Exception ex)
        {
            // Logs the message and stack trace and shows a general error dialog, so the import
            // itself never throws to its caller.
            Utils.DeepLogWrite($"Import error: {ex.Message}\nStack trace: {ex.StackTrace}");
            await Utils.ShowDialog("Import Error:", "Failed to import thesaurus file. Please check permissions and try again.");
        }
    }

    private ObservableCollection<ThesaurusViewModel> _UserThesaurus;

    /// <summary>
    /// Rows shown in the user grid, which may be a filtered subset of the user list.
    /// </summary>
    public ObservableCollection<ThesaurusViewModel> UserThesaurus
    {
        get => _UserThesaurus;
        set => this.RaiseAndSetIfChanged(ref _UserThesaurus, value);
    }

    private FlatTreeDataGridSource<ThesaurusViewModel> _UserThesaurusEx;

    /// <summary>
    /// Grid source built in the constructor over the UserThesaurus instance present at that moment.
    /// </summary>
    public FlatTreeDataGridSource<ThesaurusViewModel> UserThesaurusEx
    {
        get => _UserThesaurusEx;
        set => this.RaiseAndSetIfChanged(ref _UserThesaurusEx, value);
    }

    private ThesaurusViewModel _SelectedUserThesaurus;

    /// <summary>
    /// Target of the remove command; set to a new row on add and cleared after every removal.
    /// </summary>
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

    public bool IsInternalDisable
    {
        get => _thesaurusOption.IsInternalDisable;
        // Passing the value by ref requires IsInternalDisable to be a field on ThesaurusOption,
        // and the write goes straight into the captured options object.
        set => this.RaiseAndSetIfChanged(ref _thesaurusOption.IsInternalDisable, value);
    }

    public ICommand AddUserThesaurusCommand { get; }
    public ICommand RemoveUserThesaurusCommand { get; }
    public ICommand DataGridCellEditEndedCommand { get; }
    public ICommand DataGridBeginningEditCommand { get; }
    public ICommand DataGridCellEditEndingCommand { get; }
    /// <summary>
    /// Loaded once; each filter pass wraps these same model objects again instead of reloading
    /// them.
    /// </summary>
    private elvezo.Model.Thesaurus[] _internalThesaurus;
    
    public bool IsSelectedInternal
    {
        get => _IsSelectedInternal;
        set => this.RaiseAndSetIfChanged(ref _IsSelectedInternal, value);
    }

    private string _FilterWord = "";

    public string FilterWord
    {
        get => _FilterWord;
        set
        {
            // The value is stored first, then only the list chosen by IsSelectedInternal is
            // rebuilt; the other list keeps its last filtered contents.
            this.RaiseAndSetIfChanged(ref _FilterWord, value);
            if (IsSelectedInternal)
                InitInternalThesaurusWithFilter(value);
            else
                InitUserThesaurusWithFilter(value);
        }
    }

    /// <summary>
    /// Both collections must exist before the grid source and the two initial filter calls, because
    /// those calls Clear them.
    /// </summary>
    public ThesaurusOptionViewModel()
    {
        Instance = this;
        ImportThesaurusCommand = ReactiveCommand.CreateFromTask(async () =>
        {
            Utils.DeepLogWrite($"ThesaurusOptionViewModel: Import command executed");
            await ImportLegacyThesaurusAsync();
        });
        
        InternalThesaurus = new ObservableCollection<ThesaurusViewModel>();
        UserThesaurus = new ObservableCollection<ThesaurusViewModel>();
        // Each column has a setter, so edits in the grid write back to the row view model; the
        // nine columns match Root and syn1 to syn8 of the import.
        UserThesaurusEx = new FlatTreeDataGridSource<ThesaurusViewModel>(UserThesaurus)
        {
            Columns =
            {
                new TextColumn<ThesaurusViewModel, string>(
                    "Root",
                    x => x.Root,
                    (b, v) => b.Root = v),
                new TextColumn<ThesaurusViewModel, string>(
                    "syn1",
                    x => x.syn1,
                    (b, v) => b.syn1 = v),
                new TextColumn<ThesaurusViewModel, string>(
                    "syn2",
                    x => x.syn2,
                    (b, v) => b.syn2 = v),
                new TextColumn<ThesaurusViewModel, string>(
                    "syn3",
                    x => x.syn3,
                    (b, v) => b.syn3 = v),
                new TextColumn<ThesaurusViewModel, string>(
                    "syn4",
                    x => x.syn4,
                    (b, v) => b.syn4 = v),
                new TextColumn<ThesaurusViewModel, string>(
                    "syn5",
                    x => x.syn5,
                    (b, v) => b.syn5 = v),
                new TextColumn<ThesaurusViewModel, string>(
                    "syn6",
                    x => x.syn6,
                    (b, v) => b.syn6 = v),
                new TextColumn<ThesaurusViewModel, string>(
                    "syn7",
                    x => x.syn7,
                    (b, v) => b.syn7 = v),
                new TextColumn<ThesaurusViewModel, string>(
                    "syn8",
                    x => x.syn8,
                    (b, v) => b.syn8 = v)
            }
        };
        
        _internalThesaurus = GeneralDataService.GetInternalThesaurus();
        // An empty filter shows every entry of both lists at start.
        InitInternalThesaurusWithFilter("");
        InitUserThesaurusWithFilter("");
        AddUserThesaurusCommand = ReactiveCommand.Create(OnAddUserThesaurus);
        RemoveUserThesaurusCommand = ReactiveCommand.Create(OnRemoveUserThesaurus);
        DataGridCellEditEndedCommand =
            ReactiveCommand.Create<BHDataGridCellEditEndedEventArgs>(OnDataGridCellEditEnded);
        DataGridBeginningEditCommand =
            ReactiveCommand.Create<BHDataGridBeginningEditEventArgs>(OnDataGridBeginningEdit);
        DataGridCellEditEndingCommand =
            ReactiveCommand.Create<BHDataGridCellEditEndingEventArgs>(OnDataGridCellEditEnding);
        Instance = this;
    }

    private void OnDataGridCellEditEnding(BHDataGridCellEditEndingEventArgs args)
    {
        // Paired with OnDataGridBeginningEdit: a cell edit sets HasFocus and resets the text box
        // gestures, and ending the edit clears HasFocus and sets them again.
        Utils.HasFocus = false;
        MainWindowViewModel.Instance.KeyBindingService.SetGestureForTextBox();
    }

    private void OnDataGridBeginningEdit(BHDataGridBeginningEditEventArgs args)
    {
        Utils.HasFocus = true;
        MainWindowViewModel.Instance.KeyBindingService.ResetGestureForTextBox();
    }

    /// <summary>
    /// Removes every row selected in UserThesaurusDataGrid, taking each wrapped model out of the
    /// global user list as well.
    /// </summary>
    public void OnRemoveUserThesaurusFromDatagrid()
    {
        // The selection is copied first so the removals below never change the sequence being
        // enumerated.
        var thesauruses = new List<ThesaurusViewModel>();
        foreach (var item in this.UserThesaurusDataGrid.SelectedItems)
        {
            thesauruses.Add((ThesaurusViewModel)item);
        }

        foreach (var thesaurus in thesauruses)
        {
            elvezoOptions.Instance.ThesaurusOption.UserList.Remove(thesaurus.Thesaurus);
            UserThesaurus.Remove(thesaurus);
        }
        SelectedUserThesaurus = null;
        SearchBarViewModel.Instance.InitUserThesaurus();
    }

    private void OnDataGridCellEditEnded(BHDataGridCellEditEndedEventArgs e)
    {
        // After any cell edit, the search bar rebuilds its user thesaurus from the edited entries.
        SearchBarViewModel.Instance.InitUserThesaurus();
    }

    /// <summary>
    /// Ids are renumbered 1 to n over the whole built-in array on every call, filtered-out entries
    /// included, so an entry keeps the same Id under any filter; with three entries and filter x
    /// matching only the third, that entry is shown with Id 3.
    /// </summary>
    void InitInternalThesaurusWithFilter(string filter)
    {
        InternalThesaurus.Clear();
        var ctr = 1;
        foreach (var th in _internalThesaurus)
        {
            th.Id = ctr++;
            var thesaurus = new ThesaurusViewModel(th);
            // An entry counts as disabled when its ToString text appears in InternalDisableList;
            // such entries are still listed, but unchecked.
            if (elvezoOptions.Instance.ThesaurusOption.InternalDisableList.Contains(thesaurus.ToString()))
                thesaurus.IsSelected = false;
            if (string.IsNullOrEmpty(filter))
                InternalThesaurus.Add(thesaurus);
            else
            {
                if (thesaurus.Contains(filter))
                    InternalThesaurus.Add(thesaurus);
            }
        }
    }

    /// <summary>
    /// Rebuilds the user grid from the captured options' user list, keeping only entries whose
    /// Contains test matches the filter, or all of them when the filter is empty.
    /// </summary>
    void InitUserThesaurusWithFilter(string filter)
    {
        UserThesaurus.Clear();
        foreach (var th in _thesaurusOption.UserList)
        {
            var thesaurus = new ThesaurusViewModel(th);
            if (string.IsNullOrEmpty(filter))
                UserThesaurus.Add(new ThesaurusViewModel(th));
            else
            {
                if (thesaurus.Contains(filter))
                    UserThesaurus.Add(thesaurus);
            }
        }
    }

    /// <summary>
    /// The new entry has Root set to Root and empty synonyms. It is added both to the options list
    /// and to the visible rows, even while a filter is active.
    /// </summary>
    private void OnAddUserThesaurus()
    {
        if (UserThesaurus == null)
        {
            UserThesaurus = new ObservableCollection<ThesaurusViewModel>();
        }

        var thesaurus = new elvezo.Model.Thesaurus
        {
            Root = "Root",
            syn1 = "",
            syn2 = "",
            syn3 = "",
            syn4 = "",
            syn5 = "",
            syn6 = "",
            syn7 = "",
            syn8 = ""
        };

        _thesaurusOption.UserList.Add(thesaurus);
        var thesaurusVm = new ThesaurusViewModel(thesaurus);
        UserThesaurus.Add(thesaurusVm);
        // Selecting the new row makes it the one a following remove would delete.
        SelectedUserThesaurus = thesaurusVm;
        SearchBarViewModel.Instance.InitUserThesaurus();
    }

    private void OnRemoveUserThesaurus()
    {
        // Does nothing when no row is selected.
        if (SelectedUserThesaurus != null)
        {
            _thesaurusOption.UserList.Remove(SelectedUserThesaurus.Thesaurus);
            UserThesaurus.Remove(SelectedUserThesaurus);
            SelectedUserThesaurus = null;
            SearchBarViewModel.Instance.InitUserThesaurus();
        }
    }
}
