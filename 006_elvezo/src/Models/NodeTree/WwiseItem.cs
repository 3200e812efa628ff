/*
 * Keeps a most-recent-first list of Wwise values under a node-tree root. WwiseRoot sets a fixed id
 * and title and builds its option menu from the shared provider. It then appends a separator and
 * an entry that hides the "Wwise" node. Add moves a known value to the top or inserts a new
 * WwiseItem there, then trims the list to the configured maximum.
 */
using ReactiveUI;
using elvezo.Model;
using elvezo.Model.Interface;
using static System.Net.Mime.MediaTypeNames;
using System.Reactive.Linq;
using elvezo.ViewModels.Tools;
using elvezo.ViewModels.Documents;
using System.Collections.Generic;
using elvezo.ViewModels.Menus;
using Avalonia.Controls;
using elvezo.ViewModels;
using elvezo.Model.Menu;
using elvezo.Services;
using System.Security.AccessControl;

namespace elvezo.Models.NodeTree
{
    // ************************************
    // *********** ITEM
    // ************************************
    public class WwiseItem : ChildItemBase, IChildItemBase
    {
        /// <summary>
        /// Compared by reference in WwiseRoot.Add; its ToString gives the item's title.
        /// </summary>
        public object Value;
    }


    // ************************************
    // *********** ROOT ITEM
    // ************************************

    public class WwiseRoot : ParentItemBase, IWwiseRootItem
    {
        public WwiseRoot()
        {
            Id = "IWwiseRootItem";
            Title = "IWwiseRootItem";

            OptionMenuItems = NodeTreeOptionMenuItemProvider.GetWwiseOptionMenuItems();
            OptionMenuItems.Add(new BHMenuSeparator());
            OptionMenuItems.Add(new BHMenuItem()
                                {
                                    Text = "Remove 'Wwise' Node",
                                    Command = ReactiveCommand.Create(() =>
                                    {
                                        NodeTreeViewModel.Instance.HideNodeTreeItem("Wwise");
                                    })
                                });
        }

        public List<BHMenuItemBase> OptionMenuItems { get; set; }

        public void Add(object value)
        {
            // check if tag already exists
            IChildItemBase existingItem = null;
            foreach (var child in Children)
            {
                // Both operands are typed object, so this tests reference identity: an equal but
                // distinct value does not match and becomes a new item. Every child must be a
                // WwiseItem for the cast.
                if (value == ((WwiseItem)child).Value)
                {
                    existingItem = child;
                    break;
                }
            }
            if (existingItem != null)
            {
                Children.Remove(existingItem);
                Children.Insert(0, existingItem);
                }
            else
            {
                Children.Insert(0, new WwiseItem() { Title = value.ToString(), Value = value});
            }

            int maxTags;
            // A MaxShownWwise setting that does not parse as an integer skips the trim and leaves
            // the list as it is.
            if (int.TryParse(elvezoOptions.Instance.NodeTreeOption.MaxShownWwise, out maxTags))
            {
                ResetMaxShownItems(maxTags);
            }
        }
    }
}
