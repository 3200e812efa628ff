/*
 * Dock document for the options page. Selecting it pauses playback and dims the waveform.
 * Deselecting it writes the options and brings the waveform back to full opacity.
 */
using elvezo.Models;
using elvezo.Services;
using elvezo.ViewModels.Tools;
using Dock.Model.Mvvm.Controls;


namespace elvezo.ViewModels.Documents
{
    public class OptionsViewModel : Document
    {
        public static OptionsViewModel? Instance;

        public override void OnDeselected()
        {
            //SaveOptions
            elvezoOptions.Instance.WriteOptions();
            WaveformViewModel.Instance.grdWFOpacity = 1f;
        }
        public override void OnSelected()
        {
            // Pausing and dimming are skipped until the main window view model exists, so a
            // selection during startup does nothing here.
            if (MainWindowViewModel.Instance is not null)
            {
                SoundPlayer.Instance.Pause();
                WaveformViewModel.Instance.grdWFOpacity = 0.3f;
            }
        }
        public OptionsViewModel()
        {
            Instance = this;
        }
    }
}
