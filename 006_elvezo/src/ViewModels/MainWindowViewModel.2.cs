/*
 * Chooses and opens the active database from the hot-swap list, and keeps the waveform edit flags,
 * edition preview and progress-dialog bindings in step. Assigning SelectedHotSwapDB either
 * upgrades an old-format file and re-enters the setter with the result, or backs up the database
 * recorded in LastDBItem, records the new one there and opens it. The field _isOpenDB lets a
 * selection be restored without reopening anything. CheckLiveDSServer then runs a one-shot
 * 60-second timer that re-arms itself only from its own check result. IsReversed, IsReversedRegion
 * and bIsEdited feed IsEditedWF, which decides whether the extract save buttons show.
 */
using FluentAvalonia.UI.Controls;
using System;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using elvezo.Database;
using elvezo.Helper;
using elvezo.Models.Options;
using elvezo.Model.Enum;
using elvezo.Models;
using elvezo.Services;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Tools;
using elvezo.Views;
using Dock.Avalonia;
using Dock.Avalonia.Controls;
using Dock.Model.Controls;
using Dock.Model.Core;
using ReactiveUI;
using System.IO.Compression;

namespace elvezo.ViewModels
{
    public partial class MainWindowViewModel : ReactiveObject
    {
        #region untouched code
        /// <summary>
        /// Checks run in a fixed order and the first match decides. Local databases pass, and so
        /// does the remote database that is currently selected (matched by FullPath). Permissions
        /// or the Teams add-on being off grants access. An unauthenticated user is refused.
        /// Otherwise the shared-database list is searched by name. Example: remote "Alpha" with a
        /// Teams entry "alpha" whose HasAccess is true gives true.
        /// </summary>
        private bool HasAccessToDatabase(HotSwapDBViewModel db)
        {
            // Local databases always accessible
            if (!db.IsRemoteDB) return true;

            // Keep teams admin access to their own shared database
            if (_SelectedHotSwapDB != null && db.FullPath == _SelectedHotSwapDB.FullPath)
                return true;

            // No Teams — full access
            var session = Model.Services.UserSessionManager.Instance;
            if (!session.PermissionsEnabled) return true;
            if (!session.TeamsAddonEnabled) return true;
            // Authentication is only tested after both add-on checks, so an unauthenticated user
            // still gets access while either flag is off.
            if (!session.IsAuthenticated) return false;

            // Teams — check per-user access
            var sharedDBs = Options.TeamsOptionViewModel.Instance?.SharedDatabases;
            // A missing or empty shared list denies every remote database other than the selected
            // one.
            if (sharedDBs == null || sharedDBs.Count == 0) return false;
            // Matching is by display name, case-insensitive, and the first entry wins on
            // duplicates. Unlike the lookup in CheckLiveDSServer, no "(S)"-prefixed name is tried
            // here.
            var dbEntry = sharedDBs.FirstOrDefault(d => d.DatabaseName.Equals(db.Name, StringComparison.OrdinalIgnoreCase));
            return dbEntry != null && dbEntry.HasAccess;
        }

