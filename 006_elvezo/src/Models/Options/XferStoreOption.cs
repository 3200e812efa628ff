/*
 * Holds the stored transfer sounds as TagModel entries, with clearing that tolerates a null list
 * and removal by matching values.
 */
using System.Collections.Generic;
using elvezo.Model;

namespace elvezo.Models.Options
{
    public class XferStoreOption
    {
        public List<TagModel> XferStores;

        public void RemoveAllXfersStores() { this.XferStores?.Clear(); }

        /// <summary>
        /// A match needs equal id, sFilename and folder, and only the first match is removed; a
        /// null sound throws once the list has items.
        /// </summary>
        public void RemoveXferStore(TagModel sound)
        {
            if (this.XferStores != null)
            {
                TagModel found = null;
                foreach (TagModel item in this.XferStores)
                    if (item.id == sound.id && item.sFilename == sound.sFilename && item.folder == sound.folder)
                    { found = item; break; }
                if (found != null) this.XferStores.Remove(found);
            }
        }
    }
}
