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
            // The engine holds the selected sound's waveform; while shown, the control draws each change of it.
            AttachedToVisualTree += (_, _) =>
            {
                WaveformEngine.Instance.PropertyChanged += Engine_PropertyChanged;
                UpdateWaveform(true);
            };
            DetachedFromVisualTree += (_, _) => WaveformEngine.Instance.PropertyChanged -= Engine_PropertyChanged;
            SizeChanged += (_, _) => UpdateWaveform(true);
        }

        private void Engine_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName is "WaveformData" or "HeightScale" or "Channels" or "Color")
                Avalonia.Threading.Dispatcher.UIThread.Post(() => UpdateWaveform(true));
        }

        /// <summary>Drops the drawn waveform.</summary>
        public void ClearWaveForm()
        {
            waveformCanvas.plgTopList.Clear();
            waveformCanvas.plgBottomList.Clear();
            waveformCanvas.InvalidateVisual();
        }

        /// <summary>
        /// Draws the waveform again (after a new file, zoom or option change): one top and one bottom shape per channel of
        /// the engine's data (a max and a min per point), each in its lane of the canvas, scaled by the channel's scale and
        /// the height scale. With redraw false only the colours and the canvas are refreshed.
        /// </summary>
        public void UpdateWaveform(bool redraw)
        {
            var engine = WaveformEngine.Instance;
            waveformCanvas.soundPlayer = engine;
            // The engine's colours in its order (positive envelope, negative envelope, centre, margin); MyWaveForm's until set.
            var c = engine.Color != null && engine.Color.Length == 4 && engine.Color[0].A != 0 ? engine.Color
                : new[] { MyWaveForm.Instance.ColorEnvelopPos, MyWaveForm.Instance.ColorEnvelopNeg, MyWaveForm.Instance.ColorCenter, MyWaveForm.Instance.ColorMargin };
            (waveformCanvas._colorEnvelopPos, waveformCanvas._colorEnvelopNeg, waveformCanvas._colorCenter, waveformCanvas._colorMargin) = (c[0], c[1], c[2], c[3]);
            if (redraw)
            {
                waveformCanvas.plgTopList.Clear();
                waveformCanvas.plgBottomList.Clear();
                short[][] data = engine.WaveformData;
                double width = Bounds.Width, height = LaneHalfHeight(engine.channels);
                if (data != null && engine.channels > 0 && width > 1 && height > 0 && !(ViewModels.MainWindowViewModel.Instance?.IsDrawingDisabled ?? false))
                {
                    for (int i = 0; i < Math.Min(data.Length, engine.channels); i++)
                    {
                        int count = data[i] == null ? 0 : data[i].Length / 2;
                        double center = (2 * i + 1) * height;
                        double scale = engine.Scales != null && i < engine.Scales.Length && engine.Scales[i] > 0 ? engine.Scales[i] : 65535;
                        double factor = 2 * height / scale * (engine.HeightScale > 0 ? engine.HeightScale : 1);
                        var top = new Points { new Point(0, center) };
                        var bottom = new Points { new Point(0, center) };
                        for (int j = 0; j < count; j++)
                        {
                            double x = count > 1 ? j * (width - 1) / (count - 1) : 0;
                            top.Add(new Point(x, Math.Clamp(center - data[i][2 * j] * factor, center - height, center + height)));
                            bottom.Add(new Point(x, Math.Clamp(center - data[i][2 * j + 1] * factor, center - height, center + height)));
                        }
                        top.Add(new Point(width - 1, center));
                        bottom.Add(new Point(width - 1, center));
                        waveformCanvas.plgTopList.Add(new Avalonia.Controls.Shapes.Polygon { Points = top });
                        waveformCanvas.plgBottomList.Add(new Avalonia.Controls.Shapes.Polygon { Points = bottom });
                    }
                }
            }
            waveformCanvas.InvalidateVisual();
        }

        /// <summary>Half the height of one channel's lane, as the canvas lays the lanes out.</summary>
        private double LaneHalfHeight(int channels)
        {
            if (channels <= 0)
                return 0;
            if (Models.elvezoOptions.Instance.WaveformOption.ExtractButtons == "Hidden")
                return Bounds.Height / channels / 2;
            double panel = ViewModels.Tools.WaveformViewModel.Instance?.extractChanBtnPanelHeight ?? 0;
            return (Bounds.Height - panel - extractButtonMargin) / channels / 2;
        }

        protected override void OnDataContextChanged(EventArgs e)
        {
            base.OnDataContextChanged(e);
            // Inside the waveform tool the DataContext is the tool's WaveformViewModel: the control then answers the
            // hooks of the app's one timeline view model (made here, where nothing else makes it).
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
