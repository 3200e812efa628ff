/*
 * Orders strings for trie use by comparing their UTF-16 code units, independent of culture.
 */
using System.Collections.Generic;
namespace AutoComplete.DataStructure
{
    class TrieStringComparer : IComparer<string>
    {
        public int Compare(string left,string right)
        {
            return string.CompareOrdinal(left,right);
        }
    }
}
