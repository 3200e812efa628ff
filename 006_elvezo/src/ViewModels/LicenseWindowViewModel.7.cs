/*
 * Watches the license folder and checks licenses against the licensing server, putting the license
 * window into a killed state when a license fails. The change and rename handlers act only for a
 * non-free, non-trial activated license outside the free app version. The change handler asks
 * CheckKillList, which posts the licensing request info and copies the server's type, status,
 * expiry and subscription onto the license before deciding. Kill and rename results set bound tab
 * properties on RxApp.MainThreadScheduler. OnRefresh moves deactivated, unknown or not-for-device
 * licenses found under the updated folder into the deactivated folder and drops them from
 * Licenses.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using System.IO;
using ReactiveUI;
using System.Reactive;
using System.Reactive.Concurrency;
using Avalonia.Threading;
using System.Reactive.Linq;
using elvezo.License;
using elvezo.Helper;
using System.Threading.Tasks;
using System.Linq;
using System.Threading;
using System.ComponentModel;
using Avalonia;
using System.Net.Http;

namespace elvezo.ViewModels
{
    #region Use this for realtime updates of License window info
    public partial class LicenseWindowViewModel : ReactiveObject
    {
        #region General License Functions
        /// <summary>
        /// Waits FilterInputMs, then checks only when the activated license is not free or trial,
        /// the app is not the free version and isCloudKeyServerOffline is false. A true result from
        /// CheckKillList schedules the kill; anything else changes nothing. Exceptions are written
        /// to the deep log and not rethrown, so they do not escape this async void handler.
        /// </summary>
        private async void _fileSystemWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            Thread.Sleep(UiTimingConstants.FilterInputMs);
            try
            {
                if (ActivatedLicense != null && ActivatedLicense.Type != DEVICE_TYPE.FREE && !MainWindowViewModel.Instance.IsFreeVersion && ActivatedLicense.GetLicense() is not TrialLicense)
                {
                    if(!isCloudKeyServerOffline)
                    {
                        // No purchase-authentication flag is passed, so only the expiration
                        // request can run, and only when no Authenticated entry in Licenses shares
                        // the activated license's Key.
                        bool isKilled = await CheckKillList(ActivatedLicense);
                        if (isKilled)
                        {
                            // The kill body sets bound properties and opens a window, so it is
                            // queued on the main-thread scheduler rather than run on whichever
                            // thread resumes after the await.
                            Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                            {
                                // Events stay off while the license file is deleted, so the
                                // watcher raises nothing for that delete, and are switched back on
                                // once the message is shown.
                                _fileSystemWatcher.EnableRaisingEvents = false;

                                // Kill License
                                var licensePath = ActivatedLicense.LicensePath;
                                // The delete sits between two 300 ms pauses; a failed delete is
                                // ignored and the window still moves to the killed state.
                                try
                                {
                                    Thread.Sleep(300);
                                    File.Delete(licensePath);
                                    Thread.Sleep(300);
                                }
                                catch (Exception) { }

                                Utils.ShowInfoMessage(LogEventType.Error, "Killed License Found:", "One or more licenses on this system was Deactivated in your Account Dashboard already and was just removed.  Go to your 'My Licenses' Page to get a get an updated version.", 12000, false);

                                _fileSystemWatcher.EnableRaisingEvents = true;
                                IsVisibleKilledTab = true;
                                SelectedTabIndex = 7;

                                // These reads dereference ActivatedLicense, so they must stay
                                // ahead of the line that sets it to null.
                                KilledDevice = ActivatedLicense.GetLicense().DeviceType.ToString();
                                KilledSerial = ActivatedLicense.GetLicense().DeviceSerial;
                                KilledLicense = ActivatedLicense.Version.ToString();
                                IsVisibleWelcomeTab = false;
                                IsVisibleStartTab = false;
                                IsVisibleTrialTab = false;
                                IsVisibleFreeTab = false;
                                IsVisibleLicenseTab = true;
                                IsVisibleKilledTab = true;
                                IsVisibleEndedTab = false;

                                //change license options status to Killed
                                var license = Licenses.FirstOrDefault(x => x == ActivatedLicense);
                                // Status becomes Killed and is saved through Update only when the
                                // activated license is still found in Licenses.
                                if (license != null)
                                {
                                    license.Status = LICENSE_STATUS.Killed;
                                    license.Update();
                                }

                                ActivatedLicense = null;
                                MainWindowViewModel.Instance.ShowLicenseWindow();
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                elvezo.Helper.Utils.DeepLogWrite(ex + "| LicenseWindowViewModel._fileSystemWatcher_Changed f");
            }
        }

        //was dropped into updated folder from user computer that it wasnt for
        public void OnRefresh(object context)
        {
            // Deferred query: it is evaluated at Any() below and again by the scheduled foreach,
            // so it reflects Licenses at each of those moments. The path test is a
            // case-insensitive substring check for Globals.Updated anywhere in LicensePath.
            var unKnownLicenses = Licenses.Where(x => ((x.Status == LICENSE_STATUS.Unknown || x.Status == LICENSE_STATUS.NotForDevice) && x.LicensePath.ToLower().Contains(Globals.Updated.ToLower())));
            // Built from the current working directory. Nothing here creates it; if a File.Move
            // into it throws, the catch ignores that and the license is still removed from
            // Licenses.
            string deactivatedFolder = Path.Combine(Directory.GetCurrentDirectory(), Globals.LicenseFolder, Globals.Deactivated);
            //Move to deactivated
            var deactivatedLicenses = Licenses.Where(x => ((x.Status == LICENSE_STATUS.Deactivated) && x.LicensePath.ToLower().Contains(Globals.Updated.ToLower())));
            // Each deactivated license from the updated folder is logged, moved and then removed;
            // the removal is queued on the main-thread scheduler instead of being done inside this
            // loop over a query on Licenses.
            foreach (var license in deactivatedLicenses)
            {
                string sourceFile = license.LicensePath;
                var licenseOut = license.GetLicense();
                LogEventType eventType = LogEventType.Warning;
                elvezo.Helper.Utils.LogWrite(eventType, $"Deactivated License Found: {Path.GetFileName(sourceFile)} | Type: {licenseOut?.GetType().Name} | Status: {license.Status} | SubscriptionType: {licenseOut?.SubscriptionType} | Moving to Deactivated folder.");

                try
                {
                    // The move sits between two FilterInputMs pauses. File.Move does not
                    // overwrite, so a same-named file already in the deactivated folder makes it
                    // throw and the source file stays where it is.
                    Thread.Sleep(UiTimingConstants.FilterInputMs);
                    File.Move(sourceFile, Path.Combine(deactivatedFolder, Path.GetFileName(sourceFile)));
                    Thread.Sleep(UiTimingConstants.FilterInputMs);
                }
                catch (Exception){ }

                //delete from licenses
                Scheduler.Schedule(RxApp.MainThreadScheduler, () => { Licenses.Remove(license); });
            }

            // Any() runs the query once; if something matches, the move loop and the user notice
            // run later on the main-thread scheduler.
            if (unKnownLicenses.Any())
            {
                Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                {
                    // Counts loop passes, including ones whose move failed, so the notice appears
                    // whenever at least one entry matched when the query ran.
                    int unKnownCount = 0;
                    foreach (var unKnownLicense in unKnownLicenses)
                    {
                        string sourceFile = unKnownLicense.LicensePath;
                        var licenseOut = unKnownLicense.GetLicense();
                        LogEventType eventType = LogEventType.Warning;
                        elvezo.Helper.Utils.LogWrite(eventType, $"Incompatible License Found: {Path.GetFileName(sourceFile)} | Type: {licenseOut?.GetType().Name} | Status: {unKnownLicense.Status} | SubscriptionType: {licenseOut?.SubscriptionType} | Moving to Deactivated folder.");

                        try
                        {
                            Thread.Sleep(300);
                            File.Move(sourceFile, Path.Combine(deactivatedFolder, Path.GetFileName(sourceFile)));
                            Thread.Sleep(300);
                        }
                        catch (Exception) { }
                       
                        //delete from licenses
                        Scheduler.Schedule(RxApp.MainThreadScheduler, () => { Licenses.Remove(unKnownLicense); });
                        unKnownCount++;
                    }

                    if (unKnownCount > 0)
                    {
                        Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                        {
                            Utils.ShowInfoMessage(LogEventType.Error, "Incompatible License Found:", "One or more licenses on this system was either created for another computer OR was Deactivated in your Account Dashboard already.   It was just moved the to 'Licenses/Deactivated' folder.", 12000, false);

                            //update have license/welcome view
                            if (Licenses.Count == 0)
                            {
                                // With no licenses left when this later action runs, the view
                                // falls back to the welcome tab at index 0 and hides every other
                                // tab.
                                IsVisibleWelcomeTab = true;
                                IsVisibleStartTab = false;
                                IsVisibleFreeTab = false;
                                IsVisibleTrialTab = false;
                                IsVisibleLicenseTab = false;
                                IsVisibleEndedTab = false;
                                IsVisibleKilledTab = false;
                                SelectedTabIndex = 0;
                            }
                        });
                    }
                    // Raising is switched back on only when unknown licenses were found; this
                    // method itself never switches it off.
                    _fileSystemWatcher.EnableRaisingEvents = true;
                });
            }
        }

        /// <summary>
        /// A rename whose old name contains "&lt;ID&gt;.lic" clears the activated license and shows
        /// the killed tab, with the explanation placed in KilledDevice. For ID 42 an old name of
        /// 42.lic matches, and so does x42.lic, since the test is a substring match. Raising is
        /// switched back on at the end in every case.
        /// </summary>
        private async void _fileSystemWatcher_Renamed(object sender, RenamedEventArgs e)
        {
            Thread.Sleep(UiTimingConstants.FilterInputMs);
            if (ActivatedLicense != null && ActivatedLicense.Type != DEVICE_TYPE.FREE && !MainWindowViewModel.Instance.IsFreeVersion && ActivatedLicense.GetLicense() is not TrialLicense)
            {
                //check if user make a change to license file name - instant kill the license existance
                if (e.OldName != null && e.OldName.Contains($"{ActivatedLicense.ID}.lic"))
                {
                    _fileSystemWatcher.EnableRaisingEvents = false;
                    Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                    {
                        Utils.ShowInfoMessage(LogEventType.Warning, "License Name Changed / Moved", "Your License was found to have been renamed or moved.  This breach is not allowed.  You can only view the ReadMe.txt file.", 12000, false);
                        ActivatedLicense = null;
                        KilledDevice = "Your License was found to have been renamed or moved.  Rebuild in your 'My Licenses' page your Account Dashboard to get a new key.";
                        IsVisibleKilledTab = true;
                        SelectedTabIndex = 7;
                    });
                }
            }
            _fileSystemWatcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Returns true when the license counts as killed. A Key matching an Authenticated entry in
        /// Licenses returns false with no request. Otherwise the request info is posted to the
        /// expiration URL, and a parsed reply with code 200 or 405 overwrites Type, Status, Expires
        /// and Subscribed. With isAutheticatePurchase the license URL is posted too and may decide
        /// early. Otherwise the answer is true for Deactivated or NotForDevice, and false after any
        /// exception.
        /// </summary>
        private async Task<bool> CheckKillList(License.License? license, bool isAutheticatePurchase = false)
        {
            bool unknownLicense = false;
            try
            {
                //check if license is not known
                var test = Licenses.Where(x => x.Key == license.Key && x.Status == LICENSE_STATUS.Authenticated).FirstOrDefault();
                unknownLicense = test == null;
                if (unknownLicense) //dropped into folder by someone else
                {
                    //check for changed in json request
                    try
                    {
                        // Any failure in this first request or its parsing is ignored, leaving the
                        // license fields as they were for the final status check.
                        HttpClient httpClient = HTTP.NewClient();
                        var nv = GetLicensingRequestInfo();            
                        var nvc = new FormUrlEncodedContent(nv);

                        // Make the request
                        var response = await httpClient.PostAsync(Globals.GetLicenseExpirationUrl(), nvc).ConfigureAwait(false);
                        string result = await response.Content.ReadAsStringAsync();
                        int status = (int)response.StatusCode;

                        // Deserialize group reponse
                        var exprObj = Newtonsoft.Json.JsonConvert.DeserializeObject<LicenseLicense>(result);
                        if (exprObj is not null)
                        {
                            if (status == 200)
                            {
                                license.Type = exprObj.license.Type; //override deactivated type
                                license.Status = exprObj.license.Status;
                                license.Expires = exprObj.license.Expires;
                                license.Subscribed = exprObj.license.Subscribed;
                            }
                            else if (status == 405) //new route
                            {
                                license.Type = exprObj.license.Type;
                                license.Status = exprObj.license.Status;
                                license.Expires = exprObj.license.Expires;
                                license.Subscribed = exprObj.license.Subscribed;
                            }
                        }
                    }
                    catch (Exception) { };
                    //Authentication approach before start doing batch and export
                    if (isAutheticatePurchase)
                    {
                        // Failures in this request are not caught locally; they reach the outer
                        // catch, which makes the method return false.
                        using (HttpClient httpClient = HTTP.NewClient())
                        {
                            var httpWebRequest = new Uri($"{Globals.GetLicenseUrl()}");

                            Dictionary<string, string> nv = GetLicensingRequestInfo();

                            var token = await httpClient.PostAsync(httpWebRequest, new FormUrlEncodedContent(nv));
                            var result = await token.Content.ReadAsStringAsync();

                            var response = Newtonsoft.Json.JsonConvert.DeserializeObject<LicenseLicense>(result);
                            if (response is not null)
                            {
                                // Example with a parsed body: 405 with status Expired returns true
                                // and with Authenticated returns false; a 403 returns true; a 200
                                // copies the fields and lets the final status check decide.
                                if ((int)token.StatusCode == 200)
                                {
                                    license.Type = response.license.Type; //override deactivated type
                                    license.Status = response.license.Status;
                                    license.Expires = response.license.Expires;
                                    license.Subscribed = response.license.Subscribed;
                                }
                                else if ((int)token.StatusCode == 405) //new route
                                {
                                    license.Type = response.license.Type;
                                    license.Status = response.license.Status;
                                    license.Expires = response.license.Expires;
                                    license.Subscribed = response.license.Subscribed;

                                    //checks
                                    if (response.license.Status ==  LICENSE_STATUS.Expired)
                                    {
                                        return true;
                                    }
                                    else
                                        return false;
                                }
                                else //non 200 or 405 is dangerous was killed
                                    return true;
                            }
                        }
                    }
                    // Example: a server status of Deactivated or NotForDevice gives true;
                    // Authenticated or Expired reaching this point gives false.
                    if (license.Status == LICENSE_STATUS.Deactivated || license.Status == LICENSE_STATUS.NotForDevice)
                        return true; //was killed yes
                }
            }
            catch (Exception)
            {}
            return false;
        }

        #endregion   
    }
    #endregion
}
