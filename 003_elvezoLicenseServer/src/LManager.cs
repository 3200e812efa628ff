/*
 * Picks one license from the license folder, activates it for this device and tracks how many of
 * its seats callers have taken. RefreshLicense rescans the folder, chooses and activates a
 * license, writes its cert key, prints user and status info, and falls back to a stored offline
 * key when the server or internet is unreachable. An empty folder shows the manual and starts a
 * folder watcher whose events call RefreshLicense again; finding licenses stops that watcher. A
 * check timer rescans the activated LAN license and swaps in an offline key when the server is
 * down. The offline-key branch of that same handler tries to rebuild and reactivate the LAN
 * license once the internet is back. _ActivatedLicense, _Licenses and _pingCount are shared and
 * changed by both RefreshLicense and the timer handler.
 */
using elvezo.Helper;
using elvezo.License;
using elvezo.Model;
using elvezo.Tcp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Timers;

namespace elvezo.LLS
{
    /// <summary>
    /// Reached through Instance, although the constructor is public; the watcher handlers refresh
    /// Instance, not the object that created the watcher.
    /// </summary>
    public class LManager
    {
        /// <summary>
        /// Set only by CreateLicenseFileWatcher, which RefreshLicense calls when the scan yields no
        /// licenses; StopFileWatcher only turns off event raising and keeps the object.
        /// </summary>
        private FileSystemWatcher? _fileSystemWatcher = null;

        /// <summary>
        /// Watches the license folder's top level for every file name and calls RefreshLicense on
        /// any delete, rename or create; Changed is not handled, so rewriting an existing file in
        /// place does not trigger a refresh. Setting Path to a folder that does not exist throws
        /// ArgumentException, which the outer catch prints, leaving no watcher running.
        /// </summary>
        private void CreateLicenseFileWatcher()
        {
            try
            {
                this._fileSystemWatcher = new FileSystemWatcher();
                this._fileSystemWatcher.Path = ServerUtils.GetLicenseFolder();
                this._fileSystemWatcher.Filter = "*.*";
                this._fileSystemWatcher.IncludeSubdirectories = false;
                this._fileSystemWatcher.Deleted += (s, e) =>
                {
                    Console2.WriteLine("License File is Deleted!", true);
                    Console2.WriteLine("Deleted File: " + e.FullPath, true);
                    // Each handler catches its own errors so a failing refresh is printed instead
                    // of escaping from the watcher's event thread; a refresh that again finds
                    // nothing calls CreateLicenseFileWatcher once more.
                    try { LManager.Instance.RefreshLicense(); }
                    catch (Exception ex)
                    {
                        Console2.WriteLine("Error refreshing license after file deletion:", true);
                        Console2.WriteLine(ex.Message, true);
                    }
                };
                this._fileSystemWatcher.Renamed += (s, e) =>
                {
                    Console2.WriteLine("License File is Renamed!", true);
                    Console2.WriteLine("Renamed Old File: " + e.OldFullPath, true);
                    Console2.WriteLine("Renamed New File: " + e.FullPath, true);
                    try { LManager.Instance.RefreshLicense(); }
                    catch (Exception ex)
                    {
                        Console2.WriteLine("Error refreshing license after file renaming:", true);
                        Console2.WriteLine(ex.Message, true);
                    }
                };
                this._fileSystemWatcher.Created += (s, e) =>
                {
                    Console2.WriteLine("License File is Created!", true);
                    Console2.WriteLine("Renamed Old File: " + e.FullPath, true);
                    try { LManager.Instance.RefreshLicense(); }
                    catch (Exception ex)
                    {
                        Console2.WriteLine("Error refreshing license after file creation:", true);
                        Console2.WriteLine(ex.Message, true);
                    }
                };
                // Raising starts only after all three handlers are attached, so no early event
                // arrives without a handler.
                this._fileSystemWatcher.EnableRaisingEvents = true;
                Console2.WriteLine("License File Watcher is Started!", true);
            }
            catch (Exception ex)
            {
                Console2.WriteLine("Failed to create License File Watcher!", true);
                Console2.WriteLine(ex.Message, true);
            }
        }

        /// <summary>
        /// The null test covers the case where no empty scan ever created a watcher; the
        /// EnableRaisingEvents test keeps the stop message from repeating on later refreshes.
        /// </summary>
        private void StopFileWatcher()
        {
            try
            {
                if (this._fileSystemWatcher != null && this._fileSystemWatcher.EnableRaisingEvents)
                {
                    this._fileSystemWatcher.EnableRaisingEvents = false;
                    Console2.WriteLine("License File Watcher is Stopped!", true);
                }
            }
            catch (Exception ex)
            {
                Console2.WriteLine("Failed to stop License File Watcher!", true);
                Console2.WriteLine(ex.Message, true);
            }
        }
        private static LManager? _Inst = null;
        /// <summary>
        /// Created on the first read; every later read returns that same object.
        /// </summary>
        public static LManager Instance
        {
            get
            {
                if (_Inst == null)
                {
                    _Inst = new LManager();
                }
                return _Inst;
            }
        }

