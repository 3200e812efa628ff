/*
 * Models the UCS branch of the node tree in three levels: UCSModel holds category roots (UCSRoot),
 * and each root holds subcategory items (UCSItem). Roots and items keep a Tag whose UCSDataModel
 * supplies language-specific titles through ChangeLang. Both can add themselves to the search bar
 * as filter blocks, or ask before applying their category to files. UCSModel filters its children
 * by search word against a snapshot taken once. Its option properties read and write the shared
 * MetadataUCSOption in elvezoOptions and echo each change to two other view models.
 */
using ReactiveUI;
using elvezo.Model;
using elvezo.Model.Interface;
using System.Collections.ObjectModel;
using System.Reactive;
using System;
using System.Windows.Input;
using elvezo.ViewModels.Tools;
using Avalonia.Controls;
using elvezo.Model.Enum;
using elvezo.Services;
using elvezo.ViewModels.Documents;
using FluentAvalonia.UI.Controls;
using DynamicData;
using System.Linq;
using elvezo.ViewModels.Menus;
using elvezo.ViewModels;
using elvezo.ViewModels.Options;
using elvezo.Models.Options;
using DynamicData.Binding;
using elvezo.ViewModels.NodeTree;

namespace elvezo.Models.NodeTree
{
    // ************************************
    // *********** ITEM
    // ************************************
    public class UCSItem : ChildItemBase, IChildItemBase
    {
        /// <summary>
        /// ChangeLang casts this to UCSDataModel, so it must hold one first. Clone copies the
        /// reference, so clones share the same data object.
        /// </summary>
        public object Tag;

        public UCSItem()
        {
            CreateSubcategoryFilterBlockCommand = ReactiveCommand.Create(PutIntoSearchBlock);
        }

        public ICommand CreateSubcategoryFilterBlockCommand { get; }

        /// <summary>
        /// Adds a block carrying both titles: for parent A and item B, the block gets A and B. An
        /// item whose Owner is not a UCSRoot adds nothing.
        /// </summary>
        public override void PutIntoSearchBlock()
        {
            UCSRoot parent = Owner as UCSRoot;
            if (parent != null)
            {
                SearchBarViewModel.Instance.SearchBlocks.Add(new SearchBlockViewModel(parent.Title, Title, PeekItemType.UCSCategory));
            }
        }

        /// <summary>
        /// Shallow copy: Tag, Owner and ClickCommand stay shared, so a clone still reports the
        /// original category as its Owner.
        /// </summary>
        public UCSItem Clone()
        {
            UCSItem newItem = new UCSItem();
            newItem.Id = Id;
            newItem.Title = Title;
            newItem.ToolTip = ToolTip;
            newItem.ForgroundColor = ForgroundColor;
            newItem.IsVisible = IsVisible;
            newItem.IsExpanded = IsExpanded;
            newItem.IsSelected = IsSelected;
            newItem.IsHighlighted = IsHighlighted;
            newItem.Tag = Tag;
            newItem.IsShowHide = IsShowHide;
            newItem.HasChildren = HasChildren;
            newItem.IsStayingOnSelect = IsStayingOnSelect;
            newItem.Owner = Owner;
            newItem.ClickCommand = ClickCommand;
            newItem.FontSize = FontSize;

            return newItem;
        }

        /// <summary>
        /// Tag must hold a UCSDataModel. The title comes from the first LangData entry whose Lang
        /// equals lang. In the tooltip, the explanation text is taken from the data model itself
        /// and does not change with the language; only the synonyms do.
        /// </summary>
        public void ChangeLang(string lang)
        {
            UCSDataModel ucsItem = (UCSDataModel)Tag;


            UCSLangModel langData = ucsItem.LangData.Where(x => x.Lang == lang).FirstOrDefault();
            Title = langData.SubCategory;
            ToolTip = "Explanation: " + "\r\n" + ucsItem.Explanations +
                        "\r\n" +
                        "\r\nSynonyms: " + "\r\n" + langData.Synonyms;
        }

