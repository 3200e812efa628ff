/*
 * A leaf for one past search, holding its field, value, search blocks and the stored entry Model.
 * Adding it to favorites passes field, value and blocks to the favorites node, then removes the
 * item from the recent list and its Model from the stored recent searches. Finally it saves that
 * store.
 */
using elvezo.Model;
using elvezo.Model.Interface;
using elvezo.ViewModels;
using elvezo.ViewModels.Tools;
using Avalonia.Media;
using ReactiveUI;
using System.Collections.Generic;
using System.Windows.Input;

namespace elvezo.Models.PeekTree
{
    public class RecentSearchItem : ChildItemBase, IChildItemBase
    {
        public string Field;
        public string Value;
        public Options.NodeTreeStoreItem Model;
        public ICommand AddToFavoriteCommand { get; }
        public List<SearchBlockViewModel> SearchBlocks;

        public RecentSearchItem()
        {
            AddToFavoriteCommand = ReactiveCommand.Create(OnAddToFavorite);
        }

        private void OnAddToFavorite()
        {
            PeekTreeViewModel.Instance.FavoriteSearches.Add(Field, Value, SearchBlocks);
            PeekTreeViewModel.Instance.RecentSearches.Remove(this);
            // Removal from the store is by reference, so Model must be the same object that
            // RecentSearchRoot placed in RecentSearchStores.
            elvezoOptions.Instance.SearchStoreOption.RecentSearchStores.Remove(Model);
            elvezoOptions.Instance.SaveSearchStoreOption();
        }
    }
}
