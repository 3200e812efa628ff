/*
 * Manages the set of databases the user can hot-swap between, opens the one chosen, and watches a
 * chosen remote database server with a repeating timer. A chosen file that DBUtils reports as an
 * older database goes through ProcessOlderDB first, and the selection is then either moved to the
 * upgraded file or put back. A non-remote selection only stops any running timer. For a remote
 * one, each timer tick tests the server's IP and port on the thread pool. Depending on the result
 * and on TCPClientForDBServer's last status, entries whose connection string contains "(S)" are
 * hidden, shown or removed on the UI thread, and LastDBItem falls back to the database saved
 * before the remote one. The rest holds waveform edit flags that keep one another in step, the
 * draw-finished hook that queues playback, markers and channel extraction, the state behind one
 * shared progress dialog, and bindable flags and commands for the window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Threading;
using Dock.Model.Controls;
using Dock.Model.Core;
using FluentAvalonia.UI.Controls;
using Microsoft.Win32;
using Newtonsoft.Json;
using ReactiveUI;
using elvezo.Database;
using elvezo.Helper.Dialog;
using elvezo.License;
using elvezo.Models;
using elvezo.Models.Notifications.Dialog;
using elvezo.Models.Options;
using elvezo.Models.Parsers;
using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.Model.Menu;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Options;
using elvezo.ViewModels.Tools;
using elvezo.Views;
using elvezo.Views.Documents;
using elvezo.Views.Tools;
using Svg.Controls.Skia;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Data.Common;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Net.Http;
using System.Net.Mail;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Web;
using System.Windows.Input;
using Usb.Events;
using static elvezo.MenuBinding.KeyDefines;
using SharpHook;
using elvezo.MenuBinding;
using elvezo.Views.Documents.xcu;
using elvezo.Tcp;
using ConverterXml2010;

namespace elvezo.ViewModels
{
    public partial class MainWindowViewModel : ReactiveObject
    {
        /// <summary>
        /// Builds a new list from AllDBNameList on every read, so callers never add to it. Shared
        /// databases are always left out. Remote databases are included only when there is an
        /// activated license and either the version is UltraTrial or the server add-on is at least
        /// Pro_1. Indexes such as SelectedHotSwapDBIndex point into this filtered list, so they
        /// shift when the license changes.
        /// </summary>
        public List<HotSwapDBViewModel> HotSwapDBList { 
            get {
                bool isAllShown = false;
                // With no license window instance or no activated license, isAllShown stays false
                // and only local, non-shared entries are listed, even in UltraTrial.
                if (LicenseWindowViewModel.Instance != null && LicenseWindowViewModel.Instance.ActivatedLicense != null)
                {
                    LicenseViewModel licenseViewModel = LicenseWindowViewModel.Instance.ActivatedLicense;
                    // The add-on is compared by its integer value, so every SERVER_ADDON member
                    // declared at or after Pro_1 unlocks remote databases. The version is read
                    // from the static Instance, not from this object.
                    if (MainWindowViewModel.Instance.Version == VersionControl.UltraTrial || (int)licenseViewModel.GetLicense().ServerAddOn >= (int)SERVER_ADDON.Pro_1)
                        isAllShown = true;
                }
                if (isAllShown == false)
                    return AllDBNameList.Where(x => (!x.IsShareDB && !x.IsRemoteDB)).ToList();
                else
                    return AllDBNameList.Where(x => !x.IsShareDB).ToList();
            } 
        }

        /// <summary>
        /// Changing the selection has two paths. A file DBUtils reports as older goes through an
        /// upgrade callback. Any other file is stored, the open database is backed up, the new one
        /// is opened and the options are saved. A null value is ignored outright.
        /// </summary>
        public HotSwapDBViewModel SelectedHotSwapDB
        {
            get {
                return _SelectedHotSwapDB; 
            }
            set
            {
                if (value == null)
                    return;
                // Only the entry being left is marked closed. Re-selecting the same entry keeps
                // its IsOpened flag.
                if (_SelectedHotSwapDB != null && _SelectedHotSwapDB != value)
                    _SelectedHotSwapDB.IsOpened = false;
                // Despite the variable name, true here means DBUtils.IsOldDB found an older
                // database, and that sends the selection through the upgrade path.
                bool isValid = DBUtils.IsOldDB(value.FullPath);
                if (isValid == true)
                {
                    // The entry selected before this one is kept, so a declined or failed upgrade
                    // can restore it in the callback below.
                    _prevHotSwapDB = _SelectedHotSwapDB;
                    this.RaiseAndSetIfChanged(ref _SelectedHotSwapDB, value);
                    // The callback gets the path of the upgraded file and whether the upgrade
                    // happened. On success, the old file is deleted (any error is ignored) and the
                    // selection moves to the new file. On failure, the previous entry is selected
                    // again.
                    this.ProcessOlderDB(value.FullPath, delegate (string dbNewPath, bool isUpgraded)
                    {
                        if (isUpgraded == true)
                        {
                            try
                            {
                                File.Delete(value.FullPath);
                            }
                            catch
                            { }
                            // The upgraded file is looked up by exact path in the filtered list.
                            // It is registered only when that lookup finds nothing.
                            HotSwapDBViewModel dbModel = HotSwapDBList.Where(x => x.FullPath == dbNewPath).FirstOrDefault();
                            if (dbModel == null)
                            {
                                string dbName = Path.GetFileNameWithoutExtension(dbNewPath);
                                // The display name is the file name without extension, cut to 12
                                // characters. For example, "ProjectArchiveMain.db" is shown as
                                // "ProjectArchi", while shorter names are kept whole.
                                dbModel = new HotSwapDBViewModel() { Name = dbName.Substring(0, dbName.Length > 12 ? 12 : dbName.Length), FullPath = dbNewPath, ConnectionString = dbNewPath };
                                // HotSwapDBList builds a new list on each read, so the entry is
                                // added to AllDBNameList and stored in the options.
                                AllDBNameList.Add(dbModel);
                                elvezoOptions.Instance.MainOption.AllDBNameList = AllDBNameList;
                            }
                            // This assignment goes through the setter again. When the upgraded
                            // file is no longer reported as old, it takes the normal branch and
                            // the database is opened there.
                            SelectedHotSwapDB = dbModel;
                        }
                        IsUpgraded = isUpgraded;
                        // _isOpenDB is cleared around the restore so that going back to the
                        // previous entry does not back up, reopen or save options. If there was no
                        // previous entry, the null guard at the top makes the restore do nothing.
                        if (isUpgraded == false)
                        {
                            _isOpenDB = false;
                            SelectedHotSwapDB = _prevHotSwapDB;
                            _isOpenDB = true;
                        }
                    });
                }
                else
                {
                    // Normal switch: the field is stored and raised, the node tree snapshot option
                    // is saved, and the database is opened only when not initializing and opening
                    // is allowed.
                    this.RaiseAndSetIfChanged(ref _SelectedHotSwapDB, value);
                    elvezoOptions.Instance.SaveNodeTreeSnapshotOption();
                    if (!IsInitializing && _isOpenDB)
                    {
                        // The backup must run before LastDBItem is replaced, because it reads the
                        // path of the database being left from LastDBItem.
                        this.BackupDatabase(elvezoOptions.Instance.MainOption.LastDBItem.FullPath, false);
                        elvezoOptions.Instance.MainOption.LastDBItem = value.GetModel();
                        this.OpenDB(true);
                        elvezoOptions.Instance.SaveMainOption();
                    }
                    // Auto-complete values belong to the database that was open, so they are
                    // cleared on every normal switch, including during initialization.
                    this.ClearAutoCompleteList();

                    if (value != null)
                        CheckLiveDBServer(value);
                }
            }
        }

        public void ClearAutoCompleteList()
        {
            AutoCompleteFieldValuesPair.Clear();
        }
      
        /// <summary>
        /// Stops, disposes and forgets the ping timer. It does nothing when no timer exists, so it
        /// can be called before creating a new one or from inside a tick.
        /// </summary>
        private void StopPingTimerForDBServer()
        {
            if (_PingTimerForDBServer != null)
            {
                _PingTimerForDBServer.Stop();
                _PingTimerForDBServer.Dispose();
                _PingTimerForDBServer = null;
            }
        }

        /// <summary>
        /// Any earlier ping timer is stopped first, so each call leaves at most one timer from this
        /// method running. A non-remote entry gets no timer at all. Any exception while setting up
        /// is swallowed, and the watch is then simply not started.
        /// </summary>
        public void CheckLiveDBServer(HotSwapDBViewModel value)
        {
            try
            {
                StopPingTimerForDBServer();
                if (value.IsRemoteDB)
                {
                    // The IP and port are parsed once here and captured by the tick handler, so
                    // later edits to the entry's connection string do not change what is pinged.
                    string _ipPort = ManageDBOptionViewModel.Instance.GetIPPortFromConnectionString(value.ConnectionString);
                    _PingTimerForDBServer = new System.Timers.Timer();
                    // AutoReset is on, so the timer fires every 60000 ms (one minute) after
                    // Start until stopped; CheckLiveDBServer replaces it when run again, as it
                    // does at the end of the local-DB switch.
                    _PingTimerForDBServer.AutoReset = true;
                    _PingTimerForDBServer.Interval = 60000;
                    // System.Timers.Timer raises Elapsed on a pool thread, and the handler queues
                    // its work again. Everything that touches the list or the selection is posted
                    // to the Avalonia UI thread.
                    _PingTimerForDBServer.Elapsed += delegate (object? sender, System.Timers.ElapsedEventArgs e)
                    {
                        /// Release nearly same single tone thread for Timer
                        ThreadPool.QueueUserWorkItem(delegate
                        {
                            /// Reason of ReadyStatus 2, 3 : Not yet receiving last response of ping cmd regardless of timeout
                            bool _switchToLocalDB = true;
                            // When the last known status is not Unreachable, one check with
                            // argument 3 is made. If it returns true, the status becomes
                            // Unreachable, the other "(S)" entries are put through a hide and
                            // re-check pass, and the local switch is skipped. If it returns false,
                            // the local switch runs.
                            if (TCPClientForDBServer.Instance.LastServerStatus != TCPClientServerStatus.UnreachableStatus)
                            {
                                if (ManageDBOptionViewModel.Instance.GetIPPortStatus(_ipPort, 3))
                                {
                                    TCPClientForDBServer.Instance.LastServerStatus = TCPClientServerStatus.UnreachableStatus;
                                    Dispatcher.UIThread.Post(delegate ()
                                    {
                                        // The index is saved so that a later tick with a live
                                        // result can reselect an entry after the list has changed.
                                        _lastSelectedIndex = SelectedHotSwapDBIndex;
                                        foreach (HotSwapDBViewModel model in HotSwapDBList)
                                        {
                                            if (model.Name == value.Name && model.ConnectionString == value.ConnectionString)
                                                continue;
                                            // IsChecked is set false only for the
                                            // ShowHideHotSwapDB call and then set back to true.
                                            // The net effect is that a selected "(S)" entry hands
                                            // the selection to the first list entry, while its
                                            // checked state ends up unchanged.
                                            if (model.ConnectionString.Contains("(S)"))
                                            {
                                                model.IsChecked = false;
                                                this.ShowHideHotSwapDB(model);
                                                model.IsChecked = true;
                                            }
                                        }
                                    });
                                    _switchToLocalDB = false;
                                }
                            }
                            else
                            {
                                // When the status is already Unreachable, a check with argument -1
                                // decides. A true result marks the server Live and hides the other
                                // "(S)" entries. A false result starts the retry loop below.
                                if (ManageDBOptionViewModel.Instance.GetIPPortStatus(_ipPort, -1))
                                {
                                    TCPClientForDBServer.Instance.LastServerStatus = TCPClientServerStatus.LiveStatus;
                                    Dispatcher.UIThread.Post(delegate ()
                                    {
                                        foreach (HotSwapDBViewModel model in HotSwapDBList)
                                        {
                                            if (model.Name == value.Name && model.ConnectionString == value.ConnectionString)
                                                continue;
                                            if (model.ConnectionString.Contains("(S)"))
                                            {
                                                model.IsChecked = false;
                                                this.ShowHideHotSwapDB(model);
                                                // bStartAtLocalDB is set by the local switch and
                                                // cleared here, so the selection is restored by
                                                // index only once after each fall back to a local
                                                // database.
                                                if (TCPClientForDBServer.Instance.bStartAtLocalDB)
                                                {
                                                    TCPClientForDBServer.Instance.bStartAtLocalDB = false;
                                                    if (SelectedHotSwapDBIndex == _lastSelectedIndex)
                                                        SelectedHotSwapDB = HotSwapDBList[_lastSelectedIndex];
                                                    else
                                                        SelectedHotSwapDB = HotSwapDBList[SelectedHotSwapDBIndex];
                                                }
                                            }
                                        }
                                    });
                                }
                                else
                                {
                                    // The loop makes up to three more checks, sleeping 300 ms
                                    // after each failed one. For example, three false results mean
                                    // 900 ms of sleep on this pool thread before it gives up. The
                                    // first true result ends the loop without further action.
                                    int nRetry = 0;
                                    while (true)
                                    {
                                        if (nRetry == 3)
                                        {
                                            Dispatcher.UIThread.Post(delegate ()
                                            {
                                                foreach (HotSwapDBViewModel model in HotSwapDBList)
                                                {
                                                    // Unlike the other passes, this one hides only the
                                                    // entry being watched, and it leaves its IsChecked
                                                    // false.
                                                    if (model.Name == value.Name && model.ConnectionString == value.ConnectionString)
                                                    {
                                                        model.IsChecked = false;
                                                        this.ShowHideHotSwapDB(model);
                                                    }
                                                }
                                            });
                                            break;
                                        }
                                        if (ManageDBOptionViewModel.Instance.GetIPPortStatus(_ipPort, -1))
                                        {
                                            break;
                                        }
                                        Thread.Sleep(300);
                                        nRetry++;
                                    }
                                }
                            }
                            /// Local DB switch
                            if (_switchToLocalDB)
                            {
                                try
                                {
                                    // Setting this flag lets a later live result in the
                                    // Unreachable branch restore a selection by index.
                                    TCPClientForDBServer.Instance.bStartAtLocalDB = true;
                                    Dispatcher.UIThread.Post(delegate ()
                                    {
                                        /// Remove Server DB before
                                        StopPingTimerForDBServer();
                                        // The loop walks a fresh list built by HotSwapDBList, so
                                        // removing entries from AllDBNameList inside it does not
                                        // disturb the enumeration.
                                        foreach (HotSwapDBViewModel model in HotSwapDBList)
                                        {
                                            if (model.Name == value.Name && model.ConnectionString == value.ConnectionString)
                                                continue;
                                            if (model.ConnectionString.Contains("(S)"))
                                            {
                                                model.IsChecked = false;
                                                this.ShowHideHotSwapDB(model);
                                                model.RemoveFromAllDBNameList();
                                            }
                                        }
                                        // Waveform view models are dropped because they came from
                                        // the database being left.
                                        _AllWaveformViewModels.Clear();
                                        elvezoOptions.Instance.MainOption.AllDBNameList = AllDBNameList;
                                        // LastDBItem goes back to the item stored in
                                        // _lastDBb4Remote. The suffix " (not available)" is
                                        // removed from its connection string, so for example "Main
                                        // (not available)" becomes "Main" before the options are
                                        // saved.
                                        elvezoOptions.Instance.MainOption.LastDBItem = _lastDBb4Remote;
                                        elvezoOptions.Instance.MainOption.LastDBItem.ConnectionString = elvezoOptions.Instance.MainOption.LastDBItem.ConnectionString.Replace(" (not available)", "");
                                        elvezoOptions.Instance.SaveMainOption();    
                                        // This re-runs the watch for whatever is selected after
                                        // the removals. It starts a new timer only if that entry
                                        // is remote.
                                        CheckLiveDBServer(SelectedHotSwapDB);
                                    });

                                }
                                catch { }
                            }
                        });
                    };
                    // With AutoReset on and a 60000 ms interval, the first check runs one minute
                    // after Start, not right away.
                    _PingTimerForDBServer.Start();
                }
            }
            catch { }
        }

        /// <summary>
        /// Re-reads the filtered list for bound views and restores the selection from LastDBItem
        /// without going through the setter, so no backup, open or save happens. Any exception,
        /// such as a missing LastDBItem or license window, is swallowed and the selection is left
        /// as it was.
        /// </summary>
        public void UpdateHotSwapDB()
        {
            this.RaisePropertyChanged("HotSwapDBList");
            try
            {
                var mainOption = elvezoOptions.Instance.MainOption;
                string lastDBName = mainOption.LastDBItem.FullPath;
                var activatedLicense = LicenseWindowViewModel.Instance.ActivatedLicense;
                // Only a license whose add-on is exactly Base takes this path. Higher add-ons keep
                // a remote last database.
                if (activatedLicense != null && activatedLicense.GetLicense().ServerAddOn == SERVER_ADDON.Base)
                {
                    // With only the Base server add-on, a last DB that was a remote "(S)" one is
                    // replaced by the local elvezo.db if it is in the list.
                    if (lastDBName.Contains("Remote") && lastDBName.Contains("(S)"))
                    {
                        // The fallback entry is matched by file name only. It is selected through
                        // the setter, which opens it when not initializing, and no server watch is
                        // started on this path.
                        var defaultDBSelection = HotSwapDBList.Where(x => Path.GetFileName(x.FullPath) == "elvezo.db").FirstOrDefault();
                        if (defaultDBSelection != null)
                        {
                            SelectedHotSwapDB = defaultDBSelection;
                            return;
                        }
                    }
                }
                // The match is an exact, case-sensitive path comparison. When nothing matches, the
                // field becomes null and no change is raised.
                _SelectedHotSwapDB = HotSwapDBList.Where(x => x.FullPath == lastDBName).FirstOrDefault();
                if (_SelectedHotSwapDB != null)
                {
                    _SelectedHotSwapDB.IsOpened = true;
                    this.RaisePropertyChanged("SelectedHotSwapDB");
                    // Starts or stops the ping timer to match the restored entry.
                    CheckLiveDBServer(_SelectedHotSwapDB);
                }
            }
            catch
            { }
        }

        /// <summary>
        /// Finds the entry by case-insensitive path and copies its IsChecked state. Unchecking the
        /// selected entry selects the first list entry through the setter, which also opens that
        /// database. An empty list makes the index throw ArgumentOutOfRangeException, and nothing
        /// here catches it.
        /// </summary>
        public void ShowHideHotSwapDB(HotSwapDBViewModel item)
        {
            HotSwapDBViewModel? dbModel = HotSwapDBList.Where(x => x.FullPath.ToLower() == item.FullPath.ToLower()).FirstOrDefault();
            if (dbModel != null)
            {
                dbModel.IsChecked = item.IsChecked;
                if (item.IsChecked == false && SelectedHotSwapDB == dbModel)
                {
                    SelectedHotSwapDB = HotSwapDBList[0];
                }
            }
        }

        /// <summary>
        /// AudioSum to Mono
        /// </summary>
        public bool IsSummed2Mono
        {
            get { return _IsSummed2Mono; }
            set
            {
                // No change notification is raised. The value is mirrored into
                // TagModel.isSummed2Mono on every set, even when it is unchanged.
                _IsSummed2Mono = value;
                TagModel.isSummed2Mono = value;
            }
        }

        /// <summary>
        /// Solo Dialog Options, 0, 1, 2
        /// </summary>
        public int iSoloed
        {
            get { return _iSoloed; }
            set
            {
                // The new value is stored before the comparison, so the field is always updated.
                // It is forwarded only when it differs from the old one: on the waveform tab to
                // TagModel.solo, on the taglist tab to TaglistViewModel. On any other tab it is
                // only stored. No change notification is raised.
                int _solo = _iSoloed;

                _iSoloed = value;
                if (_solo == value)
                    return;
                if (TabState == TabStateEnum.WaveformTabState)
                {
                    TagModel.solo = value;
                }
                else if(TabState == TabStateEnum.TaglistTabState)
                {
                    TaglistViewModel.Instance.UpdateTagListSoloState(value);
                }
            }
        }
        public int iPreExtractChanCount
        {
            get { return _iPreExtractChanCount; }
            set { _iPreExtractChanCount = value; }
        }

        /// <summary>
        /// BurnIn Metadata use
        /// </summary>
        public string strTransferPath
        {
            // Read live from the info strip options on each get. No change is raised when the
            // option changes.
            get
            {
                return elvezoOptions.Instance.InfoStripOption.TransferPath;
            }
        }

        public string strUserID
        {
            get
            {
                // Read live from the license window on each get, with no change notification.
                return LicenseWindowViewModel.Instance.LoginId;
            }
        }

        /// <summary>
        /// main window version of Avalonia UI version.
        /// </summary>
        public VersionControl Version
        {
            get { return _Version; }
            set
            {
                // UpdateLicenseInfo runs on every set, even when the value is unchanged.
                this.RaiseAndSetIfChanged(ref _Version, value);
                this.UpdateLicenseInfo();
            }
        }

        /// <summary>
        /// Demo Version Option
        /// </summary>
        public bool IsVisibleDemoVersion
        {
            get => _IsVisibleDemoVersion;
            set => this.RaiseAndSetIfChanged(ref _IsVisibleDemoVersion, value);
        }
        public int IdxDemoVersion
        {
            get => _IdxDemoVersion;
            set
            {
                this.RaiseAndSetIfChanged(ref _IdxDemoVersion, value);
                // Each set schedules its own update with the value captured at that set. After 500
                // ms on the task pool, it switches on the main thread: 0 selects UltraTrial, 1
                // StandardTrial and 2 LiteTrial, each with an info message. Any other index is
                // only stored.
                RxApp.TaskpoolScheduler.Schedule(() =>
                {
                    Thread.Sleep(500);
                    RxApp.MainThreadScheduler.Schedule(() =>
                    {
                        if (value == 0)
                        {
                            MainWindow.Instance.UpdateVersion(VersionControl.UltraTrial, false, false);
                            Utils.ShowInfoMessage(Helper.LogEventType.Info, "Trial Mode:", "Now previewing the Ultra Edition features.", 2000, false, true);
                        }
                        else if (value == 1)
                        {
                            MainWindow.Instance.UpdateVersion(VersionControl.StandardTrial, false, false);
                            Utils.ShowInfoMessage(Helper.LogEventType.Info, "Trial Mode:", "Now previewing the Standard Edition features", 2000, false, true);
                        }
                        else if (value == 2)
                        {
                            MainWindow.Instance.UpdateVersion(VersionControl.LiteTrial, false, false);
                            Utils.ShowInfoMessage(Helper.LogEventType.Info, "Trial Mode:", "Now previewing the Lite Edition features", 2000, false, true);
                        }
                    });
                }
                );
            }
        }

        /// <summary>
        /// WF.Edited status basically. Edited should be disabled when its mergedWF.
        /// </summary>
        public bool bIsEdited
        {
            get
            {
                return _bIsEdited;
            }
            set
            {
                // Keeps IsEditedWF equal to bIsEdited || IsReversed || IsMerged. For example,
                // clearing bIsEdited while the waveform is reversed leaves IsEditedWF true.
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
        /// draw end
        /// </summary>
        public bool BIsDrawn
        {
            get
            {
                return bIsDrawn;
            }
            set {
                // Setting false through this property does nothing, so it only records a draw
                // finishing.
                if (value == false)
                    return;
                
               // The name is misleading: this holds the flag's previous value. The follow-up work
               // below runs only on a change from false to true.
               bool isChangedFromPrevState = bIsDrawn;
               bIsDrawn = value;
                
                // While building, the flag is still recorded but no follow-up runs. A later true
                // set then finds no change and also runs nothing.
                if (bIsBuilding)
                    return;
                //RemoteWF refreshed after drawing
                if (isChangedFromPrevState != bIsDrawn)
                {
                    // Items whose folder starts with "http" get the cloud progress display once
                    // drawing ends.
                    if (_ritem != null && _ritem.sFolder.StartsWith("http"))
                    {
                        RxApp.MainThreadScheduler.Schedule(() => StartCloudProgress());
                    }
                    
                    // When playing waits for the draw, playback is queued first and markers appear
                    // after it. For extracted or merged waveforms, the extraction-and-pause block
                    // is queued after it. Because the playback lambda is async, that block can run
                    // before PlayRecord finishes.
                    if (WaveformViewModel.Instance.bPreventPlayingUntilDraw)
                    {
                        RxApp.MainThreadScheduler.Schedule(async () => {
                            await PlayRecord(_ritem);
                            MarkersViewModel.Instance.DisplayMarkers();
                        });
                        if (WaveformViewModel.Instance.IsExtracted || WaveformViewModel.Instance.IsMerged)
                        {
                            RxApp.MainThreadScheduler.Schedule(() => {
                                if (!bIsEdited)
                                {
                                    // Extraction is re-applied only to an unedited waveform, but
                                    // the player is paused in both cases.
                                    PostChannelExtraction(_ritem, bZoomed, WaveformViewModel.Instance.bRemember);
                                }
                                soundPlayer.Pause();
                                });
                        }
                    }
                    else
                    if (WaveformViewModel.Instance.IsExtracted || WaveformViewModel.Instance.IsMerged)
                    {
                        RxApp.MainThreadScheduler.Schedule(() => {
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
                        RxApp.MainThreadScheduler.Schedule(() => { MarkersViewModel.Instance.DisplayMarkers(); });
                    }

                    // On the taglist tab, the taglist file is also recalled once drawing ends.
                    if (TabState == TabStateEnum.TaglistTabState)
                    {
                        Helper.Utils.DeepLogWrite("BIsDrawn RecallTaglistFile: before");
                        TaglistViewModel.Instance.RecallTaglistFile(false);
                    }
                }
            }
        }

        /// <summary>
        /// Reverse Waveform, IsReversedRegion allowing to be on if its reversed, and IsReversedRegion as followed.
        /// </summary>
        public bool IsReversed
        {
            get => _IsReversed;
            set
            {
                // Turning reversal off also turns off region reversal and recomputes IsEditedWF
                // from bIsEdited and IsMerged. These writes go to the static Instance, not
                // necessarily to this object.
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
        /// Reverse Region
        /// </summary>
        public bool IsReversedRegion
        {
            get => _IsReversedRegion;
            set
            {
                // Keeps the rule that a reversed region implies a reversed waveform. Setting this
                // false leaves IsReversed alone, and IsReversed only writes false back here, so
                // the two setters do not loop.
                this.RaiseAndSetIfChanged(ref _IsReversedRegion, value);
                if (value)
                {
                    Instance.IsReversed = value;
                }
            }
        }

        /// <summary>
        /// IsEdited WF.IsEditedWF condition will be disabled when its either bIsEdited and MergedWF. 
        /// </summary>
        public bool IsEditedWF
        {
            get => _IsEditedWF;
            set
            {
                this.RaiseAndSetIfChanged(ref _IsEditedWF, value);
                // The field is always stored, but the save buttons are shown only when the
                // extract-buttons option is not "Hidden" and the version is above LiteTrial in
                // enum order. Otherwise they are forced off whatever the value.
                if (elvezoOptions.Instance.WaveformOption.ExtractButtons.Equals("Hidden"))
                {
                    WaveformViewModel.Instance.bShowSaveBtns = false;
                    return;
                }
                if (Instance.Version <= VersionControl.LiteTrial)
                {
                    WaveformViewModel.Instance.bShowSaveBtns = false;
                    return;
                }
                WaveformViewModel.Instance.bShowSaveBtns = value;
            }
        }

        /// <summary>
        /// Recording channel.Record dialog > Configuration panel > Input channels.
        /// </summary>
        public int RecordChannelCount
        { 
            get
            {
                // The first true layout flag wins, checked in this order. For example, Is5_1 gives
                // 6 channels and Is7_1 gives 8. When no flag is set, the count falls back to
                // stereo.
                if (InfoStripViewModel.Instance.IsMono)
                    return 1;
                else if (InfoStripViewModel.Instance.IsStereo)
                    return 2;
                else if (InfoStripViewModel.Instance.IsLRC)
                    return 3;
                else if (InfoStripViewModel.Instance.IsQuad)
                    return 4;
                else if (InfoStripViewModel.Instance.Is5_1)
                    return 6;
                else if (InfoStripViewModel.Instance.Is7_1)
                    return 8;
                return 2;
            }
        }

        /// <summary>
        /// Overlay dialog
        /// </summary>
        public bool IsVisibleOverlay
        {
            get => _IsVisibleOverlay;
            set => this.RaiseAndSetIfChanged(ref _IsVisibleOverlay, value);
        }

        /// <summary>
        /// ProgressDialog opened
        /// </summary>
        public bool IsVisibleProgressDialog
        {
            get => _IsVisibleProgressDialog;
            set => this.RaiseAndSetIfChanged(ref _IsVisibleProgressDialog, value);
        }

        /// <summary>
        /// Progress bar dialog title
        /// </summary>
        public string ProgressDialogTitle
        {
            get => _ProgressDialogTitle;
            set => this.RaiseAndSetIfChanged(ref _ProgressDialogTitle, value);
        }
        /// <summary>
        /// ProgressDialog content, main content
        /// </summary>
        public string ProgressDialogContent
        {
            get => _ProgressDialogContent;
            set => this.RaiseAndSetIfChanged(ref _ProgressDialogContent, value);
        }

        /// <summary>
        /// Progress dialog sub content.
        /// </summary>
        public string ProgressDialogSubTitle
        {
            get => _ProgressDialogSubTitle;
            set => this.RaiseAndSetIfChanged(ref _ProgressDialogSubTitle, value);
        }
        /// <summary>
        /// Progress bar is indeterminate or not
        /// </summary>
        public bool ProgressDialogIsIndeterminate
        {
            get => _ProgressDialogIsIndeterminate;
            set => this.RaiseAndSetIfChanged(ref _ProgressDialogIsIndeterminate, value);
        }
        /// <summary>
        /// Progress bar currlent position
        /// </summary>
        public double ProgressDialogValue
        {
            get => _ProgressDialogValue;
            set => this.RaiseAndSetIfChanged(ref _ProgressDialogValue, value);
        }
        /// <summary>
        /// quit option for ProgressBar job.Progress dialog cancel action. 
        /// </summary>
        public bool IsVisibleProgressBar
        {
            get => _IsVisibleProgressBar;
            set => this.RaiseAndSetIfChanged(ref _IsVisibleProgressBar, value);
        }
        /// <summary>
        /// Progress dialog cancel button for mal function jobs.
        /// </summary>
        public bool IsVisibleCancelButton
        {
            get => _IsVisibleCancelButton;
            set => this.RaiseAndSetIfChanged(ref _IsVisibleCancelButton, value);
        }

        /// <summary>
        /// Get-only properties like this can be assigned only in a constructor of this class, and
        /// no change is raised for them.
        /// </summary>
        public ICommand CollectInfoCommand { get; }
        public ICommand DownloadPSEFileCommand { get; }
        /// <summary>
        /// Progress dialog quit process route
        /// </summary>
        public ICommand ProgressDialogCancelCommand
        {
            // Unlike the auto-property commands, this one raises a change, so a replaced cancel
            // command reaches the bound button.
            get => _ProgressDialogCancelCommand;
            set => this.RaiseAndSetIfChanged(ref _ProgressDialogCancelCommand, value);
        }
        /// <summary>
        /// Filemaker link command
        /// </summary>
        public ICommand SyncCommand { get; }
        /// <summary>
        /// Progress dialog cancel button available or not
        /// </summary>
        public bool ProgressDialogIsEnableCancel
        {
            get => _ProgressDialogIsEnableCancel;
            set => this.RaiseAndSetIfChanged(ref _ProgressDialogIsEnableCancel, value);
        }

        /// <summary>
        /// Show progress dialog
        /// </summary>
        /// <param name="title"></param>
        /// <param name="content"></param>
        /// <param name="subtitle"></param>
        /// <param name="cancelAction">If not null, display cancel button</param>
        public void ShowProgressDialog(string title, string content, string subtitle, bool isIndeterminate = true, Action? cancelAction = null)
        {
            // Shows the overlay and dialog and resets the bar to 0. Without cancelAction,
            // IsVisibleCancelButton, ProgressDialogIsEnableCancel and the command keep whatever
            // earlier calls left (the command is null after HideProgressDialog).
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
                ProgressDialogCancelCommand = ReactiveUI.ReactiveCommand.Create(() =>
                {
                    cancelAction();
                });
            }
        }

        /// <summary>
        /// Show progress dialog without cancel
        /// </summary>
        /// <param name="title"></param>
        /// <param name="content"></param>
        /// <param name="subtitle"></param>
        /// <param name="cancelAction">Invoked on cancel if not null</param>
        public void ShowProgressDialogWithoutCancel(string title, string content, string subtitle, bool isHideCancel, bool isIndeterminate = true, Action? cancelAction = null)
        {
            IsVisibleOverlay = true;
            IsVisibleProgressDialog = true;
            ProgressDialogTitle = title;
            ProgressDialogContent = content;
            ProgressDialogSubTitle = subtitle;
            ProgressDialogIsIndeterminate = isIndeterminate;
            ProgressDialogValue = 0;
            // A false isHideCancel leaves the button's visibility as earlier calls left it. A
            // command is always created, and with no cancelAction it does nothing when invoked.
            if (isHideCancel == true)
            {
                IsVisibleCancelButton = false;
            }
            ProgressDialogCancelCommand = ReactiveUI.ReactiveCommand.Create(() =>
            {
                if (cancelAction != null)
                {
                    cancelAction();
                }
            });
        }
        /// <summary>
        /// Hide progress dialog
        /// </summary>
        public void HideProgressDialog()
        {
            // Clears the overlay, the dialog and the cancel command. Title, content, value and
            // cancel-button visibility keep their last values until the next Show call overwrites
            // them.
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
            // The value has a visible effect only when the dialog was shown with isIndeterminate
            // false.
            ProgressDialogValue = value;
        }

        /// <summary>
        /// Custom key calc & handle service
        /// </summary>
        public KeyBindingService KeyBindingService
        {
            // Read-only, with no change notification. Bindings see the service instance present
            // when they first read it.
            get
            {
                return _KeyBindingService;
            }
        }

        /// <summary>
        /// Dock Model format, contains layout and windows.
        /// </summary>
        public IFactory? Factory
        {
            // Factory and Layout raise changes, so a replaced dock factory or root layout reaches
            // the bound dock control.
            get => _factory;
            set => this.RaiseAndSetIfChanged(ref _factory, value);
        }

        public IRootDock? Layout
        {
            get => _layout;
            set => this.RaiseAndSetIfChanged(ref _layout, value);
        }
        
        /// <summary>
        /// Message dialog visible flag
        /// </summary>
        public bool IsShowMsgDialog
        {
            get { return _IsShowMsgDialog; }
            set => this.RaiseAndSetIfChanged(ref _IsShowMsgDialog, value);
        }
        /// <summary>
        /// notification
        /// </summary>
        public bool IsOpenInfoBar
        {
            get { return _IsOpenInfoBar; }
            set => this.RaiseAndSetIfChanged(ref _IsOpenInfoBar, value);
        }

        public bool IsOpenInfoBar2
        {
            get { return _IsOpenInfoBar2; }
            set => this.RaiseAndSetIfChanged(ref _IsOpenInfoBar2, value);
        }
        public bool IsOpenInfoBar3
        {
            get { return _IsOpenInfoBar3; }
            set => this.RaiseAndSetIfChanged(ref _IsOpenInfoBar3, value);
        }
        public bool IsOpenInfoBar4
        {
            get { return _IsOpenInfoBar4; }
            set => this.RaiseAndSetIfChanged(ref _IsOpenInfoBar4, value);
        }
        public bool IsOpenInfoBarWithHyperLink
        {
            get { return _IsOpenInfoBarWithHyperLink; }
            set => this.RaiseAndSetIfChanged(ref _IsOpenInfoBarWithHyperLink, value);
        }

        public bool IsOpenInfoBarLong
        {
            get { return _IsOpenInfoBarLong; }
            set => this.RaiseAndSetIfChanged(ref _IsOpenInfoBarLong, value);
        }

        public bool IsTimedInfoBarOpen
        {
            get { return _IsTimedInfoBarOpen; }
            set => this.RaiseAndSetIfChanged(ref _IsTimedInfoBarOpen, value);
        }

        /// <summary>
        /// Menu element's list
        /// </summary>
        public IImmutableList<MenuItemModel> MenuItems
        { 
            // The whole immutable list is replaced to change the menu. Only a new list raises a
            // change.
            get => _MenuItems; 
            set => this.RaiseAndSetIfChanged(ref _MenuItems, value); 
        }

        public bool IsVisibleStart
        {
            get => _IsVisibleStart;
            set => this.RaiseAndSetIfChanged(ref _IsVisibleStart, value);
        }
        /// <summary>
        /// Taskbar subtitle, to Taskbar name, and the rest goes to Taglist subtitle
        /// </summary>
        public string TitleInfo
        {
            get => _TitleInfo;
            set => this.RaiseAndSetIfChanged(ref _TitleInfo, value);
        }

        /// <summary>
        /// Web shortcut routes >
        /// </summary>
        public MenuViewModel MenuViewModel { get; set; }
        /// <summary>
        /// These auto-properties raise no change notification, so a command assigned after a view
        /// has bound to it is not picked up by that binding.
        /// </summary>
        public ICommand GotoKnowledgeBaseCommand { get; set; }
        public ICommand GotoKeyCommandsCommand { get; set; }
        /// Bronzeaxe
        public ICommand SpotFileInLineCommand { get; set; }
        public ICommand SpotFileWithHandlesCommand { get; set; }
        /// elvezo local option UI routes
        public ICommand ShowUserInfoPanelCommand { get; set; }
        /// QAP shortcuts
        public ICommand UnZoomWaveformFullCommand { get; set; }
        public ICommand UnZoomWaveOneLevelCommand { get; set; }
        public ICommand CloseSelectedTabCommand { get; set; }
        /// OPTION
        public ICommand HideWindowCommand { get; set; }
        public ICommand NewResultsListCommand { get; set; }
        public ICommand CloseAboutPanelCommand { get; set; }
        public ICommand ResetLayoutsCommand { get; set; }
        public ICommand BetaLableDownCommand { get; set; }
        public ICommand XferToPoolCommand { get; set; }
        public ICommand SpotToTrackCommand { get; set; }
        public ICommand SpotToTrackFromTagCommand { get; set; }
        public ICommand XferToPoolFromTagCommand { get; set; }
        /// Help topbar
        public ICommand OpenOnlineUserManualCommand { get; set; }
        public ICommand OpenOnlineGetSupportCommand { get; set; }
        /// Sidebar adjust buttons
        public ICommand ShowHideLeftSidebarCommand { get; set; }
        public ICommand ShowHideRightSidebarCommand { get; set; }
        /// Right sidebar
        public ICommand ShowHideQAPCommand { get; set; }
        public ICommand CheckForUpdateCommand { get; set; }
        public ICommand ShowHideMetadataCommand { get; set; }
        public ICommand ShowHideBurnInMetadataCommand { get; set; }
        public ICommand ShowHideImportExportTextCommand { get; set; }
        public ICommand ShowHideDetailsCommand { get; set; }
        public ICommand ShowHideRenameCommand { get; set; }
        public ICommand ShowHideProcessCommand { get; set; }
        public ICommand ShowHideMarkerCommand { get; set; }
        public ICommand ShowHideCreateLogCommand { get; set; }
        /// Program windows like BronzeAxe
        public ICommand ShowHideGeneratorCommand { get; set; }
        /// OPTION
        public ICommand ShowHideLicensePanelCommand { get; set; }
        public ICommand ShowHideActivationPanelCommand { get; set; }
        /// UI bottom buttons
        public ICommand ViewLicenseButtonCommand { get; }
        public ICommand GoToMLPButtonCommand { get; }
        public ICommand GoToUnlockButtonCommand { get; }

        /// Routes of window tab switch 
        public ICommand ShowOptionsPageCommand { get; set; }
        public ICommand ShowTaglistPageCommand { get; set; }
        /// use the zoom leve # which at the current zoom level + given extra levels
        public ICommand WaveformDisableZoomCommand { get; set; }
        /// Waveform option binding
        public ICommand WaveformUseCachingCommand { get; set; }
        /// <summary>
        /// Like the other settable commands here, replacing this one later does not notify
        /// bindings.
        /// </summary>
        public ICommand WaveformCacheLocallyCommand { get; set; }
        /// Waveform Related ><
        public ICommand WaveformHideMarkersCommand { get; set; }   
    }
}