        /// <summary>
        /// Does nothing when both the filename option and the metadata option are off. Otherwise it
        /// builds a question dialog naming the owner and item titles, the file count and the
        /// current option values. Being async void, it cannot be awaited by callers.
        /// </summary>
        public async void ApplyUCSToFiles(string[] files)
        {
            MetadataUCSOption ucsOptions = elvezoOptions.Instance.MetadataUCSOption;
            if (ucsOptions.IsAddCatIDToFilename == false &&
                ucsOptions.IsBurnIntoMetadataAlso == false)
            {
                return;
            }

            string strTip = Environment.NewLine
                            + Environment.NewLine
                            + $"Current Options:\r\nAdd CatID to [filename] = {ucsOptions.IsAddCatIDToFilename.ToString().ToUpper()}" + Environment.NewLine
                            + $"Burn Into Metadata also = {ucsOptions.IsBurnIntoMetadataAlso.ToString().ToUpper()}" + Environment.NewLine
                            + Environment.NewLine + "TIP: Hold the 'Alt' key to skip this message in the future ... ;-)";

            // Plural suffix: zero or one file reads "record", and three files read "3 records".
            string s = "";
            if (files.Count() > 1)
            {
                s = "s";
            }

            ContentDialogResult result = await Utils.ShowQuestion("Change UCS [Cat/SubCat]?", $"Apply UCS Category '{Owner.Title}/{Title}' to {files.Length} record{s}?" + strTip);
        }
    }



    // ************************************
    // *********** OPTIONAL ROOT ITEM
    // ************************************
    [Serializable]
    public class UCSModel : ParentItemBase, IUCSModel
    {
        private string _SearchWord = "";
        private bool _IsVisibleSearchPanel;
        /// <summary>
        /// True only inside UpdateUCSOptions. While it is set, the option setters skip notifying
        /// MetadataOptionViewModel and UCSTreeViewModel.
        /// </summary>
        private bool _isNotChanging;
        /// <summary>
        /// Snapshot of the unfiltered children, taken at the first non-empty search and kept
        /// afterwards. Search always filters from it and restores from it when the word is cleared.
        /// </summary>
        private ObservableCollection<IChildItemBase> _backupChildren;

        public UCSModel()
        {
            DisplayUCSRecordsCommand = ReactiveCommand.Create(OnDisplayUCSRecords);
            DisplayNonUCSRecordsCommand = ReactiveCommand.Create(OnDisplayNonUCSRecords);
            RemoveNodeCommand = ReactiveCommand.Create(() =>
            {
                // Hides the "UCS" node from the node tree.
                NodeTreeViewModel.Instance.HideNodeTreeItem("UCS");
            });
        }

        /// <summary>
        /// The two display commands differ only in the flag passed to DisplayUCSRecords: false
        /// here, true for the non-UCS command.
        /// </summary>
        private void OnDisplayUCSRecords()
        {
            ResultsViewModel.Instance.DisplayUCSRecords(false);
        }

        private void OnDisplayNonUCSRecords()
        {
            ResultsViewModel.Instance.DisplayUCSRecords(true);
        }

        public bool IsVisibleSearchPanel
        {
            set { this.RaiseAndSetIfChanged(ref _IsVisibleSearchPanel, value); }

            get { return _IsVisibleSearchPanel; }
        }

        /// <summary>
        /// Stores the version. For data at or below ucs001, both file options are switched off
        /// through the setters, which also updates the shared options and the linked view models.
        /// </summary>
        public void UpdateVersion(VersionControl version)
        {
            this.Version = version;

            if (version <= VersionControl.ucs001)
            {
                this.IsAddCatIdToFileName = false;
                this.IsBurnIntoMetadata = false;
            }
        }

        /// <summary>
        /// Every non-null assignment re-runs Search, even when the value is unchanged. Null is
        /// stored but leaves the children as they are.
        /// </summary>
        public string SearchWord
        {
            set
            {
                this.RaiseAndSetIfChanged(ref _SearchWord, value);

                if (value != null)
                {
                    Search(value);
                }
            }
            get
            {
                return _SearchWord;
            }
        }

        /// <summary>
        /// The backing field is the flag inside elvezoOptions.Instance.MetadataUCSOption, so this
        /// property and ApplyUCSToFiles read the same value. Outside UpdateUCSOptions, each change
        /// is forwarded with the other two current flags to both view models that hold these
        /// options; the two setters below follow the same pattern.
        /// </summary>
        public bool IsAddCatIdToFileName
        {
            set
            {
                this.RaiseAndSetIfChanged(ref elvezoOptions.Instance.MetadataUCSOption.IsAddCatIDToFilename, value);

                if (_isNotChanging == false)
                {
                    MetadataOptionViewModel.Instance?.UpdateUCSOptions(value, IsBurnIntoMetadata, IsStrictCategorySearch);
                    UCSTreeViewModel.Instance?.UpdateUCSOptions(value, IsBurnIntoMetadata, IsStrictCategorySearch);
                }
            }
            get
            {
                return elvezoOptions.Instance.MetadataUCSOption.IsAddCatIDToFilename;
            }
        }

