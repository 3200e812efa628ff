/*
 * A sound player contract that also exposes waveform samples, colors, scaling, selection, cue and
 * timing values for display, and raises property change notifications.
 */
using System.Collections.Generic;
namespace elvezo.WPFSoundVisualizationLib
{
    public interface IWaveformPlayer : ISoundPlayer, System.ComponentModel.INotifyPropertyChanged
    {
        double ChannelPosition { get; set; }
        double ChannelLength { get; }
        int channels { get; }
        short[][] WaveformData { get; }
        short[][] WaveformDataTemp { get; }
        long TotalSampleCount { get; set; }
        Avalonia.Media.Color[] Color { get; set; }
        /// <summary>
        /// The selection bounds are held as TimeSpans, beside the frame and seconds properties
        /// below.
        /// </summary>
        System.TimeSpan SelectionBegin { get; set; }
        System.TimeSpan SelectionEnd { get; set; }        
        string FileName { get; set; }
        double HeightScale { get; set; }
        double[] Scales { get; set; }
        /// <summary>
        /// A list of cues, where each cue is a dictionary of string keys and values.
        /// </summary>
        public List<Dictionary<string, string>> BradavanCues { set; get; }
        public long FrameStart { set; get; }
        public long FrameEnd { set; get; } 

        public double StartSec { set; get; } 
        public double EndSec { set; get; }
        public double TimeCode { set; get; }
    }
}
