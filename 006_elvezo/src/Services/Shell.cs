/*
 * Extension methods on a command string run it through bash -c or cmd.exe /c and return its
 * standard output as text, both going through one shared launcher.
 */
using System.Diagnostics;

namespace elvezo.Services
{
    public static class Shell
    {
        public static string Bash(this string cmd)
        {
            // Inner double quotes are escaped so they don't close the quotes wrapped around the
            // command.
            var escapedCmd = cmd.Replace("\"", "\\\"");

            return Run("/bin/bash","-c \"" + escapedCmd + "\"");
            
        }

        public static string Bat(this string cmd)
        {
            var escapedcmd = cmd;

            return Run("cmd.exe", "/c \"" + escapedcmd + "\"");
        }

        private static string Run(string filename, string arguments) {
            using var process = new Process() {
                StartInfo = new ProcessStartInfo {
                    FileName = filename,
                    Arguments = arguments,
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = false,
                }
            };

            process.Start();
            // Reading all output before WaitForExit keeps a full output pipe from stalling the
            // child process.
            string result = process.StandardOutput.ReadToEnd();
            process.WaitForExit();

            return result;
        }

    }
}
