/*
 * Connection settings for a server database, held as auto-properties with empty strings and the
 * option off by default.
 */
namespace elvezo.Models.Options
{
    public class ServerOption
    {
        public bool IsServerDatabase { get; set; } = false;
        public string IPAddress { get; set; } = "";
        public string Username  { get; set; } = "";
        public string Password  { get; set; } = "";
    }
}
