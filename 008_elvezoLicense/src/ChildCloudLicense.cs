namespace elvezo.License;

/// <summary>
/// A seat of a cloud licence pool: its key file carries the serial (and the pool key in Tag), and
/// the online licence service says whether it may run here (and who holds it when it is in use).
/// </summary>
public class ChildCloudLicense : CloudLicenseBase
{
    public ChildCloudLicense() => DeviceType = DEVICE_TYPE.CHILD_CLOUD;

    protected override string KeyFileDeviceType => "Child Cloud";

    public override string GetCertFilePath() => CertFilePath("Pool");
}
