/*
 * Backs an options page whose check boxes and count boxes edit the navigation tree's sections.
 * Starting values are read from elvezoOptions.Instance.NodeTreeOption when the object is built,
 * and no setter runs at that point. Each later flag change goes at once to
 * NodeTreeSettingsModel.Instance and NodeTreeViewModel.Instance. Each count change goes to the
 * options object and to the matching tree list. Every raised PropertyChanged sets IsDirty, and
 * UpdateVisible chooses which sections are offered from the version that
 * MainWindowViewModel.Instance reports.
 */
using elvezo.Models;
using elvezo.Models.NodeTree;
using elvezo.ViewModels.Tools;
using ReactiveUI;
using System;

namespace elvezo.ViewModels.Options
{
    /// <summary>
    /// Options-page view model for the navigation tree. Each section flag is pushed to both the
    /// stored settings model and the live tree view model, and the per-section counts to the tree's
    /// options and its lists.
    /// </summary>
    public class NodeTreeSettingsViewModel : ReactiveUI.ReactiveObject
    {
        /// <summary>
        /// Set by the constructor to the most recently built instance. It stays null until one is
        /// built, and nothing in this class resets it.
        /// </summary>
        public static NodeTreeSettingsViewModel Instance = null;

        /// <summary>
        /// Becomes true on the first raised PropertyChanged, and nothing in this class sets it back
        /// to false. Construction alone leaves it false, because UpdateVisible only writes values
        /// the visibility fields already hold.
        /// </summary>
        public bool IsDirty = false;

        /// <summary>
        /// Every flag property here works the same way. RaiseAndSetIfChanged stores and notifies
        /// only when the value differs, but the two pushes that follow run on every set, even with
        /// an unchanged value. Both NodeTreeSettingsModel.Instance and NodeTreeViewModel.Instance
        /// must be non-null before a setter runs, or the write throws NullReferenceException.
        /// </summary>
        public bool IsCollection
        {
            get => _IsCollection;
            set
            {
                // Notifying first also sets IsDirty through the handler attached in the
                // constructor, whenever the value actually changed.
                this.RaiseAndSetIfChanged(ref _IsCollection, value);

                NodeTreeSettingsModel.Instance.IsCollection = value;
                NodeTreeViewModel.Instance.IsCollection = value;
            }
        }

        public bool IsGroups
        {
            get => _IsGroups;
            set
            {
                this.RaiseAndSetIfChanged(ref _IsGroups, value);

                NodeTreeSettingsModel.Instance.IsGroups = value;
                NodeTreeViewModel.Instance.IsGroups = value;
            }
        }

        public bool IsImports
        {
            get => _IsImports;
            set
            {
                this.RaiseAndSetIfChanged(ref _IsImports, value);

                NodeTreeSettingsModel.Instance.IsImports = value;
                NodeTreeViewModel.Instance.IsImports = value;
            }
        }

        public bool IsCategories
        {
            get => _IsCategories;
            set
            {
                this.RaiseAndSetIfChanged(ref _IsCategories, value);

                NodeTreeSettingsModel.Instance.IsCategories = value;
                NodeTreeViewModel.Instance.IsCategories = value;
            }
        }

        public bool IsCloudPacks
        {
            get => _IsCloudPacks;
            set
            {
                this.RaiseAndSetIfChanged(ref _IsCloudPacks, value);

                NodeTreeSettingsModel.Instance.IsCloudPacks = value;
                NodeTreeViewModel.Instance.IsCloudPacks = value;
            }
        }

        public bool IsFavorites
        {
            get => _IsFavorites;
            set
            {
                this.RaiseAndSetIfChanged(ref _IsFavorites, value);

                NodeTreeSettingsModel.Instance.IsFavorites = value;
                NodeTreeViewModel.Instance.IsFavorites = value;
            }
        }

        public bool IsRecents
        {
            get => _IsRecents;
            set
            {
                this.RaiseAndSetIfChanged(ref _IsRecents, value);

                NodeTreeSettingsModel.Instance.IsRecents = value;
                NodeTreeViewModel.Instance.IsRecents = value;
            }
        }

        public bool IsPaths
        {
            get => _IsPaths;
            set
            {
                this.RaiseAndSetIfChanged(ref _IsPaths, value);

                NodeTreeSettingsModel.Instance.IsPaths = value;
                NodeTreeViewModel.Instance.IsPaths = value;
            }
        }

