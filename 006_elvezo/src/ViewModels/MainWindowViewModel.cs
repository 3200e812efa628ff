/*
 * Holds main-window state as a ReactiveUI object: bindable flags and labels notify through
 * RaiseAndSetIfChanged, and several setters cascade into other properties, such as the four
 * purchase-prompt flags that clear one another and the panel flags that drive IsVisibleOverlay.
 * InitDBList rebuilds AllDBNameList from the local, shared and remote database folders, and
 * HotSwapDBList filters that list on every read by the activated license's HasDss.
 * CreateDBFileWatcher watches the local database folder and hands its events to
 * OnDatabaseFolderChanged on the UI thread. StartDBFileWatcher and StopDBFileWatcher toggle that
 * watcher and need CreateDBFileWatcher to have run first. Win32 imports and message constants sit
 * alongside for window activation and device notifications.
 */
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.Model.Menu;
using elvezo.Model.Services;
using elvezo.Services;
using elvezo.Theme.UI.Controls;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Options;
using elvezo.Views.Tools;
using Dock.Model.Controls;
using Dock.Model.Core;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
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
		#region Windows API imports

		/// <summary>
		/// SetLastError = true lets Marshal.GetLastWin32Error read the Win32 error code after this
		/// returns false.
		/// </summary>
		[SuppressMessage("Microsoft.Security", "CA2118:ReviewSuppressUnmanagedCodeSecurityUsage")]
		[DllImport("user32.dll", SetLastError = true)]
		public static extern bool SetForegroundWindow(IntPtr hWnd);

		/// <summary>
		/// Grants the process with the given id permission to bring its own window to the
		/// foreground with SetForegroundWindow.
		/// </summary>
		[SuppressMessage("Microsoft.Security", "CA2118:ReviewSuppressUnmanagedCodeSecurityUsage")]
		[DllImport("user32.dll", SetLastError = true)]
		public static extern bool AllowSetForegroundWindow(int dwProcessId);

		/// <summary>
		/// ExactSpelling binds to the entry point named exactly SetWindowPos, with no A or W suffix
		/// probing, even though CharSet is Auto.
		/// </summary>
		[SuppressUnmanagedCodeSecurity]
		[SecurityCritical]
		[DllImport("user32.dll", ExactSpelling = true, CharSet = CharSet.Auto, SetLastError = true)]
		public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint flags);

		/// <summary>
		/// SetWindowPos flags combine with OR: SWP_NOSIZE | SWP_NOMOVE | SWP_SHOWWINDOW is 0x0043,
		/// which keeps size and position and changes only z-order and visibility.
		/// </summary>
		private const uint SWP_NOSIZE = 0x0001u;
		private const uint SWP_NOMOVE = 0x0002u;
		private const uint SWP_SHOWWINDOW = 0x0040u;

		/// <summary>
		/// Return values of the Win32 GetDriveType function, one per drive kind.
		/// </summary>
		public const int DRIVE_UNKNOWN = 0;
		public const int DRIVE_NO_ROOT_DIR = 1;
		public const int DRIVE_REMOVABLE = 2;
		public const int DRIVE_FIXED = 3;
		public const int DRIVE_REMOTE = 4;
		public const int DRIVE_CDROM = 5;
		public const int DRIVE_RAMDISK = 6;
		/// <summary>
		/// WM_DEVICECHANGE carries a DBT_ event code in wParam; for arrival and removal, the
		/// DBT_DEVTYP_ values identify the header type pointed to by lParam, and DBTF_MEDIA marks a
		/// media change on a volume.
		/// </summary>
		public const int WM_DEVICECHANGE = 0x0219;
		public const int DBT_DEVICEARRIVAL = 0x8000;
		public const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
		public const int DBT_DEVNODES_CHANGED = 0x0007;
		public const int DBT_DEVTYP_VOLUME = 0x0002;
		public const int DBTF_MEDIA = 0x0001;
		public const int DBT_DEVTYP_PORT = 0x0003;
		/// <summary>
		/// Flags for SetProcessDEPPolicy; they combine with OR.
		/// </summary>
		public const int PROCESS_DEP_ENABLE = 0x00000001;
		public const int PROCESS_DEP_DISABLE_ATL_THUNK_EMULATION = 0x00000002;
		/// <summary>
		/// Window message id that carries a COPYDATASTRUCT from one process to another.
		/// </summary>
		public const int WM_COPYDATA = 0x004A;

		#endregion Windows API imports

		/// <summary>
		/// The setter is private, so only this class can assign the shared instance; readers get
		/// null until it does.
		/// </summary>
		public static MainWindowViewModel Instance { get; private set; }

		#region main window properties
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
		public bool IsEnded // trial files ended
		{
			get => _IsEnded;
			set => this.RaiseAndSetIfChanged(ref _IsEnded, value);
		}

		/// <summary>
		/// Setting true clears BuyNow, ExtendNow and Extend, so at most one purchase prompt shows;
		/// setting false clears nothing. Clearing a sibling sets it to false, which does not
		/// cascade, so the setters cannot loop. Example: BuyNow true, then UpgradeNow true, leaves
		/// only UpgradeNow true.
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

		public bool IsLiveDSServer
		{
			get => _IsLiveDSServer;
			set => this.RaiseAndSetIfChanged(ref _IsLiveDSServer, value);
		}

		private bool _IsShuttingDown;

		private bool _IsSyncingDB;
		public bool IsSyncingDB
		{
			get => _IsSyncingDB;
			set => this.RaiseAndSetIfChanged(ref _IsSyncingDB, value);
		}

		private bool _IsVisibleBuyNow;
		/// <summary>
		/// Same exclusive rule as IsVisibleUpgradeNow: true here clears the other three prompt
		/// flags.
		/// </summary>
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
		/// <summary>
		/// Same exclusive rule: true here clears UpgradeNow, BuyNow and Extend.
		/// </summary>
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
		/// Same exclusive rule: true here clears UpgradeNow, BuyNow and ExtendNow.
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

		public string SignInOutToolTip
		{
			get => _SignInOutToolTip;
			set => this.RaiseAndSetIfChanged(ref _SignInOutToolTip, value);
		}

		private bool _IsVisibleUserInfoPanel;
		public bool IsVisibleUserInfoPanel
		{
			get => _IsVisibleUserInfoPanel;
			set => this.RaiseAndSetIfChanged(ref _IsVisibleUserInfoPanel, value);
		}

		private bool _IsVisibleAboutPanel;
		/// <summary>
		/// The About, Import, License and EULA panels all write the one IsVisibleOverlay flag, so
		/// the last panel setter to run decides whether the overlay shows.
		/// </summary>
		public bool IsVisibleAboutPanel
		{
			get => _IsVisibleAboutPanel;
			set
			{
				this.RaiseAndSetIfChanged(ref _IsVisibleAboutPanel, value);
				IsVisibleOverlay = value;
			}
		}

		private bool _IsVisibleImportView;
		public bool IsVisibleImportView
		{
			get => _IsVisibleImportView;
			set
			{
				this.RaiseAndSetIfChanged(ref _IsVisibleImportView, value);
				IsVisibleOverlay = value;
				if (value)
				{
					// A one-shot 200 ms timer; its Elapsed event fires on a pool thread, so
					// focusing the name box is scheduled back onto the UI thread. A new timer is
					// created on each true assignment.
					var focusTimer = new System.Timers.Timer { AutoReset = false, Interval = 200 };
					focusTimer.Elapsed += (_, _) =>
					{
						RxApp.MainThreadScheduler.Schedule(() => ImportView.Instance.FocusImportName());
					};
					focusTimer.Start();
				}
			}
		}

		private bool _IsVisibleLicenseView;
		/// <summary>
		/// Every assignment, true or false, hides the user info panel and sets IsVisibleGotItButton
		/// to true; only true calls AddUSBWatcher, once per opening.
		/// </summary>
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
		/// Forwards the ImportWindowViewModel singleton and raises no change notification of its
		/// own, so a binding sees whatever Instance holds when it reads.
		/// </summary>
		public ImportWindowViewModel ImportViewModel => ImportWindowViewModel.Instance;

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

		public string LicenseLabel1
		{
			get => _LicenseLabel1;
			set => this.RaiseAndSetIfChanged(ref _LicenseLabel1, value);
		}

		/// <summary>
		/// Formats the build date as four-digit year, two-digit month and two-digit day joined by
		/// dots.
		/// </summary>
		public string BuildDateText => Utils.GetBuildDate().ToString("yyyy.MM.dd");

		/// <summary>
		/// Sets the first license label to "build: " plus the same date format and then Version.
		/// </summary>
		public void UpdateLicenseInfo()
		{
			LicenseLabel1 = $"build: {Utils.GetBuildDate().ToString("yyyy.MM.dd")} {Version}";
		}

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

		private bool _IsLANLicense;
		/// <summary>
		/// ShowTeamsAddon and HasAnyAddon are computed and cannot notify by themselves, so each
		/// setter of an input raises them explicitly; HasDss and HasTweaker raise only HasAnyAddon
		/// because ShowTeamsAddon ignores them.
		/// </summary>
		public bool IsLANLicense
		{
			get => _IsLANLicense;
			set
			{
				this.RaiseAndSetIfChanged(ref _IsLANLicense, value);
				this.RaisePropertyChanged(nameof(ShowTeamsAddon));
				this.RaisePropertyChanged(nameof(HasAnyAddon));
			}
		}

		private bool _HasDss;
		public bool HasDss
		{
			get => _HasDss;
			set
			{
				this.RaiseAndSetIfChanged(ref _HasDss, value);
				this.RaisePropertyChanged(nameof(HasAnyAddon));
			}
		}

		private bool _HasTeams;
		public bool HasTeams
		{
			get => _HasTeams;
			set
			{
				this.RaiseAndSetIfChanged(ref _HasTeams, value);
				this.RaisePropertyChanged(nameof(ShowTeamsAddon));
				this.RaisePropertyChanged(nameof(HasAnyAddon));
			}
		}

		/// <summary>
		/// Example: HasTeams true with IsLANLicense false gives false, so the Teams add-on stays
		/// hidden.
		/// </summary>
		public bool ShowTeamsAddon => HasTeams && IsLANLicense;

		private bool _HasTweaker;
		public bool HasTweaker
		{
			get => _HasTweaker;
			set
			{
				this.RaiseAndSetIfChanged(ref _HasTweaker, value);
				this.RaisePropertyChanged(nameof(HasAnyAddon));
			}
		}

		/// <summary>
		/// Example: HasDss false, HasTeams true, IsLANLicense false, HasTweaker false gives false,
		/// because Teams counts only through ShowTeamsAddon.
		/// </summary>
		public bool HasAnyAddon => HasDss || ShowTeamsAddon || HasTweaker;

		private FileSystemWatcher _fileSystemWatcher;
		private HotSwapDBViewModel _prevHotSwapDB;
		private HotSwapDBViewModel _SelectedHotSwapDB;
		// HotSwapDBList is filtered based on DSS access
		// Shared DBs are never listed; remote DBs are only shown with DSS access
		public List<HotSwapDBViewModel> HotSwapDBList
		{
			get
			{
				// A new List is built on every read, so callers get a snapshot, and a view sees
				// changes to AllDBNameList only after a change notification for this property. A
				// null LicenseWindowViewModel or ActivatedLicense counts as no DSS access.
				bool hasDssAccess = false;

				// Check DSS addon
				if (LicenseWindowViewModel.Instance != null &&
					LicenseWindowViewModel.Instance.ActivatedLicense != null &&
					LicenseWindowViewModel.Instance.ActivatedLicense.GetLicense().HasDss)
				{
					hasDssAccess = true;
				}

				// Filter DBs based on access
				if (!hasDssAccess)
				{
					// No DSS access: show only local DBs (filter out ALL shared/remote DBs)

					var filteredDbs = AllDBNameList
						.Where(x => !x.IsShareDB && !x.IsRemoteDB)
						.ToList();


					return filteredDbs;
				}

				// With DSS access: show local DBs and the remote DBs the user has access to
				var allowedDbs = AllDBNameList
					.Where(x => !x.IsShareDB && HasAccessToDatabase(x))
					.ToList();

				return allowedDbs;
			}
		}
		private System.Timers.Timer _PingTimerForDSServer;
		private System.Timers.Timer _backupTimer;
		public bool bSearched = false;
		public TabStateEnum TabState;
		public bool IsAddingCloudPack;
		public bool IsUnPurchasedCP;
		public bool IsCPMasterDBFiles;

		//Wwise
		public bool IsWwiseConnected = false;
		public bool IsWwiseRecall = false;
		public bool IsWwiseTransfer = false;

		public bool IsXfering = false;

		public bool IsImporting = false;
		public bool IsCloudPackProcessing = false;
		public bool IsCopyProcessing = false;

		public bool IsDmixMono;
		public bool IsDmixStereo;

		private bool _IsSummed2Mono;
		public bool IsDetectFR = false;

		public SoundViewModel _ritem;
		public SoundViewModel _ritemForWwiseRecall;
		private Un4seen.Bass.BASSTimer _updateTimer = null; // timer to update the Wwise recall
		public int iCurrentRecord; // for counting record
		private int cloudCount;
		private int timeOutRecords;
		private int missingRecords;
		private int existingRecords;
		private int cancelledRecords;
		private int otherRecords;
		private int recordCount;

		BHInfoBar infobar;

		private Boolean? isPitchSliderModeForRecall;
		private bool isContinueEnabledForRecall;
		private bool isShuffleEnabledForRecall;
		private bool isDmixMonoForRecall;
		private bool isDmixStereoForRecall;
		private bool isMashedForRecall;
		private bool isTagViewOpened;
		public bool IsRestored = false;
		public bool IsZoomedExtract = false;
		private int _iSoloed;
		public int nSplitCount = 0;
		private int _iPreExtractChanCount;
		private bool _IsVisibleDemoVersion;

		private int _IdxDemoVersion;

		public bool IsSpotting = false;
		private bool bFirstProcess = false;
		public bool bFocus = false;
		public bool bIsBrowserWorking;
		public bool bIsBuilding = false;
		public bool isPreventPlaying = false;
		public bool bIsCancelled = false;
		private bool _bIsEdited = false;
		private bool _rebuildAllWaveforms;

		public Un4seen.Bass.DOWNLOADPROC? streamCreateUrlProc;

		public bool bAutoPlayBefore = true;
		public bool bIsDrawn = false;
		private bool _IsReversed = false;
		private bool _IsReversedRegion = false;
		public Point startNodeTreePoint = new Point();
		public bool stopSaveThread;
		public long streamLength = 0;
		public bool isLocalCloud = true;
		public bool bKilled = false;

		// License restrictions
		public int trialDaysRemaining;

		public bool bTerminal = false;
		/// <summary>
		/// Twelve fixed slots, indexes 0 to 11; an index outside that range throws
		/// IndexOutOfRangeException.
		/// </summary>
		public bool[] bVSTCheckFlag = new bool[] { false, false, false, false, false, false, false, false, false, false, false, false }; //a loaded VST dll(true), not loaded(false)
		public bool bVSTDefaultPresetSaved = false;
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
		public bool isSelSqlite;
		public bool bExistCache = false;
		public bool bExistMore = false;
		public bool bExtractedHttp = false;
		public bool bFirstIndex = true;
		public bool IsLite = false;
		public double dTimeCode = 0;
		public bool bReverseAfterCopy;

		private bool _IsEditedWF;

		public bool IsDrawingDisabled = false;
		public bool IsResultsRowClicked;
		private DateTime recordStartTime;

		private int hdsp;
		private float attrValue;
		private bass.DSPPROC myDSPProc;
		public int recordStream = 0;
		public bool bExtractFlag;
		public bool IsHttp;
		public bool bPitchBallEngaged;

		private bool bIsRegionTailProcess = false;

		internal TagModel currentProcessedTagModel;

		private bool bPreventClosePane = false;
		public long pos = 0;
		private long len = 0;

		// Prevent Empty DB and prevent from not saved db files
		public bool IsNewCreateDB = false; // mark a new created database file
		public bool IsUpgraded = false; // upgrade db file for new version, ie 004
		public bool IsFromDnD = false; // check if a db file drop to Results panel
		public bool IsProcessingOldDB = false; // check if db file isn't saved new version
		public bool IsFromFileWatcher = false; // check if db file is opened by double-clicking
		private bool _isOlderProTools;

		#region progress dialog property
		private bool _IsVisibleProgressDialog;

		private double _ProgressDialogValue;

		private ICommand _ProgressDialogCancelCommand;

		private bool _ProgressDialogIsEnableCancel;
		#endregion

		#region Dock main window properties
		private IFactory _factory;
		private IRootDock _layout;

		private bool _IsShowMsgDialog;
		private bool _IsOpenInfoBar;
		private bool _IsOpenInfoBar2;
		private bool _IsOpenInfoBar3;
		private bool _IsOpenInfoBar4;
		private bool _IsOpenInfoBarWithHyperLink;
		private bool _IsOpenInfoBarLong;
		private bool _IsTimedInfoBarOpen;

		public IDockable? ActivedDockable;
		#endregion

		private IImmutableList<MenuItemModel>? _MenuItems;

		#endregion


		#region Get Cloud
		private CancellationTokenSource? _pseDownloadCancellationSource;
		#endregion

		private WebClient? wc;
		private bool bDownloadingCacheFile;

		private PointerEventArgs eventArgs;
		private System.Timers.Timer _PSELoginTimeout;
		private System.Timers.Timer _PSEClipboardPoll;
		public bool isDownloading;

		public double DownloadProgress;
		private Thread? cloudProgressThread;

		// Download progress

		private FileStream _fs;
		private byte[] _data;

		static long iCloudFile = 0;

		private long iCloudFileLength = 0;

		/// <summary>
		/// The delay is in milliseconds, and 30000 ms is a 30-second process timeout.
		/// </summary>
		const int RESOLVE_MAX_RETRIES = 2;
		const int RESOLVE_INITIAL_DELAY_MS = 200;
		const int RESOLVE_PROCESS_TIMEOUT_MS = 30000;
		SyndicationFeed notification_feed = null;
		public bool isFreeKilled;

		#region Notification Bubble
		bool _PanelOpen;
		bool _ShowBadge;
		int _UnreadNum = 0;
		bool _ShowConnectError = false;

		/// <summary>
		/// Name of the named mutex held in ElveZoNuendoMutex.
		/// </summary>
		public const string ElveZoNuendo = "ElveZoNuendoMutex";
		/// <summary>
		/// Static, so one mutex reference is shared across all instances; it stays null until
		/// something assigns it.
		/// </summary>
		public static Mutex ElveZoNuendoMutex = null;

		private bool? _reaperSupportsRef = null;
		#endregion

		#region Session timer
		private System.Timers.Timer? _sessionTimer;
		#endregion

		private bool isThreadStop;
		private IPAddress ppro_IPAddress;
		private TcpListener ppro_Listener;
		private Thread PPro_Thread;

		private FileSystemWatcher _fwatcher;
		private bool _originalMonitor1Bypass;
		private bool _originalMonitor2Bypass;
		public bool IsDnDFromWaveform;
		public bool IsDragging;
		public bool IsTransfering;
		public Action _completedAction;
		private CancellationTokenSource _cloudTransferCancellationSource;

		/// <summary>
		/// Clears and refills AllDBNameList in three passes: local, then shared, then remote. Each
		/// pass reads only the top level of its folder and skips names that start with a dot, such
		/// as ".tmp.db". Every new entry starts checked. The list ends with UpdateDBNameList, so
		/// the options view sees the rebuilt list.
		/// </summary>
		public void InitDBList()
		{
			AllDBNameList.Clear();

			foreach (string dbPath in Utils.GetFiles(Utils.GetAppDatabasePath(), "*.db", SearchOption.TopDirectoryOnly))
			{
				if (Path.GetFileNameWithoutExtension(dbPath).StartsWith("."))
					continue;

				AllDBNameList.Add(new HotSwapDBViewModel
				{
					Name = Path.GetFileNameWithoutExtension(dbPath),
					FullPath = dbPath,
					ConnectionString = dbPath,
					IsChecked = true,
					IsRemoteDB = false,
					IsShareDB = false,
					IsLocalDB = true
				});
			}

			// Contains tests the whole path, directory included, so "x-failed.db" is skipped, and
			// so is every file if the folder path itself holds "-previous" or "-failed". The local
			// pass does not apply this filter.
			var sharedDbPaths = Utils.GetFiles(Utils.GetAppSharedDatabasePath(), "*.db", SearchOption.TopDirectoryOnly)
				.Where(path => !path.Contains("-previous"))
				.Where(path => !path.Contains("-failed"))
				.ToArray();

			foreach (string dbPath in sharedDbPaths)
			{
				string name = Path.GetFileNameWithoutExtension(dbPath);
				if (name.StartsWith("."))
					continue;

				AllDBNameList.Add(new HotSwapDBViewModel
				{
					Name = name,
					FullPath = dbPath,
					ConnectionString = dbPath,
					IsChecked = true,
					IsLocalDB = false,
					IsRemoteDB = false,
					IsShareDB = true
				});
			}

			var remoteDbPaths = Utils.GetFiles(Utils.GetAppRemoteDatabasePath(), "*.db", SearchOption.TopDirectoryOnly)
				.Where(path => !path.Contains("-previous"))
				.Where(path => !path.Contains("-failed"))
				.ToArray();

			foreach (string dbPath in remoteDbPaths)
			{
				string fileName = Path.GetFileNameWithoutExtension(dbPath);
				if (fileName.StartsWith("."))
					continue;

				// The default endpoint is the configured RemoteIP, with a port that GetUniquePort
				// derives from the file name including its extension.
				string remoteIp = ManageDBOptionViewModel.Instance.RemoteIP;
				string remotePort = Utils.GetUniquePort(Path.GetFileName(dbPath)).ToString();

				// With the Teams add-on on, a SharedDatabases entry whose name equals the file
				// name or "(S)" plus it replaces the default endpoint, but only if HostIP is
				// non-empty and Port is above zero; otherwise the default stays.
				if (UserSessionManager.Instance.TeamsAddonEnabled)
				{
					var sharedDatabases = TeamsOptionViewModel.Instance?.SharedDatabases;
					if (sharedDatabases != null)
					{
						var shared = sharedDatabases.FirstOrDefault(d => d.DatabaseName == fileName || d.DatabaseName == "(S)" + fileName);
						if (shared != null && !string.IsNullOrEmpty(shared.HostIP) && shared.Port > 0)
						{
							remoteIp = shared.HostIP;
							remotePort = shared.Port.ToString();
							Utils.DeepLogWrite($"ReadDatabaseList: Using LLS IP for '{fileName}': {remoteIp}:{remotePort}");
						}
					}
				}

				string connectionString = "file:" + dbPath;
				connectionString = connectionString + "?node=secondary&connect=tcp://" + remoteIp + ":" + remotePort;

				AllDBNameList.Add(new HotSwapDBViewModel
				{
					Name = Path.GetFileNameWithoutExtension(dbPath),
					FullPath = dbPath,
					ConnectionString = connectionString,
					IsChecked = true,
					IsLocalDB = false,
					IsShareDB = false,
					IsRemoteDB = true
				});
			}

			ManageDBOptionViewModel.Instance.UpdateDBNameList();
		}

		/// <summary>
		/// Needs CreateDBFileWatcher to have run; before that the watcher is null and this throws
		/// NullReferenceException.
		/// </summary>
		public void StartDBFileWatcher()
		{
			Console.WriteLine("Start DB File Watcher");
			_fileSystemWatcher.EnableRaisingEvents = true;
		}

		public void StopDBFileWatcher()
		{
			Console.WriteLine("Stop DB File Watcher");
			_fileSystemWatcher.EnableRaisingEvents = false;
		}

		/// <summary>
		/// IncludeSubdirectories is true, so a .db change in any subfolder also reaches
		/// OnDatabaseFolderChanged, although InitDBList reads only the top level. Changed events
		/// are not subscribed, so in-place writes to an existing file raise nothing.
		/// </summary>
		private void CreateDBFileWatcher()
		{
			_fileSystemWatcher = new FileSystemWatcher();
			_fileSystemWatcher.Path = Utils.GetAppDatabasePath();
			_fileSystemWatcher.Filter = "*.db";
			_fileSystemWatcher.IncludeSubdirectories = true;

			// FromEventPattern attaches the handler only when the merged stream is subscribed, and
			// detaches it when that subscription is disposed.
			IObservable<FileSystemEventArgs> created = Observable
				.FromEventPattern<FileSystemEventHandler, FileSystemEventArgs>(
					h => _fileSystemWatcher.Created += h,
					h => _fileSystemWatcher.Created -= h)
				.Select(x => x.EventArgs);

			IObservable<FileSystemEventArgs> deleted = Observable
				.FromEventPattern<FileSystemEventHandler, FileSystemEventArgs>(
					h => _fileSystemWatcher.Deleted += h,
					h => _fileSystemWatcher.Deleted -= h)
				.Select(x => x.EventArgs);

			IObservable<RenamedEventArgs> renamed = Observable
				.FromEventPattern<RenamedEventHandler, RenamedEventArgs>(
					h => _fileSystemWatcher.Renamed += h,
					h => _fileSystemWatcher.Renamed -= h)
				.Select(x => x.EventArgs);

			// RenamedEventArgs derives from FileSystemEventArgs, so all three streams merge into
			// one. ObserveOn puts OnDatabaseFolderChanged on the UI thread, because watcher events arrive
			// on pool threads.
			Observable.Merge<FileSystemEventArgs>(created, deleted, renamed)
				.ObserveOn(RxApp.MainThreadScheduler)
				.Subscribe(OnDatabaseFolderChanged);

			// Events are enabled only after the subscription is attached, so no early change is
			// raised with nothing listening.
			_fileSystemWatcher.EnableRaisingEvents = true;
		}

		/// <summary>
		/// async void with an empty catch: any failure, including a missing provider, is swallowed
		/// and leaves IsEmptyDatabase unchanged. Callers cannot await it, so the flag updates some
		/// time after the call returns.
		/// </summary>
		public async void CheckIsEmptyDB()
		{
			try
			{
				var dbProvider = ((App)Application.Current).GetDBProvider();
				ResultsViewModel.Instance.IsEmptyDatabase = await dbProvider.IsDBEmpty();
			}
			catch (Exception)
			{
			}
		}
	}
}