        /// <summary>
        /// A null assignment is ignored, so the selection can never be cleared through this
        /// property. Old-format files take the upgrade branch and return early. All other values go
        /// through backup, open and a liveness check.
        /// </summary>
        public HotSwapDBViewModel SelectedHotSwapDB
        {
            get => _SelectedHotSwapDB;
            set
            {
                if (value == null)
                    return;

                // Hide previous
                if (_SelectedHotSwapDB != null && _SelectedHotSwapDB != value)
                {
                    // Only the outgoing entry's IsOpened flag is changed here; the incoming
                    // entry's flag is not set by this setter.
                    _SelectedHotSwapDB.IsOpened = false;
                }

                if (DBUtils.IsOldDB(value.FullPath))
                {
                    // The outgoing selection is kept so that a failed or declined upgrade can
                    // switch back to it.
                    _prevHotSwapDB = _SelectedHotSwapDB;
                    // The old-format entry becomes the selection and raises change notification,
                    // but no backup or OpenDB runs for it.
                    this.RaiseAndSetIfChanged(ref _SelectedHotSwapDB, value);
                    ProcessOlderDB(value.FullPath, (dbNewPath, isUpgraded) =>
                    {
                        if (isUpgraded)
                        {
                            try
                            {
                                // Delete failures are swallowed, so the old file may stay on disk
                                // beside the upgraded copy.
                                File.Delete(value.FullPath);
                            }
                            catch { }
                            // An existing entry is reused only on an exact, case-sensitive path
                            // match.
                            HotSwapDBViewModel? new_item = HotSwapDBList.Where(x => x.FullPath == dbNewPath).FirstOrDefault();
                            if (new_item == null)
                            {
                                string filename = Path.GetFileNameWithoutExtension(dbNewPath);
                                // The display name is the file name without extension, cut to 12
                                // characters. For example, "SoundLibraryMain" becomes
                                // "SoundLibrary". The connection string is the bare path.
                                new_item = new HotSwapDBViewModel()
                                {
                                    Name = filename.Substring(0, filename.Length > 12 ? 12 : filename.Length),
                                    FullPath = dbNewPath,
                                    ConnectionString = dbNewPath,
                                };
                                AllDBNameList.Add(new_item);
                            }

                            // Re-enters this setter with the upgraded entry. If DBUtils.IsOldDB
                            // reports it as current, it goes through the normal backup and open
                            // path.
                            SelectedHotSwapDB = new_item;
                        }

                        IsUpgraded = isUpgraded;
                        if (!isUpgraded)
                        {
                            // With _isOpenDB false, restoring the previous selection skips backup,
                            // OpenDB and saving options. If _prevHotSwapDB is null, the null check
                            // returns early and the old-format entry stays selected.
                            _isOpenDB = false;
                            SelectedHotSwapDB = _prevHotSwapDB;
                            _isOpenDB = true;
                        }
                    });
                    return;
                }

                this.RaiseAndSetIfChanged(ref _SelectedHotSwapDB, value);
                // The node tree snapshot option is saved on every non-old selection, including
                // during initialization.
                elvezoOptions.Instance.SaveNodeTreeSnapshotOption();

                // Backup, open and saving options are skipped during initialization and while a
                // selection is being restored.
                if (!IsInitializing && _isOpenDB)
                {
                    // LastDBItem still names the outgoing database at this point, so that database
                    // is what gets backed up. Swapping this line with the next one would back up
                    // the incoming database instead.
                    BackupDatabase(elvezoOptions.Instance.MainOption.LastDBItem.FullPath, false);
                    elvezoOptions.Instance.MainOption.LastDBItem = value.GetModel();
                    OpenDB(true);
                    elvezoOptions.Instance.SaveMainOption();

                }
                // Cached autocomplete values are dropped on every non-old selection, even when
                // OpenDB did not run.
                ClearAutoCompleteList();

                if (value != null)
                {
                    // Restarts the liveness polling for the new selection and stops the timer left
                    // over from the previous one.
                    CheckLiveDSServer(value);
                }
            }
        }

