/*
 * Module child node that adds nothing beyond ChildItemBase.
 */
namespace elvezo.Models.NodeTree
{
    public class ModuleItem : Model.ChildItemBase
    {
    }
}
