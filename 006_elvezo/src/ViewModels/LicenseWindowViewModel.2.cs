/*
 * Keeps the license window and the active license in step with the license server and the license
 * folder. A single-shot timer re-checks the active cloud, child cloud or offline license.
 * Depending on the result it marks the license activated or offline, swaps in an offline
 * certificate, restores the online license, or closes the app. A FileSystemWatcher on the license
 * folder reacts to license files being deleted, renamed or created. Timer and watcher events
 * arrive off the UI thread, so every view-model change is queued through
 * RxApp.MainThreadScheduler. IsCreatedWatcherRunning gates the watcher handlers while a rescan
 * runs, and _pingCount counts internet failures between the timer and ReplaceOfflineKey.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Timers;
using System.Threading;
using elvezo.License;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Models;
using elvezo.Views;
using ReactiveUI;
using static System.Net.Mime.MediaTypeNames;

namespace elvezo.ViewModels
{
    public partial class LicenseWindowViewModel : ReactiveObject
    {
        #region Public Methods

        /// <summary>
        /// Returns at once if a timer already exists. The only path that clears the field is
        /// StopCheckLicenseTimer, so stopping with Stop() alone leaves a timer this method will not
        /// replace.
        /// </summary>
        public void StartCheckLicenseTimer()
        {
            if (_checkLicenseTimer != null) return;

            _checkLicenseTimer = new System.Timers.Timer();
            // With AutoReset off, a slow network check cannot overlap the next tick. The handler
            // restarts the timer itself at its end, and any path that returns early leaves it
            // stopped.
            _checkLicenseTimer.AutoReset = false;
            // 600000 ms is ten minutes. The offline branches shorten it to 60000 ms, and restoring
            // an online license from an offline one sets it back.
            _checkLicenseTimer.Interval = 600000;  //ten minutes 
            // The async lambda is fire-and-forget from the timer's point of view. Anything thrown
            // inside the try is swallowed by the empty catch, so the restart below still runs.
            _checkLicenseTimer.Elapsed += async (s, e) =>
            {
                try
                {
                    // License types are tried in order: CloudLicense, then ChildCloudLicense, then
                    // OfflineLicense. Any other active license type, or a null result, does
                    // nothing here, and the timer is simply restarted.
                    var sLicense = ActivatedLicense.GetLicense();
                    if (sLicense is CloudLicense cLicense)
                    {
                        //do licensing check...
                        var licStatus = cLicense.CheckLicense();
                        // CheckLicense runs on the timer thread. Only the view-model refresh is
                        // queued to the UI thread, because ActivatedLicense is what the window
                        // shows.
                        RxApp.MainThreadScheduler.Schedule(
                        () =>
                        {
                            ActivatedLicense.Update();
                        });
                        // There are three outcomes. Available marks the license Activated.
                        // NoLicenseServer marks it Offline and retries every minute while an
                        // offline key is prepared. Any other status stops checking and either
                        // hands over to ProcessInUse or closes the app.
                        if (licStatus == LICENSE_STATUS.Available) //all good
                        {
                            RxApp.MainThreadScheduler.Schedule(
                            () =>
                            {
                                ActivatedLicense.Status = LICENSE_STATUS.Activated;
                            });
                        }
                        else if (licStatus != LICENSE_STATUS.NoLicenseServer)
                        {
                            // Stopped before the return, and the return skips the restart at the
                            // end of the handler, so no further checks run after the session is
                            // lost.
                            _checkLicenseTimer.Stop();
                            RxApp.MainThreadScheduler.Schedule(
                            async () =>
                            {
                                // licStatus is captured by the queued closure. Only InUse goes to
                                // ProcessInUse; every other status here shows the forced-logoff
                                // dialog and then closes the main window once the dialog
                                // completes.
                                if (licStatus == LICENSE_STATUS.InUse)
                                {
                                    ProcessInUse(cLicense);
                                }
                                else
                                {
                                    await Utils.ShowDialog($"Cloud License Server:", $"Your current session was force logged off on the 'My Licenses Page'. 'elvezo' will now be closed.");
                                    MainWindowViewModel.Instance.WindowClose.Invoke();
                                }
                            });
                            return;
                        }
                        else
                        {
                            RxApp.MainThreadScheduler.Schedule(
                            () =>
                            {
                                ActivatedLicense.Status = LICENSE_STATUS.Offline;
                            });
                            // Polling every minute while offline lets ReplaceOfflineKey's ping
                            // counter reach its threshold of four failures in about four minutes
                            // instead of forty.
                            _checkLicenseTimer.Interval = 60000;  //one minute 
                            // ReplaceOfflineKey is async void and not awaited, so the timer
                            // restarts before the offline key has been written.
                            ReplaceOfflineKey();
                        }

                    }
                    else
                    {
                        // Same three-way handling as the CloudLicense branch, applied to a
                        // ChildCloudLicense.
                        sLicense = ActivatedLicense.GetLicense();
                        if (sLicense is ChildCloudLicense ccLicense)
                        {
                            //do licensing check...
                            var licStatus = ccLicense.CheckLicense();
                            RxApp.MainThreadScheduler.Schedule(
                            () =>
                            {
                                ActivatedLicense.Update();
                            });
                            if (licStatus == LICENSE_STATUS.Available) //all good
                            {
                                RxApp.MainThreadScheduler.Schedule(
                                () =>
                                {
                                    ActivatedLicense.Status = LICENSE_STATUS.Activated;
                                });
                            }
                            else if (licStatus != LICENSE_STATUS.NoLicenseServer)
                            {
                                _checkLicenseTimer.Stop();
                                RxApp.MainThreadScheduler.Schedule(
                                async () =>
                                {
                                    if (licStatus == LICENSE_STATUS.InUse)
                                    {
                                        ProcessInUse(ccLicense);
                                    }
                                    else
                                    {
                                        await Utils.ShowDialog($"Cloud License Server:", $"Your current session was force logged off on the 'My Licenses Page'. 'elvezo' will now be closed.");
                                        MainWindowViewModel.Instance.WindowClose.Invoke();
                                    }
                                });
                                return;
                            }
                            else
                            {
                                RxApp.MainThreadScheduler.Schedule(
                                () =>
                                {
                                    ActivatedLicense.Status = LICENSE_STATUS.Offline;
                                });
                                _checkLicenseTimer.Interval = 60000;  //one minute 
                                ReplaceOfflineKey();
                            }

                        }
                        else
                        {
                            sLicense = ActivatedLicense.GetLicense();
                            // An offline license is only re-examined when the internet is
                            // reachable. Without internet it goes straight to the offline info
                            // screen below.
                            if (sLicense is OfflineLicense oLicense)
                            {
                                if (await Utils.CheckInternetAsync() == true)
                                {
                                    License.License lLicense = null;
                                    // IsFromCloud picks which online license to rebuild from the
                                    // offline one. Scan fills in LicenseStatus, which the checks
                                    // below read.
                                    if (oLicense.IsFromCloud == true)
                                    {
                                        lLicense = oLicense.GetCloudLicense();
                                        ((CloudLicense)lLicense).Scan();
                                    }
                                    else
                                    {
                                        lLicense = oLicense.GetChildCloudLicense();
                                        ((ChildCloudLicense)lLicense).Scan();
                                    }
                                    // On Available, the online license is reactivated and
                                    // _pingCount is reset, so a later outage again needs four
                                    // failed pings before falling back. The matching entry in
                                    // Licenses then becomes the active one.
                                    if (lLicense.LicenseStatus == LICENSE_STATUS.Available)
                                    {
                                        //reset back to online certs
                                        _checkLicenseTimer.Interval = 600000;  //ten minutes
                                        if (oLicense.IsFromCloud)
                                        {
                                            ((CloudLicense)lLicense).ActivateLicense();
                                        }
                                        else
                                        {
                                            ((ChildCloudLicense)lLicense).ActivateLicense();
                                        }

                                        this._pingCount = 0;

                                        // The match uses == against each entry's GetLicense(). If
                                        // no entry matches, ActivatedLicense is not changed, yet
                                        // the return still skips the offline info screen.
                                        var clicense = Licenses.Where(x => x.GetLicense() == lLicense).FirstOrDefault();
                                        if (clicense != null)
                                        {
                                            RxApp.MainThreadScheduler.Schedule(() =>
                                            {
                                                clicense.Update();
                                                ActivatedLicense = clicense;

                                                //this will change the status from Online to Logged In in LM:
                                                ChangeLoggedInStatusForLicense(lLicense);
                                                ShowLicenseInfo(lLicense);
                                            });
                                        }
                                        return;
                                    }
                                    else if (lLicense.LicenseStatus != LICENSE_STATUS.NoLicenseServer)
                                    {
                                        // Only InUse closes the app from the offline state. Any
                                        // other status apart from Available and NoLicenseServer
                                        // falls through to the offline info screen like a missing
                                        // server does.
                                        if (lLicense.LicenseStatus == LICENSE_STATUS.InUse)
                                        {
                                            _checkLicenseTimer.Stop();
                                            RxApp.MainThreadScheduler.Schedule(
                                            async () =>
                                            {
                                                await Utils.ShowDialog($"Cloud License Server:", $"Your current cloud session was force logged off on the 'My Licenses Page'\n\nelvezo will now be closed.");
                                                MainWindowViewModel.Instance.WindowClose.Invoke();
                                            });
                                            return;
                                        }
                                    }
                                }

                                //otherwise just show the Offline License screen...
                                RxApp.MainThreadScheduler.Schedule(
                                () =>
                                {
                                    // Reached when the internet is down, the server is
                                    // unreachable, or the scan returned a status not handled
                                    // above.
                                    ShowOfflineLicenseInfo(oLicense);
                                });
                            }
                        }
                    }
                }
                catch
                {

                }

                // Re-arms the single-shot timer after every path that did not return, including
                // failures caught by the empty catch.
                _checkLicenseTimer.Start();
            };
            // First arming. The first check runs one interval after this call, not immediately.
            _checkLicenseTimer.Start();
        }

        /// <summary>
        /// Restores the initial window layout: the welcome and activation tabs visible, the other
        /// tabs hidden, the server button selected and the first tab shown.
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
        /// iMsg selects the message and tab shown after the switch. Codes 1 to 7 are handled, and
        /// any other value only performs the switch. endDate is passed to
        /// CreateFreeLicenseAfterExpiredCertPeriod. The timer is stopped but not set to null, so
        /// StartCheckLicenseTimer will not start it again afterwards.
        /// </summary>
        private async void ForceSwitchToFreeEdition(int iMsg, DateTime? endDate = null)
        {
            if (_checkLicenseTimer != null)
            {
                _checkLicenseTimer.Stop();
            }
            // The queued block and the switch below are not sequenced against each other. The
            // switch starts without waiting, and the block itself pauses at UpdateVersion, so tab
            // and visibility settings from both can land in either order.
            RxApp.MainThreadScheduler.Schedule(
            async () =>
            {
                IsVisibleWelcomeTab = false;
                IsVisibleStartTab = false;
                IsVisibleTrialTab = true;
                IsVisibleFreeTab = false;
                StatusInfo = "";
                MainWindowViewModel.Instance.ShowLicenseWindow();
                // Code 7 (switching from a null license with no error) leaves the selected tab as
                // it was.
                if (iMsg != 7)
                {
                    SelectedTabIndex = 4;
                }

                Utils.LogWrite(LogEventType.Debug, "ForceSwitchToFreeEdition - Switching to FREE Edition");

                //reset version...
                await MainWindow.Instance.UpdateVersion(Model.Enum.VersionControl.copyReferences);

                // For the delete case, endDate comes from GetLastActiveLicenseEndDate, so the free
                // license carries the last active license's end date.
                var freeLicense = CreateFreeLicenseAfterExpiredCertPeriod(endDate);
                Utils.LogWrite(LogEventType.Debug, $"Created Free License with end date: {freeLicense.SubscriptionEndString}");


                //force to FreeEdition:
                freeLicense.DeviceType = DEVICE_TYPE.Free;
                // The list is replaced by the single free license, and it becomes both the
                // activated and the selected entry.
                Licenses.Clear();
                var newLicense = new LicenseViewModel(freeLicense);
                Licenses.Add(newLicense);
                ActivatedLicense = newLicense;
                SelectedLicense = newLicense;
                ShowLicenseInfo(freeLicense);

                Tools.NodeTreeViewModel.Instance.CloudPacks.IsVisibleInfoText = true;

                // The cloud packs info text shows whether searching is excluded by the option or
                // still loading.
                if (elvezoOptions.Instance.CPMOption.IsExcludeSearch == true)
                {
                    Tools.NodeTreeViewModel.Instance.CloudPacks.InfoText = "EXCLUDED!";
                }
                else
                {
                    Tools.NodeTreeViewModel.Instance.CloudPacks.InfoText = "Loading...";
                }
                MainWindowViewModel.Instance.IsFreeVersion = true;
                MainWindowViewModel.Instance.TitleInfo = "FREE Edition";
                MainWindowViewModel.Instance.UserShortName = "Fr";
                DateEnded = freeLicense.SubscriptionEndString;

                IsEnableGotItButton = true;
                IsEnabledClose = true;

            });

            // Runs on the caller's thread, right after queuing the block above. The dialogs are
            // awaited, so each case ends only when the user closes its dialog.
            switch (iMsg)
            {
                case 1: //force down to FREE: cloud timer expired
                    IsVisibleTrialTab = false;
                    SelectedTabIndex = 4;
                    MainWindowViewModel.Instance.UserFullName = "Forced Down to FREE Edition";
                    MainWindowViewModel.Instance.UserEmail = "Your Internet connection appears to have issues";
                    await Utils.ShowDialog($"Cloud Offline Certificate Expired:", $"Licenses need to be validated with our License Server, but has failed for many hours.  Check your internet connection and resolve the issue.\n\nYou can still work as elvezo just switched to the FREE Edition.");
                    break;

                case 2:
                    // Only the deleted-file case closes the license view before its dialog. The
                    // other cases leave the window that the queued block opened.
                    CloseView();
                    await Utils.ShowDialog($"Active License File Deleted:", $"elvezo will now run as the FREE Edition until you 'Activate' an new license.");
                    break;

                case 3:  //LAN down to free...
                    MainWindowViewModel.Instance.UserFullName = "LAN License Server Connection Issue:";
                    MainWindowViewModel.Instance.UserEmail = "Report this issue to your IT Admin.";
                    await Utils.ShowDialog($"Switched to FREE Edition:", $"Your temp license LAN.cert file has expired, so elvezo will run as the FREE Edition until you resolve your LAN Server connection issue.");
                    break;

                // The trial-expired case shows no dialog, only the free tab and the status text in
                // the main window.
                case 4:
                    MainWindowViewModel.Instance.UserFullName = "Trial Expired!  Using FREE Edition";
                    MainWindowViewModel.Instance.UserEmail = "'Upgrade' to a Premium Editon for extra features.";
                    IsVisibleTrialTab = false;
                    IsVisibleFreeTab = true;
                    SelectedTabIndex = 3;
                    break;

                case 5:
                    MainWindowViewModel.Instance.UserFullName = "LAN License QTY Used:";
                    MainWindowViewModel.Instance.UserEmail = "All LAN Licenses are 'In Use'.  Contact your IT Admin.";
                    IsVisibleTrialTab = false;
                    IsVisibleFreeTab = true;
                    SelectedTabIndex = 3;
                    await Utils.ShowDialog($"Switched to FREE Edition:", $"All LAN Licenses are 'In Use'.  Contact your IT Admin if this problem persists.");
                    break;
                case 6: //license from certificate doesn't exist on LAN Server...
                    MainWindowViewModel.Instance.UserFullName = "License Doesn't Exist on LLS:";
                    MainWindowViewModel.Instance.UserEmail = "NO License found on LAN License Server.";
                    IsVisibleTrialTab = false;
                    IsVisibleFreeTab = true;
                    SelectedTabIndex = 3;
                    await Utils.ShowDialog($"Switched to FREE Edition:", $"NO License found on LAN Server.  Contact your IT Admin if you see this multiple times.");
                    break;
                // Nothing extra is shown, because a missing license is not treated as an error.
                case 7: //null license - no error...    
                    //do nothing - this just switches to FREE Edition from null license...
                    break;

            }
        }

        /// <summary>
        /// Used when the internet is down and no certificate exists. It stops the timer, reopens
        /// the license window on tab 4 and asks the user to pick another license. The dialog is not
        /// sequenced against the queued UI block.
        /// </summary>
        private async void ChooseAnotherLicense()
        {
            if (_checkLicenseTimer != null)
            {
                _checkLicenseTimer.Stop();
            }
            RxApp.MainThreadScheduler.Schedule(
            () =>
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
            await Utils.ShowDialog($"Internet Down and No .cert Found:", $"Select another license to use OR get your internet working for more options.");
        }

        /// <summary>
        /// Stop, Close and null together are the only way to let StartCheckLicenseTimer build a new
        /// timer later.
        /// </summary>
        public void StopCheckLicenseTimer()
        {
            if (_checkLicenseTimer != null)
            {
                _checkLicenseTimer.Stop();
                _checkLicenseTimer?.Close();

                _checkLicenseTimer = null;
            }
        }


        /// <summary>
        /// Acts only when the active license is a CloudLicense or ChildCloudLicense. It turns that
        /// license into an OfflineLicense certificate on disk and makes it active.
        /// </summary>
        private async void ReplaceOfflineKey()
        {
            if (ActivatedLicense.GetLicense() is CloudLicense || ActivatedLicense.GetLicense() is ChildCloudLicense)
            {
                //check internet and if exists set period to OnlineKey_NoLDB:
                double period = GeneralDataService.Period_OfflineKey;

                // Internet up while the timer saw NoLicenseServer means only the license server is
                // missing. The offline key is then issued immediately, with the
                // Period_OnlineKey_NoLDB length.
                if (await Utils.CheckInternetAsync() == true)
                {
                    period = GeneralDataService.Period_OnlineKey_NoLDB;
                }
                else
                {
                    // With no internet, the first three calls only log and return. For example,
                    // with _pingCount at 0, calls 1 to 3 return and call 4 goes on with
                    // Period_OfflineKey. The counter is reset only when an online license is
                    // restored, so later calls during the same outage go straight on.
                    _pingCount++;
                    Utils.SetMark("Internet is Down!  Ping ... (" + _pingCount.ToString() + ")");
                    if (_pingCount < 4)
                    {
                        return;
                    }
                }

                RxApp.MainThreadScheduler.Schedule(
                () =>
                {
                    // The notice is queued before the certificate is requested, so it appears even
                    // if GetCertKey returns null.
                    Utils.ShowInfoMessage(LogEventType.Informational, "Cloud.key now in Offline Mode", "Your Internet has been down quite sometime now so elvezo is now running via a local Offline License Certificate.  You might want to investigate this problem soon before the next time the Cloud.key needs to check in to our License Servers.  ;-)");
                });

                // The certificate path and key both come from the same active license, so the
                // certificate is written where that license keeps its certificate file.
                OfflineLicense retVal = null;
                string sCertFilePath = "";
                if (ActivatedLicense.GetLicense() is CloudLicense)
                {
                    sCertFilePath = ((CloudLicense)ActivatedLicense.GetLicense()).GetCertFilePath();

                    retVal = ((CloudLicense)ActivatedLicense.GetLicense()).GetCertKey(period);
                }
                else if (ActivatedLicense.GetLicense() is ChildCloudLicense)
                {
                    sCertFilePath = ((ChildCloudLicense)ActivatedLicense.GetLicense()).GetCertFilePath();

                    retVal = ((ChildCloudLicense)ActivatedLicense.GetLicense()).GetCertKey(period);
                }


                if (retVal != null)
                {
                    //this is now an OfflineLicense with the same LoggedInUserID:
                    retVal.GracePeriodEnd = DateTime.Now.AddMinutes(period);
                    // Written before the active license is swapped, so the next timer tick finds
                    // an OfflineLicense and takes the offline branch.
                    retVal.WriteCertKey(sCertFilePath);

                    RxApp.MainThreadScheduler.Schedule(
                    () =>
                    {
                        // Wraps the offline license in a fresh view model that is not added to
                        // Licenses.
                        ActivatedLicense = new LicenseViewModel(retVal);

                        ShowOfflineLicenseInfo(retVal);
                    });
                }

            }
        }

        //refresh available devices
        private void OnRefreshAvailableDevice()
        {
            // Devices are always reloaded. The licenses for the login are refreshed only when
            // LoginId is not empty.
            GetAvailableDevices();
            if (!string.IsNullOrEmpty(LoginId))
            {
                //refresh empty space for Devices:
                EmptyContainerInfo = "Scanning Empty Container...";
                //refresh licenses to devices from WP
                RefreshLicensesFromWP(LoginId);
            }
        }

        /// <summary>
        /// Watches all files directly in the license folder. The three handlers share
        /// IsCreatedWatcherRunning: each returns at once while it is true, and it is set before any
        /// full rescan so that events raised during the rescan are ignored.
        /// </summary>
        private void CreateLicenseFileWatcher()
        {
            _fileSystemWatcher = new FileSystemWatcher();
            _fileSystemWatcher.Path = Utils.GetLicenseFolder();
            _fileSystemWatcher.Filter = "*.*";
            _fileSystemWatcher.IncludeSubdirectories = false;
            _fileSystemWatcher.Deleted += (s, e) =>
            {
                if (IsCreatedWatcherRunning) return;

                // Finds the view model whose LicensePath equals the deleted path, using plain
                // string equality.
                var license = Licenses.Where(x => x.GetLicense().LicensePath == e.FullPath).FirstOrDefault();
                // Deleting a known license that is not active only removes it from the list.
                // Deleting the active license, or an unknown file, leads to a full recheck.
                if (license != null && ActivatedLicense != license)
                {
                    //we deleted a non-active license file...
                    RxApp.MainThreadScheduler.Schedule(
                    () =>
                    {
                        MainWindowViewModel.Instance.BringToForegroundMe();
                        SelectedTabIndex = 4;
                        Licenses.Remove(license);
                    });
                }
                else
                {
                    //was the license file active?...
                    var aLicense = ActivatedLicense?.GetLicense();
                    // Only LAN-type licenses get the delayed check below.
                    var isLANLicense = aLicense is LANLicense || aLicense is CertLANLicense;

                    IsCreatedWatcherRunning = true;

                    // Asks FirstCheckLicense for the licenses now present. None left means a
                    // switch to the free edition with code 2 and the last active end date;
                    // otherwise OnRefresh handles the list. This block clears the gate only in the
                    // empty case.
                    Action doCheck = new Action(() =>
                    {
                        RxApp.MainThreadScheduler.Schedule(
                        () =>
                        {
                            MainWindowViewModel.Instance.BringToForegroundMe();
                            try
                            {
                                //see if we have another license ????
                                FirstCheckLicense((licenses) =>
                                {
                                    if (licenses.Count == 0)
                                    {
                                        var endDt = GetLastActiveLicenseEndDate();
                                        ForceSwitchToFreeEdition(2, endDt);
                                        MainWindowViewModel.Instance.IsFromFileWatcher = true;

                                        MainWindowViewModel.Instance.IsFromFileWatcher = false;
                                        ActivatedLicense = null;
                                        IsCreatedWatcherRunning = false;

                                    }
                                    else if (licenses.Count > 0)
                                    {
                                        OnRefresh(licenses);  //this starts validatecloudlicenses...
                                    }
                                });

                            }
                            catch (Exception ex)
                            {
                                Utils.LogWrite(LogEventType.Error, ex.Message);
                            }
                        });
                    });

                    if (isLANLicense)
                    {
                        //LAN takes longer than 2.5 seconds...
                        RxApp.TaskpoolScheduler.Schedule(TimeSpan.FromSeconds(3),
                          () =>
                          {
                              // If the file exists again after three seconds, it was replaced
                              // rather than removed. The gate is then cleared without any recheck.
                              if (File.Exists(e.FullPath))
                              {
                                  IsCreatedWatcherRunning = false;
                              }
                              else
                              {
                                  doCheck();
                              }
                          });
                    }
                    else
                    {
                        doCheck();
                    }
                }
            };

            // Handles only renames from .xml to .key, compared case-insensitively. These match the
            // renames the Created handler performs itself.
            _fileSystemWatcher.Renamed += (object s, RenamedEventArgs e) =>
            {
                if (IsCreatedWatcherRunning) return;

                if (e.OldFullPath.ToLower().EndsWith(".xml") && e.FullPath.ToLower().EndsWith(".key"))
                {
                    //found license, so just update - no need to rescan...
                    var license = Licenses.Where(x => x.GetLicense().LicensePath == e.OldFullPath).FirstOrDefault();
                    if (license != null)
                    {
                        RxApp.MainThreadScheduler.Schedule(
                        () =>
                        {
                            MainWindowViewModel.Instance.BringToForegroundMe();
                            //close any available window first because it will pickup the old filename if the name changes...
                            SelectedTabIndex = 4;
                            // The path is changed before Update so the view model reads the new
                            // file name.
                            license.GetLicense().LicensePath = e.FullPath;
                            license.Update();
                        });
                    }
                    else
                    {
                        // An unknown renamed key file triggers a full OnRefresh under the gate.
                        // This handler does not clear the gate again.
                        IsCreatedWatcherRunning = true;

                        RxApp.MainThreadScheduler.Schedule(
                        () =>
                        {
                            MainWindowViewModel.Instance.BringToForegroundMe();
                            try
                            {
                                OnRefresh();
                            }
                            catch (Exception ex)
                            {
                                Utils.LogWrite(LogEventType.Error, ex.Message);
                            }
                        });
                    }
                }
            };

            // New .xml files are renamed to .key after a delay, which raises Renamed above. New
            // .key files cause a full rescan if nothing is active, or are otherwise loaded and
            // added to the list without being activated.
            _fileSystemWatcher.Created += (s, e) =>
                {
                    if (IsCreatedWatcherRunning) return;

                    string sFile = e.FullPath;

                    if (Path.GetExtension(sFile).ToLower() == ".xml")
                    {
                        //rename as key if created...
                        System.Timers.Timer t = new System.Timers.Timer();
                        //super short...
                        t.AutoReset = false;
                        // Each created .xml file gets its own one-shot timer, so the rename
                        // happens once, three seconds after creation.
                        t.Interval = 3000;  //three seconds then rename...
                        t.Elapsed += (ss, ee) =>
                        {
                            try
                            {
                                // For example, a created file named a.xml in the license folder is
                                // moved to a.key in the same folder.
                                string sFile1 = sFile.Replace(".xml", ".key");
                                // A failed move, such as a locked file or an existing target, is
                                // ignored and not retried.
                                File.Move(sFile, sFile1);
                                sFile = sFile1;
                            }
                            catch
                            {
                                //ignored
                            }
                        };
                        t.Start();
                    }
                    else if (Path.GetExtension(sFile).ToLower() == ".key")
                    {
                        // A null ActivatedLicense is the state the delete handler leaves after
                        // switching to free, so a new key file then needs a full rescan.
                        if (ActivatedLicense == null)  //needs to rescan - like create free license edition from scratch...
                        {
                            IsCreatedWatcherRunning = true;
                            RxApp.MainThreadScheduler.Schedule(
                                () =>
                                {
                                MainWindowViewModel.Instance.BringToForegroundMe();
                                try
                                {
                                    OnRefresh();
                                }
                                catch (Exception ex)
                                {
                                    Utils.LogWrite(LogEventType.Error, ex.Message);
                                }
                            });
                        }
                        else
                        {
                            RxApp.MainThreadScheduler.Schedule(
                                () =>
                                {
                                    MainWindowViewModel.Instance.BringToForegroundMe();
                                    //this will add, but not activate most likely...
                                    try
                                    {
                                        SelectedTabIndex = 4;
                                        // Only the new file is scanned. A null result adds nothing
                                        // to the list.
                                        var license = LicenseManager.Instance.RescanKeyFile(sFile);
                                        if (license!=null)
                                        {
                                            var newViewmodel = new LicenseViewModel(license);
                                            Licenses.Add(newViewmodel);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        Utils.LogWrite(LogEventType.Error, ex.Message);
                                    }
                                });
                        }

                    }
                };

            // Events start flowing only after all three handlers are attached.
            _fileSystemWatcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Needs CreateLicenseFileWatcher to have run first, because _fileSystemWatcher is used
        /// without a null check. Events are turned off but the watcher is kept, so it can be
        /// re-enabled.
        /// </summary>
        public void StopFileWatcher()
        {
            System.Console.WriteLine("Stop License File Watcher");
            _fileSystemWatcher.EnableRaisingEvents = false;
        }

        #endregion Public Methods
    }
}
