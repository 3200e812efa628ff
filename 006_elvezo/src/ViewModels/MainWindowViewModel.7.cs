using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Threading;
using elvezo.Database;
using elvezo.Helper;
using elvezo.License;
using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.Models;
using elvezo.Models.Options;
using elvezo.Services;
using elvezo.Tcp;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Tools;
using elvezo.Views;
using ReactiveUI;
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Timer = System.Timers.Timer;

namespace elvezo.ViewModels
{
    public partial class MainWindowViewModel : ReactiveObject
    {
        /// <summary>
        /// Returns -1 when no path is set, 1 when an app bundle directory is found, and 0 when a
        /// path is set but no bundle exists. appName is assigned before any return, so the out
        /// value is always set.
        /// </summary>
        private static int CheckWaveEditor(string waveEditor, out string appName)
        {
            // Log the actual path being accessed and validation results
            Utils.DeepLogWrite($"CheckWaveEditor - Input path: {waveEditor}");
            appName = Path.GetFileNameWithoutExtension(waveEditor);
            Utils.DeepLogWrite($"Initial appName: {appName}");

            // Early exit for empty or "(not set)" paths
            if (string.IsNullOrEmpty(waveEditor) || waveEditor == "(not set)")
            {
                Utils.DeepLogWrite("Wave editor path is empty or not set");
                return -1;
            }

            // Append .app if not already present
            if (!waveEditor.EndsWith(".app"))
            {
                // For example, "Editor" becomes "Editor.app" and "/Apps/Editor" becomes
                // "/Apps/Editor.app". An app bundle is a directory, so Directory.Exists is used
                // rather than File.Exists.
                waveEditor += ".app";
                Utils.DeepLogWrite($"Added .app extension: {waveEditor}");
            }

            // Check full path first
            if (Directory.Exists(waveEditor))
            {
                // GetFileNameWithoutExtension strips the added ".app", so "Editor.app" gives
                // "Editor". For "Tool.x", the initial appName is "Tool"; after ".app" is appended
                // it becomes "Tool.x".
                appName = Path.GetFileNameWithoutExtension(waveEditor);
                Utils.DeepLogWrite($"Found app bundle at: {waveEditor}");
                return 1;
            }

            Utils.DeepLogWrite($"App bundle not found at: {waveEditor}");

            // Check Applications folder if the original path wasn't absolute
            if (!Path.IsPathRooted(waveEditor))
            {
                // A relative name such as "Editor.app" is looked up as "/Applications/Editor.app".
                // Rooted paths are checked only where they point.
                var applicationsPath = $"/Applications/{waveEditor}";
                Utils.DeepLogWrite($"Checking Applications folder: {applicationsPath}");
                
                if (Directory.Exists(applicationsPath))
                {
                    appName = Path.GetFileNameWithoutExtension(waveEditor);
                    Utils.DeepLogWrite($"Found app in Applications folder: {applicationsPath}");
                    return 1;
                }

                Utils.DeepLogWrite($"App not found in Applications folder: {applicationsPath}");
            }

            Utils.DeepLogWrite("Wave editor not found in any location");
            return 0;
        }

