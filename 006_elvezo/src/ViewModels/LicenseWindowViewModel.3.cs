/*
 * Runs the license window's actions. These start the trial or free authorization in the browser,
 * parse the callback URL that comes back, list the devices that can hold a license, check licenses
 * against the license server and switch the active license. The browser flows send a state value
 * built from the MAC address and OS version, and AnalysisURLEvent splits the returned URL and
 * passes its fields to OnFromBrowserForTrial. Slow work (scanning a token, listing USB devices,
 * re-taking a cloud license) runs on RxApp.TaskpoolScheduler, and bound properties are set back on
 * RxApp.MainThreadScheduler. _SetAsActiveLicense carries the license to activate into OnRefresh,
 * and the shared _fileSystemWatcher is paused while license files are rewritten.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Dock.Model.Mvvm.Controls;
using FluentAvalonia.UI.Controls;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reactive.Concurrency;
using System.Threading;
using System.Threading.Tasks;
using Usb.Events;
using elvezo.Helper;
using elvezo.License;
using elvezo.Models;
using elvezo.Model.Enum;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace elvezo.ViewModels;

using License = elvezo.License.License;

public partial class LicenseWindowViewModel : ReactiveObject
{
    /// <summary>
    /// The button text doubles as state for this action. While it is not "Cancel", the browser
    /// opens and the button becomes "Cancel". Pressing it again only resets the labels and
    /// visibility flags; it does not stop the authorization already opened in the browser.
    /// </summary>
    private async void OnStartTrial()
    {
        var mac_address = Utils.GetMACAddress();
        
        // A null or empty MAC address ends the flow before any browser call, because the address
        // is the first part of the state value.
        if (mac_address == null || mac_address == "")
        {
            await Utils.ShowDialog("We can NOT Start the Trial Version:",
                "Your system seems to be missing a MAC Address.  " +
                "Please contact elvezo support and send us your User.log file");
            return;
        }
        
        if (StartTrialButtonText != "Cancel")
        {
            string os_string = Environment.OSVersion.VersionString;
            // On macOS the runtime's version string begins with "Unix", so that word is removed
            // and "macOS " is prefixed; "Unix X" becomes "macOS  X", with two spaces, because the
            // space after "Unix" stays.
            if (Utils.IsMacOS()) os_string = "macOS " + Environment.OSVersion.VersionString.Replace("Unix", "");
            // The state is the MAC address, the OS string and a fixed suffix joined by hyphens.
            // The suffix is the only part that differs between the trial, free and extra-trial
            // requests.
            string s = mac_address + "-" + os_string + "-0x2020";
            Utils.OpenUrl("https://vendor.example/trial-license/authorize?state=" + s);
            
            StartTrialButtonText = "Cancel";
            StartTrialInfo = "Opening your Web Browser to Authorize...";
            IsVisibleStartTrialInfo = true;
            IsVisibleStartTrialSubInfo = true;
            IsVisibleStartTrialSub2Info = true;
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
    /// Same toggle as OnStartTrial, but it drives the Free set of label and visibility properties
    /// and sends its own state suffix.
    /// </summary>
    private async void OnStartFree()
    {
        var mac_address = Utils.GetMACAddress();

        if (mac_address == null || mac_address == "")
        {
            await Utils.ShowDialog("We can NOT Start the FREE Version:",
                "Your system seems to be missing a MAC Address.  " +
                "Please contact elvezo support and send us your User.log file");
            return;
        }
        if (StartFreeButtonText != "Cancel")
        {
            string os_string = Environment.OSVersion.VersionString;
            if (Utils.IsMacOS()) os_string = "macOS " + Environment.OSVersion.VersionString.Replace("Unix", "");
            string s = mac_address + "-" + os_string + "-0x1010";
            Utils.OpenUrl("https://vendor.example/trial-license/authorize?state=" + s);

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
    /// Handles a callback URL in the app's own scheme. The sub-info lines of both flows are hidden
    /// first, whichever branch follows, and a URL matching neither prefix does nothing more.
    /// </summary>
    public void AnalysisURLEvent(string arg)
    {
        IsVisibleStartFreeSubInfo = false;
        IsVisibleStartFreeSub2Info = false;
        IsVisibleStartTrialSubInfo = false;
        IsVisibleStartTrialSub2Info = false;
        
         // A free-create callback no longer starts anything: it only shows a message and returns.
         if (arg.StartsWith("elvezo://free-create")) {
            Utils.ShowMessage(LogEventType.ERROR, "Free License Authorization Changed:",
                            "Now you need to Start the Trial first and when the days remaining hit " +
            "ZERO, the FREE License will be activated.", null, null);
             return;
         }
         
         if (arg.StartsWith("elvezo://trial")) {
             
             Utils.LogWrite(LogEventType.INFORMATION, "AnalysisURLEvent 09");
             string[] s = arg.Split("&", StringSplitOptions.RemoveEmptyEntries);
             
             // Ten pieces with no "extends" marker mean a new trial, and eleven with "extends" at
             // index 1 mean an extension. Any other count is ignored without a message.
             if (s.Length == 10 && s[1] != "extends")
             {
                 Utils.LogWrite(LogEventType.INFORMATION, "AnalysisURLEvent 10");
                 // _IsAnalysisUrl is set only on the new-trial branch, not on the extension
                 // branch.
                 _IsAnalysisUrl = true;
                 string a = s[1];
                 string b = s[2];
                 string c = s[3];
                 string d = s[4];
                 string e = s[5];
                 string f = s[6];
                 string g = s[7];
                 string h = s[8];
                 string i = s[9];

                 // Only one trailing slash is removed from the state, which later becomes the
                 // license's MACAddress; "ST/" becomes "ST" and "ST//" becomes "ST/".
                 if (g.EndsWith("/")) g = g.Substring(0, g.Length - 1);

                 Utils.LogWrite(LogEventType.INFORMATION, "AnalysisURLEvent 11");
                 
                 // The arguments map by position: access token, expires_in, token type, scope,
                 // refresh token, code, state, email and country.
                 OnFromBrowserForTrial(a, b, c, d, e, f, g, h, i);
                 
                 Utils.LogWrite(LogEventType.INFORMATION, "AnalysisURLEvent 12");
             } else if (s.Length == 11 && s[1] == "extends")
             {
                 // The "extends" marker takes index 1, so every field moves one place to the
                 // right: s[2] is the access token and s[8] is the state.
                 Utils.LogWrite(LogEventType.INFORMATION, "AnalysisURLEvent 13");
                 string a = s[2];
                 string b = s[3];
                 string c = s[4];
                 string d = s[5];
                 string e = s[6];
                 string f = s[7];
                 string g = s[8];
                 string h = s[9];
                 string i = s[10];
                 
                 if (g.EndsWith("/")) g = g.Substring(0, g.Length - 1);
                 
                 Utils.LogWrite(LogEventType.INFORMATION, "AnalysisURLEvent 14");
                 // With isExtends true, the trial labels and button are left as they are, but the
                 // token is still scanned and the list refreshed.
                 OnFromBrowserForTrial(a, b, c, d, e, f, g, h, i, true);
                 Utils.LogWrite(LogEventType.INFORMATION, "AnalysisURLEvent 15");
             }
         }
    }
    
    private void OnJoinSlackWorkspace()
    {   
        // The invite link opens only when the main window's version is not Free. Free builds get a
        // warning and nothing opens.
        if (MainWindowViewModel.Instance.Version == VersionControl.Free)
        {
            Utils.ShowMessage(LogEventType.WARNING, "elvezo FREE Doesn't Have Support:",
                "Sorry the SLACK Workspace is reserved for 'Premium' users only now.", null, null);
            return;
        }
        
        Utils.OpenUrl("https://join.slack.com/t/example-workspace/shared_invite/INVITE_TOKEN");
    }
    
    /// <summary>
    /// Only the access token and the state are used; the other parameters match the callback's
    /// field order. For a new trial, the activating message and a Cancel button are shown first.
    /// The token is then scanned on the task pool, and the result is stored in _SetAsActiveLicense
    /// before OnRefresh runs on the UI thread, so the refresh can match it in the rescanned list.
    /// </summary>
    public void OnFromBrowserForTrial(  string acces_token,
                                        string expires_in,
                                        string token_type,
                                        string scope,
                                        string refresh_token,
                                        string code,
                                        string state,
                                        string email,
                                        string country,
                                        bool isExtends = false)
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
                TrialLicense startTrial = new TrialLicense();
                // The callback's state value is assigned as the license's MACAddress before the
                // token is scanned.
                startTrial.MACAddress = state;
                startTrial.Scan(acces_token);
                
                // This is written on a pool thread. It is read only after the nested schedule has
                // moved the refresh onto the main thread.
                _SetAsActiveLicense = startTrial;
            
                Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                {
                    // The paste-key area is shown after Scan returns, whatever the scan produced.
                    IsVisiblePasteLicenseKey = true;
                    OnRefresh();
                });
            });
        }

    #region USB Detecter

    private void UpdateAvailableDevicesInfo()
    {
        // A count of 0 gives the "NO devices" text and 1 gives the singular form. Any other count
        // gives the plural with the number, e.g. 3 gives "You have 3 devices...". When called at
        // the end of GetAvailableDevices, the count includes the System and cloud entries, so it
        // is at least 2.
        if (AvailableDevices.Count == 0)
            AvailableDevicesInfo = String.Format("You have NO devices that can used for activation.");
        else if (AvailableDevices.Count == 1)
        {
            AvailableDevicesInfo = String.Format("You have {0} device that can used for activation.", AvailableDevices.Count);
        }
        else
        {
            AvailableDevicesInfo = String.Format("You have {0} devices that can used for activation.", AvailableDevices.Count);
        }
    }
    
    /// <summary>
    /// Ignore USB Steinberg Devices now.
    /// </summary>
    public void GetAvailableDevices()
    {
        // Rebuilds the list in two stages: the System entry now, and the USB entries and the cloud
        // entry later on the UI thread. The final order is the cloud entry at index 0, then
        // System, then USB devices in enumeration order.
        AvailableDevices.Clear();
        
        DeviceViewModel systemD = new DeviceViewModel()
        {
            Name = "System",
            IsAvailable = _cpu_id.IsAvailable
        };

        // If the CPU id is not available, its serial is still listed, marked as not unique and
        // shown at half opacity.
        if (_cpu_id.IsAvailable)
            systemD.Serial = _cpu_id.SerialNumber;
        else
        {
            systemD.Serial = _cpu_id.SerialNumber + " (Not unique to use)";
            systemD.Opacity = 0.5;
        }
            
        AvailableDevices.Add(systemD);

        // The catch covers only the scheduling call. Code inside the scheduled delegates runs
        // later, outside this try block.
        try
        {
            Scheduler.Schedule(RxApp.TaskpoolScheduler, () =>
                {
                    
                    Utils.LogWrite(LogEventType.INFORMATION, "Boot (GetAvailableUSBDevices) - Start >>>>>>>>>>");
                    
                    // USB enumeration runs off the UI thread. The resulting list is then handed to
                    // the main thread, the only place where AvailableDevices is changed in this
                    // method.
                    IList<UsbDevice> usbDevices = UsbEventWatcher.Instance.GetUsbDevices();
                    
                    Utils.LogWrite(LogEventType.INFORMATION, "Boot (GetAvailableUSBDevices) - Ended <<<<<<<<<<");
                    
                    Scheduler.Schedule(RxApp.MainThreadScheduler, async () =>
                    {
                        foreach (var d in usbDevices)
                        {
                            DeviceViewModel dVM = new DeviceViewModel();
                            
                            // A device whose name contains the dongle literal, or whose type
                            // equals it, gets that name. Every other device is labelled "USB".
                            if (d.DeviceName.Contains("iLok") || d.Type == "iLok")
                            {
                                dVM.Name = "iLok";
                            }
                            else
                            {
                                dVM.Name = "USB";
                            }

                            dVM.IsAvailable = true;
                            dVM.Serial = d.SerialNumber;
                            // A null vendor or product becomes an empty string.
                            dVM.VendorName = d.Vendor ?? "";
                            dVM.ProductName = d.Product ?? "";

                            // Only "USB" entries are filtered. An entry is skipped when its
                            // DisplayString contains the excluded maker name in any letter case,
                            // while dongle entries are kept even if they match.
                            if (!(dVM.Name == "USB" && dVM.DisplayString.ToLower().Contains("steinberg")))
                            {
                                AvailableDevices.Add(dVM);
                            }
                        }

                        // The cloud entry is inserted at index 0 after the USB loop so it always
                        // lists first. Without internet it is disabled and dimmed rather than left
                        // out.
                        if (await Utils.CheckInternetAsync())
                        {
                            AvailableDevices.Insert(0, new DeviceViewModel()
                            {
                                Name = "Cloud License",
                                Serial = "",
                                IsAvailable = true
                            });
                            
                        }
                        else
                        {
                            AvailableDevices.Insert(0,new DeviceViewModel()
                            {
                                Name = "Cloud License (No Internet)",
                                Serial = "",
                                Opacity = 0.5,
                                IsAvailable = false
                            });
                        }

                        // The info text is updated after all inserts, so its count includes the
                        // cloud and USB entries.
                        UpdateAvailableDevicesInfo();
                    });
                });
            }
        catch (Exception e)
        {
            Utils.LogWrite(LogEventType.ERROR, e.Message);
        }
    }

    #endregion
    #region Widgets

    private void OnRefreshEmptyContainer()
    {
        
    }

    private void OnGotoMyLicensePage()
    {
        Utils.OpenUrl("https://vendor.example/my-account/my-licenses/");
    }

    /// <summary>
    /// Sends every given license in one form POST and returns the IDs of the licenses whose key
    /// file was rewritten from the response. A failed request, a non-success status or a parse
    /// error returns the IDs collected so far, which may be none.
    /// </summary>
    private async Task<List<string>> CheckBulkUpdateLicenses(License[] licenses)
    {
        var url = "https://vendor.example/trial-license/multi-check";
        
        List<string> updated = new List<string>();
        
        var pairs = new List<KeyValuePair<string, string>>();
        int n = 0;
        foreach (var license in licenses)
        {
            // Fields are indexed by each license's position in the input. Two licenses give six
            // pairs: license_ids[0], serials[0], license_keys[0], license_ids[1], serials[1] and
            // license_keys[1].
            pairs.Add(new KeyValuePair<string, string>("license_ids[" + n.ToString() + "]", license.LicenseID));
            pairs.Add(new KeyValuePair<string, string>("serials[" + n.ToString() + "]", license.DeviceSerial));
            pairs.Add(new KeyValuePair<string, string>("license_keys[" + n.ToString() + "]", license.License_Key));
            n++;
        }
        
        var formUrlEncoded = new FormUrlEncodedContent(pairs);

        try
        {
                var httpClientHandler = new HttpClientHandler();
                HttpClient httpClient = new HttpClient(httpClientHandler);
                
                Task<HttpResponseMessage> requestTask = httpClient.PostAsync(url, formUrlEncoded);
                
                // Reading Result blocks until the response arrives. EnsureSuccessStatusCode throws
                // HttpRequestException for a non-success status, and the outer catch turns that
                // into the partial list.
                requestTask.Result.EnsureSuccessStatusCode();
                
                if (requestTask.Result.IsSuccessStatusCode)
                {
                    string resultContext = requestTask.Result.Content.ReadAsStringAsync().Result;

                    try
                    {
                        // The watcher is paused while key files are written, so these writes do
                        // not raise its events.
                        _fileSystemWatcher.EnableRaisingEvents = false;

                        // The body is parsed as a JSON array of objects with "status" and "id".
                        // Entries with status 314 also carry "result" (the new key) and
                        // "machine_name".
                        JArray results = JArray.Parse(resultContext);
                        
                        foreach (JToken resultToken in results)
                        {
                            JObject result = (JObject)resultToken;
                            int status = (int)result.GetValue("status");
                            string license_id = (string)result.GetValue("id");

                            // Response entries are matched to the input licenses by ID; if several
                            // licenses share an ID, the first one is used.
                            License license = licenses.Where(x => x.LicenseID == license_id).FirstOrDefault();
                            
                            // Only status 314 writes anything: the machine name is set and the new
                            // key is written to the license's own path, after a one-second pause.
                            // Statuses 312 and 200 leave the file as it is.
                            if (status == 314)
                            {
                                Thread.Sleep(1000);
                                string license_key = (string)result.GetValue("result");
                                license.MachineName = (string)result.GetValue("machine_name");
                                license.WriteLicenseInfo(license.LicensePath, license_key);
                                
                                updated.Add(license_id); 
                            }
                            else if (status == 312) {} // "No license#"
                            else if (status == 200) {} // Updated
                        }

                        _fileSystemWatcher.EnableRaisingEvents = true;
                        
                        // One success message is shown, however many licenses were rewritten. It
                        // is scheduled on the main thread because this method may run elsewhere.
                        if (updated.Count > 0)
                        {
                            Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                            {
                                Utils.ShowInfoMessage(LogEventType.SUCCESS, "Updated License Found:",
                                    "Your Local License.key file was just updated.");
                            });

                        }
                        return updated;
                    }
                    catch (Exception e)
                    {
                        return updated;
                    };
                }
        }
        catch (HttpRequestException httpEx)
        {
            return updated;
        }
        catch (Exception e)
        {
            return updated;
        }
        
        return updated;
    }

    /// <summary>
    /// Checks one license and returns (changed, message). Status 314 with a key of 100 or more
    /// characters writes the key, user ID and machine name and returns true. Statuses 312 and 333
    /// return false, and status 200 returns true only when a missing user ID was filled in and
    /// saved. A request error, an unparseable body or any other status gives the generic retry
    /// message. isShowInfo controls only the popups, never the file writes.
    /// </summary>
    public (bool, string) CheckUpdateLicense(License license, bool isShowInfo = true)
    {
        var url = "https://vendor.example/trial-license/check";
        
        var pairs = new List<KeyValuePair<string, string>>();
        
        pairs.Add(new KeyValuePair<string, string>("license_id", license.LicenseID));
        pairs.Add(new KeyValuePair<string, string>("serial", license.DeviceSerial));
        pairs.Add(new KeyValuePair<string, string>("license_key", license.License_Key));
        
        var formUrlEncoded = new FormUrlEncodedContent(pairs);

        try
        {
            var httpClientHandler = new HttpClientHandler();
            {
                HttpClient httpClient = new HttpClient(httpClientHandler);
                
                Task<HttpResponseMessage> requestTask = httpClient.PostAsync(url, formUrlEncoded);
                
                requestTask.Result.EnsureSuccessStatusCode();
                
                if (requestTask.Result.IsSuccessStatusCode)
                {
                    string resultContext = requestTask.Result.Content.ReadAsStringAsync().Result;

                    try
                    {
                        JObject json = JObject.Parse(resultContext);

                        int status = (int)json.GetValue("status");
                        if (status == 314)
                        {
                            string resultKey = (string)json.GetValue("result");
                            
                            // An empty key, or one under 100 characters, is rejected before
                            // anything is written: a 99-character key fails and a 100-character
                            // key passes.
                            if (String.IsNullOrEmpty(resultKey) || resultKey.Length < 100)
                            {
                                if (isShowInfo)
                                {
                                    Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                                    {
                                        Utils.ShowInfoMessage(LogEventType.WARNING, "License Update:",
                                            "Server returned invalid license data. Please contact support.");
                                    });
                                }

                                return (false, "Server returned invalid license key");
                            }
                            
                            // The watcher is paused with a one-second wait before and after the
                            // write, and re-enabled only after the second wait. License_Key is
                            // updated in memory before the file is written.
                            _fileSystemWatcher.EnableRaisingEvents = false;
                            
                            Thread.Sleep(1000);
                            
                            string userid = (string)json.GetValue("userid");
                            license.UserID = userid;
                            license.MachineName = (string)json.GetValue("machine_name");
                            license.License_Key = resultKey;
                            license.WriteLicenseInfo(license.LicensePath, resultKey);
                            
                            Thread.Sleep(1000);
                            
                            _fileSystemWatcher.EnableRaisingEvents = true;

                            if (isShowInfo)
                            {
                                Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                                {
                                    Utils.ShowInfoMessage(LogEventType.SUCCESS, "License Update Found:",
                                        "The current license was updated successfully.");
                                });
                            }

                            return (true, "The current license was updated successfully.");
                        } else if (status == 312) // "No license#"
                        {
                            if (isShowInfo)
                            {
                                Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                                {
                                    Utils.ShowInfoMessage(LogEventType.ERROR, "Syncing License: ",
                                        "The current license is not exist the License Database.");
                                });
                            }

                            return (false, "The current license is not exist the License Database.");
                        }
                        else if (status == 200)
                        {
                            // With status 200, a license that already has a user ID is left
                            // unchanged and false is returned. A license without one gets the
                            // response's user ID and machine name saved with its current key, and
                            // true is returned.
                            if (String.IsNullOrEmpty(license.UserID))
                            {
                                _fileSystemWatcher.EnableRaisingEvents = false;
                            
                                Thread.Sleep(1000);
                            
                                string userid = (string)json.GetValue("userid");
                                license.UserID = userid;
                                license.MachineName = (string)json.GetValue("machine_name");
                                license.WriteLicenseInfo(license.LicensePath, license.License_Key);
                            
                                Thread.Sleep(1000);
                            
                                _fileSystemWatcher.EnableRaisingEvents = true;
                                return (true, "The current license is not updated.");
                            }
                            else
                                return (false, "The current license is not updated.");
                        } else if (status == 333) // "Changed"
                        {
                            if (isShowInfo)
                            {
                                Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                                {
                                    Utils.ShowInfoMessage(LogEventType.WARNING, "Syncing License:", "The current license was changed, but can NOT be updated.");
                                });
                            }
                            
                            return (false, "The current license was changed, but can NOT be updated.");
                        }
                    }
                    catch (Exception e)
                    {
                    }
                }
            }
        }
        catch (HttpRequestException httpEx)
        {
        }
        catch (Exception e)
        {
        }

        return (false, "Error Found. Please re-try.");
    }

    public void OnGotoLicense()
    {
        // Tabs are chosen by fixed index, and OnGotoBeta uses the same indexes, so reordering the
        // tabs means updating these numbers.
        SelectedTabIndex = 4;
    }
    
    public void OnGotoActivate()
    {
        SelectedTabIndex = 5;
    }
    
    public void OnGotoBeta()
    {
        // With no active license this goes to tab 4, as OnGotoLicense does. A FreeLicense goes to
        // tab 3, and any other license type goes to tab 1.
        if (ActivatedLicense == null) {
            SelectedTabIndex = 4;
            return;
        }
        
        if (ActivatedLicense.GetLicense() is FreeLicense)
        {
            SelectedTabIndex = 3;
        } else {
            SelectedTabIndex = 1;
        }
    }

    private void OnAskExtraTrial()
    {
        // Unlike the trial and free flows, there is no MAC check here: a null or empty address
        // gives a state that begins with "-".
        string mac_address = Utils.GetMACAddress();
        
        string os_string = Environment.OSVersion.VersionString;
        if (Utils.IsMacOS()) os_string = "macOS " + Environment.OSVersion.VersionString.Replace("Unix", "");
        string s = mac_address + "-" + os_string + "-0x3030";
        
        Utils.OpenUrl("https://vendor.example/trial-license/authorize?state=" + s);
    }

    private void OnPurchaseLicense()
    {
        Utils.OpenUrl("https://vendor.example/product/new-license/");
    }

    public string GetServerName()
    {
        // The configured cloud server is read from the shared options singleton on every call.
        return elvezoOptions.Instance.CPMOption.CloudPackServer;
    }
    
    private void OnHostileTakeOver()
    {
        // Only a selected CloudLicense is handled; no selection, or any other license type, does
        // nothing. The status is set to TakingOver on the UI thread at once, ReTake runs on the
        // pool, and the list is then refreshed on the UI thread.
        if (SelectedLicense != null)
        {
            License license = SelectedLicense.GetLicense();

            if (license is CloudLicense cloudLicense )
            {
                SelectedLicense.Status = LICENSE_STATUS.TakingOver;
                
                Scheduler.Schedule(RxApp.TaskpoolScheduler, () =>
                {
                    cloudLicense.ReTake();
                    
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
        // If any license is marked Activated, the current ActivatedLicense is deactivated first.
        // For cloud and child-cloud types this calls DeactivateLicense; the entry is then marked
        // Available and cleared. This assumes ActivatedLicense is set whenever some entry has
        // Activated status.
        List<LicenseViewModel> activeds = Licenses.Where(x => x.Status == LICENSE_STATUS.Activated).ToList();
        if (activeds != null && activeds.Count() > 0)
        {
            if (ActivatedLicense.Type == DEVICE_TYPE.CLOUD)
            {
                ((CloudLicense)ActivatedLicense.GetLicense()).DeactivateLicense();
            }
            else if (ActivatedLicense.Type == DEVICE_TYPE.CHILD_CLOUD)
            {
                ((ChildCloudLicense)ActivatedLicense.GetLicense()).DeactivateLicense();
            }
            
            // Removing and re-adding places the entry at the end of Licenses, after its status has
            // changed and Update has run.
            Licenses.Remove(ActivatedLicense);
            ActivatedLicense.Status = LICENSE_STATUS.Available;
            
            IsDeactivateEnabled = false;
            IsSetAsActiveEnabled = true;
            
            ActivatedLicense.Update();
            Licenses.Add(ActivatedLicense);
            ActivatedLicense = null;
        }
        
        // SelectedLicense must be set here. Its license is handed to OnRefresh through
        // _SetAsActiveLicense and matched against the rescanned list there.
        _SetAsActiveLicense = SelectedLicense.GetLicense();
        
        OnRefresh();
    }
    
    private void OnDeactivate()
	{
        // Uses the same deactivation steps as OnSetAsActivate, but skips Update, moves the
        // selection to the released entry and empties the stored last license path.
        if (ActivatedLicense != null)
        {
            if (ActivatedLicense.Type == DEVICE_TYPE.CLOUD)
            {
                ((CloudLicense)ActivatedLicense.GetLicense()).DeactivateLicense();
            }
            else if (ActivatedLicense.Type == DEVICE_TYPE.CHILD_CLOUD)
            {
                ((ChildCloudLicense)ActivatedLicense.GetLicense()).DeactivateLicense();
            }
            
            Licenses.Remove(ActivatedLicense);
            ActivatedLicense.Status = LICENSE_STATUS.Available;

            IsDeactivateEnabled = false;
            IsSetAsActiveEnabled = true;
                
            Licenses.Add(ActivatedLicense);
            // IndexOf after Add finds the entry at the end: with three licenses, index 2 is
            // selected.
            SelectedLicenseIdx = Licenses.IndexOf(ActivatedLicense);

            ActivatedLicense = null;
            elvezoOptions.Instance.MainOption.LastLicensePath = "";
        }
	}

    public void OnRefreshEx() {
        // A parameterless entry point that passes a no-op completion callback to OnRefresh.
        OnRefresh(() => {});
    }
    
    public void OnRefresh(Action? completedAction = null)
    {   
        // FirstCheckLicense hands over the license list through a callback. With an empty list
        // nothing more happens, and the completion action is not called. Otherwise
        // _SetAsActiveLicense is swapped for the equal instance in the fresh list, or for null if
        // none is equal, so the list overload works on the rescanned objects.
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
    /// GetAllNoFoundUSBLicense
    /// </summary>
    /// <returns></returns>
    private bool GetAllNoFoundUSBLicense()
    {
        // Returns true only when the list is not empty, no license is active, every license is a
        // UsbLicense or iLokLicense, and every one of them has status NotFound. A single cloud
        // license in the list makes it false.
        if (Licenses.Count == 0)
            return false;
        
        if (ActivatedLicense != null)
            return false;
        
        foreach (var lOb in Licenses)
        {
            License license = lOb.GetLicense();
            
            if (license is not UsbLicense && license is not iLokLicense)
            {
                return false;
            }
        }

        foreach (var lOb in Licenses)
        {
            if (lOb.GetLicense().LicenseStatus != LICENSE_STATUS.NotFound)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// CloseView()
    /// </summary>
    public void CloseView()
    {
        // The license view flag on the main view model is cleared and the USB watcher removed
        // before the optional close callback runs.
        MainWindowViewModel.Instance.IsVisibleLicenseView = false;

        RemoveUSBWatcher();
        WindowCloseAction?.Invoke();
    }
    
    private void OnGotIt()
    {
        // IsGotIt is set before CloseView, so it is already true when the close callback runs.
        IsGotIt = true;
        CloseView();
    }

    /// <summary>
    /// OnOpenFolder()
    /// </summary>
    private void OnOpenFolder()
    {
        // The license folder path goes through the same opener used for web pages.
        Utils.OpenUrl(Utils.GetLicenseFolder());
    }
    #region VIEW Licenses
    /// <summary>
    /// VIEW CHANGE LIST onClick()
    /// </summary>
    private void OnViewChangeList()
    {
        Utils.OpenUrl("https://vendor.example/v2024-change-list/");
    }
    #endregion
    #endregion

    private IList<License> GetLicenses(string defaultPath = "")
    {
        // Rescans the key files starting from defaultPath through LicenseManager, then appends a
        // FreeLicense if one is found. Any exception returns an empty list, which drops licenses
        // already found in the rescan.
        Utils.DeepLogWrite(defaultPath);
        
        try
        {
            var licenses = LicenseManager.Instance.RescanAllKeyFile(defaultPath);

            FreeLicense freeLicense = new FreeLicense();

            // && short-circuits, so Scan runs only when the certificate file exists, and the free
            // license is added only if Scan succeeds.
            if (File.Exists(freeLicense.GetCertFilePath()) && freeLicense.Scan())
                licenses.Add(freeLicense);
            
            return licenses;
            
        }
        catch (Exception e)
        {
        }

        return new List<License>();
    }
}
