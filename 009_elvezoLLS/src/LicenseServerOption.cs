/*
 * Holds the license server's settings as public fields with defaults: the admin and user
 * credentials, flags for permissions and password changes, optional offline overrides, and the
 * listening port.
 */
using elvezo.Helper;
using Newtonsoft.Json;

namespace elvezo.LLS
{
    public class LicenseServerOption
    {
        /// <summary>
        /// Both admin fields default to the output of Encryption.GetHashData on "admin", so they
        /// hold hashed values and not plain text.
        /// </summary>
        public string AdminName = Encryption.GetHashData("admin");
        public string AdminPassword = Encryption.GetHashData("admin");
        public string UserName = "";
        public string UserPassword = "";
        public bool PermissionsEnabled = false;
        public bool DisablePasswordChanging = false;
        /// <summary>
        /// Nullable, so null can mean no override as distinct from an explicit true or false.
        /// </summary>
        public bool? ServerOfflineOverride = null;
        public bool? ClientsOfflineOverride = null;
        /// <summary>
        /// TCP port the server listens on.
        /// </summary>
        public int ServerPort = 9000;
    }
}
