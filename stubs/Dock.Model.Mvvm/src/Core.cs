// Stand-in for Dock.Model.Mvvm's base view models (Dock.Model.Mvvm.Core): dockables and docks on Dock.Model
// 11.3.12.1's interfaces, with CommunityToolkit.Mvvm's ObservableObject as base so that subclasses call SetProperty.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dock.Model.Adapters;
using Dock.Model.Core;

namespace Dock.Model.Mvvm.Core
{
    /// <summary>
    /// Base view models that hold each dockable or dock setting in a field with a change notice,
    /// forward the bounds and pointer getters and setters to a tracking adapter and then to
    /// overridable hooks, and route navigation commands through a navigate adapter. The
    /// ActiveDockable setter lets the app's factory and the replaced dockable hear of the change
    /// before the factory sets up the new one.
    /// </summary>
    public abstract class DockableBase : ObservableObject, IDockable
    {
        private readonly TrackingAdapter _trackingAdapter = new();

        private string _id;
        private string _title;
        private object _context;
        private IDockable _owner;
        private IDockable _originalOwner;
        private IFactory _factory;
        private bool _isEmpty;
        private bool _isCollapsable = true;
        private double _proportion = double.NaN;
        private DockMode _dock = DockMode.Center;
        private DockingWindowState _dockingState = DockingWindowState.Docked;
        private int _column;
        private int _row;
        private int _columnSpan = 1;
        private int _rowSpan = 1;
        private bool _isSharedSizeScope;
        private double _collapsedProportion = double.NaN;
        private double _minWidth = double.NaN;
        private double _maxWidth = double.NaN;
        private double _minHeight = double.NaN;
        private double _maxHeight = double.NaN;
        private bool _canClose = true;
        private bool _canPin = true;
        private bool _keepPinnedDockableVisible;
        private PinnedDockDisplayMode? _pinnedDockDisplayModeOverride;
        private DockRect? _pinnedBounds;
        private bool _canFloat = true;
        private bool _canDrag = true;
        private bool _canDrop = true;
        private bool _canDockAsDocument = true;
        private DockCapabilityOverrides _dockCapabilityOverrides;
        private bool _isModified;
        private string _dockGroup;

        public string Id { get => _id; set => SetProperty(ref _id, value); }
        public string Title { get => _title; set => SetProperty(ref _title, value); }
        public object Context { get => _context; set => SetProperty(ref _context, value); }
        public IDockable Owner { get => _owner; set => SetProperty(ref _owner, value); }
        public IDockable OriginalOwner { get => _originalOwner; set => SetProperty(ref _originalOwner, value); }
        public IFactory Factory { get => _factory; set => SetProperty(ref _factory, value); }
        public bool IsEmpty { get => _isEmpty; set => SetProperty(ref _isEmpty, value); }
        public bool IsCollapsable { get => _isCollapsable; set => SetProperty(ref _isCollapsable, value); }
        public double Proportion { get => _proportion; set => SetProperty(ref _proportion, value); }
        public DockMode Dock { get => _dock; set => SetProperty(ref _dock, value); }
        public DockingWindowState DockingState { get => _dockingState; set => SetProperty(ref _dockingState, value); }
        public int Column { get => _column; set => SetProperty(ref _column, value); }
        public int Row { get => _row; set => SetProperty(ref _row, value); }
        public int ColumnSpan { get => _columnSpan; set => SetProperty(ref _columnSpan, value); }
        public int RowSpan { get => _rowSpan; set => SetProperty(ref _rowSpan, value); }
        public bool IsSharedSizeScope { get => _isSharedSizeScope; set => SetProperty(ref _isSharedSizeScope, value); }
        public double CollapsedProportion { get => _collapsedProportion; set => SetProperty(ref _collapsedProportion, value); }
        public double MinWidth { get => _minWidth; set => SetProperty(ref _minWidth, value); }
        public double MaxWidth { get => _maxWidth; set => SetProperty(ref _maxWidth, value); }
        public double MinHeight { get => _minHeight; set => SetProperty(ref _minHeight, value); }
        public double MaxHeight { get => _maxHeight; set => SetProperty(ref _maxHeight, value); }
        public bool CanClose { get => _canClose; set => SetProperty(ref _canClose, value); }
        public bool CanPin { get => _canPin; set => SetProperty(ref _canPin, value); }
        public bool KeepPinnedDockableVisible { get => _keepPinnedDockableVisible; set => SetProperty(ref _keepPinnedDockableVisible, value); }
        public PinnedDockDisplayMode? PinnedDockDisplayModeOverride { get => _pinnedDockDisplayModeOverride; set => SetProperty(ref _pinnedDockDisplayModeOverride, value); }
        public DockRect? PinnedBounds { get => _pinnedBounds; set => SetProperty(ref _pinnedBounds, value); }
        public bool CanFloat { get => _canFloat; set => SetProperty(ref _canFloat, value); }
        public bool CanDrag { get => _canDrag; set => SetProperty(ref _canDrag, value); }
        public bool CanDrop { get => _canDrop; set => SetProperty(ref _canDrop, value); }
        public bool CanDockAsDocument { get => _canDockAsDocument; set => SetProperty(ref _canDockAsDocument, value); }
        public DockCapabilityOverrides DockCapabilityOverrides { get => _dockCapabilityOverrides; set => SetProperty(ref _dockCapabilityOverrides, value); }
        public bool IsModified { get => _isModified; set => SetProperty(ref _isModified, value); }
        public string DockGroup { get => _dockGroup; set => SetProperty(ref _dockGroup, value); }


