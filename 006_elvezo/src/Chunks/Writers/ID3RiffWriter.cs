/*
 * Reads the chunk layout of a WAV or AIFF file and writes a new ID3v2 tag back into it as an "ID3
 * " chunk. Open must run first: it clears old state, records every chunk in file order, notes
 * where the ID3 chunk sits and whether it is the final chunk, and for WAV fills the header, all of
 * which Write relies on. Write picks one of three paths. Append adds a tag after the final chunk,
 * Replace overwrites a tag that is already last, and in any other case the whole file is rebuilt
 * into a temporary file that then takes the original's place. Tags of major version 4 or higher
 * are first converted by DowngradeTo23.
 */
using System;
using elvezo.Helper;
using System.IO;
using System.Collections.Generic;
using System.Text;
using AHD.ID3;
using AHD.ID3.Frames;
using AHD.ID3.Types;

namespace elvezo.Chunks.Writers
{
    /// <summary>
    /// Provides I/O functions for data, stored in WAV/AIFF files.
    /// For internal use only!
    /// </summary>
    public class ID3RiffWriter : IDisposable
    {
        #region Constants

        /// <summary>
        /// 1024 * 64 * 3 = 196608 bytes per read when audio or large chunk bodies are streamed
        /// during a rebuild.
        /// </summary>
        private const int READ_SIZE = 1024 * 64 * 3;

