/*
 * Lets a rule strip be dragged within the shared rename tool's rule panel. The view model gets
 * callbacks for the strip's id, the view itself, and toggle-button presses and releases. A press
 * stores this strip, its id and the pointer position in shared tool state. A release checks every
 * panel item, then clears that state.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;

namespace elvezo.Views.Rules;

public partial class Rule_StripView : UserControl
{
    public string Name { get; set; } = "Rule_Strip";
    /// <summary>
    /// -1 means no id. A press on a strip with -1 leaves MovingId at -1, so its release skips the
    /// panel check.
    /// </summary>
    public int id = -1;

    public Rule_StripView()
    {
        InitializeComponent();
        (DataContext as ViewModels.Rules.Rule_StripViewModel).GetViewId = GetViewId;
        Initialized += new EventHandler(OnInitialized);
    }

    private void OnInitialized(object? sender, EventArgs e)
    {
        (DataContext as ViewModels.Rules.Rule_StripViewModel).GetView = GetView;
        (DataContext as ViewModels.Rules.Rule_StripViewModel).ToggleButtonPressed = ToggleButtonPressed;
        (DataContext as ViewModels.Rules.Rule_StripViewModel).ToggleButtonReleased = ToggleButtonReleased;
    }
    public int GetViewId()
    {
        return id;
    }
    public object GetView()
    {
        return this;
    } 
    public int ToggleButtonPressed(Avalonia.Input.PointerEventArgs e)
    {
        UserControlPointerPressed(e);
        return 0;
    } 
    public int ToggleButtonReleased(Avalonia.Input.PointerEventArgs e)
    {
        UserControlPointerReleased(e);
        return 0;
    }
    public void UserControlPointerPressed(Avalonia.Input.PointerEventArgs e)
    {
        Tools.RenameView.Instance.MovingObject = this;
        Tools.RenameView.Instance.MovingId = id;
        // The position is taken relative to this strip, not to the panel.
        Tools.RenameView.Instance.posX = e.GetCurrentPoint((Visual)Tools.RenameView.Instance.MovingObject).Position.X;
        Tools.RenameView.Instance.posY = e.GetCurrentPoint((Visual)Tools.RenameView.Instance.MovingObject).Position.Y;
    }

    public void UserControlPointerReleased(Avalonia.Input.PointerEventArgs e)
    {
        if (Tools.RenameView.Instance.MovingId != -1)
        {
            foreach (Avalonia.Controls.Control control in Tools.RenameView.Instance.rulePanel.Items)
            {
                Tools.RenameView.Instance.CheckWhichControl(control);
            }
        }
        // This state is cleared only after the loop, so CheckWhichControl still sees the moving
        // object and id.
        Tools.RenameView.Instance.MovingObject = null;
        Tools.RenameView.Instance.MovingId = -1;
        Tools.RenameView.Instance.TargetId = -1;
    }
}
