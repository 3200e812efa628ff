using Newtonsoft.Json.Linq;

namespace elvezo.License;

/// <summary>
/// What cloud licences and cloud-pool seats share: the online licence service says whether
/// the licence may run here (and who holds it when it is in use).
/// </summary>
public abstract class CloudLicenseBase : License
{
    public string UsedMACAddress { get; set; } = "";
    public string UsedMachineName { get; set; } = "";
    public string UsedUserName { get; set; } = "";

    public override bool Scan()
    {
        LicenseStatus = CheckLicense();
        return LicenseStatus == LICENSE_STATUS.Available;
    }

    /// <summary>Asks the service about the licence; returns its status.</summary>
    public string CheckLicense() => AskLicenseService("check");

    /// <summary>Takes the licence for this machine: Activated when the service grants it.</summary>
    public void ActivateLicense()
    {
        string status = AskLicenseService("activate");
        LicenseStatus = status == LICENSE_STATUS.Available ? LICENSE_STATUS.Activated : status;
    }

    /// <summary>Takes the licence over from the machine that holds it.</summary>
    public void ReTake()
    {
        string status = AskLicenseService("retake");
        LicenseStatus = status == LICENSE_STATUS.Available ? LICENSE_STATUS.Activated : status;
    }

    public void DeactivateLicense()
    {
        string status = AskLicenseService("deactivate");
        LicenseStatus = status == LICENSE_STATUS.Available ? LICENSE_STATUS.Deactivated : status;
    }

    protected override void ReadServiceFields(JObject result)
    {
        base.ReadServiceFields(result);
        UsedMACAddress = (string)result["used_mac_address"] ?? UsedMACAddress;
        UsedMachineName = (string)result["used_machine_name"] ?? UsedMachineName;
        UsedUserName = (string)result["used_user_name"] ?? UsedUserName;
    }
}
