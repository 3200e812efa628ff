namespace elvezo.Models.Tools
{
    /// <summary>
    /// Tool4 model
    /// </summary>
    public class Tool4
    {
    }
}
