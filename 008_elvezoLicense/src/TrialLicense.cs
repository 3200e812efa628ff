using System;
using System.Collections.Generic;

namespace elvezo.License;

/// <summary>A trial licence of this machine, valid until its end date.</summary>
public class TrialLicense : License
{
    /// <summary>Whole days left (TimeSpan.Days of end minus now), as text.</summary>
    public string RemainDays { get; set; } = "0";
    public string UserEmail { get; set; } = "";
    /// <summary>The state sent with a trial request (the machine's MAC address).</summary>
    public string MACAddress { get; set; } = "";

    public TrialLicense()
    {
        DeviceType = DEVICE_TYPE.Trial;
        SubscriptionType = SUBSCRIPTION_TYPE.Trial;
    }

    protected override string KeyFileDeviceType => "Trial";

    public override bool Scan()
    {
        RemainDays = SubscriptionEnd.Subtract(DateTime.Now).Days.ToString();
        return base.Scan();
    }

    /// <summary>Asks the licence service to start the trial for the signed-in user (access token).</summary>
    public bool Scan(string accessToken)
    {
        DeviceSerial = MACAddress;
        LicenseStatus = AskLicenseService("trial", new Dictionary<string, string> { { "access_token", accessToken ?? "" } });
        RemainDays = SubscriptionEnd.Subtract(DateTime.Now).Days.ToString();
        return LicenseStatus == LICENSE_STATUS.Available;
    }
}
