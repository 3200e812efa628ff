namespace elvezo.License;

public partial class License
{
    /// <summary>The add-on modules this licence carries, read from its LicenseFlags bits.</summary>
    public bool HasDss => (LicenseFlags & LICENSE_FLAGS.DSS) != 0;
    public bool HasTeams => (LicenseFlags & LICENSE_FLAGS.TEAMS) != 0;
    public bool HasTweaker => (LicenseFlags & LICENSE_FLAGS.TWEAKER) != 0;
}
