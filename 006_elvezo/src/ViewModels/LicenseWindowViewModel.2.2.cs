/*
 * Keeps a desktop application's active license valid while it runs and reacts when license files
 * change on disk. A one-shot System.Timers.Timer re-arms itself after each check. Each check asks
 * cloud and child-cloud licenses for their status and falls back to a locally written offline
 * certificate when the license server cannot be reached. When a check finds an offline license and
 * the internet is back, it tries to reactivate the cloud license. A FileSystemWatcher on the
 * license folder adds, renames or removes license entries, or rebuilds the whole list. Both run
 * off the UI thread, so every change to bound properties is queued through
 * RxApp.MainThreadScheduler.
 */
using Avalonia.Controls;
using elvezo.Helper;
using elvezo.License;
using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.Models;
using elvezo.ViewModels.Tools;
using elvezo.Views;
using FluentAvalonia.UI.Controls;
using Newtonsoft.Json;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using System.Timers;

namespace elvezo.ViewModels
{
    public partial class LicenseWindowViewModel : ReactiveObject
    {
        /// <summary>
        /// Creates and starts the periodic license check; the default interval is 600000 ms (ten
        /// minutes). Because AutoReset is false, each tick fires once, and the handler must call
        /// Start again to keep the loop going.
        /// </summary>
        public void StartCheckLicenseTimer()
        {
            // A second call while a timer exists does nothing, so no second handler is ever
            // attached. ForceSwitchToFreeEdition and ChooseAnotherLicense only stop the timer and
            // do not null it, so after them this method returns here without restarting anything;
            // StopCheckLicenseTimer is the one that clears the field.
            if (_checkLicenseTimer != null) return;

            _checkLicenseTimer = new Timer();
            _checkLicenseTimer.AutoReset = false;
            _checkLicenseTimer.Interval = 600000;
            // The Elapsed handler runs on a thread-pool thread. Each outcome either returns early,
            // which leaves the timer stopped, or falls through to the Start at the end, which
            // schedules the next tick.
            _checkLicenseTimer.Elapsed += async (s, e) =>
            {
                try
                {

                    // Check if it's a CloudLicense
                    if (ActivatedLicense.GetLicense() is CloudLicense cLicense)
                    {
                        // This status check runs on the timer thread. Only the UI updates that
                        // follow are marshalled to the main thread.
                        string iValue = cLicense.CheckLicense();

                        RxApp.MainThreadScheduler.Schedule(() =>
                        {
                            ActivatedLicense.Update();
                        });
                        

                        if (iValue == LICENSE_STATUS.Available)
                        {
                            RxApp.MainThreadScheduler.Schedule(() =>
                            {
                                ActivatedLicense.Status = LICENSE_STATUS.Activated;    // Just to force image refresh in ListBox
                            });
                        }
                        else if (iValue == LICENSE_STATUS.NoLicenseServer)
                        {
                            RxApp.MainThreadScheduler.Schedule(() =>
                            {
                                ActivatedLicense.Status = LICENSE_STATUS.Offline;    // Just to force image refresh in ListBox
                            });

                            // When the server is unreachable, the interval drops to 60000 ms (one
                            // minute). ReplaceOfflineKey counts one ping per tick and only writes
                            // an offline certificate on the fourth consecutive failure, so this
                            // brings the switch to offline mode to about four minutes instead of
                            // forty.
                            _checkLicenseTimer.Interval = 60000;

                            // This call is async void and is not awaited. The timer is restarted
                            // below before it finishes, and any exception it throws is not caught
                            // by the surrounding try.
                            ReplaceOfflineKey();
                        }
                        else  // InUse or Invalid
                        {
                            // Stopping here and returning skips the restart at the end, so no
                            // further checks run while the in-use prompt or the close dialog is
                            // shown.
                            _checkLicenseTimer.Stop();

                            RxApp.MainThreadScheduler.Schedule(async () =>
                            {
                                if (iValue == LICENSE_STATUS.InUse)
                                {
                                    ProcessInUse(cLicense);
                                }
                                else
                                {
                                    // For Invalid, the app closes once the user dismisses the
                                    // dialog.
                                    var task = await Utils.ShowDialog("Cloud License Server:", "Your current session was force logged off on the 'My Licenses Page'. 'elvezo' will now be closed.", true);
                                    MainWindowViewModel.Instance.WindowClose();
                                }
                            });

                            return;
                        }

                    }
                    else if (ActivatedLicense.GetLicense() is ChildCloudLicense ccLicense)
                    {
                        // This branch mirrors the CloudLicense branch above step for step for the
                        // child-cloud license type.
                        string iValue = ccLicense.CheckLicense();

                        RxApp.MainThreadScheduler.Schedule(() =>
                        {
                            ActivatedLicense.Update();
                        });

                        if (iValue == LICENSE_STATUS.Available)
                        {
                            RxApp.MainThreadScheduler.Schedule(() =>
                            {
                                ActivatedLicense.Status = LICENSE_STATUS.Activated;    // Just to force image refresh in ListBox
                            });
                        }
                        else if (iValue == LICENSE_STATUS.NoLicenseServer)
                        {
                            RxApp.MainThreadScheduler.Schedule(() =>
                            {
                                ActivatedLicense.Status = LICENSE_STATUS.Offline;    // Just to force image refresh in ListBox
                            });

                            _checkLicenseTimer.Interval = 60000;

                            ReplaceOfflineKey();
                        }
                        else  // InUse or Invalid
                        {
                            _checkLicenseTimer.Stop();

                            RxApp.MainThreadScheduler.Schedule(async () =>
                            {
                                if (iValue == LICENSE_STATUS.InUse)
                                {
                                    ProcessInUse(ccLicense);
                                }
                                else
                                {
                                    var task = await Utils.ShowDialog("Cloud License Server:", "Your current session was force logged off on the 'My Licenses Page'. 'elvezo' will now be closed.", true);
                                    MainWindowViewModel.Instance.WindowClose();
                                }
                            });

                            return;
                        }

                    } 
                    else if (ActivatedLicense.GetLicense() is OfflineLicense oLicense)
                    {

                        // Let this run hourly and if come back pump back up to 10 min timer
                        bool isInternetAvailable = await elvezo.Helper.Utils.CheckInternetAsync(true);

                        // With no internet, this branch skips the reactivation attempt and only
                        // refreshes the offline license display below. The tick keeps its current
                        // interval.
                        if (isInternetAvailable)
                        {

                            // Rebuilds the online license the offline certificate came from and
                            // rescans it, so LicenseStatus reflects the server's current answer.
                            elvezo.License.License lLicense = null;
                            if (oLicense.IsFromCloud)
                            {
                                lLicense = oLicense.GetCloudLicense();
                                ((CloudLicense)lLicense).Scan();
                            }
                            else
                            {
                                lLicense = oLicense.GetChildCloudLicense();
                                ((ChildCloudLicense)lLicense).Scan();
                            }

                            // The server accepts the license again: the interval goes back to ten
                            // minutes, the cloud license is reactivated, and the ping counter is
                            // reset so a later outage again needs four failed checks.
                            if (lLicense.LicenseStatus == LICENSE_STATUS.Available)
                            {
                                _checkLicenseTimer.Interval = 600000;

                                if (oLicense.IsFromCloud)
                                {
                                    ((CloudLicense)lLicense).ActivateLicense();
                                }
                                else
                                {
                                    ((ChildCloudLicense)lLicense).ActivateLicense();
                                }

                                _pingCount = 0;

                                // The view model is matched by comparing GetLicense() with ==
                                // against the object just rebuilt. If no entry in Licenses
                                // matches, nothing on screen changes and ActivatedLicense keeps
                                // the offline entry.
                                LicenseViewModel clicense = Licenses.Where(x => x.GetLicense() == lLicense).FirstOrDefault();
                                if (clicense != null)
                                {

                                    RxApp.MainThreadScheduler.Schedule(() =>
                                    {
                                        clicense.Update();

                                        ActivatedLicense = clicense;

                                        ChangeLoggedInStatusForLicense(lLicense);
                                        ShowLicenseInfo(lLicense);
                                        
                                    });

                                }

                                // Returning here skips the Start at the end, so after a successful
                                // reactivation this timer stays stopped.
                                return;
                            }
                            else if (lLicense.LicenseStatus != LICENSE_STATUS.NoLicenseServer)    // InUse or Invalid
                            {
                                // Only InUse ends the session. An Invalid status falls through to
                                // the offline display and the timer keeps running.
                                if (lLicense.LicenseStatus == LICENSE_STATUS.InUse)
                                {
                                    _checkLicenseTimer.Stop();

                                    RxApp.MainThreadScheduler.Schedule(async () =>
                                    {
                                        var task = await Utils.ShowDialog("Cloud License Server:", "Your current cloud session was force logged off on the 'My Licenses Page'\n\nelvezo will now be closed.", true);

                                        MainWindowViewModel.Instance.WindowClose();
                                    });

                                    return;
                                }

                            }

                        }

                        // Reached when there is no internet, the server is still unreachable or
                        // the status is Invalid. The offline certificate's details stay on screen.
                        RxApp.MainThreadScheduler.Schedule(() =>
                        {
                            ShowOfflineLicenseInfo(oLicense);
                        });

                    }   // End - OfflineLicense

                }
                catch
                {
                    // Do Nothing!
                }

                // Any exception in the checks above is swallowed by the empty catch, so the loop
                // simply retries on the next interval.
                _checkLicenseTimer.Start();
            };
            
            _checkLicenseTimer.Start();
        }

