/*
 * Holds the main window view model's shared state and the constructor that wires up its commands.
 * Most fields hold option references, UI text and visibility flags, cached paths and FIFO queues
 * that other members of the view model read and change. The constructor creates ReactiveUI
 * commands that mostly forward to handler methods, and it publishes this object as the static
 * Instance early in the sequence. It then assigns many of those same command objects, plus some
 * inline ones, to items of MainMenuService, so the native menu and the bound UI controls run the
 * same code. After every menu item is bound, it fetches the menu model, reloads the dock factory,
 * loads the database list and license display, and starts the database file watcher.
 */
using System;
using System.IO;
using System.Net.NetworkInformation;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Windows.Input;
using Avalonia.Interactivity;
using Dock.Model.Controls;
using Dock.Model.Core;
using FluentAvalonia.UI.Controls;
using FluentAvalonia.UI.Media.Animation;
using ReactiveUI;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia;
using elvezo.Models.Tools;
using elvezo.Models.Options;
using Avalonia.Controls.Notifications;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using Notification = Avalonia.Controls.Notifications.Notification;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using Avalonia.Controls.ApplicationLifetimes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Linq.Expressions;
using elvezo.Helper;
using elvezo.Models;
using Avalonia.Platform.Storage;
using System.Net.Http;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Avalonia.Input.Platform;
using elvezo.ViewModels.Options;
using Microsoft.Extensions.DependencyInjection;
using SharpHook;
using Usb.Events;
using Avalonia.Controls.Selection;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Tools;
using elvezo.WPFSoundVisualizationLib;
using Avalonia.Media.Transformation;
using System.Reactive.Subjects;
using elvezo.Services;
using System.Net.Http.Headers;
using elvezo.MenuBinding;
using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.Model.Menu;
using Attribute = System.Attribute;
using Exception = System.Exception;
using Path = System.IO.Path;
using ToolTip = Avalonia.Controls.ToolTip;

namespace elvezo.ViewModels
{
    public partial class MainWindowViewModel : ReactiveObject
    {
        /// <summary>
        /// Public flag that starts true for every new instance, so code that checks it treats the
        /// view model as still starting up until something sets it to false.
        /// </summary>
        public bool IsInitializing = true;

        public TagModel TagModel = new();
        
        // Track items that should be dimmed due to playback
        public Dictionary<string, HashSet<string>> DimmedIds = new();
        
        /// <summary>
        /// An ObservableCollection raises change notifications, so views bound to it update when
        /// database entries are added or removed, with no manual refresh.
        /// </summary>
        public ObservableCollection<HotSwapDBViewModel> AllDBNameList = new();
        
        /// <summary>
        /// Maps a string key to a set of strings; because the values are HashSets, adding a value
        /// that is already present leaves the set unchanged.
        /// </summary>
        public Dictionary<string, HashSet<string>> AutoCompleteFieldValuesPair = new();
        
        private bool _IsLiveDBServer = true;

        private bool _IsVisibleExtend = true;

        /// <summary>
        /// Default tooltip text shown while no user is signed in.
        /// </summary>
        private string _SignInOutToolTip = "Please Sign In";

        /// <summary>
        /// The user identity fields all start as empty strings rather than null, so bindings and
        /// string operations on them work before sign-in.
        /// </summary>
        private string _UserFullName = "";

        private string _UserId = "";

        private string _UserShortName = "";

        private string _UserName = "";

        private string _UserEmail = "";
        
        /// <summary>
        /// Field initializers run before the constructor body, so this label is computed once per
        /// instance from Utils.GetBuildDate. The format string puts "build: " before the date and "
        /// Ultra" after it, and the date is written as a four-digit year, two-digit month and
        /// two-digit day separated by dots.
        /// </summary>
        private string _LicenseLabel1 = String.Format("build: {0} Ultra", Utils.GetBuildDate().ToString("yyyy.MM.dd"));

        private string _LicenseLabel2 = "Perpetual License";
        
        private string _LicenseLabel3 = "Updates Active until";
        
        /// <summary>
        /// Same build date and the same dotted year.month.day format, without the prefix and suffix
        /// used by the first label.
        /// </summary>
        private string _LicenseLabel4 = Utils.GetBuildDate().ToString("yyyy.MM.dd");

        private string _LicenseLabel5 = "";

        private string _LicenseInfoButtonText = "View Licenses";

        /// <summary>
        /// Color.FromUInt32 reads its argument as ARGB, so the leading FF byte makes this brush
        /// fully opaque.
        /// </summary>
        private IBrush _LicenseForeground = new SolidColorBrush(Color.FromUInt32(0xFFB3B6A9));

        private bool _isOpenDB = true;

        /// <summary>
        /// These option objects are read from the elvezoOptions singleton once, when the instance
        /// is created, so the fields point to whatever objects the singleton held at that moment.
        /// </summary>
        private GeneralOption _GeneralOption = elvezoOptions.Instance.GeneralOption;
        private MainOption _MainOption = elvezoOptions.Instance.MainOption;
        private WaveformOption _WaveformOption = elvezoOptions.Instance.WaveformOption;
        private AudioOption _AudioOption = elvezoOptions.Instance.AudioOption;
        /// <summary>
        /// Readonly, so the interval stays fixed after construction.
        /// </summary>
        private readonly int _updateInterval = 10;
        
        private double _lastPlayHeadX = -1;

        private float sliderPitchForRecall = -1f;
        private float loopPlaybackOpacityForRecall = 0.85f;
        public bool isManualDeviceSelect = true;

        public int Chan1 = 1;
        public int Chan2 = 1;
        public int Chan3 = 1;
        public int Chan4 = 1;
        public int Chan5 = 1;
        public int Chan6 = 1;
        public int Chan7 = 1;
        public int Chan8 = 1;
        public int Chan9 = 1;
        public int Chan10 = 1;
        public int Chan11 = 1;
        public int Chan12 = 1;
        public int Chan13 = 1;
        public int Chan14 = 1;
        public int Chan15 = 1;
        public int Chan16 = 1;

