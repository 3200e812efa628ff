/*
 * Records a drive's name and type, and reads its serial number once, at construction, from
 * Utils.GetVolumeSerialNumber using only the drive string's first character.
 */
using System.IO;

namespace ElveZo
{
    public class MountedVolume
    {
        public string Drive { get; set; }
        public string Serial { get; set; }
        public DriveType Type { get; set; }
        public MountedVolume(string drive, DriveType type)
        {
            Drive = drive;
            Serial = Utils.GetVolumeSerialNumber(drive.Substring(0, 1));
            Type = type;
        }

    }
}
