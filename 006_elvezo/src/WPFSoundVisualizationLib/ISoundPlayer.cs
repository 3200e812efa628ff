using System.ComponentModel;

namespace elvezo.WPFSoundVisualizationLib
{
    /// <summary>
    /// A sound source the waveform display binds to; IWaveformPlayer builds on it.
    /// </summary>
    public interface ISoundPlayer : INotifyPropertyChanged
    {
    }
}
