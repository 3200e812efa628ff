/*
 * Module root node; it only fixes its Id and Title to "IModuleRootItem".
 */
using elvezo.Model.Interface;

namespace elvezo.Models.NodeTree
{
    public class ModuleRoot : ParentItemBase, IModuleRootItem
    {
        public ModuleRoot() : base()
        {
            Id = "IModuleRootItem";
            Title = "IModuleRootItem";
        }
    }
}
