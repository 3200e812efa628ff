using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace elvezo.Models.NodeTree
{
    /// <summary>
    /// 'The GroupItems class extends ObservableCollection and has a constructor that takes an enumerable of GroupItem objects as a parameter.'
    /// </summary>
    public class GroupItems : ObservableCollection<GroupItem>
    {
        /// <summary>
        /// 'The GroupItems class has a constructor that creates an empty collection.'
        /// </summary>
        public GroupItems()
        {
        }

        /// <summary>
        /// 'The GroupItems class has a constructor that takes an enumerable of GroupItem objects as a parameter.'
        /// </summary>
        public GroupItems(IEnumerable<GroupItem> collection) : base(collection)
        {
        }
    }
}
