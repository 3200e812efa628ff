/*
 * Reads a WAV or AIFF file's chunks to get its BEXT metadata, lets callers change that metadata
 * from a Sound or from selected search results, and rewrites the file with a new BEXT chunk. Open
 * scans the file, records whether a bext chunk exists, where it sits and whether it is last, and
 * for WAV files without one builds it from the iXML BWF fields. Write works only after a
 * successful Open, because it needs the open flag and fileName. It copies the source into a
 * temporary file with the new bext placed just after the header, copies the remaining chunks
 * except old bext, iXML, aXML and optionally ID3, appends an iXML chunk carrying the BWF values,
 * then replaces the original. Clear resets the per-file state, and Close and Dispose both call it.
 */
using Avalonia.Controls;
using elvezo.Database;
using elvezo.Database.Domain.Entities;
using elvezo.Helper;
using elvezo.ViewModels.Documents;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;

namespace elvezo.Chunks.Writers
{
    /// <summary>
    /// Writer of WAV/AIFF/BWF BEXT
    /// </summary>
    public class BextTransferWriter : IDisposable
    {
        /// <summary>
        /// Path given to the last successful Open, or empty after Clear; Write uses it as both the
        /// source and the final destination.
        /// </summary>
        private string fileName;

        public string FileName { get => fileName; }

        // используюется для запоминания настроек писателя \ читателя
        public bool isIxmlWriteable { get; set; }
        /// <summary>
        /// When false, both Write paths leave ID3 chunks out of the rewritten file; the constructor
        /// sets it to true.
        /// </summary>
        public bool isId3Writeable { get; set; }
        /// <summary>
        /// Holds the constructor argument; Clear leaves it unchanged.
        /// </summary>
        public bool isLocalCloud { get; set; }

        /// <summary>
        /// Buffer size in bytes for copying WAV audio data and large AIFF chunks: 196,608 = 3 ×
        /// 65,536.
        /// </summary>
        const int READ_SIZE = 196608;

        // Тип обрабатываемого файла
        BextWriterSource sourceType;

        /// <summary>
        /// Prefix for log messages and exception text.
        /// </summary>
        const string className = "BextTransferWriter";

        /// <summary>
        /// The metadata chunk being read or written. Open first sets it to an empty BextChunk and
        /// replaces it with the file's own bext if one is found; Write replaces it with a copy of
        /// its argument.
        /// </summary>
        private BextChunk bext;
        /// <summary>
        /// Position of the bext chunk in chunkList, or -1 when the file had none.
        /// </summary>
        private int index;
        /// <summary>
        /// True when the file had a bext chunk or Open built one from iXML data.
        /// </summary>
        private bool exists;
        /// <summary>
        /// True when the bext chunk is the final entry of chunkList.
        /// </summary>
        private bool last;
        /// <summary>
        /// Set only at the very end of a successful Open; Write refuses to run while it is false.
        /// </summary>
        private bool open;

        /// <summary>
        /// Header of the last WAV file opened; Clear does not reset it, and neither does opening an
        /// AIFF file.
        /// </summary>
        WAVHDR wav;
        /// <summary>
        /// COMM chunk of the last AIFF file opened; Clear does not reset it.
        /// </summary>
        CommChunk comm;

        /// <summary>
        /// Chunks found by Open, in file order, plus a bext built from iXML when one is appended.
        /// </summary>
        List<Chunk> chunkList;
        // Конструкторы
        /// <summary>
        /// ctor bext transfer
        /// </summary>
        /// <param name="_isLocalCloud"></param>
        public BextTransferWriter(bool _isLocalCloud)

        {
            // The list has to exist before Clear runs, because Clear empties it.
            chunkList = new List<Chunk>();

            // Both flags default to true, so Write keeps ID3 chunks and writes iXML unless a
            // caller turns them off.
            isIxmlWriteable =
            isId3Writeable = true;

            Clear();
            isLocalCloud = _isLocalCloud;
        }

        /// <summary>
        /// cleanup writer parameters
        /// </summary>
        public void Clear()
        {
            // Resets all per-file state so that one instance can be reused for another file. The
            // writeable flags, isLocalCloud, wav and comm keep their values.
            this.fileName = "";
            this.sourceType = BextWriterSource.UNKNOWN;
            this.bext = null;
            this.index = -1;
            this.last = false;
            this.exists = false;
            this.open = false;
            chunkList.Clear();
        }

        public void Close()
        {
            // No stream stays open between calls, because Open and Write open and close their own
            // streams. Closing therefore only resets state.
            Clear();
        }

