/*
 * Keeps the selected index of each batch-rename choice, and Init resets them by looking up fixed
 * entries in GeneralDataService lists.
 */
using System;
using System.Linq;
using elvezo.Model;

namespace elvezo.Models.Options
{
    public class RenameBatchOption
    {
        public int IdxField;
        public int IdxMode;
        public int IdxSep;
        public int IdxFunction;
        public int IdxPreset = -1;

        public void Init()
        {
            // Only IdxField is clamped: if "description" is absent, FindIndex gives -1 and
            // Math.Max turns it into 0, while the three lookups below stay -1 when not found.
            this.IdxField    = Math.Max(GeneralDataService.RenameTransferBaseList.ToList().FindIndex(x => x == "description"), 0);
            this.IdxMode     = GeneralDataService.RenameBatchModeList.ToList().FindIndex(x => x == "Replace Mode");
            this.IdxSep      = GeneralDataService.RenameTransferPrePostList.ToList().FindIndex(x => x == "");
            this.IdxFunction = GeneralDataService.RenameTransferRemoveList.ToList().FindIndex(x => x == "");
            this.IdxPreset   = -1;
        }
    }
}