        public void ClearAutoCompleteList()
        {
            AutoCompleteFieldValuesPair.Clear();
        }
        /// <summary>
        /// Any running timer is stopped first, so at most one backup timer exists. No timer is left
        /// running when weekly backups are off or the selection is not a shared database.
        /// </summary>
        private void StartBackupTimer()
        {
            StopBackupTimer();

            if (!elvezoOptions.Instance.ManageDatabaseOption.IsWeeklyDatabaseBackups)
                return;

            // Only check DB stamp for shared databases (localDB == "" means shared)
            if (SelectedHotSwapDB == null || !SelectedHotSwapDB.IsShareDB)
                return;

            // Initial check
            Task.Run(() =>
            {
                try
                {
                    // LastDBItem is read when the task runs, not when the timer was started.
                    BackupDatabase(elvezoOptions.Instance.MainOption.LastDBItem.FullPath, false);
                }
                catch (Exception e)
                {
                    Utils.DeepLogWrite($"Backup timer initial check failed: {e.Message}");
                }
            });

            // Weekly timer: check every 24 hours, backup if >= 7 days since last stamp
            _backupTimer = new System.Timers.Timer();
            _backupTimer.AutoReset = true;
            // 24 × 60 × 60 × 1000 = 86,400,000 ms.
            _backupTimer.Interval = 24.0 * 60.0 * 60.0 * 1000.0; // 24 hours in ms
            // Elapsed fires on a thread-pool thread. Exceptions are logged here rather than
            // escaping the handler, and the timer keeps repeating after a failure.
            _backupTimer.Elapsed += (s, e) =>
            {
                try
                {
                    BackupDatabase(elvezoOptions.Instance.MainOption.LastDBItem.FullPath, false);
                }
                catch (Exception ex)
                {
                    Utils.DeepLogWrite($"Backup timer failed: {ex.Message}");
                }
            };
            _backupTimer.Start();
        }
        /// <summary>
        /// Safe to call repeatedly. Nulling the field lets StartBackupTimer and later calls see
        /// that no timer exists.
        /// </summary>
        private void StopBackupTimer()
        {
            if (_backupTimer != null)
            {
                _backupTimer.Stop();
                _backupTimer.Dispose();
                _backupTimer = null;
            }
        }
        private void StopPingTimerForDSServer()
        {
            if (_PingTimerForDSServer != null)
            {
                _PingTimerForDSServer.Stop();
                _PingTimerForDSServer.Dispose();
                _PingTimerForDSServer = null;
            }
        }
        /// <summary>
        /// Only remote databases are polled. For local ones the old timer is stopped and no new one
        /// starts, so IsLiveDSServer keeps whatever value it last had. All exceptions are
        /// swallowed.
        /// </summary>
        public void CheckLiveDSServer(HotSwapDBViewModel value)
        {
            try
            {
                StopPingTimerForDSServer();
                if (value.IsRemoteDB)
                {
                    // Teams: take the host of the shared database from LLS
                    if (Model.Services.UserSessionManager.Instance.TeamsAddonEnabled)
                    {
                        var sharedDBs = Options.TeamsOptionViewModel.Instance?.SharedDatabases;
                        if (sharedDBs != null)
                        {
                            var dbName = value.Name;
                            var sharedDB = sharedDBs
                                .FirstOrDefault(d => d.DatabaseName == dbName || d.DatabaseName == "(S)" + dbName);
                            if (sharedDB != null && !string.IsNullOrEmpty(sharedDB.HostIP) && sharedDB.Port > 0)
                            {
                                // Update connection string with LLS IP
                                var connectionUri = "file:" + value.FullPath;
                                connectionUri += "?node=secondary&connect=tcp://" + sharedDB.HostIP + ":" + sharedDB.Port;
                                // The string is rewritten and logged only when it differs from the
                                // current one.
                                if (value.ConnectionString != connectionUri)
                                {
                                    Utils.DeepLogWrite(
                                        $"CheckLiveDSServer: Updating connection string IP from LLS for '{dbName}': {sharedDB.HostIP}:{sharedDB.Port}");
                                    value.ConnectionString = connectionUri;
                                }
                            }
                        }
                    }

                    var (ip, port) = Options.ManageDBOptionViewModel.Instance.GetIPPortFromConnectionString(value.ConnectionString);
                    // With no host in the connection string, no immediate check runs, but the
                    // timer below is still started.
                    if (ip.Length > 0)
                    {
                        Options.ManageDBOptionViewModel.Instance.CheckDSServer(ip + ":" + port, result => IsLiveDSServer = result, false);
                    }

                    // AutoReset is false, so each tick fires once. The timer is re-armed only from
                    // the check result, which means checks never overlap and the next one starts
                    // 60 s after the previous result.
                    _PingTimerForDSServer = new System.Timers.Timer();
                    _PingTimerForDSServer.AutoReset = false;
                    _PingTimerForDSServer.Interval = 60.0 * 1000;
                    _PingTimerForDSServer.Elapsed += (ss, ee) =>
                    {
                        try
                        {
                            // The connection string is parsed again on each tick, so a rewrite by
                            // a later call is picked up.
                            var (ip, port) = Options.ManageDBOptionViewModel.Instance.GetIPPortFromConnectionString(value.ConnectionString);
                            if (ip.Length > 0)
                            {
                                Options.ManageDBOptionViewModel.Instance.CheckDSServer(ip + ":" + port,
                                    result =>
                                    {
                                        IsLiveDSServer = result;
                                        var pingTimer = _PingTimerForDSServer;
                                        // ReferenceEquals stops a late result from a replaced or
                                        // stopped timer from restarting the current one. If the
                                        // host is empty or the check throws, nothing re-arms and
                                        // polling stops.
                                        if (value.IsRemoteDB && pingTimer != null && ReferenceEquals(pingTimer, ss))
                                            pingTimer.Start();
                                    }, false);

                            }
                        }
                        catch { }
                    };
                    _PingTimerForDSServer.Start();
                }
            }
            catch { }
        }
        /// <summary>
        /// Restores the saved selection at startup by writing the backing field directly. This
        /// means no backup, OpenDB or option save happens, apart from the DSS fallback branch.
        /// </summary>
        public void UpdateHotSwapDB()
        {
            this.RaisePropertyChanged("HotSwapDBList");
            try
            {
                MainOption mainOptions = elvezoOptions.Instance.MainOption;
                var lastDBName = mainOptions.LastDBItem.FullPath;
                var license = LicenseWindowViewModel.Instance.ActivatedLicense;
                // Without a DSS license, a saved path containing both "Remote" and "(S)" falls
                // back to elvezo.db, opened through the full setter. With no activated license,
                // no fallback happens.
                if (license != null && !license.GetLicense().HasDss &&
                 lastDBName.Contains("Remote") && lastDBName.Contains("(S)"))
                {
                    //use db.elvezo.db in the software folder
                    var localDB = HotSwapDBList.Where(x => Path.GetFileName(x.FullPath) == "elvezo.db").FirstOrDefault();
                    if (localDB != null)
                    {
                        SelectedHotSwapDB = localDB;
                        return;
                    }
                }
                // Exact path match. If nothing matches, the selection becomes null and IsOpened,
                // the liveness check and the session's shared flag are left untouched.
                _SelectedHotSwapDB = HotSwapDBList.Where(x => x.FullPath == lastDBName).FirstOrDefault();
                if (_SelectedHotSwapDB != null)
                {
                    _SelectedHotSwapDB.IsOpened = true;
                    this.RaisePropertyChanged("SelectedHotSwapDB");
                    CheckLiveDSServer(_SelectedHotSwapDB);

                    // A database counts as shared for the session when it is either remote or a
                    // shared database.
                    Model.Services.UserSessionManager.Instance.IsCurrentDatabaseShared =
                        _SelectedHotSwapDB?.IsRemoteDB == true ||
                        _SelectedHotSwapDB?.IsShareDB == true;
                }
            }
            catch { }
        }
        /// <summary>
        /// Paths are compared in lower case. Unchecking the selected database moves the selection
        /// to the first list entry through the full setter, which backs up and opens it.
        /// </summary>
        public void ShowHideHotSwapDB(HotSwapDBViewModel item)
        {
            var hotSwapDB = HotSwapDBList.Where(x => x.FullPath.ToLower() == item.FullPath.ToLower()).FirstOrDefault();
            if (hotSwapDB != null)
            {
                hotSwapDB.IsChecked = item.IsChecked;
                if (!item.IsChecked && SelectedHotSwapDB == hotSwapDB)
                {
                    SelectedHotSwapDB = HotSwapDBList[0];
                }
            }
        }
        /// <summary>
        /// Returns the first selected sound or null. In the Record tab, every read also refreshes
        /// that sound's real path from the reversal and extraction state, so the getter has side
        /// effects.
        /// </summary>
        public SoundViewModel SelectedSound
        {
            get
            {
                if (SelectedSounds.Count > 0)
                {
                    //When the selection is in WAVs or WMA tab, update realpath
                    if (TabState == TabStateEnum.Record)
                        SelectedSounds[0].UpdateRealPath(
                            IsReversed, strTempReversedFile, strUserID, WaveformViewModel.Instance.IsExtracted, bExtractedHttp);

                    return SelectedSounds[0];
                }

                return null;
            }
        }
        /// <summary>
        /// Also writes TagModel.isSummed2Mono. No change notification is raised.
        /// </summary>
        public bool IsSummed2Mono
        {
            get => _IsSummed2Mono;
            set
            {
                _IsSummed2Mono = value;
                TagModel.isSummed2Mono = value;
            }
        }
        /// <summary>
        /// The new value is stored first, and an unchanged value stops here. It is passed to
        /// TagModel.solo in the Record tab or to the taglist in the Tracks tab; other tabs only
        /// store it. No change notification is raised.
        /// </summary>
        public int iSoloed
        {
            get => _iSoloed;
            set
            {
                var old = _iSoloed; _iSoloed = value;
                if (old == value) return;
                if (TabState == TabStateEnum.Record)
                {
                    TagModel.solo = value;
                }
                else if (TabState == TabStateEnum.Tracks)
                {
                    TaglistViewModel.Instance.UpdateTagListSoloState(value);
                }
            }
        }
        public int iPreExtractChanCount
        {
            get => _iPreExtractChanCount;
            set => _iPreExtractChanCount = value;
        }
        /// <summary>
        /// Read from options on every access, not cached.
        /// </summary>
        public string strTransferPath { get => elvezoOptions.Instance.InfoStripOption.TransferPath; }
        public string strUserID { get => LicenseWindowViewModel.Instance.LoginId; }
        public VersionControl Version
        {
            get => _Version;
            set
            {
                this.RaiseAndSetIfChanged(ref _Version, value);
                // License info is refreshed on every assignment, even when the version is
                // unchanged.
                UpdateLicenseInfo();
            }
        }
        public bool IsVisibleDemoVersion { get => _IsVisibleDemoVersion; set => this.RaiseAndSetIfChanged(ref _IsVisibleDemoVersion, value); }
        /// <summary>
        /// Every assignment schedules its own update with the value it captured, even when the
        /// value is unchanged. After a 500 ms sleep on a pool thread, the edition is applied on the
        /// UI thread: 0 is Ultra, 1 is Standard, 2 is Lite. Other values are only stored.
        /// </summary>
        public int IdxDemoVersion
        {
            get => _IdxDemoVersion;
            set
            {
                this.RaiseAndSetIfChanged(ref _IdxDemoVersion, value);

                RxApp.TaskpoolScheduler.Schedule(() =>
                {
                    Thread.Sleep(500);
                    RxApp.MainThreadScheduler.Schedule(() =>
                    {
                        if (value == 0)
                        {
                            MainWindow.Instance.UpdateVersion(VersionControl.Ultra, false, false);
                            Utils.ShowInfoMessage(LogEventType.Information, "Trial Mode:", "Now previewing the Ultra Edition features.", 2000, false, true);
                        }
                        else if (value == 1)
                        {
                            MainWindow.Instance.UpdateVersion(VersionControl.Standard, false, false);
                            Utils.ShowInfoMessage(LogEventType.Information, "Trial Mode:", "Now previewing the Standard Edition features", 2000, false, true);
                        }
                        else if (value == 2)
                        {
                            MainWindow.Instance.UpdateVersion(VersionControl.Lite, false, false);
                            Utils.ShowInfoMessage(LogEventType.Information, "Trial Mode:", "Now previewing the Lite Edition features", 2000, false, true);
                        }
                    });
                });
            }
        }
        /// <summary>
        /// IsEditedWF ends up true when any of bIsEdited, IsReversed or the waveform's IsMerged is
        /// true. Example: clearing bIsEdited while IsReversed is true leaves IsEditedWF true.
        /// </summary>
        public bool bIsEdited
        {
            get => _bIsEdited;
            set
            {
                this.RaiseAndSetIfChanged(ref _bIsEdited, value);
                if (value)
                {
                    IsEditedWF = true;
                }
                else
                {
                    IsEditedWF = IsReversed || WaveformViewModel.Instance.IsMerged;
                }
                
            }
        }

