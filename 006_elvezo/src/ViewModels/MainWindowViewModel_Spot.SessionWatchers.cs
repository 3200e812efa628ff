/*
 * Detects the session or project open in the current target application and copies it into
 * TargetAppsOptionViewModel's CurrentProjectName and CurrentProjectPath, and in most paths, when
 * the follow-session option is set, into InfoStripViewModel.TransferPath. The timer handlers
 * ProToolsSessionProc, ReaperSessionProc and PProSessionProc each resolve the running target
 * through CheckTargetAppRunning and GetTargetApp and act only when it is their own. They do their
 * checks on the calling thread, and all but one view-model write are queued on
 * RxApp.MainThreadScheduler. Project details arrive in four ways: SDK calls, request/callback
 * pairs through Permission (Reaper and SKI), a loopback TCP listener that parses pushed header
 * text, and WM_COPYDATA messages that trigger OnNuendoTimedEvent, whose reply is split by
 * NuendoSessionSwitching. A FileSystemWatcher reruns the ProTools check, and
 * GetBundleIdFromInfoPlist reads identifiers from an application bundle.
 */
using Avalonia.Controls;
using Avalonia.Styling;
using elvezo.Controls;
using elvezo.Database;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.Models;
using elvezo.Permission;
using elvezo.Services;
using elvezo.ViewModels.Dialogs;
using elvezo.ViewModels.Options;
using elvezo.ViewModels.Tools;
using elvezo.Views;
using CommunityToolkit.Mvvm.Input;
using Dock.Model.Controls;
using Dock.Model.Core;
using FluentAvalonia.Interop.Win32;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reactive.Concurrency;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Threading;

