/*
 * Loads the chunk list and iXML metadata of a WAV or AIFF file, lets callers read and change the
 * iXML values, and writes the iXML chunk back into the file. Open must succeed first: it parses
 * the chunks, records whether an iXML chunk exists and whether it is the final chunk, builds the
 * fields bit mask and sets the open flag that the getter, the setter, frequency and Write check.
 * FillFromDetails, FillFromSound and FillFromResults copy values from a detail panel, a database
 * Sound or a selected result row into the chunk through SetiXMLParameter, using a static table
 * that maps column names to parameter types. Write then appends a new iXML chunk, overwrites a
 * trailing one in place, or rebuilds the whole file through a temporary copy that replaces the
 * original.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Collections.ObjectModel;

using System.Text;
using elvezo.Helper;
using elvezo.Models.Tools;
using elvezo.Database.Domain.Entities;
using elvezo.ViewModels;
using elvezo.ViewModels.Documents;

using Newtonsoft.Json;

using elvezo.ViewModels.Tools;
namespace elvezo.Chunks.Writers
{
    /// <summary>
    /// Holds the state of one opened file between Open and Write; an instance can be reused for
    /// another file, since Open starts with Clear.
    /// </summary>
    public class iXMLTailWriter : IDisposable
    {
        /// <summary>
        /// Path of the opened file; Write, frequency, Append and Replace test its extension through
        /// Utils again rather than keeping the WAV/AIFF result from Open.
        /// </summary>
        private string fName;
        /// <summary>
        /// The iXML chunk being edited. Open always replaces it, with the file's chunk when one is
        /// found and otherwise with an empty one.
        /// </summary>
        private iXmlChunk ixml;

        /// <summary>
        /// Bit mask of iXML parameters treated as present. Open ORs in literal bit values, while
        /// the Fill methods OR in the iXMLParameterType value they look up.
        /// </summary>
        private ulong fields;

        /// <summary>
        /// Position of the iXML chunk in chunkList, or -1 when the file has none.
        /// </summary>
        private int index;
        /// <summary>
        /// Set by Open when the file already holds an iXML chunk; Write appends a new chunk when it
        /// is false.
        /// </summary>
        private bool exists;
        /// <summary>
        /// True when the iXML chunk is the final chunk, which lets Write overwrite it in place
        /// instead of rebuilding the file.
        /// </summary>
        private bool last;
        /// <summary>
        /// Set only at the end of a successful Open; GetiXMLParameter, SetiXMLParameter, Write and
        /// frequency refuse to work while it is false.
        /// </summary>
        private bool open;
        
        /// <summary>
        /// WAV header filled by Open and again by Write's rebuild; its wBlockAlign sets the chunk
        /// alignment and its dwSampleRate the value frequency returns.
        /// </summary>
        private WAVHDR wav;
        /// <summary>
        /// AIFF COMM chunk recorded by Open; frequency reads its sampleRate for AIFF files.
        /// </summary>
        private CommChunk comm;

        /// <summary>
        /// Chunks of the opened file in file order; Append and Replace use its last entry, and the
        /// exists properties search it by signature.
        /// </summary>
        private List<Chunk> chunkList;

        private const string className = "iXMLTailWriter";

        /// <summary>
        /// Block size for streaming large chunk payloads during Write: 0x30000 is 196608 bytes.
        /// </summary>
        private const int READ_SIZE = 0x30000;
        
        /// <summary>
        /// When false, Write leaves BEXT chunks out of the rebuilt file and, if the file has one,
        /// avoids the in-place append and replace paths so that it can be dropped.
        /// </summary>
        public bool isBextWriteable { get; set; }
        /// <summary>
        /// When false, ID3 chunks are dropped from a rebuilt file, and a file that has one is
        /// always rebuilt rather than changed in place.
        /// </summary>
        public bool isId3Writeable { get; set; }
        
        /// <summary>
        /// Returns the chunk object itself, so changes made through it land in what Write saves.
        /// </summary>
        public iXmlChunk GetiXml
        {
            get { return this.ixml; }
        }

        /// <summary>
        /// Replaces the chunk that Write will save; a later Open overwrites it again.
        /// </summary>
        public void SetiXml( iXmlChunk value )
        {
            ixml = value;
        }

        /// <summary>
        /// Case-insensitive match on signature over chunkList, so it reflects the last Open and is
        /// false after Clear.
        /// </summary>
        public bool isBextExists
        {
            get{
                return chunkList.Exists( x => x.signature.ToLower() == "bext" );
            }
        }

        /// <summary>
        /// The compared signature keeps the trailing space of the four-character chunk id.
        /// </summary>
        public bool isId3Exists
        {
            get
            {
                return chunkList.Exists(x => x.signature.ToLower() == "id3 ");
            }
        }

        public bool isAxmlExists
        {
            get
            {
                return chunkList.Exists(x => x.signature.ToLower() == "axml");
            }
        }

        public bool isLocalCloud { get; set; }

        /// <summary>
        /// True when at least one rootfields bit is fully set in the mask; a mask of 0 gives false.
        /// For 0x0021 the first entry 0x0001 matches and the loop stops.
        /// </summary>
        private bool isRootField( ulong fields )
        {
            bool ret = false;
            for( int i = 0; i < rootfields.Length; i++ )
            {
                if( ( fields & rootfields[i] ) == rootfields[i] )
                {
                    ret = true;
                    break;
                }
            }
            return ret;
        }

        /// <summary>
        /// Same test over bwffields; for a mask of 0x800000000 alone the seventh entry matches.
        /// </summary>
        private bool isBWFField( ulong fields)
        {
            bool ret = false;
            for( int i = 0; i < bwffields.Length; i++ )
            {
                if( (fields & bwffields[i] ) == bwffields[i] )
                {
                    ret = true;
                    break;
                }
            }

            return ret;
        }

        /// <summary>
        /// Same test over stffields, used by the property that reports whether any of those fields
        /// is set.
        /// </summary>
        private bool isSteinbergField( ulong fields )
        {
            bool ret = false;
            for( int i = 0; i < stffields.Length; i++ )
            {
                if( ( fields & stffields[i] ) == stffields[i] )
                {
                    ret = true;
                    break;
                }
            }

            return ret;
        }

        public string FileName{
            get{ return fName; }
        }

        public ulong Fields
        {
            get { return this.fields; }
           
        }

        /// <summary>
        /// The bits that Open always sets are not in stffields, so this is true only when the
        /// file's iXML, a Fill method or SetSnapPoint supplied one of those values.
        /// </summary>
        public bool iXMLSteinbergExists{
            get{
                return isSteinbergField( fields );
            }
        }

        public List<Chunk> ChunkList
        {
            get { return chunkList; }
        }

        /// <summary>
        /// The list must exist before Clear runs, because Clear empties it.
        /// </summary>
        public iXMLTailWriter(bool _isLocalCloud)
        {
            this.chunkList = new List<Chunk>();

            isBextWriteable = isId3Writeable = true;

            Clear();
            this.isLocalCloud = _isLocalCloud;
        }
        /// <summary>
        /// Same as the other constructor with isLocalCloud set to false.
        /// </summary>
        public iXMLTailWriter()
        {
            this.chunkList = new List<Chunk>();

            isBextWriteable = isId3Writeable = true;

            Clear();
            this.isLocalCloud = false;
        }

        /// <summary>
        /// Resets the per-file state. ixml, wav, comm and the writeable flags keep their values;
        /// Open replaces ixml before anything reads it again.
        /// </summary>
        public void Clear()
        {
            fName = "";

            this.fields = 0;

            index = -1;
            this.last = false;

            exists = false;
            this.open = false;

            chunkList.Clear();
        }

        /// <summary>
        /// Returns false for a missing file, a path starting with "http", a name that is neither
        /// WAV nor AIFF, a file with at most one chunk, or a read error, which is logged and
        /// marked. On success every later call works against the parsed state.
        /// </summary>
        public bool Open(string fileName)
        {
            // Clear runs first, so a failed Open leaves open false even on an instance that held
            // another file before.
            Clear();

            if( !File.Exists(fileName) )
            {
                return false;
            }
            fName = fileName;

            // This test runs after File.Exists, so it only rejects existing paths whose text
            // begins with "http".
            if( fName.StartsWith("http") ) return false;

            bool isWav = Utils.isWaveFile(fName);
            bool isAiff = Utils.isAiffFile(fName);


            if( !isWav && !isAiff ) return false;

            bool IsBexExists = false;
            bool IsBWFFields = false;
            // Holds the file's BEXT chunk so that Open can copy it into the iXML BWF fields below;
            // with several BEXT chunks the last one seen is kept.
            BextChunk ibext = null;

            // Counts chunks as they are added, giving the index recorded for the iXML chunk.
            int ind = 0;

            // Default empty chunk, kept when the file has no iXML chunk.
            ixml = new iXmlChunk();


            int len;

            if( isWav )
            {
                WaveStreamReader reader = null;

                try {
                    using( reader = new WaveStreamReader(fName))
                    {
                        // len counts the reader's chunks before any of them are added to
                        // chunkList.
                        len = reader.chunkList.Count;

                        wav = Utils.WaveHeaderFill(reader);

                        foreach(Chunk chunk in reader.chunkList)
                        {
                            // Signatures compare case-insensitively; if several iXML chunks exist,
                            // the last one seen sets ixml and index.
                            if (chunk.signature.ToLower().CompareTo("ixml") == 0)
                            {
                                ixml = new iXmlChunk(chunk);
                                index = ind;
                                exists = true;
                            }
                            else if (chunk.signature.ToLower().CompareTo("bext") == 0)
                            {
                                IsBexExists = true;
                                ibext = new BextChunk(chunk);
                            }
                            else if ( chunk.signature.ToLower().CompareTo("data") == 0)
                            {                                
                                // The data chunk's length is replaced with reader.Length, which
                                // Append later uses to find where that chunk ends.
                                chunk.len = (int)reader.Length;
                            }

                            // Every chunk, including fmt and data, is kept in order, so
                            // chunkList[len - 1] is the file's final chunk.
                            chunkList.Add(chunk);
                            ind++;
                        }

                        // A file with one chunk or none is rejected; this return sits inside the
                        // using block, so the reader is still closed.
                        if (len <= 1)
                        {
                            return false;
                        }

                        // Example: five chunks with iXML at index 4 give last = true; iXML at
                        // index 2, or no iXML (index -1), leaves it false.
                        if (index + 1 == len)
                        {
                            last = true;
                        }
                    }
                }
                catch( Exception ex )
                {
                    Utils.LogWrite(LogEventType.Error, "iXMLTailWriter iXML: Read Error #2: " + ex.ToString());
                    Utils.SetMark("iXML: Read Error #2", true);
                    return false;
                }
                finally
                {
                    if( reader!=null)
                        reader.Close();
                }
               
                
            }
            else if( isAiff)
            {
                // AIFF is parsed by hand: a FORM header, the form type, then chunk headers whose
                // big-endian sizes Endian.SwapUInt32 converts.
                BinaryReader reader = null;

                long filesize = 0;

                try
                {

                    using (reader = new BinaryReader(new FileStream(fName, System.IO.FileMode.Open, System.IO.FileAccess.Read)))
                    {

                        filesize = reader.BaseStream.Length;
                        // The id is built from the bytes up to the first zero byte and then
                        // compared case-insensitively.
                        byte[] signature = reader.ReadBytes(4);

                        StringBuilder sb = new StringBuilder();
                        for (int j = 0; j < signature.Length; j++)
                        {
                            if (signature[j] == 0x00) break;
                            sb.Append(Convert.ToChar(signature[j]).ToString());
                        }
                        string sign = sb.ToString();

                        if (sign.ToUpper().CompareTo("FORM") != 0) return false;

                        uint len32 = reader.ReadUInt32();
                        uint len32_3 = Endian.SwapUInt32(len32);

                        signature = reader.ReadBytes(4);
                        sb = new StringBuilder();
                        for (int j = 0; j < signature.Length; j++)
                        {
                            if (signature[j] == 0x00) break;
                            sb.Append(Convert.ToChar(signature[j]).ToString());
                        }
                        sign = sb.ToString();
                        // Both AIFF and AIFC form types are accepted; anything else fails Open.
                        if (sign.ToUpper().CompareTo("AIFF") != 0 && sign.ToUpper().CompareTo("AIFC") != 0) return false;
                        bool isChunk = true;
                        uint size = 0;
                        // The loop ends only through its breaks: when the next header or a
                        // declared payload would reach past the end of the file.
                        do
                        {
                            // init keeps the header offset, which becomes the chunk position that
                            // Append and Replace seek to.
                            long seek = reader.BaseStream.Seek(0, System.IO.SeekOrigin.Current);
                            long init = seek;
                            if (seek >= filesize) break;
                            byte[] nameBytes = reader.ReadBytes(4);
                            seek += nameBytes.Length;
                            if (seek >= filesize) break;
                            sb = new StringBuilder();
                            for (int j = 0; j < nameBytes.Length; j++)
                            {
                                if (nameBytes[j] == 0x00) break;
                                sb.Append(Convert.ToChar(nameBytes[j]).ToString());
                            }
                            sign = sb.ToString();
                            // Sizes are stored big-endian while BinaryReader reads little-endian,
                            // hence the swap. Example: bytes 00 00 01 00 read as 0x00010000 and
                            // swap to 256.
                            uint size32 = reader.ReadUInt32();
                            size = Endian.SwapUInt32(size32);
                            seek += 4;
                            if (seek >= filesize) break;
                            // A chunk whose declared size runs past the end of the file ends the
                            // scan and is not recorded.
                            if (seek + size > filesize) break;
                            // A zero-size chunk is passed over without being added to chunkList,
                            // so it counts toward neither len nor ind.
                            if (size != 0)
                            {
                                byte[] data = reader.ReadBytes((int)size);
                                // Odd payloads are followed by a pad byte that size % 2 skips.
                                // Example: size 7 reads 7 bytes and seeks 1 more, while size 8
                                // seeks 0.
                                reader.BaseStream.Seek(size % 2, System.IO.SeekOrigin.Current);
                                Chunk chunk = new Chunk(init, sign, data);
                                if (chunk.signature.ToLower().CompareTo("ixml") == 0)
                                {
                                    ixml = new iXmlChunk(chunk);
                                    index = ind;
                                    exists = true;
                                }
                                else if (chunk.signature.ToLower().CompareTo("bext") == 0)
                                {
                                    IsBexExists = true;
                                    ibext = new BextChunk(chunk);
                                }
                                else if( chunk.signature.ToLower().CompareTo("comm") == 0)
                                {
                                    // The COMM chunk is kept for frequency.
                                    comm = new CommChunk( chunk );
                                }

                                chunkList.Add(chunk);
                                ind++;
                            }
                        } while (isChunk);

                        // Unlike the WAV path, len counts only the chunks kept, which leaves out
                        // zero-size ones.
                        len = chunkList.Count;
                        if (len <= 1)
                        {
                            return false;
                        }

                        if (index + 1 == len)
                        {
                            last = true;
                        }
                    }
                }
                catch( Exception ex )
                {
                    Utils.LogWrite(LogEventType.Error, "iXMLTailWriteriXML: Read Error #1: " + ex.ToString());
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
                throw new Exception(iXMLTailWriter.className + string.Format(".Open() implemented for WAV/AIFF files only!\r\n{0}", fName));
            }

            //Field Check
            if (exists)
            {
                //root
                if (ixml.NOTE != string.Empty) fields |= 0x0001;
                if (ixml.TIMECODE_RATE != string.Empty) fields |= 0x0002;
                if (ixml.TIMECODE_FLAG != string.Empty) fields |= 0x0004;
                if (ixml.PROJECT != string.Empty) fields |= 0x0008;
                if (ixml.TAPE != string.Empty) fields |= 0x0010;
                if( ixml.TAPE != string.Empty ) fields |= 0x0010;
                if (ixml.SCENE != string.Empty) fields |= 0x0020;

                //bwf
                if (ixml.BWF_Coding_History != string.Empty) { fields |= 0x0080; IsBWFFields = true; }
                // Each non-empty BWF value also sets IsBWFFields, which decides below whether BEXT
                // data is copied in. Example: only NOTE and BWF_Description filled give 0x0101 and
                // IsBWFFields = true.
                if (ixml.BWF_Description != string.Empty) { fields |= 0x0100; IsBWFFields = true; }
                if (ixml.BWF_Orig_Date != string.Empty) { fields |= 0x0200; IsBWFFields = true; }
                if (ixml.BWF_Orig_Time != string.Empty) { fields |= 0x0400; IsBWFFields = true; }
                if (ixml.BWF_Originator_Ref != string.Empty) { fields |= 0x0800; IsBWFFields = true; }
                if (ixml.BWF_Originator != string.Empty) { fields |= 0x1000; IsBWFFields = true; }
                //bwf
                if (ixml.BWF_TimeReferenceLow != string.Empty) { fields |= 0x1000000000; IsBWFFields = true; }
                if (ixml.BWF_TimeReferenceHigh != string.Empty) { fields |= 0x800000000; IsBWFFields = true; }
                if (ixml.BWF_File_Set_Total_Files != string.Empty) { fields |= 0x40000000000; IsBWFFields = true; }
                if (ixml.BWF_TrackList != string.Empty) { fields |= 0x200000000000; IsBWFFields = true; }

                //Steinberg
                if (ixml.MediaAlbum != string.Empty) fields |= 0x2000;
                // These bits match entries of stffields, which the property over that group tests.
                if (ixml.AudioCDName != string.Empty) fields |= 0x10000000;
                if (ixml.MediaComment != string.Empty) fields |= 0x20000000;
                if (ixml.AudioActor != string.Empty) fields |= 0x4000;
                if (ixml.MediaCategoryPost != string.Empty) fields |= 0x8000;
                if (ixml.MusicalCategory != string.Empty) fields |= 0x10000;
                if (ixml.MediaTrackNumber != string.Empty) fields |= 0x20000;
                if (ixml.MediaCompany != string.Empty) fields |= 0x40000;
                if (ixml.MediaLibraryName != string.Empty) fields |= 0x80000;
                if (ixml.MediaRecordingLocation != string.Empty) fields |= 0x100000;
                if (ixml.MediaTrackTitle != string.Empty) fields |= 0x200000;
                if (ixml.MediaArtist != string.Empty) fields |= 0x400000;
                if (ixml.AudioSoundEditor != string.Empty) fields |= 0x800000;
                if (ixml.MediaGenre != string.Empty) fields |= 0x1000000;
                if (ixml.AudioEpisode != string.Empty) fields |= 0x2000000;
                if (ixml.MediaRating != string.Empty) fields |= 0x4000000;
                if (ixml.AudioSyncpoint != string.Empty) fields |= 0x8000000;
                if (ixml.MediaLibraryManufacturerName != string.Empty) fields |= 0x40000000;
                if (ixml.SmfCopyRight != string.Empty) fields |= 0x80000000;
                if (ixml.AudioSoundMixer != string.Empty) fields |= 0x100000000;
                if (ixml.MusicalInstrument != string.Empty) fields |= 0x200000000;
                if (ixml.MediaRecordingMethod != string.Empty) fields |= 0x400000000;
                if (ixml.MusicalCharacter != string.Empty) fields |= 0x2000000000;
                if (ixml.MusicalTempo != string.Empty) fields |= 0x4000000000;
                if (ixml.MediaTemplateCategory != string.Empty) fields |= 0x8000000000;
                if (ixml.MusicalStyle != string.Empty) fields |= 0x10000000000;
                if (ixml.MediaLibrary != string.Empty) fields |= 0x80000000000;
                if (ixml.SmfSongName != string.Empty) fields |= 0x100000000000;
            }

            // When the file has a BEXT chunk and the iXML carries no BWF values, BWF_Add fills
            // them from that chunk; a file without iXML gets them in its new empty chunk.
            if( isBextExists && !IsBWFFields)
            {
                ixml.BWF_Add(ibext);
            }

            // These bits are set whatever the file holds, so a successful Open on a file with no
            // iXML values ends with fields = 0x1800001BBB.
            fields |= 0x0001;
            fields |= 0x0002;
            fields |= 0x0008;
            fields |= 0x0010;
            fields |= 0x0010;
            fields |= 0x0020;

            fields |= 0x0080;
            fields |= 0x0100;
            fields |= 0x0200;
            fields |= 0x0800;
            fields |= 0x1000;
            fields |= 0x1000000000;
            fields |= 0x800000000;

            // The coding history is stripped of surrounding whitespace on every Open.
            string bwf_coding_history = ixml.BWF_Coding_History.Trim();
            ixml.BWF_Coding_History = bwf_coding_history;

            // open is set only after every step above has succeeded.
            this.open = true;

            return true;
        }

        /// <summary>
        /// Returns -1 until Open succeeds; otherwise the rate from the WAV header or the AIFF COMM
        /// chunk, chosen again by file name.
        /// </summary>
        public long frequency()
        {
            long ret = -1;

            if (!open) return ret;

            if( Utils.isWaveFile( fName))
            {
                ret = wav.dwSampleRate;
            }
            else if( Utils.isAiffFile(fName) )
            {

                ret = (long)comm.sampleRate;
            }
            

            return ret;
        }

        /// <summary>
        /// Copies each non-empty detail value whose field name maps to an iXML parameter and ORs
        /// its bit into fields. Any exception, including lock on a null collection, returns false,
        /// and values already set stay set.
        /// </summary>
        public bool FillFromDetails(ObservableCollection<DetailPanelModel> detailsItem)
        {
            try
            {
                // The collection is locked for the whole loop, so other code that locks on it
                // cannot change it mid-copy.
                lock (detailsItem!)
                {
                    //iXML
                    foreach (DetailPanelModel dp in detailsItem!)
                    {
                        string key = dp.field;
                        string value = string.Empty;
                        if (dp.value != null)
                        {
                            // Values are converted with ToString; an empty result counts as no
                            // value and is skipped.
                            value = dp.value.ToString();
                        }
                        if (value != string.Empty)
                        {
                            // Example: field "Track Title" becomes "track_title" and maps to
                            // STMediaTrackTitle; a field not in the table gives NONE and is
                            // skipped.
                            ulong type = GetiXMLParameterType(key);
                            if (type != (ulong)iXMLParameterType.NONE)
                            {
                                fields |= type;
                                // The first failed set ends the copy with false.
                                if (!SetiXMLParameter((iXMLParameterType)type, value)) return false;
                            }
                        }
                    }
                }
            }
            catch { return false; }
            return true;
        }       

        /// <summary>
        /// Reads every mapped column from the Sound by its table key and sets the non-empty ones,
        /// then always overwrites BWFOriginator with a fixed name, so an "originator" column value
        /// never survives. Exceptions are not caught here, so one from GetValue or from the
        /// sync-point conversion reaches the caller.
        /// </summary>
        public bool FillFromSound( Sound sound )
        {
            foreach( string key in db2ixmlcolumns.Keys )
            {
                string fieldName = key;
                // GetValue is called twice; a null becomes an empty string and is skipped.
                string value = sound.GetValue(fieldName) == null? "": sound.GetValue(fieldName).ToString();
                if (value != "")
                {
                    // The key is already lower case with underscores, so this lookup always finds
                    // it.
                    ulong type = GetiXMLParameterType(key);
                    fields |= type;
                    bool res = SetiXMLParameter((iXMLParameterType)type, value);
                    if (!res)
                    {
                        // The error is shown to the user with the file name, and the remaining
                        // columns are not copied.
                        Utils.ShowInfoMessage(LogEventType.Error, iXMLTailWriter.className + string.Format(": Couldn't set iXML parameter {0} for file", fieldName), Path.GetFileName(fName));
                        return false;
                    }
                }

            }

            // This failure is logged rather than shown, unlike the column failure above.
            if (!SetiXMLParameter(iXMLParameterType.BWFOriginator, "ElveZo"))
            {
                Utils.LogWrite(LogEventType.Error, className + string.Format(": Couldn't set iXML parameter {0} for file", "originator"), Path.GetFileName(fName));
                return false;
            }
                return true;
        }


        /// <summary>
        /// Finds the entries in the shared selected-sounds list whose id matches and copies their
        /// mapped columns as FillFromSound does. Every match is processed, so with duplicate ids
        /// the last one wins; no match returns true with nothing changed. Exceptions are shown with
        /// the id and return false.
        /// </summary>
        public bool FillFromResults( long id )
        {
            try
            {
                for (int i = 0; i < ResultsViewModel.Instance.SelectedSounds.Count; i++)
                {
                    SoundViewModel item = ResultsViewModel.Instance.SelectedSounds[i];
                    if (item.id == id)
                    {
                        foreach (string key in db2ixmlcolumns.Keys)
                        {
                            string fieldName = key;
                            string value = item.GetValue(fieldName) == null ? "" : item.GetValue(fieldName).ToString();
                            if (value != "")
                            {
                                ulong type = GetiXMLParameterType(key);
                                fields |= type;
                                bool res = SetiXMLParameter((iXMLParameterType)type, value);
                                if (!res)
                                {
                                    Utils.ShowInfoMessage(LogEventType.Error, iXMLTailWriter.className + string.Format(": Couldn't set iXML parameter {0} for file", fieldName), Path.GetFileName(fName));
                                    return false;
                                }
                            }

                        }

                        // The originator is set once per matching item, after its columns.
                        if (!SetiXMLParameter(iXMLParameterType.BWFOriginator, "ElveZo"))
                        {
                            Utils.ShowInfoMessage(LogEventType.Error, iXMLTailWriter.className + string.Format(": Couldn't set iXML parameter {0} for file", "originator"), Path.GetFileName(fName));
                            return false;
                        }
                    }
                }
            }
            catch (Exception ex )
            {
                Utils.ShowInfoMessage(LogEventType.Error, className, "Couldn't fill iXML from database for id = " + id.ToString() + " " + ex.ToString());
                return false;
            }
            return true;
        }

        public bool FillFromDatabase( string fileName)
        {
            return true;
        }

        public bool FillFromRecord(Dictionary<string, string> record)
        {
            bool ret = false;
       
            return ret;
        }

        /// <summary>
        /// Marks the sync-point bit and stores the value through SetiXMLParameter, so the region,
        /// reverse and copy-processing rules there apply. Returns false when the file is not open
        /// or the value cannot be converted.
        /// </summary>
        public bool SetSnapPoint(string sync_point)
        {
            try
            {
                // The bit is set before the attempt, so it stays set even when the set fails.
                fields |= 0x8000000;
                bool res = SetiXMLParameter(iXMLParameterType.STAudioSyncpoint, sync_point);
                if (!res)
                {
                    return false;
                }
            }
            catch {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Static lookup from a column or display name to a parameter value: spaces become
        /// underscores and the result is lower-cased. Unknown names return NONE as ulong, and a
        /// null name throws.
        /// </summary>
        public static ulong GetiXMLParameterType( string columnName)
        {
            iXMLParameterType ret = iXMLParameterType.NONE;

            string field = columnName.Replace(" ", "_").ToLower();
            if( !db2ixmlcolumns.ContainsKey( field ) )
            {
                return (ulong)ret;
            }

            ret = db2ixmlcolumns[field];
            
            return (ulong)ret;
        }

        /// <summary>
        /// Returns the current value of one field whether or not its bit is set in fields, and an
        /// empty string when not open or for types with no case, such as NONE.
        /// </summary>
        public string GetiXMLParameter( iXMLParameterType type )
        {
            string ret = "";

            if (!open)
            {
                Utils.LogWrite(LogEventType.Error, "iXMLTailWriter: try to get iXML field for not opened file");
                return ret;
            }

            ulong field = this.fields & (ulong)type;
            switch (type)
            {
                case iXMLParameterType.NOTE:
                    ret = ixml.NOTE;
                    break;
                case iXMLParameterType.TIMECODE_RATE:
                    ret = ixml.TIMECODE_RATE;
                    break;
                case iXMLParameterType.TIMECODE_FLAG:
                    ret = ixml.TIMECODE_FLAG;
                    break;

                case iXMLParameterType.PROJECT:
                    ret = ixml.PROJECT;
                    break;
                case iXMLParameterType.TAPE:
                    ret = ixml.TAPE;
                    break;
                case iXMLParameterType.SCENE:
                    ret = ixml.SCENE;
                    break;
                case iXMLParameterType.TAKE:
                    ret = ixml.TAKE;
                    break;

                case iXMLParameterType.BWFCodingHistory:
                    ret = ixml.BWF_Coding_History;
                    break;
                case iXMLParameterType.BWFDescription:
                    ret = ixml.BWF_Description;
                    break;
                case iXMLParameterType.BWFOrigDate:
                    ret = ixml.BWF_Orig_Date;
                    break;
                case iXMLParameterType.BWFOrigTime:
                    ret = ixml.BWF_Orig_Time;
                    break;
                case iXMLParameterType.BWFTimeReferenceHigh:
                    ret = ixml.BWF_TimeReferenceHigh;
                    break;
                case iXMLParameterType.BWFTimeReferenceLow:
                    ret = ixml.BWF_TimeReferenceLow;
                    break;
                case iXMLParameterType.BWFOriginatorRef:
                    ret = ixml.BWF_Originator_Ref;
                    break;
                case iXMLParameterType.BWFOriginator:
                    ret = ixml.BWF_Originator;
                    break;
                case iXMLParameterType.BWFUmid:
                    ret = ixml.BWF_Umid;
                    break;

                case iXMLParameterType.STMediaAlbum:
                    ret = ixml.MediaAlbum;
                    break;
                case iXMLParameterType.STAudioCDName:
                    ret = ixml.AudioCDName;
                    break;
                case iXMLParameterType.STMediaComment:
                    ret = ixml.MediaComment;
                    break;
                case iXMLParameterType.STAudioActor:
                    ret = ixml.AudioActor;
                    break;
                case iXMLParameterType.STMediaCategoryPost:
                    ret = ixml.MediaCategoryPost;
                    break;
                case iXMLParameterType.STMusicalCategory:
                    ret = ixml.MusicalCategory;
                    break;
                case iXMLParameterType.STMediaTrackNumber:
                    ret = ixml.MediaTrackNumber;
                    break;
                case iXMLParameterType.STMediaCompany:
                    ret = ixml.MediaCompany;
                    break;
                case iXMLParameterType.STMediaLibraryName:
                    ret = ixml.MediaLibraryName;
                    break;
                case iXMLParameterType.STMediaRecordingLocation:
                    ret = ixml.MediaRecordingLocation;
                    break;
                case iXMLParameterType.STMediaTrackTitle:
                    ret = ixml.MediaTrackTitle;
                    break;
                case iXMLParameterType.STMediaArtist:
                    ret = ixml.MediaArtist;
                    break;
                case iXMLParameterType.STAudioSoundEditor:
                    ret = ixml.AudioSoundEditor;
                    break;
                case iXMLParameterType.STMediaGenre:
                    ret = ixml.MediaGenre;
                    break;
                case iXMLParameterType.STAudioEpisode:
                    ret = ixml.AudioEpisode;
                    break;
                case iXMLParameterType.STMediaRating:
                    ret = ixml.MediaRating;
                    break;
                case iXMLParameterType.STAudioSyncpoint:
                    ret = ixml.AudioSyncpoint;
                    break;
                case iXMLParameterType.STMediaLibraryManufacturerName:
                    ret = ixml.MediaLibraryManufacturerName;
                    break;
                case iXMLParameterType.STSmfCopyRight:
                    ret = ixml.SmfCopyRight;
                    break;
                case iXMLParameterType.STAudioSoundMixer:
                    ret = ixml.AudioSoundMixer;
                    break;
                case iXMLParameterType.STMusicalInstrument:
                    ret = ixml.MusicalInstrument;
                    break;
                case iXMLParameterType.STMediaRecordingMethod:
                    ret = ixml.MediaRecordingMethod;
                    break;
                case iXMLParameterType.STMusicalCharacter:
                    ret = ixml.MusicalCharacter;
                    break;
                case iXMLParameterType.STMusicalTempo:
                    ret = ixml.MusicalTempo;
                    break;
                case iXMLParameterType.STMediaTemplateCategory:
                    ret = ixml.MediaTemplateCategory;
                    break;
                case iXMLParameterType.STMusicalStyle:
                    ret = ixml.MusicalStyle;
                    break;
                case iXMLParameterType.BWFFileSetTotalFiles:
                    ret = ixml.BWF_File_Set_Total_Files;
                    break;
                case iXMLParameterType.STMediaLibrary:
                    ret = ixml.MediaLibrary;
                    break;
                case iXMLParameterType.STSmfSongName:
                    ret = ixml.SmfSongName;
                    break;
                case iXMLParameterType.BWFTrackList:
                    ret = ixml.BWF_TrackList;
                    break;
                default:
                    break;
            }

            return ret;
        }

        /// <summary>
        /// Stores the value into the matching ixml field. Returns false only when not open, and
        /// true for every type, including ones with no case; only the sync point is transformed.
        /// </summary>
        public bool SetiXMLParameter(iXMLParameterType type, string value)
        {
            if (!open)
            {
                Utils.LogWrite(LogEventType.Error, "iXMLTailWriter: try to set iXML field for not opened file");
                return false;
            }

            ulong field = this.fields & (ulong)type;
            switch( type )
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
                    // Region mode or reversed playback stores a sync point of 0 and ignores the
                    // given value.
                    if( MainWindowViewModel.Instance.isRegion() || MainWindowViewModel.Instance.IsReversed)
                    {
                        ixml.AudioSyncpoint = 0.ToString();
                        break;
                    }
                    // During copy processing the value is rescaled from the source rate to the
                    // transfer rate and then by the pitch-adjusted rate. A value that is not an
                    // integer makes Convert.ToInt32 throw.
                    if (MainWindowViewModel.Instance.IsCopyProcessing)
                    {
                        double AudioSyncpoint = Convert.ToInt32(value);
                        // The rate is taken from the front of the queue and put back at the end,
                        // so the queue keeps its contents but rotates one place per call, and
                        // successive calls read successive rates.
                        long initSampleRate = MainWindowViewModel.Instance.sampleRateToSpot.Dequeue();

                        int transferSampleRate = MainWindowViewModel.Instance.GetTransferSampleRate((int)initSampleRate);
                        // Example: 1000 samples at 44100 Hz with a 48000 Hz transfer rate give
                        // coeff1 ≈ 1.0884 and a value of about 1088.4.
                        double coeff1 = (double)transferSampleRate / (double)initSampleRate;
                        MainWindowViewModel.Instance.sampleRateToSpot.Enqueue(initSampleRate);
                        AudioSyncpoint *= coeff1;

                        float realSampleRate = MainWindowViewModel.Instance.calcRealFreqFromPitchSliderValue(
                            initSampleRate,
                            (float)PitchSliderViewModel.Instance.sliderPitch);
                        // If the pitch setting gives a real rate of 44100, coeff2 is 1 and
                        // rounding yields 1088; a lower real rate raises the result in proportion.
                        double coeff2 = (double)initSampleRate / (double)realSampleRate;
                        AudioSyncpoint = coeff2 * AudioSyncpoint;

                        AudioSyncpoint = Math.Round(AudioSyncpoint);

                        value = AudioSyncpoint.ToString();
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
                case iXMLParameterType.BWFFileSetTotalFiles:
                    ixml.BWF_File_Set_Total_Files = value;
                    break;
                case iXMLParameterType.STMediaLibrary:
                    ixml.MediaLibrary = value;
                    break;
                case iXMLParameterType.STSmfSongName:
                    ixml.SmfSongName = value;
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
        /// Writes the companion field of an album or company value: STMediaAlbum goes to
        /// STAudioCDName and STMediaCompany to STMediaLibraryManufacturerName, and the named field
        /// itself is not changed. Other types, or a name that is neither WAV nor AIFF, return
        /// false.
        /// </summary>
        public bool SetiXMLSTMediaAlbumOrCompany(iXMLParameterType iXMLField, string newValue)
        {
            bool ret = false;
            if (!Utils.isWaveFile(fName) && !Utils.isAiffFile(fName)) return ret;

            switch (iXMLField)
            {
                case iXMLParameterType.STMediaAlbum:
                    ret = SetiXMLParameter(iXMLParameterType.STAudioCDName, newValue);
                    break;
                case iXMLParameterType.STMediaCompany:
                    ret = SetiXMLParameter(iXMLParameterType.STMediaLibraryManufacturerName, newValue);
                    break;
                default:
                    break;
            } 

            return ret;
        }

        /// <summary>
        /// Adds an iXML chunk after the last chunk in place, without rewriting the rest of the
        /// file, then updates the container size at offset 4. Any exception marks the failure and
        /// returns false.
        /// </summary>
        private bool Append()
        {
            int len = chunkList.Count;

            // A successful Open leaves at least two entries in chunkList, so the last index is
            // valid.
            Chunk chunk = chunkList[len - 1];

            //align in bytes
            int align = 2;
            if( Utils.isWaveFile(fName))
            {
                // WAV alignment is the block align rounded up to even: 3 gives 4 and 4 stays 4.
                // AIFF keeps 2.
                align = wav.wBlockAlign % 2 != 0 ? (int)(wav.wBlockAlign + 1) : (int)wav.wBlockAlign;
            }
            
            // IsLE is true for AIFF; those branches swap values to big-endian byte order and write
            // the chunk header by hand.
            bool IsLE = Utils.isAiffFile(fName) ? true : false;

            FileStream fs = null;
            BinaryWriter w = null;
            try
            {
                long size = 0;

                // pos is where the last chunk ends: its header offset plus 8 header bytes plus its
                // length. Anything in the file past it is cut off below.
                long pos = (chunk.position) + 8 + (long)(chunk.len);

                using (fs = new FileStream(fName, System.IO.FileMode.Open, System.IO.FileAccess.ReadWrite, System.IO.FileShare.Read))
                {
                    // size is the current file length.
                    size = fs.Seek(0, System.IO.SeekOrigin.End);

                    if (pos < size)
                    {
                        fs.SetLength(pos);
                    }

                    fs.Seek(0, System.IO.SeekOrigin.End);


                    using (w = new BinaryWriter(fs))
                    {

                        // When the last chunk's length is not a multiple of align, zero padding is
                        // written and its size field is rewritten to include it. Example: length
                        // 10 with align 4 adds 2 bytes and stores 12.
                        if (chunk.len % align > 0)
                        {
                            int add = align - (chunk.len % align);
                            byte[] add_bytes = new byte[add];
                            for (int i = 0; i < add; i++)
                            {
                                add_bytes[i] = 0;
                            }

                            int res2 = chunk.len + add;

                            // Seeks back to the last chunk's size field, writes the padded length,
                            // then returns to the end for the padding bytes.
                            w.Seek((int)chunk.position + 4, SeekOrigin.Begin);//size position
                            if (IsLE)
                            {
                                w.Write(Endian.SwapUInt32((uint)res2));
                            }
                            else
                            {
                                // The WAV path writes the int directly, which BinaryWriter stores
                                // little-endian.
                                w.Write(res2);
                            }
                            w.Seek(0, SeekOrigin.End);//to the last position

                            w.Write(add_bytes);
                        }

                        // The iXML chunk is aligned to the same unit before its header and data
                        // are written.
                        ixml.aligment = align;
                        ixml.Align(0);

                        if (IsLE)
                        {
                            var ixmlSignature = new byte[] { 0x69, 0x58, 0x4D, 0x4C };

                            UInt32 val = Endian.SwapUInt32((uint)ixml.len);
                            w.Write(ixmlSignature);
                            w.Write(val);
                            w.Write(ixml.data);
                        }
                        else
                        {
                            // For WAV the chunk writes its own header and data through Save.
                            ixml.Save(w);
                        }

                        // The RIFF or FORM size is the file length minus its 8-byte header: a
                        // 1000-byte file stores 992.
                        size = w.Seek(0, SeekOrigin.End);
                        w.Seek(4, System.IO.SeekOrigin.Begin);
                        if (IsLE)
                        {
                            w.Write(Endian.SwapUInt32((uint)(size - 8)));
                        }
                        else
                        {
                            w.Write((uint)(size - 8));
                        }
                    }
                }

            }
            catch
            {
                Utils.SetMark("iXML: Couldn't Append.", true );
                return false;
            }
            finally
            {
                if (fs != null)
                {
                    fs.Close();
                }
                if (w != null)
                {
                    w.Close();
                }
            }

            return true;
        }


        /// <summary>
        /// Used when the iXML chunk is the final chunk: the file is truncated at that chunk's
        /// header and a fresh iXML chunk is written in its place, so its length may differ from the
        /// old one. The container size is then updated as in Append, and any exception returns
        /// false.
        /// </summary>
        private bool Replace()
        {
            int len = chunkList.Count;

            // With last set, this entry is the iXML chunk being replaced.
            Chunk chunk = chunkList[len - 1];
            //align in bytes
            int align = 2;
            if (Utils.isWaveFile(fName))
            {
                align = wav.wBlockAlign % 2 != 0 ? (int)(wav.wBlockAlign + 1) : (int)wav.wBlockAlign;
            }
            bool IsLE = Utils.isAiffFile(fName) ? true : false;

            FileStream fs = null;
            BinaryWriter w = null;
            try
            {
                long size = 0;

                using (fs = new FileStream(fName, System.IO.FileMode.Open, System.IO.FileAccess.ReadWrite, System.IO.FileShare.Read))
                {
                    // Cutting at the header offset removes the old chunk entirely; whatever
                    // precedes it stays as it was.
                    fs.SetLength(chunk.position);

                    using (w = new BinaryWriter(fs))
                    {


                        ixml.aligment = align;
                        ixml.Align(0);
                        w.Seek(0, SeekOrigin.End);//to the last position

                        if (IsLE)
                        {
                            var ixmlSignature = new byte[] { 0x69, 0x58, 0x4D, 0x4C };

                            UInt32 val = Endian.SwapUInt32((uint)ixml.len);
                            w.Write(ixmlSignature);
                            w.Write(val);
                            w.Write(ixml.data);
                        }
                        else
                        {
                            ixml.Save(w);
                        }

                        size = w.Seek(0, SeekOrigin.End);
                        w.Seek(4, System.IO.SeekOrigin.Begin);
                        if (IsLE)
                        {
                            w.Write(Endian.SwapUInt32((uint)(size - 8)));
                        }
                        else
                        {
                            w.Write((uint)(size - 8));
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
                {
                    fs.Close();
                }
                if (w != null)
                {
                    w.Close();
                }
            }

            return true;
        }

        /// <summary>
        /// Saves the iXML chunk. A name that is neither WAV nor AIFF returns true with nothing
        /// written, and a file not opened returns false. A missing iXML chunk is appended, a final
        /// one is replaced, and in every other case, including when a BEXT or ID3 chunk must be
        /// dropped, the file is rebuilt through a temporary copy.
        /// </summary>
        public bool Write()
        {
            if( !Utils.isWaveFile(fName) && !Utils.isAiffFile(fName) ) return true;
            

            if (!open) return false;

            try
            {
                // A read-only file is made writable first; failure to change the attribute is
                // logged and returns false.
                FileInfo fileInf = new FileInfo(fName);
                if (fileInf.IsReadOnly)
                {
                    fileInf.IsReadOnly = false;
                }
            }
            catch ( Exception ex )
            {
                Utils.LogWrite(LogEventType.Error, className + string.Format(": Couldn't set writable attribute for file {0}\n{1}", Path.GetFileName(fName), ex.ToString()));
                return false;
            }

            bool isAiff = Utils.isAiffFile(fName) ? true : false;

            // The in-place paths are taken only when no BEXT or ID3 chunk would need dropping,
            // because its flag allows writing it or the file has none; otherwise control falls
            // through to the rebuild.
            if (!exists)
            {
                if( isBextWriteable || !isBextExists )
                {
                    if( isId3Writeable || !isId3Exists )
                    {
                        return Append();
                    }
                }
            }
            else if( last )
            {

                if (isBextWriteable || !isBextExists)
                {
                    if (isId3Writeable || !isId3Exists)
                    {
                        return Replace();
                    }
                }
            }

            BinaryWriter tagwriter = null;

            // The temporary file keeps the source type's extension.
            string TmpFileName = (isAiff == true) ?
                    Path.ChangeExtension(Utils.GetTempFileName(), ".aif") :
                    Path.ChangeExtension(Utils.GetTempFileName(), ".wav");
            if (!isAiff)
            {
                DateTime dtPreset = DateTime.Now;

                // Position returned when the data header is written, passed at the end so the
                // stored lengths can be patched after the copy.
                int dataHeaderFilePosition = 0;
                // Sums length plus 8 for every chunk written besides the header and data: BEXT,
                // AXML, other copied chunks and the new iXML.
                int oldBextLength = 0;

                WaveStreamReader reader = null;

                try
                {
                    using (tagwriter = new BinaryWriter(File.Open(TmpFileName, FileMode.Create)))
                    {
                        using (reader = new WaveStreamReader(fName))
                        {
                            BextChunk xbext = null;
                            AxmlChunk xAxml = null;
                            // The first pass only collects BEXT and AXML so both can be
                            // written right after the header. The loop stops as soon as both are
                            // found.
                            foreach (Chunk chunk in reader.chunkList)
                            {
                                if (chunk.signature.ToLower().CompareTo("bext") == 0)
                                {
                                    xbext = new BextChunk(chunk);
                                }
                                else if (chunk.signature.ToLower().CompareTo("axml") == 0)
                                {
                                    xAxml = new AxmlChunk(chunk);
                                }

                                if (xAxml != null && xbext != null)
                                {
                                    break;
                                }
                            }

                            if (xbext == null)
                            {
                                // Without a source BEXT an empty one is made, so the rebuilt file
                                // gets a BEXT chunk whenever isBextWriteable is true.
                                xbext = new BextChunk();
                            }

                            // The header is read again from the source, and its block align sets
                            // the alignment for every chunk written.
                            wav = Utils.WaveHeaderFill(reader);
                            int align = (int)(wav.wBlockAlign % 2 != 0 ? wav.wBlockAlign + 1 : wav.wBlockAlign);
                            xbext.aligment = align;
                            xbext.Align(0);
                            if (xAxml != null)
                            {
                                xAxml.aligment = align;
                                xAxml.Align(0);
                            }
                            // The header goes first; then BEXT, AXML, the remaining source chunks
                            // with data at its original place among them, and the new iXML last.
                            Utils.WaveHeaderdWrite(tagwriter, wav);

                            if (isBextWriteable)
                            {
                                // The BEXT chunk is written right after the header. Its aligned
                                // length is counted in oldBextLength.
                                xbext.Save(tagwriter);
                                oldBextLength += xbext.len + 8;
                            }
                            // The AXML follows it, and its length is counted the same way.
                            if (xAxml != null)
                            {
                                xAxml.Save(tagwriter);
                                oldBextLength += xAxml.len + 8;
                            }
                            // dataSize counts the copied data bytes plus any pad byte.
                            uint dataSize = 0;
                            foreach (Chunk chunk in reader.chunkList)
                            {

                                // Source BEXT chunks are not copied here because the BEXT was
                                // already written above. Their length does not count toward the
                                // RIFF size.
                                if (chunk.signature.ToLower().CompareTo("bext") == 0)
                                {
                                    continue;
                                }

                                // Source AXML chunks were written above, and fmt is already part
                                // of the written header.
                                if (chunk.signature.ToLower().CompareTo("axml") == 0 || chunk.signature.ToLower().CompareTo("fmt ") == 0)
                                {
                                    continue;
                                }
                                else if (chunk.signature.ToLower().CompareTo("data") == 0)
                                {
                                    // Utils.DataHeaderdWrite writes the data header and returns
                                    // the position later passed to WaveDataHeaderLengthdWrite; the
                                    // loop then copies what reader.Read returns in READ_SIZE
                                    // blocks.
                                    dataHeaderFilePosition = Utils.DataHeaderdWrite(tagwriter, wav);
                                    byte[] buffer = new byte[READ_SIZE];
                                    int bytesRead;
                                    var bytesToRead = READ_SIZE;
                                    while ((bytesRead = reader.Read(buffer, 0, bytesToRead)) > 0)
                                    {
                                        tagwriter.Write(buffer, 0, bytesRead);
                                        dataSize += Convert.ToUInt32(bytesRead);
                                    }
                                    // An odd data size gets one pad byte, and dataSize includes
                                    // it: 1001 bytes become 1002.
                                    if (dataSize % 2 != 0)
                                    {
                                        Byte add = 0;
                                        tagwriter.Write(add);
                                        dataSize++;
                                    }
                                }
                                else if (chunk.signature.ToLower().CompareTo("ixml") != 0)
                                {
                                    // Source iXML chunks are not copied because the edited one is
                                    // written last; ID3 is dropped only when not writeable.
                                    if (chunk.signature.ToLower().CompareTo("id3 ") == 0 && isId3Writeable == false)
                                    {
                                        continue;
                                    }

                                    // Other chunks are padded to the WAV alignment before saving,
                                    // and their aligned length plus 8 goes into oldBextLength.
                                    chunk.Align(align);
                                    chunk.Save(tagwriter);
                                    oldBextLength += chunk.len + 8;
                                }
                            }

                            // The reader is closed and cleared here, so the later close calls skip
                            // it and the source file is released before it is deleted.
                            reader.Close();
                            reader = null;

                            //align
                            ixml.Align(align);
                            // Saved after every source chunk, so the edited iXML is the last chunk
                            // of the rebuilt file.
                            ixml.Save(tagwriter);


                            oldBextLength += ixml.len + 8;

                            // An fmt extension adds cbSize plus its 2-byte size field to the RIFF
                            // size.
                            int fmtChunkLen = wav.cbSize;
                            if (fmtChunkLen > 0)
                            {
                                fmtChunkLen += 2;//compression code (2 bytes)
                            }
                            // The RIFF size passed here is dataSize plus 36 (44 - 8), plus the
                            // lengths of all other written chunks and any fmt extension. Example:
                            // 1000 data bytes, 700 bytes of other chunks and cbSize 0 give 1736;
                            // cbSize 22 adds 24 more.
                            Utils.WaveDataHeaderLengthdWrite(tagwriter, (uint)(dataSize + 44 - 8 + oldBextLength + fmtChunkLen), dataSize,
                                                                    dataHeaderFilePosition);
                        }

                        // tagwriter is closed and cleared before the move, so the temporary file
                        // is released and the finally block does not close it again.
                        tagwriter.Close();
                        tagwriter = null;
                    }

                    if (reader != null)
                    {
                        reader.Close();
                    }

                    // The original file is deleted before the move, because File.Move does not
                    // overwrite an existing target. If the move fails, only the temporary copy is
                    // left, and the finally block keeps it.
                    File.Delete(fName);
                    File.Move(TmpFileName, fName);
                }
                catch (Exception ex)
                {
                    Utils.LogWrite(LogEventType.Warning, "iXMLTailWriter: Couldn't add iXML to file" + Path.GetFileName(fName) + "\n" + ex.ToString());
                    return false;
                }
                finally
                {
                    if (reader != null)
                    {
                        reader.Close();
                    }
                    if (tagwriter != null)
                    {
                        tagwriter.Close();
                    }
                    // The temporary file is removed only while the original still exists. After a
                    // successful move it no longer exists, so this only cleans up after failures.
                    if (File.Exists(TmpFileName) && File.Exists(fName))
                    {
                        try
                        {
                            File.Delete(TmpFileName);
                        }
                        catch ( Exception ex )
                        {
                            Utils.LogWrite(LogEventType.Warning, "iXMLTailWriter: Couldn't delete temp. file " + TmpFileName + "\n" + ex.ToString());
                        }
                    }
                }
            }
            else
            {
                // AIFF is rebuilt by copying chunks one by one in source order, dropping the old
                // iXML and AXML chunks, and BEXT or ID3 when not writeable, then adding the iXML
                // chunk at the end.
                BinaryReader reader = null;

                long filesize = 0;

                // AIFF chunks are aligned to 2 bytes.
                int align = 2;
                try
                {
                    tagwriter = new BinaryWriter(File.Open(TmpFileName, FileMode.Create));

                    using (reader = new BinaryReader(new FileStream(fName, System.IO.FileMode.Open, System.IO.FileAccess.Read)))
                    {
                        filesize = reader.BaseStream.Length;
                        byte[] signature = reader.ReadBytes(4);

                        StringBuilder sb = new StringBuilder();
                        for (int j = 0; j < signature.Length; j++)
                        {
                            if (signature[j] == 0x00) break;
                            sb.Append(Convert.ToChar(signature[j]).ToString());
                        }
                        string sign = sb.ToString();

                        // This return, and the one for a wrong form type, closes the temporary
                        // writer in the finally block, which then deletes the temporary file and
                        // leaves the original untouched.
                        if (sign.ToUpper().CompareTo("FORM") != 0) return false;

                        uint len32 = reader.ReadUInt32();
                        uint len32_3 = Endian.SwapUInt32(len32);
                        tagwriter.Write(signature);
                        // The original FORM size is copied as read; it is overwritten once the new
                        // length is known.
                        tagwriter.Write(len32);

                        signature = reader.ReadBytes(4);
                        sb = new StringBuilder();
                        for (int j = 0; j < signature.Length; j++)
                        {
                            if (signature[j] == 0x00) break;
                            sb.Append(Convert.ToChar(signature[j]).ToString());
                        }
                        sign = sb.ToString();
                        if (sign.ToUpper().CompareTo("AIFF") != 0 && sign.ToUpper().CompareTo("AIFC") != 0) return false;

                        tagwriter.Write(signature);
                        bool isChunk = true;
                        uint size = 0;

                        do
                        {
                            long seek = reader.BaseStream.Seek(0, System.IO.SeekOrigin.Current);
                            if (seek >= filesize) break;
                            byte[] nameBytes = reader.ReadBytes(4);
                            seek += nameBytes.Length;
                            if (seek >= filesize) break;
                            sb = new StringBuilder();
                            for (int j = 0; j < nameBytes.Length; j++)
                            {
                                if (nameBytes[j] == 0x00) break;
                                sb.Append(Convert.ToChar(nameBytes[j]).ToString());
                            }
                            sign = sb.ToString();
                            uint size32 = reader.ReadUInt32();
                            size = Endian.SwapUInt32(size32);

                            seek += 4;
                            if (seek >= filesize) break;
                            if (seek + size > filesize) break;

                            // res is the pad needed after the payload: size 7 gives 1, while size
                            // 8 gives 2 - 0 = 2, which the next test turns into 0.
                            int res = align - (int)size % align;
                            if (res == align)
                            {
                                res = 0;
                            }
                            byte[] align_bytes = new byte[res];
                            for (int i = 0; i < res; i++)
                            {
                                align_bytes[i] = 0x00;
                            }

                            // SSND, and any other chunk over 4 MB that the last branch would
                            // keep, is streamed in blocks instead of being read whole, so large
                            // data is never held in memory.
                            if (sign.ToUpper().CompareTo("SSND") == 0 || (size > 1024 * 1024 * 4 &&
                                sign.ToUpper().CompareTo("IXML") != 0 && sign.ToUpper().CompareTo("AXML") != 0 &&
                                (sign.ToUpper().CompareTo("BEXT") != 0 || isBextWriteable) &&
                                (sign.ToUpper().CompareTo("ID3 ") != 0 || isId3Writeable)))
                            {
                                // For an odd length the stored size is raised by the pad byte, so
                                // the header matches the padded payload.
                                if (res == 1)
                                {
                                    size32 = Endian.SwapUInt32(size + (uint)res);
                                }

                                tagwriter.Write(nameBytes);
                                // Unless the padding changed it, size32 still holds the bytes as
                                // read, so writing it back reproduces the big-endian field.
                                tagwriter.Write(size32);



                                int bytesRead;

                                int bytesToRead = READ_SIZE;

                                uint readenDataSize = 0;

                                byte[] buffer = new byte[READ_SIZE];

                                // The first block is READ_SIZE or the whole payload if smaller,
                                // and each later block is capped by what remains, so reading stops
                                // at the payload end. Example: 500000 bytes are read as 196608,
                                // 196608 and 106784.
                                bytesToRead = size - bytesToRead > 0 ? bytesToRead : (int)size;
                                while ((bytesRead = reader.Read(buffer, 0, bytesToRead)) > 0)
                                {
                                    tagwriter.Write(buffer, 0, bytesRead);

                                    readenDataSize += (uint)bytesRead;
                                    if (readenDataSize >= size)
                                    {
                                        break;
                                    }
                                    else
                                    {
                                        bytesToRead = (size - readenDataSize) >= bytesToRead ? bytesToRead : (int)(size - readenDataSize);
                                    }
                                }
                                // The source pad byte is skipped and a zero pad is written in its
                                // place.
                                reader.BaseStream.Seek(res, SeekOrigin.Current);

                                if (res == 1)
                                {
                                    size += (uint)res;
                                }
                                tagwriter.Write(align_bytes);
                            }
                            else if (size > 1024 * 1024 * 4)//4 Mb
                            {
                                // A chunk this large that is dropped (see below) is passed over.
                                reader.BaseStream.Seek(size + res, SeekOrigin.Current);
                            }
                            else
                            {
                                byte[] data = reader.ReadBytes((int)size);
                                reader.BaseStream.Seek(res, SeekOrigin.Current);
                                // Chunks dropped here have already been read, so the stream
                                // already sits at the next header.
                                if (sign.ToUpper().CompareTo("IXML") == 0)
                                {
                                    continue;
                                }
                                else if (sign.ToUpper().CompareTo("BEXT") == 0 && isBextWriteable == false)
                                {
                                    continue;
                                }
                                if (sign.ToUpper().CompareTo("ID3 ") == 0 && isId3Writeable == false)
                                {
                                    continue;
                                }
                                else if (sign.ToUpper().CompareTo("AXML") == 0)
                                {
                                    continue;
                                }

                                // An odd payload's size field is rewritten to include the pad, as
                                // in the streaming branch.
                                if (res == 1)
                                {
                                    size += (uint)res;
                                    size32 = Endian.SwapUInt32(size);
                                }
                                tagwriter.Write(nameBytes);
                                tagwriter.Write(size32);
                                tagwriter.Write(data);
                                tagwriter.Write(align_bytes);
                            }

                            // seek advances past the payload; reaching the file length ends the
                            // loop. Dropped chunks continue without this step, and the next pass
                            // takes the position from the stream.
                            seek += size;
                            if (seek >= filesize)
                            {
                                isChunk = false;
                            }
                        } while (isChunk);

                        reader.Close();
                    }

                    // The iXML length is rounded up to even: 301 becomes 302, with one pad byte
                    // written after the data.
                    int axmlLen = ixml.len;
                    int axmlAlign = axmlLen % 2;
                    if (axmlAlign != 0)
                    {
                        axmlLen += 1;
                    }

                    // The chunk id is written from the first four characters of ixml.signature,
                    // one byte each.
                    StringBuilder str_sb = new StringBuilder(ixml.signature);
                    for (int i = 0; i < 4; i++)
                    {
                        tagwriter.Write(Convert.ToByte(str_sb[i]));
                    }
                    // The length is stored big-endian, as in the other AIFF headers.
                    tagwriter.Write(Endian.SwapUInt32((uint)axmlLen));
                    tagwriter.Write(ixml.data);
                    if (axmlAlign != 0)
                    {
                        Byte a = 0x00;
                        tagwriter.Write(a);
                    }

                    // The FORM size is the new file length minus its 8-byte header.
                    uint result_len = (uint)tagwriter.Seek(0, SeekOrigin.End);
                    result_len -= 8;
                    tagwriter.Seek(4, SeekOrigin.Begin);
                    tagwriter.Write(Endian.SwapUInt32(result_len));

                    tagwriter.Close();
                    tagwriter = null;

                    if (reader != null)
                    {
                        reader.Close();
                    }

                    // The original is replaced through delete and then move. If the move fails,
                    // the finally block keeps the temporary copy.
                    File.Delete(fName);
                    File.Move(TmpFileName, fName);
                }
                catch
                {
                    return false;
                }
                finally
                {
                    if (reader != null)
                    {
                        reader.Close();
                    }
                    if (tagwriter != null)
                    {
                        tagwriter.Close();
                    }
                    if (File.Exists(TmpFileName) && File.Exists(fName))
                    {
                        try
                        {
                            File.Delete(TmpFileName);
                        }
                        catch ( Exception ex )
                        {
                            Utils.LogWrite(LogEventType.Warning, "iXMLTailWriter: Couldn't delete temporary file " + TmpFileName + "\n" + ex.Message);
                        }
                    }
                }
            }
            
            return true;
        }

        /// <summary>
        /// Only resets state through Clear; the other methods open and close their streams
        /// themselves, so no file is held between calls.
        /// </summary>
        public void Close()
        {
            Clear();
        }

        /// <summary>
        /// Explicit interface implementation, so a using block ends with Close.
        /// </summary>
        void IDisposable.Dispose()
        {
            this.Close();      
        }

        /// <summary>
        /// Group masks for the tests above; each entry is a single bit of the fields mask.
        /// </summary>
        private static ulong[] rootfields = new ulong[]
        {
            0x0001, 0x0002, 0x0004, 0x0008, 0x0010, 0x0020, 0x0040
        };

        /// <summary>
        /// Bits counted as BWF values by the BWF group test.
        /// </summary>
        private static ulong[] bwffields = new ulong[]
        {
            0x0080, 0x0100, 0x0200, 0x0400, 0x0800, 0x1000,
            0x800000000, 0x1000000000, 0x20000000000, 0x200000000000
        };

        /// <summary>
        /// Bits of the ST parameters recorded by Open and tested by the stffields group check.
        /// </summary>
        private static ulong[] stffields = new ulong[]
        {
            0x2000, 0x4000, 0x8000, 0x10000, 0x20000, 0x40000, 0x80000,
            0x100000, 0x200000, 0x400000, 0x800000, 0x1000000, 0x2000000,
            0x4000000, 0x8000000, 0x10000000, 0x20000000, 0x40000000,
            0x80000000, 0x100000000, 0x200000000, 0x400000000,
            0x2000000000, 0x4000000000, 0x8000000000, 0x10000000000,
            0x80000000000, 0x100000000000
        };

        /// <summary>
        /// Maps lower-case column names with underscores to iXML parameters. FillFromSound and
        /// FillFromResults walk its keys in order, and GetiXMLParameterType uses it for single
        /// lookups.
        /// </summary>
        private static Dictionary<string, iXMLParameterType> db2ixmlcolumns = new Dictionary<string, iXMLParameterType>()
        {
            { "notes", iXMLParameterType.NOTE },
            { "project_name", iXMLParameterType.PROJECT },
            { "tape", iXMLParameterType.TAPE },
            { "scene", iXMLParameterType.SCENE },
            { "take", iXMLParameterType.TAKE },
            { "coding_history", iXMLParameterType.BWFCodingHistory },
            { "description", iXMLParameterType.BWFDescription },
            { "original_date", iXMLParameterType.BWFOrigDate },
            { "origination_time", iXMLParameterType.BWFOrigTime },
            { "originator_ref", iXMLParameterType.BWFOriginatorRef },
            { "originator", iXMLParameterType.BWFOriginator },
            { "timecode", iXMLParameterType.BWFTimeReferenceLow },
            { "cd_title", iXMLParameterType.STMediaAlbum },
            { "comments", iXMLParameterType.STMediaComment },
            { "composer", iXMLParameterType.STAudioActor },
            { "subcategory", iXMLParameterType.STMusicalCategory },
            { "category", iXMLParameterType.STMediaCategoryPost },
            { "keywords", iXMLParameterType.STMusicalInstrument },
            { "cue_number", iXMLParameterType.STMediaTrackNumber },
            { "publisher", iXMLParameterType.STMediaCompany },
            { "library", iXMLParameterType.STMediaLibraryName },
            { "location", iXMLParameterType.STMediaRecordingLocation },
            { "track_title", iXMLParameterType.STMediaTrackTitle },
            { "artist", iXMLParameterType.STMediaArtist },
            { "designer", iXMLParameterType.STAudioSoundEditor },
            { "genre", iXMLParameterType.STMediaGenre },
            { "episode", iXMLParameterType.STAudioEpisode },
            { "rating", iXMLParameterType.STMediaRating },
            { "sync_point", iXMLParameterType.STAudioSyncpoint },
            { "manufacturer", iXMLParameterType.STMediaLibraryManufacturerName },
            { "copyright", iXMLParameterType.STSmfCopyRight },
            { "recordist", iXMLParameterType.STAudioSoundMixer },
            { "microphone", iXMLParameterType.STMediaRecordingMethod },
            { "mood", iXMLParameterType.STMusicalCharacter },
            { "bpm", iXMLParameterType.STMusicalTempo },
            { "short_id", iXMLParameterType.STMediaTemplateCategory },
            { "style", iXMLParameterType.STMusicalStyle },
            { "unique_id", iXMLParameterType.BWFUmid }
        };
    }
}
