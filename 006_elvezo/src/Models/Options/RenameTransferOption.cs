/*
 * Stores rename-transfer settings both as text values and as list indexes. Init rebuilds five of
 * the indexes from their stored text by searching the matching GeneralDataService list, so the
 * text is what decides and those indexes follow from it. Init must run after the text values are
 * set, or the indexes keep their field defaults.
 */
using System;
using System.Linq;
using elvezo.Model;
using elvezo.ViewModels.Tools;

namespace elvezo.Models.Options
{
    public class RenameTransferOption
    {
        public int    IdxBase;
        public string Base                        = "";
        public bool   IsEnabled                   = true;
        public string PreText                     = "";
        public int    IdxPre                      = 1;
        public string Pre                         = "";
        public string PostText                    = "";
        public int    IdxPost                     = 1;
        public string Post                        = "";
        public string ReplaceText                 = "";
        public string WithText                    = "";
        public int    IdxRemove                   = -1;
        public string Remove                      = "";
        /// <summary>
        /// IdxRule and Rule are not reconciled by Init, nor are the tab indexes below.
        /// </summary>
        public int    IdxRule;
        public string Rule                        = "";
        public bool   IsRemoveSpaces              = false;
        public bool   IsStripPCIllegals           = false;
        /// <summary>
        /// Init replaces this default with the position of MaxFilenameLength in its list.
        /// </summary>
        public int    IdxMaxFilenameLength        = 4;
        public string MaxFilenameLength           = "180";
        public string TxtRenameTransferOutput     = "Live Preview of the Name";
        public string TxtRenameBatchOutput        = "Live Preview of the Name";
        public int    IdxTabCtrl                  = 0;
        public int    IdxPresetTab                = 0;

        public void Init()
        {
            // Base alone is clamped: an empty or unknown Base, for example "" when the list lacks
            // it, gives FindIndex -1 and then Math.Max gives 0. Pre, Post, Remove and
            // MaxFilenameLength become -1 when their text is not in the list.
            this.IdxBase              = Math.Max(GeneralDataService.RenameTransferBaseList.ToList().FindIndex(x => x == this.Base), 0);
            this.IdxPre               = GeneralDataService.RenameTransferPrePostList.ToList().FindIndex(x => x == this.Pre);
            this.IdxPost              = GeneralDataService.RenameTransferPrePostList.ToList().FindIndex(x => x == this.Post);
            this.IdxRemove            = GeneralDataService.RenameTransferRemoveList.ToList().FindIndex(x => x == this.Remove);
            // The length is compared as text, so "180" matches only an identical string entry.
            this.IdxMaxFilenameLength = GeneralDataService.RenameTransferMaxFilenameLengthList.ToList().FindIndex(x => x == this.MaxFilenameLength);
        }
    }
}