        /// <summary>
        /// open file and scan for chunks
        /// </summary>
        /// <param name="fName"></param>
        /// <returns></returns>
        public bool Open(string fName)
        {
            // ссылка, throw - игнорим
            if (fName.StartsWith("http"))
                return false;

            // Links are rejected before this call, so they leave any earlier state as it was. Any
            // later failure leaves open false and fileName empty, and Write will then refuse to
            // run.
            this.Clear();

            // Filled only when an iXML chunk is met; used below as the fallback source of BWF
            // values.
            bool ixmlExists = false;
            iXmlChunk ixml = null;

            // не поддерживается таким обрабочтиком расширение
            if (!Utils.isWaveFile(fName) && !Utils.isAiffFile(fName))
                return false;

            // Counts only the chunks added to chunkList, so at each step it equals the list index
            // the chunk gets.
            int i = 0;  // chunk index in chunkList
            // Starting with an empty chunk keeps Bext non-null after a successful Open, even when
            // the file has no bext.
            bext = new BextChunk();

            int count;

            if (Utils.isWaveFile(fName))
            {
                WaveStreamReader wsr = null;
                try // read wave file
                {
                    using (wsr = new WaveStreamReader(fName))
                    {
                        // Total chunk count the reader found; used for the emptiness check and the
                        // "last" test below.
                        count = wsr.chunkList.Count;
                        wav = Utils.WaveHeaderFill(wsr);

                        foreach (Chunk item in wsr.chunkList)
                        {
                            // check bext exists, last in list
                            if (item.signature.ToLower().CompareTo("bext") == 0)
                            {
                                // If a file holds several bext chunks, the last one found wins,
                                // because each one overwrites bext and index.
                                bext = new BextChunk(item);
                                this.index = i;
                                this.exists = true;
                            }
                            else if (item.signature.ToLower().CompareTo("ixml") == 0)
                            {
                                ixml = new iXmlChunk(item);
                                ixmlExists = true;
                            }
                            else if (item.signature.ToLower().CompareTo("data") == 0) // write actual len
                            {
                                // The data chunk's len is replaced by the reader's Length, cast to
                                // int.
                                item.len = (int)wsr.Length;
                            }

                            chunkList.Add(item);
                            i++;
                        }

                        // A file with one chunk or none is refused; returning inside the using
                        // still runs the finally. last is set only when the bext found is the
                        // final chunk; with no bext, index is -1 and the test would need count 0,
                        // which this check already excludes.
                        if (count <= 1) // no chunks inside, what else to do
                            return false;

                        // is last?
                        if (index + 1 == count)
                            this.last = true;
                    }
                }
                catch
                {
                    // Any exception while reading is reported through SetMark, and Open returns
                    // false with the writer left closed.
                    Utils.SetMark($"BextTransferWriter: Read Error 3!", true);
                    return false;
                }
                finally
                {
                    if (wsr != null) wsr.Close();
                }
            }
            else if (Utils.isAiffFile(fName))
            {
                BinaryReader sr = null;
                long fileSize = 0;
                try // read aiff file
                {
                    // AIFF stores numbers big-endian while BinaryReader reads little-endian, which
                    // is why every size read below goes through Endian.SwapUInt32.
                    using (sr = new BinaryReader(File.OpenRead(fName)))
                    {
                        fileSize = sr.BaseStream.Length;
                        byte[] headerBytes = new byte[4];
                        headerBytes = sr.ReadBytes(4);
                        StringBuilder sbFormId = new StringBuilder();

                        // Collects the four ID bytes as characters, stopping at the first zero
                        // byte.
                        for (int l = 0; l < headerBytes.Length; l++)
                        {
                            if (headerBytes[l] == 0)
                                break;
                            else
                                sbFormId.Append(Convert.ToChar(headerBytes[l]).ToString());
                        }
                        string sFormId = sbFormId.ToString();

                        // The comparison ignores case because of ToUpper, so "form" would also
                        // pass.
                        if (sFormId.ToUpper().CompareTo("FORM") != 0)
                        {
                            Utils.SetMark($"BextTransferWriter: File have wrong structure or corrupted! {Path.GetFileName(fName)}", true);
                            return false;
                        }

                        // Reads the form length, which moves the stream to the four-byte form
                        // type.
                        uint formLen = Endian.SwapUInt32(sr.ReadUInt32());
                        byte[] buf = sr.ReadBytes(4);

                        StringBuilder sbFormAIFF = new StringBuilder();

                        for (int k = 0; k < buf.Length; k++)
                        {
                            if (buf[k] == 0)
                                break;
                            else
                                sbFormAIFF.Append(Convert.ToChar(buf[k]).ToString());
                        }
                        sFormId = sbFormAIFF.ToString();

                        // Both plain AIFF and compressed AIFC form types are accepted.
                        if (sFormId.ToUpper().CompareTo("AIFF") != 0 && sFormId.ToUpper().CompareTo("AIFC") != 0)
                        {
                            Utils.SetMark($"BextTransferWriter:  Not found AIFx chunk {Path.GetFileName(fName)}", true);
                            return false;
                        }
                        // Walks the chunks after the 12-byte FORM header. Each chunk is a 4-byte
                        // ID, a 4-byte big-endian size, then its data, plus one pad byte when the
                        // size is odd.
                        bool go = true;
                        uint size = (uint)0;
                        do
                        {
                            // pos keeps the chunk's start offset for the Chunk object, while
                            // startPos moves forward as the bytes are consumed.
                            long startPos = sr.BaseStream.Seek(0, SeekOrigin.Current);
                            long pos = startPos;
                            if (startPos < fileSize)
                            {
                                buf = sr.ReadBytes(4);
                                startPos += buf.Length;
                                if (startPos < fileSize)
                                {
                                    StringBuilder sb = new StringBuilder();
                                    for (int m = 0; m < buf.Length; m++)
                                    {
                                        if (buf[m] == 0)
                                            break;
                                        else
                                            sb.Append(Convert.ToChar(buf[m]).ToString());
                                    }
                                    sFormId = sb.ToString();
                                    size = Endian.SwapUInt32(sr.ReadUInt32());
                                    startPos += 4;
                                    // The body is read only when all of it fits inside the file.
                                    // For example, a COMM header starting at 12 gives startPos 20,
                                    // and size 18 needs a file of at least 38 bytes.
                                    if (startPos < fileSize && (startPos + (long)size) <= fileSize)
                                    {
                                        buf = sr.ReadBytes((int)size);
                                        // Odd-sized chunks are followed by one pad byte, which is
                                        // skipped so that the next read lands on the next chunk's
                                        // ID.
                                        if ((size % 2) != 0)
                                        {
                                            sr.BaseStream.Seek(1, SeekOrigin.Current);
                                            startPos++;
                                        }
                                        // Chunks of size zero are read past but are not put into
                                        // chunkList.
                                        if (size != 0)
                                        {
                                            Chunk item = new Chunk(pos, sFormId, buf);

                                            // check bext exists, last in list
                                            if (item.signature.ToLower().CompareTo("bext") == 0)
                                            {
                                                bext = new BextChunk(item);
                                                this.index = i;
                                                this.exists = true;
                                            }
                                            else if (item.signature.ToLower().CompareTo("ixml") == 0)
                                            {
                                                ixml = new iXmlChunk(item);
                                                ixmlExists = true;
                                            }
                                            else if (item.signature.ToLower().CompareTo("comm") == 0)
                                            {
                                                comm = new CommChunk(item);
                                            }

                                            chunkList.Add(item);
                                            i++;
                                        }
                                    }
                                }
                            }

                            // startPos only decides when the loop stops; each iteration re-reads
                            // the real stream position. In the example above, startPos becomes 20
                            // + 18 = 38 and the next chunk is looked for at 38.
                            startPos += size;
                            if (startPos >= fileSize)
                                go = false;

                        } while (go);

                        // Unlike the WAV path, the count here covers only chunks that were kept,
                        // so zero-size and truncated chunks are not counted.
                        count = chunkList.Count;
                        if (count <= 1) // no chunks inside, what else to do
                            return false;

                        // is last?
                        if (index + 1 == count)
                            this.last = true;
                    }
                }
                catch
                {
                    // Read failures of an AIFF file are reported the same way as WAV failures, and
                    // Open returns false.
                    Utils.SetMark($"BextTransferWriter: Read Error 1!", true);
                    return false;
                }
                finally
                {
                    if (sr != null) sr.Close();
                }
            }
            else
                throw new Exception(className + String.Format(".Open() implemented for WAV/AIFF files only!\r\n{0}", fName));

            // если бекста нет, то поищем его в РВФ чанке iXML
            if (!this.exists)
            {
                // With no bext in the file, the description defaults to the file name without its
                // extension, for example "take01.wav" gives "take01". This happens for AIFF files
                // too.
                bext.Description = Path.GetFileNameWithoutExtension(fName);

                // The iXML fallback runs only for WAV files, because ixml is set from the chunk
                // list read above.
                if (ixmlExists && Utils.isWaveFile(fName)) // пока только для WAV
                {
                    // The time reference fields are copied when they parse as uint, but on their
                    // own they do not count as found data.
                    bool bextDataWasFound = false;
                    uint numTemp = 0;

                    if (ixml.BWF_Description.Length > 0)
                    {
                        this.bext.Description = ixml.BWF_Description;
                        bextDataWasFound = true;
                    }

                    if (ixml.BWF_Orig_Date.Length > 0)
                    {
                        this.bext.OriginationDate = ixml.BWF_Orig_Date;
                        bextDataWasFound = true;
                    }
                    if (ixml.BWF_Orig_Time.Length > 0)
                    {
                        this.bext.OriginationTime = ixml.BWF_Orig_Time;
                        bextDataWasFound = true;
                    }
                    if (ixml.BWF_TimeReferenceHigh.Length > 0 && uint.TryParse(ixml.BWF_TimeReferenceHigh, out numTemp))
                    {
                        this.bext.TimeReferenceHigh = numTemp;
                    }
                    if (ixml.BWF_TimeReferenceLow.Length > 0 && uint.TryParse(ixml.BWF_TimeReferenceLow, out numTemp))
                    {
                        this.bext.TimeReferenceLow = numTemp;
                    }
                    if (ixml.BWF_Originator_Ref.Length > 0)
                    {
                        this.bext.OriginatorReference = ixml.BWF_Originator_Ref;
                        bextDataWasFound = true;
                    }
                    if (ixml.BWF_Originator.Length > 0)
                    {
                        this.bext.Originator = ixml.BWF_Originator;
                        bextDataWasFound = true;
                    }
                    if (ixml.BWF_Coding_History.Length > 0)
                    {
                        this.bext.CodingHistory = ixml.BWF_Coding_History;
                        bextDataWasFound = true;
                    }
                    // The built bext is appended after every other chunk, so last becomes true
                    // while index stays at -1.
                    if (bextDataWasFound)
                    {
                        this.exists = true;
                        this.chunkList.Add(this.bext);
                        this.last = true;
                    }
                }
            }

            // Only reached when every check has passed; from here on Write may run against
            // fileName.
            this.open = true;
            this.fileName = fName;

            return true;
        }

