/*
 * Static server helpers that locate a per-user documents folder, keep a size-capped log file there
 * and scan license key files. GetLocalDocumentsFolder resolves the logged-in user, their SID and
 * their registry Documents folder, then caches the result, and GetLicenseFolder and
 * CreateServerLog both build on that path. CreateServerLog must run before ServerLogWrite, because
 * it sets the cached log path that every write appends to under a shared writer lock.
 * RescanServerAllKeyFile lists key files through GetFiles, which renames some files as a side
 * effect, parses each one with RescanKeyFileForServer, marks expired ones and sorts the result by
 * device type.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Threading;
using System.Xml;
using Microsoft.Win32;
using elvezo.License;

namespace elvezo.LLS;

internal partial class ServerUtils
{
    /// <summary>
    /// Only these members, with their explicit values, are passed to WTSQuerySessionInformation;
    /// GetWTSUserName uses WTSUserName.
    /// </summary>
    public enum WTS_INFO_CLASS
    {
        WTSUserName = 5,
        WTSDomainName = 7,
    }

    private const int WTS_CURRENT_SERVER_HANDLE = 0;

    [DllImport("kernel32.dll")]
    public static extern int WTSGetActiveConsoleSessionId();

    /// <summary>
    /// With no CharSet given, the import defaults to ANSI marshalling, so the ANSI entry point is
    /// bound; that is why the buffer is read with PtrToStringAnsi.
    /// </summary>
    [DllImport("Wtsapi32.dll")]
    public static extern bool WTSQuerySessionInformation(
        IntPtr hServer,
        int sessionId,
        WTS_INFO_CLASS wtsInfoClass,
        out IntPtr ppBuffer,
        out int pBytesReturned);

    /// <summary>
    /// Releases a buffer allocated by WTSQuerySessionInformation; each successful query needs
    /// exactly one call on its buffer.
    /// </summary>
    [DllImport("Wtsapi32.dll")]
    public static extern void WTSFreeMemory(IntPtr pMemory);

    public static bool IsLinux()
    {
        return RuntimeInformation.IsOSPlatform(OSPlatform.Linux);
    }

    /// <summary>
    /// Monthly, Yearly and Infinite licenses expire once their end passes local now; a Lifetime
    /// license counts as expired only when its end falls before the executable's write time, so it
    /// is never expired when that time is DateTime.MinValue; every other type returns false.
    /// </summary>
    public static bool IsExpiredForServer(SUBSCRIPTION_TYPE subscriptionType, DateTime subscriptionEnd)
    {
        if (subscriptionType == SUBSCRIPTION_TYPE.Monthly || subscriptionType == SUBSCRIPTION_TYPE.Yearly || subscriptionType == SUBSCRIPTION_TYPE.Infinite)
        {
            return subscriptionEnd < DateTime.Now;
        }
        if (subscriptionType == SUBSCRIPTION_TYPE.Lifetime)
        {
            DateTime buildDate = GetBuildDateForServer();
            return subscriptionEnd < buildDate;
        }
        return false;
    }

    /// <summary>
    /// Uses the main module file's last write time in local time as the build date, or
    /// DateTime.MinValue when the path is empty or the file is absent.
    /// </summary>
    public static DateTime GetBuildDateForServer()
    {
        string mainModule = Process.GetCurrentProcess().MainModule.FileName;
        if (string.IsNullOrEmpty(mainModule) || !File.Exists(mainModule))
        {
            return DateTime.MinValue;
        }
        return File.GetLastWriteTime(mainModule);
    }

    /// <summary>
    /// Returns the Licenses subfolder of the cached documents folder; if creating the folder fails,
    /// the error is logged and the path is still returned.
    /// </summary>
    public static string GetLicenseFolder()
    {
        string folder = Path.Combine(GetLocalDocumentsFolder(), "Licenses");
        if (!Directory.Exists(folder))
        {
            try
            {
                Directory.CreateDirectory(folder);
            }
            catch (Exception ex)
            {
                ServerLogWrite(elvezo.Helper.LogEventType.Error, ex.ToString());
            }
        }
        return folder;
    }

    private static string _UserName = "";

    /// <summary>
    /// Returns null when no session is attached to the console, the user name when the query
    /// succeeds, and an empty string when the query fails or throws.
    /// </summary>
    public static string GetWTSUserName()
    {
        try
        {
            uint consoleSessionId = (uint)WTSGetActiveConsoleSessionId();

            // The session id is cast to uint, so an all-ones result compares equal here and the
            // method returns without querying.
            if (consoleSessionId == 0xFFFFFFFF)
            {
                return null;
            }

            IntPtr buffer;
            int bytesReturned = 0;

            // IntPtr.Zero is the same value as WTS_CURRENT_SERVER_HANDLE, so the local server is
            // queried.
            if (WTSQuerySessionInformation(IntPtr.Zero, (int)consoleSessionId, WTS_INFO_CLASS.WTSUserName, out buffer,
                    out bytesReturned))
            {
                string currentUser = Marshal.PtrToStringAnsi(buffer);
                // The buffer is freed only after its text has been copied into a managed string.
                WTSFreeMemory(buffer);
                return currentUser;
            }
        }
        catch (Exception ex)
        {
            ServerLogWrite(elvezo.Helper.LogEventType.Error, ex.ToString());
        }

        return "";
    }

    /// <summary>
    /// Reads the user's Documents location from HKEY_USERS under the given SID; when the key or its
    /// Personal value is missing, it falls back to C:\Users\&lt;userName&gt;\Documents.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static string GetPersonalFolder(string sidString, string userName)
    {
        string HKCU_Personal = sidString +
                               @"\Software\Microsoft\Windows\CurrentVersion\Explorer\User Shell Folders";

        using (RegistryKey user_key = Registry.Users.OpenSubKey(HKCU_Personal))
        {
            if (user_key != null)
            {
                object personalFolder = user_key.GetValue(@"Personal");
                if (personalFolder != null)
                {
                    // Environment variables are expanded with this process's own environment, not
                    // the target user's, so a value such as %USERPROFILE% resolves to the running
                    // process's profile.
                    return Environment.ExpandEnvironmentVariables(personalFolder.ToString());
                }
            }
        }

        return @"C:\Users\" + userName + @"\Documents";
    }

    private static string _DocumentFolder = "";

    /// <summary>
    /// Maps each ProfileList subkey name (a SID string) to its expanded ProfileImagePath; profiles
    /// with an empty or non-string path are skipped.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static Dictionary<string, string> GetAllUserProfilePaths()
    {
        Dictionary<string, string> userProfiles = new Dictionary<string, string>();
        string profileListPath = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList";

        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(profileListPath))
        {
            if (key != null)
            {
                foreach (string subKeyName in key.GetSubKeyNames())
                {
                    using (RegistryKey subKey = key.OpenSubKey(subKeyName))
                    {
                        if (subKey != null)
                        {
                            string profilePath = subKey.GetValue("ProfileImagePath") as string;
                            if (!string.IsNullOrEmpty(profilePath))
                            {
                                profilePath = Environment.ExpandEnvironmentVariables(profilePath);
                                // Add cannot see a duplicate key here, because the subkey names
                                // under one registry key are unique.
                                userProfiles.Add(subKeyName, profilePath);
                            }
                        }
                    }
                }
            }
        }

        return userProfiles;
    }

    /// <summary>
    /// The result is computed once per process and cached in _DocumentFolder; an empty string means
    /// it has not been computed yet, and a later change of logged-in user does not refresh it.
    /// </summary>
    public static string GetLocalDocumentsFolder()
    {
        if (_DocumentFolder.Length > 0)
        {
            return _DocumentFolder;
        }

        if (!IsLinux())
        {
            string userName = GetLoggedInUserName();

            string userSid = "";
            if (!string.IsNullOrEmpty(userName))
            {
                userSid = GetUserSid(userName);
            }

            // An empty user name, or a SID lookup that failed (null), uses the helper's default
            // folder, cached as it is without appending elvezo.
            if (string.IsNullOrEmpty(userName) || userSid == null)
            {
                _DocumentFolder = elvezo.Helper.Utils.GetDocumentFolder();
                return _DocumentFolder;
            }

            string personalFolder = GetPersonalFolder(userSid, userName);

            // A Documents path already under C:\Users is taken as-is, for example
            // "C:\Users\ann\Documents" gives "C:\Users\ann\Documents\elvezo".
            if (personalFolder != null && personalFolder.StartsWith("C:\\Users"))
            {
                Console2.WriteLine("Personal Folder: " + personalFolder, true);
                _DocumentFolder = Path.Combine(personalFolder, "elvezo");
                return _DocumentFolder;
            }

            // For any other location, a path starting with some profile's root has that root
            // swapped for this user's profile path before "elvezo" is appended.
            Dictionary<string, string> userProfiles = GetAllUserProfilePaths();
            if (userProfiles.ContainsKey(userSid))
            {
                string oldPath = userProfiles[userSid];

                // Example: the SID maps to D:\P\ann, the Personal path is D:\P\svc\Documents and
                // another profile is D:\P\svc; that profile prefixes the path, so the result is
                // D:\P\ann\Documents\elvezo. Only the first prefix match in dictionary order is
                // used.
                foreach (KeyValuePair<string, string> profile in userProfiles)
                {
                    if (personalFolder.StartsWith(profile.Value))
                    {
                        personalFolder = personalFolder.Replace(profile.Value, oldPath);
                        _DocumentFolder = Path.Combine(personalFolder, "elvezo");
                        return _DocumentFolder;
                    }
                }
            }

            // Reached when no profile path prefixes the Personal folder; the user's own profile
            // root plus Documents\elvezo is used instead.
            if (userProfiles.ContainsKey(userSid))
            {
                _DocumentFolder = Path.Combine(userProfiles[userSid], "Documents", "elvezo");
                return _DocumentFolder;
            }

            // Last fallback, used when the SID is not listed in ProfileList.
            _DocumentFolder = Path.Combine(@"C:\Users\" + userName + "\\Documents", "elvezo");
        }
        else
        {
            // On Linux the helper's folder is cached as it is, without appending elvezo.
            _DocumentFolder = elvezo.Helper.Utils.GetDocumentFolder();
        }

        return _DocumentFolder;
    }

    /// <summary>
    /// Translates an account name to its SID string; any failure is written to the console and
    /// returns null, which GetLocalDocumentsFolder treats as a reason to use the default folder.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static string GetUserSid(string userName)
    {
        try
        {
            NTAccount ntAccount = new NTAccount(userName);
            SecurityIdentifier sid = (SecurityIdentifier)ntAccount.Translate(typeof(SecurityIdentifier));
            string sidString = sid.ToString();
            Console2.WriteLine("User SID: " + sidString, true);
            return sidString;
        }
        catch (Exception ex)
        {
            Console2.WriteLine("Error getting SID for user " + userName + ": " + ex.Message, true);
            return null;
        }
    }

    private static string _ServerLogPath = "";

    /// <summary>
    /// Runs once per process: the log path is set on the first call and never cleared, so later
    /// calls return at once even if the first one failed while writing.
    /// </summary>
    public static void CreateServerLog()
    {
        if (_ServerLogPath.Length > 0)
        {
            return;
        }

        _ServerLogPath = Path.Combine(GetLocalDocumentsFolder(), "Server.log");

        // Delete old file logs.
        try
        {
            using (FileStream fs = new FileStream(_ServerLogPath, FileMode.OpenOrCreate, FileAccess.ReadWrite))
            {
                // 20971520 bytes is 20 MiB; a larger log is emptied in place rather than rotated.
                if (fs.Length > 20971520)
                {
                    fs.SetLength(0);
                }
            }

            string logs = string.Empty;
            // Padding an empty string to width 80 yields 80 asterisks, written with a blank line
            // as a separator at startup.
            logs = logs.PadLeft(80, '*');

            StreamWriter sw = File.AppendText(_ServerLogPath);

            try
            {
                sw.WriteLine(logs);
                sw.WriteLine("");

                sw.Close();
            }
            finally
            {
                if (sw != null)
                {
                    ((IDisposable)sw).Dispose();
                }
            }
        }
        catch
        {
            /* To Avoid this error:
             * Unhandled Exception: System.NullReferenceException: Object reference not set to an instance of an object.
             * at elvezo.ServerUtils.CreateServerLog()
             */
        }
    }

    /// <summary>
    /// Serializes log appends from ServerLogWrite; CreateServerLog writes without taking it.
    /// </summary>
    private static ReaderWriterLock _ServerLogFileLock = new ReaderWriterLock();

    /// <summary>
    /// Maps the event type to a one-character tag for the log line, with ? for any unlisted type.
    /// </summary>
    private static string GetMark(elvezo.Helper.LogEventType _let)
    {
        switch (_let)
        {
            case elvezo.Helper.LogEventType.Information:
                return "i";
            case elvezo.Helper.LogEventType.Warning:
                return "!";
            case elvezo.Helper.LogEventType.Error:
                return "e";
            case elvezo.Helper.LogEventType.DEBUG:
                return "d";
            default:
                return "?";
        }
    }

    /// <summary>
    /// Logs msg at Information level by forwarding to the overload below.
    /// </summary>
    public static void ServerLogWrite(string msg, [CallerFilePath] string file = "",
        [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
    {
        ServerLogWrite(elvezo.Helper.LogEventType.Information, msg, file, member, line);
    }

    /// <summary>
    /// Until CreateServerLog has set the path, the FileStream constructor throws on the empty path
    /// and the message is silently discarded.
    /// </summary>
    public static void ServerLogWrite(elvezo.Helper.LogEventType eventType,
        string msg,
        [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
    {
        // The timestamp is local time, formatted with the current culture.
        string logs = string.Format("[{0}] [{1}] {2}", DateTime.Now, GetMark(eventType), msg);

        try
        {
            // Waits at most 100 ms; on timeout the exception is swallowed and the line is lost,
            // and the ReleaseWriterLock in finally then fails on a lock that is not held, which is
            // also swallowed.
            _ServerLogFileLock.AcquireWriterLock(100);

            // Delete old file logs.
            using (FileStream fs = new FileStream(_ServerLogPath, FileMode.OpenOrCreate, FileAccess.ReadWrite))
            {
                // The same 20 MiB cap as CreateServerLog, checked before every append.
                if (fs.Length > 20971520)
                {
                    fs.SetLength(0);
                }
            }

            StreamWriter sw = File.AppendText(_ServerLogPath);

            try
            {
                sw.WriteLine(logs);
                sw.Close();
            }
            finally
            {
                if (sw != null)
                {
                    ((IDisposable)sw).Dispose();
                }
            }
        }
        catch
        {
            /* To Avoid this error:
             * Unhandled Exception: System.NullReferenceException: Object reference not set to an instance of an object.
             * at elvezo.ServerUtils.ServerLogWrite(String msg)
             */
        }
        finally
        {
            try
            {
                _ServerLogFileLock.ReleaseWriterLock();
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// searchPattern holds several patterns separated by '|', for example LAN-*.key|LAN-*.xml gives
    /// two Directory.GetFiles calls, and patterns that overlap list a file twice. Only paths ending
    /// in .key are returned.
    /// </summary>
    public static string[] GetFiles(string path, string searchPattern, SearchOption searchOption)
    {
        string[] searchPatterns = searchPattern.Split('|');

        List<string> allFiles = new List<string>();
        List<string> renamedFiles = new List<string>();

        foreach (string pattern in searchPatterns)
        {
            allFiles.AddRange(Directory.GetFiles(path, pattern, searchOption));
        }

        foreach (string file in allFiles)
        {
            string fileName = Path.GetFileName(file);

            /*
             * If we found a user key file (with prod prefix 'Lic-'), rename them
             * to have a '.key' extension, this is to prevent WinRAR reading it.
             */
            if (fileName.StartsWith("Lic-") && fileName.ToLower().EndsWith(".xml"))
            {
                // A name starting with Lic- (case-sensitive) and ending in .xml (any case) is
                // renamed to .key; if the rename fails it is logged and the file is left out of
                // the result.
                try
                {
                    string newFile = file.Replace(".xml", ".key");
                    File.Move(file, newFile);
                    renamedFiles.Add(newFile);
                }
                catch (Exception ex)
                {
                    ServerLogWrite(elvezo.Helper.LogEventType.Error, ex.ToString());
                }
            }
            else if (file.ToLower().EndsWith(".key"))
            {
                // Files already ending in .key (any case) are returned unchanged; every other
                // match is dropped from the result.
                renamedFiles.Add(file);
            }
        }

        return renamedFiles.ToArray();
    }

    /*
     * FOR WINRAR VERSION, WINRAR FORMAT
     *
     * <User>
     *  <LicenseID>2</LicenseID>
     *  <UserID>User ID</UserID>
     *  <DeviceType>USB</DeviceType>
     *  <Key>Encrypted Key</Key>
     *  <CreatedDate>2014-10-10 18:34:36</CreatedDate>
     *  <ModifiedDate>2014-10-10 18:34:36</ModifiedDate>
     * </User>
     */
    public static elvezo.License.License RescanKeyFileForServer(string licPath)
    {
        // Stays null, and null is returned, when loading fails, there is no /User root, or
        // DeviceType is not USB, iLok or LAN. If a later step throws, the partly filled object is
        // still returned.
        elvezo.License.License license = null;

        try
        {
            Console2.WriteLine("RescanKeyFile - 01 - Start", false);

            //* 1. Read XML file
            XmlDocument xDoc = new XmlDocument();
            // A missing or malformed file throws here and is caught below, before any license
            // object exists.
            xDoc.Load(licPath);

            Console2.WriteLine("RescanKeyFile - 02", false);

            //* 2. Load XML nodes
            XmlNodeList nodes = xDoc.SelectNodes("/User"); // Check for single user license

            // SelectNodes("/User") matches only a root element named User, so there is at most one
            // node.
            if (nodes.Count == 0)
            {
                Console2.WriteLine("RescanKeyFile - 03 - End", false);
                return null;
            }

            Console2.WriteLine("RescanKeyFile - 04", false);
            XmlNode node = nodes[0]; // We can only have a single user in the license.

            //* 3. Create license.
            if (System.Convert.ToString(node["DeviceType"].InnerText) == "USB")
            {
                Console2.WriteLine("RescanKeyFile - 05 - USB License", false);
                license = new License.UsbLicense();

                string raw_data = License.RSACrypto.Decrypt(node["Key"].InnerText);
                // Decrypted fields split on ':' are read as [1] version number, [2] device serial,
                // [3] subscription type, [4] end date and [5] server add-on; [0] is not read.
                // Fewer than six fields throws IndexOutOfRangeException.
                string[] strs = raw_data.Split(':');

                license.License_Key = node["Key"].InnerText;
                license.LicenseID = node["LicenseID"].InnerText;
                license.UserID = node["UserID"].InnerText;
                license.Version = License.License.GetVersionFromNumber(strs[1]);
                license.LicensePath = licPath;

                license.DeviceSerial = strs[2].Replace("/", "");
                license.SubscriptionType = License.License.GetSubscriptionType(strs[3]);
                // Adding 23.9 hours moves the end to 23:54 on the parsed day, so the license lasts
                // through most of that day.
                license.SubscriptionEnd =
                    DateTime.ParseExact(strs[4], "MM-dd-yyyy", System.Globalization.CultureInfo.InvariantCulture)
                        .AddHours(23.9);
                // Only the exact uppercase strings NO and YES map to NO and YES; any other value,
                // including yes, becomes LOCK.
                license.ServerAddOn = strs[5] == "NO"
                    ? SERVER_ADDON.NO
                    : (strs[5] == "YES" ? SERVER_ADDON.YES : SERVER_ADDON.LOCK);
                license.Scan();
            }
            else if (System.Convert.ToString(node["DeviceType"].InnerText) == "iLok")
            {
                Console2.WriteLine("RescanKeyFile - 09 - iLok License", false);
                license = new License.iLokLicense();

                // The iLok branch parses the same decrypted field layout as the USB branch.
                string raw_data = License.RSACrypto.Decrypt(node["Key"].InnerText);
                string[] strs = raw_data.Split(':');

                license.License_Key = node["Key"].InnerText;
                license.LicenseID = node["LicenseID"].InnerText;
                license.UserID = node["UserID"].InnerText;
                license.Version = License.License.GetVersionFromNumber(strs[1]);
                license.LicensePath = licPath;

                license.DeviceSerial = strs[2].Replace("/", "");
                license.SubscriptionType = License.License.GetSubscriptionType(strs[3]);
                license.SubscriptionEnd =
                    DateTime.ParseExact(strs[4], "MM-dd-yyyy", System.Globalization.CultureInfo.InvariantCulture)
                        .AddHours(23.9);
                license.ServerAddOn = strs[5] == "NO"
                    ? SERVER_ADDON.NO
                    : (strs[5] == "YES" ? SERVER_ADDON.YES : SERVER_ADDON.LOCK);
                license.Scan();
            }
            else if (System.Convert.ToString(node["DeviceType"].InnerText) == "LAN")
            {
                Console2.WriteLine("RescanKeyFile - 12 - LAN License", false);
                license = new License.LANLicense();
                license.LicensePath = licPath;

                // LAN files are not decrypted here: Serial and Key are copied verbatim, with Key
                // going to Key rather than License_Key.
                license.DeviceSerial = System.Convert.ToString(node["Serial"].InnerText);
                license.Key = System.Convert.ToString(node["Key"].InnerText);
                // Data is optional; without it License_Key keeps whatever the LANLicense
                // constructor set.
                if (node["Data"] != null)
                {
                    license.License_Key = System.Convert.ToString(node["Data"].InnerText);
                }

                license.Scan();
            }
        }
        catch (Exception ex)
        {
            /* Not sure why the 'Version' node information causes a null exception
             * when the top for loop iterations are done.
             * 
             * Object reference not set to an instance of an object.
               at LicenseClient.RescanKeyFile(String licPath)
            */

            Console2.WriteLine(
                "RescanKeyFile - 17 " + ex.Message, true);
        }
        finally
        {
            // The summary is printed for any non-null result, including one that is only partly
            // filled after an exception.
            if (license != null)
            {
                Console2.WriteLine(
                    "Device Type: " + license.DeviceType.ToString() + Environment.NewLine +
                    "Version: " + license.Version.ToString() + Environment.NewLine +
                    "Ended: " + license.SubscriptionEnd.ToString() + Environment.NewLine +
                    "Status:" + license.LicenseStatus, true);
            }
        }

        Console2.WriteLine("RescanKeyFile - 18 - End", false);
        return license;
    }

    public static IList<elvezo.License.License> RescanServerAllKeyFile(string licFolder)
    {
        Console2.WriteLine("Scan License Start >>>>>>>>>>>>>>>>>>>>", true);
        Console2.WriteLine("License Folder: " + licFolder, true);

        // Collects every parsable license from the top level of licFolder. If an exception
        // escapes, the remaining files are skipped, but the licenses already parsed are still
        // sorted and returned.
        List<elvezo.License.License> licenses = new List<elvezo.License.License>();

        try
        {
            List<string> fileNames =
                new List<string>(GetFiles(licFolder, "LAN-*.key|LAN-*.xml", SearchOption.TopDirectoryOnly));

            if (fileNames.Count == 0)
            {
                Console2.WriteLine("License File NOT Found!", true);
            }
            else
            {
                if (fileNames.Count == 1)
                {
                    Console2.WriteLine($"Found {fileNames.Count} License File!", true);
                }
                else
                {
                    Console.WriteLine($"Found {fileNames.Count} License Files!");
                }
            }

            Console2.WriteLine("Checking License Files...", true);
            foreach (string file in fileNames)
            {
                Console2.WriteLine("File: " + file, true);

                elvezo.License.License license = RescanKeyFileForServer(file);
                if (license != null)
                {
                    // Only a license whose status is still Available is downgraded: Lifetime
                    // becomes Ended and every other type becomes Expired.
                    if (IsExpiredForServer(license.SubscriptionType, license.SubscriptionEnd) && license.LicenseStatus == LICENSE_STATUS.Available)
                    {
                        if (license.SubscriptionType == SUBSCRIPTION_TYPE.Lifetime)
                        {
                            license.LicenseStatus = LICENSE_STATUS.Ended;
                        }
                        else
                        {
                            license.LicenseStatus = LICENSE_STATUS.Expired;
                        }
                    }

                    licenses.Add(license);
                }
            }

            Console2.WriteLine("Check License Finished!", true);
        }
        catch (Exception ex)
        {
            Console2.WriteLine("Exception: " + ex.Message, true);
        }

        // Sorts by DeviceType enum value in ascending order; List.Sort is not stable, so licenses
        // of the same type may not keep their file order.
        licenses.Sort((x, y) =>
        {
            if (x.DeviceType > y.DeviceType)
                return 1;
            if (x.DeviceType < y.DeviceType)
                return -1;
            else
                return 0;
        });

        Console2.WriteLine("Scan License End <<<<<<<<<<<<<<<<<<<<", true);

        return licenses;
    }
}
