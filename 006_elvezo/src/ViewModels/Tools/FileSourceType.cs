/*
 * Three sources a tool can take files from; CurrentTaglist is the default.
 */
namespace elvezo.ViewModels.Tools
{
    public enum FileSourceType
    {
        CurrentTaglist,
        SelectedResults,
        CollectionGroup
    }
}
