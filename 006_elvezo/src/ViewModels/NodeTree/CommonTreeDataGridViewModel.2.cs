/*
 * Backs the tree grid of navigation nodes and turns a click on a node into an action: a search in
 * the results view, loading one sound into the details panel, changing the transfer path, or
 * showing a license message. Row selection events from the grid source assign SelectedItem, and
 * its setter picks the action from the node's concrete type. Afterwards the setter usually clears
 * the selection so the same node can be clicked again. Pointer commands run a drag gesture that
 * starts once the pointer moves far enough from a left press. List helpers edit the root
 * collection the grid is built on, and converters build SoundViewModel rows from collection files
 * or existing sound data.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Reactive.Concurrency;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Models.TreeDataGrid;
using Avalonia.Controls.Selection;
using Avalonia.Input;
using Avalonia.Threading;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.Model.Interface;
using elvezo.Models;
using elvezo.Models.NodeTree;
using elvezo.FileImport;
using elvezo.Model.Menu;
using elvezo.Services;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Options;
using elvezo.ViewModels.Tools;
using elvezo.License;
using ReactiveUI;
using elvezo.WPFSoundVisualizationLib;
using Directory = System.IO.Directory;
using FileInfo = System.IO.FileInfo;
using File = System.IO.File;
using Path = System.IO.Path;
using LogEventType = elvezo.Helper.LogEventType;

namespace elvezo.ViewModels.NodeTree;

public class CommonTreeDataGridViewModel : Dock.Model.Mvvm.Controls.Tool
{
    /// <summary>
    /// Sentinel meaning no left press is pending. Negative infinity is never a real pointer
    /// position, so an equality test against it tells whether a drag may start.
    /// </summary>
    private static readonly Point s_InvalidPoint = new Point(double.NegativeInfinity, double.NegativeInfinity);

    /// <summary>
    /// Assigned by both constructors, so it holds the most recently constructed view model; other
    /// view models reach this one through it.
    /// </summary>
    public static CommonTreeDataGridViewModel? Instance;
    /// <summary>
    /// Root rows of the grid. Init replaces this collection and builds NodeTreeData on it, so the
    /// editing helpers below change what the grid shows.
    /// </summary>
    private ObservableCollection<IChildItemBase> _data = new();

    /// <summary>
    /// Keeps the last non-null selection. It stays set after SelectedItem is reset to null at the
    /// end of the setter.
    /// </summary>
    public IChildItemBase? PrevSelectedItem;

    /// <summary>
    /// Position of the last left press on a draggable node, or s_InvalidPoint when there is none.
    /// </summary>
    private Point _leftDownPos = s_InvalidPoint;
    /// <summary>
    /// Backing field. Some paths set it straight to null to clear the selection without running the
    /// setter's dispatch again.
    /// </summary>
    private IChildItemBase? _SelectedItem;

    /// <summary>
    /// Starts with an empty root collection.
    /// </summary>
    public CommonTreeDataGridViewModel()
    {
        Init();
        Instance = this;
    }

    /// <summary>
    /// Starts with a copy of the given items as root rows.
    /// </summary>
    public CommonTreeDataGridViewModel(IList<IChildItemBase> items)
    {
        Init(items);
        Instance = this;
    }


    public ObservableCollection<BHMenuItemBase> OptionMenuItems { get; set; }

    public ObservableCollection<IChildItemBase> Items => _data;
    private MyTemplateColumn<IChildItemBase>? _myTemplateColumn;

    public HierarchicalTreeDataGridSource<IChildItemBase> NodeTreeData { get; set; }

    /// <summary>
    /// Setting a node runs its click action. Setting null only stores the value, which lets the
    /// reset at the end of the setter re-enter it safely.
    /// </summary>
    public IChildItemBase? SelectedItem
    {
        get => _SelectedItem;
        set
        {
            // Stored before dispatch so bindings already see the new node. Null stops here, so
            // clearing the selection never triggers an action.
            SetProperty(ref _SelectedItem, value);

            if (value is null) return;

            // Nodes that load a single sound or a transfer target switch the info strip out of
            // sampler mode.
            if (value is HistoryItem || value is CollectionFileItem || value is XferItem)
                if (InfoStripViewModel.Instance?.IsSamplerMode ?? false)
                    InfoStripViewModel.Instance.IsSamplerMode = false;

            PrevSelectedItem = value;

            // Cleared for every click. Only the PSE store branches set it again.
            ResultsViewModel.Instance.PSENextSearchItem = null;

            // A Ctrl/Cmd click adds the node to the search block instead of opening it. With live
            // updates on, the search runs on the main thread after a 300 ms wait on the task pool.
            if (Utils.IsCtrlOrCMDKeyDown())
            {
                value.PutIntoSearchBlock();
                if (SearchBarViewModel.Instance.IsLiveUpdateBlocks)
                    RxApp.TaskpoolScheduler.Schedule(async () =>
                    {
                        await Task.Delay(300);
                        RxApp.MainThreadScheduler.Schedule(() => ResultsViewModel.Instance.DoSearch());
                    });

                // A cloud pack with no Model is toggled through its add/remove command on a
                // Ctrl/Cmd click.
                if (value is CloudPackItem cloudPackItem && cloudPackItem.Model == null)
                    cloudPackItem.AddRemoveCommand.Execute(null);
            }
            else
            switch (value)
            {
                case GroupItem groupItem:
                    OnClickGroupItem(groupItem);
                    break;
                case ImportItem importItem:
                    OnClickImportItem(importItem);
                    break;

                case ImportFolder importFolder:
                    OnClickImportFolderItem(importFolder);
                    break;

                case CloudPackItem cloudPackItem:
                {
                    // Cloud pack clicks are checked against the activated license first. A null
                    // license skips the check.
                    var license = LicenseWindowViewModel.Instance.ActivatedLicense.GetLicense();

                    // Once maintenance has ended, a message is shown that depends on whether the
                    // license is free. The row is then deselected and the field cleared, and the
                    // setter returns early, skipping the final reset.
                    if (license != null && license.IsMaintenaceEnded())
                    {
                        if (license is FreeLicense)
                            Utils.ShowInfoMessageWithAction(LogEventType.Information, "CloudPack Streaming Ended:",
                                "Sorry... Your Days of Streaming FREE CloudPacks has ended. 'Upgrade' to a premium version to continue using them.",
                                "Unlock elvezo Premium", false, 0,
                                true, false, () => { Utils.OpenUrl("https://vendor.example/unlock/"); });
                        else
                            Utils.ShowInfoMessageWithAction(LogEventType.Information,
                                "CloudPack Streaming Ended:",
                                "Sorry... FREE CloudPack Streaming requires an active maintenance period.  'Extend' it now to continue using them.",
                                "Extend License Now!", false, 0, true, false,
                                () => { Utils.OpenUrl("https://vendor.example/my-account/my-licenses/"); });
                        // SelectedItem is the cloud pack node just assigned, so it is non-null
                        // here.
                        SelectedItem.IsSelected = false;
            
                        _SelectedItem = null;
                        return;
                    }

                    // Order of checks: a pack that already has a Model runs its search; otherwise
                    // the Id decides; otherwise the pack is added.
                    if (cloudPackItem.Model != null)
                    {
                        OnClickCloudPackItem(cloudPackItem);
                        break;
                    }

                    // Id is lowercased before the substring test, so the match ignores case and
                    // may appear anywhere in the Id.
                    if (cloudPackItem.Id.ToLower().Contains("cml-000"))
                    {
                        CheckPermissionForCommunityLibrary();
                        break;
                    }

                    if (cloudPackItem.Id.ToLower().Contains("cpm-000"))
                    {
                        CheckPermissionForCloudPackMarketPlace();
                        break;
                    }

                    // Only packs without a Model reach this line. Their add command runs on the
                    // main thread after a 300 ms delay on the task pool.
                    if (cloudPackItem.Model == null)
                        RxApp.TaskpoolScheduler.Schedule(async () =>
                        {
                            await Task.Delay(300);
                            RxApp.MainThreadScheduler.Schedule(() => cloudPackItem.AddRemoveCommand.Execute(null));
                        });

                    break;
                }
                case StoreItem storeItem:
                    switch (storeItem)
                    {
                        // A PSE item with children searches the store. One without children starts
                        // a login instead.
                        case PSEItem pseItem:
                            if (pseItem.Children.Count > 0)
                            {
                                // The local record count is reset before each store search so the
                                // results view counts from zero.
                                ResultsViewModel.Instance.LocalRecordCount = 0;
                                ResultsViewModel.Instance.PSENextSearchItem = pseItem;
                                ResultsViewModel.Instance.DoPSESearch(pseItem);
                                break;
                            }

                            pseItem.OnLogin();
                            break;

                        case PSEChildItem pseChildItem:
                            ResultsViewModel.Instance.LocalRecordCount = 0;
                            ResultsViewModel.Instance.PSENextSearchItem = pseChildItem;
                            ResultsViewModel.Instance.DoPSEChildSearch(pseChildItem);
                            break;
                        // Same rule as PSE items: no children means a login is needed first.
                        case SESItem sesItem:
                            if (sesItem.Children.Count == 0)
                                sesItem.OnLogin();
                            else
                            {
                                ResultsViewModel.Instance.LocalRecordCount = 0;
                                ResultsViewModel.Instance.DoSESSearch(sesItem);
                            }

                            break;
                        case SESChildItem sesChildItem:
                            ResultsViewModel.Instance.LocalRecordCount = 0;
                            ResultsViewModel.Instance.DoSESChildSearch(sesChildItem);
                            break;
                        // Any other StoreItem kind shows a message asking to activate it first.
                        default:
                            Utils.ShowInfoMessage(LogEventType.Information, "Browse Free PSE Sounds Issue:",
                                "Activate this Free PSE Sounds first to be able to view it.");
                            break;
                    }

                    break;
                case UCSRoot ucsRoot:
                    OnClickUCSRoot(ucsRoot);
                    break;
                case UCSItem ucsItem:
                    OnClickUCSItem(ucsItem);
                    break;
                // A history click resets the results, switches to the normal search tab and stops
                // playback. It then selects a copy of the stored sound and fills the details panel
                // from the original.
                case HistoryItem historyItem:
                    try
                    {
                        var sw = Stopwatch.StartNew();
                        var sw1 = Stopwatch.StartNew();
                        ResultsViewModel.Instance.FirstSearch();
                        sw1.Stop();
                        sw1.Restart();
                        MainWindowViewModel.Instance!.TabState = TabStateEnum.NormalSearch;
                        sw1.Stop();
                        sw1.Restart();
                        // The copy gets filename, sFolder and the other fields set by
                        // ConvertSoundDataToSelectedRow.
                        var svm = ConvertSoundDataToSelectedRow(historyItem.Sound);
                        sw1.Stop();
                        sw1.Restart();
                        SoundPlayer.Instance.Stop();
                        sw1.Stop();
                        sw1.Restart();
                        ResultsViewModel.Instance.SelectedSound = null;
                        sw1.Stop();
                        sw1.Restart();
                        MainWindowViewModel.Instance.dgdGlobalRowChanged(svm);
                        sw1.Stop();
                        sw1.Restart();
                        ResultsViewModel.Instance.FillDetailsPanel(historyItem.Sound, true);
                        sw1.Stop();
                        sw.Stop();
                    }
                    catch (Exception e)
                    {
                        // Errors are only logged. The setter still continues to the final reset.
                        Utils.DeepLogWrite($"Error playing HistoryItem: {e.Message}\n{e.StackTrace}");
                    }

                    break;
                case CollectionRoot collectionRoot:
                    OnClickCollectionRoot(collectionRoot);
                    break;
                case CollectionFolderItem collectionFolderItem:
                    OnClickCollectionFolderItem(collectionFolderItem);
                    break;
                // Collection files: cloud-pack entries with IsCloudPacks equal to 2 are resolved
                // in the background, other entries are converted right away. Both paths return
                // from the setter, so the file node stays selected unless an exception lands in
                // the catch below.
                case CollectionFileItem collectionFileItem:
                    try
                    {
                        ResultsViewModel.Instance.FirstSearch();
                        SoundPlayer.Instance.Pause();
                        MainWindowViewModel.Instance!.TabState = TabStateEnum.NormalSearch;
                        if (collectionFileItem.IsCloudPacks == 2)
                        {
                            RxApp.TaskpoolScheduler.Schedule(() =>
                            {
                                // A sound resolved on an earlier click is cached in SVM, which
                                // skips decryption and lookup.
                                var svm = collectionFileItem.SVM;
                                if (svm == null)
                                {
                                    // The stored ids are decrypted with the current login id.
                                    var strSoundId = Encryption.DecryptWithoutPrefix(collectionFileItem.SoundId, LicenseWindowViewModel.Instance.LoginId!);
                                    var strPSELibID = Encryption.DecryptWithoutPrefix(collectionFileItem.PSELibId, LicenseWindowViewModel.Instance.LoginId!);

                                    // Decryption counts as failed when a result is empty or equals
                                    // its input. The waveform then shows a wrong-account label on
                                    // the main thread, and nothing is loaded.
                                    if (strSoundId == "" || strSoundId == collectionFileItem.SoundId || strPSELibID == "" || strPSELibID == collectionFileItem.PSELibId)
                                    {
                                        RxApp.MainThreadScheduler.Schedule(() =>
                                        {
                                            Utils.ClearWaveform();
                                            Utils.SetWaveformLabel("Wrong User Account");
                                            MyWaveForm.Instance = null;
                                            WaveformEngine.Instance.ClearWaveformData();
                                        });
                                        return;
                                    }

                                    // Looks up the sound in the PSE library. The first converted
                                    // result is used, and a sample rate of 0 is replaced by the
                                    // file's stored rate.
                                    var result = NodeTreeViewModel.Instance?.PSELibrary?.OnSearchSound(strSoundId, strPSELibID);
                                    if (result != null)
                                    {
                                        var rtn = ResultsViewModel.Instance?.ApplyPSESounds(result);
                                        if (rtn != null && rtn.Count > 0)
                                        {
                                            svm = rtn[0];
                                            if (svm.sample_rate == 0)
                                                svm.sample_rate = collectionFileItem.Sample;
                                        }
                                    }
                                }

                                if (svm != null)
                                {
                                    // Cached on the node for later clicks.
                                    collectionFileItem.SVM = svm;

                                    // UI updates are marshaled back to the main thread because
                                    // this block runs on the task pool.
                                    RxApp.MainThreadScheduler.Schedule(() =>
                                    {
                                        if (svm is PSESoundViewModel ex)
                                            ex.UpdateRealPath();

                                        if (ResultsViewModel.Instance != null)
                                        {
                                            ResultsViewModel.Instance.SelectedSound = null;
                                            ResultsViewModel.Instance.FillDetailsPanel(svm, true);
                                        }

                                        MainWindowViewModel.Instance.dgdGlobalRowChanged(svm);
                                    }
                                    );
                                }
                            });

                            return;
                        }


                        {
                            // Local entries are converted synchronously on the calling thread.
                            var svm = ConvertCollectionFileToSelectedRow(collectionFileItem);
                            if (ResultsViewModel.Instance != null)
                            {
                                ResultsViewModel.Instance.SelectedSound = null;
                                ResultsViewModel.Instance.FillDetailsPanel(svm, true);
                            }

                            MainWindowViewModel.Instance.dgdGlobalRowChanged(svm);
                            // In follow-session-folder mode the session timers are restarted after
                            // a collection sound is shown.
                            if (elvezoOptions.Instance.TargetAppsOption.IsFollowSessionFolder)
                                MainWindowViewModel.Instance.StartSessionTimers();
                            return;
                        }
                    }
                    catch
                    {
                        // ignored
                    }

                    break;
                // A transfer node only resets the results through FirstSearch.
                case XferItem transferItem:
                    ResultsViewModel.Instance.FirstSearch();
                    break;
                case RecentSearchItem recentItem:
                    OnClickRecentSearchItem(recentItem);
                    break;
                case FavoriteSearchItem favoriteItem:
                    OnClickFavoriteItem(favoriteItem);
                    break;
                // The path is always recorded as the previous transfer path. If
                // follow-session-folder is on, that mode is switched off and the transfer path is
                // left unchanged. Otherwise the path becomes the transfer path, with a warning
                // when it differs from the current one.
                case PathItem pathItem:
                    elvezoOptions.Instance.InfoStripOption.PrevTransferPath = pathItem.Path;

                    if (elvezoOptions.Instance.TargetAppsOption.IsFollowSessionFolder)
                    {
                        Utils.ShowMessage(LogEventType.Information, "'Follow Session Folder' Disabled:",
                            "Since you manually selected a new transfer path.");

                        TargetAppsOptionViewModel.Instance.IsFollowSessionFolder = false;
                    }
                    else
                    {
                        if (InfoStripViewModel.Instance.TransferPath != pathItem.Path)
                            Utils.ShowMessage(LogEventType.Warning, "Transfer Path Changed to...", pathItem.Path);
                        InfoStripViewModel.Instance.TransferPath = pathItem.Path;
                    }


                    break;
            }

            // Any value other than true clears the selection. Setting SelectedItem to null
            // re-enters the setter and stops at the null check. The async click handlers may still
            // be awaiting their search when this runs.
            if (value.IsStayingOnSelect != true)
            {
                SelectedItem.IsSelected = false;
                SelectedItem = null;
            }
        }
    }

    /// <summary>
    /// Restores a saved search. The field string is split on spaces with empty entries dropped, so
    /// "name  desc" becomes ["name", "desc"]. After setting the search word, the search runs.
    /// </summary>
    private async void OnClickRecentSearchItem(RecentSearchItem recentItem)
    {
        SearchBarViewModel.Instance.SetSearchFields(recentItem.Field.Split(" ", StringSplitOptions.RemoveEmptyEntries), recentItem.SearchBlocks);
        SearchBarViewModel.Instance.SearchWord = recentItem.Value;
        await ResultsViewModel.Instance.DoSearchWithExtraField(PeekItemType.RecentSearch);
    }

    /// <summary>
    /// Pauses playback, ignoring any failure, then searches the folder's paths joined with "::".
    /// For example, paths A and B give "A::B". IsFromCollection is true only while the search is
    /// awaited.
    /// </summary>
    private async void OnClickCollectionFolderItem(CollectionFolderItem collectionFolderItem)
    {
        try
        {
            if (SoundPlayer.Instance is not null)
                SoundPlayer.Instance.Pause();
        }
        catch { }

        var paths = collectionFolderItem.GetFoldersAndFiles();
        if (paths.Count > 0)
        {
            ResultsViewModel.Instance.IsFromCollection = true;
            await ResultsViewModel.Instance.DoSearchWithExtraField(PeekItemType.Collection, "collection", string.Join("::", paths));
            ResultsViewModel.Instance.IsFromCollection = false;

            if (elvezoOptions.Instance.TargetAppsOption.IsFollowSessionFolder)
                MainWindowViewModel.Instance.StartSessionTimers();
        }
        else
        {
            // No paths: the waveform area shows that the folder has no local records.
            Utils.ClearWaveform();
            Utils.SetWaveformLabel("No Local Records in Selected Folder in 'Collection' found in this Database");
        }
    }

    /// <summary>
    /// Same as a folder click, but without pausing playback and without a message when there are no
    /// paths.
    /// </summary>
    private async void OnClickCollectionRoot(CollectionRoot collectionRootItem)
    {
        var paths = collectionRootItem.GetFoldersAndFiles();
        if (paths.Count > 0)
        {
            ResultsViewModel.Instance.IsFromCollection = true;
            await ResultsViewModel.Instance.DoSearchWithExtraField(PeekItemType.Collection, "collection", string.Join("::", paths));
            ResultsViewModel.Instance.IsFromCollection = false;

            if (elvezoOptions.Instance.TargetAppsOption.IsFollowSessionFolder)
                MainWindowViewModel.Instance.StartSessionTimers();
        }
    }

    /// <summary>
    /// Searches the PSE library by UCS category and subcategory. Each value is quoted and joined
    /// with ", ", so categories Foo and Bar give "\"Foo\", \"Bar\"". Tag must hold a UCSDataModel;
    /// otherwise the null-forgiving dereference throws.
    /// </summary>
    private async void OnClickUCSItem(UCSItem ucsItem)
    {
        var ucsData = ucsItem.Tag as UCSDataModel;
        var categoryList = ucsData!.LangData.Select(x => "\"" + x.Category + "\"").ToList();
        var categoryStr = string.Join(", ", categoryList);

        var subCategoryList = ucsData!.LangData.Select(x => "\"" + x.SubCategory + "\"").ToList();
        var subCategoryStr = string.Join(", ", subCategoryList);
        ResultsViewModel.Instance.IsPSESearch = true;
        ResultsViewModel.Instance.PSENextSearchItem = NodeTreeViewModel.Instance.PSELibrary;
        await ResultsViewModel.Instance.DoSearchWithExtraField(PeekItemType.UCS, "category", categoryStr, "subcategory", subCategoryStr);
    }

    /// <summary>
    /// Like a UCS item click, but filters on categories only.
    /// </summary>
    private async void OnClickUCSRoot(UCSRoot ucsRoot)
    {
        var ucsData = ucsRoot.Tag as UCSDataModel;
        var categoryList = ucsData!.LangData.Select(x => "\"" + x.Category + "\"").ToList();
        var categoryStr = string.Join(", ", categoryList);
        ResultsViewModel.Instance.IsPSESearch = true;
        ResultsViewModel.Instance.PSENextSearchItem = NodeTreeViewModel.Instance.PSELibrary;
        await ResultsViewModel.Instance.DoSearchWithExtraField(PeekItemType.UCS, "category", categoryStr);
    }

    /// <summary>
    /// Searches by the pack's Id under the "cloudpack" field.
    /// </summary>
    private async void OnClickCloudPackItem(CloudPackItem cloudPackItem)
    {
        var totalTimer = Stopwatch.StartNew();
        await ResultsViewModel.Instance.DoSearchWithExtraField(PeekItemType.CloudPack, "cloudpack", cloudPackItem.Id);
        totalTimer.Stop();
    }

    /// <summary>
    /// Searches an imported folder and then checks that the folder still exists on disk. Windows
    /// passes two paths from the folder, macOS passes its real path. Any exception is logged and
    /// leaves the result count at 0.
    /// </summary>
    private async void OnClickImportFolderItem(ImportFolder importFolder)
    {
        var resultCount = 0;
        try
        {
            if (!Utils.IsMacOS())
            {
                // Item1 and Item2 go to DoSearchFolderEx in that order; the log writes Item2
                // first.
                var paths = importFolder.GetTwoPathsOnWindows();

                Utils.DeepLogWrite($"Clicking Import SubFolder: ");
                Utils.DeepLogWrite(paths.Item2);
                Utils.DeepLogWrite(paths.Item1);

                resultCount = await ResultsViewModel.Instance.DoSearchFolderEx(paths.Item1, paths.Item2);

                Utils.DeepLogWrite($"Done Import SubFolder Click!");
                Utils.DeepLogWrite($"Search Result: {resultCount}");
            }
            else
            {
                var realPath = importFolder.GetRealPath();
                Utils.DeepLogWrite($"Clicking Import SubFolder: " + realPath);

                resultCount = await ResultsViewModel.Instance.DoSearchFolderEx(realPath);

                Utils.DeepLogWrite($"Done Import SubFolder Click!");
                Utils.DeepLogWrite($"Search Result: {resultCount}");
            }
        }
        catch (Exception exception)
        {
            Utils.LogWrite(LogEventType.Error, "Import Folder Search Error: " + exception.Message);
        }

        // Existence is refreshed after the search, so a missing folder is reported even when the
        // search failed.
        importFolder.UpdateExistsStatus();
        if (!importFolder.ExistsFolder)
        {
            // Root folders are told to relocate; subfolders are told to re-expand the import.
            if (importFolder.IsRootFolder)
            {
                Utils.DeepLogWrite("ROOT Folder Does NOT Exist: '" + importFolder.RealPath + "'");

                Utils.ShowInfoMessage(LogEventType.Information, "ROOT Folder Does NOT Exist:", "This folder no longer exists in the same location it was imported from...\n" +
                                                                                           "Click the 'Relocate' icon to the right of it to select its new location.\n\n" +
                                                                                           importFolder.RealPath, 0);
            }
            else
            {
                Utils.DeepLogWrite("Sub Folder Does NOT Exist: '" + importFolder.RealPath + "'");

                Utils.ShowInfoMessage(LogEventType.Information, "SubFolder NO Longer Exists:", "This subfolder no longer exists...\nExplode this Import again to see updated folders.\n\n" + importFolder.RealPath, 0);
            }

            // Clears the selection directly through the field so no new click action runs.
            if (SelectedItem != null)
                SelectedItem.IsSelected = false;
            _SelectedItem = null;
        }
        else
        {
            // No results with an empty search word means the folder may hold files the database
            // has not scanned. The disk is checked, and a label is shown only if files are found.
            if (resultCount == 0 && SearchBarViewModel.Instance.SearchWord.Length == 0)
            {
                var fileInfos = ImportBackgroundWorker.SearchFiles(importFolder.GetRealPath());

                Utils.DeepLogWrite($"Folder has '{fileInfos.Count}' files.");

                if (fileInfos.Count > 0)
                    Utils.SetWaveformLabel("This folder is not scanned in the Database Currently");
            }
        }
    }

    /// <summary>
    /// Same flow as a recent search, tagged as a favorite search.
    /// </summary>
    private async void OnClickFavoriteItem(FavoriteSearchItem favoriteItem)
    {
        SearchBarViewModel.Instance.SetSearchFields(favoriteItem.Field.Split(" ", StringSplitOptions.RemoveEmptyEntries), favoriteItem.SearchBlocks);
        SearchBarViewModel.Instance.SearchWord = favoriteItem.Value;
        await ResultsViewModel.Instance.DoSearchWithExtraField(PeekItemType.FavoriteSearch);
    }

    /// <summary>
    /// Searches by group Id under the "group" field.
    /// </summary>
    private async void OnClickGroupItem(GroupItem groupItem)
    {
        await ResultsViewModel.Instance.DoSearchWithExtraField(PeekItemType.Custom, "group", groupItem.Id);
    }

    /// <summary>
    /// The root folder check runs on the task pool alongside the import search. Subfolder existence
    /// is refreshed only after the search completes.
    /// </summary>
    private async void OnClickImportItem(ImportItem importItem)
    {
        RxApp.TaskpoolScheduler.Schedule(() =>
            {
                importItem.ExistsRootFolder();
            }
        );


        await ResultsViewModel.Instance.DoSearchWithExtraField(PeekItemType.Import, "import", importItem.Id);
        importItem.UpdateExistsSubFolders();
    }

    #region DND

    /// <summary>
    /// The pointer commands are created in CreateCommand and take the raw Avalonia pointer event
    /// args.
    /// </summary>
    public ICommand PointerPressedCommand { get; set; }

    public ICommand PointerReleasedCommand { get; set; }

    public ICommand PointerMovedCommand { get; set; }

    public ICommand PointerExitedCommand { get; set; }

    /// <summary>
    /// Called from Init, so the commands exist whichever constructor ran.
    /// </summary>
    private void CreateCommand()
    {
        PointerPressedCommand = ReactiveCommand.Create<PointerPressedEventArgs>(OnPointerPressed);
        PointerMovedCommand = ReactiveCommand.Create<PointerEventArgs>(OnPointerMoved);
        PointerExitedCommand = ReactiveCommand.Create<PointerEventArgs>(OnPointerExited);
        PointerReleasedCommand = ReactiveCommand.Create<PointerReleasedEventArgs>(OnPointerReleased);
    }

    /// <summary>
    /// Only a left press on an import, collection folder or collection file node records a start
    /// position. Presses elsewhere leave the position unchanged.
    /// </summary>
    private void OnPointerPressed(PointerPressedEventArgs args)
    {
        var p = args.GetCurrentPoint(args.Source as Visual);

        if (p.Properties.IsLeftButtonPressed)
            if (((Visual)args.Source).DataContext is ImportItem or CollectionFolderItem or CollectionFileItem)
                _leftDownPos = p.Position;
    }

    /// <summary>
    /// Starts a drag once a left-button move from a recorded press passes the threshold on either
    /// axis.
    /// </summary>
    private void OnPointerMoved(PointerEventArgs args)
    {
        var p = args.GetCurrentPoint(args.Source as Visual);

        if (p.Properties.IsLeftButtonPressed)
            if (((Visual)args.Source).DataContext is ImportItem or CollectionFolderItem or CollectionFileItem)
            {
                if (_leftDownPos == s_InvalidPoint)
                    return;
                // Example: a press at (10, 10) and a move to (13, 16) give a delta of (3, 6). The
                // Y distance reaches 5, so the drag starts.
                var di = p.Position - _leftDownPos;

                // Either axis must move at least 5 units. A purely horizontal or purely vertical
                // move can start a drag.
                if (Math.Abs(di.X) < 5 && Math.Abs(di.Y) < 5)
                    return;

                // Reset before dragging so later move events during the same press cannot start a
                // second drag.
                _leftDownPos = s_InvalidPoint;

                DoDND(args);
            }
    }

    /// <summary>
    /// Set while a drag is in progress so DoDND does not start again. Release and exit also clear
    /// it.
    /// </summary>
    public bool IsDragging;

    /// <summary>
    /// Pauses playback and runs a move drag whose text payload names the node: "Import-" plus the
    /// import id, "CFolder-" or "CFile-" plus the node Id. Exceptions from building the payload or
    /// from the drag are ignored, and the flag is cleared after DoDragDrop completes.
    /// </summary>
    private async void DoDND(PointerEventArgs args)
    {
        if (IsDragging)
        {
            return;
        }
        MainWindowViewModel.Instance.soundPlayer.Pause();

        try
        {
            IsDragging = true;
            Action<DataObject> initDataObject = (d) =>
            {
                try
                {
                    if (((Visual)args.Source).DataContext is ImportItem ii2)
                        d.Set(DataFormats.Text, "Import-" + ii2.Model.idImport);
                    else if (((Visual)args.Source).DataContext is CollectionFolderItem cfi2)
                        d.Set(DataFormats.Text, "CFolder-" + cfi2.Id);
                    else if (((Visual)args.Source).DataContext is CollectionFileItem cfi)
                        d.Set(DataFormats.Text, "CFile-" + cfi.Id);
                }
                catch (Exception)
                {
                    // ignored
                }
            };

            // Only a move effect is offered to drop targets.
            var de = DragDropEffects.Move;

            var d = new DataObject();
            initDataObject(d);

            var info = await DragDrop.DoDragDrop(args, d, de);
        }
        catch (Exception)
        {
            // ignored
        }

        IsDragging = false;
    }

    /// <summary>
    /// Leaving the grid cancels a pending press, so re-entering with the button held cannot start a
    /// drag.
    /// </summary>
    private void OnPointerExited(PointerEventArgs args)
    {
        IsDragging = false;
        _leftDownPos = s_InvalidPoint;
    }

    /// <summary>
    /// Ending the press cancels any pending drag start.
    /// </summary>
    private void OnPointerReleased(PointerReleasedEventArgs args)
    {
        IsDragging = false;
        _leftDownPos = s_InvalidPoint;
    }

    #endregion DND

    /// <summary>
    /// Builds the grid source on a fresh collection, copying the given items when there are any. A
    /// single expander column wraps the name template column. It reads Children for child rows,
    /// Count &gt; 0 to show the expander, and IsExpanded for the expanded state.
    /// </summary>
    private void Init(IList<IChildItemBase>? items = null)
    {
        _data = items == null ? new ObservableCollection<IChildItemBase>() : new ObservableCollection<IChildItemBase>(items);
        _myTemplateColumn = new MyTemplateColumn<IChildItemBase>("Name", "", null, GridLength.Star, new TemplateColumnOptions<IChildItemBase> { IsTextSearchEnabled = false });
        var nodeTreeData = new HierarchicalTreeDataGridSource<IChildItemBase>(_data);
        nodeTreeData.Columns.Add(new HierarchicalExpanderColumn<IChildItemBase>(_myTemplateColumn, x => x.Children,
            x => x.Children.Count > 0, x => x.IsExpanded));

        NodeTreeData = nodeTreeData;

        // Single selection means each selection change event carries at most one newly selected
        // row.
        NodeTreeData.RowSelection!.SingleSelect = true;
        // Both selection events assign SelectedItem, so either one can trigger the click dispatch.
        NodeTreeData.RowSelection.SelectionChanged += RowSelection_SelectionChanged;
        NodeTreeData.RowSelection.SelectionChangedAfterSelection += RowSelection_SelectionChangedAfterSelection;
        CreateCommand();
    }

    public void Clear()
    {
        _data.Clear();
    }

    /// <summary>
    /// Snapshots the unpinned items first, because removing from the collection while enumerating
    /// it throws.
    /// </summary>
    public void ClearUnpinnedItems()
    {
        var toRemove = _data.Where(x => !x.IsPinned).ToList();
        foreach (var item in toRemove)
            _data.Remove(item);
    }

    /// <summary>
    /// Indexes past the end append. For example, with 3 items, index 7 adds at the end. A negative
    /// index still goes to Insert.
    /// </summary>
    public void Insert(int index, IChildItemBase item)
    {
        if (index >= _data.Count)
            _data.Add(item);
        else
            _data.Insert(index, item);
    }

    public void Add(IList<IChildItemBase> items)
    {
        foreach (var item in items) _data.Add(item);
    }

    /// <summary>
    /// Replaces the contents but keeps the same collection instance, so NodeTreeData stays bound to
    /// it.
    /// </summary>
    public void New(IList<IChildItemBase> items)
    {
        _data.Clear();
        foreach (var item in items) _data.Add(item);
    }

    /// <summary>
    /// Checks membership in the root rows only, not in child rows.
    /// </summary>
    public bool Exists(IChildItemBase item)
    {
        return _data.Contains(item);
    }

    public void Add(IChildItemBase item)
    {
        _data.Add(item);
    }

    public void Remove(IChildItemBase item)
    {
        _data.Remove(item);
    }


    /// <summary>
    /// For each newly selected row, a Ctrl/Cmd click on the row already in SelectedItem adds it to
    /// the search block when Version is YES, and toggles a cloud pack that has no Model. A null
    /// SelectedItem, as left by the setter's reset, is filled with the row, which runs its click
    /// action.
    /// </summary>
    private void RowSelection_SelectionChangedAfterSelection(object? sender,
            TreeSelectionModelSelectionChangedEventArgs<IChildItemBase> e)
    {
        foreach (var item in e.SelectedItems)
        {
            if (SelectedItem == item && Utils.IsCtrlOrCMDKeyDown())
            {
                if (MainWindowViewModel.Instance!.Version == VersionControl.YES)
                    item.PutIntoSearchBlock();

                if (item is CloudPackItem cloudPackItem && cloudPackItem.Model == null)
                    cloudPackItem.AddRemoveCommand.Execute(null);
            }

            if (SelectedItem is null)
                SelectedItem = item;
        }
    }

    /// <summary>
    /// Logs deselected rows and assigns each selected row to SelectedItem, which runs its click
    /// action.
    /// </summary>
    private void RowSelection_SelectionChanged(object? sender, TreeSelectionModelSelectionChangedEventArgs<IChildItemBase> e)
    {
        foreach (var item in e.DeselectedItems) Utils.DeepLogWrite("Deselected '" + item?.Title + "'");

        foreach (var item in e.SelectedItems)
        {
            SelectedItem = item;

            Utils.DeepLogWrite("Selected '" + item?.Title + "'");
        }
    }

    /// <summary>
    /// Scheduled on the main thread so it can be called from any thread.
    /// </summary>
    public void CheckPermissionForCommunityLibrary()
    {
        RxApp.MainThreadScheduler.Schedule(() =>
        {
            Utils.ShowInfoMessage(LogEventType.Information, "The Community Library is Coming still:", "More info on this will come in the future.  ;-)");
        });
    }

    /// <summary>
    /// Scheduled on the main thread like the community library message.
    /// </summary>
    public void CheckPermissionForCloudPackMarketPlace()
    {
        RxApp.MainThreadScheduler.Schedule(() =>
        {
            Utils.ShowInfoMessage(LogEventType.Information, "CloudPacks Marketplace:", "Searching the CPM store is not available just yet.");
        });
    }

    /// <summary>
    /// Builds a result row for a local collection file. Path substitution is applied first, and URL
    /// paths return null. An encrypted path is copied as stored into the name and folder fields
    /// together with the cloud pack and strata flags. A plain path is split into name and directory
    /// with FileInfo. A bit depth of 0 becomes 16.
    /// </summary>
    public SoundViewModel ConvertCollectionFileToSelectedRow(CollectionFileItem collectionFileItem)
    {
        var svm = new SoundViewModel();
        var fullPath = collectionFileItem.FullPath;
        fullPath = MainWindowViewModel.Instance.substPath(fullPath);

        if (fullPath.StartsWith("http")) return null;


        if (Encryption.IsEncrypt(fullPath))
        {
            svm.filename = (string)collectionFileItem.Title;
            svm.sFolder = (string)collectionFileItem.FullPath;
            svm.path = (string)collectionFileItem.FullPath;
            svm.folder = (string)collectionFileItem.FullPath;
            svm.sample_rate = collectionFileItem.Sample;
            svm.bit_depth = collectionFileItem.Bit == 0 ? 16 : collectionFileItem.Bit;
            svm.channels = (int)collectionFileItem.Channels;
            svm.description = collectionFileItem.Desc;
            svm.is_split = -1;
            svm.is_cloudpack = (CloudPackType)collectionFileItem.IsCloudPacks;
            svm.is_strata = collectionFileItem.IsStrata == 1;
        }
        else
        {
            // FileInfo only parses the path here; the file does not need to exist.
            var info = new FileInfo(fullPath);

            svm.filename = info.Name;
            svm.sFolder = info.Directory.ToString();
            svm.folder = info.Directory.ToString();
            svm.path = info.FullName;
            svm.sample_rate = collectionFileItem.Sample;
            svm.bit_depth = collectionFileItem.Bit == 0 ? 16 : collectionFileItem.Bit;
            svm.channels = (int)collectionFileItem.Channels;
            svm.description = collectionFileItem.Desc;
            svm.is_split = -1;
        }

        return svm;
    }

    /// <summary>
    /// Builds a row from a collection file with the substituted path. The final description is
    /// cfi.Desc because it overwrites the file-name value set earlier. A bit depth of 0 becomes 16,
    /// and the text metadata fields start empty.
    /// </summary>
    public SoundViewModel ConvertCollectionFileToSoundViewModel(CollectionFileItem cfi)
    {
        var svm = new SoundViewModel();

        // Path
        var strPath = MainWindowViewModel.Instance.substPath(cfi.FullPath);

        svm.id = 0;
        svm.filename = cfi.Title;
        svm.folder = Path.GetDirectoryName(strPath);
        svm.path = strPath;
        svm.description = Path.GetFileNameWithoutExtension(svm.filename);
        svm.is_split = cfi.IsSplit;
        svm.is_cloudpack = (CloudPackType)cfi.IsCloudPacks;
        svm.length = cfi.Length;
        svm.channels = cfi.Channels;
        svm.description = cfi.Desc;
        svm.sample_rate = cfi.Sample;
        svm.bit_depth = cfi.Bit == 0 ? 16 : cfi.Bit;
        svm.sync_point = cfi.Sync;
        svm.comments = "";
        svm.category = "";
        svm.subcategory = "";

        return svm;
    }

    /// <summary>
    /// Copies a stored sound into a new row, converting each non-null value through its string
    /// form. On Windows, filename and sFolder come from the stored fields, falling back to the
    /// substituted folder. On macOS they come from the path. The folder is then decrypted and, for
    /// URLs, normalized.
    /// </summary>
    public SoundViewModel ConvertSoundDataToSelectedRow(SoundViewModel soundItem)
    {
        var svm = new SoundViewModel();
        var newSvmItem = soundItem;

        if (newSvmItem.id != null) svm.id = Convert.ToInt64(newSvmItem.id.ToString());

        if (newSvmItem.description != null)
            svm.description = newSvmItem.description.ToString();
        if (newSvmItem.bit_depth != null) svm.bit_depth = Convert.ToInt32(newSvmItem.bit_depth.ToString());

        // A missing or zero bit depth becomes 16, as in the other converters.
        svm.bit_depth = svm.bit_depth == 0 ? 16 : svm.bit_depth;

        if (newSvmItem.sync_point != null) svm.sync_point = Convert.ToInt64(newSvmItem.sync_point.ToString());

        if (newSvmItem.originator != null)
            svm.originator = Convert.ToString(newSvmItem.originator);

        if (newSvmItem.track_title != null)
            svm.track_title = Convert.ToString(newSvmItem.track_title);

        if (newSvmItem.comments != null)
            svm.comments = Convert.ToString(newSvmItem.comments);

        if (newSvmItem.sample_rate != null)
            svm.sample_rate = Convert.ToInt32(newSvmItem.sample_rate.ToString());

        if (newSvmItem.channels != null)
            svm.channels = Convert.ToInt32(newSvmItem.channels.ToString());

        if (newSvmItem.markers != null)
            svm.markers = Convert.ToString(newSvmItem.markers);

        svm.is_cloudpack = newSvmItem.is_cloudpack;
        svm.folder = newSvmItem.folder;

        if (!Utils.IsMacOS())
        {
            svm.filename = soundItem.filename;

            svm.sFolder = string.IsNullOrEmpty(soundItem.sFolder)
                ? MainWindowViewModel.Instance.substPath(soundItem.folder)
                : soundItem.sFolder;
        }
        else
        {
            svm.filename = Path.GetFileName(soundItem.path);
            svm.sFolder = Path.GetDirectoryName(soundItem.path);
        }

        // The folder must be non-null here; ToString on null throws.
        var strPath = soundItem.folder.ToString();
        var isEncrypt = Encryption.IsEncrypt(strPath);
        var folder = Convert.ToString(soundItem.folder);

        // Strata packs decrypt with a fixed key; other sounds decrypt with the current user id.
        if (isEncrypt)
        {
            if (soundItem.is_cloudpack == CloudPackType.Strata)
                folder = Encryption.Decrypt(folder, "bh-000");
            else
                folder = Encryption.Decrypt(folder, MainWindowViewModel.Instance.strUserID);
        }

        if (folder.StartsWith("http"))
        {
            folder = folder.Replace("\\", "/");
            if (folder.EndsWith("/"))
            {
                folder = folder.TrimEnd('/');
            }
            if (string.IsNullOrEmpty(soundItem.sFolder))
            {
                svm.sFolder = folder;
            }
        }

        return svm;
    }
}
