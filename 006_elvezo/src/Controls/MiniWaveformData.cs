namespace elvezo.Controls
{
    /// <summary>
    /// The part of a waveform cache file (.wf JSON, written by MyWaveForm) that the mini waveform
    /// draws: the points per channel, the channel count and the length in seconds.
    /// </summary>
    public class MiniWaveformData
    {
        public short[][] Wave { get; set; }
        public int ChannelNumber { get; set; }
        public double ChannelLength { get; set; }
    }
}
