/*
 * Pairs a message carrying one flag, IsEditDatabaseOnly, with a set of metadata flags grouped by
 * format and by import, edit and transfer. Most flags default to true. IsID3Edit, IsID3Transfer,
 * IsOtherTransfer, IsAddCatIDToFilename, IsStrictUCSSearch and IsEditDatabaseOnly start false.
 */
namespace elvezo.Models.Options
{
    public class MetadataOptionChangedMessage
    {
        /// <summary>
        /// Has the same name as the option field IsEditDatabaseOnly, but the message holds its own
        /// value.
        /// </summary>
        public bool IsEditDatabaseOnly { get; set; }
    }

    public class MetadataUCSOption
    {
        public bool IsiXMLImport = true;
        public bool IsiXMLEdit = true;
        public bool IsiXMLTransfer = true;
        public bool IsUCSHigh = true;
        public bool IsBextImport = true;
        public bool IsBextEdit = true;
        public bool IsBextTransfer = true;
        public bool IsSNDMImport = true;
        public bool IsNMIXImport = true;
        public bool IsID3Import = true;
        public bool IsID3Edit;
        public bool IsID3Transfer;
        public bool IsLISTImport = true;
        public bool IsLISTEdit = true;
        public bool IsLISTTransfer = true;
        public bool IsCUETransfer = true;
        public bool IsFMTTransfer = true;
        public bool IsNMIXTransfer = true;
        public bool IsSNDMTransfer = true;
        public bool IsOtherTransfer;
        public bool IsBurnIntoMetadataAlso = true;
        public bool IsAddCatIDToFilename;
        public bool IsStrictUCSSearch;
        public bool IsEditDatabaseOnly;
        /// <summary>
        /// Starts as an empty string, not null.
        /// </summary>
        public string UCSLang = "";
    }
}
