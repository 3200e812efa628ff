/*
 * Groups a search's include text, exclude text and extra condition strings into one record.
 */
using System.Collections.Generic;

namespace elvezo.Database.Services;
public record SearchClause(string Include, string Exclude, List<string> ExtraConditions)
{
}
