// Stand-in for Dock.Model.Mvvm's Factory (Dock.Model.Mvvm): Dock.Model 11.3.12.1's FactoryBase creating this
// stand-in's view-model docks, plus the members the app's factory uses that no served Dock version has
// (the ActiveDockableChanging event and an overridable AddDockable2).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Dock.Model.Controls;
using Dock.Model.Core;
using Dock.Model.Core.Events;
using Dock.Model.Mvvm.Controls;

namespace Dock.Model.Core.Events
{
    /// <summary>Raised before a dock's active dockable changes.</summary>
    public class ActiveDockableChangingEventArgs : EventArgs
    {
        public ActiveDockableChangingEventArgs(IDockable oldDockable) => OldDockable = oldDockable;

        public IDockable OldDockable { get; }
    }
}

namespace Dock.Model.Mvvm
{
    public class Factory : FactoryBase
    {
        public Factory()
        {
            BadgeClickCommand = new CommunityToolkit.Mvvm.Input.RelayCommand<object>(p => (p as Dock.Model.Mvvm.Core.DockableBase)?.OnBadgeClick());
        }

        /// <summary>Bound by the tab headers' badge buttons, with the dockable as parameter.</summary>
        public System.Windows.Input.ICommand BadgeClickCommand { get; }

        /// <summary>Raised on the dockable being left, before another one becomes active in its dock.</summary>
        public event EventHandler<ActiveDockableChangingEventArgs> ActiveDockableChanging;

        internal void OnActiveDockableChanging(IDockable oldDockable)
        {
            ActiveDockableChanging?.Invoke(this, new ActiveDockableChangingEventArgs(oldDockable));
        }

        /// <summary>Adds a dockable described by <paramref name="param"/> (the document strip's create command
        /// hands it on); the base adds nothing, subclasses create the dockable.</summary>
        public virtual void AddDockable2(object param)
        {
        }

        public override IDictionary<IDockable, IDockableControl> VisibleDockableControls { get; } = new Dictionary<IDockable, IDockableControl>();
        public override IDictionary<IDockable, object> VisibleRootControls { get; } = new Dictionary<IDockable, object>();
        public override IDictionary<IDockable, IDockableControl> PinnedDockableControls { get; } = new Dictionary<IDockable, IDockableControl>();
        public override IDictionary<IDockable, object> PinnedRootControls { get; } = new Dictionary<IDockable, object>();
        public override IDictionary<IDockable, IDockableControl> TabDockableControls { get; } = new Dictionary<IDockable, IDockableControl>();
        public override IDictionary<IDockable, object> TabRootControls { get; } = new Dictionary<IDockable, object>();
        public override IDictionary<IDockable, object> ToolControls { get; } = new Dictionary<IDockable, object>();
        public override IDictionary<IDockable, object> DocumentControls { get; } = new Dictionary<IDockable, object>();
        public override IList<IDockControl> DockControls { get; } = new ObservableCollection<IDockControl>();
        public override IList<IHostWindow> HostWindows { get; } = new ObservableCollection<IHostWindow>();

        public override IList<T> CreateList<T>(params T[] items) => new ObservableCollection<T>(items);
        public override IRootDock CreateRootDock() => new RootDock();
        public override IProportionalDock CreateProportionalDock() => new ProportionalDock();
        public override IDockDock CreateDockDock() => new DockDock();
        public override IProportionalDockSplitter CreateProportionalDockSplitter() => new ProportionalDockSplitter();
        public override IToolDock CreateToolDock() => new ToolDock();
        public override IDocumentDock CreateDocumentDock() => new DocumentDock();
        public override IDocument CreateDocument() => new Document();
        public override ITool CreateTool() => new Tool();

        // Dock kinds the app never builds itself: Dock.Model.Avalonia's models serve them.
        public override IStackDock CreateStackDock() => new Dock.Model.Avalonia.Controls.StackDock();
        public override IGridDock CreateGridDock() => new Dock.Model.Avalonia.Controls.GridDock();
        public override IWrapDock CreateWrapDock() => new Dock.Model.Avalonia.Controls.WrapDock();
        public override IUniformGridDock CreateUniformGridDock() => new Dock.Model.Avalonia.Controls.UniformGridDock();
        public override IGridDockSplitter CreateGridDockSplitter() => new Dock.Model.Avalonia.Controls.GridDockSplitter();
        public override ISplitViewDock CreateSplitViewDock() => new Dock.Model.Avalonia.Controls.SplitViewDock();
        public override IDockWindow CreateDockWindow() => new Dock.Model.Avalonia.Core.DockWindow();

        // The app's factory lays out its own docks.
        public override IRootDock CreateLayout() => CreateRootDock();
    }
}
