using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reactive.Concurrency;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using elvezo.Helper;
using elvezo.License;
using elvezo.Models;
using elvezo.Tcp;
using elvezo.ViewModels.Options;
using ReactiveUI;
using Usb.Events;

namespace elvezo.ViewModels
{
    /// <summary>
    /// The licence window's backing fields, and the app side of the LAN licence server: connecting,
    /// asking for a seat and the answers to it.
    /// </summary>
    public partial class LicenseWindowViewModel : ReactiveObject
    {
        /// <summary>
        /// Why ForceSwitchToFreeEdition was called; it picks the text and the tab shown.
        /// </summary>
        public static class FORCE_SWITCH_TO_FREE_EDITION
        {
            public const int CERT_EXPIRED = 1;
            public const int KEY_FILE_DELETED = 2;
            public const int TEMP_CLOUD_CERT_EXPIRED = 3;
            public const int TRIAL_EXPIRED = 4;
            public const int PROD_QTY_USED = 5;
            public const int PROD_NO_LIC_FOUND = 6;
            public const int HAD_TO_SWITCH = 7;
        }

        /// <summary>
        /// Wires the window's buttons to their handlers and watches the licence folder, so a key
        /// file that is added or deleted is rescanned. Commands whose handler exists nowhere stay
        /// unset (ExtendCommand, CheckLicenseCommand, SyncLicenseCommand, CreateActivationCommand,
        /// CopyURLForTrialCommand, PasteTokenCommand, PasteLicenseCodeCommand, GoToUnlockCommand).
        /// </summary>
        private LicenseWindowViewModel()
        {
            GotItCommand = ReactiveCommand.Create(OnGotIt);
            StartTrialCommand = ReactiveCommand.Create(OnStartTrial);
            StartFreeCommand = ReactiveCommand.Create(OnStartFree);
            GoToTrialTabCommand = ReactiveCommand.Create(OnGoToTrialTab);
            GoToFreeTabCommand = ReactiveCommand.Create(() => { IsVisibleFreeTab = true; SelectedTabIndex = TAB_FREE; });
            GoToWelcomeCommand = ReactiveCommand.Create(() => { SelectedTabIndex = TAB_WELCOME; });
            JoinSlackWorkspaceCommand = ReactiveCommand.Create(OnJoinSlackWorkspace);
            OpenFolderCommand = ReactiveCommand.Create(OnOpenFolder);
            ViewChangeListCommand = ReactiveCommand.Create(OnViewChangeList);
            ManageCommand = ReactiveCommand.Create(OnGotoMyLicensePage);
            RefreshCommand = ReactiveCommand.Create(OnRefreshEx);
            DeactivateCommand = ReactiveCommand.Create(OnDeactivate);
            SetAsActiveCommand = ReactiveCommand.Create(OnSetAsActivate);
            HostileTakeoverCommand = ReactiveCommand.Create(OnHostileTakeOver);
            PurchaseLicenseCommand = ReactiveCommand.Create(OnPurchaseLicense);
            AskExtraTrialCommand = ReactiveCommand.Create(OnAskExtraTrial);
            GotoActivateCommand = ReactiveCommand.Create(OnGotoActivate);
            AvailableDeviceRefreshCommand = ReactiveCommand.Create(OnRefreshAvailableDevice);
            LSConnectCommand = ReactiveCommand.Create(OnLSConnect);
            LSDisconnectCommand = ReactiveCommand.Create(OnLSDisconnect);
            CopyServerDeviceSerialCommand = ReactiveCommand.Create(OnCopyServerDeviceSerial);
            SelectedServerCommand = ReactiveCommand.Create(GotoLANServerTabAndAutoConnection);

            try
            {
                CreateLicenseFileWatcher();
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Warning, "Licence folder watcher not started: " + ex.Message);
            }
        }

