namespace elvezo.Model.Interface
{
    /// <summary>
    /// Root node of the transfers.
    /// </summary>
    public interface IXferRootItem : IRootItem, IParentItem, IChildItemBase
    {
    }
}
