/*
 * Builds the main window's view model. Its fields hold window, license, playback, channel,
 * spotting and progress-dialog state, and its constructor turns handler methods into ReactiveUI
 * commands and attaches them to the shared main-menu items. The constructor runs in a fixed order:
 * it creates the generator command, publishes itself as Instance, empties the temp folder and
 * routes directory-creation errors to a UI-thread message, and only then wires the commands. Many
 * menu actions reach other view models through their static Instance properties, so those objects
 * must exist when an item fires. Once the commands are wired, it builds the menu, reloads the dock
 * factory, loads the database list and license labels, and starts a database file watcher.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using elvezo.Database;
using elvezo.Helper;
using elvezo.License;
using elvezo.MenuBinding;
using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.Model.Menu;
using elvezo.Models;
using elvezo.Models.Options;
using elvezo.Models.Tools;
using elvezo.Services;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Options;
using elvezo.ViewModels.Tools;
using elvezo.Views;
using elvezo.WPFSoundVisualizationLib;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using static elvezo.Helper.Utils;
using WaveformOption = elvezo.Models.Options.WaveformOption;

namespace elvezo.ViewModels
{
    public partial class MainWindowViewModel : ReactiveObject
    {
        /// <summary>
        /// Starts true. This constructor never clears it, so it stays true until other code of the
        /// class sets it.
        /// </summary>
        public bool IsInitializing = true;
        /// <summary>
        /// A single TagModel is created with the view model and kept for its whole lifetime.
        /// </summary>
        public TagModel TagModel = new();
        /// <summary>
        /// Each string key maps to a set of ids. Because the set is a HashSet, adding the same id
        /// twice under one key leaves one entry.
        /// </summary>
        public Dictionary<string, HashSet<string>> DimmedIds= new();

        #region window region
        /// <summary>
        /// An ObservableCollection raises change notifications, so a bound list updates on every
        /// add or remove without a manual refresh.
        /// </summary>
        public ObservableCollection<RSSItem> Children { get; set; } = new();

        private bool _IsLiveDSServer = true;
        private bool _IsVisibleExtend = true;

        /// <summary>
        /// Tooltip text shown before any sign-in has changed it.
        /// </summary>
        private string _SignInOutToolTip = "Please Sign In";

        /// <summary>
        /// The user fields all start empty rather than null, so bound text shows nothing until
        /// sign-in fills them.
        /// </summary>
        private string _UserFullName = "";
        private string _UserId = "";
        private string _UserShortName = "";
        private string _UserName = "";
        private string _UserEmail = "";
        /// <summary>
        /// The build date is formatted as a four-digit year, two-digit month and two-digit day
        /// joined by dots, then placed between the "build:" prefix and the "Ultra" suffix.
        /// </summary>
        private string _LicenseLabel1 = string.Format("build: {0} Ultra", Utils.GetBuildDate().ToString("yyyy.MM.dd"));
        private string _LicenseLabel2 = "Perpetual License";
        private string _LicenseLabel3 = "Updates Active until";
        /// <summary>
        /// Uses the same build date and format as the first label, without the prefix or suffix, so
        /// the two labels always show the same date when first created.
        /// </summary>
        private string _LicenseLabel4 = Utils.GetBuildDate().ToString("yyyy.MM.dd");
        private string _LicenseLabel5 = "";
        private string _LicenseInfoButtonText = "View Licenses";
        /// <summary>
        /// FromUInt32 reads the packed value as ARGB, with alpha in the top byte.
        /// </summary>
        private IBrush _LicenseForeground = new SolidColorBrush(Color.FromUInt32(0xFFB3B6A9));
        /// <summary>
        /// Bound list of hot-swap database entries. Being observable, it lets the UI follow
        /// additions and removals as they happen.
        /// </summary>
        public ObservableCollection<HotSwapDBViewModel> AllDBNameList = new();
        /// <summary>
        /// Each key maps to a set of distinct values. A value seen twice under one key is stored
        /// once.
        /// </summary>
        public Dictionary<string, HashSet<string>> AutoCompleteFieldValuesPair = new();
        private bool _isOpenDB = true;
        /// <summary>
        /// These option fields are read from the elvezoOptions singleton by field initializers,
        /// which run before the constructor body. The singleton must therefore be usable before
        /// this view model is created.
        /// </summary>
        private GeneralOption _GeneralOption = elvezoOptions.Instance.GeneralOption;
        private MainOption _MainOption = elvezoOptions.Instance.MainOption;
        private WaveformOption _WaveformOption = elvezoOptions.Instance.WaveformOption;
        private AudioOption _AudioOption = elvezoOptions.Instance.AudioOption;

        /// <summary>
        /// The list starts empty and is public, so other view models can read or replace the
        /// current selection.
        /// </summary>
        public List<SoundViewModel> SelectedSounds = new List<SoundViewModel>();
        private readonly int _updateInterval = 10;
        /// <summary>
        /// Starts at -1, a value no on-screen x position takes, so the first recorded playhead
        /// position always differs from it.
        /// </summary>
        private double _lastPlayHeadX = -1;

        /// <summary>
        /// Starts at -1, which lies outside the range a pitch slider value normally holds before
        /// anything is stored.
        /// </summary>
        float sliderPitchForRecall = -1;
        float loopPlaybackOpacityForRecall = 0.85f;


        /// <summary>
        /// Starts true.
        /// </summary>
        public bool isManualDeviceSelect = true;

        /// <summary>
        /// Sixteen public channel fields, Chan1 to Chan16. Each starts at 1.
        /// </summary>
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
        /// Holds the SoundPlayer singleton. The workspace help item pauses through this field,
        /// while the user-info command pauses through SoundPlayer.Instance. Both reach the same
        /// player as long as Instance is not replaced.
        /// </summary>
        public SoundPlayer soundPlayer = SoundPlayer.Instance;

        #region Variables

        /// <summary>
        /// The default edition value is Ultra, in line with the "Ultra" suffix in the first license
        /// label.
        /// </summary>
        private elvezo.Model.Enum.VersionControl _Version = elvezo.Model.Enum.VersionControl.Ultra;

        /// <summary>
        /// A BackgroundWorker runs its DoWork handler on a thread-pool thread. The constructor
        /// attaches no handlers to it.
        /// </summary>
        public BackgroundWorker buildWaveformWorker = new BackgroundWorker();

        /// <summary>
        /// Observable collection of extracted channel models, created empty.
        /// </summary>
        public ObservableCollection<ExtractChanModel> extractedChansOld = new ObservableCollection<ExtractChanModel>();
        /// <summary>
        /// -1 marks a scale that has not yet been recorded.
        /// </summary>
        public double oldScale = -1;
        /// <summary>
        /// The temp paths are resolved once, when the view model is constructed, through the
        /// statically imported Utils helpers.
        /// </summary>
        public string appDataTemp = GetTemPath();
        public string strTempExtractedFile = "";
        public string strTempReversedFile = "";
        public string appDataCloud = GetAppCPMTempPath();
        private bool bPitch = true;

        public string sFileWithoutRegionName = "";
        public bool IsUltra = true;
        public string sCachePath = "";
        private string wasapiRecordPath = "";
        /// <summary>
        /// The remembered position and both old range ends start at -1, so a real sample position,
        /// which is zero or more, never matches them by accident.
        /// </summary>
        public long posDownRemember = -1;
        public long _rangeEndOld = -1;
        public long _rangeStartOld = -1;

        /// <summary>
        /// The queues hand out items in first-in, first-out order. The fields are readonly, so the
        /// queue objects stay the same while their contents change.
        /// </summary>
        private readonly Queue<SoundViewModel> filesToReference = new();
        public readonly Queue<long> sampleRateToSpot = new();
        private readonly Queue<TagModel> filesToReferenceForSpot = new();
        #endregion
        #region BooleanProperty

        private bool _IsVisibleOverlay = true;
        private string _ProgressDialogTitle = "";
        private string _ProgressDialogContent = "";
        private string _ProgressDialogSubTitle = "";
        private bool _ProgressDialogIsIndeterminate = true;
        private bool _IsVisibleProgressBar = true;
        private bool _IsVisibleCancelButton = true;
        /// <summary>
        /// Each main view model builds its own KeyBindingService.
        /// </summary>
        private KeyBindingService _KeyBindingService = new();
        private bool _IsVisibleStart = true;
        public bool IsRunningTargetApp = true;
        private string _TitleInfo = "";

        /// <summary>
        /// Starts from the stored edit-layout flag, so the cancel button is visible at startup
        /// exactly when layout editing was left on. The edit-layout commands below keep it in step
        /// afterwards.
        /// </summary>
        private bool _IsVisibleCancelEditPanelLayout = elvezoOptions.Instance.MainOption.IsEditPanelLayout;
        /// <summary>
        /// Menu items for waveform options, created empty.
        /// </summary>
        public List<NativeMenuItem> NativeMenuItemsForWaveformOption = new();
        public DetectSplitParam DetectSplitParams = new();
        private bool isVisibleNodeTree = true;
        private bool isVisibleDetails = true;
        private string sPProExtensionVersion = string.Empty;
        /// <summary>
        /// A HashSet keeps each URL once, so repeated adds of the same URL do not grow the set.
        /// </summary>
        private HashSet<string> _ExistingCPUrls = new();
        /// <summary>
        /// Second background worker. As with the waveform worker, no handlers are attached here.
        /// </summary>
        private readonly BackgroundWorker restoreWorker = new BackgroundWorker();

        /// <summary>
        /// Private lock object. Locking on it keeps outside code from taking the same monitor.
        /// </summary>
        private object _lockObject = new object();
        private readonly int ppro_Port = 12101;
        public string strChannel = "";
        private string sCloudFile = "";
        private string _cloudTempFullPath = "";
        private string postDLCmd = "";
        private string _InstalledPathForResolveOnWindows = "";
        public string sFreeKilledTitle = "";
        public string sFreeKilledDescription = "";
        /// <summary>
        /// Starts true.
        /// </summary>
        private bool _IsVisibleRSSButton = true;


        /// <summary>
        /// Paths collected for drag and drop. The field is readonly, so the list object is reused
        /// and only its contents change.
        /// </summary>
        private readonly List<string> filesDrag = new List<string>();
        private bool _ShowThreeDot = true;
        /// <summary>
        /// Color.FromArgb takes alpha first, so 221 out of 255 makes the badge background slightly
        /// transparent.
        /// </summary>
        private IBrush _BadgeBackground = new SolidColorBrush(Color.FromArgb(221, 224, 192, 154));

        /// <summary>
        /// Per-item spot data is held in separate FIFO queues for channels, comments, descriptions,
        /// files and sync points. Items dequeue in the order they were enqueued.
        /// </summary>
        private readonly Queue<int> channelsToSpot = new Queue<int>();
        private readonly Queue<string> commentsToSpot = new Queue<string>();
        private readonly Queue<string> descriptionsToSpot = new Queue<string>();
        private readonly Queue<string> filesToSpot = new Queue<string>();
        public readonly Queue<double> syncPointToSpot = new Queue<double>();
        #endregion
        #endregion

        /// <summary>
        /// Starts empty.
        /// </summary>
        public string LibExportName = "";
        /// <summary>
        /// Starts at 1.
        /// </summary>
        public int editorNum = 1;

        /// <summary>
        /// Creates every command and menu binding in one pass. Any handler that reads
        /// MainWindowViewModel.Instance at run time depends on the assignment near the top of this
        /// body.
        /// </summary>
        public MainWindowViewModel()
        {
            Utils.DeepLogWrite("MainWindowViewModel constructor start");
            // This command is created before Instance is set and before the temp cleanup, so it
            // already exists if anything during construction reads it. The lambda logs and then
            // calls OnShowHideGenerator.
            ShowHideGeneratorCommand = ReactiveUI.ReactiveCommand.Create(() =>
            {
                Utils.DeepLogWrite("ShowHideGeneratorCommand executed from ReactiveCommand");
                OnShowHideGenerator();
            });
            Utils.DeepLogWrite("ShowHideGeneratorCommand initialized");

            // Instance is published before any command is created that reads it.
            // AddTaglistCommand, for example, pauses through Instance.soundPlayer.
            Instance = this;
            // Runs before the directory-error handler below is installed, so any directory error
            // raised during this cleanup does not reach that handler.
            CleanupTempFolder();

            // Subscribe to directory creation errors
            elvezo.Helper.Utils.OnDirectoryCreationError = (errorMessage) =>
            {
                // Show on UI thread
                Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // InvokeAsync queues the message box and returns without waiting, so the code
                    // that reported the error carries on at once.
                    Utils.ShowMessage(elvezo.Helper.LogEventType.Error,
                        "Folder Creation Error:",
                        errorMessage);
                });
            };

            // Both help links first close the About panel, so the panel does not stay open behind
            // the browser.
            GotoKnowledgeBaseCommand = ReactiveUI.ReactiveCommand.Create(() => { IsVisibleAboutPanel = false; Utils.OpenUrl("https://www.vendor-site.example/kb/intro/"); });
            GotoKeyCommandsCommand = ReactiveUI.ReactiveCommand.Create(() => { IsVisibleAboutPanel = false; Utils.OpenUrl("https://www.vendor-site.example/kb/keyboard-shortcuts/"); });

            // Create<EventArgs> passes the raised event's arguments straight to the handler as the
            // command parameter. The close, closing and deactivate commands work the same way.
            MainWindow_Loaded = ReactiveUI.ReactiveCommand.Create<EventArgs>(OnMainWindow_Loaded);
            MainWindow_Closed = ReactiveUI.ReactiveCommand.Create<EventArgs>(OnMainWindow_Closed);
            // The closing command receives CancelEventArgs, which lets its handler cancel the
            // window close.
            MainWindow_Closing = ReactiveUI.ReactiveCommand.Create<System.ComponentModel.CancelEventArgs>(OnMainWindow_Closing);
            MainWindow_Deactivated = ReactiveUI.ReactiveCommand.Create<EventArgs>(OnMainWindow_Deactivated);

            BetaLableDownCommand = ReactiveUI.ReactiveCommand.Create<PointerPressedEventArgs>(OnBetaLabelDown);

            // Pointer and key commands forward the Avalonia event arguments unchanged to their
            // handlers.
            MouseDownHandler = ReactiveUI.ReactiveCommand.Create<Avalonia.Input.PointerPressedEventArgs>(OnMouseDownHandler);
            MouseUpHandler = ReactiveUI.ReactiveCommand.Create<Avalonia.Input.PointerReleasedEventArgs>(OnMouseUpHandler);

            Window_KeyDown = ReactiveUI.ReactiveCommand.Create<Avalonia.Input.KeyEventArgs>(OnWindow_KeyDown);
            Window_KeyUp = ReactiveUI.ReactiveCommand.Create<Avalonia.Input.KeyEventArgs>(OnWindow_KeyUp);

            PointerWheelChanged = ReactiveUI.ReactiveCommand.Create<Avalonia.Input.PointerWheelEventArgs>(OnMouseWheelHandler);

            // The search-block commands take no parameter and only call their On... handlers.
            AddSearchBlockCommand = ReactiveUI.ReactiveCommand.Create(() => OnAddSearchBlock());
            AddLockBlockCommand = ReactiveUI.ReactiveCommand.Create(() => OnAddLockBlock());
            ClearSearchValueAndKeepBlocksCommand = ReactiveUI.ReactiveCommand.Create(() => OnClearSearchValueAndKeepBlocks());
            ClearSearchValueAndBlocksCommand = ReactiveUI.ReactiveCommand.Create(() => OnClearSearchValueAndBlocks());
            DisableBlockCommand = ReactiveUI.ReactiveCommand.Create(() => OnDisableBlock());
            EnableBlockCommand = ReactiveUI.ReactiveCommand.Create(() => OnEnableBlock());
            FavoriteBlockCommand = ReactiveUI.ReactiveCommand.Create(() => OnFavoriteBlock());
            MashAndReplaceCommand = ReactiveUI.ReactiveCommand.Create(() => OnMashAndReplace());
            AddFavoriteSearchBlockCommand = ReactiveUI.ReactiveCommand.Create(() => OnAddFavoriteSearchBlock());

            // Help actions for updates, the online manual and support.
            CheckForUpdateCommand = ReactiveUI.ReactiveCommand.Create(() => CheckForUpdates());
            OpenOnlineUserManualCommand = ReactiveUI.ReactiveCommand.Create(() => OpenOnlineUserManual());
            OpenOnlineGetSupportCommand = ReactiveUI.ReactiveCommand.Create(() => OpenOnlineGetSupport());

            // The sidebar commands accept an object parameter. The main-menu items below set it to
            // false.
            ShowHideLeftSidebarCommand = ReactiveUI.ReactiveCommand.Create<object>(OnHideShowLeftSidebar);
            ShowHideRightSidebarCommand = ReactiveUI.ReactiveCommand.Create<object>(OnHideShowRightSidebar);

            // RSS-panel commands. NavigateCommand receives a string, and the read and mark
            // commands receive an object.
            ShowHideRssCommand = ReactiveUI.ReactiveCommand.Create<object>(OnShowHideRssCommand);
            PaneClosingCommand = ReactiveUI.ReactiveCommand.Create<CancelRoutedEventArgs>(OnPaneClosingCommand);
            RSSMenuClosedCommand = ReactiveUI.ReactiveCommand.Create<object>(OnRSSMenuClosedCommand);
            NavigateCommand = ReactiveUI.ReactiveCommand.Create<string>(OnNavigateCommand);
            ReadCommand = ReactiveUI.ReactiveCommand.Create<object>(OnReadCommand);
            MarkAllAsReadCommand = ReactiveUI.ReactiveCommand.Create<object>(OnMarkAllAsReadCommand);
            MarkAllAsUnReadCommand = ReactiveUI.ReactiveCommand.Create<object>(OnMarkAllAsUnReadCommand);
            // The quick-access panel toggle calls OnHideShowQAP with null because no parameter is
            // supplied from the command.
            ShowHideQAPCommand = ReactiveUI.ReactiveCommand.Create(() => { OnHideShowQAP(null); });
            ShowHideMetadataCommand = ReactiveUI.ReactiveCommand.Create(() => OnShowHideMetadata());
            ShowHideBurnInMetadataCommand = ReactiveUI.ReactiveCommand.Create(() => OnShowHideBurnInMetadata());
            ShowHideImportExportTextCommand = ReactiveUI.ReactiveCommand.Create(() => OnShowHideImportExportText());
            ShowHideDetailsCommand = ReactiveUI.ReactiveCommand.Create(() => OnShowHideDetails());
            ShowHideRenameCommand = ReactiveUI.ReactiveCommand.Create(() => OnShowHideRename());
            ShowHideProcessCommand = ReactiveUI.ReactiveCommand.Create(() => OnShowHideProcess());
            ShowHideMarkerCommand = ReactiveUI.ReactiveCommand.Create(() => OnShowHideMarkerCommand());
            ShowHideCreateLogCommand = ReactiveUI.ReactiveCommand.Create(() => OnShowHideCreateLog());
            ShowHideUploadCommand = ReactiveUI.ReactiveCommand.Create(() => OnShowHideUpload());
            ShowHideActivationPanelCommand = ReactiveUI.ReactiveCommand.Create(() => OnShowHideActivationPanel());
            ShowHideLicensePanelCommand = ReactiveUI.ReactiveCommand.Create(() => OnShowHideLicensePanel());
            ViewLicenseButtonCommand = ReactiveUI.ReactiveCommand.Create(() => OnViewLicense());
            GoToMLPButtonCommand = ReactiveUI.ReactiveCommand.Create(() => OnGotoMLP());
            GoToUnlockButtonCommand = ReactiveUI.ReactiveCommand.Create(() => OnGotoUnlock());
            ShowOptionsPageCommand = ReactiveUI.ReactiveCommand.Create(() => OnShowOptionsPage());
            ShowTaglistPageCommand = ReactiveUI.ReactiveCommand.Create(() => OnShowTaglistPage());

            // The waveform option toggles are created here and then bound to the Options menu
            // further down.
            WaveformAutoGainCommand = ReactiveUI.ReactiveCommand.Create(() => OnWaveformAutoGain());
            WaveformCacheLocallyCommand = ReactiveUI.ReactiveCommand.Create(() => OnWaveformCacheLocally());
            WaveformDisableZoomCommand = ReactiveUI.ReactiveCommand.Create(() => OnWaveformDisableZoom());
            WaveformHideMarkersCommand = ReactiveUI.ReactiveCommand.Create(() => OnWaveformHideMarkers());
            WaveformUseCachingCommand = ReactiveUI.ReactiveCommand.Create(() => OnWaveformUseCaching());
            WaveformSkipSilenceCommand = ReactiveUI.ReactiveCommand.Create(() => OnWaveformSkipSilence());
            UnZoomWaveformFullCommand = ReactiveUI.ReactiveCommand.Create(() => OnUnZoomWaveformFull());
            UnZoomWaveOneLevelCommand = ReactiveUI.ReactiveCommand.Create(() => OnUnZoomWaveOneLevel());
            // The extract command receives a string parameter and calls ExtractWaveform with it.
            ExtractWaveformCommand = ReactiveUI.ReactiveCommand.Create<string>(ExtractWaveform);
            RemoveExtractedWaveformCommand = ReactiveUI.ReactiveCommand.Create(() => OnRemoveExtractedWaveform());

            // Transport commands for playback, skipping, direction and region deletion.
            RestorePlaybackCommand = ReactiveUI.ReactiveCommand.Create(() => RestorePlayback());
            RetriggerPlaybackCommand = ReactiveUI.ReactiveCommand.Create(() => RetriggerPlayback());
            DelSelectedRegionCommand = ReactiveUI.ReactiveCommand.Create(() => DelSelectedRegion());
            SkipReverseCommand = ReactiveUI.ReactiveCommand.Create(() => SkipReverse());
            SkipForwardCommand = ReactiveUI.ReactiveCommand.Create(() => SkipForward());
            PlayDirectionCommand = ReactiveUI.ReactiveCommand.Create(() => PlayDirection());

            LoopRegionCommand = ReactiveUI.ReactiveCommand.Create(() => LoopPlayRegion());

            PlayPauseCommand = ReactiveUI.ReactiveCommand.Create(() => OnPlayPause());
            RedrawWaveformCommand = ReactiveUI.ReactiveCommand.Create(() => OnRedrawWaveform());
            TrimDestructivelyCommand = ReactiveUI.ReactiveCommand.Create(() => OnTrimDestructively());
            // Two separate save commands call OnSaveWaveform1 and OnSaveWaveform2.
            SaveWaveform1Command = ReactiveUI.ReactiveCommand.Create(() => OnSaveWaveform1());
            SaveWaveform2Command = ReactiveUI.ReactiveCommand.Create(() => OnSaveWaveform2());
            UnDelRegionOneLevelCommand = ReactiveUI.ReactiveCommand.Create(() => OnUndelRegionOneLevel());
            Sum2MonoCommand = ReactiveUI.ReactiveCommand.Create(() => OnSum2Mono());

            FocusSearchBlockCommand = ReactiveUI.ReactiveCommand.Create(() => OnFocusSearchBox());
            SelectAllRecordsCommand = ReactiveUI.ReactiveCommand.Create(() => OnSelectAllRecords());

            // New database takes a bool parameter, while open and manage take none.
            NewDBCommand = ReactiveUI.ReactiveCommand.Create<bool>(OnNewDB);
            OpenDBCommand = ReactiveUI.ReactiveCommand.Create(() => OnOpenDB());
            GotoManageDBCommand = ReactiveUI.ReactiveCommand.Create(() => OnGotoManageDBOption());

            AddMarkerCommand = ReactiveUI.ReactiveCommand.Create(() => OnAddMarkers());

            AddLoopPointCommand = ReactiveUI.ReactiveCommand.Create(() => OnAddLoopPoint());

            NewResultsListCommand = ReactiveUI.ReactiveCommand.Create(() => OnNewResultsList());

            CloseSelectedTabCommand = ReactiveUI.ReactiveCommand.Create(() => OnCloseSelectedTab());

            HideWindowCommand = ReactiveUI.ReactiveCommand.Create(() => OnHideWindow());

            // Playback is paused before the user-info panel becomes visible.
            ShowUserInfoPanelCommand = ReactiveUI.ReactiveCommand.Create(() => { SoundPlayer.Instance.Pause(); IsVisibleUserInfoPanel = true; });

            CopyFileCommand = ReactiveUI.ReactiveCommand.Create(() =>
            {
                // The node-tree copy (CopyFileForNodeTree, left out: its transfer pipeline is not
                // here) is replaced by CopyFile on every tab.
                if (TabState == TabStateEnum.Collection || TabState == TabStateEnum.TAB_PLAYER || TabState == TabStateEnum.TAB_NODETREE)
                {
                    CopyFile();
                }
                else
                {
                    CopyFile();
                }
            });
            // Calls CopyFile with two nulls and true. This variant is the one the taglist copy
            // menu item uses, while CopyFileCommand calls CopyFile with no arguments.
            CopyTagFileCommand = ReactiveUI.ReactiveCommand.Create(() => { CopyFile(null, null, true); });

            // The string parameter selects the editor. The menu items below pass "1" and "2".
            OpenInWaveEditorCommand = ReactiveUI.ReactiveCommand.Create<string>((editorNumber) => OpenInWaveEditorAsync(editorNumber));
            MainMenuService.Instance.Action_Open_In_Wave_Editor2.Command = ReactiveCommand.Create(() => OpenInWaveEditorAsync("2"));
            // The ?. operator skips Execute when the command bar's OpenContainingFolderCommand is
            // null.
            OpenContainingFolderCommand = ReactiveUI.ReactiveCommand.Create(() => CommandBarViewModel.Instance.OpenContainingFolderCommand?.Execute(null));
            AddTaglistCommand = ReactiveUI.ReactiveCommand.Create(() =>
            {
                // Playback is paused first. The Collection tab and the tree (a clicked file row or
                // the focused tree) add tags through AddTagForCollection, and all other tabs use AddTag.
                Instance.soundPlayer.Pause();
                if (TabState == TabStateEnum.Collection || TabState == TabStateEnum.TAB_PLAYER || TabState == TabStateEnum.TAB_NODETREE)
                {
                    TaglistViewModel.Instance.AddTagForCollection();
                }
                else
                {
                    TaglistViewModel.Instance.AddTag();
                }
            });
            // Quit goes through WindowClose instead of closing the window directly.
            QuitCommand = ReactiveUI.ReactiveCommand.Create(() =>
            {
                WindowClose();
            });

            EnableThesaurusCommand = ReactiveUI.ReactiveCommand.Create(() =>
            {
                // If no search bar view model exists, the toggle does nothing. Otherwise it flips
                // the thesaurus flag.
                if (SearchBarViewModel.Instance != null)
                {
                    SearchBarViewModel.Instance.IsThesaurus = !SearchBarViewModel.Instance.IsThesaurus;
                }
            });

            EnableDeepSearchCommand = ReactiveUI.ReactiveCommand.Create(() =>
            {
                // Same pattern as the thesaurus toggle, applied to deep character search.
                if (SearchBarViewModel.Instance != null)
                {
                    SearchBarViewModel.Instance.IsDeepCharacterSearch = !SearchBarViewModel.Instance.IsDeepCharacterSearch;
                }
            });
            SecretDisableDrawingCommand = ReactiveUI.ReactiveCommand.Create(() =>
            {
                // The drawing flag is flipped before it is tested. Turning drawing off clears the
                // waveform, and turning it back on redraws it through UpdateWaveform(true).
                IsDrawingDisabled = !IsDrawingDisabled;
                if (IsDrawingDisabled)
                {
                    WaveformTimelineViewModel.Instance.ClearWaveForm();
                }
                else
                {
                    WaveformTimelineViewModel.Instance.UpdateWaveform(true);
                }
            });
            // The offline-record scan only runs when CanRunDBOperation allows an EditDatabase
            // operation. Otherwise the command does nothing.
            RemoveOfflineRecordsCommand = ReactiveUI.ReactiveCommand.Create(() => { if (CanRunDBOperation(elvezo.Model.Enums.OperationType.EditDatabase)) ScanForOfflineMedia(); });
            DeleteRecordCommand = ReactiveUI.ReactiveCommand.Create(() => OnActionDeleteRecord());
            DeleteFileCommand = ReactiveUI.ReactiveCommand.Create(() => OnActionDeleteFile());
            DeleteFileSilentlyCommand = ReactiveUI.ReactiveCommand.Create(() => OnActionDeleteFileSilently());
            ShowFolderContentsCommand = ReactiveUI.ReactiveCommand.Create(() => OnShowFolderContents());
            ForceShowAllRecordsCommand = ReactiveUI.ReactiveCommand.Create(() => OnForceShowAllRecords());
            // Buy-now receives the pointer event that triggered it.
            BuyNowCommand = ReactiveUI.ReactiveCommand.Create<PointerPressedEventArgs>(OnBuyNow);

            // Spot and transfer take a bool parameter supplied by the caller.
            SpotToTrackCommand = ReactiveUI.ReactiveCommand.Create<bool>(SpotToTrack);
            XferToPoolCommand = ReactiveUI.ReactiveCommand.Create<bool>(XferToPool);

            // Pitch commands receive a string parameter.
            SetPitchCommand = ReactiveUI.ReactiveCommand.Create<string>(OnSetPitch);
            PitchDirectionCommand = ReactiveUI.ReactiveCommand.Create<string>(OnPitchDirection);

            // Both spot-mode commands flip a flag on the command bar view model and keep no state
            // of their own.
            SpotFileInLineCommand = ReactiveUI.ReactiveCommand.Create(() => { CommandBarViewModel.Instance.IsSpotMultipleFilesInLine = !CommandBarViewModel.Instance.IsSpotMultipleFilesInLine; });
            SpotFileWithHandlesCommand = ReactiveUI.ReactiveCommand.Create(() => { CommandBarViewModel.Instance.IsSpotWithHandles = !CommandBarViewModel.Instance.IsSpotWithHandles; });

            // Checkbox command bar and main menu have conflict of command binding.
            MainMenuService.Instance.Action_Spot_To_Track_In_Target_App.Command = SpotToTrackCommand;
            // The menu item shares the same command object as the command bar, so both run
            // identical code.
            MainMenuService.Instance.Action_Xfer_To_Pool_Bin_In_Target_App.Command = XferToPoolCommand;
            MainMenuService.Instance.Action_Clear_Search_Value_And_Keep_Blocks.Command = ClearSearchValueAndKeepBlocksCommand;
            MainMenuService.Instance.Action_Clear_All_Search_Blocks.Command = ClearSearchValueAndBlocksCommand;
            MainMenuService.Instance.Action_Bookmark_Search_With_Blocks.Command = AddFavoriteSearchBlockCommand;



            // Taglist variants of spot and transfer, with no parameter.
            SpotToTrackFromTagCommand = ReactiveUI.ReactiveCommand.Create(SpotToTrackFromTag);
            XferToPoolFromTagCommand = ReactiveUI.ReactiveCommand.Create(XferToPoolFromTag);

            // The sync command calls OnSyncDB.
            SyncCommand = ReactiveUI.ReactiveCommand.Create(() => OnSyncDB());
            CollectInfoCommand = ReactiveUI.ReactiveCommand.Create(async () => { });
            DownloadPSEFileCommand = ReactiveUI.ReactiveCommand.Create<string>(arg => { });

            // Checkbox command bar and main menu have conflict of command binding.
            MainMenuService.Instance.Action_Spot_Taglist.Command = SpotToTrackFromTagCommand;
            MainMenuService.Instance.Action_Xfer_Taglist_To_Pool_Bin.Command = XferToPoolFromTagCommand;
            // The copy menu item uses the general copy command, and the taglist copy item uses the
            // variant that passes true.
            MainMenuService.Instance.Action_Copy_To_Transfer_Path.Command = CopyFileCommand;
            MainMenuService.Instance.Action_Copy_Taglist_To_Transfer_Path.Command = CopyTagFileCommand;
            MainMenuService.Instance.Action_Delete_Record.Command = DeleteRecordCommand;
            MainMenuService.Instance.Action_Delete_File.Command = DeleteFileCommand;

            // These menu items reuse commands created earlier in the constructor instead of
            // creating their own.
            MainMenuService.Instance.Action_OpenContainer_Folder.Command = OpenContainingFolderCommand;
            MainMenuService.Instance.Action_Add_To_Taglist.Command = AddTaglistCommand;
            MainMenuService.Instance.Action_Quit.Command = QuitCommand;
            MainMenuService.Instance.Action_Hide.Command = HideWindowCommand;

            MainMenuService.Instance.Action_Waveform_Sum_To_Mono.Command = Sum2MonoCommand;
            MainMenuService.Instance.Action_Waveform_Add_Marker_Region.Command = AddMarkerCommand;
            // Overwrite passes 1 and Save As passes 2 to WaveformViewModel.OnSaveButtonsClick.
            MainMenuService.Instance.Action_Waveform_Overwrite_Edited_File.Command = ReactiveCommand.Create(() => WaveformViewModel.Instance.OnSaveButtonsClick(1));
            MainMenuService.Instance.Action_Waveform_Save_File_As.Command = ReactiveCommand.Create(() => WaveformViewModel.Instance.OnSaveButtonsClick(2));

            ReverseCommand = ReactiveUI.ReactiveCommand.Create(() => OnReverseFile());
            // DeleteCommand is created and then bound as the waveform's delete-selected-region
            // menu action.
            DeleteCommand = ReactiveUI.ReactiveCommand.Create(() => OnDeleteCommand());
            MainMenuService.Instance.Action_Waveform_Delete_Selected_Region.Command = DeleteCommand;
            // Each editor menu item gets its own command that passes its fixed editor number as a
            // string.
            MainMenuService.Instance.Action_Open_In_Wave_Editor.Command = ReactiveCommand.Create(() => OpenInWaveEditorAsync("1"));
            MainMenuService.Instance.Action_Open_In_Wave_Editor2.Command = ReactiveCommand.Create(() => OpenInWaveEditorAsync("2"));

            // The random-play command is created and bound to its menu item in one step.
            PlayRandomSoundCommand = ReactiveUI.ReactiveCommand.Create(() => OnRandomPlay());
            MainMenuService.Instance.Action_Play_Random_Sound.Command = PlayRandomSoundCommand;
            MainMenuService.Instance.Action_Show_Folder_Contents.Command = ShowFolderContentsCommand;
            MainMenuService.Instance.Action_Force_Show_All_Records.Command = ForceShowAllRecordsCommand;

            // Each of the four reset-layout items calls its own ResetLayout method.
            MainMenuService.Instance.ViewPanel_ResetLayout_Layout1.Command = ReactiveCommand.Create(() => ResetLayout1());
            MainMenuService.Instance.ViewPanel_ResetLayout_Layout2.Command = ReactiveCommand.Create(() => ResetLayout2());
            MainMenuService.Instance.ViewPanel_ResetLayout_Layout3.Command = ReactiveCommand.Create(() => ResetLayout3());
            MainMenuService.Instance.ViewPanel_ResetLayout_Layout4.Command = ReactiveCommand.Create(() => ResetLayout4());
            // The initial label follows the stored edit-layout flag, so the menu text matches the
            // mode restored from options.
            if (elvezoOptions.Instance.MainOption.IsEditPanelLayout)
            {
                MainMenuService.Instance.ViewPanel_Edit_Panle_Layout.Label = "Disable Layout Editing";
            }
            else
            {
                MainMenuService.Instance.ViewPanel_Edit_Panle_Layout.Label = "Enable Layout Editing";
            }
            MainMenuService.Instance.ViewPanel_Edit_Panle_Layout.Command = ReactiveCommand.Create(() =>
            {
                // The stored flag decides the branch. Both branches update the option, the menu
                // label and the cancel-button visibility together so they stay consistent.
                if (elvezoOptions.Instance.MainOption.IsEditPanelLayout)
                {
                    // Currently in edit mode -> exit edit mode ONLY, don't save
                    elvezoOptions.Instance.MainOption.IsEditPanelLayout = false;
                    MainMenuService.Instance.ViewPanel_Edit_Panle_Layout.Label = "Enable Layout Editing";
                    IsVisibleCancelEditPanelLayout = false;
                }
                else
                {
                    // Enter edit mode
                    elvezoOptions.Instance.MainOption.IsEditPanelLayout = true;
                    IsVisibleCancelEditPanelLayout = true;
                    MainMenuService.Instance.ViewPanel_Edit_Panle_Layout.Label = "Disable Edit Panel Layout";
                    Utils.ShowInfoMessage(LogEventType.Information,
                        "Edit Panel Layout Enabled",
                        $"You can now drag and drop panels to customize your layout. " +
                        $"Click 'Exit Layout Editing' to exit edit mode without saving changes.");
                }
                
                // Runs after either branch with the flag's new value, so the dock is rebuilt on
                // every click.
                InitializeDock(elvezoOptions.Instance.MainOption.IsEditPanelLayout);
            });

            // Leaves edit mode only if it is on. InitializeDock still runs when it is already off,
            // rebuilding the dock in normal mode.
            CancelEditPanelLayoutCommand = ReactiveUI.ReactiveCommand.Create(() =>
            {
                // CANCEL ONLY: Exit edit mode without saving changes
                if (elvezoOptions.Instance.MainOption.IsEditPanelLayout)
                {
                    elvezoOptions.Instance.MainOption.IsEditPanelLayout = false;
                    MainMenuService.Instance.ViewPanel_Edit_Panle_Layout.Label = "Enable Layout Editing";
                    IsVisibleCancelEditPanelLayout = false;
                }
                InitializeDock(elvezoOptions.Instance.MainOption.IsEditPanelLayout);

            });
            MainMenuService.Instance.ViewPanel_Quick_Access_Panel.Command = ShowHideQAPCommand;
            MainMenuService.Instance.ViewPanel_Hide_Show_Left_Sidebar.Command = ShowHideLeftSidebarCommand;
            // The sidebar items pass false as the command parameter to their show/hide handlers.
            MainMenuService.Instance.ViewPanel_Hide_Show_Left_Sidebar.CommandParameter = false;
            MainMenuService.Instance.ViewPanel_Hide_Show_Right_Sidebar.Command = ShowHideRightSidebarCommand;
            MainMenuService.Instance.ViewPanel_Hide_Show_Right_Sidebar.CommandParameter = false;
            MainMenuService.Instance.ViewPanel_Metadata_Viewer_Panel.Command = ShowHideMetadataCommand;
            // The generator item gets its own command that calls OnShowHideGenerator, the same
            // handler as ShowHideGeneratorCommand.
            MainMenuService.Instance.ViewPanel_Generator_Panel.Command = ReactiveCommand.Create(() => OnShowHideGenerator());
            MainMenuService.Instance.ViewPanel_Upload_Panel.Command = ShowHideUploadCommand;
            MainMenuService.Instance.ViewPanel_BurnIn_Metadata_Panel.Command = ShowHideBurnInMetadataCommand;
            MainMenuService.Instance.ViewPanel_Import_Export_Text_File.Command = ShowHideImportExportTextCommand;
            MainMenuService.Instance.ViewPanel_Details_Panel.Command = ShowHideDetailsCommand;
            MainMenuService.Instance.ViewPanel_Rename_Panel.Command = ShowHideRenameCommand;
            MainMenuService.Instance.ViewPanel_Process_Panel.Command = ShowHideProcessCommand;
            MainMenuService.Instance.ViewPanel_Marker_Panel.Command = ShowHideMarkerCommand;
            // This does nothing unless the dock factory is a elvezoFactory.
            MainMenuService.Instance.ViewPanel_Meter_Panel.Command = ReactiveCommand.Create(() => { if (_factory is elvezoFactory threeDotFactory) { threeDotFactory.ShowHidePanelForDetails(DetailsPanelType.Meter);} });
            // Taglist and options pages are opened through the page commands created earlier.
            MainMenuService.Instance.ViewPanel_Taglist_Panel.Command = ShowTaglistPageCommand;
            MainMenuService.Instance.ViewPanel_Show_Options_Page.Command = ShowOptionsPageCommand;
            MainMenuService.Instance.HelpPanel_CreateLog_Panel.Command = ShowHideCreateLogCommand;
            MainMenuService.Instance.HelpPanel_Licenses.Command = ShowHideLicensePanelCommand;
            MainMenuService.Instance.HelpPanel_Activation_Panel.Command = ShowHideActivationPanelCommand;
            MainMenuService.Instance.HelpPanel_View_Online_Manual.Command = OpenOnlineUserManualCommand;
            MainMenuService.Instance.HelpPanel_GetSupport.Command = OpenOnlineGetSupportCommand;
            // The About item only sets the panel visible. CloseAboutPanelCommand and the help
            // links hide it again.
            MainMenuService.Instance.HelpPanel_About_Screen.Command = ReactiveCommand.Create(() => { IsVisibleAboutPanel = true; });
            MainMenuService.Instance.HelpPanel_Check_For_Update.Command = CheckForUpdateCommand;
            // The workspace help item branches on edition. Free and trial users get a beep and a
            // modal dialog owned by the main window naming the feature. Other users are checked
            // for an ended maintenance period before the invite link opens.
            MainMenuService.Instance.HelpPanel_Slack_Workspace.Command = ReactiveCommand.Create(() => 
            {
                if (IsFreeVersion || IsTrialVersion)
                {
                    // Playback is paused before the alert sound, so the beep is not mixed with the
                    // playing sound.
                    soundPlayer.Pause();
                    BeepPlayer.Play(Models.elvezoOptions.Instance.PersonalizeOption.InfoAlert);
                    WindowNotAllowedFeature window = new WindowNotAllowedFeature();
                    WindowNotAllowedFeatureViewModel.Instance.Feature = "'SLACK Workspace'";
                    window.ShowDialog(MainWindow.Instance);
                }
                else
                {
                    // The ?. chain yields null when the license window view model, its activated
                    // license or GetLicense returns null.
                    elvezo.License.License? activatedLicense = LicenseWindowViewModel.Instance?.ActivatedLicense?.GetLicense();
                    // A null license counts as not ended, so that case falls through to opening
                    // the invite link.
                    if (activatedLicense != null && activatedLicense.IsMaintenaceEnded())
                    {
                        // Shows a warning whose "Extend" action opens the account licenses page.
                        // The invite link is not opened in this case.
                        Utils.ShowInfoMessageWithAction(LogEventType.Warning, "\r\nMaintenance Period Ended:", "Support via the SLACK Workspace is only available to users with Active Maintenance Plans.  'Extend' your license today to be able to access our SLACK portal.", "Extend", false, 0, true, false, () => {Utils.OpenUrl("https://vendor-site.example/my-account/my-licenses/");});
                   }
                    else
                    {
                        Utils.OpenUrl("https://join.slack.com/t/vendor-beta/shared_invite/SLACK_INVITE_PLACEHOLDER");
                    }

                }
            });

            // The waveform option menu items use the commands created earlier.
            MainMenuService.Instance.Options_Waveform_Auto_Gain_Waveform.Command = WaveformAutoGainCommand;
            MainMenuService.Instance.Options_Waveform_Cache_Locally.Command = WaveformCacheLocallyCommand;
            MainMenuService.Instance.Options_Waveform_Disable_Waveform_Zoom.Command = WaveformDisableZoomCommand;
            MainMenuService.Instance.Options_Waveform_Hide_Markers.Command = WaveformHideMarkersCommand;
            MainMenuService.Instance.Options_Waveform_Use_Waveform_Caching.Command = WaveformUseCachingCommand;
            MainMenuService.Instance.Options_Waveform_Skip_Silence.Command = WaveformSkipSilenceCommand;

            MainMenuService.Instance.Options_ResultList_Dim_Played_Records.Command = ReactiveCommand.Create(() =>
            {
                // A click on the item flips its tick, and the option takes the tick. If the options view
                // model exists, the value is set through it; otherwise it goes straight into the
                // stored option.
                MainMenuService.Instance.Options_ResultList_Dim_Played_Records.IsChecked = !MainMenuService.Instance.Options_ResultList_Dim_Played_Records.IsChecked;
                bool isChecked =  MainMenuService.Instance.Options_ResultList_Dim_Played_Records.IsChecked;
                if (GeneralOptionViewModel.Instance != null)
                {
                    GeneralOptionViewModel.Instance.IsDimPlayedRecords = isChecked;
                }
                else
                {
                    elvezoOptions.Instance.GeneralOption.IsDimPlayedRecords = isChecked;
                }
                // The retain item can be used only while dimming is on. Unticking dimming greys it
                // out.
                MainMenuService.Instance.Options_ResultList_Retain_Dimmed_Records.IsEnabled = isChecked;
            });
            MainMenuService.Instance.Options_ResultList_Retain_Dimmed_Records.Command = ReactiveCommand.Create(() =>
            {
                // Same pattern as the dim item: flip the tick, then store it through the options
                // view model if that view model exists.
                MainMenuService.Instance.Options_ResultList_Retain_Dimmed_Records.IsChecked = !MainMenuService.Instance.Options_ResultList_Retain_Dimmed_Records.IsChecked;
                bool isChecked =  MainMenuService.Instance.Options_ResultList_Retain_Dimmed_Records.IsChecked;
                if (GeneralOptionViewModel.Instance != null)
                {
                    GeneralOptionViewModel.Instance.IsRetainDimmedRecords = isChecked;
                }
                else
                {
                    elvezoOptions.Instance.GeneralOption.IsRetainDimmedRecords = isChecked;
                }
                // When retention is on, every row in the results table already flagged as dimmed
                // is dimmed again through DoDimmed. When it is off, ClearDimmed runs.
                if (isChecked)
                {
                    foreach (SoundViewModel soundViewModel in ResultsViewModel.Instance.SoundTable)
                    {
                       if (soundViewModel.isDimmed)
                        {
                            DoDimmed(soundViewModel);
                        }
                    }
                }
                else
                {
                    ClearDimmed();
                }
            });

            MainMenuService.Instance.Options_ResultList_Expand_Rows_Dynamically.Command = ReactiveCommand.Create(() =>
            {
                MainMenuService.Instance.Options_ResultList_Expand_Rows_Dynamically.IsChecked = !MainMenuService.Instance.Options_ResultList_Expand_Rows_Dynamically.IsChecked;
                bool isChecked =  MainMenuService.Instance.Options_ResultList_Expand_Rows_Dynamically.IsChecked;
                if (GeneralOptionViewModel.Instance != null)
                {
                    GeneralOptionViewModel.Instance.IsExpandRowsDynamically = isChecked;
                }
                else
                {
                    elvezoOptions.Instance.GeneralOption.IsExpandRowsDynamically = isChecked;
                }
                // The results view gets 30 when the item is ticked and 1 when it is not.
                ResultsViewModel.Instance.IsExpandRowsDynamically = isChecked ? 30 : 1;
            });

            MainMenuService.Instance.Options_ResultsList_Disable_Split_File_Matching.Command = ReactiveCommand.Create(() =>
            {
                MainMenuService.Instance.Options_ResultsList_Disable_Split_File_Matching.IsChecked = !MainMenuService.Instance.Options_ResultsList_Disable_Split_File_Matching.IsChecked;
                bool isChecked =  MainMenuService.Instance.Options_ResultsList_Disable_Split_File_Matching.IsChecked;
                // Unlike the neighbouring items, this option is written straight to GeneralOption
                // without going through the options view model.
                elvezoOptions.Instance.GeneralOption.IsDisableSplitPlayback = isChecked;

                // Need to container files/folder and recreate result again
                ResultsViewModel.Instance.DoSearch(autoPlay: false);
            });

            MainMenuService.Instance.Options_ResultsList_Is_AutoComplete.Command = ReactiveCommand.Create(() =>
            {
                // The auto-complete option is also written straight into GeneralOption.
                MainMenuService.Instance.Options_ResultsList_Is_AutoComplete.IsChecked = !MainMenuService.Instance.Options_ResultsList_Is_AutoComplete.IsChecked;
                elvezoOptions.Instance.GeneralOption.IsAutoCompleteEditing = MainMenuService.Instance.Options_ResultsList_Is_AutoComplete.IsChecked;
            });

            MainMenuService.Instance.Options_ResultsList_Show_Album_Art.Command = ReactiveCommand.Create(() =>
            {
                // Album art and mini waveforms follow the dim-item pattern: the options view model
                // is used if present, otherwise the stored option.
                MainMenuService.Instance.Options_ResultsList_Show_Album_Art.IsChecked = !MainMenuService.Instance.Options_ResultsList_Show_Album_Art.IsChecked;
                bool isChecked =  MainMenuService.Instance.Options_ResultsList_Show_Album_Art.IsChecked;
                if (GeneralOptionViewModel.Instance != null)
                {
                    GeneralOptionViewModel.Instance.IsShowAlbumArt = isChecked;
                }
                else
                {
                    elvezoOptions.Instance.GeneralOption.IsShowAlbumArt = isChecked;
                }
            });

            MainMenuService.Instance.Options_ResultsList_Show_Mini_Waveforms.Command = ReactiveCommand.Create(() =>
            {
                MainMenuService.Instance.Options_ResultsList_Show_Mini_Waveforms.IsChecked = !MainMenuService.Instance.Options_ResultsList_Show_Mini_Waveforms.IsChecked;
                bool isChecked =  MainMenuService.Instance.Options_ResultsList_Show_Mini_Waveforms.IsChecked;
                if (GeneralOptionViewModel.Instance != null)
                {
                    GeneralOptionViewModel.Instance.IsShowMiniWaveforms = isChecked;
                }
                else
                {
                    elvezoOptions.Instance.GeneralOption.IsShowMiniWaveforms = isChecked;
                }
            });

            // The database menu items for new, open and manage reuse the commands created earlier.
            MainMenuService.Instance.Database_Create_New_Database.Command = NewDBCommand;
            MainMenuService.Instance.Database_Open_Database.Command = OpenDBCommand;
            MainMenuService.Instance.Database_Manage_Database.Command = GotoManageDBCommand;
            MainMenuService.Instance.Database_Remove_Offline_Media.Command = RemoveOfflineRecordsCommand;
            // Showing offline media calls FindOfflineMedia directly, with no CanRunDBOperation
            // check, unlike the removal item.
            MainMenuService.Instance.Database_Show_Offline_Media.Command = ReactiveCommand.Create(() => { FindOfflineMedia(); });
            // Duplicate removal runs only when CanRunDBOperation allows a DatabaseEdit operation.
            MainMenuService.Instance.Database_Remove_Duplicate_Records.Command = ReactiveCommand.Create(() => { if (CanRunDBOperation(elvezo.Model.Enums.OperationType.DatabaseEdit)) ScanForDuplicates(); });
            MainMenuService.Instance.Database_Create_Import_From_Database.Command = ReactiveCommand.Create(() => { OnCreateImportFromDB(); });
            MainMenuService.Instance.Database_Show_Unburnt_Records.Command = ReactiveCommand.Create(() => { OnShowUnburntRecords(); });
            // The items for the current database hand on to the Manage Databases page's commands, on its local tab at the current database.
            ManageDBOptionViewModel CurrentDB() { var m = ManageDBOptionViewModel.Instance ?? new ManageDBOptionViewModel(); m.SelectedTabIndex = 0; m.SelectedLocalDB = SelectedHotSwapDB; return m; }
            // With no current database the name is empty. An empty name, whether from that case or
            // from the input dialog, leaves the database unchanged. A non-empty name is assigned
            // before RenameDatabase is called.
            MainMenuService.Instance.Database_Rename_Current_Database.Command = ReactiveCommand.Create(async () => { var db = CurrentDB().SelectedLocalDB; string name = db == null ? "" : await Utils.ShowInputDialog("Rename Database", "", "/Assets/BHDatabaseDouble.svg", db.Name); if (name.Length > 0) { db.Name = name; ManageDBOptionViewModel.Instance.RenameDatabase(db); } });
            // Delete, upload, clear and rebuild all run the page's own commands. Clear and rebuild
            // pass a ManageDbCommand value to pick the action.
            MainMenuService.Instance.Database_Delete_Current_Database.Command = ReactiveCommand.Create(() => CurrentDB().DeleteDBCommand.Execute(null));
            MainMenuService.Instance.Database_Upload_Database_To_Server.Command = ReactiveCommand.Create(() => CurrentDB().ShareCommand.Execute(null));
            MainMenuService.Instance.Database_Clear_All_Records_In_Current_Database.Command = ReactiveCommand.Create(() => CurrentDB().ManagedCommandButtonCommand.Execute(ManageDbCommand.ClearRecords));
            MainMenuService.Instance.Database_Indexing_Rebuild_Indexes.Command = ReactiveCommand.Create(() => CurrentDB().ManagedCommandButtonCommand.Execute(ManageDbCommand.RebuildIndexes));

            // The import command is created and bound before the menu is built.
            ImportFilesCommand = ReactiveUI.ReactiveCommand.Create(() => ImportFiles());
            MainMenuService.Instance.Database_Import_Files.Command = ImportFilesCommand;
            // The menu is built only after the item commands above are assigned, and MenuItems
            // exposes its items for binding.
            MenuViewModel = MainMenuService.Instance.GetMainMenu();
            MenuItems = MenuViewModel.Items;

            // Reloads the dock factory. The meter-panel command reads _factory only when clicked,
            // so it sees whatever factory is current then.
            ReloadFactory();

            ResetLayoutsCommand = ReactiveUI.ReactiveCommand.Create<string>(OnResetLayout);
            CloseAboutPanelCommand = ReactiveUI.ReactiveCommand.Create(() => { IsVisibleAboutPanel = false; });

            // The database list, the hot-swap selection and the license labels are loaded in this
            // order after all commands exist.
            InitDBList();
            UpdateHotSwapDB();
            UpdateLicenseInfo();

            // The file watcher is created last, once the database list has been loaded.
            CreateDBFileWatcher();
        }

    }
}
