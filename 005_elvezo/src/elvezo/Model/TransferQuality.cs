/*
 * Pairs a numeric transfer quality level, 0 by default, with a display title.
 */
namespace elvezo.Model
{
    public class TransferQuality
    {
        public int Quality = 0;
        public string? Title;
    }
}
