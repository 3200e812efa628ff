/*
 * A browser tree model type with no members beyond what ParentItemBase provides.
 */
using elvezo.Model.Interface;

namespace elvezo.Models.NodeTree
{
    public class BrowserModel : ParentItemBase, IBrowserModel
    {
    }
}
