/*
 * Holds six on/off meter flags, mirrors them into the shared options object, and tells
 * RealTimeMeterService whether metering should run. The constructor seeds the flags from the
 * options. Each setter raises change notification, writes all six flags back and recomputes the
 * active state. The service is told to run only when SetPanelVisible has marked the panel visible
 * and at least one flag is on.
 */
using elvezo.Services;
using Dock.Model.Mvvm.Controls;

namespace elvezo.ViewModels.Tools
{
    public class MeterPanelViewModel : Tool
    {
        public static MeterPanelViewModel Instance;

        /// <summary>
        /// Each flag defaults to true and keeps that value when no options object exists at
        /// construction.
        /// </summary>
        private bool _showFFTSpectrum = true;
        private bool _showPeak = true;
        private bool _showRMS = true;
        private bool _showVU = true;
        private bool _showLUFS = true;
        private bool _showRadar = true;
        /// <summary>
        /// Starts false, so the panel counts as inactive until SetPanelVisible(true) is called.
        /// </summary>
        private bool _isVisible;

        public MeterPanelViewModel()
        {
            Instance = this;
            LoadOptions();
        }

        public bool ShowFFTSpectrum
        {
            get => _showFFTSpectrum;
            set
            {
                SetProperty(ref _showFFTSpectrum, value);
                // Runs even when the value did not change, so every set rewrites the options and
                // sends the active state again.
                SaveAndUpdate();
            }
        }

        public bool ShowPeak
        {
            get => _showPeak;
            set
            {
                SetProperty(ref _showPeak, value);
                SaveAndUpdate();
            }
        }

        public bool ShowRMS
        {
            get => _showRMS;
            set
            {
                SetProperty(ref _showRMS, value);
                SaveAndUpdate();
            }
        }

        public bool ShowVU
        {
            get => _showVU;
            set
            {
                SetProperty(ref _showVU, value);
                SaveAndUpdate();
            }
        }

        public bool ShowLUFS
        {
            get => _showLUFS;
            set
            {
                SetProperty(ref _showLUFS, value);
                SaveAndUpdate();
            }
        }

        public bool ShowRadar
        {
            get => _showRadar;
            set
            {
                SetProperty(ref _showRadar, value);
                SaveAndUpdate();
            }
        }

        public bool AnyMeterEnabled =>
            _showFFTSpectrum || _showPeak || _showRMS || _showVU || _showLUFS || _showRadar;

        public void SetPanelVisible(bool visible)
        {
            _isVisible = visible;
            UpdateActiveState();
        }

        private void UpdateActiveState()
        {
            // For example, a visible panel with all six flags off gives false, and a hidden panel
            // with every flag on also gives false.
            bool active = _isVisible && AnyMeterEnabled;
            RealTimeMeterService.Instance.SetMeterPanelActive(active);
        }

        private void SaveAndUpdate()
        {
            // When the options object or its meter section is null, the flags are not stored, but
            // the active state is still sent.
            var options = Models.elvezoOptions.Instance?.MeterPanelOption;
            if (options != null)
            {
                options.ShowFFTSpectrum = _showFFTSpectrum;
                options.ShowPeak = _showPeak;
                options.ShowRMS = _showRMS;
                options.ShowVU = _showVU;
                options.ShowLUFS = _showLUFS;
                options.ShowRadar = _showRadar;
            }
            UpdateActiveState();
        }

        private void LoadOptions()
        {
            var options = Models.elvezoOptions.Instance?.MeterPanelOption;
            if (options != null)
            {
                // Writes the fields directly instead of through the setters, so loading raises no
                // notifications, saves nothing back and does not call the service.
                _showFFTSpectrum = options.ShowFFTSpectrum;
                _showPeak = options.ShowPeak;
                _showRMS = options.ShowRMS;
                _showVU = options.ShowVU;
                _showLUFS = options.ShowLUFS;
                _showRadar = options.ShowRadar;
            }
        }
    }
}
