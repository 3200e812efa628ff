// Stand-in for Dock.Model.Mvvm's controls (Dock.Model.Mvvm.Controls): the tool, document and dock view models
// that Dock.Avalonia 11.3.12.1's DockControl lays out, plus RealSizeDockSplitter, the splitter the app's factory puts
// between its docks.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using Dock.Model.Controls;
using Dock.Model.Core;
using Dock.Model.Mvvm.Core;

namespace Dock.Model.Mvvm.Controls
{
    /// <summary>
    /// Concrete dockables and docks for the layout; each property keeps its value in a field and
    /// raises a change notice through SetProperty, and the dock types add a dockable through their
    /// factory, which then makes it active and focused. AddTool and AddDocument do nothing while
    /// Factory is null.
    /// </summary>
    public class Tool : DockableBase, ITool, IDocument
    {
        private bool _isVisibleTabItem = true;

        /// <summary>The customised Dock's switch for showing the tool's tab in its tab strip.</summary>
        public bool IsVisibleTabItem { get => _isVisibleTabItem; set => SetProperty(ref _isVisibleTabItem, value); }
    }

    public class Document : DockableBase, IDocument
    {
    }

    public class ProportionalDockSplitter : DockableBase, IProportionalDockSplitter
    {
        private bool _canResize = true;
        private bool _resizePreview;

        public bool CanResize { get => _canResize; set => SetProperty(ref _canResize, value); }
        public bool ResizePreview { get => _resizePreview; set => SetProperty(ref _resizePreview, value); }
    }

    /// <summary>The splitter the app places between its panels; it resizes the neighbouring docks, whose new
    /// Proportion the app stores as the panel's real size.</summary>
    public class RealSizeDockSplitter : ProportionalDockSplitter
    {
    }

    public class ProportionalDock : DockBase, IProportionalDock
    {
        private Orientation _orientation;

        public Orientation Orientation { get => _orientation; set => SetProperty(ref _orientation, value); }
    }

    public class DockDock : DockBase, IDockDock
    {
        private bool _lastChildFill = true;

        public bool LastChildFill { get => _lastChildFill; set => SetProperty(ref _lastChildFill, value); }
    }

    public class ToolDock : DockBase, IToolDock
    {
        private bool _isVisibleTabItem = true;
        private IEnumerable _toolsMenu;

        /// <summary>Whether the dock shows its tab strip (customised Dock member).</summary>
        public bool IsVisibleTabItem { get => _isVisibleTabItem; set => SetProperty(ref _isVisibleTabItem, value); }
        /// <summary>Menu items of the dock's tools menu button (customised Dock member).</summary>
        public IEnumerable ToolsMenu { get => _toolsMenu; set => SetProperty(ref _toolsMenu, value); }

        private Alignment _alignment = Alignment.Unset;
        private bool _isExpanded;
        private bool _autoHide = true;
        private GripMode _gripMode = GripMode.Visible;

        public Alignment Alignment { get => _alignment; set => SetProperty(ref _alignment, value); }
        public bool IsExpanded { get => _isExpanded; set => SetProperty(ref _isExpanded, value); }
        public bool AutoHide { get => _autoHide; set => SetProperty(ref _autoHide, value); }
        public GripMode GripMode { get => _gripMode; set => SetProperty(ref _gripMode, value); }


        public virtual void AddTool(IDockable tool)
        {
            if (Factory == null)
                return;
            Factory.AddDockable(this, tool);
            Factory.SetActiveDockable(tool);
            Factory.SetFocusedDockable(this, tool);
        }
    }

    public class DocumentDock : DockBase, IDocumentDock
    {
        private bool _isVisibleCreateButton;

        /// <summary>Whether the tab strip shows its create button (customised Dock member).</summary>
        public bool IsVisibleCreateButton { get => _isVisibleCreateButton; set => SetProperty(ref _isVisibleCreateButton, value); }

        public DocumentDock()
        {
            // The create command's action is empty, so running it adds no document, while the
            // library's DocumentDock command runs the dock's own document-creating method; the
            // command is enabled only while CanCreateDocument is true.
            _createDocument = new RelayCommand(() => { }, () => CanCreateDocument);
        }

        private bool _canCreateDocument;
        private ICommand _createDocument;
        private bool _enableWindowDrag;
        private DocumentLayoutMode _layoutMode = DocumentLayoutMode.Tabbed;
        private DocumentTabLayout _tabsLayout = DocumentTabLayout.Top;
        private DocumentCloseButtonShowMode _closeButtonShowMode = DocumentCloseButtonShowMode.Always;
        private object _emptyContent;
        private ICommand _cascadeDocuments;
        private ICommand _tileDocumentsHorizontal;
        private ICommand _tileDocumentsVertical;
        private ICommand _restoreDocuments;

