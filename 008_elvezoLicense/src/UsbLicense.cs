using System.IO;
using elvezo.Helper;

namespace elvezo.License;

/// <summary>A licence bound to a USB drive: available while a drive with its serial is plugged in.</summary>
public class UsbLicense : License
{
    public UsbLicense() => DeviceType = DEVICE_TYPE.USB;

    protected override string KeyFileDeviceType => "USB";

    public override bool Scan()
    {
        LicenseStatus = LICENSE_STATUS.DeviceMissing;
        foreach (DriveInfo drive in DriveInfo.GetDrives())
        {
            if (drive.IsReady && drive.DriveType == DriveType.Removable
                && Utils.GetVolumeSerialNumber(drive.Name).Replace("-", "") == DeviceSerial)
            {
                LicenseStatus = LICENSE_STATUS.Available;
                break;
            }
        }
        return LicenseStatus == LICENSE_STATUS.Available;
    }
}
