/*
 * Plain settings holder recording which node-tree sections are shown and their max-count indexes,
 * reachable through a static instance.
 */
namespace elvezo.Models.NodeTree;

public class NodeTreeSettingsModel
{
    /// <summary>
    /// Each constructor call overwrites this, so the most recently built object is the one
    /// returned; it is null until one is built.
    /// </summary>
    public static NodeTreeSettingsModel Instance;
    /// <summary>
    /// Every section is shown by default.
    /// </summary>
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

    public NodeTreeSettingsModel()
    {
        Instance = this;
    }
}
