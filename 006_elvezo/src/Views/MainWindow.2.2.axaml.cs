/*
 * Ties the main window's lifecycle to app-wide state. Window-state changes update the saved
 * maximized option, and they notify the process view model when the window is minimized or
 * restored. A protocol activation of kind OpenUri is logged and its URI is passed to the main view
 * model as a string. On opening, the window subscribes to the view model's close and
 * mouse-position events, restores the maximized state and pauses briefly. It then checks the
 * license and builds the dock layout, in that order.
 */
using System;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.VisualTree;
using elvezo.Controls.TextEditor;
using elvezo.File;
using elvezo.Helper;
using elvezo.Models;
using static elvezo.Helper.Win32.NativeMethods;
using elvezo.ViewModels;
using elvezo.ViewModels.Tools;
using FluentAvalonia.UI.Controls;
using Avalonia.Platform;
using System.Reactive.Linq;
using ReactiveUI;
using SharpHook.Data;
using SharpHook.Reactive;
using Avalonia.Threading;
using elvezo.Models.Database;
using Avalonia.Controls.ApplicationLifetimes;
using elvezo.Controls;

namespace elvezo.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();

        PropertyChanged += (s, e) =>
        {
            if (e.Property.Name == "WindowState")
            {
                if ((WindowState)e.NewValue! == WindowState.Maximized)
                {
                    elvezoOptions.Instance.MainOption.IsWindowMaximized = true;
                }
                else
                {
                    elvezoOptions.Instance.MainOption.IsWindowMaximized = false;
                }

                if ((WindowState)e.NewValue! == WindowState.Minimized)
                    ProcessViewModel.Instance.DeactivatedWindow();
                else if ((WindowState)e.OldValue! == WindowState.Minimized)
                    ProcessViewModel.Instance.ActivatedWindow();
            }
        };

        this.AttachedToVisualTree += (ss, ee) =>
        {
        };
        this.DetachedFromVisualTree += (ss, ee) =>
        {
        };

        App.Instance.Activated += (s, a) =>
        {
            if (a is ProtocolActivatedEventArgs b)
            {
                if (a.Kind == ActivationKind.OpenUri)
                {
                    Utils.LogWrite($"App activated via Uri: {b.Uri}");
                    MainWindowViewModel.Instance.CheckPSEUrl(b.Uri.ToString());
                }
            }
        };
    }

    protected override async void OnOpened(EventArgs e)
    {
        base.OnOpened(e);

        // The result is used with no null check, so DataContext must already be a
        // MainWindowViewModel when the window opens.
        var vm = DataContext as MainWindowViewModel;
        vm.WindowClose += WindowClose;
        vm.GetMousePosition += GetMousePosition;

        if (elvezoOptions.Instance.MainOption.IsWindowMaximized)
        {
            this.WindowState = WindowState.Maximized;
        }

        Utils.LogWrite(LogEventType.Info, "Boot - 10");

        // The await returns control to the UI loop for 300 ms before the license check and dock
        // setup run.
        await Task.Delay(300);

        Utils.LogWrite(LogEventType.Info, "Boot - 11");
        MainWindowViewModel.Instance.CheckLicense(true);

        Utils.LogWrite(LogEventType.Info, "Boot - 12");
        // The layout choice comes from the saved edit-panel option.
        vm.InitializeDock(elvezoOptions.Instance.MainOption.IsEditPanelLayout);
    }

}