        /// <summary>
        /// get BEXT
        /// </summary>
        /// <returns></returns>
        public BextChunk Bext
        {
            // Never null after construction: Open sets a new empty chunk before any check that can
            // fail.
            get { return bext; }
        }

        /// <summary>
        /// список полей, доступных для записи в BEXT
        /// </summary>
        static string[] bextfileds = new string[]{"description", "originator"
            , "original_date", "originator_ref", "timecode" };

        /// <summary>
        /// check field name for supported names
        /// </summary>
        /// <param name="fieldName"></param>
        /// <returns></returns>
        public static bool CheckFieldInList(string fieldName)
        {
            // Lowercases the name and turns spaces into underscores, so "Originator Ref" becomes
            // "originator_ref" and passes. The accepted names are the same five as in bextfileds.
            bool ret = false;
            switch (fieldName.ToLower().Replace(" ", "_"))
            {
                case "description": ret = true; break;
                case "original_date": ret = true; break;  // зафиксированная дата звука (может совпадать с датой записи)
                case "originator": ret = true; break;  // если запись поставляется сторонним архивом
                case "originator_ref": ret = true; break;  // такой же номер - - подтверждает фонотеке, сторонний архивиус
                case "timecode": ret = true; break;
            }
            return ret;
        }

        /// <summary>
        /// write BEXT to opened file, do nothing if not open
        /// </summary>
        public bool Write(Chunk bextChunk, bool isChangedOrNameDuplicated)
        {
            // A null chunk is a caller error and throws, unlike the other failures, which return
            // false.
            if (bextChunk == null)
                throw new ArgumentNullException(nameof(bextChunk));

            // Without a prior successful Open there is no known source path, so the call is logged
            // and refused.
            if (!this.open)
            {
                Utils.LogWrite(LogEventType.ERROR, "BextTransferWriter: try to write chunk in not opened file " + Path.GetFileName(this.fileName));
                return false;
            }

            // The type is judged from the file name only; anything that is neither WAV nor AIFF is
            // refused.
            if (Utils.isWaveFile(this.fileName))
                this.sourceType = BextWriterSource.WAVE;
            else if (Utils.isAiffFile(this.fileName))
                this.sourceType = BextWriterSource.AIFF;
            else
                this.sourceType = BextWriterSource.ENCODED;

            if (sourceType == BextWriterSource.ENCODED)
            {
                Utils.LogWrite(LogEventType.ERROR, "BextTransferWriter: unsupported file type: " + Path.GetExtension(this.fileName));
                return false;
            }

            // The argument is copied into bext, so what is written is the argument, not any values
            // set on bext earlier.
            this.bext = new BextChunk(bextChunk);

            try
            {
                // The read-only attribute is cleared because the source will later be deleted and
                // replaced. A failure here returns false before any temporary file exists.
                FileInfo fileInfo = new FileInfo(this.fileName);
                if (fileInfo.IsReadOnly) // force read-only off
                    fileInfo.IsReadOnly = false;
            }
            catch (Exception e)
            {
                Utils.LogWrite(LogEventType.ERROR, className + String.Format(": Couldn't set writable attribute for file {0}\r\n{1}", Path.GetFileName(this.fileName), e.ToString()));
                return false;
            }

            string tempfileName;
            string Source = this.fileName;

            bool isAiff = Utils.isAiffFile(Source);

            BinaryWriter sw = null;

            System.IO.BinaryReader sr = null;
            long fileSize = 0;

            // The temporary file gets the extension of the source type.
            if (isAiff)
                tempfileName = Path.ChangeExtension(Utils.GetTempFileName(), ".aif");
            else
                tempfileName = Path.ChangeExtension(Utils.GetTempFileName(), ".wav");
            if (!isAiff)
            {
                int iOffsetSoundData = 0;          // Указатель на начало области данных
                int iOffsetBext = 0;          // Суммарный размер чанков помимо заголовка и данных

                // The WAV path builds the new file in this order: header, new bext, copied chunks
                // with audio data in place, then iXML. Finally it patches the length fields.
                WaveStreamReader Reader = null;
                int numBytesMoved;

                try
                {
                    using (sw = new BinaryWriter(System.IO.File.Open(tempfileName, FileMode.Create)))
                    {
                        Chunk xml = null;
                        using (Reader = new WaveStreamReader(Source))
                        {
                            // Surrounding whitespace is removed from the coding history before it
                            // is saved.
                            bext.CodingHistory = bext.CodingHistory.Trim();

                            // For a changed or duplicated-name file, UMID and OriginatorReference
                            // are written empty, so the copy does not carry the old identifiers.
                            if (isChangedOrNameDuplicated)
                            {
                                bext.UMID = "";
                                bext.OriginatorReference = "";
                            }

                            WAVHDR header = Utils.WaveHeaderFill(Reader);

                            // The block alignment is rounded up to an even number: 3 becomes 4,
                            // and 4 stays 4. The result is kept in bext.aligment and passed to
                            // Align for the chunks copied below.
                            uint wBlockAlign = (uint)((header.wBlockAlign % 2) != 0 ? (header.wBlockAlign + 1) : header.wBlockAlign);
                            bext.aligment = (int)wBlockAlign;

                            // The bext chunk itself is aligned with 0, while the other saved
                            // chunks use wBlockAlign.
                            bext.Align(0);

                            // The header is written first and bext right after it, so the new bext
                            // comes before every copied chunk, the data chunk included.
                            Utils.WaveHeaderdWrite(sw, header);

                            bext.Save(sw);
                            // Each saved chunk adds len plus 8 bytes (its 4-byte ID and 4-byte
                            // size) to the total later used for the RIFF size.
                            iOffsetBext += bext.len + 8;
                            uint uNumInBytes = 0;

                            // Chunks keep their source order. Nothing is written here for bext or
                            // fmt, and iXML and aXML are held back for the iXML written after the
                            // loop.
                            foreach (Chunk item in Reader.chunkList)
                            {
                                if (item.signature.ToLower().CompareTo("bext") == 0)
                                {
                                    // Skip bext
                                }
                                else if (item.signature.ToLower().CompareTo("fmt ") == 0)
                                {
                                }
                                else if (item.signature.ToLower().CompareTo("data") == 0)
                                {
                                    // Сaвить указатель в начало области данных
                                    iOffsetSoundData = Utils.DataHeaderdWrite(sw, header);

                                    // COPY AUDIO DATA
                                    byte[] data = new byte[READ_SIZE];

                                    // Copies until Read returns 0; uNumInBytes becomes the data
                                    // chunk's byte count.
                                    while ((numBytesMoved = Reader.Read(data, 0, READ_SIZE)) > 0)
                                    {
                                        sw.Write(data, 0, numBytesMoved);
                                        uNumInBytes += Convert.ToUInt32(numBytesMoved);
                                    }

                                    // выравнивание сущности чанка - добивка нулём
                                    if ((uNumInBytes % 2) != 0)
                                    {
                                        // An odd byte count, such as 1001, gets one zero pad byte.
                                        // The pad is added to iOffsetBext, not uNumInBytes, so the
                                        // data size stays 1001.
                                        byte nl = 0;
                                        sw.Write(nl);
                                        iOffsetBext += 1;
                                    }
                                }
                                else if (item.signature.ToLower().CompareTo("ixml") == 0 ||
                                         item.signature.ToLower().CompareTo("axml") == 0)
                                {
                                    // Ignore iXML/aXML chunk, iXML is written below
                                }
                                else if ((item.signature.ToLower().CompareTo("id3 ") == 0) && (!isId3Writeable))
                                {
                                    // Ignore ID3 chunk
                                }
                                else
                                {
                                    // Every other chunk, including ID3 when isId3Writeable is
                                    // true, is aligned to the even block size and saved.
                                    item.Align((int)wBlockAlign);

                                    item.Save(sw);
                                    iOffsetBext += item.len + 8;
                                }
                            }

                            // write iXML chunk with BWF data (existing one updated or new created)
                            if (isIxmlWriteable)
                            {
                                // Find compares "iXML" exactly, including case; when no chunk
                                // matches, a new empty iXmlChunk is used.
                                xml = Reader.chunkList.Find(x => x.signature == "iXML");
                                iXmlChunk imp = xml != null ? new iXmlChunk(xml) : new iXmlChunk();
                                // The new bext values are laid into the iXML after all chunks are
                                // copied, so the iXML carries the same BWF values as the bext.
                                imp.BWF_Add(bext); // наложение после записи чанков

                                imp.Align((int)wBlockAlign);

                                imp.Save(sw);
                                iOffsetBext += imp.len + 8;
                            }

                            Reader.Close(); Reader = null;
                            int cbsize = header.cbSize;

                            // A positive cbSize gets 2 more bytes added, for example 22 becomes
                            // 24; a cbSize of 0 adds nothing.
                            if (cbsize > 0) cbsize += 2;

                            // The RIFF size is data bytes + 36 + iOffsetBext + cbsize. For
                            // example, 1000 data bytes, a bext of len 602 (610) and an iXML of len
                            // 400 (408), with cbsize 0, give 1000 + 36 + 1018 = 2054.
                            Utils.WaveDataHeaderLengthdWrite(sw, (uint)(uNumInBytes + 44 - 8 + iOffsetBext + cbsize), uNumInBytes, iOffsetSoundData);
                        }
                        // The writer must be closed before the temporary file can be moved over
                        // the source.
                        sw.Close(); sw = null;
                    }
                    if (Reader != null) Reader.Close();
                    // The source is deleted first because File.Move throws when the target already
                    // exists.
                    System.IO.File.Delete(Source);
                    System.IO.File.Move(tempfileName, Source);
                }
                catch (Exception e)
                {
                    // Any failure while building or swapping the file is logged as a warning and
                    // returns false.
                    Utils.LogWrite(LogEventType.WARNING, "BextTransferWriter: Couldn't add chunk to file" + System.IO.Path.GetFileName(Source) + "\n" + e.ToString());
                    return false;
                }
                finally
                {
                    if (Reader != null) Reader.Close();
                    if (sw != null) sw.Close();
                    // After a successful move the temporary file no longer exists, so it is
                    // deleted only when the swap did not happen and the source is still there.
                    if (File.Exists(tempfileName) && File.Exists(Source))
                    {
                        try { System.IO.File.Delete(tempfileName); }
                        catch (Exception e) { Utils.LogWrite(LogEventType.WARNING, "BextTransferWriter: Couldn't delete temp. file " + tempfileName + "\n" + e.ToString()); }
                    }
                }

            }
            else
            {
                try // read aiff file
                {
                    using (sw = new BinaryWriter(File.Open(tempfileName, FileMode.Create)))    // целевой
                    {
                        using (sr = new BinaryReader(File.OpenRead(Source))) // src
                        {
                            fileSize = sr.BaseStream.Length;
                            byte[] headerBytes = new byte[4];
                            headerBytes = sr.ReadBytes(4);
                            StringBuilder sbFormId = new StringBuilder();

                            for (int l = 0; l < headerBytes.Length; l++)
                            {
                                if (headerBytes[l] == 0)
                                    break;
                                else
                                    sbFormId.Append(Convert.ToChar(headerBytes[l]).ToString());
                            }
                            string sFormId = sbFormId.ToString();

                            if (sFormId.ToUpper().CompareTo("FORM") != 0)
                            {
                                Utils.LogWrite(LogEventType.WARNING, "BextTransferWriter: File has wrong structure or corrupted " + System.IO.Path.GetFileName(Source));
                                return false;
                            }

                            uint formLen = sr.ReadUInt32();
                            Endian.SwapUInt32(formLen);
                            // The ID and the length are copied as read; offset 4 is rewritten with
                            // the final size at the end.
                            sw.Write(headerBytes);
                            sw.Write(formLen);

                            byte[] buf = sr.ReadBytes(4);

                            StringBuilder sbFormAIFF = new StringBuilder();

                            for (int k = 0; k < buf.Length; k++)
                            {
                                if (buf[k] == 0)
                                    break;
                                else
                                    sbFormAIFF.Append(Convert.ToChar(buf[k]).ToString());
                            }
                            sFormId = sbFormAIFF.ToString();

                            if (sFormId.ToUpper().CompareTo("AIFF") != 0 && sFormId.ToUpper().CompareTo("AIFC") != 0)
                            {
                                Utils.LogWrite(LogEventType.WARNING, "BextTransferWriter: Not found AIFx chunk " + System.IO.Path.GetFileName(Source));
                                return false;
                            }
                            // The AIFF or AIFC form type is copied, and the new bext goes right
                            // after it, before every source chunk.
                            sw.Write(buf);

                            //Записываем bext
                            // As in the WAV path, a changed or duplicated-name file gets an empty
                            // UMID and originator reference.
                            if (isChangedOrNameDuplicated)
                            {
                                bext.UMID = "";
                                bext.OriginatorReference = "";
                            }
                            // The size field is rounded up to even. For example, len 603 is
                            // written as size 604, followed by the 603 data bytes and one zero
                            // byte.
                            int chunklen = bext.len;
                            int mod = chunklen % 2;

                            if (mod != 0)
                                chunklen++;

                            // The first four characters of the signature are written as single
                            // bytes; Convert.ToByte throws for characters above 255.
                            StringBuilder sbChunkId = new StringBuilder(this.bext.signature);
                            for (int s = 0; s < 4; s++)
                            {
                                sw.Write(Convert.ToByte(sbChunkId[s]));
                            }
                            // Sizes are stored big-endian in AIFF, so the value is swapped before
                            // writing.
                            sw.Write(Endian.SwapUInt32((uint)chunklen));

                            sw.Write(this.bext.data);

                            if (mod != 0)
                            {
                                byte nulChar = 0;
                                sw.Write(nulChar);
                            }

                            // Second pass over the source chunks: each one is streamed, copied
                            // whole, held (iXML) or dropped.
                            bool go = true;
                            uint chunkSize = 0;
                            uint tChunkSize = 0;
                            iXmlChunk ixmlChunk = null;

                            do
                            {
                                // The loop reads the stream position again each time, so skipped
                                // or streamed chunks leave it at the next chunk's ID.
                                long startPos = sr.BaseStream.Seek(0, SeekOrigin.Current);
                                if (startPos < fileSize)
                                {
                                    buf = sr.ReadBytes(4);
                                    startPos += buf.Length;
                                    if (startPos < fileSize)
                                    {
                                        StringBuilder sb = new StringBuilder();
                                        for (int m = 0; m < buf.Length; m++)
                                        {
                                            if (buf[m] == 0)
                                                break;
                                            else
                                                sb.Append(Convert.ToChar(buf[m]).ToString());
                                        }
                                        sFormId = sb.ToString();
                                        chunkSize = sr.ReadUInt32();
                                        tChunkSize = Endian.SwapUInt32(chunkSize);
                                        startPos += 4;
                                        // A chunk whose declared size runs past the end of the
                                        // file is neither copied nor held.
                                        if (startPos < fileSize && (startPos + (long)tChunkSize) <= fileSize)
                                        {
                                            // SSND, and any other chunk over 4 MiB that the last
                                            // branch below would keep, is copied in READ_SIZE pieces.
                                            if (sFormId.ToUpper().CompareTo("SSND") == 0 || (tChunkSize > 4194304 &&
                                                sFormId.ToUpper().CompareTo("IXML") != 0 && sFormId.ToUpper().CompareTo("BEXT") != 0 &&
                                                sFormId.ToUpper().CompareTo("AXML") != 0 && (sFormId.ToUpper().CompareTo("ID3 ") != 0 || isId3Writeable)))
                                            {
                                                sw.Write(buf);
                                                // chunkSize is still in file byte order as read, so
                                                // writing it back unchanged keeps the original
                                                // size.
                                                sw.Write(chunkSize);

                                                // uNumInBytes counts the bytes of this chunk copied
                                                // so far and stops the loop once the declared size
                                                // is reached.
                                                int iBytesMoved;
                                                int iBuffLen = READ_SIZE;
                                                uint uNumInBytes = 0;
                                                byte[] data = new byte[READ_SIZE];
                                                // Each read is limited to READ_SIZE or to the bytes
                                                // left in the chunk, whichever is smaller. For example,
                                                // 200,000 bytes are read as 196,608 and then 3,392.
                                                iBuffLen = (int)(((long)tChunkSize - iBuffLen) > 0 ? (uint)iBuffLen : tChunkSize);

                                                // Stops when the whole chunk has been copied or Read
                                                // returns 0 at the end of the file.
                                                while ((iBytesMoved = sr.Read(data, 0, iBuffLen)) > 0)
                                                {
                                                    sw.Write(data, 0, iBytesMoved);
                                                    uNumInBytes += (uint)iBytesMoved;
                                                    if (uNumInBytes >= tChunkSize)
                                                        break;
                                                    else
                                                        iBuffLen = (int)((tChunkSize - uNumInBytes) >= iBuffLen ? (uint)iBuffLen : (tChunkSize - uNumInBytes));
                                                }
                                                // An odd size has one pad byte, which is skipped in
                                                // the source and written as zero to the target.
                                                if ((tChunkSize % 2) != 0)
                                                {
                                                    sr.BaseStream.Seek(1, SeekOrigin.Current);
                                                    sw.Write((byte)0);
                                                    startPos++;
                                                }
                                            }
                                            else
                                            {
                                                // Other chunks over 4,194,304 bytes (4 MiB) are ones not
                                                // copied as they are (see below), skipped with a seek.
                                                if (tChunkSize > 4194304)
                                                {
                                                    sr.BaseStream.Seek(tChunkSize + (tChunkSize % 2), SeekOrigin.Current);
                                                }
                                                else
                                                {
                                                    // Small chunks are read whole so that they can be
                                                    // written back or held.
                                                    byte[] chunkData = sr.ReadBytes((int)tChunkSize);
                                                    if ((tChunkSize % 2) != 0)
                                                    {
                                                        sr.BaseStream.Seek(1, SeekOrigin.Current);
                                                        startPos++;
                                                    }

                                                    if (sFormId.ToUpper().CompareTo("IXML") == 0)
                                                    {
                                                        // The iXML chunk is held back and written at the
                                                        // end, after BWF_Add has put the new bext values
                                                        // into it.
                                                        ixmlChunk = new iXmlChunk(new Chunk(0, sFormId, chunkData));
                                                    }
                                                    else if (sFormId.ToUpper().CompareTo("BEXT") == 0)
                                                    {
                                                        // skip old bext, the new one is already written
                                                    }
                                                    else if (sFormId.ToUpper().CompareTo("AXML") == 0)
                                                    {
                                                        // skip axml
                                                    }
                                                    else if (sFormId.ToUpper().CompareTo("ID3 ") == 0 && !isId3Writeable)
                                                    {
                                                        // skip id3
                                                    }
                                                    else
                                                    {
                                                        // Any other chunk is copied exactly as read: ID,
                                                        // size in file byte order, data and pad.
                                                        sw.Write(buf);
                                                        sw.Write(chunkSize);
                                                        sw.Write(chunkData);
                                                        if ((tChunkSize % 2) != 0)
                                                            sw.Write((byte)0);
                                                    }
                                                }

                                            }
                                        }
                                    }
                                }

                                // As in Open, startPos only decides when the walk ends.
                                startPos += tChunkSize;
                                if (startPos >= fileSize)
                                    go = false;

                            } while (go);

                            if (isIxmlWriteable)
                            {
                                // A file without iXML gets a new chunk holding only the BWF
                                // values.
                                if (ixmlChunk == null) ixmlChunk = new iXmlChunk();
                                ixmlChunk.BWF_Add(this.bext);
                                // Uses the same even rounding and pad byte as the bext chunk
                                // above.
                                chunklen = ixmlChunk.len;
                                mod = chunklen % 2;

                                if (mod != 0)
                                    chunklen++;

                                sbChunkId = new StringBuilder(ixmlChunk.signature);
                                for (int s = 0; s < 4; s++)
                                {
                                    sw.Write(Convert.ToByte(sbChunkId[s]));
                                }
                                sw.Write(Endian.SwapUInt32((uint)chunklen));

                                sw.Write(ixmlChunk.data);

                                if (mod != 0)
                                {
                                    byte nulChar = 0;
                                    sw.Write(nulChar);
                                }
                            }
                            // The FORM size is the output length minus the 8 bytes of ID and size
                            // field. For example, a 50,000-byte output gives 49,992, written
                            // big-endian at offset 4.
                            uint filesize = (uint)sw.Seek(0, SeekOrigin.End);
                            filesize = filesize - 8;
                            sw.Seek(4, SeekOrigin.Begin);
                            sw.Write(Endian.SwapUInt32(filesize));
                        }
                        sw.Close(); sw = null;
                    }
                    if (sr != null) sr.Close();
                    // As on the WAV path, the source is deleted before the move because File.Move
                    // will not overwrite.
                    System.IO.File.Delete(Source);
                    System.IO.File.Move(tempfileName, Source);

                }
                catch (Exception e)
                {
                    Utils.LogWrite(LogEventType.WARNING, "BextTransferWriter: Couldn't add chunk to file " + System.IO.Path.GetFileName(Source) + "\n" + e.ToString());
                    return false;
                }
                finally
                {
                    if (sr != null) sr.Close();
                    if (sw != null) sw.Close();
                    // The temporary file is removed only when the swap did not happen and the
                    // source still exists.
                    if (File.Exists(tempfileName) && File.Exists(Source))
                    {
                        try { System.IO.File.Delete(tempfileName); }
                        catch (Exception e) { Utils.LogWrite(LogEventType.WARNING, "BextTransferWriter: Couldn't delete temporary file " + tempfileName + "\n" + e.ToString()); }
                    }

                }
            }
            // Reached only when one of the two paths finished its swap; every failure returns
            // false earlier.
            return true;
        }

