using System;

namespace elvezo.License;

/// <summary>
/// A seat granted by the LAN licence server: the server's licence fields, valid until
/// AbsoluteExpiration (48 hours after the grant) and saved as Certificates/LAN.cert.
/// </summary>
public class CertLANLicense : License
{
    public DateTime AbsoluteExpiration { get; set; } = DateTime.MinValue;
    /// <summary>The length of the validity period in ticks.</summary>
    public long Ticks { get; set; }

    public override bool IsExpired()
    {
        return AbsoluteExpiration < DateTime.Now || base.IsExpired();
    }
}
