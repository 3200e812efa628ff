/*
 * Lets a rule card take part in drag handling owned by the RenameView singleton. The view model
 * receives delegates for the view's id, the view itself, and pointer press and release handlers,
 * so it can send toggle-button pointer events back here. A press records this control and its id
 * as the dragged item. A release, when a drag is active, asks RenameView to check every rule panel
 * item and then clears the drag state.
 */
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Newtonsoft.Json.Linq;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Layout;
using Avalonia.Controls.Shapes;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;
using elvezo.ViewModels.Rules;
using Avalonia.Xaml.Interactivity;
using Avalonia.Threading;
using elvezo.ViewModels;
using elvezo.Views.Tools;
using elvezo.ViewModels.Tools;

namespace elvezo.Views.Rules;

public partial class Rule_CaseView : UserControl
{

    public string Name { get; set; } = "Rule_Case";

    /// <summary>
    /// -1 marks an unassigned id. A view still at -1 sets MovingId to -1 on press, so its release
    /// skips the panel check.
    /// </summary>
    public int id = -1;

    public Rule_CaseView()
    {
        InitializeComponent(true);
        (DataContext as Rule_CaseViewModel).GetViewId = new Func<int>(GetViewId);
        Initialized += OnInitialized;
    }

    private void OnInitialized(object sender, EventArgs e)
    {
        var viewModel = DataContext as Rule_CaseViewModel;
        viewModel.GetView = new Func<object>(GetView);
        // Both toggle handlers always return 0, so their int result carries no information.
        viewModel.ToggleButtonPressed = new Func<PointerEventArgs, int>(ToggleButtonPressed);
        viewModel.ToggleButtonReleased = new Func<PointerEventArgs, int>(ToggleButtonReleased);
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
        // The position is measured relative to this control, so it gives the grab offset inside
        // it.
        RenameView.Instance.posX = e.GetCurrentPoint((Visual)RenameView.Instance.MovingObject).Position.X;
        RenameView.Instance.posY = e.GetCurrentPoint((Visual)RenameView.Instance.MovingObject).Position.Y;
    }

    public void UserControlPointerReleased(PointerEventArgs e)
    {
        if (RenameView.Instance.MovingId != -1)
        {
            foreach (Control control in RenameView.Instance.rulePanel.Items)
            {
                RenameView.Instance.CheckWhichControl(control, null);
            }
        }
        // Resetting to null and -1 means a later release with no new press only repeats these
        // resets.
        RenameView.Instance.MovingObject = null;
        RenameView.Instance.MovingId = -1;
        RenameView.Instance.TargetId = -1;
    }
}
