namespace elvezo.Models.Options
{
    /// <summary>
    /// Which records the burn-in writes (shown, selected or the entire database) and which chunks
    /// (BEXT, ID3, LIST) it writes into the files.
    /// </summary>
    public class BurnInOption
    {
        public bool IsShownRecords = true;
        public bool IsSelectedRecords;
        public bool IsEntireDatabase;
        public bool IsBext = true;
        public bool IsID3;
        public bool IsLIST;
        public bool IsChangedRecordsOnly;
    }
}
