/*
 * Keeps a most-recent-first list of Wwise values. Add moves a known value to the top or inserts a
 * new entry there, then trims the list when the MaxShownWwise option parses as a number.
 */
using elvezo.Model;
using elvezo.Model.Interface;
using elvezo.Model.Menu;
using elvezo.ViewModels;
using elvezo.ViewModels.Menus;
using System.Collections.Generic;

namespace elvezo.Models.PeekTree;

public class WwiseRoot : ParentItemBase, IWwiseRootItem
{
    //Menu Options
    public List<BHMenuItemBase> OptionMenuItems { get; set; }

    public WwiseRoot()
    {
        Id = "IWwiseRootItem";
        Title = "IWwiseRootItem";
        OptionMenuItems = NodeTreeOptionMenuItemProvider.GetWwiseOptionMenuItems();
    }

    public void Add(object value)
    {
        IChildItemBase item = null;
        foreach (var child in Children)
        {
            // object == compares references, so an equal but distinct instance, such as another
            // boxed number, is added as a new entry.
            if (value == ((WwiseItem)child).Value)
            {
                item = child;
                break;
            }
        }

        if (item != null)
        {
            Children.Remove(item);
            Children.Insert(0, item);
        }
        else
            Children.Insert(0, new WwiseItem { Title = value.ToString(), Value = value });

        int number;
        if (int.TryParse(elvezoOptions.Instance.NodeTreeOption.MaxShownWwise, out number))
        {
            ResetMaxShownItems(number);
        }
    }
}
