/*
 * Acts as the root node of the imports section of the node tree and passes its commands on to the
 * main window, the options page, the database provider and the tree view model. Creating an empty
 * import runs on the task pool. It takes a one-permit gate, picks an unused title, stores a new
 * Import row, adds the node on the UI thread and waits for that before releasing the gate. Show
 * all and hide all flip each child's visibility and write the matching isDimmed flag back through
 * the provider, one item at a time. RemoveAll calls each child's Remove in the background, then
 * clears the collection on the UI thread.
 */
using System.Windows.Input;
using elvezo.Database;
using elvezo.Models.Options;
using elvezo.ViewModels;
using elvezo.ViewModels.Tools;
using Avalonia.Controls;
using elvezo.Model;
using elvezo.Model.Interface;
using ReactiveUI;
using elvezo.Helper;
using elvezo.Model.Enums;
using elvezo.Model.Menu;
using System.Collections.Generic;
using elvezo.Database.Domain.Entities;
using elvezo.Model.Services;
using System;
using System.IO;
using Avalonia;
using System.Reactive.Concurrency;
using System.Linq;
using elvezo.Views.Documents;
using elvezo.Views.Options;
using Avalonia.Platform.Storage;
using System.Threading;
using System.Threading.Tasks;

namespace elvezo.Models.NodeTree;

public class ImportRoot : ParentItemBase, IImportRootItem
{
    /// <summary>
    /// Backed by the shared main options, so every reader of that option sees the same value; the
    /// setter writes through the ref and raises a change on this node only when the value differs.
    /// </summary>
    public bool IsIncludeSubfolders
    {
        get { return elvezoOptions.Instance.MainOption.IsIncludeSubfolders; }
        set
        {
            this.RaiseAndSetIfChanged(ref elvezoOptions.Instance.MainOption.IsIncludeSubfolders, value);
        }
    }

    public string OptionIcon => "/Assets/BHOptions.svg";

    public ICommand ShowAllCommand { get; }
    public ICommand HideAllCommand { get; }
    public ICommand CreateEmptyImportCommand { get; }
    public ICommand CreateImportFromDBCommand { get; }
    public ICommand SelectFolderToImportCommand { get; }
    public ICommand GoToUCSChunkOptionsCommand { get; }
    /// <summary>
    /// Set on the UI thread to the title of the last empty import created here, just before the
    /// tree view model adds its node.
    /// </summary>
    public string NewImportName = "";
    /// <summary>
    /// Has one permit, so only one empty-import creation runs at a time. Without it, two quick
    /// clicks could both compute the same unique title before either node reaches Children, because
    /// the node is only added later on the UI thread.
    /// </summary>
    private readonly SemaphoreSlim _createImportGate = new SemaphoreSlim(1, 1);


    public ImportRoot()
    {
        Id = nameof(IImportRootItem);
        Title = nameof(IImportRootItem);
        ShowAllCommand = ReactiveCommand.Create(OnShowAllImport);
        HideAllCommand = ReactiveCommand.Create(OnHideAllImport);
        CreateEmptyImportCommand = ReactiveCommand.Create(OnCreateEmptyImport);
        CreateImportFromDBCommand = ReactiveCommand.Create(OnCreateImportFromDB);
        SelectFolderToImportCommand = ReactiveCommand.Create(OnSelectFolderToImport);
        GoToUCSChunkOptionsCommand = ReactiveCommand.Create(OnGotoUCSChunkOptions);
        RemoveNodeCommand = ReactiveCommand.Create(() => { NodeTreeViewModel.Instance.HideNodeTreeItem("Imports"); });
    }


    private void OnGotoUCSChunkOptions()
    {
        elvezoOptions.Instance.MainOption.LastOpenedOptionTab = OptionTabs.MetadataUCS;
        elvezoFactory.Instance.ShowOptionsPage();
        OptionsView.Instance?.OptionNavigate(typeof(MetadataOptionView));
    }


    /// <summary>
    /// Returns name if no child of this node has that title. Otherwise it tries "name 02", "name
    /// 03" and so on against NodeTreeViewModel.Instance.Imports.Children until a title is free,
    /// using a two-digit count and adding the short current date in parentheses when isAddDate is
    /// true. Example: with "Import" and "Import 02" taken, the result is "Import 03".
    /// </summary>
    public string GetUniqueName(string name, bool isAddDate = false)
    {
        var defaultName = name;
        var currentDate = DateTime.Now.ToShortDateString();
        int count = 1;
        var item = Children.Where(x=>x.Title == defaultName).FirstOrDefault();
        var isItem = item != null ? true : false;
        while (isItem)
        {
            count += 1;
            if (isAddDate) defaultName = $"{name} {count:00} ({currentDate})";
            else defaultName = $"{name} {count:00}";
            item = NodeTreeViewModel.Instance.Imports.Children.Where(x=>x.Title == defaultName).FirstOrDefault();
            isItem = item != null ? true : false;
        }

        return defaultName;
    }


