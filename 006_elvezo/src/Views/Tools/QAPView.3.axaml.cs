/*
 * Code-behind for a view that sizes its own widgets to fit and turns pointer movement over 48
 * named per-track controls into channel highlights in the view model. The constructor hides or
 * shows the solo/mute row as the height changes. OnInitialized then gives the view model a
 * visibility callback and attaches one shared move handler to channel bars C1–C16, solo toggles
 * S1–S16 and mute toggles M1–M16. OnPointerMoved reads the track number from the sender's name.
 * Leaving the root grid clears the info text and the waveform timeline highlight.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using elvezo.ViewModels.Tools;
using elvezo.WPFSoundVisualizationLib;
using System;
namespace elvezo.Views.Tools;

public partial class QAPView : UserControl
{
    public QAPView()
    {
        InitializeComponent();
        // Only height changes matter here, and the result goes to the shared Instance rather than
        // DataContext; a height of 119 hides the solo/mute row, while 120 or more shows it.
        SizeChanged += (s, e) =>
        {
            if (e.HeightChanged)
            {
                if(e.NewSize.Height < 120)
                {
                    QAPViewModel.Instance.IsVisibleSoloMute = false;
                }
                else
                {
                    QAPViewModel.Instance.IsVisibleSoloMute = true;
                }
            }
        };
    }

    protected override void OnInitialized()
    {
        base.OnInitialized();
        // Registering with handledEventsToo lets enter/leave still fire when a child control has
        // already marked the pointer event handled; only the leave handler does any work.
        grdRoot.AddHandler(PointerEnteredEvent, OnDockPointEnter, handledEventsToo: true);
        grdRoot.AddHandler(PointerExitedEvent, OnDockPointLeave, handledEventsToo: true);

        // DataContext must already be a QAPViewModel when OnInitialized runs, otherwise dvm is
        // null and the assignment below throws.
        var dvm = DataContext as QAPViewModel;
        // The view model gets a delegate instead of a view reference, so it can ask for the info
        // textbox visibility to be recomputed from the current Bounds.
        dvm.SetQAPInfoDisplayVisible = SetQAPInfoDisplayVisible;

        // The 16 channel bars, 16 solo toggles and 16 mute toggles all share OnPointerMoved, which
        // tells them apart only by name; handledEventsToo keeps moves arriving even when a toggle
        // consumes them.
        C1.AddHandler(PointerMovedEvent, OnPointerMoved, handledEventsToo: true);
        C2.AddHandler(PointerMovedEvent, OnPointerMoved, handledEventsToo: true);
        C3.AddHandler(PointerMovedEvent, OnPointerMoved, handledEventsToo: true);
        C4.AddHandler(PointerMovedEvent, OnPointerMoved, handledEventsToo: true);
        C5.AddHandler(PointerMovedEvent, OnPointerMoved, handledEventsToo: true);
        C6.AddHandler(PointerMovedEvent, OnPointerMoved, handledEventsToo: true);
        C7.AddHandler(PointerMovedEvent, OnPointerMoved, handledEventsToo: true);
        C8.AddHandler(PointerMovedEvent, OnPointerMoved, handledEventsToo: true);
        C9.AddHandler(PointerMovedEvent, OnPointerMoved, handledEventsToo: true);
        C10.AddHandler(PointerMovedEvent, OnPointerMoved, handledEventsToo: true);
        C11.AddHandler(PointerMovedEvent, OnPointerMoved, handledEventsToo: true);
        C12.AddHandler(PointerMovedEvent, OnPointerMoved, handledEventsToo: true);
        C13.AddHandler(PointerMovedEvent, OnPointerMoved, handledEventsToo: true);
        C14.AddHandler(PointerMovedEvent, OnPointerMoved, handledEventsToo: true);
        C15.AddHandler(PointerMovedEvent, OnPointerMoved, handledEventsToo: true);
        C16.AddHandler(PointerMovedEvent, OnPointerMoved, handledEventsToo: true);

        S1.AddHandler(PointerMovedEvent, OnPointerMoved, handledEventsToo: true);
        S2.AddHandler(PointerMovedEvent, OnPointerMoved, handledEventsToo: true);
        S3.AddHandler(PointerMovedEvent, OnPointerMoved, handledEventsToo: true);
        S4.AddHandler(PointerMovedEvent, OnPointerMoved, handledEventsToo: true);
        S5.AddHandler(PointerMovedEvent, OnPointerMoved, handledEventsToo: true);
        S6.AddHandler(PointerMovedEvent, OnPointerMoved, handledEventsToo: true);
        S7.AddHandler(PointerMovedEvent, OnPointerMoved, handledEventsToo: true);
        S8.AddHandler(PointerMovedEvent, OnPointerMoved, handledEventsToo: true);
        S9.AddHandler(PointerMovedEvent, OnPointerMoved, handledEventsToo: true);
        S10.AddHandler(PointerMovedEvent, OnPointerMoved, handledEventsToo: true);
        S11.AddHandler(PointerMovedEvent, OnPointerMoved, handledEventsToo: true);
        S12.AddHandler(PointerMovedEvent, OnPointerMoved, handledEventsToo: true);
        S13.AddHandler(PointerMovedEvent, OnPointerMoved, handledEventsToo: true);
        S14.AddHandler(PointerMovedEvent, OnPointerMoved, handledEventsToo: true);
        S15.AddHandler(PointerMovedEvent, OnPointerMoved, handledEventsToo: true);
        S16.AddHandler(PointerMovedEvent, OnPointerMoved, handledEventsToo: true);

        M1.AddHandler(PointerMovedEvent, OnPointerMoved, handledEventsToo: true);
        M2.AddHandler(PointerMovedEvent, OnPointerMoved, handledEventsToo: true);
        M3.AddHandler(PointerMovedEvent, OnPointerMoved, handledEventsToo: true);
        M4.AddHandler(PointerMovedEvent, OnPointerMoved, handledEventsToo: true);
        M5.AddHandler(PointerMovedEvent, OnPointerMoved, handledEventsToo: true);
        M6.AddHandler(PointerMovedEvent, OnPointerMoved, handledEventsToo: true);
        M7.AddHandler(PointerMovedEvent, OnPointerMoved, handledEventsToo: true);
        M8.AddHandler(PointerMovedEvent, OnPointerMoved, handledEventsToo: true);
        M9.AddHandler(PointerMovedEvent, OnPointerMoved, handledEventsToo: true);
        M10.AddHandler(PointerMovedEvent, OnPointerMoved, handledEventsToo: true);
        M11.AddHandler(PointerMovedEvent, OnPointerMoved, handledEventsToo: true);
        M12.AddHandler(PointerMovedEvent, OnPointerMoved, handledEventsToo: true);
        M13.AddHandler(PointerMovedEvent, OnPointerMoved, handledEventsToo: true);
        M14.AddHandler(PointerMovedEvent, OnPointerMoved, handledEventsToo: true);
        M15.AddHandler(PointerMovedEvent, OnPointerMoved, handledEventsToo: true);
        M16.AddHandler(PointerMovedEvent, OnPointerMoved, handledEventsToo: true);
    }

    void OnPointerMoved(object sender, PointerEventArgs e)
    {
        var dvm = DataContext as QAPViewModel;
        if (sender is Control control)
        {
            // The first character of the name picks the control kind and the rest is the track ID,
            // so "C12" gives 12 and "M3" gives 3; a matching name with a non-numeric suffix would
            // make int.Parse throw.
            if (control is ProgressBar progressBar && progressBar.Name.StartsWith("C"))
            {
                // Comparing with PrevSelName skips repeated highlight calls while the pointer
                // keeps moving inside the same control; moving from "C3" to "S3" still triggers
                // one, because the names differ.
                if (dvm.PrevSelName != progressBar.Name)
                {
                    int trackID = int.Parse(progressBar.Name.Substring(1)) ;
                    dvm.SetHighlightChannel(progressBar.Name, trackID);
                }
            }
            else if (control is ToggleButton toggleButton && (toggleButton.Name.StartsWith("S") || toggleButton.Name.StartsWith("M")))
            {
                // Solo and mute toggles use the same name-to-track rule as the channel bars.
                if (dvm.PrevSelName != toggleButton.Name)
                {
                    int trackID = int.Parse(toggleButton.Name.Substring(1));
                    dvm.SetHighlightChannel(toggleButton.Name, trackID);
                }
            }
        }
    }

    /// <summary>
    /// Left empty; it is only registered alongside the leave handler.
    /// </summary>
    void OnDockPointEnter(object sender, PointerEventArgs e)
    {
    }

    void OnDockPointLeave(object sender, PointerEventArgs e)
    {
        // Leaving the whole grid, not a single channel control, is what resets the info text and
        // the timeline highlight.
        QAPViewModel.Instance.QAPInfoDisplay = "";
        WaveformTimelineViewModel.Instance.RemoveHighlightSelChannel();
    }

    /// <summary>
    /// Sets the info textbox visibility from the current height and returns the same value; the
    /// threshold is 168 when toggleMash is visible and 138 otherwise, so a height of 150 shows the
    /// text only while toggleMash is hidden.
    /// </summary>
    public bool SetQAPInfoDisplayVisible()
    {
        bool visible = false;
        if(toggleMash.IsVisible)
        {
            if (Bounds.Height < 168)
            {
                txtBoxQAPInfoDisplay.IsVisible = false;
                visible = false;
            }
            else
            {
                txtBoxQAPInfoDisplay.IsVisible = true;
                visible = true;
            }
        }
        else
        {
            if (Bounds.Height < 138)
            {
                txtBoxQAPInfoDisplay.IsVisible = false;
                visible = false;
            }
            else
            {
                txtBoxQAPInfoDisplay.IsVisible = true;
                visible = true;
            }
        }
        // The returned flag always equals the IsVisible value just assigned, so callers need not
        // read the textbox themselves.
        return visible;
    }
}
