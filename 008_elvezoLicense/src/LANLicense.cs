namespace elvezo.License;

/// <summary>
/// The LAN licence server's own licence: its key file carries the serial of the server machine and
/// the key; the online licence service grants it and counts its seats.
/// </summary>
public class LANLicense : License
{
    public LANLicense() => DeviceType = DEVICE_TYPE.LAN;

    protected override string KeyFileDeviceType => "LAN";

    public override string GetCertFilePath() => CertFilePath("LAN");

    public override bool Scan()
    {
        LicenseStatus = AskLicenseService("lan_check");
        return LicenseStatus == LICENSE_STATUS.Available;
    }

    public void ActivateLicense()
    {
        string status = AskLicenseService("lan_activate");
        LicenseStatus = status == LICENSE_STATUS.Available ? LICENSE_STATUS.Activated : status;
    }

    public void DeactivateLicense()
    {
        string status = AskLicenseService("lan_deactivate");
        LicenseStatus = status == LICENSE_STATUS.Available ? LICENSE_STATUS.Deactivated : status;
    }
}
