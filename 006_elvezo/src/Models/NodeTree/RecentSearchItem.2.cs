/*
 * Recent-search child node carrying the searched field and value, its search blocks, and Model,
 * the record kept in RecentSearchStores. Adding it to favorites moves it: it is added to
 * FavoriteSearches, dropped from RecentSearches, its Model is removed from the store list, and the
 * search-store options are saved.
 */
using System.Collections.Generic;
using System.Windows.Input;
using elvezo.Model;
using elvezo.Models.Options;
using elvezo.ViewModels;
using elvezo.ViewModels.Tools;
using ReactiveUI;

namespace elvezo.Models.NodeTree
{
    public class RecentSearchItem : ChildItemBase
    {
        public string Field;
        public string Value;
        public NodeTreeStoreItem Model;
        public List<SearchBlockViewModel> SearchBlocks;


        public ICommand AddToFavoriteCommand { get; }
        public RecentSearchItem() : base()
        {
            AddToFavoriteCommand = ReactiveCommand.Create(OnAddToFavorite);
        }

        /// <summary>
        /// Saving comes last, so the stored list no longer holds this search when it is written.
        /// </summary>
        private void OnAddToFavorite()
        {
            NodeTreeViewModel.Instance.FavoriteSearches.Add(Field, Value, SearchBlocks);
            NodeTreeViewModel.Instance.RecentSearches.Remove(this);

            elvezoOptions.Instance.SearchStoreOption.RecentSearchStores.Remove(Model);
            elvezoOptions.Instance.SaveSearchStoreOption();
        }
   }
}
