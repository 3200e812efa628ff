/*
 * Keeps the license window and main window in step with license state: it shows
 * offline-certificate status, loads unassigned license containers and the user's email from web
 * endpoints, and runs the first license check at boot. Network and disk work runs on
 * RxApp.TaskpoolScheduler, and every change to bound properties is sent back through
 * RxApp.MainThreadScheduler. Results go back to callers through optional completedAction
 * callbacks. FirstCheckLicense uses the _IsFirstCheckLicense flag so that only one boot check runs
 * at a time.
 */
using Avalonia.Media;
using elvezo.Helper;
using elvezo.License;
using elvezo.Models;
using Newtonsoft.Json.Linq;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reactive.Concurrency;
using System.Threading;

namespace elvezo.ViewModels
{
    public partial class LicenseWindowViewModel : ReactiveObject
    {
        #region Public Functions
        /// <summary>
        /// The whole body runs on the main thread scheduler because it writes properties of
        /// MainWindowViewModel and the options view model.
        /// </summary>
        private void ShowOfflineLicenseInfo(License.License aLicense)
        {
            Scheduler.Schedule(RxApp.MainThreadScheduler, new Action(delegate ()
            {
                // Non-LAN licenses turn off permissions and the Teams addon in both the session
                // manager and the options view model, so the two stay consistent.
                if (!(aLicense is LANLicense) && !(aLicense is CertLANLicense))
                {
                    Model.Services.UserSessionManager.Instance.SetPermissionsEnabled(false);
                    Model.Services.UserSessionManager.Instance.SetTeamsAddonEnabled(false);
                    ViewModels.Options.TeamsOptionViewModel.Instance.PermissionsEnabled = false;
                    ViewModels.Options.TeamsOptionViewModel.Instance.TeamsAddonEnabled = false;
                    Helper.Utils.DeepLogWrite($"ShowOfflineLicenseInfo: Non-LAN license detected ({aLicense.GetType().Name}), resetting permissions");
                }
                // Time left until the grace period ends; this is negative once the certificate has
                // expired.
                TimeSpan timeElapsed = aLicense.GracePeriodEnd.Subtract(System.DateTime.Now);
                // Both casts truncate toward zero, and numMins is total minutes rather than the
                // remainder after hours.
                int numHours = (int)timeElapsed.TotalHours;
                int numMins = (int)timeElapsed.TotalMinutes;
                string minString = "";
                if (numHours >= 1)
                {
                    // Rounds the hour count up, e.g. 2.5 hours left gives TotalHours 2.5, then 2,
                    // then 3, so the label reads "3 hours"; exactly 1.0 hour reads "2 hours".
                    numHours++;
                    if (numHours > 1)
                        minString = $"Cert. Expires in {numHours} hours";
                    else
                        minString = $"Cert. Expires in {numHours} hour";
                }
                else
                {
                    // Under an hour the minutes are rounded up the same way: 29.4 minutes gives
                    // 29, then 30. At -5 minutes the value is -4, which shows "Cert. Expired!".
                    // Because of truncation, -0.5 minutes gives 0, then 1, and shows "1 minute".
                    numMins++;
                    if (numMins > 1)
                        minString = $"Cert. Expires in {numMins} minutes";
                    else if (numMins == 1)
                        minString = $"Cert. Expires in {numMins} minute";
                    else
                        minString = "Cert. Expired!";
                }
                MainWindowViewModel.Instance.LicenseLabel2 = "License Server CheckIn Failed";
                MainWindowViewModel.Instance.LicenseLabel3 = "Using Offline Certificate";
                MainWindowViewModel.Instance.LicenseLabel4 = minString;
                UpdateServerAddonInfo();

                MainWindowViewModel.Instance.LicenseInfoButtonText = "View Offline License";
                // Opaque ARGB color taken from a packed 32-bit value.
                MainWindowViewModel.Instance.LicenseForeground = new SolidColorBrush() { Color = Color.FromUInt32(0xFFF7DA9B) };
                WriteLicenseInfoToLogFile(false);
            }));
        }

