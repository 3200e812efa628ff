namespace elvezo.Model.Interface
{
    /// <summary>
    /// File node inside a collection.
    /// </summary>
    public interface IFileItem : IChildItemBase
    {
    }
}
