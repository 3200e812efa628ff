using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using FluentAvalonia.Core;
using elvezo.MenuBinding;
using elvezo.Model.Menu;
using ReactiveUI;
namespace elvezo.Views;

public partial class MainWindow : Window
{
    public static MainWindow Instance;

    public StackPanel globalInfoBarPanel;
    
    private Services.SoundPlayer soundPlayer;
    private string? _SelectedNodeName = string.Empty;
    private bool _isClosing;
    
    /// <summary>
    /// Playback is paused and the node trees are rebuilt on every call. The factory, dock, hot-swap
    /// DB and primary DB sharing are redone only when the edition actually changes.
    /// </summary>
    public async Task UpdateVersion(Model.Enum.VersionControl version, bool isMsgShow = true, bool isShowBeta = false)
    {
        Services.SoundPlayer.Instance.Pause();
        
        ViewModels.MainWindowViewModel vm = DataContext as ViewModels.MainWindowViewModel;
        // The old edition is read before the assignment so the change check below can compare it.
        Model.Enum.VersionControl orgVersion = vm.Version;
        vm.Version = version;
        vm.SetVersionControl();

        if (orgVersion != version)
        {
            vm.ReloadFactory();
            vm.InitializeDock(Models.elvezoOptions.Instance.MainOption.IsEditPanelLayout);
            Documents.OptionsView.Instance?.RefreshNavigationMenuItems();

            if (isMsgShow)
            {
                Utils.ShowInfoMessage(Helper.LogEventType.Information, "SetVersion Down():", $"Forced down to the {vm.Version.ToString()} Edition", 2000);
            }
            
            vm.UpdateHotSwapDB();
            
            var lastPrimaryDB = Models.elvezoOptions.Instance.MainOption.LastPrimaryDBItems;
            // A null or empty list of last primary DBs skips sharing altogether.
            if (lastPrimaryDB is not null && lastPrimaryDB.Count > 0)
            {
                var curLicense = ViewModels.LicenseWindowViewModel.Instance.ActivatedLicense;
                if (curLicense is not null)
                {
                    // Only a license with HasDss shares the DBs. A CertLANLicense without it gets
                    // a warning, and any other license is skipped without a message.
                    if (curLicense.GetLicense().HasDss)
                    {
                        foreach (var item in lastPrimaryDB)
                        {
                            ViewModels.Options.ManageDBOptionViewModel.Instance.SharePrimaryDB(item);                            
                        }
                    }
                    else
                    {
                        if (curLicense.GetLicense() is License.CertLANLicense)
                        {
                            Utils.ShowInfoMessage(Helper.LogEventType.Warning, "This LLS client isn't authorized to Share a database", "If you are the Server Owner then restore the file to unlock Sharing a database with the LLS.");
                        }
                    }
                }
            }
        }

        // The tree selection is restored from the remembered node name.
        ViewModels.Tools.NodeTreeViewModel.Instance.InitNodeTrees(_SelectedNodeName);
        if (ViewModels.Tools.NodeTreeViewModel.Instance != null 
            && ViewModels.Tools.NodeTreeViewModel.Instance.NodeTrees != null
            && ViewModels.MainWindowViewModel.Instance.Version > Model.Enum.VersionControl.Lite  
            && Models.elvezoOptions.Instance.NodeTreeOption.IsUCSPanel)
        {
            // The Contains check stops UCS from being added a second time when this runs again.
            if (!ViewModels.Tools.NodeTreeViewModel.Instance.NodeTrees.ContainsKey("UCS"))
            {
                ViewModels.Tools.NodeTreeViewModel.Instance.NodeTrees.Add("UCS", ViewModels.elvezoFactory.Instance.UCSTree);
            }
        }
        
        // terrifying workaround: the DockDock should have something that could detect the VersionControl change in order to adjust the layout.
        await Task.Delay(100);
        // Once the layout has settled, panels the saved options mark as hidden are hidden again.
        if (!Models.elvezoOptions.Instance.MainOption.IsVisibleLeftPanel)
        {
            vm.OnHideShowLeftSidebar(false);
        }
        if (!Models.elvezoOptions.Instance.MainOption.IsVisibleRightPanel)
        {            
            vm.OnHideShowRightSidebar(false);
        }
        if (!Models.elvezoOptions.Instance.MainOption.IsVisibleQAP)
        {            
            if (vm.Factory is ViewModels.elvezoFactory factory)
            {
                // The QAP is reset together with removing its dock.
                factory.RemoveQAPDock();
                ViewModels.Tools.QAPViewModel.Instance?.ResetQAP();
            }
        }
    }

