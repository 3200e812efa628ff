/*
 * A parent node for modules whose constructor sets Id and Title to the same fixed string.
 */
using elvezo.Models.PeekTree;
using elvezo.Model.Interface;

namespace elvezo.Models.PeekTree
{
    public class ModuleRoot : ParentItemBase, IModuleRootItem
    {
        public ModuleRoot()
        {
            Id = "IModuleRootItem";
            Title = "IModuleRootItem";
        }
    }
}
