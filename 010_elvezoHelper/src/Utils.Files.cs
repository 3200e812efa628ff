/*
 * Classifies sound files by extension, builds the app's subfolders, keeps per-user EULA marks, and
 * probes files, volumes, processes, databases and network hosts. The folder getters build on
 * GetDocumentFolder, GetAppDataPath or the cloud-pack root, and pass through EnsureFolder, so each
 * call creates any missing folder and follows the external-settings redirection. Most probes catch
 * their exceptions, log them and return a neutral value (false, "" or -1), so callers test the
 * result instead of catching. EULA agreement is only a marker file, so IsAgreeOnEULA, AddEULA and
 * DontAgreeOnEULA must all build its name through EulaMark.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace elvezo.Helper
{
    /// <summary>
    /// File, folder, sound-file and network helpers of the app.
    /// </summary>
    public static partial class Utils
    {
        /// <summary>File-name prefix of the images drawn for offline files.</summary>
        public const string PrefixOfflineWaveImage = "OfflineWave_";

        #region // Sound files

        /// <summary>
        /// Null becomes "" before Path.GetExtension, and the result is lowercased, so every
        /// is...File test below is case-insensitive and gives false on null: "Take1.WAV" gives
        /// ".wav".
        /// </summary>
        private static string Ext(string path) => (Path.GetExtension(path ?? "") ?? "").ToLowerInvariant();

        public static bool isWaveFile(string path) => Ext(path) is ".wav" or ".wave" or ".bwf";

        public static bool isAiffFile(string path) => Ext(path) is ".aif" or ".aiff" or ".aifc";

        public static bool isFlacFile(string path) => Ext(path) == ".flac";

        public static bool isMP3File(string path) => Ext(path) == ".mp3";

        /// <summary>Uncompressed PCM files: WAV and AIFF.</summary>
        public static bool isUnCompressedFile(string path) => isWaveFile(path) || isAiffFile(path);

        /// <summary>Temporary files: ".tmp" or a name starting with "~" or "._".</summary>
        public static bool isTempFile(string path)
        {
            string name = Path.GetFileName(path ?? "");
            // A file counts as temporary by its extension or by its name prefix: "~Take1.wav" and
            // "._Take1.wav" are temporary even though their extension is a sound one.
            return Ext(path) == ".tmp" || name.StartsWith("~") || name.StartsWith("._");
        }

        /// <summary>The file extension of a sound type name: "WAV" gives ".wav", "AIFF" ".aif".</summary>
        public static string GetExtensionFromType(string type)
        {
            // Null, empty and whitespace all become "" and return "" from that case. This is why
            // the default branch can trim and lowercase type without a null check.
            switch ((type ?? "").Trim().ToUpperInvariant())
            {
                case "WAV":
                case "WAVE":
                case "BWF":
                    return ".wav";
                case "AIF":
                case "AIFF":
                case "AIFC":
                    return ".aif";
                case "FLAC":
                    return ".flac";
                case "MP3":
                    return ".mp3";
                case "OGG":
                    return ".ogg";
                case "M4A":
                    return ".m4a";
                case "":
                    return "";
                default:
                    // Unknown types pass through lowercased with a dot added: "CAF " gives ".caf".
                    return "." + type.Trim().ToLowerInvariant();
            }
        }

        #endregion

        #region // App folders

        /// <summary>
        /// Name kept as it stands; callers depend on it. The folder is under the data folder, so it
        /// moves with external settings.
        /// </summary>
        public static string GetTemPath() => EnsureFolder(Path.Combine(GetAppDataPath(), "Tmp"));

        /// <summary>A new file name in the app's temporary folder; no file is made: each caller writes its own,
        /// most under another extension.</summary>
        public static string GetTempFileName() => Path.Combine(GetTemPath(), Guid.NewGuid().ToString("N") + ".tmp");

        public static string GetTransferPathFolder() => EnsureFolder(Path.Combine(GetDocumentFolder(), "Transfer"));

        public static string GetTaglistFolder() => EnsureFolder(Path.Combine(GetDocumentFolder(), "Taglists"));

        public static string GetCollectionsFolder() => EnsureFolder(Path.Combine(GetDocumentFolder(), "Collections"));

        public static string GetPresetsFolder()
        {
            // Presets are looked up in the external settings location first (its Presets
            // subfolder). Only when no external location is active does the folder fall back to
            // Documents/elvezo/Presets.
            string ext = ExternalPath("Presets");
            return EnsureFolder(ext ?? Path.Combine(GetDocumentFolder(), "Presets"));
        }

        public static string GetVSTRackFolder() => EnsureFolder(Path.Combine(GetPresetsFolder(), "VSTRack"));

        public static string GetVSTMonitorFolder() => EnsureFolder(Path.Combine(GetPresetsFolder(), "VSTMonitor"));

        /// <summary>The scripts folder, or a file in it when sub is given.</summary>
        public static string GetScriptsFolder(string sub = "")
        {
            string folder = EnsureFolder(Path.Combine(GetDocumentFolder(), "Scripts"));
            // The file is joined with "/" rather than Path.Combine. Leading slashes are trimmed so
            // that an absolute-looking sub stays inside the folder: "/run.lua" gives
            // ".../Scripts/run.lua".
            return string.IsNullOrEmpty(sub) ? folder : folder + "/" + sub.TrimStart('/', '\\');
        }

        public static string GetScriptReaperFolder() => EnsureFolder(Path.Combine(GetScriptsFolder(), "Reaper"));

        /// <summary>Where Pro Tools is installed on this system ("" when it isn't).</summary>
        public static string GetProToolsPath()
        {
            string[] candidates = IsMacOS()
                ? new[] { "/Applications/Pro Tools.app", "/Applications/Avid/Pro Tools.app" }
                : new[] { @"C:\Program Files\Avid\Pro Tools\ProTools.exe" };
            // On macOS the candidates are .app bundles, which are folders, hence the
            // Directory.Exists test next to File.Exists. The first path found wins, in the order
            // listed.
            return candidates.FirstOrDefault(p => File.Exists(p) || Directory.Exists(p)) ?? "";
        }

        /// <summary>The cached icon of a pack family, or the default icon when there is none.</summary>
        public static string GetIconPathFromSKU(string sku, bool isFamily = true)
        {
            // With isFamily the SKU is cut at the first '-': "ABC-102" looks for "ABC.png", so
            // every pack of a family shares one icon. Without it, "ABC-102.png" is looked for.
            string name = (isFamily ? sku.Split('-')[0] : sku) + ".png";
            string path = Path.Combine(GetAppCPMIconsPath(), name);
            if (File.Exists(path))
            {
                return path;
            }
            // The fallback icon comes from the program folder and is returned without an existence
            // check.
            return Path.Combine(GetAppLocalPath(), "Assets", "CPM", "default.png");
        }

        /// <summary>The cached image of a pack ("" when it hasn't been downloaded).</summary>
        public static string GetImagePathFromSKU(string sku)
        {
            string path = Path.Combine(GetAppCPMImagesPath(), sku + ".png");
            return File.Exists(path) ? path : "";
        }

        /// <summary>Empties the cloud-pack temporary folder.</summary>
        public static void CleanupCPMTempPath()
        {
            // GetAppCPMTempPath creates the folder when missing, so the listings below never meet
            // a missing folder.
            string folder = GetAppCPMTempPath();
            foreach (string file in Directory.GetFiles(folder))
            {
                // Each failure is logged and skipped, so a file in use leaves only itself behind.
                try { File.Delete(file); } catch (Exception ex) { DeepLogWrite("CleanupCPMTempPath: " + ex.Message); }
            }
            foreach (string dir in Directory.GetDirectories(folder))
            {
                // Subfolders are removed recursively with their contents.
                try { Directory.Delete(dir, true); } catch (Exception ex) { DeepLogWrite("CleanupCPMTempPath: " + ex.Message); }
            }
        }

        /// <summary>A downloaded cloud file is complete when its ".fin" marker is there.</summary>
        public static bool DetermineLocalCloud(string path)
        {
            // The marker sits beside the file with only the extension changed: "Pack.zip" is
            // complete once "Pack.fin" exists.
            return !string.IsNullOrEmpty(path) && File.Exists(Path.ChangeExtension(path, ".fin"));
        }

        #endregion

        #region // EULA

        /// <summary>
        /// Marks live in the user's own EULA folder and are keyed by pack family, not by full SKU.
        /// Agreeing to "ABC-102" therefore also covers "ABC-205" for the same user.
        /// </summary>
        private static string EulaMark(string sku, string userId) =>
            Path.Combine(GetAppCPMUserEULAPath(userId), sku.Split('-')[0] + ".agreed");

        /// <summary>Whether the user agreed to the pack's EULA (always, when skip).</summary>
        public static bool IsAgreeOnEULA(string sku, string userId, bool skip = false)
        {
            // skip short-circuits the test, so no file is looked at, and no user folder is
            // created, when it is set.
            return skip || File.Exists(EulaMark(sku, userId));
        }

        /// <summary>Records that the user agreed; 200 when new, 201 when already recorded, -1 on failure.</summary>
        public static int AddEULA(string sku, string userId)
        {
            try
            {
                bool isNew = !File.Exists(EulaMark(sku, userId));
                // The mark is (re)written in either case. Its content is the agreement time in
                // UTC, round-trip ("o") format; only its existence is tested.
                File.WriteAllText(EulaMark(sku, userId), DateTime.UtcNow.ToString("o"));
                return isNew ? 200 : 201;
            }
            catch (Exception ex)
            {
                LogWrite(LogEventType.Error, "AddEULA: " + ex.Message);
                return -1;
            }
        }

        public static void DontAgreeOnEULA(string sku, string userId)
        {
            // Removing the mark is all it takes for IsAgreeOnEULA to give false again for the
            // whole family.
            string mark = EulaMark(sku, userId);
            if (File.Exists(mark))
            {
                File.Delete(mark);
            }
        }

        #endregion

        #region // Files

        /// <summary>True when another process holds the file open.</summary>
        public static bool IsFileLocked(string path)
        {
            // A missing file is reported as not locked.
            if (!File.Exists(path)) return false;
            try
            {
                // Opening for read/write with FileShare.None fails with an IOException whenever
                // any other handle is open, which is how a lock is detected.
                using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    return false;
                }
            }
            catch (IOException)
            {
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                // Lack of permission is not counted as a lock.
                return false;
            }
        }

        public static bool CopyFile(string source, string destination)
        {
            try
            {
                string dir = Path.GetDirectoryName(destination);
                // The destination folder is created first, so copying into a new folder works. An
                // existing destination file is overwritten.
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.Copy(source, destination, true);
                return true;
            }
            catch (Exception ex)
            {
                LogWrite(LogEventType.Error, "CopyFile: " + ex.Message);
                return false;
            }
        }

        /// <summary>Writes the stream's bytes to path (with append, added at its end).</summary>
        public static void App_Save_File_path(Stream stream, string path, bool append)
        {
            string p = NormalizePathSlashesPlatform(path);
            // The parent folder is created before the stream opens.
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            using (var fs = new FileStream(p, append ? FileMode.Append : FileMode.Create, FileAccess.Write))
            {
                // Seekable streams are rewound so that the whole content is written even if it was
                // read before. A non-seekable stream is copied from wherever it stands.
                if (stream.CanSeek) stream.Position = 0;
                stream.CopyTo(fs);
            }
        }

        /// <summary>The folder itself when it exists, else the nearest existing parent or the documents.</summary>
        public static string SetFolderPath(string path)
        {
            string p = path;
            // Walks up one level at a time: for "/a/b/c" where only "/a" exists, the result is
            // "/a". When nothing on the way exists, GetDirectoryName eventually gives null or "",
            // and the document folder is used.
            while (!string.IsNullOrEmpty(p) && !Directory.Exists(p))
            {
                p = Path.GetDirectoryName(p);
            }
            return string.IsNullOrEmpty(p) ? GetDocumentFolder() : p;
        }

        public static bool IsProcessRunnning(string name)
        {
            try
            {
                // The match is a case-insensitive substring: "tools" matches a process named
                // "ProTools".
                return Process.GetProcesses().Any(p =>
                {
                    // The inner catch exists because reading the name of a process that has just
                    // exited can throw. Such a process counts as no match instead of ending the
                    // search.
                    try { return p.ProcessName.Contains(name, StringComparison.OrdinalIgnoreCase); }
                    catch { return false; }
                });
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>The id kept in a database's DatabaseInfo table ("" when it has none).</summary>
        public static string GetDatabaseUUID(string dbPath)
        {
            try
            {
                if (!File.Exists(dbPath)) return "";
                // The database is opened read-only and without pooling, so the file isn't held
                // open once the connection is disposed.
                var builder = new SqliteConnectionStringBuilder { DataSource = dbPath, Mode = SqliteOpenMode.ReadOnly, Pooling = false };
                using (var conn = new SqliteConnection(builder.ToString()))
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name='DatabaseInfo'";
                        // The table is looked up in sqlite_master first, so a database without
                        // DatabaseInfo gives "" rather than a query error. The same command is
                        // then reused for the UUID.
                        if (cmd.ExecuteScalar() == null) return "";
                        cmd.CommandText = "SELECT UUID FROM DatabaseInfo LIMIT 1";
                        return cmd.ExecuteScalar()?.ToString() ?? "";
                    }
                }
            }
            catch (Exception ex)
            {
                LogWrite(LogEventType.Warning, "GetDatabaseUUID: " + ex.Message);
                return "";
            }
        }

        /// <summary>A port for sharing a database, the same for the same name (10000-59999).</summary>
        public static int GetUniquePort(string name)
        {
            // FNV-1a style hash over the lowercased name, so "Music" and "music" get the same
            // port. The uint multiplication wraps modulo 2^32 in C#'s default unchecked context.
            uint h = 2166136261;
            foreach (char c in (name ?? "").ToLowerInvariant())
            {
                h = (h ^ c) * 16777619;
            }
            // The hash maps into 10000-59999. For an empty name h stays 2166136261, 2166136261 %
            // 50000 = 36261, and the port is 46261.
            return 10000 + (int)(h % 50000);
        }

        #endregion

        #region // Volumes and network paths

        /// <summary>The root of the mounted volume whose serial number is driveId ("" when none).</summary>
        public static string GetDriveLetter(string driveId)
        {
            foreach (DriveInfo d in DriveInfo.GetDrives())
            {
                try
                {
                    // Drives that aren't ready or whose serial number can't be read are skipped by
                    // the empty catch, so one bad drive doesn't stop the search. The first match
                    // wins.
                    if (d.IsReady && GetVolumeSerialNumber(d.Name) == driveId)
                    {
                        return d.Name;
                    }
                }
                catch (Exception)
                {
                }
            }
            return "";
        }

        /// <summary>The name of the volume that holds path.</summary>
        public static string GetVolumeName(string path)
        {
            string mount = GetMountPoint(path, out _);
            if (OperatingSystem.IsWindows())
            {
                var d = new DriveInfo(Path.GetPathRoot(path));
                return d.IsReady ? d.VolumeLabel : "";
            }
            // Outside Windows the name is the last segment of the mount point: "/Volumes/Sound"
            // gives "Sound", and the root gives "/".
            return mount == "/" ? "/" : Path.GetFileName(mount.TrimEnd('/'));
        }

        /// <summary>For a file on a network share, its share address (//host/share/...); else the path.</summary>
        public static string GetNetworkPath(string path)
        {
            if (string.IsNullOrEmpty(path)) return path;
            // UNC paths ("\\host\share" or "//host/share") are already share addresses and are
            // returned unchanged.
            if (path.StartsWith("\\\\") || path.StartsWith("//")) return path;
            string mount = GetMountPoint(path, out string device);
            // device is the mounted source. "//host/share" is an SMB-style source; "host:/export"
            // is the NFS-style form, which is rewritten into "//host/export".
            if (device.StartsWith("//") || device.Contains(":/"))
            {
                string share = device.Contains(":/") && !device.StartsWith("//") ? "//" + device.Replace(":/", "/") : device;
                // The part of the path below the mount point is appended to the share. With mount
                // "/Volumes/Audio" and device "//srv/Audio", "/Volumes/Audio/a.wav" gives
                // "//srv/Audio/a.wav".
                return share.TrimEnd('/') + path.Substring(mount.TrimEnd('/').Length);
            }
            return path;
        }

        public static bool IsNTFSFileSystem(string path)
        {
            try
            {
                string mount = GetMountPoint(path, out _);
                // Drive names are compared with and without a trailing slash, since a drive name
                // and a mount point can differ by one.
                var d = DriveInfo.GetDrives().FirstOrDefault(x => x.Name == mount || x.Name.TrimEnd('/') == mount.TrimEnd('/'));
                return d != null && d.IsReady && d.DriveFormat.Contains("ntfs", StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        #endregion

        #region // Network

        private static bool SplitHostPort(string hostPort, out string host, out int port)
        {
            host = hostPort;
            port = 0;
            // The last colon is used, and only at position 1 or later: "srv:5000" gives host
            // "srv", port 5000. ":5000" and "srv" return false, with host left as the whole input.
            int colon = hostPort?.LastIndexOf(':') ?? -1;
            if (colon > 0 && int.TryParse(hostPort.Substring(colon + 1), out port))
            {
                host = hostPort.Substring(0, colon);
                return true;
            }
            return false;
        }

        /// <summary>"host:port" answers a TCP connection; a bare host answers a ping.</summary>
        public static bool PingHost(string hostPort)
        {
            try
            {
                if (SplitHostPort(hostPort, out string host, out int port))
                {
                    using (var client = new TcpClient())
                    {
                        // The connection attempt gets 2 seconds. A refused connection surfaces as
                        // an exception from Wait and ends in the catch as false.
                        return client.ConnectAsync(host, port).Wait(2000) && client.Connected;
                    }
                }
                using (var ping = new Ping())
                {
                    // Without a port, an ICMP ping with a 2-second timeout is sent to the whole
                    // string.
                    return ping.Send(hostPort, 2000).Status == IPStatus.Success;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Whether the database server at "host:port" answers; errMsg tells why not.</summary>
        public static bool IsOnlineDSServer(string hostPort, out string errMsg)
        {
            errMsg = "";
            // A bare host is rejected before any network traffic, so this check always tests the
            // TCP port and never a ping.
            if (!SplitHostPort(hostPort, out _, out _))
            {
                errMsg = "The address must be 'host:port'.";
                return false;
            }
            if (!PingHost(hostPort))
            {
                errMsg = "The server at " + hostPort + " does not answer.";
                return false;
            }
            return true;
        }

        /// <summary>Whether ip is one of this machine's own addresses.</summary>
        public static bool IsLocalMachineIP(string ip)
        {
            if (!IPAddress.TryParse(ip, out IPAddress address)) return false;
            // Loopback addresses (127.x, ::1) count as local without enumerating the interfaces.
            if (IPAddress.IsLoopback(address)) return true;
            try
            {
                // Compares against the unicast addresses of every interface, up or down.
                return NetworkInterface.GetAllNetworkInterfaces()
                    .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                    .Any(a => a.Address.Equals(address));
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Opens a connection to the licence server so that macOS asks for the local-network
        /// permission; true when the connection could be made.
        /// </summary>
        public static async Task<bool> ForceCheckMacOSLocalNetworkPermissionAsync(string ip, int port)
        {
            try
            {
                using (var client = new TcpClient())
                {
                    Task connect = client.ConnectAsync(ip, port);
                    // Races the connection against a 3-second delay. When the delay wins, or the
                    // connection ends without connecting, the result is false; disposing the
                    // client then ends the attempt.
                    return await Task.WhenAny(connect, Task.Delay(3000)) == connect && client.Connected;
                }
            }
            catch (Exception ex)
            {
                DeepLogWrite("ForceCheckMacOSLocalNetworkPermissionAsync: " + ex.Message);
                return false;
            }
        }

        #endregion
    }
}
