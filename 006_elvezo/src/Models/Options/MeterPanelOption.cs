namespace elvezo.Models.Options
{
    /// <summary>
    /// Which meters the meter panel shows.
    /// </summary>
    public class MeterPanelOption
    {
        public bool ShowPeak = true;
        public bool ShowRMS = true;
        public bool ShowVU;
        public bool ShowLUFS = true;
        public bool ShowFFTSpectrum;
        public bool ShowRadar;
    }
}
