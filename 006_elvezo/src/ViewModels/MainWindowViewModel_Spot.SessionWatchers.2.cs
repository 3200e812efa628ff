/*
 * Keeps the displayed project name and path, and optionally the transfer path, in step with
 * whichever audio or video app is the running target. Pro Tools, Reaper and Premiere Pro are
 * queried by timer-signature handlers. Premiere can also push its project over a loopback TCP
 * listener. Nuendo reports through WM_COPYDATA messages that trigger an SKI query, and its reply
 * is handled in NuendoSessionSwitching. A file watcher on the Pro Tools preferences folder reruns
 * the Pro Tools handler, and most view-model writes are queued on the main-thread scheduler. A
 * reader for app-bundle Info.plist files sits alongside.
 */
using elvezo.Helper;
using elvezo.Model;
using elvezo.Models;
using elvezo.Models.Options;
using elvezo.Services;
using elvezo.ViewModels.Options;
using elvezo.ViewModels.Tools;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reactive.Concurrency;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Xml.Linq;


namespace elvezo.ViewModels
{
    public partial class MainWindowViewModel : ReactiveObject
    {

        // PROTOOLS DESKTOP (Macex only)
        private void ProToolsSessionProc(object source, System.Timers.ElapsedEventArgs e)
        {
            // The option is checked first, so while 'Follow Session Folder' is off nothing below
            // runs, not even the START log line.
            if (!elvezoOptions.Instance.TargetAppsOption.IsFollowSessionFolder)
                return;

            Utils.DeepLogWrite("ProToolsSessionProc: START>>>>>>>>>>");

            int runningIdx = CheckTargetAppRunning(false);
            TargetAppModel targetApp = GetTargetApp(runningIdx);

            Utils.DeepLogWrite("ProToolsSessionProc: 01");
            // The lowered process name must equal "protools" exactly, so with any other target app
            // this handler only logs.
            if (targetApp.sTargetAppProc.ToLower().CompareTo("protools") == 0)
            {
                Utils.DeepLogWrite("ProToolsSessionProc: 02");
                string projectPath = "";
                string projectName = "";
                // This looks for processes named exactly "Pro Tools". The broader substring search
                // further down is used only after the session path comes back empty.
                Process[] thisProc = Process.GetProcessesByName("Pro Tools");
                string recordPath = "";
                if (thisProc.Length > 0)
                {
                    Utils.DeepLogWrite("ProToolsSessionProc: 03");
                    try
                    {
                        // An SDK exception is logged and leaves projectPath empty, which sends
                        // control to the retry branch below.
                        projectPath = ProToolsSDK.GetSessionPath();
                    }
                    catch (Exception ex)
                    {
                        Utils.LogWrite(LogEventType.Error, $"ProToolsSessionProc Error: {ex.Message}");
                    }

                    Utils.DeepLogWrite("ProToolsSessionProc: 04 " + projectPath);
                    // The SDK can return the literal string "Error" instead of a path. That value
                    // is handled the same as an empty path.
                    if (!string.IsNullOrEmpty(projectPath) && projectPath != "Error")
                    {
                        projectName = ProToolsSDK.GetSessionName();
                        // The record folder is the "Audio Files" folder beside the session file,
                        // e.g. "D:\Shows\Ep1\Ep1.ptx" gives "D:\Shows\Ep1\Audio Files".
                        recordPath = Path.Combine(Path.GetDirectoryName(projectPath), "Audio Files");

                        // This handler runs on timer or task-pool threads, so view-model
                        // properties are only set from closures queued on the main thread.
                        RxApp.MainThreadScheduler.Schedule(() =>
                        {
                            TargetAppsOptionViewModel.Instance.CurrentProjectName = projectName;
                            TargetAppsOptionViewModel.Instance.CurrentProjectPath = projectPath;
                        }
                        );

                        // The comparison uses the stored option value, so the notice and the
                        // reassignment happen only when the derived folder differs from it.
                        if (elvezoOptions.Instance.InfoStripOption.TransferPath != recordPath)
                        {
                            RxApp.MainThreadScheduler.Schedule(() =>
                            {
                                Utils.ShowMessage(LogEventType.Information, "Transfer Path Changed by 'Follow Session Folder' to...", recordPath);
                                InfoStripViewModel.Instance.TransferPath = recordPath;
                            }
                            );
                            Utils.DeepLogWrite("PT's Follow Seesion Folder: " + recordPath);
                        }
                    }
                    else
                    {
                        try
                        {
                            // Any process whose name contains "Pro Tools" or "ProTools", in any
                            // case, counts as running. If none does, or the listing throws, the
                            // method returns before the SDK is reinitialised and without writing
                            // the END log line.
                            Process[] processes = Process.GetProcesses();
                            Process ptProcess = processes.FirstOrDefault(p =>
                                p.ProcessName.Contains("Pro Tools", StringComparison.OrdinalIgnoreCase) ||
                                p.ProcessName.Contains("ProTools", StringComparison.OrdinalIgnoreCase));

                            if (ptProcess == null)
                            {
                                Utils.DeepLogWrite("Pro Tools not running - skipping SDK init");
                                return;
                            }
                            Utils.DeepLogWrite("Found Pro Tools process: " + ptProcess.ProcessName);
                        }
                        catch (Exception ex)
                        {
                            Utils.DeepLogWrite("Error checking Pro Tools process: " + ex.Message);
                            return;
                        }


                        Utils.DeepLogWrite("PT's FSF Error: Trying Again...");
                        // Each tick that reaches this branch reinitialises the SDK before the
                        // version check below.
                        int rd = ProToolsSDK.InitSDK();

                        // _isOlderProTools only ever goes from false to true here. Once an old or
                        // undated build has been seen, the build date is not read again, and every
                        // later failure shows the unsupported label.
                        if (!_isOlderProTools)
                        {
                            // The Windows install path is the default. On macOS the executable
                            // inside the app bundle is read instead.
                            string PTPath = @"C:\Program Files\Avid\Pro Tools\ProTools.exe";

                            if (Utils.IsMacOS())
                            {
                                PTPath = @"/Applications/Pro Tools.app/Contents/MacOS/Pro Tools";
                            }

                            DateTime? ptVersion = Utils.GetBuildDate(PTPath);
                            Utils.DeepLogWrite($"Pro Tools Build Date: {ptVersion?.ToShortDateString()}");

                            DateTime cutOffDate = new DateTime(2022, 12, 1);

                            // A build date that cannot be read counts the same as one before the
                            // cutoff. Only a known date is written to the log.
                            if (ptVersion == null || ptVersion < cutOffDate)
                            {
                                _isOlderProTools = true;
                                if (ptVersion != null)
                                {
                                    Utils.DeepLogWrite($"Unsupported Pro Tools Version: {ptVersion.Value.ToShortDateString()}");
                                    Utils.LogWrite($"Unsupported Pro Tools Version: {ptVersion.Value.ToShortDateString()}");
                                }
                                Utils.LogWrite("You need version 2022.12 or higher to use Scripting SDK Functions");
                            }
                        }

                        // With an unsupported build the project shows a fixed label; otherwise the
                        // failure shows as no project. Both cases clear the path.
                        if (_isOlderProTools)
                        {
                            RxApp.MainThreadScheduler.Schedule(() =>
                            {
                                TargetAppsOptionViewModel.Instance.CurrentProjectName = "(Unsupported PT Version)";
                                TargetAppsOptionViewModel.Instance.CurrentProjectPath = null;
                            }
                            );
                        }
                        else
                        {
                            RxApp.MainThreadScheduler.Schedule(() =>
                            {
                                TargetAppsOptionViewModel.Instance.CurrentProjectName = "(none)";
                                TargetAppsOptionViewModel.Instance.CurrentProjectPath = null;
                            }
                            );
                        }
                    }
                }

            }
            Utils.DeepLogWrite("ProToolsSessionProc: END <<<<<<<<<<");
        }

