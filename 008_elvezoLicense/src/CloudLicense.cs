namespace elvezo.License;

/// <summary>
/// A licence held on the vendor's cloud: its key file carries only the serial, and the online
/// licence service says whether it may run here (and who holds it when it is in use).
/// </summary>
public class CloudLicense : CloudLicenseBase
{
    public CloudLicense() => DeviceType = DEVICE_TYPE.Cloud;

    protected override string KeyFileDeviceType => "Cloud";

    public override string GetCertFilePath() => CertFilePath("Cloud");
}
