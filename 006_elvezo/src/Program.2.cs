using System;
using System.Diagnostics;
using Avalonia;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.ReactiveUI;
using elvezo.Helper;
using elvezo.Models;
using ReactiveUI;
using SharpHook;
using SharpHook.Data;
using SharpHook.Reactive;
using System.Reactive;
using MonoMac.AppKit;
using Avalonia.Controls;

namespace elvezo;

/// <summary>
/// Entry point and process-wide hooks. The static hook field outlives Main's try block so the
/// finally can dispose it after the UI lifetime ends.
/// </summary>
class Program
{
    private static ReactiveGlobalHook _hook;
    
    /// <summary>
    /// Sets up and starts the global keyboard hook to monitor key states
    /// </summary>
    private static void StartGlobalHook()
    {
        // Configure the global event hook
        _hook = new ReactiveGlobalHook();

        // Any failure while wiring or starting the hook is swallowed, so the app still starts
        // without global modifier tracking.
        try
        {
            // Subscribe to hook status events
            _hook.HookEnabled.Subscribe(OnHookEvent);
            _hook.HookDisabled.Subscribe(OnHookEvent);

            // Subscribe to key events
            _hook.KeyPressed.Subscribe((e) => OnKeyPressed(e, _hook));
            // Both handlers receive the same static hook instance that the lambdas close over.
            _hook.KeyReleased.Subscribe((e) => OnKeyReleased(e, _hook));

            // Start the hook on a background thread
            _hook.RunAsync();
        }
        catch (Exception)
        {
            // Hook setup failed, continue without it
        }
    }

    /// <summary>
    /// Stops the global keyboard hook cleanly
    /// </summary>
    private static void StopGlobalHook()
    {
        // The hook is only created in StartGlobalHook, so this guards a shutdown path where it was
        // never assigned.
        if (_hook != null)
        {
            _hook.Dispose();
        }
    }

    /// <summary>
    /// Sets up ReactiveUI exception handling to prevent app crashes
    /// </summary>
    private static void SetupReactiveUIExceptionHandling()
    {
        // Set up global exception handler for ReactiveUI
        RxApp.DefaultExceptionHandler = Observer.Create<Exception>(ex =>
        {
            // Logging runs inside the handler, so a failure here must not throw out of the
            // ReactiveUI pipeline; the catch falls back to the console.
            try
            {
                Helper.Utils.LogWrite(LogEventType.Error, $"ReactiveUI Exception: {ex.Message}");
                Helper.Utils.LogWrite(LogEventType.Error, $"ReactiveUI Stack Trace: {ex.StackTrace}");
                
                // Log inner exception if available
                if (ex.InnerException != null)
                {
                    Helper.Utils.LogWrite(LogEventType.Error, $"ReactiveUI Inner Exception: {ex.InnerException.Message}");
                    Helper.Utils.LogWrite(LogEventType.Error, $"ReactiveUI Inner Stack Trace: {ex.InnerException.StackTrace}");
                }
            }
            catch
            {
                // Fallback to console logging if Utils logging fails
                Console.WriteLine($"ReactiveUI Exception: {ex.Message}");
                Console.WriteLine($"Stack Trace: {ex.StackTrace}");
            }
            
            // Log the exception but don't crash the application
        });
    }

    // Initialization code. Don't use any Avalonia, third-party APIs or any
    // SynchronizationContext-reliant code before AppMain is called: things aren't initialized
    // yet and stuff might break.
    [STAThread]
    private static void Main(string[] args)
    {
        // AppKit is initialized first, before the hook and before any logging, so later native
        // calls find it ready.
        NSApplication.Init();
        StartGlobalHook();
        
        try
        {
            // This runs before Utils.Init, so its result cannot depend on anything Init sets up.
            Helper.Utils.GetMACAddress();
            Helper.Utils.Init();
			// The raw command-line arguments are logged comma-joined; with no arguments an empty
			// line is written.
			Helper.Utils.LogWrite(LogEventType.Verbose, String.Join(",", args));
            Helper.Utils.LogWrite(LogEventType.Verbose, "==========  elvezo Starting!  =============");

            Helper.Utils.WriteAllInfo();

            Helper.Utils.LogWrite(LogEventType.Verbose, "Boot - 01");

            // Read user options
            elvezoOptions.Instance.ReadOptions();
            
            // Set up ReactiveUI exception handling before building the app
            SetupReactiveUIExceptionHandling();

            // Check for another instance
            if (!IsRunning())
            {
                // Avalonia starts only when no other process with the same name is found;
                // otherwise Main falls through to the finally and exits.
                BuildAvaloniaApp()
                    .StartWithClassicDesktopLifetime(args);
            }
        }
        catch (Exception ex)
        {
            // Any startup or UI-lifetime exception ends up here, so the app logs and exits rather
            // than crashing.
            Helper.Utils.LogWrite(LogEventType.Verbose, "==========  elvezo Crash Occured  =============");
            Helper.Utils.LogWrite(LogEventType.Error, ex.Message);
            Helper.Utils.LogWrite(LogEventType.Error, ex.StackTrace);
        }
        finally
        {
            // Write user options
            elvezoOptions.Instance.WriteOptions();

            // The finally runs on a normal exit, a crash and the second-instance path alike, so
            // options are written and junk files removed each time.
            Helper.Utils.LogWrite(LogEventType.Verbose, "==========  elvezo ShutDown   =============");

			StopGlobalHook();
            // Remove .db section to avoid errors
            string strSharedDBPath = Helper.Utils.GetAppSharedDatabasePath();
            // The same cleanup is applied to the shared, remote and local database folders in
            // turn.
            Helper.Utils.RemoveJunkDBFiles(strSharedDBPath);

            string strRemoteDBPath = Helper.Utils.GetAppRemoteDatabasePath();
            Helper.Utils.RemoveJunkDBFiles(strRemoteDBPath);

            string strDBPath = Helper.Utils.GetAppDatabasePath();
            Helper.Utils.RemoveJunkDBFiles(strDBPath);
        }
    }

