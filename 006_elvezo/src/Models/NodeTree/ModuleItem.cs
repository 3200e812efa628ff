/*
 * Child node type for modules that adds nothing to ChildItemBase.
 */
using elvezo.Model;
using elvezo.Model.Interface;

namespace elvezo.Models.NodeTree;

public class ModuleItem : ChildItemBase
{
}
