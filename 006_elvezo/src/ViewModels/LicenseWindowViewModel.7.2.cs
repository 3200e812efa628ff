/*
 * Runs the license window's account check, license downloads and LAN license server actions for a
 * ReactiveUI view model. ChangeLoggedInStatusForLicense and DownloadLicense do their slow work off
 * the UI thread, in RefreshUserData's callback or on RxApp.TaskpoolScheduler, and post their
 * visible updates back through RxApp.MainThreadScheduler. The LAN server address and port
 * properties read and write the fields of the shared elvezoOptions.Instance.MainOption directly,
 * so edits land in the options object. OnLSConnect first tears down any connection through
 * OnLSDisconnect and then calls ConnectServer, while login, refresh, sync and admin changes each
 * send a MESSAGE_TYPE request over _LSClient.
 */
using Avalonia.Controls;
using elvezo.License;
using elvezo.Models;
using elvezo.ViewModels.Tools;
using Newtonsoft.Json.Linq;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reactive.Concurrency;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Input;

namespace elvezo.ViewModels
{
    public partial class LicenseWindowViewModel : ReactiveObject
    {
        #region LogTab Methods
        /// <summary>
        /// Fills the main window's account fields for a license, reusing the email cached in
        /// LastUsedLicenseInfo when it was saved for the same user and license, and otherwise
        /// fetching it through RefreshUserData.
        /// </summary>
        private void ChangeLoggedInStatusForLicense(License.License fl)
        {
            // With no user ID there is no cache key and nothing to look up, so the account fields
            // are left unchanged.
            if (string.IsNullOrEmpty(fl.UserID))
                return;

            //Check the license_info in the main_option for user to be changed without changing the stream status
            string encryptEmail = "";
            string lastLicenseID = "";
            string lastUserID = "";

            // The three locals stay empty unless the cache decrypts cleanly, and empty values
            // force the refresh branch below.
            if (elvezoOptions.Instance.MainOption.LastUsedLicenseInfo.Length > 0)
            {
                try
                {
                    // The cache is decrypted with the current user ID as the key argument, so a
                    // cache written for another user is expected to fail or not match; the empty
                    // catch turns any such failure into a cache miss.
                    string lastDecryptedData = Helper.Encryption.DecryptWithoutPrefix(elvezoOptions.Instance.MainOption.LastUsedLicenseInfo, fl.UserID);
                    if (lastDecryptedData.Length > 0)
                    {
                        string[] splitRes = lastDecryptedData.Split(":::", StringSplitOptions.RemoveEmptyEntries);
                        // The cache must hold exactly "userID:::licenseID:::email". Because empty
                        // entries are removed, a record with an empty email splits into two parts
                        // and counts as no cache.
                        if (splitRes.Length == 3)
                        {
                            lastUserID = splitRes[0];
                            lastLicenseID = splitRes[1];
                            encryptEmail = splitRes[2];
                        }
                    }
                }
                catch { }
                
            }

            // Example: a cache of "u1:::L7:::<email>" with fl.UserID "u1" and fl.LicenseID "L7"
            // skips the network call and goes straight to UpdateUserInfoData with the cached
            // email; any other pair triggers RefreshUserData.
            if (lastUserID != fl.UserID || lastLicenseID != fl.LicenseID)
            {
                RefreshUserData(fl.UserID, (email) =>
                {
                    Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                    {
                        // An empty email from the refresh puts the account into its offline
                        // display and writes no cache, so the next call retries the lookup.
                        if (string.IsNullOrEmpty(email))
                        {
                            MainWindowViewModel.Instance.SignInOutToolTip = $"Server: {GetServerName()}\nEmail: {"Not Found"}";
                            MainWindowViewModel.Instance.UserFullName = "Account Offline";
                            MainWindowViewModel.Instance.UserName = "";
                            MainWindowViewModel.Instance.UserId = $"UserID: {LoginId}";
                            MainWindowViewModel.Instance.UserEmail = "";
                            MainWindowViewModel.Instance.UserShortName = "";
                            NodeTreeViewModel.Instance.CloudPacks.InfoText = "Account Offline";
                        }
                        else
                        {
                            // Stores the same triple the cache reader above expects, encrypted
                            // with the user ID, so a later call for this user and license can
                            // reuse the email.
                            string enryptDataDuser = $"{fl.UserID}:::{fl.LicenseID}:::{email}";
                            elvezoOptions.Instance.MainOption.LastUsedLicenseInfo = Helper.Encryption.Encrypt(enryptDataDuser, fl.UserID);
                            UpdateUserInfoData(fl.UserID, email);
                        }
                    });

                });
            }
            else
            {
                // Cache hit: the decrypted email is used as is, with no server round trip.
                UpdateUserInfoData(fl.UserID, encryptEmail);
            }
        }

