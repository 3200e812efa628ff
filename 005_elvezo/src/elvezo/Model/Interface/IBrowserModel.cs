namespace elvezo.Model.Interface
{
    /// <summary>
    /// Top-level node of the file-browser tree (drives and folders).
    /// </summary>
    public interface IBrowserModel : IRootItem, IParentItem, IChildItemBase
    {
    }
}
