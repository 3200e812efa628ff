namespace elvezo.Model.Interface
{
    /// <summary>
    /// UCS category node that holds its subcategories.
    /// </summary>
    public interface IUCSRootItem : IParentItem, IChildItemBase
    {
    }
}
