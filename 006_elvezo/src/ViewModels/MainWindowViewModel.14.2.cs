/*
 * Writes edited WAV files and drives destructive trim and reverse on the sound that is currently
 * loaded, as part of the main window view model. The two writers open the source through BASS as a
 * decoding stream to learn its format and length, write a RIFF header and metadata chunks, copy
 * the chosen audio bytes, and then patch the RIFF and data sizes once the real byte count is
 * known. TrimDestructively turns the selection or zoom window into intervals and pushes matching
 * entries onto WaveformViewModel's undo lists. It then has a new file built and reloads the player
 * and waveform on that file, popping the entries again if no file was produced. ReverseFile
 * renders the whole file backwards into a temp WAV with BASS_FX and BASSenc, or hands a region to
 * ReverseRegion, and WriteiXMLTail updates one iXML field of a file.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using elvezo.Chunks;
using elvezo.Chunks.Writers;
using elvezo.Database;
using elvezo.Edit;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.Models.Messaging;
using elvezo.Models.Tools;
using elvezo.ServiceModels;
using elvezo.Services;
using elvezo.Theme.Helpers;
using elvezo.Tools;
using elvezo.ViewModels.Tools;
using Dock.Model.Controls;
using FluentAvalonia.UI.Controls;
using ReactiveUI;
using SharpHook;
using SharpHook.Data;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows;
using Un4seen.Bass;
using Un4seen.Bass.AddOn.Enc;
using Un4seen.Bass.AddOn.Fx;
using WaveShellInterop;
using elvezo.WPFSoundVisualizationLib;

using Window = Avalonia.Controls.Window;
using Path = System.IO.Path;
using Clipboard = Avalonia.Application;


using elvezo.Database.Methods;

namespace elvezo.ViewModels
{
    public partial class MainWindowViewModel : ReactiveObject
    {
        
        /// <summary>
        /// Builds destFile from the parts of sourceFile listed in intervals, which holds start/end
        /// pairs in waveform timeline units (0 to WaveformTimeline.Instance.Width), so it must have
        /// an even count. Returns true only when the whole file was written; on an exception the
        /// half-written file is deleted.
        /// </summary>
        private bool WriteFileFromIntervalsBass(string sourceFile, string destFile, List<double> intervals, int sampleRate)
        {
            BinaryWriter bWriter = null;
            DateTime start = DateTime.Now;
            // Zero means no stream was opened, which the finally block uses to decide whether
            // BASS_StreamFree is needed.
            int handle = 0;
            long dataLength = 0;
            BASS_CHANNELINFO info = new BASS_CHANNELINFO();

            int deviceID = 0;
            // The error code is only checked when BASS_Init returns true; when it returns false,
            // for example because the device is already initialised, the method carries on and
            // uses the existing BASS state.
            if (Un4seen.Bass.Bass.BASS_Init(deviceID, GetTransferSampleRate(sampleRate), 0, IntPtr.Zero))
            {
                Un4seen.Bass.BASSError bassError = Un4seen.Bass.Bass.BASS_ErrorGetCode();
                if (bassError != Un4seen.Bass.BASSError.BASS_OK)
                {
                    Utils.ShowMessage(LogEventType.Error, "WriteFileFromIntervalsBass", string.Format("Couldn't init BASS (error = {0})", Un4seen.Bass.Bass.BASS_ErrorGetCode()));
                    return false;
                }
            }
            try
            {
                // A decoding stream is only read, never played. Prescan makes BASS scan the whole
                // file, so the byte length taken below is exact.
                handle = Un4seen.Bass.Bass.BASS_StreamCreateFile(sourceFile, 0, 0, BASSFlag.BASS_STREAM_PRESCAN | BASSFlag.BASS_STREAM_DECODE);

                if (handle == 0)
                {
                    Utils.ShowMessage(LogEventType.Error, "WriteFileFromIntervalsBass", string.Format("Couldn't open BASS stream {0} (error = {1})", Path.GetFileName(sourceFile), Un4seen.Bass.Bass.BASS_ErrorGetCode()));
                    return false;
                }

                if (!Un4seen.Bass.Bass.BASS_ChannelGetInfo(handle, info))
                {
                    Utils.ShowMessage(LogEventType.Error, "WriteFileFromIntervalsBass", string.Format("Couldn't get BASS channel info (error = {0})", Un4seen.Bass.Bass.BASS_ErrorGetCode()));
                    return false;
                }
                // Length in bytes of the decoded sample data; every interval is scaled against
                // this value.
                dataLength = Un4seen.Bass.Bass.BASS_ChannelGetLength(handle);


                // FileMode.Create truncates any existing destFile. From here on a non-null bWriter
                // in the finally block means the write did not finish.
                bWriter = new BinaryWriter(File.Open(destFile, FileMode.Create));

                // The file name without extension is the fallback description when the details
                // panel has no "description" field.
                BextChunk newBext = new BextChunk();
                newBext.Description = System.IO.Path.GetFileNameWithoutExtension(destFile) ?? string.Empty;
                // Use the description from the details panel if present
                var collection = DetailsViewModel.Instance.DetailsItem;
                // The details collection is locked while it is scanned. Only the first entry whose
                // field equals "description" exactly, case included, is used.
                lock (collection)
                {
                    foreach (var model in collection)
                    {
                        string orgName = model.field;
                        string value = model.value.ToString()??string.Empty;
                        if (orgName.CompareTo("description") == 0)
                        {
                            newBext.Description = value;
                            break;
                        }
                    }
                }

                // Calc data chunk size
                long allLength = 0;
                // The first pass only adds up the byte size of every interval, so the header can
                // be written with a data size before any audio is copied.
                for (int i = 0; i < intervals.Count; i += 2)
                {
                    long increment = 0;


                    // Timeline units become byte offsets in proportion: with Width 1000 and
                    // dataLength 100000, a position of 333 gives 33300 bytes.
                    long from_bytes = (long)(intervals[i] / WaveformTimeline.Instance.Width * dataLength);
                    long to_bytes = (long)(intervals[i + 1] / WaveformTimeline.Instance.Width * dataLength);
                    // Offsets are rounded down to a multiple of 8, 32 or 48 bytes depending on the
                    // sample format. 33300 in the 48 branch becomes 693 * 48 = 33264.
                    if (info.Is8bit)
                    {
                        from_bytes = (from_bytes / 8) * 8;
                        to_bytes = (to_bytes / 8) * 8;
                    }
                    else if (info.Is32bit)
                    {
                        from_bytes = (from_bytes / 32) * 32;
                        to_bytes = (to_bytes / 32) * 32;
                    }
                    else
                    {
                        from_bytes = (from_bytes / 48) * 48;
                        to_bytes = (to_bytes / 48) * 48;
                    }

                    // A second round-down to a multiple of the channel count; 33264 with 2
                    // channels stays 33264.
                    from_bytes = (from_bytes / info.chans) * info.chans;
                    to_bytes = (to_bytes / info.chans) * info.chans;
                    increment = to_bytes - from_bytes;
                    allLength += increment;
                }

                // Wave Header
                WAVHDR header = Utils.WaveHeaderFill(info, allLength);
                // Block align is rounded up to an even number, so 3 becomes 4, and that value is
                // given to the bext chunk as its alignment.
                uint aligment = (header.wBlockAlign % 2 == 0 ? header.wBlockAlign : header.wBlockAlign + 1u);
                newBext.aligment = (int)aligment;
                newBext.Align(0);

                // The output order is RIFF/fmt header, then the bext chunk, then the data chunk
                // header, which matches the offsets added up below.
                Utils.WaveHeaderdWrite(bWriter, header);
                newBext.Save(bWriter);

                // Each chunk takes 8 more bytes than its payload, for its four-character id and
                // its size field. This extra is added into the RIFF size at the end.
                int shiftHeader = newBext.len + 8;
                header.len += (uint)(newBext.len + 8);

                // The returned position is where the data chunk starts. WaveDataHeaderLengthdWrite
                // uses it later to patch the data size.
                int dataStartPosition = Utils.DataHeaderdWrite(bWriter, header);

                UInt32 copiedDataSize = 0;

                // The second pass repeats the same scaling and rounding as the first, so each
                // interval covers the same bytes that were counted for the header.
                for (int i = 0; i < intervals.Count; i += 2)
                {
                    int bytesRead;
                    long increment = 0;


                    long from_bytes = (long)(intervals[i] / WaveformTimeline.Instance.Width * dataLength);
                    long to_bytes = (long)(intervals[i + 1] / WaveformTimeline.Instance.Width * dataLength);
                    if (info.Is8bit)
                    {
                        from_bytes = (from_bytes / 8) * 8;
                        to_bytes = (to_bytes / 8) * 8;
                    }
                    else if (info.Is32bit)
                    {
                        from_bytes = (from_bytes / 32) * 32;
                        to_bytes = (to_bytes / 32) * 32;
                    }
                    else
                    {
                        from_bytes = (from_bytes / 48) * 48;
                        to_bytes = (to_bytes / 48) * 48;
                    }

                    from_bytes = (from_bytes / info.chans) * info.chans;
                    to_bytes = (to_bytes / info.chans) * info.chans;

                    increment = to_bytes - from_bytes;
                    // Seeks the decoding stream to the interval start in bytes before its samples
                    // are pulled.
                    Un4seen.Bass.Bass.BASS_ChannelSetPosition(handle, from_bytes, BASSMode.BASS_POS_BYTES);

                    // The buffer holds one whole interval; an interval that rounds to zero bytes
                    // gives an empty buffer.
                    byte[] buffer = new byte[increment];

                    // Each call asks for the bytes still missing from the interval. The loop ends
                    // when BASS returns zero or less, at the end of the stream or on an error.
                    while ((bytesRead = Un4seen.Bass.Bass.BASS_ChannelGetData(handle, buffer, (int)increment)) > 0)
                    {
                        // If BASS returns more bytes than are still needed, only the missing bytes
                        // are written and the interval is finished.
                        if (increment < bytesRead)
                        {
                            bWriter.Write(buffer, 0, (int)increment);
                            copiedDataSize += Convert.ToUInt32(increment);
                            break;
                        }
                        else
                        {
                            bWriter.Write(buffer, 0, bytesRead);
                            copiedDataSize += Convert.ToUInt32(bytesRead);
                            increment -= bytesRead;
                        }
                    }
                }
                // When the format has an extension, two bytes are added for the cbSize field
                // itself.
                int cbSize = (int)header.cbSize;
                if (cbSize > 0) cbSize += 2;

                // The RIFF size is the bytes copied plus the 44-byte canonical header minus the
                // 8-byte RIFF id and size field, plus the bext chunk and any format extension. The
                // data size is the bytes actually copied.
                Utils.WaveDataHeaderLengthdWrite(bWriter, (uint)(copiedDataSize + 44u - 8u + shiftHeader + cbSize), copiedDataSize, dataStartPosition);
                bWriter.Close();
                // Clearing the writer tells the finally block that the file is complete and must
                // not be deleted.
                bWriter = null;
                return true;
            }
            catch (Exception err)
            {
                // On a failure the writer is closed but left non-null, so the finally block
                // deletes the incomplete destFile.
                Utils.ShowMessage(LogEventType.Error, "WriteFileFromIntervalsBass: Couldn't create file without region", System.IO.Path.GetFileName(destFile), err.Message);
                if (bWriter != null) bWriter.Close();
                return false;
            }
            finally
            {
                // Runs after success and failure alike. A writer that is still set means the write
                // was cut short, so the output file is removed, and a failed delete is only
                // logged.
                if (bWriter != null)
                {
                    bWriter.Close();
                    try
                    {
                        File.Delete(destFile);
                    }
                    catch (Exception err2)
                    {
                        elvezo.Helper.Utils.LogWrite(LogEventType.Error, string.Format("Couldn't delete after error file without region {0}\r\n\t{1}", Path.GetFileName(destFile), err2.Message));
                    }
                }
                // The decoding stream is freed on every exit from the try block once it has been
                // opened.
                if (handle != 0) Un4seen.Bass.Bass.BASS_StreamFree(handle);
            }
        }
        /// <summary>
        /// Writes destFile as a copy of the WAV sourceFile with the audio between the byte
        /// positions _from and _to removed. The bext, cue, LIST and smpl chunks are kept and any
        /// axml chunk is dropped.
        /// </summary>
        private bool WriteFileWithoutRegionWave(string sourceFile, string destFile, double _from,double _to, int sampleRate)
        {

            BinaryWriter bWriter = null;
            DateTime start = DateTime.Now;
            int handle = 0;
            long dataLength = 0;
            double dataStart = 0;
            double dataEnd = 0;

            // _from and _to are byte positions in BASS's decoded stream. They are turned into
            // seconds here and into byte offsets in the WAV data further down.
            long from_bytes = (long)_from;
            long to_bytes = (long)_to;

            BASS_CHANNELINFO info = new BASS_CHANNELINFO();

            int deviceID = 0;
            // As in the interval writer, the error code is only checked when BASS_Init returns
            // true.
            if (Un4seen.Bass.Bass.BASS_Init(deviceID, GetTransferSampleRate(sampleRate), 0, IntPtr.Zero))
            {
                Un4seen.Bass.BASSError bassError = Un4seen.Bass.Bass.BASS_ErrorGetCode();
                if (bassError != Un4seen.Bass.BASSError.BASS_OK)
                {
                    Utils.ShowMessage(LogEventType.Error, "WriteFileWithoutRegionWave", string.Format("Couldn't init BASS (error = {0})", Un4seen.Bass.Bass.BASS_ErrorGetCode()));
                    return false;
                }
            }
            try
            {
                // This stream is only used to turn the byte positions into seconds and is freed
                // before the output file is opened.
                handle = Un4seen.Bass.Bass.BASS_StreamCreateFile(sourceFile, 0, 0, BASSFlag.BASS_STREAM_PRESCAN | BASSFlag.BASS_STREAM_DECODE);

                if (handle == 0)
                {
                    Utils.ShowMessage(LogEventType.Error, "WriteFileWithoutRegionWave", string.Format("Couldn't open BASS stream {0} (error = {1})", Path.GetFileName(sourceFile), Un4seen.Bass.Bass.BASS_ErrorGetCode()));
                    return false;
                }

                if (!Un4seen.Bass.Bass.BASS_ChannelGetInfo(handle, info))
                {
                    Utils.ShowMessage(LogEventType.Error, "WriteFileWithoutRegionWave", string.Format("Couldn't get BASS channel info (error = {0})", Un4seen.Bass.Bass.BASS_ErrorGetCode()));
                    return false;
                }
                // dataLength from BASS is replaced below by the length reported by the WAV reader.
                dataLength = Un4seen.Bass.Bass.BASS_ChannelGetLength(handle);
                // Seconds are taken from the decoded stream so that the cut can be mapped onto the
                // file's own data layout whatever format BASS decodes to.
                dataStart = Un4seen.Bass.Bass.BASS_ChannelBytes2Seconds(handle, from_bytes);
                dataEnd = Un4seen.Bass.Bass.BASS_ChannelBytes2Seconds(handle, to_bytes);
            }
            catch (Exception err)
            {
                Utils.ShowMessage(LogEventType.Error, "WriteFileWithoutRegionWave: Couldn't read region size", Path.GetFileName(sourceFile), err.Message);
                return false;
            }
            finally
            {
                // The finally block frees the handle whether the seconds were read or an exception
                // ended the block.
                if (handle != 0)
                {
                    Un4seen.Bass.Bass.BASS_StreamFree(handle);
                }
            }

            int shiftHeader = 0;
            int dataStartPosition = 0;

            try
            {
                // From here on the source is read directly through WaveStreamReader rather than
                // through BASS.
                bWriter = new BinaryWriter(File.Open(destFile, FileMode.Create));
                using (WaveStreamReader wfile = new WaveStreamReader(sourceFile))
                {
                    BextChunk? bextChunk = null;
                    CueChunk? cueChunk = null;
                    LISTChunk? listChunk = null;
                    SMPLChunk? smplChunk = null;

                    // Seconds become sample frames and then bytes. At 1.5 s, 44100 Hz, 16 bits and
                    // 2 channels: 66150 frames, / 8 = 8268, * 16 * 2 = 264576 bytes.
                    long data_start_pos = (long)(dataStart * (double)wfile.SamplingFrequency)  / 8 * wfile.BitsPerSample * wfile.Channels;

                    dataLength = wfile.Length;
                    // An offset that falls inside a block is rounded up to the next block
                    // boundary. With BlockAlign 4, an offset of 1002 has remainder 2 and becomes
                    // 1004.
                    int reminder = (int)(data_start_pos % wfile.BlockAlign);
                    if (reminder != 0)
                    {
                       data_start_pos += (wfile.BlockAlign - reminder);
                    }
                    // The start is clamped to the data length, so a cut past the end copies the
                    // whole data.
                    data_start_pos = (data_start_pos > dataLength ? dataLength : data_start_pos);

                    long data_end_pos = (long)(dataEnd * (double)wfile.SamplingFrequency) /8 * wfile.BitsPerSample * wfile.Channels;
                    reminder = (int)(data_end_pos % wfile.BlockAlign);
                    if (reminder != 0)
                    {
                        data_end_pos += (wfile.BlockAlign - reminder);
                    }
                    data_end_pos = (data_end_pos > dataLength ? dataLength : data_end_pos);

                    // Only the last chunk of each of these four types is kept if the source has
                    // more than one.
                    foreach (elvezo.Chunks.Chunk chunk in wfile.chunkList)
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
                            listChunk = new LISTChunk (chunk);
                        }
                        else if (chunk.signature.ToLower().CompareTo("smpl") == 0)
                        {
                            smplChunk = new SMPLChunk(chunk);
                        }
                    }
                    // if there's no bext chink originaly then create it
                    if (bextChunk == null)
                    {
                        // A source without bext gets an empty one, so the output always has a bext
                        // chunk.
                        bextChunk = new BextChunk();
                    }
                    else
                    {
                        // "elvezo Edited" is added to the coding history only once. The check
                        // ignores case, so repeated edits do not stack the line.
                        bextChunk.CodingHistory = bextChunk.CodingHistory.Trim();
                        if (bextChunk.CodingHistory.Length > 0)
                        {
                            if (bextChunk.CodingHistory.ToLower().Contains("elvezo edited") == false)
                            {
                                bextChunk.CodingHistory += "\r\nelvezo Edited";
                            }
                        }
                        else
                        {
                            bextChunk.CodingHistory = "elvezo Edited";
                        }
                    }
                    // The header is built from the source reader, so the output keeps the source's
                    // sample format.
                    WAVHDR header = Utils.WaveHeaderFill(wfile);
                    // Block align rounded up to even, as in the interval writer, and used as the
                    // alignment for every metadata chunk written here.
                    int aligment = (int)(header.wBlockAlign % 2 == 0 ? header.wBlockAlign : header.wBlockAlign + 1);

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
                    // The output order is header, bext, then cue, LIST and smpl when present. Each
                    // one adds its size plus 8 to shiftHeader for the final RIFF size.
                    Utils.WaveHeaderdWrite(bWriter, header);
                    bextChunk.Save(bWriter);
                    shiftHeader += bextChunk.len + 8;
                    if (cueChunk != null)
                    {
                        cueChunk.Save(bWriter);
                        shiftHeader += cueChunk.len + 8;
                    }
                    if (listChunk != null)
                    {
                        listChunk.Save(bWriter);
                        shiftHeader += listChunk.len + 8;
                    }
                    if (smplChunk != null)
                    {
                        smplChunk.Save(bWriter);
                        shiftHeader += smplChunk.len + 8;
                    }
                    // write data chunk
                    UInt32 copiedDataSize = 0;
                    // The second pass copies the remaining chunks in source order. The types
                    // already written, fmt and axml are skipped, so the data chunk is rebuilt in
                    // its original place.
                    foreach (elvezo.Chunks.Chunk chunk in wfile.chunkList)
                    {
                        if (chunk.signature.ToLower().CompareTo("bext") != 0 &&
                            chunk.signature.ToLower().CompareTo("axml") != 0 &&
                            chunk.signature.ToLower().CompareTo("fmt ") != 0 &&
                            chunk.signature.ToLower().CompareTo("cue ") != 0 &&
                            chunk.signature.ToLower().CompareTo("list") != 0 &&
                            chunk.signature.ToLower().CompareTo("smpl") != 0) // excluding axml chunk
                        {
                            
                            // The data chunk header is written first and its position kept, so the
                            // real data size can be patched in once copying ends.
                            if (chunk.signature.ToLower().CompareTo("data") == 0)
                            {
                                dataStartPosition = Utils.DataHeaderdWrite(bWriter, header);
                                int bytesRead;
                                byte[] data = new byte[20000];

                                // Copies the part before the cut, starting from wherever the
                                // reader is positioned, in 20000-byte reads.
                                if (data_start_pos > 0)
                                {
                                    long reserved_data_start_pos = data_start_pos;
                                    while ((bytesRead = (int)wfile.Read(data, 0, 20000)) > 0)
                                    {
                                        // With data_start_pos 50000, two full reads leave 10000
                                        // and the third read writes only those 10000 bytes. If the
                                        // count reaches exactly 0, the next read writes nothing
                                        // and breaks.
                                        if (reserved_data_start_pos < bytesRead)
                                        {
                                            bWriter.Write(data, 0, (int)reserved_data_start_pos);
                                            copiedDataSize += Convert.ToUInt32(reserved_data_start_pos);
                                            break;
                                        }
                                        else
                                        {
                                            bWriter.Write(data, 0, bytesRead);
                                            copiedDataSize += Convert.ToUInt32(bytesRead);
                                            reserved_data_start_pos -= bytesRead;
                                        }
                                    }
                                }

                                // The tail after the cut is copied to the end only when the cut
                                // ends before the data does. A cut that reaches the end leaves
                                // only the prefix.
                                if (dataLength > data_end_pos)
                                {
                                    wfile.Seek(data_end_pos, SeekOrigin.Begin);
                                    while ((bytesRead = (int)wfile.Read(data, 0, 20000)) > 0)
                                    {
                                        bWriter.Write(data, 0, bytesRead);
                                        copiedDataSize += Convert.ToUInt32(bytesRead);
                                    }
                                }
                            }
                            else
                            {
                                // Any other chunk is aligned and copied unchanged, and its size
                                // plus 8 is counted into shiftHeader.
                                chunk.Align(aligment);
                                chunk.Save(bWriter);
                                shiftHeader += chunk.len + 8;
                            }
                        }
                    }
                    // The cbSize field's own two bytes are counted when the format has an
                    // extension, as in the interval writer.
                    int cbSize = (int)header.cbSize;
                    if (cbSize > 0) cbSize += 2;
                    // Patches the RIFF size, which is the copied data plus the 36 header bytes
                    // after the RIFF size field plus every chunk added, and the data chunk size.
                    Utils.WaveDataHeaderLengthdWrite(bWriter, (uint)(copiedDataSize + 44u - 8u + shiftHeader + cbSize), copiedDataSize, dataStartPosition);
                    bWriter.Close();
                    // The writer is cleared after closing so the catch block does not close it a
                    // second time.
                    bWriter = null;
                    wfile.Close();
                }

            }
            catch (Exception err)
            {
                // On failure the partly written destFile is closed and left on disk, and the
                // method returns false.
                Utils.ShowMessage(LogEventType.Error, "WriteFileWithoutRegionWave: Couldn't write sound file", Path.GetFileName(destFile), err.ToString());
                if (bWriter != null) bWriter.Close();
                return false;
            }
            // Returns true only when both try blocks completed.
            return true;
        }
        //iXML Tail
        public bool WriteiXMLTail(string CompletePath, long id, string field,string value)
        {
            // Maps the field name to an iXML parameter type; zero means the field has no iXML
            // counterpart and nothing is written.
            ulong parameterType = iXMLTailWriter.GetiXMLParameterType(field);
   
            if (parameterType != 0)
            {
                
                // The writer is disposed when the block ends, including on the early return of
                // Write's result.
                using (iXMLTailWriter iXMLwriter = new iXMLTailWriter(isLocalCloud))
                {
               
                    // If the file can't be opened the method falls through and returns false.
                    if (iXMLwriter.Open(CompletePath))
                    {
                        // The writer is first filled with the stored values for id, so writing one
                        // field keeps the other iXML values.
                        iXMLwriter.FillFromResults(id) ;
                        iXMLwriter.SetiXMLParameter((iXMLParameterType)parameterType, value);

                        // Also given the same value, so a field that maps to the album or company
                        // entry is set there as well.
                        iXMLwriter.SetiXMLSTMediaAlbumOrCompany((iXMLParameterType)parameterType, value);
                        return iXMLwriter.Write();

                    }
                }
            }
            // Reached when the field is not an iXML field or the file could not be opened.
            return false;
        }
        /// <summary>
        /// Removes the selection or the zoomed range from the current file by building a new file,
        /// pushing one undo entry on each of WaveformViewModel's history lists, and reloading
        /// playback and the waveform on the new file. Returns silently when any guard fails.
        /// </summary>
        public void TrimDestructively()
        {
            

            SoundViewModel? fileInfo = GetFileInfo();

            // Passed as true to every helper below, so every region step uses the same setting.
            bool bIgnoreCombineRegions = true;

            // Nothing to trim unless a selection is shown or the view is zoomed.
            if (WaveformViewModel.Instance.selectionRangeVisible == false &&
                WaveformViewModel.Instance._zoomed == false) return;

            // DestructiveDenied may pause playback and set a status message before it refuses.
            if (DestructiveDenied()) return;

            if (fileInfo == null) return;

            string filePath = fileInfo.sFullPath;
            // For merged channels the extracted temp file is trimmed instead of the original, and
            // the trim stops if that file is gone.
            if (WaveformViewModel.Instance.IsMerged && strTempExtractedFile != "")
            {
                filePath = Path.Combine(appDataTemp, strTempExtractedFile);
                if (File.Exists(filePath) == false) { return; }
            }
 
            // Each destructive edit adds one revision, so twenty earlier edits block any further
            // one.
            if (WaveformViewModel.Instance.revisionList.Count >= 20)
            {
                Utils.ShowMessage(LogEventType.Information, "20+ times Destructive Editing NOT Allowed", "Can't Trim Destructively or Delete Selected Region more than 20 times.");
                return;
            }

            try
            {
                // The file from the previous trim is deleted before a new one is made under that
                // field.
                if (File.Exists(sFileWithoutRegionName))
                {
                    File.Delete(sFileWithoutRegionName);
                }

                if (this.soundPlayer._IsSplitFiles == false)
                {
                    double mark_in = -1;
                    double mark_out = -1;
                    // Without compressed waveform points the zoom positions cannot be mapped onto
                    // the timeline.
                    if (MyWaveForm.Instance.CompressedPointCount <= 0)
                    {
                        return;
                    }
                    // The first scale is saved only before the first revision, so it refers to the
                    // unedited file.
                    if (WaveformViewModel.Instance.revisionList.Count == 0 && MyWaveForm.Instance.Scales != null)
                    {
                        oldScale = MyWaveForm.Instance.Scales[0];
                    }
                    if (WaveformViewModel.Instance._zoomed)
                    {
                        // Zoom bounds are indexes into the compressed points and are scaled to
                        // timeline units. With 1000 points and Width 800, a zoom start of 250
                        // gives mark_in 200.
                        mark_in = (WaveformViewModel.Instance._zoomStart / (double)MyWaveForm.Instance.CompressedPointCount) * WaveformTimeline.Instance.Width;
                        mark_out = (WaveformViewModel.Instance._zoomEnd / (double) MyWaveForm.Instance.CompressedPointCount) * WaveformTimeline.Instance.Width;
                    }
                    else
                    {
                        // Without zoom, the yellow in and out markers' left margins already are
                        // timeline positions.
                        mark_in = WaveformViewModel.Instance.mrkInYellowMargin.Left;
                        mark_out = WaveformViewModel.Instance.mrkOutYellowMargin.Left;
                    }

                    // The new interval list replaces delRgnList below and is also pushed as the
                    // newest revision.
                    List<double> intervals = GetGlobalIntervals(mark_in, mark_out,
                        WaveformViewModel.Instance.delRgnList, bIgnoreCombineRegions);

                    // Frame count per channel; after an earlier edit the last recorded frame
                    // length is used, because the file on screen is already trimmed.
                    long dataLength = MyWaveForm.Instance.TotalSampleCount / MyWaveForm.Instance.ChannelNumber;
                    if (WaveformViewModel.Instance.frameLengthList.Count > 0)
                        dataLength = WaveformViewModel.Instance.frameLengthList.Last();

                    // A copy of the old region list is kept so it can be restored if no new file
                    // is created.
                    List<double> previousDelRgnList = WaveformViewModel.Instance.delRgnList.ToList();
                    WaveformViewModel.Instance.delRgnList.Clear();

                    foreach (var pos in intervals)
                    {
                        WaveformViewModel.Instance.delRgnList.Add(pos);
                    }
                    // From here the revision, marker history, sync point and frame length lists
                    // each get one entry, and the failure branch below removes the same entries.
                    WaveformViewModel.Instance.revisionList.Add(intervals);

                    // Marker positions are moved to fit the trimmed length and stored for undo.
                    List<MarkerClass.MarkerStruct> listMarkers = GetAdjustedMarkers(mark_in, mark_out, dataLength, bIgnoreCombineRegions);
                    // save current position of markers()
                    WaveformViewModel.Instance.markerHistoryList.Add(listMarkers);
                    // save current position of Sync Point
                    if (fileInfo.sync_point != 0)
                    {
                        // A sync point history entry is added only when the file has a sync point,
                        // and the rollback removes one under the same condition.
                        long sync = GetAdjustedSync(mark_in, mark_out, dataLength, bIgnoreCombineRegions);
                        WaveformViewModel.Instance.syncPointList.Add(sync);
                    }
                    // save current position marker
                    { 
                        // The cast to long throws InvalidOperationException if the helper returns
                        // null, which the catch below logs.
                        long? currentFrameLength = GetCurrentTotalFrames(mark_in, mark_out, bIgnoreCombineRegions);
                        WaveformViewModel.Instance.frameLengthList.Add((long)currentFrameLength);
                        // remember extracted chanels Solo/Mute
                        foreach (ExtractChanModel model in WaveformViewModel.Instance.extractedChans)
                        {
                            // The solo and mute state of the extracted channels is kept so it can
                            // be restored later.
                            this.extractedChansOld.Add(model);
                        }

                        // The new file is built from the full region list, not from this step's
                        // intervals alone.
                        sFileWithoutRegionName = CreateFileWithoutOrFromRegion(filePath,
                            WaveformViewModel.Instance.delRgnList, (int)fileInfo.sample_rate);
                        // An empty name means the new file was not created. The entries just
                        // added are removed so undo stays in step.
                        if (sFileWithoutRegionName.Length == 0)
                        {
                            WaveformViewModel.Instance.delRgnList.Clear();
                            foreach (var prevPos in previousDelRgnList)
                            {
                                WaveformViewModel.Instance.delRgnList.Add(prevPos);
                            }
                            List<double> lastInsertedInterval = WaveformViewModel.Instance.revisionList[WaveformViewModel.Instance.revisionList.Count - 1];
                            WaveformViewModel.Instance.revisionList.Remove(lastInsertedInterval);
                            WaveformViewModel.Instance.markerHistoryList.RemoveAt(WaveformViewModel.Instance.markerHistoryList.Count - 1);
                            if (fileInfo.sync_point != 0)
                            {
                                WaveformViewModel.Instance.syncPointList.RemoveAt(WaveformViewModel.Instance.syncPointList.Count - 1);
                            }
                            WaveformViewModel.Instance.frameLengthList.RemoveAt(WaveformViewModel.Instance.frameLengthList.Count - 1);
                            return;
                        }
                        // The start of the range is kept as the position to restore in the new
                        // file.
                        this.pos = WaveformViewModel.Instance._rangeStart;
                        // Autoplay is saved and switched off while the new file is loaded, and put
                        // back after the waveform is rebuilt.
                        bAutoPlayBefore = InfoStripViewModel.Instance.IsAutoPlay ? true : false;
                        SoundViewModel newFile = new SoundViewModel();
                        newFile.sFolder = Path.GetDirectoryName(sFileWithoutRegionName);
                        newFile.filename = Path.GetFileName(sFileWithoutRegionName);
                        newFile.description = fileInfo.description;
                        newFile.channels = fileInfo.channels;
                        // The merged view is always mono, so the new file is described as one
                        // channel.
                        if (WaveformViewModel.Instance.IsMerged == true)
                            newFile.channels = 1;

                        // for markers we need id of sound file, but sound file is newly created so we can save marker offline
                        // and then save offline markers as online just when we popped them from undo (order is (id, time) to be integer separated by tab)  commandsundo
                        MarkersViewModel.Instance.SaveMarkerData(newFile, false, true);

                        // Playback of the old file is stopped and its stream freed before the new
                        // file is opened on the player.
                        soundPlayer.InitBASS();
                        InfoStripViewModel.Instance.IsAutoPlay = false;
                        InfoStripViewModel.Instance.IsContinue = false;
                        soundPlayer.Stop();
                        Un4seen.Bass.Bass.BASS_StreamFree(soundPlayer.Streams[0]);
                        Un4seen.Bass.Bass.BASS_ChannelStop(soundPlayer.Streams[0]);
                        // Zoom, selection and all marker visuals are reset, since their positions
                        // belong to the old file.
                        WaveformViewModel.Instance.zoomList.Clear();
                        WaveformViewModel.Instance.zoomLevel = 0;
                        WaveformViewModel.Instance._zoomStart = WaveformViewModel.Instance._zoomEnd = -1;
                        WaveformViewModel.Instance.selectionRangeVisible = false;
                        WaveformViewModel.Instance.selectionHighlightVisible = false;

                        WaveformViewModel.Instance.mrkOutYellowVisible = false;
                        WaveformViewModel.Instance.mrkInYellowVisible = false;
                        WaveformViewModel.Instance.mrkInVisible = false;
                        WaveformViewModel.Instance.mrkOutVisible = false;
                        WaveformViewModel.Instance.IsmrkStartVisible = false;
                        WaveformViewModel.Instance.IsmrkEndVisible = false;
                        WaveformViewModel.Instance.mrkTriggerVisible = false;

                        // The new file is opened only to read its byte length and set the saved
                        // position, and is then stopped.
                        soundPlayer.Play(sFileWithoutRegionName);
                        len = Un4seen.Bass.Bass.BASS_ChannelGetLength(soundPlayer.Streams[0]);
                        soundPlayer.SetPosition(pos);
                        soundPlayer.Stop();
                        // Flags that the loaded sound now differs from the file on disk.
                        bIsEdited = true;
                        // The waveform is rebuilt from the new file, then the play head is drawn
                        // at the restored position.
                        WaveformDelete();
                        WaveformCreate(newFile);
                        DrawPlayHead();

                        // Restores the autoplay setting saved before the reload.
                        InfoStripViewModel.Instance.IsAutoPlay = bAutoPlayBefore;
                   
                    }
                }
                else
                {
                    // Split files are refused with a status message, and no history entry is
                    // added.
                    Utils.SetMark("NOT Allowed for Split Files");
                       
                }
                
      
            }
            catch (Exception err)
            {

                // Exceptions are only logged, so any history entries already pushed stay in place.
                elvezo.Helper.Utils.LogWrite(LogEventType.Error, "Problem in Doing Trim Destructively:" + err.ToString());
            }


        }
        /// <summary>
        /// Returns true when destructive editing must not go ahead: when Version is not
        /// VersionControl.DemoVersion, when no file is selected, for cloud files, and for NodeTree
        /// items.
        /// </summary>
        bool DestructiveDenied()
        {
            if (Version != VersionControl.DemoVersion)
            {
                return true;
            }
            SoundViewModel? thisFile = GetFileInfo();

            if (thisFile == null) return true;
            // Any path starting with "http", or the local cloud mode, counts as a cloud file.
            if (thisFile.sFullPath.StartsWith("http") || isLocalCloud)
            {
                Utils.SetMark("Cloud File Editing NOT Possible.");
                return true;
            }

            // Playback is paused only once the earlier checks have passed, so a refusal for
            // NodeTree items still leaves the player paused.
            soundPlayer.Pause();

            if (TabState == TabStateEnum.NodeTree)
            {
                Utils.SetMark("NOT Allowed for NodeTree Items.");

                return true;
            }
            // False means the caller may edit.
            return false;
        }
        public void OnReverseFile()
        {
            // Reverses the selected region when there is one, otherwise the whole file, and
            // refreshes the view.
            ReverseFile(true, isRegion());
        }
        /// <summary>
        /// Writes a reversed copy of the whole current file to the temp folder and switches
        /// playback to it, or hands a region to ReverseRegion. bRefresh controls whether the
        /// waveform is redrawn and the reversed file loaded.
        /// </summary>
        public void ReverseFile(bool bRefresh, bool isRegion = false)
        {
            // demoversion
            if (Version != VersionControl.DemoVersion)
                return;

            // While a download runs the command is queued as "R" in postDLCmd and playback is
            // paused instead of reversing.
            if (isDownloading)
            {
                Utils.SetMark("Waiting to Reverse ...");
                postDLCmd = "R";
                soundPlayer.Pause();
                return;
            }
            SoundViewModel? thisFile = GetFileInfo();
            if (thisFile == null)
            { Utils.SetMark("Reverse Error: No file selected!"); return; }


            bool accessFail = false;
            Utils.ClearMark();
            soundPlayer.Stop();

            // Split files are refused after playback has already been stopped.
            if (soundPlayer._IsSplitFiles)
            {
                Utils.SetMark( "Can't Reverse Split Files.");
                return;
            }

            bool fileNeedsReverse = false;
            strTempReversedFile = "";

            // When an already reversed file still has zoom byte bounds, those bounds are cleared
            // and the whole file is reversed even if a region was asked for.
            if (IsReversed && WaveformViewModel.Instance._zoomStartBytes != -1 && WaveformViewModel.Instance._zoomEndBytes != -1)
            {
                fileNeedsReverse = true;
                WaveformViewModel.Instance._zoomStartBytes = -1;
                WaveformViewModel.Instance._zoomEndBytes = -1;

                WaveformViewModel.Instance._zoomStartBytesForRev = -1;
                WaveformViewModel.Instance._zoomEndBytesForRev = -1;
    }
            // Region reversal is delegated to ReverseRegion with an empty name and ends here.
            if (isRegion && !fileNeedsReverse)
            {
                ReverseRegion("", bRefresh);
                return;

            }

            // determine local/cloud again
            if (thisFile.sFolder.StartsWith("http")) isLocalCloud = elvezo.Helper.Utils.DetermineLocalCloud(Path.Combine(appDataCloud,thisFile.sFilenameOnly+thisFile.sExtension ));
            // For local cloud copies the folder is pointed at the cloud cache, except for a file
            // that is already a reversed copy.
            if (isLocalCloud == true && !thisFile.sFilenameOnly.Contains("_Rvrs"))
            {
                thisFile.sFolder = appDataCloud;
            }

            // The source is read from the full path after the folder change above.
            string targetWavFile = thisFile.sFullPath;
            string _strTempReversedFile = "";

            /// if sound is commited, reverse it with its name
            if (!thisFile.sFilenameOnly.Contains("_Rvrs"))
            {
                // First reverse: the temp name is the base name plus "_Rvrs.wav".
                _strTempReversedFile = NewNameUtil.CreateUniqueFilename(Path.Combine(appDataTemp, thisFile.sFilenameOnly + "_Rvrs.wav"), iSoloed, bIsAnyChannelMuted(), out accessFail);
            }
            else
            {
                // A file that is already reversed keeps its own file name, so repeated reversing
                // does not add a second "_Rvrs".
                _strTempReversedFile = NewNameUtil.CreateUniqueFilename(Path.Combine(appDataTemp, thisFile.filename), iSoloed, bIsAnyChannelMuted(), out accessFail);
            }
            int len;       // number of bytes to read
            byte[] buf = new byte[20000];        // buffer for writing file

            try
            {
                // The temp folder is created on demand before the reversed file is written there.
                if (!Directory.Exists(appDataTemp)) Directory.CreateDirectory(appDataTemp);

                // A missing source ends the reverse before any BASS stream is created.
                if (!File.Exists(targetWavFile))
                {
                    Utils.SetMark("Reverse Error:  File Missing");
                    return;
                }

                // reverse
                int decodeStream = Un4seen.Bass.Bass.BASS_StreamCreateFile(targetWavFile, 0, 0, BASSFlag.BASS_STREAM_DECODE);
                // BASS_FX_FREESOURCE makes the reverse stream own the decode stream, so freeing it
                // frees both. A zero handle from either step ends the reverse with an error.
                int stream = BassFx.BASS_FX_ReverseCreate(decodeStream, 1f, BASSFlag.BASS_FX_FREESOURCE | BASSFlag.BASS_STREAM_DECODE);
                // A failed reverse stream never took over the decode stream, so the decode stream
                // is freed here by itself.
                if (stream == 0 && decodeStream != 0) Un4seen.Bass.Bass.BASS_StreamFree(decodeStream);
                if (stream == 0)
                {
                    Utils.SetMark("File Reversing Error:");
                    return;
                }
                if (stream != 0)
                {
                    // The encoder writes the PCM output to the temp file as data is pulled from
                    // the stream. BASS_ENCODE_AUTOFREE frees the encoder together with the stream.
                    int encoder = BassEnc.BASS_Encode_Start(stream, _strTempReversedFile, BASSEncode.BASS_ENCODE_PCM |
                                                                       BASSEncode.BASS_ENCODE_AUTOFREE, null, IntPtr.Zero);
                    if (encoder == 0)
                    {
                        Un4seen.Bass.Bass.BASS_StreamFree(stream);
                        Utils.SetMark("File Reversing Error:");
                        return;
                    }
                    // The data is pulled and thrown away, because the encoder writes it;
                    // BASS_ChannelGetData returns -1 at the end of the stream or on an error.
                    do
                    {
                        //Decode file
                        len = Bass.BASS_ChannelGetData(stream, buf, 20000);
                    } while (len != -1);

                    // Freeing the reverse stream also frees the decode stream and the encoder.
                    Un4seen.Bass.Bass.BASS_StreamFree(stream);

                }
            }
            catch (Exception err)
            {
                // On an exception the reversed state and the temp name stay unset, and the method
                // returns.
                elvezo.Helper.Utils.LogWrite(LogEventType.Error, "File Reversing Error: " + err.Message);
                Utils.SetMark("File Reversing Error:");
                return;
            }
            // Only the file name is kept; it is always combined with appDataTemp when used.
            strTempReversedFile = Path.GetFileName(_strTempReversedFile);
            IsReversed = true;
            // For local cloud files the folder is pointed at the temp folder, where the reversed
            // copy now lives.
            if (isLocalCloud) thisFile.sFolder = appDataTemp;
            if (bRefresh) 
            {

                WaveformViewModel.Instance.WaveformRedraw();

                Utils.SetMark(string.Format("File Reversed: (ESC) to Cancel"));
                // The reversed temp file replaces the current file in the player.
                soundPlayer.Play(Path.Combine(appDataTemp, strTempReversedFile));
                // Without autoplay the player is paused straight away and the play head hidden.
                if (InfoStripViewModel.Instance.IsAutoPlay == false)
                {
                    soundPlayer.Pause();
                    WaveformViewModel.Instance.mrkPlayHeadVisible = false;
                }
            }
            // Cleared only after a successful reverse; every early return leaves it unchanged.
            bReverseAfterCopy = false;
        }
    }
}