        // REAPER DESKTOP (Macex only)
        private void ReaperSessionProc(object source, System.Timers.ElapsedEventArgs e)
        {
            // This handler has no 'Follow Session Folder' check, so a reply that carries a record
            // folder changes the transfer path even while that option is off.
            int runningIdx = CheckTargetAppRunning(false);
            TargetAppModel targetApp = GetTargetApp(runningIdx);

            if (targetApp.sTargetAppProc.ToLower().CompareTo("reaper") == 0)
            {
                // The process is looked up by the configured process name itself, not by a fixed
                // string.
                Process[] thisProc = Process.GetProcessesByName(targetApp.sTargetAppProc);
                string recordPath = "";
                if (thisProc.Length > 0)
                {
                    // The reply arrives through this action, so it is assigned before the request
                    // below is sent. recordPath is a local captured by the closure and is filled
                    // only from the reply.
                    Permission.Permission.ReaperAnswerAction = (string reaperResult) =>
                    {
                        string projectPath = "";
                        // The reply splits at the first "&&". For example,
                        // "C:\Mix\song.rpp&&C:\Mix\Media" gives the project "C:\Mix\song.rpp" and
                        // the record folder "C:\Mix\Media". With no "&&" the whole reply is the
                        // project path and recordPath stays empty.
                        int pos = reaperResult.IndexOf("&&");
                        if (pos >= 0)
                        {
                            projectPath = reaperResult.Substring(0, pos);
                            recordPath = reaperResult.Substring(pos + 2, reaperResult.Length - pos - 2);
                        }
                        else
                        {
                            projectPath = reaperResult;
                        }

                        // Empty replies and the status words "ok", "error" and "none", compared
                        // case-sensitively, all show as no project.
                        if (projectPath == "" || projectPath.CompareTo("ok") == 0 || projectPath.CompareTo("error") == 0 || projectPath.CompareTo("none") == 0 || projectPath.Length == 0)
                        {
                            RxApp.MainThreadScheduler.Schedule(() =>
                            {
                                TargetAppsOptionViewModel.Instance.CurrentProjectName = "(none)";
                                TargetAppsOptionViewModel.Instance.CurrentProjectPath = null;
                            }
                            );

                            return;
                        }

                        // The displayed name is the file part of the path, e.g. "song.rpp" for
                        // "C:\Mix\song.rpp".
                        string projectName = Path.GetFileName(projectPath);
                        string projectDir = Path.GetDirectoryName(projectPath);

                        RxApp.MainThreadScheduler.Schedule(() =>
                        {
                            TargetAppsOptionViewModel.Instance.CurrentProjectName = projectName;
                            TargetAppsOptionViewModel.Instance.CurrentProjectPath = projectPath;
                        }
                        );

                        // An empty record folder leaves the transfer path as it is.
                        if (recordPath.Length > 0)
                        {
                            if (elvezoOptions.Instance.InfoStripOption.TransferPath != recordPath)
                            {
                                RxApp.MainThreadScheduler.Schedule(() =>
                                {
                                    Utils.ShowMessage(LogEventType.Information, "Transfer Path Changed by 'Follow Session Folder' to...", recordPath);
                                    InfoStripViewModel.Instance.TransferPath = recordPath;
                                }
                                );
                            }
                        }
                    };

                    string command = "GetProjPath";
                    // The request goes out only after the answer action is set, so whatever reply
                    // comes back is parsed by that closure.
                    int result = Permission.Permission.CallReaperWithCallback(4370, command);

                }
                else
                {
                    // If no process with the configured name exists, the project shows as none.
                    RxApp.MainThreadScheduler.Schedule(() =>
                    {
                        TargetAppsOptionViewModel.Instance.CurrentProjectName = "(none)";
                        TargetAppsOptionViewModel.Instance.CurrentProjectPath = null;
                    }
                    );
                }
                }
        }

