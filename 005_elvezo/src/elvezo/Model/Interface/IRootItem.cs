namespace elvezo.Model.Interface
{
    /// <summary>
    /// Top-level node of a sidebar tree.
    /// </summary>
    public interface IRootItem : IChildItemBase
    {
    }
}
