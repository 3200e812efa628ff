/*
 * Rebuilds the license window from a freshly scanned list of licenses, and decides which license
 * runs the app and which edition and tabs are shown. OnRefresh picks a default license: the last
 * used path, otherwise the first entry, otherwise the first Available one, unless a pending
 * _SetAsActiveLicense overrides it. It activates that license and wraps every license in a
 * LicenseViewModel. When nothing ends up activated, it falls back to a cloud license's local
 * certificate, chosen by GetCloudLicense. Follow-up work is queued on the Rx task pool.
 * ChangeLoggedInStatusForTrial and UpdateUserInfoData push the signed-in identity to the main
 * window and start LoadCloudPackItems in the background, which fetches cloud pack data and images
 * and hands tree updates back to the main thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Mail;
using Avalonia.Threading;
using elvezo.CPM;
using elvezo.Database;
using elvezo.Helper;
using elvezo.License;
using elvezo.Model;
using elvezo.Models;
using elvezo.ViewModels.Tools;
using elvezo.Views;
using ReactiveUI;
using static System.Net.Mime.MediaTypeNames;
using elvezo.Model.Enum;
using System.Reactive.Concurrency;
using System.Net.NetworkInformation;

namespace elvezo.ViewModels
{
    public partial class LicenseWindowViewModel : ReactiveUI.ReactiveObject
    {
        /// <summary>
        /// Declared async void, so the caller cannot await it and gets control back at the first
        /// await that does not complete at once, with the window only partly updated. Every path
        /// first resets the window state, then chooses a default license, then picks tabs, and
        /// finally queues background work. The early returns (no licenses, expired offline
        /// certificate, missing certificate file) skip the final cleanup that hides the scanning
        /// indicator.
        /// </summary>
        public async void OnRefresh(List<License.License> licenses)
        {
            // Reset on each refresh; it is set again only in the single-license branch, and only
            // for a cloud license that reports InUse.
            IsInUseCloudLicense = false;

            // The old view models are dropped before rebuilding. ActivatedLicense is later matched
            // by reference to one of the new view models, so a stale one must not survive.
            Licenses.Clear();
            ActivatedLicense = null;

            // While scanning, only the scanning indicator and the license tab are visible; the
            // branches below turn on the tabs that fit the outcome.
            IsVisibleScanning = true;
            IsVisibleWelcomeTab = false;
            IsVisibleStartTab = false;
            IsVisibleTrialTab = false;
            IsVisibleFreeTab = false;
            IsVisibleLicenseTab = true;
            IsVisibleEndedTab = false;
            IsVisibleKilledTab = false;

            var isCloudKeyServerOffline = false;
            // With an empty list, the method shows a message, enables closing and returns.
            // IsVisibleScanning stays true because the cleanup near the end is never reached.
            if (licenses.Count == 0)
            {
                StatusInfo = "No Licenses Found!";
                GotItButtonText = "Got It!";
                IsEnabledClose = true;
                return;
            }
            IsTrialLicenseEnded = false;
            StatusInfo = "Scanning Licenses...";
            GotItButtonText = "Launching...";

            License.License defaultLicense = null;
            License.License activatedLicense = null;

            // The last used license path is stored in options and written back near the end once a
            // license is activated, so the same license is preferred on the next refresh.
            var defaultPath = elvezoOptions.Instance.MainOption.LastLicensePath;
            if (defaultPath.Length > 0)
            {
                defaultLicense = licenses.Where(x => x.LicensePath == defaultPath).FirstOrDefault();
            }

            if (defaultLicense == null)
            {
                defaultLicense = licenses[0];
            }

            // A non-Available default gives way to the first Available license. For example, if
            // the remembered license is Expired and the third entry is Available, the third entry
            // becomes the default. If none is Available, the remembered or first license is kept.
            if (defaultLicense.LicenseStatus != LICENSE_STATUS.Available)
            {
                var availableLicense = licenses.Where(x => x.LicenseStatus == License.LICENSE_STATUS.Available).FirstOrDefault();
                if (availableLicense != null)
                {
                    defaultLicense = availableLicense;
                }
            }

            // A license explicitly requested as active wins over every rule above, whatever its
            // status. It is cleared right away so the request applies to one refresh only.
            if (_SetAsActiveLicense != null)
            {
                defaultLicense = _SetAsActiveLicense;
            }
            _SetAsActiveLicense = null;
            
            // Cloud and child cloud licenses run their own ActivateLicense, and the result is read
            // back from LicenseStatus at the next check. Any other license type is simply marked
            // Activated in memory.
            if (defaultLicense.LicenseStatus == LICENSE_STATUS.Available)
            {
                if (defaultLicense is CloudLicense)
                {
                    ((CloudLicense)defaultLicense).ActivateLicense();
                }
                else if (defaultLicense is ChildCloudLicense)
                {
                    ((ChildCloudLicense)defaultLicense).ActivateLicense();
                }
                else
                {
                    defaultLicense.LicenseStatus = License.LICENSE_STATUS.Activated;
                }
            }
            
            // Only a license whose status is Activated after that step counts as activated. A
            // cloud activation that leaves another status means no license is activated on this
            // pass.
            if (defaultLicense.LicenseStatus == LICENSE_STATUS.Activated)
            {
                activatedLicense = defaultLicense;
            }
            
            // The free edition requires a connection. If the internet check fails, a dialog
            // explains why and the main window is closed.
            if (defaultLicense is FreeLicense)
            {
                if (!await Utils.CheckInternetAsync(false))
                {
                    await Utils.ShowDialog("The Internet Looks Down or Disconnected:", "Sorry but you can't use FREE Version without Internet.");
                    MainWindowViewModel.Instance.WindowClose();
                }
            }

            foreach (var lic in licenses)
            {
                if (lic.LicenseStatus == LICENSE_STATUS.NoLicenseServer)
                {
                    isCloudKeyServerOffline = true;
                }

                // For F2 devices, Deactivated and Killed are both turned into Suspended, so those
                // licenses never reach the killed tab. As cloud licenses they can be picked up
                // later by the unknown-license handling.
                if (lic.DeviceType == DEVICE_TYPE.F2)
                {
                    if (lic.LicenseStatus == LICENSE_STATUS.Deactivated || lic.LicenseStatus == LICENSE_STATUS.Killed)
                    {
                        lic.LicenseStatus = LICENSE_STATUS.Suspended;
                    }
                }

                // A cloud license that cannot reach the license server is downgraded to Offline
                // when the general internet check also fails. This separates a server outage from
                // having no connection at all.
                if (lic is CloudLicense || lic is ChildCloudLicense)
                {
                    if (lic.LicenseStatus == LICENSE_STATUS.NoLicenseServer)
                    {
                        // no internet connection
                        if (!await Utils.CheckInternetAsync(true))
                        {
                            lic.LicenseStatus = LICENSE_STATUS.Offline;
                        }
                    }
                }
                // Each license gets its own view model in scan order. The activated one is found
                // by reference equality with the raw license.
                var fvl = new LicenseViewModel(lic);
                Licenses.Add(fvl);

                if (activatedLicense != null && activatedLicense == lic)
                {
                    ActivatedLicense = fvl;
                }
            }

            // Maps the license version to an edition: StudioPro and Pro give Pro, Standard gives
            // Standard, Trial gives Trial, and any other version gives Free.
            if (activatedLicense != null && activatedLicense.LicenseStatus == LICENSE_STATUS.Activated)
            {
                if (activatedLicense.Version == LICENSE_VERSION.StudioPro || activatedLicense.Version == LICENSE_VERSION.Pro)
                {
                    MainWindow.Instance.UpdateVersion(VersionControl.Pro);
                }
                else if (activatedLicense.Version == LICENSE_VERSION.Standard)
                {
                    MainWindow.Instance.UpdateVersion(VersionControl.Standard);
                }
                else if (activatedLicense.Version == LICENSE_VERSION.Trial)
                {
                    MainWindow.Instance.UpdateVersion(VersionControl.Trial);
                }
                else
                {
                    MainWindow.Instance.UpdateVersion(VersionControl.Free);
                }
                // A trial license shows the trial tab (index 2); every other activated license
                // shows the start tab (index 1). Each path first pushes the user identity, which
                // also starts loading cloud packs.
                if (activatedLicense is TrialLicense trialLic)
                {
                    ChangeLoggedInStatusForTrial(trialLic);
                    IsVisibleStartTab = false;
                    IsVisibleFreeTab = false;
                    IsVisibleTrialTab = true;
                    IsVisibleWelcomeTab = false;
                    SelectedTabIndex = 2;
                }
                else
                {
                    ChangeLoggedInStatusForLicense(activatedLicense);
                    IsVisibleStartTab = true;
                    IsVisibleFreeTab = false;
                    IsVisibleTrialTab = false;
                    IsVisibleWelcomeTab = false;
                    SelectedTabIndex = 1;
                }
                // The periodic license check runs only when the default license is a cloud, child
                // cloud or free license.
                if (defaultLicense is CloudLicense || defaultLicense is ChildCloudLicense || defaultLicense is FreeLicense)
                {
                    StartCheckLicenseTimer();
                }
            }
            // If No enable license                                                        
            else if (licenses.Count == 1)
            {
                // With exactly one license and none activated, the tab is chosen from its status
                // in this order: monthly Ended, trial Ended, yearly or standard Expired,
                // Deactivated or Killed, DeviceMissing, then cloud, then anything else.
                if (defaultLicense is CloudLicense && defaultLicense.LicenseStatus == LICENSE_STATUS.InUse)
                {
                    IsInUseCloudLicense = true;
                }
                // An ended monthly subscription opens the ended tab (index 6) with the build date,
                // end date and license ID. The license is kept in _EndedLicense for later actions
                // on that tab.
                if (defaultLicense.LicenseStatus == LICENSE_STATUS.Ended
                    && defaultLicense.SubscriptionType == SUBSCRIPTION_TYPE.Monthly)
                {
                    IsVisibleEndedTab = true;
                    SelectedTabIndex = 6;
                    DateOfBuild = Utils.GetBuildDate().ToShortDateString();
                    DateEnded = defaultLicense.SubscriptionEnd.ToShortDateString();
                    IsVisibleKilledTab = false;
                    LicenseId = "LicenseID: " + defaultLicense.LicenseID;
                    _EndedLicense.Clear();
                    _EndedLicense.Add(defaultLicense);
                }
                else if (defaultLicense.LicenseStatus == LICENSE_STATUS.Ended && defaultLicense.SubscriptionType == SUBSCRIPTION_TYPE.Trial)
                {
                    // An ended trial shows the welcome tab, marks the trial as ended and forces
                    // the free edition, using the trial's subscription end date.
                    IsVisibleWelcomeTab = true;
                    IsVisibleStartTab = false;
                    IsVisibleTrialTab = false;
                    IsVisibleFreeTab = false;
                    IsTrialLicenseEnded = true;
                    SelectedTabIndex = 4;
                    ForceSwitchToFreeEdition(4, defaultLicense.SubscriptionEnd);
                }
                else if (defaultLicense.LicenseStatus == LICENSE_STATUS.Expired && (defaultLicense.SubscriptionType == SUBSCRIPTION_TYPE.Yearly ||
                    defaultLicense.SubscriptionType == SUBSCRIPTION_TYPE.Standard))
                {
                    // Expired yearly or standard licenses open the activation tab at index 4 so
                    // the license can be renewed.
                    IsVisibleWelcomeTab = true;
                    IsVisibleLicenseTab = true;
                    IsVisibleActivationTab = true;
                    SelectedTabIndex = 4;
                }
                else if (defaultLicense.LicenseStatus == LICENSE_STATUS.Deactivated || defaultLicense.LicenseStatus == License.LICENSE_STATUS.Killed)
                {
                    // A deactivated or killed license opens the killed tab (index 7), showing its
                    // device type, serial and version.
                    IsVisibleKilledTab = true;
                    SelectedTabIndex = 7;
                    KilledDevice = defaultLicense.DeviceType.ToString();
                    KilledSerial = defaultLicense.DeviceSerial;
                    KilledLicense = defaultLicense.Version.ToString();
                    IsVisibleKilledTab = true;
                    IsVisibleEndedTab = false;
                }
                else if (defaultLicense.LicenseStatus == LICENSE_STATUS.DeviceMissing)
                {
                    // A missing device shows the trial and activation tabs, but the selected tab
                    // is not changed here; the end of the method may switch to the trial tab.
                    IsVisibleWelcomeTab = false;
                    IsVisibleStartTab = false;
                    IsVisibleTrialTab = true;
                    IsVisibleFreeTab = false;
                    IsVisibleLicenseTab = true;
                    IsVisibleActivationTab = true;
                }
                else if (defaultLicense is CloudLicense || defaultLicense is ChildCloudLicense)
                {
                    // A cloud license with any other status moves to the activation tab only when
                    // the internet is reachable. Otherwise the tab state from the reset is left as
                    // it is.
                    if (await Utils.CheckInternetAsync(false))
                    {
                        IsVisibleWelcomeTab = false;
                        IsVisibleStartTab = false;
                        IsVisibleTrialTab = false;
                        IsVisibleFreeTab = false;
                        IsVisibleLicenseTab = true;
                        IsVisibleActivationTab = true;
                        SelectedTabIndex = 4;
                    }
                }
                else
                {
                    IsVisibleWelcomeTab = false;
                    IsVisibleStartTab = false;
                    IsVisibleTrialTab = false;
                    IsVisibleFreeTab = false;
                    IsVisibleLicenseTab = true;
                    IsVisibleActivationTab = true;
                    SelectedTabIndex = 4;
                }
            }
            else
            {
                // With several licenses and none activated, the activation tab (index 4) is
                // selected. The trial tab is added when any license has a missing device.
                IsVisibleEndedTab = false;
                IsVisibleKilledTab = false;

                if (licenses.Any(x => x.LicenseStatus == License.LICENSE_STATUS.DeviceMissing))
                {
                    IsVisibleTrialTab = true;
                }
                SelectedTabIndex = 4;
            }

            // With an activated license, the RSS feed is requested. Selecting that license in the
            // list runs on the task pool, while the list index is set at once.
            if (ActivatedLicense != null)
            {
                MainWindowViewModel.Instance.DownloadRSSFeed();
                Scheduler.Schedule(RxApp.TaskpoolScheduler, () => { Licenses_OnSelected(ActivatedLicense); });
                SelectedLicenseIdx = Licenses.IndexOf(ActivatedLicense);
            }

            IsAllUSBLicense = GetAllNoFoundUSBLicense();

            if (ActivatedLicense != null)
            {
                // Trial days come from RemainDays. For example, "1" gives "Only One Day Left!" and
                // "5" gives "5 Days Remaining". An unparsable value leaves days at 0, which gives
                // "0 Days Remaining".
                ShowLicenseInfo(ActivatedLicense.GetLicense());

                if (ActivatedLicense.GetLicense() is TrialLicense tl)
                {
                    int.TryParse(tl.RemainDays, out int days);
                    if (days == 1)
                    {
                        MainWindowViewModel.Instance.TitleInfo = "Only One Day Left!";
                    }
                    else
                    {
                        MainWindowViewModel.Instance.TitleInfo = days.ToString() + " Days Remaining";
                    }
                    IsStartTrialButtonEnabled = false;
                    StartTrialButtonText = "--Activated--";
                    MainWindowViewModel.Instance.IsTrialVersion = true;
                }
                else if (ActivatedLicense.GetLicense() is FreeLicense)
                {
                    IsStartFreeButtonEnabled = false;
                    StartFreeButtonText = "--Activated--";
                }
                // Remembering the path feeds the default-license lookup at the start of the next
                // refresh.
                elvezoOptions.Instance.MainOption.LastLicensePath = ActivatedLicense.GetLicense().LicensePath;

                IsEnableGotItButton = true;
            }
            else
            {
                // No license was activated, so the method tries to run a cloud license from its
                // local certificate.
                var cloudLicenseVM = GetCloudLicense(Licenses);
                if (cloudLicenseVM != null)
                {
                    var license = cloudLicenseVM.GetLicense();
                    // These four statuses mean the server could not be reached. Any other status
                    // (for example Expired) skips the certificate fallback.
                    if (license.LicenseStatus == LICENSE_STATUS.NoInternet 
                        || license.LicenseStatus == LICENSE_STATUS.NoLicenseServer 
                        || license.LicenseStatus == LICENSE_STATUS.Offline
                        || license.LicenseStatus == LICENSE_STATUS.UnKnown)
                    {
                        OfflineLicense? offlineLicense = null;
                        bool isOfflineExpired = false;
                        string certFilePath = "";
                        // The certificate path and key come from whichever cloud type the license
                        // is. For other types both keep their defaults, and the certificate branch
                        // is skipped.
                        if (license is CloudLicense cloudLicense)
                        {
                            certFilePath = cloudLicense.GetCertFilePath();
                            offlineLicense = cloudLicense.GetCertKey();
                        }
                        else if (license is ChildCloudLicense childCloudLicense)
                        {
                            certFilePath = childCloudLicense.GetCertFilePath();
                            offlineLicense = childCloudLicense.GetCertKey();
                        }
                        
                        if (offlineLicense != null)
                        {
                            var liveTime = offlineLicense.LastConnected;
                            // The grace period is extended when it ends less than 2 minutes after
                            // the last connection. For example, last connected at 10:00 with a
                            // grace end of 10:01 is a 1-minute gap, so the grace end is reset to
                            // now plus a period and saved to the certificate file. The longer
                            // online period is used when the internet is reachable but the license
                            // server is not.
                            if ((offlineLicense.GracePeriodEnd - liveTime).TotalMinutes < 2)
                            {
                                var period = GeneralDataService.Period_OfflineKey;
                                if (await Utils.CheckInternetAsync(true))
                                {
                                    period = GeneralDataService.Period_OnlineKey_NoLDB;
                                }

                                offlineLicense.GracePeriodEnd = DateTime.Now.AddMinutes(period);
                                offlineLicense.WriteCertKey(certFilePath);
                            }

                            // An expired certificate hides the main tabs and forces the free
                            // edition with the certificate's subscription end. It then returns,
                            // skipping the remaining checks and the final cleanup.
                            isOfflineExpired = offlineLicense.IsExpired(); 
                            if (isOfflineExpired)
                            {
                                IsVisibleStartTab = false;
                                IsVisibleFreeTab = false;
                                IsVisibleWelcomeTab = false;
                                var dt = offlineLicense != null ? offlineLicense.SubscriptionEnd :  defaultLicense.SubscriptionEnd;
                                ForceSwitchToFreeEdition(1, dt);
                                return;
                            }
                            // The cloud entry in the list shows the certificate's end date and
                            // version. A new view model built from the certificate becomes
                            // ActivatedLicense, but it is not added to Licenses.
                            cloudLicenseVM.DateEnded = offlineLicense.SubscriptionEndString;
                            cloudLicenseVM.Version = offlineLicense.Version;
                            ActivatedLicense = new LicenseViewModel(offlineLicense);

                            // Same version-to-edition mapping as for an activated license above,
                            // applied to the certificate's version.
                            if (ActivatedLicense.Version == LICENSE_VERSION.StudioPro || ActivatedLicense.Version == LICENSE_VERSION.Pro)
                            {
                                MainWindow.Instance.UpdateVersion(VersionControl.Pro);
                            }
                            else if (ActivatedLicense.Version == LICENSE_VERSION.Standard)
                            {
                                MainWindow.Instance.UpdateVersion(VersionControl.Standard);
                            }
                            else if (ActivatedLicense.Version == LICENSE_VERSION.Trial)
                            {
                                MainWindow.Instance.UpdateVersion(VersionControl.Trial);
                            }
                            else
                            {
                                MainWindow.Instance.UpdateVersion(VersionControl.Free);
                            }

                            ShowOfflineLicenseInfo(offlineLicense);
                            ChangeLoggedInStatusForLicense(offlineLicense);
                            
                            StartCheckLicenseTimer();
                        }

                        // The internet is up but the license server is not. A warning offers a
                        // support page and is configured to close itself.
                        if (await Utils.CheckInternetAsync(false))
                        {
                            if (!isOfflineExpired)
                            {
                                // For cloud licenses with no license server connection, use temp certificate instead
                                Utils.ShowInfoMessageWithAction(LogEventType.Warning,
                                    "We can NOT Connect to our License Servers:",
                                    "Please make our support staff aware of this if you seeing this message for more than 4 hours.  The cloud license will run fine temporarily using a local certificate in the meantime.",
                                    "Contact Support", true, 60000, isAutoClose: true,
                                    completed: () =>
                                    {
                                        Utils.OpenUrl("https://support.example/my-account/support-tickets/");
                                    });
                            }
                        }
                        else
                        {
                            // If local cert path is not found
                            if (certFilePath != null && certFilePath.Length > 0 && !File.Exists(certFilePath))
                            {
                                ChooseAnotherLicense();
                                return;
                            }                           
                            // An expired certificate without internet forces the free edition and
                            // returns before the temporary-certificate notice is shown.
                            if (isOfflineExpired)
                            {
                                var dt = offlineLicense != null ? offlineLicense.SubscriptionEnd : defaultLicense.SubscriptionEnd;
                                ForceSwitchToFreeEdition(1, dt);
                                return;
                            }
                            Utils.ShowInfoMessage(LogEventType.Information,
                                "The Internet Looks Down or Disconnected:",
                                "No worries though...This cloud license will still run on a temp certificate, but make sure to fix your internet connection soon. ", 20000);
                        }
                    }
                }
                // On the no-activation path the Got It button is disabled and the start tab
                // hidden, even when the certificate fallback set ActivatedLicense.
                IsEnableGotItButton = false;
                IsVisibleStartTab = false;
            }
            

            // Final UI state, reached only by paths without an early return.
            IsVisibleScanning = false;
            StatusInfo = "";
            IsEnabledClose = true;
            IsCreatedWatcherRunning = false;

            // The button text follows the main window's trial and free flags, not the license
            // chosen here.
            if (MainWindowViewModel.Instance.IsTrialVersion || MainWindowViewModel.Instance.IsFreeVersion)
            {
                GotItButtonText = "Got It!";
            }
            else
            {
                GotItButtonText = "Ready!";
            }

            // Without an active license, the license window is shown. If any device is missing,
            // the available devices are refreshed later at background priority on the UI thread.
            if (ActivatedLicense == null)
            {
                MainWindowViewModel.Instance.ShowLicenseWindow();
                if (licenses.Any(x => x.LicenseStatus == License.LICENSE_STATUS.DeviceMissing))
                {
                    Dispatcher.UIThread.Post(() => OnRefreshAvailableDevice(), DispatcherPriority.Background);
                }
            }

            // The CCM flag is set on the task pool and reads ActivatedLicense when the queued
            // action runs, not when it is queued.
            Scheduler.Schedule(RxApp.TaskpoolScheduler, () => { MainWindowViewModel.Instance.IsEnableCCM = ActivatedLicense != null ? true : false; });
            if (Licenses.Count > 0)
            {
                // Selects trial licenses with UnKnown status and cloud or child cloud licenses
                // that are NotFound or Suspended, including F2 licenses suspended above. The LINQ
                // query is deferred, so it is evaluated when the background handler enumerates it.
                var unKnownLicenses = Licenses.Where(x => (x.GetLicense() is TrialLicense && x.Status == LICENSE_STATUS.UnKnown)
                                                || ((x.GetLicense() is CloudLicense || x.GetLicense() is ChildCloudLicense) && (x.Status == LICENSE_STATUS.NotFound || x.Status == LICENSE_STATUS.Suspended)));

                // The file system watcher's events are switched off before the background handling
                // is queued; this method does not switch them back on.
                if (unKnownLicenses != null)
                {
                    var deactivatedFolder = Utils.GetDeactivatedLicenseFolder();
                    _fileSystemWatcher.EnableRaisingEvents = false;
                    Scheduler.Schedule(RxApp.TaskpoolScheduler, () => { HandleNotOfficialLicences(unKnownLicenses, deactivatedFolder); });
                }
            }

            // Automatic data and email sending runs only for an activated license that is neither
            // free nor trial.
            if (ActivatedLicense != null && (!(ActivatedLicense.GetLicense() is FreeLicense) && !(ActivatedLicense.GetLicense() is TrialLicense)))
            {
                Scheduler.Schedule(RxApp.TaskpoolScheduler, () => { AutoSendAllDataAndEmail(); });
            }

            // When the single cloud license is in use elsewhere, the list selects that cloud
            // entry. The match is by reference to the default license.
            if (IsInUseCloudLicense)
            {
                if (defaultLicense is CloudLicense cloudLicese)
                {
                    var cloudLicenseVM = Licenses.Where(x => x.GetLicense() is CloudLicense c && c == cloudLicese).FirstOrDefault();
                    if (cloudLicenseVM != null)
                    {
                        SelectedLicenseIdx = Licenses.IndexOf(cloudLicenseVM);
                    }
                }
            }
            // IndexOf returns -1 when the item is not found, so the selection falls back to the
            // first entry.
            if (SelectedLicenseIdx == -1)
            {
                SelectedLicenseIdx = 0;
            }

            if (ActivatedLicense == null)
            {
                // A single license with a missing device goes straight to the trial tab, and the
                // welcome tab is hidden.
                if (Licenses.Count == 1 && Licenses[0].GetLicense().LicenseStatus == LICENSE_STATUS.DeviceMissing)
                {
                    OnGoToTrialTab();
                    IsVisibleWelcomeTab = false;
                }
            }

        }

        /// <summary>
        /// Picks the cloud license to run from its local certificate, in priority order. First is a
        /// sole cloud or child cloud license, then the cloud entry of a pair whose other entry is
        /// free (for example, [Free, Cloud] returns index 1). After that comes the first cloud
        /// license with a certificate key, then the first cloud license of either kind. Returns
        /// null when there is none.
        /// </summary>
        private LicenseViewModel GetCloudLicense(ObservableCollection<LicenseViewModel> licenses)
        {
            if (licenses.Count == 1 && licenses[0].GetLicense() is CloudLicense)
            {
                return licenses[0];
            }
            if (licenses.Count == 1 && licenses[0].GetLicense() is ChildCloudLicense)
            {
                return licenses[0];
            }
            if (licenses.Count == 2)
            {
                if (licenses[0].GetLicense() is CloudLicense && licenses[1].GetLicense() is FreeLicense)
                {
                    return licenses[0];
                }
                if (licenses[1].GetLicense() is CloudLicense && licenses[0].GetLicense() is FreeLicense)
                {
                    return licenses[1];
                }
                if (licenses[0].GetLicense() is ChildCloudLicense && licenses[1].GetLicense() is FreeLicense)
                {
                    return licenses[0];
                }
                if (licenses[1].GetLicense() is ChildCloudLicense && licenses[0].GetLicense() is FreeLicense)
                {
                    return licenses[1];
                }
            }

            // Cloud entries without a certificate key are skipped here but can still be returned
            // by the fallback query below.
            foreach (var item in licenses)
            {
                if (item.GetLicense() is CloudLicense cloudLicese)
                {
                    if (cloudLicese.ExistCertKey())
                    {
                        return item;
                    }
                    continue;
                }

                if (item.GetLicense() is ChildCloudLicense childCloudLicense)
                {
                    if (childCloudLicense.ExistCertKey())
                    {
                        return item;
                    }
                    continue;
                }
            }

            var l = licenses.Where(x => x.GetLicense() is CloudLicense || x.GetLicense() is ChildCloudLicense).FirstOrDefault();
            if (l != null)
            {
                return l;
            }

            return null;
        }

        /// <summary>
        /// Runs on the task pool, queued from the login status methods. Each download step has its
        /// own try block, so a failure in one step is logged and the later steps still run.
        /// </summary>
        private void LoadCloudPackItems(string userID)
        {
            // In Background Thread
            List<CloudPackModel>? cplist;
            // Both lists start as empty instances, so the later checks still have values when a
            // fetch throws before assigning them.
            List<FreeCloudPackModel>? freelist = new();
            PurchasedCPList? plist = new();
            try
            {
                var datetime_now = TimeSpan.FromTicks(DateTime.Now.Ticks);
                var datetime_old = TimeSpan.FromTicks(elvezoOptions.Instance.MainOption.LastCPDate);
                // A refresh is forced when more than 24 hours have passed since the last fetch.
                // For example, a fetch 30 hours ago gives 30 > 24, so it is forced.
                var isForced = datetime_now.TotalHours - datetime_old.TotalHours > 24;
                freelist = CPManager.GetFreeCloudPackData(GetServerName(), isForced);
                cplist = CPManager.GetCloudPackData(GetServerName(), isForced);
                plist = CPManager.GetPurchasedCPs(userID);

                // Tree updates run on the main thread. Purchased packs are loaded only when the
                // purchased list is present, and they are matched against the full cloud pack
                // list.
                Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                {
                    if (freelist != null)
                    {
                        NodeTreeViewModel.Instance.LoadFreeCP(freelist);
                    }
                    if (plist != null)
                    {
                        NodeTreeViewModel.Instance.LoadPurchasedCP(cplist, plist);
                    }
                    NodeTreeViewModel.Instance.ReadCloudPacks();
                    NodeTreeViewModel.Instance.ReadPSENode();
                    NodeTreeViewModel.Instance.ReadSESNode();
                });

                // The timestamp is updated only after every fetch succeeded. If one throws, it
                // stays old and the next call forces again.
                if (isForced)
                {
                    elvezoOptions.Instance.MainOption.LastCPDate = DateTime.Now.Ticks;
                }
            }
            catch (Exception e)
            {
                Utils.LogWrite(e.Message);
            }

            try
            {
                string iconFolder = Utils.GetAppCPMIconsPath();
                // Images are downloaded when the icon folder is missing or has fewer than 20
                // files.
                if (!Directory.Exists(iconFolder) || Directory.GetFiles(iconFolder).Length < 20)
                {
                    // Download the relevant images
                    CPManager.DownloadImages(GetServerName());
                }
            }
            catch (Exception e)
            {
                Utils.LogWrite(e.Message);
            }
            try
            {
                if (freelist != null)
                {
                    foreach (var item in freelist)
                    {
                        CPManager.DownloadFreeCPIcon(GetServerName(), item.sku);
                    }
                }
            }
            catch (Exception e)
            {
                Utils.LogWrite(e.Message);
            }

            try
            {
                if (plist != null)
                {
                    foreach (var item in plist.cloudpacks)
                    {
                        CPManager.DownloadPurchasedCPImage(GetServerName(), item.SKU);
                    }
                }
            }
            catch (Exception e)
            {
                Utils.LogWrite(e.Message);
            }
            
            // Final tree refresh on the main thread. The loading text is hidden unless search
            // exclusion is on, in which case "EXCLUDED!" stays visible.
            Scheduler.Schedule(RxApp.MainThreadScheduler, () => 
            {
                try
                {
                    NodeTreeViewModel.Instance.RefreshCPItems();
                    if (!elvezoOptions.Instance.CPMOption.IsExcludeSearch)
                    {
                        NodeTreeViewModel.Instance.CloudPacks.IsVisibleInfoText = false;
                    }
                }
                catch (Exception e)
                {
                    Utils.LogWrite(e.Message);
                }
            });
        }

        private void ChangeLoggedInStatusForTrial(TrialLicense fl)
        {
            LoginId = fl.UserID;
            UserEmail = fl.UserEmail;
            MainWindowViewModel.Instance.SignInOutToolTip = $"Server: {GetServerName()}\nEmail: {fl.UserEmail}";
            MainWindowViewModel.Instance.UserFullName = UserEmail.Split("@")[0];
            MainWindowViewModel.Instance.UserName = UserEmail.Split("@")[0];
            MainWindowViewModel.Instance.UserId = "UserID: " + LoginId;
            MainWindowViewModel.Instance.UserEmail = UserEmail;
            MainWindowViewModel.Instance.UserShortName = UserEmail.Substring(0, 2).ToUpper();

            NodeTreeViewModel.Instance.CloudPacks.IsVisibleInfoText = true;
            if (elvezoOptions.Instance.CPMOption.IsExcludeSearch)
            {
                NodeTreeViewModel.Instance.CloudPacks.InfoText = "EXCLUDED!";
            }
            else
            {
                NodeTreeViewModel.Instance.CloudPacks.InfoText = "Loading...";
            }

            Scheduler.Schedule(RxApp.TaskpoolScheduler, () => { LoadCloudPackItems(fl.UserID); });
        }

        /// <summary>
        /// Same identity update and cloud pack load as the trial path, but taking the user ID and
        /// email directly instead of from a trial license.
        /// </summary>
        private void UpdateUserInfoData(string userId, string email)
        {
            LoginId = userId;
            UserEmail = email;
            MainWindowViewModel.Instance.SignInOutToolTip = $"Server: {GetServerName()}\nEmail: {email}";
            MainWindowViewModel.Instance.UserFullName = UserEmail.Split("@")[0];
            MainWindowViewModel.Instance.UserName = UserEmail.Split("@")[0];
            MainWindowViewModel.Instance.UserId = "UserID: " + LoginId;
            MainWindowViewModel.Instance.UserEmail = UserEmail;
            MainWindowViewModel.Instance.UserShortName = UserEmail.Substring(0, 2).ToUpper();

            NodeTreeViewModel.Instance.CloudPacks.IsVisibleInfoText = true;
            if (elvezoOptions.Instance.CPMOption.IsExcludeSearch)
            {
                NodeTreeViewModel.Instance.CloudPacks.InfoText = "EXCLUDED!";
            }
            else
            {
                NodeTreeViewModel.Instance.CloudPacks.InfoText = "Loading...";
            }

            Scheduler.Schedule(RxApp.TaskpoolScheduler, () => { LoadCloudPackItems(userId); });
        }
    }
}
