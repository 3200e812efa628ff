/*
 * Represents one library or sub-library under a PSEItem and routes its searches through that
 * parent. PutIntoSearchBlock adds a library filter to the shared search bar once per title.
 * OnSearch scopes a search to this Id with a limit of 100, while OnNextSearch pages with the
 * parent's stored token. Both return null when Parent is unset.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using elvezo.Model.Enum;
using elvezo.Model.Interface;
using elvezo.ViewModels;
using elvezo.ViewModels.Tools;

namespace elvezo.Models.NodeTree;

public class PSEChildItem : StoreItem
{
    public PSEItem? Parent;
    
    private int _TotalSounds = 0;

    public override void PutIntoSearchBlock()
    {
        // The duplicate check matches Title and BELONGSIN, not Id, so two libraries with the same
        // name get only one block.
        var exist = SearchBarViewModel.Instance.SearchBlocks
            .Where(x=>x.Field == Title && x.Type == PeekItemType.BELONGSIN)
            .FirstOrDefault();
        if (exist != null)
        {
            return;
        }
        
        SearchBarViewModel.Instance.SearchBlocks
            .Add(new SearchBlockViewModel(Id, "library", Title, "", PeekItemType.BELONGSIN));
    }

    public string ArtworkUrl { get => _ArtworkUrl; set => _ArtworkUrl = value; }
    public string ArtworkPath { get => _ArtworkPath; set => _ArtworkPath = value; }
    
    public int TotalSounds { get => _TotalSounds; set => _TotalSounds = value; }

    private string _ArtworkUrl = "";
    private string _ArtworkPath = "";
    
    public PSEChildItem() : base()
    {
    }

    public string? OnSearch(CancellationTokenSource cts,string searchWord, List<KeyValuePair<string, string>>? extraFieldValuePairs)
    {
        if (Parent == null)
        {
            return null;
        }
        
        // Paging state lives in the parent, so a later OnNextSearch continues this library's
        // results until another search resets the token.
        return Parent!.OnSearchForLibrary(cts, searchWord, Id, 100, extraFieldValuePairs);
    }
    
    public string? OnNextSearch(CancellationTokenSource cts)
    {
        if (Parent == null)
        {
            return null;
        }
        
        return Parent!.OnNextSearch(cts);
    }
}
