/*
 * Holds the bindable state of a VST3 plugin scan dialog: title, status text, progress and whether
 * cancelling is allowed, each raising change notifications through ReactiveUI only when the value
 * changes. The cancel command updates the status, turns IsCancelEnabled off and raises
 * CancelRequested; the view model stops nothing itself.
 */
using System;
using System.Windows.Input;
using ReactiveUI;

namespace elvezo.ViewModels
{
    public class ScanVstDialogViewModel : ReactiveObject
    {
        public event EventHandler CancelRequested;

        private string _title = "Scanning VST3 Plugins";
        private string _statusText = "Initializing...";
        private double _progress;
        private bool _isCancelEnabled = true;

        public ICommand CancelCommand { get; }

        public ScanVstDialogViewModel()
        {
            CancelCommand = ReactiveCommand.Create(OnCancel);
        }

        /// <summary>
        /// IsCancelEnabled is cleared before the event is raised, so subscribers already see the
        /// disabled flag and the new status text.
        /// </summary>
        private void OnCancel()
        {
            StatusText = "Cancelling scan...";
            IsCancelEnabled = false;
            CancelRequested?.Invoke(this, EventArgs.Empty);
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

        /// <summary>
        /// Progress and status are set together; each setter notifies separately.
        /// </summary>
        public void UpdateProgress(double value, string status)
        {
            Progress = value;
            StatusText = status;
        }
    }
}
