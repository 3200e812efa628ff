/*
 * Holds search panel settings and the saved search blocks. Blocks are matched by Id for the
 * existence check and for removal, while SetFieldChecked only updates fields already present in
 * SearchCheckedFields. Init clears each block's Word but keeps the blocks.
 */
using System.Collections.Generic;
using System.Linq;
using elvezo.Model;
using elvezo.Services;

namespace elvezo.Models.Options
{
    public class SearchPanelOption
    {
        /// <summary>
        /// Not initialized here; SetFieldChecked throws while it is still null.
        /// </summary>
        public ObservableDictionary<string, bool> SearchCheckedFields;
        public List<SearchBlock> SearchBlocks = new List<SearchBlock>();
        public bool IsAutoComplete = true;
        public bool IsSpellCorrect = true;
        public bool IsVoiceSearchEnabled;
        public bool IsThesaurus = false;
        public bool IsDeepSearch = false;
        public bool IsLiveUpdateBlocks = false;
        public bool IsShowMainSearchText = false;
        public int MainSearhBoxFontSize = 14;

        public void Init() { foreach (SearchBlock b in this.SearchBlocks) b.Word = ""; }

        /// <summary>
        /// A null block is ignored and a null list is created on demand; duplicates are not
        /// checked, so pair this with IsExists to avoid two blocks with one Id.
        /// </summary>
        internal void AddSearchBlock(SearchBlock searchBlock)
        {
            if (searchBlock == null) return;
            if (this.SearchBlocks == null) this.SearchBlocks = new List<SearchBlock>();
            this.SearchBlocks.Add(searchBlock);
        }

        /// <summary>
        /// Throws if SearchBlocks or searchBlock is null, unlike the add and remove methods, which
        /// return early.
        /// </summary>
        internal bool IsExists(SearchBlock searchBlock) =>
            this.SearchBlocks.Where(x => x.Id == searchBlock.Id).FirstOrDefault() != null;

        internal void RemoveSearchBlock(SearchBlock searchBlock)
        {
            if (this.SearchBlocks == null || searchBlock == null) return;
            // Removes the first block with the same Id, which may be a different instance from the
            // one passed in.
            SearchBlock fbi = this.SearchBlocks.Where(x => x.Id == searchBlock.Id).FirstOrDefault();
            if (fbi != null) this.SearchBlocks.Remove(fbi);
        }

        internal void SetFieldChecked(string field, bool isChecked)
        {
            // Unknown field names are ignored, so this never adds a key.
            if (this.SearchCheckedFields.ContainsKey(field)) this.SearchCheckedFields[field] = isChecked;
        }
    }
}
