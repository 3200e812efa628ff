using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace elvezo.Helper
{
    /// <summary>
    /// Receives the log lines while the deep debug log is on (the app's log panel).
    /// </summary>
    public interface DebugListener
    {
        void Write(string message);
        void WriteLine(string message);
    }

    /// <summary>
    /// Shared helpers of every part: the log file, the app's folders, the machine's identity,
    /// server addresses and small file and text tools. What needs the app's own state is handed
    /// in by the app (the delegates and properties it sets).
    /// </summary>
    public static partial class Utils
    {
        #region // Logging

        private static readonly object _logLock = new object();

        /// <summary>Set by the app while its deep debug log is on.</summary>
        public static bool IsDebugLog { get; set; }

        /// <summary>The app's version, written into the log's information block.</summary>
        public static string Version { get; set; } = "";

        /// <summary>Where log lines also go while the deep debug log is on.</summary>
        public static DebugListener Listeners { get; set; }

        /// <summary>The app's log file: Debug.log in the document folder.</summary>
        public static string GetLogFilePath()
        {
            return Path.Combine(GetDocumentFolder(), "Debug.log");
        }

        public static void LogWrite(string msg, [CallerFilePath] string file = "",
            [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            LogWrite(LogEventType.Information, msg, file, member, line);
        }

        /// <summary>
        /// Writes one dated line, "[date] [kind] message (file:member:line)", to the log file, and
        /// hands it to the listener while the deep log is on.
        /// </summary>
        public static void LogWrite(LogEventType eventType, string msg, [CallerFilePath] string file = "",
            [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            string text = FormatLine(eventType, msg, file, member, line);
            WriteLine(GetLogFilePath(), text);
            if (IsDebugLog)
            {
                Listeners?.WriteLine(text);
            }
        }

        /// <summary>
        /// The deep debug log: written to the log file and the listener only while it is on.
        /// </summary>
        public static void DeepLogWrite(string msg, [CallerFilePath] string file = "",
            [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            DeepLogWrite(LogEventType.Debug, msg, file, member, line);
        }

        public static void DeepLogWrite(LogEventType eventType, string msg, [CallerFilePath] string file = "",
            [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            if (!IsDebugLog)
            {
                return;
            }
            string text = FormatLine(eventType, msg, file, member, line);
            WriteLine(GetLogFilePath(), text);
            Listeners?.WriteLine(text);
        }

        /// <summary>
        /// Deep log line without the caller's place.
        /// </summary>
        public static void DeepLogWriteSimple(string msg)
        {
            if (!IsDebugLog)
            {
                return;
            }
            string text = string.Format("[{0:yyyy-MM-dd HH:mm:ss.fff}] {1}", DateTime.Now, msg);
            WriteLine(GetLogFilePath(), text);
            Listeners?.WriteLine(text);
        }

        /// <summary>
        /// The user's log (User.log in the document folder): results the user is pointed to.
        /// </summary>
        public static void UserLogWrite(string msg, [CallerFilePath] string file = "",
            [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            UserLogWrite(LogEventType.Information, msg, file, member, line);
        }

        public static void UserLogWrite(LogEventType eventType, string msg, [CallerFilePath] string file = "",
            [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            WriteLine(Path.Combine(GetDocumentFolder(), "User.log"),
                string.Format("[{0:yyyy-MM-dd HH:mm:ss}] [{1}] {2}", DateTime.Now, eventType, msg));
            LogWrite(eventType, msg, file, member, line);
        }

        /// <summary>
        /// Writes the app's and the machine's information block to the log (to the deep log with
        /// isDeep).
        /// </summary>
        public static void WriteAllInfo(bool isDeep = false)
        {
            var lines = new List<string>
            {
                "============= System Info =================",
                "App Version: " + Version,
                "Build Date: " + GetBuildDate().ToString("yyyy.MM.dd"),
                "OS: " + RuntimeInformation.OSDescription + " (" + RuntimeInformation.OSArchitecture + ")",
                ".NET: " + RuntimeInformation.FrameworkDescription,
                "Machine: " + Environment.MachineName,
                "User: " + Environment.UserName,
                "MAC Address: " + GetMACAddress(),
                "App Data: " + GetAppDataPath(),
                "Documents: " + GetDocumentFolder(),
                "===========================================",
            };
            foreach (string l in lines)
            {
                if (isDeep)
                {
                    DeepLogWriteSimple(l);
                }
                else
                {
                    LogWrite(LogEventType.Information, l);
                }
            }
        }

        public static string srcfilename([CallerFilePath] string file = "") => file;
        public static string srcmethod([CallerMemberName] string member = "") => member;
        public static int srcline([CallerLineNumber] int line = 0) => line;

        public static string GetCurrentMethodName([CallerMemberName] string member = "") => member;

        private static string FormatLine(LogEventType eventType, string msg, string file, string member, int line)
        {
            string place = string.IsNullOrEmpty(file) ? member : Path.GetFileName(file.Replace('\\', '/')) + ":" + member + ":" + line;
            return string.Format("[{0:yyyy-MM-dd HH:mm:ss.fff}] [{1}] {2} ({3})", DateTime.Now, eventType, msg, place);
        }

        private static void WriteLine(string path, string text)
        {
            lock (_logLock)
            {
                try
                {
                    var info = new FileInfo(path);
                    // A log past 20 MiB starts again.
                    if (info.Exists && info.Length > 20971520)
                    {
                        File.WriteAllText(path, "");
                    }
                    File.AppendAllText(path, text + Environment.NewLine);
                }
                catch (Exception)
                {
                    // The log must never stop the caller.
                }
            }
        }

        #endregion

        #region // Operating system

        public static bool IsMacOS() => OperatingSystem.IsMacOS();

        public static bool IsWindowsOS() => OperatingSystem.IsWindows();

        /// <summary>Called at the app's start: makes the app's folders.</summary>
        public static void Init()
        {
            GetAppDataPath();
            GetDocumentFolder();
            GetAppDatabasePath();
            GetAppSharedDatabasePath();
            GetAppRemoteDatabasePath();
            GetLicenseFolder();
        }

        /// <summary>Build date of the running program: the write time of its main file.</summary>
        public static DateTime GetBuildDate()
        {
            Assembly assembly = Assembly.GetEntryAssembly() ?? typeof(Utils).Assembly;
            string location = assembly.Location;
            if (string.IsNullOrEmpty(location) || !File.Exists(location))
            {
                location = Path.Combine(AppContext.BaseDirectory, (assembly.GetName().Name ?? "") + ".dll");
            }
            return File.Exists(location) ? File.GetLastWriteTime(location) : DateTime.Today;
        }

        /// <summary>Build date of another program (file or app folder); null when it is not there.</summary>
        public static DateTime? GetBuildDate(string path)
        {
            if (File.Exists(path))
            {
                return File.GetLastWriteTime(path);
            }
            if (Directory.Exists(path))
            {
                string plist = Path.Combine(path, "Contents", "Info.plist");
                return File.Exists(plist) ? File.GetLastWriteTime(plist) : Directory.GetLastWriteTime(path);
            }
            return null;
        }

        #endregion

        #region // Machine identity and network

        private static string _MACAddress = "";

        /// <summary>
        /// This machine's MAC address (12 upper-case hex digits) from its first working physical
        /// interface; with none, a stable id made from the machine and user names.
        /// </summary>
        public static string GetMACAddress()
        {
            if (_MACAddress.Length > 0)
            {
                return _MACAddress;
            }
            string mac = GetMACAddresses().FirstOrDefault();
            if (string.IsNullOrEmpty(mac))
            {
                byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName + "/" + Environment.UserName));
                mac = Convert.ToHexString(hash, 0, 6);
            }
            _MACAddress = mac;
            return _MACAddress;
        }

        /// <summary>The MAC addresses of this machine's interfaces, the working ones first.</summary>
        public static List<string> GetMACAddresses()
        {
            var list = new List<string>();
            try
            {
                var nics = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                                && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                    .OrderBy(n => n.OperationalStatus == OperationalStatus.Up ? 0 : 1)
                    .ThenBy(n => n.Name, StringComparer.Ordinal);
                foreach (NetworkInterface nic in nics)
                {
                    byte[] bytes = nic.GetPhysicalAddress().GetAddressBytes();
                    if (bytes.Length == 6 && bytes.Any(b => b != 0))
                    {
                        string mac = Convert.ToHexString(bytes);
                        if (!list.Contains(mac))
                        {
                            list.Add(mac);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogWrite(LogEventType.Warning, "GetMACAddresses: " + ex.Message);
            }
            return list;
        }

        /// <summary>First IPv4 address of this host; throws when there is none.</summary>
        public static string GetLocalIPAddress()
        {
            var host = Dns.GetHostEntry(Dns.GetHostName());
            foreach (IPAddress ip in host.AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    return ip.ToString();
                }
            }
            throw new Exception("No network adapters with an IPv4 address in the system!");
        }

        /// <summary>
        /// The LAN IPv4 address of this machine from its working interfaces; "127.0.0.1" when it
        /// has none.
        /// </summary>
        public static string GetLocalIPAddress2()
        {
            try
            {
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    {
                        continue;
                    }
                    foreach (UnicastIPAddressInformation addr in nic.GetIPProperties().UnicastAddresses)
                    {
                        if (addr.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(addr.Address))
                        {
                            return addr.Address.ToString();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogWrite(LogEventType.Warning, "GetLocalIPAddress2: " + ex.Message);
            }
            return IPAddress.Loopback.ToString();
        }

        /// <summary>
        /// True when an internet address answers. With isShowDialog the failure is also reported
        /// through ShowMessage.
        /// </summary>
        public static async Task<bool> CheckInternetAsync(bool isShowDialog = true)
        {
            try
            {
                using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) })
                using (var response = await client.GetAsync(InternetCheckUrl, HttpCompletionOption.ResponseHeadersRead))
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                LogWrite(LogEventType.Warning, "CheckInternetAsync: " + ex.Message);
                if (isShowDialog)
                {
                    ShowMessage(LogEventType.Warning, "No Internet Connection:", "Please check your internet connection and try again.");
                }
                return false;
            }
        }

        /// <summary>The address CheckInternetAsync tries; ELVEZO_INTERNET_CHECK_URL replaces it.</summary>
        private static string InternetCheckUrl =>
            Environment.GetEnvironmentVariable("ELVEZO_INTERNET_CHECK_URL") is string url && url.Length > 0
                ? url : "https://www.google.com/generate_204";

        #endregion

        #region // Volumes

        /// <summary>
        /// A stable id of the volume that holds the given drive or path: the volume serial number on
        /// Windows, the file-system UUID (or the device) of its mount elsewhere.
        /// </summary>
        public static string GetVolumeSerialNumber(string drive)
        {
            try
            {
                if (OperatingSystem.IsWindows())
                {
                    string root = drive.Length == 1 ? drive + ":\\" : Path.GetPathRoot(drive);
                    var sb = new StringBuilder(261);
                    var fs = new StringBuilder(261);
                    if (GetVolumeInformation(root, sb, sb.Capacity, out uint serial, out _, out _, fs, fs.Capacity))
                    {
                        return serial.ToString("X8");
                    }
                    return "";
                }

                string mount = GetMountPoint(drive, out string device);
                if (device.StartsWith("/dev/"))
                {
                    string byUuid = "/dev/disk/by-uuid";
                    if (Directory.Exists(byUuid))
                    {
                        foreach (string link in Directory.GetFiles(byUuid))
                        {
                            var target = new FileInfo(link).ResolveLinkTarget(true);
                            if (target != null && target.FullName == device)
                            {
                                return Path.GetFileName(link).ToUpperInvariant();
                            }
                        }
                    }
                }
                // No UUID known: an id made from the device and mount names.
                byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(device + "|" + mount));
                return Convert.ToHexString(hash, 0, 4);
            }
            catch (Exception ex)
            {
                LogWrite(LogEventType.Warning, "GetVolumeSerialNumber: " + ex.Message);
                return "";
            }
        }

        /// <summary>The mount point (and its device) that holds path; "/" when nothing closer.</summary>
        private static string GetMountPoint(string path, out string device)
        {
            device = "";
            string full = Path.GetFullPath(string.IsNullOrEmpty(path) ? "/" : path);
            string best = "/";
            if (File.Exists("/proc/self/mounts"))
            {
                foreach (string line in File.ReadAllLines("/proc/self/mounts"))
                {
                    string[] parts = line.Split(' ');
                    if (parts.Length < 2)
                    {
                        continue;
                    }
                    string mp = parts[1].Replace("\\040", " ");
                    bool under = full == mp || full.StartsWith(mp.TrimEnd('/') + "/");
                    if (under && mp.Length >= best.Length)
                    {
                        best = mp;
                        device = parts[0];
                    }
                }
                return best;
            }
            foreach (DriveInfo d in DriveInfo.GetDrives())
            {
                string mp = d.Name;
                if ((full == mp || full.StartsWith(mp.TrimEnd('/') + "/")) && mp.Length >= best.Length)
                {
                    best = mp;
                    device = d.Name;
                }
            }
            return best;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetVolumeInformation(string rootPathName, StringBuilder volumeNameBuffer, int volumeNameSize,
            out uint volumeSerialNumber, out uint maximumComponentLength, out uint fileSystemFlags,
            StringBuilder fileSystemNameBuffer, int nFileSystemNameSize);

        #endregion

        #region // Files

        /// <summary>Packs the given files (flat, by name) into a new zip file at zipPath.</summary>
        public static bool CreateZipFile(IEnumerable<string> files, string zipPath)
        {
            try
            {
                if (File.Exists(zipPath))
                {
                    File.Delete(zipPath);
                }
                string dir = Path.GetDirectoryName(zipPath);
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                using (ZipArchive zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
                {
                    foreach (string file in files)
                    {
                        if (File.Exists(file))
                        {
                            zip.CreateEntryFromFile(file, Path.GetFileName(file));
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                LogWrite(LogEventType.Error, "CreateZipFile: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Splits an old comma-separated list of folders. A comma only separates where the next
        /// part starts a new path, so folder names that hold commas stay whole.
        /// </summary>
        public static List<string> SplitPaths(string paths)
        {
            var result = new List<string>();
            if (string.IsNullOrEmpty(paths))
            {
                return result;
            }
            var current = new StringBuilder();
            string[] parts = paths.Split(',');
            for (int i = 0; i < parts.Length; i++)
            {
                if (i > 0 && StartsPath(parts[i]))
                {
                    AddPath(result, current.ToString());
                    current.Clear();
                }
                else if (i > 0)
                {
                    current.Append(',');
                }
                current.Append(parts[i]);
            }
            AddPath(result, current.ToString());
            return result;
        }

        private static bool StartsPath(string s)
        {
            string t = s.TrimStart();
            return t.StartsWith("/") || t.StartsWith("\\\\") || t.StartsWith("<-") || Encryption.IsEncrypt(t)
                   || Encryption.IsHttpFile(t) || (t.Length >= 2 && char.IsLetter(t[0]) && t[1] == ':');
        }

        private static void AddPath(List<string> list, string path)
        {
            string p = path.Trim();
            if (p.Length > 0)
            {
                list.Add(p);
            }
        }

        /// <summary>
        /// Removes the junk files of databases from folder: without a pattern, the side files
        /// (-loc, -rem, -shm, -wal, -lock, -journal) whose database file is gone; with a pattern,
        /// every file in the folder that matches it. The databases themselves stay.
        /// </summary>
        public static void RemoveJunkDBFiles(string folder, string pattern = null)
        {
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            {
                return;
            }
            if (pattern != null)
            {
                foreach (string file in Directory.GetFiles(folder, pattern, SearchOption.TopDirectoryOnly))
                {
                    File.Delete(file);
                }
                return;
            }
            foreach (string file in Directory.GetFiles(folder, "*.db-*", SearchOption.TopDirectoryOnly))
            {
                string name = Path.GetFileName(file);
                string suffix = JunkSuffixes.FirstOrDefault(s => name.EndsWith(s, StringComparison.Ordinal));
                if (suffix == null)
                {
                    continue;
                }
                string db = file.Substring(0, file.Length - suffix.Length);
                if (File.Exists(db))
                {
                    continue;
                }
                try
                {
                    File.Delete(file);
                    DeepLogWrite("RemoveJunkDBFiles: deleted " + file);
                }
                catch (Exception ex)
                {
                    LogWrite(LogEventType.Warning, "RemoveJunkDBFiles: " + ex.Message);
                }
            }
        }

        private static readonly string[] JunkSuffixes = { "-loc", "-rem", "-shm", "-wal", "-lock", "-journal" };

        /// <summary>
        /// Files in path matching any of the '|'-separated patterns, each file once.
        /// </summary>
        public static string[] GetFiles(string path, string searchPattern, SearchOption searchOption)
        {
            var files = new List<string>();
            foreach (string sp in searchPattern.Split('|'))
            {
                foreach (string f in Directory.GetFiles(path, sp, searchOption))
                {
                    if (!files.Contains(f))
                    {
                        files.Add(f);
                    }
                }
            }
            return files.ToArray();
        }

        #endregion

        #region // Server addresses

        /// <summary>The cloud-pack servers the user can choose from, by name.</summary>
        public static readonly string[] CloudPackServers = { "US East", "US West", "EU Central", "AP Northeast" };

        /// <summary>The servers' names as older settings stored them by index.</summary>
        public static readonly string[] ServerNameOldList = CloudPackServers;

        private static readonly string[] CloudPackRegions = { "us-east-1", "us-west-1", "eu-central-1", "ap-northeast-1" };

        /// <summary>
        /// The cloud-pack file server of the chosen server name. ELVEZO_CLOUD_SERVER_URL replaces
        /// the address (a local stand-in server).
        /// </summary>
        public static string GetServerUrl(string serverName) => GetBucketUrl(serverName, "cloudpacks");

        public static string GetServerUrlForBBC(string serverName) => GetBucketUrl(serverName, "bbc");

        public static string GetServerUrlForEVLEDEX(string serverName) => GetBucketUrl(serverName, "evledex");

        private static string GetBucketUrl(string serverName, string bucket)
        {
            string over = Environment.GetEnvironmentVariable("ELVEZO_CLOUD_SERVER_URL");
            if (!string.IsNullOrEmpty(over))
            {
                return over.TrimEnd('/') + "/" + bucket;
            }
            int idx = Array.IndexOf(CloudPackServers, serverName);
            string region = CloudPackRegions[idx < 0 ? 0 : idx];
            return $"https://s3.{region}.wasabisys.com/{bucket}-{region}";
        }

        /// <summary>
        /// Maps a local path of a cloud pack's sound onto its place on the server: the part from the
        /// pack's SKU folder on, under the pack's folder (the free folder "_000" for free packs).
        /// Gives "" when the path holds no SKU folder.
        /// </summary>
        public static string ReMappingPath(string serverName, string path, string sku, bool isFree, bool isEVLEDEX)
        {
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(sku))
            {
                return "";
            }
            string p = path.Replace('\\', '/');
            int idx = p.IndexOf("/" + sku + "/", StringComparison.OrdinalIgnoreCase);
            if (idx < 0)
            {
                if (!p.EndsWith("/" + sku, StringComparison.OrdinalIgnoreCase))
                {
                    return "";
                }
                idx = p.Length - sku.Length - 1;
            }
            string tail = p.Substring(idx + 1);
            string baseUrl = isEVLEDEX ? GetServerUrlForEVLEDEX(serverName) : GetServerUrl(serverName);
            string pack = isFree ? "_000" : sku.Split('-')[0];
            return baseUrl + "/" + pack + "/" + tail;
        }

        #endregion
    }
}
