/*
 * Dock document for the options page. Selecting it pauses playback and dims the waveform grid, and
 * leaving it saves the options and restores full grid opacity.
 */
using Dock.Model.Mvvm.Controls;
using elvezoOptions = elvezo.Models.elvezoOptions;
using elvezo.Services;
using elvezo.Model;

namespace elvezo.ViewModels.Documents
{
    public class OptionsViewModel : Document
    {
        public static OptionsViewModel Instance;

        public override void OnDeselected()
        {
            elvezoOptions.Instance.WriteOptions();
            Tools.WaveformViewModel.Instance.grdWFOpacity = 1f;
        }

        public override void OnSelected()
        {
            if (MainWindowViewModel.Instance != null)
            {
                SoundPlayer.Instance.Pause();
                Tools.WaveformViewModel.Instance.grdWFOpacity = 0.3f;
            }
        }

        public OptionsViewModel()
        {
            // Each construction replaces the shared reference, so Instance points at the most
            // recently created object.
            Instance = this;
        }
    }
}