        /// <summary>
        /// editorNumber "1" selects the primary editor. Any other value selects the secondary
        /// editor.
        /// </summary>
        async void OpenInWaveEditorAsync(string editorNumber)
        {
            try
            {
                // The Free edition returns before playback is paused.
                if (Instance.Version == VersionControl.Free)
                {
                    Instance.IsFreeEditionMessage("'Open in External Wave Editor'");
                    return;
                }

                soundPlayer.Pause();

                var targetAppsOption = elvezoOptions.Instance.TargetAppsOption;
                if (targetAppsOption == null)
                {
                    Utils.DeepLogWrite("TargetAppsOption is not initialized");
                    return;
                }

                // Get the appropriate editor path based on editorNumber
                var waveEditorPath = editorNumber == "1" ? 
                    targetAppsOption.PrimaryWaveEditorPath : 
                    targetAppsOption.SecondaryWaveEditorPath;

                // Check if the editor path is valid
                Utils.DeepLogWrite($"Checking wave editor: {waveEditorPath}");
                var checkResult = CheckWaveEditor(waveEditorPath, out string appName);

                // If Editor 1 isn't available, try Editor 2 as backup
                if (checkResult != 1 && editorNumber == "1")
                {
                    Utils.DeepLogWrite("Primary editor not found, trying secondary editor");
                    if (CheckWaveEditor(targetAppsOption.SecondaryWaveEditorPath, out string secondaryAppName) == 1)
                    {
                        waveEditorPath = targetAppsOption.SecondaryWaveEditorPath;
                        checkResult = 1;
                        appName = secondaryAppName;
                    }
                }

                if (checkResult == -1)
                {
                    // The message wording follows the requested editorNumber, not the path that
                    // was checked last.
                    var editorName = editorNumber == "2" ? "Wave Editor2 is not set:" : "Wave Editor is not set:";
                    Utils.ShowInfoMessage(LogEventType.Warning, $"{editorName}", "Select one on Options/Target Apps/ page.", 3000);
                    return;
                }
                else if (checkResult == 0)
                {
                    Utils.ShowInfoMessage(LogEventType.Alert, $"'{appName}' is Missing.", "Update the WaveEditor on the Options/Target Apps/ page.", 3000);
                    return;
                }

                // Process files
                foreach (var sound in SelectedSounds)
                {
                    // Remote sounds are skipped one by one. Local sounds in the same selection are
                    // still sent.
                    if (sound.sFolder.StartsWith("http"))
                    {
                        Utils.SetMark("Can NOT send HTTP files.", true);
                        continue;
                    }
                    
                    var filePath = sound.sFullPath;
                    Utils.DeepLogWrite($"Processing file: {filePath}");
                    
                    // Launch the application with proper async handling
                    await LaunchMacEditorAsync(waveEditorPath, filePath);
                }
            }
            catch (Exception ex)
            {
                Utils.DeepLogWrite($"Error opening wave editor: {ex.Message}");
                Utils.ShowInfoMessage(LogEventType.Alert, "Could not open the Wave Editor.", ex.Message, 3000);
            }
        }

        /// <summary>
        /// Uses the macOS "open -a" command. ArgumentList passes each path as its own argument, so
        /// paths containing spaces need no quoting. Awaiting the exit keeps the Process alive until
        /// "open" returns, and only then does the using statement dispose it.
        /// </summary>
        async Task LaunchMacEditorAsync(string editPath, string filePath)
        {
            using var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "open",
                    ArgumentList = { "-a", editPath, filePath },
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                }
            };

