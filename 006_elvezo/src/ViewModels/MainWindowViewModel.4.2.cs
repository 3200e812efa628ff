/*
 * Implements the main window's command handlers: dock grip visibility by edition, playback-related
 * shortcuts, routing of the Delete key, a streamed sound download, creating an import from another
 * database, database backups, and scans for duplicate and offline media. Commands that touch the
 * database first call IsDBProcessing, so they do not overlap an import or cloud pack operation.
 * Long scans and copies run on RxApp.TaskpoolScheduler and post dialog, message and tree updates
 * back through RxApp.MainThreadScheduler or Utils.UIThread. OnPitchDirection and OnSetPitch share
 * the bPitch flag, so the direction must be set before the pitch value is applied.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reactive.Concurrency;
using System.Text.Json;
using System.Threading;
using Avalonia;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Dock.Model.Controls;
using Dock.Model.Core;
using ReactiveUI;
using elvezo.Database;
using elvezo.Database.Domain.Constants;
using elvezo.Database.Domain.Entities;
using elvezo.Database.Infrastructure.Partitions;
using elvezo.Database.Providers;
using elvezo.Helper;
using elvezo.MenuBinding;
using elvezo.Model.Constants;
using elvezo.Model.Enum;
using elvezo.Models;
using elvezo.Models.Options;
using elvezo.Services;
using elvezo.Theme.Controls.TreeDataGrid;
using elvezo.Theme.UI.Controls;
using elvezo.ViewModels.Docks;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Options;
using elvezo.ViewModels.Tools;
using elvezo.Views;
using elvezo.Views.Documents;
using elvezo.Views.Options;
using SourceGit.NodeTree.Scaffolding;
using SourceGit.NodeTree.Services;

namespace elvezo.ViewModels;

public partial class MainWindowViewModel : ReactiveObject
{
    /// <summary>
    /// Initialize the dock in the desired state.
    /// </summary>
    public void InitializeDock(bool isVisible = false)
    {
        // The dock factory supplies both the root tool docks and the four named docks whose grips
        // are toggled below.
        var dock = (elvezoFactory?)Instance?.Factory;

        // Only editions at or above ISB_PLUS honour isVisible; the enum values are compared as
        // ints, so this depends on the numeric order of VersionControl.
        if ((int)this.Version >= (int)VersionControl.ISB_PLUS)
        {
            // Only root controls that are IToolDock change; other root entries keep their grip
            // mode.
            foreach (var item in dock.VisibleRootControls.Keys)
            {
                if (item is IToolDock toolDock)
                {
                    toolDock.GripMode = isVisible ? GripMode.Visible : GripMode.Hidden;
                }
            }
            // The four named docks are set explicitly in addition to the loop, so they follow
            // isVisible even if they are not root keys.
            dock.QAPDock.GripMode = isVisible ? GripMode.Visible : GripMode.Hidden;
            dock.WaveformDock.GripMode = isVisible ? GripMode.Visible : GripMode.Hidden;

            dock.NodeTreeDock.GripMode = isVisible ? GripMode.Visible : GripMode.Hidden;
            dock.DetailsDock.GripMode = isVisible ? GripMode.Visible : GripMode.Hidden;
        }
        else
        {
            // Lower editions ignore isVisible and always hide every grip.
            foreach (var item in dock.VisibleRootControls.Keys)
            {
                if (item is IToolDock toolDock)
                {
                    toolDock.GripMode = GripMode.Hidden;
                }
            }
            dock.QAPDock.GripMode = GripMode.Hidden;
            dock.WaveformDock.GripMode = GripMode.Hidden;
            dock.NodeTreeDock.GripMode = GripMode.Hidden;
            dock.DetailsDock.GripMode = GripMode.Hidden;
        }
    }

    /// <summary>
    /// Playback is paused before anything else; if an import or cloud pack job is running, the
    /// import window is not opened and IsDBProcessing shows the reason.
    /// </summary>
    public void ImportFiles(string[] paths, bool isNASDriveFolder = false)
    {
        SoundPlayer.Instance.Pause();
        if (this.IsDBProcessing())
            return;

        ShowImportWindow(paths, null, isNASDriveFolder);
    }

    /// <summary>
    /// Returns true while an import or cloud pack operation is running; pass isMsg false to check
    /// without showing a message. If both flags are set, both messages are shown.
    /// </summary>
    public bool IsDBProcessing(bool isMsg = true)
    {
        if (IsImporting & isMsg)
            Utils.ShowMessage(LogEventType.ERROR, "Importing in Progress:",
                "Please wait till it's completed before running another database related function..");

        if (IsCloudPackProcessing & isMsg)
            Utils.ShowInfoMessage(LogEventType.WARNING, "CloudPack Add/Remove:",
                "Wait until the current operation is completed and try again", 0, false);

        return IsImporting || IsCloudPackProcessing;
    }

    /// <summary>
    /// Sets the direction that OnSetPitch applies: "-" makes later pitch values negative and "+"
    /// positive; any other argument leaves bPitch as it was.
    /// </summary>
    private void OnPitchDirection(string arg)
    {
        if (arg == "-")
        {
            bPitch = true;
            Utils.SetMark("Pitch Set Negative");
        }
        else if (arg == "+")
        {
            bPitch = false;
            Utils.SetMark("Pitch Set Positve");
        }
    }

    /// <summary>
    /// Does nothing unless a sound is selected, the argument parses as an int, file info exists and
    /// a results row has been clicked.
    /// </summary>
    private void OnSetPitch(string arg)
    {
        if (ResultsViewModel.Instance.SelectedSound == null || ResultsViewModel.Instance.SelectedSounds.Count == 0)
            return;

        var bIsValid = int.TryParse(arg, out var pitch);
        if (bIsValid)
        {
            var fileInfo = GetFileInfo();
            if (fileInfo == null || !IsResultsRowClicked)
                return;

            long sampleRate = 0L;
            PitchSliderViewModel.Instance.IsPitchSliderMode = null;
            // Outside the Results tab the sample rate comes from the details view, otherwise from
            // the file info; a rate of 0 falls back to 48000.
            if (TabState != TabStateEnum.Results)
            {
                sampleRate = DetailsSampleRate();
            }
            else
            {
                sampleRate = fileInfo.sample_rate.Value;
            }

            if (sampleRate == 0)
            {
                sampleRate = 48000;
            }

            // With a negative direction set, an argument of "3" reaches the slider as -3; "0"
            // stays 0 either way.
            if (!bPitch)
            {
                PitchSliderViewModel.Instance.SetSliderPitch(pitch);
            }
            else
            {
                pitch *= -1;
                PitchSliderViewModel.Instance.SetSliderPitch(pitch);
            }

            // Only a pitch of 0 gives the mark the text "Pitch Reset"; any other value passes the
            // initial text unchanged.
            string msg = "";
            if (pitch == 0)
            {
                msg = "Pitch Reset";
            }

            Utils.SetMark(msg);
        }
    }

    /// <summary>
    /// Bookmarks the current search: the field names are joined with spaces (fields "name" and
    /// "desc" become "name desc") and stored with a new list of the current search blocks.
    /// </summary>
    void OnAddFavoriteSearchBlock()
    {
        var searchFields = String.Join(" ", SearchBarViewModel.Instance.GetSearchFields());

        var searchWord = SearchBarViewModel.Instance.SearchWord;
        // IsNullOrWhiteSpace also covers null and empty, so a blank search word is never
        // bookmarked.
        if (string.IsNullOrEmpty(searchWord)  ||  String.IsNullOrWhiteSpace(searchWord))
            return;

        NodeTreeViewModel.Instance.FavoriteSearches.Add(searchFields, searchWord, SearchBarViewModel.Instance.SearchBlocks.ToList());

        Utils.ShowInfoMessage(LogEventType.INFORMATION, " Search Bar Bookmarked:",
            "The current search with it's blocks was just added to the Favorites Node");
    }

    private void OnUnZoomWaveOneLevel()
    {
        // While a download is running, the cloud progress rectangle is made visible again before
        // the zoom level changes.
        if (isDownloading)
        {
            WaveformViewModel.Instance.IsRectCloudProgressVisible = true;
        }
        
        WaveformViewModel.Instance.UnZoomWaveOneLevel();
    }

    private void OnUnZoomWaveformFull()
    {
        WaveformViewModel.Instance.UnZoomWaveformFull();
    }

    /// <summary>
    /// Routes the Delete command to the focused dockable; with nothing focused it does nothing.
    /// </summary>
    private void OnDeleteCommand()
    {
        var fd = elvezoFactory.Instance.FocusedDockable;
        if (fd == null)
            return;

        switch (fd)
        {
            case OptionsViewModel:
                // On the options page, the removal depends on the last opened tab; any other tab
                // ignores the command.
                var selectedOptionTab = elvezoOptions.Instance.MainOption.LastOpenedOptionTab;
                if (selectedOptionTab == OptionTabs.ManageDatabase)
                {
                    ManageDBOptionViewModel.Instance.OnRemoveDatabase();
                }
                else if (selectedOptionTab == OptionTabs.AutoComplete)
                {
                    AutoCompleteOptionViewModel.Instance.OnRemove();
                }
                else if (selectedOptionTab == OptionTabs.Thesaurus)
                {
                    ThesaurusOptionViewModel.Instance.OnRemoveUserThesaurusFromDatagrid();
                }
                break;

            case TaglistViewModel tlvm:
                tlvm.OnRemoveTaglist();
                break;

            case RenameViewModel rvm:
                // The rename view deletes a preset only when its IdxTabCtrl is 1.
                if (rvm.IdxTabCtrl == 1)
                {
                    rvm.OnDeletePresetCommand();
                }
                break;
            
            
            case MarkersViewModel mvm:
                mvm.OnRemoveMarkerItem();
                break;
            
            
            // Any other focused dockable deletes the selected waveform region.
            default:
                DelSelectedRegion();
                break;
        }
    }

    /// <summary>
    /// Downloads the FLAC file, or the OGG file when isOgg is set, of the single selected PSE sound
    /// into the app's cloud folder, with a progress bar and a cancel button. It returns without
    /// calling completedAction unless exactly one sound is selected and it is a PSESoundViewModel.
    /// completedAction receives (true, filePath) on success, (false, "cancelled") on cancel, or
    /// (false, error message) on failure.
    /// </summary>
    async void DownloadPSESound(bool isOgg, bool isFromTransfer = false, Action<bool, string>? completedAction = null)
    {
        if (ResultsViewModel.Instance.SelectedSounds.Count == 1)
        {
            PSESoundViewModel sqvm = ResultsViewModel.Instance.SelectedSounds[0] as PSESoundViewModel;
            if (sqvm != null)
            {
                SoundPlayer.Instance.Pause();
                Utils.ClearWaveform();
                Utils.ClearWaveformLabel();

                // Clearing bIsDrawn together with the waveform and its label marks the current
                // waveform as not drawn.
                Instance.bIsDrawn = false;

                var folderPath = appDataCloud;
                var objectStoragePath = sqvm.flacUrl;
                if (isOgg)
                    objectStoragePath = sqvm.oggUrl;

                // The local file name comes from the URL, so an earlier download of the same URL
                // is overwritten (FileMode.Create truncates).
                var fileName = Helper.Utils.GetFilenameFromUrl(objectStoragePath);

                Directory.CreateDirectory(folderPath);
                var filePath = Path.Combine(folderPath, fileName);

                string fileInfo = "File Name: " + fileName;
                var progressType = ProgressType.DOWNLOADING;
                var title = "Downloading...";

                // The token source lives in a field so the cancel button's command can reach it;
                // the finally block disposes it and sets it to null, so a late cancel click goes
                // through the null-conditional call.
                _pseDownloadCancellationSource = new CancellationTokenSource();
                var cancellationToken = _pseDownloadCancellationSource.Token;
                // The cancel command only signals the token; the read loop notices it on the next
                // chunk.
                var infobar = Utils.ShowProgressInfoBar(progressType, title, fileInfo, true, true, ReactiveCommand.Create(() =>
                {
                    Helper.Utils.DeepLogWrite("PSE Download: User requested cancellation");
                    _pseDownloadCancellationSource?.Cancel();
                }));
                infobar.ProgressMin = 0;
                infobar.ProgressMax = 100;
                infobar.ProgressValue = 0;
                infobar.IsVisibleCloseButton = false;
                infobar.IsVisibleCancelButton = true;
                var sw = new Stopwatch();
                sw.Start();
                var startTime = sw.ElapsedMilliseconds;
                string error = "";
                bool wasCancelled = false;

                try
                {
                    // Setup progress reporting
                    var progress = new Progress<double>(percent =>
                    {
                        if (!cancellationToken.IsCancellationRequested)
                        {
                            infobar.ProgressText = $"Percent: {percent:F2}%";
                            infobar.ProgressValue = percent;
                        }
                    });

                    using var client = new HttpClient();
                    // ResponseHeadersRead returns once the headers arrive, so the body is streamed
                    // in chunks instead of being buffered in memory; EnsureSuccessStatusCode
                    // throws HttpRequestException for a non-success status, which is handled
                    // below.
                    using var response = await client.GetAsync(objectStoragePath, HttpCompletionOption.ResponseHeadersRead);
                    response.EnsureSuccessStatusCode();

                    // ContentLength is null when the server sends no length; in that case no
                    // progress is reported and the bar stays at 0.
                    var totalBytes = response.Content.Headers.ContentLength;

                    await using var contentStream = await response.Content.ReadAsStreamAsync();
                    await using var fileStream = new FileStream(
                        filePath,
                        FileMode.Create,
                        FileAccess.Write,
                        FileShare.None,
                        bufferSize: 8192,
                        useAsync: true
                    );

                    var buffer = new byte[8192];
                    long totalRead = 0;
                    int bytesRead;

                    // Copies in 8192-byte chunks; with a 65536-byte body, after 16384 bytes the
                    // reported percent is 16384 / 65536 * 100 = 25.
                    while ((bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        // Check cancellation before each chunk
                        cancellationToken.ThrowIfCancellationRequested();

                        await fileStream.WriteAsync(buffer, 0, bytesRead);
                        totalRead += bytesRead;

                        if (progress != null && totalBytes.HasValue)
                        {
                            double percent = (double)totalRead / totalBytes.Value * 100;
                            progress.Report(percent);
                        }

                        // Additional check after write (for slow networks)
                        if (cancellationToken.IsCancellationRequested)
                        {
                            Helper.Utils.DeepLogWrite("PSE Download: Cancellation detected during write");
                            cancellationToken.ThrowIfCancellationRequested();
                        }
                    }

                    await fileStream.FlushAsync();
                    fileStream.Close();
                    contentStream.Close();

                    // Update file paths if from transfer
                    if (isFromTransfer && !isOgg)
                    {
                        sqvm.folder = (sqvm.flacUrl != null && sqvm.flacUrl.Length > 0) ? sqvm.flacUrl : sqvm.previewUrl;
                        sqvm.path = (sqvm.flacUrl != null && sqvm.flacUrl.Length > 0) ? sqvm.flacUrl : sqvm.previewUrl;
                    }
                }
                catch (OperationCanceledException)
                {
                    wasCancelled = true;
                    Helper.Utils.DeepLogWrite("PSE Download: Operation was cancelled");
                    
                    // Clean up partial download
                    try
                    {
                        if (File.Exists(filePath))
                        {
                            File.Delete(filePath);
                            Helper.Utils.DeepLogWrite($"PSE Download: Cleaned up partial file: {filePath}");
                        }
                    }
                    catch (Exception cleanupEx)
                    {
                        Helper.Utils.LogWrite(LogEventType.WARNING, $"Failed to clean up partial download: {cleanupEx.Message}");
                    }
                    
                    error = "Download was cancelled by user";
                }
                catch (HttpRequestException httpEx)
                {
                    error = $"Network error: {httpEx.Message}";
                    Helper.Utils.LogWrite(LogEventType.ERROR, $"PSE Download HTTP error: {httpEx.Message}");
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                    Helper.Utils.LogWrite(LogEventType.ERROR, $"PSE Download error: {ex.Message}");
                }
                finally
                {
                    // Runs for every outcome: success, cancel and failure alike hide the bar and
                    // report.
                    _pseDownloadCancellationSource?.Dispose();
                    _pseDownloadCancellationSource = null;
                    
                    infobar.Hide();
                    var endTime = sw.ElapsedMilliseconds;
                    var totalTime = endTime - startTime;

                    // The message is shown on the UI thread; cancel is checked first because the
                    // cancel path also fills error. The elapsed time is in milliseconds from the
                    // stopwatch.
                    Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                    {
                        string msg;
                        if (wasCancelled)
                        {
                            msg = $"'{fileName}' Download Cancelled";
                            Utils.ShowInfoMessage(LogEventType.WARNING, "Download Cancelled", msg, 3000);
                        }
                        else if (error.Length > 0)
                        {
                            msg = $"'{fileName}' Download Failed: {error}";
                            Utils.ShowInfoMessage(LogEventType.ERROR, "Download Failed", msg, 5000);
                        }
                        else
                        {
                            msg = $"'{fileName}' Download Completed! ({totalTime} ms)";
                            Utils.ShowInfoMessage(LogEventType.INFORMATION, "Download Completed", msg, 3000);
                        }

                        // Only downloads not started from a transfer write the result onto the
                        // waveform label.
                        if (!isFromTransfer)
                        {
                            Utils.SetWaveformLabel(msg);
                        }
                    });

                    // Call completed action with appropriate status
                    if (completedAction != null)
                    {
                        bool success = !wasCancelled && error.Length == 0;
                        string result = wasCancelled ? "cancelled" : (success ? filePath : error);
                        completedAction(success, result);
                    }
                }
            }
        }
    }

    private void OnSelectAllRecords()
    {
        // Select-all applies only while the Results tab is active.
        if (TabState == TabStateEnum.Results)
            ResultsViewModel.Instance.SelectAllRecords();
    }

    /// <summary>
    /// Creates an "Import" node from another .db file: the user picks the file and a name, then on
    /// the task pool the node is added to the current database and the source's sounds are copied
    /// into it in batches. When the copy ends, the new node is expanded and shown in the results.
    /// </summary>
    public async void OnCreateImportFromDB()
    {
        if (Instance.IsDBProcessing())
            return;

        soundPlayer.Pause();
        var storageProvider = Views.MainWindow.Instance.StorageProvider;
        var options = new FilePickerOpenOptions
        {
            AllowMultiple = false,
            FileTypeFilter = new List<FilePickerFileType>
            {
                new FilePickerFileType("Database File")
                {
                    Patterns = ["*.db"]
                }
            }
        };
        var fileList = await storageProvider.OpenFilePickerAsync(options);
        if (fileList == null || fileList.Count == 0)
            return;

        // Path.AbsolutePath is URI-escaped (a space appears as %20), so it is unescaped to get a
        // file system path.
        var selectedFilePath = Uri.UnescapeDataString(
            fileList[0].Path.AbsolutePath);
        // The suggested name is the file name without extension, passed through
        // Imports.GetUniqueName.
        var dbName = NodeTreeViewModel.Instance.Imports.GetUniqueName(
            Path.GetFileNameWithoutExtension(selectedFilePath));

        // Input File Name of Node
        string importName = await Utils.ShowInputDialog(
            "Create 'Import' from Database:",
            "Name this 'Import'",
            "/Assets/NodeTree/BHImports.svg", dbName);
        // An empty name cancels before anything is written.
        if (importName.Length == 0)
            return;

        // importId is filled on the task pool and read later by the main-thread step that expands
        // the new node.
        long importId = 0;
        long lastSoundId = 0;
        ShowWaitDialog("Creating an 'Import' from Database...", "Please wait...This may take some time..");
        Scheduler.Schedule(RxApp.TaskpoolScheduler, () =>
        {
            // The node is added first so that each copied sound can be linked to the returned
            // importId.
            var destProvider = new PartitionedDbProvider(App.CurrentDbFilePath);
            var newnodeDB = new Database.Domain.Entities.NodeDb
            {
                name = importName,
                status = (int)NodeTreeItemMenuType.IMPORT,
                last_active = DateTime.Now,
                file_path = selectedFilePath
            };
            importId = destProvider.AddNodeDb(newnodeDB);

            // Attach the source DB temporarily
            var sourceDataProvider = new PartitionedDbProvider(DBUtils.TestDatabase(selectedFilePath));
            Database.Domain.Entities.Sound sound = null;
            List<Database.Domain.Entities.Sound> foundSounds = new List<Database.Domain.Entities.Sound>();
            // The first batch is fetched into sound before the loop; rT1 from this call can stop
            // the copy before any batch is written.
            var result = sourceDataProvider.GetNewSound(ref sound, 100);
            bool isFinish = false;

            // Loops until rT1 is set, rT2 from GetNewSoundNext reports the end, or the app is
            // exiting; an empty batch also ends it.
            while (!result.rT1 && !isFinish && !App.AppExit)
            {
                foundSounds.AddRange(sound.Item2);

                if (foundSounds.Count == 0)
                    break;

                // Each batch is written and cleared before the next fetch, so only one batch is
                // held in memory at a time.
                destProvider.AddSoundsNoCount(foundSounds, importId, (int)NodeTreeViewSelectedType.ALL,
                    false, null, true);
                foundSounds.Clear();

                // Fetch next batch from source
                result = sourceDataProvider.GetNewSoundNext(ref sound);
                isFinish = result.rT2;
            }

            // The list is cleared after every write, so this only writes sounds left over if the
            // loop exited between adding and writing.
            if (foundSounds.Count > 0)
            {
                destProvider.AddSoundsNoCount(foundSounds, importId, (int)NodeTreeViewSelectedType.ALL,
                    false, null, true);
                foundSounds.Clear();
            }

            // Refresh Last Search Node
            NodeTreeViewModel.Instance.LastSearch.LoadSearchRecords();
            // Refreshing the last search, the sound count and the results flag makes the new
            // sounds show up elsewhere in the UI.
            App.LicenseSoundCount = OwnershipService.GetCount();
            App.IsUpdateResultsList = true;

            Utils.CommonReinitialize();
            HideWaitDialog();

            Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
            {
                // Walks the Imports tree through Children and expands nodes whose Id equals
                // importId, then switches the results view to that import.
                NodeTreeViewModel.Instance.TreeDG.ExpandNodes(
                    TreeHelper.Walk(NodeTreeViewModel.Instance.Imports.Items,
                        x => x.Children), v => v.Id == importId);
                NodeTreeViewModel.Instance.ResultViewTypeChanged((int)NodeTreeItemMenuType.IMPORT, importId);
            });
        });
    }

    private void OnHideWindow()
    {
    }

    private void OnCloseSelectedTab()
    {
        ResultListDocumentDock.Instance.RemoveActivatedDocument();
    }

    void OnBuyNow(PointerPressedEventArgs args)
    {
        elvezo.Helper.Utils.OpenUrl("https://vendor.example/buy-stuff/");
    }

    private void OnNewResultsList()
    {
        // Opening another results list requires an edition strictly above ISB_NORMAL.
        if ((int)this.Version > (int)VersionControl.ISB_NORMAL)
        {
            MainMenuService.Instance.Documents_Results.Command?.Execute("result");
        }
    }

    void OnBetaLabelDown(PointerPressedEventArgs e)
    {
    }

    void OnGotoUnlock()
    {
        Utils.OpenUrl("https://vendor.example/unlock/");
    }

    /// <summary>
    /// Opens the purchase page while the buy banner is visible, the unlock page while the upgrade
    /// banner is visible, and the account licenses page otherwise; buy takes precedence.
    /// </summary>
    void OnGotoMLP()
    {
        if (this.IsVisibleBuyNow)
        {
            Utils.OpenUrl("https://vendor.example/buy-stuff/");
        }
        else if (this.IsVisibleUpgradeNow)
        {
            Utils.OpenUrl("https://vendor.example/unlock/");
        }
        else
        {
            Utils.OpenUrl("https://vendor.example/my-account/my-licenses/");
        }
    }

    void OnViewLicense()
    {
        // Waits 200 ms on the task pool, then on the main thread opens the license panel, shows
        // the overlay and selects tab index 4.
        _ = Scheduler.Schedule(RxApp.TaskpoolScheduler, () =>
        {
            Thread.Sleep(200);

            Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
            {
                ShowHideLicensePanelCommand.Execute(null);
                IsVisibleOverlay = true;

                LicenseWindowViewModel.Instance.SelectedTabIndex = 4;
            });
        });
    }

    void OnForceShowAllRecords()
    {
        ResultsViewModel.Instance.DoSearch(true);
    }

    void OnShowFolderContents()
    {
        ResultsViewModel.Instance?.ShowFolderContents(null);
    }

    void OnUndelRegionOneLevel()
    {
        UnDelRgnOneLevel();
    }

    void OnSaveWaveform1()
    {
        WaveformViewModel.Instance.OnSaveButtonsClick(1);
    }
    void OnSaveWaveform2()
    {
        WaveformViewModel.Instance.OnSaveButtonsClick(2);
    }

    void OnTrimDestructively()
    {
        // Trimming runs only while the yellow in-marker is visible or the waveform is zoomed.
        if (WaveformViewModel.Instance.mrkInYellowVisible ||
            WaveformViewModel.Instance._zoomed)
        {
            TrimDestructively();
        }
    }

    void OnRedrawWaveform()
    {
        // bDownloadingCacheFile is cleared before the redraw.
        bDownloadingCacheFile = false;
        WaveformViewModel.Instance.WaveformRedraw();
        Utils.SetMark("WF Cache Refreshed");
    }

    void OnPlayPause()
    {
        // Ignored while Utils.HasFocus is set.
        if (Utils.HasFocus)
            return;

        // On the first press after bFirstIndex is set, the current results row is loaded as a
        // local file instead of starting playback; later presses start or stop the transport.
        if (bFirstIndex)
        {
            bFirstIndex = false;

            TabState = TabStateEnum.Results;
            isLocalCloud = false;
            var fileInfo = GetFileInfo();
            this.IsPreviewCloud = false;
            this.dgdGlobalRowChanged(fileInfo);
            return;
        }

        TransportStartStop();
    }

    /// <summary>
    /// Backs up a database file at most once per KeepLastDays, and only when weekly backups are
    /// enabled. A missing or empty path returns at once. The target is the default folder, or the
    /// server folder for server databases; when a custom location is selected and BackupPath is
    /// set, that folder (with a "Server" subfolder for server databases) is used and created if
    /// needed.
    /// </summary>
    public static void BackupDatabase(string filePath, bool isServerDB = false)
    {
        if (filePath == null || filePath.Length == 0 || !File.Exists(filePath))
            return;

        ManageDatabaseOption manageDatabaseOption = elvezoOptions.Instance.ManageDatabaseOption;
        BackupHistoryOption backupHistory = elvezoOptions.Instance.BackupHistory;
        string backupPath = Helper.Utils.GetBackupDatabaseFolder();
        if (isServerDB)
            backupPath = Helper.Utils.GetBackupServerDatabaseFolder();
        if (manageDatabaseOption.SelectedLocationIdx > 0)
        {
            if (manageDatabaseOption.BackupPath == null || manageDatabaseOption.BackupPath.Length == 0)
            {
                backupPath = Helper.Utils.GetBackupDatabaseFolder();
                if (isServerDB)
                    backupPath = Helper.Utils.GetBackupServerDatabaseFolder();
            }
            else
            {
                backupPath = manageDatabaseOption.BackupPath;
                if (isServerDB)
                    backupPath = Path.Combine(manageDatabaseOption.BackupPath, "Server");
                if (!Directory.Exists(backupPath))
                {
                    try
                    {
                        Directory.CreateDirectory(backupPath);
                    }
                    catch
                    {
                        // If the custom backup folder cannot be created, the backup is skipped
                        // without a message.
                        return;
                    }
                }
            }
        }

        if (!manageDatabaseOption.IsWeeklyDatabaseBackups)
            return;

        // History entries are matched on the exact path string; any recent match is enough to
        // skip.
        var history = backupHistory.BackupHistory.Where(x => x.DBPath == filePath).ToList();
        if (history != null && history.Count > 0)
        {
            foreach (var item in history)
            {
                int keepDays = manageDatabaseOption.KeepLastDays;
                DateTime dateNow = DateTime.Now;
                // TimeSpan.Days counts whole days only: with KeepLastDays 7, a backup 6 days 23
                // hours old gives 6 < 7 and skips, while one 7 days old lets the backup run.
                if ((dateNow - item.BackupDate).Days < keepDays)
                    return;
            }
        }

        DBUtils.BackupDatabase(filePath, backupPath);
        // The first history entry for this path gets the new date, or a new entry is added, and
        // the history is then saved.
        var selectedItem = backupHistory.BackupHistory.Where(x => x.DBPath == filePath).FirstOrDefault();
        if (selectedItem == null)
            backupHistory.BackupHistory.Add(new BackupHistory()
            {
                DBPath = filePath,
                BackupDate = DateTime.Now
            });
        else
            selectedItem.BackupDate = DateTime.Now;

        elvezoOptions.Instance.SaveBackupHistory();
    }

    void OnShowHideLicensePanel()
    {
        // Shows the beta page until IsGotIt is set, and the license page after that, before
        // opening the window.
        if (!LicenseWindowViewModel.Instance.IsGotIt)
        {
            LicenseWindowViewModel.Instance.OnGotoBeta();
        }
        else
        {
            LicenseWindowViewModel.Instance.OnGotoLicense();
        }

        ShowLicenseWindow();
    }

    /// <summary>
    /// Pair with HideWaitDialog: this hides the cancel button and sets the progress bar, and
    /// HideWaitDialog sets both back to visible.
    /// </summary>
    public void ShowWaitDialog(string title, string msg, bool isShowProgressBar = false)
    {
        soundPlayer.Pause();
        IsVisibleCancelButton = false;
        IsVisibleProgressBar = isShowProgressBar;
        ShowProgressDialog(title, msg, "", isShowProgressBar);
    }

    public void HideWaitDialog()
    {
        HideProgressDialog();
        IsVisibleCancelButton = true;
        IsVisibleProgressBar = true;
    }

    /// <summary>
    /// Handles the remove duplicate records command.
    /// </summary>
    private void OnRemoveDuplicateRecords()
    {
        if (Instance.IsDBProcessing())
            return;

        soundPlayer.Pause();

        string title = "Detecting Duplicate Media:";
        string msg = "Scanning Records...";
        bool isCancel = false;
        // The cancel callback sets isCancel, which the background loop checks at the start of each
        // row.
        ShowProgressDialog(title, msg, "scanning...", false, () =>
        {
            // User pressed Cancel
            isCancel = true;
        });
        this.ProgressDialogIsEnableCancel = false;
        var dbProvider = ((App)Application.Current).GetDBProvider();

        var duplicateIds = new List<long>();
        Scheduler.Schedule(RxApp.TaskpoolScheduler, () =>
        {
            // Loads every row, then runs one folder and filename query per row, so the scan costs
            // one query per record.
            var list = App.SqlConnection.Query<Sound>(TableConstants.SqlAllColumns).ToList();
            for (int i = 0; i < list.Count; i++)
            {
                if (isCancel)
                    break;

                var objs = App.SqlConnection.Query<Sound>(
                    "SELECT * FROM SOUNDS Where folder = ? AND filename = ?",
                    list[i].folder, list[i].filename
                ).ToList();

                if (objs.Count > 0)
                {
                    // Test Duplicate File which has same hash.
                    var dupFilteredObjs = objs.Where(x => x.hash == list[i].hash && x.id > list[i].id).ToList();
                    if (dupFilteredObjs.Count > 0)
                    {
                        duplicateIds.AddRange(dupFilteredObjs.Select(x => x.id));
                        foreach (var value in dupFilteredObjs)
                        {
                            Helper.Utils.DeepLogWrite($"Duplicate Media:{value.folder}{value.filename}");
                        }
                    }
                }

                // With 200 rows, after row index 49 the bar shows (49 + 1) * 100 / 200 = 25 and
                // the message says 150 remain.
                int progress = (i + 1) * 100 / list.Count;
                if (list.Count > 0)
                    msg = $"Remaining Records: {list.Count - (i + 1)}";

                Utils.UIThread(() =>
                    Instance.BarProgress?.UpdateProgressValue(progress, msg));
            }

            // Check if user cancelled during the operation
            if (isCancel)
            {
                Scheduler.Schedule(RxApp.MainThreadScheduler,
                    () => { Instance.BarProgress.HideDialog(); });
                return;
            }

            Helper.Utils.DeepLogWrite($"Total Duplicate Media:{duplicateIds.Count}");

            Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
            {
                Instance.BarProgress?.HideDialog();

                // In result browser mode the sounds and links tables are cleaned on DbConnection;
                // otherwise each partition's sound table and its links_{Id} table on
                // ImportDbConnection. The ids travel as a single JSON array parameter that
                // SQLite's json_each expands.
                if (ResultsViewModel.Instance.IsResultBrowser)
                {
                    dbProvider.DbConnection.ExecuteScalar<string, Sound?>(
                        "DELETE FROM sounds WHERE id IN (Select value FROM json_each(?))",
                        JsonSerializer.Serialize(duplicateIds));

                    // Remove Invalid Links error for certain configuration.
                    dbProvider.DbConnection.ExecuteScalar<string, NodeLink?>(
                        "DELETE FROM links WHERE sound_id IN (SELECT value From json_each(?))",
                        JsonSerializer.Serialize(duplicateIds));
                }
                else
                {
                    var partitions = dbProvider.GetPartitions();
                    foreach (var partition in partitions)
                    {
                        dbProvider.ImportDbConnection.ExecuteScalar<string, Sound?>(
                            $"DELETE FROM {partition.TableName} WHERE id IN (Select value FROM json_each(?))",
                            JsonSerializer.Serialize(duplicateIds));

                        dbProvider.ImportDbConnection.ExecuteScalar<string, NodeLink?>(
                            $"DELETE FROM links_{partition.Id} WHERE sound_id IN (SELECT value From json_each(?))",
                            JsonSerializer.Serialize(duplicateIds));
                    }
                }

                // Refresh Last Search Node
                NodeTreeViewModel.Instance.LastSearch.LoadSearchRecords();
                App.LicenseSoundCount = OwnershipService.GetCount();
                App.IsUpdateResultsList = true;

                Utils.CommonReinitialize();
                Utils.ShowInfoMessage(LogEventType.INFORMATION, "Duplicate Records Removed",
                    "The duplicate records removed successfully");
            });
        });
    }

    /// <summary>
    /// On macOS the stored path is used; elsewhere folder and filename are combined. Both go
    /// through substPath and are then normalised by Path.GetFullPath.
    /// </summary>
    public string GetFullPath(Database.Domain.Entities.Sound sound)
    {
        if (Helper.Utils.IsMacOS())
        {
            var path3 = Instance.substPath(sound.path);
            return Path.GetFullPath(path3);
        }
        else
        {
            var folder = Instance.substPath(sound.folder);
            return Path.GetFullPath(Path.Combine(folder, sound.filename));
        }
    }

    /// <summary>
    /// Handles the show offline media command.
    /// </summary>
    public void OnShowOfflineMedia()
    {
        soundPlayer.Pause();

        string title = "Detecting Offline Media:";
        string msg = "Scanning Records...";
        Utils.ClearWaveform();
        ShowProgressDialog(title, msg, "scanning...", false, () =>
        {
            // User pressed Cancel
        });
        var dbProvider = ((App)Application.Current).GetDBProvider();
        ProgressDialogIsEnableCancel = false;
        Scheduler.Schedule(RxApp.TaskpoolScheduler, () =>
        {
            // Cloud pack sounds are loaded by id and appended, so they are checked along with the
            // library rows.
            var cloudPackIds = DBUtils.GetCloudPackSoundIds(0);
            var cloudPackSounds = dbProvider.DbConnection.Query<Database.Domain.Entities.Sound>(
                "SELECT * FROM sounds WHERE id IN (SELECT value FROM json_each(?))",
                JsonSerializer.Serialize(cloudPackIds)).ToList();

            var list = App.SqlConnection.Query<Database.Domain.Entities.Sound>(
                TableConstants.SqlAllColumns).ToList();
            list.AddRange(cloudPackSounds);

            var cloudPackList = WaveformViewModel.Instance.GetCloudPackResultList();
            for (int i = 0; i < list.Count; i++)
            {
                var sound = list[i];
                // Sounds matching an entry of the waveform's cloud pack result list by folder and
                // filename are skipped.
                if (cloudPackList.Any(x => x.folder == sound.folder && x.filename == sound.filename))
                    continue;

                if (!File.Exists(GetFullPath(sound)))
                {
                    // A missing sound already in the results has its flag changed; otherwise a new
                    // SoundViewModel is added so the offline filter can show it.
                    var oItem = ResultsViewModel.Instance.GetSoundItem(list[i].id);
                    if (oItem != null)
                    {
                        oItem.offline = (int)SoundDriveStatusEnum.Offline;
                    }
                    else
                    {
                        var item = new SoundViewModel(list[i]);
                        item.offline = (int)SoundDriveStatusEnum.Offline;
                        ResultsViewModel.Instance.Sounds.Add(item);
                    }
                }

                int progress = (i + 1) * 100 / list.Count;
                if (list.Count > 0)
                    msg = $"Remaining Records: {list.Count - (i + 1)}";

                Utils.UIThread(() =>
                    Instance.BarProgress?.UpdateProgressValue(progress, msg));
            }

            Helper.Utils.DeepLogWrite($"OnShowOfflineMedia: ListOfflineMedia Total Count:{ResultsViewModel.Instance.Sounds.Count}");

            Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
            {
                Instance.BarProgress.HideDialog();
                ResultsViewModel.Instance.DoFilter((int)FilterEnum.MOFFLINE);

                Helper.Utils.DeepLogWrite($"OnShowOfflineMedia: After DoFilter Total Count:{ResultsViewModel.Instance.SoundsView.Count}");
            });
        });
    }

    /// <summary>
    /// Handles the remove offline media command.
    /// </summary>
    public void OnRemoveOfflineMedia()
    {
        if (Instance.IsDBProcessing())
            return;

        soundPlayer.Pause();
        var dbProvider = ((App)Application.Current).GetDBProvider();

        string title = "Detecting Offline Media:";
        string msg = "Scanning Records...";
        bool isCancel = false;
        ShowProgressDialog(title, msg, "scanning...", false, () =>
        {
            // User pressed Cancel
            isCancel = true;
        });
        this.ProgressDialogIsEnableCancel = false;
        var missingIds = new List<long>();
        Scheduler.Schedule(RxApp.TaskpoolScheduler, () =>
        {
            var list = App.SqlConnection.Query<Database.Domain.Entities.Sound>(
                TableConstants.SqlAllColumns).ToList();
            var cloudPackSoundIds = DBUtils.GetCloudPackSoundIds(0);
            long librarySoundCount = list.LongCount();

            for (int i = 0; i < list.Count; i++)
            {
                if (isCancel)
                    break;

                if (!File.Exists(GetFullPath(list[i])))
                {
                    missingIds.Add(list[i].id);
                    if (cloudPackSoundIds.Contains(list[i].id))
                    {
                        DBUtils.RemoveSoundIdFromCloudPack(list[i].id);
                        // The continue also skips the progress update for that row.
                        continue;
                    }
                }

                int progress = (i + 1) * 100 / list.Count;
                if (list.Count > 0)
                    msg = $"Remaining Records: {list.Count - (i + 1)}";

                Utils.UIThread(() =>
                    Instance.BarProgress.UpdateProgressValue(progress, msg));
            }

            // Check if user cancelled during the operation
            if (isCancel)
            {
                Scheduler.Schedule(RxApp.MainThreadScheduler,
                    () => { Instance.BarProgress.HideDialog(); });
                return;
            }

            Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
            {
                Instance.BarProgress.HideDialog();
                // The result browser branch deletes by a link status filter instead of using
                // missingIds.
                if (ResultsViewModel.Instance.IsResultBrowser)
                {
                    dbProvider.DbConnection.ExecuteScalar<string, Sound?>(
                        "DELETE FROM sounds WHERE id in (SELECT sound_id FROM links WHERE status = 101)");

                    // Remove Invalid Links error for certain configuration.
                    dbProvider.DbConnection.ExecuteScalar<string, Sound?>(
                        "DELETE FROM links WHERE sound_id NOT IN (SELECT id FROM sounds) AND status = 101");
                }
                else
                {
                    // Each partition's sound table and its links_{Id} table are cleaned of the
                    // collected ids on ImportDbConnection.
                    var partitions = dbProvider.GetPartitions();
                    foreach (var partition in partitions)
                    {
                        dbProvider.ImportDbConnection.ExecuteScalar<string, Sound?>(
                            $"DELETE FROM {partition.TableName} WHERE id IN (Select value FROM json_each(?))",
                            JsonSerializer.Serialize(missingIds));

                        dbProvider.ImportDbConnection.ExecuteScalar<string, NodeLink?>(
                            $"DELETE FROM links_{partition.Id} WHERE sound_id IN (SELECT value FROM json_each(?))",
                            JsonSerializer.Serialize(missingIds));
                    }

                    App.LicenseSoundCount = OwnershipService.GetCount();
                    // The removed count is the difference of counts: 1200 rows before and 1150
                    // after logs 50.
                    var removedCount = librarySoundCount - App.LicenseSoundCount;
                    Helper.Utils.DeepLogWrite(
                        $"Library Sounds removed using Remove Offline Media: {removedCount}");

                    // Update Cloud Pack sound count
                    int cloudPackcount = DBUtils.VerifyCloudPack(0);
                    Helper.Utils.DeepLogWrite($"Cloud Pack sounds removed: {cloudPackcount}");
                }

                // Refresh Last Search Node
                NodeTreeViewModel.Instance.LastSearch.LoadSearchRecords();
                App.LicenseSoundCount = OwnershipService.GetCount();
                App.IsUpdateResultsList = true;

                Utils.CommonReinitialize();
                Utils.ShowInfoMessage(LogEventType.INFORMATION, "Offline Media Removed",
                    "The offline media records removed successfully");
            });
        });
    }

    void OnGotoManageDBOption()
    {
        if (Instance.IsDBProcessing())
            return;

        // Recording the tab before opening the options page also makes a later Delete command
        // route to database removal.
        elvezoOptions.Instance.MainOption.LastOpenedOptionTab = OptionTabs.ManageDatabase;
        elvezoFactory.Instance.ShowOptionsPage();
        OptionsView.Instance?.OptionNavigate(typeof(ManageDatabaseOptionView));
    }

    void OnCopyFile()
    {
        CopyFile(null, null);
    }

    void OnAddMarkers()
    {
        // Adds a region while the yellow in-marker is visible, otherwise a cue.
        if (WaveformViewModel.Instance.mrkInYellowVisible)
            MarkersViewModel.Instance.OnAddRegion();
        else
            MarkersViewModel.Instance.OnAddCue();
    }

    void OnAddLoopPoint()
    {
        // A loop point is added only while the yellow in-marker is visible; otherwise the command
        // does nothing.
        if (WaveformViewModel.Instance.mrkInYellowVisible)
            MarkersViewModel.Instance.OnAddLoop();
    }
}
