/*
 * Plain settings holder for the license server: admin and user credentials, permission and
 * password-change flags, and two optional offline overrides.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using elvezo.Helper;

namespace elvezo.LicenseServer;

public class LicenseServerOption
{
    /// <summary>
    /// Both admin fields start as the GetHashData result for the string admin.
    /// </summary>
    public string AdminName = Encryption.GetHashData("admin");
    public string AdminPassword = Encryption.GetHashData("admin");

    public string UserName = "";
    public string UserPassword = "";

    public bool PermissionsEnabled = false;
    public bool DisablePasswordChanging = false;

    /// <summary>
    /// Nullable, so null, the default, is a third state distinct from true and false.
    /// </summary>
    public bool? ServerOfflineOverride = null;
    public bool? ClientsOfflineOverride = null;
}
