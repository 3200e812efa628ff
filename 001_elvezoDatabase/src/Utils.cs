/*
 * Static helpers for the local IPv4 address, a path check and file listing with several patterns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace elvezo.Database;

internal static class Utils
{
    public static String GetLocalIPAddress()
    {
        var host = Dns.GetHostEntry(Dns.GetHostName());
        foreach (IPAddress ip in host.AddressList)
        {
            if (ip.AddressFamily == AddressFamily.InterNetwork)
            {
                return ip.ToString();
            }
        }
        throw new Exception("No network adapters with an IPv4 address in the system!");
    }

    public static bool IsLocalDb(string path)
    {
        // The substring test is case-sensitive, and any path without "Shared" or "Remote" returns
        // true.
        if (path.Contains("Shared") || path.Contains("Remote"))
        {
            return false;
        }
        return true;
    }

    public static string[] GetFiles(string path, string searchPattern, SearchOption searchOption)
    {
        var searchPatterns = searchPattern.Split('|');
        List<string> files = new List<string>();
        foreach (string sp in searchPatterns)
        {
            // The results of each '|'-separated pattern are appended in turn. A file that matches
            // two patterns, such as a.wav with "*.wav|a.*", is listed twice.
            files.AddRange(Directory.GetFiles(path, sp, searchOption));
        }

        return files.ToArray();
    }
    
}