    /// <summary>
    /// The keys that only a key reaches, of the key-binding service (its gesture texts, "None" while a text box has the
    /// focus) joined to the view model's commands: Space plays and pauses, Right and Left skip a second, the tilde key
    /// retriggers; the number pad sets the pitch (Subtract and Add its direction), A and Z un-zoom, Escape restores the
    /// playback, and the select-all, undo, search bar and command bar keys.
    /// </summary>
    private void JoinTransportKeys()
    {
        foreach (var (gesture, command, parameter) in new (string, string, string)[] { ("Space", "PlayPauseCommand", null), ("Right", "SkipForwardCommand", null), ("Left", "SkipReverseCommand", null), ("Tilde", "RetriggerPlaybackCommand", null),
            ("Ctrl_A", "SelectAllRecordsCommand", null), ("Ctrl_Z", "UnDelRegionOneLevelCommand", null), ("A", "UnZoomWaveformFullCommand", null), ("Z", "UnZoomWaveOneLevelCommand", null),
            ("Subtract", "PitchDirectionCommand", "-"), ("Add", "PitchDirectionCommand", "+"), ("Escape", "RestorePlaybackCommand", null), ("L", "LoopRegionCommand", null), ("Q", "PlayDirectionCommand", null),
            ("Ctrl_D", "FocusSearchBlockCommand", null), ("Shift_T", "EnableThesaurusCommand", null), ("Shift_D", "EnableDeepSearchCommand", null), ("Ctrl_Shift_F", "AddSearchBlockCommand", null),
            ("Ctrl_Shift_L", "AddLockBlockCommand", null), ("Ctrl_Shift_D", "DisableBlockCommand", null), ("Ctrl_Shift_E", "EnableBlockCommand", null), ("Shift_I", "SpotFileInLineCommand", null),
            ("Shift_H", "SpotFileWithHandlesCommand", null) }.Concat(Enumerable.Range(0, 10).Select(n => ("Num" + n, "SetPitchCommand", n.ToString()))))
        {
            var key = new KeyBinding { CommandParameter = parameter };
            key.Bind(KeyBinding.GestureProperty, new Avalonia.Data.Binding("DataContext.KeyBindingService." + gesture) { Source = this, Converter = new Converters.GestureConverter() });
            key.Bind(KeyBinding.CommandProperty, new Avalonia.Data.Binding("DataContext." + command) { Source = this });
            KeyBindings.Add(key);
        }
    }

    private readonly List<KeyBinding> _menuKeys = new();
    private IDisposable _menuItemsWatch;

    /// <summary>
    /// The key-binding service's property for each gesture text as the service starts (a new service holds its first
    /// texts; the app's stays the one in use), so a menu item's gesture is followed where the service turns it off.
    /// </summary>
    private static readonly Lazy<Dictionary<string, string>> ServiceKeys = new(() =>
    {
        var inUse = KeyBindingService.Instance;
        var first = new KeyBindingService();
        KeyBindingService.Instance = inUse;
        return typeof(KeyBindingService).GetProperties().Where(p => p.PropertyType == typeof(string))
            .GroupBy(p => (string)p.GetValue(first) ?? "").ToDictionary(g => g.Key, g => g.First().Name);
    });

