/*
 * Handles pointer input for a strip of sixteen channels, each with C, F, S and M prefixed
 * controls. On initialization one shared move handler is attached to all sixty-four of them, plus
 * enter and leave handlers on the root grid and a tunnelling press handler on the faders toggle.
 * Moving over a control parses its channel number from the control's name and asks the view model
 * to highlight that channel. Leaving the root grid clears the info text and the timeline
 * highlight. The view model also receives a callback that shows or hides the info text box based
 * on the view's height.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using elvezo.Theme.UI.Controls;
using elvezo.ViewModels.Tools;
using elvezo.Helper;
using elvezo.WPFSoundVisualizationLib;

namespace elvezo.Views.Tools
{
    public partial class QAPView : UserControl
    {
        /// <summary>
        /// Registers every pointer handler once. DataContext must already be a QAPViewModel here,
        /// because the result of the cast is dereferenced directly.
        /// </summary>
        protected override void OnInitialized()
        {
            base.OnInitialized();

            // Enter and exit on the root grid bound the whole hover area, so leaving any channel
            // control without leaving the grid keeps the current highlight.
            grdRoot.AddHandler(PointerEnteredEvent, OnDockPointEnter, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            grdRoot.AddHandler(PointerExitedEvent, OnDockPointLeave, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            // Tunnel routing lets this handler see the press on its way down to the toggle, ahead
            // of bubbling handlers, and mark it handled when the reset modifier is held.
            toggleFaders.AddHandler(PointerPressedEvent, OnFadersButtonPressed, RoutingStrategies.Tunnel);

            (DataContext as QAPViewModel).SetQAPInfoDisplayVisible = new Func<bool>(SetQAPInfoDisplayVisible);

            // One handler serves all these controls and tells them apart by type and by the first
            // letter of Name. The rest of the name is parsed as the channel, so each name must be
            // one letter followed by an integer.
            C1.AddHandler(PointerMovedEvent, OnPointerMoved, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            C2.AddHandler(PointerMovedEvent, OnPointerMoved, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            C3.AddHandler(PointerMovedEvent, OnPointerMoved, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            C4.AddHandler(PointerMovedEvent, OnPointerMoved, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            C5.AddHandler(PointerMovedEvent, OnPointerMoved, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            C6.AddHandler(PointerMovedEvent, OnPointerMoved, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            C7.AddHandler(PointerMovedEvent, OnPointerMoved, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            C8.AddHandler(PointerMovedEvent, OnPointerMoved, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            C9.AddHandler(PointerMovedEvent, OnPointerMoved, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            C10.AddHandler(PointerMovedEvent, OnPointerMoved, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            C11.AddHandler(PointerMovedEvent, OnPointerMoved, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            C12.AddHandler(PointerMovedEvent, OnPointerMoved, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            C13.AddHandler(PointerMovedEvent, OnPointerMoved, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            C14.AddHandler(PointerMovedEvent, OnPointerMoved, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            C15.AddHandler(PointerMovedEvent, OnPointerMoved, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            C16.AddHandler(PointerMovedEvent, OnPointerMoved, RoutingStrategies.Direct | RoutingStrategies.Bubble);

            // The F controls must be BHSlider instances. A slider named with another prefix, or an
            // F control of another type, would be ignored by OnPointerMoved.
            F1.AddHandler(PointerMovedEvent, OnPointerMoved, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            F2.AddHandler(PointerMovedEvent, OnPointerMoved, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            F3.AddHandler(PointerMovedEvent, OnPointerMoved, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            F4.AddHandler(PointerMovedEvent, OnPointerMoved, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            F5.AddHandler(PointerMovedEvent, OnPointerMoved, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            F6.AddHandler(PointerMovedEvent, OnPointerMoved, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            F7.AddHandler(PointerMovedEvent, OnPointerMoved, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            F8.AddHandler(PointerMovedEvent, OnPointerMoved, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            F9.AddHandler(PointerMovedEvent, OnPointerMoved, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            F10.AddHandler(PointerMovedEvent, OnPointerMoved, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            F11.AddHandler(PointerMovedEvent, OnPointerMoved, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            F12.AddHandler(PointerMovedEvent, OnPointerMoved, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            F13.AddHandler(PointerMovedEvent, OnPointerMoved, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            F14.AddHandler(PointerMovedEvent, OnPointerMoved, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            F15.AddHandler(PointerMovedEvent, OnPointerMoved, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            F16.AddHandler(PointerMovedEvent, OnPointerMoved, RoutingStrategies.Direct | RoutingStrategies.Bubble);

            // — Solo portion —
            S1.AddHandler(PointerMovedEvent, OnPointerMoved, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            // The S controls are matched in OnPointerMoved only as ToggleButton instances.
            S2.AddHandler(PointerMovedEvent, OnPointerMoved, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            S3.AddHandler(PointerMovedEvent, OnPointerMoved, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            S4.AddHandler(PointerMovedEvent, OnPointerMoved, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            S5.AddHandler(PointerMovedEvent, OnPointerMoved, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            S6.AddHandler(PointerMovedEvent, OnPointerMoved, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            S7.AddHandler(PointerMovedEvent, OnPointerMoved, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            S8.AddHandler(PointerMovedEvent, OnPointerMoved, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            S9.AddHandler(PointerMovedEvent, OnPointerMoved, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            S10.AddHandler(PointerMovedEvent, OnPointerMoved, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            S11.AddHandler(PointerMovedEvent, OnPointerMoved, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            S12.AddHandler(PointerMovedEvent, OnPointerMoved, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            S13.AddHandler(PointerMovedEvent, OnPointerMoved, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            S14.AddHandler(PointerMovedEvent, OnPointerMoved, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            S15.AddHandler(PointerMovedEvent, OnPointerMoved, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            S16.AddHandler(PointerMovedEvent, OnPointerMoved, RoutingStrategies.Direct | RoutingStrategies.Bubble);

            // — Mute portion —
            M1.AddHandler(PointerMovedEvent, OnPointerMoved, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            // The M controls share the toggle branch with the S controls, so both must stay
            // ToggleButton instances.
            M2.AddHandler(PointerMovedEvent, OnPointerMoved, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            M3.AddHandler(PointerMovedEvent, OnPointerMoved, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            M4.AddHandler(PointerMovedEvent, OnPointerMoved, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            M5.AddHandler(PointerMovedEvent, OnPointerMoved, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            M6.AddHandler(PointerMovedEvent, OnPointerMoved, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            M7.AddHandler(PointerMovedEvent, OnPointerMoved, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            M8.AddHandler(PointerMovedEvent, OnPointerMoved, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            M9.AddHandler(PointerMovedEvent, OnPointerMoved, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            M10.AddHandler(PointerMovedEvent, OnPointerMoved, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            M11.AddHandler(PointerMovedEvent, OnPointerMoved, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            M12.AddHandler(PointerMovedEvent, OnPointerMoved, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            M13.AddHandler(PointerMovedEvent, OnPointerMoved, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            M14.AddHandler(PointerMovedEvent, OnPointerMoved, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            M15.AddHandler(PointerMovedEvent, OnPointerMoved, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            M16.AddHandler(PointerMovedEvent, OnPointerMoved, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        }

        /// <summary>
        /// Runs on every pointer move over a registered control. The control's Name is compared
        /// with vm.PrevSelName, so SetHighlightChannel is skipped while moves stay on the control
        /// whose name the view model currently holds. For example, entering F12 calls
        /// SetHighlightChannel("F12", 12). A control that matches no branch does nothing.
        /// </summary>
        private void OnPointerMoved(object sender, PointerEventArgs e)
        {
            var vm = DataContext as QAPViewModel;

            if (sender is Control c)
            {
                // Both the type and the prefix must match. A ProgressBar whose name starts with
                // another letter falls through to the later branches and is ignored.
                if (c is ProgressBar pb && pb.Name.StartsWith("C"))
                {
                    if (vm.PrevSelName != pb.Name)
                    {
                        // Drops the one-letter prefix, so "C7" gives channel 7. int.Parse throws
                        // FormatException if the remainder is not an integer.
                        int selCh = int.Parse(pb.Name.Substring(1));
                        vm.SetHighlightChannel(pb.Name, selCh);
                    }
                }
                else if (c is BHSlider s && s.Name.StartsWith("F"))
                {
                    if (vm.PrevSelName != s.Name)
                    {
                        int selCh = int.Parse(s.Name.Substring(1));
                        vm.SetHighlightChannel(s.Name, selCh);
                    }
                }
                else if (c is ToggleButton tb)
                {
                    // Solo and mute toggles of the same channel give the same number but different
                    // names. Moving from S3 to M3 still triggers a new highlight call with channel
                    // 3.
                    if (tb.Name.StartsWith("S") || tb.Name.StartsWith("M"))
                    {
                        if (vm.PrevSelName != tb.Name)
                        {
                            int selCh = int.Parse(tb.Name.Substring(1));
                            vm.SetHighlightChannel(tb.Name, selCh);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Entering the grid changes nothing; highlighting only starts on the first move over a
        /// channel control.
        /// </summary>
        private void OnDockPointEnter(object sender, PointerEventArgs e)
        {
        }

        /// <summary>
        /// Clears state through the static Instance properties rather than through DataContext.
        /// RemoveHighlightSelChannel is invoked without a null check, so it must be assigned before
        /// the pointer first leaves the grid.
        /// </summary>
        private void OnDockPointLeave(object sender, PointerEventArgs e)
        {
            QAPViewModel.Instance.QAPInfoDisplay = string.Empty;
            WaveformTimelineViewModel.Instance.RemoveHighlightSelChannel.Invoke();
        }

        private void OnFadersButtonPressed(object sender, PointerPressedEventArgs e)
        {
            // The reset gesture uses Meta on macOS and Control elsewhere. A press without that
            // modifier is left unhandled and reaches the toggle normally.
            if (Utils.IsMacOS() ? e.KeyModifiers.HasFlag(KeyModifiers.Meta) : e.KeyModifiers.HasFlag(KeyModifiers.Control))
            {
                e.Handled = true;
                // The null-conditional call makes the reset a no-op if no QAPViewModel instance
                // exists.
                QAPViewModel.Instance?.ResetFaders();
            }
        }

        /// <summary>
        /// Decides whether the info text box fits, and sets its visibility to match before
        /// returning. The minimum height is 30 units larger while toggleMash is visible. For
        /// example, a Bounds.Height of 150 hides the box when toggleMash is shown and shows it when
        /// toggleMash is hidden.
        /// </summary>
        public bool SetQAPInfoDisplayVisible()
        {
            var infoVisible = false;
            if (toggleMash.IsVisible)
            {
                // Bounds holds the size from the last layout pass, so the result reflects the
                // view's most recent arranged height.
                if (Bounds.Height < 168d)
                {
                    txtBoxQAPInfoDisplay.IsVisible = false;
                    infoVisible = false;
                }
                else
                {
                    txtBoxQAPInfoDisplay.IsVisible = true;
                    infoVisible = true;
                }
            }
            else
            {
                if (Bounds.Height < 138d)
                {
                    txtBoxQAPInfoDisplay.IsVisible = false;
                    infoVisible = false;
                }
                else
                {
                    txtBoxQAPInfoDisplay.IsVisible = true;
                    infoVisible = true;
                }
            }
            // The return value always equals the visibility just assigned to txtBoxQAPInfoDisplay.
            return infoVisible;
        }
    }
}
