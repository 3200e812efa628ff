/*
 * Collects main-window command handlers that mostly read shared state (tab state, focused
 * dockable, selected sounds, edition level) and forward to singleton view models for the waveform,
 * results, search bar, node tree, options pages and license window. A few flags carry state
 * between calls: IsImporting and IsCloudPackProcessing block database work, bPitch fixes the sign
 * used by the next pitch step, and bFirstIndex makes the first play press load the selected row
 * instead of toggling playback. It also streams a selected cloud sound to disk over HTTP with
 * progress and cancellation. Database backups are throttled through a saved per-file backup
 * history.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Collections;
using System.Diagnostics;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Input;
using Dock.Model.Core;
using Dock.Model.Controls;
using Avalonia.Threading;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Dock.Avalonia.Controls;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using System.Reactive.Concurrency;

using ReactiveUI;

using elvezo.Theme;
using elvezo.Helper;
using elvezo.Theme.UI.Controls;
using elvezo.Database.Domain.Entities;

using elvezo.Models;
using elvezo.Models.Options;
using elvezo.MenuBinding;

using elvezo.Model.Enum;
using elvezo.Model.Enums;

using elvezo.Database;
using elvezo.Services;

using elvezo.Views;

using elvezo.ViewModels;
using elvezo.ViewModels.Docks;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Tools;
using elvezo.ViewModels.Options;

using elvezo.Tcp;

using elvezoOpts = elvezo.Models.elvezoOptions;
using Avalonia.Layout;
using Avalonia.Media;
using System.Net.Http;

namespace elvezo.ViewModels {
	public partial class MainWindowViewModel : ReactiveObject
	{
		/// <summary>
		/// Sets grip mode on each tool dock among the factory's visible root control keys and on
		/// the four named docks. Below Premium every grip is hidden whatever isVisible says; at
		/// Premium or above the grips follow isVisible, so a Premium call with the default false
		/// still hides them all.
		/// </summary>
		public void InitializeDock(bool isVisible = false)
		{
			var fc = (elvezoFactory?)Instance?.Factory;
			if (Version < VersionControl.Premium) {
				foreach (var item in fc.VisibleRootControls.Keys) {
					if (item is IToolDock dock)
						dock.GripMode = GripMode.Hidden;
				}
				
				// The named docks are set explicitly in addition to any tool docks found among the
				// root control keys.
				fc.QAPDock.GripMode = GripMode.Hidden;
				fc.WaveformDock.GripMode = GripMode.Hidden;
				fc.NodeTreeDock.GripMode = GripMode.Hidden;
				fc.DetailsDock.GripMode = GripMode.Hidden;
			}
			else {
				foreach (var item in fc.VisibleRootControls.Keys) {
					if (item is IToolDock dock)
						dock.GripMode = isVisible ? GripMode.Visible : GripMode.Hidden;
				}

				fc.QAPDock.GripMode = isVisible ? GripMode.Visible : GripMode.Hidden;
				fc.WaveformDock.GripMode = isVisible ? GripMode.Visible : GripMode.Hidden;
				fc.NodeTreeDock.GripMode = isVisible ? GripMode.Visible : GripMode.Hidden;
				fc.DetailsDock.GripMode = isVisible ? GripMode.Visible : GripMode.Hidden;
			}
		}

		/// <summary>
		/// Playback is paused before the guard, so it stays paused even when an import or cloud
		/// pack operation blocks the window and IsDBProcessing shows the reason.
		/// </summary>
		public void ImportFiles(string[] paths = null, bool isNASDriveFolder = false)
		{
			SoundPlayer.Instance.Pause();

			if (IsDBProcessing())
				return;

			ShowImportWindow(paths, null, isNASDriveFolder);
		}

		/// <summary>
		/// Returns true while either an import or a cloud pack add/remove is running. With isMsg
		/// true one message is shown per active flag, so both can appear; callers pass false to
		/// poll without messages.
		/// </summary>
		public bool IsDBProcessing(bool isMsg = true)
		{
			if (IsImporting && isMsg) {
				Utils.ShowMessage(LogEventType.Error, "Importing in Progress:", "Please wait till it's completed before running another database related function..");
			}

			if (IsCloudPackProcessing && isMsg) {
				Utils.ShowInfoMessage(LogEventType.Warning, "CloudPack Add/Remove:", "Wait until the current operation is completed and try again");
			}

			return IsImporting || IsCloudPackProcessing;
		}

		/// <summary>
		/// Only stores the sign in bPitch for later OnSetPitch calls: "-" makes later steps
		/// negative, "+" positive, and any other argument leaves the current sign as it is.
		/// </summary>
		private void OnPitchDirection(string? arg)
		{
			if (arg == "-") {
				bPitch = true;
				Utils.SetMark("Pitch Set Negative", true);
			}
			else if (arg == "+") {
				bPitch = false;
				Utils.SetMark("Pitch Set Positve", true);
			}
		}

		/// <summary>
		/// Parses arg as an integer pitch step and ignores non-numeric input, an empty selection, a
		/// null selected sound, or a row that was not clicked. The stored sign is applied before
		/// the slider is set: with bPitch true and arg "3", the slider receives -3.
		/// </summary>
		private void OnSetPitch(string? arg)
		{
			if (SelectedSounds.Count == 0)
				return;

			if (int.TryParse(arg, out var num)) {
				var sq = SelectedSound;
				if (sq == null || !IsResultsRowClicked)
					return;

				long sample = 0;
				// Slider mode is cleared before the new pitch is pushed to the slider.
				PitchSliderViewModel.Instance.IsPitchSliderMode = null;

				// Outside the search results tab the sample rate comes from the details pane,
				// otherwise from the selected row; a zero rate falls back to 48000.
				if (TabState != TabStateEnum.SearchResults) {
					sample = DetailsSampleRate();
				}
				else {
					sample = sq.sample_rate.Value;
				}

				if (sample == 0)
					sample = 48000;

				if (!bPitch) {
					PitchSliderViewModel.Instance.SetSliderPitch(num, true);
				}
				else {
					num = -num;
					PitchSliderViewModel.Instance.SetSliderPitch(num, true);
				}

				var msg = "";
				// Only a zero step gives the mark a text; any other step sets an empty mark.
				if (num == 0)
					msg = "Pitch Reset";
	
				Utils.SetMark(msg, true);
			}
		}

		/// <summary>
		/// Add current Search Bar selected fields and Search Words to Node Favorites
		/// </summary>
		private void OnAddFavoriteSearchBlock()
		{
			// The selected search fields are joined with single spaces into one string stored with
			// the favorite.
			var searchField = string.Join(" ", SearchBarViewModel.Instance.GetSearchFields());
			
			var searchWord = SearchBarViewModel.Instance.SearchWord;

			// Null, empty and whitespace-only search words add nothing and show no message.
			if (string.IsNullOrEmpty(searchWord) || string.IsNullOrWhiteSpace(searchWord))
				return;
			
			var searchBlocks = SearchBarViewModel.Instance.SearchBlocks;

			// ToList stores a new list, so later additions or removals in the search bar's block
			// collection do not alter the saved favorite.
			NodeTreeViewModel.Instance.FavoriteSearches.Add(searchField, searchWord, searchBlocks.ToList());
			
			Utils.ShowInfoMessage(LogEventType.Information, " Search Bar Bookmarked:", "The current search with it's blocks was just added to the Favorites Node");
		}

		/// <summary>
		/// Un-zoom shortcut keys
		/// </summary>
		private void OnUnZoomWaveOneLevel()
		{
			// While a cloud download is in progress the progress rectangle is made visible again
			// before the zoom level changes.
			if (isDownloading)
				WaveformViewModel.Instance.IsRectCloudProgressVisible = true;

			WaveformViewModel.Instance.UnZoomWaveOneLevel();
		}

		private void OnUnZoomWaveformFull()
		{
			WaveformViewModel.Instance.UnZoomWaveformFull();
		}

		/// <summary>
		/// 'Delete' shortcut command key
		/// </summary>
		private void OnDeleteCommand()
		{
			// The Delete key acts on whichever dockable has focus: options pages dispatch on the
			// last opened options tab, tag lists, rename presets and markers remove their own
			// items, and any other dockable deletes the selected waveform region. With nothing
			// focused the key does nothing.
			var fdoc = elvezoFactory.Instance.FocusedDockable;
			if (fdoc == null)
				return;

			// Options tabs other than the three listed fall through and do nothing; no region is
			// deleted.
			if (fdoc is OptionsViewModel ovm) {
				var tab = elvezo.Models.elvezoOptions.Instance.MainOption.LastOpenedOptionTab;
				if (tab == OptionTabs.ManageDatabase) {
					ManageDBOptionViewModel.Instance.OnRemoveDatabase();
					return;
				}
				else if (tab == OptionTabs.AutoComplete) {
					AutoCompleteOptionViewModel.Instance.OnRemove();
					return;
				}
				else if (tab == OptionTabs.Thesaurus) {
					ThesaurusOptionViewModel.Instance.OnRemoveUserThesaurusFromDatagrid();
					return;
				}
			}
			else if (fdoc is TaglistViewModel tvm) {
				tvm.OnRemoveTaglist();
				return;
			}
			else if (fdoc is RenameViewModel rvm) {
				// Only tab index 1 of the rename view deletes presets; on other tabs the key does
				// nothing there.
				if (rvm.IdxTabCtrl == 1) {
					rvm.OnDeletePresetCommand();
					return;
				}
			}
			else if (fdoc is MarkersViewModel mvm) {
				mvm.OnRemoveMarkerItem();
				return;
			}
			else {
				DelSelectedRegion();
			}
		}
		/// <summary>
		/// Downloads the one selected cloud sound (FLAC, or OGG when isOgg) into appDataCloud in 8
		/// KB chunks with a progress bar and a cancel button. It needs exactly one selected result
		/// of type PSESoundViewModel; playback is paused and the waveform cleared first.
		/// completedAction receives (true, file path), (false, "cancelled") or (false, error text).
		/// </summary>
		private async void DownloadPSESound(bool isOgg, bool isFromTransfer = false, Action<bool, string>? completedAction = null)
		{
			if (ResultsViewModel.Instance.SelectedSounds.Count != 1)
				return;

			var sqvm = ResultsViewModel.Instance.SelectedSounds[0] as PSESoundViewModel;
			if (sqvm == null)
				return;

			SoundPlayer.Instance.Pause();

			Utils.ClearWaveform();
			Utils.ClearWaveformLabel();

			Instance.bIsDrawn = false;

			var destFolder = appDataCloud;

            var url = sqvm.flacUrl;
            if (isOgg) url = sqvm.oggUrl;
            string fileName = Helper.Utils.GetFilenameFromUrl(url);

                // CreateDirectory succeeds when the folder already exists; FileMode.Create below
                // overwrites a file of the same name.
                Directory.CreateDirectory(destFolder);
                string filePath = System.IO.Path.Combine(destFolder, fileName);

                string title = $"Downloading...";
				string subTitle = $"File Name: {fileName}";
                var topMsg = ProgressType.MarkType;

                // Create a cancellation token source for this download
                _pseDownloadCancellationSource = new CancellationTokenSource();
                // The source is kept in a field so the cancel command on the info bar can reach
                // it; a new download replaces it.
                var cancellationToken = _pseDownloadCancellationSource.Token;

                var infobar = Utils.ShowProgressInfoBar(topMsg, title, subTitle, true, true, ReactiveCommand.Create(() => {

                    Helper.Utils.DeepLogWrite("PSE Download: User requested cancellation");
                    _pseDownloadCancellationSource?.Cancel();
                }));

                infobar.ProgressMin = 0; // Starting value
                infobar.ProgressMax = 100; // Maximum value
                infobar.ProgressValue = 0; // Starting value
                // The close button is hidden so the cancel button is the only control offered
                // while the download runs.
                infobar.IsVisibleCloseButton = false;
                infobar.IsVisibleCancelButton = true;

                Stopwatch sw = new Stopwatch();
                sw.Start();

                // lastTime is taken right after the stopwatch starts, so totalTime in the finally
                // block covers nearly the whole download.
                var lastTime = sw.ElapsedMilliseconds;
                var error = "";
                var wasCancelled = false;

                try
                {
                    // Create progress reporter
                    IProgress<double> progress = new Progress<double>(percent =>
                    {
                        if (!cancellationToken.IsCancellationRequested)
                        {
                            infobar.ProgressText = $"Percent: {percent:F2}%";
                            infobar.ProgressValue = percent;
                        }
                    });

                    using (var httpClient = new HttpClient())
                    {
                        // Get the response with headers first to determine content length
                        var response = await httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                        // Reading only headers lets the body be streamed instead of buffered; a
                        // non-success status throws HttpRequestException, which is reported below
                        // as a network error.
                        response.EnsureSuccessStatusCode();

                        // ContentLength is null when the server sends no length; then the download
                        // still runs but no progress is reported.
                        var totalBytes = response.Content.Headers.ContentLength;

                        using (var contentStream = await response.Content.ReadAsStreamAsync())
                        using (var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true))
                        {
                            var buffer = new byte[8192];
                            long totalRead = 0;
                            int bytesRead;

                            // Download in chunks with cancellation support
                            while ((bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                            {
                                // Check for cancellation
                                cancellationToken.ThrowIfCancellationRequested();

                                await fileStream.WriteAsync(buffer, 0, bytesRead);
                                totalRead += bytesRead;

                                // Report progress if we know the total size
                                if (progress != null && totalBytes.HasValue)
                                {
                                    // Percent of bytes received: 4,000,000 of 8,000,000 bytes
                                    // reports 50.
                                    var totalPercent = (double)totalRead / totalBytes.Value * 100;
                                    progress.Report(totalPercent);
                                }

                                // Check for cancellation periodically
                                if (cancellationToken.IsCancellationRequested)
                                {
                                    Helper.Utils.DeepLogWrite("PSE Download: Cancellation detected during write");
                                    // This check follows the write, so it ends the loop without an
                                    // exception and control continues to the flush below.
                                    break;
                                }
                            }

                            // Ensure file is flushed to disk
                            await fileStream.FlushAsync();
                            fileStream.Close();
                            contentStream.Close();

                            if (isFromTransfer && !isOgg)
                            {
                                // For a transfer of the FLAC file, folder and path take the FLAC
                                // URL, or previewUrl when the FLAC URL is null or empty.
                                sqvm.folder = sqvm.flacUrl != null && sqvm.flacUrl.Length > 0 ? sqvm.flacUrl : sqvm.previewUrl;
                                sqvm.path = sqvm.flacUrl != null && sqvm.flacUrl.Length > 0 ? sqvm.flacUrl : sqvm.previewUrl;
                            }
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // wasCancelled selects the cancelled message and the "cancelled" value passed
                    // to completedAction.
                    wasCancelled = true;
                    error = "Download was cancelled by user";
                    Helper.Utils.DeepLogWrite("PSE Download: Operation was cancelled");

                    // Clean up partial file if it exists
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
                        // A failure to delete the partial file is only logged as a warning; the
                        // cancellation still reports normally.
                        Helper.Utils.LogWrite(LogEventType.Warning, $"Failed to clean up partial download: {cleanupEx.Message}");
                    }
                }
                catch (HttpRequestException httpEx)
                {
                    error = $"Network error: {httpEx.Message}";
                    Helper.Utils.LogWrite(LogEventType.Error, $"PSE Download HTTP error: {httpEx.Message}");
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                    Helper.Utils.LogWrite(LogEventType.Error, $"PSE Download error: {ex.Message}");
                }
                finally
                {
                    // Clean up the cancellation token source
                    _pseDownloadCancellationSource?.Dispose();
                    // Clearing the field after disposal means a later cancel click finds null and
                    // does nothing; the info bar is hidden on every outcome.
                    _pseDownloadCancellationSource = null;

                    infobar.Hide();

                    var totalTime = sw.ElapsedMilliseconds - lastTime;

                    var resultTitle = "";

                    // The result message and waveform label are posted to the main thread;
                    // cancellation takes precedence over an error, and an error over success.
                    Scheduler.Schedule(RxApp.MainThreadScheduler, new Action(() =>
                    {
                        if (wasCancelled)
                        {
                            resultTitle = "'" + fileName + "' Download Cancelled";
                            Utils.ShowInfoMessage(LogEventType.Warning, "Download Cancelled",
                                resultTitle, 3000, false, true);
                        }
                        else if (error.Length > 0)
                        {
                            resultTitle = "'" + fileName + "' Download Failed: " + error;
                            Utils.ShowInfoMessage(LogEventType.Error, "Download Failed",
                                resultTitle, 5000, false, true);
                        }
                        else
                        {
                            resultTitle = $"'{fileName}' Download Completed! ({totalTime} ms)";
                            Utils.ShowInfoMessage(LogEventType.Information, "Download Completed",
                                resultTitle, 3000, false, true);
                        }

                        // Transfers leave the waveform label untouched; only direct downloads
                        // write the result there.
                        if (!isFromTransfer)
                            Utils.SetWaveformLabel(resultTitle);
                    }));

                    // Call completion handler if provided
                    if (completedAction != null)
                    {
                        // Called directly here rather than through the scheduler; success requires
                        // no cancellation and an empty error, so a cancelled download gives
                        // (false, "cancelled").
                        var success = !wasCancelled && error.Length == 0;
                        var path = wasCancelled ? "cancelled" : (success ? filePath : error);
                        completedAction(success, path);
                    }
                }
		}

		/// <summary>
		/// Select All Records in "Search Results"
		/// </summary>
		private void OnSelectAllRecords()
		{
			// Select all works only on the search results tab; elsewhere the shortcut is ignored.
			if (TabState == TabStateEnum.SearchResults)
				ResultsViewModel.Instance.SelectAllRecords();
		}

		private void OnHideWindow()
		{
		}

		private void OnCloseSelectedTab()
		{
			ResultListDocumentDock.Instance.RemoveActivatedDocument();
		}

		private void OnBuyNow(PointerPressedEventArgs args)
		{
			Helper.Utils.OpenUrl("https://store.example/buy-stuff/");
		}

		private void OnNewResultsList()
		{
			// Opening another results list needs an edition above Essential; the menu command runs
			// with the "result" parameter.
			if (Version > VersionControl.Essential) {
                MainMenuService.Instance.Documents_Results.Command?.Execute("result");
			}
		}

		private void OnBetaLabelDown(Avalonia.Input.PointerPressedEventArgs e)
		{
		}


		private void OnGotoUnlock()
		{
			Utils.OpenUrl("https://store.example/elvezo-unlock/");
		}

		private void OnGotoMLP()
		{
			// The page opened depends on which of the buy or upgrade prompts is visible; with
			// neither, the licenses account page opens.
			if (IsVisibleBuyNow) {
				Utils.OpenUrl("https://store.example/buy-stuff/");
			}
			else if (IsVisibleUpgradeNow) {
				Utils.OpenUrl("https://store.example/elvezo-unlock/");
			}
			else {
				Utils.OpenUrl("https://store.example/my-account/my-licenses/");
			}
		}

		private void OnViewLicense()
		{
			// Waits 200 ms on the task pool without blocking the UI, then returns to the main
			// thread to open the license panel, show the overlay and select tab index 4.
			Scheduler.Schedule(RxApp.TaskpoolScheduler, new Action(() => {
				Thread.Sleep(200);

				Scheduler.Schedule(RxApp.MainThreadScheduler, new Action(() => {
					ShowHideLicensePanelCommand.Execute(null);

					IsVisibleOverlay = true;
					LicenseWindowViewModel.Instance.SelectedTabIndex = 4;
				}));

			})); //End RxApp.TaskpoolScheduler
		}

		private void OnForceShowAllRecords()
		{
			ResultsViewModel.Instance.DoSearch(true);
		}

		private void OnShowFolderContents()
		{
			var res = ResultsViewModel.Instance;
			res?.ShowFolderContents(null);
		}

		private void OnUndelRegionOneLevel()
		{
			UnDelRgnOneLevel();
		}

		private void OnSaveWaveform1()
		{
			WaveformViewModel.Instance.OnSaveButtonsClick(1);
		}
		private void OnSaveWaveform2()
		{
			WaveformViewModel.Instance.OnSaveButtonsClick(2);
		}

		private void OnTrimDestructively()
		{
			// Trimming runs only when the yellow marker is visible or the waveform is zoomed;
			// otherwise the shortcut does nothing.
			if (WaveformViewModel.Instance.mrkInYellowVisible || WaveformViewModel.Instance._zoomed) {
				TrimDestructively();
			}
		}

		private void OnRedrawWaveform()
		{
			// The cache download flag is cleared before the waveform is redrawn.
			bDownloadingCacheFile = false;

			//Redraw current waveform
			//
			WaveformViewModel.Instance.WaveformRedraw();
			Utils.SetMark("WF Cache Refreshed", true);
		}

		private void OnPlayPause()
		{
			Helper.Utils.DeepLogWrite($"OnPlayPause: HasFocus={Utils.HasFocus} bFirstIndex={bFirstIndex} IsTriggerMode={InfoStripViewModel.Instance?.IsTriggerMode}");

			// Ignored while Utils.HasFocus is true.
			if (Utils.HasFocus)
				return;

			// The first press after bFirstIndex is set switches to search results and loads the
			// selected row through dgdGlobalRowChanged instead of toggling transport; every later
			// press starts or stops playback.
			if (bFirstIndex)
			{
				bFirstIndex = false;
					
				TabState = TabStateEnum.SearchResults;
				isLocalCloud = false;

				// The row the results selected without playing is the one to load.
				UpdateSelectedSoundsFromResults();
				var sq = SelectedSound;
				IsPreviewCloud = false;
				dgdGlobalRowChanged(sq);
			}
			else {
				TransportStartStop();
			}
		}


		public static void BackupDatabase(string filePath, bool isServerDB = false)
		{
			// Maps the flag to Shared or Local and delegates to the location-type overload.
			BackupDatabase(filePath, isServerDB ? DatabaseLocationType.Shared : DatabaseLocationType.Local);
		}

		public static void BackupDatabase(string filePath, DatabaseLocationType locationType)
		{
			// Backs up a database file only when it exists, a backup folder is available and
			// weekly backups are on, then records the date and saves the history.
			if (filePath == null || filePath.Length == 0 || !File.Exists(filePath))
				return;

			var opt = elvezoOpts.Instance.ManageDatabaseOption;
			var history = elvezoOpts.Instance.BackupHistory;

			var destFolder = GetBackupFolderForLocationType(locationType, opt);
			if (destFolder == null)
				return;

			//Backup the database?
			if (!opt.IsWeeklyDatabaseBackups) {
				return;
			}

			var backupHistories = history.BackupHistory.Where(x => x.DBPath == filePath).ToList();
			if (backupHistories != null && backupHistories.Count > 0) {
				foreach (var histV in backupHistories) {
					int days = opt.KeepLastDays;
					var hday = histV.BackupDate;
					// Any history entry for this file younger than KeepLastDays whole days skips
					// the backup. TimeSpan.Days truncates: with KeepLastDays 7, a backup 6 days 23
					// hours ago counts as 6 and skips, one 7 days ago proceeds.
					if ((DateTime.Now - hday).Days < days) {
						return;
					}
				}
			}

			DBUtils.BackupDatabase(filePath, destFolder);

			//
			//Update the Backup History
			//
			var hisv = history.BackupHistory.Where(x => x.DBPath == filePath).FirstOrDefault();
			if (hisv == null) {
				history.BackupHistory.Add(new BackupHistory() {
					DBPath = filePath,
					BackupDate = DateTime.Now
				});
			}
			else {
				hisv.BackupDate = DateTime.Now;
			}

			//Save the options
			elvezoOpts.Instance.SaveBackupHistory();
		}

		/// <summary>
		/// Helper to get the backup folder for a given location type, respecting custom backup path settings
		/// </summary>
		private static string? GetBackupFolderForLocationType(DatabaseLocationType locationType, ManageDatabaseOption options)
		{
			// If not using custom path, use the default path
			if (options.SelectedLocationIdx == 0 || string.IsNullOrEmpty(options.BackupPath))
			{
				// Selection index 0 or an empty BackupPath uses the default folder for the
				// location type; that branch does not create the folder here.
				return locationType switch
				{
					DatabaseLocationType.Shared => Helper.Utils.GetBackupSharedDatabaseFolder(),
					DatabaseLocationType.Remote => Helper.Utils.GetBackupRemoteDatabaseFolder(),
					_ => Helper.Utils.GetBackupDatabaseFolder()
				};
			}

			// Using custom path - append subfolder based on database type
			var basePath = locationType switch
			{
				DatabaseLocationType.Shared => Path.Combine(options.BackupPath, "Shared"),
				DatabaseLocationType.Remote => Path.Combine(options.BackupPath, "Remote"),
				_ => options.BackupPath
			};

			// Ensure directory exists
			if (!Directory.Exists(basePath))
			{
				try
				{
					Directory.CreateDirectory(basePath);
				}
				catch
				{
					// A folder that cannot be created returns null, and BackupDatabase then
					// returns without a backup or a message.
					return null;
				}
			}

			return basePath;
		}

		private void OnShowHideLicensePanel()
		{
			// The license window opens on the beta page until IsGotIt is set, then on the license
			// page.
			if (!LicenseWindowViewModel.Instance.IsGotIt)
				LicenseWindowViewModel.Instance.OnGotoBeta();
			else
				LicenseWindowViewModel.Instance.OnGotoLicense();

			ShowLicenseWindow();
		}

		public void ShowWaitDialog(string title, string msg, bool isShowProgressBar = false)
		{
			soundPlayer.Pause();

			// The wait dialog hides the cancel button; HideWaitDialog sets it and the progress bar
			// back to visible rather than to their earlier values.
			IsVisibleCancelButton = false;
			IsVisibleProgressBar = isShowProgressBar;

			ShowProgressDialog(title, msg, "", isShowProgressBar, null);
		}
		public void HideWaitDialog()
		{
			HideProgressDialog();

			IsVisibleCancelButton = true;
			IsVisibleProgressBar = true;
		}

		public string GetFullPath(Sound sound)
		{
			// On macOS the stored path is used whole; elsewhere folder and filename are combined.
			// Both go through substPath and are normalized by Path.GetFullPath.
			if (Helper.Utils.IsMacOS())
				return Path.GetFullPath(Instance.substPath(sound.path));
			else
				return Path.GetFullPath(Path.Combine(Instance.substPath(sound.folder), sound.filename));
		}

		/// <summary>
		/// Looks up records whose database values differ from file metadata; none gives a success
		/// message, otherwise records without an id are dropped and a search runs on the remaining
		/// ids.
		/// </summary>
		public async void OnShowUnburntRecords() {
			soundPlayer.Pause();
			IDBProvider dbProvider = ((App)Avalonia.Application.Current!).GetDBProvider();
			try {
				var records = await dbProvider.OnGetEditedRecordsAsync();
				if (records.Count == 0) {
					Utils.ShowInfoMessage(LogEventType.Success, "Show Unburnt Records:", "All database values and file metadata are already in sync.");
				}
				else {
					var idList = records.Where(x => x.id != null).Select(x => (long)x.id!).ToArray();
					await ResultsViewModel.Instance.DoSearchFromIDs(idList, 0);
				}
			} catch (Exception ex) {
				// Any failure in the query or search is logged and reported as an error message
				// instead of being rethrown.
				Helper.Utils.LogWrite(LogEventType.Error, ex.Message);
				Utils.ShowInfoMessage(LogEventType.Error, "Show Unburnt Records:", "An error occurred while searching for unburnt records.");
			}
		}
	}
}
