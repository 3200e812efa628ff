using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using elvezo.Tcp;

namespace LLS.Tests;

/// <summary>
/// The built licence server program, run as its own process with HOME (and the XDG folders) in a
/// temp folder, listening on a free port written into its settings file first.
/// </summary>
public sealed class LlsProcess : IDisposable
{
    private readonly Process _process;
    private readonly StringBuilder _output = new StringBuilder();
    public string Home { get; }
    public int Port { get; }
    public string SettingsFile { get; }

    public LlsProcess()
    {
        Home = Directory.CreateTempSubdirectory("lls-home").FullName;
        Port = FreePort();
        // The server's data folder is ApplicationData/elvezo ($XDG_CONFIG_HOME/elvezo here).
        var dataFolder = Path.Combine(Home, ".config", "elvezo");
        Directory.CreateDirectory(dataFolder);
        SettingsFile = Path.Combine(dataFolder, "LicenseServer.settings");
        File.WriteAllText(SettingsFile,
            $"<?xml version=\"1.0\"?>\n<LicenseServerOption>\n  <ServerPort>{Port}</ServerPort>\n</LicenseServerOption>\n");

        var serverDll = typeof(elvezo.LLS.LServer).Assembly.Location;
        var psi = new ProcessStartInfo("dotnet", $"\"{serverDll}\"")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true,
            UseShellExecute = false,
            WorkingDirectory = Home
        };
        psi.Environment["HOME"] = Home;
        psi.Environment["XDG_CONFIG_HOME"] = Path.Combine(Home, ".config");
        psi.Environment["XDG_DATA_HOME"] = Path.Combine(Home, ".local", "share");
        psi.Environment["ELVEZO_INTERNET_CHECK_URL"] = "http://127.0.0.1:9/";
        _process = Process.Start(psi);
        _process.OutputDataReceived += (s, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.ErrorDataReceived += (s, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        WaitForPort(TimeSpan.FromSeconds(60));
    }

    public string Output
    {
        get { lock (_output) return _output.ToString(); }
    }

    /// <summary>The first file of that name anywhere under the temp HOME, or null.</summary>
    public string FindFile(string name)
    {
        return Directory.EnumerateFiles(Home, name, SearchOption.AllDirectories).FirstOrDefault();
    }

    private void WaitForPort(TimeSpan timeout)
    {
        var sw = Stopwatch.StartNew();
        while (sw.Elapsed < timeout)
        {
            if (_process.HasExited)
                throw new InvalidOperationException("The server exited: " + Output);
            // Looked up without connecting: a connection would be one more client of the server.
            if (IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(ep => ep.Port == Port))
                return;
            Thread.Sleep(200);
        }
        throw new TimeoutException("The server did not listen on " + Port + ": " + Output);
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        try
        {
            if (!_process.HasExited)
            {
                _process.Kill(true);
                _process.WaitForExit(10000);
            }
        }
        catch (InvalidOperationException) { }
        _process.Dispose();
        try { Directory.Delete(Home, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}

/// <summary>
/// A BHTcpClient that keeps every message it receives, so a test can wait for one by name.
/// </summary>
public sealed class TestClient : IDisposable
{
    private readonly BlockingCollection<TcpMessageReceivedEventArgs> _received = new BlockingCollection<TcpMessageReceivedEventArgs>();
    public BHTcpClient Client { get; }

    public TestClient(int port)
    {
        Client = new BHTcpClient("127.0.0.1", port);
        Client.Events.MessageReceived += (s, e) => _received.Add(e);
        Client.Connect();
    }

    public Task SendAsync(string name, Dictionary<string, object> metadata = null) => Client.SendAsync(name, metadata);

    /// <summary>Waits for the next message of that name; other messages are passed over.</summary>
    public TcpMessageReceivedEventArgs Expect(string name, int seconds = 15)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < deadline)
        {
            if (_received.TryTake(out var msg, TimeSpan.FromMilliseconds(100))
                && Encoding.UTF8.GetString(msg.Data) == name)
                return msg;
        }
        throw new TimeoutException("No " + name + " within " + seconds + " s");
    }

    /// <summary>Waits for a server log line (REQUEST_SERVER_LOGS) that contains the text.</summary>
    public string ExpectLog(string text, int seconds = 15)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < deadline)
        {
            var msg = Expect("REQUEST_SERVER_LOGS", Math.Max(1, (int)(deadline - DateTime.UtcNow).TotalSeconds));
            var log = msg.Metadata["Log"].ToString();
            if (log.Contains(text))
                return log;
        }
        throw new TimeoutException("No log line with " + text);
    }

    public static int Int(TcpMessageReceivedEventArgs msg, string key) => int.Parse(msg.Metadata[key].ToString());

    public void Dispose()
    {
        Client.Dispose();
    }
}
