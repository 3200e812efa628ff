/*
 * Settings for sending sounds to other applications: primary and secondary DAW indexes, spotting
 * flags, wave editor paths, and a drag-and-drop application path.
 */
namespace elvezo.Models.Options
{
    public class TargetAppsOption
    {
        public int    IdxPrimaryDAW;
        public int    IdxSecondaryDAW;
        public bool   IsBringToForeground;
        public bool   IsFollowSessionFolder;
        public bool   IsSpotWithHandles;
        /// <summary>
        /// The handles choice is an index, default 4, kept separately from the IsSpotWithHandles
        /// flag above.
        /// </summary>
        public int    IdxSpotWithHandles = 4;
        public bool   IsSpotMultipleFilesInLine;
        public string PrimaryWaveEditorPath   = "";
        public string SecondaryWaveEditorPath = "";
        public bool   IsEnableDnDApp;
        public string DnDApplicationPath = "";
        public bool   IsUseDescriptionForRegionName = true;
        /// <summary>
        /// Spots through the older path instead of the DAW's SDK.
        /// </summary>
        public bool   IsUseLegacySpotting;
    }
}
