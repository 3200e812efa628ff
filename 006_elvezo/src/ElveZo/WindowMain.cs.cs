/*
 * Builds new WAV files from audio regions and runs much of the main window's panel, peek-tree,
 * playback-toggle and licensing UI. CreateFileFromRegion picks a writer by extension. WAV/BWF
 * sources go through a WaveStreamReader that carries the source's chunks over, while MP3, OGG and
 * AIFF sources are decoded with BASS into a fresh WAV with a new bext chunk. Each writer opens a
 * BASS decoding stream to measure the source, writes the header and metadata chunks, and copies
 * audio in 20000-byte blocks; the RIFF and data lengths are written last because they are known
 * only after the copy. The UI handlers drive storyboards and opacity and share the TabState and
 * settings fields, and licensing goes through TurboActivate and an external activation process
 * whose exit is handed back to the UI thread.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Hotkeys;
using Un4seen.Bass;
using Un4seen.Bass.AddOn.Enc;
using Un4seen.Bass.AddOn.EncOpus;
using Un4seen.Bass.AddOn.Fx;
using Un4seen.Bass.AddOn.Mix;
using Un4seen.Bass.AddOn.Tags;
using Un4seen.Bass.AddOn.Vst;
using Un4seen.Bass.Misc;
using Un4seen.BassWasapi;

namespace ElveZo
{
    /// <summary>
    /// Interaction logic for WindowMain.xaml
    /// </summary>
#pragma warning disable 108,114
    public partial class WindowMain : System.Windows.Window, System.Windows.Forms.IWin32Window
#pragma warning restore 108,114
    {
        /// <summary>
        /// Writes destFile as a copy of the WAV/BWF sourceFile with the byte range from..to
        /// removed, so the audio before and after the region ends up joined in one data chunk.
        /// Returns false after reporting through ShowError on any failure. The values from and to
        /// are byte positions on a BASS decoding channel. They are turned into seconds here and
        /// then into byte offsets of the reader's audio further down.
        /// </summary>
        bool WriteFileWithoutRegionWave(string sourceFile, string destFile, long from, long to)
        {
            BinaryWriter br = null;
            DateTime started = DateTime.Now;

            int chan = 0;
            long _length = 0;
            double t1 = 0, t2 = 0;
            BASS_CHANNELINFO info = new BASS_CHANNELINFO();
            int device = 0;
            BASSError error;
            if (Bass.BASS_Init(device, 44100, BASSInit.BASS_DEVICE_DEFAULT, IntPtr.Zero))
            {
                error = Bass.BASS_ErrorGetCode();
                if (error != BASSError.BASS_OK)
                {
                    ShowError("WriteFileWithoutRegionWave", $"Couldn't init BASS (error = {Bass.BASS_ErrorGetCode()})");
                    return false;
                }
            }
            try
            {
                // A decode-only stream is enough here. It is used just to read the length and
                // convert the region bounds to seconds, and the finally frees it before the output
                // file is opened.
                chan = Bass.BASS_StreamCreateFile(sourceFile, 0, 0, BASSFlag.BASS_STREAM_DECODE);
                if (chan == 0)
                {
                    ShowError("WriteFileWithoutRegionWave", $"Couldn't open BASS stream {System.IO.Path.GetFileName(sourceFile)} (error = {Bass.BASS_ErrorGetCode()})");
                    return false;
                }
                if (!Bass.BASS_ChannelGetInfo(chan, info))
                {
                    ShowError("WriteFileWithoutRegionWave", $"Couldn't get BASS channel info (error = {Bass.BASS_ErrorGetCode()})");
                    return false;
                }
                _length = Bass.BASS_ChannelGetLength(chan);
                // Seconds are the unit shared by the BASS channel and the WaveStreamReader. For
                // example, on a 16-bit stereo 44.1 kHz decode, from = 176400 gives t1 = 1.0.
                t1 = Bass.BASS_ChannelBytes2Seconds(chan, from);
                t2 = Bass.BASS_ChannelBytes2Seconds(chan, to);

            }
            catch (Exception ex)
            {
                ShowError("WriteFileWithoutRegionWave: Couldn't read region size", System.IO.Path.GetFileName(sourceFile), ex.Message);
                return false;
            }
            finally
            {
                if (chan != 0)
                {
                    Bass.BASS_StreamFree(chan);
                }
            }
            int _aixml = 0;
            int _adata = 0;

            try
            {
                // FileMode.Create overwrites any existing destFile.
                br = new BinaryWriter(File.Open(destFile, FileMode.Create));
                using (WaveStreamReader sr = new WaveStreamReader(sourceFile))
                {
                    Chunks.AxmlChunk ck_axml = null;
                    Chunks.BextChunk ck_bext = null;

                    // Converts t1 to a byte offset in the reader's audio, rounds it up to a whole
                    // block so no sample frame is split, and caps it at sr.Length. Example: 16-bit
                    // stereo 44.1 kHz gives 176400 bytes per second and BlockAlign 4. Then t1 =
                    // 0.00001 gives 1.764, truncated to 1, so dif = 1 and len1 becomes 4.
                    long len1 = (long)(t1 * sr.Channels * sr.SamplingFrequency * (sr.BitsPerSample / 8));
                    long lenOld = sr.Length;
                    int dif = (int)(len1 % sr.BlockAlign);
                    if (dif != 0)
                    {
                        len1 += sr.BlockAlign - dif;
                    }
                    len1 = len1 > lenOld ? lenOld : len1;
                    // len2 gets the same rounding and cap. The bytes from len1 up to len2 are the
                    // part left out of the output.
                    long len2 = (long)(t2 * sr.Channels * sr.SamplingFrequency * (sr.BitsPerSample / 8));
                    dif = (int)(len2 % sr.BlockAlign);
                    if (dif != 0)
                    {
                        len2 += sr.BlockAlign - dif;
                    }
                    len2 = len2 > lenOld ? lenOld : len2;

                    //BWF METADATA
                    foreach (Chunks.Chunk ck in sr.chunkList)
                    {
                        // Signatures are matched case-insensitively. If the source holds more than
                        // one bext or axml chunk, each match replaces the earlier one, so the last
                        // one is used.
                        if (ck.signature.ToLower().CompareTo("bext") == 0)
                        {
                            ck_bext = new Chunks.BextChunk(ck);
                        }
                        else if (ck.signature.ToLower().CompareTo("axml") == 0)
                        {
                            ck_axml = new Chunks.AxmlChunk(ck);
                        }
                    }
                    // A source bext keeps its trimmed coding history, with the edit marker line
                    // appended only when it is absent, so repeated edits don't stack it. An empty
                    // history becomes just the marker. A missing bext or axml gets a new empty
                    // chunk, so both are always written.
                    if (ck_bext == null)
                    {
                        ck_bext = new Chunks.BextChunk();
                    }
                    else
                    {
                        ck_bext.CodingHistory = ck_bext.CodingHistory.Trim();
                        if (ck_bext.CodingHistory.Length > 0)
                        {
                            if (!ck_bext.CodingHistory.Contains("ElveZo Edited"))
                            {
                                ck_bext.CodingHistory = ck_bext.CodingHistory + "\r\n" + "ElveZo Edited";
                            }
                        }
                        else
                        {
                            ck_bext.CodingHistory = "ElveZo Edited";
                        }
                    }
                    if (ck_axml == null)
                    {
                        ck_axml = new Chunks.AxmlChunk();
                    }

                    //elegxos gia frame aligment
                    WAVHDR wavHeader;
                    wavHeader = Utils.WaveHeaderFill(sr);
                    // Chunk alignment is the block align rounded up to an even number: 3 (24-bit
                    // mono) becomes 4, and 4 (16-bit stereo) stays 4. bext and axml store it and
                    // call Align(0), while the copied chunks below get Align(align).
                    int align = (int)(wavHeader.wBlockAlign % 2 != 0 ? wavHeader.wBlockAlign + 1 : wavHeader.wBlockAlign);
                    ck_bext.aligment = align;
                    ck_bext.Align(0);
                    ck_axml.aligment = align;
                    ck_axml.Align(0);

                    //eggrafh FMT chunk -epikefalidwn- kai metadata
                    Utils.WaveHeaderdWrite(br, wavHeader);
                    // The output order is format header, bext, axml, then the remaining source
                    // chunks in source order. Each saved chunk adds len + 8 to _aixml, the 8 being
                    // its four-byte ID and four-byte size, so the final RIFF size counts it.
                    ck_bext.Save(br);
                    _aixml += ck_bext.len + 8;
                    ck_axml.Save(br);
                    _aixml += ck_axml.len + 8;

                    //eggrafh Data chunk
                    uint lenSamples = 0;
                    // fmt, bext and axml are skipped here because they were already written. The
                    // data chunk is rebuilt from the two kept parts, and every other chunk is
                    // copied after alignment.
                    foreach (Chunks.Chunk ck in sr.chunkList)
                    {
                        if (ck.signature.ToLower().CompareTo("bext") != 0 && ck.signature.ToLower().CompareTo("axml") != 0 && ck.signature.ToLower().CompareTo("fmt ") != 0)
                        {
                            if (ck.signature.ToLower().CompareTo("data") == 0)
                            {
                                // The return of DataHeaderdWrite is kept in _adata and passed to
                                // WaveDataHeaderLengthdWrite at the end, once the real data length
                                // is known.
                                _adata = Utils.DataHeaderdWrite(br, wavHeader);

                                byte[] buff1 = new byte[20000];
                                int n1;
                                long lenRead11 = len1;
                                // Copies the first len1 bytes. When less than a full read remains,
                                // only the remainder is written and the loop stops; if the
                                // remainder reaches exactly 0, the next pass writes 0 bytes and
                                // breaks. lenSamples counts the bytes actually written.
                                if (len1 > 0)
                                {
                                    while ((n1 = sr.Read(buff1, 0, 20000)) > 0)
                                    {
                                        if (lenRead11 < n1)
                                        {
                                            br.Write(buff1, 0, (int)lenRead11);
                                            lenSamples += Convert.ToUInt32(lenRead11);
                                            break;
                                        }
                                        br.Write(buff1, 0, n1);
                                        lenSamples = lenSamples + Convert.ToUInt32(n1);
                                        lenRead11 = lenRead11 - n1;
                                    }
                                }

                                // When the region ends before the audio does, the reader jumps to
                                // len2 and the rest is copied to the end. If len2 was capped at
                                // sr.Length, nothing follows the region and this part is skipped.
                                if (lenOld > len2)
                                {
                                    sr.Seek(len2, SeekOrigin.Begin);
                                    while ((n1 = sr.Read(buff1, 0, 20000)) > 0)
                                    {
                                        br.Write(buff1, 0, n1);
                                        lenSamples = lenSamples + Convert.ToUInt32(n1);
                                    }
                                }
                            }
                            else
                            {
                                ck.Align(align);
                                ck.Save(br);
                                _aixml += ck.len + 8;
                            }
                        }
                    }
                    //telos eggrafhs

                    Utils.WaveDataHeaderLengthdWrite(br, (uint)(lenSamples + 44 - 8 + _aixml), lenSamples, _adata);
                    // The length write just before this line uses RIFF size = data bytes + 44 - 8
                    // + _aixml, where 44 is the canonical header size and 8 covers the RIFF ID and
                    // size fields. For example, 1000 data bytes and 600 bytes of other chunks give
                    // 1636. br is then nulled so the catch won't close it again.
                    br.Close();
                    br = null;
                    sr.Close();
                }
            }
            catch (Exception ex)
            {
                // Closes the writer and returns false. destFile is not deleted on this path.
                ShowError("WriteFileWithoutRegionWave: Couldn't write sound file", System.IO.Path.GetFileName(destFile), ex.ToString());
                if (br != null)
                {
                    br.Close();
                }
                return false;
            }
            return true;
        }
        /// <summary>
        /// Writes the region from..to of the row's source file to a new temporary WAV and returns
        /// its path, or an empty string when the write fails or the extension is not one of those
        /// listed. Extensions compare case-insensitively. .wav and .bwf keep their chunks through
        /// WriteFileFromRegionWave, while .mp3, .ogg, .aif and .aiff are decoded by
        /// WriteFileFromRegionBass.
        /// </summary>
        private string CreateFileFromRegion(SelectedRow ritem, long from, long to)
        {
            string sourceFile = ritem.sFullPath;

            string destfile = "";
            string ext = System.IO.Path.GetExtension(sourceFile);
            bool success = false;
            using (TemporaryFile tf = new TemporaryFile())
            {
                // canDeleted is cleared before the TemporaryFile is disposed at the end of the
                // using block, and the path is then handed to the caller.
                tf.canDeleted = false;
                destfile = tf.FilePath;
                if (ext.ToLower().CompareTo(".wav") == 0 || ext.ToLower().CompareTo(".bwf") == 0)
                {
                    success = WriteFileFromRegionWave(sourceFile, destfile, from, to);
                }
                else if (ext.ToLower().CompareTo(".mp3") == 0)
                {
                    success = WriteFileFromRegionBass(sourceFile, destfile, from, to);
                }
                else if (ext.ToLower().CompareTo(".ogg") == 0)
                {
                    success = WriteFileFromRegionBass(sourceFile, destfile, from, to);
                }
                else if (ext.ToLower().CompareTo(".aif") == 0)
                {
                    success = WriteFileFromRegionBass(sourceFile, destfile, from, to);
                }
                else if (ext.ToLower().CompareTo(".aiff") == 0)
                {
                    success = WriteFileFromRegionBass(sourceFile, destfile, from, to);
                }
            }
            if (!success)
            {
                return "";
            }
            return destfile;
        }
        #region Various
        /// <summary>
        /// Decodes a BASS-readable source from byte position from to to on its decoding channel and
        /// writes those bytes as a WAV with one new bext chunk and no axml chunk. The header is
        /// filled from the channel info, so the output describes the decoded data rather than the
        /// source file's format. Returns true on success. On a failure after the output was opened,
        /// the finally deletes destFile.
        /// </summary>
        bool WriteFileFromRegionBass(string sourceFile, string destFile, long from, long to)
        {
            BinaryWriter br = null;
            DateTime started = DateTime.Now;

            int chan = 0;
            long _length = 0;
            BASS_CHANNELINFO info = new BASS_CHANNELINFO();
            int device = 0;
            BASSError error;
            if (Bass.BASS_Init(device, 44100, BASSInit.BASS_DEVICE_DEFAULT, IntPtr.Zero))
            {
                error = Bass.BASS_ErrorGetCode();
                if (error != BASSError.BASS_OK)
                {
                    ShowError("WriteFileFromRegionBass", $"Couldn't init BASS (error = {Bass.BASS_ErrorGetCode()})");
                    return false;
                }
            }
            try
            {
                chan = Bass.BASS_StreamCreateFile(sourceFile, 0, 0, BASSFlag.BASS_STREAM_DECODE);
                if (chan == 0)
                {
                    ShowError("WriteFileFromRegionBass", $"Couldn't open BASS stream {System.IO.Path.GetFileName(sourceFile)} (error = {Bass.BASS_ErrorGetCode()})");
                    return false;
                }
                if (!Bass.BASS_ChannelGetInfo(chan, info))
                {
                    ShowError("WriteFileFromRegionBass", $"Couldn't get BASS channel info (error = {Bass.BASS_ErrorGetCode()})");
                    return false;
                }
                _length = Bass.BASS_ChannelGetLength(chan);

                br = new BinaryWriter(File.Open(destFile, FileMode.Create));

                //BWF METADATA
                Chunks.BextChunk ck_bext = new Chunks.BextChunk();
                // The description defaults to the output file name without its extension. It is
                // replaced by the Value of the first details row whose Field is exactly
                // "description", and detailsTable is locked while it is scanned.
                ck_bext.Description = System.IO.Path.GetFileNameWithoutExtension(destFile);
                lock (detailsTable)
                {
                    foreach (DataRow dri in detailsTable.Rows)
                    {
                        string field = dri["Field"].ToString();
                        string val = dri["Value"].ToString();
                        if (field.CompareTo("description") == 0)
                        {
                            ck_bext.Description = val;
                            break;
                        }
                    }
                }

                //elegxos gia frame aligment

                long lenSegment = to < _length ? to - from : _length - from;
                // lenSegment is to - from, with to capped at the stream length. For example,
                // length 1000, from 200 and to 1500 give 800. A zero or negative span produces a
                // header with length 0, and no audio is copied.
                WAVHDR wavHeader = Utils.WaveHeaderFill(info, lenSegment > 0 ? lenSegment : 0);
                int align = (int)(wavHeader.wBlockAlign % 2 != 0 ? wavHeader.wBlockAlign + 1 : wavHeader.wBlockAlign);
                ck_bext.aligment = align;
                ck_bext.Align(0);

                //eggrafh FMT chunk -epikefalidwn- kai metadata
                Utils.WaveHeaderdWrite(br, wavHeader);
                ck_bext.Save(br);
                int _aixml = ck_bext.len + 8;
                // wavHeader.len is raised by the bext size before the data header is written, so
                // DataHeaderdWrite receives a header value that includes that chunk.
                wavHeader.len = wavHeader.len + (uint)(ck_bext.len + 8);

                //eggrafh Data chunk
                int _adata = Utils.DataHeaderdWrite(br, wavHeader);

                uint lenSamples = 0;
                byte[] buff1 = new byte[20000];
                int n1;
                long lenRead11 = lenSegment;
                if (lenSegment > 0)
                {
                    // Positions the decoder at from in bytes. BASS_ChannelGetData returns -1 at
                    // the end or on error, which ends the loop, and the remainder check stops the
                    // copy after exactly lenSegment bytes.
                    Bass.BASS_ChannelSetPosition(chan, from, BASSMode.BASS_POS_BYTE);

                    while ((n1 = Bass.BASS_ChannelGetData(chan, buff1, 20000)) != -1)
                    {
                        if (lenRead11 < n1)
                        {
                            br.Write(buff1, 0, (int)lenRead11);
                            lenSamples += Convert.ToUInt32(lenRead11);
                            break;
                        }
                        br.Write(buff1, 0, n1);
                        lenSamples = lenSamples + Convert.ToUInt32(n1);
                        lenRead11 = lenRead11 - n1;
                    }
                }

                //telos eggrafhs

                Utils.WaveDataHeaderLengthdWrite(br, (uint)(lenSamples + 44 - 8 + _aixml), lenSamples, _adata);
                // br is nulled only here, on success, so the finally deletes destFile only when
                // something failed after the writer was opened. The decoding stream is freed in
                // the finally whenever it was created.
                br.Close();
                br = null;

                return true;
            }
            catch (Exception ex)
            {
                ShowError("WriteFileFromRegionBass: Couldn't create file from region", System.IO.Path.GetFileName(destFile), ex.Message);
                if (br != null)
                {
                    br.Close();
                }
                return false;
            }
            finally
            {
                if (br != null)
                {
                    br.Close();

                    try
                    {
                        File.Delete(destFile);
                    }
                    catch (Exception ex2)
                    {
                        Utils.LogWrite(LogEventType.Error, string.Format("Couldn't delete after error file from region {0}\r\n\t{1}", System.IO.Path.GetFileName(destFile), ex2.Message));
                    }
                }
                if (chan != 0)
                {
                    Bass.BASS_StreamFree(chan);
                }
            }
        }
        /// <summary>
        /// Writes destFile with only the region from..to of a WAV/BWF source. It uses the same
        /// bounds conversion, chunk handling and final length write as WriteFileWithoutRegionWave,
        /// but the data chunk receives just the bytes between len1 and len2.
        /// </summary>
        bool WriteFileFromRegionWave(string sourceFile, string destFile, long from, long to)
        {
            BinaryWriter br = null;
            DateTime started = DateTime.Now;

            int chan = 0;
            long _length = 0;
            double t1 = 0, t2 = 0;
            BASS_CHANNELINFO info = new BASS_CHANNELINFO();
            int device = 0;
            BASSError error;
            if (Bass.BASS_Init(device, 44100, BASSInit.BASS_DEVICE_DEFAULT, IntPtr.Zero))
            {
                error = Bass.BASS_ErrorGetCode();
                if (error != BASSError.BASS_OK)
                {
                    ShowError("WriteFileFromRegionWave", $"Couldn't init BASS (error = {Bass.BASS_ErrorGetCode()})");
                    return false;
                }
            }
            try
            {
                chan = Bass.BASS_StreamCreateFile(sourceFile, 0, 0, BASSFlag.BASS_STREAM_DECODE);
                if (chan == 0)
                {
                    ShowError("WriteFileFromRegionWave", $"Couldn't open BASS stream {System.IO.Path.GetFileName(sourceFile)} (error = {Bass.BASS_ErrorGetCode()})");
                    return false;
                }
                if (!Bass.BASS_ChannelGetInfo(chan, info))
                {
                    ShowError("WriteFileFromRegionWave", $"Couldn't get BASS channel info (error = {Bass.BASS_ErrorGetCode()})");
                    return false;
                }
                _length = Bass.BASS_ChannelGetLength(chan);
                t1 = Bass.BASS_ChannelBytes2Seconds(chan, from);
                t2 = Bass.BASS_ChannelBytes2Seconds(chan, to);

            }
            catch (Exception ex)
            {
                ShowError("WriteFileFromRegionWave: Couldn't read region size", System.IO.Path.GetFileName(sourceFile), ex.Message);
                return false;
            }
            finally
            {
                if (chan != 0)
                {
                    Bass.BASS_StreamFree(chan);
                }
            }
            int _aixml = 0;
            int _adata = 0;

            try
            {
                br = new BinaryWriter(File.Open(destFile, FileMode.Create));
                using (WaveStreamReader sr = new WaveStreamReader(sourceFile))
                {
                    Chunks.AxmlChunk ck_axml = null;
                    Chunks.BextChunk ck_bext = null;

                    long lenOld = sr.Length;
                    long len1 = (long)(t1 * sr.Channels * sr.SamplingFrequency * (sr.BitsPerSample / 8));
                    int dif = (int)(len1 % sr.BlockAlign);
                    if (dif != 0)
                    {
                        len1 += sr.BlockAlign - dif;
                    }
                    len1 = len1 > lenOld ? lenOld : len1;
                    long len2 = (long)(t2 * sr.Channels * sr.SamplingFrequency * (sr.BitsPerSample / 8));
                    dif = (int)(len2 % sr.BlockAlign);
                    if (dif != 0)
                    {
                        len2 += sr.BlockAlign - dif;
                    }
                    len2 = len2 > lenOld ? lenOld : len2;

                    //BWF METADATA
                    foreach (Chunks.Chunk ck in sr.chunkList)
                    {
                        if (ck.signature.ToLower().CompareTo("bext") == 0)
                        {
                            ck_bext = new Chunks.BextChunk(ck);
                        }
                        else if (ck.signature.ToLower().CompareTo("axml") == 0)
                        {
                            ck_axml = new Chunks.AxmlChunk(ck);
                        }
                    }
                    if (ck_bext == null)
                    {
                        ck_bext = new Chunks.BextChunk();
                    }
                    else
                    {
                        ck_bext.CodingHistory = ck_bext.CodingHistory.Trim();
                        if (ck_bext.CodingHistory.Length > 0)
                        {
                            if (!ck_bext.CodingHistory.Contains("ElveZo Edited"))
                            {
                                ck_bext.CodingHistory = ck_bext.CodingHistory + "\r\n" + "ElveZo Edited";
                            }
                        }
                        else
                        {
                            ck_bext.CodingHistory = "ElveZo Edited";
                        }
                    }
                    if (ck_axml == null)
                    {
                        ck_axml = new Chunks.AxmlChunk();
                    }

                    //elegxos gia frame aligment
                    WAVHDR wavHeader;
                    wavHeader = Utils.WaveHeaderFill(sr);
                    int align = (int)(wavHeader.wBlockAlign % 2 != 0 ? wavHeader.wBlockAlign + 1 : wavHeader.wBlockAlign);
                    ck_bext.aligment = align;
                    ck_bext.Align(0);
                    ck_axml.aligment = align;
                    ck_axml.Align(0);

                    //eggrafh FMT chunk -epikefalidwn- kai metadata
                    Utils.WaveHeaderdWrite(br, wavHeader);
                    ck_bext.Save(br);
                    _aixml += ck_bext.len + 8;
                    ck_axml.Save(br);
                    _aixml += ck_axml.len + 8;

                    //eggrafh Data chunk
                    uint lenSamples = 0;
                    foreach (Chunks.Chunk ck in sr.chunkList)
                    {
                        if (ck.signature.ToLower().CompareTo("bext") != 0 && ck.signature.ToLower().CompareTo("axml") != 0 && ck.signature.ToLower().CompareTo("fmt ") != 0)
                        {
                            if (ck.signature.ToLower().CompareTo("data") == 0)
                            {
                                _adata = Utils.DataHeaderdWrite(br, wavHeader);

                                byte[] buff1 = new byte[20000];
                                int n1;
                                // Seeks to the region start (no seek when len1 is 0) and copies
                                // len2 - len1 bytes. For example, len1 = 4000 and len2 = 10000
                                // copy 6000 bytes: one 20000-byte read, the remainder written,
                                // then stop. If to precedes from, the count is negative and the
                                // first write throws, which the catch reports as a failure.
                                if (len1 > 0)
                                {
                                    sr.Seek(len1, SeekOrigin.Begin);
                                }
                                long lenRead11 = len2 - len1;
                                while ((n1 = sr.Read(buff1, 0, 20000)) > 0)
                                {
                                    if (lenRead11 < n1)
                                    {
                                        br.Write(buff1, 0, (int)lenRead11);
                                        lenSamples += Convert.ToUInt32(lenRead11);
                                        break;
                                    }
                                    br.Write(buff1, 0, n1);
                                    lenSamples = lenSamples + Convert.ToUInt32(n1);
                                    lenRead11 = lenRead11 - n1;
                                }
                            }
                            else
                            {
                                ck.Align(align);
                                ck.Save(br);
                                _aixml += ck.len + 8;
                            }
                        }
                    }
                    //telos eggrafhs

                    Utils.WaveDataHeaderLengthdWrite(br, (uint)(lenSamples + 44 - 8 + _aixml), lenSamples, _adata);
                    br.Close();
                    br = null;
                    sr.Close();
                }
            }
            catch (Exception ex)
            {
                ShowError("WriteFileFromRegionWave: Couldn't write sound file from region", System.IO.Path.GetFileName(destFile), ex.ToString());
                if (br != null)
                {
                    br.Close();
                }
                return false;
            }
            return true;
        }
        /// <summary>
        /// Dims the VST rack to 0.2 unless VST is enabled, and hides the spectrum while the process
        /// tab is checked. tabProcess_UnChecked shows it again.
        /// </summary>
        private void tabProcess_IsChecked(object sender, RoutedEventArgs e)
        {
            if (chkVSTEnable.IsChecked == true)
            {
                grdVSTRack.Opacity = 1;
            }
            else
            {
                grdVSTRack.Opacity = 0.2;
            }
            grdSpectrum.Visibility = Visibility.Hidden;
        }
        private void tabRename_IsChecked(object sender, RoutedEventArgs e)
        {
            grdSpectrum.Opacity = 0.1;
        }
        /// <summary>
        /// The details tab sets the spectrum opacity to 0.7. The null check covers the handler
        /// running before grdSpectrum has been assigned while the window is being built.
        /// </summary>
        private void tabDetails_IsChecked(object sender, RoutedEventArgs e)
        {
            if (grdSpectrum != null)
            {
                grdSpectrum.Opacity = 0.7;
            }
        }
        private void tabProcess_UnChecked(object sender, RoutedEventArgs e)
        {
            grdSpectrum.Visibility = Visibility.Visible;
        }
        private void mnuShowFolderContents_Clk(object sender, RoutedEventArgs e)
        {
            HideMainMenu_BeginStoryboard.Storyboard.Begin();
            ShowFolderContents();
        }
        /// <summary>
        /// On collapse, the spectrum reappears only when the process tab is not checked, so it
        /// stays hidden for that tab as tabProcess_IsChecked requires.
        /// </summary>
        private void expRight_Collapsed(object sender, RoutedEventArgs e)
        {
            if (tabProcess.IsChecked == false)
            {
                grdSpectrum.Visibility = Visibility.Visible;
            }
        }
        private void expRight_Expanded(object sender, RoutedEventArgs e)
        {
            grdSpectrum.Visibility = Visibility.Hidden;
        }
        private void tabDetails__GotFocus(object sender, RoutedEventArgs e)
        {
            grdSpectrum.Opacity = 0.7;
        }
        private void btnDnD_Click(object sender, RoutedEventArgs e)
        {
        }
        /// <summary>
        /// A click on the peek-tree area hides and collapses the tree when chkPeekTree has not
        /// pinned it. When pinned, the click only sets TabState to 4, the same value the tree's
        /// focus and mouse handlers set.
        /// </summary>
        private void grdPeekTree_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (chkPeekTree.IsChecked == false)
            {
                HideLeftTree_BeginStoryboard.Storyboard.Begin();
                expLeft.IsExpanded = false;
            }
            else
            {
                TabState = 4;
            }
        }
        /// <summary>
        /// Collapse and expand both store the state in settings.expLeftExpanded. The results grid
        /// is grown back on collapse and shrunk on expand only when the tree is pinned.
        /// chkPeekTree_Checked and chkPeekTree_UnChecked apply the same rule when the pin changes.
        /// </summary>
        private void expLeft_Collapsed(object sender, RoutedEventArgs e)
        {
            HideLeftTree_BeginStoryboard.Storyboard.Begin();
            settings.expLeftExpanded = false;
            GrowResultsGridLeft_BeginStoryboard1.Storyboard.Begin();
        }
        private void expLeft_Expanded(object sender, RoutedEventArgs e)
        {
            TabState = 4;
            settings.expLeftExpanded = true;
            ShowLeftTree_BeginStoryboard.Storyboard.Begin();
            if (chkPeekTree.IsChecked == true)
            {
                ShrinkResultsGridLeft_BeginStoryboard.Storyboard.Begin();
            }
        }
        private void chkPeekTree_Checked(object sender, RoutedEventArgs e)
        {
            if (expLeft.IsExpanded)
                ShrinkResultsGridLeft_BeginStoryboard.Storyboard.Begin();
        }
        private void chkPeekTree_UnChecked(object sender, RoutedEventArgs e)
        {
            GrowResultsGridLeft_BeginStoryboard1.Storyboard.Begin();
        }
        /// <summary>
        /// Adds the selected file to the peek-tree playlist. An empty file name from GetFileInfo
        /// means no selection, and nothing is added.
        /// </summary>
        private void PeekTreePlayListAdd()
        {
            SelectedRow selectedRow = GetFileInfo();
            if (selectedRow.sFilenameOnly.Length == 0)
            {
                return;
            }
            ptH.AddPlaylistItem(selectedRow.sSourceFilename.ToString(), selectedRow.sFolder.ToString());
        }
        /// <summary>
        /// Records the current transfer path first, then rebuilds the recent transfer paths branch
        /// of the peek tree.
        /// </summary>
        private void PeekTreePathsAdd()
        {
            ptH.AddXferPathItem(settings.strTransferPath);
            ptH.BuildPeekTreeRecentXferPaths();
        }
        /// <summary>
        /// Adds the selected file's full path and name to the recently transferred items. Does
        /// nothing when no file is selected.
        /// </summary>
        private void PeekTreeTransferedFileAdd()
        {
            SelectedRow selectedRow = GetFileInfo();

            if (selectedRow.sFilenameOnly.Length == 0)
            {
                return;
            }

            ptH.AddRecentTransferedFileItem(selectedRow.sFullPath, "", selectedRow.sFilenameOnly, "");
        }
        /// <summary>
        /// Adds five fixed TreeItemFolder entries, all at the top level of treeLibrary. The first
        /// has its folder image collapsed, and the other four have their add and library icons
        /// hidden.
        /// </summary>
        private void PeekTreeFill()
        {
            TreeItemFolder tf = new TreeItemFolder();
            tf.label.Content = "Korra Library";
            tf.imgFolder.Visibility = Visibility.Collapsed;
            treeLibrary.Items.Add(tf);

            TreeItemFolder ti = new TreeItemFolder();
            ti.label.Content = "Air Bending";
            ti.imgTreeAdd.Visibility = Visibility.Hidden;
            ti.imgLibrary.Visibility = Visibility.Hidden;
            treeLibrary.Items.Add(ti);

            TreeItemFolder ti1 = new TreeItemFolder();
            ti1.label.Content = "Water Bending";
            ti1.imgTreeAdd.Visibility = Visibility.Hidden;
            ti1.imgLibrary.Visibility = Visibility.Hidden;
            treeLibrary.Items.Add(ti1);

            TreeItemFolder ti2 = new TreeItemFolder();
            ti2.label.Content = "Earth Bending";
            ti2.imgTreeAdd.Visibility = Visibility.Hidden;
            ti2.imgLibrary.Visibility = Visibility.Hidden;
            treeLibrary.Items.Add(ti2);

            TreeItemFolder ti3 = new TreeItemFolder();
            ti3.label.Content = "Fire Bending";
            ti3.imgTreeAdd.Visibility = Visibility.Hidden;
            ti3.imgLibrary.Visibility = Visibility.Hidden;
            treeLibrary.Items.Add(ti3);
        }
        private void treePeektree_KeyDown(object sender, KeyEventArgs e)
        {
        }
        private void treePeektree_KeyUp(object sender, KeyEventArgs e)
        {
            // Space toggles playback and is marked handled so it goes no further. Other keys are
            // ignored.
            switch (e.Key)
            {
                case Key.Space:
                    TransportStartStop();
                    e.Handled = true;
                    break;
            }
        }
        private void treePeektree_MouseDown(object sender, MouseButtonEventArgs e)
        {
            TabState = 4;
        }
        private void treePeektree_MouseUp(object sender, MouseButtonEventArgs e)
        {
        }
        private void treePeektree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
        }
        private void treePlaylist_KeyUp(object sender, KeyEventArgs e)
        {
            // Return refills the results through FillResults(true, 0), and Up and Down rerun the
            // selection handler and are marked handled. F6 and Right are matched but do nothing.
            switch (e.Key)
            {
                case Key.F6:
                    break;
                case Key.Space:
                    TransportStartStop();
                    e.Handled = true;
                    break;
                case Key.Return:
                    FillResults(true, 0);
                    break;
                case Key.Up:
                    treePeektreeItemSelectedHandlerD();
                    e.Handled = true;
                    break;
                case Key.Down:
                    treePeektreeItemSelectedHandlerD();
                    e.Handled = true;
                    break;
                case Key.Right:
                    break;
            }
        }
        private void TransportStartStop()
        {
            // Toggles pause/play only when a stream is loaded. When sFileWithoutRegionName is set,
            // the row is built from that path instead of the current selection, so the toggle
            // targets that file. The level meters are zeroed in every case.
            if (_SoundPlayer.Stream != 0)
            {
                Bass.BASS_ChannelIsActive(_SoundPlayer.Stream);
                SelectedRow ri = sFileWithoutRegionName.Length == 0 ? GetFileInfo() : new SelectedRow();
                if (sFileWithoutRegionName.Length != 0)
                {
                    ri.sFolder = System.IO.Path.GetDirectoryName(sFileWithoutRegionName);
                    ri.sSourceFilename = System.IO.Path.GetFileName(sFileWithoutRegionName);
                }
                _SoundPlayer.TogglePausePlay(ri.sFullPath);
            }
            meterLeft.Value = 0;
            meterRight.Value = 0;
        }
        private void treePeektree_SelectedItemChanged(object sender, RoutedEventArgs e)
        {
        }
        private void mnuActDeact_Click(object sender, RoutedEventArgs e)
        {
            HideMainMenu_BeginStoryboard.Storyboard.Begin();
            // When activated, this deactivates, switches the menu text to the activate label and
            // checks the trial: 0 days left disables the main features, and fewer than 15 shows a
            // reminder. Otherwise it starts the activation program from the application folder.
            // EnableRaisingEvents must be set for Exited to fire and reach p_Exited.
            if (isActivated)
            {
                TurboActivate.Deactivate(false);
                this.isActivated = false;
                this.ShowTrial(true);

                int trialDaysRemaining = TurboActivate.TrialDaysRemaining();

                if (trialDaysRemaining == 0)
                {
                    //main window features disabled
                    DisableAppFeatures();
                }
                else if (trialDaysRemaining < 15)
                {
                    ShowMessageBox(true, "You have " + trialDaysRemaining + " days remaining to evaluate ElveZo!!\r\nSend an email to support@vendor.example\r\nfor an bonus 14 day extension if you have not already.", false);
                }
            }
            else
            {
                // start the activation app; when it exits and the product is activated, re-enable the features
                Process p = new Process()
                {
                    StartInfo = new ProcessStartInfo() { FileName = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath), "TurboActivate.exe") },
                    EnableRaisingEvents = true
                };
                p.Exited += new EventHandler(p_Exited);
                p.Start();
            }
        }
        /// <summary>
        /// Process.Exited is raised off the UI thread, so the re-enable work is sent through the
        /// window's Dispatcher. The handler unsubscribes first, and nothing changes if the product
        /// is still not activated.
        /// </summary>
        public void p_Exited(object sender, EventArgs e)
        {
            Process p = (Process)sender;
            p.Exited -= new EventHandler(p_Exited);

            if (TurboActivate.IsActivated())
            {
                this.Dispatcher.Invoke(new TAIsActivatedDelegate(this.TAIsActivated));
            }
        }
        /// <summary>
        /// Runs on the UI thread. Marks the product as activated, restores the controls
        /// DisableAppFeatures turned off and sets the menu to the deactivate label.
        /// </summary>
        void TAIsActivated()
        {
            this.isActivated = true;
            this.ReEnableAppFeatures();
            this.ShowTrial(false);
        }
        void ShowTrial(bool show)
        {
            mnuActDeact.Header = show ? "Activate License...." : "Deactive License....";
        }
        /// <summary>
        /// Disables the details, results and browser grids and the left expander, dims the window
        /// to 0.3 and shows the expired dialog modally. Keyboard.Focus runs only after that dialog
        /// closes, and if the dialog can't be shown the main window is closed instead.
        /// </summary>
        void DisableAppFeatures()
        {
            dgdDetails.IsEnabled = false;
            dataGridResults.IsEnabled = false;
            dgdBrowser.IsEnabled = false;
            expLeft.IsEnabled = false;
            this.Opacity = 0.3;

            try
            {
                WindowExpired wndExp = new WindowExpired();
                wndExp.ShowDialog();
                Keyboard.Focus(wndExp);
            }
            catch (Exception)
            {
                this.Close();
            }
        }
        /// <summary>
        /// Reverses exactly the five changes DisableAppFeatures makes.
        /// </summary>
        void ReEnableAppFeatures()
        {
            dgdDetails.IsEnabled = true;
            dataGridResults.IsEnabled = true;
            dgdBrowser.IsEnabled = true;
            expLeft.IsEnabled = true;
            this.Opacity = 1;
        }
        /// <summary>
        /// While the peek tree has focus, chkContinue is dimmed to 0.4 and TabState is set to 4.
        /// LostFocus restores full opacity.
        /// </summary>
        private void treePeekTree_GotFocus(object sender, RoutedEventArgs e)
        {
            TabState = 4;
            chkContinue.Opacity = 0.4;
        }
        private void treePeekTree_LostFocus(object sender, RoutedEventArgs e)
        {
            chkContinue.Opacity = 1;
        }
        void dataGridResults_MouseOver(object sender, System.Windows.Input.MouseEventArgs e)
        {
        }
        /// <summary>
        /// When paused, the selected file is started anew through Play. Both mixer channels then
        /// return to position 0 (the second only in split stereo), and a zoomed waveform is shown
        /// in full.
        /// </summary>
        void RetriggerPlayback()
        {
            //restart playback because the new file audio format might be different.
            if (_SoundPlayer._IsPaused)
            {
                SelectedRow ri = GetFileInfo();
                _SoundPlayer.Play(ri.sFullPath);
            }
            BassMix.BASS_Mixer_ChannelSetPosition(_SoundPlayer.Stream, 0);
            if (_SoundPlayer._IsSplitStereo)
            {
                BassMix.BASS_Mixer_ChannelSetPosition(_SoundPlayer.Stream2, 0);
            }
            if (_zoomed)
            {
                UnZoomWaveformFull();
            }
        }
        #endregion
    }
}
