/*
 * Two option enums: alert sound kinds from Info to Error, and database maintenance commands.
 */
namespace elvezo.ViewModels.Options
{
    public enum AlertSoundType
    {
        Info,
        Success,
        Question,
        Warning,
        Error
    }

    public enum ManageDbCommand
    {
        RebuildIndexes,
        RepairDatabase,
        BackupDatabase,
        ShowTableInfo,
        RefreshUcs,
        ClearRecords,
        RunVacuum
    }
}
