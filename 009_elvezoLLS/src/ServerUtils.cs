namespace elvezo.LLS;

// The rest of ServerUtils is 003_elvezoLicenseServer/src/ServerUtils.cs, compiled into this program.
internal partial class ServerUtils
{
    /// <summary>
    /// The user signed in at the console (a service runs under its own account, so this is the
    /// user whose Documents folder the server uses); kept after the first successful lookup.
    /// </summary>
    public static string GetLoggedInUserName()
    {
        if (string.IsNullOrEmpty(_UserName))
        {
            _UserName = GetWTSUserName() ?? "";
        }
        return _UserName;
    }
}