        // PREMIERE PRO DESKTOP (Macex only)
        private void PProSessionProc(object source, System.Timers.ElapsedEventArgs e)
        {
            int runningIdx = CheckTargetAppRunning(false);
            TargetAppModel targetApp = GetTargetApp(runningIdx);

            // Only a target whose lowered process name is exactly "adobe premiere pro" is queried.
            // Any other target shows no project.
            if (targetApp.sTargetAppProc.ToLower().CompareTo("adobe premiere pro") == 0)
            {
                string projectpath = "";
                string recordPath = "";
                // The first request asks for status and the project name, and the second, below,
                // asks for the project path. Both are sent through sendCmdToPPro as header
                // collections.
                WebHeaderCollection headers = new WebHeaderCollection
                    {
                        { "poststatus", "0" },
                        { "ip", "127.0.0.1"},
                        { "port", "12101"}
                    };

                string ret = sendCmdToPPro(headers);
                // A reply containing "Unable to connect" is read as the panel not being open. Only
                // the name is changed, so the path keeps its old value.
                if (ret.Contains("Unable to connect"))
                {
                    RxApp.MainThreadScheduler.Schedule(() =>
                    {
                        TargetAppsOptionViewModel.Instance.CurrentProjectName = "(Panel Not Open)";
                    }
                    );

                    return;
                }

                // dict1 holds the status reply, which is where "projectname" is looked up.
                Dictionary<string, string> dict1 = readJsonFromString(ret);

                WebHeaderCollection headers1 = new WebHeaderCollection
                {
                    { "getprojectpath", "0" }
                };

                ret = sendCmdToPPro(headers1);
                if (ret.Contains("Unable to connect"))
                {
                    RxApp.MainThreadScheduler.Schedule(() =>
                    {
                        TargetAppsOptionViewModel.Instance.CurrentProjectName = "(Panel Not Open)";
                    }
                    );

                    return;
                }

                Dictionary<string, string> dict2 = readJsonFromString(ret);


                // An empty status reply means no project. projectpath is still "" at that point,
                // so the check at the end queues "(none)" a second time.
                if (dict1.Count == 0)
                {
                    if (TargetAppsOptionViewModel.Instance != null)
                    {
                        RxApp.MainThreadScheduler.Schedule(() =>
                        {
                            TargetAppsOptionViewModel.Instance.CurrentProjectName = "(none)";
                        }
                        );
                    }

                }
                else
                {
                    string projectname = "";
                    // TryGetValue sets its out value to null on a miss. A missing name makes
                    // projectname null and skips the path lookup, and a missing path makes
                    // projectpath null. The two ??= lines turn those back into "", so a name with
                    // no path gives name "X.prproj" and path "".
                    if (dict1.TryGetValue("projectname", out projectname))
                    {
                        if (dict2.TryGetValue("projectpath", out projectpath))
                        {
                            // For Premiere the record folder is the project's own folder, with no
                            // subfolder appended.
                            recordPath = Path.GetDirectoryName(projectpath);
                        }
                    }                    
                    projectname ??= "";
                    projectpath ??= "";

                    RxApp.MainThreadScheduler.Schedule(() =>
                    {
                        TargetAppsOptionViewModel.Instance.CurrentProjectName = projectname;
                        TargetAppsOptionViewModel.Instance.CurrentProjectPath = projectpath;
                    }
                    );

                    // A missing folder is created here on the calling thread before the transfer
                    // path is pointed at it.
                    if (elvezoOptions.Instance.TargetAppsOption.IsFollowSessionFolder && !string.IsNullOrEmpty(recordPath))
                    {
                        if (!Directory.Exists(recordPath))
                        {
                            Directory.CreateDirectory(recordPath);
                        }

                        if (elvezoOptions.Instance.InfoStripOption.TransferPath != recordPath)
                        {
                            RxApp.MainThreadScheduler.Schedule(() =>
                            {
                                Utils.ShowMessage(LogEventType.Information, "Transfer Path Changed by 'Follow Session Folder' to...", recordPath);
                                InfoStripViewModel.Instance.TransferPath = recordPath;
                            }
                            );
                        }
                    }
                }

                // Main-thread work runs in the order it was queued, so this "(none)" overwrites
                // any name set above whenever no path was found.
                if (projectpath == "")
                {
                    RxApp.MainThreadScheduler.Schedule(() =>
                    {
                        TargetAppsOptionViewModel.Instance.CurrentProjectName = "(none)";
                    }
                    );

                    return;
                }
            }
            else
            {
                RxApp.MainThreadScheduler.Schedule(() =>
                {
                    TargetAppsOptionViewModel.Instance.CurrentProjectName = "(none)";
                }
                );

                return;
            }
        }

