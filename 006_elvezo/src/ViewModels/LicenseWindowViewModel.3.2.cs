/*
 * Runs the license window's activation flows. Trial and free activation open the browser with a
 * state string built from the MAC address, the OS version and a mode suffix. The browser's
 * callback URL comes back through AnalysisURLEvent, which parses it and passes the fields to
 * OnFromBrowserForTrial; that method scans a TrialLicense on a background thread, stores it in
 * _SetAsActiveLicense and then refreshes on the UI thread, where OnRefresh resolves that pending
 * license against a fresh scan. Server sync methods post license IDs, serials and keys and rewrite
 * local key files, with _fileSystemWatcher paused during the writes. Background work runs on
 * RxApp.TaskpoolScheduler, and anything touching bound properties is scheduled back on
 * RxApp.MainThreadScheduler.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using elvezo.Database;
using elvezo.Helper;
using elvezo.License;
using elvezo.Model.Enum;
using elvezo.Models;
using elvezo.OmniletDatas;
using elvezo.Tcp;
using elvezo.Theme;
using DynamicData;
using FluentAvalonia.Styling;
using Microsoft.VisualBasic;
using Newtonsoft.Json.Linq;
using ReactiveUI;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Reactive.Concurrency;
using System.Reflection.Emit;
using System.Security.Policy;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics.Metrics;
using Usb.Events;
using Avalonia;
using SharpHook;
using elvezo.DynamicLoadAssemblies;
using System.ComponentModel;

namespace elvezo.ViewModels
{
    using License = elvezo.License.License;

    public partial class LicenseWindowViewModel : ReactiveObject
    {
        /// <summary>
        /// Toggles between starting the browser authorization and cancelling the wait. The button
        /// text "Cancel" is the only state flag, so the text set here and the comparison must match
        /// exactly. Cancelling only resets the visible prompts; AnalysisURLEvent does not check
        /// this text, so a callback that arrives later is still handled.
        /// </summary>
        private async void OnStartTrial()
        {
            string mac_address = Utils.GetMACAddress();

            // A null or empty MAC aborts the flow, because the MAC is the first part of the state,
            // and the state sent back by the browser later becomes the trial license's MACAddress.
            if (mac_address == null || mac_address == "")
            {
                await Helper.Utils.ShowDialog("We can NOT Start the Trial Version:", "Your system seems to be missing a MAC Address.  Please contact elvezo support and send us your User.log file");
                return;
            }

            if (StartTrialButtonText != "Cancel")
            {
                string os_version = Environment.OSVersion.VersionString;
                // On macOS the runtime reports the version with a "Unix" prefix, and only that
                // word is replaced. For example, "Unix 14.1.0" becomes "macOS  14.1.0", and the
                // leading space is kept.
                if (Utils.IsMacOS())
                {
                    os_version = "macOS " + Environment.OSVersion.VersionString.Replace("Unix", "");
                }
                // The state joins MAC, OS version and a mode suffix with hyphens. OnStartFree and
                // OnAskExtraTrial use the same authorize URL and differ only in this suffix.
                string state = mac_address + "-" + os_version + "-0x2020";
                string URLlink = "https://vendor.example/trial-license/authorize?state=" + state;

                Utils.OpenUrl(URLlink);

                // These assignments drive the bound UI and flip the toggle, so the next click
                // takes the cancel branch.
                StartTrialButtonText = "Cancel";
                StartTrialInfo = "Opening your Web Browser to Authorize...";
                IsVisibleStartTrialInfo = true;
                IsVisibleStartTrialSubInfo = true;
                IsVisibleStartTrialSub2Info =true;
            }
            else
            {
                StartTrialButtonText = "'Activate' Trial License";
                StartTrialInfo = "";
                IsVisibleStartTrialInfo = false;
                IsVisibleStartTrialSubInfo = false;
                IsVisibleStartTrialSub2Info = false;
            }
        }
        /// <summary>
        /// Mirror of OnStartTrial for the free option, with its own button text, info text,
        /// visibility flags and state suffix. The "Cancel" text is again the toggle, and both
        /// branches must restore matching values.
        /// </summary>
        private async void OnStartFree()
        {
            string mac_address = Utils.GetMACAddress();

            if (mac_address == null || mac_address == "")
            {
                await Helper.Utils.ShowDialog("We can NOT Start the FREE Version:", "Your system seems to be missing a MAC Address.  Please contact elvezo support and send us your User.log file");
                return;
            }

            if (StartFreeButtonText != "Cancel")
            {
                string os_version = Environment.OSVersion.VersionString;
                if (Utils.IsMacOS())
                {
                    os_version = "macOS " + Environment.OSVersion.VersionString.Replace("Unix", "");
                }
                string state = mac_address + "-" + os_version + "-0x1010";
                string URLlink = "https://vendor.example/trial-license/authorize?state=" + state;

                Utils.OpenUrl(URLlink);

                StartFreeButtonText = "Cancel";
                StartFreeInfo = "Opening your Web Browser to Authorize...";

                IsVisibleStartFreeInfo = true;
                IsVisibleStartFreeSubInfo = true;
                IsVisibleStartFreeSub2Info = true;
            }
            else
            {
                StartFreeButtonText = "'Activate' FREE License";
                StartFreeInfo = "";

                IsVisibleStartFreeInfo = false;
                IsVisibleStartFreeSubInfo = false;
                IsVisibleStartFreeSub2Info = false;
            }
        }
        /// <summary>
        /// Handles the custom-scheme callback URL. The sub-info prompts for both flows are hidden
        /// first, whatever the URL turns out to be. A free-create callback is rejected with a
        /// message instead of being processed. A trial callback is split on '&amp;', and
        /// RemoveEmptyEntries makes a doubled '&amp;' disappear instead of adding an empty piece.
        /// </summary>
        public void AnalysisURLEvent(string arg)
        {
            IsVisibleStartFreeSubInfo = false;
            IsVisibleStartFreeSub2Info = false;
            IsVisibleStartTrialSubInfo = false;
            IsVisibleStartTrialSub2Info = false;

            if (arg.StartsWith("elvezo://free-create"))
            {
                Utils.ShowMessage(LogEventType.Error, "Free License Authorization Changed:", "Now you need to Start the Trial first and when the days remaining hit ZERO, the FREE License will be activated.");
                return;
            }
            else if (arg.StartsWith("elvezo://trial"))
            {
                Utils.LogWrite(LogEventType.Debug, "AnalysisURLEvent 09");
                string[] split = arg.Split("&", StringSplitOptions.RemoveEmptyEntries);
                // A fresh trial needs exactly 10 pieces, with the fields at indexes 1 to 9; piece
                // 0 is the scheme prefix and is not used. An extension needs 11 pieces with the
                // literal "extends" at index 1, which shifts every field up by one. Any other
                // count, or a wrong marker, is ignored without any message.
                if (split.Length == 10 && split[1] != "extends")
                {
                    Utils.LogWrite(LogEventType.Debug, "AnalysisURLEvent 10");

                    // _IsAnalysisUrl is set only on the fresh-trial path, not for extensions.
                    _IsAnalysisUrl = true;
                    string access_token = split[1];
                    string expires_in = split[2];
                    string token_type = split[3];
                    string scope = split[4];
                    string refresh_token = split[5];
                    string code = split[6];
                    string state = split[7];
                    // A trailing '/' on the state piece is stripped, so the value later stored as
                    // the trial's MACAddress does not end with a slash.
                    if (state.EndsWith("/"))
                    {
                        state = state.Substring(0, state.Length - 1);
                    }
                    string email = split[8];
                    string country = split[9];

                    Utils.LogWrite(LogEventType.Debug, "AnalysisURLEvent 11");
                    OnFromBrowserForTrial(access_token, expires_in, token_type, scope, refresh_token, code, state, email, country);
                    Utils.LogWrite(LogEventType.Debug, "AnalysisURLEvent 12");
                }
                else if (split.Length == 11 && split[1] == "extends")
                {
                    Utils.LogWrite(LogEventType.Debug, "AnalysisURLEvent 13");

                    string access_token = split[2];
                    string expires_in = split[3];
                    string token_type = split[4];
                    string scope = split[5];
                    string refresh_token = split[6];
                    string code = split[7];
                    string state = split[8];
                    if (state.EndsWith("/"))
                    {
                        state = state.Substring(0, state.Length - 1);
                    }
                    string email = split[9];
                    string country = split[10];

                    Utils.LogWrite(LogEventType.Debug, "AnalysisURLEvent 14");
                    // The extension path passes isExtends so OnFromBrowserForTrial leaves the
                    // trial button and info text untouched.
                    OnFromBrowserForTrial(access_token, expires_in, token_type, scope, refresh_token, code, state, email, country, true);
                    Utils.LogWrite(LogEventType.Debug, "AnalysisURLEvent 15");
                }
            }
        }
        private void OnJoinSlackWorkspace()
        {
            // Free-version users get a warning and no link; every other version opens the invite
            // URL.
            if (MainWindowViewModel.Instance.Version == VersionControl.Free)
            {
                Utils.ShowMessage(LogEventType.Warning, "elvezo FREE Doesn't Have Support:", "Sorry the SLACK Workspace is reserved for 'Premium' users only now.");
                return;
            }
            string invite_url = "https://join.slack.com/t/example-workspace/shared_invite/INVITE_CODE_PLACEHOLDER";

            Utils.OpenUrl(invite_url);
        }
        /// <summary>
        /// When isExtends is false, the trial UI first shows the "activating" status. The license
        /// is then built and scanned on the task pool so the network or file work stays off the UI
        /// thread. The new instance is stored as the pending _SetAsActiveLicense, and OnRefresh on
        /// the main thread later swaps it for the equal instance found by the rescan.
        /// </summary>
        public void OnFromBrowserForTrial(string acces_token, string expires_in, string token_type, string scope, string refresh_token, string code, string state, string email, string country, bool isExtends = false)
        {
            if (!isExtends)
            {
                StartTrialInfo = "Connected to License Server:  Activating TRIAL License...";
                StartTrialButtonText = "Cancel";
                IsVisibleStartTrialInfo = true;
                IsVisibleStartTrialSubInfo = false;
            }

            Scheduler.Schedule(RxApp.TaskpoolScheduler, () =>
            {
                TrialLicense trial_license = new TrialLicense();
                // The state echoed back by the callback is stored as the license's MACAddress
                // before Scan is called with the access token.
                trial_license.MACAddress = state;
                trial_license.Scan(acces_token);

                _SetAsActiveLicense = trial_license;
                Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                {
                    // Bound properties and OnRefresh are touched only after switching back to the
                    // main thread.
                    IsVisiblePasteLicenseKey = true;
                    OnRefresh();
                });
            });
        }
        private void UpdateAvailableDevicesInfo()
        {
            // Chooses singular or plural wording from the count. This runs only after the System,
            // USB and cloud entries have all been added, so the count includes the System and
            // cloud entries.
            if (AvailableDevices.Count == 0)
            {
                AvailableDevicesInfo = string.Format("You have NO devices that can used for activation.");
            }
            else if (AvailableDevices.Count == 1)
            {
                AvailableDevicesInfo = string.Format("You have {0} device that can used for activation.", AvailableDevices.Count);
            }
            else
            {
                AvailableDevicesInfo = string.Format("You have {0} devices that can used for activation.", AvailableDevices.Count);
            }
        }
        /// <summary>
        /// Rebuilds the device list in three stages. The System entry is added at once. USB devices
        /// are listed on the task pool. Back on the main thread the USB and iLok entries are
        /// appended, and the cloud entry is inserted at index 0, giving the final order cloud,
        /// System, devices. The try block guards only the scheduling call; exceptions thrown inside
        /// the scheduled lambdas happen later on other threads and are not caught here.
        /// </summary>
        public void GetAvailableDevices()
        {
            AvailableDevices.Clear();

            // A CPU id that is not unique is still listed, but it is marked unavailable, dimmed to
            // 0.5 opacity and has its serial suffixed as a notice.
            DeviceViewModel system = new() { Name = "System", IsAvailable = _cpu_id.IsAvailable };
            if (_cpu_id.IsAvailable)
            {
                system.Serial = _cpu_id.SerialNumber;
            }
            else
            {
                system.Serial = _cpu_id.SerialNumber + " (Not unique to use)";
                system.Opacity = 0.5;
            }
            AvailableDevices.Add(system);

            try
            {
                Scheduler.Schedule(RxApp.TaskpoolScheduler, () =>
                {
                    Utils.LogWrite(LogEventType.Debug, "Boot (GetAvailableUSBDevices) - Start >>>>>>>>>>");
                    // Listing USB devices runs off the UI thread. The resulting list is captured
                    // and only read on the main thread, where the bound AvailableDevices
                    // collection is changed.
                    IList<UsbDevice> usbDevices = UsbEventWatcher.Instance.GetUsbDevices();
                    Utils.LogWrite(LogEventType.Debug, "Boot (GetAvailableUSBDevices) - Ended <<<<<<<<<<");

                    Scheduler.Schedule(RxApp.MainThreadScheduler, async () =>
                    {
                        foreach (var device in usbDevices)
                        {
                            DeviceViewModel item = new DeviceViewModel();

                            // A device counts as iLok when its name contains "iLok" or its type is
                            // exactly "iLok"; every other device is labelled USB.
                            if (device.DeviceName.Contains("iLok") || device.Type == "iLok")
                            {
                                item.Name = "iLok";
                            }
                            else
                            {
                                item.Name = "USB";
                            }

                            item.IsAvailable = true;
                            item.Serial = device.SerialNumber;
                            item.VendorName = device.Vendor != null ? device.Vendor : "";
                            item.ProductName = device.Product != null ? device.Product : "";

                            // Plain USB entries whose DisplayString contains "steinberg", in any
                            // letter case because of ToLower, are left out; iLok entries are
                            // always kept. The check runs after Serial, VendorName and ProductName
                            // have been assigned.
                            if (item.Name != "USB" || !item.DisplayString.ToLower().Contains("steinberg"))
                            {
                                AvailableDevices.Add(item);
                            }
                        }
                        // The cloud entry is added only after the internet check finishes. When
                        // offline it is still shown, but dimmed and marked unavailable, so the
                        // list length is the same either way.
                        bool isConnected = await Utils.CheckInternetAsync(false);
                        if (isConnected)
                        {
                            AvailableDevices.Insert(0, new DeviceViewModel { Name = "Cloud License", Serial = "", IsAvailable = true });
                        }
                        else
                        {
                            AvailableDevices.Insert(0, new DeviceViewModel { Name = "Cloud License (No Internet)", Serial = "", Opacity = 0.5, IsAvailable =false });
                        }

                        UpdateAvailableDevicesInfo();
                    });
                });
            }
            catch (Exception e)
            {
                Utils.LogWrite(LogEventType.Error, e.Message);
            }
        }
        private void OnRefreshEmptyContainer()
        {

        }
        private void OnGotoMyLicensePage()
        {
            Utils.OpenUrl("https://vendor.example/my-account/my-licenses/");
        }
        /// <summary>
        /// Checks many licenses in one request. Each license adds three indexed form fields; for
        /// two licenses that is license_ids[0], serials[0], license_keys[0], license_ids[1],
        /// serials[1], license_keys[1]. The calls use .Result, so the calling thread blocks until
        /// the server answers. Returns the IDs of licenses whose key files were rewritten; any HTTP
        /// or parse exception is caught, so the caller then gets whatever list was built so far,
        /// often empty.
        /// </summary>
        async private Task<List<string>> CheckBulkUpdateLicenses(License[] licenses)
        {
            string url = "https://vendor.example/trial-license/multi-check";
            List<string> result = new List<string>();
            List<KeyValuePair<string, string>> keyValues = new List<KeyValuePair<string, string>>();

            for (int i = 0; i < licenses.Length; i++)
            {
                keyValues.Add(new KeyValuePair<string, string>("license_ids[" + i.ToString() + "]", licenses[i].LicenseID));
                keyValues.Add(new KeyValuePair<string, string>("serials[" + i.ToString() + "]", licenses[i].DeviceSerial));
                keyValues.Add(new KeyValuePair<string, string>("license_keys[" + i.ToString() + "]", licenses[i].License_Key));
            }
            try
            {
                HttpClientHandler clientHandler = new HttpClientHandler();
                var client = new HttpClient(clientHandler);
                var post = client.PostAsync(url, new FormUrlEncodedContent(keyValues));
                post.Result.EnsureSuccessStatusCode();

                var body = post.Result.Content.ReadAsStringAsync().Result;

                try
                {
                    // The file watcher is switched off while key files are rewritten, so these
                    // writes do not trigger its handling, and it is switched on again after the
                    // loop.
                    _fileSystemWatcher.EnableRaisingEvents = false;

                    JArray array = JArray.Parse(body);
                    foreach (JToken tok in array)
                    {
                        JObject jo = (JObject)tok;

                        int status = (int)jo.GetValue("status");
                        string license_id = (string)jo.GetValue("id");
                        // Each response object is matched to an input license by its "id" field.
                        License license = licenses.Where(x => x.LicenseID == license_id).FirstOrDefault();

                        // Only entries with status 314 change anything. Each one waits one second,
                        // sets MachineName from the response and then writes the returned key to
                        // that license's own LicensePath.
                        if (status == 314)
                        {
                            Thread.Sleep(1000);

                            string license_key = (string)jo.GetValue("result");
                            license.MachineName = (string)jo.GetValue("machine_name");

                            license.WriteLicenseInfo(license.LicensePath, license_key);

                            result.Add(license_id);
                        }
                    }
                    _fileSystemWatcher.EnableRaisingEvents = true;
                    // The notice is shown only when at least one file was rewritten. It is
                    // scheduled on the main thread because this method may run on a background
                    // thread.
                    if (result.Count > 0)
                    {
                        Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                        {
                            Utils.ShowInfoMessage(LogEventType.Information, "Updated License Found:", "Your Local License.key file was just updated.", 0, false, true);
                        });
                    }
                }
                catch (Exception ex)
                {
                    Debug.WriteLine(ex.Message);
                }
            }
            catch (HttpRequestException)
            {
            }
            catch (Exception)
            {
            }

            return result;
        }
        /// <summary>
        /// Checks one license, posting the same three fields without indexes, and blocks on
        /// .Result. The returned tuple says whether anything was written, plus a message. Only
        /// statuses 314, 312, 200 and 333 are handled; any other status, an HTTP failure or a parse
        /// error falls through to the generic failure at the end. isShowInfo silences only the 312
        /// and 333 popups, and the 314 notice is always shown.
        /// </summary>
        public (bool is_updated, string info) CheckUpdateLicense(License license, bool isShowInfo = true)
        {
            string url = "https://vendor.example/trial-license/check";
            List<KeyValuePair<string, string>> keyValues = new List<KeyValuePair<string, string>>();

            keyValues.Add(new KeyValuePair<string, string>("license_id", license.LicenseID));
            keyValues.Add(new KeyValuePair<string, string>("serial", license.DeviceSerial));
            keyValues.Add(new KeyValuePair<string, string>("license_key", license.License_Key));

            try
            {
                HttpClientHandler clientHandler = new HttpClientHandler();
                var client = new HttpClient(clientHandler);
                var post = client.PostAsync(url, new FormUrlEncodedContent(keyValues));
                post.Result.EnsureSuccessStatusCode();

                var body = post.Result.Content.ReadAsStringAsync().Result;


                try
                {
                    JObject jObject = JObject.Parse(body);
                    int status = (int)jObject.GetValue("status");

                    // Status 314 updates the in-memory UserID, MachineName and License_Key and
                    // rewrites the file. The watcher is paused, with a one-second sleep on each
                    // side of the write, and the method returns true.
                    if (status == 314)
                    {
                        _fileSystemWatcher.EnableRaisingEvents = false;
                        Thread.Sleep(1000);

                        string license_key = (string)jObject.GetValue("result");
                        string userid = (string)jObject.GetValue("userid");

                        license.UserID = userid;
                        license.MachineName = (string)jObject.GetValue("machine_name");
                        license.License_Key = license_key;
                        license.WriteLicenseInfo(license.LicensePath, license_key);

                        Thread.Sleep(1000);
                        _fileSystemWatcher.EnableRaisingEvents = true;
                        Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                        {
                            Utils.ShowInfoMessage(LogEventType.Information, "License Update Found:", "The current license was updated successfully.", 0, false, true);
                        });
                        return (true, "The current license was updated successfully.");
                    }
                    else if (status == 312)
                    {
                        // Status 312 writes nothing and returns false, showing an error only when
                        // isShowInfo is set.
                        if (isShowInfo)
                        {
                            Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                            {
                                Utils.ShowInfoMessage(LogEventType.Error, "Syncing License: ", "The current license is not exist the License Database.", 0, false, true);
                            });
                        }
                        return (false, "The current license is not exist the License Database.");
                    }
                    else if (status == 200)
                    {
                        // With status 200 a file is rewritten only when the local UserID is empty.
                        // The UserID and machine name are filled in from the response and the
                        // existing key is written back, returning true; if a UserID is already
                        // present, it returns false without writing.
                        if (string.IsNullOrEmpty(license.UserID))
                        {
                            _fileSystemWatcher.EnableRaisingEvents = false;
                            Thread.Sleep(1000);
                            string userid = (string)jObject.GetValue("userid");
                            license.UserID = userid;
                            license.MachineName = (string)jObject.GetValue("machine_name");
                            license.WriteLicenseInfo(license.LicensePath, license.License_Key);
                            Thread.Sleep(1000);
                            _fileSystemWatcher.EnableRaisingEvents = true;

                            return (true, "The current license is not updated.");
                        }
                        else
                        {
                            return (false, "The current license is not updated.");
                        }
                    }
                    else if (status == 333)
                    {
                        // Status 333 writes nothing and returns false, with an optional warning.
                        if (isShowInfo)
                        {
                            Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                            {
                                Utils.ShowInfoMessage(LogEventType.Warning, "Syncing License:", "The current license was changed, but can NOT be updated.", 0, false, true);
                            });
                        }
                        return (false, "The current license was changed, but can NOT be updated.");
                    }
                }
                catch (Exception ex)
                {
                    Debug.WriteLine(ex.Message);
                }

            }
            catch (HttpRequestException)
            {
            }
            catch (Exception)
            {
            }

            // Reached after any exception, or for a status not listed above.
            return (false,"Error Found. Please re-try.");
        }
        public void OnGotoLicense()
        {
            // Tab indexes are fixed numbers that must match the tab order of the bound view.
            SelectedTabIndex = 4;
        }
        public void OnGotoActivate()
        {
            SelectedTabIndex = 5;
        }
        public void OnGotoBeta()
        {
            // With no activated license this goes to tab 4, the same tab as OnGotoLicense. A free
            // license goes to tab 3, and any other license type goes to tab 1.
            if (ActivatedLicense == null)
            {
                SelectedTabIndex = 4;
            }
            else
            {
                if (ActivatedLicense.GetLicense() is FreeLicense)
                {
                    SelectedTabIndex = 3;
                }
                else
                {
                    SelectedTabIndex = 1;
                }
            }
        }
        /// <summary>
        /// Uses the same authorize URL with its own suffix. Unlike the trial and free starts, there
        /// is no MAC check and no button toggle, so an empty MAC makes a state that starts with
        /// "-".
        /// </summary>
        private void OnAskExtraTrial()
        {
            string mac_address = Utils.GetMACAddress();
            string os_version = Environment.OSVersion.VersionString;
            if (Utils.IsMacOS())
            {
                os_version = "macOS " + Environment.OSVersion.VersionString.Replace("Unix", "");
            }
            string state = mac_address + "-" + os_version + "-0x3030";

            string URLlink = "https://vendor.example/trial-license/authorize?state=" + state;

            elvezo.Helper.Utils.OpenUrl(URLlink);
        }
        private void OnPurchaseLicense()
        {
            Utils.OpenUrl("https://vendor.example/product/new-license/");
        }
        public string GetServerName()
        {
            // Reads the cloud pack server name straight from the shared options singleton on every
            // call.
            return elvezoOptions.Instance.CPMOption.CloudPackServer;
        }
        /// <summary>
        /// Acts only when the selected license is a cloud license. Its status is set to TakingOver
        /// at once so the UI shows progress. ReTake then runs on the task pool, and OnRefresh runs
        /// back on the main thread.
        /// </summary>
        private void OnHostileTakeOver()
        {
            if (SelectedLicense != null)
            {
                License license = SelectedLicense.GetLicense();
                if (license is CloudLicense cLicense)
                {
                    SelectedLicense.Status = LICENSE_STATUS.TakingOver;
                    Scheduler.Schedule(RxApp.TaskpoolScheduler, () =>
                    {
                        cLicense.ReTake();
                        Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                        {
                            OnRefresh();
                        });
                    });
                }
            }
        }
        private void OnSetAsActivate()
        {
            // When any entry is Activated, the code relies on ActivatedLicense being that entry
            // and not null. Cloud and child-cloud licenses are told to deactivate before the entry
            // is marked Available.
            var l = Licenses.Where((x) => x.Status == LICENSE_STATUS.Activated).ToList();
            if (l != null)
            {
                if (l.Count() > 0)
                {
                    if (ActivatedLicense.Type == DEVICE_TYPE.Cloud)
                    {
                        ((CloudLicense)ActivatedLicense.GetLicense()).DeactivateLicense();
                    }
                    else if (ActivatedLicense.Type == DEVICE_TYPE.Child_Client_Cloud)
                    {
                        ((ChildCloudLicense)ActivatedLicense.GetLicense()).DeactivateLicense();
                    }

                    // The entry is removed and added again around the status change so collection
                    // observers see it; as a result it moves to the end of the list.
                    Licenses.Remove(ActivatedLicense);
                    ActivatedLicense.Status = LICENSE_STATUS.Available;
                    IsDeactivateEnabled = false;
                    IsSetAsActiveEnabled = true;
                    ActivatedLicense.Update();
                    Licenses.Add(ActivatedLicense);
                    ActivatedLicense = null;
                }
            }

            // SelectedLicense must not be null here. Its license becomes the pending one, which
            // OnRefresh matches against the rescanned list.
            _SetAsActiveLicense = SelectedLicense.GetLicense();

            OnRefresh();
        }
        /// <summary>
        /// Does the same deactivation as OnSetAsActivate but sets no pending license. It also
        /// clears the stored LastLicensePath option.
        /// </summary>
        private void OnDeactivate()
        {
            if (ActivatedLicense != null)
            {
                if (ActivatedLicense.Type == DEVICE_TYPE.Cloud)
                {
                    ((CloudLicense)ActivatedLicense.GetLicense()).DeactivateLicense();
                }
                else if (ActivatedLicense.Type == DEVICE_TYPE.Child_Client_Cloud)
                {
                    ((ChildCloudLicense)ActivatedLicense.GetLicense()).DeactivateLicense();
                }

                Licenses.Remove(ActivatedLicense);
                ActivatedLicense.Status = LICENSE_STATUS.Available;
                IsDeactivateEnabled = false;
                IsSetAsActiveEnabled = true;
                Licenses.Add(ActivatedLicense);
                // The index is read after Add, so it selects the entry at its new place at the end
                // of the list.
                SelectedLicenseIdx = Licenses.IndexOf(ActivatedLicense);
                ActivatedLicense = null;

                elvezoOptions.Instance.MainOption.LastLicensePath = "";
            }
        }
        public void OnRefreshEx()
        {
            // Passes an empty completion action instead of null; the refresh itself is the same.
            OnRefresh(() => { });
        }
        /// <summary>
        /// FirstCheckLicense hands over the scanned list through a callback. If the list is empty
        /// nothing happens: the pending license is not resolved and completedAction is not invoked.
        /// Otherwise the pending license is replaced by the equal instance from the new scan, or
        /// set to null if no equal one is found, before the list overload runs.
        /// </summary>
        public void OnRefresh(Action completedAction = null)
        {
            FirstCheckLicense(licenses =>
            {
                if (licenses.Count > 0)
                {
                    if (_SetAsActiveLicense != null)
                    {
                        _SetAsActiveLicense = licenses.Where(x => x.Equals(_SetAsActiveLicense)).FirstOrDefault();
                    }
                    OnRefresh(licenses);
                    completedAction?.Invoke();
                }
            });
        }
        /// <summary>
        /// Returns true only when the list is not empty, no license is activated, every entry is a
        /// USB or iLok license, and every one has NotFound status. The first loop exits on any
        /// other license type before statuses are checked, and an empty list gives false.
        /// </summary>
        private bool GetAllNoFoundUSBLicense()
        {
            if (Licenses.Count == 0)
            {
                return false;
            }
            if (ActivatedLicense != null)
            {
                return false;
            }

            foreach (var license in Licenses)
            {
                License element = license.GetLicense();

                if (!(element is UsbLicense || element is iLokLicense))
                {
                    return false;
                }
            }
            foreach (var license in Licenses)
            {
                License element = license.GetLicense();

                if (element.LicenseStatus != LICENSE_STATUS.NotFound)
                {
                    return false;
                }
            }

            return true;
        }
        #region [- Window Events -]
        /// <summary>
        /// Hides the view through the main view model, stops the USB watcher, and then invokes the
        /// optional close callback.
        /// </summary>
        public void CloseView()
        {
            MainWindowViewModel.Instance.IsVisibleLicenseView = false;
            RemoveUSBWatcher();
            WindowCloseAction?.Invoke();
        }
        private void OnGotIt()
        {
            // IsGotIt is set before closing, so anything that reads it once the window is closed
            // sees the new value.
            IsGotIt = true;
            CloseView();
        }
        private void OnOpenFolder()
        {
            // The license folder path is passed to OpenUrl, which is also used here to open a
            // local folder.
            string path = Utils.GetLicenseFolder();
            Utils.OpenUrl(path);
        }
        private void OnViewChangeList()
        {
            Utils.OpenUrl("https://vendor.example/v2024-change-list/");
        }

        /// <summary>
        /// Rescans every key file, starting from defaultPath. A free license is added only when its
        /// certificate file exists and its Scan returns true. Any exception gives an empty list, so
        /// callers cannot tell a failure apart from having no licenses.
        /// </summary>
        private IList<License> GetLicenses(string defaultPath = "")
        {
            Utils.DeepLogWrite(defaultPath);
            try
            {
                IList<License> list = LicenseManager.Instance.RescanAllKeyFile(defaultPath);
                FreeLicense free = new();
                if (System.IO.File.Exists(free.GetCertFilePath()))
                {
                    bool result = free.Scan();
                    if (result)
                    {
                        list.Add(free);
                    }
                }
                return list;
            }
            catch (Exception ex) { }

            return new List<License>();
        }


        #endregion
    }
}
