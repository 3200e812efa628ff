namespace elvezo.Model.Interface
{
    /// <summary>
    /// Root node of the modules.
    /// </summary>
    public interface IModuleRootItem : IRootItem, IParentItem, IChildItemBase
    {
    }
}
