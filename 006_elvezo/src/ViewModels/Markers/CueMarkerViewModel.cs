/*
 * Lets a cue marker on the waveform be pressed, dragged and released, recording drag state on the
 * shared WaveformViewModel singleton and selecting the marker through MarkersViewModel. On release
 * it compares the press and release X positions and saves marker data only when auto-write is on
 * and the marker moved. When the version check disables editing, only the press and release
 * commands exist, and a release still selects the marker.
 */
using Avalonia.Input;
using ReactiveUI;
using System;
using elvezo.ViewModels.Tools;
using Dock.Model.Mvvm.Controls;
using Tool = Dock.Model.Mvvm.Controls.Tool;

namespace elvezo.ViewModels.Markers;

public class CueMarkerViewModel : Tool
{
    public IReactiveCommand DelImg_PointerPressed { get; }
    public IReactiveCommand CueButton_PointerPressed { get; }
    public IReactiveCommand CueButton_PointerReleased { get; }
    public IReactiveCommand CueButton_PointerMoved { get; }
    public IReactiveCommand CueButton_PointerExited { get; }

    /// <summary>
    /// These delegates are supplied by the view. They must be set before any command fires, because
    /// the handlers call them without null checks.
    /// </summary>
    public Func<int> GetViewId { get; set; }
    public Func<bool, bool> SetBarVisible { get; set; }

    public bool IsDisabled = true;

    public CueMarkerViewModel() // Waveform
    {
        // Pressed and Released are created before this early return. Delete, Moved and Exited stay
        // null when editing is disabled, so bindings to them get no command.
        IsDisabled = (int)MainWindowViewModel.Instance.Version <= 1;

        CueButton_PointerPressed = ReactiveCommand.Create<PointerPressedEventArgs>(OnCueButton_PointerPressed);
        CueButton_PointerReleased = ReactiveCommand.Create<PointerReleasedEventArgs>(OnCueButton_PointerReleased);

        if (IsDisabled)
            return;

        DelImg_PointerPressed = ReactiveCommand.Create(OnDelImg_PointerPressed);

        CueButton_PointerMoved = ReactiveCommand.Create<PointerEventArgs>(OnCueButton_PointerMoved);
        CueButton_PointerExited = ReactiveCommand.Create<PointerEventArgs>(OnCueButton_PointerExited);
    }

    private void OnDelImg_PointerPressed()
    {
        WaveformViewModel.Instance.RemoveMarkerControl(GetViewId());
        MarkersViewModel.Instance.RemoveMarkerItem(GetViewId(), true);
    }

    private void OnCueButton_PointerPressed(PointerPressedEventArgs e)
    {
        if (IsDisabled)
            return;

        WaveformViewModel.Instance.bCueBtnrPressed = true;

        var mousePos = WaveformViewModel.Instance.GetMousePosition(e);
        var clkDown = mousePos.X;
        // The press X is stored on the shared waveform model because the release handler reads it
        // back to decide whether the marker moved.
        WaveformViewModel.Instance.mrkCueClkDownPos = clkDown;

        WaveformViewModel.Instance.movingMarkerId = GetViewId();
    }

    private void OnCueButton_PointerReleased(PointerReleasedEventArgs e)
    {
        // This value is read before the reset below; otherwise the comparison would always be
        // against 0.
        var beforePosX = WaveformViewModel.Instance.mrkCueClkDownPos;

        WaveformViewModel.Instance.bCueBtnrPressed = false;
        WaveformViewModel.Instance.mrkCueClkDownPos = 0;

        WaveformViewModel.Instance.movingMarkerId = -2;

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
        // A move must be more than one unit. Pressing at 100 and releasing at 101 gives 1, so
        // nothing is saved, while releasing at 102 saves.
        var isMoved = Math.Abs(beforePosX - aftPosX) > 1;

        if (MarkersViewModel.Instance.IsAutoWrite && isMoved)
        {
            MarkersViewModel.Instance.SaveMarkerData();
        }

        e.Handled = true;
    }

    private void OnCueButton_PointerMoved(PointerEventArgs e)
    {
        // The bar is hidden while the button is held for a drag and shown on plain hover.
        if (WaveformViewModel.Instance.bCueBtnrPressed)
        {
            SetBarVisible(false);
        }
        else
        {
            SetBarVisible(true);
        }
    }

    private void OnCueButton_PointerExited(PointerEventArgs e)
    {
        SetBarVisible(false);
    }
}