        /// <summary>
        /// In email-only mode the method just returns the account email. Otherwise it rebuilds
        /// EmptyContainers from the account's 5.x licenses that have no device yet and sets the
        /// summary text.
        /// </summary>
        private void RefreshLicensesFromWP(string userId, bool isOnlyEmail = false, Action<string>? completedAction = null)
        {
            // Runs on the calling thread, before the background request starts. The list is then
            // filled from the task pool thread.
            EmptyContainers.Clear();
            this.IsVisibleEmptyContainerInfo = true;

            Scheduler.Schedule(RxApp.TaskpoolScheduler, new Action(delegate ()
            {
                // The handler turns the proxy off, so the request always goes out directly.
                HttpClient client = new HttpClient(new HttpClientHandler
                {
                    Proxy = null,
                    UseProxy = false,
                });
                string url = "https://www.vendor.example/wp-json/license";
                try
                {
                    // userId goes into the query string as given, with no escaping.
                    Uri rssUri = new Uri(string.Format("{0}/myaccount?userid={1}&from=kc", url, userId));
                    client.Timeout = TimeSpan.FromMinutes(1);
                    // Blocks the task pool thread for up to the one-minute timeout. Network, parse
                    // and cast failures all end in the catch below.
                    string result = client.GetStringAsync(rssUri).Result;
                    JObject jo = JObject.Parse(result);
                    int result_cnt = (int)jo.GetValue("result_count");
                    string email = (string)jo.GetValue("email");
                    if (isOnlyEmail)
                    {
                        // The email goes to the callback on the background thread. The return
                        // leaves the whole delegate, so the final completedAction("") below is
                        // skipped in this mode.
                        completedAction?.Invoke(email);
                        return;
                    }

                    if (result_cnt > 0)
                    {
                        // "results" is an object keyed by license id, and each value holds that
                        // license's fields.
                        foreach (KeyValuePair<string, JToken?> item in (JObject)jo.GetValue("results")!)
                        {
                            string? deviceType = (string)item.Value[("device_type")]!;
                            string serial = (string)item.Value[("serial")]!;  //[Available]
                            // A license counts as unassigned when device_type is the literal
                            // "(empty)" or serial is "[Available]".
                            if (deviceType == "(empty)" || serial == "[Available]")
                            {
                                //HubFree, Dock, Trial, Free licenses don't show up in EmptyContainer list.
                                //Only for HUB Licenses version 5
                                if (License.License.Is5xVersion((string)item.Value[("license")]!))
                                {
                                    //because these licenses do not contain any device information right now
                                    var emptyContainer = new LicenseViewModel(new EmptyContainer()
                                    {
                                        LicenseID = item.Key.Trim(),
                                        UserID = (string)item.Value[("user_id")]!,
                                        Version = License.License.GetVersionFromNumber((string)item.Value[("license")]!),
                                        DeviceType = DEVICE_TYPE.UNKNOWN
                                    });
                                    // Added from the task pool thread, not the main thread.
                                    EmptyContainers.Add(emptyContainer);
                                }
                            }
                        }
                    }

                    // Summary text: 1 container gives "1 License ready to be activated" and 3 give
                    // "3 Licenses ...". The info flag is true only when the list is empty.
                    Scheduler.Schedule(RxApp.MainThreadScheduler, new Action(delegate ()
                    {
                        if (EmptyContainers.Count == 0)
                        {
                            this.EmptyContainerInfo = $"No Empty Container!";
                            this.IsVisibleEmptyContainerInfo = true;
                        }
                        else
                        {
                            string plural = EmptyContainers.Count == 1 ? "" : "s";
                            this.EmptyContainerInfo = $"{EmptyContainers.Count} License{plural} ready to be activated";
                            this.IsVisibleEmptyContainerInfo = false;
                        }
                    }));
                }
                catch
                {
                    // On any failure the info text is hidden and the list keeps whatever was added
                    // before the error.
                    Scheduler.Schedule(RxApp.MainThreadScheduler, new Action(delegate ()
                    {
                        this.IsVisibleEmptyContainerInfo = false;
                    }));
                }

                // Reached after both success and failure in normal mode. It is queued after the
                // summary update, so the callback runs after it on the main thread.
                Scheduler.Schedule(RxApp.MainThreadScheduler, new Action(delegate ()
                {
                    if (completedAction != null)
                        completedAction("");
                }));
            }));
        }

