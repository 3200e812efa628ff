/*
 * Builds and maintains the docking layout of the main window with the Dock library. The
 * constructor creates every panel view model once and sorts them into document, left and right
 * groups. ReloadLayout then rebuilds the dock containers from saved options, applies per-version
 * float, drag and drop flags, and places one of four layout trees into the home dock that
 * CreateLayout put under the root. Event handlers write tab activation and closing back into the
 * option snapshot lists, which the next CreateDocks reads to restore tabs. Each layout builder
 * records where its side docks sit, so the Remove and Insert methods can detach them and put them
 * back at their last proportion.
 */
using Avalonia;
using Avalonia.Controls;
using elvezo.Helper;
using elvezo.MenuBinding;
using elvezo.Model.Enum;
using elvezo.Models;
using elvezo.Models.NodeTree;
using elvezo.Models.Options;
using elvezo.Services;
using elvezo.ViewModels.Docks;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.NodeTree;
using elvezo.ViewModels.Options;
using elvezo.ViewModels.Tools;
using elvezo.ViewModels.Views;
using Dock.Avalonia.Controls;
using Dock.Model.Controls;
using Dock.Model.Core;
using Dock.Model.Core.Events;
using Dock.Model.Mvvm;
using Dock.Model.Mvvm.Controls;
using System;
using System.Collections.Generic;
using System.Linq;

namespace elvezo.ViewModels
{
    /// <summary>
    /// Besides building layouts, the factory acts as the shared hub for panel state: the static
    /// Instance, the public dock fields and the read-only panel properties let other view models
    /// reach the same panel objects that are placed in the docks.
    /// </summary>
    public class elvezoFactory : Factory
    {
        /// <summary>
        /// Set by the constructor to the most recently constructed factory. The window-closed
        /// handler does not use it; it reads the closing window's own factory instead.
        /// </summary>
        public static elvezoFactory Instance;
        /// <summary>
        /// Returned by the ContextLocator entry for the Home dock in InitLayout, so the home view
        /// is bound to whatever object was passed to the constructor.
        /// </summary>
        private readonly object _context;

        /// <summary>
        /// Set once by CreateBaseLayout and never replaced by ReloadLayout. It is the root that
        /// FindDockable searches in the window-closed handler and in RemoveQAPDock, and the target
        /// of the Root entry in DockableLocator.
        /// </summary>
        private IRootDock? _rootDock;
        private HomeViewModel? _homeView;
        /// <summary>
        /// These four tool docks are recreated on every CreateDocks call, so a reference taken
        /// before a ReloadLayout points at a dock that is no longer in the tree.
        /// </summary>
        public ToolDock QAPDock;
        public ToolDock NodeTreeDock;
        public ToolDock DetailsDock;
        public ToolDock WaveformDock;
        /// <summary>
        /// Central column shared by all four layouts: a top row holding the search bar, and below
        /// it the result document dock stacked over a bottom row with the command bar and pitch
        /// slider. It is rebuilt on every CreateDocks call.
        /// </summary>
        private DockDock _MainDock;
        private ResultsViewModel _Results;
        private TaglistViewModel _Taglist;
        private OptionsViewModel _Options;
        private ADSRDocumentViewModel _ADSR;
        private GeneratorViewModel _Generator;
        private NodeTreeViewModel _NodeTree;
        private NodeTree.UCSTreeViewModel _UCSTree;
        private DetailsViewModel _Details;
        private RenameViewModel _Rename;
        private ProcessViewModel _Process;
        private MarkersViewModel _Marker;
        private UploadViewModel _Upload;
        private BurnInViewModel _BurnIn;
        private TextFileViewModel _TextFile;
        private MetadataViewModel _Meta;
        private MeterPanelViewModel _MeterPanel;
        private QAPViewModel _QAP;
        private WaveformViewModel _Waveform;
        private SearchBarViewModel _SearchBar;
        private CommandBarViewModel _CommandBar;
        private PitchSliderViewModel _PitchSlider;
        private TransferOptionViewModel _transfer;
        private ExtraLogViewModel _ExtraLog;
        /// <summary>
        /// Assigned in CreateDocks. ShowTaglistPage, ShowOptionsPage, ShowADSRPage and
        /// RemoveAllTabFromDocumentDock use it without a null check, so they need CreateDocks to
        /// have run at least once. AddDockable2 uses the null-conditional operator and does nothing
        /// before that.
        /// </summary>
        private ResultListDocumentDock _ResultListDocumentDock;

        public NodeTree.UCSTreeViewModel UCSTree => _UCSTree;
        public ResultsViewModel Results => _Results;
        public TaglistViewModel Taglist => _Taglist;
        public OptionsViewModel Options => _Options;
        public ADSRDocumentViewModel ADSR => _ADSR;
        public GeneratorViewModel Generator => _Generator;
        public MarkersViewModel Marker => _Marker;
        public MetadataViewModel Meta => _Meta;
        public UploadViewModel Upload => _Upload;
        public ExtraLogViewModel ExtraLog => _ExtraLog;
        public PitchSliderViewModel PitchSlider => _PitchSlider;
        /// <summary>
        /// Updated by the focus handler for every focus change. The window-closed handler reads
        /// this field on the closing window's own factory to find the panel that went away with the
        /// window.
        /// </summary>
        public IDockable FocusedDockable;
        /// <summary>
        /// Updated by the active-dockable handler on every activation change, whatever the panel
        /// type.
        /// </summary>
        public IDockable ActivedDockable;
        public IDockable PrevDockable;
        /// <summary>
        /// The three group lists are filled once in CreateViews. They decide which snapshot list in
        /// FactoryOption (MainPanel, RightPanel or LeftPanel) an activation or a close updates, and
        /// they are the lookup tables CreateDocks uses to turn saved Ids back into panel objects.
        /// </summary>
        private List<Document> _documentPanels = new List<Document>();
        private List<Tool> _rightPanels = new List<Tool>();
        private List<Tool> _leftPanels = new List<Tool>();
        /// <summary>
        /// When true, the layout builders use the proportions saved in MainOption. When false, they
        /// use the fixed defaults of 0.25 for side panels and 0.30 for the bottom row.
        /// </summary>
        public bool IsRealSizeRecall = true;
        /// <summary>
        /// Set by each layout builder, but to different levels of the tree. In layouts 1 and 4 it
        /// is the upper horizontal row. In layouts 2 and 3 it is the outermost horizontal dock.
        /// </summary>
        public ProportionalDock MainDock; // Create instance of Factory field.

        /// <summary>
        /// Each group of four fields records a side dock's container, the dock itself, its index in
        /// the container and its proportion at removal. The left and right groups are set by the
        /// layout builders, except RightRealSize and LeftRealSize, which the Remove methods set.
        /// The QAP group is set only by RemoveQAPDock and is cleared again by InsertQAPDock.
        /// </summary>
        private Dock.Model.Core.IDock? ParentLeftDock;
        private Dock.Model.Core.IDock? ChildLeftDock;
        private int LeftDockIndex;
        private double LeftRealSize;
        private Dock.Model.Core.IDock? ParentRightDock;
        private Dock.Model.Core.IDock? ChildRightDock;
        private int RightDockIndex;
        private double RightRealSize;
        private Dock.Model.Core.IDock? ParentQAPDock;
        private Dock.Model.Core.IDock? ChildQAPDock;
        private int QAPDockIndex;
        private double QAPRealSize;

        /// <summary>
        /// Views are created before any handler is attached, so every panel field is already
        /// populated when the first dock event arrives. The static Instance is published first,
        /// before CreateViews runs.
        /// </summary>
        public elvezoFactory(object context)
        {
            _context = context;
            Instance = this;
            CreateViews();

            DockableAdded += ElvezoFactory_DockableAdded;
            //독이 삭제됐을때 처리
            DockableClosed += ElvezoFactory_DockableClosed;
            //독이 활성화됐을때 처리
            ActiveDockableChanged += ElvezoFactory_ActiveDockableChanged;
            ActiveDockableChanging += ElvezoFactory_ActiveDockableChanging;
            //포커스가 맞춰졌을때 처리
            FocusedDockableChanged += ElvezoFactory_FocusedDockableChanged;
            //윈도우가 삭제됐을때 처리
            WindowClosed += ElvezoFactory_WindowClosed;
        }

        public override void FloatDockable(IDockable dockable)
        {
            base.FloatDockable(dockable);
        }

        private void ElvezoFactory_WindowClosed(object sender, WindowClosedEventArgs e)
        {
            // Reads the closing window's own factory, whose focused dockable is treated as the one
            // closed with the window only when it no longer lies in the main layout. If nothing is
            // focused, or the window has no factory (the main view's root window when the view is
            // detached), no cleanup runs.
            var dock = (e.Window?.Factory as elvezoFactory)?.FocusedDockable;
            // If the focused dockable can still be found under the main root, it was not closed
            // with the window, for example because it was docked back. In that case no snapshot
            // entry is removed.
            if(dock != null && FindDockable(_rootDock, x => x == dock) == null)
            {
                // Runs the same snapshot cleanup as a normal tab close. It then removes the
                // dockable from the document dock that ResultListDocumentDock.Instance currently
                // points at.
                OnDockClosed(dock);
                //띄워진 윈도우는 Id가 List에 없어서, 인덱스를 계산할필요가 없음.
                ResultListDocumentDock.Instance.RemoveDocument(dock);
            }
        }

        /// <summary>
        /// Mirrors part of the activation handler for focus changes. Tree panels become the current
        /// CommonTreeDataGridViewModel.Instance. A node tree panel contributes its inner
        /// CommonTreeViewModel rather than itself, because NodeTreeViewModel is tested first.
        /// </summary>
        private void ElvezoFactory_FocusedDockableChanged(object? sender, FocusedDockableChangedEventArgs e)
        {
            FocusedDockable = e.Dockable;

            if(e.Dockable is NodeTreeViewModel nodeTree)
            {
                CommonTreeDataGridViewModel.Instance = nodeTree.CommonTreeViewModel;
            }
            else if(e.Dockable is CommonTreeDataGridViewModel tree)
            {
                CommonTreeDataGridViewModel.Instance = tree;
            }
            // This is a separate check, not an else branch, so the Results handling runs
            // regardless of the tree checks above. It repeats the Results branch of
            // ElvezoFactory_ActiveDockableChanged: it sets the static instance, informs the main
            // window, focuses the view and recalls the pitch and QAP state.
            if(e.Dockable is ResultsViewModel docs)
            {
                ResultsViewModel.Instance = docs;
                MainWindowViewModel.Instance.ActivedDockable = e.Dockable;
                elvezo.Views.Documents.ResultsView.Instance?.Focus();
                MainWindowViewModel.Instance.RecallPitch_QAPState();
            }
        }

