/*
 * Lets a rule block be dragged within a shared rule panel by keeping drag state in the RenameView
 * singleton. The view hands delegates to its Rule_SourceViewModel so the view model can pass
 * pointer events back. On press it records itself, its id and the grab point; on release it runs
 * CheckWhichControl over every rulePanel item, then clears that state.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Metadata;
using elvezo.ViewModels.Rules;
using System;
using Avalonia.Input;
using elvezo.Views.Tools;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using Avalonia.Controls.Primitives;
using Avalonia.Styling;

namespace elvezo.Views.Rules;

public partial class Rule_SourceView : UserControl
{
    public string Name { get; set; } = "Rule_Source";
    /// <summary>
    /// Stays -1 until assigned elsewhere; a press then records MovingId -1, so the release skips
    /// the target check.
    /// </summary>
    public int id = -1;

    public Rule_SourceView()
    {
        InitializeComponent();

         // Get the ViewModel and set the callback
        var viewModel = this.DataContext as Rule_SourceViewModel;
        // Holds only if DataContext is already a Rule_SourceViewModel when the constructor runs.
        if (viewModel != null)
        {
            viewModel.GetViewId = GetViewId;
        }

        // Handle Initialized event to ensure visual tree is ready
        this.Initialized += OnInitialized;
    }

     private void OnInitialized(object? sender, EventArgs e)
    {
        // Now that the view is initialized, assign the methods to the ViewModel
        var viewModel = this.DataContext as Rule_SourceViewModel;
        if (viewModel != null)
        {
           viewModel.ToggleButtonPressed = ToggleButtonPressed;
           viewModel.ToggleButtonReleased = ToggleButtonReleased;
           viewModel.GetView = GetView;
        }
    }

    public int GetViewId()
    {
        return id;
    }
    
    public object? GetView()
    {
        return this;
    }

    /// <summary>
    /// Always returns 0; the result carries no information.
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
        // Store the position when the pointer is pressed
        RenameView.Instance.MovingObject = this;
        RenameView.Instance.MovingId = id;
        // The point is relative to this control, so posX and posY hold the grab offset inside the
        // block.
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

        // Reset when the pointer is released
        RenameView.Instance.MovingObject = null;
        RenameView.Instance.MovingId = -1;
        RenameView.Instance.TargetId = -1;
    }
}
