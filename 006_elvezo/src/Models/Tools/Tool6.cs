namespace elvezo.Models.Tools
{
    /// <summary>
    /// Tool6 model
    /// </summary>
    public class Tool6
    {
    }
}
