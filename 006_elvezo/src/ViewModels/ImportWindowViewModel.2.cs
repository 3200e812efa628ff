/*
 * Backs the import dialog as one shared instance. It gathers a source folder (from the platform
 * folder picker or from drag and drop), an import name, group and existing-import selections and
 * drive-identification options, then validates them and starts a background import. OnSelectFolder
 * and FromDnD fill ImportPath, ImportPaths, ImportName and SelectedPath. OnImport reads those
 * fields, checks permission, database activity and required input in that order, and passes the
 * paths to an ImportBackgroundWorker before closing. SubClear and Clear reset the state between
 * uses, and Clear also reloads the group and import lists from NodeTreeViewModel.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using elvezo.FileImport;
using elvezo.Model.Enum;
using elvezo.Model.Enums;
using elvezo.Model.Interface;
using elvezo.Model.Services;
using elvezo.Helper;
using elvezo.Models;
using elvezo.Models.NodeTree;
using elvezo.ViewModels.Options;
using elvezo.ViewModels.Tools;
using elvezo.Views;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Windows.Input;

namespace elvezo.ViewModels;

public class ImportWindowViewModel : ReactiveObject
{
    private static ImportWindowViewModel? _Inst = null;
    /// <summary>
    /// Created lazily on first access, so every caller shares the same dialog state.
    /// </summary>
    public static ImportWindowViewModel Instance
    {
        get
        {
            if (_Inst == null)
            {
                _Inst = new ImportWindowViewModel();
            }
            return _Inst;
        }
    }

    /// <summary>
    /// Reads and writes the shared import option field by reference, so the choice is kept in the
    /// options object rather than here. Turning it on turns IsUseHardDriveIds off. That nested set
    /// passes false, so it does not flip this one back.
    /// </summary>
    public bool IsUseDriveLetters
    {
        get => elvezoOptions.Instance.ImportOption.IsUseDriveLetters;
        set
        {
            this.RaiseAndSetIfChanged(ref elvezoOptions.Instance.ImportOption.IsUseDriveLetters, value);
            if (value) IsUseHardDriveIds = false;
        }
    }

    private bool _IsEnabledHardDriveIds = true;

    /// <summary>
    /// OnSelectFolder sets this to false for a network path and to true for any other path.
    /// </summary>
    public bool IsEnabledHardDriveIds
    {
        get => _IsEnabledHardDriveIds;
        set => this.RaiseAndSetIfChanged(ref _IsEnabledHardDriveIds, value);
    }

    /// <summary>
    /// Mirror of IsUseDriveLetters: the two options are kept mutually exclusive, and only a true
    /// value clears the other.
    /// </summary>
    public bool IsUseHardDriveIds
    {
        get => elvezoOptions.Instance.ImportOption.IsUseHardDriveIds;
        set
        {
            this.RaiseAndSetIfChanged(ref elvezoOptions.Instance.ImportOption.IsUseHardDriveIds, value);
            if (value) IsUseDriveLetters = false;
        }
    }

    private bool _btnImport = true;
    /// <summary>
    /// OnSelectFolder sets this and btnSelect to false while the picker is open, and
    /// ResetButtonStates sets both back to true on every exit path.
    /// </summary>
    public bool btnImport
    {
        get => _btnImport;
        set => this.RaiseAndSetIfChanged(ref _btnImport, value);
    }

    private bool _IsNewImport = true;
    public bool IsNewImport
    {
        get => _IsNewImport;
        set => this.RaiseAndSetIfChanged(ref _IsNewImport, value);
    }

    private string _btnSelectText = "Select";
    public string btnSelectText
    {
        get => _btnSelectText;
        set => this.RaiseAndSetIfChanged(ref _btnSelectText, value);
    }

    private bool _btnSelect = true;
    public bool btnSelect
    {
        get => _btnSelect;
        set => this.RaiseAndSetIfChanged(ref _btnSelect, value);
    }


    private bool _IsExistingImport = false;
    public bool IsExistingImport
    {
        get => _IsExistingImport;
        set => this.RaiseAndSetIfChanged(ref _IsExistingImport, value);
    }

    private string _importName = "";
    public string ImportName
    {
        get => _importName;
        set => this.RaiseAndSetIfChanged(ref _importName, value);
    }

    /// <summary>
    /// Holds drag-and-drop paths. When it is non-empty, OnImport uses it instead of ImportPath.
    /// OnSelectFolder and Clear empty it.
    /// </summary>
    private List<string> ImportPaths = new List<string>();

    private string _ImportPath = "";
    public string ImportPath
    {
        get => _ImportPath;
        set => this.RaiseAndSetIfChanged(ref _ImportPath, value);
    }

    private NodeTree.ImportItem _ImportItem;
    public NodeTree.ImportItem ImportItem
    {
        get => _ImportItem;
        set => this.RaiseAndSetIfChanged(ref _ImportItem, value);
    }

    private NodeTree.GroupItem _GroupItem;
    public NodeTree.GroupItem GroupItem
    {
        get => _GroupItem;
        set => this.RaiseAndSetIfChanged(ref _GroupItem, value);
    }

    private ObservableCollection<NodeTree.GroupItem> _GroupItems = new ObservableCollection<NodeTree.GroupItem>();
    public ObservableCollection<NodeTree.GroupItem> GroupItems
    {
        get => _GroupItems;
        set => this.RaiseAndSetIfChanged(ref _GroupItems, value);
    }

    /// <summary>
    /// Rebuilds the group list with a "(none)" placeholder first and selects it, so the group
    /// choice always returns to no group. Each child of Groups is cast to GroupItem, and a child of
    /// another type would throw InvalidCastException.
    /// </summary>
    private void ReadGroups()
    {
        GroupItems.Clear();
        GroupItem = new NodeTree.GroupItem() { Title = "(none)" };
        GroupItems.Add(GroupItem);
        foreach (var item in NodeTreeViewModel.Instance.Groups.Children)
        {
            GroupItems.Add((NodeTree.GroupItem)item);
        }
    }

    private ObservableCollection<NodeTree.ImportItem> _ImportItems = new ObservableCollection<NodeTree.ImportItem>();
    public ObservableCollection<NodeTree.ImportItem> ImportItems
    {
        get => _ImportItems;
        set => this.RaiseAndSetIfChanged(ref _ImportItems, value);
    }

    /// <summary>
    /// Saves the current selection before the list is cleared and restores it if that same item is
    /// still among the reloaded imports. Otherwise it falls back to the first import. When there
    /// are no imports, ImportItem is left unchanged.
    /// </summary>
    private void ReadImports()
    {
        var importItem = ImportItem;
        ImportItems.Clear();
        foreach (var item in NodeTreeViewModel.Instance.Imports.Children)
        {
            ImportItems.Add((NodeTree.ImportItem)item);
        }

        if (ImportItems.Count > 0)
        {
            if (importItem != null && ImportItems.Contains(importItem))
            {
                ImportItem = importItem;
            }
            else
            {
                ImportItem = ImportItems[0];
            }
        }
    }

    private string _SelectedPath = "No Folder Selected...";
    public string SelectedPath
    {
        get => _SelectedPath;
        set => this.RaiseAndSetIfChanged(ref _SelectedPath, value);
    }

    public MetadataOptionViewModel MetadataOptionViewModel => MetadataOptionViewModel.Instance;

    /// <summary>
    /// False on macOS, true on every other platform.
    /// </summary>
    public bool IsVisibleLocalDrives
    {
        get => !Utils.IsMacOS();
    }

    /// <summary>
    /// Taken from MainWindowViewModel when this object is constructed. Later changes arrive through
    /// UpdateVersion.
    /// </summary>
    private VersionControl _Version = MainWindowViewModel.Instance.Version;
    public VersionControl Version
    {
        get => _Version;
        set => this.RaiseAndSetIfChanged(ref _Version, value);
    }

    private IBrush _SelectedPathForeground;
    public IBrush SelectedPathForeground
    {
        get => _SelectedPathForeground;
        set => this.RaiseAndSetIfChanged(ref _SelectedPathForeground, value);
    }


    private string _btnImportText = "Import";
    public string btnImportText
    {
        get => _btnImportText;
        set => this.RaiseAndSetIfChanged(ref _btnImportText, value);
    }

    /// <summary>
    /// IsRescan and NewFiles are reset by SubClear.
    /// </summary>
    public bool IsRescan = false;
    public Action? CloseAction = null;
    public HashSet<string> NewFiles = new HashSet<string>();


    public ICommand SelectFolderCommand { get; }
    public ICommand CloseCommand { get; }
    public ICommand ImportCommand { get; }
    public ICommand ResetToDefaultCommand { get; }


    /// <summary>
    /// Commands are created first. SubClear and then Clear initialise both halves of the state.
    /// Because Clear reads NodeTreeViewModel.Instance, that instance must be obtainable when this
    /// one is built.
    /// </summary>
    public ImportWindowViewModel()
    {
        SelectFolderCommand = ReactiveCommand.Create(OnSelectFolder);
        CloseCommand = ReactiveCommand.Create(OnClose);
        ImportCommand = ReactiveCommand.Create(OnImport);
        ResetToDefaultCommand = ReactiveCommand.Create(OnResetToDefault);

        SubClear();
        Clear();

        SelectedPathForeground = new SolidColorBrush( 0xFFa7ad97); // #FFa7ad97

    }

    /// <summary>
    /// Resets the import mode to a new import and clears the name, path, selections, rescan flag
    /// and new-file set. ImportPaths, SelectedPath and the lists are left for Clear.
    /// </summary>
    public void SubClear()
    {
        IsNewImport = true;
        IsExistingImport = false;
        ImportName = "";

        ImportPath = "";

        GroupItem = null;
        ImportItem = null;

        IsRescan = false;
        NewFiles.Clear();

    }

    /// <summary>
    /// Resets the path display and the drag-and-drop path list, then reloads the group and import
    /// lists so they reflect the current node tree.
    /// </summary>
    public void Clear()
    {
        SelectedPathForeground = new SolidColorBrush( 0xFFa7ad97); // #FFa7ad97

        ImportPath = "";
        ImportPaths.Clear();
        ImportName = "";
        SelectedPath = "No Folder Selected...";

        ReadGroups();
        ReadImports();
    }


    //OnResetToDefault
    private void OnResetToDefault()
    {
        MetadataOptionViewModel.Instance.OnResetAllMetaChunks();
    }


    private CancellationTokenSource? _folderSelectionCts;

    /// <summary>
    /// Disables both buttons, pauses the sound player and awaits the folder picker. It then derives
    /// a display name and a shortened path from the chosen folder and re-enables the buttons. Being
    /// async void, it catches every exception itself, logs it and restores the buttons.
    /// </summary>
    private async void OnSelectFolder()
    {
        try
        {
            // Cancel any previous operation
            _folderSelectionCts?.Cancel();
            // Any earlier selection's token source is cancelled and replaced, so only the newest
            // one is held.
            _folderSelectionCts = new CancellationTokenSource();

            var startTime = DateTime.Now;
            btnSelectText = "Selecting...";
            btnSelect = false;
            btnImport = false;
            MainWindowViewModel.Instance.soundPlayer.Pause();

            Utils.DeepLogWrite($"Starting folder selection on {(OperatingSystem.IsMacOS() ? "macOS" : "Windows")}");

            var result = await MainWindow.Instance.StorageProvider.OpenFolderPickerAsync(
                new FolderPickerOpenOptions { AllowMultiple = false }
            );

            // A cancelled picker returns nothing; the buttons are restored and the current
            // selection is kept.
            if (result == null || !result.Any())
            {
                Utils.DeepLogWrite("No folder selected");
                ResetButtonStates();
                return;
            }

            var IsNetworkPath = false;
            // TryGetLocalPath can yield null for an item without a local path; that is treated
            // like no selection.
            var path = Utils.UnescapeDataString(result[0].TryGetLocalPath());
            if (path == null)
            {
                Utils.DeepLogWrite("No folder selected");
                ResetButtonStates();
                return;
            }

            // A leading double backslash marks a UNC network share.
            if (path.StartsWith("\\\\"))
            {
                IsNetworkPath = true;
            }

            // The trailing separator is trimmed before taking the last segment. For a drive root
            // such as "D:\" this gives "D:", whose file name is empty, so the name becomes "D
            // Drive".
            var name = System.IO.Path.GetFileName(path.TrimEnd(System.IO.Path.DirectorySeparatorChar));
            if (name.Length == 0)
            {
                name = path[..1] + " Drive";
            }

            // The filesystem root "/" has no last segment, so the volume name is used both as the
            // import name and as the displayed path.
            if (path == "/")
            {
                name = Utils.GetVolumeName(path);
            }

            var truncPath = TruncatePath(path);

            if (path == "/")
            {
                truncPath = name;
            }

            Utils.DeepLogWrite($"Processing path: {path}");

            // Emptying ImportPaths makes a picked folder replace any earlier drag-and-drop list in
            // OnImport.
            ImportPaths.Clear();
            ImportPath = path;
            SelectedPath = truncPath;

            // A name the user already typed is kept; only an empty name is filled from the folder.
            if (ImportName.Length == 0)
            {
                ImportName = name;
            }

            ResetButtonStates();
            // Network shares are forced onto drive letters and the hard-drive-id option is
            // disabled.
            if (IsNetworkPath)
            {
                IsEnabledHardDriveIds = false;
                IsUseDriveLetters = true;
            }
            else
            {
                IsEnabledHardDriveIds = true;
            }
        }
        catch (Exception ex)
        {
            Utils.LogWrite(LogEventType.Error, $"OnSelectFolder error: {ex.Message}");
            ResetButtonStates();
        }
    }

    private void ResetButtonStates()
    {
        btnImportText = "Import";
        btnImport = true;
        btnSelectText = "Select";
        btnSelect = true;
    }

    /// <summary>
    /// Keeps the start and end of a long path around "...". With the default of 70, partLength is
    /// (70 - 3) / 2 = 33, so a 100-character path becomes its first 33 characters, "..." and its
    /// last 33 characters, 69 in total. Null, empty or short paths are returned unchanged.
    /// </summary>
    private string TruncatePath(string path, int maxLength = 70)
    {
        if (string.IsNullOrEmpty(path) || path.Length <= maxLength)
        {
            return path;
        }

        var partLength = (maxLength - 3) / 2; // -3 for the ellipsis "..."
        return path[..partLength] + "..." + path[(path.Length - partLength)..];
    }

    /// <summary>
    /// Resets only the name and the status line. ImportPath and ImportPaths stay until SubClear or
    /// Clear runs. CloseAction is invoked only if something has assigned it.
    /// </summary>
    public void OnClose()
    {
        ImportName = "";
        SelectedPath = "No Folder Selected...";
        SelectedPathForeground = new SolidColorBrush( 0xFFa7ad97); // #FFa7ad97

        if (CloseAction != null)
        {
            CloseAction();
        }
    }

    /// <summary>
    /// Each failed check writes its message into SelectedPath and returns. The checks run in this
    /// order: permission, a running database job, a chosen path, a name, and (for an existing
    /// import) a selected import with a model. Only when all pass does it start the worker.
    /// </summary>
    private void OnImport()
    {
        if (!UserSessionManager.Instance.CanPerformOperation(OperationType.ImportExportData))
        {
            string deniedMessage = UserSessionManager.Instance.GetPermissionDeniedMessage(OperationType.ImportExportData);

            Utils.ShowInfoMessage(
                LogEventType.Warning,
                "Permission Denied:",
                deniedMessage,
                0, false, true
            );

            return;
        }

        if (MainWindowViewModel.Instance.IsDBProcessing(false))
        {
            SelectedPathForeground = new SolidColorBrush( 0xFFe0cfac); // #FFe0cfac
            SelectedPath = "Please wait till the current importing is completed.";
            return;
        }

        if (ImportPath.Length == 0)
        {
            SelectedPathForeground = new SolidColorBrush( 0xFFe0cfac); // #FFe0cfac
            SelectedPath = "Please select a Folder.";
            return;
        }

        if (ImportName.Length == 0)
        {
            SelectedPathForeground = new SolidColorBrush( 0xFFe0cfac); // #FFe0cfac
            SelectedPath = "Please Give this 'Import' a Name.";
            return;
        }

        if (IsExistingImport)
        {
            // This check applies only in existing-import mode. A new import needs no selected
            // ImportItem.
            if (ImportItem == null || ImportItem.Model == null)
            {
                SelectedPathForeground = new SolidColorBrush( 0xFFe0cfac); // #FFe0cfac
                SelectedPath = "Please select one existing Import.";
                return;
            }
        }

        SelectedPathForeground = new SolidColorBrush( 0xFFa7ad97); // #FFa7ad97

        var rst = new ImportResults();

        // For a multi-item drop, ImportPath holds a message string rather than a path, so this
        // branch is what sends the real dropped paths.
        if (ImportPaths.Count > 0)
        {
            rst.ImportItems.AddRange(ImportPaths.ToArray());
        }
        else
        {
            rst.ImportItems.Add(ImportPath);
        }

        rst.importName = ImportName;
        rst.IsUseDriveLetter = IsUseDriveLetters;

        // The worker is kept in a field and receives the results object both in its constructor
        // and as its run argument. On completion it asks the main window to re-check whether the
        // database is empty.
        importBackgroundWorker = new ImportBackgroundWorker(rst);

        importBackgroundWorker.RunWorkerAsync(rst);

        importBackgroundWorker.RunWorkerCompleted += (ss, ee) =>
        {
            MainWindowViewModel.Instance.CheckIsEmptyDB();
        };

        // The dialog closes straight away; the import keeps running in the background.
        OnClose();

    }

    private ImportBackgroundWorker? importBackgroundWorker = null;

    /// <summary>
    /// Fills the dialog from dropped paths, optionally targeting an existing import. path[0] is
    /// read, so the array needs at least one element.
    /// </summary>
    public void FromDnD(string[] path, ImportItem? importItem = null)
    {
        MainWindowViewModel.Instance.soundPlayer.Pause();

        if (importItem == null)
        {
            if (path.Length == 1)
            {
                var name = Path.GetFileName(path[0]);
                // A path ending in a separator has an empty file name. For example, "C:\Music\"
                // gives "", and DirectoryInfo.Name then gives "Music".
                if (name == "")
                {
                    DirectoryInfo info = new DirectoryInfo(path[0]);
                    name = info.Name;
                }

                // The dropped item's name is passed through Imports.GetUniqueName before it
                // becomes the import name.
                ImportName = NodeTreeViewModel.Instance.Imports.GetUniqueName(name, true);
            }
        }
        else
        {
            // Dropping onto an existing import switches the dialog to existing-import mode and
            // uses that import's title as the name.
            ImportName = importItem.Title;
            ImportItem = importItem;
            IsNewImport = false;
            IsExistingImport = true;
        }

        // Appends to ImportPaths rather than replacing it, so paths from earlier drops stay unless
        // Clear or OnSelectFolder ran in between.
        ImportPaths.AddRange(path);

        // Several items show a placeholder message instead of a path and get a name from
        // GetUniqueName("New Import"). This overrides the existing import's title set above.
        if (path.Length > 1)
        {
            ImportPath = "Multiple Files/Folders is Selected!";
            ImportName = NodeTreeViewModel.Instance.Imports.GetUniqueName("New Import", true);
        }
        else
        {
            ImportPath = path[0];
        }

        SelectedPath = ImportPath;
    }

    /// <summary>
    /// Lets the main window push a new version into the dialog; the setter raises a change
    /// notification for bindings.
    /// </summary>
    internal void UpdateVersion(VersionControl version)
    {
        Version = version;
    }
}
