namespace elvezo.Models
{
    /// <summary>
    /// Represents a drive that can be displayed in the TreeDataGrid
    /// </summary>
    public class DriveItem
    {
        /// <summary>
        /// Text shown in the tree and returned by ToString.
        /// </summary>
        public string DisplayName { get; set; }      // What shows in the tree (like "X:" or "Documents")
        public string Path { get; set; }             // Actual path
        public bool IsSystemDrive { get; set; }      // Is this the C: drive?
        public bool IsEnabled { get; set; } = true;
        
        public override string ToString()
        {
            // May return null when DisplayName was never set.
            return DisplayName;
        }
    }
}
