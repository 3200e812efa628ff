/*
 * Contract that answers SearchOptions with a SearchResult, with a separate Init method.
 */
using AutoComplete.Domain;

namespace AutoComplete.Searchers
{
    public interface IIndexSearcher
    {
        SearchResult Search(SearchOptions options);

        void Init();
    }
}
