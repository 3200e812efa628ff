namespace elvezo.Model.Interface
{
    /// <summary>
    /// One collection: a node that holds folders and files and is saved as a whole.
    /// </summary>
    public interface ICollectionItem : IParentItem, IChildItemBase
    {
    }
}
