/*
 * Builds edited WAV files from a selection on the waveform timeline, where pixel positions on
 * WaveformTimeline.Instance are scaled so its Width spans the whole file. GetGlobalIntervals turns
 * a selection into a flat list of start/end pairs of kept ranges, and GetAdjustedMarkers moves,
 * clips or drops markers for the same kind of trim or delete. The writer methods copy kept ranges
 * into a new file. The two WAV writers first use a BASS decode stream to turn positions into
 * seconds, then reopen the source with WaveStreamReader to copy raw data and carry over bext, cue,
 * LIST and smpl chunks, while the BASS writer writes decoded PCM instead. Each writer initializes
 * BASS on the no-sound device and tolerates an earlier init.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using ReactiveUI;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reactive.Subjects;
using AvaloniaEdit.Document;
using Avalonia.Layout;
using elvezo.ViewModels.Tools;
using Un4seen.Bass;
using elvezo.Models.Tools;
using elvezo.Chunks;
using System.ComponentModel;
using Dock.Model.Controls;
using Un4seen.Bass.AddOn.Enc;
using Dock.Model.Core;
using elvezo.Helper;
using Avalonia.Media;
using Un4seen.Bass.AddOn.Tags;
using elvezo.WPFSoundVisualizationLib;
namespace elvezo.ViewModels;

public partial class MainWindowViewModel : ReactiveObject
{



    
	/// <summary>
	/// Returns the markers that survive a trim (keep only x..y) or a delete (remove x..y), with
	/// positions rebased to the new file. Regions, meaning LoopType of at least 1 or LoopType 0
	/// with a positive SampleCount, are clipped; point markers are kept, shifted or dropped.
	/// Example: Width 1000, frameLen 48000, x 250, y 500 gives samples 12000..24000, and in delete
	/// mode a point marker at 30000 moves to 18000.
	/// </summary>
	private List<MarkerClass.MarkerStruct> GetAdjustedMarkers(double x, double y, long frameLen, bool isTrim)
	{
		List<MarkerClass.MarkerStruct> result = new List<MarkerClass.MarkerStruct>();
		// Uses the latest snapshot in the marker history when one exists, else the waveform's live
		// marker list, so the most recent marker state is the one adjusted.
		List<MarkerClass.MarkerStruct> markers = ((WaveformViewModel.Instance.markerHistoryList.Count <= 0) ? MyWaveForm.Instance.ListMarker : WaveformViewModel.Instance.markerHistoryList.Last());
		// Pixel positions scale linearly to sample frames: position / timeline width × frameLen.
		long startSample = (long)(x / WaveformTimeline.Instance.Width * (double)frameLen);
		long endSample = (long)(y / WaveformTimeline.Instance.Width * (double)frameLen);
		for (int i = 0; i < markers.Count; i++)
		{
			MarkerClass.MarkerStruct marker = markers[i];
			long samplePosition = marker.SamplePosition;
			long sampleOffset = marker.SampleOffset;
			int loopType = marker.LoopType;
			long sampleCount = marker.SampleCount;
			if (isTrim)
			{
				// Region branch of a trim.
				if (loopType >= 1 || (loopType == 0 && sampleCount > 0))
				{
					// Regions reaching past the selection on both sides fail this test and are
					// dropped.
					if (startSample <= sampleOffset || endSample >= sampleOffset + sampleCount)
					{
						// Region fully inside the kept range is only shifted left by startSample.
						if (sampleOffset >= startSample && sampleOffset + sampleCount <= endSample)
						{
							marker.SampleOffset = sampleOffset - startSample;
							marker.SamplePosition = samplePosition - startSample;
						}
						else if (sampleOffset <= startSample && sampleOffset + sampleCount <= endSample)
						{
							// Region starts before the kept range: skipped if it ends at or before
							// startSample, otherwise clipped to begin at 0 with its length reduced
							// by the part cut off.
							if (startSample >= sampleOffset + sampleCount)
							{
								continue;
							}
							marker.SampleOffset = 0L;
							marker.SamplePosition = 0L;
							marker.SampleCount = sampleCount - (startSample - sampleOffset);
						}
						else if (sampleOffset >= startSample && sampleOffset + sampleCount >= endSample)
						{
							// Region starts inside the kept range and runs past its end: skipped
							// if it starts at or after endSample, otherwise shifted and shortened
							// to end exactly at endSample.
							if (endSample <= sampleOffset)
							{
								continue;
							}
							marker.SampleOffset = sampleOffset - startSample;
							marker.SamplePosition = samplePosition - startSample;
							marker.SampleCount = sampleCount - (sampleOffset + sampleCount - endSample);
						}
						// A region meeting the outer test but none of the three cases is kept
						// unchanged.
						result.Add(marker);
					}
					continue;
				}
				// Point markers survive a trim only when strictly inside startSample..endSample;
				// one exactly on either edge is dropped.
				if (!(sampleOffset > startSample) || !(sampleOffset < endSample))
				{
					continue;
				}
				marker.SamplePosition = samplePosition - startSample;
				marker.SampleOffset = sampleOffset - startSample;
				result.Add(marker);
				continue;
			}
			// Delete mode: regions are kept unless they lie strictly inside the removed range.
			if (loopType >= 1 || (loopType == 0 && sampleCount > 0))
			{
				if (sampleOffset <= startSample || sampleOffset + sampleCount >= endSample)
				{
					// Region spans the whole removed range, so it stays in place and loses the
					// removed length. Example: offset 10000, count 20000, removed 12000..24000
					// leaves count 8000.
					if (sampleOffset <= startSample && sampleOffset + sampleCount >= endSample)
					{
						marker.SampleCount = sampleCount - (endSample - startSample);
					}
					else if (sampleOffset >= startSample && sampleOffset + sampleCount > endSample)
					{
						// Region begins inside the removed range and ends after it: moved to
						// startSample with only the part after endSample left. A region beginning
						// at or after endSample is just shifted left by the removed length.
						if (sampleOffset < endSample)
						{
							marker.SamplePosition = startSample;
							marker.SampleOffset = startSample;
							marker.SampleCount = sampleOffset + sampleCount - endSample;
						}
						else
						{
							marker.SamplePosition = samplePosition - (endSample - startSample);
							marker.SampleOffset = sampleOffset - (endSample - startSample);
						}
					}
					else if (sampleOffset < startSample && sampleOffset + sampleCount <= endSample && sampleOffset + sampleCount >= startSample)
					{
						// Region ends inside the removed range, so it is truncated to end at
						// startSample.
						marker.SampleCount = startSample - sampleOffset;
					}
					// Regions ending before startSample match none of the cases and are kept as
					// they are.
					result.Add(marker);
				}
			}
			else if (sampleOffset > endSample)
			{
				// A point marker after the removed range shifts left by its length; one before
				// startSample is kept; one within startSample..endSample is dropped.
				marker.SamplePosition = samplePosition - (endSample - startSample);
				marker.SampleOffset = sampleOffset - (endSample - startSample);
				result.Add(marker);
			}
			else if (sampleOffset < startSample)
			{
				result.Add(marker);
			}
		}
		return result;
	}

	/// <summary>
	/// Maps a selection x..y in display pixels to a flat list of kept ranges, as alternating
	/// start/end pixel positions in the unedited file's coordinates. delRgnList holds ranges kept
	/// by earlier edits in those coordinates, shown end to end across the timeline width. Trim
	/// keeps only the selection; delete keeps everything else.
	/// </summary>
	private List<double> GetGlobalIntervals(double x, double y, List<double> delRgnList, bool isTrim)
	{
		List<double> result = new List<double>();
		double width = WaveformTimeline.Instance.Width;
		double totalLength = 0.0;
		// No earlier edits means display and file coordinates coincide, so a trim keeps [x, y] and
		// a delete keeps [0, x] and [y, width].
		if (delRgnList.Count == 0)
		{
			if (isTrim)
			{
				result.Add(x);
				result.Add(y);
			}
			else
			{
				result.Add(0.0);
				result.Add(x);
				result.Add(y);
				result.Add(width);
			}
		}
		else
		{
			// totalLength is the file-coordinate length of all kept ranges; each range occupies
			// width × its length / totalLength pixels on screen.
			for (int i = 0; i < delRgnList.Count; i += 2)
			{
				totalLength += delRgnList[i + 1] - delRgnList[i];
			}
			int startIndex = 0;
			int endIndex = 0;
			// With several ranges, boundaries[k] is the display pixel where range k ends; the last
			// one is set to width directly.
			if (delRgnList.Count != 2)
			{
				int regionCount = delRgnList.Count / 2;
				double[] boundaries = new double[regionCount];
				for (int j = 0; j < regionCount; j++)
				{
					boundaries[j] = 0.0;
				}
				for (int k = 0; k < regionCount; k++)
				{
					if (k == 0)
					{
						boundaries[k] = (delRgnList[2 * k + 1] - delRgnList[2 * k]) * width / totalLength;
					}
					else if (k == regionCount - 1)
					{
						boundaries[k] = width;
					}
					else
					{
						boundaries[k] = boundaries[k - 1] + (delRgnList[2 * k + 1] - delRgnList[2 * k]) * width / totalLength;
					}
				}
				// startIndex is the first range whose display end lies beyond x.
				for (int l = 0; l < regionCount; l++)
				{
					if (x < boundaries[l])
					{
						startIndex = l;
						break;
					}
				}
				// endIndex is one past the last range whose display end lies before y, which is
				// the range containing y; it stays 0 when y is inside the first range.
				for (int idx = regionCount - 1; idx >= 0; idx--)
				{
					if (y > boundaries[idx])
					{
						endIndex = idx + 1;
						break;
					}
				}
				// Both ends are mapped back by measuring from the display end of their range.
				// Example: ranges [0,100] and [300,400] with width 1000 give totalLength 200 and
				// boundaries 500, 1000; x 250 maps to 100 − 250 × 0.2 = 50 and y 750 to 400 − 250
				// × 0.2 = 350.
				x = delRgnList[startIndex * 2 + 1] - (boundaries[startIndex] - x) * totalLength / width;
				y = delRgnList[endIndex * 2 + 1] - (boundaries[endIndex] - y) * totalLength / width;
				// Trim keeps ranges startIndex..endIndex with the outer ends replaced by the
				// mapped x and y; the example gives [50,100,300,350].
				if (isTrim)
				{
					for (int m = startIndex; m <= endIndex; m++)
					{
						result.Add(delRgnList[2 * m]);
						result.Add(delRgnList[2 * m + 1]);
					}
					result[0] = x;
					result[result.Count - 1] = y;
				}
				else if (startIndex == endIndex)
				{
					// Selection inside one range: that range is split around x..y and all other
					// ranges are kept.
					for (int n = 0; n < delRgnList.Count; n += 2)
					{
						if (n != startIndex * 2)
						{
							result.Add(delRgnList[n]);
							result.Add(delRgnList[n + 1]);
							continue;
						}
						result.Add(delRgnList[n]);
						result.Add(x);
						result.Add(y);
						result.Add(delRgnList[n + 1]);
					}
				}
				else
				{
					// Selection spans several ranges: the first is cut at x, the last resumes at
					// y, and ranges strictly between are dropped; the example gives
					// [0,50,350,400].
					for (int p = 0; p < delRgnList.Count; p += 2)
					{
						if (p == startIndex * 2)
						{
							result.Add(delRgnList[p]);
							result.Add(x);
						}
						else if (p == endIndex * 2)
						{
							result.Add(y);
							result.Add(delRgnList[p + 1]);
						}
						else if (p <= startIndex * 2 || p >= endIndex * 2)
						{
							result.Add(delRgnList[p]);
							result.Add(delRgnList[p + 1]);
						}
					}
				}
			}
			else if (isTrim)
			{
				// A single earlier range is scaled linearly from its start, without boundaries.
				result.Add(delRgnList[0] + x * totalLength / width);
				result.Add(delRgnList[0] + y * totalLength / width);
			}
			else
			{
				result.Add(delRgnList[0]);
				result.Add(delRgnList[0] + x * totalLength / width);
				result.Add(delRgnList[0] + y * totalLength / width);
				result.Add(delRgnList[1]);
			}
		}
		return result;
	}

	/// <summary>
	/// Writes destFile as a WAV holding only the ranges named by intervals, copying sample data
	/// straight from sourceFile and keeping its metadata chunks. Returns false after showing an
	/// error on any failure.
	/// </summary>
	private bool WriteFileFromIntervalsWave(string sourceFile, string destFile, List<double> intervals, int sampleRate)
	{
		Un4seen.Bass.BASS_CHANNELINFO channelInfo = new Un4seen.Bass.BASS_CHANNELINFO();
		// Device 0 is BASS's no-sound device; BASS_ERROR_ALREADY is accepted so repeated calls
		// reuse the existing init.
		if (!Un4seen.Bass.Bass.BASS_Init(0, GetTransferSampleRate(sampleRate), BASSInit.BASS_DEVICE_DEFAULT, IntPtr.Zero) && Un4seen.Bass.Bass.BASS_ErrorGetCode() != BASSError.BASS_ERROR_ALREADY)
		{
			Utils.ShowMessage(LogEventType.Error, "WriteFileFromIntervalsWave", $"Couldn't init BASS (error = {Un4seen.Bass.Bass.BASS_ErrorGetCode()})");
			return false;
		}
		BinaryWriter binaryWriter = null;
		int stream = 0;
		long length = 0L;
		List<double> seconds = new List<double>();
		List<long> bytePositions = new List<long>();
		try
		{
			// The decode stream only turns pixel positions into seconds; PRESCAN makes the
			// reported length exact for the whole file.
			stream = Un4seen.Bass.Bass.BASS_StreamCreateFile(sourceFile, 0L, 0L, BASSFlag.BASS_STREAM_DECODE | BASSFlag.BASS_STREAM_PRESCAN);
			if (stream == 0)
			{
				Utils.ShowMessage(LogEventType.Error, "WriteFileFromIntervalsWave", $"Couldn't open BASS stream {Path.GetFileName(sourceFile)} (error = {Un4seen.Bass.Bass.BASS_ErrorGetCode()})");
				return false;
			}
			if (!Un4seen.Bass.Bass.BASS_ChannelGetInfo(stream, channelInfo))
			{
				Utils.ShowMessage(LogEventType.Error, "WriteFileFromIntervalsWave", $"Couldn't get BASS channel info (error = {Un4seen.Bass.Bass.BASS_ErrorGetCode()})");
				return false;
			}
			length = Un4seen.Bass.Bass.BASS_ChannelGetLength(stream);
			foreach (double interval in intervals)
			{
				// Each pixel position becomes a byte offset in BASS's decoded stream and then a
				// time, so it can be re-measured against the source's own format below.
				long pos = (long)(interval / WaveformTimeline.Instance.Width * (double)length);
				double second = Un4seen.Bass.Bass.BASS_ChannelBytes2Seconds(stream, pos);
				seconds.Add(second);
			}
		}
		catch (Exception ex)
		{
			Utils.ShowMessage(LogEventType.Error, "WriteFileFromIntervalsWave: Couldn't read region size", Path.GetFileName(sourceFile), ex.Message);
			return false;
		}
		finally
		{
			// The stream is freed on every exit, including the early returns above.
			if (stream != 0)
			{
				Un4seen.Bass.Bass.BASS_StreamFree(stream);
			}
		}
		int chunksLength = 0;
		int dataHeaderPosition = 0;
		try
		{
			// Second phase: the output is written from the raw source, not from BASS.
			binaryWriter = new BinaryWriter(File.Open(destFile, FileMode.Create));
			using WaveStreamReader waveStreamReader = new WaveStreamReader(sourceFile);
			BextChunk bextChunk = null;
			CueChunk cueChunk = null;
			LISTChunk listChunk = null;
			SMPLChunk smplChunk = null;
			length = waveStreamReader.Length;
			// Chunk ids are compared lower-cased; if a kind appears more than once, the last one
			// found is kept.
			foreach (Chunk chunk in waveStreamReader.chunkList)
			{
				if (chunk.signature.ToLower().CompareTo("bext") == 0)
				{
					bextChunk = new BextChunk(chunk);
				}
				else if (chunk.signature.ToLower().CompareTo("cue ") == 0)
				{
					cueChunk = new CueChunk(chunk);
				}
				else if (chunk.signature.ToLower().CompareTo("list") == 0)
				{
					listChunk = new LISTChunk(chunk);
				}
				else if (chunk.signature.ToLower().CompareTo("smpl") == 0)
				{
					smplChunk = new SMPLChunk(chunk);
				}
			}
			// A bext chunk is always written: a new one if the source had none, else the existing
			// one with "elvezo Edited" appended to its coding history only if not already there.
			if (bextChunk == null)
			{
				bextChunk = new BextChunk();
			}
			else
			{
				bextChunk.CodingHistory = bextChunk.CodingHistory.Trim();
				if (bextChunk.CodingHistory.Length > 0)
				{
					if (!bextChunk.CodingHistory.ToLower().Contains("elvezo edited"))
					{
						bextChunk.CodingHistory += "\r\nelvezo Edited";
					}
				}
				else
				{
					bextChunk.CodingHistory = "elvezo Edited";
				}
			}
			foreach (double time in seconds)
			{
				// Seconds become a byte offset: frames = time × rate, divided by 8 before × bits ×
				// channels, then rounded up to a whole block and clamped to the data length.
				// Example: 1.0 s at 44100 Hz, 16-bit stereo gives 44100 / 8 = 5512, × 16 × 2 =
				// 176384, already a multiple of 4.
				long bytePosition = (long)(time * (double)waveStreamReader.SamplingFrequency) / 8 * waveStreamReader.BitsPerSample * waveStreamReader.Channels;
				int remainder = (int)(bytePosition % waveStreamReader.BlockAlign);
				if (remainder != 0)
				{
					bytePosition += waveStreamReader.BlockAlign - remainder;
				}
				bytePosition = ((bytePosition > length) ? length : bytePosition);
				bytePositions.Add(bytePosition);
			}
			WAVHDR header = Utils.WaveHeaderFill(waveStreamReader);
			// Chunk alignment is the block alignment rounded up to an even number.
			int aligment = (int)((header.wBlockAlign % 2 == 1) ? (header.wBlockAlign + 1) : header.wBlockAlign);
			bextChunk.aligment = aligment;
			bextChunk.Align(0);
			if (cueChunk != null)
			{
				cueChunk.aligment = aligment;
				cueChunk.Align(0);
			}
			if (listChunk != null)
			{
				listChunk.alignment = aligment;
				listChunk.Align(0);
			}
			if (smplChunk != null)
			{
				smplChunk.aligment = aligment;
				smplChunk.Align(0);
			}
			// For extracted output the header reports the extracted channel count: 1, or the
			// number of entries in extractedChansOld when there are more than one.
			if (WaveformViewModel.Instance.IsExtracted)
			{
				header.wNumChannels = 1;
			}
			if (extractedChansOld.Count > 1)
			{
				header.wNumChannels = (ushort)extractedChansOld.Count();
			}
			int bytesPerSample = waveStreamReader.BitsPerSample / 8;
			// Header, bext, cue, LIST and smpl come first; chunksLength adds each chunk body plus
			// its 8-byte id and size for the RIFF size written at the end.
			Utils.WaveHeaderdWrite(binaryWriter, header);
			bextChunk.Save(binaryWriter);
			chunksLength += bextChunk.len + 8;
			if (cueChunk != null)
			{
				cueChunk.Save(binaryWriter);
				chunksLength += cueChunk.len + 8;
			}
			if (listChunk != null)
			{
				listChunk.Save(binaryWriter);
				chunksLength += listChunk.len + 8;
			}
			if (smplChunk != null)
			{
				smplChunk.Save(binaryWriter);
				chunksLength += smplChunk.len + 8;
			}
			uint dataLength = 0u;
			// Remaining source chunks are copied in their original order, skipping those already
			// written plus axml and fmt; the data chunk is replaced by the selected ranges.
			foreach (Chunk chunk2 in waveStreamReader.chunkList)
			{
				if (chunk2.signature.ToLower().CompareTo("bext") == 0 || chunk2.signature.ToLower().CompareTo("axml") == 0 || chunk2.signature.ToLower().CompareTo("fmt ") == 0 || chunk2.signature.ToLower().CompareTo("cue ") == 0 || chunk2.signature.ToLower().CompareTo("list") == 0 || chunk2.signature.ToLower().CompareTo("smpl") == 0)
				{
					continue;
				}
				if (chunk2.signature.ToLower().CompareTo("data") == 0)
				{
					// DataHeaderdWrite returns where the data header sits so its length can be
					// patched once known.
					dataHeaderPosition = Utils.DataHeaderdWrite(binaryWriter, header);
					// bytePositions come in start/end pairs; an empty or reversed pair writes
					// nothing.
					for (int i = 0; i < bytePositions.Count; i += 2)
					{
						waveStreamReader.Seek(bytePositions[i], SeekOrigin.Begin);
						long remaining = bytePositions[i + 1] - bytePositions[i];
						if (remaining <= 0)
						{
							continue;
						}
						byte[] buffer = new byte[remaining];
						int count;
						if (!WaveformViewModel.Instance.IsExtracted)
						{
							// Plain copy: reads until the pair's byte count has been written.
							while ((count = waveStreamReader.Read(buffer, 0, (int)remaining)) > 0)
							{
								if (remaining <= count)
								{
									binaryWriter.Write(buffer, 0, (int)remaining);
									dataLength += Convert.ToUInt32(remaining);
									break;
								}
								binaryWriter.Write(buffer, 0, count);
								dataLength += Convert.ToUInt32(count);
								remaining -= count;
							}
						}
						else
						{
							// channels holds zero-based indices of the channels to keep, and
							// extracted is sized for that share of the range.
							List<int> channels = new List<int>();
							foreach (ExtractChanModel chan in extractedChansOld)
							{
								channels.Add(chan.nChannelNum - 1);
							}
							byte[] extracted = new byte[remaining / waveStreamReader.Channels * channels.Count];
							while ((count = waveStreamReader.Read(buffer, 0, (int)remaining)) > 0)
							{
								if (remaining <= count)
								{
									int offset = 0;
									// A sample slot's channel is its slot index modulo the source
									// channel count; matching slots are packed into extracted. The
									// inner break writes a slot at most once even if a channel is
									// listed twice.
									for (int j = 0; j < buffer.Count(); j += bytesPerSample)
									{
										for (int k = 0; k < channels.Count; k++)
										{
											if (j / bytesPerSample % waveStreamReader.Channels == channels[k])
											{
												for (int l = 0; l < bytesPerSample; l++)
												{
													extracted[offset + l] = buffer[j + l];
												}
												offset += bytesPerSample;
												break;
											}
										}
									}
									binaryWriter.Write(extracted, 0, (int)remaining / waveStreamReader.Channels * channels.Count);
									dataLength += Convert.ToUInt32((int)remaining / waveStreamReader.Channels * channels.Count);
									break;
								}
								int written = 0;
								for (int m = 0; m < count; m += bytesPerSample)
								{
									for (int n = 0; n < channels.Count; n++)
									{
										if (m / bytesPerSample % waveStreamReader.Channels == channels[n])
										{
											for (int p = 0; p < bytesPerSample; p++)
											{
												extracted[written + p] = buffer[m + p];
											}
											written += bytesPerSample;
											break;
										}
									}
								}
								binaryWriter.Write(extracted, 0, written);
								dataLength += Convert.ToUInt32(written);
								remaining -= count;
							}
						}
						// An odd data length gets one zero pad byte after each range, keeping the
						// chunk word aligned as RIFF expects.
						if (dataLength % 2u != 0)
						{
							byte[] value = new byte[1] { 0 };
							binaryWriter.Write(value, 0, 1);
							dataLength++;
						}
					}
					continue;
				}
				// Other chunks are realigned before copying.
				chunk2.Align(aligment);
				chunk2.Save(binaryWriter);
				chunksLength += chunk2.len + 8;
			}
			// cbSize counts extra fmt bytes; when present, the 2-byte cbSize field itself is added
			// too.
			int cbSize = header.cbSize;
			if (cbSize > 0)
			{
				cbSize += 2;
			}
			// RIFF size is the 44-byte canonical header minus the 8-byte RIFF id and size, plus
			// data and all other chunks; the data length is patched at dataHeaderPosition.
			Utils.WaveDataHeaderLengthdWrite(binaryWriter, (uint)((long)(44 + dataLength - 8) + chunksLength + cbSize), dataLength, dataHeaderPosition);
			binaryWriter.Close();
			binaryWriter = null;
			waveStreamReader.Close();
			return true;
		}
		catch (Exception ex2)
		{
			Utils.ShowMessage(LogEventType.Error, "WriteFileFromIntervalsWave: Couldn't write sound file", Path.GetFileName(destFile), ex2.ToString());
			if (binaryWriter != null)
			{
				binaryWriter.Close();
			}
			return false;
		}
	}

	/// <summary>
	/// Writes destFile as a WAV from BASS-decoded PCM of sourceFile for the ranges named by
	/// intervals. Only a fresh bext chunk is added, so other source metadata is not carried over.
	/// </summary>
	private bool WriteFileFromIntervalsBass(string sourceFile, string destFile, List<double> intervals, int sampleRate)
	{
		BinaryWriter binaryWriter = null;
		int stream = 0;
		long length = 0L;
		Un4seen.Bass.BASS_CHANNELINFO channelInfo = new Un4seen.Bass.BASS_CHANNELINFO();
		if (!Un4seen.Bass.Bass.BASS_Init(0, GetTransferSampleRate(sampleRate), BASSInit.BASS_DEVICE_DEFAULT, IntPtr.Zero) && Un4seen.Bass.Bass.BASS_ErrorGetCode() != BASSError.BASS_ERROR_ALREADY)
		{
			Utils.ShowMessage(LogEventType.Error, "WriteFileFromIntervalsBass", $"Couldn't init BASS (error = {Un4seen.Bass.Bass.BASS_ErrorGetCode()})");
			return false;
		}
		try
		{
			stream = Un4seen.Bass.Bass.BASS_StreamCreateFile(sourceFile, 0L, 0L, BASSFlag.BASS_STREAM_DECODE | BASSFlag.BASS_STREAM_PRESCAN);
			if (stream == 0)
			{
				Utils.ShowMessage(LogEventType.Error, "WriteFileFromIntervalsBass", $"Couldn't open BASS stream {Path.GetFileName(sourceFile)} (error = {Un4seen.Bass.Bass.BASS_ErrorGetCode()})");
				return false;
			}
			if (!Un4seen.Bass.Bass.BASS_ChannelGetInfo(stream, channelInfo))
			{
				Utils.ShowMessage(LogEventType.Error, "WriteFileFromIntervalsBass", $"Couldn't get BASS channel info (error = {Un4seen.Bass.Bass.BASS_ErrorGetCode()})");
				return false;
			}
			length = Un4seen.Bass.Bass.BASS_ChannelGetLength(stream);
			binaryWriter = new BinaryWriter(File.Open(destFile, FileMode.Create));
			BextChunk bextChunk = new BextChunk();
			// Description defaults to the destination's base name and is replaced by the details
			// panel's "description" field when present; the panel collection is locked while read.
			bextChunk.Description = Path.GetFileNameWithoutExtension(destFile);
			ObservableCollection<DetailPanelModel> detailsItem = DetailsViewModel.Instance.DetailsItem;
			lock (detailsItem)
			{
				foreach (DetailPanelModel item in detailsItem)
				{
					string @field = item.field;
					string text = item.value.ToString();
					if (@field.CompareTo("description") == 0)
					{
						bextChunk.Description = text;
						break;
					}
				}
			}
			// First pass sums the range lengths so the header can carry the total data size up
			// front.
			long totalLength = 0L;
			for (int i = 0; i < intervals.Count; i += 2)
			{
				long intervalLength = 0L;
				long start = (long)(intervals[i] / WaveformTimeline.Instance.Width * (double)length);
				long end = (long)(intervals[i + 1] / WaveformTimeline.Instance.Width * (double)length);
				// Byte offsets are truncated to multiples of 8, 32 or 48 by sample format, then of
				// the channel count. Example: 16-bit stereo, start 1000 becomes 960 and stays 960.
				if (channelInfo.Is8bit)
				{
					start = start / 8 * 8;
					end = end / 8 * 8;
				}
				else if (channelInfo.Is32bit)
				{
					start = start / 32 * 32;
					end = end / 32 * 32;
				}
				else
				{
					start = start / 48 * 48;
					end = end / 48 * 48;
				}
				start = start / channelInfo.chans * channelInfo.chans;
				end = end / channelInfo.chans * channelInfo.chans;
				intervalLength = end - start;
				totalLength += intervalLength;
			}
			WAVHDR header = Utils.WaveHeaderFill(channelInfo, totalLength);
			int aligment = (int)((header.wBlockAlign % 2 == 1) ? (header.wBlockAlign + 1) : header.wBlockAlign);
			bextChunk.aligment = aligment;
			bextChunk.Align(0);
			Utils.WaveHeaderdWrite(binaryWriter, header);
			bextChunk.Save(binaryWriter);
			int chunksLength = bextChunk.len + 8;
			header.len += (uint)(bextChunk.len + 8);
			int dataHeaderPosition = Utils.DataHeaderdWrite(binaryWriter, header);
			uint dataLength = 0u;
			// Second pass repeats the same rounding as the first, so the written data matches the
			// length in the header; each range is read by seeking the decode stream.
			for (int j = 0; j < intervals.Count; j += 2)
			{
				long start = (long)(intervals[j] / WaveformTimeline.Instance.Width * (double)length);
				long end = (long)(intervals[j + 1] / WaveformTimeline.Instance.Width * (double)length);
				if (channelInfo.Is8bit)
				{
					start = start / 8 * 8;
					end = end / 8 * 8;
				}
				else if (channelInfo.Is32bit)
				{
					start = start / 32 * 32;
					end = end / 32 * 32;
				}
				else
				{
					start = start / 48 * 48;
					end = end / 48 * 48;
				}
				start = start / channelInfo.chans * channelInfo.chans;
				end = end / channelInfo.chans * channelInfo.chans;
				long remaining = end - start;
				Un4seen.Bass.Bass.BASS_ChannelSetPosition(stream, start);
				byte[] buffer = new byte[remaining];
				int read;
				// Reads until the range's bytes are written or the stream ends.
				while ((read = Un4seen.Bass.Bass.BASS_ChannelGetData(stream, buffer, (int)remaining)) > 0)
				{
					if (remaining < read)
					{
						binaryWriter.Write(buffer, 0, (int)remaining);
						dataLength += Convert.ToUInt32(remaining);
						break;
					}
					binaryWriter.Write(buffer, 0, read);
					dataLength += Convert.ToUInt32(read);
					remaining -= read;
				}
			}
			int cbSize = header.cbSize;
			if (cbSize > 0)
			{
				cbSize += 2;
			}
			// Same RIFF size formula as the raw WAV writers.
			Utils.WaveDataHeaderLengthdWrite(binaryWriter, (uint)((long)(44 + dataLength - 8) + chunksLength + cbSize), dataLength, dataHeaderPosition);
			binaryWriter.Close();
			// Clearing binaryWriter marks success; the finally block closes and deletes destFile
			// whenever it is still set, which covers the catch path.
			binaryWriter = null;
			return true;
		}
		catch (Exception ex)
		{
			Utils.ShowMessage(LogEventType.Error, "WriteFileFromIntervalsBass: Couldn't create file without region", Path.GetFileName(destFile), ex.Message);
			if (binaryWriter != null)
			{
				binaryWriter.Close();
			}
			return false;
		}
		finally
		{
			if (binaryWriter != null)
			{
				binaryWriter.Close();
				try
				{
					File.Delete(destFile);
				}
				catch (Exception ex3)
				{
					Utils.LogWrite(LogEventType.Error, $"Couldn't delete after error file without region {Path.GetFileName(destFile)}\r\n\t{ex3.Message}");
				}
			}
			// The decode stream is freed on every exit.
			if (stream != 0)
			{
				Un4seen.Bass.Bass.BASS_StreamFree(stream);
			}
		}
	}

	/// <summary>
	/// Writes destFile as a copy of sourceFile's WAV with one range removed. _from and _to are byte
	/// offsets in the BASS-decoded stream; they become seconds and then source byte offsets, and
	/// metadata chunks are carried over as in WriteFileFromIntervalsWave.
	/// </summary>
	private bool WriteFileWithoutRegionWave(string sourceFile, string destFile, double _from, double _to, int sampleRate)
	{
		Un4seen.Bass.BASS_CHANNELINFO channelInfo = new Un4seen.Bass.BASS_CHANNELINFO();
		if (!Un4seen.Bass.Bass.BASS_Init(0, GetTransferSampleRate(sampleRate), BASSInit.BASS_DEVICE_DEFAULT, IntPtr.Zero) && Un4seen.Bass.Bass.BASS_ErrorGetCode() != BASSError.BASS_ERROR_ALREADY)
		{
			Utils.ShowMessage(LogEventType.Error, "WriteFileWithoutRegionWave", $"Couldn't init BASS (error = {Un4seen.Bass.Bass.BASS_ErrorGetCode()})");
			return false;
		}
		BinaryWriter binaryWriter = null;
		int stream = 0;
		long length = 0L;
		double fromSeconds = 0.0;
		double toSeconds = 0.0;
		long fromByte = (long)_from;
		long toByte = (long)_to;
		try
		{
			stream = Un4seen.Bass.Bass.BASS_StreamCreateFile(sourceFile, 0L, 0L, BASSFlag.BASS_STREAM_DECODE | BASSFlag.BASS_STREAM_PRESCAN);
			if (stream == 0)
			{
				Utils.ShowMessage(LogEventType.Error, "WriteFileWithoutRegionWave", $"Couldn't open BASS stream {Path.GetFileName(sourceFile)} (error = {Un4seen.Bass.Bass.BASS_ErrorGetCode()})");
				return false;
			}
			if (!Un4seen.Bass.Bass.BASS_ChannelGetInfo(stream, channelInfo))
			{
				Utils.ShowMessage(LogEventType.Error, "WriteFileWithoutRegionWave", $"Couldn't get BASS channel info (error = {Un4seen.Bass.Bass.BASS_ErrorGetCode()})");
				return false;
			}
			length = Un4seen.Bass.Bass.BASS_ChannelGetLength(stream);
			// Going through seconds lets decoded offsets map onto the source's own sample format.
			fromSeconds = Un4seen.Bass.Bass.BASS_ChannelBytes2Seconds(stream, fromByte);
			toSeconds = Un4seen.Bass.Bass.BASS_ChannelBytes2Seconds(stream, toByte);
		}
		catch (Exception ex)
		{
			Utils.ShowMessage(LogEventType.Error, "WriteFileWithoutRegionWave: Couldn't read region size", Path.GetFileName(sourceFile), ex.Message);
			return false;
		}
		finally
		{
			if (stream != 0)
			{
				Un4seen.Bass.Bass.BASS_StreamFree(stream);
			}
		}
		int chunksLength = 0;
		int dataHeaderPosition = 0;
		try
		{
			binaryWriter = new BinaryWriter(File.Open(destFile, FileMode.Create));
			using WaveStreamReader waveStreamReader = new WaveStreamReader(sourceFile);
			BextChunk bextChunk = null;
			CueChunk cueChunk = null;
			LISTChunk listChunk = null;
			SMPLChunk smplChunk = null;
			// Same conversion as in the intervals writer: frames / 8 × bits × channels, rounded up
			// to a whole block and clamped to the data length.
			long startPosition = (long)(fromSeconds * (double)waveStreamReader.SamplingFrequency) / 8 * waveStreamReader.BitsPerSample * waveStreamReader.Channels;
			length = waveStreamReader.Length;
			int remainder = (int)(startPosition % waveStreamReader.BlockAlign);
			if (remainder != 0)
			{
				startPosition += waveStreamReader.BlockAlign - remainder;
			}
			startPosition = ((startPosition > length) ? length : startPosition);
			long endPosition = (long)(toSeconds * (double)waveStreamReader.SamplingFrequency) / 8 * waveStreamReader.BitsPerSample * waveStreamReader.Channels;
			remainder = (int)(endPosition % waveStreamReader.BlockAlign);
			if (remainder != 0)
			{
				endPosition += waveStreamReader.BlockAlign - remainder;
			}
			endPosition = ((endPosition > length) ? length : endPosition);
			uint dataLength = 0u;
			foreach (Chunk chunk in waveStreamReader.chunkList)
			{
				if (chunk.signature.ToLower().CompareTo("bext") == 0)
				{
					bextChunk = new BextChunk(chunk);
				}
				else if (chunk.signature.ToLower().CompareTo("cue ") == 0)
				{
					cueChunk = new CueChunk(chunk);
				}
				else if (chunk.signature.ToLower().CompareTo("list") == 0)
				{
					listChunk = new LISTChunk(chunk);
				}
				else if (chunk.signature.ToLower().CompareTo("smpl") == 0)
				{
					smplChunk = new SMPLChunk(chunk);
				}
			}
			if (bextChunk == null)
			{
				bextChunk = new BextChunk();
			}
			else
			{
				bextChunk.CodingHistory = bextChunk.CodingHistory.Trim();
				if (bextChunk.CodingHistory.Length > 0)
				{
					if (!bextChunk.CodingHistory.ToLower().Contains("elvezo edited"))
					{
						bextChunk.CodingHistory += "\r\nelvezo Edited";
					}
				}
				else
				{
					bextChunk.CodingHistory = "elvezo Edited";
				}
			}
			WAVHDR header = Utils.WaveHeaderFill(waveStreamReader);
			int aligment = (int)((header.wBlockAlign % 2 == 1) ? (header.wBlockAlign + 1) : header.wBlockAlign);
			bextChunk.aligment = aligment;
			bextChunk.Align(0);
			if (cueChunk != null)
			{
				cueChunk.aligment = aligment;
				cueChunk.Align(0);
			}
			if (listChunk != null)
			{
				listChunk.alignment = aligment;
				listChunk.Align(0);
			}
			if (smplChunk != null)
			{
				smplChunk.aligment = aligment;
				smplChunk.Align(0);
			}
			Utils.WaveHeaderdWrite(binaryWriter, header);
			bextChunk.Save(binaryWriter);
			chunksLength += bextChunk.len + 8;
			if (cueChunk != null)
			{
				cueChunk.Save(binaryWriter);
				chunksLength += cueChunk.len + 8;
			}
			if (listChunk != null)
			{
				listChunk.Save(binaryWriter);
				chunksLength += listChunk.len + 8;
			}
			if (smplChunk != null)
			{
				smplChunk.Save(binaryWriter);
				chunksLength += smplChunk.len + 8;
			}
			foreach (Chunk chunk2 in waveStreamReader.chunkList)
			{
				if (chunk2.signature.ToLower().CompareTo("bext") == 0 || chunk2.signature.ToLower().CompareTo("axml") == 0 || chunk2.signature.ToLower().CompareTo("fmt ") == 0 || chunk2.signature.ToLower().CompareTo("cue ") == 0 || chunk2.signature.ToLower().CompareTo("list") == 0 || chunk2.signature.ToLower().CompareTo("smpl") == 0)
				{
					continue;
				}
				if (chunk2.signature.ToLower().CompareTo("data") == 0)
				{
					dataHeaderPosition = Utils.DataHeaderdWrite(binaryWriter, header);
					int count;
					// Data is copied in 20000-byte reads: first the bytes before startPosition,
					// then everything from endPosition to the end of the data.
					byte[] buffer = new byte[20000];
					if (startPosition > 0)
					{
						// Copies startPosition bytes from the reader's current position.
						long remaining = startPosition;
						while ((count = waveStreamReader.Read(buffer, 0, 20000)) > 0)
						{
							if (remaining < count)
							{
								binaryWriter.Write(buffer, 0, (int)remaining);
								dataLength += Convert.ToUInt32(remaining);
								break;
							}
							binaryWriter.Write(buffer, 0, count);
							dataLength += Convert.ToUInt32(count);
							remaining -= count;
						}
					}
					// Skipped when the removed range reaches the end of the data.
					if (length > endPosition)
					{
						waveStreamReader.Seek(endPosition, SeekOrigin.Begin);
						while ((count = waveStreamReader.Read(buffer, 0, 20000)) > 0)
						{
							binaryWriter.Write(buffer, 0, count);
							dataLength += Convert.ToUInt32(count);
						}
					}
				}
				else
				{
					chunk2.Align(aligment);
					chunk2.Save(binaryWriter);
					chunksLength += chunk2.len + 8;
				}
			}
			int cbSize = header.cbSize;
			if (cbSize > 0)
			{
				cbSize += 2;
			}
			// Same RIFF size formula as the other writers.
			Utils.WaveDataHeaderLengthdWrite(binaryWriter, (uint)((long)(44 + dataLength - 8) + chunksLength + cbSize), dataLength, dataHeaderPosition);
			binaryWriter.Close();
			binaryWriter = null;
			waveStreamReader.Close();
		}
		catch (Exception ex2)
		{
			Utils.ShowMessage(LogEventType.Error, "WriteFileWithoutRegionWave: Couldn't write sound file", Path.GetFileName(destFile), ex2.ToString());
			if (binaryWriter != null)
			{
				binaryWriter.Close();
			}
			return false;
		}
		// True only when the write block finished without an exception.
		return true;
	}
}
