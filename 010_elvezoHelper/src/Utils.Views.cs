using System;
using System.Runtime.CompilerServices;

namespace elvezo.Helper
{
    public static partial class Utils
    {
        /// <summary>
        /// Logs an exception as an error line: the context text (often the calling method's name)
        /// followed by the exception's text.
        /// </summary>
        public static void LogWrite(Exception ex, string msg = "", [CallerFilePath] string file = "",
            [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            LogWrite(LogEventType.Error, string.IsNullOrEmpty(msg) ? ex?.ToString() : msg + ": " + ex, file, member, line);
        }
    }
}
