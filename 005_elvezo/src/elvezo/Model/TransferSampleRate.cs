/*
 * Pairs a sample rate, stored as a double and 0 by default, with a display title.
 */
namespace elvezo.Model
{
    public class TransferSampleRate
    {
        public double SampleRate = 0;
        public string? Title;
    }
}
