/*
 * Copies the sound selected in the node tree to the configured transfer path. It turns the
 * selected tree item into one or more TagModel entries that snapshot the current playback, marker,
 * zoom and mute state, then checks them against format, cloud and existence rules. A
 * forced-reference request copies the files directly on the calling thread and stops there. Any
 * other request goes through the clipboard manager and a progress bar, and then runs transferNow,
 * the clipboard copy step and transferNext in that order on the task-pool scheduler.
 */
using Avalonia.Threading;
using elvezo.DAO;
using elvezo.Database;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.Properties;
using elvezo.Services;
using elvezo.ViewModels;
using elvezo.ViewModels.Controls;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.NodeTree;
using elvezo.ViewModels.Options;
using elvezo.ViewModels.Tools;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;

namespace elvezo.ViewModels
{
	public partial class MainWindowViewModel
	{
		// Note: Windows & Mac
		public void CopyFileForNodeTree(Action? completedAction = null)
		{
			// The optional callback is kept in the _completedAction field rather than called here,
			// and the transferring flag is cleared before any early return.
			_completedAction = completedAction;
			IsTransfering = false;

			// While a download is running, the copy is not started: the request is recorded as "C"
			// in postDLCmd, playback is paused and the method returns with nothing copied.
			if (isDownloading)
			{
				Utils.SetMark("Waiting to Copy ...", bDrawBar: true);
				postDLCmd = "C";
				soundPlayer.Pause();
				return;
			}

			// The target folder comes from the info-strip options; an empty value stops the copy
			// with a warning, and a folder that does not exist yet is created.
			string strTransferPath = elvezo.Models.elvezoOptions.Instance.InfoStripOption.TransferPath;
			if (string.IsNullOrEmpty(strTransferPath))
			{
				Utils.ShowMessage(LogEventType.Warning, "Target File Transfer Path Not Set:", "Please set one in the lower left of the application now.");
				return;
			}

			DirectoryInfo di = new DirectoryInfo(strTransferPath);
			if (!di.Exists) Directory.CreateDirectory(strTransferPath);

			Utils.SetMark("");

			// Split Check
			bool isWarningSplit = false;

			// Build selectedTagModels
			List<TagModel>? selectedTagModels = null;

			if (selectedTagModels == null)
			{
				selectedTagModels = new List<TagModel>();

				// The current tag count becomes the tagId of the new models, so they line up with
				// the next entry in the tag list.
				int nNextCount = TaglistViewModel.Instance.GetTagCount();

				// Copies the channel numbers of all extracted channels into a plain array that
				// each model carries; it stays null when nothing is extracted.
				int[]? extractedChannels = null;
				int nNumberOfExtractedChans = WaveformViewModel.Instance.extractedChans.Count;
				if (nNumberOfExtractedChans > 0)
				{
					extractedChannels = new int[nNumberOfExtractedChans];
					for (int j = 0; j < nNumberOfExtractedChans; j++)
					{
						extractedChannels[j] = WaveformViewModel.Instance.extractedChans[j].nChannelNum;
					}
				}

				SoundViewModel? sound = null;

				// Only three kinds of tree item yield a sound: a collection file is converted,
				// while history and transfer items already carry one. Any other selection leaves
				// sound null and ends in the warning below.
				if (CommonTreeDataGridViewModel.Instance.SelectedItem is elvezo.Models.NodeTree.CollectionFileItem selectedNode)
				{
					sound = CommonTreeDataGridViewModel.Instance.ConvertCollectionFileToSoundViewModel(selectedNode);
				}
				else if (CommonTreeDataGridViewModel.Instance.SelectedItem is elvezo.Models.NodeTree.HistoryItem selectedHisNode)
				{
					sound = selectedHisNode.Sound;
				}
				else if (CommonTreeDataGridViewModel.Instance.SelectedItem is elvezo.Models.NodeTree.XferItem selectedXferNode)
				{
					sound = selectedXferNode.Sound;
				}

				// Verify sound is not null before using it
				if (sound == null)
				{
					elvezo.Helper.Utils.LogWrite(
						elvezo.Helper.LogEventType.Warning,
						"CopyFileForNodeTree: No valid sound item selected or sound is null",
						"MainWIndowViewModel_Transfer.cs",
						"CopyFileForNodeTree"
					);

					// Show user message
					elvezo.Helper.Utils.ShowMessage(
						elvezo.Helper.LogEventType.Warning,
						"No File Selected",
						"No valid sound item selected or sound is null."
					);
					return;
				}

				// Verify sound properties before using them
				if (sound.folder == null)
				{
					elvezo.Helper.Utils.LogWrite(
						elvezo.Helper.LogEventType.Warning,
						$"CopyFileForNodeTree: sound.folder is null for file {sound.filename}",
						"MainWIndowViewModel_Transfer.cs",
						"CopyFileForNodeTree"
					);

					elvezo.Helper.Utils.ShowMessage(
						elvezo.Helper.LogEventType.Warning,
						"Invalid File Data",
						"The selected file has no folder path information."
					);
					return;
				}

				if (sound.filename == null)
				{
					elvezo.Helper.Utils.LogWrite(
						elvezo.Helper.LogEventType.Warning,
						"CopyFileForNodeTree: sound.filename is null",
						"MainWIndowViewModel_Transfer.cs",
						"CopyFileForNodeTree"
					);

					elvezo.Helper.Utils.ShowMessage(
						elvezo.Helper.LogEventType.Warning,
						"Invalid File Data",
						"The selected file has no filename information."
					);
					return;
				}

				// The stored path is encrypted. Personal cloud-pack files use a fixed key and all
				// others use the user ID. On macOS the directory part of the decrypted full path
				// is used, and on Windows the decrypted folder is used as is.
				string strSoundFullPathForPlay = "";

				// Set Whole path
				if (Utils.IsMacOS())
				{
					if ((CloudPackType)sound.is_cloudpack == CloudPackType.Personal)  // personal cloud file
					{
						strSoundFullPathForPlay = Path.GetDirectoryName(Encryption.Decrypt(sound.path, "bh-000"));
					}
					else
					{
						strSoundFullPathForPlay = Path.GetDirectoryName(Encryption.Decrypt(sound.path, strUserID));
					}
					
				}
				else
				{
					// Windows
					if ((CloudPackType)sound.is_cloudpack == CloudPackType.Personal)  // personal cloud file
					{
						strSoundFullPathForPlay = Encryption.Decrypt(sound.folder, "bh-000");
					}
					else
					{
						strSoundFullPathForPlay = Encryption.Decrypt(sound.folder, strUserID);
					}
				}

				string strLocalfilename = sound.filename;
				string strLocalFullPath = Path.Combine(strSoundFullPathForPlay, strLocalfilename);

				// Cloud Checkup
				if (strLocalFullPath.ToLower().StartsWith("http"))
				{
					isLocalCloud = Utils.DetermineLocalCloud(Path.Combine(appDataCloud, strLocalfilename));
					if (isLocalCloud)
					{
						strSoundFullPathForPlay = appDataCloud;
						strLocalFullPath = Path.Combine(appDataCloud, sound.filename);
					}
				}

				// Reverse?
				if (IsReversed)
				{
					strSoundFullPathForPlay = appDataTemp;
					strLocalFullPath = Path.Combine(strSoundFullPathForPlay, strTempReversedFile);
				}

				// Substpath for info
				strLocalFullPath = substPath(strLocalFullPath);
				strSoundFullPathForPlay = substPath(strSoundFullPathForPlay);

				// With extracted channels, one model is built per channel and all of them share
				// one tagId. For example, extracted channels 2, 5 and 7 give three models with tag
				// N and extractedChanNum 2, 5 and 7, and their isFalseModel values are false, true
				// and true. The counter is incremented only once, after the loop.
				if (nNumberOfExtractedChans != 0)
				{ // Extracted
					for (int k = nNumberOfExtractedChans, j = 0; j < k; j++)
					{
						int nExtractedChan = 0;
						if (nNumberOfExtractedChans > 0)
						{
							nExtractedChan = WaveformViewModel.Instance.extractedChans[j].nChannelNum;
						}

						bool isExtracted = WaveformViewModel.Instance.IsExtracted;

						int solo = iSoloed;

						// The nullable sound fields are cast with the null-forgiving operator, so
						// a null length, channel count, sample rate, bit depth, sync point or
						// cloud-pack flag throws here. When the yellow in-marker is visible,
						// zoomStartBytes and zoomEndBytes take the marked range. Otherwise they
						// take the zoom bounds. An empty start or end time string becomes 0.
						TagModel tm = new TagModel
						{
							id = 0,
							tagId = nNextCount,
							sFullPath = strLocalFullPath,
							sFilename = sound.filename,
							folder = strSoundFullPathForPlay,
							length = (double)sound.length!,
							channels = (int)sound.channels!,
							description = sound.description!,
							category = sound.category!,
							subcategory = sound.subcategory!,
							sample_rate = (int)sound.sample_rate!,
							bit_depth = (int)sound.bit_depth!,
							comments = sound.comments!,
							sync_point = (long)sound.sync_point!,
							pitch = soundPlayer.Pitch,
							pitchFx = soundPlayer.PitchFX,
							speed = soundPlayer.Speed,
							mrkYellowVisible = WaveformViewModel.Instance.mrkInYellowVisible,
							mrkSyncVisible = WaveformViewModel.Instance.mrkSyncVisible,
							startSec = InfoStripViewModel.Instance.StartSec == "" ? 0 : Utils.ConvertStringToRangeTime(InfoStripViewModel.Instance.StartSec), // so on double perfomance time consumption
							endSec = InfoStripViewModel.Instance.EndSec == "" ? 0 : Utils.ConvertStringToRangeTime(InfoStripViewModel.Instance.EndSec),
							startPos = WaveformViewModel.Instance.mrkInYellowMargin.Left,
							endPos = WaveformViewModel.Instance.mrkOutYellowMargin.Left + WaveformViewModel.Instance.mrkOutYellowMarginOffset,
							zoomStartBytes = WaveformViewModel.Instance.mrkInYellowVisible ? WaveformViewModel.Instance._rangeStart : WaveformViewModel.Instance._zoomStartBytes,
							zoomEndBytes = WaveformViewModel.Instance.mrkInYellowVisible ? WaveformViewModel.Instance._rangeEnd : WaveformViewModel.Instance._zoomEndBytes,
							extractedChanNum = nExtractedChan,
							is_split = sound.is_split,
							is_cloudpack = (long)sound.is_cloudpack!,
							isSummed2Mono = IsSummed2Mono,
							isDMixMono = IsDmixMono,
							isReversed = IsReversed,
							isSplitFiles = false,
							isExtracted = isExtracted,
							solo = solo,
							splitCount = 0,
							isFalseModel = (j < 1) ? false : true, // First one must be false
							extractedChannels = extractedChannels,
							splitPaths = null,
							isMashed = QAPViewModel.Instance.IsMashed,
							trackTitle = sound.track_title,

							isZoomed = WaveformViewModel.Instance._zoomed,
							isMuteChans01 = QAPViewModel.Instance.chkMute01,
							isMuteChans02 = QAPViewModel.Instance.chkMute02,
							isMuteChans03 = QAPViewModel.Instance.chkMute03,
							isMuteChans04 = QAPViewModel.Instance.chkMute04,
							isMuteChans05 = QAPViewModel.Instance.chkMute05,
							isMuteChans06 = QAPViewModel.Instance.chkMute06,
							isMuteChans07 = QAPViewModel.Instance.chkMute07,
							isMuteChans08 = QAPViewModel.Instance.chkMute08,
							isMuteChans09 = QAPViewModel.Instance.chkMute09,
							isMuteChans10 = QAPViewModel.Instance.chkMute10,
							isMuteChans11 = QAPViewModel.Instance.chkMute11,
							isMuteChans12 = QAPViewModel.Instance.chkMute12,
							isMuteChans13 = QAPViewModel.Instance.chkMute13,
							isMuteChans14 = QAPViewModel.Instance.chkMute14,
							isMuteChans15 = QAPViewModel.Instance.chkMute15,
							isMuteChans16 = QAPViewModel.Instance.chkMute16,
						};

						selectedTagModels.Add(tm);
					}
					nNextCount++;
				}
				else // Normal
				{
					// The normal case builds exactly one model with extractedChanNum 0. Unlike the
					// extracted models, it also records isDMixStereo and uses an empty array for
					// splitPaths instead of null.
					TagModel tm = new TagModel
					{
						id = 0,
						tagId = nNextCount,
						sFullPath = strLocalFullPath,
						sFilename = sound.filename!,
						folder = strSoundFullPathForPlay,
						length = (double)sound.length!,
						channels = (int)sound.channels!,
						description = sound.description!,
						category = sound.category!,
						subcategory = sound.subcategory!,
						sample_rate = (int)sound.sample_rate!,
						bit_depth = (int)sound.bit_depth!,
						comments = sound.comments!,
						sync_point = (long)sound.sync_point!,
						pitch = soundPlayer.Pitch,
						pitchFx = soundPlayer.PitchFX,
						speed = soundPlayer.Speed,
						mrkYellowVisible = WaveformViewModel.Instance.mrkInYellowVisible,
						mrkSyncVisible = WaveformViewModel.Instance.mrkSyncVisible,
						startSec = InfoStripViewModel.Instance.StartSec == "" ? 0 : Utils.ConvertStringToRangeTime(InfoStripViewModel.Instance.StartSec),
						endSec = InfoStripViewModel.Instance.EndSec == "" ? 0 : Utils.ConvertStringToRangeTime(InfoStripViewModel.Instance.EndSec),
						startPos = WaveformViewModel.Instance.mrkInYellowMargin.Left,
						endPos = WaveformViewModel.Instance.mrkOutYellowMargin.Left + WaveformViewModel.Instance.mrkOutYellowMarginOffset,
						zoomStartBytes = WaveformViewModel.Instance.mrkInYellowVisible ? WaveformViewModel.Instance._rangeStart : WaveformViewModel.Instance._zoomStartBytes,
						zoomEndBytes = WaveformViewModel.Instance.mrkInYellowVisible ? WaveformViewModel.Instance._rangeEnd : WaveformViewModel.Instance._zoomEndBytes,
						extractedChanNum = 0,
						isSummed2Mono = IsSummed2Mono,
						isDMixMono = IsDmixMono,
						isReversed = IsReversed,
						isSplitFiles = false,
						isExtracted = WaveformViewModel.Instance.IsExtracted,
						solo = iSoloed,
						splitCount = 0,
						isDMixStereo = QAPViewModel.Instance.IsDmixStereo,
						isFalseModel = false,
						is_split = sound.is_split,
						is_cloudpack = (long)sound.is_cloudpack!,
						extractedChannels = extractedChannels,
						splitPaths = new string[0],
						isMashed = QAPViewModel.Instance.IsMashed,
						trackTitle = sound.track_title,

						isZoomed = WaveformViewModel.Instance._zoomed,
						isMuteChans01 = QAPViewModel.Instance.chkMute01,
						isMuteChans02 = QAPViewModel.Instance.chkMute02,
						isMuteChans03 = QAPViewModel.Instance.chkMute03,
						isMuteChans04 = QAPViewModel.Instance.chkMute04,
						isMuteChans05 = QAPViewModel.Instance.chkMute05,
						isMuteChans06 = QAPViewModel.Instance.chkMute06,
						isMuteChans07 = QAPViewModel.Instance.chkMute07,
						isMuteChans08 = QAPViewModel.Instance.chkMute08,
						isMuteChans09 = QAPViewModel.Instance.chkMute09,
						isMuteChans10 = QAPViewModel.Instance.chkMute10,
						isMuteChans11 = QAPViewModel.Instance.chkMute11,
						isMuteChans12 = QAPViewModel.Instance.chkMute12,
						isMuteChans13 = QAPViewModel.Instance.chkMute13,
						isMuteChans14 = QAPViewModel.Instance.chkMute14,
						isMuteChans15 = QAPViewModel.Instance.chkMute15,
						isMuteChans16 = QAPViewModel.Instance.chkMute16,
					};

					nNextCount++;
					selectedTagModels.Add(tm);
				}
			}

			// check if any of the files are too large for FLAC
			bool checkFlex = false;
			// Scans every model. A FLAC target with more than 8 channels sets the split warning. A
			// model counts as a cloud file when its decrypted full path is a web link or its
			// folder is still encrypted, and the decryption key follows the same personal/user-ID
			// rule as above.
			foreach (TagModel tm in selectedTagModels)
			{
				if (TransferOptionViewModel.Instance.IdxFileFormat == (int)TransFormat.FLAC && tm.channels > 8)
				{
					isWarningSplit = true;
				}

				string strFullPath = tm.sFullPath;
				if (Encryption.IsEncrypt(tm.sFullPath))
				{
					if (tm.is_cloudpack == (long)CloudPackType.Personal)
					{
						strFullPath = Encryption.Decrypt(tm.sFullPath, "bh-000");
					}
					else
					{
						strFullPath = Encryption.Decrypt(tm.sFullPath, Instance.strUserID);
					}
				}

				if (strFullPath.StartsWith("http") || Encryption.IsEncrypt(tm.folder!))
				{
					checkFlex = true;
				}
			}

			// Last Check for FLC with more than 8 channels and avoid too large file issue
			if (checkFlex && selectedTagModels.Count > 1)
			{
				Utils.SetMark("Single Selections Only Allowed for Cloud files.", bDrawBar: true);
				return;
			}

			// Then we have already split files so we don't have to care channel count > 8 for flac.
			// Check the filename is pointing correct filename eg. clear failed path(e.g extracted temp files,etc)
			bool isExist = checkDoAllSelectedExist(selectedTagModels);
			if (!isExist) return;

			// Direct Copy?
			if (isForceRef)
			{
				try
				{
					bool isDownload = false;
					foreach (TagModel tagItem in selectedTagModels)
					{
						// Download the file from the link
						string copiedFile = Path.Combine(strTransferPath, tagItem.sFilename);
						bool isExtract = false;
						int nChans = iSoloed;
						if (tagItem.extractedChanNum > 0) nChans = tagItem.extractedChanNum;

						// Checking if the existing filename or prepare the new filename for avoid duplicated file is existing in target copy folder
						copiedFile = NewNameUtil.CreateUniqueFilename(copiedFile, nChans, bIsAnyChannelMuted(), out isExtract);
						tagItem.outputFilename = copiedFile;

						// A linked file is copied only from its local cloud cache. When no cached
						// copy exists, the file is skipped: it is not checked or added to history,
						// and the final status reports a failed download.
						if (tagItem.sFullPath.StartsWith("http"))
						{
							//Download My Cloud Files
							string strCloud = Path.Combine(appDataCloud, tagItem.sFilename);
							if (Utils.DetermineLocalCloud(strCloud))
							{
								File.Copy(strCloud, copiedFile);
								NodeTreeViewModel.Instance.AddXferHistory(tagItem);
							}
							else
							{
								isDownload = true;
								continue;
							}
						}
						else
						{
							File.Copy(tagItem.sFullPath, copiedFile);
							NodeTreeViewModel.Instance.AddXferHistory(tagItem);
						}
						// The tick is mirrored onto every tag-list row with the same tagId, so all
						// rows of one extracted set are ticked together.
						tagItem.isChecked = true;

						foreach (TagViewModel tagVM in TaglistViewModel.Instance.TagChildren)
						{
							if (tagItem.tagId == tagVM.TagModel!.tagId)
							{
								tagVM.IsChecked = tagItem.isChecked;
							}
						}
					}

					if (!isDownload)
					{
						Utils.SetMark("Copy Completed");
					}
					else
					{
						Utils.SetMark("CP Download Failed");
					}
				}
				catch (Exception ex)
				{
					// File.Copy without overwrite throws when the destination exists. That case is
					// reported as already copied, and every other error is logged. In both cases
					// the loop ends at the first failure, so later files are not copied.
					if (ex.ToString().Contains("already exist")) Utils.SetMark("Copied Already");
					else
					{
						Utils.SetMark("Copy Failed");
						Utils.LogWrite(
							LogEventType.Warning,
							$"An unexpected error occurred while copying:{ex}",
							"MainWIndowViewModel_Transfer.cs", "CopyFileForNodeTree");
					}
				}

				return;
			}

			// A FLAC target with more than 8 channels is refused before any clipboard or queue
			// work starts, and the user is told to pick BWAV instead.
			if (isWarningSplit)
			{
				selectedTagModels.Clear();
				Utils.ShowInfoMessage(LogEventType.Information, "FLAC doesn't allow for > 8 Channel Files:", "Please select the 'BWAV' transfer format and try again.");
				return;
			}

			// v4.4.2 - determine which of the files in tagmodel already exist in the clipboard folder, and tagmodel selected older version of the download folder
			foreach (TagModel tagItem in selectedTagModels)
			{
				// build the download filepath
				string clipboardFullPath = Path.Combine(TransferOptionViewModel.Instance.TransferPath, tagItem.sFilename);
				if (ClipboardManager.DoesFileContentExists(clipboardFullPath, tagItem.sFullPath))
				{
					tagItem.isTransferClipboard = false;
				}
				else
				{
					tagItem.isTransferClipboard = true;
				}
			}

			// v4.4.2 - update the clipboard manager with the selected models
			bool result = ClipboardManager.ManageClipboard(selectedTagModels);
			if (!result)
			{
				Utils.ShowWindowMessage(TitleType.XFER, LogEventType.Warning, "Error:", "ClipboardManager>ManageClipboard issue.", null);
				return;
			}

			// Existing queues are cleared before the new transfer is set up.
			ClearAllQueues();

			string strInfo = "Copy to Transfer Path:";
			if (IsDragging) strInfo = "Preparing to Drag:";

			int nCount = 0;

			// Single transfer to target transfer path
			TransferInfo transferInfo = new TransferInfo();
			if (selectedTagModels.Count == 1)
			{
				// len is a field, so the file length is read only when it still holds -1, and a
				// read that still gives -1 cancels the copy. A visible marked range or an active
				// zoom then replaces len with that span in bytes, clamped at zero.
				if (len == -1) len = GetFileLengthInBytes(selectedTagModels[0]);
				if (len == -1)
				{
					Utils.SetMark("Copy Cancelled: Can't read the file:0", true);
					return;
				}

				if (WaveformViewModel.Instance.mrkInYellowVisible)
				{
					len = Math.Max(WaveformViewModel.Instance._rangeEnd - WaveformViewModel.Instance._rangeStart, 0);
				}
				else if (WaveformViewModel.Instance.zoomed)
				{
					len = Math.Max(WaveformViewModel.Instance._zoomEndBytes - WaveformViewModel.Instance._zoomStartBytes, 0);
				}

				// A single file of at most 11644096 bytes gets the progress bar without the extra
				// flag. Larger single files, and every multi-file transfer, pass true.
				if (len <= 11644096)
				{
					transferInfo.infoBar = Utils.ShowProgressInfoBar(ProgressType.progressCopy, strInfo, "Transferring file...");
				}
				else
				{
					transferInfo.infoBar = Utils.ShowProgressInfoBar(ProgressType.progressCopy, strInfo, "Transferring file...", true);
				}
			}
			else
			{
				transferInfo.infoBar = Utils.ShowProgressInfoBar(ProgressType.progressCopy, strInfo, "Transferring Multiple files...", true);
			}

			transferInfo.filesToTransfer = new Queue<TagModel>();
			transferInfo.bFromTagList = false;

			// The rest runs on the task-pool scheduler, so this method returns before the copy
			// finishes. transferNow runs first. Next, each flagged model's output file is copied
			// to its name in the transfer folder, and a failed copy is logged and skipped without
			// stopping the loop. Last, transferNext is called.
			RxApp.TaskpoolScheduler.Schedule(() =>
			{
				transferNow(selectedTagModels);

				// v4.4.2 BEGIN - process the clipboard files and properly copy only the files that need to actually be copied
				// loop thru the tagmodel list
				foreach (TagModel tagItem in selectedTagModels)
				{
					// build the download filepath
					string clipboardFullPath = Path.Combine(TransferOptionViewModel.Instance.TransferPath, tagItem.sFilename);

					if (tagItem.isTransferClipboard)
					{
						// case 3: now we are clear to copy from the transfer to clipboard folder
						try
						{
							// copy the files over
							File.Copy(tagItem.outputFilename!, clipboardFullPath);
						}
						catch (Exception ex)
						{
							// copy the files over anyways
							Utils.LogWrite(
								LogEventType.Warning,
								$"An unexpected error occurred while copying:{tagItem.outputFilename}-{ex}",
								"MainWIndowViewModel_Transfer.cs", "CopyFileForNodeTree");
						}
					}
				}

				// now the clipboard folder exactly reflects the transfer folder. Bingo!
				// v4.4.2 END - process the clipboard files and properly copy only the files that need to actually be copied

				transferNext();
			});
		}
	}
}