        // Get Session Info from Premiere Pro
        private void stopPProServer()
        {
            // The flag is set before the listener is stopped. Stop makes the blocked AcceptSocket
            // throw, the loop breaks, and Join then waits up to one second for the listen thread.
            isThreadStop = true;
            if (ppro_Listener != null)
                ppro_Listener.Stop();
            if (PPro_Thread != null && PPro_Thread.IsAlive)
                PPro_Thread.Join(1000);
        }

        private void startPProServer()
        {
            // The listener binds to loopback only, so it accepts connections from the same
            // machine.
            ppro_IPAddress = new IPAddress(new byte[] { 127, 0, 0, 1 });
            if (ppro_Listener == null)
                ppro_Listener = new System.Net.Sockets.TcpListener(ppro_IPAddress, ppro_Port);

            try
            {
                // Construction, Start and the thread launch sit inside the try, so a port that
                // cannot be bound is logged rather than thrown. The stop flag is cleared before
                // the thread starts; otherwise the loop would exit at once.
                ppro_Listener = new System.Net.Sockets.TcpListener(ppro_IPAddress, ppro_Port);
                ppro_Listener.Start();
                isThreadStop = false;
                PPro_Thread = new Thread(new ThreadStart(StartPProListen));
                PPro_Thread.Start();
            }
            catch (Exception ex)
            {
                // listener could not be started
                Utils.LogWrite(LogEventType.Error, $"PPro Server Start Error: {ex.Message}");
            }
        }

