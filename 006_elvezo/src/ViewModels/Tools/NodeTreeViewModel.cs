/*
 * Builds and runs the node tree tool: section roots (imports, groups, cloud packs, stores,
 * collections, searches, history, paths, transfers and modules) are created by the constructor,
 * filled from stored options and from database reads that stream items onto the main thread in
 * batches, and shown in one shared CommonTreeDataGridViewModel. NodeTreePairs maps section names
 * to roots, and NodeTrees holds sections opened as their own dock panels. Order, expanded and
 * pinned state come from snapshot lists, with Snapshot0 as the live list that root handlers keep
 * current. Edition and license checks gate sections; tweaker slots drive sampler playback and
 * waveform editing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Dock.Avalonia.Controls;
using Dock.Model.Controls;
using Dock.Model.Core;
using Dock.Model.Mvvm.Controls;
using Dock.Model.Mvvm.Core;
using elvezo.Helper;
using elvezo.License;
using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.Model.Interface;
using elvezo.Model.Menu;
using elvezo.Models;
using elvezo.Models.NodeTree;
using elvezo.Models.Options;
using elvezo.Services;
using elvezo.Theme.Styling;
using elvezo.ViewModels.Menus;
using elvezo.ViewModels.NodeTree;
using elvezo.Views.Tools;
using ReactiveUI;
using System.Collections.ObjectModel;
using System.IO;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Concurrency;
using elvezo.Database.Domain.Entities;
using ListExtensions = DynamicData.ListEx;
using IObservable = System.IObservable<elvezo.Models.NodeTree.ImportItem>;

namespace elvezo.ViewModels.Tools;

public class NodeTreeViewModel : Tool
{
    #region ImportReadingService

    /// <summary>
    /// Turns database import rows into ImportItem nodes as a cold observable. All work happens
    /// inside the subscribe callback, so items are produced on whatever thread connects. Rows are
    /// sorted by ImportName with String.Compare before anything is emitted, and each item is
    /// emitted once its tooltip is built. Any exception from sorting or item creation ends the
    /// stream through OnError instead of being thrown to the caller.
    /// </summary>
    class ImportReadingService
    {
        private static ImportReadingService _Inst;

        /// <summary>
        /// Created on first access through ??= and reused afterwards; the service keeps no per-call
        /// state, so one instance serves every ReadImports call.
        /// </summary>
        public static ImportReadingService Instance => _Inst ??= new();

        public IObservable GetImports(IList<Import> allImports)
        {
            return Observable.Create<ImportItem>(obs =>
            {
                try
                {
                    // Sorting a copy leaves the caller's list order untouched. An empty input
                    // emits no items and completes at once, so subscribers still get their
                    // completion callback.
                    var toc = allImports.ToList();
                    toc.Sort((g1, g2) => String.Compare(g1.ImportName, g2.ImportName));

                    foreach (var import in toc)
                    {
                        var item = new ImportItem()
                        {
                            Id = import.idImport.ToString(),
                            Title = import.ImportName,
                            Model = import,
                            FolderPath = import.FolderPath,
                            IsShowHide = import.isDimmed != 1,
                            IsStayingOnSelect = false,
                            Version = MainWindowViewModel.Instance.Version,
                            FontSize = elvezoOptions.Instance.NodeTreeOption.NodeTreeFontSize,
                        };
                        // Called after the initializer so the tooltip is built only once every
                        // field, including Version, holds its final value.
                        item.UpdateToolTip();
                        obs.OnNext(item);
                    }

                    obs.OnCompleted();
                }
                catch (Exception e)
                {
                    obs.OnError(e);
                }

                // Because an empty disposable is returned, disposing the subscription cannot stop
                // the loop. By the time Create's callback returns, every item has already been
                // pushed.
                return System.Reactive.Disposables.Disposable.Empty;
            });
        }
    }

    #endregion /ImportReadingService

    #region GroupReadingService

    /// <summary>
    /// Uses the same streaming pattern as the import service, but for groups. Rows are sorted by
    /// GroupName, and each becomes a GroupItem whose colour is resolved from the stored colour
    /// value before it is emitted.
    /// </summary>
    class GroupReadingService
    {
        private static GroupReadingService _Inst;

        public static GroupReadingService Instance => _Inst ??= new();

        public System.IObservable<GroupItem> GetGroups(IList<Group> allGroups)
        {
            return Observable.Create<GroupItem>(obs =>
            {
                try
                {
                    var toc = allGroups.ToList();
                    toc.Sort((g1, g2) => String.Compare(g1.GroupName, g2.GroupName));
                    foreach (Group group in toc)
                    {
                        // Colour rule: a stored value from 0 to 15 is an index into
                        // GeneralDataService.DefaultGroupColor, so value 3 picks entry 3 of that
                        // palette. Any other value is cast to uint and used as the packed colour
                        // itself. The flag records which branch ran.
                        Color gclr = Color.FromUInt32(0);
                        bool isDefaultColor = false;
                        if (group.Color.Value >= 0 && group.Color.Value <= 15)
                        {
                            gclr = Color.FromUInt32(GeneralDataService.DefaultGroupColor[group.Color.Value]);
                            isDefaultColor = true;
                        }
                        else
                        {
                            gclr = Color.FromUInt32((uint)group.Color.Value);
                        }

                        var item = new GroupItem(group, gclr)
                        {
                            Id = group.idGroup.ToString(),
                            Title = group.GroupName,
                            IsShowHide = group.isDimmed != 1,
                            IsStayingOnSelect = false,
                            Version = MainWindowViewModel.Instance.Version,
                            FontSize = elvezoOptions.Instance.NodeTreeOption.NodeTreeFontSize
                        };

                        // Only palette-indexed colours trigger OnChangeColor. Colours stored as
                        // raw packed values are left exactly as they came from the row.
                        if (isDefaultColor)
                        {
                            item.OnChangeColor();
                        }

                        obs.OnNext(item);
                    }

                    obs.OnCompleted();
                }
                catch (Exception e)
                {
                    obs.OnError(e);
                }

                return System.Reactive.Disposables.Disposable.Empty;
            });
        }
    }

    #endregion /GroupReadingService
    /// <summary>
    /// Assigned near the end of the constructor, so it is still null while InitFillNodeTree and
    /// FillNodeTreeData run.
    /// </summary>
    public static NodeTreeViewModel Instance;

    /// <summary>
    /// The shared tree shown in the main node-tree tool. LoadNodeTree clears and refills its
    /// top-level items, and ItemButtonClicked and HideNodeTreeItem add or remove single roots.
    /// </summary>
    private CommonTreeDataGridViewModel _CommonTreeViewModel;
    public CommonTreeDataGridViewModel CommonTreeViewModel
    {
        get => _CommonTreeViewModel;
        set => SetProperty(ref _CommonTreeViewModel, value);
    }

    private CollectionModel _Collection;
    public CollectionModel Collections
    {
        get => _Collection;
        set => SetProperty(ref _Collection, value);
    }

    private ImportRoot _Imports;
    public ImportRoot Imports
    {
        get => _Imports;
        set => SetProperty(ref _Imports, value);
    }

    private GroupRoot _Groups;
    public GroupRoot Groups
    {
        get => _Groups;
        set => SetProperty(ref _Groups, value);
    }

    private CloudPackRoot _CloudPacks;
    public CloudPackRoot CloudPacks
    {
        get => _CloudPacks;
        set => SetProperty(ref _CloudPacks, value);
    }

    private StoreRoot _Stores;
    public StoreRoot Stores
    {
        get => _Stores;
        set => SetProperty(ref _Stores, value);
    }

    private UCSModel _UCS;
    public UCSModel UCS
    {
        get => _UCS;
        set => SetProperty(ref _UCS, value);
    }
    
    private FavoriteSearchRoot _FavoriteSearches;

    public FavoriteSearchRoot FavoriteSearches
    {
        get => _FavoriteSearches;
        set => SetProperty(ref _FavoriteSearches, value);
    }

    private RecentSearchRoot _RecentSearches;

    public RecentSearchRoot RecentSearches
    {
        get => _RecentSearches;
        set => SetProperty(ref _RecentSearches, value);
    }

    private HistoryRoot _History;

    public HistoryRoot History
    {
        get => _History;
        set => SetProperty(ref _History, value);
    }

    private PathRoot _Paths;
    public PathRoot Paths
    {
        get => _Paths;
        set => SetProperty(ref _Paths, value);
    }

    private XferRoot _Xfers;

    public XferRoot Xfers
    {
        get => _Xfers;
        set => SetProperty(ref _Xfers, value);
    }

    private WwiseRoot _Wwise;
    public WwiseRoot Wwise
    {
        get => _Wwise;
        set => SetProperty(ref _Wwise, value);
    }

    private ModuleRoot _Modules;
    public ModuleRoot Modules
    {
        get => _Modules;
        set => SetProperty(ref _Modules, value);
    }

    public ICommand ItemButtonClick { get; }
    public ICommand NewPanelCommand { get; }
    public ICommand FloatPanelCommand { get; }
    public ICommand SnapshotNodeTreeCommand { get; }
    public ICommand ResetDefaultCommand { get; }
    public ICommand ShowAllNodesCommand { get; }
    public ICommand ExpandAllCommand { get; }

    /// <summary>
    /// Maps each section name ("Imports", "Groups" and so on) to its root node. These names are
    /// also the root Ids, the snapshot entry names and the NodeTreePanel enum names, which is how
    /// ItemButtonClicked and LoadNodeTree find roots from a string.
    /// </summary>
    public Dictionary<string, IParentItem> NodeTreePairs = new Dictionary<string, IParentItem>();
    /// <summary>
    /// Sections opened as separate dock panels, keyed by the same section names. NewPanel adds
    /// entries, RemoveNodeTree drops them and InitNodeTrees rebuilds the whole set.
    /// </summary>
    public Dictionary<string, Tool> NodeTrees = new Dictionary<string, Tool>();
    public NodeTreeSettingsModel NodeTreeSettings = new NodeTreeSettingsModel();

    /// <summary>
    /// Visibility flags for the six snapshot buttons. The first three start visible and the rest
    /// hidden, until SnapshotCountIdx is assigned and overwrites all six together.
    /// </summary>
    private bool _IsVisibleSnapshot1 = true;
    public bool IsVisibleSnapshot1
    {
        get => _IsVisibleSnapshot1;
        set => SetProperty(ref _IsVisibleSnapshot1, value);
    }

    private bool _IsVisibleSnapshot2 = true;
    public bool IsVisibleSnapshot2
    {
        get => _IsVisibleSnapshot2;
        set => SetProperty(ref _IsVisibleSnapshot2, value);
    }

    private bool _IsVisibleSnapshot3 = true;
    public bool IsVisibleSnapshot3
    {
        get => _IsVisibleSnapshot3;
        set => SetProperty(ref _IsVisibleSnapshot3, value);
    }

    private bool _IsVisibleSnapshot4;
    public bool IsVisibleSnapshot4
    {
        get => _IsVisibleSnapshot4;
        set => SetProperty(ref _IsVisibleSnapshot4, value);
    }

    private bool _IsVisibleSnapshot5;
    public bool IsVisibleSnapshot5
    {
        get => _IsVisibleSnapshot5;
        set => SetProperty(ref _IsVisibleSnapshot5, value);
    }

    private bool _IsVisibleSnapshot6;
    public bool IsVisibleSnapshot6
    {
        get => _IsVisibleSnapshot6;
        set => SetProperty(ref _IsVisibleSnapshot6, value);
    }

    /// <summary>
    /// Number of snapshot buttons shown, stored by ref straight into the shared NodeTreeOption. A
    /// value k from 0 to 6 shows buttons 1 to k and hides the rest, so 2 shows buttons 1 and 2 and
    /// hides 3 to 6. A value outside 0 to 6 is stored but leaves all six flags as they were.
    /// </summary>
    public int SnapshotCountIdx
    {
        get => _NodeTreeOption.Snapshots;
        set
        {
            SetProperty(ref _NodeTreeOption.Snapshots, value);
            if (value == 0)
            {
                IsVisibleSnapshot1 = false;
                IsVisibleSnapshot2 = false;
                IsVisibleSnapshot3 = false;
                IsVisibleSnapshot4 = false;
                IsVisibleSnapshot5 = false;
                IsVisibleSnapshot6 = false;
            }
            else if (value == 1)
            {
                IsVisibleSnapshot1 = true;
                IsVisibleSnapshot2 = false;
                IsVisibleSnapshot3 = false;
                IsVisibleSnapshot4 = false;
                IsVisibleSnapshot5 = false;
                IsVisibleSnapshot6 = false;
            }
            else if (value == 2)
            {
                IsVisibleSnapshot1 = true;
                IsVisibleSnapshot2 = true;
                IsVisibleSnapshot3 = false;
                IsVisibleSnapshot4 = false;
                IsVisibleSnapshot5 = false;
                IsVisibleSnapshot6 = false;
            }
            else if (value == 3)
            {
                IsVisibleSnapshot1 = true;
                IsVisibleSnapshot2 = true;
                IsVisibleSnapshot3 = true;
                IsVisibleSnapshot4 = false;
                IsVisibleSnapshot5 = false;
                IsVisibleSnapshot6 = false;
            }
            else if (value == 4)
            {
                IsVisibleSnapshot1 = true;
                IsVisibleSnapshot2 = true;
                IsVisibleSnapshot3 = true;
                IsVisibleSnapshot4 = true;
                IsVisibleSnapshot5 = false;
                IsVisibleSnapshot6 = false;
            }
            else if (value == 5)
            {
                IsVisibleSnapshot1 = true;
                IsVisibleSnapshot2 = true;
                IsVisibleSnapshot3 = true;
                IsVisibleSnapshot4 = true;
                IsVisibleSnapshot5 = true;
                IsVisibleSnapshot6 = false;
            }
            else if (value == 6)
            {
                IsVisibleSnapshot1 = true;
                IsVisibleSnapshot2 = true;
                IsVisibleSnapshot3 = true;
                IsVisibleSnapshot4 = true;
                IsVisibleSnapshot5 = true;
                IsVisibleSnapshot6 = true;
            }
        }
    }

    private bool _IsVisibleMoreOptionButton;
    public bool IsVisibleMoreOptionButton
    {
        get => _IsVisibleMoreOptionButton;
        set => SetProperty(ref _IsVisibleMoreOptionButton, value);
    }

    private bool _IsVisibleMoreOptionPanel;
    public bool IsVisibleMoreOptionPanel
    {
        get => _IsVisibleMoreOptionPanel;
        set
        {
            // Every change of this flag saves the node-tree options at once, so the panel state
            // survives a restart.
            SetProperty(ref _IsVisibleMoreOptionPanel, value);
            elvezoOptions.Instance.SaveNodeTreeOption();
        }
    }

    /// <summary>
    /// These field initializers read MainWindowViewModel.Instance and elvezoOptions.Instance, so
    /// both must exist before this view model is constructed. _NodeTreeOption keeps that options
    /// object, and every section switch below reads and writes it.
    /// </summary>
    private VersionControl _Version = MainWindowViewModel.Instance.Version;
    public VersionControl Version
    {
        get => _Version;
        set => SetProperty(ref _Version, value);
    }

    private NodeTreeOption _NodeTreeOption = elvezoOptions.Instance.NodeTreeOption;

    /// <summary>
    /// The section switches share one pattern. The getter combines the stored option with the
    /// edition in Version. The setter writes the option by ref and, when switched off, removes the
    /// section from the shared tree. Switching a section on only stores the flag; it comes back
    /// through ItemButtonClicked or a snapshot load. Collections reads true only in the Temple
    /// edition.
    /// </summary>
    public bool IsCollection
    {
        get => Version == VersionControl.Temple && _NodeTreeOption.IsCollection;
        set
        {
            SetProperty(ref _NodeTreeOption.IsCollection, value);
            if (!value)
            {
                HideNodeTreeItem("Collections");
            }
        }
    }

    public bool IsGroups
    {
        // Groups needs an edition above V1. At V1 or below the getter reports false whatever the
        // stored option holds.
        get => Version > VersionControl.V1 && _NodeTreeOption.IsGroups;
        set
        {
            SetProperty(ref _NodeTreeOption.IsGroups, value);
            if (!value)
            {
                HideNodeTreeItem("Groups");
            }
        }
    }

    public bool IsImports
    {
        get => _NodeTreeOption.IsImports;
        set
        {
            SetProperty(ref _NodeTreeOption.IsImports, value);
            if (!value)
            {
                HideNodeTreeItem("Imports");
            }
        }
    }

    public bool IsCategories
    {
        // Unlike the other switches, turning categories off hides no section here; the flag is
        // only stored.
        get => Version <= VersionControl.V1 ? false : _NodeTreeOption.IsUCSCategories;
        set => SetProperty(ref _NodeTreeOption.IsUCSCategories, value);
    }

    public bool IsCloudPacks
    {
        get => _NodeTreeOption.IsCloudPacks;
        set
        {
            SetProperty(ref _NodeTreeOption.IsCloudPacks, value);
            if (!value)
            {
                HideNodeTreeItem("CloudPacks");
            }
        }
    }

    public bool IsStores
    {
        get => _NodeTreeOption.IsStores;
        set
        {
            SetProperty(ref _NodeTreeOption.IsStores, value);
            if (!value)
            {
                HideNodeTreeItem("Stores");
            }
        }
    }

    public bool IsFavorites
    {
        get => Version > VersionControl.V1 && _NodeTreeOption.IsFavorites;
        set
        {
            SetProperty(ref _NodeTreeOption.IsFavorites, value);
            if (!value)
            {
                HideNodeTreeItem("FavoriteSearches");
            }
        }
    }

    public bool IsRecents
    {
        get => _NodeTreeOption.IsRecents;
        set
        {
            SetProperty(ref _NodeTreeOption.IsRecents, value);
            if (!value)
            {
                HideNodeTreeItem("RecentSearches");
            }
        }
    }

    public bool IsPaths
    {
        get => _NodeTreeOption.IsPaths;
        set
        {
            SetProperty(ref _NodeTreeOption.IsPaths, value);
            if (!value)
            {
                HideNodeTreeItem("Paths");
            }
        }
    }

    public bool IsHistory
    {
        get => _NodeTreeOption.IsHistory;
        set
        {
            SetProperty(ref _NodeTreeOption.IsHistory, value);
            if (!value)
            {
                HideNodeTreeItem("History");
            }
        }
    }

    public bool IsXfers
    {
        get => _NodeTreeOption.IsXfers;
        set
        {
            SetProperty(ref _NodeTreeOption.IsXfers, value);
            if (!value)
            {
                HideNodeTreeItem("Xfers");
            }
        }
    }

    public bool IsWwise
    {
        get => Version > VersionControl.V1 && _NodeTreeOption.IsWwise;
        set
        {
            SetProperty(ref _NodeTreeOption.IsWwise, value);
            if (!value)
            {
                HideNodeTreeItem("Wwise");
            }
        }
    }

    public bool IsModules
    {
        // Modules needs both the Temple edition and a tweaker. Without a tweaker the setter
        // ignores the value entirely and leaves the stored option unchanged.
        get => Version == VersionControl.Temple && (MainWindowViewModel.Instance?.HasTweaker ?? false) ? _NodeTreeOption.IsModules : false;

        set
        {
            if (MainWindowViewModel.Instance?.HasTweaker ?? false)
            {
                SetProperty(ref _NodeTreeOption.IsModules, value);
                if (!value)
                {
                    HideNodeTreeItem("Modules");
                }
            }
        }
    }

    /// <summary>
    /// InitNodeTrees and LoadNodeTree also read this to drop Modules entries from saved lists when
    /// there is no tweaker.
    /// </summary>
    public bool IsVisibleModules => MainWindowViewModel.Instance?.HasTweaker ?? false;

    /// <summary>
    /// Reads and writes the shared option directly. The setter assumes InitFillNodeTree has already
    /// created every root. It pushes the new size onto each root, then walks each root's
    /// descendants through ChangeFontSize.
    /// </summary>
    public int NodeTreeFontSize
    {
        get => elvezoOptions.Instance.NodeTreeOption.NodeTreeFontSize;
        set
        {
            SetProperty(ref elvezoOptions.Instance.NodeTreeOption.NodeTreeFontSize, value);

            Imports.FontSize = value;
            Groups.FontSize = value;
            UCS.FontSize = value;

            CloudPacks.FontSize = value;
            Stores.FontSize = value;
            FavoriteSearches.FontSize = value;
            RecentSearches.FontSize = value;
            Paths.FontSize = value;
            History.FontSize = value;
            Xfers.FontSize = value;

            Collections.FontSize = value;

            Wwise.FontSize = value;
            Modules.FontSize = value;

            ChangeFontSize(Imports.Children, value);
            ChangeFontSize(Groups.Children, value);
            ChangeFontSize(UCS.Children, value);

            ChangeFontSize(CloudPacks.Children, value);
            ChangeFontSize(Stores.Children, value);
            ChangeFontSize(FavoriteSearches.Children, value);
            ChangeFontSize(RecentSearches.Children, value);
            ChangeFontSize(Paths.Children, value);
            ChangeFontSize(History.Children, value);
            ChangeFontSize(Xfers.Children, value);

            ChangeFontSize(Collections.Children, value);

            ChangeFontSize(Wwise.Children, value);
            ChangeFontSize(Modules.Children, value);
        }
    }

    /// <summary>
    /// Depth-first walk that sets the font size on each item and then on its children. Cloud pack
    /// and store items also have a description line kept four points smaller, so a size of 14 gives
    /// descriptions of 10.
    /// </summary>
    private void ChangeFontSize(IList<IChildItemBase> items, int fontsize)
    {
        foreach (var item in items)
        {
            item.FontSize = fontsize;
            if (item is CloudPackItem cpi)
            {
                cpi.DescFontSize = fontsize - 4;
            }
            else if (item is StoreItem si)
            {
                si.DescFontSize = fontsize - 4;
            }

            if (item.Children != null)
            {
                ChangeFontSize(item.Children, fontsize);
            }
        }
    }

    /// <summary>
    /// Play and record events both go into the same History root, but only recordings can bring the
    /// section into view.
    /// </summary>
    public void AddPlayHistory(SoundViewModel soundItem)
    {
        History.Add(soundItem);
    }

    public void AddRecordHistory(SoundViewModel recordItem)
    {
        History.Add(recordItem);
        // Non-blocking UI update on the UI thread.
        if (elvezoOptions.Instance.NodeTreeOption.AutoShowRecordHistory)
        {
            // When the option is on, History is brought forward by the same path as its toolbar
            // button, then expanded and selected so the new recording is visible.
            Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                ItemButtonClicked(NodeTreePanel.History);
                History.IsExpanded = true;
                History.IsSelected = true;
            });
        }
    }
    public void AddXferHistory(TagModel xferItem)
    {
        Xfers.Add(xferItem);
    }

    /// <summary>
    /// Removes every section whose switch reads false, including sections turned off by the edition
    /// rather than by the user. Callers run this after InitSnapshot, because loading a snapshot
    /// re-adds every section named in the saved list whatever its switch says.
    /// </summary>
    private void InitNodeTreeItemOption()
    {
        if (!IsImports)
        {
            HideNodeTreeItem("Imports");
        }
        if (!IsGroups)
        {
            HideNodeTreeItem("Groups");
        }
        if (!IsCloudPacks)
        {
            HideNodeTreeItem("CloudPacks");
        }
        if (!IsStores)
        {
            HideNodeTreeItem("Stores");
        }
        if (!IsCollection)
        {
            HideNodeTreeItem("Collections");
        }
        if (!IsFavorites)
        {
            HideNodeTreeItem("FavoriteSearches");
        }
        if (!IsRecents)
        {
            HideNodeTreeItem("RecentSearches");
        }
        if (!IsHistory)
        {
            HideNodeTreeItem("History");
        }
        if (!IsPaths)
        {
            HideNodeTreeItem("Paths");
        }
        if (!IsXfers)
        {
            HideNodeTreeItem("Xfers");
        }
        if (!IsWwise)
        {
            HideNodeTreeItem("Wwise");
        }
        if (!IsModules)
        {
            HideNodeTreeItem("Modules");
        }
    }

    public NodeTreeViewModel()
    {
        // Order matters here. InitFillNodeTree creates every root before FillNodeTreeData starts
        // the database reads that fill them and returns the starting top-level list. Those reads
        // are async void, so each returns at its first await, and children keep arriving after the
        // constructor ends.
        InitFillNodeTree();

        CommonTreeViewModel = new CommonTreeDataGridViewModel(FillNodeTreeData(false));
        ItemButtonClick = ReactiveCommand.Create<NodeTreePanel>(ItemButtonClicked);

        NewPanelCommand = ReactiveCommand.Create<string>(OnNewPanel);
        FloatPanelCommand = ReactiveCommand.Create<string>(OnFloatPanel);
        SnapshotNodeTreeCommand = ReactiveCommand.Create<string>(SnapshotNodeTree);
        ResetDefaultCommand = ReactiveCommand.Create(OnResetDefault);
        ShowAllNodesCommand = ReactiveCommand.Create(OnShowAllNodes);
        ExpandAllCommand = ReactiveCommand.Create<string>(OnExpandAll);

        // Instance is published only now, after all commands exist. InitSnapshot then replaces the
        // starting list with the saved live snapshot, and InitNodeTreeItemOption removes the
        // sections that are switched off.
        Instance = this;

        InitSnapshot();
        InitNodeTreeItemOption();
    }

    /// <summary>
    /// The command parameter "1" expands every root; any other value, including null, collapses
    /// them all.
    /// </summary>
    private void OnExpandAll(string args)
    {
        if (args == "1")
        {
            Imports.Expand();
            Groups.Expand();
            UCS.Expand();

            CloudPacks.Expand();
            Stores.Expand();
            FavoriteSearches.Expand();
            RecentSearches.Expand();
            Paths.Expand();
            History.Expand();
            Xfers.Expand();

            Collections.Expand();

            Wwise.Expand();
            Modules.Expand();
        }
        else
        {
            Imports.Collapse();
            Groups.Collapse();
            UCS.Collapse();

            CloudPacks.Collapse();
            Stores.Collapse();
            FavoriteSearches.Collapse();
            RecentSearches.Collapse();
            Paths.Collapse();
            History.Collapse();
            Xfers.Collapse();

            Collections.Collapse();

            Wwise.Collapse();
            Modules.Collapse();
        }

    }

    /// <summary>
    /// Rebuilds Snapshot0 as the default section list and loads it. This resets order, expanded and
    /// pinned state without touching the section switches.
    /// </summary>
    private void OnShowAllNodes()
    {
        DefaultNodeTreeNode();

        LoadNodeTree(-1);
    }

    private void OnResetDefault()
    {
        // Restores the default settings. Two snapshot buttons are shown and every common section
        // is on. Collections is on only in Temple, Stores only when AvailablePSENode allows it,
        // and Wwise and Modules are off. Each switch set to false removes its section through its
        // setter before the default list is rebuilt and loaded.
        SnapshotCountIdx = 2;
        IsCollection = Version == VersionControl.Temple;
        IsGroups = true;
        IsImports = true;
        IsCategories = true;
        IsCloudPacks = true;
        IsStores = AvailablePSENode();
        IsFavorites = true;
        IsRecents = true;
        IsPaths = true;
        IsHistory = true;
        IsXfers = true;
        IsWwise = false;
        IsModules = false;

        DefaultNodeTreeNode();

        LoadNodeTree(-1);
    }

    /// <summary>
    /// Floats the section's panel (opened first when it is not) in a window of its own, as the factory floats tools.
    /// </summary>
    private void OnFloatPanel(string arg)
    {
        // NewPanel registers the panel in NodeTrees when it is missing and only activates it
        // otherwise, so the lookup below finds a panel for any known section name.
        NewPanel(arg, true);
        if (NodeTrees.TryGetValue(arg, out var panel))
            (MainWindowViewModel.Instance?.Factory as elvezoFactory)?.FloatDockable(panel);
    }

    /// <summary>
    /// Creates every root with an empty child list and fills the sections whose data lives in local
    /// options: stores, favorite and recent searches, play history, paths, transfers, the fixed
    /// Wwise list and the tweaker module. The Read methods fill the database-backed sections later.
    /// Every root except UCS gets a handler that mirrors its expanded and pinned state into
    /// Snapshot0, and all roots are registered in NodeTreePairs at the end.
    /// </summary>
    private void InitFillNodeTree()
    {
        UCS = new UCSModel()
        {
            Id = "UCS",
            Title = "UCS",
            Children = new ObservableCollection<IChildItemBase>(),
            FontSize = NodeTreeFontSize,
        };
        Imports = new ImportRoot()
        {
            Id = "Imports",
            Title = "Imports",
            Children = new ObservableCollection<IChildItemBase>(),
            Version = MainWindowViewModel.Instance.Version,
            FontSize = NodeTreeFontSize,
        };
        // The handler copies IsExpanded and IsPinned changes into the matching entry of Snapshot0,
        // so the live snapshot follows what the user does without an explicit save.
        Imports.PropertyChanged += (s, e) =>
        {
            var node = s as IChildItemBase;
            if (e.PropertyName == nameof(node.IsExpanded))
            {
                ChangeDefaultSnapshotIsExpandedProperty(node.Id, node.IsExpanded);
            }
            else if (e.PropertyName == nameof(node.IsPinned))
            {
                ChangeDefaultSnapshotIsPinnedProperty(node.Id, node.IsPinned);
            }
        };

        Groups = new GroupRoot()
        {
            Id = "Groups",
            Title = "Groups",
            Children = new ObservableCollection<IChildItemBase>(),
            Version = MainWindowViewModel.Instance.Version,
            FontSize = NodeTreeFontSize,
        };
        Groups.PropertyChanged += (s, e) =>
        {
            var node = s as IChildItemBase;
            if (e.PropertyName == nameof(node.IsExpanded))
            {
                ChangeDefaultSnapshotIsExpandedProperty(node.Id, node.IsExpanded);
            }
            else if (e.PropertyName == nameof(node.IsPinned))
            {
                ChangeDefaultSnapshotIsPinnedProperty(node.Id, node.IsPinned);
            }
        };

        CloudPacks = new CloudPackRoot()
        {
            Id = "CloudPacks",
            Title = "CloudPacks",
            Children = new ObservableCollection<IChildItemBase>(),
            Version = MainWindowViewModel.Instance.Version,
            FontSize = NodeTreeFontSize,
        };
        CloudPacks.PropertyChanged += (s, e) =>
        {
            var node = s as IChildItemBase;
            if (e.PropertyName == nameof(node.IsExpanded))
            {
                ChangeDefaultSnapshotIsExpandedProperty(node.Id, node.IsExpanded);
            }
            else if (e.PropertyName == nameof(node.IsPinned))
            {
                ChangeDefaultSnapshotIsPinnedProperty(node.Id, node.IsPinned);
            }
        };

        Stores = new StoreRoot()
        {
            Id = "Stores",
            Title = "Stores",
            Children = new ObservableCollection<IChildItemBase>(),
            Version = MainWindowViewModel.Instance.Version,
            FontSize = NodeTreeFontSize,
        };
        Stores.PropertyChanged += (s, e) =>
        {
            var node = s as IChildItemBase;
            if (e.PropertyName == nameof(node.IsExpanded))
            {
                ChangeDefaultSnapshotIsExpandedProperty(node.Id, node.IsExpanded);
            }
            else if (e.PropertyName == nameof(node.IsPinned))
            {
                ChangeDefaultSnapshotIsPinnedProperty(node.Id, node.IsPinned);
            }
        };

        // Both library entries are built here, but only PSELibrary joins Stores now. UpdateVersion
        // adds SESLibrary later, when AvailableSESNode allows it.
        var pseStore = new PSEItem()
        {
            Id = "PSE-999",
            Title = "Pro Sound Effects",
            SKU = "PSE-999",
            Description = "World Class SFX from Award-Winning Artists",
            DownloadPath = "",
            PurchasedDate = "",
            Company = "",
            Model = null,
            IsShowHide = false,
            IsStayingOnSelect = false,
            IsEnabled = true,
            ImgUrl = Path.Combine(Utils.GetAppCPMIconsPath(), "PSE.png"),
            Version = MainWindowViewModel.Instance.Version,
            FontSize = NodeTreeFontSize,
        };

        var sesStore = new SESItem()
        {
            Id = "SES-999",
            Title = "Sound Effects Search",
            SKU = "SES-999",
            Description = "World Class SFX from Award-Winning Artists",
            DownloadPath = "",
            PurchasedDate = "",
            Company = "",
            Model = null,
            IsShowHide = false,
            IsStayingOnSelect = false,
            IsEnabled = true,
            ImgUrl = Path.Combine(Utils.GetAppCPMIconsPath(), "SES.png"),
            Version = MainWindowViewModel.Instance.Version,
            FontSize = NodeTreeFontSize,
        };


        PSELibrary = pseStore;
        SESLibrary = sesStore;
        Stores.Children.Add(PSELibrary);


        FavoriteSearches = new FavoriteSearchRoot()
        {
            Id = "FavoriteSearches",
            Title = "Favorite Searches",
            Children = new ObservableCollection<IChildItemBase>(),
            Version = MainWindowViewModel.Instance.Version,
            FontSize = NodeTreeFontSize,
        };
        FavoriteSearches.PropertyChanged += (s, e) =>
        {
            var node = s as IChildItemBase;
            if (e.PropertyName == nameof(node.IsExpanded))
            {
                ChangeDefaultSnapshotIsExpandedProperty(node.Id, node.IsExpanded);
            }
            else if (e.PropertyName == nameof(node.IsPinned))
            {
                ChangeDefaultSnapshotIsPinnedProperty(node.Id, node.IsPinned);
            }
        };

        // Every stored favorite search is shown, with no cap, and each of its stored search blocks
        // is wrapped in a SearchBlockViewModel.
        if (elvezoOptions.Instance.SearchStoreOption.FavoriteSearchStores is not null)
        {
            foreach (var item in elvezoOptions.Instance.SearchStoreOption.FavoriteSearchStores)
            {
                FavoriteSearches.Children.Add(new FavoriteSearchItem()
                {
                    Title = item.Value,
                    Field = item.Field,
                    Value = item.Value,
                    Model = item,
                    IsStayingOnSelect = false,
                    SearchBlocks = item.SearchBlocks.Select((x, idx) => new SearchBlockViewModel(x)).ToList(),
                    Version = MainWindowViewModel.Instance.Version,
                    FontSize = NodeTreeFontSize,
                });
            }
        }

        RecentSearches = new RecentSearchRoot()
        {
            Id = "RecentSearches",
            Title = "Recent Searches",
            Children = new ObservableCollection<IChildItemBase>(),
            Version = MainWindowViewModel.Instance.Version,
            FontSize = NodeTreeFontSize,
        };
        RecentSearches.PropertyChanged += (s, e) =>
        {
            var node = s as IChildItemBase;
            if (e.PropertyName == nameof(node.IsExpanded))
            {
                ChangeDefaultSnapshotIsExpandedProperty(node.Id, node.IsExpanded);
            }
            else if (e.PropertyName == nameof(node.IsPinned))
            {
                ChangeDefaultSnapshotIsPinnedProperty(node.Id, node.IsPinned);
            }
        };

        if (elvezoOptions.Instance.SearchStoreOption.RecentSearchStores is not null)
        {
            // The cap on shown recents is parsed from a string option. The counter is decremented
            // before each add, and the loop stops once it reaches zero. So a cap of 3 shows at
            // most three items, and at least one item is shown whenever the store is non-empty.
            var max = int.Parse(elvezoOptions.Instance.NodeTreeOption.MaxShownRSearches);
            foreach (var item in elvezoOptions.Instance.SearchStoreOption.RecentSearchStores)
            {
                max--;
                RecentSearches.Children.Add(new RecentSearchItem()
                {
                    Title = item.Value,
                    Field = item.Field,
                    Value = item.Value,
                    Model = item,
                    IsStayingOnSelect = false,
                    SearchBlocks = item.SearchBlocks.Select((x, idx) => new SearchBlockViewModel(x)).ToList(),
                    Version = MainWindowViewModel.Instance.Version,
                    FontSize = NodeTreeFontSize,
                });
                if (max <= 0)
                {
                    break;
                }
            }
        }

        History = new HistoryRoot()
        {
            Id = "History",
            Title = "Play History",
            Children = new ObservableCollection<IChildItemBase>(),
            Version = MainWindowViewModel.Instance.Version,
            FontSize = NodeTreeFontSize,
        };
        History.PropertyChanged += (s, e) =>
        {
            var node = s as IChildItemBase;
            if (e.PropertyName == nameof(node.IsExpanded))
            {
                ChangeDefaultSnapshotIsExpandedProperty(node.Id, node.IsExpanded);
            }
            else if (e.PropertyName == nameof(node.IsPinned))
            {
                ChangeDefaultSnapshotIsPinnedProperty(node.Id, node.IsPinned);
            }
        };

        if (elvezoOptions.Instance.HistoryStoreOption.PlayHistoryStores is not null)
        {
            // Same cap pattern as recents, except that entries skipped below still use up a slot,
            // because the counter drops before the skip. With a cap of 2, if the first entry is
            // skipped and the second added, the loop stops with one item shown.
            var max = int.Parse(elvezoOptions.Instance.NodeTreeOption.MaxShownPlayHistory);
            foreach (SoundViewModel item in elvezoOptions.Instance.HistoryStoreOption.PlayHistoryStores)
            {
                max--;
                // get title
                string fullpath;
                // A remote sound gets its path by plain concatenation of folder and filename. A
                // local one uses Path.Combine and keeps any path it already has.
                if (item.folder.StartsWith("http"))
                {
                    item.path = item.folder + item.filename;
                    fullpath = item.path;
                }
                else
                {
                    fullpath = Path.Combine(item.folder, item.filename);
                    if (string.IsNullOrEmpty(item.path))
                    {
                        item.path = fullpath;
                    }
                }

                // skip missing PERF files
                if (item.filename.Contains("PERF-") && !IsCloudSound(item) && !File.Exists(fullpath))
                {
                    // A PERF entry that is not a cloud sound and whose file no longer exists is
                    // left out of the list. Cloud PERF sounds are kept, since they have no local
                    // file to check.
                    Utils.DeepLogWrite($"Skipping missing PERF file: {fullpath}");
                    continue;
                }

                var isCloud = IsCloudSound(item);
                if (isCloud)
                {
                    // A cloud sound has its real path refreshed for the current user before its
                    // history item is built.
                    item.UpdateRealPath(false, "", MainWindowViewModel.Instance.strUserID, false, false);
                }

                History.Children.Add(new HistoryItem()
                {
                    Title = item.filename,
                    Sound = item,
                    ToolTip = item.path,
                    IsPerfFile = item.filename.Contains("PERF-"),
                    IsCloudFile = isCloud,
                    Version = MainWindowViewModel.Instance.Version,
                    FontSize = NodeTreeFontSize,
                });
                if (max <= 0)
                {
                    break;
                }
            }
        }

        Paths = new PathRoot()
        {
            Id = "Paths",
            Title = "Paths",
            Children = new ObservableCollection<IChildItemBase>(),
            Version = MainWindowViewModel.Instance.Version,
            FontSize = NodeTreeFontSize,
        };
        Paths.PropertyChanged += (s, e) =>
        {
            var node = s as IChildItemBase;
            if (e.PropertyName == nameof(node.IsExpanded))
            {
                ChangeDefaultSnapshotIsExpandedProperty(node.Id, node.IsExpanded);
            }
            else if (e.PropertyName == nameof(node.IsPinned))
            {
                ChangeDefaultSnapshotIsPinnedProperty(node.Id, node.IsPinned);
            }
        };
        // Fills Paths right after its root exists, since ReadTransferPaths adds straight into
        // Paths.Children.
        ReadTransferPaths();

        Xfers = new XferRoot()
        {
            Id = "Xfers",
            Title = "Xfers",
            Children = new ObservableCollection<IChildItemBase>(),
            Version = MainWindowViewModel.Instance.Version,
            FontSize = NodeTreeFontSize,
        };
        Xfers.PropertyChanged += (s, e) =>
        {
            var node = s as IChildItemBase;
            if (e.PropertyName == nameof(node.IsExpanded))
            {
                ChangeDefaultSnapshotIsExpandedProperty(node.Id, node.IsExpanded);
            }
            else if (e.PropertyName == nameof(node.IsPinned))
            {
                ChangeDefaultSnapshotIsPinnedProperty(node.Id, node.IsPinned);
            }
        };

        if (elvezoOptions.Instance.XferStoreOption.XferStores is not null)
        {
            // Same counter cap as recents, read from MaxShownXfers.
            var max = int.Parse(elvezoOptions.Instance.NodeTreeOption.MaxShownXfers);
            foreach (TagModel item in elvezoOptions.Instance.XferStoreOption.XferStores)
            {
                max--;
                // A transfer with an output file shows that file's name, puts the source and
                // output on two tooltip lines, and offers the play-target button. A transfer
                // without one shows the source name and no button.
                if (item.outputFilename is not null)
                {
                    Xfers.Children.Add(new XferItem()
                    {
                        Title = Path.GetFileNameWithoutExtension(item.outputFilename),
                        tagModel = item,
                        ToolTip = item.sFullPath + "\r\n" + item.outputFilename,
                        Version = MainWindowViewModel.Instance.Version,
                        ShowPlayTargetButton = true,
                        FontSize = NodeTreeFontSize,
                    });
                }
                else
                {
                    Xfers.Children.Add(new XferItem()
                    {
                        Title = Path.GetFileNameWithoutExtension(item.sFullPath),
                        tagModel = item,
                        ToolTip = item.sFullPath,
                        Version = MainWindowViewModel.Instance.Version,
                        ShowPlayTargetButton = false,
                        FontSize = NodeTreeFontSize,
                    });
                }

                if (max <= 0)
                {
                    break;
                }
            }
        }

        // The Wwise section holds a fixed list of ten items built here. Nothing in this class adds
        // items to it or removes them.
        Wwise = new WwiseRoot()
        {
            Id = "Wwise",
            Title = "Wwise",
            Children = new ObservableCollection<IChildItemBase>()
            {
                new WwiseItem()
                {
                    Title = "Green 01"
                },
                new WwiseItem()
                {
                    Title = "Green 02"
                },
                new WwiseItem()
                {
                    Title = "Green 03"
                },
                new WwiseItem()
                {
                    Title = "Green 04"
                },
                new WwiseItem()
                {
                    Title = "Green 06"
                },
                new WwiseItem()
                {
                    Title = "Purple 01"
                },
                new WwiseItem()
                {
                    Title = "Purple 02"
                },
                new WwiseItem()
                {
                    Title = "Purple 03"
                },
                new WwiseItem()
                {
                    Title = "Purple 04"
                },
                new WwiseItem()
                {
                    Title = "Purple 05"
                }
            },
            Version = MainWindowViewModel.Instance.Version,
            FontSize = NodeTreeFontSize,
        };
        Wwise.PropertyChanged += (s, e) =>
        {
            var node = s as IChildItemBase;
            if (e.PropertyName == nameof(node.IsExpanded))
            {
                ChangeDefaultSnapshotIsExpandedProperty(node.Id, node.IsExpanded);
            }
            else if (e.PropertyName == nameof(node.IsPinned))
            {
                ChangeDefaultSnapshotIsPinnedProperty(node.Id, node.IsPinned);
            }
        };


        var tweaker = new TweakerRoot()
        {
            Title = "TWEAKER",
            FontSize = NodeTreeFontSize,
        };
        // Eight slots, indexed 0 to 7 but titled from 1, so index 0 becomes "Slot 1". A slot takes
        // its colour from the matching SamplerService slot when one exists.
        for (int i = 0; i < 8; i++)
        {
            var slot = new TweakerSlotItem()
            {
                SlotIndex = i,
                Title = $"Slot {i + 1}",
                FontSize = NodeTreeFontSize,
            };
            slot.InitializeSlot();


            // Check if slot already has a color from SamplerService
            var samplerSlot = SamplerService.Instance.GetSlot(i);
            if (samplerSlot != null)
            {
                slot.SlotColor = samplerSlot.SlotColor;
            }

            // The lambda captures this iteration's slot variable, so each slot's click calls
            // OnTweakerSlotClicked with that slot.
            slot.OnDoClickedCallBack = () => OnTweakerSlotClicked(slot);


            tweaker.Children.Add(slot);
        }

        var keyboard = new TweakerKeyboardItem()
        {
            Title = "Keyboard",
            FontSize = NodeTreeFontSize,
        };
        // The keyboard entry comes after the slots, giving the tweaker nine children.
        // GetTweakerSlot filters by type, so the keyboard is never returned as a slot.
        tweaker.Children.Add(keyboard);

        Modules = new ModuleRoot()
        {
            Id = "Modules",
            Title = "Modules",
            Children =
                [
                    tweaker
                ],
            Version = MainWindowViewModel.Instance.Version,
            FontSize = NodeTreeFontSize,
        };

        Modules.PropertyChanged += (s, e) =>
        {
            var node = s as IChildItemBase;
            if (e.PropertyName == nameof(node.IsExpanded))
            {
                ChangeDefaultSnapshotIsExpandedProperty(node.Id, node.IsExpanded);
            }
            else if (e.PropertyName == nameof(node.IsPinned))
            {
                ChangeDefaultSnapshotIsPinnedProperty(node.Id, node.IsPinned);
            }
        };

        Collections = new CollectionModel()
        {
            Id = "Collections",
            Title = "Collections",
            Children = new ObservableCollection<IChildItemBase>(),
            Version = MainWindowViewModel.Instance.Version,
            FontSize = NodeTreeFontSize,
        };
        Collections.PropertyChanged += (s, e) =>
        {
            var node = s as IChildItemBase;
            if (e.PropertyName == nameof(node.IsExpanded))
            {
                ChangeDefaultSnapshotIsExpandedProperty(node.Id, node.IsExpanded);
            }
            else if (e.PropertyName == nameof(node.IsPinned))
            {
                ChangeDefaultSnapshotIsPinnedProperty(node.Id, node.IsPinned);
            }
        };


        // Cleared first because Dictionary.Add throws on a repeated key. The keys must match the
        // root Ids set above, since the snapshot code looks roots up by their saved Id.
        NodeTreePairs.Clear();
        NodeTreePairs.Add("Imports", Imports);
        NodeTreePairs.Add("Groups", Groups);
        NodeTreePairs.Add("CloudPacks", CloudPacks);
        NodeTreePairs.Add("Stores", Stores);
        NodeTreePairs.Add("UCS", UCS);
        NodeTreePairs.Add("FavoriteSearches", FavoriteSearches);
        NodeTreePairs.Add("RecentSearches", RecentSearches);
        NodeTreePairs.Add("History", History);
        NodeTreePairs.Add("Paths", Paths);
        NodeTreePairs.Add("Xfers", Xfers);
        NodeTreePairs.Add("Wwise", Wwise);
        NodeTreePairs.Add("Modules", Modules);
        NodeTreePairs.Add("Collections", Collections);
    }

    /// <summary>
    /// Restarts the database reads into the existing roots (the returned list is not used here),
    /// lets the search bar drop its blocks for the reload, and reapplies the live snapshot. The
    /// reads are async, so InitSnapshot runs while children may still be arriving.
    /// </summary>
    public void ReloadNodeTree(bool isNew = false)
    {
        FillNodeTreeData(isNew);
        SearchBarViewModel.Instance.RemoveBlockWhenDBIsReloaded();
        InitSnapshot();
    }

    /// <summary>
    /// Snapshot button handler. The parameter is the zero-based slot as text. Holding Ctrl, or Cmd
    /// on macOS, saves the current tree into that slot; otherwise the slot is loaded. For example,
    /// "2" becomes slot 2, which the user sees as Snapshot 3.
    /// </summary>
    private void SnapshotNodeTree(string n)
    {
        Utils.DeepLogWrite("---------- Snapshot NodeTree Start ----------");
        if (Utils.IsCtrlOrCMDKeyDown())
        {
            Utils.DeepLogWrite("Saving Snapshot " + n + "...");
            SaveNodeTree(Convert.ToInt32(n));
        }
        else
        {
            Utils.DeepLogWrite("Loading Snapshot " + n + "...");
            LoadNodeTree(Convert.ToInt32(n));
        }

        Utils.DeepLogWrite("---------- Snapshot NodeTree End ----------");
    }

    private void SaveNodeTree(int n)
    {
        SaveSnapshot(n);
        // The mark uses the one-based label, so slot 0 reports "Snapshot 1 Stored".
        Utils.SetMark($"Snapshot {n + 1} Stored", true);
    }

    /// <summary>
    /// Captures each top-level item of the shared tree, in display order, as a name with its
    /// expanded and pinned state. Slots 0 to 5 map to Snapshot1 to Snapshot6. Any other value, such
    /// as the -1 used by ItemButtonClicked, writes Snapshot0, the live list. The options are then
    /// saved, and a failure is logged rather than thrown.
    /// </summary>
    private void SaveSnapshot(int n)
    {
        try
        {
            Utils.DeepLogWrite($"Saving Snapshot {n}... 01");
            // Select is lazy. The logging loop and the list constructor below each enumerate it,
            // so the stored list holds its own fresh SnapshotOption objects.
            var list = CommonTreeViewModel.Items.Select(x => new SnapshotOption()
            {
                Name = x.Id,
                IsExpanded = x.IsExpanded,
                IsPinned = x.IsPinned
            });
            Utils.DeepLogWrite($"Saving Snapshot {n}... 02");
            foreach (var v in list)
            {
                Utils.DeepLogWrite($"Saving Snapshot {n}... {v.Name}");
            }
            Utils.DeepLogWrite($"Saving Snapshot {n}... 03");
            switch (n)
            {
                case 0:
                    elvezoOptions.Instance.NodeTreeSnapshotOption.Snapshot1 = new (list);
                    break;
                case 1:
                    elvezoOptions.Instance.NodeTreeSnapshotOption.Snapshot2 = new (list);
                    break;
                case 2:
                    elvezoOptions.Instance.NodeTreeSnapshotOption.Snapshot3 = new (list);
                    break;
                case 3:
                    elvezoOptions.Instance.NodeTreeSnapshotOption.Snapshot4 = new (list);
                    break;
                case 4:
                    elvezoOptions.Instance.NodeTreeSnapshotOption.Snapshot5 = new (list);
                    break;
                case 5:
                    elvezoOptions.Instance.NodeTreeSnapshotOption.Snapshot6 = new (list);
                    break;
                default:
                    elvezoOptions.Instance.NodeTreeSnapshotOption.Snapshot0 = new (list);
                    break;
            }
            Utils.DeepLogWrite($"Saving Snapshot {n}... 04");

            elvezoOptions.Instance.SaveNodeTreeSnapshotOption();
        }
        catch (Exception e)
        {
            Utils.DeepLogWrite($"Saving Snapshot {n}... \n{e.Message}\n{e.StackTrace}");
        }
        Utils.DeepLogWrite($"Saving Snapshot {n}... Done");
    }

    private void InitSnapshot()
    {
        // Loads the live snapshot Snapshot0. LoadNodeTree builds the default list first when
        // Snapshot0 is empty.
        LoadNodeTree(-1);
    }

    /// <summary>
    /// Rebuilds the separate section panels from the saved panel list. It applies the same edition
    /// and tweaker filters as LoadNodeTree, so sections the edition lacks never get a panel, and
    /// only the panel named by selectedNodeTree is activated when created. Then an empty name or
    /// "NodeTree" brings the main tree forward, another open non-UCS name brings its panel forward,
    /// and "UCS" activates the UCS node only when the UCS panel option is on.
    /// </summary>
    public void InitNodeTrees(string selectedNodeTree)
    {
        // Cleared before the null check, so with no snapshot options the method leaves no panels
        // registered.
        NodeTrees.Clear();
        if (elvezoOptions.Instance.NodeTreeSnapshotOption is null)
        {
            return;
        }

        var nsOption = elvezoOptions.Instance.NodeTreeSnapshotOption;
        if (nsOption.NodeTrees is not null)
        {
            foreach (var item in nsOption.NodeTrees)
            {
                if (Version != VersionControl.Temple && item.Name == "Collections")
                {
                    continue;
                }

                if (Version <= VersionControl.V1 && item.Name == "Groups")
                {
                    continue;
                }

                if (Version <= VersionControl.V1 && item.Name == "FavoriteSearches")
                {
                    continue;
                }

                if (Version <= VersionControl.V1 && item.Name == "Modules")
                {
                    continue;
                }

                if (Version <= VersionControl.V1 && item.Name == "Wwise")
                {
                    continue;
                }

                if (!IsVisibleModules && item.Name == "Modules")
                {
                    continue;
                }

                NewPanel(item.Name, selectedNodeTree == (string)item.Name);
            }
        }

        if (selectedNodeTree == "" || selectedNodeTree == "NodeTree")
        {
            elvezoFactory.Instance.ShowNodeTreeItem(this);
        }
        else if (selectedNodeTree != "UCS" && NodeTrees.ContainsKey(selectedNodeTree))
        {
            elvezoFactory.Instance.ShowNodeTreeItem(NodeTrees[selectedNodeTree]);
        }

        if (selectedNodeTree == "UCS" && elvezoOptions.Instance.NodeTreeOption.IsUCSPanel)
        {
            elvezoFactory.Instance.ActivateUCSNode();
        }
    }

    /// <summary>
    /// Builds the default section order and stores it as Snapshot0 before filling it. Because the
    /// same list object is stored, the entries added below also appear in Snapshot0. Every entry
    /// starts collapsed and unpinned. Groups and FavoriteSearches need an edition above V1, Stores
    /// needs one above V0 plus AvailablePSENode, and Collections needs Temple. UCS, Wwise and
    /// Modules are never in the default.
    /// </summary>
    private List<SnapshotOption> DefaultNodeTreeNode()
    {
        var list = new List<SnapshotOption>();
        elvezoOptions.Instance.NodeTreeSnapshotOption.Snapshot0 = list;
        list.Add(new SnapshotOption() { Name = "Imports", IsExpanded = false, IsPinned = false });
        if (MainWindowViewModel.Instance.Version > VersionControl.V1)
        {
            list.Add(new SnapshotOption() { Name = "Groups", IsExpanded = false, IsPinned = false });
        }

        list.Add(new SnapshotOption() { Name = "CloudPacks", IsExpanded = false, IsPinned = false });
        if (MainWindowViewModel.Instance.Version > VersionControl.V0 && AvailablePSENode())
        {
            list.Add(new SnapshotOption() { Name = "Stores", IsExpanded = false, IsPinned = false });
        }

        if (MainWindowViewModel.Instance.Version == VersionControl.Temple)
        {
            list.Add(new SnapshotOption() { Name = "Collections", IsExpanded = false, IsPinned = false });
        }

        if (MainWindowViewModel.Instance.Version > VersionControl.V1)
        {
            list.Add(new SnapshotOption() { Name = "FavoriteSearches", IsExpanded = false, IsPinned = false });
        }

        list.Add(new SnapshotOption() { Name = "RecentSearches", IsExpanded = false, IsPinned = false });
        list.Add(new SnapshotOption() { Name = "History", IsExpanded = false, IsPinned = false });
        list.Add(new SnapshotOption() { Name = "Paths", IsExpanded = false, IsPinned = false });
        list.Add(new SnapshotOption() { Name = "Xfers", IsExpanded = false, IsPinned = false });

        return list;
    }
    /// <summary>
    /// n is -1 for the live snapshot or 0 to 5 for a numbered slot. The live list is read first and
    /// replaced by the default when empty, and a numbered slot then overrides it. An empty numbered
    /// slot shows a hint and returns before the tree is touched, keeping the current layout.
    /// Otherwise the tree is cleared, and each known root is re-added in saved order with its saved
    /// state, skipping sections the edition or tweaker state rules out.
    /// </summary>
    private void LoadNodeTree(int n)
    {
        try
        {
            Utils.DeepLogWrite($"Loading Snapshot {n}... 01");
            var list = elvezoOptions.Instance.NodeTreeSnapshotOption.Snapshot0;
            if (list == null || list.Count == 0)
            {
                Utils.DeepLogWrite($"Loading Snapshot {n}... 02");
                list = DefaultNodeTreeNode();
            }

            Utils.DeepLogWrite($"Loading Snapshot {n}... 03");

            switch (n)
            {
                case 0:
                    list = elvezoOptions.Instance.NodeTreeSnapshotOption.Snapshot1;
                    break;
                case 1:
                    list = elvezoOptions.Instance.NodeTreeSnapshotOption.Snapshot2;
                    break;
                case 2:
                    list = elvezoOptions.Instance.NodeTreeSnapshotOption.Snapshot3;
                    break;
                case 3:
                    list = elvezoOptions.Instance.NodeTreeSnapshotOption.Snapshot4;
                    break;
                case 4:
                    list = elvezoOptions.Instance.NodeTreeSnapshotOption.Snapshot5;
                    break;
                case 5:
                    list = elvezoOptions.Instance.NodeTreeSnapshotOption.Snapshot6;
                    break;
                default:
                    break;
            }
            Utils.DeepLogWrite($"Loading Snapshot {n}... 04");

            if (n >= 0)
            {
                // Only a numbered slot can be empty at this point. The live path always has at
                // least the default list, which is never empty.
                if (list == null || list.Count == 0)
                {
                    var CTRL = "'CTRL'";
                    if (Utils.IsMacOS())
                    {
                        CTRL = "'CMD'";
                    }
                    Utils.ShowInfoMessage(LogEventType.Information,
                                          $"NodeTree Snaphot {n + 1} is Currently Empty:",
                                          $"Hold {CTRL} while clicking the snapshot to store current NodeTree state.");
                    return;
                }
            }

            Utils.DeepLogWrite($"Loading Snapshot {n}... 05");
            CommonTreeViewModel.Clear();
            foreach (var item in list)
            {
                Utils.DeepLogWrite($"Loading Snapshot {n}... {item.Name}");
                if (Version != VersionControl.Temple && item.Name == "Collections")
                    continue;
                if (Version <= VersionControl.V1 && item.Name == "Groups")
                    continue;
                if (Version <= VersionControl.V1 && item.Name == "FavoriteSearches")
                    continue;
                if (Version <= VersionControl.V1 && item.Name == "Modules")
                    continue;
                if (Version <= VersionControl.V1 && item.Name == "Wwise")
                    continue;
                if (!IsVisibleModules && item.Name == "Modules")
                    continue;
                // A name with no matching root is skipped silently, so the rest of the list still
                // loads.
                if (NodeTreePairs.ContainsKey(item.Name))
                {
                    NodeTreePairs[item.Name].IsExpanded = item.IsExpanded;
                    NodeTreePairs[item.Name].IsPinned = item.IsPinned;
                    CommonTreeViewModel.Add(NodeTreePairs[item.Name]);
                }
            }
            Utils.DeepLogWrite($"Loading Snapshot {n}... 06");

            if (n >= 0)
            {
                // After a numbered recall, Snapshot0 is set to that same list object. Later expand
                // and pin changes mirrored into Snapshot0 therefore also show in the recalled
                // slot's list in memory.
                elvezoOptions.Instance.NodeTreeSnapshotOption.Snapshot0 = list;
            }
            // Skipped for n = -1. Slot 2, for example, reports "Snapshot 3 Recalled".
            if (n + 1 != 0)
            {
                Utils.SetMark($"Snapshot {n + 1} Recalled", true);
            }
        }
        catch (Exception e)
        {
            Utils.DeepLogWrite($"Loading Snapshot {n}... \n{e.Message}\n{e.StackTrace}");
        }
        Utils.DeepLogWrite($"Loading Snapshot {n}... Done");
    }

    /// <summary>
    /// Only forgets the panel by name and removes nothing from the dock. A later NewPanel for this
    /// name creates a fresh panel.
    /// </summary>
    public void RemoveNodeTree(string arg)
    {
        if (NodeTrees.ContainsKey(arg))
        {
            NodeTrees.Remove(arg);
        }
    }

    /// <summary>
    /// Opens a section as its own dock panel. A name already in NodeTrees is only activated. UCS
    /// uses the shared UCSTreeViewModel and is always activated when added. Any other name gets a
    /// new panel from CreateItemViewModel, activated only when isSelected, and the section is added
    /// once to the saved panel list so InitNodeTrees reopens it next time.
    /// </summary>
    private void NewPanel(string arg, bool isSelected)
    {
        if (NodeTrees.ContainsKey(arg))
        {
            ActivateSubView(NodeTrees[arg]);
            return;
        }

        if (arg == "UCS")
        {
            AddSubView(UCSTreeViewModel.Instance, true);
            NodeTrees.Add(arg, UCSTreeViewModel.Instance);
            if (isSelected)
            {
                ActivateSubView(UCSTreeViewModel.Instance);
            }

            return;
        }
        Tool vm = CreateItemViewModel(arg);
        NodeTrees.Add(arg, vm);
        AddSubView(vm, isSelected);

        // add to default nodetree snapshot option
        if (elvezoOptions.Instance.NodeTreeSnapshotOption.NodeTrees is null)
        {
            elvezoOptions.Instance.NodeTreeSnapshotOption.NodeTrees = new List<SnapshotOption>();
        }
        // The saved entry copies the root's current expanded and pinned state. An existing entry
        // with the same Id is left unchanged.
        var node = GetItem(arg);
        if (elvezoOptions.Instance.NodeTreeSnapshotOption.NodeTrees.Where(x => x.Name == node.Id).FirstOrDefault() is null)
        {
            elvezoOptions.Instance.NodeTreeSnapshotOption.NodeTrees.Add(new SnapshotOption()
            {
                Name = node.Id,
                IsExpanded = node.IsExpanded,
                IsPinned = node.IsPinned
            });
        }
    }

    private void OnNewPanel(string arg)
    {
        NewPanel(arg, true);
    }

    /// <summary>
    /// The panel enum's name is the section key. If the section is open as its own panel, that
    /// panel is brought forward and the shared tree is left alone. Otherwise a plain click shows
    /// this section alone beside any pinned ones, while a Ctrl or Cmd click adds it next to what is
    /// already shown.
    /// </summary>
    public void ItemButtonClicked(NodeTreePanel panel)
    {
        string arg = panel.ToString();
        if (NodeTrees.ContainsKey(arg))
        {
            ActivateSubView(NodeTrees[arg]);
            return;
        }

        if (NodeTreePairs.ContainsKey(arg))
        {
            if (!Utils.IsCtrlOrCMDKeyDown())
            {
                // Marks every root hidden and drops unpinned roots from the tree, then shows the
                // clicked root again. Pinned roots stay listed.
                SetVisibleAllItem(false);
                CommonTreeViewModel.ClearUnpinnedItems();
                NodeTreePairs[arg].IsVisible = true;
                if (!CommonTreeViewModel.Exists(NodeTreePairs[arg]))
                {
                    CommonTreeViewModel.Add(NodeTreePairs[arg]);
                }
            }
            else
            {
                if (!CommonTreeViewModel.Exists(NodeTreePairs[arg]))
                {
                    CommonTreeViewModel.Add(NodeTreePairs[arg]);
                }
            }

            // -1 writes the live snapshot Snapshot0, so InitSnapshot restores this layout next
            // time.
            SaveSnapshot(-1);
        }
    }

    /// <summary>
    /// Builds a panel view model that wraps one root in its own CommonTreeDataGridViewModel, with
    /// the section name as Id. Every panel can close, and can float only above V1. Only the Recents
    /// panel gets an option menu. An unknown name yields a bare Tool with no content.
    /// </summary>
    private Tool CreateItemViewModel(string arg)
    {
        bool isDocking = MainWindowViewModel.Instance.Version <= VersionControl.V1;

        switch (arg)
        {
            case "Imports":
                {
                    var item = new CommonTreeDataGridViewModel([Imports]);
                    item.Id = "Imports";
                    item.Title = "Imports";
                    item.CanClose = true;
                    item.CanFloat = !isDocking;

                    return item;
                }
            case "Groups":
                {
                    var item = new CommonTreeDataGridViewModel([Groups]);
                    item.Id = "Groups";
                    item.Title = "Groups";
                    item.CanClose = true;
                    item.CanFloat = !isDocking;

                    return item;
                }
            case "CloudPacks":
                {
                    var item = new CommonTreeDataGridViewModel([CloudPacks]);
                    item.Id = "CloudPacks";
                    item.Title = "CloudPacks";
                    item.CanClose = true;
                    item.CanFloat = !isDocking;

                    return item;
                }
            case "Stores":
                {
                    var item = new CommonTreeDataGridViewModel([Stores]);
                    item.Id = "Stores";
                    item.Title = "Stores";
                    item.CanClose = true;
                    item.CanFloat = !isDocking;

                    return item;
                }
            case "FavoriteSearches":
                {
                    var item = new CommonTreeDataGridViewModel([FavoriteSearches]);
                    item.Id = "FavoriteSearches";
                    item.Title = "Favorites";
                    item.CanClose = true;
                    item.CanFloat = !isDocking;

                    return item;
                }
            case "RecentSearches":
                {
                    var item = new CommonTreeDataGridViewModel([RecentSearches]);
                    item.Id = "RecentSearches";
                    item.Title = "Recents";
                    item.CanClose = true;
                    item.CanFloat = !isDocking;
                    item.OptionMenuItems = new ObservableCollection<BHMenuItemBase>(
                        NodeTreeOptionMenuItemProvider.GetRecentSearchesOptionMenuItems());

                    return item;
                }
            case "History":
                {
                    var item = new CommonTreeDataGridViewModel([History]);
                    item.Id = "History";
                    item.Title = "History";
                    item.CanClose = true;
                    item.CanFloat = !isDocking;

                    return item;
                }
            case "Paths":
                {
                    var item = new CommonTreeDataGridViewModel([Paths]);
                    item.Id = "Paths";
                    item.Title = "Paths";
                    item.CanClose = true;
                    item.CanFloat = !isDocking;

                    return item;
                }
            case "Collections":
                {
                    var item = new CommonTreeDataGridViewModel([Collections]);
                    item.Id = "Collections";
                    item.Title = "Collections";
                    item.CanClose = true;
                    item.CanFloat = !isDocking;

                    return item;
                }
            case "Xfers":
                {
                    var item = new CommonTreeDataGridViewModel([Xfers]);
                    item.Id = "Xfers";
                    item.Title = "Xfers";
                    item.CanClose = true;
                    item.CanFloat = !isDocking;

                    return item;
                }
            case "Wwise":
                {
                    var item = new CommonTreeDataGridViewModel([Wwise]);
                    item.Id = "Wwise";
                    item.Title = "Wwise";
                    item.CanClose = true;
                    item.CanFloat = !isDocking;

                    return item;
                }
            case "Modules":
                {
                    var item = new CommonTreeDataGridViewModel([Modules]);
                    item.Id = "Modules";
                    item.Title = "Modules";
                    item.CanClose = true;
                    item.CanFloat = !isDocking;

                    return item;
                }
            default:
                break;
        }

        return new Tool();
    }

    /// <summary>
    /// Maps a section name to its root. UCS and unknown names return null.
    /// </summary>
    private IChildItemBase GetItem(string arg)
    {
        switch (arg)
        {
            case "Imports":
                {
                    return Imports;
                }
            case "Groups":
                {
                    return Groups;
                }
            case "CloudPacks":
                {
                    return CloudPacks;
                }
            case "Stores":
                {
                    return Stores;
                }
            case "FavoriteSearches":
                {
                    return FavoriteSearches;
                }
            case "RecentSearches":
                {
                    return RecentSearches;
                }
            case "History":
                {
                    return History;
                }
            case "Paths":
                {
                    return Paths;
                }
            case "Collections":
                {
                    return Collections;
                }
            case "Xfers":
                {
                    return Xfers;
                }
            case "Wwise":
                {
                    return Wwise;
                }
            case "Modules":
                {
                    return Modules;
                }
        }
        return null;
    }

    /// <summary>
    /// Sets the dock abilities from the edition: floating above V1, drag and drop above V2. The
    /// panel is added to the node-tree dock only when the factory and that dock exist; otherwise
    /// nothing is added. When activable, the panel is also made active and focused.
    /// </summary>
    private void AddSubView(Tool viewModel, bool isActivable = true)
    {
        viewModel.CanFloat = Version > VersionControl.V1;
        viewModel.CanDrag = Version > VersionControl.V2;
        viewModel.CanDrop = Version > VersionControl.V2;
        var factory = MainWindowViewModel.Instance?.Factory as elvezoFactory;
        var dock = factory?.NodeTreeDock;
        if (dock is not null && viewModel is not null)
        {
            viewModel.IsVisible = false;
            factory?.AddDockable(dock, viewModel);
            if (isActivable)
            {
                factory?.SetActiveDockable(viewModel);
                factory?.SetFocusedDockable(dock, viewModel);
            }
        }
    }

    /// <summary>
    /// Brings a panel forward in the node-tree dock, then checks every floating host window. Any
    /// window whose root dock holds a dockable with the same Id is shown and activated, so a
    /// floated panel comes to the front too.
    /// </summary>
    private void ActivateSubView(Tool viewModel)
    {
        var factory = MainWindowViewModel.Instance?.Factory as elvezoFactory;
        var dock = factory?.NodeTreeDock;
        if (dock is not null && viewModel is not null)
        {
            factory?.SetActiveDockable(viewModel);
            factory?.SetFocusedDockable(dock, viewModel);
        }

        foreach (var hostWindow in elvezoFactory.Instance.HostWindows)
        {
            // The host windows are the Dock windows (Avalonia Windows) that float panels.
            if (hostWindow is not Avalonia.Controls.Window item)
                continue;
            var rootDock = item.DataContext as RootDock;
            if (rootDock is not null)
            {
                var dockable = elvezoFactory.Instance.FindDockable(rootDock, (x) => x.Id == viewModel.Id);
                if (dockable is not null)
                {
                    item.Show();
                    item.Activate();
                }
            }
        }
    }


    /// <summary>
    /// Marks the root hidden and removes it from the shared tree; unknown names are ignored. The
    /// null-conditional call lets this run before CommonTreeViewModel exists.
    /// </summary>
    public void HideNodeTreeItem(string arg)
    {
        if (NodeTreePairs.ContainsKey(arg))
        {
            NodeTreePairs[arg].IsVisible = false;
            CommonTreeViewModel?.Remove(NodeTreePairs[arg]);
        }
    }

    private void SetVisibleAllItem(bool isVisible)
    {
        foreach (string key in NodeTreePairs.Keys)
        {
            NodeTreePairs[key].IsVisible = isVisible;
        }
    }

    /// <summary>
    /// Keeps the live snapshot in step with a root's expanded state. It does nothing when there is
    /// no live list yet. Otherwise it updates the first entry with that name and ignores names that
    /// are not in the list.
    /// </summary>
    private void ChangeDefaultSnapshotIsExpandedProperty(string name, bool isExpanded)
    {
        var option = elvezoOptions.Instance.NodeTreeSnapshotOption;
        if (option is null || option.Snapshot0 is null || option.Snapshot0.Count == 0)
        {
            return;
        }

        var item = option.Snapshot0.Where(x => x.Name == name).FirstOrDefault();
        if (item is not null)
        {
            item.IsExpanded = isExpanded;
        }
    }

    /// <summary>
    /// Same as the expanded variant, but for the pinned state.
    /// </summary>
    private void ChangeDefaultSnapshotIsPinnedProperty(string name, bool isPinned)
    {
        var option = elvezoOptions.Instance.NodeTreeSnapshotOption;
        if (option is null || option.Snapshot0 is null || option.Snapshot0.Count == 0)
        {
            return;
        }

        var item = option.Snapshot0.Where(x => x.Name == name).FirstOrDefault();
        if (item is not null)
        {
            item.IsPinned = isPinned;
        }
    }

    /// <summary>
    /// Adds the path to the Paths tree and, when the path is new, records it at the front of the
    /// stored list so the newest comes first. With stores [A, B], adding C gives [C, A, B]. A path
    /// already stored keeps its place.
    /// </summary>
    public void AddPath(string path)
    {
        Paths.Add(path);
        if (elvezoOptions.Instance.NodeTreeOption.PathsStores.Where(x => x == path).FirstOrDefault() is null)
        {
            if (elvezoOptions.Instance.NodeTreeOption.PathsStores.Count == 0)
            {
                elvezoOptions.Instance.NodeTreeOption.PathsStores.Add(path);
            }
            else
            {
                elvezoOptions.Instance.NodeTreeOption.PathsStores.Insert(0, path);
            }
        }
    }

    /// <summary>
    /// Rebuilds Paths from the stored list, seeding that list with the default transfer folder when
    /// it is empty. At most MaxShownPaths entries are shown, using the same counter cap as the
    /// other lists. Every path passed to AddPath here is already stored, so the stored list does
    /// not change while it is walked.
    /// </summary>
    private void ReadTransferPaths()
    {
        Paths.Children.Clear();

        var option = elvezoOptions.Instance.NodeTreeOption;
        if (option.PathsStores is null)
        {
            option.PathsStores = new();
        }
        if (option.PathsStores.Count == 0)
        {
            option.PathsStores.Add(Utils.GetTransferPathFolder());
        }

        var max = int.Parse(option.MaxShownPaths);
        foreach (string item in option.PathsStores)
        {
            max--;
            AddPath(item);
            if (max <= 0)
            {
                break;
            }
        }
    }

    public void RemoveImport(ImportItem item)
    {
        Imports.Children.Remove(item);
    }

    /// <summary>
    /// Adds or refreshes one import by id. The id is parsed as a long and matched against all
    /// imports fetched from the provider; if no row matches, nothing happens. A new row becomes a
    /// node and the section expands. An existing node is updated in place and keeps its font size.
    /// </summary>
    public async void AddImport(string id)
    {
        var provider = ((App)Avalonia.Application.Current)!.GetDBProvider();
        if (provider is not null)
        {
            // All imports are fetched and then filtered in memory to find this one row.
            var import = (await provider.OnGetImportAllAsync()).Where(x => x.idImport == long.Parse(id)).FirstOrDefault();
            if (import is not null)
            {
                // find
                var exist = Imports.Children.Where(x => x.Id == id).FirstOrDefault();

                if (exist is null)
                {
                    // add
                    var item = new ImportItem()
                    {
                        Id = import.idImport.ToString(),
                        Title = import.ImportName,
                        Model = import,
                        FolderPath = import.FolderPath,
                        IsShowHide = import.isDimmed != 1,
                        IsStayingOnSelect = false,
                        Version = MainWindowViewModel.Instance.Version,
                        FontSize = NodeTreeFontSize,
                    };
                    item.UpdateToolTip();
                    Imports.Children.Add(item);
                    Imports.Expand();
                }
                else
                {
                    // update
                    var item = (exist as ImportItem);
                    item.Id = import.idImport.ToString();
                    item.Title = import.ImportName;
                    item.Model = import;
                    item.FolderPath = import.FolderPath;
                    item.IsShowHide = import.isDimmed != 1;
                    item.IsStayingOnSelect = false;
                    item.Version = MainWindowViewModel.Instance.Version;
                    item.UpdateToolTip();
                }
            }
        }
    }

    /// <summary>
    /// Reloads all imports: it clears the children, fetches the rows, then streams nodes in
    /// batches. Publish makes the stream hot, so the subscription below is attached before Connect
    /// starts emitting and no item is missed. Buffer emits every 5 ms or every 40 items, whichever
    /// comes first. Each batch is added on the main thread in one AddRange, and completion expands
    /// the section. The empty error handler swallows errors, keeping whatever batches already
    /// arrived.
    /// </summary>
    public async void ReadImports()
    {
        Utils.LogWrite(LogEventType.Information, $"ReadImports Start>>>>");
        Imports.Children.Clear();

        var data = await ((App)Avalonia.Application.Current).GetDBProvider().OnGetImportAllAsync();
        var logObv = ImportReadingService.Instance.GetImports(data).Publish();
        logObv.Buffer(TimeSpan.FromMilliseconds(5), 40)
            .Subscribe(items =>
            {
                var _tmpList = items.ToList();
                // The batch is copied to its own list before the main-thread add is scheduled.
                RxApp.MainThreadScheduler.Schedule(() =>
                {
                    ListExtensions.AddRange(Imports.Children, _tmpList);
                });
            },
            err => {},
            () =>
            {
                RxApp.MainThreadScheduler.Schedule(() =>
                {
                    Imports.Expand();
                });
            });

        // Connect runs the whole emission loop synchronously, so running it on the task pool keeps
        // node creation off the calling thread. The connection handle it returns is not kept.
        await Task.Run(() =>
        {
            return logObv.Connect();
        });
    }

    /// <summary>
    /// Uses the same batching as ReadImports, but for groups. On completion, on the main thread,
    /// the section expands, Groups.ReadGroupItems runs and then completedAction runs, so a caller
    /// can act once every group is in place.
    /// </summary>
    public async void ReadGroups(Action completedAction = null)
    {
        Utils.LogWrite(LogEventType.Information, $"ReadGroups Start>>>>");
        Groups.Children.Clear();

        var data = await ((App)Avalonia.Application.Current).GetDBProvider().OnGetGroupAllAsync();
        var logObv = GroupReadingService.Instance.GetGroups(data).Publish();
        logObv.Buffer(TimeSpan.FromMilliseconds(5), 40)
            .Subscribe(items =>
            {
                var _tmpList = items.ToList();
                RxApp.MainThreadScheduler.Schedule(() =>
                {
                    ListExtensions.AddRange(Groups.Children, _tmpList);
                });
            },
            err => {},
            () =>
            {
                RxApp.MainThreadScheduler.Schedule(() =>
                {
                    Groups.Expand();
                    Groups.ReadGroupItems();
                    completedAction?.Invoke();
                });
            });

        // Connected on this thread, not the task pool: building a group can write its colour back
        // (OnChangeColor), and the catalogue's contexts share one connection with the searches.
        logObv.Connect();
    }

    /// <summary>
    /// Passes the key to PSELibrary when it exists; before InitFillNodeTree has built it, this does
    /// nothing.
    /// </summary>
    public void EnablePSEItem(string apiKey)
    {
        if (PSELibrary is not null)
        {
            PSELibrary.OnEnable(apiKey);
        }
    }

    /// <summary>
    /// Stores are available with any activated license on an edition above V0.
    /// </summary>
    public bool AvailableStoreNode()
    {
        if (LicenseWindowViewModel.Instance.ActivatedLicense is null)
        {
            return false;
        }

        if (Version == VersionControl.V0)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Same checks as AvailableStoreNode, plus PSELibrary must exist and must not be expired.
    /// </summary>
    public bool AvailablePSENode()
    {
        if (LicenseWindowViewModel.Instance.ActivatedLicense is null)
        {
            return false;
        }

        if (Version == VersionControl.V0)
        {
            return false;
        }

        if (PSELibrary is null)
        {
            return false;
        }

        if (PSELibrary.IsExpired)
        {
            return false;
        }

        return true;
    }
    /// <summary>
    /// Besides the license and edition checks, the SES library is offered only when the activated
    /// license's UserID is in a fixed list of four IDs. SESLibrary must also exist and must not be
    /// expired.
    /// </summary>
    public bool AvailableSESNode()
    {
        if (LicenseWindowViewModel.Instance.ActivatedLicense is null)
        {
            return false;
        }

        if (Version == VersionControl.V0)
        {
            return false;
        }

        var allowedUserIDs = new List<string>();
        allowedUserIDs.Add("1");
        allowedUserIDs.Add("8");
        allowedUserIDs.Add("10");
        allowedUserIDs.Add("1457");
        
        var currentUserID = LicenseWindowViewModel.Instance.ActivatedLicense.GetLicense().UserID;
        if (!allowedUserIDs.Contains(currentUserID))
        {
            return false;
        }
 
        if (SESLibrary is null)
        {
            return false;
        }

        if (SESLibrary.IsExpired)
        {
            return false;
        }

        return true;
    }

    public PSEItem PSELibrary;
    public SESItem SESLibrary;

    /// <summary>
    /// Stamps the library with the current edition and initialises it, but only when
    /// AvailablePSENode passes.
    /// </summary>
    public void ReadPSENode()
    {
        if (!AvailablePSENode()) return;

        if (PSELibrary is not null)
        {
            PSELibrary.Version = MainWindowViewModel.Instance.Version;
            PSELibrary.Init();
        }
    }
    /// <summary>
    /// Same as ReadPSENode, gated by AvailableSESNode.
    /// </summary>
    public void ReadSESNode()
    {
        if (!AvailableSESNode()) return;

        if (SESLibrary is not null)
        {
            SESLibrary.Version = MainWindowViewModel.Instance.Version;
            SESLibrary.Init();
        }
    }

    /// <summary>
    /// Rebuilds the cloud pack list. Items go into Children, or into BackItems when the
    /// exclude-search option is on. Free packs come first, from the cached free list. A database
    /// row matching a free SKU activates that free item instead of adding a new one. Other rows
    /// become purchased items in name order. Paid licenses then add catalogue and purchase entries
    /// not yet listed. Nothing runs without a license, and the list stays empty while an old
    /// database is being processed.
    /// </summary>
    public async void ReadCloudPacks(bool isNew = false)
    {
        if (LicenseWindowViewModel.Instance.ActivatedLicense is null)
        {
            return;
        }

        Utils.LogWrite(LogEventType.Information, $"ReadCloudPacks Start>>>>");

        CloudPacks.Children.Clear();
        CloudPacks.BackItems.Clear();

        if (MainWindowViewModel.Instance.IsProcessingOldDB)
        {
            return;
        }

        try
        {
            // Replays the cached free pack list. With no cache yet, LoadFreeCP returns and no free
            // items are listed.
            LoadFreeCP(_FreeCPs);
            var provider = ((App)Avalonia.Application.Current)!.GetDBProvider();
            if (provider is not null)
            {
                // Rows are sorted by CPName with String.Compare before any item is built, so
                // purchased items follow the free ones in name order.
                var data = (await provider.OnGetCloudPackAllAsync()).ToList();
                data.Sort((g1, g2) => String.Compare(g1.CPName, g2.CPName));
                foreach (var cp in data)
                {
                    if (_FreeCPs is not null)
                    {
                        var fcp = _FreeCPs.Where(x => x.sku == cp.SKU).FirstOrDefault();
                        if (fcp is not null)
                        {
                            // The free item is looked up where LoadFreeCP placed it, which is
                            // BackItems under exclude-search. If it is absent, the row is skipped
                            // entirely rather than added as a purchased pack.
                            var fitem = (CloudPackItem)CloudPacks.Children.Where(x => ((CloudPackItem)x).SKU == cp.SKU).FirstOrDefault();
                            if (elvezoOptions.Instance.CPMOption.IsExcludeSearch)
                            {
                                fitem = CloudPacks.BackItems.Where(x => x.SKU == cp.SKU).FirstOrDefault();
                            }

                            if (fitem is null)
                                continue;

                            fitem.Id = cp.idCloudPack.ToString();
                            fitem.IsShowHide = true;
                            fitem.Model = cp;

                            // IsOlder is set when the free list's date is later than the
                            // database's, both read as month/day/year. If either date fails to
                            // parse, the flag is left unchanged.
                            if (cp.DateAdded is not null && fcp.date_added != "")
                            {
                                try
                                {
                                    DateTime oldDate = DateTime.ParseExact(cp.DateAdded, "MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
                                    DateTime newDate = DateTime.ParseExact(fcp.date_added, "MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);

                                    fitem.IsOlder = newDate > oldDate;
                                }
                                catch
                                {
                                }
                            }

                            continue;
                        }
                    }

                    // SKUs containing "-000" are the form GetCompanyFromSKU looks up in the free
                    // list. One that did not match the free list above is not shown at all.
                    if (cp.SKU.Contains("-000"))
                    {
                        continue;
                    }

                    // The purchased date is accepted as year/month/day, with or without leading
                    // zeros, or as yyyy-MM-dd, and rewritten as a short date in the current
                    // culture. Any other text is kept as it is, and a null or empty value becomes
                    // "Unknown". With no description, this date line is used in its place.
                    string purchasedDate = cp.PurchasedDate;
                    if (!String.IsNullOrEmpty(cp.PurchasedDate))
                    {
                        DateTime date;
                        // Parse "yyyy/M/d" format
                        if (DateTime.TryParseExact(cp.PurchasedDate, "yyyy/M/d", null, System.Globalization.DateTimeStyles.None, out date))
                        {
                            purchasedDate = date.ToShortDateString();
                        }
                        // Parse "yyyy-MM-dd" format
                        else if (DateTime.TryParseExact(cp.PurchasedDate, "yyyy-MM-dd", null, System.Globalization.DateTimeStyles.None, out date))
                        {
                            purchasedDate = date.ToShortDateString();
                        }
                    }
                    else
                    {
                        purchasedDate = "Unknown";
                    }

                    var item = new CloudPackItem()
                    {
                        Id = cp.idCloudPack.ToString(),
                        Title = cp.CPName,
                        SKU = cp.SKU,
                        DownloadPath = cp.DownloadPath,
                        PurchasedDate = purchasedDate,
                        Company = cp.CompanyName,
                        Description = cp.Desc.Length == 0 ? "Purchased Date: " + purchasedDate : cp.Desc,
                        ProcessingTitle = cp.Desc.Length == 0 ? "Purchased Date: " + purchasedDate : cp.Desc,
                        Model = cp,
                        IsShowHide = true,
                        IsStayingOnSelect = false,
                        ImgUrl = Utils.GetIconPathFromSKU(cp.SKU, true),
                        Version = MainWindowViewModel.Instance.Version,
                        FontSize = NodeTreeFontSize,
                        DescFontSize = NodeTreeFontSize - 4,
                        IsVisibleRemove = cp.SKU.StartsWith("ABS") || cp.SKU.StartsWith("PERSONAL")
                    };

                    item.RefreshToolTip();

                    if (!elvezoOptions.Instance.CPMOption.IsExcludeSearch)
                    {
                        CloudPacks.Children.Add(item);
                    }
                    else
                    {
                        CloudPacks.BackItems.Add(item);
                    }
                }
            }

            // Free and trial licenses get no catalogue or purchase entries. Every other license
            // replays the cached catalogue and purchase lists.
            if (LicenseWindowViewModel.Instance.ActivatedLicense is not null)
            {
                var license = LicenseWindowViewModel.Instance.ActivatedLicense.GetLicense();
                if (license is FreeLicense || license is TrialLicense)
                {
                }
                else
                {
                    LoadPurchasedCP(_AllCPs, _PurchasedCPs);
                }
            }

            CloudPacks.Expand();
            // Auto-add runs only for a new database with the option on. Every pack whose SKU was
            // active before the reload, as recorded by CollectActivatedCPs, is queued. After a 7
            // second delay on the task pool, the main thread shows a wait dialog and works through
            // the queue from index 0.
            if (isNew && elvezoOptions.Instance.CPMOption.IsAutoAddCP)
            {
                if (!elvezoOptions.Instance.CPMOption.IsExcludeSearch)
                {
                    foreach (CloudPackItem cpItem in CloudPacks.Children)
                    {
                        if (_prevActivatedCPs.Where(x => x == cpItem.SKU).FirstOrDefault() is not null)
                        {
                            CloudPacks.AutoAddItems.Add(cpItem);
                        }
                    }
                }
                else
                {
                    foreach (CloudPackItem cpItem in CloudPacks.BackItems)
                    {
                        if (_prevActivatedCPs.Where(x => x == cpItem.SKU).FirstOrDefault() is not null)
                        {
                            CloudPacks.AutoAddItems.Add(cpItem);
                        }
                    }
                }

                RxApp.TaskpoolScheduler.Schedule(async () =>
                {
                    await Task.Delay(7000);
                    RxApp.MainThreadScheduler.Schedule(() =>
                    {
                        // Checked when the delay ends, not when it is scheduled, so a database job
                        // started during the delay still prevents the auto-add.
                        if (MainWindowViewModel.Instance.IsDBProcessing(false)) return;

                        MainWindowViewModel.Instance.ShowWaitDialog("Auto-Adding Pre-Activated CloudPacks...", "Please Wait...");
                        CloudPacks.StartAutoAddItem(0, () =>
                        {
                            MainWindowViewModel.Instance.HideWaitDialog();
                        });
                    });
                });
            }
        }
        catch (Exception e)
        {
            Utils.DeepLogWrite(e.Message);
        }

        Utils.LogWrite(LogEventType.Information, $"ReadCloudPacks END<<<<<");

        // Without exclude-search, BackItems gets a copy of every child, so BackItems holds the
        // full list in both modes. An exception above also ends up here after being logged.
        if (!elvezoOptions.Instance.CPMOption.IsExcludeSearch)
        {
            CloudPacks.BackItems.AddRange(CloudPacks.Children.Select(x => (CloudPackItem)x));
        }
    }

    /// <summary>
    /// Applies a new edition everywhere it matters. Imports and cloud packs take the version and
    /// import tooltips are rebuilt. Categories follow the V1 threshold, Stores and the SES library
    /// follow their availability checks, and the context menu is rebuilt. Below V2 all saved search
    /// blocks are dropped from recents and favorites. Finally the live snapshot is reloaded and
    /// disabled sections are hidden.
    /// </summary>
    public void UpdateVersion(VersionControl version)
    {
        Version = version;

        Imports.Version = version;
        foreach (IChildItemBase item in Imports.Children)
        {
            item.Version = version;
            var cpitem = item as ImportItem;
            cpitem?.UpdateToolTip();
        }

        CloudPacks.Version = version;

        // Under exclude-search the cloud pack items live in BackItems, so that is the list
        // updated.
        if (!elvezoOptions.Instance.CPMOption.IsExcludeSearch)
        {
            foreach (IChildItemBase item in CloudPacks.Children)
            {
                item.Version = version;
            }
        }
        else
        {
            foreach (var item in CloudPacks.BackItems)
            {
                item.Version = version;
            }
        }

        if (version <= VersionControl.V1)
        {
            IsCategories = false;
        }
        else
        {
            IsCategories = true;
        }

        IsStores = AvailableStoreNode();
        // The SES library is added once. A later version change finds it already in Stores and
        // leaves it there.
        if (AvailableSESNode() && !Stores.Children.Contains(SESLibrary))
        {
            Stores.Children.Add(SESLibrary);
        }
        NodeTreeView.Instance?.CreateContextFlyout();

        if (version < VersionControl.V2)
        {
            foreach (RecentSearchItem item in RecentSearches.Children)
            {
                item.SearchBlocks = null;
            }

            foreach (FavoriteSearchItem item in FavoriteSearches.Children)
            {
                item.SearchBlocks = null;
            }
        }

        if (UCS is not null)
        {
            UCS.UpdateVersion(version);
        }

        InitSnapshot();
        InitNodeTreeItemOption();

        if (Version == VersionControl.V0)
        {
            IsStores = false;
        }
    }

    /// <summary>
    /// Collection roots are built off the UI thread and held here until the stream completes. They
    /// are then moved into Collections in one pass on the main thread.
    /// </summary>
    private List<IChildItemBase> _CollectionItems = new List<IChildItemBase>();

    /// <summary>
    /// Loads collections only once: when Collections already has children, the method returns, so
    /// later reloads keep the first result. Each batch holds up to 20 collections, or whatever
    /// arrived within 500 ms, and each collection becomes a CollectionRoot with its folders. Each
    /// root is saved. A failure on one collection is logged and skips only that collection.
    /// </summary>
    async void ReadCollections()
    {
        Utils.LogWrite(LogEventType.Information, $"ReadCollections Start>>>>");
        if (Collections.Children.Count > 0)
        {
            return;
        }

        Collections.Children.Clear();
        _CollectionItems.Clear();
        var logObv = CollectionService.Instance.GetCollectionData().Publish();
        logObv.Buffer(TimeSpan.FromMilliseconds(500), 20)
            .Subscribe(items =>
            {
                Utils.LogWrite(LogEventType.Information, $"ReadCollections Starting...");
                foreach (var item in items)
                {
                    try
                    {
                        var root = new CollectionRoot()
                        {
                            Id = Guid.NewGuid().ToString(),
                            Title = item.Title,
                            Children = new ObservableCollection<IChildItemBase>(),
                            FontSize = NodeTreeFontSize,
                            Owner = Collections,
                            RemoveCollectionTitle = "Remove 'Collection' named '" + item.Title + "'",
                            IsExpanded = item.IsExpanded,
                            Model = item
                        };
                        

                        if (item.Folders is not null)
                        {
                            foreach (var fd in item.Folders)
                            {
                                if (fd is null) continue;

                                var folder = CollectionService.Instance.GetCollectionFolders(fd);
                                folder.Owner = root;
                                // A folder's text is enabled only when the service returned that
                                // folder with children.
                                folder.IsEnabledText = folder.Children.Count > 0;
                                root.Children.Add(folder);
                            }
                        }

                        _CollectionItems.Add(root);
                        root.Save();
                    }
                    catch (Exception e)
                    {
                        Utils.LogWrite(LogEventType.Information, $"ReadCollections 02" + e.Message + ", " + e.StackTrace.ToString());
                    }
                }

                Utils.LogWrite(LogEventType.Information, $"ReadCollections Finished!");
            },
            err => { },
            () =>
            {
                // On completion the roots join the tree on the main thread. The theme's tertiary
                // fill, stored either as a brush or as a colour, becomes the drop-line brush of
                // every file item. If the key is missing, file items keep their own brush.
                RxApp.MainThreadScheduler.Schedule(() =>
                {
                    SolidColorBrush collectionTopBrush = null;
                    if (elvezoTheme.Instance.TryGetValue("SolidBackgroundFillColorTertiary", out var fillKey))
                    {
                        if (fillKey is SolidColorBrush mb)
                        {
                            collectionTopBrush = mb;
                        }
                        else if (fillKey is Color mc)
                        {
                            collectionTopBrush = new SolidColorBrush(mc);
                        }
                    }

                    foreach (CollectionRoot item in _CollectionItems)
                    {
                        Collections.Children.Add(item);
                        foreach (var ci in item.Children)
                        {
                            foreach (var cl in  (ci as CollectionFolderItem)!.GetFolderAndFileItems())
                            {
                                if (cl is CollectionFileItem fileItem && collectionTopBrush is not null)
                                {
                                    fileItem.TopDropLineBrush = collectionTopBrush;
                                }
                            }
                        }
                    }
                });
            });

        await Task.Run(() =>
        {
            return logObv.Connect();
        });
    }

    /// <summary>
    /// Starts every database-backed read and refreshes the search blocks. Each read returns at its
    /// first await, so children fill in later. Returns the starting top-level order for the shared
    /// tree: Imports, Groups above V1, CloudPacks, FavoriteSearches above V1, RecentSearches,
    /// History, Paths, Xfers.
    /// </summary>
    private List<IChildItemBase> FillNodeTreeData(bool isNew = false)
    {
        ReadImports();
        ReadGroups(null);
        ReadCloudPacks(isNew);
        ReadCollections();

        SearchBarViewModel.Instance?.RefreshSearchBlocks();

        var data = new List<IChildItemBase>();
        data.Add(Imports);
        if (MainWindowViewModel.Instance.Version > VersionControl.V1)
        {
            data.Add(Groups);
        }

        data.Add(CloudPacks);
        
        if (MainWindowViewModel.Instance.Version > VersionControl.V1)
        {
            data.Add(FavoriteSearches);
        }
        data.Add(RecentSearches);
        data.Add(History);
        data.Add(Paths);
        data.Add(Xfers);

        MainWindowViewModel.Instance.CheckIsEmptyDB();

        return data;
    }

    /// <summary>
    /// The catalogue and purchase caches are filled by the first non-null call to LoadPurchasedCP
    /// and kept afterwards. The free list is replaced whenever LoadFreeCP receives a new list.
    /// </summary>
    private PurchasedCPList _PurchasedCPs;
    public PurchasedCPList PurchasedCPs
    {
        get { return _PurchasedCPs; }
    }
    private List<FreeCloudPackModel> _FreeCPs;
    public List<FreeCloudPackModel> FreeCPs
    {
        get { return _FreeCPs; }
    }
    private List<CloudPackModel> _AllCPs;

    public List<CloudPackModel> GetAllCloudPackList()
    {
        return _AllCPs;
    }

    /// <summary>
    /// Reloads the icon of each item that has a SKU. ImgUrl is set to null and then to the path, so
    /// the value changes twice even when the new path equals the old one. The second argument is
    /// true except for SKUs containing "-000".
    /// </summary>
    public void RefreshCPItems()
    {
        List<CloudPackItem> cps = CloudPacks.Children.Select(x => (CloudPackItem)x).ToList();
        if (elvezoOptions.Instance.CPMOption.IsExcludeSearch)
        {
            cps = CloudPacks.BackItems;
        }

        foreach (var item in cps)
        {
            if (item.SKU.Length != 0)
            {
                item.ImgUrl = null;
                item.ImgUrl = Utils.GetIconPathFromSKU(item.SKU, !item.SKU.Contains("-000"));
            }
        }
    }

    /// <summary>
    /// Refreshes the icons of items priced "Free" only, passing false. UpdatePurchasedCPIcons
    /// covers every other price with true, including zero-priced entries whose Price is "0".
    /// </summary>
    public void UpdateFreeCPIcons()
    {
        var items = CloudPacks.Children.Where(x => ((CloudPackItem)x).Price == "Free").Select(x => (CloudPackItem)x).ToList();
        if (elvezoOptions.Instance.CPMOption.IsExcludeSearch)
        {
            items = CloudPacks.BackItems.Where(x => x.Price == "Free").ToList();
        }

        foreach (var item in items)
        {
            item.ImgUrl = null;
            item.ImgUrl = Utils.GetIconPathFromSKU(item.SKU, false);
        }
    }

    internal void UpdatePurchasedCPIcons()
    {
        var items = CloudPacks.Children.Where(x => ((CloudPackItem)x).Price != "Free").Select(x => (CloudPackItem)x).ToList();
        if (elvezoOptions.Instance.CPMOption.IsExcludeSearch)
        {
            items = CloudPacks.BackItems.Where(x => x.Price != "Free").ToList();
        }

        foreach (var item in items)
        {
            item.ImgUrl = null;
            item.ImgUrl = Utils.GetIconPathFromSKU(item.SKU, true);
        }
    }

    /// <summary>
    /// Adds the free pack with SKU "PSE2-000" when it is in the free list and not yet shown. It is
    /// inserted at position 3 and so becomes the fourth item, which means the target list must
    /// already hold at least three items.
    /// </summary>
    internal void AddPSEFreePack()
    {
        if (_FreeCPs is null)
        {
            return;
        }

        var pseFreePack = _FreeCPs.Where(x => x.sku == "PSE2-000").FirstOrDefault();
        if (pseFreePack is null)
        {
            return;
        }

        var pseStore = CloudPacks.Children.Where(x => ((CloudPackItem)x).SKU == pseFreePack.sku).FirstOrDefault();
        if (elvezoOptions.Instance.CPMOption.IsExcludeSearch)
        {
            pseStore = CloudPacks.BackItems.Where(x => x.SKU == pseFreePack.sku).FirstOrDefault();
        }

        if (pseStore is not null)
        {
            return;
        }

        var newItem = new CloudPackItem()
        {
            Id = pseFreePack.id.ToString(),
            Title = pseFreePack.vendor,
            SKU = pseFreePack.sku,
            DownloadPath = "",
            Description = pseFreePack.description,
            Price = "Free",
            PurchasedDate = pseFreePack.date_added,
            Tag = pseFreePack.vendor,
            Company = pseFreePack.vendor,
            LibraryName = "",
            LibraryTitle = "",
            VendorEmail = pseFreePack.email,
            IsShowHide = false,
            ImgUrl = Utils.GetIconPathFromSKU(pseFreePack.sku, false),
            IsStayingOnSelect = false,
            Version = MainWindowViewModel.Instance.Version,
            FontSize = NodeTreeFontSize,
            DescFontSize = NodeTreeFontSize - 4,
        };

        newItem.RefreshToolTip();
        if (!elvezoOptions.Instance.CPMOption.IsExcludeSearch)
        {
            CloudPacks.Children.Insert(3, newItem);
        }
        else
        {
            CloudPacks.BackItems.Insert(3, newItem);
        }
    }

    /// <summary>
    /// With isNew, the given list becomes the cached free list, and a null list is ignored; without
    /// isNew, the cached list is replayed. The PSE2-000 entry is made visible when the expansion
    /// option is set, which also changes the cached model. Hidden entries ("0") and SKUs already
    /// listed are skipped, and new entries start inactive.
    /// </summary>
    internal void LoadFreeCP(List<FreeCloudPackModel> freelist, bool isNew = true)
    {
        if (isNew)
        {
            if (freelist is null) return;
            _FreeCPs = freelist;
        }
        else
        {
            if (_FreeCPs is null) return;
            freelist = _FreeCPs;
        }

        if (freelist is not null)
        {
            foreach (var cp in freelist)
            {
                if (cp.sku == "PSE2-000" && elvezoOptions.Instance.CPMOption.HasPSEExpansion)
                {
                    cp.is_visible = "1";
                }
                if (cp.is_visible == "0")
                {
                    continue;
                }

                var provider = CloudPacks.Children.Where(x => ((CloudPackItem)x).SKU == cp.sku).FirstOrDefault();
                if (elvezoOptions.Instance.CPMOption.IsExcludeSearch)
                {
                    provider = CloudPacks.BackItems.Where(x => x.SKU == cp.sku).FirstOrDefault();
                }

                if (provider is null)
                {
                    var item = new CloudPackItem()
                    {
                        Id = cp.id.ToString(),
                        Title = cp.vendor,
                        SKU = cp.sku,
                        DownloadPath = "",
                        Description = cp.description,
                        Price = "Free",
                        PurchasedDate = cp.date_added,
                        Tag = cp.vendor,
                        Company = cp.vendor,
                        LibraryName = "",
                        LibraryTitle = "",
                        VendorEmail = cp.email,
                        IsShowHide = false,
                        ImgUrl = Utils.GetIconPathFromSKU(cp.sku, false),
                        IsStayingOnSelect = false,
                        Version = MainWindowViewModel.Instance.Version,
                        FontSize = NodeTreeFontSize,
                        DescFontSize = NodeTreeFontSize - 4,
                    };

                    item.RefreshToolTip();
                    if (!elvezoOptions.Instance.CPMOption.IsExcludeSearch)
                    {
                        CloudPacks.Children.Add(item);
                    }
                    else
                    {
                        CloudPacks.BackItems.Add(item);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Adds catalogue and purchase entries that are not yet listed. Catalogue entries with zero or
    /// missing price become items only for one fixed SKU prefix, dated today and marked
    /// non-commercial. Each purchase is matched to the catalogue by SKU for its name, description
    /// and price, and takes its download path and date from the purchase record. Purchases missing
    /// from the catalogue are skipped.
    /// </summary>
    internal void LoadPurchasedCP(List<CloudPackModel> cplist, PurchasedCPList plist)
    {
        if (cplist is not null)
        {
            // The first non-null list is cached and kept. Later calls use their argument but do
            // not replace the cache.
            if (_AllCPs is null)
            {
                _AllCPs = cplist;
            }

            foreach (var cp in cplist)
            {
                var provider = CloudPacks.Children.Where(x => ((CloudPackItem)x).SKU == cp.SKU).FirstOrDefault();
                if (elvezoOptions.Instance.CPMOption.IsExcludeSearch)
                {
                    provider = CloudPacks.BackItems.Where(x => x.SKU == cp.SKU).FirstOrDefault();
                }
                if (provider is null)
                {
                    if (cp.price is null || cp.price.Length == 0 || cp.price == "0")
                    {
                        if (cp.SKU.StartsWith("BBC"))
                        {
                            var item = new CloudPackItem()
                            {
                                Id = cp.Id.ToString(),
                                Title = cp.company,
                                SKU = cp.SKU,
                                Description = "For Non-Commercial use only.",
                                Price = "0",
                                PurchasedDate = DateTime.Now.ToShortDateString(),
                                Tag = cp.company,
                                Company = cp.company,
                                LibraryName = cp.library_name,
                                LibraryTitle = cp.library_title,
                                IsShowHide = false,
                                ImgUrl = Utils.GetIconPathFromSKU(cp.SKU, false),
                                IsStayingOnSelect = false,
                                Version = MainWindowViewModel.Instance.Version,
                                FontSize = NodeTreeFontSize,
                                DescFontSize = NodeTreeFontSize - 4
                            };

                            item.RefreshToolTip();
                            if (!elvezoOptions.Instance.CPMOption.IsExcludeSearch)
                            {
                                CloudPacks.Children.Add(item);
                            }
                            else
                            {
                                CloudPacks.BackItems.Add(item);
                            }
                        }
                    }
                }
            }
        }

        if (plist is not null)
        {
            if (_PurchasedCPs is null)
            {
                _PurchasedCPs = plist;
            }

            foreach (var item in plist.cloudpacks)
            {
                var provider = CloudPacks.Children.Where(x => ((CloudPackItem)x).SKU == item.SKU).FirstOrDefault();
                if (elvezoOptions.Instance.CPMOption.IsExcludeSearch)
                {
                    provider = CloudPacks.BackItems.Where(x => x.SKU == item.SKU).FirstOrDefault();
                }

                if (provider is null)
                {
                    var cpModel = cplist.Where(x => x.SKU == item.SKU).FirstOrDefault();
                    if (cpModel is not null)
                    {
                        var fitem = new CloudPackItem()
                        {
                            Id = cpModel.Id.ToString(),
                            Title = cpModel.library_name,
                            SKU = cpModel.SKU,
                            DownloadPath = item.dl_path,
                            Description = cpModel.short_description,
                            Price = cpModel.price,
                            PurchasedDate = item.date_purchased.ToShortDateString(),
                            Tag = cpModel.company,
                            Company = cpModel.company,
                            LibraryName = cpModel.library_name,
                            LibraryTitle = cpModel.library_title,
                            IsShowHide = false,
                            ImgUrl = Utils.GetIconPathFromSKU(cpModel.SKU, true),
                            IsStayingOnSelect = false,
                            Version = MainWindowViewModel.Instance.Version,
                            FontSize = NodeTreeFontSize,
                            DescFontSize = NodeTreeFontSize - 4
                        };
                        
                        fitem.RefreshToolTip();
                        if (!elvezoOptions.Instance.CPMOption.IsExcludeSearch)
                        {
                            CloudPacks.Children.Add(fitem);
                        }
                        else
                        {
                            CloudPacks.BackItems.Add(fitem);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Searches Children normally and BackItems under exclude-search, and returns null when no item
    /// has the SKU.
    /// </summary>
    public CloudPackItem GetCPItemFromSKU(string sku)
    {
        if (!elvezoOptions.Instance.CPMOption.IsExcludeSearch)
        {
            return (CloudPackItem)CloudPacks.Children.Where(x => ((CloudPackItem)x).SKU == sku).FirstOrDefault();
        }
        else
        {
            return CloudPacks.BackItems.Where(x => x.SKU == sku).FirstOrDefault();
        }
       
    }

    /// <summary>
    /// SKUs containing "-000" are looked up in the free list and give its vendor; other SKUs give
    /// the catalogue's company. An unmatched SKU gives an empty string. Both lists must be loaded
    /// before this is called.
    /// </summary>
    public string GetCompanyFromSKU(string sku)
    {
        if (sku.Contains("-000"))
        {
            var fcp = _FreeCPs.Where(x => x.sku == sku).FirstOrDefault();
            if (fcp is not null)
            {
                return fcp.vendor;
            }
        }
        else
        {
            var pcp = _AllCPs.Where(x => x.SKU == sku).FirstOrDefault();
            if (pcp is not null)
            {
                return pcp.company;
            }
        }

        return "";
    }

    /// <summary>
    /// SKUs that were active before a reload, read by ReadCloudPacks to queue auto-adds.
    /// CollectActivatedCPs must run before the reload clears the list.
    /// </summary>
    private List<string> _prevActivatedCPs = new List<string>();
    internal void CollectActivatedCPs()
    {
        _prevActivatedCPs.Clear();
        if (!elvezoOptions.Instance.CPMOption.IsExcludeSearch)
        {
            foreach (var item in CloudPacks.Children)
            {
                if (item.IsShowHide)
                {
                    _prevActivatedCPs.Add(((CloudPackItem)item).SKU);
                }
            }
        }
        else
        {
            foreach (var item in CloudPacks.BackItems)
            {
                if (item.IsShowHide)
                {
                    _prevActivatedCPs.Add(item.SKU);
                }
            }

        }
    }

    /// <summary>
    /// Decides from the folder whether a sound is remote. An encrypted folder is decrypted first,
    /// with a fixed key for BH cloud packs and with the user ID otherwise. The sound counts as
    /// remote when the folder starts with "http"; null sounds and empty folders count as local.
    /// </summary>
    private bool IsCloudSound(SoundViewModel soundItem)
    {
        if (soundItem is null || string.IsNullOrEmpty(soundItem.folder))
        {
            return false;
        }
        var folder = soundItem.folder;
        if (Encryption.IsEncrypt(folder))
        {
            if (soundItem.is_cloudpack == CloudPackType.BH)
            {
                folder = Encryption.Decrypt(folder, "bh-000");
            }
            else
            {
                folder = Encryption.Decrypt(folder, MainWindowViewModel.Instance.strUserID);
            }
        }
        return folder.StartsWith("http");
    }

    /// <summary>
    /// Handles a tweaker slot click. Empty slots and sampler mode do nothing. Otherwise the
    /// previous slot's waveform state is saved and playback stops. The slot is triggered from RAM
    /// at its root note with velocity 100, and its file is opened in the waveform editor with the
    /// old markers cleared. The slot's own waveform state is restored 250 ms later. Errors are
    /// logged, not thrown.
    /// </summary>
    private void OnTweakerSlotClicked(TweakerSlotItem slot)
    {
        Utils.DeepLogWrite($"Tweaker slot {slot.SlotIndex} clicked");

        if (string.IsNullOrEmpty(slot.FilePath))
        {
            Utils.DeepLogWrite($"Tweaker slot {slot.SlotIndex} is empty - no action");
            return;
        }

        // If Sampler Mode is active, don't load the waveform in the main editor
        var samplerModeActive = InfoStripViewModel.Instance?.IsSamplerMode ?? false;
        // This early return also skips triggering the slot and saving the previous slot's state.
        if (samplerModeActive)
        {
            Utils.DeepLogWrite($"Slot {slot.SlotIndex}: Sampler Mode active - skipping main waveform load");
            return;
        }

        try
        {
            // Save waveform state of previous slot before switching
            if (_currentWaveformSlot is not null &&
                _currentWaveformSlot != slot &&
                !string.IsNullOrEmpty(_currentWaveformSlot.FilePath))
            {
                _currentWaveformSlot.SaveWaveformState();
            }

            // Stop any currently playing audio
            SoundPlayer.Instance.Stop();

            // Load and trigger the sample using SamplerService directly
            var samplerSlot = SamplerService.Instance.GetSlot(slot.SlotIndex);
            // With no sampler slot, or a SampleHandle of 0, triggering is skipped, but the file is
            // still opened for editing below.
            if (samplerSlot != null && samplerSlot.SampleHandle != 0)
            {
                // If slot has yellow region markers, use those points for playback
                // Otherwise, priority: trigger marker → default playback point
                if (slot.HasYellowRegion && slot.RegionStartBytes >= 0)
                {
                    // Yellow region exists - use yellow start as playback position
                    samplerSlot.RegionStartBytes = slot.RegionStartBytes;
                    samplerSlot.RegionEndBytes = slot.RegionEndBytes;
                }
                else if (slot.HasTriggerMarker && slot.TriggerPositionBytes > 0)
                {
                    // No yellow region, but trigger exists - use trigger as playback position
                    samplerSlot.RegionStartBytes = slot.TriggerPositionBytes;
                    samplerSlot.RegionEndBytes = -1; // Play to end
                }
                else
                {
                    // No region or trigger - use default (start of sample)
                    samplerSlot.RegionStartBytes = -1;
                    samplerSlot.RegionEndBytes = -1;
                }

                SamplerService.Instance.TriggerSlot(slot.SlotIndex, slot.RootNote, 100);
                Utils.DeepLogWrite($"Slot {slot.SlotIndex}: Triggered via SamplerService (instant RAM playback)");
            }

            // Clear old yellow region markers before loading new slot
            var waveform = WaveformViewModel.Instance;
            if (waveform is not null)
            {
                waveform.mrkTriggerVisible = false;
                waveform.mrkInYellowVisible = false;
                waveform.mrkOutYellowVisible = false;
                // Reset yellow region positions in ViewModel (prevent old yellow region from showing up)
                waveform._rangeStart = -1;
                waveform._rangeEnd = -1;
            }

            // Load into waveform editor for editing
            WPFSoundVisualizationLib.WaveformEngine.Instance.OpenFile(slot.FilePath, false, false,
                elvezoOptions.Instance.WaveformOption.IsAutoGainWavefrom, false);

            // Update waveform position for editing (stopped state)
            SoundPlayer.Instance.SetupPlayStream(slot.FilePath);

            // Track this slot as currently being edited
            _currentWaveformSlot = slot;

            // Restore waveform state after a short delay
            _restoreTimer?.Dispose();
            // One-shot timer that fires once after 250 ms with no repeat period. The callback
            // checks that this slot is still the current one, so clicking another slot within that
            // window restores nothing for the old slot. Disposing the previous timer just above
            // also cancels any restore still pending.
            _restoreTimer = new System.Threading.Timer(async _ =>
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (_currentWaveformSlot == slot)
                    {
                        slot.RestoreWaveformStateFromBytes();
                    }
                });
            }, null, 250, System.Threading.Timeout.Infinite);

            Utils.DeepLogWrite($"Slot {slot.SlotIndex}: Waveform loaded for editing");
        }
        catch (Exception ex)
        {
            Utils.LogWrite(LogEventType.Error, $"Error with Tweaker slot {slot.SlotIndex}: {ex.Message}");
        }
    }

    /// <summary>
    /// Save waveform state of currently edited slot.
    /// Call this before changing waveform (play/stop/open new file)
    /// </summary>
    public void SaveCurrentSlotWaveformState()
    {
        // A slot without a file has no waveform state to save.
        if (_currentWaveformSlot is not null &&
            !string.IsNullOrEmpty(_currentWaveformSlot.FilePath))
        {
            _currentWaveformSlot.SaveWaveformState();
        }
    }

    /// <summary>
    /// Clear current waveform slot tracking.
    /// Call this when user opens a regular file
    /// </summary>
    public void ClearCurrentWaveformSlot()
    {
        // Save current slot state before clearing
        if (_currentWaveformSlot is not null &&
            !string.IsNullOrEmpty(_currentWaveformSlot.FilePath))
        {
            _currentWaveformSlot.SaveWaveformState();
        }

        _currentWaveformSlot = null;
        Utils.DeepLogWrite("NodeTreeViewModel: Cleared current waveform slot tracking");
    }

    // Track which tweaker slot is currently being edited in waveform
    private TweakerSlotItem _currentWaveformSlot = null;

    // Keeps the pending waveform restore timer alive until it fires
    private System.Threading.Timer _restoreTimer;

    /// <summary>
    /// Gets a TweakerSlotItem by slot index.
    /// </summary>
    public TweakerSlotItem GetTweakerSlot(int slotIndex)
    {
        // Returns null when Modules, the tweaker root or a slot with that index is missing. Index
        // 0 gives the slot titled "Slot 1".
        if (Modules is null || Modules.Children is null)
            return null;

        // Find TweakerRoot
        var tweakerRoot = Modules.Children.FirstOrDefault(x => x is TweakerRoot) as TweakerRoot;
        if (tweakerRoot is null || tweakerRoot.Children is null)
            return null;

        // Find TweakerSlotItem with matching index
        return tweakerRoot.Children.OfType<TweakerSlotItem>().FirstOrDefault(x => x.SlotIndex == slotIndex);
    }
}
