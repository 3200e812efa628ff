/*
 * Handles pointer input for one region marker on the waveform. Pressing its bar, start button or
 * end button records drag state in the shared waveform view model. Releasing clears that state,
 * selects the marker, and, if the pointer moved, may save marker data. The view must set
 * GetViewId, GetPos and GetBarWidth before any press, because the handlers call them directly. On
 * release, movingMarkerId is reset to -2 and originMarkerPos to -1.
 */
using Avalonia.Controls;
using Avalonia.Input;
using elvezo.ViewModels.Tools;
using Dock.Model.Mvvm.Controls;
using ReactiveUI;
using System;

namespace elvezo.ViewModels.Markers
{
    public class RegionMarkerViewModel : Tool
    {
        public IReactiveCommand DelImg_PointerPressed { get; }
        public IReactiveCommand RgnBar_PointerPressed { get; }
        public IReactiveCommand RgnBar_PointerReleased { get; }
        public IReactiveCommand RgnBtn_PointerPressed { get; }
        public IReactiveCommand RgnBtn_PointerReleased { get; }
        public IReactiveCommand EndBtn_PointerPressed { get; }
        public IReactiveCommand EndBtn_PointerReleased { get; }

        public Func<int> GetViewId { get; set; } = null;
        public Func<double> GetPos { get; set; } = null;
        public Func<double> GetBarWidth { get; set; } = null;

        /// <summary>
        /// Starts at 0.3, and setting it raises a change notification for the bound bar.
        /// </summary>
        private double _RgnBarOpacity = 0.3;
        public double RgnBarOpacity
        {
            get => _RgnBarOpacity;
            set
            {
                SetProperty(ref _RgnBarOpacity, value);
            }
        }

        private Cursor _CursorOnBar = Cursor.Parse("Hand");

        public Cursor CursorOnBar
        {
            get
            {
                return _CursorOnBar;
            }
            set
            {
                SetProperty(ref _CursorOnBar, value);
            }
        }

        /// <summary>
        /// This is a public field rather than a property, so changing it raises no notification;
        /// the constructor sets it from the version.
        /// </summary>
        public bool IsDisabled = true;

        public RegionMarkerViewModel()
        {
            RgnBar_PointerPressed = ReactiveCommand.Create<PointerPressedEventArgs>(OnRgnBar_PointerPressed);
            RgnBar_PointerReleased = ReactiveCommand.Create<PointerReleasedEventArgs>(OnRgnBar_PointerReleased);

            // At version 1 or below the marker is disabled. The two bar commands still exist so
            // their handlers can mark events handled, but the delete, start and end commands are
            // never created and stay null.
            IsDisabled = (int)MainWindowViewModel.Instance.Version <= 1;
            if (IsDisabled) return;
            else
            {
                DelImg_PointerPressed = ReactiveCommand.Create(OnDelImg_PointerPressed);
                RgnBtn_PointerPressed = ReactiveCommand.Create<PointerPressedEventArgs>(OnRgnBtn_PointerPressed);
                RgnBtn_PointerReleased = ReactiveCommand.Create<PointerReleasedEventArgs>(OnRgnBtn_PointerReleased);
                EndBtn_PointerPressed = ReactiveCommand.Create<PointerPressedEventArgs>(OnEndBtn_PointerPressed);
                EndBtn_PointerReleased = ReactiveCommand.Create<PointerReleasedEventArgs>(OnEndBtn_PointerReleased);
            }
        }

        /// <summary>
        /// Removes the marker from the waveform controls and from the marker list, finding both by
        /// this view's id.
        /// </summary>
        private void OnDelImg_PointerPressed()
        {
            WaveformViewModel.Instance.RemoveMarkerControl(GetViewId());
            MarkersViewModel.Instance.RemoveMarkerItem(GetViewId(), true);
        }

        /// <summary>
        /// Starts a whole-region drag: sets the bar drag flag and records the pointer X, the region
        /// start from GetPos as the origin, and this marker's id.
        /// </summary>
        private void OnRgnBar_PointerPressed(PointerPressedEventArgs e)
        {
            if (IsDisabled)
            {
                e.Handled = true;
                return;
            }

            WaveformViewModel.Instance.bBarPressedForDrag = true;
            var mouseDownPos = WaveformViewModel.Instance.GetMousePosition(e);
            WaveformViewModel.Instance.originMarkerPos = GetPos();
            WaveformViewModel.Instance.mrkBarDownPos = mouseDownPos.X;
            WaveformViewModel.Instance.movingMarkerId = GetViewId();
            e.Handled = true;
        }

