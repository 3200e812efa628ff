/*
 * Narrows a set of Sound records by the extra search fields, one filter at a time, by building
 * System.Linq.Dynamic.Core string predicates that name a Sound member by the field key and call
 * the QueryUtils helpers. Each key/SearchModel pair is routed by kind: numeric fields get
 * comparison operators, positive folder prefixes are pooled into one OR filter applied after the
 * loop, and other text fields get prefix, suffix or strict equality tests. A leading minus on the
 * value turns the filter into an exclusion. GetExtraSearch filters an in-memory list and returns a
 * new list, while GetExtraSearchEx composes onto a given query and leaves it unevaluated.
 */
using System.Linq.Dynamic.Core;
using elvezo.Model;
using elvezo.Database.Domain.Entities;
using elvezo.Helper;
namespace elvezo.Database
{
    /// <summary>
    /// Holds no state; both methods share the same routing, except that only GetExtraSearchEx
    /// filters by the collection key.
    /// </summary>
    public class ExtraSearchEngine
    {
        /// <summary>
        /// Applies every extra filter to data and materializes the result, so the returned list is
        /// independent of later changes to the query chain.
        /// </summary>
        public static IList<Sound> GetExtraSearch(IList<Sound> data, KeyValuePair<string, string>[] searchFieldValuePairs, KeyValuePair<string, SearchModel>[] extraFieldValuePairs, bool isStrictUCSSearch = false)
        {
            // AsQueryable over the list lets the dynamic string predicates run in memory; each
            // Where wraps the previous one, so all filters combine with AND.
            IQueryable<Sound> searchedData = data.AsQueryable();
            // Gathers positive folder values so they can be matched as alternatives rather than
            // each being required.
            var folders = new List<string>();
            foreach (KeyValuePair<string, SearchModel> extraItem in extraFieldValuePairs)
            {
                string value = extraItem.Value.Value;
                string condition = extraItem.Value.Condition;

                string key = extraItem.Key;
                // Empty values add no filter, and these keys never produce a filter in this
                // method.
                if (value.Length == 0 || key == "import" || key == "group" || key == "cloudpack" || key == "collection")
                {
                    continue;
                }
                // A leading minus marks an exclusion and is stripped, so the rest is the value
                // compared; for example "-48" on sample_rate excludes rates whose digits start
                // with 48.
                bool hasMinusPrefix = value.StartsWith("-");
                if (hasMinusPrefix)
                {
                    value = value.Substring(1);
                }
                // NumericFields decides whether the key is compared with operators rather than the
                // text helpers.
                if (GeneralDataService.NumericFields.Contains(key))
                {

                    // Length may be typed as clock time and is converted to seconds: "1:30"
                    // becomes 90 and "1:02:03" becomes 3723. If any part fails to parse as an
                    // integer the value stays as typed.
                    if (key == "length" && value.Contains(":"))
                    {
                        string[] items = value.Split(':');
                        if (items.Length == 2)
                        {
                            int min, sec;
                            if (int.TryParse(items[0], out min) && int.TryParse(items[1], out sec))
                            {
                                value = (min * 60 + sec).ToString();
                            }
                        }
                        else if (items.Length == 3)
                        {
                            int hour, min, sec;
                            if (int.TryParse(items[0], out hour) && int.TryParse(items[1], out min) && int.TryParse(items[2], out sec))
                            {
                                value = (hour * 3600 + min * 60 + sec).ToString();
                            }
                        }
                    }

                    // Sample rate equality is a text prefix test, so "48" matches 48000 and 48100,
                    // not only an exact 48.
                    if (key == "sample_rate" && condition == "=")
                    {
                        if (!hasMinusPrefix)
                            searchedData = searchedData.Where(@"QueryUtils.SampleRateWith(" + key + ", @0)=true", value);
                        else
                            searchedData = searchedData.Where(@"QueryUtils.SampleRateWith(" + key + ", @0)=false", value);
                    }
                    else if (condition == "=")
                    {
                        // The key is spliced into the expression text, so it must name a member of
                        // Sound; the value is passed separately as parameter @0.
                        if (hasMinusPrefix)
                            searchedData = searchedData.Where(key + "!=@0", value);
                        else
                            searchedData = searchedData.Where(key + "=@0", value);
                    }
                    else if (condition == ">")
                    {
                        // Under the minus prefix the operator is swapped: > becomes <, < becomes
                        // >, >= becomes < and <= becomes >. A condition outside these five adds no
                        // filter.
                        if (hasMinusPrefix)
                            searchedData = searchedData.Where(key + "<@0", value);
                        else
                            searchedData = searchedData.Where(key + ">@0", value);
                    }
                    else if (condition == "<")
                    {
                        if (hasMinusPrefix)
                            searchedData = searchedData.Where(key + ">@0", value);
                        else
                            searchedData = searchedData.Where(key + "<@0", value);
                    }
                    else if (condition == ">=")
                    {
                        if (hasMinusPrefix)
                            searchedData = searchedData.Where(key + "<@0", value);
                        else
                            searchedData = searchedData.Where(key + ">=@0", value);
                    }
                    else if (condition == "<=")
                    {
                        if (hasMinusPrefix)
                            searchedData = searchedData.Where(key + ">@0", value);
                        else
                            searchedData = searchedData.Where(key + "<=@0", value);
                    }
                }
                else if (key == "folder" && condition == "starts with")
                {
                    // Folder values without the minus prefix are gathered and applied after the loop
                    // as one OR filter, not one AND filter per folder. A folder with the minus
                    // prefix is excluded by its own filter.
                    if (hasMinusPrefix)
                        searchedData = searchedData.Where("QueryUtils.ExactFolderWith(" + (Utils.IsMacOS() ? "path" : "folder") + ", @0)=false", value);
                    else
                        folders.Add(value);
                }
                else
                {
                    // Strict matching takes a whole-value, case-insensitive equality in place of
                    // the chosen condition; the minus prefix negates it.
                    if (isStrictUCSSearch && (key == "category" || key == "subcategory"))
                    {
                        // With strict UCS matching on, category and subcategory are tested only
                        // with this case-insensitive whole-value comparison.
                        searchedData = searchedData.Where(@"QueryUtils.EqualWithIgnore(" + key + ", @0)=" + (hasMinusPrefix ? "false" : "true"), value);
                        // The continue bypasses the starts with and ends with branches, so no
                        // second filter is added for this key.
                        continue;
                    }
                    // The StartsWith helper treats the column as a path: drive tokens are
                    // resolved, both sides are normalized, and the value may hold several prefixes
                    // separated by ^.
                    if (condition == "starts with")
                    {
                        if (!hasMinusPrefix)
                            searchedData = searchedData.Where(@"QueryUtils.StartsWith(" + key + ", @0)=true", value);
                        else
                            searchedData = searchedData.Where(@"QueryUtils.StartsWith(" + key + ", @0)=false", value);
                    }
                    else if (condition == "ends with")
                    {
                        // For filename the extension is dropped before the suffix test, so "slam"
                        // matches "door_slam.wav"; other keys compare their raw text.
                        if (key != "filename")
                        {
                            if (!hasMinusPrefix)
                                searchedData = searchedData.Where(@"QueryUtils.EndsWith(" + key + ", @0)=true", value);
                            else
                                searchedData = searchedData.Where(@"QueryUtils.EndsWith(" + key + ", @0)=false", value);
                        }
                        else
                        {
                            if (!hasMinusPrefix)
                                searchedData = searchedData.Where(@"QueryUtils.EndsWithFromFilename(" + key + ", @0)=true", value);
                            else
                                searchedData = searchedData.Where(@"QueryUtils.EndsWithFromFilename(" + key + ", @0)=false", value);
                        }
                    }
                }
            }
            // All positive folders are joined with ":::" into one argument, which ExactFolderWith
            // splits again, so a row passes if it lies in any of them.
            if (folders.Count > 0)
            {
                // On macOS the folder test runs against the path member and elsewhere against
                // folder, as in the exclusion filter above.
                if (Utils.IsMacOS())
                    searchedData = searchedData.Where("QueryUtils.ExactFolderWith(path, @0)=true", String.Join(":::", folders.ToArray()));
                else
                    searchedData = searchedData.Where("QueryUtils.ExactFolderWith(folder, @0)=true", String.Join(":::", folders.ToArray()));
            }
            // ToList runs the whole chain once over the in-memory data.
            return searchedData.ToList();
        }