namespace elvezo.ViewModels
{
    public partial class MainWindowViewModel : ReactiveObject
    {
        /// <summary>
        /// Timer handler that StartPTWatcher also calls directly with null arguments, so it must
        /// never read source or e.
        /// </summary>
        private void    ProToolsSessionProc(object source, System.Timers.ElapsedEventArgs e)
        {
            // The whole check is skipped unless following the session folder is enabled.
            // ReaperSessionProc and PProSessionProc still update the project label when the option
            // is off.
            if(!elvezoOptions.Instance.TargetAppsOption.IsFollowSessionFolder)
                return;
            Utils.DeepLogWrite("ProToolsSessionProc: START>>>>>>>>>>");

            // The target is looked up again on every tick, so a change of target application takes
            // effect on the next tick.
            int        runningIdx = CheckTargetAppRunning(false);
            TargetAppModel targetApp = GetTargetApp(runningIdx);
            Utils.DeepLogWrite("ProToolsSessionProc: 01");
                // ToLower makes the match case-insensitive, and CompareTo returning 0 means the
                // strings are equal. If nothing matches, the label is left as it was.
                if (targetApp.sTargetAppProc.ToLower().CompareTo("protools") == 0)
            {
                    Utils.DeepLogWrite("ProToolsSessionProc: 02");
                string projectPath = "";
                string projectName = "";
                // This first test uses the exact process name "Pro Tools". With no such process
                // nothing is updated, and only the END log line is written.
                var processes = Process.GetProcessesByName("Pro Tools");

                string recordPath = "";
                if (processes.Length > 0)
                {
                    Utils.DeepLogWrite("ProToolsSessionProc: 03");

                    try
                    {
                        // If the SDK call throws, the error is logged and projectPath stays empty,
                        // which sends control into the retry branch below.
                        projectPath = ProToolsSDK.GetSessionPath();
                    }
                    catch (Exception ex)
                    {
                        Utils.LogWrite(LogEventType.Error, "ProToolsSessionProc Error: " + ex.Message);
                    }
                    Utils.DeepLogWrite("ProToolsSessionProc: 04 " + projectPath);

                    // The string "Error" is handled exactly like an empty result.
                    if (!string.IsNullOrEmpty(projectPath) && projectPath != "Error")
                    {
                        projectName = ProToolsSDK.GetSessionName();
                        // A backup session is mapped back to the real session folder. For
                        // "/S/Session File Backups/Mix.bak.001.ptx" the directory is "/S/Session
                        // File Backups", the Replace leaves "/S/", and recordPath becomes
                        // "/S/Audio Files".
                        if (projectName.Contains(".bak.") && projectPath.Contains("Session File Backups"))
                        {
                            Utils.DeepLogWrite("PT's Follow Session Folder: Ignoring Backup Session");
                            recordPath = Path.Combine(Path.GetDirectoryName(projectPath).Replace("Session File Backups", ""), "Audio Files");
                        }
                        else
                        {
                            // A normal session "/S/Mix.ptx" gives recordPath "/S/Audio Files".
                            recordPath = Path.Combine(Path.GetDirectoryName(projectPath), "Audio Files");
                        }

                        // This method runs on a timer or task-pool thread, so the view-model
                        // properties are written through the UI scheduler.
                        Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                        {
                            TargetAppsOptionViewModel.Instance.CurrentProjectName = projectName;
                            TargetAppsOptionViewModel.Instance.CurrentProjectPath = projectPath;
                        });

                        // The message and the change happen only when the path differs, so
                        // repeated ticks on the same session stay silent.
                        if (elvezoOptions.Instance.InfoStripOption.TransferPath != recordPath)
                        {
                            Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                            {
                                Utils.ShowMessage(LogEventType.Information, "Transfer Path Changed by 'Follow Session Folder' to...", recordPath);
                                InfoStripViewModel.Instance.TransferPath = recordPath;
                            });
                            Utils.DeepLogWrite("PT's Follow Session Folder: " + recordPath);
                        }
                    }
                    else
                    {

                        try
                        {
                            // This search is wider than the one above: any process whose name
                            // contains either spelling, ignoring case. Both return statements
                            // below leave before the END log.
                            var myProcesses = Process.GetProcesses();
                            var process = myProcesses.FirstOrDefault(p =>
                                p.ProcessName.Contains("Pro Tools", StringComparison.OrdinalIgnoreCase) ||
                                p.ProcessName.Contains("ProTools", StringComparison.OrdinalIgnoreCase)
                            );
                            if (process == null)
                            {
                                Utils.DeepLogWrite("Pro Tools not running - skipping SDK init");
                                return;
                            }

                            Utils.DeepLogWrite("Found Pro Tools process: " + process.ProcessName);
                        }
                        catch (Exception ex)
                        {
                            Utils.DeepLogWrite("Error checking Pro Tools process: " + ex.Message);
                            return;
                        }

                        Utils.DeepLogWrite("PT's FSF Error: Trying Again...");
                        // The SDK is initialised again so that a later tick can retry. This tick
                        // does not query the session path a second time.
                        ProToolsSDK.InitSDK();

                        // Once _isOlderProTools has been set to true here, later ticks skip the
                        // build-date lookup.
                        if (!_isOlderProTools) 
                        {
                            var buildDate = Utils.GetBuildDate(Utils.GetProToolsPath());
                            Utils.DeepLogWrite("Pro Tools Build Date: " + buildDate?.ToShortDateString());

                            DateTime cutoffDate = new DateTime(2022, 12, 1);
                            // A build with no readable date, or one older than the cutoff, is
                            // marked unsupported.
                            if (buildDate == null || buildDate < cutoffDate)
                            {
                                _isOlderProTools = true;
                                // When the build date is null, only the generic version message
                                // below is logged.
                                if(buildDate.HasValue)
                                {
                                    Utils.DeepLogWrite("Unsupported Pro Tools Version: " + buildDate.Value.ToShortDateString());
                                    Utils.LogWrite("Unsupported Pro Tools Version: " + buildDate.Value.ToShortDateString());
                                }

                                Utils.LogWrite("You need version 2022.12 or higher to use Scripting SDK Functions");
                            }
                        }

                        // The label tells an unsupported build apart from the plain "(none)"
                        // state, and the path is cleared to null in both cases.
                        if(_isOlderProTools)
                        {
                            Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                            {
                                TargetAppsOptionViewModel.Instance.CurrentProjectName = "(Unsupported PT Version)";
                                TargetAppsOptionViewModel.Instance.CurrentProjectPath = null;
                            });
                        }
                        else
                        {
                            Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                            {
                                TargetAppsOptionViewModel.Instance.CurrentProjectName = "(none)";
                                TargetAppsOptionViewModel.Instance.CurrentProjectPath = null;
                            });
                        }
                    }
                }
            }

            Utils.DeepLogWrite("ProToolsSessionProc: END <<<<<<<<<<");
        }

        /// <summary>
        /// Asynchronous: the handler installs a reply callback, then sends a request, and the reply
        /// is handled later inside that callback. Unlike ProToolsSessionProc, it does not check
        /// IsFollowSessionFolder.
        /// </summary>
        private void    ReaperSessionProc(object source, System.Timers.ElapsedEventArgs e)
        {
            int        runningIdx = CheckTargetAppRunning(false);
            TargetAppModel targetApp = GetTargetApp(runningIdx);
            if (targetApp.sTargetAppProc.ToLower().CompareTo("reaper") == 0)
            {
                // The lookup uses the target's own process name rather than a hard-coded one.
                Process[] pname = Process.GetProcessesByName(targetApp.sTargetAppProc);
                string recordPath = "";
                if (pname.Length > 0)
                {
                    // The callback is set before the request is sent, so the reply is processed by
                    // this tick's closure. Each tick replaces the callback from the tick before.
                    Permission.Permission.ReaperAnswerAction = new Action<string>((reaperResult) =>
                        {
                            string  projectPath     = "";
                            // A reply looks like "project&&record". For
                            // "C:\P\Song.rpp&&C:\P\Media", projectPath is "C:\P\Song.rpp" and
                            // recordPath is "C:\P\Media". With no "&&", the whole reply is the
                            // project path and recordPath stays empty.
                            int     idx             = reaperResult.IndexOf("&&");
                            if(idx >= 0)
                            {
                                projectPath = reaperResult.Substring(0, idx);
                                recordPath  = reaperResult.Substring(idx + 2, reaperResult.Length - idx - 2);
                            }
                            else
                            {
                                projectPath = reaperResult;
                            }

                            // Empty replies and the exact lowercase status words ok, error and
                            // none all mean no project, and they clear the path to null.
                            if (projectPath == "" || projectPath.CompareTo("ok") == 0 || projectPath.CompareTo("error") == 0 || projectPath.CompareTo("none") == 0 || projectPath.Length == 0)
                            {
                                Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                                {
                                    TargetAppsOptionViewModel.Instance.CurrentProjectName = "(none)";
                                    TargetAppsOptionViewModel.Instance.CurrentProjectPath = null;
                                });
                                return;
                            }

                            // GetFileName turns "C:\P\Song.rpp" into "Song.rpp".
                            string projectName = Path.GetFileName(projectPath);
                            string parentPath = Path.GetDirectoryName(projectPath);

                            Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                            {
                                TargetAppsOptionViewModel.Instance.CurrentProjectName = projectName;
                                TargetAppsOptionViewModel.Instance.CurrentProjectPath = projectPath;
                            });

                            // The transfer path changes only when the reply had a record part that
                            // differs from the current one. The follow-session option is not
                            // checked here.
                            if (recordPath.Length > 0)
                            {
                                if (elvezoOptions.Instance.InfoStripOption.TransferPath != recordPath)
                                {
                                    Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                                    {
                                        Utils.ShowMessage(LogEventType.Information, "Transfer Path Changed by 'Follow Session Folder' to...", recordPath);
                                        InfoStripViewModel.Instance.TransferPath = recordPath;
                                    });
                                }
                            }
                        });

                    var message = "GetProjPath";
                    // The reply comes back through ReaperAnswerAction, which was set above.
                    Permission.Permission.CallReaperWithCallback(4370, message);
                }
                else
                {
                    // If the target's process is not running, the label is reset right away
                    // without sending a request.
                    Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                    {
                        TargetAppsOptionViewModel.Instance.CurrentProjectName = "(none)";
                        TargetAppsOptionViewModel.Instance.CurrentProjectPath = null;
                    });
                }
            }
        }

        /// <summary>
        /// Two requests are made through sendCmdToPPro. The first reply supplies the project name,
        /// and the second supplies the project path.
        /// </summary>
        private void PProSessionProc(object source, System.Timers.ElapsedEventArgs e)
        {
            int runningIdx = CheckTargetAppRunning(false);
            TargetAppModel targetApp = GetTargetApp(runningIdx);
            if (targetApp.sTargetAppProc.ToLower().CompareTo("adobe premiere pro") == 0)
            {
                string projectPath = "";
                string recordPath = "";

                // Each request is expressed entirely as header entries passed to sendCmdToPPro.
                // This one is the poststatus query.
                WebHeaderCollection header = new WebHeaderCollection()
                {
                    { "poststatus", "0" },
                    { "ip", "127.0.0.1" },
                    { "port", "12101" },
                };

                string resMessage = sendCmdToPPro(header);
                // A response containing "Unable to connect" means the panel could not be reached.
                // Only the name label changes, and CurrentProjectPath keeps its old value.
                if(resMessage.Contains("Unable to connect"))
                {
                    Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                    {
                        TargetAppsOptionViewModel.Instance.CurrentProjectName = "(Panel Not Open)";
                    });
                    return;
                }

                // readJsonFromString turns the reply into a key/value dictionary. An empty result
                // from this first reply is taken to mean that no project is open.
                Dictionary<string, string> infos = readJsonFromString(resMessage);

                WebHeaderCollection header2 = new WebHeaderCollection()
                {
                    { "getprojectpath", "0" }
                };

                resMessage = sendCmdToPPro(header2);
                if (resMessage.Contains("Unable to connect"))
                {
                    Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                    {
                        TargetAppsOptionViewModel.Instance.CurrentProjectName = "(Panel Not Open)";
                    });
                    return;
                }

                Dictionary<string, string> infos2 = readJsonFromString(resMessage);

                // When the first reply is empty, the second reply is ignored and the label becomes
                // "(none)".
                if (infos.Count == 0)
                {
                    if (TargetAppsOptionViewModel.Instance != null)
                    {
                        Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                        {
                            TargetAppsOptionViewModel.Instance.CurrentProjectName = "(none)";
                        });
                    }
                }
                else
                {
                    string projectName = "";
                    // Both keys are needed for recordPath. If "projectname" is missing, the &&
                    // stops early and projectPath keeps "". If only "projectpath" is missing, the
                    // out parameter sets it to null, and the line below turns that back into "".
                    if (infos.TryGetValue("projectname", out projectName) && infos2.TryGetValue("projectpath", out projectPath))
                    {
                        // recordPath is the project's own folder. For "D:\Edit\Cut.prproj" it is
                        // "D:\Edit".
                        recordPath = Path.GetDirectoryName(projectPath);
                    }
                    projectName ??= "";
                    projectPath ??= "";

                    Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                    {
                        TargetAppsOptionViewModel.Instance.CurrentProjectName = projectName;
                        TargetAppsOptionViewModel.Instance.CurrentProjectPath = projectPath;
                    });

                    if (elvezoOptions.Instance.TargetAppsOption.IsFollowSessionFolder && !string.IsNullOrEmpty(recordPath))
                    {
                        // The folder is created when missing, before it becomes the transfer path.
                        if (!Directory.Exists(recordPath))
                        {
                            Directory.CreateDirectory(recordPath);
                        }
                        if (elvezoOptions.Instance.InfoStripOption.TransferPath != recordPath)
                        {
                            Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                            {
                                Utils.ShowMessage(LogEventType.Information, "Transfer Path Changed by 'Follow Session Folder' to...", recordPath);
                                InfoStripViewModel.Instance.TransferPath = recordPath;
                            });
                        }
                    }
                }
                // This write is queued after the name write above. When no path was found, the
                // label therefore ends as "(none)" even if a project name was read.
                if (projectPath == "")
                {
                    Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                    {
                        TargetAppsOptionViewModel.Instance.CurrentProjectName = "(none)";
                    });
                    return;
                }
            }
            else
            {
                // Unlike the other two handlers, this one resets the label when its target is not
                // the running one.
                Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                {
                    TargetAppsOptionViewModel.Instance.CurrentProjectName = "(none)";
                });
            }
        }

        /// <summary>
        /// The stop flag is set first, so the accept loop ends once Stop has made the blocked
        /// AcceptSocket throw. Join waits at most one second and does not wait for client threads.
        /// </summary>
        private void    stopPProServer()
        {
            isThreadStop                = true;
            if (this.ppro_Listener != null)
            {
                this.ppro_Listener.Stop();
            }
            if (PPro_Thread != null && PPro_Thread.IsAlive)
            {
                PPro_Thread.Join(1000);
            }
        }

        private void    startPProServer()
        {
            // The listener is bound to the loopback interface, so only local processes can
            // connect.
            this.ppro_IPAddress = new System.Net.IPAddress(new byte[]{127,0,0,1});
            if(ppro_Listener == null)
            {
                ppro_Listener = new TcpListener(ppro_IPAddress, ppro_Port);
            }

            // A new listener is built on every start. If Start throws, for example because the
            // port is in use, the error is logged and no thread is started.
            try
            {
                this.ppro_Listener = new TcpListener(this.ppro_IPAddress, this.ppro_Port);
                this.ppro_Listener.Start();
                this.isThreadStop           = false;
                // The accept loop runs on its own thread so that AcceptSocket can block without
                // holding up the caller.
                this.PPro_Thread            = new System.Threading.Thread(new System.Threading.ThreadStart(this.StartPProListen));
                this.PPro_Thread.Start();
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "startPProServer Error: " + ex.Message);
            }
        }

        private void    StartPProListen()
        {
            int         runningIdx          = CheckTargetAppRunning(false);

            // The loop ends when isThreadStop is set or when AcceptSocket throws. Each connection
            // is handled on a separate thread.
            while (!isThreadStop)
            {
                Socket client           = null;
                try
                {
                    client              = this.ppro_Listener.AcceptSocket();
                }
                catch
                {
                    // 서버가 AcceptSocket에서 대기하고있는데 Listener가 종료되면 예외. 스레드 종료 진행
                    break;
                }
                // client is declared inside the loop, so each thread captures its own socket.
                Thread clientThread     = new Thread(() =>
                {
                    string projectpath;
                    string recordPath;
                    // Receives of up to 256 bytes are read until the blank line that ends the
                    // headers arrives, or the peer closes.
                    Byte[] incomingBytes = new Byte[256];
                    int receivedCount = 0;
                    string responseStr = "";
                    try
                    {
                        do
                        {
                            // Receive returns 0 when the peer closes the connection. Bytes are
                            // decoded as ASCII, which replaces any byte above 127 with '?'.
                            receivedCount = client.Receive(incomingBytes);
                            responseStr += Encoding.ASCII.GetString(incomingBytes, 0, receivedCount);
                        } while (receivedCount > 0 && !responseStr.Contains("\r\n\r\n"));
                    }
                    catch (Exception ex)
                    {
                        Utils.LogWrite(LogEventType.Error, "StartPProListen Receive Error: " + ex.Message);
                        client.Close();
                        return;
                    }
                    // The skip of 13 is the length of "projectname: ". For "projectname:
                    // Cut.prproj\r\n" the value read is "Cut.prproj". If there is no header or no
                    // CRLF after it, the name is "".
                    int idx                 = responseStr.IndexOf( "projectname: ");
                    int idxEnd              = -1;
                    if (idx >= 0)
                    {
                        idx                 += 13;
                        idxEnd              = responseStr.IndexOf("\r\n", idx);
                    }
                    string projectname      = idxEnd >= 0 ? responseStr.Substring(idx, idxEnd - idx) : "";
                    // Only names containing ".prproj", ignoring case, are processed. Every other
                    // message is discarded and the socket is closed.
                    if (projectname != "" && projectname.ToLower().Contains(".prproj"))
                    {
                        idx         = responseStr.IndexOf("projectpath: ");
                        idxEnd      = -1;
                        if (idx >= 0)
                        {
                            idx         += 13;
                            idxEnd      = responseStr.IndexOf("\r\n", idx);
                        }
                        projectpath = idxEnd >= 0 ? responseStr.Substring(idx, idxEnd - idx) : "";
                        // The first four characters of the value are dropped before the folder is
                        // taken. For "abcd/Vol/Edit/Cut.prproj", recordPath becomes "/Vol/Edit".
                        // The length test makes sure something is left after the cut.
                        if (projectpath.Length > 4)
                        {
                            recordPath =  Path.GetDirectoryName(projectpath.Substring(4));

                            // All view-model and folder work happens on the UI thread. Unlike
                            // PProSessionProc, TransferPath is assigned even when it is unchanged,
                            // and only the message depends on a difference.
                            Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                            {
                                TargetAppsOptionViewModel.Instance.CurrentProjectName = projectname;
                                TargetAppsOptionViewModel.Instance.CurrentProjectPath = projectpath;
                                if (elvezoOptions.Instance.TargetAppsOption.IsFollowSessionFolder && !string.IsNullOrEmpty(recordPath))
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
                            });
                        }
                    }
                    // The socket is closed after parsing, whether or not the message matched.
                    client.Close();
                });
                clientThread.Start();
            }
        }


        public void RegisterWndProcHander()
        {
        }

        void OnWndProcEventHandler(nint hwnd, uint msg, WPARAM wParam, LPARAM lParam)
        {
            try
            {
                switch (msg)
                {
                    case 0x0219:            //WM_DEVICECHANGE
                        // The handler acts only when lParam is non-zero and wParam is one of the
                        // three listed event codes. It then reads the 32-bit field at offset 4,
                        // which the inline note names.
                        if ((int)lParam != 0 && ((int)wParam == DBT_DEVICEREMOVECOMPLETE || (int)wParam == DBT_DEVICEARRIVAL || (int)wParam == 0x0007))
                        {
                            Marshal.ReadInt32((nint)lParam, 4);  //dbch_devicetype
                        }
                        break;

                    case 0x004A:            //WM_COPYDATA
                        // A wParam of -1 marks the SKI copy-data messages. Any other WM_COPYDATA
                        // is ignored.
                        if((int)wParam == -1)
                        {
                            string              result;
                            //IDENTIFIER                          SYMBOL                          VALUE (STRING pointer)
                            //ska_AddProject                      = 1,                            //project_filepath
                            //ska_RemoveProject                   = 2,                            //null
                            //ska_ActivatedProject                = 3,                            //project_filepath
                            //ska_DeactivatedProject              = 4,                            //null

                            COPYDATASTRUCT  cds         = (COPYDATASTRUCT)Marshal.PtrToStructure((nint)lParam, typeof(COPYDATASTRUCT));
                            // cbData bytes are copied out of the sender's buffer, then decoded as
                            // UTF-16 text.
                            nint            ptrData     = new IntPtr(cds.lpData);
                            byte[]          arData      = new byte[cds.cbData];
                            Marshal.Copy(ptrData, arData, 0, cds.cbData);

                            string stringSwitch         = System.Text.Encoding.Unicode.GetString(arData);
                            StringBuilder   project_msg = new StringBuilder();
                            project_msg.Append(stringSwitch);

                            // dwData holds the command code, 0 through 5, and the decoded text is
                            // its payload, which is logged with the result.
                            switch (cds.dwData)
                            {
                                //SKI plugin Functions

                                case 0:                 //SKI plugin started
                                    // Clearing the builder makes the log line show no payload for
                                    // start and stop events.
                                    project_msg.Length  = 0;
                                    result          = "SKI plugin started";
                                    NuendoProject   = "";
                                    break;
                                case 1:                 //SKI project added
                                    result  = "SKI project added";
                                    if (elvezoOptions.Instance.TargetAppsOption.IsFollowSessionFolder)
                                    {
                                        // Cases 1 to 4 each query the project again through
                                        // OnNuendoTimedEvent, but only when following the session
                                        // folder.
                                        OnNuendoTimedEvent();
                                    }
                                    break;
                                case 2:                 //SKI project removed
                                    result          = "SKI project removed";

                                    //not available - GetProjectFile no longer holds any infos
                                    NuendoProject   = "";
                                    // NuendoProject is cleared first, so the label stays "(none)"
                                    // if the new query gets an empty reply.
                                    if (elvezoOptions.Instance.TargetAppsOption.IsFollowSessionFolder)
                                    {
                                        OnNuendoTimedEvent();
                                    }
                                    break;
                                case 3:                 //SKI project activated
                                    result          = "SKI project activated";

                                    if (elvezoOptions.Instance.TargetAppsOption.IsFollowSessionFolder)
                                    {
                                        OnNuendoTimedEvent();
                                    }
                                    break;
                                case 4:                 //SKI project deactivated
                                    result          = "SKI project deactivated";

                                    if (elvezoOptions.Instance.TargetAppsOption.IsFollowSessionFolder)
                                    {
                                        OnNuendoTimedEvent();
                                    }
                                    break;
                                case 5:                 //SKI plugin stopped
                                    project_msg.Length  = 0;
                                    result              = "SKI plugin stopped";
                                    NuendoProject       = "";

                                    NuendoProject                                   = "";
                                    // Unlike the other paths, these writes are not passed through
                                    // the UI scheduler, and the path is set to "" rather than
                                    // null.
                                    TargetAppsOptionViewModel.Instance.CurrentProjectName     = "(none)";
                                    TargetAppsOptionViewModel.Instance.CurrentProjectPath     = "";
                                    break;
                                default:
                                    // An unknown code is logged as an error here and then logged
                                    // again as a normal entry below.
                                    result          = string.Format("Unknown SKI command {0}", (int)cds.dwData);
                                    Utils.LogWrite(LogEventType.Error, result + ": " + project_msg);
                                    break;
                            }
                            Utils.LogWrite(LogEventType.Normal, "+++ NUENDO: " + result + ": " + project_msg);
                        }
                        break;                //SKI
                    }

            }
            catch(Exception e)
            {
            }
        }


        /// <summary>
        /// Works like the Reaper handler: the reply callback is set, then request 8738 is sent. The
        /// reply is stored in NuendoProject and passed on to NuendoSessionSwitching with the index
        /// captured here.
        /// </summary>
        public void     OnNuendoTimedEvent()
        {
            int             runningIdx              = CheckTargetAppRunning(false);
            TargetAppModel  targetApp               = GetTargetApp(runningIdx);

            Permission.Permission.SKIAnswerAction  = new Action<string>((skiResult) =>
                {
                    NuendoProject               = skiResult;
                    NuendoSessionSwitching(runningIdx);
                });

            {
                var message                         = "project path";
                Permission.Permission.CallSKIWithCallback(8738, message);
            }

            // If the reply has not yet arrived, this line may log the previous NuendoProject
            // value.
            Utils.DeepLogWrite("--- NUENDO timed: project " + NuendoProject);
        }

        /// <summary>
        /// Splits a '/' or '\'-separated project path into name and folder. For "/Vol/Proj/Film.npr"
        /// the name is "Film.npr" and the transfer target is "/Vol/Proj/Audio". "No active persistent
        /// project" is a status reply and is shown as no project.
        /// </summary>
        private void            NuendoSessionSwitching(int runningIdx)
        {
            if (NuendoProject != "" && NuendoProject != "No active persistent project")
            {
                string NuendoProjectAudio               = NuendoProject;
                int index                               = NuendoProject.LastIndexOfAny(new[] { '/', '\\' });
                int slen                                = NuendoProject.Length;
                // Removing from the last separator onward keeps only the folder. "/Audio" is
                // always added with a forward slash, so "C:\P\Film.npr" gives "C:\P/Audio".
                NuendoProjectAudio                      = NuendoProject.Remove(NuendoProject.Length - (slen - index));
                NuendoProjectAudio                      = NuendoProjectAudio + "/Audio";
                // Removing through the separator leaves only the file name.
                var NuendoSessionNameOnly               = NuendoProject.Remove(0, index + 1);

                Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                {
                    TargetAppsOptionViewModel.Instance.CurrentProjectName = NuendoSessionNameOnly;
                    TargetAppsOptionViewModel.Instance.CurrentProjectPath = NuendoProject;
                });

                // The transfer path changes only when following is enabled and the new folder
                // differs from the current one.
                if (elvezoOptions.Instance.TargetAppsOption.IsFollowSessionFolder && elvezoOptions.Instance.InfoStripOption.TransferPath != NuendoProjectAudio)
                {
                    Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                    {
                        Utils.ShowMessage(LogEventType.Information, "Transfer Path Changed by 'Follow Session Folder' to...", NuendoProjectAudio);
                        InfoStripViewModel.Instance.TransferPath = NuendoProjectAudio;
                    });
                }
            }
            else
            {
                // An empty project or the status reply clears the name to "(none)" and the path to
                // null.
                Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                {
                    TargetAppsOptionViewModel.Instance.CurrentProjectName = "(none)";
                    TargetAppsOptionViewModel.Instance.CurrentProjectPath = null;
                });
            }
        }



        public void     StartPTWatcher()
        {
            try
            {
                // The watched folder is a preferences directory under the user's Documents folder.
                // If that folder does not exist, setting Path throws, and the catch below logs the
                // error.
                string  path                            = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Library", "Preferences"), "Avid", "Pro Tools");
                // lastChangedTime is shared by every event from this watcher and is set at
                // start-up, so changes within two seconds of starting are ignored.
                DateTime lastChangedTime                = DateTime.Now;
                _fwatcher                               = new FileSystemWatcher();
                _fwatcher.Path                          = path;
                // Both LastWrite and LastAccess changes raise Changed events.
                _fwatcher.NotifyFilter                  = NotifyFilters.LastWrite | NotifyFilters.LastAccess;
                _fwatcher.Changed                       += new System.IO.FileSystemEventHandler((object s, FileSystemEventArgs e) =>
                    {
                        Utils.DeepLogWrite("PT Watcher Watching.... >>>>>>>>>>>>>>>>>>>>");
                        Utils.DeepLogWrite(e.FullPath);
                        TimeSpan        elapsedTime             = DateTime.Now - lastChangedTime;
                        // Debounce: every event resets the time, so a burst of events closer than
                        // two seconds apart triggers at most one check, at its first event.
                        if (elapsedTime.TotalSeconds > 2.0)
                        {
                            // The check runs on the task pool rather than on the watcher's event
                            // thread.
                            Scheduler.Schedule(RxApp.TaskpoolScheduler, () =>
                            {
                                ProToolsSessionProc(null, null);
                            });
                        }
                        lastChangedTime                     = DateTime.Now;
                    });
                _fwatcher.EnableRaisingEvents           = true;
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "PT Watcher Error: " + ex.Message);
            }

        }

        public void     StopPTWatcher()
        {
            if(_fwatcher != null)
            {
                // Dispose stops further events. The field keeps pointing to the disposed watcher.
                _fwatcher.Dispose();
            }
            Utils.DeepLogWrite("PT Watcher Stopped <<<<<<<<<<<<<<<<<<<<<<<<<<");
        }



        /// <summary>
        /// Returns ("", "") when the bundle has no Contents/Info.plist. Each value is taken from
        /// the first string element that follows the matching key element.
        /// </summary>
        public (string bundleId, string appName) GetBundleIdFromInfoPlist(string appPath)
        {
            string                  infoPlistPath                   = Path.Combine(appPath, "Contents", "Info.plist");

            if (!File.Exists(infoPlistPath))
                return ("", "");

            string                  bundleId                        = "";
            string                  appName                         = "";
            try
            {
                var doc                                             = System.Xml.Linq.XDocument.Load(infoPlistPath);
                try
                {
                    // For <key>CFBundleIdentifier</key><string>a.b.c</string> the result is
                    // "a.b.c". A missing key makes ElementsAfterSelf throw, which gives "". A key
                    // with no following string yields null, which is returned as null.
                    bundleId                                        = doc.Element("plist").Element("dict").
                        Elements("key").
                        FirstOrDefault(e => e.Value == "CFBundleIdentifier").
                        ElementsAfterSelf("string").
                        FirstOrDefault()?.Value;
                }
                catch
                {
                    bundleId                                        = "";
                }
                try
                {
                    // The same lookup is done for CFBundleName, with its own catch, so one failure
                    // does not affect the other value.
                    appName                                         = doc.Element("plist").Element("dict").
                        Elements("key").
                        FirstOrDefault(e => e.Value == "CFBundleName").
                        ElementsAfterSelf("string").
                        FirstOrDefault()?.Value;
                }
                catch
                {
                    appName                                         = "";
                }
            }
            catch
            {
                // If the XML cannot be loaded, both values fall back to the bundle folder name
                // without its extension. For example, "/Applications/Foo.app" gives "Foo" for
                // both.
                bundleId = Path.GetFileNameWithoutExtension(appPath);
                appName  = Path.GetFileNameWithoutExtension(appPath);
            }

            return (bundleId, appName);
        }
    }
}
