/*
 * Tree child for one past search, holding its field, value, stored model and optional search
 * blocks. Adding it to favorites moves it out of the recents list and the stored recents, then
 * saves the search store.
 */
using System.Collections.Generic;
using System.Windows.Input;
using elvezo.Model;
using elvezo.Model.Interface;
using elvezo.ViewModels;
using elvezo.ViewModels.Tools;
using ReactiveUI;

namespace elvezo.Models.NodeTree;

public class RecentSearchItem : ChildItemBase
{
    public string? Field;
    public string? Value;
    public Models.Options.NodeTreeStoreItem Model;
    public List<SearchBlockViewModel>? SearchBlocks = null;

    public ICommand AddToFavoriteCommand { get; }

    public RecentSearchItem()
    {
        AddToFavoriteCommand = ReactiveCommand.Create(OnAddToFavorite);
    }

    private void OnAddToFavorite()
    {
        NodeTreeViewModel.Instance.FavoriteSearches.Add(Field, Value, SearchBlocks);
        NodeTreeViewModel.Instance.RecentSearches.Remove(this);
        elvezoOptions.Instance.SearchStoreOption.RecentSearchStores.Remove(Model);
        elvezoOptions.Instance.SaveSearchStoreOption();
    }
}
