/*
 * A tree leaf for modules that adds nothing to ChildItemBase.
 */
using elvezo.Model;
using elvezo.Model.Interface;
using elvezo.ViewModels;

namespace elvezo.Models.PeekTree
{
    public class ModuleItem : ChildItemBase
    {
    }
}