    /// <summary>
    /// The main menu's keys: the menu bar only shows an item's gesture, so each item with one is joined to its command on
    /// the window as the transport keys are, the gesture bound to the service's text ("None" while a text box has the
    /// focus, so a key typed there stays the box's). A disabled item's key does nothing.
    /// </summary>
    private void JoinMenuKeys(IEnumerable<MenuItemModel> items)
    {
        foreach (var key in _menuKeys)
            KeyBindings.Remove(key);
        _menuKeys.Clear();
        var pending = new Stack<MenuItemModel>(items ?? Enumerable.Empty<MenuItemModel>());
        while (pending.Count > 0)
        {
            var item = pending.Pop();
            foreach (var child in item.Children ?? Enumerable.Empty<MenuItemModel>())
                pending.Push(child);
            if (item is MenuItemSeparatorModel || string.IsNullOrEmpty(item.Gesture) || item.Gesture == "?")
                continue;
            var key = new KeyBinding();
            key.Bind(KeyBinding.GestureProperty, ServiceKeys.Value.TryGetValue(item.Gesture, out var name)
                ? new Avalonia.Data.Binding("DataContext.KeyBindingService." + name) { Source = this, Converter = new Converters.GestureConverter() }
                : new Avalonia.Data.Binding(nameof(MenuItemModel.Gesture)) { Source = item, Converter = new Converters.GestureConverter() });
            key.Bind(KeyBinding.CommandProperty, new Avalonia.Data.MultiBinding
            {
                Bindings = { new Avalonia.Data.Binding(nameof(MenuItemModel.Command)) { Source = item }, new Avalonia.Data.Binding(nameof(MenuItemModel.IsEnabled)) { Source = item } },
                Converter = new Avalonia.Data.Converters.FuncMultiValueConverter<object, object>(v => v.Last() is true ? v.First() : null),
            });
            key.Bind(KeyBinding.CommandParameterProperty, new Avalonia.Data.Binding(nameof(MenuItemModel.CommandParameter)) { Source = item });
            _menuKeys.Add(key);
            KeyBindings.Add(key);
        }
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        _menuItemsWatch?.Dispose();
        JoinMenuKeys(null);
        // The view model reads the pointer's position (a press on the window) through the window.
        if (DataContext is ViewModels.MainWindowViewModel vm)
        {
            vm.GetMousePosition = GetMousePosition;
            // The menu is built again when the edition changes; the document strip's menu (ResultListDocumentDock.DocumentsMenu,
            // built as the dock builds it for the edition) has its keys joined with it.
            _menuItemsWatch = vm.WhenAnyValue(v => v.MenuItems).Subscribe(items => JoinMenuKeys(items?.Concat(MainMenuService.Instance.GetDocumentsMenu())));
        }
    }

    private void MainWindow_Activated(object? sender, EventArgs e)
    {
        ViewModels.MainWindowViewModel.Instance.CheckPSEUrl("");
    }

    private void MainWindow_Deactivated(object? sender, EventArgs e)
    {
        ViewModels.Tools.ProcessViewModel.Instance.DeactivatedWindow();
    }

