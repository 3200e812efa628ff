/*
 * Text file import settings; Init sets separator, destination and relink defaults only when
 * TextFileImport.settings is missing from the app data folder.
 */
using System.IO;
using System.Linq;
using elvezo.Helper;
using elvezo.Model;

namespace elvezo.Models.Options
{
    public class TextFileImportOption
    {
        public int  IdxSeparator;
        public int  IdxDestination;
        public bool isTryToRelinkByFileNameOnly;

        public void Init()
        {
            string name     = typeof(TextFileImportOption).Name.Replace("Option", "");
            string filePath = Path.Combine(Utils.GetAppDataPath(), $"{name}.settings");
            if (!File.Exists(filePath))
            {
                // Defaults are looked up by display text; an entry missing from its list leaves
                // the index at -1.
                this.IdxSeparator              = GeneralDataService.TextFileSeparators.ToList().FindIndex(x => x == "TAB");
                this.IdxDestination            = GeneralDataService.TextFileImportDestinations.ToList().FindIndex(x => x == "Merge and Update");
                this.isTryToRelinkByFileNameOnly = false;
            }
        }
    }
}
