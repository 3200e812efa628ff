/*
 * Reads, edits and writes ID3 tag data for audio files: WAV and AIFF files are read and written
 * through ID3RiffWriter, and MP3 files through ID3TagWrapper and ID3v2.Save, keeping an ID3v1 tag
 * alongside when the file had one. A constructor loads the tag once into memory. The string
 * properties then read and write single fields, mirror several of them into ID3v1, and mark the
 * instance dirty only when a value actually changes. The Fill methods copy values from a details
 * table, a sound entity, view-model rows or a dictionary, and choose by the target format which
 * fields apply. Changes stay in memory until Save writes them, except setNewValue, which writes at
 * once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using AHD.ID3.Frames;
using AHD.ID3.Types;
using AHD.ID3;
using FlacLibSharp;
using elvezo.Helper;
using elvezo.ViewModels;


namespace elvezo.Chunks.Writers;




/// <summary>
/// Used one file at a time: construct with the path, change properties, call a Fill method or
/// FillCoverArtFromSource, then call Save. The write paths reopen the file by name each time they
/// write.
/// </summary>
public class ID3ChunkWriter : IDisposable {
    string fileName;
    /// <summary>
    /// Lower-cased extension including the dot, so ".MP3" becomes ".mp3". Every format branch
    /// compares against it, so a name with no extension matches no branch.
    /// </summary>
    string fileExt;
    /// <summary>
    /// Cleared after loading and set only by setters whose new value differs from the current one.
    /// Save and setNewValue skip the disk write while it is false.
    /// </summary>
    bool dirty;
    /// <summary>
    /// Each instance holds its own tag objects: the constructor resets both to null and then
    /// loads them for its own file.
    /// </summary>
    ID3v1 id3v1 = null;
    /// <summary>
    /// Stays null when the file could not be opened, the extension is not handled, or a chunk
    /// failed to parse. HaveID3v2 reports this, and both write paths return false on it.
    /// </summary>
    ID3v2 id3v2 = null;
    /// <summary>
    /// Album field. Each access wraps the current id3v2 in a new ID3v2QuickWrapper, so this class
    /// keeps nothing between calls. A changed value is also copied to the ID3v1 tag when the MP3
    /// had one.
    /// </summary>
    public string CD_Title { get { ID3v2QuickWrapper qid3 = new(id3v2);  return qid3.Album; } set { ID3v2QuickWrapper qid3 = new(id3v2); if (qid3.Album != value) { qid3.Album = value; dirty = true; if (id3v1 != null) id3v1.Album = value; } } }
    public string Artist { get { ID3v2QuickWrapper qid3 = new(id3v2); return qid3.Artist; } set { ID3v2QuickWrapper qid3 = new(id3v2); if (qid3.Artist != value) { qid3.Artist = value; dirty = true; if (id3v1 != null) id3v1.Artist = value; } } }
    /// <summary>
    /// Only MP3 files expose a comment here. For other formats it reads as an empty string and
    /// ignores writes, because Description uses the ID3v2 comment field there.
    /// </summary>
    public string Comments { get { ID3v2QuickWrapper qid3 = new(id3v2); if (fileExt != ".mp3") return ""; return qid3.Comment; } set { ID3v2QuickWrapper qid3 = new(id3v2); if (fileExt == ".mp3" && qid3.Comment != value) { qid3.Comment = value; dirty = true; if (id3v1 != null) id3v1.Comment = value; } } }
    /// <summary>
    /// Written to ID3v2 only; the ID3v1 layout has no publisher field.
    /// </summary>
    public string Publisher { get { ID3v2QuickWrapper qid3 = new(id3v2); return qid3.Publisher; } set { ID3v2QuickWrapper qid3 = new(id3v2); if (qid3.Publisher != value) { qid3.Publisher = value; dirty = true; } } }
    /// <summary>
    /// Maps to different fields by format. On MP3 it is the title, shared with Track_Title, so
    /// setting one changes the other. On WAV and AIFF it is the comment field. Only the MP3 branch
    /// mirrors into ID3v1.
    /// </summary>
    public string Description { get { ID3v2QuickWrapper qid3 = new(id3v2); if (fileExt == ".mp3") return qid3.Title; return qid3.Comment; } set { ID3v2QuickWrapper qid3 = new(id3v2); if (fileExt != ".mp3") { if (qid3.Comment != value) { qid3.Comment = value; dirty = true; } } else { if (qid3.Title != value) { qid3.Title = value; dirty = true; if (id3v1 != null) id3v1.Title = value; } } } }
    /// <summary>
    /// The setter normalises the text through int parsing: "07" is stored as "7", and text that
    /// does not parse, such as "A1", is stored as "0". The ID3v1 copy keeps only the low byte, so
    /// 300 becomes 300 &amp; 255 = 44. Because the comparison uses the normalised text, writing
    /// "07" over an existing "7" does not mark the tag dirty.
    /// </summary>
    public string Index { get { ID3v2QuickWrapper qid3 = new(id3v2); return qid3.Track; } set { int index = 0; ID3v2QuickWrapper qid3 = new(id3v2); int.TryParse(value, out index); if (qid3.Track != index.ToString()) { qid3.Track = index.ToString(); dirty = true; if (id3v1 != null) id3v1.Track = ((byte)(index & 255)); } } }
    public string Track_Title { get { ID3v2QuickWrapper qid3 = new(id3v2); return qid3.Title; } set { ID3v2QuickWrapper qid3 = new(id3v2); if (qid3.Title != value) { qid3.Title = value; dirty = true; if (id3v1 != null) id3v1.Title = value; } } }
    public string Composer { get { ID3v2QuickWrapper qid3 = new(id3v2); return qid3.Composer; } set { ID3v2QuickWrapper qid3 = new(id3v2); if (qid3.Composer != value) { qid3.Composer = value; dirty = true; } } }
    public string Genre { get { ID3v2QuickWrapper qid3 = new(id3v2); return qid3.Genre; } set { ID3v2QuickWrapper qid3 = new(id3v2); if (qid3.Genre != value) { qid3.Genre = value; dirty = true; if (id3v1 != null) id3v1.Genre = value; } } }
    
    /// <summary>
    /// BPM, Mood and Ufid are MP3-only in the same way as Comments: they read as empty and ignore
    /// writes for other formats.
    /// </summary>
    public string BPM { get { ID3v2QuickWrapper qid3 = new(id3v2); if (fileExt != ".mp3") return ""; return qid3.BPM; } set { ID3v2QuickWrapper qid3 = new(id3v2); if (fileExt == ".mp3" && qid3.BPM != value) { qid3.BPM = value; dirty = true;} } }
    public string Mood { get { ID3v2QuickWrapper qid3 = new(id3v2); if (fileExt != ".mp3") return ""; return qid3.Mood; } set { ID3v2QuickWrapper qid3 = new(id3v2); if (fileExt == ".mp3" && qid3.Mood != value) { qid3.Mood = value; dirty = true; } } }
    public string Ufid { get { ID3v2QuickWrapper qid3 = new(id3v2); if (fileExt != ".mp3") return ""; return qid3.Ufid; } set { ID3v2QuickWrapper qid3 = new(id3v2); if (fileExt == ".mp3" && qid3.Ufid != value) { qid3.Ufid = value; dirty = true; } } }
    /// <summary>
    /// Handed to ID3RiffWriter by Save for WAV and AIFF writes. The path-only constructor sets both
    /// to true.
    /// </summary>
    public bool isBextWriteable { get; set; }
    public bool isIxmlWriteable { get; set; }
    /// <summary>
    /// Loads the existing tag from disk. If the file cannot be opened or the extension is not
    /// handled, it logs and returns early, leaving id3v2 null so later saves return false.
    /// Otherwise a missing ID3v2 tag is replaced with an empty one, so the properties and Save
    /// always have a tag to work on.
    /// </summary>
    public ID3ChunkWriter(string filename) {
        fileName = filename;
        fileExt = Path.GetExtension(fileName).ToLower();

        id3v1 = null; id3v2 = null; isBextWriteable = isIxmlWriteable = true;
        if (fileExt == ".wav" || fileExt == ".aif" || fileExt == ".aiff") {
            using ID3RiffWriter writer = new ID3RiffWriter();
            if (!writer.Open(fileName)) { elvezo.Helper.Utils.LogWrite(LogEventType.Error, "ID3ChunkWriter : Cannot open file " + Path.GetFileName(fileName)); return; }
            // The writer is disposed at the end of this branch; only the ID3v2 object taken from
            // it is kept in the field.
            id3v2 = writer.ID3v2;
        } else if (fileExt == ".mp3") { 
            // Both tags are taken when present, so that an MP3 save can write them back together.
            ID3TagWrapper tid3 = new ID3TagWrapper(fileName, true);
            if (tid3.HasID3V1) id3v1 = tid3.ID3v1;
            if (tid3.HasID3V2) id3v2 = tid3.ID3v2;
        }   
        else { elvezo.Helper.Utils.LogWrite(LogEventType.Error, "ID3ChunkWriter : Unsupported file [type]!!" + Path.GetFileName(fileName)); return; }
        // Loading is not a change; only later setter calls mark the tag dirty.
        dirty = false;
        // A fresh tag starts with version (3, 0). It reaches disk only if a later change marks the
        // instance dirty.
        if (id3v2 == null)  {// empty tag - create new
            id3v2 = new ID3v2();
            ID3Version ver = new ID3Version(3, 0);
            id3v2.TagVersion = ver;
        }
    }
    /// <summary>
    /// Parses an ID3v2 tag from chunk bytes already read, instead of from the file, and only for
    /// WAV and AIFF names. A tag that fails to parse leaves id3v2 null rather than being replaced
    /// by an empty one. This constructor leaves isBextWriteable and isIxmlWriteable at false.
    /// </summary>
    public ID3ChunkWriter(string filename, Chunk tagID3v2) {
        fileName = filename;
        fileExt = Path.GetExtension(fileName).ToLower();
        id3v1 = null; id3v2 = null;
        if (fileExt == ".wav" || fileExt == ".aif" || fileExt == ".aiff") { 
            byte[] buff = tagID3v2.data;
            // A null data array makes the MemoryStream constructor throw, and nothing here catches
            // it.
            MemoryStream stm = new(buff);
            id3v2 = new ID3v2();
            Result res = id3v2.LoadFromMemoryStream(fileName, stm);
            if (res != Result.Success) 
                id3v2 = null;
        }
        else {  elvezo.Helper.Utils.LogWrite(LogEventType.Error, "ID3ChunkWriter with ID3v2 tag: Unsupported file [type]" + Path.GetFileName(fileName)); return; }

        dirty = false;
    }
    public bool HaveID3v2 {  get { return id3v2 != null; } }
    /// <summary>
    /// Reports whether a field name is handled for a format. It normalises the name the same way
    /// setNewValue does, lower-casing it and turning spaces into underscores, so "Track Title"
    /// matches "track_title". Format-neutral fields always give true. Library, index and category
    /// give true only for wave, and artist, genre, cue_number, bpm and mood only for non-wave.
    /// Unknown names give false.
    /// </summary>
    public static bool CheckFieldInList(string fieldName, bool isWave) {
        bool res = false;
        switch (fieldName.ToLower().Replace(" ", "_")) {
            case "artist": res = !isWave; break;
            case "cd_title": res = true; break;
            case "genre": res = !isWave; break;
            case "library": res = isWave ? true : false; break;
            case "description": res = true; break;
            case "track_title": res = true; break;
            case "index": res = isWave ? true : false; break;
            case "composer": res = true; break;
            case "category": res = isWave ? true : false; break;
            case "comments": res = true; break;
            case "publisher": res = true; break;
            case "cue_number": res = !isWave; break;
            case "bpm": res = !isWave; break;
            case "mood": res = !isWave; break;
        }

        return res;
    }
    /// <summary>
    /// Applies one field and writes the file at once. On wave files library is stored as Artist,
    /// category as Genre and index as Index; on other files cue_number goes to Index. It returns
    /// true only when the file was written. It returns false for an empty value, a name not valid
    /// for the format, a missing tag, an unchanged tag, a failed write or a caught exception.
    /// </summary>
    public bool setNewValue(string dbColumnName, string newValue, bool wave) {
        try {
            if (newValue == string.Empty)
                return false;
            bool set = false;
            switch (dbColumnName.ToLower().Replace(" ", "_")) {
                case "artist": if (wave) break; Artist = newValue; set = true; break;
                case "cd_title": CD_Title = newValue; set = true; break;
                case "genre": if (wave) break; Genre = newValue; set = true; break;
                case "library": if (!wave) break; Artist = newValue; set = true; break;
                case "description": Description = newValue; set = true; break;
                case "track_title": Track_Title = newValue; set = true; break;
                case "index": if (!wave) break; Index = newValue; set = true; break;
                case "composer": Composer = newValue; set = true; break;
                case "category": if (!wave) break; Genre = newValue; set = true; break;
                case "comments": Comments = newValue; set = true; break;
                case "publisher": Publisher = newValue; set = true; break;
                case "cue_number": if (wave) break; Index = newValue; set = true; break;
                case "bpm": if (wave) break; BPM = newValue; set = true; break;
                case "mood": if (!wave) {Mood = newValue; set = true; } break;
            }
            if (set) {
                if (id3v2 != null) {
                    // Wave tags with an empty Description get the file name without its extension,
                    // so "Rain_01.wav" gives "Rain_01". This marks the tag dirty, so the file is
                    // rewritten even when the requested value matched what was there.
                    if (wave && Description.Length == 0) {
                        Description = Path.GetFileNameWithoutExtension(fileName);
                        dirty = true;
                    }
                    if (!dirty) return false;
                    if (wave) {
                        using ID3RiffWriter writer = new ID3RiffWriter();
                        if (!writer.Open(fileName)) {
                            Utils.SetMark("ID3 Error 1:");
                            elvezo.Helper.Utils.LogWrite(LogEventType.Error, "ID3ChunkWriter Error 1 : Cannot open file " + Path.GetFileName(fileName)); return false;
                        }
                        if (!writer.Write(id3v2)) {
                            Utils.SetMark("ID3 Error 2:");
                            elvezo.Helper.Utils.LogWrite(LogEventType.Error, "ID3ChunkWriter Error 2: Cannot write file "  + Path.GetFileName(fileName)); return false;
                        }
                    }
                    else {
                        // The ID3v1 tag is passed along when the file had one, so both tags are
                        // written in the same save.
                        Result res = id3v1 == null ? id3v2.Save(fileName) : id3v2.Save(fileName, id3v1);
                        if (res != Result.Success) {
                            Utils.SetMark("ID3 Error 3:");
                            elvezo.Helper.Utils.LogWrite(LogEventType.Error, "ID3ChunkWriter Error 3: Cannot write file "  + Path.GetFileName(fileName)); return false;
                        }
                    }
                    return true;
                }
            }
            return false;
        }
        catch (Exception ex) {
            elvezo.Helper.Utils.LogWrite(LogEventType.Error, "ID3ChunkWriter : Couldn't set new ID3 value for file" + Path.GetFileName(fileName) + " " + ex.ToString());
            return false;
        }
    }
    /// <summary>
    /// Copies a Field/Value table into the in-memory tag; the caller must call Save afterwards. The
    /// table is locked for the whole copy. The first pass finds the "filename" row and decides the
    /// format from that value, not from this instance's path. Without such a row every format flag
    /// stays false, so only the format-neutral fields are applied. Returns false only when an
    /// exception was caught.
    /// </summary>
    public bool FillFromDetails(System.Data.DataTable detailsTable) {
        try {
            lock (detailsTable) {
                bool isWave = false, isAiff = false, isMP3 = false;
                foreach (var detailsRow in detailsTable.Rows) {
                    var dic = (System.Data.DataRow)detailsRow;
                    string field = dic["Field"].ToString();
                    string value = dic["Value"].ToString();
                    // Only the first filename row counts.
                    if (field.ToLower() == "filename") { string fn = value; isWave = Utils.isWaveFile(fn); isAiff = Utils.isAiffFile(fn); isMP3 = Utils.isMP3File(fn); break; }
                }
                foreach (var detailsRow in detailsTable.Rows) {
                    var dic = (System.Data.DataRow)detailsRow;
                    string field = dic["Field"].ToString();
                    string value = dic["Value"].ToString();
                    // Empty values are skipped, so this method never clears a field.
                    if (value == string.Empty) continue;
                    // Artist, genre, cue_number, bpm and mood apply only to MP3. Library, index
                    // and category apply only to WAV or AIFF and are stored as Artist, Index and
                    // Genre.
                    switch (field.ToLower().Replace(" ", "_")) {
                        case "artist": if (!isMP3) continue; Artist = value; continue;
                        case "cd_title": CD_Title = value; continue;
                        case "genre": if (!isMP3) continue; Genre = value;  continue;
                        case "library": if (!isWave && !isAiff) continue; Artist = value;  continue;
                        case "description":  Description = value;  continue;
                        case "track_title":  Track_Title = value;  continue;
                        case "index": if (!isWave && !isAiff) continue; Index = value;  continue;
                        case "composer":  Composer = value;  continue;
                        case "category": if (!isWave && !isAiff) continue; Genre = value;  continue;
                        case "comments":  Comments = value;   continue;
                        case "publisher": Publisher = value;  continue;
                        case "cue_number": if (!isMP3) continue; Index = value;  continue;
                        case "bpm": if (!isMP3) continue; BPM = value;  continue;
                        case "mood": if (!isMP3) continue; Mood = value;  continue;
                    }
                }
            }
        }
        catch (Exception ex) {
            elvezo.Helper.Utils.LogWrite(LogEventType.Error, "ID3ChunkWriter : Couldn't fill ID3 from details for file" + Path.GetFileName(fileName) + " " + ex.ToString());
            return false;
        }
        return true;
    }

    /// <summary>
    /// Copies the fields named in RenameBatchFiledList from a sound entity into the in-memory tag.
    /// Null and empty values are skipped, and any name outside the nine cases in the switch is
    /// ignored. Exceptions from GetValue or the setters reach the caller; otherwise it always
    /// returns true.
    /// </summary>
    public bool FillFromSound(elvezo.Database.Domain.Entities.Sound sound) {
        // fill the ID3 tag from the specified sound
        string fn = sound.filename;
        bool isWave = Utils.isWaveFile(fn);
        bool isAiff = Utils.isAiffFile(fn);
        bool isMP3 = Utils.isMP3File(fn);
        foreach (var fieldName in elvezo.Model.GeneralDataService.RenameBatchFiledList) {
            string value = (sound.GetValue(fieldName) == null) ? "" : sound.GetValue(fieldName).ToString();
            if (value != "") {
                switch (fieldName.ToLower().Replace(" ", "_")) {
                    case "cd_title": CD_Title = value; continue;
                    case "genre": if (!isMP3) continue; Genre = value; continue;
                    case "library": if (!isWave && !isAiff) continue; Artist = value; continue;
                    case "description": Description = value; continue;
                    case "track_title": Track_Title = value; continue;
                    case "composer": Composer = value; continue;
                    case "category": if (!isWave && !isAiff) continue; Genre = value; continue;
                    case "comments": Comments = value; continue;
                    case "publisher": Publisher = value; continue;
                }
            }
        }
        return true;

    }
    /// <summary>
    /// Applies the fields of every selected row whose id matches, in the same way as FillFromSound.
    /// The loop does not stop at the first match, so if several rows share the id, later non-empty
    /// values win. With no matching row the tag is untouched and the result is still true.
    /// </summary>
    public bool FillFromResults(long id, List<SoundViewModel> selectedSounds) {
        try {
            for (int r = 0; r < selectedSounds.Count; r++) {
                var row = selectedSounds[r];
                if (row.id == id) {
                    string fn = row.filename;
                    bool isWave = Utils.isWaveFile(fn);
                    bool isAiff = Utils.isAiffFile(fn);
                    bool isMP3 = Utils.isMP3File(fn);

                    foreach (var fieldName in elvezo.Model.GeneralDataService.RenameBatchFiledList) {
                        string value = (row.GetValue(fieldName) == null) ? "": row.GetValue(fieldName).ToString();
                        if (value != "") {
                            switch (fieldName.ToLower().Replace(" ", "_")) {
                                case "cd_title": CD_Title = value; continue;
                                case "genre": if (!isMP3) continue; Genre = value; continue;
                                case "library": if (!isWave && !isAiff) continue; Artist = value; continue;
                                case "description": Description = value; continue;
                                case "track_title": Track_Title = value; continue;
                                case "composer": Composer = value; continue;
                                case "category": if (!isWave && !isAiff) continue; Genre = value; continue;
                                case "comments": Comments = value; continue;
                                case "publisher": Publisher = value; continue;
                            }
                        }
                    }
                }
            }
        }
        catch (Exception ex) {
            elvezo.Helper.Utils.LogWrite(LogEventType.Error, "ID3ChunkWriter:Couldn't fill ID3 from results for id = " + id.ToString() + " " + ex.ToString());
            return false;
        }
        return true;
    }
    /// <summary>
    /// Applies a record of column names to values and reports whether any applied field differed
    /// from the tag's current value. The "filename" entry decides which format-specific fields
    /// apply. Unlike the other Fill methods, it does not skip empty strings, so an empty value can
    /// clear a field.
    /// </summary>
    public bool FillFromRecord(Dictionary<string, string> record) {
        bool changed = false;
        try {
            string fn = record["filename"];
            bool isWave = Utils.isWaveFile(fn);
            bool isAiff = Utils.isAiffFile(fn);
            bool isMP3 = Utils.isMP3File(fn);

            foreach (var key in record.Keys) {
                string value = record[key];
                switch (key.ToLower().Replace(" ", "_")) {
                    // Each case compares through the getter first, so changed reflects differing
                    // values rather than calls. The setter compares again before marking dirty.
                    case "cd_title": if (CD_Title != value) { CD_Title = value; changed = true;} continue;
                    case "genre": if (!isMP3) continue; if (Genre != value) { Genre = value; changed = true; }continue;
                    case "library": if (!isWave && !isAiff)  continue; if (Artist != value) { Artist = value; changed = true; }continue;
                    case "description": if (Description != value) { Description = value; changed = true; }continue;
                    case "track_title": if (Track_Title != value) { Track_Title = value; changed = true; }continue;
                    case "composer": if (Composer != value) { Composer = value; changed = true; }continue;
                    case "category": if (!isWave && !isAiff)  continue; if (Genre != value) { Genre = value; changed = true; }continue;
                    case "comments": if (Comments != value) { Comments = value;  changed = true; }continue;
                    case "publisher": if (Publisher != value) { Publisher = value; changed = true; }continue;
                }
            }
        }
        catch (Exception ex) {
            elvezo.Helper.Utils.LogWrite(LogEventType.Error, "ID3ChunkWriter:Couldn't fill ID3 from database for id = " + record["id"].ToString() + " " + ex.ToString());
            return false;
        }
        return changed;
    }
    /// <summary>
    /// Copies a picture from another file into this tag as a new APIC frame. FLAC sources give
    /// their first picture of any type. WAV, AIFF and MP3 sources give the attached picture whose
    /// type equals PictureTypes[3], and the last match wins because the loop does not stop. Returns
    /// false when the source has no usable picture, a frame cannot be read, or this instance has no
    /// tag. On success only memory changes, and the tag is marked dirty for Save.
    /// </summary>
    public bool FillCoverArtFromSource(string fileSource) {
        // look in attached pictures for the "Front Cover" and use it to update the ID3v2 tag in this one
        bool result = false;
        string ext = Path.GetExtension(fileSource).ToLower();
        ID3v2 sourceTag = null;
        byte[] data = null;
        string MIME = "";

        if (ext == ".wav" || ext == ".aif" || ext == ".aiff") {
            using ID3RiffWriter writer = new ID3RiffWriter();
            if (!writer.Open(fileSource)) { return false; }
            sourceTag = writer.ID3v2;
        } else if (ext == ".mp3") {
            ID3TagWrapper tid3 = new ID3TagWrapper(fileSource, true);
            if (tid3.HasID3V2) sourceTag = tid3.ID3v2;
        } else if (ext == ".flac") {
            using FlacFile fid3 = new FlacFile(fileSource);
            List<Picture> pictList;
            pictList = fid3.GetAllPictures();
            if (pictList != null && pictList.Count > 0) {
                data = pictList[0].Data;
                MIME = pictList[0].MIMEType;
            }
            else return false;
        }
        else return false;
        // FLAC sources never load an ID3v2 tag here. For the other formats a missing tag ends the
        // copy.
        if (sourceTag == null && ext != ".flac") return false;
        if (ext != ".flac") {
            foreach (var aframe in sourceTag.Frames) {
                if (aframe is AttachedPictureFrame) {
                    // Any exception while reading a frame abandons the whole copy with false, even
                    // if an earlier frame already matched.
                    try {
                        if (((AttachedPictureFrame)aframe).PictureType == AHD.ID3.Types.ID3FrameConsts.PictureTypes[3]) {
                            MIME = ((AttachedPictureFrame)aframe).MIME;
                            data = ((AttachedPictureFrame)aframe).PictureData;
                        }
                    }
                    catch { 
                        // something wrong with this frame!!
                        return false;
                    }
                }
            }
        }
        if (data == null || id3v2 == null) return false;
        string shortDescription = "Attached picture frame";

        string ident = "APIC";
        AttachedPictureFrame newFrm = new AttachedPictureFrame(ident, shortDescription, null);
        // The MIME type and picture bytes are copied from the source unchanged, whatever format
        // the source file was.
        newFrm.MIME = MIME; newFrm.PictureType = AHD.ID3.Types.ID3FrameConsts.PictureTypes[3]; newFrm.PictureData = data;
        id3v2.AddFrameToFrames(newFrm);
        dirty = true;
        result = true; 
        return result;
    }
    /// <summary>
    /// Writes the in-memory tag back to fileName. Returns true only after a successful write.
    /// Returns false when there is no tag, nothing changed, the extension is not handled or the
    /// write fails.
    /// </summary>
    public bool Save() {
        // to save the updated ID3 tag - note that id3v1 might ultimately be appended
        try {

            if (id3v2 != null) {
                // Non-MP3 files always leave with a Description: an empty one becomes the file
                // name without its extension, which also makes an otherwise unchanged tag dirty.
                if (fileExt != ".mp3" && Description.Length == 0) {
                    Description = Path.GetFileNameWithoutExtension(fileName);
                    dirty = true;
                }
                // An unchanged tag is not an error, but it still reports false, the same as a
                // failure.
                if (dirty == false) return false;
                if (fileExt == ".wav" || fileExt == ".aif" || fileExt == ".aiff") {
                    using ID3RiffWriter writer = new ID3RiffWriter();
                    if (!writer.Open(fileName)) {
                        elvezo.Helper.Utils.LogWrite(LogEventType.Error, "ID3ChunkWriter 1 : Cannot open file" + Path.GetFileName(fileName)); return false;
                    }
                    // This instance's bext and iXML flags are handed to the writer before Write.
                    writer.isBextWriteable = isBextWriteable;
                    writer.isIxmlWriteable = isIxmlWriteable;
                    if (!writer.Write(id3v2)) {
                        elvezo.Helper.Utils.LogWrite(LogEventType.Error, "ID3ChunkWriter 1: Cannot write file" + Path.GetFileName(fileName)); return false;
                    }
                }
                else if (fileExt == ".mp3") {
                    Result res = id3v1 == null ? id3v2.Save(fileName) : id3v2.Save(fileName, id3v1);
                    if (res != Result.Success) {
                        elvezo.Helper.Utils.LogWrite(LogEventType.Error, "ID3ChunkWriter: Cannot write file" + Path.GetFileName(fileName)); return false;
                    }
                }
                else {
                    elvezo.Helper.Utils.LogWrite(LogEventType.Error, "ID3ChunkWriter : Not supported file type" + Path.GetFileName(fileName)); return false;
                }
                return true;
            }
            return false;
        }
        catch {
            // Any exception is logged without its details and reported as false.
            elvezo.Helper.Utils.LogWrite(LogEventType.Error, "ID3ChunkWriter :  Couldn't save ID3 to file" + Path.GetFileName(fileName));
            return false;
        }

    }
    /// <summary>
    /// Reports whether any attached picture exists, whatever its type. WAV and AIFF use the
    /// in-memory tag, so a picture added by FillCoverArtFromSource counts before Save. MP3 rereads
    /// the file, so only saved pictures count. FLAC asks the file's picture list. Other extensions
    /// and caught errors give false.
    /// </summary>
    public bool HasCoverArt() {
        try {
            if (fileExt == ".wav" || fileExt == ".aif" || fileExt == ".aiff") {
                if (id3v2 != null) {
                    foreach (var aframe in id3v2.Frames) {
                        if (aframe is AttachedPictureFrame) {
                            return true;
                        }
                    }
                }
            }
            else if (fileExt == ".mp3") {
                ID3TagWrapper tid3 = new ID3TagWrapper(fileName, true);
                if (tid3.HasID3V2) {
                    foreach (var aframe in tid3.ID3v2.Frames) {
                        if (aframe is AttachedPictureFrame) {
                            return true;
                        }
                    }
                }
            }
            else if (fileExt == ".flac") {
                using FlacFile fid3 = new FlacFile(fileName);
                List<Picture> pictList = fid3.GetAllPictures();
                return pictList != null && pictList.Count > 0;
            }
        }
        catch (Exception ex) {
            // Log any file access errors but don't show error to user
            elvezo.Helper.Utils.LogWrite(LogEventType.Error, $"ID3ChunkWriter: Error checking for cover art in file {Path.GetFileName(fileName)}: {ex.ToString()}");
        }
        return false;
    }
    
    #region IDisposable
    ~ID3ChunkWriter() { Dispose(); }
    /// <summary>
    /// No file handle is held between calls: the RIFF and FLAC readers are opened and disposed
    /// inside the methods that use them.
    /// </summary>
    public void Dispose() { }
    #endregion
}
