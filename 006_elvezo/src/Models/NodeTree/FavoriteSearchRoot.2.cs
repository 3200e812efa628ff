/*
 * Manages the list of favorite searches in the node tree and keeps it in step with the stored
 * favorites in the options. Add either updates an existing child or creates a child and a
 * NodeTreeStoreItem together, then saves the options. Remove and the remove-all command delete
 * from both the tree and the store. Every child is treated as a FavoriteSearchItem, and its Model
 * is the stored entry it mirrors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Concurrency;
using System.Windows.Input;
using elvezo.Database;
using elvezo.Helper;
using FluentAvalonia.UI.Controls;
using elvezo.Model;
using elvezo.Model.Interface;
using elvezo.ViewModels;
using elvezo.ViewModels.Tools;
using ReactiveUI;

namespace elvezo.Models.NodeTree;

public class FavoriteSearchRoot : ParentItemBase, IFavoriteSearchRootItem
{
    public ICommand RemoveAllCommand { get; }

    /// <summary>
    /// Id and Title are both the interface name string, not a user-visible label.
    /// </summary>
    public FavoriteSearchRoot()
    {
        Id = nameof(IFavoriteSearchRootItem);
        Title = nameof(IFavoriteSearchRootItem);

        RemoveAllCommand = ReactiveCommand.Create(OnRemoveAll);
        // Removing this root node only hides the "FavoriteSearches" tree entry; the stored
        // favorites stay.
        RemoveNodeCommand = ReactiveCommand.Create(() => { NodeTreeViewModel.Instance.HideNodeTreeItem("FavoriteSearches"); });
    }

    /// <summary>
    /// Nothing is removed unless the user confirms with the primary button of the dialog.
    /// </summary>
    private async void OnRemoveAll()
    {
        var res = await Utils.ShowQuestion("Remove All Favorites: ", "Are you sure you want to remove All Stored Favorite Searches?");

        if (res != ContentDialogResult.Primary)
            return;

        Children.Clear();

        elvezoOptions.Instance.SearchStoreOption.RemoveAllFavoriteSearchStores();
    }

    /// <summary>
    /// The loop stops at the first child whose Value matches, whether or not its Field matches too.
    /// For example, with children (A,"x") and (B,"x"), Add("B","x") takes the first child and
    /// rewrites its Field to B, leaving the second child untouched.
    /// </summary>
    public void Add(string field, string value, List<SearchBlockViewModel>? searchBlocks = null)
    {
        IChildItemBase? childItemBase = null;
        IChildItemBase? childItemBase2 = null;
        foreach (var item in Children)
        {
            // Every child is cast to FavoriteSearchItem, so a child of any other type throws
            // InvalidCastException here.
            if (field == ((FavoriteSearchItem)item).Field && value == ((FavoriteSearchItem)item).Value)
            {
                childItemBase = item;
                break;
            }

            if (value == ((FavoriteSearchItem)item).Value)
            {
                childItemBase2 = item;
                break;
            }
        }

        if (childItemBase != null)
        {
            ((FavoriteSearchItem)childItemBase).SearchBlocks = searchBlocks;
            // A null searchBlocks clears the stored blocks in place rather than replacing the
            // list.
            if (searchBlocks != null)
            {
                ((FavoriteSearchItem)childItemBase).Model.SearchBlocks = searchBlocks.Select(x => x.SearchBlock).ToList();
            }
            else
            {
                ((FavoriteSearchItem)childItemBase).Model.SearchBlocks?.Clear();
            }
            // Removing and reinserting at index 0 moves the matched entry to the top of the tree.
            Children.Remove(childItemBase);
            Children.Insert(0, childItemBase);
        }
        else if (childItemBase2 != null)
        {
            ((FavoriteSearchItem)childItemBase2).SearchBlocks = searchBlocks;
            ((FavoriteSearchItem)childItemBase2).Field = field;
            ((FavoriteSearchItem)childItemBase2).Model.Field = field;
            if (searchBlocks != null)
            {
                ((FavoriteSearchItem)childItemBase2).Model.SearchBlocks = searchBlocks.Select(x => x.SearchBlock).ToList();
            }
            else
            {
                ((FavoriteSearchItem)childItemBase2).Model.SearchBlocks?.Clear();
            }
            Children.Remove(childItemBase2);
            Children.Insert(0, childItemBase2);
        }
        else
        {
            // The store list is created on first use, because the Add call below needs it.
            if (elvezoOptions.Instance.SearchStoreOption.FavoriteSearchStores == null)
                elvezoOptions.Instance.SearchStoreOption.FavoriteSearchStores = [];
            
            var store = new Models.Options.NodeTreeStoreItem
            {
                Field = field,
                Value = value
            };
            if (searchBlocks != null)
            {
                store.SearchBlocks = searchBlocks.Select(x => x.SearchBlock).ToList();
            }
            
            // New entries go to the top of the tree, but the store entry is appended at the end of
            // the stored list.
            Children.Insert(0, new FavoriteSearchItem
            {
                Title = value,
                Field = field,
                Value = value,
                FontSize = FontSize,
                Model = store,
                SearchBlocks = searchBlocks,
                IsStayingOnSelect = false
            });
            elvezoOptions.Instance.SearchStoreOption.FavoriteSearchStores.Add(store);
        }

        // Each of the three branches ends here, so every Add is saved.
        elvezoOptions.Instance.SaveSearchStoreOption();
    }

    internal void Remove(FavoriteSearchItem favoriteSearchItem)
    {
        // Any exception from the tree removal, the store removal or the save is caught and
        // ignored, so the caller gets no result.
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
