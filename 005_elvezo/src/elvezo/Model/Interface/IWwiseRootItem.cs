namespace elvezo.Model.Interface
{
    /// <summary>
    /// Root node of the Wwise projects.
    /// </summary>
    public interface IWwiseRootItem : IRootItem, IParentItem, IChildItemBase
    {
    }
}
