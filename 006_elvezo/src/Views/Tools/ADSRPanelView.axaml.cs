/*
 * Code-behind binding this panel to the shared ADSR view model singleton, wiring its reset
 * command, and toggling the panel between a fixed 40-unit collapsed strip and automatic height.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using elvezo.ViewModels.Tools;

namespace elvezo.Views.Tools;

public partial class ADSRPanelView : UserControl
{
    public ADSRPanelView()
    {
        InitializeComponent();
        DataContext = ADSRViewModel.Instance;
        
        // The command is set on the shared instance, so each newly constructed view replaces any
        // command set earlier.
        ADSRViewModel.Instance.ResetToDefaultsCommand = ReactiveUI.ReactiveCommand.Create(() =>
        {
            ADSRViewModel.Instance.ResetToDefaults();
        });
    }

    /// <summary>
    /// Starts false, so the panel is expanded until the first click.
    /// </summary>
    private bool _isCollapsed;

    private void OnCollapseButtonClick(object? sender, RoutedEventArgs e)
    {
        _isCollapsed = !_isCollapsed;
        if (_isCollapsed)
        {
            MainContent.IsVisible = false;
            CollapseButton.Content = "▲";
            ToolTip.SetTip(CollapseButton, "Expand panel");
            Height = 40;
        }
        else
        {
            MainContent.IsVisible = true;
            CollapseButton.Content = "▼";
            ToolTip.SetTip(CollapseButton, "Collapse panel");
            Height = double.NaN; // Auto
        }
    }
}
