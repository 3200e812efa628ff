/*
 * Builds and runs the side navigation tree. InitFillNodeTree creates thirteen root nodes, fills
 * the locally stored ones from elvezoOptions and registers them by name in NodeTreePairs. The
 * shared CommonTreeDataGridViewModel shows a chosen subset of those roots. Which roots appear, in
 * what order, and whether each is expanded or pinned is saved to and restored from numbered
 * snapshot lists, with Snapshot0 acting as the live layout. Database-backed roots are refilled
 * asynchronously through Rx observables, whose batches are moved onto the UI thread. Roots can
 * also be opened as separate dock panels tracked in NodeTrees.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using elvezo.Database;
using elvezo.Database.Domain.Entities;
using elvezo.Helper;
using elvezo.License;
using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.Models.NodeTree;
using elvezo.Models.Options;
using Dock.Avalonia.Controls;
using Dock.Model.Core;
using Dock.Model.Mvvm.Controls;
using DynamicData;
using ReactiveUI;
using elvezo.Services;
using elvezo.Model.Interface;
using elvezo.Models;
using Avalonia.Media.Immutable;
using elvezo.Theme.Styling;
using elvezo.Views.Tools;

namespace elvezo.ViewModels.Tools
{
    public class NodeTreeViewModel : Tool
    {
        /// <summary>
        /// Maps a root's name to the root object. The keys are the same strings stored in
        /// SnapshotOption.Name and produced by NodeTreePanel.ToString(), so LoadNodeTree,
        /// ItemButtonClicked and HideNodeTreeItem all find roots through this table. It is refilled
        /// at the end of InitFillNodeTree.
        /// </summary>
        public Dictionary<string, IParentItem> NodeTreePairs = new Dictionary<string, IParentItem>();
        /// <summary>
        /// Holds the roots that are currently open as their own dock panels, keyed by root name.
        /// NewPanel adds entries, RemoveNodeTree drops them, and InitNodeTrees clears the table
        /// before rebuilding it from the saved panel list.
        /// </summary>
        public Dictionary<string, Tool> NodeTrees = new Dictionary<string, Tool>();
        public NodeTreeSettingsModel NodeTreeSettings = new NodeTreeSettingsModel();

        /// <summary>
        /// Assigned near the end of the constructor, so code run earlier in construction cannot
        /// reach this object through it.
        /// </summary>
        public static NodeTreeViewModel Instance;

        /// <summary>
        /// Store entry created once in InitFillNodeTree and always placed under Stores.
        /// AvailablePSENode and ReadPSENode read its expiry and version state.
        /// </summary>
        public PSEItem PSELibrary;
        /// <summary>
        /// Store entry created once in InitFillNodeTree. It is added to Stores only when
        /// AvailableSESNode passes, either at construction or later in UpdateVersion.
        /// </summary>
        public SESItem SESLibrary;

        /// <summary>
        /// The main tree grid. Its item list is replaced wholesale by LoadNodeTree, added to by
        /// ItemButtonClicked and trimmed by HideNodeTreeItem. SaveSnapshot reads its items in
        /// display order.
        /// </summary>
        private NodeTree.CommonTreeDataGridViewModel _CommonTreeViewModel;
        public NodeTree.CommonTreeDataGridViewModel CommonTreeViewModel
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
        /// The six snapshot-button flags start with the first three visible. From the first
        /// assignment to SnapshotCountIdx onward, that setter decides them.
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
        /// The number of snapshot buttons to show, stored directly in the shared NodeTreeOption so
        /// it is written out with the options. The setter shows the first `value` buttons and hides
        /// the rest. For example, 4 makes buttons 1–4 visible and 5–6 hidden. A value outside 0..6
        /// is stored but leaves the flags as they were.
        /// </summary>
        public int SnapshotCountIdx
        {
            get => _NodeTreeOption.Snapshots;
            set
            {
                // SetProperty receives a ref to the field inside the options object, so the
                // persisted option itself is updated, not a copy held by this view model.
                SetProperty(ref _NodeTreeOption.Snapshots, value);
                switch (value)
                {
                    case 0:
                        IsVisibleSnapshot1 = false;
                        IsVisibleSnapshot2 = false;
                        IsVisibleSnapshot3 = false;
                        IsVisibleSnapshot4 = false;
                        IsVisibleSnapshot5 = false;
                        IsVisibleSnapshot6 = false;
                        break;
                    case 1:
                        IsVisibleSnapshot1 = true;
                        IsVisibleSnapshot2 = false;
                        IsVisibleSnapshot3 = false;
                        IsVisibleSnapshot4 = false;
                        IsVisibleSnapshot5 = false;
                        IsVisibleSnapshot6 = false;
                        break;
                    case 2:
                        IsVisibleSnapshot1 = true;
                        IsVisibleSnapshot2 = true;
                        IsVisibleSnapshot3 = false;
                        IsVisibleSnapshot4 = false;
                        IsVisibleSnapshot5 = false;
                        IsVisibleSnapshot6 = false;
                        break;
                    case 3:
                        IsVisibleSnapshot1 = true;
                        IsVisibleSnapshot2 = true;
                        IsVisibleSnapshot3 = true;
                        IsVisibleSnapshot4 = false;
                        IsVisibleSnapshot5 = false;
                        IsVisibleSnapshot6 = false;
                        break;
                    case 4:
                        IsVisibleSnapshot1 = true;
                        IsVisibleSnapshot2 = true;
                        IsVisibleSnapshot3 = true;
                        IsVisibleSnapshot4 = true;
                        IsVisibleSnapshot5 = false;
                        IsVisibleSnapshot6 = false;
                        break;
                    case 5:
                        IsVisibleSnapshot1 = true;
                        IsVisibleSnapshot2 = true;
                        IsVisibleSnapshot3 = true;
                        IsVisibleSnapshot4 = true;
                        IsVisibleSnapshot5 = true;
                        IsVisibleSnapshot6 = false;
                        break;
                    case 6:
                        IsVisibleSnapshot1 = true;
                        IsVisibleSnapshot2 = true;
                        IsVisibleSnapshot3 = true;
                        IsVisibleSnapshot4 = true;
                        IsVisibleSnapshot5 = true;
                        IsVisibleSnapshot6 = true;
                        break;
                }
            }
        }

        /// <summary>
        /// Bound visibility flag for the extra-options button. Nothing in this class sets it.
        /// </summary>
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
            // Writes the node tree options to storage on every assignment, whether or not the
            // value actually changed.
            set { SetProperty(ref _IsVisibleMoreOptionPanel, value); elvezoOptions.Instance.SaveNodeTreeOption(); }
        }

        /// <summary>
        /// Captured from MainWindowViewModel.Instance when the field initializers run. The main
        /// window view model therefore has to exist before this class is constructed, or
        /// construction throws.
        /// </summary>
        private VersionControl _Version = MainWindowViewModel.Instance.Version;
        public VersionControl Version
        {
            get => _Version;
            set => SetProperty(ref _Version, value);
        }
        /// <summary>
        /// Reports true only for the Scriptor version with the option enabled. Setting it to false
        /// removes the Collections root from the main tree. Setting it to true only records the
        /// option; the root comes back on the next snapshot load or panel click.
        /// </summary>
        public bool IsCollection
        {
            get => Version == VersionControl.Scriptor && _NodeTreeOption.IsCollection;
            set
            {
                SetProperty(ref _NodeTreeOption.IsCollection, value);
                if (!value)
                {
                    HideNodeTreeItem("Collections");
                }
            }
        }
        /// <summary>
        /// Gated to Enterprise and above, so a stored true option still reads false on lower
        /// versions. InitNodeTreeItemOption then hides Groups on those versions.
        /// </summary>
        public bool IsGroups
        {
            get => Version >= VersionControl.Enterprise && _NodeTreeOption.IsGroups;
            set
            {
                SetProperty(ref _NodeTreeOption.IsGroups, value);
                if (!value)
                {
                    HideNodeTreeItem("Groups");
                }
            }
        }
        /// <summary>
        /// Not version-gated. Turning it off removes the Imports root from the main tree
        /// immediately.
        /// </summary>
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
        /// <summary>
        /// Reads false at Classic or below whatever the stored option says. Unlike the other
        /// toggles, clearing it does not remove a root from the tree.
        /// </summary>
        public bool IsCategories
        {
            get => Version > VersionControl.Classic ? _NodeTreeOption.IsUCSCategories : false;
            set => SetProperty(ref _NodeTreeOption.IsUCSCategories, value);
        }
        /// <summary>
        /// Turning it off removes the CloudPacks root. The pack list itself and its BackItems are
        /// left alone.
        /// </summary>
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
        /// <summary>
        /// Also written by OnResetDefault and UpdateVersion from the license checks, so manual
        /// changes can be overridden when the version or license changes.
        /// </summary>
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
        /// <summary>
        /// Gated to Enterprise and above, matching FillNodeTreeData and DefaultNodeTreeNode, which
        /// only include FavoriteSearches for those versions.
        /// </summary>
        public bool IsFavorites
        {
            get => Version >= VersionControl.Enterprise && _NodeTreeOption.IsFavorites;
            set
            {
                SetProperty(ref _NodeTreeOption.IsFavorites, value);
                if (!value)
                {
                    HideNodeTreeItem("FavoriteSearches");
                }
            }
        }
        /// <summary>
        /// Controls only the RecentSearches root's presence. MaxShownRSearches separately limits
        /// how many entries InitFillNodeTree loads into it.
        /// </summary>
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

        /// <summary>
        /// Hiding Paths does not clear PathsStores, so the stored paths reappear when the root is
        /// shown again.
        /// </summary>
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

        /// <summary>
        /// Toggles the play-history root. AddPlayHistory and AddRecordHistory keep adding entries
        /// to it even while it is hidden.
        /// </summary>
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

        /// <summary>
        /// Toggles the Xfers root. AddXferHistory keeps adding to it while it is hidden.
        /// </summary>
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

        /// <summary>
        /// Reads true only for Enterprise and above with the option set. OnResetDefault turns it
        /// off.
        /// </summary>
        public bool IsWwise
        {
            get => Version >= VersionControl.Enterprise && _NodeTreeOption.IsWwise;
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
            // Reads false and discards assignments, so InitNodeTreeItemOption removes the Modules
            // root each time it runs.
            get => false;
            set
            {
            }
        }

        public bool IsVisibleModules => false;

        /// <summary>
        /// Stored in the shared options. The setter pushes the new size to all thirteen roots and,
        /// through ChangeFontSize, to every descendant. It dereferences each root, so it can only
        /// be set after InitFillNodeTree has run.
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
        /// Walks the tree depth-first, setting FontSize on each node. Cloud pack and store items
        /// also get a description size four points smaller: with fontsize 14, DescFontSize becomes
        /// 10. Recursion stops at nodes whose Children is null.
        /// </summary>
        private void ChangeFontSize(IList<IChildItemBase> items, int fontsize)
        {
            foreach (var childItemBase in items)
            {
                childItemBase.FontSize = fontsize;
                if (childItemBase is CloudPackItem cloudPackItem)
                {
                    cloudPackItem.DescFontSize = fontsize - 4;
                }
                else if (childItemBase is StoreItem storeItem)
                {
                    storeItem.DescFontSize = fontsize - 4;
                }
                if (childItemBase.Children != null)
                {
                    ChangeFontSize(childItemBase.Children, fontsize);
                }
            }
        }

        public void AddPlayHistory(SoundViewModel soundItem)
        {
            // Appends through HistoryRoot.Add. Trimming or ordering, if any, happens there, not
            // here.
            History.Add(soundItem);
        }

        /// <summary>
        /// Records a recording in the same History root as playback. When AutoShowRecordHistory is
        /// set, it posts to the UI thread to focus, expand and select that root. The call is not
        /// awaited, so callers on background threads return at once.
        /// </summary>
        public void AddRecordHistory(SoundViewModel recordItem)
        {
            History.Add(recordItem);
            if (elvezoOptions.Instance.NodeTreeOption.AutoShowRecordHistory)
            {
                Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // Goes through the normal panel-click path, so without Ctrl/Cmd held the main
                    // tree is narrowed to History plus pinned roots, and Snapshot0 is saved.
                    ItemButtonClicked(NodeTreePanel.History);
                    History.IsExpanded = true;
                    History.IsSelected = true;
                });
            }
        }

        public void AddXferHistory(TagModel xferItem)
        {
            // Adds through XferRoot.Add. Callers pass the TagModel of a finished transfer.
            Xfers.Add(xferItem);
        }

        /// <summary>
        /// Removes each root whose toggle reads false from the main tree. The gated getters are
        /// used, so roots unavailable for the current version are hidden even if their option is
        /// true. Roots whose toggle is true are not added here.
        /// </summary>
        private void InitNodeTreeItemOption()
        {
            // Runs after InitSnapshot in both the constructor and UpdateVersion, so anything the
            // snapshot just loaded but the options disable is taken out again.
            if (!IsImports)
                HideNodeTreeItem("Imports");
            if (!IsGroups)
                HideNodeTreeItem("Groups");
            if (!IsCloudPacks)
                HideNodeTreeItem("CloudPacks");
            if (!IsStores)
                HideNodeTreeItem("Stores");
            if (!IsCollection)
                HideNodeTreeItem("Collections");
            if (!IsFavorites)
                HideNodeTreeItem("FavoriteSearches");
            if (!IsRecents)
                HideNodeTreeItem("RecentSearches");
            if (!IsHistory)
                HideNodeTreeItem("History");
            if (!IsPaths)
                HideNodeTreeItem("Paths");
            if (!IsXfers)
                HideNodeTreeItem("Xfers");
            if (!IsWwise)
                HideNodeTreeItem("Wwise");
            if (!IsModules)
                HideNodeTreeItem("Modules");
        }

        /// <summary>
        /// Staging list for ReadCollections. Buffered batches add CollectionRoot objects here off
        /// the UI thread, and the completion handler moves them into Collections.Children on the UI
        /// thread.
        /// </summary>
        private List<IChildItemBase> _CollectionItems = new List<IChildItemBase>();

        /// <summary>
        /// Same object as elvezoOptions.Instance.NodeTreeOption. It is captured by a field
        /// initializer, which runs before the constructor body, so the toggle getters can use it
        /// during InitFillNodeTree and InitNodeTreeItemOption.
        /// </summary>
        private NodeTreeOption _NodeTreeOption = elvezoOptions.Instance.NodeTreeOption;

        /// <summary>
        /// SKUs of packs that were shown before a reload. CollectActivatedCPs fills it, and
        /// ReadCloudPacks(isNew: true) reads it to decide which packs to auto-add.
        /// </summary>
        private List<string> _prevActivatedCPs = new List<string>();


        /// <summary>
        /// The order matters. Roots and NodeTreePairs must exist before FillNodeTreeData starts the
        /// async reads that fill them and before InitSnapshot looks roots up by name.
        /// InitNodeTreeItemOption runs last so that disabled roots restored by the snapshot are
        /// removed again.
        /// </summary>
        public NodeTreeViewModel()
        {
            InitFillNodeTree();
            // The initial item list passed here is short-lived. InitSnapshot clears the grid and
            // refills it from Snapshot0 or the default layout a few steps later.
            CommonTreeViewModel = new NodeTree.CommonTreeDataGridViewModel(FillNodeTreeData());

            ItemButtonClick = ReactiveCommand.Create<NodeTreePanel>(ItemButtonClicked);
            NewPanelCommand = ReactiveCommand.Create<string>(OnNewPanel);
            FloatPanelCommand = ReactiveCommand.Create<string>(OnFloatPanel);

            SnapshotNodeTreeCommand = ReactiveCommand.Create<string>(SnapshotNodeTree);

            ResetDefaultCommand = ReactiveCommand.Create(OnResetDefault);
            ShowAllNodesCommand = ReactiveCommand.Create(OnShowAllNodes);
            ExpandAllCommand = ReactiveCommand.Create<string>(OnExpandAll);

            // From here on, other view models reach this object through Instance. The snapshot and
            // option steps below run after it is set.
            Instance = this;

            InitSnapshot();
            InitNodeTreeItemOption();
        }

        /// <summary>
        /// The command parameter "1" expands all thirteen roots. Any other value, including null,
        /// collapses them. Only the root objects are called; what Expand and Collapse do to
        /// descendants is up to those types.
        /// </summary>
        private void OnExpandAll(string args)
        {
            var isExpandAll = args == "1";
            if (isExpandAll)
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
        /// Replaces Snapshot0 with the version's default layout, then loads it with n = -1, so
        /// every default root is shown without an empty-slot message or recall mark.
        /// </summary>
        private void OnShowAllNodes()
        {
            DefaultNodeTreeNode();
            LoadNodeTree(-1);
        }

        /// <summary>
        /// Restores the factory option set. Each false assignment removes its root through the
        /// property setters, and SnapshotCountIdx = 2 leaves two snapshot buttons. The default
        /// layout is then rebuilt and loaded into the main tree.
        /// </summary>
        private void OnResetDefault()
        {
            SnapshotCountIdx = 2;
            IsCollection = Version == VersionControl.Scriptor;
            IsGroups = true;
            IsImports = true;
            IsCategories = true;
            IsCloudPacks = true;
            // Stores defaults to on only when AvailablePSENode passes, which requires an
            // activated, non-Media license and an unexpired PSELibrary.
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
        /// Shows a warning message and returns. The panel name passed by the command is not used.
        /// </summary>
        private void OnFloatPanel(string arg)
        {
            Utils.ShowInfoMessage(LogEventType.Warning, "Floating Panels is Currently Disabled:",
                "We are awaiting a bug fix from the UI Framework Developers and we will enabled it once fixed.");
            return;
        }

        /// <summary>
        /// Creates every root and fills the locally persisted ones: favorite and recent searches,
        /// play history, paths and transfers. Each root except UCS gets a PropertyChanged handler.
        /// NodeTreePairs is rebuilt at the end, so nothing that looks up roots by name can run
        /// before this method.
        /// </summary>
        private void InitFillNodeTree()
        {
            // UCS gets no PropertyChanged handler, so its expanded and pinned changes are not
            // mirrored into Snapshot0 the way the other roots' are.
            UCS = new UCSModel()
            {
                Id = "UCS",
                Title = "UCS",
                Children = new ObservableCollection<IChildItemBase>(),
                FontSize = (double)NodeTreeFontSize
            };

            Imports = new ImportRoot()
            {
                Id = "Imports",
                Title = "Imports",
                Children = new ObservableCollection<IChildItemBase>(),
                Version = MainWindowViewModel.Instance.Version,
                FontSize = (double)NodeTreeFontSize
            };
            // The sender is the root itself. IsExpanded and IsPinned changes are copied into the
            // Snapshot0 entry with the same Id, and other property names are ignored. The same
            // handler shape is repeated for each root below.
            Imports.PropertyChanged += (s, e) =>
            {
                var item = s as IChildItemBase;
                if (e.PropertyName == nameof(IChildItemBase.IsExpanded))
                {
                    ChangeDefaultSnapshotIsExpandedProperty(item.Id, item.IsExpanded);
                }
                else if (e.PropertyName == nameof(IChildItemBase.IsPinned))
                {
                    ChangeDefaultSnapshotIsPinnedProperty(item.Id, item.IsPinned);
                }
            };

            Groups = new GroupRoot()
            {
                Id = "Groups",
                Title = "Groups",
                Children = new ObservableCollection<IChildItemBase>(),
                Version = MainWindowViewModel.Instance.Version,
                FontSize = (double)NodeTreeFontSize
            };
            Groups.PropertyChanged += (s, e) =>
            {
                var item = s as IChildItemBase;
                if (e.PropertyName == nameof(IChildItemBase.IsExpanded))
                {
                    ChangeDefaultSnapshotIsExpandedProperty(item.Id, item.IsExpanded);
                }
                else if (e.PropertyName == nameof(IChildItemBase.IsPinned))
                {
                    ChangeDefaultSnapshotIsPinnedProperty(item.Id, item.IsPinned);
                }
            };

            CloudPacks = new CloudPackRoot()
            {
                Id = "CloudPacks",
                Title = "CloudPacks",
                Children = new ObservableCollection<IChildItemBase>(),
                Version = MainWindowViewModel.Instance.Version,
                FontSize = (double)NodeTreeFontSize
            };
            CloudPacks.PropertyChanged += (s, e) =>
            {
                var item = s as IChildItemBase;
                if (e.PropertyName == nameof(IChildItemBase.IsExpanded))
                {
                    ChangeDefaultSnapshotIsExpandedProperty(item.Id, item.IsExpanded);
                }
                else if (e.PropertyName == nameof(IChildItemBase.IsPinned))
                {
                    ChangeDefaultSnapshotIsPinnedProperty(item.Id, item.IsPinned);
                }
            };

            Stores = new StoreRoot()
            {
                Id = "Stores",
                Title = "Stores",
                Children = new ObservableCollection<IChildItemBase>(),
                Version = MainWindowViewModel.Instance.Version,
                FontSize = (double)NodeTreeFontSize
            };
            Stores.PropertyChanged += (s, e) =>
            {
                var item = s as IChildItemBase;
                if (e.PropertyName == nameof(IChildItemBase.IsExpanded))
                {
                    ChangeDefaultSnapshotIsExpandedProperty(item.Id, item.IsExpanded);
                }
                else if (e.PropertyName == nameof(IChildItemBase.IsPinned))
                {
                    ChangeDefaultSnapshotIsPinnedProperty(item.Id, item.IsPinned);
                }
            };

            // The fixed Id and SKU string keep this entry distinct from packs loaded from the
            // database. The icon file is looked up in the application's pack icon folder.
            PSELibrary = new PSEItem()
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
                FontSize = (double)NodeTreeFontSize
            };
            SESLibrary = new SESItem()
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
                FontSize = (double)NodeTreeFontSize
            };
            // PSELibrary is always added. SESLibrary is added only if the license check passes
            // now; otherwise UpdateVersion can add it later.
            Stores.Children.Add(PSELibrary);
            if(AvailableSESNode())
                Stores.Children.Add(SESLibrary);

            FavoriteSearches = new FavoriteSearchRoot()
            {
                Id = "FavoriteSearches",
                Title = "Favorite Searches",
                Children = new ObservableCollection<IChildItemBase>(),
                Version = MainWindowViewModel.Instance.Version,
                FontSize = (double)NodeTreeFontSize
            };
            FavoriteSearches.PropertyChanged += (s, e) =>
            {
                var item = s as IChildItemBase;
                if (e.PropertyName == nameof(IChildItemBase.IsExpanded))
                {
                    ChangeDefaultSnapshotIsExpandedProperty(item.Id, item.IsExpanded);
                }
                else if (e.PropertyName == nameof(IChildItemBase.IsPinned))
                {
                    ChangeDefaultSnapshotIsPinnedProperty(item.Id, item.IsPinned);
                }
            };
            // Every stored favorite becomes one node, with no count limit. The saved value is used
            // both as title and value, and SearchBlocks are wrapped into SearchBlockViewModel
            // instances.
            if (elvezoOptions.Instance.SearchStoreOption.FavoriteSearchStores != null)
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
                        SearchBlocks = item.SearchBlocks
                            .Select((x, SearchBlockViewModel) => new SearchBlockViewModel(x)).ToList(),
                        Version = MainWindowViewModel.Instance.Version,
                        FontSize = (double)NodeTreeFontSize
                    });
                }
            }

            RecentSearches = new RecentSearchRoot()
            {
                Id = "RecentSearches",
                Title = "Recent Searches",
                Children = new ObservableCollection<IChildItemBase>(),
                Version = MainWindowViewModel.Instance.Version,
                FontSize = (double)NodeTreeFontSize
            };
            RecentSearches.PropertyChanged += (s, e) =>
            {
                var item = s as IChildItemBase;
                if (e.PropertyName == nameof(IChildItemBase.IsExpanded))
                {
                    ChangeDefaultSnapshotIsExpandedProperty(item.Id, item.IsExpanded);
                }
                else if (e.PropertyName == nameof(IChildItemBase.IsPinned))
                {
                    ChangeDefaultSnapshotIsPinnedProperty(item.Id, item.IsPinned);
                }
            };
            // Recent searches are capped by MaxShownRSearches. Because max is decremented before
            // the check, a limit of 3 yields three nodes, and a limit of 0 or below still yields
            // one node before the loop breaks.
            if (elvezoOptions.Instance.SearchStoreOption.RecentSearchStores != null)
            {
                // int.Parse throws FormatException on a non-numeric setting, and that exception
                // escapes the constructor.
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
                        SearchBlocks = item.SearchBlocks
                            .Select(x => new SearchBlockViewModel(x)).ToList(),
                        Version = MainWindowViewModel.Instance.Version,
                        FontSize = (double)NodeTreeFontSize
                    });
                    if (max <= 0)
                        break;
                }
            }

            History = new HistoryRoot()
            {
                Id = "History",
                Title = "Play History",
                Children = new ObservableCollection<IChildItemBase>(),
                Version = MainWindowViewModel.Instance.Version,
                FontSize = (double)NodeTreeFontSize
            };
            History.PropertyChanged += (s, e) =>
            {
                var item = s as IChildItemBase;
                if (e.PropertyName == nameof(IChildItemBase.IsExpanded))
                {
                    ChangeDefaultSnapshotIsExpandedProperty(item.Id, item.IsExpanded);
                }
                else if (e.PropertyName == nameof(IChildItemBase.IsPinned))
                {
                    ChangeDefaultSnapshotIsPinnedProperty(item.Id, item.IsPinned);
                }
            };
            // Play history uses the same cap, but skipped PERF entries have already consumed part
            // of it. With a limit of 2, where the first entry is skipped and the second is added,
            // max reaches 0 and the loop stops after one node.
            if (elvezoOptions.Instance.HistoryStoreOption.PlayHistoryStores != null)
            {
                var max = int.Parse(elvezoOptions.Instance.NodeTreeOption.MaxShownPlayHistory);
                foreach (var sound in elvezoOptions.Instance.HistoryStoreOption.PlayHistoryStores)
                {
                    max--;

                    var soundPath = "";
                    // For web folders the path is rebuilt each time by plain concatenation of
                    // folder and filename, overwriting sound.path. For local folders Path.Combine
                    // is used, and sound.path is filled only when it was empty.
                    if (sound.folder.StartsWith("http"))
                    {
                        sound.path = sound.folder + sound.filename;
                        soundPath = sound.path;
                    }
                    else
                    {
                        soundPath = Path.Combine(sound.folder, sound.filename);
                        if (string.IsNullOrEmpty(sound.path))
                            sound.path = soundPath;
                    }

                    // Skip missing PERF files silently in NodeTree
                    if (sound.filename.Contains("PERF-") && !IsCloudSound(sound) && !File.Exists(soundPath))
                    {
                        Utils.DeepLogWrite($"Skipping missing PERF file: {soundPath}");
                        continue;
                    }

                    // IsCloudSound decrypts an encrypted folder before testing for an http prefix.
                    // Cloud entries then get UpdateRealPath before their node is built.
                    var isCloud = IsCloudSound(sound);
                    if (isCloud)
                    {
                        sound.UpdateRealPath(false, "", MainWindowViewModel.Instance.strUserID);
                    }
                    // The tooltip shows sound.path as set above. IsPerfFile and IsCloudFile let
                    // the item render those sounds differently.
                    History.Children.Add(new HistoryItem()
                    {
                        Title = sound.filename,
                        Sound = sound,
                        ToolTip = sound.path,
                        IsPerfFile = sound.filename.Contains("PERF-"),
                        IsCloudFile = isCloud,
                        Version = MainWindowViewModel.Instance.Version,
                        FontSize = (double)NodeTreeFontSize
                    });
                    if (max <= 0)
                        break;
                }
            }

            Paths = new PathRoot()
            {
                Id = "Paths",
                Title = "Paths",
                Children = new ObservableCollection<IChildItemBase>(),
                Version = MainWindowViewModel.Instance.Version,
                FontSize = (double)NodeTreeFontSize
            };
            Paths.PropertyChanged += (s, e) =>
            {
                var item = s as IChildItemBase;
                if (e.PropertyName == nameof(IChildItemBase.IsExpanded))
                {
                    ChangeDefaultSnapshotIsExpandedProperty(item.Id, item.IsExpanded);
                }
                else if (e.PropertyName == nameof(IChildItemBase.IsPinned))
                {
                    ChangeDefaultSnapshotIsPinnedProperty(item.Id, item.IsPinned);
                }
            };
            // Must run after Paths is created, because it clears and fills Paths.Children.
            ReadTransferPaths();

            Xfers = new XferRoot()
            {
                Id = "Xfers",
                Title = "Xfers",
                Children = new ObservableCollection<IChildItemBase>(),
                Version = MainWindowViewModel.Instance.Version,
                FontSize = (double)NodeTreeFontSize
            };
            Xfers.PropertyChanged += (s, e) =>
            {
                var item = s as IChildItemBase;
                if (e.PropertyName == nameof(IChildItemBase.IsExpanded))
                {
                    ChangeDefaultSnapshotIsExpandedProperty(item.Id, item.IsExpanded);
                }
                else if (e.PropertyName == nameof(IChildItemBase.IsPinned))
                {
                    ChangeDefaultSnapshotIsPinnedProperty(item.Id, item.IsPinned);
                }
            };
            // Transfers use the same cap. When an output file exists, the node is titled after it,
            // its tooltip lists source and output on two lines, and the play-target button is
            // shown. Otherwise the node is titled after the source and the button is hidden.
            if (elvezoOptions.Instance.XferStoreOption.XferStores != null)
            {
                var max = int.Parse(elvezoOptions.Instance.NodeTreeOption.MaxShownXfers);
                foreach (var xfer in elvezoOptions.Instance.XferStoreOption.XferStores)
                {
                    max--;
                    if (xfer.outputFilename != null)
                    {
                        Xfers.Children.Add(new XferItem()
                        {
                            Title = Path.GetFileNameWithoutExtension(xfer.outputFilename),
                            tagModel = xfer,
                            ToolTip = xfer.sFullPath + "\r\n" + xfer.outputFilename,
                            Version = MainWindowViewModel.Instance.Version,
                            ShowPlayTargetButton = true,
                            FontSize = (double)NodeTreeFontSize
                        });
                    }
                    else
                    {
                        Xfers.Children.Add(new XferItem()
                        {
                            Title = Path.GetFileNameWithoutExtension(xfer.sFullPath),
                            tagModel = xfer,
                            ToolTip = xfer.sFullPath,
                            Version = MainWindowViewModel.Instance.Version,
                            ShowPlayTargetButton = false,
                            FontSize = (double)NodeTreeFontSize
                        });
                    }
                    if (max <= 0)
                        break;
                }
            }

            // Filled with ten fixed items that carry titles only. No data source is read for this
            // root.
            Wwise = new WwiseRoot()
            {
                Id = "Wwise",
                Title = "Wwise",
                Children = new ObservableCollection<IChildItemBase>()
                {
                    new WwiseItem() {Title = "Green 01"},
                    new WwiseItem() {Title = "Green 02"},
                    new WwiseItem() {Title = "Green 03"},
                    new WwiseItem() {Title = "Green 04"},
                    new WwiseItem() {Title = "Green 06"},
                    new WwiseItem() {Title = "Purple 01"},
                    new WwiseItem() {Title = "Purple 02"},
                    new WwiseItem() {Title = "Purple 03"},
                    new WwiseItem() {Title = "Purple 04"},
                    new WwiseItem() {Title = "Purple 05"},
                },
                Version = MainWindowViewModel.Instance.Version,
                FontSize = (double)NodeTreeFontSize
            };
            Wwise.PropertyChanged += (s, e) =>
            {
                var item = s as IChildItemBase;
                if (e.PropertyName == nameof(IChildItemBase.IsExpanded))
                {
                    ChangeDefaultSnapshotIsExpandedProperty(item.Id, item.IsExpanded);
                }
                else if (e.PropertyName == nameof(IChildItemBase.IsPinned))
                {
                    ChangeDefaultSnapshotIsPinnedProperty(item.Id, item.IsPinned);
                }
            };

            // The tweaker root is not registered in NodeTreePairs. It is reached only as a child
            // of Modules, which GetTweakerSlot relies on.
            var tweakerRoot = new TweakerRoot()
            {
                Title = "TWEAKER",
                FontSize = (double)NodeTreeFontSize
            };
            
            // Create 8 tweaker slots
            for (int i = 0; i < 8; i++)
            {
                // Slots are indexed 0..7 and titled 1..8. `slot` is declared inside the loop, so
                // each click lambda below captures its own slot rather than the last one.
                var slot = new TweakerSlotItem()
                {
                    SlotIndex = i,
                    Title = $"Slot {i + 1}",
                    FontSize = (double)NodeTreeFontSize
                };
                
                slot.InitializeSlot();
                
                // A slot takes its colour from the sampler slot with the same index when the
                // sampler returns one. Otherwise it keeps whatever InitializeSlot set.
                var samplerSlot = SamplerService.Instance.GetSlot(i);
                if (samplerSlot != null)
                {
                    slot.SlotColor = samplerSlot.SlotColor;
                }
                
                // Clicks are routed back here so playback and waveform-state bookkeeping happen in
                // OnTweakerSlotClicked.
                slot.OnDoClickedCallBack = () => OnTweakerSlotClicked(slot);
                
                tweakerRoot.Children.Add(slot);
            }
            
            Modules = new ModuleRoot()
            {
                Id = "Modules",
                Title = "Modules",
                Children = new ObservableCollection<IChildItemBase>() { tweakerRoot },
                Version = MainWindowViewModel.Instance.Version,
                FontSize = (double)NodeTreeFontSize
            };
            Modules.PropertyChanged += (s, e) =>
            {
                var item = s as IChildItemBase;
                if (e.PropertyName == nameof(IChildItemBase.IsExpanded))
                {
                    ChangeDefaultSnapshotIsExpandedProperty(item.Id, item.IsExpanded);
                }
                else if (e.PropertyName == nameof(IChildItemBase.IsPinned))
                {
                    ChangeDefaultSnapshotIsPinnedProperty(item.Id, item.IsPinned);
                }
            };

            Collections = new CollectionModel()
            {
                Id = "Collections",
                Title = "Collections",
                Children = new ObservableCollection<IChildItemBase>(),
                Version = MainWindowViewModel.Instance.Version,
                FontSize = (double)NodeTreeFontSize
            };
            Collections.PropertyChanged += (s, e) =>
            {
                var item = s as IChildItemBase;
                if (e.PropertyName == nameof(IChildItemBase.IsExpanded))
                {
                    ChangeDefaultSnapshotIsExpandedProperty(item.Id, item.IsExpanded);
                }
                else if (e.PropertyName == nameof(IChildItemBase.IsPinned))
                {
                    ChangeDefaultSnapshotIsPinnedProperty(item.Id, item.IsPinned);
                }
            };

            // Clearing first lets this method run again without Dictionary.Add throwing on
            // duplicate keys. The keys equal the roots' Id values, which is what the snapshot
            // helpers match on.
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
        /// Restarts the database-backed reads, passing isNew on to ReadCloudPacks for auto-adding,
        /// and clears search-bar blocks that may point at reloaded data. The live layout is then
        /// reapplied. The list returned by FillNodeTreeData is not used here.
        /// </summary>
        public void ReloadNodeTree(bool isNew = false)
        {
            FillNodeTreeData(isNew);

            SearchBarViewModel.Instance.RemoveBlockWhenDBIsReloaded();

            InitSnapshot();
        }

        /// <summary>
        /// n is the zero-based slot index from the button's command parameter. Holding Ctrl or Cmd
        /// stores the current layout into that slot; a plain click recalls it. Convert.ToInt32
        /// throws FormatException on non-numeric text.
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
            // The mark uses a one-based number: slot 0 reports "Snapshot 1 Stored".
            Utils.SetMark($"Snapshot {n + 1} Stored", true);
        }

        /// <summary>
        /// Captures the Id, IsExpanded and IsPinned of the roots currently in the main tree, in
        /// display order. Slots 0..5 go to Snapshot1..Snapshot6, and any other n, such as -1 from
        /// ItemButtonClicked, overwrites the live Snapshot0. The options are then saved, and
        /// failures are logged and swallowed.
        /// </summary>
        private void SaveSnapshot(int n)
        {
            try
            {
                Utils.DeepLogWrite($"Saving Snapshot {n}... 01");
                // This is a deferred LINQ query. It runs once for the log loop and again for each
                // List constructor below, so the stored list holds freshly created SnapshotOption
                // objects.
                var items = CommonTreeViewModel.Items.Select(x =>
                    new SnapshotOption()
                    {
                        Name = x.Id,
                        IsExpanded = x.IsExpanded,
                        IsPinned = x.IsPinned
                    });
                Utils.DeepLogWrite($"Saving Snapshot {n}... 02");
                foreach (var x in items)
                {
                    Utils.DeepLogWrite($"Saving Snapshot {n}... {x.Name}");
                }

                Utils.DeepLogWrite($"Saving Snapshot {n}... 03");
                if (n == 0)
                {
                    elvezoOptions.Instance.NodeTreeSnapshotOption.Snapshot1 = new List<SnapshotOption>(items);
                }
                else if (n == 1)
                {
                    elvezoOptions.Instance.NodeTreeSnapshotOption.Snapshot2 = new List<SnapshotOption>(items);
                }
                else if (n == 2)
                {
                    elvezoOptions.Instance.NodeTreeSnapshotOption.Snapshot3 = new List<SnapshotOption>(items);
                }
                else if (n == 3)
                {
                    elvezoOptions.Instance.NodeTreeSnapshotOption.Snapshot4 = new List<SnapshotOption>(items);
                }
                else if (n == 4)
                {
                    elvezoOptions.Instance.NodeTreeSnapshotOption.Snapshot5 = new List<SnapshotOption>(items);
                }
                else if (n == 5)
                {
                    elvezoOptions.Instance.NodeTreeSnapshotOption.Snapshot6 = new List<SnapshotOption>(items);
                }
                else 
                {
                    elvezoOptions.Instance.NodeTreeSnapshotOption.Snapshot0 = new List<SnapshotOption>(items);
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

        /// <summary>
        /// Reapplies the live layout. n = -1 means Snapshot0, with the default list used when it is
        /// empty.
        /// </summary>
        private void InitSnapshot()
        {
            LoadNodeTree(-1);
        }

        /// <summary>
        /// Rebuilds the separate dock panels recorded in NodeTreeSnapshotOption.NodeTrees, skipping
        /// roots the current version does not offer, then brings one panel forward. An empty name
        /// or "NodeTree" shows the main tree, and "UCS" activates the UCS node only when IsUCSPanel
        /// is set.
        /// </summary>
        public void InitNodeTrees(string selectedNodeTree)
        {
            NodeTrees.Clear();

            if (elvezoOptions.Instance.NodeTreeSnapshotOption == null)
                return;

            var snapshot = elvezoOptions.Instance.NodeTreeSnapshotOption;
            if (snapshot.NodeTrees != null)
            {
                foreach (var item in snapshot.NodeTrees)
                {
                    // The same version filters as LoadNodeTree, so a panel saved under a higher
                    // version is not recreated after a downgrade.
                    if (Version != VersionControl.Scriptor && item.Name == "Collections") {
                        continue;
                    }
                    if (Version <= VersionControl.Classic && item.Name == "Groups") {
                        continue;
                    }
                    if (Version <= VersionControl.Classic && item.Name == "FavoriteSearches") {
                        continue;
                    }
                    if (Version <= VersionControl.Classic && item.Name == "Modules") {
                        continue;
                    }
                    if (Version <= VersionControl.Classic && item.Name == "Wwise") {
                        continue;
                    }
                    // Only the panel whose name matches selectedNodeTree is created as active; the
                    // others are added in the background.
                    NewPanel(item.Name, selectedNodeTree == item.Name);
                }
            }

            if (selectedNodeTree == "" || selectedNodeTree == "NodeTree")
            {
                elvezoFactory.Instance.ShowNodeTreeItem(this);
                return;
            }

            // A name with no created panel, for example one filtered out by version above, is
            // ignored and nothing is brought forward.
            if (selectedNodeTree != "UCS")
            {
                if (NodeTrees.ContainsKey(selectedNodeTree))
                    elvezoFactory.Instance.ShowNodeTreeItem(NodeTrees[selectedNodeTree]);
            }

            if (selectedNodeTree == "UCS" && elvezoOptions.Instance.NodeTreeOption.IsUCSPanel)
            {
                elvezoFactory.Instance.ActivateUCSNode();
            }
        }

        /// <summary>
        /// Builds the version's default layout. The list is assigned to Snapshot0 before it is
        /// filled, so Snapshot0 ends up holding these entries too. List order becomes display
        /// order. UCS, Wwise and Modules are not included.
        /// </summary>
        private List<SnapshotOption> DefaultNodeTreeNode() {
            var items = new List<SnapshotOption>();
            elvezoOptions.Instance.NodeTreeSnapshotOption.Snapshot0 = items;
            items.Add(new SnapshotOption()
            {
                Name = "Imports",
                IsExpanded = false,
                IsPinned = false
            });
            // Groups is included above Classic. FillNodeTreeData uses Enterprise and above for its
            // initial list, and LoadNodeTree filters Groups at Classic or below.
            if (MainWindowViewModel.Instance.Version > VersionControl.Classic)
            {
                items.Add(new SnapshotOption()
                {
                    Name = "Groups",
                    IsExpanded = false,
                    IsPinned = false
                });
            }
            items.Add(new SnapshotOption()
            {
                Name = "CloudPacks",
                IsExpanded = false,
                IsPinned = false
            });
            // Stores is included only above Media and when AvailablePSENode passes, matching the
            // default that OnResetDefault gives IsStores.
            if (MainWindowViewModel.Instance.Version > VersionControl.Media &&
                AvailablePSENode())
            {
                items.Add(new SnapshotOption()
                {
                    Name = "Stores",
                    IsExpanded = false,
                    IsPinned = false
                });
            }
            if (MainWindowViewModel.Instance.Version == VersionControl.Scriptor) {
                items.Add(new SnapshotOption()
                {
                    Name = "Collections",
                    IsExpanded = false,
                    IsPinned = false
                });
            }
            if (MainWindowViewModel.Instance.Version >= VersionControl.Enterprise)
            {
                items.Add(new SnapshotOption()
                {
                    Name = "FavoriteSearches",
                    IsExpanded = false,
                    IsPinned = false
                });
            }
            items.Add(new SnapshotOption()
            {
                Name = "RecentSearches",
                IsExpanded = false,
                IsPinned = false
            });
            items.Add(new SnapshotOption()
            {
                Name = "History",
                IsExpanded = false,
                IsPinned = false
            });
            items.Add(new SnapshotOption()
            {
                Name = "Paths",
                IsExpanded = false,
                IsPinned = false
            });
            items.Add(new SnapshotOption()
            {
                Name = "Xfers",
                IsExpanded = false,
                IsPinned = false
            });
            return items;
        }

        /// <summary>
        /// n = -1 loads the live Snapshot0, falling back to the default layout when it is empty. n
        /// = 0..5 loads Snapshot1..Snapshot6. After a non-empty load, the main tree is rebuilt from
        /// NodeTreePairs in list order, with each root's expanded and pinned state restored from
        /// its entry.
        /// </summary>
        private void LoadNodeTree(int n)
        {
            try {
                Utils.DeepLogWrite($"Loading Snapshot {n}... 01");
                var items = elvezoOptions.Instance.NodeTreeSnapshotOption.Snapshot0;

                // Check Default Snapshot
                if (items == null || items.Count == 0)
                {
                    Utils.DeepLogWrite($"Loading Snapshot {n}... 02");
                    // DefaultNodeTreeNode also stores the new list in Snapshot0, so the next n =
                    // -1 load finds it directly.
                    items = DefaultNodeTreeNode();
                }

                Utils.DeepLogWrite($"Loading Snapshot {n}... 03");
                if (n == 0)
                {
                    items = elvezoOptions.Instance.NodeTreeSnapshotOption.Snapshot1;
                }
                else if (n == 1)
                {
                    items = elvezoOptions.Instance.NodeTreeSnapshotOption.Snapshot2;
                }
                else if (n == 2)
                {
                    items = elvezoOptions.Instance.NodeTreeSnapshotOption.Snapshot3;
                }
                else if (n == 3)
                {
                    items = elvezoOptions.Instance.NodeTreeSnapshotOption.Snapshot4;
                }
                else if (n == 4)
                {
                    items = elvezoOptions.Instance.NodeTreeSnapshotOption.Snapshot5;
                }
                else if (n == 5)
                {
                    items = elvezoOptions.Instance.NodeTreeSnapshotOption.Snapshot6;
                }

                Utils.DeepLogWrite($"Loading Snapshot {n}... 04");

                // Only numbered slots are checked for emptiness. The n = -1 path was already given
                // the default list, so it never reaches the message.
                if (n >= 0)
                {
                    if (items == null || items.Count == 0)
                    {
                        // The message names the modifier that SnapshotNodeTree checks: CMD on
                        // macOS, CTRL elsewhere. Returning here leaves the tree unchanged.
                        var holdkey = "'CTRL'";
                        if (Utils.IsMacOS())
                        {
                            holdkey = "'CMD'";
                        }
                        Utils.ShowInfoMessage(LogEventType.Information,
                            $"NodeTree Snaphot {n + 1} is Currently Empty:",
                            $"Hold {holdkey} while clicking the snapshot to store current NodeTree state.");
                        return;
                    }
                }

                Utils.DeepLogWrite($"Loading Snapshot {n}... 05");
                // The tree is emptied only after the empty-slot check, so recalling an empty slot
                // does not blank the display.
                CommonTreeViewModel.Clear();
                foreach (var item in items)
                {
                    Utils.DeepLogWrite($"Loading Snapshot {n}... {item.Name}");
                    if (Version != VersionControl.Scriptor && item.Name == "Collections") {
                        continue;
                    }
                    if (Version <= VersionControl.Classic && item.Name == "Groups") {
                        continue;
                    }
                    if (Version <= VersionControl.Classic && item.Name == "FavoriteSearches") {
                        continue;
                    }
                    if (Version <= VersionControl.Classic && item.Name == "Modules") {
                        continue;
                    }
                    if (Version <= VersionControl.Classic && item.Name == "Wwise") {
                        continue;
                    }
                    // Names not registered in NodeTreePairs, such as entries saved by another
                    // build of the options, are skipped without error.
                    if (NodeTreePairs.ContainsKey(item.Name))
                    {
                        // Setting these raises the roots' PropertyChanged, which copies the values
                        // into the current Snapshot0 entries through the ChangeDefaultSnapshot
                        // helpers.
                        NodeTreePairs[item.Name].IsExpanded = item.IsExpanded;
                        NodeTreePairs[item.Name].IsPinned = item.IsPinned;
                        CommonTreeViewModel.Add(NodeTreePairs[item.Name]);
                    }
                }

                Utils.DeepLogWrite($"Loading Snapshot {n}... 06");
                if (n >= 0)
                {
                    // A recalled slot's list becomes the live layout by reference, so Snapshot0
                    // and that slot share the same SnapshotOption objects from here on.
                    elvezoOptions.Instance.NodeTreeSnapshotOption.Snapshot0 = items;
                }

                // True for every slot recall. For the n = -1 path, n + 1 is 0 and no mark is
                // shown. Slot n = 2 reports "Snapshot 3 Recalled".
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

        public void RemoveNodeTree(string arg)
        {
            // Only stops tracking the panel. The next NewPanel call with this name creates a fresh
            // dockable instead of activating the old one.
            if (NodeTrees.ContainsKey(arg))
            {
                NodeTrees.Remove(arg);
            }
        }

        /// <summary>
        /// If a panel with this name is already open, it is brought forward. Otherwise a new one is
        /// created and docked, and its name is recorded in NodeTreeSnapshotOption.NodeTrees so that
        /// InitNodeTrees can recreate it. arg must be a name GetItem knows, because item.Id is read
        /// below.
        /// </summary>
        private void NewPanel(string arg, bool isSelected)
        {
            if (NodeTrees.ContainsKey(arg))
            {
                ActivateSubView(NodeTrees[arg]);
                return;
            }

            // UCS uses the shared UCSTreeViewModel singleton instead of a wrapper. AddSubView
            // activates it with its default argument, and it is not recorded in the saved panel
            // list.
            if (arg == "UCS")
            {
                AddSubView(NodeTree.UCSTreeViewModel.Instance);
                NodeTrees.Add(arg, NodeTree.UCSTreeViewModel.Instance);
                if (isSelected)
                {
                    ActivateSubView(NodeTree.UCSTreeViewModel.Instance);
                }
                return;
            }

            var node = CreateItemViewModel(arg);
            NodeTrees.Add(arg, node);
            // isSelected decides whether the new dockable becomes the active, focused one in the
            // dock.
            AddSubView(node, isSelected);
            if (elvezoOptions.Instance.NodeTreeSnapshotOption.NodeTrees == null)
                elvezoOptions.Instance.NodeTreeSnapshotOption.NodeTrees = new List<SnapshotOption>();

            var item = GetItem(arg);
            // The saved panel list keeps one entry per name. The first-seen expanded and pinned
            // values are kept, and later opens do not update them.
            var exist = elvezoOptions.Instance.NodeTreeSnapshotOption.NodeTrees.Where(x => x.Name == item.Id)
                .FirstOrDefault();
            if (exist == null)
            {
                elvezoOptions.Instance.NodeTreeSnapshotOption.NodeTrees.Add(new SnapshotOption()
                {
                    Name = item.Id,
                    IsExpanded = item.IsExpanded,
                    IsPinned = item.IsPinned
                });
            }
        }

        private void OnNewPanel(string arg)
        {
            NewPanel(arg, true);
        }

        /// <summary>
        /// The enum member's name is the lookup key, so NodeTreePanel.History maps to "History". An
        /// open panel is focused first. Otherwise, without Ctrl or Cmd, the main tree is narrowed
        /// to this root plus pinned roots; with the modifier, the root is added alongside the
        /// others. Either way the result is saved into Snapshot0.
        /// </summary>
        public void ItemButtonClicked(NodeTreePanel panel)
        {
            var arg = panel.ToString();
            if (NodeTrees.ContainsKey(arg))
            {
                ActivateSubView(NodeTrees[arg]);
                return;
            }

            if (NodeTreePairs.ContainsKey(arg))
            {
                if (!Utils.IsCtrlOrCMDKeyDown())
                {
                    SetVisibleAllItem(false);
                    // ClearUnpinnedItems removes only unpinned roots, so pinned ones stay in the
                    // grid next to the chosen root.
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
                // n = -1 falls to the final branch of SaveSnapshot, making this click's layout the
                // live Snapshot0.
                SaveSnapshot(-1);
            }
        }

        /// <summary>
        /// Wraps a single root in its own CommonTreeDataGridViewModel for a separate dock panel.
        /// The root object is the same one the main tree shows, so expansion and contents are
        /// shared. An unknown name yields a plain Tool with no content.
        /// </summary>
        private Tool CreateItemViewModel(string arg)
        {
            bool isClassic = MainWindowViewModel.Instance.Version <= VersionControl.Classic;
            switch (arg)
            {
                // The CanFloat set here is assigned again by AddSubView from the Version property.
                case "Imports": return new NodeTree.CommonTreeDataGridViewModel(new List<IChildItemBase>() { Imports })
                    {Id = "Imports", Title = "Imports", CanClose = true, CanFloat = !isClassic };
                case "Groups": return new NodeTree.CommonTreeDataGridViewModel(new List<IChildItemBase>() { Groups })
                    {Id = "Groups", Title = "Groups", CanClose = true, CanFloat = !isClassic };
                case "CloudPacks": return new NodeTree.CommonTreeDataGridViewModel(new List<IChildItemBase>() { CloudPacks })
                    {Id = "CloudPacks", Title = "CloudPacks", CanClose = true, CanFloat = !isClassic };
                case "Stores": return new NodeTree.CommonTreeDataGridViewModel(new List<IChildItemBase>() { Stores })
                    {Id = "Stores", Title = "Stores", CanClose = true, CanFloat = !isClassic };
                case "FavoriteSearches":
                    return new NodeTree.CommonTreeDataGridViewModel(new List<IChildItemBase>() { FavoriteSearches })
                        {Id = "FavoriteSearches", Title = "Favorites", CanClose = true, CanFloat = !isClassic };
                case "RecentSearches":
                // Only the recents panel gets its own option menu, supplied by
                // NodeTreeOptionMenuItemProvider.
                var vm = new NodeTree.CommonTreeDataGridViewModel(new List<IChildItemBase>() { RecentSearches })
                    {Id = "RecentSearches", Title = "Recents", CanClose = true, CanFloat = !isClassic };

                    vm.OptionMenuItems = new ObservableCollection<elvezo.Model.Menu.BHMenuItemBase>(Menus.NodeTreeOptionMenuItemProvider.GetRecentSearchesOptionMenuItems());
                    return vm;
                case "History": return new NodeTree.CommonTreeDataGridViewModel(new List<IChildItemBase>() { History })
                    {Id = "History", Title = "History", CanClose = true, CanFloat = !isClassic };
                case "Paths": return new NodeTree.CommonTreeDataGridViewModel(new List<IChildItemBase>() { Paths })
                    {Id = "Paths", Title = "Paths", CanClose = true, CanFloat = !isClassic };
                case "Collections": return new NodeTree.CommonTreeDataGridViewModel(new List<IChildItemBase>() { Collections })
                    {Id = "Collections", Title = "Collections", CanClose = true, CanFloat = !isClassic };
                case "Xfers": return new NodeTree.CommonTreeDataGridViewModel(new List<IChildItemBase>() { Xfers })
                    {Id = "Xfers", Title = "Xfers", CanClose = true, CanFloat = !isClassic };
                case "Wwise": return new NodeTree.CommonTreeDataGridViewModel(new List<IChildItemBase>() { Wwise })
                    {Id = "Wwise", Title = "Wwise", CanClose = true, CanFloat = !isClassic };
                case "Modules": return new NodeTree.CommonTreeDataGridViewModel(new List<IChildItemBase>() { Modules })
                    {Id = "Modules", Title = "Modules", CanClose = true, CanFloat = !isClassic };
                default: return new Tool();
            }
        }

        /// <summary>
        /// Returns the root for a panel name. UCS and unknown names return null, which is why
        /// NewPanel handles UCS before calling it.
        /// </summary>
        private IChildItemBase GetItem(string arg)
        {
            switch (arg)
            {
                case "Imports": return Imports;
                case "Groups": return Groups;
                case "CloudPacks": return CloudPacks;
                case "Stores": return Stores;
                case "FavoriteSearches": return FavoriteSearches;
                case "RecentSearches": return RecentSearches;
                case "History": return History;
                case "Paths": return Paths;
                case "Collections": return Collections;
                case "Xfers": return Xfers;
                case "Wwise": return Wwise;
                case "Modules": return Modules;
                default: return null;
            }
        }

        /// <summary>
        /// Floating is allowed above Classic, dragging and dropping only above Enterprise. The
        /// dockable is added to the factory's NodeTreeDock with IsVisible cleared, and it is made
        /// active and focused only when isActivable is true. If the factory or dock is unavailable,
        /// nothing is added.
        /// </summary>
        private void AddSubView(Tool viewModel, bool isActivable = true)
        {
            viewModel.CanFloat = Version > VersionControl.Classic ? true : false;
            viewModel.CanDrag = Version > VersionControl.Enterprise ? true : false;
            viewModel.CanDrop = Version > VersionControl.Enterprise ? true : false;
            var factory = MainWindowViewModel.Instance?.Factory as elvezoFactory;
            var activeDock = factory?.NodeTreeDock;
            if (activeDock is not null && viewModel is not null)
            {
                viewModel.IsVisible = false;
                factory?.AddDockable(activeDock, viewModel);
                if (isActivable)
                {
                    factory?.SetActiveDockable(viewModel);
                    factory?.SetFocusedDockable(activeDock, viewModel);
                }
            }
        }

        /// <summary>
        /// Focuses the dockable in the node tree dock, then shows and activates every host window
        /// whose root dock contains a dockable with the same Id, so a panel living in a separate
        /// window comes forward too. viewModel.Id is read inside the loop, so viewModel must not be
        /// null when host windows exist.
        /// </summary>
        private void ActivateSubView(Tool viewModel)
        {
            var factory = MainWindowViewModel.Instance?.Factory as elvezoFactory;
            var activeDock = factory?.NodeTreeDock;
            if (activeDock is not null && viewModel is not null)
            {
                factory.SetActiveDockable(viewModel);
                factory.SetFocusedDockable(activeDock, viewModel);
            }

            foreach (var window in elvezoFactory.Instance.HostWindows)
            {
                if (window.DataContext is not RootDock dockWindow)
                    continue;

                var item = elvezoFactory.Instance.FindDockable(dockWindow, x => x.Id == viewModel.Id);
                if (item is not null)
                {
                    window.Show();
                    window.Activate();
                }
            }
        }

        /// <summary>
        /// Marks the root invisible and removes it from the main tree; an unknown name does
        /// nothing. The null-conditional lets the toggle setters run before the constructor has
        /// assigned CommonTreeViewModel.
        /// </summary>
        public void HideNodeTreeItem(string arg)
        {
            if (NodeTreePairs.ContainsKey(arg))
            {
                NodeTreePairs[arg].IsVisible = false;
                CommonTreeViewModel?.Remove(NodeTreePairs[arg]);
            }
        }

        /// <summary>
        /// Sets IsVisible on every registered root, pinned ones included. ItemButtonClicked uses it
        /// to hide everything before showing one root.
        /// </summary>
        private void SetVisibleAllItem(bool isVisible)
        {
            foreach (var key in NodeTreePairs.Keys)
            {
                NodeTreePairs[key].IsVisible = isVisible;
            }
        }


        /// <summary>
        /// Updates the first Snapshot0 entry named like the root, in memory only. The change is
        /// written to disk the next time the snapshot options are saved. It does nothing when
        /// Snapshot0 is missing or empty or has no such entry.
        /// </summary>
        private void ChangeDefaultSnapshotIsExpandedProperty(string name, bool isExpanded)
        {
            var snapshot = elvezoOptions.Instance.NodeTreeSnapshotOption;

            if (snapshot == null || snapshot.Snapshot0 == null || snapshot.Snapshot0.Count == 0)
                return;

            var item = snapshot.Snapshot0.Where(x => x.Name == name).FirstOrDefault();
            if (item != null)
                item.IsExpanded = isExpanded;
        }

        /// <summary>
        /// Mirrors the pinned flag the same way, so a later ItemButtonClicked or SaveSnapshot sees
        /// pin state that matches the tree.
        /// </summary>
        private void ChangeDefaultSnapshotIsPinnedProperty(string name, bool isPinned)
        {
            var snapshot = elvezoOptions.Instance.NodeTreeSnapshotOption;

            if (snapshot == null || snapshot.Snapshot0 == null || snapshot.Snapshot0.Count == 0)
                return;

            var item = snapshot.Snapshot0.Where(x => x.Name == name).FirstOrDefault();
            if (item != null)
                item.IsPinned = isPinned;
        }

        /// <summary>
        /// Shows the path under the Paths root and records it at the front of PathsStores if it is
        /// not stored yet, so the newest path is listed first. PathsStores must already be
        /// non-null, which ReadTransferPaths ensures during construction.
        /// </summary>
        public void AddPath(string path)
        {
            Paths.Add(path);
            var exist = elvezoOptions.Instance.NodeTreeOption.PathsStores.Where(x => x == path)
                .FirstOrDefault();
            // When ReadTransferPaths replays stored paths, each one is already present. The list
            // is therefore not changed while that loop enumerates it, which would otherwise throw
            // InvalidOperationException.
            if (exist == null)
            {
                if (elvezoOptions.Instance.NodeTreeOption.PathsStores.Count == 0)
                    elvezoOptions.Instance.NodeTreeOption.PathsStores.Add(path);
                else
                    elvezoOptions.Instance.NodeTreeOption.PathsStores.Insert(0, path);
            }
        }

        /// <summary>
        /// Rebuilds the Paths root from PathsStores. The list is seeded with the transfer folder
        /// when empty, and the MaxShownPaths cap works like the other loaders. With a cap of 5 and
        /// eight stored paths, only the first five appear, and a cap of 0 still shows one.
        /// </summary>
        private void ReadTransferPaths()
        {
            Paths.Children.Clear();
            var nodeTreeOption = elvezoOptions.Instance.NodeTreeOption;
            if (nodeTreeOption.PathsStores == null)
                nodeTreeOption.PathsStores = new List<string>();

            if (nodeTreeOption.PathsStores.Count == 0) //default 
                nodeTreeOption.PathsStores.Add(Utils.GetTransferPathFolder());

            var max = int.Parse(nodeTreeOption.MaxShownPaths);
            foreach (var item in nodeTreeOption.PathsStores)
            {
                max--;
                AddPath(item);
                if (max <= 0)
                    return;
            }
        }

        /// <summary>
        /// Removes only the tree node. Any database record for the import is left untouched.
        /// </summary>
        public void RemoveImport(ImportItem item)
        {
            Imports.Children.Remove(item);
        }

        /// <summary>
        /// Looks the import up by numeric id among all imports from the database. An existing node
        /// is refreshed in place; otherwise a new node is appended and the root expanded. New nodes
        /// go at the end, while ReadImports sorts by name. long.Parse requires id to be a decimal
        /// integer.
        /// </summary>
        public async void AddImport(string id)
        {
            var dbProvider = ((App)Avalonia.Application.Current).GetDBProvider();
            if (dbProvider != null)
            {
                var allImports = await dbProvider.OnGetImportAllAsync();
                var importItem = allImports.Where(x => x.idImport == long.Parse(id)).FirstOrDefault();
                if (importItem != null)
                {
                    var node = Imports.Children.Where(x => x.Id == id).FirstOrDefault() as ImportItem;
                    if (node == null)
                    {
                        var item = new ImportItem()
                        {
                            Id = importItem.idImport.ToString(),
                            Title = importItem.ImportName,
                            Model = importItem,
                            FolderPath = importItem.FolderPath,
                            IsShowHide = importItem.isDimmed == 1 ? false : true,
                            IsStayingOnSelect = false,
                            Version = MainWindowViewModel.Instance.Version,
                            FontSize = (double)NodeTreeFontSize
                        };
                        item.UpdateToolTip();
                        Imports.Children.Add(item);
                        Imports.Expand();
                    }
                    else
                    {
                        node.Id = importItem.idImport.ToString();
                        node.Title = importItem.ImportName;
                        node.Model = importItem;
                        node.FolderPath = importItem.FolderPath;
                        // An isDimmed value of 1 shows the import as hidden; any other value shows
                        // it.
                        node.IsShowHide = importItem.isDimmed == 1 ? false : true;
                        node.IsStayingOnSelect = false;
                        node.Version = MainWindowViewModel.Instance.Version;
                        node.UpdateToolTip();
                    }
                }
            }
        }

        /// <summary>
        /// Clears the root, loads all imports, and streams them as nodes in batches of up to 40
        /// items or every 5 milliseconds. Each batch is appended on the UI thread, and the root is
        /// expanded once the stream completes. Errors are swallowed, in which case the root is not
        /// expanded.
        /// </summary>
        public async void ReadImports()
        {
            Utils.LogWrite(LogEventType.Verbose, "ReadImports Start>>>>");

            Imports.Children.Clear();
            var dbProvider = ((App)Avalonia.Application.Current).GetDBProvider();
            var allImports = await dbProvider.OnGetImportAllAsync();

            // Publish makes the observable connectable. The buffered subscription is attached
            // before Connect starts production, so no items are emitted before anyone listens.
            var logObv = ImportReadingService.Instance.GetImports(allImports).Publish();
            logObv.Buffer(TimeSpan.FromMilliseconds(5), 40)
                .Subscribe(items =>
                    {
                        var tmpList = items.Select(item => item).ToList();
                        Scheduler.Schedule(RxApp.MainThreadScheduler, () => Imports.Children.AddRange(tmpList));
                    },
                    err => { },
                    () => { Scheduler.Schedule(RxApp.MainThreadScheduler, () => { Imports.Expand(); }); });

            // Connect runs on a thread-pool task, so building the nodes happens off the UI thread.
            // Only the scheduled batch appends touch the UI collection.
            await Task.Run(() => logObv.Connect());
        }

        /// <summary>
        /// Same streaming pattern as ReadImports, for groups. On completion, expansion,
        /// ReadGroupItems and the optional callback run on the UI thread in that order, so the
        /// callback sees the filled root.
        /// </summary>
        public async void ReadGroups(Action completedAction = null)
        {
            Utils.LogWrite(LogEventType.Verbose, "ReadGroups Start>>>>");

            Groups.Children.Clear();
            var dbProvider = ((App)Avalonia.Application.Current).GetDBProvider();
            var allGroups = await dbProvider.OnGetGroupAllAsync();
            
            var logObv = GroupReadingService.Instance.GetGroups(allGroups).Publish();
            logObv.Buffer(TimeSpan.FromMilliseconds(5), 40)
                .Subscribe(items =>
                    {
                        var tmpList = items.Select(item => item).ToList();
                        Scheduler.Schedule(RxApp.MainThreadScheduler, () => Groups.Children.AddRange(tmpList));
                    },
                    err => { },
                    () =>
                    {
                        Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                        {
                            Groups.Expand();
                            Groups.ReadGroupItems();
                            completedAction?.Invoke();
                        });
                    });

            await Task.Run(() => logObv.Connect());
        }

        /// <summary>
        /// Lazily created singleton that turns Import records into tree nodes for ReadImports.
        /// </summary>
        private class ImportReadingService
        {
            private static ImportReadingService _Inst;

            public static ImportReadingService Instance
            {
                get
                {
                    if (_Inst == null)
                    {
                        _Inst = new ImportReadingService();
                    }
                    return _Inst;
                }
            }

            /// <summary>
            /// The work runs inside the subscribe call. Imports are sorted by name with
            /// String.Compare, which uses the current culture, and emitted one by one before
            /// completion. Exceptions become OnError, and the returned empty disposable means
            /// unsubscribing cannot stop the loop.
            /// </summary>
            public IObservable<ImportItem> GetImports(IList<Import> allImports)
            {
                return Observable.Create<ImportItem>(obs =>
                {
                    try
                    {
                        var allPacks = allImports.ToList();
                        allPacks.Sort((g1, g2) => String.Compare(g1.ImportName, g2.ImportName));

                        foreach (var import in allPacks)
                        {
                            var userImport = new ImportItem()
                            {
                                Id = import.idImport.ToString(),
                                Title = import.ImportName,
                                Model = import,
                                FolderPath = import.FolderPath,
                                IsShowHide = import.isDimmed == 1 ? false : true,
                                IsStayingOnSelect = false,
                                Version = MainWindowViewModel.Instance.Version,
                                FontSize = (double)elvezoOptions.Instance.NodeTreeOption.NodeTreeFontSize
                            };
                            userImport.UpdateToolTip();
                            obs.OnNext(userImport);
                        }
                        obs.OnCompleted();
                    }
                    catch (Exception ex)
                    {
                        obs.OnError(ex);
                    }

                    return System.Reactive.Disposables.Disposable.Empty;
                });
            }
        }

        /// <summary>
        /// Lazily created singleton that turns Group records into tree nodes for ReadGroups.
        /// </summary>
        private class GroupReadingService
        {
            private static GroupReadingService _Inst;

            public static GroupReadingService Instance
            {
                get
                {
                    if (_Inst == null)
                    {
                        _Inst = new GroupReadingService();
                    }
                    return _Inst;
                }
            }

            /// <summary>
            /// Emits groups sorted by name. A stored colour of 0..15 is an index into
            /// DefaultGroupColor and triggers OnChangeColor; any other value is read as a packed
            /// ARGB number. For example, 3 picks palette entry 3, while -1 casts to 0xFFFFFFFF,
            /// opaque white. group.Color must have a value.
            /// </summary>
            public IObservable<GroupItem> GetGroups(IList<Group> allGroups)
            {
                return Observable.Create<GroupItem>(obs =>
                {
                    try
                    {
                        var allPacks = allGroups.ToList();
                        allPacks.Sort((g1, g2) => String.Compare(g1.GroupName, g2.GroupName));
                        foreach (var group in allPacks)
                        {
                            var colorStr = Color.FromUInt32(0);
                            bool isNewColor = false;
                            if (group.Color.Value >= 0 && group.Color.Value <= 15)
                            {
                                colorStr = Color.FromUInt32(GeneralDataService.DefaultGroupColor[group.Color.Value]);
                                isNewColor = true;
                            }
                            else
                            {
                                colorStr = Color.FromUInt32((uint) group.Color.Value);
                            }
                            var userGroup = new GroupItem(group, colorStr)
                            {
                                Id = group.idGroup.ToString(),
                                Title = group.GroupName,
                                IsShowHide = group.isDimmed == 1 ? false : true,
                                IsStayingOnSelect = false,
                                Version = MainWindowViewModel.Instance.Version,
                                FontSize = (double)elvezoOptions.Instance.NodeTreeOption.NodeTreeFontSize
                            };
                            if (isNewColor)
                            {
                                userGroup.OnChangeColor();
                            }
                            obs.OnNext(userGroup);
                        }

                        obs.OnCompleted();
                    }
                    catch (Exception ex)
                    {
                        obs.OnError(ex);
                    }

                    return System.Reactive.Disposables.Disposable.Empty;
                });
            }
        }

        /// <summary>
        /// Passes the key straight to PSELibrary.OnEnable. It does nothing when the store entry has
        /// not been created.
        /// </summary>
        public void EnablePSEItem(string apiKey)
        {
            if (PSELibrary != null)
            {
                PSELibrary.OnEnable(apiKey);
            }
        }

        /// <summary>
        /// Requires an activated license and a version other than Media. UpdateVersion uses it to
        /// drive IsStores.
        /// </summary>
        public bool AvailableStoreNode() {
            if (LicenseWindowViewModel.Instance.ActivatedLicense == null) {
                return false;
            }
            if (Version == VersionControl.Media) {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Adds two conditions to the store check: PSELibrary must exist and must not be expired.
        /// ReadPSENode, OnResetDefault and DefaultNodeTreeNode depend on it.
        /// </summary>
        public bool AvailablePSENode()
        {
            if (LicenseWindowViewModel.Instance.ActivatedLicense == null)
            {
                return false;
            }
            if (Version == VersionControl.Media)
            {
                return false;
            }
            if (PSELibrary == null)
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
        /// Besides the license and version checks, the activated license's UserID must appear in
        /// the fixed list below, and SESLibrary must exist and not be expired.
        /// </summary>
        public bool AvailableSESNode()
        {
            if (LicenseWindowViewModel.Instance.ActivatedLicense == null)
            {
                return false;
            }
            if (Version == VersionControl.Media)
            {
                return false;
            }
            var dbversions = new List<string> { "1", "8", "10", "1457" };
            var userId = LicenseWindowViewModel.Instance.ActivatedLicense.GetLicense().UserID;
            if(!dbversions.Contains(userId))
            {
                return false;
            }

            if (SESLibrary == null)
            {
                return false;
            }
            if (SESLibrary.IsExpired)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Refreshes the store entry's version and initialises it, but only when AvailablePSENode
        /// passes.
        /// </summary>
        public void ReadPSENode()
        {
            if (!AvailablePSENode())
            {
                return;
            }
            if (PSELibrary != null)
            {
                PSELibrary.Version = MainWindowViewModel.Instance.Version;
                PSELibrary.Init();
            }
        }

        /// <summary>
        /// Same as ReadPSENode for the SES entry, guarded by AvailableSESNode.
        /// </summary>
        public void ReadSESNode()
        {
            if (!AvailableSESNode())
            {
                return;
            }

            if (SESLibrary != null)
            {
                SESLibrary.Version = MainWindowViewModel.Instance.Version;
                SESLibrary.Init();
            }
        }

        /// <summary>
        /// Rebuilds the cloud pack list. Cached free packs go in first, then database packs sorted
        /// by name, and then, for paid licenses, purchased and no-price packs from the store
        /// catalog. Items go to Children, or to BackItems when IsExcludeSearch is set. Returning
        /// early without a license or during old-database processing leaves the root empty.
        /// </summary>
        public async void ReadCloudPacks(bool isNew = false)
        {
            if (LicenseWindowViewModel.Instance.ActivatedLicense == null)
            {
                return;
            }
            Utils.LogWrite(LogEventType.Verbose, "ReadCloudPacks Start>>>>");

            CloudPacks.Children.Clear();
            // BackItems is cleared together with Children because the final step copies Children
            // into it; keeping old entries would duplicate them.
            CloudPacks.BackItems.Clear();
            if (MainWindowViewModel.Instance.IsProcessingOldDB)
            {
                return;
            }

            try
            {
                // Re-adds free packs from the cached list before the database packs are read, so
                // the loop below can find them by SKU and merge database details into them.
                LoadFreeCP(_FreeCPs);
                var dbProvider = ((App)Avalonia.Application.Current).GetDBProvider();
                if (dbProvider != null)
                {
                    IList<CloudPack> allCloudPacks = await dbProvider.OnGetCloudPackAllAsync();

                    var cps = allCloudPacks.ToList();
                    cps.Sort((g1, g2) => string.Compare(g1.CPName, g2.CPName));
                    foreach (var cp in cps)
                    {
                        if (_FreeCPs != null)
                        {
                            var checkfreeCP = _FreeCPs.Where(x => x.sku == cp.SKU).FirstOrDefault();
                            if (checkfreeCP != null)
                            {
                                // The cast assumes Children holds only CloudPackItem nodes. In
                                // exclude-search mode, the free item lives in BackItems instead.
                                var item = CloudPacks.Children
                                    .Where(x => ((CloudPackItem) x).SKU == cp.SKU).FirstOrDefault() as CloudPackItem;
                                if (elvezoOptions.Instance.CPMOption.IsExcludeSearch)
                                {
                                    item = CloudPacks.BackItems.Where(x => x.SKU == cp.SKU).FirstOrDefault();
                                }
                                if (item != null)
                                {
                                    item.Id = cp.idCloudPack.ToString();
                                    item.IsShowHide = true;
                                    item.Model = cp;
                                    // When both dates parse as MM/dd/yyyy, a free-list date later
                                    // than the database's date marks the pack IsOlder. Parse
                                    // failures are ignored and leave IsOlder unchanged.
                                    if (cp.DateAdded != null && checkfreeCP.date_added != "") {
                                        try
                                        {
                                            var dt1 = DateTime.ParseExact(cp.DateAdded, "MM/dd/yyyy",
                                                CultureInfo.InvariantCulture);
                                            var dt2 = DateTime.ParseExact(checkfreeCP.date_added, "MM/dd/yyyy",
                                                CultureInfo.InvariantCulture);
                                            item.IsOlder = (dt2 > dt1);
                                        }
                                        catch
                                        {
                                        }
                                    }
                                }
                                // A database pack that matches a free SKU never gets a second,
                                // purchased-style node, whether or not the free node was found.
                                continue;
                            }
                        }

                        // SKUs containing "-000" are the free-list form that GetCompanyFromSKU
                        // also recognises. Those without a matching free entry get no node here.
                        if (!cp.SKU.Contains("-000"))
                        {
                            var purchasedDate = cp.PurchasedDate;

                            if (!string.IsNullOrEmpty(cp.PurchasedDate))
                            {
                                // Two input forms are accepted, and a parsed date is shown in the
                                // current culture's short format. A non-matching string is kept as
                                // stored, and an empty one becomes "Unknown".
                                if (DateTime.TryParseExact(cp.PurchasedDate, "yyyy/M/d", null,
                                    System.Globalization.DateTimeStyles.None, out DateTime dateResult1))
                                {
                                    purchasedDate = dateResult1.ToShortDateString();
                                }
                                else if (DateTime.TryParseExact(cp.PurchasedDate, "yyyy-MM-dd", null,
                                    System.Globalization.DateTimeStyles.None, out DateTime dateResult2))
                                {
                                    purchasedDate = dateResult2.ToShortDateString();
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
                                FontSize = (double) NodeTreeFontSize,
                                DescFontSize = NodeTreeFontSize - 4,
                                IsVisibleRemove = cp.SKU.StartsWith("ABS")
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

                if (LicenseWindowViewModel.Instance.ActivatedLicense != null)
                {
                    var license = LicenseWindowViewModel.Instance.ActivatedLicense.GetLicense();
                    // Free and trial licenses get only the free and database packs. Catalog and
                    // purchase-list items are added only for other license types.
                    if (!(license is FreeLicense) && !(license is TrialLicense))
                    {
                        LoadPurchasedCP(_AllCPs, _PurchasedCPs);
                    }
                }

                CloudPacks.Expand();

                // With isNew and auto-add enabled, packs whose SKU CollectActivatedCPs recorded
                // before the reload are queued on AutoAddItems for re-adding.
                if (isNew && elvezoOptions.Instance.CPMOption.IsAutoAddCP)
                {
                    if (!elvezoOptions.Instance.CPMOption.IsExcludeSearch)
                    {
                        foreach (CloudPackItem cpItem in CloudPacks.Children)
                        {
                            var exist = _prevActivatedCPs.Where(x => x == cpItem.SKU).FirstOrDefault() != null;
                            if (exist)
                            {
                                CloudPacks.AutoAddItems.Add(cpItem);
                            }
                        }
                    }
                    else
                    {
                        foreach (CloudPackItem cpItem in CloudPacks.BackItems)
                        {
                            var exist = _prevActivatedCPs.Where(x => x == cpItem.SKU).FirstOrDefault() != null;
                            if (exist)
                            {
                                CloudPacks.AutoAddItems.Add(cpItem);
                            }
                        }
                    }
                    
                    // Waits seven seconds on the task pool, then starts the auto-add on the UI
                    // thread behind a wait dialog. It skips this if the database is busy at that
                    // moment, and nothing retries later.
                    Scheduler.Schedule(RxApp.TaskpoolScheduler, async () =>
                    {
                        await Task.Delay(7000);
                        Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                        {
                            if (MainWindowViewModel.Instance.IsDBProcessing()) {
                                return;
                            }
                            MainWindowViewModel.Instance.ShowWaitDialog("Auto-Adding Pre-Activated CloudPacks...", "Please Wait...");
                            CloudPacks.StartAutoAddItem(0, () =>
                            {
                                MainWindowViewModel.Instance.HideWaitDialog();
                            });
                        });
                    });
                }
            }
            catch (Exception ex)
            {
                Utils.DeepLogWrite(ex.Message);
            }

            Utils.LogWrite(LogEventType.Verbose, "ReadCloudPacks END<<<<<");
            // In normal mode BackItems ends up as a copy of the shown list, so lookups that read
            // BackItems work in both modes. This runs after the awaited database read.
            if(!elvezoOptions.Instance.CPMOption.IsExcludeSearch)
            {
                CloudPacks.BackItems.AddRange(CloudPacks.Children.Select(x => (CloudPackItem)x));
            }
        }

        /// <summary>
        /// Pushes a new product version to the roots and items, recomputes the version- and
        /// license-dependent toggles, adds the SES entry if it became available, and rebuilds the
        /// context menu. Below Enterprise it drops saved search blocks. It then reloads the live
        /// layout and removes disabled roots, in that order, so the reload cannot bring them back.
        /// </summary>
        public void UpdateVersion(VersionControl version)
        {
            Version = version;
            Imports.Version = version;
            foreach (var item in Imports.Children)
            {
                item.Version = version;
            }
            CloudPacks.Version = version;
            // Cloud pack items are updated in whichever list holds them in the current mode. In
            // normal mode BackItems shares those same objects.
            if (!elvezoOptions.Instance.CPMOption.IsExcludeSearch)
            {
                foreach (var item in CloudPacks.Children)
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
            if (version <= VersionControl.Classic)
            {
                IsCategories = false;
            }
            else
            {
                IsCategories = true;
            }

            IsStores = AvailableStoreNode();
            if (AvailableSESNode() && !Stores.Children.Contains(SESLibrary))
                Stores.Children.Add(SESLibrary);

            NodeTreeView.Instance?.CreateContextFlyout();
            // Search blocks are cleared on existing recent and favorite items below Enterprise.
            // Rising back to Enterprise does not restore them.
            if (version < VersionControl.Enterprise)
            {
                foreach (var item in RecentSearches.Children)
                {
                    ((RecentSearchItem) item).SearchBlocks = null;
                }

                foreach (var item in FavoriteSearches.Children)
                {
                    ((FavoriteSearchItem) item).SearchBlocks = null;
                }
            }

            if (UCS != null)
            {
                UCS.UpdateVersion(version);
            }

            InitSnapshot();
            InitNodeTreeItemOption();

            // Stores is forced off for Media after the layout reload, removing the root again if
            // the snapshot included it.
            if (Version == VersionControl.Media) {
                IsStores = false;
            }
        }

        /// <summary>
        /// Builds collections once. If the root already has children, it returns, so reloads do not
        /// rebuild them. Batches of up to 20 roots or every 500 milliseconds are turned into
        /// CollectionRoot nodes off the UI thread, and on completion the finished nodes are
        /// attached on the UI thread. Errors are swallowed.
        /// </summary>
        private async void ReadCollections()
        {
            Utils.LogWrite(LogEventType.Verbose, "ReadCollections Start>>>>");

            if (Collections.Children.Count > 0) {
                return;
            }

            Collections.Children.Clear();
            _CollectionItems.Clear();

            var logObv = CollectionService.Instance.GetCollectionData().Publish();
            var bufferedItems = logObv.Buffer(TimeSpan.FromMilliseconds(500), 20);
            bufferedItems
                .Subscribe(items =>
                    {
                        Utils.LogWrite(LogEventType.Verbose, "ReadCollections Starting...");

                        foreach (var root in items)
                        {
                            try
                            {
                                // A new GUID Id is generated on every build, so collection nodes
                                // do not keep stable Ids between runs.
                                var item = new CollectionRoot()
                                {
                                    Id = Guid.NewGuid().ToString(),
                                    Title = root.Title,
                                    Children = new ObservableCollection<IChildItemBase>(),
                                    FontSize = (double) NodeTreeFontSize,
                                    Owner = Collections,
                                    RemoveCollectionTitle = $"Remove 'Collection' named '{root.Title}'",
                                    IsExpanded = root.IsExpanded,
                                    Model = root
                                };

                                if (root.Folders != null)
                                {
                                    foreach (var folder in root.Folders)
                                    {
                                        var folderItem = folder as FolderCollection;
                                        if (folderItem != null)
                                        {
                                            var cItem = CollectionService.Instance.GetCollectionFolders(folderItem);
                                            cItem.Owner = item;
                                            // The title is enabled only when the folder node has
                                            // children.
                                            cItem.IsEnabledText = cItem.Children.Count > 0;
                                            item.Children.Add(cItem);
                                        }
                                    }
                                }
                                _CollectionItems.Add(item);
                                // Each collection root is saved as soon as it is built, before it
                                // appears in the tree.
                                item.Save();
                            }
                            catch (Exception e)
                            {
                                Utils.LogWrite(LogEventType.Verbose, "ReadCollections 02" + e.Message + ", " + e.StackTrace.ToString());
                            }
                        }
                        Utils.LogWrite(LogEventType.Verbose, "ReadCollections Finished!");
                    },
                    err => { },
                    () => Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                    {
                        SolidColorBrush topDropBrush = null;
                        // The theme resource may be a brush or a bare colour. A colour is wrapped
                        // at full opacity, and if neither is found the file items keep their own
                        // drop-line brush.
                        if (elvezoTheme.Instance.TryGetValue("SolidBackgroundFillColorTertiary", out var c))
                        {
                            if (c is SolidColorBrush solid)
                            topDropBrush = solid;
                            else if (c is Color col)
                            topDropBrush = new SolidColorBrush(col, 1.0);

                        }

                        foreach (var col in _CollectionItems)
                        {
                            Collections.Children.Add(col);

                            foreach (var fil in ((CollectionRoot)col).Children)
                            {
                                List<IChildItemBase> files = ((CollectionFolderItem)fil).GetFolderAndFileItems();
                                foreach (var file in files)
                                {
                                    if (file is CollectionFileItem fi && topDropBrush != null)
                                    {
                                        fi.TopDropLineBrush = topDropBrush;
                                    }
                                }
                            }
                        }
                    }));

            await Task.Run(() => logObv.Connect());
        }

        /// <summary>
        /// Starts the asynchronous reads for imports, groups, cloud packs and collections without
        /// waiting for them, then returns the initial root list for the current version.
        /// CheckIsEmptyDB therefore runs right after the reads are started, not after they finish.
        /// </summary>
        private List<IChildItemBase> FillNodeTreeData(bool isNew = false)
        {
            ReadImports();
            ReadGroups();
            ReadCloudPacks(isNew);
            ReadCollections();
            SearchBarViewModel.Instance?.RefreshSearchBlocks();

            var data = new List<IChildItemBase>();
            data.Add(Imports);
            if (MainWindowViewModel.Instance.Version >= VersionControl.Enterprise)
            {
                data.Add(Groups);
            }

            data.Add(CloudPacks);

            if (MainWindowViewModel.Instance.Version >= VersionControl.Enterprise)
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
        /// Read-only views of the pack caches that LoadPurchasedCP and LoadFreeCP fill.
        /// </summary>
        public PurchasedCPList PurchasedCPs => _PurchasedCPs;

        public List<FreeCloudPackModel> FreeCPs => _FreeCPs;


        /// <summary>
        /// _PurchasedCPs and _AllCPs are set only while still null, so the first non-null lists
        /// passed to LoadPurchasedCP remain in use. _FreeCPs is replaced whenever LoadFreeCP
        /// receives a non-null list with isNew true.
        /// </summary>
        private PurchasedCPList _PurchasedCPs;
        private List<CloudPackModel> _AllCPs;
        private List<FreeCloudPackModel> _FreeCPs;

        public List<CloudPackModel> GetAllCloudPackList()
        {
            return _AllCPs;
        }

        /// <summary>
        /// Recomputes each pack icon path, treating SKUs without "-000" as paid. ImgUrl is set to
        /// null first so the value changes twice, which makes a change notification fire even when
        /// the path is identical. Items with an empty SKU are skipped.
        /// </summary>
        public void RefreshCPItems()
        {
            var cpItems = CloudPacks.Children.Select(x => (CloudPackItem) x).ToList();
            if (elvezoOptions.Instance.CPMOption.IsExcludeSearch) {
                cpItems = CloudPacks.BackItems;
            }
            foreach (var item in cpItems)
            {
                if (item.SKU.Length != 0)
                {
                    item.ImgUrl = null;
                    item.ImgUrl = Utils.GetIconPathFromSKU(item.SKU, !item.SKU.Contains("-000"));
                }
            }
        }

        /// <summary>
        /// Refreshes icons only for items priced "Free", resolving them as free icons.
        /// </summary>
        public void UpdateFreeCPIcons()
        {
            var cpItems = CloudPacks.Children.Where(x => ((CloudPackItem) x).Price == "Free").Select(x => (CloudPackItem) x)
                .ToList();
            if (elvezoOptions.Instance.CPMOption.IsExcludeSearch) {
                cpItems = CloudPacks.BackItems.Where(x => x.Price == "Free").ToList();
            }
            foreach (var item in cpItems)
            {
                item.ImgUrl = null;
                item.ImgUrl = Utils.GetIconPathFromSKU(item.SKU, false);
            }
        }
        
        /// <summary>
        /// Refreshes icons for every item not priced "Free", resolving them as paid icons.
        /// </summary>
        internal void UpdatePurchasedCPIcons()
        {
            var cpItems = CloudPacks.Children.Where(x => ((CloudPackItem) x).Price != "Free").Select(x => (CloudPackItem) x)
                .ToList();
            if (elvezoOptions.Instance.CPMOption.IsExcludeSearch) {
                cpItems = CloudPacks.BackItems.Where(x => x.Price != "Free").ToList();
            }
            foreach (var item in cpItems)
            {
                item.ImgUrl = null;
                item.ImgUrl = Utils.GetIconPathFromSKU(item.SKU, true);
            }
        }

        /// <summary>
        /// Adds the free PSE expansion pack from the cached free list when it is not shown yet.
        /// Insert(3) needs at least three items already in the target list, otherwise it throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        internal void AddPSEFreePack()
        {
            if (_FreeCPs == null)
                return;

            var pseFreePack = _FreeCPs.Where(x => x.sku == "PSE2-000").FirstOrDefault();
            if (pseFreePack == null)
                return;

            var node = CloudPacks.Children.Where(x => ((CloudPackItem) x).SKU == pseFreePack.sku).FirstOrDefault();
            if (elvezoOptions.Instance.CPMOption.IsExcludeSearch)
            {
                node = CloudPacks.BackItems.Where(x => x.SKU == pseFreePack.sku).FirstOrDefault();
            }
            if (node != null)
                return;

            var item = new CloudPackItem()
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
                FontSize = (double)NodeTreeFontSize,
                DescFontSize = NodeTreeFontSize - 4
            };
            item.RefreshToolTip();
            if (!elvezoOptions.Instance.CPMOption.IsExcludeSearch)
            {
                CloudPacks.Children.Insert(3, item);
            }
            else
            {
                CloudPacks.BackItems.Insert(3, item);
            }
        }

        /// <summary>
        /// With isNew, the passed list becomes the cache, and a null list means nothing is loaded.
        /// Without isNew, the cached list is reused. Entries marked "0" are skipped, except the PSE
        /// expansion pack, which is forced visible in the cached model when HasPSEExpansion is set.
        /// SKUs already present are skipped.
        /// </summary>
        internal void LoadFreeCP(List<FreeCloudPackModel> freelist, bool isNew = true)
        {
            if (isNew)
            {
                if (freelist == null)
                    return;
                _FreeCPs = freelist;
            }
            else
            {
                if (_FreeCPs == null)
                    return;
                freelist = _FreeCPs;
            }

            if (freelist != null)
            {
                foreach (var cp in freelist)
                {
                    if (cp.sku == "PSE2-000" && elvezoOptions.Instance.CPMOption.HasPSEExpansion)
                    {
                        cp.is_visible = "1";
                    }

                    if (cp.is_visible == "0")
                        continue;

                    var node = CloudPacks.Children.Where(x => ((CloudPackItem) x).SKU == cp.sku).FirstOrDefault();
                    if (elvezoOptions.Instance.CPMOption.IsExcludeSearch)
                    {
                        node = CloudPacks.BackItems.Where(x => x.SKU == cp.sku).FirstOrDefault();
                    }
                    if (node != null)
                        continue;
                    // Free packs start with IsShowHide false until the database loop in
                    // ReadCloudPacks links them to a stored record.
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
                        FontSize = (double)NodeTreeFontSize,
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

        /// <summary>
        /// Adds catalog packs that have no price and carry the SKU prefix tested below, then adds
        /// purchased packs not already present, using their catalog entries. cplist must be
        /// non-null whenever plist has entries, because purchased items are matched against it.
        /// </summary>
        internal void LoadPurchasedCP(List<CloudPackModel> cplist, PurchasedCPList plist)
        {
            if (cplist != null)
            {
                if (_AllCPs == null)
                {
                    _AllCPs = cplist;
                }
                foreach (var cp in cplist)
                {
                    var node = CloudPacks.Children.Where(x => ((CloudPackItem) x).SKU == cp.SKU)
                        .FirstOrDefault();
                    if (elvezoOptions.Instance.CPMOption.IsExcludeSearch)
                    {
                        node = CloudPacks.BackItems.Where(x => x.SKU == cp.SKU).FirstOrDefault();
                    }
                    if (node != null)
                        continue;

                    // A null, empty or "0" price counts as no price. The date shown for these
                    // packs is the current date in short form.
                    if (cp.price == null || cp.price.Length == 0 || cp.price == "0")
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
                                FontSize = (double)NodeTreeFontSize,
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

            if (plist != null)
            {
                if (_PurchasedCPs == null)
                {
                    _PurchasedCPs = plist;
                }
                foreach (var item in plist.cloudpacks)
                {
                    var node = CloudPacks.Children.Where(x => ((CloudPackItem) x).SKU == item.SKU)
                        .FirstOrDefault();
                    if (elvezoOptions.Instance.CPMOption.IsExcludeSearch)
                    {
                        node = CloudPacks.BackItems.Where(x => x.SKU == item.SKU).FirstOrDefault();
                    }
                    if (node != null)
                        continue;

                    // Purchased SKUs missing from the catalog list are skipped, because title,
                    // description and price all come from the catalog entry.
                    var cp = cplist.Where(x => x.SKU == item.SKU).FirstOrDefault();
                    if (cp != null)
                    {
                        var cpItem = new CloudPackItem()
                        {
                            Id = cp.Id.ToString(),
                            Title = cp.library_name,
                            SKU = cp.SKU,
                            DownloadPath = item.dl_path,
                            Description = cp.short_description,
                            Price = cp.price,
                            PurchasedDate = item.date_purchased.ToShortDateString(),
                            Tag = cp.company,
                            Company = cp.company,
                            LibraryName = cp.library_name,
                            LibraryTitle = cp.library_title,
                            IsShowHide = false,
                            ImgUrl = Utils.GetIconPathFromSKU(cp.SKU),
                            IsStayingOnSelect = false,
                            Version = MainWindowViewModel.Instance.Version,
                            FontSize = (double)NodeTreeFontSize,
                            DescFontSize = NodeTreeFontSize - 4
                        };
                        cpItem.RefreshToolTip();
                        if (!elvezoOptions.Instance.CPMOption.IsExcludeSearch)
                        {
                        CloudPacks.Children.Add(cpItem);
                        }
                        else
                        {
                            CloudPacks.BackItems.Add(cpItem);
                        }
                    }
                }
        }
        }

        /// <summary>
        /// Looks in the list that holds pack nodes in the current mode. Returns null when no node
        /// has the SKU.
        /// </summary>
        public CloudPackItem GetCPItemFromSKU(string sku)
        {
            if (!elvezoOptions.Instance.CPMOption.IsExcludeSearch)
            {
                return CloudPacks.Children.Where(x => ((CloudPackItem)x).SKU == sku).FirstOrDefault() as CloudPackItem;
        }
            return CloudPacks.BackItems.Where(x => x.SKU == sku).FirstOrDefault();
        }

        /// <summary>
        /// A SKU containing "-000" is looked up in the free list by vendor; any other SKU is looked
        /// up in the catalog by company. An empty string means no match. The matching cache must
        /// already be loaded.
        /// </summary>
        public string GetCompanyFromSKU(string sku)
        {
            if (sku.Contains("-000"))
            {
                var item = _FreeCPs.Where(x => x.sku == sku).FirstOrDefault();
                if (item != null)
                {
                    return item.vendor;
                }
            }
            else
            {
                var item = _AllCPs.Where(x => x.SKU == sku).FirstOrDefault();
                if (item != null)
                {
                    return item.company;
                }
            }
            return "";
        }

        /// <summary>
        /// Records the SKUs of shown packs from the list used in the current mode. Call it before
        /// ReadCloudPacks clears the lists, so that a reload with isNew can auto-add them again.
        /// </summary>
        internal void CollectActivatedCPs()
        {
            _prevActivatedCPs.Clear();

            if (!elvezoOptions.Instance.CPMOption.IsExcludeSearch)
            {
            foreach (CloudPackItem cpItem in CloudPacks.Children)
            {
                if (cpItem.IsShowHide)
                {
                    _prevActivatedCPs.Add(cpItem.SKU);
                }
            }
        }
            else
            {
                foreach (CloudPackItem cpItem in CloudPacks.BackItems)
                {
                    if (cpItem.IsShowHide)
                    {
                        _prevActivatedCPs.Add(cpItem.SKU);
                    }
                }
            }
        }

        /// <summary>
        /// A sound is cloud-based when its folder, decrypted if needed, starts with "http". Free
        /// cloud pack sounds are decrypted with the fixed free key, and all other encrypted folders
        /// with the current user's id. A null item or empty folder counts as local.
        /// </summary>
        private bool IsCloudSound(SoundViewModel soundItem)
        {
            if (soundItem == null || string.IsNullOrEmpty(soundItem.folder))
                return false;
            string folder = soundItem.folder; 
            if (Encryption.IsEncrypt(folder)) {
                if (soundItem.is_cloudpack == CloudPackType.Free) {
                    folder = Encryption.Decrypt(folder, "<FREE_CLOUDPACK_KEY>");
                } else {
                    folder = Encryption.Decrypt(folder, MainWindowViewModel.Instance.strUserID);
                }
            }
            return folder.StartsWith("http");
        }
        
        /// <summary>
        /// An empty slot is ignored. Otherwise the previous slot's waveform state is saved,
        /// playback is stopped and rewound, and the slot's file is opened in the waveform engine
        /// and the player. The slot becomes current, a delayed restore of its waveform state is
        /// scheduled, and playback starts. Errors are logged and swallowed.
        /// </summary>
        private void OnTweakerSlotClicked(TweakerSlotItem slot)
        {
            Utils.DeepLogWrite($"Tweaker slot {slot.SlotIndex} clicked");
            
            if (string.IsNullOrEmpty(slot.FilePath))
            {
                Utils.DeepLogWrite($"Tweaker slot {slot.SlotIndex} is empty - no action");
                return;
            }
            
            try
            {
                // Save waveform state of previous file before switching
                if (_currentWaveformSlot != null && _currentWaveformSlot != slot && !string.IsNullOrEmpty(_currentWaveformSlot.FilePath))
                {
                    // Saved only when switching to a different slot, so clicking the current slot
                    // again does not overwrite its stored state.
                    _currentWaveformSlot.SaveWaveformState();
                }
                
                Utils.DeepLogWrite($"Playing file via SoundPlayer: {slot.FilePath}");
                
                // Stop current playback and reset to beginning
                SoundPlayer.Instance.Stop();
                // The pause position is reset to 0 so the new file starts from the beginning
                // instead of resuming at the old file's position.
                SoundPlayer.Instance._PausePos = 0;
                
                // Open file in the waveform engine
                var waveformEngine = WPFSoundVisualizationLib.WaveformEngine.Instance;
                // The engine's auto-gain follows the waveform option. The two false arguments are
                // passed through unchanged.
                waveformEngine.OpenFile(slot.FilePath, false, false, elvezoOptions.Instance.WaveformOption.IsAutoGainWavefrom);
                
                // Setup SoundPlayer stream for audio playback
                SoundPlayer.Instance.SetupPlayStream(slot.FilePath);

                // Track this as the current waveform slot
                _currentWaveformSlot = slot;
                
                // Restore the saved waveform state after a 200ms delay
                var waveformStateTimer = new System.Threading.Timer(async _ => 
                {
                    // The timer is one-shot: a 200 ms due time with an infinite period. The
                    // callback posts to the UI thread and restores state only if the slot is still
                    // current, so a later click or ClearCurrentWaveformSlot cancels the effect.
                    await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        // Check if this is still the current slot (might have changed during the delay)
                        if (_currentWaveformSlot == slot)
                        {
                            slot.RestoreWaveformState();
                        }
                    });
                }, null, 200, System.Threading.Timeout.Infinite);
                // Disposing the previous timer stops a restore that has not fired yet for an
                // earlier click. Keeping the new timer in a field keeps it alive until it fires.
                _waveformStateTimer?.Dispose();
                _waveformStateTimer = waveformStateTimer;
                
                // Start playback using SoundPlayer
                SoundPlayer.Instance.Play(slot.FilePath);
                
                Utils.DeepLogWrite($"Started playback for slot {slot.SlotIndex}");
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, $"Error playing Tweaker slot {slot.SlotIndex}: {ex.Message}");
            }
        }

        /// <summary>
        /// Call this when switching to a different file in the same slot to save current waveform state
        /// </summary>
        public void SaveCurrentSlotWaveformState()
        {
            // Does nothing when no slot is current or the current slot has no file.
            if (_currentWaveformSlot != null && !string.IsNullOrEmpty(_currentWaveformSlot.FilePath))
            {
                _currentWaveformSlot.SaveWaveformState();
            }
        }

        /// <summary>
        /// Call this when stopping playback to clear current waveform slot tracking
        /// </summary>
        public void ClearCurrentWaveformSlot()
        {
            // State is saved before tracking is cleared. Because the restore timer checks the
            // current slot, clearing it also prevents a pending restore from running.
            if (_currentWaveformSlot != null && !string.IsNullOrEmpty(_currentWaveformSlot.FilePath))
            {
                _currentWaveformSlot.SaveWaveformState();
            }
            _currentWaveformSlot = null;
            Utils.DeepLogWrite("NodeTreeViewModel: Cleared current waveform slot tracking");
        }

        /// <summary>
        /// The slot whose file is loaded in the waveform engine. OnTweakerSlotClicked sets it,
        /// ClearCurrentWaveformSlot resets it, and the restore timer compares against it.
        /// </summary>
        private TweakerSlotItem _currentWaveformSlot = null;

        /// <summary>
        /// Holds the pending waveform restore timer so it stays alive until it fires. The previous
        /// one is disposed when a new slot click creates another.
        /// </summary>
        private System.Threading.Timer _waveformStateTimer;
        
        /// <summary>
        /// Gets a TweakerSlotItem by its slot index
        /// </summary>
        /// <param name="slotIndex">The slot index (0-7)</param>
        /// <returns>The TweakerSlotItem or null if not found</returns>
        public TweakerSlotItem GetTweakerSlot(int slotIndex)
        {
            // Finds the first TweakerRoot under Modules and returns the slot with the given index.
            // InitFillNodeTree creates indexes 0..7, and any other index yields null.
            if (Modules?.Children == null)
                return null;
                
            var tweakerRoot = Modules.Children.FirstOrDefault(x => x is TweakerRoot) as TweakerRoot;
            if (tweakerRoot?.Children == null)
                return null;
                
            return tweakerRoot.Children.OfType<TweakerSlotItem>()
                .FirstOrDefault(x => x.SlotIndex == slotIndex);
        }
    }
}