        /// <summary>
        /// Assigned from outside; the value present when RefreshLicense runs decides whether the
        /// chosen license activates or is marked MisMatchSerial.
        /// </summary>
        public string _cpu_id = "";

        /// <summary>
        /// Refilled by RefreshLicense with every scanned license after its status adjustments; the
        /// timer searches it to restore the LAN license once the server answers again.
        /// </summary>
        private List<License.License> _Licenses = new List<License.License>();

        /// <summary>
        /// Can hold a LANLicense, an OfflineLicense or another License kind, and the timer handler
        /// branches on that runtime type. RefreshLicense can leave a license here that is not
        /// Activated, so a non-null value does not mean an active license.
        /// </summary>
        private License.License? _ActivatedLicense;
        public License.License? ActivatedLicense
        {
            get { return _ActivatedLicense; }
        }

        /// <summary>
        /// Seats currently taken; it has no bounds here and RefreshLicense does not reset it.
        /// </summary>
        private int _ActivatedQuantity = 0;
        public int ActivatedQuantity
        {
            get
            {
                return _ActivatedQuantity;
            }
            set
            {
                _ActivatedQuantity = value;
            }
        }

        /// <summary>
        /// Returns the activated license's Quantity, the same bound TryGetAvailableLicense compares
        /// against, and not its TotalQuantity; 0 when nothing is activated.
        /// </summary>
        public int TotalQuantity
        {
            get
            {
                if (_ActivatedLicense != null)
                    return _ActivatedLicense.Quantity;
                else
                    return 0;
            }
        }

        /// <summary>
        /// Does not reserve a seat: the caller must follow a true result with
        /// IncreaseAvailableLicenses. With Quantity 5 and ActivatedQuantity 4 it returns true; at 5
        /// it returns false but still hands out the license. LicenseStatus is not checked, so a
        /// fallback license that never activated is counted the same way.
        /// </summary>
        public bool TryGetAvailableLicense(out License.License? license)
        {
            if (_ActivatedLicense == null)
            {
                license = null;
                return false;
            }
            license = _ActivatedLicense;
            return _ActivatedQuantity < _ActivatedLicense.Quantity;
        }

        /// <summary>
        /// Takes one seat; nothing here stops the count from passing Quantity, so callers check
        /// TryGetAvailableLicense first.
        /// </summary>
        public void IncreaseAvailableLicenses()
        {
            _ActivatedQuantity++;
        }

        /// <summary>
        /// Frees one seat; there is no floor, so a decrease without a matching increase drives the
        /// count below zero.
        /// </summary>
        public void DecreaseAvailableLicenses()
        {
            _ActivatedQuantity--;
        }

        public LManager()
        {
        }

        ~LManager()
        {
        }

        /// <summary>
        /// Printed by RefreshLicense when the scan finds no license; the colour is reset after the
        /// block so later output keeps the default colour.
        /// </summary>
        public void ShowManual()
        {
            var licenseFolder = ServerUtils.GetLicenseFolder();
            System.Text.StringBuilder sb = new();
            sb.AppendLine("---------- License Activation Info  ----------");
            sb.AppendLine();
            sb.AppendLine("License Folder: " + licenseFolder);
            sb.AppendLine($"It doesn't look like you have a License...");
            sb.AppendLine($"1. Go to '~/Documents/elvezo'.");
            sb.AppendLine($"2. Open the 'DeviceSerialCode.txt and Copy the content from Text File.");
            sb.AppendLine($"3. Go to 'My License Page' in your account dashboard");
            sb.AppendLine($"4. Activate a (empty) LAN License container with the Copied Info in your clipboard.");
            sb.AppendLine();
            sb.Append($"----- See the Online KnowledgeBase for more Info-------");
            Console.ForegroundColor = ConsoleColor.Cyan;
            Console2.WriteLine(sb.ToString(), false);
            Console.ResetColor();
            Console.WriteLine();
            Console.WriteLine();
        }

        /// <summary>
        /// A scan error is logged and turned into an empty list, which RefreshLicense treats like
        /// an empty folder: it shows the manual and starts the watcher.
        /// </summary>
        private IList<License.License> GetLicenses()
        {
            try
            {
                var licenseFolder = ServerUtils.GetLicenseFolder();
                IList<License.License> licenses = ServerUtils.RescanServerAllKeyFile(licenseFolder);
                return licenses;
            }
            catch (Exception ex)
            {
                ServerUtils.ServerLogWrite(LogEventType.Error, ex.ToString());
            }
            return new List<License.License>();
        }

