using System.Collections.Generic;
using elvezo.Model;

namespace elvezo.Models.Options
{
    /// <summary>
    /// The FontSize of 14 and the auto-complete default of true apply until saved values replace
    /// them.
    /// </summary>
    public class DetailsPanelOption
    {
        public bool IsUserDefinedDisplay;
        public bool IsHideAlbumArt;
        public bool IsAutoCompleteEditing = true;
        public int FontSize = 14;
        /// <summary>
        /// Index of the album-art size choice; 0 is read as unset and becomes 1.
        /// </summary>
        public int AlbumArtSize = 1;
        public bool ShowDetailsFFT;
        public List<HeaderOption> UserDefinedFields = new List<HeaderOption>();
    }
}
