namespace elvezo.Models.Tools
{
    /// <summary>
    /// Tool5 model
    /// </summary>
    public class Tool5
    {
    }
}
