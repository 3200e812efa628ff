/*
 * Holds the UCS category tree for the peek panel and filters it by a search word, keeping an
 * unfiltered snapshot of its roots so that clearing the word restores them. Three option flags
 * read and write fields of the shared elvezoOptions.Instance.MetadataUCSOption object. A user
 * change to one of them is pushed to MetadataOptionViewModel and UCSTreeViewModel, while
 * UpdateUCSOptions applies incoming values with that push suppressed. Two commands ask
 * ResultsViewModel for UCS or non-UCS records, and Clone copies the node with a clone of each
 * UCSRoot child.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.Model.Interface;
using elvezo.Model.Menu;
using elvezo.Services;
using elvezo.ViewModels;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Options;
using elvezo.ViewModels.NodeTree;
using elvezo.ViewModels.PeekTree;
using elvezo.ViewModels.Tools;
using FluentAvalonia.UI.Controls;
using ReactiveUI;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Windows.Input;

namespace elvezo.Models.PeekTree;

[Serializable]
public class UCSModel : ParentItemBase, IUCSModel
{
    bool _IsVisibleSearchPanel;
    public bool IsVisibleSearchPanel
    {
        get => _IsVisibleSearchPanel;
        set => this.RaiseAndSetIfChanged(ref _IsVisibleSearchPanel, value);
    }

    /// <summary>
    /// Versions up to Version4 get both the filename and the metadata option switched off; these
    /// writes go through the setters, so outside UpdateUCSOptions they are also pushed to the two
    /// other view models.
    /// </summary>
    public void UpdateVersion(VersionControl version)
    {
        Version = version;
        if (version <= VersionControl.Version4)
        {
            IsAddCatIdToFileName = false;
            IsBurnIntoMetadata = false;
        }
    }

    string _SearchWord = "";
    public string SearchWord
    {
        get => _SearchWord;
        // A null value is stored but not searched, and an empty string makes Search restore the
        // full tree.
        set
        {
            this.RaiseAndSetIfChanged(ref _SearchWord, value);
            if (value != null)
                Search(value);
        }
    }

    /// <summary>
    /// There is no field of its own: the value lives in the shared options object, so every reader
    /// of MetadataUCSOption sees the change at once.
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
    /// True only while UpdateUCSOptions runs, so values arriving from the other view models are not
    /// pushed back to them.
    /// </summary>
    bool _isNotChanging;
    /// <summary>
    /// RaiseAndSetIfChanged notifies only when the value differs, and the shared field may already
    /// hold the incoming value. Writing the opposite first makes both writes real changes, so
    /// bindings get notified; for example, a field already true with isAdd true goes false, then
    /// true.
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

    /// <summary>
    /// Snapshot of the unfiltered roots, taken on the first non-empty search and never cleared, so
    /// each later search filters from it rather than from the previous result.
    /// </summary>
    ObservableCollection<IChildItemBase> _backupChildren;
    public ICommand DisplayUCSRecordsCommand { get; set; }
    public ICommand DisplayNonUCSRecordsCommand { get; set; }

    public UCSModel()
    {
        DisplayUCSRecordsCommand = ReactiveCommand.Create(OnDisplayUCSRecords);
        DisplayNonUCSRecordsCommand = ReactiveCommand.Create(OnDisplayNonUCSRecords);
    }

    private void OnDisplayUCSRecords()
    {
        // The UCS command passes false and the non-UCS command passes true to the same method.
        ResultsViewModel.Instance.DisplayUCSRecords(false);
    }

    private void OnDisplayNonUCSRecords()
    {
        ResultsViewModel.Instance.DisplayUCSRecords(true);
    }

    public UCSModel Clone()
    {
        var newUCSModel = new UCSModel();
        newUCSModel.Id = Id;
        newUCSModel.Title = Title;
        newUCSModel.ToolTip = ToolTip;
        newUCSModel.ForgroundColor = ForgroundColor;
        newUCSModel.IsVisible = IsVisible;
        newUCSModel.IsExpanded = IsExpanded;
        newUCSModel.IsSelected = IsSelected;
        newUCSModel.IsHighlighted = IsHighlighted;
        newUCSModel.IsShowHide = IsShowHide;
        newUCSModel.HasChildren = HasChildren;
        newUCSModel.IsStayingOnSelect = IsStayingOnSelect;
        newUCSModel.Owner = Owner;
        newUCSModel.ClickCommand = ClickCommand;

        // Every child is cast to UCSRoot, so a child of another type makes Clone throw; Owner and
        // ClickCommand are shared with the original, not copied.
        newUCSModel.Children = new ObservableCollection<IChildItemBase>();
        foreach (var item in Children)
            newUCSModel.Children.Add((IChildItemBase)((UCSRoot)item).Clone());
        return newUCSModel;
    }

    /// <summary>
    /// Matching ignores case through ToLower. A root whose own title matches is cloned together
    /// with all its children, so its children are not searched again.
    /// </summary>
    private void Search(string search)
    {
        if (search.Length == 0)
        {
            if (_backupChildren == null)
                return;
            Children.Clear();
            foreach (var child in _backupChildren)
                Children.Add(child);
            return;
        }

        // Taken before the first Clear, so the snapshot holds the original roots; results are
        // clones and leave it untouched.
        if (_backupChildren == null)
            _backupChildren = new ObservableCollection<IChildItemBase>(Children.ToArray());

        Children.Clear();

        foreach (var root in _backupChildren)
        {
            UCSRoot newRoot = null;
            if (root.Title.ToLower().Contains(search.ToLower()))
            {
                newRoot = (UCSRoot)((UCSRoot)root).Clone();
                Children.Add(newRoot);
            }
            // Only roots whose title did not match have their children checked. The first matching
            // child adds an emptied clone of the root, and each match is cloned into it: "door" on
            // "Vehicles" with "Door Close" and "Engine" keeps only "Door Close".
            if (newRoot == null)
            foreach (var child in root.Children)
                if (child.Title.ToLower().Contains(search.ToLower()))
                {
                    if (newRoot == null)
                    {
                        newRoot = (UCSRoot)((UCSRoot)root).Clone();
                        newRoot.Children.Clear();
                        Children.Add(newRoot);
                    }
                    newRoot.Children.Add((IChildItemBase)((UCSItem)child).Clone());
                }

            // Expands each kept root that has children, including a title match that keeps all of
            // its children.
            if (newRoot != null && newRoot.Children.Count > 0)
                newRoot.Expand();
        }
    }
}
