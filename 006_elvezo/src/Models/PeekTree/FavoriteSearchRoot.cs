/*
 * Keeps the favorite-search list in the tree in step with the favorite search stores held in the
 * options singleton. Add either refreshes an entry that has the same value and moves it to the
 * top, or creates a new tree item and a new store record that share one NodeTreeStoreItem model.
 * Every Add path ends by saving the search store option. Remove and the remove-all command drop
 * entries from both the tree children and the stored list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using elvezo.Models.Options;
using elvezo.ViewModels;
using FluentAvalonia.Core;
using FluentAvalonia.UI.Controls;
using ReactiveUI;
using elvezo.Model;
using elvezo.Model.Interface;
using FavoriteSearchItem = elvezo.Models.NodeTree.FavoriteSearchItem;

namespace elvezo.Models.PeekTree;

public class FavoriteSearchRoot : ParentItemBase, IFavoriteSearchRootItem
{
    public ICommand RemoveAllCommand { get; }

    /// <summary>
    /// Id and Title both hold the literal text "IFavoriteSearchRootItem", produced by nameof.
    /// </summary>
    public FavoriteSearchRoot()
    {
        Id = nameof(IFavoriteSearchRootItem);
        Title = nameof(IFavoriteSearchRootItem);
        RemoveAllCommand = ReactiveCommand.Create(OnRemoveAll);
    }

    /// <summary>
    /// Any answer other than the primary button leaves both the tree and the stored favorites
    /// untouched.
    /// </summary>
    private async void OnRemoveAll()
    {
        if (await Utils.ShowQuestion("Remove All Favorites: ",
              "Are you sure you want to remove All Stored Favorite Searches?") is not ContentDialogResult.Primary)
            return;
        this.Children.Clear();
        elvezoOptions.Instance.SearchStoreOption.RemoveAllFavoriteSearchStores();
    }

    public void Add(string field, string value, List<SearchBlockViewModel> searchBlocks = null)
    {
        FavoriteSearchItem findCurrentNode = null;
        FavoriteSearchItem findFieldChange = null;
        // Stops at the first child whose value matches. If that child also has the same field, it
        // is an exact hit; otherwise it is a field change. Example: with children [(Name, kick),
        // (Tag, kick)], Add(Tag, kick) picks the first child as a field change, because the loop
        // breaks before it reaches the exact match.
        foreach (IChildItemBase item in Children)
        {
            // Every child must be a FavoriteSearchItem, or this cast throws.
            var fav = ((FavoriteSearchItem)item);
            if (field == fav.Field && value == fav.Value)
            {
                findCurrentNode = fav;
                break;
            }
            
            if (value == fav.Value)
            {
                findFieldChange = fav;
                break;
            }
        }
                
        if (findCurrentNode != null)
        {
            // The tree item keeps the view models, while the stored model keeps only their
            // SearchBlock values. A null argument clears the stored list in place instead of
            // replacing it.
            findCurrentNode.SearchBlocks = searchBlocks;
            if (searchBlocks != null)
                findCurrentNode.Model.SearchBlocks = searchBlocks.Select(x => x.SearchBlock).ToList();
            else
                findCurrentNode.Model.SearchBlocks?.Clear();
            
            // Removing the entry and inserting it again at index 0 moves it to the top of the
            // list.
            Children.Remove(findCurrentNode);
            Children.Insert(0, findCurrentNode);
        }
        else if (findFieldChange != null)
        {
            findFieldChange.SearchBlocks = searchBlocks;
            findFieldChange.Field = field;
            findFieldChange.Model.Field = field;
            if (searchBlocks != null)
                findFieldChange.Model.SearchBlocks = searchBlocks.Select(x => x.SearchBlock).ToList();
            else
                findFieldChange.Model.SearchBlocks?.Clear();
            
            Children.Remove(findFieldChange);
            Children.Insert(0, findFieldChange);
        }
        else
        {
            // New entries go to the top of the tree, but they are appended at the end of the
            // stored list.
            if (elvezoOptions.Instance.SearchStoreOption.FavoriteSearchStores == null)
                elvezoOptions.Instance.SearchStoreOption.FavoriteSearchStores = new List<NodeTreeStoreItem>();
            var node = new NodeTreeStoreItem
            {
                Field = field, Value = value
            };
            if (searchBlocks != null)
                node.SearchBlocks = searchBlocks.Select(x => x.SearchBlock).ToList();

            Children.Insert(0, new FavoriteSearchItem
            {
                Title = value,
                Field = field,
                Value = value,
                FontSize = this.FontSize,
                Model = node,
                SearchBlocks = searchBlocks,
                IsStayingOnSelect = false
            });
            elvezoOptions.Instance.SearchStoreOption.FavoriteSearchStores.Add(node);
        }
        elvezoOptions.Instance.SaveSearchStoreOption();
    }

    /// <summary>
    /// The tree child is removed first. If the stored removal or the save then throws, the
    /// exception is swallowed and the child stays gone from the tree.
    /// </summary>
    internal void Remove(FavoriteSearchItem favoriteSearchItem)
    {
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
