/*
 * Scans every sound record in the database and collects the root prefix of each stored folder into
 * two static sets, and separately rewrites a stored path that starts with a drive token or a
 * missing drive letter into a path on a currently mounted drive. GetFolderInfoForRemappingFromDB
 * tries AnalyzeCase0 and then AnalyzeCase1 to AnalyzeCase5 in order, keeps the first non-empty
 * result and hands both sets to a callback. GetFolderFromDriveId tries the numeric token, the name
 * token and the drive-letter form in turn and returns the first rewritten path that exists, or an
 * empty string.
 */
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Media;
using elvezo.Controls;
using elvezo.Database;
using elvezo.Helper;
using elvezo.Models.Options;
using DynamicData;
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
        /// Distinct prefixes such as "&lt;123:&gt;::", "/Volumes/", "\\server\" or "/home/" from
        /// AnalyzeCase1 to AnalyzeCase5; shared static state that every
        /// GetFolderInfoForRemappingFromDB call clears and refills.
        /// </summary>
        public static HashSet<string> FolderInfos = new HashSet<string>();
        /// <summary>
        /// Pairs of (stored prefix, present drive root) from AnalyzeCase0, e.g. ("E:\", "D:\"); the
        /// same pair from many records is kept once.
        /// </summary>
        public static HashSet<(string, string)> DriveInfos = new HashSet<(string, string)>();

        /// <summary>
        /// The callback receives the static sets themselves, so a later call clears what an earlier
        /// callback was given. It is still invoked, with empty sets, when there is no database
        /// provider, and as async void it can only be followed through the callback.
        /// </summary>
        public static async void GetFolderInfoForRemappingFromDB(Action<HashSet<string>, HashSet<(string SerialOrVolumeName, string NewLocation)>> commpletedAction)
        {
            FolderInfos.Clear();
            DriveInfos.Clear();

            var dbProvider = ((App)App.Current).GetDBProvider();
            if(dbProvider != null)
            {
                var sounds = await dbProvider.OnGetAllRecords();
                foreach (var sound in sounds)
                {
                    var folder = sound.folder;
                    // On macOS the record's full path is analyzed instead of its folder.
                    if (Utils.IsMacOS())
                    {
                        folder = sound.path;
                    }
                    // Records whose path starts with "Encrypted" end up in neither set.
                    if (folder.StartsWith("Encrypted"))
                    {
                        continue;
                    }
                    // A drive pair wins over any folder prefix, and drives are enumerated and
                    // probed once per record. A drive-letter folder that still exists and has no
                    // <...> token matches no case at all, so it is left out of both sets, as is a
                    // relative path.
                    var driveInfo = AnalyzeCase0(folder);
                    if (driveInfo.Item1 != "")
                    {
                        DriveInfos.Add(driveInfo);
                        continue;
                    }
                    var folderInfo = AnalyzeCase1(folder);
                    if (folderInfo != "")
                    {
                        FolderInfos.Add(folderInfo);
                        continue;
                    }
                    folderInfo = AnalyzeCase2(folder);
                    if (folderInfo != "")
                    {
                        FolderInfos.Add(folderInfo);
                        continue;
                    }
                    folderInfo = AnalyzeCase3(folder);
                    if (folderInfo != "")
                    {
                        FolderInfos.Add(folderInfo);
                        continue;
                    }
                    folderInfo = AnalyzeCase4(folder);
                    if (folderInfo != "")
                    {
                        FolderInfos.Add(folderInfo);
                        continue;
                    }
                    folderInfo = AnalyzeCase5(folder);
                    if (folderInfo != "")
                    {
                        FolderInfos.Add(folderInfo);
                        continue;
                    }
                }
            }

            commpletedAction?.Invoke(FolderInfos, DriveInfos);
        }

        /// <summary>
        /// Check UNC Path
        /// </summary>
        public static bool IsUncPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return false;

            // Forward slashes count too, so "//server/share" is UNC; null or whitespace gives
            // false.
            return path.StartsWith(@"\\") || path.StartsWith("//");
        }

        /// <summary>
        /// Detect DFS UNC Path
        /// </summary>
        public static bool IsDfsPath(string path)
        {
            if (!IsUncPath(path))
                return false;

            // Example: "\\a.b\share" splits into "a.b" and "share" and is reported as DFS, while
            // "\\server\share" is not because its first segment has no dot; a lone server segment
            // gives false.
            var parts = path.TrimStart('\\', '/')
                            .Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);

            if (parts.Length < 2)
                return false;

            // DFS Paths first path contains "."
            return parts[0].Contains(".");
        }

        /// <summary>
        /// Get Folder Path from Folder With Searching Volume id
        /// </summary>
        public static string GetFolderFromDriveId(string folder)
        {
            // Any exception is logged and, like finding no match, ends in an empty string.
            try
            {
                DriveInfo[] drives = DriveInfo.GetDrives();

                #region matches <int:>:
                //Detect Drive Id Pattern <1234567890:>
                var match = Regex.Match(folder, @"<-?(\d+):?>:?:?");
                // The pattern is the whole match including trailing colons, so "<-1234>::\Music"
                // gives "<-1234>::".
                if (match.Success && match.Groups.Count>1)
                {
                    string pattern = match.Groups[0].Value;

                    // Get matched Path
                    foreach (var d in drives)
                    {
                        // Only a token of exactly "<-" + the drive's serial + ">::" counts as a
                        // serial match, and it is rewritten to that root without an existence
                        // check, e.g. "<-1234>::\Music" becomes "D:\Music" when the serial of
                        // "D:\" is "1234".
                        if ("<-"+Utils.GetVolumeSerialNumber(d.Name) + ">::" == pattern)
                        {
                            return folder.Replace(pattern+"\\", d.Name);
                        }
                        else
                        {
                            // For other drives the token plus backslash is replaced by the root
                            // and accepted only if the result exists; drives are tried in
                            // GetDrives order and the first hit wins.
                            var replacePath = folder.Replace(pattern + "\\", d.Name);
                            if (Directory.Exists(replacePath) || File.Exists(replacePath))
                            {
                                return replacePath;
                            }
                        }
                    }
                }
                #endregion
                #region matches <name>
                //Detect Drive Name Pattern <Drive Name>\
                match = Regex.Match(folder, @"<([a-zA-Z\s]+)>");
                if (match.Success && match.Groups.Count > 1)
                {
                    string pattern = match.Groups[0].Value;
                    // Get matched Path
                    foreach (var d in drives)
                    {
                        // The name inside the brackets is never compared with a drive label; each
                        // root is substituted and the first existing result is returned.
                        var replacePath = folder.Replace(pattern + "\\", d.Name);
                        if (Directory.Exists(replacePath) || File.Exists(replacePath))
                        {
                            return replacePath;
                        }
                    }
                }
                #endregion
                #region matches <C:>
                // Substring(0, 3) takes letter, colon and separator, e.g. "E:\", and is replaced
                // by each fixed or removable root, so "E:\Music" is tried as "D:\Music",
                // "F:\Music" and so on.
                if (!IsDfsPath(folder) && !Directory.Exists(folder)
                    && folder.Length > 2 && folder.Substring(1, 1) == ":")
                {
                    string pattern = folder.Substring(0, 3);
                    foreach (var d in drives)
                    {
                        // Ignore Network drive
                        if (d.DriveType == DriveType.Network || d.DriveType == DriveType.Unknown)
                        {
                            continue;
                        }
                        // Get matched Path
                        if (d.DriveType == DriveType.Fixed || d.DriveType == DriveType.Removable)
                        {
                            var replacePath = folder.Replace(pattern, d.Name);
                            if (Directory.Exists(replacePath) || File.Exists(replacePath))
                            {
                                return replacePath;
                            }
                        }
                    }
                }
                #endregion
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "GetFolderFromDriveId Error :"+ex.Message);
            }
            return "";
        }

        #region Analyze Path
        /// <summary>
        /// matches <E:> path
        /// </summary>
        private static (string, string) AnalyzeCase0(string folder)
        {
            DriveInfo[] drives = DriveInfo.GetDrives();

            // Only a missing folder starting with a drive letter is probed by letter; an existing
            // folder or any other shape goes to the token checks instead.
            if (!Directory.Exists(folder)
                && folder.Length > 2 && folder.Substring(1, 1) == ":")
            {
                string pattern = folder.Substring(0, 3);
                foreach (var d in drives)
                {
                    // The three-character prefix is swapped for each root, and it is returned
                    // paired with the first root under which the folder exists.
                    if (Directory.Exists(folder.Replace(pattern, d.Name)))
                    {
                        return (pattern, d.Name);
                    }
                }
            }
            else
            {
                // Detect Drive Id Pattern <1234567890:>
                var match = Regex.Match(folder, @"<-?(\d+):?>:?:?");
                if (match.Success && match.Groups.Count > 1)
                {
                    string pattern = match.Groups[0].Value; // ＜1234567890:＞

                    // Get matched Path
                    foreach (var d in drives)
                    {
                        // Unlike GetFolderFromDriveId, the token is replaced without the following
                        // backslash and drives of every type are probed.
                        if (Directory.Exists(folder.Replace(pattern, d.Name)))
                        {
                            return (pattern, d.Name);
                        }
                    }
                }
                {
                    // Detect Drive Name Pattern <Drive Name>:>
                    match = Regex.Match(folder, @"<([a-zA-Z\s]+)>");
                    // Runs whenever the numeric check returned nothing, matched or not; the bare
                    // braces above only open a scope.
                    if (match.Success && match.Groups.Count > 1)
                    {
                        string pattern = match.Groups[0].Value; // ＜DriveName＞
                        // Get matched Path
                        foreach (var d in drives)
                        {
                            // Ignore Network drive
                            if (d.DriveType == DriveType.Network || d.DriveType == DriveType.Unknown)
                            {
                                continue;
                            }

                            // Get matched Path
                            if (d.DriveType == DriveType.Fixed || d.DriveType == DriveType.Removable)
                            {
                                if (Directory.Exists(folder.Replace(pattern + "\\", d.Name)))
                                {
                                    return (pattern, d.Name);
                                }
                            }
                        }
                    }
                }
            }
            return ("", "");
        }
        /// <summary>
        /// matches "<" path
        /// </summary>
        private static string AnalyzeCase1(string folder)
        {
            // Returns the token plus at most two colons after it, e.g. "<123:>::\Music" gives
            // "<123:>::"; with no ">" the result is empty.
            if (folder.StartsWith("<"))
            {
                var endIndex = folder.IndexOf(">");
                if (endIndex > 0)
                {
                    var end = endIndex + 1;
                    // The endIndex + 3 bound stops after two colons, so "<1>:::x" keeps "<1>::".
                    while (end < folder.Length && end < endIndex + 3 && folder[end] == ':')
                    {
                        end++;
                    }
                    return folder.Substring(0, end);
                }
            }
            return "";
        }
        /// <summary>
        /// matches "/Volumes/" path
        /// </summary>
        private static string AnalyzeCase2(string folder)
        {
            if (folder.StartsWith("/Volumes/"))
            {
                // All macOS volume paths collapse into this one entry.
                return "/Volumes/";
            }
            return "";
        }
        /// <summary>
        /// matches "\\" path
        /// </summary>
        private static string AnalyzeCase3(string folder)
        {
            if (folder.StartsWith(@"\\"))
            {
                // Searching from index 2 skips the leading pair, so "\\server\share\a" gives
                // "\\server\" (and "//server/share" gives "//server/" below); "\\server" alone
                // gives an empty string.
                var endIndex = folder.IndexOf(@"\", 2); // Remove  "\\" & search "\"
                if (endIndex > 0)
                {
                    return folder.Substring(0, endIndex + 1);
                }
            }
            return "";
        }
        /// <summary>
        /// matches "//" path
        /// </summary>
        private static string AnalyzeCase4(string folder)
        {
            if (folder.StartsWith("//"))
            {
                var endIndex = folder.IndexOf("/", 2);  // Remove  "//" & search "/"
                if (endIndex > 0)
                {
                    return folder.Substring(0, endIndex + 1);
                }
            }
            return "";
        }
        /// <summary>
        /// matches "/" path
        /// </summary>
        private static string AnalyzeCase5(string folder)
        {
            // "/home/user/a" gives "/home/", while "/file" with no second slash gives an empty
            // string.
            if (folder.StartsWith("/") && !folder.StartsWith("//"))
            {
                var endIndex = folder.IndexOf("/", 1); // Remove  "/" & search "/"
                if (endIndex > 0)
                {
                    return folder.Substring(0, endIndex + 1);
                }
            }
            return "";
        }
        /// <summary>
        /// matches "\" path
        /// </summary>
        private static string AnalyzeCase6(string folder)
        {
            // "\Music\a" gives "\Music\"; double-backslash paths belong to AnalyzeCase3.
            if (folder.StartsWith(@"\") && !folder.StartsWith(@"\\"))
            {
                var endIndex = folder.IndexOf(@"\", 1); // Remove  @"\" & search "\"
                if (endIndex > 0)
                {
                    return folder.Substring(0, endIndex + 1);
                }
            }
            return "";
        }
        #endregion Analyze Path
    }
}
