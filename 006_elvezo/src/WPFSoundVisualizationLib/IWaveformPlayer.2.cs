using Avalonia.Collections;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Un4seen.Bass;

namespace elvezo.WPFSoundVisualizationLib;

/// <summary>
/// A FilePlayer that provides properties convenient to create a waveform display.
/// </summary>
public interface IWaveformPlayer : ISoundPlayer, INotifyPropertyChanged
{
    /// <summary>
    /// Gets/sets the position in the 0-1 range.
    /// </summary>
    double ChannelPosition { get; set; }

    /// <summary>
    /// Gets the length of the channel in seconds.
    /// </summary>
    double ChannelLength { get; }

    /// <summary>
    /// Gets the channel samples for FFT.
    /// </summary>
    int channels { get; }

    /// <summary>
    /// Gets the waveform data.
    /// </summary>
    short[][] WaveformData { get; }

    // Lưu tạm data vào đây
    short[][] WaveformDataTemp { get; }

    /// <summary>
    /// Sample count across the whole file, distinct from ChannelLength which is in seconds.
    /// </summary>
    long TotalSampleCount { get; set; }
    /// <summary>
    /// Gets of sets the waveform color.
    /// </summary>
    Avalonia.Media.Color[] Color { get; set; }

    /// <summary>
    /// Gets or sets the beginning of the selection within the file.
    /// </summary>
    TimeSpan SelectionBegin { get; set; }

    /// <summary>
    /// Gets or sets the end of the selection within the file.
    /// </summary>
    TimeSpan SelectionEnd { get; set; }

    string FileName { get; set; }

    double HeightScale { get; set; }

    /// <summary>
    /// Array of scale factors, separate from the single HeightScale value.
    /// </summary>
    double[] Scales { get; set; }

    /// <summary>
    /// Each cue is a string-keyed dictionary; keys and values stay untyped strings.
    /// </summary>
    List<Dictionary<string, string>> BradavanCues { get; set; }

    /// <summary>
    /// FrameStart and FrameEnd are integer frame positions, while StartSec and EndSec hold the same
    /// kind of bounds in seconds.
    /// </summary>
    long FrameStart { get; set; }

    long FrameEnd { get; set; }

    double StartSec { get; set; }
    double EndSec { get; set; }

    double TimeCode { get; set; }
}
