/*
 * Group tree root joining the root, parent and child contracts, plus an add command.
 */
using System.Windows.Input;

namespace elvezo.Model.Interface
{
    public interface IGroupRootItem : IRootItem, IParentItem, IChildItemBase
    {
        ICommand AddCommand { get; }
    }
}