        /// <summary>
        /// Writes the current bext, which may have been filled by the Fill methods, by copying it
        /// into a plain Chunk for the main Write. The same Open requirement applies.
        /// </summary>
        public bool Write(bool isChangedOrNameDuplicated)
        {
            Chunk newChunk = new Chunk(bext);
            return Write(newChunk, isChangedOrNameDuplicated);
        }

        /// <summary>
        /// заполняем значения из аудиокадра (основного окна программы)
        /// </summary>
        /// <param name="sound">аудиокадр с данными для записи</param>
        /// <returns>результат - ОК \ ошибка</returns>
        public bool FillFromSound(Sound sound)
        {
            // For each of the five field names, a null value becomes "" and is assigned only when
            // it differs from bext. timecode maps to OriginationTime and original_date to
            // OriginationDate. It always returns true.
            foreach (string fieldname in bextfileds)
            {
                string val = sound.GetValue(fieldname) == null ? "" : sound.GetValue(fieldname).ToString();

                // integrate to export list
                if (fieldname.Equals("description") && bext.Description != val)
                {
                    bext.Description = val;
                }
                else if (fieldname.Equals("originator") && bext.Originator != val)
                {
                    bext.Originator = val;
                }
                else if (fieldname.Equals("original_date") && bext.OriginationDate != val)
                {
                    bext.OriginationDate = val;
                }
                else if (fieldname.Equals("originator_ref") && bext.OriginatorReference != val)
                {
                    bext.OriginatorReference = val;
                }
                else if (fieldname.Equals("timecode") && bext.OriginationTime != val)
                {
                    bext.OriginationTime = val;
                }
            }
            return true;
        }

