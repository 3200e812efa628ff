using System.IO;
using elvezo.Helper;

namespace elvezo.License;

/// <summary>The free edition: it stands only as a certificate (Certificates/Free.cert) of this machine.</summary>
public class FreeLicense : License
{
    public FreeLicense() => DeviceType = DEVICE_TYPE.Free;

    public override string GetCertFilePath() => Path.Combine(Utils.GetCertificatesFolder(), "Free.cert");

    /// <summary>Reads the certificate; Available when it decrypts and belongs to this machine.</summary>
    public override bool Scan()
    {
        OfflineLicense cert = ReadCertKey(GetCertFilePath());
        if (cert == null)
        {
            LicenseStatus = LICENSE_STATUS.NotFound;
            return false;
        }
        DeviceSerial = cert.DeviceSerial;
        Version = cert.Version;
        SubscriptionType = cert.SubscriptionType;
        SubscriptionEnd = cert.SubscriptionEnd;
        LicenseFlags = cert.LicenseFlags;
        UserID = cert.UserID;
        Email = cert.Email;
        LastConnected = cert.LastConnected;
        GracePeriodEnd = cert.GracePeriodEnd;
        return base.Scan();
    }
}
