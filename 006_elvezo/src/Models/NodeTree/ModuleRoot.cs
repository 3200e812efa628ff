/*
 * Root node for modules whose Id and Title are both the interface name.
 */
using elvezo.Model.Interface;
using ReactiveUI;

namespace elvezo.Models.NodeTree;

public class ModuleRoot : ParentItemBase, IModuleRootItem
{
    public ModuleRoot()
    {
        Id = nameof(IModuleRootItem);
        Title = nameof(IModuleRootItem);
    }
}
