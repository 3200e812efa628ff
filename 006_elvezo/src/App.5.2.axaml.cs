/*
 * Sets up the Avalonia application by loading its XAML and, under a classic desktop lifetime,
 * creating the main window and ending the app when that window closes; it also binds the Win32
 * ShowWindow function.
 */
using System;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using ElveZo.View;
using elvezo.core;
using elvezo.database;
using elvezo.model;
using elvezo.Model;
using elvezo.ViewModel;

namespace elvezo;

public partial class App : Application
{
    /// <summary>
    /// The native library is resolved only when the function is first called, so declaring it does
    /// not require USER32.DLL on non-Windows platforms.
    /// </summary>
    [DllImport("USER32.DLL", CharSet = CharSet.Unicode)]
    public static extern int ShowWindow(IntPtr hwnd, int nCmdShow);
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }


    public override void OnFrameworkInitializationCompleted()
    {
        
        // Other lifetimes get no main window here.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
            desktop.MainWindow = new MainWindow();
        }
        base.OnFrameworkInitializationCompleted();
    }
    
    
}
