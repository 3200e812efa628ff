/*
 * Keeps the recent-search tree and the stored RecentSearchStores in the same newest-first order.
 * Add finds an existing entry by field and value or by value alone, updates its search blocks and
 * moves it to the front of both lists. Otherwise it creates a new model and item at the front of
 * each. It then trims the tree to the MaxShownRSearches option and saves the store; Remove drops
 * an entry from both and saves.
 */
using elvezo.Model;
using elvezo.Model.Interface;
using elvezo.ViewModels;
using elvezo.ViewModels.Menus;
using System;
using System.Collections.Generic;
using System.Linq;

namespace elvezo.Models.PeekTree
{
    public class RecentSearchRoot : ParentItemBase, IRecentSearchRootItem
    {
        public List<Model.Menu.BHMenuItemBase> OptionMenuItems { get; set; }
        
        public RecentSearchRoot()
        {
            Id = "IRecentSearchRootItem";
            Title = "IRecentSearchRootItem";
            OptionMenuItems = NodeTreeOptionMenuItemProvider.GetRecentSearchesOptionMenuItems();
        }

        /// <summary>
        /// Rebuilds the option menu list from the provider, replacing the earlier list.
        /// </summary>
        public void RefreshOptionMenu()
        {
            OptionMenuItems = NodeTreeOptionMenuItemProvider.GetRecentSearchesOptionMenuItems();
        }

        /// <summary>
        /// The scan stops at the first child whose value matches, whether or not its field also
        /// matches, and every child is cast to RecentSearchItem. With children ("Name","dog") then
        /// ("Desc","dog"), Add("Desc","dog") stops at the first and takes the value-only branch,
        /// which rewrites that entry's field to "Desc".
        /// </summary>
        public async void Add(string field, string value, List<SearchBlockViewModel> searchBlocks = null)
        {
            // 이미 존재하고 있는지 확인...
            IChildItemBase xItem1 = null;
            IChildItemBase xItem2 = null;
            foreach (IChildItemBase item in Children)
            {
                if (field == ((RecentSearchItem)item).Field && value == ((RecentSearchItem)item).Value)
                {
                    xItem1 = item;
                    break;
                }
                else if (value == ((RecentSearchItem)item).Value)
                {
                    xItem2 = item;
                    break;
                }
            }

            // 있으면...
            if (xItem1 != null)
            {
                ((RecentSearchItem)xItem1).SearchBlocks = searchBlocks;
                // Given blocks replace the model's list; null clears it, and a null model list is
                // left as it is.
                if (searchBlocks != null)
                {
                    ((RecentSearchItem)xItem1).Model.SearchBlocks = searchBlocks.Select(x => x.SearchBlock).ToList();
                }
                else
                {
                    ((RecentSearchItem)xItem1).Model.SearchBlocks?.Clear();
                }
                // Remove followed by Insert at 0 moves the same object to the front, in both the
                // tree and the store.
                Children.Remove(xItem1);
                Children.Insert(0, xItem1);
                elvezoOptions.Instance.SearchStoreOption.RecentSearchStores.Remove(((RecentSearchItem)xItem1).Model);
                elvezoOptions.Instance.SearchStoreOption.RecentSearchStores.Insert(0, ((RecentSearchItem)xItem1).Model);
            }
            else
            if (xItem2 != null)
            {
                ((RecentSearchItem)xItem2).SearchBlocks = searchBlocks;
                ((RecentSearchItem)xItem2).Field = field;
                ((RecentSearchItem)xItem2).Model.Field = field;
                if (searchBlocks != null)
                {
                    ((RecentSearchItem)xItem2).Model.SearchBlocks = searchBlocks.Select(x => x.SearchBlock).ToList();
                }
                else
                {
                    ((RecentSearchItem)xItem2).Model.SearchBlocks?.Clear();
                }
                
                // Title is not touched, since it equals the value that matched.
                Children.Remove(xItem2);
                Children.Insert(0, xItem2);
                elvezoOptions.Instance.SearchStoreOption.RecentSearchStores.Remove(((RecentSearchItem)xItem2).Model);
                elvezoOptions.Instance.SearchStoreOption.RecentSearchStores.Insert(0, ((RecentSearchItem)xItem2).Model);
            }
            else
            {
                // The store list may be null before the first search is recorded, so it is created
                // here.
                if (elvezoOptions.Instance.SearchStoreOption.RecentSearchStores == null) 
                    elvezoOptions.Instance.SearchStoreOption.RecentSearchStores = new List<Options.NodeTreeStoreItem>();

                var model = new Options.NodeTreeStoreItem()
                {
                    Field = field,
                    Value = value
                };

                // Without blocks, the new model keeps its default SearchBlocks.
                if (searchBlocks != null)
                {
                    model.SearchBlocks = searchBlocks.Select(x => x.SearchBlock).ToList();
                }

                Children.Insert(0, new RecentSearchItem()
                {
                    Title = value,
                    Field = field,
                    Value = value,
                    FontSize = FontSize,
                    Model = model,
                    SearchBlocks = searchBlocks,
                    IsStayingOnSelect = false
                });

                // New models are inserted first in both the store and the tree, so the two
                // orders match for new entries.
                elvezoOptions.Instance.SearchStoreOption.RecentSearchStores.Insert(0, model);
            }

            // 최대 허용 개수 넘을시...
            if (int.TryParse(elvezoOptions.Instance.NodeTreeOption.MaxShownRSearches, out int max)) 
                await ResetMaxShownItems(max);

            // Save runs after every add, whichever branch was taken; the awaited trim completes
            // synchronously.
            elvezoOptions.Instance.SaveSearchStoreOption();
        }

        /// <summary>
        /// Removal from the store is by reference and matches the Model object put there by Add. An
        /// exception is swallowed, but the store is still saved afterwards.
        /// </summary>
        internal void Remove(RecentSearchItem recentSearchItem)
        {
            try
            {
                Children.Remove(recentSearchItem);
                elvezoOptions.Instance.SearchStoreOption.RecentSearchStores.Remove(recentSearchItem.Model);
            }
            catch (Exception)
            {
            }
            
            elvezoOptions.Instance.SaveSearchStoreOption();
        }
    }
}
