using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace elvezo.Helper
{
    /// <summary>
    /// Text helpers: the rename tools' case and clean-up rules, truncation for display, path
    /// spelling and time strings.
    /// </summary>
    public static partial class Utils
    {
        #region // Rename rules

        /// <summary>"door slam wood" gives "DoorSlamWood".</summary>
        public static string CamelCase(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            var words = Regex.Split(text, @"[\s_\-]+").Where(w => w.Length > 0);
            return string.Concat(words.Select(w => char.ToUpper(w[0]) + w.Substring(1)));
        }

        /// <summary>"DoorSlamWood" gives "Door Slam Wood".</summary>
        public static string Un_CamelCase(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            return Regex.Replace(text, @"(?<=[a-z0-9])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])", " ");
        }

        /// <summary>Every word lower case with a capital first letter: "DOOR slam" gives "Door Slam".</summary>
        public static string DecapRecap(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(text.ToLowerInvariant());
        }

        /// <summary>Title case that keeps words already in capitals (abbreviations).</summary>
        public static string MakeTitlecase(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            return Regex.Replace(text, @"\b([a-z])", m => m.Value.ToUpperInvariant());
        }

        /// <summary>Drops a word that repeats an earlier one (ignoring case).</summary>
        public static string RemoveDuplicateWords(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Where(w => seen.Add(w));
            return string.Join(" ", words);
        }

        public static string RemoveNonAlphaNumeric(string text)
        {
            return string.IsNullOrEmpty(text) ? text : Regex.Replace(text, @"[^\p{L}\p{N}\s]", "");
        }

        public static string RemoveNonAscii(string text)
        {
            return string.IsNullOrEmpty(text) ? text : Regex.Replace(text, @"[^\u0000-\u007F]", "");
        }

        public static string RemoveNumbers(string text)
        {
            return string.IsNullOrEmpty(text) ? text : Regex.Replace(text, @"\d", "");
        }

        public static string RemoveSpaces(string text)
        {
            return string.IsNullOrEmpty(text) ? text : Regex.Replace(text, @"\s", "");
        }

        /// <summary>"Café" gives "Cafe".</summary>
        public static string RemoveDiacritics(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            var sb = new StringBuilder();
            foreach (char c in text.Normalize(NormalizationForm.FormD))
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                {
                    sb.Append(c);
                }
            }
            return sb.ToString().Normalize(NormalizationForm.FormC);
        }

        /// <summary>Collapses runs of spaces and trims both ends.</summary>
        public static string TrimSpacesAtHeadTail(string text)
        {
            return string.IsNullOrEmpty(text) ? text : Regex.Replace(text, @"\s{2,}", " ").Trim();
        }

        public static string ReplaceString(string text, string oldValue, string newValue, StringComparison comparison)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(oldValue)) return text;
            return text.Replace(oldValue, newValue ?? "", comparison);
        }

        /// <summary>Replaces every occurrence of find (ignoring case) with replacement.</summary>
        public static string ReplaceWithThis(string text, string find, string replacement)
        {
            return ReplaceString(text, find, replacement, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Removes characters that file names can't hold on Windows.</summary>
        public static string StripIllegals(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            return Regex.Replace(text, @"[\\/:\*\?""<>\|\x00-\x1F]", "");
        }

        /// <summary>Removes characters that file names can't hold on macOS (':' and '/').</summary>
        public static string StripIllegalsForMAC(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            return Regex.Replace(text, @"[:/\x00]", "");
        }

        /// <summary>Whether a name holds a character that file names can't hold.</summary>
        public static bool ContainsInvalidChars(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            return name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.IndexOfAny(new[] { ':', '*', '?', '"', '<', '>', '|' }) >= 0;
        }

        /// <summary>Removes the split-file endings ".L", ".R", ".C", ".Ls"... before the extension.</summary>
        public static string StripSplitExtensions(string name)
        {
            if (string.IsNullOrEmpty(name)) return name;
            return Regex.Replace(name, @"\.(L|R|C|Ls|Rs|Lfe|LFE|Lss|Rss|Lsr|Rsr|Lrs|Rrs|Cs)(?=(\.[^.]+)?$)", "");
        }

        #endregion

        #region // Display

        /// <summary>"abcdefghij" with 6 gives "ab...ij".</summary>
        public static string TruncateMiddle(string text, int maxLength)
        {
            if (string.IsNullOrEmpty(text) || text.Length <= maxLength || maxLength < 5) return text;
            int keep = maxLength - 3;
            int head = (keep + 1) / 2;
            return text.Substring(0, head) + "..." + text.Substring(text.Length - (keep - head));
        }

        public static string TruncateString(string text, int maxLength)
        {
            if (string.IsNullOrEmpty(text) || text.Length <= maxLength) return text;
            return text.Substring(0, Math.Max(0, maxLength - 3)) + "...";
        }

        /// <summary>Keeps the end of a long path: ".../folder/file".</summary>
        public static string TruncatePath(string path, int maxLength, char separator = '/')
        {
            if (string.IsNullOrEmpty(path) || path.Length <= maxLength) return path;
            string tail = path.Substring(path.Length - (maxLength - 3));
            int cut = tail.IndexOf(separator);
            if (cut > 0)
            {
                tail = tail.Substring(cut);
            }
            return "..." + tail;
        }

        #endregion

        #region // Paths

        /// <summary>Both kinds of slash turned into this system's separator.</summary>
        public static string NormalizePathSlashesPlatform(string path)
        {
            if (string.IsNullOrEmpty(path)) return path;
            return path.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
        }

        /// <summary>Separators made this system's and doubled ones made single.</summary>
        public static string NormalizePathPlatform(string path)
        {
            if (string.IsNullOrEmpty(path)) return path;
            string p = NormalizePathSlashesPlatform(path);
            string sep = Path.DirectorySeparatorChar.ToString();
            bool unc = p.StartsWith(sep + sep);
            while (p.Contains(sep + sep))
            {
                p = p.Replace(sep + sep, sep);
            }
            return unc ? sep + p : p;
        }

        /// <summary>Like NormalizePathPlatform, with exactly one separator at the end.</summary>
        public static string NormalizePathTrailing(string path)
        {
            if (string.IsNullOrEmpty(path)) return path;
            return NormalizePathPlatform(path).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        }

        public static void NormalizePath(ref string path)
        {
            path = NormalizePathPlatform(path);
        }

        /// <summary>The part after the last '/' (query string dropped), unescaped.</summary>
        public static string GetFilenameFromUrl(string url)
        {
            if (string.IsNullOrEmpty(url)) return url;
            string u = url.Split('?')[0].Replace('\\', '/');
            return Uri.UnescapeDataString(u.Substring(u.LastIndexOf('/') + 1));
        }

        /// <summary>The pack SKU (like "ABC-001") in a cloud address or path.</summary>
        public static string GetSKUFromUrl(string url)
        {
            if (string.IsNullOrEmpty(url)) return "";
            var m = Regex.Match(url.Replace('\\', '/'), @"/([A-Za-z0-9]+-\d{3,})/");
            return m.Success ? m.Groups[1].Value : "";
        }

        public static string UnescapeDataString(string text)
        {
            return string.IsNullOrEmpty(text) ? text : Uri.UnescapeDataString(text);
        }

        /// <summary>The host name without the ".local" / domain tail and escapes.</summary>
        public static string CleanHostname(string host)
        {
            if (string.IsNullOrEmpty(host)) return host;
            string h = Uri.UnescapeDataString(host).Trim();
            int at = h.LastIndexOf('@');
            if (at >= 0) h = h.Substring(at + 1);
            int colon = h.IndexOf(':');
            if (colon >= 0) h = h.Substring(0, colon);
            if (h.EndsWith(".local", StringComparison.OrdinalIgnoreCase)) h = h.Substring(0, h.Length - 6);
            return h;
        }

        #endregion

        #region // Time

        /// <summary>
        /// Seconds of a time string: "HH:MM:SS.fff", "MM:SS.fff" or plain seconds. 0 when it
        /// doesn't parse.
        /// </summary>
        public static double ConvertStringToRangeTime(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return 0;
            string[] parts = text.Trim().Split(':');
            double total = 0;
            foreach (string part in parts)
            {
                if (!double.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
                {
                    return 0;
                }
                total = total * 60 + v;
            }
            return total;
        }

        public static double ConvertStringToTime(string text)
        {
            return ConvertStringToRangeTime(text);
        }

        #endregion

        #region // XML and encodings

        public static string EscapeXMLValue(string text)
        {
            return string.IsNullOrEmpty(text) ? text : System.Security.SecurityElement.Escape(text);
        }

        /// <summary>Removes the characters XML 1.0 can't hold.</summary>
        public static string RemoveIllegalCharactersFromXML(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            return new string(text.Where(System.Xml.XmlConvert.IsXmlChar).ToArray());
        }

        /// <summary>A zero-ended text of length bytes from data at offset, read as Latin-1 (German umlauts).</summary>
        public static string CStringGermanEncode(byte[] data, int offset, int length)
        {
            if (data == null || offset >= data.Length) return "";
            int len = Math.Min(length, data.Length - offset);
            int end = Array.IndexOf(data, (byte)0, offset, len);
            int n = end < 0 ? len : end - offset;
            return Encoding.Latin1.GetString(data, offset, n).TrimEnd();
        }

        public static StringBuilder szStringBuilder(string text)
        {
            return new StringBuilder(text ?? "");
        }

        /// <summary>Bytes as UTF-8 text (a byte order mark dropped).</summary>
        public static string DecodeOutput(byte[] data)
        {
            if (data == null) return "";
            return new UTF8Encoding(false).GetString(data).TrimStart('\uFEFF');
        }

        /// <summary>
        /// A search word made safe for the full-text search: quotes balanced and characters the
        /// query syntax uses for itself removed.
        /// </summary>
        public static string CheckSearchWord(string word)
        {
            if (string.IsNullOrEmpty(word)) return word;
            string w = Regex.Replace(word, @"[\^\{\}\[\]\\;]", " ");
            if (w.Count(c => c == '"') % 2 == 1)
            {
                w = w.Replace("\"", "");
            }
            return w.Trim();
        }

        #endregion
    }
}
