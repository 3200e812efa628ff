/*
 * Holds the main window's bindable state: license and user labels, purchase-prompt flags that
 * switch each other off, overlay panels, and many public flags that other view models read and
 * write. It also builds the hot-swap database list from the local, shared and remote database
 * folders with InitDBList. A FileSystemWatcher on the local database folder keeps that list
 * current: its Created, Deleted and Renamed events are merged into one observable and handled on
 * the UI thread. After each change the handlers call UpdateHotSwapDB and
 * ManageDBOptionViewModel.UpdateDBNameList, so both views see the same entries.
 * CreateDBFileWatcher must run before StartDBFileWatcher or StopDBFileWatcher, because those two
 * dereference the watcher it creates.
 */
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.Model.Menu;
using elvezo.Models;
using elvezo.Services.bass;
using elvezo.Theme.UI.Controls;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Options;
using elvezo.Views.Tools;
using Dock.Model.Controls;
using Dock.Model.Core;
using DynamicData;
using ReactiveUI;
using System;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.ServiceModel.Syndication;
using System.Threading;
using System.Windows.Input;

namespace elvezo.ViewModels
{
    public partial class MainWindowViewModel : ReactiveObject
    {
        /// <summary>
        /// Win32 flag values for the SetWindowPos import below. They are combined with bitwise OR;
        /// for example NOSIZE | NOMOVE | SHOWWINDOW = 1 + 2 + 64 = 67, which shows the window and
        /// keeps its current size and position.
        /// </summary>
        private const uint SWP_NOSIZE = 1u;
        private const uint SWP_NOMOVE = 2u;
        private const uint SWP_SHOWWINDOW = 64u;

        /// <summary>
        /// One instance is created when the type is first touched and is reached from elsewhere
        /// through this property; the private setter means only this class can replace it.
        /// </summary>
        public static MainWindowViewModel Instance { get; private set; } = new MainWindowViewModel();

        private bool _IsTrialVersion;
        public bool IsTrialVersion
        {
            get => _IsTrialVersion;
            set => this.RaiseAndSetIfChanged(ref _IsTrialVersion, value);
        }


        private bool _IsFreeVersion;
        public bool IsFreeVersion
        {
            get => _IsFreeVersion;
            set => this.RaiseAndSetIfChanged(ref _IsFreeVersion, value);
        }

        private bool _IsEnded;
        public bool IsEnded
        {
            get => _IsEnded;
            set => this.RaiseAndSetIfChanged(ref _IsEnded, value);
        }


        /// <summary>
        /// This and the three setters below form a group where at most one can be true after a true
        /// assignment. Setting one to true forces the other three to false. The cascade stops there
        /// because those nested assignments pass false, which skips the if block. Setting a flag to
        /// false leaves the others unchanged.
        /// </summary>
        private bool _IsVisibleUpgradeNow;
        public bool IsVisibleUpgradeNow
        {
            get => _IsVisibleUpgradeNow;
            set
            {
                this.RaiseAndSetIfChanged(ref _IsVisibleUpgradeNow, value);
                if (value)
                {
                    IsVisibleBuyNow = false;
                    IsVisibleExtendNow = false;
                    IsVisibleExtend = false;
                }
            }
        }
        public bool IsLiveDBServer
        {
            get => _IsLiveDBServer;
            set => this.RaiseAndSetIfChanged(ref _IsLiveDBServer, value);
        }
        private bool _IsVisibleBuyNow;
        public bool IsVisibleBuyNow
        {
            get => _IsVisibleBuyNow;
            set
            {
                this.RaiseAndSetIfChanged(ref _IsVisibleBuyNow, value);
                if (value)
                {
                    IsVisibleUpgradeNow = false;
                    IsVisibleExtendNow = false;
                    IsVisibleExtend = false;
                }
            }
        }

        private bool _IsVisibleExtendNow;
        public bool IsVisibleExtendNow
        {
            get => _IsVisibleExtendNow;
            set
            {
                this.RaiseAndSetIfChanged(ref _IsVisibleExtendNow, value);
                if (value)
                {
                    IsVisibleUpgradeNow = false;
                    IsVisibleBuyNow = false;
                    IsVisibleExtend = false;
                }
            }
        }

