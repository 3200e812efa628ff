/*
 * A library node under an SESItem that adds its own library filter to the search bar once per
 * title and forwards searches to that parent. OnSearch awaits the parent's library-scoped search
 * with this Id, and OnNextSearch delegates paging to the parent. Both return null when Parent is
 * unset.
 */
using System.Linq;
using System.Threading;
using elvezo.Model.Enum;
using elvezo.Model.Interface;
using elvezo.ViewModels;
using elvezo.ViewModels.Tools;
using System.Threading.Tasks;

namespace elvezo.Models.NodeTree;

public class SESChildItem : StoreItem
{
    public SESItem? Parent;
    
    private int _TotalSounds = 0;

    public override void PutIntoSearchBlock()
    {
        // The duplicate check matches Title and BELONGSIN, not Id, so same-named libraries share
        // one block.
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
    
    public SESChildItem() : base()
    {
    }

    public async Task<string> OnSearch(CancellationTokenSource cts,string searchWord)
    {
        if (Parent == null)
        {
            return null;
        }
        
        // Passes no limit or extra field filters; the parent's call is awaited, so the result
        // arrives as a Task.
        return await Parent!.OnSearchForLibrary(cts, searchWord, Id);
    }
    
    public string OnNextSearch(CancellationTokenSource cts)
    {
        if (Parent == null)
        {
            return null;
        }
        
        return Parent!.OnNextSearch(cts);
    }
}
