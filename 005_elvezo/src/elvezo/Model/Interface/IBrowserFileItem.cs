namespace elvezo.Model.Interface
{
    /// <summary>
    /// File node of the file-browser tree.
    /// </summary>
    public interface IBrowserFileItem : IChildItemBase
    {
    }
}
