using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Windows.Input;
using Avalonia;
using FluentAvalonia.UI.Controls;

using elvezo.Model.Interface;

using elvezo.Helper;
using Group = elvezo.Database.Domain.Entities.Group;
using elvezo.Models.Options;
using elvezo.Model.Enum;
using elvezo.ViewModels;
using Avalonia.Threading;
using elvezo.ViewModels.Tools;

namespace elvezo.Models.NodeTree
{
    /// <summary>
    /// 'The FavoriteSearchRoot class is a subclass of the ParentItemBase class that implements the IFavoriteSearchRootItem interface. It holds the stored favorite searches as its children and keeps them in the search store options.'
    /// </summary>
    public class FavoriteSearchRoot : ParentItemBase, IFavoriteSearchRootItem
    {
        /// <summary>
        /// 'The FavoriteSearchRoot class is a subclass of the ParentItemBase class and it has an ICommand property called RemoveAllCommand.'
        /// </summary>
        /// <value>The `RemoveAllCommand` is an `ICommand` that is used to remove all favorite searches.</value>
        public ICommand RemoveAllCommand { get; }

        /// <summary>
        /// 'The FavoriteSearchRoot class is a subclass of the ParentItemBase class that has an ICommand property called RemoveAllCommand, which is used to remove all favorite searches.'
        /// </summary>
        public FavoriteSearchRoot()
        {
            // Removing this node only hides the Favorite Searches branch; the stored searches are
            // not touched here.
            Id = "IFavoriteSearchRootItem";
            Title = "IFavoriteSearchRootItem";
            RemoveAllCommand = ReactiveCommand.Create(OnRemoveAll);
            RemoveNodeCommand = ReactiveCommand.Create(() =>
            {
                NodeTreeViewModel.Instance.HideNodeTreeItem("FavoriteSearches");
            });
        }

        /// <summary>
        /// 'The function OnRemoveAll() asynchronously removes all stored favorite searches and clears the list of children.'
        /// </summary>
        private async void OnRemoveAll()
        {
            // Nothing is cleared unless the user picks the primary button of the dialog.
            ContentDialogResult result = await Utils.ShowQuestion("Remove All Favorites: ", "Are you sure you want to remove All Stored Favorite Searches?");
            if (result != ContentDialogResult.Primary)
            {
                return;
            }
            Children.Clear();
            elvezoOptions.Instance.SearchStoreOption.RemoveAllFavoriteSearchStores();
        }

        /// <summary>
        /// Records a search as the most recent favorite. A child with the same field and value is
        /// refreshed, and a child with only the same value takes over the new field. Otherwise a
        /// new entry is made. In every case the entry ends at the top and the options are saved.
        /// </summary>
        public void Add(string field, string value, List<SearchBlockViewModel> searchBlocks = null)
        {
            IChildItemBase favoriteSearch = null;
            IChildItemBase sameValue = null;
            // Every child is cast to FavoriteSearchItem. The loop stops at the first child whose
            // value matches, whether or not its field does.
            foreach (IChildItemBase child in Children)
            {
                if (field == ((FavoriteSearchItem)child).Field && value == ((FavoriteSearchItem)child).Value)
                {
                    favoriteSearch = child;
                    break;
                }
                else if (value == ((FavoriteSearchItem)child).Value)
                {
                    sameValue = child;
                    break;
                }
            }

            if(favoriteSearch is not null)
            {
                ((FavoriteSearchItem)favoriteSearch).SearchBlocks = searchBlocks;
                // A null searchBlocks empties the stored blocks instead of keeping the old ones; a
                // stored list that is already null stays null.
                if (searchBlocks is not null)
                {
                    ((FavoriteSearchItem)favoriteSearch).Model.SearchBlocks = searchBlocks.Select(x => x.SearchBlock).ToList();
                }
                else
                {
                    ((FavoriteSearchItem)favoriteSearch).Model.SearchBlocks?.Clear();
                }

                Children.Remove(favoriteSearch);// remove item wherever been.
                Children.Insert(0, favoriteSearch);// move item to top since it's the most recent searched.
            }
            else if(sameValue is not null)
            {
                ((FavoriteSearchItem)sameValue).SearchBlocks = searchBlocks;
                ((FavoriteSearchItem)sameValue).Field = field;
                ((FavoriteSearchItem)sameValue).Model.Field = field;
                if (searchBlocks is not null)
                {
                    ((FavoriteSearchItem)sameValue).Model.SearchBlocks = searchBlocks.Select(x => x.SearchBlock).ToList();
                }
                else
                {
                    ((FavoriteSearchItem)sameValue).Model.SearchBlocks?.Clear();
                }

                Children.Remove(sameValue);
                Children.Insert(0, sameValue);
            }
            else
            {
                // The stored list may be null here, so it is created before the first add.
                if (elvezoOptions.Instance.SearchStoreOption.FavoriteSearchStores == null)
                {
                    elvezoOptions.Instance.SearchStoreOption.FavoriteSearchStores = new List<NodeTreeStoreItem>();
                }

                // The same model object goes to the tree item and to the stored list, so later
                // edits through the item reach the saved entry.
                NodeTreeStoreItem Model = new NodeTreeStoreItem
                {
                    Field = field,
                    Value = value
                };
                if (searchBlocks is not null)
                {
                    Model.SearchBlocks = searchBlocks.Select(x => x.SearchBlock).ToList();
                }

                Children.Insert(0, new FavoriteSearchItem()
                {
                    Title = value,
                    Field = field,
                    Value = value,
                    FontSize = FontSize,
                    Model = Model,
                    SearchBlocks = searchBlocks,
                    IsStayingOnSelect = false
                });
                // The tree inserts at the top while the store appends at the end, so the two
                // orders can differ.
                elvezoOptions.Instance.SearchStoreOption.FavoriteSearchStores.Add(Model);
            }
            // Saved on every call, so a moved or refreshed entry is persisted as well.
            elvezoOptions.Instance.SaveSearchStoreOption();
        }

        internal void Remove(FavoriteSearchItem favoriteSearchItem)
        {
            // Exceptions are swallowed. The child leaves the tree first, so it stays removed even
            // if the stored list is null or the save throws.
            try
            {
                Children.Remove(favoriteSearchItem);
                elvezoOptions.Instance.SearchStoreOption.FavoriteSearchStores.Remove(favoriteSearchItem.Model);
                elvezoOptions.Instance.SaveSearchStoreOption();
            }
            catch (Exception)
            {
            }
        }
    }
}
