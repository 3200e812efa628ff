/*
 * Stores a saved search in the node tree. ShowAllBlocksCommand puts the stored fields, blocks and
 * search word back into the search bar and runs the search. RemoveCommand asks for confirmation,
 * then drops the item from the favorite searches list.
 */
using Newtonsoft.Json;
using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.Models.Options;
using elvezo.Services;
using elvezo.ViewModels;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Tools;
using System.Collections.Generic;
using System.IO;
using System.Windows.Input;

using DataTable = System.Data.DataTable;
using ReactiveUI;
using Avalonia.Layout;

namespace elvezo.Models.NodeTree;

public class FavoriteSearchItem : ChildItemBase
{
    public ICommand RemoveCommand { get; }
    public ICommand ShowAllBlocksCommand { get; }
    public string Field;
    public string Value;

    public NodeTreeStoreItem Model;
    public List<SearchBlockViewModel> SearchBlocks;

    public FavoriteSearchItem()
    {
        RemoveCommand = ReactiveCommand.Create(OnRemove);
        ShowAllBlocksCommand = ReactiveCommand.Create(OnShowAllBlocksAndSearch);
    }
    private void OnShowAllBlocksAndSearch()
    {
        // Field is split on spaces with empty entries dropped, so "cat  desc" yields two fields.
        SearchBarViewModel.Instance.SetSearchFields(Field.Split(new string[] { " " }, System.StringSplitOptions.RemoveEmptyEntries), SearchBlocks, true);
        SearchBarViewModel.Instance.SearchWord = Value;
        ResultsViewModel.Instance.DoSearchWithExtraField(PeekItemType.Search);
    }
    private async void OnRemove()
    {
        var answer = await Utils.ShowQuestion("Are you sure you want remove this item?", "");
        if (answer != FluentAvalonia.UI.Controls.ContentDialogResult.Primary)
        {
            return;
        }
        NodeTreeViewModel.Instance.FavoriteSearches.Remove(this);
    }
}
