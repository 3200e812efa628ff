/*
 * Turns pointer presses and releases on a region marker's bar, start button, end button and delete
 * icon into changes of shared drag state on the waveform view model and selections in the markers
 * list. A press records which marker is moving, where the pointer went down and the marker's
 * original position. The matching release resets those values to idle sentinels and selects the
 * marker. When auto-write is on and the pointer moved more than one unit, the release also saves
 * marker data. The view model gets the marker's id, position and bar width only through the Func
 * properties.
 */
using Avalonia.Input;
using elvezo.ViewModels.Tools;
using Dock.Model.Mvvm.Controls;
using ReactiveUI;
using System;


namespace elvezo.ViewModels.Markers
{
    /// <summary>
    /// MarkerControlView의 ViewModel
    /// </summary>
    public class RegionMarkerViewModel : Tool
    {
        public IReactiveCommand DelImg_PointerPressed { get; }   // 마커 삭제
        /// <summary>
        /// 마커 이동
        /// </summary>
        public IReactiveCommand RgnBar_PointerPressed { get; } 
        /// <summary>
        /// 마커 릴리즈
        /// </summary>
        public IReactiveCommand RgnBar_PointerReleased { get; }  
        public IReactiveCommand RgnBtn_PointerPressed { get; }   // 마커 버튼 누르기
        public IReactiveCommand RgnBtn_PointerReleased { get; }  // 마커 버튼 떼기
        public IReactiveCommand EndBtn_PointerPressed { get; }   // 끝 마커 버튼누르기
        public IReactiveCommand EndBtn_PointerReleased { get; }  // 끝 마커 버튼 떼기

        /// <summary>
        /// These three must be assigned before any command fires, because every handler that uses
        /// them calls them without a null check.
        /// </summary>
        public Func<int> GetViewId { get; set; }
        public Func<double> GetPos { get; set; }
        /// <summary>
        /// Used only by the end button, where bar start plus bar width gives the end position.
        /// </summary>
        public Func<double> GetBarWidth { get; set; }
        public double RgnBarOpacity { get => _RgnBarOpacity; set => SetProperty(ref _RgnBarOpacity, value); }
        private double _RgnBarOpacity = 0.3;
        public Cursor CursorOnBar { get => _CursorOnBar; set => SetProperty(ref _CursorOnBar, value); }
        private Cursor _CursorOnBar = Cursor.Parse("Hand");

        /// <summary>
        /// Starts true and is set again in the constructor. For version v1 or lower only the two
        /// bar commands are created, and the delete and button commands stay null.
        /// </summary>
        public bool IsDisabled = true;
        public RegionMarkerViewModel()
        {
            RgnBar_PointerPressed = ReactiveCommand.Create<PointerPressedEventArgs>(OnRgnBar_PointerPressed);
            RgnBar_PointerReleased = ReactiveCommand.Create<PointerReleasedEventArgs>(OnRgnBar_PointerReleased);

            // Reads MainWindowViewModel.Instance without a null check, so the main window view
            // model must exist before a region marker is built.
            IsDisabled = MainWindowViewModel.Instance.Version <= elvezo.Model.elvezo_version.v1;
            if (IsDisabled) return;

            DelImg_PointerPressed = ReactiveCommand.Create(OnDelImg_PointerPressed);
            RgnBtn_PointerPressed = ReactiveCommand.Create<PointerPressedEventArgs>(OnRgnBtn_PointerPressed);
            RgnBtn_PointerReleased = ReactiveCommand.Create<PointerReleasedEventArgs>(OnRgnBtn_PointerReleased);
            EndBtn_PointerPressed = ReactiveCommand.Create<PointerPressedEventArgs>(OnEndBtn_PointerPressed);
            EndBtn_PointerReleased = ReactiveCommand.Create<PointerReleasedEventArgs>(OnEndBtn_PointerReleased);
        }
        private void OnDelImg_PointerPressed()
        {
            WaveformViewModel.Instance.RemoveMarkerControl(GetViewId());
            MarkersViewModel.Instance.RemoveMarkerItem(GetViewId());
        }

