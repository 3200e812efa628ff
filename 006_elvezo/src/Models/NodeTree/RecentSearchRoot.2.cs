/*
 * Root of recent searches, newest first. The visible Children and the persisted RecentSearchStores
 * are reordered together so both stay newest first. Add chooses one of three cases: a matching
 * field and value moves that entry to the top, a matching value only overwrites that entry's field
 * and moves it, and anything else creates a new entry and record at the front. After the chosen
 * case, Children is trimmed to MaxShownRSearches and the store is saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using elvezo.Model;
using elvezo.Model.Interface;
using elvezo.Models.Options;
using elvezo.ViewModels;
using elvezo.ViewModels.Menus;
using elvezo.ViewModels.Tools;
using ReactiveUI;

namespace elvezo.Models.NodeTree
{
    public class RecentSearchRoot : ParentItemBase, IRecentSearchRootItem
    {
        public List<Model.Menu.BHMenuItemBase> OptionMenuItems { get; set; }
        public RecentSearchRoot() : base()
        {
            Id = "IRecentSearchRootItem";
            Title = "IRecentSearchRootItem";
            OptionMenuItems = NodeTreeOptionMenuItemProvider.GetRecentSearchesOptionMenuItems();
            OptionMenuItems.Add(new Model.Menu.BHMenuSeparator());
            OptionMenuItems.Add(new Model.Menu.BHMenuItem
            {
                Text = "Remove 'Recents' Node",
                Command = ReactiveCommand.Create(() => NodeTreeViewModel.Instance.HideNodeTreeItem("RecentSearches")),
            });
        }

        /// <summary>
        /// The list is rebuilt from the provider alone, so the separator and the "Remove 'Recents'"
        /// entry added in the constructor are not added again.
        /// </summary>
        public void RefreshOptionMenu()
        {
            OptionMenuItems = NodeTreeOptionMenuItemProvider.GetRecentSearchesOptionMenuItems();
        }

        /// <summary>
        /// The scan stops at the first child that matches either test. Example: with
        /// [("Name","rain")], Add("Tag","rain") changes that entry's field to "Tag" and moves it to
        /// the top, while Add("Name","snow") creates a new entry.
        /// </summary>
        public async void Add(string field, string value, List<SearchBlockViewModel> searchBlocks = null)
        {
            IChildItemBase duplicate = null;
            IChildItemBase duplicateValue = null;
            foreach (var item in Children)
            {
                if (field == ((RecentSearchItem)item).Field && value == ((RecentSearchItem)item).Value)
                {
                    duplicate = item
                        ; break;
                }
                if (value == ((RecentSearchItem)item).Value)
                {
                    duplicateValue = item;
                    break;
                }
            }

            if (duplicate != null)  // Remove and Insert First
            {
                ((RecentSearchItem)duplicate).SearchBlocks = searchBlocks;
                // A null searchBlocks clears the stored blocks instead of keeping the old ones.
                if (searchBlocks != null)
                {
                    ((RecentSearchItem)duplicate).Model.SearchBlocks = searchBlocks.Select(x => x.SearchBlock).ToList();
                }
                else
                {
                    ((RecentSearchItem)duplicate).Model.SearchBlocks?.Clear();
                }

                Children.Remove(duplicate);
                Children.Insert(0, duplicate);
                // The stored record is moved to the front as well, so the saved order matches the
                // tree.
                elvezoOptions.Instance.SearchStoreOption.RecentSearchStores.Remove(((RecentSearchItem)duplicate).Model);
                elvezoOptions.Instance.SearchStoreOption.RecentSearchStores.Insert(0, ((RecentSearchItem)duplicate).Model);
            }

            else if (duplicateValue != null)  // Remove and Replace
            {
                ((RecentSearchItem)duplicateValue).SearchBlocks = searchBlocks;
                ((RecentSearchItem)duplicateValue).Field = field;
                ((RecentSearchItem)duplicateValue).Model.Field = field;
                if (searchBlocks != null)
                {
                    ((RecentSearchItem)duplicateValue).Model.SearchBlocks = searchBlocks.Select(x => x.SearchBlock).ToList();
                }
                else
                {
                    ((RecentSearchItem)duplicateValue).Model.SearchBlocks?.Clear();
                }

                Children.Remove(duplicateValue);
                Children.Insert(0, duplicateValue);
                elvezoOptions.Instance.SearchStoreOption.RecentSearchStores.Remove(((RecentSearchItem)duplicateValue).Model);
                elvezoOptions.Instance.SearchStoreOption.RecentSearchStores.Insert(0, ((RecentSearchItem)duplicateValue).Model);
            }

            else  // Insert First and Save Recent Search Store Option
            {
                // The store list is created here only, when it is still null on the new-entry
                // path.
                if (elvezoOptions.Instance.SearchStoreOption.RecentSearchStores == null)
                {
                    elvezoOptions.Instance.SearchStoreOption.RecentSearchStores = new List<NodeTreeStoreItem>();
                }

                var item = new NodeTreeStoreItem { Field = field, Value = value };
                if (searchBlocks != null) item.SearchBlocks = searchBlocks.Select(x => x.SearchBlock).ToList();
                Children.Insert(0, new RecentSearchItem { Title = value, Field = field, Value = value, FontSize = FontSize, Model = item, SearchBlocks = searchBlocks, IsStayingOnSelect= false });

                // On an empty list, Insert(0) and Add give the same result.
                if (elvezoOptions.Instance.SearchStoreOption.RecentSearchStores.Count > 0)
                {
                    elvezoOptions.Instance.SearchStoreOption.RecentSearchStores.Insert(0, item);
                }
                else
                {
                    elvezoOptions.Instance.SearchStoreOption.RecentSearchStores.Add(item);
                }
            }

            // The trim only affects the visible Children; RecentSearchStores keeps every record.
            if (int.TryParse(elvezoOptions.Instance.NodeTreeOption.MaxShownRSearches, out int max))
            {
                await ResetMaxShownItems(max);
            }

            // The store is saved after every Add, whichever case ran.
            elvezoOptions.Instance.SaveSearchStoreOption();
        }

        /// <summary>
        /// Exceptions from either removal are swallowed, and the store is saved in every case.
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
            return;
        }
    }
}
