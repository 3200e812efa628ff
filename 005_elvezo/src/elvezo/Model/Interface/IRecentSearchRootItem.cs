namespace elvezo.Model.Interface
{
    /// <summary>
    /// Root node of the recent searches.
    /// </summary>
    public interface IRecentSearchRootItem : IRootItem, IParentItem, IChildItemBase
    {
    }
}
