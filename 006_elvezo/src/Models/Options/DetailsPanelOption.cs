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
        public List<HeaderOption> UserDefinedFields = new List<HeaderOption>();
    }
}