    void OnSelectFolderToImport()
    {
        if (MainWindowViewModel.Instance.IsDBProcessing(true)) return;
        MainWindowViewModel.Instance.ImportFiles(null);
    }

    void OnCreateImportFromDB()
    {
        if (MainWindowViewModel.Instance.IsDBProcessing(true)) return;
        MainWindowViewModel.Instance.OnCreateImportFromDB();
    }

    void OnCreateEmptyImport()
    {
        // The sound player is paused even when the checks below then return early.
        MainWindowViewModel.Instance.soundPlayer.Pause();

        if (MainWindowViewModel.Instance.IsDBProcessing(true)) return;
        if (!UserSessionManager.Instance.CanPerformOperation(OperationType.CreateImport))
        {
            string message = UserSessionManager.Instance.GetPermissionDeniedMessage(OperationType.CreateImport);
            Utils.ShowInfoMessage(LogEventType.Warning, "Permission Denied", message);
            return;
        }

        // Expanded first so the new child is visible once it is added.
        Expand();


        Scheduler.Schedule(RxApp.TaskpoolScheduler, async () =>
        {
            // With no database provider the work is skipped without any message.
            var dbProvider = (Application.Current as App).GetDBProvider();
            if (dbProvider != null)
            {
                await _createImportGate.WaitAsync();
                try
                {
                    var newTitle = GetUniqueName("Import");
                    var model = new Import
                    {
                        ImportName = newTitle,
                        FolderPath = "",
                        DateAdded = DateTime.Now.ToShortDateString(),
                        isDimmed = 0,
                    };
                    await dbProvider.AddImport(model);
                    // Awaiting this keeps the gate held until the UI thread has added the node, so
                    // the next creation sees the new title in Children. Setting the result in
                    // finally lets the gate be released even if AddImport throws.
                    var added = new TaskCompletionSource<bool>();
                    Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                    {
                        try
                        {
                            NewImportName = newTitle;
                            NodeTreeViewModel.Instance.AddImport(model.idImport.ToString());
                        }
                        finally
                        {
                            added.TrySetResult(true);
                        }
                    });
                    await added.Task;
                }
                finally
                {
                    _createImportGate.Release();
                }
            }

        });
    }

    public void RemoveAll(Action? completeAction = null)
    {
        // The snapshot is taken on the calling thread so the background loop does not enumerate
        // Children while it changes.
        var snapshot = Children.ToList();
        Scheduler.Schedule(RxApp.TaskpoolScheduler, () =>
        {
            foreach (ImportItem child in snapshot)
            {
                if (child != null)
                {
                    child.Remove();
                }
            }
            // Clearing and the callback run on the UI thread after every child's Remove has
            // returned, so completeAction sees an empty collection.
            Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
            {
                Children.Clear();
                completeAction?.Invoke();
            });

        });
    }


    /// <summary>
    /// Each child is hidden in the UI and its model gets isDimmed 1, with updates awaited one after
    /// another; without a provider only the UI state changes.
    /// </summary>
    async void OnHideAllImport()
    {
        if (MainWindowViewModel.Instance.IsDBProcessing(true)) return;
        var dbProvider = (Application.Current as App).GetDBProvider();
        foreach (IChildItemBase importItem in Children)
        {
            importItem.IsShowHide = false;
            if (dbProvider != null)
            {
                var model = (importItem as ImportItem).Model;
                model.isDimmed = 1;
                await dbProvider.OnUpdateImport(model);
            }
        }
    }

    /// <summary>
    /// Mirror of hide all: each child gets IsShowHide true and isDimmed 0.
    /// </summary>
    async void OnShowAllImport()
    {
        if (MainWindowViewModel.Instance.IsDBProcessing(true)) return;
        var dbProvider = (Application.Current as App).GetDBProvider();
        foreach (IChildItemBase importItem in Children)
        {
            importItem.IsShowHide = true;
            if (dbProvider != null)
            {
                var model = (importItem as ImportItem).Model;
                model.isDimmed = 0;
                await dbProvider.OnUpdateImport(model);
            }
        }
    }

    /// <summary>
    /// Dimmed means IsShowHide is false, the state that hide all sets.
    /// </summary>
    public List<IChildItemBase> GetDimmedItems()
    {
        return Children.Where(x => !x.IsShowHide).ToList();
    }

    public List<IChildItemBase> GetHighlightedItems()
    {
        return Children.Where(x => x.IsHighlighted).ToList();
    }
}
