namespace elvezo.Models.Tools
{
    /// <summary>
    /// Tool7 model
    /// </summary>
    public class Tool7
    {
    }
}
