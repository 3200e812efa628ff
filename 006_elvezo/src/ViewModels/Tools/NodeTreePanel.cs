/*
 * Thirteen node-tree panels, with Imports as the zero default and Stores last at 12.
 */
namespace elvezo.ViewModels.Tools
{
    public enum NodeTreePanel
    {
        Imports,
        Groups,
        CloudPacks,
        Collections,
        UCS,
        FavoriteSearches,
        RecentSearches,
        History,
        Paths,
        Xfers,
        Wwise,
        Modules,
        Stores
    }
}
