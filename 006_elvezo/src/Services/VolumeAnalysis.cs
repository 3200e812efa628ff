/*
 * Field-only classes holding left and right peak, RMS, volume and pan values, with no behavior.
 */
using Avalonia.Media;
using elvezo.Helper;

namespace elvezo.Services;

public class PeakValues
{
    public int PeakLeft;
    public int PeakRight;
    public double RMS;
};

public class CurrentValue
{
    public int Volume;
    public int Pan;
};
