/*
 * Represents one purchased store library as a child node of a PSEItem, holding its artwork and
 * sound count. Searches go through Parent, which keeps the credentials and the paging token.
 * PutIntoSearchBlock adds this library as a search filter without duplicates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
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

namespace elvezo.Models.NodeTree;

public class PSEChildItem : StoreItem
{
    /// <summary>
    /// PSEItem.OnEnable sets this for both top-level and nested libraries; while it is null, both
    /// search methods return null.
    /// </summary>
    public PSEItem Parent;

    public override void PutIntoSearchBlock()
    {
        var svb =
            SearchBarViewModel.Instance.SearchBlocks.Where(x => x.Field == Title && x.Type == PeekItemType.Library)
                .FirstOrDefault();
        // Matching is by Title and Library type, so a second call, or another library with the
        // same Title, adds no second block.
        if (svb != null) return;

        SearchBarViewModel.Instance.SearchBlocks.Add(new SearchBlockViewModel(Id, "library", Title, "", PeekItemType.Library));
    }
    
    private string _ArtworkUrl = "";
    /// <summary>
    /// The remote image source for PSEItem.ReadImageFromPSE, while ArtworkPath names the cached
    /// file inside the images folder.
    /// </summary>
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

    public PSEChildItem()
    {
    }

    public string? OnSearch(CancellationTokenSource cts, string searchWord, List<KeyValuePair<string, string>>? extraFieldValuePairs)
    {
        if (Parent == null) return null;
        // Passes this library's Id with a fixed limit of 100; the parent clears and then resets
        // its paging token from the response.
        return Parent.OnSearchForLibrary(cts, searchWord, Id, 100, extraFieldValuePairs);
    }

    public string? OnNextSearch(CancellationTokenSource cts)
    {
        // The token lives in the parent, so this continues the most recent search started through
        // it, whichever node started it.
        if (Parent == null) return null;
        return Parent.OnNextSearch(cts);
    }
}
