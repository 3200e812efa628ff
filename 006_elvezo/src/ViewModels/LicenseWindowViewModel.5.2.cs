/*
 * Queries a license web service and sets up the license window's tab state. RefreshLicensesFromWP
 * fetches a user's account records on the task pool, collects the 5.x empty containers into
 * EmptyContainers, then posts a summary text to the UI thread. RefreshUserData posts a user id and
 * hands back only the e-mail. FirstCheckLicense runs once at boot: _IsFirstCheckLicense blocks
 * re-entry, local licenses are loaded on the task pool, and on the main thread the window is shown
 * and a tab is picked from the license kinds found. After a one-second pause the license list goes
 * to the callback.
 */
using Avalonia;
using Avalonia.Platform.Storage;
using elvezo.Database;
using elvezo.Helper;
using elvezo.License;
using elvezo.Models;
using FluentAvalonia.UI.Controls;
using FluentAvalonia.UI.Media;
using Newtonsoft.Json.Linq;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using static elvezo.Helper.Utils;

namespace elvezo.ViewModels
{
    public partial class LicenseWindowViewModel : ReactiveObject
    {
        private void RefreshLicensesFromWP(string userId, bool isOnlyEmail = false, Action<string> completedAction = null)
        {
            // Cleared synchronously, before the background request starts, so containers from an
            // earlier call never mix with the new result.
            EmptyContainers.Clear();
            IsVisibleEmptyContainerInfo = true;
            Scheduler.Schedule(RxApp.TaskpoolScheduler, () =>
            {
                // With the proxy turned off, the request goes straight to the server whatever the
                // system proxy settings are.
                var handler = new HttpClientHandler()
                {
                    Proxy = null,
                    UseProxy = false
                };
                var httpclient = new HttpClient(handler);
                string url = "https://www.license-portal.example/wp-json/license";
                try
                {
                    // For example, userId "42" gives
                    // ".../wp-json/license/myaccount?userid=42&from=kc".
                    var newurl = string.Format("{0}/myaccount?userid={1}&from=kc", url, userId);
                    var uri = new Uri(newurl);
                    httpclient.Timeout = TimeSpan.FromMinutes(1);
                    var task = httpclient.GetStringAsync(uri);
                    // Result blocks this task-pool thread for up to the one-minute timeout; a
                    // network or HTTP failure surfaces here and lands in the catch below.
                    string jsonString = task.Result;
                    var jsonobject = JObject.Parse(jsonString);
                    int resultCount = (int)jsonobject.GetValue("result_count");
                    string email = (string)jsonobject.GetValue("email");
                    // In e-mail-only mode the callback runs on this background thread, and the
                    // return skips the container scan, the summary and the trailing empty-string
                    // callback.
                    if (isOnlyEmail)
                    {
                        completedAction?.Invoke(email);
                        return;
                    }
                    if (resultCount > 0)
                    {
                        // "results" is an object keyed by license id, and each property value
                        // holds that license's fields.
                        var results = (JObject)jsonobject.GetValue("results");
                        foreach (var item in results)
                        {
                            string deviceType = (string)item.Value["device_type"];
                            string serial = (string)item.Value["serial"];
                            // Collect empty containers
                            if (deviceType == "(empty)" || serial == "[Available]")
                            {
                                // Only entries whose license number passes Is5xVersion are kept;
                                // empty entries of other versions are ignored.
                                if (License.License.Is5xVersion((string)item.Value["license"]))
                                {
                                    var license = new EmptyContainer();
                                    license.LicenseID = item.Key.Trim();
                                    license.UserID = (string)item.Value["user_id"];
                                    license.Version = License.License.GetVersionFromNumber((string)item.Value["license"]);
                                    license.DeviceType = DEVICE_TYPE.EMPTY_CONTAINER;
                                    var licenseViewModel = new LicenseViewModel(license);
                                    EmptyContainers.Add(licenseViewModel);
                                }
                            }
                        }
                    }
                    // The summary is set on the main thread. With 1 container it reads "1 License
                    // ready to be activated" and with 3 it reads "3 Licenses ...". The info panel
                    // is shown only when there are none.
                    Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                    {
                        if (EmptyContainers.Count == 0)
                        {
                            this.EmptyContainerInfo = "No Empty Container!";
                            this.IsVisibleEmptyContainerInfo = true;
                        }
                        else
                        {
                            this.EmptyContainerInfo = $"{EmptyContainers.Count} License{(EmptyContainers.Count == 1 ? "" : "s")} ready to be activated";
                            this.IsVisibleEmptyContainerInfo = false;
                        }
                    });
                }
                catch
                {
                    // Any failure hides the info panel; containers added before the exception stay
                    // in the collection.
                    Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                    {
                        this.IsVisibleEmptyContainerInfo = false;
                    });
                }
                // Reached after both the success path and the failure path, but not in e-mail-only
                // mode; the empty string only tells the caller the refresh has finished.
                Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                {
                    if (completedAction != null)
                        completedAction("");
                });
            });
        }

        /// <summary>
        /// Fetches the user's e-mail address from the license server.
        /// </summary>
        private void RefreshUserData(string userId, Action<string> completedAction = null)
        {
            // The async lambda invokes the callback from a background context, so callers that
            // touch bound properties must marshal back to the UI thread themselves.
            Scheduler.Schedule(RxApp.TaskpoolScheduler, async () =>
            {
                var url = $"https://www.license-portal.example/wp-json/cp/getdata";
                var input = new List<KeyValuePair<string, string>>();
                input.Add(new KeyValuePair<string, string>("userid", userId));
                try
                {
                    var httpClient = new HttpClient(new HttpClientHandler());
                    // The body is form-encoded as "userid=<id>".
                    var response = await httpClient.PostAsync(url, new FormUrlEncodedContent(input));
                    // A non-success status throws into the outer catch and ends in the
                    // empty-string callback.
                    response.EnsureSuccessStatusCode();
                    var content = await response.Content.ReadAsStringAsync();
                    try
                    {
                        var jsonobject = JObject.Parse(content);
                        // If the "email" field is missing, the Newtonsoft string conversion yields
                        // null, so the callback can receive null rather than "".
                        string email = (string)jsonobject.GetValue("email");
                        completedAction?.Invoke(email);
                        return;
                    }
                    catch
                    {
                    }
                }
                catch
                {
                }
                // Reached only when the request or the parsing failed.
                if (completedAction != null)
                    completedAction("");
                return;
            });
        }

        public void FirstCheckLicense(Action<List<License.License>> completedAction)
        {
            Utils.LogWrite(LogEventType.Information, "Boot (Check License) - 01");

            // A second call made while a check is pending returns at once and never invokes its
            // callback.
            if (this._IsFirstCheckLicense) return;

            Utils.LogWrite(LogEventType.Information, "Boot (Check License) - 02");

            this._IsFirstCheckLicense = true;

            StopCheckLicenseTimer();

            Utils.LogWrite(LogEventType.Information, "Boot (Check License) - 03");

            // A first tab is chosen from the licenses already held: with none it is the welcome
            // tab (index 0) and every other tab is hidden, otherwise index 4. The freshly loaded
            // list overrides this below.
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

            // The Got It button stays disabled in every branch below while the launch is pending.
            this.IsEnableGotItButton = false;

            Scheduler.Schedule(RxApp.TaskpoolScheduler, () =>
            {
                try
                {
                    Utils.LogWrite(LogEventType.Information, "Boot (Check License) - 07");

                    // defaultPath is the last-used license path, or the path of
                    // _SetAsActiveLicense when one is set. Its only use is the "free.key" and
                    // "Trial" substring tests that pick between license kinds.
                    var defaultPath = elvezoOptions.Instance.MainOption.LastLicensePath;
                    if (this._SetAsActiveLicense != null)
                        defaultPath = this._SetAsActiveLicense.LicensePath;
                    var allLicenses = GetLicenses("");

                    Utils.LogWrite(LogEventType.Information, "Boot (Check License) - 08");

                    Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                   {
                       Utils.LogWrite(LogEventType.Information, "Boot (Check License) - 09  Show License Window");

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
                       else if (allLicenses.Count == 1 && allLicenses[0] is FreeLicense || 
                               defaultPath.Contains("free.key") && allLicenses.Where(x => x is FreeLicense).FirstOrDefault() != null)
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
                       else if (allLicenses.Count == 1 && allLicenses[0] is TrialLicense ||
                               defaultPath.Contains("Trial") && allLicenses.Where(x => x is TrialLicense).FirstOrDefault() != null)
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
                           // Every other case falls back to the start tab (index 1) with the Got
                           // It button hidden.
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

                       // Waits one second off the UI thread, then invokes the callback on the main
                       // thread with a new list copied by ToList.
                       Scheduler.Schedule(RxApp.TaskpoolScheduler, () =>
                       {
                           Thread.Sleep(1000);

                           Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                              {
                                  Utils.LogWrite(LogEventType.Information, "Boot (Check License) - 15");

                                  completedAction?.Invoke(allLicenses.ToList());
                              });
                       });

                       // The flag is reset as soon as the delayed callback is scheduled, before it
                       // runs, so another check can start during the one-second wait.
                       this._IsFirstCheckLicense = false;
                   });
                }
                catch (Exception ex)
                {
                    // Covers only the loading and the scheduling on the task pool; resetting the
                    // flag lets a later call retry.
                    this._IsFirstCheckLicense = false;
                    Utils.LogWrite(LogEventType.Information, "Boot (Check License) - 16: Error " + ex.Message);
                }
            });
        }
    }
}
