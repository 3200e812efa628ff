namespace elvezo.Model.Interface
{
    /// <summary>
    /// Tree node that holds child nodes; the node trees keep their top-level nodes under this type.
    /// </summary>
    public interface IParentItem : IChildItemBase
    {
    }
}
