/*
 * Holds the node tree's settings: which sections are shown, how many entries each list shows,
 * snapshot count, font size and a stored list of paths. The list limits are kept as strings, so
 * whoever reads them must parse them. The only logic clears the path list or removes one path by
 * exact match.
 */
using System.Collections.Generic;
using System.Linq;
using elvezo.Model;

namespace elvezo.Models.Options
{
    public class NodeTreeOption
    {
        public bool IsCollection = true;
        public bool AddRecordToTaglist;
        public bool IsGroups = true;
        public bool IsImports = true;
        public bool IsUCSCategories = true;
        public bool IsCloudPacks = true;
        public bool IsWwise = false;
        public bool IsModules = false;
        public bool IsStores = true;
        public bool IsFavorites = true;
        public bool IsRecents = true;
        public bool IsPaths = true;
        public bool IsHistory = true;
        public bool IsXfers = true;
        public bool IsUCSPanel = true;

        /// <summary>
        /// These limits are text, not numbers, and nothing here checks that they parse.
        /// </summary>
        public string MaxShownRSearches = "30";
        public string MaxShownPlayHistory = "30";
        public string MaxShownPaths = "10";
        public string MaxShownXfers = "30";
        public string MaxShownWwise = "30";
        public int Snapshots = 3;

        public int NodeTreeFontSize = 14;
        public bool AutoShowRecordHistory = true;

        public List<string> PathsStores = new List<string>();

        /// <summary>
        /// The null-conditional lets this run without throwing when PathsStores has been set to
        /// null.
        /// </summary>
        public void RemoveAllPathsStores() { this.PathsStores?.Clear(); }
        public void RemoveAllWwiseStores() { }
        public void RemovePathsStore(string path)
        {
            // Matching uses string ==, so it is exact and case-sensitive, and only the first equal
            // entry is removed; PathsStores must not be null here.
            string pathsStore = this.PathsStores.Where(x => x == path).FirstOrDefault();
            if (pathsStore != null) this.PathsStores.Remove(pathsStore);
        }
    }
}
