/*
 * An observable collection type for GroupItem objects, with an empty constructor and a copying
 * constructor.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace elvezo.Models.NodeTree;

public class GroupItems : ObservableCollection<GroupItem>
{
    public GroupItems()
    {
    }

    public GroupItems(IEnumerable<GroupItem> collection) : base(collection)
    {
    }
}
