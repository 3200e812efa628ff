namespace elvezo.Model.Interface
{
    /// <summary>
    /// Root node of the played-files history.
    /// </summary>
    public interface IHistoryRootItem : IRootItem, IParentItem, IChildItemBase
    {
    }
}
