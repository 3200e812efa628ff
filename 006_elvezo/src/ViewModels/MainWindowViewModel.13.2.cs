/*
 * Saves edited WAVE audio in three ways: a kept region of a source file, the source with one
 * region removed, or a sequence of intervals joined together, optionally keeping only some
 * channels. It also turns a timeline selection (pixel x..y on WaveformTimeline.Instance.Width)
 * into new frame counts, sync point, marker lists and interval lists. Each writer first opens the
 * source as a BASS decode stream for its info and length, frees that stream, and then writes the
 * output. The output is written in a fixed order: WAVE header, bext chunk, other chunks, data
 * chunk, and finally the length fields via WaveDataHeaderLengthdWrite. The helpers read the newest
 * entries of WaveformViewModel.Instance's history lists, so they must run before those lists gain
 * the entry for the current edit.
 */
using Avalonia.Threading;
using Newtonsoft.Json;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using Un4seen.Bass;
using elvezo.Chunks;
using elvezo.Controls;
using elvezo.Database;
using elvezo.Helper;
using static elvezo.Helper.Utils;
using elvezo.Models;
using elvezo.Models.Tools;
using elvezo.ViewModels.Tools;
using elvezo.Views.Tools;
using elvezo.WPFSoundVisualizationLib;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace elvezo.ViewModels;

#region Main ViewModel

public partial class MainWindowViewModel : ReactiveObject
{
    #region Save Region Wave File

