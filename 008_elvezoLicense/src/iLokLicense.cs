namespace elvezo.License;

/// <summary>
/// A licence bound to an iLok dongle. No iLok service is reachable from this program, so the
/// dongle is always missing.
/// </summary>
public class iLokLicense : License
{
    public iLokLicense() => DeviceType = DEVICE_TYPE.iLok;

    protected override string KeyFileDeviceType => "iLok";

    public override bool Scan()
    {
        LicenseStatus = LICENSE_STATUS.DeviceMissing;
        return false;
    }
}