        /// <summary>
        /// Holds the SoundPlayer singleton as it was at construction. AddTaglistCommand pauses
        /// through this field, while ShowUserInfoPanelCommand calls SoundPlayer.Instance directly.
        /// </summary>
        public SoundPlayer soundPlayer = SoundPlayer.Instance;
        private VersionControl _Version = VersionControl.p;
        /// <summary>
        /// A single BackgroundWorker per view model. A BackgroundWorker cannot start a second run
        /// while IsBusy is true, so overlapping waveform builds must wait for the current one to
        /// finish.
        /// </summary>
        public BackgroundWorker buildWaveformWorker = new();
        public ObservableCollection<ExtractChanModel> extractedChansOld = new();
        public double oldScale = -1;
        public string appDataTemp = Utils.GetTemPath();
        public string strTempExtractedFile = "";
        public string strTempReversedFile = "";
        public string appDataCloud = Utils.GetAppCPMTempPath();
        private bool bPitch = true;
        public string sFileWithoutRegionName = "";
        public bool IsUltra = true;
        public string sCachePath = "";
        private string wasapiRecordPath = "";
        public long posDownRemember = -1;
        public long _rangeEndOld = -1;
        public long _rangeStartOld = -1;
        /// <summary>
        /// Queue gives first-in, first-out order, so sounds leave this queue in the order they were
        /// added.
        /// </summary>
        private readonly Queue<SoundViewModel> filesToReference = new();
        /// <summary>
        /// Public queue of long values, handled first-in, first-out like the other spot queues.
        /// </summary>
        public readonly Queue<long> sampleRateToSpot = new();

        private bool _IsVisibleOverlay = true;
        private string _ProgressDialogTitle = "";
        private string _ProgressDialogContent = "";
        private string _ProgressDialogSubTitle = "";
        private bool _ProgressDialogIsIndeterminate = true;
        private bool _IsVisibleProgressBar = true;
        private bool _IsVisibleCancelButton = true;
        /// <summary>
        /// Each view model creates its own KeyBindingService instance when it is constructed.
        /// </summary>
        private KeyBindingService _KeyBindingService = new();
        private bool _IsVisibleStart = true;
        private string _TitleInfo = "";
        /// <summary>
        /// Starts from the persisted IsEditPanelLayout option, so the cancel button is visible at
        /// startup exactly when layout editing was left on. The two layout commands in the
        /// constructor keep this flag in step with the option afterwards.
        /// </summary>
        private bool _IsVisibleCancelEditPanelLayout = elvezoOptions.Instance.MainOption.IsEditPanelLayout;

        public List<NativeMenuItem> NativeMenuItemsForWaveformOption = new();
        public DetectSplitParam DetectSplitParams = new DetectSplitParam();
        private bool isVisibleNodeTree = true;
        private bool isVisibleDetails = true;
        /// <summary>
        /// A HashSet, so each URL is stored at most once however many times it is added.
        /// </summary>
        private HashSet<string> _ExistingCPUrls = new();
        /// <summary>
        /// A separate BackgroundWorker from the waveform one, so a restore run and a waveform build
        /// do not block each other.
        /// </summary>
        private readonly BackgroundWorker restoreWorker = new();
        public string strChannel = "";
        private string sCloudFile = "";
        private string _cloudTempFullPath = "";
        private string postDLCmd = "";
        private string _InstalledPathForResolveOnWindows = "";
        public string sFreeKilledTitle = "";
        public string sFreeKilledDescription = "";

        private bool _IsVisibleRSSButton = true;
        private bool _ShowThreeDot = true;
        /// <summary>
        /// Avalonia's Color constructor takes alpha first, so 221 is the alpha channel and the
        /// badge background is slightly transparent.
        /// </summary>
        private IBrush _BadgeBackground = new SolidColorBrush(new Color(221, 224, 192, 154));
        /// <summary>
        /// Observable collection of RSS items, so a bound feed list updates as items are added or
        /// removed.
        /// </summary>
        public ObservableCollection<RSSItem> Children { get; set; } = new();

        public bool IsRunningTargetApp = true;
        /// <summary>
        /// These spot queues hold separate first-in, first-out streams of tags, channels, comments,
        /// descriptions, file paths and sync points. Code that dequeues from several of them
        /// together depends on each being filled in the same order.
        /// </summary>
        private readonly Queue<TagModel> filesToReferenceForSpot = new();
        private string sPProExtensionVersion = string.Empty;
        private object _lockObject = new object();
        /// <summary>
        /// Fixed port number, readonly so it cannot change after construction.
        /// </summary>
        private readonly int ppro_Port = 12101;
        private readonly List<string> filesDrag = new();
        private readonly Queue<int> channelsToSpot = new();
        private readonly Queue<string> commentsToSpot = new();
        private readonly Queue<string> descriptionsToSpot = new();
        private readonly Queue<string> filesToSpot = new();
        public readonly Queue<double> syncPointToSpot = new();
        public string LibExportName = "";
        public int editorNum = 1;

