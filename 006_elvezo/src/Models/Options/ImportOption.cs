/*
 * Two import flags: drive letters are on by default and hard-drive IDs are off.
 */
namespace elvezo.Models.Options
{
    public class ImportOption
    {
        public bool IsUseHardDriveIds;
        public bool IsUseDriveLetters = true;
    }
}