        /// <summary>
        /// The press X is read before it is reset to 0, because the drag test below needs the
        /// original value.
        /// </summary>
        private void OnRgnBar_PointerReleased(PointerReleasedEventArgs e)
        {
            var down = WaveformViewModel.Instance.mrkBarDownPos; //drag start pos
            WaveformViewModel.Instance.bBarPressedForDrag = false;
            WaveformViewModel.Instance.mrkBarDownPos = 0;
            WaveformViewModel.Instance.movingMarkerId = -2;
            WaveformViewModel.Instance.originMarkerPos = -1;
            //if click a RegionRow b4, select it
            if (MarkersViewModel.Instance.MarkerItems.Count > 0)
                MarkersViewModel.Instance.SelectMarker(GetViewId());
            else MarkersViewModel.Instance.SelMarker(GetViewId(), true);

            // Selection above runs even when the marker is disabled; only the drag test and the
            // save are skipped.
            if (IsDisabled)
            {
                e.Handled = true;
                return;
            }

            var release = WaveformViewModel.Instance.GetMousePosition(e).X;
            // A move of more than 1 unit counts as a drag. For example, a press at 100 and a
            // release at 101.5 differ by 1.5, so markers are saved if auto write is on. A release
            // at 101 is treated as a click.
            var drag = Math.Abs(down - release) > 1;
            if (drag)
            {
                if (MarkersViewModel.Instance.IsAutoWrite) MarkersViewModel.Instance.SaveMarkerData(null, false, false);
            }
            e.Handled = true;
        }

        /// <summary>
        /// Starts a drag of the region start. Unlike the bar, it sets the button drag flag and
        /// mrkBtnDownPos, and it has no disabled check because this command exists only when
        /// enabled.
        /// </summary>
        private void OnRgnBtn_PointerPressed(PointerPressedEventArgs e)
        {
            WaveformViewModel.Instance.bPressedForDrag = true;
            var mouseDownPos = WaveformViewModel.Instance.GetMousePosition(e);
            WaveformViewModel.Instance.mrkBtnDownPos = mouseDownPos.X;
            WaveformViewModel.Instance.originMarkerPos = GetPos();
            WaveformViewModel.Instance.movingMarkerId = GetViewId();
            e.Handled = true;
        }

        /// <summary>
        /// Follows the same release steps as the bar, without the disabled check.
        /// </summary>
        private void OnRgnBtn_PointerReleased(PointerReleasedEventArgs e)
        {
            var down = WaveformViewModel.Instance.mrkBtnDownPos;
            WaveformViewModel.Instance.bPressedForDrag = false;
            WaveformViewModel.Instance.mrkBtnDownPos = 0;
            WaveformViewModel.Instance.movingMarkerId = -2;
            WaveformViewModel.Instance.originMarkerPos = -1;
            //if click a RegionRow b4, select it
            if (MarkersViewModel.Instance.MarkerItems.Count > 0)
                MarkersViewModel.Instance.SelectMarker(GetViewId());
            else MarkersViewModel.Instance.SelMarker(GetViewId(), true);
            var release = WaveformViewModel.Instance.GetMousePosition(e).X;
            var drag = Math.Abs(down - release) > 1;
            if (drag)
            {
                if (MarkersViewModel.Instance.IsAutoWrite) MarkersViewModel.Instance.SaveMarkerData(null, false, false);
            }

            e.Handled = true;
        }

        private void OnEndBtn_PointerPressed(PointerPressedEventArgs e)
        {
            WaveformViewModel.Instance.bEndPressedForDrag = true;
            var mouseDownPos = WaveformViewModel.Instance.GetMousePosition(e);
            WaveformViewModel.Instance.mrkBtnDownPos = mouseDownPos.X;
            // The origin is the region's end, which is start plus bar width; for example, a region
            // at 200 with width 50 gives 250.
            WaveformViewModel.Instance.originMarkerPos = GetPos() + GetBarWidth();
            WaveformViewModel.Instance.movingMarkerId = GetViewId();
            e.Handled = true;
        }

        private void OnEndBtn_PointerReleased(PointerReleasedEventArgs e)
        {
            // Shares mrkBtnDownPos with the start button; only the end drag flag tells the two
            // apart.
            var down = WaveformViewModel.Instance.mrkBtnDownPos;
            WaveformViewModel.Instance.bEndPressedForDrag = false;
            WaveformViewModel.Instance.mrkBtnDownPos = 0;
            WaveformViewModel.Instance.movingMarkerId = -2;
            WaveformViewModel.Instance.originMarkerPos = -1;
            //if click a RegionRow b4, select it
            if (MarkersViewModel.Instance.MarkerItems.Count > 0)
                MarkersViewModel.Instance.SelectMarker(GetViewId());
            else MarkersViewModel.Instance.SelMarker(GetViewId(), true);
            var release = WaveformViewModel.Instance.GetMousePosition(e).X;
            var drag = Math.Abs(down - release) > 1;
            if (drag)
            {
                if (MarkersViewModel.Instance.IsAutoWrite) MarkersViewModel.Instance.SaveMarkerData(null, false, false);
            }

            e.Handled = true;
        }
    }
}
