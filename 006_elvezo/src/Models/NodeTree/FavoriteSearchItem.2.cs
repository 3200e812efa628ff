/*
 * Holds one saved search as a tree item. Show splits Field on spaces into search fields, loads
 * them with SearchBlocks and Value into the search bar, then runs a favorite search. Remove asks
 * for confirmation first and then takes the item out of FavoriteSearches.
 */
using FluentAvalonia.UI.Controls;
using ReactiveUI;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Models.Options;
using elvezo.Model.Enum;
using elvezo.Model.Interface;
using elvezo.ViewModels;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Tools;
using System.Collections.Generic;
using System.Windows.Input;

namespace elvezo.Models.NodeTree
{
    public class FavoriteSearchItem : ChildItemBase, IChildItemBase
    {
        public string Field;
        public string Value;
        public NodeTreeStoreItem? Model;
        public List<SearchBlockViewModel> SearchBlocks;

        public ICommand RemoveCommand { get; }
        public ICommand ShowAllBlocksCommand { get; }

        public FavoriteSearchItem()
        {
            RemoveCommand = ReactiveCommand.Create(OnRemove);
            ShowAllBlocksCommand = ReactiveCommand.Create(OnShowAllBlocksAndSearch);
        }

        private void OnShowAllBlocksAndSearch()
        {
            // For example, Field "title desc" gives ["title", "desc"]; RemoveEmptyEntries drops
            // the gaps left by repeated spaces.
            SearchBarViewModel.Instance.SetSearchFields(this.Field.Split(new string[] { " " }, System.StringSplitOptions.RemoveEmptyEntries), SearchBlocks, true);
            SearchBarViewModel.Instance.SearchWord = this.Value;

            ResultsViewModel.Instance.DoSearchWithExtraField(PeekItemType.Favorite, System.Array.Empty<string>());
        }

        private async void OnRemove()
        {
            var result = await Utils.ShowQuestion("Are you sure you want remove this item?", "");
            if(result == ContentDialogResult.Primary)
            {
                // The item is only removed from the list here; nothing in this method saves the
                // list.
                NodeTreeViewModel.Instance.FavoriteSearches.Remove(this);
            }
        }

    }
}
