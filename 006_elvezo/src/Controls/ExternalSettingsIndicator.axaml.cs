/*
 * Shows this control only while external settings are in use, with a tooltip naming their
 * location. A one-second timer polls the settings manager and hands each update to the UI thread.
 * The timer is started on construction and on attach, and stopped on detach.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using elvezo.Models;
using System.Timers;

namespace elvezo.Controls
{
    public partial class ExternalSettingsIndicator : UserControl
    {
        private TextBlock _indicatorText;
        private ToolTip _toolTip;
        private System.Timers.Timer _timer;

        public ExternalSettingsIndicator()
        {
            InitializeComponent();
            DataContext = this;
            
            // Simple poll to update visibility and tooltip if external state changes dynamically
            _timer = new System.Timers.Timer(1000);
            // Elapsed is raised on a thread-pool thread, which is why UpdateVisibility dispatches
            // its changes instead of touching the control directly.
            _timer.Elapsed += (s, e) => { UpdateVisibility(); };
            _timer.Start();
            
            // Sets the initial state right away rather than waiting up to a second for the first
            // tick.
            UpdateVisibility();
        }

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            _timer.Start();
        }

        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnDetachedFromVisualTree(e);
            // A later attach restarts polling.
            _timer.Stop();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
            _indicatorText = this.FindControl<TextBlock>("IndicatorText");
            _toolTip = this.FindControl<ToolTip>("CustomToolTip");
        }

        private void UpdateVisibility()
        {
            // Both values are read on the calling thread and captured by the dispatched lambda.
            var isUsingExternal = ExternalSettingsManager.Instance.IsUsingExternalSettings;
            var path = ExternalSettingsManager.Instance.ActiveLocationPath ?? "";
            
            Dispatcher.UIThread.InvokeAsync(() => 
            {
                this.IsVisible = isUsingExternal;
                // FindControl yields null when no element carries the name, so the tooltip text is
                // skipped then.
                if (isUsingExternal && _toolTip != null)
                {
                    _toolTip.Content = $"Using external settings from:\n{path}";
                }
            });
        }
    }
}
