using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using System.Threading.Tasks;
using System.Windows.Input;
using elvezo.Helper;
using elvezo.Model.Enum;
using elvezo.Models;
using ReactiveUI;

namespace elvezo.ViewModels.Options
{
    /// <summary>
    /// The page's state: the database lists of the Local (0), Remote (1) and Share (2) tabs with their
    /// selections, the server addresses, the backup folder and the commands the constructor builds.
    /// The remote address and the backup location are kept in ManageDatabaseOption.
    /// </summary>
    public partial class ManageDBOptionViewModel : ReactiveObject
    {
        /// <summary>The page shown last, made on first use (the start reads it before any page is shown); the LAN
        /// licence server's answers reach the page through it.</summary>
        public static ManageDBOptionViewModel Instance { get => _Instance ??= new ManageDBOptionViewModel(); private set => _Instance = value; }
        private static ManageDBOptionViewModel _Instance;

        /// <summary>Completed by the licence server's RESPONSE_GET_NEXT_PORT (-1 when refused).</summary>
        internal TaskCompletionSource<int> _portRequestTcs;

        private int _SelectedTabIndex;
        private HotSwapDBViewModel _SelectedLocalDB;
        private HotSwapDBViewModel _SelectedRemoteDB;
        private HotSwapDBViewModel _SelectedShareDB;
        private SharedDatabaseDisplayModel _SelectedTeamsRemoteDB;
        private ObservableCollection<HotSwapDBViewModel> _LocalDBNameList = new ObservableCollection<HotSwapDBViewModel>();
        private ObservableCollection<HotSwapDBViewModel> _ShareDBNameList = new ObservableCollection<HotSwapDBViewModel>();
        private ObservableCollection<HotSwapDBViewModel> _RemoteDBNameList = new ObservableCollection<HotSwapDBViewModel>();
        private string _LocalIP = Utils.GetLocalIPAddress();
        private bool _IsVisibleFolder;
        private bool _IsVisibleShareTab;
        private bool _IsVisibleDeactiveButton;
        private bool _IsVisibleReconnectButton;
        private bool _IsTeamsRemoteModeEnabled;

        public int SelectedTabIndex { get => _SelectedTabIndex; set => this.RaiseAndSetIfChanged(ref _SelectedTabIndex, value); }
        public HotSwapDBViewModel SelectedLocalDB { get => _SelectedLocalDB; set => this.RaiseAndSetIfChanged(ref _SelectedLocalDB, value); }
        public HotSwapDBViewModel SelectedRemoteDB { get => _SelectedRemoteDB; set => this.RaiseAndSetIfChanged(ref _SelectedRemoteDB, value); }
        public HotSwapDBViewModel SelectedShareDB
        {
            get => _SelectedShareDB;
            set
            {
                this.RaiseAndSetIfChanged(ref _SelectedShareDB, value);
                IsVisibleDeactiveButton = value != null && value.IsPrimaryDBActivated;
            }
        }
        public SharedDatabaseDisplayModel SelectedTeamsRemoteDB { get => _SelectedTeamsRemoteDB; set => this.RaiseAndSetIfChanged(ref _SelectedTeamsRemoteDB, value); }
        public ObservableCollection<HotSwapDBViewModel> LocalDBNameList { get => _LocalDBNameList; set => this.RaiseAndSetIfChanged(ref _LocalDBNameList, value); }
        public ObservableCollection<HotSwapDBViewModel> ShareDBNameList { get => _ShareDBNameList; set => this.RaiseAndSetIfChanged(ref _ShareDBNameList, value); }
        public ObservableCollection<HotSwapDBViewModel> RemoteDBNameList { get => _RemoteDBNameList; set => this.RaiseAndSetIfChanged(ref _RemoteDBNameList, value); }

