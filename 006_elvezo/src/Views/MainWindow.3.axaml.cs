/*
 * Drives the main window's lifetime and its edition switching. OnOpened binds the dock content,
 * applies the saved edition and attaches the keyboard shortcuts. One of those shortcuts calls
 * UpdateVersion, which steps the edition down, rebuilds the dock when the edition really changes,
 * shares the last primary databases again and rebuilds the node trees. OnClosing runs one shutdown
 * pass, guarded by _isClosing: it stops sound and the file watchers, closes the database, saves
 * collections and stores the window geometry. WindowClose moves Close onto the UI thread, and much
 * of the state comes from singleton view models.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Threading;
using elvezo.Helper;
using elvezo.License;
using elvezo.Model.Enum;
using elvezo.Models;
using elvezo.Services;
using elvezo.Theme.UI.Controls;
using elvezo.ViewModels;
using elvezo.ViewModels.Dialogs;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Tools;
using Dock.Model;
using SharpHook;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Timers;
using elvezo.ViewModels.Options;
using Key = Avalonia.Input.Key;
using elvezo.Database.Infrastructure;
using FluentAvalonia.Core;
using System.Linq;
using Dock.Model.Mvvm.Controls;

namespace elvezo.Views
{
    public partial class MainWindow : Window
    {
        public static MainWindow Instance;
        public StackPanel globalInfoBarPanel;
        /// <summary>
        /// Holds the SoundPlayer singleton once OnOpened runs; until then it is null.
        /// </summary>
        private SoundPlayer soundPlayer = null;
        /// <summary>
        /// Passed to InitNodeTrees on every edition update; it starts as an empty string.
        /// </summary>
        private string _SelectedNodeName = string.Empty;
        /// <summary>
        /// Set once the first shutdown pass begins and never reset here, so any later OnClosing
        /// call only logs and returns.
        /// </summary>
        private bool _isClosing = false; // Flag to prevent duplicate cleanup
        private void RootImport_KeyDown(object sender, KeyEventArgs e)
        {
            // Close the import panel on Escape
            if (e.Key == Key.Escape)
            {
                // Assumes DataContext is a MainWindowViewModel; any other value makes vm null and
                // the next call throws.
                MainWindowViewModel vm = DataContext as MainWindowViewModel;
                vm.ImportViewModel.OnClose();
            }
        }

        /// <summary>
        /// Tells the process view model each time the window loses focus.
        /// </summary>
        private void MainWindow_Deactivated(object sender, EventArgs e)
        {
            ProcessViewModel.Instance.DeactivatedWindow();
        }

        /// <summary>
        /// Applies an edition and reconciles the UI with it. The dock, the message, the hot-swap DB
        /// update and the database re-share run only when the edition differs from the current one.
        /// The node trees, the UCS tree and the sidebar visibility are refreshed on every call.
        /// </summary>
        public async System.Threading.Tasks.Task UpdateVersion(VersionControl version, bool isMsgShow = true, bool isShowBeta = false)
        {
            // 20241103 - rewrote to work with Forced Down to X.XX
            SoundPlayer.Instance.Pause();

            // Reload the factory so the Node Tree gets reset
            MainWindowViewModel vm = this.DataContext as MainWindowViewModel;

            //20250313 - check to see if the next version is different than the current one
            var _vStart = vm.Version;
            // change the MainWindow Version
            vm.Version = version;

            // Reset the MenuStrip visibility{no longer accessable for now}
            vm.SetVersionControl();

            // if starting version changed...
            if (_vStart != version)
            {
                // Reload the Factory{will remove all open windows in the main window}
                vm.ReloadFactory();
                // The dock is rebuilt because ReloadFactory discards the open windows; the saved
                // edit-panel-layout option decides how it is built.
                vm.InitializeDock(elvezoOptions.Instance.MainOption.IsEditPanelLayout);
                if (isMsgShow)
                    Utils.ShowInfoMessage(LogEventType.Information, "SetVersion Down():", string.Format("Forced down to the {0} Edition", vm.Version.ToString()), duration: 2000);
                // Databases are shared again only when the license permits it. With no activated
                // license nothing is shared and no warning is shown.
                vm.UpdateHotSwapDB();
                var DBItems = elvezoOptions.Instance.MainOption.LastPrimaryDBItems;
                if (DBItems != null && DBItems.Count > 0)
                {
                    var licVM = LicenseWindowViewModel.Instance.ActivatedLicense;
                    if (licVM != null)
                    {
                        // ServerAddOn is compared by its integer value. At 2 or more, every saved
                        // item is shared again. At 0 or 1 nothing is shared, and only a
                        // CertLANLicense gets the warning, shown with duration 0.
                        int addOn = (int)licVM.GetLicense().ServerAddOn;
                        if (addOn <= 1)
                        {
                            var licType = licVM.GetLicense();
                            if (licType is CertLANLicense)
                                Utils.ShowInfoMessage(LogEventType.Warning, "This LLS client isn't authorized to Share a database", "If you are the Server Owner then restore the file to unlock Sharing a database with the LLS.", 0);
                        }
                        else
                            foreach (var item in DBItems)
                                ManageDBOptionViewModel.Instance.SharePrimaryDB(item, false, true);
                    }
                }
            }

            // Runs even when the edition is unchanged, so the trees are always rebuilt with the
            // stored selected node name.
            NodeTreeViewModel.Instance.InitNodeTrees(_SelectedNodeName);

            // 20250315 - keep this with the UCS
            // 20250311 - seems this gets cleared out when Forced Down from PRO Ed
            // { 2025-03-01 - Modded to support the UCS
            if (NodeTreeViewModel.Instance != null && NodeTreeViewModel.Instance.NodeTrees != null 
                && MainWindowViewModel.Instance.Version > 
                VersionControl.Standalone_Lite && elvezoOptions.Instance.NodeTreeOption.IsUCSPanel && !NodeTreeViewModel.Instance.NodeTrees.Contains("UCS"))
            {
                // The Contains check stops a second "UCS" entry from being added. The tree is
                // added only when the edition ranks above Standalone_Lite in enum order and the
                // UCS panel option is on.
                NodeTreeViewModel.Instance.NodeTrees.Add("UCS", elvezoFactory.Instance.UCSTree);
            }
            // If isVisibleRightPanel = false, Right panel will disappear after Forced Down button is clicked.
            await System.Threading.Tasks.Task.Delay(100);
            // Only sidebars the saved options mark hidden are hidden again after the rebuild;
            // visible ones keep the state the new layout gave them.
            if (!elvezoOptions.Instance.MainOption.IsVisibleLeftPanel)
                vm.OnHideShowLeftSidebar(false);
            if (!elvezoOptions.Instance.MainOption.IsVisibleRightPanel)
                vm.OnHideShowRightSidebar(false);
        }
        /// <summary>
        /// Calls CheckPSEUrl with an empty string each time the window gains focus.
        /// </summary>
        private void MainWindow_Activated(object sender, EventArgs e)
        {
            MainWindowViewModel.Instance.CheckPSEUrl("");
        }

        /// <summary>
        /// Runs when the window first opens. The dock content and window link must be set before
        /// the layout is initialised, and the saved edition is applied before the shortcuts can
        /// change it.
        /// </summary>
        protected override async void OnOpened(EventArgs e)
        {
            // The factory's MainWindowView must implement IMainContainer; otherwise the casts
            // below throw InvalidCastException.
            maincontent.DataContext = elvezoFactory.Instance.MainWindowView;

            ((IMainContainer)elvezoFactory.Instance.MainWindowView).SetMainWindow(this);
            ((IMainContainer)elvezoFactory.Instance.MainWindowView).InitBasiclLayout();
            // The player is paused here and kept in the field for later use.
            SoundPlayer.Instance.Pause();
            soundPlayer = SoundPlayer.Instance;
            MainWindowViewModel vm = this.DataContext as MainWindowViewModel;
            if (vm != null)
            {
                // The edition is applied only when DataContext is a MainWindowViewModel; otherwise
                // the view keeps its default edition.
                vm.Version = elvezoOptions.Instance.MainOption.SelectedVersion;
                vm.SetVersionControl();
            }

            // Meta stands in for Control on macOS, and the minus key differs by platform (OemMinus
            // there, keypad Subtract elsewhere).
            this.KeyDown += (s, e) =>
            {
                // Check if Control+Shift+Minus is pressed
                bool isControlPressed = Utils.IsMacOS() ? e.KeyModifiers.HasFlag(KeyModifiers.Meta) :
                    e.KeyModifiers.HasFlag(KeyModifiers.Control);
                bool isShiftPressed = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
                bool isFirstOption = Utils.IsMacOS() ? e.Key == Key.OemMinus : e.Key == Key.Subtract;
                bool isFullVersion = e.Key == Key.R;
 

                // Each press lowers the edition by one step: Pro, then Intermediate, then
                // Standalone_Lite, then Lite. At Lite, or at any other edition, the press does
                // nothing.
                if (isControlPressed && isShiftPressed && isFirstOption)
                {
                    var vm = this.DataContext as MainWindowViewModel;

                    if (vm.Version == VersionControl.Pro)
                    {
                        // The returned task is not awaited, so the handler returns while
                        // UpdateVersion keeps running on the UI thread after its first await.
                        UpdateVersion(VersionControl.Intermediate, isShowBeta: false).ConfigureAwait(true);
                    }
                    else if (vm.Version == VersionControl.Intermediate)
                    {
                        UpdateVersion(VersionControl.Standalone_Lite, isShowBeta: false).ConfigureAwait(true);
                    }
                    else if (vm.Version == VersionControl.Standalone_Lite)
                    {
                        UpdateVersion(VersionControl.Lite, isShowBeta: false).ConfigureAwait(true);
                    }
                }
                // Control+Shift+R runs the full-text-search repair only when a DbFactory instance
                // exists.
                if (isControlPressed && isShiftPressed && isFullVersion)
                {
                    if (DbFactory.Inst != null)
                    {
                        DbFactory.Inst.RepaireDBForFTS();
                    }
                }
            };
            // Hides the about panel by clearing its visibility flag on the view model.
            this.CloseAboutPanel.Click += (s, e) =>
            {
                var vm = this.DataContext as MainWindowViewModel;
                vm.IsVisibleAboutPanel = false;
            };

            // The base call comes after the handlers are attached.
            base.OnOpened(e);
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
        }

                        private void ShutdownMacOS()
        {
            Utils.LogWrite("Starting macOS shutdown procedure...");
            Utils.LogWrite("macOS shutdown procedure completed.");
        }
        /// <summary>
        /// Because the method is async void, everything before the first await runs synchronously.
        /// The cleanup and geometry save therefore finish before closing continues, and only the
        /// last log line waits for the delay.
        /// </summary>
        protected override async void OnClosing(WindowClosingEventArgs e)
        {
            // The base call runs before the guard, so a repeated close still raises the Closing
            // event.
            base.OnClosing(e);
            
            // Prevent duplicate cleanup if already closing
            if (_isClosing)
            {
                Utils.LogWrite("OnClosing: Already shutting down, avoiding duplicate cleanup");
                return;
            }
            _isClosing = true;
            
            try
            {
                Utils.LogWrite("OnClosing: START>>>>>>>>>>");
                
                // CRITICAL: Kill BASS first, before any other cleanup
                // BASS has native callbacks that can hang during shutdown
                SoundPlayer.Instance.KillBASS();
                Utils.LogWrite("OnClosing: 01");
                
                // DISABLED: USB Watcher causes Avalonia shutdown hang
                Utils.LogWrite("OnClosing: Skipping USB Watcher dispose to avoid shutdown hang");
                Utils.LogWrite("OnClosing: 02");
                
                // CRITICAL: Stop all file watchers FIRST before any disposal
                // File watchers can have pending callbacks that will try to invoke
                // on the Avalonia UI thread during shutdown, causing hangs
                try
                {
                    MainWindowViewModel.Instance.StopPTWatcher();
                    MainWindowViewModel.Instance.StopDBFileWatcher();
                }
                catch (Exception ex)
                {
                    Utils.LogWrite("OnClosing: Error stopping watchers: " + ex.Message);
                }
                
                // Stop license file watcher
                try
                {
                    LicenseWindowViewModel.Instance.StopFileWatcher();
                    Utils.LogWrite("OnClosing: 03a");
                }
                catch (Exception ex)
                {
                    Utils.LogWrite("Error stopping license watcher: " + ex.Message);
                }
                
                // Stop taglist file watcher
                try
                {
                    TaglistViewModel.Instance.StopFileWatcher();
                    Utils.LogWrite("OnClosing: 03b");
                }
                catch (Exception ex)
                {
                    Utils.LogWrite("Error stopping taglist watcher: " + ex.Message);
                }
                
                // Stop process file watcher
                try
                {
                    ProcessViewModel.Instance.StopFileWatcher();
                    Utils.LogWrite("OnClosing: 03c");
                }
                catch (Exception ex)
                {
                    Utils.LogWrite("Error stopping process watcher: " + ex.Message);
                }
                
                // Stop rename file watcher
                try
                {
                    RenameViewModel.Instance.StopFileWatcher();
                    Utils.LogWrite("OnClosing: 03d");
                }
                catch (Exception ex)
                {
                    Utils.LogWrite("Error stopping rename watcher: " + ex.Message);
                }
                
                // Close the primary DB connection.
                try
                {
                    // The connection is closed only when the manager singleton exists; null is
                    // passed as the argument.
                    if (ManageDBOptionViewModel.Instance != null)
                    {
                        ManageDBOptionViewModel.Instance.ClosePrimaryDBConnection(null);
                    }
                    Utils.LogWrite("OnClosing: 04");
                }
                catch (Exception ex)
                {
                    Utils.LogWrite("Error closing DB connection: " + ex.Message);
                }
                
                // Save all active collections (of Tags).
                try
                {
                    // Collections are saved after the database connection is closed.
                    NodeTreeViewModel.Instance.Collections.Save();
                    Utils.LogWrite("OnClosing: 05");
                }
                catch (Exception ex)
                {
                    Utils.LogWrite("Error saving collections: " + ex.Message);
                }
            }
            catch (Exception ex)
            {
                // Catches anything that escapes the per-step handlers, so the geometry save below
                // still runs.
                Utils.LogWrite("OnClosing ERROR!" + ex.ToString());
            }
            Utils.LogWrite("OnClosing: 06");
            
            // Save window geometry
            try
            {
                // The double coordinates and sizes are truncated to int; for example, a width of
                // 1280.6 is stored as 1280.
                elvezoOptions.Instance.MainOption.WindowX = (int)this.Position.X;
                elvezoOptions.Instance.MainOption.WindowY = (int)this.Position.Y;
                elvezoOptions.Instance.MainOption.WindowW = (int)this.Width;
                elvezoOptions.Instance.MainOption.WindowH = (int)this.Height;
            }
            catch (Exception ex)
            {
                Utils.LogWrite("Error saving window position: " + ex.Message);
            }
            Utils.LogWrite("OnClosing: 07");
            
            // macOS specific: ensure complete cleanup before window closes
            // This helps with "Not Responding" issues on macOS
            Utils.LogWrite("OnClosing: macOS specific cleanup");
            // Small delay to allow pending operations to complete
            try
            {
                // Anything thrown while waiting is swallowed, so the final log line is always
                // written.
                await System.Threading.Tasks.Task.Delay(50);
            }
            catch { }
            Utils.LogWrite("OnClosing: END<<<<<<<");
        }
 
        /// <summary>
        /// Safe to call from any thread. Off the UI thread, Close is posted at Send priority and
        /// the call returns before the window closes.
        /// </summary>
        public void WindowClose()
        {
            try
            {
                Utils.LogWrite("MainWindow.WindowClose: Closing window");
                
                // Ensure we're on UI thread
                if (Dispatcher.UIThread.CheckAccess())
                {
                    Utils.LogWrite("MainWindow.WindowClose: On UI thread, calling Close() directly");
                    this.Close();
                }
                else
                {
                    Utils.LogWrite("MainWindow.WindowClose: Not on UI thread, dispatching Close() to UI thread");
                    // The outer try has already returned by the time this runs, so errors inside
                    // the posted action need their own catch.
                    Dispatcher.UIThread.Post(() =>
                    {
                        try
                        {
                            Utils.LogWrite("MainWindow.WindowClose: In UI thread dispatch, calling Close()");
                            this.Close();
                        }
                        catch (Exception ex)
                        {
                            Utils.LogWrite("Error during dispatched Close(): " + ex.Message);
                        }
                    }, DispatcherPriority.Send);  // Higher priority for immediate execution
                }
            }
            catch (Exception ex)
            {
                Utils.LogWrite("Error in WindowClose: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the pointer position relative to the element that raised the event; the cast
        /// throws when Source is not a Visual.
        /// </summary>
        public Point GetMousePosition(PointerEventArgs e)
        {
            var position = e.GetPosition((Visual)e.Source);
            return position;
        }

        private void BackupDatabase(string dbName)
        {
            Utils.LogWrite("Backing up database: " + dbName);
        }

        private void StopSessionTimers(bool isClosing)
        {
            Utils.LogWrite("Session timers stopped.");
        }
    }
}
