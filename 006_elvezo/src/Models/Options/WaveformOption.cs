/*
 * Waveform view settings: zoom, caching, silence skipping, markers, menu states, and cache and
 * extraction paths, with defaults set by field initializers.
 */
using System.IO;
using elvezo.Model;

namespace elvezo.Models.Options
{
    public class WaveformOption
    {
        public int    SelectedDnDBarIdx;
        public bool   IsDisableWaveformZoom;
        public bool   IsAutoWrite              = true;
        public bool   IsUseWaveformCaching     = true;
        public string CacheLocation            = "Subfolder";
        public bool   IsSkipSilenceEnabled     = true;
        public bool   IsHideMarkers;
        public bool   CacheLocally;
        /// <summary>
        /// The shared default is read when each instance is constructed, so a later change to
        /// DefaultExtractButton does not alter existing instances.
        /// </summary>
        public string ExtractButtons           = GeneralDataService.DefaultExtractButton;
        public string LocalCachePath           = "";
        public string CPMPath                  = "";
        public bool   IsAutoGainWavefrom;
        public bool   IsReverseMouseWheelZoom;
        public string TxtOverwriteBtn          = "Overwrite Edited File (Ctrl+S)";
        public bool   IsSelectFolderActive;
        public bool   IsCPMPathActive;
        public bool   IsMnuTrimFileActive;
        public bool   IsMnuOverwriteEditActive;
    }
}