        public bool IsBurnIntoMetadata
        {
            set
            {
                this.RaiseAndSetIfChanged(ref elvezoOptions.Instance.MetadataUCSOption.IsBurnIntoMetadataAlso, value);

                if (_isNotChanging == false)
                {
                    MetadataOptionViewModel.Instance?.UpdateUCSOptions(IsAddCatIdToFileName, value, IsStrictCategorySearch);
                    UCSTreeViewModel.Instance?.UpdateUCSOptions(IsAddCatIdToFileName, value, IsStrictCategorySearch);
                }
            }
            get
            {
                return elvezoOptions.Instance.MetadataUCSOption.IsBurnIntoMetadataAlso;
            }
        }

        public bool IsStrictCategorySearch
        {
            set
            {
                this.RaiseAndSetIfChanged(ref elvezoOptions.Instance.MetadataUCSOption.IsStrictUCSSearch, value);

                if (_isNotChanging == false)
                {
                    MetadataOptionViewModel.Instance?.UpdateUCSOptions(IsAddCatIdToFileName, IsBurnIntoMetadata, value);
                    UCSTreeViewModel.Instance?.UpdateUCSOptions(IsAddCatIdToFileName, IsBurnIntoMetadata, value);
                }
            }
            get
            {
                return elvezoOptions.Instance.MetadataUCSOption.IsStrictUCSSearch;
            }
        }

        // used to mass update options and avoid catastrophic feedback on change circular link...
        public void UpdateUCSOptions(bool isAdd, bool isBurn, bool isStrict)
        {
            // Each property is set to the opposite value and then to the target, so
            // RaiseAndSetIfChanged raises a change for all three even if they already match. For
            // example, isAdd true with the flag already true goes false, then true. With
            // _isNotChanging set, none of these writes is forwarded back.
            _isNotChanging = true;
            IsAddCatIdToFileName = !isAdd;
            IsAddCatIdToFileName = isAdd;
            IsBurnIntoMetadata = !isBurn;
            IsBurnIntoMetadata = isBurn;
            IsStrictCategorySearch = !isStrict;
            IsStrictCategorySearch = isStrict;
            _isNotChanging = false;
        }

        public ICommand DisplayUCSRecordsCommand { set; get; }
        public ICommand DisplayNonUCSRecordsCommand { set; get; }

        /// <summary>
        /// Each child must be a UCSRoot, since the cast throws otherwise. Each is cloned together
        /// with its own items.
        /// </summary>
        public UCSModel Clone()
        {
            UCSModel newItem = new UCSModel();

            newItem.Id = Id;
            newItem.Title = Title;
            newItem.ToolTip = ToolTip;
            newItem.ForgroundColor = ForgroundColor;
            newItem.IsVisible = IsVisible;
            newItem.IsExpanded = IsExpanded;
            newItem.IsSelected = IsSelected;
            newItem.IsHighlighted = IsHighlighted;
            newItem.IsShowHide = IsShowHide;
            newItem.HasChildren = HasChildren;
            newItem.IsStayingOnSelect = IsStayingOnSelect;
            newItem.Owner = Owner;
            newItem.ClickCommand = ClickCommand;

            newItem.Children = new ObservableCollection<IChildItemBase>();
            foreach (IChildItemBase item in Children)
            {
                newItem.Children.Add(((UCSRoot)item).Clone());
            }

            return newItem;
        }

        private void Search(string search)
        {
            // Clear search
            if (search.Length == 0)
            {
                // Clearing the word before any search has taken a snapshot leaves the children
                // untouched.
                if (_backupChildren == null)
                {
                    return;
                }
                // Refills the same Children instance rather than replacing it, so anything bound
                // to that collection keeps it.
                Children.Clear();
                var arr = _backupChildren;
                foreach (var child in arr)
                {
                    Children.Add(child);
                }
                return;
            }

            if (_backupChildren == null)
            {
                _backupChildren = new ObservableCollection<IChildItemBase>(Children.ToArray());
            }

            Children.Clear();
            foreach (var item in _backupChildren)
            {
                UCSRoot newParentItem = null;
                bool isCategoryMatch = false;
                // Case-insensitive substring match. A matching category is cloned with all its
                // children, so its matching subcategories are not added to that clone again.
                if (item.Title.ToLower().Contains(search.ToLower()))
                {
                    isCategoryMatch = true;
                    var clone = ((UCSRoot)item).Clone();
                    Children.Add(clone);
                    newParentItem = clone;
                }
                
                // For a category that does not match, an empty clone is made at its first matching
                // subcategory and receives clones of every matching one. A category with no match
                // at either level adds nothing, and the snapshot entries are never altered.
                foreach (var child in item.Children)
                {
                    if (!isCategoryMatch && child.Title.ToLower().Contains(search.ToLower()))
                    {
                        if (newParentItem == null)
                        {
                            var newItem = ((UCSRoot)item).Clone();
                            newItem.Children.Clear();
                            Children.Add(newItem);
                            newParentItem = newItem;
                        }
                        newParentItem.Children.Add(((UCSItem)child).Clone());
                    }
                }
                // Only parents with at least one child in the result are expanded; a matching
                // category without items stays as it was.
                if (newParentItem != null && newParentItem.Children.Count > 0)
                {
                    newParentItem.Expand();
                }
            }
        }
    }