        /// <summary>
        /// Binds a data grid cell to a license and paints its text to match the license status. The
        /// work runs on the UI thread because it touches Avalonia controls.
        /// </summary>
        public void RefreshStatusColor(LicenseViewModel license, BHDataGridCell? cell)
        {
            if (cell == null) return;
            Scheduler.Schedule(RxApp.MainThreadScheduler, () => {
                if (cell != null)
                {
                    // Remembers the cell on the license view model, so later status changes can
                    // find the cell that shows it.
                    if (license.StatusCell == null || license.StatusCell != cell)
                    {
                        license.StatusCell = cell;
                    }
                }
                    
                // Statuses fall into four brush groups plus a fallback brush for any status not
                // listed.
                if (license.Status == LICENSE_STATUS.Available)
                {
                    cell!.Foreground = Avalonia.Media.Brushes.DeepSkyBlue;
                }
                else if (license.Status == LICENSE_STATUS.Activated || license.Status == LICENSE_STATUS.TakingOver)
                {
                    cell!.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromUInt32(0xFF91A182), 1);
                }
                else if (license.Status == LICENSE_STATUS.InUse || license.Status == LICENSE_STATUS.Killed || license.Status == LICENSE_STATUS.QTYUSED || license.Status == LICENSE_STATUS.OfflineEnded || license.Status == LICENSE_STATUS.MisMatchSerial)
                {
                    cell!.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromUInt32(0xFFF7575A), 1); //red lighting color        
                }
                else if (license.Status == LICENSE_STATUS.Expired || license.Status == LICENSE_STATUS.Ended || license.Status == LICENSE_STATUS.NoLicenseServer || license.Status == LICENSE_STATUS.NoInternet || license.Status == LICENSE_STATUS.NoneAvailable || license.Status == LICENSE_STATUS.Suspended || license.Status == LICENSE_STATUS.DeviceMissing || license.Status == LICENSE_STATUS.UpdateDisabled || license.Status == LICENSE_STATUS.Offline)
                {
                    cell!.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromUInt32(0xFFF7DA9B), 1);

                    // Only DeviceMissing also switches the cell to italic, on top of the brush it
                    // shares with its group.
                    if(license.Status == LICENSE_STATUS.DeviceMissing)
                        cell!.FontStyle = Avalonia.Media.FontStyle.Italic;
                }
                else
                {
                    cell!.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromUInt32(0xFFA9ABA5), 1);
                }
            });
        }

        /// <summary>
        /// Downloads a license key file from a colon-separated token of the form
        /// "type:key:userID:licenseID". The prefix picks a cloud scan, a pool scan, or an HTTP
        /// request, and each result is written into the license folder.
        /// </summary>
        public void DownloadLicense(string tokenUrl)
        {
            // Empty fields are dropped by the split, so a token with an empty field shifts the
            // later fields left. Tokens with fewer than four parts are ignored without any
            // message.
            string[] tUrl = tokenUrl.Split(":", StringSplitOptions.RemoveEmptyEntries);

            if (tUrl.Length >= 4)
            {
                string type = tUrl[0].Trim();
                string key = tUrl[1].Trim();
                string uid = tUrl[2].Trim();
                string lid = tUrl[3].Trim();
                // Hides the paste box while downloading. Each branch below posts
                // IsVisiblePasteLicenseKey = true back on the UI thread when it finishes, whatever
                // the outcome.
                IsVisiblePasteLicenseKey = false;

                PasteTextInfo = "Downloading License...";
                // The prefix is tested on the raw token, not on the trimmed type field.
                if (tokenUrl.StartsWith("Cloud:"))
                {

                    Scheduler.Schedule(RxApp.TaskpoolScheduler, () => {

                        try
                        {
                            CloudLicense license = new CloudLicense();
                            license.DeviceSerial = key;
                            // Scan fills in LicenseStatus and Version for the serial from the
                            // token's key field.
                            license.Scan();

                            // Both Available and InUse count as existing licenses, so an in-use
                            // cloud license can still be saved locally.
                            if (license.LicenseStatus == LICENSE_STATUS.Available || license.LicenseStatus == LICENSE_STATUS.InUse)
                            {
                                // Example: machine "PC1", version number 3 and serial "ABC" give
                                // "Lic-(PC1)[3]-Cloud_ABC.key".
                                string lic_name = $"Lic-({Environment.MachineName})[{License.License.GetNumberFromVersion(license.Version)}]-Cloud_{license.DeviceSerial}.key";
                                license.LicensePath = Path.Combine(Helper.Utils.GetLicenseFolder(), lic_name);
                                license.WriteLicenseInfo(license.LicensePath);

                                Scheduler.Schedule(RxApp.MainThreadScheduler, () => {
                                    Utils.ShowInfoMessage(Helper.LogEventType.SUCCESS, $"Downloaded License:", $" Your License .key file was just downloading into the 'Licenses' folder.");
                                });
                            }
                            else
                            {
                                Scheduler.Schedule(RxApp.MainThreadScheduler, () => {
                                    Utils.ShowInfoMessage(Helper.LogEventType.ERROR, $"Downloaded License Failed:", $"This License doesn't exist on the License Database.");

                                });
                            }
                        }
                        catch (Exception ex)
                        {
                            Helper.Utils.LogWrite(Helper.LogEventType.WARNING, ex.Message);

                            Scheduler.Schedule(RxApp.MainThreadScheduler, () => {
                                Utils.ShowInfoMessage(Helper.LogEventType.ERROR, $"Downloaded License Failed:", $"Downloading the License happens the erros. Please check the User.log.");
                            });
                        }
                        // Runs after both the success and the failure paths, so the paste box
                        // always comes back.
                        Scheduler.Schedule(RxApp.MainThreadScheduler, () => {
                            IsVisiblePasteLicenseKey = true;
                        });
                    });
                }
                else if (tokenUrl.StartsWith("Pool:"))
                {
                    // Written on the pool thread and read in the UI callback scheduled after it on
                    // the same thread, so the flag is set before that callback is queued.
                    bool isSuccess = false;
                    Scheduler.Schedule(RxApp.TaskpoolScheduler, () => {

                        try
                        {
                            ChildCloudLicense license = new ChildCloudLicense();
                            license.DeviceSerial = key;
                            license.Scan();

                            // Pool licenses are saved only when Available; an InUse pool license,
                            // or any exception, leaves isSuccess false and shows the retry
                            // message.
                            if (license.LicenseStatus == LICENSE_STATUS.Available)
                            {
                                string lic_name = $"Lic-({Environment.MachineName})[{License.License.GetNumberFromVersion(license.Version)}]-Pool_{license.DeviceSerial}.key";
                                license.LicensePath = Path.Combine(Helper.Utils.GetLicenseFolder(), lic_name);
                                license.WriteLicenseInfo(license.LicensePath);
                                isSuccess = true;
                            }
                        }
                        catch { }
                        
                        // Restores the paste box and reports the outcome in a single UI callback.
                        Scheduler.Schedule(RxApp.MainThreadScheduler, () => {
                            IsVisiblePasteLicenseKey = true;
                            if (isSuccess)
                            {
                                Utils.ShowInfoMessage(Helper.LogEventType.SUCCESS, $"Downloaded License:", $" Your License .key file was just downloading into the 'Licenses' folder.");
                            }
                            else
                            {
                                Utils.ShowInfoMessage(Helper.LogEventType.ERROR, $"Downloaded License Failed:", $"Re-try it again in a few minutes.");
                            }
                        });

                    });
                }
                else
                {
                    // For any other prefix, the key file is requested from the vendor's trial
                    // download service over HTTP.
                    Scheduler.Schedule(RxApp.TaskpoolScheduler, () =>
                    {
                        string url = "https://license-vendor.example/trial-license/download";

                        // The token's license ID, key and user ID are posted as form fields.
                        List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>>()
                        {
                            new KeyValuePair<string, string>("license_id", lid),
                            new KeyValuePair<string, string>("serial", key),
                            new KeyValuePair<string, string>("user_id", uid)
                        };

                        try
                        {
                            var httpHandler = new HttpClientHandler();
                            HttpClient httpClient = new HttpClient(httpHandler);
                            var r = httpClient.PostAsync(url, new FormUrlEncodedContent(parameters));
                            // A non-success HTTP status throws here and lands in the outer catch,
                            // which shows the retry message.
                            r.Result.EnsureSuccessStatusCode();

                            string data = r.Result.Content.ReadAsStringAsync().Result;

                            try
                            {
                                JObject jData = JObject.Parse(data);
                                int stsVal = (int)jData.GetValue("status");
                                // Only status 314 leads to a key file; 312 reports that the
                                // license is not found, and any other value, or a parse or field
                                // error, shows "Retry it Now!".
                                if (stsVal == 314)
                                {
                                    string device = (string)jData.GetValue("device");

                                    License.License lice = null;

                                    // The "device" field picks the license class. "System" also
                                    // renames the file prefix to "SYS", "USB" keeps the token's
                                    // own type field, and anything else is treated as an iLok
                                    // license.
                                    if (device == "System")
                                    {
                                        lice = new SystemLicense();
                                        type = "SYS";
                                    }
                                    else if (device == "USB")
                                        lice = new UsbLicense();
                                    else
                                        lice = new iLokLicense();

                                    string license_key = (string)jData.GetValue("result");
                                    string userId = (string)jData.GetValue("userid");
                                    // The server sends the license as a number string, which is
                                    // turned into a version and also used for the display name.
                                    lice.Version = License.License.GetVersionFromNumber((string)jData.GetValue("license"));
                                    lice.UserID = userId;
                                    lice.DeviceSerial = key;
                                    lice.LicenseID = lid;
                                    lice.License_Key = license_key;
                                    lice.MachineName = (string)jData.GetValue("machine_name");
                                    lice.LicenseName = License.License.GetVersionString(lice.Version);

                                    // Example: type "SYS", version number 2 and serial "XYZ" on
                                    // machine "PC1" give "Lic-(PC1)[2]-SYS_XYZ.key".
                                    string lic_name = $"Lic-({Environment.MachineName})[{License.License.GetNumberFromVersion(lice.Version)}]-{type}_{lice.DeviceSerial}.key";
                                    lice.LicensePath = Path.Combine(Helper.Utils.GetLicenseFolder(), lic_name);
                                    // Unlike the cloud and pool branches, this path passes the
                                    // downloaded key string explicitly.
                                    lice.WriteLicenseInfo(lice.LicensePath, license_key);

                                    Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                                    {
                                        IsVisiblePasteLicenseKey = true;

                                        Utils.ShowInfoMessage(Helper.LogEventType.SUCCESS, "Downloaded License:", " Your Licnese.key file was just downloading into the 'Licenses' folder.");
                                    });
                                }
                                else if (stsVal == 312)
                                {
                                    // 312 is reported as a missing license; nothing is written.
                                    Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                                    {
                                        Utils.ShowInfoMessage(Helper.LogEventType.ERROR, "No Found License: ", $"The current license is not exist the License Database.");
                                    });
                                }
                                else
                                {
                                    // Any other status shows the same retry message as the error
                                    // paths.
                                    Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                                    {
                                        Utils.ShowInfoMessage(Helper.LogEventType.ERROR, "Retry it Now!", "");
                                    });
                                }


                            }
                            catch(Exception)
                            {
                                // Catches JSON parsing, casting and file-writing errors from the
                                // 314 branch separately from the HTTP errors caught outside.
                                Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                                {
                                    Utils.ShowInfoMessage(Helper.LogEventType.ERROR, "Retry it Now!", "");
                                });
                            }
                        }
                        catch (Exception)
                        {
                            Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                            {
                                Utils.ShowInfoMessage(Helper.LogEventType.ERROR, "Retry it Now!", "");
                            });
                        }
                        // Runs after every outcome of the HTTP branch, so the paste box is
                        // restored even when a message was already shown.
                        Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                        {
                            IsVisiblePasteLicenseKey = true;
                        });
                    });
                }
            }
        }

        /// <summary>
        /// Picks the subscription end date to treat as the current one: the last Activated or
        /// Available license in list order, or else the latest end date among all licenses.
        /// </summary>
        private DateTime GetLastActiveLicenseEndDate()
        {
            // LastOrDefault takes the last match in list order, not the latest date.
            var last = Licenses.LastOrDefault(x => x.Status == LICENSE_STATUS.Activated || x.Status == LICENSE_STATUS.Available);

            if(last != null)
            {
                return last.GetLicense().SubscriptionEnd;
            }
            else
            {
                // With no usable license, the dates are sorted newest first. An empty list yields
                // default(DateTime).
                var latest = Licenses.Select(x => x.GetLicense().SubscriptionEnd).OrderByDescending(d => d).FirstOrDefault();
                // default(DateTime) means an empty list or only unset dates, and it is replaced by
                // the current time so callers never get DateTime.MinValue.
                if (latest == default(DateTime))
                {
                    return DateTime.Now;
                }
                else
                    return latest;
            }

           
        }

        #endregion

        #region LicenseWindow Methods
        public bool IsVisibleServerTab { get => _IsVisibleServerTab; set => this.RaiseAndSetIfChanged(ref _IsVisibleServerTab, value); }

        /// <summary>
        /// These two properties pass the option object's fields by ref, so the change notification
        /// and the stored option are the same value; ref only works because LSIPAddress and LSPort
        /// are fields there.
        /// </summary>
        public string LSIPAddress { get => elvezoOptions.Instance.MainOption.LSIPAddress; set => this.RaiseAndSetIfChanged(ref elvezoOptions.Instance.MainOption.LSIPAddress, value); }
        public int LSPort { get => elvezoOptions.Instance.MainOption.LSPort; set => this.RaiseAndSetIfChanged(ref elvezoOptions.Instance.MainOption.LSPort, value); }
        public bool IsConnectButtonEnabled { get => _IsConnectButtonEnabled; set => this.RaiseAndSetIfChanged(ref _IsConnectButtonEnabled, value); }
        public string LSConnectStatus { get => _LSConnectStatus; set => this.RaiseAndSetIfChanged(ref _LSConnectStatus, value); }

        public LicenseServerInfo LicenseServerInfo
        {
            get => _LicenseServerInfo;
            set => this.RaiseAndSetIfChanged(ref _LicenseServerInfo, value);
        }
        public int AvailableLicenses
        {

            get => _AvailableLicenses;
            set
            {
                this.RaiseAndSetIfChanged(ref _AvailableLicenses, value);
            }
        }
        public int InUseLicenses
        {
            get => _InUseLicenses;
            set
            {
                this.RaiseAndSetIfChanged(ref _InUseLicenses, value);
            }
        }
        public int Connections { get => _Connections; set => this.RaiseAndSetIfChanged(ref _Connections, value);}
        public int SelectedServerTabIndex {  get => _SelectedServerTabIndex; set => this.RaiseAndSetIfChanged(ref _SelectedServerTabIndex, value);}
        public ObservableCollection<ClientInfo> ClientInfos { get => _ClientInfos; set => this.RaiseAndSetIfChanged(ref _ClientInfos, value); }
        public ObservableCollection<Models.Tools.ExtraLogModel> ServerLogList { get => _ServerLogList; set => this.RaiseAndSetIfChanged(ref _ServerLogList, value); }
        /// <summary>
        /// Choosing tab 1 makes sure the server log starts with a single "Live Events Activated"
        /// marker line.
        /// </summary>
        public int SelectedInfoLogTabIndex {  get => _SelectedInfoLogTabIndex; 
            set { 
                this.RaiseAndSetIfChanged(ref _SelectedInfoLogTabIndex, value);
                if(value == 1)
                {
                    // The list is created lazily on the first visit to the log tab.
                    if(ServerLogList == null)
                    {
                        ServerLogList = new ObservableCollection<Models.Tools.ExtraLogModel>();
                    }
                    if (ServerLogList.Count == 0)
                    {
                        // On later visits the marker is inserted at the top only if it is not
                        // already present, so repeated tab switches do not duplicate it.
                        ServerLogList.Add(new Models.Tools.ExtraLogModel() { Log = "===  Live Events Activated  ===" });
                    }
                    else if (ServerLogList.Where(x => x.Log == "===  Live Events Activated  ===").Count() == 0)
                    {                       
                        ServerLogList.Insert(0, new Models.Tools.ExtraLogModel() { Log = "===  Live Events Activated  ===" });
                    }
                }
            }
        }
        /// <summary>
        /// Setting this to true also disconnects from the LAN server through OnLSDisconnect, which
        /// turns auto-connect off.
        /// </summary>
        public bool IsNoValidLicenseFound { get => _IsNoValidLicenseFound; set
            {
                this.RaiseAndSetIfChanged(ref _IsNoValidLicenseFound, value);
                if(value == true)
                {
                    OnLSDisconnect();
                }
            }
        }

        public string ServerDeviceSerial { get => _ServerDeviceSerial; set => this.RaiseAndSetIfChanged(ref _ServerDeviceSerial, value); }
        public ICommand CopyServerDeviceSerialCommand { get; set; }
        public ICommand LSConnectCommand { get; set; }
        public ICommand LSDisconnectCommand { get; set; }

        #region Server Part for Client
        
        /// <summary>
        /// Asks the server for its client list. The reply arrives through _LSClient and is not
        /// handled here.
        /// </summary>
        public async void OnRefreshClientsInfo()
        {
            await _LSClient.SendAsync(elvezo.License.MESSAGE_TYPE.GET_LS_CLIENTS.ToString());
        }
        
        /// <summary>
        /// Does nothing when no serial is known; otherwise it copies the serial and tells the user
        /// where to paste it.
        /// </summary>
        public void OnCopyServerDeviceSerial()
        {
            if (!string.IsNullOrEmpty(ServerDeviceSerial))
            {
                CopyToClipboard(ServerDeviceSerial);
                Utils.ShowInfoMessage(Helper.LogEventType.SUCCESS, "Copied DeviceSerial to Clipboard:", $"Paste this copied value in on the 'My Licenses' page when 'Activating' the LAN container for the server license.");
            }
        }

        /// <summary>
        /// Cuts the LAN server connection and resets the connect controls. OnLSConnect also calls
        /// this as its first step.
        /// </summary>
        public void OnLSDisconnect()
        {
            // The flag is set before the disconnect, so handlers that react to the disconnect can
            // see it was requested.
            _IsManualDisconnect = true;
            // The client is logged out, disposed and cleared only while connected; an unconnected
            // client object stays in place.
            if (_LSClient != null && _LSClient.Connected)
            {
                _LSClient.Disconnect(logoutToServer: true);
                _LSClient.Dispose();
                _LSClient = null;
            }                

            // Turns auto-connect off in the shared options, so the connection is not restored
            // automatically.
            elvezoOptions.Instance.MainOption.IsAutoLSConnect = false;

            LSConnectStatus = "Connect";
            IsConnectButtonEnabled = true;

            // Moves the server view back to its first tab.
            SelectedServerTabIndex = 0;
        }

        /// <summary>
        /// Sends new admin credentials to the server as hashes from GetHashData, after rejecting an
        /// empty user name or password with an error message.
        /// </summary>
        public async void OnLSAdminInfoChange(string newUserName, string newPassword)
        {
            if (newUserName.Length == 0 || newPassword.Length == 0)
            {
                Utils.ShowInfoMessage(Helper.LogEventType.ERROR, "Input New Info!", "");
                return;
            }

            Dictionary<string, object> dic = new Dictionary<string, object>
            {
                { "UserName", Helper.Encryption.GetHashData(newUserName) },
                { "Password", Helper.Encryption.GetHashData(newPassword) }
            };

            await _LSClient.SendAsync(elvezo.License.MESSAGE_TYPE.CHANGE_LS_ADMIN.ToString(), dic);
        }

        public async void OnLSSync()
        {
            await _LSClient.SendAsync(elvezo.License.MESSAGE_TYPE.CHANGE_LS_SYNC.ToString());
        }
        #endregion
        /// <summary>
        /// Switches the window to tab 8 and connects at once when a server address is stored; with
        /// no address it shows the trial tab instead.
        /// </summary>
        public void GotoLANServerTabAndAutoConnection()
        {
            SelectedTabIndex = 8;

            if (LSIPAddress.Length > 0)
                ConnectServer();
            else
                IsVisibleTrialTab = true;
        }

        /// <summary>
        /// Rejects empty credentials, then hashes both values with GetHashData and sends
        /// ADMIN_LOGIN. Nothing is sent unless a client is connected.
        /// </summary>
        public async void OnLSLogin(string userName, string password)
        {
            if(userName.Length == 0 || password.Length == 0) 
            { 
                Utils.ShowInfoMessage(Helper.LogEventType.ERROR, "Input Info!", "");
                return;
            }
            if (_LSClient != null && _LSClient.Connected)
            {
                Dictionary<string, object> dic = new Dictionary<string, object>
                {
                    { "UserName", Helper.Encryption.GetHashData(userName) },
                    { "Password", Helper.Encryption.GetHashData(password) }
                };

                await _LSClient.SendAsync(elvezo.License.MESSAGE_TYPE.ADMIN_LOGIN.ToString(), dic);
            }
        }

        /// <summary>
        /// Connects to the LAN server from the connect command: it resets any old connection, marks
        /// the attempt as manual, runs the macOS local network permission step, and then calls
        /// ConnectServer.
        /// </summary>
        private async void OnLSConnect()
        {
            // Resets first, so an existing connection is dropped. This also sets
            // _IsManualDisconnect and clears IsAutoLSConnect.
            OnLSDisconnect();
            _IsManualConnect = true;

                // The permission step runs only on macOS and only when an address is set; other
                // platforms go straight to ConnectServer.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX) && LSIPAddress.Length > 0)
                {
                    elvezo.Helper.Utils.DeepLogWrite($"OnLSConnect: macOS detected, checking Local Network permission for {LSIPAddress}:{LSPort}");

                    // First try native permission check and request
                    try
                    {
                        elvezo.Helper.Utils.DeepLogWrite("OnLSConnect: Attempting native Local Network permission check");
                        // requestIfNeeded lets the native check raise the system prompt. The 500
                        // ms wait that follows gives the prompt time before the connection
                        // attempt.
                        bool permissionGranted = Permission.Permission.CheckLocalNetworkPermission(LSIPAddress, LSPort, requestIfNeeded: true);
                        elvezo.Helper.Utils.DeepLogWrite($"OnLSConnect: Native permission check result: {permissionGranted}");

                        // Give macOS a moment to process the permission dialog
                        await Task.Delay(500);
                    }
                    catch (Exception nativeEx)
                    {
                        // Only an exception from the native check leads to the .NET probe; a false
                        // result from the native check does not.
                        elvezo.Helper.Utils.DeepLogWrite($"OnLSConnect: Native permission check failed, falling back to .NET approach: {nativeEx.Message}");

                        // Fallback to .NET approach
                        try
                        {
                            bool permissionGranted = await elvezo.Helper.Utils.ForceCheckMacOSLocalNetworkPermissionAsync(LSIPAddress, LSPort);
                            elvezo.Helper.Utils.DeepLogWrite($"OnLSConnect: .NET permission check completed, result: {permissionGranted}");

                            // Give macOS a moment to process the permission dialog
                            await Task.Delay(500);
                        }
                        catch (Exception ex)
                        {
                            // A failure of both checks is only logged and does not stop the
                            // connection attempt.
                            elvezo.Helper.Utils.DeepLogWrite($"OnLSConnect: Both permission checks failed: {ex.Message}");
                        }
                    }

                    // IMPORTANT: Client side always tries connection regardless of permission status
                    elvezo.Helper.Utils.DeepLogWrite("OnLSConnect: Proceeding with normal connection attempt");
                }

            // Reached on every platform and whatever the permission result.
            ConnectServer();
          
        }
        #endregion
    }
}
