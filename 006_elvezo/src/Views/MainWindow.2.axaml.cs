/*
 * Sets up the main window and ties its lifecycle to the app's view models and stored options. The
 * constructor registers the static instance, prepares handlers and keys, sets normal process
 * priority and activates the window. A state-change handler saves whether the window is maximized
 * and tells ProcessViewModel when the window is minimized or restored. Protocol activations pass
 * incoming URIs to MainWindowViewModel. OnOpened then wires view-model events, reapplies the saved
 * maximized state, waits briefly, checks the license and builds the dock.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using elvezo.Helper;
using elvezo.Models;
using elvezo.ViewModels;
using elvezo.ViewModels.Tools;
using System;
using System.Threading.Tasks;
using Avalonia.Controls.ApplicationLifetimes;

namespace elvezo.Views
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            // Assigned first, so the static reference exists while the rest of the constructor
            // runs.
            Instance = this;
            InitializeComponent();
            SetMessageHandlers();
            JoinTransportKeys();

            var currentProcess = System.Diagnostics.Process.GetCurrentProcess();
            // Failures setting priority or activating are logged and swallowed, so construction
            // still finishes.
            try
            {
                currentProcess.PriorityClass = System.Diagnostics.ProcessPriorityClass.Normal;
                // Activate this window first and foremost
                Activate();
                Focus();
            }
            catch (Exception ex)
            {
                Utils.LogWrite(ex, Utils.GetCurrentMethodName());
            }


            this.PropertyChanged += (s, e) =>
            {
                if (e.Property.Name == nameof(WindowState))
                {
                    // Written on every state change, so leaving Maximized clears the saved flag.
                    if ((WindowState)e.NewValue == WindowState.Maximized)
                        elvezoOptions.Instance.MainOption.IsWindowMaximized = true;
                    else
                        elvezoOptions.Instance.MainOption.IsWindowMaximized = false;

                    if ((WindowState)e.NewValue == WindowState.Minimized)
                    {
                        ProcessViewModel.Instance.DeactivatedWindow();
                    }
                    else
                    {
                        // Only a return from Minimized counts as reactivation: Minimized to Normal
                        // calls ActivatedWindow, Normal to Maximized calls neither.
                        if ((WindowState)e.OldValue == WindowState.Minimized)
                        {
                            ProcessViewModel.Instance.ActivatedWindow();
                        }
                    }
                }
            };

            this.AttachedToVisualTree += (ss, ee) => 
            {
               
            };

            this.DetachedFromVisualTree += (ss, ee) => 
            {
               
            };

            //PSE URLを受 け取って処理するメソッド
            if (Application.Current?.TryGetFeature(typeof(IActivatableLifetime)) is IActivatableLifetime activatableLifetime)
            {
                activatableLifetime.Activated += (s, a) =>
                {
                    Utils.DeepLogWrite($"IActivatableLifetime.Activated fired: Kind={a.Kind}, Type={a.GetType().Name}");
                    // Only OpenUri protocol activations are forwarded; other kinds reach only the
                    // deep log.
                    if (a is ProtocolActivatedEventArgs uriArgs && a.Kind == ActivationKind.OpenUri)
                    {
                        Utils.LogWrite($"App activated via Uri: {uriArgs.Uri}");
                        MainWindowViewModel.Instance.CheckPSEUrl(uriArgs.Uri.ToString());
                    }
                };
            }
        }

        protected override async void OnOpened(EventArgs e)
        {
            base.OnOpened(e);

            // Expects DataContext to already hold a MainWindowViewModel when the window opens.
            var vm = this.DataContext as MainWindowViewModel;
            vm.WindowClose += WindowClose;
            vm.GetMousePosition += GetMousePosition;

            if (elvezoOptions.Instance.MainOption.IsWindowMaximized)
                this.WindowState = WindowState.Maximized;

            Utils.LogWrite(LogEventType.Info, "Boot - 10");
            // The window is already shown; the license check and dock setup run after this pause.
            await Task.Delay(300);

            Utils.LogWrite(LogEventType.Info, "Boot - 11");
            MainWindowViewModel.Instance.CheckLicense(true);

            Utils.LogWrite(LogEventType.Info, "Boot - 12");
            // Dock layout is built last, choosing the edit-panel layout from the saved option.
            vm.InitializeDock(elvezoOptions.Instance.MainOption.IsEditPanelLayout);
        }
    }
}
