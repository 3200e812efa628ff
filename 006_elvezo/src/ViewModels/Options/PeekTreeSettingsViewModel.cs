/*
 * Backs the peek tree settings page. Each section toggle is loaded from
 * PeekTreeSettingsModel.Instance when the object is built, and every later set is written both to
 * that shared settings model and to PeekTreeViewModel.Instance, so the live tree follows the page.
 * The max-count indices go only to the settings model. A separate set of visibility flags, all
 * starting true, decides which toggles the page shows, and UpdateVisible only ever sets them to
 * true. Any raised property change marks the object dirty.
 */
using ReactiveUI;
using elvezo.Models.PeekTree;
using elvezo.Model.Enum;
using elvezo.ViewModels.Tools;

namespace elvezo.ViewModels.Options;

public class PeekTreeSettingsViewModel : ReactiveObject
{
    /// <summary>
    /// Points at the most recently constructed instance; null until the constructor first runs, and
    /// replaced by each later construction.
    /// </summary>
    public static PeekTreeSettingsViewModel? Instance;
    /// <summary>
    /// Set to true by the PropertyChanged handler for any raised property, including the visibility
    /// flags; nothing in this class sets it back to false.
    /// </summary>
    public bool IsDirty = false;

    #region Properties

    /// <summary>
    /// Every toggle below follows the same pattern: RaiseAndSetIfChanged notifies only on a real
    /// change, but both mirrors are written on every set, so assigning the current value still
    /// pushes it to the settings model and the tree view model.
    /// </summary>
    public bool IsCollection
    {
        get => _IsCollection;
        set
        {
            this.RaiseAndSetIfChanged(ref _IsCollection, value);
            PeekTreeSettingsModel.Instance.IsCollection = value;
            PeekTreeViewModel.Instance.IsCollection = value;
        }
    }

    public bool IsGroups
    {
        get => _IsGroups;
        set
        {
            this.RaiseAndSetIfChanged(ref _IsGroups, value);
            PeekTreeSettingsModel.Instance.IsGroups = value;
            PeekTreeViewModel.Instance.IsGroups = value;
        }
    }
    public bool IsImports
    {
        get => _IsImports;
        set
        {
            this.RaiseAndSetIfChanged(ref _IsImports, value);
            PeekTreeSettingsModel.Instance.IsImports = value;
            PeekTreeViewModel.Instance.IsImports = value;
        }
    }
    public bool IsCategories
    {
        get => _IsCategories;
        set
        {
            this.RaiseAndSetIfChanged(ref _IsCategories, value);
            PeekTreeSettingsModel.Instance.IsCategories = value;
            PeekTreeViewModel.Instance.IsCategories = value;
        }
    }
    public bool IsCloudPacks
    {
        get => _IsCloudPacks;
        set
        {
            this.RaiseAndSetIfChanged(ref _IsCloudPacks, value);
            PeekTreeSettingsModel.Instance.IsCloudPacks = value;
            PeekTreeViewModel.Instance.IsCloudPacks = value;
        }
    }
    public bool IsFavorites
    {
        get => _IsFavorites;
        set
        {
            this.RaiseAndSetIfChanged(ref _IsFavorites, value);
            PeekTreeSettingsModel.Instance.IsFavorites = value;
            PeekTreeViewModel.Instance.IsFavorites = value;
        }
    }
    public bool IsRecents
    {
        get => _IsRecents;
        set
        {
            this.RaiseAndSetIfChanged(ref _IsRecents, value);
            PeekTreeSettingsModel.Instance.IsRecents = value;
            PeekTreeViewModel.Instance.IsRecents = value;
        }
    }
    public bool IsPaths
    {
        get => _IsPaths;
        set
        {
            this.RaiseAndSetIfChanged(ref _IsPaths, value);
            PeekTreeSettingsModel.Instance.IsPaths = value;
            PeekTreeViewModel.Instance.IsPaths = value;
        }
    }
    public bool IsHistory
    {
        get => _IsHistory;
        set
        {
            this.RaiseAndSetIfChanged(ref _IsHistory, value);
            PeekTreeSettingsModel.Instance.IsHistory = value;
            PeekTreeViewModel.Instance.IsHistory = value;
        }
    }
    public bool IsXfers
    {
        get => _IsXfers;
        set
        {
            this.RaiseAndSetIfChanged(ref _IsXfers, value);
            PeekTreeSettingsModel.Instance.IsXfers = value;
            PeekTreeViewModel.Instance.IsXfers = value;
        }
    }
    public bool IsWwise
    {
        get => _IsWwise;
        set
        {
            this.RaiseAndSetIfChanged(ref _IsWwise, value);
            PeekTreeSettingsModel.Instance.IsWwise = value;
            PeekTreeViewModel.Instance.IsWwise = value;
        }
    }
    public bool IsModules
    {
        get => _IsModules;
        set
        {
            this.RaiseAndSetIfChanged(ref _IsModules, value);
            PeekTreeSettingsModel.Instance.IsModules = value;
            PeekTreeViewModel.Instance.IsModules = value;
        }
    }