        public string LocalIP { get => _LocalIP; set => this.RaiseAndSetIfChanged(ref _LocalIP, value); }
        /// <summary>The port a shared database listens on, as text.</summary>
        public string LocalPort { get => _LocalPort; set => this.RaiseAndSetIfChanged(ref _LocalPort, value); }
        public string RemoteIP
        {
            get => elvezoOptions.Instance.ManageDatabaseOption.RemoteIP;
            set => this.RaiseAndSetIfChanged(ref elvezoOptions.Instance.ManageDatabaseOption.RemoteIP, value);
        }
        public string RemotePort
        {
            get => elvezoOptions.Instance.ManageDatabaseOption.RemotePort;
            set => this.RaiseAndSetIfChanged(ref elvezoOptions.Instance.ManageDatabaseOption.RemotePort, value);
        }
        public string RemoteDBName { get => _RemoteDBName; set => this.RaiseAndSetIfChanged(ref _RemoteDBName, value); }

        /// <summary>0: the default backup folder; otherwise the folder in BackupPath.</summary>
        public int SelectedLocationIdx
        {
            get => elvezoOptions.Instance.ManageDatabaseOption.SelectedLocationIdx;
            set
            {
                this.RaiseAndSetIfChanged(ref elvezoOptions.Instance.ManageDatabaseOption.SelectedLocationIdx, value);
                IsVisibleFolder = value != 0;
                BackupPathOpacity = value == 0 ? 0.5 : 1;
                BackupPath = value == 0 ? Utils.GetBackupDatabaseFolder() : elvezoOptions.Instance.ManageDatabaseOption.BackupPath;
            }
        }
        public string BackupPath
        {
            get => _BackupPath;
            set
            {
                this.RaiseAndSetIfChanged(ref _BackupPath, value);
                if (SelectedLocationIdx != 0)
                    elvezoOptions.Instance.ManageDatabaseOption.BackupPath = value;
            }
        }
        public double BackupPathOpacity { get => _BackupPathOpacity; set => this.RaiseAndSetIfChanged(ref _BackupPathOpacity, value); }
        public bool IsVisibleFolder { get => _IsVisibleFolder; set => this.RaiseAndSetIfChanged(ref _IsVisibleFolder, value); }
        public bool IsVisibleShareTab { get => _IsVisibleShareTab; set => this.RaiseAndSetIfChanged(ref _IsVisibleShareTab, value); }
        public bool IsVisibleDeactiveButton { get => _IsVisibleDeactiveButton; set => this.RaiseAndSetIfChanged(ref _IsVisibleDeactiveButton, value); }
        /// <summary>Shown while the selected remote database is open.</summary>
        public bool IsVisibleReconnectButton { get => _IsVisibleReconnectButton; set => this.RaiseAndSetIfChanged(ref _IsVisibleReconnectButton, value); }
        /// <summary>On when the Teams add-on is on: remote databases come from the licence server's list.</summary>
        public bool IsTeamsRemoteModeEnabled { get => _IsTeamsRemoteModeEnabled; set => this.RaiseAndSetIfChanged(ref _IsTeamsRemoteModeEnabled, value); }

        public ICommand ManagedCommandButtonCommand { get; }
        public ICommand AddDatabaseCommand { get; }
        public ICommand NewCommand { get; }
        public ICommand FolderCommand { get; }
        public ICommand DeleteDBCommand { get; }
        public ICommand DeleteTeamsRemoteDBCommand { get; }
        public ICommand OpenBackupFolderCommand { get; }
        public ICommand BrowseBackupFolderCommand { get; }
        public ICommand ShareCommand { get; }
        public ICommand DropCommand { get; }
        public ICommand SyncCommand { get; }
        public ICommand PullCommand { get; }
        public ICommand CopyLocalIPCommand { get; }
        public ICommand PasteLocalIPCommand { get; }
        public ICommand SetAsActiveCommand { get; }
        public ICommand SetAsDeactiveCommand { get; }
        public ICommand PingServerCommand { get; }
        public ICommand ReconnectServerCommand { get; }
        public ICommand SyncDiagnosticsCommand { get; }
        public ICommand GoToTeamsDatabasesCommand { get; }