        public bool CanCreateDocument { get => _canCreateDocument; set => SetProperty(ref _canCreateDocument, value); }
        public ICommand CreateDocument { get => _createDocument; set => SetProperty(ref _createDocument, value); }
        public bool EnableWindowDrag { get => _enableWindowDrag; set => SetProperty(ref _enableWindowDrag, value); }
        public DocumentLayoutMode LayoutMode { get => _layoutMode; set => SetProperty(ref _layoutMode, value); }
        public DocumentTabLayout TabsLayout { get => _tabsLayout; set => SetProperty(ref _tabsLayout, value); }
        public DocumentCloseButtonShowMode CloseButtonShowMode { get => _closeButtonShowMode; set => SetProperty(ref _closeButtonShowMode, value); }
        public object EmptyContent { get => _emptyContent; set => SetProperty(ref _emptyContent, value); }
        public ICommand CascadeDocuments { get => _cascadeDocuments; set => SetProperty(ref _cascadeDocuments, value); }
        public ICommand TileDocumentsHorizontal { get => _tileDocumentsHorizontal; set => SetProperty(ref _tileDocumentsHorizontal, value); }
        public ICommand TileDocumentsVertical { get => _tileDocumentsVertical; set => SetProperty(ref _tileDocumentsVertical, value); }
        public ICommand RestoreDocuments { get => _restoreDocuments; set => SetProperty(ref _restoreDocuments, value); }


        public virtual void AddDocument(IDockable document)
        {
            if (Factory == null)
                return;
            Factory.AddDockable(this, document);
            Factory.SetActiveDockable(document);
            Factory.SetFocusedDockable(this, document);
        }

        public virtual void AddTool(IDockable tool) => AddDocument(tool);
    }

    public class RootDock : DockBase, IRootDock
    {
        public RootDock()
        {
            _hiddenDockables = new ObservableCollection<IDockable>();
            _leftPinnedDockables = new ObservableCollection<IDockable>();
            _rightPinnedDockables = new ObservableCollection<IDockable>();
            _topPinnedDockables = new ObservableCollection<IDockable>();
            _bottomPinnedDockables = new ObservableCollection<IDockable>();
            _windows = new ObservableCollection<IDockWindow>();
            ShowWindows = new RelayCommand(() => _navigate.ShowWindows());
            ExitWindows = new RelayCommand(() => _navigate.ExitWindows());
            _navigate = new Dock.Model.Adapters.NavigateAdapter(this);
        }

        private readonly Dock.Model.Adapters.NavigateAdapter _navigate;

        private bool _isFocusableRoot = true;
        private IList<IDockable> _hiddenDockables;
        private IList<IDockable> _leftPinnedDockables;
        private IList<IDockable> _rightPinnedDockables;
        private IList<IDockable> _topPinnedDockables;
        private IList<IDockable> _bottomPinnedDockables;
        private IToolDock _pinnedDock;
        private PinnedDockDisplayMode _pinnedDockDisplayMode = PinnedDockDisplayMode.Overlay;
        private IDockWindow _window;
        private IList<IDockWindow> _windows;
        private DockFloatingWindowHostMode _floatingWindowHostMode;
        private DockCapabilityPolicy _rootDockCapabilityPolicy;
        private bool _enableAdaptiveGlobalDockTargets;

        public bool IsFocusableRoot { get => _isFocusableRoot; set => SetProperty(ref _isFocusableRoot, value); }
        public IList<IDockable> HiddenDockables { get => _hiddenDockables; set => SetProperty(ref _hiddenDockables, value); }
        public IList<IDockable> LeftPinnedDockables { get => _leftPinnedDockables; set => SetProperty(ref _leftPinnedDockables, value); }
        public IList<IDockable> RightPinnedDockables { get => _rightPinnedDockables; set => SetProperty(ref _rightPinnedDockables, value); }
        public IList<IDockable> TopPinnedDockables { get => _topPinnedDockables; set => SetProperty(ref _topPinnedDockables, value); }
        public IList<IDockable> BottomPinnedDockables { get => _bottomPinnedDockables; set => SetProperty(ref _bottomPinnedDockables, value); }
        public IToolDock PinnedDock { get => _pinnedDock; set => SetProperty(ref _pinnedDock, value); }
        public PinnedDockDisplayMode PinnedDockDisplayMode { get => _pinnedDockDisplayMode; set => SetProperty(ref _pinnedDockDisplayMode, value); }
        public IDockWindow Window { get => _window; set => SetProperty(ref _window, value); }
        public IList<IDockWindow> Windows { get => _windows; set => SetProperty(ref _windows, value); }
        public DockFloatingWindowHostMode FloatingWindowHostMode { get => _floatingWindowHostMode; set => SetProperty(ref _floatingWindowHostMode, value); }
        public DockCapabilityPolicy RootDockCapabilityPolicy { get => _rootDockCapabilityPolicy; set => SetProperty(ref _rootDockCapabilityPolicy, value); }
        public bool EnableAdaptiveGlobalDockTargets { get => _enableAdaptiveGlobalDockTargets; set => SetProperty(ref _enableAdaptiveGlobalDockTargets, value); }


        public ICommand ShowWindows { get; }
        public ICommand ExitWindows { get; }
    }
}
