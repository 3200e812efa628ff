/*
 * Boots the Avalonia application and owns the database service container. The constructor builds
 * three menu commands and applies the Mac icon. Initialize hooks unhandled-exception logging,
 * loads the XAML, adds code-defined resources and styles, applies theme colours from saved
 * options, registers code pages and ID3 frames, then wires external settings and the wipe flag.
 * RegisterServices picks a connection string and ConfigureService builds a fresh DI container
 * around it and opens the database, falling back to the default database once; SwitchDB tears down
 * and rebuilds. OnFrameworkInitializationCompleted creates the window or view, hooks shutdown
 * cleanup and schedules the tooltip delay.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Recycling;
using Avalonia.Controls.Templates;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Xaml.Interactivity;
using elvezo.Behaviors;
using elvezo.Converters;
using elvezo.Database;
using Microsoft.Extensions.DependencyInjection;
using elvezo.ViewModels;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Options;
using elvezo.Views;
using ReactiveUI;
using System.Windows.Input;
using elvezo.Services;
using elvezo.Helper;
using elvezo.Models;
using AHD.ID3;
using FluentAvalonia.UI.Controls;
using static elvezo.Helper.IconHelper;
namespace elvezo;

public partial class App : Application
{
    #region reactive command
    /// <summary>
    /// These commands can be bound because the constructor makes the application object its own
    /// DataContext.
    /// </summary>
    public ICommand AboutPanelCommand { get; }
    public ICommand PreferencesCommand { get; }
    public ICommand CheckUpdatesCommand { get; }
    #endregion
    
    #region constructor
    public App()
    {
        DataContext = this;
        Utils.LogWrite(LogEventType.Info, "Boot - 02a");
        // Each lambda reads MainWindowViewModel.Instance only when the command runs, so the
        // commands can be built here before OnFrameworkInitializationCompleted creates any main
        // window view model.
        AboutPanelCommand = ReactiveCommand.Create(() =>
        {
            MainWindowViewModel.Instance.IsVisibleAboutPanel = true;
        });
        
        Utils.LogWrite(LogEventType.Info, "Boot - 02b");
        PreferencesCommand = ReactiveCommand.Create(() =>
        {
            MainWindowViewModel.Instance.ShowOptionsPageCommand.Execute(null);
        });
        
        Utils.LogWrite(LogEventType.Info, "Boot - 02c");
        CheckUpdatesCommand = ReactiveCommand.Create(() =>
        {
            MainWindowViewModel.Instance.CheckForUpdates();
        });

        Utils.LogWrite(LogEventType.Info, "Boot - 02d");
        ApplyMacIcon();

        Utils.LogWrite(LogEventType.Info, "Boot - 02e");
    }
    #endregion
    
    #region app initialization
    public override void Initialize()
    {
        // The handler is attached before any other startup step, so an unhandled exception in the
        // XAML load or later steps reaches the log.
        AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(OnExceptionHandler);
        
        Utils.LogWrite(LogEventType.Info, "Boot - 03");
        AvaloniaXamlLoader.Load(this);
        // App.axaml's resources are created when first looked up; the menus read
        // KeyBindingService.Instance before anything looks it up, so it is created here.
        Resources.TryGetResource("KeyBindingService", null, out _);
        // Runs after Load, so the keys set in code are added to the loaded dictionary, and they
        // replace any loaded entry with the same key.
        AddApplicationResources();
        
        Utils.LogWrite(LogEventType.Info, "Boot - 04");
        
        Utils.LogWrite(LogEventType.Info, "Enabling accessibility support");

        // The theme singleton takes accent colour, hue, saturation and lightness from the
        // persisted personalization options; saturation and lightness go through the option's
        // getter methods rather than raw fields.
        Theme.Styling.elvezoTheme.Instance.CustomAccentColor = elvezoOptions.Instance.PersonalizeOption.GetAccentColor();
        Theme.Styling.elvezoTheme.Instance.Hue = elvezoOptions.Instance.PersonalizeOption.Hue;
        Theme.Styling.elvezoTheme.Instance.Saturation = elvezoOptions.Instance.PersonalizeOption.GetSaturationF();
        Theme.Styling.elvezoTheme.Instance.Light = elvezoOptions.Instance.PersonalizeOption.GetLightF();
        
        // On .NET Core, legacy code-page encodings are only available through Encoding.GetEncoding
        // after this provider is registered, so it comes before the ID3 frames are installed.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        FramesManager.InstallFrames();
        
        Utils.LogWrite(LogEventType.Info, "Enabling screen reader support");
        
        // External settings are wired before the wipe flag is checked, so the check runs with the
        // delegates and file watcher already in place.
        InitializeExternalSettings();
        ProcessPrefsWipeFlag();
        
        Utils.LogWrite(LogEventType.Info, "Boot - 05");
    }
    
    private void OnExceptionHandler(object sender, UnhandledExceptionEventArgs e)
    {
        // Exception objects that are not System.Exception are ignored.
        if (e.ExceptionObject is not Exception ex) return;
        
        // If logging itself throws, message and stack trace still go to the console; inner
        // exceptions are reported only one level deep.
        try
        {
            Utils.LogWrite(LogEventType.Error, $"Unhandled Application Exception: {ex.Message}");
            Utils.LogWrite(LogEventType.Error, $"Unhandled Exception Stack Trace: {ex.StackTrace}");
            
            if (ex.InnerException != null)
            {
                Utils.LogWrite(LogEventType.Error, $"Unhandled Inner Exception: {ex.InnerException.Message}");
                Utils.LogWrite(LogEventType.Error, $"Unhandled Inner Stack Trace: {ex.InnerException.StackTrace}");
            }
        }
        catch
        {
            Console.WriteLine($"Unhandled Exception: {ex.Message}");
            Console.WriteLine($"Stack Trace: {ex.StackTrace}");
        }
    }

    

    /// <summary>
    /// Set after the first call so later calls only rebuild the database container and keep
    /// Avalonia's first input and focus managers.
    /// </summary>
    private bool _avaloniaServicesRegistered;

    public override void RegisterServices()
    {
        // Avalonia's own services (input and focus managers) once, at the start: the windows keep the first ones.
        if (!_avaloniaServicesRegistered)
            base.RegisterServices();
        _avaloniaServicesRegistered = true;
        
        // Determine initial database connection
        var options = elvezoOptions.Instance;
        // Example: if LastDBItem is null or its FullPath file no longer exists, LastDBItem is
        // reset to the default item and the default connection string is used; otherwise the last
        // database's string wins.
        string connString = options.MainOption.GetDefaultDB().ConnectionString;
        
        // Check if last database is still accessible
        if (options.MainOption.LastDBItem != null && 
            System.IO.File.Exists(options.MainOption.LastDBItem.FullPath))
        {
            connString = options.MainOption.LastDBItem.ConnectionString;
        }
        else
        {
            // Reset to default if last DB is not found
            options.MainOption.LastDBItem = options.MainOption.GetDefaultDB();
            connString = options.MainOption.LastDBItem.ConnectionString;
        }
        
        // ConfigureService may still replace this choice with the default database if opening
        // fails.
        ConfigureService(connString);
    }
    /// <summary>
    /// Replaced on every ConfigureService call; anything resolved from an earlier provider belongs
    /// to the container that UnConfigureService disposes.
    /// </summary>
    public IServiceProvider ServiceProvider { get; set; }
    public void ConfigureService(string connString)
    {
        // A connection counts as remote only when its string contains both "(S)" and "Remote"; for
        // remote connections no database services are registered and GetDBProvider hands out
        // LSDBProvider.Instance instead.
        _services = new ServiceCollection();
        
        // Check if this is a remote database connection
        _isRemoteDB = connString.Contains("(S)") && 
                      connString.Contains("Remote");
        
        // Registered as transient, so each GetDBProvider call on a local connection resolves a new
        // DBProvider from the current container.
        if (!_isRemoteDB)
        {
            _services.AddDatabase(connString);
            _services.AddServices();
            _services.AddTransient(typeof(DBProvider));
        }

        // For a remote connection this provider is built from an empty collection.
        ServiceProvider = _services.BuildServiceProvider();
        
        // GetRequiredService throws rather than returning null, so a null here can only come from
        // LSDBProvider.Instance.
        var dbProvider = GetDBProvider();
        if (dbProvider != null)
        {
            // For remote connections, replace "localhost" with actual network IP
            if (_isRemoteDB && connString.Contains("localhost"))
            {
                // Replacing "localhost" with this machine's network address is done only for
                // remote strings, and only after the provider is chosen.
                string networkIP = Utils.GetLocalIPAddress2();
                connString = connString.Replace("localhost", networkIP);
            }
            
            // Recovery example: the last database fails to open, so LastDBItem becomes the default
            // and ConfigureService recurses with the default string; if that open also fails,
            // connString equals the default string and the exception is rethrown, so the recursion
            // stops after one fallback.
            try
            {
                dbProvider.Open(connString);
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, $"Failed to open database: {ex.Message}");
                // Attempt to recover by opening default DB when the last DB fails
                var options = elvezoOptions.Instance;
                options.MainOption.LastDBItem = options.MainOption.GetDefaultDB();
                var defaultConnString = options.MainOption.LastDBItem.ConnectionString;
                if (connString == defaultConnString)
                {
                    throw;
                }
                ConfigureService(defaultConnString);
            }
        }
    }

    #region override configuration
    /// <summary>
    /// Gets the IDBProvider instance based on connection type (local or remote).
    /// </summary>
    /// <returns>The appropriate database provider instance</returns>
    public IDBProvider GetDBProvider()
    {
        // Remote connections share one singleton instead of a container-resolved provider.
        if (_isRemoteDB)
        {
            return LSDBProvider.Instance;
        }
        
        return ServiceProvider.GetRequiredService<DBProvider>();
    }
    /// <summary>
    /// Does nothing while _services is null, so a second call after teardown has no effect.
    /// </summary>
    public void UnConfigureService()
    {
        if (_services != null)
        {
            if (_isRemoteDB)
            {
                LSDBProvider.Instance.Close();
            }
            else
            {
                // GetService returns null when no unit of work is registered, so this branch can
                // run without that registration.
                var unitOfWork = ServiceProvider.GetService(typeof(Database.Domain.Interfaces.IUnitOfWork));
                if (unitOfWork != null)
                {
                    ((Database.Infrastructure.UnitOfWork)unitOfWork).Dispose();
                }
            }

            (ServiceProvider as IDisposable)?.Dispose();
            // Clearing and nulling the collection marks the container as torn down until
            // ConfigureService runs again.
            _services.Clear();
            _services = null;
        }
    }

    #endregion
    
    /// <summary>
    /// Teardown comes first so the old unit of work and provider are disposed before the new
    /// container replaces ServiceProvider.
    /// </summary>
    public void SwitchDB(string connectionString)
    {
        UnConfigureService();
        ConfigureService(connectionString);
    }

    /// <summary>
    /// Set by the last ConfigureService call and read again by GetDBProvider and
    /// UnConfigureService, so all three agree on local or remote.
    /// </summary>
    private bool _isRemoteDB = false;
    private ServiceCollection _services;
    #endregion

    #region framework completing
    public override void OnFrameworkInitializationCompleted()
    {
        // The taglist view model is created only when none exists yet, so an existing instance is
        // kept.
        if (TaglistViewModel.Instance == null)
        {
            TaglistViewModel.Instance = new TaglistViewModel();
        }

        // Used only by the desktop branch; the single-view branch gets a MainView without a view
        // model set here.
        var mainWindowVM = new MainWindowViewModel();
        
        switch (ApplicationLifetime)
        {
            case IClassicDesktopStyleApplicationLifetime desktop:
                var mainWindow = new MainWindow
                {
                    DataContext = mainWindowVM,
                };
                // CloseLayout runs on window closing and again on exit; exit first disposes the
                // database services and clears the pitch-slider lock in the options.
                mainWindow.Closing += (_, _) =>
                {
                    ((MainWindowViewModel)mainWindow.DataContext).CloseLayout();
                };
                desktop.MainWindow = mainWindow;
                desktop.Exit += (_, _) =>
                {
                    UnConfigureService();
                    elvezoOptions.Instance.MainOption.IsPitchSliderLock = false;
                    
                    ((MainWindowViewModel)mainWindow.DataContext).CloseLayout();
                }; 
                break;
            
            case ISingleViewApplicationLifetime singleViewPlatform:
                singleViewPlatform.MainView = new MainView();
                break;
        }
        
        // Initialize localization service with persisted state
        LocalizationService.Instance.InitializeFromOptions();
        
        // Apply tooltip delay AFTER everything else is complete
        Task.Delay(1000).ContinueWith(_ => 
        {
            // Task.Delay continues on a thread-pool thread, so the setting is posted back to the
            // UI thread about one second after startup.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                GeneralOptionViewModel.ApplyTooltipDelaySettingOnStartup();
            });
        });
        
        // The base call comes last, after window, localization and the delayed tooltip task are
        // set up.
        base.OnFrameworkInitializationCompleted();
    }
    
    /// <summary>
    /// Initializes external settings integration.
    /// This method sets up the connection between Utils and ExternalSettingsManager
    /// to enable external settings when the user has configured them.
    /// </summary>
    private void InitializeExternalSettings()
    {
        // The delegates read the manager's current state on every call rather than a snapshot, so
        // later changes to external settings are seen by Utils.
        try
        {
            // Set up the external settings checker delegate
            Helper.Utils.IsUsingExternalSettings = () => 
                elvezo.Models.ExternalSettingsManager.Instance.IsUsingExternalSettings;
            
            // Set up the external settings path delegate
            Helper.Utils.GetExternalSettingsPath = () => 
                elvezo.Models.ExternalSettingsManager.Instance.ActiveLocationPath;
            
            // Start file monitoring for preferences wipe requests
            elvezo.Models.ExternalSettingsManager.Instance.StartWatching();
            
            // Initialize external settings on startup if enabled
            if (elvezo.Models.ExternalSettingsManager.Instance.InitializeExternalSettings(false))
            {
                // The active path is logged only when InitializeExternalSettings reports that
                // external settings are in use.
                var activePath = elvezo.Models.ExternalSettingsManager.Instance.ActiveLocationPath;
                Helper.Utils.LogWrite(Helper.LogEventType.Info, 
                    $"Using external settings from: {activePath}");
            }
        }
        catch (Exception ex)
        {
            // If external settings fail to initialize, continue with local settings
            Helper.Utils.LogWrite(Helper.LogEventType.Error, 
                $"Failed to initialize external settings: {ex.Message}");
        }
    }

    /// <summary>
    /// Processes the preferences wipe flag (_prefs file) on application startup.
    /// </summary>
    private void ProcessPrefsWipeFlag()
    {
        // Errors are logged and swallowed so a failed wipe check never stops startup.
        try
        {
            Helper.Utils.LogWrite(Helper.LogEventType.Info, "Checking for preferences wipe flag...");
            bool wipeProcessed = elvezo.Models.ExternalSettingsManager.Instance.CheckAndProcessPrefsWipeFlag();
            if (wipeProcessed)
            {
                Helper.Utils.LogWrite(Helper.LogEventType.Info, "Successfully processed preferences wipe request.");
            }
        }
        catch (Exception ex)
        {
            Helper.Utils.LogWrite(Helper.LogEventType.Error, $"Error processing preferences wipe flag: {ex.Message}");
        }
    }

    #endregion

    #region application resources
    /// <summary>
    /// Registers the shared converters, icons, templates and behavior styles of the application.
    /// </summary>
    private void AddApplicationResources()
    {
        // Views find these converters by string key, so renaming a key breaks every lookup that
        // uses it; each key holds one shared instance.
        Resources["TicksToDateTimeConverter"] = new TicksToDateTimeConverter();
        Resources["TransferPathConverter"] = new TransferPathConverter();
        Resources["EndValueForTaglistConverter"] = new EndValueForTaglistConverter();
        Resources["IsRegionToColorConverters"] = new IsRegionToColorConverters();
        Resources["ColorToBrushConverters"] = new ColorToBrushConverters();
        Resources["LocalFileToImageSourceConverter"] = new LocalFileToImageSourceConverter();
        Resources["FolderToSourceConverter"] = new FolderToSourceConverter();
        Resources["DragDropButtonPlaceToBooleanConverter"] = new DragDropButtonPlaceToBooleanConverter();
        // The waveform's drag-and-drop bar looks it up under this shorter key.
        Resources["DragDropButtonPlaceConverter"] = Resources["DragDropButtonPlaceToBooleanConverter"];
        Resources["GestureConverter"] = new GestureConverter();
        // The menus and templates look the gesture converter up under this shorter key.
        Resources["GestureConvert"] = Resources["GestureConverter"];
        Resources["StringToImageSourceConverter"] = new StringToImageSourceConverter();
        Resources["MenuIconConverter"] = new MenuIconConverter();
        Resources["PeekItemTypeToImageSourceConverter"] = new PeekItemTypeToImageSourceConverter();
        Resources["TaglistThreeStateToImageSourceConverter"] = new TaglistThreeStateToImageSourceConverter();
        Resources["BooleanToFloatConverter"] = new BooleanToFloatConverter();
        Resources["AddEditModeImageConverter"] = new AddEditModeImageConverter();
        Resources["BooleanToFontStyleConverter"] = new BooleanToFontStyleConverter();
        Resources["VersionToBooleanConverter"] = new VersionToBooleanConverter();
        Resources["TruncateConverter"] = new TruncateConverter();
        Resources["NameToContentConverter"] = new NameToContentConverter();
        Resources["LengthToTimeConverter"] = new LengthToTimeConverter();
        Resources["ValueToBooleanConverter"] = new ValueToBooleanConverter();
        Resources["RSSHyperStringToBooleanConverter"] = new RSSHyperStringToBooleanConverter();
        Resources["InversseRSSHyperStringToBooleanConverter"] = new InversseRSSHyperStringToBooleanConverter();
        Resources["DocumentTitleToImageSourceConverter"] = new DocumentTitleToImageSourceConverter();
        Resources["PermissionColorConverter"] = new PermissionColorConverter();
        Resources["PermissionForegroundConverter"] = new PermissionForegroundConverter();

        // A single recycling instance is stored, so every lookup of this key shares it.
        Resources["ControlRecyclingKey"] = new ControlRecycling { TryToUseIdAsKey = true };

        // Both geometries are parsed once here and shared by every control that uses these keys.
        Resources["SplitVerticalGeometry"] = StreamGeometry.Parse("m0 1345.575 218.834 0 0-1121.5042 0-177.2397 0-46.8138 673.827 0 416.57 0 32.417 0 0 1345.5577 230.153 0 0 224.0546-672.133 0 0 894.3935-225.764 0 0-894.3935-673.904 0 0-224.0546zm444.598-1121.4996 0 1121.4996 448.063 0 0-1121.4996-448.063 0z");
        Resources["SplitHorizontalGeometry"] = StreamGeometry.Parse("m1119 0 0 218.834 1121.5042 0 177.2397 0 46.8138 0 0 673.827 0 416.57 0 32.417-1345.5577 0 0 230.153-224.0546 0 0-672.133-894.3935 0 0-225.764 894.3935 0 0-673.904zm1121.4996 444.598-1121.4996 0 0 448.063 1121.4996 0 0-448.063z");

        // The template builds a new Border on each use; the bang indexer binds BorderBrush to
        // SystemAccentColor dynamically so the border follows accent changes at runtime.
        Resources["AccentBorderTemplate"] = new FuncTemplate<Control>(() =>
        {
            var border = new Border
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(3),
            };
            border[!Border.BorderBrushProperty] = new DynamicResourceExtension("SystemAccentColor");
            return border;
        });

        // OfType matches only the exact TextBox type, so controls derived from TextBox do not get
        // this behavior; the dialog style below uses Is, which also matches subclasses.
        Styles.Add(new Style(x => x.OfType<TextBox>())
        {
            Setters =
            {
                new Setter(Interaction.BehaviorsProperty, new BehaviorsTemplate(() =>
                    new BehaviorCollection { new TextBoxGotFocusHandler { Handler = null } }))
            }
        });
        // Behaviors are supplied through a template so each matching control gets its own
        // collection, since a behavior instance attaches to a single control.
        Styles.Add(new Style(x => x.Is<Theme.UI.Controls.BHContentDialog>())
        {
            Setters =
            {
                new Setter(Interaction.BehaviorsProperty, new BehaviorsTemplate(() =>
                    new BehaviorCollection { new ContentDialogFocusHandler { Handler = null } }))
            }
        });
        Styles.Add(new Style(x => x.OfType<ComboBox>())
        {
            Setters =
            {
                new Setter(Interaction.BehaviorsProperty, new BehaviorsTemplate(() =>
                    new BehaviorCollection { new ComboBoxKeyDownHandler { Handler = null } }))
            }
        });
    }

    /// <summary>
    /// Builds a fresh behavior collection for every control a style is applied to.
    /// </summary>
    private sealed class BehaviorsTemplate : ITemplate
    {
        /// <summary>
        /// Holds the factory delegate; it is invoked on each Build, never cached.
        /// </summary>
        private readonly Func<BehaviorCollection> _build;

        public BehaviorsTemplate(Func<BehaviorCollection> build)
        {
            _build = build;
        }

        /// <summary>
        /// Returns a new collection on every call, which is what lets one style setter give each
        /// styled control separate behavior instances.
        /// </summary>
        public object Build() => _build();
    }
    #endregion
}