        private void RefreshLocalDBNameList()
        {
            LocalDBNameList = new ObservableCollection<HotSwapDBViewModel>(MainWindowViewModel.Instance.AllDBNameList.Where(x => x.IsLocalDB));
        }

        private void RefreshShareDBNameList()
        {
            ShareDBNameList = new ObservableCollection<HotSwapDBViewModel>(MainWindowViewModel.Instance.AllDBNameList.Where(x => x.IsShareDB));
        }

        private void RefreshRemoteDBNameList()
        {
            RemoteDBNameList = new ObservableCollection<HotSwapDBViewModel>(MainWindowViewModel.Instance.AllDBNameList.Where(x => x.IsRemoteDB));
        }

        /// <summary>
        /// The Remote tab in Teams mode: the licence server's shared databases that the signed-in
        /// user's teams reach.
        /// </summary>
        public void RefreshTeamsRemoteDatabases()
        {
            IsTeamsRemoteModeEnabled = Model.Services.UserSessionManager.Instance.TeamsAddonEnabled;
            TeamsRemoteDatabases.Clear();
            if (TeamsOptionViewModel.Instance == null)
                return;
            foreach (var db in TeamsOptionViewModel.Instance.SharedDatabases.Where(x => x.HasAccess))
                TeamsRemoteDatabases.Add(db);
        }

        /// <summary>The teams the signed-in user belongs to, shown on the Remote tab.</summary>
        public void RefreshUserTeamsForRemoteTab()
        {
            UserTeamsForRemoteTab.Clear();
            var names = Model.Services.UserSessionManager.Instance.UserTeams;
            if (TeamsOptionViewModel.Instance == null || names == null)
                return;
            foreach (var team in TeamsOptionViewModel.Instance.Teams.Where(x => names.Contains(x.Name)))
                UserTeamsForRemoteTab.Add(team);
        }

        /// <summary>The Share tab shows only with the DSS add-on.</summary>
        public void RefreshShareTabVisibility()
        {
            IsVisibleShareTab = CheckDSSLicense();
        }

        /// <summary>
        /// Shows the port the selected shared database really listens on, read from its connection
        /// string ("...bind=tcp://0.0.0.0:PORT").
        /// </summary>
        public void RefreshSelectedShareDBPort()
        {
            string conn = SelectedShareDB?.ConnectionString;
            if (string.IsNullOrEmpty(conn))
                return;
            int idx = conn.LastIndexOf(':');
            if (idx >= 0 && int.TryParse(conn.Substring(idx + 1), out int port))
                LocalPort = port.ToString();
        }

        /// <summary>The Share tab is re-evaluated for the DSS version, as UpdateDBNameList does.</summary>
        public void UpdateVersion(VersionControl version)
        {
            if (version == VersionControl.DSS)
                IsVisibleShareTab = CheckDSSLicense();
        }

        /// <summary>
        /// The server address and port of a shared database's connection string
        /// ("file:...?node=secondary&amp;connect=tcp://IP:PORT"); empty strings when it names none.
        /// </summary>
        public (string, string) GetIPPortFromConnectionString(string connectionString)
        {
            if (string.IsNullOrEmpty(connectionString))
                return ("", "");
            int start = connectionString.IndexOf("tcp://", StringComparison.OrdinalIgnoreCase);
            if (start < 0)
                return ("", "");
            string hostPort = connectionString.Substring(start + "tcp://".Length);
            int end = hostPort.IndexOf('&');
            if (end >= 0)
                hostPort = hostPort.Substring(0, end);
            int colon = hostPort.LastIndexOf(':');
            if (colon < 0)
                return (hostPort, "");
            return (hostPort.Substring(0, colon), hostPort.Substring(colon + 1));
        }