        /// <summary>
        /// Resets the license window to its initial layout. Only the welcome and activation tabs
        /// are visible, the server button is selected and the first tab is shown.
        /// </summary>
        public void DefaultSetting()
        {
            IsVisibleWelcomeTab = true;
            IsVisibleStartTab = false;
            IsVisibleFreeTab = false;
            IsVisibleLicenseTab = false;

            IsVisibleActivationTab = true;

            IsVisibleEndedTab = false;
            IsVisibleKilledTab = false;

            IsSelectedServerButton = true;

            SelectedTabIndex = 0;
        }

        /// <summary>
        /// Replaces all known licenses with a single generated free license and updates the main
        /// window for the free edition. iMsg chooses which tab, user labels and dialog follow.
        /// endDate is passed to the free license factory. Being async void, callers cannot await it
        /// or see its exceptions.
        /// </summary>
        private async void ForceSwitchToFreeEdition(int iMsg, DateTime? endDate = null)
        {

            // Only stops the timer, so the field stays set and StartCheckLicenseTimer will not
            // build a new one later.
            if (_checkLicenseTimer != null)
            {
                _checkLicenseTimer.Stop();
            }

            // Everything that rebuilds the license list and main-window state is queued to the UI
            // thread. The switch below runs directly on the calling thread.
            RxApp.MainThreadScheduler.Schedule(async () =>
                {
                    IsVisibleWelcomeTab = false;
                    IsVisibleStartTab = false;
                    IsVisibleTrialTab = true;
                    IsVisibleFreeTab = false;

                    StatusInfo = "";

                    MainWindowViewModel.Instance.ShowLicenseWindow();

                    // HAD_TO_SWITCH keeps the current tab, because that switch happens during
                    // loading. All other reasons open tab 4.
                    if (iMsg != FORCE_SWITCH_TO_FREE_EDITION.HAD_TO_SWITCH) SelectedTabIndex = 4;

                    #region Creating FREE License
                    Utils.LogWrite(LogEventType.INFORMATION, "ForceSwitchToFreeEdition - Switching to FREE Edition");

                    // The application's settings are switched to the free edition before the free
                    // license is created and shown.
                    await MainWindow.Instance.UpdateVersion(VersionControl.USE_FREE_EDITION_SETTINGS);

                    FreeLicense license = CreateFreeLicenseAfterExpiredCertPeriod(endDate);

                    Utils.LogWrite(LogEventType.INFORMATION, "Created Free License with end date: " + license.SubscriptionEndString);

                    license.DeviceType = DEVICE_TYPE.Circle;

                    // Clearing the list first makes the free license the only entry. It then
                    // becomes both the active and the selected item.
                    Licenses.Clear();

                    var licenseVM = new LicenseViewModel(license);

                    Licenses.Add(licenseVM);

                    ActivatedLicense = licenseVM;
                    SelectedLicense = licenseVM;

                    ShowLicenseInfo(license);
                    #endregion

                    NodeTreeViewModel.Instance.CloudPacks.IsVisibleInfoText = true;
                    // The cloud packs panel shows "EXCLUDED!" when search is excluded in the
                    // options, and otherwise a loading hint.
                    if (elvezoOptions.Instance.CPMOption.IsExcludeSearch)
                    {
                        NodeTreeViewModel.Instance.CloudPacks.InfoText = "EXCLUDED!";
                    }
                    else
                    {
                        NodeTreeViewModel.Instance.CloudPacks.InfoText = "Loading...";
                    }

                    MainWindowViewModel.Instance.IsFreeVersion = true;

                    MainWindowViewModel.Instance.TitleInfo = "FREE Edition";
                    MainWindowViewModel.Instance.UserShortName = "Fr";

                    
                    DateEnded = license.SubscriptionEndString;
                });

            // Each case sets the labels and tabs that explain why the switch happened.
            // TRIAL_EXPIRED and HAD_TO_SWITCH show no dialog.
            switch (iMsg)
            {
                case FORCE_SWITCH_TO_FREE_EDITION.CERT_EXPIRED:
                    IsVisibleTrialTab = false;
                    SelectedTabIndex = 4;

                    MainWindowViewModel.Instance.UserFullName = "Forced Down to FREE Edition";
                    MainWindowViewModel.Instance.UserEmail = "Your Internet connection appears to have issues";

                    await Utils.ShowDialog("Cloud Offline Certificate Expired:", "Licenses need to be validated with our License Server, but has failed for many hours.  Check your internet connection and resolve the issue.\n\nYou can still work as elvezo just switched to the FREE Edition.", true);

                    break;

                case FORCE_SWITCH_TO_FREE_EDITION.KEY_FILE_DELETED:
                    // For a deleted key file the license view is closed before the dialog, so the
                    // user stays in the main window.
                    CloseView();
                    await Utils.ShowDialog("Active License File Deleted:", "elvezo will now run as the FREE Edition until you 'Activate' an new license.", true);

                    break;

                case FORCE_SWITCH_TO_FREE_EDITION.TEMP_CLOUD_CERT_EXPIRED:
                    MainWindowViewModel.Instance.UserFullName = "LAN License Server Connection Issue:";
                    MainWindowViewModel.Instance.UserEmail = "Report this issue to your IT Admin.";

                    await Utils.ShowDialog("Switched to FREE Edition:", "Your temp license LAN.cert file has expired, so elvezo will run as the FREE Edition until you resolve your LAN Server connection issue.", true);

                    break;

                case FORCE_SWITCH_TO_FREE_EDITION.TRIAL_EXPIRED:
                    MainWindowViewModel.Instance.UserFullName = "Trial Expired!  Using FREE Edition";
                    MainWindowViewModel.Instance.UserEmail = "'Upgrade' to a Premium Editon for extra features.";

                    IsVisibleTrialTab = false;
                    IsVisibleFreeTab = true;
                    SelectedTabIndex = 3;
                    break;

                case FORCE_SWITCH_TO_FREE_EDITION.PROD_QTY_USED:
                    MainWindowViewModel.Instance.UserFullName = "LAN License QTY Used:";
                    MainWindowViewModel.Instance.UserEmail = "All LAN Licenses are 'In Use'.  Contact your IT Admin.";

                    IsVisibleTrialTab = false;
                    IsVisibleFreeTab = true;
                    SelectedTabIndex = 3;

                    await Utils.ShowDialog("Switched to FREE Edition:", "All LAN Licenses are 'In Use'.  Contact your IT Admin if this problem persists.", true);

                    break;

                case FORCE_SWITCH_TO_FREE_EDITION.PROD_NO_LIC_FOUND:
                    MainWindowViewModel.Instance.UserFullName = "License Doesn't Exist on LLS:";
                    MainWindowViewModel.Instance.UserEmail = "NO License found on LAN License Server.";

                    IsVisibleTrialTab = false;
                    IsVisibleFreeTab = true;
                    SelectedTabIndex = 3;

                    await Utils.ShowDialog("Switched to FREE Edition:", "NO License found on LAN Server.  Contact your IT Admin if you see this multiple times.", true);

                    break;

                case FORCE_SWITCH_TO_FREE_EDITION.HAD_TO_SWITCH:
                    // Nothing.. just need to know we had to switch during loading time so don't select license tab.
                    break;
            }
        }

