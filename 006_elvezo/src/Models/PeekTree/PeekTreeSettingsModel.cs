/*
 * Holds which tree sections are shown, each on by default, plus an integer setting per section for
 * its max-count choice. The constructor stores the new object in the static Instance. Instance
 * therefore stays null until one is built and then refers to the most recently built object.
 */
namespace elvezo.Models.PeekTree
{
    public class PeekTreeSettingsModel
    {
        public static PeekTreeSettingsModel Instance = null;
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
        public bool IsModules { get; set; } = true;
        public int RecentsMaxCountIdx { get; set; } = 2;
        public int PathsMaxCountIdx { get; set; } = 1;
        public int HistoryMaxCountIdx { get; set; } = 2;
        public int XfersMaxCountIdx { get; set; } = 2;
        public int WwiseMaxCountIdx { get; set; } = 3;

        public PeekTreeSettingsModel()
        {
            Instance = this;
        }
    }
}