    /// <summary>
    /// Writes the part of sourceFile between _from and _to (seconds) to destFile. The region's byte
    /// range comes from the source's sample rate, bit depth and channel count, aligned to
    /// BlockAlign. Source chunks other than bext, axml and fmt are copied, and the source's bext
    /// chunk gets an edit mark in its coding history. Returns false after ShowMessage on any
    /// failure.
    /// </summary>
    bool WriteFileFromRegionWave(string sourceFile, string destFile, double _from, double _to, int sampleRate)
	{
		BinaryWriter? writer = null;
		DateTime startTime = DateTime.Now;
		int sourceStream = 0;
		long fileLen = 0;

		double time_from = _from;
		double time_to = _to;

		BASS_CHANNELINFO info = new BASS_CHANNELINFO();

		// Device 0 is BASS's no-sound device, which is enough for the decode-only stream opened
		// below.
		int soundDevice = 0; // I copy it, but not really care
		int rate = GetTransferSampleRate(sampleRate);
		BASSInit flags = 0;

		// Only a successful BASS_Init that still reports an error code aborts. A failed Init, such
		// as one on an already initialised library, falls through and the stream is opened anyway.
		if (Bass.BASS_Init(soundDevice, rate, flags, IntPtr.Zero))
		{
			BASSError error = Bass.BASS_ErrorGetCode();
			if (error != BASSError.BASS_OK)
			{
				ShowMessage(LogEventType.Error, "WriteRegionFileWave", string.Format("Couldn't init BASS (error = {0})", Bass.BASS_ErrorGetCode()));
				return false;
			}
		}

		try
		{
			// DECODE makes a stream that is read, not played, and PRESCAN scans the whole file so
			// BASS_ChannelGetLength is exact.
			BASSFlag bassFlag = BASSFlag.BASS_STREAM_PRESCAN | BASSFlag.BASS_STREAM_DECODE;
			sourceStream = Bass.BASS_StreamCreateFile(sourceFile, 0, 0, bassFlag);

			if (sourceStream == 0)
			{
				ShowMessage(LogEventType.Error, "WriteRegionFileWave", string.Format("Couldn't open BASS stream {0} (error = {1})", Path.GetFileName(sourceFile), Bass.BASS_ErrorGetCode()));
				return false;
			}

			if (!Bass.BASS_ChannelGetInfo(sourceStream, info))
			{
				ShowMessage(LogEventType.Error, "WriteRegionFileWave", string.Format("Couldn't get BASS channel info (error = {0})", Bass.BASS_ErrorGetCode()));
				return false;
			}

			// This is the decoded length in bytes. It is replaced below by the WaveStreamReader
			// length, which drives the clamping.
			fileLen = Bass.BASS_ChannelGetLength(sourceStream);

			time_from = _from;
			time_to = _to;
		}
		catch (Exception ex)
		{
			ShowMessage(LogEventType.Error, string.Format("WriteRegionFileWave: Couldn't read region size"), Path.GetFileName(sourceFile), ex.Message);
			return false;
		}
		finally
		{
			// The BASS stream is freed on every path, including the early returns, before the file
			// is opened again through WaveStreamReader.
			if (sourceStream != 0)
				Bass.BASS_StreamFree(sourceStream);
		}

		int writeOffset = 0;
		int writeChunkLen = 0;

		try
		{
			// FileMode.Create truncates an existing destination file.
			writer = new BinaryWriter(File.Open(destFile, FileMode.Create));
			using (WaveStreamReader reader = new WaveStreamReader(sourceFile))
			{
				BextChunk bextChunk = null;

				// Seconds become a byte offset. For example, 1.5 s at 48000 Hz gives 72000 frames;
				// 72000 / 8 * 16 bits * 2 channels = 288000 bytes, which is 72000 frames of 4
				// bytes.
				long region_from = (long)(time_from * reader.SamplingFrequency) / 8 * reader.BitsPerSample * reader.Channels;
				// An offset that is not a multiple of BlockAlign is moved up to the next frame
				// boundary, so a frame is never split.
				int offsetForAlignFrom = (int)(region_from % reader.BlockAlign);
				if (offsetForAlignFrom != 0)
					region_from += (reader.BlockAlign - offsetForAlignFrom);
				// Actually, because decoded by BASS from WAVE stream, as well as no padding byte
				// remain just for futher check
				fileLen = reader.Length;
				// Clamping to the reader length keeps a time past the end from seeking beyond the
				// data.
				region_from = region_from > fileLen ? fileLen : region_from;

				long region_to = (long)(time_to * reader.SamplingFrequency) / 8 * reader.BitsPerSample * reader.Channels;
				offsetForAlignFrom = (int)(region_to % reader.BlockAlign);
				if (offsetForAlignFrom != 0)
					region_to += (reader.BlockAlign - offsetForAlignFrom);
				region_to = region_to > fileLen ? fileLen : region_to;

				// If several bext chunks exist, the last one found is used.
				foreach (Chunk chunk in reader.chunkList)
				{
					if (chunk.signature.ToLower().CompareTo("bext") == 0)
						bextChunk = new BextChunk(chunk);
				}

				// A missing bext chunk is replaced by a new empty one. An existing one keeps its
				// history, and the edit mark is appended once; the check ignores case, so repeated
				// saves do not stack marks.
				if (bextChunk == null)
					bextChunk = new BextChunk();
				else
				{
					bextChunk.CodingHistory = bextChunk.CodingHistory.Trim();
					if (bextChunk.CodingHistory.Length > 0)
					{
						if (!bextChunk.CodingHistory.ToLower().Contains("elvezo edited"))
							bextChunk.CodingHistory += "\r\nelvezo Edited";
					}
					else
						bextChunk.CodingHistory = "elvezo Edited";
				}

				WAVHDR header = WaveHeaderFill(reader);

				// The chunk alignment is the block align rounded up to even. For example, 24-bit
				// mono (3) becomes 4, and 16-bit stereo (4) stays 4.
				int align = (int)(header.wBlockAlign % 2 != 0 ? header.wBlockAlign + 1 : header.wBlockAlign);
				bextChunk.aligment = align;
				bextChunk.Align(0);

				// The header goes first, then the bext chunk, so both sit ahead of every copied
				// chunk and the data chunk.
				WaveHeaderdWrite(writer, header);

				bextChunk.Save(writer);
				// writeOffset adds each written chunk's body length plus its 8-byte id and size
				// header, for the RIFF size computed at the end.
				writeOffset += (int)(bextChunk.len + 8);

				uint writeBytes = 0;
				foreach (Chunk chunk in reader.chunkList)
				{
					// bext and fmt are skipped because they were already written through the new
					// bext chunk and the header; axml is dropped.
					if (chunk.signature.ToLower().CompareTo("bext") != 0
					 && chunk.signature.ToLower().CompareTo("axml") != 0
					 && chunk.signature.ToLower().CompareTo("fmt ") != 0)
					{
						if (chunk.signature.ToLower().CompareTo("data") == 0)
						{
							//Write current time in data header
							writeChunkLen = DataHeaderdWrite(writer, header);

							int count;
							byte[] buffer = new byte[20000];

							// A zero start needs no seek.
							if (region_from > 0)
								reader.Seek(region_from, SeekOrigin.Begin);

							// nRawDataLen counts down the bytes still to copy from the region.
							long nRawDataLen = region_to - region_from;

							// The loop copies in 20000-byte reads. With a region of 45000 bytes it
							// writes 20000, then 20000, then 5000 of the third read, and stops. An
							// exact multiple leaves 0, and the next read then writes nothing and
							// breaks.
							while ((count = reader.Read(buffer, 0, 20000)) > 0)
							{
								if (nRawDataLen < count)
								{
									writer.Write(buffer, 0, (int)nRawDataLen);
									writeBytes += Convert.ToUInt32(nRawDataLen);
									break;
								}
								else
								{
									writer.Write(buffer, 0, count);
									writeBytes += Convert.ToUInt32(count);
									nRawDataLen -= count;
								}
							}
						}
						else
						{
							// Chunks that are neither skipped nor data are re-aligned to the block
							// alignment and copied as they are.
							chunk.Align(align);
							chunk.Save(writer);
							writeOffset += (int)(chunk.len + 8);
						}
					}
				}

				// A non-zero cbSize adds 2 bytes for the cbSize field itself to the format chunk
				// size.
				ushort extraDataLen = header.cbSize;
				if (extraDataLen > 0)
					extraDataLen += 2;

				// The RIFF size is the data bytes plus the 44-byte canonical header minus the 8
				// bytes of the RIFF id and size fields, plus the extra chunks and extra format
				// bytes. For example, 288000 data bytes with a 610-byte bext block give 288000 +
				// 36 + 610 = 288646.
				WaveDataHeaderLengthdWrite(writer, (uint)((long)(writeBytes + 44 - 8) + writeOffset + extraDataLen), writeBytes, writeChunkLen);
				// writer is set to null after closing so the catch block does not close it a
				// second time.
				writer.Close(); writer = null;
				reader.Close();
			}
		}
		catch (Exception ex)
		{
			// The full exception text is shown. The writer is closed so the partial destination
			// file is not left locked.
			ShowMessage(LogEventType.Error, string.Format("WriteRegionFileWave: Couldn't write sound file"), Path.GetFileName(destFile), ex.ToString());
			if (writer != null) writer.Close();
			return false;
		}

		return true;
	}

	#endregion

	#region Save Region Other Wave File