    // ************************************
    // *********** ROOT ITEM
    // ************************************
    public class UCSRoot : ParentItemBase, IUCSRootItem
    {
        /// <summary>
        /// ChangeLang casts this to UCSDataModel; Clone shares the reference.
        /// </summary>
        public object Tag;

        public UCSRoot()
        {
            CreateCategoryFilterBlockCommand = ReactiveCommand.Create(PutIntoSearchBlock);
        }

        public ICommand CreateCategoryFilterBlockCommand { get; }

        /// <summary>
        /// Adds a filter block with only the category title.
        /// </summary>
        public override void PutIntoSearchBlock()
        {
            SearchBarViewModel.Instance.SearchBlocks.Add(new SearchBlockViewModel(Title, PeekItemType.UCSCategory));
        }

        /// <summary>
        /// Copies the root's fields and clones each child, which must be a UCSItem. Owner, Tag and
        /// ClickCommand stay shared with the original.
        /// </summary>
        public UCSRoot Clone()
        {
            UCSRoot newItem = new UCSRoot();
            newItem.Id = Id;
            newItem.Title = Title;
            newItem.ToolTip = ToolTip;
            newItem.ForgroundColor = ForgroundColor;
            newItem.IsVisible = IsVisible;
            newItem.IsExpanded = IsExpanded;
            newItem.IsSelected = IsSelected;
            newItem.IsHighlighted = IsHighlighted;
            newItem.IsShowHide = IsShowHide;
            newItem.HasChildren = HasChildren;
            newItem.IsStayingOnSelect = IsStayingOnSelect;
            newItem.Owner = Owner;
            newItem.ClickCommand = ClickCommand;
            newItem.FontSize = FontSize;
            newItem.Tag = Tag;


            newItem.Children = new ObservableCollection<IChildItemBase>();
            foreach (IChildItemBase item in Children)
            {
                newItem.Children.Add(((UCSItem)item).Clone());
            }

            return newItem;
        }

        /// <summary>
        /// Retitles the category from the first matching LangData entry and passes the same
        /// language code to every child, each of which must be a UCSItem.
        /// </summary>
        public void ChangeLang(string lang)
        {
            UCSDataModel ucsItem = (UCSDataModel)Tag;

            UCSLangModel langData = ucsItem.LangData.Where(x => x.Lang == lang).FirstOrDefault();

            Title = langData.Category;
            foreach (UCSItem item in Children)
            {
                item.ChangeLang(lang);
            }
        }

        /// <summary>
        /// Same early exit and question dialog as UCSItem.ApplyUCSToFiles, but naming only this
        /// category.
        /// </summary>
        public async void ApplyUCSToFiles(string[] files)
        {
            MetadataUCSOption ucsOptions = elvezoOptions.Instance.MetadataUCSOption;
            if (ucsOptions.IsAddCatIDToFilename == false &&
                ucsOptions.IsBurnIntoMetadataAlso == false)
            {
                return;
            }

            string strTip = Environment.NewLine 
                           + Environment.NewLine 
                           + $"Current Options:\r\nAdd CatID to [filename] = {ucsOptions.IsAddCatIDToFilename.ToString().ToUpper()}" + Environment.NewLine
                           + $"Burn Into Metadata also = {ucsOptions.IsBurnIntoMetadataAlso.ToString().ToUpper()}" + Environment.NewLine
                           + Environment.NewLine + "TIP: Hold the 'Alt' key to skip this message in the future ... ;-)";

            string s = "";
            if (files.Count() > 1)
            {
                s = "s";
            }

            ContentDialogResult result = await Utils.ShowQuestion("Change UCS [category]?", $"Apply UCS Category '{Title}' to {files.Length} record{s}?" + strTip);
        }
    }
}
