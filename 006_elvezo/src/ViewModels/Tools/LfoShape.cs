/*
 * LFO shapes, with Draw as the zero default, then four fixed waveforms.
 */
namespace elvezo.ViewModels.Tools
{
    public enum LfoShape
    {
        Draw,
        Sine,
        Triangle,
        Square,
        Sawtooth
    }
}
