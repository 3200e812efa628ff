/*
 * A folder node of the browser tree whose one override turns the folder into a search block on the
 * shared search bar.
 */
using elvezo.Model.Enum;
using elvezo.Model.Interface;
using elvezo.ViewModels;
using elvezo.ViewModels.Tools;

namespace elvezo.Models.NodeTree
{
    public class BrowserFolderItem : ParentItemBase, IBrowserFolderItem
    {
        /// <summary>
        /// Adds a folder-type block built from this node's Id and Title, with both text arguments
        /// empty; nothing checks for an existing block, so calling it twice adds two.
        /// </summary>
        public override void PutIntoSearchBlock()
        {
            SearchBarViewModel.Instance.SearchBlocks.Add(
                new SearchBlockViewModel(Id, Title, "", "", PeekItemType.Folder));
        }
    }
}