        /// <summary>
        /// Fourth member of the exclusive prompt group; a true value clears UpgradeNow, BuyNow and
        /// ExtendNow in the same way as the setters above.
        /// </summary>
        public bool IsVisibleExtend
        {
            get => _IsVisibleExtend;
            set
            {
                this.RaiseAndSetIfChanged(ref _IsVisibleExtend, value);
                if (value)
                {
                    IsVisibleUpgradeNow = false;
                    IsVisibleBuyNow = false;
                    IsVisibleExtendNow = false;
                }
            }
        }

        private bool _IsShuttingDown;
        public string SignInOutToolTip
        {
            get => _SignInOutToolTip;
            set => this.RaiseAndSetIfChanged(ref _SignInOutToolTip, value);
        }
        #region Advanced Tabs
        private bool _IsVisibleUserInfoPanel;
        public bool IsVisibleUserInfoPanel
        {
            get => _IsVisibleUserInfoPanel;
            set => this.RaiseAndSetIfChanged(ref _IsVisibleUserInfoPanel, value);
        }

        /// <summary>
        /// Drives IsVisibleOverlay in both directions, so hiding this panel also hides the overlay.
        /// The overlay always takes the value from whichever of the About, Import, License or EULA
        /// setters ran last.
        /// </summary>
        private bool _IsVisibleAboutPanel;
        public bool IsVisibleAboutPanel
        {
            get => _IsVisibleAboutPanel;
            set
            {
                this.RaiseAndSetIfChanged(ref _IsVisibleAboutPanel, value);
                IsVisibleOverlay = value;
            }
        }
        #endregion
        #region Wizard Mode
        /// <summary>
        /// Showing the import view also shows the overlay and schedules a one-shot focus of the
        /// import-name field.
        /// </summary>
        private bool _IsVisibleImportView;
        public bool IsVisibleImportView
        {
            get => _IsVisibleImportView;
            set
            {
                this.RaiseAndSetIfChanged(ref _IsVisibleImportView, value);
                IsVisibleOverlay = value;
                if(value)
                {
                    // AutoReset false makes the timer fire once, 200 ms after Start.
                    var timer = new System.Timers.Timer();
                    timer.AutoReset = false;
                    timer.Interval = 200;
                    // Elapsed is raised on a thread-pool thread, so the focus call is marshalled
                    // to RxApp.MainThreadScheduler before it touches the view.
                    timer.Elapsed += (_, _) =>
                    {
                        RxApp.MainThreadScheduler.Schedule(() =>
                        {
                            ImportView.Instance.FocusImportName();
                        });
                    };

                    timer.Start();

                }

            }
        }

        /// <summary>
        /// Unlike the value-driven flags, these steps run on every assignment, including false: the
        /// user info panel is hidden and the Got It button is made visible. The USB watcher is
        /// added only when the view is shown.
        /// </summary>
        private bool _IsVisibleLicenseView;
        public bool IsVisibleLicenseView
        {
            get => _IsVisibleLicenseView;
            set
            {
                this.RaiseAndSetIfChanged(ref _IsVisibleLicenseView, value);
                IsVisibleOverlay = value;
                IsVisibleUserInfoPanel = false;
                LicenseWindowViewModel.Instance.IsVisibleGotItButton = true;
                if (value)
                {
                    LicenseWindowViewModel.Instance.AddUSBWatcher();
                }
            }
        }

        /// <summary>
        /// Same overlay coupling as the About panel: the overlay follows this value on both show
        /// and hide.
        /// </summary>
        private bool _IsVisibleEULAView;
        public bool IsVisibleEULAView
        {
            get => _IsVisibleEULAView;
            set
            {
                this.RaiseAndSetIfChanged(ref _IsVisibleEULAView, value);
                IsVisibleOverlay = value;
            }
        }

        /// <summary>
        /// Passes the import window's singleton view model through so bindings can reach it from
        /// the main window.
        /// </summary>
        public ImportWindowViewModel ImportViewModel => ImportWindowViewModel.Instance;

        #endregion

        #region database watch folder
        /// <summary>
        /// Created in CreateDBFileWatcher and toggled by StartDBFileWatcher and StopDBFileWatcher;
        /// it is null until CreateDBFileWatcher has run.
        /// </summary>
        FileSystemWatcher _fileSystemWatcher;
        #endregion

