/*
 * Carries messages and status texts from shared code to a UI it can't reference. Each message is
 * logged, packed into an InfoMessage whose Where picks the place to show it, and passed to the
 * OnShowMessage handler the app sets. Status texts go by key to OnStatusText, and text input goes
 * to OnInputDialog. Handler exceptions are logged rather than thrown, and a missing handler leaves
 * only the log line, so callers may call any of these before the UI is up.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace elvezo.Helper
{
    /// <summary>
    /// A message for the user, handed to the app's message handler.
    /// Where: "Main" (info bar), "Results", "Taglist", "Toast", "Dialog".
    /// </summary>
    public class InfoMessage
    {
        /// <summary>
        /// The severity; it is also the level of the log line written for the message.
        /// </summary>
        public LogEventType EventType;
        public string Title = "";
        public string Message = "";
        /// <summary>
        /// The label of the action button. "" when the message has none.
        /// </summary>
        public string ActionText = "";
        /// <summary>
        /// The default "Main" is kept by ShowInfoMessage and the ShowInfoMessageWithAction
        /// overloads; the other Show... methods overwrite it.
        /// </summary>
        public string Where = "Main";
        /// <summary>
        /// 0 when the caller gives no duration. ShowToastNotification fills it from seconds times
        /// 1000.
        /// </summary>
        public int DurationMsec;
        public bool IsClosable = true;
        public bool MoveToFront;
        /// <summary>
        /// Run by the handler for the action button. Completed is a separate callback passed on as
        /// given.
        /// </summary>
        public Action Action;
        public Action Completed;
    }

    /// <summary>
    /// Messages and status texts. Utils can't see the app's windows: every message is logged and
    /// handed to the handlers the app sets (OnShowMessage, OnStatusText); without them only the
    /// log has it.
    /// </summary>
    public static partial class Utils
    {
        /// <summary>Set by the app: shows a message (info bar, toast or dialog).</summary>
        public static Func<InfoMessage, Task> OnShowMessage { get; set; }

        /// <summary>
        /// Set by the app: sets a status text. The first argument names it: "Mark", "InfoMark",
        /// "WaveformLabel", "SearchTime", "Now", "MainInfoBar", "ProgressDialog"; "" clears it.
        /// </summary>
        public static Action<string, string> OnStatusText { get; set; }

        /// <summary>Set while the user cancelled the progress dialog.</summary>
        public static bool ProgressDialogCancelled { get; set; }

        /// <summary>Set by the app while a text field has the keyboard focus.</summary>
        public static bool HasFocus { get; set; }

        private static Task Show(InfoMessage m)
        {
            // Logged before the handler runs, so the message is recorded even when no handler is
            // set or the handler throws. The title and message are joined with a space and
            // trimmed.
            LogWrite(m.EventType, (m.Title + " " + m.Message).Trim(), m.Where, "ShowMessage", 0);
            try
            {
                if (OnShowMessage != null)
                {
                    // A handler returning null is treated as done, so callers can always await the
                    // result.
                    return OnShowMessage(m) ?? Task.CompletedTask;
                }
            }
            catch (Exception ex)
            {
                LogWrite(LogEventType.Error, "ShowMessage: " + ex.Message);
            }
            return Task.CompletedTask;
        }

        private static void Status(string what, string text)
        {
            try
            {
                // Without a handler the text is dropped. Unlike messages, status texts are not
                // logged here.
                OnStatusText?.Invoke(what, text);
            }
            catch (Exception ex)
            {
                LogWrite(LogEventType.Error, "Status " + what + ": " + ex.Message);
            }
        }

        public static Task ShowMessage(LogEventType eventType, string title, string message = "")
        {
            // Plain messages always go to "Dialog".
            return Show(new InfoMessage { EventType = eventType, Title = title, Message = message, Where = "Dialog" });
        }

        public static Task ShowInfoMessage(LogEventType eventType, string title, string message = "", int durationMsec = 0,
            bool moveToFront = false, bool isClosable = true)
        {
            return Show(new InfoMessage
            {
                EventType = eventType, Title = title, Message = message, DurationMsec = durationMsec,
                MoveToFront = moveToFront, IsClosable = isClosable
            });
        }

        /// <summary>
        /// One of three overloads; the other two fill moveToFront, durationMsec, isClosable and
        /// isAutoClose for the caller.
        /// </summary>
        public static Task ShowInfoMessageWithAction(LogEventType eventType, string title, string message, string actionText,
            bool moveToFront = false, int durationMsec = 0, bool isClosable = true, bool isAutoClose = false,
            Action postAction = null, Action completed = null)
        {
            // DurationMsec is durationMsec unchanged except when it is negative without
            // isAutoClose: -1 becomes 0, but with isAutoClose it stays -1.
            return Show(new InfoMessage
            {
                EventType = eventType, Title = title, Message = message, ActionText = actionText,
                MoveToFront = moveToFront, DurationMsec = isAutoClose || durationMsec > 0 ? durationMsec : 0,
                IsClosable = isClosable, Action = postAction, Completed = completed
            });
        }

        public static Task ShowInfoMessageWithAction(LogEventType eventType, string title, string message, string actionText,
            Action onAction, int durationMsec = 0, bool moveToFront = false)
        {
            // Named after its callback, the action is passed as postAction; the message stays
            // closable and is not auto-closed.
            return ShowInfoMessageWithAction(eventType, title, message, actionText, moveToFront, durationMsec, true, false, onAction);
        }

        public static Task ShowInfoMessageWithAction(LogEventType eventType, string title, string message, string actionText,
            Action action)
        {
            return ShowInfoMessageWithAction(eventType, title, message, actionText, false, 0, true, false, action);
        }

        public static Task ShowInfoMessageOnResults(LogEventType eventType, string title, string message, int durationMsec = 0,
            bool isClosable = true)
        {
            return Show(new InfoMessage
            {
                EventType = eventType, Title = title, Message = message, DurationMsec = durationMsec,
                IsClosable = isClosable, Where = "Results"
            });
        }

        public static Task ShowInfoMessageOnTaglist(LogEventType eventType, string title, string message, int durationMsec = 0)
        {
            return Show(new InfoMessage
            {
                EventType = eventType, Title = title, Message = message, DurationMsec = durationMsec, Where = "Taglist"
            });
        }

        public static Task ShowToastNotification(LogEventType eventType, string title, string message, int seconds = 5,
            bool isClosable = true, Action action = null)
        {
            // seconds becomes milliseconds: the default 5 gives 5000.
            return Show(new InfoMessage
            {
                EventType = eventType, Title = title, Message = message, DurationMsec = seconds * 1000,
                IsClosable = isClosable, Action = action, Where = "Toast"
            });
        }

        /// <summary>
        /// Asks the user for a text. Gives the handler's answer (InfoMessage.Message carries the
        /// default value in, the answer comes back as the task's result); "" without a handler.
        /// </summary>
        public static Func<string, string, string, string, bool, Task<string>> OnInputDialog { get; set; }

        public static async Task<string> ShowInputDialog(string title, string message, string iconPath = "", string inputValue = "",
            bool isPassword = false)
        {
            // Only the title and prompt are logged, never the typed value, which may be a
            // password.
            LogWrite(LogEventType.Information, "Input: " + title + " " + message);
            if (OnInputDialog == null)
            {
                return "";
            }
            // A null answer from the handler becomes "", so callers only ever test for "".
            return await OnInputDialog(title, message, iconPath, inputValue, isPassword) ?? "";
        }

        /// <summary>
        /// Only text reaches the handler, under the "Mark" key.
        /// </summary>
        public static void SetMark(string text, bool isImportant = false, bool isAutoClear = true)
        {
            Status("Mark", text);
        }

        public static void ClearMark() => Status("Mark", "");

        public static void SetInfoMark(string source, string text)
        {
            // The source is kept for the log only; the handler receives just the text.
            DeepLogWrite(source + ": " + text);
            Status("InfoMark", text);
        }

        public static void SetWaveformLabel(string text) => Status("WaveformLabel", text);

        public static void SetWaveformLabelNoLock(string text) => Status("WaveformLabel", text);

        public static void ClearWaveformLabel() => Status("WaveformLabel", "");

        /// <summary>
        /// Uses the key "Waveform", not "WaveformLabel", so it targets a separate status slot from
        /// ClearWaveformLabel.
        /// </summary>
        public static void ClearWaveform() => Status("Waveform", "");

        public static void ClearWaveformNoLock() => Status("Waveform", "");

        public static void SetSearchTimeInfo(string text) => Status("SearchTime", text);

        public static void SetSearchTimeInfoNoLock(string text) => Status("SearchTime", text);

        public static void ClearSearchTimeInfo() => Status("SearchTime", "");

        public static void ShowMessageNow(string text) => Status("Now", text);

        public static void ClearMainInfoBar() => Status("MainInfoBar", "");

        public static void HideProgressDialog() => Status("ProgressDialog", "");

        /// <summary>Opens a web address or a file with the system's program for it.</summary>
        public static void OpenUrl(string url)
        {
            try
            {
                if (OperatingSystem.IsWindows())
                {
                    // Shell execute lets Windows pick the program registered for the URL or file.
                    Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                }
                else
                {
                    // Elsewhere the system opener ("open" on macOS, "xdg-open" otherwise) is run
                    // directly. The URL goes in ArgumentList as one argument, so spaces in it
                    // don't split it.
                    var psi = new ProcessStartInfo(IsMacOS() ? "open" : "xdg-open") { UseShellExecute = false };
                    psi.ArgumentList.Add(url);
                    Process.Start(psi);
                }
            }
            catch (Exception ex)
            {
                LogWrite(LogEventType.Error, "OpenUrl: " + ex.Message);
            }
        }

        /// <summary>Shows a folder (or the folder of a file, the file selected) in the file manager.</summary>
        public static void OpenFolder(string path)
        {
            try
            {
                // A path that is not an existing file is treated as a folder, even when it doesn't
                // exist.
                bool isFile = File.Exists(path);
                string folder = isFile ? Path.GetDirectoryName(path) : path;
                if (OperatingSystem.IsWindows())
                {
                    // "/select," makes Explorer open the parent folder with the file highlighted.
                    // Both forms quote the path for paths with spaces.
                    Process.Start("explorer.exe", isFile ? "/select,\"" + path + "\"" : "\"" + folder + "\"");
                }
                else if (IsMacOS())
                {
                    var psi = new ProcessStartInfo("open");
                    if (isFile)
                    {
                        // "open -R" reveals the file in Finder instead of opening it.
                        psi.ArgumentList.Add("-R");
                    }
                    psi.ArgumentList.Add(isFile ? path : folder);
                    Process.Start(psi);
                }
                else
                {
                    var psi = new ProcessStartInfo("xdg-open");
                    // xdg-open only opens the folder; a file in it is not selected.
                    psi.ArgumentList.Add(folder);
                    Process.Start(psi);
                }
            }
            catch (Exception ex)
            {
                LogWrite(LogEventType.Error, "OpenFolder: " + ex.Message);
            }
        }
    }
}
