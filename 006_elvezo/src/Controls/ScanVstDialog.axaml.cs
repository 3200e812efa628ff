/*
 * Shows a dialog with no buttons that hosts a scan-progress view bound to a new view model, and
 * hands back the view while the dialog is still open. Callers report progress through
 * UpdateProgress and close the dialog with Complete, and both calls are posted to the UI thread so
 * worker threads can use them.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;
using FluentAvalonia.UI.Controls;
using System;
using System.Linq;
using System.Threading.Tasks;
using elvezo.ViewModels;

namespace elvezo.Controls;

public partial class ScanVstDialog : UserControl
{
    private ContentDialog? dialog;

    public ScanVstDialogViewModel? ViewModel => DataContext as ScanVstDialogViewModel;

    public ScanVstDialog()
    {
        InitializeComponent();
    }

    public void Complete()
    {
        _ = Dispatcher.UIThread.InvokeAsync(() =>
        {
            if (dialog != null)
            {
                dialog.Hide();
                // Clearing the field turns any later Complete call into a no-op.
                dialog = null;
            }
        });
    }

    public static Task<ScanVstDialog> ShowDialog(
        Window parent,
        string title = "Scanning VST3 Plugins")
    {
        var viewModel = new ScanVstDialogViewModel { Title = title };

        var scanDialog = new ScanVstDialog
        {
            DataContext = viewModel
        };

        var dialog = new ContentDialog
        {
            Content = scanDialog,
            IsPrimaryButtonEnabled = false,
            IsSecondaryButtonEnabled = false,
            CloseButtonText = null
        };

        // The scroll viewers can only be found once the dialog has opened and its visual tree
        // exists.
        dialog.Opened += (s, e) =>
        {
            var scrollViewers = dialog.GetVisualDescendants().OfType<ScrollViewer>().ToList();
            foreach (var sv in scrollViewers)
            {
                sv.HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled;
                sv.VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled;
            }
        };

        scanDialog.dialog = dialog;
        // The show task is not awaited, so the returned task is already complete while the dialog
        // stays open.
        _ = dialog.ShowAsync(parent);
        return Task.FromResult(scanDialog);
    }

    /// <summary>
    /// Handlers attach to the view model present at subscription time; if DataContext is not a
    /// ScanVstDialogViewModel, they are dropped.
    /// </summary>
    public event EventHandler? CancelRequested
    {
        add
        {
            if (ViewModel != null) ViewModel.CancelRequested += value;
        }
        remove
        {
            if (ViewModel != null) ViewModel.CancelRequested -= value;
        }
    }

    public void UpdateProgress(double value, string status)
    {
        _ = Dispatcher.UIThread.InvokeAsync(() =>
        {
            ViewModel?.UpdateProgress(value, status);
        });
    }
}
