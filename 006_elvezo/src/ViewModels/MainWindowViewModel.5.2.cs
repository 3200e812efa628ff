using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Threading;
using elvezo.Database;
using elvezo.Model.Enum;
using elvezo.Helper;
using elvezo.License;
using elvezo.Services;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Tools;
using elvezo.Models;
using ReactiveUI;
using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Un4seen.Bass;

namespace elvezo.ViewModels
{
    public partial class MainWindowViewModel : ReactiveObject
    {
        public SoundPlayer soundPlayer = null;
        public VersionControl Version { get; set; }

        public string ProgressDialogSubTitle { get; set; }

        /// <summary>
        /// A delegate to invoke on the View (MainWindow) when the app closes.
        /// For example, to save UI states
        /// </summary>
        public Action WindowClose { get; set; }


        /// <summary>
        /// This delegate is invoked when a View requires the Mouse Cordinates
        /// </summary>
        /// <param name="p"></param>
        /// <returns></returns>
        public Func<PointerEventArgs, Point> GetMousePosition { get; set; }

        private bool _IsShuttingDown = false;
        private System.Timers.Timer _sessionTimer;
        private FileSystemWatcher _fwatcher;

        /// <summary>
        /// Fires when the main window is closing
        /// </summary>
        /// <param name="e"></param>
        private void OnMainWindow_Closing(CancelEventArgs e)
        {
            Utils.LogWrite("OnMainWindow_Closing: START>>>>>>>>>>>");
            // Handle cleanup that requires main thread synchronously
            soundPlayer.Stop();
            // Runs on every closing attempt, including the second pass after the flag is set, so
            // the player is stopped and BASS killed each time the window closes, before the guard
            // below is checked.
            soundPlayer.KillBASS();
            
            // Prevent multiple shutdown attempts
            if (_IsShuttingDown)
            {
                Utils.LogWrite("OnMainWindow_Closing: Already shutting down, allowing close to proceed");
                e.Cancel = false;
                return;
            }
            
            // Cancel the close to prevent immediate shutdown
            e.Cancel = true;
            // Set before any async work starts so that a second close request during the staged
            // shutdown does not queue another run.
            _IsShuttingDown = true;
            
            // Show busy overlay on main thread first
            Dispatcher.UIThread.Post(() =>
            {
                // Show busy overlay on main thread
                ShowProgressDialogWithoutCancel("Shutting Down...", "Preparing to close 'elvezo'", "Initializing shutdown...", true, true);
                
                // Delay shutdown process to ensure overlay appears properly on macOS
                Task.Run(async () =>
                {
                    // Errors thrown anywhere in PerformShutdownAsync that it does not catch itself
                    // land here, clear the flag and drop the overlay, so the next close request
                    // starts the whole sequence again.
                    try
                    {
                        // Short delay to ensure UI is ready for overlay on macOS
                        await Task.Delay(100);
                        
                        // Perform shutdown in background thread
                        await PerformShutdownAsync();
                    }
                    catch (Exception ex)
                    {
                        Utils.LogWrite($"Shutdown error: {ex.Message}");
                        // With the flag cleared, the window stays open and a later close is
                        // cancelled and retried from the start, not passed straight through.
                        _IsShuttingDown = false; // Reset flag on error
                        
                        // Hide overlay on main thread
                        Dispatcher.UIThread.Post(() =>
                        {
                            HideProgressDialog();
                        });
                    }
                });
            });
        }

        /// <summary>
        /// Performs the actual shutdown process in background thread
        /// </summary>
        private async Task PerformShutdownAsync()
        {
            // Each step sets the overlay subtitle on the UI thread and then does its work. The
            // fixed delays after each step give the overlay time to redraw and let the step
            // settle. Altogether they add at least about 2.4 seconds to every close.
            try
            {
                // Update overlay message on main thread
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // ProgressDialogSubTitle is a plain auto-property, so this assignment raises
                    // no change notification by itself. It is still set on the UI thread, because
                    // that is where a binding would read it.
                    ProgressDialogSubTitle= "Closing Database...";
                });
                
