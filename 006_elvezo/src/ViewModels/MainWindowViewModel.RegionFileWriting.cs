/*
 * Builds WAV files from a selected span of a sound file, or with that span cut out, and keeps the
 * waveform view's zoom, marker and sync state in step with such edits. CreateRegionFile and
 * CreateFileWithoutOrFromRegion choose a writer from the source extension. WAV and BWF sources are
 * read through WaveStreamReader so their existing chunks can be carried over, while other formats
 * are decoded through a BASS decode stream. Each writer in this part writes a format header, a
 * bext chunk and the data chunk, then patches the length fields once the real byte count is known.
 * Sum2Mono switches the waveform into a merged yellow display, and GetCurrentTotalFrames and
 * GetAdjustedSync turn timeline pixel positions into frame counts and sync offsets.
 */
using elvezo.Chunks;
using elvezo.Helper;
using elvezo.Model.Enum;
using elvezo.Services;
using elvezo.ViewModels.Documents;
using elvezo.WPFSoundVisualizationLib;
using CommunityToolkit.Mvvm.Messaging;
using Newtonsoft.Json;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Un4seen.Bass;

namespace elvezo.ViewModels
{
	public partial class MainWindowViewModel : ReactiveObject
	{
		/// <summary>
		/// Copies the waveform view's marker, zoom and sync state into TagModel; nothing happens
		/// when TagModel is null.
		/// </summary>
		internal void UpdateTagModelWaveformInfo()
		{
			if (TagModel != null)
			{
				TagModel.isZoomed = elvezo.ViewModels.Tools.WaveformViewModel.Instance.zoomed;
				TagModel.mrkYellowVisible = Tools.WaveformViewModel.Instance.mrkInYellowVisible && Tools.WaveformViewModel.Instance.mrkOutYellowVisible;
				TagModel.startPos = Tools.WaveformViewModel.Instance.mrkInYellowMargin.Left;
				TagModel.endPos = Tools.WaveformViewModel.Instance.mrkOutYellowMargin.Left + Tools.WaveformViewModel.Instance.mrkOutYellowMarginOffset;
				// An empty StartSec or EndSec text counts as 0 seconds, otherwise the text is
				// parsed; both values are stored rounded to two decimals, so 12.3456 becomes
				// 12.35.
				double iStart = Tools.InfoStripViewModel.Instance.StartSec == "" ? 0.0 : Utils.ConvertStringToRangeTime(Tools.InfoStripViewModel.Instance.StartSec);
				double iEnd = Tools.InfoStripViewModel.Instance.EndSec == "" ? 0.0 : Utils.ConvertStringToRangeTime(Tools.InfoStripViewModel.Instance.EndSec);
				TagModel.startSec = Math.Round(iStart, 2);
				TagModel.endSec = Math.Round(iEnd, 2);
				// Byte bounds come from the yellow range when the in-marker is visible, else from
				// the zoom window when zoomed; with neither, the previous zoomStartBytes and
				// zoomEndBytes are left as they were.
				if (Tools.WaveformViewModel.Instance.mrkInYellowVisible)
				{
					TagModel.zoomStartBytes = Tools.WaveformViewModel.Instance._rangeStart;
					TagModel.zoomEndBytes = Tools.WaveformViewModel.Instance._rangeEnd;
				}
				else
				{
					if (Tools.WaveformViewModel.Instance._zoomed)
					{
						TagModel.zoomStartBytes = Tools.WaveformViewModel.Instance._zoomStartBytes;
						TagModel.zoomEndBytes = Tools.WaveformViewModel.Instance._zoomEndBytes;
					}
				}
				TagModel.mrkSyncVisible = Tools.WaveformViewModel.Instance.mrkSyncVisible;
			}
		}
		/// <summary>
		/// Toggles the merged display: a call while IsSummed2Mono is already set restores playback
		/// instead. IsAllowed skips the tab check and enables auto-play at the end.
		/// </summary>
		public void Sum2Mono(bool IsAllowed = false)
		{
			// This check comes before the toggle-off path, so while Force Reference is on the
			// method also cannot leave the summed state.
			if (isForceRef)
			{
				Utils.ShowInfoMessage(LogEventType.Warning, "Force Reference is Enabled:",
					"Channel summing not possible with this option on.");
				return;
			}
			var waveform = Tools.WaveformViewModel.Instance;
			if (IsSummed2Mono)
			{
				RestorePlayback();
				return;
			}
			// These flags are cleared before the download and selection checks, so they stay
			// cleared even when a later check returns early.
			waveform.IsMerged = false;
			waveform.IsExtracted = false;
			if (isDownloading == true)
			{
				Utils.SetMark("Not Downloaded Fully.", true);
				return;
			}
			strTempExtractedFile = "";
			bool bPaused = soundPlayer._IsPaused;
			// check results list or NodeTree tab selected
			if (TabState != TabStateEnum.NodeTree &&
				TabState != TabStateEnum.ResultsList &&
				IsAllowed == false)
			{
				Utils.SetMark("Allowed for Results List and NodeTree", true);
				waveform.SetExtractButtonOpacity(-1, 1);
				return;
			}
			// check total files selected > 1
			if (ResultsViewModel.Instance.SelectedSounds.Count > 1)
			{
				Utils.ShowMessage(LogEventType.Error, "Multiple Files Selected:", "Sum2Mono is only possible with single selected files.");
				return;
			}
			// get Model from grid
			SoundViewModel item = SelectedSound;
			if (item == null) return;
			// The channel count is stored before the mono check, so it is updated even when the
			// method stops because the file is already mono.
			iPreExtractChanCount = (int)item.channels;
			// check channels == 1
			if (item.channels == 1 && !(soundPlayer._IsSplitFiles))
			{
				// A mono file stops here unless the player is in split-files mode.
				Utils.ShowInfoMessage(LogEventType.Information, "File is Already Mono");
				return; // already sum2mono, nothing to do
			}
			soundPlayer.Pause();
			// initial checks previously completed..
			bool bIsFlac = item.sExtension.ToLower() == ".flac";
			// create temp directory if not exists
			if (Directory.Exists(appDataTemp) == false)
				Directory.CreateDirectory(appDataTemp);
			// Every extract-channel button is reset to not extracted and full opacity; button i is
			// addressed as i + 1 in SetExtractButtonOpacity.
			waveform.IsStackExtract = false;
			for (int i = 0; i < waveform.extractChanBtns.Count; i++)
			{
				waveform.extractChanBtns[i].IsExtracted = false;
				waveform.SetExtractButtonOpacity(i + 1, 1);
			}
			waveform.IsMerged = true;
			WaveformEngine.Instance.SetColor("Yellow");
			// Redraws the current frame range of the waveform in yellow.
			WaveformEngine.Instance.SetWaveformData(MyWaveForm.Instance.Wave,
				waveform._frameStart, waveform._frameEnd, 0, waveform.channelLen);
			IsSummed2Mono = true;
			soundPlayer.ResetMatrix();
			// bZoomed keeps the zoom state from before the reset, so it can still be read after
			// _zoomed is cleared below.
			bZoomed = waveform._zoomed;
			// An active zoom is turned into a yellow in/out range over the same bytes: the zoom
			// stacks are emptied, the range takes the zoom byte bounds, and the region is redrawn
			// from the InfoStrip start and end times.
			if (waveform._zoomed)
			{
				waveform.mrkInYellowVisible = true;
				waveform.mrkOutYellowVisible = true;
				waveform._zoomed = false;
				waveform.zoomList.Clear();
				waveform.zoomLevel = 0;
				waveform.zoomListTemp.Clear();
				waveform._rangeStart = waveform._zoomStartBytes;
				waveform._rangeEnd = waveform._zoomEndBytes;
				double iStart = Utils.ConvertStringToRangeTime(Tools.InfoStripViewModel.Instance.StartSec);
				double iEnd = Utils.ConvertStringToRangeTime(Tools.InfoStripViewModel.Instance.EndSec);
				waveform.UpdateZoomRegion(iStart, iEnd, false);
			}
			// Auto-play only applies to calls with IsAllowed, and only when no region is active.
			if (IsAllowed)
			{
				if (Tools.InfoStripViewModel.Instance.IsAutoPlay
					&& isRegion() == false)
				{
					SoundPlayer.Instance.Play(item.sFullPath);
				}
			}
			// Leaves the extract buttons dimmed to 0.4 while the summed view is shown.
			waveform.SetExtractButtonOpacity(-1, 0.4);
		}
		/// <summary>
		/// Writes the source through the interval writer for its extension into a new temporary
		/// file and returns that path, or "" when the writer fails or the extension, compared
		/// without case, is not wav, bwf, mp3, ogg, aif or aiff. Unlike CreateRegionFile, flac is
		/// not handled here.
		/// </summary>
		private string CreateFileWithoutOrFromRegion(string filePath, List<double> delRgnList, int sampleRate)
		{
			string strFilePath = filePath;
			string tempFile = "";
			string fileExt = Path.GetExtension(strFilePath);
			bool bCreated = false;
			if (fileExt.ToLower().CompareTo(".wav") == 0 || fileExt.ToLower().CompareTo(".bwf") == 0)
			{
				// canDeleted is set to false before the path is read, and the path is returned
				// after this TemporaryFile is disposed at the end of the block.
				using (elvezo.Services.TemporaryFile tempFile0 = new elvezo.Services.TemporaryFile())
				{
					tempFile0.canDeleted = false;
					tempFile = tempFile0.FilePath;
					bCreated = WriteFileFromIntervalsWave(strFilePath, tempFile, delRgnList, sampleRate);
					if (bCreated)
						strFilePath = tempFile;
				}
			}
			else
			if (fileExt.ToLower().CompareTo(".mp3") == 0)
			{
				using (elvezo.Services.TemporaryFile tempFile0 = new elvezo.Services.TemporaryFile())
				{
					tempFile0.canDeleted = false;
					tempFile = tempFile0.FilePath;
					bCreated = WriteFileFromIntervalsBass(strFilePath, tempFile, delRgnList, sampleRate);
					if (bCreated)
						strFilePath = tempFile;
				}
			}
			else
			if (fileExt.ToLower().CompareTo(".ogg") == 0)
			{
				using (TemporaryFile tempFile0 = new TemporaryFile())
				{
					tempFile0.canDeleted = false;
					tempFile = tempFile0.FilePath;
					bCreated = WriteFileFromIntervalsBass(strFilePath, tempFile, delRgnList, sampleRate);
					if (bCreated)
						strFilePath = tempFile;
				}
			}
			else
			if (fileExt.ToLower().CompareTo(".aif") == 0)
			{
				using (TemporaryFile tempFile0 = new TemporaryFile())
				{
					tempFile0.canDeleted = false;
					tempFile = tempFile0.FilePath;
					bCreated = WriteFileFromIntervalsBass(strFilePath, tempFile, delRgnList, sampleRate);
					if (bCreated)
						strFilePath = tempFile;
				}
			}
			else
			if (fileExt.ToLower().CompareTo(".aiff") == 0)
			{
				using (TemporaryFile tempFile0 = new TemporaryFile())
				{
					tempFile0.canDeleted = false;
					tempFile = tempFile0.FilePath;
					bCreated = WriteFileFromIntervalsBass(strFilePath, tempFile, delRgnList, sampleRate);
					if (bCreated)
						strFilePath = tempFile;
				}
			}
			else
			{
				// nothing to do, unsupported file type
			}
			if (bCreated == false)
			{
				return "";
			}
			return tempFile;
		}
		/// <summary>
		/// Writes the part of sourceFile between from and to, in seconds, into destFile and returns
		/// destFile, or "" on failure or for an extension other than wav, bwf, flac, mp3, ogg, aif
		/// or aiff, compared without case.
		/// </summary>
		private string CreateRegionFile(string sourceFile, string destFile, double from, double to, int sampleRate)
		{
			bool bCreated = false;
			string fileExt = Path.GetExtension(sourceFile);
			// WAV and BWF go to WriteFileFromRegionWave, which keeps their chunks; every other
			// accepted type is decoded through BASS.
			if (fileExt.ToLower().CompareTo(".wav") == 0 || fileExt.ToLower().CompareTo(".bwf") == 0)
			{
				bCreated = WriteFileFromRegionWave(sourceFile, destFile, from, to, sampleRate);
			}
			else
			if (fileExt.ToLower().CompareTo(".flac") == 0 || fileExt.ToLower().CompareTo(".mp3") == 0 || fileExt.ToLower().CompareTo(".ogg") == 0)
			{
				bCreated = WriteFileFromRegionBass(sourceFile, destFile, from, to, sampleRate);
			}
			else
			if (fileExt.ToLower().CompareTo(".aif") == 0)
			{
				bCreated = WriteFileFromRegionBass(sourceFile, destFile, from, to, sampleRate);
			}
			else
			if (fileExt.ToLower().CompareTo(".aiff") == 0)
			{
				bCreated = WriteFileFromRegionBass(sourceFile, destFile, from, to, sampleRate);
			}
			else
			{
				// nothing to do, unsupported file type
			}
			string FF = Path.GetFileName(sourceFile.ToString());
			if (bCreated == false)
			{
				return "";
			}
			return destFile;
		}
		/// <summary>
		/// Decodes sourceFile with BASS and writes the PCM between _from and _to seconds to
		/// destFile as a WAV with a bext chunk. Returns false after showing an error, and if
		/// destFile was already opened the finally block deletes it.
		/// </summary>
		public bool WriteFileFromRegionBass(string sourceFile, string destFile, double _from, double _to, int sampleRate)
		{
			BinaryWriter bw = null;
			DateTime dt1 = DateTime.Now;
			int stream = 0;
			long fromSample;
			long endSample;
			// A short-lived decode stream only converts seconds to byte offsets for this file's
			// format; if it cannot be opened, the seconds are cast straight to longs and used as
			// byte offsets, so 2.5 becomes 2.
			int tmpStream = Bass.BASS_StreamCreateFile(sourceFile, 0, 0, BASSFlag.BASS_STREAM_DECODE);
			if (tmpStream != 0)
			{
				fromSample = Bass.BASS_ChannelSeconds2Bytes(tmpStream, _from);
				endSample = Bass.BASS_ChannelSeconds2Bytes(tmpStream, _to);
				Bass.BASS_StreamFree(tmpStream);
				elvezo.Helper.Utils.DeepLogWrite($"WriteFileFromRegionBass: Converted {_from}s to {fromSample} bytes, {_to}s to {endSample} bytes");
			}
			else
			{
				fromSample = (long)_from;
				endSample = (long)_to;
				elvezo.Helper.Utils.DeepLogWrite("WriteFileFromRegionBass: Failed to create stream for conversion, using original values");
			}
			var inf = new BASS_CHANNELINFO();
			// Device 0 is the no-sound device; BASS_ERROR_ALREADY means BASS is already
			// initialized and is not treated as a failure.
			if (!Bass.BASS_Init(0, GetTransferSampleRate(sampleRate), BASSInit.BASS_DEVICE_DEFAULT, IntPtr.Zero)
				&& Bass.BASS_ErrorGetCode() != BASSError.BASS_ERROR_ALREADY)
			{
				Utils.ShowMessage(LogEventType.Error, "WriteFileFromRegionBass",
					string.Format("Couldn't init BASS (error = {0})", Bass.BASS_ErrorGetCode()));
				return false;
			}
			try
			{
				// BASS_STREAM_PRESCAN scans the file up front so length and seeking are exact for
				// formats such as VBR MP3.
				stream = Bass.BASS_StreamCreateFile(sourceFile, 0, 0, BASSFlag.BASS_STREAM_DECODE | BASSFlag.BASS_STREAM_PRESCAN);
				if (stream == 0)
				{
					Utils.ShowMessage(LogEventType.Error, "WriteFileFromRegionBass", string.Format("Couldn't open BASS stream {0} (error = {1})",
						Path.GetFileName(sourceFile), Bass.BASS_ErrorGetCode()));
					return false;
				}
				if (!Bass.BASS_ChannelGetInfo(stream, inf))
				{
					Utils.ShowMessage(LogEventType.Error, "WriteFileFromRegionBass", string.Format("Couldn't get BASS channel info (error = {0})", Bass.BASS_ErrorGetCode()));
					return false;
				}
				long fileLength = Bass.BASS_ChannelGetLength(stream);
				bw = new BinaryWriter(File.Open(destFile, FileMode.Create));
				// The description defaults to the destination name without extension and is
				// replaced by the value of the first details entry whose field is exactly
				// "description"; a null value there gives an empty description.
				BextChunk bextChunk = new BextChunk();
				bextChunk.Description = System.IO.Path.GetFileNameWithoutExtension(destFile);
				var obslist = Tools.DetailsViewModel.Instance.DetailsItem;
				// The details collection is locked while it is scanned.
				lock (obslist)
				{
					foreach (var item in obslist)
					{
						var dic_param = item.field; // key
						var str_param = "";
						if (item.value != null)
						{
							str_param = item.value.ToString();
						}
						if (dic_param.CompareTo("description") == 0)
						{
							bextChunk.Description = str_param;
							break;
						}
					}
				}
				// Byte offsets are rounded down to a multiple of 8, 32 or 48, then to whole
				// sample frames. For example, 1000 bytes of 16-bit stereo becomes 960.
				if (inf.Is8bit)
				{
					fromSample = fromSample / 8 * 8;
					endSample = endSample / 8 * 8;
				}
				else
				if (inf.Is32bit)
				{
					fromSample = fromSample / 32 * 32;
					endSample = endSample / 32 * 32;
				}
				else
				{
					fromSample = fromSample / 48 * 48;
					endSample = endSample / 48 * 48;
				}
				// Bytes per frame are channels times 1 for 8-bit, 4 for 32-bit and 2 otherwise,
				// for example 8 for 32-bit stereo.
				int frameBytes = inf.chans * (inf.Is8bit ? 1 : (inf.Is32bit ? 4 : 2));
				fromSample = fromSample / frameBytes * frameBytes;
				endSample = endSample / frameBytes * frameBytes;
				// A zero or negative span gives a header with zero data length and skips the copy
				// below.
				long sourceFileLen = endSample - fromSample;
				WAVHDR header = Utils.WaveHeaderFill(inf, sourceFileLen > 0 ? sourceFileLen : 0);
				// Chunk alignment is the block align rounded up to an even number, so 3 becomes 4;
				// the bext chunk is sized against it before it is written.
				int aligment = (int)(header.wBlockAlign % 2 != 0 ? header.wBlockAlign + 1 : header.wBlockAlign);
				bextChunk.aligment = aligment;
				bextChunk.Align(0);
				Utils.WaveHeaderdWrite(bw, header);
				bextChunk.Save(bw);
				// metaLen counts the bext body plus 8 bytes for its chunk ID and size field; the
				// same amount is added to header.len before the data header is written.
				int metaLen = bextChunk.len + 8;
				header.len += (uint)(bextChunk.len + 8);

				// lenFieldPos is the position returned by DataHeaderdWrite;
				// WaveDataHeaderLengthdWrite uses it after the copy to fill in the real lengths.
				int lenFieldPos = Utils.DataHeaderdWrite(bw, header);
				byte[] dataBlank = new byte[20000];
				int iBytesRead;
				uint writtenSamplesCount = 0;
				if (sourceFileLen > 0)
				{
					Bass.BASS_ChannelSetPosition(stream, fromSample);
					// Copies in 20000-byte blocks until BASS returns -1 or the span is used up,
					// cutting the last block to what remains; a 45000-byte span writes 20000,
					// 20000, then 5000 bytes.
					while ((iBytesRead = Bass.BASS_ChannelGetData(stream, dataBlank, 20000)) != -1)
					{
						if (sourceFileLen < iBytesRead)
						{
							bw.Write(dataBlank, 0, (int)sourceFileLen);
							writtenSamplesCount += System.Convert.ToUInt32(sourceFileLen);
							break;
						}
						bw.Write(dataBlank, 0, iBytesRead);
						writtenSamplesCount += System.Convert.ToUInt32(iBytesRead);
						sourceFileLen -= iBytesRead;
					}
				}
				// When the format header carries extra bytes (cbSize above zero), the 2-byte
				// cbSize field itself is counted as well.
				int extraParamSize = header.cbSize;
				if (extraParamSize > 0)
					extraParamSize += 2;
				// The RIFF size is the data bytes plus the 44-byte canonical header less its
				// 8-byte RIFF ID and size, plus metadata and extra format bytes: 96000 data bytes,
				// metaLen 610 and cbSize 0 give 96000 + 36 + 610 = 96646.
				Utils.WaveDataHeaderLengthdWrite(bw, (uint)(writtenSamplesCount + 44 - 8 + metaLen + extraParamSize), writtenSamplesCount, lenFieldPos);
				bw.Close();
				// Clearing bw on success keeps the finally block from deleting the finished file.
				bw = null;
				return true;
			}
			catch (Exception e)
			{
				Utils.ShowMessage(LogEventType.Error, "WriteFileFromRegionBass: Couldn't create file from region",
					Path.GetFileName(destFile), e.Message);
				// bw is not cleared here, so the finally block closes it again and deletes the
				// partly written file.
				if (bw != null)
				{
					bw.Close();
				}
				return false;
			}
			finally
			{
				if (bw != null)
				{
					bw.Close();
					try
					{
						File.Delete(destFile);
					}
					catch (Exception e0)
					{
						elvezo.Helper.Utils.LogWrite(LogEventType.Error, $"Couldn't delete after error file from region {Path.GetFileName(destFile)}\r\n\t{e0.Message}");
					}
				}
				// The decode stream is freed on every path once it was opened, including after an
				// error.
				if (stream != 0)
				{
					Bass.BASS_StreamFree(stream);
				}
			}
		}
		/// <summary>
		/// Writes the span between _from and _to seconds of a WAV or BWF source to destFile,
		/// keeping the source's other chunks. BASS is used first only to check that the file opens
		/// and reports channel info; the copy itself reads through WaveStreamReader. On failure it
		/// returns false after showing an error, and destFile is not deleted.
		/// </summary>
		private bool WriteFileFromRegionWave(string sourceFile, string destFile, double _from, double _to, int sampleRate)
		{
			BinaryWriter bw = null;
			DateTime dt1 = DateTime.Now;
			int stream = 0;
			long fileLength = 0;
			double fromSample = 0;
			double endSample = 0;
			var inf = new BASS_CHANNELINFO();
			if (!Bass.BASS_Init(0, GetTransferSampleRate(sampleRate), BASSInit.BASS_DEVICE_DEFAULT, IntPtr.Zero)
				&& Bass.BASS_ErrorGetCode() != BASSError.BASS_ERROR_ALREADY)
			{
				Utils.ShowMessage(LogEventType.Error, "WriteRegionFileWave",
					string.Format("Couldn't init BASS (error = {0})", Bass.BASS_ErrorGetCode()));
				return false;
			}
			try
			{
				stream = Bass.BASS_StreamCreateFile(sourceFile, 0, 0, BASSFlag.BASS_STREAM_DECODE | BASSFlag.BASS_STREAM_PRESCAN);
				if (stream == 0)
				{
					Utils.ShowMessage(LogEventType.Error, "WriteRegionFileWave", string.Format("Couldn't open BASS stream {0} (error = {1})",
						Path.GetFileName(sourceFile), Bass.BASS_ErrorGetCode()));
					return false;
				}
				if (!Bass.BASS_ChannelGetInfo(stream, inf))
				{
					Utils.ShowMessage(LogEventType.Error, "WriteRegionFileWave", string.Format("Couldn't get BASS channel info (error = {0})", Bass.BASS_ErrorGetCode()));
					return false;
				}
				fileLength = Bass.BASS_ChannelGetLength(stream);
				fromSample = _from;
				endSample = _to;
			}
			catch (Exception e)
			{
				Utils.ShowMessage(LogEventType.Error, "WriteRegionFileWave: Couldn't read region size",
					Path.GetFileName(sourceFile), e.Message);
				return false;
			}
			finally
			{
				if (stream != 0)
				{
					Bass.BASS_StreamFree(stream);
				}
			}
			int metaLen = 0;
			int lenFieldPos = 0;
			try
			{
				bw = new BinaryWriter(File.Open(destFile, FileMode.Create));
				using (WaveStreamReader wsr = new WaveStreamReader(sourceFile))
				{
					BextChunk bextChunk = null;
					// The frame count is divided by 8 before being multiplied by bits per sample
					// and channels, so it is cut to a multiple of 8 frames: 1.5 s at 48000 Hz,
					// 16-bit stereo gives 72000 / 8 * 16 * 2 = 288000 bytes.
					long fromSample0 = (long)(fromSample * wsr.SamplingFrequency) / 8 * wsr.BitsPerSample * wsr.Channels;
					// The offset is then rounded up to a whole block and capped at the reader's
					// Length; with BlockAlign 6, an offset of 100 becomes 102.
					var aligmentByte = fromSample0 % wsr.BlockAlign;
					if (aligmentByte != 0)
						fromSample0 = fromSample0 + (wsr.BlockAlign - aligmentByte);
					fileLength = wsr.Length;
					fromSample0 = fromSample0 > fileLength ? fileLength : fromSample0;
					// The end offset is derived, aligned and capped the same way.
					long endSample0 = (long)(endSample * wsr.SamplingFrequency) / 8 * wsr.BitsPerSample * wsr.Channels;
					aligmentByte = endSample0 % wsr.BlockAlign;
					if (aligmentByte != 0)
						endSample0 = endSample0 + (wsr.BlockAlign - aligmentByte);
					endSample0 = endSample0 > fileLength ? fileLength : endSample0;
					// The last bext chunk found in the source is kept; with none, a new empty one
					// is used.
					foreach (Chunks.Chunk chunk in wsr.chunkList)
					{
						if (chunk.signature.ToLower().CompareTo("bext") == 0)
						{
							bextChunk = new BextChunk(chunk);
						}
					}
					if (bextChunk == null)
						bextChunk = new BextChunk();
					else
					{
						// An existing coding history is trimmed and gets an "elvezo Edited" line
						// unless it already holds that text in any case; an empty one becomes just
						// that text.
						bextChunk.CodingHistory = bextChunk.CodingHistory.Trim();
						if (bextChunk.CodingHistory.Length > 0)
						{
							if (!bextChunk.CodingHistory.ToLower().Contains("elvezo edited"))
								bextChunk.CodingHistory += "\r\nelvezo Edited";
						}
						else
							bextChunk.CodingHistory = "elvezo Edited";
					}
					WAVHDR header = Utils.WaveHeaderFill(wsr);
					int aligment = (int)(header.wBlockAlign % 2 != 0 ? header.wBlockAlign + 1 : header.wBlockAlign);
					bextChunk.aligment = aligment;
					bextChunk.Align(0);
					Utils.WaveHeaderdWrite(bw, header);
					bextChunk.Save(bw);
					metaLen += bextChunk.len + 8;
					uint writtenSamplesCount = 0;
					// Other chunks are written in source order after the header and bext. bext,
					// axml and fmt chunks are skipped, the format coming from the header written
					// above; the data chunk is replaced by the selected span, and every other
					// chunk is aligned, copied and added to metaLen.
					foreach (Chunks.Chunk chunk in wsr.chunkList)
					{
						if (chunk.signature.ToLower().CompareTo("bext") != 0 && chunk.signature.ToLower().CompareTo("axml") != 0 && chunk.signature.ToLower().CompareTo("fmt ") != 0)
						{
							if (chunk.signature.ToLower().CompareTo("data") == 0)
							{
								lenFieldPos = Utils.DataHeaderdWrite(bw, header);
								byte[] dataBlank = new byte[20000];
								int iBytesRead;
								// The copy then works like the one in WriteFileFromRegionBass, but
								// ends when Read returns 0 or less.
								if (fromSample0 > 0)
								{
									wsr.Seek(fromSample0, System.IO.SeekOrigin.Begin);
								}
								long sampleDataLen = endSample0 - fromSample0;
								while ((iBytesRead = wsr.Read(dataBlank, 0, 20000)) > 0)
								{
									if (sampleDataLen < iBytesRead)
									{
										bw.Write(dataBlank, 0, (int)sampleDataLen);
										writtenSamplesCount += System.Convert.ToUInt32(sampleDataLen);
										break;
									}
									bw.Write(dataBlank, 0, iBytesRead);
									writtenSamplesCount += System.Convert.ToUInt32(iBytesRead);
									sampleDataLen -= iBytesRead;
								}
							}
							else
							{
								chunk.Align(aligment);
								chunk.Save(bw);
								metaLen += chunk.len + 8;
							}
						}
					}
					int extraParamSize = header.cbSize;
					if (extraParamSize > 0)
						extraParamSize += 2;
					// Same length patch as in WriteFileFromRegionBass; here metaLen also includes
					// every copied chunk.
					Utils.WaveDataHeaderLengthdWrite(bw, (uint)(writtenSamplesCount + 44 - 8 + metaLen + extraParamSize), writtenSamplesCount, lenFieldPos);
					bw.Close();
					bw = null;
					wsr.Close();
				}
			}
			catch (Exception e)
			{
				Utils.ShowMessage(LogEventType.Error, "WriteRegionFileWave: Couldn't write sound file",
					Path.GetFileName(destFile), e.ToString());
				if (bw != null)
				{
					bw.Close();
				}
				return false;
			}
			return true;
		}
		/// <summary>
		/// Writes destFile as a WAV of sourceFile's decoded PCM with the span from _from to _to
		/// removed: the bytes before _from, then the bytes from _to to the end. _from and _to are
		/// byte offsets here, not seconds. A failed write deletes the partial destFile in the
		/// finally block.
		/// </summary>
		private bool WriteFileWithoutRegionBass(string sourceFile, string destFile, double _from, double _to, int sampleRate)
		{
			BinaryWriter bw = null;
			DateTime dt1 = DateTime.Now;
			int stream = 0;
			long fileLength = 0;
			long fromSample = (long)_from;
			long endSample = (long)_to;
			var inf = new BASS_CHANNELINFO();
			if (!Bass.BASS_Init(0, GetTransferSampleRate(sampleRate), BASSInit.BASS_DEVICE_DEFAULT, IntPtr.Zero)
				&& Bass.BASS_ErrorGetCode() != BASSError.BASS_ERROR_ALREADY)
			{
				Utils.ShowMessage(LogEventType.Error, "WriteFileWithoutRegionBass",
					string.Format("Couldn't init BASS (error = {0})", Bass.BASS_ErrorGetCode()));
				return false;
			}
			try
			{
				stream = Bass.BASS_StreamCreateFile(sourceFile, 0, 0, BASSFlag.BASS_STREAM_DECODE | BASSFlag.BASS_STREAM_PRESCAN);
				if (stream == 0)
				{
					Utils.ShowMessage(LogEventType.Error, "WriteFileWithoutRegionBass", string.Format("Couldn't open BASS stream {0} (error = {1})",
						Path.GetFileName(sourceFile), Bass.BASS_ErrorGetCode()));
					return false;
				}
				if (!Bass.BASS_ChannelGetInfo(stream, inf))
				{
					Utils.ShowMessage(LogEventType.Error, "WriteFileWithoutRegionBass", string.Format("Couldn't get BASS channel info (error = {0})", Bass.BASS_ErrorGetCode()));
					return false;
				}
				fileLength = Bass.BASS_ChannelGetLength(stream);
				bw = new BinaryWriter(File.Open(destFile, FileMode.Create));
				BextChunk bextChunk = new BextChunk();
				bextChunk.Description = System.IO.Path.GetFileNameWithoutExtension(destFile);
				var obslist = Tools.DetailsViewModel.Instance.DetailsItem;
				lock (obslist)
				{
					foreach (var item in obslist)
					{
						var dic_param = item.field; // key
						var str_param = "";
						if (item.value != null)
						{
							str_param = item.value.ToString();
						}
						if (dic_param.CompareTo("description") == 0)
						{
							bextChunk.Description = str_param;
							break;
						}
					}
				}
				// Offsets are rounded down as in WriteFileFromRegionBass, but the second step
				// rounds to a multiple of the channel count, not the frame size; 100 bytes of
				// 16-bit stereo becomes 96 and stays 96.
				if (inf.Is8bit)
				{
					fromSample = fromSample / 8 * 8;
					endSample = endSample / 8 * 8;
				}
				else
				if (inf.Is32bit)
				{
					fromSample = fromSample / 32 * 32;
					endSample = endSample / 32 * 32;
				}
				else
				{
					fromSample = fromSample / 48 * 48;
					endSample = endSample / 48 * 48;
				}
				fromSample = fromSample / inf.chans * inf.chans;
				endSample = endSample / inf.chans * inf.chans;
				// The declared data length is the decoded length less the removed span: 480000
				// bytes with 96000 to 192000 removed gives 384000, matching the 96000 + 288000
				// bytes written below.
				WAVHDR header = Utils.WaveHeaderFill(inf, fileLength - (endSample - fromSample));
				int aligment = (int)(header.wBlockAlign % 2 != 0 ? header.wBlockAlign + 1 : header.wBlockAlign);
				bextChunk.aligment = aligment;
				bextChunk.Align(0);
				Utils.WaveHeaderdWrite(bw, header);
				bextChunk.Save(bw);
				int metaLen = bextChunk.len + 8;
				header.len += (uint)(bextChunk.len + 8);
				int lenFieldPos = Utils.DataHeaderdWrite(bw, header);
				byte[] dataBlank = new byte[20000];
				int iBytesRead;
				uint writtenSamplesCount = 0;
				long sampleDataLen;
				// The head, from the start of the stream up to fromSample, is copied only when
				// fromSample is above zero.
				if (fromSample > 0) // from gave "bytes"
				{
					sampleDataLen = fromSample;
					Bass.BASS_ChannelSetPosition(stream, 0);
					while ((iBytesRead = Bass.BASS_ChannelGetData(stream, dataBlank, 20000)) != -1)
					{
						if (sampleDataLen < iBytesRead)
						{
							bw.Write(dataBlank, 0, (int)sampleDataLen);
							writtenSamplesCount += System.Convert.ToUInt32(sampleDataLen);
							break;
						}
						bw.Write(dataBlank, 0, iBytesRead);
						writtenSamplesCount += System.Convert.ToUInt32(iBytesRead);
						sampleDataLen -= iBytesRead;
					}
				}
				// file len in "bytes"
				if (fileLength > endSample)
				{
					// The tail from endSample to the end of the stream is appended when any
					// remains.
					sampleDataLen = fileLength - endSample;
					Bass.BASS_ChannelSetPosition(stream, endSample);
					while ((iBytesRead = Bass.BASS_ChannelGetData(stream, dataBlank, 20000)) != -1)
					{
						if (sampleDataLen < iBytesRead)
						{
							bw.Write(dataBlank, 0, (int)sampleDataLen);
							writtenSamplesCount += System.Convert.ToUInt32(sampleDataLen);
							break;
						}
						bw.Write(dataBlank, 0, iBytesRead);
						writtenSamplesCount += System.Convert.ToUInt32(iBytesRead);
						sampleDataLen -= iBytesRead;
					}
				}
				int extraParamSize = header.cbSize;
				if (extraParamSize > 0)
					extraParamSize += 2;
				// Same length patch as in WriteFileFromRegionBass, counting head and tail
				// together.
				Utils.WaveDataHeaderLengthdWrite(bw, (uint)(writtenSamplesCount + 44 - 8 + metaLen + extraParamSize), writtenSamplesCount, lenFieldPos);
				bw.Close();
				bw = null;
				return true;
			}
			catch (Exception e)
			{
				Utils.ShowMessage(LogEventType.Error, "WriteFileWithoutRegionBass: Couldn't create file without region",
					Path.GetFileName(destFile), e.Message);
				if (bw != null)
				{
					bw.Close();
				}
				return false;
			}
			finally
			{
				if (bw != null)
				{
					bw.Close();
					try
					{
						File.Delete(destFile);
					}
					catch (Exception e0)
					{
						elvezo.Helper.Utils.LogWrite(LogEventType.Error, $"Couldn't delete after error file without region {Path.GetFileName(destFile)}\r\n\t{e0.Message}");
					}
				}
				if (stream != 0)
				{
					Bass.BASS_StreamFree(stream);
				}
			}
		}
		/// <summary>
		/// Returns a frame count for an edit between pixel positions x and y: the kept span for a
		/// trim, otherwise the total less that span. The total is the last entry of frameLengthList
		/// when it has any, else the sample count per channel. With width 1000, total 480000, x 200
		/// and y 400, a trim gives 96000 and a cut 384000.
		/// </summary>
		private long GetCurrentTotalFrames(double x, double y, bool isTrim)
		{
			long totalFrame = 0;
			if (Tools.WaveformViewModel.Instance.frameLengthList.Count > 0)
				totalFrame = Tools.WaveformViewModel.Instance.frameLengthList.Last();
			else
				totalFrame = MyWaveForm.Instance.TotalSampleCount / MyWaveForm.Instance.ChannelNumber;
			if (isTrim)
				totalFrame = (long)((y - x) / WaveformTimeline.Instance.Width * totalFrame);
			else
				totalFrame = (long)(totalFrame - ((y - x) / WaveformTimeline.Instance.Width * totalFrame));
			return totalFrame;
		}
		/// <summary>
		/// Moves the sync point to fit an edit made between pixel positions x and y on the
		/// timeline. A missing sync point or one of zero or less means there is none and is returned as is.
		/// </summary>
		public long GetAdjustedSync(double x, double y, long frameLen, bool isTrim)
		{
			long syncpoint = SelectedSound.sync_point ?? 0;
			if (syncpoint <= 0)
				return syncpoint;
			// The selected sound's value decides whether a sync point exists; when one does, the
			// last entry of syncPointList, if any, replaces it as the value to adjust.
			if (Tools.WaveformViewModel.Instance.syncPointList.Count > 0)
				syncpoint = Tools.WaveformViewModel.Instance.syncPointList.Last();
			// Pixels are scaled to frameLen units: with width 1000 and frameLen 480000, x 200 and
			// y 400 give 96000 and 192000.
			long adjBytes = (long)(x / WaveformTimeline.Instance.Width * frameLen);
			long adjBytes2 = (long)(y / WaveformTimeline.Instance.Width * frameLen);
			// A trim keeps the sync point only if it lies strictly inside the span, measured from
			// the new start; with the numbers above, 150000 becomes 54000 and 250000 becomes 0.
			if (isTrim)
			{
				if (syncpoint > adjBytes && syncpoint < adjBytes2)
					syncpoint = syncpoint - adjBytes;
				else
					syncpoint = 0;
			}
			else
			{
				// A cut shifts a sync point after the span left by its width and clears one inside
				// it, ends included; one before x stays. With the numbers above, 250000 becomes
				// 154000 and 150000 becomes 0.
				if (syncpoint > adjBytes2)
					syncpoint = syncpoint - (adjBytes2 - adjBytes);
				else
				if (syncpoint >= adjBytes)
					syncpoint = 0;
			}
			return syncpoint;
		}
	}
}
