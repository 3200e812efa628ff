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
using elvezo.CloudPack;
using elvezo.Database.Domain.Entities;

using elvezo.Models;
using elvezo.Models.Enums;
using elvezo.Model.Entities;
using elvezo.Models.Options;
using elvezo.MenuBinding;

using elvezo.Model.Enum;
using elvezo.Model.Enums;
using elvezo.Tcp.Model;
using elvezo.Model.Pages;
using elvezo.Model.Models.Messages;

using elvezo.Database;
using elvezo.Services;
using elvezo.Discord;
using elvezo.Peak.Models;
using elvezo.Options.Services;
using static elvezo.CloudPack.CloudPack;

using elvezo.Views;

using elvezo.Views.Docks;
using elvezo.ViewModels;
using elvezo.ViewModels.Docks;
using elvezo.ViewModels.Documents;
using elvezo.Views.Documents.Controls;
using elvezo.ViewModels.Documents.Taglist;
using elvezo.ViewModels.Tools;
using elvezo.ViewModels.Options;

using elvezo.Tcp;

using elvezoOpts = elvezo.Models.elvezoOptions;
using Avalonia.Layout;
using Avalonia.Media;
using elvezo.Views.Localization;
using System.Net.Http;

namespace elvezo.ViewModels {
	public partial class MainWindowViewModel : ReactiveObject
	{
		public void InitializeDock(bool isVisible = false)
		{
			var fc = (elvezoFactory?)Instance?.Factory;
			// Below Premium every tool dock grip stays hidden whatever isVisible says; only
			// Premium and above follow isVisible.
			if (Version < VersionControl.Premium) {
				foreach (var item in fc.VisibleRootControls.Keys) {
					if (item is IToolDock dock)
						dock.GripMode = GripMode.Hidden;
				}
				
				// These four docks are set explicitly in addition to the root-control loop.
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

		public void ImportFiles(string[] paths, bool isNASDriveFolder = false)
		{
			// Playback is paused before the busy check, so a refused import still stops the sound.
			SoundPlayer.Instance.Pause();

			if (IsDBProcessing())
				return;

			ShowImportWindow(paths, null, isNASDriveFolder);
		}

		public bool IsDBProcessing(bool isMsg = true)
		{
			if (IsImporting && isMsg) {
				Utils.ShowMessage(LogEventType.Error, "Importing in Progress:", "Please wait till it's completed before running another database related function..");
			}

			if (IsCloudPackProcessing && isMsg) {
				Utils.ShowInfoMessage(LogEventType.Warning, "CloudPack Add/Remove:", "Wait until the current operation is completed and try again");
			}

			// Both messages can appear when both flags are set. Pass isMsg false to check
			// silently.
			return IsImporting || IsCloudPackProcessing;
		}

		private void OnPitchDirection(string? arg)
		{
			// bPitch true means negative; OnSetPitch negates the value when it is set.
			if (arg == "-") {
				bPitch = true;
				Utils.SetMark("Pitch Set Negative", true);
			}
			else if (arg == "+") {
				bPitch = false;
				Utils.SetMark("Pitch Set Positve", true);
			}
		}

		private void OnSetPitch(string? arg)
		{
			if (SelectedSounds.Count == 0)
				return;

			// Arguments that are not numbers are ignored.
			if (int.TryParse(arg, out var num)) {
				var sq = SelectedSound;
				if (sq == null || !IsResultsRowClicked)
					return;

				long sample = 0;
				PitchSliderViewModel.Instance.IsPitchSliderMode = null;

				if (TabState != TabStateEnum.SearchResults) {
					sample = DetailsSampleRate();
				}
				else {
					sample = sq.sample_rate.Value;
				}

				if (sample == 0)
					sample = 48000;

				// With bPitch set, 3 becomes -3 before it is sent to the slider.
				if (!bPitch) {
					PitchSliderViewModel.Instance.SetSliderPitch(num, true);
				}
				else {
					num = -num;
					PitchSliderViewModel.Instance.SetSliderPitch(num, true);
				}

				var msg = "";
				// Only a reset to 0 produces a mark text.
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
			var searchField = string.Join(" ", SearchBarViewModel.Instance.GetSearchFields());
			
			var searchWord = SearchBarViewModel.Instance.SearchWord;

			// A blank or whitespace-only search word is not bookmarked.
			if (string.IsNullOrEmpty(searchWord) || string.IsNullOrWhiteSpace(searchWord))
				return;
			
			var searchBlocks = SearchBarViewModel.Instance.SearchBlocks;

			// ToList stores a separate list of the current blocks with the bookmark.
			NodeTreeViewModel.Instance.FavoriteSearches.Add(searchField, searchWord, searchBlocks.ToList());
			
			Utils.ShowInfoMessage(LogEventType.Information, " Search Bar Bookmarked:", "The current search with it's blocks was just added to the Favorites Node");
		}

		/// <summary>
		/// Un-zoom shortcut keys
		/// </summary>
		private void OnUnZoomWaveOneLevel()
		{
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
			// Delete acts on the focused dockable. On other Options tabs, and in Rename outside
			// tab 1, it does nothing; the region delete runs only for other dockables.
			var fdoc = elvezoFactory.Instance.FocusedDockable;
			if (fdoc == null)
				return;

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
		private async void DownloadPSESound(bool isOgg, bool isFromTransfer = false, Action<bool, string>? completedAction = null)
		{
			// Only works with exactly one selected row, and that row must be a PSESoundViewModel.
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
            // The local name comes from the URL, and FileMode.Create below overwrites any earlier
            // download with the same name in the cloud folder.
            string fileName = Helper.Utils.GetFilenameFromUrl(url);

                Directory.CreateDirectory(destFolder);
                string filePath = System.IO.Path.Combine(destFolder, fileName);

                string title = $"Downloading...";
				string subTitle = $"File Name: {fileName}";
                var topMsg = ProgressType.MarkType;

                // Create a cancellation token source for this download
                _pseDownloadCancellationSource = new CancellationTokenSource();
                var cancellationToken = _pseDownloadCancellationSource.Token;

                var infobar = Utils.ShowProgressInfoBar(topMsg, title, subTitle, true, true, ReactiveCommand.Create(() => {

                    Helper.Utils.DeepLogWrite("PSE Download: User requested cancellation");
                    _pseDownloadCancellationSource?.Cancel();
                }));

                infobar.ProgressMin = 0; // Starting value
                infobar.ProgressMax = 100; // Maximum value
                infobar.ProgressValue = 0; // Starting value
                infobar.IsVisibleCloseButton = false;
                infobar.IsVisibleCancelButton = true;

                Stopwatch sw = new Stopwatch();
                sw.Start();

                var lastTime = sw.ElapsedMilliseconds;
                var error = "";
                var wasCancelled = false;

                // A cancel from the info bar makes the next ThrowIfCancellationRequested throw,
                // which lands in the OperationCanceledException handler below; that handler
                // deletes the partially written file.
                try
                {
                    // Create progress reporter
                    IProgress<double> progress = new Progress<double>(percent =>
                    {
                        // Progress<double> posts each report to the context it was created on.
                        // Reports that arrive after a cancel are dropped so the bar stops moving
                        // once the user has asked to stop.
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
                        // ResponseHeadersRead lets GetAsync return as soon as the headers arrive,
                        // so the body can be streamed in 8 KB chunks and the total size is known
                        // before the first read. A non-success status throws here and takes the
                        // HttpRequestException path.
                        response.EnsureSuccessStatusCode();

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
                                    // The percentage is reported only when the server sent a
                                    // Content-Length. For example, 4096 bytes read of 8192 gives
                                    // 50.0. Without the header the bar stays at 0 until the info
                                    // bar is hidden.
                                    var totalPercent = (double)totalRead / totalBytes.Value * 100;
                                    progress.Report(totalPercent);
                                }

                                // Check for cancellation periodically
                                if (cancellationToken.IsCancellationRequested)
                                {
                                    Helper.Utils.DeepLogWrite("PSE Download: Cancellation detected during write");
                                    break;
                                }
                            }

                            // Ensure file is flushed to disk
                            await fileStream.FlushAsync();
                            fileStream.Close();
                            contentStream.Close();

                            if (isFromTransfer && !isOgg)
                            {
                                // For transfer FLAC downloads, folder and path are both set to the
                                // FLAC URL, or to the preview URL when the FLAC URL is empty.
                                sqvm.folder = sqvm.flacUrl != null && sqvm.flacUrl.Length > 0 ? sqvm.flacUrl : sqvm.previewUrl;
                                sqvm.path = sqvm.flacUrl != null && sqvm.flacUrl.Length > 0 ? sqvm.flacUrl : sqvm.previewUrl;
                            }
                        }
                    }
                }
                catch (OperationCanceledException)
                {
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
                    // The field is cleared after disposal, so a late click on Cancel hits the
                    // null-conditional call instead of a disposed source.
                    _pseDownloadCancellationSource = null;

                    infobar.Hide();

                    var totalTime = sw.ElapsedMilliseconds - lastTime;

                    var resultTitle = "";

                    // Only the user messages are queued on the main thread; completedAction below
                    // runs immediately and may see the result before the message appears.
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

                        if (!isFromTransfer)
                            Utils.SetWaveformLabel(resultTitle);
                    }));

                    // Call completion handler if provided
                    if (completedAction != null)
                    {
                        var success = !wasCancelled && error.Length == 0;
                        // The second argument is "cancelled", the saved file path on success, or
                        // the error text on failure. Callers must use the success flag to tell
                        // these apart.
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
			if (TabState == TabStateEnum.SearchResults)
				ResultsViewModel.Instance.SelectAllRecords();
		}

		public async void OnCreateImportFromDB()
		{
			if (Instance.IsDBProcessing())
				return;

			if (!elvezo.Model.Services.UserSessionManager.Instance.CanPerformOperation(OperationType.ManageImports)) {
				var msg = elvezo.Model.Services.UserSessionManager.Instance.GetPermissionDeniedMessage(OperationType.ManageImports);
				Utils.ShowInfoMessage(LogEventType.Warning, "Permission Denied:", msg);
				return;
			}

			soundPlayer.Pause();

			IReadOnlyList<IStorageFile> fileList;

			var options = new FilePickerOpenOptions {
				AllowMultiple = false,
				FileTypeFilter = new List<FilePickerFileType>() {
					new FilePickerFileType("Database File") {
						Patterns = new List<string> {"*.db" }
					}
				},
			};

			fileList = await MainWindow.Instance.StorageProvider.OpenFilePickerAsync(options);

			if (fileList == null || fileList.Count == 0) {
				return;
			}

			// Unescaping turns the percent-encoded URI path, for example %20, back into a
			// file-system path.
			var importFile = Uri.UnescapeDataString(fileList[0].Path.AbsolutePath);

			// The file name is made unique among existing Imports and offered as the default. An
			// empty entry from the dialog cancels the import.
			var importName = NodeTreeViewModel.Instance.Imports.GetUniqueName(Path.GetFileNameWithoutExtension(importFile), false);
			importName = await elvezo.Utils.ShowInputDialog("Create 'Import' from Database:", "Name this 'Import'", "/Assets/NodeTree/BHImports.svg", importName);
			if (importName.Length == 0)
				return;

			long importId = 0;
			long lastSoundId = 0;
			ShowWaitDialog("Creating an 'Import' from Database...", "Please wait...This may take some time..");

			Scheduler.Schedule(RxApp.TaskpoolScheduler, new Action(() => {
				SQLiteDatabase? db = null;
				try {
					db = new SQLiteDatabase(importFile);
					// Only the four columns used below are read. Sorting by folder, then by
					// lower-cased filename, makes records from one folder arrive together.
					var sounds = db.GetSoundRecords(new FilterParam("id,folder,filename,is_dead", "", 0, 0, 25)
						.AddSort("folder", Filter.SortOrderType.ASC)
						.AddSort("lower(filename)", Filter.SortOrderType.ASC));

					// The source database is released before the long import loop; the finally
					// block also closes it on every path.
					db.Close();

					Utils.ShowMessage(LogEventType.Information, "Creating an 'Import' from Database:", "Importing '" + importName + "' to Current Database...");
					var totalLine = sounds.Count;

					Scheduler.Schedule(RxApp.MainThreadScheduler, new Action(() => {
						HideWaitDialog();
						IsVisibleCancelButton = false;
						IsVisibleProgressBar = true;
						ProgressDialogIsEnableCancel = true;
						ShowProgressDialog("Creating an 'Import' from Database:", "Importing '" + importName + "'", "", true, null);
					}));

					var wasCancelled = false; // Check if cancel button was pressed
					for (var i = 0; i < totalLine; i++) {
						// Check if user pressed the cancel button
						if (ProgressDialogIsShowing == false) // This will break the for loop when the cancel button was pressed
						{
							// The cancel button reaches this background loop only through
							// ProgressDialogIsShowing turning false.
							wasCancelled = true;
							break;
						}

						var sq = sounds[i];
						var filename = sq["filename"].ToString();

						var id = sq["id"].ToString();
						// Rows with id 0 or an empty folder are skipped. A non-numeric id makes
						// long.Parse throw, which ends the whole import through the outer catch.
						if (id == null || long.Parse(id) == 0) {
							continue;
						}

						var folder = sq["folder"].ToString();
						if (folder == null || folder == "") {
							continue;
						}

						var oldid = long.Parse(id);

						var targetPath = Path.GetFullPath(Path.Combine(folder, filename));
						// System files, and names starting with "@", are never imported.
						if (filename == "Thumbs.db" || filename == ".DS_Store" || filename.Substring(0, 1) == "@")
							continue;

						// Records whose file no longer exists on disk are skipped.
						if (!File.Exists(targetPath))
							continue;

						var fc = importName + "|" + folder;
						var soundRecord = new DBComponentController.BHSound(fc, ref id, targetPath, importId);

						// The first imported sound creates the Import node from the id returned
						// through ref. After that importId is non-zero, so this block runs only
						// once.
						if (importId == 0 && id != null) {
							importId = NodeTreeViewModel.Instance.Imports.Add(importName, Convert.ToInt32(id));
							soundRecord.isDirty = true;
							soundRecord.isNew = false;
						}

						// Progress uses the loop index before the current record is added. For
						// example, i = 50 of 200 gives 25; the last pass gives (n-1)/n, and 100 is
						// reached only by rounding.
						var pBar = (int)Math.Round(((float)i / (float)totalLine) * 100, 0);
						if (pBar > 100)
							pBar = 100;
						Utils.UpdateProgressDialog(pBar);

						Instance.AddSound(soundRecord, ref lastSoundId, ref id, true); //id, fname, fpath

                        // This need to be here for some reasone or lastsoundId will = 0
                        if (lastSoundId == 0 && idLastInserted != null)
                            lastSoundId = (long)idLastInserted;

                        if (!wasCancelled)
                            elvezo.Services.DatabaseQueueService.Instance.EnqueueDatabaseOperation("import_csv_database", importId, oldid, lastSoundId);
					}

					// This will hide the cancel buttin after cancel pressed.
					Utils.HideProgressDialog();

					//Save sound records
					Instance.PersistSoundRecords();

					// Search results are shown only when at least one sound was inserted.
					var tmp = lastSoundId;

					//Search result
					Scheduler.Schedule(RxApp.TaskpoolScheduler, new Action(async () => {

						if (tmp > 0) {
							var imports = new long[1];
							imports[0] = importId;
							await ResultsViewModel.Instance.DoSearchFromImports(imports);
						}

						// The upload runs whether or not the search ran.
						CloudPackInstance.Instance.UploadDBToCloudPack();
						Utils.ShowMessage(LogEventType.Information, "Creating an 'Import' from Database:", $"Added '{tmp}' records to 'Import'");
					}));
				} catch (Exception ex) {
					Utils.ShowMessage(LogEventType.Error, "Creating an 'Import' from Database:", "An error occurred while creating an 'Import' from a database.", ex.Message);
				} finally {
					if(db != null) db.Close();
				}
			})); //End RxApp.TaskpoolScheduler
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
			// The Essential tier cannot open another results list.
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
			// The link follows whichever purchase button is currently shown.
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
			Scheduler.Schedule(RxApp.TaskpoolScheduler, new Action(() => {
				// The pause runs off the UI thread; the panel opens on the main thread, and tab 4
				// is selected after it is shown.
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
			// Trimming runs only while the yellow marker is shown or the waveform is zoomed.
			if (WaveformViewModel.Instance.mrkInYellowVisible || WaveformViewModel.Instance._zoomed) {
				TrimDestructively();
			}
		}

		private void OnRedrawWaveform()
		{
			bDownloadingCacheFile = false;

			//Redraw current waveform
			//
			WaveformViewModel.Instance.WaveformRedraw();
			Utils.SetMark("WF Cache Refreshed", true);
		}

		private void OnPlayPause()
		{
			Helper.Utils.DeepLogWrite($"OnPlayPause: HasFocus={Utils.HasFocus} bFirstIndex={bFirstIndex} IsTriggerMode={InfoStripViewModel.Instance?.IsTriggerMode}");

			// Does nothing while Utils.HasFocus is set.
			if (Utils.HasFocus)
				return;

			// The first press after bFirstIndex loads the selected sound instead of toggling the
			// transport.
			if (bFirstIndex)
			{
				bFirstIndex = false;
					
				TabState = TabStateEnum.SearchResults;
				isLocalCloud = false;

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
			// The bool overload maps only to Shared or Local; Remote can be reached only through
			// the DatabaseLocationType overload.
			BackupDatabase(filePath, isServerDB ? DatabaseLocationType.Shared : DatabaseLocationType.Local);
		}

		public static void BackupDatabase(string filePath, DatabaseLocationType locationType)
		{
			// A missing or empty path produces neither a backup nor a history entry.
			if (filePath == null || filePath.Length == 0 || !File.Exists(filePath))
				return;

			var opt = elvezoOpts.Instance.ManageDatabaseOption;
			var history = elvezoOpts.Instance.BackupHistory;

			// A null folder, meaning the custom folder could not be created, skips the backup with
			// no message.
			var destFolder = GetBackupFolderForLocationType(locationType, opt);
			if (destFolder == null)
				return;

			//Backup the database?
			if (!opt.IsWeeklyDatabaseBackups) {
				// This setting is checked after the folder is resolved, so a custom backup folder
				// can be created even when backups are off.
				return;
			}

			var backupHistories = history.BackupHistory.Where(x => x.DBPath == filePath).ToList();
			if (backupHistories != null && backupHistories.Count > 0) {
				foreach (var histV in backupHistories) {
					int days = opt.KeepLastDays;
					var hday = histV.BackupDate;
					// A backup is skipped while any history entry for this path is younger than
					// KeepLastDays whole days. For example, with KeepLastDays 7, a backup 6 days
					// 23 hours old gives Days = 6 and blocks a new one.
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
			// The first backup of a path adds a history entry; later backups move only the first
			// matching entry's date forward.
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
				// Local and any unlisted type fall back to the default backup folder.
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
					// A folder that cannot be created returns null, which makes BackupDatabase
					// return without backing up.
					return null;
				}
			}

			return basePath;
		}

		private void OnShowHideLicensePanel()
		{
			if (!LicenseWindowViewModel.Instance.IsGotIt)
				LicenseWindowViewModel.Instance.OnGotoBeta();
			else
				LicenseWindowViewModel.Instance.OnGotoLicense();

			ShowLicenseWindow();
		}

		public void ShowWaitDialog(string title, string msg, bool isShowProgressBar = false)
		{
			soundPlayer.Pause();

			IsVisibleCancelButton = false;
			IsVisibleProgressBar = isShowProgressBar;

			ShowProgressDialog(title, msg, "", isShowProgressBar, null);
		}
		public void HideWaitDialog()
		{
			HideProgressDialog();

			// Both flags go back to visible no matter what ShowWaitDialog set.
			IsVisibleCancelButton = true;
			IsVisibleProgressBar = true;
		}

		private void OnRemoveDuplicateRecords()
		{
			if (Instance.IsDBProcessing())
				return;

			if (!elvezo.Model.Services.UserSessionManager.Instance.CanPerformOperation(OperationType.DatabaseEdit)) {
				var deniedMsg = elvezo.Model.Services.UserSessionManager.Instance.GetPermissionDeniedMessage(OperationType.DatabaseEdit);
				Utils.ShowInfoMessage(LogEventType.Warning, "Permission Denied:", deniedMsg);
				return;
			}

			soundPlayer.Pause();
			
			var title = "Detecting Duplicate Media:";
			var msg = "Scanning Records...";

			var isCancel = false;
			// The isCancel flag makes a second cancel do nothing.
			ShowProgressDialog(title, msg, "scanning...", false, () => {
				if (!isCancel) {
					isCancel = true;

					ProgressDialogIsShowing = false;
					Utils.ProgressDialogCancelled = true;
				}
			});

			// The dialog's cancel button is disabled for this scan.
			ProgressDialogIsEnableCancel = false;

			var dbProvider = ((App)Avalonia.Application.Current!).GetDBProvider();
			var duplicateIds = new List<long>();
			Scheduler.Schedule(RxApp.TaskpoolScheduler, new Action(async () =>
			{
				var tmsg = "";
				IList<Sound> records;
				if (elvezo.Model.Services.UserSessionManager.Instance.IsMixedDatabaseMode())
				{
					records = await dbProvider.OnGetAllSoundsAsync();
				}
				else
				{
					// Mixed DB support are 3 tables search & concat by DB=shared and DB=intern separately.
					//
					var param = new FilterParam("id", "", 0, 0, 0);
					var soundQueryParams = new SoundQueryParams(param, null);
					var paginatedResult = await dbProvider.OnSoundBrowseAsync(soundQueryParams);
					records = paginatedResult.Items;
				}

				if (records != null && records.Count > 0) {
					// Duplicates are matched by file name alone, ignoring folder. The first record
					// of each group is kept and the rest are listed.
					var groups = records.GroupBy(s => Path.GetFileName(s.filename)).Where(g => g.Count() > 1);

					foreach (var g in groups) {
						foreach (var r in g.Skip(1)) {
							// A record with a null id is listed as id 0.
							duplicateIds.Add(r.id ?? 0);
						}
					}

					// The temporary peak wave file is removed before the duplicates are shown.
					var newWavePath = WaveformViewModel.GetPeakAppTempWavFile();
					if (File.Exists(newWavePath))
						File.Delete(newWavePath);

					var tstr = "records";
					if (duplicateIds.Count <= 1) {
						tstr = "record";
					}

					tmsg = "Found " + duplicateIds.Count.ToString() + " dups. " + records.Count.ToString() + " " + tstr + " scanned";
				}
				else {
					tmsg = "Done! No database records found";
				}

				Scheduler.Schedule(RxApp.MainThreadScheduler, new Action(async () => {
					Utils.HideProgressDialog();

					if (duplicateIds.Count > 0) {
						await ResultsViewModel.Instance.DoSearchFromIDs(duplicateIds.ToArray(), 0, false, true);
						WaveformViewModel.Instance.ClearSoundWaveForm();
					}

					Utils.ShowInfoMessage(LogEventType.Information, "Detecting Duplicate Media:", tmsg);
				}));
			}));
		}

		public string GetFullPath(Sound sound)
		{
			// On macOS the stored path is used; elsewhere folder and filename are combined. Both
			// go through substPath.
			if (Helper.Utils.IsMacOS())
				return Path.GetFullPath(Instance.substPath(sound.path));
			else
				return Path.GetFullPath(Path.Combine(Instance.substPath(sound.folder), sound.filename));
		}

		/// <summary>
		/// <para>Checks the existence of each sound in the database, and if a file does not exist on the file system,</para>
		/// <para>generates a waveform and displays a message indicating that the file is offline</para>
		/// </summary>
		public void OnShowOfflineMedia()
		{
			soundPlayer.Pause();

			var title = "Detecting Offline Media:";
			var msg = "Scanning Records...";

			Utils.ClearWaveform();

			ShowProgressDialog(title, msg, "scanning...", false, () => { });

			var dbProvider = ((App)Avalonia.Application.Current!).GetDBProvider();
			ProgressDialogIsEnableCancel = false;

			Scheduler.Schedule(RxApp.TaskpoolScheduler, new Action(async () => {
				int FIcon = 0;
				IList<Sound> files;
				try {
					if (elvezo.Model.Services.UserSessionManager.Instance.IsMixedDatabaseMode())
					{
						files = await dbProvider.OnGetAllSoundsAsync(new long[] { 0 });
					}
					else
					{
						// Mixed DB support are 3 tables search & concat by DB=shared and DB=intern separately.
						//
						var param = new FilterParam(new long[] { 0 });
						files = await dbProvider.OnSoundSearchAllAsync(param);
					}

					if (files == null || files.Count == 0) {
						Scheduler.Schedule(RxApp.MainThreadScheduler, new Action(() => {
							HideProgressDialog();
							Utils.ShowInfoMessage(LogEventType.Information, "Detecting Offline Media", "Scanning Complete! No database file(s) found.", 0, false, true);
						}));

						return;
					}

					foreach (var r in files) {
						// A null path becomes empty, which File.Exists reports as missing, so that
						// record counts as offline.
						var targetPath = (string?)r.path ?? "";
						if (targetPath.Length > 0 && Utils.IsWindowsOS())
							targetPath = targetPath.Replace("/", "\\");

						// if file does not exist generate a waveform that has the text bouncing around in it
						if (!File.Exists(targetPath)) {
							var strokeSize = 3;

							// Image numbers start at 1 and count only offline files.
							++FIcon;
							strokeSize = 10;

							var msgImage1 = Utils.RenderTextWaveformImage(targetPath, "File Offline", strokeSize);

							var ms = new MemoryStream();
							msgImage1.Save(ms);
							ms.Seek(0, System.IO.SeekOrigin.Begin);

							RenameViewModel.FilteredPath(targetPath, $@"{Utils.appDataFolder}Tmp\{Utils.PrefixOfflineWaveImage}{FIcon}.png", false);
							Utils.App_Save_File_path(ms, $@"{Utils.appDataFolder}Tmp\{Utils.PrefixOfflineWaveImage}{FIcon}.png", false);

							// The bar tracks offline files against all records. For example, 10
							// offline of 200 ends at 5.
							var pBar = (int)Math.Round(((float)FIcon / (float)files.Count) * 100, 0);
							if (pBar > 100)
								pBar = 100;
							Utils.UpdateProgressDialog(pBar);
						}
					}

					Scheduler.Schedule(RxApp.MainThreadScheduler, new Action(() => {
						HideProgressDialog();
						if (FIcon == 0) {
							Utils.ShowInfoMessage(LogEventType.Information, "Detecting Offline Media:", "Done! No offline media found", 0, false, true);
						}
						else {
							// Only the first generated image is drawn into the waveform view.
							var spath = $@"{Utils.appDataFolder}Tmp\{Utils.PrefixOfflineWaveImage}1.png";

							var rect = new Avalonia.Rect(0, 0, WaveformViewModel.Instance.canvasWidth, Utils.WaveformHeight);
							var wb = new RenderTargetBitmap(new Avalonia.PixelSize((int)rect.Width, (int)rect.Height));

							using (var re = wb.CreateDrawingContext()) {
								var surfaceSize = new Avalonia.Size(rect.Width, rect.Height);
								var finalSize = new Avalonia.Size(rect.Width, rect.Height);

								re.FillRectangle(WaveformViewModel.Instance.BackColor,
									new Avalonia.Rect(0, 0, finalSize.Width, finalSize.Height));

								// The image is drawn at a fixed 800 x 85 inside a bitmap the size
								// of the canvas.
								WaveformViewModel.Instance.width = 800;
								WaveformViewModel.Instance.height = 85;

								// If the image cannot be loaded, an empty bitmap is drawn instead.
								var img = (Avalonia.Media.IImage?)Applications.LoadImageBitmap(spath) ?? new Bitmap(new MemoryStream());
								re.DrawImage(img, new Avalonia.Rect(0, 0, WaveformViewModel.Instance.width, WaveformViewModel.Instance.height));

								var mwin = (App.DefaultMainWindow as MainWindow);
								mwin.imgWaveForm.Source = wb;
								mwin.imgWaveForm.Width = rect.Width;
								mwin.imgWaveForm.Height = rect.Height;
							}
							
							Utils.ShowInfoMessage(LogEventType.Information, "Detecting Offline Media:", "Waveform files generated", 0, false, true);
						}
					}));
				} catch (Exception ex) {
					Utils.HideProgressDialog();
					Utils.ShowMessage(LogEventType.Error, "Getting Offline Media:", "An error occurred while getting offline medias in your database.", ex.Message);
				}
			}));
		}

		public async void OnShowUnburntRecords() {
			soundPlayer.Pause();
			IDBProvider dbProvider = ((App)Avalonia.Application.Current!).GetDBProvider();
			try {
				var records = await dbProvider.OnGetEditedRecordsAsync();
				// An empty result means every record is in sync.
				if (records.Count == 0) {
					Utils.ShowInfoMessage(LogEventType.Success, "Show Unburnt Records:", "All database values and file metadata are already in sync.");
				}
				else {
					// Records with a null id are left out of the search.
					var idList = records.Where(x => x.id != null).Select(x => (long)x.id!).ToArray();
					await ResultsViewModel.Instance.DoSearchFromIDs(idList, 0);
				}
			} catch (Exception ex) {
				Helper.Utils.LogWrite(LogEventType.Error, ex.Message);
				Utils.ShowInfoMessage(LogEventType.Error, "Show Unburnt Records:", "An error occurred while searching for unburnt records.");
			}
		}
	}
}