        public bool IsHistory
        {
            get => _IsHistory;
            set
            {
                this.RaiseAndSetIfChanged(ref _IsHistory, value);

                NodeTreeSettingsModel.Instance.IsHistory = value;
                NodeTreeViewModel.Instance.IsHistory = value;
            }
        }

        public bool IsXfers
        {
            get => _IsXfers;
            set
            {
                this.RaiseAndSetIfChanged(ref _IsXfers, value);

                NodeTreeSettingsModel.Instance.IsXfers = value;
                NodeTreeViewModel.Instance.IsXfers = value;
            }
        }

        public bool IsWwise
        {
            get => _IsWwise;
            set
            {
                this.RaiseAndSetIfChanged(ref _IsWwise, value);

                NodeTreeSettingsModel.Instance.IsWwise = value;
                NodeTreeViewModel.Instance.IsWwise = value;
            }
        }

        /// <summary>
        /// Follows the same pattern as the other flags; its visibility counterpart,
        /// IsVisibleModules, is handled separately at the end of the class.
        /// </summary>
        public bool IsModules
        {
            get => _IsModules;
            set
            {
                this.RaiseAndSetIfChanged(ref _IsModules, value);

                NodeTreeSettingsModel.Instance.IsModules = value;
                NodeTreeViewModel.Instance.IsModules = value;
            }
        }

        /// <summary>
        /// The counts of the page's "Set Maximum Shown" boxes, in their order.
        /// </summary>
        private static readonly string[] MaxCounts = { "10", "20", "30", "40", "50", "100" };

        /// <summary>
        /// This holds the box's index; its count is stored as the tree's option (the one the
        /// tree's own Max. Shown menu sets) and the tree's list is cut to it.
        /// </summary>
        public int RecentsMaxCountIdx
        {
            get => _RecentsMaxCountIdx;
            set
            {
                // The index is stored and announced before the range check, so a -1 selection
                // still updates the page and marks it dirty when it differs from the old index.
                this.RaiseAndSetIfChanged(ref _RecentsMaxCountIdx, value);

                // -1 means no box is chosen, for example when the stored count text was not among
                // MaxCounts at load; nothing is pushed then. Indexes above 5 fall outside
                // MaxCounts and make the lookup throw IndexOutOfRangeException.
                if (value < 0) return;
                // The option keeps the count as text, so index 5 stores "100".
                elvezoOptions.Instance.NodeTreeOption.MaxShownRSearches = MaxCounts[value];
                // The same text is parsed back to an int for the list, so index 5 calls
                // ResetMaxShownItems(100). There is no null check here, unlike Xfers and Wwise, so
                // RecentSearches must already exist.
                NodeTreeViewModel.Instance.RecentSearches.ResetMaxShownItems(int.Parse(MaxCounts[value]));
            }
        }

        public int PathsMaxCountIdx
        {
            get => _PathsMaxCountIdx;
            set
            {
                this.RaiseAndSetIfChanged(ref _PathsMaxCountIdx, value);

                if (value < 0) return;
                elvezoOptions.Instance.NodeTreeOption.MaxShownPaths = MaxCounts[value];
                // Paths also needs a non-null list; index 0 passes 10.
                NodeTreeViewModel.Instance.Paths.ResetMaxShownItems(int.Parse(MaxCounts[value]));
            }
        }

        public int HistoryMaxCountIdx
        {
            get => _HistoryMaxCountIdx;
            set
            {
                this.RaiseAndSetIfChanged(ref _HistoryMaxCountIdx, value);

                if (value < 0) return;
                elvezoOptions.Instance.NodeTreeOption.MaxShownPlayHistory = MaxCounts[value];
                // Same steps for play history: index 2 stores "30" and passes 30 to History.
                NodeTreeViewModel.Instance.History.ResetMaxShownItems(int.Parse(MaxCounts[value]));
            }
        }

        public int XfersMaxCountIdx
        {
            get => _XfersMaxCountIdx;
            set
            {
                this.RaiseAndSetIfChanged(ref _XfersMaxCountIdx, value);

                if (value < 0) return;
                elvezoOptions.Instance.NodeTreeOption.MaxShownXfers = MaxCounts[value];
                // The null-conditional call skips the list when Xfers is null, but the option text
                // has already been stored on the line above.
                NodeTreeViewModel.Instance.Xfers?.ResetMaxShownItems(int.Parse(MaxCounts[value]));
            }
        }