        private ObservableCollection<LicenseViewModel> _Licenses = new ObservableCollection<LicenseViewModel>();
        private ObservableCollection<LicenseViewModel> _EmptyContainers = new ObservableCollection<LicenseViewModel>();
        private ObservableCollection<DeviceViewModel> _AvailableDevices = new ObservableCollection<DeviceViewModel>();
        private bool _IsVisiblePasteLicenseKey = false;
        private int _SelectedLicenseIdx = 0;
        private string _CheckUpdateInfo = "";
        private string _LicenseId = "";
        private string _StatusInfo = "";
        private string _DateOfBuild = "";
        private string _DateEnded = "";
        private string _KilledDevice = "";
        private string _KilledSerial = "";
        private string _KilledLicense = "";
        private bool _IsVisibleScanning = false;
        private bool _IsEnabledClose = true;
        private bool _IsVisibleActivationTab = false;
        private string _EmptyContainerInfo = "";
        private string _CreateActivationButtonText = "Create DeviceSerial Code";
        private string _PasteTextInfo = "";
        private string _LoginId = "";
        private string _UserName = "";
        private string _AvailableDevicesInfo = "";
        private bool _IsStartTrialButtonEnabled = true;
        private string _StartTrialButtonText = "'Activate' Trial License";
        private bool _IsStartFreeButtonEnabled = true;
        private string _StartFreeButtonText = "'Activate' FREE License";
        private string _StartTrialInfo = "";
        private string _StartFreeInfo = "";
        private string _GotItButtonText = "Got It!";
        private bool _IsVisibleGotItButton = false;
        private bool _IsVisibleServerTab = false;
        private bool _IsConnectButtonEnabled = true;
        private string _LSConnectStatus = "Connect";
        private ObservableCollection<ClientInfo> _ClientInfos = new ObservableCollection<ClientInfo>();
        private string _ServerConnectionFailedMessage = "";
        private string _ServerDeviceSerial = "";

        /// <summary>
        /// The open connection to the LAN licence server, or null.
        /// </summary>
        public BHTcpClient GetLSClient()
        {
            return _LSClient;
        }

