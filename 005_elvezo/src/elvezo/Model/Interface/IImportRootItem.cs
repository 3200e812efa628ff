namespace elvezo.Model.Interface
{
    /// <summary>
    /// Root node of the imported folders.
    /// </summary>
    public interface IImportRootItem : IRootItem, IParentItem, IChildItemBase
    {
    }
}
