using System.Collections.Generic;

namespace elvezo.ViewModels.Documents;

/// <summary>
/// One entry of the results' search history: the word searched and the ids of the rows found.
/// </summary>
public class SearchHistoryModel
{
    public string SearchWord { get; set; } = "";
    public List<long> Ids { get; set; } = new List<long>();
}
