using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Logging;
using Avalonia.ReactiveUI;
using elvezo.Helper;
using elvezo.Models;
using elvezo.ViewModels;
using elvezo.ViewModels.Documents;
using elvezo.Views;
using ReactiveUI;
using SharpHook;
using SharpHook.Data;
using SharpHook.Reactive;
using MonoMac.AppKit;

namespace elvezo;

internal class Program
{
    /// <summary>
    /// StartGlobalHook sets these and StopGlobalHook clears them; StopGlobalHook treats a null
    /// _hook as nothing to stop.
    /// </summary>
    private static ReactiveGlobalHook _hook;
    private static Task _hookTask;

    private static void StartGlobalHook()
    {
        // Don't call SetLibraryLocation - let SharpHook auto-detect
        _hook = new ReactiveGlobalHook();
        try
        {
            // Handlers are subscribed before RunAsync starts the hook, so the first events already
            // reach them. If any of this throws, the exception is swallowed and the app runs on
            // without key tracking.
            _hook.HookEnabled.Subscribe(OnHookEvent);
            _hook.HookDisabled.Subscribe(OnHookEvent);
            _hook.KeyPressed.Subscribe(e => OnKeyPressed(e, _hook));
            _hook.KeyReleased.Subscribe(e => OnKeyReleased(e, _hook));
            
            // Start the hook on a separate task
            _hookTask = _hook.RunAsync();
        }
        catch (Exception ex)
        {
            // Silently skip if hook fails
        }
    }

    /// <summary>
    /// Disposing the hook ends its run; the wait on the hook task is capped at two seconds so
    /// shutdown cannot hang on it, and errors from either step are ignored.
    /// </summary>
    private static void StopGlobalHook()
    {
        if (_hook == null)
            return;
            
        try
        {
            _hook.Dispose();
            _hookTask?.Wait(TimeSpan.FromSeconds(2));
        }
        catch
        {
            // Ignore disposal errors
        }
        
        // Clearing both fields makes a second call return at once.
        _hook = null;
        _hookTask = null;
    }

    private static void SetupReactiveUIExceptionHandling()
    {
        // Replaces ReactiveUI's default handler, so exceptions left unhandled in observables and
        // commands are logged here with their stack traces instead of being rethrown; one level of
        // inner exception is logged as well.
        RxApp.DefaultExceptionHandler = Observer.Create<Exception>(
            ex =>
            {
                try
                {
                    Utils.LogWrite(LogEventType.Error, "ReactiveUI Exception: " + ex.Message, "/Users/devuser/Desktop/GitHub/elvezo/elvezo/Program.cs", "SetupReactiveUIExceptionHandling", 82);
                    Utils.LogWrite(LogEventType.Error, "ReactiveUI Stack Trace: " + ex.StackTrace, "/Users/devuser/Desktop/GitHub/elvezo/elvezo/Program.cs", "SetupReactiveUIExceptionHandling", 83);
                    
                    if (ex.InnerException != null)
                    {
                        Utils.LogWrite(LogEventType.Error, "ReactiveUI Inner Exception: " + ex.InnerException.Message, "/Users/devuser/Desktop/GitHub/elvezo/elvezo/Program.cs", "SetupReactiveUIExceptionHandling", 88);
                        Utils.LogWrite(LogEventType.Error, "ReactiveUI Inner Stack Trace: " + ex.InnerException.StackTrace, "/Users/devuser/Desktop/GitHub/elvezo/elvezo/Program.cs", "SetupReactiveUIExceptionHandling", 89);
                    }
                }
                catch
                {
                    // Emergency fallback if logging fails
                    Console.WriteLine("ReactiveUI Exception: " + ex.Message);
                    Console.WriteLine("Stack Trace: " + ex.StackTrace);
                }
            }
        );
    }

