using elvezo.Model;
using elvezo.Model.Interface;
using elvezo.ViewModels.Tools;
using Newtonsoft.Json;

namespace elvezo.Models.NodeTree;

/// <summary>
/// Model representation of a browser folder item, encapsulates metadata and relationships for browser-related folder structures.
/// </summary>
public class BrowserFolderItem : ParentItemBase, IBrowserFolderItem
{
    /// <summary>
    /// Adds this folder to the shared search bar as a filter block tagged BrowserFolder.
    /// </summary>
    public override void PutIntoSearchBlock()
    {
        // Each call appends a new block without checking for an existing one, so repeated calls
        // add duplicates.
        SearchBarViewModel.Instance.SearchBlocks.Add(new ViewModels.SearchBlockViewModel(Id, Title, "", "", Model.Enum.PeekItemType.BrowserFolder));
    }
}
