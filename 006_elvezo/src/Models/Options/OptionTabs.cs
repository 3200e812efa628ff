namespace elvezo.Models.Options
{
    /// <summary>
    /// The pages of the options view; MainOption.LastOpenedOptionTab stores the last one opened.
    /// </summary>
    public enum OptionTabs
    {
        None,
        General,
        Transfers,
        TargetApps,
        Audio,
        Waveform,
        ManageDatabase,
        MetadataUCS,
        AutoComplete,
        Thesaurus,
        CPM,
        Personalize,
        ReMapping,
        Teams,
        NodeTree,
        Server
    }
}