        private HotSwapDBViewModel _prevHotSwapDB;
        private HotSwapDBViewModel _SelectedHotSwapDB;
        private System.Timers.Timer _PingTimerForDBServer;
        public bool bSearched;
        public TabStateEnum TabState;
        public bool IsAddingCloudPack;
        public SoundViewModel _ritem;
        public SoundViewModel _ritemForWwiseRecall;
        private Un4seen.Bass.BASSTimer _updateTimer;

        #region other flags

        public bool IsUnPurchasedCP = false;
        public bool IsCPMasterDBFiles = false;
        public bool IsWwiseConnected = false;
        public bool IsWwiseRecall = false;
        public bool IsWwiseTransfer = false;
        public bool IsXfering = false;
        public bool IsImporting = false;

        public bool IsCloudPackProcessing = false;
        public bool IsCopyProcessing = false;

        public bool IsDmixMono;
        public bool IsDmixStereo;

        /// <summary>
        /// Nullable so that null, the starting value, can be told apart from an explicit false.
        /// </summary>
        private System.Nullable<bool> isPitchSliderModeForRecall = null;
        private bool isContinueEnabledForRecall = false;
        private bool isShuffleEnabledForRecall = false;
        private bool isDmixMonoForRecall = false;
        private bool isDmixStereoForRecall = false;
        private bool isMashedForRecall = false;
        private bool isTagViewOpened = false;

        private bool _IsSummed2Mono = false;
        public bool IsDetectFR = false;

        public bool IsRestored = false;

        public bool IsZoomedExtract = false;

        private int _iSoloed = 0;
        public int nSplitCount = 0;

        private int _iPreExtractChanCount = -1;

        private bool _IsVisibleDemoVersion = false;

        private int _IdxDemoVersion;

        public bool IsSpotting = false;
        private bool bFirstProcess = false;
        public bool bFocus = false;
        public bool bIsBrowserWorking = false;
        public bool bIsBuilding = false;
        public bool isPreventPlaying = true;
        public bool bIsCancelled = false;

        private bool _bIsEdited = false;

        public Un4seen.Bass.DOWNLOADPROC streamCreateUrlProc = null;
        public bool bAutoPlayBefore = false;
        public bool bIsDrawn = false;

        private bool _IsReversed;
        private bool _IsReversedRegion;

        public Point startNodeTreePoint = new Point(0, 0);

        public bool stopSaveThread = false;

        public long streamLength = 0;

        public bool isLocalCloud = false;

        public bool bKilled = false;
        public int trialDaysRemaining = 0;

        public bool bTerminal = false;

        /// <summary>
        /// One entry per index 0 to 7, all starting false; any index outside that range throws
        /// IndexOutOfRangeException.
        /// </summary>
        public bool[] bVSTCheckFlag = new bool[8] { false, false, false, false, false, false, false, false };
        public bool bVSTDefaultPresetSaved = true;
        public bool bVSTPrcsChanged = false;
        public bool bNewCreatedVSTCfg = false;
        public bool bVSTPresetAdding = false;
        public bool bZoomed = false;
        public bool bZoomedRemember = false;

        public bool bRendered = false;

        public bool IsPlayingCloud = false;
        public bool IsPreviewCloud = false;

        public bool isPurpleRegionSelected = false;
        public bool isRegionSelected = false;

        public bool isSelSqlite = false;


        public bool bExistCache = false;
        public bool bExistMore = false;
        public bool bExtractedHttp = false;



        public bool bFirstIndex = true;

        public bool IsLite = false;

        public double dTimeCode;

        public bool bReverseAfterCopy = false;

        private bool _IsEditedWF = true;
        public bool IsDrawingDisabled = false;

        public bool IsResultsRowClicked = false;

        private DateTime recordStartTime;

        public int iCurrentRecord = 0;
        private int cloudCount = 0;
        private int timeOutRecords = 0;
        private int missingRecords = 0;
        private int cancelledRecords = 0;
        private int otherRecords = 0;
        private int existingRecords = 0;
        private int recordCount = 0;

        public int recordStream = 0;

        public bool IsHttp = false;
        private bool bIsRegionTailProcess = false;

        private TagModel currentProcessedTagModel;

        BHInfoBar infobar;

        public bool bPitchBallEngaged = false;

        public long pos = 0;
        private long len = 0;

