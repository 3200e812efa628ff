/*
 * Backs a progress dialog for a plugin scan. It exposes title, status text, a progress value and a
 * cancel-button enable flag for binding. The scanning code pushes updates through UpdateProgress,
 * and the cancel command raises CancelRequested for that code to act on.
 */
using System;
using System.Windows.Input;
using ReactiveUI;

namespace elvezo.ViewModels;

public class ScanVstDialogViewModel : ReactiveObject
{
    private string _title = "Scanning VST3 Plugins";
    private string _statusText = "Initializing...";
    private double _progress;
    private bool _isCancelEnabled = true;

    public ScanVstDialogViewModel()
    {
        CancelCommand = ReactiveCommand.Create(OnCancel);
    }

    public string Title
    {
        get => _title;
        set => this.RaiseAndSetIfChanged(ref _title, value);
    }

    public string StatusText
    {
        get => _statusText;
        set => this.RaiseAndSetIfChanged(ref _statusText, value);
    }

    public double Progress
    {
        get => _progress;
        set => this.RaiseAndSetIfChanged(ref _progress, value);
    }

    public bool IsCancelEnabled
    {
        get => _isCancelEnabled;
        set => this.RaiseAndSetIfChanged(ref _isCancelEnabled, value);
    }

    public ICommand CancelCommand { get; }

    /// <summary>
    /// Raised after the dialog has already switched to its cancelling state. Stopping the scan is
    /// left to the subscriber.
    /// </summary>
    public event EventHandler CancelRequested;

    /// <summary>
    /// Disables the cancel button before raising the event, so a second click cannot raise it
    /// again.
    /// </summary>
    private void OnCancel()
    {
        StatusText = "Cancelling scan...";
        IsCancelEnabled = false;
        CancelRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Sets the progress value and the status line together, so the two bound fields change in one
    /// call.
    /// </summary>
    public void UpdateProgress(double value, string status)
    {
        Progress = value;
        StatusText = status;
    }
}
