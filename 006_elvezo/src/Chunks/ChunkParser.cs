/*
 * Reads metadata from audio files and produces two kinds of output. For the import path it appends
 * Tag records (group, name, value) to the tags list and keeps the chunks that parsed; for display,
 * ReadAllTagsFromFile pushes rows into MetadataViewModel.Instance. Each per-format entry point
 * (WAV, AIFF, MP3, OGG, WMA, MP4, FLAC) opens the file, walks or fetches its chunks or tag frames,
 * and hands each known chunk to a private parser, which sets flags on the ImportingParameter and
 * adds tags. Errors are caught per call, written to the caller's StringCollection and reported
 * through an int result, so one bad chunk does not stop the others. The isExtendedFMT and
 * ExtendedFMTBytes fields are shared by ReadAllTagsFromFile, IsNotNormalChannelOrder and
 * HasExtraBytes, and each of these resets them first.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text;
using System.IO;
using Avalonia;

namespace elvezo.Chunks
{
    /// <summary>
    /// Disposing clears both lists and nothing else. Every reader and stream used here is opened
    /// and closed inside the method that uses it, so the parser holds no file handle between calls.
    /// </summary>
    public class ChunkParser : IDisposable
    {
        /// <summary>
        /// Accumulates entries across every Parse* call on the same instance, and only Dispose
        /// removes them, so parsing two files with one parser mixes their tags. Group names are
        /// built as a prefix plus a section, for example "WAV.BEXT" or "AIF.ID3v2".
        /// </summary>
        public IList<Tag> tags;
        /// <summary>
        /// A chunk is added only after its parser returned non-zero, so this lists, in file order,
        /// the chunks whose tags were actually taken.
        /// </summary>
        public IList<Chunk> chunks;
        /// <summary>
        /// True when the last wave file read had an extended fmt chunk. ReadAllTagsFromFile,
        /// IsNotNormalChannelOrder and HasExtraBytes each set it to false before reading.
        /// </summary>
        private bool isExtendedFMT = false;
        /// <summary>
        /// The extra bytes of that extended fmt chunk, or null when isExtendedFMT is false. The
        /// speaker mask is read from byte offset 2, and only when at least 22 bytes are present.
        /// </summary>
        private byte[] ExtendedFMTBytes = null;

        /// <summary>
        /// Starts with empty lists so the Parse* methods can append without null checks.
        /// </summary>
        public ChunkParser()
        {
            tags = new List<Tag>();
            chunks = new List<Chunk>();
        }
        /// <summary>
        /// Finds "&lt;description&gt;" case-insensitively, then the next "&lt;/description&gt;"
        /// after it, and returns the text between them; 13 is the length of the opening tag. If
        /// either tag is missing, the whole comment comes back unchanged. Example: for
        /// "&lt;x&gt;&lt;description&gt;Rain&lt;/description&gt;&lt;/x&gt;", pos1 is 3, the text
        /// starts at 16 and pos2 is 20, so Substring(16, 4) gives "Rain". Only the first
        /// description element is taken.
        /// </summary>
        public static String ID3v2XMLComment(String comment)
        {
            int pos1, pos2;
            string s = comment;
            pos1 = comment.IndexOf("<description>", 0, StringComparison.InvariantCultureIgnoreCase);
            if(pos1 != -1)
            {
                // The search for the closing tag starts at pos1, so a closing tag that appears
                // before the opening one is never used.
                pos2 = comment.IndexOf("</description>", pos1, StringComparison.InvariantCultureIgnoreCase);
                if(pos2 != -1)
                    if ((comment.Length > (pos2 - (pos1 + 13))))
                        s = comment.Substring(pos1 + 13, pos2 - (pos1 + 13));
            }
            return s;
        }
        /// <summary>
        /// A lighter pass than ParseWaveTags: it reads ID3 fields from the whole file, then only
        /// the first bext chunk, and stops. The results of ParseID3 and ParseBextChunk are not
        /// checked, so it returns 1 unless opening the wave reader or walking its chunk list
        /// throws; their own failures show only in strErrors. Matched chunks are not added to the
        /// chunks list.
        /// </summary>
        public int ParseWaveTagsLight(String fileName, elvezo.FileImport.ImportingParameter parms, StringCollection strErrors)
        {
            // With the "WAV" prefix the groups become "WAV.ID3v2" and "WAV.BEXT", the same names
            // ParseWaveTags produces.
            String prefix = "WAV";
            try
            {
                // ID3 is read before the wave reader is opened, so a failure inside ParseID3 is
                // only recorded and does not stop the bext pass.
                this.ParseID3(fileName, parms, strErrors, prefix);
                using (WaveStreamReader reader = new WaveStreamReader(fileName))
                {
                    foreach (Chunk tag in reader.chunkList)
                    {
                        // Signatures are lower-cased before the comparison, so "bext" and "BEXT"
                        // both match. The break keeps a second bext chunk from adding a duplicate
                        // set of tags.
                        if (tag.signature.ToLower().CompareTo("bext") == 0)
                        {
                            this.ParseBextChunk(fileName, tag, parms, strErrors, prefix);
                            break;
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                // Error lines hold the method name, the file name, a tab and the message.
                // Returning 0 tells the caller that this file gave nothing more.
                strErrors.Add("ParseWaveTagsLight: " + fileName + "\t" + exc.Message);
                return 0;
            }
            return 1;
        }
        /// <summary>
        /// Copies the string's UTF-16 code units byte for byte, with no encoding step. Each char
        /// becomes two bytes, so "AB" becomes the four bytes 41 00 42 00 on a little-endian
        /// machine.
        /// </summary>
        private static byte[] GetBytes(String str)
        {
            byte[] bytes = new byte[str.Length * sizeof(char)];
            System.Buffer.BlockCopy(str.ToCharArray(), 0, bytes, 0, bytes.Length);
            return bytes;
        }

        /// <summary>
        /// The reverse of GetBytes: every two bytes become one char, in the machine's byte order.
        /// </summary>
        private static String GetString(byte[] bytes)
        {
            char[] chars = new char[bytes.Length / sizeof(char)];
            System.Buffer.BlockCopy(bytes, 0, chars, 0, bytes.Length);
            return new String(chars);
        }
        /// <summary>
        /// Opens the whole file through ID3ChunkWriter rather than a single chunk, and adds a tag
        /// for each of seven fields that is non-empty. Some fields are renamed: CD_Title becomes
        /// "Album", Comments becomes "Sub_Category", Index becomes "Track" and Track_Title becomes
        /// "Title". The using block disposes the writer even when reading a property throws.
        /// </summary>
        public int ParseID3(String fileName, elvezo.FileImport.ImportingParameter parms, StringCollection strErrors, String prefix)
        {
            try
            {
                using (Writers.ID3ChunkWriter writer = new Writers.ID3ChunkWriter(fileName))
                {
                    // A tag is added only for a non-empty field, so a file without ID3 data adds
                    // nothing and leaves isWAVId3 as it was. Whenever a field is found, isWAVId3
                    // is set, whatever the prefix.
                    if (writer.Artist.Length > 0) { tags.Add(new Tag(prefix + ".ID3v2", "Artist", writer.Artist)); parms.isWAVId3 = true; }
                    if (writer.CD_Title.Length > 0) { tags.Add(new Tag(prefix + ".ID3v2", "Album", writer.CD_Title)); parms.isWAVId3 = true; }
                    if (writer.Genre.Length > 0) { tags.Add(new Tag(prefix + ".ID3v2", "Genre", writer.Genre)); parms.isWAVId3 = true; }
                    if (writer.Track_Title.Length > 0) { tags.Add(new Tag(prefix + ".ID3v2", "Title", writer.Track_Title)); parms.isWAVId3 = true; }
                    if (writer.Comments.Length > 0) { tags.Add(new Tag(prefix + ".ID3v2", "Sub_Category", writer.Comments)); parms.isWAVId3 = true; }
                    if (writer.Index.Length > 0) { tags.Add(new Tag(prefix + ".ID3v2", "Track", writer.Index)); parms.isWAVId3 = true; }
                    if (writer.Publisher.Length > 0) { tags.Add(new Tag(prefix + ".ID3v2", "Publisher", writer.Publisher)); parms.isWAVId3 = true; }
                }
            }
            catch (Exception exc)
            {
                strErrors.Add("ParseID3: " + fileName + "\t" + exc.Message);
                return 0;
            }
            return 1;
        }
        /// <summary>
        /// The main wave pass. Returns 1 on success, 0 on any failure, and -1 when the exception
        /// message ends with "is aif file", which lets the caller tell a mis-named AIFF apart from
        /// a broken wave. IEEE float data (FormatTag 3) with fewer than 32 bits per sample is
        /// refused before any tag is added. Each other chunk is routed by its lower-cased signature
        /// to one parser, and is added to chunks only when that parser returns non-zero. Chunks
        /// with unrecognized signatures are passed over without a message.
        /// </summary>
        public int ParseWaveTags(string fileName, elvezo.FileImport.ImportingParameter parms, StringCollection strErrors)
        {
            // The reader is declared outside the try so the finally block can close it on every
            // path, including the early return from the float check.
            WaveStreamReader reader = null;
            try
            {
                reader = new WaveStreamReader(fileName);
                // Example: FormatTag 3 with BitsPerSample 24 logs "wrong bits per sample=24" and
                // returns 0 with no tags added.
                if (reader.FormatTag == 3 && reader.BitsPerSample < 32)
                {
                    strErrors.Add("ParseWaveTags: " + fileName + "\twrong bits per sample=" + reader.BitsPerSample + " for FormatTag=3 (IEEE floating-point)");
                    return 0;
                }
                // Closed before the loop because the loop works only on chunkList, and the parsers
                // receive Chunk objects or the file name. The finally block calls Close again.
                reader.Close();
                foreach (Chunk tag in reader.chunkList)
                {
                    // The data and fmt chunks hold audio and format information, not metadata, so
                    // they are skipped. "fmt " keeps its trailing space in the comparison, as do
                    // "id3 " and "cue " below.
                    if (tag.signature.ToLower().CompareTo("data") == 0)
                        continue;
                    if (tag.signature.ToLower().CompareTo("fmt ") == 0)
                        continue;
                    if (tag.signature.ToLower().CompareTo("bext") == 0)
                    {
                        // Example: if the BextChunk constructor throws, ParseBextChunk logs to
                        // strErrors and returns 0. The chunk is left out of chunks, and the loop
                        // moves on to the next chunk.
                        if (ParseBextChunk(fileName, tag, parms, strErrors, "WAV") != 0) chunks.Add(tag);
                        continue;
                    }
                    if (tag.signature.ToLower().CompareTo("nmix") == 0)
                    {
                        // ParseNmixChunk takes no prefix and always writes to the group
                        // "WAV.NMIX".
                        if (ParseNmixChunk(fileName, tag, parms, strErrors) != 0) chunks.Add(tag);
                        continue;
                    }
                    if (tag.signature.ToLower().CompareTo("sndm") == 0)
                    {
                        if (ParseSndmChunk(fileName, tag, parms, strErrors, "WAV") != 0) chunks.Add(tag);
                        continue;
                    }
                    if (tag.signature.ToLower().CompareTo("list") == 0)
                    {
                        if (ParseListChunk(fileName, tag, parms, strErrors, "WAV") != 0) chunks.Add(tag);
                        continue;
                    }
                    if (tag.signature.ToLower().CompareTo("ixml") == 0)
                    {
                        if (ParseiXmlChunk(fileName, tag, parms, strErrors, "WAV") != 0) chunks.Add(tag);
                        continue;
                    }
                    if (tag.signature.ToLower().CompareTo("axml") == 0)
                    {
                        if (ParseAxmlChunk(fileName, tag, parms, strErrors, "WAV") != 0) chunks.Add(tag);
                        continue;
                    }
                    // Only an id3 chunk that really holds ID3v2 data counts. ParseID3Chunk returns
                    // 0 when it does not, so the chunk is not added to chunks and no error is
                    // logged.
                    if (tag.signature.ToLower().CompareTo("id3 ") == 0)
                    {
                        if (ParseID3Chunk(fileName, tag, parms, strErrors, "WAV") != 0) chunks.Add(tag);
                        continue;
                    }
                    if (tag.signature.ToLower().CompareTo("cue ") == 0)
                    {
                        if (ParseCueChunk(fileName, tag, parms, strErrors, "WAV") != 0) chunks.Add(tag);
                        continue;
                    }
                    if (tag.signature.ToLower().CompareTo("acid") == 0)
                    {
                        if (ParseAcidChunk(fileName, tag, parms, strErrors, "WAV") != 0) chunks.Add(tag);
                        continue;
                    }
                }
            }
            catch (Exception exc)
            {
                strErrors.Add("ParseWaveTags: " + fileName + "\t" + exc.Message);
                // The message text is the only signal used for the -1 result; any other exception
                // gives 0.
                if (exc.Message.EndsWith("is aif file") == true)
                    return -1;
                else
                    return 0;
            }
            finally
            {
                // Covers the case where the constructor threw and left reader null.
                if (reader != null)
                    reader.Close();
            }
            return 1;
        }

        /// <summary>
        /// Sets isBext before parsing, so the flag stays true even if BextChunk throws. On success
        /// it adds all ten bext fields, empty or not, under the prefix plus ".BEXT". The numeric
        /// fields TimeReferenceHigh, TimeReferenceLow and Version are written as decimal strings.
        /// </summary>
        private int ParseBextChunk(String fileName, Chunk tag, elvezo.FileImport.ImportingParameter parms, StringCollection strErrors, String prefix)
        {
            String Description = "";
            try
            {
                parms.isBext = true;
                BextChunk bextchunk = new BextChunk(tag);
                Description = bextchunk.Description;
                tags.Add(new Tag(prefix + ".BEXT", "CodingHistory", bextchunk.CodingHistory));
                tags.Add(new Tag(prefix + ".BEXT", "Description", Description));
                tags.Add(new Tag(prefix + ".BEXT", "OriginationDate", bextchunk.OriginationDate));
                tags.Add(new Tag(prefix + ".BEXT", "OriginationTime", bextchunk.OriginationTime));
                tags.Add(new Tag(prefix + ".BEXT", "Originator", bextchunk.Originator));
                tags.Add(new Tag(prefix + ".BEXT", "OriginatorReference", bextchunk.OriginatorReference));
                // The time reference is stored as the two 32-bit halves exactly as found in the
                // chunk. ReadAllTagsFromFile shows how the halves combine into one sample count.
                tags.Add(new Tag(prefix + ".BEXT", "TimeReferenceHigh", bextchunk.TimeReferenceHigh.ToString()));
                tags.Add(new Tag(prefix + ".BEXT", "TimeReferenceLow", bextchunk.TimeReferenceLow.ToString()));
                tags.Add(new Tag(prefix+".BEXT", "Umid", bextchunk.UMID));
                tags.Add(new Tag(prefix+".BEXT", "Version", bextchunk.Version.ToString()));
            }
            catch (Exception exc)
            {
                strErrors.Add("ParseBextChunk: " + fileName + ": " + exc.Message);
                return 0;
            }
            return 1;
        }

        /// <summary>
        /// Adds three tags for each index, always in the order Description, Start, Time, so a
        /// consumer can regroup them by threes; Indexes 2 gives six tags. countAxmlIndexes and
        /// AxmlFullDescription are written only when there is at least one index. With zero indexes
        /// the method still returns 1, and isAxml stays set.
        /// </summary>
        private int ParseAxmlChunk(String fileName, Chunk tag, elvezo.FileImport.ImportingParameter parms, StringCollection strErrors, String prefix)
        {
            try
            {
                parms.isAxml = true;
                AxmlChunk chu = new AxmlChunk(tag);
                Int32 iCount = chu.Indexes;
                if (iCount > 0)
                {
                    parms.countAxmlIndexes = iCount;
                    // i runs from 0 to Indexes - 1, and Description(i), Start(i) and Time(i) are
                    // each called for every index in that range.
                    for (Int32 i = 0; i < iCount; i++)
                    {
                        tags.Add(new Tag(prefix + ".AXML", "Description", chu.Description(i)));
                        tags.Add(new Tag(prefix + ".AXML", "Start", chu.Start(i)));
                        tags.Add(new Tag(prefix + ".AXML", "Time", chu.Time(i)));
                    }
                    parms.AxmlFullDescription = chu.FullDescription;
                }
            }
            catch (Exception exc)
            {
                strErrors.Add("ParseAxmlChunk: " + fileName + ": " + exc.Message);
                return 0;
            }
            return 1;
        }

        /// <summary>
        /// Adds one tag for each non-empty field of the LIST chunk, seventeen fields in all, under
        /// the prefix plus ".LIST". The tag names are the LISTChunk property names as they stand,
        /// for example "Track_Title"; the ID3 paths, by contrast, rename their fields. An exception
        /// returns 0, and any tags already added before it stay in the list.
        /// </summary>
        private int ParseListChunk(String fileName, Chunk tag, elvezo.FileImport.ImportingParameter parms, StringCollection strErrors, String prefix)
        {
            try
            {
                // isList is set before the LISTChunk is built, so it stays true even when parsing
                // fails.
                parms.isList = true;
                LISTChunk list = new LISTChunk(tag);
                if (list.Artist.Length > 0)
                    tags.Add(new Tag(prefix + ".LIST", "Artist", list.Artist));
                if (list.Category.Length > 0)
                    tags.Add(new Tag(prefix + ".LIST", "Category", list.Category));
                if (list.CD_Title.Length > 0)
                    tags.Add(new Tag(prefix + ".LIST", "CD_Title", list.CD_Title));
                if (list.Comments.Length > 0)
                    tags.Add(new Tag(prefix + ".LIST", "Comments", list.Comments));
                if (list.Copyright.Length > 0)
                    tags.Add(new Tag(prefix + ".LIST", "Copyright", list.Copyright));
                if (list.Designer.Length > 0)
                    tags.Add(new Tag(prefix + ".LIST", "Designer", list.Designer));
                if (list.Genre.Length > 0)
                    tags.Add(new Tag(prefix + ".LIST", "Genre", list.Genre));
                if (list.Keywords.Length > 0)
                    tags.Add(new Tag(prefix + ".LIST", "Keywords", list.Keywords));
                if (list.Library.Length > 0)
                    tags.Add(new Tag(prefix + ".LIST", "Library", list.Library));
                if (list.Location.Length > 0)
                    tags.Add(new Tag(prefix + ".LIST", "Location", list.Location));
                if (list.Manufacturer.Length > 0)
                    tags.Add(new Tag(prefix + ".LIST", "Manufacturer", list.Manufacturer));
                if (list.Notes.Length > 0)
                    tags.Add(new Tag(prefix + ".LIST", "Notes", list.Notes));
                if (list.Original_Date.Length > 0)
                    tags.Add(new Tag(prefix + ".LIST", "Original_Date", list.Original_Date));
                if (list.Originator.Length > 0)
                    tags.Add(new Tag(prefix + ".LIST", "Originator", list.Originator));
                if (list.Recordist.Length > 0)
                    tags.Add(new Tag(prefix + ".LIST", "Recordist", list.Recordist));
                if (list.Track_Title.Length > 0)
                    tags.Add(new Tag(prefix + ".LIST", "Track_Title", list.Track_Title));
                if (list.Sub_Category.Length > 0)
                    tags.Add(new Tag(prefix + ".LIST", "Sub_Category", list.Sub_Category));
            }
            catch (Exception exc)
            {
                strErrors.Add("ParseListChunk: " + fileName + ": " + exc.Message);
                return 0;
            }
            return 1;
        }
        /// <summary>
        /// Builds a LISTChunk for callers that want the object rather than tags. When the
        /// constructor throws, it writes the message to the log instead of a StringCollection and
        /// returns null, so callers must check the result for null.
        /// </summary>
        public LISTChunk ParseListChunk(String filename, Chunk tag)
        {
            LISTChunk list;
            try
            {
                list = new LISTChunk(tag);
            }
            catch (Exception exc)
            {
                Helper.Utils.LogWrite(Helper.LogEventType.Error, String.Format("LIST chunk parse error.: ") + exc.Message);
                return null;
            }
            return list;
        }
        /// <summary>
        /// Reads a fixed set of fields from the iXML chunk and adds each non-empty one under the
        /// prefix plus ".IXML.BWF". This includes the non-BWF fields such as scene, take, tape and
        /// the media and musical fields. Some tag names differ from the properties: TIMECODE_RATE
        /// becomes "Speed" and BWF_Orig_Date becomes "OriginationDate". Tags are added in the order
        /// of the checks below.
        /// </summary>
        private int ParseiXmlChunk(String fileName, Chunk tag, elvezo.FileImport.ImportingParameter parms, StringCollection strErrors, String prefix)
        {
            try
            {
                parms.isIxml = true;
                iXmlChunk chu = new iXmlChunk(tag);
                // iUint receives the parse result only so it can be tested. The tag stores the
                // original string, not the number.
                UInt32 iUint = 0;
                String val = chu.BWF_Coding_History;
                if (val.Length > 0)
                    tags.Add(new Tag(prefix + ".IXML.BWF", "CodingHistory", val));
                val = chu.BWF_Description;
                if (val.Length > 0)
                    tags.Add(new Tag(prefix + ".IXML.BWF", "Description", val));
                val = chu.BWF_Orig_Date;
                if (val.Length > 0)
                    tags.Add(new Tag(prefix + ".IXML.BWF", "OriginationDate", val));
                val = chu.BWF_Orig_Time;
                if (val.Length > 0)
                    tags.Add(new Tag(prefix + ".IXML.BWF", "OriginationTime", val));
                val = chu.BWF_Originator;
                if (val.Length > 0)
                    tags.Add(new Tag(prefix + ".IXML.BWF", "Originator", val));
                val = chu.BWF_Originator_Ref;
                if (val.Length > 0)
                    tags.Add(new Tag(prefix + ".IXML.BWF", "OriginatorReference", val));
                // Each time reference half must parse as a 32-bit unsigned integer. "48000" is
                // kept, while "-1", "12.5" or "4294967296" are dropped without an error.
                val = chu.BWF_TimeReferenceHigh;
                if (val.Length > 0 && UInt32.TryParse(val, out iUint))
                    tags.Add(new Tag(prefix + ".IXML.BWF", "TimeReferenceHigh", val));
                val = chu.BWF_TimeReferenceLow;
                if (val.Length > 0 && UInt32.TryParse(val, out iUint))
                    tags.Add(new Tag(prefix + ".IXML.BWF", "TimeReferenceLow", val));
                val = chu.SCENE;
                if (val.Length > 0)
                    tags.Add(new Tag(prefix + ".IXML.BWF", "Scene", val));
                val = chu.TAKE;
                if (val.Length > 0)
                    tags.Add(new Tag(prefix + ".IXML.BWF", "Take", val));
                val = chu.TAPE;
                if (val.Length > 0)
                    tags.Add(new Tag(prefix + ".IXML.BWF", "Tape", val));
                val = chu.PROJECT;
                if (val.Length > 0)
                    tags.Add(new Tag(prefix + ".IXML.BWF", "Project", val));
                val = chu.TIMECODE_FLAG;
                if (val.Length > 0)
                    tags.Add(new Tag(prefix + ".IXML.BWF", "TimecodeFlag", val));
                val = chu.TIMECODE_RATE;
                if (val.Length > 0)
                    tags.Add(new Tag(prefix + ".IXML.BWF", "Speed", val));
                val = chu.NOTE;
                if (val.Length > 0)
                    tags.Add(new Tag(prefix + ".IXML.BWF", "Note", val));
                val = chu.BWF_Umid;
                if (val.Length > 0)
                    tags.Add(new Tag(prefix + ".IXML.BWF", "Umid", val));
                val = chu.NAME;
                if (val.Length > 0)
                    tags.Add(new Tag(prefix + ".IXML.BWF", "Name", val));
                val = chu.CHANNEL_INDEX;
                if (val.Length > 0)
                    tags.Add(new Tag(prefix + ".IXML.BWF", "ChannelIndex", val));
                val = chu.MediaAlbum;
                if (val.Length > 0)
                    tags.Add(new Tag(prefix + ".IXML.BWF", "MediaAlbum", val));
                val = chu.AudioCDName;
                if (val.Length > 0)
                    tags.Add(new Tag(prefix + ".IXML.BWF", "AudioCDName", val));
                val = chu.AudioActor;
                if (val.Length > 0)
                    tags.Add(new Tag(prefix + ".IXML.BWF", "AudioActor", val));
                val = chu.MediaCategoryPost;
                if (val.Length > 0)
                    tags.Add(new Tag(prefix + ".IXML.BWF", "MediaCategoryPost", val));
                val = chu.MusicalCategory;
                if (val.Length > 0)
                    tags.Add(new Tag(prefix + ".IXML.BWF", "MusicalCategory", val));
                val = chu.MediaComment;
                if (val.Length > 0)
                    tags.Add(new Tag(prefix + ".IXML.BWF", "MediaComment", val));
                val = chu.MediaCompany;
                if (val.Length > 0)
                    tags.Add(new Tag(prefix + ".IXML.BWF", "MediaCompany", val));
                val = chu.MediaLibraryName;
                if (val.Length > 0)
                    tags.Add(new Tag(prefix + ".IXML.BWF", "MediaLibraryName", val));
                val = chu.MediaRecordingLocation;
                if (val.Length > 0)
                    tags.Add(new Tag(prefix + ".IXML.BWF", "MediaRecordingLocation", val));
                val = chu.MediaLibraryManufacturerName;
                if (val.Length > 0)
                    tags.Add(new Tag(prefix + ".IXML.BWF", "MediaLibraryManufacturerName", val));
                val = chu.MediaTrackTitle;
                if (val.Length > 0)
                    tags.Add(new Tag(prefix + ".IXML.BWF", "MediaTrackTitle", val));
                val = chu.MediaArtist;
                if (val.Length > 0)
                    tags.Add(new Tag(prefix + ".IXML.BWF", "MediaArtist", val));
                val = chu.AudioSoundEditor;
                if (val.Length > 0)
                    tags.Add(new Tag(prefix + ".IXML.BWF", "AudioSoundEditor", val));
                val = chu.MediaGenre;
                if (val.Length > 0)
                    tags.Add(new Tag(prefix + ".IXML.BWF", "MediaGenre", val));
                val = chu.AudioEpisode;
                if (val.Length > 0)
                    tags.Add(new Tag(prefix + ".IXML.BWF", "AudioEpisode", val));
                val = chu.MediaTrackNumber;
                if (val.Length > 0)
                    tags.Add(new Tag(prefix + ".IXML.BWF", "MediaTrackNumber", val));
                val = chu.MediaRating;
                if (val.Length > 0)
                    tags.Add(new Tag(prefix + ".IXML.BWF", "MediaRating", val));
                val = chu.AudioSyncpoint;
                if (val.Length > 0)
                    tags.Add(new Tag(prefix + ".IXML.BWF", "AudioSyncpoint", val));
                val = chu.SmfCopyRight;
                if (val.Length > 0)
                    tags.Add(new Tag(prefix + ".IXML.BWF", "SmfCopyRight", val));
                val = chu.AudioSoundMixer;
                if (val.Length > 0)
                    tags.Add(new Tag(prefix + ".IXML.BWF", "AudioSoundMixer", val));
                val = chu.MusicalInstrument;
                if (val.Length > 0)
                    tags.Add(new Tag(prefix + ".IXML.BWF", "MusicalInstrument", val));
                val = chu.MediaRecordingMethod;
                if (val.Length > 0)
                    tags.Add(new Tag(prefix + ".IXML.BWF", "MediaRecordingMethod", val));
                val = chu.MusicalCharacter;
                if (val.Length > 0)
                    tags.Add(new Tag(prefix + ".IXML.BWF", "MusicalCharacter", val));
                val = chu.MusicalTempo;
                if (val.Length > 0)
                    tags.Add(new Tag(prefix + ".IXML.BWF", "MusicalTempo", val));
                val = chu.MediaTemplateCategory;
                if (val.Length > 0)
                    tags.Add(new Tag(prefix + ".IXML.BWF", "MediaTemplateCategory", val));
                val = chu.MusicalStyle;
                if (val.Length > 0)
                    tags.Add(new Tag(prefix + ".IXML.BWF", "MusicalStyle", val));
            }
            catch (Exception exc)
            {
                strErrors.Add("ParseiXmlChunk: " + fileName + ": " + exc.Message);
                return 0;
            }
            return 1;
        }
        /// <summary>
        /// Adds each of sixteen SNDM fields that is non-empty, under the prefix plus ".SNDM", with
        /// the property name as the tag name. Both the WAV and AIFF paths use it, so the prefix
        /// decides the group.
        /// </summary>
        private int ParseSndmChunk(String fileName, Chunk tag, elvezo.FileImport.ImportingParameter parms, StringCollection strErrors, String prefix)
        {
            try
            {
                parms.isSNDM = true;
                SndmChunk chu = new SndmChunk(tag);
                if (chu.Category.Length > 0)
                    tags.Add(new Tag(prefix + ".SNDM", "Category", chu.Category));
                if (chu.CategoryShort.Length > 0)
                    tags.Add(new Tag(prefix + ".SNDM", "CategoryShort", chu.CategoryShort));
                if (chu.Composer.Length > 0)
                    tags.Add(new Tag(prefix + ".SNDM", "Composer", chu.Composer));
                if (chu.Description.Length > 0)
                    tags.Add(new Tag(prefix + ".SNDM", "Description", chu.Description));
                if (chu.Originator.Length > 0)
                    tags.Add(new Tag(prefix + ".SNDM", "Originator", chu.Originator));
                if (chu.Genre.Length > 0)
                    tags.Add(new Tag(prefix + ".SNDM", "Genre", chu.Genre));
                if (chu.Library.Length > 0)
                    tags.Add(new Tag(prefix + ".SNDM", "Library", chu.Library));
                if (chu.ProjectName.Length > 0)
                    tags.Add(new Tag(prefix + ".SNDM", "ProjectName", chu.ProjectName));
                if (chu.Publisher.Length > 0)
                    tags.Add(new Tag(prefix + ".SNDM", "Publisher", chu.Publisher));
                if (chu.CdTitle.Length > 0)
                    tags.Add(new Tag(prefix + ".SNDM", "CdTitle", chu.CdTitle));
                if (chu.Location.Length > 0)
                    tags.Add(new Tag(prefix + ".SNDM", "Location", chu.Location));
                if (chu.Recordist.Length > 0)
                    tags.Add(new Tag(prefix + ".SNDM", "Recordist", chu.Recordist));
                if (chu.Keywords.Length > 0)
                    tags.Add(new Tag(prefix + ".SNDM", "Keywords", chu.Keywords));
                if (chu.Microphone.Length > 0)
                    tags.Add(new Tag(prefix + ".SNDM", "Microphone", chu.Microphone));
                if (chu.Manufacturer.Length > 0)
                    tags.Add(new Tag(prefix + ".SNDM", "Manufacturer", chu.Manufacturer));
                if (chu.Notes.Length > 0)
                    tags.Add(new Tag(prefix + ".SNDM", "Notes", chu.Notes));
            }
            catch (Exception exc)
            {
                strErrors.Add("ParseSndmChunk: " + fileName + ": " + exc.Message);
                return 0;
            }
            return 1;
        }
        /// <summary>
        /// Unlike ParseID3, this reads the ID3 data of one chunk, because ID3ChunkWriter also
        /// receives the chunk. It covers eight fields, Composer included. When there is no ID3v2
        /// data it returns 0 without logging, so the caller leaves the chunk out of chunks; the
        /// using block still disposes the writer on that early return.
        /// </summary>
        private int ParseID3Chunk(String fileName, Chunk tag, elvezo.FileImport.ImportingParameter parms, StringCollection strErrors, String prefix)
        {
            try
            {
                using (Writers.ID3ChunkWriter writer = new Writers.ID3ChunkWriter(fileName, tag))
                {
                    // The early return comes before any tag or flag is changed.
                    if (writer.HaveID3v2 == false)
                        return 0;
                    if(writer.Artist.Length > 0)
                    {
                        tags.Add(new Tag(prefix + ".ID3v2", "Artist", writer.Artist));
                        // Each non-empty field sets both flags from the prefix: "WAV" makes
                        // isWAVId3 true and isAifID3 false, "AIF" does the reverse, and any other
                        // prefix makes both false.
                        parms.isWAVId3 = prefix == "WAV" ? true : false;
                        parms.isAifID3 = prefix == "AIF" ? true : false;
                    }
                    if (writer.CD_Title.Length > 0)
                    {
                        tags.Add(new Tag(prefix + ".ID3v2", "Album", writer.CD_Title));
                        parms.isWAVId3 = prefix == "WAV" ? true : false;
                        parms.isAifID3 = prefix == "AIF" ? true : false;
                    }
                    if (writer.Composer.Length > 0)
                    {
                        tags.Add(new Tag(prefix + ".ID3v2", "Composer", writer.Composer));
                        parms.isWAVId3 = prefix == "WAV" ? true : false;
                        parms.isAifID3 = prefix == "AIF" ? true : false;
                    }
                    if (writer.Genre.Length > 0)
                    {
                        tags.Add(new Tag(prefix + ".ID3v2", "Genre", writer.Genre));
                        parms.isWAVId3 = prefix == "WAV" ? true : false;
                        parms.isAifID3 = prefix == "AIF" ? true : false;
                    }
                    if (writer.Track_Title.Length > 0)
                    {
                        tags.Add(new Tag(prefix + ".ID3v2", "Title", writer.Track_Title));
                        parms.isWAVId3 = prefix == "WAV" ? true : false;
                        parms.isAifID3 = prefix == "AIF" ? true : false;
                    }
                    if (writer.Comments.Length > 0)
                    {
                        tags.Add(new Tag(prefix + ".ID3v2", "Sub_Category", writer.Comments));
                        parms.isWAVId3 = prefix == "WAV" ? true : false;
                        parms.isAifID3 = prefix == "AIF" ? true : false;
                    }
                    if (writer.Index.Length > 0)
                    {
                        tags.Add(new Tag(prefix + ".ID3v2", "Track", writer.Index));
                        parms.isWAVId3 = prefix == "WAV" ? true : false;
                        parms.isAifID3 = prefix == "AIF" ? true : false;
                    }
                    if (writer.Publisher.Length > 0)
                    {
                        tags.Add(new Tag(prefix + ".ID3v2", "Publisher", writer.Publisher));
                        parms.isWAVId3 = prefix == "WAV" ? true : false;
                        parms.isAifID3 = prefix == "AIF" ? true : false;
                    }
                }
            }
            catch (Exception exc)
            {
                strErrors.Add("ParseID3Chunk: " + fileName + "\t" + exc.Message);
                return 0;
            }
            return 1;
        }

        /// <summary>
        /// Adds six tags for each cue point in a fixed order: id, play position, data chunk id,
        /// chunk start, block start and sample offset. Cue point n therefore occupies six
        /// consecutive entries. isCUE is set only after all points are added, and a cue chunk with
        /// no points still sets it and returns 1.
        /// </summary>
        private int ParseCueChunk(String fileName, Chunk tag, elvezo.FileImport.ImportingParameter parms, StringCollection strErrors, String prefix)
        {
            try
            {
                CueChunk chu = new CueChunk(tag);
                // CuePoints.Count is read again on every pass, and points are taken by index.
                for (int n = 0; n < chu.CuePoints.Count; n++)
                {
                    CuePoint cp = chu.CuePoints[n];
                    tags.Add(new Tag(prefix+".CUE", "CuePointID", cp.dwIdentifier.ToString()));
                    tags.Add(new Tag(prefix + ".CUE", "PlayOrderPosition", cp.dwPosition.ToString()));
                    tags.Add(new Tag(prefix + ".CUE", "DataChunkID", cp.fccChunk));
                    tags.Add(new Tag(prefix + ".CUE", "ChunkStart", cp.dwChunkStart.ToString()));
                    tags.Add(new Tag(prefix + ".CUE", "BlockStart", cp.dwBlockStart.ToString()));
                    tags.Add(new Tag(prefix + ".CUE", "FrameOffset", cp.dwSampleOffset.ToString()));
                }
                parms.isCUE = true;
            }
            catch (Exception exc)
            {
                strErrors.Add("ParseCueChunk: " + fileName + ": " + exc.Message);
                return 0;
            }
            return 1;
        }
        /// <summary>
        /// Returns the CueChunk's own list, or null when building the CueChunk throws. Callers must
        /// check for null, because an exception never yields an empty list.
        /// </summary>
        public List<CuePoint> ParseCueChunk(String filename, Chunk tag)
        {
            var cuePoints = new List<CuePoint>();
            try
            {
                CueChunk chunk = new CueChunk(tag);
                cuePoints = chunk.CuePoints;
            }
            catch (Exception)
            {
                return null;
            }
            return cuePoints;
        }


        /// <summary>
        /// Parses ACID chunk data from a WAV file and adds tempo, root note,
        /// time signature and number of beats to the metadata collection.
        /// </summary>
        /// <param name="fileName">Path to the WAV file being parsed</param>
        /// <param name="tag">The ACID chunk data to parse</param>
        /// <param name="parms">Import parameters (currently unused but kept for consistency with other chunk parsers)</param>
        /// <param name="strErrors">Collection to store any parsing errors that occur</param>
        /// <param name="prefix">Prefix for tag names in the metadata collection (typically "WAV")</param>
        /// <returns>1 if parsing succeeded, 0 if parsing failed</returns>
        private int ParseAcidChunk(String fileName, Chunk tag, elvezo.FileImport.ImportingParameter parms, StringCollection strErrors, String prefix)
        {
            try
            {
                AcidChunk chu = new AcidChunk(tag);
                
                // Parse the ACID chunk data
                int parseResult = chu.Parse();
                // This return happens before any ACID tag is added, so a failed parse leaves no
                // partial set of tags and writes nothing to strErrors.
                if (parseResult == 0) // HasErrors
                {
                    return 0;
                }

                // Add BPM (Tempo) if available
                if (chu.Tempo > 0)
                {
                    // Invariant culture keeps the decimal point a dot, so 120.5 is stored as
                    // "120.5" whatever the user's locale.
                    tags.Add(new Tag(prefix + ".ACID", "Tempo", chu.Tempo.ToString(System.Globalization.CultureInfo.InvariantCulture)));
                    Helper.Utils.DeepLogWrite($"ACID chunk: BPM={chu.Tempo}");
                }

                // Add Root Note if set
                // Valid MIDI notes are 0-127, so 65535 (unset) must be excluded
                if (chu.IsRootNoteSet && chu.RootNote != 65535 && chu.RootNote <= 127)
                {
                    string noteName = AcidChunk.MidiNoteToNameWithOctave(chu.RootNote);
                    if (!string.IsNullOrEmpty(noteName))
                    {
                        tags.Add(new Tag(prefix + ".ACID", "RootNote", noteName));
                        Helper.Utils.DeepLogWrite($"ACID chunk: Root Note={noteName} (MIDI {chu.RootNote})");
                    }
                }

                // Add Time Signature if available
                if (chu.MeterNumerator > 0 && chu.MeterDenominator > 0)
                {
                    // Numerator and denominator are joined as stored, so 6 and 8 give "6/8". Both
                    // must be positive for the tag to appear.
                    string timeSignature = $"{chu.MeterNumerator}/{chu.MeterDenominator}";
                    tags.Add(new Tag(prefix + ".ACID", "TimeSignature", timeSignature));
                    Helper.Utils.DeepLogWrite($"ACID chunk: Time Signature={timeSignature}");
                }

                // Add Number of Beats if available
                if (chu.NumBeats > 0)
                {
                    // "F2" gives two decimals, so 16 beats become "16.00", using the current
                    // culture's decimal separator.
                    tags.Add(new Tag(prefix + ".ACID", "NumBeats", chu.NumBeats.ToString("F2")));
                    Helper.Utils.DeepLogWrite($"ACID chunk: Beats={chu.NumBeats:F2}");
                }
            }
            catch (Exception exc)
            {
                strErrors.Add("ParseAcidChunk: " + fileName + ": " + exc.Message);
                return 0;
            }
            return 1;
        }

        //----------------------------------------------------------------------
        //---   parse 'nmix' chunk of WAVEFILE
        //---- tags - ---------------------
        //------ Description
        //---------------------------
        private int ParseNmixChunk(String fileName, Chunk tag, elvezo.FileImport.ImportingParameter parms, StringCollection strErrors)
        {
            try
            {
                // isNmix is set before NmixChunk is built, so it stays true when parsing throws.
                // The single tag goes to the fixed group "WAV.NMIX".
                parms.isNmix = true;
                NmixChunk chu = new NmixChunk(tag);
                tags.Add(new Tag("WAV.NMIX", "Description", chu.Description));
            }
            catch (Exception exc)
            {
                strErrors.Add("ParseNmixChunk: " + fileName + ": " + exc.Message);
                return 0;
            }
            return 1;
        }
        //-----------------------------------------------------------
        //-   parse 'ID3' tags from mp3 files
        //---------------------------------------
        public int ParseMp3Tags(String fileName, elvezo.FileImport.ImportingParameter parms, StringCollection strErrors)
        {
            // ID3v1 and ID3v2 are read independently, so a file with both gets the groups
            // "MP3.ID3v1" and "MP3.ID3v2", and a field can appear in each. Fields are added even
            // when empty. Only isMP3IDv1 is set; the ID3v2 branch sets no flag.
            try
            {
                AHD.ID3.ID3TagWrapper twrp = new AHD.ID3.ID3TagWrapper(fileName, true);
                if (twrp.HasID3V1)
                {
                    AHD.ID3.ID3v1 t = twrp.ID3v1;
                    parms.isMP3IDv1 = true;
                    // The ID3v1 track number is written as a decimal string; Year is passed
                    // through as stored.
                    tags.Add(new Tag("MP3.ID3v1", "Artist", t.Artist));
                    tags.Add(new Tag("MP3.ID3v1", "Album", t.Album));
                    tags.Add(new Tag("MP3.ID3v1", "Genre", t.Genre));
                    tags.Add(new Tag("MP3.ID3v1", "Title", t.Title));
                    tags.Add(new Tag("MP3.ID3v1", "Track", t.Track.ToString()));
                    tags.Add(new Tag("MP3.ID3v1", "Year", t.Year));
                }
                if (twrp.HasID3V2)
                {
                    // ID3v2QuickWrapper exposes named fields over the raw ID3v2 tag. SubTitle is
                    // stored under the name "Description".
                    AHD.ID3.ID3v2QuickWrapper t = new AHD.ID3.ID3v2QuickWrapper(twrp.ID3v2);
                    tags.Add(new Tag("MP3.ID3v2", "Artist", t.Artist));
                    tags.Add(new Tag("MP3.ID3v2", "Album", t.Album));
                    tags.Add(new Tag("MP3.ID3v2", "Genre", t.Genre));
                    tags.Add(new Tag("MP3.ID3v2", "Title", t.Title));
                    tags.Add(new Tag("MP3.ID3v2", "Track", t.Track.ToString()));
                    tags.Add(new Tag("MP3.ID3v2", "Year", t.Year));
                    tags.Add(new Tag("MP3.ID3v2", "Publisher", t.Publisher));
                    tags.Add(new Tag("MP3.ID3v2", "Composer", t.Composer));
                    tags.Add(new Tag("MP3.ID3v2", "Description", t.SubTitle));
                    tags.Add(new Tag("MP3.ID3v2", "Bpm", t.BPM));
                    tags.Add(new Tag("MP3.ID3v2", "Mood", t.Mood));
                    tags.Add(new Tag("MP3.ID3v2", "Ufid", t.Ufid));
                }
            }
            catch (Exception exc)
            {
                strErrors.Add("ParseMp3Tags: " + fileName + ": " + exc.Message);
                return 0;
            }
            return 1;
        }
        //-----------------------------------------------------------
        //-   parse 'ID3' tags from ogg files
        //---------------------------------------
        public int ParseOggTags(String fileName, elvezo.FileImport.ImportingParameter parms, StringCollection strErrors)
        {
            // Opens a BASS stream for decoding, checks that channel info can be read, then takes
            // the Vorbis comments as "NAME=value" strings under the group "OGG.VORBIS". isOgg is
            // set before anything can fail, so it stays true on every return. The finally block
            // frees the stream whenever it was created, including on the early return after a
            // failed channel-info call.
            Int32 stream = 0;
            Un4seen.Bass.BASS_CHANNELINFO info = new Un4seen.Bass.BASS_CHANNELINFO();
            char[] delim = new char[] { '=' };
            parms.isOgg = true;

            try
            {
                // BASS_STREAM_DECODE creates a decoding channel rather than one for playback. A
                // result of 0 means the file could not be opened as a stream.
                stream = Un4seen.Bass.Bass.BASS_StreamCreateFile(fileName, 0, 0, Un4seen.Bass.BASSFlag.BASS_STREAM_DECODE);     // decode the stream with maximum precision
                if (stream == 0)
                {
                    strErrors.Add(string.Format("Couldn't create BASS stream (error = %{0})", Un4seen.Bass.Bass.BASS_ErrorGetCode()));
                    return 0;
                }
                if (!Un4seen.Bass.Bass.BASS_ChannelGetInfo(stream, info))
                {
                    strErrors.Add(string.Format("Couldn't get BASS channel info (error = {0})", Un4seen.Bass.Bass.BASS_ErrorGetCode()));
                    return 0;
                }

                // IntPtr.Zero means the stream has no OGG tags. In that case no tags are added,
                // and the result is still 1.
                if (Un4seen.Bass.Bass.BASS_ChannelGetTags(stream, Un4seen.Bass.BASSTag.BASS_TAG_OGG) != IntPtr.Zero)
                {
                    foreach (var s in Un4seen.Bass.Bass.BASS_ChannelGetTagsOGG(stream))
                    {
                        // Only the first '=' separates the name from the value; the remaining
                        // pieces are joined back with '='. Example: "COMMENT=a=b" splits into
                        // "COMMENT", "a" and "b", and is stored with the name "COMMENT" and the
                        // value "a=b". "COMMENT=" gives an empty value, and an entry with no '='
                        // gives a single piece and is skipped.
                        string[] pair = s.Split(delim);
                        if (pair.Length >= 2)
                        {
                            string val = pair[1];
                            if (pair.Length > 2)
                            {
                                for (int i = 2; i < pair.Length; i++)
                                    val += "=" + pair[i];
                            }
                            tags.Add(new Tag("OGG.VORBIS", pair[0], val));
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                strErrors.Add("ParseOggTags: " + fileName + ": " + exc.Message);
                return 0;
            }
            finally
            {
                // stream stays 0 when creation failed, and in that case BASS_StreamFree is not
                // called.
                if (stream != 0)
                    Un4seen.Bass.Bass.BASS_StreamFree(stream);
            }
            return 1;
        }
        //---------------------------------------
        //---   parse 'NAME' chunk of AIFF FILE
        //---- format - ------------------------
        //-- Byte          ------
        //-- 0 - 3  - 'NAME' ---
        //-- 4 - 7  - len NAME
        //-- 8 - :  - data
        //---------------------------
        private int ParseName(String fileName, Chunk tag, elvezo.FileImport.ImportingParameter parms, StringCollection strErrors)
        {
            // Adds the NAME chunk text as one "Description" tag in the group "AIF.NAME". isName is
            // set first, so it stays true if NameChunk throws.
            try
            {
                parms.isName = true;
                NameChunk chu = new NameChunk(tag);
                tags.Add(new Tag("AIF.NAME", "Description", chu.Data));
            }
            catch (Exception exc)
            {
                strErrors.Add("ParseName: " + fileName + ": " + exc.Message);
                return 0;
            }
            return 1;
        }

        //---------------------------------------
        //---   parse 'AUTH' chunk of AIFF FILE
        //---- format - ------------------------
        //-- Byte          ------
        //-- 0 - 3  - 'AUTH' ---
        //-- 4 - 7  - len AUTH
        //-- 8 - :  - data
        //---------------------------
        private int ParseAuth(String fileName, Chunk tag, elvezo.FileImport.ImportingParameter parms, StringCollection strErrors)
        {
            // Same shape as ParseName, for the AUTH chunk, in the group "AIF.AUTH".
            try
            {
                parms.isAuth = true;
                AuthChunk chu = new AuthChunk(tag);
                tags.Add(new Tag("AIF.AUTH", "Description", chu.Data));
            }
            catch (Exception exc)
            {
                strErrors.Add("ParseAuth: " + fileName + ": " + exc.Message);
                return 0;
            }
            return 1;
        }

        //---------------------------------------
        //---   parse 'APPL' chunk of AIFF FILE
        //---- format - ------------------------
        //-- Byte          ------
        //-- 0 - 3  - 'APPL' ---
        //-- 4 - 7  - len APPL
        //---------------------------
        private int ParseAppl(String fileName, Chunk tag, elvezo.FileImport.ImportingParameter parms, StringCollection strErrors)
        {
            // isAppl is cleared first and set again only when the application signature is "SD2",
            // compared case-insensitively. An APPL chunk with any other signature adds no tag but
            // still returns 1, so ParseAifTags still adds it to chunks.
            try
            {
                parms.isAppl = false;
                ApplChunk chu = new ApplChunk(tag);
                if (chu.Application.ToUpper().CompareTo("SD2") == 0)
                {
                    parms.isAppl = true;
                    tags.Add(new Tag("AIF.APPL", "Description", chu.Data));
                }
            }
            catch (Exception exc)
            {
                strErrors.Add("ParseAppl: " + fileName + ": " + exc.Message);
                return 0;
            }
            return 1;
        }

        //---------------------------------------
        //---   parse 'ANNO' chunk of AIFF FILE
        //---- format - ------------------------
        //-- Byte          ------
        //-- 0 - 3  - 'ANNO' ---
        //-- 4 - 7  - len ANNO
        //-- 8 - :  - data
        //---------------------------
        private int ParseAnno(String fileName, Chunk tag, elvezo.FileImport.ImportingParameter parms, StringCollection strErrors)
        {
            // Adds the chunk's text as one "Description" tag in the group "AIF.ANNO".
            try
            {
                parms.isAuth = true;
                AuthChunk chu = new AuthChunk(tag);
                tags.Add(new Tag("AIF.ANNO", "Description", chu.Data));
            }
            catch (Exception exc)
            {
                strErrors.Add("ParseAnno: " + fileName + ": " + exc.Message);
                return 0;
            }
            return 1;
        }
        //-----------------------------------------------------------
        //-   parse tags from aif files
        //---------------------------------------
        public int ParseAifTags(String fileName, elvezo.FileImport.ImportingParameter parms, StringCollection strErrors)
        {
            // Works in two passes. The first walks the chunks of a FORM file of type AIFF or AIFC,
            // copies the data of known metadata chunks into list and sets parms flags; SSND audio
            // and very large chunks are skipped by seeking. The second pass runs after the file is
            // closed and sends each copied chunk to its parser with the prefix "AIF". A file
            // without a COMM chunk is refused between the passes. Returns 1 on success, and 0 on a
            // bad header, a missing COMM or any exception.
            parms.isAif = true;
            long fileLen = 0;
            // list holds the copied chunk data from the walk, and parsing uses it only after the
            // file is closed.
            List<Chunk> list = new List<Chunk>();

            try
            {
                // The file is opened read-only, and the using block closes it on every exit,
                // including the early returns after the explicit Close calls.
                using (BinaryReader reader = new BinaryReader(new FileStream(fileName, FileMode.Open, FileAccess.Read)))
                {
                    fileLen = reader.BaseStream.Length;
                    //----------------------------------------
                    //---   read and check 'FORM' chunk    ---
                    //----------------------------------------
                    Byte[] bigChunkId = reader.ReadBytes(4);
                    // Builds the four-character id and stops at the first zero byte, so a padded
                    // id compares without trailing NULs. The same loop is used for the form type
                    // and for each chunk id. A file shorter than four bytes makes the indexing
                    // throw, and the catch turns that into 0.
                    StringBuilder ipbid = new StringBuilder();
                    for (int i = 0; i < 4; i++)
                    {
                        if (bigChunkId[i] == 0)
                            break;
                        ipbid.Append(Convert.ToChar(bigChunkId[i]).ToString());
                    }
                    String sChunkId = ipbid.ToString();
                    // The id is upper-cased before the comparison, so "form" is accepted too.
                    if (sChunkId.ToUpper().CompareTo("FORM") != 0)
                    {
                        strErrors.Add("ParseAifTags: " + fileName + ": Not found FORM chunk");
                        reader.Close();
                        return 0;
                    }
                    //----------------------------------------
                    //---   read and check aif id        ---
                    //----------------------------------------
                    UInt32 len = Endian.SwapUInt32(reader.ReadUInt32());
                    // The walk below is bounded by the stream length fileLen, not by this FORM
                    // length.
                    Byte[] aifType = reader.ReadBytes(4);
                    StringBuilder aptd = new StringBuilder();
                    for (int i = 0; i < 4; i++)
                    {
                        if (aifType[i] == 0)
                            break;
                        aptd.Append(Convert.ToChar(aifType[i]).ToString());
                    }
                    sChunkId = aptd.ToString();
                    // Both plain AIFF and compressed AIFC form types are accepted.
                    if (sChunkId.ToUpper().CompareTo("AIFF") != 0 && sChunkId.ToUpper().CompareTo("AIFC") != 0)
                    {
                        strErrors.Add("ParseAifTags: " + fileName + ": Not found AIFx chunk");
                        reader.Close();
                        return 0;
                    }

                    // found stays true until pos reaches the end of the file. Apart from an
                    // exception, it is the only way out of the loop.
                    bool found = true;
                    // pos tracks the offset of the next chunk header, starting at 12 after the
                    // 12-byte FORM header. It advances by 4 for the id, 4 for the length and then
                    // by the padded length, in step with the reader.
                    long pos = reader.BaseStream.Seek(0, SeekOrigin.Current);
                    UInt32 chLen=0, chLenQ=0;

                    //------------------------------------
                    //---   walk chunks                ---
                    //------------------------------------
                    do
                    {
                        // Worked example: a COMM chunk with length 18 starting at offset 12. The
                        // id occupies bytes 12 to 15 (pos becomes 16), the length bytes 16 to 19
                        // (pos becomes 20) and the data bytes 20 to 37. pos then ends at 38, where
                        // the next header begins. The stored Chunk records pos 20, the start of
                        // its data.
                        Byte[] chunkId = reader.ReadBytes(4);
                        pos = pos + 4;
                        // An id that ends at or past the end of the file is not processed, and the
                        // pos check at the bottom then ends the loop.
                        if (pos < fileLen)
                        {
                            //---  convert to string   ---
                            StringBuilder pgsb = new StringBuilder();
                            for (int i = 0; i < 4; i++)
                            {
                                if (chunkId[i] == 0)
                                    break;
                                pgsb.Append(Convert.ToChar(chunkId[i]).ToString());
                            }
                            sChunkId = pgsb.ToString();
                            pos = pos + 4;
                            if (pos < fileLen)
                            {
                                // Chunk lengths are stored big-endian, so the little-endian
                                // ReadUInt32 result is byte-swapped: the bytes 00 00 00 12 give
                                // 18.
                                chLen = Endian.SwapUInt32(reader.ReadUInt32());
                                chLenQ = chLen;
                                // Chunks are padded to an even size. A length of 7 gives chLenQ 8,
                                // and after the 7 data bytes are read the pad byte is skipped, so
                                // the next header starts on an even offset.
                                if ((chLen & 1) == 1)
                                    chLenQ = chLen + 1;
                                // A chunk that claims to run past the end of the file is neither
                                // read nor skipped. pos + chLenQ then passes fileLen, so the walk
                                // stops after it.
                                if (pos + chLen <= fileLen)
                                {
                                    sChunkId = sChunkId.Trim();
                                    // SSND holds the sample data; it is always skipped by seeking,
                                    // but isSSND is still recorded. Any other chunk whose padded
                                    // size exceeds 4 * 1048576 bytes (4 MiB) is also skipped
                                    // rather than read into memory, whatever its id.
                                    if (sChunkId.ToUpper().CompareTo("SSND") == 0)
                                    {
                                        parms.isSSND = true;
                                        reader.BaseStream.Seek(chLenQ, SeekOrigin.Current);
                                    }
                                    else if (chLenQ > 4 * 1048576)
                                        reader.BaseStream.Seek(chLenQ, SeekOrigin.Current);
                                    else if (sChunkId.ToUpper().CompareTo("FVER") == 0)
                                    {
                                        // The data is read at the unpadded length, and the pad
                                        // byte is skipped separately. FVER and COMM are kept so
                                        // their presence is flagged; the second pass does not
                                        // parse them.
                                        Byte[] data = reader.ReadBytes((int)chLen);
                                        if ((chLen & 1) == 1)
                                            reader.BaseStream.Seek(1, SeekOrigin.Current);
                                        // The Chunk keeps pos (the offset of its data), the
                                        // trimmed id and the unpadded bytes.
                                        list.Add(new Chunk(pos, sChunkId, data));
                                        parms.isFver = true;
                                    }
                                    else if (sChunkId.ToUpper().CompareTo("COMM") == 0)
                                    {
                                        Byte[] data = reader.ReadBytes((int)chLen);
                                        if ((chLen & 1) == 1)
                                            reader.BaseStream.Seek(1, SeekOrigin.Current);
                                        list.Add(new Chunk(pos, sChunkId, data));
                                        parms.isComm = true;
                                    }
                                    else if (sChunkId.ToUpper().CompareTo("NAME") == 0)
                                    {
                                        Byte[] data = reader.ReadBytes((int)chLen);
                                        if ((chLen & 1) == 1)
                                            reader.BaseStream.Seek(1, SeekOrigin.Current);
                                        list.Add(new Chunk(pos, sChunkId, data));
                                        parms.isName = true;
                                    }
                                    else if (sChunkId.ToUpper().CompareTo("AUTH") == 0)
                                    {
                                        Byte[] data = reader.ReadBytes((int)chLen);
                                        if ((chLen & 1) == 1)
                                            reader.BaseStream.Seek(1, SeekOrigin.Current);
                                        list.Add(new Chunk(pos, sChunkId, data));
                                        parms.isAuth = true;
                                    }
                                    else if (sChunkId.ToUpper().CompareTo("APPL") == 0)
                                    {
                                        Byte[] data = reader.ReadBytes((int)chLen);
                                        if ((chLen & 1) == 1)
                                            reader.BaseStream.Seek(1, SeekOrigin.Current);
                                        list.Add(new Chunk(pos, sChunkId, data));
                                        parms.isAppl = true;
                                    }
                                    else if (sChunkId.ToUpper().CompareTo("ANNO") == 0)
                                    {
                                        Byte[] data = reader.ReadBytes((int)chLen);
                                        if ((chLen & 1) == 1)
                                            reader.BaseStream.Seek(1, SeekOrigin.Current);
                                        list.Add(new Chunk(pos, sChunkId, data));
                                        parms.isAuth = true;
                                    }
                                    //---  SNDM:  copy to list   ---
                                    else if (sChunkId.ToUpper().CompareTo("SNDM") == 0)
                                    {
                                        Byte[] data = reader.ReadBytes((int)chLen);
                                        if ((chLen & 1) == 1)
                                            reader.BaseStream.Seek(1, SeekOrigin.Current);
                                        list.Add(new Chunk(pos, sChunkId, data));
                                        parms.isSNDM = true;
                                    }
                                    //---  ID3:  copy to list   ---
                                    else if (sChunkId.ToUpper().CompareTo("ID3") == 0)
                                    {
                                        // The id was trimmed above, so "ID3 " in the file matches
                                        // "ID3"; the same holds for "CUE ". An ID3 chunk in an
                                        // AIFF file sets isMP3IDv2.
                                        Byte[] data = reader.ReadBytes((int)chLen);
                                        if ((chLen & 1) == 1)
                                            reader.BaseStream.Seek(1, SeekOrigin.Current);
                                        list.Add(new Chunk(pos, sChunkId, data));
                                        parms.isMP3IDv2 = true;
                                    }
                                    //---  IXML:  copy to list   ---
                                    else if (sChunkId.ToUpper().CompareTo("IXML") == 0)
                                    {
                                        Byte[] data = reader.ReadBytes((int)chLen);
                                        if ((chLen & 1) == 1)
                                            reader.BaseStream.Seek(1, SeekOrigin.Current);
                                        list.Add(new Chunk(pos, sChunkId, data));
                                        parms.isIxml = true;
                                    }
                                    //---  AXML:  copy to list   ---
                                    else if (sChunkId.ToUpper().CompareTo("AXML") == 0)
                                    {
                                        Byte[] data = reader.ReadBytes((int)chLen);
                                        if ((chLen & 1) == 1)
                                            reader.BaseStream.Seek(1, SeekOrigin.Current);
                                        list.Add(new Chunk(pos, sChunkId, data));
                                        parms.isAxml = true;
                                    }
                                    //---  BEXT:  copy to list   ---
                                    else if (sChunkId.ToUpper().CompareTo("BEXT") == 0)
                                    {
                                        Byte[] data = reader.ReadBytes((int)chLen);
                                        if ((chLen & 1) == 1)
                                            reader.BaseStream.Seek(1, SeekOrigin.Current);
                                        list.Add(new Chunk(pos, sChunkId, data));
                                        parms.isBext = true;
                                    }
                                    //---  CUE:  copy to list   ---
                                    else if (sChunkId.ToUpper().CompareTo("CUE") == 0)
                                    {
                                        Byte[] data = reader.ReadBytes((int)chLen);
                                        if ((chLen & 1) == 1)
                                            reader.BaseStream.Seek(1, SeekOrigin.Current);
                                        list.Add(new Chunk(pos, sChunkId, data));
                                        parms.isCUE = true;
                                    }
                                    else
                                        reader.BaseStream.Seek(chLenQ, SeekOrigin.Current);
                                }
                            }
                        }
                        // This line also runs when a header check above failed near the end of the
                        // file. In that case pos is already at or past fileLen, and the loop ends.
                        pos = pos + chLenQ;
                        if (pos >= fileLen)
                            found = false;
                    }
                    while (found == true);
                    reader.Close();
                }
                // COMM is required, and tags are parsed only after this check, so a file without
                // it gives no tags even if other chunks were copied. Flags set during the walk
                // stay set.
                if (parms.isComm == false)
                {
                    strErrors.Add("ParseAifTags: " + fileName + ": Not found COMM chunk");
                    return 0;
                }
                //-----------------------------
                //---   parse chunks        ---
                //-----------------------------
                foreach (var chu in list)
                {
                    // Signatures are compared upper-cased. As in ParseWaveTags, a chunk joins
                    // chunks only when its parser returns non-zero.
                    if (chu.signature.ToUpper().CompareTo("FVER") == 0)
                        continue;
                    if (chu.signature.ToUpper().CompareTo("COMM") == 0)
                        continue;
                    if (chu.signature.ToUpper().CompareTo("NAME") == 0)
                    {
                        // ParseName returns 0 only when NameChunk or the tag creation throws. In
                        // that case the error is already in strErrors.
                        if (this.ParseName(fileName, chu, parms, strErrors) != 0) chunks.Add(chu);
                        continue;
                    }
                    if (chu.signature.ToUpper().CompareTo("AUTH") == 0)
                    {
                        if (this.ParseAuth(fileName, chu, parms, strErrors) != 0) chunks.Add(chu);
                        continue;
                    }
                    if (chu.signature.ToUpper().CompareTo("APPL") == 0)
                    {
                        if (this.ParseAppl(fileName, chu, parms, strErrors) != 0) chunks.Add(chu);
                        continue;
                    }
                    if (chu.signature.ToUpper().CompareTo("ANNO") == 0)
                    {
                        if (this.ParseAnno(fileName, chu, parms, strErrors) != 0) chunks.Add(chu);
                        continue;
                    }
                    if (chu.signature.ToUpper().CompareTo("SNDM") == 0)
                    {
                        if (ParseSndmChunk(fileName, chu, parms, strErrors, "AIF") != 0) chunks.Add(chu);
                        continue;
                    }
                    if (chu.signature.ToUpper().CompareTo("IXML") == 0)
                    {
                        if (ParseiXmlChunk(fileName, chu, parms, strErrors, "AIF") != 0) chunks.Add(chu);
                        continue;
                    }
                    if (chu.signature.ToUpper().CompareTo("AXML") == 0)
                    {
                        if (ParseAxmlChunk(fileName, chu, parms, strErrors, "AIF") != 0) chunks.Add(chu);
                        continue;
                    }
                    if (chu.signature.ToUpper().CompareTo("ID3") == 0)
                    {
                        if (ParseID3Chunk(fileName, chu, parms, strErrors, "AIF") != 0) chunks.Add(chu);
                        continue;
                    }
                    if (chu.signature.ToUpper().CompareTo("CUE") == 0)
                    {
                        if (ParseCueChunk(fileName, chu, parms, strErrors, "AIF") != 0) chunks.Add(chu);
                        continue;
                    }
                }
            }
            catch (Exception exc)
            {
                strErrors.Add("ParseAifTags: " + fileName + ": " + exc.Message);
                return 0;
            }
            return 1;
        }
        //-----------------------------------------------------------
        //-   parse 'ID3' tags from wma files
        //---------------------------------------
        public int ParseWmaTags(String fileName, elvezo.FileImport.ImportingParameter parms, StringCollection strErrors)
        {
            // Reads the file's tags through the BASS tags add-on and adds nine fields under the
            // group "WMA", with Artist taken from the album-artist field. When no tag info comes
            // back, the method still returns 1 with no tags. isWMA is set before the read and
            // stays set on failure.
            parms.isWMA = true;
            try
            {
                // A null TAG_INFO means no tags could be read, and this is not treated as an
                // error.
                Un4seen.Bass.AddOn.Tags.TAG_INFO t = Un4seen.Bass.AddOn.Tags.BassTags.BASS_TAG_GetFromFile(fileName);
                if (t != null)
                {
                    tags.Add(new Tag("WMA", "Artist", t.albumartist));
                    tags.Add(new Tag("WMA", "Album", t.album));
                    tags.Add(new Tag("WMA", "Comment", t.comment));
                    tags.Add(new Tag("WMA", "Genre", t.genre));
                    tags.Add(new Tag("WMA", "Title", t.title));
                    tags.Add(new Tag("WMA", "Track", t.track));
                    tags.Add(new Tag("WMA", "Year", t.year));
                    tags.Add(new Tag("WMA", "Publisher", t.publisher));
                    tags.Add(new Tag("WMA", "Composer", t.composer));
                }
            }
            catch (Exception exc)
            {
                strErrors.Add("ParseWmaTags: " + fileName + ": " + exc.Message);
                return 0;
            }
            return 1;
        }
        //-----------------------------------------------------------
        //-   parse 'ID3' tags from mp4 files
        //---------------------------------------
        public int ParseMP4Tags(String fileName, elvezo.FileImport.ImportingParameter parms, StringCollection strErrors)
        {
            // Same steps as ParseWmaTags, with the group "MP4" and the isMP4 flag.
            parms.isMP4 = true;
            try
            {
                Un4seen.Bass.AddOn.Tags.TAG_INFO t = Un4seen.Bass.AddOn.Tags.BassTags.BASS_TAG_GetFromFile(fileName);
                if (t != null)
                {
                    tags.Add(new Tag("MP4", "Artist", t.albumartist));
                    tags.Add(new Tag("MP4", "Album", t.album));
                    tags.Add(new Tag("MP4", "Comment", t.comment));
                    tags.Add(new Tag("MP4", "Genre", t.genre));
                    tags.Add(new Tag("MP4", "Title", t.title));
                    tags.Add(new Tag("MP4", "Track", t.track));
                    tags.Add(new Tag("MP4", "Year", t.year));
                    tags.Add(new Tag("MP4", "Publisher", t.publisher));
                    tags.Add(new Tag("MP4", "Composer", t.composer));
                }
            }
            catch (Exception exc)
            {
                strErrors.Add("ParseMP4Tags: " + fileName + ": " + exc.Message);
                return 0;
            }
            return 1;
        }

        //-----------------------------------------------------------
        //-   parse tags from FLAC files
        //---------------------------------------
        public int ParseFLACTags(String fileName, elvezo.FileImport.ImportingParameter parms, StringCollection strErrors)
        {
            // Walks the Vorbis comment block and keeps only seventeen known field names, matched
            // after upper-casing because Vorbis field names are case-insensitive. Unknown names
            // are ignored. Tag names are normalized, so "isrc" becomes "Isrc". A file with no
            // Vorbis comment returns 1 with no tags.
            parms.isFLAC = true;
            try
            {
                // The using block disposes the FlacFile after the comments are read, and also when
                // reading a value throws.
                using (FlacLibSharp.FlacFile flacfile = new FlacLibSharp.FlacFile(fileName))
                {
                    FlacLibSharp.VorbisComment vc = flacfile.VorbisComment;
                    if (vc != null)
                    {
                        foreach ( var pair in vc)
                        {
                            switch (pair.Key.ToUpper())
                            {
                                case "ALBUM":
                                    tags.Add(new Tag("FLAC", "Album", pair.Value.ToString()));
                                    break;
                                case "ARTIST":
                                    tags.Add(new Tag("FLAC", "Artist", pair.Value.ToString()));
                                    break;
                                case "COMMENT":
                                    tags.Add(new Tag("FLAC", "Comment", pair.Value.ToString()));
                                    break;
                                case "COMPOSER":
                                    tags.Add(new Tag("FLAC", "Composer", pair.Value.ToString()));
                                    break;
                                case "CONTACT":
                                    tags.Add(new Tag("FLAC", "Contact", pair.Value.ToString()));
                                    break;
                                case "COPYRIGHT":
                                    tags.Add(new Tag("FLAC", "Copyright", pair.Value.ToString()));
                                    break;
                                case "DATE":
                                    tags.Add(new Tag("FLAC", "Date", pair.Value.ToString()));
                                    break;
                                case "DESCRIPTION":
                                    tags.Add(new Tag("FLAC", "Description", pair.Value.ToString()));
                                    break;
                                case "GENRE":
                                    tags.Add(new Tag("FLAC", "Genre", pair.Value.ToString()));
                                    break;
                                case "ISRC":
                                    tags.Add(new Tag("FLAC", "Isrc", pair.Value.ToString()));
                                    break;
                                case "LICENSE":
                                    tags.Add(new Tag("FLAC", "License", pair.Value.ToString()));
                                    break;
                                case "LOCATION":
                                    tags.Add(new Tag("FLAC", "Location", pair.Value.ToString()));
                                    break;
                                case "ORGANIZATION":
                                    tags.Add(new Tag("FLAC", "Organization", pair.Value.ToString()));
                                    break;
                                case "PUBLISHER":
                                    tags.Add(new Tag("FLAC", "Publisher", pair.Value.ToString()));
                                    break;
                                case "TITLE":
                                    tags.Add(new Tag("FLAC", "Title", pair.Value.ToString()));
                                    break;
                                // The field "TRACKNUMBER" is stored as "Track", the name the MP3,
                                // WMA and MP4 paths also use.
                                case "TRACKNUMBER":
                                    tags.Add(new Tag("FLAC", "Track", pair.Value.ToString()));
                                    break;
                                case "VERSION":
                                    tags.Add(new Tag("FLAC", "Version", pair.Value.ToString()));
                                    break;
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                strErrors.Add("ParseFLACTags: " + fileName + ": " + exc.Message);
                return 0;
            }
            return 1;
        }

        /// <summary>
        /// Performs the same walk as the first pass of ParseAifTags, but without parms or error
        /// reporting, and it keeps a wider set of ids, adding UMID, MINF, REGN and DGDA. A file
        /// that is not FORM AIFF or AIFC gives an empty list. So does any exception, which also
        /// discards chunks read before the failure. Each Chunk records the data offset, the trimmed
        /// id and the unpadded data.
        /// </summary>
        public static List<Chunk> GetChunkListFromAIFFile(string filePath)
        {
            long fileLen = 0;
            List<Chunk> list = new List<Chunk>();
            try
            {
                using (BinaryReader reader = new BinaryReader(new FileStream(filePath, FileMode.Open, FileAccess.Read)))
                {
                    fileLen = reader.BaseStream.Length;
                    //----------------------------------------
                    //---   read and check 'FORM' chunk    ---
                    //----------------------------------------
                    Byte[] bigChunkId = reader.ReadBytes(4);
                    StringBuilder ipbid = new StringBuilder();
                    for (int i = 0; i < 4; i++)
                    {
                        if (bigChunkId[i] == 0)
                            break;
                        ipbid.Append(Convert.ToChar(bigChunkId[i]).ToString());
                    }
                    String sChunkId = ipbid.ToString();
                    // A bad header returns a new empty list rather than null, so callers can use
                    // Find and foreach without checks.
                    if (sChunkId.ToUpper().CompareTo("FORM") != 0)
                    {
                        reader.Close();
                        return new List<Chunk>();
                    }
                    //----------------------------------------
                    //---   read and check aif id        ---
                    //----------------------------------------
                    UInt32 len = Endian.SwapUInt32(reader.ReadUInt32());
                    Byte[] aifType = reader.ReadBytes(4);
                    StringBuilder aptd = new StringBuilder();
                    for (int i = 0; i < 4; i++)
                    {
                        if (aifType[i] == 0)
                            break;
                        aptd.Append(Convert.ToChar(aifType[i]).ToString());
                    }
                    sChunkId = aptd.ToString();
                    // As in ParseAifTags, only the AIFF and AIFC form types are accepted; any
                    // other returns the empty list.
                    if (sChunkId.ToUpper().CompareTo("AIFF") != 0 && sChunkId.ToUpper().CompareTo("AIFC") != 0)
                    {
                        reader.Close();
                        return new List<Chunk>();
                    }

                    bool found = true;
                    long pos = reader.BaseStream.Seek(0, SeekOrigin.Current);
                    UInt32 chLen=0, chLenQ=0;
                    //------------------------------------
                    //---   walk chunks                ---
                    //------------------------------------
                    do
                    {
                        Byte[] chunkId = reader.ReadBytes(4);
                        pos = pos + 4;
                        if (pos < fileLen)
                        {
                            //---  convert to string   ---
                            StringBuilder pgsb = new StringBuilder();
                            for (int i = 0; i < 4; i++)
                            {
                                if (chunkId[i] == 0)
                                    break;
                                pgsb.Append(Convert.ToChar(chunkId[i]).ToString());
                            }
                            sChunkId = pgsb.ToString();
                            pos = pos + 4;
                            if (pos < fileLen)
                            {
                                chLen = Endian.SwapUInt32(reader.ReadUInt32());
                                chLenQ = chLen;
                                if ((chLen & 1) == 1)
                                    chLenQ = chLen + 1;
                                if (pos + chLen <= fileLen)
                                {
                                    sChunkId = sChunkId.Trim();
                                    // SSND and any chunk over 4 MiB are skipped, as in
                                    // ParseAifTags, but here no flag is recorded.
                                    if (sChunkId.ToUpper().CompareTo("SSND") == 0)
                                    {
                                        reader.BaseStream.Seek(chLenQ, SeekOrigin.Current);
                                    }
                                    else if (chLenQ > 4 * 1048576)
                                        reader.BaseStream.Seek(chLenQ, SeekOrigin.Current);
                                    else if (sChunkId.ToUpper().CompareTo("FVER") == 0 || sChunkId.ToUpper().CompareTo("COMM") == 0 || sChunkId.ToUpper().CompareTo("NAME") == 0 ||
                                        sChunkId.ToUpper().CompareTo("AUTH") == 0 || sChunkId.ToUpper().CompareTo("APPL") == 0 || sChunkId.ToUpper().CompareTo("ANNO") == 0 ||
                                        sChunkId.ToUpper().CompareTo("SNDM") == 0 || sChunkId.ToUpper().CompareTo("ID3") == 0 || sChunkId.ToUpper().CompareTo("IXML") == 0 ||
                                        sChunkId.ToUpper().CompareTo("AXML") == 0 || sChunkId.ToUpper().CompareTo("BEXT") == 0 || sChunkId.ToUpper().CompareTo("CUE") == 0 ||
                                        sChunkId.ToUpper().CompareTo("UMID") == 0 || sChunkId.ToUpper().CompareTo("MINF") == 0 || sChunkId.ToUpper().CompareTo("REGN") == 0 ||
                                        sChunkId.ToUpper().CompareTo("DGDA") == 0)
                                    {
                                        // The data is read at the unpadded length and the pad byte
                                        // is skipped, which leaves the stream on the next header.
                                        Byte[] data = reader.ReadBytes((int)chLen);
                                        if ((chLen & 1) == 1)
                                            reader.BaseStream.Seek(1, SeekOrigin.Current);
                                        list.Add(new Chunk(pos, sChunkId, data));
                                    }
                                    else 
                                        reader.BaseStream.Seek(chLenQ, SeekOrigin.Current);
                                }
                            }
                        }
                        // Same stop rule as in ParseAifTags: the walk ends once pos reaches the
                        // stream length.
                        pos = pos + chLenQ;
                        if (pos >= fileLen)
                            found = false;
                    }
                    while (found == true);
                    reader.Close();
                }
                // On success the list holds every kept chunk in file order.
                return list;
            }
            catch { return new List<Chunk>(); }
        }

        /// <summary>
        /// Removes only trailing NUL characters, which fixed-width ID3v1 fields leave behind:
        /// "Rain\0\0\0" becomes "Rain". Leading or inner NULs and all spaces stay.
        /// </summary>
        public string TrimTailZeroes(string source)
        {
            return source.TrimEnd(new char[] { '\0' });
        }

        /// <summary>
        /// Fills the metadata view with rows of {group, key, value} for one file. Wave and AIFF
        /// files first produce a chunk list and a sample rate, while MP3 and FLAC push their tags
        /// directly and return. For wave and AIFF, the loop at the end turns each known chunk into
        /// rows, and unknown chunks add nothing. Errors while opening a wave or FLAC file are
        /// logged and leave no rows. Exceptions from the chunk constructors inside the loop are not
        /// caught here.
        /// </summary>
        public void ReadAllTagsFromFile(string filePath)
        {
            List<Chunk> list = new List<Chunk>();
            int iSample = 0;
            // Resetting first keeps a previous file's extended fmt bytes from producing
            // channel-order rows for this file.
            isExtendedFMT = false; ExtendedFMTBytes = null;
 
            // The file type chooses the branch. A file that is none of wave, AIFF, MP3 or FLAC
            // falls through to the chunk loop with an empty list and shows nothing.
            if (Utils.isWaveFile(filePath))
            {
                try
                {
                    using (WaveStreamReader r = new WaveStreamReader(filePath))
                    {
                        // This is the same float check as in ParseWaveTags, but it is reported
                        // through Utils.ShowMessage, and the method returns before any row is
                        // added.
                        if (r.FormatTag == 3 && r.BitsPerSample < 32)
                        {
                            Utils.ShowMessage(Helper.LogEventType.Error, "ParseWaveTags: " + filePath, "wrong bits per sample=" + r.BitsPerSample + " for FormatTag = 3(IEEE floating - point)", null, null);
                            return;
                        }
                        // The extra bytes are kept only for an extended fmt chunk, because the fmt
                        // branch at the end needs them.
                        isExtendedFMT = r.ExtendedFormat;
                        if(isExtendedFMT)
                            ExtendedFMTBytes = r.Extrabytes;
                        // iSample is the sample rate used below to turn the bext time reference
                        // from a sample count into seconds.
                        iSample = r.SamplingFrequency;
                        // The chunk list is taken before Close, and the loop below works only on
                        // these Chunk objects.
                        list = r.chunkList;
                        r.Close();
                    }
                }
                catch (Exception ex)
                {
                    Helper.Utils.LogWrite(Helper.LogEventType.Error, "ReadAllTagsFromFile:\t" + filePath);
                    Helper.Utils.LogWrite(Helper.LogEventType.Error, "ReadAllTagsFromFile:\t" + ex.ToString());
                }
            }
            else if (Utils.isAiffFile(filePath))
            {
                list = ChunkParser.GetChunkListFromAIFFile(filePath);
                // Looks up COMM with an exact, case-sensitive match. The sample rate from
                // CommChunk is truncated to an int, so 44100.0 gives 44100.
                Chunk comm = list.Find((Chunk x) => x.signature == "COMM");
                if (comm != null)
                    iSample = (int)new CommChunk(comm).sampleRate;
            }
            else if (Utils.isMP3File(filePath))
            {
                // MP3 rows use the group "id3" for ID3v1 and "id32" for ID3v2. ID3v1 text fields
                // are trimmed of trailing NULs, ID3v2 fields are passed as they are, and empty
                // values still produce rows.
                AHD.ID3.ID3TagWrapper twrp = new AHD.ID3.ID3TagWrapper(filePath, true);
                if (twrp.HasID3V1)
                {
                    AHD.ID3.ID3v1 t = twrp.ID3v1;
                    // Keys here are display labels; the ID3v2 labels below include the frame id in
                    // parentheses, for example "Title (TIT2)".
                    ViewModels.Tools.MetadataViewModel.Instance.AddTagsInTree(new string[] { "id3", "Album", TrimTailZeroes(t.Album) });
                    ViewModels.Tools.MetadataViewModel.Instance.AddTagsInTree(new string[] { "id3", "Artist", TrimTailZeroes(t.Artist) });
                    ViewModels.Tools.MetadataViewModel.Instance.AddTagsInTree(new string[] { "id3", "Comments", TrimTailZeroes(t.Comment) });
                    ViewModels.Tools.MetadataViewModel.Instance.AddTagsInTree(new string[] { "id3", "Genre", t.Genre });
                    ViewModels.Tools.MetadataViewModel.Instance.AddTagsInTree(new string[] { "id3", "Title", TrimTailZeroes(t.Title) });
                    ViewModels.Tools.MetadataViewModel.Instance.AddTagsInTree(new string[] { "id3", "TrackNum", t.Track.ToString() });
                    ViewModels.Tools.MetadataViewModel.Instance.AddTagsInTree(new string[] { "id3", "Year", t.Year });
                }
                if (twrp.HasID3V2)
                {
                    AHD.ID3.ID3v2QuickWrapper t = new AHD.ID3.ID3v2QuickWrapper(twrp.ID3v2);
                    ViewModels.Tools.MetadataViewModel.Instance.AddTagsInTree(new string[] { "id32", "Album (TALB)", t.Album });
                    ViewModels.Tools.MetadataViewModel.Instance.AddTagsInTree(new string[] { "id32", "Artist (TPE1)", t.Artist });
                    ViewModels.Tools.MetadataViewModel.Instance.AddTagsInTree(new string[] { "id32", "Comments (COMM)", t.Comment });
                    ViewModels.Tools.MetadataViewModel.Instance.AddTagsInTree(new string[] { "id32", "Composer (TCOM)", t.Composer });
                    ViewModels.Tools.MetadataViewModel.Instance.AddTagsInTree(new string[] { "id32", "Genre (TCON)", t.Genre });
                    ViewModels.Tools.MetadataViewModel.Instance.AddTagsInTree(new string[] { "id32", "Publisher (TPUB)", t.Publisher });
                    ViewModels.Tools.MetadataViewModel.Instance.AddTagsInTree(new string[] { "id32", "Title (TIT2)", t.Title });
                    ViewModels.Tools.MetadataViewModel.Instance.AddTagsInTree(new string[] { "id32", "CueNum (TRCK)", t.Track });
                    ViewModels.Tools.MetadataViewModel.Instance.AddTagsInTree(new string[] { "id32", "Year (TYER)", t.Year });
                    ViewModels.Tools.MetadataViewModel.Instance.AddTagsInTree(new string[] { "id32", "BPM (TBPM)", t.BPM });
                    ViewModels.Tools.MetadataViewModel.Instance.AddTagsInTree(new string[] { "id32", "Mood (TMOO)", t.Mood });
                    ViewModels.Tools.MetadataViewModel.Instance.AddTagsInTree(new string[] { "id32", "Unique id (UFID)", t.Ufid });
                }
                // MP3 returns here, so the chunk loop below never runs for it.
                return;
            }
            else if (Utils.isFlacFile(filePath))
            {
                try
                {
                    using (FlacLibSharp.FlacFile flacfile = new FlacLibSharp.FlacFile(filePath))
                    {
                        FlacLibSharp.VorbisComment vc = flacfile.VorbisComment;
                        if (vc != null)
                        {
                            foreach (var pair in vc)
                            {
                                string key = pair.Key;
                                // A null value becomes an empty string, so every row has three
                                // non-null parts. Keys are passed through unchanged, unlike in
                                // ParseFLACTags, which filters and renames them.
                                string value = pair.Value?.ToString() ?? "";

                                ViewModels.Tools.MetadataViewModel.Instance.AddTagsInTree(new string[] { "vorbis", key, value });
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Helper.Utils.LogWrite(Helper.LogEventType.Error, "ReadAllTagsFromFile (FLAC):\t" + filePath);
                    Helper.Utils.LogWrite(Helper.LogEventType.Error, "ReadAllTagsFromFile (FLAC):\t" + ex.ToString());
                }
                return;
            }
            // Each branch ends with continue, so a chunk matches at most one branch. Signatures
            // are lower-cased, and only the id3 and cue checks also trim them.
            foreach (Chunk chunk in list)
            {
                // nmen and smed chunks each give one marker row, with an empty key and the value
                // "1", which records only that the chunk is present.
                if (chunk.signature.ToLower().CompareTo("nmen") == 0)
                {
                    ViewModels.Tools.MetadataViewModel.Instance.AddTagsInTree(new string[] { "nmen", "", "1" });
                    continue;
                }
                if (chunk.signature.ToLower().CompareTo("bext") == 0)
                {
                    // All bext text fields are shown, even when empty.
                    BextChunk b = new BextChunk(chunk);
                    ViewModels.Tools.MetadataViewModel.Instance.AddTagsInTree(new string[] { "bext", "Description", b.Description });
                    ViewModels.Tools.MetadataViewModel.Instance.AddTagsInTree(new string[] { "bext", "CodingHistory", b.CodingHistory });
                    ViewModels.Tools.MetadataViewModel.Instance.AddTagsInTree(new string[] { "bext", "OriginationDate", b.OriginationDate });
                    ViewModels.Tools.MetadataViewModel.Instance.AddTagsInTree(new string[] { "bext", "OriginationTime", b.OriginationTime });
                    ViewModels.Tools.MetadataViewModel.Instance.AddTagsInTree(new string[] { "bext", "Originator", b.Originator });
                    ViewModels.Tools.MetadataViewModel.Instance.AddTagsInTree(new string[] { "bext", "OriginatorReference", b.OriginatorReference });
                    // The combined time reference is shown only when a sample rate is known;
                    // otherwise only the raw high and low halves appear below.
                    if (iSample > 0)
                    {
                        // The two 32-bit halves form one sample count: a high half of 0 and a low
                        // half of 172800000 give 172800000 samples.
                        Int64 u64 = (((Int64)(b.TimeReferenceHigh)) << 32) | b.TimeReferenceLow;
                        // A high half with its top bit set makes the signed value negative, and
                        // such a value is not shown as a time.
                        if (u64 >= 0L)
                        {
                            // Continuing the example: 172800000 / 48000 = 3600 seconds. A value of
                            // zero, or one above 86400 seconds, is not shown.
                            double td = (double)u64 / (double)iSample;
                            if (td > 0 && td <= 86400)     // limit TimeReference Max = 24hs
                            {
                                // 3600 seconds is shown as "01:00:00", with hours, minutes and
                                // seconds at two digits each; fractions of a second are dropped.
                                TimeSpan ts = TimeSpan.FromSeconds(td);
                                string s1 = "";
                                if (ts.Hours > 0)
                                    s1 += ts.Hours.ToString("d2") + ":";
                                else
                                    s1 += "00:";
                                s1 += ts.Minutes.ToString("d2") + ":" + ts.Seconds.ToString("d2");
                                ViewModels.Tools.MetadataViewModel.Instance.AddTagsInTree(new string[] { "bext", "TimeReference", s1 });
                            }
                        }
                    }
                    // The raw halves are shown whether or not a sample rate is known.
                    ViewModels.Tools.MetadataViewModel.Instance.AddTagsInTree(new string[] { "bext", "TimeReferenceHigh", b.TimeReferenceHigh.ToString() });
                    ViewModels.Tools.MetadataViewModel.Instance.AddTagsInTree(new string[] { "bext", "TimeReferenceLow", b.TimeReferenceLow.ToString() });
                    ViewModels.Tools.MetadataViewModel.Instance.AddTagsInTree(new string[] { "bext", "UMID", b.UMID.ToString() });
                    ViewModels.Tools.MetadataViewModel.Instance.AddTagsInTree(new string[] { "bext", "Version", b.Version.ToString() });
                    continue;
                }
                if (chunk.signature.ToLower().CompareTo("nmix") == 0)
                {
                    // An nmix chunk shows its description as a single row.
                    NmixChunk nc = new NmixChunk(chunk);
                    ViewModels.Tools.MetadataViewModel.Instance.AddTagsInTree(new string[] { "nmix", "Description", nc.Description });
                    continue;
                }
                if (chunk.signature.ToLower().CompareTo("smed") == 0)
                {
                    ViewModels.Tools.MetadataViewModel.Instance.AddTagsInTree(new string[] { "smed", "", "1" });
                    continue;
                }
                if (chunk.signature.ToLower().CompareTo("sndm") == 0)
                {
                    // SNDM and LIST rows come from each chunk's tags collection, one row per
                    // entry, in the order that collection gives. This is not the fixed field order
                    // used by the Parse* methods.
                    SndmChunk c = new SndmChunk(chunk);
                    foreach (KeyValuePair<string, string> keyValue in c.tags)
                    {
                        ViewModels.Tools.MetadataViewModel.Instance.AddTagsInTree(new string[] { "sndm", keyValue.Key, keyValue.Value });
                    }
                    continue;
                }
                if (chunk.signature.ToLower().CompareTo("list") == 0)
                {
                    LISTChunk c = new LISTChunk(chunk);
                    foreach (KeyValuePair<string, string> keyValue in c.tags)
                    {
                        ViewModels.Tools.MetadataViewModel.Instance.AddTagsInTree(new string[] { "list", keyValue.Key, keyValue.Value });
                    }
                    continue;
                }
                if (chunk.signature.ToLower().CompareTo("ixml") == 0)
                {
                    // iXML rows are the chunk's XML split into lines, with the key left empty.
                    iXmlChunk ixmlc = new iXmlChunk(chunk);
                    try
                    {
                        //-----------------------------------
                        //-  parse XML to more readable form
                        //-----------------------------------
                        var xDoc = new System.Xml.XmlDocument();
                        // Re-serializing through XmlDocument puts one element per line, with
                        // four-space indentation and "\n" line ends, so splitting on '\n' yields
                        // the display lines. Blank lines are dropped.
                        xDoc.LoadXml(ixmlc.Xml);
                        var sb = new StringBuilder();
                        var xWriterSettings = new System.Xml.XmlWriterSettings()
                        {
                            Indent = true,
                            IndentChars = "    ",
                            NewLineChars = "\n",
                            NewLineHandling = System.Xml.NewLineHandling.Replace
                        };
                        using (var xmlWriter = System.Xml.XmlWriter.Create(sb, xWriterSettings))
                        {
                            xDoc.Save(xmlWriter);
                        }
                        String[] pomArr = sb.ToString().Split('\n');
                        foreach (String pomStr in pomArr)
                        {
                            if (!String.IsNullOrWhiteSpace(pomStr))
                                ViewModels.Tools.MetadataViewModel.Instance.AddTagsInTree(new string[] { "ixml", "", pomStr });
                        }

                    }
                    catch
                    {
                        // parse failed: show the raw lines
                        String[] pomArr = ixmlc.Xml.Split("\r\n");
                        // This fallback runs when the XML does not load: the raw text is split on
                        // "\r\n" only, and blank lines are kept.
                        foreach (String pomStr in pomArr)
                            ViewModels.Tools.MetadataViewModel.Instance.AddTagsInTree(new string[] { "ixml", "", pomStr });
                    }
                    continue;
                }
                if (chunk.signature.ToLower().CompareTo("axml") == 0)
                {
                    AxmlChunk a = new AxmlChunk(chunk);
                    int iCount = a.Indexes;
                    if (iCount > 0)
                    {
                        for (int i = 0; i < iCount; i++)
                        {
                            if (i <= 0)
                            {
                                double hours = 0;
                                int i1 = 0;
                                string st = a.Start(i);
                                int ic = st.IndexOf(":");
                                string s1 = "", s2 = "";
                                if (ic > 0)
                                {
                                    s1 = st.Substring(0, ic);
                                    s2 = st.Substring(ic + 1);
                                }
                                int.TryParse(s1, out i1);
                                double.TryParse(s2, out hours);
                                hours = i1 * 60 + hours;
                                double time = 0;
                                i1 = 0;
                                st = a.Time(i);
                                ic = st.IndexOf(":");
                                if (ic > 0)
                                {
                                    s1 = st.Substring(0, ic);
                                    s2 = st.Substring(ic + 1);
                                }
                                int.TryParse(s1, out i1);
                                double.TryParse(s2, out time);
                                time = i1 * 60 + time;
                            }
                        }
                    }
                    // axml rows are indented by hand rather than through XmlDocument. Line breaks
                    // are removed, the text is split at every '>', and each piece gets its '>'
                    // back.
                    string s = a.Xml.Replace("\r", "").Replace("\n", "");
                    List<string> l1 = new List<string>();
                    int iIdent = 0;
                    bool b1 = false;
                    // Worked example: "<r><a><b>val</b></a></r>" splits into "<r", "<a", "<b",
                    // "val</b", "</a", "</r" and a final empty piece. These become the lines
                    // "<r>", "<a>", "<b>val</b>", "</a>" and "</r>".
                    string[] ss = s.Split(">");
                    for (int i = 0; i < ss.Length; i++)
                    {
                        // A piece with "</" after its second character is text followed by a
                        // closing tag, such as "val</b". From the third piece on, it is joined to
                        // the previous line, so "<b>" and "val</b" become "<b>val</b>". Pieces
                        // that start with "</" stay on their own line, and empty pieces are
                        // dropped.
                        if (ss[i].IndexOf("</") > 1 && i > 1 && l1.Count > 1)
                        {
                            l1[l1.Count - 1] = l1[l1.Count - 1] + ss[i] + ">";
                        }
                        else if (ss[i].Length > 0)
                            l1.Add(ss[i] + ">");
                    }
                    // The first two lines are never indented. After that, an opening line that
                    // follows an opening line goes 4 spaces deeper, and a closing line that
                    // follows a line containing "</" goes 4 spaces back. In the example the lines
                    // get 0, 0, 4, 0 and -4 spaces, and a negative depth simply adds no spaces.
                    for (int i = 0; i < l1.Count; i++)
                    {
                        // For the first two lines, b1 only records whether they contain a closing
                        // tag, which sets up the rule for the third line.
                        if (i < 2)
                            b1 = l1[i].Contains("</");
                        else
                        {
                        if (l1[i].StartsWith("</"))
                        {
                            if (b1 == true)
                                iIdent -= 4;
                        }
                        else
                        {
                            if (b1 == false)
                                iIdent += 4;
                        }

                        string s1 = "";
                        for (int j = 0; j < iIdent; j++)
                            s1 += " ";
                        l1[i] = s1 + l1[i];
                        // b1 is taken from the padded line, and the next line's step depends on
                        // it.
                        b1 = l1[i].Contains("</");
                        }
                    }
                    foreach (string si in l1)
                    {
                        ViewModels.Tools.MetadataViewModel.Instance.AddTagsInTree(new string[] { "axml", "", si });
                    }

                    continue;
                }
                if (chunk.signature.ToLower().Trim().CompareTo("id3") == 0)
                {
                    // These rows are read by opening the whole file through ID3ChunkWriter, not
                    // from this chunk. All twelve fields appear, even when empty.
                    using (Writers.ID3ChunkWriter writer = new Writers.ID3ChunkWriter(filePath))
                    {
                        ViewModels.Tools.MetadataViewModel.Instance.AddTagsInTree(new string[] { "id32", "Artist (TPE1)", writer.Artist });
                        ViewModels.Tools.MetadataViewModel.Instance.AddTagsInTree(new string[] { "id32", "CD Title (TALB)", writer.CD_Title });
                        ViewModels.Tools.MetadataViewModel.Instance.AddTagsInTree(new string[] { "id32", "Comments (COMM)", writer.Comments });
                        ViewModels.Tools.MetadataViewModel.Instance.AddTagsInTree(new string[] { "id32", "Publisher (TPUB)", writer.Publisher });
                        ViewModels.Tools.MetadataViewModel.Instance.AddTagsInTree(new string[] { "id32", "Description (COMM)", writer.Description });
                        ViewModels.Tools.MetadataViewModel.Instance.AddTagsInTree(new string[] { "id32", "CUE Number (TRCK)", writer.Index });
                        ViewModels.Tools.MetadataViewModel.Instance.AddTagsInTree(new string[] { "id32", "Track Title (TIT2)", writer.Track_Title });
                        ViewModels.Tools.MetadataViewModel.Instance.AddTagsInTree(new string[] { "id32", "Composer (TCOM)", writer.Composer });
                        ViewModels.Tools.MetadataViewModel.Instance.AddTagsInTree(new string[] { "id32", "Genre (TCON)", writer.Genre });
                        ViewModels.Tools.MetadataViewModel.Instance.AddTagsInTree(new string[] { "id32", "BPM (TBPM)", writer.BPM });
                        ViewModels.Tools.MetadataViewModel.Instance.AddTagsInTree(new string[] { "id32", "Mood (TMOO)", writer.Mood });
                        ViewModels.Tools.MetadataViewModel.Instance.AddTagsInTree(new string[] { "id32", "Unique id (UFID)", writer.Ufid });
                    }
                    continue;
                }
                if (chunk.signature.ToLower().CompareTo("acid") == 0)
                {
                    AcidChunk ac = new AcidChunk(chunk);
                    // Parse() returning 1 means success here; any other result leaves the acid
                    // chunk with no rows. The tempo uses "F2", so 120 shows as "120.00".
                    if (ac.Parse() == 1)
                    {
                        if (ac.Tempo > 0)
                        {
                            ViewModels.Tools.MetadataViewModel.Instance.AddTagsInTree(new string[] { "acid", "BPM", ac.Tempo.ToString("F2") });
                        }
                        // Valid MIDI notes are 0-127, so 65535 (unset) must be excluded
                        if (ac.IsRootNoteSet && ac.RootNote != 65535 && ac.RootNote <= 127)
                        {
                            string noteName = AcidChunk.MidiNoteToNameWithOctave(ac.RootNote);
                            if (!string.IsNullOrEmpty(noteName))
                            {
                                ViewModels.Tools.MetadataViewModel.Instance.AddTagsInTree(new string[] { "acid", "Root Note", noteName });
                            }
                        }
                        if (ac.MeterNumerator > 0 && ac.MeterDenominator > 0)
                        {
                            // As in ParseAcidChunk, both parts must be positive, and 6 over 8
                            // shows as "6/8".
                            string timeSignature = $"{ac.MeterNumerator}/{ac.MeterDenominator}";
                            ViewModels.Tools.MetadataViewModel.Instance.AddTagsInTree(new string[] { "acid", "Time Signature", timeSignature });
                        }
                        if (ac.NumBeats > 0)
                        {
                            ViewModels.Tools.MetadataViewModel.Instance.AddTagsInTree(new string[] { "acid", "Number of Beats", ac.NumBeats.ToString("F2") });
                        }
                    }
                    continue;
                }
                // WAV ids keep their trailing space and AIFF ids are stored trimmed, so both match.
                if (chunk.signature.ToLower().Trim().CompareTo("cue") == 0)
                {
                    // Each cue point gives six rows. Every key after "CuePointID" starts with a
                    // tab, which sets the detail rows apart from the id row they follow.
                    CueChunk c = new CueChunk(chunk);
                    if(c.CuePoints.Count > 0)
                    {

                        for (int i = 0; i < c.CuePoints.Count; i++)
                        {
                            CuePoint p = c.CuePoints[i];
                            ViewModels.Tools.MetadataViewModel.Instance.AddTagsInTree(new string[] { "cue", "CuePointID", p.dwIdentifier.ToString() });
                            ViewModels.Tools.MetadataViewModel.Instance.AddTagsInTree(new string[] { "cue", "\tPlayOrderPosition", p.dwPosition.ToString() });
                            ViewModels.Tools.MetadataViewModel.Instance.AddTagsInTree(new string[] { "cue", "\tDataChunkID", p.fccChunk });
                            ViewModels.Tools.MetadataViewModel.Instance.AddTagsInTree(new string[] { "cue", "\tChunkStart", p.dwChunkStart.ToString() });
                            ViewModels.Tools.MetadataViewModel.Instance.AddTagsInTree(new string[] { "cue", "\tBlockStart", p.dwBlockStart.ToString() });
                            ViewModels.Tools.MetadataViewModel.Instance.AddTagsInTree(new string[] { "cue", "\tFrameOffset", p.dwSampleOffset.ToString() });
                        }
                    }
                    continue;
                }
                // The speaker layout is shown only for an extended fmt with at least 22 extra
                // bytes. That is the size of the WAVE_FORMAT_EXTENSIBLE extension: 2 bytes of
                // valid bits per sample, a 4-byte channel mask and a 16-byte sub-format GUID.
                if (chunk.signature.ToLower().CompareTo("fmt ") == 0 && isExtendedFMT && ExtendedFMTBytes != null && ExtendedFMTBytes.Length >= 22)
                {
                        // ch_mask[i] is bit i, and ch_names[i] is its speaker. The two arrays must
                        // keep the same length and order, 18 entries each.
                        uint[] ch_mask = { 
                                    0x1, 
                                    0x2, 
                                    0x4, 
                                    0x8,
                                    0x10,
                                    0x20,
                                    0x40,
                                    0x80,
                                    0x100,
                                    0x200,
                                    0x400,
                                    0x800,
                                    0x1000,
                                    0x2000,
                                    0x4000,
                                    0x8000,
                                    0x10000,
                                    0x20000
                                };
                        string[] ch_names = {
                                    "SPEAKER FRONT LEFT",        
                                    "SPEAKER FRONT RIGHT",       
                                    "SPEAKER FRONT CENTER",      
                                    "SPEAKER LOW FREQUENCY",     
                                    "SPEAKER BACK LEFT",         
                                    "SPEAKER BACK RIGHT",        
                                    "SPEAKER FRONT LEFT OF CENTER",    
                                    "SPEAKER FRONT RIGHT OF CENTER",   
                                    "SPEAKER BACK CENTER",    
                                    "SPEAKER SIDE LEFT",         
                                    "SPEAKER SIDE RIGHT",        
                                    "SPEAKER TOP CENTER",        
                                    "SPEAKER TOP FRONT LEFT",    
                                    "SPEAKER TOP FRONT CENTER",  
                                    "SPEAKER TOP FRONT RIGHT",   
                                    "SPEAKER TOP BACK LEFT",     
                                    "SPEAKER TOP BACK CENTER",   
                                    "SPEAKER TOP BACK RIGHT"       
                                };
                                    //------------------------------------
                                    //---    read channels content about channels order
                                    //------------------------------------
                                    uint ch = BitConverter.ToUInt32(ExtendedFMTBytes, 2);
                                    // The channel mask sits at offset 2 of the extra bytes, after
                                    // the valid-bits field, and is read in the machine's byte
                                    // order. Each set bit adds one row, so a mask of 0x3F adds the
                                    // first six names, from front left through back right.
                                    for (int i = 0; i < ch_mask.Length; i++)
                                    {
                                        if ((ch & ch_mask[i]) == ch_mask[i])
                                            ViewModels.Tools.MetadataViewModel.Instance.AddTagsInTree(new string[] { "fmt", "Channel order", ch_names[i] });
                                    }
                }
            }
        }

        /// <summary>
        /// Returns true when the output wave's channel layout does not match what is expected. That
        /// is the case when the source had an extended fmt but the output has none, or when the
        /// output's speaker mask names no channel or a different number than the file's channel
        /// count. Example: 6 channels with mask 0x3F name six speakers and give false, while mask 0
        /// or 0x3 with 6 channels gives true. Non-wave outputs, float data under 32 bits and any
        /// read error give false.
        /// </summary>
        public bool IsNotNormalChannelOrder(string outputFile, string sourceFile)
        {
            bool is8Ch = false;
            // Resets the shared fields so a stale value from an earlier file cannot decide the
            // result.
            isExtendedFMT = false; ExtendedFMTBytes = null;
            bool HaveExtraBytesInSourceFile = false;
            // The source is checked with a separate parser, so its HasExtraBytes call cannot
            // overwrite this instance's fields, which are set from the output file.
            using (ChunkParser parser = new ChunkParser())
            {
                HaveExtraBytesInSourceFile = parser.HasExtraBytes(sourceFile);
            }
            if(Utils.isWaveFile(outputFile))
            {
                try
                {
                    using (WaveStreamReader r = new WaveStreamReader(outputFile))
                    {
                        if (r.FormatTag == 3 && r.BitsPerSample < 32)
                        {
                            // Float output under 32 bits returns false before any fmt data is
                            // examined.
                            return is8Ch;
                        }
                        isExtendedFMT = r.ExtendedFormat;
                        if (isExtendedFMT)
                        {
                            // When the output is extended, its extra bytes are kept for the mask
                            // check. When it is not, a source with extra bytes is enough to return
                            // true at once.
                            ExtendedFMTBytes = r.Extrabytes;
                        }
                        else if (HaveExtraBytesInSourceFile)
                            return true;
                        //------------------------------------
                        //---    read channels content about channels order
                        //------------------------------------
                        if (ExtendedFMTBytes != null && ExtendedFMTBytes.Length >= 22)
                        {
                            // This is the same bit-to-speaker table as in ReadAllTagsFromFile, and
                            // its entries must stay aligned.
                            uint[] ch_mask = { 0x1, 0x2, 0x4, 0x8,
                                    0x10, 0x20, 0x40, 0x80,
                                    0x100, 0x200, 0x400, 0x800,
                                    0x1000, 0x2000, 0x4000, 0x8000,
                                    0x10000, 0x20000
                            };
                            string[] ch_names = { "SPEAKER FRONT LEFT",        
                                    "SPEAKER FRONT RIGHT",       
                                    "SPEAKER FRONT CENTER",      
                                    "SPEAKER LOW FREQUENCY",     
                                    "SPEAKER BACK LEFT",         
                                    "SPEAKER BACK RIGHT",        
                                    "SPEAKER FRONT LEFT OF CENTER",    
                                    "SPEAKER FRONT RIGHT OF CENTER",   
                                    "SPEAKER BACK CENTER",    
                                    "SPEAKER SIDE LEFT",         
                                    "SPEAKER SIDE RIGHT",        
                                    "SPEAKER TOP CENTER",        
                                    "SPEAKER TOP FRONT LEFT",    
                                    "SPEAKER TOP FRONT CENTER",  
                                    "SPEAKER TOP FRONT RIGHT",   
                                    "SPEAKER TOP BACK LEFT",     
                                    "SPEAKER TOP BACK CENTER",   
                                    "SPEAKER TOP BACK RIGHT"       
                                };
                            List<string> sl = new List<string>();
                            // The mask is read at offset 2 of the extra bytes, as in
                            // ReadAllTagsFromFile.
                            uint ch = BitConverter.ToUInt32(ExtendedFMTBytes, 2);
                            // sl collects one speaker name per set mask bit, and only its count is
                            // compared with the channel count.
                            for (int i = 0; i < ch_mask.Length; i++)
                            {
                                if ((ch & ch_mask[i]) == ch_mask[i])
                                      sl.Add(ch_names[i]);
                            }
                            //--- check > 2 channels and names
                            if (sl.Count < 1 || sl.Count != r.Channels)
                                is8Ch = true;
                        }
                    }
                }
                catch { }
            }
            // Stays false unless the mask check set it, which includes every case where an
            // exception was swallowed.
            return is8Ch;
        }
        /// <summary>
        /// Reports whether a wave file's fmt chunk is the extended form, and stores the answer in
        /// isExtendedFMT as well. Non-wave files, float data under 32 bits and files that fail to
        /// open give false.
        /// </summary>
        public bool HasExtraBytes(string filePath)
        {
            // Resetting first means a non-wave file or a failed read reports false.
            isExtendedFMT = false;
            if (Utils.isWaveFile(filePath))
            {
                try
                {
                    using (WaveStreamReader r = new WaveStreamReader(filePath))
                    {
                        if (r.FormatTag == 3 && r.BitsPerSample < 32)
                        {
                            return false;
                        }
                        isExtendedFMT = r.ExtendedFormat;
                    }
                }
                catch { }
            }
            return isExtendedFMT;
        }
        #region IDisposable Members

        /// <summary>
        /// Explicit interface implementation, so it runs from a using block or through an
        /// IDisposable reference, not as parser.Dispose(). It clears both lists in place, so
        /// callers that hold the tags or chunks list must copy the entries before disposal if they
        /// need them afterwards.
        /// </summary>
        void IDisposable.Dispose()
        {
            this.tags.Clear();
            this.chunks.Clear();
        }
        #endregion
    }
}
