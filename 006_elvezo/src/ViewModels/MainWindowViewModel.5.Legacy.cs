/*
 * Holds three database maintenance actions of the main window view model: building an 'Import'
 * from another SQLite database file, listing records that share a file name, and marking records
 * whose files are missing on disk. Each action pauses playback and shows a progress dialog. It
 * then runs the work on RxApp.TaskpoolScheduler and posts dialog and view updates back through
 * RxApp.MainThreadScheduler. The import and duplicate actions first return when a database job is
 * running or the session lacks the needed permission. Results reach the user as a ResultsViewModel
 * search or as a waveform image.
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
		/// The user picks one .db file and names the import. The rows are then read on the task
		/// pool and added to the current database one by one, under a cancellable progress dialog.
		/// </summary>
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

			// A closed picker gives an empty list, and nothing more happens.
			if (fileList == null || fileList.Count == 0) {
				return;
			}

			// The file Uri's AbsolutePath is percent-encoded, so a folder such as "My Sounds"
			// arrives as "My%20Sounds" and must be unescaped before file access.
			var importFile = Uri.UnescapeDataString(fileList[0].Path.AbsolutePath);

			// The suggested name is the file name made unique among existing imports. The user may
			// edit it, and an empty answer cancels.
			var importName = NodeTreeViewModel.Instance.Imports.GetUniqueName(Path.GetFileNameWithoutExtension(importFile), false);
			importName = await Utils.ShowInputDialog("Create 'Import' from Database:", "Name this 'Import'", "/Assets/NodeTree/BHImports.svg", importName);
			if (importName.Length == 0)
				return;

			// importId stays 0 until the first accepted row creates the Import node. lastSoundId
			// receives the id of the latest sound added to the current database.
			long importId = 0;
			long lastSoundId = 0;
			ShowWaitDialog("Creating an 'Import' from Database...", "Please wait...This may take some time..");

			Scheduler.Schedule(RxApp.TaskpoolScheduler, new Action(() => {
				SQLiteDatabase? db = null;
				try {
					db = new SQLiteDatabase(importFile);
					// Only the id, folder, filename and is_dead columns are read, sorted by folder
					// and then by lowercase file name. The source database is closed before the
					// loop runs.
					var sounds = db.GetSoundRecords(new FilterParam("id,folder,filename,is_dead", "", 0, 0, 25)
						.AddSort("folder", Filter.SortOrderType.ASC)
						.AddSort("lower(filename)", Filter.SortOrderType.ASC));

					db.Close();

					Utils.ShowMessage(LogEventType.Information, "Creating an 'Import' from Database:", "Importing '" + importName + "' to Current Database...");
					var totalLine = sounds.Count;

					// The switch from the wait dialog to the progress dialog is posted to the UI
					// thread, and the loop starts without waiting for it.
					Scheduler.Schedule(RxApp.MainThreadScheduler, new Action(() => {
						HideWaitDialog();
						IsVisibleCancelButton = false;
						IsVisibleProgressBar = true;
						ProgressDialogIsEnableCancel = true;
						ShowProgressDialog("Creating an 'Import' from Database:", "Importing '" + importName + "'", "", true, null);
					}));

					var wasCancelled = false; // Check if cancel button was pressed
					// Closing the progress dialog sets ProgressDialogIsShowing to false. The loop
					// checks this once per row, so a cancel ends the import after the row in
					// progress.
					for (var i = 0; i < totalLine; i++) {
						// Check if user pressed the cancel button
						if (ProgressDialogIsShowing == false) // This will break the for loop when the cancel button was pressed
						{
							wasCancelled = true;
							break;
						}

						var sq = sounds[i];
						var filename = sq["filename"].ToString();

						var id = sq["id"].ToString();
						// Rows with id 0 or no folder are skipped. A non-numeric id makes
						// long.Parse throw, which the outer catch turns into an error message that
						// ends the whole import.
						if (id == null || long.Parse(id) == 0) {
							continue;
						}

						var folder = sq["folder"].ToString();
						if (folder == null || folder == "") {
							continue;
						}

						var oldid = long.Parse(id);

						var targetPath = Path.GetFullPath(Path.Combine(folder, filename));
						// System files such as Thumbs.db and .DS_Store, and names starting with
						// "@", are skipped. Files no longer on disk are skipped by the next check.
						if (filename == "Thumbs.db" || filename == ".DS_Store" || filename.Substring(0, 1) == "@")
							continue;

						if (!File.Exists(targetPath))
							continue;

						// The folder component joins the import name and the source folder with
						// "|", for example "Drums|D:\Kits".
						var fc = importName + "|" + folder;
						var soundRecord = new DBComponentController.BHSound(fc, ref id, targetPath, importId);

						// Only the first accepted row creates the Import node, using the id that
						// the BHSound constructor left in id. That record is then marked dirty and
						// not new.
						if (importId == 0 && id != null) {
							importId = NodeTreeViewModel.Instance.Imports.Add(importName, Convert.ToInt32(id));
							soundRecord.isDirty = true;
							soundRecord.isNew = false;
						}

						// The percentage is taken over all source rows, skipped ones included. Row
						// 50 of 200 gives 25.
						var pBar = (int)Math.Round(((float)i / (float)totalLine) * 100, 0);
						if (pBar > 100)
							pBar = 100;
						Utils.UpdateProgressDialog(pBar);

						// AddSound updates lastSoundId and id through ref. The queued operation
						// below pairs the import, the row's id in the source database and the new
						// id.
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

					// The value is copied before it is captured by the scheduled lambda below.
					var tmp = lastSoundId;

					//Search result
					Scheduler.Schedule(RxApp.TaskpoolScheduler, new Action(async () => {

						// The search over the new import runs only when at least one sound was
						// added.
						if (tmp > 0) {
							var imports = new long[1];
							imports[0] = importId;
							await ResultsViewModel.Instance.DoSearchFromImports(imports);
						}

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


		/// <summary>
		/// Nothing is deleted here. Records are grouped by bare file name, and every record after
		/// the first of each group is shown as a search result. The action needs DatabaseEdit
		/// permission.
		/// </summary>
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
			// The cancel callback sets the flags at most once. Cancel is then disabled right away,
			// so the scan runs to the end.
			ShowProgressDialog(title, msg, "scanning...", false, () => {
				if (!isCancel) {
					isCancel = true;

					ProgressDialogIsShowing = false;
					Utils.ProgressDialogCancelled = true;
				}
			});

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
					// Folders are ignored in the grouping. Three records named "kick.wav" in
					// different folders give two duplicate ids, and the first one listed is kept.
					// A null id is added as 0.
					var groups = records.GroupBy(s => Path.GetFileName(s.filename)).Where(g => g.Count() > 1);

					foreach (var g in groups) {
						foreach (var r in g.Skip(1)) {
							duplicateIds.Add(r.id ?? 0);
						}
					}

					// The temporary peak wave file is deleted, so no waveform of an earlier sound
					// is left over.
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
						// The duplicates replace the current results, and the waveform is cleared
						// because the shown sound may no longer be among them.
						await ResultsViewModel.Instance.DoSearchFromIDs(duplicateIds.ToArray(), 0, false, true);
						WaveformViewModel.Instance.ClearSoundWaveForm();
					}

					Utils.ShowInfoMessage(LogEventType.Information, "Detecting Duplicate Media:", tmsg);
				}));
			}));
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
						// A record without a path becomes "". File.Exists then answers false, so
						// that record is counted as offline.
						var targetPath = (string?)r.path ?? "";
						if (targetPath.Length > 0 && Utils.IsWindowsOS())
							targetPath = targetPath.Replace("/", "\\");

						// if file does not exist generate a waveform that has the text bouncing around in it
						if (!File.Exists(targetPath)) {
							var strokeSize = 3;

							// FIcon both counts offline files and numbers their images: 1.png,
							// 2.png and so on.
							++FIcon;
							strokeSize = 10;

							var msgImage1 = Utils.RenderTextWaveformImage(targetPath, "File Offline", strokeSize);

							var ms = new MemoryStream();
							msgImage1.Save(ms);
							ms.Seek(0, System.IO.SeekOrigin.Begin);

							RenameViewModel.FilteredPath(targetPath, $@"{Utils.appDataFolder}Tmp\{Utils.PrefixOfflineWaveImage}{FIcon}.png", false);
							// Each offline file gets a "File Offline" PNG in the app's Tmp folder,
							// named with PrefixOfflineWaveImage and the count.
							Utils.App_Save_File_path(ms, $@"{Utils.appDataFolder}Tmp\{Utils.PrefixOfflineWaveImage}{FIcon}.png", false);

							// Progress moves only on offline files, measured against all files.
							// With 10 offline out of 40 the bar ends at 25.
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
							// Only the first generated image is shown. It is drawn at 800 by 85
							// onto a canvas as wide as the waveform view, filled with its back
							// colour, and then set as the main window's waveform image.
							var spath = $@"{Utils.appDataFolder}Tmp\{Utils.PrefixOfflineWaveImage}1.png";

							var rect = new Avalonia.Rect(0, 0, WaveformViewModel.Instance.canvasWidth, Utils.WaveformHeight);
							var wb = new RenderTargetBitmap(new Avalonia.PixelSize((int)rect.Width, (int)rect.Height));

							using (var re = wb.CreateDrawingContext()) {
								var surfaceSize = new Avalonia.Size(rect.Width, rect.Height);
								var finalSize = new Avalonia.Size(rect.Width, rect.Height);

								re.FillRectangle(WaveformViewModel.Instance.BackColor,
									new Avalonia.Rect(0, 0, finalSize.Width, finalSize.Height));

								WaveformViewModel.Instance.width = 800;
								WaveformViewModel.Instance.height = 85;

								// If the image can't be loaded, a bitmap from an empty stream is
								// used in its place.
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
					// Any failure during the scan closes the progress dialog and reports the
					// exception message.
					Utils.HideProgressDialog();
					Utils.ShowMessage(LogEventType.Error, "Getting Offline Media:", "An error occurred while getting offline medias in your database.", ex.Message);
				}
			}));
		}
	}
}
