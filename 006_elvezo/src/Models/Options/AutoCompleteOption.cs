/*
 * Keeps a list of autocomplete words. AddItem appends a word only when it has more than two
 * characters and no existing item has exactly that text.
 */
using System.Collections.Generic;
using System.Linq;

namespace elvezo.Models.Options
{
    public class AutoCompleteItem
    {
        public bool IsDelete;
        public bool IsDisable;
        public string Text;
    }

    public class AutoCompleteOption
    {
        public List<AutoCompleteItem> AutoCompleteList = new List<AutoCompleteItem>();

        public void AddItem(string word)
        {
            // Skip empty and very short words
            if (string.IsNullOrEmpty(word) || word.Length <= 2)
                return;

            // The comparison is case-sensitive, so "Rain" and "rain" are both kept.
            if (!AutoCompleteList.Any(x => x.Text == word))
            {
                AutoCompleteList.Add(new AutoCompleteItem { Text = word });
            }
        }
    }
}