        /// <summary>
        /// Used when the internet is down and no certificate exists. It stops the periodic check,
        /// opens the license window on tab 4 and asks the user to pick another license.
        /// </summary>
        private async void ChooseAnotherLicense()
        {
            if (_checkLicenseTimer != null)
            {
                _checkLicenseTimer.Stop();
            }


            RxApp.MainThreadScheduler.Schedule(() =>
            {
                IsVisibleWelcomeTab = false;
                IsVisibleTrialTab = false;
                IsVisibleWelcomeTab = true;
                IsVisibleStartTab = false;
                IsVisibleTrialTab = false;
                IsVisibleFreeTab = false;

                StatusInfo = "";

                MainWindowViewModel.Instance.ShowLicenseWindow();

                SelectedTabIndex = 4;

            });


            var task = await Utils.ShowDialog("Internet Down and No .cert Found:", "Select another license to use OR get your internet working for more options.", true);
        }

        /// <summary>
        /// Stop, Close and clearing the field must happen together. With the field null, the next
        /// StartCheckLicenseTimer builds a fresh timer with a fresh handler.
        /// </summary>
        public void StopCheckLicenseTimer()
        {
            if (_checkLicenseTimer != null)
            {
                _checkLicenseTimer.Stop();
                _checkLicenseTimer.Close();

                _checkLicenseTimer = null;
            }


        }

