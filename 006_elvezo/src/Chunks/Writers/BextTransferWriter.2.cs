/*
 * Reads a WAV or AIFF file's chunks to find or build a BEXT chunk. It lets callers fill that chunk
 * from a sound record or from the selected results, then rewrites the file with the new BEXT. Open
 * parses the file, keeps its chunks in chunkList and records where BEXT sits. For a WAV file
 * without BEXT, Open seeds the fields from iXML. Write refuses to run unless Open succeeded; it
 * rebuilds the whole file in a temporary file with the new BEXT placed before the copied chunks,
 * optionally adds a rebuilt iXML at the end, and then replaces the original. Clear resets the
 * parsed state, and Close and Dispose only call it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using elvezo.Chunks.Readers;
using elvezo.Database;
using elvezo.Database.Domain.Entities;
using elvezo.Helper;

namespace elvezo.Chunks.Writers
{
    /// <summary>
    /// Holds the state of one opened file between Open and Write. An instance can be reused for
    /// another file, since Open calls Clear before parsing.
    /// </summary>
    public class BextTransferWriter : IDisposable
    {
        #region - fields -

        /// <summary>
        /// Set only at the end of a successful Open and emptied by Clear; Write uses it both as the
        /// source path and as the path that gets replaced.
        /// </summary>
        private string fileName;
        /// <summary>
        /// Block size in bytes for streaming WAV audio data, AIFF SSND data and large kept AIFF
        /// chunks, so these are never read into memory whole.
        /// </summary>
        private const int READ_SIZE = 196608;
        /// <summary>
        /// Set by Write from the file type checks; ENCODED marks a file type that Write refuses.
        /// </summary>
        private BextWriterSource sourceType;
        private const string className = "BextTransferWriter";

        /// <summary>
        /// Current BEXT chunk: the one found by Open, or a fresh one when none was found. Write
        /// replaces it with a copy of the chunk it is given. It is null after Clear, so Bext,
        /// FillFromSound and FillFromResults need a prior Open.
        /// </summary>
        private BextChunk bext;
        /// <summary>
        /// Position of BEXT among the kept chunks, -1 when none was found; for chunks fmt, bext,
        /// data it is 1.
        /// </summary>
        private int index;
        /// <summary>
        /// True when Open found a BEXT chunk, or when it built one from iXML values.
        /// </summary>
        private bool exists;
        /// <summary>
        /// True when BEXT is the final kept chunk, e.g. index 2 of 3 chunks; also set when a BEXT
        /// built from iXML is appended.
        /// </summary>
        private bool last;

        /// <summary>
        /// Set only when Open runs to its end; Write logs an error and returns false while it is
        /// false.
        /// </summary>
        private bool open;
        /// <summary>
        /// Filled by Open for WAV files only. Clear does not reset it or the COMM chunk below, so
        /// they can still hold values from an earlier file.
        /// </summary>
        private WAVHDR wav;
        /// <summary>
        /// COMM chunk of an AIFF file, taken by Open when the file has one.
        /// </summary>
        private CommChunk comm;
        /// <summary>
        /// Chunks Open kept, in file order; for AIFF, chunks of length zero are left out.
        /// </summary>
        private List<Chunk> chunkList;


        /// <summary>
        /// The five record field names read by FillFromSound and FillFromResults; CheckFieldInList
        /// accepts the same names.
        /// </summary>
        private static string[] bextfileds = { "description", "originator", "original_date", "originator_ref", "timecode" };

        #endregion

        public string FileName { get { return fileName; } }
        /// <summary>
        /// When true, Write appends an iXML chunk that carries the BEXT values; set to true by the
        /// constructor.
        /// </summary>
        public bool isIxmlWriteable { get; set; }
        /// <summary>
        /// When false, Write drops ID3 chunks from the rewritten file; set to true by the
        /// constructor.
        /// </summary>
        public bool isId3Writeable { get; set; }
        /// <summary>
        /// Only stored here; nothing in this class reads it.
        /// </summary>
        public bool isLocalCloud { get; set; }

        #region - ctor and cleanup -

        /// <summary>
        /// The list is created before Clear is called, because Clear empties it.
        /// </summary>
        public BextTransferWriter(bool _isLocalCloud)
        {
            chunkList = new List<Chunk>();
            isIxmlWriteable = isId3Writeable = true;
            Clear();
            isLocalCloud = _isLocalCloud;
        }

        /// <summary>
        /// Returns to the not-opened state. The writeable flags, isLocalCloud, wav and comm are
        /// left as they are.
        /// </summary>
        public void Clear()
        {
            fileName = "";
            sourceType = BextWriterSource.UNKNOWN;

            bext = null;
            index = -1;      //  индекс
            last = false;  //  последний chunk в файле
            exists = false; //  chunk в файле найден           
            open = false;
            chunkList.Clear();
        }

        /// <summary>
        /// Open and Write close their readers and writers before they return, so Close only has
        /// parsed state to reset.
        /// </summary>
        public void Close()
        {
            Clear();
        }

        /// <summary>
        /// Returns false for URLs, for files that are neither WAV nor AIFF, on read or structure
        /// errors, and for files with fewer than two kept chunks. The open flag is set only when it
        /// returns true.
        /// </summary>
        public bool Open(string fName)
        {
            // This check comes before Clear, so a rejected URL leaves any earlier opened state in
            // place.
            if (fName.StartsWith("http")) { return false; }

            Clear();
            bool isIxmlExists = false;
            iXmlChunk ixml = null;

            if (!Utils.isWaveFile(fName) && !Utils.isAiffFile(fName)) { return false; }

            int i = 0;
            int size;

            //----------------------------------------------------------------
            bext = new BextChunk();

            // WAV chunks come from WaveStreamReader. Signatures are compared ignoring case, and if
            // a file has several BEXT chunks, the last one seen wins for both bext and index.
            if (Utils.isWaveFile(fName))
            {
                WaveStreamReader reader = null;
                try
                {
                    using (reader = new WaveStreamReader(fName))
                    {
                        // Taken before the loop; it matches chunkList.Count afterwards, because
                        // every chunk in the reader's list is added.
                        size = reader.chunkList.Count;
                        wav = Utils.WaveHeaderFill(reader);

                        foreach (Chunk c in reader.chunkList)
                        {
                            if (c.signature.ToLower().CompareTo("bext") == 0)
                            {
                                bext = new BextChunk(c);
                                index = i;
                                exists = true;
                            }
                            else if (c.signature.ToLower().CompareTo("ixml") == 0)
                            {
                                ixml = new iXmlChunk(c);
                                isIxmlExists = true;
                            }
                            else if (c.signature.ToLower().CompareTo("data") == 0) { c.len = (int)reader.Length; }

                            // Every WAV chunk is kept, including the data chunk, whose len was
                            // just set to the reader's Length.
                            chunkList.Add(c);
                            i++;
                        }

                        // A file with one chunk or none is rejected; the using block still
                        // disposes the reader, and open stays false.
                        if (size <= 1) { return false; }

                        // With no BEXT, index is -1, so this can only match when size is 0, which
                        // was already rejected; last then stays false.
                        if (index + 1 == size) { last = true; }
                    }
                }
                catch
                {
                    // Any exception while reading ends in a mark and false; the partly filled
                    // chunkList is kept until the next Clear.
                    Utils.SetMark("BextTransferWriter: Read Error 3!", true, false);
                    return false;
                }
                finally { if (reader != null) reader.Close(); }

            }
            else if (Utils.isAiffFile(fName))
            {
                // AIFF is parsed by hand. Its lengths are big-endian, while BinaryReader reads
                // little-endian, so each length goes through Endian.SwapUInt32.
                BinaryReader br = null;
                long fileLength = 0;
                string id;
                uint tuintIN;
                uint chunkLength;
                try
                {
                    // The file is opened for reading only; nothing is written to it here.
                    using (br = new BinaryReader(new System.IO.FileStream(fName, System.IO.FileMode.Open, System.IO.FileAccess.Read)))
                    {
                        fileLength = br.BaseStream.Length;
                        //------   form chunk  -------
                        byte[] formIDB = br.ReadBytes(4);
                        // Each 4-byte ID becomes a string one byte per character, stopping at the
                        // first zero byte; the bytes F, O, R, M give "FORM".
                        System.Text.StringBuilder formID = new System.Text.StringBuilder();
                        for (int s = 0; s < formIDB.Length; s++)
                        {
                            if (formIDB[s] == 0) { break; }
                            formID.Append(Convert.ToChar(formIDB[s]).ToString());
                        }
                        id = formID.ToString();
                        // Compared ignoring case, so "form" is accepted as well.
                        if (id.ToUpper().CompareTo("FORM") != 0)   //not a FORM type
                        {
                            Utils.SetMark("BextTransferWriter: File have wrong structure or corrupted! " + System.IO.Path.GetFileName(fName), true, false);
                            return false;
                        }

                        // The FORM length is big-endian, hence the swap.
                        uint formLen = br.ReadUInt32(); //  AIFx chunk len
                        uint formLength = Endian.SwapUInt32(formLen);

                        byte[] typeIDB = br.ReadBytes(4);
                        System.Text.StringBuilder typeID = new System.Text.StringBuilder();
                        for (int s = 0; s < typeIDB.Length; s++)
                        {
                            if (typeIDB[s] == 0) { break; }
                            typeID.Append(Convert.ToChar(typeIDB[s]).ToString());
                        }
                        id = typeID.ToString();
                        if ((id.ToUpper().CompareTo("AIFF") != 0) && (id.ToUpper().CompareTo("AIFC") != 0))
                        {
                            Utils.SetMark("BextTransferWriter:  Not found AIFx chunk " + System.IO.Path.GetFileName(fName), true, false);
                            return false;
                        }

                        // Despite its name, eof stays true while more chunks are to be read and
                        // becomes false at the end of the file.
                        bool eof = true;
                        chunkLength = 0;
                        do
                        {
                            // Each pass starts from the real stream position, so a pad byte
                            // skipped in the previous pass is already behind it.
                            long posStart = br.BaseStream.Seek(0, SeekOrigin.Current);
                            long posReadStart = posStart;
                            if (posStart < fileLength)
                            {
                                //----  get ckunk ID  ----
                                byte[] chunkIDB = br.ReadBytes(4);
                                posStart += chunkIDB.Length;
                                if (posStart < fileLength)
                                {
                                    System.Text.StringBuilder chunkID = new System.Text.StringBuilder();
                                    for (int s = 0; s < chunkIDB.Length; s++)
                                    {
                                        if (chunkIDB[s] == 0) { break; }
                                        chunkID.Append(Convert.ToChar(chunkIDB[s]).ToString());
                                    }
                                    id = chunkID.ToString();

                                    //----  get ckunk length  ----
                                    tuintIN = br.ReadUInt32();
                                    // Swapped from big-endian. The original 4 bytes in tuintIN are
                                    // not kept here, unlike in Write, which copies them back
                                    // unchanged.
                                    chunkLength = Endian.SwapUInt32(tuintIN);
                                    posStart += 4;      //  skip System.UInt32    chunk length = 4 bytes

                                    // A chunk is read only when it fits in the file. Example: with
                                    // fileLength 1000, a header ending at 900 and length 200,
                                    // nothing is read, posStart reaches 1100, and the loop stops.
                                    if (posStart < fileLength && posStart + chunkLength <= fileLength)
                                    {
                                        byte[] data = br.ReadBytes((int)chunkLength);
                                        // Odd-length chunks are followed by one pad byte, skipped
                                        // here so the next pass starts on a chunk header; a length
                                        // of 7 reads 7 bytes and then 1.
                                        br.ReadBytes((int)(chunkLength % 2));
                                        // Zero-length chunks are neither added nor counted in i,
                                        // so index counts kept chunks only.
                                        if (chunkLength != 0)
                                        {
                                            // posReadStart is the offset of the chunk's ID, i.e.
                                            // the start of its 8-byte header.
                                            Chunk c = new Chunk(posReadStart, id, data);

                                            if (c.signature.ToLower().CompareTo("bext") == 0)
                                            {
                                                bext = new BextChunk(c);
                                                index = i;
                                                exists = true;
                                            }
                                            else if (c.signature.ToLower().CompareTo("ixml") == 0)
                                            {
                                                ixml = new iXmlChunk(c);
                                                isIxmlExists = true;
                                            }
                                            else if (c.signature.ToLower().CompareTo("comm") == 0)
                                            {
                                                comm = new CommChunk(c);
                                            }

                                            chunkList.Add(c);
                                            i++;
                                        }
                                    }
                                }
                            }
                            // posStart ends at start + 8 + chunkLength, without the pad byte; it
                            // serves only the end-of-file test below.
                            posStart += chunkLength;

                            // Ending the loop this way also stops it after an ID or length that
                            // runs past the end of the file.
                            if (posStart >= fileLength)
                            {
                                eof = false;        //  break both do and for
                            }
                        }
                        while (eof);
                        //----------------------------    
                        size = chunkList.Count;
                        // The same rules as for WAV: fewer than two kept chunks fail, and last is
                        // set only when BEXT is the final kept chunk.
                        if (size <= 1) { return false; }
                        if (index + 1 == size) { last = true; }
                    }
                }
                catch
                {
                    Utils.SetMark("BextTransferWriter: Read Error 1!", true, false);
                    return false;
                }
                finally
                {
                    if (br != null) br.Close();
                }

            }
            else throw new Exception(className + String.Format(".Open() implemented for WAV/AIFF files only!\r\n{0}", fName));

            //  fill values from iXml
            if (!exists)
            {
                //  set filename without extension if bext isn't exist
                bext.Description = Path.GetFileNameWithoutExtension(fName);

                // The iXML fallback applies to WAV only; an AIFF file without BEXT keeps only the
                // description taken from the file name.
                if (isIxmlExists && Utils.isWaveFile(fName))
                {
                    bool isChanged = false;
                    uint uintTime = 0;
                    bool uintcheck = false;

                    if (ixml.BWF_Description.Length > 0)
                    {
                        bext.Description = ixml.BWF_Description;
                        isChanged = true;
                    }
                    if (ixml.BWF_Orig_Date.Length > 0)
                    {
                        bext.OriginationDate = ixml.BWF_Orig_Date;
                        isChanged = true;
                    }
                    if (ixml.BWF_Orig_Time.Length > 0)
                    {
                        bext.OriginationTime = ixml.BWF_Orig_Time;
                        isChanged = true;
                    }
                    // Each time reference value must parse as UInt32, or it is ignored. These two
                    // values do not set isChanged, so on their own they do not cause BEXT to be
                    // appended.
                    if (ixml.BWF_TimeReferenceHigh.Length > 0)
                    {
                        uintcheck = UInt32.TryParse(ixml.BWF_TimeReferenceHigh, out uintTime);
                        if (uintcheck) { bext.TimeReferenceHigh = uintTime; }
                    }
                    if (ixml.BWF_TimeReferenceLow.Length > 0)
                    {
                        uintcheck = UInt32.TryParse(ixml.BWF_TimeReferenceLow, out uintTime);
                        if (uintcheck) { bext.TimeReferenceLow = uintTime; }
                    }
                    if (ixml.BWF_Originator_Ref.Length > 0)
                    {
                        bext.OriginatorReference = ixml.BWF_Originator_Ref;
                        isChanged = true;
                    }
                    if (ixml.BWF_Originator.Length > 0)
                    {
                        bext.Originator = ixml.BWF_Originator;
                        isChanged = true;
                    }
                    if (ixml.BWF_Coding_History.Length > 0)
                    {
                        bext.CodingHistory = ixml.BWF_Coding_History;
                        isChanged = true;
                    }

                    // The built BEXT is appended at the end of chunkList, which is why last
                    // becomes true, while index stays -1.
                    if (isChanged)          //  if fields are changed we do update:
                    {
                        exists = true;
                        chunkList.Add(bext);
                        last = true;
                    }
                }
            }
            //-----------------
            open = true;
            // The path is stored only on success, so a failed Open leaves fileName empty.
            fileName = fName;
            return true;
        }

        #endregion

        public BextChunk Bext { get { return bext; } }


        /// <summary>
        /// The name is lower-cased and spaces become underscores before matching, so "Original
        /// Date" and "originator ref" give true and "title" gives false. A null name throws from
        /// ToLower.
        /// </summary>
        public static bool CheckFieldInList(string fieldName)
        {
            bool flag = false;
            // Only the five names listed in bextfileds match; any other name leaves flag false.
            switch (fieldName.ToLower().Replace(" ", "_"))
            {
                case "description": flag = true; break;
                case "original_date": flag = true; break;
                case "originator": flag = true; break;
                case "originator_ref": flag = true; break;
                case "timecode": flag = true; break;
            }
            return flag;
        }

        /// <summary>
        /// Rebuilds the opened file with bextChunk as its BEXT. It throws for a null chunk and
        /// returns false when nothing was opened, the type is unsupported, the read-only attribute
        /// cannot be cleared, or copying fails.
        /// </summary>
        public bool Write(Chunk bextChunk, bool isChangedOrNameDuplicated)
        {
            if (bextChunk == null) { throw new ArgumentNullException("bextChunk"); }

            if (!open)
            {
                Utils.LogWrite(LogEventType.ERROR, className + ": try to write chunk in not opened file " + System.IO.Path.GetFileName(fileName));
                return false;
            }

            // The type is decided again from fileName; any other extension is logged and refused
            // before anything is touched.
            if (Utils.isWaveFile(fileName)) sourceType = BextWriterSource.WAVE;
            else if (Utils.isAiffFile(fileName)) sourceType = BextWriterSource.AIFF;
            else
            {
                sourceType = BextWriterSource.ENCODED;
                Utils.LogWrite(LogEventType.ERROR, className + ": unsupported file type: " + Path.GetExtension(fileName));
                return false;
            }
            // The copy replaces bext, so after Write the Bext property shows the values that were
            // written, including the changes made below.
            bext = new BextChunk(bextChunk);

            string tempFile, origFile;
            bool isAIFF;
            BinaryWriter bw;
            origFile = fileName;
            try
            {
                // The read-only attribute is cleared first, because the original is deleted and
                // replaced once the copy is finished.
                FileInfo file = new FileInfo(fileName);
                if (file.IsReadOnly) { file.IsReadOnly = false; }
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.ERROR, className + string.Format(": Couldn't set writable attribute for file {0}\n{1}", Path.GetFileName(fileName), ex.ToString()));
                return false;
            }

            //------------------------
            isAIFF = Utils.isAiffFile(origFile);

            bw = null;

            // The temporary name comes from Utils; only its extension is set to match the format.
            tempFile = System.IO.Path.ChangeExtension(Utils.GetTempFileName(), (isAIFF ? ".aif" : ".wav"));
            //----------------------
            #region wav

            if (!isAIFF) //   WAV
            {
                DateTime dtOperation = DateTime.Now;

                int dataChunkSize = 0;
                int chunkSize = 0;  //   общий размер всех чанков
                WaveStreamReader reader = null;
                try
                {
                    using (bw = new BinaryWriter(File.Open(tempFile, FileMode.Create)))
                    {
                        Chunk ixmlChunk = null;
                        using (reader = new WaveStreamReader(origFile))
                        {
                            // Trimming CodingHistory happens in the WAV path only.
                            bext.CodingHistory = bext.CodingHistory.Trim();

                            //  must be changed after conversion!!!
                            if (isChangedOrNameDuplicated)
                            {
                                // When the sound was changed or its name duplicated, UMID and
                                // OriginatorReference are emptied before writing; the AIFF path
                                // does the same.
                                bext.UMID = "";
                                bext.OriginatorReference = "";
                            }

                            //----------  copy WAVE header -----------
                            WAVHDR hdr = Utils.WaveHeaderFill(reader);
                            // The block alignment is rounded up to an even value: 3 becomes 4, and
                            // 4 stays 4. It is then used for BEXT, every copied chunk and iXML.
                            int align = (int)(((hdr.wBlockAlign % 2) != 0) ? hdr.wBlockAlign + 1 : hdr.wBlockAlign);
                            bext.aligment = align;
                            // The new BEXT is aligned and written right after the header, before
                            // any original chunk.
                            bext.Align(0);
                            Utils.WaveHeaderdWrite(bw, hdr);

                            bext.Save(bw);
                            // chunkSize adds up the bytes after the header: each chunk's len plus
                            // its 8-byte ID and length.
                            chunkSize += bext.len + 8;
                            UInt32 tuint = 0;
                            foreach (Chunk c in reader.chunkList)
                            {
                                // The old bext is skipped because the new one was already written
                                // right after the header. Only the new bext size is counted in chunkSize.
                                if (c.signature.ToLower().CompareTo("bext") == 0) { continue; }

                                // The fmt chunk from the list is not copied; the format written to
                                // the new file comes only from hdr.
                                if (c.signature.ToLower().CompareTo("fmt ") == 0) { continue; }

                                if (c.signature.ToLower().CompareTo("data") == 0)
                                {
                                    // The value returned for the data header is kept for the final
                                    // length write; the audio is then copied in READ_SIZE blocks,
                                    // and tuint counts the bytes.
                                    dataChunkSize = Utils.DataHeaderdWrite(bw, hdr);

                                    byte[] block = new byte[READ_SIZE];

                                    int got;
                                    while ((got = reader.Read(block, 0, READ_SIZE)) > 0)
                                    {
                                        bw.Write(block, 0, got);
                                        tuint += Convert.ToUInt32(got);
                                    }
                                    // RIFF chunks are word aligned. An odd data length gets one
                                    // zero pad byte, and chunkSize then includes the pad in the RIFF
                                    // size.
                                    if ((tuint % 2) != 0)  //добавляем 0 в конце нечетного блока данных
                                    {
                                        byte b = 0; bw.Write(b); chunkSize += 1;
                                    }
                                    continue;
                                }
                                // Old iXML and aXML chunks are dropped; iXML is rebuilt below from
                                // the BEXT values.
                                if ((c.signature.ToLower().CompareTo("ixml") == 0) || (c.signature.ToLower().CompareTo("axml") == 0)) { continue; }

                                // ID3 chunks are copied only while isId3Writeable is true.
                                if ((c.signature.ToLower().CompareTo("id3 ") == 0) && (!isId3Writeable)) { continue; }
                                // Each kept chunk is aligned with the same even value as BEXT
                                // before it is saved.
                                c.Align(align);
                                c.Save(bw);
                                chunkSize += c.len + 8;     //  size plus chunk header
                            }

                            //--------------
                            if (isIxmlWriteable)
                            {
                                // Find matches the exact signature "iXML", case-sensitive, unlike
                                // the loop above. When it finds none, a new empty iXmlChunk is
                                // used; either way, BWF_Add merges in the BEXT values.
                                ixmlChunk = reader.chunkList.Find(x => x.signature == "iXML");
                                iXmlChunk xml = ixmlChunk != null ? new iXmlChunk(ixmlChunk) : new iXmlChunk();
                                xml.BWF_Add(bext);

                                xml.Align(align);
                                xml.Save(bw);   //add ixml chunk
                                chunkSize += xml.len + 8;   //  don't forget iXML chunk name
                            }
                            //--------------
                            reader.Close();
                            reader = null;

                            // When cbSize is nonzero, the extra format bytes are counted plus 2;
                            // cbSize 22 gives 24, and 0 gives 0.
                            int addLen = hdr.cbSize;
                            if (addLen > 0) { addLen = addLen + 2; }
                            // The RIFF size is 36 header bytes plus the audio bytes, the other
                            // chunks and the extension. Example: tuint 1000, chunkSize 700 and
                            // addLen 0 give 1736.
                            Utils.WaveDataHeaderLengthdWrite(bw, (UInt32)(44 - 8 + tuint + chunkSize + addLen), tuint, dataChunkSize);
                        }
                        bw.Close();
                        bw = null;
                    }

                    if (reader != null) reader.Close();
                    //----  replace temp file with dest wave  ------------
                    File.Delete(origFile);
                    // The original is deleted first and the temporary file is moved into its
                    // place; an error between these two steps leaves only the temporary file.
                    File.Move(tempFile, origFile);
                }
                catch (Exception ex)
                {
                    Utils.LogWrite(LogEventType.WARNING, className + ": Couldn't add chunk to file" + Path.GetFileName(origFile) + "\n" + ex.ToString());
                    return false;
                }
                finally
                {
                    if (reader != null) { reader.Close(); }
                    if (bw != null) { bw.Close(); }
                    // If the move did not happen, the temporary file still exists and is removed
                    // here, but kept when the original is already gone. Any error while deleting
                    // it is only logged.
                    if (File.Exists(tempFile) && File.Exists(origFile))
                    {
                        try { File.Delete(tempFile); }
                        catch (Exception ex2)
                        {
                            Utils.LogWrite(LogEventType.WARNING, className + ": Couldn't delete temp. file " + tempFile + "\n" + ex2.ToString());

                        }
                    }
                }

                return true;
            }

            #endregion

            //-------------
            #region aiff

            BinaryReader br = null;
            long fileLength = 0;
            try
            {
                // This writer is not in a using block; on an early return or an exception it is
                // closed in the finally block below.
                bw = new BinaryWriter(File.Open(tempFile, FileMode.Create));

                iXmlChunk ixml = null;

                using (br = new BinaryReader(new System.IO.FileStream(origFile, System.IO.FileMode.Open, System.IO.FileAccess.Read)))
                {
                    fileLength = br.BaseStream.Length;
                    //-------FORM chunk
                    byte[] formIDB = br.ReadBytes(4);
                    System.Text.StringBuilder formID = new System.Text.StringBuilder();
                    for (int s = 0; s < formIDB.Length; s++)
                    {
                        if (formIDB[s] == 0) { break; }
                        formID.Append(Convert.ToChar(formIDB[s]).ToString());
                    }


                    string id = formID.ToString();
                    if (id.ToUpper().CompareTo("FORM") != 0)
                    {
                        //not a FORM type   
                        Utils.LogWrite(LogEventType.WARNING, className + ": File has wrong structure or corrupted " + Path.GetFileName(origFile));
                        return false;
                    }
                    uint formLen = br.ReadUInt32();
                    uint formLength = Endian.SwapUInt32(formLen);
                    // The FORM ID and its original length are copied as they are; the length is
                    // overwritten with the real size once all chunks are written.
                    bw.Write(formIDB);
                    bw.Write(formLen);

                    byte[] typeIDB = br.ReadBytes(4);

                    System.Text.StringBuilder typeID = new System.Text.StringBuilder();
                    for (int s = 0; s < typeIDB.Length; s++) { if (typeIDB[s] == 0) { break; } typeID.Append(Convert.ToChar(typeIDB[s]).ToString()); }
                    id = typeID.ToString();
                    //
                    if ((id.ToUpper().CompareTo("AIFF") != 0) && (id.ToUpper().CompareTo("AIFC") != 0))
                    {
                        //  file not have aiff_type chunk
                        Utils.LogWrite(LogEventType.WARNING, className + ": Not found AIFx chunk " + Path.GetFileName(origFile));
                        return false;
                    }
                    // The new BEXT directly follows the form type, so it is the first chunk in the
                    // rewritten AIFF.
                    bw.Write(typeIDB);
                    //--   first we copy BEXT
                    if (isChangedOrNameDuplicated)
                    {
                        bext.UMID = "";
                        bext.OriginatorReference = "";
                    }
                    // A BEXT len of 603 is written as 604, followed by one zero byte; a len of 602
                    // stays 602 with no pad.
                    int len = bext.len;
                    int tt = len % 2;
                    if (tt != 0) { len++; }         //  chunks must be aligned @2, size of second chunk measured in bytes, so we must increase chunk size by 1

                    // The signature's first four characters are written one byte each, so the
                    // signature needs at least four characters.
                    System.Text.StringBuilder bextIDW = new System.Text.StringBuilder(bext.signature);
                    for (int s = 0; s < 4; s++)
                    {
                        bw.Write(Convert.ToByte(bextIDW[s]));
                    }
                    // The length is written big-endian, and it is the padded length, not bext.len.
                    bw.Write(Endian.SwapUInt32((uint)len));
                    bw.Write(bext.data);
                    if (tt != 0) { byte null_align = 0x00; bw.Write(null_align); }   //if aligment not need, we add nothing;
                                                                                     //--------
                    bool eof = true;
                    uint chunkLength = 0;
                    do
                    {
                        // The walk over the chunks follows the same position and end-of-file rules
                        // as in Open.
                        long posStart = br.BaseStream.Seek(0, SeekOrigin.Current);
                        if (posStart < fileLength)
                        {
                            //----  get ckunk ID  ----
                            byte[] chunkIDB = br.ReadBytes(4);
                            posStart += chunkIDB.Length;

                            if (posStart < fileLength)
                            {
                                System.Text.StringBuilder chunkID = new System.Text.StringBuilder();
                                for (int s = 0; s < chunkIDB.Length; s++) { if (chunkIDB[s] == 0) { break; } chunkID.Append(Convert.ToChar(chunkIDB[s]).ToString()); }
                                id = chunkID.ToString();

                                //----  get ckunk length  ----
                                uint tuintIN = br.ReadUInt32();
                                chunkLength = Endian.SwapUInt32(tuintIN);
                                posStart += 4;   //  skip System.UInt32    chunk length = 4 bytes

                                // A chunk that does not fit in the file is not copied, and the end
                                // test below then ends the loop.
                                if (posStart < fileLength && posStart + chunkLength <= fileLength)
                                {
                                    //  SSND, and any other chunk over 4 MB that is kept below, is copied in blocks
                                    if (id.ToUpper().CompareTo("SSND") == 0 || (chunkLength > 4194304 &&
                                        id.ToUpper().CompareTo("IXML") != 0 && id.ToUpper().CompareTo("AXML") != 0 &&
                                        id.ToUpper().CompareTo("BEXT") != 0 && (id.ToUpper().CompareTo("ID3 ") != 0 || isId3Writeable)))
                                    {
                                        bw.Write(chunkIDB);
                                        bw.Write(tuintIN);

                                        int got;
                                        int block_size = READ_SIZE;
                                        uint total = 0;
                                        byte[] block = new byte[READ_SIZE];

                                        // The first request is READ_SIZE for chunks longer than
                                        // that, and otherwise the whole chunk; a 1000-byte chunk
                                        // is read in one request of 1000.
                                        block_size = ((chunkLength - block_size) > 0) ? (int)READ_SIZE : (int)chunkLength;
                                        while ((got = br.Read(block, 0, block_size)) > 0)
                                        {
                                            bw.Write(block, 0, got);
                                            total += (uint)got;
                                            // Stops as soon as the chunk length is reached.
                                            // Without this the loop would go on copying the chunks
                                            // that follow, and the parser would then read from the
                                            // wrong position.
                                            if (total >= chunkLength) { break; }
                                            // Shrinks the last request to the bytes still owed, so
                                            // the copy stays inside the chunk. Example with
                                            // chunkLength 400000 and READ_SIZE 196608: after two
                                            // blocks total is 393216, so the third request is
                                            // 6784.
                                            block_size = (((chunkLength - total) >= block_size) ? block_size : (int)(chunkLength - total));
                                        }
                                        // The pad byte of an odd-length chunk is copied; for an
                                        // even length, zero bytes are read and written.
                                        bw.Write(br.ReadBytes((int)(chunkLength % 2)));
                                    }
                                    else
                                    {
                                        // Other chunks larger than 4 MB are ones not copied as
                                        // they are (see below); they are skipped rather than read
                                        // into memory.
                                        if (chunkLength > 4194304)    //  4M
                                        {
                                            br.BaseStream.Seek(chunkLength + (chunkLength % 2), SeekOrigin.Current);
                                        }
                                        else
                                        {
                                            // Small chunks are read whole with their pad byte;
                                            // both are written back only for chunks that are kept.
                                            byte[] data = br.ReadBytes((int)chunkLength);
                                            byte[] pad = br.ReadBytes((int)(chunkLength % 2));
                                            // The old iXML is kept in ixml so its other values
                                            // survive when the rebuilt iXML is written after the
                                            // loop.
                                            if (id.ToUpper().CompareTo("IXML") == 0)
                                            {
                                                //   not write old iXML - we use bext::IXML item
                                                Chunk c = new Chunk(0, id, data);
                                                ixml = new iXmlChunk(c);
                                            }
                                            else if (id.ToUpper().CompareTo("AXML") == 0)
                                            {
                                                //  удаляем старые XMP
                                            }
                                            else if (id.ToUpper().CompareTo("BEXT") == 0)
                                            {
                                                //  not write old bext - the new one is already written
                                            }
                                            else if ((id.ToUpper().CompareTo("ID3 ") == 0) && (!isId3Writeable))
                                            {
                                                //  not write old ID3 - we remove it
                                            }
                                            else
                                            {
                                                // Kept chunks are written with their original ID and
                                                // length bytes, so no byte swapping is needed.
                                                bw.Write(chunkIDB);
                                                bw.Write(tuintIN);
                                                bw.Write(data);
                                                bw.Write(pad);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        // posStart leaves out the pad byte, as in Open; it is used only to detect
                        // the end of the file.
                        posStart += chunkLength;
                        if (posStart >= fileLength) { eof = false; }
                    } while (eof);
                    //----------
                    br.Close();
                }
                //-------   the end of copping chunks

                //--------------
                if (isIxmlWriteable)
                {
                    // With no iXML in the file, a new one is created; either one is merged with
                    // the BEXT values and written as the last chunk, padded like BEXT.
                    if (ixml == null) { ixml = new iXmlChunk(); }
                    ixml.BWF_Add(bext);
                    int ilen = ixml.len;
                    int tmod = ilen % 2;
                    if (tmod != 0) { ilen++; }         //  chunks must be aligned @2, size of second chunk measured in bytes, so we must increase chunk size by 1

                    System.Text.StringBuilder ixmlIDW = new System.Text.StringBuilder(ixml.signature);
                    for (int s = 0; s < 4; s++)
                    {
                        bw.Write(Convert.ToByte(ixmlIDW[s]));
                    }
                    // The length is written big-endian, and it is the padded length.
                    bw.Write(Endian.SwapUInt32((uint)ilen));
                    bw.Write(ixml.data);
                    if (tmod != 0)
                    {
                        byte null_align = 0x00;
                        bw.Write(null_align);
                    }   //if aligment not need, we add nothing;
                }
                //-----------ixml aded
                uint fileSize = (uint)bw.Seek(0, SeekOrigin.End);  //  get pos in bytes - must be formLength + 8
                fileSize -= 8;  //  get RIFF size (include 'FORM'
                bw.Seek(4, SeekOrigin.Begin);  //  go to 'FORM' chunk chunk length
                bw.Write(Endian.SwapUInt32(fileSize));  //  write correct file size

                bw.Close();
                bw = null;
                if (br != null) { br.Close(); }
                // The replacement is the same as for WAV: the original is deleted, then the
                // temporary file is moved into its place.
                File.Delete(origFile);
                File.Move(tempFile, origFile);

                return true;

            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.WARNING, className + ": Couldn't add chunk to file " + Path.GetFileName(origFile) + "\n" + ex.ToString());
                return false;
            }
            finally
            {
                if (br != null) { br.Close(); }
                if (bw != null) { bw.Close(); }
                if (File.Exists(tempFile) && File.Exists(origFile))
                {
                    try { File.Delete(tempFile); }
                    catch (Exception ex2)
                    {
                        Utils.LogWrite(LogEventType.WARNING, className + ": Couldn't delete temporary file " + tempFile + "\n" + ex2.ToString());
                    }
                }
            }

            #endregion
        }

        /// <summary>
        /// Writes the current bext, e.g. after FillFromSound or FillFromResults changed it. The
        /// chunk passes through a Chunk and back into a new BextChunk inside Write.
        /// </summary>
        public bool Write(bool isChangedOrNameDuplicated)
        {
            Chunk c = new Chunk(bext);
            return Write(c, isChangedOrNameDuplicated);
        }


        #region fill/check fields

        /// <summary>
        /// Copies the five named fields from the record into bext, using "" for null values;
        /// "timecode" goes to OriginationTime. It always returns true and needs Open to have set
        /// bext.
        /// </summary>
        public bool FillFromSound(Sound sound)
        {
            foreach (String field in bextfileds)
            {
                // GetValue is called twice per field: once for the null test and once for the
                // text.
                string fv = (sound.GetValue(field) == null) ? ("") : sound.GetValue(field).ToString();
                if (field.Equals("description"))
                {
                    if (bext.Description != fv) { bext.Description = fv; }
                }
                else if (field.Equals("originator"))
                {
                    if (bext.Originator != fv) { bext.Originator = fv; }
                }
                else if (field.Equals("original_date"))
                {
                    if (bext.OriginationDate != fv) { bext.OriginationDate = fv; }
                }
                else if (field.Equals("originator_ref"))
                {
                    if (bext.OriginatorReference != fv) { bext.OriginatorReference = fv; }
                }
                else if (field.Equals("timecode"))
                {
                    if (bext.OriginationTime != fv) { bext.OriginationTime = fv; }
                }
            }
            return true;
        }

        /// <summary>
        /// Looks up the selected sounds of the results view by id. It returns true only if some
        /// field differed and was changed, and false when no sound matches, nothing differed, or an
        /// exception was shown as a message.
        /// </summary>
        public bool FillFromResults(long id)
        {
            bool isFilled = false;
            try
            {
                for (int i = 0; i < elvezo.ViewModels.Documents.ResultsViewModel.Instance.SelectedSounds.Count; i++)
                {
                    elvezo.ViewModels.SoundViewModel ssound = elvezo.ViewModels.Documents.ResultsViewModel.Instance.SelectedSounds[i];
                    // Every entry with a matching id is applied in list order, so with duplicate
                    // ids the last one's values remain.
                    if (ssound.id == id)
                    {
                        foreach (String field in bextfileds)
                        {
                            string fv = (ssound.GetValue(field) == null) ? ("") : ssound.GetValue(field).ToString();
                            if (field.Equals("description"))
                            {
                                if (bext.Description != fv) { isFilled = true; bext.Description = fv; }
                            }
                            else if (field.Equals("originator"))
                            {
                                if (bext.Originator != fv) { isFilled = true; bext.Originator = fv; }
                            }
                            else if (field.Equals("original_date"))
                            {
                                if (bext.OriginationDate != fv) { isFilled = true; bext.OriginationDate = fv; }
                            }
                            else if (field.Equals("originator_ref"))
                            {
                                if (bext.OriginatorReference != fv) { isFilled = true; bext.OriginatorReference = fv; }
                            }
                            else if (field.Equals("timecode"))
                            {
                                if (bext.OriginationTime != fv) { isFilled = true; bext.OriginationTime = fv; }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.ShowInfoMessage(LogEventType.ERROR, className, "Couldn't fill BEXT from database for id = " + id.ToString() + " " + ex.ToString());
                return false;
            }
            // isFilled records whether any field changed, not just whether a sound was found.
            return isFilled;
        }

        #endregion

        /// <summary>
        /// This is an explicit interface implementation, so it is reached through a using block or
        /// a cast to IDisposable; it only resets state through Close.
        /// </summary>
        void IDisposable.Dispose()
        {
            Close();
        }
    }
}
