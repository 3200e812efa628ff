/*
 * Holds play-history entries in a list that may be null. Both removal methods treat a null list as
 * empty.
 */
using System.Collections.Generic;
using elvezo.ViewModels;

namespace elvezo.Models.Options
{
    public class HistoryStoreOption
    {
        public List<SoundViewModel> PlayHistoryStores;

        public void RemoveAllPlayHistoryStores()
        {
            PlayHistoryStores?.Clear();
        }

        public void RemovePlayHistoryStore(SoundViewModel sound)
        {
            if (PlayHistoryStores == null)
                return;

            // The match is found first and removed after the loop, because removing from the list
            // during foreach enumeration throws InvalidOperationException.
            SoundViewModel found = null;
            foreach (var store in PlayHistoryStores)
            {
                // An entry matches only when its id, filename and folder all equal the given
                // sound's. Only the first match is removed, so duplicates remain.
                if (store.id == sound.id && store.filename == sound.filename && store.folder == sound.folder)
                {
                    found = store;
                    break;
                }
            }

            if (found != null)
            {
                PlayHistoryStores.Remove(found);
            }
        }
    }
}
