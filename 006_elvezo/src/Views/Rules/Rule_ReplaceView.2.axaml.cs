/*
 * Gives the view model delegates for fetching this view, its id and forwarding toggle-button
 * pointer events. A press stores this control, its id and the pointer position on the shared
 * RenameView.Instance drag state. A release runs CheckWhichControl over every rule panel item if a
 * move was active, then clears that state.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Input;
using elvezo.ViewModels.Rules;
using elvezo.Views.Tools;

namespace elvezo.Views.Rules;

public partial class Rule_ReplaceView : GlobalUserControl
{
    /// <summary>
    /// Stays -1 unless set elsewhere, and a press with -1 makes the release skip the panel check.
    /// </summary>
    public int id = -1;

    public Rule_ReplaceView()
    {
        InitializeComponent();
        this.Name = "Rule_Replace";
        // Needs InitializeComponent to have set a Rule_ReplaceViewModel DataContext, because a
        // failed cast gives null and the next line then throws.
        Rule_ReplaceViewModel vm = (this.DataContext as global::elvezo.ViewModels.Rules.Rule_ReplaceViewModel);
        vm.GetViewId = GetViewId;
        this.Initialized += OnInitialized;
    }

    private void OnInitialized(object sender, EventArgs e)
    {
        Rule_ReplaceViewModel vm = (this.DataContext as global::elvezo.ViewModels.Rules.Rule_ReplaceViewModel);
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

    /// <summary>
    /// Always returns 0, so the view model receives an int result.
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
        RenameView.Instance.MovingObject = (this) as Rule_ReplaceView;
        RenameView.Instance.MovingId = id;
        // The position is measured relative to this control, which records where inside it the
        // pointer grabbed.
        RenameView.Instance.posX = e.GetCurrentPoint(RenameView.Instance.MovingObject).Position.X;
        RenameView.Instance.posY = e.GetCurrentPoint(RenameView.Instance.MovingObject).Position.Y;
    }

    public void UserControlPointerReleased(PointerEventArgs e)
    {
        if (RenameView.Instance.MovingId != -1)
        {
            foreach (Control c in RenameView.Instance.rulePanel.Items)
            {
                RenameView.Instance.CheckWhichControl(c);
            }
        }

        // This reset runs on every release, even when no move was active.
        RenameView.Instance.MovingObject = null;
        RenameView.Instance.MovingId = -1;
        RenameView.Instance.TargetId = -1;
    }
}
