/*
 * Rebuilds the license window's state from a freshly scanned license list. OnRefresh picks one
 * license to activate, wraps every license in a LicenseViewModel, and sets the visible tabs and
 * the application edition. When no license ends up activated, it falls back to the locally stored
 * certificate of a cloud or child-cloud license, and GetCloudLicense chooses which entry supplies
 * that certificate. ChangeLoggedInStatusForTrial and UpdateUserInfoData copy a user's identity
 * into MainWindowViewModel and queue LoadCloudPackItems on the task pool. LoadCloudPackItems
 * fetches pack lists and icons in the background and hands the results to NodeTreeViewModel on the
 * main thread.
 */
using Avalonia.Controls;
using Avalonia.Data.Converters;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.Contracts;
using System.IO;
using System.Linq;
using System.Reactive;
using DynamicData;
using ReactiveUI;
using elvezo.License;
using elvezo.Models;
using FluentAvalonia.UI.Controls;
using elvezo.Model.Enum;
using elvezo.Helper;
using elvezo.Views;
using System.IO.Pipes;
using elvezo.Helper.DataModel;
using elvezo.DM;
using System.Reactive.Concurrency;
using elvezo.Tools;
using System.Runtime.ExceptionServices;
using Avalonia.Media.TextFormatting;
using elvezo.ClickTims;
using System.Runtime.CompilerServices;
using elvezo.Database.DataModel;
using System.ComponentModel;
using elvezo.Model;
using elvezo.ViewModels.Meshers;
using elvezo.ViewModels.Tools;
using elvezo.CPM;
using System.Runtime.InteropServices;
using Avalonia.Input;
using Dock.Model.Mvvm.Controls;
using System.ServiceModel.Syndication;
using elvezo.Helper.Converter;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Text.Json;

