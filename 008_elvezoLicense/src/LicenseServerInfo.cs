/*
 * Carries license details from a server and per-client connection records as plain properties with
 * no validation, so parsing and checking values fall to the callers.
 */
namespace elvezo.License;
public class LicenseServerInfo
{
    public string ServerInfo { get; set; }
    public string UserID { get; set; }
    public string UserEmail { get; set; }
    public string UserName { get; set; }
    public string LicID { get; set; }
    public string LicVersion { get; set; } 
    public string Subscription { get; set; } //.10 or blank for Lifetime
	public string EndDate { get; set; }
    public string Quantity { get; set; }
	public string LicType { get; set; } //Client/Server
	public string LicStatus { get; set; } //Available, Deactivated, Expired, Ended, Suspended, Killed
	public string ServerAddOn { get; set; }
	public string IsOffline { get; set; } //True or False
} //end LicenseServerInfo

/// <summary>
/// Describes one client endpoint; HasLicense is text rather than bool, so callers test it by
/// string.
/// </summary>
public class ClientInfo
{
    public string IpPort { get; set; }
	public string HasLicense { get; set; }
    /// <summary>
    /// LastConnect and LastPing are raw long values whose unit is not set here.
    /// </summary>
    public long LastConnect { get; set; }
    public long LastPing { get; set; }
}