        // Members of the customised Dock the app was written for (written from the app's callers).
        private bool _isVisible = true;
        private bool _canAdd;
        private string _badgeValue;
        private bool _isVisibleBadge;

        /// <summary>Whether the app currently shows this view.</summary>
        public bool IsVisible { get => _isVisible; set => SetProperty(ref _isVisible, value); }
        public bool CanAdd { get => _canAdd; set => SetProperty(ref _canAdd, value); }
        /// <summary>The count shown in the badge of the dockable's tab header.</summary>
        public string BadgeValue { get => _badgeValue; set => SetProperty(ref _badgeValue, value); }
        public bool IsVisibleBadge { get => _isVisibleBadge; set => SetProperty(ref _isVisibleBadge, value); }

        /// <summary>Run by the factory's BadgeClickCommand when the tab's badge is clicked.</summary>
        public virtual void OnBadgeClick()
        {
        }

        /// <summary>Called when another dockable replaces this one as its dock's active dockable.</summary>
        public virtual void OnDeselected()
        {
        }

        /// <summary>Called when the dockable is closed; false keeps it open.</summary>
        public virtual bool OnClose() => true;

        public virtual void OnSelected()
        {
        }

        public string GetControlRecyclingId() => Id;

        public void GetVisibleBounds(out double x, out double y, out double width, out double height) => _trackingAdapter.GetVisibleBounds(out x, out y, out width, out height);
        public void SetVisibleBounds(double x, double y, double width, double height)
        {
            _trackingAdapter.SetVisibleBounds(x, y, width, height);
            OnVisibleBoundsChanged(x, y, width, height);
        }
        public virtual void OnVisibleBoundsChanged(double x, double y, double width, double height)
        {
        }

        public void GetPinnedBounds(out double x, out double y, out double width, out double height) => _trackingAdapter.GetPinnedBounds(out x, out y, out width, out height);
        public void SetPinnedBounds(double x, double y, double width, double height)
        {
            _trackingAdapter.SetPinnedBounds(x, y, width, height);
            OnPinnedBoundsChanged(x, y, width, height);
        }
        public virtual void OnPinnedBoundsChanged(double x, double y, double width, double height)
        {
        }

