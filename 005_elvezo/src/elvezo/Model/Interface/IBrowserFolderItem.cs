namespace elvezo.Model.Interface
{
    /// <summary>
    /// Folder node of the file-browser tree.
    /// </summary>
    public interface IBrowserFolderItem : IParentItem, IChildItemBase
    {
    }
}