        /// <summary>
        /// Posts the user id as a form field and gives the returned email to completedAction, or ""
        /// on any failure. The async delegate is passed as an Action, so nothing awaits it and the
        /// callback runs on whatever thread the continuation resumes on.
        /// </summary>
        private void RefreshUserData(string userId, Action<string>? completedAction = null)
        {
            Scheduler.Schedule(RxApp.TaskpoolScheduler, new Action(async delegate ()
            {
                string url = "https://www.vendor.example/wp-json/cp/getdata";
                List<KeyValuePair<string, string>> param = new List<KeyValuePair<string, string>>();
                param.Add(new KeyValuePair<string, string>("userid", userId));
                try
                {
                    using HttpClient httpClient = new HttpClient();
                    using HttpResponseMessage response = await httpClient.PostAsync(url, new FormUrlEncodedContent(param));
                    // A non-success status throws, and the outer catch turns that into the ""
                    // result.
                    response.EnsureSuccessStatusCode();
                    string result = await response.Content.ReadAsStringAsync();
                    try
                    {
                        JObject jo = JObject.Parse(result);
                        string userEmail = (string)jo.GetValue("email")!;
                        // The return skips the empty-string callback below, so the callback runs
                        // only once.
                        completedAction?.Invoke(userEmail);
                        return;
                    }
                    catch
                    {
                    }
                }
                catch { }
                // An empty string means that the request, the status check or the JSON parsing
                // failed.
                if (completedAction != null)
                    completedAction("");
            }));
        }

