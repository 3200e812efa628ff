namespace elvezo.Model.Interface
{
    /// <summary>
    /// Folder node inside a collection.
    /// </summary>
    public interface IFolderItem : IParentItem, IChildItemBase
    {
    }
}