        /// <summary>
        /// Checks off the UI thread whether the database server at "ip:port" answers, and hands the
        /// result to completedAction on the UI thread; isMsg shows why it did not.
        /// </summary>
        public void CheckDSServer(string ipPort, Action<bool> completedAction, bool isMsg = true)
        {
            Task.Run(() =>
            {
                string errMsg = "";
                bool result = Utils.PingHost(ipPort) && Utils.IsOnlineDSServer(ipPort, out errMsg);
                RxApp.MainThreadScheduler.Schedule(() =>
                {
                    if (!result && isMsg)
                        Utils.ShowInfoMessage(LogEventType.Warning, "Database Server Not Reachable:", $"{ipPort} {errMsg}");
                    completedAction?.Invoke(result);
                });
            });
        }

        private string GetRemoteIPAddress()
        {
            return RemoteIP;
        }

        /// <summary>
        /// A database file and the files SQLite and the sync keep beside it ("-wal", "-shm", ...).
        /// </summary>
        private static IEnumerable<string> GetDatabaseAndRelatedFiles(string dbPath)
        {
            string folder = Path.GetDirectoryName(dbPath);
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                return Enumerable.Empty<string>();
            string name = Path.GetFileName(dbPath);
            return Directory.GetFiles(folder).Where(f => Path.GetFileName(f).StartsWith(name, StringComparison.OrdinalIgnoreCase));
        }

        private bool HasDatabaseOrRelatedFiles(string dbPath)
        {
            return GetDatabaseAndRelatedFiles(dbPath).Any();
        }

        private void CleanupDatabaseAndRelatedFiles(string dbPath)
        {
            foreach (var file in GetDatabaseAndRelatedFiles(dbPath).ToList())
            {
                try
                {
                    File.Delete(file);
                }
                catch (Exception ex)
                {
                    Utils.LogWrite(LogEventType.Warning, $"Could not delete '{file}': {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Asks the licence server for a free port to share a database on (GET_NEXT_PORT); the
        /// answer comes back through RESPONSE_GET_NEXT_PORT. -1 when it does not answer in 10 s.
        /// </summary>
        private async Task<int> RequestPortFromLLSAsync()
        {
            var client = LicenseWindowViewModel.Instance.GetLSClient();
            if (client == null || !client.Connected)
                return -1;
            _portRequestTcs = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
            await client.SendAsync(elvezo.License.MESSAGE_TYPE.GET_NEXT_PORT.ToString(), new Dictionary<string, object>
            {
                ["SessionToken"] = Model.Services.UserSessionManager.Instance.SessionToken
            });
            var done = await Task.WhenAny(_portRequestTcs.Task, Task.Delay(10000));
            int port = done == _portRequestTcs.Task ? _portRequestTcs.Task.Result : -1;
            _portRequestTcs = null;
            return port;
        }

        /// <summary>
        /// A database now shared on LocalPort is registered with the licence server, so team members
        /// find it. The file paths belong to the local copy that is shared.
        /// </summary>
        private async void RegisterDatabaseWithLiteSync(string dbUuid, string dbName, bool isForceOpen, string localFilePath)
        {
            if (!int.TryParse(LocalPort, out int port))
                return;
            Utils.DeepLogWrite($"RegisterDatabaseWithLiteSync: {dbName} ({dbUuid}) on port {port}, forceOpen={isForceOpen}, local={localFilePath}");
            await RegisterDatabaseWithLLS(dbUuid, dbName, port);
        }

        private void OnPingServer()
        {
            string ipPort = $"{GetRemoteIPAddress()}:{RemotePort}";
            if (Utils.PingHost(ipPort))
                Utils.ShowInfoMessage(LogEventType.Success, "Server Reachable:", ipPort);
            else
                Utils.ShowInfoMessage(LogEventType.Warning, "Server Not Reachable:", ipPort);
        }

        /// <summary>Opens the Teams page on its shared-databases tab (4).</summary>
        private void GoToTeamsDatabases()
        {
            elvezo.Views.Documents.OptionsView.Instance?.OptionNavigate(typeof(elvezo.Views.Options.TeamsOptionView));
            if (TeamsOptionViewModel.Instance != null)
                TeamsOptionViewModel.Instance.SelectedServerTabIndex = 4;
        }
    }
}
