/*
 * Folder node of the browser tree; PutIntoSearchBlock adds a Folder-typed search block, built from
 * its Id and Title, to the shared search bar.
 */
using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.Model.Interface;
using elvezo.ViewModels;
using elvezo.ViewModels.Tools;

namespace elvezo.Models.PeekTree;

public class BrowserFolderItem : ParentItemBase, IBrowserFolderItem
{
    public override void PutIntoSearchBlock()
    {
        SearchBarViewModel.Instance.SearchBlocks.Add(new SearchBlockViewModel(Id, Title, "", "", PeekItemType.Folder));
    }
}
