/*
 * Handles pointer input for the sync point marker, which always uses the marker id -1. Pressing
 * its button records the press X in the waveform view model. Moving the pointer shows or hides a
 * bar through SetBarVisible. Releasing selects the sync marker and saves marker data if the
 * pointer moved more than 1 unit. Deleting removes the marker from the waveform and the list, then
 * updates the sync point.
 */
using Avalonia.Input;
using elvezo.Services;
using elvezo.ViewModels.Tools;
using Dock.Model.Mvvm.Controls;
using ReactiveUI;
using System;

namespace elvezo.ViewModels.Markers
{
    public class SyncViewModel : Tool
    {
        public IReactiveCommand DelImg_PointerPressed { get; }
        public IReactiveCommand SyncButton_PointerPressed { get; }
        public IReactiveCommand SyncButton_PointerReleased { get; }
        public IReactiveCommand SyncButton_PointerMoved { get; }
        public IReactiveCommand SyncButton_PointerExited { get; }
        /// <summary>
        /// The view must set this before pointer moves or exits arrive; its return value is
        /// ignored.
        /// </summary>
        public Func<bool, bool> SetBarVisible { get; set; } = null;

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

        private void OnSyncButton_PointerMoved(PointerEventArgs e)
        {
            // The bar is hidden while the sync button is held and shown on hover otherwise.
            if (WaveformViewModel.Instance.bSyncPressed == true)
            {
                SetBarVisible(false);
                return;
            }

            SetBarVisible(true);
        }

        private void OnSyncButton_PointerExited(PointerEventArgs e)
        {
            SetBarVisible(false);
        }

        private void OnSyncButton_PointerPressed(PointerEventArgs e)
        {
            WaveformViewModel.Instance.bSyncPressed = true;
            var mouseDownPos = WaveformViewModel.Instance.GetMousePosition(e);
            var clickDownX = mouseDownPos.X;
            WaveformViewModel.Instance.syncClkDownPos = clickDownX;
            WaveformViewModel.Instance.movingMarkerId = -1;
        }

        private void OnSyncButton_PointerReleased(PointerEventArgs e)
        {
            // Without a waveform or a selected sound, release does nothing, so bSyncPressed and
            // syncClkDownPos keep the values set at press.
            if (MyWaveForm.Instance == null) return;
            var vm = MainWindowViewModel.Instance.SelectedSound;
            if (vm == null) return;

            var clkDownX = WaveformViewModel.Instance.syncClkDownPos;
            WaveformViewModel.Instance.bSyncPressed = false;
            WaveformViewModel.Instance.syncClkDownPos = 0;
            WaveformViewModel.Instance.movingMarkerId = -2;
            if (MarkersViewModel.Instance.MarkerItems.Count > 0)
                MarkersViewModel.Instance.SelectMarker(-1);
            else MarkersViewModel.Instance.SelMarker(-1, true);
            var newClkX = WaveformViewModel.Instance.GetMousePosition(e).X;
            // For example, a press at 40 and a release at 40.8 differ by 0.8, which is a click
            // with no save; a release at 42 differs by 2, which counts as a drag.
            var drag = Math.Abs(clkDownX - newClkX) > 1;
            if (drag)
            {
                // Unlike region markers, this save runs on any drag whatever IsAutoWrite is, and
                // passes true as its second argument.
                MarkersViewModel.Instance.SaveMarkerData(null, true, false);
            }

            e.Handled = true;
        }
    }
}
