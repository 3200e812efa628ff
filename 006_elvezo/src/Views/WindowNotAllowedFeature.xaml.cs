/*
 * Shows a window that sets a shared overlay flag on the main window's view model while open and
 * clears it on close; its singleton view model closes it through a delegate.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using elvezo.ViewModels;

namespace elvezo.Views;

public partial class WindowNotAllowedFeature : Window
{
    public WindowNotAllowedFeature()
    {
        InitializeComponent();
        // Assignment replaces any earlier delegate, so the shared view model closes only the most
        // recently constructed window.
        WindowNotAllowedFeatureViewModel.Instance.CloseAction = () => Close();
        Opened += WindowNotAllowedFeature_Opened;
        Closed += WindowNotAllowedFeature_Closed;
    }
    private void WindowNotAllowedFeature_Closed(object sender, System.EventArgs e)
    {
        // Runs after any close, whether triggered by the view model or the user.
        MainWindowViewModel.Instance.IsVisibleOverlay = false;
    }
    private void WindowNotAllowedFeature_Opened(object sender, System.EventArgs e)
    {
        MainWindowViewModel.Instance.IsVisibleOverlay = true;
    }
}
