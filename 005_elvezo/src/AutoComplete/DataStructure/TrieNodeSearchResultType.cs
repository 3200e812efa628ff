/*
 * Outcomes of a node lookup, numbered from 1, so the default value 0 is none of them.
 */
namespace AutoComplete.DataStructure
{
    public enum TrieNodeSearchResultType
    {
        FoundEquals = 1,
        FoundStartsWith = 2,
        NotFound = 3
    }
}
