/*
 * Pairs a numeric quality level, 0 by default, with a display title.
 */
namespace elvezo.Model
{
    public class PlaybackQuality
    {
        public int Quality = 0;
        public string? Title;
    }
}