	/// <summary>
	/// Writes the decoded source with the span _from.._to removed. Here _from and _to are byte
	/// positions in the decoded BASS stream, not seconds. Bytes before the span and bytes after it
	/// are read through BASS and written back to back, under a fresh bext chunk whose description
	/// comes from the details panel. On failure the partial destination file is deleted in the
	/// finally block.
	/// </summary>
	bool WriteFileWithoutRegionBass(string sourceFile, string destFile, double _from, double _to, int sampleRate)
	{
		BinaryWriter? writer = null;
		DateTime startTime = DateTime.Now;
		int sourceStream = 0;
		long fileLen = 0;

		double time_from = _from;
		double time_to = _to;

		BASS_CHANNELINFO info = new BASS_CHANNELINFO();

		int soundDevice = 0; // I copy it, but not really care
		int rate = GetTransferSampleRate(sampleRate);
		BASSInit flags = 0;

		if (Bass.BASS_Init(soundDevice, rate, flags, IntPtr.Zero))
		{
			BASSError error = Bass.BASS_ErrorGetCode();
			if (error != BASSError.BASS_OK)
			{
				ShowMessage(LogEventType.Error, "WriteFileWithoutRegionBass", string.Format("Couldn't init BASS (error = {0})", Bass.BASS_ErrorGetCode()));
				return false;
			}
		}

		try
		{
			BASSFlag bassFlag = BASSFlag.BASS_STREAM_PRESCAN | BASSFlag.BASS_STREAM_DECODE;
			sourceStream = Bass.BASS_StreamCreateFile(sourceFile, 0, 0, bassFlag);

			if (sourceStream == 0)
			{
				ShowMessage(LogEventType.Error, "WriteFileWithoutRegionBass", string.Format("Couldn't open BASS stream {0} (error = {1})", Path.GetFileName(sourceFile), Bass.BASS_ErrorGetCode()));
				return false;
			}

			if (!Bass.BASS_ChannelGetInfo(sourceStream, info))
			{
				ShowMessage(LogEventType.Error, "WriteFileWithoutRegionBass", string.Format("Couldn't get BASS channel info (error = {0})", Bass.BASS_ErrorGetCode()));
				return false;
			}

			fileLen = Bass.BASS_ChannelGetLength(sourceStream);

			// The writer is opened inside the try, so the finally block can delete the destination
			// file when writing fails.
			writer = new BinaryWriter(File.Open(destFile, FileMode.Create));
			// The file name without extension is the default description; a "description" entry in
			// the details panel overrides it.
			BextChunk bextChunk = new BextChunk();
			bextChunk.Description = Path.GetFileNameWithoutExtension(destFile);
			ObservableCollection<DetailPanelModel> detailsItem = DetailsViewModel.Instance.DetailsItem;
			// The details collection is locked while it is scanned, and the scan stops at the
			// first "description" field.
			lock (detailsItem)
			{
				foreach (DetailPanelModel item in detailsItem)
				{
					string str = item.field;
					string label = item.value.ToString();
					if (str.CompareTo("description") == 0)
					{
						bextChunk.Description = label;
						break;
					}
				}
			}

			long region_from;
			long region_to;

			// Positions are rounded down by sample size. Eight-bit uses multiples of 8, 32-bit
			// uses 32, and everything else uses 48. For example, 1000.7 becomes 960 through the
			// else branch.
			if (info.Is8bit)
			{
				region_from = (long)_from / 8 * 8;
				region_to = (long)_to / 8 * 8;
			}
			else if (info.Is32bit)
			{
				region_from = (long)_from / 32 * 32;
				region_to = (long)_to / 32 * 32;
			}
			else
			{
				region_from = (long)_from / 48 * 48;
				region_to = (long)_to / 48 * 48;
			}

			// A further round down to a multiple of the channel count follows. With 2 channels,
			// 960 stays 960, and 963 would become 962.
			region_from = region_from / info.chans * info.chans;
			region_to = region_to / info.chans * info.chans;

			// The header is built for the decoded length minus the removed span.
			WAVHDR header = WaveHeaderFill(info, fileLen - (region_to - region_from));

			int align = (int)(header.wBlockAlign % 2 != 0 ? header.wBlockAlign + 1 : header.wBlockAlign);
			bextChunk.aligment = align;
			bextChunk.Align(0);

			WaveHeaderdWrite(writer, header);

			bextChunk.Save(writer);
			int writeOffset = bextChunk.len + 8;

			long len;
			// header.len grows by the bext chunk and its 8-byte header before DataHeaderdWrite
			// receives the header.
			header.len += (uint)(bextChunk.len + 8);

			int writeLen = DataHeaderdWrite(writer, header);

			byte[] buffer = new byte[20000];

			uint writeBytes = 0;
			int count;
            // The first part covers bytes 0..region_from. The stream is rewound to 0 because it
            // may not be at the start.
            if (region_from > 0)
            {
                len = region_from;
                Bass.BASS_ChannelSetPosition(sourceStream, 0, BASSMode.BASS_POS_BYTE);
                // BASS_ChannelGetData returns -1 at the end of the stream or on an error, which
                // ends the copy if fewer bytes than requested remain.
                while ((count = Bass.BASS_ChannelGetData(sourceStream, buffer, 20000)) != -1)
                {
                    if (len < count)
                    {
                        writer.Write(buffer, 0, (int)len);
                        writeBytes += Convert.ToUInt32(len);
                        break;
                    }
                    else
                    {
                        writer.Write(buffer, 0, count);
                        writeBytes += Convert.ToUInt32(count);
                        len -= count;
                    }
                }
            }
            // The second part covers region_to..fileLen. For example, fileLen 100000 with a span
            // 960..4800 copies 960 bytes, then 95200 bytes.
            if (fileLen > region_to)
            {
                len = fileLen - region_to;
                // Jumps over the removed span, as a byte position in the decoded stream.
                Bass.BASS_ChannelSetPosition(sourceStream, region_to, BASSMode.BASS_POS_BYTE);
                while ((count = Bass.BASS_ChannelGetData(sourceStream, buffer, 20000)) != -1)
                {
                    if (len < count)
                    {
                        writer.Write(buffer, 0, (int)len);
                        writeBytes += Convert.ToUInt32(len);
                        break;
                    }
                    else
                    {
                        writer.Write(buffer, 0, count);
                        writeBytes += Convert.ToUInt32(count);
                        len -= count;
                    }
                }
            }

            ushort extraDataLen = header.cbSize;
			if (extraDataLen > 0)
				extraDataLen += 2;

			// The RIFF size uses the same sum as the region writer: data bytes + 36 + extra chunks
			// + extra format bytes.
			WaveDataHeaderLengthdWrite(writer, (uint)((long)(writeBytes + 44 - 8) + writeOffset + extraDataLen), writeBytes, writeLen);
			// Setting writer to null on success is what stops the finally block from deleting the
			// finished file.
			writer.Close(); writer = null;

			return true;
		}
		catch (Exception ex)
		{
			ShowMessage(LogEventType.Error, "WriteFileWithoutRegionBass: Couldn't create file without region", Path.GetFileName(destFile), ex.Message);
			if (writer != null) writer.Close();
			return false;
		}
		finally
		{
			// writer is still non-null only when an exception was thrown after the file was
			// opened. In that case the partial output is closed and deleted, and a failed delete
			// is only logged.
			if (writer != null)
			{
				writer.Close();
				try
				{
					File.Delete(destFile);
				}
				catch (Exception ex)
				{
					elvezo.Helper.Utils.LogWrite(LogEventType.Error, string.Format("Couldn't delete after error file without region {0}\r\n\t{1}", Path.GetFileName(destFile), ex.Message));
				}
			}

			// The decode stream is freed on every exit, including the early returns.
			if (sourceStream != 0)
				Bass.BASS_StreamFree(sourceStream);
		}
	}

