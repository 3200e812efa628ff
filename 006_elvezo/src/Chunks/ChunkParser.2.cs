/*
 * Reads audio metadata from WAV, AIFF, MP3, Ogg, WMA, MP4 and FLAC files and turns it into Tag
 * entries gathered in the tags list, keeping in chunks each chunk whose parse succeeded. Each
 * public Parse*Tags method picks a container reader: WaveStreamReader, a hand-written AIFF chunk
 * walk, the ID3 wrappers, BASS or FlacLibSharp. It then hands each recognized chunk to a private
 * per-chunk parser, which appends tags, sets flags on the ImportingParameter and reports success
 * as 1 or failure as 0 with a line in strErrors. ReadAllTagsFromFile instead pushes display rows
 * straight into MetadataViewModel.Instance, and uses isExtendedFMT and ExtendedFMTBytes captured
 * from the fmt chunk to list speaker positions. IsNotNormalChannelOrder and HasExtraBytes reuse
 * those two fields, so each method resets them before reading, and tags and chunks keep growing
 * across calls until Dispose clears them.
 */
using AHD.ID3;
using elvezo.Chunks.Writers;
using elvezo.Helper;
using elvezo.Model;
using elvezo.ViewModels.Tools;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Un4seen.Bass;
using Un4seen.Bass.AddOn.Tags;
using FlacLibSharp;

namespace elvezo.Chunks
{
    /// <summary>
    /// The IDisposable implementation is explicit, so Dispose is reached through a using block or
    /// an IDisposable cast, and all it does is empty the two result lists.
    /// </summary>
    public class ChunkParser : IDisposable
    {
        /// <summary>
        /// Every parser appends here; each entry carries a group built from a prefix plus the chunk
        /// kind, such as "WAV.BEXT" or "AIF.SNDM", a field label and the value, and nothing removes
        /// entries except Dispose.
        /// </summary>
        public IList<Tag> tags;
        /// <summary>
        /// Holds the chunks whose per-chunk parser returned nonzero, in the order they were met;
        /// FVER, COMM and unrecognized chunks never reach this list.
        /// </summary>
        public IList<Chunk> chunks;
        /// <summary>
        /// Written from the fmt chunk by ReadAllTagsFromFile, IsNotNormalChannelOrder and
        /// HasExtraBytes; ReadAllTagsFromFile's fmt branch runs only while it is true.
        /// </summary>
        private bool isExtendedFMT;
        /// <summary>
        /// Extra fmt bytes captured together with isExtendedFMT; the speaker-mask code reads a
        /// 32-bit mask at offset 2 and requires at least 22 bytes before touching it.
        /// </summary>
        private byte[] ExtendedFMTBytes;

        public ChunkParser()
        {
            tags = new List<Tag>();
            chunks = new List<Chunk>();
        }

        /// <summary>
        /// Returns the text between the first &lt;description&gt; and the following
        /// &lt;/description&gt;, matched without regard to case, or the comment unchanged when
        /// either marker is missing; "x&lt;Description&gt;Rain&lt;/description&gt;" gives "Rain".
        /// </summary>
        public static string ID3v2XMLComment(string comment)
        {
            string retComment = comment;

            // Searching from index 0 finds only the first opening marker, so later description
            // blocks are ignored.
            var idx1 = comment.IndexOf("<description>", 0, StringComparison.InvariantCultureIgnoreCase);
            if (idx1 != -1)
            {
                // The closing search starts at idx1, so a closing marker that appears before the
                // opening one is never paired with it.
                var idx2 = comment.IndexOf("</description>", idx1, StringComparison.InvariantCultureIgnoreCase);
                if (idx2 != -1 && comment.Length > idx2 - (idx1 + 13))
                {
                    // 13 is the length of "<description>", so idx1 + 13 is the first content
                    // character; in the example above idx1 is 1 and idx2 is 18, so the substring
                    // starts at 14 and takes 4 characters.
                    retComment = comment.Substring(idx1 + 13, idx2 - (idx1 + 13));
                }
            }
            return retComment;
        }

