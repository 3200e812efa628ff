using elvezo.Views.Markers;
using System;

namespace elvezo.Views.Tools
{
    public partial class WaveformView
    {
        /// <summary>
        /// Cue追加 (auto-detect preview: shown in the preview style until Accept or Cancel)
        /// </summary>
        public void AddPreviewCueMarker(int id, Double curPos, string text)
        {
            var cueView = new CueMarkerView
            {
                id = id
            };
            cueView.SetPos(curPos);
            cueView.SetText(text);
            cueView.SetPreviewStyle();
            this.grdWaveform.Children.Add(cueView);
        }
    }
}
