/*
 * Handles pointer events on the three parts of a loop marker: the bar, the loop button and the end
 * button, plus its delete image. Each press sets its own drag flag on the waveform singleton,
 * records the pointer X, stores the marker's origin position and stores this marker's id as the
 * moving one. Each release resets those fields (down position 0, moving id -2, origin -1), selects
 * the marker and saves when auto-write is on and the pointer moved more than one unit. The bar
 * uses mrkBarDownPos, while both buttons share mrkBtnDownPos. GetViewId, GetPos and GetBarWidth
 * are supplied from outside and must be set before any press.
 */
using Avalonia.Input;
using elvezo.ViewModels.Tools;
using Dock.Model.Mvvm.Controls;
using ReactiveUI;
using System;
namespace elvezo.ViewModels.Markers;

public class LoopMarkerViewModel : Tool
{
    public IReactiveCommand DelImg_PointerPressed { get; }
    public IReactiveCommand LoopBar_PointerPressed { get; }
    public IReactiveCommand LoopBar_PointerReleased { get; }
    public IReactiveCommand LoopBtn_PointerPressed { get; }
    public IReactiveCommand LoopBtn_PointerReleased { get; }
    public IReactiveCommand EndBtn_PointerPressed { get; }
    public IReactiveCommand EndBtn_PointerReleased { get; }
    /// <summary>
    /// Returns the id shared with the waveform and markers lists; every handler calls it, so it
    /// must not be null once commands fire.
    /// </summary>
    public Func<int>? GetViewId { get; set; }
    /// <summary>
    /// Returns the marker's start position; pressing the bar or the loop button stores it as the
    /// drag origin.
    /// </summary>
    public Func<double>? GetPos { get; set; }
    /// <summary>
    /// Returns the bar width; the end button adds it to GetPos to get the marker's end edge.
    /// </summary>
    public Func<double>? GetBarWidth { get; set; }

    public bool IsDisabled = true;

    #region Bar Opacity
    /// <summary>
    /// The bar opacity starts at 0.3 and is set through SetProperty so bound views are notified.
    /// </summary>
    private double _LoopBarOpacity = 0.3;
    public double LoopBarOpacity
    {
        get => _LoopBarOpacity;
        set => SetProperty(ref _LoopBarOpacity, value);
    }
    #endregion

    #region CursorOnBar
    /// <summary>
    /// The cursor shown over the bar is parsed from the standard cursor name "Hand".
    /// </summary>
    private Avalonia.Input.Cursor _CursorOnBar = Avalonia.Input.Cursor.Parse("Hand");
    public Avalonia.Input.Cursor CursorOnBar
    {
        get => _CursorOnBar;
        set => SetProperty(ref _CursorOnBar, value);
    }
    #endregion
    public LoopMarkerViewModel()
    {
        LoopBar_PointerPressed = ReactiveCommand.Create<PointerPressedEventArgs>(OnLoopBar_PointerPressed);
        LoopBar_PointerReleased = ReactiveCommand.Create<PointerReleasedEventArgs>(OnLoopBar_PointerReleased);

        // IsDisabled is computed after the bar commands are created, so bar press and release
        // exist in every version, while the delete, loop and end commands stay null when disabled.
        IsDisabled = (int)MainWindowViewModel.Instance.Version <= 1 ? true : false;
        if (IsDisabled)
            return;
        DelImg_PointerPressed = ReactiveCommand.Create(OnDelImg_PointerPressed);

        LoopBtn_PointerPressed = ReactiveCommand.Create<PointerPressedEventArgs>(OnLoopBtn_PointerPressed);
        LoopBtn_PointerReleased = ReactiveCommand.Create<PointerReleasedEventArgs>(OnLoopBtn_PointerReleased);

        EndBtn_PointerPressed = ReactiveCommand.Create<PointerPressedEventArgs>(OnEndBtn_PointerPressed);
        EndBtn_PointerReleased = ReactiveCommand.Create<PointerReleasedEventArgs>(OnEndBtn_PointerReleased);
    }

    private void OnDelImg_PointerPressed()
    {
        WaveformViewModel.Instance.RemoveMarkerControl(GetViewId.Invoke());
        MarkersViewModel.Instance.RemoveMarkerItem(GetViewId.Invoke(), true);
    }

    /// <summary>
    /// When disabled, the press is marked handled and no drag state is set.
    /// </summary>
    private void OnLoopBar_PointerPressed(PointerPressedEventArgs e)
    {
        if (IsDisabled)
        {
            e.Handled = true;
            return;
        }
        WaveformViewModel.Instance.bBarPressedForDrag = true;
        var endPosition = WaveformViewModel.Instance.GetMousePosition(e);
        // The marker's position at press time is kept as the drag origin; release resets it to -1.
        WaveformViewModel.Instance.originMarkerPos = GetPos.Invoke();
        WaveformViewModel.Instance.mrkBarDownPos = endPosition.X;
        WaveformViewModel.Instance.movingMarkerId = GetViewId.Invoke();
        e.Handled = true;
    }

