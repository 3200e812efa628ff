/*
 * Checks the activated paid license against a kill list and shows a license error on the UI thread
 * when that check asks for it. Unrecognized license files are moved into the deactivated folder
 * one by one and removed from Licenses, then the error is shown if any entries were handled and
 * the file system watcher is switched back on.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading;

namespace elvezo.ViewModels
{
    public partial class LicenseWindowViewModel : ReactiveObject
    {
        private async void ShowErrorMessageAndUnknownLicenses(bool isCloudKeyServerOffline)
        {
            // Only paid, non-trial licenses outside the free version are checked; anything else
            // returns without a message.
            if (ActivatedLicense is not null && ActivatedLicense.Type != elvezo.License.DEVICE_TYPE.FREE && !MainWindowViewModel.Instance.IsFreeVersion && ActivatedLicense.GetLicense() is not elvezo.License.TrialLicense)
            {
                bool isOffline = false;

                bool showInformationMessage = false;
                if (!isCloudKeyServerOffline)
                {
                    // isOffline is always false here; when the key server is offline the check is
                    // skipped, so no message appears.
                    showInformationMessage = await CheckKillList(ActivatedLicense, isOffline);
                }
                
                if (showInformationMessage)
                {
                    Scheduler.Schedule(RxApp.MainThreadScheduler, () => _ = ShowLicenseErrorMessage());
                }
            }
        }

        /// <summary>
        /// Verschiebt unbekannte Lizenzen in den Ordner für deaktivierte Lizenzen.
        /// </summary>
        /// <param name="unKnownLicenses"></param>
        /// <param name="deactivatedFolder"></param>
        private void HandleNotOfficialLicences(IEnumerable<LicenseViewModel> unKnownLicenses, string deactivatedFolder)
        {
            int moved = 0;
            foreach (LicenseViewModel unKnownLicense in unKnownLicenses)
            {
                string licensePath = unKnownLicense.LicensePath;
                try
                {
                    // mit geringen verzögerungspausen
                    Thread.Sleep(300);
                    // The target keeps the source file name; any exception is swallowed and the
                    // entry is still removed from the list.
                    File.Move(licensePath, Path.Combine(deactivatedFolder, Path.GetFileName(licensePath)));
                    Thread.Sleep(300);
                }
                catch
                {
                }


                #region auf UI pretty machen


                Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                {
                    // Licenses is changed only through the main thread scheduler.
                    Licenses.Remove(unKnownLicense);
                });
                moved++;

                #endregion
            }

            // wurden lizenses weggeschoben? dann zu UI

            if (moved > 0)
            {
                Scheduler.Schedule(RxApp.MainThreadScheduler, () => _ = ShowLicenseErrorMessage());
            }

            // FileSystemWatcher wieder einschalten
            _fileSystemWatcher.EnableRaisingEvents = true;
        }
    }
}