        /// <summary>
        /// Only a false-to-true change acts; assigning false is ignored, so the flag cannot be
        /// cleared through this property. While bIsBuilding is set, the flag is stored but nothing
        /// is scheduled. All follow-up work is queued on the UI thread.
        /// </summary>
        public bool BIsDrawn
        {
            get => bIsDrawn;
            set
            {
                if (!value) return;
                bool b = bIsDrawn;
                bIsDrawn = value;
                if (bIsBuilding) return;
                if (b != bIsDrawn)
                {
                    // Records whose folder starts with "http" also start cloud progress.
                    if (_ritem != null && _ritem.sFolder.StartsWith("http"))
                    {
                        RxApp.MainThreadScheduler.Schedule(() => StartCloudProgress());
                    }
                    if (WaveformViewModel.Instance.bPreventPlayingUntilDraw)
                    {
                        RxApp.MainThreadScheduler.Schedule(async () =>
                        {
                            // In the Tracks tab, a successful taglist recall replaces playback.
                            // Markers are redrawn either way.
                            if (TabState != TabStateEnum.Tracks || !TaglistViewModel.Instance.RecallTaglistFile(true))
                                await PlayRecord(_ritem);

                            MarkersViewModel.Instance.DisplayMarkers();//redraw markers
                        });
                        if (WaveformViewModel.Instance.IsExtracted || WaveformViewModel.Instance.IsMerged)
                        {
                            RxApp.MainThreadScheduler.Schedule(() =>
                            {
                                // Post-extraction is skipped once the waveform has been edited,
                                // but the player is still paused.
                                if (!bIsEdited)
                                {
                                    PostChannelExtraction(_ritem, bZoomed, WaveformViewModel.Instance.bRemember);
                                }
                                soundPlayer.Pause();
                            });
                        }
                    }
                    else
                    {
                        if (WaveformViewModel.Instance.IsExtracted || WaveformViewModel.Instance.IsMerged)
                        {
                            RxApp.MainThreadScheduler.Schedule(() =>
                            {
                                if (!bIsEdited)
                                {
                                    MarkersViewModel.Instance.DisplayMarkers();
                                    PostChannelExtraction(_ritem, bZoomed, WaveformViewModel.Instance.bRemember);
                                }
                                soundPlayer.Pause();
                            });
                        }
                        else
                        {
                            // Without extraction or merge, only the markers are redrawn.
                            RxApp.MainThreadScheduler.Schedule(() => { MarkersViewModel.Instance.DisplayMarkers(); });
                        }
                    }

                }
               
            }
        }
        /// <summary>
        /// True forces IsEditedWF on. False recomputes IsEditedWF from the other edit sources and
        /// clears IsReversedRegion. Writes go through Instance.
        /// </summary>
        public bool IsReversed
        {
            get => _IsReversed; 
            set
            {
                this.RaiseAndSetIfChanged(ref _IsReversed, value);
                if (value)
                {
                    Instance.IsEditedWF = true;
                }
                else
                {
                    Instance.IsEditedWF = Instance.bIsEdited || WaveformViewModel.Instance.IsMerged;
                    Instance.IsReversedRegion = false;
                }

            }
        }
        /// <summary>
        /// True also forces IsReversed on. False leaves IsReversed alone, so the two setters cannot
        /// loop.
        /// </summary>
        public bool IsReversedRegion
        {
            get => _IsReversedRegion;
            set
            {
                this.RaiseAndSetIfChanged(ref _IsReversedRegion, value);
                if (value)
                {
                    Instance.IsReversed = true;
                }
                    
            }
        }
        /// <summary>
        /// Deletes only top-level files; subfolders are kept. Per-file failures are ignored, and
        /// the logged count is the number of files found, not the number deleted.
        /// </summary>
        private void CleanupTempFolder()
        {
            try
            {
                if (!Directory.Exists(appDataTemp)) return;
                var files = Directory.GetFiles(appDataTemp);
                foreach (var file in files)
                {
                    try { File.Delete(file); } catch { }
                }
                Utils.DeepLogWrite($"CleanupTempFolder: cleaned {files.Length} file(s) from {appDataTemp}");
            }
            catch (Exception e)
            {
                Utils.DeepLogWrite("CleanupTempFolder: " + e.Message);
            }
        }
        /// <summary>
        /// Save buttons show only when the option is not exactly "Hidden" (case-sensitive) and the
        /// edition ranks above Lite. When both hold, they follow this value.
        /// </summary>
        public bool IsEditedWF
        {
            get => _IsEditedWF;
            set
            {
                this.RaiseAndSetIfChanged(ref _IsEditedWF, value);

                if (elvezoOptions.Instance.WaveformOption.ExtractButtons.Equals("Hidden"))
                {
                    WaveformViewModel.Instance.bShowSaveBtns = false;
                }
                else if (Instance.Version <= VersionControl.Lite)
                {
                    WaveformViewModel.Instance.bShowSaveBtns = false;
                }
                else
                {
                    WaveformViewModel.Instance.bShowSaveBtns = value;
                }
            }
        }
        /// <summary>
        /// The first true flag wins, in the order shown. 5.1 gives 6 and 7.1 gives 8. With no flag
        /// set, the result is 2. Example: IsStereo and IsQuad both true gives 2.
        /// </summary>
        public int RecordChannelCount
        {
            get
            {
                if (InfoStripViewModel.Instance.IsMono)
                {
                    return 1;
                }

                if (InfoStripViewModel.Instance.IsStereo)
                {
                    return 2;
                }

                if (InfoStripViewModel.Instance.IsLRC)
                {
                    return 3;
                }

                if (InfoStripViewModel.Instance.IsQuad)
                {
                    return 4;
                }

                if (InfoStripViewModel.Instance.Is5_1)
                {
                    return 6;
                }

                if (InfoStripViewModel.Instance.Is7_1)
                {
                    return 8;
                }

                return 2;// Stereo
            }
        }
        public bool IsVisibleOverlay { get => _IsVisibleOverlay; set => this.RaiseAndSetIfChanged(ref _IsVisibleOverlay, value); }
        public bool IsVisibleProgressDialog
        {
            get => _IsVisibleProgressDialog;
            set => this.RaiseAndSetIfChanged(ref _IsVisibleProgressDialog, value);
        }
        public string ProgressDialogTitle { get => _ProgressDialogTitle; set => this.RaiseAndSetIfChanged(ref _ProgressDialogTitle, value); }
        public string ProgressDialogContent { get => _ProgressDialogContent; set => this.RaiseAndSetIfChanged(ref _ProgressDialogContent, value); }
        public string ProgressDialogSubTitle { get => _ProgressDialogSubTitle; set => this.RaiseAndSetIfChanged(ref _ProgressDialogSubTitle, value); }
        public bool ProgressDialogIsIndeterminate { get => _ProgressDialogIsIndeterminate; set => this.RaiseAndSetIfChanged(ref _ProgressDialogIsIndeterminate, value); }
        public double ProgressDialogValue { get => _ProgressDialogValue; set => this.RaiseAndSetIfChanged(ref _ProgressDialogValue, value); }
        public bool IsVisibleProgressBar { get => _IsVisibleProgressBar; set => this.RaiseAndSetIfChanged(ref _IsVisibleProgressBar, value); }
        public bool IsVisibleCancelButton { get => _IsVisibleCancelButton; set => this.RaiseAndSetIfChanged(ref _IsVisibleCancelButton, value); }
        public ICommand CollectInfoCommand { get; }
        public ICommand DownloadPSEFileCommand { get; }
        public ICommand ProgressDialogCancelCommand { get => _ProgressDialogCancelCommand; set => this.RaiseAndSetIfChanged(ref _ProgressDialogCancelCommand, value); }
        public ICommand SyncCommand { get; }
        public bool ProgressDialogIsEnableCancel
        {
            get => _ProgressDialogIsEnableCancel;
            set => this.RaiseAndSetIfChanged(ref _ProgressDialogIsEnableCancel, value);
        }
        /// <summary>
        /// The value is reset to 0. Without a cancel action, the cancel button, its enabled flag
        /// and its command are left as earlier calls set them.
        /// </summary>
        public void ShowProgressDialog(string title, string content, string subtitle = "", bool isIndeterminate = true, Action cancelAction = null)
        {
            IsVisibleOverlay = true;
            IsVisibleProgressDialog = true;
            ProgressDialogTitle = title;
            ProgressDialogContent = content;
            ProgressDialogSubTitle = subtitle;
            ProgressDialogIsIndeterminate = isIndeterminate;
            ProgressDialogValue = 0;
            if (cancelAction != null)
            {
                IsVisibleCancelButton = true;
                ProgressDialogIsEnableCancel = true;
                ProgressDialogCancelCommand = ReactiveCommand.Create(() =>
                {
                    cancelAction();
                });
            }
        }
        /// <summary>
        /// The command is always replaced and does nothing when no action is given. The cancel
        /// button is hidden only when isHideCancel is true; otherwise its visibility is left as it
        /// was.
        /// </summary>
        public void ShowProgressDialogWithoutCancel(string title, string content, string subtitle, bool isHideCancel, bool isIndeterminate = true, Action cancelAction = null)
        {
            IsVisibleOverlay = true;
            IsVisibleProgressDialog = true;
            ProgressDialogTitle = title;
            ProgressDialogContent = content;
            ProgressDialogSubTitle = subtitle;
            ProgressDialogIsIndeterminate = isIndeterminate;
            ProgressDialogValue = 0;
            if (isHideCancel)
            {
                IsVisibleCancelButton = false;
            }
            ProgressDialogCancelCommand = ReactiveCommand.Create(() =>
            {
                if (cancelAction != null)
                {
                    cancelAction();
                }
            });
        }
        /// <summary>
        /// Hiding clears the cancel command but leaves the cancel button's visibility flags as they
        /// were.
        /// </summary>
        public void HideProgressDialog()
        {
            IsVisibleOverlay = false;
            IsVisibleProgressDialog = false;
            ProgressDialogCancelCommand = null;
        }
        public void ChangeProgressDialogMsg(string msg)
        {
            ProgressDialogContent = msg;
        }
        public void ChangeProgressDialogValue(double value)
        {
            ProgressDialogValue = value;
        }
        public MenuBinding.KeyBindingService KeyBindingService { get => _KeyBindingService; }
        public IFactory? Factory
        {
            get => _factory;
            set => this.RaiseAndSetIfChanged<MainWindowViewModel, IFactory?>(ref _factory, value);
        }
        public IRootDock? Layout
        {
            get => _layout;
            set => this.RaiseAndSetIfChanged<MainWindowViewModel, IRootDock?>(ref _layout, value);
        }
        public bool IsShowMsgDialog { get => _IsShowMsgDialog; set => this.RaiseAndSetIfChanged(ref _IsShowMsgDialog, value); }
        public bool IsOpenInfoBar { get => _IsOpenInfoBar; set => this.RaiseAndSetIfChanged(ref _IsOpenInfoBar, value); }
        public bool IsOpenInfoBar2 { get => _IsOpenInfoBar2; set => this.RaiseAndSetIfChanged(ref _IsOpenInfoBar2, value); }
        public bool IsOpenInfoBar3 { get => _IsOpenInfoBar3; set => this.RaiseAndSetIfChanged(ref _IsOpenInfoBar3, value); }
        public bool IsOpenInfoBar4 { get => _IsOpenInfoBar4; set => this.RaiseAndSetIfChanged(ref _IsOpenInfoBar4, value); }
        public bool IsOpenInfoBarWithHyperLink { get => _IsOpenInfoBarWithHyperLink; set => this.RaiseAndSetIfChanged(ref _IsOpenInfoBarWithHyperLink, value); }
        #endregion
    }
}
