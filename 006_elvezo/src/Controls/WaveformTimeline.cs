using System;
using Avalonia;
using Avalonia.Controls;

namespace elvezo.WPFSoundVisualizationLib
{
    /// <summary>
    /// The waveform area of the waveform tool: hosts the WaveformCanvas, answers the hooks of its
    /// WaveformTimelineViewModel and is the one the app measures (Instance.Width / Height) to turn pixels into
    /// sample positions.
    /// </summary>
    public class WaveformTimeline : UserControl
    {
        public static WaveformTimeline Instance;

        /// <summary>Space kept free under the channels for the extract buttons.</summary>
        public double extractButtonMargin = 4;

        public readonly WaveformCanvas waveformCanvas;

        public WaveformTimeline()
        {
            Instance = this;
            waveformCanvas = new WaveformCanvas();
            Content = waveformCanvas;
        }

        /// <summary>Drops the drawn waveform.</summary>
        public void ClearWaveForm()
        {
            waveformCanvas.plgTopList.Clear();
            waveformCanvas.plgBottomList.Clear();
            waveformCanvas.InvalidateVisual();
        }

        /// <summary>Draws the waveform again (after a new file, zoom or option change).</summary>
        public void UpdateWaveform(bool redraw)
        {
            if (redraw)
                waveformCanvas.InvalidateVisual();
        }

        protected override void OnDataContextChanged(EventArgs e)
        {
            base.OnDataContextChanged(e);
            // The hooks go to the timeline's view model, which the waveform view's timeline creates when none exists.
            var vm = DataContext as WaveformTimelineViewModel ?? WaveformTimelineViewModel.Instance ?? new WaveformTimelineViewModel();
            vm.ClearWaveForm = ClearWaveForm;
            vm.UpdateWaveform = UpdateWaveform;
            vm.HighlightSelChannel = channel =>
            {
                waveformCanvas.highlightSelChannel = channel;
                waveformCanvas.InvalidateVisual();
            };
            vm.RemoveHighlightSelChannel = () =>
            {
                waveformCanvas.highlightSelChannel = 0;
                waveformCanvas.InvalidateVisual();
            };
            vm.AddDimChannel = channel =>
            {
                if (!waveformCanvas.dimSelChannels.Contains(channel))
                    waveformCanvas.dimSelChannels.Add(channel);
                waveformCanvas.InvalidateVisual();
            };
            vm.RemoveDimChannel = channel =>
            {
                waveformCanvas.dimSelChannels.Remove(channel);
                waveformCanvas.InvalidateVisual();
            };
        }
    }
}