	#endregion

	#region Save sound data when trimmed

	/// <summary>
	/// Gives the frame count after the selection x..y (in timeline pixels) is kept (isTrim) or
	/// removed. The base count is the newest entry of frameLengthList, else the waveform's total
	/// samples divided by its channel count. For example, width 1000, x=200, y=500 and 96000 frames
	/// give 28800 for a trim or 67200 for a delete.
	/// </summary>
	private long GetCurrentTotalFrames(double x, double y, bool isTrim)
	{
		long current_TotalFrames = 0;
		if (WaveformViewModel.Instance.frameLengthList.Count > 0)
			current_TotalFrames = WaveformViewModel.Instance.frameLengthList.Last();
		else
			current_TotalFrames = MyWaveForm.Instance.TotalSampleCount / MyWaveForm.Instance.ChannelNumber;
		if (isTrim)
			current_TotalFrames = (long)((y - x) / WaveformTimeline.Instance.Width * current_TotalFrames);
		else
			current_TotalFrames = (long)(current_TotalFrames - (y - x) / WaveformTimeline.Instance.Width * current_TotalFrames);
		return current_TotalFrames;
	}

    /// <summary>
    /// Moves the sync point to where it falls after the selection x..y is kept or removed. frameLen
    /// is the current frame count, used to turn pixels into frames.
    /// </summary>
    public long GetAdjustedSync(double x, double y, long frameLen, bool isTrim)
    {
        var soundModel = GetFileInfo();
        long sync = soundModel.sync_point.Value;
        // A sync point of zero or less means none is set, and it is returned unchanged.
        if (sync <= 0)
            return sync;

        // The newest sync point from the edit history replaces the one stored in the file info.
        if (WaveformViewModel.Instance.syncPointList.Count > 0)
            sync = WaveformViewModel.Instance.syncPointList.Last();

        // Pixels become frames. With frameLen 96000, width 1000, x=200 and y=500, delStart is
        // 19200 and delEnd is 48000.
        long delStart = (long)(x / WaveformTimeline.Instance.Width * frameLen);
        long delEnd = (long)(y / WaveformTimeline.Instance.Width * frameLen);

        // On a trim, a sync strictly inside the kept range moves left by delStart; one outside it
        // is cleared to 0. For example, 30000 becomes 10800.
        if (isTrim)
        {
            if (sync > delStart && sync < delEnd)
                sync -= delStart;
            else
                sync = 0;
        }
        else
        {
            // On a delete, a sync after the removed range moves left by its length, one inside
            // delStart..delEnd is cleared, and one before it stays. For example, 60000 becomes
            // 31200.
            if (sync > delEnd)
                sync -= delEnd - delStart;
            else if(sync >= delStart)
                sync = 0;
        }

        return sync;
    }

