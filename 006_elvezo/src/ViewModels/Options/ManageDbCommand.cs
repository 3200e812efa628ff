/*
 * Eight database maintenance actions, such as rebuilding indexes, repair, backup, vacuum and
 * removing junk records.
 */
namespace elvezo.ViewModels.Options
{
    public enum ManageDbCommand
    {
        RebuildIndexes,
        RepairDatabase,
        BackupDatabase,
        ShowTableInfo,
        RefreshUcs,
        ClearRecords,
        RunVacuum,
        RemoveJunkRecords
    }
}