        public void GetTabBounds(out double x, out double y, out double width, out double height) => _trackingAdapter.GetTabBounds(out x, out y, out width, out height);
        public void SetTabBounds(double x, double y, double width, double height)
        {
            _trackingAdapter.SetTabBounds(x, y, width, height);
            OnTabBoundsChanged(x, y, width, height);
        }
        public virtual void OnTabBoundsChanged(double x, double y, double width, double height)
        {
        }

        public void GetPointerPosition(out double x, out double y) => _trackingAdapter.GetPointerPosition(out x, out y);
        public void SetPointerPosition(double x, double y)
        {
            _trackingAdapter.SetPointerPosition(x, y);
            OnPointerPositionChanged(x, y);
        }
        public virtual void OnPointerPositionChanged(double x, double y)
        {
        }

        public void GetPointerScreenPosition(out double x, out double y) => _trackingAdapter.GetPointerScreenPosition(out x, out y);
        public void SetPointerScreenPosition(double x, double y)
        {
            _trackingAdapter.SetPointerScreenPosition(x, y);
            OnPointerScreenPositionChanged(x, y);
        }
        public virtual void OnPointerScreenPositionChanged(double x, double y)
        {
        }
    }

    public abstract class DockBase : DockableBase, IDock
    {
        private readonly NavigateAdapter _navigateAdapter;
        private IDockable _activeDockable;

        protected DockBase()
        {
            _navigateAdapter = new NavigateAdapter(this);
            _visibleDockables = new ObservableCollection<IDockable>();
            GoBack = new RelayCommand(() => _navigateAdapter.GoBack());
            GoForward = new RelayCommand(() => _navigateAdapter.GoForward());
            Navigate = new RelayCommand<object>(root => _navigateAdapter.Navigate(root, true));
            Close = new RelayCommand(() => _navigateAdapter.Close());
        }

        private IList<IDockable> _visibleDockables;
        private IDockable _defaultDockable;
        private IDockable _focusedDockable;
        private bool _isActive;
        private int _openedDockablesCount;
        private bool _canCloseLastDockable = true;
        private DockCapabilityPolicy _dockCapabilityPolicy;
        private bool _enableGlobalDocking = true;

        public IList<IDockable> VisibleDockables { get => _visibleDockables; set => SetProperty(ref _visibleDockables, value); }
        public IDockable DefaultDockable { get => _defaultDockable; set => SetProperty(ref _defaultDockable, value); }
        public IDockable FocusedDockable { get => _focusedDockable; set => SetProperty(ref _focusedDockable, value); }
        public bool IsActive { get => _isActive; set => SetProperty(ref _isActive, value); }
        public int OpenedDockablesCount { get => _openedDockablesCount; set => SetProperty(ref _openedDockablesCount, value); }
        public bool CanCloseLastDockable { get => _canCloseLastDockable; set => SetProperty(ref _canCloseLastDockable, value); }
        public DockCapabilityPolicy DockCapabilityPolicy { get => _dockCapabilityPolicy; set => SetProperty(ref _dockCapabilityPolicy, value); }
        public bool EnableGlobalDocking { get => _enableGlobalDocking; set => SetProperty(ref _enableGlobalDocking, value); }


        /// <summary>The shown dockable. The factory hears of the change before (ActiveDockableChanging) and after it.</summary>
        public IDockable ActiveDockable
        {
            get => _activeDockable;
            set
            {
                var old = _activeDockable;
                if (ReferenceEquals(old, value))
                    return;
                (Factory as Dock.Model.Mvvm.Factory)?.OnActiveDockableChanging(old);
                SetProperty(ref _activeDockable, value);
                (old as DockableBase)?.OnDeselected();
                Factory?.InitActiveDockable(value, this);
                OnPropertyChanged(nameof(CanGoBack));
                OnPropertyChanged(nameof(CanGoForward));
            }
        }

        public bool CanGoBack => _navigateAdapter.CanGoBack;
        public bool CanGoForward => _navigateAdapter.CanGoForward;
        public ICommand GoBack { get; }
        public ICommand GoForward { get; }
        public ICommand Navigate { get; }
        public ICommand Close { get; }
    }
}
