/*
 * Edits the selected sound destructively: writing one iXML field, trimming it to a selection,
 * reversing a whole file or a region, and running the background work for channel restore and for
 * building waveform caches. A trim turns the selection's pixel span into cut intervals and appends
 * one entry to each of WaveformViewModel's history lists. It writes a new file from those
 * intervals, then reloads playback and the waveform from that file. Reversal decodes the source
 * through a BASS reverse stream into a PCM file under appDataTemp. The bReverseAfterCopy flag
 * makes ReverseRegion start a copy first and reverse only on a later call. Waveform building polls
 * WaveformEngine for each sound and tallies the outcomes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using System.Runtime.CompilerServices;
using System.Threading;
using Avalonia.Input;
using Avalonia.Threading;
using elvezo.Chunks.Writers;
using elvezo.Database;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.Services;
using elvezo.Theme.UI.Controls;
using elvezo.Views;
using static elvezo.MarkerClass;
using ReactiveUI;
using Un4seen.Bass;
using Un4seen.Bass.AddOn.Enc;
using Un4seen.Bass.AddOn.Fx;
using Avalonia.Layout;
using Avalonia.Media;
using FluentAvalonia.UI.Controls;
using elvezo.Models.Tools;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Tools;
using elvezo.Views.Documents;
using elvezo.WPFSoundVisualizationLib;
using Dock.Model.Mvvm.Controls;
using Enum = elvezo.Model.Enum;

namespace elvezo.ViewModels;

public partial class MainWindowViewModel : ReactiveObject
{
	/// <summary>
	/// Writes a single iXML value into the file at CompletePath and returns whether Write
	/// succeeded. It returns false when the field maps to a parameter type of zero or the file does
	/// not open. The using block disposes the writer on every path, including the early return.
	/// </summary>
	public bool WriteiXMLTail(string CompletePath, long id, string field, string value)
	{
		ulong parameterType = iXMLTailWriter.GetiXMLParameterType(field);
		if (parameterType != 0)
		{
			using (iXMLTailWriter iXMLTailWriter = new iXMLTailWriter(isLocalCloud))
			{
				if (iXMLTailWriter.Open(CompletePath))
				{
					// The writer is filled from record id first, so the two set calls below change
					// only the one parameter and its album/company counterpart.
					iXMLTailWriter.FillFromResults(id);
					iXMLTailWriter.SetiXMLParameter((iXMLParameterType)parameterType, value);
					iXMLTailWriter.SetiXMLSTMediaAlbumOrCompany((iXMLParameterType)parameterType, value);
					return iXMLTailWriter.Write();
				}
			}
		}
		return false;
	}

	/// <summary>
	/// Trims the selected sound to the current selection, or to the zoomed span when zoomed. It is
	/// refused without a selection or zoom, when DestructiveDenied holds, and after 20 revisions.
	/// Each trim appends to revisionList, markerHistoryList and frameLengthList, and to
	/// syncPointList under the sync condition. Those appends are undone if no file is written.
	/// </summary>
	public void TrimDestructively()
	{
		Utils.DeepLogWrite("TrimDestructively: ENTERED");
		SoundViewModel soundViewModel = SelectedSound;
		bool isTrim = true;
		if (!WaveformViewModel.Instance.selectionRangeVisible && !WaveformViewModel.Instance._zoomed)
		{
			Utils.DeepLogWrite("TrimDestructively: EXIT - no selection range or zoom");
			return;
		}
		if (DestructiveDenied())
		{
			Utils.DeepLogWrite("TrimDestructively: EXIT - DestructiveDenied");
			return;
		}
		if (soundViewModel == null)
		{
			Utils.DeepLogWrite("TrimDestructively: EXIT - ritem is null");
			return;
		}
		string sourcePath = soundViewModel.sFullPath;
		// In a merged view the cut is taken from the extracted temp file. If that file is gone the
		// method returns without a message.
		if (WaveformViewModel.Instance.IsMerged && strTempExtractedFile != "")
		{
			sourcePath = Path.Combine(appDataTemp, strTempExtractedFile);
			if (!File.Exists(sourcePath))
			{
				return;
			}
		}
		// The history is capped at 20 trims or deletes. A twenty-first attempt only shows a
		// message.
		if (WaveformViewModel.Instance.revisionList.Count >= 20)
		{
			Utils.ShowMessage(LogEventType.Basic, "20+ times Destructive Editing NOT Allowed", "Can't Trim Destructively or Delete Selected Region more than 20 times.", null, null);
			return;
		}
		try
		{
			// The previous trim output is deleted before its name is replaced by the new file's
			// name further down.
			if (File.Exists(sFileWithoutRegionName))
			{
				File.Delete(sFileWithoutRegionName);
			}
			if (!soundPlayer._IsSplitFiles)
			{
				double startX = -1.0;
				double endX = -1.0;
				// With no compressed points there is no waveform to map pixels from. This also
				// keeps the zoom mapping below from dividing by zero.
				if (MyWaveForm.Instance.CompressedPointCount <= 0)
				{
					return;
				}
				// The first scale is kept only before the first revision, so it reflects the
				// unedited file.
				if (WaveformViewModel.Instance.revisionList.Count == 0 && MyWaveForm.Instance.Scales != null)
				{
					oldScale = MyWaveForm.Instance.Scales[0];
				}
				if (WaveformViewModel.Instance._zoomed)
				{
					// Zoom bounds are point indexes, scaled to timeline pixels. For example,
					// zoomStart 250 of 1000 points on an 800-wide timeline gives startX 200, and
					// zoomEnd 750 gives endX 600.
					startX = (double)WaveformViewModel.Instance._zoomStart / (double)MyWaveForm.Instance.CompressedPointCount * ((Layoutable)WaveformTimeline.Instance).Width;
					endX = (double)WaveformViewModel.Instance._zoomEnd / (double)MyWaveForm.Instance.CompressedPointCount * ((Layoutable)WaveformTimeline.Instance).Width;
				}
				else
				{
					startX = WaveformViewModel.Instance.mrkInYellowMargin.Left;
					// The out marker's margin sits its offset left of the selection's end (as OnAddRegion reads it).
					endX = WaveformViewModel.Instance.mrkOutYellowMargin.Left + WaveformViewModel.Instance.mrkOutYellowMarginOffset;
				}
				// delRgnList is replaced wholesale by this result, and the new file is cut from
				// sourcePath using only that list. So the intervals must already hold every
				// earlier cut.
				List<double> globalIntervals = GetGlobalIntervals(startX, endX, WaveformViewModel.Instance.delRgnList, isTrim);
				// Frames are samples divided by channels, e.g. 96000 stereo samples give 48000
				// frames. After earlier trims, the last recorded length replaces this value.
				long totalFrames = MyWaveForm.Instance.TotalSampleCount / MyWaveForm.Instance.ChannelNumber;
				if (WaveformViewModel.Instance.frameLengthList.Count > 0)
				{
					totalFrames = WaveformViewModel.Instance.frameLengthList.Last();
				}
				// Kept so the region list can be put back if writing the file fails.
				List<double> prevDelRgnList = new List<double>(WaveformViewModel.Instance.delRgnList);
				WaveformViewModel.Instance.delRgnList.Clear();
				foreach (double interval in globalIntervals)
				{
					WaveformViewModel.Instance.delRgnList.Add(interval);
				}
				WaveformViewModel.Instance.revisionList.Add(globalIntervals);
				List<MarkerStruct> adjustedMarkers = GetAdjustedMarkers(startX, endX, totalFrames, isTrim);
				WaveformViewModel.Instance.markerHistoryList.Add(adjustedMarkers);
				// The same condition guards the removal in the failure branch, so syncPointList
				// grows and shrinks in step with the other history lists.
				if (!soundViewModel.sync_point.HasValue || soundViewModel.sync_point != 0L)
				{
					long adjustedSync = GetAdjustedSync(startX, endX, totalFrames, isTrim);
					WaveformViewModel.Instance.syncPointList.Add(adjustedSync);
				}
				// Appended so the next trim reads this length back as its total frames.
				long currentTotalFrames = GetCurrentTotalFrames(startX, endX, isTrim);
				WaveformViewModel.Instance.frameLengthList.Add(currentTotalFrames);
				// Extracted channels are appended to extractedChansOld without clearing it first.
				foreach (ExtractChanModel extractedChan in WaveformViewModel.Instance.extractedChans)
				{
					extractedChansOld.Add(extractedChan);
				}
				// sample_rate.Value throws when the rate is null. The outer catch then logs the
				// exception.
				sFileWithoutRegionName = CreateFileWithoutOrFromRegion(sourcePath, WaveformViewModel.Instance.delRgnList, (int)soundViewModel.sample_rate.Value);
				// An empty name means no file was written. The region list gets the earlier cuts back
				// and the history entries just added are dropped.
				if (sFileWithoutRegionName.Length == 0)
				{
					WaveformViewModel.Instance.delRgnList.Clear();
					WaveformViewModel.Instance.delRgnList.AddRange(prevDelRgnList);
					List<double> lastRevision = WaveformViewModel.Instance.revisionList[WaveformViewModel.Instance.revisionList.Count - 1];
					WaveformViewModel.Instance.revisionList.Remove(lastRevision);
					WaveformViewModel.Instance.markerHistoryList.RemoveAt(WaveformViewModel.Instance.markerHistoryList.Count - 1);
					if (!soundViewModel.sync_point.HasValue || soundViewModel.sync_point != 0L)
					{
						WaveformViewModel.Instance.syncPointList.RemoveAt(WaveformViewModel.Instance.syncPointList.Count - 1);
					}
					WaveformViewModel.Instance.frameLengthList.RemoveAt(WaveformViewModel.Instance.frameLengthList.Count - 1);
					return;
				}
				// The range start is saved as the play position to restore once the new file is
				// loaded.
				pos = WaveformViewModel.Instance._rangeStart;
				bAutoPlayBefore = (InfoStripViewModel.Instance.IsAutoPlay ? true : false);
				// The new sound carries only folder, name, description and channels. A merged view
				// forces one channel, since the cut was taken from the extracted channel.
				SoundViewModel trimmedSound = new SoundViewModel();
				trimmedSound.sFolder = Path.GetDirectoryName(sFileWithoutRegionName);
				trimmedSound.filename = Path.GetFileName(sFileWithoutRegionName);
				trimmedSound.description = soundViewModel.description;
				trimmedSound.channels = soundViewModel.channels;
				if (WaveformViewModel.Instance.IsMerged)
				{
					trimmedSound.channels = 1L;
				}
				// Marker data is saved against the trimmed file before the player is torn down and
				// reloaded.
				MarkersViewModel.Instance.SaveMarkerData(trimmedSound, false, true);
				soundPlayer.InitBASS();
				// Autoplay is forced off while the new file loads, so loading does not start
				// playback. It is restored after the waveform is rebuilt.
				InfoStripViewModel.Instance.IsAutoPlay = false;
				InfoStripViewModel.Instance.IsContinue = false;
				soundPlayer.Stop();
				Bass.BASS_StreamFree(soundPlayer.Streams[0]);
				Bass.BASS_ChannelStop(soundPlayer.Streams[0]);
				// Zoom, selection and marker visibility are reset because their pixel positions
				// refer to the file's old length.
				WaveformViewModel.Instance.zoomList.Clear();
				WaveformViewModel.Instance.zoomLevel = 0;
				WaveformViewModel.Instance._zoomStart = (WaveformViewModel.Instance._zoomEnd = -1);
				WaveformViewModel.Instance.selectionRangeVisible = false;
				WaveformViewModel.Instance.selectionHighlightVisible = false;
				WaveformViewModel.Instance.mrkOutYellowVisible = false;
				WaveformViewModel.Instance.mrkInYellowVisible = false;
				WaveformViewModel.Instance.mrkInVisible = false;
				WaveformViewModel.Instance.mrkOutVisible = false;
				WaveformViewModel.Instance.IsmrkStartVisible = false;
				WaveformViewModel.Instance.IsmrkEndVisible = false;
				WaveformViewModel.Instance.mrkTriggerVisible = false;
				// Play then Stop opens the new stream so its length can be read and the position
				// set. Playback is left stopped at pos.
				soundPlayer.Play(sFileWithoutRegionName);
				len = Bass.BASS_ChannelGetLength(soundPlayer.Streams[0]);
				soundPlayer.SetPosition(pos);
				soundPlayer.Stop();
				soundPlayer._PausePos = pos;
				bIsEdited = true;
				// The old waveform is removed before one is built from the trimmed sound.
				WaveformDelete();
				WaveformCreate(trimmedSound);
				DrawPlayHead();
				InfoStripViewModel.Instance.IsAutoPlay = bAutoPlayBefore;
				MainWindow.Instance.FocusManager?.ClearFocus();
				Utils.DeepLogWrite("TrimDestructively: COMPLETED - _PausePos set to 0, ClearFocus called");
			}
			else
			{
				Utils.SetMark("NOT Allowed for Split Files");
			}
		}
		catch (Exception ex)
		{
			Utils.LogWrite(LogEventType.Error, "Problem in Doing Trim Destructively:" + ex);
		}
	}

	/// <summary>
	/// Returns true to block a destructive edit in these cases: outside the Advanced version, with
	/// no selection, for http or local cloud files, or in the NodeTree tab. Playback is paused only
	/// when the checks before the tab check pass.
	/// </summary>
	private bool DestructiveDenied()
	{
		if (Version != VersionControl.Advanced)
		{
			return true;
		}
		SoundViewModel soundViewModel = SelectedSound;
		if (soundViewModel == null)
		{
			return true;
		}
		if (soundViewModel.sFullPath.StartsWith("http") || isLocalCloud)
		{
			Utils.SetMark("Cloud File Editing NOT Possible.");
			return true;
		}
		soundPlayer.Pause();
		if (TabState == Enum.TabStateEnum.NodeTreeResult)
		{
			Utils.SetMark("NOT Allowed for NodeTree Items.");
			return true;
		}
		return false;
	}

	/// <summary>
	/// Reverses only the region when isRegion() reports one, and refreshes the view either way.
	/// </summary>
	public void OnReverseFile()
	{
		ReverseFile(bRefresh: true, isRegion());
	}

	/// <summary>
	/// Reverses the selected file into appDataTemp and, when bRefresh is set, redraws and plays the
	/// result. During a download it only stores the "R" command in postDLCmd and returns. A region
	/// reversal is used only if no reversed region is pending and the view is not extracted.
	/// </summary>
	public void ReverseFile(bool bRefresh, bool isRegion = false)
	{
		if (Version != VersionControl.Advanced)
		{
			return;
		}
		if (isDownloading)
		{
			Utils.SetMark("Waiting to Reverse ...");
			postDLCmd = "R";
			soundPlayer.Pause();
			return;
		}
		SoundViewModel soundViewModel = SelectedSound;
		if (soundViewModel == null)
		{
			Utils.SetMark("Reverse Error: No file selected!");
			return;
		}
		bool isSoloMute = false;
		Utils.ClearMark();
		soundPlayer.Stop();
		if (soundPlayer._IsSplitFiles)
		{
			Utils.SetMark("Can't Reverse Split Files.");
			return;
		}
		bool regionReverseReset = false;
		strTempReversedFile = "";
		// When a reversed file already holds a region span, both byte ranges are cleared. The full
		// file is then reversed instead of the region.
		if (IsReversed && WaveformViewModel.Instance._zoomStartBytes != -1 && WaveformViewModel.Instance._zoomEndBytes != -1)
		{
			regionReverseReset = true;
			WaveformViewModel.Instance._zoomStartBytes = (WaveformViewModel.Instance._zoomEndBytes = -1L);
			WaveformViewModel.Instance._zoomStartBytesForRev = (WaveformViewModel.Instance._zoomEndBytesForRev = -1L);
		}
		if (isRegion && !regionReverseReset && !WaveformViewModel.Instance.IsExtracted)
		{
			ReverseRegion("", bRefresh);
			return;
		}
		Utils.DeepLogWrite($"ReverseFile: filePath={soundViewModel.sFullPath}, IsExtracted={WaveformViewModel.Instance.IsExtracted}, IsReversed={IsReversed}, isRegion={isRegion}");
		// For http folders, isLocalCloud is set from the cached copy under appDataCloud. A local
		// cloud source that is not already a reversed output is then read from appDataCloud.
		if (soundViewModel.sFolder.StartsWith("http"))
		{
			isLocalCloud = Utils.DetermineLocalCloud(Path.Combine(appDataCloud, soundViewModel.sFilenameOnly + soundViewModel.sExtension));
		}
		if (isLocalCloud && !soundViewModel.sFilenameOnly.Contains("_Rvrs"))
		{
			soundViewModel.sFolder = appDataCloud;
		}
		string sourcePath = soundViewModel.sFullPath;
		// A name that already contains _Rvrs is reused as the base. Otherwise _Rvrs.wav is
		// appended to the bare name. NewNameUtil then makes the path unique in appDataTemp.
		string reversedPath = (soundViewModel.sFilenameOnly.Contains("_Rvrs") ? NewNameUtil.CreateUniqueFilename(Path.Combine(appDataTemp, soundViewModel.filename), iSoloed, bIsAnyChannelMuted(), out isSoloMute) : NewNameUtil.CreateUniqueFilename(Path.Combine(appDataTemp, soundViewModel.sFilenameOnly + "_Rvrs.wav"), iSoloed, bIsAnyChannelMuted(), out isSoloMute));
		byte[] buffer = new byte[20000];
		try
		{
			if (!Directory.Exists(appDataTemp))
			{
				Directory.CreateDirectory(appDataTemp);
			}
			if (!File.Exists(sourcePath))
			{
				Utils.SetMark("Reverse Error:  File Missing");
				return;
			}
			// BASS_FX_FREESOURCE hands the decode stream to the reverse stream. The decode stream
			// is freed by hand only when the reverse stream cannot be created.
			int stream = Bass.BASS_StreamCreateFile(sourcePath, 0L, 0L, BASSFlag.BASS_STREAM_DECODE);
			int srcStream = stream;
			stream = BassFx.BASS_FX_ReverseCreate(stream, 1f, BASSFlag.BASS_STREAM_DECODE | BASSFlag.BASS_FX_FREESOURCE);
			if (stream == 0 && srcStream != 0)
			{
				Bass.BASS_StreamFree(srcStream);
			}
			if (stream != 0)
			{
				// Each ChannelGetData call pulls decoded data through the encoder into the PCM
				// file. The loop runs until BASS returns -1 at the end of the stream or on error.
				// AUTOFREE ends the encoder when the stream is freed.
				BassEnc.BASS_Encode_Start(stream, reversedPath, BASSEncode.BASS_ENCODE_PCM | BASSEncode.BASS_ENCODE_AUTOFREE, null, IntPtr.Zero);
				while (Bass.BASS_ChannelGetData(stream, buffer, 20000) != -1)
				{
				}
				Bass.BASS_StreamFree(stream);
			}
			else
			{
				Utils.SetMark("File Reversing Error:");
				return;
			}
		}
		catch (Exception ex)
		{
			Utils.LogWrite(LogEventType.Error, "File Reversing Error: " + ex.Message);
			Utils.SetMark("File Reversing Error:");
			return;
		}
		// These are set only after the reversed file is fully written. A failure above returns
		// earlier and leaves strTempReversedFile empty.
		strTempReversedFile = Path.GetFileName(reversedPath);
		IsReversed = true;
		if (isLocalCloud)
		{
			// The reversed file lives in appDataTemp, so a local cloud sound's folder is pointed
			// there.
			soundViewModel.sFolder = appDataTemp;
		}
		if (bRefresh)
		{
			// IsExtracted is cleared only for the redraw and then restored.
			bool isExtracted = WaveformViewModel.Instance.IsExtracted;
			if (isExtracted)
			{
				WaveformViewModel.Instance.IsExtracted = false;
			}
			WaveformViewModel.Instance.WaveformRedraw();
			if (isExtracted)
			{
				WaveformViewModel.Instance.IsExtracted = true;
			}
			Utils.SetMark("File Reversed: (ESC) to Cancel");
			// The reversed file is opened for playback and left paused unless autoplay is on.
			soundPlayer.Play(Path.Combine(appDataTemp, strTempReversedFile));
			if (!InfoStripViewModel.Instance.IsAutoPlay)
			{
				soundPlayer.Pause();
				WaveformViewModel.Instance.mrkPlayHeadVisible = false;
			}
		}
		// Reached only on success. A later ReverseRegion call therefore starts again with a copy.
		bReverseAfterCopy = false;
	}

	/// <summary>
	/// Runs in two phases. When bReverseAfterCopy is false, it only sets the flag and starts
	/// CopyFile. Then it returns, so the region reversal happens on a later call with filePath set.
	/// </summary>
	public void ReverseRegion(string filePath, bool bRefresh)
	{
		SoundViewModel soundViewModel = SelectedSound;
		bool isSoloMute = false;
		if (!bReverseAfterCopy)
		{
			bReverseAfterCopy = true;
			// In the Tag tab with exactly one selected sound, that sound's tag is copied. Every
			// other case copies with null arguments.
			if (TabState == Enum.TabStateEnum.Tag)
			{
				List<TagModel> tags = new List<TagModel>();
				if (TaglistViewModel.Instance.SelectedSounds.Count == 1)
				{
					tags.Add(TaglistViewModel.Instance.SelectedSounds[0].TagModel);
					CopyFile(tags, null, false);
					return;
				}
			}
			CopyFile(null, null, false);
			return;
		}
		WaveformViewModel.Instance.mrkPlayHeadVisible = false;
		string reversedPath = Path.Combine(appDataTemp, Path.GetFileName(filePath));
		// The output is named the same way as in ReverseFile: an existing _Rvrs name is reused,
		// otherwise _Rvrs.wav is appended, then made unique in appDataTemp.
		reversedPath = ((!Path.GetFileName(filePath).Contains("_Rvrs")) ? NewNameUtil.CreateUniqueFilename(Path.Combine(appDataTemp, Path.GetFileNameWithoutExtension(filePath) + "_Rvrs.wav"), iSoloed, bIsAnyChannelMuted(), out isSoloMute) : NewNameUtil.CreateUniqueFilename(reversedPath, iSoloed, bIsAnyChannelMuted(), out isSoloMute));
		byte[] buffer = new byte[20000];
		try
		{
			if (!Directory.Exists(appDataTemp))
			{
				Directory.CreateDirectory(appDataTemp);
			}
			if (!File.Exists(filePath))
			{
				Utils.SetMark("Reverse Error:  File Missing");
				return;
			}
			int stream = Bass.BASS_StreamCreateFile(filePath, 0L, 0L, BASSFlag.BASS_STREAM_DECODE);
			int srcStream = stream;
			stream = BassFx.BASS_FX_ReverseCreate(stream, 1f, BASSFlag.BASS_STREAM_DECODE | BASSFlag.BASS_FX_FREESOURCE);
			if (stream == 0 && srcStream != 0)
			{
				Bass.BASS_StreamFree(srcStream);
			}
			if (stream != 0)
			{
				BassEnc.BASS_Encode_Start(stream, reversedPath, BASSEncode.BASS_ENCODE_PCM | BASSEncode.BASS_ENCODE_AUTOFREE, null, IntPtr.Zero);
				while (Bass.BASS_ChannelGetData(stream, buffer, 20000) != -1)
				{
				}
				Bass.BASS_StreamFree(stream);
			}
			else
			{
				Utils.SetMark("File Reversing Error:");
				return;
			}
		}
		catch (Exception ex)
		{
			Utils.LogWrite(LogEventType.Error, "File Reversing Error: " + ex.Message);
			Utils.SetMark("File Reversing Error:");
			return;
		}
		string fileName = Path.GetFileName(reversedPath);
		string directoryName = appDataTemp;
		strTempReversedFile = fileName;
		IsReversedRegion = true;
		// The region's byte range moves into the ForRev fields, and the live range is cleared to
		// -1.
		WaveformViewModel.Instance._zoomStartBytesForRev = WaveformViewModel.Instance._zoomStartBytes;
		WaveformViewModel.Instance._zoomEndBytesForRev = WaveformViewModel.Instance._zoomEndBytes;
		WaveformViewModel.Instance._zoomStartBytes = (WaveformViewModel.Instance._zoomEndBytes = -1L);
		if (!bRefresh)
		{
			return;
		}
		WaveformViewModel.Instance.WaveformRedraw();
		Utils.SetMark("Region Reversed!   (ESC) to Cancel");
		WaveformViewModel.Instance.mrkPlayHeadVisible = false;
		// The pitch slider is reset from the sound's sample rate. sample_rate must have a value
		// here.
		PitchSliderViewModel.Instance.SetSliderPitch(GetTransferSampleRate((int)soundViewModel.sample_rate.Value), false);
		soundPlayer._PausePos = 0L;
		// IsCopyProcessing is held false while the reversed region is opened, then restored to its
		// earlier value.
		bool isCopyProcessing = IsCopyProcessing;
		if (IsCopyProcessing)
		{
			IsCopyProcessing = false;
		}
		soundPlayer.Play(Path.Combine(directoryName, fileName));
		if (!InfoStripViewModel.Instance.IsAutoPlay)
		{
			soundPlayer.Pause();
			WaveformViewModel.Instance.mrkPlayHeadVisible = false;
		}
		IsCopyProcessing = isCopyProcessing;
	}

	/// <summary>
	/// Sets bExtractFlag for the duration of RestorePlayback. The completion handler clears it.
	/// </summary>
	private void restoreWorker_DoWork(object sender, DoWorkEventArgs e)
	{
		bExtractFlag = true;
		RestorePlayback();
	}

	/// <summary>
	/// Waits up to 20 seconds, in 50 ms steps (400 waits), for bIsDrawn. Unless the work was
	/// cancelled, it then extracts strChannel again. IsMerged and strChannel are reset in every
	/// case.
	/// </summary>
	private void restoreWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
	{
		// Ctrl state is read before the wait, so the key pressed when the restore ended is the one
		// replayed into LastSpecialKeyDown.
		bool ctrlDown = false;
		if (Utils.IsCtrlOrCMDKeyDown())
		{
			ctrlDown = true;
		}
		double timeout = 20.0;
		double elapsed = 0.0;
		// This handle is never set, so WaitAny acts as a fixed 50 ms sleep.
		EventWaitHandle[] waitHandles = new EventWaitHandle[1]
		{
			new EventWaitHandle(initialState: false, EventResetMode.AutoReset)
		};
		while (!bIsDrawn)
		{
			if (timeout <= elapsed || e.Cancelled)
			{
				Utils.SetMark("Channel Extraction Not Completed.");
				break;
			}
			WaitHandle.WaitAny(waitHandles, 50, exitContext: false);
			elapsed += 0.05;
		}
		bExtractFlag = false;
		if (!e.Cancelled)
		{
			// bIsDrawn is cleared so the next wait starts from an undrawn state.
			bIsDrawn = false;
			if (ctrlDown)
			{
				Utils.LastSpecialKeyDown = Key.LeftCtrl;
			}
			if (!string.IsNullOrEmpty(strChannel))
			{
				ExtractWF(strChannel, false, false);
			}
			if (ctrlDown)
			{
				Utils.LastSpecialKeyDown = Key.None;
			}
		}
		WaveformViewModel.Instance.IsMerged = false;
		strChannel = "";
	}

	/// <summary>
	/// Builds waveform caches on the worker thread. The sounds come from the results table in the
	/// Result tab, or from the selection otherwise. Each sound ends up counted as cloud, timed out,
	/// existing, missing, cancelled or other. Progress updates are posted to the UI thread.
	/// </summary>
	private void buildWaveformWorker_DoWork(object sender, DoWorkEventArgs e)
	{
		bIsBuilding = true;
		recordCount = ResultsViewModel.Instance.SoundTable.Count;
		double timeout = 12.0;
		cloudCount = 0;
		int currentRecord = 0;
		iCurrentRecord = 0;
		int unbuiltRecords = 0;
		timeOutRecords = 0;
		existingRecords = 0;
		missingRecords = 0;
		cancelledRecords = 0;
		otherRecords = 0;
		// An empty results table ends the work even outside the Result tab. recordCount is reset
		// to the actual list size further down.
		if (recordCount == 0)
		{
			return;
		}
		List<SoundViewModel> sounds;
		if (TabState == Enum.TabStateEnum.Result)
		{
			sounds = new List<SoundViewModel>();
			try
			{
				// ToList takes a snapshot of the table. An exception while updating paths leaves
				// only the sounds handled before it.
				foreach (SoundViewModel item in ResultsViewModel.Instance.SoundTable.ToList())
				{
					item.UpdateRealPath(IsReversed, strTempReversedFile, strUserID, WaveformViewModel.Instance.IsExtracted, bExtractedHttp);
					sounds.Add(item);
				}
			}
			catch (Exception ex)
			{
				Utils.LogWrite(LogEventType.Error, "BuildAllWaveform: " + ex);
			}
		}
		else
		{
			sounds = new List<SoundViewModel>(SelectedSounds);
		}
		recordCount = sounds.Count;
		foreach (SoundViewModel sound in sounds)
		{
			double elapsed = 0.0;
			if (buildWaveformWorker.CancellationPending)
			{
				e.Cancel = true;
				bIsBuilding = false;
				Utils.ShowInfoMessageOnResults(LogEventType.Result, "BuildAllWaveform_DoWork", "Building of WF's Cancelled.");
				return;
			}
			// http and encrypted sounds are not built. They only count toward cloudCount and
			// progress.
			if (sound.sFullPath.StartsWith("http") || sound.sFullPath.StartsWith("Encrypted"))
			{
				cloudCount++;
				int next = currentRecord;
				currentRecord = next + 1;
				// A separate local is captured so the posted progress stays fixed at this sound's
				// count, e.g. 3 of 12 shows 25%.
				int progress = currentRecord;
				RxApp.MainThreadScheduler.Schedule(() =>
				{
					if (infobar != null)
					{
						infobar.ProgressValue = (double)progress * 100.0 / (double)recordCount;
						infobar.ProgressText = "creating cache " + progress + " of " + recordCount;
						if (infobar.ProgressValue >= 100.0)
						{
							infobar.Hide();
						}
					}
				});
			}
			else
			{
				EventWaitHandle[] waitHandles = new EventWaitHandle[1]
				{
					new EventWaitHandle(initialState: false, EventResetMode.AutoReset)
				};
				WaveformEngine.Instance.IsBuiltResult = BuildResult.Unset;
				string cachePath = "";
				string soundPath = sound.sFullPath;
				if (!soundPath.StartsWith("http") && !File.Exists(soundPath))
				{
					WaveformEngine.Instance.IsBuiltResult = BuildResult.FileMissing;
				}
				else
				{
					bool isSplitFile = false;
					// An is_split value of -2 marks a split sound. Its parts' paths are passed to
					// the builder.
					if (sound.is_split == -2L)
					{
						isSplitFile = true;
					}
					// An empty cache path counts as a missing file. An existing cache is reused
					// unless a full rebuild was asked for.
					cachePath = CreateCachePath(sound, isSplitFile);
					if (string.IsNullOrEmpty(cachePath))
					{
						WaveformEngine.Instance.IsBuiltResult = BuildResult.FileMissing;
					}
					else if (File.Exists(cachePath) && !_rebuildAllWaveforms)
					{
						WaveformEngine.Instance.IsBuiltResult = BuildResult.ExistingWF;
					}
					else
					{
						// On a rebuild the old cache is deleted first. A failed delete is only
						// logged, and the build proceeds.
						if (_rebuildAllWaveforms && File.Exists(cachePath))
						{
							try
							{
								File.Delete(cachePath);
							}
							catch (Exception ex2)
							{
								Utils.DeepLogWrite("BuildAllWaveforms: Failed to delete existing cache file: " + cachePath + ", Error: " + ex2.Message);
							}
						}
						SplitWFParams splitParam = null;
						if (isSplitFile)
						{
							string[] splitPaths = sound.SplitSounds.Select((SoundViewModel x) => x.GetFullPath()).ToArray();
							splitParam = new SplitWFParams(true, "", splitPaths, splitPaths.Length);
						}
						WaveformEngine.Instance.BuildWaveformData(sound, cachePath, splitParam);
						// Polls every 20 ms for up to 12 seconds, which is 600 polls. On timeout
						// or cancel the build is told to stop and counted as a timeout. The result
						// stays Unset, so no switch case counts it again.
						while (WaveformEngine.Instance.IsBuiltResult == BuildResult.Unset)
						{
							if (elapsed > timeout || buildWaveformWorker.CancellationPending)
							{
								WaveformEngine.Instance.CancelBuildAsync = true;
								Utils.LogWrite(LogEventType.Result, "DoWork: Skipped Build(Timeout): path=" + sound.sFullPath);
								timeOutRecords++;
								break;
							}
							WaitHandle.WaitAny(waitHandles, 20, exitContext: false);
							elapsed += 0.02;
						}
					}
				}
				switch (WaveformEngine.Instance.IsBuiltResult)
				{
				case BuildResult.ExistingWF:
					existingRecords++;
					break;
				case BuildResult.FileMissing:
					missingRecords++;
					break;
				case BuildResult.Cancelled:
					cancelledRecords++;
					break;
				case BuildResult.Other:
					otherRecords++;
					break;
				}
				// The unbuilt total is recomputed after each sound from the running tallies.
				unbuiltRecords = timeOutRecords + existingRecords + missingRecords + cancelledRecords + otherRecords;
				// Results other than the enum's zero value and ExistingWF are logged with the
				// running unbuilt total.
				if (WaveformEngine.Instance.IsBuiltResult != 0 && WaveformEngine.Instance.IsBuiltResult != BuildResult.ExistingWF)
				{
					Utils.LogWrite(LogEventType.Result, "DoWork: Build is failed or cancelled. path=" + sound.sFullPath + " unBuildRecords=" + unbuiltRecords);
				}
				RxApp.MainThreadScheduler.Schedule(() =>
				{
					if (infobar != null)
					{
						infobar.ProgressValue = (double)currentRecord * 100.0 / (double)recordCount;
						infobar.ProgressText = "creating cache " + currentRecord + " of " + recordCount;
						if (infobar.ProgressValue >= 100.0)
						{
							infobar.Hide();
						}
					}
				});
				// A cancel seen after this sound stops the loop before the counter advances.
				if (buildWaveformWorker.CancellationPending)
				{
					e.Cancel = true;
					bIsBuilding = false;
					Utils.SetMark("Building Waveforms Cancelled");
					break;
				}
				int next = currentRecord;
				currentRecord = next + 1;
			}
		}
	}
}