    private void OnLoopBar_PointerReleased(PointerReleasedEventArgs e)
    {
        // The down position is read before being reset to 0, since the move check below needs it.
        var sX = WaveformViewModel.Instance.mrkBarDownPos;
        WaveformViewModel.Instance.bBarPressedForDrag = false;
        WaveformViewModel.Instance.mrkBarDownPos = 0;
        WaveformViewModel.Instance.movingMarkerId = -2;
        WaveformViewModel.Instance.originMarkerPos = -1;
        // Selection happens before the IsDisabled check; SelMarker(id, true) is used when
        // MarkerItems is empty.
        if (MarkersViewModel.Instance.MarkerItems.Count > 0)
        {
            MarkersViewModel.Instance.SelectMarker(GetViewId.Invoke());
        }
        else
        {
            MarkersViewModel.Instance.SelMarker(GetViewId.Invoke(), true);
        }

        if (IsDisabled)
        {
            e.Handled = true;
            return;
        }

        var endPosition = WaveformViewModel.Instance.GetMousePosition(e);
        var eX = endPosition.X;

        // Example: a press at X=50 and a release at 51 is a click (difference 1, not greater than
        // 1), so nothing is saved.
        var bMove = Math.Abs(sX - eX) > 1;

        if (MarkersViewModel.Instance.IsAutoWrite & bMove)
            MarkersViewModel.Instance.SaveMarkerData(null, false, false);

        e.Handled = true;
    }

    /// <summary>
    /// There is no IsDisabled check here because this command is only created when enabled.
    /// </summary>
    private void OnLoopBtn_PointerPressed(PointerPressedEventArgs e)
    {
        WaveformViewModel.Instance.bPressedForDrag = true;
        var endPosition = WaveformViewModel.Instance.GetMousePosition(e);
        // The loop and end buttons share mrkBtnDownPos, while their drag flags, bPressedForDrag
        // and bEndPressedForDrag, are kept separate.
        WaveformViewModel.Instance.mrkBtnDownPos = endPosition.X;
        WaveformViewModel.Instance.originMarkerPos = GetPos.Invoke();
        WaveformViewModel.Instance.movingMarkerId = GetViewId.Invoke();
        e.Handled = true;
    }

    /// <summary>
    /// This mirrors the bar release but clears bPressedForDrag and mrkBtnDownPos instead of the bar
    /// fields.
    /// </summary>
    private void OnLoopBtn_PointerReleased(PointerReleasedEventArgs e)
    {
        var sX = WaveformViewModel.Instance.mrkBtnDownPos;
        WaveformViewModel.Instance.bPressedForDrag = false;
        WaveformViewModel.Instance.mrkBtnDownPos = 0;
        WaveformViewModel.Instance.movingMarkerId = -2;
        WaveformViewModel.Instance.originMarkerPos = -1;
        if (MarkersViewModel.Instance.MarkerItems.Count > 0)
        {
            MarkersViewModel.Instance.SelectMarker(GetViewId.Invoke());
        }
        else
        {
            MarkersViewModel.Instance.SelMarker(GetViewId.Invoke(), true);
        }

        var endPosition = WaveformViewModel.Instance.GetMousePosition(e);
        var eX = endPosition.X;

        var bMove = Math.Abs(sX - eX) > 1;

        if (MarkersViewModel.Instance.IsAutoWrite & bMove)
            MarkersViewModel.Instance.SaveMarkerData(null, false, false);

        e.Handled = true;
    }

    private void OnEndBtn_PointerPressed(PointerPressedEventArgs e)
    {
        WaveformViewModel.Instance.bEndPressedForDrag = true;
        var endPosition = WaveformViewModel.Instance.GetMousePosition(e);
        WaveformViewModel.Instance.mrkBtnDownPos = endPosition.X;
        // The origin is the end edge: for example, GetPos 40 plus a bar width of 60 gives an
        // origin of 100.
        WaveformViewModel.Instance.originMarkerPos = GetPos.Invoke() + GetBarWidth.Invoke();
        WaveformViewModel.Instance.movingMarkerId = GetViewId.Invoke();
        e.Handled = true;
    }

    /// <summary>
    /// This clears bEndPressedForDrag, then follows the same select and save-on-move steps as the
    /// other releases.
    /// </summary>
    private void OnEndBtn_PointerReleased(PointerReleasedEventArgs e)
    {
        var sX = WaveformViewModel.Instance.mrkBtnDownPos;
        WaveformViewModel.Instance.bEndPressedForDrag = false;
        WaveformViewModel.Instance.mrkBtnDownPos = 0;
        WaveformViewModel.Instance.movingMarkerId = -2;
        WaveformViewModel.Instance.originMarkerPos = -1;
        if (MarkersViewModel.Instance.MarkerItems.Count > 0)
        {
            MarkersViewModel.Instance.SelectMarker(GetViewId.Invoke());
        }
        else
        {
            MarkersViewModel.Instance.SelMarker(GetViewId.Invoke(), true);
        }

        var endPosition = WaveformViewModel.Instance.GetMousePosition(e);
        var eX = endPosition.X;

        var bMove = Math.Abs(sX - eX) > 1;

        // A save needs auto-write on and a move of more than one unit between press and release.
        if (MarkersViewModel.Instance.IsAutoWrite & bMove)
            MarkersViewModel.Instance.SaveMarkerData(null, false, false);

        e.Handled = true;
    }
}
