namespace elvezo.Model.Enum
{
    /// <summary>
    /// Kind of long-running job a progress display reports.
    /// </summary>
    public enum ProgressType
    {
        Importing,
        Transfering,
        Spotting,
        Building,
        Renaming,
    }
}