        #endregion
        #region Progress Dialog Region
        private bool _IsVisibleProgressDialog = false;
        private double _ProgressDialogValue = 0;
        private ICommand _ProgressDialogCancelCommand;
        private bool _ProgressDialogIsEnableCancel;
        #endregion
        #region Dock Region
        private IFactory _factory;

        private IRootDock _layout;

        #endregion
        private bool _IsShowMsgDialog;
        private bool _IsOpenInfoBar;
        private bool _IsOpenInfoBar2;
        private bool _IsOpenInfoBar3;
        private bool _IsOpenInfoBar4;

        private bool _IsOpenInfoBarWithHyperLink;

        private bool _IsOpenInfoBarLong;

        private bool _IsTimedInfoBarOpen;
        private IImmutableList<MenuItemModel> _MenuItems;

        public IDockable ActivedDockable;

        private CancellationTokenSource _pseDownloadCancellationSource;

        public bool IsNewCreateDB;
        public bool IsUpgraded;
        public bool IsFromDnD;
        public bool IsProcessingOldDB;
        public bool IsFromFileWatcher;
        private WebClient wc;
        private bool bDownloadingCacheFile;
        private int hdsp;
        private float attrValue;
        private DSPPROC myDSPProc;
        public bool bExtractFlag;
        private PointerEventArgs eventArgs;
        private System.Timers.Timer _PSELoginTimeout;
        public bool isDownloading;
        public double DownloadProgress;
        private Thread cloudProgressThread;
        private FileStream _fs;
        private byte[] _data;
        /// <summary>
        /// Static, so this counter is shared by every MainWindowViewModel, while iCloudFileLength
        /// belongs to each instance.
        /// </summary>
        private static long iCloudFile;
        private long iCloudFileLength;
        private SyndicationFeed notification_feed;
        public bool isFreeKilled;
        private bool _PanelOpen;
        private bool _ShowBadge;
        private int _UnreadNum;
        private bool _ShowConnectError;
        private bool bPreventClosePane;
        private bool bRSSKilled;
        public const string ElveZoNuendo = "ElveZoNuendoMutex";
        public static Mutex ElveZoNuendoMutex;
        private System.Timers.Timer _sessionTimer;
        private bool _isOlderProTools;
        private bool isThreadStop;
        private IPAddress ppro_IPAddress;
        private TcpListener ppro_Listener;
        private Thread PPro_Thread;

        /// <summary>
        /// Standard Win32 values: DRIVE_* are the results of GetDriveType, WM_DEVICECHANGE (0x219)
        /// carries the DBT_* device arrival and removal codes, PROCESS_DEP_* are
        /// SetProcessDEPPolicy flags, and WM_COPYDATA is 0x4A.
        /// </summary>
        public const int DRIVE_UNKNOWN = 0;
        public const int DRIVE_NO_ROOT_DIR = 1;
        public const int DRIVE_REMOVABLE = 2;
        public const int DRIVE_FIXED = 3;
        public const int DRIVE_REMOTE = 4;
        public const int DRIVE_CDROM = 5;
        public const int DRIVE_RAMDISK = 6;
        public const int WM_DEVICECHANGE = 537;
        public const int DBT_DEVICEARRIVAL = 32768;
        public const int DBT_DEVICEREMOVECOMPLETE = 32772;
        public const int DBT_DEVNODES_CHANGED = 7;
        public const int DBT_DEVTYP_VOLUME = 2;
        public const int DBTF_MEDIA = 1;
        public const int DBT_DEVTYP_PORT = 3;
        public const int PROCESS_DEP_ENABLE = 1;
        public const int PROCESS_DEP_DISABLE_ATL_THUNK_EMULATION = 2;
        public const int WM_COPYDATA = 74;

        private FileSystemWatcher _fwatcher;
        private bool _originalMonitor1Bypass;
        private bool _originalMonitor2Bypass;
        public bool IsDnDFromWaveform;
        public bool IsDragging;
        public bool IsTransfering;
        public Action _completedAction;

        /// <summary>
        /// SetLastError = true lets callers read the Win32 error code with
        /// Marshal.GetLastWin32Error after a false return.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool SetForegroundWindow(nint hWnd);

        /// <summary>
        /// Takes a process id, not a window handle. It permits that process to bring its own window
        /// to the foreground.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool AllowSetForegroundWindow(int dwProcessId);

