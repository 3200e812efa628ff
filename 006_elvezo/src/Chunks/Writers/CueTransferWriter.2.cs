/*
 * Reads the chunk layout of a WAV or AIFF file in Open and stores new cue, LIST and smpl chunks
 * back into that same file in Write. Open records the cue chunk, an adtl LIST chunk, a parsed smpl
 * chunk (WAV) and a COMM chunk (AIFF), plus every chunk in file order, where the cue sits and
 * whether it is the final chunk. Write uses that state to choose a path. Append adds a cue after
 * the last chunk when the file has none, Replace overwrites a cue that is the file's last chunk,
 * and in every other case the file is copied chunk by chunk into a temporary file that then takes
 * the original's place. Write needs a successful Open first, because it relies on the open flag,
 * fileName, the WAV header and chunkList that Open fills. Clear, which Close and Dispose also
 * call, resets that state for the next file.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using elvezo.Helper;
namespace elvezo.Chunks.Writers
{
    /// <summary>
    /// Holds the state for one file between Open and Write; each Open starts by clearing whatever
    /// the previous file left behind.
    /// </summary>
    public class CueTransferWriter : IDisposable
    {
        /// <summary>
        /// Set only when Open succeeds and empty otherwise; Write and the private helpers use it to
        /// choose between WAV and AIFF handling.
        /// </summary>
        private String fileName;
        /// <summary>
        /// Block size in bytes used when copying the sample data body in Write, so the whole audio
        /// body is never held in memory at once.
        /// </summary>
        private const int READ_SIZE = 196608;
        /// <summary>
        /// Prefix used in log and exception messages.
        /// </summary>
        private const string className = "CueTransferWriter";
        #region Variables
        /// <summary>
        /// Cue chunk found by Open, or null when the file has none.
        /// </summary>
        CueChunk cue;
        LISTChunk bradavan;
        SMPLChunk smpl;
        /// <summary>
        /// Position of the cue chunk in chunkList, or -1 when there is none; Open compares it with
        /// the chunk count to set last.
        /// </summary>
        int index;
        /// <summary>
        /// True once Open finds a cue chunk; while it is false, Write may take the Append path.
        /// </summary>
        bool exists;
        /// <summary>
        /// True when the cue chunk is the final chunk of the file, which lets Write use Replace and
        /// cut the file at the old cue's start.
        /// </summary>
        bool last;
        /// <summary>
        /// Set only at the very end of a successful Open; Write returns false while it is unset.
        /// </summary>
        bool open;
        /// <summary>
        /// True when an adtl LIST was read by Open or passed to Write; while it is true, neither
        /// Append nor Replace is used.
        /// </summary>
        bool isListExist;
        bool isSmplExist;
        /// <summary>
        /// WAV header captured by Open; its wBlockAlign decides the chunk alignment used in Append
        /// and Replace.
        /// </summary>
        WAVHDR wav;
        /// <summary>
        /// Filled only from AIFF files, when a COMM chunk with a non-empty body is read.
        /// </summary>
        CommChunk comm;
        /// <summary>
        /// Every chunk Open kept, in file order; Append and Replace take its last entry for the end
        /// position and length of the file's final chunk.
        /// </summary>
        List<Chunk> chunkList;
        CueTransferWriterSource sourceType;
        #endregion
        #region Public methods and properties
        /// <summary>
        /// Get the file name opened
        /// </summary>
        public string FileName
        {
            get
            {
                return fileName;
            }
        }
        /// <summary>
        /// Default constructor
        /// </summary>
        public CueTransferWriter()
        {
            // The list must exist before Clear runs, because Clear empties it.
            chunkList = new List<Chunk>();
            Clear();
        }
        /// <summary>
        /// Clear all internal buffers
        /// </summary>
        public void Clear()
        {
            // Clear leaves wav and comm untouched; only the next Open overwrites them.
            fileName = "";
            sourceType = CueTransferWriterSource.UNKNOWN;
            cue = null;
            index = -1;
            last = false;
            exists = false;
            open = false;
            bradavan = null;
            isListExist = false;
            smpl = null;
            isSmplExist = false;
            chunkList.Clear();
        }
        /// <summary>
        /// Close file
        /// </summary>
        public void Close()
        {
            // Only resets state; no file handle stays open between calls, because Open closes its
            // reader before it returns.
            Clear();
        }
        /// <summary>
        /// Open input file to read
        /// </summary>
        /// <param name="fName">File name</param>
        public bool Open(string fName)
        {
            // Clearing first means a failed Open always leaves open false and fileName empty.
            Clear();
            // Names beginning with "http" are turned down before any attempt to reach the file.
            if (fName.StartsWith("http"))
                return false;
            // Only names that Utils accepts as WAV or AIFF go on; anything else returns false.
            if (!Utils.isWaveFile(fName) && !Utils.isAiffFile(fName))
                return false;
            // i counts the chunks added to chunkList, so index ends up as the cue's position in
            // that list.
            int i = 0;
            cue = null;
            int chunkCount;
            if (Utils.isWaveFile(fName))
            {
                WaveStreamReader stream = null;
                try
                {
                    using (stream = new WaveStreamReader(fName))
                    {
                        // Any file with FormatTag 3 makes Open fail; the log entry is written only
                        // when bits per sample is below 32.
                        if (stream.FormatTag == 3) // disable write cue for floating vary format files
                        {
                            if (stream.BitsPerSample < 32)
                                elvezo.Helper.Utils.LogWrite(LogEventType.Error, "ProcessingPerFileFinished: " + fName + "\twrong bits per sample=" + stream.BitsPerSample.ToString() + " for FormatTag=3 (IEEE floating-point)");
                            return false;
                        }
                        // Taken from the reader's list, which is the same list the loop below
                        // copies entry by entry.
                        chunkCount = stream.chunkList.Count;
                        // get original WAV header
                        wav = Utils.WaveHeaderFill(stream);
                        foreach (var ch in stream.chunkList)
                        {
                            // Signatures are compared in lower case, so any capitalisation of the
                            // four-character ID matches, including its trailing space.
                            if (ch.signature.ToLower().CompareTo("cue ") == 0)
                            {
                                cue = new CueChunk(ch);
                                index = i;
                                exists = true;
                            }
                            else
                            {
                                if (ch.signature.ToLower().CompareTo("list") == 0)
                                {
                                    // Only a LIST chunk whose body begins with adtl is kept as
                                    // bradavan; other LIST chunks are just added to chunkList.
                                    if (ch.InnerText.ToLower().StartsWith("adtl"))
                                    {
                                        bradavan = new LISTChunk(ch);
                                        isListExist = true;
                                    }
                                }
                                else
                                {
                                    if (ch.signature.ToLower().CompareTo("smpl") == 0)
                                    {
                                        smpl = new SMPLChunk(ch);
                                        // The smpl chunk is parsed right away; any exception from
                                        // Parse lands in the catch below and makes Open return
                                        // false.
                                        smpl.Parse();
                                        isSmplExist = true;
                                    }
                                    else
                                    {
                                        if (ch.signature.ToLower().CompareTo("data") == 0)
                                        {
                                            // The data chunk's length is replaced with the
                                            // reader's reported length, so the end of a final data
                                            // chunk computed in Append matches the reader.
                                            if (ch.len != stream.Length)
                                                ch.len = (int)stream.Length;
                                        }
                                    }
                                }
                            }
                            // Every chunk is added in file order, including the cue, LIST, smpl
                            // and data chunks.
                            chunkList.Add(ch);
                            i++;
                        }
                        // A file with one chunk or none is rejected, and open stays false.
                        if (chunkCount <= 1)
                            return false;
                        // Example: with chunks fmt, data, cue the cue index is 2 and the count is
                        // 3, so 2 + 1 == 3 sets last.
                        if ((index + 1) == chunkCount)
                            last = true;
                    }
                }
                catch
                {
                    // Any exception while reading returns false after the mark, and open stays
                    // false.
                    Utils.SetMark("CueTransferWriter: Read Error 3!", true);
                    return false;
                }
                finally
                {
                    // The reader is closed again here even though the using block has already
                    // disposed of it.
                    if (stream != null)
                        stream.Close();
                }
            }
            else
            {
                if (Utils.isAiffFile(fName))
                {
                    BinaryReader reader = null;
                    long size = 0;
                    try
                    {
                        using (reader = new BinaryReader(new FileStream(fName, FileMode.Open, FileAccess.Read)))
                        {
                            // The file length bounds every header and body read in the chunk walk
                            // below.
                            size = reader.BaseStream.Length;
                            // The first four bytes are read as characters up to the first zero
                            // byte and must spell FORM.
                            Byte[] b = reader.ReadBytes(4);
                            StringBuilder sb = new StringBuilder();
                            for (int j = 0; j < b.Length; j++)
                            {
                                if (b[j] == 0)
                                    break; // break at null string terminator
                                sb.Append(System.Convert.ToChar(b[j]).ToString());
                            }
                            String signature = sb.ToString();
                            if (signature.ToUpper().CompareTo("FORM") != 0)
                            {
                                Utils.SetMark("CueTransferWriter: File have wrong structure or corrupted! " + Path.GetFileName(fName), true);
                                return false;
                            }
                            // data length MUST be in big endian byte order [Avid Technology sample code]
                            UInt32 temp = reader.ReadUInt32();
                            // The FORM length is read only to step past it; the walk below is
                            // bounded by the actual file size.
                            UInt32 aifLen = Endian.SwapUInt32(temp);
                            b = reader.ReadBytes(4);
                            sb = new StringBuilder();
                            for (int j = 0; j < b.Length; j++)
                            {
                                if (b[j] == 0)
                                    break; // break at null string terminator
                                sb.Append(System.Convert.ToChar(b[j]).ToString());
                            }
                            signature = sb.ToString();
                            // Both the AIFF and AIFC form types are accepted.
                            if ((signature.ToUpper().CompareTo("AIFF") != 0) && (signature.ToUpper().CompareTo("AIFC") != 0))
                            {
                                Utils.SetMark("CueTransferWriter:  Not found AIFx chunk " + Path.GetFileName(fName), true);
                                return false; // AIFF chunk not found
                            }
                            /// Go though all subchunks
                            bool cont = true;
                            UInt32 len = 0;
                            do
                            {
                                // read chunk to memory and save position		
                                long pos = reader.BaseStream.Seek(0, SeekOrigin.Current);
                                // position keeps the offset of the chunk header and is stored in
                                // the Chunk; pos moves forward as the header fields are read.
                                long position = pos;
                                // check if end of file not reached
                                if (pos < size)
                                {
                                    // Each chunk is a 4-byte ID, a 4-byte big-endian length and
                                    // the body; each check of pos against size stops before
                                    // reading past the end.
                                    b = reader.ReadBytes(4);
                                    pos = pos + b.Length;
                                    if (pos < size)
                                    {
                                        sb = new StringBuilder();
                                        for (int j = 0; j < b.Length; j++)
                                        {
                                            if (b[j] == 0)
                                                break; // break at null string terminator
                                            sb.Append(System.Convert.ToChar(b[j]).ToString());
                                        }
                                        signature = sb.ToString();
                                        // data length MUST be in big endian byte order [Avid Technology sample code]
                                        temp = reader.ReadUInt32();
                                        len = Endian.SwapUInt32(temp);
                                        pos = pos + 4;
                                        if (pos < size)
                                        {
                                            // A body that would run past the end of the file is
                                            // not read and the chunk is not kept, yet its len
                                            // still moves pos on.
                                            if (pos + len <= size)
                                            {
                                                Byte[] d = reader.ReadBytes((int)len);
                                                // Zero-length chunks are left out of chunkList and
                                                // do not advance i.
                                                if (len != 0)
                                                {
                                                    Chunk ch = new Chunk(position, signature, d);
                                                    if (ch.signature.ToLower().CompareTo("cue ") == 0)
                                                    {
                                                        cue = new CueChunk(ch);
                                                        index = i;
                                                        exists = true;
                                                    }
                                                    else
                                                    {
                                                        if (ch.signature.ToLower().CompareTo("list") == 0)
                                                        {
                                                            if (ch.InnerText.ToLower().StartsWith("adtl"))
                                                            {
                                                                bradavan = new LISTChunk(ch);
                                                                isListExist = true;
                                                            }
                                                        }
                                                        else
                                                        {
                                                            if (ch.signature.ToLower().CompareTo("comm") == 0)
                                                            {
                                                                comm = new CommChunk(ch);
                                                            }
                                                        }
                                                    }
                                                    chunkList.Add(ch);
                                                    i++;
                                                }
                                            }
                                        }
                                    }
                                }
                                // pos moves past the body even when the chunk was skipped. The
                                // loop ends once pos reaches the file size. The IFF pad byte
                                // after an odd-length body is skipped as well.
                                pos += len + (len % 2);
                                // Example: a header at offset 12 with len 5 moves pos to 12 + 8 +
                                // 5 + 1 = 26, so the next header is read at offset 26.
                                if (pos >= size)
                                    cont = false;
                                else
                                    reader.BaseStream.Seek(pos, SeekOrigin.Begin);
                            } while (cont);
                        // Counted from chunkList, so skipped and zero-length chunks do not count
                        // toward the one-chunk minimum.
                        chunkCount = chunkList.Count;
                            if (chunkCount <= 1)
                                return false;
                            if ((index + 1) == chunkCount)
                                last = true;
                        }
                    }
                    catch
                    {
                        // Any exception while walking the AIFF returns false after the mark, and
                        // open stays false.
                        Utils.SetMark("CueTransferWriter: Read Error 1!", true);
                        return false;
                    }
                    finally
                    {
                        if (reader != null)
                            reader.Close();
                    }
                }
                else
                    throw new Exception(className + String.Format(".Open() implemented for WAV/AIFF files only!\r\n{0}", fName));
            }
            // Reached only after a full read of a WAV or AIFF file with more than one chunk.
            open = true;
            fileName = fName;
            return true;
        }
        /// <summary>
        /// Null when Open found no cue chunk, or after Clear.
        /// </summary>
        public CueChunk Cue
        {
            get
            {
                return cue;
            }
        }
        /// <summary>
        /// The adtl LIST read by Open, or the listChunk most recently passed to Write.
        /// </summary>
        public LISTChunk Bradavan
        {
            get
            {
                return bradavan;
            }
        }
        /// <summary>
        /// Set only from WAV files; for AIFF it stays null.
        /// </summary>
        public SMPLChunk Smpl
        {
            get
            {
                return smpl;
            }
        }
        /// <summary>
        /// Adds cueChunk to the end of the file in place. It cuts off any bytes past the last
        /// chunk's recorded end, pads that chunk to the alignment and patches its size field,
        /// writes the cue, then rewrites the total size at offset 4. It needs the non-empty
        /// chunkList that Open filled.
        /// </summary>
        private bool Append(Chunk cueChunk)
        {
            int cCount = chunkList.Count;
            // This local shadows the last field and holds the file's final chunk.
            Chunk last = chunkList[cCount - 1];
            // AIFF keeps 2; WAV uses the block align rounded up to even, so wBlockAlign 3 gives 4
            // and 6 stays 6.
            int aligment = 2;
            if (Utils.isWaveFile(fileName))
                aligment = (int)((wav.wBlockAlign % 2) != 0 ? wav.wBlockAlign + 1 : wav.wBlockAlign);
            bool isAiffFile = Utils.isAiffFile(fileName) ? true : false;
            FileStream f = null;
            BinaryWriter wr = null;
            Int64 fs = 0;
            try
            {
                // End of the final chunk: its header offset, plus 8 header bytes, plus its body
                // length; any bytes after that are cut off.
                Int64 lastSize = (Int64)(last.position + 8 + last.len);
                using (f = new FileStream(fileName, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
                {
                    fs = f.Seek(0, SeekOrigin.End);
                    if (lastSize < fs)
                        f.SetLength(lastSize);
                    f.Seek(0, SeekOrigin.End);
                    using (wr = new BinaryWriter(f))
                    {
                        // Example: alignment 4 and last.len 10 leave a remainder of 2, so pad is
                        // 2, the size field at last.position + 4 becomes 12, and two zero bytes go
                        // at the end.
                        if ((last.len % aligment) > 0) // add trailing zeroes to align
                        {
                            int pad = (int)(aligment - (last.len % aligment));
                            Byte[] bPad = new Byte[pad];
                            for (int i = 0; i < pad; i++)
                                bPad[i] = 0;
                            int newLen = (int)(last.len + pad);
                            // AIFF lengths are written big-endian; the 2-byte alignment adds a
                            // pad byte whenever the last chunk's length is odd.
                            wr.Seek((int)last.position + 4, SeekOrigin.Begin);
                            if (isAiffFile)
                                wr.Write(Endian.SwapUInt32((uint)newLen));
                            else
                                wr.Write(newLen);
                            // The file was cut to the end of the last body, so the pad bytes
                            // follow that body directly.
                            wr.Seek(0, SeekOrigin.End); // go to the end of file
                            wr.Write(bPad); // add trailing zeroes plus 1 zero
                        }
                        // The cue gets the same alignment value as the file before its length is
                        // read for the header.
                        cueChunk.aligment = aligment;
                        cueChunk.Align(0);
                        // For AIFF the header is written here with a big-endian length; for WAV,
                        // Save writes the whole chunk.
                        if (isAiffFile)
                        {
                            // data length MUST be in big endian byte order [Avid Technology sample code]
                            UInt32 tmp = Endian.SwapUInt32((uint)cueChunk.len);
                            StringBuilder sb = new StringBuilder(cueChunk.signature);
                            // The first four characters of the signature become the ID; a shorter
                            // signature throws and ends in the catch.
                            for (int i = 0; i < 4; i++)
                                wr.Write(Convert.ToByte(sb[i]));
                            wr.Write(tmp);
                            wr.Write(cueChunk.data);
                        }
                        else
                            cueChunk.Save(wr);
                        // Total size minus the 8 bytes of ID and size field goes at offset 4,
                        // little-endian for WAV and big-endian for AIFF; a 1000-byte file gets
                        // 992.
                        fs = wr.Seek(0, SeekOrigin.End);
                        wr.Seek(4, SeekOrigin.Begin);
                        if (isAiffFile)
                            wr.Write(Endian.SwapUInt32((uint)(fs - 8)));
                        else
                            wr.Write((uint)(fs - 8)); // chunk size
                    }
                }            

    }
            catch
            {
                Utils.SetMark("cue: Couldn't Append!", true);
                return false;
            }
            finally
            {
                // Both streams have already been disposed of by their using blocks; these calls
                // close them again.
                if (f != null)
                    f.Close();
                if (wr != null)
                    wr.Close();
            }
            return true;
        }

        /// <summary>
        /// Called only when the old cue is the file's final chunk. It cuts the file at that chunk's
        /// header, which drops the old cue entirely, then writes the new cue at the end and updates
        /// the total size at offset 4. Unlike Append, it does not pad the chunk before it.
        /// </summary>
        private bool Replace(Chunk cueChunk)
        {
            int cCount = chunkList.Count;
            // Because Write calls this only when last is true, this final entry is the old cue
            // chunk.
            Chunk last = chunkList[cCount - 1];
            int aligment = 2;
            if (Utils.isWaveFile(fileName))
                aligment = (int)((wav.wBlockAlign % 2) != 0 ? wav.wBlockAlign + 1 : wav.wBlockAlign);
            bool isAiffFile = Utils.isAiffFile(fileName) ? true : false;
            FileStream f = null;
            BinaryWriter wr = null;
            Int64 fs = 0;
            try
            {
                using (f = new FileStream(fileName, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
                {
                    // Cutting at the old cue's header offset removes both its header and its body.
                    f.SetLength((long)last.position);
                    using (wr = new BinaryWriter(f))
                    {
                        cueChunk.aligment = aligment;
                        cueChunk.Align(0);  // add trailing zeroes if file size is odd
                        wr.Seek(0, SeekOrigin.End);
                        if (isAiffFile)
                        {
                            // data length MUST be in big endian byte order [Avid Technology sample code]
                            UInt32 tmp = Endian.SwapUInt32((uint)cueChunk.len);
                            StringBuilder sb = new StringBuilder(cueChunk.signature);
                            for (int i = 0; i < 4; i++)
                                wr.Write(Convert.ToByte(sb[i]));
                            wr.Write(tmp);
                            wr.Write(cueChunk.data);
                        }
                        else
                            cueChunk.Save(wr);
                        // Same total-size update as in Append: file length minus 8 at offset 4, in
                        // the byte order of the format.
                        fs = wr.Seek(0, SeekOrigin.End);
                        wr.Seek(4, SeekOrigin.Begin);
                        if (isAiffFile)
                            wr.Write(Endian.SwapUInt32((uint)(fs - 8)));
                        else
                            wr.Write((uint)(fs - 8));
                    }
                }
            }

            catch
            {
                // Failures here return false with no mark or log entry.
                return false;
            }
            finally
            {
                if (f != null)
                    f.Close();
                if (wr != null)
                    wr.Close();
            }
            return true;
        }
        /// <summary>
        /// Save chunk to opened file
        /// </summary>
        /// <param name="cueChunk">Cue chunk to save</param>
        /// <param name="listChunk">List chunk to save</param>
        /// <param name="smplChunk">Smpl chunk to save</param>
        /// <returns>True if successfull</returns>
        public bool Write(Chunk cueChunk, Chunk listChunk=null, Chunk smplChunk=null)
        {
            // Needs a successful Open. cueChunk may be null: WAV files are then still rebuilt with
            // the given smpl and LIST chunks, while AIFF returns false further down.
            if (!open)
            {
                return false;
            }
            // Names that are neither WAV nor AIFF return true without writing anything.
            if (!Utils.isWaveFile(fileName) && !Utils.isAiffFile(fileName))
                return true;
            try
            {
                FileInfo fi = new FileInfo(fileName);
                // A locked file triggers a warning and returns false; a read-only attribute is
                // cleared so the file can be rewritten or replaced.
                if (Utils.IsFileLocked(fileName))
                {
                    Utils.ShowMessage(LogEventType.Warning, "Marker Writing Error: 1", "Sorry, This file is locked by another process. Try again after it's releas ed.", null, null);
                    return false;
                }
                if (fi.IsReadOnly)
                    fi.IsReadOnly = false;
            }
            catch (Exception ex)    
            {
                elvezo.Helper.Utils.LogWrite(LogEventType.Error, className + String.Format(": Couldn't set writable attribute for file {0}\n{1}", Path.GetFileName(fileName), ex.ToString()));
                return false;
            }
            // A LIST passed in replaces bradavan and sets isListExist, which on its own forces the
            // full rebuild below.
            if (listChunk != null)
            {
                bradavan = new LISTChunk(listChunk);
                isListExist = true;
            }
            if (cueChunk != null)
            {
                // Append is used only when there is no cue, no adtl LIST from the file or the
                // arguments, and no smpl to write; for AIFF the smpl argument is ignored. Example:
                // a WAV holding only fmt and data, with smplChunk null, takes this path.
                if (!exists && !isListExist && (smplChunk == null || Utils.isAiffFile(fileName)))
                {
                    return Append(cueChunk);
                }
                // Replace is used when the existing cue is the final chunk, under the same LIST
                // and smpl conditions; anything else falls through to the full rebuild.
                if (last && !isListExist && (smplChunk == null || Utils.isAiffFile(fileName)))
                {
                    return Replace(cueChunk);
                }
            }
            // Full rebuild: a new file is written to a temporary path with the matching extension
            // and then takes the original's name.
            bool isAiffFile = Utils.isAiffFile(fileName) ? true : false;
            BinaryWriter writer = null;
            String tempFile = isAiffFile ? Path.ChangeExtension(elvezo.Helper.Utils.GetTempFileName(), ".aif") : Path.ChangeExtension(elvezo.Helper.Utils.GetTempFileName(), ".wav");
            Chunk dataFormat = null;	// 'ixml' is stored here
            if (!isAiffFile) // create new WAV file
            {
                // Offset returned by DataHeaderdWrite, handed later to WaveDataHeaderLengthdWrite
                // so the data and RIFF lengths can be patched.
                int dataChunkPosition = 0;
                // Bytes written for chunks other than the data body, each counted as len + 8, plus
                // any pad byte after the data.
                int totalLength = 0;
                WaveStreamReader stream = null;
                try
                {
                    using (writer = new BinaryWriter(File.Open(tempFile, FileMode.Create)))
                    {
                        using (stream = new WaveStreamReader(fileName))
                        {
                            // The header is read fresh from the file here; the wav captured by
                            // Open is not used on this path.
                            WAVHDR w = Utils.WaveHeaderFill(stream);
                            // Same rule as in Append: block align rounded up to the next even
                            // number.
                            int aligment = (int)((w.wBlockAlign % 2) != 0 ? w.wBlockAlign + 1 : w.wBlockAlign);
                            if (cueChunk != null)
                            {
                                cueChunk.aligment = aligment;
                                cueChunk.Align(0);
                            }
                            // save top WAV header
                            Utils.WaveHeaderdWrite(writer, w);
                            // Insert any additional chunks
                            uint dataLen = 0;
                            foreach (Chunk ch in stream.chunkList)
                            {
                                // The cue, adtl LIST, smpl and fmt chunks from the source are left out.
                                // The header writer writes fmt again, and the new smpl, cue and
                                // LIST chunks are appended after the copy.
                                if ((ch.signature.ToLower().CompareTo("cue ") != 0) && !((ch.signature.ToLower().CompareTo("list") == 0) && ch.InnerText.ToLower().StartsWith("adtl")) && (ch.signature.ToLower().CompareTo("smpl") != 0) && (ch.signature.ToLower().CompareTo("fmt ") != 0))
                                {
                                    if (ch.signature.ToLower().CompareTo("data") == 0)
                                    {
                                        // The data header is written where data sits in the source
                                        // order; the body is then streamed from stream.Read in
                                        // READ_SIZE blocks until a read returns 0.
                                        dataChunkPosition = Utils.DataHeaderdWrite(writer, w);
                                        // Copy main data
                                        int read;
                                        Byte[] data = new Byte[READ_SIZE];
                                        while ((read = stream.Read(data, 0, READ_SIZE)) > 0)
                                        {
                                            writer.Write(data, 0, read);
                                            dataLen += Convert.ToUInt32(read);
                                        }
                                        // Sample data of odd length gets one zero pad byte, and
                                        // the pad byte is included in totalLength, not in dataLen.
                                        if ((dataLen % 2) != 0) // add this for PROTOOLS compatibility
                                        {
                                            byte zerobyte = 0x00;
                                            writer.Write(zerobyte);
                                            totalLength++;
                                        }
                                    }
                                    else
                                    {
                                        // The ixml chunk is held back and written last, after the
                                        // cue and LIST chunks.
                                        if (ch.signature.ToLower().CompareTo("ixml") == 0)
                                        {
                                            dataFormat = ch;
                                        }
                                        else
                                        {
                                            // r64m chunks are dropped; every other kept chunk is
                                            // aligned, saved and counted as len + 8.
                                            if (ch.signature.ToLower().CompareTo("r64m") != 0)
                                            {
                                                ch.Align(aligment);
                                                ch.Save(writer);
                                                totalLength += (ch.len + 8);
                                            }
                                        }
                                    }
                                }
                            }
                            // The source reader is closed before the extra chunks are written and
                            // long before the original is deleted.
                            stream.Close();
                            stream = null;
                            // At the end append saved chunks
                            if ((smplChunk != null) && (smplChunk.len > 36))
                            {
                                smplChunk.Align(aligment);
                                smplChunk.Save(writer);
                                totalLength += (smplChunk.len+8);
                            }
                            // The cue is written only when its body is longer than 4 bytes; it was
                            // already aligned above.
                            if ((cueChunk != null) && (cueChunk.len > 4))
                            {
                                cueChunk.Save(writer);
                                totalLength += (cueChunk.len + 8);
                            }
                            // bradavan comes from Open or from the listChunk argument, and is
                            // written only when its body is longer than 4 bytes.
                            if (isListExist && (bradavan.len > 4))
                            {
                                bradavan.Align(aligment);
                                bradavan.Save(writer);
                                totalLength += (bradavan.len + 8);
                            }
                            if (dataFormat != null)
                            {
                                dataFormat.Align(aligment);
                                dataFormat.Save(writer);
                                totalLength += (dataFormat.len + 8);
                            }
                            // sub adds the extension bytes of the format header: cbSize 22 gives
                            // 24, and 0 stays 0.
                            int sub = w.cbSize;
                            if (sub > 0)
                                sub += 2;
                            // Example: dataLen 1000 with totalLength 0 and sub 0 gives 1000 + 44 -
                            // 8 = 1036 as the RIFF size.
                            Utils.WaveDataHeaderLengthdWrite(writer, (uint)(dataLen+44-8L + totalLength + sub), dataLen, dataChunkPosition);
                        }
                        writer.Close();
                        writer = null;
                    }
                    if (stream != null)
                        stream.Close();
                    // The original is opened in append mode and closed again before deletion; if
                    // it cannot be opened for writing, this throws into the catch.
                    using (System.IO.FileStream fs = File.Open(fileName, FileMode.Append, FileAccess.Write))
                    {
                        fs.Close();
                    }
                    // Between Delete and Move the original name does not exist; a failing Move
                    // leaves only the temporary file.
                    File.Delete(fileName);
                    File.Move(tempFile, fileName);
                }

                catch (Exception ex)
                {
                    elvezo.Helper.Utils.LogWrite(LogEventType.Warning, "CueTransferWriter: Couldn't add cue to file" + Path.GetFileName(fileName) + "\n" + ex.ToString());
                    return false;
                }
                finally
                {
                    if (stream != null)
                        stream.Close();
                    if (writer != null)
                        writer.Close();
                    // The temporary file is deleted only when both files exist, which after a
                    // successful Move never holds, since tempFile is gone by then.
                    if (File.Exists(tempFile) && File.Exists(fileName))
                    {
                        try
                        {
                            File.Delete(tempFile);
                        }
                        catch (Exception ex)
                        {
                            elvezo.Helper.Utils.LogWrite(LogEventType.Warning, "CueTransferWriter: Couldn't delete temp. file " + tempFile + "\n" + ex.ToString());
                        }
                    }
                }
            }
            else // Copy all file chunks into new one
            {
                BinaryReader reader = null;
                Int64 size = 0;
                // AIFF is always rebuilt in full. It needs the cue; without a listChunk the
                // label list read by Open is written, if there is one.
                if (cueChunk == null)
                    return false;
                try
                {
                    // This writer is not in a using block; the code below and the finally block
                    // close it.
                    writer = new BinaryWriter(File.Open(tempFile, FileMode.Create));
                    using (reader = new BinaryReader(new FileStream(fileName, FileMode.Open, FileAccess.Read)))
                    {
                        size = reader.BaseStream.Length;
                        Byte[] b = reader.ReadBytes(4);
                        StringBuilder sb = new StringBuilder();
                        for (int k = 0; k < b.Length; k++)
                        {
                            if (b[k] == 0)
                                break; // break at null string terminator
                            sb.Append(System.Convert.ToChar(b[k]).ToString());
                        }
                        string signature = sb.ToString();
                        if (signature.ToUpper().CompareTo("FORM") != 0)
                        {
                            return false;
                        }
                        // The FORM size is copied as read and then overwritten once the new length
                        // is known.
                        UInt32 temp = reader.ReadUInt32();
                        UInt32 aifLen = Endian.SwapUInt32(temp);
                        // The FORM ID, size and form type are copied to the output before the
                        // chunks.
                        writer.Write(b);
                        writer.Write(temp);

                        b = reader.ReadBytes(4);
                        sb = new StringBuilder();
                        for (int k = 0; k < b.Length; k++)
                        {
                            if (b[k] == 0)
                                break; // break at null string terminator
                            sb.Append(System.Convert.ToChar(b[k]).ToString());
                        }
                        signature = sb.ToString();
                        if ((signature.ToUpper().CompareTo("AIFF") != 0) && (signature.ToUpper().CompareTo("AIFC") != 0))
                        {
                            return false;
                        }
                        writer.Write(b);
                        // Go though all subchunks
                        bool cont = true;
                        UInt32 len = 0;
                        do
                        {
                            // read chunk to memory and save position		
                            long position = reader.BaseStream.Seek(0, SeekOrigin.Current);
                            // check if end of file not reached
                            if (position < size)
                            {
                                // Same header walk as in Open: a 4-byte ID and a 4-byte big-endian
                                // length, each checked against the file size.
                                b = reader.ReadBytes(4);
                                position = position + b.Length;
                                if (position < size)
                                {
                                    sb = new StringBuilder();
                                    for (int k = 0; k < b.Length; k++)
                                    {
                                        if (b[k] == 0)
                                            break; // break at null string terminator
                                        sb.Append(System.Convert.ToChar(b[k]).ToString());
                                    }
                                    signature = sb.ToString();
                                    temp = reader.ReadUInt32();
                                    len = Endian.SwapUInt32(temp);
                                    position = position + 4;
                                    if (position < size)
                                    {
                                        if ((position + len) <= size)
                                        {
                                            // Sound chunk, and any other kept chunk over 4 MiB
                                            if (signature.ToUpper().CompareTo("SSND") == 0 || (len > (4 * 1024 * 1024) &&
                                                signature.ToUpper().CompareTo("CUE ") != 0 && signature.ToUpper().CompareTo("LIST") != 0))
                                            {
                                                // Header copied as read, then the body is streamed
                                                // through the buffer instead of being read whole.
                                                writer.Write(b);
                                                writer.Write(temp);

                                                int d;
                                                int read = READ_SIZE;
                                                UInt32 dataLen = 0;
                                                Byte[] data = new Byte[READ_SIZE];
                                                // The body is copied in blocks of at most
                                                // READ_SIZE. The last read is limited to the bytes
                                                // left, so copying stops at the stated length.
                                                read = (int)((len - read > 0) ? (uint)read : len);
                                                // Example: len 500000 with READ_SIZE 196608 reads
                                                // 196608, 196608 and then the remaining 106784
                                                // bytes.
                                                while ((d = reader.Read(data, 0, read)) > 0)
                                                {
                                                    writer.Write(data, 0, d);
                                                    dataLen += (uint)d;
                                                    if (dataLen >= len)
                                                        break;
                                                    read = (int)(((len - dataLen) >= read) ? (uint)read : (len - dataLen));
                                                }
                                                // After an odd-length body the one pad byte is read
                                                // and copied as well.
                                                writer.Write(reader.ReadBytes((int)(len % 2)));
                                            }
                                            else
                                            {
                                                // Old CUE and LIST chunks larger than 4 MiB are
                                                // skipped and left out of the output.
                                                if (len > (4 * 1024 * 1024))
                                                {
                                                    // Seeking past the body and its pad byte leaves the
                                                    // stream at the next header.
                                                    reader.BaseStream.Seek(len + (len % 2), SeekOrigin.Current);
                                                }
                                                else
                                                {
                                                    // Smaller chunks are read whole with their pad byte;
                                                    // every CUE and LIST chunk is dropped, adtl or not,
                                                    // and all others are copied unchanged.
                                                    Byte[] d = reader.ReadBytes((int)len);
                                                    Byte[] pad = reader.ReadBytes((int)(len % 2));
                                                    if ((signature.ToUpper().CompareTo("CUE ") != 0) && (signature.ToUpper().CompareTo("LIST") != 0))
                                                    {
                                                        writer.Write(b);
                                                        writer.Write(temp);
                                                        writer.Write(d);
                                                        writer.Write(pad);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            // position is the body's start here, so adding len gives its end; it
                            // only decides when to stop, since the stream has already passed the
                            // body.
                            position += len;
                            if (position >= size)
                                cont = false;
                        } while (cont);
                        // The reader is closed here and again in the finally block.
                        reader.Close();
                    }
                    // write list and cue chunk at the end of file
                    if (listChunk == null)
                        listChunk = bradavan;
                    // Each appended chunk's length field is rounded up to even, and a zero byte
                    // follows an odd body; len 13 writes size 14, the 13 body bytes and one zero.
                    int lenToAligment, odd;
                    // With no listChunk argument and no bradavan, no LIST chunk is written.
                    if (listChunk != null)
                    {
                        lenToAligment = listChunk.len;
                        odd = lenToAligment % 2;
                        if (odd != 0)
                            lenToAligment = lenToAligment + 1;
                        StringBuilder cLlistId = new StringBuilder(listChunk.signature);
                        // The first four characters of the signature are written as single bytes
                        // to form the ID.
                        for (int k = 0; k < 4; k++)
                            writer.Write(Convert.ToByte(cLlistId[k]));
                        writer.Write(Endian.SwapUInt32((UInt32)lenToAligment));
                        writer.Write(listChunk.data);
                        if (odd != 0) // sign odd chunk
                        {
                            byte tempB = 0x00; // and write 1 byte
                            writer.Write(tempB);
                        }
                    }
                    // The cue chunk is always written on this path, after any LIST.
                    lenToAligment = cueChunk.len;
                    odd = lenToAligment % 2;
                    if (odd != 0)
                        lenToAligment = lenToAligment + 1;
                    StringBuilder cId = new StringBuilder(cueChunk.signature);
                    for (int k = 0; k < 4; k++)
                        writer.Write(Convert.ToByte(cId[k]));
                    writer.Write(Endian.SwapUInt32((UInt32)lenToAligment));
                    writer.Write(cueChunk.data);
                    if (odd != 0) // sign odd chunk
                    {
                        byte tempB = 0x00; // and write 1 byte
                        writer.Write(tempB);
                    }
                    // Example: a finished 2000-byte output gets 1992, big-endian, at offset 4.
                    UInt32 len_ = (uint)writer.Seek(0, SeekOrigin.End);
                    len_ -= 8;
                    writer.Seek(4, SeekOrigin.Begin);
                    writer.Write(Endian.SwapUInt32(len_));
                    writer.Close();
                    writer = null;
                    if (reader != null)
                        reader.Close();
                    // Same delete-then-move replacement as on the WAV path.
                    File.Delete(fileName);
                    File.Move(tempFile, fileName);
                }

                catch
                {
                    // Any failure returns false with no log entry; the finally block removes the
                    // temporary file when the original is still there.
                    return false;
                }
                finally
                {
                    if (reader != null)
                        reader.Close();
                    if (writer != null)
                        writer.Close();
                    if (File.Exists(tempFile) && File.Exists(fileName))
                    {
                        try
                        {
                            File.Delete(tempFile);
                        }
                        catch (Exception ex)
                        {
                            elvezo.Helper.Utils.LogWrite(LogEventType.Warning, "CueTransferWriter: Couldn't delete temporary file " + tempFile + "\n" + ex.Message);
                        }
                    }
                }
            }
            return true;
        }

        #endregion

        /// <summary>
        /// Closes the reader (same as Close)
        /// </summary>
        void IDisposable.Dispose()
        {
            // Same as Close; there is no open file to release.
            Close();
        }
    }
}