namespace elvezo.ViewModels
{
    public partial class LicenseWindowViewModel : ReactiveObject
    {
        /// <summary>
        /// Because the method is async void, callers cannot await it. The awaited internet checks
        /// and dialogs suspend it, so view-model state is only final once the last step has run.
        /// </summary>
        public async void OnRefresh(List<License.License> licenses)
        {
            // Resets the per-refresh flags. IsInUseCloudLicense is set again only in the
            // single-license branch and is read near the end to reselect that entry.
            IsInUseCloudLicense = false;

            bool isCloudKeyServerOffline = false;

            // Clears the previous view models and activation, so nothing from an earlier refresh
            // survives. The scanning indicator stays visible until the closing steps.
            Licenses.Clear();
            ActivatedLicense = null;
            IsVisibleScanning = true;
            IsVisibleWelcomeTab = false;
            IsVisibleLicenseTab = true;

            IsVisibleEndedTab = false;
            IsVisibleKilledTab = false;

            // With an empty list the method shows the message, enables Close and returns early.
            // IsVisibleScanning stays true on this path.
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
            // The stored path is read with Length, so it must not be null. An empty path skips the
            // lookup, and when no license matches, the first license in the list becomes the
            // default.
            var defaultPath = elvezoOptions.Instance.MainOption.LastLicensePath;
            if (defaultPath.Length > 0) {
                defaultLicense = licenses.Where(x => x.LicensePath == defaultPath).FirstOrDefault();
            }
            if (defaultLicense == null) {
                defaultLicense = licenses[0];
            }

            //Activated License is Priority
            if (defaultLicense.LicenseStatus != LICENSE_STATUS.Available) {
                // Example: the stored default is Expired and licenses[2] is the first Available
                // one, so licenses[2] becomes the default. If none is Available, the stored
                // default is kept.
                var al = licenses.Where(x => x.LicenseStatus == LICENSE_STATUS.Available).FirstOrDefault();
                if (al != null) {
                    defaultLicense = al;
                }
            }
            // _SetAsActiveLicense is a one-shot override. It beats every choice above and is
            // cleared right away, so the next refresh goes back to the stored path.
            if (_SetAsActiveLicense != null) {
                defaultLicense = _SetAsActiveLicense;
            }
            _SetAsActiveLicense = null;
            // Cloud and child-cloud licenses go through their own ActivateLicense; every other
            // type is only marked Activated locally.
            if (defaultLicense.LicenseStatus == LICENSE_STATUS.Available) {
                if (defaultLicense is CloudLicense) {
                    ((CloudLicense)defaultLicense).ActivateLicense();
                } else if (defaultLicense is  ChildCloudLicense) {
                    ((ChildCloudLicense)defaultLicense).ActivateLicense();
                } else {
                    defaultLicense.LicenseStatus = LICENSE_STATUS.Activated;
                }
            }
            // Only a license whose status is Activated after that step counts as activated. If
            // ActivateLicense leaves another status, every later step takes the not-activated
            // paths.
            if (defaultLicense.LicenseStatus == LICENSE_STATUS.Activated) {
                activatedLicense = defaultLicense;
            }
            
            if (defaultLicense is FreeLicense)
            {
                // The free edition needs the internet. When the check fails, the user is told and
                // the main window is closed.
                bool isInternetConnected = await elvezo.Helper.Utils.CheckInternetAsync(false);
                if (!isInternetConnected)
                {
                    var result = await Utils.ShowDialog("The Internet Looks Down or Disconnected:", "Sorry but you can't use FREE Version without Internet.", true, false);
                    MainWindowViewModel.Instance.WindowClose();
                }
            }
            
            // Normalizes each license's status before it is wrapped, so the view models show the
            // adjusted values.
            foreach (var lic in licenses)
            {
                if (lic.LicenseStatus == LICENSE_STATUS.NoLicenseServer)
                {
                    isCloudKeyServerOffline = true;
                }

                // A virtual USB license that is Deactivated or Killed is shown as Suspended, so it
                // never reaches the Killed tab branch below.
                if (lic.DeviceType == DEVICE_TYPE.VIRTUAL_USB && (lic.LicenseStatus == LICENSE_STATUS.Deactivated || lic.LicenseStatus == LICENSE_STATUS.Killed))
                {
                    lic.LicenseStatus = LICENSE_STATUS.Suspended;
                }

                if (lic is CloudLicense)
                {
                    if (lic.LicenseStatus == LICENSE_STATUS.NoLicenseServer)
                    {
                        // A cloud license with no reachable license server becomes Offline only
                        // when the internet itself is down; otherwise it keeps NoLicenseServer.
                        var isInternetConnected = await elvezo.Helper.Utils.CheckInternetAsync(true);
                        if (!isInternetConnected)
                            lic.LicenseStatus = LICENSE_STATUS.Offline;
                    }
                } else if (lic is ChildCloudLicense)
                {
                    if (lic.LicenseStatus == LICENSE_STATUS.NoLicenseServer)
                    {
                        var isInternetConnected = await elvezo.Helper.Utils.CheckInternetAsync(true);
                        if (!isInternetConnected)
                            lic.LicenseStatus = LICENSE_STATUS.Offline;
                    }
                }

                // Every license gets a fresh view model. ActivatedLicense is set to the view model
                // whose license is the same reference as activatedLicense.
                var licenseViewModel = new LicenseViewModel(lic);
                Licenses.Add(licenseViewModel);
                if (activatedLicense != null && activatedLicense == lic) {
                    ActivatedLicense = licenseViewModel;
                }
            }
            
            if (activatedLicense != null && activatedLicense.LicenseStatus == LICENSE_STATUS.Activated)
            {
                // Maps the license version to an edition: Sixth and Third give Studio, Fifth gives
                // Controller, Forth gives Mixer, and any other version gives BHRP.
                if (activatedLicense.Version == LICENSE_VERSION.Version_Sixth || activatedLicense.Version == LICENSE_VERSION.Version_Third)
                {
                    MainWindow.Instance.UpdateVersion(VersionControl.Studio, false, false);
                }
                else if (activatedLicense.Version == LICENSE_VERSION.Version_Fifth)
                {
                    MainWindow.Instance.UpdateVersion(VersionControl.Controller, false, false);
                }
                else if (activatedLicense.Version == LICENSE_VERSION.Version_Forth)
                {
                    MainWindow.Instance.UpdateVersion(VersionControl.Mixer, false, false);
                }
                else
                {
                    MainWindow.Instance.UpdateVersion(VersionControl.BHRP, false, false);
                }

                var tLic = activatedLicense as TrialLicense;
                // A trial license uses the trial login path and tabs; any other activated license
                // uses the general login path.
                if (tLic != null)
                {
                    ChangeLoggedInStatusForTrial(tLic);
                    IsVisibleStartTab = false;
                    IsVisibleFreeTab = false;
                    IsVisibleTrialTab = true;
                    IsVisibleWelcomeTab = false;
                    SelectedTabIndex = 2;
                    
                } else
                {
                    ChangeLoggedInStatusForLicense(activatedLicense);
                    IsVisibleStartTab = true;
                    IsVisibleFreeTab = false;
                    IsVisibleTrialTab = false;
                    IsVisibleWelcomeTab = false;
                    SelectedTabIndex = 1;
                }

                // Here defaultLicense is the activated license, so the periodic check starts only
                // for cloud, child-cloud and free licenses.
                if (defaultLicense is CloudLicense || defaultLicense is ChildCloudLicense || defaultLicense is FreeLicense)
                {
                    StartCheckLicenseTimer();
                }
            }
            else if (licenses.Count == 1)
            {
                // Marks a single cloud license that is in use elsewhere, so the closing steps can
                // select its entry in the list.
                if (defaultLicense is CloudLicense
                    && defaultLicense.LicenseStatus == LICENSE_STATUS.InUse)
                {
                    IsInUseCloudLicense = true;
                }
                if (defaultLicense.LicenseStatus == LICENSE_STATUS.Ended && defaultLicense.SubscriptionType == SUBSCRIPTION_TYPE.Timely)
                {
                    // A timed subscription that ended shows the ended tab with the build date, end
                    // date and ID. _EndedLicense is reset to hold only this license.
                    IsVisibleEndedTab = true;
                    SelectedTabIndex = 6;
                    DateOfBuild = elvezo.Helper.Utils.GetBuildDate().ToShortDateString();
                    DateEnded = defaultLicense.SubscriptionEnd.ToShortDateString();

                    IsVisibleKilledTab = false;
                    LicenseId = "LicenseID: " + defaultLicense.LicenseID;
                    _EndedLicense.Clear();
                    _EndedLicense.Add(defaultLicense);
                }
                else if (defaultLicense.LicenseStatus == LICENSE_STATUS.Ended && defaultLicense.SubscriptionType == SUBSCRIPTION_TYPE.Process)
                {
                    // A process subscription that ended marks the trial as ended and forces the
                    // free edition, passing the subscription end date.
                    IsVisibleWelcomeTab = true;

                    IsVisibleStartTab = false;
                    IsVisibleTrialTab = false;
                    IsVisibleFreeTab = false;
                    IsTrialLicenseEnded = true;

                    SelectedTabIndex = 4;

                    ForceSwitchToFreeEdition(4, defaultLicense.SubscriptionEnd);
                }
                else if (defaultLicense.LicenseStatus == LICENSE_STATUS.Expired && defaultLicense.SubscriptionType == SUBSCRIPTION_TYPE.Floating)
                {
                    // An expired floating license opens the welcome, license and activation tabs.
                    IsVisibleWelcomeTab = true;
                    IsVisibleLicenseTab = true;
                    IsVisibleActivationTab = true;
                    SelectedTabIndex = 4;
                }
                else if (defaultLicense.LicenseStatus == LICENSE_STATUS.Deactivated ||
                         defaultLicense.LicenseStatus == LICENSE_STATUS.Killed)
                {
                    // A deactivated or killed license shows the device type, serial and version on
                    // the killed tab.
                    IsVisibleKilledTab = true;
                    SelectedTabIndex = 7;
                    KilledDevice = defaultLicense.DeviceType.ToString();
                    KilledSerial = defaultLicense.DeviceSerial;
                    KilledLicense = defaultLicense.Version.ToString();
                    IsVisibleKilledTab = true;
                    IsVisibleEndedTab = false;
                }
                else if (defaultLicense is CloudLicense || defaultLicense is ChildCloudLicense)
                {
                    // A single cloud or child-cloud license that was not activated changes the
                    // tabs only when the internet is up; otherwise the tabs set earlier stay as
                    // they are.
                    var isInternetConnected = await elvezo.Helper.Utils.CheckInternetAsync(false);
                    if (isInternetConnected)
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
                    // Any other single license opens the license and activation tabs.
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
                // With several licenses and none activated, only the ended and killed tabs are
                // hidden before the selection changes.
                IsVisibleEndedTab = false;
                IsVisibleKilledTab = false;
                SelectedTabIndex = 4;
            }

            if (ActivatedLicense != null)
            {
                // The RSS download is fire-and-forget, and the profile image loads on the task
                // pool, so neither holds up the refresh.
                _ = MainWindowViewModel.Instance.DownloadRSSFeed();

                RxApp.TaskpoolScheduler.Schedule(LoadUserProfileImage);
                // ActivatedLicense is an item of Licenses at this point, so IndexOf finds it.
                SelectedLicenseIdx = Licenses.IndexOf(ActivatedLicense);
            }
            
            IsAllUSBLicense = GetAllNoFoundUSBLicense();

            LicenseViewModel cloudLicenseVM = null;

            if (ActivatedLicense != null)
            {
                ShowLicenseInfo(ActivatedLicense.GetLicense());

                if (ActivatedLicense.GetLicense() is TrialLicense)
                {
                    var tlic = ActivatedLicense.GetLicense() as TrialLicense;
                    int dayLeft;
                    // If RemainDays does not parse, dayLeft stays 0 and the title reads "0 Days
                    // Remaining".
                    int.TryParse(tlic.RemainDays, out dayLeft);
                    if (dayLeft == 1)
                    {
                        MainWindowViewModel.Instance.TitleInfo = "Only One Day Left!";
                    } else
                    {
                        MainWindowViewModel.Instance.TitleInfo = dayLeft.ToString() + " Days Remaining";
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

                // Stores the path so the next refresh picks this license first, through the path
                // lookup at the top.
                elvezoOptions.Instance.MainOption.LastLicensePath = ActivatedLicense.GetLicense().LicensePath;

                IsEnableGotItButton = true;
            }
            else
            {
                //if there is no found REAL LICENSE or no valid license
                //if there is CLOUD LICENSE, get cert file and run
                cloudLicenseVM = GetCloudLicense(Licenses);
                // The fallback runs only when no license was activated and GetCloudLicense finds a
                // cloud or child-cloud entry.
                if (cloudLicenseVM != null)
                {
                    var cloudLicense = cloudLicenseVM.GetLicense();

                    // Only statuses that mean the server could not be reached, or an unknown
                    // status, use the local certificate; any other status skips the fallback.
                    if (cloudLicense.LicenseStatus == LICENSE_STATUS.NoInternet
                        || cloudLicense.LicenseStatus == LICENSE_STATUS.NoLicenseServer
                        || cloudLicense.LicenseStatus == LICENSE_STATUS.Offline
                        || cloudLicense.LicenseStatus == LICENSE_STATUS.UnKnown)
                    {
                        OfflineLicense offlineLicense = null;
                        bool isOfflineExpired = false;
                        string certFilePath = "";

                        // Both license types supply the certificate path and the certificate's
                        // license. The path is kept for the file checks and the rewrite below.
                        var credentialOfflineKey = cloudLicense as CloudLicense;
                        if (credentialOfflineKey != null)
                        {
                            certFilePath = ((License.License)credentialOfflineKey).GetCertFilePath();
                            offlineLicense = credentialOfflineKey.GetCertKey();
                        }
                        else
                        {
                            var child = cloudLicense as ChildCloudLicense;
                            if (child != null)
                            {
                                certFilePath = ((License.License)child).GetCertFilePath();
                                offlineLicense = child.GetCertKey();
                            }
                        }

                        if (offlineLicense != null)
                        {
                            var lastconn = ((License.License)offlineLicense).LastConnected;
                            var gracep = ((License.License)offlineLicense).GracePeriodEnd;
                            // Example: LastConnected 10:00 and GracePeriodEnd 10:01 give a span of
                            // 1 minute, which is under 2. GracePeriodEnd is then moved to now plus
                            // pTime minutes and written back to the certificate file.
                            var timespan = gracep - lastconn;
                            if (timespan.TotalMinutes < 2)
                            {
                                // With the internet up, Period_OnlineKey_NoLDB replaces
                                // Period_OfflineKey as the number of minutes added.
                                double pTime = GeneralDataService.Period_OfflineKey;
                                var isInternetConnected = await elvezo.Helper.Utils.CheckInternetAsync(true);
                                if (isInternetConnected)
                                {
                                    pTime = GeneralDataService.Period_OnlineKey_NoLDB;
                                }
                                ((License.License)offlineLicense).GracePeriodEnd = DateTime.Now.AddMinutes(pTime);
                                ((License.License)offlineLicense).WriteCertKey(certFilePath);
                            }
                            
                            isOfflineExpired = ((License.License)offlineLicense).IsExpired();

                            // An expired certificate forces the free edition and returns, before
                            // the closing steps that hide the scanning indicator and start the
                            // watchers.
                            if (isOfflineExpired)
                            {
                                IsVisibleStartTab = false;
                                IsVisibleFreeTab = false;
                                IsVisibleWelcomeTab = false;
                                    
                                var endeddate = offlineLicense != null ? offlineLicense.SubscriptionEnd : defaultLicense.SubscriptionEnd;
                                ForceSwitchToFreeEdition(1, endeddate);
                                return;
                            }
                            // Copies the certificate's end date and version onto the list entry.
                            // ActivatedLicense then wraps the certificate's license, which is not
                            // an item of Licenses.
                            cloudLicenseVM.DateEnded = ((License.License)offlineLicense).SubscriptionEndString;
                            cloudLicenseVM.Version = ((License.License)offlineLicense).Version;
                            ActivatedLicense = new LicenseViewModel(offlineLicense);
                            // Uses the same version-to-edition mapping as the activated-license
                            // path.
                            if (ActivatedLicense.Version == LICENSE_VERSION.Version_Sixth || ActivatedLicense.Version == LICENSE_VERSION.Version_Third)
                            {
                                MainWindow.Instance.UpdateVersion(VersionControl.Studio, false, false);
                            }
                            else if (ActivatedLicense.Version == LICENSE_VERSION.Version_Fifth)
                            {
                                MainWindow.Instance.UpdateVersion(VersionControl.Controller, false, false);
                            }
                            else if (ActivatedLicense.Version == LICENSE_VERSION.Version_Forth)
                            {
                                MainWindow.Instance.UpdateVersion(VersionControl.Mixer, false, false);
                            }
                            else
                            {
                                MainWindow.Instance.UpdateVersion(VersionControl.BHRP, false, false);
                            }

                            ShowOfflineLicenseInfo(offlineLicense);
                            ChangeLoggedInStatusForLicense(offlineLicense);
                            StartCheckLicenseTimer();
                            
                        }

                        // After the certificate step, the message depends on whether the internet
                        // is reachable.
                        bool isInternetConnected = await elvezo.Helper.Utils.CheckInternetAsync(false);
                        if (isInternetConnected)
                        {
                            if (!isOfflineExpired)
                            {
                                // Shown only when the internet is up but the license servers were
                                // not, and the certificate has not expired.
                                Utils.ShowInfoMessageWithAction(LogEventType.Error, "We can NOT Connect to our License Servers:", "Please make our support staff aware of this if you seeing this message for more than 4 hours.  The cloud license will run fine temporarily using a local certificate in the meantime.", "Contact Support", true, 60000, true, false,
                                                                () => { Utils.OpenUrl("https://vendor.example/my-account/support-tickets/"); return; });
                            }
                        }
                        else
                        {
                            // Offline with a certificate path set but no file at that path, the
                            // user is asked to choose another license and the method returns
                            // before the closing steps.
                            if ((certFilePath != null && certFilePath.Length > 0 && !File.Exists(certFilePath)))
                            {
                                ChooseAnotherLicense();
                                return;
                            }
                            else if (isOfflineExpired)
                            {
                                //The license time is over and we can't update the latest cloud key, so, switch to the Free edition
                                var endeddate = offlineLicense != null ? offlineLicense.SubscriptionEnd : defaultLicense.SubscriptionEnd;
                                ForceSwitchToFreeEdition(1, endeddate);
                                return;
                            }
                            else
                            {
                                // Offline but with a valid certificate, the app keeps running and
                                // only shows a warning.
                                Utils.ShowInfoMessage(LogEventType.Warning, "The Internet Looks Down or Disconnected:", "No worries though...This cloud license will still run on a temp certificate, but make sure to fix your internet connection soon. ", 20000);
                            }
                        }
                    }
                }

                // Both flags are cleared even when the certificate fallback assigned
                // ActivatedLicense.
                IsEnableGotItButton = false;
                IsVisibleStartTab = false;
            }
            // Closing steps, reached unless an earlier branch returned.
            IsVisibleScanning = false;
            StatusInfo = "";
            IsEnabledClose = true;
            IsCreatedWatcherRunning = false;

            // The button text depends on the edition flags held by MainWindowViewModel, not on
            // ActivatedLicense.
            if (MainWindowViewModel.Instance.IsTrialVersion || MainWindowViewModel.Instance.IsFreeVersion)
            {
                GotItButtonText = "Got It!";
            }
            else
            {
                GotItButtonText = "Ready!";
            }

            //if there is no activated license, open license window by itself
            if (ActivatedLicense == null)
            {
                // With no activation, including after the certificate fallback declined, the
                // license window opens on its own.
                MainWindowViewModel.Instance.ShowLicenseWindow();
            }

            RxApp.TaskpoolScheduler.Schedule(LoadMixerDataGridColumnDefinition);

            //Watch deactivated folder whether licenses are default inside
            if (Licenses.Count > 0)
            {
                // Picks out trial licenses with an unknown status, and cloud or child-cloud
                // licenses that are NotFound or Suspended.
                var unKnownLicenses = Licenses.Where(x => (x.GetLicense() is TrialLicense && x.Status == LICENSE_STATUS.UnKnown) || ((x.GetLicense() is CloudLicense || x.GetLicense() is ChildCloudLicense) && ((x.Status == LICENSE_STATUS.NotFound || x.Status == LICENSE_STATUS.Suspended))));
                if (unKnownLicenses != null)
                {
                    string deactivatedFolder = elvezo.Helper.Utils.GetDeactivatedLicenseFolder();
                    // Raising events on the shared watcher is turned off before the background
                    // scan of the deactivated-license folder is scheduled with the current time.
                    _fileSystemWatcher.EnableRaisingEvents = false;
                    RxApp.TaskpoolScheduler.Schedule(() => WatchingNewVersionFile(deactivatedFolder, System.DateTime.Now));
                }
            }

            if (ActivatedLicense != null && !(ActivatedLicense.GetLicense() is FreeLicense) && !(ActivatedLicense.GetLicense() is TrialLicense))
            {
                // The pipe listener starts only for activated licenses that are neither free nor
                // trial, including a certificate-based activation.
                RxApp.TaskpoolScheduler.Schedule(WatchingPipeServerToGetMessage);
            }

            if (IsInUseCloudLicense)
            {
                var cloudLicese = defaultLicense as CloudLicense;
                if (cloudLicese != null)
                {
                    // Matches by reference, so only the view model that wraps this exact cloud
                    // license object is selected.
                    var cvm = Licenses.Where(x => (x.GetLicense() is CloudLicense) && (x.GetLicense() as CloudLicense) == cloudLicese).FirstOrDefault();
                    if (cvm != null)
                    {
                        SelectedLicenseIdx = Licenses.IndexOf(cvm);
                    }
                }
            }

            // IndexOf returns -1 when the item is absent, and no selection may also leave -1, so
            // the first entry is selected instead.
            if (SelectedLicenseIdx == -1)
            {
                SelectedLicenseIdx = 0;
            }
            // A lone license whose device is missing sends the user to the trial tab and hides the
            // welcome tab.
            if (ActivatedLicense == null && Licenses.Count == 1 && Licenses[0].GetLicense().LicenseStatus == LICENSE_STATUS.DeviceMissing)
            {
                OnGoToTrialTab();
                IsVisibleWelcomeTab = false;
            }
        }

        /// <summary>
        /// Returns the entry used for the certificate fallback, in priority order. First a lone
        /// cloud license, then a lone child-cloud license, then the cloud or child-cloud half of a
        /// pair whose other item is free. Then the first cloud or child-cloud entry that has a
        /// certificate key, then the first cloud or child-cloud entry at all. Otherwise it returns
        /// null. Example: [Free, Cloud] returns index 1.
        /// </summary>
        private LicenseViewModel GetCloudLicense(ObservableCollection<LicenseViewModel> licenses)
        {
            if (licenses.Count == 1)
            {
                var cloudLicense = licenses[0].GetLicense() as CloudLicense;
                if (cloudLicense != null)
                {
                    return licenses[0];
                }
            }

            if (licenses.Count == 1)
            {
                var childLicense = licenses[0].GetLicense() as ChildCloudLicense;
                if (childLicense != null)
                {
                    return licenses[0];
                }
            }

            // In a pair, a cloud match is checked before a child-cloud match, and a pair without a
            // free license falls through to the loop.
            if (licenses.Count == 2)
            {
                var cloudLicense1 = licenses[0].GetLicense() as CloudLicense;
                if (cloudLicense1 != null && licenses[1].GetLicense() is FreeLicense)
                {
                    return licenses[0];
                }
                var cloudLicense2 = licenses[1].GetLicense() as CloudLicense;
                if (cloudLicense2 != null && licenses[0].GetLicense() is FreeLicense)
                {
                    return licenses[1];
                }
                var childLicense1 = licenses[0].GetLicense() as ChildCloudLicense;
                if (childLicense1 != null && licenses[1].GetLicense() is FreeLicense)
                {
                    return licenses[0];
                }
                var childLicense2 = licenses[1].GetLicense() as ChildCloudLicense;
                if (childLicense2 != null && licenses[0].GetLicense() is FreeLicense)
                {
                    return licenses[1];
                }
            }

            // Entries without a certificate key are skipped, so one that can actually run offline
            // is preferred.
            foreach (var licVM in licenses)
            {
                var licese = licVM.GetLicense() as CloudLicense;
                if (licese != null)
                {
                    if (!licese.ExistCertKey())
                    {
                        continue;
                    }
                    return licVM;
                }

                var licChildese = licVM.GetLicense() as ChildCloudLicense;
                if (licChildese != null)
                {
                    if (!licChildese.ExistCertKey())
                    {
                        continue;
                    }
                    return licVM;
                }
            }

            // If no entry has a certificate key, the first cloud or child-cloud entry is still
            // returned, so the caller can still detect a missing certificate file.
            var cVM = licenses.Where(x => x.GetLicense() is CloudLicense || x.GetLicense() is ChildCloudLicense).FirstOrDefault();
            if (cVM != null)
            {
                return cVM;
            }

            // With null, the caller skips the certificate fallback entirely.
            return null;
        }

        /// <summary>
        /// Runs on the task pool. Each step has its own try block, so a failure is logged and the
        /// later steps still run. UI changes are sent to the main thread.
        /// </summary>
        private void LoadCloudPackItems(string userID)
        {
            List<CloudPackModel> cplist;
            List<FreeCloudPackModel> freelist = new List<FreeCloudPackModel>();
            PurchasedCPList plist = new PurchasedCPList();
            try
            {
                // Compares now with the stored tick count in hours. Example: a LastCPDate from 30
                // hours ago gives a dif of 30, which is over 24, so fresh data is fetched from the
                // web.
                TimeSpan cTime = TimeSpan.FromTicks(DateTime.Now.Ticks);
                TimeSpan lTime = TimeSpan.FromTicks(elvezoOptions.Instance.MainOption.LastCPDate);
                var dif = cTime.TotalHours - lTime.TotalHours;
                bool isWebDownload = (dif > 24);

                // isWebDownload is passed to each list fetch.
                freelist = CPManager.GetFreeCloudPackData(GetServerName(), isWebDownload);
                
                cplist = CPManager.GetCloudPackData(GetServerName(), isWebDownload);
                
                plist = CPManager.GetPurchasedCPs(userID);


                // The NodeTreeViewModel updates run on the main thread because this method runs on
                // the task pool.
                RxApp.MainThreadScheduler.Schedule(() =>
                {
                    if (freelist != null)
                        NodeTreeViewModel.Instance.LoadFreeCP(freelist);
                    // The purchased list is loaded together with the full pack list.
                    if (plist != null)
                        NodeTreeViewModel.Instance.LoadPurchasedCP(cplist, plist);

                    NodeTreeViewModel.Instance.ReadCloudPacks();
                    NodeTreeViewModel.Instance.ReadPSENode();
                });

                // The timestamp moves only after every fetch above succeeded. After an exception
                // the next call downloads again.
                if (isWebDownload)
                    elvezoOptions.Instance.MainOption.LastCPDate = DateTime.Now.Ticks;

            }
            catch(Exception ex) {
                elvezo.Helper.Utils.LogWrite(ex.Message);
            }

            try
            {
                //app icons path
                string iconFolder = elvezo.Helper.Utils.GetAppCPMIconsPath();
                // Images are downloaded when the icon folder is missing or holds fewer than 20
                // files.
                if (!Directory.Exists(iconFolder) || Directory.GetFiles(iconFolder).Length < 20)
                {
                    CPManager.DownloadImages(GetServerName(), null);
                }
            }
            catch (Exception ex)
            {
                elvezo.Helper.Utils.LogWrite(ex.Message);
            }

            try
            {
                // freelist starts as an empty list, so this check guards only against a null
                // result from GetFreeCloudPackData.
                if (freelist != null)
                {
                    foreach (var item in freelist)
                    {
                        CPManager.DownloadFreeCPIcon(GetServerName(), item.sku, null);
                    }
                }
            }
            catch (Exception ex)
            {
                elvezo.Helper.Utils.LogWrite(ex.Message);
            }

            try
            {
                if (plist != null)
                {
                    // One image is downloaded per purchased pack SKU.
                    foreach (var item in plist.cloudpacks)
                    {
                        CPManager.DownloadPurchasedCPImage(GetServerName(), item.SKU, null);
                    }
                }
            }
            catch (Exception ex)
            {
                elvezo.Helper.Utils.LogWrite(ex.Message);
            }


            // The final refresh runs on the main thread. The info text is hidden unless search
            // exclusion is on, which leaves "EXCLUDED!" showing.
            RxApp.MainThreadScheduler.Schedule(() =>
            {
                try
                {
                    NodeTreeViewModel.Instance.RefreshCPItems();
                    if (!elvezoOptions.Instance.CPMOption.IsExcludeSearch)
                        NodeTreeViewModel.Instance.CloudPacks.IsVisibleInfoText = false;
                }
                catch (Exception ex)
                {
                    elvezo.Helper.Utils.LogWrite(ex.Message);
                }
            });
        }

        /// <summary>
        /// Copies the trial user's identity into the main window, shows a loading or excluded
        /// notice, and queues the pack load for this user on the task pool.
        /// </summary>
        private void ChangeLoggedInStatusForTrial(TrialLicense fl)
        {
            //Email SignIn
            LoginId = fl.UserID;
            UserEmail = fl.UserEmail;

            // The tooltip shows the server name and the email address on two lines.
            MainWindowViewModel.Instance.SignInOutToolTip = string.Format("Server: {0}\nEmail: {1}", GetServerName(), fl.UserEmail);

            // The name fields use the part of the email before the first "@", or the whole string
            // if there is none.
            MainWindowViewModel.Instance.UserFullName = UserEmail.Split("@")[0];
            MainWindowViewModel.Instance.UserName = UserEmail.Split("@")[0];
            MainWindowViewModel.Instance.UserId = "UserID: " + LoginId;
            MainWindowViewModel.Instance.UserEmail = UserEmail;
            // The email must be at least two characters long, otherwise Substring throws.
            MainWindowViewModel.Instance.UserShortName = UserEmail.Substring(0, 2).ToUpper();
            NodeTreeViewModel.Instance.CloudPacks.IsVisibleInfoText = true;
            // The notice text reflects the search-exclusion option. LoadCloudPackItems hides it
            // later unless exclusion is on.
            if (elvezoOptions.Instance.CPMOption.IsExcludeSearch)
                NodeTreeViewModel.Instance.CloudPacks.InfoText = "EXCLUDED!";
            else
                NodeTreeViewModel.Instance.CloudPacks.InfoText = "Loading...";

            // Loading on the task pool keeps the network calls off the UI thread.
            RxApp.TaskpoolScheduler.Schedule(() => {
                
                LoadCloudPackItems(fl.UserID);

            });
        }

        /// <summary>
        /// Performs the same identity and notice updates as the trial path, from an explicit user
        /// ID and email. The same precondition applies: the email must be non-null and at least two
        /// characters long.
        /// </summary>
        private void UpdateUserInfoData(string userId, string email)
        {
            //Email SignIn
            LoginId = userId;
            UserEmail = email;

            MainWindowViewModel.Instance.SignInOutToolTip = string.Format("Server: {0}\nEmail: {1}", GetServerName(), email);

            MainWindowViewModel.Instance.UserFullName = UserEmail.Split("@")[0];
            MainWindowViewModel.Instance.UserName = UserEmail.Split("@")[0];
            MainWindowViewModel.Instance.UserId = "UserID: " + LoginId;
            MainWindowViewModel.Instance.UserEmail = UserEmail;
            MainWindowViewModel.Instance.UserShortName = UserEmail.Substring(0, 2).ToUpper();
            NodeTreeViewModel.Instance.CloudPacks.IsVisibleInfoText = true;
            if (elvezoOptions.Instance.CPMOption.IsExcludeSearch)
                NodeTreeViewModel.Instance.CloudPacks.InfoText = "EXCLUDED!";
            else
                NodeTreeViewModel.Instance.CloudPacks.InfoText = "Loading...";

            // Queues the pack load for this user on the task pool.
            RxApp.TaskpoolScheduler.Schedule(() => {
                LoadCloudPackItems(userId);
            });
        }

    }
}
