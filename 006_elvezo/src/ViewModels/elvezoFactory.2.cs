/*
 * Builds and manages the application's docking layout on the Dock MVVM factory. It creates each
 * panel view model once and sorts the panels into main, left and right groups. It then wraps them
 * in tool docks, a document dock and one of four proportional layouts, all placed in a home view
 * under a root dock. Docking events keep the saved FactoryOption lists (MainPanel, RightPanel,
 * LeftPanel, each holding SnapshotOption entries with Name and IsExpanded) in step with which tabs
 * are open and active; closing a tab drops its entry, and splitter moves write proportions back to
 * MainOption. The call order matters: the constructor runs CreateViews, CreateLayout builds the
 * bare root, and ReloadLayout then runs CreateDocks, SetViewsProperty and a layout builder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Avalonia.Input;
using elvezo.MenuBinding;
using elvezo.Models;
using elvezo.Models.Options;
using elvezo.Services;
using elvezo.ViewModels.Docks;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.NodeTree;
using elvezo.ViewModels.Options;
using elvezo.ViewModels.Tools;
using elvezo.ViewModels.Views;
using elvezo.Views.Documents;
using CommunityToolkit.Mvvm.ComponentModel;
using Dock.Avalonia.Controls;
using Dock.Model.Controls;
using Dock.Model.Core;
using Dock.Model.Core.Events;
using Dock.Model.Mvvm.Controls;
using Dock.Model.Mvvm;
using elvezo.Model.Enum;
using elvezo.Helper;


namespace elvezo.ViewModels
{
    /// <summary>
    /// CreateViews builds the panel view models. CreateDocks and the layout builders place those
    /// same objects into new dock objects each time they run, so a layout reload replaces docks
    /// while the panels inside them stay the same objects.
    /// </summary>
    public class elvezoFactory : Factory
    {
        /// <summary>
        /// Set by every constructor call, so it refers to the most recently constructed factory;
        /// WindowClosed instead reads the closing window's own factory through its Window.Factory.
        /// </summary>
        public static elvezoFactory Instance;

        /// <summary>
        /// Object handed in by the caller; InitLayout exposes it as the context of the dockable
        /// with Id "Home".
        /// </summary>
        private readonly object _context;
        /// <summary>
        /// Root dock made by CreateBaseLayout. It is the search root for finding QAPDock and for
        /// checking whether a dockable is still in the main layout, and the "Root" locator returns
        /// it.
        /// </summary>
        private IRootDock _rootDock;
        /// <summary>
        /// Home view inside the root; ReloadLayout swaps its single visible dockable for the
        /// freshly built layout.
        /// </summary>
        private HomeViewModel _homeView;
        /// <summary>
        /// These public tool docks are replaced with new objects on each CreateDocks call; QAPDock
        /// is also located later by its Id "QAPDock" in RemoveQAPDock.
        /// </summary>
        public ToolDock QAPDock;
        public ToolDock NodeTreeDock;
        public ToolDock DetailsDock;
        public ToolDock WaveformDock;
        /// <summary>
        /// Centre column built in CreateDocks: search bar on top, command bar and pitch slider at
        /// the bottom, and the document dock in between. Every layout builder places this same
        /// object.
        /// </summary>
        private DockDock _MainDock;
        /// <summary>
        /// Panel view model fields are filled once by CreateViews; the read-only properties below
        /// expose some of them.
        /// </summary>
        private ResultsViewModel _Results;
        private TaglistViewModel _Taglist;
        private OptionsViewModel _Options;
        private ADSRDocumentViewModel _ADSR;
        private GeneratorViewModel _Generator;
        private NodeTreeViewModel _NodeTree;
        private UCSTreeViewModel _UCSTree;
        private DetailsViewModel _Details;
        private RenameViewModel _Rename;
        private ProcessViewModel _Process;
        private MarkersViewModel _Marker;
        private BurnInViewModel _BurnIn;
        private TextFileViewModel _TextFile;
        private MetadataViewModel _Meta;
        private QAPViewModel _QAP;
        private WaveformViewModel _Waveform;
        private SearchBarViewModel _SearchBar;
        private CommandBarViewModel _CommandBar;
        private PitchSliderViewModel _PitchSlider;
        private TransferOptionViewModel _transfer;
        private ExtraLogViewModel _ExtraLog;
        /// <summary>
        /// Document dock built by CreateDocks. The Show…Page methods and
        /// RemoveAllTabFromDocumentDock dereference it without a null check, so they need
        /// CreateDocks to have run first.
        /// </summary>
        private ResultListDocumentDock _ResultListDocumentDock;
        /// <summary>
        /// Last dockable reported by the focus event; ElvezoFactory_WindowClosed reads this field
        /// from the closing window's factory.
        /// </summary>
        public IDockable FocusedDockable;
        /// <summary>
        /// Last dockable reported by the active-change event.
        /// </summary>
        public IDockable ActivedDockable;
        public IDockable PrevDockable;
        /// <summary>
        /// Horizontal dock built by whichever CreateLayoutN ran last. Its children differ per
        /// layout: it is the returned root in layouts 2 and 3, but it sits nested inside the
        /// returned dock in layouts 1 and 4.
        /// </summary>
        public ProportionalDock MainDock;
        /// <summary>
        /// Left-side show/hide state: the layout builders record the parent that holds the left
        /// dock, the left dock itself and its index. LeftRealSize keeps the left dock's proportion
        /// while it is removed.
        /// </summary>
        private IDock ParentLeftDock, ChildLeftDock;
        private int LeftDockIndex = 0;
        private double LeftRealSize = 0;
        /// <summary>
        /// When true, the layout builders take sizes from the saved MainOption values; when false,
        /// they use fixed defaults, mostly 0.25 for side and QAP panels and 0.3 for the bottom row.
        /// </summary>
        public bool IsRealSizeRecall = true;
        /// <summary>
        /// Right-side counterpart. RightDockIndex is 4 in layouts 1 and 3 and 2 in layouts 2 and 4,
        /// because splitters count as children.
        /// </summary>
        private IDock ParentRightDock, ChildRightDock;
        private int RightDockIndex;
        private double RightRealSize = 0;
        /// <summary>
        /// QAP counterpart, but RemoveQAPDock fills it from the live tree rather than the layout
        /// builders doing so; InsertQAPDock resets the index to -1 after use.
        /// </summary>
        private IDock ParentQAPDock, ChildQAPDock;
        private int QAPDockIndex = 0;
        private double QAPRealSize = 0;

        /// <summary>
        /// Membership in these three lists decides which FactoryOption list (MainPanel, RightPanel
        /// or LeftPanel) the activation and close handlers update for a dockable.
        /// </summary>
        private List<Document> _documentPanels = new();
        private List<Tool> _rightPanels = new();
        private List<Tool> _leftPanels = new();

        public UCSTreeViewModel UCSTree => _UCSTree;

        public ResultsViewModel Results => _Results;

        public TaglistViewModel Taglist => _Taglist;

        public OptionsViewModel Options => _Options;

        public ADSRDocumentViewModel ADSR => _ADSR;

        public GeneratorViewModel Generator => _Generator;

        public MarkersViewModel Marker => _Marker;

        public MetadataViewModel Meta => _Meta;

        public ExtraLogViewModel ExtraLog => _ExtraLog;

        public PitchSliderViewModel PitchSlider => _PitchSlider;

        /// <summary>
        /// Builds the view models and hooks the docking events but no layout. CreateLayout and
        /// ReloadLayout have to run before the dock fields and the show/hide methods are usable.
        /// </summary>
        public elvezoFactory(object context)
        {
            _context = context;

            // Instance is published before CreateViews runs, so it is already set while the view
            // models are constructed.
            Instance = this;

            CreateViews();

            this.DockableAdded += ElvezoFactory_DockableAdded;
            this.DockableClosed += ElvezoFactory_DockableClosed;
            this.ActiveDockableChanged += ElvezoFactory_ActiveDockableChanged;
            this.ActiveDockableChanging += ElvezoFactory_ActiveDockableChanging;
            this.FocusedDockableChanged += ElvezoFactory_FocusedDockableChanged;
            this.WindowClosed += ElvezoFactory_WindowClosed;
        }

        public override void FloatDockable(IDockable dockable)
        {
            base.FloatDockable(dockable);
        }

        private void ElvezoFactory_WindowClosed(object? sender, WindowClosedEventArgs e)
        {
            // The closed window's factory is asked for its focused dockable, which is treated as
            // the tab being closed with that window only when it no longer lies in the main layout.
            var dr = ((elvezoFactory)e.Window.Factory).FocusedDockable;

            // FindDockable returns null when nothing under _rootDock matches the reference, which
            // is the case for a tab that lived only in the closed window.
            if (dr != null && FindDockable(_rootDock, x => x == dr) == null)
            {
                // Drops the tab's snapshot entry and panel side effects the same way a normal
                // close does.
                OnDockClosed(dr);

                // Also removes it from the document dock's static instance, in addition to the
                // option cleanup.
                ResultListDocumentDock.Instance.RemoveDocument(dr);
            }
        }

        private void ElvezoFactory_FocusedDockableChanged(object? sender, FocusedDockableChangedEventArgs e)
        {
            // Recorded on each focus change so that ElvezoFactory_WindowClosed, called on this
            // factory, can read it.
            FocusedDockable = e.Dockable;

            // Points the shared CommonTreeDataGridViewModel.Instance at the focused tree: for the
            // main node tree this is its inner tree model, and for a snapshot tree it is the
            // dockable itself.
            if (e.Dockable is NodeTreeViewModel ntvm)
            {
                CommonTreeDataGridViewModel.Instance = ntvm.CommonTreeViewModel;
            }
            else if (e.Dockable is CommonTreeDataGridViewModel ctdgvm)
            {
                CommonTreeDataGridViewModel.Instance = ctdgvm;
            }
            // Focusing a Results tab does the same work as activating one in
            // ElvezoFactory_ActiveDockableChanged. It becomes the current Results instance, the
            // main window records it, its view takes keyboard focus, and the saved pitch and QAP
            // state is recalled.
            if (e.Dockable is ResultsViewModel rvm)
            {
                ResultsViewModel.Instance = rvm;
                MainWindowViewModel.Instance.ActivedDockable = e.Dockable;
                ResultsView.Instance?.Focus();
                MainWindowViewModel.Instance.RecallPitch_QAPState();                
            }
        }

        private void ElvezoFactory_DockableAdded(object? sender, DockableAddedEventArgs e)
        {
            // IsUCSPanel is read by CreateDocks to decide whether the UCS tree joins NodeTreeDock
            // on the next rebuild; OnDockClosed clears it again.
            if (e.Dockable is UCSTreeViewModel utdgvm)
            {
                elvezoOptions.Instance.NodeTreeOption.IsUCSPanel = true;
            }
        }

        private void ElvezoFactory_ActiveDockableChanging(object? sender, ActiveDockableChangingEventArgs e)
        {
            // Runs on the changing event rather than the changed one, so the tab being left
            // records its last visible row while it is still the active tab.
            if (e.OldDockable is ResultsViewModel rvm)
            {
                rvm.FindVisibleLastRowItem();
            }
        }

        private void ElvezoFactory_ActiveDockableChanged(object? sender, ActiveDockableChangedEventArgs e)
        {
            // Options are saved first, before this handler alters the selected tree and the
            // snapshot lists below.
            elvezoOptions.Instance.SaveWhenPanelChanged();

            ActivedDockable = e.Dockable;

            // Activating a Results tab recalls the pitch and QAP state, while activating the
            // Taglist saves it. The state stored on switching to the Taglist is therefore what
            // comes back on return to Results.
            if (e.Dockable is ResultsViewModel rvm)
            {
                ResultsViewModel.Instance = rvm;
                MainWindowViewModel.Instance.ActivedDockable = e.Dockable;
                ResultsView.Instance?.Focus();
                MainWindowViewModel.Instance.RecallPitch_QAPState();
            }
            else if (e.Dockable is TaglistViewModel)
            {
                MainWindowViewModel.Instance.ActivedDockable = e.Dockable;
                TaglistView.Instance?.Focus();
                MainWindowViewModel.Instance.SavePitch_QAPState();
            }
            else if (e.Dockable is OptionsViewModel)
            {
                MainWindowViewModel.Instance.ActivedDockable = e.Dockable;
                OptionsView.Instance?.Focus();
            }

            // The selected tree is saved by name: the literal "NodeTree" for the main tree,
            // otherwise the dockable's Id.
            if (e.Dockable is NodeTreeViewModel ntvm)
            {
                elvezoOptions.Instance.NodeTreeSnapshotOption.SelectedNodeTree = "NodeTree";
                CommonTreeDataGridViewModel.Instance = ntvm.CommonTreeViewModel;
            }
            else if (e.Dockable is CommonTreeDataGridViewModel ctdgvm)
            {
                elvezoOptions.Instance.NodeTreeSnapshotOption.SelectedNodeTree = ctdgvm.Id;
                CommonTreeDataGridViewModel.Instance = ctdgvm;
            }
            else if (e.Dockable is UCSTreeViewModel utdgvm)
            {
                elvezoOptions.Instance.NodeTreeSnapshotOption.SelectedNodeTree = utdgvm.Id;
            }

            // Any Document counts as a main panel even if CreateViews did not make it, so tabs
            // added later are tracked too. Every entry whose Name equals the active Id is set
            // expanded and all others are collapsed; if none matches, a new expanded entry is
            // appended. Example: MainPanel [Results:true, Options:false] and a Document with Id
            // "Results2" activated gives Results:false, Options:false, then Results2:true
            // appended.
            if (_documentPanels.Contains(e.Dockable) || e.Dockable is Document)
            {
                bool isExist = false;

                foreach (var panelId in elvezoOptions.Instance.FactoryOption.MainPanel)
                {
                    panelId.IsExpanded = false;

                    if (panelId.Name == e.Dockable.Id)
                    {
                        panelId.IsExpanded = true;

                        isExist = true;
                    }
                }

                if (!isExist)
                    elvezoOptions.Instance.FactoryOption.MainPanel.Add(new SnapshotOption() { Name = e.Dockable.Id, IsExpanded = true });
            }
            
            // Same bookkeeping against RightPanel for the right-side tools.
            if (_rightPanels.Contains(e.Dockable))
            {
                bool isExist = false;

                foreach (var panelId in elvezoOptions.Instance.FactoryOption.RightPanel)
                {
                    panelId.IsExpanded = false;

                    if (panelId.Name == e.Dockable.Id)
                    {
                        panelId.IsExpanded = true;

                        isExist = true;
                    }
                }

                if (!isExist)
                    elvezoOptions.Instance.FactoryOption.RightPanel.Add(new SnapshotOption() { Name = e.Dockable.Id, IsExpanded = true });

                // The Process panel triggers a VST scan the first time it becomes active with the
                // rack enabled; clearing IsFirstScan keeps later activations from scanning again.
                // The flags are read from ProcessViewModel.Instance, not from the activated
                // object.
                if (e.Dockable is ProcessViewModel && ProcessViewModel.Instance.IsFirstScan && ProcessViewModel.Instance.IsVSTRackEnabled)
                {
                    ProcessViewModel.Instance.ScanVST(true);

                    ProcessViewModel.Instance.IsFirstScan = false;
                }
            }

            // Same bookkeeping against LeftPanel for the node tree panels.
            if (_leftPanels.Contains(e.Dockable))
            {
                bool isExist = false;

                foreach (var panelId in elvezoOptions.Instance.FactoryOption.LeftPanel)
                {
                    panelId.IsExpanded = false;

                    if (panelId.Name == e.Dockable.Id)
                    {
                        panelId.IsExpanded = true;

                        isExist = true;
                    }
                }

                if (!isExist)
                    elvezoOptions.Instance.FactoryOption.LeftPanel.Add(new SnapshotOption() { Name = e.Dockable.Id, IsExpanded = true });
            }
        }

        private void ElvezoFactory_DockableClosed(object? sender, DockableClosedEventArgs e)
        {
            // A closed Results tab leaves the static Inst_List before the shared cleanup runs.
            if (e.Dockable is ResultsViewModel rvm && ResultsViewModel.Inst_List.Contains(rvm))
            {
                ResultsViewModel.Inst_List.Remove(rvm);
            }

            // Shared with ElvezoFactory_WindowClosed, which calls OnDockClosed for tabs lost with
            // a floating window.
            OnDockClosed(e.Dockable);
        }        
        
        /// <summary>
        /// Cleanup for a dockable that has left the layout. It first undoes side effects tied to
        /// specific panels, then removes the dockable's snapshot entry from the one FactoryOption
        /// list that matches its group.
        /// </summary>
        private void OnDockClosed(IDockable dock)
        {
            // Closing the extra log panel turns deep debug logging off; the marker line is written
            // before the flag is cleared.
            if (dock == _ExtraLog)
            {
                Utils.LogWrite(LogEventType.Debug, "====== Deep Debug Logging Disabled ======");
                Utils.IsDebugLog = false;
            }
            else if (dock is UCSTreeViewModel utdgvm)
            {
                var path = elvezoOptions.Instance.NodeTreeSnapshotOption.NodeTrees?.Where(x => x.Name == utdgvm.Id).FirstOrDefault();
                if (path != null)
                {
                    elvezoOptions.Instance.NodeTreeSnapshotOption.NodeTrees.Remove(path);
                }

                NodeTreeViewModel.Instance.RemoveNodeTree(utdgvm.Id);

                elvezoOptions.Instance.NodeTreeOption.IsUCSPanel = false;
            }
            else if (dock is CommonTreeDataGridViewModel ctdgvm)
            {
                var path = elvezoOptions.Instance.NodeTreeSnapshotOption.NodeTrees.Where(x => x.Name == ctdgvm.Id).FirstOrDefault();
                if (path != null)
                {
                    elvezoOptions.Instance.NodeTreeSnapshotOption.NodeTrees.Remove(path);
                }

                NodeTreeViewModel.Instance.RemoveNodeTree(ctdgvm.Id);
            }

            // Only the first entry with the dockable's Id is removed. Because of the else-if
            // chain, a dockable counted as a main panel is never looked up in the side lists.
            if (_documentPanels.Contains(dock) || dock is Document)
            {
                var panelId = elvezoOptions.Instance.FactoryOption.MainPanel.Where(x => x.Name == dock.Id).FirstOrDefault();
                if (panelId != null)
                {
                    elvezoOptions.Instance.FactoryOption.MainPanel.Remove(panelId);
                    return;
                }
            }
            else if (_rightPanels.Contains(dock))
            {
                var panelId = elvezoOptions.Instance.FactoryOption.RightPanel.Where(x => x.Name == dock.Id).FirstOrDefault();
                if (panelId != null)
                {
                    elvezoOptions.Instance.FactoryOption.RightPanel.Remove(panelId);
                    return;
                }
            }
            else if (_leftPanels.Contains(dock))
            {
                var panelId = elvezoOptions.Instance.FactoryOption.LeftPanel.Where(x => x.Name == dock.Id).FirstOrDefault();
                if (panelId != null)
                {
                    elvezoOptions.Instance.FactoryOption.LeftPanel.Remove(panelId);
                    return;
                }
            }
        }
        
        /// <summary>
        /// Any document dock the base Factory creates through this method is a
        /// ResultListDocumentDock, the same type as the main document dock.
        /// </summary>
        public override IDocumentDock CreateDocumentDock()
        {
            return new ResultListDocumentDock();
        }

        /// <summary>
        /// Creates every panel view model once. The Id given here is the key stored as
        /// SnapshotOption.Name in the saved options, so changing an Id stops it matching existing
        /// saved entries. Of the panels given a visibility here, only the search bar, command bar
        /// and pitch slider start visible.
        /// </summary>
        public void CreateViews()
        {
            // The main Results tab cannot be closed, dragged or floated, so it stays in the
            // document dock; CreateDocks also forces it to the front.
            _Results = new ResultsViewModel
            {
                Id = "Results",
                Title = "Results",
                CanClose = false,
                IsVisible = false,
                CanAdd = true,
                CanDrop = true,
                CanFloat = false,
                CanDrag = false
            };

            _Taglist = new TaglistViewModel
            {
                Id = "Taglist",
                CanClose = true,
                IsVisible = false,
                CanDrag = true,
                CanDrop = true,
            };

            _Options = new OptionsViewModel
            {
                Id = "Options",
                Title = "Options",
                CanClose = true,
                IsVisible = false,
                CanDrag = true,
                CanDrop = true
            };

            // ADSR is listed as a main panel, but CreateDocks skips it when restoring; it only
            // appears through ShowADSRPage.
            _ADSR = new ADSRDocumentViewModel
            {
                Id = "ADSR",
                Title = "ADSR",
                CanClose = true,
                IsVisible = false,
                CanDrag = true,
                CanDrop = true,
                CanFloat = true
            };

            // Main (document) panels; ElvezoFactory_ActiveDockableChanged and OnDockClosed map
            // these to FactoryOption.MainPanel.
            _documentPanels.Add(_Results);
            _documentPanels.Add(_Taglist);
            _documentPanels.Add(_Options);
            _documentPanels.Add(_ADSR);

            // The main node tree cannot close or float, and every NodeTreeDock that CreateDocks
            // builds starts with it as the active tab.
            _NodeTree = new NodeTreeViewModel
            {
                Id = "NodeTree",
                Title = "NodeTree",
                CanClose = false,
                IsVisible = false,
                CanDrop = true,
                CanFloat = false,
            };

            // The UCS tree is the one left panel that can close; whether it is in NodeTreeDock
            // depends on IsUCSPanel.
            _UCSTree = new UCSTreeViewModel
            {
                Id = "UCS",
                Title = "UCS",
                CanClose = true,
                IsVisible = false,
                CanDrop = true,
                CanDrag = true,
                CanPin = true,
                CanFloat = true,
            };

            _leftPanels.Add(_NodeTree);
            _leftPanels.Add(_UCSTree);

            // Details is the fallback tab of DetailsDock: CreateDocks puts it back at the front
            // when the saved list lacks it, and activates it when no saved tab is selected.
            _Details = new DetailsViewModel
            {
                Id = "Details",
                Title = "Details",
                IsVisible = false,
                CanClose = false,
                CanDrop = true,
                CanFloat = false
            };

            _Rename = new RenameViewModel
            {
                Id = "Rename",
                Title = "Rename",
                IsVisible = false,
                CanDrop = true,
                CanDrag = true
            };

            _Process = new ProcessViewModel
            {
                Id = "Process",
                Title = "Process",
                IsVisible = false,
                CanDrop = true,
                CanDrag = true
            };

            _Marker = new MarkersViewModel
            {
                Id = "Marker",
                Title = "Markers",
                IsVisible = false,
                CanDrop = true,
                CanDrag = true
            };

            _BurnIn = new BurnInViewModel
            {
                Id = "BurnIn",
                Title = "BurnIn",
                IsVisible = false,
                CanDrop = true,
                CanDrag = true
            };

            _Generator = new GeneratorViewModel
            {
                Id = "Generator",
                Title = "Generator",
                CanClose = true,
                IsVisible = false,
                CanDrop = true,
                CanDrag = true
            };

            _TextFile = new TextFileViewModel
            {
                Id = "TextFile",
                Title = "Text File",
                IsVisible = false,
                CanDrop = true,
                CanDrag = true
            };

            _Meta = new MetadataViewModel
            {
                Id = "Metadata",
                Title = "Metadata",
                IsVisible = false,
                CanDrop = true,
                CanDrag = true
            };

            // Right-side tools in list order; CreateDocks restores them in the saved order
            // instead, looking up each saved name here. The extra log is not in this list, so
            // activating it leaves RightPanel unchanged.
            _rightPanels.Add(_Details);
            _rightPanels.Add(_Rename);
            _rightPanels.Add(_Process);
            _rightPanels.Add(_Marker);
            _rightPanels.Add(_Generator);
            _rightPanels.Add(_BurnIn);
            _rightPanels.Add(_TextFile);
            _rightPanels.Add(_Meta);

            // QAP and Waveform hide their tab headers and are in none of the three panel lists;
            // each sits alone in its own tool dock.
            _QAP = new QAPViewModel
            {
                Id = "QAP",
                Title = "QAP",
                CanFloat = true,
                CanClose = false,
                IsVisible = false,
                CanDrop = false,
                CanDrag = true,
                IsVisibleTabItem = false
            };

            _Waveform = new WaveformViewModel
            {
                Id = "Waveform",
                Title = "Waveform",
                CanFloat = true,
                CanClose = false,
                IsVisible = false,
                CanDrop = false,
                CanDrag = true,
                IsVisibleTabItem = false
            };

            // The three bars are fixed parts of _MainDock: visible, unpinnable, and not draggable
            // or droppable at creation. SetViewsProperty can later change drag, drop and float by
            // version.
            _SearchBar = new SearchBarViewModel
            {
                Id = "SearchBar",
                Title = "SearchBar",
                CanClose = false,
                CanPin = false,
                IsVisible = true,
                CanDrop = false,
                CanDrag = false
            };

            _CommandBar = new CommandBarViewModel
            {
                Id = "CommandBar",
                Title = "CommandBar",
                CanClose = false,
                CanPin = false,
                CanFloat = false,
                IsVisible = true,
                CanDrop = false,
                CanDrag = false
            };

            _PitchSlider = new PitchSliderViewModel
            {
                Id = "PitchSlider",
                Title = "PitchSlider",
                CanClose = false,
                CanPin = false,
                CanFloat = false,
                IsVisible = true,
                CanDrop = false,
                CanDrag = false
            };

            _transfer = new TransferOptionViewModel();

            // The extra log view model is the shared static instance rather than a new object. It
            // is the same object that ShowHidePanelForDetails toggles and that OnDockClosed
            // compares against.
            _ExtraLog = ExtraLogViewModel.Instance;
        }

        /// <summary>
        /// Builds every dock from the current options and MainWindowViewModel.Instance.Version.
        /// Each call creates new dock objects and reassigns the dock fields. When a FactoryOption
        /// list is empty, it seeds that list with the default tabs, so it writes options as well as
        /// reading them.
        /// </summary>
        private void CreateDocks()
        {
            // The UCS tree is marked hidden on every rebuild, whether or not it joins
            // NodeTreeDock.
            _UCSTree.IsVisible = false;

            // QAP sits alone in a dock with its tab strip hidden; the layout builders place this
            // dock only for the Studio version.
            QAPDock = new ToolDock
            {
                Id = "QAPDock",
                ActiveDockable = _QAP,
                VisibleDockables = CreateList<IDockable>(_QAP),
                Alignment = Alignment.Unset,
                IsVisibleTabItem = false
            };

            WaveformDock = new ToolDock
            {
                Id = "WaveformDock",
                ActiveDockable = _Waveform,
                VisibleDockables = CreateList<IDockable>(_Waveform),
                Alignment = Alignment.Bottom,
                IsVisibleTabItem = false
            };

            // The UCS tree joins the node tree dock only above the Default version and when
            // IsUCSPanel is set, and its Owner is then set by hand. In every branch,
            // CanCloseLastDockable false keeps the last tab from being closed.
            if ((int)MainWindowViewModel.Instance.Version > (int)VersionControl.Default)
            {
                if (elvezoOptions.Instance.NodeTreeOption.IsUCSPanel)
                {
                    NodeTreeDock = new ToolDock
                    {
                        Id = "NodeTreeDock",
                        CanClose = true,
                        ActiveDockable = _NodeTree,
                        VisibleDockables = CreateList<IDockable>(_NodeTree, _UCSTree),
                        Alignment = Alignment.Unset,
                        CanCloseLastDockable = false
                    };
                    NodeTreeDock.ToolsMenu = MainMenuService.Instance.GetLeftSideToolsMenu();

                    _UCSTree.Owner = NodeTreeDock;
                }
                else
                {
                    NodeTreeDock = new ToolDock
                    {
                        Id = "NodeTreeDock",
                        CanClose = true,
                        ActiveDockable = _NodeTree,
                        CanCloseLastDockable = false,
                        VisibleDockables = CreateList<IDockable>(_NodeTree),
                        Alignment = Alignment.Unset,
                    };
                    NodeTreeDock.ToolsMenu = MainMenuService.Instance.GetLeftSideToolsMenu();
                }
            }
            else
            {
                NodeTreeDock = new ToolDock
                {
                    Id = "NodeTreeDock",
                    CanClose = true,
                    ActiveDockable = _NodeTree,
                    CanCloseLastDockable = false,
                    VisibleDockables = CreateList<IDockable>(_NodeTree),
                    Alignment = Alignment.Unset,
                };
                NodeTreeDock.ToolsMenu = MainMenuService.Instance.GetLeftSideToolsMenu();
            }
            
            // DetailsDock starts empty; one of the three version branches below fills its tabs.
            DetailsDock = new ToolDock
            {
                Id = "DetailsDock",
                Alignment = Alignment.Bottom,
                CanCloseLastDockable = false,
            };
            DetailsDock.ToolsMenu = MainMenuService.Instance.GetRightSideToolsMenu();
            
            // Versions above Pro may show all eight right-side tools. When RightPanel is empty,
            // the default set is used and seeded into the options with Details expanded;
            // ActiveDockable is left unset in that case.
            if ((int)MainWindowViewModel.Instance.Version > (int)VersionControl.Pro)
            {
                if (elvezoOptions.Instance.FactoryOption.RightPanel.Count == 0)
                {
                    DetailsDock.VisibleDockables = CreateList<IDockable>(_Details, _Rename, _Process, _Marker, _BurnIn, _TextFile, _Meta, _Generator);
                    elvezoOptions.Instance.FactoryOption.RightPanel.Add(new SnapshotOption() { Name = _Details.Id, IsExpanded = true });
                    elvezoOptions.Instance.FactoryOption.RightPanel.Add(new SnapshotOption() { Name = _Rename.Id, IsExpanded = false });
                    elvezoOptions.Instance.FactoryOption.RightPanel.Add(new SnapshotOption() { Name = _Process.Id, IsExpanded = false });
                    elvezoOptions.Instance.FactoryOption.RightPanel.Add(new SnapshotOption() { Name = _Marker.Id, IsExpanded = false });
                    elvezoOptions.Instance.FactoryOption.RightPanel.Add(new SnapshotOption() { Name = _BurnIn.Id, IsExpanded = false});
                    elvezoOptions.Instance.FactoryOption.RightPanel.Add(new SnapshotOption() { Name = _TextFile.Id, IsExpanded = false });
                    elvezoOptions.Instance.FactoryOption.RightPanel.Add(new SnapshotOption() { Name = _Meta.Id, IsExpanded = false });
                    elvezoOptions.Instance.FactoryOption.RightPanel.Add(new SnapshotOption() { Name = _Generator.Id, IsExpanded = false });
                }
                else
                {
                    // Otherwise the saved order is rebuilt. Names with no matching tool are
                    // skipped, and when several entries are expanded the last one wins. Example:
                    // RightPanel [Rename:false, Marker:true] gives [Details, Rename, Marker], with
                    // Marker active if tab recall is on.
                    List<IDockable> rightPanelList = new List<IDockable>();
                    IDockable selectedDockable = null;

                    foreach (var panelId in elvezoOptions.Instance.FactoryOption.RightPanel)
                    {
                        var dockable = _rightPanels.Where(x => x.Id == panelId.Name).FirstOrDefault();
                        if (dockable != null)
                        {
                            rightPanelList.Add(dockable);

                            if (panelId.IsExpanded)
                            {
                                selectedDockable = dockable;
                            }
                        }
                    }

                    // Details is re-added at the front whenever the saved list lacks it, so the
                    // restored list has at least one tab.
                    var result = rightPanelList.Where(x => x.Id == _Details.Id).Any();
                    if (!result)
                    {
                        rightPanelList.Insert(0, _Details);
                    }

                    DetailsDock.VisibleDockables = CreateList<IDockable>(rightPanelList.ToArray());

                    // With tab-state recall on and no expanded entry, Details is the active tab.
                    if (selectedDockable != null && elvezoOptions.Instance.GeneralOption.IsRecallTabStates)
                    {
                        DetailsDock.ActiveDockable = selectedDockable;
                    }
                    else
                    {
                        DetailsDock.ActiveDockable = _Details;
                    }
                }
            }
            else if (MainWindowViewModel.Instance.Version == VersionControl.Pro)
            {
                if (elvezoOptions.Instance.FactoryOption.RightPanel.Count == 0)
                {
                    DetailsDock.VisibleDockables = CreateList<IDockable>(_Details, _Rename, _Process, _Marker, _BurnIn, _TextFile, _Generator);
                    elvezoOptions.Instance.FactoryOption.RightPanel.Add(new SnapshotOption() { Name = _Details.Id, IsExpanded = true });
                    elvezoOptions.Instance.FactoryOption.RightPanel.Add(new SnapshotOption() { Name = _Rename.Id, IsExpanded = false });
                    elvezoOptions.Instance.FactoryOption.RightPanel.Add(new SnapshotOption() { Name = _Process.Id, IsExpanded = false });
                    elvezoOptions.Instance.FactoryOption.RightPanel.Add(new SnapshotOption() { Name = _Marker.Id, IsExpanded = false });
                    elvezoOptions.Instance.FactoryOption.RightPanel.Add(new SnapshotOption() { Name = _BurnIn.Id, IsExpanded = false});
                    elvezoOptions.Instance.FactoryOption.RightPanel.Add(new SnapshotOption() { Name = _TextFile.Id, IsExpanded = false });
                    elvezoOptions.Instance.FactoryOption.RightPanel.Add(new SnapshotOption() { Name = _Generator.Id, IsExpanded = false });
                }
                else
                {
                    List<IDockable> rightPanelList = new List<IDockable>();
                    IDockable selectedDockable = null;

                    foreach (var panelId in elvezoOptions.Instance.FactoryOption.RightPanel)
                    {
                        if (panelId.Name == _Details.Id || panelId.Name == _Rename.Id || panelId.Name == _Process.Id
                            || panelId.Name == _Marker.Id || panelId.Name == _BurnIn.Id || panelId.Name == _TextFile.Id
                            || panelId.Name == _Generator.Id)
                        {
                            var dockable = _rightPanels.Where(x => x.Id == panelId.Name).FirstOrDefault();
                            if (dockable != null)
                            {
                                rightPanelList.Add(dockable);

                                if (panelId.IsExpanded)
                                {
                                    selectedDockable = dockable;
                                }
                            }
                        }
                    }

                    var result = rightPanelList.Where(x => x.Id == _Details.Id).Any();
                    if (!result)
                    {
                        rightPanelList.Insert(0, _Details);
                    }

                    DetailsDock.VisibleDockables = CreateList<IDockable>(rightPanelList.ToArray());

                    if (selectedDockable != null && elvezoOptions.Instance.GeneralOption.IsRecallTabStates)
                    {
                        DetailsDock.ActiveDockable = selectedDockable;
                    }
                    else
                    {
                        DetailsDock.ActiveDockable = _Details;
                    }
                }
            }
            else
            {
                if (elvezoOptions.Instance.FactoryOption.RightPanel.Count == 0)
                {
                    DetailsDock.VisibleDockables = CreateList<IDockable>(_Details, _Rename, _Generator);
                    elvezoOptions.Instance.FactoryOption.RightPanel.Add(new SnapshotOption() { Name = _Details.Id, IsExpanded = true });
                    elvezoOptions.Instance.FactoryOption.RightPanel.Add(new SnapshotOption() { Name = _Rename.Id, IsExpanded = false });
                    elvezoOptions.Instance.FactoryOption.RightPanel.Add(new SnapshotOption() { Name = _Generator.Id, IsExpanded = false });
                }
                else
                {
                    List<IDockable> rightPanelList = new List<IDockable>();
                    IDockable selectedDockable = null;

                    foreach (var panelId in elvezoOptions.Instance.FactoryOption.RightPanel)
                    {
                        if (panelId.Name == _Details.Id || panelId.Name == _Generator.Id || panelId.Name == _Details.Id 
                            || panelId.Name == _Rename.Id)
                        {
                            var dockable = _rightPanels.Where(x => x.Id == panelId.Name).FirstOrDefault();
                            if (dockable != null)
                            {
                                rightPanelList.Add(dockable);

                                if (panelId.IsExpanded)
                                {
                                    selectedDockable = dockable;
                                }
                            }
                        }
                    }

                    var result = rightPanelList.Where(x => x.Id == _Details.Id).Any();
                    if (!result)
                    {
                        rightPanelList.Insert(0, _Details);
                    }

                    DetailsDock.VisibleDockables = CreateList<IDockable>(rightPanelList.ToArray());

                    if (selectedDockable != null && elvezoOptions.Instance.GeneralOption.IsRecallTabStates)
                    {
                        DetailsDock.ActiveDockable = selectedDockable;
                    }
                    else
                    {
                        DetailsDock.ActiveDockable = _Details;
                    }
                }
            }

            // Versions above Default get the create-document button and the Taglist tab. The
            // document dock's MinWidth of 440 equals _MainDock's.
            if ((int)MainWindowViewModel.Instance.Version > (int)VersionControl.Default)
            {
                _ResultListDocumentDock = new ResultListDocumentDock
                {
                    ActiveDockable = _Results,
                    CanCreateDocument = true,
                    CanAdd = true,
                    IsVisibleCreateButton = true,
                    MinWidth = 440
                };
                _Results.IsVisibleCreateButton = true;

                // With an empty MainPanel, the list is seeded with Results expanded and Taglist
                // and Options collapsed.
                if (elvezoOptions.Instance.FactoryOption.MainPanel.Count == 0)
                {
                    _ResultListDocumentDock.VisibleDockables = CreateList<IDockable>(_Results, _Taglist, _Options);
                    elvezoOptions.Instance.FactoryOption.MainPanel.Add(new SnapshotOption() { Name = _Results.Id, IsExpanded = true });
                    elvezoOptions.Instance.FactoryOption.MainPanel.Add(new SnapshotOption() { Name = _Taglist.Id, IsExpanded = false });
                    elvezoOptions.Instance.FactoryOption.MainPanel.Add(new SnapshotOption() { Name = _Options.Id, IsExpanded = false });
                }
                else
                {
                    List<IDockable>? mainPanelList = new();
                    IDockable? selectedDockable = null;

                    foreach (var panelId in elvezoOptions.Instance.FactoryOption.MainPanel)
                    {
                        // ADSR is skipped so a saved ADSR entry does not reopen that tab on a
                        // rebuild.
                        if (panelId.Name == "ADSR") continue;

                        var dockable = _documentPanels.Where(x => x.Id == panelId.Name).FirstOrDefault();
                        if (dockable != null)
                        {
                            mainPanelList.Add(dockable);

                            if (panelId.IsExpanded)
                            {
                                selectedDockable = dockable;
                            }
                        }
                        else if (panelId.Name.StartsWith("Results"))
                        {
                            var resultsCount = mainPanelList.Where(x => x.Title.Contains("Results")).Count();

                            ResultsViewModel rvm = new ResultsViewModel()
                            {
                                Id = panelId.Name,
                                Title = panelId.Name,
                                PrevTitle = panelId.Name
                            };

                            mainPanelList.Insert(resultsCount, rvm);
                        }
                    }

                    // _Results is moved to index 0, or inserted there if the saved list lacked it,
                    // so it is the first tab exactly once.
                    var defaultTitle = mainPanelList.Where(x => x.Id == _Results.Id).FirstOrDefault();
                    if (defaultTitle != null)
                        mainPanelList.Remove(defaultTitle);
                    mainPanelList.Insert(0, _Results);

                    _ResultListDocumentDock.VisibleDockables = CreateList<IDockable>(mainPanelList.ToArray());

                    if (selectedDockable != null && elvezoOptions.Instance.GeneralOption.IsRecallTabStates)
                    {
                        _ResultListDocumentDock.ActiveDockable = selectedDockable;
                    }
                    else
                    {
                        _ResultListDocumentDock.ActiveDockable = _Results;
                    }

                    // The main Results tab becomes the current Results instance even when another
                    // tab is restored as active.
                    ResultsViewModel.Instance = _Results;
                }
            }
            else
            {
                _ResultListDocumentDock = new ResultListDocumentDock
                {
                    ActiveDockable = _Results,
                    CanCreateDocument = true,
                    IsVisibleCreateButton = false,
                    MinWidth = 440
                };
                _Results.IsVisibleCreateButton = false;

                if (elvezoOptions.Instance.FactoryOption.MainPanel.Count == 0)
                {
                    _ResultListDocumentDock.VisibleDockables = CreateList<IDockable>(_Results, _Options);
                    elvezoOptions.Instance.FactoryOption.MainPanel.Add(new SnapshotOption() { Name = _Results.Id, IsExpanded = true });
                    elvezoOptions.Instance.FactoryOption.MainPanel.Add(new SnapshotOption() { Name = _Options.Id, IsExpanded = false });
                }
                else
                {
                    List<IDockable> mainPanelList = new List<IDockable>();
                    IDockable? selectedDockable = null;

                    foreach (var panelId in elvezoOptions.Instance.FactoryOption.MainPanel)
                    {
                        if (panelId.Name == "ADSR")
                            continue;

                        var dockable = _documentPanels.Where(x => x.Id == panelId.Name).FirstOrDefault();
                        if (dockable != null)
                        {
                            if (dockable == _Taglist)
                                continue;

                            mainPanelList.Add(dockable);

                            if (panelId.IsExpanded)
                            {
                                selectedDockable = dockable;
                            }
                        }
                    }

                    var defaultTitle = mainPanelList.Where(x => x.Id == _Results.Id).FirstOrDefault();
                    if (defaultTitle != null)
                        mainPanelList.Remove(defaultTitle);
                    
                    mainPanelList.Insert(0, _Results);
                    
                    _ResultListDocumentDock.VisibleDockables = CreateList<IDockable>(mainPanelList.ToArray());

                    if (selectedDockable != null && elvezoOptions.Instance.GeneralOption.IsRecallTabStates)
                    {
                        _ResultListDocumentDock.ActiveDockable = selectedDockable;
                    }
                    else
                    {
                        _ResultListDocumentDock.ActiveDockable = _Results;
                    }

                    ResultsViewModel.Instance = _Results;
                }
            }

            // _MainDock stacks the search bar on top, then a part holding the command bar and
            // pitch slider below the document dock. LastChildFill gives the leftover space to the
            // last child at each level, a chain that ends at the document dock.
            _MainDock = new DockDock
            {
                Dock = DockMode.Top,
                LastChildFill = true,
                MinWidth = 440,
                VisibleDockables = CreateList<IDockable>
                (
                    new DockDock
                    {
                        Dock = DockMode.Top,
                        VisibleDockables = CreateList<IDockable>(_SearchBar)
                    },
                    new DockDock
                    {
                        Dock = DockMode.Bottom,
                        LastChildFill = true,
                        VisibleDockables = CreateList<IDockable>
                        (                            
                            new DockDock
                            {
                                Dock = DockMode.Bottom,
                                VisibleDockables = CreateList<IDockable>(_CommandBar, _PitchSlider)
                            }, 
                            
                            new DockDock
                            {
                                Dock = DockMode.Top,
                                VisibleDockables = CreateList<IDockable>(_ResultListDocumentDock)
                                
                            }
                        ),                            
                    }
                )
            };
        }
        
        /// <summary>
        /// Takes Taglist and Options out of the document dock by editing its list directly rather
        /// than through the factory's RemoveDockable; their MainPanel entries are not touched here.
        /// </summary>
        public void RemoveAllTabFromDocumentDock()
        {
            _ResultListDocumentDock.VisibleDockables.Remove(_Taglist);
            _ResultListDocumentDock.VisibleDockables.Remove(_Options);
        }

        /// <summary>
        /// Both methods need CreateDocks to have built NodeTreeDock.
        /// </summary>
        public void ActivateUCSNode()
        {
            NodeTreeDock.ActiveDockable = _UCSTree;
        }

        public void ShowNodeTreeItem(Tool item)
        {
            NodeTreeDock.ActiveDockable = item;
        }

        /// <summary>
        /// Re-adds the Taglist tab if it was closed, then activates it, working on whichever
        /// _ResultListDocumentDock the last CreateDocks built.
        /// </summary>
        public void ShowTaglistPage()
        {
            if (!_ResultListDocumentDock.VisibleDockables.Contains(_Taglist))
            {
                _ResultListDocumentDock.VisibleDockables.Add(_Taglist);
            }

            _ResultListDocumentDock.ActiveDockable = _Taglist;
        }

        public void ShowOptionsPage()
        {
            if (!_ResultListDocumentDock.VisibleDockables.Contains(_Options))
            {
                _ResultListDocumentDock.VisibleDockables.Add(_Options);
            }

            // Clearing first makes the active tab change twice, so assigning Options registers as
            // a change even when Options was already active.
            _ResultListDocumentDock.ActiveDockable = null;
            _ResultListDocumentDock.ActiveDockable = _Options;
        }

        public void ShowADSRPage()
        {
            // Returns early when ADSR is already active, so repeated calls neither re-add nor
            // re-activate it.
            if (_ResultListDocumentDock.ActiveDockable == _ADSR)
                return;

            if (!_ResultListDocumentDock.VisibleDockables.Contains(_ADSR))
            {
                _ResultListDocumentDock.VisibleDockables.Add(_ADSR);
            }

            _ResultListDocumentDock.ActiveDockable = _ADSR;
        }

        /// <summary>
        /// Resets the float, drop and drag flags by version, overriding the CreateViews flags for
        /// every view listed. ADSR and Generator are not listed and keep theirs. Results, NodeTree
        /// and Details cannot float in any version.
        /// </summary>
        public void SetViewsProperty()
        {
            // isBasic is true for a Version at or below Default; for those versions every listed
            // view has floating turned off.
            bool isBasic = (int)MainWindowViewModel.Instance.Version <= (int)VersionControl.Default ? true : false;

            _Results.CanFloat = false;
            _Taglist.CanFloat = isBasic ? false : true;
            _Options.CanFloat = isBasic ? false : true;
            _NodeTree.CanFloat = false;
            _UCSTree.CanFloat = isBasic ? false : true;
            _Details.CanFloat = false;
            _Rename.CanFloat = isBasic ? false : true;
            _Process.CanFloat = isBasic ? false : true;
            _Marker.CanFloat = isBasic ? false : true;
            _BurnIn.CanFloat = isBasic ? false : true;
            _TextFile.CanFloat = isBasic ? false : true;
            _Meta.CanFloat = isBasic ? false : true;
            _QAP.CanFloat = isBasic ? false : true;
            _Waveform.CanFloat = isBasic ? false : true;
            _SearchBar.CanFloat = isBasic ? false : true;
            _CommandBar.CanFloat = isBasic ? false : true;
            _PitchSlider.CanFloat = isBasic ? false : true;
            _ExtraLog.CanFloat = isBasic ? false : true;



            // isPro is true for a Version at or below Pro, which turns off drag and drop for every
            // listed view; only versions above Pro get drag and drop on these views.
            bool isPro = (int)MainWindowViewModel.Instance.Version <= (int)VersionControl.Pro ? true : false;

            _Results.CanDrop = isPro ? false : true;
            _Taglist.CanDrop = isPro ? false : true;
            _Options.CanDrop = isPro ? false : true;
            _NodeTree.CanDrop = isPro ? false : true;
            _UCSTree.CanDrop = isPro ? false : true;
            _Details.CanDrop = isPro ? false : true;
            _Rename.CanDrop = isPro ? false : true;
            _Process.CanDrop = isPro ? false : true;
            _Marker.CanDrop = isPro ? false : true;
            _BurnIn.CanDrop = isPro ? false : true;
            _TextFile.CanDrop = isPro ? false : true;
            _Meta.CanDrop = isPro ? false : true;
            _QAP.CanDrop = isPro ? false : true;
            _Waveform.CanDrop = isPro ? false : true;
            _SearchBar.CanDrop = isPro ? false : true;
            _CommandBar.CanDrop = isPro ? false : true;
            _PitchSlider.CanDrop = isPro ? false : true;
            _ExtraLog.CanDrop = isPro ? false : true;

            _Results.CanDrag = isPro ? false : true;
            _Taglist.CanDrag = isPro ? false : true;
            _Options.CanDrag = isPro ? false : true;
            _NodeTree.CanDrag = isPro ? false : true;
            _UCSTree.CanDrag = isPro ? false : true;
            _Details.CanDrag = isPro ? false : true;
            _Rename.CanDrag = isPro ? false : true;
            _Process.CanDrag = isPro ? false : true;
            _Marker.CanDrag = isPro ? false : true;
            _BurnIn.CanDrag = isPro ? false : true;
            _TextFile.CanDrag = isPro ? false : true;
            _Meta.CanDrag = isPro ? false : true;
            
            _QAP.CanDrag = isPro ? false : true;
            _Waveform.CanDrag = isPro ? false : true;
            _SearchBar.CanDrag = isPro ? false : true;
            _CommandBar.CanDrag = isPro ? false : true;
            _PitchSlider.CanDrag = isPro ? false : true;
            _ExtraLog.CanDrag = isPro ? false : true;
        }

        /// <summary>
        /// Builds the root dock with an empty home view and empty pinned lists; ReloadLayout adds
        /// the real layout later. The root is not collapsable, so it stays in place while the home
        /// view is empty.
        /// </summary>
        private IRootDock CreateBaseLayout()
        {
            _homeView = new HomeViewModel
            {
                Id = "Home",
                Title = "Home",
                ActiveDockable = null,
                VisibleDockables = CreateList<IDockable>()
            };

            _homeView.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(HomeViewModel.Width))
                {
                }
            };

            var home = CreateRootDock();
            home.IsCollapsable = false;
            home.ActiveDockable = _homeView;
            home.DefaultDockable = _homeView;
            home.VisibleDockables = CreateList<IDockable>(_homeView);
            home.LeftPinnedDockables = CreateList<IDockable>();
            home.RightPinnedDockables = CreateList<IDockable>();
            home.TopPinnedDockables = CreateList<IDockable>();
            home.BottomPinnedDockables = CreateList<IDockable>();
            home.PinnedDock = null;

            // Stored for the locators and searches; calling this again replaces the root they use.
            _rootDock = home;

            return home;
        }

        /// <summary>
        /// Rebuilds the docks and the layout from the current options and installs the result in
        /// the home view.
        /// </summary>
        public void ReloadLayout()
        {
            // This acts on the document dock from the previous build, before CreateDocks replaces
            // it. Through ElvezoFactory_ActiveDockableChanged it can mark that tab expanded in
            // MainPanel, which CreateDocks then reads to pick the restored active tab.
            if (MainWindowViewModel.Instance.ActivedDockable != null)
            {
                if (MainWindowViewModel.Instance.ActivedDockable is ResultsViewModel)
                {
                    _ResultListDocumentDock.ActiveDockable = _Results;
                }
                else if (MainWindowViewModel.Instance.ActivedDockable is TaglistViewModel)
                {
                    _ResultListDocumentDock.ActiveDockable = _Taglist;
                }
                else if (MainWindowViewModel.Instance.ActivedDockable is OptionsViewModel)
                {
                    _ResultListDocumentDock.ActiveDockable = _Options;
                }
            }

            // Docks must exist before a layout builder runs, since every builder references
            // NodeTreeDock, DetailsDock, QAPDock, WaveformDock and _MainDock.
            CreateDocks();
            SetViewsProperty();

            IDockable? rootDock = null;

            // LayoutIndex picks one of four arrangements; any other value builds none and leaves
            // the home view showing its current content.
            if (elvezoOptions.Instance.MainOption.LayoutIndex == 1)
            {
                rootDock = CreateLayout1();
            }
            else if (elvezoOptions.Instance.MainOption.LayoutIndex == 2)
            {
                rootDock = CreateLayout2();
            }
            else if (elvezoOptions.Instance.MainOption.LayoutIndex == 3)
            {
                rootDock = CreateLayout3();
            }
            else if (elvezoOptions.Instance.MainOption.LayoutIndex == 4)
            {
                rootDock = CreateLayout4();
            }

            if (rootDock != null && _homeView != null)
            {
                // The home view ends with the new layout as its only and active child.
                _homeView.VisibleDockables.Clear();
                _homeView.VisibleDockables.Add(rootDock);
                _homeView.ActiveDockable = rootDock;
            }
        }

        /// <summary>
        /// Layout 1 is a horizontal row of left panel, centre column and right panel above a
        /// full-width bottom row. Saved proportions above 1 are replaced by 0.25, or 0.3 for the
        /// bottom row; values of 1 or less, including 0, are used as saved. Example: a
        /// LeftPanelWidth of 1.4 becomes 0.25, while 0.18 stays.
        /// </summary>
        private IDockable CreateLayout1()
        {
            var leftProportion = elvezoOptions.Instance.MainOption.LeftPanelWidth;
            if (leftProportion > 1)
            {
                leftProportion = 0.25;
            }

            var rightProportion = elvezoOptions.Instance.MainOption.RightPanelWidth;
            if (rightProportion > 1)
            {
                rightProportion = 0.25;
            }

            var leftBottomDockProportion = elvezoOptions.Instance.MainOption.QAPPanelWidth;
            if (leftBottomDockProportion > 1)
            {
                leftBottomDockProportion = 0.25;
            }

            var bottomDockProportion = elvezoOptions.Instance.MainOption.BottomPanelHeight;
            if (bottomDockProportion > 1)
            {
                bottomDockProportion = 0.3;
            }

            
            // Each sized dock writes its Proportion back to MainOption whenever it changes, so
            // moving a splitter updates the value the next build reads.
            var leftDock = new ProportionalDock
            {
                Proportion = IsRealSizeRecall ? leftProportion : 0.25,
                Orientation = Orientation.Horizontal,
                MinWidth = 300,
                ActiveDockable = null,
                VisibleDockables = CreateList<IDockable>(NodeTreeDock)
            };
            leftDock.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == "Proportion")
                {
                    elvezoOptions.Instance.MainOption.LeftPanelWidth = leftDock.Proportion;
                }
            };

            // Recorded for RemoveNodeTreeDock and InsertNodeTreeDock.
            ChildLeftDock = leftDock;

            var rightDock = new ProportionalDock
            {
                Proportion = IsRealSizeRecall ? rightProportion : 0.25,
                MinWidth = 300,
                Orientation = Orientation.Horizontal,
                ActiveDockable = null,
                VisibleDockables = CreateList<IDockable>
                (
                    DetailsDock
                )
            };
            rightDock.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == "Proportion")
                {
                    elvezoOptions.Instance.MainOption.RightPanelWidth = rightDock.Proportion;
                }
            };

            ChildRightDock = rightDock;

            MainDock = new ProportionalDock
            {
                Orientation = Orientation.Horizontal,
                ActiveDockable = null,
                VisibleDockables = CreateList<IDockable>
                (
                    leftDock,
                    new RealSizeDockSplitter(),
                    _MainDock,
                    new RealSizeDockSplitter(),
                    rightDock
                )
            };

            // The indices count splitters (left dock 0, centre 2, right dock 4), so a removed side
            // panel goes back into the same slot.
            ParentLeftDock = MainDock;
            LeftDockIndex = 0;

            ParentRightDock = MainDock;
            RightDockIndex = 4;

            // When sizes are not recalled, the QAP dock's proportion is NaN in this layout, where
            // the other layouts use 0.25.
            var leftBottomDock = new ProportionalDock
            {
                Proportion = IsRealSizeRecall ? leftBottomDockProportion : double.NaN,
                CanFloat = false,
                CanClose = false,
                CanPin = false,
                MinWidth = 300,
                MinHeight = 100,
                MaxHeight = 300,
                Orientation = Orientation.Horizontal,
                ActiveDockable = null,
                VisibleDockables = CreateList<IDockable>(QAPDock)
            };

            leftBottomDock.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == "Proportion")
                {
                    elvezoOptions.Instance.MainOption.QAPPanelWidth= leftBottomDock.Proportion;
                }
            };

            // The waveform dock is placed in the bottom row for every version.
            var rightBottomDock = new ProportionalDock
            {
                Orientation = Orientation.Horizontal,
                ActiveDockable = null,
                MinHeight = 100,
                MaxHeight = 300,
                VisibleDockables = CreateList<IDockable>
                (
                    WaveformDock
                )
            };
            // Only the Studio version puts the QAP dock beside the waveform. Other versions build
            // leftBottomDock but do not place it here, so their layout has no QAP dock.
            ProportionalDock? bottomDock = null;
            if (MainWindowViewModel.Instance.Version == VersionControl.Studio)
            {
                bottomDock = new ProportionalDock
                {
                    Proportion = IsRealSizeRecall ? bottomDockProportion : 0.3,
                    Orientation = Orientation.Horizontal,
                    ActiveDockable = null,
                    MinHeight = 100,
                    MaxHeight = 300,
                    VisibleDockables = CreateList<IDockable>
                    (
                        leftBottomDock,
                        new RealSizeDockSplitter(),
                        rightBottomDock
                    )
                };
            }
            else
            {
                bottomDock = new ProportionalDock
                {
                    Proportion = IsRealSizeRecall ? bottomDockProportion : 0.3,
                    Orientation = Orientation.Horizontal,
                    ActiveDockable = null,
                    VisibleDockables = CreateList<IDockable>
                    (
                        rightBottomDock
                    )
                };
            }
            bottomDock.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == "Proportion")
                {
                    elvezoOptions.Instance.MainOption.BottomPanelHeight= bottomDock.Proportion;
                }
            };

            // Vertical root of this layout: the top row, a splitter, then the bottom row.
            var mainDock = new ProportionalDock
            {
                Orientation = Orientation.Vertical,
                VisibleDockables = CreateList<IDockable>
                (
                    MainDock,
                    new RealSizeDockSplitter(),
                    bottomDock
                )
            };

            return mainDock;
        }

        /// <summary>
        /// In layout 2 the left panel spans the full height, and to its right the centre column and
        /// right panel sit above the bottom row. Proportion clamping and write-back match layout 1,
        /// and here the docks also get Ids.
        /// </summary>
        private IDockable CreateLayout2()
        {
            var leftProportion = elvezoOptions.Instance.MainOption.LeftPanelWidth;
            if (leftProportion > 1)
            {
                leftProportion = 0.25;
            }

            var rightProportion = elvezoOptions.Instance.MainOption.RightPanelWidth;
            if (rightProportion > 1)
            {
                rightProportion = 0.25;
            }

            var leftBottomDockProportion = elvezoOptions.Instance.MainOption.QAPPanelWidth;
            if (leftBottomDockProportion > 1)
            {
                leftBottomDockProportion = 0.25;
            }

            var bottomDockProportion = elvezoOptions.Instance.MainOption.BottomPanelHeight;
            if (bottomDockProportion > 1)
            {
                bottomDockProportion = 0.3;
            }

            var leftDock = new ProportionalDock
            {
                Id = "LeftDock",
                Proportion = IsRealSizeRecall ? leftProportion : 0.25,
                Orientation = Orientation.Horizontal,
                MinWidth = 300,
                ActiveDockable = null,
                VisibleDockables = CreateList<IDockable>(NodeTreeDock)
            };
            leftDock.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == "Proportion")
                {
                    elvezoOptions.Instance.MainOption.LeftPanelWidth = leftDock.Proportion;
                }
            };

            ChildLeftDock = leftDock;

            var rightDock = new ProportionalDock
            {
                Id = "RightDock",
                Proportion = IsRealSizeRecall ? rightProportion : 0.25,
                MinWidth = 300,
                Orientation = Orientation.Horizontal,
                ActiveDockable = null,
                VisibleDockables = CreateList<IDockable>
                (
                    DetailsDock
                )
            };
            rightDock.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == "Proportion")
                {
                    elvezoOptions.Instance.MainOption.RightPanelWidth = rightDock.Proportion;
                }
            };

            ChildRightDock = rightDock;

            var topDock = new ProportionalDock
            {
                Id = "TopDock",
                Orientation = Orientation.Horizontal,
                ActiveDockable = null,
                VisibleDockables = CreateList<IDockable>
                (
                    _MainDock,
                    new RealSizeDockSplitter(),
                    rightDock
                )
            };

            // The right panel's parent here is topDock, where it sits at index 2 after the centre
            // column and its splitter.
            ParentRightDock = topDock;
            RightDockIndex = 2;

            var leftBottomDock = new ProportionalDock
            {
                Id = "BottomLeftDock",
                Proportion = IsRealSizeRecall ? leftBottomDockProportion : 0.25,
                CanFloat = false,
                CanClose = false,
                CanPin = false,
                MinWidth = 300,
                MinHeight = 100,
                MaxHeight = 300,
                Orientation = Orientation.Horizontal,
                ActiveDockable = null,
                VisibleDockables = CreateList<IDockable>(QAPDock)
            };
            leftBottomDock.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == "Proportion")
                {
                    elvezoOptions.Instance.MainOption.QAPPanelWidth = leftBottomDock.Proportion;
                }
            };

            var rightBottomDock = new ProportionalDock
            {
                Id = "BottomRightDock",
                Orientation = Orientation.Horizontal,
                ActiveDockable = null,
                MinHeight = 100,
                MaxHeight = 300,
                VisibleDockables = CreateList<IDockable>
                (
                    WaveformDock
                )
            };
            ProportionalDock? bottomDock = null;
            if (MainWindowViewModel.Instance.Version == VersionControl.Studio)
            {
                bottomDock = new ProportionalDock
                {
                    Id = "BottomDock",
                    Proportion = IsRealSizeRecall ? bottomDockProportion : 0.3,
                    Orientation = Orientation.Horizontal,
                    ActiveDockable = null,
                    MinHeight = 100,
                    MaxHeight = 300,
                    VisibleDockables = CreateList<IDockable>
                    (
                        leftBottomDock,
                        new RealSizeDockSplitter(),
                        rightBottomDock
                    )
                };                
            }
            else
            {
                bottomDock = new ProportionalDock
                {
                    Id = "BottomDock",
                    Proportion = IsRealSizeRecall ? bottomDockProportion : 0.3,
                    Orientation = Orientation.Horizontal,
                    ActiveDockable = null,
                    MinHeight = 100,
                    MaxHeight = 300,
                    VisibleDockables = CreateList<IDockable>
                    (
                        rightBottomDock
                    )
                };
            }
            bottomDock.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == "Proportion")
                {
                    elvezoOptions.Instance.MainOption.BottomPanelHeight = bottomDock.Proportion;
                }
            };

            // Stacks the top row over the bottom row; MainDock then puts the left panel beside
            // this stack.
            var bottomDockPanel = new ProportionalDock
            {
                Id = "MainLayout",
                Orientation = Orientation.Vertical,
                VisibleDockables = CreateList<IDockable>
                (
                    topDock,
                    new RealSizeDockSplitter(),
                    bottomDock
                )
            };            

            MainDock = new ProportionalDock
            {
                Id = "MainDock",
                Orientation = Orientation.Horizontal,
                VisibleDockables = CreateList<IDockable>
                (
                    leftDock,
                    new RealSizeDockSplitter(),
                    bottomDockPanel
                )
            };

            // The left panel sits at index 0 of MainDock, which is also this layout's root.
            ParentLeftDock = MainDock;
            LeftDockIndex = 0;

            return MainDock;
        }

        /// <summary>
        /// Layout 3 places the left panel, the centre column above the bottom row, and the right
        /// panel side by side, so the bottom row spans only the centre width.
        /// </summary>
        private IDockable CreateLayout3()
        {
            var leftProportion = elvezoOptions.Instance.MainOption.LeftPanelWidth;
            if (leftProportion > 1)
            {
                leftProportion = 0.25;
            }

            var rightProportion = elvezoOptions.Instance.MainOption.RightPanelWidth;
            if (rightProportion > 1)
            {
                rightProportion = 0.25;
            }

            var leftBottomDockProportion = elvezoOptions.Instance.MainOption.QAPPanelWidth;
            if (leftBottomDockProportion > 1)
            {
                leftBottomDockProportion = 0.25;
            }

            var bottomDockProportion = elvezoOptions.Instance.MainOption.BottomPanelHeight;
            if (bottomDockProportion > 1)
            {
                bottomDockProportion = 0.3;
            }

            var leftDock = new ProportionalDock
            {
                Proportion = IsRealSizeRecall ? leftProportion : 0.25,
                Orientation = Orientation.Horizontal,
                ActiveDockable = null,
                MinWidth = 300,
                VisibleDockables = CreateList<IDockable>(NodeTreeDock)
            };
            leftDock.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == "Proportion")
                {
                    elvezoOptions.Instance.MainOption.LeftPanelWidth = leftDock.Proportion;
                }
            };

            ChildLeftDock = leftDock;

            var rightDock = new ProportionalDock
            {
                Proportion = IsRealSizeRecall ? rightProportion : 0.25,
                Orientation = Orientation.Horizontal,
                MinWidth = 300,
                ActiveDockable = null,
                VisibleDockables = CreateList<IDockable>
                (
                    DetailsDock
                )
            };
            rightDock.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == "Proportion")
                {
                    elvezoOptions.Instance.MainOption.RightPanelWidth = rightDock.Proportion;
                }
            };

            ChildRightDock = rightDock;

            var leftBottomDock = new ProportionalDock
            {
                Proportion = IsRealSizeRecall ? leftBottomDockProportion : 0.25,
                CanFloat = false,
                CanClose = false,
                CanPin = false,
                MinWidth = 300,
                MinHeight = 100,
                MaxHeight = 300,
                Orientation = Orientation.Horizontal,
                ActiveDockable = null,
                VisibleDockables = CreateList<IDockable>(QAPDock)
            };
            leftBottomDock.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == "Proportion")
                {
                    elvezoOptions.Instance.MainOption.QAPPanelWidth = leftBottomDock.Proportion;
                }
            };

            var rightBottomDock = new ProportionalDock
            {
                Orientation = Orientation.Horizontal,
                ActiveDockable = null,
                MinHeight = 100,
                MaxHeight = 300,
                VisibleDockables = CreateList<IDockable>
                (
                    WaveformDock
                )
            };
            ProportionalDock? bottomDock = null;
            if (MainWindowViewModel.Instance.Version == VersionControl.Studio)
            {
                bottomDock = new ProportionalDock
                {
                    Proportion = IsRealSizeRecall ? bottomDockProportion : 0.3,
                    Orientation = Orientation.Horizontal,
                    ActiveDockable = null,
                    MinHeight = 100,
                    MaxHeight = 300,
                    VisibleDockables = CreateList<IDockable>
                    (
                        leftBottomDock,
                        new RealSizeDockSplitter(),
                        rightBottomDock
                    )
                };
            }
            else
            {
                bottomDock = new ProportionalDock
                {
                    Proportion = IsRealSizeRecall ? bottomDockProportion : 0.3,
                    Orientation = Orientation.Horizontal,
                    ActiveDockable = null,
                    MinHeight = 100,
                    MaxHeight = 300,
                    VisibleDockables = CreateList<IDockable>
                    (
                        rightBottomDock
                    )
                };
            }
            bottomDock.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == "Proportion")
                {
                    elvezoOptions.Instance.MainOption.BottomPanelHeight = bottomDock.Proportion;
                }
            };

            // Centre stack: _MainDock over the bottom row, with a splitter between them.
            var topBottom = new ProportionalDock
            {
                Orientation = Orientation.Vertical,
                VisibleDockables = CreateList<IDockable>
                (
                    _MainDock,
                    new RealSizeDockSplitter(),
                    bottomDock
                )
            };

            MainDock = new ProportionalDock
            {
                Orientation = Orientation.Horizontal,
                VisibleDockables = CreateList<IDockable>
                (
                    leftDock,
                    new RealSizeDockSplitter(),
                    topBottom,
                    new RealSizeDockSplitter(),
                    rightDock
                )
            };

            // Both side panels live in MainDock at indices 0 and 4, as in layout 1.
            ParentLeftDock = MainDock;
            LeftDockIndex = 0;

            ParentRightDock = MainDock;
            RightDockIndex = 4;

            return MainDock;
        }

        /// <summary>
        /// In layout 4 the left panel and centre column form a row above the bottom row, and the
        /// right panel spans the full height beside that whole stack.
        /// </summary>
        private IDockable CreateLayout4()
        {
            var leftProportion = elvezoOptions.Instance.MainOption.LeftPanelWidth;
            if (leftProportion > 1)
            {
                leftProportion = 0.25;
            }
            
            var rightProportion = elvezoOptions.Instance.MainOption.RightPanelWidth;
            if (rightProportion > 1)
            {
                rightProportion = 0.25;
            }

            var leftBottomDockProportion = elvezoOptions.Instance.MainOption.QAPPanelWidth;
            if (leftBottomDockProportion > 1)
            {
                leftBottomDockProportion=  0.25;
            }

            var bottomDockProportion = elvezoOptions.Instance.MainOption.BottomPanelHeight;
            if (bottomDockProportion > 1)
            {
                bottomDockProportion = 0.3;
            }

            var leftDock = new ProportionalDock
            {
                Proportion = IsRealSizeRecall ? leftProportion : 0.25,
                Orientation = Orientation.Horizontal,
                ActiveDockable = null,
                MinWidth = 300,
                VisibleDockables = CreateList<IDockable>(NodeTreeDock)

            };
            leftDock.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == "Proportion")
                {
                    elvezoOptions.Instance.MainOption.LeftPanelWidth = leftDock.Proportion;
                }
            };

            ChildLeftDock = leftDock;

            var rightDock = new ProportionalDock
            {
                Proportion = IsRealSizeRecall ? rightProportion : 0.25,
                Orientation = Orientation.Horizontal,
                ActiveDockable = null,
                MinWidth = 300,
                VisibleDockables = CreateList<IDockable>
                (
                    DetailsDock
                )
            };
            rightDock.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == "Proportion")
                {
                    elvezoOptions.Instance.MainOption.RightPanelWidth = rightDock.Proportion;
                }
            };

            ChildRightDock = rightDock;

            // Here MainDock holds only the left panel and the centre column, and is nested inside
            // the returned dock.
            MainDock = new ProportionalDock
            {
                Orientation = Orientation.Horizontal,
                ActiveDockable = null,
                VisibleDockables = CreateList<IDockable>
                (
                    leftDock,
                    new RealSizeDockSplitter(),
                    _MainDock
                )
            };

            ParentLeftDock = MainDock;
            LeftDockIndex = 0;

            var leftBottomDock = new ProportionalDock
            {
                Proportion = IsRealSizeRecall ? leftBottomDockProportion : 0.25,
                CanClose = false,
                CanPin = false,
                MinWidth = 300,
                MinHeight = 100,
                MaxHeight = 300,
                Orientation = Orientation.Horizontal,
                ActiveDockable = null,
                VisibleDockables = CreateList<IDockable>(QAPDock)
            };
            leftBottomDock.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == "Proportion")
                {
                    elvezoOptions.Instance.MainOption.QAPPanelWidth = leftBottomDock.Proportion;
                }
            };

            var rightBottomDock = new ProportionalDock
            {
                Orientation = Orientation.Horizontal,
                ActiveDockable = null,
                MinHeight = 100,
                MaxHeight = 300,
                VisibleDockables = CreateList<IDockable>
                (
                    WaveformDock
                )
            };

            ProportionalDock? bottomDock = null;

            if (MainWindowViewModel.Instance.Version == VersionControl.Studio)
            {
                bottomDock = new ProportionalDock
                {
                    Proportion = IsRealSizeRecall ? bottomDockProportion : 0.3,
                    Orientation = Orientation.Horizontal,
                    ActiveDockable = null,
                    MinHeight = 100,
                    MaxHeight = 300,
                    VisibleDockables = CreateList<IDockable>
                    (
                        leftBottomDock,
                        new RealSizeDockSplitter(),
                        rightBottomDock
                    )
                };
            }
            else
            {
                bottomDock = new ProportionalDock
                {
                    Proportion = IsRealSizeRecall ? bottomDockProportion : 0.3,
                    Orientation = Orientation.Horizontal,
                    ActiveDockable = null,
                    MinHeight = 100,
                    MaxHeight = 300,
                    VisibleDockables = CreateList<IDockable>
                    (
                        rightBottomDock
                    )
                };
            }
            bottomDock.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == "Proportion")
                {
                    elvezoOptions.Instance.MainOption.BottomPanelHeight = bottomDock.Proportion;
                }
            };

            // Vertical stack of the left-and-centre row over the bottom row.
            var bottomRight = new ProportionalDock
            {
                Orientation = Orientation.Vertical,
                VisibleDockables = CreateList<IDockable>
                (
                    MainDock,
                    new RealSizeDockSplitter(),
                    bottomDock
                )
            };

            var mainDock = new ProportionalDock
            {
                Orientation = Orientation.Horizontal,
                VisibleDockables = CreateList<IDockable>
                (
                    bottomRight,
                    new RealSizeDockSplitter(),
                    rightDock
                )
            };

            // The right panel's parent is the outer dock, where it sits at index 2 after the stack
            // and its splitter.
            ParentRightDock = mainDock;
            RightDockIndex = 2;

            return mainDock;
        }

        /// <summary>
        /// Floating windows built by the base factory get a fixed title; a null window is passed
        /// back unchanged.
        /// </summary>
        public override IDockWindow CreateWindowFrom(IDockable dockable)
        {
            IDockWindow window = base.CreateWindowFrom(dockable);

            if (window != null)
            {
                window.Title = "Dock Avalonia Demo";
            }

            return window;
        }

        // Show, Hide Panel
        public void RemoveNodeTreeDock()
        {
            // Does nothing until a layout builder has recorded both docks. The proportion is
            // stored before removal, and the false argument asks RemoveDockable not to collapse
            // the parent.
            if (ChildLeftDock != null && ParentLeftDock != null)
            {
                LeftRealSize = ChildLeftDock.Proportion;
                RemoveDockable(ChildLeftDock, false);
            }
        }

        public void InsertNodeTreeDock()
        {
            // Puts the left dock back at its recorded index with the stored proportion. If no
            // removal has happened yet, LeftRealSize is still 0 and becomes the proportion.
            if (ParentLeftDock != null && ChildLeftDock != null)
            {
                ChildLeftDock.Proportion = LeftRealSize;
                InsertDockable(ParentLeftDock, ChildLeftDock, LeftDockIndex);
            }
        }

        public void RemoveDetailsDock()
        {
            // Right-side counterpart of RemoveNodeTreeDock.
            if (ChildRightDock != null && ParentRightDock != null)
            {
                RightRealSize = ChildRightDock.Proportion;
                RemoveDockable(ChildRightDock, false);
            }
        }

        public void InsertDetailsDock()
        {
            // Insertion needs at least one tab in DetailsDock and is skipped when the right dock
            // is already among the parent's children.
            if (ParentRightDock != null && ChildRightDock != null && DetailsDock.VisibleDockables.Count > 0)
            {
                ChildRightDock.Proportion = RightRealSize;
                var res = ParentRightDock.VisibleDockables.Where(x => x == ChildRightDock).FirstOrDefault();
                if (res == null)
                {
                    // The index is clamped to the child count. Example: a recorded index of 4 with
                    // only 3 children left in the parent inserts at 3, the end.
                    if (RightDockIndex > ParentRightDock.VisibleDockables.Count)
                        RightDockIndex = ParentRightDock.VisibleDockables.Count;

                    InsertDockable(ParentRightDock, ChildRightDock, RightDockIndex);
                }
            }
        }

        public void RemoveQAPDock()
        {
            // Unlike the side panels, QAP's position is read from the live tree. The QAP tool
            // dock's owner is the dock that gets removed, and that owner's owner is the parent it
            // is restored into. This needs QAPDock to be in the layout under _rootDock.
            var dock = FindDockable(_rootDock, x => x.Id == "QAPDock");

            ChildQAPDock = dock.Owner as IDock;
            ParentQAPDock = ChildQAPDock.Owner as IDock;
            if (ChildQAPDock != null)
            {
                // The index is found by reference; if the child is not found, the previous
                // QAPDockIndex stays.
                for (int i = 0; i < ParentQAPDock.VisibleDockables.Count; i++)
                {
                    if (ParentQAPDock.VisibleDockables[i] == ChildQAPDock)
                    {
                        QAPDockIndex = i;
                        break;
                    }
                }

                QAPRealSize = ChildQAPDock.Proportion;
                RemoveDockable(ChildQAPDock, false);
            }
        }

        public void InsertQAPDock()
        {
            if (ParentQAPDock != null)
            {
                // Restores size and position, then clears the stored state, so a second call
                // without a new removal does nothing.
                ChildQAPDock.Proportion = QAPRealSize;
                InsertDockable(ParentQAPDock, ChildQAPDock, QAPDockIndex);

                ChildQAPDock = null;
                ParentQAPDock = null;
                QAPDockIndex = -1;
            }
        }

        public override IRootDock CreateLayout()
        {
            // Returns the bare root with an empty home view; ReloadLayout fills it.
            return CreateBaseLayout();
        }

        public override void InitLayout(IDockable layout)
        {
            // The locators are set before base.InitLayout, which uses them: "Home" maps to the
            // constructor's context, "Root" to the root dock, and each floating window gets a new
            // HostWindow.
            ContextLocator = new Dictionary<string, Func<object?>>
            {
                ["Home"] = () => _context
            };

            DockableLocator = new Dictionary<string, Func<IDockable?>>
            {
                ["Root"] = () => _rootDock,
            };

            HostWindowLocator = new Dictionary<string, Func<IHostWindow?>>
            {
                [nameof(IDockWindow)] = () => new HostWindow()
            };

            base.InitLayout(layout);
        }

        /// <summary>
        /// Brings the requested right-side tool into DetailsDock and activates it, except for Log,
        /// which toggles. Comparing the tab count before and after decides whether the whole right
        /// dock is removed or reinserted.
        /// </summary>
        public void ShowHidePanelForDetails(DetailsPanelType type)
        {
            // Does nothing until CreateDocks has built DetailsDock.
            if (DetailsDock == null)
                return;

            int cnt = DetailsDock.VisibleDockables.Count;

            switch (type)
            {
                case DetailsPanelType.Status:
                    if (!DetailsDock.VisibleDockables.Contains(_Details))
                        AddDockable(DetailsDock, _Details);
                    DetailsDock.ActiveDockable = _Details;
                    break;
                case DetailsPanelType.Rename:
                    if (!DetailsDock.VisibleDockables.Contains(_Rename))
                        AddDockable(DetailsDock, _Rename);
                    DetailsDock.ActiveDockable = _Rename;
                    break;
                case DetailsPanelType.Process:
                    if (!DetailsDock.VisibleDockables.Contains(_Process))
                        AddDockable(DetailsDock, _Process);
                    DetailsDock.ActiveDockable = _Process;
                    break;
                case DetailsPanelType.Marker:
                    if (!DetailsDock.VisibleDockables.Contains(_Marker))
                        AddDockable(DetailsDock, _Marker);
                    DetailsDock.ActiveDockable = _Marker;
                    break;
                case DetailsPanelType.Generator:
                    if (!DetailsDock.VisibleDockables.Contains(_Generator))
                        AddDockable(DetailsDock, _Generator);
                    DetailsDock.ActiveDockable = _Generator;
                    break;
                case DetailsPanelType.Metadata:
                    if (!DetailsDock.VisibleDockables.Contains(_Meta))
                        AddDockable(DetailsDock, _Meta);
                    DetailsDock.ActiveDockable = _Meta;
                    break;
                case DetailsPanelType.BurnIn:
                    if (!DetailsDock.VisibleDockables.Contains(_BurnIn))
                        AddDockable(DetailsDock, _BurnIn);
                    DetailsDock.ActiveDockable = _BurnIn;
                    break;
                case DetailsPanelType.TextFile:
                    if (!DetailsDock.VisibleDockables.Contains(_TextFile))
                        AddDockable(DetailsDock, _TextFile);
                    DetailsDock.ActiveDockable = _TextFile;
                    break;
                // Log toggles the extra log panel. Adding it enables deep debug logging and starts
                // the debug listener; removing it writes the disabled marker before clearing the
                // flag.
                case DetailsPanelType.Log:
                    if (!DetailsDock.VisibleDockables.Contains(_ExtraLog))
                    {
                        AddDockable(DetailsDock, _ExtraLog);
                        DetailsDock.ActiveDockable = _ExtraLog;
                        
                        Utils.IsDebugLog = true;

                        DebugExtension.InitDebugListener();
                        Utils.LogWrite(LogEventType.NoLevel, "===== Deep Debug Logging Enabled =====");
                    }
                    else
                    {
                        RemoveDockable(_ExtraLog, false);

                        Utils.LogWrite(LogEventType.NoLevel, "===== Deep Debug Logging Disabled =====");
                        Utils.IsDebugLog = false;
                    }
                    break;
            }

            // Example: with DetailsDock empty and Rename requested, the count goes from 0 to 1, so
            // the right dock is reinserted. Removing the log when it was the only tab takes the
            // count from 1 to 0 and removes the right dock.
            if (cnt > 0 && DetailsDock.VisibleDockables.Count == 0)
            {
                OnHideShowRightSidebar(false);
                return;
            }
            else if (cnt == 0 && DetailsDock.VisibleDockables.Count > 0)
            {
                OnHideShowRightSidebar(true);
            }
        }

        private void OnHideShowRightSidebar(bool isVisible)
        {
            if (!isVisible)
            {
                RemoveDetailsDock();
            }
            else
            {
                InsertDetailsDock();
            }
        }

        public override void AddDockable2(object param)
        {
            // After the base handling, the document dock runs its CreateDocument command with
            // param's text; param must not be null, since ToString is called on it.
            base.AddDockable2(param);
            if (_ResultListDocumentDock != null)
                _ResultListDocumentDock.CreateDocument.Execute(param.ToString());
        }
    }
}
