/*
 * The Wwise node of the navigation tree. It holds a most-recent-first list of WwiseItem children,
 * each wrapping an arbitrary value shown by its ToString text. It also builds an options menu that
 * ends with an entry hiding the node.
 */
using System.Collections.Generic;
using elvezo.Model;
using elvezo.Model.Interface;
using elvezo.Model.Menu;
using elvezo.ViewModels;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Menus;
using elvezo.ViewModels.Tools;
using ReactiveUI;


namespace elvezo.Models.NodeTree;

#nullable enable

/// <summary>
/// This is a Wwise child item that displays inside Wwise
/// </summary>
public class WwiseItem : ChildItemBase
{
    public object Value;
}

public class WwiseRoot : ParentItemBase, IWwiseRootItem
{
    public List<BHMenuItemBase> OptionMenuItems { get; set; }

    public WwiseRoot() : base()
    {
        this.Id = "IWwiseRootItem";
        this.Title = "IWwiseRootItem";
        OptionMenuItems = NodeTreeOptionMenuItemProvider.GetWwiseOptionMenuItems();
        OptionMenuItems.Add(new BHMenuSeparator());
        OptionMenuItems.Add(new BHMenuItem(){Text = "Remove 'Wwise' Node", Command = ReactiveCommand.Create(() =>
        {
            NodeTreeViewModel.Instance.HideNodeTreeItem("Wwise");
        })});
    }

    /// <summary>
    /// Puts value at the top of the list; a child already holding the same object is moved up
    /// instead of duplicated. The == is reference equality on object, and every child must be a
    /// WwiseItem. If MaxShownWwise parses as an integer, that limit is then applied through
    /// ResetMaxShownItems; otherwise no limit is applied.
    /// </summary>
    public void Add(object value)
    {
        IChildItemBase? existing = null;
        foreach (var child in Children)
        {
            if (value == ((WwiseItem)child).Value)
            {
                existing = child;
                break;
            }
        }

        if (existing != null)
        {
            Children.Remove(existing);
            Children.Insert(0, existing);
        }
        else
        {
            Children.Insert(0, new WwiseItem() { Title = value.ToString(), Value = value });
        }

        if (int.TryParse(elvezoOptions.Instance.NodeTreeOption.MaxShownWwise, out var max))
        {
            ResetMaxShownItems(max);
        }
    }
}