        /// <summary>
        /// ExactSpelling binds to the export named exactly SetWindowPos, with no A or W suffix
        /// lookup. The flags argument takes the SWP_* constants declared above.
        /// </summary>
        [DllImport("user32.dll", ExactSpelling = true, CharSet = CharSet.Auto, SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        [SecurityCritical]
        public static extern bool SetWindowPos(nint hWnd, nint hWndInsertAfter, int x, int y, int cx, int cy, uint flags);

        /// <summary>
        /// Builds the first license label from the build date in yyyy.MM.dd form followed by
        /// Version, after a literal "build: " prefix. The custom format keeps the dots as literal
        /// separators.
        /// </summary>
        public void UpdateLicenseInfo()
        {
            LicenseLabel1 = $"build: {Utils.GetBuildDate().ToString("yyyy.MM.dd")} {Version.ToString()}";
        }

        public string LicenseLabel1
        {
            get => _LicenseLabel1;
            set => this.RaiseAndSetIfChanged(ref _LicenseLabel1, value);
        }

        /// <summary>
        /// Computed again on every read and never raises PropertyChanged; bindings get the value
        /// once unless they are refreshed.
        /// </summary>
        public string BuildDateText => Utils.GetBuildDate().ToString("yyyy.MM.dd");

        public string LicenseLabel2
        {
            get => _LicenseLabel2;
            set => this.RaiseAndSetIfChanged(ref _LicenseLabel2, value);
        }

        public string LicenseLabel3
        {
            get => _LicenseLabel3;
            set => this.RaiseAndSetIfChanged(ref _LicenseLabel3, value);
        }

        public string LicenseLabel4
        {
            get => _LicenseLabel4;
            set => this.RaiseAndSetIfChanged(ref _LicenseLabel4, value);
        }

        public string LicenseLabel5
        {
            get => _LicenseLabel5;
            set => this.RaiseAndSetIfChanged(ref _LicenseLabel5, value);
        }

        public string LicenseInfoButtonText
        {
            get => _LicenseInfoButtonText;
            set => this.RaiseAndSetIfChanged(ref _LicenseInfoButtonText, value);
        }
        public IBrush LicenseForeground
        {
            get => _LicenseForeground;
            set => this.RaiseAndSetIfChanged(ref _LicenseForeground, value);
        }


        #region user information
        public string UserFullName
        {
            get => _UserFullName;
            set => this.RaiseAndSetIfChanged(ref _UserFullName, value);
        }

        public string UserId
        {
            get => _UserId;
            set => this.RaiseAndSetIfChanged(ref _UserId, value);
        }

        public string UserShortName
        {
            get => _UserShortName;
            set => this.RaiseAndSetIfChanged(ref _UserShortName, value);
        }

        public string UserName
        {
            get => _UserName;
            set => this.RaiseAndSetIfChanged(ref _UserName, value);
        }

        public string UserEmail
        {
            get => _UserEmail;
            set => this.RaiseAndSetIfChanged(ref _UserEmail, value);
        }
        #endregion

        

        /// <summary>
        /// Rebuilds AllDBNameList from scratch. It takes the top-level *.db files of the local,
        /// shared and remote folders, in that order, so a file found in two folders appears twice.
        /// Every entry starts checked, and exactly one of IsLocalDB, IsShareDB or IsRemoteDB is
        /// true, according to its folder. ManageDBOptionViewModel refreshes its names at the end.
        /// </summary>
        public void InitDBList()
        {
            // The list is cleared first, so entries added earlier by the file watcher are dropped
            // and rebuilt only if their file still exists in one of the three folders.
            AllDBNameList.Clear();

            //Local Databases
            string folderpath = Helper.Utils.GetAppDatabasePath();

            string[] DbPathList = Helper.Utils.GetFiles(folderpath,"*.db",SearchOption.TopDirectoryOnly);


            foreach (string path in DbPathList)
            {
                string fileName = System.IO.Path.GetFileNameWithoutExtension(path);
                // Names beginning with a dot are skipped; for example ".scratch.db" yields
                // ".scratch" and is left out, while "Sounds.db" is listed as "Sounds". Local
                // entries get no -previous or -failed filtering.
                if (!fileName.StartsWith("."))
                {
                    HotSwapDBViewModel _item = new HotSwapDBViewModel()
                    {
                        Name = Path.GetFileNameWithoutExtension(path),
                        FullPath = path,
                        ConnectionString = path,
                        IsChecked = true,
                        IsRemoteDB = false,
                        IsShareDB = false,
                        IsLocalDB = true,
                    };

                    AllDBNameList.Add(_item);
                }
            }

            //Shared Databases
            folderpath = Helper.Utils.GetAppSharedDatabasePath();
            DbPathList = Helper.Utils.GetFiles(folderpath, "*.db", SearchOption.TopDirectoryOnly);



            // Drops any path containing "-previous" or "-failed" anywhere, folder names included;
            // for example "Sounds-previous.db" is excluded.
            DbPathList = DbPathList.Where(path => !path.Contains("-previous")).ToArray();
            DbPathList = DbPathList.Where(path => !path.Contains("-failed")).ToArray();

            foreach (string path in DbPathList)
            {
                string fileName = System.IO.Path.GetFileNameWithoutExtension(path);
                if (!fileName.StartsWith("."))
                {
                    // Shared databases use the plain file path as their connection string, the
                    // same as local ones.
                    HotSwapDBViewModel _item = new HotSwapDBViewModel()
                    {
                        Name = Path.GetFileNameWithoutExtension(path),
                        FullPath = path,
                        ConnectionString = path,
                        IsChecked = true,
                        IsLocalDB = false,
                        IsRemoteDB = false,
                        IsShareDB = true
                    };

                    AllDBNameList.Add(_item);
                }
            }


            //Remote Databases
            folderpath = Helper.Utils.GetAppRemoteDatabasePath();

            DbPathList = Helper.Utils.GetFiles(folderpath, "*.db", SearchOption.TopDirectoryOnly);


            // Same -previous and -failed exclusion as the shared folder.
            DbPathList = DbPathList.Where(path => !path.Contains("-previous")).ToArray();
            DbPathList = DbPathList.Where(path => !path.Contains("-failed")).ToArray();


            foreach (string path in DbPathList)
            {
                string fileName = System.IO.Path.GetFileNameWithoutExtension(path);
                if (!fileName.StartsWith("."))
                {
                    // The port comes from the file name with its extension, so the same file name
                    // always maps to the same port, whatever its folder.
                    string uniqueport = Utils.GetUniquePort(Path.GetFileName(path)).ToString();

                    string connectionstring = "file:" + path;
                    connectionstring += "?node=secondary&connect=tcp://" + ManageDBOptionViewModel.Instance.RemoteIP + ":" + uniqueport;

                    HotSwapDBViewModel _item = new HotSwapDBViewModel()
                    {
                        Name = Path.GetFileNameWithoutExtension(path),
                        FullPath = path,
                        ConnectionString = connectionstring,
                        IsChecked = true,
                        IsLocalDB = false,
                        IsShareDB = false,
                        IsRemoteDB = true
                    };

                    AllDBNameList.Add(_item);
                }
            }

            ManageDBOptionViewModel.Instance.UpdateDBNameList();
        }

        /// <summary>
        /// Re-enables event delivery on the existing watcher. Files created, deleted or renamed
        /// while it was stopped raise no events, so they show up only after the next InitDBList.
        /// </summary>
        public void StartDBFileWatcher()
        {
            System.Console.WriteLine("Start DB File Watcher");

            _fileSystemWatcher.EnableRaisingEvents = true;
            
        }

        /// <summary>
        /// Pauses the watcher without disposing it, so StartDBFileWatcher can resume with the same
        /// handlers.
        /// </summary>
        public void StopDBFileWatcher()
        {
            System.Console.WriteLine("Stop DB File Watcher");

            _fileSystemWatcher.EnableRaisingEvents = false;
            
        }

        /// <summary>
        /// Creates the watcher on the local database folder, subscribes to it and turns it on.
        /// Subfolders are included, and the handler classifies each file by whether its directory
        /// path contains "Shared" or "Remote". Only Created, Deleted and Renamed are observed, so
        /// content changes to an existing file raise nothing here.
        /// </summary>
        private void CreateDBFileWatcher()
        {
            _fileSystemWatcher = new FileSystemWatcher();
            _fileSystemWatcher.Path = Utils.GetAppDatabasePath();
            _fileSystemWatcher.Filter = "*.db";
            _fileSystemWatcher.IncludeSubdirectories = true;

            // FromEventPattern attaches the handler when the observable is subscribed and detaches
            // it when that subscription is disposed.
            var FileCreated = Observable
                .FromEventPattern<FileSystemEventHandler, FileSystemEventArgs>(
                    h => _fileSystemWatcher.Created += h,
                    h => _fileSystemWatcher.Created -= h)
                .Select(eventPattern => eventPattern.EventArgs);

            var FileDeleted = Observable
                .FromEventPattern<FileSystemEventHandler, FileSystemEventArgs>(
                    h => _fileSystemWatcher.Deleted += h,
                    h => _fileSystemWatcher.Deleted -= h)
                .Select(eventPattern => eventPattern.EventArgs);

            var FileRenamed = Observable
                .FromEventPattern<RenamedEventHandler, RenamedEventArgs>(
                    h => _fileSystemWatcher.Renamed += h,
                    h => _fileSystemWatcher.Renamed -= h
                    )
                .Select(eventPattern => eventPattern.EventArgs);

            // Merging gives one ordered stream, so all three event kinds go through the same
            // handler below. Renamed events arrive as RenamedEventArgs, which derives from
            // FileSystemEventArgs.
            var FileChanged = Observable.Merge(FileCreated, FileDeleted, FileRenamed);

            // Watcher events are raised on thread-pool threads; ObserveOn moves them to the UI
            // thread, so AllDBNameList and the bound views change only there.
            FileChanged.ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(e =>
                {
                    // The renamed case is tested first because a RenamedEventArgs would also match
                    // the FileSystemEventArgs test in the else branch.
                    if (e is RenamedEventArgs renamedEvent)
                    {
                        try
                        {
                            // Entries are matched on the old full path; a rename of a file that is
                            // not in the list updates nothing, but the refresh calls below still
                            // run.
                            var rename_dbmodels = AllDBNameList.Where(x => x.FullPath == renamedEvent.OldFullPath);
                            foreach (HotSwapDBViewModel dbmodel in rename_dbmodels)
                            {
                                dbmodel.FullPath = renamedEvent.FullPath;
                                dbmodel.Name = System.IO.Path.GetFileNameWithoutExtension(renamedEvent.FullPath);
                                // Only remote entries get a rebuilt connection string, in the same
                                // form as InitDBList, because their port depends on the new file
                                // name.
                                if (dbmodel.IsRemoteDB)
                                {
                                    string connectionstring = "file:" + renamedEvent.FullPath;
                                    // A renamed remote database derives its port from the file
                                    // name with GetUniquePort, as InitDBList and the Created
                                    // handler do.
                                    connectionstring += "?node=secondary&connect=tcp://" + ManageDBOptionViewModel.Instance.RemoteIP + ":" + Utils.GetUniquePort(Path.GetFileName(renamedEvent.FullPath)).ToString();
                                    dbmodel.ConnectionString = connectionstring;
                                }
                                // Both substrings must appear in the new path: a "Shared" folder
                                // and a "(S)" marker. The flag is only ever set here, never
                                // cleared.
                                if (dbmodel.FullPath.Contains("Shared") && dbmodel.FullPath.Contains("(S)"))
                                {
                                    dbmodel.IsShareDB = true;
                                }
                            }

                            // The hot-swap selection is refreshed before ManageDBOptionViewModel
                            // rebuilds its names, the same order the created and deleted cases
                            // use.
                            UpdateHotSwapDB();

                            if(ManageDBOptionViewModel.Instance != null)
                            {
                                ManageDBOptionViewModel.Instance.UpdateDBNameList();
                            }
                        }
                        catch 
                        {
                        
                        }
                        

                    }
                    else
                    {
                        if (e is FileSystemEventArgs fsEvent)
                        {
                            // New files pass three filters before an entry is added, then the list
                            // is checked for an entry with the same full path so the file is not
                            // listed twice.
                            if (fsEvent.ChangeType == WatcherChangeTypes.Created)
                            {
                                string fileName = System.IO.Path.GetFileNameWithoutExtension(e.FullPath);
                                // The name is tested after its extension is removed, so a doubled
                                // extension is rejected; for example "backup.db.db" becomes
                                // "backup.db", which contains ".db", and is ignored.
                                if (fileName.ToLower().Contains(".db"))
                                    return;
                                if (fileName.StartsWith("."))
                                    return;
                                string createdDir = System.IO.Path.GetDirectoryName(e.FullPath);
                                // Same -previous and -failed exclusion as InitDBList, but only for
                                // files whose directory contains "Shared" or "Remote".
                                if ((createdDir.Contains("Shared") || createdDir.Contains("Remote")) && (e.FullPath.Contains("-previous") || e.FullPath.Contains("-failed")))
                                    return;
                                try
                                {
                                    var dbmodels = AllDBNameList.Where(x => x.FullPath == fsEvent.FullPath);

                                    // If an entry with this path already exists, nothing is added,
                                    // but both refresh calls still run.
                                    if (!dbmodels.Any())
                                    {
                                        HotSwapDBViewModel dbmodel = new HotSwapDBViewModel()
                                        {
                                            Name = System.IO.Path.GetFileNameWithoutExtension(fsEvent.FullPath),
                                            FullPath = fsEvent.FullPath,
                                            ConnectionString = fsEvent.FullPath,
                                            IsLocalDB = true
                                        };

                                        string fileDirectory = System.IO.Path.GetDirectoryName(fsEvent.FullPath);
                                        if (fileDirectory.Contains("Shared"))
                                        {
                                            dbmodel.IsShareDB = true;
                                        }
                                        // Remote files get the same tcp connection string and
                                        // name-based port as in InitDBList, replacing the plain
                                        // path assigned just above.
                                        if(fileDirectory.Contains("Remote"))
                                        {
                                            string uniqueport = Utils.GetUniquePort(Path.GetFileName(dbmodel.FullPath)).ToString();
                                            dbmodel.IsRemoteDB = true;
                                            string connectionstring = "file:" + fsEvent.FullPath;
                                            connectionstring += "?node=secondary&connect=tcp://" + ManageDBOptionViewModel.Instance.RemoteIP + ":" + uniqueport;
                                            dbmodel.ConnectionString = connectionstring;
                                        }

                                        AllDBNameList.Add(dbmodel);
                                    }

                                    UpdateHotSwapDB();

                                    if (ManageDBOptionViewModel.Instance != null)
                                    {
                                        ManageDBOptionViewModel.Instance.UpdateDBNameList();
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // A failure is written to the console and the event is
                                    // dropped; the list keeps whatever was added before the
                                    // exception.
                                    System.Console.WriteLine(ex.Message);
                                }

                            }
                            else if (fsEvent.ChangeType == WatcherChangeTypes.Deleted)
                            {
                                try
                                {
                                    // Every entry whose FullPath equals the deleted path is
                                    // removed, including duplicates; a path that matches nothing
                                    // leaves the list unchanged.
                                    var dbmodels = AllDBNameList.Where(x => x.FullPath == e.FullPath);

                                    AllDBNameList.RemoveMany(dbmodels);

                                    UpdateHotSwapDB();

                                    if (ManageDBOptionViewModel.Instance != null)
                                    {
                                        ManageDBOptionViewModel.Instance.UpdateDBNameList();
                                    }
                                }
                                catch
                                {

                                }
                               
                            }
                        }
                    }
                    
                });

            // Raising starts only after all three subscriptions are attached, so no event can fire
            // before a handler is listening.
            _fileSystemWatcher.EnableRaisingEvents = true;

        }

        /// <summary>
        /// Being async void, callers cannot await it; IsEmptyDatabase is updated some time after
        /// the call returns. The await resumes on the caller's synchronization context, so a call
        /// from the UI thread sets the flag on the UI thread.
        /// </summary>
        public async void CheckIsEmptyDB()
        {
            try
            {
                // The database provider comes from the running App each call, so the check runs
                // against whichever database the provider holds at that moment.
                var dbProvider = ((App)Avalonia.Application.Current).GetDBProvider();
                ResultsViewModel resultsVm = ResultsViewModel.Instance;
                bool bEmptyDB = await dbProvider.IsDBEmpty();
                // If the provider lookup or the query throws, the catch below drops the exception
                // and IsEmptyDatabase keeps its previous value.
                resultsVm.IsEmptyDatabase = bEmptyDB;
            }
            catch (Exception)
            {

            }
        }
    }
}