        /// <summary>
        /// Called from the timer when the license server is down. The grace length is
        /// Period_OfflineKey, or Period_OnlineKey_NoLDB when the internet check succeeds. With no
        /// internet, the first three calls only raise _pingCount and return (counts 1, 2, 3); the
        /// fourth and later calls go on to replace the key. The timer does not await this method,
        /// so it returns to the handler at its first pending await.
        /// </summary>
        private async void ReplaceOfflineKey()
        {
            if (this._ActivatedLicense is LANLicense licenseCert)
            {
                double max_minutes = GeneralDataService.Period_OfflineKey;

                var isOnline = await elvezo.Helper.Utils.CheckInternetAsync(true);
                if (isOnline)
                {
                    max_minutes = GeneralDataService.Period_OnlineKey_NoLDB;
                }
                else
                {
                    this._pingCount++;
                    if (this._pingCount < 4)
                        return;
                }

                OfflineLicense? offlineKey = null;
                string file = "";
                if (this._ActivatedLicense is LANLicense lanLicense)
                {
                    file = lanLicense.GetCertFilePath();
                    offlineKey = ((LANLicense)this._ActivatedLicense).GetCertKey(max_minutes);
                }

                if (offlineKey != null)
                {
                    // The grace end is set from the current time: a max_minutes of 60 gives a key
                    // that ends one hour from now, and it is written back to the cert file before
                    // it is used.
                    offlineKey.GracePeriodEnd = DateTime.Now.AddMinutes(max_minutes);
                    offlineKey.WriteCertKey(file);
                    // From here the timer handler sees an OfflineLicense and takes the branch that
                    // watches for the server's return.
                    this._ActivatedLicense = offlineKey;
                }
            }
        }

        /// <summary>
        /// Only a LAN license is deactivated; for an offline key, any other kind or no license this
        /// does nothing.
        /// </summary>
        public void Ended()
        {
            if (this.ActivatedLicense != null)
            {
                if (this.ActivatedLicense is LANLicense license)
                {
                    license.DeactivateLicense();
                }
            }
        }
        /// <summary>
        /// Counts offline attempts in ReplaceOfflineKey; the timer resets it to 0 when the LAN
        /// license reactivates.
        /// </summary>
        private int _pingCount = 0;
        /// <summary>
        /// A one-shot timer (AutoReset false) that the handler starts again after its work,
        /// including after a caught exception, so two ticks do not run at the same time.
        /// </summary>
        private Timer? _checkLicenseTimer = null;

        /// <summary>
        /// Clearing the field lets a later StartCheckLicenseTimer build a new timer.
        /// </summary>
        public void StopCheckLicenseTimer()
        {
            if (_checkLicenseTimer == null)
                return;
            _checkLicenseTimer.Stop();
            _checkLicenseTimer = null;
        }

