/*
 * Holds the user-facing texts for license states as public static strings, so a status is stored,
 * shown and compared by its text alone.
 */
namespace elvezo.License;
/// <summary>
/// These fields are neither const nor readonly, so any code can reassign a text and every later
/// reader sees the new value.
/// </summary>
public static class LICENSE_STATUS
{
	/// <summary>
	/// UnKnown and Unknown hold the same text, so a status set through either one compares equal to
	/// both.
	/// </summary>
	public static string UnKnown = "Unknown";
	public static string Unknown = "Unknown";
	public static string Activated = "Active";
	public static string Available = "Available";
    public static string NoneAvailable = "None Available";
    public static string NotFound = "Not Found";
	/// <summary>
	/// This status carries a full sentence naming the licenses folder, so it reads as a message
	/// rather than a short label.
	/// </summary>
	public static string MisMatchSerial = "Mismatched Serial - The UUID of this computer does NOT match the LAN License that was loaded from '~Documents/elvezo/Licenses'";
	public static string DeviceMissing = "Device Missing";
	public static string InUse = "In Use";
    public static string QTYUSED = "QTY Used";
	public static string Deactivated = "Deactivated";
	public static string Expired = "Expired";
	public static string Ended = "Ended";
	public static string Killed = "Killed";
	public static string Suspended = "Suspended";
	public static string NoInternet = "No Internet";
	public static string NoLicenseServer = "No License Server";
	public static string WrongLicense = "Wrong License";
	public static string UpdateDisabled = "Updates Ended";
	public static string TakingOver = "Taking Over...";
	public static string Rescanning = "Rescanning...";
	public static string Syncing = "Syncing...";
	public static string Updated = "Updated!";
	public static string NotAuthorized = "Not Authorized!";
    public static string NotUser = "Not User!";
    public static string NotForDevice = "Not For This Device";
    public static string Authenticated = "Authenticated";

    /// <summary>
    /// This pair covers offline certificates: one text for a valid certificate and one for an
    /// expired one.
    /// </summary>
    public static string Offline = "Offline Cert.";
    public static string OfflineEnded = "Cert. Expired!";
    
public static string MACEmpty = "MAC Address Empty";
} //end LICENSE_STATUS
