/*
 * Code-behind for a free-text rule view that hands its callbacks to the view model and uses the
 * shared RenameView instance to track dragging of rules. GetViewId is wired right after
 * InitializeComponent, while GetView and the toggle handlers are wired when Initialized fires.
 * Pressing records this control, its id and the pointer offset in RenameView; releasing checks
 * each rule panel item only when a drag is active.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using elvezo.ViewModels.Rules;
using elvezo.Views.Tools;

namespace elvezo.Views.Rules;

public partial class Rule_FreeTextView : GlobalUserControl
{
    public string Name { get; set; } = "Rule_FreeText";
    public int id = -1;

    public Rule_FreeTextView()
    {
        InitializeComponent();
        var viewModel = DataContext as Rule_FreeTextViewModel;
        viewModel.GetViewId = GetViewId;
        Initialized += OnInitialized;
    }

    void OnInitialized(object sender, EventArgs e)
    {
        var viewModel = DataContext as Rule_FreeTextViewModel;
        viewModel.GetView = GetView;
        viewModel.ToggleButtonPressed = ToggleButtonPressed;
        viewModel.ToggleButtonReleased = ToggleButtonReleased;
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
        // The point is taken relative to this control, so posX and posY hold where inside the view
        // the pointer grabbed it.
        RenameView.Instance.posX = e.GetCurrentPoint(RenameView.Instance.MovingObject as Avalonia.Visual).Position.X;
        RenameView.Instance.posY = e.GetCurrentPoint(RenameView.Instance.MovingObject as Avalonia.Visual).Position.Y;
    }

    public void UserControlPointerReleased(PointerEventArgs e)
    {
        if (RenameView.Instance.MovingId != -1)
        {
            foreach (Control contr in RenameView.Instance.rulePanel.Items)
            {
                RenameView.Instance.CheckWhichControl(contr);
            }
        }

        // Clearing to null and -1 runs even when no drag was active, so every release ends in the
        // idle state.
        RenameView.Instance.MovingObject = null;
        RenameView.Instance.MovingId = -1;
        RenameView.Instance.TargetId = -1;
    }
}
