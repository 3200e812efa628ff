/*
 * Reads, edits and writes the INFO list chunk of WAV files. The two-argument constructor copies
 * the last LIST chunk whose text starts with INFO from a source file onto the end of an output
 * file, truncating after the output's last known chunk and patching the RIFF size at offset 4. For
 * editing, Open must run first: it loads the chunks and sets the open flag that SetLISTParameter,
 * and through it FillFromSound, FillFromResults and setNewValue, require. Write then rebuilds the
 * file through a temporary copy with the INFO chunk moved last. Database column names reach INFO
 * fields through one static lookup table.
 */
using elvezo.Database.Domain.Entities;
using elvezo.Helper;
using elvezo.ViewModels;
using elvezo.ViewModels.Documents;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;

namespace elvezo.Chunks.Writers
{
    /// <summary>
    /// Holds the state of one file between Open and Write; Open calls Clear first, so one instance
    /// can be reopened on another file.
    /// </summary>
    class LISTChunkWriter : IDisposable
    {
        /// <summary>
        /// INFO chunk being edited; Open starts it as an empty chunk and replaces it with the
        /// file's own chunk when one is found, so it is non-null after a successful Open.
        /// </summary>
        private LISTChunk list;
        /// <summary>
        /// Header read from the file; its wBlockAlign decides the padding alignment used by the
        /// copy constructor.
        /// </summary>
        private WAVHDR wav;

        /// <summary>
        /// True only when the file already had a LIST chunk whose text starts with INFO; Open uses
        /// it to decide whether to seed the fields bitmask.
        /// </summary>
        private bool exists;
        /// <summary>
        /// Chunks read from the file in file order, including any old INFO chunk; the copy
        /// constructor takes its last entry as the end of the chunk data.
        /// </summary>
        private List<Chunk> chunkList;

        /// <summary>
        /// Path of the opened file; Write rebuilds this file, and the log messages show its name.
        /// </summary>
        private string fName;

        /// <summary>
        /// Set only at the end of a successful Open and cleared by Clear; SetLISTParameter refuses
        /// to change anything while it is false.
        /// </summary>
        private bool open;

        private const string className = "LISTChunkWriter";
        // fields of LIST that contain data
        ulong fields;
        // index of LIST chunk in the chunk list 
        int index;
        // buffer size for reading 
        const int READ_SIZE = 4096 * 48;

        /// <summary>
        /// Clear all data 
        /// </summary>
        public void Clear()
        {
            fName = "";
            list = null;
            index = 0;
            exists = false;
            open = false;
            chunkList.Clear();
        }

        /// <summary>
        /// Constructor with default values
        /// </summary>
        public LISTChunkWriter()
        {
            // Created before Clear is called, because Clear empties this list and would throw on a
            // null reference.
            chunkList = new List<Chunk>();
            Clear();
        }

