using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.Model.Interface;
using Newtonsoft.Json;

namespace elvezo.Models.NodeTree;

/// <summary>
/// Root level of browser data
/// </summary>
public class BrowserModel : ParentItemBase, IBrowserModel
{
    /// <summary>
    /// Root of the tree; adds nothing beyond ParentItemBase.
    /// </summary>
    public BrowserModel() : base() { }
}
