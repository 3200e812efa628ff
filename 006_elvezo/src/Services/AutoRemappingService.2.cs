/*
 * Scans every stored sound record to learn how its folder paths begin, so that moved drives or
 * shares can be remapped, and turns a stored path that holds a drive token or drive letter back
 * into a path on a mounted drive. GetFolderInfoForRemappingFromDB runs each folder first through
 * AnalyzeCase0, which looks for a mounted drive where the path really exists, then through the
 * prefix rules AnalyzeCase1 to AnalyzeCase5, keeping the first rule that gives a result. Confirmed
 * drive pairs go into DriveInfos and bare prefixes into FolderInfos, two static sets that each run
 * clears and then passes to the caller's callback. GetFolderFromDriveId stands apart and resolves
 * one path per call.
 */
using elvezo.Database;
using elvezo.Database.Domain.Entities;
using elvezo.Helper;
using elvezo.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace elvezo.Services
{
    public static class AutoRemappingService
    {
        /// <summary>
        /// Path prefixes such as "&lt;Name&gt;", "/Volumes/" or "\\server\" for records where no
        /// mounted drive was confirmed; as a set, each prefix is reported once however many records
        /// share it.
        /// </summary>
        public static HashSet<string> FolderInfos = new HashSet<string>();
        /// <summary>
        /// Pairs of the stored prefix (a drive root like "D:\" or a token like "&lt;Name&gt;") and
        /// the root of the mounted drive under which the remapped folder was found.
        /// </summary>
        public static HashSet<(string org, string found)> DriveInfos = new HashSet<(string org, string found)>();

        /// <summary>
        /// Declared async void, so the caller cannot await it and the callback is the only
        /// completion signal; the callback receives the static sets themselves, so a later call
        /// clears what an earlier callback was given. With no database provider the callback still
        /// runs, with both sets empty.
        /// </summary>
        public static async void GetFolderInfoForRemappingFromDB(Action<HashSet<string>, HashSet<(string org, string found)>> commpletedAction)
        {
            FolderInfos.Clear();
            DriveInfos.Clear();

            var DBProvider = ((App)Avalonia.Application.Current).GetDBProvider();
            if (DBProvider != null)
            {
                var sounds = await DBProvider.OnGetAllRecords();

                foreach (var sound in sounds)
                {
                    string folder = sound.folder;
                    if (Utils.IsMacOS()) { folder = sound.path; }

                    if (folder.StartsWith("Encrypted")) { continue; }

                    // AnalyzeCase0 goes first because it checks the disk; only when it finds no
                    // drive does the record fall through to the text-only prefix rules, and the
                    // first match wins. A drive-letter path that still exists, such as "C:\Music",
                    // matches none of them and lands in neither set.
                    var driveInfo = AnalyzeCase0(folder);
                    if (driveInfo.org != "")
                    {
                        DriveInfos.Add(driveInfo);
                        continue;
                    }

                    var partOfFolder = AnalyzeCase1(folder);
                    if (partOfFolder != "")
                    {
                        FolderInfos.Add(partOfFolder);
                        continue;
                    }

                    partOfFolder = AnalyzeCase2(folder);
                    if (partOfFolder != "")
                    {
                        FolderInfos.Add(partOfFolder);
                        continue;
                    }

                    partOfFolder = AnalyzeCase3(folder);
                    if (partOfFolder != "")
                    {
                        FolderInfos.Add(partOfFolder);
                        continue;
                    }

                    partOfFolder = AnalyzeCase4(folder);
                    if (partOfFolder != "")
                    {
                        FolderInfos.Add(partOfFolder);
                        continue;
                    }

                    partOfFolder = AnalyzeCase5(folder);
                    if (partOfFolder != "")
                    {
                        FolderInfos.Add(partOfFolder);
                        continue;
                    }
                }
            }

            commpletedAction?.Invoke(FolderInfos, DriveInfos);
        }

        public static bool IsUncPath(string path)
        {
            // Only the leading pair is examined, so a mixed start such as "\/" counts as neither
            // form.
            if (string.IsNullOrWhiteSpace(path)) return false;

            // Check if path starts with \\ or //
            return path.StartsWith(@"\\") || path.StartsWith("//");
        }

        public static bool IsDfsPath(string path)
        {
            if (!IsUncPath(path)) return false;

            // Remove leading slashes/backslashes
            string cleanPath = path.TrimStart('\\', '/');

            // Split into segments
            string[] segments = cleanPath.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);

            // DFS path must have at least 2 segments: domain and share
            if (segments.Length < 2) return false;

            // Check if first segment looks like a domain name (contains at least one dot)
            string firstSegment = segments[0];
            // A dot in the first segment is taken as a domain: "\\dom.local\share" gives true,
            // "\\server\share" gives false, and "\\dom.local" alone fails the two-segment test.
            return firstSegment.Contains('.');
        }

        /// <summary>
        /// Returns the remapped path on success and an empty string when nothing matches or
        /// anything throws; a null folder makes Regex.Match throw into the catch below and also
        /// yields "".
        /// </summary>
        public static string GetFolderFromDriveId(string folder)
        {
            try
            {
                DriveInfo[] drives = DriveInfo.GetDrives();

                // Matches a numeric token such as "<-123>::" anywhere in the path; Groups[0] is
                // the whole token, which is the text that gets replaced.
                var uid = Regex.Match(folder, @"<-?(\d+):?>:?:?");
                if (uid.Success && uid.Groups.Count > 1)
                {
                    var findText = uid.Groups[0].Value;

                    foreach (DriveInfo d in drives)
                    {
                        string sNewDriveId = "<-" + Utils.GetVolumeSerialNumber(d.Name) + ">::";
                        // An exact match with this drive's own serial token is returned without
                        // checking the disk; for any other drive the substituted path must exist
                        // as a directory or file. The backslash after the token is replaced too,
                        // so "<-123>::\Music" on drive "E:\" becomes "E:\Music".
                        if (sNewDriveId == findText)
                        {
                            return folder.Replace(findText + "\\", d.Name);
                        }
                        else
                        {
                            var newFolder = folder.Replace(findText + "\\", d.Name);
                            if (Directory.Exists(newFolder) || File.Exists(newFolder))
                            {
                                return newFolder;
                            }
                        }
                    }
                }

                // Named tokens like "<USB Stick>" are tried only after the numeric pass finds
                // nothing, and here every drive type is tried.
                var name = Regex.Match(folder, @"<([a-zA-Z\s]+)>");
                if (name.Success && name.Groups.Count > 1)
                {
                    var findText = name.Groups[0].Value;

                    foreach (DriveInfo d in drives)
                    {
                        var newFolder = folder.Replace(findText + "\\", d.Name);
                        if (Directory.Exists(newFolder) || File.Exists(newFolder))
                        {
                            return newFolder;
                        }
                    }
                }

                // Check if folder is a DFS path before attempting local drive check
                if (!IsDfsPath(folder) &&
                    (!Directory.Exists(folder) && folder.Length > 2 && folder.Substring(1, 1) == ":"))
                {
                    var driveLetter = folder.Substring(0, 3); // The first 3 characters of the path, e.g., "C:\"

                    foreach (DriveInfo d in drives)
                    {
                        // Skip network or unknown drives — only attempt remapping for local, removable, or fixed drives.
                        if (d.DriveType == DriveType.Network || d.DriveType == DriveType.Unknown)
                        {
                            continue;
                        }

                        // Filter by DriveType to avoid CD-ROMs, network drives, etc.
                        if (d.DriveType == DriveType.Fixed || d.DriveType == DriveType.Removable)
                        {
                            // For "D:\Music\a.wav" and a fixed drive "E:\" the candidate is
                            // "E:\Music\a.wav", returned only if it exists.
                            var newPath = folder.Replace(driveLetter, d.Name);
                            if (Directory.Exists(newPath) || File.Exists(newPath))
                            {
                                return newPath;
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "GetFolderFromDriveId Error :" + ex.Message);
            }

            return "";
        }

        #region Private

        /// <summary>
        /// Returns the stored prefix with the drive root under which the folder exists, or ("", "")
        /// when there is none. The drive-letter swap is tried only when the folder is missing;
        /// otherwise the numeric token and then the named token are tried. Only Directory.Exists is
        /// checked, so a path naming a file never counts.
        /// </summary>
        private static (string org, string found) AnalyzeCase0(string folder)
        {
            DriveInfo[] drives = DriveInfo.GetDrives();

            if (!Directory.Exists(folder) && folder.Length > 2 && folder.Substring(1, 1) == ":")
            {
                var driveLetter = folder.Substring(0, 3); // The first 3 characters of the path, e.g., "C:\"

                foreach (DriveInfo d in drives)
                {
                    var newPath = folder.Replace(driveLetter, d.Name);
                    if (Directory.Exists(newPath))
                    {
                        return (driveLetter, d.Name);
                    }
                }
            }
            else
            {
                var uid = Regex.Match(folder, @"<-?(\d+):?>:?:?");
                if (uid.Success && uid.Groups.Count > 1)
                {
                    var findText = uid.Groups[0].Value;

                    foreach (DriveInfo d in drives)
                    {
                        // Here the token is replaced without the backslash after it, unlike the
                        // named case below.
                        var newFolder = folder.Replace(findText, d.Name);
                        if (Directory.Exists(newFolder))
                        {
                            return (findText, d.Name);
                        }
                    }
                }

                var name = Regex.Match(folder, @"<([a-zA-Z\s]+)>");
                if (name.Success && name.Groups.Count > 1)
                {
                    var findText = name.Groups[0].Value;

                    foreach (DriveInfo d in drives)
                    {
                        // Skip network or unknown drives — only attempt remapping for local, removable, or fixed drives.
                        if (d.DriveType == DriveType.Network || d.DriveType == DriveType.Unknown)
                        {
                            continue;
                        }

                        if (d.DriveType == DriveType.Fixed || d.DriveType == DriveType.Removable)
                        {
                            var newFolder = folder.Replace(findText + "\\", d.Name);
                            if (Directory.Exists(newFolder))
                            {
                                return (findText, d.Name);
                            }
                        }
                    }
                }
            }

            return ("", "");
        }

        private static string AnalyzeCase1(string folder)
        {
            // Returns "" when there is no leading '<' or no '>'.
            if (folder.StartsWith("<"))
            {
                int iEndIndex = folder.IndexOf(">");
                if (iEndIndex > 0)
                {
                    // Keeps up to two ':' characters after ">", e.g. "<-123>::\x" gives "<-123>::"
                    // and "<Name>\x" gives "<Name>".
                    int iLen = iEndIndex + 1;
                    while (iLen < folder.Length && iLen < iEndIndex + 3 && folder[iLen] == ':') { iLen++; }
                    return folder.Substring(0, iLen);
                }
            }

            return "";
        }

        private static string AnalyzeCase2(string folder)
        {
            if (folder.StartsWith("/Volumes/"))
            {
                // Every path under /Volumes/ collapses to this one prefix, whatever the volume
                // name.
                return "/Volumes/";
            }

            return "";
        }

        private static string AnalyzeCase3(string folder)
        {
            // Keeps the server part with its trailing separator: "\\server\share\x" gives
            // "\\server\", while "\\server" with no further backslash gives "".
            if (folder.StartsWith(@"\\"))
            {
                int iEndIndex = folder.IndexOf(@"\", 2);
                if (iEndIndex > 0)
                {
                    return folder.Substring(0, iEndIndex + 1);
                }
            }

            return "";
        }

        private static string AnalyzeCase4(string folder)
        {
            // Forward-slash form of AnalyzeCase3: "//host/share" gives "//host/".
            if (folder.StartsWith("//"))
            {
                int iEndIndex = folder.IndexOf("/", 2);
                if (iEndIndex > 0)
                {
                    return folder.Substring(0, iEndIndex + 1);
                }
            }
            return "";
        }

        private static string AnalyzeCase5(string folder)
        {
            // Takes the first segment of a rooted path: "/home/user/x" gives "/home/" and "/file"
            // gives ""; paths starting with "//" are excluded and left to AnalyzeCase4.
            if (folder.StartsWith("/") && !folder.StartsWith("//"))
            {
                int iEndIndex = folder.IndexOf("/", 1);
                if (iEndIndex > 0)
                {
                    return folder.Substring(0, iEndIndex + 1);
                }
            }
            return "";
        }

        private static string AnalyzeCase6(string folder)
        {
            // Backslash form of AnalyzeCase5: "\dir\x" gives "\dir\", while paths starting with
            // "\\" are excluded.
            if (folder.StartsWith(@"\") && !folder.StartsWith(@"\\"))
            {
                int iEndIndex = folder.IndexOf(@"\", 1);
                if (iEndIndex > 0)
                {
                    return folder.Substring(0, iEndIndex + 1);
                }
            }
            return "";
        }

        #endregion
    }
}
