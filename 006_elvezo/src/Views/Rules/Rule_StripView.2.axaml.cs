/*
 * A user control for one rule strip that hands delegates to its Rule_StripViewModel, so the view
 * model can reach the view, its id and its pointer handlers. A press records this control, its id
 * and the pointer position relative to it on the shared RenameView instance. A release, when a
 * move is in progress, runs CheckWhichControl on each item in rulePanel and then resets the moving
 * object, moving id and target id.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Immutable;
using elvezo.Views.Tools;
using elvezo.ViewModels.Rules;
using System;

namespace elvezo.Views.Rules;

public partial class Rule_StripView : UserControl
{
    public string Name { get; set; } = "Rule_Strip";
    /// <summary>
    /// Starts at -1, the same value RenameView uses to mark that nothing is moving.
    /// </summary>
    public int id = -1;

    public Rule_StripView()
    {
        InitializeComponent();
        var dataContext = DataContext as Rule_StripViewModel;
        // Throws if InitializeComponent has not set a Rule_StripViewModel as DataContext by this
        // point.
        dataContext!.GetViewId = GetViewId;

        Initialized += OnInitialized;
    }

    private void OnInitialized(object? sender, EventArgs e)
    {
        var dataContext = DataContext as Rule_StripViewModel;
        dataContext!.GetView = GetView;
        dataContext.ToggleButtonPressed = ToggleButtonPressed;
        dataContext.ToggleButtonReleased = ToggleButtonReleased;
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

        RenameView.Instance.MovingObject = null;
        RenameView.Instance.MovingId = -1;
        RenameView.Instance.TargetId = -1;
    }
}
