/*
 * Hosts a license-server worker with the .NET Generic Host and registers it as a Windows service
 * when the process is not interactive. The worker does its startup on a thread-pool task: it
 * creates the server log, prints OS, architecture, IP, MAC and build date, loads and rewrites the
 * options, and writes a device serial code file whose identifier it also hands to LManager. It
 * then calls LServer.Instance.RunServer with the host's stopping token. A failure while writing
 * the serial code is only reported, but any other exception is logged and rethrown. A finally
 * block logs shutdown and saves the options again, and the OS description comes from WMI,
 * /etc/os-release or uname, or sw_vers, depending on the runtime platform.
 */
using elvezo.Helper;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting.WindowsServices;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Usb.Events;
using static System.Console;
using static System.Runtime.InteropServices.RuntimeInformation;
using static System.Runtime.InteropServices.OSPlatform;

namespace elvezo.LicenseServer
{
    class Program
    {
        /// <summary>
        /// Builds a default host with one hosted service; host.Run blocks until the host shuts
        /// down.
        /// </summary>
        public static void Main(string[] args)
        {
            // A non-interactive process is treated as a service, and Console2 is told so before
            // any output is written.
            bool isService = !Environment.UserInteractive;
            Console2.IsService = isService;

            var builder = Host.CreateDefaultBuilder(args)
                .ConfigureServices((hostContext, services) =>
                {
                    services.AddHostedService<LicenseServerService>();
                });

            if (isService)
            {
                // Only service runs get the Windows service lifetime; interactive runs keep the
                // default console lifetime.
                builder.UseWindowsService();
            }

            var host = builder.Build();
            host.Run();
        }
    }

    public class LicenseServerService : BackgroundService
    {
        [DllImport("ntdll.dll", SetLastError = true)]
        private static extern int RtlGetVersion(ref OSVERSIONINFOEX versionInfo);

        [DllImport("kernel32.dll")]
        private static extern bool GetProductInfo(int majorVersion, int minorVersion,
            int servicePackMajor, int servicePackMinor, out int productType);

        [StructLayout(LayoutKind.Sequential)]
        private struct OSVERSIONINFOEX
        {
            public int dwOSVersionInfoSize;
            public int dwMajorVersion;
            public int dwMinorVersion;
            public int dwBuildNumber;
            public int dwPlatformId;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szCSDVersion;
        }

