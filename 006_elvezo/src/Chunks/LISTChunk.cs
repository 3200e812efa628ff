/*
 * Reads, edits and writes a RIFF LIST chunk. The copy constructor takes the source bytes and Parse
 * splits them into tags and loops; the named properties edit INFO text through tags; Load
 * serializes tags back into data and len; Rebuild rescales ltxt lengths in place inside an adtl
 * list's data. Edits to tags leave data untouched until Load runs, and an adtl list's labels and
 * notes are never serialized again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace elvezo.Chunks
{
    /// <summary>
    /// RIFF "LIST" chunk. An "INFO" list keeps its text fields in tags under their four-character
    /// ids (IART, ICMT ...); an "adtl" list keeps its label and note texts under "labl:&lt;cue id&gt;"
    /// and "note:&lt;cue id&gt;" and the lengths of its ltxt entries in loops (cue id to samples).
    /// </summary>
    public class LISTChunk : Chunk
    {
        public Dictionary<string, string> tags = new Dictionary<string, string>();
        public Dictionary<int, int> loops = new Dictionary<int, int>();
        /// <summary>
        /// Defaults to INFO so a new list serializes its tags; Parse replaces it with the first
        /// four bytes of the source data.
        /// </summary>
        private string listType = "INFO";

        // The INFO id each named field is stored under.
        private const string ID_ARTIST = "IART";
        private const string ID_CATEGORY = "ISBJ";
        private const string ID_CD_TITLE = "IPRD";
        private const string ID_COMMENTS = "ICMT";
        private const string ID_COPYRIGHT = "ICOP";
        private const string ID_DESIGNER = "IENG";
        private const string ID_GENRE = "IGNR";
        private const string ID_KEYWORDS = "IKEY";
        private const string ID_LIBRARY = "ISRC";
        private const string ID_LOCATION = "IARL";
        private const string ID_MANUFACTURER = "ICMS";
        private const string ID_NOTES = "INOT";
        private const string ID_ORIGINAL_DATE = "ICRD";
        private const string ID_ORIGINATOR = "ISFT";
        private const string ID_RECORDIST = "ITCH";
        private const string ID_SUB_CATEGORY = "ISGN";
        private const string ID_TRACK_TITLE = "INAM";

        public LISTChunk() : base()
        {
            signature = "LIST";
            // A new list's body is only its type id, so len starts at 4 and Load reports nothing
            // to write until a field is set.
            data = Encoding.ASCII.GetBytes(listType);
            len = data.Length;
        }

        public LISTChunk(Chunk source) : base(source)
        {
            aligment = source.aligment;
            Parse();
        }

        /// <summary>The block alignment Align pads to (the app's callers name it so).</summary>
        public int alignment { get => aligment; set => aligment = value; }

        private void Parse()
        {
            // Without the four type bytes the defaults stay and tags remains empty.
            if (data == null || len < 4)
                return;
            listType = Encoding.ASCII.GetString(data, 0, 4);
            // The type is matched case-insensitively; any type other than adtl is read as id and
            // text pairs.
            bool adtl = listType.ToLower() == "adtl";
            int p = 4;
            // Each sub-chunk needs an 8-byte header of id and size; a trailing fragment shorter
            // than that is ignored.
            while (p + 8 <= len)
            {
                string id = Encoding.ASCII.GetString(data, p, 4);
                int size = BitConverter.ToInt32(data, p + 4);
                int body = p + 8;
                // A negative or overlong size is clamped to the bytes that remain, so the last
                // field is still read and the loop then ends.
                if (size < 0 || body + size > len)
                    size = len - body;
                if (adtl)
                {
                    if (size >= 4)
                    {
                        // The first four body bytes are the cue id; e.g. a labl entry for cue 3
                        // lands in tags["labl:3"].
                        int cueId = BitConverter.ToInt32(data, body);
                        string lid = id.ToLower();
                        if (lid == "labl" || lid == "note")
                            tags[lid + ":" + cueId] = Text(body + 4, size - 4);
                        else if (lid == "ltxt" && size >= 8)
                            loops[cueId] = BitConverter.ToInt32(data, body + 4);
                    }
                }
                else
                {
                    // A repeated id overwrites the earlier value, so only the last one is kept.
                    tags[id] = Text(body, size);
                }
                // Sub-chunks are padded to an even length.
                p = body + size + (size % 2);
            }
        }

        private string Text(int offset, int count)
        {
            // Text is decoded as UTF-8 and the NUL terminators are trimmed.
            return Encoding.UTF8.GetString(data, offset, Math.Max(count, 0)).TrimEnd('\0');
        }

        private string Get(string id)
        {
            // A missing field reads as an empty string, never null.
            return tags.TryGetValue(id, out string v) ? v : string.Empty;
        }

        private void Set(string id, string value)
        {
            // Setting null or empty removes the field, so Load writes no empty entry.
            if (string.IsNullOrEmpty(value))
                tags.Remove(id);
            else
                tags[id] = value;
        }

        /// <summary>
        /// Each property maps one field to its INFO id above; e.g. Artist reads and writes
        /// tags["IART"].
        /// </summary>
        public string Artist { get => Get(ID_ARTIST); set => Set(ID_ARTIST, value); }
        public string Category { get => Get(ID_CATEGORY); set => Set(ID_CATEGORY, value); }
        public string CD_Title { get => Get(ID_CD_TITLE); set => Set(ID_CD_TITLE, value); }
        public string Comments { get => Get(ID_COMMENTS); set => Set(ID_COMMENTS, value); }
        public string Copyright { get => Get(ID_COPYRIGHT); set => Set(ID_COPYRIGHT, value); }
        public string Designer { get => Get(ID_DESIGNER); set => Set(ID_DESIGNER, value); }
        public string Genre { get => Get(ID_GENRE); set => Set(ID_GENRE, value); }
        public string Keywords { get => Get(ID_KEYWORDS); set => Set(ID_KEYWORDS, value); }
        public string Library { get => Get(ID_LIBRARY); set => Set(ID_LIBRARY, value); }
        public string Location { get => Get(ID_LOCATION); set => Set(ID_LOCATION, value); }
        public string Manufacturer { get => Get(ID_MANUFACTURER); set => Set(ID_MANUFACTURER, value); }
        public string Notes { get => Get(ID_NOTES); set => Set(ID_NOTES, value); }
        public string Original_Date { get => Get(ID_ORIGINAL_DATE); set => Set(ID_ORIGINAL_DATE, value); }
        public string Originator { get => Get(ID_ORIGINATOR); set => Set(ID_ORIGINATOR, value); }
        public string Recordist { get => Get(ID_RECORDIST); set => Set(ID_RECORDIST, value); }
        public string Sub_Category { get => Get(ID_SUB_CATEGORY); set => Set(ID_SUB_CATEGORY, value); }
        public string Track_Title { get => Get(ID_TRACK_TITLE); set => Set(ID_TRACK_TITLE, value); }

        /// <summary>
        /// Builds data from the INFO fields in tags. Returns true when the list holds a field
        /// to write. An adtl list keeps its data as read.
        /// </summary>
        public bool Load()
        {
            // Lists other than INFO keep their bytes and count as having content when anything
            // follows the 4-byte type.
            if (listType.ToUpper() != "INFO")
                return len > 4;
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter w = new BinaryWriter(ms))
            {
                w.Write(Encoding.ASCII.GetBytes("INFO"));
                foreach (KeyValuePair<string, string> kv in tags)
                {
                    // Only four-character ids are written, which skips adtl-style keys such as
                    // "labl:3".
                    if (kv.Key.Length != 4 || string.IsNullOrEmpty(kv.Value))
                        continue;
                    // The value is written NUL-terminated and the size counts that NUL but not the
                    // pad byte; e.g. "Rain" gives size 5 and one pad byte.
                    byte[] text = Encoding.UTF8.GetBytes(kv.Value + "\0");
                    w.Write(Encoding.ASCII.GetBytes(kv.Key));
                    // BinaryWriter writes the size as a little-endian 32-bit int.
                    w.Write(text.Length);
                    w.Write(text);
                    if (text.Length % 2 != 0)
                        w.Write((byte)0);
                }
                w.Flush();
                data = ms.ToArray();
                len = data.Length;
            }
            // A list holding only the INFO header is 4 bytes long and reports false.
            return len > 4;
        }

        /// <summary>
        /// Scales the sample lengths of an adtl list's ltxt entries by ratio * speedScale.
        /// </summary>
        public void Rebuild(double ratio, double speedScale)
        {
            // Only adtl lists carry ltxt lengths; other lists are left unchanged.
            if (data == null || len < 4 || listType.ToLower() != "adtl")
                return;
            // Entries start after the 4-byte list type.
            int p = 4;
            while (p + 8 <= len)
            {
                string id = Encoding.ASCII.GetString(data, p, 4);
                int size = BitConverter.ToInt32(data, p + 4);
                int body = p + 8;
                // Unlike Parse, a bad size stops the walk, so nothing past a broken header is
                // rewritten.
                if (size < 0 || body + size > len)
                    break;
                if (id.ToLower() == "ltxt" && size >= 8)
                {
                    int cueId = BitConverter.ToInt32(data, body);
                    // Convert.ToInt32 rounds to the nearest integer, halves to even, and throws
                    // OverflowException beyond int range; e.g. 44100 samples with ratio 0.5 and
                    // speedScale 1 become 22050.
                    int length = Convert.ToInt32(ratio * speedScale * BitConverter.ToInt32(data, body + 4));
                    // The new length overwrites the old bytes at the same offset, so the chunk's
                    // size and layout stay the same.
                    BitConverter.GetBytes(length).CopyTo(data, body + 4);
                    // loops stays in step with the bytes just written.
                    loops[cueId] = length;
                }
                p = body + size + (size % 2);
            }
        }
    }
}