        /// <summary>
        /// Quick WAV pass that gathers ID3 fields from the whole file and then the first bext
        /// chunk, without the float-format check, the chunks bookkeeping or the other chunk kinds
        /// that ParseWaveTags handles.
        /// </summary>
        public int ParseWaveTagsLight(string fileName, FileImport.ImportingParameter parms, StringCollection strErrors)
        {
            string prefix = "WAV";
            try
            {
                // ParseID3 catches its own errors into strErrors and its result is not checked, so
                // the bext lookup still runs when the ID3 read fails.
                ParseID3(fileName, parms, strErrors, prefix);

                using WaveStreamReader reader = new WaveStreamReader(fileName);
                // The loop breaks after the first bext chunk, so a second bext chunk in the same
                // file is never read.
                foreach (Chunk tag in reader.chunkList)
                {
                    // Lower-casing the signature lets "BEXT" and "bext" both match.
                    if (tag.signature.ToLower().CompareTo("bext") == 0)
                    {
                        ParseBextChunk(fileName, tag, parms, strErrors, prefix);
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from opening the WAV or parsing bext ends with 0, but tags added
                // before the failure stay in the tags list.
                strErrors.Add(@"ParseWaveTagsLight: " + fileName + "\t" + ex.Message);
                return 0;
            }
            return 1;
        }

        /// <summary>
        /// Copies the string's UTF-16 code units byte for byte in the machine's order, two bytes
        /// per char, so "AB" becomes 4 bytes.
        /// </summary>
        private static byte[] GetBytes(string str)
        {
            var bytes = new byte[str.Length * sizeof(char)];
            Buffer.BlockCopy(str.ToCharArray(), 0, bytes, 0, bytes.Length);
            return bytes;
        }

        /// <summary>
        /// Reverses GetBytes: every two bytes become one char, so it is meant for even byte counts
        /// such as the 4 bytes GetBytes gives for "AB".
        /// </summary>
        private static string GetString(byte[] bytes)
        {
            char[] chars = new char[bytes.Length / sizeof(char)];
            Buffer.BlockCopy(bytes, 0, chars, 0, bytes.Length);
            return new string(chars);
        }

        /// <summary>
        /// Reads ID3 fields through ID3ChunkWriter opened on the whole file and adds one tag under
        /// prefix + ".ID3v2" per non-empty field; isWAVId3 is set once any field is present,
        /// whatever the prefix.
        /// </summary>
        public int ParseID3(string fileName, FileImport.ImportingParameter parms, StringCollection strErrors, string prefix)
        {
            try
            {
                using ID3ChunkWriter wtag = new ID3ChunkWriter(fileName);
                if (wtag.Artist.Length > 0)
                {
                    tags.Add(new Tag(prefix + ".ID3v2", "Artist", wtag.Artist));
                    parms.isWAVId3 = true;
                }
                if (wtag.CD_Title.Length > 0)
                {
                    tags.Add(new Tag(prefix + ".ID3v2", "Album", wtag.CD_Title));
                    parms.isWAVId3 = true;
                }
                if (wtag.Genre.Length > 0)
                {
                    tags.Add(new Tag(prefix + ".ID3v2", "Genre", wtag.Genre));
                    parms.isWAVId3 = true;
                }
                if (wtag.Track_Title.Length > 0)
                {
                    tags.Add(new Tag(prefix + ".ID3v2", "Title", wtag.Track_Title));
                    parms.isWAVId3 = true;
                }
                // The ID3 comment is stored under the label Sub_Category, and Index below is
                // stored under Track.
                if (wtag.Comments.Length > 0)
                {
                    tags.Add(new Tag(prefix + ".ID3v2", "Sub_Category", wtag.Comments));
                    parms.isWAVId3 = true;
                }
                if (wtag.Index.Length > 0)
                {
                    tags.Add(new Tag(prefix + ".ID3v2", "Track", wtag.Index));
                    parms.isWAVId3 = true;
                }
                if (wtag.Publisher.Length > 0)
                {
                    tags.Add(new Tag(prefix + ".ID3v2", "Publisher", wtag.Publisher));
                    parms.isWAVId3 = true;
                }
            }
            catch (Exception ex)
            {
                strErrors.Add(@"ParseID3: " + fileName + "\t" + ex.Message);
                return 0;
            }
            return 1;
        }

        /// <summary>
        /// 
        /// Wave file chunks parser
        /// 
        /// </summary>
        public int ParseWaveTags(string fileName, FileImport.ImportingParameter parms, StringCollection strErrors)
        {
            // Declared outside the try so finally can close it on every exit path, including the
            // early return and exceptions thrown after construction.
            WaveStreamReader reader = null;
            // Holds only the latest chunk parser's result; it decides whether that one chunk is
            // kept and has no effect on the method's own return value.
            int ret = 0;

            try
            {
                reader = new WaveStreamReader(fileName);

                // wrong fmt chunk - exception!
                if (reader.FormatTag == 3 && reader.BitsPerSample < 32)
                {
                    strErrors.Add(@"ParseWaveTags: " + fileName + "\t" + "wrong bits per sample=" + reader.BitsPerSample + 
                        " for FormatTag=3 (IEEE floating-point)");
                    return 0;
                }

                // The loop below still reads reader.chunkList after this Close, and finally calls
                // Close again.
                reader.Close();

                // Dispatches each chunk by its four-character signature in lower case; a chunk is
                // kept in chunks only when its parser returns nonzero, and unrecognized signatures
                // get neither a tag nor an error.
                foreach (Chunk tag in reader.chunkList)
                {
                    // Audio data and the format chunk carry no tags, so they are skipped before
                    // the other comparisons.
                    if (tag.signature.ToLower().CompareTo("data") == 0 || tag.signature.ToLower().CompareTo("fmt ") == 0)
                        continue;

                    if (tag.signature.ToLower().CompareTo("bext") == 0)
                    {
                        // Each WAV chunk parser gets the prefix "WAV", giving groups such as
                        // WAV.BEXT and WAV.LIST.
                        ret = ParseBextChunk(fileName, tag, parms, strErrors, "WAV");
                        if (ret != 0)
                            chunks.Add(tag);
                        continue;
                    }
                    if (tag.signature.ToLower().CompareTo("nmix") == 0)
                    {
                        // ParseNmixChunk takes no prefix and always writes under WAV.NMIX.
                        ret = ParseNmixChunk(fileName, tag, parms, strErrors);
                        if (ret != 0)
                            chunks.Add(tag);
                        continue;
                    }
                    if (tag.signature.ToLower().CompareTo("sndm") == 0)
                    {
                        ret = ParseSndmChunk(fileName, tag, parms, strErrors, "WAV");
                        if (ret != 0)
                            chunks.Add(tag);
                        continue;
                    }
                    if (tag.signature.ToLower().CompareTo("list") == 0)
                    {
                        ret = ParseListChunk(fileName, tag, parms, strErrors, "WAV");
                        if (ret != 0)
                            chunks.Add(tag);
                        continue;
                    }
                    if (tag.signature.ToLower().CompareTo("ixml") == 0)
                    {
                        ret = ParseiXmlChunk(fileName, tag, parms, strErrors, "WAV");
                        if (ret != 0)
                            chunks.Add(tag);
                        continue;
                    }
                    if (tag.signature.ToLower().CompareTo("axml") == 0)
                    {
                        ret = ParseAxmlChunk(fileName, tag, parms, strErrors, "WAV");
                        if (ret != 0)
                            chunks.Add(tag);
                        continue;
                    }
                    // WAV chunk ids are four characters, so the ID3 and cue chunks are matched
                    // together with their trailing space.
                    if (tag.signature.ToLower().CompareTo("id3 ") == 0)
                    {
                        ret = ParseID3Chunk(fileName, tag, parms, strErrors, "WAV");
                        if (ret != 0)
                            chunks.Add(tag);
                        continue;
                    }
                    if (tag.signature.ToLower().CompareTo("cue ") == 0)
                    {
                        ret = ParseCueChunk(fileName, tag, parms, strErrors, "WAV");
                        if (ret != 0)
                            chunks.Add(tag);
                        continue;
                    }
                    if (tag.signature.ToLower().CompareTo("acid") == 0)
                    {
                        ret = ParseAcidChunk(fileName, tag, parms, strErrors, "WAV");
                        if (ret != 0)
                            chunks.Add(tag);
                        continue;
                    }
                }
            }
            catch (Exception ex)
            {
                strErrors.Add(@"ParseWaveTags: " + fileName + "\t" + ex.Message);
                // An exception message ending in "is aif file" returns -1 instead of 0, so a
                // caller can tell that case from other failures; the message is still recorded in
                // strErrors.
                if(ex.Message.EndsWith("is aif file"))
                {
                    return -1;
                }
                return 0;
            }
            finally
            {
                // Closing here covers the float-format early return and the exception path as well
                // as normal completion.
                if (reader != null) reader.Close();
            }
            return 1;
        }

        /// <summary>
        /// Adds all ten bext fields under prefix + ".BEXT", empty ones included, whereas the LIST
        /// and SNDM parsers skip empty values.
        /// </summary>
        private int ParseBextChunk(string fileName, Chunk tag, FileImport.ImportingParameter parms, StringCollection strErrors, string prefix)
        {
            string description = "";
            try
            {
                // The flag is set before BextChunk is built, so it stays true even when parsing
                // throws and 0 is returned.
                parms.isBext = true;
                BextChunk bext = new BextChunk(tag);
                description = bext.Description;
                tags.Add(new Tag(prefix + ".BEXT", "CodingHistory", bext.CodingHistory));
                tags.Add(new Tag(prefix + ".BEXT", "Description", description));
                tags.Add(new Tag(prefix + ".BEXT", "OriginationDate", bext.OriginationDate));
                tags.Add(new Tag(prefix + ".BEXT", "OriginationTime", bext.OriginationTime));
                tags.Add(new Tag(prefix + ".BEXT", "Originator", bext.Originator));
                tags.Add(new Tag(prefix + ".BEXT", "OriginatorReference", bext.OriginatorReference));
                // The two 32-bit halves of the time reference are stored as separate decimal
                // strings; ReadAllTagsFromFile is where they are combined into one count.
                tags.Add(new Tag(prefix + ".BEXT", "TimeReferenceHigh", bext.TimeReferenceHigh.ToString()));
                tags.Add(new Tag(prefix + ".BEXT", "TimeReferenceLow", bext.TimeReferenceLow.ToString()));
                tags.Add(new Tag(prefix + ".BEXT", "Umid", bext.UMID));
                tags.Add(new Tag(prefix + ".BEXT", "Version", bext.Version.ToString()));
            }
            catch (Exception ex)
            {
                strErrors.Add(@"ParseBextChunk: " + fileName + @": " + ex.Message);
                return 0;
            }
            return 1;
        }

        /// <summary>
        /// For each index adds three tags in the fixed order Description, Start, Time, so entry i
        /// occupies positions 3i to 3i+2 among the tags this call adds.
        /// </summary>
        private int ParseAxmlChunk(string fileName, Chunk tag, FileImport.ImportingParameter parms, StringCollection strErrors, string prefix)
        {
            try
            {
                parms.isAxml = true;
                AxmlChunk axml = new AxmlChunk(tag);
                int cnt = axml.Indexes;
                // With no indexes neither countAxmlIndexes nor AxmlFullDescription is touched, and
                // 1 is still returned.
                if (cnt > 0)
                {
                    parms.countAxmlIndexes = cnt;
                    for (int i = 0; i < cnt; i++)
                    {
                        tags.Add(new Tag(prefix + ".AXML", "Description", axml.Description(i)));
                        tags.Add(new Tag(prefix + ".AXML", "Start", axml.Start(i)));
                        tags.Add(new Tag(prefix + ".AXML", "Time", axml.Time(i)));
                    }
                    parms.AxmlFullDescription = axml.FullDescription;
                }
            }
            catch (Exception ex)
            {
                strErrors.Add(@"ParseAxmlChunk: " + fileName + @": " + ex.Message);
                return 0;
            }
            return 1;
        }

        /// <summary>
        /// Each of the seventeen LIST fields gets a tag only when non-empty, labelled with the
        /// field's own name under prefix + ".LIST".
        /// </summary>
        private int ParseListChunk(string fileName, Chunk tag, FileImport.ImportingParameter parms, StringCollection strErrors, string prefix)
        {
            try
            {
                // Set before LISTChunk is built, so a chunk that fails to parse still leaves
                // isList true.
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
            catch (Exception ex)
            {
                strErrors.Add(@"ParseListChunk: " + fileName + @": " + ex.Message);
                return 0;
            }
            return 1;
        }

        /// <summary>
        /// Overload for callers that want the parsed LISTChunk itself; on failure it logs the
        /// exception message and returns null instead of writing to strErrors.
        /// </summary>
        public LISTChunk ParseListChunk(string filename, Chunk tag)
        {
            try
            {
                LISTChunk list = new LISTChunk(tag);
                return list;
            }
            catch (Exception ex)
            {
                // string.Format with no placeholders returns its text unchanged, so the log line
                // is the fixed prefix followed by ex.Message.
                elvezo.Helper.Utils.LogWrite(LogEventType.Error, string.Format("LIST chunk parse error.: ", Array.Empty<object>()) + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Every value is added under prefix + ".IXML.BWF" only when non-empty, including the
        /// non-BWF fields such as SCENE and the Media and Musical fields, with labels mostly
        /// following the property names.
        /// </summary>
        private int ParseiXmlChunk(string fileName, Chunk tag, FileImport.ImportingParameter parms, StringCollection strErrors, string prefix)
        {
            try
            {
                parms.isIxml = true;
                iXmlChunk ixml = new iXmlChunk(tag);
                // ui only receives the parse result and is never read; each tag stores the
                // original text.
                uint ui = 0;
                bool b = false;

                string temp = ixml.BWF_Coding_History;
                if (temp.Length > 0)
                    tags.Add(new Tag(prefix + ".IXML.BWF", "CodingHistory", temp));

                temp = ixml.BWF_Description;
                if (temp.Length > 0)
                    tags.Add(new Tag(prefix + ".IXML.BWF", "Description", temp));

                temp = ixml.BWF_Orig_Date;
                if (temp.Length > 0)
                    tags.Add(new Tag(prefix + ".IXML.BWF", "OriginationDate", temp));

                temp = ixml.BWF_Orig_Time;
                if (temp.Length > 0)
                    tags.Add(new Tag(prefix + ".IXML.BWF", "OriginationTime", temp));

                temp = ixml.BWF_Originator;
                if (temp.Length > 0)
                    tags.Add(new Tag(prefix + ".IXML.BWF", "Originator", temp));

                temp = ixml.BWF_Originator_Ref;
                if (temp.Length > 0)
                    tags.Add(new Tag(prefix + ".IXML.BWF", "OriginatorReference", temp));

                temp = ixml.BWF_TimeReferenceHigh;
                if (temp.Length > 0)
                {
                    // A time-reference half is kept only if it parses as UInt32: "4294967295"
                    // passes, while "4294967296", "-1" or "12.5" are dropped without any error
                    // entry.
                    b = UInt32.TryParse(temp, out ui);
                    if (b)
                        tags.Add(new Tag(prefix + ".IXML.BWF", "TimeReferenceHigh", temp));
                }

                temp = ixml.BWF_TimeReferenceLow;
                if (temp.Length > 0)
                {
                    b = UInt32.TryParse(temp, out ui);
                    if (b)
                        tags.Add(new Tag(prefix + ".IXML.BWF", "TimeReferenceLow", temp));
                }

                temp = ixml.SCENE;
                if (temp.Length > 0)
                    tags.Add(new Tag(prefix + ".IXML.BWF", "Scene", temp));

                temp = ixml.TAKE;
                if (temp.Length > 0)
                    tags.Add(new Tag(prefix + ".IXML.BWF", "Take", temp));

                temp = ixml.TAPE;
                if (temp.Length > 0)
                    tags.Add(new Tag(prefix + ".IXML.BWF", "Tape", temp));

                temp = ixml.PROJECT;
                if (temp.Length > 0)
                    tags.Add(new Tag(prefix + ".IXML.BWF", "Project", temp));

                temp = ixml.TIMECODE_FLAG;
                if (temp.Length > 0)
                    tags.Add(new Tag(prefix + ".IXML.BWF", "TimecodeFlag", temp));

                // TIMECODE_RATE is stored under the label Speed rather than its own name.
                temp = ixml.TIMECODE_RATE;
                if (temp.Length > 0)
                    tags.Add(new Tag(prefix + ".IXML.BWF", "Speed", temp));

                temp = ixml.NOTE;
                if (temp.Length > 0)
                    tags.Add(new Tag(prefix + ".IXML.BWF", "Note", temp));

                temp = ixml.BWF_Umid;
                if (temp.Length > 0)
                    tags.Add(new Tag(prefix + ".IXML.BWF", "Umid", temp));

                temp = ixml.NAME;
                if (temp.Length > 0)
                    tags.Add(new Tag(prefix + ".IXML.BWF", "Name", temp));

                temp = ixml.CHANNEL_INDEX;
                if (temp.Length > 0)
                    tags.Add(new Tag(prefix + ".IXML.BWF", "ChannelIndex", temp));

                temp = ixml.MediaAlbum;
                if (temp.Length > 0)
                    tags.Add(new Tag(prefix + ".IXML.BWF", "MediaAlbum", temp));

                temp = ixml.AudioCDName;
                if (temp.Length > 0)
                    tags.Add(new Tag(prefix + ".IXML.BWF", "AudioCDName", temp));

                temp = ixml.AudioActor;
                if (temp.Length > 0)
                    tags.Add(new Tag(prefix + ".IXML.BWF", "AudioActor", temp));

                temp = ixml.MediaCategoryPost;
                if (temp.Length > 0)
                    tags.Add(new Tag(prefix + ".IXML.BWF", "MediaCategoryPost", temp));

                temp = ixml.MusicalCategory;
                if (temp.Length > 0)
                    tags.Add(new Tag(prefix + ".IXML.BWF", "MusicalCategory", temp));

                temp = ixml.MediaComment;
                if (temp.Length > 0)
                    tags.Add(new Tag(prefix + ".IXML.BWF", "MediaComment", temp));

                temp = ixml.MediaCompany;
                if (temp.Length > 0)
                    tags.Add(new Tag(prefix + ".IXML.BWF", "MediaCompany", temp));

                temp = ixml.MediaLibraryName;
                if (temp.Length > 0)
                    tags.Add(new Tag(prefix + ".IXML.BWF", "MediaLibraryName", temp));

                temp = ixml.MediaRecordingLocation;
                if (temp.Length > 0)
                    tags.Add(new Tag(prefix + ".IXML.BWF", "MediaRecordingLocation", temp));

                temp = ixml.MediaLibraryManufacturerName;
                if (temp.Length > 0)
                    tags.Add(new Tag(prefix + ".IXML.BWF", "MediaLibraryManufacturerName", temp));

                temp = ixml.MediaTrackTitle;
                if (temp.Length > 0)
                    tags.Add(new Tag(prefix + ".IXML.BWF", "MediaTrackTitle", temp));

                temp = ixml.MediaArtist;
                if (temp.Length > 0)
                    tags.Add(new Tag(prefix + ".IXML.BWF", "MediaArtist", temp));

                temp = ixml.AudioSoundEditor;
                if (temp.Length > 0)
                    tags.Add(new Tag(prefix + ".IXML.BWF", "AudioSoundEditor", temp));

                temp = ixml.MediaGenre;
                if (temp.Length > 0)
                    tags.Add(new Tag(prefix + ".IXML.BWF", "MediaGenre", temp));

                temp = ixml.AudioEpisode;
                if (temp.Length > 0)
                    tags.Add(new Tag(prefix + ".IXML.BWF", "AudioEpisode", temp));

                temp = ixml.MediaTrackNumber;
                if (temp.Length > 0)
                    tags.Add(new Tag(prefix + ".IXML.BWF", "MediaTrackNumber", temp));

                temp = ixml.MediaRating;
                if (temp.Length > 0)
                    tags.Add(new Tag(prefix + ".IXML.BWF", "MediaRating", temp));

                temp = ixml.AudioSyncpoint;
                if (temp.Length > 0)
                    tags.Add(new Tag(prefix + ".IXML.BWF", "AudioSyncpoint", temp));

                temp = ixml.SmfCopyRight;
                if (temp.Length > 0)
                    tags.Add(new Tag(prefix + ".IXML.BWF", "SmfCopyRight", temp));

                temp = ixml.AudioSoundMixer;
                if (temp.Length > 0)
                    tags.Add(new Tag(prefix + ".IXML.BWF", "AudioSoundMixer", temp));

                temp = ixml.MusicalInstrument;
                if (temp.Length > 0)
                    tags.Add(new Tag(prefix + ".IXML.BWF", "MusicalInstrument", temp));

                temp = ixml.MediaRecordingMethod;
                if (temp.Length > 0)
                    tags.Add(new Tag(prefix + ".IXML.BWF", "MediaRecordingMethod", temp));

                temp = ixml.MusicalCharacter;
                if (temp.Length > 0)
                    tags.Add(new Tag(prefix + ".IXML.BWF", "MusicalCharacter", temp));

                temp = ixml.MusicalTempo;
                if (temp.Length > 0)
                    tags.Add(new Tag(prefix + ".IXML.BWF", "MusicalTempo", temp));

                temp = ixml.MediaTemplateCategory;
                if (temp.Length > 0)
                    tags.Add(new Tag(prefix + ".IXML.BWF", "MediaTemplateCategory", temp));

                temp = ixml.MusicalStyle;
                if (temp.Length > 0)
                    tags.Add(new Tag(prefix + ".IXML.BWF", "MusicalStyle", temp));
            }
            catch (Exception ex)
            {
                strErrors.Add(@"ParseiXmlChunk: " + fileName + @": " + ex.Message);
                return 0;
            }
            return 1;
        }

        /// <summary>
        /// Adds one tag per non-empty field among the sixteen SNDM fields under prefix + ".SNDM";
        /// both the WAV and the AIF passes use it.
        /// </summary>
        private int ParseSndmChunk(string fileName, Chunk tag, FileImport.ImportingParameter parms, StringCollection strErrors, string prefix)
        {
            try
            {
                // Set before SndmChunk is built, so it stays true when parsing throws.
                parms.isSNDM = true;
                SndmChunk sndm = new SndmChunk(tag);
                if (sndm.Category.Length > 0)
                    tags.Add(new Tag(prefix + ".SNDM", "Category", sndm.Category));
                if (sndm.CategoryShort.Length > 0)
                    tags.Add(new Tag(prefix + ".SNDM", "CategoryShort", sndm.CategoryShort));
                if (sndm.Composer.Length > 0)
                    tags.Add(new Tag(prefix + ".SNDM", "Composer", sndm.Composer));
                if (sndm.Description.Length > 0)
                    tags.Add(new Tag(prefix + ".SNDM", "Description", sndm.Description));
                if (sndm.Originator.Length > 0)
                    tags.Add(new Tag(prefix + ".SNDM", "Originator", sndm.Originator));
                if (sndm.Genre.Length > 0)
                    tags.Add(new Tag(prefix + ".SNDM", "Genre", sndm.Genre));
                if (sndm.Library.Length > 0)
                    tags.Add(new Tag(prefix + ".SNDM", "Library", sndm.Library));
                if (sndm.ProjectName.Length > 0)
                    tags.Add(new Tag(prefix + ".SNDM", "ProjectName", sndm.ProjectName));
                if (sndm.Publisher.Length > 0)
                    tags.Add(new Tag(prefix + ".SNDM", "Publisher", sndm.Publisher));
                if (sndm.CdTitle.Length > 0)
                    tags.Add(new Tag(prefix + ".SNDM", "CdTitle", sndm.CdTitle));
                if (sndm.Location.Length > 0)
                    tags.Add(new Tag(prefix + ".SNDM", "Location", sndm.Location));
                if (sndm.Recordist.Length > 0)
                    tags.Add(new Tag(prefix + ".SNDM", "Recordist", sndm.Recordist));
                if (sndm.Keywords.Length > 0)
                    tags.Add(new Tag(prefix + ".SNDM", "Keywords", sndm.Keywords));
                if (sndm.Microphone.Length > 0)
                    tags.Add(new Tag(prefix + ".SNDM", "Microphone", sndm.Microphone));
                if (sndm.Manufacturer.Length > 0)
                    tags.Add(new Tag(prefix + ".SNDM", "Manufacturer", sndm.Manufacturer));
                if (sndm.Notes.Length > 0)
                    tags.Add(new Tag(prefix + ".SNDM", "Notes", sndm.Notes));
            }
            catch (Exception ex)
            {
                strErrors.Add(@"ParseSndmChunk: " + fileName + @": " + ex.Message);
                return 0;
            }
            return 1;
        }

        /// <summary>
        /// Reads ID3v2 fields through ID3ChunkWriter given both the file and the chunk; unlike
        /// ParseID3 it returns 0 with no error entry when no ID3v2 tag is found, so the caller does
        /// not keep the chunk.
        /// </summary>
        private int ParseID3Chunk(string fileName, Chunk tag, FileImport.ImportingParameter parms, StringCollection strErrors, string prefix)
        {
            try
            {
                using ID3ChunkWriter wtag = new ID3ChunkWriter(fileName, tag);
                if (!wtag.HaveID3v2)
                    return 0;
                if (wtag.Artist.Length > 0)
                {
                    tags.Add(new Tag(prefix + ".ID3v2", "Artist", wtag.Artist));
                    // The flags follow the prefix: "WAV" sets isWAVId3 true and isAifID3 false,
                    // "AIF" does the reverse, any other prefix clears both, and they are written
                    // only when a field is non-empty.
                    parms.isWAVId3 = prefix == "WAV" ? true : false;
                    parms.isAifID3 = prefix == "AIF" ? true : false;
                }
                if (wtag.CD_Title.Length > 0)
                {
                    tags.Add(new Tag(prefix + ".ID3v2", "Album", wtag.CD_Title));
                    parms.isWAVId3 = prefix == "WAV" ? true : false;
                    parms.isAifID3 = prefix == "AIF" ? true : false;
                }
                // Composer is read here but not in ParseID3, so only the chunk-based path yields a
                // Composer tag.
                if (wtag.Composer.Length > 0)
                {
                    tags.Add(new Tag(prefix + ".ID3v2", "Composer", wtag.Composer));
                    parms.isWAVId3 = prefix == "WAV" ? true : false; 
                    parms.isAifID3 = prefix == "AIF" ? true : false;
                }
                if (wtag.Genre.Length > 0)
                {
                    tags.Add(new Tag(prefix + ".ID3v2", "Genre", wtag.Genre));
                    parms.isWAVId3 = prefix == "WAV" ? true : false;
                    parms.isAifID3 = prefix == "AIF" ? true : false;
                }
                if (wtag.Track_Title.Length > 0)
                {
                    tags.Add(new Tag(prefix + ".ID3v2", "Title", wtag.Track_Title));
                    parms.isWAVId3 = prefix == "WAV" ? true : false;
                    parms.isAifID3 = prefix == "AIF" ? true : false;
                }
                if (wtag.Comments.Length > 0)
                {
                    tags.Add(new Tag(prefix + ".ID3v2", "Sub_Category", wtag.Comments));
                    parms.isWAVId3 = prefix == "WAV" ? true : false;
                    parms.isAifID3 = prefix == "AIF" ? true : false;
                }
                if (wtag.Index.Length > 0)
                {
                    tags.Add(new Tag(prefix + ".ID3v2", "Track", wtag.Index));
                    parms.isWAVId3 = prefix == "WAV" ? true : false;
                    parms.isAifID3 = prefix == "AIF" ? true : false;
                }
                if (wtag.Publisher.Length > 0)
                {
                    tags.Add(new Tag(prefix + ".ID3v2", "Publisher", wtag.Publisher));
                    parms.isWAVId3 = prefix == "WAV" ? true : false;
                    parms.isAifID3 = prefix == "AIF" ? true : false;
                }
            }
            catch (Exception ex)
            {
                strErrors.Add(@"ParseID3Chunk: " + fileName + "\t" + ex.Message);
                return 0;
            }
            return 1;
        }

        /// <summary>
        /// Adds six tags per cue point in a fixed order, so n points give 6n tags under prefix +
        /// ".CUE", each group starting with its CuePointID.
        /// </summary>
        private int ParseCueChunk(string fileName, Chunk tag, FileImport.ImportingParameter parms, StringCollection strErrors, string prefix)
        {
            try
            {
                CueChunk cue = new CueChunk(tag);
                for (int i = 0; i < cue.CuePoints.Count; i++)
                {
                    CuePoint cp = cue.CuePoints[i];
                    tags.Add(new Tag(prefix + ".CUE", "CuePointID", cp.dwIdentifier.ToString()));
                    tags.Add(new Tag(prefix + ".CUE", "PlayOrderPosition", cp.dwPosition.ToString()));
                    tags.Add(new Tag(prefix + ".CUE", "DataChunkID", cp.fccChunk));
                    tags.Add(new Tag(prefix + ".CUE", "ChunkStart", cp.dwChunkStart.ToString()));
                    tags.Add(new Tag(prefix + ".CUE", "BlockStart", cp.dwBlockStart.ToString()));
                    tags.Add(new Tag(prefix + ".CUE", "FrameOffset", cp.dwSampleOffset.ToString()));
                }
                // isCUE is set only after every point is added, so a parse failure leaves it
                // unchanged, while a cue chunk with zero points still sets it.
                parms.isCUE = true;
            }
            catch (Exception ex)
            {
                strErrors.Add(@"ParseCueChunk: " + fileName + @": " + ex.Message);
                return 0;
            }
            return 1;
        }

        /// <summary>
        /// Overload returning the raw cue points: an empty list when the chunk has none, or null
        /// when CueChunk throws, with the exception discarded and nothing logged.
        /// </summary>
        public List<CuePoint> ParseCueChunk(string filename, Chunk tag)
        {
            List<CuePoint> cues = new List<CuePoint>();
            try
            {
                CueChunk cue = new CueChunk(tag);
                // The empty list created above is replaced by the chunk's own CuePoints on
                // success.
                cues = cue.CuePoints;
            }
            catch (Exception)
            {
                return null;
            }
            return cues;
        }

        /// <summary>
        /// No import flag is set for ACID; only fields with usable values become tags, and Parse
        /// returning 0 ends the method with 0 and no entry in strErrors.
        /// </summary>
        private int ParseAcidChunk(string fileName, Chunk tag, FileImport.ImportingParameter parms, StringCollection strErrors, string prefix)
        {
            try
            {
                AcidChunk acid = new AcidChunk(tag);
                
                int result = acid.Parse();
                if (result == 0)
                {
                    return 0;
                }
                
                // Ajouter les informations ACID aux tags
                if (acid.Tempo > 0)
                {
                    // InvariantCulture keeps '.' as the decimal separator whatever the machine
                    // locale, so a tempo of 120.5 is stored as "120.5".
                    tags.Add(new Tag(prefix + ".ACID", "Tempo", acid.Tempo.ToString(System.Globalization.CultureInfo.InvariantCulture)));
                    elvezo.Helper.Utils.DeepLogWrite($"ACID chunk: BPM={acid.Tempo}");
                }
                
                // The root note must be marked as set, differ from 0xFFFF and lie in the MIDI
                // range 0 to 127 before it is turned into a note name with octave.
                if (acid.IsRootNoteSet && acid.RootNote != 0xFFFF && acid.RootNote <= 127)
                {
                    string rootNoteName = AcidChunk.MidiNoteToNameWithOctave(acid.RootNote);
                    if (!string.IsNullOrEmpty(rootNoteName))
                    {
                        tags.Add(new Tag(prefix + ".ACID", "RootNote", rootNoteName));
                        elvezo.Helper.Utils.DeepLogWrite($"ACID chunk: Root Note={rootNoteName} (MIDI {acid.RootNote})");
                    }
                }
                
                if (acid.MeterNumerator > 0 && acid.MeterDenominator > 0)
                {
                    // Both parts must be positive; numerator 6 and denominator 8 give "6/8".
                    string timeSignature = $"{acid.MeterNumerator}/{acid.MeterDenominator}";
                    tags.Add(new Tag(prefix + ".ACID", "TimeSignature", timeSignature));
                    elvezo.Helper.Utils.DeepLogWrite($"ACID chunk: Time Signature={timeSignature}");
                }
                
                if (acid.NumBeats > 0)
                {
                    // F2 keeps two decimals in the current culture, so 16 beats is stored as
                    // "16.00".
                    tags.Add(new Tag(prefix + ".ACID", "NumBeats", acid.NumBeats.ToString("F2")));
                    elvezo.Helper.Utils.DeepLogWrite($"ACID chunk: Beats={acid.NumBeats:F2}");
                }
            }
            catch (Exception ex)
            {
                strErrors.Add(@"ParseAcidChunk: " + fileName + @": " + ex.Message);
                return 0;
            }
            return 1;
        }

        /// <summary>
        /// The group is always WAV.NMIX because there is no prefix parameter, and the Description
        /// is added even when empty.
        /// </summary>
        private int ParseNmixChunk(string fileName, Chunk tag, FileImport.ImportingParameter parms, StringCollection strErrors)
        {
            try
            {
                parms.isNmix = true;
                NmixChunk nmix = new NmixChunk(tag);
                tags.Add(new Tag("WAV.NMIX", "Description", nmix.Description));
            }
            catch (Exception ex)
            {
                strErrors.Add(@"ParseNmixChunk: " + fileName + @": " + ex.Message);
                return 0;
            }
            return 1;
        }

        /// <summary>
        /// 
        /// Parse mp3 file
        /// 
        /// </summary>
        public int ParseMp3Tags(string fileName, FileImport.ImportingParameter parms, StringCollection strErrors)
        {
            // Collects ID3v1 and ID3v2 tags side by side under MP3.ID3v1 and MP3.ID3v2, so a file
            // with both gets both sets, and every field is added even when empty.
            try
            {
                ID3TagWrapper ID3tag = new ID3TagWrapper(fileName, true);

                if (ID3tag.HasID3V1)
                {
                    ID3v1 tag = ID3tag.ID3v1;
                    // Only the v1 branch sets a flag on parms; the v2 branch adds tags without
                    // one.
                    parms.isMP3IDv1 = true;
                    tags.Add(new Tag("MP3.ID3v1", "Artist", tag.Artist));
                    tags.Add(new Tag("MP3.ID3v1", "Album", tag.Album));
                    tags.Add(new Tag("MP3.ID3v1", "Genre", tag.Genre));
                    tags.Add(new Tag("MP3.ID3v1", "Title", tag.Title));
                    tags.Add(new Tag("MP3.ID3v1", "Track", tag.Track.ToString()));
                    tags.Add(new Tag("MP3.ID3v1", "Year", tag.Year));
                }
                if (ID3tag.HasID3V2)
                {
                    ID3v2 v2tag = ID3tag.ID3v2;
                    ID3v2QuickWrapper wrapper = new ID3v2QuickWrapper(v2tag);
                    tags.Add(new Tag("MP3.ID3v2", "Artist", wrapper.Artist));
                    tags.Add(new Tag("MP3.ID3v2", "Album", wrapper.Album));
                    tags.Add(new Tag("MP3.ID3v2", "Genre", wrapper.Genre));
                    tags.Add(new Tag("MP3.ID3v2", "Title", wrapper.Title));
                    tags.Add(new Tag("MP3.ID3v2", "Track", wrapper.Track.ToString()));
                    tags.Add(new Tag("MP3.ID3v2", "Year", wrapper.Year));
                    tags.Add(new Tag("MP3.ID3v2", "Publisher", wrapper.Publisher));
                    tags.Add(new Tag("MP3.ID3v2", "Composer", wrapper.Composer));
                    // The ID3v2 SubTitle is stored under the label Description.
                    tags.Add(new Tag("MP3.ID3v2", "Description", wrapper.SubTitle));
                    tags.Add(new Tag("MP3.ID3v2", "Bpm", wrapper.BPM));
                    tags.Add(new Tag("MP3.ID3v2", "Mood", wrapper.Mood));
                    tags.Add(new Tag("MP3.ID3v2", "Ufid", wrapper.Ufid));

                }
            }
            catch (Exception ex)
            {
                strErrors.Add(@"ParseMp3Tags: " + fileName + @": " + ex.Message);
                return 0;
            }
            return 1;
        }
        /// <summary>
        /// 
        /// Parse ogg file
        /// 
        /// </summary>
        public int ParseOggTags(string fileName, FileImport.ImportingParameter parms, StringCollection strErrors)
        {
            // Stays 0 until BASS creates a stream; finally frees it only when it is non-zero, so
            // the early returns below also release it.
            int stream = 0;
            BASS_CHANNELINFO info = new BASS_CHANNELINFO();
            IntPtr ptr = IntPtr.Zero;
            char[] delimeter = ['='];

            // Set before the try, so it is true even when the file cannot be opened.
            parms.isOgg = true;
            try
            {
                // create a stream channel from a file
                stream = Bass.BASS_StreamCreateFile(fileName, 0, 0, BASSFlag.BASS_STREAM_DECODE);

                if (stream == 0)
                {
                    strErrors.Add(string.Format("Couldn't create BASS stream (error = %{0})", Bass.BASS_ErrorGetCode()));
                    return 0;
                }

                // get channel information (channel type, etc.)
                if (!Bass.BASS_ChannelGetInfo(stream, info))
                {
                    strErrors.Add(string.Format("Couldn't get BASS channel info (error = {0})", Bass.BASS_ErrorGetCode()));
                    return 0;
                }

                // get the stream tags
                ptr = Bass.BASS_ChannelGetTags(stream, BASSTag.BASS_TAG_OGG);
                // A zero pointer means the stream has no Ogg comment block, so no tags are added
                // and 1 is returned.
                if (ptr != IntPtr.Zero)
                { // got tags
                    string[] tags2 = Bass.BASS_ChannelGetTagsOGG(stream);
                    foreach (string tag in tags2)
                    {
                        // Vorbis comments are NAME=value; splitting on every '=' and rejoining
                        // pieces 2 onward restores '=' inside values, so "COMMENT=a=b" gives key
                        // "COMMENT" and value "a=b".
                        string[] tokens = tag.Split(delimeter);
                        // An entry without '=' yields a single token and is skipped.
                        if (tokens.Length >= 2)
                        {
                            string value = tokens[1];
                            if (tokens.Length > 2)
                            {
                                for (int i = 2; i < tokens.Length; i++)
                                {
                                    value = value + "=" + tokens[i];
                                }
                            }
                            // The key keeps whatever spelling and case the file used, whereas the
                            // FLAC path maps known names to fixed labels.
                            tags.Add(new Tag("OGG.VORBIS", tokens[0], value));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                strErrors.Add(@"ParseOggTags: " + fileName + @": " + ex.Message);
                return 0; ;
            }
            finally
            {
                if (stream != 0) Bass.BASS_StreamFree(stream);
            }
            return 1;
        }

        /// <summary>
        /// Stores the whole NAME chunk payload as one AIF.NAME Description tag.
        /// </summary>
        private int ParseName(string fileName, Chunk tag, FileImport.ImportingParameter parms, StringCollection strErrors)
        {
            try
            {
                parms.isName = true;
                NameChunk name = new NameChunk(tag);
                tags.Add(new Tag("AIF.NAME", "Description", name.Data));
            }
            catch (Exception ex)
            {
                strErrors.Add(@"ParseName: " + fileName + @": " + ex.Message);
                return 0;
            }
            return 1;
        }

        /// <summary>
        /// Stores the whole AUTH chunk payload as one AIF.AUTH Description tag.
        /// </summary>
        private int ParseAuth(string fileName, Chunk tag, FileImport.ImportingParameter parms, StringCollection strErrors)
        {
            try
            {
                parms.isAuth = true;
                AuthChunk auth = new AuthChunk(tag);
                tags.Add(new Tag("AIF.AUTH", "Description", auth.Data));
            }
            catch (Exception ex)
            {
                strErrors.Add(@"ParseAuth: " + fileName + @": " + ex.Message);
                return 0;
            }
            return 1;
        }

        private int ParseAppl(string fileName, Chunk tag, FileImport.ImportingParameter parms, StringCollection strErrors)
        {
            try
            {
                // isAppl is cleared first, so an APPL chunk whose application code is not SD2
                // leaves it false even though the chunk scan set it true; such a chunk still
                // returns 1 and is kept in chunks.
                parms.isAppl = false;
                ApplChunk appl = new ApplChunk(tag);
                // Upper-casing the application code lets "sd2" match as well as "SD2".
                if (appl.Application.ToUpper().CompareTo("SD2") == 0)
                {
                    parms.isAppl = true;
                    tags.Add(new Tag("AIF.APPL", "Description", appl.Data));
                }
            }
            catch (Exception ex)
            {
                strErrors.Add(@"ParseAppl: " + fileName + @": " + ex.Message);
                return 0;
            }
            return 1;
        }

        private int ParseAnno(string fileName, Chunk tag, FileImport.ImportingParameter parms, StringCollection strErrors)
        {
            try
            {
                parms.isAuth = true;
                // ANNO payloads are read through AuthChunk and stored under AIF.ANNO.
                AuthChunk anno = new AuthChunk(tag);
                tags.Add(new Tag("AIF.ANNO", "Description", anno.Data));
            }
            catch (Exception ex)
            {
                strErrors.Add(@"ParseAnno: " + fileName + @": " + ex.Message);
                return 0;
            }
            return 1;
        }

        public int ParseAifTags(string fileName, FileImport.ImportingParameter parms, StringCollection strErrors)
        {
            // Set before any check, so it is true even for a file that fails the header tests.
            parms.isAif = true;
            // Holds the file length, which bounds the chunk walk below.
            long tokenSize = 0;
            // Chunks gathered during the byte scan; tags come only from the second pass over this
            // list, after the file is closed.
            List<Chunk> list = new List<Chunk>();

            try
            {
                // A read-only FileStream is wrapped so the using disposes both reader and stream.
                using (BinaryReader binReader = new BinaryReader(new FileStream(fileName, FileMode.Open, FileAccess.Read)))
                {
                    tokenSize = binReader.BaseStream.Length;
                    // The first four bytes should be the letters “FORM”
                    byte[] id = binReader.ReadBytes(4);
                    StringBuilder sid = new StringBuilder();

                    // Collects up to four bytes as characters and stops at a zero byte, so an id
                    // containing a NUL comes out shorter and fails the comparison.
                    for (int i = 0; i < 4; i++)
                    {
                        if (id[i] == 0) break;
                        sid.Append(Convert.ToChar(id[i]).ToString());
                    }
                    string aif = sid.ToString();
                    if (aif.ToUpper().CompareTo("FORM") != 0)
                    {
                        strErrors.Add(@"ParseAifTags: " + fileName + @": Not found FORM chunk");
                        binReader.Close();
                        return 0;
                    }
                    // AIFF sizes are big-endian, so the 32-bit read is byte-swapped; reading it
                    // moves the stream past the form length.
                    uint length = Endian.SwapUInt32(binReader.ReadUInt32());
 
                    // The next four bytes should be the letters “AIFF” or ”AIFC” (in ASCII 'A' 'I' 'F' 'F' )
                    byte[] aiff = binReader.ReadBytes(4);
                    sid = new StringBuilder();
                    for (int i = 0; i < 4; i++)
                    {
                        if (aiff[i] == 0) break;
                        sid.Append(Convert.ToChar(aiff[i]).ToString());
                    }
                    aif = sid.ToString();
                    if (aif.ToUpper().CompareTo("AIFF") != 0 && aif.ToUpper().CompareTo("AIFC") != 0)
                    {
                        strErrors.Add(@"ParseAifTags: " + fileName + @": Not found AIFx chunk");
                        binReader.Close();
                        return 0;
                    }

                    // Parse InputFile - find all chunks
                    bool loop = true;
                    // size starts at 12, past FORM, the form length and the form type, and from
                    // here tracks the reader's position by adding header and body lengths instead
                    // of asking the stream.
                    long size = binReader.BaseStream.Seek(0, SeekOrigin.Current);
                    uint val = 0;
                    uint realval = 0;
                    // Each chunk is a 4-byte id, a 4-byte big-endian length and a body padded to
                    // an even length.
                    do
                    {
                        // The next four bytes are a chunk ID
                        byte[] sign = binReader.ReadBytes(4);

                        // With size just past the id, reaching the file length means no room
                        // remains for a size field, so the walk ends.
                        size += 4;
                        // validate the chunk ID
                        if (size >= tokenSize) break;
                        sid = new StringBuilder();
                        for (int i = 0; i < 4; i++)
                        {
                            if (sign[i] == 0) break;
                            sid.Append(Convert.ToChar(sign[i]).ToString());
                        }
                        aif = sid.ToString();
                        // The next four bytes are the chunk size
                        size += 4;
                        if (size >= tokenSize) break;
                        val = Endian.SwapUInt32(binReader.ReadUInt32());
                        // realval is the length on disk: an odd body is followed by one pad byte,
                        // so val 5 becomes realval 6.
                        realval = val;
                        // The odd values must be rounded upwards
                        if (val % 2 == 1) realval++;
                        // A chunk whose declared body runs past the file end stops the walk; with
                        // size 20, val 100 and a 100-byte file it breaks here.
                        if (size + val > tokenSize) break;

                        // Trimming removes the trailing space of ids such as "ID3 " and "CUE ",
                        // which is why they are compared as "ID3" and "CUE".
                        aif = aif.Trim();
                        if (aif.ToUpper().CompareTo("SSND") == 0)
                        {
                            // The SSND audio body is skipped unread, and only its presence is
                            // recorded.
                            parms.isSSND = true;
                            binReader.BaseStream.Seek(realval, SeekOrigin.Current);
                        }
                        else if (realval > 4194304)
                        {
                            // Any other chunk longer than 4194304 bytes (4 MiB) is skipped without
                            // being read.
                            binReader.BaseStream.Seek(realval, SeekOrigin.Current);
                        }
                        else
                        {
                            if (aif.ToUpper().CompareTo("FVER") == 0)
                            {
                                // Reads exactly val bytes, then steps over the pad byte for odd
                                // lengths, which leaves the stream where size + realval points.
                                byte[] data = binReader.ReadBytes((int)val);
                                if (val % 2 == 1) binReader.BaseStream.Seek(1, SeekOrigin.Current);
                                // Chunk receives size, here the offset of the body just after the
                                // 8-byte header, along with the trimmed id and the body bytes.
                                list.Add(new Chunk(size, aif, data));
                                parms.isFver = true;
                            }
                            else if (aif.ToUpper().CompareTo("COMM") == 0)
                            {
                                byte[] data = binReader.ReadBytes((int)val);
                                if (val % 2 == 1) binReader.BaseStream.Seek(1, SeekOrigin.Current);
                                list.Add(new Chunk(size, aif, data));
                                parms.isComm = true;
                            }
                            else if (aif.ToUpper().CompareTo("NAME") == 0)
                            {
                                byte[] data = binReader.ReadBytes((int)val);
                                if (val % 2 == 1) binReader.BaseStream.Seek(1, SeekOrigin.Current);
                                list.Add(new Chunk(size, aif, data));
                                parms.isName = true;
                            }
                            else if (aif.ToUpper().CompareTo("AUTH") == 0)
                            {
                                byte[] data = binReader.ReadBytes((int)val);
                                if (val % 2 == 1) binReader.BaseStream.Seek(1, SeekOrigin.Current);
                                list.Add(new Chunk(size, aif, data));
                                parms.isAuth = true;
                            }
                            else if (aif.ToUpper().CompareTo("APPL") == 0)
                            {
                                byte[] data = binReader.ReadBytes((int)val);
                                if (val % 2 == 1) binReader.BaseStream.Seek(1, SeekOrigin.Current);
                                list.Add(new Chunk(size, aif, data));
                                parms.isAppl = true;
                            }
                            else if (aif.ToUpper().CompareTo("ANNO") == 0)
                            {
                                byte[] data = binReader.ReadBytes((int)val);
                                if (val % 2 == 1) binReader.BaseStream.Seek(1, SeekOrigin.Current);
                                list.Add(new Chunk(size, aif, data));
                                // An ANNO chunk sets isAuth here, as ParseAnno does in the tag pass.
                                parms.isAuth = true;
                            }
                            else if (aif.ToUpper().CompareTo("SNDM") == 0)
                            {
                                byte[] data = binReader.ReadBytes((int)val);
                                if (val % 2 == 1) binReader.BaseStream.Seek(1, SeekOrigin.Current);
                                list.Add(new Chunk(size, aif, data));
                                parms.isSNDM = true;
                            }
                            else if (aif.ToUpper().CompareTo("ID3") == 0)
                            {
                                byte[] data = binReader.ReadBytes((int)val);
                                if (val % 2 == 1) binReader.BaseStream.Seek(1, SeekOrigin.Current);
                                list.Add(new Chunk(size, aif, data));
                                // An AIFF ID3 chunk is flagged here with isMP3IDv2; ParseID3Chunk
                                // in the second pass may also set isAifID3 if a field is
                                // non-empty.
                                parms.isMP3IDv2 = true;
                            }
                            else if (aif.ToUpper().CompareTo("IXML") == 0)
                            {
                                byte[] data = binReader.ReadBytes((int)val);
                                if (val % 2 == 1) binReader.BaseStream.Seek(1, SeekOrigin.Current);
                                list.Add(new Chunk(size, aif, data));
                                parms.isIxml = true; // this is iXml chunk
                            }
                            else if (aif.ToUpper().CompareTo("AXML") == 0)
                            {
                                byte[] data = binReader.ReadBytes((int)val);
                                if (val % 2 == 1) binReader.BaseStream.Seek(1, SeekOrigin.Current);
                                list.Add(new Chunk(size, aif, data));
                                parms.isAxml = true; // this is aXml chunk
                            }
                            else if (aif.ToUpper().CompareTo("BEXT") == 0)
                            {
                                byte[] data = binReader.ReadBytes((int)val);
                                if (val % 2 == 1) binReader.BaseStream.Seek(1, SeekOrigin.Current);
                                list.Add(new Chunk(size, aif, data));
                                parms.isBext = true; // this is Bext chunk
                            }
                            else if (aif.ToUpper().CompareTo("CUE") == 0)
                            {
                                byte[] data = binReader.ReadBytes((int)val);
                                if (val % 2 == 1) binReader.BaseStream.Seek(1, SeekOrigin.Current);
                                list.Add(new Chunk(size, aif, data));
                                parms.isCUE = true; // this is cue chunk
                            }
                            else
                            {
                                // Unlisted chunks are skipped by their padded length so the next
                                // header is read from the right place.
                                binReader.BaseStream.Seek(realval, SeekOrigin.Current);
                            }
                        }

                        // Both the read path and the seek path have moved past realval bytes, so
                        // adding it keeps size equal to the stream position.
                        size += realval;
                        // A chunk ending exactly at the file end stops the loop here rather than
                        // attempting another header.
                        if (size >= tokenSize) break;

                    } while (loop);

                    binReader.Close();
                }
                // A file with no COMM chunk is rejected after the scan, so none of the collected
                // chunks produce tags.
                if (!parms.isComm)
                {
                    strErrors.Add(@"ParseAifTags: " + fileName + @": Not found COMM chunk");
                    return 0;
                }

                // here 'list' - collection of found chunks
                int ret = 0;
                // Second pass with the same dispatch pattern as ParseWaveTags, but with upper-case
                // comparison and prefix "AIF"; a chunk is kept only when its parser returns
                // nonzero.
                foreach (Chunk tag in list)
                {
                    // FVER and COMM carry format information, not tags, so they are skipped.
                    if (tag.signature.ToUpper().CompareTo("FVER") == 0) continue;
                    if (tag.signature.ToUpper().CompareTo("COMM") == 0) continue;

                    if (tag.signature.ToUpper().CompareTo("NAME") == 0)
                    {
                        ret = ParseName(fileName, tag, parms, strErrors);
                        if (ret != 0)
                            chunks.Add(tag);
                        continue;
                    }
                    if (tag.signature.ToUpper().CompareTo("AUTH") == 0)
                    {
                        ret = ParseAuth(fileName, tag, parms, strErrors);
                        if (ret != 0)
                            chunks.Add(tag);
                        continue;
                    }
                    if (tag.signature.ToUpper().CompareTo("APPL") == 0)
                    {
                        ret = ParseAppl(fileName, tag, parms, strErrors);
                        if (ret != 0)
                            chunks.Add(tag);
                        continue;
                    }
                    if (tag.signature.ToUpper().CompareTo("ANNO") == 0)
                    {
                        ret = ParseAnno(fileName, tag, parms, strErrors);
                        if (ret != 0)
                            chunks.Add(tag);
                        continue;
                    }
                    if (tag.signature.ToUpper().CompareTo("SNDM") == 0)
                    {
                        ret = ParseSndmChunk(fileName, tag, parms, strErrors, "AIF");
                        if (ret != 0)
                            chunks.Add(tag);
                        continue;
                    }
                    if (tag.signature.ToUpper().CompareTo("IXML") == 0)
                    {
                        ret = ParseiXmlChunk(fileName, tag, parms, strErrors, "AIF");
                        if (ret != 0)
                            chunks.Add(tag);
                        continue;
                    }
                    if (tag.signature.ToUpper().CompareTo("AXML") == 0)
                    {
                        ret = ParseAxmlChunk(fileName, tag, parms, strErrors, "AIF");
                        if (ret != 0)
                            chunks.Add(tag);                           
                        continue;
                    }
                    if (tag.signature.ToUpper().CompareTo("ID3") == 0)
                    {
                        ret = ParseID3Chunk(fileName, tag, parms, strErrors, "AIF");
                        if (ret != 0)
                            chunks.Add(tag);
                        continue;
                    }
                    if (tag.signature.ToUpper().CompareTo("CUE") == 0)
                    {
                        ret = ParseCueChunk(fileName, tag, parms, strErrors, "AIF");
                        if (ret != 0)
                            chunks.Add(tag);
                    }
                }
            }
            catch (Exception ex)
            {
                strErrors.Add(@"ParseAifTags: " + fileName + @": " + ex.Message);
                return 0;
            }
            return 1;
        }

        /// <summary>
        /// 
        /// Parse Wma file
        /// 
        /// </summary>
        public int ParseWmaTags(string fileName, FileImport.ImportingParameter parms, StringCollection strErrors)
        {
            // Set before reading; BassTags fills a TAG_INFO from the file, and nine fields are
            // copied under WMA whether empty or not.
            parms.isWMA = true;
            try
            {
                TAG_INFO tagInfo = BassTags.BASS_TAG_GetFromFile(fileName);
                // A null TAG_INFO adds nothing and still returns 1.
                if (tagInfo != null)
                {
                    // The Artist tag takes tagInfo.albumartist.
                    tags.Add(new Tag("WMA", "Artist", tagInfo.albumartist));
                    tags.Add(new Tag("WMA", "Album", tagInfo.album));
                    tags.Add(new Tag("WMA", "Comment", tagInfo.comment));
                    tags.Add(new Tag("WMA", "Genre", tagInfo.genre));
                    tags.Add(new Tag("WMA", "Title", tagInfo.title));
                    tags.Add(new Tag("WMA", "Track", tagInfo.track));
                    tags.Add(new Tag("WMA", "Year", tagInfo.year));
                    tags.Add(new Tag("WMA", "Publisher", tagInfo.publisher));
                    tags.Add(new Tag("WMA", "Composer", tagInfo.composer));
                }
            }
            catch (Exception ex)
            {
                strErrors.Add(@"ParseWmaTags: " + fileName + @": " + ex.Message);
                return 0;
            }
            return 1;
        }

        /// <summary>
        /// 
        /// Parse Mp4 file
        /// 
        /// </summary>
        public int ParseMP4Tags(string fileName, FileImport.ImportingParameter parms, StringCollection strErrors)
        {
            // Same field set and order as the WMA path, only under the group MP4, with Artist
            // again taken from albumartist.
            parms.isMP4 = true;
            try
            {
                TAG_INFO tagInfo = BassTags.BASS_TAG_GetFromFile(fileName);
                if (tagInfo != null)
                {
                    tags.Add(new Tag("MP4", "Artist", tagInfo.albumartist));
                    tags.Add(new Tag("MP4", "Album", tagInfo.album));
                    tags.Add(new Tag("MP4", "Comment", tagInfo.comment));
                    tags.Add(new Tag("MP4", "Genre", tagInfo.genre));
                    tags.Add(new Tag("MP4", "Title", tagInfo.title));
                    tags.Add(new Tag("MP4", "Track", tagInfo.track));
                    tags.Add(new Tag("MP4", "Year", tagInfo.year));
                    tags.Add(new Tag("MP4", "Publisher", tagInfo.publisher));
                    tags.Add(new Tag("MP4", "Composer", tagInfo.composer));
                }
            }
            catch (Exception ex)
            {
                strErrors.Add(@"ParseMP4Tags: " + fileName + @": " + ex.Message);
                return 0;
            }
            return 1;
        }

        /// <summary>
        /// 
        /// Parse Flac file
        /// 
        /// </summary>
        public int ParseFLACTags(string fileName, FileImport.ImportingParameter parms, StringCollection strErrors)
        {
            // Set before opening; the using disposes FlacFile, and only the Vorbis comment names
            // listed in the switch become FLAC tags, while all other names are ignored.
            parms.isFLAC = true;
            try
            {
                using (FlacFile flac = new FlacFile(fileName))
                {
                    var metadata = flac.VorbisComment;
                    // A FLAC file without a Vorbis comment block adds nothing and returns 1.
                    if (metadata != null)
                    {
                        foreach (KeyValuePair<string, VorbisCommentValues> pair in metadata)
                        { 
                            // ToUpper makes "Artist", "ARTIST" and "artist" reach the same case,
                            // and each label is a fixed spelling such as Track for TRACKNUMBER or
                            // Isrc for ISRC.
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
            catch (Exception ex)
            {
                strErrors.Add(@"ParseFLACTags: " + fileName + @": " + ex.Message);
                return 0;
            }
            return 1;
        }

        /// <summary>
        /// 
        /// Aif file chunks parser
        /// 
        /// </summary>
        public static List<Chunk> GetChunkListFromAIFFile(string filePath)
        {
            // Same walk as ParseAifTags but without flags, tags or error messages: a bad header or
            // any exception yields an empty list.
            long tokenSize = 0;
            List<Chunk> list = new List<Chunk>();

            try
            {
                using (BinaryReader binReader = new BinaryReader(new FileStream(filePath, FileMode.Open, FileAccess.Read)))
                {
                    tokenSize = binReader.BaseStream.Length;
                    // The first four bytes should be the letters “FORM”
                    byte[] id = binReader.ReadBytes(4);
                    StringBuilder sid = new StringBuilder();

                    for (int i = 0; i < 4; i++)
                    {
                        if (id[i] == 0) break;
                        sid.Append(Convert.ToChar(id[i]).ToString());
                    }
                    string aif = sid.ToString();
                    if (aif.ToUpper().CompareTo("FORM") != 0)
                    {
                        binReader.Close();
                        return new List<Chunk>();
                    }
                    uint length = Endian.SwapUInt32(binReader.ReadUInt32());

                    // Next four bytes should be the letters “AIFF” or ”AIFC” (in ASCII 'A' 'I' 'F' 'F' ) - Interchange Format( AIF )
                    byte[] aiff = binReader.ReadBytes(4);
                    sid = new StringBuilder();
                    for (int i = 0; i < 4; i++)
                    {
                        if (aiff[i] == 0) break;
                        sid.Append(Convert.ToChar(aiff[i]).ToString());
                    }
                    aif = sid.ToString();
                    if (aif.ToUpper().CompareTo("AIFF") != 0 && aif.ToUpper().CompareTo("AIFC") != 0)
                    {
                        binReader.Close();
                        return new List<Chunk>();
                    }

                    // Parse InputFile - find all chunks
                    bool loop = true;
                    // As in ParseAifTags, size starts at 12 and is advanced by header and padded
                    // body lengths to mirror the stream position.
                    long size = binReader.BaseStream.Seek(0, SeekOrigin.Current);
                    uint val = 0;
                    uint realval = 0;
                    do
                    {
                        // The next four bytes should be the chunk ID letters (as defined above)
                        byte[] sign = binReader.ReadBytes(4);

                        size += 4; 
                        // validation chunk ID
                        if (size >= tokenSize) break;
                        sid = new StringBuilder();
                        for (int i = 0; i < 4; i++)
                        {
                            if (sign[i] == 0) break;
                            sid.Append(Convert.ToChar(sign[i]).ToString());
                        }
                        aif = sid.ToString();
                        // Next four bytes are the chunk size
                        size += 4; 
                        if (size >= tokenSize) break;
                        val = Endian.SwapUInt32(binReader.ReadUInt32());
                        realval = val;
                        // The odd values must be rounded upwards
                        if (val % 2 == 1) realval++;
                        // Stops when a declared body would pass the end of the file, keeping the
                        // chunks found so far.
                        if (size + val > tokenSize) break;

                        aif = aif.Trim();
                        if (aif.ToUpper().CompareTo("SSND") == 0)
                        {
                            binReader.BaseStream.Seek(realval, SeekOrigin.Current);
                        }
                        else if (realval > 4194304)
                        {
                            // Chunks over 4194304 bytes other than SSND are skipped unread.
                            binReader.BaseStream.Seek(realval, SeekOrigin.Current);
                        }
                        else
                        {
                            // Keeps the same ids as ParseAifTags, FVER and COMM included, which
                            // ReadAllTagsFromFile needs for the sample rate, plus UMID, MINF, REGN
                            // and DGDA.
                            if (aif.ToUpper().CompareTo("FVER") == 0 ||
                                aif.ToUpper().CompareTo("COMM") == 0 ||
                                aif.ToUpper().CompareTo("NAME") == 0 ||
                                aif.ToUpper().CompareTo("AUTH") == 0 ||
                                aif.ToUpper().CompareTo("APPL") == 0 ||
                                aif.ToUpper().CompareTo("ANNO") == 0 ||
                                aif.ToUpper().CompareTo("SNDM") == 0 ||
                                aif.ToUpper().CompareTo("ID3") == 0 || // this is AIFF ID3 v.2 chunk
                                aif.ToUpper().CompareTo("IXML") == 0 || 
                                aif.ToUpper().CompareTo("AXML") == 0 || 
                                aif.ToUpper().CompareTo("BEXT") == 0 ||
                                aif.ToUpper().CompareTo("CUE") == 0 ||
                                aif.ToUpper().CompareTo("UMID") == 0 || 
                                aif.ToUpper().CompareTo("MINF") == 0 || 
                                aif.ToUpper().CompareTo("REGN") == 0 || 
                                aif.ToUpper().CompareTo("DGDA") == 0 
                                )
                            {
                                byte[] data = binReader.ReadBytes((int)val);
                                if (val % 2 == 1) binReader.BaseStream.Seek(1, SeekOrigin.Current);
                                // The stored offset is the start of the chunk body, just after its
                                // 8-byte header.
                                list.Add(new Chunk(size, aif, data));
                            }
                            else
                            {
                                binReader.BaseStream.Seek(realval, SeekOrigin.Current);
                            }
                        }

                        size += realval;
                        if (size >= tokenSize) break;

                    } while (loop);

                    binReader.Close();
                }

                return list;
            }
            catch { return new List<Chunk>(); }
        }

        /// <summary>
        /// Removes only trailing NUL characters: "Rain\0\0" becomes "Rain", while a NUL inside the
        /// text stays.
        /// </summary>
        public string TrimTailZeroes(string source)
        {
            char[] charsToTrim = { '\0' };
            return source.TrimEnd(charsToTrim);
        }

        #region CHUNK METADATA
        /// <summary>
        /// Fills MetadataViewModel.Instance with rows of group, label and value for one file: WAV
        /// and AIFF feed their chunk lists into the loop below, MP3 is handled inline and returns
        /// early, and other file types add nothing.
        /// </summary>
        public void ReadAllTagsFromFile(string filePath)
        {
            List<Chunk> list = new List<Chunk>();
            // Sample rate is used only to convert the bext time reference; it stays 0 when unread,
            // which turns that conversion off.
            int samplingFrequency = 0;
            // Reset so the fmt branch never uses a previous file's extension bytes.
            isExtendedFMT = false;
            ExtendedFMTBytes = null;

            if (Utils.isWaveFile(filePath))
            {
                try
                {
                    using WaveStreamReader reader = new WaveStreamReader(filePath);
                    // An invalid float format is shown to the user and ends the method before any
                    // row is added.
                    if(reader.FormatTag == 3 && reader.BitsPerSample < 32)
                    {
                        Utils.ShowMessage(LogEventType.Error, @"ParseWaveTags: " + filePath, "wrong bits per sample=" + reader.BitsPerSample + " for FormatTag = 3(IEEE floating - point)", null, null);
                        return;
                    }
                    isExtendedFMT = reader.ExtendedFormat;
                    if (isExtendedFMT)
                    {
                        ExtendedFMTBytes = reader.Extrabytes;
                    }
                    samplingFrequency = reader.SamplingFrequency;
                    // The chunk list is taken from the reader and used by the loop after the
                    // reader is closed.
                    list = reader.chunkList;
                    reader.Close();
                }
                catch (Exception ex)
                {
                    // A read failure is logged and leaves list empty, so the loop adds nothing for
                    // this file.
                    elvezo.Helper.Utils.LogWrite(LogEventType.Error, "ReadAllTagsFromFile:\t" + filePath);
                    elvezo.Helper.Utils.LogWrite(LogEventType.Error, "ReadAllTagsFromFile:\t" + ex.ToString());

                }
            }
            else if (Utils.isAiffFile(filePath))
            {
                list = ChunkParser.GetChunkListFromAIFFile(filePath);
                // COMM is looked up by its exact signature to get the sample rate for the bext
                // conversion; without it samplingFrequency stays 0.
                Chunk tt = list.Find(x => x.signature == "COMM");
                if (tt != null)
                {
                    CommChunk c = new CommChunk(tt);
                    samplingFrequency = (int)c.sampleRate;
                }
            }
            else if (Utils.isMP3File(filePath))
            {
                ID3TagWrapper ID3tag = new ID3TagWrapper(filePath, true);
                if (ID3tag.HasID3V1)
                {
                    ID3v1 tag = ID3tag.ID3v1;
                    // ID3v1 text fields are fixed-width and padded with NULs, so they are trimmed;
                    // Genre and Year are shown as they come.
                    MetadataViewModel.Instance.AddTagsInTree(new string[] { "id3", "Album", TrimTailZeroes(tag.Album) });
                    MetadataViewModel.Instance.AddTagsInTree(new string[] { "id3", "Artist", TrimTailZeroes(tag.Artist) });
                    MetadataViewModel.Instance.AddTagsInTree(new string[] { "id3", "Comments", TrimTailZeroes(tag.Comment) });
                    MetadataViewModel.Instance.AddTagsInTree(new string[] { "id3", "Genre", tag.Genre });
                    MetadataViewModel.Instance.AddTagsInTree(new string[] { "id3", "Title", TrimTailZeroes(tag.Title) });
                    MetadataViewModel.Instance.AddTagsInTree(new string[] { "id3", "TrackNum", tag.Track.ToString() });
                    MetadataViewModel.Instance.AddTagsInTree(new string[] { "id3", "Year", tag.Year });
                }
                if (ID3tag.HasID3V2)
                {
                    ID3v2 v2tag = ID3tag.ID3v2;
                    ID3v2QuickWrapper wrapper = new ID3v2QuickWrapper(v2tag);
                    // id32 labels carry the ID3v2 frame id, such as TALB for the album, next to
                    // the readable name.
                    MetadataViewModel.Instance.AddTagsInTree(new string[] { "id32", "Album (TALB)", wrapper.Album});
                    MetadataViewModel.Instance.AddTagsInTree(new string[] { "id32", "Artist (TPE1)", wrapper.Artist});
                    MetadataViewModel.Instance.AddTagsInTree(new string[] { "id32", "Comments (COMM)", wrapper.Comment });
                    MetadataViewModel.Instance.AddTagsInTree(new string[] { "id32", "Composer (TCOM)", wrapper.Composer });
                    MetadataViewModel.Instance.AddTagsInTree(new string[] { "id32", "Genre (TCON)", wrapper.Genre });
                    MetadataViewModel.Instance.AddTagsInTree(new string[] { "id32", "Publisher (TPUB)", wrapper.Publisher });
                    MetadataViewModel.Instance.AddTagsInTree(new string[] { "id32", "Title (TIT2)", wrapper.Title });
                    MetadataViewModel.Instance.AddTagsInTree(new string[] { "id32", "CueNum (TRCK)", wrapper.Track });
                    MetadataViewModel.Instance.AddTagsInTree(new string[] { "id32", "Year (TYER)", wrapper.Year });
                    MetadataViewModel.Instance.AddTagsInTree(new string[] { "id32", "BPM (TBPM)", wrapper.BPM });
                    MetadataViewModel.Instance.AddTagsInTree(new string[] { "id32", "Mood (TMOO)", wrapper.Mood });
                    MetadataViewModel.Instance.AddTagsInTree(new string[] { "id32", "Unique id (UFID)", wrapper.Ufid });

                }
                // MP3 rows are complete here, so returning skips the chunk loop.
                return;
            }


            // One branch per signature compared in lower case; the id3 and cue branches also trim,
            // because WAV ids carry a trailing space.
            foreach (var tag in list)
            {
                if (tag.signature.ToLower().CompareTo("nmen") == 0)
                {
                    // nmen and smed chunks only show a presence marker with an empty label and the
                    // value "1".
                    MetadataViewModel.Instance.AddTagsInTree(new string[] { "nmen", "", "1" });
                }
                else if (tag.signature.ToLower().CompareTo("bext") == 0)
                {
                    BextChunk bext = new BextChunk(tag);
                    MetadataViewModel.Instance.AddTagsInTree(new string[] { "bext", "Description", bext.Description });
                    MetadataViewModel.Instance.AddTagsInTree(new string[] { "bext", "CodingHistory", bext.CodingHistory });
                    MetadataViewModel.Instance.AddTagsInTree(new string[] { "bext", "OriginationDate", bext.OriginationDate });
                    MetadataViewModel.Instance.AddTagsInTree(new string[] { "bext", "OriginationTime", bext.OriginationTime });
                    MetadataViewModel.Instance.AddTagsInTree(new string[] { "bext", "Originator", bext.Originator });
                    MetadataViewModel.Instance.AddTagsInTree(new string[] { "bext", "OriginatorReference", bext.OriginatorReference });
                    if (samplingFrequency > 0)
                    {
                        // Joins the two 32-bit halves into one 64-bit sample count: high 1 with
                        // low 0 gives 4294967296 samples.
                        long TMRef = ((long)bext.TimeReferenceHigh << 32) | bext.TimeReferenceLow;
                        // A high half with its top bit set makes the long negative, and such
                        // values are not converted.
                        if (TMRef >= 0)
                        {
                            // Samples divided by the sample rate give seconds; at 96000 Hz a count
                            // of 351456000 gives 3661 seconds.
                            double TimeReference = (double)TMRef / (double)samplingFrequency;
                            // Only values above zero and up to 86400 seconds, one day, produce a
                            // TimeReference row, so a zero reference shows none.
                            if (TimeReference > 0 && TimeReference <= 86400)
                            {
                                // 3661 seconds formats as "01:01:01"; hours are written with two
                                // digits or as "00" when zero.
                                TimeSpan realTime = TimeSpan.FromSeconds(TimeReference);
                                String realTimeStr = "";
                                if (realTime.Hours > 0)
                                {
                                    realTimeStr += realTime.Hours.ToString("d2") + ":";
                                }
                                else
                                {
                                    realTimeStr += "00:";
                                }

                                realTimeStr += realTime.Minutes.ToString("d2") + ":" + realTime.Seconds.ToString("d2");
                                MetadataViewModel.Instance.AddTagsInTree(new string[] { "bext", "TimeReference", realTimeStr });
                            }
                        }

                    }

                    // The raw halves are always shown, even when no converted time was added.
                    MetadataViewModel.Instance.AddTagsInTree(new string[] { "bext", "TimeReferenceHigh", bext.TimeReferenceHigh.ToString() });
                    MetadataViewModel.Instance.AddTagsInTree(new string[] { "bext", "TimeReferenceLow", bext.TimeReferenceLow.ToString() });
                    MetadataViewModel.Instance.AddTagsInTree(new string[] { "bext", "UMID", bext.UMID.ToString() });
                    MetadataViewModel.Instance.AddTagsInTree(new string[] { "bext", "Version", bext.Version.ToString() });
                }
                else if (tag.signature.ToLower().CompareTo("nmix") == 0)
                {
                    NmixChunk nmixData = new NmixChunk(tag);
                    MetadataViewModel.Instance.AddTagsInTree(new string[] { "nmix", "Description", nmixData.Description });
                }
                else if (tag.signature.ToLower().CompareTo("smed") == 0)
                {
                    MetadataViewModel.Instance.AddTagsInTree(new string[] { "smed", "", "1" });
                }
                else if (tag.signature.ToLower().CompareTo("sndm") == 0)
                {
                    SndmChunk sndmChunk = new SndmChunk(tag);
                    // Shows every entry of the chunk's own tags collection, not the fixed field
                    // set that ParseSndmChunk uses.
                    foreach (KeyValuePair<string, string> tt in sndmChunk.tags)
                    {
                        MetadataViewModel.Instance.AddTagsInTree(new string[] { "sndm", tt.Key, tt.Value });
                    }
                }
                else if (tag.signature.ToLower().CompareTo("list") == 0)
                {
                    LISTChunk listChunk = new LISTChunk(tag);
                    // As with SNDM, every entry of the LIST chunk's tags collection becomes a row,
                    // empty values included.
                    foreach (KeyValuePair<string, string> tt in listChunk.tags)
                    {
                        MetadataViewModel.Instance.AddTagsInTree(new string[] { "list", tt.Key, tt.Value });
                    }
                }
                else if (tag.signature.ToLower().CompareTo("ixml") == 0)
                {
                    iXmlChunk ixmlChunk = new iXmlChunk(tag);
                    try
                    {
                        // Re-serializes the iXML with four-space indentation and "\n" line ends so
                        // each element lands on its own row.
                        XmlDocument doc = new XmlDocument();
                        doc.LoadXml(ixmlChunk.Xml);

                        StringBuilder sb = new StringBuilder();
                        XmlWriterSettings xws = new XmlWriterSettings();
                        xws.Indent = true;
                        xws.IndentChars = @"    ";
                        xws.NewLineChars = "\n";
                        xws.NewLineHandling = NewLineHandling.Replace;
                        using (XmlWriter xw = XmlWriter.Create(sb, xws))
                            doc.Save(xw);

                        var ixmlXml = sb.ToString();
                        var ixmlXmlLines = ixmlXml.Split('\n');
                        foreach (var l in ixmlXmlLines)
                        {
                            // Blank lines from the reformatted XML are dropped.
                            if (!String.IsNullOrWhiteSpace(l))
                            {
                                MetadataViewModel.Instance.AddTagsInTree(new string[] { "ixml", "", l });
                            }
                        }
                    }
                    catch
                    {
                        // If the XML fails to load or save, the raw text is split on CRLF and
                        // every line, blank ones included, is shown unchanged.
                        var ixmlXmlLines = ixmlChunk.Xml.Split("\r\n");
                        foreach (var l in ixmlXmlLines)
                        {
                            MetadataViewModel.Instance.AddTagsInTree(new string[] { "ixml", "", l });
                        }
                    }
                }
                else if (tag.signature.ToLower().CompareTo("axml") == 0)
                {
                    AxmlChunk axmlChunk = new AxmlChunk(tag);

                    // Line breaks are removed so the hand-made indenting below starts from a
                    // single-line string.
                    var axmlXml = axmlChunk.Xml.Replace("\r", "");
                    axmlXml = axmlXml.Replace("\n", "");
                    List<string> parentChildrenChunk = new List<string>();

                    int intent = 0;
                    bool isEnd = false;

                    // Splitting on '>' leaves each piece as the text up to one tag's end without
                    // the '>'; the empty piece after the last '>' is dropped by the length check.
                    var axmlXmlLines = axmlXml.Split(">");
                    for (int i = 0; i < axmlXmlLines.Length; i++)
                    {
                        
                        // character '<' not in end of tag
                        int idx2 = axmlXmlLines[i].IndexOf("</");
                        // A piece with "</" past position 1 is text followed by a closing tag,
                        // such as "Rain</title", and is appended to the previous entry, turning
                        // "<title>" into "<title>Rain</title>"; merging needs i > 1 and at least
                        // two entries.
                        if(idx2 > 1 && i > 1 && parentChildrenChunk.Count>1)
                        {
                            parentChildrenChunk[parentChildrenChunk.Count - 1] = parentChildrenChunk[parentChildrenChunk.Count - 1] + axmlXmlLines[i] + ">";
                        }
                        else
                        {
                            // Other pieces, such as "<title" or "</ebucore", get their '>' back
                            // and become new entries.
                            if (axmlXmlLines[i].Length > 0) parentChildrenChunk.Add(axmlXmlLines[i] + ">");
                        }
                    }
                    // Entries from the third on are indented 4 spaces per level: the level rises
                    // after an entry with no closing tag and falls at a closing tag that follows
                    // one; for <?xml?>, <ebucore>, <title>Rain</title>, </ebucore> the title gets
                    // 4 spaces and </ebucore> none.
                    for (int i = 0; i < parentChildrenChunk.Count; i++)
                    {
                        if(i<2)
                        {
                            // The first two entries are left unindented and only set isEnd for the
                            // next entry.
                            isEnd = parentChildrenChunk[i].Contains(@"</");
                        }
                        else
                        {
                            if (parentChildrenChunk[i].StartsWith("</"))
                            {
                                if (isEnd == true) intent -= 4;
                            }
                            else
                            {
                                if (isEnd == false) intent += 4;
                            }
                            var str = "";
                            for (int j = 0; j < intent; j++)
                            {
                                str += " ";
                            }
                            parentChildrenChunk[i] = str + parentChildrenChunk[i];
                            isEnd = parentChildrenChunk[i].Contains(@"</");
                        }

                     }

                    foreach (var l in parentChildrenChunk)
                    {
                        MetadataViewModel.Instance.AddTagsInTree(new string[] { "axml", "", l });
                    }
                }
                else if (tag.signature.ToLower().Trim().CompareTo("id3") == 0)
                {
                    using ID3ChunkWriter wtag = new ID3ChunkWriter(filePath);
                    // Reads ID3 fields from the whole file through ID3ChunkWriter, not from this
                    // chunk's bytes, and shows every field whether empty or not.
                    MetadataViewModel.Instance.AddTagsInTree(new string[] { "id32", "Artist (TPE1)", wtag.Artist });
                    MetadataViewModel.Instance.AddTagsInTree(new string[] { "id32", "CD Title (TALB)", wtag.CD_Title });
                    MetadataViewModel.Instance.AddTagsInTree(new string[] { "id32", "Comments (COMM)", wtag.Comments });
                    MetadataViewModel.Instance.AddTagsInTree(new string[] { "id32", "Publisher (TPUB)", wtag.Publisher });
                    MetadataViewModel.Instance.AddTagsInTree(new string[] { "id32", "Description (COMM)", wtag.Description });
                    MetadataViewModel.Instance.AddTagsInTree(new string[] { "id32", "CUE Number (TRCK)", wtag.Index });
                    MetadataViewModel.Instance.AddTagsInTree(new string[] { "id32", "Track Title (TIT2)", wtag.Track_Title });
                    MetadataViewModel.Instance.AddTagsInTree(new string[] { "id32", "Composer (TCOM)", wtag.Composer });
                    MetadataViewModel.Instance.AddTagsInTree(new string[] { "id32", "Genre (TCON)", wtag.Genre });
                    MetadataViewModel.Instance.AddTagsInTree(new string[] { "id32", "BPM (TBPM)", wtag.BPM });
                    MetadataViewModel.Instance.AddTagsInTree(new string[] { "id32", "Mood (TMOO)", wtag.Mood });
                    MetadataViewModel.Instance.AddTagsInTree(new string[] { "id32", "Unique id (UFID)", wtag.Ufid });

                }
                else if (tag.signature.ToLower().CompareTo("acid") == 0)
                {
                    // Add ACID taxonomy from ACID chunk
                    AcidChunk acidChunk = new AcidChunk(tag);
                    // Rows are added only when Parse returns 1; any other result shows nothing for
                    // this chunk.
                    int acidParseResult = acidChunk.Parse();
                    if (acidParseResult == 1)
                    {
                        // Add BPM (Tempo)
                        if (acidChunk.Tempo > 0)
                        {
                            // Unlike ParseAcidChunk, BPM here uses F2 in the current culture, so
                            // 120 shows as "120.00".
                            MetadataViewModel.Instance.AddTagsInTree(new string[] { "acid", "BPM", acidChunk.Tempo.ToString("F2") });
                        }
                        
                        // Add Root Note
                        if (acidChunk.IsRootNoteSet && acidChunk.RootNote != 0xFFFF && acidChunk.RootNote <= 127)
                        {
                            string rootNoteName = AcidChunk.MidiNoteToNameWithOctave(acidChunk.RootNote);
                            if (!string.IsNullOrEmpty(rootNoteName))
                            {
                                MetadataViewModel.Instance.AddTagsInTree(new string[] { "acid", "Root Note", rootNoteName });
                            }
                        }
                        
                        // Add Time Signature
                        if (acidChunk.MeterNumerator > 0 && acidChunk.MeterDenominator > 0)
                        {
                            string timeSignature = $"{acidChunk.MeterNumerator}/{acidChunk.MeterDenominator}";
                            MetadataViewModel.Instance.AddTagsInTree(new string[] { "acid", "Time Signature", timeSignature });
                        }
                        
                        // Add Number of Beats
                        if (acidChunk.NumBeats > 0)
                        {
                            MetadataViewModel.Instance.AddTagsInTree(new string[] { "acid", "Number of Beats", acidChunk.NumBeats.ToString("F2") });
                        }
                    }
                }
                else if (tag.signature.ToLower().Trim().CompareTo("cue") == 0)
                {
                    CueChunk cue = new CueChunk(tag);
                    if (cue.CuePoints.Count > 0)
                    {
                        for (int i = 0; i < cue.CuePoints.Count; i++)
                        {
                            CuePoint cp = cue.CuePoints[i];
                            MetadataViewModel.Instance.AddTagsInTree(new string[] { "cue", "CuePointID", cp.dwIdentifier.ToString() });
                            // Fields after the identifier start with a tab so each point's values
                            // appear under its CuePointID row.
                            MetadataViewModel.Instance.AddTagsInTree(new string[] { "cue", "\tPlayOrderPosition", cp.dwPosition.ToString() });
                            MetadataViewModel.Instance.AddTagsInTree(new string[] { "cue", "\tDataChunkID", cp.fccChunk });
                            MetadataViewModel.Instance.AddTagsInTree(new string[] { "cue", "\tChunkStart", cp.dwChunkStart.ToString() });
                            MetadataViewModel.Instance.AddTagsInTree(new string[] { "cue", "\tBlockStart", cp.dwBlockStart.ToString() });
                            MetadataViewModel.Instance.AddTagsInTree(new string[] { "cue", "\tFrameOffset", cp.dwSampleOffset.ToString() });
                        }
                    }
                }
                else if (tag.signature.ToLower().CompareTo("fmt ") == 0 && isExtendedFMT == true)
                {
                    // 22 is the minimum extension length this code reads, and the mask at offset 2
                    // needs four of those bytes.
                    if (ExtendedFMTBytes !=null && ExtendedFMTBytes.Length >= 22)
                    {
                        // The masks are the single bits 0x1 to 0x20000, each paired with the
                        // speaker name at the same index; higher bits are not looked up.
                        uint[] channelMasks = { 0x1, 0x2, 0x4, 0x8, 0x10, 0x20, 0x40, 0x80, 0x100, 0x200, 0x400, 0x800, 0x1000, 0x2000, 0x4000, 0x8000, 0x10000, 0x20000 };
                        String[] channelNames =
                        {
                            "SPEAKER FRONT LEFT","SPEAKER FRONT RIGHT","SPEAKER FRONT CENTER","SPEAKER LOW FREQUENCY",
                            "SPEAKER BACK LEFT","SPEAKER BACK RIGHT","SPEAKER FRONT LEFT OF CENTER","SPEAKER FRONT RIGHT OF CENTER",
                            "SPEAKER BACK CENTER","SPEAKER SIDE LEFT","SPEAKER SIDE RIGHT",
                            "SPEAKER TOP CENTER","SPEAKER TOP FRONT LEFT","SPEAKER TOP FRONT CENTER",
                            "SPEAKER TOP FRONT RIGHT","SPEAKER TOP BACK LEFT","SPEAKER TOP BACK CENTER","SPEAKER TOP BACK RIGHT"
                        };
                        var bytes = ExtendedFMTBytes;

                        // BitConverter reads in the machine's byte order; a mask of 0x3F lists the
                        // six names from FRONT LEFT through BACK RIGHT.
                        uint dwChannelMask = BitConverter.ToUInt32(bytes, 2);
                        for (int j = 0; j < channelMasks.Length; j++)
                        {
                            // (mask & bit) == bit tests one bit, and each set bit adds one Channel
                            // order row in bit order.
                            if ((dwChannelMask & channelMasks[j]) == channelMasks[j])
                            {
                                MetadataViewModel.Instance.AddTagsInTree(new string[] { "fmt", "Channel order", channelNames[j] });
                            }
                        }
                    }

                }
            }
        }
        #endregion CHUNK METADATA


        #region CHANNELORDER

        /// <summary>
        /// Returns true when the source has extra fmt bytes but outputFile does not, or when the
        /// output's mask names no speakers or a count different from its channel count; non-WAV
        /// outputs and read failures return false.
        /// </summary>
        public bool IsNotNormalChannelOrder(string outputFile, string sourceFile)
        {
            bool ret = false;
            isExtendedFMT = false;
            ExtendedFMTBytes = null;

            // Determine if the source file has extra bytes in the format chunk.
            bool extraBytesExist = false;
            // A separate ChunkParser reads the source, because HasExtraBytes writes isExtendedFMT
            // and would otherwise overwrite this instance's state; the using disposes it straight
            // after.
            using (ChunkParser parser = new ChunkParser()) extraBytesExist = parser.HasExtraBytes(sourceFile);

            if (Utils.isWaveFile(outputFile))
            {
                // Any exception while reading the output is swallowed and leaves ret false.
                try
                {
                    using (WaveStreamReader reader = new WaveStreamReader(outputFile))
                    {
                        // An invalid float format in the output returns false without examining
                        // the layout.
                        if (reader.FormatTag == 3 && reader.BitsPerSample < 32)
                            return ret;
                        isExtendedFMT = reader.ExtendedFormat;
                        if (isExtendedFMT)
                        {
                            ExtendedFMTBytes = reader.Extrabytes;
                        }
                        else if (extraBytesExist)
                        {
                            // Source extended but output plain returns true at once, without
                            // reading any mask.
                            return true;
                        }
                    

                        if (ExtendedFMTBytes != null && ExtendedFMTBytes.Length >= 22)
                        {
                            uint[] channelMasks = { 0x1, 0x2, 0x4, 0x8, 0x10, 0x20, 0x40, 0x80, 0x100, 0x200, 0x400, 0x800, 0x1000, 0x2000, 0x4000, 0x8000, 0x10000, 0x20000 };
                            String[] channelNames =
                            {
                                "SPEAKER FRONT LEFT","SPEAKER FRONT RIGHT","SPEAKER FRONT CENTER","SPEAKER LOW FREQUENCY",
                                "SPEAKER BACK LEFT","SPEAKER BACK RIGHT","SPEAKER FRONT LEFT OF CENTER","SPEAKER FRONT RIGHT OF CENTER",
                                "SPEAKER BACK CENTER","SPEAKER SIDE LEFT","SPEAKER SIDE RIGHT",
                                "SPEAKER TOP CENTER","SPEAKER TOP FRONT LEFT","SPEAKER TOP FRONT CENTER",
                                "SPEAKER TOP FRONT RIGHT","SPEAKER TOP BACK LEFT","SPEAKER TOP BACK CENTER","SPEAKER TOP BACK RIGHT"
                            };
                            // Collects the names of set mask bits; only their count is compared.
                            List<string> bradavanSpeaker = new List<string>();

                            var bytes = ExtendedFMTBytes;

                            uint dwChannelMask = BitConverter.ToUInt32(bytes, 2);
                            for (int j = 0; j < channelMasks.Length; j++)
                            {
                                if ((dwChannelMask & channelMasks[j]) == channelMasks[j])
                                {
                                    bradavanSpeaker.Add(channelNames[j]);
                                }
                            }
                            // A mask of 0x3 on a 6-channel file names 2 speakers, which differs
                            // from 6, so the result is true; 0x3F on the same file names 6 and
                            // leaves it false.
                            if (bradavanSpeaker.Count < 1 || bradavanSpeaker.Count != reader.Channels)
                            {
                                ret = true;
                            }
                        }
                    }
                }
                catch 
                {
                }
            }
            else if (Utils.isFlacFile(outputFile))
            {
                
            }

            return ret;
        }
        #endregion CHANNELORDER

        #region EXTRABYTES
        /// <summary>
        /// Reports whether a WAV file's fmt chunk is the extended form and leaves the answer in
        /// isExtendedFMT as well; an invalid float format, a read failure or a non-WAV file give
        /// false.
        /// </summary>
        public bool HasExtraBytes(string filePath)
        {
            isExtendedFMT = false;

            if (Utils.isWaveFile(filePath))
            {
                try
                {
                    using (WaveStreamReader reader = new WaveStreamReader(filePath))
                    {
                        // The field was reset above, so this early false also leaves isExtendedFMT
                        // false.
                        if (reader.FormatTag == 3 && reader.BitsPerSample < 32)
                            return false;
                        isExtendedFMT = reader.ExtendedFormat;
                    }
                }
                catch
                {
                }
            }
            else if (Utils.isFlacFile(filePath))
            {
            }
            return isExtendedFMT;
        }
        #endregion EXTRABYTES


        /// <summary>
        /// Clears both result lists without replacing them, so the parser holds no tags or chunks
        /// after disposal.
        /// </summary>
        void IDisposable.Dispose()
        {
            tags.Clear();
            chunks.Clear();
        }
    }
}