        /// <summary>
        /// Calling this again while a timer exists does nothing, so only one check timer runs.
        /// </summary>
        public void StartCheckLicenseTimer()
        {
            if (_checkLicenseTimer != null)
                return;

            _checkLicenseTimer = new Timer();
            _checkLicenseTimer.AutoReset = false;
            // 10 * 60 * 1000 = 600,000 ms; the handler drops this to one minute while the server
            // is down and restores it on reconnect.
            _checkLicenseTimer.Interval = 10 * 60 * 1000;     // 10 mins
            _checkLicenseTimer.Elapsed += async (s, e) =>
            {
                try
                {
                    // The LAN branch runs only when the license is Activated or already past its
                    // end. Any other LAN status (InUse, Offline and so on) skips the tick, unless
                    // it is also expired.
                    if (_ActivatedLicense is LANLicense lanLicense
                        && (lanLicense.LicenseStatus == LICENSE_STATUS.Activated || ServerUtils.IsExpiredForServer(lanLicense.SubscriptionType, lanLicense.SubscriptionEnd)))
                    {
                        Console2.WriteLine("[" + DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + "] Pinging Online License Server... >>>>>>>", false);
                        // The values are snapshotted before Scan so the handler can compare them
                        // afterwards and decide what to report.
                        var oldQuantity = lanLicense.TotalQuantity;
                        var oldActiveQuantity = lanLicense.Quantity;
                        var oldEnd = ((LANLicense)_ActivatedLicense).SubscriptionEnd;
                        lanLicense.Scan();
                        // Expiry is checked first, so an expired license is never promoted back to
                        // Activated in the Available branch below.
                        if (ServerUtils.IsExpiredForServer(lanLicense.SubscriptionType, lanLicense.SubscriptionEnd))
                        {
                            // A perpetual license past its end is marked Ended; any other
                            // subscription type is marked Expired.
                            if (lanLicense.SubscriptionType == SUBSCRIPTION_TYPE.Perpetual)
                            {
                                lanLicense.LicenseStatus = LICENSE_STATUS.Ended;
                                Console2.WriteLine("[" + DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + "] Ping Results: License is Ended!", false);
                            }
                            else
                            {
                                lanLicense.LicenseStatus = LICENSE_STATUS.Expired;
                                Console2.WriteLine("[" + DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + "] Ping Results: License is Expired!", false);
                            }
                            Console2.WriteLine("[" + DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + "] ======== Successfully Pinged! ========", false);
                        }
                        else if (lanLicense.LicenseStatus == LICENSE_STATUS.Available)
                        {
                            // A changed end date is reported and pushed to clients through
                            // LServer. A quantity change without an end-date change is only
                            // printed, for example Quantity 3 of TotalQuantity 5 prints "Now
                            // Available: 3 Of 5".
                            var newQuantity = lanLicense.TotalQuantity;
                            var newActiveQuantity = lanLicense.Quantity;
                            if (lanLicense.SubscriptionEnd != oldEnd)
                            {

                                String str = "License Status:  " + _ActivatedLicense.LicenseStatus + System.Environment.NewLine;
                                // When Quantity equals TotalQuantity, a single number is printed
                                // instead of "X Of Y".
                                if (_ActivatedLicense.Quantity == _ActivatedLicense.TotalQuantity)
                                    str += "License Quantity: " + _ActivatedLicense.Quantity.ToString() + System.Environment.NewLine;
                                else
                                    str += "License Quantity Now Available: " + _ActivatedLicense.Quantity.ToString() + " Of " + _ActivatedLicense.TotalQuantity.ToString() + System.Environment.NewLine;
                                str += "Subscription End:  " + lanLicense.SubscriptionEndString;
                                Console.ForegroundColor = ConsoleColor.DarkYellow;
                                Console2.WriteLine(str, true);
                                Console.ResetColor();
                                LServer.Instance.SendLicenseToClients();
                            }
                            else if (oldQuantity != newQuantity || oldActiveQuantity != newActiveQuantity)
                            {
                                String str = "License Status:  " + _ActivatedLicense.LicenseStatus + System.Environment.NewLine;
                                if (_ActivatedLicense.Quantity == _ActivatedLicense.TotalQuantity)
                                    str += "License Quantity: " + _ActivatedLicense.Quantity.ToString() + System.Environment.NewLine;
                                else
                                    str += "License Quantity Now Available: " + _ActivatedLicense.Quantity.ToString() + " Of " + _ActivatedLicense.TotalQuantity.ToString();
                                if (this.ActivatedLicense.LicenseStatus == LICENSE_STATUS.Activated)
                                {
                                    Console.ForegroundColor = ConsoleColor.Cyan;
                                }
                                else if (this.ActivatedLicense.LicenseStatus == LICENSE_STATUS.Expired)
                                {
                                    Console.ForegroundColor = ConsoleColor.DarkRed;
                                }
                                else
                                {
                                    Console.ForegroundColor = ConsoleColor.DarkYellow;
                                }
                                Console2.Write(str, true);
                                Console.ResetColor();
                            }
                            // Scan leaves an answering license as Available, so it is set back to
                            // Activated here; otherwise the next tick's condition would skip it.
                            _ActivatedLicense.LicenseStatus = LICENSE_STATUS.Activated;
                            Console2.WriteLine("[" + DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + "] ======== Successfully Pinged! ========", false);
                        }
                        else if (lanLicense.LicenseStatus != LICENSE_STATUS.NoLicenseServer)
                        {
                            // This status is only printed and left as Scan set it, so later ticks
                            // skip the LAN branch unless the license is expired.
                            Console2.WriteLine($"[{DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss")}] This License are {lanLicense.LicenseStatus}!", false);
                        }
                        else
                        {
                            Console2.WriteLine($"[{DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss")}] Ping Results: License Server is down off!", false);
                            // Marking the license Offline and shortening the interval to 60,000 ms
                            // makes the handler check again every minute while the offline key is
                            // swapped in.
                            _ActivatedLicense.LicenseStatus = LICENSE_STATUS.Offline;
                            _checkLicenseTimer.Interval = 1 * 60 * 1000;     // 1 mins

                            //Replace Offline Key!
                            this.ReplaceOfflineKey();
                        }
                    }
                    else if (_ActivatedLicense is OfflineLicense oLicense)
                    {
                        // Check Internet Connection
                        var isOnline = await elvezo.Helper.Utils.CheckInternetAsync(true);
                        // On the offline-key path, nothing is retried until the internet check
                        // succeeds; after that, the LAN license is rebuilt from the key and
                        // scanned.
                        if (isOnline)
                        {
                            // try to connect to Live License Server
                            Console2.WriteLine("[" + DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + "] License Server Live Checking...", false);
                            // The rebuilt license is a new object built from the offline key, and
                            // is scanned before anything is activated.
                            LANLicense lLicense = oLicense.GetLANLicense();
                            lLicense.Scan();
                            if (lLicense.LicenseStatus == LICENSE_STATUS.Available)
                            {
                                // Once the server answers again, the ten-minute interval is
                                // restored, the license is activated and the offline-attempt
                                // counter is reset.
                                _checkLicenseTimer.Interval = 10 * 60 * 1000;     // 10 mins
                                lLicense.ActivateLicense();
                                _pingCount = 0;
                                // _ActivatedLicense changes only when an entry in _Licenses
                                // compares equal to lLicense; otherwise the OfflineLicense stays
                                // active although lLicense was activated.
                                License.License? license = _Licenses.Where(x => x == lLicense).FirstOrDefault();
                                if (license != null)
                                    _ActivatedLicense = license;

                                Console2.WriteLine("[" + DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + "] License Server are back live!", false);
                                return;
                            }
                            else if (lLicense.LicenseStatus != LICENSE_STATUS.NoLicenseServer)
                            {
                                Console2.WriteLine($"[{DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss")}] This License are {lLicense.LicenseStatus}!", false);
                            }
                            else
                            {
                                Console2.WriteLine("[" + DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + "] License Server still Down off!", false);
                            }
                        }
                        else
                        {
                            Console2.WriteLine("[" + DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + "] Internet Down Off!", false);
                        }

                    }
                }
                catch (Exception ex)
                {
                    // The error is logged and the handler falls through to the Start below instead
                    // of stopping.
                    ServerUtils.ServerLogWrite(LogEventType.Error, ex.ToString());
                }
                // Because AutoReset is false, this schedules the next tick with whichever Interval
                // is now set, ten minutes or one.
                _checkLicenseTimer.Start();
            };
            _checkLicenseTimer.Start();
        }

        /// <summary>
        /// Posts a form with the machine's MAC, user name, machine name, build date and license id,
        /// blocking on the results. All errors are logged and none is thrown to RefreshLicense.
        /// </summary>
        public void New_Log(string user_id, string license_id, string buildDate)
        {
            String url = "https://www.vendor.example/trial-license/new-log";

            String mac = Utils.GetMACAddress();
            String user = System.Environment.UserName;
            String machine = System.Environment.MachineName;
            String os = "License Server";

            List<KeyValuePair<String, String>> PostData = new List<KeyValuePair<String, String>>();
            PostData.Add(new KeyValuePair<String, String>("mac", mac));
            PostData.Add(new KeyValuePair<String, String>("machine", machine));
            PostData.Add(new KeyValuePair<String, String>("user", user));
            PostData.Add(new KeyValuePair<String, String>("os", os));
            PostData.Add(new KeyValuePair<String, String>("build", buildDate));
            PostData.Add(new KeyValuePair<String, String>("license_id", license_id));
            // A user id of "0" is left out of the form rather than sent.
            if (user_id != "0")
                PostData.Add(new KeyValuePair<String, String>("user_id", user_id));

            String status = "";

            // FreeLicense is tested before TrialLicense; LAN licenses, offline keys and a null
            // license all send "Start".
            if (this._ActivatedLicense is FreeLicense)
            {
                status = "FREE";
            }
            else if (this._ActivatedLicense is TrialLicense)
            {
                status = "TRIAL";
            }
            else
            {
                status = "Start";
            }
            PostData.Add(new KeyValuePair<String, String>("status", status));

            try
            {
                // Blocking on Result wraps network failures in AggregateException, which the
                // general catch logs; the HttpRequestException catch sees non-success replies
                // raised by EnsureSuccessStatusCode.
                var httpClientHandler = new HttpClientHandler();
                var httpClient = new HttpClient(httpClientHandler);
                var result = httpClient.PostAsync(url, new FormUrlEncodedContent(PostData));
                result.Result.EnsureSuccessStatusCode();
                var readTask = result.Result.Content.ReadAsStringAsync().Result;
            }
            catch (HttpRequestException ex)
            {
                ServerUtils.ServerLogWrite(LogEventType.Error, ex.ToString());
            }
            catch (Exception ex)
            {
                ServerUtils.ServerLogWrite(LogEventType.Error, ex.ToString());
            }
        }

        /// <summary>
        /// Sets license.Email from the "email" field of the reply; a missing or null field gives
        /// "". Licenses forced offline by an admin return at once and keep their existing Email.
        /// </summary>
        private void RefreshUserData(License.License license)
        {
            if (license.IsOffline == OFFLINE_TYPE.FORCE_OFFLINE_ADMIN)
                return;

            const string API_URL = "https://www.vendor.example/wp-json/cp/getdata";
            
            List<KeyValuePair<String, String>> PostData = new List<KeyValuePair<String, String>>();
            PostData.Add(new KeyValuePair<String, String>("userid", license.UserID));

            try
            {
                var httpClientHandler = new HttpClientHandler();
                var httpClient = new HttpClient(httpClientHandler);
                var result = httpClient.PostAsync(API_URL, new FormUrlEncodedContent(PostData));
                    result.Result.EnsureSuccessStatusCode();
                    var readTask = result.Result.Content.ReadAsStringAsync().Result;
                    
                    // An empty or whitespace-only body clears Email and returns without trying to
                    // parse it.
                    if (string.IsNullOrWhiteSpace(readTask))
                    {
                        ServerUtils.ServerLogWrite(LogEventType.Warning, "RefreshUserData: Empty response from server");
                        license.Email = "";
                        return;
                    }

                    try
                    {
                        var jsonTask = Newtonsoft.Json.Linq.JObject.Parse(readTask);
                        license.Email = (string?)jsonTask.GetValue("email") ?? "";
                        return;
                    }
                    catch (Newtonsoft.Json.JsonReaderException jsonEx)
                    {
                        // The logged body is cut to its first 200 characters; Math.Min keeps a
                        // shorter body, say 50 characters, from making Substring throw.
                        ServerUtils.ServerLogWrite(LogEventType.Warning, $"RefreshUserData: Invalid JSON response - {jsonEx.Message}. Response: {readTask.Substring(0, Math.Min(200, readTask.Length))}");
                    }
                    catch (Exception parseEx)
                    {
                        ServerUtils.ServerLogWrite(LogEventType.Error, $"RefreshUserData: Error parsing user data - {parseEx.Message}");
                    }
            }
            catch (HttpRequestException httpEx)
            {
                ServerUtils.ServerLogWrite(LogEventType.Warning, $"RefreshUserData: Network error - {httpEx.Message}");
            }
            catch (Exception ex)
            {
                ServerUtils.ServerLogWrite(LogEventType.Error, $"RefreshUserData: Unexpected error - {ex.ToString()}");
            }
            
            // Reached after any caught exception, so a failure always leaves Email empty instead
            // of stale.
            license.Email = "";
        }

        /// <summary>
        /// The order matters. State is cleared, the folder is scanned, and an empty result hands
        /// control to the watcher. Otherwise one license is chosen and activated, user info is
        /// printed, _Licenses is rebuilt, usage is logged, an offline key may take over, and the
        /// final status is printed.
        /// </summary>
        public async void RefreshLicense()
        {
            // While the rescan runs, ActivatedLicense is null and TryGetAvailableLicense returns
            // false.
            this._Licenses.Clear();
            this._ActivatedLicense = null;

            IList<License.License> licenses = this.GetLicenses();
            // This is also reached when GetLicenses caught a scan error and returned an empty
            // list.
            if (licenses.Count == 0)
            {
                LManager.Instance.ShowManual();

                this.CreateLicenseFileWatcher();

                return;
            }
            // The watcher is stopped only once a scan finds at least one license.
            this.StopFileWatcher();

            // If the first license is not Available, the first Available one replaces it. For
            // [InUse, Expired, Available] the third is chosen; with none Available, the first is
            // kept.
            var defaultLicense = licenses[0];

            //Check Available licensqe!
            if (defaultLicense.LicenseStatus != LICENSE_STATUS.Available)
            {
                License.License? newLicense = licenses.Where(x => x.LicenseStatus == LICENSE_STATUS.Available)
                                                      .FirstOrDefault();
                if (newLicense != null)
                {
                    defaultLicense = newLicense;
                }
            }

            if (defaultLicense != null && defaultLicense.LicenseStatus == LICENSE_STATUS.Available)
            {
                // An Available license activates only when its DeviceSerial matches _cpu_id. LAN
                // licenses go through ActivateLicense instead of having the status set directly,
                // and the status it leaves decides the following steps.
                if (defaultLicense.DeviceSerial != _cpu_id)
                {
                    defaultLicense.LicenseStatus = LICENSE_STATUS.MisMatchSerial;
                }
                else if (defaultLicense is LANLicense)
                {
                    ((LANLicense)defaultLicense).ActivateLicense();
                }
                else
                {
                    defaultLicense.LicenseStatus = LICENSE_STATUS.Activated;
                }
            }

            // An InUse license with this device's serial is activated again the same way. One with
            // another serial stays InUse and is shown in red at the end.
            if (defaultLicense != null
                && defaultLicense.LicenseStatus == LICENSE_STATUS.InUse
                && defaultLicense.DeviceSerial == _cpu_id)
            {
                if (defaultLicense is LANLicense)
                {
                    ((LANLicense)defaultLicense).ActivateLicense();
                }
                else
                {
                    defaultLicense.LicenseStatus = LICENSE_STATUS.Activated;
                }
            }

            // Only an Activated license becomes _ActivatedLicense at this point, and its cert key
            // is written to its cert file path.
            if (defaultLicense != null && defaultLicense.LicenseStatus == LICENSE_STATUS.Activated)
            {
                _ActivatedLicense = defaultLicense;

                string file = _ActivatedLicense.GetCertFilePath();
                _ActivatedLicense.WriteCertKey(file);
            }

            if (defaultLicense != null)
            {
                Console2.WriteLine();
                Console.ForegroundColor = ConsoleColor.White;
                Console2.WriteLine("Checking User Info...", false);
                // Runs for the chosen license whatever its status, and makes a blocking web
                // request before the info is printed.
                this.RefreshUserData(defaultLicense);
                string teams = "NOT LICENSED";
                // The test is an ordering comparison, so any SERVER_ADDON value declared at or
                // after Enterprise enables teams.
                if (defaultLicense.ServerAddOn >= SERVER_ADDON.Enterprise)
                {
                    teams = "ENABLED";
                }
                string strUserInfo = "UserID: " + defaultLicense.UserID + System.Environment.NewLine +
                    "LicenseID: " + defaultLicense.LicenseID + System.Environment.NewLine +
                    "UserName: " + defaultLicense.UserName + System.Environment.NewLine +
                    "Email: " + defaultLicense.Email + System.Environment.NewLine +
                    "ServerAddOn: " + defaultLicense.ServerAddOn.ToString() + System.Environment.NewLine +
                    "Teams Addon: " + teams + System.Environment.NewLine +
                    "IsOffline: " + defaultLicense.IsOffline.ToString();
                Console.ForegroundColor = ConsoleColor.DarkCyan;
                Console2.WriteLine(strUserInfo, true);
                Console.ForegroundColor = ConsoleColor.Cyan;
                Console2.WriteLine("Check User Info Done!", false);
                Console.ResetColor();
                Console2.WriteLine();
            }

            foreach (var lic in licenses)
            {
                // LAN_HID licenses that are Deactivated or Killed are listed as Suspended.
                if (lic.DeviceType == DEVICE_TYPE.LAN_HID)
                {
                    if (lic.LicenseStatus == LICENSE_STATUS.Deactivated || lic.LicenseStatus == LICENSE_STATUS.Killed)
                    {
                        lic.LicenseStatus = LICENSE_STATUS.Suspended;
                    }
                }

                if (lic is LANLicense licenseCert && licenseCert.IsOffline != OFFLINE_TYPE.FORCE_OFFLINE_ADMIN)
                {
                    // A LAN license not forced offline reports NoLicenseServer; if the internet
                    // check also fails, it is relabelled Offline, keeping a down server apart from
                    // a missing connection.
                    if (lic.LicenseStatus == LICENSE_STATUS.NoLicenseServer)
                    {
                        var isConnected = await elvezo.Helper.Utils.CheckInternetAsync(true);
                        if (!isConnected)
                        {
                            lic.LicenseStatus = LICENSE_STATUS.Offline;
                        }
                    }
                }
                _Licenses.Add(lic);
            }

            // At this point _ActivatedLicense can only have been set from defaultLicense, so the
            // ids logged are those of the activated license.
            if (_ActivatedLicense != null && _ActivatedLicense.IsOffline != OFFLINE_TYPE.FORCE_OFFLINE_ADMIN)
            {
                Console2.WriteLine();
                Console.ForegroundColor = ConsoleColor.White;
                Console2.WriteLine("Logging Data...", false);
                this.New_Log(defaultLicense.UserID, defaultLicense.LicenseID, elvezo.Helper.Utils.GetBuildDate().ToString("yyyy.MM.dd"));
                Console2.WriteLine("Logging Data OK!", false);
                Console.ResetColor();
                Console2.WriteLine();
            }
            // If nothing activated, the chosen license is still stored so the status report below
            // and TryGetAvailableLicense have a license to read.
            if (_ActivatedLicense == null)
            {
                this._ActivatedLicense = defaultLicense;
            }
            if (_ActivatedLicense != null && _ActivatedLicense.IsOffline != OFFLINE_TYPE.FORCE_OFFLINE_ADMIN)//Check OfflineLicense
            {
                // An offline key is tried only for these unreachable-server statuses, and only a
                // LAN license can supply one.
                if (_ActivatedLicense.LicenseStatus == LICENSE_STATUS.NoInternet
                    || _ActivatedLicense.LicenseStatus == LICENSE_STATUS.NoLicenseServer
                    || _ActivatedLicense.LicenseStatus == LICENSE_STATUS.Offline
                    || _ActivatedLicense.LicenseStatus == LICENSE_STATUS.UnKnown)//No Internet, No Server or Offline cases!
                {
                    OfflineLicense? offlineLicense = null;
                    string file = "";
                    if (this._ActivatedLicense is LANLicense licenseCert)
                    {
                        file = licenseCert.GetCertFilePath();
                        offlineLicense = licenseCert.GetCertKey(0);
                    }

                    if (offlineLicense != null)
                    {
                        DateTime check = offlineLicense.LastConnected;

                        // Grace end minus last connection, in minutes. With LastConnected 10:00
                        // and GracePeriodEnd 10:01, diff is 1, so the grace is renewed from now;
                        // with an end of 10:30, diff is 30 and the stored end is kept.
                        double diff = (offlineLicense.GracePeriodEnd - check).TotalMinutes;

                        if (diff < 2)
                        {
                            double max_minutes = GeneralDataService.Period_OfflineKey;

                            var isOnline = await elvezo.Helper.Utils.CheckInternetAsync(true);
                            if (isOnline)
                            {
                                max_minutes = GeneralDataService.Period_OnlineKey_NoLDB;
                            }

                            offlineLicense.GracePeriodEnd = DateTime.Now.AddMinutes(max_minutes);
                            offlineLicense.WriteCertKey(file);
                        }

                        // The key is marked Activated before the expiry check. An expired key is
                        // not used, and _ActivatedLicense stays the LAN license with its
                        // unreachable status.
                        offlineLicense.LicenseStatus = LICENSE_STATUS.Activated;
                        if (offlineLicense.IsExpired())
                        {
                            Console2.WriteLine();
                            Console.ForegroundColor = ConsoleColor.Red;
                            Console2.WriteLine("Expired Offline License", false);
                            Console.ResetColor();
                            Console2.WriteLine();
                        }
                        else
                        {
                            this._ActivatedLicense = offlineLicense;
                            // The check timer starts here, so its offline-key branch can later
                            // notice the server's return and switch back.
                            this.StartCheckLicenseTimer();
                            Console2.WriteLine();
                            Console.ForegroundColor = ConsoleColor.Red;
                            Console2.WriteLine("Replaced Offline License", false);
                            Console.ResetColor();
                            Console2.WriteLine();
                        }
                    }
                }
            }

            Console.WriteLine();
            // _ActivatedLicense is set by now, because the scan was non-empty and the fallback
            // above stored the chosen license.
            String str = "License Status:  " + _ActivatedLicense.LicenseStatus + System.Environment.NewLine;
            if (_ActivatedLicense.Quantity == _ActivatedLicense.TotalQuantity)
                str += "License Quantity: " + _ActivatedLicense.Quantity.ToString();
            else
                str += "License Quantity Now Available: " + _ActivatedLicense.Quantity.ToString() + " Of " + _ActivatedLicense.TotalQuantity.ToString();
            if (_ActivatedLicense.LicenseStatus == LICENSE_STATUS.InUse)
            {
                // InUse here means a license with another device's serial, or one whose
                // reactivation left it InUse.
                str += System.Environment.NewLine + "This LAN.key License is 'In Use' by another Machine, Please Close the running other LLS and Try Again.";
            }
            // The colour follows the status: cyan for Activated, red for InUse, dark red for
            // Expired, dark yellow for everything else.
            if (_ActivatedLicense.LicenseStatus == LICENSE_STATUS.Activated)
            {
                Console.ForegroundColor = ConsoleColor.Cyan;
            }
            else if (_ActivatedLicense.LicenseStatus == LICENSE_STATUS.InUse)
            {
                Console.ForegroundColor = ConsoleColor.Red;
            }
            else if (this.ActivatedLicense.LicenseStatus == LICENSE_STATUS.Expired)
            {
                Console.ForegroundColor = ConsoleColor.DarkRed;
            }
            else
            {
                Console.ForegroundColor = ConsoleColor.DarkYellow;
            }
            Console2.WriteLine(str, true);
            Console.ResetColor();
            Console.WriteLine();
            Console.WriteLine();
        }
    }
}
