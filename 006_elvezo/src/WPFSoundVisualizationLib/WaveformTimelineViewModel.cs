/*
 * Dock tool view model whose constructor publishes itself through a static field and which holds
 * settable delegate properties for waveform and channel actions, each null until assigned.
 */
using System;
using System.Net.Cache;
using Avalonia.Media;
using Avalonia.Threading;
using Dock.Model.Controls;
using Dock.Model.Mvvm.Controls;
using Microsoft.Win32;
using ReactiveUI;


namespace elvezo.WPFSoundVisualizationLib;

public class WaveformTimelineViewModel : Tool
{
    public static WaveformTimelineViewModel Instance;

    public Action ClearWaveForm { get; set; }
    public Action<bool> UpdateWaveform { get; set; }
    public Action<int> HighlightSelChannel { get; set; }
    public Action RemoveHighlightSelChannel { get; set; }
    public Action<int> AddDimChannel { get; set; }
    public Action<int> RemoveDimChannel { get; set; }

    public WaveformTimelineViewModel()
    {
        // Each construction overwrites Instance, so it refers to the most recently created view
        // model.
        Instance = this;
    }
}