        /// <summary>
        /// Constructor with writing of existing LIST from source 
        /// to openned file, LIST chunk is written as last chunk of wave file
        /// </summary>
        /// <param name="sourceFile">source file</param>
        /// <param name="outputFile">file to write LIST</param>
        public LISTChunkWriter(string sourceFile, string outputFile)
        {
            // write only wave files
            if (!Utils.isWaveFile(outputFile))
                return;
            // The list is created only after the wave check, so an instance built for a non-WAV
            // output keeps a null chunkList.
            chunkList = new List<Chunk>();
            WaveStreamReader wavReader = null;
            // read source file and search the LIST chunk
            try
            {
                using (wavReader = new WaveStreamReader(sourceFile))
                {
                    for (int i = 0; i < wavReader.chunkList.Count; i++)
                    {
                        // The loop does not stop at the first match, so when the source holds
                        // several INFO chunks the last one wins; LIST chunks whose text does not
                        // start with INFO are ignored.
                        if (wavReader.chunkList[i].signature.ToLower().CompareTo("list") == 0 &&
                            wavReader.chunkList[i].InnerText.StartsWith("INFO"))
                        {
                            list = new LISTChunk(wavReader.chunkList[i]);
                            exists = true;
                        }
                    }
                }

                // Without an INFO chunk in the source the output file is left untouched.
                if (!exists)
                    return;
                // read the output file to detect the LIST position
                using (wavReader = new WaveStreamReader(outputFile))
                {
                    // The output's header and full chunk list are kept so the end of its chunk
                    // data and its alignment can be worked out below.
                    wav = Utils.WaveHeaderFill(wavReader);
                    for (int i = 0; i < wavReader.chunkList.Count; i++)
                        this.chunkList.Add(wavReader.chunkList[i]);
                }
            }
            catch (Exception)
            {
                // Errors are reported and not rethrown; writing still goes on below whenever list
                // was set before the failure.
                Utils.SetMark(className + ": LIST chunk reading error.", true, false);
            }

            // list stays null when the source had no INFO chunk or reading failed before one was
            // found.
            if (list == null)
                return;

            int count = chunkList.Count;
            // The last chunk in the output's list marks where its listed chunk data ends.
            Chunk lastChunk = chunkList[count - 1];

            // Alignment is the block align rounded up to an even value, e.g. wBlockAlign 3 gives 4
            // and 6 stays 6.
            int align = 2;
            if (Utils.isWaveFile(outputFile))
                align = (int)((wav.wBlockAlign % 2 != 0) ? wav.wBlockAlign + 1 : wav.wBlockAlign);

            // AIFF stores sizes big-endian, so the size patch below swaps the bytes for such
            // files.
            bool isAifFile = Utils.isAiffFile(outputFile);

            FileStream fStream = null;
            BinaryWriter writer = null;
            try
            {
                long outLen = 0;
                // End of the last chunk: its start, 8 bytes of id and size, then its payload, e.g.
                // a chunk at 36 with len 1000 ends at 1044.
                long pos = lastChunk.position + 8 + lastChunk.len;
                using (fStream = new FileStream(outputFile, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
                {
                    outLen = fStream.Seek(0, SeekOrigin.End);
                    // Any bytes past that end are cut off so the LIST chunk follows the last
                    // listed chunk directly.
                    if (pos < outLen)
                        fStream.SetLength(pos);
                    fStream.Seek(0, SeekOrigin.End);
                    using (writer = new BinaryWriter(fStream))
                    {
                        // The chunk is given the output's alignment before it is saved at the new
                        // end of the file.
                        list.aligment = align;
                        list.Align(0);
                        list.Save(writer);
                        // update RIFF header
                        outLen = writer.Seek(0, System.IO.SeekOrigin.End);
                        writer.Seek(4, SeekOrigin.Begin);
                        if (isAifFile)
                            writer.Write(Endian.SwapUInt32((uint)(outLen - 8)));
                        else
                            writer.Write((int)(outLen - 8));
                    }
                }
            }
            catch (Exception)
            {
                // Write failures are reported without rethrowing, so a caller cannot tell from the
                // constructor whether the LIST chunk was added.
                Utils.SetMark(className + ": LIST chunk writing error " + Path.GetFileName(outputFile), true, false);
            }
            finally
            {
                if (fStream != null)
                    fStream.Close();
                if (writer != null)
                    writer.Close();
            }
        }

        // DB to LIST field mapping
        static Dictionary<string, LISTParameterType> db2listcolumns = new Dictionary<string, LISTParameterType>()
        {
                { "artist", LISTParameterType.LTArtist },
                { "category", LISTParameterType.LTCategory }, { "cd_title", LISTParameterType.LTCD_Title },
                { "comments", LISTParameterType.LTComments }, { "copyright", LISTParameterType.LTCopyright },
                { "designer", LISTParameterType.LTDesigner }, { "genre", LISTParameterType.LTGenre },
                { "keywords", LISTParameterType.LTKeywords }, { "library", LISTParameterType.LTLibrary },
                { "location", LISTParameterType.LTLocation }, { "notes", LISTParameterType.LTNotes },
                { "manufacturer", LISTParameterType.LTManufacturer }, { "original_date", LISTParameterType.LTOriginal_Date },
                { "originator", LISTParameterType.LTOriginator }, { "recordist", LISTParameterType.LTRecordist },
                { "subcategory", LISTParameterType.LTSub_Category }, {"track_title",LISTParameterType.LTTrack_Title }
        };

        /// <summary>
        /// Returns true when the name, lowercased and with spaces turned into underscores, is one
        /// of the 17 column names also keyed in db2listcolumns, e.g. "CD Title" becomes cd_title
        /// and matches; a null name throws on ToLower.
        /// </summary>
        public static bool CheckFieldInList(string fieldName)
        {
            bool return_code = false;
            switch (fieldName.ToLower().Replace(" ", "_"))
            {
                case "artist": return_code = true; break;
                case "category": return_code = true; break;
                case "cd_title": return_code = true; break;
                case "comments": return_code = true; break;
                case "copyright": return_code = true; break;
                case "designer": return_code = true; break;
                case "genre": return_code = true; break;
                case "keywords": return_code = true; break;
                case "library": return_code = true; break;
                case "location": return_code = true; break;
                case "notes": return_code = true; break;
                case "manufacturer": return_code = true; break;
                case "original_date": return_code = true; break;
                case "originator": return_code = true; break;
                case "recordist": return_code = true; break;
                case "subcategory": return_code = true; break;
                case "track_title": return_code = true; break;
                default: break;
            }
            return return_code;
        }

        /// <summary>
        /// Open the wave file for to get the existing LIST chunk
        /// </summary>
        /// <param name="fileName">name of wave file</param>
        /// <returns>success of opening</returns>
        public bool Open(string fileName)
        {
            // Earlier state is reset first, so any failed Open leaves the writer closed and
            // SetLISTParameter refusing changes.
            Clear();
            if (!File.Exists(fileName))
                return false;
            fName = fileName;

            // Names starting with http are refused even when File.Exists found them.
            if (fName.StartsWith("http"))
                return false;


            if (!Utils.isWaveFile(fName))
                return false;

            int i = 0;
            // Starts as an empty INFO chunk so Write can still add one to a file that had none.
            list = new LISTChunk();
            if (Utils.isWaveFile(fName))
            {
                int countChunks;
                WaveStreamReader wavReader = null;

                try
                {
                    using (wavReader = new WaveStreamReader(fName))
                    {
                        countChunks = wavReader.chunkList.Count;
                        wav = Utils.WaveHeaderFill(wavReader);

                        // Every chunk is kept in file order; index records where the INFO chunk
                        // sat, and a later INFO chunk replaces an earlier one in both list and
                        // index.
                        foreach (Chunk chunk in wavReader.chunkList)
                        {
                            // if LIST is found create list
                            if (chunk.signature.ToLower().CompareTo("list") == 0 && chunk.InnerText.StartsWith("INFO"))
                            {
                                list = new LISTChunk(chunk);
                                index = i;
                                exists = true;
                            }
                            // adjust len of data chunk if it is the wrong
                            else if (chunk.signature.ToLower().CompareTo("data") == 0)
                            {
                                // The data chunk's stored len is replaced with the reader's
                                // Length, so later work uses the length the reader reports rather
                                // than the value in the file's header.
                                chunk.len = (int)wavReader.Length;
                            }
                            chunkList.Add(chunk);
                            i++;
                        }
                        // A file with one chunk or none is refused; open stays false even though
                        // its chunks were already collected.
                        if (countChunks <= 1)
                            return false;
                    }
                }
                catch (Exception e)
                {
                    // Read errors are logged and shown, and Open returns false with open still
                    // false.
                    Utils.LogWrite(LogEventType.Information, className + " LIST: Read Error #2: " + e.ToString());
                    Utils.SetMark("LIST: Read Error #2", true, false);
                    return false;
                }
                finally
                {
                    if (wavReader != null)
                        wavReader.Close();
                }
            }
            else
                throw new Exception(className + String.Format(".Open() implemented for WAV files only!\r\n{0}", fName));

            // Each non-empty field of an existing INFO chunk sets its bit in fields, e.g. only
            // Artist and Genre filled gives LTArtist | LTGenre.
            if (exists)
            {
                if (list.Artist != String.Empty) fields |= (ulong)LISTParameterType.LTArtist;
                if (list.Category != String.Empty) fields |= (ulong)LISTParameterType.LTCategory;
                if (list.CD_Title != String.Empty) fields |= (ulong)LISTParameterType.LTCD_Title;
                if (list.Comments != String.Empty) fields |= (ulong)LISTParameterType.LTComments;
                if (list.Copyright != String.Empty) fields |= (ulong)LISTParameterType.LTCopyright;
                if (list.Designer != String.Empty) fields |= (ulong)LISTParameterType.LTDesigner;
                if (list.Genre != String.Empty) fields |= (ulong)LISTParameterType.LTGenre;
                if (list.Keywords != String.Empty) fields |= (ulong)LISTParameterType.LTKeywords;
                if (list.Library != String.Empty) fields |= (ulong)LISTParameterType.LTLibrary;
                if (list.Location != String.Empty) fields |= (ulong)LISTParameterType.LTLocation;
                if (list.Manufacturer != String.Empty) fields |= (ulong)LISTParameterType.LTManufacturer;
                if (list.Notes != String.Empty) fields |= (ulong)LISTParameterType.LTNotes;
                if (list.Original_Date != String.Empty) fields |= (ulong)LISTParameterType.LTOriginal_Date;
                if (list.Originator != String.Empty) fields |= (ulong)LISTParameterType.LTOriginator;
                if (list.Recordist != String.Empty) fields |= (ulong)LISTParameterType.LTRecordist;
                if (list.Sub_Category != String.Empty) fields |= (ulong)LISTParameterType.LTSub_Category;
                if (list.Track_Title != String.Empty) fields |= (ulong)LISTParameterType.LTTrack_Title;
            }
            // open becomes true only here, after the chunks were read without error and more than
            // one was found.
            open = true;
            return true;
        }

        /// <summary>
        /// Mapping LIST fields from the db columns
        /// </summary>
        /// <param name="columnName"></param>
        /// <returns></returns>
        public static ulong GetLISTParameterType(string columnName)
        {
            LISTParameterType type = LISTParameterType.NONE;
            string cN = columnName.Replace(" ", "_").ToLower();
            // Uses the same normalisation as CheckFieldInList; an unknown column yields NONE,
            // which SetLISTParameter ignores while still returning true.
            if (!db2listcolumns.ContainsKey(cN))
                return (ulong)type;
            type = db2listcolumns[cN];
            return (ulong)type;
        }

        // Working methods

        /// <summary>
        /// Fill LIST field with value
        /// </summary>
        /// <param name="type">LIST field type</param>
        /// <param name="value">text value for field</param>
        /// <returns>success of SetLISTParameter</returns>
        public bool SetLISTParameter(LISTParameterType type, string value)
        {
            // Refuses every change until Open has succeeded; this is the only path on which the
            // method returns false.
            if (!open)
            {
                Utils.LogWrite(LogEventType.Information, "LISTChunkWriter: try to set LIST INFO field for not opened file");
                return false;
            }
            ulong found = fields & (ulong)type;

            // Types outside the 17 handled fields, such as NONE, change nothing but still count as
            // success.
            switch (type)
            {
                case LISTParameterType.LTArtist: list.Artist = value; break;
                case LISTParameterType.LTCategory: list.Category = value; break;
                case LISTParameterType.LTCD_Title: list.CD_Title = value; break;
                case LISTParameterType.LTComments: list.Comments = value; break;
                case LISTParameterType.LTDesigner: list.Designer = value; break;
                case LISTParameterType.LTCopyright: list.Copyright = value; break;
                case LISTParameterType.LTGenre: list.Genre = value; break;
                case LISTParameterType.LTKeywords: list.Keywords = value; break;
                case LISTParameterType.LTLibrary: list.Library = value; break;
                case LISTParameterType.LTLocation: list.Location = value; break;
                case LISTParameterType.LTManufacturer: list.Manufacturer = value; break;
                case LISTParameterType.LTNotes: list.Notes = value; break;
                case LISTParameterType.LTOriginal_Date: list.Original_Date = value; break;
                case LISTParameterType.LTOriginator: list.Originator = value; break;
                case LISTParameterType.LTRecordist: list.Recordist = value; break;
                case LISTParameterType.LTSub_Category: list.Sub_Category = value; break;
                case LISTParameterType.LTTrack_Title: list.Track_Title = value; break;
                default: break;
            }
            return true;

        }

        /// <summary>
        /// Filling LIST chunk from database 
        /// </summary>
        /// <param name="sound">database sound entity</param>
        /// <returns>success of filling of LIST chunk</returns>
        public bool FillFromSound(Sound sound)
        {
            // Becomes true as soon as any mapped column has a non-empty value.
            bool emptyIXML = false;
            foreach (var dbc in db2listcolumns.Keys)
            {
                string col = dbc.ToString();
                // A null column value becomes an empty string, so that field is written empty and
                // any old value in the chunk is cleared.
                string val = sound.GetValue(col) == null ? "" : sound.GetValue(col).ToString();
                ulong len = GetLISTParameterType(dbc);
                // set parameter
                fields = fields | (ulong)len;
                // This fails only when the writer was not opened, so the very first column already
                // ends the method with false.
                if (!SetLISTParameter((LISTParameterType)len, val))
                {
                    Utils.LogWrite(LogEventType.Information, className + String.Format(": Couldn't set LIST parameter {0} for file",
                        col), Path.GetFileName(fName));
                    return false;
                }
                if (val != "")
                    emptyIXML = true;
            }
            // When any value was found, originator is overwritten with a fixed name regardless of
            // the database's own originator value; with no data at all the field keeps the empty
            // value the loop set.
            if (emptyIXML)
            {
                if (!SetLISTParameter(LISTParameterType.LTOriginator, "ElveZo"))
                {
                    Utils.LogWrite(LogEventType.Information, className + String.Format(": Couldn't set LIST parameter {0} for file",
                        "originator"), Path.GetFileName(fName));
                    return false;
                }
            }
 
            return true;
        }

        /// <summary>
        /// Fills the LIST chunk from the data of the selected results
        /// </summary>
        /// <param name="id">the id the sound in the database</param>
        /// <returns>true if successful; otherwise false</returns>
        public bool FillFromResults(long id)
        {
            try
            {
                // Only the selected sounds are searched; when none has this id nothing changes and
                // the method still returns true.
                for (int i = 0; i < ResultsViewModel.Instance.SelectedSounds.Count; i++)
                {
                    SoundViewModel sound = ResultsViewModel.Instance.SelectedSounds[i];
                    // Every matching entry is applied in turn, so with duplicate ids the values of
                    // the last match remain.
                    if (sound.id == id)
                    {
                        // Same steps as FillFromSound, but failures are shown with ShowInfoMessage
                        // instead of only being logged.
                        bool emptyIXML = false;

                        foreach (var dbc in db2listcolumns.Keys)
                        {
                            string col = dbc.ToString();
                            string val = sound.GetValue(col) == null ? "" : sound.GetValue(col).ToString();
                            ulong len = GetLISTParameterType(dbc);
                            // set parameter
                            fields = fields | (ulong)len;
                            if (!SetLISTParameter((LISTParameterType)len, val))
                            {
                                Utils.ShowInfoMessage(LogEventType.Information, className + String.Format(": Couldn't set LIST parameter {0} for file",
                                    col), Path.GetFileName(fName));
                                return false;
                            }
                            if (val != "")
                                emptyIXML = true;
                        }
                        if (emptyIXML)
                        {
                            if (!SetLISTParameter(LISTParameterType.LTOriginator, "ElveZo"))
                            {
                                Utils.ShowInfoMessage(LogEventType.Information, className + String.Format(": Couldn't set LIST parameter {0} for file",
                                    "originator"), Path.GetFileName(fName));
                                return false;
                            }
                        }

                    }
                }
            }
            catch (Exception e)
            {
                // Any exception, whether from the selected sounds collection or from GetValue, is
                // shown and turned into false.
                Utils.ShowInfoMessage(LogEventType.Information, className, $"Couldn't fill iXML from database for id = {id} " + e.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Write LIST chunk to actual wave file
        /// </summary>
        /// <returns>success of writing</returns>
        public bool Write()
        {
            // A non-WAV file is left alone and reported as success; a WAV that was not opened is a
            // failure.
            if (!Utils.isWaveFile(fName))
                return true;
            if (!open)
                return false;
            try
            {
                // The read-only attribute is cleared up front because the finished temp file is
                // copied over this file.
                FileInfo fInfo = new FileInfo(fName);
                if (fInfo.IsReadOnly)
                    fInfo.IsReadOnly = false;
            }
            catch (Exception e)
            {
                Utils.LogWrite(LogEventType.Information, className + String.Format(": Couldn't set writable attribute for file {0}: {1}", Path.GetFileName(fName), e.ToString()));
                return false;
            }

            bool isAifFile = Utils.isAiffFile(fName);
            BinaryWriter writer = null;
            // Output goes to a temporary .wav first, so the original stays intact until the final
            // copy.
            string fileName = Path.ChangeExtension(Utils.GetTempFileName(), ".wav");
            DateTime StartTime = DateTime.Now;

            int dataHeaderSize = 0, listHeaderSize = 0;

            WaveStreamReader wavReader = null;

            try
            {
                using (writer = new BinaryWriter(File.Open(fileName, FileMode.Create)))
                {
                    using (wavReader = new WaveStreamReader(fName))
                    {
                        // Guards against a null list so the Align, Load and Save calls below can
                        // run.
                        if (list == null)
                            list = new LISTChunk();
                        WAVHDR wavHeader = Utils.WaveHeaderFill(wavReader);
                        // Block align rounded up to even, e.g. 3 becomes 4; the same value pads
                        // the new INFO chunk and every other chunk written below.
                        int align = (int)((wavHeader.wBlockAlign % 2 != 0) ? wavHeader.wBlockAlign + 1 : wavHeader.wBlockAlign);
                        list.aligment = align;
                        list.Align(0);
                        // The loop below skips the source's fmt chunk, since the format comes from
                        // wavHeader written here.
                        Utils.WaveHeaderdWrite(writer, wavHeader);
                        uint dataSize = 0;
                        uint dataPad = 0;

                        foreach (Chunk chunk in wavReader.chunkList)
                        {
                            // The old INFO chunk is dropped here; its replacement is appended
                            // after all other chunks.
                            if (chunk.signature.ToLower().CompareTo("list") == 0 && chunk.InnerText.StartsWith("INFO"))
                            {
                                continue;
                            }

                            if (chunk.signature.ToLower().CompareTo("fmt ") == 0)
                                continue;

                            if (chunk.signature.ToLower().CompareTo("data") == 0)
                            {
                                // Chunks keep their source order around the data chunk; the data
                                // header is rewritten and samples are copied in READ_SIZE blocks
                                // of 196,608 bytes.
                                dataHeaderSize = Utils.DataHeaderdWrite(writer, wavHeader);
                                int numBytesRead;
                                byte[] buffer = new byte[READ_SIZE];
                                // read data bytes from source file
                                while ((numBytesRead = wavReader.Read(buffer, 0, READ_SIZE)) > 0)
                                {
                                    writer.Write(buffer, 0, numBytesRead);
                                    dataSize += Convert.ToUInt32(numBytesRead);
                                }
                                // If the length of the data is odd then add one zero byte at the end
                                if ((dataSize % 2) != 0)
                                {
                                    // A pad byte keeps the next chunk on an even offset; it enters
                                    // the RIFF size through dataPad but not the data chunk's own
                                    // size.
                                    byte zero = 0;
                                    writer.Write(zero);
                                    dataPad = 1;
                                }
                                continue;
                            }

                            // Each other chunk is padded to the alignment, and its 8-byte header
                            // plus len is added to listHeaderSize, which sums every chunk written
                            // outside the header and data.
                            chunk.Align(align);
                            chunk.Save(writer);
                            listHeaderSize += chunk.len + 8;
                        }

                        // The new INFO chunk is appended only when Load reports success.
                        if (list.Load())
                        {
                            list.Align(align);
                            list.Save(writer);
                            listHeaderSize += list.len + 8;
                        }

                        // A non-zero cbSize adds the extra format bytes plus the 2-byte cbSize
                        // field itself.
                        int extraParamSize = wavHeader.cbSize;
                        if (extraParamSize > 0)
                            extraParamSize += 2;

                        // RIFF size is data plus pad plus 36 header bytes plus chunks plus extra
                        // format bytes, e.g. 1,001 data bytes, pad 1, 120 bytes of chunks and
                        // cbSize 0 give 1,001+1+36+120 = 1,158.
                        Utils.WaveDataHeaderLengthdWrite(writer, (uint)(dataSize + dataPad + 44 - 8 + listHeaderSize + extraParamSize),
                            dataSize, dataHeaderSize);
                    }
                    // Closed and nulled before copying so the temp file is no longer held open and
                    // finally does not close it again.
                    writer.Close();
                    writer = null;
                }

                // The original is overwritten in place and is never deleted before the new
                // content is copied over it.
                File.Copy(fileName, fName, true);
            }
            catch (Exception e)
            {
                // Any error while building or copying is logged and returns false.
                Utils.LogWrite(LogEventType.Error, "LISTChunkWriter: Couldn't add LIST to file" + Path.GetFileName(fName) + "\n" + e.ToString());
                return false;
            }
            finally
            {
                if (wavReader != null)
                    wavReader.Close();

                if (writer != null)
                    writer.Close();
                // The temp file is removed on every path; failing to delete it is only logged and
                // does not change the result.
                if (File.Exists(fileName))
                {
                    try
                    {
                        File.Delete(fileName);
                    }
                    catch (Exception e)
                    {
                        Utils.LogWrite(LogEventType.Error, "LISTChunkWriter: Couldn't delete temp. file " + fileName + "\n" + e.ToString());
                    }
                }
            }
            return true;
        }

        public bool setNewValue(string dbColumnName, string newValue)
        {
            try
            {
                // Only the empty string is refused, so a field cannot be cleared through this
                // method.
                if (newValue == string.Empty) { return false; }
                // An unknown column maps to NONE, which changes nothing on an opened writer yet
                // still leads to true.
                ulong parameter_value = GetLISTParameterType(dbColumnName);
                // A closed writer sets nothing and returns false here.
                if (!SetLISTParameter((LISTParameterType)parameter_value, newValue))
                    return false;
            }
            catch (Exception e)
            {
                // Exceptions, such as a null column name failing in GetLISTParameterType, are
                // logged and reported as false.
                Utils.LogWrite(LogEventType.Information, string.Format("ID3ChunkWriter : Couldn't set new LIST value for file {0}: {1}", Path.GetFileName(fName), e.ToString()));

                return false;
            }
            return true;
        }

        /// <summary>
        /// Nothing to release: every stream is opened and closed inside the method that uses it.
        /// </summary>
        void IDisposable.Dispose() { }
    }
}
