namespace elvezo.Models.Options
{
    /// <summary>
    /// Settings of the General options page. MaxRecordsReturned 0 means no limit.
    /// </summary>
    public class GeneralOption
    {
        public int MaxRecordsReturned = 1000;
        public bool IsDimPlayedRecords;
        public bool IsRetainDimmedRecords;
        public bool IsExpandRowsDynamically;
        public bool IsDisableSplitPlayback;
        public bool IsLegacySplitDetection;
        public bool IsShowAlbumArt = true;
        public bool IsShowMiniWaveforms = true;
        public bool IsShowSearchResultMetadata;
        public bool IsAutoCompleteEditing = true;
        public bool IsCloudNAS;
        public bool IsRecallTabStates = true;
        public bool IsTooltipsDelayed = true;
        public bool IsExternalSettings;
        public string Language = "en-US";

        /// <summary>
        /// Called after loading: a file written without a language gets the default.
        /// </summary>
        public void Init()
        {
            if (string.IsNullOrEmpty(Language))
                Language = "en-US";
        }
    }
}
