/*
 * Plain field-only holders: left and right peaks with RMS, and volume with pan.
 */
namespace elvezo.Services
{
    public class PeakValues
    { 
        public int PeakLeft;
        public int PeakRight;
        public double RMS;
    }

    public class CurrentValue {
        public int Volume;
        public int Pan;
    }
}
