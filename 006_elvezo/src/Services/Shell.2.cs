/*
 * Runs a command line through bash or cmd.exe as a child process and returns whatever it printed
 * to standard output; both extension methods only build the argument string for Run.
 */
using System;
using System.Diagnostics;

namespace elvezo.Services
{
    public static class Shell
    {
        public static string Bash(this string cmd)
        {
            // Double quotes are backslash-escaped so the command stays a single quoted argument
            // after -c.
            var escapedArgs = cmd.Replace("\"", "\\\"");
            var result = Run("/bin/bash", $"-c \"{escapedArgs}\"");

            return result;
        }
        public static string Bat(this string cmd)
        {
            var escapedArgs = cmd;
            var result = Run("cmd.exe", $"/c \"{escapedArgs}\"");

            return result;
        }
        static string Run(string filename, string arguments)
        {
            using var process = new Process()
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = filename,
                    Arguments = arguments,
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = false,
                }
            };

            process.Start();
            // Standard output is read to the end before waiting, so a full pipe cannot stall the
            // child before it exits.
            string result = process.StandardOutput.ReadToEnd();
            process.WaitForExit();

            return result;
        }
    }
}
