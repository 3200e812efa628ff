/*
 * Polls DriveInfo.GetDrives on a thread-pool task every 5 seconds and raises DriveChanged once for
 * each drive name that appeared or disappeared since the previous poll. The first snapshot is
 * taken in the constructor, so drives present before Start are never reported. Start does nothing
 * while a loop is still running, and Stop cancels the loop's token. Handlers run on the polling
 * thread, not on a UI thread. After any other error the loop waits 10 seconds and keeps the last
 * good snapshot.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.IO;

namespace elvezo.Models
{
    /// <summary>
    /// Event args for drive change events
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

    /// <summary>
    /// Watches for drive changes using polling
    /// </summary>
    public class DriveWatcher : IDisposable
    {
        private CancellationTokenSource _cancellationTokenSource;
        private Task _watchTask;
        private DriveInfo[] _lastDrives;

        public event EventHandler<DriveChangedEventArgs> DriveChanged;

        public DriveWatcher()
        {
            _lastDrives = DriveInfo.GetDrives();
        }

        public void Start()
        {
            // After Stop, _watchTask is null, so a later Start creates a fresh token source and a
            // new loop.
            if (_watchTask != null && !_watchTask.IsCompleted)
                return;

            _cancellationTokenSource = new CancellationTokenSource();
            var token = _cancellationTokenSource.Token;
            _watchTask = Task.Run(() => WatchDrives(token));
        }

        public void Stop()
        {
            // Cancelling makes the pending Task.Delay throw OperationCanceledException, which ends
            // the loop.
            _cancellationTokenSource?.Cancel();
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
                        // An exception thrown by a handler reaches the general catch before
                        // _lastDrives is replaced. The next poll therefore compares against the
                        // old snapshot again.
                        DriveChanged?.Invoke(this, change);
                    }

                    _lastDrives = currentDrives;
                    
                    // Wait 5 seconds before checking again
                    await Task.Delay(5000, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception)
                {
                    // Keep watching
                    await Task.Delay(10000, cancellationToken); // Wait longer on error
                }
            }
        }

        /// <summary>
        /// Drives are matched only by name, ignoring case, and added drives are listed before
        /// removed ones. For old {C:\, E:\} and new {C:\, F:\}, the result is [Added F:\, Removed
        /// E:\]. A medium swapped under the same drive name produces no change.
        /// </summary>
        private DriveChangedEventArgs[] CompareDrives(DriveInfo[] oldDrives, DriveInfo[] newDrives)
        {
            var changes = new List<DriveChangedEventArgs>();

            // Find added drives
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

            // Find removed drives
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
        
        /// <summary>
        /// Dispose cancels the loop but does not wait for it to finish before disposing the token
        /// source.
        /// </summary>
        public void Dispose()
        {
            Stop();
            _cancellationTokenSource?.Dispose();
        }
    }
}
