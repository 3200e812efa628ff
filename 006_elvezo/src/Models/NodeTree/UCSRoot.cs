/*
 * Holds the UCS category tree model. UCSModel is the top node; its children are UCSRoot
 * categories, and each category holds UCSItem subcategories. UCSModel exposes three UCS options
 * whose storage lives in the global elvezoOptions instance, and it relays each user change to the
 * metadata options and UCS tree view models. It also filters its categories by a search word,
 * keeping the unfiltered children aside and showing clones. UCSRoot mirrors UCSItem for
 * categories: filter blocks, cloning, a language switch that cascades to its children, and an
 * apply confirmation.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Windows.Input;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.Model.Interface;
using elvezo.Services;
using elvezo.ViewModels;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.NodeTree;
using elvezo.ViewModels.Options;
using elvezo.ViewModels.Tools;
using ReactiveUI;


namespace elvezo.Models.NodeTree;

#nullable enable
[Serializable]
public class UCSModel : ParentItemBase, IUCSModel
{
    private bool _IsVisibleSearchPanel;
    public bool IsVisibleSearchPanel 
    {
        get => _IsVisibleSearchPanel; 
        set
        {
            this.RaiseAndSetIfChanged(ref _IsVisibleSearchPanel, value);
        }
    }

    /// <summary>
    /// Records the version. For V2 or older, both file-writing UCS options are switched off;
    /// _isNotChanging is normally false here, so that change is also passed on to the other view
    /// models.
    /// </summary>
    public void UpdateVersion(VersionControl version)
    {
        Version = version;

        if(version <= VersionControl.V2)   // V2=1
        {
            IsAddCatIdToFileName = false;
            IsBurnIntoMetadata = false;            
        }
    }

    /// <summary>
    /// Raised by UpdateUCSOptions so that values pushed in from outside are not relayed again to
    /// the view models.
    /// </summary>
    private bool _isNotChanging = false;

    private string _SearchWord = "";
    public string SearchWord 
    {
        get => _SearchWord; 
        set
        {
            this.RaiseAndSetIfChanged(ref _SearchWord, value);
            if (value != null)
            {
                Search(value);
            }
        }
    }

    /// <summary>
    /// Reads and writes the field of the shared options object by ref, so every UCSModel sees the
    /// same value. After a user change, the new set of three options is sent to
    /// MetadataOptionViewModel and UCSTreeViewModel when they exist.
    /// </summary>
    public bool IsAddCatIdToFileName
    {
        get => elvezoOptions.Instance.MetadataUCSOption.IsAddCatIDToFilename;
        set
        {
            this.RaiseAndSetIfChanged(ref elvezoOptions.Instance.MetadataUCSOption.IsAddCatIDToFilename, value);
            
            if (!_isNotChanging)
            {
                MetadataOptionViewModel.Instance?.UpdateUCSOptions(value, IsBurnIntoMetadata, IsStrictCategorySearch);
                UCSTreeViewModel.Instance?.UpdateUCSOptions(value, IsBurnIntoMetadata, IsStrictCategorySearch);
            }
        }
    }

    public bool IsBurnIntoMetadata
    {
        get => elvezoOptions.Instance.MetadataUCSOption.IsBurnIntoMetadataAlso;
        set
        {
            this.RaiseAndSetIfChanged(ref elvezoOptions.Instance.MetadataUCSOption.IsBurnIntoMetadataAlso, value);
            
            if (!_isNotChanging)
            {                
                MetadataOptionViewModel.Instance?.UpdateUCSOptions(IsAddCatIdToFileName, value, IsStrictCategorySearch);
                UCSTreeViewModel.Instance?.UpdateUCSOptions(IsAddCatIdToFileName, value, IsStrictCategorySearch);
            }
        }
    }

    public bool IsStrictCategorySearch
    {
        get => elvezoOptions.Instance.MetadataUCSOption.IsStrictUCSSearch;
        set 
        {
            this.RaiseAndSetIfChanged(ref elvezoOptions.Instance.MetadataUCSOption.IsStrictUCSSearch, value); 
            
            if (!_isNotChanging)
            {                
                MetadataOptionViewModel.Instance?.UpdateUCSOptions(IsAddCatIdToFileName, IsBurnIntoMetadata, value);
                UCSTreeViewModel.Instance?.UpdateUCSOptions(IsAddCatIdToFileName, IsBurnIntoMetadata, value);
            }
        }
    }

    /// <summary>
    /// Pushes externally changed options into this instance without relaying them. Each property is
    /// set first to the opposite value and then to the wanted one. The storage is shared and may
    /// already hold the wanted value, while RaiseAndSetIfChanged raises only on a real change, so
    /// the double set forces a notification for this instance's bindings. The flag must be reset at
    /// the end, or later user edits would stop propagating.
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

    public UCSModel()
    {
        DisplayUCSRecordsCommand = ReactiveCommand.Create(OnDisplayUCSRecords);
        DisplayNonUCSRecordsCommand = ReactiveCommand.Create(OnDisplayNonUCSRecords);
        // Removing this node asks the node tree to hide its "UCS" item.
        RemoveNodeCommand = ReactiveCommand.Create(()=>
        {
            NodeTreeViewModel.Instance.HideNodeTreeItem("UCS");
        });
    }
    
    void OnDisplayUCSRecords()
    {
        ResultsViewModel.Instance.DisplayUCSRecords(isNotUCS: false);
    }

    void OnDisplayNonUCSRecords()
    {
        ResultsViewModel.Instance.DisplayUCSRecords(isNotUCS: true);
    }

    /// <summary>
    /// Copies this node and clones each child, casting it to UCSRoot, so every child must be a
    /// UCSRoot. Owner and ClickCommand are shared with the original, not copied.
    /// </summary>
    public UCSModel Clone()
    {
        UCSModel rst = new UCSModel();
        rst.Id = Id;
        rst.Title = Title;
        rst.ToolTip = ToolTip;
        rst.ForgroundColor = ForgroundColor;
        rst.IsVisible = IsVisible;
        rst.IsExpanded = IsExpanded;
        rst.IsSelected = IsSelected;
        rst.IsHighlighted = IsHighlighted;
        rst.IsShowHide = IsShowHide;
        rst.HasChildren = HasChildren;
        rst.IsStayingOnSelect = IsStayingOnSelect;
        rst.Owner = Owner;
        rst.ClickCommand = ClickCommand;

        rst.Children = new ObservableCollection<IChildItemBase>();
        foreach(var c in Children)
        {
            rst.Children.Add(((UCSRoot)c).Clone());
        }
        return rst;
    }

    /// <summary>
    /// Snapshot of the unfiltered categories, taken on the first non-empty search. While a filter
    /// is active, Children holds filtered clones and this list holds the originals. The snapshot is
    /// kept after a restore, so later searches start from the same originals.
    /// </summary>
    private ObservableCollection<IChildItemBase> _backupChildren = null;
    private void Search(string search)
    {
        // An empty search puts the original categories back; if no search has run yet, there is
        // nothing to restore.
        if (search.Length == 0)
        {
            if (_backupChildren == null)
            {
                return;
            }

            Children.Clear();
            foreach (var c in _backupChildren)
            {
                Children.Add(c);
            }
            return;
        }

        if (_backupChildren == null)
        {
            _backupChildren = new (Children.ToArray());
        }

        Children.Clear();

        // Matching is a case-insensitive substring test. With "door", a category titled "Doors" is
        // cloned whole with all its subcategories. A category "Foley" with a subcategory "Door
        // Knock" gets an emptied clone that holds only the matching subcategory clones. Categories
        // with no match are left out.
        foreach (UCSRoot root in _backupChildren)
        {
            UCSRoot rootItem = null;
            if (root.Title.ToLower().Contains(search.ToLower()))
            {
                rootItem = root.Clone();
                Children.Add(rootItem);
            }

            // Subcategories are checked only when the category title did not match.
            foreach (UCSItem fChindCate in root.Children)
            {
                if (!root.Title.ToLower().Contains(search.ToLower()) && fChindCate.Title.ToLower().Contains(search.ToLower()))
                {
                    if (rootItem == null)
                    {
                        rootItem = root.Clone();
                        rootItem.Children.Clear();
                        Children.Add(rootItem);
                    }

                    rootItem.Children.Add(fChindCate.Clone());
                }
            }

            if (rootItem != null && rootItem.Children.Count > 0)
            {
                rootItem.Expand();
            }
        }
    }

}

/// <summary>
/// A top-level UCS category node whose children are UCSItem subcategories.
/// </summary>
public class UCSRoot : ParentItemBase, IUCSRootItem
{
    public UCSRoot() : base()
    {
        CreateCategoryFilterBlockCommand = ReactiveCommand.Create(PutIntoSearchBlock);
    }

    public ICommand CreateCategoryFilterBlockCommand { get; }

    public object Tag;

    /// <inheritdoc />
    public override void PutIntoSearchBlock()
    {
        // Unlike a subcategory block, this one carries only the category title.
        SearchBarViewModel.Instance.SearchBlocks.Add(new SearchBlockViewModel(this.Title, PeekItemType.UCSItem));
    }

    /// <summary>
    /// The same copy as UCSItem.Clone, plus a clone of each child; every child must be a UCSItem.
    /// Tag, Owner and ClickCommand are shared with the original.
    /// </summary>
    public UCSRoot Clone()
    {
        UCSRoot rst = new UCSRoot();
        rst.Id = Id;
        rst.Title = Title;
        rst.ToolTip = ToolTip;
        rst.ForgroundColor = ForgroundColor;
        rst.IsVisible = IsVisible;
        rst.IsExpanded = IsExpanded;
        rst.IsSelected = IsSelected;
        rst.IsHighlighted = IsHighlighted;
        rst.IsShowHide = IsShowHide;
        rst.HasChildren = HasChildren;
        rst.IsStayingOnSelect = IsStayingOnSelect;
        rst.Owner = Owner;
        rst.ClickCommand = ClickCommand;
        rst.FontSize = FontSize;
        rst.Tag = Tag;

        rst.Children = new ObservableCollection<IChildItemBase>();
        foreach (var c in Children)
        {
            rst.Children.Add(((UCSItem)c).Clone());
        }
        return rst;
    }

    /// <summary>
    /// Expects Tag to hold a UCSDataModel with an entry for lang. Retitles the category, then each
    /// subcategory, which reads its own Tag.
    /// </summary>
    public void ChangeLang(string lang)
    {
        var item = ((UCSDataModel)Tag).LangData.Where(x => x.Lang == lang).FirstOrDefault();
        Title = item.Category;
        foreach (var c in Children)
        {
            ((UCSItem)c).ChangeLang(lang);
        }
    }

    public async void ApplyUCSToFiles(string[] files)
    {
        var metOptions = elvezoOptions.Instance.MetadataUCSOption;
        // The confirmation is shown only when adding the CatID to filenames or burning into
        // metadata is on; with both off, the method returns without prompting.
        if (metOptions.IsAddCatIDToFilename || metOptions.IsBurnIntoMetadataAlso)
        {
            var extraInfo = Environment.NewLine + Environment.NewLine + $"Current Options:\r\n" +
                            $"Add CatID to [filename] = {metOptions.IsAddCatIDToFilename.ToString().ToUpper()}" +
                            Environment.NewLine +
                            $"Burn Into Metadata also = {metOptions.IsBurnIntoMetadataAlso.ToString().ToUpper()}" +
                            Environment.NewLine + Environment.NewLine +
                            $"TIP: Hold the 'Alt' key to skip this message in the future ... ;-)";
            var s = "";
            if (files.Count() > 1)
            {
                s = "s";
            }

            await Utils.ShowQuestion("Change UCS [category]?",
                $"Apply UCS Category '{Title}' to {files.Length} record{s}?{extraInfo}");
        }
    }
}
