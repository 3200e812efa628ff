namespace elvezo.Model.Interface
{
    /// <summary>
    /// Top-level node of the UCS categories tree.
    /// </summary>
    public interface IUCSModel : IRootItem, IParentItem, IChildItemBase
    {
    }
}