        /// <summary>
        /// Joins the OS text and the architecture with newlines; on Windows the OS part itself
        /// spans three lines (caption, Version, BuildNumber), so the block has four lines in all.
        /// </summary>
        public static string GetServerInfo()
        {
            List<string> lines = new List<string>()
            {
                "OS: " + GetOSNameAndVersion(),
                $"Architecture: {OSArchitecture}"
            };

            return String.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// Wrapping the startup in Task.Run returns a task right away, so the host does not wait on
        /// the synchronous work. The token only stops the task from starting if it is already
        /// cancelled; cancellation while the task runs reaches only RunServer.
        /// </summary>
        protected override Task ExecuteAsync(CancellationToken stoppingToken)
        {
            return Task.Run(() =>
            {
                try
                {
                    // The log is created before the first ServerLogWrite call.
                    ServerUtils.CreateServerLog();

                    ServerUtils.ServerLogWrite(LogEventType.Info, "==========  License Server Starting!  =============");

                    string localIPAddress = Utils.GetLocalIPAddress2();
                    string macAddress = Utils.GetMACAddress();

                    string serverInfo = "-------- Server Info--------" + Environment.NewLine
                        + GetServerInfo() + Environment.NewLine
                        + "IP Address: " + localIPAddress + Environment.NewLine
                        + "MAC Address: " + macAddress + Environment.NewLine
                        + "--------- ----------- ------";

                    ForegroundColor = ConsoleColor.Cyan;
                    Console2.WriteLine(serverInfo);
                    ResetColor();

                    DateTime dtBuildBase = ServerUtils.GetBuildDateForServer();

                    string dateTimeInfo = "------- LLS Build Number -------" + Environment.NewLine
                        + dtBuildBase.ToString("vyyyy.MM.dd") + Environment.NewLine
                        + "---------- ------------ ----------";

                    ForegroundColor = ConsoleColor.White;
                    Console2.WriteLine(dateTimeInfo);
                    ResetColor();

                    // Writing straight after reading puts the loaded or default options on disk.
                    // This also recreates a settings file that Open deleted because it could not
                    // be parsed.
                    ServerOptions.Instance.ReadOptions();
                    ServerOptions.Instance.WriteOptions();

                    try
                    {
                        Console2.WriteLine("------ Device Serial Code Writing ------");
                        // Set before the watcher instance is first used below.
                        UsbEventWatcher.SuppressDeviceLogs = true;

                        string cpu_id = "";

                        // A UUID.txt in the local documents folder overrides the hardware serial
                        // lookup. Only Environment.NewLine sequences are removed, so a file
                        // holding "AB", a newline and "CD" gives "ABCD".
                        string serialCodePath2 = Path.Combine(ServerUtils.GetLocalDocumentsFolder(), "UUID.txt");
                        if (File.Exists(serialCodePath2))
                        {
                            using (TextReader tr = new StreamReader(serialCodePath2))
                            {
                                cpu_id = tr.ReadToEnd().Replace(Environment.NewLine, "");
                                tr.Close();
                            }
                        }
                        else
                        {
                            // If Instance is null, cpu_id becomes null and the written line is
                            // "LAN_:" followed by the machine name.
                            cpu_id = UsbEventWatcher.Instance?.GetSystemSerialNumber(true);
                        }

                        // The file is overwritten on each start with one line: "LAN_", the
                        // identifier, a colon and the machine name.
                        using (TextWriter tw = new StreamWriter(Path.Combine(ServerUtils.GetLocalDocumentsFolder(), "DeviceSerialCode.txt")))
                        {
                            tw.WriteLine("LAN_" + cpu_id + ":" + Environment.MachineName);
                            tw.Flush();
                            tw.Close();

                            Console2.WriteLine("UUID: " + cpu_id);
                            Console2.WriteLine("------ Wrote Device Serial Code Successfully");
                            // LManager receives the identifier only after the file has been
                            // written. Any exception in this block skips the assignment, and
                            // startup still continues to RunServer.
                            LManager.Instance._cpu_id = cpu_id;
                        }
                    }
                    catch (Exception ex)
                    {
                        ForegroundColor = ConsoleColor.Magenta;
                        WriteLine();
                        Console2.WriteLine("------ Device Serial Code Writing Issue ------");
                        Console2.WriteLine(ex.Message);
                        Console2.WriteLine("---------- ------------ ----------");
                        WriteLine();
                        ResetColor();
                    }

                    // The task body stays inside this call for as long as it lasts. The shutdown
                    // log and the second options save run only after it returns or throws.
                    LServer.Instance.RunServer(stoppingToken);
                }
                catch (Exception ex)
                {
                    ForegroundColor = ConsoleColor.Red;
                    Console2.WriteLine("==========  License Server Crash Occurred  =============");
                    Console2.WriteLine(ex.Message);
                    Console2.WriteLine(ex.StackTrace);
                    ResetColor();
                    Console2.WriteLine("========================================================");
                    WriteLine();

                    ServerUtils.ServerLogWrite(LogEventType.Info, "==========  License Server Crash Occurred  =============");
                    ServerUtils.ServerLogWrite(LogEventType.Error, ex.Message);
                    ServerUtils.ServerLogWrite(LogEventType.Error, ex.StackTrace);
                    // Rethrowing makes the task returned by ExecuteAsync fault, after the crash
                    // has been printed and logged.
                    throw;
                }
                finally
                {
                    // Runs after both a normal return and a crash. WriteOptions' re-entry guard
                    // keeps this save from overlapping one that is already running.
                    ServerUtils.ServerLogWrite(LogEventType.Info, "==========  License Server ShutDown   =============");
                    ServerOptions.Instance.WriteOptions();
                }
            }, stoppingToken);
        }

        /// <summary>
        /// Checks Windows, Linux and OSX in that order; any other platform gets a fixed text.
        /// </summary>
        public static string GetOSNameAndVersion()
        {
            if (IsOSPlatform(Windows))
            {
                return GetWindowsFullInfo();
            }
            else if (IsOSPlatform(Linux))
            {
                return GetLinuxInfo();
            }
            else if (IsOSPlatform(OSX))
            {
                return GetMacOSInfo();
            }
            else
            {
                return "Unknown Operating System";
            }
        }

        private static string GetWindowsFullInfo()
        {
            try
            {
                string osInfo = "";

                // If the query returns several rows, the loop keeps only the last one; if it
                // returns none, osInfo stays empty and an empty string is returned.
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select Caption, Version, BuildNumber FROM Win32_OperatingSystem"))
                using (ManagementObjectCollection results = searcher.Get())
                {
                    foreach (ManagementObject mo in results)
                    {
                        osInfo = $"{mo["Caption"]}" + Environment.NewLine;
                        osInfo += $"Version: {mo["Version"]}" + Environment.NewLine;
                        osInfo += $"BuildNumber: {mo["BuildNumber"]}";
                    }
                }

                return osInfo;
            }
            catch (ManagementException ex)
            {
                // WMI 사용 불가 시 대안
                return "Windows (WMI unavailable: " + ex.Message + ")";
            }
            catch (Exception ex)
            {
                return "Windows (Error: " + ex.Message + ")";
            }
        }

        private static string GetLinuxInfo()
        {
            try
            {
                if (File.Exists("/etc/os-release"))
                {
                    // Only lines starting exactly with NAME= or VERSION= match, so VERSION_ID= is
                    // ignored. Surrounding quotes are stripped: NAME="Example" and VERSION="1.0"
                    // give "Example 1.0". The final Trim drops the space when one of the two is
                    // missing.
                    var lines = File.ReadAllLines("/etc/os-release");
                    string name = "";
                    string version = "";

                    foreach (var line in lines)
                    {
                        if (line.StartsWith("NAME="))
                            name = line.Split('=')[1].Trim('"');
                        else if (line.StartsWith("VERSION="))
                            version = line.Split('=')[1].Trim('"');
                    }

                    return (name + " " + version).Trim();
                }
                else
                {
                    // 비표준 Linux 계열
                    return RunCommand("uname -sr");
                }
            }
            catch (Exception ex)
            {
                return "Linux (error: " + ex.Message + ")";
            }
        }

        private static string GetMacOSInfo()
        {
            try
            {
                // sw_vers prints key-and-value lines such as "ProductVersion:" followed by the
                // number; each of the three fields is pulled out by key, and a missing field
                // becomes an empty string.
                string result = RunCommand("sw_vers");
                string productName = ExtractValue(result, "ProductName:");
                string productVersion = ExtractValue(result, "ProductVersion:");
                string buildVersion = ExtractValue(result, "BuildVersion:");

                return $"{productName} {productVersion} (Build {buildVersion})";
            }
            catch (Exception ex)
            {
                return "macOS (error: " + ex.Message + ")";
            }
        }

        /// <summary>
        /// Returns the text between the first and second colon of the first line whose trimmed
        /// start begins with key, trimmed again. For example, a line "ProductVersion:\t14.2" gives
        /// "14.2"; the result is "" if no line matches.
        /// </summary>
        private static string ExtractValue(string text, string key)
        {
            foreach (var line in text.Split('\n'))
            {
                if (line.TrimStart().StartsWith(key))
                {
                    return line.Split(':')[1].Trim();
                }
            }
            return "";
        }

        /// <summary>
        /// Runs the command through /bin/bash -c with the command wrapped in double quotes. It
        /// waits up to one second for exit, then reads all of standard output; standard error is
        /// redirected but never read.
        /// </summary>
        private static string RunCommand(string command)
        {
            var psi = new ProcessStartInfo("/bin/bash", "-c \"" + command + "\"")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };

            using (var process = Process.Start(psi))
            {
                process.WaitForExit(1000);
                return process.StandardOutput.ReadToEnd().Trim();
            }
        }
    }
}
