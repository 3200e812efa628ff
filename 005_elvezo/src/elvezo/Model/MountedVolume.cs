/*
 * Describes a mounted drive by its path, its drive type and a serial number that is looked up
 * once, at construction.
 */
using System.IO;


namespace elvezo.Model
{
    public class MountedVolume
    {
        public string Drive
        {
            get; 
            set;
        }

        public string Serial
        {
            get;
            set;
        }

        public DriveType Type;
        public MountedVolume(string drive, DriveType type)
        {
            Drive = drive;
            // Only the first character is passed, so a drive of "D:\" becomes "D". An empty drive
            // string makes Substring throw.
            Serial = Helper.Utils.GetVolumeSerialNumber(drive.Substring(0, 1));
            Type = type;

        }

    }
}
