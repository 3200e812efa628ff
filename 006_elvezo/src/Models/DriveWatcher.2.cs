/*
 * Polls the system drive list on a thread-pool task and raises `DriveChanged` once for each drive
 * name that appeared or disappeared since the previous poll. `Start` launches the loop with a
 * fresh cancellation token, and `Stop` and `Dispose` cancel it. The snapshot in `_lastDrives`
 * persists across restarts, so changes are always measured against the last completed poll.
 * Handlers run on the background task, not on the caller's thread.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace elvezo.Models;

/// <summary>
/// Simple drive availability watcher using polling
/// </summary>
public class DriveWatcher : IDisposable
{
    public event EventHandler<DriveChangedEventArgs>? DriveChanged;
    private CancellationTokenSource? _cancellationTokenSource;
    private Task? _watchTask;
    private DriveInfo[] _lastDrives;
    
    public DriveWatcher()
    {
        // Taking the snapshot here means drives already present when the watcher is created are
        // never reported as Added.
        _lastDrives = DriveInfo.GetDrives();
    }
    
    public void Start()
    {
        // Calling `Start` while a loop is still running does nothing.
        if (_watchTask != null && !_watchTask.IsCompleted)
            return;
            
        _cancellationTokenSource = new CancellationTokenSource();
        var token = _cancellationTokenSource.Token;
        _watchTask = Task.Run(() => WatchDrives(token));
    }
    
    public void Stop()
    {
        _cancellationTokenSource?.Cancel();
        // `Stop` does not wait; the loop exits when the pending `Task.Delay` is cancelled or at
        // its next condition check.
        _watchTask = null;
    }
    
    private async Task WatchDrives(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                var currentDrives = DriveInfo.GetDrives();
                var changes = CompareDrives(_lastDrives, currentDrives);
                
                foreach (var change in changes)
                {
                    // If a handler throws, the general catch skips the snapshot update, so the
                    // same changes are raised again on the next poll.
                    DriveChanged?.Invoke(this, change);
                }
                
                _lastDrives = currentDrives;
                await Task.Delay(5000, cancellationToken); // Check every 5 seconds
            }
            catch (OperationCanceledException)
            {
                // Cancellation during the five-second delay lands here and ends the loop.
                break;
            }
            catch (Exception)
            {
                // Continue watching after an error
                await Task.Delay(10000, cancellationToken); // Wait longer on error
            }
        }
    }

    /// <summary>
    /// Drives are compared by `Name` only. For example, old {C:\, D:\} and new {C:\, E:\} yield E:\
    /// Added followed by D:\ Removed, with all additions reported before removals.
    /// </summary>
    private DriveChangedEventArgs[] CompareDrives(DriveInfo[] oldDrives, DriveInfo[] newDrives)
    {
        var changes = new System.Collections.Generic.List<DriveChangedEventArgs>();
        
        // Check for added drives
        foreach (var newDrive in newDrives)
        {
            bool found = false;
            foreach (var oldDrive in oldDrives)
            {
                if (string.Equals(newDrive.Name, oldDrive.Name, StringComparison.OrdinalIgnoreCase))
                {
                    found = true;
                    break;
                }
            }
            if (!found)
            {
                changes.Add(new DriveChangedEventArgs(newDrive.Name, DriveChangedEventArgs.ChangeType.Added));
            }
        }
        
        // Check for removed drives
        foreach (var oldDrive in oldDrives)
        {
            bool found = false;
            foreach (var newDrive in newDrives)
            {
                if (string.Equals(oldDrive.Name, newDrive.Name, StringComparison.OrdinalIgnoreCase))
                {
                    found = true;
                    break;
                }
            }
            if (!found)
            {
                changes.Add(new DriveChangedEventArgs(oldDrive.Name, DriveChangedEventArgs.ChangeType.Removed));
            }
        }
        
        return changes.ToArray();
    }
    
    public void Dispose()
    {
        Stop();
        _cancellationTokenSource?.Dispose();
    }
}

/// <summary>
/// EventArgs for drive change notifications
/// </summary>
public class DriveChangedEventArgs : EventArgs
{
    public string DrivePath { get; }
    public ChangeType Type { get; }
    
    public DriveChangedEventArgs(string drivePath, ChangeType type)
    {
        DrivePath = drivePath;
        Type = type;
    }
    
    public enum ChangeType
    {
        Added,
        Removed
    }
}
