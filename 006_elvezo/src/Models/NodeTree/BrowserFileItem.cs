using elvezo.Model;
using elvezo.Model.Interface;

namespace elvezo.Models.NodeTree;

/// <summary>
/// Represents a file item in a browser item tree structure, encapsulating metadata and associated properties.
/// </summary>
public class BrowserFileItem : ChildItemBase, IBrowserFileItem
{
    /// <summary>
    /// Adds no members of its own; all state and behaviour come from ChildItemBase.
    /// </summary>
    public BrowserFileItem() { }
}