        /// <summary>
        /// Writes a local offline certificate for the active cloud or child-cloud license and makes
        /// it the active license, so the next timer tick takes the OfflineLicense branch. Other
        /// license types are left untouched.
        /// </summary>
        private async void ReplaceOfflineKey()
        {
            OfflineLicense license = null;

            if (ActivatedLicense.GetLicense() is CloudLicense
            || ActivatedLicense.GetLicense() is ChildCloudLicense)
            {
                // The certificate lifetime starts as the offline period. If the internet turns out
                // to be reachable, the online-without-server period is used instead.
                double periodInMinutes = GeneralDataService.Period_OfflineKey;

                bool isInternetAvailable = await elvezo.Helper.Utils.CheckInternetAsync(true);
                // Internet present but license server absent: the ping counter is not advanced,
                // and a certificate is written on this very call.
                if (isInternetAvailable)
                {
                    // Meaning now back that the internet is back on
                    periodInMinutes = GeneralDataService.Period_OnlineKey_NoLDB;
                }
                else
                {
                    _pingCount++;

                    Utils.SetMark("Internet is Down!  Ping ... (" + _pingCount.ToString() + ")", true);

                    // The counter only grows while the internet is down and is reset only after a
                    // successful reactivation. On the first three failures (1, 2, 3) the method
                    // returns; on the fourth, and on every later one, a certificate is written.
                    if (_pingCount < 4) return;
                }

                RxApp.MainThreadScheduler.Schedule(() =>
                {
                    // Balloon here
                    Utils.ShowInfoMessage(LogEventType.INFORMATION, "Cloud.key now in Offline Mode", "Your Internet has been down quite sometime now so elvezo is now running via a local Offline License Certificate.  You might want to investigate this problem soon before the next time the Cloud.key needs to check in to our License Servers.  ;-)");
                });

                string certFilePath = "";

                // Cloud.key - Create new Offline.cert
                if (ActivatedLicense.GetLicense() is CloudLicense cloudLicense)
                {
                    // The certificate is written to the path the active license reports and is
                    // built for the chosen period.
                    certFilePath = ((CloudLicense)ActivatedLicense.GetLicense()).GetCertFilePath();
                    license = ((CloudLicense)ActivatedLicense.GetLicense()).GetCertKey(periodInMinutes);
                }
                else if (ActivatedLicense.GetLicense() is ChildCloudLicense childCloudLicense)
                {
                    certFilePath = ((ChildCloudLicense)ActivatedLicense.GetLicense()).GetCertFilePath();
                    license = ((ChildCloudLicense)ActivatedLicense.GetLicense()).GetCertKey(periodInMinutes);
                }

                // If the license returns no certificate, nothing is written and the active license
                // stays as it was.
                if (license != null)
                {
                    // The grace period is counted from now. For example, a 120-minute period
                    // started at 09:00 ends at 11:00.
                    license.GracePeriodEnd = DateTime.Now.AddMinutes(periodInMinutes);
                    license.WriteCertKey(certFilePath);

                    RxApp.MainThreadScheduler.Schedule(() =>
                    {
                        // The new active view model wraps the offline certificate and is not added
                        // to Licenses. Because of this, a later reactivation looks up the online
                        // license in the list rather than this entry.
                        ActivatedLicense = new LicenseViewModel(license);
                        ShowOfflineLicenseInfo(license);

                        
                    });
                }
            }


        }

