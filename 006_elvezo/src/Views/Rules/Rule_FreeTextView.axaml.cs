/*
 * Hands its view model delegates that return its id, return the control itself and forward pointer
 * presses and releases. A press records this control, its id and the pointer position on the
 * shared RenameView instance. A release with a recorded id passes each rulePanel item to
 * CheckWhichControl, then clears the moving and target fields.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Interactivity;
using Avalonia.Input;
using elvezo.ViewModels;
using elvezo.ViewModels.Rules;
using elvezo.Views.Tools;
using System.Reactive;
using System;

namespace elvezo.Views.Rules;

public partial class Rule_FreeTextView : GlobalUserControl
{
    public string Name { get; set; } = "Rule_FreeText";
    /// <summary>
    /// At -1 a release after this view's own press skips the rulePanel scan, since MovingId is
    /// checked against -1.
    /// </summary>
    public int id = -1;

    public Rule_FreeTextView()
    {
        InitializeComponent();
        (this.DataContext as Rule_FreeTextViewModel).GetViewId = new Func<int>(GetViewId);

        Initialized += OnInitialized;
    }

    private void OnInitialized(object? sender, EventArgs e)
    {
        var vm = DataContext as Rule_FreeTextViewModel;
        vm.GetView = new Func<Object>(GetView);
        vm.ToggleButtonPressed = new Func<PointerEventArgs, int>(ToggleButtonPressed);
        vm.ToggleButtonReleased = new Func<PointerEventArgs, int>(ToggleButtonReleased);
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
        // The position is taken relative to MovingObject, which is this control, so posX and posY
        // are offsets inside this view.
        RenameView.Instance.posX = e.GetCurrentPoint((Visual)RenameView.Instance.MovingObject).Position.X;
        RenameView.Instance.posY = e.GetCurrentPoint((Visual)RenameView.Instance.MovingObject).Position.Y;
    }

    public void UserControlPointerReleased(PointerEventArgs e)
    {
        if (RenameView.Instance.MovingId != -1)
        {
            foreach (Avalonia.Controls.Control w in RenameView.Instance.rulePanel.Items)
            {
                RenameView.Instance.CheckWhichControl(w);
            }
        }

        // The reset runs whether or not the scan ran, so every release leaves MovingId and
        // TargetId at -1.
        RenameView.Instance.MovingObject = null;
        RenameView.Instance.MovingId = -1;
        RenameView.Instance.TargetId = -1;
    }
}
