/*
 * Manages the license window's account status, the coloring of license status cells, license key
 * downloads and the client side of a LAN license server connection. ChangeLoggedInStatusForLicense
 * checks an encrypted "user:::license:::email" record kept in the main options and calls
 * RefreshUserData only when that record does not match the license. DownloadLicense splits a
 * colon-separated token and does its network and file work on the task pool scheduler. It sends
 * its messages and the paste-box flag back through the main thread scheduler. The server members
 * are bindable properties, some of them writing straight into option fields, and commands that
 * send messages over _LSClient, which OnLSDisconnect disposes and clears.
 */
using Avalonia.Controls;
using Avalonia.Media;
using elvezo.Helper;
using elvezo.License;
using elvezo.Models;
using elvezo.Models.Tools;
using elvezo.Tcp;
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
        #region Methods

        /// <summary>
        /// Returns at once when the license has no UserID, because that ID is the key used to
        /// decrypt and re-encrypt the saved record. A failed decrypt or a malformed record is
        /// swallowed and leaves all three fields empty, so they cannot match the license and a
        /// refresh is forced.
        /// </summary>
        private void ChangeLoggedInStatusForLicense(License.License fl)
        {
            if (string.IsNullOrEmpty(fl.UserID)) return;

            string email = "";
            string lastLicenseId = "";
            string loggedInLoginId = "";

            // An empty option means no record has been saved yet, so the three values stay empty
            // and the refresh path below runs.
            if (elvezoOptions.Instance.MainOption.LastUsedLicenseInfo.Length > 0)
            {
                try
                {
                    string dd = Helper.Encryption.DecryptWithoutPrefix(elvezoOptions.Instance.MainOption.LastUsedLicenseInfo, fl.UserID);
                    if (dd.Length > 0)
                    {
                        // RemoveEmptyEntries means any empty part shrinks the token count. For
                        // example, a record ending in ":::" with no email gives two tokens, fails
                        // the count check, and nothing from it is used.
                        string[] tokenss = dd.Split(":::", StringSplitOptions.RemoveEmptyEntries);
                        if (tokenss.Length == 3)
                        {
                            loggedInLoginId = tokenss[0];
                            lastLicenseId = tokenss[1];
                            email = tokenss[2];
                        }
                    }
                }
                catch { }
            }

            // A server round trip happens only when the saved user or license differs from this
            // license. When both match, the cached email is reused with no network call.
            if (loggedInLoginId != fl.UserID || lastLicenseId != fl.LicenseID)
            {
                // The lambda's email parameter hides the outer email. The body is rescheduled onto
                // the main thread scheduler because it sets view model properties bound to the UI.
                RefreshUserData(fl.UserID, (email) =>
                {
                    Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                    {
                        // An empty email marks the account offline and returns before the record
                        // is rewritten, so the next call with the same license tries the refresh
                        // again.
                        if (string.IsNullOrEmpty(email))
                        {
                            MainWindowViewModel.Instance.SignInOutToolTip = $"Server: {GetServerName()}\nEmail: {"Not Found"}";
                            MainWindowViewModel.Instance.UserFullName = "Account Offline";
                            MainWindowViewModel.Instance.UserName = "";
                            MainWindowViewModel.Instance.UserId = $"UserID: {LoginId}";
                            MainWindowViewModel.Instance.UserEmail = "";
                            MainWindowViewModel.Instance.UserShortName = "";
                            ViewModels.Tools.NodeTreeViewModel.Instance.CloudPacks.InfoText = "Account Offline";
                            ViewModels.Tools.NodeTreeViewModel.Instance.CloudPacks.IsAccountOffline = true;
                            return;
                        }

                        Tools.NodeTreeViewModel.Instance.CloudPacks.IsAccountOffline = false;

                        // SaveLoggedInStatus
                        string tokens = $"{fl.UserID}:::{fl.LicenseID}:::{email}";
                        // Encrypts with fl.UserID, the same key DecryptWithoutPrefix uses above,
                        // so the next call can read the record back. The record is saved only
                        // after a non-empty email came back.
                        elvezoOptions.Instance.MainOption.LastUsedLicenseInfo = Encryption.Encrypt(tokens, fl.UserID, false);
                        UpdateUserInfoData(fl.UserID, email);
                    });
                });
            }
            else
            {
                // This branch needs a successful three-part parse, because UserID is non-empty
                // here. So email is the non-empty value saved by an earlier refresh.
                UpdateUserInfoData(fl.UserID, email);
            }
        }

        /// <summary>
        /// A null cell returns without scheduling anything. Otherwise the status is read on the
        /// main thread, the cell is stored on the license as its StatusCell, and the foreground is
        /// set by status group.
        /// </summary>
        public void RefreshStatusColor(LicenseViewModel license, BHDataGridCell cell)
        {
            if (cell == null)
                return;


            Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
            {

                if (cell != null)
                {
                    // Stores the cell on the license only when it is unset or a different cell, so
                    // the license always points at the cell it was last drawn in.
                    if (license.StatusCell == null || license.StatusCell != cell)
                        license.StatusCell = cell;
                }
                // Available uses a named brush. The other groups build an opaque brush from an
                // ARGB literal with opacity 1.0.
                if (license.Status == License.LICENSE_STATUS.Available)
                {
                    cell.Foreground = Brushes.DeepSkyBlue;
                }
                else if (license.Status == License.LICENSE_STATUS.Activated
                        || license.Status == License.LICENSE_STATUS.TakingOver)
                {
                    cell.Foreground = new SolidColorBrush(Color.FromUInt32(0xff91a182), 1.0);
                }
                else if (license.Status == License.LICENSE_STATUS.InUse ||
                    license.Status == License.LICENSE_STATUS.Killed ||
                        license.Status == License.LICENSE_STATUS.QTYUSED ||
                        license.Status == License.LICENSE_STATUS.OfflineEnded ||
                        license.Status == License.LICENSE_STATUS.MisMatchSerial)
                {
                    cell.Foreground = new SolidColorBrush(Color.FromUInt32(0xfff7575a), 1.0);
                }
                else if (license.Status == License.LICENSE_STATUS.Expired ||
                        license.Status == License.LICENSE_STATUS.Ended ||
                        license.Status == License.LICENSE_STATUS.NoLicenseServer ||
                        license.Status == License.LICENSE_STATUS.NoInternet ||
                        license.Status == License.LICENSE_STATUS.NoneAvailable ||
                    license.Status == License.LICENSE_STATUS.Suspended ||
                    license.Status == License.LICENSE_STATUS.DeviceMissing ||
                    license.Status == License.LICENSE_STATUS.UpdateDisabled ||
                    license.Status == License.LICENSE_STATUS.Offline)
                {
                    cell.Foreground = new SolidColorBrush(Color.FromUInt32(0xfff7da9b), 1.0);
                    // DeviceMissing is the only status that touches FontStyle. The other branches
                    // leave whatever style the cell already has.
                    if (license.Status == License.LICENSE_STATUS.DeviceMissing)
                        cell.FontStyle = FontStyle.Italic;
                }

                else
                {
                    // Any status not listed above, including ones added to the enum later, gets
                    // this default brush.
                    cell.Foreground = new SolidColorBrush(Color.FromUInt32(0xffa9aba5), 1.0);
                }
            });
        }

        /// <summary>
        /// Splits on ":" with empty parts removed and acts only when at least four parts remain.
        /// Shorter tokens do nothing, and the paste box stays visible. For example,
        /// "Cloud:S1:U1:L1" gives type "Cloud", key "S1", uid "U1" and lid "L1". The branch is
        /// picked by a case-sensitive prefix test on the raw tokenUrl.
        /// </summary>
        public void DownloadLicense(string tokenUrl)
        {
            string[] tokens = tokenUrl.Split(":", StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length >= 4)
            {
                string type = tokens[0].Trim();
                string key = tokens[1].Trim();
                string uid = tokens[2].Trim();
                string lid = tokens[3].Trim();
                // Hides the paste box before any background work starts. Each branch below
                // schedules it back to visible on the main thread when it finishes.
                IsVisiblePasteLicenseKey = false;
                PasteTextInfo = "Downloading License...";
                if (tokenUrl.StartsWith("Cloud:"))
                {
                    // The Cloud branch uses only the serial part. The token's user and license IDs
                    // are not used here.
                    Scheduler.Schedule(RxApp.TaskpoolScheduler, () =>
                    {
                        try
                        {
                            License.CloudLicense license = new License.CloudLicense();
                            license.DeviceSerial = key;
                            license.Scan();
                            // Both Available and InUse count as downloadable for a Cloud license.
                            // The Pool branch below accepts only Available.
                            if (license.LicenseStatus == License.LICENSE_STATUS.Available || license.LicenseStatus == License.LICENSE_STATUS.InUse)
                            {
                                // With machine name M, version number N and serial S, the file is
                                // named "Lic-(M)[N]-Cloud_S.key" inside the licenses folder.
                                string fineName = "Lic-(" + Environment.MachineName + ")" + "[" + License.License.GetNumberFromVersion(license.Version) + "]"
                                    + "-Cloud_" + license.DeviceSerial + ".key";
                                license.LicensePath = Path.Combine(Utils.GetLicenseFolder(), fineName);
                                license.WriteLicenseInfo(license.LicensePath);
                                Scheduler.Schedule(RxApp.MainThreadScheduler, () => {
                                    Utils.ShowInfoMessage(LogEventType.Success, "Downloaded License:",
                                        " Your License .key file was just downloading into the 'Licenses' folder.");
                                });
                            }
                            else
                            {
                                Scheduler.Schedule(RxApp.MainThreadScheduler, () => {
                                    Utils.ShowInfoMessage(LogEventType.Warning, "Downloaded License Failed:",
                                 "This License doesn't exist on the License Database.");
                                });
                            }

                        }
                        catch (Exception ex)
                        {
                            // The error is logged on the task pool thread, and only the message
                            // box is sent to the main thread.
                            Utils.LogWrite(LogEventType.Error, $"{ex.Message}");
                            Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                            {
                                Utils.ShowInfoMessage(LogEventType.Warning, "Downloaded License Failed:",
                                "Downloading the License happens the erros. Please check the User.log.");
                            });
                        }

                        // Scheduled after the try/catch, so the paste box comes back after both
                        // success and failure.
                        Scheduler.Schedule(RxApp.MainThreadScheduler, () => { IsVisiblePasteLicenseKey = true; });
                    });
                }
                else if (tokenUrl.StartsWith("Pool:"))
                {
                    // isSuccess is captured by both lambdas. The main-thread job is scheduled only
                    // after the task pool work has set the flag, so it reads the final value. Any
                    // exception in the scan or write is swallowed and leaves it false, which shows
                    // the retry message.
                    bool isSuccess = false;
                    Scheduler.Schedule(RxApp.TaskpoolScheduler, () =>
                    {
                        try
                        {
                            License.ChildCloudLicense license = new License.ChildCloudLicense();
                            license.DeviceSerial = key;
                            license.Scan();
                            if (license.LicenseStatus == License.LICENSE_STATUS.Available)
                            {
                                // Same naming pattern as the Cloud branch, but with a "-Pool_"
                                // part before the serial.
                                string fineName = "Lic-(" + Environment.MachineName + ")" + "[" + License.License.GetNumberFromVersion(license.Version) + "]"
                                    + "-Pool_" + license.DeviceSerial + ".key";
                                license.LicensePath = Path.Combine(Utils.GetLicenseFolder(), fineName);
                                license.WriteLicenseInfo(license.LicensePath);
                                isSuccess = true;
                            }
                        } catch { }

                        Scheduler.Schedule(RxApp.MainThreadScheduler, () => {
                            IsVisiblePasteLicenseKey = true;
                            if(isSuccess)
                                Utils.ShowInfoMessage(LogEventType.Success, "Downloaded License:",
                                    " Your License .key file was just downloading into the 'Licenses' folder.");
                            else
                                Utils.ShowInfoMessage(LogEventType.Warning, "Downloaded License Failed:",
                                    "Re-try it again in a few minutes.");
                        });
                    });
                }
                else
                {
                    // Any other prefix goes to the HTTP endpoint with the license ID, serial and
                    // user ID as form fields. The blocking .Result calls run on the task pool, not
                    // on the UI thread.
                    Scheduler.Schedule(RxApp.TaskpoolScheduler, () =>
                {
                    string uri = "https://trial-licensing.example/trial-license/download";
                    List<KeyValuePair<string, string>> postData = new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>("license_id", lid),
                    new KeyValuePair<string, string>("serial", key),
                    new KeyValuePair<string, string>("user_id", uid)
                };

                    try
                    {
                        HttpClient hc = new HttpClient(new HttpClientHandler());

                        Task<HttpResponseMessage> System_http = hc.PostAsync(uri, new FormUrlEncodedContent(postData));
                        // A non-success HTTP status throws here and lands in the outer catch,
                        // which shows the retry message.
                        System_http.Result.EnsureSuccessStatusCode();
                        string response = System_http.Result.Content.ReadAsStringAsync().Result;
                        try
                        {
                            var jsonData = JObject.Parse(response);
                            // A missing or non-numeric status throws into the inner catch. 314 is
                            // the only value that writes a file, 312 reports the license as not
                            // found, and any other value asks the user to retry.
                            int status = (int)jsonData.GetValue("status");
                            if (status == 314)
                            {
                                string device = (string)jsonData.GetValue("device");
                                License.License license = null;
                                // Any device value other than "System", "USB" or "LAN", including
                                // a missing one, creates an iLokLicense. Only "System" replaces
                                // the type token with "SYS". Every other device keeps the token's
                                // first part in the file name.
                                if (device == "System")
                                {
                                    license = new License.SystemLicense();
                                    type = "SYS";
                                }
                                else if (device == "USB")
                                {
                                    license = new License.UsbLicense();
                                }
                                else if (device == "LAN")
                                {
                                    license = new License.LANLicense();
                                }
                                else
                                {
                                    license = new License.iLokLicense();
                                }
                                string result = (string)jsonData.GetValue("result");
                                string userid = (string)jsonData.GetValue("userid");
                                // The version comes from the response's "license" field, and
                                // LicenseName and the file-name number are then derived from it.
                                // This is why it must be set before those lines.
                                license.Version = License.License.GetVersionFromNumber((string)jsonData.GetValue("license"));
                                license.UserID = userid;
                                license.DeviceSerial = key;
                                license.LicenseID = lid;
                                license.License_Key = result;
                                license.MachineName = (string)jsonData.GetValue("machine_name");
                                license.LicenseName = License.License.GetVersionString(license.Version);
                                string fineName = "Lic-(" + Environment.MachineName + ")" + "[" + License.License.GetNumberFromVersion(license.Version) + "]"
                                    + "-" + type + "_" + license.DeviceSerial + ".key";
                                license.LicensePath = Path.Combine(Utils.GetLicenseFolder(), fineName);
                                // The result string is stored as License_Key and is also passed to
                                // WriteLicenseInfo, unlike the Cloud and Pool branches, which pass
                                // only the path.
                                license.WriteLicenseInfo(license.LicensePath, result);
                                Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                                {
                                    IsVisiblePasteLicenseKey = true;
                                    Utils.ShowInfoMessage(LogEventType.Success, "Downloaded License:",
                                        " Your Licnese.key file was just downloading into the 'Licenses' folder.");
                                });
                            }
                            else if (status == 312)
                            {
                                Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                                {
                                    Utils.ShowInfoMessage(LogEventType.Warning, "No Found License: ",
                            "The current license is not exist the License Database.");
                                });
                            }
                            else
                            {
                                Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                                {
                                    Utils.ShowInfoMessage(LogEventType.Warning, "Retry it Now!", "");
                                });
                            }
                        }
                        catch (Exception)
                        {
                            Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                           {
                               Utils.ShowInfoMessage(LogEventType.Warning, "Retry it Now!", "");
                           });
                        }
                    }
                    catch (Exception)
                    {
                        Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                        {
                            Utils.ShowInfoMessage(LogEventType.Warning, "Retry it Now!", "");
                        });
                    }
                    // Runs after every outcome of both try blocks, including the status codes that
                    // show no success message, so the paste box always comes back.
                    Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                    {
                        IsVisiblePasteLicenseKey = true;
                    });
                });
                }
            }
        }
        /// <summary>
        /// Takes the last license in list order whose status is Activated or Available, even when
        /// an earlier one ends later. If none qualifies, it returns the latest SubscriptionEnd of
        /// all licenses. For example, ends A and B with B later gives B. An empty list, or only
        /// default dates, returns DateTime.Now.
        /// </summary>
        private DateTime GetLastActiveLicenseEndDate()
        {
            LicenseViewModel lastActiveLicense = Licenses.LastOrDefault(x => x.Status == License.LICENSE_STATUS.Activated ||
                                                            x.Status == License.LICENSE_STATUS.Available);
            if (lastActiveLicense != null)
                return lastActiveLicense.GetLicense().SubscriptionEnd;

            var dateItems = Licenses.Select(x => x.GetLicense().SubscriptionEnd).ToList();
            DateTime latestDate = dateItems.OrderByDescending(d => d).Select(d => d).FirstOrDefault();
            return latestDate == default ? DateTime.Now : latestDate;
        }
        #endregion

        #region For License Server

        #region Properties
        public bool IsVisibleServerTab
        {
            get => _IsVisibleServerTab;
            set => this.RaiseAndSetIfChanged(ref _IsVisibleServerTab, value);
        }
        /// <summary>
        /// LSIPAddress and LSPort pass the option fields by ref, so an edit in the UI changes the
        /// saved main options right away.
        /// </summary>
        public string LSIPAddress
        {
            get => elvezoOptions.Instance.MainOption.LSIPAddress;
            set => this.RaiseAndSetIfChanged(ref elvezoOptions.Instance.MainOption.LSIPAddress, value);
        }
        public int LSPort
        {
            get => elvezoOptions.Instance.MainOption.LSPort;
            set => this.RaiseAndSetIfChanged(ref elvezoOptions.Instance.MainOption.LSPort, value);
        }
        public bool IsConnectButtonEnabled
        {
            get => _IsConnectButtonEnabled;
            set => this.RaiseAndSetIfChanged(ref _IsConnectButtonEnabled, value);
        }
        public string LSConnectStatus
        {
            get => _LSConnectStatus;
            set => this.RaiseAndSetIfChanged(ref _LSConnectStatus, value);
        }
        public License.LicenseServerInfo? LicenseServerInfo
        {
            get => _LicenseServerInfo;
            set => this.RaiseAndSetIfChanged(ref _LicenseServerInfo, value);
        }
        public int AvailableLicenses
        {
            get => _AvailableLicenses;
            set => this.RaiseAndSetIfChanged(ref _AvailableLicenses, value);
        }
        public int InUseLicenses
        {
            get => _InUseLicenses;
            // RefreshLicenseInfo runs on every set, even when the value has not changed, because
            // only the change notification is guarded by RaiseAndSetIfChanged.
            set
            {
                this.RaiseAndSetIfChanged(ref _InUseLicenses, value);
                Options.TeamsOptionViewModel.Instance?.RefreshLicenseInfo();
            }
        }
        /// <summary>
        /// Returns true for a null license or for any offline type other than the enum default. The
        /// teams ClientsOffline override is consulted only while _LSClient exists and is connected,
        /// so a disconnected client ignores it.
        /// </summary>
        private bool ShouldSkipInternetFeatures(License.License license)
        {
            if (license == null)
                return true;

            if (license.IsOffline != default(License.OFFLINE_TYPE))
                return true;

            if (_LSClient != null && _LSClient.Connected)
            {
                if (Options.TeamsOptionViewModel.Instance?.ClientsOffline ?? false)
                {
                    Utils.DeepLogWrite("ShouldSkipInternetFeatures: LLS ClientsOffline override is enabled");
                    return true;
                }
            }
            return false;
        }
        public int Connections
        {
            get => _Connections;
            set => this.RaiseAndSetIfChanged(ref _Connections, value);
        }
        public int SelectedServerTabIndex
        {
            get => _SelectedServerTabIndex;
            set => this.RaiseAndSetIfChanged(ref _SelectedServerTabIndex, value);
        }
        public ObservableCollection<License.ClientInfo>? ClientInfos
        {
            get => _ClientInfos;
            set => this.RaiseAndSetIfChanged(ref _ClientInfos, value);
        }
        public ObservableCollection<ExtraLogModel>? ServerLogList
        {
            get => _ServerLogList;
            set => this.RaiseAndSetIfChanged(ref _ServerLogList, value);
        }
        public int SelectedInfoLogTabIndex
        {
            get => _SelectedInfoLogTabIndex;
            set
            {
                this.RaiseAndSetIfChanged(ref _SelectedInfoLogTabIndex, value);
                // Tab 1 creates the log list on first use. An empty list gets the "Activated" banner
                // and stops.
                if (value == 1)
                {
                    if (ServerLogList == null)
                        ServerLogList = new ObservableCollection<ExtraLogModel>();

                    if (ServerLogList.Count == 0)
                    {
                        ServerLogList.Add(new ExtraLogModel() { Log = "===  Live Events Activated  ===" });
                        return;
                    }
                    // The duplicate check matches the "Activated" text, so the banner added to an
                    // empty list counts as present.
                    if (ServerLogList.Where(x => x.Log == "===  Live Events Activated  ===").Count() == 0)
                        ServerLogList.Insert(0, new ExtraLogModel() { Log = "===  Live Events Activated  ===" });
                }
            }
        }
        public bool IsNoValidLicenseFound
        {
            get => _IsNoValidLicenseFound;
            // Setting true also runs OnLSDisconnect, which turns off auto-connect and resets the
            // connect button. Setting false only raises the change.
            set
            {
                this.RaiseAndSetIfChanged(ref _IsNoValidLicenseFound, value);
                if (value)
                    OnLSDisconnect();
            }
        }
        public bool IsServerConnectionFailed
        {
            get => _IsServerConnectionFailed;
            set => this.RaiseAndSetIfChanged(ref _IsServerConnectionFailed, value);
        }
        public string ServerConnectionFailedMessage
        {
            get => _ServerConnectionFailedMessage;
            set => this.RaiseAndSetIfChanged(ref _ServerConnectionFailedMessage, value);
        }
        public string ServerDeviceSerial
        {
            get => _ServerDeviceSerial;
            set
            {
                // HasServerDeviceSerial is computed from this value, so its change is raised by
                // hand to keep bindings in step.
                this.RaiseAndSetIfChanged(ref _ServerDeviceSerial, value);
                this.RaisePropertyChanged(nameof(HasServerDeviceSerial));
            }
        }
        public bool HasServerDeviceSerial => !string.IsNullOrEmpty(ServerDeviceSerial);
        #endregion

        #region ICommands
        public  ICommand CopyServerDeviceSerialCommand { get; set; }
        public ICommand LSConnectCommand { get; set; }
        public ICommand LSDisconnectCommand { get; set; }
        /// <summary>
        /// Sends the ClientList message with no payload. It expects _LSClient to be set when
        /// called. As an async void method, any exception from the send is not returned to the
        /// caller.
        /// </summary>
        public async void OnRefreshClientsInfo()
        {
            await _LSClient.SendAsync(License.MESSAGE_TYPE.ClientList.ToString(), null);
        }
        /// <summary>
        /// Does nothing when there is no serial, so no message appears.
        /// </summary>
        public void OnCopyServerDeviceSerial()
        {
            if (!string.IsNullOrEmpty(ServerDeviceSerial))
            {
                CopyToClipboard(ServerDeviceSerial);
                Utils.ShowInfoMessage(LogEventType.Success, "Copied DeviceSerial to Clipboard:",
                    "Paste this copied value in on the 'My Licenses' page when 'Activating' the LAN container for the server license.");
            }
        }
        /// <summary>
        /// Marks the disconnect as manual before anything else. The client is disconnected,
        /// disposed and set to null only when it reports Connected, so a client object that is not
        /// connected is left in place. Auto-connect is turned off in the options and the UI returns
        /// to the first server tab with the button reading "Connect".
        /// </summary>
        public void OnLSDisconnect()
        {
            _IsManualDisconnect = true;
            if (_LSClient != null)
            {
                if(_LSClient.Connected)
                {
                    _LSClient.Disconnect(true);
                    _LSClient.Dispose();
                    _LSClient = null;
                }
            }
            elvezoOptions.Instance.MainOption.IsAutoLSConnect = false;
            LSConnectStatus = "Connect";
            IsConnectButtonEnabled = true;
            SelectedServerTabIndex = 0;
        }
        /// <summary>
        /// Empty input shows a warning and sends nothing. Both values go through GetHashData, so
        /// the message carries their hashes rather than the typed text.
        /// </summary>
        public async void OnLSAdminInfoChange(string newUserName, string newPassword)
        {
            if (newUserName.Length == 0 || newPassword.Length == 0)
            {
                Utils.ShowInfoMessage(LogEventType.Warning, "Input New Info!", "");
                return;
            }
            await _LSClient.SendAsync(License.MESSAGE_TYPE.LS_AdminInfoChange.ToString(), new Dictionary<string, object>{
                                {"UserName", Helper.Encryption.GetHashData(newUserName)},
                                {"Password", Helper.Encryption.GetHashData(newPassword)}
                            });
        }
        public async void OnLSSync()
        {
            await _LSClient.SendAsync(License.MESSAGE_TYPE.LS_SyncCloudInfo.ToString(), null);
        }
        /// <summary>
        /// Shows the server tab and selects it. With a saved address it connects right away, and
        /// without one it reveals the trial tab instead.
        /// </summary>
        public void GotoLANServerTabAndAutoConnection()
        {
            IsVisibleServerTab = true;
            SelectedTabIndex = 8;
            if (LSIPAddress.Length > 0)
            {
                 ConnectServer();
            }
            else
            {
                IsVisibleTrialTab = true;
            }
        }
         
        /// <summary>
        /// Empty input warns. When there is no connected client, the method returns without sending
        /// anything and shows no message.
        /// </summary>
        public async void OnLSLogin(string userName, string password)
        {
            if (userName.Length == 0 || password.Length == 0)
            {
                Utils.ShowInfoMessage(LogEventType.Warning, "Input Info!", "");
                return;
            }

            if (_LSClient != null && _LSClient.Connected)
            {
               await _LSClient.SendAsync(License.MESSAGE_TYPE.LS_Login.ToString(), new Dictionary<string, object>{
                                            {"UserName", Helper.Encryption.GetHashData(userName)},
                                            {"Password", Helper.Encryption.GetHashData(password)}
                                        });
            }
        }

        #endregion
        public bool IsAppQuitting { get; set; } = false;
        #region Private
        /// <summary>
        /// Every connect first runs OnLSDisconnect, so any old client is dropped and auto-connect
        /// is cleared before _IsManualConnect is set.
        /// </summary>
        private async void OnLSConnect()
        {
            OnLSDisconnect();
            _IsManualConnect = true;

            // Special handling for macOS Local Network permission
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX) && LSIPAddress.Length > 0)
            {
                Utils.DeepLogWrite($"OnLSConnect: macOS detected, checking Local Network permission for {LSIPAddress}:{LSPort}");

                try
                {
                    // First try our native permission check (this triggers the macOS dialog)
                    Utils.DeepLogWrite("OnLSConnect: Attempting native Local Network permission check");
                    // The permission result is only logged. The connection below is attempted
                    // whatever the check returns.
                    bool hasPermission = Permission.Permission.CheckLocalNetworkPermission(LSIPAddress, LSPort, true);
                    Utils.DeepLogWrite($"OnLSConnect: Native permission check result: {hasPermission}");

                    // Add a small delay to allow the dialog and permission to register without blocking UI
                    await Task.Delay(500);
                }
                catch (Exception permEx)
                {
                    Utils.DeepLogWrite($"OnLSConnect: Native permission check failed, falling back to .NET approach: {permEx.Message}");

                    // Fallback to .NET approach
                    try
                    {
                        bool hasNetPermission = await Utils.ForceCheckMacOSLocalNetworkPermissionAsync(LSIPAddress, LSPort);
                        Utils.DeepLogWrite($"OnLSConnect: .NET permission check completed, result: {hasNetPermission}");

                        // Add a small delay to allow the dialog and permission to register without blocking UI
                        await Task.Delay(500);
                    }
                    catch (Exception netEx)
                    {
                        // Even when both checks throw, the method goes on to ConnectServer.
                        Utils.DeepLogWrite($"OnLSConnect: Both permission checks failed: {netEx.Message}");
                    }
                }

                Utils.DeepLogWrite("OnLSConnect: Proceeding with normal connection attempt");
            }

            // Runs on every platform, and on macOS only after the permission checks and their
            // delays.
            ConnectServer();
        }

        /// <summary>
        /// The checks run in order and the first match wins, so a loopback entry never reaches the
        /// local-IP, ping or local-server checks. The ping target is formatted as "ip:port" from
        /// the entered address and the given port.
        /// </summary>
        private string GetEffectiveConnectionIP(string enteredIP, int port)
        {
            // 1. Entered IP is loopback — always use it directly
            if (enteredIP.Equals("localhost", StringComparison.OrdinalIgnoreCase) || enteredIP == "127.0.0.1")
                return enteredIP;

            // 2. Entered IP is THIS machine's own IP — use localhost instead.
            if (Utils.IsLocalMachineIP(enteredIP))
            {
                Utils.DeepLogWrite($"LLS: {enteredIP} is local machine IP, using localhost");
                return "localhost";
            }

            // 3. Remote IP — check if it's reachable first
            if (Utils.PingHost($"{enteredIP}:{port}"))
                return enteredIP;

            // 4. Remote IP not reachable — fall back to localhost if LLS runs on this machine
            if (IsLocalLLSRunning(port))
            {
                Utils.DeepLogWrite($"LLS: {enteredIP} not reachable, falling back to localhost");
                return "localhost";
            }

            // 5. Try anyway (server might be starting up)
            return enteredIP;
        }
        #endregion

        #endregion
    }
}
