using System;

namespace elvezo.License;

/// <summary>
/// Kind of term a licence runs on, as the app's start-up licence log reports it.
/// </summary>
public enum LicenseType
{
    Free,
    Limited,
    Unlimited
}

/// <summary>
/// The names the app's start-up licence log reads; each one reads the licence's own state.
/// </summary>
public partial class License
{
    /// <summary>Only an activated licence counts as valid.</summary>
    public bool Valid => LicenseStatus == LICENSE_STATUS.Activated;

    /// <summary>Description shown for the licence, set by the app (GetDescriptions plus any mark).</summary>
    public string DescFormatted { get; set; } = "";

    public string LicensedComputerName => MachineName;
    public string LicensedUser => Email;
    public string Description => LicenseName;
    public string txt_path_key => LicensePath;

    public DateTime ExpirationDate => SubscriptionEnd;
    /// <summary>Whole days from today to the end date; negative once it has passed.</summary>
    public int ExpirationDays => (SubscriptionEnd.Date - DateTime.Today).Days;

    public LicenseType Type
    {
        get
        {
            if (this is FreeLicense)
                return LicenseType.Free;
            switch (SubscriptionType)
            {
                case SUBSCRIPTION_TYPE.Perpetual:
                case SUBSCRIPTION_TYPE.Lifetime:
                case SUBSCRIPTION_TYPE.Infinite:
                    return LicenseType.Unlimited;
                default:
                    return LicenseType.Limited;
            }
        }
    }

    public string GetDescriptions() => LicenseName + " " + GetVersionString(Version);
}
