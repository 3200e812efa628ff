/*
 * Plain holders for left and right peaks with RMS, and for volume and pan, all starting at zero.
 */
namespace ElveZo
{
    public class PeakValues
    {
        public int PeakLeft = 0;
        public int PeakRight = 0;
        public double RMS = 0.0;
    }

    public class CurrentValue
    {
        public int Volume = 0;
        public int Pan = 0;
    }
}