        #endregion
        #region Fields
        /// <summary>
        /// Zero-based position of the ID3 chunk within chunkList, or -1 when Open found none.
        /// </summary>
        private int index;
        /// <summary>
        /// Set by Open when an ID3 chunk is found. When it is false, Write can take the Append
        /// path.
        /// </summary>
        private bool exists;
        /// <summary>
        /// True when the ID3 chunk is the final recorded chunk, which lets Write use Replace
        /// instead of a full rebuild.
        /// </summary>
        private bool last;
        private string fName;
        /// <summary>
        /// Set only at the end of a successful Open. Write returns false while it is unset.
        /// </summary>
        private bool open;
        /// <summary>
        /// WAV header filled by Open and again during a WAV rebuild. Its block alignment decides
        /// the chunk alignment used when writing.
        /// </summary>
        private WAVHDR wav;
        /// <summary>
        /// Built from an AIFF COMM chunk while Open scans the file.
        /// </summary>
        private CommChunk comm;
        /// <summary>
        /// Prefix for log messages and exception text.
        /// </summary>
        private const string className = "ID3RiffWriter";
        /// <summary>
        /// Chunks in the order Open met them. Append and Replace treat its final entry as the
        /// logical end of the file.
        /// </summary>
        private List<Chunk> chunkList;
        /// <summary>
        /// Tag parsed from the ID3 chunk's bytes. It stays null when there is no chunk or the load
        /// does not return Result.OK.
        /// </summary>
        private ID3v2 id3v2;
        #endregion
        #region Properties
        /// <summary>
        /// Get/set flag to allow write BEXT chunk
        /// </summary>
        public bool isBextWriteable { get; set; }
        /// <summary>
        /// Get/set flag to allow write IXML chunk
        /// </summary>
        public bool isIxmlWriteable { get; set; }
        /// <summary>
        /// Get flag BEXT chunk exist or not
        /// </summary>
        public bool isBextExists
        {
            get
            {
                // Linear search with the signature lowercased, so "BEXT" and "bext" both match. It
                // gives false on an empty list, for example before Open or after Clear.
                return chunkList.Exists(delegate (Chunk x)
                {
                    return x.signature.ToLower() == "bext";
                });
            }
        }
        /// <summary>
        /// Get flag IXML chunk exist or not
        /// </summary>
        public bool isIxmlExists
        {
            get
            {
                // Same case-insensitive search as isBextExists. Write uses it together with
                // isIxmlWriteable to decide whether iXML would have to be dropped.
                return chunkList.Exists(delegate (Chunk x)
                {
                    return x.signature.ToLower() == "ixml";
                });
            }
        }
        /// <summary>
        /// Get flag AXML chunk exist or not
        /// </summary>
        public bool isAxmlExists
        {
            get
            {
                // Same search for AXML. Write does not read this property; the rebuild paths find
                // AXML by reading the source file again.
                return chunkList.Exists(delegate (Chunk x)
                {
                    return x.signature.ToLower() == "axml";
                });
            }
        }
        /// <summary>
        /// Get parsed ID3 tag
        /// </summary>
        public ID3v2 ID3v2
        {
            // Null until Open loads a tag successfully.
            get { return id3v2; }
        }
        /// <summary>
        /// Get all founded chunks in file
        /// </summary>
        public List<Chunk> ChunkList
        {
            // Returns the live list rather than a copy, so changing it changes which chunk Append
            // and Replace take as the last one.
            get { return chunkList; }
        }
        /// <summary>
        /// Get filename which parsing
        /// </summary>
        public string FileName
        {
            // Empty string after Clear.
            get { return fName; }
        }
        #endregion
        #region Constructor
        public ID3RiffWriter()
        {
            // The list must exist before Clear runs, because Clear empties it.
            chunkList = new List<Chunk>();
            Clear();
            // Both flags start true, so Write keeps BEXT and iXML chunks unless a caller turns a
            // flag off.
            isBextWriteable = isIxmlWriteable = true;
        }
        #endregion
        #region Public
        /// <summary>
        /// Resets the parse state so that Write refuses to run until the next successful Open. The
        /// wav and comm fields are not touched here.
        /// </summary>
        public void Clear()
        {
            fName = "";
            open = false;
            index = -1;
            last = false;
            exists = false;
            id3v2 = null;
            chunkList.Clear();
        }
        #endregion
        #region Private
        /// <summary>
        /// Only logs. Title and message are joined with a colon into a single error entry.
        /// </summary>
        private void ShowError(string title, string message)
        {
            Helper.Utils.LogWrite(Helper.LogEventType.Error, $"{title}: {message}");
        }
        #endregion
        #region Public
        /// <summary>
        /// Open and parse WAV/AIFF file
        /// </summary>
        /// <param name="fileName">WAV or AIFF filename to open</param>
        /// <returns>return true if success and false else</returns>
        public bool Open(string fileName)
        {
            // Clearing first keeps chunks or a tag index from an earlier file out of this parse.
            // fName is set even when the format check below fails.
            Clear();
            fName = fileName;
            // When neither format check accepts the file, the method returns false with open still
            // false.
            if (!Utils.isWaveFile(fName) && !Utils.isAiffFile(fName)) { return false; }
            // i counts the chunks added so far, so at the moment the ID3 chunk is added it equals
            // that chunk's index in chunkList.
            int i = 0, num;
            if (Utils.isWaveFile(fName))
            {
                WaveStreamReader waveFile = null;
                try
                {
                    using (waveFile = new WaveStreamReader(fName))
                    {
                        // num is the reader's own chunk count, taken before any chunk is copied.
                        num = waveFile.chunkList.Count;
                        wav = Utils.WaveHeaderFill(waveFile);
                        foreach (Chunk chunk in waveFile.chunkList)
                        {
                            // Signatures are four characters, so the comparison needs the trailing
                            // space. Lowercasing makes the match case-insensitive.
                            if (chunk.signature.ToLower().CompareTo("id3 ") == 0)
                            {
                                index = i;
                                exists = true;
                            }
                            else if (chunk.signature.ToLower().CompareTo("data") == 0)
                            {
                                // The data chunk's len is replaced by the reader's Length. Append
                                // later adds this value to the chunk position to find where the
                                // final chunk ends.
                                chunk.len = (int)waveFile.Length;
                            }
                            chunkList.Add(chunk);
                            i++;
                        }
                        // A file with fewer than two chunks is rejected even though chunkList has
                        // already been filled, and open stays false.
                        if (num <= 1) { return false; }
                        // With no tag, index is -1, so this test would need num to be 0, which the
                        // line above already rejects. last therefore stays false whenever no tag
                        // was found.
                        if (index + 1 == num) { last = true; }
                    }
                }
                catch (Exception ex)
                {
                    // The read error is logged and Open reports failure. The finally block still
                    // closes the reader.
                    Helper.Utils.LogWrite(Helper.LogEventType.Error, "ID3RiffWriter: Couldn't read file " + Path.GetFileName(fName) + "\r\n" + ex.ToString());
                    return false;
                }
                finally
                {
                    if (waveFile != null) { waveFile.Close(); waveFile = null;  }
                }
            }
            else if (Utils.isAiffFile(fName))
            {
                BinaryReader reader = null;
                long length = 0;
                try
                {
                    // AIFF stores its numbers big-endian. The file starts with "FORM", a 4-byte
                    // length, and then the form type.
                    using (reader = new BinaryReader(new FileStream(fName, FileMode.Open, FileAccess.Read)))
                    {
                        length = reader.BaseStream.Length;
                        byte[] readbuf = reader.ReadBytes(4);
                        StringBuilder Signature = new StringBuilder();
                        // The signature is built character by character and stops at the first
                        // zero byte, so a zero inside the four bytes gives a shorter string that
                        // fails the comparison.
                        for (int t = 0; t < readbuf.Length; t++)
                        {
                            if (readbuf[t] == 0) { break; }
                            Signature.Append(Convert.ToChar(readbuf[t]).ToString());
                        }
                        string sig = Signature.ToString();
                        if (sig.ToUpper().CompareTo("FORM") != 0)
                        {
                            ShowError("ID3RiffWriter: File have wrong structure or corrupted", Path.GetFileName(fName));
                            return false;
                        }
                        // BinaryReader reads little-endian, so the value is byte-swapped to get
                        // the big-endian length stored in the file.
                        uint RiffStreamLength = reader.ReadUInt32();
                        RiffStreamLength = Endian.SwapUInt32(RiffStreamLength);
                        readbuf = reader.ReadBytes(4);
                        Signature = new StringBuilder();
                        for (int t = 0; t < readbuf.Length; t++)
                        {
                            if (readbuf[t] == 0) { break; }
                            Signature.Append(Convert.ToChar(readbuf[t]).ToString());
                        }
                        sig = Signature.ToString();
                        // Both form types are accepted, compared case-insensitively.
                        if (sig.ToUpper().CompareTo("AIFF") != 0 && sig.ToUpper().CompareTo("AIFC") != 0)
                        {
                            ShowError("ID3RiffWriter: Not found AIFx chunk", Path.GetFileName(fName));
                            return false;
                        }
                        // Each pass reads one chunk: a 4-byte signature, a 4-byte big-endian
                        // length, then the body.
                        bool cont = true;
                        uint chunklen = 0;
                        do
                        {
                            // cp keeps the offset of the chunk header. It is stored in the Chunk,
                            // and Append and Replace later use it as the chunk's position.
                            long pos = reader.BaseStream.Seek(0, SeekOrigin.Current);
                            long cp = pos;
                            // pos tracks how far the chunk reaches, so that a header cut short by
                            // the end of the file is not parsed.
                            if (pos < length)
                            {
                                readbuf = reader.ReadBytes(4);
                                pos += readbuf.Length;
                                if (pos < length)
                                {
                                    Signature = new StringBuilder();
                                    for (int t = 0; t < readbuf.Length; t++)
                                    {
                                        if (readbuf[t] == 0) { break; }
                                        Signature.Append(Convert.ToChar(readbuf[t]).ToString());
                                    }
                                    sig = Signature.ToString();
                                    chunklen = reader.ReadUInt32();
                                    chunklen = Endian.SwapUInt32(chunklen);
                                    pos += 4;
                                    // The body is read only if it lies wholly inside the file. For
                                    // example, with length 1000, pos 16 and chunklen 2000, the end
                                    // 2016 passes 1000, so nothing is recorded and pos passes the
                                    // end, which stops the loop.
                                    if (pos < length && (pos + chunklen) <= length)
                                    {
                                        readbuf = reader.ReadBytes((int)chunklen);
                                        // AIFF pads odd-length bodies to an even size. chunklen %
                                        // 2 reads that one pad byte, for example after a 13-byte
                                        // body.
                                        reader.ReadBytes((int)(chunklen % 2));
                                        // Zero-length chunks are left out of the list, so they do
                                        // not count toward i or num.
                                        if (chunklen != 0)
                                        {
                                            Chunk ck = new Chunk(cp, sig, readbuf);
                                            if (ck.signature.ToLower().CompareTo("id3 ") == 0)
                                            {
                                                index = i;
                                                exists = true;
                                            }
                                            else if (ck.signature.ToLower().CompareTo("comm") == 0)
                                            {
                                                // The COMM chunk is parsed into its own structure as
                                                // well as being added to the list.
                                                comm = new CommChunk(ck);
                                            }
                                            chunkList.Add(ck);
                                            i++;
                                        }
                                    }
                                }
                            }
                            // pos only decides when to stop. The next pass reads the real position
                            // from the stream, which already includes any pad byte.
                            pos += chunklen;
                            if (pos >= length) { cont = false; }
                        } while (cont);
                        // The same rules as for WAV: fewer than two chunks fails, and last is set
                        // only when the tag is the final chunk.
                        num = chunkList.Count;
                        if (num <= 1) { return false; }
                        if (index + 1 == num) { last = true; }
                    }
                }
                catch (Exception ex)
                {
                    Helper.Utils.LogWrite(Helper.LogEventType.Error, "ID3RiffWriter: Couldn't read file " + Path.GetFileName(fName) + "\r\n" + ex.ToString());
                    return false;
                }
                finally
                {
                    if (reader != null) { reader.Close(); reader = null; }
                }
            }
            else
            {
                throw new Exception(className + string.Format(".Open() implemented for WAV/AIFF files only!\r\n{0}", fName));
            }
            if (exists)
            {
                // The tag is parsed from an in-memory copy of the chunk body, not from the file.
                MemoryStream buffer = new MemoryStream(chunkList[index].data);
                id3v2 = new ID3v2();
                if (id3v2.LoadFromMemoryStream(fName, buffer) != Result.OK)
                {
                    // A tag that fails to load leaves id3v2 null, but Open still succeeds and
                    // exists stays true.
                    id3v2 = null;
                }
            }
            // Reached only after a complete parse of either format.
            open = true;
            return true;
        }
        private bool Append(ID3v2 id3V2)
        {
            // This local last is the chunk count, not the field of the same name.
            int last = chunkList.Count;
            // The final recorded chunk. Its position plus its 8-byte header plus len marks where
            // the new tag begins.
            Chunk ck = chunkList[last - 1];
            byte[] buf = new byte[0];
            // The tag body is serialized for its major version. Any other version leaves the
            // buffer empty.
            switch (id3V2.TagVersion.Major)
            {
                case 2:
                    buf = id3V2.GetVersion2Buffer();
                    break;
                case 3:
                    buf = id3V2.GetVersion3Buffer();
                    break;
                case 4:
                    buf = id3V2.GetVersion4Buffer();
                    break;
            }
            Chunk id3chunk = new Chunk(0, "ID3 ", buf);
            // For WAV the block alignment is rounded up to an even number: wBlockAlign 3 gives 4,
            // and 4 stays 4. AIFF keeps 2.
            int align = 2; // force WORD boundary
            if (Utils.isWaveFile(fName))
            {
                align = (int)(wav.wBlockAlign % 2 != 0 ? wav.wBlockAlign + 1 : wav.wBlockAlign);
            }
            // The format is checked again from the file name to choose big-endian length fields.
            bool aiff = Utils.isAiffFile(fName) ? true : false;
            FileStream fs = null;
            BinaryWriter writer = null;
            try
            {
                long size = 0;
                // For example, position 36 and len 1000 give endchunk 1044.
                long endchunk = ck.position + 8 + ck.len;
                using (fs = new FileStream(fName, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
                {
                    size = fs.Seek(0, SeekOrigin.End);
                    // Any bytes past the final recorded chunk are cut off, so the tag follows that
                    // chunk directly.
                    if (endchunk < size) { fs.SetLength(endchunk); }
                    fs.Seek(0, SeekOrigin.End);
                    using (writer = new BinaryWriter(fs))
                    {
                        // The final chunk is padded to a multiple of align first. For example, len
                        // 1001 with align 4 gives reslen 3, and 1004 is written into that chunk's
                        // size field at position + 4.
                        if ((ck.len % align) > 0)
                        {
                            int reslen = align - (ck.len % align);
                            byte[] resbuf = new byte[reslen];
                            for (int t = 0; t < reslen; t++) { resbuf[t] = 0; }
                            int len = (int)(ck.len + reslen);

                            writer.Seek((int)ck.position + 4, SeekOrigin.Begin);
                            if (aiff)
                                writer.Write(Endian.SwapUInt32((uint)len));
                            else
                                writer.Write(len);

                            // The writer goes back to the end so the pad bytes follow the chunk
                            // body.
                            writer.Seek(0, SeekOrigin.End);
                            writer.Write(resbuf);
                        }

                        // The tag chunk takes the same alignment value as the rest of the file.
                        id3chunk.aligment = align;
                        id3chunk.Align(0);

                        // For AIFF the header is written by hand with a byte-swapped length. WAV
                        // uses Chunk.Save instead.
                        if (aiff)
                        {
                            byte[] sig = new byte[] { 0x49, 0x44, 0x33, 0x20 };
                            uint clen = Endian.SwapUInt32((uint)id3chunk.len);
                            writer.Write(sig);
                            writer.Write(clen);
                            writer.Write(id3chunk.data);
                        }
                        else
                        {
                            id3chunk.Save(writer);
                        }
                        // The outer size at offset 4 is the file size minus its own 8-byte id and
                        // size. For example, a 5000-byte file stores 4992.
                        size = writer.Seek(0, SeekOrigin.End);
                        writer.Seek(4, SeekOrigin.Begin);
                        if (aiff)
                            writer.Write(Endian.SwapUInt32((uint)(size - 8)));
                        else
                            writer.Write((int)(size - 8));
                    }
                }
                return true;

            }
            catch
            {
                // Any I/O error turns into false. Writes made before the error are not undone.
                return false;
            }
            finally
            {
                if (fs != null) { fs.Close(); }
                if (writer != null) { writer.Close(); }
            }
        }
        private bool Replace(ID3v2 id3V2)
        {
            // As in Append, the local last is the count, and the final chunk is the existing tag,
            // because Write calls this only when last is set.
            int last = chunkList.Count;
            Chunk ck = chunkList[last - 1];
            byte[] buf = new byte[0];
            switch (id3V2.TagVersion.Major)
            {
                case 2:
                    buf = id3V2.GetVersion2Buffer();
                    break;
                case 3:
                    buf = id3V2.GetVersion3Buffer();
                    break;
                case 4:
                    buf = id3V2.GetVersion4Buffer();
                    break;
            }
            Chunk id3chunk = new Chunk(0, "ID3 ", buf);
            // The same alignment rule as Append: even block alignment for WAV, 2 for AIFF.
            int align = 2; // force WORD boundary
            if (Utils.isWaveFile(fName))
            {
                align = (int)(wav.wBlockAlign % 2 != 0 ? wav.wBlockAlign + 1 : wav.wBlockAlign);
            }
            bool aiff = Utils.isAiffFile(fName) ? true : false;
            FileStream fs = null;
            BinaryWriter writer = null;
            try
            {
                long size = 0;
                using (fs = new FileStream(fName, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
                {
                    // Truncating at the tag chunk's header offset removes the old tag entirely.
                    // For example, position 5000 leaves a 5000-byte file. The chunk before it
                    // already ends there, so no padding is added.
                    fs.SetLength(ck.position);
                    using (writer = new BinaryWriter(fs))
                    {
                        id3chunk.aligment = align;
                        id3chunk.Align(0);
                        writer.Seek(0, SeekOrigin.End);

                        // The tag is written with the same AIFF or WAV header layout as Append.
                        if (aiff)
                        {
                            byte[] sig = new byte[] { 0x49, 0x44, 0x33, 0x20 };
                            uint clen = Endian.SwapUInt32((uint)id3chunk.len);
                            writer.Write(sig);
                            writer.Write(clen);
                            writer.Write(id3chunk.data);
                        }
                        else
                        {
                            id3chunk.Save(writer);
                        }
                        // The outer size is recomputed as the new file length minus 8, because the
                        // tag's length may differ from the old one.
                        size = writer.Seek(0, SeekOrigin.End);
                        writer.Seek(4, SeekOrigin.Begin);
                        if (aiff)
                            writer.Write(Endian.SwapUInt32((uint)(size - 8)));
                        else
                            writer.Write((int)(size - 8));
                    }
                }
                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                if (fs != null) { fs.Close(); }
                if (writer != null) { writer.Close(); }
            }
        }
        /// <summary>
        /// Downgrade ID3v2.4 tag to ID3v2.3 version, API doesn't support v2.4 version.
        /// </summary>
        /// <param name="id3V2">ID3v2 which will parsed</param>
        /// <returns></returns>
        public ID3v2 DowngradeTo23(ID3v2 id3V2)
        {
            // Builds a new 2.3 tag and copies only a selected set of frames into it. Any other
            // frame is left out.
            ID3v2 id3V2v3 = new ID3v2();
            ID3Version v = new ID3Version(3, 0);
            id3V2v3.TagVersion = v;
            // Each incoming frame's ID must be a key in FramesV4, because the dictionary indexer
            // below throws KeyNotFoundException for a missing key.
            Dictionary<string, ID3TagFrame> framesV3 = FramesManager.FramesV3;
            Dictionary<string, ID3TagFrame> framesV4 = FramesManager.FramesV4;
            foreach (ID3TagFrame frame in id3V2.Frames)
            {
                string ID = frame.ID;
                // Listed text frames are copied with their text only. Text frames not in the list
                // are dropped.
                if (framesV4[ID] is TextFrame) // текстовые фреймы
                {
                    switch (ID)
                    {
                        case "TIT2": // Название
                        case "TPE1": // Исполнитель
                        case "TALB": // Альбом
                        case "TPUB": // Издатель
                        case "TCON": // Жанр
                        case "TRCK": // Номер трека
                        case "POPM":
                        case "TCOM": // Композитор
                        case "TIT3": // Подзаголовок, версия
                            TextFrame text = new TextFrame(ID, framesV4[ID].Name);
                            text.Text = ((TextFrame)frame).Text;
                            id3V2v3.Frames.Add(text);
                            break;
                        // The text of TDRC is carried over under the TYER ID.
                        case "TDRC": // Год записи из v4 в v3 переносить нельзя
                            // нужно перенести в фрейм TYER где в v3 хранится год
                            string newID = "TYER";
                            // The frame name comes from the v3 table, and the text is copied
                            // unchanged rather than cut down to a year.
                            TextFrame tframe = new TextFrame(newID, framesV3[newID].Name);
                            tframe.Text = ((TextFrame)frame).Text;
                            id3V2v3.Frames.Add(tframe);
                            break;
                    }
                }
                // Pictures are kept only when their type equals entry 3 of PictureTypes. The copy
                // carries the MIME type, the data and the type.
                if (framesV4[ID] is AttachedPictureFrame)
                { // изображения
                    if (((AttachedPictureFrame)frame).PictureType == ID3FrameConsts.PictureTypes[3]) // Обложка
                    {
                        AttachedPictureFrame picture = new AttachedPictureFrame(ID, framesV4[ID].Name);
                        picture.MIME = ((AttachedPictureFrame)frame).MIME;
                        picture.PictureData = ((AttachedPictureFrame)frame).PictureData;
                        picture.PictureType = ((AttachedPictureFrame)frame).PictureType;
                        id3V2v3.Frames.Add(picture);
                    }
                }
                else if (framesV4[ID] is CommentsFrame)
                { // комментарии переносим как есть
                    // Only Text is set on the copied comments frame.
                    CommentsFrame comm = new CommentsFrame(ID, framesV4[ID].Name);
                    comm.Text = ((CommentsFrame)frame).Text;
                    id3V2v3.Frames.Add(comm);
                }
            }
            // Frames appear in the new tag in the same order as in the source tag.
            return id3V2v3;
        }
        #endregion

        /// <summary>
        /// Записывает id3v2 в файл, с сохранением остальных чанков. Файл может быть WAV или AIFF.
        /// </summary>
        /// <param name="id3V2tag">Parsed ID3v2 tag structure</param>
        /// <returns>Возвращает <c>true</c> если запись была удачной, и <c>false</c> иначе.</returns>
        public bool Write(ID3v2 id3V2tag)
        {
            // The file must be WAV or AIFF, and Open must have succeeded on it.
            if (!Utils.isWaveFile(fName) && !Utils.isAiffFile(fName)) return false;
            if (!open) return false;
            try
            {
                FileInfo fi = new FileInfo(fName);
                // A read-only file is made writable first. If that fails, the error is logged and
                // the method returns false before anything is written.
                if (fi.IsReadOnly)
                {
                    fi.IsReadOnly = false;
                }
            }
            catch (Exception ex)
            {
                Helper.Utils.LogWrite(Helper.LogEventType.Error, className + string.Format(": Couldn't set writable attribute for file {0}\r\n{1}", Path.GetFileName(fName), ex.ToString()));
                return false;
            }
            ID3v2 id3V2;
            id3V2 = id3V2tag;
            // Majors 2 and 3 pass through. 4 or higher goes through DowngradeTo23, so major 4
            // becomes 3. Majors 0 and 1 are logged and rejected.
            switch (id3V2tag.TagVersion.Major)
            {
                case 2:
                case 3:
                    break;
                default:
                    if (id3V2tag.TagVersion.Major >= 4)
                    {
                        id3V2 = DowngradeTo23(id3V2tag);
                    }
                    else
                    {
                        Helper.Utils.LogWrite(Helper.LogEventType.Error, className + string.Format(": Unsupported id3v2 version {1} for file {0}", Path.GetFileName(fName), id3V2.TagVersion.Major.ToString()));
                        return false;
                    }
                    break;
            }
            // Append is used only when no tag exists and each of BEXT and iXML is either writable
            // or absent. For example, a file with BEXT and isBextWriteable false falls through to
            // the rebuild so that BEXT can be dropped.
            if (!exists)
                if (isBextWriteable || !isBextExists)
                    if (isIxmlWriteable || !isIxmlExists)
                    {
                        return Append(id3V2);
                    }
            // Replace applies under the same flag conditions when the existing tag is the final
            // chunk.
            if (last)
            {
                if (isBextWriteable || !isBextExists)
                    if (isIxmlWriteable || !isIxmlExists)
                    {
                        return Replace(id3V2);
                    }
            }
            // Every other case rebuilds the file: the tag is serialized once here and written at
            // the end of the new file.
            bool aiff = Utils.isAiffFile(fName) ? true : false;
            byte[] buf = new byte[0];
            switch (id3V2.TagVersion.Major)
            {
                case 2:
                    buf = id3V2.GetVersion2Buffer();
                    break;
                case 3:
                    buf = id3V2.GetVersion3Buffer();
                    break;
                case 4:
                    buf = id3V2.GetVersion4Buffer();
                    break;
            }
            Chunk id3chunk = new Chunk(0, "ID3 ", buf);

            BinaryWriter writer = null;
            // The temporary file gets the format's extension.
            string tempfile = aiff ? Path.ChangeExtension(Helper.Utils.GetTempFileName(), ".aif") : Path.ChangeExtension(Helper.Utils.GetTempFileName(), ".wav");
            if (!aiff)
            {
                int alllen = 0;
                int othlen = 0;
                WaveStreamReader waveFile = null;
                try
                {
                    using (writer = new BinaryWriter(File.Open(tempfile, FileMode.Create)))
                    {
                        using (waveFile = new WaveStreamReader(fName))
                        {
                            BextChunk bext_old = null;
                            AxmlChunk axml_old = null;
                            // The first pass only collects BEXT and AXML and stops once both are
                            // found.
                            foreach (Chunk ck in waveFile.chunkList)
                            {
                                if (ck.signature.ToLower().CompareTo("bext") == 0)
                                {
                                    bext_old = new BextChunk(ck);
                                }
                                else if (ck.signature.ToLower().CompareTo("axml") == 0)
                                {
                                    axml_old = new AxmlChunk(ck);
                                }
                                if (axml_old != null && bext_old != null) { break; }
                            }
                            // A file without BEXT gets a new BEXT object, which is written only
                            // when isBextWriteable is set.
                            if (bext_old == null)
                            {
                                bext_old = new BextChunk();
                            }
                            else
                            {
                                // In an existing BEXT the coding history is trimmed and a marker
                                // line is added once. The lowercase check stops repeated writes
                                // from adding it again.
                                bext_old.CodingHistory = bext_old.CodingHistory.Trim();
                                if (bext_old.CodingHistory.Length > 0)
                                {
                                    if (!bext_old.CodingHistory.ToLower().Contains("elvezo injected"))
                                    {
                                        bext_old.CodingHistory = bext_old.CodingHistory + "\r\nelvezo Injected";
                                    }
                                }
                                else
                                {
                                    bext_old.CodingHistory = "elvezo Injected";
                                }
                            }
                            // The header is read again from this reader rather than taken from
                            // Open.
                            wav = Utils.WaveHeaderFill(waveFile);
                            // writing header
                            int align = (int)(wav.wBlockAlign % 2 != 0 ? wav.wBlockAlign + 1 : wav.wBlockAlign);

                            // BEXT and AXML are aligned to the same even block alignment as the
                            // other chunks.
                            bext_old.aligment = align;
                            bext_old.Align(0);
                            if (axml_old != null)
                            {
                                axml_old.aligment = align;
                                axml_old.Align(0);
                            }
                            // BEXT and AXML are written straight after the header, whatever their
                            // position in the source file.
                            Utils.WaveHeaderdWrite(writer, wav);
                            // othlen adds up every written chunk except data as len + 8, which
                            // covers each 8-byte header.
                            if (isBextWriteable) { bext_old.Save(writer); othlen += bext_old.len + 8; }
                            if (axml_old != null) { axml_old.Save(writer); othlen += axml_old.len + 8; }
                            // datalen counts only the audio bytes copied from the reader.
                            uint datalen = 0;
                            // The second pass copies the remaining chunks in source order,
                            // skipping BEXT, AXML, fmt and any old tag.
                            foreach (Chunk ck in waveFile.chunkList)
                            {
                                if (ck.signature.ToLower().CompareTo("bext") == 0)
                                {
                                    continue;
                                }
                                else if (ck.signature.ToLower().CompareTo("axml") == 0)
                                {
                                    // AXML was already written above. fmt is skipped because the
                                    // header write already holds the format.
                                    continue;
                                }
                                else if (ck.signature.ToLower().CompareTo("fmt ") == 0)
                                {
                                    continue;
                                }
                                else if (ck.signature.ToLower().CompareTo("data") == 0)
                                {
                                    // The return value of DataHeaderdWrite is kept and passed to
                                    // WaveDataHeaderLengthdWrite at the end.
                                    alllen = Utils.DataHeaderdWrite(writer, wav);
                                    byte[] buffer = new byte[READ_SIZE];
                                    int n;
                                    // Audio is copied in READ_SIZE blocks until Read returns 0.
                                    // For example, 500000 bytes go out as 196608, 196608 and
                                    // 106784.
                                    while ((n = waveFile.Read(buffer, 0, READ_SIZE)) > 0)
                                    {
                                        writer.Write(buffer, 0, n);
                                        datalen += Convert.ToUInt32(n);
                                    }
                                    // Odd-length audio data gets one zero pad byte, counted in
                                    // othlen, not in datalen.
                                    if ((datalen % 2) != 0)
                                    {
                                        byte bb = 0;
                                        writer.Write(bb);
                                        othlen++;
                                    }
                                }
                                else if (ck.signature.ToLower().CompareTo("id3 ") == 0)
                                {
                                    continue;
                                }
                                else // other chunks no matter
                                {
                                    // iXML is dropped here when it may not be written. Every other
                                    // unknown chunk is kept.
                                    if (ck.signature.ToLower().CompareTo("ixml") == 0)
                                    {
                                        if (!isIxmlWriteable) continue;
                                    }
                                    // Kept chunks use the same alignment and add len plus their
                                    // 8-byte header to othlen.
                                    ck.Align(align);
                                    ck.Save(writer);
                                    othlen += ck.len + 8;
                                }
                            }
                            // The source reader is closed before the tag is written, so the
                            // original file is free to be deleted later.
                            waveFile.Close(); waveFile = null;
                            // The tag always goes last in a rebuilt WAV, so after the next Open a
                            // later Write can use Replace.
                            id3chunk.Align(align);
                            id3chunk.Save(writer);
                            othlen += id3chunk.len + 8;
                            // resc counts the cbSize extra format bytes plus 2 for the cbSize
                            // field itself, so cbSize 22 gives 24. The RIFF size is then datalen +
                            // 36 + othlen + resc, where 36 is the constant 44 minus the 8-byte
                            // RIFF id and size. For example, datalen 1000, othlen 700 and cbSize 0
                            // give 1736.
                            int resc = wav.cbSize;
                            if (resc > 0) resc += 2;
                            // обновляем длины в заголовках
                            Utils.WaveDataHeaderLengthdWrite(writer, (uint)(datalen + 44 - 8 + othlen + resc), datalen, alllen);
                        }
                        // Closing the writer releases the temporary file before it is moved.
                        writer.Close();
                        writer = null;
                    }
                    if (waveFile != null) { waveFile.Close(); }
                    // File.Move fails when the destination exists, so the original is deleted
                    // first. Its creation time is saved beforehand and put back on the moved file.
                    DateTime ct = File.GetCreationTime(fName);
                    File.Delete(fName);
                    File.Move(tempfile, fName);
                    File.SetCreationTime(fName, ct);
                }
                catch
                {
                    // Any failure returns false. The finally block then closes the streams and
                    // removes the temporary file if the original is still there.
                    return false;
                }
                finally
                {
                    if (waveFile != null) { waveFile.Close(); waveFile = null; }
                    if (writer != null) { writer.Close(); writer = null; }
                    // After a successful move the temporary file is gone. It is still present only
                    // when a step failed, and is kept when the original is already gone.
                    if (File.Exists(tempfile) && File.Exists(fName))
                    {
                        try
                        {
                            File.Delete(tempfile);
                        }
                        catch (Exception ex)
                        {
                            Helper.Utils.LogWrite(Helper.LogEventType.Warning, "ID3RiffWriter: Couldn't delete temporary file " + tempfile + "\n" + ex.ToString());
                        }
                    }
                }
            }
            else
            {
                BinaryReader reader = null;
                long length = 0;
                try
                {
                    // This writer is not in a using block. The finally block closes it on every
                    // exit, including the early returns below.
                    writer = new BinaryWriter(File.Open(tempfile, FileMode.Create));
                    using (reader = new BinaryReader(new FileStream(fName, FileMode.Open, FileAccess.Read)))
                    {
                        length = reader.BaseStream.Length;
                        byte[] readbuf = reader.ReadBytes(4);
                        StringBuilder Signature = new StringBuilder();
                        for (int t = 0; t < readbuf.Length; t++)
                        {
                            if (readbuf[t] == 0) { break; }
                            Signature.Append(Convert.ToChar(readbuf[t]).ToString());
                        }
                        string sig = Signature.ToString();
                        if (sig.ToUpper().CompareTo("FORM") != 0)
                        {
                            // Returning early leaves both files present, so the finally block
                            // deletes the partial temporary file.
                            return false;
                        }
                        // The original FORM length is copied unchanged as a placeholder and
                        // overwritten once the new size is known.
                        uint RiffStreamLength = reader.ReadUInt32();
                        writer.Write(readbuf);
                        writer.Write(RiffStreamLength);
                        readbuf = reader.ReadBytes(4);
                        Signature = new StringBuilder();
                        for (int t = 0; t < readbuf.Length; t++)
                        {
                            if (readbuf[t] == 0) { break; }
                            Signature.Append(Convert.ToChar(readbuf[t]).ToString());
                        }
                        sig = Signature.ToString();
                        if (sig.ToUpper().CompareTo("AIFF") != 0 && sig.ToUpper().CompareTo("AIFC") != 0)
                        {
                            return false;
                        }
                        // The form type is copied as read, keeping AIFF or AIFC.
                        writer.Write(readbuf);
                        bool cont = true;
                        uint chunklen = 0;
                        do
                        {
                            long pos = reader.BaseStream.Seek(0, SeekOrigin.Current);
                            if (pos < length)
                            {
                                readbuf = reader.ReadBytes(4);
                                pos += readbuf.Length;
                                if (pos < length)
                                {
                                    Signature = new StringBuilder();
                                    for (int t = 0; t < readbuf.Length; t++)
                                    {
                                        if (readbuf[t] == 0) { break; }
                                        Signature.Append(Convert.ToChar(readbuf[t]).ToString());
                                    }
                                    sig = Signature.ToString();
                                    // rawlen stays in file byte order so it can be written back as
                                    // is. chunklen is the swapped value used for arithmetic.
                                    uint rawlen = reader.ReadUInt32();
                                    chunklen = Endian.SwapUInt32(rawlen);
                                    pos += 4;
                                    if (pos < length && (pos + chunklen) <= length)
                                    {
                                        // Sound data, and any other chunk over 4 MiB that the last
                                        // branch would keep, is streamed in READ_SIZE pieces rather
                                        // than loaded whole, and copying stops once chunklen bytes
                                        // are out.
                                        if (sig.ToUpper().CompareTo("SSND") == 0 || (chunklen > 4194304 &&
                                            sig.ToUpper().CompareTo("ID3 ") != 0 && sig.ToUpper().CompareTo("AXML") != 0 &&
                                            (sig.ToUpper().CompareTo("BEXT") != 0 || isBextWriteable) &&
                                            (sig.ToUpper().CompareTo("IXML") != 0 || isIxmlWriteable)))
                                        {
                                            // The header is copied first, then the body in pieces
                                            // of at most READ_SIZE.
                                            writer.Write(readbuf);
                                            writer.Write(rawlen);
                                            int n;
                                            int rl = READ_SIZE;
                                            uint rb = 0;
                                            byte[] ndbuf = new byte[READ_SIZE];
                                            // uint minus int is computed as long, so a body
                                            // shorter than READ_SIZE gives a negative difference
                                            // and the first read is limited to chunklen. For
                                            // example, 1000 gives rl 1000.
                                            rl = (int)(((chunklen - rl) > 0) ? rl : (int)chunklen);
                                            while ((n = reader.Read(ndbuf, 0, rl)) > 0)
                                            {
                                                writer.Write(ndbuf, 0, n);
                                                rb += (uint)n;
                                                if (rb >= chunklen) { break; }
                                                // The last read is trimmed to what remains. For
                                                // example, 400000 bytes are read as 196608, 196608
                                                // and then 6784.
                                                rl = (int)(((chunklen - rb) >= rl) ? rl : (int)(chunklen - rb));
                                            }
                                            // Odd-length bodies get the AIFF pad byte in the
                                            // output as well.
                                            if ((chunklen % 2) != 0) { writer.Write((byte)0); }
                                        }
                                        else if (chunklen > 4194304)
                                        {
                                            // Chunks over 4194304 bytes (4 MiB) that are dropped (see
                                            // below) are passed over and not copied to the new file.
                                            reader.BaseStream.Seek(chunklen, SeekOrigin.Current);
                                        }
                                        else
                                        {
                                            // Smaller chunks are read whole. The old tag is always
                                            // dropped, because the new tag is appended later.
                                            byte[] chunkbuf = reader.ReadBytes((int)chunklen);
                                            if (sig.ToUpper().CompareTo("ID3 ") != 0)
                                            {
                                                // AXML is always dropped in an AIFF rebuild. BEXT
                                                // and iXML are dropped only when their write flag is
                                                // off.
                                                bool skip = (sig.ToUpper().CompareTo("BEXT") == 0 && !isBextWriteable)
                                                    || (sig.ToUpper().CompareTo("IXML") == 0 && !isIxmlWriteable)
                                                    || sig.ToUpper().CompareTo("AXML") == 0;
                                                if (!skip)
                                                {
                                                    writer.Write(readbuf);
                                                    writer.Write(rawlen);
                                                    writer.Write(chunkbuf);
                                                    if ((chunklen % 2) != 0) { writer.Write((byte)0); }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            // pos moves past the body. For an odd body the reader also skips the
                            // source pad byte, so the next header is read from the correct offset.
                            pos += chunklen;
                            if ((chunklen % 2) != 0) { pos++; reader.BaseStream.Seek(1, SeekOrigin.Current); }
                            if (pos >= length) { cont = false; }
                        } while (cont);
                        reader.Close(); reader = null;
                        // The length field is rounded up to even, and one zero byte follows an odd
                        // body. For example, a 1025-byte tag is written with length 1026.
                        int outlen = id3chunk.len;
                        int res = outlen % 2;
                        if (res != 0) { outlen++; }
                        StringBuilder oSign = new StringBuilder(id3chunk.signature);
                        // The four signature characters are written as single bytes.
                        for (int t = 0; t < 4; t++)
                        {
                            writer.Write(Convert.ToByte(oSign[t]));
                        }
                        writer.Write(Endian.SwapUInt32((uint)outlen)); // align
                        writer.Write(id3chunk.data); // 251015 data contain real len (без align)
                        if (res != 0)
                        {
                            byte rb = 0;
                            writer.Write(rb);
                        }
                        // The FORM size is the new file length minus the 8-byte FORM id and size,
                        // stored big-endian at offset 4.
                        uint size = (uint)writer.Seek(0, SeekOrigin.End);
                        size -= 8;
                        writer.Seek(4, SeekOrigin.Begin); // move to FORM length
                        writer.Write(Endian.SwapUInt32(size));
                        writer.Close();
                        writer = null;
                        if (reader != null) { reader.Close(); reader = null; }
                    }
                    // The same sequence as for WAV: save the creation time, delete the original,
                    // move the temporary file into place, restore the time.
                    DateTime ct = File.GetCreationTime(fName);
                    File.Delete(fName);
                    File.Move(tempfile, fName);
                    File.SetCreationTime(fName, ct);
                }
                catch
                {
                    return false;
                }
                finally
                {
                    if (reader != null) { reader.Close(); reader = null; }
                    if (writer != null) { writer.Close(); writer = null; }
                    // The temporary file is deleted only while the original still exists, so a
                    // failed move never leaves the data without a copy.
                    if (File.Exists(tempfile) && File.Exists(fName))
                    {
                        try
                        {
                            File.Delete(tempfile);
                        }
                        catch (Exception ex)
                        {
                            Helper.Utils.LogWrite(Helper.LogEventType.Warning, "ID3RiffWriter: Couldn't delete temporary file " + tempfile + "\n" + ex.Message);
                        }
                    }
                }
            }
            // Reached once either rebuild has finished without returning false.
            return true; // if no exceprion occured
        }
        #region Dispose
        void IDisposable.Dispose()
        {
            // Each method opens and closes its own streams, so disposing only resets the parse
            // state through Clear.
            Clear();
        }
        #endregion
    }
}
