/*
 * Lets a rule view be picked up and dropped by pointer through shared state on
 * RenameView.Instance. The constructor hands the view model a way to read this view's id, and once
 * the control is initialized it also hands over the view itself and the press and release
 * handlers. A press records this control, its id and the grab point on RenameView.Instance. A
 * release runs CheckWhichControl over every item in rulePanel if a move is active, then clears
 * that state.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using elvezo.ViewModels.Rules;
using elvezo.Views.Tools;

namespace elvezo.Views.Rules
{
    public partial class Rule_CaseView : UserControl
    {
        public string? Name { get; set; } = "Rule_Case";
        /// <summary>
        /// Copied into MovingId on press, so while it stays -1 a release skips the control scan.
        /// </summary>
        public int id = -1;

        public Rule_CaseView()
        {
            InitializeComponent();
            var dataContext = DataContext as Rule_CaseViewModel;
            dataContext.GetViewId = GetViewId;
            Initialized += OnInitialized;
        }

        private void OnInitialized(object? sender, EventArgs e)
        {
            var dataContext = DataContext as Rule_CaseViewModel;
            dataContext.GetView = GetView;
            dataContext.ToggleButtonPressed = ToggleButtonPressed;
            dataContext.ToggleButtonReleased = ToggleButtonReleased;
        }

        public int GetViewId() => id;
        public object? GetView() { return this; }

        /// <summary>
        /// Always returns 0, so the result carries no information.
        /// </summary>
        public int ToggleButtonPressed(PointerEventArgs e)
        {
            UserControlPointerPressed(e);
            return 0;
        }

        public int ToggleButtonReleased(PointerEventArgs e)
        {
            UserControlPointerReleased(e);
            return 0;
        }

        public void UserControlPointerPressed(PointerEventArgs e)
        {
            RenameView.Instance.MovingObject = this;
            RenameView.Instance.MovingId = id;
            // Position is measured relative to this control, giving the grab point inside it.
            RenameView.Instance.posX = e.GetCurrentPoint(RenameView.Instance.MovingObject).Position.X;
            RenameView.Instance.posY = e.GetCurrentPoint(RenameView.Instance.MovingObject).Position.Y;
        }
        public void UserControlPointerReleased(PointerEventArgs e)
        {
            if (RenameView.Instance.MovingId != -1)
            {
                foreach (Control control in RenameView.Instance.rulePanel.Items)
                {
                    RenameView.Instance.CheckWhichControl(control);
                }
            }

            // Reset happens whether or not the scan ran, so the next press starts with no object,
            // id or target.
            RenameView.Instance.MovingObject = null;
            RenameView.Instance.MovingId = -1;
            RenameView.Instance.TargetId = -1;
        }
    }
}