        /// <summary>
        /// Adding the UCS tree anywhere in the layout sets IsUCSPanel. On the next CreateDocks,
        /// with a version above 1, the UCS tab is then placed in NodeTreeDock. OnDockClosed clears
        /// the flag again.
        /// </summary>
        private void ElvezoFactory_DockableAdded(object? sender, DockableAddedEventArgs e)
        {
            if(e.Dockable is UCSTreeViewModel)
            {
                elvezoOptions.Instance.NodeTreeOption.IsUCSPanel = true;
            }
        }

        /// <summary>
        /// Before a Results tab loses activation, it is asked to find its last visible row item.
        /// This happens while that tab is still the active one.
        /// </summary>
        private void ElvezoFactory_ActiveDockableChanging(object? sender, ActiveDockableChangingEventArgs e)
        {
            if (e.OldDockable is ResultsViewModel results)
            {
                results.FindVisibleLastRowItem();
            }
        }

        private void ElvezoFactory_ActiveDockableChanged(object? sender, ActiveDockableChangedEventArgs e)
        {
            // This call is made first on every activation change, whatever type of panel becomes
            // active.
            elvezoOptions.Instance.SaveWhenPanelChanged();

            ActivedDockable = e.Dockable;
            // Switching to a Results tab recalls the pitch and QAP state, and switching to the
            // Taglist saves it. Going from Results to Taglist and back therefore stores the state
            // and then brings it back. Options only takes focus and touches neither state.
            if (e.Dockable is ResultsViewModel results)
            {
                ResultsViewModel.Instance = results;
                MainWindowViewModel.Instance.ActivedDockable = e.Dockable;
                elvezo.Views.Documents.ResultsView.Instance?.Focus();
                MainWindowViewModel.Instance.RecallPitch_QAPState();
            }
            else if (e.Dockable is TaglistViewModel taglist)
            {
                MainWindowViewModel.Instance.ActivedDockable = e.Dockable;
                elvezo.Views.Documents.TaglistView.Instance?.Focus();
                MainWindowViewModel.Instance.SavePitch_QAPState();
            }
            else if (e.Dockable is OptionsViewModel options)
            {
                MainWindowViewModel.Instance.ActivedDockable = e.Dockable;
                elvezo.Views.Documents.OptionsView.Instance?.Focus();
            }

            // This is a second, independent chain that records which tree panel is selected. The
            // main node tree is stored under the fixed name NodeTree. Any other tree panel is
            // stored under its own Id.
            if (e.Dockable is NodeTreeViewModel nodeTree)
            {
                elvezoOptions.Instance.NodeTreeSnapshotOption.SelectedNodeTree = "NodeTree";
                CommonTreeDataGridViewModel.Instance = nodeTree.CommonTreeViewModel;
            }
            else if(e.Dockable is CommonTreeDataGridViewModel tree){
                elvezoOptions.Instance.NodeTreeSnapshotOption.SelectedNodeTree = tree.Id;
                CommonTreeDataGridViewModel.Instance = tree;
            }else if(e.Dockable is UCSTreeViewModel ucs)
            {
                elvezoOptions.Instance.NodeTreeSnapshotOption.SelectedNodeTree = ucs.Id;
            }

            // Keeps exactly one MainPanel entry marked expanded: the one whose Name equals the
            // active Id. Every other entry is cleared, and an entry is appended if none matches.
            // For example, with [Results:true, Options:false] and Taglist activated, the list
            // becomes [Results:false, Options:false, Taglist:true]. The Document type test also
            // covers results documents created at run time, which are not in _documentPanels.
            if (_documentPanels.Contains(e.Dockable) || e.Dockable is Document)
            {
                bool exist = false;
                foreach (SnapshotOption snapshotOption in elvezoOptions.Instance.FactoryOption.MainPanel)
                {
                    snapshotOption.IsExpanded = false;
                    if (snapshotOption.Name == e.Dockable.Id)
                    {
                        snapshotOption.IsExpanded = true;
                        exist = true;
                    }
                }
                if(exist == false)
                {
                    elvezoOptions.Instance.FactoryOption.MainPanel.Add(new SnapshotOption() { Name = e.Dockable.Id, IsExpanded = true });
                }
            }

            // Applies the same single-expanded rule to RightPanel, which CreateDocks later uses to
            // choose the active tab of DetailsDock.
            if (_rightPanels.Contains(e.Dockable))
            {
                bool exist = false;
                foreach (SnapshotOption snapshotOption in elvezoOptions.Instance.FactoryOption.RightPanel)
                {
                    snapshotOption.IsExpanded = false;
                    if (snapshotOption.Name == e.Dockable.Id)
                    {
                        snapshotOption.IsExpanded = true;
                        exist = true;
                    }
                }
                if(exist == false)
                {
                    elvezoOptions.Instance.FactoryOption.RightPanel.Add(new SnapshotOption() { Name = e.Dockable.Id, IsExpanded = true });
                }

                // The VST scan runs on the first activation of the Process tab only when the rack
                // is enabled. Clearing IsFirstScan afterwards makes every later activation skip
                // it.
                if(e.Dockable is ProcessViewModel && ProcessViewModel.Instance.IsFirstScan && ProcessViewModel.Instance.IsVSTRackEnabled)
                {
                    ProcessViewModel.Instance.ScanVST();
                    ProcessViewModel.Instance.IsFirstScan = false;
                }
            }

            // Applies the same single-expanded rule to LeftPanel for the node tree group.
            if (_leftPanels.Contains(e.Dockable))
            {
                bool exist = false;
                foreach (SnapshotOption snapshotOption in elvezoOptions.Instance.FactoryOption.LeftPanel)
                {
                    snapshotOption.IsExpanded = false;
                    if (snapshotOption.Name == e.Dockable.Id)
                    {
                        snapshotOption.IsExpanded = true;
                        exist = true;
                    }
                }
                if (exist == false)
                {
                    elvezoOptions.Instance.FactoryOption.LeftPanel.Add(new SnapshotOption() { Name = e.Dockable.Id, IsExpanded = true });
                }
            }
        }

        /// <summary>
        /// A closed Results tab is removed from the static instance list before the shared cleanup.
        /// Other dockable types go straight to OnDockClosed.
        /// </summary>
        private void ElvezoFactory_DockableClosed(object sender, DockableClosedEventArgs e)
        {
            if (e.Dockable is ResultsViewModel resultsViewModel)
            {
                if (ResultsViewModel.Inst_List.Contains(resultsViewModel))
                {
                    ResultsViewModel.Inst_List.Remove(resultsViewModel);
                }
            }
            OnDockClosed(e.Dockable);
        }

        /// <summary>
        /// Shared cleanup for closed tabs and for panels that close with a floating window. The
        /// first chain undoes panel-specific state. The second chain removes the panel's snapshot
        /// entry, so CreateDocks does not restore the panel on the next reload.
        /// </summary>
        private void OnDockClosed(IDockable dock)
        {
            // Closing the extra log tab turns deep debug logging off. This mirrors the ExtraDebug
            // case of ShowHidePanelForDetails, which turns it on.
            if (dock == _ExtraLog)
            {
                Utils.LogWrite(LogEventType.Information, "====== Deep Debug Logging Disabled ======");
                Utils.IsDebugLog = false;
            }
            //Node 3 remove from NodeTree and NodeTreeSnapshotOption
            else if (dock is NodeTree.UCSTreeViewModel utdgvm) {
                var option = elvezoOptions.Instance.NodeTreeSnapshotOption.NodeTrees?.Where(x => x.Name == utdgvm.Id).FirstOrDefault();
                if(option != null)
                {
                    elvezoOptions.Instance.NodeTreeSnapshotOption.NodeTrees.Remove(option);
                }

                NodeTreeViewModel.Instance.RemoveNodeTree(utdgvm.Id);
                elvezoOptions.Instance.NodeTreeOption.IsUCSPanel = false;
            }
            else if (dock is NodeTree.CommonTreeDataGridViewModel ctdgvm)
            {
                // Other tree panels get the same entry and tree removal, but IsUCSPanel is left
                // unchanged.
                var result = elvezoOptions.Instance.NodeTreeSnapshotOption.NodeTrees.Where(x => x.Name == ctdgvm.Id).FirstOrDefault();
                if (result != null)
                {
                    elvezoOptions.Instance.NodeTreeSnapshotOption.NodeTrees.Remove(result);
                }
                NodeTreeViewModel.Instance.RemoveNodeTree(ctdgvm.Id);
            }
            //Document 2 remove from MainPanel
            if (_documentPanels.Contains(dock) || dock is Document)
            {
                var temp = elvezoOptions.Instance.FactoryOption.MainPanel.Where(x => x.Name == dock.Id).FirstOrDefault();
                if (temp != null)
                {
                    elvezoOptions.Instance.FactoryOption.MainPanel.Remove(temp);
                }
            }
            //ToolTab remove from RightPanel
            else if (_rightPanels.Contains(dock))
            {
                var temp = elvezoOptions.Instance.FactoryOption.RightPanel.Where(x => x.Name == dock.Id).FirstOrDefault();
                if (temp != null)
                {
                    elvezoOptions.Instance.FactoryOption.RightPanel.Remove(temp);
                }
            }
            else if (_leftPanels.Contains(dock))
            {
                var temp = elvezoOptions.Instance.FactoryOption.LeftPanel.Where(x => x.Name == dock.Id).FirstOrDefault();
                if (temp != null)
                {
                    elvezoOptions.Instance.FactoryOption.LeftPanel.Remove(temp);
                }
            }
        }

        

        /// <summary>
        /// Overrides the Dock factory hook for new document docks. Any document dock the library
        /// creates is therefore a ResultListDocumentDock, the type whose static Instance the
        /// window-closed handler relies on.
        /// </summary>
        public override IDocumentDock CreateDocumentDock()
        {
            var documentDock = new ResultListDocumentDock();

            return documentDock;
        }


