/*
 * Hosts a replace rule as a draggable control inside the rename view. The constructor hands the
 * view model a way to read this control's id, and the Initialized handler adds callbacks for
 * getting the view and for toggle-button presses and releases. Those button callbacks send pointer
 * events to handlers that read and write the shared drag state on RenameView.Instance.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using elvezo.Helper;
using elvezo.ViewModels;
using elvezo.ViewModels.Rules;
using elvezo.Views.Tools;
using Newtonsoft.Json.Linq;
using System;
using System.Text.Json;
using System.Xml.Linq;

namespace elvezo.Views.Rules
{
    public partial class Rule_ReplaceView : GlobalUserControl
    {
        /// <summary>
        /// An id of -1 is the same value the release handler treats as "no drag in progress".
        /// </summary>
        public int id = -1;
        public Rule_ReplaceView()
        {
            InitializeComponent();
            Name = "Rule_Replace";
            (DataContext as Rule_ReplaceViewModel).GetViewId = GetViewId;

            // The remaining view model callbacks are assigned only once initialization fires, not
            // in the constructor.
            Initialized += OnInitialized;
        }
        private void OnInitialized(object? sender, EventArgs e)
        {
            Rule_ReplaceViewModel vm = DataContext as Rule_ReplaceViewModel;

            vm.GetView = GetView;
            vm.ToggleButtonPressed = ToggleButtonPressed;
            vm.ToggleButtonReleased = ToggleButtonReleased;
        }

        public int GetViewId()
        {
            return id;
        }

        public object GetView()
        {
            return this;
        }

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
            // Stores this control and the pointer offset inside it, so the rename view can
            // position it while it is dragged.
            RenameView.Instance.MovingObject = this;
            RenameView.Instance.MovingId = id;
            RenameView.Instance.posX = e.GetCurrentPoint((Visual)RenameView.Instance.MovingObject).Position.X;
            RenameView.Instance.posY = e.GetCurrentPoint((Visual)RenameView.Instance.MovingObject).Position.Y;
        }
        public void UserControlPointerReleased(PointerEventArgs e)
        {
            // Only while a drag is active is each rule panel item passed to CheckWhichControl with
            // a null second argument.
            if (RenameView.Instance.MovingId != -1)
            {
                foreach (Control control in RenameView.Instance.rulePanel.Items)
                {
                    RenameView.Instance.CheckWhichControl(control, null);
                }
            }

            // Resetting the object, moving id and target id ends the drag.
            RenameView.Instance.MovingObject = null;
            RenameView.Instance.MovingId = -1;
            RenameView.Instance.TargetId = -1;
        }
    }
}