        /// <summary>
        /// Opens the connection to the LAN licence server at LSIPAddress:LSPort unless one is open.
        /// Answers whether a connection is open afterwards.
        /// </summary>
        public bool TryConnectToLLS()
        {
            if (_LSClient != null && _LSClient.Connected)
                return true;
            if (string.IsNullOrWhiteSpace(LSIPAddress))
                return false;

            string ip = GetEffectiveConnectionIP(LSIPAddress, LSPort);
            var client = new BHTcpClient(ip, LSPort);
            client.Events.MessageReceived += MessageReceived;
            try
            {
                client.Connect();
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Warning, $"LAN License Server {ip}:{LSPort} not reachable: {ex.Message}");
                client.Dispose();
                return false;
            }
            _LSClient?.Dispose();
            _LSClient = client;
            _IsManualDisconnect = false;
            return true;
        }

        /// <summary>
        /// Connects to the LAN licence server and asks it for a seat (CLIENTINFO with this machine's
        /// id). The seat arrives as RESPONSE_CERT_LAN; a server without a licence to give answers
        /// with its status instead.
        /// </summary>
        private async void ConnectServer()
        {
            IsConnectButtonEnabled = false;
            LSConnectStatus = "Connecting...";
            if (!TryConnectToLLS())
            {
                IsServerConnectionFailed = true;
                ServerConnectionFailedMessage = $"Could not connect to the LAN License Server at {LSIPAddress}:{LSPort}.";
                LSConnectStatus = "Connect";
                IsConnectButtonEnabled = true;
                return;
            }

            IsServerConnectionFailed = false;
            ServerConnectionFailedMessage = "";
            LSConnectStatus = "Connected";
            elvezoOptions.Instance.MainOption.IsAutoLSConnect = true;
            elvezoOptions.Instance.SaveMainOption();

            _TryRequestLicenseCount++;
            await _LSClient.SendAsync(MESSAGE_TYPE.CLIENTINFO.ToString(), new Dictionary<string, object>
            {
                { "id", Utils.GetMACAddress() }
            });
        }

        /// <summary>
        /// True when something listens on the port on this machine, that is a licence server runs here.
        /// </summary>
        private bool IsLocalLLSRunning(int port)
        {
            try
            {
                return IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners()
                    .Any(ep => ep.Port == port && (IPAddress.IsLoopback(ep.Address) || ep.Address.Equals(IPAddress.Any) || ep.Address.Equals(IPAddress.IPv6Any)));
            }
            catch (Exception ex)
            {
                Utils.DeepLogWrite("IsLocalLLSRunning: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The server answered the seat request with its status: it has no licence to give. The
        /// client disconnects (IsNoValidLicenseFound) and keeps the server's DeviceSerial for the
        /// admin to activate the server's licence with.
        /// </summary>
        private void OnLicenseServerStatusReceived()
        {
            _TryRequestLicenseCount = 0;
            ServerConnectionFailedMessage = "The LAN License Server has no activated license to give.";
            IsServerConnectionFailed = true;
            IsNoValidLicenseFound = true;
        }

        /// <summary>
        /// The server answered the seat request with a licence.
        /// </summary>
        private void OnLicenseResponseReceived()
        {
            _TryRequestLicenseCount = 0;
            IsServerConnectionFailed = false;
            ServerConnectionFailedMessage = "";
            LSConnectStatus = "Connected";
        }

        private void TryRemoveLANCertFile()
        {
            try
            {
                string path = Path.Combine(Utils.GetCertificatesFolder(), "LAN.cert");
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Warning, "Could not remove LAN.cert: " + ex.Message);
            }
        }

        /// <summary>
        /// A seat from the licence server goes through the same checks as the licences found on disk.
        /// </summary>
        private void OnRefreshFromServer(List<License.License> licenses)
        {
            OnRefresh(licenses);
        }

        /// <summary>
        /// After a Teams login the seat carries the logged-in user's name; the saved LAN.cert follows.
        /// </summary>
        private void UpdateLANCertWithUserPermission(string username, int permissionLevel)
        {
            if (_currentLANCert == null)
                return;
            _currentLANCert.UserName = username;
            Utils.DeepLogWrite($"LAN cert user: {username} (permission level {permissionLevel})");
            if (_currentLANCert.LicenseStatus == LICENSE_STATUS.Activated)
                _currentLANCert.WriteCertKey(Path.Combine(Utils.GetCertificatesFolder(), "LAN.cert"));
        }

        /// <summary>
        /// Warns when the active shared database is one the user's teams no longer reach.
        /// </summary>
        private void CheckCurrentDatabaseAccess(List<SharedDatabaseDisplayModel> databases)
        {
            var active = MainWindowViewModel.Instance?.SelectedHotSwapDB;
            if (active == null || !active.IsRemoteDB || databases == null)
                return;
            var db = databases.FirstOrDefault(x => x.DatabaseName == active.Name);
            if (db != null && !db.HasAccess)
            {
                Utils.LogWrite(LogEventType.Warning, $"No team access to the shared database '{active.Name}' any more.");
                Utils.ShowInfoMessage(LogEventType.Warning, "Database Access Removed:", $"Your teams no longer have access to '{active.Name}'. Select another database.");
            }
        }

        private async Task ShowLicenseErrorMessage()
        {
            await Utils.ShowDialog("License Error:", "A license on this machine is not valid and was deactivated. Activate a valid license to continue.", true);
        }

        /// <summary>
        /// The free edition that follows an ended licence stands on its certificate like any free
        /// licence: Scan reads Certificates/Free.cert and without a valid one the licence stays
        /// NotFound.
        /// </summary>
        private FreeLicense CreateFreeLicenseAfterExpiredCertPeriod(DateTime? endDate)
        {
            var license = new FreeLicense();
            license.Scan();
            Utils.DeepLogWrite($"Free license after the licence that ended {endDate}: {license.LicenseStatus}");
            return license;
        }

        /// <summary>
        /// The window watches for USB licence devices while it is shown, and reads this machine's
        /// serial (the System device of the activation list) from the watcher. The USB device
        /// stand-in (Usb.Events) raises no device events, so there is nothing else to register or
        /// remove; devices are listed on demand by OnRefreshAvailableDevice.
        /// </summary>
        public void AddUSBWatcher()
        {
            _cpu_id ??= UsbEventWatcher.Instance.GetSystemSerialNumber(true);
        }

        private void RemoveUSBWatcher()
        {
        }

        /// <summary>Licences that ended, shown on the Ended tab.</summary>
        private List<License.License> _EndedLicense = new List<License.License>();

        private void OnGoToTrialTab()
        {
            IsVisibleTrialTab = true;
            SelectedTabIndex = TAB_TRIAL;
        }

        /// <summary>The active licence becomes the selected row of the licence list.</summary>
        private void Licenses_OnSelected(LicenseViewModel license)
        {
            RxApp.MainThreadScheduler.Schedule(() => SelectedLicense = license);
        }

        /// <summary>
        /// Stands in for sending the licence holder's data to the vendor's service, which can't be
        /// had here: it only logs.
        /// </summary>
        private void AutoSendAllDataAndEmail()
        {
            Utils.DeepLogWrite("AutoSendAllDataAndEmail: the vendor's data service is not available");
        }

        private async void CopyToClipboard(string text)
        {
            IClipboard clipboard = TopLevel.GetTopLevel(elvezo.Views.MainWindow.Instance)?.Clipboard;
            if (clipboard == null)
                return;
            try
            {
                await clipboard.SetTextAsync(text);
            }
            catch (Exception ex)
            {
                Utils.DeepLogWrite("CopyToClipboard: " + ex.Message);
            }
        }
    }
}
