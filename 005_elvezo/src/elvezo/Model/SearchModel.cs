/*
 * Holds a search value, a condition and an item type.
 */
using elvezo.Model.Enum;


namespace elvezo.Model
{
    public class SearchModel
    {
        public string? Value;
        public string? Condition;
        public PeekItemType Type;

        /// <summary>
        /// All fields keep their defaults here: null strings and the enum's zero value, which may
        /// not be FavoriteSearches.
        /// </summary>
        public SearchModel()
        {
        }
        /// <summary>
        /// When a constructor takes a value, Condition becomes "" if no condition is given, and
        /// Type becomes FavoriteSearches if no type is given. For example, new SearchModel("rain")
        /// gives Value "rain", Condition "" and Type FavoriteSearches.
        /// </summary>
        public SearchModel(string v)
        {
            Value = v;
            Condition = "";
            Type = PeekItemType.FavoriteSearches;
        }

        public SearchModel(string v, PeekItemType type)
        {
            Value = v;
            Condition = "";
            Type = type;
        }

        public SearchModel(string v, string c)
        {
            Value = v;
            Condition = c;
            Type = PeekItemType.FavoriteSearches;
        }

        public SearchModel(string v, string c, PeekItemType type)
        {
            Value = v;
            Condition = c;
            Type = type;
        }

    }
}