    /// <summary>
    /// The entry thread is marked single-threaded apartment, as UI and clipboard code on some
    /// platforms requires.
    /// </summary>
    [STAThread]
    private static void Main(string[] args)
    {
        // MonoMac's AppKit bindings are initialised first, before the hook, logging or UI start.
        NSApplication.Init();
        
        // Start global keyboard hook
        StartGlobalHook();
        
        try
        {
            // Initialize MAC address early
            Utils.GetMACAddress();
            Utils.Init();

            Utils.LogWrite(LogEventType.Information, string.Join(",", args), "/Users/devuser/Desktop/GitHub/elvezo/elvezo/Program.cs", "Main", 120);
            Utils.LogWrite(LogEventType.Information, "==========  elvezo Starting!  =============", "/Users/devuser/Desktop/GitHub/elvezo/elvezo/Program.cs", "Main", 121);
            Utils.WriteAllInfo();
            
            Utils.LogWrite(LogEventType.Information, "Boot - 01", "/Users/devuser/Desktop/GitHub/elvezo/elvezo/Program.cs", "Main", 124);

            // Load options
            elvezoOptions.Instance.ReadOptions();

            // Setup ReactiveUI exception handling after options are loaded
            SetupReactiveUIExceptionHandling();

            // Start main UI app, otherwise send url to the other instance
            if (IsRunning() != true)
            {
                // StartWithClassicDesktopLifetime returns only after the app shuts down, so the
                // finally block below runs at the real end of the session.
                BuildAvaloniaApp()
                    .StartWithClassicDesktopLifetime(args);
            }
            else if (args.Length > 0)
            {
                // Second instance: forward elvezo:// URL to the running instance via file
                try
                {
                    string url = args[0];
                    if (url.StartsWith("elvezo://"))
                    {
                        // If the elvezo folder under application data does not exist, WriteAllText
                        // throws and the empty catch drops the URL without a trace.
                        string tmpFile = Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                            "elvezo", "pse_url_callback.tmp");
                        File.WriteAllText(tmpFile, url);
                        Utils.DeepLogWrite($"Second instance: wrote URL to {tmpFile}", "/Users/devuser/Desktop/GitHub/elvezo/elvezo/Program.cs", "Main", 152);
                    }
                }
                catch { }
            }
        }
        catch (Exception ex)
        {
            // A crash is logged at Information level with its header, then the message and stack
            // trace at Error level; the finally block still runs afterwards.
            Utils.LogWrite(LogEventType.Information, "==========  elvezo Crash Occured  =============", "/Users/devuser/Desktop/GitHub/elvezo/elvezo/Program.cs", "Main", 162);
            Utils.LogWrite(LogEventType.Error, ex.Message, "/Users/devuser/Desktop/GitHub/elvezo/elvezo/Program.cs", "Main", 163);
            Utils.LogWrite(LogEventType.Error, ex.StackTrace, "/Users/devuser/Desktop/GitHub/elvezo/elvezo/Program.cs", "Main", 164);
        }
        finally
        {
            // This also runs in a second instance that only forwarded a URL, so that process
            // writes options and cleans the databases too.
            elvezoOptions.Instance.WriteOptions();
            Utils.LogWrite(LogEventType.Information, "==========  elvezo ShutDown   =============", "/Users/devuser/Desktop/GitHub/elvezo/elvezo/Program.cs", "Main", 171);
            
            // Stop global keyboard hook
            StopGlobalHook();
            
            // remove junkdb files
            Utils.RemoveJunkDBFiles(Utils.GetAppSharedDatabasePath());
            Utils.RemoveJunkDBFiles(Utils.GetAppRemoteDatabasePath());
            Utils.RemoveJunkDBFiles(Utils.GetAppDatabasePath());
        }
    }

    /// <summary>
    /// async void event handler: the first argument's text is copied to the main window's
    /// clipboard, and the main window is then brought forward. Clipboard failures are ignored, and
    /// the window is raised whether or not arguments were passed.
    /// </summary>
    private static async void SingleInstance_NewInstanceDetected(object sender, NewInstanceEventArgs e)
    {
        // Bring main window to foreground
        if (MainWindowViewModel.Instance != null)
        {
            if (e.Args.Length > 0)
            {
                var clipboard = TopLevel.GetTopLevel(MainWindow.Instance)?.Clipboard;
                if (clipboard != null)
                {
                    string strPath = e.Args[0].ToString();

                    try
                    {
                        await clipboard.SetTextAsync(strPath);
                    }
                    catch
                    {
                        // Handle clipboard access errors gracefully
                    }
                }
            }

            MainWindowViewModel.Instance.BringToForegroundMe();
        }
    }

    public static AppBuilder BuildAvaloniaApp()
    {
        // typeof on types from Avalonia.Svg.Skia makes sure those assemblies are loaded and
        // referenced before the app is configured.
        GC.KeepAlive(typeof(Avalonia.Svg.Skia.SvgImageExtension).Assembly);
        GC.KeepAlive(typeof(Avalonia.Svg.Skia.Svg).Assembly);
        // Avalonia's own log messages at Warning level or above are sent to
        // System.Diagnostics.Trace.
        return AppBuilder.Configure<App>()
            .UseReactiveUI()
            .UsePlatformDetect()
            .LogToTrace(LogEventLevel.Warning);
    }

    // Is Running
    private static bool IsRunning()
    {
        // True only when this process is named "elvezo" and another process has the same name.
        // Under any other process name every copy starts its own UI.
        Process[] pro = Process.GetProcesses();
        Process cur = Process.GetCurrentProcess();

        // Example: with two "elvezo" processes, ids 100 and 200, the check from process 200 meets
        // 100 and returns true; the current process itself is skipped by the Id test.
        foreach (var item in pro)
        {
            if (cur.ProcessName == "elvezo" &&
                cur.ProcessName == item.ProcessName &&
                cur.Id != item.Id)
            {
                return true;
            }
        }

        return false;
    }
    
    /// <summary>
    /// Releasing any Shift, Alt, Meta or Control key, left or right, sets LastSpecialKeyDown back
    /// to None, whichever modifier was recorded; releasing other keys changes nothing.
    /// </summary>
    private static void OnKeyReleased(KeyboardHookEventArgs e, IReactiveGlobalHook hook)
    {
        var keyCode = e.Data.KeyCode;
        if (keyCode == KeyCode.VcLeftShift || keyCode == KeyCode.VcRightShift ||
            keyCode == KeyCode.VcLeftAlt || keyCode == KeyCode.VcRightAlt ||
            keyCode == KeyCode.VcLeftMeta || keyCode == KeyCode.VcRightMeta)
        {
            Utils.LastSpecialKeyDown = Key.None;
        }
        if (keyCode == KeyCode.VcLeftMeta || keyCode == KeyCode.VcRightMeta)
        {
            Utils.LastSpecialKeyDown = Key.None;
        }
        if (keyCode == KeyCode.VcLeftAlt || keyCode == KeyCode.VcRightAlt)
        {
            Utils.LastSpecialKeyDown = Key.None;
        }
        if (keyCode == KeyCode.VcLeftControl || keyCode == KeyCode.VcRightControl)
        {
            Utils.LastSpecialKeyDown = Key.None;
        }
    }

    /// <summary>
    /// Both sides of each modifier map to the left-side Avalonia key, for example right Alt to
    /// Key.LeftAlt. Only one value is kept, so the last modifier pressed wins: holding Ctrl and
    /// then pressing Shift leaves LeftShift, and releasing Shift then sets None while Ctrl is still
    /// down.
    /// </summary>
    private static void OnKeyPressed(KeyboardHookEventArgs e, IReactiveGlobalHook hook)
    {
        var keyCode = e.Data.KeyCode;
        if (keyCode == KeyCode.VcLeftMeta || keyCode == KeyCode.VcRightMeta)
        {
            Utils.LastSpecialKeyDown = Key.LWin;
        }
        if (keyCode == KeyCode.VcLeftAlt || keyCode == KeyCode.VcRightAlt)
        {
            Utils.LastSpecialKeyDown = Key.LeftAlt;
        }
        if (keyCode == KeyCode.VcLeftShift || keyCode == KeyCode.VcRightShift)
        {
            Utils.LastSpecialKeyDown = Key.LeftShift;
        }
        if (keyCode == KeyCode.VcLeftControl || keyCode == KeyCode.VcRightControl)
        {
            Utils.LastSpecialKeyDown = Key.LeftCtrl;
        }
    }

    private static void OnHookEvent(HookEventArgs args)
    {
        // Hook enabled/disabled events - no logging needed
    }
}