    /// <summary>
    /// Builds the marker list that follows keeping (isTrim) or removing the selection x..y. Markers
    /// come from the newest marker history entry, else from the waveform. Region markers are
    /// clipped or shifted against delStart..delEnd in frames, while point markers are shifted or
    /// dropped. Markers that fall entirely outside the result are left out.
    /// </summary>
    private List<MarkerClass.MarkerStruct> GetAdjustedMarkers(double x, double y, long frameLen, bool isTrim)
    {
        List<MarkerClass.MarkerStruct> outList = new List<MarkerClass.MarkerStruct>();
        List<MarkerClass.MarkerStruct> srcList;

		if (WaveformViewModel.Instance.markerHistoryList.Count > 0)
			srcList = WaveformViewModel.Instance.markerHistoryList.Last();
		else
			srcList = MyWaveForm.Instance.ListMarker;

        long delStart = (long)(x / WaveformTimeline.Instance.Width * frameLen);
        long delEnd = (long)(y / WaveformTimeline.Instance.Width * frameLen);

        for (int i = 0; i < srcList.Count; i++)
        {
            MarkerClass.MarkerStruct tempMarker = srcList[i];

			long SamplePosition = tempMarker.SamplePosition;
			long SampleOffset = tempMarker.SampleOffset;
			int Loop_type = tempMarker.LoopType;
			long SampleCount = tempMarker.SampleCount;

            if (isTrim)
            {
                // A marker is treated as a region when its LoopType is positive, or when LoopType
                // is 0 with a non-zero SampleCount; && binds before ||. All other markers are
                // points.
                if (Loop_type > 0 || Loop_type == 0 && SampleCount > 0)
                {
                    // The outer test takes regions that start at or after delStart, or end at or
                    // before delEnd. A region that starts before delStart and ends after delEnd
                    // fails it and is not added.
                    if (delStart <= SampleOffset || delEnd >= SampleOffset + SampleCount)
                    {
                        // A region wholly inside the kept range is shifted left by delStart. For
                        // example, offset 25000 with delStart 19200 becomes 5800.
                        if (SampleOffset >= delStart && SampleOffset + SampleCount <= delEnd)
                        {
							tempMarker.SampleOffset = SampleOffset - delStart;
							tempMarker.SamplePosition = SamplePosition - delStart;
                        }
                        else if (SampleOffset <= delStart && SampleOffset + SampleCount <= delEnd)
                        {
                            // A region that ends before the kept range starts is skipped.
                            if (delStart >= SampleOffset + SampleCount)
                                continue;

							// A region that overlaps the start is cut to begin at 0, and its count
							// loses the part before delStart.
							tempMarker.SampleOffset = 0;
							tempMarker.SamplePosition = 0;
                            tempMarker.SampleCount = SampleCount - delStart + SampleOffset;
                        }
                        else if (SampleOffset >= delStart && SampleOffset + SampleCount >= delEnd)
                        {
                            // A region that begins at or after the kept range's end is skipped.
                            if (delEnd <= SampleOffset)
                                continue;

							// A region that overlaps the end is shifted by delStart and cut at
							// delEnd.
							tempMarker.SampleOffset = SampleOffset - delStart;
							tempMarker.SamplePosition = SamplePosition - delStart;
                            tempMarker.SampleCount = SampleCount - (SampleOffset + SampleCount - delEnd);
                        }

                        outList.Add(tempMarker);
                    }
                }
                else
                {
                    // A point marker survives a trim only when strictly inside delStart..delEnd,
                    // and it is shifted left by delStart.
                    if (SampleOffset > delStart && SampleOffset < delEnd)
                    {
                        tempMarker.SamplePosition = SamplePosition - delStart;
                        tempMarker.SampleOffset = SampleOffset - delStart;
                        outList.Add(tempMarker);
                    }
                }
            }
            else
            {
                if (Loop_type > 0 || Loop_type == 0 && SampleCount > 0)
                {
                    // Regions that start after delStart and end before delEnd, lying wholly inside
                    // the removed range, fail this test and are dropped.
                    if (SampleOffset <= delStart || SampleOffset + SampleCount >= delEnd)
                    {
                        // A region that covers the whole removed range shrinks by the removed
                        // length.
                        if (SampleOffset <= delStart && SampleOffset + SampleCount >= delEnd)
                        {
                            tempMarker.SampleCount = SampleCount - (delEnd - delStart);
                        }
                        else if (SampleOffset >= delStart && SampleOffset + SampleCount > delEnd)
                        {
                            // A region that starts inside the removed range is moved to delStart
                            // and keeps only its part after delEnd. A region starting after the
                            // range is shifted left by the removed length.
                            if (SampleOffset < delEnd)
                            {
                                tempMarker.SamplePosition = delStart;
                                tempMarker.SampleOffset = delStart;
                                tempMarker.SampleCount = SampleOffset + SampleCount - delEnd;
                            }
                            else
                            {
								tempMarker.SamplePosition = SamplePosition - (delEnd - delStart);
								tempMarker.SampleOffset = SampleOffset - (delEnd - delStart);
                            }
                        }
                        else if (SampleOffset < delStart && SampleOffset + SampleCount <= delEnd)
                        {
                            // A region that ends inside the removed range is cut at delStart. One
                            // ending before delStart keeps its count.
                            if (SampleOffset + SampleCount >= delStart)
                                tempMarker.SampleCount = delStart - SampleOffset;
                        }
                        outList.Add(tempMarker);
                    }
                }
                else
                {
                    // A point after delEnd shifts left by the removed length, and a point before
                    // delStart stays. A point in delStart..delEnd is dropped.
                    if (SampleOffset > delEnd)
                    {
                        tempMarker.SamplePosition = SamplePosition - (delEnd - delStart);
                        tempMarker.SampleOffset = SampleOffset - (delEnd - delStart);
                        outList.Add(tempMarker);
                    }
                    else if (SampleOffset < delStart)
                    {
                        outList.Add(tempMarker);
                    }
                }
            }
        }

        return outList;
    }

