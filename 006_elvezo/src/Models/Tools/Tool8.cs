namespace elvezo.Models.Tools
{
    /// <summary>
    /// Tool8 model
    /// </summary>
    public class Tool8
    {
    }
}
