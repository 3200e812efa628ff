namespace elvezo.Model.Interface
{
    /// <summary>
    /// Root node of the cloud packs or of a sound store.
    /// </summary>
    public interface ICloudPackRootItem : IRootItem, IParentItem, IChildItemBase
    {
    }
}
