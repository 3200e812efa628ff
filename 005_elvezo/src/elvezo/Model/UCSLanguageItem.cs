/*
 * Pairs a stored value with display text; converting an item to a string yields the display text.
 */
namespace elvezo.Model
{
    public class UCSLanguageItem
    {
        public string DisplayName { get;set; }
        public string StoredValue { get;set; }


        /// <summary>
        /// Takes the stored value first, then the display text.
        /// </summary>
        public UCSLanguageItem(string storedValue, string displayName)
        {
            StoredValue = storedValue;
            DisplayName = displayName;
        }
        public override string ToString()
        {
            return DisplayName;
        }
    }
}