        /// <summary>
        /// Each panel is created once, with a fixed Id. These Ids are the Names stored in the
        /// FactoryOption and NodeTreeSnapshotOption lists and matched when restoring. Renaming an
        /// Id leaves saved entries that nothing matches. The CanFloat, CanDrag and CanDrop values
        /// set here are only initial, because SetViewsProperty overwrites most of them on every
        /// ReloadLayout.
        /// </summary>
        public void CreateViews()
        {
            // The base Results tab cannot be closed. CreateDocks puts it at the front of the
            // document dock in every case.
            _Results = new ResultsViewModel
            {
                Id = "Results",
                Title = "Results",
                CanClose = false,
                IsVisible = false,
                CanAdd = true,
                CanDrop = true,
                CanFloat = false,
                CanDrag = false,
            };

            _Taglist = new TaglistViewModel
            {
                Id = "Taglist",
                CanClose = true,
                IsVisible = false,
                CanFloat = false,
                CanDrag = true,
                CanDrop = true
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

            // Group membership decides which snapshot list tracks a panel. ADSR is registered
            // here, but the restore loops in CreateDocks skip it by name.
            _documentPanels.Add(_Results);
            _documentPanels.Add(_Taglist);
            _documentPanels.Add(_Options);
            _documentPanels.Add(_ADSR);

            _NodeTree = new NodeTreeViewModel
            {
                Id = "NodeTree",
                Title = "NodeTree",
                CanClose = false,
                IsVisible = false,
                CanDrop = true,
                CanFloat = false
            };

            _UCSTree = new NodeTree.UCSTreeViewModel
            {
                Id = "UCS",
                Title = "UCS",
                CanClose = true,
                IsVisible = false,
                CanDrop = true,
                CanDrag = true,
                CanPin = true,
                CanFloat = true
            };

            // Only these two panels are tracked in LeftPanel.
            _leftPanels.Add(_NodeTree);
            _leftPanels.Add(_UCSTree);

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
            _Upload = new UploadViewModel
            {
                Id = "Upload",
                Title = "Upload",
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

            // Upload and the extra log are not added to this list. Activating or closing them does
            // not change RightPanel, and the restore lookup in CreateDocks cannot resolve their
            // Ids.
            _rightPanels.Add(_Details);
            _rightPanels.Add(_Rename);
            _rightPanels.Add(_Process);
            _rightPanels.Add(_Marker);
            _rightPanels.Add(_Generator);
            _rightPanels.Add(_BurnIn);
            _rightPanels.Add(_TextFile);
            _rightPanels.Add(_Meta);

            _MeterPanel = new MeterPanelViewModel
            {
                Id = "MeterPanel",
                Title = "Meters",
                IsVisible = false,
                CanDrop = true,
                CanDrag = true
            };

            _rightPanels.Add(_MeterPanel);

            // QAP and Waveform each sit alone in a tool dock, with their tab header hidden and
            // closing disabled. Each can be removed only through RemoveQAPDock or by rebuilding
            // the layout.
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

            // The search bar is fixed in the top row of _MainDock. It is visible, cannot be closed
            // or pinned, and starts with dragging and dropping disabled.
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

            // The command bar stands on its own row above the pitch slider, so the slider has the
            // width of the results column to be set by hand.
            _CommandBar = new CommandBarViewModel
            {
                Id = "CommandBar",
                Title = "CommandBar",
                Dock = DockMode.Top,
                CanClose = false,
                CanPin = false,
                CanFloat = false,
                IsVisible = true,
                CanDrop = false,
                CanDrag = false
            };

            // The pitch slider shares the bottom row with the command bar inside _MainDock and has
            // the same fixed, non-closable settings.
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

            // The extra log uses the shared singleton rather than a new instance. Adding and
            // removing it in ShowHidePanelForDetails therefore always acts on the same object.
            _ExtraLog = ExtraLogViewModel.Instance;
        }

        /// <summary>
        /// Rebuilds every dock container from the existing views on each ReloadLayout. Each
        /// container restores its tabs from the FactoryOption snapshots. When a snapshot list is
        /// empty, it seeds both the container and the list with a default set. The version is
        /// compared as an integer: above 1 enables the UCS tab and the create button, and above 2
        /// allows all right-side panels.
        /// </summary>
        private void CreateDocks()
        {
            // Resets the UCS tree to hidden before NodeTreeDock is rebuilt, whether or not it is
            // included below.
            _UCSTree.IsVisible = false;

            QAPDock = new ToolDock
            {
                Id = "QAPDock",
                ActiveDockable = _QAP,
                VisibleDockables = this.CreateList<IDockable>(_QAP),
                Alignment = Alignment.Unset,
                IsVisibleTabItem = false
            };

            WaveformDock = new ToolDock
            {
                Id = "WaveformDock",
                ActiveDockable = _Waveform,
                VisibleDockables = this.CreateList<IDockable>(_Waveform),
                Alignment = Alignment.Bottom,
                IsVisibleTabItem = false
            };

            // The UCS tab is included only when the version is above 1 and IsUCSPanel was set, by
            // the DockableAdded handler or by saved options. The owner is set by hand because the
            // tree is placed in a dock created here.
            if((int)MainWindowViewModel.Instance.Version > 1)
            {
                if (elvezoOptions.Instance.NodeTreeOption.IsUCSPanel == true)
                {
                    NodeTreeDock = new ToolDock
                    {
                        Id = "NodeTreeDock",
                        CanClose = true,
                        ActiveDockable = _NodeTree,
                        VisibleDockables = this.CreateList<IDockable>(_NodeTree, _UCSTree),
                        Alignment = Alignment.Unset,
                        CanCloseLastDockable = false,
                        ToolsMenu = MainMenuService.Instance.GetLeftSideToolsMenu()
                    };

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
                        VisibleDockables = this.CreateList<IDockable>(_NodeTree),
                        Alignment = Alignment.Unset,
                        ToolsMenu = MainMenuService.Instance.GetLeftSideToolsMenu()
                    };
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
                    VisibleDockables = this.CreateList<IDockable>(_NodeTree),
                    Alignment = Alignment.Unset,
                    ToolsMenu = MainMenuService.Instance.GetLeftSideToolsMenu()
                };
            }

            // DetailsDock starts empty. One of the three version branches below fills its tabs and
            // picks its active tab.
            DetailsDock = new ToolDock
            {
                Id = "DetailsDock",
                Alignment = Alignment.Bottom,
                CanCloseLastDockable = false,
                ToolsMenu = MainMenuService.Instance.GetRightSideToolsMenu()
            };

            if ((int)MainWindowViewModel.Instance.Version > 2)
            {
                // An empty RightPanel means nothing is saved. All nine panels are shown, and the
                // snapshot is seeded in the same order with only Details marked expanded.
                if (elvezoOptions.Instance.FactoryOption.RightPanel.Count == 0)
                {
                    DetailsDock.VisibleDockables = this.CreateList<IDockable>(_Details, _Rename, _Process, _Marker, _BurnIn, _TextFile, _Meta, _Generator, _MeterPanel); // Real hide and show, so we must insert always.

                    elvezoOptions.Instance.FactoryOption.RightPanel.Add(new SnapshotOption() { Name = _Details.Id, IsExpanded = true });
                    elvezoOptions.Instance.FactoryOption.RightPanel.Add(new SnapshotOption() { Name = _Rename.Id, IsExpanded = false });
                    elvezoOptions.Instance.FactoryOption.RightPanel.Add(new SnapshotOption() { Name = _Process.Id, IsExpanded = false });
                    elvezoOptions.Instance.FactoryOption.RightPanel.Add(new SnapshotOption() { Name = _Marker.Id, IsExpanded = false });
                    elvezoOptions.Instance.FactoryOption.RightPanel.Add(new SnapshotOption() { Name = _BurnIn.Id, IsExpanded = false });
                    elvezoOptions.Instance.FactoryOption.RightPanel.Add(new SnapshotOption() { Name = _TextFile.Id, IsExpanded = false });
                    elvezoOptions.Instance.FactoryOption.RightPanel.Add(new SnapshotOption() { Name = _Meta.Id, IsExpanded = false });
                    elvezoOptions.Instance.FactoryOption.RightPanel.Add(new SnapshotOption() { Name = _Generator.Id, IsExpanded = false });
                    elvezoOptions.Instance.FactoryOption.RightPanel.Add(new SnapshotOption() { Name = _MeterPanel.Id, IsExpanded = false });
                }
                else
                {
                    // Saved entries are replayed in order, keeping only those that resolve to a
                    // registered right panel. The last expanded entry becomes the candidate active
                    // tab. Details is added at the front only if it is not already present, so a
                    // saved Details keeps its saved position. For example, [Rename:false,
                    // Marker:true] gives [Details, Rename, Marker], with Marker active when
                    // IsRecallTabStates is on and Details active otherwise.
                    var collectedPanels = new List<IDockable>();
                    IDockable? lastActive = null;

                    foreach (var panelId in elvezoOptions.Instance.FactoryOption.RightPanel)
                    {
                        var panel = _rightPanels.Where(x => x.Id == panelId.Name).FirstOrDefault();

                        if (panel is not null)
                        {
                            collectedPanels.Add(panel);
                            if (panelId.IsExpanded)
                                lastActive = panel;
                        }
                    }
                    if (!collectedPanels.Where(x => x.Id == _Details.Id).Any())
                    {
                        collectedPanels.Insert(0, _Details);
                    }

                    DetailsDock.VisibleDockables = this.CreateList<IDockable>(collectedPanels.ToArray());

                    if (lastActive is not null && elvezoOptions.Instance.GeneralOption.IsRecallTabStates)
                    {
                        DetailsDock.ActiveDockable = lastActive;
                    }
                    else
                    {
                        DetailsDock.ActiveDockable = _Details;
                    }
                }
            }
            else if (MainWindowViewModel.Instance.Version == VersionControl.Standard)
            {
                if (elvezoOptions.Instance.FactoryOption.RightPanel.Count == 0)
                {
                    DetailsDock.VisibleDockables = this.CreateList<IDockable>(_Details, _Rename, _Process, _Marker, _BurnIn, _TextFile, _Generator, _MeterPanel); // Real hide and show, so we must insert always.

                    elvezoOptions.Instance.FactoryOption.RightPanel.Add(new SnapshotOption() { Name = _Details.Id, IsExpanded = true });
                    elvezoOptions.Instance.FactoryOption.RightPanel.Add(new SnapshotOption() { Name = _Rename.Id, IsExpanded = false });
                    elvezoOptions.Instance.FactoryOption.RightPanel.Add(new SnapshotOption() { Name = _Process.Id, IsExpanded = false });
                    elvezoOptions.Instance.FactoryOption.RightPanel.Add(new SnapshotOption() { Name = _Marker.Id, IsExpanded = false });
                    elvezoOptions.Instance.FactoryOption.RightPanel.Add(new SnapshotOption() { Name = _BurnIn.Id, IsExpanded = false });
                    elvezoOptions.Instance.FactoryOption.RightPanel.Add(new SnapshotOption() { Name = _TextFile.Id, IsExpanded = false });
                    elvezoOptions.Instance.FactoryOption.RightPanel.Add(new SnapshotOption() { Name = _Generator.Id, IsExpanded = false });
                    elvezoOptions.Instance.FactoryOption.RightPanel.Add(new SnapshotOption() { Name = _MeterPanel.Id, IsExpanded = false });
                }
                else
                {
                    var collectedPanels = new List<IDockable>();
                    IDockable? lastActive = null;

                    foreach (var panelId in elvezoOptions.Instance.FactoryOption.RightPanel)
                    {
                        // Upload passes this filter, but it is not in _rightPanels, so the lookup
                        // below returns null and the entry is dropped.
                        if (panelId.Name == _Details.Id || panelId.Name == _Rename.Id || panelId.Name == _Process.Id || panelId.Name == _Marker.Id
                            || panelId.Name == _BurnIn.Id || panelId.Name == _TextFile.Id || panelId.Name == _Generator.Id || panelId.Name == _Upload.Id)
                        {
                            var panel = _rightPanels.Where(x => x.Id == panelId.Name).FirstOrDefault();

                            if (panel is not null)
                            {
                                collectedPanels.Add(panel);
                                if (panelId.IsExpanded)
                                    lastActive = panel;
                            }
                        }
                    }
                    if (!collectedPanels.Where(x => x.Id == _Details.Id).Any())
                    {
                        collectedPanels.Insert(0, _Details);
                    }

                    DetailsDock.VisibleDockables = this.CreateList<IDockable>(collectedPanels.ToArray());

                    if (lastActive is not null && elvezoOptions.Instance.GeneralOption.IsRecallTabStates)
                    {
                        DetailsDock.ActiveDockable = lastActive;
                    }
                    else
                    {
                        DetailsDock.ActiveDockable = _Details;
                    }
                }
            }
            else
            {
                // Any version not covered above gets only Details, Rename and Generator, both when
                // seeding and when restoring.
                if (elvezoOptions.Instance.FactoryOption.RightPanel.Count == 0)
                {
                    DetailsDock.VisibleDockables = this.CreateList<IDockable>(_Details, _Rename, _Generator); // Real hide and show, so we must insert always.

                    elvezoOptions.Instance.FactoryOption.RightPanel.Add(new SnapshotOption() { Name = _Details.Id, IsExpanded = true });
                    elvezoOptions.Instance.FactoryOption.RightPanel.Add(new SnapshotOption() { Name = _Rename.Id, IsExpanded = false });
                    elvezoOptions.Instance.FactoryOption.RightPanel.Add(new SnapshotOption() { Name = _Generator.Id, IsExpanded = false });
                }
                else
                {
                    var collectedPanels = new List<IDockable>();
                    IDockable? lastActive = null;

                    foreach (var panelId in elvezoOptions.Instance.FactoryOption.RightPanel)
                    {
                        if (panelId.Name == _Details.Id || panelId.Name == _Generator.Id || panelId.Name == _Rename.Id || panelId.Name == _Upload.Id)
                        {
                            var panel = _rightPanels.Where(x => x.Id == panelId.Name).FirstOrDefault();

                            if (panel is not null)
                            {
                                collectedPanels.Add(panel);
                                if (panelId.IsExpanded)
                                    lastActive = panel;
                            }
                        }
                    }
                    if (!collectedPanels.Where(x => x.Id == _Details.Id).Any())
                    {
                        collectedPanels.Insert(0, _Details);
                    }

                    DetailsDock.VisibleDockables = this.CreateList<IDockable>(collectedPanels.ToArray());

                    if (lastActive is not null && elvezoOptions.Instance.GeneralOption.IsRecallTabStates)
                    {
                        DetailsDock.ActiveDockable = lastActive;
                    }
                    else
                    {
                        DetailsDock.ActiveDockable = _Details;
                    }
                }
            }



            //Recall CreateViews : _Results in Results document dock
            if ((int)MainWindowViewModel.Instance.Version > 1)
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

                if (elvezoOptions.Instance.FactoryOption.MainPanel.Count == 0)
                {
                    _ResultListDocumentDock.VisibleDockables = this.CreateList<IDockable>(_Results, _Taglist, _Options);

                    elvezoOptions.Instance.FactoryOption.MainPanel.Add(new SnapshotOption() { Name = _Results.Id, IsExpanded = true });
                    elvezoOptions.Instance.FactoryOption.MainPanel.Add(new SnapshotOption() { Name = _Taglist.Id, IsExpanded = false });
                    elvezoOptions.Instance.FactoryOption.MainPanel.Add(new SnapshotOption() { Name = _Options.Id, IsExpanded = false });
                }
                else
                {
                    var collectedPanels = new List<IDockable>();
                    IDockable? lastActive = null;

                    foreach (var panelId in elvezoOptions.Instance.FactoryOption.MainPanel)
                    {
                        if (panelId.Name != "ADSR") // We directly make and direct ADSR panel instance. No DI
                        {
                            var panel = _documentPanels.Where(x => x.Id == panelId.Name).FirstOrDefault();

                            if (panel is not null)
                            {
                                collectedPanels.Add(panel);
                                if (panelId.IsExpanded)
                                    lastActive = panel;
                            }
                            else if (panelId.Name.StartsWith("Results")) //doc instance for LoadView
                            {
                                var resultsCnt = collectedPanels.Where(x => x.Title.Contains("Results")).Count();
                                var end = new ResultsViewModel
                                { Id = panelId.Name, Title = panelId.Name, PrevTitle = panelId.Name };
                                var docs = end;

                                collectedPanels.Insert(resultsCnt, docs);
                            }
                        }
                    }
                    // Pulling Results out and reinserting it at index 0 makes the base tab first,
                    // whatever position it was saved at.
                    var takeResults = collectedPanels.Where(x => x.Id == _Results.Id).FirstOrDefault();
                    if (takeResults is not null)
                    {
                        collectedPanels.Remove(takeResults);
                    }
                    collectedPanels.Insert(0, _Results);

                    _ResultListDocumentDock.VisibleDockables = this.CreateList<IDockable>(collectedPanels.ToArray());
                    if (lastActive is not null && elvezoOptions.Instance.GeneralOption.IsRecallTabStates)
                    {
                        _ResultListDocumentDock.ActiveDockable = lastActive;
                    }
                    else
                    {
                        _ResultListDocumentDock.ActiveDockable = _Results;
                    }

                    // After a restore, the static current results instance points at the base tab,
                    // even when another tab was made active.
                    ResultsViewModel.Instance = _Results;
                }
            }
            else
            {
                // Versions of 1 or below hide the create button and seed only Results and Options.
                // The restore loop below also drops a saved Taglist entry.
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
                    _ResultListDocumentDock.VisibleDockables = this.CreateList<IDockable>(_Results, _Options);

                    elvezoOptions.Instance.FactoryOption.MainPanel.Add(new SnapshotOption() { Name = _Results.Id, IsExpanded = true });
                    elvezoOptions.Instance.FactoryOption.MainPanel.Add(new SnapshotOption() { Name = _Options.Id, IsExpanded = false });
                }
                else
                {
                    var collectedPanels = new List<IDockable>();
                    IDockable? lastActive = null;

                    foreach (var panelId in elvezoOptions.Instance.FactoryOption.MainPanel)
                    {
                        if (panelId.Name != "ADSR") // We directly make and direct ADSR panel instance. No DI
                        {
                            var panel = _documentPanels.Where(x => x.Id == panelId.Name).FirstOrDefault();

                            if (panel is not null && panel != _Taglist)
                            {
                                collectedPanels.Add(panel);
                                if (panelId.IsExpanded)
                                    lastActive = panel;
                            }
                        }
                    }
                    var takeResults = collectedPanels.Where(x => x.Id == _Results.Id).FirstOrDefault();
                    if (takeResults is not null)
                    {
                        collectedPanels.Remove(takeResults);
                    }
                    collectedPanels.Insert(0, _Results);

                    _ResultListDocumentDock.VisibleDockables = this.CreateList<IDockable>(collectedPanels.ToArray());
                    if (lastActive is not null && elvezoOptions.Instance.GeneralOption.IsRecallTabStates)
                    {
                        _ResultListDocumentDock.ActiveDockable = lastActive;
                    }
                    else
                    {
                        _ResultListDocumentDock.ActiveDockable = _Results;
                    }

                    ResultsViewModel.Instance = _Results;
                }
            }

