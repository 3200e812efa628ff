/*
 * Contract for collecting keywords with Add, which returns an IndexBuilder so calls can chain,
 * then Build.
 */
using AutoComplete.DataStructure;

namespace AutoComplete.Builders
{
    public interface IIndexBuilder
    {
        IndexBuilder Add(string keyword);

        int Build();
    }
}
