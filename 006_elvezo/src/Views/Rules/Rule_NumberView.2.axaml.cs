/*
 * Lets a rule control be dragged, with its view model reaching the view through callbacks. The
 * constructor gives the view model GetViewId right after InitializeComponent, and the other
 * callbacks are attached once Initialized fires. A press records this control, its id and the
 * pointer offset on RenameView.Instance. A release runs CheckWhichControl on every item in
 * rulePanel.Items if a drag was active, then clears the drag state.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using elvezo.ViewModels;
using elvezo.ViewModels.Rules;
using elvezo.Views.Tools;

namespace elvezo.Views.Rules {
    public partial class Rule_NumberView : GlobalUserControl {
        public string Name { get; set; } = "Rule_Number";
        /// <summary>
        /// Starts at -1, the same value the release handler treats as "nothing is being dragged".
        /// </summary>
        public int id = -1;
        public Rule_NumberView() {
            InitializeComponent(true);
            // The cast relies on InitializeComponent having set a Rule_NumberViewModel; with any
            // other DataContext, "as" yields null.
            Rule_NumberViewModel currentContext = DataContext as Rule_NumberViewModel;
            currentContext.GetViewId = GetViewId;
            Initialized += OnInitialized;
        }

        private void OnInitialized(object? sender, EventArgs e) {
            Rule_NumberViewModel currentContext = DataContext as Rule_NumberViewModel;
            currentContext.GetView = GetView;
            currentContext.ToggleButtonPressed = ToggleButtonPressed;
            currentContext.ToggleButtonReleased = ToggleButtonReleased;
        }

        public int GetViewId() {
            return id;
        }

        public object GetView() {
            return this;
        }

        public int ToggleButtonPressed(PointerEventArgs e) {
            UserControlPointerPressed(e);
            return 0;
        }

        public int ToggleButtonReleased(PointerEventArgs e) {
            UserControlPointerReleased(e);
            return 0;
        }
        public void UserControlPointerPressed(PointerEventArgs e) {
            RenameView.Instance.MovingObject = this;
            RenameView.Instance.MovingId = id;
            // Offset measured relative to this control, so a press 10 px inside its left edge
            // gives posX 10.
            RenameView.Instance.posX = e.GetCurrentPoint(RenameView.Instance.MovingObject).Position.X;
            RenameView.Instance.posY = e.GetCurrentPoint(RenameView.Instance.MovingObject).Position.Y;
        }

        public void UserControlPointerReleased(PointerEventArgs e) {
            if (RenameView.Instance.MovingId != -1) {
                foreach (Control control in RenameView.Instance.rulePanel.Items) {
                    RenameView.Instance.CheckWhichControl(control, null);
                }
            }
            // This reset runs even when no drag was active, so a stray release also clears
            // TargetId.
            RenameView.Instance.MovingObject = null;
            RenameView.Instance.MovingId = -1;
            RenameView.Instance.TargetId = -1;
        }
    }
}