            // The central column is identical in every layout. Only the surrounding side and
            // bottom docks differ between CreateLayout1 to CreateLayout4.
            _MainDock = new DockDock
            {
                Dock = DockMode.Top,
                LastChildFill = true,
                MinWidth = 440,
                VisibleDockables = this.CreateList<IDockable>(
                    new DockDock
                    {
                        Dock = DockMode.Top,
                        VisibleDockables = this.CreateList<IDockable>(_SearchBar)
                    },
                    new DockDock
                    {
                        Dock = DockMode.Bottom,
                        LastChildFill = true,
                        VisibleDockables = this.CreateList<IDockable>(
                            new DockDock
                            {
                                Dock = DockMode.Bottom,
                                VisibleDockables = this.CreateList<IDockable>(_CommandBar, _PitchSlider)
                            },
                            new DockDock
                            {
                                Dock = DockMode.Top,
                                VisibleDockables = this.CreateList<IDockable>(_ResultListDocumentDock)
                            })
                    })
        };
        }
        /// <summary>
        /// Removes only the Taglist and Options tabs. Results, ADSR and any extra results documents
        /// stay in the document dock.
        /// </summary>
        public void RemoveAllTabFromDocumentDock()
        {
            _ResultListDocumentDock.VisibleDockables.Remove(_Taglist);
            _ResultListDocumentDock.VisibleDockables.Remove(_Options);
        }
        public void ActivateUCSNode()
        {
            NodeTreeDock.ActiveDockable = _UCSTree;
        }
        public void ShowNodeTreeItem(Tool item)
        {
            NodeTreeDock.ActiveDockable = item;
        }
        /// <summary>
        /// The Contains check prevents a second Taglist tab when the page is already open.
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