        /// <summary>
        /// заполняем из выборки базы данных
        /// </summary>
        /// <param name="id">код файла</param>
        /// <returns>результат - ОК \ ошибка</returns>
        public bool FillFromResults(long id)
        {
            // Returns true only when a selected sound with this id changed at least one field. It
            // returns false when the id is not among the selected sounds, when nothing differs, or
            // on an exception. Every matching entry is applied in turn.
            bool ret = false;
            try
            {
                for (int i = 0; i < ResultsViewModel.Instance.SelectedSounds.Count; i++)
                {
                    var soundView = ResultsViewModel.Instance.SelectedSounds[i];
                    if (soundView.id == id)
                    {
                        foreach (string fieldname in bextfileds)
                        {
                            string val = soundView.GetValue(fieldname) == null ? "" : soundView.GetValue(fieldname).ToString();

                            // integrate to export list
                            if (fieldname.Equals("description") && bext.Description != val)
                            {
                                ret = true;
                                bext.Description = val;
                            }
                            else if (fieldname.Equals("originator") && bext.Originator != val)
                            {
                                ret = true;
                                bext.Originator = val;
                            }
                            else if (fieldname.Equals("original_date") && bext.OriginationDate != val)
                            {
                                ret = true;
                                bext.OriginationDate = val;
                            }
                            else if (fieldname.Equals("originator_ref") && bext.OriginatorReference != val)
                            {
                                ret = true;
                                bext.OriginatorReference = val;
                            }
                            else if (fieldname.Equals("timecode") && bext.OriginationTime != val)
                            {
                                ret = true;
                                bext.OriginationTime = val;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Failures are shown to the user with the id and exception text, and the method
                // returns false.
                Utils.ShowInfoMessage(LogEventType.ERROR, className, "Couldn't fill BEXT from database for id = " + id.ToString() + " " + e.ToString());
                return false;
            }
            return ret;
        }
        #region IDisposable Members
        /// <summary>
        /// Dispose only resets state through Close, so a using block leaves the writer cleared.
        /// </summary>
        void IDisposable.Dispose()
        {
            Close();
        }
        #endregion
    }
}
