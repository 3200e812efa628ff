namespace elvezo.Chunks.Writers
{
    /// <summary>
    /// Flag set of the LIST-INFO fields a LISTChunkWriter can set; one bit per field.
    /// </summary>
    public enum LISTParameterType : ulong
    {
        NONE = 0,
        LTArtist = 1u << 0,
        LTCategory = 1u << 1,
        LTCD_Title = 1u << 2,
        LTComments = 1u << 3,
        LTCopyright = 1u << 4,
        LTDesigner = 1u << 5,
        LTGenre = 1u << 6,
        LTKeywords = 1u << 7,
        LTLibrary = 1u << 8,
        LTLocation = 1u << 9,
        LTManufacturer = 1u << 10,
        LTNotes = 1u << 11,
        LTOriginal_Date = 1u << 12,
        LTOriginator = 1u << 13,
        LTRecordist = 1u << 14,
        LTSub_Category = 1u << 15,
        LTTrack_Title = 1u << 16
    }
}