        public int WwiseMaxCountIdx
        {
            get => _WwiseMaxCountIdx;
            set
            {
                this.RaiseAndSetIfChanged(ref _WwiseMaxCountIdx, value);

                if (value < 0) return;
                elvezoOptions.Instance.NodeTreeOption.MaxShownWwise = MaxCounts[value];
                // As with Xfers, a missing Wwise list is skipped only after the option text is
                // stored.
                NodeTreeViewModel.Instance.Wwise?.ResetMaxShownItems(int.Parse(MaxCounts[value]));
            }
        }


        #region Private Members

        /// <summary>
        /// These backing fields are read when the object is constructed, before the constructor
        /// body runs: the node flags from the stored tree options (what the tree shows and
        /// NodeTree.settings holds), the count indexes from the same options' counts.
        /// </summary>
        private bool _IsCollection = elvezoOptions.Instance.NodeTreeOption.IsCollection;
        /// <summary>
        /// These initializers dereference elvezoOptions.Instance.NodeTreeOption, so that object
        /// must exist before construction; otherwise creating the view model throws
        /// NullReferenceException.
        /// </summary>
        private bool _IsGroups = elvezoOptions.Instance.NodeTreeOption.IsGroups;
        private bool _IsImports = elvezoOptions.Instance.NodeTreeOption.IsImports;
        /// <summary>
        /// The names differ for this section: the options property read here is IsUCSCategories,
        /// while the IsCategories setter writes IsCategories on the model and the tree.
        /// </summary>
        private bool _IsCategories = elvezoOptions.Instance.NodeTreeOption.IsUCSCategories;
        private bool _IsCloudPacks = elvezoOptions.Instance.NodeTreeOption.IsCloudPacks;
        private bool _IsFavorites = elvezoOptions.Instance.NodeTreeOption.IsFavorites;
        private bool _IsRecents = elvezoOptions.Instance.NodeTreeOption.IsRecents;
        private bool _IsPaths = elvezoOptions.Instance.NodeTreeOption.IsPaths;
        private bool _IsHistory = elvezoOptions.Instance.NodeTreeOption.IsHistory;
        private bool _IsXfers = elvezoOptions.Instance.NodeTreeOption.IsXfers;
        private bool _IsWwise = elvezoOptions.Instance.NodeTreeOption.IsWwise;
        private bool _IsModules = elvezoOptions.Instance.NodeTreeOption.IsModules;

        /// <summary>
        /// Array.IndexOf matches strings exactly, so a stored "100" gives 5. A value not in
        /// MaxCounts, such as "25" or null, gives -1, which the setters treat as no choice. Because
        /// a field initializer bypasses the setter, nothing is pushed to the tree here.
        /// </summary>
        private int _RecentsMaxCountIdx = Array.IndexOf(MaxCounts, elvezoOptions.Instance.NodeTreeOption.MaxShownRSearches);
        private int _PathsMaxCountIdx = Array.IndexOf(MaxCounts, elvezoOptions.Instance.NodeTreeOption.MaxShownPaths);
        private int _HistoryMaxCountIdx = Array.IndexOf(MaxCounts, elvezoOptions.Instance.NodeTreeOption.MaxShownPlayHistory);
        private int _XfersMaxCountIdx = Array.IndexOf(MaxCounts, elvezoOptions.Instance.NodeTreeOption.MaxShownXfers);
        private int _WwiseMaxCountIdx = Array.IndexOf(MaxCounts, elvezoOptions.Instance.NodeTreeOption.MaxShownWwise);

        #endregion



        /// <summary>
        /// Publishes itself, hooks the dirty tracker, then refreshes visibility. By this point the
        /// backing fields are already loaded from the options.
        /// </summary>
        public NodeTreeSettingsViewModel()
        {
            Instance = this;

            // The handler is attached before UpdateVisible, so any visibility value that actually
            // changes there would mark the page dirty.
            this.PropertyChanged += NodeTreeSettingsViewModel_PropertyChanged;
            UpdateVisible();
        }

        /// <summary>
        /// The handler ignores which property changed, so a visibility flag counts the same as a
        /// user setting.
        /// </summary>
        void NodeTreeSettingsViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            IsDirty = true;
        }