        /// <summary>
        /// Builds every command before any menu binding reads it. The order matters because a menu
        /// item keeps the command object it receives, and a null field assigned before its command
        /// is created would stay null on that item.
        /// </summary>
        public MainWindowViewModel()
        {
            // DeepLogWrite calls mark the start of construction and the creation of the first
            // command, so a log that stops between them shows where startup failed.
            Utils.DeepLogWrite("MainWindowViewModel constructor start");
            // Initialize commands
            ShowHideGeneratorCommand = ReactiveCommand.Create(() =>
            {
                // Only this command logs before calling OnShowHideGenerator. The Generator menu
                // item is given its own command that calls the handler directly, without this log
                // entry.
                Utils.DeepLogWrite("ShowHideGeneratorCommand executed from ReactiveCommand");
                OnShowHideGenerator();
            });
            Utils.DeepLogWrite("ShowHideGeneratorCommand initialized");
            
            // Publishes the static Instance right after the first command is created. Lambdas that
            // read Instance, such as AddTaglistCommand, resolve it when they run, not when they
            // are created, so they see this object.
            Instance = this;
            
            GotoKnowledgeBaseCommand = ReactiveCommand.Create(() =>
            {
                // Both help-link commands hide the About panel before opening the browser, so the
                // panel is not left open over the window when the user returns.
                IsVisibleAboutPanel = false;
                Utils.OpenUrl("https://www.soundlibrary.example/kb/intro/");
            });
            
            GotoKeyCommandsCommand = ReactiveCommand.Create(() =>
            {
                IsVisibleAboutPanel = false;
                Utils.OpenUrl("https://www.soundlibrary.example/kb/keyboard-shortcuts/");
            });
            
            // Lifecycle commands take the raw event args from the view. Closing receives
            // CancelEventArgs, whose Cancel property lets the handler keep the window open.
            MainWindow_Loaded = ReactiveCommand.Create<EventArgs>(OnMainWindow_Loaded);

            MainWindow_Closed = ReactiveCommand.Create<EventArgs>(OnMainWindow_Closed);

            MainWindow_Closing = ReactiveCommand.Create<CancelEventArgs>(OnMainWindow_Closing);

            MainWindow_Deactivated = ReactiveCommand.Create<EventArgs>(OnMainWindow_Deactivated);

            BetaLableDownCommand = ReactiveCommand.Create<PointerPressedEventArgs>(OnBetaLabelDown);

            // ***** KeyDown combination
            MouseDownHandler = ReactiveCommand.Create<PointerPressedEventArgs>(OnMouseDownHandler);
            // Pointer, key and wheel commands take the Avalonia event args, so their handlers can
            // read modifiers, buttons and wheel delta directly.
            MouseUpHandler = ReactiveCommand.Create<PointerReleasedEventArgs>(OnMouseUpHandler);
            Window_KeyDown = ReactiveCommand.Create<KeyEventArgs>(OnWindow_KeyDown);
            Window_KeyUp = ReactiveCommand.Create<KeyEventArgs>(OnWindow_KeyUp);
            PointerWheelChanged = ReactiveCommand.Create<PointerWheelEventArgs>(OnMouseWheelHandler);
            
            
            // Search block commands take no parameter; each forwards to a handler that works on
            // the current search state.
            AddSearchBlockCommand = ReactiveCommand.Create(OnAddSearchBlock);
            AddLockBlockCommand = ReactiveCommand.Create(OnAddLockBlock);
            ClearSearchValueAndKeepBlocksCommand = ReactiveCommand.Create(OnClearSearchValueAndKeepBlocks);
            ClearSearchValueAndBlocksCommand = ReactiveCommand.Create(OnClearSearchValueAndBlocks);
            DisableBlockCommand = ReactiveCommand.Create(OnDisableBlock);
            EnableBlockCommand = ReactiveCommand.Create(OnEnableBlock);
            FavoriteBlockCommand = ReactiveCommand.Create(OnFavoriteBlock);
            
            ConvertToFlacCommand = ReactiveCommand.Create(OnConvertToFlac);
            AddFavoriteSearchBlockCommand = ReactiveCommand.Create(OnAddFavoriteSearchBlock);

            // The update check and the online help commands are created here and later assigned to
            // Help menu items.
            CheckForUpdateCommand = ReactiveCommand.Create(CheckForUpdates);
            
            OpenOnlineUserManualCommand = ReactiveCommand.Create(OpenOnlineUserManual);
            OpenOnlineGetSupportCommand = ReactiveCommand.Create(OpenOnlineGetSupport);

            // Menu View panel
            ShowHideLeftSidebarCommand =
                ReactiveCommand.Create<object>(OnHideShowLeftSidebar);
            // The sidebar commands take an object parameter. The View menu items for both sidebars
            // set CommandParameter to false, and that boxed value is passed to these handlers.
            ShowHideRightSidebarCommand =
                ReactiveCommand.Create<object>(OnHideShowRightSidebar);
            ShowHideRssCommand = ReactiveCommand.Create<object>(OnShowHideRssCommand);
            // Receives CancelRoutedEventArgs, so the handler can cancel the pane close.
            PaneClosingCommand = ReactiveCommand.Create<CancelRoutedEventArgs>(OnPaneClosingCommand);
            RSSMenuClosedCommand = ReactiveCommand.Create<object>(OnRSSMenuClosedCommand);
            // NavigateCommand receives a string from its binding. The read and mark-all commands
            // take an untyped object.
            NavigateCommand = ReactiveCommand.Create<string>(OnNavigateCommand);
            ReadCommand = ReactiveCommand.Create<object>(OnReadCommand);
            MarkAllAsReadCommand = ReactiveCommand.Create<object>(OnMarkAllAsReadCommand);
            MarkAllAsUnReadCommand = ReactiveCommand.Create<object>(OnMarkAllAsUnReadCommand);

            ShowHideQAPCommand = ReactiveCommand.Create(OnHideShowQAP);
            ShowHideMetadataCommand = ReactiveCommand.Create(OnShowHideMetadata);
            ShowHideBurnInMetadataCommand = ReactiveCommand.Create(OnShowHideBurnInMetadata);
            ShowHideImportExportTextCommand = ReactiveCommand.Create(OnShowHideImportExportText);
            ShowHideDetailsCommand = ReactiveCommand.Create(OnShowHideDetails);
            ShowHideRenameCommand = ReactiveCommand.Create(OnShowHideRename);
            ShowHideProcessCommand = ReactiveCommand.Create(OnShowHideProcess);
            ShowHideMarkerCommand = ReactiveCommand.Create(OnShowHideMarkerCommand);
            ShowHideCreateLogCommand = ReactiveCommand.Create(OnShowHideCreateLog);
            ShowHideActivationPanelCommand = ReactiveCommand.Create(OnShowHideActivationPanel);
            ShowHideLicensePanelCommand = ReactiveCommand.Create(OnShowHideLicensePanel);

            // License panel buttons forward to their handlers with no parameter.
            ViewLicenseButtonCommand = ReactiveCommand.Create(OnViewLicense);
            GoToMLPButtonCommand = ReactiveCommand.Create(OnGotoMLP);
            GoToUnlockButtonCommand = ReactiveCommand.Create(OnGotoUnlock);

            // Menu tools panel
            ShowOptionsPageCommand = ReactiveCommand.Create(OnShowOptionsPage);
            ShowTaglistPageCommand = ReactiveCommand.Create(OnShowTaglistPage);

            // Waveform Menu
            WaveformAutoGainCommand = ReactiveCommand.Create(OnWaveformAutoGain);
            // Waveform option commands are created here and assigned to Options menu items further
            // down.
            WaveformCacheLocallyCommand = ReactiveCommand.Create(OnWaveformCacheLocally);
            WaveformDisableZoomCommand = ReactiveCommand.Create(OnWaveformDisableZoom);
            WaveformHideMarkersCommand = ReactiveCommand.Create(OnWaveformHideMarkers);
            WaveformUseCachingCommand = ReactiveCommand.Create(OnWaveformUseCaching);
            WaveformSkipSilenceCommand = ReactiveCommand.Create(OnWaveformSkipSilence);
            UnZoomWaveformFullCommand = ReactiveCommand.Create(OnUnZoomWaveformFull);
            UnZoomWaveOneLevelCommand = ReactiveCommand.Create(OnUnZoomWaveOneLevel);
            // The only waveform command with a parameter. The bound string is passed unchanged to
            // ExtractWaveform.
            ExtractWaveformCommand = ReactiveCommand.Create<string>(ExtractWaveform);
            RemoveExtractedWaveformCommand = ReactiveCommand.Create(OnRemoveExtractedWaveform);
            RestorePlaybackCommand = ReactiveCommand.Create(RestorePlayback);
            RetriggerPlaybackCommand = ReactiveCommand.Create(RetriggerPlayback);
            DelSelectedRegionCommand = ReactiveCommand.Create(DelSelectedRegion);
            SkipReverseCommand = ReactiveCommand.Create(SkipReverse);
            SkipForwardCommand = ReactiveCommand.Create(SkipForward);
            PlayDirectionCommand = ReactiveCommand.Create(PlayDirection);
            LoopRegionCommand = ReactiveCommand.Create(LoopPlayRegion);
            // Play/pause and the other transport commands forward directly to the playback methods
            // with no parameter.
            PlayPauseCommand = ReactiveCommand.Create(OnPlayPause);
            RedrawWaveformCommand = ReactiveCommand.Create(OnRedrawWaveform);
            TrimDestructivelyCommand = ReactiveCommand.Create(OnTrimDestructively);
            SaveWaveform1Command = ReactiveCommand.Create(OnSaveWaveform1);
            SaveWaveform2Command = ReactiveCommand.Create(OnSaveWaveform2);
            UnDelRegionOneLevelCommand = ReactiveCommand.Create(OnUndelRegionOneLevel);
            Sum2MonoCommand = ReactiveCommand.Create(OnSum2Mono);

            FocusSearchBlockCommand = ReactiveCommand.Create(OnFocusSearchBox);

            SelectAllRecordsCommand = ReactiveCommand.Create(OnSelectAllRecords);

            // Takes a bool from the binding. The Create New Database menu item is given this
            // command without a CommandParameter being set here.
            NewDBCommand = ReactiveCommand.Create<bool>(OnNewDB);

            OpenDBCommand = ReactiveCommand.Create(OnOpenDB);

            GotoManageDBCommand = ReactiveCommand.Create(OnGotoManageDBOption);

            AddMarkerCommand = ReactiveCommand.Create(OnAddMarkers);
            AddLoopPointCommand = ReactiveCommand.Create(OnAddLoopPoint);
            NewResultsListCommand = ReactiveCommand.Create(OnNewResultsList);
            CloseSelectedTabCommand = ReactiveCommand.Create(OnCloseSelectedTab);

            HideWindowCommand = ReactiveCommand.Create(OnHideWindow);

            ShowUserInfoPanelCommand = ReactiveCommand.Create(() =>
            {
                // Pauses playback before showing the user info panel, so audio does not keep
                // playing behind it.
                SoundPlayer.Instance.Pause();
                IsVisibleUserInfoPanel = true;
            });

            CopyFileCommand = ReactiveCommand.Create(() =>
            {
                // Chooses the copy path from the current tab. The DigCollect tab copies from the
                // node tree, and every other tab uses CopyFile with its default arguments.
                if (TabState == TabStateEnum.DigCollect)
                {
                    CopyFileForNodeTree();
                }
                else
                {
                    CopyFile();
                }
            });

            CopyTagFileCommand = ReactiveCommand.Create(() =>
            {
                // Calls the same CopyFile as CopyFileCommand, but passes null for the first two
                // arguments and true for the third. This is the only difference between copying a
                // selection and copying the taglist.
                CopyFile(null, null, true);
            });

            OpenInWaveEditorCommand = ReactiveCommand.Create<string>((string editorNumber) =>
            {
                // The bound string picks the editor number. The returned task is not awaited, so
                // the command finishes as soon as the call starts.
                OpenInWaveEditorAsync(editorNumber);
            });
            
            // Update the Editor 2 menu item to use the command
            MainMenuService.Instance.Action_Open_In_Wave_Editor2.Command = ReactiveCommand.Create(() =>
            {
                OpenInWaveEditorAsync("2");
            });

            OpenContainingFolderCommand = ReactiveCommand.Create(() =>
            {
                // Forwards to the command bar's own command. The null-conditional operator makes
                // this do nothing when that command has not been set.
                CommandBarViewModel.Instance.OpenContainingFolderCommand?.Execute(null);
            });

            
            AddTaglistCommand = ReactiveCommand.Create(() =>
            {
                // Pauses playback, then picks the add method from the tab: collections on the
                // DigCollect tab, and ordinary tags on every other tab.
                Instance.soundPlayer.Pause();
                if (TabState == TabStateEnum.DigCollect)
                {
                    TaglistViewModel.Instance.AddTagForCollection();
                }
                else
                {
                    TaglistViewModel.Instance.AddTag();
                }
            });
            
            QuitCommand = ReactiveCommand.Create(() =>
            {
                // Quits by invoking the WindowClose delegate, without reaching into a window
                // object from the view model.
                WindowClose.Invoke();
            });
            
            EnableThesaurusCommand = ReactiveCommand.Create(() =>
            {
                // Toggle IsThesaurus using the global instance
                if (SearchBarViewModel.Instance != null)
                {
                    SearchBarViewModel.Instance.IsThesaurus = !SearchBarViewModel.Instance.IsThesaurus;
                }
            });
            
            EnableDeepSearchCommand = ReactiveCommand.Create(() =>
            {
                // Toggle IsDeepCharacterSearch using the global instance
                if (SearchBarViewModel.Instance != null)
                {
                    SearchBarViewModel.Instance.IsDeepCharacterSearch = !SearchBarViewModel.Instance.IsDeepCharacterSearch;
                }
            });
            
            // Add command to toggle disabling waveform drawing
            SecretDisableDrawingCommand = ReactiveCommand.Create(() =>
            {
                // Toggle the IsDrawingDisabled property
                IsDrawingDisabled = !IsDrawingDisabled;
                
                // Apply the change immediately to the waveform view model
                if (IsDrawingDisabled)
                {
                    // The branch reads the value after the toggle above, so true means drawing was
                    // just turned off and the current waveform is cleared. Passing true to
                    // UpdateWaveform on re-enable asks for the drawing to be rebuilt.
                    WPFSoundVisualizationLib.WaveformTimelineViewModel.Instance.ClearWaveForm();
                }
                else
                {
                    // Force redraw of the waveform when re-enabling
                    WPFSoundVisualizationLib.WaveformTimelineViewModel.Instance.UpdateWaveform(true);
                }
            });

            // Record and file commands take no parameter, so each handler works on whatever is
            // currently selected.
            RemoveOfflineRecordsCommand = ReactiveCommand.Create(OnRemoveOfflineMedia);
            DeleteRecordCommand = ReactiveCommand.Create(OnActionDeleteRecord);
            DeleteFileCommand = ReactiveCommand.Create(OnActionDeleteFile);
            DeleteFileSilentlyCommand = ReactiveCommand.Create(OnActionDeleteFileSilently);
            ShowFolderContentsCommand = ReactiveCommand.Create(OnShowFolderContents);
            ForceShowAllRecordsCommand = ReactiveCommand.Create(OnForceShowAllRecords);
            // Takes PointerPressedEventArgs, so it is meant to be bound to a pointer press event,
            // not a button click.
            BuyNowCommand = ReactiveCommand.Create<PointerPressedEventArgs>(OnBuyNow);
            // SpotToTrack and XferToPool take a bool from their binding. The same command objects
            // are assigned to menu items below, so toolbar and menu run identical code.
            SpotToTrackCommand = ReactiveCommand.Create<bool>(SpotToTrack);
            XferToPoolCommand = ReactiveCommand.Create<bool>(XferToPool);
            SetPitchCommand = ReactiveCommand.Create<string>(OnSetPitch);
            PitchDirectionCommand = ReactiveCommand.Create<string>(OnPitchDirection);
            
            SpotFileInLineCommand = ReactiveCommand.Create(() =>
            {
                // Toggle the IsSpotMultipleFilesInLine property
                CommandBarViewModel.Instance.IsSpotMultipleFilesInLine = !CommandBarViewModel.Instance.IsSpotMultipleFilesInLine;
            });
            
            SpotFileWithHandlesCommand = ReactiveCommand.Create(() =>
            {
                // Toggle the IsSpotWithHandles property
                CommandBarViewModel.Instance.IsSpotWithHandles = !CommandBarViewModel.Instance.IsSpotWithHandles;
            });

            // Bind menu item commands using the MainMenuService
            MainMenuService.Instance.Action_Spot_To_Track_In_Target_App.Command = SpotToTrackCommand;
            // These menu items receive the existing command objects, not new ones, so the menu
            // shares each command's execution with the other controls bound to it.
            MainMenuService.Instance.Action_Xfer_To_Pool_Bin_In_Target_App.Command = XferToPoolCommand;
            MainMenuService.Instance.Action_Clear_Search_Value_And_Keep_Blocks.Command = ClearSearchValueAndKeepBlocksCommand;
            MainMenuService.Instance.Action_Clear_All_Search_Blocks.Command = ClearSearchValueAndBlocksCommand;
            MainMenuService.Instance.Action_Bookmark_Search_With_Blocks.Command = AddFavoriteSearchBlockCommand;

            // Taglist variants of spot and transfer take no parameter and are bound to the taglist
            // menu items further down.
            SpotToTrackFromTagCommand = ReactiveCommand.Create(SpotToTrackFromTag);
            XferToPoolFromTagCommand = ReactiveCommand.Create(XferToPoolFromTag);
            SyncCommand = ReactiveCommand.Create(OnSyncDB);
            CollectInfoCommand = ReactiveCommand.Create(async () =>
            {
                return;
            });
            
            DownloadPSEFileCommand = ReactiveCommand.Create<string>(arg =>
            {
                return;
            });

            // Bind remaining menu item commands
            MainMenuService.Instance.Action_Spot_Taglist.Command = SpotToTrackFromTagCommand;
            // Copy, delete, folder, taglist, quit and hide menu items reuse the commands created
            // above. The copy item gets the tab-dependent CopyFileCommand, and the taglist copy
            // item gets CopyTagFileCommand.
            MainMenuService.Instance.Action_Xfer_Taglist_To_Pool_Bin.Command = XferToPoolFromTagCommand;
            MainMenuService.Instance.Action_Copy_To_Transfer_Path.Command = CopyFileCommand;
            MainMenuService.Instance.Action_Copy_Taglist_To_Transfer_Path.Command = CopyTagFileCommand;
            MainMenuService.Instance.Action_Delete_Record.Command = DeleteRecordCommand;
            MainMenuService.Instance.Action_Delete_File.Command = DeleteFileCommand;
            MainMenuService.Instance.Action_OpenContainer_Folder.Command = OpenContainingFolderCommand;
            MainMenuService.Instance.Action_Add_To_Taglist.Command = AddTaglistCommand;
            MainMenuService.Instance.Action_Quit.Command = QuitCommand;
            MainMenuService.Instance.Action_Hide.Command = HideWindowCommand;
            MainMenuService.Instance.Action_Waveform_Sum_To_Mono.Command = Sum2MonoCommand;
            MainMenuService.Instance.Action_Waveform_Add_Marker_Region.Command = AddMarkerCommand;
            
            // Bind actions menu item commands
            MainMenuService.Instance.Action_Waveform_Overwrite_Edited_File.Command = ReactiveCommand.Create(() =>
            {
                // Both save menu items call OnSaveButtonsClick. The overwrite item passes 1 and
                // the save-as item passes 2.
                WaveformViewModel.Instance.OnSaveButtonsClick(1);
            });
            
            MainMenuService.Instance.Action_Waveform_Save_File_As.Command = ReactiveCommand.Create(() =>
            {
                WaveformViewModel.Instance.OnSaveButtonsClick(2);
            });
            
            // Action menu
            ReverseCommand = ReactiveCommand.Create(OnReverseFile);
            // ReverseCommand and DeleteCommand forward to their handlers. Only DeleteCommand is
            // bound here, to the delete selected region menu item.
            DeleteCommand = ReactiveCommand.Create(OnDeleteCommand);
            
            // Bind action menu item commands
            MainMenuService.Instance.Action_Waveform_Delete_Selected_Region.Command = DeleteCommand;
            
            // Bind Open In Wave Editor menu item to the OpenInWaveEditorCommand
            MainMenuService.Instance.Action_Open_In_Wave_Editor.Command = ReactiveCommand.Create(() =>
            {
                // The first Open In Wave Editor item passes "1", the same string
                // OpenInWaveEditorCommand would receive for editor one.
                OpenInWaveEditorAsync("1");
            });
            
            // Bind Open In Wave Editor 2 menu item
            MainMenuService.Instance.Action_Open_In_Wave_Editor2.Command = ReactiveCommand.Create(() =>
            {
                // Passes "2", so this item opens the file in the second configured editor.
                OpenInWaveEditorAsync("2");
            });
            
            // Bind audition option menu item
            PlayRandomSoundCommand = ReactiveCommand.Create(OnRandomPlay);
            // The random play command is stored in a field and also assigned to the audition menu
            // item, so both run the same command.
            MainMenuService.Instance.Action_Play_Random_Sound.Command = PlayRandomSoundCommand;
            
            // Bind File Operations menu items
            MainMenuService.Instance.Action_Show_Folder_Contents.Command = ShowFolderContentsCommand;
            // Folder contents and force show all records reuse the commands created earlier.
            MainMenuService.Instance.Action_Force_Show_All_Records.Command = ForceShowAllRecordsCommand;
            
            // Bind View Panel menu items
            
            // Bind Layout Control menu item
            MainMenuService.Instance.ViewPanel_ResetLayout_Layout1.Command = ReactiveCommand.Create(ResetLayout1);
            // Each of the four reset layout items gets its own command built from its own method,
            // with no shared parameter.
            MainMenuService.Instance.ViewPanel_ResetLayout_Layout2.Command = ReactiveCommand.Create(ResetLayout2);
            MainMenuService.Instance.ViewPanel_ResetLayout_Layout3.Command = ReactiveCommand.Create(ResetLayout3);
            MainMenuService.Instance.ViewPanel_ResetLayout_Layout4.Command = ReactiveCommand.Create(ResetLayout4);

            // Set initial text
            if(elvezoOptions.Instance.MainOption.IsEditPanelLayout){
                // The first label matches the persisted edit mode, so the menu text is correct
                // before the toggle is ever used.
                MainMenuService.Instance.ViewPanel_Edit_Panle_Layout.Label = "Disable Layout Editing";
            } else {
                MainMenuService.Instance.ViewPanel_Edit_Panle_Layout.Label = "Enable Layout Editing";
            }
            
            // Single command that toggles between states
            MainMenuService.Instance.ViewPanel_Edit_Panle_Layout.Command = ReactiveCommand.Create(() => 
            {
                // The toggle reads the persisted option, flips it, updates the label and the
                // cancel button visibility, and then rebuilds the dock. For example, when the
                // option is false, it becomes true, the cancel button appears, and InitializeDock
                // receives true.
                if (elvezoOptions.Instance.MainOption.IsEditPanelLayout)
                {
                    // Currently in edit mode, changing to normal mode
                    elvezoOptions.Instance.MainOption.IsEditPanelLayout = false;
                    // Leaving edit mode sets the label back to the enable text, so the next click
                    // turns editing on again.
                    MainMenuService.Instance.ViewPanel_Edit_Panle_Layout.Label = "Enable Layout Editing";
                    // Hide cancel button
                    IsVisibleCancelEditPanelLayout  = false;
                }
                else
                {
                    // Currently in normal mode, changing to edit mode
                    elvezoOptions.Instance.MainOption.IsEditPanelLayout = true;
                    // Show cancel button
                    IsVisibleCancelEditPanelLayout  = true;
                    // Entering edit mode also shows an information message. The last three
                    // arguments passed to ShowInfoMessage are 0, false and true.
                    MainMenuService.Instance.ViewPanel_Edit_Panle_Layout.Label = "Disable Edit Panel Layout";
                    
                    // Show a notification to let the user know they can now drag panels
                    Utils.ShowInfoMessage(
                        LogEventType.Information,
                        "Edit Panel Layout Enabled", 
                        "You can now drag and drop panels to customize your layout. Click 'Exit Layout Editing' to exit edit mode without saving changes.",
                        0,
                        false,
                        true);
                }
                
                // InitializeDock runs after either branch and after the option has been written,
                // so it always receives the new mode.
                InitializeDock(elvezoOptions.Instance.MainOption.IsEditPanelLayout);
            });
            
            // CancelEditPanelLayout is bound to the X button, which just applies current changes and exits edit mode
            CancelEditPanelLayoutCommand = ReactiveCommand.Create(() => 
            {
                // Changes state only while edit mode is on, and leaves any panel arrangement made
                // during editing in place. InitializeDock runs whether or not edit mode was on.
                if (elvezoOptions.Instance.MainOption.IsEditPanelLayout)
                {
                    // Exit edit mode, keep changes
                    elvezoOptions.Instance.MainOption.IsEditPanelLayout = false;
                    MainMenuService.Instance.ViewPanel_Edit_Panle_Layout.Label = "Enable Layout Editing";
                    // Hide cancel button when exiting edit mode
                    IsVisibleCancelEditPanelLayout  = false;
                }
                
                // Rebuilds the dock with the current option value. After exiting edit mode that
                // value is false.
                InitializeDock(elvezoOptions.Instance.MainOption.IsEditPanelLayout);
            });
            
            // Bind other View Panel menu items
            MainMenuService.Instance.ViewPanel_Quick_Access_Panel.Command = ShowHideQAPCommand;
            MainMenuService.Instance.ViewPanel_Hide_Show_Left_Sidebar.Command = ShowHideLeftSidebarCommand;
            // This CommandParameter is what OnHideShowLeftSidebar receives as its object argument
            // when the menu item is used. The right sidebar item is set the same way.
            MainMenuService.Instance.ViewPanel_Hide_Show_Left_Sidebar.CommandParameter = false;
            MainMenuService.Instance.ViewPanel_Hide_Show_Right_Sidebar.Command = ShowHideRightSidebarCommand;
            MainMenuService.Instance.ViewPanel_Hide_Show_Right_Sidebar.CommandParameter = false;
            MainMenuService.Instance.ViewPanel_Metadata_Viewer_Panel.Command = ShowHideMetadataCommand;
            // The Generator item gets a new command that calls OnShowHideGenerator directly, so it
            // skips the log entry written by ShowHideGeneratorCommand.
            MainMenuService.Instance.ViewPanel_Generator_Panel.Command = ReactiveCommand.Create(OnShowHideGenerator);
            MainMenuService.Instance.ViewPanel_BurnIn_Metadata_Panel.Command = ShowHideBurnInMetadataCommand;
            MainMenuService.Instance.ViewPanel_Import_Export_Text_File.Command = ShowHideImportExportTextCommand;
            MainMenuService.Instance.ViewPanel_Details_Panel.Command = ShowHideDetailsCommand;
            MainMenuService.Instance.ViewPanel_Rename_Panel.Command = ShowHideRenameCommand;
            MainMenuService.Instance.ViewPanel_Process_Panel.Command = ShowHideProcessCommand;
            MainMenuService.Instance.ViewPanel_Marker_Panel.Command = ShowHideMarkerCommand;
            MainMenuService.Instance.ViewPanel_Taglist_Panel.Command = ShowTaglistPageCommand;
            MainMenuService.Instance.ViewPanel_Show_Options_Page.Command = ShowOptionsPageCommand;
            
            // Bind Help menu items
            MainMenuService.Instance.HelpPanel_CreateLog_Panel.Command = ShowHideCreateLogCommand;
            // The license, activation, manual and support Help items reuse commands created
            // earlier in the constructor.
            MainMenuService.Instance.HelpPanel_Licenses.Command = ShowHideLicensePanelCommand;
            MainMenuService.Instance.HelpPanel_Activation_Panel.Command = ShowHideActivationPanelCommand;
            MainMenuService.Instance.HelpPanel_View_Online_Manual.Command = OpenOnlineUserManualCommand;
            MainMenuService.Instance.HelpPanel_GetSupport.Command = OpenOnlineGetSupportCommand;
            MainMenuService.Instance.HelpPanel_About_Screen.Command = ReactiveCommand.Create(() =>
            {
                // About screen item only sets the panel visible. CloseAboutPanelCommand and both
                // help-link commands hide it again.
                IsVisibleAboutPanel = true;
            });
            MainMenuService.Instance.HelpPanel_Check_For_Update.Command = CheckForUpdateCommand;
            MainMenuService.Instance.HelpPanel_Slack_Workspace.Command = ReactiveCommand.Create(() =>
            {
                // Opens the community workspace invitation in the default browser.
                Utils.OpenUrl("https://join.slack.com/t/beta-community/shared_invite/INVITE_CODE");
            });
            
            // Bind Options Menu items
            MainMenuService.Instance.Options_Waveform_Auto_Gain_Waveform.Command = WaveformAutoGainCommand;
            // Each waveform option item is bound to the matching waveform command created earlier.
            MainMenuService.Instance.Options_Waveform_Cache_Locally.Command = WaveformCacheLocallyCommand;
            MainMenuService.Instance.Options_Waveform_Disable_Waveform_Zoom.Command = WaveformDisableZoomCommand;
            MainMenuService.Instance.Options_Waveform_Hide_Markers.Command = WaveformHideMarkersCommand;
            MainMenuService.Instance.Options_Waveform_Use_Waveform_Caching.Command = WaveformUseCachingCommand;
            MainMenuService.Instance.Options_Waveform_Skip_Silence.Command = WaveformSkipSilenceCommand;
            
            MainMenuService.Instance.Options_ResultList_Dim_Played_Records.Command = ReactiveCommand.Create(() =>
            {
                // The handler reads the menu item's IsChecked value when it runs. It writes
                // through GeneralOptionViewModel when that view model exists, so its bound
                // controls see the change, and writes the option directly otherwise.
                var isChecked = MainMenuService.Instance.Options_ResultList_Dim_Played_Records.IsChecked;
                if (GeneralOptionViewModel.Instance != null)
                {
                    GeneralOptionViewModel.Instance.IsDimPlayedRecords = isChecked;
                } else {
                    elvezoOptions.Instance.GeneralOption.IsDimPlayedRecords = isChecked;
                }
                // The retain item is enabled only while dimming is on. A disabled menu item cannot
                // be activated, so retention cannot be changed while dimming is off.
                MainMenuService.Instance.Options_ResultList_Retain_Dimmed_Records.IsEnabled = isChecked;
            });

            MainMenuService.Instance.Options_ResultList_Retain_Dimmed_Records.Command = ReactiveCommand.Create(() =>
            {
                var isChecked = MainMenuService.Instance.Options_ResultList_Retain_Dimmed_Records.IsChecked;
                if (GeneralOptionViewModel.Instance != null)
                {
                    GeneralOptionViewModel.Instance.IsRetainDimmedRecords = isChecked;
                } else {
                    elvezoOptions.Instance.GeneralOption.IsRetainDimmedRecords = isChecked;
                }

                // Turning retention on passes each record in SoundTable whose isDimmed flag is set
                // to DoDimmed. Turning it off calls ClearDimmed for all records.
                if (isChecked)
                {
                    // Mark all played records as dimmed
                    foreach (var record in ResultsViewModel.Instance.SoundTable)
                    {
                        if (record.isDimmed) { DoDimmed(record); }
                    }
                }
                else
                {
                    // Clear dimming when retention is disabled
                    ClearDimmed();
                }
            });
            
            MainMenuService.Instance.Options_ResultList_Expand_Rows_Dynamically.Command = ReactiveCommand.Create(() =>
            {
                var isChecked = MainMenuService.Instance.Options_ResultList_Expand_Rows_Dynamically.IsChecked;
                if (GeneralOptionViewModel.Instance != null)
                {
                    GeneralOptionViewModel.Instance.IsExpandRowsDynamically = isChecked;
                } else {
                    elvezoOptions.Instance.GeneralOption.IsExpandRowsDynamically = isChecked;
                }
                // ResultsViewModel takes an integer here, not a bool: 30 when the item is checked
                // and 1 when it is not.
                ResultsViewModel.Instance.IsExpandRowsDynamically = isChecked ? 30 : 1;
            });
            
            MainMenuService.Instance.Options_ResultsList_Disable_Split_File_Matching.Command = ReactiveCommand.Create(() =>
            {
                var isChecked =  MainMenuService.Instance.Options_ResultsList_Disable_Split_File_Matching.IsChecked;
                // Unlike the items above, this item writes the option directly, with no
                // GeneralOptionViewModel step. The option it sets is named for split playback,
                // while the menu item is named for split file matching.
                elvezoOptions.Instance.GeneralOption.IsDisableSplitPlayback = isChecked;
            });
            
            MainMenuService.Instance.Options_ResultsList_Is_AutoComplete.Command = ReactiveCommand.Create(() =>
            {
                // Copies the menu item's checked state straight into the autocomplete editing
                // option.
                elvezoOptions.Instance.GeneralOption.IsAutoCompleteEditing = MainMenuService.Instance.Options_ResultsList_Is_AutoComplete.IsChecked;
            });
            
            // Bind Datebase menu items
            MainMenuService.Instance.Database_Create_New_Database.Command = NewDBCommand;
            // Open and Manage Database items reuse the commands created earlier. The offline,
            // duplicate and import-from-database items get new commands built from their handler
            // methods.
            MainMenuService.Instance.Database_Open_Database.Command = OpenDBCommand;
            MainMenuService.Instance.Database_Manage_Database.Command = GotoManageDBCommand;
            MainMenuService.Instance.Database_Remove_Offline_Media.Command = RemoveOfflineRecordsCommand;
            MainMenuService.Instance.Database_Show_Offline_Media.Command = ReactiveCommand.Create(OnShowOfflineMedia);
            MainMenuService.Instance.Database_Remove_Duplicate_Records.Command = ReactiveCommand.Create(OnRemoveDuplicateRecords);
            
            MainMenuService.Instance.Database_Create_Import_From_Database.Command = ReactiveCommand.Create(OnCreateImportFromDB);

            ImportFilesCommand = ReactiveCommand.Create(() =>
            {
                // ImportFiles is wrapped in a lambda and the command is kept in a field, and then
                // the same command is assigned to the Import Files menu item.
                ImportFiles();
            });
            
            MainMenuService.Instance.Database_Import_Files.Command = ImportFilesCommand;

            // The menu model is fetched only after every item above has its command, and MenuItems
            // is set to that model's Items.
            MenuViewModel = MainMenuService.Instance.GetMainMenu();
            MenuItems = MenuViewModel.Items;
            
            // The dock factory is reloaded before ResetLayoutsCommand is created.
            // ResetLayoutsCommand takes the layout name as a string parameter.
            ReloadFactory();
            ResetLayoutsCommand = ReactiveCommand.Create<string>(OnResetLayout);
            CloseAboutPanelCommand = ReactiveCommand.Create(() =>
            {
                IsVisibleAboutPanel = false;
            });
            
            // Initialize the AllDBNameList
            InitDBList();
            // Runs right after InitDBList. Together they fill AllDBNameList before the license
            // info is updated and the database file watcher is created.
            UpdateHotSwapDB();
            // Initialize the license info display
            UpdateLicenseInfo();
            
            // Set up the DB file watcher
            CreateDBFileWatcher();
            
        }
    }
}
