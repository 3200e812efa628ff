/*
 * Represents one library node under a SESItem, keeping its artwork and sound count and forwarding
 * searches to Parent, with null when there is no Parent. OnSearch is asynchronous and, unlike
 * PSEChildItem, passes no page size or extra filters.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using elvezo.CPM;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.Model.Interface;
using elvezo.ViewModels;
using elvezo.ViewModels.Tools;
using FluentAvalonia.UI.Controls;
using Newtonsoft.Json.Linq;
using ReactiveUI;
using DynamicData;
using System.Reactive.Concurrency;
using Newtonsoft.Json;

namespace elvezo.Models.NodeTree;

public class SESChildItem : StoreItem
{
    public SESItem Parent;

    public override void PutIntoSearchBlock()
    {
        // A block is added only when none with this Title and Library type exists yet, so repeated
        // calls do not add duplicates.
        var svb =
            SearchBarViewModel.Instance.SearchBlocks.Where(x => x.Field == Title && x.Type == PeekItemType.Library)
                .FirstOrDefault();
        if (svb != null) return;

        SearchBarViewModel.Instance.SearchBlocks.Add(new SearchBlockViewModel(Id, "library", Title, "", PeekItemType.Library));
    }
    
    private string _ArtworkUrl = "";
    public string ArtworkUrl
    {
        get => _ArtworkUrl;
        set => _ArtworkUrl = value;
    }
    
    private string _ArtworkPath = "";
    public string ArtworkPath
    {
        get => _ArtworkPath;
        set => _ArtworkPath = value;
    }
    
    private int _TotalSounds = 0;
    public int TotalSounds
    {
        get => _TotalSounds;
        set => _TotalSounds = value;
    }

    public SESChildItem()
    {
    }

    /// <summary>
    /// Awaits the parent's search scoped to this library's Id and returns its result unchanged,
    /// which may be null.
    /// </summary>
    public async Task<string?> OnSearch(CancellationTokenSource cts, string searchWord)
    {
        if (Parent == null) return null;
        return await Parent.OnSearchForLibrary(cts, searchWord, Id);
    }

    public string? OnNextSearch(CancellationTokenSource cts)
    {
        if (Parent == null) return null;
        // Paging state is kept in Parent; this child only forwards the call with its token source.
        return Parent.OnNextSearch(cts);
    }
}
