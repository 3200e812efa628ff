/*
 * Acts as a rule view that hands its view model delegates pointing back to itself and records drag
 * state on the shared RenameView instance. Pressing stores this view, its id and the pointer
 * offset; releasing, when a drag is active, passes every rule panel item to CheckWhichControl,
 * then clears the moving and target state.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using elvezo.ViewModels.Rules;
using elvezo.Views.Tools;

namespace elvezo.Views.Rules;

public partial class Rule_NumberView : GlobalUserControl
{
    public string Name { get; set; } = "Rule_Number";

    /// <summary>
    /// Returned by GetViewId and copied into MovingId on press; a view still at -1 therefore starts
    /// no drag.
    /// </summary>
    public int id = -1;

    public Rule_NumberView()
    {
        InitializeComponent();
        (this.DataContext as Rule_NumberViewModel).GetViewId = GetViewId;
        Initialized += OnInitialized;
    }

    private void OnInitialized(object? sender, EventArgs e)
    {
        Rule_NumberViewModel vm = this.DataContext as Rule_NumberViewModel;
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
        RenameView.Instance.MovingObject = this;
        RenameView.Instance.MovingId = id;
        // The point is taken relative to this view, giving the grab offset inside the control.
        RenameView.Instance.posX = e.GetCurrentPoint((Visual)RenameView.Instance.MovingObject).Position.X;
        RenameView.Instance.posY = e.GetCurrentPoint((Visual)RenameView.Instance.MovingObject).Position.Y;
    }

    public void UserControlPointerReleased(PointerEventArgs e)
    {
        // With id -1, MovingId stays -1, so the loop is skipped.
        if (RenameView.Instance.MovingId != -1)
        {
            foreach (Control control in RenameView.Instance.rulePanel.Items)
            {
                RenameView.Instance.CheckWhichControl(control, null);
            }
        }
        // Runs whether or not the loop ran, so the next press starts from cleared state.
        RenameView.Instance.MovingObject = null;
        RenameView.Instance.MovingId = -1;
        RenameView.Instance.TargetId = -1;
    }
}
