/*
 * Builds a two-level tree of categories and subcategories from a tab-separated file, shows it in a
 * hierarchical grid and turns clicks into category searches. The constructor starts
 * ReadCategories, which streams rows in batches, groups them by category in UCSDictionary and,
 * once the file is read, publishes the roots to Items on the main thread. Grid selection feeds
 * SelectedItem, whose setter runs the search for the clicked node and then clears itself.
 * SearchWord filters Items against a saved copy of the full list. Three toggles write straight
 * into the shared metadata options and send their values to the metadata option view model;
 * UpdateUCSOptions stops those updates from being sent back.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Controls.Models.TreeDataGrid;
using Avalonia.Controls.Selection;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.Model.Interface;
using elvezo.Model.Menu;
using elvezo.Models;
using elvezo.Models.Options;
using elvezo.Models.NodeTree;
using elvezo.Services;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Options;
using elvezo.ViewModels.Tools;
using Dock.Model.Mvvm.Controls;
using ReactiveUI;

namespace elvezo.ViewModels.NodeTree;

public class UCSTreeViewModel : Tool
{
    /// <summary>
    /// Set by the constructor, so it holds the most recently built instance.
    /// </summary>
    private static UCSTreeViewModel? _Instance;

    public static UCSTreeViewModel? Instance
    {
        get { return _Instance; }
        set { _Instance = value; }
    }
    
    public ObservableCollection<BHMenuItemBase> OptionMenuItems { get; set; }
    private ObservableCollection<IChildItemBase> _Items = new ObservableCollection<IChildItemBase>();
    public ObservableCollection<IChildItemBase> Items
    {
        get => _Items;
        set => SetProperty(ref _Items, value);
    }
    
    /// <summary>
    /// Read once at construction, so MainWindowViewModel.Instance must already exist when this view
    /// model is built.
    /// </summary>
    private VersionControl _Version = MainWindowViewModel.Instance.Version;
    public VersionControl Version
    {
        get => _Version;
        set => SetProperty(ref _Version, value);
    }

    public void UpdateVersion(VersionControl version)
    {
        Version = version;
        // At APP level or below, both file-writing toggles are switched off; their getters also
        // report false at that level, whatever the stored option says.
        if (version <= VersionControl.APP)
        {
            IsAddCatIdToFileName = false;
            IsBurnIntoMetadata = false;
        }
    }
    public HierarchicalTreeDataGridSource<IChildItemBase> NodeTreeData { get; }

    private IChildItemBase? _SelectedItem;
    public IChildItemBase? SelectedItem
    {
        get => _SelectedItem;
        // The setter dispatches on the clicked node, then sets itself back to null so the same row
        // can be clicked again. The nested null assignment re-enters this setter and stops at the
        // null check.
        set
        {
            SetProperty(ref _SelectedItem, value);
            if (value == null) return;
            // A Ctrl or Cmd click adds the node to the search block instead of searching.
            if (Utils.IsCtrlOrCMDKeyDown())
            {
                value.PutIntoSearchBlock();

                // Live updating blocks
                if (SearchBarViewModel.Instance.IsLiveUpdateBlocks)
                {
                    // Waits 300 ms on the task pool, then runs the search on the main thread,
                    // where UI state can be changed.
                    Scheduler.Schedule(RxApp.TaskpoolScheduler, async () =>
                    {
                        await Task.Delay(300);
                        Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                        {
                            ResultsViewModel.Instance.DoSearch(false);
                        });
                    });
                }
                SelectedItem = null;
            }
            else if (value is UCSRoot root)
            {
                OnClickingUSCRoot(root);
                SelectedItem = null;
            }
            else if (value is UCSItem item)
            {
                OnClickingUCSItem(item);
                SelectedItem = null;
            }
        }
    }

    /// <summary>
    /// Builds quoted, comma-separated lists from every entry in LangData. Two entries with
    /// categories A and B give "\"A\", \"B\"". IsPSESearch is true only while the search is
    /// awaited.
    /// </summary>
    private async void OnClickingUCSItem(UCSItem item)
    {
        if (item == null) return;
        UCSDataModel model = item.Tag as UCSDataModel;
        var catNames = model.LangData.Select(x => $"\"{x.Category}\"").ToList();
        var catString = string.Join(", ", catNames);
        var subCatNames = model.LangData.Select(x => $"\"{x.SubCategory}\"").ToList();
        var subCatString = string.Join(", ", subCatNames);

        ResultsViewModel.Instance.PSENextSearchItem = NodeTreeViewModel.Instance.PSELibrary;
        ResultsViewModel.Instance.IsPSESearch = true;
        await ResultsViewModel.Instance.DoSearchWithExtraField(PeekItemType.Friano,
            "category", catString,
            "subcategory", subCatString);
        ResultsViewModel.Instance.IsPSESearch = false;
    }

    /// <summary>
    /// Like OnClickingUCSItem, but filters on the category list only, so every subcategory under
    /// the root matches.
    /// </summary>
    private async void OnClickingUSCRoot(UCSRoot root)
    {
        if (root == null) return;
        UCSDataModel model = root.Tag as UCSDataModel;
        var catNames = model.LangData.Select(x => $"\"{x.Category}\"").ToList();
        var catString = string.Join(", ", catNames);

        ResultsViewModel.Instance.PSENextSearchItem = NodeTreeViewModel.Instance.PSELibrary;
        ResultsViewModel.Instance.IsPSESearch = true;
        await ResultsViewModel.Instance.DoSearchWithExtraField(PeekItemType.Friano,
            "category", catString);
        ResultsViewModel.Instance.IsPSESearch = false;
    }

    /// <summary>
    /// Reads and writes the shared option field. At APP level or below, the getter always returns
    /// false.
    /// </summary>
    public bool IsAddCatIdToFileName
    {
        get
        {
            if (Version <= VersionControl.APP) return false;
            return elvezoOptions.Instance.MetadataUCSOption.IsAddCatIDToFilename;
        }
        set
        {
            // SetProperty writes through the ref into the options object, so the value is stored
            // there directly.
            SetProperty(ref elvezoOptions.Instance.MetadataUCSOption.IsAddCatIDToFilename, value);
            // Outside UpdateUCSOptions, sends all three current values to the metadata option view
            // model; during that call the send is suppressed so the two view models do not update
            // each other in a loop.
            if (!_isNotChanging)
                MetadataOptionViewModel.Instance?.UpdateUCSOptions(value, IsBurnIntoMetadata, IsStrictCategorySearch);
        }
    }

    public bool IsBurnIntoMetadata
    {
        get
        {
            if (Version <= VersionControl.APP) return false;
            return elvezoOptions.Instance.MetadataUCSOption.IsBurnIntoMetadataAlso;
        }
        set
        {
            SetProperty(ref elvezoOptions.Instance.MetadataUCSOption.IsBurnIntoMetadataAlso, value);
            if (!_isNotChanging)
                MetadataOptionViewModel.Instance?.UpdateUCSOptions(IsAddCatIdToFileName, value, IsStrictCategorySearch);
        }
    }

    /// <summary>
    /// Unlike the other two toggles, this one is not limited by Version.
    /// </summary>
    public bool IsStrictCategorySearch
    {
        get => elvezoOptions.Instance.MetadataUCSOption.IsStrictUCSSearch;
        set
        {
            SetProperty(ref elvezoOptions.Instance.MetadataUCSOption.IsStrictUCSSearch, value);
            if (!_isNotChanging)
                MetadataOptionViewModel.Instance?.UpdateUCSOptions(IsAddCatIdToFileName, IsBurnIntoMetadata, value);
        }
    }

    private string _SearchWord = "";
    public string SearchWord
    {
        get => _SearchWord;
        set
        {
            SetProperty(ref _SearchWord, value);
            // Every change runs the filter right away; an empty string restores the full tree.
            if (value != null)
                Search(value);
        }
    }

    /// <summary>
    /// True only while UpdateUCSOptions runs.
    /// </summary>
    private bool _isNotChanging = false;
    
    /// <summary>
    /// Takes values sent from the metadata options side. Each property is set to the opposite value
    /// first, then to the requested one, so it passes through a different value and raises a change
    /// even when the final value equals the current one.
    /// </summary>
    public void UpdateUCSOptions(bool isAdd, bool isBurn, bool isStrict)
    {
        _isNotChanging = true;
        IsAddCatIdToFileName = !isAdd;
        IsAddCatIdToFileName = isAdd;
        IsBurnIntoMetadata = !isBurn;
        IsBurnIntoMetadata = isBurn;
        IsStrictCategorySearch = !isStrict;
        IsStrictCategorySearch = isStrict;
        _isNotChanging = false;
    }
    
    public ICommand DisplayUCSRecordsCommand { get; set; }
    public ICommand DisplayNonUCSRecordsCommand { get; set; }
    public ICommand ExpandAllCommand { get; }

    private MyTemplateColumn<IChildItemBase> _myTemplateColumn;
    
    /// <summary>
    /// The tree has one star-width template column wrapped in an expander column. Children come
    /// from Children, a row can expand only when it has children, and expansion is bound to
    /// IsExpanded. ReadCategories is async void, so the constructor returns before loading
    /// finishes.
    /// </summary>
    public UCSTreeViewModel()
    {
        _myTemplateColumn = new MyTemplateColumn<IChildItemBase>("Name", "", options: new TemplateColumnOptions<IChildItemBase>() {IsTextSearchEnabled = false}, width: new GridLength(1, GridUnitType.Star));
        HierarchicalTreeDataGridSource<IChildItemBase> source = new HierarchicalTreeDataGridSource<IChildItemBase>(_Items);
        source.Columns.Add(new HierarchicalExpanderColumn<IChildItemBase>(
            _myTemplateColumn, x => x.Children, x => x.Children.Count > 0, x => x.IsExpanded));

        NodeTreeData = source;
        NodeTreeData.RowSelection.SingleSelect = true;
        NodeTreeData.RowSelection.SelectionChanged += RowSelection_SelectionChanged;


        DisplayUCSRecordsCommand = ReactiveCommand.Create(OnDisplayUCSRecords);
        DisplayNonUCSRecordsCommand = ReactiveCommand.Create(OnDisplayNonUCSRecords);
        ExpandAllCommand = ReactiveCommand.Create<string>(OnExpandAll);
        Instance = this;
        ReadCategories();
    }
    
    /// <summary>
    /// The argument "1" expands all roots; any other value collapses them. Only UCSRoot nodes are
    /// affected. The last loop also sets each root's IsExpanded flag to match, which the snapshot
    /// handler in ReadCategories saves.
    /// </summary>
    private void OnExpandAll(string arg)
    {
        bool isExpand = arg == "1";
        if (isExpand)
        {
            foreach (IChildItemBase item in _Items)
            {
                if (item is UCSRoot root)
                {
                    root.Expand();
                }
            }
        }
        else
        {
            foreach (IChildItemBase item in _Items)
            {
                if (item is UCSRoot root)
                {
                    root.Collapse();
                }
            }
        }

        foreach (IChildItemBase item in _Items)
        {
            if (item is UCSRoot root)
            {
                root.IsExpanded = isExpand;
            }
        }
    }

    /// <summary>
    /// Every category ID read from the file.
    /// </summary>
    public HashSet<string> CatIDSet = new HashSet<string>();
    /// <summary>
    /// Category name to root node; the first row of each category creates its root.
    /// </summary>
    public Dictionary<string,UCSRoot> UCSDictionary = new Dictionary<string, UCSRoot>();
    /// <summary>
    /// Category ID to the first data row read with that ID.
    /// </summary>
    public Dictionary<string, UCSDataModel> UCSCatIdDic = new Dictionary<string, UCSDataModel>();
    /// <summary>
    /// SelectedItem is cleared, then set to each selected row so its setter can handle the click.
    /// When the setter has handled the row and cleared itself, the grid selection is also cleared
    /// on the main thread so the row does not stay highlighted.
    /// </summary>
    private void RowSelection_SelectionChanged(object? sender, TreeSelectionModelSelectionChangedEventArgs<IChildItemBase> e)
    {
        SelectedItem = null;
        foreach (IChildItemBase child in e.DeselectedItems)
        {
            Utils.DeepLogWrite($"Deselected '{child?.Title}'");
        }

        foreach (IChildItemBase child in e.SelectedItems)
        {
            SelectedItem = child;
            Utils.DeepLogWrite($"Selected '{child?.Title}'");
        }
        if (SelectedItem == null && e.SelectedItems.Count > 0)
            Scheduler.Schedule(RxApp.MainThreadScheduler, () => NodeTreeData.RowSelection.Clear());
    }

    /// <summary>
    /// Passes false for UCS records and true in OnDisplayNonUCSRecords.
    /// </summary>
    private void OnDisplayUCSRecords()
    {
        ResultsViewModel.Instance.DisplayUCSRecords(false);
    }
    
    private void OnDisplayNonUCSRecords()
    {
        ResultsViewModel.Instance.DisplayUCSRecords(true);
    }
    
    /// <summary>
    /// Copy of the full root list, taken at the first non-empty search and kept for later searches
    /// and the restore.
    /// </summary>
    private ObservableCollection<IChildItemBase>? _backupChildren;

    /// <summary>
    /// Matching is a case-insensitive substring test. A root whose title matches is added whole.
    /// Otherwise it is cloned empty and given clones of its matching children only. Example with
    /// "door": root "DOORS" is kept with all children; root "WOOD" with child "Door Creak" appears
    /// with that one child. Results always come from the backup, never from the last filtered list.
    /// </summary>
    private void Search(string search)
    {
        if (search.Length==0)
        {
            if (_backupChildren == null) return;
            Items.Clear();
            foreach (IChildItemBase item in _backupChildren)
            {
                Items.Add(item);
            }
            return;
        }
        if (_backupChildren==null)
        {
            _backupChildren = new ObservableCollection<IChildItemBase>(Items.ToArray());
        }
        Items.Clear();
        foreach (IChildItemBase item in _backupChildren)
        {
            UCSRoot? root = null;
            if (item.Title.ToLower().Contains(search.ToLower()))
            {
                root = ((UCSRoot)item).Clone();
                Items.Add(root);
            }

            foreach (IChildItemBase child in item.Children)
            {
                // A root that matched itself was cloned with all its children above.
                if (!item.Title.ToLower().Contains(search.ToLower()) && child.Title.ToLower().Contains(search.ToLower()))
                {
                    if (root==null)
                    {
                        root = ((UCSRoot)item).Clone();
                        root.Children.Clear();
                        Items.Add(root);
                    }
                    root.Children.Add(((UCSItem)child).Clone());
                }
            }

            // Expands each added root that has children so the matches are visible.
            if (root!=null && root.Children.Count>0)
            {
                root.Expand();
            }
        }
    }
    
    /// <summary>
    /// The language setting is split at its last underscore: "ab_cd" passes "cd" as the language.
    /// With no underscore the language is empty.
    /// </summary>
    public async void ReadCategories()
    {
        string baseLang = (elvezoOptions.Instance.MetadataUCSOption.UCSLang);
        string lang = "";
        int index = baseLang.LastIndexOf("_");
        if (index!=-1)
        {
            lang = baseLang.Substring(index + 1);
            baseLang = baseLang.Substring(0, index);
        }
        string baseName = "UCS v8.2.tsv";
        string path = baseName;
        // The file is looked for in the working directory first. On macOS the executable's
        // directory is tried next, then AppContext.BaseDirectory; on other systems only the base
        // directory. If none has the file, the failure is logged and loading stops.
        if (!File.Exists(path))
        {
            if (OperatingSystem.IsMacOS())
            {
                // Get executable path for checking
                var executableDir = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule?.FileName);
                path = Path.Combine(executableDir, baseName);

                if (!File.Exists(path))
                {
                    // Check Resources folder path
                    path = Path.Combine(AppContext.BaseDirectory, baseName);
                }
            }
            else
            {
                path = Path.Combine(AppContext.BaseDirectory, baseName);
            }
            if (!File.Exists(path))
            {
                Utils.DeepLogWrite($"Unable to find UCS file at: {path}");
                return;
            }
        }

        Utils.DeepLogWrite($"Loading UCS file from: {path}");
        // Publish makes the stream connectable, so the subscription below is attached before
        // Connect starts reading rows.
        IConnectableObservable<UCSDataModel> logObv = UCSProvider.CreateData(path, lang, "\t").Publish();
        // Rows arrive in batches of up to 20, or whatever has come in after 500 ms.
        logObv.Buffer(TimeSpan.FromMilliseconds(500), 20).Subscribe(items =>
        {
            foreach (UCSDataModel item in items)
            {
                UCSRoot rootValue;
                UCSItem children = new UCSItem()
                {
                    Id = item.CatID,
                    Title = item.SubCategory,
                    ToolTip = $"Explanation: \r\n{item.Explanations}\r\n\r\nSynonyms: \r\n{item.Synonyms}",
                    Tag = item,
                    Version = MainWindowViewModel.Instance.Version,
                    FontSize = elvezoOptions.Instance.NodeTreeOption.NodeTreeFontSize
                };
                if (!CatIDSet.Contains(item.CatID)) CatIDSet.Add(item.CatID);

                // The first row of a category creates its root, so the root's tooltip and Tag come
                // from that row.
                if (!UCSDictionary.TryGetValue(item.Category, out rootValue))
                {
                    if (elvezoOptions.Instance.UCSTreeSnapshotOption.Snapshots == null)
                    {
                        elvezoOptions.Instance.UCSTreeSnapshotOption.Snapshots = new List<SnapshotOption>();
                    }
                    rootValue = new UCSRoot()
                    {
                        Id = Guid.NewGuid().ToString(),
                        Title = item.Category,
                        ToolTip = $"Explanation: \r\n{item.Explanations}\r\n\r\nSynonyms: \r\n{item.Synonyms}",
                        Children = new ObservableCollection<IChildItemBase>(),
                        Version = MainWindowViewModel.Instance.Version,
                        FontSize = elvezoOptions.Instance.NodeTreeOption.NodeTreeFontSize,
                        Tag = item
                    };
                    // A saved snapshot with the same category name restores the root's expansion.
                    // A new category gets a snapshot marked expanded, but the root keeps its
                    // default IsExpanded for now.
                    var snapshot = elvezoOptions.Instance.UCSTreeSnapshotOption.Snapshots.Where(x => x.Name == rootValue.Title).FirstOrDefault();
                    if (snapshot == null)
                    {
                        elvezoOptions.Instance.UCSTreeSnapshotOption.Snapshots.Add(new SnapshotOption() { Name = rootValue.Title, IsExpanded = true});
                    }
                    else
                    {
                        rootValue.IsExpanded = snapshot.IsExpanded;
                    }

                    // Copies later expand or collapse changes back into the snapshot with this
                    // root's title.
                    rootValue.PropertyChanged += (ss, ee) =>
                    {
                        IChildItemBase ss2 = ss as IChildItemBase;
                        if (ee.PropertyName == "IsExpanded")
                        {
                            var snapshot = elvezoOptions.Instance.UCSTreeSnapshotOption.Snapshots.Where(x => x.Name == rootValue.Title).FirstOrDefault();
                            if (snapshot != null)
                            {
                                snapshot.IsExpanded = ss2.IsExpanded;
                            }
                        }
                    };

                    UCSDictionary.Add(item.Category, rootValue);
                }

                // Each row becomes a child of its root, even when its CatID was already seen;
                // UCSCatIdDic keeps only the first row for that ID.
                children.Owner = rootValue;
                rootValue.Children.Add(children);
                if (!UCSCatIdDic.ContainsKey(item.CatID))
                    UCSCatIdDic.Add(item.CatID, item);
            }
        }, err =>
        {
            // A read failure is only logged; roots built before the error stay in UCSDictionary
            // but are never added to Items.
            Utils.DeepLogWrite($"Unable to load UCS file from: {path} - {err}");
        }, () =>
        {
            // Runs on the main thread because Items is bound to the grid. The same collection
            // becomes the UCS node's children in the main node tree. The language lookup uses the
            // full UCSLang setting, not the part after the underscore.
            if (UCSDictionary.Count > 0)
            {
                Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                {
                    string baseLang;
                    foreach (string key in UCSDictionary.Keys)
                    {
                        _Items.Add(UCSDictionary[key]);
                    }
                    NodeTreeViewModel.Instance.UCS.Children = _Items;
                    baseLang = (elvezoOptions.Instance.MetadataUCSOption.UCSLang);
                    if (GeneralDataService.LangDics.ContainsKey(baseLang))
                    {
                        var lang = GeneralDataService.LangDics[baseLang];
                        foreach (IChildItemBase ucsRoot in UCSTreeViewModel.Instance.Items)
                        {
                            ((UCSRoot)ucsRoot).ChangeLang(lang);
                        }
                    }
                });
            }
        });
        // Connect runs on the task pool so the file is not read on the calling thread.
        await Task.Run(logObv.Connect);
    }
}
