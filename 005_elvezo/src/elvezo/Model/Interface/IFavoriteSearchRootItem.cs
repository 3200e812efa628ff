namespace elvezo.Model.Interface
{
    /// <summary>
    /// Root node of the saved favourite searches.
    /// </summary>
    public interface IFavoriteSearchRootItem : IRootItem, IParentItem, IChildItemBase
    {
    }
}
