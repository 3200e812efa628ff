/*
 * Turns pointer events on a cue marker's button and delete image into shared drag state on the
 * waveform singleton and into selection and save calls on the markers singleton. A press records
 * the pointer X, raises the pressed flag and stores this marker's id as the moving one. A release
 * reads that state, clears it, selects the marker and saves only when auto-write is on and the
 * pointer moved more than one unit. GetViewId and SetBarVisible are supplied from outside and must
 * be set before the commands fire. When IsDisabled is true, only the press and release commands
 * are created, and press returns at once.
 */
using Avalonia.Input;
using elvezo.ViewModels.Tools;
using Dock.Model.Mvvm.Controls;
using ReactiveUI;
using System;
namespace elvezo.ViewModels.Markers;
public class CueMarkerViewModel : Tool
{
    public IReactiveCommand DelImg_PointerPressed { get; }
    public IReactiveCommand CueButton_PointerPressed { get; }
    public IReactiveCommand CueButton_PointerReleased { get; }
    public IReactiveCommand CueButton_PointerMoved { get; }
    public IReactiveCommand CueButton_PointerExited { get; }

    public Func<int>? GetViewId { get; set; }
    public Func<bool, bool>? SetBarVisible { get; set; }
    public bool IsDisabled = true;
    public CueMarkerViewModel()
    {
        // IsDisabled is true when Version, cast to int, is 1 or lower.
        IsDisabled = (int)MainWindowViewModel.Instance.Version <= 1 ? true : false;

        CueButton_PointerPressed = ReactiveCommand.Create<PointerPressedEventArgs>(OnCueButton_PointerPressed);
        CueButton_PointerReleased = ReactiveCommand.Create<PointerReleasedEventArgs>(OnCueButton_PointerReleased);

        // When disabled, the delete, move and exit commands are left null, so those bindings get
        // no command.
        if (IsDisabled) return;
        DelImg_PointerPressed = ReactiveCommand.Create(OnDelImg_PointerPressed);
        CueButton_PointerMoved = ReactiveCommand.Create<PointerEventArgs>(OnCueButton_PointerMoved);
        CueButton_PointerExited = ReactiveCommand.Create<PointerEventArgs>(OnCueButton_PointerExited);
    }
    private void OnDelImg_PointerPressed()
    {
        // Both calls use the same id from GetViewId: the control is removed from the waveform,
        // then the item from the markers list.
        WaveformViewModel.Instance.RemoveMarkerControl(GetViewId.Invoke());
        MarkersViewModel.Instance.RemoveMarkerItem(GetViewId.Invoke(), true);
    }

    private void OnCueButton_PointerPressed(PointerPressedEventArgs e)
    {
        if (IsDisabled)
            return;

        WaveformViewModel.Instance.bCueBtnrPressed = true;
        var endPosition = WaveformViewModel.Instance.GetMousePosition(e);
        var eX = endPosition.X;
        WaveformViewModel.Instance.mrkCueClkDownPos = eX;
        // This id stays set for the whole press and is reset to -2 on release.
        WaveformViewModel.Instance.movingMarkerId = GetViewId.Invoke();
    }

    private void OnCueButton_PointerReleased(PointerReleasedEventArgs e)
    {
        // The down position is read before it is reset to 0, because the move check below compares
        // against it.
        var sX = WaveformViewModel.Instance.mrkCueClkDownPos;
        WaveformViewModel.Instance.bCueBtnrPressed = false;
        WaveformViewModel.Instance.mrkCueClkDownPos = 0;
        WaveformViewModel.Instance.movingMarkerId = -2;

        // Selection runs before the IsDisabled check, so a click still selects the marker when
        // disabled; SelMarker(id, true) is used instead when MarkerItems is empty.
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

        // Example: pressed at X=100 and released at 101 gives a difference of 1, which counts as a
        // click and does not save; a release at 102 counts as a move.
        var bMove = Math.Abs(sX - eX) > 1;

        // The non-short-circuit & evaluates both bools but gives the same result as &&.
        if (MarkersViewModel.Instance.IsAutoWrite & bMove)
            MarkersViewModel.Instance.SaveMarkerData(null, false, false);

        e.Handled = true;
    }

    private void OnCueButton_PointerMoved(PointerEventArgs e)
    {
        // The bar is hidden while the button is held and shown on plain hover.
        if (WaveformViewModel.Instance.bCueBtnrPressed)
        {
            SetBarVisible.Invoke(false);
            return;
        }
        SetBarVisible.Invoke(true);
    }

    private void OnCueButton_PointerExited(PointerEventArgs e)
    {
        SetBarVisible.Invoke(false);
    }
}