            // Clearing the active tab first means the next assignment always changes the value,
            // even when Options was already active.
            _ResultListDocumentDock.ActiveDockable = null;
            _ResultListDocumentDock.ActiveDockable = _Options;
        }
        public void ShowADSRPage()
        {
            // When ADSR is already active, the method returns before the slot sync and the sampler
            // re-entry, so repeated calls do not reload slot data.
            if (_ResultListDocumentDock.ActiveDockable == _ADSR)
                return;

            if (!_ResultListDocumentDock.VisibleDockables.Contains(_ADSR))
            {
                _ResultListDocumentDock.VisibleDockables.Add(_ADSR);
            }

            // The order matters here: the panel is added and activated first, then synced to a
            // slot, and only then is sampler mode re-entered for that slot.
            _ResultListDocumentDock.ActiveDockable = _ADSR;

            // CRITICAL: Sync ADSR panel with the Sampler's current slot/file
            // This fixes the issue where ADSR panel ignores Sampler and shows slot 0 data
            SyncADSRPanelWithCurrentSlot();

            // CRITICAL: Re-enter Sampler Mode after ADSR panel is fully loaded
            // This fixes the race condition where Sampler Mode doesn't engage on startup
            ReenterSamplerModeIfNeeded();
        }

        /// <summary>
        /// Syncs the ADSR panel with the Sampler's current slot when ADSR panel is opened.
        /// This ensures ADSR shows data for the currently selected sampler slot, not stale data from slot 0.
        /// </summary>
        private void SyncADSRPanelWithCurrentSlot()
        {
            // Chooses the slot to show, in this order: the InfoStrip selection if it is between 0
            // and 7 and has a file; otherwise the first slot with a file; otherwise slot 0. For
            // example, if the selection is 3 and that slot is empty, slots 0 and 1 are empty and
            // slot 2 has a file, then slot 2 is used. The chosen slot is then pushed to
            // SamplerService, the InfoStrip and the ADSR view model.
            var adsrVM = elvezo.ViewModels.Tools.ADSRViewModel.Instance;
            var infoStrip = elvezo.ViewModels.Tools.InfoStripViewModel.Instance;

            // Without an ADSR view model nothing is changed: not the sampler service and not the
            // InfoStrip selection.
            if (adsrVM == null) return;

            // Get current slot from sampler service
            int currentSlot = infoStrip?.SelectedSamplerSlot ?? -1;

            // VALIDATION: Check if the selected slot actually has a file loaded
            // This prevents ADSR from showing data for empty slots
            bool slotHasFile = false;
            // Slots are checked over the fixed range 0 to 7. A slot counts as loaded only when it
            // exists and has a non-empty file path.
            if (currentSlot >= 0 && currentSlot < 8)
            {
                var samplerSlot = SamplerService.Instance?.GetSlot(currentSlot);
                slotHasFile = samplerSlot != null && !string.IsNullOrEmpty(samplerSlot.FilePath);
            }

            // If no valid slot is selected or the selected slot is empty, find the first loaded slot
            if (currentSlot < 0 || !slotHasFile)
            {
                int firstLoadedSlot = -1;
                for (int i = 0; i < 8; i++)
                {
                    var s = SamplerService.Instance?.GetSlot(i);
                    if (s != null && !string.IsNullOrEmpty(s.FilePath))
                    {
                        firstLoadedSlot = i;
                        break;
                    }
                }

                if (firstLoadedSlot >= 0)
                {
                    currentSlot = firstLoadedSlot;
                    elvezo.Helper.Utils.DeepLogWrite($"elvezoFactory: No valid selection, using first loaded slot {currentSlot}");
                }
                else
                {
                    // Slot 0 is used even though it has no file, so the calls below still run with
                    // a valid index.
                    currentSlot = 0; // Ultimate fallback - no slots loaded at all
                    elvezo.Helper.Utils.DeepLogWrite("elvezoFactory: No slots loaded, defaulting to slot 0");
                }
            }

            // Update SamplerService current slot (without triggering CurrentFilePath event loop)
            SamplerService.Instance?.SetCurrentSlot(currentSlot);

            // Update InfoStrip's selected slot
            if (infoStrip != null)
            {
                infoStrip.SelectedSamplerSlot = currentSlot;
            }

            // Sync ADSR panel: select the slot and load its data
            adsrVM.SelectSlot(currentSlot);
            adsrVM.RefreshSlotNames();
            adsrVM.LoadFromSlot(currentSlot);

            elvezo.Helper.Utils.DeepLogWrite($"elvezoFactory: Synced ADSR panel with slot {currentSlot}");
        }

        /// <summary>
        /// Re-enters Sampler Mode after ADSR panel is loaded.
        /// This fixes the race condition where Sampler Mode doesn't engage on startup.
        /// The ADSR panel must be visible for Sampler Mode to work correctly.
        /// </summary>
        public void ReenterSamplerModeIfNeeded()
        {
            // The slot index is taken from the ADSR panel's selected item when there is one, and
            // otherwise from the InfoStrip. Nothing happens unless the index is inside
            // TweakerRoot.Children and that child is a TweakerSlotItem, whose file path and color
            // are passed on.
            var infoStrip = elvezo.ViewModels.Tools.InfoStripViewModel.Instance;
            if (infoStrip == null) return;

            // CRITICAL: Get slot from ADSR panel's selected slot, NOT from TweakerRoot.SelectedSlot
            // The ADSR panel is the single source of truth for which slot is being edited
            int selectedSlot = elvezo.ViewModels.Tools.ADSRViewModel.Instance?.SelectedSlotItem?.SlotIndex
                ?? infoStrip.SelectedSamplerSlot;

            var tweakerRoot = TweakerRoot.Instance;

            // Get the file path and color for the selected slot
            if (tweakerRoot != null && selectedSlot >= 0 && selectedSlot < tweakerRoot.Children.Count)
            {
                if (tweakerRoot.Children[selectedSlot] is TweakerSlotItem slot)
                {
                    infoStrip.EnterSamplerModeWithSlot(selectedSlot, slot.FilePath, slot.SlotColor);
                    elvezo.Helper.Utils.DeepLogWrite($"elvezoFactory: Re-entered Sampler Mode with slot {selectedSlot}");
                }
            }
        }

        /// <summary>
        /// Overwrites the flags set in CreateViews for the panels listed here, based on the
        /// version. Versions of 1 or below forbid floating, and versions of 2 or below forbid both
        /// dragging and dropping. Results, Taglist, NodeTree and Details never float. ADSR,
        /// Generator, Upload and MeterPanel are not listed and keep their CreateViews flags.
        /// </summary>
        public void SetViewsProperty()
        {
            //도크 창에서 해제될 수 있으면 V1 에선 해제되지 않고, V2에선 도킹이 없음
            var dishonorV1 = (int)MainWindowViewModel.Instance.Version <= 1 ? false : true;
            _Results.CanFloat = false;
            _Taglist.CanFloat = false;
            _Options.CanFloat = dishonorV1;
            _NodeTree.CanFloat = false;
            _UCSTree.CanFloat = dishonorV1;
            _Details.CanFloat = false;
            _Rename.CanFloat = dishonorV1;
            _Process.CanFloat = dishonorV1;
            _Marker.CanFloat = dishonorV1;
            _BurnIn.CanFloat = dishonorV1;
            _TextFile.CanFloat = dishonorV1;
            _Meta.CanFloat = dishonorV1;
            _QAP.CanFloat = dishonorV1;
            _Waveform.CanFloat = dishonorV1;
            _SearchBar.CanFloat = dishonorV1;
            _CommandBar.CanFloat = dishonorV1;
            _PitchSlider.CanFloat = dishonorV1;
            _ExtraLog.CanFloat = dishonorV1;

            //도킹이 가능한 Dock이 있으면, V2 에선 도킹이 가능한 dock이 없음
            var dropable = (int)MainWindowViewModel.Instance.Version <= 2 ? false : true;
            _Results.CanDrop = dropable;
            _Taglist.CanDrop = dropable;
            _Options.CanDrop = dropable;
            _NodeTree.CanDrop = dropable;
            _UCSTree.CanDrop = dropable;
            _Details.CanDrop = dropable;
            _Rename.CanDrop = dropable;
            _Process.CanDrop = dropable;
            _Marker.CanDrop = dropable;
            _BurnIn.CanDrop = dropable;
            _TextFile.CanDrop = dropable;
            _Meta.CanDrop = dropable;
            _QAP.CanDrop = dropable;
            _Waveform.CanDrop = dropable;
            _SearchBar.CanDrop = dropable;
            _CommandBar.CanDrop = dropable;
            _PitchSlider.CanDrop = dropable;
            _ExtraLog.CanDrop = dropable;

            //도킹이 가능한 Dock이 있으면, V2 에선 도킹이 가능한 dock이 없음
            var dragable = (int)MainWindowViewModel.Instance.Version <= 2 ? false : true;
            _Results.CanDrag = dragable;
            _Taglist.CanDrag = dragable;
            _Options.CanDrag = dragable;
            _NodeTree.CanDrag = dragable;
            _UCSTree.CanDrag = dragable;
            _Details.CanDrag = dragable;
            _Rename.CanDrag = dragable;
            _Process.CanDrag = dragable;
            _Marker.CanDrag = dragable;
            _BurnIn.CanDrag = dragable;
            _TextFile.CanDrag = dragable;
            _Meta.CanDrag = dragable;
            _QAP.CanDrag = dragable;
            _Waveform.CanDrag = dragable;
            _SearchBar.CanDrag = dragable;
            _CommandBar.CanDrag = dragable;
            _PitchSlider.CanDrag = dragable;
            _ExtraLog.CanDrag = dragable;
        }

        /// <summary>
        /// The root holds a single Home dock and starts with no layout in it. ReloadLayout later
        /// swaps the chosen layout into Home, so the root and _rootDock stay the same object across
        /// reloads.
        /// </summary>
        private IRootDock CreateBaseLayout()
        {
            _homeView = new HomeViewModel
            {
                Id = "Home",
                Title = "Home",
                ActiveDockable = null,
                VisibleDockables = this.CreateList<IDockable>()
            };

            var layout = this.CreateRootDock();
            // The root cannot collapse, and all four pinned lists start empty, so panels can be
            // pinned to any side from an empty state.
            layout.IsCollapsable = false;
            layout.ActiveDockable = _homeView;
            layout.DefaultDockable = _homeView;
            layout.VisibleDockables = this.CreateList<IDockable>(_homeView);
            layout.LeftPinnedDockables = this.CreateList<IDockable>();
            layout.RightPinnedDockables = this.CreateList<IDockable>();
            layout.TopPinnedDockables = this.CreateList<IDockable>();
            layout.BottomPinnedDockables = this.CreateList<IDockable>();
            layout.PinnedDock = null;

            _rootDock = layout;

            return layout;
        }

        public void ReloadLayout()
        {
            // These assignments run before CreateDocks, so they act on the document dock from the
            // previous build, which CreateDocks then replaces.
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

            // Docks must be rebuilt before the flags are applied and before a layout builder runs,
            // because the builders place the freshly built NodeTreeDock, DetailsDock, QAPDock,
            // WaveformDock and _MainDock.
            CreateDocks();
            SetViewsProperty();
            IDockable? layout = null;
            if (elvezoOptions.Instance.MainOption.LayoutIndex == 1)
            {
                layout = CreateLayout1();
            }
            else if (elvezoOptions.Instance.MainOption.LayoutIndex == 2)
            {
                layout = CreateLayout2();
            }
            else if (elvezoOptions.Instance.MainOption.LayoutIndex == 3)
            {
                layout = CreateLayout3();
            }
            else if (elvezoOptions.Instance.MainOption.LayoutIndex == 4)
            {
                layout = CreateLayout4();
            }

            // A LayoutIndex outside 1 to 4 leaves layout null, so Home keeps whatever it held
            // before. Otherwise Home's previous content is cleared and replaced by the new layout,
            // which is also made active.
            if (layout is not null && _homeView is not null)
            {
                _homeView.VisibleDockables.Clear();
                _homeView.VisibleDockables.Add(layout);
                _homeView.ActiveDockable = layout;
            }
        }

        /// <summary>
        /// Layout 1 has an upper row of node tree, central column and details, with the bottom row
        /// spanning the full width below it. A saved proportion above 1 is not a fraction, so it is
        /// replaced by the default. For example, a LeftPanelWidth of 1.5 becomes 0.25, while 0.2 is
        /// kept.
        /// </summary>
        private IDockable CreateLayout1()
        {
            var nodeTreeWidth = elvezoOptions.Instance.MainOption.LeftPanelWidth;
            if (nodeTreeWidth > 1) nodeTreeWidth = 0.25;
            var detailsWidth = elvezoOptions.Instance.MainOption.RightPanelWidth;
            if (detailsWidth > 1) detailsWidth = 0.25;
            var qapWidth = elvezoOptions.Instance.MainOption.QAPPanelWidth;
            if (qapWidth > 1) qapWidth = 0.25;
            var waveformHeight = elvezoOptions.Instance.MainOption.BottomPanelHeight;
            if (waveformHeight > 1) waveformHeight = 0.30;

            //왼쪽 도크
            var leftDock = new ProportionalDock
            {
                Proportion = IsRealSizeRecall ? nodeTreeWidth : 0.25,
                Orientation = Orientation.Horizontal,
                MinWidth = 180,
                ActiveDockable = null,
                VisibleDockables = this.CreateList<IDockable>(NodeTreeDock)
            };

            // Dragging a splitter changes Proportion, and this handler writes the new value back
            // to options. Each rebuild attaches handlers to the newly created docks.
            leftDock.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == "Proportion")
                {
                    elvezoOptions.Instance.MainOption.LeftPanelWidth = leftDock.Proportion;
                }
            };
            ChildLeftDock = leftDock;

            //오른쪽 도크
            var rightDock = new ProportionalDock
            {
                Proportion = IsRealSizeRecall ? detailsWidth : 0.25,
                MinWidth = 180,
                Orientation = Orientation.Horizontal,
                ActiveDockable = null,
                VisibleDockables = this.CreateList<IDockable>(DetailsDock)
            };

            rightDock.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == "Proportion")
                {
                    elvezoOptions.Instance.MainOption.RightPanelWidth = rightDock.Proportion;
                }
            };
            ChildRightDock = rightDock;

            //완성된 메인 도크
            MainDock = new ProportionalDock
            {
                Orientation = Orientation.Horizontal,
                ActiveDockable = null,
                VisibleDockables = this.CreateList<IDockable>(
                    leftDock,
                    new RealSizeDockSplitter(),
                    _MainDock,
                    new RealSizeDockSplitter(),
                    rightDock)
            };

            // These indices match the row order [left, splitter, center, splitter, right]: the
            // left dock is at 0 and the right dock at 4. InsertNodeTreeDock and InsertDetailsDock
            // reuse them.
            ParentLeftDock = MainDock;
            LeftDockIndex = 0;
            ParentRightDock = MainDock;
            RightDockIndex = 4;

            //QAP 도크
            var bottomLeftDock = new ProportionalDock
            {
                Proportion = IsRealSizeRecall ? qapWidth : double.NaN,
                CanFloat = false,
                CanClose = false,
                CanPin = false,
                MinWidth = 180,
                MinHeight = 100,
                MaxHeight = 300,
                Orientation = Orientation.Horizontal,
                ActiveDockable = null,
                VisibleDockables = this.CreateList<IDockable>(QAPDock)
            };

            bottomLeftDock.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == "Proportion")
                {
                    elvezoOptions.Instance.MainOption.QAPPanelWidth = bottomLeftDock.Proportion;
                }
            };

            var bottomRightDock = new ProportionalDock
            {
                Orientation = Orientation.Horizontal,
                ActiveDockable = null,
                MinHeight = 100,
                MaxHeight = 300,
                VisibleDockables = this.CreateList<IDockable>(
                    WaveformDock
                )
            };
            ProportionalDock? bottomDock = null;
            // Only the Full version gets the QAP column beside the waveform in the bottom row.
            // Every other version shows the waveform alone, and here in layout 1 that bottom dock
            // has no height limits.
            if (MainWindowViewModel.Instance.Version == VersionControl.Full)
            {
                bottomDock = new ProportionalDock
                {
                    Proportion = IsRealSizeRecall ? waveformHeight : 0.30,
                    Orientation = Orientation.Horizontal,
                    ActiveDockable = null,
                    MinHeight = 100,
                    MaxHeight = 300,
                    VisibleDockables = this.CreateList<IDockable>(
                        bottomLeftDock,
                        new RealSizeDockSplitter(),
                        bottomRightDock
                    )
                };
            }
            else
            {
                bottomDock = new ProportionalDock
                {
                    Proportion = IsRealSizeRecall ? waveformHeight : 0.30,
                    Orientation = Orientation.Horizontal,
                    ActiveDockable = null,
                    VisibleDockables = this.CreateList<IDockable>(
                        bottomRightDock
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

            var mainLayout = new ProportionalDock
            {
                Orientation = Orientation.Vertical,
                VisibleDockables = this.CreateList<IDockable>(
                    MainDock,
                    new RealSizeDockSplitter(),
                    bottomDock
                )
            };

            return mainLayout;
        }

        /// <summary>
        /// Layout 2 gives the node tree the full height on the left. To its right, the central
        /// column and the details dock form a top row above the bottom row. Only this builder
        /// assigns Ids to its docks.
        /// </summary>
        private IDockable CreateLayout2()
        {
            var nodeTreeWidth = elvezoOptions.Instance.MainOption.LeftPanelWidth;
            if (nodeTreeWidth > 1) nodeTreeWidth = 0.25;
            var detailsWidth = elvezoOptions.Instance.MainOption.RightPanelWidth;
            if (detailsWidth > 1) detailsWidth = 0.25;
            var qapWidth = elvezoOptions.Instance.MainOption.QAPPanelWidth;
            if (qapWidth > 1) qapWidth = 0.25;
            var waveformHeight = elvezoOptions.Instance.MainOption.BottomPanelHeight;
            if (waveformHeight > 1) waveformHeight = 0.30;

            //왼쪽 도크
            var leftDock = new ProportionalDock
            {
                Id = "LeftDock",
                Proportion = IsRealSizeRecall ? nodeTreeWidth : 0.25,
                Orientation = Orientation.Horizontal,
                MinWidth = 180,
                ActiveDockable = null,
                VisibleDockables = this.CreateList<IDockable>(NodeTreeDock)
            };

            leftDock.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == "Proportion")
                {
                    elvezoOptions.Instance.MainOption.LeftPanelWidth = leftDock.Proportion;
                }
            };
            ChildLeftDock = leftDock;

            //오른쪽 도크
            var rightDock = new ProportionalDock
            {
                Id = "RightDock",
                Proportion = IsRealSizeRecall ? detailsWidth : 0.25,
                MinWidth = 180,
                Orientation = Orientation.Horizontal,
                ActiveDockable = null,
                VisibleDockables = this.CreateList<IDockable>(DetailsDock)
            };

            rightDock.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == "Proportion")
                {
                    elvezoOptions.Instance.MainOption.RightPanelWidth = rightDock.Proportion;
                }
            };
            ChildRightDock = rightDock;

            //완성된 메인 도크
            var topDock = new ProportionalDock
            {
                Id = "TopDock",
                Orientation = Orientation.Horizontal,
                ActiveDockable = null,
                VisibleDockables = this.CreateList<IDockable>(
                    _MainDock,
                    new RealSizeDockSplitter(),
                    rightDock)
            };

            // The right dock is at index 2 of the top row [center, splitter, right], not in
            // MainDock.
            ParentRightDock = topDock;
            RightDockIndex = 2;

            //QAP 도크
            var bottomLeftDock = new ProportionalDock
            {
                Id = "BottomLeftDock",
                Proportion = IsRealSizeRecall ? qapWidth : 0.25,
                CanFloat = false,
                CanClose = false,
                CanPin = false,
                MinWidth = 180,
                MinHeight = 100,
                MaxHeight = 300,
                Orientation = Orientation.Horizontal,
                ActiveDockable = null,
                VisibleDockables = this.CreateList<IDockable>(QAPDock)
            };

            bottomLeftDock.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == "Proportion")
                {
                    elvezoOptions.Instance.MainOption.QAPPanelWidth = bottomLeftDock.Proportion;
                }
            };

            var bottomRightDock = new ProportionalDock
            {
                Id = "BottomRightDock",
                Orientation = Orientation.Horizontal,
                ActiveDockable = null,
                MinHeight = 100,
                MaxHeight = 300,
                VisibleDockables = this.CreateList<IDockable>(
                    WaveformDock
                )
            };
            ProportionalDock? bottomDock = null;
            if (MainWindowViewModel.Instance.Version == VersionControl.Full)
            {
                bottomDock = new ProportionalDock
                {
                    Id = "BottomDock",
                    Proportion = IsRealSizeRecall ? waveformHeight : 0.30,
                    Orientation = Orientation.Horizontal,
                    ActiveDockable = null,
                    MinHeight = 100,
                    MaxHeight = 300,
                    VisibleDockables = this.CreateList<IDockable>(
                        bottomLeftDock,
                        new RealSizeDockSplitter(),
                        bottomRightDock
                    )
                };
            }
            else
            {
                bottomDock = new ProportionalDock
                {
                    Id = "BottomDock",
                    Proportion = IsRealSizeRecall ? waveformHeight : 0.30,
                    Orientation = Orientation.Horizontal,
                    ActiveDockable = null,
                    MinHeight = 100,
                    MaxHeight = 300,
                    VisibleDockables = this.CreateList<IDockable>(
                        bottomRightDock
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

            var mainLayout = new ProportionalDock
            {
                Id = "MainLayout",
                Orientation = Orientation.Vertical,
                VisibleDockables = this.CreateList<IDockable>(
                    topDock,
                    new RealSizeDockSplitter(),
                    bottomDock
                )
            };

            // Here MainDock is the outermost dock, [left, splitter, everything else], and it is
            // what the method returns.
            MainDock = new ProportionalDock
            {
                Id = "MainDock",
                Orientation = Orientation.Horizontal,
                VisibleDockables = this.CreateList<IDockable>(
                    leftDock,
                    new RealSizeDockSplitter(),
                    mainLayout
                )
            };

            ParentLeftDock = MainDock;
            LeftDockIndex = 0;
            return MainDock;
        }

        /// <summary>
        /// Layout 3 gives both side docks the full height. The middle column stacks the central
        /// column above the bottom row.
        /// </summary>
        private IDockable CreateLayout3()
        {
            var nodeTreeWidth = elvezoOptions.Instance.MainOption.LeftPanelWidth;
            if (nodeTreeWidth > 1) nodeTreeWidth = 0.25;
            var detailsWidth = elvezoOptions.Instance.MainOption.RightPanelWidth;
            if (detailsWidth > 1) detailsWidth = 0.25;
            var qapWidth = elvezoOptions.Instance.MainOption.QAPPanelWidth;
            if (qapWidth > 1) qapWidth = 0.25;
            var waveformHeight = elvezoOptions.Instance.MainOption.BottomPanelHeight;
            if (waveformHeight > 1) waveformHeight = 0.30;

            //왼쪽 도크
            var leftDock = new ProportionalDock
            {
                Proportion = IsRealSizeRecall ? nodeTreeWidth : 0.25,
                Orientation = Orientation.Horizontal,
                ActiveDockable = null,
                MinWidth = 180,
                VisibleDockables = this.CreateList<IDockable>(NodeTreeDock),
            };

            leftDock.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == "Proportion")
                {
                    elvezoOptions.Instance.MainOption.LeftPanelWidth = leftDock.Proportion;
                }
            };
            ChildLeftDock = leftDock;

            //오른쪽 도크
            var rightDock = new ProportionalDock
            {
                Proportion = IsRealSizeRecall ? detailsWidth : 0.25,
                Orientation = Orientation.Horizontal,
                ActiveDockable = null,
                MinWidth = 180,
                VisibleDockables = this.CreateList<IDockable>(DetailsDock)
            };

            rightDock.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == "Proportion")
                {
                    elvezoOptions.Instance.MainOption.RightPanelWidth = rightDock.Proportion;
                }
            };
            ChildRightDock = rightDock;


            //QAP 도크
            var bottomLeftDock = new ProportionalDock
            {
                Proportion = IsRealSizeRecall ? qapWidth : 0.25,
                CanFloat = false,
                CanClose = false,
                CanPin = false,
                MinWidth = 180,
                MinHeight = 100,
                MaxHeight = 300,
                Orientation = Orientation.Horizontal,
                ActiveDockable = null,
                VisibleDockables = this.CreateList<IDockable>(QAPDock)
            };

            bottomLeftDock.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == "Proportion")
                {
                    elvezoOptions.Instance.MainOption.QAPPanelWidth = bottomLeftDock.Proportion;
                }
            };

            var bottomRightDock = new ProportionalDock
            {
                Orientation = Orientation.Horizontal,
                ActiveDockable = null,
                MinHeight = 100,
                MaxHeight = 300,
                VisibleDockables = this.CreateList<IDockable>(
                    WaveformDock
                )
            };
            ProportionalDock? bottomDock = null;
            if (MainWindowViewModel.Instance.Version == VersionControl.Full)
            {
                bottomDock = new ProportionalDock
                {
                    Proportion = IsRealSizeRecall ? waveformHeight : 0.30,
                    Orientation = Orientation.Horizontal,
                    ActiveDockable = null,
                    MinHeight = 100,
                    MaxHeight = 300,
                    VisibleDockables = this.CreateList<IDockable>(
                        bottomLeftDock,
                        new RealSizeDockSplitter(),
                        bottomRightDock
                    )
                };
            }
            else
            {
                bottomDock = new ProportionalDock
                {
                    Proportion = IsRealSizeRecall ? waveformHeight : 0.30,
                    Orientation = Orientation.Horizontal,
                    ActiveDockable = null,
                    MinHeight = 100,
                    MaxHeight = 300,
                    VisibleDockables = this.CreateList<IDockable>(
                        bottomRightDock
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

            var mainLayout = new ProportionalDock
            {
                Orientation = Orientation.Vertical,
                VisibleDockables = this.CreateList<IDockable>(
                    _MainDock,
                    new RealSizeDockSplitter(),
                    bottomDock
                )
            };

            // Same five-slot order as layout 1, so the right dock is also recorded at index 4.
            MainDock = new ProportionalDock
            {
                Orientation = Orientation.Horizontal,
                VisibleDockables = this.CreateList<IDockable>(
                    leftDock,
                    new RealSizeDockSplitter(),
                    mainLayout,
                    new RealSizeDockSplitter(),
                    rightDock
                )
            };

            ParentLeftDock = MainDock;
            LeftDockIndex = 0;
            ParentRightDock = MainDock;
            RightDockIndex = 4;
            return MainDock;
        }

        /// <summary>
        /// Layout 4 puts the node tree beside the central column and the bottom row below both. The
        /// details dock runs the full height along the outer right edge.
        /// </summary>
        private IDockable CreateLayout4()
        {
            var nodeTreeWidth = elvezoOptions.Instance.MainOption.LeftPanelWidth;
            if (nodeTreeWidth > 1) nodeTreeWidth = 0.25;
            var detailsWidth = elvezoOptions.Instance.MainOption.RightPanelWidth;
            if (detailsWidth > 1) detailsWidth = 0.25;
            var qapWidth = elvezoOptions.Instance.MainOption.QAPPanelWidth;
            if (qapWidth > 1) qapWidth = 0.25;
            var waveformHeight = elvezoOptions.Instance.MainOption.BottomPanelHeight;
            if (waveformHeight > 1) waveformHeight = 0.30;

            //왼쪽 도크
            var leftDock = new ProportionalDock
            {
                Proportion = IsRealSizeRecall ? nodeTreeWidth : 0.25,
                Orientation = Orientation.Horizontal,
                ActiveDockable = null,
                MinWidth = 180,
                VisibleDockables = this.CreateList<IDockable>(NodeTreeDock),
            };

            leftDock.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == "Proportion")
                {
                    elvezoOptions.Instance.MainOption.LeftPanelWidth = leftDock.Proportion;
                }
            };
            ChildLeftDock = leftDock;

            //오른쪽 도크
            var rightDock = new ProportionalDock
            {
                Proportion = IsRealSizeRecall ? detailsWidth : 0.25,
                Orientation = Orientation.Horizontal,
                ActiveDockable = null,
                MinWidth = 180,
                VisibleDockables = this.CreateList<IDockable>(DetailsDock)
            };

            rightDock.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == "Proportion")
                {
                    elvezoOptions.Instance.MainOption.RightPanelWidth = rightDock.Proportion;
                }
            };
            ChildRightDock = rightDock;

            
            //완성된 메인 도크
            MainDock = new ProportionalDock
            {
                Orientation = Orientation.Horizontal,
                ActiveDockable = null,
                VisibleDockables = this.CreateList<IDockable>(
                    leftDock,
                    new RealSizeDockSplitter(),
                    _MainDock
                    ) //Search Bar is included
            };

            ParentLeftDock = MainDock;
            LeftDockIndex = 0;

            //QAP 도크
            var bottomLeftDock = new ProportionalDock
            {
                Proportion = IsRealSizeRecall ? qapWidth : 0.25,
                CanClose = false,
                CanPin = false,
                MinWidth = 180,
                MinHeight = 100,
                MaxHeight = 300,
                Orientation = Orientation.Horizontal,
                ActiveDockable = null,
                VisibleDockables = this.CreateList<IDockable>(QAPDock)
            };

            bottomLeftDock.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == "Proportion")
                {
                    elvezoOptions.Instance.MainOption.QAPPanelWidth = bottomLeftDock.Proportion;
                }
            };

            var bottomRightDock = new ProportionalDock
            {
                Orientation = Orientation.Horizontal,
                ActiveDockable = null,
                MinHeight = 100,
                MaxHeight = 300,
                VisibleDockables = this.CreateList<IDockable>(
                    WaveformDock
                )
            };
            ProportionalDock? bottomDock = null;
            if (MainWindowViewModel.Instance.Version == VersionControl.Full)
            {
                bottomDock = new ProportionalDock
                {
                    Proportion = IsRealSizeRecall ? waveformHeight : 0.30,
                    Orientation = Orientation.Horizontal,
                    ActiveDockable = null,
                    MinHeight = 100,
                    MaxHeight = 300,
                    VisibleDockables = this.CreateList<IDockable>(
                        bottomLeftDock,
                        new RealSizeDockSplitter(),
                        bottomRightDock
                    )
                };
            }
            else
            {
                bottomDock = new ProportionalDock
                {
                    Proportion = IsRealSizeRecall ? waveformHeight : 0.30,
                    Orientation = Orientation.Horizontal,
                    ActiveDockable = null,
                    MinHeight = 100,
                    MaxHeight = 300,
                    VisibleDockables = this.CreateList<IDockable>(
                        bottomRightDock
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

            var mainLayout = new ProportionalDock
            {
                Orientation = Orientation.Vertical,
                VisibleDockables = this.CreateList<IDockable>(
                    MainDock,
                    new RealSizeDockSplitter(),
                    bottomDock
                )
            };

            var horzLayout = new ProportionalDock
            {
                Orientation = Orientation.Horizontal,
                VisibleDockables = this.CreateList<IDockable>(
                mainLayout,
                new RealSizeDockSplitter(),
                rightDock)
            };
            // The right dock is at index 2 of the outer row [mainLayout, splitter, right].
            ParentRightDock = horzLayout;
            RightDockIndex = 2;

            return horzLayout;
        }

        /// <summary>
        /// Every window the library creates for a floated dockable gets the same fixed title.
        /// </summary>
        public override IDockWindow? CreateWindowFrom(IDockable dockable)
        {
            var window = base.CreateWindowFrom(dockable);
            if (window is not null)
            {
                window.Title = "Dock Avalonia Demo";
            }
            return window;
        }

        /// <summary>
        /// Saves the current proportion so that a later InsertNodeTreeDock restores the width the
        /// user left it at. Nothing happens until a layout builder has set both left references.
        /// </summary>
        public void RemoveNodeTreeDock()
        {
            if(ChildLeftDock!= null && ParentLeftDock!= null)
            {
                LeftRealSize = ChildLeftDock.Proportion;
                RemoveDockable(ChildLeftDock, false);
            }
        }

        /// <summary>
        /// Puts the left dock back at its recorded index, with a new splitter right after it. For
        /// example, at index 0 this restores [left, splitter, ...].
        /// </summary>
        public void InsertNodeTreeDock()
        {
            if(ParentLeftDock!= null && ChildLeftDock != null)
            {
                ChildLeftDock.Proportion = LeftRealSize;
                InsertDockable(ParentLeftDock, ChildLeftDock, LeftDockIndex);
                InsertDockable(ParentLeftDock, new RealSizeDockSplitter(), LeftDockIndex + 1);
            }
        }

        /// <summary>
        /// Saves the right dock's proportion before removing it, so InsertDetailsDock can bring it
        /// back at the same size.
        /// </summary>
        public void RemoveDetailsDock()
        {
            if (ChildRightDock != null && ParentRightDock != null)
            {
                RightRealSize = ChildRightDock.Proportion;
                RemoveDockable(ChildRightDock, false);
            }
        }

        public void InsertDetailsDock()
        {
            // Reinserts only when DetailsDock has at least one tab and the right dock is not
            // already in its container. Repeated calls therefore add nothing.
            if (ParentRightDock != null && ChildRightDock != null && DetailsDock.VisibleDockables.Count > 0)
            {
                ChildRightDock.Proportion = RightRealSize;

                if
                (ParentRightDock.VisibleDockables.Where((x) => x == ChildRightDock).FirstOrDefault() == null
                )
                {
                    // The index is clamped to the current count so the insert stays in range. For
                    // example, with a recorded index of 4 and three items left in the container,
                    // the splitter goes to 3 and the dock to 4. The splitter comes before the dock
                    // because the right dock is the last child.
                    if(RightDockIndex > ParentRightDock.VisibleDockables.Count)
                    {
                        RightDockIndex = ParentRightDock.VisibleDockables.Count;
                    }
                    InsertDockable(ParentRightDock, new RealSizeDockSplitter(), RightDockIndex);
                    InsertDockable(ParentRightDock, ChildRightDock, RightDockIndex + 1);
                }
            }
        }

        /// <summary>
        /// The QAP tool dock is found again by Id in the current tree. Its owner is the dock
        /// holding the QAP column, and that dock's owner is the bottom row. The holder's index in
        /// the row and its proportion are recorded before the holder is removed. Each early return
        /// leaves the previously recorded values unchanged.
        /// </summary>
        public void RemoveQAPDock()
        {
            // Find QAPDock by Id instead of reference (avoids stale reference issues)
            var qapDockDockable = FindDockable(_rootDock, x => x.Id == "QAPDock");
            if (qapDockDockable?.Owner == null)
                return;

            ChildQAPDock = qapDockDockable.Owner as IDock;
            if (ChildQAPDock == null)
                return;
            ParentQAPDock = ChildQAPDock.Owner as IDock;

            if (ParentQAPDock?.VisibleDockables == null)
                return;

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

        public void InsertQAPDock()
        {
            // Acts only after RemoveQAPDock has recorded a container. The QAP holder goes back at
            // its old index, with a new splitter after it. The record is then cleared, so a second
            // call does nothing.
            if (ParentQAPDock != null)
            {
                ChildQAPDock!.Proportion = QAPRealSize;
                InsertDockable(ParentQAPDock, ChildQAPDock, QAPDockIndex);
                InsertDockable(ParentQAPDock, new RealSizeDockSplitter(), QAPDockIndex + 1);
                ChildQAPDock = null;
                ParentQAPDock = null;
                QAPDockIndex = -1;
            }
        }

        /// <summary>
        /// Supplies only the bare root with an empty Home dock. The panels arrive when ReloadLayout
        /// builds and inserts a layout.
        /// </summary>
        public override IRootDock CreateLayout()
        {
            return CreateBaseLayout();
        }

        public override void InitLayout(IDockable layout)
        {
            // The locators are assigned before base.InitLayout runs, so they are in place during
            // the base initialization. They map Home to the constructor's context and Root to
            // _rootDock, and they create a new HostWindow for each floating window.
            ContextLocator = new Dictionary<string, Func<object?>>
                {
                    ["Home"] = () => _context
                };
            DockableLocator = new Dictionary<string, Func<IDockable?>>
                {
                    ["Root"] = () => _rootDock
                };
            HostWindowLocator = new Dictionary<string, Func<IHostWindow?>>
                {
                    [nameof(IDockWindow)] = () => new HostWindow()
                };
            base.InitLayout(layout);
        }

        /// <summary>
        /// Adds the requested panel to DetailsDock if it is not there yet, then activates it.
        /// ExtraDebug is handled differently and toggles instead. The tab count is compared before
        /// and after: going from 0 to some tabs reinserts the right sidebar, and going from some
        /// tabs to 0 removes it. For example, an empty DetailsDock asked for Rename goes from 0 to
        /// 1 and calls InsertDetailsDock.
        /// </summary>
        public void ShowHidePanelForDetails(DetailsPanelType type)
        {
            // DetailsDock is null before the first CreateDocks call. The method then returns
            // without showing anything.
            if (DetailsDock is null) return;

            var prevCnt = DetailsDock.VisibleDockables.Count;
            switch (type)
            {
                case DetailsPanelType.Details:
                    if (!DetailsDock.VisibleDockables.Contains(_Details))
                    {
                        AddDockable(DetailsDock, _Details);
                    }
                    DetailsDock.ActiveDockable = _Details;
                    break;
                case DetailsPanelType.Rename:
                    if (!DetailsDock.VisibleDockables.Contains(_Rename))
                    {
                        AddDockable(DetailsDock, _Rename);
                    }
                    DetailsDock.ActiveDockable = _Rename;
                    break;
                case DetailsPanelType.Process:
                    if (!DetailsDock.VisibleDockables.Contains(_Process))
                    {
                        AddDockable(DetailsDock, _Process);
                    }
                    DetailsDock.ActiveDockable = _Process;
                    break;
                case DetailsPanelType.Marker:
                    if (!DetailsDock.VisibleDockables.Contains(_Marker))
                    {
                        AddDockable(DetailsDock, _Marker);
                    }
                    DetailsDock.ActiveDockable = _Marker;
                    break;
                case DetailsPanelType.Generate:
                    if (!DetailsDock.VisibleDockables.Contains(_Generator))
                    {
                        AddDockable(DetailsDock, _Generator);
                    }
                    DetailsDock.ActiveDockable = _Generator;
                    break;
                case DetailsPanelType.MeterPanel:
                    if(!DetailsDock.VisibleDockables.Contains(_MeterPanel))
                    {
                        AddDockable(DetailsDock, _MeterPanel);
                    }
                    DetailsDock.ActiveDockable = _MeterPanel;
                    break;
                case DetailsPanelType.Metadata:
                    if (!DetailsDock.VisibleDockables.Contains(_Meta))
                    {
                        AddDockable(DetailsDock, _Meta);
                    }
                    DetailsDock.ActiveDockable = _Meta;
                    break;
                case DetailsPanelType.BurnIn:
                    if (!DetailsDock.VisibleDockables.Contains(_BurnIn))
                    {
                        AddDockable(DetailsDock, _BurnIn);
                    }
                    DetailsDock.ActiveDockable = _BurnIn;
                    break;
                case DetailsPanelType.TextFile:
                    if (!DetailsDock.VisibleDockables.Contains(_TextFile))
                    {
                        AddDockable(DetailsDock, _TextFile);
                    }
                    DetailsDock.ActiveDockable = _TextFile;
                    break;
                case DetailsPanelType.Upload:
                    if (!DetailsDock.VisibleDockables.Contains(_Upload))
                    {
                        AddDockable(DetailsDock, _Upload);
                    }
                    DetailsDock.ActiveDockable = _Upload;
                    break;
                // The first request adds and activates the extra log and enables deep logging with
                // its listener. A second request removes the tab and disables logging. This is the
                // only case here that can lower the tab count, so it is how the sidebar gets
                // hidden when the log was the last tab.
                case DetailsPanelType.ExtraDebug:
                    if (!DetailsDock.VisibleDockables.Contains(_ExtraLog))
                    {
                        AddDockable(DetailsDock, _ExtraLog);
                        DetailsDock.ActiveDockable = _ExtraLog;
                        Utils.IsDebugLog = true;
                        DebugExtension.InitDebugListener();
                        Utils.LogWrite(LogEventType.Warning, "===== Deep Debug Logging Enabled =====");
                    }
                    else
                    {
                        RemoveDockable(_ExtraLog, false);
                        Utils.LogWrite(LogEventType.Warning, "===== Deep Debug Logging Disabled =====");
                        Utils.IsDebugLog = false;
                    }
                    break;
            }

            if(prevCnt > 0 && DetailsDock.VisibleDockables.Count == 0)
            {
                OnHideShowRightSidebar(false);
            }
            else if(prevCnt == 0 && DetailsDock.VisibleDockables.Count > 0)
            {
                OnHideShowRightSidebar(true);
            }
        }

        /// <summary>
        /// Maps the visibility flag onto removing or reinserting the right dock, which keeps or
        /// restores its last proportion.
        /// </summary>
        private void OnHideShowRightSidebar(bool isVisible)
        {
            if (!isVisible)
            {
                RemoveDetailsDock();
                return;
            }
            InsertDetailsDock();
        }

        /// <summary>
        /// After the base handling, the current document dock is asked to create a document named
        /// after the parameter's string form. Before CreateDocks has run, that second step is
        /// skipped.
        /// </summary>
        public override void AddDockable2(object param)
        {
            base.AddDockable2(param);
            _ResultListDocumentDock?.CreateDocument.Execute(param.ToString()!);
        }
    }
}
