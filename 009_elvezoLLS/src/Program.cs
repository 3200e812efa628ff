/*
 * Runs a license server as a .NET generic-host background service, and registers it as a Windows
 * service when it runs non-interactively on Windows. On start the worker opens the server log and
 * prints OS, architecture, IP and build-date banners. It then reads and rewrites the settings
 * through ServerOptions and writes a device serial code file to the documents folder. Finally it
 * blocks on LServer.Instance.RunServer until that returns. A failure while writing the serial code
 * is reported and startup continues; any other failure is logged and rethrown, and the settings
 * are saved again on the way out.
 */
using elvezo.Helper;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Console = System.Console;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Management;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace elvezo.LLS;

class Program
{
	public static void Main(string[] args)
	{
		// Environment.UserInteractive is false for a process started as a service, and the same
		// flag is handed to Console2 before any output.
		var isService = !Environment.UserInteractive;
		Console2.IsService = isService;
		var builder = Host.CreateDefaultBuilder(args).ConfigureServices(
		(hostContext, services) => { services.AddHostedService<LicenseServerService>(); });
		// Both conditions are required, so on Linux and macOS, or when launched interactively on
		// Windows, the host runs as a plain console process.
		if (isService && OperatingSystem.IsWindows())
		{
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
	private static extern bool GetProductInfo(
		int majorVersion, int minorVersion,
		int servicePackMajor, int servicePackMinor,
		out int productType);

	/// <summary>
	/// The OS part can itself span several lines on Windows, so the result may have more than two
	/// lines.
	/// </summary>
	public static string GetServerInfo()
	{
		var str = new string[2] {
			"OS: " + GetOSNameAndVersion(), $"Architecture: {RuntimeInformation.OSArchitecture}"
		};
		return string.Join(Environment.NewLine, str);
	}

	protected override Task ExecuteAsync(CancellationToken stoppingToken)
	{
		// Startup and the server loop run on a thread-pool thread, and the Wait on RunServer keeps
		// that thread busy. The returned task therefore completes only when the server returns or
		// something throws.
		return Task.Run(() =>
		{
			try
			{
				ServerUtils.CreateServerLog();
				ServerUtils.ServerLogWrite(LogEventType.Information,  "==========  License Server Starting!  =============");
				var ip = Utils.GetLocalIPAddress2();
				var info = $"-------- Server Info--------{Environment.NewLine}{GetServerInfo()}{Environment.NewLine}IP Address: {ip}{Environment.NewLine}--------- ----------- ------";
				Console.ForegroundColor = ConsoleColor.Cyan;
				Console2.WriteLine(info);
				Console.ResetColor();
				var buildDate = $"------- LLS Build Number -------{Environment.NewLine}{ServerUtils.GetBuildDateForServer().ToString("vyyyy.MM.dd")}{Environment.NewLine}---------- ------------ ----------";
				Console.ForegroundColor = ConsoleColor.White;
				Console2.WriteLine(buildDate);
				Console.ResetColor();
				// The settings have to be loaded before the rest of startup uses MainOption.
				// Writing them straight back persists anything ReadOptions filled in, such as the
				// default admin credentials on a first run.
				ServerOptions.Instance.ReadOptions();
				ServerOptions.Instance.WriteOptions();
				
				// Errors in this block are only printed in magenta, so the server still starts,
				// but LManager.Instance._cpu_id is then not assigned here.
				try
				{
					Console2.WriteLine("------ Device Serial Code Writing ------");
					string docs = ServerUtils.GetLocalDocumentsFolder();
					Console2.WriteLine($"Documents Folder: {docs}");
					// Ensure the directory exists
					if (!Directory.Exists(docs))
					{
						Console2.WriteLine($"Creating directory: {docs}");
						Directory.CreateDirectory(docs);
					}

					// Get UUID
					var uuid = "";
					// A UUID.txt in the documents folder takes priority over the hardware UUID.
					// Only Environment.NewLine sequences are removed, so on Windows the content
					// "ABC\r\n" becomes "ABC".
					var uuidFile = Path.Combine(docs, "UUID.txt");
					if (File.Exists(uuidFile))
					{
						using (TextReader textReader = new StreamReader(uuidFile))
						{
							uuid = textReader.ReadToEnd().Replace(Environment.NewLine, "");
							textReader.Close();
						}
					}
					else
					{
						// On Windows and macOS this throws when no UUID is found, which lands in
						// the catch below. On Linux and other systems it returns "", and the code
						// then becomes "LAN_:" followed by the machine name.
						uuid = GetSystemUUID();
					}
					var dsCodeTxtFilePath = Path.Combine(docs, "DeviceSerialCode.txt");
					Console2.WriteLine($"Writing to: {dsCodeTxtFilePath}");
					// Write Device Serial Code with safe disposal
					using (TextWriter tw = new StreamWriter(dsCodeTxtFilePath))
					{
						// The file is overwritten on every start; for example, UUID "1234-ABCD" on
						// machine HOST1 gives the line "LAN_1234-ABCD:HOST1".
						tw.WriteLine($"LAN_{uuid}:{Environment.MachineName}");
						tw.Flush();
						tw.Close();
						Console2.WriteLine($"UUID: {uuid}");
						Console2.WriteLine("------ Wrote Device Serial Code Successfully");
						// This runs only after the file was written, so a write failure leaves
						// _cpu_id untouched.
						LManager.Instance._cpu_id = uuid;
					}
				} catch (Exception ex)
				{
					Console.ForegroundColor = ConsoleColor.Magenta; Console.WriteLine();
					Console2.WriteLine("------ Device Serial Code Writing Issue ------");
					Console2.WriteLine(ex.Message);
					Console2.WriteLine("---------- ------------ ----------");
					Console.WriteLine(); Console.ResetColor();
				}
				// Because Wait wraps a failure of RunServer in an AggregateException, the crash
				// handler below logs the aggregate's message and stack trace.
				LServer.Instance.RunServer(stoppingToken).Wait();
			}
			catch (Exception ex)
			{
				Console.ForegroundColor = ConsoleColor.Red;
				Console2.WriteLine("==========  License Server Crash Occurred  =============");
				Console2.WriteLine(ex.Message);
				Console2.WriteLine(ex.StackTrace);
				Console.ResetColor();
				Console2.WriteLine("========================================================");
				Console.WriteLine();
				ServerUtils.ServerLogWrite(LogEventType.Information, "==========  License Server Crash Occurred  =============");
				ServerUtils.ServerLogWrite(LogEventType.Error, ex.Message);
				ServerUtils.ServerLogWrite(LogEventType.Error, ex.StackTrace);
				// The rethrow faults the task returned from ExecuteAsync after the finally block
				// has run.
				throw;
			}
			finally
			{
				// This runs on a normal stop and after a crash alike, so the settings are saved on
				// every exit path.
				ServerUtils.ServerLogWrite(LogEventType.Information,  "==========  License Server ShutDown   =============");
				ServerOptions.Instance.WriteOptions();
			}
		}, stoppingToken);
	}

	public static string GetOSNameAndVersion()
	{
		if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
		{
			return GetWindowsFullInfo();
		}
		else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
		{
			return GetLinuxInfo();
		}
		else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
		{
			return GetMacOSInfo();
		}
		return "Unknown Operating System";
	}

	private static string GetWindowsFullInfo()
	{
		if (!OperatingSystem.IsWindows())
			return "Windows (not running on Windows)";
		try
		{
			string osp = "";
			// If the query returns several instances, the last one wins; if it returns none, the
			// result is an empty string.
			using var searcherOS = new ManagementObjectSearcher("Select Caption, Version, BuildNumber FROM Win32_OperatingSystem");
			using var osResults = searcherOS.Get();

			foreach (ManagementObject os in osResults)
			{
				var program = $"{os["Caption"]}{Environment.NewLine}";
				program += $"Version: {os["Version"]}{Environment.NewLine}";
				program += $"BuildNumber: {os["BuildNumber"]}";
				osp = program;
			}
			return osp;
		}
		catch (ManagementException ex)
		{
			return $"Windows (WMI unavailable: {ex.Message})";
		}
		catch (Exception ex)
		{
			return $"Windows (Error: {ex.Message})";
		}
	}

    /// <summary>
    /// Only NAME= and VERSION= lines are used, keeping the text between the first and second '='
    /// with quotes trimmed. For example, NAME="Ubuntu" and VERSION="22.04 LTS" give "Ubuntu 22.04
    /// LTS". Without /etc/os-release it falls back to "uname -sr".
    /// </summary>
    private static string GetLinuxInfo()
    {
        try
        {
            if (File.Exists("/etc/os-release"))
            {
                var lines = File.ReadAllLines("/etc/os-release");
                string name = "", version = "";
                foreach (var line in lines)
                {
                    if (line.StartsWith("NAME="))
                        name = line.Split('=')[1].Trim('"');
                    else if (line.StartsWith("VERSION="))
                        version = line.Split('=')[1].Trim('"');
                }
                return $"{name} {version}".Trim();
            }
            return RunCommand("uname -sr");
        }
        catch (Exception ex)
        {
            return $"Linux (error: {ex.Message})";
        }
    }

    /// <summary>
    /// sw_vers prints "Key: value" lines, and each of the three values is picked out by its key
    /// prefix.
    /// </summary>
    private static string GetMacOSInfo()
    {
        try
        {
            var swVers = RunCommand("sw_vers");
            var productName = ExtractValue(swVers, "ProductName:");
            var version = ExtractValue(swVers, "ProductVersion:");
            var build = ExtractValue(swVers, "BuildVersion:");
            return $"{productName} {version} (Build {build})";
        }
        catch (Exception ex)
        {
            return $"macOS (error: {ex.Message})";
        }
    }

    /// <summary>
    /// Returns the trimmed text between the first and second colon of the first line whose start,
    /// ignoring leading whitespace, matches the key, or "" when no line matches.
    /// </summary>
    private static string ExtractValue(string text, string key)
    {
        foreach (var line in text.Split('\n'))
            if (line.TrimStart().StartsWith(key))
                return line.Split(':')[1].Trim();
        return "";
    }

    /// <summary>
    /// The command is wrapped in double quotes and run through /bin/bash -c. WaitForExit gives it
    /// up to one second, but ReadToEnd still blocks until the output stream closes.
    /// </summary>
    private static string RunCommand(string command)
    {
        var psi = new ProcessStartInfo("/bin/bash", "-c \"" + command + "\"")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };
        using (var proc = Process.Start(psi))
        {
            proc.WaitForExit(1000); // 1 second max
            return proc.StandardOutput.ReadToEnd().Trim();
        }
    }


	/// <summary>
	/// Windows takes the first non-empty UUID from Win32_ComputerSystemProduct and throws
	/// otherwise. macOS parses the ioreg output and throws on any failure or when nothing matches.
	/// Linux tries product_uuid, then sudo dmidecode only when reading that file is denied, then
	/// plain dmidecode, and returns "" when all of these fail. Any other OS returns "".
	/// </summary>
	private static string GetSystemUUID()
	{
		if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
		{
			foreach (var mgmtObj in new ManagementClass("Win32_ComputerSystemProduct").GetInstances())
			{
				var uuid = mgmtObj["UUID"]?.ToString();
				if (!string.IsNullOrEmpty(uuid))
					return uuid;
			}
			throw new Exception("Can't get Device Serial Code. Contact the elvezo team");
		}
		else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
		{
			try
			{
				using var process = new Process()
				{
					StartInfo = {
												FileName = "ioreg",
												Arguments = "-rd1 -c IOPlatformExpertDevice",
												RedirectStandardOutput = true,
												UseShellExecute = false
											}
				};

				process.Start();
				var output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();

				// On macOS Environment.NewLine is "\n", which matches the line breaks in the ioreg
				// output.
				foreach (var line in output.Split(Environment.NewLine))
				{
					if (line.Contains("IOPlatformUUID"))
					{
						// For the line "IOPlatformUUID" = "ABCD-1234", the text after '=' is a
						// space followed by the quoted value. The quotes sit at indexes 1 and 11,
						// so Substring(2, 9) yields ABCD-1234.
						int startIndex = line.IndexOf('=');
						if (startIndex > 0)
						{
							var uuidPart = line.Substring(startIndex + 1);
							int quoteStart = uuidPart.IndexOf("\"") + 1;
							int quoteEnd = uuidPart.LastIndexOf("\"");
							if (quoteStart > 0 && quoteEnd > quoteStart)
								return uuidPart.Substring(quoteStart, quoteEnd - quoteStart);
						}
					}
				}
			}
			catch (Exception) { }
			throw new Exception("Can't get Device Serial Code. Contact the elvezo team");
		}
		else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
		{
			var path = "/sys/class/dmi/id/product_uuid";
			try
			{
				if (File.Exists(path))
				{
					var uuid = File.ReadAllText(path).Trim();
					if (!string.IsNullOrEmpty(uuid)) return uuid!;
				}
			}
			catch (UnauthorizedAccessException)
			{
				try
				{
					var psi = new ProcessStartInfo();
					psi.FileName = "sudo";
					psi.Arguments = "dmidecode -s system-uuid";
					psi.RedirectStandardOutput = true;
					psi.UseShellExecute = false;
					psi.CreateNoWindow = true;

					using (var process = Process.Start(psi))
					{
						var output = process.StandardOutput.ReadToEnd().Trim();
						process.WaitForExit();
						if (!string.IsNullOrEmpty(output)) return output;
					}
				} catch { }
			}
			catch { }

			// This is reached when the file is missing, empty or unreadable, or when the sudo
			// attempt produced nothing.
			try
			{
				var psi = new ProcessStartInfo();
				psi.FileName = "dmidecode";
				psi.Arguments = "-s system-uuid";
				psi.RedirectStandardOutput = true;
				psi.UseShellExecute = false;
				psi.CreateNoWindow = true;

				using (var process = Process.Start(psi))
				{
					var output = process.StandardOutput.ReadToEnd().Trim();
					process.WaitForExit();
					if (!string.IsNullOrEmpty(output)) return output;
				}
			}
			catch { }
		}
		return "";
	}

	/// <summary>
	/// The fields are laid out for the RtlGetVersion declaration above, with szCSDVersion
	/// marshalled inline as 128 characters. dwOSVersionInfoSize must hold the struct size before
	/// such a call.
	/// </summary>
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
}