            process.Start();
            var errorOutput = await process.StandardError.ReadToEndAsync();
            await process.WaitForExitAsync();
            if (process.ExitCode != 0)
                throw new InvalidOperationException($"open exited with code {process.ExitCode}: {errorOutput}");
        }


        private void OnMainWindow_Closed(EventArgs e)
        {

        }

        /// <summary>
        /// The window closes in two passes. The first pass cancels the close, sets _IsShuttingDown
        /// and starts the shutdown sequence; that sequence ends by calling WindowClose, which
        /// raises Closing again, and this time the flag lets the close through. The player is
        /// stopped and BASS is killed on both passes.
        /// </summary>
        private void OnMainWindow_Closing(CancelEventArgs e)
        {
            Utils.LogWrite($"OnMainWindow_Closing: START>>>>>>>>>>>");

            soundPlayer.Stop();
            soundPlayer.KillBASS();

            // If we're already shutting down, allow the close immediately
            if (_IsShuttingDown)
            {
                Utils.LogWrite("OnMainWindow_Closing: Already shutting down, allowing close to proceed");
                e.Cancel = false;
                return;
            }

            // Cancel the initial close attempt to handle shutdown properly
            e.Cancel = true;

            // Set shutdown flag
            _IsShuttingDown = true;

            // Show progress dialog (non-cancellable during shutdown)
            Dispatcher.UIThread.Post(() =>
            {
                ShowProgressDialogWithoutCancel("Shutting Down...", "Preparing to close 'elvezo'", "Initializing shutdown...", true, true);

                // Posted after the dialog is shown. The 100 ms delay gives the dialog a chance to
                // render before shutdown work starts on the thread pool.
                Task.Run(async () =>
                {
                    try
                    {
                        // Small delay to ensure UI is shown
                        await Task.Delay(100);
                        await PerformShutdownAsync();
                    }
                    catch (Exception ex)
                    {
                        Utils.LogWrite($"Shutdown error: {ex.Message}");
                        // Resetting the flag after a failure means the next close attempt runs the
                        // whole sequence again instead of closing at once.
                        _IsShuttingDown = false;
                        // Hide progress dialog if there's an error
                        Dispatcher.UIThread.Post(() =>
                        {
                            HideProgressDialog();
                        });
                    }
                });
            });
        }
        /// <summary>
        /// Runs on a thread-pool thread, so every UI-bound property such as ProgressDialogSubTitle
        /// is set through Dispatcher.UIThread.InvokeAsync. Exceptions are caught inside this method
        /// and never reach the caller's catch, so _IsShuttingDown is cleared here after a failure
        /// and the next close attempt runs the whole sequence again.
        /// </summary>
        async Task PerformShutdownAsync()
        {
            try
            {
                // Close database FIRST - before anything else
                await Dispatcher.UIThread.InvokeAsync(() => ProgressDialogSubTitle = "Closing Database...");
                // The database is closed before the backup step further down, so the backup runs
                // with no open connection to the file.
                CloseDatabase();

                // Give database time to release file handles before other cleanup
                await Task.Delay(500);

                await Dispatcher.UIThread.InvokeAsync(() => ProgressDialogSubTitle = "Stopping session timers...");
                StopSessionTimers(isClosing: true);
                StopBackupTimer();
                
                Utils.LogWrite("OnMainWindow_Closing: 01");

                // Allow time for timers to stop
                await Task.Delay(220);

                // Cleanup VST plugins
                if (Instance.Version >= VersionControl.Pro)
                {
                    await Dispatcher.UIThread.InvokeAsync(() => ProgressDialogSubTitle = "Cleaning up VST plugins...");
                    await Dispatcher.UIThread.InvokeAsync(() => ProcessViewModel.Instance.VSTCleanup());
                    Utils.LogWrite("OnMainWindow_Closing: 02");

                    await Task.Delay(150);
                }

                await Dispatcher.UIThread.InvokeAsync(() => ProgressDialogSubTitle = "Cleaning up temp performance files...");
                // Clean up temp performance files created during session
                try
                {
                    var tempPerformanceDir = Path.Combine(Path.GetTempPath(), "ElveZo", "Performances");
                    // A missing folder is a no-op. A file that cannot be deleted is logged and
                    // skipped, so the other files are still removed.
                    if (Directory.Exists(tempPerformanceDir))
                    {
                        var perfFiles = Directory.GetFiles(tempPerformanceDir, "PERF-*");
                        if (perfFiles.Length > 0)
                        {
                            Utils.DeepLogWrite($"Cleaning up {perfFiles.Length} temp PERF files from: {tempPerformanceDir}");
                            foreach (var file in perfFiles)
                            {
                                try
                                {
                                    File.Delete(file);
                                    Utils.DeepLogWrite($"Deleted temp performance file: {Path.GetFileName(file)}");
                                }
                                catch (Exception fileEx)
                                {
                                    Utils.DeepLogWrite($"Could not delete temp performance file {Path.GetFileName(file)}: {fileEx.Message}");
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Utils.DeepLogWrite($"Error during temp performance file cleanup: {ex.Message}");
                }

                await Task.Delay(100);


                // Runs only when weekly backups are enabled. A backup failure is logged and does
                // not stop shutdown.
                if (elvezoOptions.Instance.ManageDatabaseOption.IsWeeklyDatabaseBackups)
                {
                    await Dispatcher.UIThread.InvokeAsync(() => ProgressDialogSubTitle = "Backing up Database...");

                    try
                    {
                        BackupDatabase(elvezoOptions.Instance.MainOption.LastDBItem.FullPath);
                    }
                    catch (Exception ex)
                    {
                        Utils.LogWrite($"Error during database backup: {ex.Message}");
                    }
                    
                    Utils.LogWrite("OnMainWindow_Closing: 03");
                    await Task.Delay(RESOLVE_INITIAL_DELAY_MS);
                }

                // Cleanup tag list
                if (Instance.Version != VersionControl.Free)
                {
                    await Dispatcher.UIThread.InvokeAsync(() => ProgressDialogSubTitle = "Cleaning up TagList...");
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        try
                        {
                            TaglistViewModel.Instance?.DoWhenAppIsClosed();
                        }
                        catch (Exception ex)
                        {
                            Utils.LogWrite($"Error in TagList cleanup: {ex.Message}");
                        }
                    });

                    Utils.LogWrite("OnMainWindow_Closing: 04");

                    await Task.Delay(150);

                    // Disconnect ElveZo Connect if connected
                    if (InfoStripViewModel.Instance.IsElvezoConnect)
                    {
                        await Dispatcher.UIThread.InvokeAsync(() => ProgressDialogSubTitle = "Disconnecting elvezo Connect...");
                        InfoStripViewModel.Instance.IsElvezoConnect = false;
                    }

                    Utils.LogWrite("OnMainWindow_Closing: 05");

                    await Task.Delay(RESOLVE_INITIAL_DELAY_MS);
                }

                // Disconnect from License Server if connected
                try
                {
                    await Dispatcher.UIThread.InvokeAsync(() => ProgressDialogSubTitle = "Disconnecting License Server...");

                    // Tell the LS client that the app is quitting so it doesn't auto-reconnect
                    if (LicenseWindowViewModel.Instance != null)
                        LicenseWindowViewModel.Instance.IsAppQuitting = true;

                    // Disconnect is called only when the client is connected, but the client is
                    // disposed in either case. A failure here is logged and the sequence
                    // continues.
                    if (LicenseWindowViewModel.Instance?.GetLSClient() != null)
                    {
                        var lsClient = LicenseWindowViewModel.Instance.GetLSClient();
                        if (lsClient.Connected)
                        {
                            lsClient.Disconnect(true);
                        }
                        lsClient.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    Utils.DeepLogWrite($"Error disconnecting LS client: {ex.Message}");
                }

                // Disconnect from MS if connected
                if (InfoStripViewModel.Instance.IsMS)
                {
                    await Dispatcher.UIThread.InvokeAsync(() => ProgressDialogSubTitle = "Disconnecting from MS...");
                    InfoStripViewModel.Instance.IsMS = false;
                }

                Utils.LogWrite("OnMainWindow_Closing: 06");

                await Task.Delay(400);

                // Release all BASS resources before license deactivation
                await Dispatcher.UIThread.InvokeAsync(() => ProgressDialogSubTitle = "Releasing audio resources...");
                try
                {
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                       // Free all BASS resources using the SoundPlayer's FreeBASS method
                            if (soundPlayer != null)
                            {
                                soundPlayer.FreeBASS();
                            }
                    });
                }
                catch (Exception ex)
                {
                    Utils.LogWrite($"Error during BASS cleanup: {ex.Message}");
                }

                Utils.LogWrite("OnMainWindow_Closing: 07");

                await Task.Delay(150); // Give BASS time to fully release resources
                               
                // Deactivate license if active - after all BASS resources are freed
                if (LicenseWindowViewModel.Instance != null && LicenseWindowViewModel.Instance.ActivatedLicense != null)
                {
                    await Dispatcher.UIThread.InvokeAsync(() => ProgressDialogSubTitle = "Deactivating license...");
                    var license = LicenseWindowViewModel.Instance.ActivatedLicense.GetLicense();
                    if (license is CloudLicense cloudLicense)
                        cloudLicense.DeactivateLicense();
                    else if (license is ChildCloudLicense childCloudLicense)
                        childCloudLicense.DeactivateLicense();
                }

                await Task.Delay(RESOLVE_INITIAL_DELAY_MS);

                Utils.LogWrite("OnMainWindow_Closing: 08a");

                // Clean up temporary files (after license deactivation)
                await Dispatcher.UIThread.InvokeAsync(() => ProgressDialogSubTitle = "Cleaning up temporary files...");
                // Runs after license deactivation. This step and the final GC/close steps are
                // where the process-wide temp cleanup happens.
                Utils.CleanupCPMTempPath();

                Utils.LogWrite("OnMainWindow_Closing: 08b");

                await Task.Delay(150);

                Utils.LogWrite("Performing macOS specific cleanup...");
                try
                {
                    ShutdownMacOS();
                }
                catch (Exception ex)
                {
                    Utils.LogWrite($"Error during macOS cleanup: {ex.Message}");
                    // Continue shutdown despite errors
                }

                // Short final delay
                await Dispatcher.UIThread.InvokeAsync(() => ProgressDialogSubTitle = "Finalizing shutdown...");

                Utils.LogWrite($"OnMainWindow_Closing: END<<<<<<<<<<<");
                // Final delay to ensure UI updates are visible
                await Task.Delay(RESOLVE_INITIAL_DELAY_MS);
                await Dispatcher.UIThread.InvokeAsync(() => ProgressDialogSubTitle = "Done....Bye Bye!   8)");
                await Task.Delay(500);

                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // Fade out the window before closing
                    if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop && desktop.MainWindow != null)
                    {
                        // Partial fade only. The window still closes through WindowClose further
                        // down.
                        desktop.MainWindow.Opacity = 0.6; // Fade out slightly before closing
                    }
                });


                // Hide progress dialog
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    HideProgressDialog();
                });

                await Task.Delay(50);
                // Not awaited: the sequence returns while this task calls WindowClose. Because
                // _IsShuttingDown is already true, the Closing handler lets that second close
                // proceed instead of restarting shutdown.
                _ = Task.Run(async () =>
                {
                    await Task.Delay(50); // Brief delay

                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        Utils.LogWrite("macOS: Final shutdown sequence");

                        // Force GC for cleanup
                        GC.Collect();
                        GC.WaitForPendingFinalizers();

                        // Ensure shutdown flag is set
                        _IsShuttingDown = true;

                        // Final attempt to close window and free resources
                        try
                        {
                            // For macOS: One final attempt to close the window
                            Utils.LogWrite("macOS: Final window close attempt");

                            // For macOS: One final attempt to close the window with additional safety
                            if (WindowClose != null)
                            {
                                if (Dispatcher.UIThread.CheckAccess())
                                {
                                    WindowClose();
                                }
                                else
                                {
                                    Dispatcher.UIThread.Post(WindowClose, DispatcherPriority.Send);
                                    Thread.Sleep(100);
                                }
                            }

                            // Free BASS resources as final step before macOS's normal exit
                            if (soundPlayer != null)
                            {
                                Utils.LogWrite("macOS: Final audio cleanup");
                                // BASS may already have been freed earlier in the sequence, so
                                // failures from these repeat calls are ignored.
                                try { soundPlayer.FreeBASS(); } catch { }
                            }

                            try { Un4seen.Bass.Bass.BASS_Free(); } catch { }

                            // Allow macOS to complete its normal application termination
                            Utils.LogWrite("macOS: Proceeding with standard shutdown");

                            // Do NOT call Environment.Exit(0) here - let macOS handle termination naturally
                        }
                        catch (Exception ex)
                        {
                            Utils.LogWrite($"Error during final macOS shutdown steps: {ex.Message}");
                            // Don't call Environment.Exit(0) here - let the OS/framework handle process termination
                        }
                    });
                });
            }
            catch (Exception ex)
                
            {
                Utils.LogWrite($"Error during shutdown: {ex.Message}");
                _IsShuttingDown = false;

                // Hide dialog on error
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    HideProgressDialog();
                });
            }
        }

        // macOS-specific shutdown logic
        void ShutdownMacOS()
        {
            Utils.LogWrite("Starting macOS-specific shutdown procedure...");
            try
            {
                // Stop and dispose FileSystemWatcher
                Utils.LogWrite("Killing file watchers");
                if (_fwatcher != null)
                {
                    // Events are turned off before Dispose, so no watcher callbacks fire while the
                    // rest of shutdown runs.
                    _fwatcher.EnableRaisingEvents = false;
                    _fwatcher.Dispose();
                    _fwatcher = null;
                }

                // Stop and dispose all timers
                Utils.LogWrite("Killing all timers");
                if (_sessionTimer != null)
                {
                    _sessionTimer.Stop();
                    _sessionTimer.Enabled = false;
                    _sessionTimer.Dispose();
                    _sessionTimer = null;
                }

                //Perform any other cleanup needed on macOS
                Utils.LogWrite("Performing macOS-specific UI cleanup");
                try
                {
                    if (Dispatcher.UIThread != null)
                    {
                        // The wait is bounded at 100 ms. If the UI thread is busy, shutdown
                        // continues without waiting for this work to finish.
                        Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            try
                            {
                                Utils.LogWrite("Clearing macOS-specific UI handlers");
                            }
                            catch { }
                        }).Wait(TimeSpan.FromMilliseconds(100)); // Very brief wait
                    }
                }
                catch (Exception ex2)
                {
                    // Ignore UI cleanup errors - very common on macOS during shutdown
                    Utils.LogWrite($"macOS UI cleanup error (continuing): {ex2.Message}");
                }

                // Perform multiple rounds of garbage collection specific to macOS
                Utils.LogWrite("Triple GC pass for macOS");
                // Three forced, blocking, compacting collections, with 50 ms sleeps between them,
                // add at least about 150 ms to shutdown.
                for (int i = 0; i < 3; i++)
                {
                    GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, true, true);
                    GC.WaitForPendingFinalizers();
                    Thread.Sleep(50);
                }

                // Set shutdown flag first to prevent re-entrancy
                _IsShuttingDown = true;

                Utils.LogWrite("macOS: Completed macOS-specific cleanup, returning to main shutdown sequence");
            }
            catch (Exception ex)
            {
                Utils.LogWrite($"Error during macOS shutdown: {ex.Message}");
                // Don't call Environment.Exit(0) here - let the OS/framework handle process termination
            }
        }

        // Helper method to close database connections
        void CloseDatabase()
        {
            try
            {
                // Get the database path BEFORE closing
                var dbPath = SelectedHotSwapDB?.FullPath;
                var isRemoteDB = SelectedHotSwapDB?.IsRemoteDB ?? false;

                // Access the database provider through the App class
                var dbProvider = ((App)App.Current).GetDBProvider();
                if (dbProvider != null)
                {
                    dbProvider.Close();
                }

                // For LiteSync databases on network paths, clean up lock files after connection close
                if (!string.IsNullOrEmpty(dbPath) && isRemoteDB)
                {
                    // Clean up LiteSync lock files (except Receipt files)
                    CleanupLiteSyncLockFiles(dbPath);
                }
            }
            catch (Exception ex)
            {
                Utils.LogWrite($"Error closing database: {ex.Message}");
            }
        }

        /// <summary>
        /// Blocks the calling thread for the delay, which during shutdown is a thread-pool thread.
        /// A file that cannot be deleted is logged, and the remaining suffixes are still tried.
        /// </summary>
        void CleanupLiteSyncLockFiles(string dbPath)
        {
            try
            {
                // Small delay to ensure all file operations are complete
                System.Threading.Thread.Sleep(RESOLVE_INITIAL_DELAY_MS);

                // DO NOT delete Receipt files - they are the official LiteSync record of changes
                string[] lockFilePatterns = new[]
                {
                    "-lock",       // LiteSync lock file
                    "-shm",        // macOS WAL shared memory file
                    "-wal"         // Write-ahead log
                };

                foreach (var pattern in lockFilePatterns)
                {
                    // The suffix is appended to the full database path, so "/data/lib.db" gives
                    // "/data/lib.db-lock", "/data/lib.db-shm" and "/data/lib.db-wal".
                    string lockFilePath = dbPath + pattern;
                
                    if (File.Exists(lockFilePath))
                    {
                        try
                        {
                            File.Delete(lockFilePath);
                            Utils.DeepLogWrite($"Cleaned up LiteSync file: {lockFilePath}");
                        }
                        catch (Exception ex)
                        {
                            // Lock files cannot be deleted while app is still claiming the locks
                            Utils.DeepLogWrite($"Could not delete {lockFilePath}: {ex.Message}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.DeepLogWrite($"CleanupLiteSyncLockFiles error: {ex.Message}");
            }
        }

        void OnMouseDownHandler(PointerPressedEventArgs e)
        {
            // Stores the last press position in a shared field for use elsewhere.
            Utils.LastMousePos = GetMousePosition.Invoke(e);
        }

        void OnMouseUpHandler(PointerReleasedEventArgs e)
        {
        }


        private void OnWindow_KeyDown(KeyEventArgs e)
        {
            // Does nothing while Utils.HasFocus is set, so key presses in that state are not
            // tracked.
            if (Utils.HasFocus) return;

            var focusManager = MainWindow.Instance.FocusManager;
            var focusedElement = focusManager.GetFocusedElement();

            // Focus is cleared only when the data grid holds it, so later key presses are not
            // consumed by the grid.
            if (focusedElement is BHDataGrid)
                focusManager.ClearFocus();

            // Holds the most recent key until KeyUp resets it to Key.None. Only one key is tracked
            // at a time.
            Utils.LastKeyDown = e.Key;
        }

        private void OnWindow_KeyUp(KeyEventArgs e)
        {
            Utils.LastKeyDown = Key.None;
        }
    }
}
