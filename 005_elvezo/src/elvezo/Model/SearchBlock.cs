/*
 * Describes one search term. Id, field, word and condition default to empty strings, Type defaults
 * to FavoriteSearches, and Tag defaults to null.
 */
using elvezo.Model.Enum;
using System;

namespace elvezo.Model
{
    public class SearchBlock
    {
        public string? Id = "";         // P_ID:type=long
        public string? Field = "";      // SDB.FAVORITEKEYWORD:type=varchar
        public string? Word = "";       // Rain:match=全角半角
        public string? Condition = "";  // OR
        public PeekItemType Type = PeekItemType.FavoriteSearches;
        public string? Tag = null;

    }
}
