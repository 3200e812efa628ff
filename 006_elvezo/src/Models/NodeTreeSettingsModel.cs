/*
 * Node-tree settings: a visibility flag per node (Modules off by default, all the others on) and a
 * max-count index for the Recents, Paths, History, Xfers and Wwise lists. Each constructor call
 * stores the new object in the static Instance, so the most recently created object is the one
 * reached through Instance.
 */
using elvezo.Model;

namespace elvezo.Models
{
    public class NodeTreeSettingsModel
    {
        public bool IsModules { get; set; } = false;
        public bool IsCollection { get; set; } = true;
        public bool IsGroups { get; set; } = true;
        public bool IsImports { get; set; } = true;
        public bool IsCategories { get; set; } = true;
        public bool IsBrowser { get; set; } = true;    
        public bool IsCloudPacks { get; set; } = true;
        public bool IsFavorites { get; set; } = true;
        public bool IsRecents { get; set; } = true;
        public bool IsPaths { get; set; } = true;
        public bool IsHistory { get; set; } = true;
        public bool IsXfers { get; set; } = true;
        public bool IsWwise { get; set; } = true;

        /// <summary>
        /// These hold indexes, not item counts, with defaults of 2, 1 and 2.
        /// </summary>
        public int RecentsMaxCountIdx { get; set; } = 2;
        public int PathsMaxCountIdx { get; set; } = 1;
        public int HistoryMaxCountIdx { get; set; } = 2;

        public int XfersMaxCountIdx { get; set; } = 2;
        public int WwiseMaxCountIdx { get; set; } = 3;

        /// <summary>
        /// Instance stays null until the first object is constructed, and each later construction
        /// replaces it.
        /// </summary>
        public static NodeTreeSettingsModel Instance = null;
        public NodeTreeSettingsModel()
        {
            Instance = this;
        }
    }
}
