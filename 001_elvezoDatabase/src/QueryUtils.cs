/*
 * Supplies the case-insensitive text and path tests that ExtraSearchEngine calls from inside
 * Dynamic LINQ string predicates; the DynamicLinqType attribute is what lets those expressions
 * call them by name. The path tests first rewrite a leading drive token into a drive root found on
 * disk, then normalize with Path.GetFullPath before comparing. Each public helper given a null
 * column value returns false, so such rows never match a positive filter and always pass a negated
 * one.
 */
using System.Linq.Dynamic.Core.CustomTypeProviders;
using System.Text.RegularExpressions;
using elvezo.Helper;
using elvezo.Model;

namespace elvezo.Database
{
    [DynamicLinqType]
    public static class QueryUtils
    {
        /// <summary>
        /// Replaces a token such as "&lt;3&gt;" or "&lt;Media&gt;", followed by a backslash, with
        /// each drive root in turn and returns the first result that exists as a file or folder. It
        /// returns "" when no token matches or no candidate exists. Groups[0] is the whole match,
        /// including any trailing colons. It lists the drives and probes the disk on every call,
        /// once per row tested.
        /// </summary>
        static string GetFolderFromDriveId(string folder)
        {
            DriveInfo[] allDrives = DriveInfo.GetDrives();
            Match match = Regex.Match(folder, @"<-?(\d+):?>:?:?");      
            if (match.Success && match.Groups.Count > 1)
            {
                string driveid = match.Groups[0].Value;
                foreach (DriveInfo drive in allDrives)
                {
                    string result = folder.Replace(driveid + "\\", drive.Name);
                    if (Directory.Exists(result) || File.Exists(result))
                    {
                        return result;
                    }
                }
            }
            // This second form names the drive with letters and spaces instead of digits.
            Match match1 = Regex.Match(folder, @"<([a-zA-Z\s]+)>");      
            if (match1.Success && match1.Groups.Count > 1)
            {
                string driveid = match1.Groups[0].Value;
                foreach (DriveInfo drive in allDrives)
                {
                    string result = folder.Replace(driveid + "\\", drive.Name);
                    if (Directory.Exists(result) || File.Exists(result))
                    {
                        return result;
                    }
                }
            }
            return "";
        }
        public static bool StartsWith(string x, string y)
        {
            if (x == null) return false;
            string folder = GetFolderFromDriveId(x);
            if (folder != "")
                x = folder;
            // GetFullPath normalizes separators and resolves relative paths against the current
            // directory before the prefix comparison.
            x = Path.GetFullPath(x);
            // A ^ in y separates alternative prefixes; empty pieces are dropped, and a match on
            // any one is enough.
            if (y.Contains("^"))
            {
                string[] ys = y.Split('^', StringSplitOptions.RemoveEmptyEntries);
                foreach (string item in ys)
                {
                    string _y = Path.GetFullPath(item);
                    if (x.ToLower().StartsWith(_y.ToLower()))
                        return true;
                }
                return false;
            }
            y = Path.GetFullPath(y);
            return x.ToLower().StartsWith(y.ToLower());
        }

        /// <summary>
        /// Dynamic LINQ picks the overload that matches the member's type; each overload checks
        /// whether the number's text starts with y.
        /// </summary>
        public static bool SampleRateWith(long? x, string y)
        {
            if (x == null) return false;
            if (!x.HasValue) return false;
            string? value = x.ToString();
            if (value == null) return false;
            return value.ToLower().StartsWith(y.ToLower());
        }

        public static bool SampleRateWith(long x, string y)
        {
            return x.ToString().ToLower().StartsWith(y.ToLower());
        }

        public static bool SampleRateWith(int x, string y)
        {
            return x.ToString().ToLower().StartsWith(y.ToLower());
        }
        public static bool SampleRateWith(double x, string y)
        {
            return x.ToString().ToLower().StartsWith(y.ToLower());
        }
        public static bool SampleRateWith(float x, string y)
        {
            return x.ToString().ToLower().StartsWith(y.ToLower());
        }

        public static bool ExactFolderWith(string? x, string yy)
        {
            // Values starting with Encrypted never match a folder.
            if (x == null || x.StartsWith("Encrypted")) return false;
            x = Path.GetFullPath(x);
            yy = Path.GetFullPath(yy);
            // A trailing separator is trimmed, so "C:\Sfx\" and "C:\Sfx" compare equal.
            if (Utils.IsMacOS())
            {
                if (x.EndsWith("/"))
                {
                    x = x.Substring(0, x.Length - 1);
                }
                if (yy.EndsWith("/"))
                {
                    yy = yy.Substring(0, yy.Length - 1);
                }
            }
            else
            {
                if (x.EndsWith("\\"))
                {
                    x = x.Substring(0, x.Length - 1);
                }
                if (yy.EndsWith("\\"))
                {
                    yy = yy.Substring(0, yy.Length - 1);
                }
            }
            var folder = GetFolderFromDriveId(x);
            if (folder != "")
                x = folder;
            // yy carries several folders joined by ":::", as built by ExtraSearchEngine.
            string[] ys = yy.Split(":::", StringSplitOptions.RemoveEmptyEntries);
            foreach (string item in ys)
            {
                if (x.ToLower() == item.ToLower())
                    return true;
                // A prefix counts only when a separator follows it: for the item "c:\sfx",
                // "c:\sfx\rain" matches, but "c:\sfxold" does not, because the leftover "old" has
                // no leading separator.
                if (x.ToLower().StartsWith(item.ToLower()))
                {
                    string tmpfolder = x.ToLower().Replace(item.ToLower(), "");
                    if (tmpfolder.StartsWith("\\") || tmpfolder.StartsWith("/"))
                        return true;
                }
            }
            return false;
        }

        public static bool EndsWith(string? x, string y)
        {
            if (x == null) return false;
            return x.ToLower().EndsWith(y.ToLower());
        }
        public static bool EndsWithFromFilename(string? x, string y)
        {
            if (x == null) return false;
            string filename = Path.GetFileNameWithoutExtension(x);
            return filename.ToLower().EndsWith(y.ToLower());
        }
        /// <summary>
        /// An empty or null search value matches nothing.
        /// </summary>
        public static bool Contains(string x, string y)
        {
            if (x == null || y == null || y.Length == 0)
                return false;
            return x.ToLower().Contains(y.ToLower());
        }
        public static bool EqualWithIgnore(string x, string y)
        {
            if (x == null || y == null)
                return false;
            return x.ToLower() == y.ToLower();
        }
        /// <summary>
        /// Despite the name, this is a containment test: z must contain x, or x combined with y by
        /// Path.Combine when y is not empty, ignoring case.
        /// </summary>
        public static bool EqualWithIgnore(string x, string y, string z)
        {
            if (x == null || y == null || z == null)
                return false;
            if (y == "")
                return z.ToLower().Contains(x.ToLower());
            return z.ToLower().Contains(Path.Combine(x, y).ToLower());

        }
    }
}