        private void OnRgnBar_PointerPressed(PointerPressedEventArgs e)
        {
            // While disabled, the press is marked handled without starting a drag.
            if (IsDisabled) { e.Handled = true; return; }
            
            // A bar drag uses its own flag and down position (bBarPressedForDrag, mrkBarDownPos),
            // separate from the button drags' bPressedForDrag and mrkBtnDownPos.
            WaveformViewModel.Instance.bBarPressedForDrag = true;
            var clkPos = WaveformViewModel.Instance.GetMousePosition(e);
            WaveformViewModel.Instance.originMarkerPos = GetPos();
            WaveformViewModel.Instance.mrkBarDownPos = clkPos.X;
            WaveformViewModel.Instance.movingMarkerId = GetViewId();
            e.Handled = true;
        }
        private void OnRgnBar_PointerReleased(PointerReleasedEventArgs e)
        {
            double prevPos = WaveformViewModel.Instance.mrkBarDownPos;
            WaveformViewModel.Instance.bBarPressedForDrag = false;
            WaveformViewModel.Instance.mrkBarDownPos = 0;
            // -2 and -1 return movingMarkerId and originMarkerPos to idle. -1 is the sync marker's
            // id, so -2 is the value meaning no marker is moving.
            WaveformViewModel.Instance.movingMarkerId = -2;
            WaveformViewModel.Instance.originMarkerPos = -1;

            int viewId = GetViewId();
            // SelectMarker is used when the markers list has items, and SelMarker when it is
            // empty.
            if (MarkersViewModel.Instance.MarkerItems.Count > 0)
                MarkersViewModel.Instance.SelectMarker(viewId);
            else MarkersViewModel.Instance.SelMarker(viewId);

            // Unlike the press, the release still clears drag state and selects the marker while
            // disabled. Only the save step is skipped.
            if (IsDisabled) { e.Handled = true; return; }

            double curPos = WaveformViewModel.Instance.GetMousePosition(e).X;
            // A move counts only beyond one unit. Down at 100 and up at 100.8 differ by 0.8, so
            // nothing is saved. Up at 102 differs by 2 and saves when auto-write is on.
            bool isMouseMove = Math.Abs(prevPos - curPos) > 1;
            if (MarkersViewModel.Instance.IsAutoWrite & isMouseMove)
                MarkersViewModel.Instance.SaveMarkerData();
            e.Handled = true;
        }
        /// <summary>
        /// Start-button drag keeps the same bookkeeping as the bar but uses bPressedForDrag and
        /// mrkBtnDownPos. It has no disabled check because this command is created only when the
        /// marker is enabled.
        /// </summary>
        private void OnRgnBtn_PointerPressed(PointerPressedEventArgs e)
        {
            WaveformViewModel.Instance.bPressedForDrag = true;

            var clkPos = WaveformViewModel.Instance.GetMousePosition(e);
            WaveformViewModel.Instance.mrkBtnDownPos = clkPos.X;
            WaveformViewModel.Instance.originMarkerPos = GetPos();
            WaveformViewModel.Instance.movingMarkerId = GetViewId();
            e.Handled = true;
        }
        private void OnRgnBtn_PointerReleased(PointerReleasedEventArgs e)
        {
            double prevPos = WaveformViewModel.Instance.mrkBtnDownPos;
            WaveformViewModel.Instance.bPressedForDrag = false;
            WaveformViewModel.Instance.mrkBtnDownPos = 0;
            WaveformViewModel.Instance.movingMarkerId = -2;
            WaveformViewModel.Instance.originMarkerPos = -1;

            int viewId = GetViewId();
            if (MarkersViewModel.Instance.MarkerItems.Count > 0)
                MarkersViewModel.Instance.SelectMarker(viewId);
            else MarkersViewModel.Instance.SelMarker(viewId);

            double curPos = WaveformViewModel.Instance.GetMousePosition(e).X;
            bool isMouseMove = Math.Abs(prevPos - curPos) > 1;
            if (MarkersViewModel.Instance.IsAutoWrite & isMouseMove)
                MarkersViewModel.Instance.SaveMarkerData();
            e.Handled = true;
        }
        private void OnEndBtn_PointerPressed(PointerPressedEventArgs e)
        {
            WaveformViewModel.Instance.bEndPressedForDrag = true;
            var clkPos = WaveformViewModel.Instance.GetMousePosition(e);
            WaveformViewModel.Instance.mrkBtnDownPos = clkPos.X;
            // The origin is the marker's end edge. A marker at 120 with width 80 records 200.
            WaveformViewModel.Instance.originMarkerPos = GetPos() + GetBarWidth();
            WaveformViewModel.Instance.movingMarkerId = GetViewId();
            e.Handled = true;
        }
        /// <summary>
        /// Shares mrkBtnDownPos with the start button but clears only bEndPressedForDrag. It then
        /// follows the same select-and-save steps as the start button.
        /// </summary>
        private void OnEndBtn_PointerReleased(PointerReleasedEventArgs e)
        {
            double prevPos = WaveformViewModel.Instance.mrkBtnDownPos;
            WaveformViewModel.Instance.bEndPressedForDrag = false;
            WaveformViewModel.Instance.mrkBtnDownPos = 0;
            WaveformViewModel.Instance.movingMarkerId = -2;
            WaveformViewModel.Instance.originMarkerPos = -1;

            int viewId = GetViewId();
            if (MarkersViewModel.Instance.MarkerItems.Count > 0)
                MarkersViewModel.Instance.SelectMarker(viewId);
            else MarkersViewModel.Instance.SelMarker(viewId);

            double curPos = WaveformViewModel.Instance.GetMousePosition(e).X;
            bool isMouseMove = Math.Abs(prevPos - curPos) > 1;
            if (MarkersViewModel.Instance.IsAutoWrite & isMouseMove)
                MarkersViewModel.Instance.SaveMarkerData();
            e.Handled = true;
        }
    }
}
