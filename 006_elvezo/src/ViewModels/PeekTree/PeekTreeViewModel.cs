/*
 * Builds the peek panel's twelve section roots, hands the one named by a section button to the
 * shared tree view model for display, and fills the Imports and Groups sections from the database
 * provider. Version must be known before the sections are made, because NewSection copies it into
 * each root, and imports and group items copy it too when they are built. Panel creation and
 * floating are passed on to NodeTreeViewModel. The section visibility flags are not stored here;
 * they read and write PeekTreeSettingsModel.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Media;
using Dock.Model.Mvvm.Controls;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.Model.Interface;
using elvezo.Models;
using elvezo.Models.PeekTree;
using ReactiveUI;
using PeekTreeDataGridViewModel = elvezo.ViewModels.PeekTree.PeekTreeDataGridViewModel;
using FavoriteSearchRoot = elvezo.Models.PeekTree.FavoriteSearchRoot;

namespace elvezo.ViewModels.Tools;

/// <summary>
/// The peek panel: a second, smaller library tree beside the main one. Its section buttons show
/// one section (more with Ctrl/Cmd) in its tree, and its nodes are put into the search bar as
/// blocks. Which buttons show is kept in PeekTreeSettingsModel.
/// </summary>
public class PeekTreeViewModel : Tool
{
    /// <summary>
    /// Set by the constructor, so it refers to the panel made last.
    /// </summary>
    public static PeekTreeViewModel Instance;

    public PeekTreeDataGridViewModel CommonTreeViewModel { get; }

    public CollectionModel Collections { get; }
    public ImportRoot Imports { get; }
    public GroupRoot Groups { get; }
    public CloudPackRoot CloudPacks { get; }
    public UCSModel UCS { get; }
    public FavoriteSearchRoot FavoriteSearches { get; }
    public RecentSearchRoot RecentSearches { get; }
    public HistoryRoot History { get; }
    public PathRoot Paths { get; }
    public XferRoot Xfers { get; }
    public WwiseRoot Wwise { get; }
    public ModuleRoot Modules { get; }

    /// <summary>
    /// The section panels opened from the section buttons, which are the main tree's.
    /// </summary>
    public Dictionary<string, Tool> NodeTrees => NodeTreeViewModel.Instance?.NodeTrees ?? new Dictionary<string, Tool>();

    public ICommand ItemButtonClick { get; }
    public ICommand NewPanelCommand { get; }
    public ICommand FloatPanelCommand { get; }

    /// <summary>
    /// The setter only raises the change. Sections and items keep the Version they were given when
    /// they were made.
    /// </summary>
    private VersionControl _Version;
    public VersionControl Version
    {
        get => _Version;
        set => SetProperty(ref _Version, value);
    }

    /// <summary>
    /// When PeekTreeSettingsModel.Instance is null, each access gets a new default model.
    /// </summary>
    private static PeekTreeSettingsModel Settings => PeekTreeSettingsModel.Instance ?? new PeekTreeSettingsModel();

    /// <summary>
    /// Each flag reads and writes the settings model directly and raises its own change
    /// notification, because no backing field holds the value here.
    /// </summary>
    public bool IsCollection { get => Settings.IsCollection; set { Settings.IsCollection = value; OnPropertyChanged(); } }
    public bool IsGroups { get => Settings.IsGroups; set { Settings.IsGroups = value; OnPropertyChanged(); } }
    public bool IsImports { get => Settings.IsImports; set { Settings.IsImports = value; OnPropertyChanged(); } }
    public bool IsCategories { get => Settings.IsCategories; set { Settings.IsCategories = value; OnPropertyChanged(); } }
    public bool IsCloudPacks { get => Settings.IsCloudPacks; set { Settings.IsCloudPacks = value; OnPropertyChanged(); } }
    public bool IsFavorites { get => Settings.IsFavorites; set { Settings.IsFavorites = value; OnPropertyChanged(); } }
    public bool IsRecents { get => Settings.IsRecents; set { Settings.IsRecents = value; OnPropertyChanged(); } }
    public bool IsPaths { get => Settings.IsPaths; set { Settings.IsPaths = value; OnPropertyChanged(); } }
    public bool IsHistory { get => Settings.IsHistory; set { Settings.IsHistory = value; OnPropertyChanged(); } }
    public bool IsXfers { get => Settings.IsXfers; set { Settings.IsXfers = value; OnPropertyChanged(); } }
    public bool IsWwise { get => Settings.IsWwise; set { Settings.IsWwise = value; OnPropertyChanged(); } }
    public bool IsModules { get => Settings.IsModules; set { Settings.IsModules = value; OnPropertyChanged(); } }

    public PeekTreeViewModel()
    {
        Instance = this;
        // Set before the NewSection calls below, which copy it. It falls back to None while the
        // main window view model does not exist yet.
        Version = MainWindowViewModel.Instance?.Version ?? VersionControl.None;

        Collections = NewSection(new CollectionModel(), "Collections");
        Imports = NewSection(new ImportRoot(), "Imports");
        Groups = NewSection(new GroupRoot(), "Groups");
        CloudPacks = NewSection(new CloudPackRoot(), "CloudPacks");
        UCS = NewSection(new UCSModel(), "UCS");
        FavoriteSearches = NewSection(new FavoriteSearchRoot(), "FavoriteSearches");
        RecentSearches = NewSection(new RecentSearchRoot(), "RecentSearches");
        History = NewSection(new HistoryRoot(), "History");
        Paths = NewSection(new PathRoot(), "Paths");
        Xfers = NewSection(new XferRoot(), "Xfers");
        Wwise = NewSection(new WwiseRoot(), "Wwise");
        Modules = NewSection(new ModuleRoot(), "Modules");

        CommonTreeViewModel = new PeekTreeDataGridViewModel();

        // The argument is a section id, the same string NewSection gave the root.
        ItemButtonClick = ReactiveCommand.Create<string>(OnItemButtonClick);
        // New and floating panels are the main tree's; the peek panel hands these on to it.
        NewPanelCommand = ReactiveCommand.Create<string>(arg => NodeTreeViewModel.Instance?.NewPanelCommand?.Execute(arg));
        FloatPanelCommand = ReactiveCommand.Create<string>(arg => NodeTreeViewModel.Instance?.FloatPanelCommand?.Execute(arg));

        // Both are async void: the constructor returns before they finish, and the two sections
        // fill in later.
        ReadImports();
        ReadGroups();
    }

    /// <summary>
    /// The id doubles as the title and as the section button argument matched in OnItemButtonClick,
    /// so a new section needs the same string in both places.
    /// </summary>
    private T NewSection<T>(T root, string id) where T : ParentItemBase
    {
        root.Id = id;
        root.Title = id;
        root.Children = new ObservableCollection<IChildItemBase>();
        root.Version = Version;
        return root;
    }

    private void OnItemButtonClick(string arg)
    {
        // An unknown id gives null, which Show ignores, so the tree stays as it is.
        IChildItemBase section = arg switch
        {
            "Collections" => Collections,
            "Imports" => Imports,
            "Groups" => Groups,
            "CloudPacks" => CloudPacks,
            "UCS" => UCS,
            "FavoriteSearches" => FavoriteSearches,
            "RecentSearches" => RecentSearches,
            "History" => History,
            "Paths" => Paths,
            "Xfers" => Xfers,
            "Wwise" => Wwise,
            "Modules" => Modules,
            _ => null
        };
        CommonTreeViewModel.Show(section);
    }

    /// <summary>
    /// The imports of the database, by name.
    /// </summary>
    public async void ReadImports()
    {
        // Cleared before the provider check, so a missing provider leaves the section empty rather
        // than stale.
        Imports.Children.Clear();
        var provider = ((App)Avalonia.Application.Current)?.GetDBProvider();
        if (provider == null)
            return;
        // An ordinal sort puts uppercase before lowercase, so "Zed" comes before "apple".
        var imports = (await provider.OnGetImportAllAsync()).OrderBy(x => x.ImportName, StringComparer.Ordinal).ToList();
        foreach (var import in imports)
        {
            Imports.Children.Add(NewImportItem(import));
        }
    }

    /// <summary>
    /// The groups of the database, by name, each in its colour (0 to 15 pick the palette).
    /// </summary>
    public async void ReadGroups()
    {
        Groups.Children.Clear();
        var provider = ((App)Avalonia.Application.Current)?.GetDBProvider();
        if (provider == null)
            return;
        var groups = (await provider.OnGetGroupAllAsync()).OrderBy(x => x.GroupName, StringComparer.Ordinal).ToList();
        foreach (var group in groups)
        {
            // A value from 0 to 15 indexes DefaultGroupColor. Any other value is cast to uint and
            // used as the colour itself. For example, 3 takes palette entry 3.
            bool isDefaultColor = group.Color.Value >= 0 && group.Color.Value <= 15;
            Color color = isDefaultColor
                ? Color.FromUInt32(GeneralDataService.DefaultGroupColor[group.Color.Value])
                : Color.FromUInt32((uint)group.Color.Value);
            // The item is shown unless isDimmed equals 1. The item id is the group id as text.
            var item = new GroupItem(group, color)
            {
                Id = group.idGroup.ToString(),
                Title = group.GroupName,
                IsShowHide = group.isDimmed != 1,
                IsStayingOnSelect = false,
                Version = Version,
            };
            // Only palette colours go through OnChangeColor; colours stored directly are used as
            // they are.
            if (isDefaultColor)
            {
                item.OnChangeColor();
            }
            Groups.Children.Add(item);
        }
    }

    private ImportItem NewImportItem(elvezo.Database.Domain.Entities.Import import)
    {
        var item = new ImportItem()
        {
            Id = import.idImport.ToString(),
            Title = import.ImportName,
            Model = import,
            FolderPath = import.FolderPath,
            IsShowHide = import.isDimmed != 1,
            IsStayingOnSelect = false,
            Version = Version,
        };
        // Called after the properties above are set, so the tooltip is built from them.
        item.UpdateToolTip();
        return item;
    }

    /// <summary>
    /// Adds the import with this id, or refreshes it when it is listed already.
    /// </summary>
    public async void AddImport(string id)
    {
        var provider = ((App)Avalonia.Application.Current)?.GetDBProvider();
        // Returns without a change when there is no provider or when the id does not parse as a
        // long.
        if (provider == null || !long.TryParse(id, out long idImport))
            return;
        // Loads every import and picks the one with this id. If the database has none with that
        // id, nothing changes.
        var import = (await provider.OnGetImportAllAsync()).FirstOrDefault(x => x.idImport == idImport);
        if (import == null)
            return;
        // Matches on the item's Id text, which NewImportItem sets from idImport.
        var exist = Imports.Children.FirstOrDefault(x => x.Id == id);
        if (exist != null)
        {
            // Replacing in place keeps the item's position in the list. A new import is appended
            // at the end instead of being sorted by name.
            Imports.Children[Imports.Children.IndexOf(exist)] = NewImportItem(import);
        }
        else
        {
            Imports.Children.Add(NewImportItem(import));
            // The section is expanded only when an import is added, not when one is refreshed.
            Imports.Expand();
        }
    }

    public void RemoveImport(ImportItem item)
    {
        Imports.Children.Remove(item);
    }

    /// <summary>
    /// Whether the database holds no sounds is shown by the results.
    /// </summary>
    public async void CheckIsEmptyDB()
    {
        // Any failure, including one from the provider lookup, is swallowed and leaves
        // IsEmptyDatabase as it was.
        try
        {
            var provider = ((App)Avalonia.Application.Current).GetDBProvider();
            var resultsVm = elvezo.ViewModels.Documents.ResultsViewModel.Instance;
            if (provider != null && resultsVm != null)
                resultsVm.IsEmptyDatabase = await provider.IsDBEmpty();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// The cloud pack with this SKU among the panel's cloud packs, or null.
    /// </summary>
    public CloudPackItem GetCPItemFromSKU(string sku)
    {
        // Children that are not CloudPackItem are skipped, and the first match is returned.
        return CloudPacks.Children.OfType<CloudPackItem>().FirstOrDefault(x => x.SKU == sku);
    }

    /// <summary>
    /// The cloud pack catalogue, which the main tree loads.
    /// </summary>
    public List<CloudPackModel> GetAllCloudPackList()
    {
        // Returns an empty list when the main tree view model does not exist.
        return NodeTreeViewModel.Instance?.GetAllCloudPackList() ?? new List<CloudPackModel>();
    }
}
