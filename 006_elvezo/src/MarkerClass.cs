/*
 * Reads cue markers, regions and sampler loops from WAVE and AIFF files into the shared static
 * MarkerDict, keyed by cue or loop identifier. LoadMarkerInfo resets the shared state and calls
 * ParseNew, which sends .wav paths to ParseWave. ParseWave takes chunks already split by
 * WaveStreamReader and merges cue points, adtl labels and notes, smpl loops and r64m marker data
 * into MarkerStruct entries. ParseAIF walks an AIFF/AIFC file chunk by chunk itself, and Parse
 * walks a RIFF file through ReadSubChunk and its Read*Chunk helpers, each of which updates
 * MarkerDict in place. All state is static, so two parses running at once would overwrite each
 * other, and MarkerDict must exist before Parse or ParseAIF is called.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using elvezo.Chunks;
using elvezo.Helper;
using System.Numerics;
using System.Security.Cryptography;
using elvezo.Model;

namespace elvezo
{
    public class MarkerClass
    {
        /// <summary>
        /// Byte position where the data chunk's payload begins; ReadDataChunk records it and
        /// LoadMarkerInfo resets it to 0.
        /// </summary>
        private static long DataOffset;
        /// <summary>
        /// Loop count from the last smpl chunk read by ReadSamplerDataChunk, which also uses it as
        /// its loop bound; ParseWave declares its own local of the same name and leaves this field
        /// alone.
        /// </summary>
        private static int loopNum;
        /// <summary>
        /// One marker or region, with positions and lengths copied straight from cue, smpl and adtl
        /// fields. Because it is a struct, code that changes a dictionary entry must copy it out,
        /// edit it and store it back.
        /// </summary>
        public struct MarkerStruct
        {
            public string Text;
            public long SamplePosition;
            public long SampleOffset;
            public long SampleCount;
            public long LoopLength;
            public int LoopType;
            public int PlayCount;
            public MarkerStruct(string text, long samplePos, long sampleOffset, long sampleCount, long lpLength, int lpType, int playCount)
            {
                this.Text = text;
                this.SamplePosition = samplePos;
                this.SampleOffset = sampleOffset;
                this.SampleCount = sampleCount;
                this.LoopLength = lpLength;
                this.LoopType = lpType;
                this.PlayCount = playCount;
            }
        }
        /// <summary>
        /// Results of the last parse. Add throws on a duplicate key, so each writer either checks
        /// ContainsKey first or, in ParseWave, ends up in its catch.
        /// </summary>
        public static Dictionary<int, MarkerStruct> MarkerDict;
        /// <summary>
        /// Clears MarkerDict, LoopList and DataOffset before each load so entries from a previous
        /// file never carry over. Returns null when ParseNew reports 0: a remote path, a non-wav
        /// extension, an unsupported float format or a read error. Otherwise it returns the
        /// dictionary values in enumeration order, which is an empty list when the file has no
        /// cues.
        /// </summary>
        public static List<MarkerStruct> LoadMarkerInfo(string filename)
        {
            MarkerDict = new Dictionary<int, MarkerStruct>();

            LoopList = new List<LoopPoint>();

            DataOffset = 0;

            int loadmarkers = 0;
            loadmarkers = ParseNew(filename);

            if (loadmarkers == 0)
            {
                return null;
            }
            else
            {
                // A new list is built, so callers can change it without touching MarkerDict; the
                // struct values added are copies.
                List<MarkerStruct> markers = new List<MarkerStruct>();
                foreach(MarkerStruct marker in MarkerDict.Values)
                {
                    markers.Add(marker);
                }
                return markers;
            }
        }
        public static int ConvertAxmlToCue(string filename, double start, double time, string description)
        {
            int loadmarkers = 0;


            return loadmarkers;
        }
        /// <summary>
        /// Dispatches on the text after the last '.', compared case-insensitively: "Take.WAV" gives
        /// index 4 and ext "WAV" and goes to ParseWave, while every other extension returns 0. A
        /// name without a dot gives index -1, and the Substring then yields the whole name as ext.
        /// Paths starting with "http" are rejected before any file access.
        /// </summary>
        public static int ParseNew(string filename)
        {
            string url = filename;
            if (url.StartsWith("http"))
            {
                return 0;
            }

            int index = filename.LastIndexOf('.');
            string ext = filename.Substring(index + 1, filename.Length - index - 1);
            int loadmarkers = 0;
            if (string.Equals(ext.ToLower(), "wav"))
            {
                loadmarkers = ParseWave(filename);
            }

            return loadmarkers;
        }
        public static List<LoopPoint> LoopList;
        /// <summary>
        /// Works in two phases: it first collects cue points, adtl labels, notes and lengths, smpl
        /// loops and r64m marker infos from the chunk list, then cross-checks them into MarkerDict.
        /// MarkerDict and LoopList must already be created, which LoadMarkerInfo does. Returns 0
        /// for http paths, for rejected float formats and when opening or walking the chunks
        /// throws; otherwise it returns 1.
        /// </summary>
        public static int ParseWave(string filename)
        {
            string url = filename;
            if (url.StartsWith("http"))
            {
                return 0;
            }

            WaveStreamReader waveStreamReader = null;
            List<CuePoint> cuePoints = new List<CuePoint>();
            List<string> tags = new List<string>();

            Dictionary<int, int> loops = new Dictionary<int, int>();
            int loopNum = 0;
            LISTChunk tagsChunk = new LISTChunk();
            List<MarkerInfo> _markerInfos = new List<MarkerInfo>();

            try
            {
                waveStreamReader = new WaveStreamReader(filename);

                // Format tag 3 is IEEE float in the WAVE standard; such files with fewer than 32
                // bits per sample are refused before any chunk is read.
                if (waveStreamReader.FormatTag == 3 && waveStreamReader.BitsPerSample < 32)
                {
                    waveStreamReader.Close();
                    return 0;
                }

                ChunkParser parser = new ChunkParser();

                foreach (Chunk chunk in waveStreamReader.chunkList)
                {
                    // Signatures are lower-cased before comparison, so "SMPL" and "smpl" match
                    // alike; a later smpl chunk replaces the LoopList taken from an earlier one.
                    if (chunk.signature.ToLower().CompareTo("smpl") == 0) //"smpl"
                    {
                        SMPLChunk smplChunk = new SMPLChunk(chunk);
                        
                        smplChunk.Parse();
                        LoopList = smplChunk.LoopPoints;

                        // This is the method's local loopNum, which is recomputed after the walk.
                        loopNum = LoopList.Count;
                    }
                    else if (chunk.signature.ToLower().CompareTo("list") == 0)
                    {
                        // Only LIST chunks whose inner text starts with "adtl" supply labels,
                        // notes and lengths; other LIST types are passed over.
                        if (chunk.InnerText.StartsWith("adtl"))
                        {
                            tagsChunk = parser.ParseListChunk(filename, chunk);

                            if (tagsChunk != null)
                            {
                                foreach (string key in tagsChunk.tags.Keys)
                                {
                                    tags.Add((string)tagsChunk.tags[key]);
                                }
                            }

                            // loops maps a cue identifier to a marker length supplied by
                            // ParseListChunk and stays empty when none is given.
                            if (tagsChunk.loops != null)
                            {
                                loops = tagsChunk.loops;
                            }
                        }
                    }
                    else if (chunk.signature.ToLower().CompareTo("cue ") == 0)
                    {
                        //cue, cue_
                        cuePoints = parser.ParseCueChunk(filename, chunk);
                    }
                    else if (chunk.signature.ToLower().CompareTo("r64m") == 0)
                    {
                        // The r64m records carry userData1 values 6 and 7, which are matched below
                        // against region start and end positions.
                        r64mChunk r64mchunk = new r64mChunk(chunk);
                        r64mchunk.Parse();
                        _markerInfos = r64mchunk.MarkerInfos;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure while opening or walking the chunks is logged and reported as 0; the
                // finally block still closes the reader.
                Utils.LogWrite(LogEventType.Error,
                    String.Format("Parse CUE chunk error ({0})", ex.Message),
                    "/Users/jdoe/Desktop/GitHub/elvezo/elvezo/Chunks/MarkerClass.cs", 
                    "ParseWave", 376);
                return 0;
            }
            finally
            {
                if (waveStreamReader != null)
                {
                    waveStreamReader.Close();
                }
            }

            //cues, tags, loops cross check => convert to dictionary

            if (loopNum > 0)
            {
                // With 2 smpl loops whose first identifier is 5 and 3 cues, loopNum becomes 5,
                // which exceeds the cue count and later triggers the pass that adds leftover
                // loops. If the first identifier is 0, loopNum becomes 3 and that pass is skipped.
                if (LoopList[0].dwIdentifier == 0)
                {
                    loopNum = cuePoints.Count;
                }
                else
                {
                    loopNum += cuePoints.Count;
                }
            }
            else
            {
                // Without smpl loops loopNum equals the cue count, so the leftover-loop pass never
                // runs. LoopList is indexed above only when loopNum > 0, so element 0 exists
                // there.
                loopNum = cuePoints.Count;
            }

            // _loopNum walks LoopList in index order, one loop per region cue; haslooplist records
            // the cue identifiers that consumed a loop.
            int _loopNum = 0;
            List<int> haslooplist = new List<int>();

            try
            {
                for (int i = 0; i < cuePoints.Count; i++)
                {
                    int MarkerLen = 0;
                    // The label and note are looked up under the keys "labl:<id>" and "note:<id>",
                    // built from the cue identifier.
                    string lblkey = "labl:" + cuePoints[i].dwIdentifier.ToString();
                    string txt = "";
                    string txt2 = "";
                    string notekey = "note:" + cuePoints[i].dwIdentifier.ToString();
                    string notetxt = "";
                    if (tagsChunk.tags != null)
                    {
                        if (tagsChunk.tags.ContainsKey(lblkey))
                        {
                            txt = (string)tagsChunk.tags[lblkey];
                        }
                        if (tagsChunk.tags.ContainsKey(notekey))
                        {
                            notetxt = (string)tagsChunk.tags[notekey];

                            // Pulls a second name from the note. For "type=6|name2=Verse|x",
                            // parseindex lands just past "name2=" (6 characters), note2txt is
                            // "Verse|x", endindex is 5 and txt2 is "Verse". A note with "name2=|"
                            // gives an empty txt2, and a note with no closing '|' takes the rest
                            // of the note.
                            int parseindex = notetxt.IndexOf("name2=");
                            if (parseindex >= 0)
                            {
                                parseindex = parseindex + 6;

                                string note2txt = notetxt.Substring(parseindex);
                                if (note2txt.StartsWith("|"))
                                {
                                    txt2 = "";
                                }
                                else
                                {
                                    int endindex = note2txt.IndexOf("|");
                                    if (endindex < 0)
                                    {
                                        txt2 = notetxt.Substring(parseindex);
                                    }
                                    else
                                    {
                                        txt2 = note2txt.Substring(0, endindex);
                                    }
                                }
                            }
                        }
                    }

                    if (txt2.Equals(""))
                    {
                        //do nothing
                    }
                    else
                    {
                        // A non-empty second name is appended after "||", so the label "Intro"
                        // with name2 "Verse" becomes "Intro||Verse".
                        txt = txt + "||" + txt2; //RegionB!
                    }

                    // Any note containing the substring "type=6" marks a region, and everything
                    // else becomes a plain marker. In this method LoopType holds 1 for regions and
                    // 0 for markers rather than a smpl loop type.
                    if (notetxt.Contains("type=6"))
                    {
                        //Region!
                        if (_loopNum < LoopList.Count)
                        {
                            // While smpl loops remain, the region takes the next loop by index,
                            // not by matching identifiers. It uses the loop start for both
                            // position and offset and end minus start as its length, so start 1000
                            // and end 5000 give SampleCount 4000.
                            haslooplist.Add(cuePoints[i].dwIdentifier);

                            MarkerDict.Add(cuePoints[i].dwIdentifier, new MarkerStruct(txt, LoopList[_loopNum].start, LoopList[_loopNum].start,
                                LoopList[_loopNum].end - LoopList[_loopNum].start, 0, 1, 0));

                            _loopNum++;

                        }
                        else if (loops.ContainsKey(cuePoints[i].dwIdentifier))
                        {
                            // Without a spare smpl loop, the region needs a length from loops and
                            // r64m records confirming both ends: userData1 6 at the cue position
                            // and 7 at position plus length. Position 48000 with length 96000
                            // needs records at 48000 and 144000. If either record is missing, the
                            // region is dropped and never reaches MarkerDict.
                            MarkerLen = loops[cuePoints[i].dwIdentifier];

                            bool exist = false;
                            bool start = false;
                            bool end = false;

                            foreach (MarkerInfo _m in _markerInfos)
                            {
                                if (_m.userData1 == 6 || _m.userData1 == 7)
                                {
                                    if (_m.userData1 == 6 && (long)_m.sampleOffsetLow == cuePoints[i].dwPosition)
                                    {
                                        start = true; ;
                                    }
                                    if (_m.userData1 == 7 && ((long)_m.sampleOffsetLow == cuePoints[i].dwPosition + MarkerLen))
                                    {
                                        end = true; ;
                                    }
                                }
                            }
                            exist = start && end;

                            if (exist)
                            {
                                MarkerDict.Add(cuePoints[i].dwIdentifier, new MarkerStruct(txt, cuePoints[i].dwPosition, cuePoints[i].dwSampleOffset,
                                    MarkerLen, 0, 1, 0));
                            }
                        }
                    }
                    else
                    {
                        //Marker!
                        if (loops.ContainsKey(cuePoints[i].dwIdentifier))
                        {
                            // A marker keeps length 0 unless loops supplies one for its
                            // identifier.
                            MarkerLen = loops[cuePoints[i].dwIdentifier];
                        }

                        // Add throws if the cue identifier is already present, and that exception
                        // stops the remaining cues through the catch below.
                        MarkerDict.Add(cuePoints[i].dwIdentifier, new MarkerStruct(txt, cuePoints[i].dwPosition, cuePoints[i].dwSampleOffset,
                            MarkerLen, 0, 0, 0));
                    }
                }

                //Add Region TEST
                if (loopNum > cuePoints.Count)
                {
                    //Add Region TEST
                    for (int i = 0; i < LoopList.Count; i++)
                    {
                        // Adds each smpl loop not already consumed by a region cue, keyed by the
                        // loop's own identifier and labelled from "labl:<id>". A loop id that
                        // already names a marker keeps that marker and is skipped.
                        LoopPoint _loop = LoopList[i];

                        string lblkey = "labl:" + _loop.dwIdentifier.ToString();
                        string txt = "";
                        if (tagsChunk.tags != null && tagsChunk.tags.ContainsKey(lblkey))
                        {
                            txt = (string)tagsChunk.tags[lblkey];
                        }

                        string notekey = "note:" + _loop.dwIdentifier.ToString();

                        if (!haslooplist.Contains(_loop.dwIdentifier) && !MarkerDict.ContainsKey(_loop.dwIdentifier))
                        {
                            // Leftover loops are stored as regions with LoopType 1 and with
                            // position and offset both at the loop start, the same shape as
                            // regions matched to a type=6 cue.
                            MarkerDict.Add(_loop.dwIdentifier, new MarkerStruct(txt, _loop.start, _loop.start,
                                _loop.end - _loop.start, 0, 1, 0));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors in the cross-check are only logged. The method still returns 1 and keeps
                // whatever entries were added before the failure.
                Utils.LogWrite(LogEventType.Error,
                    String.Format("Parse CUE chunk error ({0})", ex.Message),
                    "/Users/jdoe/Desktop/GitHub/elvezo/elvezo/Chunks/MarkerClass.cs",
                    "ParseWave", 505);
            }


            return 1;
        }


        /// <summary>
        /// Walks an IFF file by hand, tracking offset itself rather than reading the stream
        /// position: 4 bytes of id, 4 bytes of size, then the padded payload. Only the CUE chunk
        /// and adtl LIST chunks feed markers. Other named chunks are read and discarded, and SSND,
        /// unknown chunks and any chunk over 4194304 bytes are skipped by seeking. MarkerDict must
        /// already exist, since this method adds to it without creating it. Returns 0 if the header
        /// is not FORM with AIFF or AIFC, or on any exception.
        /// </summary>
        public static int ParseAIF(string filename)
        {
            List<Chunk> chunks = new List<Chunk>();
            List<CuePoint> cuePoints = new List<CuePoint>();
            List<string> tags = new List<string>();
            Dictionary<int, int> loops = new Dictionary<int, int>();
            LISTChunk tagsChunk = new LISTChunk();
            ChunkParser parser = new ChunkParser();
            long fileSize = 0;
            try
            {
                using (BinaryReader wave = new BinaryReader(new FileStream(filename, FileMode.Open, FileAccess.Read)))
                {
                    fileSize = wave.BaseStream.Length;
                    char c;
                    byte[] chunkSig = wave.ReadBytes(4);
                    StringBuilder sb = new StringBuilder();
                    // Stops at the first zero byte, so an identifier padded with zeros yields a
                    // shorter string.
                    for (int i = 0; i < 4; i++)
                    {
                        if (chunkSig[i] == 0x00)
                            break;
                        sb.Append((c = Convert.ToChar(chunkSig[i])).ToString());
                    }
                    string FormId = sb.ToString();
                    if (FormId.ToUpper().CompareTo("FORM") != 0)
                    {
                        wave.Close();
                        return 0;
                    }
                    // AIFF stores integers big-endian while BinaryReader reads little-endian; the
                    // value goes through Endian.SwapUInt32 before use.
                    uint totalSize = Endian.SwapUInt32(wave.ReadUInt32());
                    byte[] formSig = wave.ReadBytes(4);
                    sb = new StringBuilder();
                    for (int x = 0; x < 4; x++)
                    {
                        if (formSig[x] == 0x00)
                            break;
                        sb.Append((c = Convert.ToChar(formSig[x])).ToString());
                    }
                    FormId = sb.ToString();
                    if ((FormId.ToUpper().CompareTo("AIFF") != 0)
                        && (FormId.ToUpper().CompareTo("AIFC") != 0))
                    {
                        wave.Close();
                        return 0;
                    }
                    bool parsing = true;
                    // offset starts at 12, just past FORM, the size and the form type, and mirrors
                    // the stream position as chunks are consumed.
                    long offset = wave.BaseStream.Seek(0, System.IO.SeekOrigin.Current);
                    uint chunkDataSize = 0;
                    uint paddedChunkSize = 0;
                    string chunkId;
                    do
                    {
                        chunkSig = wave.ReadBytes(4);
                        // offset is advanced and compared with fileSize at each header step, so a
                        // header cut short at the end of the file is not interpreted.
                        offset += 4;
                        if (offset < fileSize)
                        {
                            sb = new StringBuilder();
                            for (int i = 0; i < 4; i++)
                            {
                                if (chunkSig[i] == 0x00)
                                    break;
                                sb.Append((c = Convert.ToChar(chunkSig[i])).ToString());
                            }
                            chunkId = sb.ToString();
                            offset += 4;
                            if (offset < fileSize)
                            {
                                chunkDataSize = Endian.SwapUInt32(wave.ReadUInt32());
                                paddedChunkSize = chunkDataSize;
                                // IFF pads odd-sized chunks to an even length. A 7-byte payload
                                // occupies 8 bytes, so paddedChunkSize is 8 and the next id starts
                                // one byte after the data.
                                if ((chunkDataSize % 2) == 1)
                                {
                                    paddedChunkSize++;
                                }
                                // A chunk claiming more bytes than remain is neither read nor
                                // skipped. offset still advances by its padded size at the bottom
                                // of the loop, which pushes it past fileSize and ends the walk.
                                if ((offset + chunkDataSize) <= fileSize)
                                {
                                    chunkId = chunkId.Trim();
                                    if (chunkId.ToUpper().CompareTo("SSND") == 0)
                                    {
                                        wave.BaseStream.Seek(paddedChunkSize, System.IO.SeekOrigin.Current);
                                    }
                                    else if (paddedChunkSize > 4194304)
                                    {
                                        // The size test comes before the id tests, so an oversized
                                        // CUE or LIST chunk is skipped as well.
                                        wave.BaseStream.Seek(paddedChunkSize, System.IO.SeekOrigin.Current);
                                    }

                                    else if (chunkId.ToUpper().CompareTo("FVER") == 0)//Format Version Chunk
                                    {
                                        // Each known chunk's payload is read in full and then
                                        // dropped; the extra one-byte seek for odd sizes keeps the
                                        // stream in step with offset, which counts the padded
                                        // size.
                                        byte[] chunkData = wave.ReadBytes((int)chunkDataSize);
                                        if ((chunkDataSize % 2) == 1)
                                        {
                                            wave.BaseStream.Seek(1, System.IO.SeekOrigin.Current);
                                        }
                                    }
                                    else if (chunkId.ToUpper().CompareTo("COMM") == 0)//Common Chunk
                                    {
                                        byte[] chunkData = wave.ReadBytes((int)chunkDataSize);
                                        if ((chunkDataSize % 2) == 1)
                                        {
                                            wave.BaseStream.Seek(1, System.IO.SeekOrigin.Current);
                                        }
                                    }
                                    else if (chunkId.ToUpper().CompareTo("NAME") == 0) //Name Chunk
                                    {
                                        byte[] chunkData = wave.ReadBytes((int)chunkDataSize);
                                        if ((chunkDataSize % 2) == 1)
                                        {
                                            wave.BaseStream.Seek(1, System.IO.SeekOrigin.Current);
                                        }
                                    }
                                    else if (chunkId.ToUpper().CompareTo("AUTH") == 0)//Author Chunk
                                    {
                                        byte[] chunkData = wave.ReadBytes((int)chunkDataSize);
                                        if ((chunkDataSize % 2) == 1)
                                        {
                                            wave.BaseStream.Seek(1, System.IO.SeekOrigin.Current);
                                        }
                                    }
                                    else if (chunkId.ToUpper().CompareTo("APPL") == 0) //Application Specific Chunk
                                    {
                                        byte[] chunkData = wave.ReadBytes((int)chunkDataSize);
                                        if ((chunkDataSize % 2) == 1)
                                        {
                                            wave.BaseStream.Seek(1, System.IO.SeekOrigin.Current);
                                        }
                                    }
                                    else if (chunkId.ToUpper().CompareTo("ANNO") == 0)//Annotation Chunk
                                    {
                                        byte[] chunkData = wave.ReadBytes((int)chunkDataSize);
                                        if ((chunkDataSize % 2) == 1)
                                        {
                                            wave.BaseStream.Seek(1, System.IO.SeekOrigin.Current);
                                        }
                                    }
                                    else if (chunkId.ToUpper().CompareTo("SNDM") == 0)//Sound Data Chunk
                                    {
                                        byte[] chunkData = wave.ReadBytes((int)chunkDataSize);
                                        if ((chunkDataSize % 2) == 1)
                                        {
                                            wave.BaseStream.Seek(1, System.IO.SeekOrigin.Current);
                                        }
                                    }
                                    else if (chunkId.ToUpper().CompareTo("ID3") == 0)//ID3
                                    {
                                        byte[] chunkData = wave.ReadBytes((int)chunkDataSize);
                                        if ((chunkDataSize % 2) == 1)
                                        {
                                            wave.BaseStream.Seek(1, System.IO.SeekOrigin.Current);
                                        }
                                    }
                                    else if (chunkId.ToUpper().CompareTo("IXML") == 0) // IXML
                                    {
                                        byte[] chunkData = wave.ReadBytes((int)chunkDataSize);
                                        if ((chunkDataSize % 2) == 1)
                                        {
                                            wave.BaseStream.Seek(1, System.IO.SeekOrigin.Current);
                                        }
                                    }
                                    else if (chunkId.ToUpper().CompareTo("AXML") == 0) //AXML
                                    {
                                        byte[] chunkData = wave.ReadBytes((int)chunkDataSize);
                                        if ((chunkDataSize % 2) == 1)
                                        {
                                            wave.BaseStream.Seek(1, System.IO.SeekOrigin.Current);
                                        }
                                    }
                                    else if (chunkId.ToUpper().CompareTo("BEXT") == 0) // BEXT
                                    {
                                        byte[] chunkData = wave.ReadBytes((int)chunkDataSize);
                                        if ((chunkDataSize % 2) == 1)
                                        {
                                            wave.BaseStream.Seek(1, System.IO.SeekOrigin.Current);
                                        }
                                    }
                                    else if (chunkId.ToUpper().CompareTo("CUE") == 0)
                                    {
                                        // chunkId was trimmed, so the "CUE " signature compares
                                        // equal to "CUE". The payload is wrapped in a Chunk built
                                        // with offset, which here is the position just after the
                                        // chunk header.
                                        byte[] chunkData = wave.ReadBytes((int)chunkDataSize);
                                        if ((chunkDataSize % 2) == 1)
                                        {
                                            wave.BaseStream.Seek(1, System.IO.SeekOrigin.Current);
                                        }
                                        Chunk chunk = new Chunk(offset, chunkId, chunkData);
                                        cuePoints = parser.ParseCueChunk(filename, chunk);
                                    }
                                    else if (chunkId.ToUpper().CompareTo("LIST") == 0)
                                    {
                                        byte[] chunkData = wave.ReadBytes((int)chunkDataSize);
                                        if ((chunkDataSize % 2) == 1)
                                        {
                                            wave.BaseStream.Seek(1, System.IO.SeekOrigin.Current);
                                        }
                                        Chunk chunk = new Chunk(offset, chunkId, chunkData);
                                        // Only adtl lists are parsed; tags then receives every
                                        // entry value in the order tagsChunk.tags enumerates them,
                                        // and loops takes the per-cue lengths.
                                        if (chunk.InnerText.StartsWith("adtl"))
                                        {
                                            tagsChunk = parser.ParseListChunk(filename, chunk);
                                            if (tagsChunk != null)
                                            {
                                                foreach (string key in tagsChunk.tags.Keys)
                                                {
                                                    tags.Add((string)tagsChunk.tags[key]);
                                                }
                                            }

                                            if (tagsChunk.loops != null)
                                            {
                                                loops = tagsChunk.loops;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Unknown chunks are skipped by their padded size so the
                                        // stream stays in step with offset.
                                        wave.BaseStream.Seek(paddedChunkSize, System.IO.SeekOrigin.Current);
                                    }


                                }
                            }
                        }
                        // Runs for every chunk, whether read or not, so offset always moves by the
                        // declared padded size.
                        offset += paddedChunkSize;
                        if (offset >= fileSize) parsing = false;
                    }
                    while (parsing);

                    wave.Close();
                }
            }

            catch
            {
                return 0;
            }

            // Labels are paired with cues only by list position, and only when the counts match:
            // with 3 cues and 3 tag values, cue k gets the k-th value. Any mismatch drops all text
            // and keeps only the positions. A duplicate cue identifier makes Add throw here,
            // outside the try.
            if (cuePoints.Count != tags.Count)
            {
                foreach (CuePoint cuepoint in cuePoints)
                {
                    MarkerDict.Add(cuepoint.dwIdentifier, new MarkerStruct("", cuepoint.dwPosition, cuepoint.dwSampleOffset, 0, 0, 0, 0));
                }
            }
            else
            {
                for (int k = 0; k < cuePoints.Count; k++)
                {
                    int MarkerLen = 0;
                    if (loops.ContainsKey(cuePoints[k].dwIdentifier))
                    {
                        MarkerLen = loops[cuePoints[k].dwIdentifier];
                    }

                    MarkerDict.Add(cuePoints[k].dwIdentifier, new MarkerStruct(tags[k], cuePoints[k].dwPosition, cuePoints[k].dwSampleOffset, MarkerLen, 0, 0, 0));
                }
            }

            return 1;
        }


        /// <summary>
        /// Drives ReadSubChunk until at most one byte remains, so chunks are applied to MarkerDict
        /// in file order and later chunks update entries made by earlier ones. The 12-byte RIFF
        /// header is read but not checked, and MarkerDict must exist beforehand. A failure to open
        /// or read the file goes to Utils.SetMark and returns 0; errors inside a chunk are caught
        /// by ReadSubChunk itself.
        /// </summary>
        public static int Parse(string filename)
        {

            try
            {

                using (FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read))
                {

                    using (BinaryReader br = new BinaryReader(fs))
                    {

                        //Read start - this part is for wav
                        string chunkID = GetString(br.ReadBytes(4));
                        int fileSize = br.ReadInt32();
                        string format = GetString(br.ReadBytes(4));

                        // Stopping at Length - 1 leaves a lone trailing pad byte unread instead of
                        // treating it as a chunk header.
                        while (br.BaseStream.Position < br.BaseStream.Length - 1)
                        {
                            ReadSubChunk(br);
                        }
                        // Read end
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.SetMark(ex.Message, true, false);
                return 0;
            }
            return 1;
        }

        /// <summary>
        /// Reads one 4-byte id and a 4-byte little-endian size, hands the payload to the matching
        /// reader and consumes the pad byte after an odd size. The id is decoded with all four
        /// bytes, so "cue " matches only with its trailing space. When a reader consumes less than
        /// the size, the next call starts wherever it stopped. Exceptions are logged and swallowed,
        /// so the caller keeps looping.
        /// </summary>
        public static void ReadSubChunk(BinaryReader br)
        {
            try
            {
                byte[] chunkType = br.ReadBytes(4);
                string type = GetString(chunkType);

                int SubChunkSize = 0;

                switch (type.ToLower())
                {

                    case "cue":
                    case "cue ":
                        SubChunkSize = br.ReadInt32();
                        ReadCueChunk(br);
                        break;

                    case "labl":
                        SubChunkSize = br.ReadInt32();
                        // The labl payload is read as exactly SubChunkSize bytes, so the stream
                        // lands on the next chunk even when the text is shorter.
                        ReadTextLabelChunk(br, SubChunkSize);

                        break;

                    case "ltxt":
                        SubChunkSize = br.ReadInt32();

                        // ReadListTextChunk takes only the cue id and length, 8 bytes; the rest of
                        // the ltxt payload is read here so the stream moves on. A 20-byte ltxt
                        // leaves 12 bytes to consume.
                        ReadListTextChunk(br);

                        // read the rest of the data in the sub chunk
                        byte[] remainder = br.ReadBytes(SubChunkSize - 8);
                        break;

                    case "list":
                        SubChunkSize = br.ReadInt32();
                        // ReadDataListChunk consumes the list type and only the first sub-chunk.
                        // The list's remaining sub-chunks are met by the loop in Parse as if they
                        // were top-level, which is why labl and ltxt have cases of their own here.
                        ReadDataListChunk(br);
                        break;

                    case "smpl":
                        SubChunkSize = br.ReadInt32();
                        ReadSamplerDataChunk(br);
                        break;

                    case "data":
                        SubChunkSize = br.ReadInt32();
                        // The sample data is skipped by seeking rather than read.
                        ReadDataChunk(br, SubChunkSize);
                        break;

                    default:
                        SubChunkSize = br.ReadInt32();
                        // Unrecognised chunks are read and discarded to keep the stream aligned
                        // with the next header.
                        br.ReadBytes(SubChunkSize);
                        break;
                }
                long length = br.BaseStream.Length;

                // RIFF pads odd-sized chunks to an even length, so a size of 13 is followed by one
                // pad byte. The position check avoids reading past the end when the final pad is
                // absent.
                if ((SubChunkSize % 2) == 1)
                {
                    if (br.BaseStream.Position < length)
                    {
                        byte junk = br.ReadByte();
                    }
                }

            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error,
                    "ReadSubChunk: " + ex.ToString(),
                    "/Users/jdoe/Desktop/GitHub/elvezo/elvezo/Chunks/MarkerClass.cs",
                    "ReadSubChunk", 895);
            }

        }


        /// <summary>
        /// Reads the cue count, then 24 bytes per cue point made of six 32-bit fields; 3 cue points
        /// give skipSize 76 and a read of 72 bytes. Replacing an existing entry keeps only its
        /// Text, so SampleCount and loop values stored from an earlier ltxt or smpl chunk are reset
        /// to 0. Labels survive whether labl comes before or after cue.
        /// </summary>
        public static void ReadCueChunk(BinaryReader br)
        {
           int dwCuePoints = br.ReadInt32();
           int skipSize = 4 + dwCuePoints * 24;
           byte[] chunkData = br.ReadBytes(skipSize - 4);

            using (MemoryStream ms = new MemoryStream(chunkData))
            {
                using (BinaryReader br2 = new BinaryReader(ms))
                {
                    for (int i = 0; i < dwCuePoints; i++)
                    {
                        int dwIdentifier = br2.ReadInt32();
                        int dwPosition = br2.ReadInt32();
                        int fccChunk = br2.ReadInt32();
                        int dwChunkStart = br2.ReadInt32();
                        int dwblockStart = br2.ReadInt32();
                        int dwSampleOffset = br2.ReadInt32();

                        // fccChunk, dwChunkStart and dwblockStart are read only to advance; just
                        // the position and sample offset are stored.
                        if (!MarkerDict.ContainsKey(dwIdentifier))
                        {
                            MarkerDict.Add(dwIdentifier, new MarkerStruct("", dwPosition,
                                dwSampleOffset, 0, 0, 0, 0));
                        }
                        else
                        {
                            MarkerDict[dwIdentifier] = new MarkerStruct(MarkerDict[dwIdentifier].Text, dwPosition,
                                dwSampleOffset, 0, 0, 0, 0);
                        }

                    }
                }
            }

        }

        /// <summary>
        /// The payload is copied into its own buffer, so the null-terminated text cannot run into
        /// the next chunk; a label without a terminator throws at the end of that buffer and is
        /// caught by ReadSubChunk. A labl for an unknown cue creates an entry at position 0 that a
        /// later cue chunk fills in. For a known cue, the positions are kept and the lengths and
        /// loop fields are reset to 0.
        /// </summary>
        public static void ReadTextLabelChunk(BinaryReader br, int chunkSize)
        {
            byte[] chunkData = br.ReadBytes(chunkSize);

            using (MemoryStream ms2 = new MemoryStream(chunkData))
            {
                using (BinaryReader br2 = new BinaryReader(ms2))
                {
                    int dwCuePoint = br2.ReadInt32();
                    string dwText = ReadAscii(br2);

                    if (!MarkerDict.ContainsKey(dwCuePoint))
                    {
                        MarkerDict.Add(dwCuePoint, new MarkerStruct(dwText, 0, 0,
                            0, 0, 0, 0));
                    }
                    else
                    {
                        MarkerDict[dwCuePoint] = new MarkerStruct(dwText, MarkerDict[dwCuePoint].SamplePosition,
                            MarkerDict[dwCuePoint].SampleOffset, 0, 0, 0, 0);
                    }

                }
            }

        }

        /// <summary>
        /// Reads only the cue identifier and sample length from ltxt and stores the length as
        /// SampleCount when the cue is already known; otherwise the length is discarded. The caller
        /// consumes the rest of the payload.
        /// </summary>
        public static void ReadListTextChunk(BinaryReader br)
        {
            //List-Text (Pro Tools Markers)
            int dwCuePoint = br.ReadInt32();
            int dwLength = br.ReadInt32();

            if (MarkerDict.ContainsKey(dwCuePoint))
            {
                // MarkerStruct is a value type, so the entry is copied out, changed and written
                // back; editing m alone would not alter the dictionary.
                MarkerStruct m = MarkerDict[dwCuePoint];
                m.SampleCount = dwLength;
                MarkerDict[dwCuePoint] = m;
            }
        }

        /// <summary>
        /// Reads the nine 32-bit smpl header fields (36 bytes), then 24 bytes per loop. A loop
        /// whose identifier matches an entry adds its length (end minus start), type and play count
        /// to that entry. Other loops become new entries titled by their 1-based index, so an
        /// unmatched loop at i = 0 is "loop 1".
        /// </summary>
        public static void ReadSamplerDataChunk(BinaryReader br)
        {
            //smpl
            int dwManufacturer = br.ReadInt32();
            int dwProduct = br.ReadInt32();
            int dwSamplePeriod = br.ReadInt32();
            int dwMIDIUnityNote = br.ReadInt32();
            int dwMIDIPitchFraction = br.ReadInt32();
            int dwSMPTEFormat = br.ReadInt32();
            int dwSMPTEOffset = br.ReadInt32();
            int cSampleLoops = br.ReadInt32();
            int cbSamplerData = br.ReadInt32();
            loopNum = cSampleLoops;

            for (int i = 0; i < loopNum; i++)
            {
                int dwIdentifier = br.ReadInt32();
                int dwType = br.ReadInt32(); //loop type: forward=0, backward=1, pingpong=2
                int dwStart = br.ReadInt32(); //start position
                int dwEnd = br.ReadInt32(); //end position
                int dwFraction = br.ReadInt32();
                int dwPlayCount = br.ReadInt32();


                if (MarkerDict.ContainsKey(dwIdentifier))
                {
                    MarkerStruct s = MarkerDict[dwIdentifier];
                    s.LoopLength = dwEnd - dwStart;
                    s.LoopType = dwType;
                    s.PlayCount = dwPlayCount;
                    MarkerDict[dwIdentifier] = s;
                }
                else
                {
                    string title = "loop " + (i + 1).ToString();
                    // A loop-only entry has SampleCount 0 and carries its span in LoopLength, with
                    // position and offset both at the loop start; start 2000 and end 6000 give
                    // LoopLength 4000.
                    MarkerStruct mk = new MarkerStruct(title, dwStart, dwStart, 0, dwEnd - dwStart, dwType, dwPlayCount);
                    MarkerDict.Add(dwIdentifier, mk);
                }


            }
        }

        /// <summary>
        /// Records where the payload starts in DataOffset and jumps past it, so sample data is
        /// never loaded. A payload at 44 of size 1000 leaves the stream at 1044, before any pad
        /// byte, which ReadSubChunk handles.
        /// </summary>
        public static void ReadDataChunk(BinaryReader br, int ChunkSize)
        {
            DataOffset = br.BaseStream.Position;
            long length = br.BaseStream.Length;
            br.BaseStream.Position = DataOffset + ChunkSize;
        }

        public static void ReadDataListChunk(BinaryReader br)
        {
            // The 4-byte list type is read and not inspected, so every LIST type is handled the
            // same way.
            string forty = GetString(br.ReadBytes(4));

            ReadSubChunk(br);
        }

        /// <summary>
        /// Decodes every byte, including zeros, so a 4-byte id keeps trailing spaces or null
        /// characters.
        /// </summary>
        private static string GetString(byte[] bytes)
        {
            return Encoding.ASCII.GetString(bytes);

        }


        /// <summary>
        /// Reads up to a zero byte and drops it; with no zero byte, ReadByte throws
        /// EndOfStreamException at the end of the stream.
        /// </summary>
        private static string ReadAscii(BinaryReader input)
        {
            List<byte> bytes = new List<byte>();

            byte b;
            while ((b = input.ReadByte()) != 0)
                bytes.Add(b);

            return Encoding.ASCII.GetString(bytes.ToArray());
        }
    }
}