        /// <summary>
        /// Re-reads the available devices. Only when a login id is present does it also reload the
        /// licenses for that account and show a scanning hint.
        /// </summary>
        private void OnRefreshAvailableDevice()
        {
            GetAvailableDevices();

            if (!string.IsNullOrEmpty(LoginId))
            {
                EmptyContainerInfo = "Scanning Empty Container...";

                RefreshLicensesFromWP(LoginId, false, null);
            }
        }

        /// <summary>
        /// Watches the top level of the license folder for every file name. IsCreatedWatcherRunning
        /// blocks other events while a full reload is pending; of the handlers here, only the
        /// zero-license path clears it again. Each handler queues its UI work onto the main thread
        /// because watcher events arrive on other threads.
        /// </summary>
        private void CreateLicenseFileWatcher()
        {
            _fileSystemWatcher = new FileSystemWatcher();
            _fileSystemWatcher.Path = Utils.GetLicenseFolder();

            _fileSystemWatcher.Filter = "*.*";
            _fileSystemWatcher.IncludeSubdirectories = false;

            // When a license that is not active is deleted, only its list entry is removed.
            // Deleting the active license, or a file not in the list, triggers a full recheck.
            _fileSystemWatcher.Deleted += (s, e) =>
            {
                if (IsCreatedWatcherRunning)
                {
                    return;
                }

                LicenseViewModel license = Licenses.Where(x => x.GetLicense().LicensePath == e.FullPath).FirstOrDefault();
                if (license != null)
                {
                    // old Invalid license
                    if (ActivatedLicense != license)
                    {
                        RxApp.MainThreadScheduler.Schedule(() =>
                        {
                            MainWindowViewModel.Instance.BringToForegroundMe();

                            SelectedTabIndex = 4;
                            Licenses.Remove(license);
                        });

                        return;
                    }
                }

                IsCreatedWatcherRunning = true;

                RxApp.MainThreadScheduler.Schedule(() =>
                {
                    MainWindowViewModel.Instance.BringToForegroundMe();

                    try
                    {
                        // The callback receives the licenses that still exist. With none left, the
                        // app is forced to the free edition, keeping the last active license's end
                        // date. Otherwise the list is rebuilt from what was found.
                        FirstCheckLicense((List<elvezo.License.License> licenses) =>
                        {
                            if (licenses.Count == 0)
                            {
                                DateTime? endDate = GetLastActiveLicenseEndDate();

                                ForceSwitchToFreeEdition(FORCE_SWITCH_TO_FREE_EDITION.KEY_FILE_DELETED, endDate);

                                MainWindowViewModel.Instance.IsFromFileWatcher = true;
                                MainWindowViewModel.Instance.IsFromFileWatcher = false;

                                ActivatedLicense = null;

                                IsCreatedWatcherRunning = false;
                                return;
                            }

                            if (licenses.Count > 0)
                            {
                                OnRefresh(licenses);
                            }

                           

                        });
                    }
                    catch (Exception ex)
                    {
                        Utils.LogWrite(LogEventType.ERROR, ex.Message);
                    }
                });
            };

            // Only a rename from .xml to .key is handled, compared case-insensitively. This is the
            // rename that the Created handler performs itself.
            _fileSystemWatcher.Renamed += (s, e) =>
           {
                if (IsCreatedWatcherRunning)
                {
                    return;
                }

                if (e.OldFullPath.ToLower().EndsWith(".xml") && e.FullPath.ToLower().EndsWith(".key"))
                {
                    // A known license only gets its path updated. An unknown one causes a full
                    // reload with the reentry flag set.
                    LicenseViewModel license = Licenses.Where(x => x.GetLicense().LicensePath == e.OldFullPath).FirstOrDefault();
                    if (license != null)
                    {
                        RxApp.MainThreadScheduler.Schedule(() =>
                        {
                            MainWindowViewModel.Instance.BringToForegroundMe();

                            SelectedTabIndex = 4;

                            license.GetLicense().LicensePath = e.FullPath;
                            license.Update();

                        });
                        return;
                    }

                    IsCreatedWatcherRunning = true;

                    RxApp.MainThreadScheduler.Schedule(() =>
                    {
                        MainWindowViewModel.Instance.BringToForegroundMe();

                        try
                        {
                            OnRefresh();
                        }
                        catch (Exception ex)
                        {
                            Utils.LogWrite(LogEventType.ERROR, ex.Message);
                        }

                    });
                }
           };

            // Handles new files of two kinds. An .xml file is renamed to .key after a delay, and
            // that rename is then handled by the Renamed event. A new .key file is loaded.
            _fileSystemWatcher.Created += (s, e) =>
           {

               if (IsCreatedWatcherRunning)
               {
                   return;
               }

               string filePath = e.FullPath;
               if (Path.GetExtension(filePath).ToLower() == ".xml")
               {
                   // A separate one-shot timer per file waits 3000 ms, giving the process that is
                   // writing the file time to finish before it is moved.
                   Timer timer = new Timer();
                   timer.AutoReset = false;
                   timer.Interval = 3000;

                   timer.Elapsed += (ss, ee) =>
                   {
                       try
                       {
                           string newFile = filePath.Replace(".xml", ".key");

                           // If the move throws, for example because a .key of that name already
                           // exists or the file is still locked, the exception is swallowed and
                           // the file stays .xml.
                           File.Move(filePath, newFile);

                           filePath = newFile;
                       }
                       catch
                       {
                           // Do nothing
                       }
                   };

                   timer.Start();
               }
               else if (Path.GetExtension(filePath).ToLower() == ".key")
               {
                   //
                   // New license file
                   //
                   if (ActivatedLicense == null )
                   {
                        // With no active license, a full reload picks the new key, and the reentry
                        // flag blocks other events until then.
                        IsCreatedWatcherRunning = true;

                        RxApp.MainThreadScheduler.Schedule(() =>
                        {
                            MainWindowViewModel.Instance.BringToForegroundMe();

                            try
                            {
                                OnRefresh();
                            }
                            catch (Exception ex)
                            {
                                Utils.LogWrite(LogEventType.ERROR, ex.Message);
                            }

                        });
                    }
                    else
                   {
                        RxApp.MainThreadScheduler.Schedule(() =>
                        {
                            MainWindowViewModel.Instance.BringToForegroundMe();

                            try
                            {
                                SelectedTabIndex = 4;

                                // With an active license, the new key is only appended to the list
                                // without changing the active one. A file that does not yield a
                                // license adds nothing.
                                elvezo.License.License lic = LicenseManager.Instance.RescanKeyFile(filePath);
                                if (lic != null)
                                {
                                    LicenseViewModel licenseVM = new LicenseViewModel(lic);
                                    Licenses.Add(licenseVM);
                                }
                            }
                            catch (Exception ex)
                            {
                                Utils.LogWrite(LogEventType.ERROR, ex.Message);
                            }

                        });
                    }
                   
               }

           };

            _fileSystemWatcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// _fileSystemWatcher must already have been created by CreateLicenseFileWatcher. This only
        /// stops raising events and leaves the watcher object in place.
        /// </summary>
        public void StopFileWatcher()
        {
            // Turns out there are some valid cases where the Watcher is still running and the app quits.  Litterally 
            // 1 second after app quits.  So turning it off in closing events.

            Console.WriteLine( "Stop License File Watcher");
            _fileSystemWatcher.EnableRaisingEvents = false;
        }
    }
}
