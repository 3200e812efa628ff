/*
 * Boots the Avalonia application and owns the database connection behind dependency injection. The
 * constructor wires three menu commands to the main window view model singleton. Initialize loads
 * the XAML, logs unhandled exceptions, applies saved personalization to the theme, registers
 * code-page encodings and ID3 frames, then sets up external settings and a preferences wipe.
 * RegisterServices picks a connection string and ConfigureService builds the container and opens
 * that database, falling back to the default database once if opening fails.
 * OnFrameworkInitializationCompleted creates the window or view for the current lifetime, and
 * desktop exit calls UnConfigureService to release the database.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using elvezo.Database;
using elvezo.Database.Domain.Interfaces;
using elvezo.Database.Infrastructure;
using elvezo.Helper;
using elvezo.Models;
using elvezo.Theme.Styling;
using elvezo.ViewModels;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Options;
using elvezo.Views;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI;
using System;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;

namespace elvezo {
    
    public partial class App : Application {
        /// <summary>
        /// Replaced by each ConfigureService call and set to null by UnConfigureService, whose
        /// guard relies on that null.
        /// </summary>
        private ServiceCollection _services;
        /// <summary>
        /// When true the container holds no database services and GetDBProvider returns
        /// LSDBProvider.Instance instead of resolving DBProvider.
        /// </summary>
        private bool _isRemoteDB = false;


        public System.Windows.Input.ICommand AboutPanelCommand { get; }
        public System.Windows.Input.ICommand PreferencesCommand { get; }
        public System.Windows.Input.ICommand CheckUpdatesCommand { get; }


        public App()
        {
            // The App is its own DataContext, so bindings in the application XAML resolve against
            // the command properties below.
            DataContext = this;

            Utils.LogWrite(LogEventType.Info, "Boot - 02a");
            // Each command reads MainWindowViewModel.Instance only when executed, so it can be
            // created before that view model exists.
            AboutPanelCommand = ReactiveCommand.Create(() => {
                MainWindowViewModel.Instance.IsVisibleAboutPanel = true;
            });

            Utils.LogWrite(LogEventType.Info, "Boot - 02b");
            PreferencesCommand = ReactiveCommand.Create(() => {
                MainWindowViewModel.Instance.ShowOptionsPageCommand.Execute(null);
            });

            Utils.LogWrite(LogEventType.Info, "Boot - 02c");
            CheckUpdatesCommand = ReactiveCommand.Create(() => {
                MainWindowViewModel.Instance.CheckForUpdates();
            });

            Utils.LogWrite(LogEventType.Info, "Boot - 02d");
            IconHelper.ApplyMacIcon();

            Utils.LogWrite(LogEventType.Info, "Boot - 02e");
        }

        public override void Initialize()
        {
            // Subscribed before the XAML loads, so exceptions from the rest of startup reach the
            // logger.
            AppDomain.CurrentDomain.UnhandledException += OnExceptionHandler;

            Utils.LogWrite(LogEventType.Info, "Boot - 03");
            AvaloniaXamlLoader.Load(this);

            Utils.LogWrite(LogEventType.Info, "Boot - 04");

            Utils.LogWrite(LogEventType.Info, "Enabling accessibility support");

            elvezoTheme.Instance.CustomAccentColor = elvezoOptions.Instance.PersonalizeOption.GetAccentColor();
            elvezoTheme.Instance.Hue = elvezoOptions.Instance.PersonalizeOption.Hue;
            elvezoTheme.Instance.Saturation = elvezoOptions.Instance.PersonalizeOption.GetSaturationF();
            elvezoTheme.Instance.Light = elvezoOptions.Instance.PersonalizeOption.GetLightF();

            // Registers the code-page encodings, which .NET Core does not provide by default, so
            // Encoding.GetEncoding can return them later.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

            AHD.ID3.FramesManager.InstallFrames();

            Utils.LogWrite(LogEventType.Info, "Enabling screen reader support");

            // Each of these two steps catches and logs its own exceptions, so a failure there does
            // not stop startup.
            InitializeExternalSettings();

            ProcessPrefsWipeFlag();

            Utils.LogWrite(LogEventType.Info, "Boot - 05");
        }

        private void OnExceptionHandler(object sender, UnhandledExceptionEventArgs e) 
        {
            // A non-Exception payload yields null and is not logged; the handler only logs and
            // never stops termination.
            Exception ex = e.ExceptionObject as Exception;
            if (ex != null)
            {
                try 
                {
                    Utils.LogWrite(LogEventType.Error, "Unhandled Application Exception: " + ex.Message);
                    Utils.LogWrite(LogEventType.Error, "Unhandled Exception Stack Trace: " + ex.StackTrace);
                    if (ex.InnerException != null)
                    {
                        Utils.LogWrite(LogEventType.Error, "Unhandled Inner Exception: " + ex.InnerException.Message);
                        Utils.LogWrite(LogEventType.Error, "Unhandled Inner Stack Trace: " + ex.InnerException.StackTrace);
                    }
                }
                catch
                {
                    Console.WriteLine("Unhandled Exception: " + ex.Message);
                    Console.WriteLine("Stack Trace: " + ex.StackTrace);
                }
            }
        }


        public override void RegisterServices()
        {
            base.RegisterServices();

            elvezoOptions options = elvezoOptions.Instance;

            // デフォルトDBの設定
            string connstr = options.MainOption.GetDefaultDB().ConnectionString;
            // The last database is reused only if it is set and its file still exists; otherwise
            // the default is written back into the options, so later reads of LastDBItem see it.
            if (options.MainOption.LastDBItem != null && System.IO.File.Exists(options.MainOption.LastDBItem.FullPath))
            {
                connstr = options.MainOption.LastDBItem.ConnectionString;
            }
            else
            {
                options.MainOption.LastDBItem = options.MainOption.GetDefaultDB();
                connstr = options.MainOption.LastDBItem.ConnectionString;
            }

            ConfigureService(connstr);

        }

        public IServiceProvider ServiceProvider { get; set; }

        public void ConfigureService(string connString)
        {
            _services = new ServiceCollection();

            // A connection string counts as remote only if it contains both "(S)" and "Remote"; a
            // remote string leaves the container without database services.
            _isRemoteDB = connString.Contains("(S)") && connString.Contains("Remote");
            if(!_isRemoteDB)
            {
                _services.AddDatabase(connString);
                _services.AddServices();
                _services.AddTransient<DBProvider>();
            }

            // Built in both modes, so ServiceProvider is never null after this call.
            ServiceProvider = _services.BuildServiceProvider();
            var dbProvider = GetDBProvider();
            if(dbProvider != null)
            {
                // Keeps the string as passed in, because connString may be rewritten below and the
                // fallback compares against the original.
                string requestedConnString = connString;
                if(_isRemoteDB && connString.Contains("localhost"))
                {
                    // For a remote database, "localhost" is replaced by the address from
                    // Utils.GetLocalIPAddress2.
                    connString = connString.Replace("localhost", Utils.GetLocalIPAddress2());
                }

                try
                {
                    dbProvider.Open(connString);
                }
                catch (Exception ex)
                {
                    Utils.LogWrite(LogEventType.Error, "Failed to open database: " + ex.Message);
                    elvezoOptions.Instance.MainOption.LastDBItem = elvezoOptions.Instance.MainOption.GetDefaultDB();
                    string connstr = elvezoOptions.Instance.MainOption.LastDBItem.ConnectionString;
                    // Example: a saved database fails to open, so the default is tried through one
                    // recursive call; if the default then fails, its string equals
                    // requestedConnString and the exception is rethrown rather than recursing
                    // forever.
                    if (connstr == requestedConnString)
                    {
                        throw;
                    }
                    // The recursive call builds a fresh collection and provider, replacing the
                    // ones built above.
                    ConfigureService(connstr);
                }
            }
        }

        public IDBProvider GetDBProvider()
        {
            if(_isRemoteDB)
            {
                return LSDBProvider.Instance;
            }
            else
            {
                // DBProvider is registered as transient, so each call resolves a new instance;
                // GetRequiredService throws if it is not registered.
                var provider = ServiceProvider.GetRequiredService<DBProvider>();
                return provider;
            }
        }

        public void UnConfigureService()
        {
            // Does nothing when nothing is configured, so repeated calls are harmless.
            if(_services != null)
            {
                if(!_isRemoteDB)
                {
                    // In local mode the container's IUnitOfWork is disposed explicitly; remote
                    // mode closes the LSDBProvider singleton instead.
                    UnitOfWork unitOfWork = (UnitOfWork)ServiceProvider.GetService(typeof(IUnitOfWork));
                    if (unitOfWork != null)
                    {
                        unitOfWork.Dispose();
                    }
                }
                else
                {
                    LSDBProvider.Instance.Close();
                }

                _services.Clear();
                _services = null;
            }
        }

        public override void OnFrameworkInitializationCompleted()
        {
            // An existing TaglistViewModel instance is kept; one is created only when none is set.
            if(TaglistViewModel.Instance == null) TaglistViewModel.Instance = new TaglistViewModel();

            // ViewModels
            var mainWindowViewModel = new MainWindowViewModel();

            switch (ApplicationLifetime)
            {
                // Desktop Application
                case IClassicDesktopStyleApplicationLifetime desktop:
                    var mainWindow = new elvezo.Views.MainWindow
                    {
                        DataContext = mainWindowViewModel
                    };

                    // CloseLayout runs here and again in the Exit handler below, so on desktop it
                    // can be called twice during shutdown.
                    mainWindow.Closing += (_, _) =>
                    {
                        ((MainWindowViewModel)mainWindow.DataContext).CloseLayout();
                    };

                    desktop.MainWindow = mainWindow;

                    // Releases the database and resets the pitch slider lock option before the
                    // final CloseLayout call.
                    desktop.Exit += (_, _) =>
                    {
                        UnConfigureService();
                        elvezoOptions.Instance.MainOption.IsPitchSliderLock = false;

                        // アプリケーション終了処理
                        ((MainWindowViewModel)mainWindow.DataContext).CloseLayout();
                    };
        
                    break;
                
                // Single View Application (Browser, etc...)
                case ISingleViewApplicationLifetime singleViewPlatform:

                    // The single-view path uses a MainView whose DataContext is not set here and
                    // adds no exit handler, so UnConfigureService is not called on this path.
                    var mainView = new MainView();

                    singleViewPlatform.MainView = mainView;
                    break;
            }

            // The continuation runs on a thread-pool thread, so Post moves the tooltip delay setup
            // onto the UI thread about one second after initialization.
            Task.Delay(1000).ContinueWith(_ => {
                Dispatcher.UIThread.Post(() => {
                    GeneralOptionViewModel.ApplyTooltipDelaySettingOnStartup();
                });
            });

            base.OnFrameworkInitializationCompleted();
        }

        private void InitializeExternalSettings()
        {
            try
            {
                // Set up the delegate to check if we're using external settings
                Utils.IsUsingExternalSettings = () => ExternalSettingsManager.Instance.IsUsingExternalSettings;
                Utils.GetExternalSettingsPath = () => ExternalSettingsManager.Instance.ActiveLocationPath;

                // Start monitoring external settings folder for changes
                ExternalSettingsManager.Instance.StartWatching();

                // The result only decides whether the active location is logged.
                bool externalSettingsFound = ExternalSettingsManager.Instance.InitializeExternalSettings(false);

                if (externalSettingsFound)
                {
                    string sourcePath = ExternalSettingsManager.Instance.ActiveLocationPath;
                    Utils.LogWrite(LogEventType.Info, $"Using external settings from: {sourcePath}");
                }
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "Failed to initialize external settings: " + ex.Message);
            }
        }

        /// <summary>
        /// Check for and process preferences wipe flag
        /// </summary>
        private void ProcessPrefsWipeFlag()
        {
            try
            {
                Utils.LogWrite(LogEventType.Info, "Checking for preferences wipe flag...");

                // The result only controls the success log line; any exception is logged and
                // startup continues.
                bool wasWiped = ExternalSettingsManager.Instance.CheckAndProcessPrefsWipeFlag();

                if (wasWiped)
                {
                    Utils.LogWrite(LogEventType.Info, "Successfully processed preferences wipe request.");
                }
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "Error processing preferences wipe flag: " + ex.Message);
            }
        }
    }
}
