/*
 * Root of the recent searches section, kept in step with the stored RecentSearchStores list in the
 * options. Add moves a repeated search to the top of both lists, or inserts a new one at the
 * front, then trims the visible list and saves the search store.
 */
using System.Collections.Generic;
using System.Linq;
using elvezo.Models.Options;
using elvezo.Model;
using elvezo.Model.Interface;
using elvezo.Model.Menu;
using elvezo.ViewModels;
using elvezo.ViewModels.Menus;
using elvezo.ViewModels.Tools;
using ReactiveUI;

namespace elvezo.Models.NodeTree;

public class RecentSearchRoot : ParentItemBase, IRecentSearchRootItem
{
    public List<BHMenuItemBase> OptionMenuItems { get; set; }

    public RecentSearchRoot()
    {
        Id = nameof(IRecentSearchRootItem);
        Title = nameof(IRecentSearchRootItem);
        OptionMenuItems = NodeTreeOptionMenuItemProvider.GetRecentSearchesOptionMenuItems();
        OptionMenuItems.Add(new BHMenuSeparator());
        OptionMenuItems.Add(new BHMenuItem
        {
            Text = "Remove 'Recents' Node",
            Command = ReactiveCommand.Create(() => { NodeTreeViewModel.Instance.HideNodeTreeItem("RecentSearches"); })
        });
    }


    /// <summary>
    /// The rebuilt list has only the provider's items; the separator and hide entry added in the
    /// constructor are not appended again.
    /// </summary>
    public void RefreshOptionMenu()
    {
        OptionMenuItems = NodeTreeOptionMenuItemProvider.GetRecentSearchesOptionMenuItems();
    }

    /// <summary>
    /// The scan stops at the first child whose value matches. If its field matches too, its blocks
    /// are replaced and it moves to the front; if only the value matches, its field is rewritten as
    /// well. Example: with children ("Name","kick") and ("Tag","snare"), Add("Tag","kick") hits the
    /// first child and rewrites its field to Tag, while Add("Tag","snare") moves the second child
    /// to the front.
    /// </summary>
    public async void Add(string field, string value, List<SearchBlockViewModel>? searchBlocks = null)
    {
        IChildItemBase item = null;
        IChildItemBase childAdded = null;
        foreach (IChildItemBase recentSearchItem in Children)
        {
            if (field == (recentSearchItem as RecentSearchItem).Field &&
                value == (recentSearchItem as RecentSearchItem).Value)
            {
                item = recentSearchItem;
                break;
            }

            if (value == (recentSearchItem as RecentSearchItem).Value)
            {
                childAdded = recentSearchItem;
                break;
            }
        }

        if (item != null)
        {
            (item as RecentSearchItem).SearchBlocks = searchBlocks;
            // The model keeps the plain SearchBlock of each view model for saving; a null list
            // clears the stored blocks instead.
            if (searchBlocks != null)
            {
                (item as RecentSearchItem).Model.SearchBlocks =
                    searchBlocks.Select(x => x.SearchBlock).ToList();
            }
            else
            {
                (item as RecentSearchItem).Model.SearchBlocks?.Clear();
            }
            
            Children.Remove(item);
            Children.Insert(0, item);
            // The stored list is reordered the same way, so its order matches Children when saved.
            elvezoOptions.Instance.SearchStoreOption.RecentSearchStores.Remove((item as RecentSearchItem).Model);
            elvezoOptions.Instance.SearchStoreOption.RecentSearchStores.Insert(0, (item as RecentSearchItem).Model);
        }
        else if (childAdded != null)
        {
            (childAdded as RecentSearchItem).SearchBlocks = searchBlocks;
            (childAdded as RecentSearchItem).Field = field;
            (childAdded as RecentSearchItem).Model.Field = field;
            if (searchBlocks != null)
            {
                (childAdded as RecentSearchItem).Model.SearchBlocks =
                    searchBlocks.Select(x => x.SearchBlock).ToList();
            }
            else
            {
                (childAdded as RecentSearchItem).Model.SearchBlocks?.Clear();
            }
            Children.Remove(childAdded);
            Children.Insert(0, childAdded);
            elvezoOptions.Instance.SearchStoreOption.RecentSearchStores.Remove((childAdded as RecentSearchItem).Model);
            elvezoOptions.Instance.SearchStoreOption.RecentSearchStores.Insert(0, (childAdded as RecentSearchItem).Model);
        }
        else
        {
            // Creates the stored list on first use so the insert below has a target.
            if (elvezoOptions.Instance.SearchStoreOption.RecentSearchStores == null)
            {
                elvezoOptions.Instance.SearchStoreOption.RecentSearchStores = new List<NodeTreeStoreItem>();
            }

            var nodeTreeStoreItem = new NodeTreeStoreItem { Field = field, Value = value };
            if (searchBlocks != null)
            {
                nodeTreeStoreItem.SearchBlocks = searchBlocks.Select(x => x.SearchBlock).ToList();
            }
            Children.Insert(0, new RecentSearchItem
            {
                Title = value,
                Field = field,
                Value = value,
                FontSize = FontSize,
                Model = nodeTreeStoreItem,
                SearchBlocks = searchBlocks,
                IsStayingOnSelect = false
            });
            // Both branches place the new entry first in the stored list.
            if (elvezoOptions.Instance.SearchStoreOption.RecentSearchStores.Count > 0)
            {
                elvezoOptions.Instance.SearchStoreOption.RecentSearchStores.Insert(0, nodeTreeStoreItem);
            }
            else
            {
                elvezoOptions.Instance.SearchStoreOption.RecentSearchStores.Add(nodeTreeStoreItem);
            }
            
        }

        // Trimming affects Children only; RecentSearchStores keeps its entries. A non-numeric
        // setting skips trimming.
        if (int.TryParse(elvezoOptions.Instance.NodeTreeOption.MaxShownRSearches, out int maxShown))
        {
            await ResetMaxShownItems(maxShown);
        }
        elvezoOptions.Instance.SaveSearchStoreOption();
    }

    internal void Remove(RecentSearchItem recentSearchItem)
    {
        try
        {
            Children.Remove(recentSearchItem);
            elvezoOptions.Instance.SearchStoreOption.RecentSearchStores.Remove(recentSearchItem.Model);
        }
        catch (System.Exception e)
        {
        }

        // Saved even when the removal above threw.
        elvezoOptions.Instance.SaveSearchStoreOption();
    }
}
