/*
 * Reads the chunk layout of a WAV or AIFF file, loads its iXML chunk (or seeds a new one from a
 * bext chunk), lets callers change iXML values, and writes the chunk back into the same file. Open
 * must succeed first: it fills chunkList, ixml, the index/exists/last flags and the fields bit
 * mask that the later calls read, and Get/SetiXMLParameter, frequency and Write return early while
 * it has not. The FillFrom methods and SetSnapPoint map column names to iXML parameters through
 * one table, OR each parameter into fields and store its value. Write then chooses between
 * appending after the last chunk, overwriting an iXML chunk that is already last, or rebuilding
 * the whole file through a temporary copy with iXML at the end. Each method opens and closes its
 * own streams, so no file handle is held between calls.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.IO;
using elvezo.Helper;
using elvezo.Models.Tools;
using elvezo.ViewModels;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Tools;
using elvezo.Database.Domain.Entities;


namespace elvezo.Chunks.Writers
{
    /// <summary>
    /// Holds the state of one file at a time; Clear, run by Open and Close, resets it so the same
    /// instance can be reused for another file, while the bext/ID3 writable flags and isLocalCloud
    /// keep their values across it.
    /// </summary>
    public class iXMLTailWriter : IDisposable
    {
        /// <summary>
        /// Stored by Open before the "http" and format checks, so it can hold a path even when Open
        /// returned false; the other methods pass it to Utils.isWaveFile and Utils.isAiffFile to
        /// pick the format.
        /// </summary>
        private string fName; // file name
        /// <summary>
        /// The iXML chunk being edited; Open replaces it with a fresh object, parsed from the file
        /// when the file has one, and Write serializes it.
        /// </summary>
        private iXmlChunk ixml;
        /// <summary>
        /// Bit mask of iXML values known to be present: Open sets bits for non-empty values plus a
        /// fixed set of root and BWF bits, and the Fill and Set methods OR in the enum value of
        /// each parameter they store. Bits are only ever added here; Clear is the one place that
        /// sets it back to 0.
        /// </summary>
        private ulong fields;
        /// <summary>
        /// Buffer size for copying large chunks in the rebuild paths; 196608 bytes is 192 KiB, so a
        /// 1,000,000-byte chunk copies in five full reads and one of 16,960 bytes when every read
        /// fills its buffer.
        /// </summary>
        private const int READ_SIZE = 196608;
        /// <summary>
        /// Root group: bits 0 to 6 (0x1 through 0x40); isRootField reports true when any one of
        /// them is set in a mask.
        /// </summary>
        private static ulong[] rootfields = { 0x0000000000000001,
                                              0x0000000000000002,
                                              0x0000000000000004,
                                              0x0000000000000008,
                                              0x0000000000000010,
                                              0x0000000000000020,
                                              0x0000000000000040 };
        /// <summary>
        /// BWF group: bits 7 to 12 plus bits 35, 36, 41 and 45; Open sets bits from this group for
        /// each BWF value it finds.
        /// </summary>
        private static ulong[] bwffields = { 0x0000000000000080,
                                             0x0000000000000100,
                                             0x0000000000000200,
                                             0x0000000000000400,
                                             0x0000000000000800,
                                             0x0000000000001000,
                                             0x0000000800000000,
                                             0x0000001000000000,
                                             0x0000020000000000,
                                             0x0000200000000000
                                            };
        /// <summary>
        /// Third group; every per-value bit that Open sets for the media, audio and musical values
        /// is in this table, and any one set bit makes the property further down return true.
        /// </summary>
        private static ulong[] stffields = { 0x0000000000002000,
                                             0x0000000000004000, 
                                             0x0000000000008000,
                                             0x0000000000010000,
                                             0x0000000000020000,
                                             0x0000000000040000,
                                             0x0000000000080000,
                                             0x0000000000100000,
                                             0x0000000000200000,
                                             0x0000000000400000,
                                             0x0000000000800000,
                                             0x0000000001000000,
                                             0x0000000002000000,
                                             0x0000000004000000,
                                             0x0000000008000000,
                                             0x0000000010000000,
                                             0x0000000020000000,
                                             0x0000000040000000,
                                             0x0000000080000000,
                                             0x0000000100000000,
                                             0x0000000200000000,
                                             0x0000000400000000,
                                             0x0000002000000000,
                                             0x0000004000000000,
                                             0x0000008000000000,
                                             0x0000010000000000,
                                             0x0000080000000000,
                                             0x0000100000000000
                                           };

        public iXmlChunk GetiXml
        {
            get
            {
                return ixml;
            }   
        }

        /// <summary>
        /// Open creates a new chunk object, so a chunk set here before Open is discarded; it has to
        /// be set after Open for Write to save it.
        /// </summary>
        public void SetiXml(iXmlChunk value)
        {
            ixml = value;
        }

        /// <summary>
        /// Both default to true in the constructors. When false and that chunk exists, Write skips
        /// the append and replace shortcuts, and the rebuilt file leaves that chunk out.
        /// </summary>
        public bool isBextWriteable { get; set; }
        public bool isId3Writeable { get; set; }

        /// <summary>
        /// Searches chunkList by four-character id compared in lowercase, which is why the ID3 test
        /// below carries a trailing space; all three return false while the list is empty, as after
        /// Clear.
        /// </summary>
        public bool isBextExists
        {
            get => chunkList.Exists(x => x.signature.ToLower() == "bext");
        }
        
        public bool isId3Exists
        {
            get => chunkList.Exists(x => x.signature.ToLower() == "id3 ");
        }

        public bool isAxmlExists
        {
            get => chunkList.Exists(x => x.signature.ToLower() == "axml");
        }


        public bool isLocalCloud { get; set; }

        /// <summary>
        /// Returns true on the first group bit found in the mask, e.g. 0x21 matches on 0x1; Open
        /// always sets 0x1, so this holds after every successful Open.
        /// </summary>
        private bool isRootField(ulong fields)
        {
            bool res = false;

            for (int i=0; i< rootfields.Length; ++i)
                if ((fields & rootfields[i]) == rootfields[i])
                {
                    res = true;
                    break;
                }

            return res;
        }

        /// <summary>
        /// Same test for the BWF group; Open always sets 0x80, so this too is true after every
        /// successful Open.
        /// </summary>
        private bool isBWFField(ulong fields)
        {
            bool res = false;

            for (int i = 0; i < bwffields.Length; ++i)
                if ((fields & bwffields[i]) == bwffields[i])
                {
                    res = true;
                    break;
                }

            return res;
        }

        /// <summary>
        /// Same test for the third group; its bits come only from values Open found non-empty or
        /// that the Fill and Set methods stored, so it tells whether any such value is present.
        /// </summary>
        private bool isSteinbergField(ulong fields)
        {
            bool res = false;

            for (int i = 0; i < stffields.Length; ++i)
                if ((fields & stffields[i]) == stffields[i])
                {
                    res = true;
                    break;
                }

            return res;
        }

        public string FileName
        {
            get
            {
                return fName; 
            }
        }

        public ulong Fields
        {
            get
            {
                return fields; 
            }
        }

        /// <summary>
        /// Reads only the bits in fields, not the chunk's current strings, so it reflects what Open
        /// found plus what was set since.
        /// </summary>
        public bool iXMLSteinbergExists
        {
            get
            {
                return isSteinbergField(fields); 
            }
        }
        
        /// <summary>
        /// Hands out the list object itself, not a copy; Append and Replace take its last entry as
        /// the chunk to extend or overwrite, so its order must stay the file order.
        /// </summary>
        public List<Chunk> ChunkList
        {
            get
            {
                return chunkList;
            }
        }

        /// <summary>
        /// Position of the iXML chunk in chunkList, or -1 when the file has none; Open derives last
        /// from it.
        /// </summary>
        private int index;
        private bool exists; //ixml chunk exists or not
        /// <summary>
        /// Open sets it when index + 1 equals the chunk count, e.g. iXML at index 3 of 4 chunks,
        /// and Write then overwrites that chunk in place with Replace.
        /// </summary>
        private bool last; // ixml chunk is a last chunk or not
        /// <summary>
        /// Set only at the very end of a successful Open; the read, write and frequency methods
        /// check it first.
        /// </summary>
        private bool open;
        /// <summary>
        /// Header read from the WAV file; its wBlockAlign sets the chunk alignment in Append and
        /// Replace and its sample rate is what frequency returns. Clear does not reset it.
        /// </summary>
        private WAVHDR wav;
        /// <summary>
        /// COMM chunk parsed during an AIFF Open and read only by frequency; it keeps its earlier
        /// value when the file has no COMM chunk with data.
        /// </summary>
        private CommChunk comm;
        /// <summary>
        /// Each entry keeps the offset of its chunk header: Append takes position + 8 + len as the
        /// end of the last chunk, and Replace truncates the file at position.
        /// </summary>
        private List<Chunk> chunkList; // chunk list of the file
        /// <summary>
        /// Keys are lowercase with underscores because GetiXMLParameterType turns spaces into
        /// underscores and lowercases its input before the lookup, so a key written any other way
        /// could never match. FillFromSound and FillFromResults walk every entry.
        /// </summary>
        private static Dictionary<string,iXMLParameterType> db2ixmlcolumns = new Dictionary<string, iXMLParameterType>()
        {
           {"notes",iXMLParameterType.NOTE },
           {"project_name",iXMLParameterType.PROJECT },
           {"tape",iXMLParameterType.TAPE },
           {"scene",iXMLParameterType.SCENE },
           {"take",iXMLParameterType.TAKE },
           {"coding_history",iXMLParameterType.BWFCodingHistory },
           {"description",iXMLParameterType.BWFDescription },
           {"original_date",iXMLParameterType.BWFOrigDate },
           {"origination_time",iXMLParameterType.BWFOrigTime },
           {"originator_ref",iXMLParameterType.BWFOriginatorRef },
           {"originator",iXMLParameterType.BWFOriginator },
           {"timecode",iXMLParameterType.BWFTimeReferenceLow },
           {"cd_title",iXMLParameterType.STMediaAlbum },
           {"comments",iXMLParameterType.STMediaComment },
           {"composer",iXMLParameterType.STAudioActor },
           {"subcategory",iXMLParameterType.STMusicalCategory },
           {"category",iXMLParameterType.STMediaCategoryPost },
           {"keywords",iXMLParameterType.STMusicalInstrument },
           {"cue_number",iXMLParameterType.STMediaTrackNumber },
           {"publisher",iXMLParameterType.STMediaCompany },
           {"library",iXMLParameterType.STMediaLibraryName },
           {"location",iXMLParameterType.STMediaRecordingLocation },
           {"track_title",iXMLParameterType.STMediaTrackTitle },
           {"artist",iXMLParameterType.STMediaArtist },
           {"designer",iXMLParameterType.STAudioSoundEditor },
           {"genre",iXMLParameterType.STMediaGenre },
           {"episode",iXMLParameterType.STAudioEpisode },
           {"rating",iXMLParameterType.STMediaRating },
           {"sync_point",iXMLParameterType.STAudioSyncpoint },
           {"manufacturer",iXMLParameterType.STMediaLibraryManufacturerName },
           {"copyright",iXMLParameterType.STSmfCopyRight },
           {"recordist",iXMLParameterType.STAudioSoundMixer },
           {"microphone",iXMLParameterType.STMediaRecordingMethod },
           {"mood",iXMLParameterType.STMusicalCharacter },
           {"bpm",iXMLParameterType.STMusicalTempo },
           {"short_id",iXMLParameterType.STMediaTemplateCategory },
           {"style",iXMLParameterType.STMusicalStyle },
           {"unique_id",iXMLParameterType.BWFUmid }
        };
        private const string className = "iXMLTailWriter";

        /// <summary>
        /// chunkList has to exist before Clear runs, because Clear empties it.
        /// </summary>
        public iXMLTailWriter(bool _isLocalCloud)
        {
            chunkList = new List<Chunk>();
            isBextWriteable = isId3Writeable = true;
            Clear();
            isLocalCloud = _isLocalCloud;
        }
        /// <summary>
        /// Same setup as the constructor above, with isLocalCloud false.
        /// </summary>
        public iXMLTailWriter()
        {
            chunkList = new List<Chunk>();
            isBextWriteable = isId3Writeable = true;
            Clear();
            isLocalCloud = false;
        }

        /// <summary>
        /// Puts the object back into the not-opened state; ixml, wav, comm, the writable flags and
        /// isLocalCloud keep their values.
        /// </summary>
        public void Clear()
        {
            fName = "";
            fields = 0;
            index = -1;
            last = false;
            exists = false;
            open = false;
            chunkList.Clear();
        }

        /// <summary>
        /// Returns false, with open still false, when the file is missing, its path starts with
        /// "http", neither format test accepts it, an AIFF header is not FORM with an AIFF or AIFC
        /// type, reading throws, or fewer than two chunks are found. On success chunkList, index,
        /// exists, last, ixml and fields are filled.
        /// </summary>
        public bool Open(string fileName)
        {
            Clear();
            if (!File.Exists(fileName))
                return false;
            fName = fileName;
            // fName is already stored when this or the format check returns false, so FileName can
            // be non-empty for a file that did not open.
            if (fName.StartsWith("http"))
                return false;

            if (!Utils.isWaveFile(fName) && !Utils.isAiffFile(fName))
                return false;

            // A bext chunk found in the scan is kept here so that, after the scan, its values can
            // fill the iXML BWF fields when the iXML chunk has none of its own.
            bool isBext = false;
            bool isFieldFilled = false;
            BextChunk bextel = null;

            int countChunks = 0;


            // A blank chunk is created up front so a file without iXML still has one to fill and
            // write.
            this.ixml = new iXmlChunk();

            if (Utils.isWaveFile(fName))
            {
                WaveStreamReader wav_reader = null;
                try
                {
                    using (wav_reader = new WaveStreamReader(fName))
                    {
                        // Count taken before the loop; every reader chunk is added below, so it
                        // equals chunkList.Count afterwards.
                        int size = wav_reader.chunkList.Count;
                        wav = Utils.WaveHeaderFill(wav_reader);
                        foreach (Chunk ch in wav_reader.chunkList)
                        {
                            // Ids are compared lowercase, so "iXML", "IXML" and "ixml" all match;
                            // with several iXML chunks the last one sets both ixml and index.
                            if (ch.signature.ToLower().CompareTo("ixml") == 0)
                            {
                                ixml = new iXmlChunk(ch);
                                index = countChunks;
                                exists = true;
                            }
                            else if (ch.signature.ToLower().CompareTo("bext") == 0)
                            {
                                isBext = true;
                                bextel = new BextChunk(ch);
                            }
                            else if (ch.signature.ToLower().CompareTo("data") == 0)
                            {
                                // The data chunk's len is replaced with the reader's Length before
                                // the chunk is listed, so this is the len Append sees when data is
                                // the last chunk.
                                ch.len = (int)wav_reader.Length;
                            }
                            chunkList.Add(ch);
                            ++countChunks;
                        }
                        // Zero or one chunk counts as a failed open.
                        if (size <= 1)
                            return false;
                        // With no iXML, index is -1 and index + 1 is 0, which never equals a count
                        // above 1, so last can only be true when an iXML chunk was found in final
                        // position.
                        if (index + 1 == size)
                            last = true;
                    }
                }
                catch (Exception e)
                {
                    Utils.LogWrite(LogEventType.Error, String.Format("iXMLTailWriter iXML: Read Error #2: {0}", e));
                    Utils.SetMark("iXML: Read Error #2", true);
                    return false;
                }
                finally
                {
                    if (wav_reader != null)
                        wav_reader.Close();
                }
            }
            else if (Utils.isAiffFile(fName))
            {
                BinaryReader reader = null;
                long size = 0;
                try
                {
                    // The AIFF layout is read directly: a 12-byte FORM header (id, big-endian
                    // size, form type) followed by chunks, each an id, a big-endian length and
                    // data padded to an even size.
                    using (reader = new BinaryReader(new FileStream(fName, FileMode.Open, FileAccess.Read)))
                    {

                        size = reader.BaseStream.Length;

                        byte[] sign = reader.ReadBytes(4);
                        StringBuilder sb = new StringBuilder();

                        // The id text stops at the first zero byte, so an id containing a NUL
                        // comes out shorter than four characters and fails the comparison.
                        for (int i = 0; i < sign.Length; ++i)
                        {
                            if (sign[i] == 0)
                                break;
                            sb.Append(Convert.ToChar(sign[i]).ToString());
                        }
                        string str = sb.ToString();

                        if (str.ToUpper().CompareTo("FORM") != 0)
                            return false;

                        // The FORM size is read and swapped, but the chunk scan is bounded by the
                        // real stream length instead.
                        uint magic_size = reader.ReadUInt32();
                        magic_size = Endian.SwapUInt32(magic_size);

                        byte[] sign_aif = reader.ReadBytes(4);
                        StringBuilder sba = new StringBuilder();

                        for (int i = 0; i < sign_aif.Length; ++i)
                        {
                            if (sign_aif[i] == 0)
                                break;
                            sba.Append(Convert.ToChar(sign_aif[i]).ToString());
                        }
                        str = sba.ToString();

                        // Both AIFF and AIFC form types are accepted.
                        if (str.ToUpper().CompareTo("AIFF") != 0 && str.ToUpper().CompareTo("AIFC") != 0)
                            return false;


                        bool flag = true;
                        uint len_chunk = 0;



                        // Walks the chunks until pos reaches the file length. Example: after the
                        // 12-byte header pos is 12, the id and length of a COMM chunk bring it to
                        // 20, and an 18-byte COMM ends at 38, where the next chunk starts.
                        do
                        {
                            long pos = reader.BaseStream.Seek(0, SeekOrigin.Current);
                            // The chunk's header offset, stored in the Chunk so Append and Replace
                            // can find the chunk later.
                            long chunkPos = pos;
                            if (pos < size)
                            {
                                byte[] s = reader.ReadBytes(4);
                                pos += s.Length;
                                if (pos < size)
                                {
                                    StringBuilder sb2 = new StringBuilder();

                                    for (int i = 0; i < s.Length; ++i)
                                    {
                                        if (s[i] == 0)
                                            break;
                                        sb2.Append(Convert.ToChar(s[i]).ToString());
                                    }
                                    str = sb2.ToString();

                                    len_chunk = Endian.SwapUInt32(reader.ReadUInt32());
                                    pos += 4;

                                    // A chunk whose stated length would run past the end of the
                                    // file is neither read nor listed.
                                    if (pos < size && ((pos + len_chunk) <= size))
                                    {

                                        byte[] data = reader.ReadBytes((int)len_chunk);
                                        // Skips the pad byte that follows odd-length data: a
                                        // 7-byte chunk moves the stream 8 bytes.
                                        reader.BaseStream.Seek(len_chunk % 2, SeekOrigin.Current);

                                        // Zero-length chunks are not listed; continue goes
                                        // straight to the while test with flag still true, so the
                                        // scan resumes at the current stream position.
                                        if (len_chunk == 0)
                                            continue;

                                        Chunk chunk = new Chunk(chunkPos, str, data);

                                        if (chunk.signature.ToLower().CompareTo("ixml") == 0)
                                        {
                                            ixml = new iXmlChunk(chunk);
                                            index = countChunks;
                                            exists = true;
                                        }
                                        else if (chunk.signature.ToLower().CompareTo("bext") == 0)
                                        {
                                            isBext = true;
                                            bextel = new BextChunk(chunk);
                                        }
                                        else if (chunk.signature.ToLower().CompareTo("comm") == 0)
                                        {
                                            comm = new CommChunk(chunk);
                                        }
                                        chunkList.Add(chunk);
                                        ++countChunks;

                                    }
                                }
                            }
                            // pos only decides when to stop; each pass reads the actual stream
                            // position again at its top.
                            pos += len_chunk;
                            if (pos >= size)
                                flag = false;
                        }
                        while (flag);

                        int siz = chunkList.Count;

                        if (siz <= 1)
                            return false;
                        if (index + 1 == siz)
                            last = true;

                    }
                }
                catch (Exception e)
                {
                    Utils.LogWrite(LogEventType.Error, "iXMLTailWriteriXML: Read Error #1: " + e.ToString());
                    Utils.SetMark("iXML: Read Error #1", true);
                    return false;
                }
                finally
                {
                    if (reader != null)
                        reader.Close();
                }
            }
            else
            {
                throw new Exception(String.Format(className + ".Open() implemented for WAV/AIFF files only!\r\n{0}", fName));
            }


            // Each non-empty iXML value sets its own bit; only BWF values set isFieldFilled, which
            // decides below whether bext data is copied in.
            if (exists)
            {
                if (ixml.NOTE != string.Empty) fields |= 0x0000000000000001;
                if (ixml.TIMECODE_RATE != string.Empty) fields |= 0x0000000000000002;
                if (ixml.TIMECODE_FLAG != string.Empty) fields |= 0x0000000000000004;
                if (ixml.PROJECT != string.Empty) fields |= 0x0000000000000008;
                if (ixml.TAPE != string.Empty) fields |= 0x0000000000000010;
                if (ixml.TAPE != string.Empty) fields |= 0x0000000000000010;
                if (ixml.SCENE != string.Empty) fields |= 0x0000000000000020;
                // isFieldFilled records that the iXML chunk already carries BWF data of its own.
                if (ixml.BWF_Coding_History != string.Empty) { fields |= 0x0000000000000080; isFieldFilled = true; }
                if (ixml.BWF_Description != string.Empty) { fields |= 0x0000000000000100; isFieldFilled = true; }
                if (ixml.BWF_Orig_Date != string.Empty) { fields |= 0x0000000000000200; isFieldFilled = true; }
                if (ixml.BWF_Orig_Time != string.Empty) { fields |= 0x0000000000000400; isFieldFilled = true; }
                if (ixml.BWF_Originator_Ref != string.Empty) { fields |= 0x0000000000000800; isFieldFilled = true; }
                if (ixml.BWF_Originator != string.Empty) { fields |= 0x0000000000001000; isFieldFilled = true; }
                // The time reference low and high values use bits 36 and 35, both in the BWF
                // group.
                if (ixml.BWF_TimeReferenceLow != string.Empty) { fields |= 0x0000001000000000; isFieldFilled = true; }
                if (ixml.BWF_TimeReferenceHigh != string.Empty) { fields |= 0x0000000800000000; isFieldFilled = true; }
                // Bit 42, set for the file-set count, is in none of the three group tables, so it
                // changes none of the group tests.
                if (ixml.BWF_File_Set_Total_Files != string.Empty) { fields |= 0x0000040000000000; isFieldFilled = true; }
                if (ixml.BWF_TrackList != string.Empty) { fields |= 0x0000200000000000; isFieldFilled = true; }
                if (ixml.MediaAlbum != string.Empty) fields |= 0x0000000000002000;
                if (ixml.AudioCDName != string.Empty) fields |= 0x0000000010000000;
                if (ixml.MediaComment != string.Empty) fields |= 0x0000000020000000;
                if (ixml.AudioActor != string.Empty) fields |= 0x0000000000004000;
                if (ixml.MediaCategoryPost != string.Empty) fields |= 0x0000000000008000;
                if (ixml.MusicalCategory != string.Empty) fields |= 0x0000000000010000;
                if (ixml.MediaTrackNumber != string.Empty) fields |= 0x0000000000020000;
                if (ixml.MediaCompany != string.Empty) fields |= 0x0000000000040000;
                if (ixml.MediaLibraryName != string.Empty) fields |= 0x0000000000080000;
                if (ixml.MediaRecordingLocation != string.Empty) fields |= 0x0000000000100000;
                if (ixml.MediaTrackTitle != string.Empty) fields |= 0x0000000000200000;
                if (ixml.MediaArtist != string.Empty) fields |= 0x0000000000400000;
                if (ixml.AudioSoundEditor != string.Empty) fields |= 0x0000000000800000;
                if (ixml.MediaGenre != string.Empty) fields |= 0x0000000001000000;
                if (ixml.AudioEpisode != string.Empty) fields |= 0x0000000002000000;
                if (ixml.MediaRating != string.Empty) fields |= 0x0000000004000000;
                if (ixml.AudioSyncpoint != string.Empty) fields |= 0x0000000008000000;
                if (ixml.MediaLibraryManufacturerName != string.Empty) fields |= 0x0000000040000000;
                if (ixml.SmfCopyRight != string.Empty) fields |= 0x0000000080000000;
                if (ixml.AudioSoundMixer != string.Empty) fields |= 0x0000000100000000;
                if (ixml.MusicalInstrument != string.Empty) fields |= 0x0000000200000000;
                if (ixml.MediaRecordingMethod != string.Empty) fields |= 0x0000000400000000;
                if (ixml.MusicalCharacter != string.Empty) fields |= 0x0000002000000000;
                if (ixml.MusicalTempo != string.Empty) fields |= 0x0000004000000000;
                if (ixml.MediaTemplateCategory != string.Empty) fields |= 0x0000008000000000;
                if (ixml.MusicalStyle != string.Empty) fields |= 0x0000010000000000;
                if (ixml.MediaLibrary != string.Empty) fields |= 0x0000080000000000;
                if (ixml.SmfSongName != string.Empty) fields |= 0x0000100000000000;
            }

            // Runs when the file has a bext chunk but no BWF value came from iXML, which includes
            // the case of no iXML chunk at all, since isFieldFilled is set only inside the block
            // above.
            if (isBext && !isFieldFilled)
            {
                ixml.BWF_Add(bextel);
            }
            // These root and BWF bits are set whatever the file holds, so after a successful Open
            // both groups always test as present; 0x4 and 0x40 in the root group, 0x400 and bits
            // 41, 42 and 45 on the BWF side, and the whole third group still depend on content.
            fields |= 0x0000000000000001;
            fields |= 0x0000000000000002;
            fields |= 0x0000000000000008;
            fields |= 0x0000000000000010;
            fields |= 0x0000000000000010;
            fields |= 0x0000000000000020;
            fields |= 0x0000000000000080;
            fields |= 0x0000000000000100;
            fields |= 0x0000000000000200;
            fields |= 0x0000000000000800;
            fields |= 0x0000000000001000;
            fields |= 0x0000001000000000;
            fields |= 0x0000000800000000; 

            // Coding history loses leading and trailing whitespace, whether it came from iXML or
            // from bext.
            string trim = ixml.BWF_Coding_History.Trim();
            ixml.BWF_Coding_History = trim;

            // open is set only here, after every check above has passed.
            open = true;
            return true;

        }

        /// <summary>
        /// Returns -1 until Open has succeeded or when the file is neither format; otherwise the
        /// WAV header's sample rate, or the COMM chunk's rate cast to long.
        /// </summary>
        public long frequency()
        {
            long res = -1;

            if (!open)
                return res;

            if (Utils.isWaveFile(fName))
            {
                res = wav.dwSampleRate;
            }
            else if (Utils.isAiffFile(fName))
            {
                res = (long)comm.sampleRate;
            }
            return res;
        }


        /// <summary>
        /// Copies detail rows into iXML: each row's field name is normalized and looked up, e.g.
        /// "Track Title" becomes "track_title" and maps to STMediaTrackTitle. Rows with a null or
        /// empty value, and names that map to 0, are skipped. Returns false on the first failed set
        /// or any exception, leaving the values stored so far in place.
        /// </summary>
        public bool FillFromDetails(ObservableCollection<DetailPanelModel> detailsItem)
        {

            try
            {
                // Holds the collection's lock while iterating, so other code that locks the same
                // collection cannot change it during the loop.
                lock (detailsItem)
                {

                    foreach (var detail_item in detailsItem)
                    {
                        string col = detail_item.field;
                        string val = string.Empty;
                        if (detail_item.value != null)
                        {
                            val = detail_item.value.ToString();
                        }

                        if (val == string.Empty)
                            continue;

                        var pType = GetiXMLParameterType(col);

                        if (pType == 0)
                            continue;

                        // The parameter's enum value is ORed into fields as its bit before the
                        // value is stored.
                        fields |= pType;
                        // SetiXMLParameter fails only when Open has not succeeded, so in practice
                        // this stops at the first row of an unopened file.
                        if (SetiXMLParameter((iXMLParameterType)pType, val) == false)
                        {
                            return false;
                        }
                    }
                }
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Walks every mapped column, reads the value from the sound record and stores each
        /// non-empty one, then always sets the originator to a fixed string. There is no exception
        /// handling here, so a throw from GetValue or from the sync-point conversion reaches the
        /// caller.
        /// </summary>
        public bool FillFromSound(Sound sound)
        {

            foreach (var db2ixml in db2ixmlcolumns)
            {
                string column = db2ixml.Key;
                // A null value becomes "" and is skipped, so an empty database column never clears
                // an existing iXML value.
                string val = sound.GetValue(column) == null ? "" : sound.GetValue(column).ToString();
                if (val != "")
                {
                    var pType = GetiXMLParameterType(db2ixml.Key);

                    fields |= pType;
                    if (SetiXMLParameter((iXMLParameterType)pType, val) == false)
                    {
                        Utils.ShowInfoMessage(LogEventType.Error, className + String.Format(": Couldn't set iXML parameter {0} for file", column), System.IO.Path.GetFileName(fName));
                        return false;
                    }
                }
            }

            // The originator is written after the loop, so a value that came from the "originator"
            // column is always overwritten.
            if (SetiXMLParameter(iXMLParameterType.BWFOriginator, "ElveZo") == false)
            {
                Utils.LogWrite(LogEventType.Error, className + String.Format(": Couldn't set iXML parameter {0} for file", "originator"), Path.GetFileName(fName));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Same mapping as FillFromSound, but the sound is looked up by id among the selected
        /// results. If no selected sound has that id nothing changes and true is returned; if
        /// several do, each is applied in list order and the later values win. Exceptions show a
        /// message and return false.
        /// </summary>
        public bool FillFromResults(long id)
        {
            try
            {
                for (int i = 0; i < ResultsViewModel.Instance.SelectedSounds.Count; i++)
                {
                    var sound = ResultsViewModel.Instance.SelectedSounds[i];
                    if (sound.id == id)
                    {
                        foreach (var db2ixml in db2ixmlcolumns)
                        {
                            string column = db2ixml.Key;
                            string val = sound.GetValue(column) == null ? "" : sound.GetValue(column).ToString();
                            if (val != "")
                            {
                                var pType = GetiXMLParameterType(db2ixml.Key);

                                fields |= pType;
                                if (SetiXMLParameter((iXMLParameterType)pType, val) == false)
                                {
                                    Utils.ShowInfoMessage(LogEventType.Error, className + String.Format(": Couldn't set iXML parameter {0} for file", column), System.IO.Path.GetFileName(fName));
                                    return false;
                                }
                            }
                        }
                        if (SetiXMLParameter(iXMLParameterType.BWFOriginator, "ElveZo") == false)
                        {
                            Utils.ShowInfoMessage(LogEventType.Error, className + String.Format(": Couldn't set iXML parameter {0} for file", "originator"), System.IO.Path.GetFileName(fName));
                            return false;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Utils.ShowInfoMessage(LogEventType.Error, className, "Couldn't fill iXML from database for id = " + id.ToString() + " " + e.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sets bit 0x8000000, the same bit Open uses for AudioSyncpoint, then stores the value
        /// through the sync-point rules in SetiXMLParameter, which can store 0 or a rescaled
        /// position instead of the value given.
        /// </summary>
        public bool SetSnapPoint(string sync_point)
        {
            try
            {
                fields |= 0x0000000008000000;
                if (SetiXMLParameter(iXMLParameterType.STAudioSyncpoint, sync_point) == false)
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the enum value as a ulong so callers can OR it straight into fields; names not
        /// in the table return NONE's value. Matching ignores case and treats spaces as
        /// underscores, e.g. "Cue Number" finds "cue_number". A null name throws on Replace.
        /// </summary>
        public static ulong GetiXMLParameterType(string columnName)
        {
            iXMLParameterType pType = iXMLParameterType.NONE;

            string id = columnName.Replace(" ", "_").ToLower();

            if (!db2ixmlcolumns.ContainsKey(id))
            {
                return (ulong)pType;
            }

            pType = db2ixmlcolumns[id];

            return (ulong)pType;
        }

        /// <summary>
        /// Reads one value from ixml by parameter type; before a successful Open it logs and
        /// returns "", and a type without a case also returns "".
        /// </summary>
        public string GetiXMLParameter(iXMLParameterType type)
        {


            string val = "";

            if (!open)
            {
                Utils.LogWrite(LogEventType.Error, "iXMLTailWriter: try to get iXML field for not opened file");
                return val;
            }

            ulong flags = fields;
            switch (type)
            {
                case iXMLParameterType.NOTE:
                    val = ixml.NOTE;
                    break;
                case iXMLParameterType.TIMECODE_RATE:
                    val = ixml.TIMECODE_RATE;
                    break;
                case iXMLParameterType.TIMECODE_FLAG:
                    val = ixml.TIMECODE_FLAG;
                    break;
                case iXMLParameterType.PROJECT:
                    val = ixml.PROJECT;
                    break;
                case iXMLParameterType.TAPE:
                    val = ixml.TAPE;
                    break;
                case iXMLParameterType.SCENE:
                    val = ixml.SCENE;
                    break;
                case iXMLParameterType.TAKE:
                    val = ixml.TAKE;
                    break;
                case iXMLParameterType.BWFCodingHistory:
                    val = ixml.BWF_Coding_History;
                    break;
                case iXMLParameterType.BWFDescription:
                    val = ixml.BWF_Description;
                    break;
                case iXMLParameterType.BWFOrigDate:
                    val = ixml.BWF_Orig_Date;
                    break;
                case iXMLParameterType.BWFOrigTime:
                    val = ixml.BWF_Orig_Time;
                    break;
                case iXMLParameterType.BWFTimeReferenceHigh:
                    val = ixml.BWF_TimeReferenceHigh;
                    break;
                case iXMLParameterType.BWFTimeReferenceLow:
                    val = ixml.BWF_TimeReferenceLow;
                    break;
                case iXMLParameterType.BWFOriginatorRef:
                    val = ixml.BWF_Originator_Ref;
                    break;
                case iXMLParameterType.BWFOriginator:
                    val = ixml.BWF_Originator;
                    break;
                case iXMLParameterType.BWFUmid:
                    val = ixml.BWF_Umid;
                    break;
                case iXMLParameterType.STMediaAlbum:
                    val = ixml.MediaAlbum;
                    break;
                case iXMLParameterType.STAudioCDName:
                    val = ixml.AudioCDName;
                    break;
                case iXMLParameterType.STMediaComment:
                    val = ixml.MediaComment;
                    break;
                case iXMLParameterType.STAudioActor:
                    val = ixml.AudioActor;
                    break;
                case iXMLParameterType.STMediaCategoryPost:
                    val = ixml.MediaCategoryPost;
                    break;
                case iXMLParameterType.STMusicalCategory:
                    val = ixml.MusicalCategory;
                    break;
                case iXMLParameterType.STMediaTrackNumber:
                    val = ixml.MediaTrackNumber;
                    break;
                case iXMLParameterType.STMediaCompany:
                    val = ixml.MediaCompany;
                    break;
                case iXMLParameterType.STMediaLibraryName:
                    val = ixml.MediaLibraryName;
                    break;
                case iXMLParameterType.STMediaRecordingLocation:
                    val = ixml.MediaRecordingLocation;
                    break;
                case iXMLParameterType.STMediaTrackTitle:
                    val = ixml.MediaTrackTitle;
                    break;
                case iXMLParameterType.STMediaArtist:
                    val = ixml.MediaArtist;
                    break;
                case iXMLParameterType.STAudioSoundEditor:
                    val = ixml.AudioSoundEditor;
                    break;
                case iXMLParameterType.STMediaGenre:
                    val = ixml.MediaGenre;
                    break;
                case iXMLParameterType.STAudioEpisode:
                    val = ixml.AudioEpisode;
                    break;
                case iXMLParameterType.STMediaRating:
                    val = ixml.MediaRating;
                    break;
                case iXMLParameterType.STAudioSyncpoint:
                    val = ixml.AudioSyncpoint;
                    break;
                case iXMLParameterType.STMediaLibraryManufacturerName:
                    val = ixml.MediaLibraryManufacturerName;
                    break;
                case iXMLParameterType.STSmfCopyRight:
                    val = ixml.SmfCopyRight;
                    break;
                case iXMLParameterType.STAudioSoundMixer:
                    val = ixml.AudioSoundMixer;
                    break;
                case iXMLParameterType.STMusicalInstrument:
                    val = ixml.MusicalInstrument;
                    break;
                case iXMLParameterType.STMediaRecordingMethod:
                    val = ixml.MediaRecordingMethod;
                    break;
                case iXMLParameterType.STMusicalCharacter:
                    val = ixml.MusicalCharacter;
                    break;
                case iXMLParameterType.STMusicalTempo:
                    val = ixml.MusicalTempo;
                    break;
                case iXMLParameterType.STMediaTemplateCategory:
                    val = ixml.MediaTemplateCategory;
                    break;
                case iXMLParameterType.STMusicalStyle:
                    val = ixml.MusicalStyle;
                    break;
                case iXMLParameterType.BWFFileSetTotalFiles:
                    val = ixml.BWF_File_Set_Total_Files;
                    break;
                case iXMLParameterType.STMediaLibrary:
                    val = ixml.MediaLibrary;
                    break;
                case iXMLParameterType.STSmfSongName:
                    val = ixml.SmfSongName;
                    break;
                case iXMLParameterType.BWFTrackList:
                    val = ixml.BWF_TrackList;
                    break;
                default:
                    break;
            }

            return val;
        }

        /// <summary>
        /// Stores the value in the matching ixml property. Returns false only when Open has not
        /// succeeded; a type without a case is ignored and still returns true. fields is not
        /// changed here, so callers set the bit themselves.
        /// </summary>
        public bool SetiXMLParameter(iXMLParameterType type, string value)
        {
            if (!open)
            {
                Utils.LogWrite(LogEventType.Error, "iXMLTailWriter: try to set iXML field for not opened file");
                return false;
            }

            ulong flags = fields;
            switch (type)
            {
                case iXMLParameterType.NOTE:
                    ixml.NOTE = value;
                    break;
                case iXMLParameterType.TIMECODE_RATE:
                    ixml.TIMECODE_RATE = value;
                    break;
                case iXMLParameterType.TIMECODE_FLAG:
                    ixml.TIMECODE_FLAG = value;
                    break;
                case iXMLParameterType.PROJECT:
                    ixml.PROJECT = value;
                    break;
                case iXMLParameterType.TAPE:
                    ixml.TAPE = value;
                    break;
                case iXMLParameterType.SCENE:
                    ixml.SCENE = value;
                    break;
                case iXMLParameterType.TAKE:
                    ixml.TAKE = value;
                    break;
                case iXMLParameterType.BWFCodingHistory:
                    ixml.BWF_Coding_History = value;
                    break;
                case iXMLParameterType.BWFDescription:
                    ixml.BWF_Description = value;
                    break;
                case iXMLParameterType.BWFOrigDate:
                    ixml.BWF_Orig_Date = value;
                    break;
                case iXMLParameterType.BWFOrigTime:
                    ixml.BWF_Orig_Time = value;
                    break;
                case iXMLParameterType.BWFTimeReferenceHigh:
                    ixml.BWF_TimeReferenceHigh = value;
                    break;
                case iXMLParameterType.BWFTimeReferenceLow:
                    ixml.BWF_TimeReferenceLow = value;
                    break;
                case iXMLParameterType.BWFOriginatorRef:
                    ixml.BWF_Originator_Ref = value;
                    break;
                case iXMLParameterType.BWFOriginator:
                    ixml.BWF_Originator = value;
                    break;
                case iXMLParameterType.BWFUmid:
                    ixml.BWF_Umid = value;
                    break;
                case iXMLParameterType.STMediaAlbum:
                    ixml.MediaAlbum = value;
                    break;
                case iXMLParameterType.STAudioCDName:
                    ixml.AudioCDName = value;
                    break;
                case iXMLParameterType.STMediaComment:
                    ixml.MediaComment = value;
                    break;
                case iXMLParameterType.STAudioActor:
                    ixml.AudioActor = value;
                    break;
                case iXMLParameterType.STMediaCategoryPost:
                    ixml.MediaCategoryPost = value;
                    break;
                case iXMLParameterType.STMusicalCategory:
                    ixml.MusicalCategory = value;
                    break;
                case iXMLParameterType.STMediaTrackNumber:
                    ixml.MediaTrackNumber = value;
                    break;
                case iXMLParameterType.STMediaCompany:
                    ixml.MediaCompany = value;
                    break;
                case iXMLParameterType.STMediaLibraryName:
                    ixml.MediaLibraryName = value;
                    break;
                case iXMLParameterType.STMediaRecordingLocation:
                    ixml.MediaRecordingLocation = value;
                    break;
                case iXMLParameterType.STMediaTrackTitle:
                    ixml.MediaTrackTitle = value;
                    break;
                case iXMLParameterType.STMediaArtist:
                    ixml.MediaArtist = value;
                    break;
                case iXMLParameterType.STAudioSoundEditor:
                    ixml.AudioSoundEditor = value;
                    break;
                case iXMLParameterType.STMediaGenre:
                    ixml.MediaGenre = value;
                    break;
                case iXMLParameterType.STAudioEpisode:
                    ixml.AudioEpisode = value;
                    break;
                case iXMLParameterType.STMediaRating:
                    ixml.MediaRating = value;
                    break;
                case iXMLParameterType.STAudioSyncpoint:
                    // During region or reversed processing the sync point is stored as "0",
                    // whatever value was passed.
                    if (MainWindowViewModel.Instance.isRegion() || MainWindowViewModel.Instance.IsReversed)
                    {
                        ixml.AudioSyncpoint = 0.ToString();
                        break;
                    }
                    else if (MainWindowViewModel.Instance.IsCopyProcessing)
                    {
                        // In copy processing the sync point is a sample position rescaled twice
                        // and rounded. Example: 48000 with a 48000 Hz source and a 44100 Hz
                        // transfer rate becomes 44100, and if the pitch frequency were 96000 the
                        // second step halves it to 22050. Convert.ToInt32 throws FormatException
                        // for text that is not an integer.
                        double tempSpot = Convert.ToInt32(value);
                        // Dequeuing and enqueuing the same rate rotates the queue by one, so
                        // successive calls read successive entries; an empty queue makes Dequeue
                        // throw InvalidOperationException.
                        var fromSampleRate = MainWindowViewModel.Instance.sampleRateToSpot.Dequeue();
                        var toSampleRate = (double)MainWindowViewModel.Instance.GetTransferSampleRate((int)fromSampleRate) / fromSampleRate;
                        MainWindowViewModel.Instance.sampleRateToSpot.Enqueue(fromSampleRate);
                        tempSpot *= toSampleRate;

                        var sourceFreq = MainWindowViewModel.Instance.calcRealFreqFromPitchSliderValue(fromSampleRate, (float)PitchSliderViewModel.Instance.sliderPitch);

                        // Second scaling step: source rate over the pitch-adjusted frequency from
                        // the slider; equal rates leave the position unchanged.
                        tempSpot = (double)fromSampleRate / sourceFreq * tempSpot;
                        tempSpot = Math.Round(tempSpot);

                        value = tempSpot.ToString();
                    }
                    ixml.AudioSyncpoint = value;
                    break;
                case iXMLParameterType.STMediaLibraryManufacturerName:
                    ixml.MediaLibraryManufacturerName = value;
                    break;
                case iXMLParameterType.STSmfCopyRight:
                    ixml.SmfCopyRight = value;
                    break;
                case iXMLParameterType.STAudioSoundMixer:
                    ixml.AudioSoundMixer = value;
                    break;
                case iXMLParameterType.STMusicalInstrument:
                    ixml.MusicalInstrument = value;
                    break;
                case iXMLParameterType.STMediaRecordingMethod:
                    ixml.MediaRecordingMethod = value;
                    break;
                case iXMLParameterType.STMusicalCharacter:
                    ixml.MusicalCharacter = value;
                    break;
                case iXMLParameterType.STMusicalTempo:
                    ixml.MusicalTempo = value;
                    break;
                case iXMLParameterType.STMediaTemplateCategory:
                    ixml.MediaTemplateCategory = value;
                    break;
                case iXMLParameterType.STMusicalStyle:
                    ixml.MusicalStyle = value;
                    break;
                case iXMLParameterType.STMediaLibrary:
                    ixml.MediaLibrary = value;
                    break;
                case iXMLParameterType.STSmfSongName:
                    ixml.SmfSongName = value;
                    break;
                case iXMLParameterType.BWFFileSetTotalFiles:
                    ixml.BWF_File_Set_Total_Files = value;
                    break;
                case iXMLParameterType.BWFTrackList:
                    ixml.BWF_TrackList = value;
                    break;
                default:
                    break;
            }


            return true;
        }

        /// <summary>
        /// For STMediaAlbum the value goes into AudioCDName and for STMediaCompany into
        /// MediaLibraryManufacturerName; the album and company fields themselves are not touched,
        /// and fields is not changed. Any other type, a file of another format or a file that is
        /// not open gives false.
        /// </summary>
        public bool SetiXMLSTMediaAlbumOrCompany(iXMLParameterType iXMLField, string newValue)
        {
            bool res = false;

            if (!Utils.isWaveFile(fName) && !Utils.isAiffFile(fName))
            {
                return res;
            }

            switch (iXMLField)
            {
                case iXMLParameterType.STMediaAlbum:
                    res = SetiXMLParameter(iXMLParameterType.STAudioCDName, newValue);
                    break;

                case iXMLParameterType.STMediaCompany:
                    res = SetiXMLParameter(iXMLParameterType.STMediaLibraryManufacturerName, newValue);
                    break;
                default:
                    break;

            }

            return res;
        }

        /// <summary>
        /// Used when the file has no iXML chunk: cuts off anything past the end of the last listed
        /// chunk, pads that chunk to the alignment and rewrites its size, appends the iXML chunk,
        /// then patches the container size at offset 4. Works in place on the original file and
        /// returns false after any exception.
        /// </summary>
        private bool Append()
        {
            int size = chunkList.Count;

            // The last chunk in file order; the new iXML goes directly after it.
            Chunk chunk = chunkList[size - 1];


            int alignment = 2;

            if (Utils.isWaveFile(fName))
            {
                // Block alignment rounded up to even: wBlockAlign 3 gives 4, 4 stays 4, 1 gives 2;
                // AIFF keeps 2.
                alignment = (int)((wav.wBlockAlign % 2 != 0) ? wav.wBlockAlign + 1 : wav.wBlockAlign);
            }
            // True for every AIFF file; it selects big-endian size fields below.
            bool isAif32bitFloat = Utils.isAiffFile(fName) ? true : false;

            FileStream fs = null;
            BinaryWriter writer = null;

            try
            {
                long fileSize = 0;

                // End of the last chunk, found as header offset + 8-byte header + data length; a
                // chunk at offset 36 holding 1000 bytes ends at 1044.
                long temp = chunk.position + 8 + chunk.len;

                using (fs = new FileStream(fName, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
                {

                    fileSize = fs.Seek(0, SeekOrigin.End);

                    // Bytes past that end are cut off, so the iXML chunk lands directly after the
                    // last listed chunk.
                    if (temp < fileSize)
                    {
                        fs.SetLength(temp);
                    }

                    fs.Seek(0, SeekOrigin.End);

                    using (writer = new BinaryWriter(fs))
                    {
                        // With alignment 4, a 1002-byte chunk has remainder 2, so 2 zero bytes are
                        // appended and its size field becomes 1004; a chunk already on the
                        // boundary is left as it is.
                        if (chunk.len % alignment > 0)
                        {
                            int paddingSize = alignment - (chunk.len % alignment);
                            byte[] padding = new byte[paddingSize];

                            for (int i = 0; i < paddingSize; ++i)
                            {
                                padding[i] = 0;
                            }

                            int newSize = chunk.len + paddingSize;

                            // The size field is 4 bytes past the chunk's header offset; it is
                            // written big-endian for AIFF and as a little-endian int for WAV.
                            writer.Seek((int)chunk.position + 4, SeekOrigin.Begin);
                            if (isAif32bitFloat)
                            {
                                writer.Write(Endian.SwapUInt32((uint)newSize));
                            }
                            else
                            {
                                writer.Write(newSize);
                            }

                            // Back to the end so the padding follows the chunk data.
                            writer.Seek(0, SeekOrigin.End);

                            writer.Write(padding);
                        }

                        // Here the alignment reaches the iXML chunk through its aligment field and
                        // Align(0); the rebuild path in Write passes it as the Align argument
                        // instead.
                        ixml.aligment = (int)alignment;
                        ixml.Align(0);


                        // For AIFF the header is written by hand, the "iXML" id and a big-endian
                        // length before the payload; WAV uses the chunk's own Save.
                        if (isAif32bitFloat)
                        {
                            byte[] id = { (byte)'i', (byte)'X', (byte)'M', (byte)'L' };
                            uint len = Endian.SwapUInt32((uint)ixml.len);
                            writer.Write(id);
                            writer.Write(len);
                            writer.Write(ixml.data);
                        }
                        else
                        {
                            ixml.Save(writer);
                        }
                        // The container size at offset 4 excludes its own 8-byte id and size, so a
                        // 5000-byte file records 4992.
                        fileSize = writer.Seek(0, SeekOrigin.End);

                        writer.Seek(4, SeekOrigin.Begin);
                        if (isAif32bitFloat)
                        {
                            writer.Write(Endian.SwapUInt32((uint)(fileSize - 8)));
                        }
                        else
                        {
                            writer.Write((uint)(fileSize - 8));
                        }
                    }
                }
            }
            catch
            {
                Utils.SetMark("iXML: Couldn't Append.", true);
                return false;
            }
            finally
            {
                if (fs != null)
                    fs.Close();
                if (writer != null)
                    writer.Close();
            }
            return true;
        }

        /// <summary>
        /// Used when the iXML chunk is the last one: truncates the file at that chunk's header
        /// offset, writes the new iXML there and patches the size at offset 4. Every byte before
        /// the old iXML stays as it was; any exception returns false.
        /// </summary>
        private bool Replace()
        {
            int size = chunkList.Count;

            // Write calls this only when last is true, so this entry is the old iXML chunk.
            Chunk chunk = chunkList[size - 1];

            int alignment = 2;
            if (Utils.isWaveFile(fName))
            {
                alignment = (int)((wav.wBlockAlign % 2 != 0) ? wav.wBlockAlign + 1 : wav.wBlockAlign);
            }
            bool isAif32bitFloat = Utils.isAiffFile(fName) ? true : false;

            FileStream fs = null;
            BinaryWriter writer = null;
            try
            {
                long fileSize = 0;

                using (fs = new FileStream(fName, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
                {

                    // Drops the old iXML and anything after it, so the new chunk may be shorter or
                    // longer than the old one.
                    fs.SetLength(chunk.position);

                    using (writer = new BinaryWriter(fs))
                    {
                        ixml.aligment = (int)alignment;
                        ixml.Align(0);

                        // Writing starts at the new end, which is where the old iXML header began.
                        writer.Seek(0, SeekOrigin.End);

                        if (isAif32bitFloat)
                        {
                            byte[] id = { (byte)'i', (byte)'X', (byte)'M', (byte)'L' };
                            uint len = Endian.SwapUInt32((uint)ixml.len);
                            writer.Write(id);
                            writer.Write(len);
                            writer.Write(ixml.data);
                        }
                        else
                        {
                            ixml.Save(writer);
                        }

                        fileSize = writer.Seek(0, SeekOrigin.End);

                        writer.Seek(4, SeekOrigin.Begin);
                        if (isAif32bitFloat)
                        {
                            writer.Write(Endian.SwapUInt32((uint)(fileSize - 8)));
                        }
                        else
                        {
                            writer.Write((uint)(fileSize - 8));
                        }
                    }
                }
            }
            catch
            {
                return false;
            }
            finally
            {
                if (fs != null)
                    fs.Close();
                if (writer != null)
                    writer.Close();
            }
            return true;
        }
        /// <summary>
        /// Saves ixml into the file. Does nothing and returns true for formats other than WAV and
        /// AIFF, and returns false before a successful Open. Otherwise it clears a read-only
        /// attribute and uses Append when there is no iXML, Replace when iXML is last, and a full
        /// rebuild through a temporary file in every other case.
        /// </summary>
        public bool Write()
        {
            if (!Utils.isWaveFile(fName) && !Utils.isAiffFile(fName))
                return true;

            if (!open)
                return false;

            FileInfo fileInfo;
            bool isAiff;

            try
            {
                fileInfo = new FileInfo(this.fName);
                // The attribute is cleared and not set again afterwards, so a read-only file stays
                // writable after Write.
                if (fileInfo.IsReadOnly)
                {
                    fileInfo.IsReadOnly = false;
                }
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, className + String.Format(": Couldn't set writable attribute for file {0}: {1}", Path.GetFileName(fName), ex));
                return false;
            }


            isAiff = Utils.isAiffFile(fName) ? true : false;

            // Append keeps every existing chunk, so it is used only when a bext and an ID3 chunk
            // would each be kept anyway; otherwise control falls through, last is false for a file
            // without iXML, and the rebuild runs.
            if (!exists)
            {
                if (isBextWriteable || !isBextExists)
                {
                    if (isId3Writeable || !isId3Exists)
                    {
                        return Append();
                    }
                }

            }

            // Replace also keeps every chunk before the iXML, so it needs the same bext and ID3
            // conditions.
            if (last)
            {
                if (isBextWriteable || !isBextExists)
                {
                    if (isId3Writeable || !isId3Exists)
                    {
                        return Replace();
                    }
                }
            }

            BinaryWriter writer = null;
            // The temporary file gets the extension of the source format.
            string tempFileName = isAiff ? System.IO.Path.ChangeExtension(Helper.Utils.GetTempFileName(), ".aif") : System.IO.Path.ChangeExtension(Helper.Utils.GetTempFileName(), ".wav");

            if (!isAiff)
            {

                DateTime tempTime = DateTime.Now;

                int lenChunkFmt = 0;
                int lenChunkOther = 0;
                WaveStreamReader wav_reader = null;
                try
                {
                    using (writer = new BinaryWriter(File.Open(tempFileName, FileMode.Create)))
                    {

                        using (wav_reader = new WaveStreamReader(fName))
                        {

                            // The first pass only locates bext and axml, stopping once both are
                            // found; a missing bext is replaced by an empty BextChunk.
                            AxmlChunk axml = null;
                            BextChunk bextChunk = null;
                            foreach (var chunk in wav_reader.chunkList)
                            {
                                if (chunk.signature.ToLower().CompareTo("bext") == 0)
                                {
                                    bextChunk = new BextChunk(chunk);
                                }
                                else if (chunk.signature.ToLower().CompareTo("axml") == 0)
                                {
                                    axml = new AxmlChunk(chunk);
                                }

                                if (axml != null && bextChunk != null)
                                    break;
                            }

                            if (bextChunk == null)
                                bextChunk = new BextChunk();

                            WAVHDR wavHeader = Utils.WaveHeaderFill(wav_reader);
                            int alignment = (int)((wavHeader.wBlockAlign % 2 != 0) ? wavHeader.wBlockAlign + 1 : wavHeader.wBlockAlign);

                            bextChunk.aligment = alignment;
                            bextChunk.Align(0);
                            if (axml != null)
                            {
                                axml.aligment = alignment;
                                axml.Align(0);
                            }
                            // Order of the new file: header, bext when writable, axml, the
                            // remaining chunks with data in its original place, and iXML last.
                            Helper.Utils.WaveHeaderdWrite(writer, wavHeader);

                            // When bext is not writable it is written nowhere, because the copy
                            // loop skips bext as well, so the rebuilt file has no bext chunk.
                            if (isBextWriteable)
                            {
                                bextChunk.Save(writer);
                                // lenChunkOther adds each written chunk's payload plus its 8-byte
                                // header, for the RIFF size computed at the end.
                                lenChunkOther += bextChunk.len + 8;
                            }
                            // The axml follows it; the copy loop below skips the source one.
                            if (axml != null)
                            {
                                axml.Save(writer);
                                lenChunkOther += axml.len + 8;
                            }

                            uint len = 0;
                            foreach (var chunk in wav_reader.chunkList)
                            {

                                // The old iXML and any axml chunk (written above) are not copied,
                                // and neither is fmt, which the header already covers. ID3 is
                                // copied only when writable. The new iXML is always written last.
                                if (chunk.signature.ToLower().CompareTo("bext") == 0)
                                {
                                    // Bext was already written, or left out, before this loop.
                                    continue;
                                }
                                else if (chunk.signature.ToLower().CompareTo("axml") == 0)
                                {
                                    continue;
                                }
                                else if (chunk.signature.ToLower().CompareTo("fmt ") == 0)
                                {
                                    continue;
                                }
                                else if (chunk.signature.ToLower().CompareTo("data") == 0)
                                {
                                    // Writes the data chunk header; the number it returns goes to
                                    // the final length patch together with the audio byte count.
                                    lenChunkFmt = Helper.Utils.DataHeaderdWrite(writer, wavHeader);

                                    const int size = READ_SIZE;
                                    byte[] data1 = new byte[size];
                                    int readed;

                                    // Audio is read through the reader, not from the chunk object,
                                    // in READ_SIZE blocks; len counts the bytes actually written.
                                    while ((readed = wav_reader.Read(data1, 0, size)) > 0)
                                    {
                                        writer.Write(data1, 0, readed);
                                        len += Convert.ToUInt32(readed);
                                    }

                                    // An odd audio length gets one zero pad byte, and len includes
                                    // it: 1001 bytes become 1002.
                                    if (len % 2 != 0)
                                    {
                                        byte byt = 0;
                                        writer.Write(byt);
                                        ++len;
                                    }

                                    continue;
                                }
                                else if (chunk.signature.ToLower().CompareTo("ixml") == 0)
                                {
                                    continue;
                                }
                                else if (chunk.signature.ToLower().CompareTo("id3 ") == 0)
                                {
                                    if (!isId3Writeable)
                                    {
                                        continue;
                                    }
                                }
                                // Every other kept chunk is aligned to the block alignment before
                                // saving, and its new len counts toward the RIFF size.
                                chunk.Align(alignment);
                                chunk.Save(writer);
                                lenChunkOther += chunk.len + 8;

                            }

                            // The source is closed here so the original file can be deleted below;
                            // setting null keeps the later checks from closing it again.
                            wav_reader.Close();
                            wav_reader = null;

                            // The new iXML goes last, aligned the same way as the copied chunks.
                            ixml.Align(alignment);
                            ixml.Save(writer);

                            lenChunkOther += ixml.len + 8;

                            // A non-zero cbSize adds two more bytes to the size, so cbSize 22
                            // counts as 24.
                            int cbsize = wavHeader.cbSize;

                            if (cbsize > 0)
                            {
                                cbsize += 2;
                            }

                            // RIFF size is the audio bytes plus 36 (a 44-byte header less the
                            // 8-byte RIFF id and size) plus every other chunk plus the cbSize
                            // bytes; len 1000, lenChunkOther 500 and cbSize 0 give 1536.
                            Utils.WaveDataHeaderLengthdWrite(writer, (uint)((uint)(len + 44 - 8) + (uint)lenChunkOther + cbsize),
                                len, lenChunkFmt);
                        }
                        // Closed before the move so the temporary file is flushed and no longer
                        // open.
                        writer.Close();
                        writer = null;
                    }
                    if (wav_reader != null)
                        wav_reader.Close();

                    // The original is deleted and the temporary file moved into its place; the
                    // saved creation time is put back, because the moved file would otherwise
                    // carry the temporary file's time.
                    DateTime creationTime = File.GetCreationTime(fName);

                    File.Delete(fName);
                    File.Move(tempFileName, fName);

                    File.SetCreationTime(fName, creationTime);
                }
                catch (Exception ex)
                {
                    Helper.Utils.LogWrite(LogEventType.Warning, "iXMLTailWriter: Couldn't add iXML to file" + System.IO.Path.GetFileName(fName) + "\n" + ex.ToString());
                    return false;
                }
                finally
                {
                    if (wav_reader != null)
                        wav_reader.Close();
                    if (writer != null)
                        writer.Close();

                    // After a successful move the temporary path no longer exists, so this only
                    // removes a leftover from a failed run; a failed delete is only logged.
                    if (System.IO.File.Exists(tempFileName))
                    {
                        try
                        {
                            System.IO.File.Delete(tempFileName);
                        }
                        catch (Exception ee)
                        {
                            Helper.Utils.LogWrite(LogEventType.Warning, "iXMLTailWriter: Couldn't delete temp. file " + tempFileName + "\n" + ee.ToString());
                        }
                    }
                }
            }
            else
            {
                //writing aif file
                //temp file name

                BinaryReader reader = null;
                long fileSize = 0;

                int alignment = 2;

                try
                {
                    // The AIFF rebuild copies the FORM header and the chunks it keeps into the
                    // temporary file, appends the new iXML, then patches the FORM size.
                    writer = new BinaryWriter(File.Open(tempFileName, FileMode.Create));

                    using (reader = new BinaryReader(new FileStream(fName, FileMode.Open, FileAccess.Read)))
                    {
                        fileSize = reader.BaseStream.Length;

                        byte[] sign = reader.ReadBytes(4);

                        StringBuilder sb = new StringBuilder();

                        for (int i = 0; i < sign.Length; ++i)
                        {
                            if (sign[i] == 0)
                                break;
                            sb.Append(Convert.ToChar(sign[i]).ToString());
                        }
                        string str = sb.ToString();

                        if (str.ToUpper().CompareTo("FORM") != 0)
                            return false;

                        // The source FORM size is copied as read; it is overwritten at the end
                        // with the new total.
                        uint size = reader.ReadUInt32();
                        Endian.SwapUInt32(size);

                        writer.Write(sign);
                        writer.Write(size);

                        byte[] sign_aif = reader.ReadBytes(4);
                        StringBuilder sba = new StringBuilder();

                        for (int i = 0; i < sign_aif.Length; ++i)
                        {
                            if (sign_aif[i] == 0)
                                break;
                            sba.Append(Convert.ToChar(sign_aif[i]).ToString());
                        }
                        str = sba.ToString();

                        if (str.ToUpper().CompareTo("AIFF") != 0 && str.ToUpper().CompareTo("AIFC") != 0)
                            return false;

                        writer.Write(sign_aif);


                        bool flag = true;
                        uint len_chunk = 0;



                        // Copies chunks in file order, leaving out iXML, AXML, bext when not
                        // writable and ID3 when not writable; the new iXML is appended after the
                        // loop.
                        do
                        {
                            long pos = reader.BaseStream.Seek(0, SeekOrigin.Current);
                            if (pos < fileSize)
                            {
                                byte[] s = reader.ReadBytes(4);
                                pos += s.Length;
                                if (pos < fileSize)
                                {
                                    StringBuilder sb2 = new StringBuilder();

                                    for (int i = 0; i < s.Length; ++i)
                                    {
                                        if (s[i] == 0)
                                            break;
                                        sb2.Append(Convert.ToChar(s[i]).ToString());
                                    }
                                    str = sb2.ToString();

                                    uint raw_len = reader.ReadUInt32();
                                    len_chunk = Endian.SwapUInt32(raw_len);
                                    pos += 4;

                                    if (pos < fileSize && ((pos + len_chunk) <= fileSize))
                                    {
                                        // Pad size for an even length: remainder 0 gives 2, which
                                        // is reset to 0, and remainder 1 gives 1, so a 7-byte
                                        // chunk gets align 1.
                                        int align = alignment - (int)(len_chunk % alignment);
                                        if (align == 2)
                                            align = 0;
                                        byte[] paddingArray = new byte[align];
                                        for (int i = 0; i < align; ++i)
                                            paddingArray[i] = 0;

                                        // SSND, and any other chunk over 4 MiB that is kept (see
                                        // below), is copied in READ_SIZE pieces.
                                        if (str.ToUpper().CompareTo("SSND") == 0 || (len_chunk > (4 * 1024 * 1024) &&
                                            str.ToUpper().CompareTo("IXML") != 0 && str.ToUpper().CompareTo("AXML") != 0 &&
                                            (str.ToUpper().CompareTo("BEXT") != 0 || isBextWriteable) &&
                                            (str.ToUpper().CompareTo("ID3 ") != 0 || isId3Writeable)))
                                        {
                                            // For an odd chunk the written length includes the pad
                                            // byte, so 7 becomes 8; otherwise raw_len still holds
                                            // the big-endian bytes as read and is written back
                                            // unchanged.
                                            if (align == 1)
                                            {
                                                raw_len = Endian.SwapUInt32((uint)(len_chunk + align));
                                            }

                                            writer.Write(s);
                                            writer.Write(raw_len);


                                            int size2 = READ_SIZE;
                                            uint lll = 0;
                                            int readed2;
                                            byte[] data1 = new byte[size2];

                                            // The first read is the smaller of READ_SIZE and the
                                            // chunk length, and each later read is cut to what
                                            // remains: 500,000 bytes copy as 196,608, 196,608 and
                                            // 106,784 when every read is full.
                                            size2 = (((long)len_chunk - size2) > 0 ? (int)size2 : (int)len_chunk);
                                            while ((readed2 = reader.Read(data1, 0, size2)) > 0)
                                            {
                                                writer.Write(data1, 0, readed2);
                                                lll += Convert.ToUInt32(readed2);
                                                if (lll >= len_chunk)
                                                {
                                                    break;
                                                }
                                                else if ((len_chunk - lll) < size2)
                                                {
                                                    size2 = (int)(len_chunk - lll);
                                                }
                                                else
                                                {
                                                    size2 = (int)size2;
                                                }
                                            }
                                            // Skips the source pad byte; a zero pad of the same
                                            // size is then written to the copy.
                                            reader.BaseStream.Seek(align, SeekOrigin.Current);
                                            // Adding the pad to len_chunk keeps the pos estimate
                                            // below in step with the stream.
                                            if (align == 1)
                                            {
                                                len_chunk += (uint)align;
                                            }
                                            writer.Write(paddingArray);
                                        }
                                        else
                                        {
                                            // Chunks larger than 4 MiB that are dropped (see below)
                                            // are skipped and not written to the new file.
                                            if (len_chunk > (4 * 1024 * 1024))
                                            {
                                                // Seeks past both the data and its pad byte without
                                                // reading them.
                                                reader.BaseStream.Seek(len_chunk + align, SeekOrigin.Current);
                                            }
                                            else
                                            {
                                                // Chunks up to 4 MiB are read whole; the nested
                                                // tests below decide whether they are written.
                                                byte[] data = reader.ReadBytes((int)len_chunk);
                                                reader.BaseStream.Seek(align, SeekOrigin.Current);
                                                if (str.ToUpper().CompareTo("IXML") != 0 &&
                                                    (str.ToUpper().CompareTo("BEXT") != 0 || isBextWriteable))
                                                {
                                                    if (str.ToUpper().CompareTo("ID3 ") != 0 || isId3Writeable)
                                                    {

                                                        if (str.ToUpper().CompareTo("AXML") != 0)
                                                        {

                                                            // Odd-length kept chunks get the same length bump
                                                            // and pad byte as in the streamed branch.
                                                            if (align == 1)
                                                            {
                                                                len_chunk += (uint)align;
                                                                raw_len = Endian.SwapUInt32(len_chunk);
                                                            }

                                                            writer.Write(s);
                                                            writer.Write(raw_len);

                                                            writer.Write(data);
                                                            writer.Write(paddingArray);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            pos += len_chunk;
                            if (pos >= fileSize)
                                flag = false;
                        }
                        while (flag);


                        // The iXML header states an even length: a 1001-byte payload is recorded
                        // as 1002 and followed by one zero byte.
                        int lenData = ixml.len;
                        int odd = lenData % 2;

                        if (odd != 0)
                            ++lenData;

                        // Id bytes come from the chunk's signature string, one byte per character,
                        // so the signature needs at least four characters.
                        StringBuilder sbiXML = new StringBuilder(this.ixml.signature);
                        for (int i = 0; i < 4; ++i)
                        {
                            writer.Write(Convert.ToByte(sbiXML[i]));
                        }
                        writer.Write(Endian.SwapUInt32((uint)lenData));
                        writer.Write(ixml.data);

                        if (odd != 0)
                        {
                            byte b = 0;
                            writer.Write(b);
                        }


                        // The FORM size is the new file length minus its 8-byte id and size,
                        // written big-endian at offset 4.
                        uint size1 = (uint)writer.Seek(0, SeekOrigin.End);
                        size1 -= 8;

                        writer.Seek(4, SeekOrigin.Begin);
                        writer.Write(Endian.SwapUInt32(size1));
                        writer.Close();
                        writer = null;
                        if (reader != null)
                            reader.Close();


                        // Same swap as in the WAV branch: delete the original, move the temporary
                        // file in, restore the creation time.
                        DateTime creationTime = File.GetCreationTime(fName);

                        File.Delete(fName);
                        File.Move(tempFileName, fName);

                        File.SetCreationTime(fName, creationTime);
                    }
                }
                catch
                {
                    // Failures on this path return false without logging; the finally block still
                    // removes a leftover temporary file.
                    return false;
                }
                finally
                {
                    if (reader != null)
                        reader.Close();
                    if (writer != null)
                        writer.Close();

                    if (System.IO.File.Exists(tempFileName))
                    {
                        try
                        {
                            System.IO.File.Delete(tempFileName);
                        }
                        catch (Exception e)
                        {
                            Helper.Utils.LogWrite(LogEventType.Warning, "iXMLTailWriter: Couldn't delete temporary file " + tempFileName + "\n" + e.Message);
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Only resets state; every method closes its own streams, so nothing else needs releasing.
        /// </summary>
        public void Close()
        {
            Clear();
        }

        /// <summary>
        /// Explicit interface implementation, reached through a using block or an IDisposable cast;
        /// it just calls Close.
        /// </summary>
        void IDisposable.Dispose()
        {
            Close();
        }
    }


}
