// Stand-in server start: dotnet run --project stubs/CloudServer -- <folder> [port]
// Serves the folder and the store/shop answers (see CloudServer.cs) on 127.0.0.1 until stopped.
using System;
using System.IO;
using System.Threading.Tasks;

namespace CloudServer;

public static class Program
{
    public static async Task Main(string[] args)
    {
        string folder = args.Length > 0 ? args[0] : Directory.GetCurrentDirectory();
        int port = args.Length > 1 ? int.Parse(args[1]) : 0;
        await using var server = await CloudServer.StartAsync(folder, port);
        Console.WriteLine($"Serving {Path.GetFullPath(folder)} at {server.BaseUrl}");
        Console.WriteLine($"Point the app at it with: ELVEZO_CLOUD_SERVER_URL={server.BaseUrl} ELVEZO_GENERATOR_URL={server.BaseUrl}");
        await server.WaitForShutdownAsync();
    }
}
