/*
 * Declares a browser model type that adds no members to ParentItemBase and only marks it as
 * IBrowserModel.
 */
using elvezo.Model.Interface;

namespace elvezo.Models.PeekTree;

public class BrowserModel : ParentItemBase, IBrowserModel
{
}