                // Close Database first (critical data)
                CloseDatabase();
                // The database is closed first, before anything else is torn down. CloseDatabase
                // logs and swallows its own errors, so a failed close does not stop the rest of
                // the sequence.
                await Task.Delay(500); // Allow database to fully close
                
                // Update overlay message on main thread
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    ProgressDialogSubTitle= "Stopping session timers...";
                });
                
                // Stop session timers
                StopSessionTimers(true);
                Utils.LogWrite("OnMainWindow_Closing: 01");
                // StopSessionTimers runs here on a background thread, not through the dispatcher.
                await Task.Delay(220);
                
                // Close VST
                if (Instance.Version >= VersionControl.Full)
                {
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        ProgressDialogSubTitle= "Cleaning up VST plugins...";
                    });
                    
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        // Plugin cleanup is marshalled to the UI thread. Only versions at or above
                        // Full take this step.
                        ProcessViewModel.Instance.VSTCleanup();
                    });
                    Utils.LogWrite("OnMainWindow_Closing: 02");
                    await Task.Delay(150);
                }
                
                // Clean up temp performance files
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    ProgressDialogSubTitle= "Cleaning up temp performance files...";
                });
                
                // Cleanup of temp files is best effort. A failure on one file is logged and the
                // loop moves to the next, and a failure to list the folder only skips this step.
                try
                {
                    // Clean up any remaining temp PERF files
                    string tempPath = System.IO.Path.GetTempPath();
                    string tempPerformanceDir = System.IO.Path.Combine(tempPath, "ElveZo", "Performances");
                    
                    if (System.IO.Directory.Exists(tempPerformanceDir))
                    {
                        // Only files whose names start with "PERF-" in
                        // <temp>/ElveZo/Performances are removed. The folder itself and any
                        // other files are left in place.
                        string[] tempFiles = System.IO.Directory.GetFiles(tempPerformanceDir, "PERF-*");
                        if (tempFiles.Length > 0)
                        {
                            Utils.DeepLogWrite($"Cleaning up {tempFiles.Length} temp PERF files from: {tempPerformanceDir}");
                            
                            foreach (string tempFile in tempFiles)
                            {
                                try
                                {
                                    System.IO.File.Delete(tempFile);
                                    Utils.DeepLogWrite($"Deleted temp performance file: {System.IO.Path.GetFileName(tempFile)}");
                                }
                                catch (Exception ex)
                                {
                                    Utils.DeepLogWrite($"Could not delete temp performance file {System.IO.Path.GetFileName(tempFile)}: {ex.Message}");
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
                
                // Backup Database if needed
                if (elvezoOptions.Instance.ManageDatabaseOption.IsWeeklyDatabaseBackups)
                {
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        ProgressDialogSubTitle= "Backing up Database...";
                    });
                    
                    try
                    {
                        // The backup runs after the database was closed above, and it backs up the
                        // last opened database path. Any exception is logged so that a failed
                        // backup never blocks shutdown.
                        BackupDatabase(elvezoOptions.Instance.MainOption.LastDBItem.FullPath, false);
                    }
                    catch (Exception ex)
                    {
                        Utils.LogWrite($"Error during database backup: {ex.Message}");
                    }
                    Utils.LogWrite("OnMainWindow_Closing: 03");
                    await Task.Delay(200);
                }
                
                // Write to TagList is needed
                if (Instance.Version != VersionControl.Free)
                {
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        ProgressDialogSubTitle= "Cleaning up TagList...";
                    });
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        try
                        {
                            // The null-conditional call means a tag list view model that was never
                            // created is skipped silently. Errors are caught inside the dispatcher
                            // lambda, so they never reach the outer catch.
                            TaglistViewModel.Instance?.DoWhenAppIsClosed();
                        }
                        catch (Exception ex)
                        {
                            Utils.LogWrite($"Error in TagList cleanup: {ex.Message}");
                        }
                    });
                    Utils.LogWrite("OnMainWindow_Closing: 04");
                    await Task.Delay(150);
                    
                    // The Connect flag is only cleared in non-Free versions, because this check
                    // sits inside the branch above. The MS flag below is cleared for every
                    // version.
                    if (InfoStripViewModel.Instance.IsElvezoConnect)
                    {
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            ProgressDialogSubTitle= "Disconnecting elvezo Connect...";
                        });
                        // These setters run on the background thread. Whatever disconnect work
                        // they trigger happens off the UI thread.
                        InfoStripViewModel.Instance.IsElvezoConnect = false;
                    }
                    Utils.LogWrite("OnMainWindow_Closing: 05");
                    await Task.Delay(200);
                }
                
                // Disconnect and clean up resources
                if (InfoStripViewModel.Instance.IsMS)
                {
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        ProgressDialogSubTitle= "Disconnecting from MS...";
                    });
                    InfoStripViewModel.Instance.IsMS = false;
                }
                Utils.LogWrite("OnMainWindow_Closing: 06");
                // The 400 ms delay here is the longest pause between steps, left for MIDI teardown
                // after the MS disconnect.
                await Task.Delay(400); // Ensure MIDI cleanup completes
                
                // BASS audio system cleanup - simplified
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    ProgressDialogSubTitle= "Releasing audio resources...";
                });
                
                try
                {
                    // Simplified BASS cleanup to prevent main thread hangs
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        if (soundPlayer != null)
                        {
                            // BASS is freed here, and again in the final sequence below, after it
                            // was already killed in OnMainWindow_Closing. Later calls see an
                            // engine that is already released, and the final calls sit in empty
                            // catches.
                            soundPlayer.FreeBASS();
                        }
                    });
                }
                catch (Exception ex)
                {
                    Utils.LogWrite($"Error during BASS cleanup: {ex.Message}");
                }
                Utils.LogWrite("OnMainWindow_Closing: 07");
                await Task.Delay(150);
                
                // Deactivate license if needed
                if (LicenseWindowViewModel.Instance != null && LicenseWindowViewModel.Instance.ActivatedLicense != null)
                {
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        ProgressDialogSubTitle= "Deactivating license...";
                    });
                    // Only cloud and child-cloud licences are deactivated on close. Other licence
                    // types are left as they are.
                    License.License _license = LicenseWindowViewModel.Instance.ActivatedLicense.GetLicense();
                    if (_license is CloudLicense)
                    {
                        ((CloudLicense)_license).DeactivateLicense();
                    }
                    else if (_license is ChildCloudLicense)
                    {
                        ((ChildCloudLicense)_license).DeactivateLicense();
                    }
                }
                await Task.Delay(200);
                Utils.LogWrite("OnMainWindow_Closing: 08a");
                
                // Clean up temporary files
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    ProgressDialogSubTitle= "Cleaning up temporary files...";
                });
                
                Utils.CleanupCPMTempPath();
                Utils.LogWrite("OnMainWindow_Closing: 08b");
                await Task.Delay(150);

                // Platform-specific cleanup and final shutdown
                    Utils.LogWrite("Performing macOS specific cleanup...");
                    
                    // Use macOS-specific cleanup method
                    try
                    {
                        // ShutdownMacOS is called on every platform, despite its name. It swallows
                        // its own errors, so this catch is rarely reached.
                        ShutdownMacOS();
                    }
                    catch (Exception ex)
                    {
                        Utils.LogWrite($"Error during macOS cleanup: {ex.Message}");
                    }
                    
                    // Perform final shutdown steps that need to run on the main thread
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        ProgressDialogSubTitle= "Finalizing shutdown...";
                    });

                Utils.LogWrite("OnMainWindow_Closing: END<<<<<<<<<<<");
                await Task.Delay(200); // Final cleanup completion time
                
                // All platforms: Transition to final message and proceed with shutdown
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    ProgressDialogSubTitle= "Done....Bye Bye!   8)";
                });
                
                // Show completion message briefly
                await Task.Delay(500);
                
                // Update UI on main thread - transition to application closing state
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // Update overlay content while keeping it visible during app close
                    var desktop = Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
                    // Fading the window to 0.6 opacity instead of hiding it keeps something
                    // visible until WindowClose actually closes it.
                    if (desktop?.MainWindow != null)
                    {
                        // Keep overlay visible - don't hide before actual app close
                        // The overlay will be replaced when the app actually closes
                        desktop.MainWindow.Opacity = 0.6;
                    }
                });
                
                // Hide local busy overlay but keep main window overlay for visual continuity
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // The overlay is hidden before the window closes, so the faded window is the
                    // last thing shown.
                    HideProgressDialog();
                });
                
                // Give user brief moment to see "Done....Bye Bye!    8)" before shutdown
                await Task.Delay(50);
                
                // Execute main thread shutdown (macOS cleanup already done in background)
                Task.Run(async () =>
                {
                    // This task is fire-and-forget. PerformShutdownAsync returns before the window
                    // is closed, so its outer catch never sees errors from this part, and they are
                    // only logged by the inner catch.
                    await Task.Delay(50);
                    
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        Utils.LogWrite("macOS: Final shutdown sequence");
                        
                        // === macOS FINAL CLEANUP SEQUENCE ===
                        // All critical macOS URL handler cleanup completed in background
                        
                        GC.Collect();
                        // This already runs on the UI thread, so WaitForPendingFinalizers blocks
                        // the UI until every pending finalizer has finished.
                        GC.WaitForPendingFinalizers();
                        
                        // Final streamlined shutdown for macOS
                        _IsShuttingDown = true;
                        
                        // Attempt window close with macOS-specific thread handling - simplified for MIDI safety
                        try
                        {
                            Utils.LogWrite("macOS: Final window close attempt");
                            // Invoking WindowClose leads to the Closing event again. There
                            // _IsShuttingDown is true, so that pass stops the player and lets the
                            // close proceed.
                            if (WindowClose != null)
                            {
                                // Use main thread for macOS URL handler cleanup - thread verification caused hanging issues
                                if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
                                {
                                    // Inside InvokeAsync, CheckAccess is true, so this direct call
                                    // is the path that normally runs. The Post branch only applies
                                    // if this code is ever moved off the dispatcher.
                                    WindowClose.Invoke();
                                }
                                else
                                {
                                    // Force main thread execution for macOS URL handler cleanup
                                    Avalonia.Threading.Dispatcher.UIThread.Post(WindowClose, Avalonia.Threading.DispatcherPriority.Send);
                                    // Give macOS time to process the cleanup
                                    System.Threading.Thread.Sleep(100);
                                }
                            }
                            
                            // Immediate BASS cleanup
                            if (soundPlayer != null)
                            {
                                Utils.LogWrite("macOS: Final audio cleanup");
                                try
                                {
                                    soundPlayer.FreeBASS();
                                }
                                catch { }
                            }
                            
                            // Final BASS shutdown
                            try
                            {
                                // A direct call into the library as a last resort after FreeBASS.
                                // Its exceptions are ignored because the app is exiting anyway.
                                Bass.BASS_Free();
                            }
                            catch { }
                            
                            Utils.LogWrite("macOS: Proceeding with standard shutdown");
                        }
                        catch (Exception ex)
                        {
                            Utils.LogWrite($"Error during final macOS shutdown steps: {ex.Message}");
                        }
                    });
                });
            }
            catch (Exception ex)
            {
                Utils.LogWrite($"Error during shutdown: {ex.Message}");
                _IsShuttingDown = false; // Reset flag on error

                // Update overlay message on main thread - keep visible during error
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // On a failed step the overlay is hidden and _IsShuttingDown is cleared, so
                    // the next close request starts the whole sequence again.
                    HideProgressDialog();
                });
            }
        }
        
        /// <summary>
        /// Performs macOS-specific shutdown procedure for better process control and cleanup.
        /// </summary>
        private void ShutdownMacOS()
        {
            Utils.LogWrite("Starting macOS-specific shutdown procedure...");
            
            try
            {
                // 1. Process Supervisor Cleanup (like Windows: taskkill /F /T)
                
                // Kill file watchers
                Utils.LogWrite("Killing file watchers");
                // Events are turned off before Dispose, so no watcher callback fires during
                // teardown. Nulling the field makes a repeat call do nothing.
                if (_fwatcher != null)
                {
                    _fwatcher.EnableRaisingEvents = false;
                    _fwatcher.Dispose();
                    _fwatcher = null;
                }
                
                // Kill session timers
                Utils.LogWrite("Killing all timers");
                // The timer is stopped and disposed here even if StopSessionTimers already ran.
                // The null check makes this safe to run a second time.
                if (_sessionTimer != null)
                {
                    _sessionTimer.Stop();
                    _sessionTimer.Enabled = false;
                    _sessionTimer.Dispose();
                    _sessionTimer = null;
                }
                
                // 2. macOS-specific UI cleanup with non-blocking approach
                Utils.LogWrite("Performing macOS-specific UI cleanup");
                try
                {
                    if (Dispatcher.UIThread != null)
                    {
                        // This is called from the background thread, so the wait does not deadlock
                        // with the UI thread. If the UI thread is busy, the wait gives up after
                        // 100 ms and shutdown carries on.
                        Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            try
                            {
                                // macOS-specific UI cleanup without blocking calls that could hang
                                Utils.LogWrite("Clearing macOS-specific UI handlers");
                            }
                            catch
                            {
                                // Silent handling - no blocking calls or exceptions thrown
                            }
                        }).Wait(TimeSpan.FromMilliseconds(100));  // Short timeout like Windows
                    }
                }
                catch (Exception ex)
                {
                    Utils.LogWrite($"macOS UI cleanup error (continuing): {ex.Message}");
                    // Continue without blocking - macOS cleanup is non-critical
                }
                
                // 4. Triple GC pass like Windows for thorough cleanup
                Utils.LogWrite("Triple GC pass for macOS");
                // Three forced, blocking and compacting collections with finalizer waits and 50 ms
                // pauses. They add at least 150 ms of background time to every close.
                for (int i = 0; i < 3; i++)
                {
                    GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, true, true);
                    GC.WaitForPendingFinalizers();
                    Thread.Sleep(50);
                }
                
                _IsShuttingDown = true;
                Utils.LogWrite("macOS: Completed macOS-specific cleanup, returning to main shutdown sequence");
            }
            catch (Exception ex)
            {
                Utils.LogWrite($"Error during macOS shutdown: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Closes and disposes the database connection
        /// </summary>
        private void CloseDatabase()
        {
            try
            {
                var dbProvider = ((elvezo.App)Avalonia.Application.Current).GetDBProvider();
                // The pattern check also filters out null, so a missing provider simply skips the
                // close.
                if (dbProvider is IDBProvider activeProvider)
                {
                    activeProvider.Close();
                }
            }
            catch (Exception ex)
            {
                Utils.LogWrite($"Error closing database: {ex.Message}");
            }
        }

        private void OnMouseDownHandler(PointerPressedEventArgs e)
        {
            // If GetMousePosition has not been assigned by the view, Invoke throws a
            // NullReferenceException here.
            Utils.LastMousePos = GetMousePosition.Invoke(e);
        }

        /// <summary>
        /// fires when mouse up event is fired in the main window
        /// </summary>
        /// <param name="e"></param>
        private void OnMouseUpHandler(PointerReleasedEventArgs e)
        {
        }

        /// <summary>
        /// Fires when any key is pressed in the main window
        /// There are Keyboard short-cuts to control the Player using
        /// the number key PAD in settings
        /// </summary>
        /// <param name="e"></param>
        private void OnWindow_KeyDown(Avalonia.Input.KeyEventArgs e)
        {
            // While Utils.HasFocus is set, key presses are ignored entirely: LastKeyDown is not
            // updated, and grid focus is not cleared.
            if (Utils.HasFocus)
            {
                return;
            }

            var focusManager = elvezo.Views.MainWindow.Instance.FocusManager;
            var currentFocusElement = focusManager.GetFocusedElement();
            // Focus is taken away from the data grid so the key also works as a shortcut for the
            // player, instead of being used by the grid.
            if (currentFocusElement is BHDataGrid dg)
            {
                focusManager.ClearFocus();
            }

            //Note: Sometimes key events fires multiple times even it is pressed just once
            Utils.LastKeyDown = e.Key;
        }

        private void OnWindow_KeyUp(Avalonia.Input.KeyEventArgs e)
        {
            // Any key release clears LastKeyDown, even if a different key is still held down.
            Utils.LastKeyDown = Avalonia.Input.Key.None;
        }

    }
}