        private void StartPProListen()
        {
            int runningIdx = CheckTargetAppRunning(false);

            // The loop normally ends through the exception AcceptSocket throws after Stop. The
            // flag itself is only rechecked between connections.
            while (!isThreadStop)
            {
                System.Net.Sockets.Socket client = null;
                try
                {
                    client = ppro_Listener.AcceptSocket();
                }
                catch
                {
                    // we get an exception every time we stop the server, fall back to exit 'while()'
                    break;
                }

                // client is declared inside the loop body, so each per-connection thread captures
                // its own socket. One connection carries one message and is then closed.
                Thread x = new Thread(new ThreadStart(() =>
                {
                    // POST Session Data
                    string projectpath;
                    string recordPath;

                    try
                    {
                        // Data is read in 256-byte chunks until the blank line that ends the
                        // headers appears or the peer closes, when Receive returns 0. ASCII
                        // decoding turns each non-ASCII byte into '?', so names containing such
                        // characters arrive altered.
                        byte[] b = new byte[256];

                        int count = client.Receive(b);
                        // Here i am Receiving Data Which is send by Client
                        string str = Encoding.ASCII.GetString(b, 0, count);
                        while (count > 0 && !str.Contains("\r\n\r\n"))
                        {
                            count = client.Receive(b);
                            str += Encoding.ASCII.GetString(b, 0, count);
                        }
                        // "projectname: " is 13 characters long, so a label found at index 40
                        // gives pos1 53, and the value runs to the next CRLF. A missing label
                        // gives -1 + 13 = 12, which is below 13, so pos2 becomes -1 and the name
                        // is empty.
                        int pos1 = str.IndexOf("projectname: ");
                        pos1 += 13;
                        int pos2 = pos1 < 13 ? -1 : str.IndexOf("\r\n", pos1);
                        string projectname = pos2 < 0 ? "" : str.Substring(pos1, pos2 - pos1);

                        // Only names containing ".prproj", in any case, are acted on. Any other
                        // message just has its connection closed.
                        if (projectname != "" && projectname.ToLower().Contains(".prproj"))
                        {

                            pos1 = str.IndexOf("projectpath: ");
                            pos1 += 13;
                            pos2 = pos1 < 13 ? -1 : str.IndexOf("\r\n", pos1);
                            projectpath = pos2 < 0 ? "" : str.Substring(pos1, pos2 - pos1);

                            if (projectpath != "")
                            {
                                // The first four characters are removed before the directory is
                                // taken, e.g. "abcd/Vol/Show/Cut.prproj" gives "/Vol/Show". A path
                                // shorter than four characters makes Substring throw, and the
                                // catch below logs it.
                                recordPath = Path.GetDirectoryName(projectpath.Substring(4));

                                // Everything in this closure, including directory creation, runs
                                // on the main thread. Unlike the polled handlers, TransferPath is
                                // assigned on every valid message, and only the notice depends on
                                // a change.
                                RxApp.MainThreadScheduler.Schedule(() =>
                                {
                                    TargetAppsOptionViewModel.Instance.CurrentProjectName = projectname;
                                    TargetAppsOptionViewModel.Instance.CurrentProjectPath = projectpath;
                                    if (elvezoOptions.Instance.TargetAppsOption.IsFollowSessionFolder)
                                    {
                                        if (!Directory.Exists(recordPath))
                                        {
                                            Directory.CreateDirectory(recordPath);
                                        }

                                        if (elvezoOptions.Instance.InfoStripOption.TransferPath != recordPath)
                                        {
                                            Utils.ShowMessage(LogEventType.Information, "Transfer Path Changed by 'Follow Session Folder' to...", recordPath);
                                        }

                                        InfoStripViewModel.Instance.TransferPath = recordPath;
                                    }
                                }
                                );
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Utils.LogWrite(LogEventType.Error, $"PPro Listener Error: {ex.Message}");
                    }

                    // Close runs after success and after a logged exception alike, so each
                    // accepted socket is closed when its thread finishes.
                    client.Close();
                }));

                x.Start();
            }
        }




        public void RegisterWndProcHander()
        {
        }

        /// <summary>
        /// This window-procedure hook handles two messages. Any exception is caught and dropped, so
        /// nothing propagates into the message loop.
        /// </summary>
        private void OnWndProcEventHandler(nint hwnd, uint msg, FluentAvalonia.Interop.Win32.WPARAM wParam, FluentAvalonia.Interop.Win32.LPARAM lParam)
        {
            try
            {
                switch (msg)
                {
                    case 0x4A: /* WM_COPYDATA */
                        // Only WM_COPYDATA sent with wParam -1 is treated as an SKI notification.
                        if ((nint)wParam == -1) /* INCOMING ARGS */
                        {
                            // lParam points to a COPYDATASTRUCT. cbData bytes at lpData are copied
                            // out and decoded as UTF-16, so a trailing null in the payload stays
                            // in the text.
                            var cds = (COPYDATASTRUCT)Marshal.PtrToStructure((IntPtr)(long)lParam, typeof(COPYDATASTRUCT));
                            var strPtr = new IntPtr(cds.lpData);
                            var eStringBytes = new byte[cds.cbData];
                            Marshal.Copy(strPtr, eStringBytes, 0, cds.cbData);
                            string output = Encoding.Unicode.GetString(eStringBytes);
                            StringBuilder string_output = new StringBuilder();
                            string_output.Append(output);

                            string strmsg;
                            // dwData carries the command code. Codes 0 and 5 empty the text, so
                            // their log line carries no payload. Codes 1 to 4 request a fresh
                            // project path when 'Follow Session Folder' is on.
                            switch (cds.dwData)
                            {
                                case 0:
                                    string_output.Length = 0;
                                    strmsg = "SKI plugin started";
                                    NuendoProject = "";
                                    break;
                                case 1:
                                    strmsg = "SKI project added";
                                    if (elvezoOptions.Instance.TargetAppsOption.IsFollowSessionFolder)
                                    {
                                        OnNuendoTimedEvent();
                                    }
                                    break;
                                case 2:
                                    strmsg = "SKI project removed";
                                    // NuendoProject is cleared before the re-query, so it stays
                                    // empty until an SKI reply sets it again.
                                    NuendoProject = "";
                                    if (elvezoOptions.Instance.TargetAppsOption.IsFollowSessionFolder)
                                    {
                                        OnNuendoTimedEvent();
                                    }
                                    break;
                                case 3:
                                    strmsg = "SKI project activated";
                                    if (elvezoOptions.Instance.TargetAppsOption.IsFollowSessionFolder)
                                    {
                                        OnNuendoTimedEvent();
                                    }
                                    break;
                                case 4:
                                    strmsg = "SKI project deactivated";
                                    if (elvezoOptions.Instance.TargetAppsOption.IsFollowSessionFolder)
                                    {
                                        OnNuendoTimedEvent();
                                    }
                                    break;
                                case 5:
                                    string_output.Length = 0;
                                    strmsg = "SKI plugin stopped";
                                    NuendoProject = "";
                                    NuendoProject = "";
                                    // When the plugin stops, the project display is reset to
                                    // "(none)" with an empty path rather than null.
                                    TargetAppsOptionViewModel.Instance.CurrentProjectName = "(none)";
                                    TargetAppsOptionViewModel.Instance.CurrentProjectPath = "";
                                    break;
                                default:
                                    // An unknown code is logged as an error here and logged again
                                    // by the information line below.
                                    strmsg = string.Format("Unknown SKI command {0}", cds.dwData);
                                    Utils.LogWrite(LogEventType.Error, $"{strmsg}: {string_output}");
                                    break;
                            }

                            Utils.LogWrite(LogEventType.Information, $"+++ NUENDO: {strmsg}: {string_output}");
                        }
                        break;
                    case 0x0219: /* WM_DEVICECHANGE */
                        // For the three listed wParam codes with a non-null lParam, the 32-bit
                        // field at byte offset 4 of the pointed-to header is read. The branch for
                        // value 2 leaves the work to the USB event handling, as noted inside it.
                        if ((int)lParam != 0 && ((int)wParam == DBT_DEVICEREMOVECOMPLETE || (int)wParam == DBT_DEVICEARRIVAL || (int)wParam == 0x0007))
                        {
                            int dbcv_devicetype = Marshal.ReadInt32((nint)lParam, 4);
                            if (dbcv_devicetype == 2)
                            {
                                // Audio Device changed - handled by USB event
                            }
                            break;
                        }
                        break;
                    default:
                        break;
                }
            }
            catch (Exception)
            {
            }
        }

        public void OnNuendoTimedEvent()
        {
            int runningIdx = CheckTargetAppRunning(false);
            TargetAppModel targetApp = GetTargetApp(runningIdx);

            // The answer action is replaced on every call, before the request is sent, and
            // captures this call's runningIdx. The reply is stored in NuendoProject, and then the
            // display is updated.
            Permission.Permission.SKIAnswerAction = (string skiResult) =>
            {
                NuendoProject = skiResult;
                NuendoSessionSwitching(runningIdx);
            };

            string command = "project path";
            int result = Permission.Permission.CallSKIWithCallback(8738, command);

            // The logged value is NuendoProject as it stands when this line runs.
            Utils.DeepLogWrite("--- NUENDO timed: project " + NuendoProject);
        }

        private void NuendoSessionSwitching(int runningIdx)
        {
            // Empty text and the status reply "No active persistent project" both show as no
            // project.
            if (NuendoProject != "" && NuendoProject != "No active persistent project")
            {
                string NuendoProjectAudio = NuendoProject;
                // Take "C:\P\Film\Film.npr": the last separator is at index 9 and the length is
                // 18, so Remove(18 - 9) keeps "C:\P\Film". The audio folder becomes
                // "C:\P\Film/Audio", with a forward slash whatever separator the path used. The
                // name is everything after index 9, "Film.npr".
                int pos = NuendoProject.LastIndexOfAny(new[] { '/', '\\' });
                int NuendoProjectLen = NuendoProject.Length;
                NuendoProjectAudio = NuendoProject.Remove(NuendoProject.Length - (NuendoProjectLen - pos));
                NuendoProjectAudio += "/Audio";

                string NuendoSessionNameOnly = NuendoProject.Remove(0, pos + 1);

                RxApp.MainThreadScheduler.Schedule(() =>
                {
                    TargetAppsOptionViewModel.Instance.CurrentProjectName = NuendoSessionNameOnly;
                    TargetAppsOptionViewModel.Instance.CurrentProjectPath = NuendoProject;
                }
                );

                // The transfer path changes only while the option is on and only when the new
                // folder differs from the stored value. The project display above is updated
                // either way.
                if (elvezoOptions.Instance.TargetAppsOption.IsFollowSessionFolder)
                {
                    if (elvezoOptions.Instance.InfoStripOption.TransferPath != NuendoProjectAudio)
                    {
                        RxApp.MainThreadScheduler.Schedule(() =>
                        {
                            Utils.ShowMessage(LogEventType.Information, "Transfer Path Changed by 'Follow Session Folder' to...", NuendoProjectAudio);
                            InfoStripViewModel.Instance.TransferPath = NuendoProjectAudio;
                        }
                        );
                    }
                }
            }
            else
            {
                RxApp.MainThreadScheduler.Schedule(() =>
                {
                    TargetAppsOptionViewModel.Instance.CurrentProjectName = "(none)";
                    TargetAppsOptionViewModel.Instance.CurrentProjectPath = null;
                }
                );

            }
        }


        ///////////////////////////////
        ///
        /// WATCHING PT CHANGED FILE
        ///
        ////////////////////////////////

        public void StartPTWatcher()
        {
            try
            {
                // The watched folder is "Avid/Pro Tools" under Library/Preferences, beneath the
                // MyDocuments folder. If that folder does not exist, setting Path throws and the
                // catch logs it, so no events are raised.
                string path = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                path = Path.Combine(path, "Library");
                path = Path.Combine(path, "Preferences");
                string session_path = Path.Combine(path, "Avid");
                session_path = Path.Combine(session_path, "Pro Tools");
                // lastChangedTime is a local captured by the handler and shared by all its events.
                // Because it starts at the current time, a write within two seconds of startup is
                // ignored.
                DateTime lastChangedTime = DateTime.Now;

                _fwatcher = new FileSystemWatcher();
                _fwatcher.Path = session_path;
                // Only last-write and last-access changes raise Changed.
                _fwatcher.NotifyFilter = NotifyFilters.LastAccess | NotifyFilters.LastWrite;

                _fwatcher.Changed += (s, e) =>
                {
                    Utils.DeepLogWrite("PT Watcher Watching.... >>>>>>>>>>>>>>>>>>>>");
                    Utils.DeepLogWrite(e.FullPath);

                    // A run is queued only if more than two seconds have passed since the previous
                    // event, and the timestamp is updated on every event. Events arriving 1 s
                    // apart are therefore all dropped after the first.
                    if ((DateTime.Now - lastChangedTime).TotalSeconds > 2)
                    {
                        RxApp.TaskpoolScheduler.Schedule(() =>
                        {
                            // The null arguments are harmless because the handler never reads
                            // source or e. The query runs on the task pool, off the watcher's
                            // callback thread.
                            ProToolsSessionProc(null, null);
                        }
                        );
                    }

                    lastChangedTime = DateTime.Now;
                };

                _fwatcher.EnableRaisingEvents = true;
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, $"PT Watcher Error: {ex.Message}");
            }
        }

        public void StopPTWatcher()
        {
            // Dispose stops further events. The field still holds the disposed instance, and
            // StartPTWatcher creates a new one each time it runs.
            if (_fwatcher != null)
                _fwatcher.Dispose();
            Utils.DeepLogWrite("PT Watcher Stopped <<<<<<<<<<<<<<<<<<<<<<<<<<");
        }

        /// <summary>
        /// Returns (identifier, name) read from Contents/Info.plist inside the bundle folder. A
        /// missing file gives two empty strings.
        /// </summary>
        public (string, string) GetBundleIdFromInfoPlist(string appPath)
        {
            string CFBundleName = "";
            string CFBundleIdentifier = "";

            // Construct path to Info.plist
            string plistPath = Path.Combine(appPath, "Contents", "Info.plist");

            if (!File.Exists(plistPath))
            {
                return (CFBundleIdentifier, CFBundleName);
            }

            try
            {
                // Load the plist file
                var doc = XDocument.Load(plistPath);

                // Find the CFBundleIdentifier key and its value
                try
                {
                    // The value is the first string sibling after the matching key. If the key is
                    // absent, FirstOrDefault gives null, ElementsAfterSelf throws, and the catch
                    // stores "". If no string follows the key, the result is null rather than "".
                    CFBundleIdentifier = doc.Element("plist").Element("dict").Elements("key")
                        .FirstOrDefault(e => e.Value == "CFBundleIdentifier")
                        .ElementsAfterSelf("string")
                        .FirstOrDefault()?.Value;
                }
                catch
                {
                    CFBundleIdentifier = "";
                }

                try
                {
                    CFBundleName = doc.Element("plist").Element("dict").Elements("key")
                        .FirstOrDefault(e => e.Value == "CFBundleName")
                        .ElementsAfterSelf("string")
                        .FirstOrDefault()?.Value;
                }
                catch
                {
                    CFBundleName = "";
                }
            }
            catch
            {
                CFBundleIdentifier = Path.GetFileNameWithoutExtension(appPath);
                CFBundleName = Path.GetFileNameWithoutExtension(appPath);
            }

            return (CFBundleIdentifier, CFBundleName);
        }
    }
}
