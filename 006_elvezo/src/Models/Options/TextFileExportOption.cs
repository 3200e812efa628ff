/*
 * Text file export settings as list indexes plus flags. Init applies defaults only when no
 * settings file for this type exists in the app data folder, so values already set are left alone
 * once that file exists.
 */
using System.IO;
using System.Linq;
using elvezo.Helper;
using elvezo.Model;

namespace elvezo.Models.Options
{
    public class TextFileExportOption
    {
        public int IdxFormat;
        public int IdxSeparator;
        public int IdxRecords;
        public int IdxFields;
        public bool IsIncludeMandatoryFields = true;

        public bool IsExcelCompatibility { get; set; }
        public int  IdxExportField       { get; set; }

        public void Init()
        {
            // The file name is the type name with "Option" removed, so TextFileExportOption checks
            // TextFileExport.settings; renaming the class changes which file is checked.
            string name     = typeof(TextFileExportOption).Name.Replace("Option", "");
            string filePath = Path.Combine(Utils.GetAppDataPath(), $"{name}.settings");
            if (!File.Exists(filePath))
            {
                // Each default is found by its display text, so an entry missing from its list
                // yields -1. Init leaves IsExcelCompatibility and IdxExportField untouched.
                this.IdxFormat   = GeneralDataService.TextFileExportFormats.ToList().FindIndex(x => x == ".TSV");
                this.IdxSeparator = GeneralDataService.TextFileSeparators.ToList().FindIndex(x => x == "TAB");
                this.IdxRecords  = GeneralDataService.TextFileExportRecords.ToList().FindIndex(x => x == "Current Search Results");
                this.IdxFields   = GeneralDataService.TextFileExportFields.ToList().FindIndex(x => x == "Results List Shown");
                this.IsIncludeMandatoryFields = true;
            }
        }
    }
}
