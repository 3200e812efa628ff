/*
 * A file node of the browser tree with no members of its own; all its behavior comes from
 * Model.ChildItemBase.
 */
using elvezo.Model.Enum;
using elvezo.Model.Interface;
using elvezo.ViewModels.Tools;

namespace elvezo.Models.NodeTree
{
    public class BrowserFileItem : Model.ChildItemBase, IBrowserFileItem
    {
    }
}