    /// <summary>
    /// async void event handler: exceptions after an await are not observed by any caller, hence
    /// the local try around the clipboard write.
    /// </summary>
    private static async void SingleInstance_NewInstanceDetected(object sender, NewInstanceEventArgs e)
    {
        if (elvezo.ViewModels.MainWindowViewModel.Instance != null)
        {
            // Only the first argument from the new instance is forwarded, through the clipboard.
            if(e.Args.Length > 0)
            {
                IClipboard? clipboard = TopLevel.GetTopLevel(elvezo.Views.MainWindow.Instance)?.Clipboard;
                if (clipboard != null)
                {
                    try
                    {
                        await clipboard.SetTextAsync(e.Args[0].ToString());
                    }
                    catch { }
                }
            }

            // The window is raised whether or not arguments were passed.
            elvezo.ViewModels.MainWindowViewModel.Instance.BringToForegroundMe();
        }
    }

    // Avalonia configuration, don't remove; also used by visual designer.
    public static AppBuilder BuildAvaloniaApp()
    {
        // These references keep the SVG assemblies loaded for XAML use before the app builder is
        // configured.
        GC.KeepAlive(typeof(Avalonia.Svg.SvgImageExtension).Assembly);
        GC.KeepAlive(typeof(Avalonia.Svg.Skia.Svg).Assembly);
        return AppBuilder.Configure<App>()
                                        .UseReactiveUI()
                                        .UsePlatformDetect()
                                        .LogToTrace();
    }
    
    /// <summary>
    /// True only when this process is named "elvezo" and another process with that name and a
    /// different Id exists; under any other process name it always returns false.
    /// </summary>
    private static bool IsRunning()
    {
        var processes = Process.GetProcesses();
        var currentProcess = Process.GetCurrentProcess();

        foreach (var process in processes)
            if (currentProcess.ProcessName == "elvezo" && currentProcess.ProcessName == process.ProcessName && currentProcess.Id != process.Id)
                return true;

        return false;
    }
    
    /// <summary>
    /// Releasing any Ctrl, Meta, Shift or Alt clears the tracked key, even if a different modifier
    /// is still held.
    /// </summary>
    private static void OnKeyReleased(KeyboardHookEventArgs e, IReactiveGlobalHook hook)
    {
        // Reset keys on release
        KeyCode keyCode = e.Data.KeyCode;
        if (keyCode == KeyCode.VcLeftControl || keyCode == KeyCode.VcRightControl ||
            keyCode == KeyCode.VcLeftMeta || keyCode == KeyCode.VcRightMeta)
        {
            Utils.LastSpecialKeyDown = Avalonia.Input.Key.None;
        }

        if (keyCode == KeyCode.VcLeftShift || keyCode == KeyCode.VcRightShift)
        {
            Utils.LastSpecialKeyDown = Avalonia.Input.Key.None;
        }

        if (keyCode == KeyCode.VcLeftAlt || keyCode == KeyCode.VcRightAlt)
        {
            Utils.LastSpecialKeyDown = Avalonia.Input.Key.None;
        }
    }

    /// <summary>
    /// Only the most recent modifier press is kept. Left and right variants map to the left-side
    /// Avalonia key, and Meta maps to LWin.
    /// </summary>
    private static void OnKeyPressed(KeyboardHookEventArgs e, IReactiveGlobalHook hook)
    {
        // Handle key press events
        KeyCode keyCode = e.Data.KeyCode;
        if (keyCode == KeyCode.VcLeftShift || keyCode == KeyCode.VcRightShift)
        {
            Utils.LastSpecialKeyDown = Avalonia.Input.Key.LeftShift;
        }

        if (keyCode == KeyCode.VcLeftControl || keyCode == KeyCode.VcRightControl)
        {
            Utils.LastSpecialKeyDown = Avalonia.Input.Key.LeftCtrl;
        }

        if (keyCode == KeyCode.VcLeftAlt || keyCode == KeyCode.VcRightAlt)
        {
            Utils.LastSpecialKeyDown = Avalonia.Input.Key.LeftAlt;
        }

        if (keyCode == KeyCode.VcLeftMeta || keyCode == KeyCode.VcRightMeta)
        {
            Utils.LastSpecialKeyDown = Avalonia.Input.Key.LWin;
        }
    }
    
    private static void OnHookEvent(HookEventArgs args)
    {
        // Handle hook status events if needed
    }
}
