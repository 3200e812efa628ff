namespace elvezo.Models.Options
{
    /// <summary>
    /// One saved panel or tree entry: its name and whether it was expanded or pinned.
    /// </summary>
    public class SnapshotOption
    {
        public string Name;
        public bool IsExpanded;
        public bool IsPinned;
    }
}
