/*
 * Display record for a drive, whose ToString returns DisplayName so a list control can show it.
 */
namespace elvezo.Models
{
    public class DriveItem
    {
        public string DisplayName { get; set; }
        public string Path { get; set; }
        public bool IsSystemDrive { get; set; }
        public bool IsEnabled { get; set; } = true;

        public override string ToString()
        {
            return DisplayName;
        }
    }
}
