namespace elvezo.Model.Interface
{
    /// <summary>
    /// Top-level node of the collections tree.
    /// </summary>
    public interface ICollectionModel : IRootItem, IParentItem, IChildItemBase
    {
    }
}
