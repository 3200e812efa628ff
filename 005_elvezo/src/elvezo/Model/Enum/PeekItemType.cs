namespace elvezo.Model.Enum
{
    /// <summary>
    /// Kind of entry in the peek sidebar; None means no entry is chosen.
    /// </summary>
    public enum PeekItemType
    {
        None,
        Collections,
        Groups,
        Imports,
        CloudPacks,
        Store,
        FavoriteSearches,
        RecentSearches,
        History,
        Paths,
        Xfers,
        Wwise,
        Modules,
        UCS,
        Browser,
        ResultLists,
        Thesaurus,
        /// <summary>
        /// Search-related kinds are listed after the sidebar sections.
        /// </summary>
        NormalSearch,
        ImportFolder,
        MainSearch,
        ExcludeSearch,
    }
}
