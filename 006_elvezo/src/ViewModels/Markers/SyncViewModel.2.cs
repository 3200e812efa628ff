/*
 * Handles the sync marker, which always uses the fixed id -1. Deleting it removes its control and
 * list item and resets the sync point. Hovering shows or hides the bar through SetBarVisible.
 * Pressing records the down position in shared waveform state. Releasing clears that state,
 * selects marker -1 and saves marker data if the pointer moved more than one unit.
 */
using Avalonia.Input;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Tools;
using Dock.Model.Mvvm.Controls;
using ReactiveUI;
using System;


namespace elvezo.ViewModels.Markers
{
    /// <summary>
    /// MarkerControlView의 ViewModel
    /// </summary>
    public class SyncViewModel : Tool
    {
        public IReactiveCommand DelImg_PointerPressed { get; }   // 마커 삭제
        public IReactiveCommand SyncButton_PointerPressed { get; }
        public IReactiveCommand SyncButton_PointerReleased { get; }
        public IReactiveCommand SyncButton_PointerMoved { get; }
        public IReactiveCommand SyncButton_PointerExited { get; }

        public Func<bool, bool>? SetBarVisible { get; set; }

        public SyncViewModel()
        {
            DelImg_PointerPressed = ReactiveCommand.Create(OnDelImg_PointerPressed);
            SyncButton_PointerReleased = ReactiveCommand.Create<PointerEventArgs>(OnSyncButton_PointerReleased);
            SyncButton_PointerPressed = ReactiveCommand.Create<PointerEventArgs>(OnSyncButton_PointerPressed);
            SyncButton_PointerMoved = ReactiveCommand.Create<PointerEventArgs>(OnSyncButton_PointerMoved);
            SyncButton_PointerExited = ReactiveCommand.Create<PointerEventArgs>(OnSyncButton_PointerExited);
        }
        private void OnDelImg_PointerPressed()
        {
            WaveformViewModel.Instance.RemoveMarkerControl(-1);
            MarkersViewModel.Instance.RemoveMarkerItem(-1, true);
            WaveformViewModel.Instance.UpdateSyncPoint(0, null, true);
        }
        /// <summary>
        /// While the sync button is held the bar is hidden, and on plain hover it is shown. A null
        /// delegate makes both calls do nothing.
        /// </summary>
        private void OnSyncButton_PointerMoved(PointerEventArgs e)
        {
            if (WaveformViewModel.Instance.bSyncPressed)
            {
                SetBarVisible?.Invoke(false);
            }
            else
            {
                SetBarVisible?.Invoke(true);
            }
        }
        private void OnSyncButton_PointerExited(PointerEventArgs e)
        {
            SetBarVisible?.Invoke(false);
        }
        private void OnSyncButton_PointerPressed(PointerEventArgs e)
        {
            WaveformViewModel.Instance.bSyncPressed = true;
            var clkPos = WaveformViewModel.Instance.GetMousePosition(e);
            double x = clkPos.X;
            WaveformViewModel.Instance.syncClkDownPos = x;
            // -1 marks the sync marker as the moving one, and the release sets it back to -2.
            WaveformViewModel.Instance.movingMarkerId = -1;
        }
        private void OnSyncButton_PointerReleased(PointerEventArgs e)
        {
            // With no waveform or no selected sound, the release returns here and leaves
            // bSyncPressed and syncClkDownPos still set.
            if (MyWaveForm.Instance == null) { return; }
            var sound = ResultsViewModel.Instance.SelectedSound;
            if (sound is null) return;
            double prevPos = WaveformViewModel.Instance.syncClkDownPos;
            WaveformViewModel.Instance.bSyncPressed = false;
            WaveformViewModel.Instance.syncClkDownPos = 0;
            WaveformViewModel.Instance.movingMarkerId = -2;

            if (MarkersViewModel.Instance.MarkerItems.Count > 0)
                MarkersViewModel.Instance.SelectMarker(-1);
            else MarkersViewModel.Instance.SelMarker(-1);

            double clkPos = WaveformViewModel.Instance.GetMousePosition(e).X;
            bool isMouseMove = Math.Abs(prevPos - clkPos) > 1f;
            // Maps pointer X to a sample offset: X as a fraction of (grid width − 1), times the
            // total sample count, times 2. For example, X = 250 on a 501-wide grid with 1000
            // samples gives 0.5 × 1000 × 2 = 1000.
            long samplePos = (long)((clkPos / (WaveformViewModel.Instance.GetGrdWaveformWidth() - 1)) * MyWaveForm.Instance.TotalSampleCount * 2);
            long channel_pos = 0;
            // Divides by channels × 2, so 1000 with two channels gives 250. The result stays 0
            // when the channel count is zero or null, and negative results are clamped to 0.
            if (sound.channels > 0) channel_pos = samplePos / (sound.channels.Value * 2);
            if (channel_pos < 0) channel_pos = 0;
            // The save here depends only on movement, without the auto-write check that region
            // markers apply.
            if(isMouseMove)
                MarkersViewModel.Instance.SaveMarkerData(null, true);
            e.Handled = true;
        }
    }
}
