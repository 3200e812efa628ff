/*
 * Data for recent and favorite search stores: each item pairs a field and value with its search
 * blocks. Both clear methods tolerate null lists.
 */
using System.Collections.Generic;
using elvezo.Model;

namespace elvezo.Models.Options
{
    public class NodeTreeStoreItem
    {
        public string Field;
        public string Value;
        public List<SearchBlock> SearchBlocks;
    }

    public class SearchStoreOption
    {
        /// <summary>
        /// Both lists start null and nothing here creates them.
        /// </summary>
        public List<NodeTreeStoreItem> RecentSearchStores;
        public List<NodeTreeStoreItem> FavoriteSearchStores;

        public void RemoveAllRecentSearchStores()  { this.RecentSearchStores?.Clear(); }
        public void RemoveAllFavoriteSearchStores() { this.FavoriteSearchStores?.Clear(); }
    }
}
