using System.ComponentModel;

namespace elvezo.WPFSoundVisualizationLib
{
    /// <summary>
    /// A player that hands FFT data to the spectrum display.
    /// </summary>
    public interface ISpectrumPlayer : INotifyPropertyChanged
    {
        /// <summary>Fills the buffer with the current FFT data; returns the bytes read.</summary>
        int GetFFTData(float[] fftDataBuffer);

        /// <summary>Index of the FFT bin that holds the given frequency.</summary>
        int GetFFTFrequencyIndex(int frequency);
    }
}
