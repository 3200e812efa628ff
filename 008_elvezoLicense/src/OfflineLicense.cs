/*
 * Wraps another licence as one shared offline certificate, keeping the source in OriginalLicense
 * and adding a grace-period deadline to the expiry test. UpdateCertFile stores the deadline and
 * rewrites the certificate file, and the getters cast OriginalLicense back to its concrete type.
 */
using System;
using elvezo.Helper;

namespace elvezo.License;
public class OfflineLicense : License
{
    private static OfflineLicense _Inst;

    public static OfflineLicense Instance
    {
        get
        {
            if (_Inst == null)
            {
                _Inst = new OfflineLicense();
            }
            return _Inst;
        }
    }

    public License OriginalLicense;

    public bool IsFromCloud = true;

    public OfflineLicense()
    {
    }

    public void UpdateCertFile(DateTime grace_period_started)
    {
        GracePeriodEnd = grace_period_started;
        WriteCertKey(GetCertFilePath());
    }

    /// <summary>
    /// A certificate runs until its grace period ends (and no longer than its licence's own dates
    /// allow).
    /// </summary>
    public override bool IsExpired()
    {
        return GracePeriodEnd < DateTime.Now || base.IsExpired();
    }

    public CloudLicense GetCloudLicense()
    {
        // Throws InvalidCastException when OriginalLicense holds another type; a null
        // OriginalLicense gives null.
        return (CloudLicense)OriginalLicense;
    }

    public LANLicense GetLANLicense()
    {
        return (LANLicense)OriginalLicense;
    }

    public ChildCloudLicense GetChildCloudLicense()
    {
        return (ChildCloudLicense)OriginalLicense;
    }
}
