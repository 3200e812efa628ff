/*
 * Builds and drives the UCS category tree. ReadCategories finds the TSV file and streams records
 * from UCSProvider in buffered batches, building one UCSRoot per category with UCSItem children;
 * only on completion does it publish the roots into Items on the UI thread. Clicking a row goes
 * through the selection handler and SelectedItem: it runs a results search for that category or
 * subcategory, or with Ctrl/Cmd adds it to the search block, and then clears the selection.
 * SearchWord filters the tree against a backup of the loaded roots, while three UCS option
 * properties read and write elvezoOptions directly and mirror changes to MetadataOptionViewModel,
 * guarded against echo.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Controls.Models.TreeDataGrid;
using Avalonia.Controls.Selection;
using Avalonia.Platform;
using elvezo.Helper;
using elvezo.Models.NodeTree;
using elvezo.Model;
using elvezo.Model.Interface;
using ReactiveUI;
using elvezo.Model.Menu;
using elvezo.Models;
using System.Diagnostics;
using elvezo.Models.Options;
using System.Reactive.Linq;
using elvezo.Services;
using elvezo.Model.Enum;
using System.Reactive.Concurrency;
using Dock.Model.Mvvm.Controls;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Tools;
using elvezo.ViewModels.Options;

namespace elvezo.ViewModels.NodeTree
{
    public class UCSTreeViewModel : Tool
    {
        /// <summary>
        /// Assigned by the constructor; the loading completion and other callers reach the tree
        /// through it.
        /// </summary>
        public static UCSTreeViewModel? Instance { get; set; }
        
        public ObservableCollection<BHMenuItemBase> OptionMenuItems { get; set; }
        private ObservableCollection<IChildItemBase> _Items = new ObservableCollection<IChildItemBase>();
        public ObservableCollection<IChildItemBase> Items
        {
            get => _Items;
            set => SetProperty(ref _Items, value);
        }
        
        /// <summary>
        /// Read from MainWindowViewModel.Instance when the object is built, so that instance must
        /// already exist.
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
            // At V2 or below both options are written false, and their setters also forward the
            // new values to MetadataOptionViewModel.
            if (version <= VersionControl.V2)
            {
                IsAddCatIdToFileName = false;
                IsBurnIntoMetadata = false;
            }
        }
        
        public HierarchicalTreeDataGridSource<IChildItemBase> NodeTreeData { get; }
        
        private IChildItemBase? _SelectedItem = null;
        public IChildItemBase? SelectedItem
        {
            get => _SelectedItem;
            // Selection works as a one-shot click. Each branch that acts sets SelectedItem back to
            // null, and that nested call stops at the null check below. A value that is neither
            // UCSRoot nor UCSItem, chosen without Ctrl/Cmd, stays selected.
            set
            {
                SetProperty(ref _SelectedItem, value);
                if (value == null) return;
                if (Utils.IsCtrlOrCMDKeyDown())
                {
                    value.PutIntoSearchBlock();
                    if (SearchBarViewModel.Instance.IsLiveUpdateBlocks)
                    {
                        // DoSearch is sent back to the main thread after a 300 ms pause on the
                        // task pool, so this setter returns first.
                        RxApp.TaskpoolScheduler.Schedule(async void () =>
                        {
                            await Task.Delay(300);
                            RxApp.MainThreadScheduler.Schedule(() => { ResultsViewModel.Instance.DoSearch(); });
                        });
                    }

                    SelectedItem = null;
                    return;
                }

                if (value is UCSRoot root)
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
        /// Each LangData entry becomes a quoted term joined by commas: Category values A and B give
        /// "A", "B" in quotes. The list built from Category goes in the "category" field and the
        /// one built from SubCategory goes in "subcategory". The Tag must be a UCSDataModel.
        /// </summary>
        private async void OnClickingUCSItem(UCSItem? item)
        {
            if(item == null) return;
            UCSDataModel? data = item.Tag as UCSDataModel;
            List<string> subcategoryList =
                data!.LangData.Select((UCSLangModel x) => "\"" + x.Category + "\"").ToList();
            var subcategory = string.Join(", ", subcategoryList);
            
            List<string> categoryList =
                data!.LangData.Select((UCSLangModel x) => "\"" + x.SubCategory + "\"").ToList();
            var category = string.Join(", ", categoryList);
            ResultsViewModel.Instance.PSENextSearchItem = NodeTreeViewModel.Instance.PSELibrary;
            // IsPSESearch is true only while the awaited search runs and is reset once it returns.
            ResultsViewModel.Instance.IsPSESearch = true;
            await ResultsViewModel.Instance.DoSearchWithExtraField(PeekItemType.UCSSubcategory, "category",
                subcategory, "subcategory", category);
            ResultsViewModel.Instance.IsPSESearch = false;
        }
        
        /// <summary>
        /// Works like OnClickingUCSItem but filters by the category field alone.
        /// </summary>
        private async void OnClickingUSCRoot(UCSRoot? root)
        {
            if(root == null) return;
            UCSDataModel? data = root.Tag as UCSDataModel;
            List<string> subcategoryList =
                data!.LangData.Select((UCSLangModel x) => "\"" + x.Category + "\"").ToList();
            var subcategory = string.Join(", ", subcategoryList);
            ResultsViewModel.Instance.PSENextSearchItem = NodeTreeViewModel.Instance.PSELibrary;
            ResultsViewModel.Instance.IsPSESearch = true;
            await ResultsViewModel.Instance.DoSearchWithExtraField(PeekItemType.UCSSubcategory, "category",
                subcategory);
            ResultsViewModel.Instance.IsPSESearch = false;
        }

        public bool IsAddCatIdToFileName
        {
            get
            {
                // At V2 or below the getter reports false, whatever the stored option holds.
                if(Version <= VersionControl.V2) return false;
                return elvezoOptions.Instance.MetadataUCSOption.IsAddCatIDToFilename;
            }
            set
            {
                // SetProperty writes by ref straight into the options field, so the stored setting
                // changes with the property.
                SetProperty(ref elvezoOptions.Instance.MetadataUCSOption.IsAddCatIDToFilename, value);
                // Skipped while UpdateUCSOptions runs, so a change that came from
                // MetadataOptionViewModel is not sent back to it.
                if (_isNotChanging == false)
                    MetadataOptionViewModel.Instance?.UpdateUCSOptions(value, 
                        IsBurnIntoMetadata, IsStrictCategorySearch);
            } 
        }

        public bool IsBurnIntoMetadata
        {
            get 
            {
                if(Version <= VersionControl.V2) return false;
                return elvezoOptions.Instance.MetadataUCSOption.IsBurnIntoMetadataAlso;
            }
            set
            {
                SetProperty(ref elvezoOptions.Instance.MetadataUCSOption.IsBurnIntoMetadataAlso, value);
                if (_isNotChanging == false)
                    MetadataOptionViewModel.Instance?.UpdateUCSOptions(IsAddCatIdToFileName, 
                        value, IsStrictCategorySearch);
            }
        }

        public bool IsStrictCategorySearch
        {
            get => elvezoOptions.Instance.MetadataUCSOption.IsStrictUCSSearch;
            set 
            { 
                SetProperty(ref elvezo.Models.elvezoOptions.Instance.MetadataUCSOption.IsStrictUCSSearch, value);
                if(_isNotChanging == false)
                    MetadataOptionViewModel.Instance?.UpdateUCSOptions(IsAddCatIdToFileName, IsBurnIntoMetadata, value);
            }
        }
        private bool _isNotChanging = false;
        /// <summary>
        /// Each property is set to its negation and then to the wanted value, so SetProperty sees a
        /// change and notifies even when the value already matches; _isNotChanging blocks
        /// forwarding meanwhile. Example: with IsBurnIntoMetadata already true and isBurn true, it
        /// goes false and then true, raising two notifications.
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
        
        string _SearchWord = "";
        

        public string SearchWord
        {
            get => _SearchWord;
            set
            {
                SetProperty(ref _SearchWord, value);
                // Each assignment reruns the filter; an empty string restores the full tree.
                if (value != null) Search(value);
            }
        }

        public ICommand DisplayUCSRecordsCommand { get; set; }
        public ICommand DisplayNonUCSRecordsCommand { get; set; }
        public ICommand ExpandAllCommand { get; }
        
        private MyTemplateColumn<IChildItemBase> _myTemplateColumn;

        public HashSet<string>? CatIDSet = new HashSet<string>();
        public Dictionary<string, UCSRoot>? UCSDictionary = new Dictionary<string, UCSRoot>();
        public Dictionary<string, UCSDataModel>? UCSCatIdDic = new Dictionary<string, UCSDataModel>();
        
        public UCSTreeViewModel()
        {
            _myTemplateColumn =
                new MyTemplateColumn<IChildItemBase>("Name", "", null, GridLength.Star,
                    new TemplateColumnOptions<IChildItemBase>() { IsTextSearchEnabled = false });
            // The grid source wraps the _Items collection object itself, so adding to or clearing
            // _Items updates the grid.
            var treeDataGrid = new HierarchicalTreeDataGridSource<IChildItemBase>(_Items);
            // Rows expand through Children, show an expander only when Children is non-empty, and
            // bind expansion to IsExpanded.
            treeDataGrid.Columns.Add(new HierarchicalExpanderColumn<IChildItemBase>(_myTemplateColumn,
                x => x.Children,
                x => x.Children.Count > 0, x => x.IsExpanded));
            NodeTreeData = treeDataGrid;
            NodeTreeData.RowSelection.SingleSelect = true;
            NodeTreeData.RowSelection.SelectionChanged += RowSelection_SelectionChanged;
            DisplayUCSRecordsCommand = ReactiveCommand.Create(OnDisplayUCSRecords);
            DisplayNonUCSRecordsCommand = ReactiveCommand.Create(OnDisplayNonUCSRecords);
            ExpandAllCommand = ReactiveCommand.Create<string>(OnExpandAll);
            // Instance is set before ReadCategories starts, because the loading completion reads
            // Instance.Items.
            UCSTreeViewModel.Instance = this;
            // ReadCategories is async void, so construction returns before the file has been
            // loaded.
            ReadCategories();
        }

        private void OnExpandAll(string arg)
        {
            // Only "1" expands; any other argument collapses. Items that are not UCSRoot are left
            // alone.
            bool isExpandAll = arg == "1";
            if (isExpandAll)
            {
                foreach (var c in _Items)
                {
                    if (c is UCSRoot root)
                    {
                        root.Expand();
                    }
                }
            }
            else
            {
                foreach (var c in _Items)
                {
                    if (c is UCSRoot root)
                    {
                        root.Collapse();
                    }
                }
            }
            
            // This IsExpanded write is also what the PropertyChanged handler that ReadCategories
            // attaches to each root listens for to save the category's expansion state.
            foreach (var c in _Items)
            {
                if (c is UCSRoot root)
                {
                    root.IsExpanded = isExpandAll;
                }
            }
        }

        void RowSelection_SelectionChanged(object? sender, TreeSelectionModelSelectionChangedEventArgs<IChildItemBase> e)
        {
            // SelectedItem is cleared first, so a pure deselection leaves nothing selected.
            // Assigning each selected row then runs the click logic in the SelectedItem setter.
            SelectedItem = null;
            foreach (var r in e.DeselectedItems)
            {
                Utils.DeepLogWrite("Deselected '" + r?.Title + "'");
            }

            foreach (var r in e.SelectedItems)
            {
                SelectedItem = r;
                Utils.DeepLogWrite("Selected '" + r?.Title + "'");
            }
            // When the setter has consumed the click and cleared SelectedItem, the grid's own
            // selection is cleared afterwards on the main thread, so clicking the same row again
            // raises a new SelectionChanged.
            if (SelectedItem == null && e.SelectedItems.Count > 0)
                RxApp.MainThreadScheduler.Schedule(() => NodeTreeData.RowSelection.Clear());
        }

        private void OnDisplayUCSRecords()
        {
            ResultsViewModel.Instance.DisplayUCSRecords(false);
        }

        private void OnDisplayNonUCSRecords()
        {
            ResultsViewModel.Instance.DisplayUCSRecords(true);
        }
        
        /// <summary>
        /// Search takes it only while it is null, so the first non-empty search fixes which roots
        /// later searches see.
        /// </summary>
        public ObservableCollection<IChildItemBase>? _backupChildren;

        /// <summary>
        /// An empty query restores the full tree from _backupChildren. Before any non-empty search
        /// has taken the backup, an empty query leaves the tree as it is. The first
        /// non-empty search copies the loaded roots. A root whose title matches is cloned whole.
        /// Otherwise a root is cloned with only its matching children, and it is added at its first
        /// matching child. Matching ignores case, using ToLower on both sides.
        /// </summary>
        void Search(string search)
        {
            if (search.Length == 0)
            {
                if (_backupChildren == null) return;
                Items.Clear();
                foreach (var ichildItemBase in _backupChildren)
                {
                    Items.Add(ichildItemBase);
                }

                return;
            }

            if (_backupChildren == null)
            {
                _backupChildren =
                    new ObservableCollection<IChildItemBase>(_Items.ToArray());
            }

            Items.Clear();
            foreach (var childItemBase in _backupChildren)
            {
                UCSRoot? item = null;
                // A root match adds the whole clone and skips the child loop below.
                if (childItemBase.Title.ToLower().Contains(search.ToLower()))
                {
                    // Every backup entry is cast to UCSRoot and every child to UCSItem, so any
                    // other type here throws.
                    item = ((UCSRoot)childItemBase).Clone();
                    Items.Add(item);
                }
                    
                if (item == null)
                foreach (var childChildItemBase in childItemBase.Children)
                {
                    if (childChildItemBase.Title.ToLower().Contains(search.ToLower()))
                    {
                        // The root is cloned and emptied at its first matching child, and each
                        // match then adds a child clone. Example: searching "door" against a root
                        // titled "DOORS" adds the whole clone, while a root "FOLEY" holding child
                        // "Door Knock" yields a "FOLEY" clone holding only that child.
                        if (item == null)
                        {
                            item = ((UCSRoot)childItemBase).Clone();
                            item.Children.Clear();
                            Items.Add(item);
                        }
                        item.Children.Add(((UCSItem)childChildItemBase).Clone());
                    }
                }
                if (item != null)
                {
                    // A matching root that ends up with children is expanded so its matches are
                    // visible.
                    if (item.Children.Count > 0)
                    {
                        item.Expand();
                    }
                }
            }
        }

        public async void ReadCategories()
        {
            // A value with an underscore is split at the last one, so "abc_xy" gives shortLang
            // "xy" and lang "abc"; without an underscore shortLang stays empty. Only shortLang
            // goes to the provider, and the completion handler reads the full option again.
            string lang = elvezoOptions.Instance.MetadataUCSOption.UCSLang;
            var shortLang = "";
            var index = lang.LastIndexOf("_");
            if (index != -1)
            {
                shortLang = lang.Substring(index + 1);
                lang = lang.Substring(0, index);
            }
            var filename = "UCS v8.2.tsv";
            var csvPath = filename;
            // The name is tried first against the working directory, then on macOS the
            // executable's folder and after that AppContext.BaseDirectory, and elsewhere
            // BaseDirectory only. If none of these exists, the method logs and returns, leaving
            // the tree empty.
            if (!File.Exists(csvPath))
            {
                if (OperatingSystem.IsMacOS())
                {
                    var dir = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
                    csvPath = Path.Combine(dir, filename);
                    if (!File.Exists(csvPath))
                    {
                        csvPath = Path.Combine(AppContext.BaseDirectory, filename);
                    }
                }
                else
                {
                    csvPath = Path.Combine(AppContext.BaseDirectory, filename);
                }
                
                if (!File.Exists(csvPath))
                {
                    Utils.DeepLogWrite("Unable to find UCS file at: " + csvPath);
                    return;
                }
            }
            
            Utils.DeepLogWrite("Loading UCS file from: " + csvPath);
            
            
                
            // Publish makes a connectable stream, so the subscription below is attached before
            // Connect starts reading and no record is missed.
            var logObv = UCSProvider.CreateData(csvPath, shortLang, "\t").Publish();
            // A batch closes after 500 ms or 20 records, whichever comes first; a timed batch may
            // be empty, and the loop then does nothing.
            IObservable<IList<UCSDataModel>> buffered = logObv.Buffer(TimeSpan.FromMilliseconds(500), 20);
            
            // Batches run off the UI thread and only fill UCSDictionary and the lookup sets;
            // nothing is added to _Items until completion.
            buffered.Subscribe(items =>
            {
                foreach (var item in items)
                {
                    UCSItem cItem = new UCSItem
                    {
                        Id = item.CatID, Title = item.SubCategory, ToolTip = "Explanation: \r\n" + item.Explanations + "\r\n\r\nSynonyms: \r\n" + item.Synonyms,
                        Tag = item,
                        Version = MainWindowViewModel.Instance.Version,
                        FontSize = elvezoOptions.Instance.NodeTreeOption.NodeTreeFontSize, 
                    };
                    // CatIDSet and UCSCatIdDic record each CatID once, and for a repeated CatID
                    // UCSCatIdDic keeps the first record, though every row still adds a UCSItem.
                    if (!CatIDSet.Contains(item.CatID)) CatIDSet.Add(item.CatID);

                    UCSRoot? rootValue;
                    // The first record of a category supplies the root's tooltip and Tag; later
                    // records of that category only add children.
                    if (!UCSDictionary.TryGetValue(item.Category, out rootValue))
                    {
                        if(elvezoOptions.Instance.UCSTreeSnapshotOption.Snapshots == null) 
                            elvezoOptions.Instance.UCSTreeSnapshotOption.Snapshots = new List<SnapshotOption>();
                        rootValue = new UCSRoot()
                        {
                            Id = Guid.NewGuid().ToString(), 
                            Title = item.Category, 
                            ToolTip = "Explanation: \r\n" + item.Explanations + "\r\n\r\nSynonyms: \r\n" + item.Synonyms,
                            Children = new ObservableCollection<IChildItemBase>(), 
                            Version=  MainWindowViewModel.Instance.Version,
                            FontSize = elvezoOptions.Instance.NodeTreeOption.NodeTreeFontSize,
                            Tag = item
                        };
                        // Expansion is persisted by category title. A new title gets a snapshot
                        // with IsExpanded true, while an existing snapshot restores its saved
                        // state onto the root.
                        var first = elvezoOptions.Instance.UCSTreeSnapshotOption.Snapshots.Where(x => x.Name == rootValue.Title).FirstOrDefault();
                        if (first == null)
                        {
                            elvezoOptions.Instance.UCSTreeSnapshotOption.Snapshots.Add(new SnapshotOption()
                            {
                                Name = rootValue.Title,
                                IsExpanded = true
                            });
                        }
                        else
                        {
                            rootValue.IsExpanded = first.IsExpanded;
                        }
                        // rootValue is declared inside the loop body, so each handler captures its
                        // own root and writes that root's expansion back to the snapshot with the
                        // same title.
                        rootValue.PropertyChanged += (ss, ee) =>
                        {
                            if (ee.PropertyName == nameof(IChildItemBase.IsExpanded))
                            {
                                var isExpanded = ss as IChildItemBase;
                                var first = elvezoOptions.Instance.UCSTreeSnapshotOption.Snapshots.Where(x => x.Name == rootValue.Title).FirstOrDefault();
                                if (first != null)
                                {
                                    first!.IsExpanded = isExpanded!.IsExpanded;
                                }
                            }
                        };
                        UCSDictionary.Add(item.Category, rootValue);
                    }

                    cItem.Owner = rootValue;
                    rootValue.Children.Add(cItem);
                    if (!UCSCatIdDic.ContainsKey(item.CatID))
                    {
                        UCSCatIdDic.Add(item.CatID, item);
                    }
                }
            },
                err => { Utils.DeepLogWrite("Unable to load UCS file from: " + csvPath + " - " + err); },
                    () =>
            {
                // Completion runs only when the stream ends without error. With no categories,
                // nothing is published.
                if (UCSDictionary.Count > 0)
                {
                    // Roots are added to _Items on the main thread because the grid is bound to
                    // it, and the same collection becomes the UCS node's Children in
                    // NodeTreeViewModel.
                    RxApp.MainThreadScheduler.Schedule(() =>
                    {
                        foreach (var key in UCSDictionary.Keys)
                        {
                            _Items.Add(UCSDictionary[key]);
                        }
                        NodeTreeViewModel.Instance.UCS.Children = _Items;
                        
                        var lang = elvezoOptions.Instance.MetadataUCSOption.UCSLang;
                        // Translations apply only if GeneralDataService holds a dictionary keyed
                        // by the full UCSLang value, not the split short code.
                        if (GeneralDataService.LangDics.ContainsKey(lang))
                        {
                            var langDic = GeneralDataService.LangDics[lang];
                            foreach (UCSRoot root in Instance.Items)
                            {
                                root.ChangeLang(langDic);
                            }
                        }
                    });
                }
            });
            
            // Connect starts on the thread pool, so reading the file does not block the caller.
            await Task.Run(() => logObv.Connect());
        }
    }
}