    /// <summary>
    /// Turns the selection x..y, given in pixels of the current view, into a list of start/end
    /// pairs in the original file's pixel coordinates. delRgnList holds the pairs kept by earlier
    /// edits, and the view shows them joined and stretched to the full width. A trim returns the
    /// pairs covered by x..y. A delete returns the previous pairs with x..y cut out.
    /// </summary>
    private List<double> GetGlobalIntervals(double x, double y, List<double> delRgnList, bool isTrim)
    {
        List<double> outList = new List<double>();
        double waveWidth = WaveformTimeline.Instance.Width;
        double fullDelSum = 0;

        // With no earlier edits the view is the whole file, so a trim gives [x, y] and a delete
        // gives [0, x] and [y, width].
        if (delRgnList.Count == 0)
        {
            if (isTrim)
            {
                outList.Add(x);
                outList.Add(y);
            }
            else
            {
                outList.Add(0);
                outList.Add(x);
                outList.Add(y);
                outList.Add(waveWidth);
            }
            return outList;
        }

        // fullDelSum is the total original width of all kept pairs, which the view stretches to
        // waveWidth.
        for (int i = 0; i < delRgnList.Count; i += 2)
        {
            fullDelSum += delRgnList[i + 1] - delRgnList[i];
        }

        int delIndStart = 0;
        int delIndEnd = 0;

        // With several pairs, each one's right edge on screen is found and x and y are placed in
        // the pair they fall in.
        if (delRgnList.Count != 2)
        {
            int regCount = delRgnList.Count / 2;
            double[] delRgnListOnDisplay = new double[regCount];
            for (int i = 0; i < regCount; i++)
            {
                delRgnListOnDisplay[i] = 0;
            }
            for (int i = 0; i < regCount; i++)
            {
                if (i == 0)
                {
                    // The on-screen right edges accumulate. For example, pairs [0,100] and
                    // [300,500] on width 600 give a sum of 300 and a first edge at 100*600/300 =
                    // 200.
                    delRgnListOnDisplay[i] = (delRgnList[2 * i + 1] - delRgnList[2 * i]) * waveWidth / fullDelSum;
                }
                else if (i == regCount - 1)
                {
                    // The last edge is set to exactly waveWidth, so a y at the far right falls
                    // inside the last pair.
                    delRgnListOnDisplay[i] = waveWidth;
                }
                else
                {
                    delRgnListOnDisplay[i] = delRgnListOnDisplay[i - 1] + (delRgnList[2 * i + 1] - delRgnList[2 * i]) * waveWidth / fullDelSum;
                }
            }

            // delIndStart is the first pair whose screen edge lies right of x. For example, x=150
            // is below 200, so it falls in pair 0.
            for (int i = 0; i < regCount; i++)
            {
                if (x < delRgnListOnDisplay[i])
                {
                    delIndStart = i;
                    break;
                }
            }
            // delIndEnd is one past the last pair whose edge lies left of y. For example, y=400
            // passes 200 but not 600, so it falls in pair 1. It stays 0 when y passes no edge.
            for (int i = regCount - 1; i >= 0; i--)
            {
                if (y > delRgnListOnDisplay[i])
                {
                    delIndEnd = i + 1;
                    break;
                }
            }

            // Screen positions map back through the distance from the pair's right edge. In the
            // example, x = 100 - (200-150)*300/600 = 75 and y = 500 - (600-400)*0.5 = 400.
            x = delRgnList[delIndStart * 2 + 1] - (delRgnListOnDisplay[delIndStart] - x) * fullDelSum / waveWidth;
            y = delRgnList[delIndEnd * 2 + 1] - (delRgnListOnDisplay[delIndEnd] - y) * fullDelSum / waveWidth;

            // A trim keeps the pairs from delIndStart to delIndEnd and replaces the outer ends
            // with x and y. In the example this gives [75,100,300,400].
            if (isTrim)
            {
                for (int i = delIndStart; i <= delIndEnd; i++)
                {
                    outList.Add(delRgnList[2 * i]);
                    outList.Add(delRgnList[2 * i + 1]);
                }
                outList[0] = x;
                outList[outList.Count - 1] = y;
            }
            else
            {
                // When x and y fall in one pair, that pair splits into [start,x] and [y,end], and
                // the other pairs stay.
                if (delIndStart == delIndEnd)
                {
                    for (int i = 0; i < delRgnList.Count; i += 2)
                    {
                        if (i != delIndStart * 2)
                        {
                            outList.Add(delRgnList[i]);
                            outList.Add(delRgnList[i + 1]);
                        }
                        else
                        {
                            outList.Add(delRgnList[i]);
                            outList.Add(x);
                            outList.Add(y);
                            outList.Add(delRgnList[i + 1]);
                        }
                    }
                }
                else
                {
                    // When they fall in different pairs, the first is cut at x and the last starts
                    // at y. Pairs between them are dropped, giving [0,75,400,500] in the example.
                    for (int i = 0; i < delRgnList.Count; i += 2)
                    {
                        if (i == delIndStart * 2)
						{
							outList.Add(delRgnList[i]);
							outList.Add(x);
						}
                        else if (i == delIndEnd * 2)
						{
                            outList.Add(y);
                            outList.Add(delRgnList[i + 1]);
						}
                        else if (i > delIndStart * 2 && i < delIndEnd * 2)
						{
                        }
                        else
						{
							outList.Add(delRgnList[i]);
							outList.Add(delRgnList[i + 1]);
						}
                    }
                }
            }
        }
        else
        {
            // With one pair the mapping is linear from its start. For example, pair [100,400] on
            // width 600 with x=120 gives 100 + 120*300/600 = 160.
            if (isTrim)
            {
                outList.Add(delRgnList[0] + x * fullDelSum / waveWidth);
                outList.Add(delRgnList[0] + y * fullDelSum / waveWidth);
            }
            else
            {
                outList.Add(delRgnList[0]);
                outList.Add(delRgnList[0] + x * fullDelSum / waveWidth);
                outList.Add(delRgnList[0] + y * fullDelSum / waveWidth);
                outList.Add(delRgnList[1]);
            }
        }

        return outList;
    }

