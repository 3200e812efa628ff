/*
 * Handles pointer input for a loop marker. The marker has a bar that moves the whole loop, plus a
 * start button and an end button that drag its edges. Each press records a drag flag, the pointer
 * X, the marker's starting position and its id on the WaveformViewModel singleton. Each release
 * clears those values, selects the marker in MarkersViewModel and, when auto-write is on and the
 * pointer moved more than one unit, saves marker data. When the version check disables editing,
 * only the bar commands exist.
 */
using Avalonia.Input;
using Avalonia.Interactivity;
using ReactiveUI;
using System;
using elvezo.ViewModels.Tools;
using Dock.Model.Mvvm.Controls;
using Tool = Dock.Model.Mvvm.Controls.Tool;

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
    /// These view-supplied delegates give the marker id, its left position and its bar width. They
    /// must be set before any press, because the handlers call them directly.
    /// </summary>
    public Func<int> GetViewId { get; set; }
    public Func<double> GetPos { get; set; }
    public Func<double> GetBarWidth { get; set; }


    /// <summary>
    /// The backing fields are updated through SetProperty, which raises change notification for
    /// bindings. The bar starts at 0.3 opacity with a hand cursor.
    /// </summary>
    private double _LoopBarOpacity = 0.3;
    public double LoopBarOpacity
    {
        get => _LoopBarOpacity;
        set => SetProperty(ref _LoopBarOpacity, value);
    }

    private Cursor _CursorOnBar = Cursor.Parse("Hand");
    public Cursor CursorOnBar
    {
        get => _CursorOnBar;
        set => SetProperty(ref _CursorOnBar, value);
    }

    public bool IsDisabled = true;

    public LoopMarkerViewModel() // Waveform
    {
        LoopBar_PointerPressed = ReactiveCommand.Create<PointerPressedEventArgs>(OnLoopBar_PointerPressed);
        LoopBar_PointerReleased = ReactiveCommand.Create<PointerReleasedEventArgs>(OnLoopBar_PointerReleased);

        // The version is checked after the bar commands are created, so a disabled marker can
        // still be clicked to select it, while delete and the edge-button commands stay null.
        IsDisabled = (int)MainWindowViewModel.Instance.Version <= 1;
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
        WaveformViewModel.Instance.RemoveMarkerControl(GetViewId());
        MarkersViewModel.Instance.RemoveMarkerItem(GetViewId(), true);
    }
    
    private void OnLoopBar_PointerPressed(PointerPressedEventArgs e)
    {
        // Marking the event handled even when disabled stops the press from routing on to other
        // handlers.
        if (IsDisabled)
        {
            e.Handled = true;
            return;
        }

        WaveformViewModel.Instance.bBarPressedForDrag = true;

        var mousePos = WaveformViewModel.Instance.GetMousePosition(e);

        // The marker's position at press time is kept on the shared model next to the pointer X;
        // every release resets it to -1.
        WaveformViewModel.Instance.originMarkerPos = GetPos();
        WaveformViewModel.Instance.mrkBarDownPos = mousePos.X;

        WaveformViewModel.Instance.movingMarkerId = GetViewId();
        

        e.Handled = true;
    }

    private void OnLoopBar_PointerReleased(PointerReleasedEventArgs e)
    {
        // This value is read before being reset to 0, because it is the reference for the move
        // test below.
        var beforePosX = WaveformViewModel.Instance.mrkBarDownPos;

        WaveformViewModel.Instance.bBarPressedForDrag = false;

        WaveformViewModel.Instance.mrkBarDownPos = 0;

        WaveformViewModel.Instance.movingMarkerId = -2;
        WaveformViewModel.Instance.originMarkerPos = -1;

        // Selection happens on every release, moved or not, and before the disabled check.
        if (MarkersViewModel.Instance.MarkerItems.Count > 0)
            MarkersViewModel.Instance.SelectMarker(GetViewId());
        else
            MarkersViewModel.Instance.SelMarker(GetViewId(), true);

        if (IsDisabled)
        {
            e.Handled = true;
            return;
        }

        var aftPosX = WaveformViewModel.Instance.GetMousePosition(e).X;
        var isMoved = Math.Abs(beforePosX - aftPosX) > 1;

        if (MarkersViewModel.Instance.IsAutoWrite && isMoved)
        {
            MarkersViewModel.Instance.SaveMarkerData();
        }

        e.Handled = true;
    }
    
    private void OnLoopBtn_PointerPressed(PointerPressedEventArgs e)
    {
        // The start and end buttons share mrkBtnDownPos and originMarkerPos. They differ only in
        // which drag flag they set and which edge they record.
        WaveformViewModel.Instance.bPressedForDrag = true;

        var mousePos = WaveformViewModel.Instance.GetMousePosition(e);

        WaveformViewModel.Instance.mrkBtnDownPos = mousePos.X;
        WaveformViewModel.Instance.originMarkerPos = GetPos();

        WaveformViewModel.Instance.movingMarkerId = GetViewId();

        e.Handled = true;
    }

    private void OnLoopBtn_PointerReleased(PointerReleasedEventArgs e)
    {
        // This handler has no IsDisabled check; its command is only created when editing is
        // enabled.
        var beforePosX = WaveformViewModel.Instance.mrkBtnDownPos;

        WaveformViewModel.Instance.bPressedForDrag = false;

        WaveformViewModel.Instance.mrkBtnDownPos = 0;
        WaveformViewModel.Instance.movingMarkerId = -2;
        WaveformViewModel.Instance.originMarkerPos = -1;
        
        if (MarkersViewModel.Instance.MarkerItems.Count > 0)
            MarkersViewModel.Instance.SelectMarker(GetViewId());
        else
            MarkersViewModel.Instance.SelMarker(GetViewId(), true);

        var aftPosX = WaveformViewModel.Instance.GetMousePosition(e).X;
        var isMoved = Math.Abs(beforePosX - aftPosX) > 1;

        if (MarkersViewModel.Instance.IsAutoWrite && isMoved)
        {
            MarkersViewModel.Instance.SaveMarkerData();
        }

        e.Handled = true;
    }

    private void OnEndBtn_PointerPressed(PointerPressedEventArgs e)
    {
        WaveformViewModel.Instance.bEndPressedForDrag = true;

        var mousePos = WaveformViewModel.Instance.GetMousePosition(e);

        WaveformViewModel.Instance.mrkBtnDownPos = mousePos.X;
        // The end button records the bar's right edge, so a position of 120 with a width of 80
        // gives 200.
        WaveformViewModel.Instance.originMarkerPos = GetPos() + GetBarWidth();

        WaveformViewModel.Instance.movingMarkerId = GetViewId();


        e.Handled = true;
    }

    private void OnEndBtn_PointerReleased(PointerReleasedEventArgs e)
    {
        var beforePosX = WaveformViewModel.Instance.mrkBtnDownPos;

        WaveformViewModel.Instance.bEndPressedForDrag = false;

        WaveformViewModel.Instance.mrkBtnDownPos = 0;
        WaveformViewModel.Instance.movingMarkerId = -2;
        WaveformViewModel.Instance.originMarkerPos = -1;
        
        if (MarkersViewModel.Instance.MarkerItems.Count > 0)
            MarkersViewModel.Instance.SelectMarker(GetViewId());
        else
            MarkersViewModel.Instance.SelMarker(GetViewId(), true);

        var aftPosX = WaveformViewModel.Instance.GetMousePosition(e).X;
        // This uses the same one-unit threshold as the other releases. Moving from 300 to 301.5 is
        // a change of 1.5, which triggers a save when auto-write is on.
        var isMoved = Math.Abs(beforePosX - aftPosX) > 1;

        if (MarkersViewModel.Instance.IsAutoWrite && isMoved)
        {
            MarkersViewModel.Instance.SaveMarkerData();
        }

        e.Handled = true;
    }
}