        /// <summary>
        /// All sections start visible. IsVisibleModules is declared apart below and starts false,
        /// the bool default.
        /// </summary>
        private bool _IsVisibleCollections = true;
        private bool _IsVisibleGroups = true;
        private bool _IsVisibleImports = true;
        private bool _IsVisibleCategories = true;
        private bool _IsVisibleBrowser = true;
        private bool _IsVisibleCloudPacks = true;
        private bool _IsVisibleFavorites = true;
        private bool _IsVisibleRecentSearch = true;
        private bool _IsVisiblePaths = true;
        private bool _IsVisibleHistory = true;
        private bool _IsVisibleXfers = true;
        private bool _IsVisibleWwise = true;

        public bool IsVisibleCollections { get => _IsVisibleCollections; set => this.RaiseAndSetIfChanged(ref _IsVisibleCollections, value); }
        public bool IsVisibleGroups { get => _IsVisibleGroups; set => this.RaiseAndSetIfChanged(ref _IsVisibleGroups, value); }
        public bool IsVisibleImports { get => _IsVisibleImports; set => this.RaiseAndSetIfChanged(ref _IsVisibleImports, value); }
        public bool IsVisibleCategories { get => _IsVisibleCategories; set => this.RaiseAndSetIfChanged(ref _IsVisibleCategories, value); }
        public bool IsVisibleBrowser { get => _IsVisibleBrowser; set => this.RaiseAndSetIfChanged(ref _IsVisibleBrowser, value); }
        public bool IsVisibleCloudPacks { get => _IsVisibleCloudPacks; set => this.RaiseAndSetIfChanged(ref _IsVisibleCloudPacks, value); }
        public bool IsVisibleFavorites { get => _IsVisibleFavorites; set => this.RaiseAndSetIfChanged(ref _IsVisibleFavorites, value); }
        public bool IsVisibleRecentSearch { get => _IsVisibleRecentSearch; set => this.RaiseAndSetIfChanged(ref _IsVisibleRecentSearch, value); }
        public bool IsVisiblePaths { get => _IsVisiblePaths; set => this.RaiseAndSetIfChanged(ref _IsVisiblePaths, value); }
        public bool IsVisibleHistory { get => _IsVisibleHistory; set => this.RaiseAndSetIfChanged(ref _IsVisibleHistory, value); }
        public bool IsVisibleXfers { get => _IsVisibleXfers; set => this.RaiseAndSetIfChanged(ref _IsVisibleXfers, value); }
        public bool IsVisibleWwise { get => _IsVisibleWwise; set => this.RaiseAndSetIfChanged(ref _IsVisibleWwise, value); }


        private bool _IsVisibleModules;

        public bool IsVisibleModules { get => _IsVisibleModules; set => this.RaiseAndSetIfChanged(ref _IsVisibleModules, value); }

        /// <summary>
        /// Public so it can run again after construction. If the main window view model is missing
        /// when the constructor calls it, the early return leaves every visibility at its initial
        /// value.
        /// </summary>
        public void UpdateVisible()
        {

            if (MainWindowViewModel.Instance == null) return;

            // Only versions other than the four named here get the explicit settings below. For
            // Base, RC2X, Nul and Overlord the method changes nothing, so the fields keep whatever
            // values they already had.
            if (MainWindowViewModel.Instance.Version != Model.Enum.VersionControl.Base
                && MainWindowViewModel.Instance.Version != Model.Enum.VersionControl.RC2X
                && MainWindowViewModel.Instance.Version != Model.Enum.VersionControl.Nul
                && MainWindowViewModel.Instance.Version != Model.Enum.VersionControl.Overlord)
            {
                IsVisibleBrowser = true;
                IsVisibleCategories = true;
                IsVisibleCloudPacks = true;
                IsVisibleFavorites = true;
                IsVisibleGroups = true;
                IsVisibleHistory = true;
                IsVisibleImports = true;
                // Modules is the one section hidden in this branch. Since false is also its
                // starting value, this assignment raises no change at construction.
                IsVisibleModules = false;
                IsVisiblePaths = true;
                IsVisibleRecentSearch = true;
                IsVisibleWwise = true;
                IsVisibleXfers = true;
                IsVisibleCollections = true;
            }
        }

    }
}
