/*
 * Code-behind for a panel bound to the shared ADSRViewModel instance: the constructor loads the
 * XAML, sets the data context and gives the view model its reset command, and a click handler
 * switches the panel between collapsed and expanded.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using elvezo.ViewModels.Tools;

namespace elvezo.Views.Tools;

public partial class ADSRPanelView : UserControl
{
    /// <summary>
    /// Starts false, so the first click collapses the panel.
    /// </summary>
    private bool _isCollapsed;

    public ADSRPanelView()
    {
        InitializeComponent();
        DataContext = ADSRViewModel.Instance;
        
        // Wire up reset command
        ADSRViewModel.Instance.ResetToDefaultsCommand = ReactiveUI.ReactiveCommand.Create(() =>
        {
            ADSRViewModel.Instance.ResetToDefaults();
        });
    }

    private void OnCollapseButtonClick(object sender, RoutedEventArgs e)
    {
        _isCollapsed = !_isCollapsed;
        
        if (_isCollapsed)
        {
            MainContent.IsVisible = false;
            CollapseButton.Content = "▲";
            ToolTip.SetTip(CollapseButton, "Expand panel");
            // A fixed height shrinks the panel to its button row; expanding returns it to auto
            // height.
            this.Height = 40;
        }
        else
        {
            MainContent.IsVisible = true;
            CollapseButton.Content = "▼";
            ToolTip.SetTip(CollapseButton, "Collapse panel");
            this.Height = double.NaN; // Auto height
        }
    }
}