    private void RootImport_KeyDown(object? sender, KeyEventArgs e)
    {        
        if (e.Key == Key.Escape)
        {
            (DataContext as ViewModels.MainWindowViewModel).ImportViewModel.OnClose();
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
    }

    /// <summary>
    /// macOS-specific shutdown procedure
    /// </summary>
    private void ShutdownMacOS()
    {
        Utils.LogWrite("Starting macOS shutdown procedure...");
        
        Utils.LogWrite("macOS shutdown procedure completed.");
    }

    /// <summary>
    /// Cleanup runs only once: _isClosing is set on the first call and never reset, so a later
    /// close request skips every step. Each step has its own try so one failure doesn't stop the
    /// steps after it.
    /// </summary>
    protected override async void OnClosing(WindowClosingEventArgs e)
    {
        base.OnClosing(e);

        if (_isClosing)
        {
            Utils.LogWrite("OnClosing: Already shutting down, avoiding duplicate cleanup");
            return;
        }
        _isClosing = true;

        try
        {
            Utils.LogWrite("OnClosing: START>>>>>>>>>>");
            
            // CRITICAL: Close Sampler BASS BEFORE Play BASS to avoid conflicts
            // Sampler overrides Play BASS when it initializes
            try
            {
                Services.SamplerService.Instance?.Shutdown();
                Utils.LogWrite("OnClosing: SamplerService shutdown complete");
            }
            catch (Exception ex)
            {
                Utils.LogWrite($"OnClosing: SamplerService shutdown error: {ex.Message}");
            }
            
            // This call has no try of its own. If it throws, the outer catch skips the watcher
            // stops, the DB close and the collections save, but the window state is still saved
            // below.
            Services.SoundPlayer.Instance.KillBASS();
            Utils.LogWrite("OnClosing: 01");

            // Skip USB Watcher dispose during shutdown - it can hang indefinitely
            // The OS will clean up the USB stream when the process exits
            Utils.LogWrite("OnClosing: Skipping USB Watcher dispose to avoid shutdown hang");
            
            Utils.LogWrite("OnClosing: 02");
            
            // Stop all background hot-swap watchers BEFORE closing DB connection/ODBC singleton
            // to prevent "8004FE07" (PowerSharp pool disposed) during long-running queries
            try
            {
                ViewModels.MainWindowViewModel.Instance.StopPTWatcher();
                ViewModels.MainWindowViewModel.Instance.StopDBFileWatcher();
            }
            catch (Exception ex)
            {
                Utils.LogWrite($"OnClosing: Error stopping watchers: {ex.Message}");
            }

            try
            {
                ViewModels.LicenseWindowViewModel.Instance.StopFileWatcher();
                Utils.LogWrite("OnClosing: 03a");
            }
            catch (Exception ex)
            {
                Utils.LogWrite($"Error stopping license watcher: {ex.Message}");
            }

            try
            {
                ViewModels.Documents.TaglistViewModel.Instance.StopFileWatcher();
                Utils.LogWrite("OnClosing: 03b");
            }
            catch (Exception ex)
            {
                Utils.LogWrite($"Error stopping taglist watcher: {ex.Message}");
            }

            try
            {
                ViewModels.Tools.ProcessViewModel.Instance.StopFileWatcher();
                Utils.LogWrite("OnClosing: 03c");
            }
            catch (Exception ex)
            {
                Utils.LogWrite($"Error stopping process watcher: {ex.Message}");
            }

            try
            {
                ViewModels.Tools.RenameViewModel.Instance.StopFileWatcher();
                Utils.LogWrite("OnClosing: 03d");
            }
            catch (Exception ex)
            {
                Utils.LogWrite($"Error stopping rename watcher: {ex.Message}");
            }

            try
            {
                // Close Primary DB connection BEFORE killing ODBC to prevent hang
                if (ViewModels.Options.ManageDBOptionViewModel.Instance != null)
                {
                    ViewModels.Options.ManageDBOptionViewModel.Instance.ClosePrimaryDBConnection(null);
                }
                Utils.LogWrite("OnClosing: 04");
            }
            catch (Exception ex)
            {
                Utils.LogWrite($"Error closing DB connection: {ex.Message}");
            }

            try
            {
                // This runs after the primary DB connection is closed, so saving collections can't
                // depend on that connection.
                ViewModels.Tools.NodeTreeViewModel.Instance.Collections.Save();
                Utils.LogWrite("OnClosing: 05");
            }
            catch (Exception ex)
            {
                Utils.LogWrite($"Error saving collections: {ex.Message}");
            }
        }
        catch (Exception ex)
        {
            Utils.LogWrite("OnClosing ERROR!" + ex.ToString());
        }

        Utils.LogWrite("OnClosing: 06");

        // This sits outside the cleanup try, so the window position and size are saved even when
        // cleanup fails.
        try
        {
            // GENERIC APP EXIT PROCEDURE: Save window state
            Models.elvezoOptions.Instance.MainOption.WindowX = this.Position.X;
            Models.elvezoOptions.Instance.MainOption.WindowY = this.Position.Y;
            // Width and Height are doubles and the cast drops the fraction, so 1280.75 is stored
            // as 1280.
            Models.elvezoOptions.Instance.MainOption.WindowW = (int)this.Width;
            Models.elvezoOptions.Instance.MainOption.WindowH = (int)this.Height;
            Models.elvezoOptions.Instance.SaveMainOption();
        }
        catch (Exception ex)
        {
            Utils.LogWrite($"Error saving window position/main options: {ex.Message}");
        }

        Utils.LogWrite("OnClosing: 07");

        // Platform-specific shutdown sequence
        Utils.LogWrite("OnClosing: macOS specific cleanup");
        try
        {
            // AppKit response-cycle flush/yield only (no Dispatcher-based work dispatch)
            await Task.Delay(50);
        }
        catch
        {
        }

        Utils.LogWrite("OnClosing: END<<<<<<<");
    }


    /// <summary>
    /// Called from ApplicationLifetime.OnExit to close the window
    /// </summary>
    public void WindowClose()
    {
        try
        {
            Utils.LogWrite("MainWindow.WindowClose: Closing window");
            
            // Must call Close() on UI thread
            if (Dispatcher.UIThread.CheckAccess())
            {
                Utils.LogWrite("MainWindow.WindowClose: On UI thread, calling Close() directly");
                this.Close();
            }
            else
            {
                Utils.LogWrite("MainWindow.WindowClose: Not on UI thread, dispatching Close() to UI thread");
                // Post doesn't wait, so from another thread this method returns before Close runs.
                // Send is the highest dispatcher priority.
                Dispatcher.UIThread.Post(() =>
                {
                    try
                    {
                        Utils.LogWrite("MainWindow.WindowClose: In UI thread dispatch, calling Close()");
                        this.Close();
                    }
                    catch (Exception ex)
                    {
                        Utils.LogWrite($"Error during dispatched Close(): {ex.Message}");
                    }
                }, DispatcherPriority.Send);
            }
        }
        catch (Exception ex)
        {
            Utils.LogWrite($"Error in WindowClose: {ex.Message}");
        }
    }

    /// <summary>
    /// Get Mouse Position for DragDrop feature over player(s)
    /// </summary>
    public Point GetMousePosition(PointerEventArgs e)
    {
        // The point is relative to the element that raised the event. The cast throws if that
        // source isn't a Visual.
        return e.GetPosition((Avalonia.Visual)e.Source);
    }

    private void BackupDatabase(string dbName)
    {
        Utils.LogWrite($"Backing up database: {dbName}");
    }

    private void StopSessionTimers(bool isClosing)
    {
        Utils.LogWrite("Session timers stopped.");
    }

    private void MainWindow_KeyDown(object? s, KeyEventArgs e)
    {
        var vm = this.DataContext as ViewModels.MainWindowViewModel;
        // On macOS, Command (Meta) is used in place of Ctrl.
        bool ctrlkey = Utils.IsMacOS() ? e.KeyModifiers.HasFlag(KeyModifiers.Meta) : e.KeyModifiers.HasFlag(KeyModifiers.Control);
        bool shiftkey = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        // The minus key is OemMinus on macOS and numpad Subtract elsewhere.
        bool dkey = Utils.IsMacOS() ? e.Key == Key.OemMinus : e.Key == Key.Subtract;
        // Ctrl+Shift+R triggers the full-text search repair.
        bool key0 = e.Key == Key.R;
        
        // Each press steps down one edition: Full to Pro, Pro to Lite, Lite to Free. At Free
        // nothing happens. The returned task isn't awaited, so the handler returns before the
        // rebuild finishes.
        if (ctrlkey && shiftkey && dkey)
        {
            if (vm.Version == Model.Enum.VersionControl.Full)
            {
                Task task = UpdateVersion(Model.Enum.VersionControl.Pro, isShowBeta: false);                
            }
            else if(vm.Version == Model.Enum.VersionControl.Pro)
            {
                Task task = UpdateVersion(Model.Enum.VersionControl.Lite, isShowBeta: false);                
            }
            else if (vm.Version == Model.Enum.VersionControl.Lite)
            {
                Task task = UpdateVersion(Model.Enum.VersionControl.Free, isShowBeta: false);                
            }
        }
        
        if(ctrlkey && shiftkey && key0)
        {
            if (Database.Infrastructure.DbFactory.Inst != null)
            {
                Database.Infrastructure.DbFactory.Inst.RepaireDBForFTS();
            }
        }
        
        // Voice Search: Press 'v' key to activate mic when voice search is enabled
        if (e.Key == Key.V && e.KeyModifiers == KeyModifiers.None && 
            Models.elvezoOptions.Instance.SearchPanelOption.IsVoiceSearchEnabled)
        {
            var focusedElement = Avalonia.Controls.TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement();
            
            // Don't trigger if user is typing in a TextBox or AutoCompleteBox
            if (focusedElement is not TextBox && focusedElement is not elvezo.Theme.UI.Controls.AutoCompleteBox)
            {
                ViewModels.Tools.SearchBarViewModel.Instance?.MicCommand.Execute(null);
                // The event is marked handled only when the mic was triggered. While typing, the V
                // still reaches the text box.
                e.Handled = true;
            }
        }
    }

    private void MainWindow_PointerWheelChanged(object? s, PointerWheelEventArgs e)
    {
        // Handle Ctrl+MouseWheel for view version switching (existing functionality)
        if (Utils.IsCtrlOrCMDKeyDown(e.KeyModifiers))
        {
            var vm = this.DataContext as ViewModels.MainWindowViewModel;
            if (vm != null)
            {
                // ReactiveCommand.Execute returns a cold observable, and the command runs only
                // once it is subscribed.
                vm.PointerWheelChanged.Execute(e).Subscribe();
            }
            // The wheel event is consumed whenever Ctrl or Command is held, even without a view
            // model, so it never reaches the views below.
            e.Handled = true; // Mark as handled
        }
        // NOTE: PlayerView handles its own mouse wheel events directly
        // The event will naturally bubble up to PlayerView if not handled here
    }

    private void CloseAboutPanel_PointerPressed()
    {
        //close panel
        (DataContext as ViewModels.MainWindowViewModel).IsVisibleAboutPanel = false;
    }
}
