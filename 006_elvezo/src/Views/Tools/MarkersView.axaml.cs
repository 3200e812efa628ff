/*
 * Code-behind for the markers tool view. The constructor stores the newest instance in a static
 * field and looks up the grid and dock panel. Slider changes are debounced so the view model
 * reapplies its onset filters on the UI thread once changes pause for 50 ms, and only while
 * auto-detect preview is active.
 */
using System;
using System.Timers;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using elvezo.Converters;
using Avalonia.Threading;
using elvezo.ViewModels.Tools;

namespace elvezo.Views.Tools
{
    /// <summary>
    ///     Interne Logik für MarkersView.xaml
    /// </summary>
    public partial class MarkersView : GlobalUserControl
    {
        /// <summary>
        /// Each new view overwrites this, so it refers to the most recently constructed one.
        /// </summary>
        public static MarkersView Instance;
        bool IsSizeCursor;
        bool IsPointerPressed;
        double cursorPos;
        double oldHeight;
        double firstRowHeight;
        private Timer _sliderDebounceTimer;

        public MarkersView()
        {
            InitializeComponent();

            Instance = this;
            markerGrid = this.Find<BHDataGrid>(nameof(markerGrid));
            markerView = this.Find<DockPanel>(nameof(markerView));
            this.Initialized += OnInitialized;
        }

        void OnInitialized(object sender, EventArgs e)
        {
        }

        private void OnSliderValueChanged(object sender, Avalonia.Controls.Primitives.RangeBaseValueChangedEventArgs e)
        {
            if (DataContext is not MarkersViewModel vm || !vm.IsAutoDetectPreviewActive)
                return;

            if (_sliderDebounceTimer == null)
            {
                // Created lazily on first use; AutoReset false fires once per Start.
                _sliderDebounceTimer = new Timer(50) { AutoReset = false };
                _sliderDebounceTimer.Elapsed += (s, args) =>
                {
                    // Elapsed runs off the UI thread, so the view model call is marshalled back.
                    Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        if (DataContext is MarkersViewModel vm)
                            vm.ReapplyOnsetFilters();
                    });
                };
            }
            // Restarting the countdown means that changes arriving every 10 ms trigger one
            // reapply, 50 ms after the last change.
            _sliderDebounceTimer.Stop();
            _sliderDebounceTimer.Start();
        }
    }
}
