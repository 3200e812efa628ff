namespace elvezo.Model.Interface
{
    /// <summary>
    /// Root node of the recent paths.
    /// </summary>
    public interface IPathRootItem : IRootItem, IParentItem, IChildItemBase
    {
    }
}
