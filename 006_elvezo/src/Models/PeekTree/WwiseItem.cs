/*
 * A Wwise list entry carrying the object that WwiseRoot.Add matches on.
 */
using elvezo.Model;
using elvezo.Model.Interface;

namespace elvezo.Models.PeekTree;

public class WwiseItem : ChildItemBase, IChildItemBase
{
    public object Value;
}
