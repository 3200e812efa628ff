using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Xml;
using FluentAvalonia.UI.Controls;

namespace elvezo.Helper
{
    /// <summary>
    /// Members of Utils called by the app's audio, search and database code in forms the other
    /// parts don't have.
    /// </summary>
    public static partial class Utils
    {
        /// <summary>
        /// A message with more information under it (details, an exception, a link). The last
        /// argument is passed as null by every caller and is not shown.
        /// </summary>
        public static Task ShowMessage(LogEventType eventType, string title, string message, string context, string extra = null)
        {
            if (!string.IsNullOrEmpty(context))
            {
                message = string.IsNullOrEmpty(message) ? context : message + Environment.NewLine + context;
            }
            return ShowMessage(eventType, title, message);
        }

        /// <summary>An information message (the audio options call it by these names).</summary>
        public static Task ShowMessage(string title, string messageId)
        {
            return ShowMessage(LogEventType.Information, title, messageId);
        }

        /// <summary>A yes/no question that is all title (the personalize options ask so).</summary>
        public static Task<ContentDialogResult> ShowQuestion(string title)
        {
            return ShowQuestion(title, "");
        }

        /// <summary>
        /// Opens SearchResults.txt in the document folder (replacing the last one) for the rows a
        /// new search drops; each line is written through at once. Null when it can't be opened.
        /// </summary>
        public static StreamWriter ExportSearchResultToFile()
        {
            try
            {
                return new StreamWriter(Path.Combine(GetDocumentFolder(), "SearchResults.txt"), false) { AutoFlush = true };
            }
            catch (Exception ex)
            {
                LogWrite(LogEventType.Error, "ExportSearchResultToFile: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// The value attribute of the node an XPath names in the app's Config.xml (app data
        /// folder), e.g. "XMLConfig/add[@key='DBName']"; "" when the file or node is missing.
        /// </summary>
        public static string GetXmlValue(string xpath)
        {
            try
            {
                string path = Path.Combine(GetAppDataPath(), "Config.xml");
                if (!File.Exists(path))
                {
                    return "";
                }
                var doc = new XmlDocument();
                doc.Load(path);
                XmlNode node = doc.SelectSingleNode(xpath);
                return node?.Attributes?["value"]?.Value ?? node?.InnerText ?? "";
            }
            catch (Exception ex)
            {
                LogWrite(LogEventType.Error, "GetXmlValue: " + ex.Message);
                return "";
            }
        }
    }

    /// <summary>
    /// The deep log called on the message ("...".DeepLogWrite()). Utils.DeepLogWrite itself is a
    /// plain method, so files that import Utils statically call it as DeepLogWrite("...").
    /// </summary>
    public static class UtilsStringExtensions
    {
        public static void DeepLogWrite(this string msg, [CallerFilePath] string file = "",
            [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            Utils.DeepLogWrite(msg, file, member, line);
        }
    }
}
