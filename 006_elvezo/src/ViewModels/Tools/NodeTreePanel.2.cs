/*
 * Enumerates node tree panel kinds; Imports has value zero, so it is the default.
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
