using System;
using System.Diagnostics;
using System.IO;

namespace AppServices.Tests;

public class SingleInstanceTests
{
    [Fact]
    public void A_second_copy_hands_its_link_to_the_running_copy_and_exits()
    {
        var home = Directory.CreateTempSubdirectory("single-instance-").FullName;
        Process first = null;
        try
        {
            // The program knows a running copy by its process name alone: a process named "elvezo" stands for it.
            var firstExe = Path.Combine(home, "elvezo");
            File.Copy(File.Exists("/bin/sleep") ? "/bin/sleep" : "/usr/bin/sleep", firstExe);
            first = Process.Start(firstExe, "120");

            // The built program itself, started with a link, in a home of its own and with no display to open a window on.
            var psi = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "elvezo"), "elvezo://prosoundeffects/login/pse_api_test/")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            psi.Environment["HOME"] = home;
            psi.Environment["XDG_CONFIG_HOME"] = Path.Combine(home, ".config");
            psi.Environment["XDG_DATA_HOME"] = Path.Combine(home, ".local", "share");
            psi.Environment.Remove("DISPLAY");
            using var second = Process.Start(psi);
            second.StandardOutput.ReadToEndAsync();
            second.StandardError.ReadToEndAsync();

            Assert.True(second.WaitForExit(60000));
            Assert.Equal(0, second.ExitCode);
            // The running copy takes the link up from here (MainWindowViewModel.CheckPSEUrl).
            var handedOn = Path.Combine(home, ".config", "elvezo", "pse_url_callback.tmp");
            Assert.Equal("elvezo://prosoundeffects/login/pse_api_test/", File.ReadAllText(handedOn));
            Assert.DoesNotContain("Crash Occured", File.ReadAllText(Path.Combine(home, "Documents", "elvezo", "Debug.log")));
        }
        finally
        {
            if (first != null && !first.HasExited)
            {
                first.Kill();
                first.WaitForExit(5000);
            }
            first?.Dispose();
            Directory.Delete(home, true);
        }
    }
}