    /// <summary>
    /// The count indices follow the same pattern but are mirrored only into the settings model, not
    /// into the tree view model, and no range check happens here.
    /// </summary>
    public int RecentsMaxCountIdx
    {
        get => _RecentsMaxCountIdx;
        set
        {
            this.RaiseAndSetIfChanged(ref _RecentsMaxCountIdx, value);
            PeekTreeSettingsModel.Instance.RecentsMaxCountIdx = value;
        }
    }
    public int PathsMaxCountIdx
    {
        get => _PathsMaxCountIdx;
        set
        {
            this.RaiseAndSetIfChanged(ref _PathsMaxCountIdx, value);
            PeekTreeSettingsModel.Instance.PathsMaxCountIdx = value;
        }
    }
    public int HistoryMaxCountIdx
    {
        get => _HistoryMaxCountIdx;
        set
        {
            this.RaiseAndSetIfChanged(ref _HistoryMaxCountIdx, value);
            PeekTreeSettingsModel.Instance.HistoryMaxCountIdx = value;
        }
    }
    public int XfersMaxCountIdx
    {
        get => _XfersMaxCountIdx;
        set
        {
            this.RaiseAndSetIfChanged(ref _XfersMaxCountIdx, value);
            PeekTreeSettingsModel.Instance.XfersMaxCountIdx = value;
        }
    }
    public int WwiseMaxCountIdx
    {
        get => _WwiseMaxCountIdx;
        set
        {
            this.RaiseAndSetIfChanged(ref _WwiseMaxCountIdx, value);
            PeekTreeSettingsModel.Instance.WwiseMaxCountIdx = value;
        }
    }

    /// <summary>
    /// Field initializers run before the constructor body, so these copies are read from the
    /// settings model at construction without raising PropertyChanged and without marking the
    /// object dirty; changes made to the settings model elsewhere afterwards are not seen here.
    /// </summary>
    bool _IsCollection = PeekTreeSettingsModel.Instance.IsCollection;
    bool _IsGroups = PeekTreeSettingsModel.Instance.IsGroups;
    bool _IsImports = PeekTreeSettingsModel.Instance.IsImports;
    bool _IsCategories = PeekTreeSettingsModel.Instance.IsCategories;
    bool _IsCloudPacks = PeekTreeSettingsModel.Instance.IsCloudPacks;
    bool _IsFavorites = PeekTreeSettingsModel.Instance.IsFavorites;
    bool _IsRecents = PeekTreeSettingsModel.Instance.IsRecents;
    bool _IsPaths = PeekTreeSettingsModel.Instance.IsPaths;
    bool _IsHistory = PeekTreeSettingsModel.Instance.IsHistory;
    bool _IsXfers = PeekTreeSettingsModel.Instance.IsXfers;
    bool _IsWwise = PeekTreeSettingsModel.Instance.IsWwise;
    bool _IsModules = PeekTreeSettingsModel.Instance.IsModules;

    /// <summary>
    /// The index fields are captured the same way, as plain int copies that do not follow the
    /// settings model after construction.
    /// </summary>
    int _RecentsMaxCountIdx = PeekTreeSettingsModel.Instance.RecentsMaxCountIdx;
    int _PathsMaxCountIdx = PeekTreeSettingsModel.Instance.PathsMaxCountIdx;
    int _HistoryMaxCountIdx = PeekTreeSettingsModel.Instance.HistoryMaxCountIdx;
    int _XfersMaxCountIdx = PeekTreeSettingsModel.Instance.XfersMaxCountIdx;
    int _WwiseMaxCountIdx = PeekTreeSettingsModel.Instance.WwiseMaxCountIdx;
    #endregion

    /// <summary>
    /// Order matters: Instance is published and the dirty handler attached before UpdateVisible
    /// runs, so any visibility flag that UpdateVisible actually changes would mark the new object
    /// dirty.
    /// </summary>
    public PeekTreeSettingsViewModel()
    {
        Instance = this;
        PropertyChanged += PeekTreeSettingsViewModel_PropertyChanged;

        // Every flag starts true and UpdateVisible only writes true, so RaiseAndSetIfChanged
        // raises nothing here and IsDirty stays false right after construction.
        UpdateVisible();
    }