        /// <summary>
        /// Uses the same routing as GetExtraSearch, but composes onto an existing query and returns
        /// it unevaluated, so filtering happens when the caller enumerates it; it also filters by
        /// collection.
        /// </summary>
        public static IQueryable<Sound> GetExtraSearchEx(IQueryable<Sound> data, KeyValuePair<string, string>[] searchFieldValuePairs, KeyValuePair<string, SearchModel>[] extraFieldValuePairs, bool isStrictUCSSearch = false)
        {
            // AsQueryable returns an existing IQueryable as it is, so the filters below extend the
            // caller's query.
            IQueryable<Sound> searchedData = data.AsQueryable();
            var folders = new List<string>();
            foreach (KeyValuePair<string, SearchModel> extraItem in extraFieldValuePairs)
            {
                string value = extraItem.Value.Value;
                string condition = extraItem.Value.Condition;

                string key = extraItem.Key;
                // Unlike GetExtraSearch, collection is not skipped here; it has its own branch
                // below.
                if (value.Length == 0 || key == "import" || key == "group" || key == "cloudpack")
                {
                    continue;
                }

                bool hasMinusPrefix = value.StartsWith("-");
                if (hasMinusPrefix)
                {
                    value = value.Substring(1);
                }
                if (GeneralDataService.NumericFields.Contains(key))
                {
                    if (key == "length" && value.Contains(":"))
                    {
                        string[] items = value.Split(':');
                        if (items.Length == 2)
                        {
                            // The initial zeros are overwritten by TryParse and only satisfy
                            // definite assignment.
                            int min = 0, sec = 0;
                            if (int.TryParse(items[0], out min) && int.TryParse(items[1], out sec))
                            {
                                value = (min * 60 + sec).ToString();
                            }
                        }
                        else if (items.Length == 3)
                        {
                            int hour = 0, min = 0, sec = 0;
                            if (int.TryParse(items[0], out hour) && int.TryParse(items[1], out min) && int.TryParse(items[2], out sec))
                            {
                                value = (hour * 3600 + min * 60 + sec).ToString();
                            }
                        }
                    }

                    if (key == "sample_rate" && condition == "=")
                    {
                        if (!hasMinusPrefix)
                            searchedData = searchedData.Where(@"QueryUtils.SampleRateWith(" + key + ", @0)=true", value);
                        else
                            searchedData = searchedData.Where(@"QueryUtils.SampleRateWith(" + key + ", @0)=false", value);
                    }
                    else if (condition == "=")
                    {
                        // The numeric branches mirror GetExtraSearch, with the same operators and
                        // the same swaps under the minus prefix.
                        if (hasMinusPrefix)
                            searchedData = searchedData.Where(key + "!=@0", value);
                        else
                            searchedData = searchedData.Where(key + "=@0", value);
                    }
                    else if (condition == ">")
                    {
                        if (hasMinusPrefix)
                            searchedData = searchedData.Where(key + "<@0", value);
                        else
                            searchedData = searchedData.Where(key + ">@0", value);
                    }
                    else if (condition == "<")
                    {
                        if (hasMinusPrefix)
                            searchedData = searchedData.Where(key + ">@0", value);
                        else
                            searchedData = searchedData.Where(key + "<@0", value);
                    }
                    else if (condition == ">=")
                    {
                        if (hasMinusPrefix)
                            searchedData = searchedData.Where(key + "<@0", value);
                        else
                            searchedData = searchedData.Where(key + ">=@0", value);
                    }
                    else if (condition == "<=")
                    {
                        if (hasMinusPrefix)
                            searchedData = searchedData.Where(key + ">@0", value);
                        else
                            searchedData = searchedData.Where(key + "<=@0", value);
                    }
                }
                else if (key == "folder" && condition == "starts with")
                {
                    // Negative folders are excluded one filter at a time, while positive ones wait
                    // for the combined filter after the loop.
                    if (hasMinusPrefix)
                        searchedData = searchedData.Where("QueryUtils.ExactFolderWith(" + (Utils.IsMacOS() ? "path" : "folder") + ", @0)=false", value);
                    else
                        folders.Add(value);
                }
                else if (key == "collection")
                {
                    // Collection matching calls the three-argument EqualWithIgnore, which is a
                    // case-insensitive containment test against the collection value rather than
                    // an equality.
                    if (Utils.IsMacOS())
                    {
                        string name = "path";
                        // An empty second argument makes the helper check that the collection
                        // value contains the sound's whole path.
                        searchedData = searchedData.Where(@"QueryUtils.EqualWithIgnore(" + name + ", @0, @1)=true", "", value);
                    }
                    else
                    {
                        string folder = "folder";
                        string filename = "filename";
                        // Only member names go into the expression text; the helper joins folder
                        // and filename with Path.Combine and looks for that path inside the
                        // collection value.
                        searchedData = searchedData.Where(@$"QueryUtils.EqualWithIgnore({folder}, {filename}, @0)=true", value);
                    }
                }
                else
                {
                    // Strict UCS matching works the same way as in GetExtraSearch and likewise
                    // skips the condition branches.
                    if (isStrictUCSSearch && (key == "category" || key == "subcategory"))
                    {
                        searchedData = searchedData.Where(@"QueryUtils.EqualWithIgnore(" + key + ", @0)=" + (hasMinusPrefix ? "false" : "true"), value);
                        continue;
                    }
                    if (condition == "starts with")
                    {
                        if (!hasMinusPrefix)
                            searchedData = searchedData.Where(@"QueryUtils.StartsWith(" + key + ", @0)=true", value);
                        else
                            searchedData = searchedData.Where(@"QueryUtils.StartsWith(" + key + ", @0)=false", value);
                    }
                    else if (condition == "ends with")
                    {
                        // As in GetExtraSearch, filename strips the extension before the suffix
                        // test.
                        if (key != "filename")
                        {
                            if (!hasMinusPrefix)
                                searchedData = searchedData.Where(@"QueryUtils.EndsWith(" + key + ", @0)=true", value);
                            else
                                searchedData = searchedData.Where(@"QueryUtils.EndsWith(" + key + ", @0)=false", value);
                        }
                        else
                        {
                            if (!hasMinusPrefix)
                                searchedData = searchedData.Where(@"QueryUtils.EndsWithFromFilename(" + key + ", @0)=true", value);
                            else
                                searchedData = searchedData.Where(@"QueryUtils.EndsWithFromFilename(" + key + ", @0)=false", value);
                        }
                    }
                }
            }
            // Positive folders become one OR filter, over path on macOS or folder elsewhere.
            if (folders.Count > 0)
            {
                if (Utils.IsMacOS())
                    searchedData = searchedData.Where("QueryUtils.ExactFolderWith(path, @0)=true", String.Join(":::", folders.ToArray()));
                else
                    searchedData = searchedData.Where("QueryUtils.ExactFolderWith(folder, @0)=true", String.Join(":::", folders.ToArray()));
            }
            // The query is returned unevaluated; each enumeration by the caller reruns every
            // filter, including the disk checks inside QueryUtils.
            return searchedData;
        }
    }
}
