/*
 * Holds CPM settings as public fields, plus CPMOptionChangedMessage, a class with no members.
 */
using elvezo.Helper;

namespace elvezo.Models.Options
{
    public class CPMOptionChangedMessage
    {
    }

    public class CPMOption
    {
        public bool IsAutoAddCP;
        public bool IsExcludeSearch;
        public bool IsHQStoreDownloads;
        public bool IsForceFlac;
        public bool HasPSEExpansion;
        public bool HasSESExpansion;
        public string LocalPath = "";
        /// <summary>
        /// Utils.GetAppCPMLocalPath() is evaluated again each time an instance is constructed.
        /// </summary>
        public string CloudPackPath = Utils.GetAppCPMLocalPath();
        public bool IsAutoPaging = true;
        public string CloudPackServer = "";
    }
}