    /// <summary>
    /// Ignores the sender and the property name, so a change to any property counts as an edit.
    /// </summary>
    private void PeekTreeSettingsViewModel_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        IsDirty = true;
    }

    #region Visible

    /// <summary>
    /// The visibility flags have no model mirror; they serve only the page and never reach the
    /// settings model or the tree view model.
    /// </summary>
    bool _IsVisibleCollections = true;
    public bool IsVisibleCollections
    {
        get => _IsVisibleCollections;
        set
        {
            this.RaiseAndSetIfChanged(ref _IsVisibleCollections, value);
        }
    }

    bool _IsVisibleGroups = true;
    public bool IsVisibleGroups
    {
        get => _IsVisibleGroups;
        set
        {
            this.RaiseAndSetIfChanged(ref _IsVisibleGroups, value);
        }
    }
    bool _IsVisibleImports = true;
    public bool IsVisibleImports
    {
        get => _IsVisibleImports;
        set
        {
            this.RaiseAndSetIfChanged(ref _IsVisibleImports, value);
        }
    }
    bool _IsVisibleCategories = true;
    public bool IsVisibleCategories
    {
        get => _IsVisibleCategories;
        set
        {
            this.RaiseAndSetIfChanged(ref _IsVisibleCategories, value);
        }
    }

    /// <summary>
    /// IsVisibleBrowser has no matching section toggle in this class; the same holds for
    /// IsVisibleRecentSearch below.
    /// </summary>
    bool _IsVisibleBrowser = true;
    public bool IsVisibleBrowser
    {
        get => _IsVisibleBrowser;
        set
        {
            this.RaiseAndSetIfChanged(ref _IsVisibleBrowser, value);
        }
    }

    bool _IsVisibleCloudPacks = true;
    public bool IsVisibleCloudPacks
    {
        get => _IsVisibleCloudPacks;
        set
        {
            this.RaiseAndSetIfChanged(ref _IsVisibleCloudPacks, value);
        }
    }
    bool _IsVisibleFavorites = true;
    public bool IsVisibleFavorites
    {
        get => _IsVisibleFavorites;
        set
        {
            this.RaiseAndSetIfChanged(ref _IsVisibleFavorites, value);
        }
    }
    bool _IsVisibleRecentSearch = true;
    public bool IsVisibleRecentSearch
    {
        get => _IsVisibleRecentSearch;
        set
        {
            this.RaiseAndSetIfChanged(ref _IsVisibleRecentSearch, value);
        }
    }
    bool _IsVisiblePaths = true;
    public bool IsVisiblePaths
    {
        get => _IsVisiblePaths;
        set
        {
            this.RaiseAndSetIfChanged(ref _IsVisiblePaths, value);
        }
    }
    bool _IsVisibleHistory = true;
    public bool IsVisibleHistory
    {
        get => _IsVisibleHistory;
        set
        {
            this.RaiseAndSetIfChanged(ref _IsVisibleHistory, value);
        }
    }
    bool _IsVisibleXfers = true;
    public bool IsVisibleXfers
    {
        get => _IsVisibleXfers;
        set
        {
            this.RaiseAndSetIfChanged(ref _IsVisibleXfers, value);
        }
    }
    bool _IsVisibleWwise = true;
    public bool IsVisibleWwise
    {
        get => _IsVisibleWwise;
        set
        {
            this.RaiseAndSetIfChanged(ref _IsVisibleWwise, value);
        }
    }
    bool _IsVisibleModules = true;
    public bool IsVisibleModules
    {
        get => _IsVisibleModules;
        set
        {
            this.RaiseAndSetIfChanged(ref _IsVisibleModules, value);
        }
    }

    /// <summary>
    /// Reapplies visibility from the main window's Version. If the main window view model does not
    /// exist yet, it returns without touching anything. Otherwise any version outside the four
    /// listed gets all thirteen flags set to true, and the four listed versions keep whatever
    /// values the flags already hold.
    /// </summary>
    public void UpdateVisible()
    {
        if (MainWindowViewModel.Instance == null) return;


        // Example: for Version Developer the first inequality is false, so the whole condition is
        // false and the block is skipped.
        if (MainWindowViewModel.Instance.Version != VersionControl.Developer &&
            MainWindowViewModel.Instance.Version != VersionControl.Drawing &&
            MainWindowViewModel.Instance.Version != VersionControl.LookN &&
            MainWindowViewModel.Instance.Version != VersionControl.Legacy)
        {
            // These assignments go through the properties, so a flag that was false raises
            // PropertyChanged and sets IsDirty, while one that is already true stays silent.
            IsVisibleBrowser = true;
            IsVisibleCategories = true;
            IsVisibleCloudPacks = true;
            IsVisibleFavorites = true;
            IsVisibleGroups = true;
            IsVisibleHistory = true;
            IsVisibleImports = true;
            IsVisibleModules = true;
            IsVisiblePaths = true;
            IsVisibleRecentSearch = true;
            IsVisibleWwise = true;
            IsVisibleXfers = true;
            IsVisibleCollections = true;
        }



    }

    #endregion
}