        /// <summary>
        /// A second call while a check is running returns at once and its completedAction is never
        /// called.
        /// </summary>
        public void FirstCheckLicense(Action<List<License.License>> completedAction)
        {
            Utils.LogWrite(LogEventType.Information, "Boot (Check License) - 01");
            if (_IsFirstCheckLicense)
                return;

            Utils.LogWrite(LogEventType.Information, "Boot (Check License) - 02");
            // Set before any work is done. It is cleared after the completion is queued, or in the
            // catch on error.
            _IsFirstCheckLicense = true;
            StopCheckLicenseTimer();

            Utils.LogWrite(LogEventType.Information, "Boot (Check License) - 03");
            // Sets a first tab from the licenses already loaded. The scan below replaces this
            // choice once it finishes.
            if (this.Licenses.Count == 0)
            {
                Utils.LogWrite(LogEventType.Information, "Boot (Check License) - 04");
                this.IsVisibleWelcomeTab = true;
                this.IsVisibleStartTab = false;
                this.IsVisibleFreeTab = false;
                this.IsVisibleTrialTab = false;
                this.IsVisibleLicenseTab = false;
                this.IsVisibleEndedTab = false;
                this.IsVisibleKilledTab = false;
                this.SelectedTabIndex = 0;
            }
            else
            {
                Utils.LogWrite(LogEventType.Information, "Boot (Check License) - 05");
                this.SelectedTabIndex = 4;
            }

            Utils.LogWrite(LogEventType.Information, "Boot (Check License) - 06");
            this.IsEnableGotItButton = false;

            Scheduler.Schedule(RxApp.TaskpoolScheduler, new Action(delegate ()
            {
                try
                {
                    Utils.LogWrite(LogEventType.Information, "Boot (Check License) - 07");
                    // Used only for the substring checks below. A license marked as active takes
                    // priority over the last saved path.
                    string defaultPath = elvezoOptions.Instance.MainOption.LastLicensePath;
                    if (this._SetAsActiveLicense != null)
                        defaultPath = this._SetAsActiveLicense.LicensePath;
                    IList<License.License> allLicenses = GetLicenses("");

                    Utils.LogWrite(LogEventType.Information, "Boot (Check License) - 08");
                    Scheduler.Schedule(RxApp.MainThreadScheduler, new Action(delegate ()
                    {
                        Utils.LogWrite(LogEventType.Information, "Boot (Check License) - 09  Show License Window");
                        // The window opens only after the scan, so the tab choice that follows
                        // applies to a visible window.
                        MainWindowViewModel.Instance.ShowLicenseWindow();

                        Utils.LogWrite(LogEventType.Information, "Boot (Check License) - 10");
                        if (allLicenses.Count == 0)
                        {
                            Utils.LogWrite(LogEventType.Information, "Boot (Check License) - 11");
                            this.SelectedTabIndex = 0;
                            this.IsVisibleWelcomeTab = true;
                            this.IsVisibleStartTab = false;
                            this.IsVisibleTrialTab = false;
                            this.IsVisibleFreeTab = false;
                            this.IsVisibleLicenseTab = false;
                            this.IsVisibleEndedTab = false;
                            this.IsVisibleKilledTab = false;
                        }
                        else if ((allLicenses.Count == 1 && allLicenses[0] is FreeLicense)
                            || (defaultPath.Contains(@"free.key")
                            && allLicenses.Where(x => x is FreeLicense).FirstOrDefault() != null))
                        {
                            Utils.LogWrite(LogEventType.Information, "Boot (Check License) - 12");
                            this.SelectedTabIndex = 3;
                            this.IsVisibleWelcomeTab = false;
                            this.IsVisibleStartTab = false;
                            this.IsVisibleTrialTab = false;
                            this.IsVisibleFreeTab = true;
                            this.IsVisibleLicenseTab = true;
                            this.IsStartFreeButtonEnabled = false;
                            this.IsEnableGotItButton = false;
                            this.GotItButtonText = "Launching...";
                        }
                        else if ((allLicenses.Count == 1 && allLicenses[0] is TrialLicense)
                            || (defaultPath.Contains(@"Trial")
                            && (allLicenses).Where(x => x is TrialLicense).FirstOrDefault() != null))
                        {
                            Utils.LogWrite(LogEventType.Information, "Boot (Check License) - 13");
                            this.SelectedTabIndex = 2;
                            this.IsVisibleWelcomeTab = false;
                            this.IsVisibleStartTab = false;
                            this.IsVisibleTrialTab = true;
                            this.IsVisibleFreeTab = false;
                            this.IsVisibleLicenseTab = true;
                            this.IsStartTrialButtonEnabled = false;
                            this.IsEnableGotItButton = false;
                            this.GotItButtonText = "Launching...";
                        }
                        else
                        {
                            // Any other mix of licenses goes to the Start tab with the Got It
                            // button hidden.
                            this.IsVisibleGotItButton = false;
                            Utils.LogWrite(LogEventType.Information, "Boot (Check License) - 14");
                            this.SelectedTabIndex = 1;
                            this.IsVisibleWelcomeTab = false;
                            this.IsVisibleStartTab = true;
                            this.IsVisibleTrialTab = false;
                            this.IsVisibleFreeTab = false;
                            this.IsVisibleLicenseTab = true;
                            this.IsEnableGotItButton = false;
                            this.GotItButtonText = "Launching...";
                        }

                        // Delays the callback by about one second: the task pool thread sleeps,
                        // then the callback runs on the main thread with a copy of the list made
                        // by ToList.
                        Scheduler.Schedule(RxApp.TaskpoolScheduler, new Action(delegate ()
                        {
                            Thread.Sleep(1000);
                            Scheduler.Schedule(RxApp.MainThreadScheduler, new Action(delegate ()
                            {
                                Utils.LogWrite(LogEventType.Information, "Boot (Check License) - 15");
                                completedAction?.Invoke(allLicenses.ToList());
                            }));
                        }));
                        // Cleared right after the delayed callback is queued, so a new check can
                        // start during that one-second wait.
                        this._IsFirstCheckLicense = false;
                    }));
                }
                catch (Exception ex)
                {
                    // This catch covers only the code that runs before the main-thread delegate is
                    // queued. On error it only logs, and completedAction is not called.
                    this._IsFirstCheckLicense = false;
                    Utils.LogWrite(LogEventType.Information, "Boot (Check License) - 16: Error " + ex.Message);
                }
            }));
        }
        #endregion Public Functions
    }
}