    /// <summary>
    /// Writes the intervals (pairs in timeline pixels of the whole source) one after another into
    /// one data chunk. BASS supplies each boundary's time, and WaveStreamReader supplies the bytes.
    /// bext (marked as edited), cue, LIST and smpl chunks are re-aligned and written up front. When
    /// channels are extracted, only the chosen channels' samples are written.
    /// </summary>
    bool WriteFileFromIntervalsWave(string sourceFile, string destFile, List<double> intervals, int sampleRate)
    {
        BinaryWriter? writer = null;
        DateTime startTime = DateTime.Now;
        int sourceStream = 0;
        long fileLen = 0;

        List<double> time_list = new List<double>();
        List<long> castList = new List<long>();

        BASS_CHANNELINFO info = new BASS_CHANNELINFO();

        int soundDevice = 0; // I copy it, but not really care
        int rate = GetTransferSampleRate(sampleRate);
        BASSInit bassFlags = 0;

        if (Bass.BASS_Init(soundDevice, rate, bassFlags, IntPtr.Zero))
        {
            BASSError error = Bass.BASS_ErrorGetCode();
            if (error != BASSError.BASS_OK)
            {
                ShowMessage(LogEventType.Error, "WriteFileFromIntervalsWave", string.Format("Couldn't init BASS (error = {0})", Bass.BASS_ErrorGetCode()));
                return false;
            }
        }

        try
        {
            BASSFlag bassFlag = BASSFlag.BASS_STREAM_PRESCAN | BASSFlag.BASS_STREAM_DECODE;
            sourceStream = Bass.BASS_StreamCreateFile(sourceFile, 0, 0, bassFlag);

            if (sourceStream == 0)
            {
                ShowMessage(LogEventType.Error, "WriteFileFromIntervalsWave", string.Format("Couldn't open BASS stream {0} (error = {1})", Path.GetFileName(sourceFile), Bass.BASS_ErrorGetCode()));
                return false;
            }

            if (!Bass.BASS_ChannelGetInfo(sourceStream, info))
            {
                ShowMessage(LogEventType.Error, "WriteFileFromIntervalsWave", string.Format("Couldn't get BASS channel info (error = {0})", Bass.BASS_ErrorGetCode()));
                return false;
            }

            fileLen = Bass.BASS_ChannelGetLength(sourceStream);

            // Each pixel position becomes a byte position in the decoded stream, and then seconds.
            // The second half of this file converts the seconds to the source's own byte layout.
            foreach (double time in intervals)
            {
                long amountTarget = (long)(time / WaveformTimeline.Instance.Width * fileLen);
                double time_sec = Bass.BASS_ChannelBytes2Seconds(sourceStream, amountTarget);
                time_list.Add(time_sec);
            }
        }
        catch (Exception ex)
        {
            ShowMessage(LogEventType.Error, string.Format("WriteFileFromIntervalsWave: Couldn't read region size"), Path.GetFileName(sourceFile), ex.Message);
            return false;
        }
        finally
        {
            if (sourceStream != 0)
                Bass.BASS_StreamFree(sourceStream);
        }

        int writeOffset = 0;
        int writeChunkLen = 0;

        try
        {
            writer = new BinaryWriter(File.Open(destFile, FileMode.Create));
            using (WaveStreamReader sourceReader = new WaveStreamReader(sourceFile))
            {
                BextChunk bextChunk = null;
                CueChunk cueChunk = null;
                LISTChunk listChunk = null;
                SMPLChunk smplChunk = null;

                // Actually, because decoded by BASS from WAVE stream, as well as no padding byte
                // remain just for futher check
                fileLen = sourceReader.Length;

                foreach (double intervals_item in time_list)
				{
					// The same conversion is used as for a single region: frames * bits / 8 *
					// channels, moved up to a BlockAlign boundary and clamped to the data length.
					long castTo = (long)(intervals_item * sourceReader.SamplingFrequency) / 8 * sourceReader.BitsPerSample * sourceReader.Channels;
					int offsetGotAlign = (int)(castTo % sourceReader.BlockAlign);

					if (offsetGotAlign != 0)
						castTo += (sourceReader.BlockAlign - offsetGotAlign);

					castTo = castTo > fileLen ? fileLen : castTo;
					castList.Add(castTo);
                }

                // For each of these chunk types the last one found is kept; unknown types are
                // handled in the copy loop below.
                foreach (Chunk chunk in sourceReader.chunkList)
                {
                    if (chunk.signature.ToLower().CompareTo("bext") == 0)
                        bextChunk = new BextChunk(chunk);
                    else if (chunk.signature.ToLower().CompareTo("cue ") == 0)
                        cueChunk = new CueChunk(chunk);
                    else if (chunk.signature.ToLower().CompareTo("list") == 0)
                        listChunk = new LISTChunk(chunk);
                    else if (chunk.signature.ToLower().CompareTo("smpl") == 0)
                        smplChunk = new SMPLChunk(chunk);
                }

                if (bextChunk == null)
                    bextChunk = new BextChunk();
                else
                {
                    bextChunk.CodingHistory = bextChunk.CodingHistory.Trim();
                    if (bextChunk.CodingHistory.Length > 0)
                    {
                        if (!bextChunk.CodingHistory.ToLower().Contains("elvezo edited"))
                            bextChunk.CodingHistory += "\r\nelvezo Edited";
                    }
                    else
                        bextChunk.CodingHistory = "elvezo Edited";
                }

                WAVHDR header = WaveHeaderFill(sourceReader);

                // The even block alignment is applied to every kept chunk before it is saved.
                int align = (int)(header.wBlockAlign % 2 != 0 ? header.wBlockAlign + 1 : header.wBlockAlign);
                bextChunk.aligment = align;
                bextChunk.Align(0);

                if (cueChunk != null)
                {
                    cueChunk.aligment = align;
                    cueChunk.Align(0);
                }
                if (listChunk != null)
                {
                    listChunk.alignment = align;
                    listChunk.Align(0);
                }
                if (smplChunk != null)
                {
                    smplChunk.aligment = align;
                    smplChunk.Align(0);
                }

                // Extraction makes the output mono, unless more than one channel was chosen, in
                // which case the chosen count is used.
                if (WaveformViewModel.Instance.IsExtracted)
                    header.wNumChannels = 1;
                if (extractedChansOld.Count() > 1)
                    header.wNumChannels = (ushort)extractedChansOld.Count();

                // Bytes in one sample of one channel; for example, 2 for 16-bit.
                int oneSamplePointBytes = sourceReader.BitsPerSample / 8;

                // The header is written after the channel-count change, so the output header
                // states the extracted layout.
                WaveHeaderdWrite(writer, header);

                bextChunk.Save(writer);
                writeOffset += (int)(bextChunk.len + 8);

                if (cueChunk != null)
                {
                    cueChunk.Save(writer);
                    writeOffset += (int)(cueChunk.len + 8);
                }
                if (listChunk != null)
                {
                    listChunk.Save(writer);
                    writeOffset += (int)(listChunk.len + 8);
                }
                if (smplChunk != null)
                {
                    smplChunk.Save(writer);
                    writeOffset += (int)(smplChunk.len + 8);
                }

                uint writeBytes = 0;
                foreach (Chunk chunk in sourceReader.chunkList)
                {
                    // Chunks already written above, fmt and axml are skipped here, so each is
                    // written at most once.
                    if (chunk.signature.ToLower().CompareTo("bext") != 0
                     && chunk.signature.ToLower().CompareTo("axml") != 0
                     && chunk.signature.ToLower().CompareTo("fmt ") != 0
                     && chunk.signature.ToLower().CompareTo("cue ") != 0
                     && chunk.signature.ToLower().CompareTo("list") != 0
                     && chunk.signature.ToLower().CompareTo("smpl") != 0)
                    {
                        if (chunk.signature.ToLower().CompareTo("data") == 0)
                        {
                            //Write current time in data header
                            writeChunkLen = DataHeaderdWrite(writer, header);

                            int count;
                            // castList holds start/end byte pairs, and each pair is copied in
                            // order to the end of the data chunk.
                            for (int i = 0; i < castList.Count; i += 2)
                            {
                                sourceReader.Seek(castList[i], SeekOrigin.Begin);

                                // An empty or reversed pair writes nothing.
                                long nRawDataLen = castList[i + 1] - castList[i];

                                if (nRawDataLen > 0)
                                {
                                    // The buffer holds the whole interval, so one read normally
                                    // ends the loop.
                                    byte[] buffer = new byte[nRawDataLen];
                                    List<int> selectedTracksList = new List<int>();

                                    foreach (var item in extractedChansOld)
                                    {
                                        // The stored channel numbers start at 1 and are turned
                                        // into 0-based indices.
                                        selectedTracksList.Add(item.nChannelNum - 1);
                                    }

                                    // The extracted size is the interval's frames times the chosen
                                    // channels. For example, 400 bytes of stereo with one channel
                                    // kept gives 200 bytes.
                                    byte[] exractBuffer = new byte[nRawDataLen / sourceReader.Channels * selectedTracksList.Count];

                                    // A read shorter than the interval takes the else branch and
                                    // reads again for the rest.
                                    while ((count = sourceReader.Read(buffer, 0, (int)nRawDataLen)) > 0)
                                    {
                                        // Without extraction the bytes are written unchanged.
                                        if (!WaveformViewModel.Instance.IsExtracted)
                                        {
                                            if (nRawDataLen <= count)
                                            {
                                                writer.Write(buffer, 0, (int)nRawDataLen);
                                                writeBytes += Convert.ToUInt32(nRawDataLen);
                                                break;
                                            }
                                            else
                                            {
                                                writer.Write(buffer, 0, count);
                                                writeBytes += Convert.ToUInt32(count);
                                                nRawDataLen -= count;
                                            }
                                        }
                                        else
                                        {
                                            //	Selecting tracks
                                            if (nRawDataLen <= count)
                                            {
                                                int indexPos = 0;
                                                int bytePos = 0;
                                                while (bytePos < buffer.Count())
                                                {
                                                    for (int j = 0; j < selectedTracksList.Count; j++)
                                                    {
                                                        // A sample's channel is its index modulo the channel
                                                        // count. For 16-bit stereo keeping index 1, bytes
                                                        // 2-3, 6-7 and so on are copied.
                                                        if ((bytePos / oneSamplePointBytes) % sourceReader.Channels == selectedTracksList[j])
                                                        {
                                                            for (int k = 0; k < oneSamplePointBytes; k++)
                                                            {
                                                                exractBuffer[indexPos + k] = buffer[bytePos + k];
                                                            }
                                                            indexPos += oneSamplePointBytes;
                                                            break;
                                                        }
                                                    }
                                                    bytePos += oneSamplePointBytes;
                                                }

                                                // The full extracted size is written once the whole
                                                // interval has been read.
                                                writer.Write(exractBuffer, 0, (int)nRawDataLen / sourceReader.Channels * selectedTracksList.Count);
                                                writeBytes += Convert.ToUInt32((int)nRawDataLen / sourceReader.Channels * selectedTracksList.Count);
                                                break;
                                            }
                                            else
                                            {
                                                //	Selecting tracks
                                                int indexPos = 0;
                                                // A partial read is filtered only over the bytes it
                                                // returned, and indexPos gives how many bytes were
                                                // kept.
                                                for (int bytePos = 0; bytePos < count;)
                                                {
                                                    for (int j = 0; j < selectedTracksList.Count; j++)
                                                    {
                                                        if ((bytePos / oneSamplePointBytes) % sourceReader.Channels == selectedTracksList[j])
                                                        {
                                                            for (int k = 0; k < oneSamplePointBytes; k++)
                                                            {
                                                                exractBuffer[indexPos + k] = buffer[bytePos + k];
                                                            }
                                                            indexPos += oneSamplePointBytes;
                                                            break;
                                                        }
                                                    }
                                                    bytePos += oneSamplePointBytes;
                                                }

                                                writer.Write(exractBuffer, 0, indexPos);
                                                writeBytes += Convert.ToUInt32(indexPos);
                                                nRawDataLen -= count;
                                            }
                                        }
                                    }

                                    //	Add Padding
                                    if (writeBytes % 2 != 0)
                                    {
                                        // The data is padded to an even byte count after each
                                        // interval, since RIFF chunks must have even size.
                                        byte[] pad = { (byte)0 };
                                        writer.Write(pad, 0, 1);
                                        writeBytes += 1;
                                    }
                                }
                            }
                        }
                        else
                        {
                            chunk.Align(align);
                            chunk.Save(writer);
                            writeOffset += (int)(chunk.len + 8);
                        }
                    }
                }

                ushort extraDataLen = header.cbSize;
                if (extraDataLen > 0)
                    extraDataLen += 2;

                // The RIFF size uses the same sum as the other writers, with the cue, LIST and
                // smpl chunks included in writeOffset.
                WaveDataHeaderLengthdWrite(writer, (uint)((long)(writeBytes + 44 - 8) + writeOffset + extraDataLen), writeBytes, writeChunkLen);
                writer.Close(); writer = null;
                sourceReader.Close();
            }
        }
        catch (Exception ex)
        {
            // On failure the message and full exception text are shown, the writer is closed, and
            // false is returned.
            ShowMessage(LogEventType.Error, string.Format("WriteFileFromIntervalsWave: Couldn't write sound file"), Path.GetFileName(destFile), ex.ToString());
            if (writer != null) writer.Close();
            return false;
        }

        return true;
    }

    #endregion
}

#endregion
