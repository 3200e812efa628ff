/*
 * Loads the ID3 tags of one audio file, lets callers edit named fields in memory, and writes the
 * tags back to that file. The constructor reads an ID3v2 tag from a WAV or AIFF file, or an ID3v1
 * and ID3v2 pair from an MP3 file, and keeps them in fields that every property shares. The
 * property setters mark the writer dirty only when a value really changes, and they mirror most
 * edits into the ID3v1 tag when one exists. The Fill methods and setNewValue map database or
 * view-model field names onto those properties, with mappings that differ by file type, and Save
 * or setNewValue then writes the tags back. The file's creation time is read before each write and
 * restored after it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using elvezo.Helper;
using Avalonia.Controls;
using elvezo.ViewModels.Dialogs;
using Avalonia.Platform;
using Avalonia.Media.Imaging;

using elvezo.ViewModels;
using AHD.ID3;
using AHD.ID3.Frames;
using AHD.ID3.Types;
using elvezo.Database.Domain.Entities;
using System.ComponentModel;
using elvezo.Model;
using System.Data;


namespace elvezo.Chunks.Writers
{
    /// <summary>
    /// Holds the tag state for one file between construction and Save, so an instance is meant to
    /// be built once per file, filled, and then saved.
    /// </summary>
    public class ID3ChunkWriter : IDisposable
    {
        /// <summary>
        /// Path used for every later read and write; the Fill methods take their own file names
        /// only to choose field mappings and do not change this one.
        /// </summary>
        private string fileName;
        /// <summary>
        /// Extension in lower case, so "Song.MP3" gives ".mp3"; every branch on file type compares
        /// against this value.
        /// </summary>
        private string fileExt;
        /// <summary>
        /// Set by any setter that changes a value and by FillCoverArtFromSource; Save and
        /// setNewValue write nothing while it is false.
        /// </summary>
        private bool dirty;
        /// <summary>
        /// Stays null for WAV and AIFF files, and for MP3 files with no ID3v1 tag; every setter
        /// checks it before mirroring a value into it.
        /// </summary>
        private ID3v1 id3v1;
        /// <summary>
        /// Shared by all properties through a new wrapper made on each access; a null value here
        /// makes HaveID3v2 false and makes both save paths return false.
        /// </summary>
        private ID3v2 id3v2;

        /// <summary>
        /// Reads and writes the album field of the ID3v2 tag and copies a changed value into the
        /// ID3v1 album when that tag exists.
        /// </summary>
        public string CD_Title
        {
            get => new ID3v2QuickWrapper(id3v2).Album;
            set
            {
                // The wrapper is rebuilt on each access, so it holds no state of its own; the
                // value lives in id3v2.
                var w = new ID3v2QuickWrapper(id3v2);
                if (w.Album != value)
                {
                    w.Album = value;
                    dirty = true;
                    if (id3v1 != null)
                        id3v1.Album = value;
                }
            }
        }

        /// <summary>
        /// Maps to the ID3v2 artist field and is mirrored into ID3v1; for WAV and AIFF files the
        /// Fill methods also route the "library" field here.
        /// </summary>
        public string Artist
        {
            get => new ID3v2QuickWrapper(id3v2).Artist;
            set
            {
                var w = new ID3v2QuickWrapper(id3v2);
                if (w.Artist != value)
                {
                    w.Artist = value;
                    dirty = true;
                    if (id3v1 != null)
                        id3v1.Artist = value;
                }
            }
        }

        /// <summary>
        /// Exists only for MP3 files: for any other extension the getter returns an empty string
        /// and the setter ignores the value and leaves dirty unchanged.
        /// </summary>
        public string Comments
        {
            get
            {
                var w = new ID3v2QuickWrapper(id3v2);
                return fileExt == ".mp3" ? w.Comment : "";
            }
            set
            {
                var w = new ID3v2QuickWrapper(id3v2);
                if (fileExt == ".mp3")
                {
                    if (w.Comment != value)
                    {
                        w.Comment = value;
                        dirty = true;
                        if (id3v1 != null)
                            id3v1.Comment = value;
                    }
                }
            }
        }
        /// <summary>
        /// Touches only the ID3v2 tag, because no ID3v1 publisher is set here, and works for every
        /// file type.
        /// </summary>
        public string Publisher
        {
            get => new ID3v2QuickWrapper(id3v2).Publisher;
            set
            {
                var w = new ID3v2QuickWrapper(id3v2);
                if (w.Publisher != value)
                {
                    w.Publisher = value;
                    dirty = true;
                }
            }
        }
        /// <summary>
        /// Uses a different underlying field per file type: the title for MP3 files, so it shares
        /// storage with Track_Title there, and the comment for WAV and AIFF files.
        /// </summary>
        public string Description
        {
            get
            {
                var w = new ID3v2QuickWrapper(id3v2);
                return fileExt == ".mp3" ? w.Title : w.Comment;
            }
            set
            {
                var w = new ID3v2QuickWrapper(id3v2);
                // For WAV and AIFF files the value goes to the ID3v2 comment only; no ID3v1 tag
                // exists for these types in this class, so nothing is mirrored.
                if (fileExt != ".mp3")
                {
                    if (w.Comment != value)
                    {
                        w.Comment = value;
                        dirty = true;
                    }
                }
                else
                {
                    if (w.Title != value)
                    {
                        w.Title = value;
                        dirty = true;
                        if (id3v1 != null)
                            id3v1.Title = value;
                    }
                }
            }
        }
        /// <summary>
        /// Stores the track field; the setter always writes a whole number, so "7" and "007" both
        /// end up as "7".
        /// </summary>
        public string Index
        {
            get => new ID3v2QuickWrapper(id3v2).Track;
            set
            {
                int indexValue = 0;
                var w = new ID3v2QuickWrapper(id3v2);
                // A value that does not parse leaves indexValue at zero, so "12a" or an empty
                // string stores "0" as the track.
                Int32.TryParse(value, out indexValue);
                if (w.Track != indexValue.ToString())
                {
                    w.Track = indexValue.ToString();
                    dirty = true;
                    if (id3v1 != null)
                        id3v1.Track = (byte)(indexValue & 0xFF);
                }
            }
        }
        /// <summary>
        /// Maps to the title field, the same field Description uses for MP3 files, so setting
        /// either one there overwrites the other.
        /// </summary>
        public string Track_Title
        {
            get => new ID3v2QuickWrapper(id3v2).Title;
            set
            {
                var w = new ID3v2QuickWrapper(id3v2);
                if (w.Title != value)
                {
                    w.Title = value;
                    dirty = true;
                    if (id3v1 != null)
                        id3v1.Title = value;
                }
            }
        }
        /// <summary>
        /// Changes only the ID3v2 tag and applies to every file type.
        /// </summary>
        public string Composer
        {
            get => new ID3v2QuickWrapper(id3v2).Composer;
            set
            {
                var w = new ID3v2QuickWrapper(id3v2);
                if (w.Composer != value)
                {
                    w.Composer = value;
                    dirty = true;
                }
            }
        }
        /// <summary>
        /// Mirrored into ID3v1 as a string; for WAV and AIFF files the Fill methods route
        /// "category" here, for MP3 files "genre".
        /// </summary>
        public string Genre
        {
            get => new ID3v2QuickWrapper(id3v2).Genre;
            set
            {
                var w = new ID3v2QuickWrapper(id3v2);
                if (w.Genre != value)
                {
                    w.Genre = value;
                    dirty = true;
                    if (id3v1 != null)
                        id3v1.Genre = value;
                }
            }
        }
        /// <summary>
        /// MP3-only like Comments: for other types it reads empty and ignores writes, and it never
        /// touches ID3v1.
        /// </summary>
        public string BPM
        {
            get
            {
                var w = new ID3v2QuickWrapper(id3v2);
                return fileExt == ".mp3" ? w.BPM : "";
            }
            set
            {
                var w = new ID3v2QuickWrapper(id3v2);
                if (fileExt == ".mp3")
                {
                    if (w.BPM != value)
                    {
                        w.BPM = value;
                        dirty = true;
                    }
                }
            }
        }
        /// <summary>
        /// MP3-only field with the same empty read and ignored write for WAV and AIFF files as BPM.
        /// </summary>
        public string Mood
        {
            get
            {
                var w = new ID3v2QuickWrapper(id3v2);
                return fileExt == ".mp3" ? w.Mood : "";
            }
            set
            {
                var w = new ID3v2QuickWrapper(id3v2);
                if (fileExt == ".mp3")
                {
                    if (w.Mood != value)
                    {
                        w.Mood = value;
                        dirty = true;
                    }
                }
            }
        }

        /// <summary>
        /// MP3-only field; no method in this class sets it, so it changes only through direct
        /// assignment.
        /// </summary>
        public string Ufid
        {
            get
            {
                var w = new ID3v2QuickWrapper(id3v2);
                return fileExt == ".mp3" ? w.Ufid : "";
            }
            set
            {
                var w = new ID3v2QuickWrapper(id3v2);
                if (fileExt == ".mp3")
                {
                    if (w.Ufid != value)
                    {
                        w.Ufid = value;
                        dirty = true;
                    }
                }
            }
        }


        /// <summary>
        /// Passed on to the RIFF writer in Save; the file-based constructor sets both to true,
        /// while the chunk-based constructor leaves them at false.
        /// </summary>
        public bool isBextWriteable { get; set; }
        public bool isIxmlWriteable { get; set; }

        /// <summary>
        /// Reads the existing tags of the named file; on any failure it logs, returns early and
        /// leaves id3v2 null, which callers can detect through HaveID3v2.
        /// </summary>
        public ID3ChunkWriter(string filename)
        {
            this.fileName = filename;
            this.fileExt = Path.GetExtension(this.fileName).ToLower();
            // The tag fields are cleared before loading, so a file that cannot be read leaves
            // no tag behind.
            id3v1 = null; id3v2 = null;
            // Both RIFF write flags start true for files opened by name, so Save lets the RIFF
            // writer write both by default.
            isBextWriteable = isIxmlWriteable = true;

            // WAV and AIFF files share the RIFF path: the tag is taken from the writer and the
            // writer is disposed before the constructor returns.
            if (fileExt == ".wav" || fileExt == ".aif" || fileExt == ".aiff")
            {
                using (var idwriter = new ID3RiffWriter())
                {
                    if (!idwriter.Open(filename))
                    {
                        Utils.LogWrite(LogEventType.Error, $"ID3ChunkWriter : Cannot open file {Path.GetFileName(filename)}");
                        return;
                    }
                    id3v2 = idwriter.ID3v2;
                }
            }
            else if (fileExt == ".mp3")
            {
                // For MP3 files either tag may be missing; a missing ID3v1 stays null, so later
                // edits go only into ID3v2.
                var tw = new ID3TagWrapper(filename, true);
                if (tw.HasID3V1)
                    id3v1 = tw.ID3v1;
                if (tw.HasID3V2)
                    id3v2 = tw.ID3v2;
            }
            else
            {
                // Any other extension, FLAC included, gets no tag at all, so its properties work
                // on a null id3v2 and Save returns false.
                Utils.LogWrite(LogEventType.Error, string.Format("ID3ChunkWriter : Unsupported file [type]!! {0}", Path.GetFileName(filename)));
                return;
            }

            // Cleared only on the success paths; the early returns above leave it at its default
            // of false.
            dirty = false;
            // A supported file without an ID3v2 tag gets a fresh empty one set to version 3, 0, so
            // the setters always have a tag to write into once construction succeeds.
            if (id3v2 == null)
            {
                id3v2 = new ID3v2();
                ID3Version id3Ver = new ID3Version(3, 0);
                id3v2.TagVersion = id3Ver;
            }
        }

        /// <summary>
        /// Builds the tag from raw chunk bytes already read from a WAV or AIFF file instead of
        /// opening the file; a failed load leaves id3v2 null and no empty tag is made in its place.
        /// </summary>
        public ID3ChunkWriter(string filename, Chunk tagID3v2)
        {
            this.fileName = filename;
            this.fileExt = Path.GetExtension(this.fileName).ToLower();
            id3v1 = null; id3v2 = null;
            if (fileExt == ".wav" || fileExt == ".aif" || fileExt == ".aiff")
            {
                // The stream wraps the chunk's byte array directly, so tagID3v2 and its data must
                // not be null.
                var ms = new System.IO.MemoryStream(tagID3v2.data);
                id3v2 = new ID3v2();
                if (id3v2.LoadFromMemoryStream(fileName, ms) != Result.OK)
                    id3v2 = null;
            }
            else
            {
                Utils.LogWrite(LogEventType.Error, string.Format("ID3ChunkWriter with ID3v2 tag: Unsupported file [type] {0}", Path.GetFileName(filename)));
                return;
            }

            // The RIFF write flags are not set here, so a later Save from this instance passes
            // false for both.
            dirty = false;
        }

        /// <summary>
        /// False after a failed load, for unsupported types, and after a failed chunk parse; true
        /// whenever the file constructor created or found a tag.
        /// </summary>
        public bool HaveID3v2
        {
            get => id3v2 != null;
        }
        /// <summary>
        /// Reports whether setNewValue would accept a field for the given file kind, with the same
        /// name rules: "Track Title" becomes "track_title", and any name not listed gives false.
        /// </summary>
        public static bool CheckFieldInList(string fieldName, bool isWave)
        {
            bool found = false;

            switch (fieldName.ToLower().Replace(" ", "_"))
            {
                case "artist":
                    // Artist, genre, cue number, BPM and mood count only for non-WAV files, which
                    // matches the !wave checks in setNewValue.
                    found = (isWave == false);
                    break;
                case "cd_title":
                    found = true;
                    break;
                case "genre":
                    found = (isWave == false);
                    break;
                case "library":
                    // Library, index and category count only for WAV files, where setNewValue
                    // sends them to Artist, Index and Genre.
                    found = (isWave == true);
                    break;
                case "description":
                    found = true;
                    break;
                case "track_title":
                    found = true;
                    break;
                case "index":
                    found = (isWave == true);
                    break;
                case "composer":
                    found = true;
                    break;
                case "category":
                    found = (isWave == true);
                    break;
                case "comments":
                    found = true;
                    break;
                case "publisher":
                    found = true;
                    break;
                case "cue_number":
                    found = (isWave == false);
                    break;
                case "bpm":
                    found = (isWave == false);
                    break;
                case "mood":
                    found = (isWave == false);
                    break;
            }

            return found;
        }

        /// <summary>
        /// Sets one field by database column name and, if it changed, writes the tags to disk at
        /// once; returns true only when a write succeeded, and false for an empty value, an unknown
        /// or excluded column, an unchanged value, a null tag or any error.
        /// </summary>
        public bool setNewValue(string dbColumnName, string newValue, bool wave)
        {
            try
            {
                // An empty value is refused before any mapping, so this method can never clear a
                // field.
                if (newValue == String.Empty)
                    return false;

                bool found = false;
                // The wave flag from the caller picks the mapping, not fileExt, so it must match
                // the file this writer was built for.
                switch (dbColumnName.ToLower().Replace(" ", "_"))
                {
                    case "artist":
                        if (!wave)
                        {
                            Artist = newValue;
                            found = true;
                        }
                        break;
                    case "cd_title":
                        {
                            CD_Title = newValue;
                            found = true;
                        }
                        break;

                    case "genre":
                        if (!wave)
                        {
                            Genre = newValue;
                            found = true;
                        }
                        break;

                    case "library":
                        // For WAV files the library name is stored in the artist field, the same
                        // field "artist" uses for other files.
                        if (wave)
                        {
                            Artist = newValue;
                            found = true;
                        }
                        break;

                    case "description":
                        {
                            Description = newValue;
                            found = true;
                        }
                        break;

                    case "track_title":
                        {
                            Track_Title = newValue;
                            found = true;
                        }
                        break;

                    case "index":
                        if (wave)
                        {
                            Index = newValue;
                            found = true;
                        }
                        break;

                    case "composer":
                            Composer = newValue;
                            found = true;
                        break;

                    case "category":
                        if (wave)
                        {
                            Genre = newValue;
                            found = true;
                        }
                        break;

                    case "comments":
                            Comments = newValue;
                            found = true;
                        break;

                    case "publisher":
                            Publisher = newValue;
                            found = true;
                        break;

                    case "cue_number":
                        // For non-WAV files the cue number is written through Index, so it ends up
                        // in the track field like "index" does for WAV files.
                        if (!wave)
                        {
                            Index = newValue;
                            found = true;
                        }
                        break;

                    case "bpm":
                        if (!wave)
                        {
                            BPM = newValue;
                            found = true;
                        }
                        break;

                    case "mood":
                        if (!wave)
                        {
                            Mood = newValue;
                            found = true;
                        }
                        break;
                }

                if (found)
                {
                    if (id3v2 != null)
                    {
                        // A WAV file whose description is still empty gets the file name without
                        // folder or extension, so "C:\fx\Boom 01.wav" gives "Boom 01"; this also
                        // sets dirty, so the file is rewritten even if the chosen field was
                        // unchanged.
                        if (wave && Description.Length == 0)
                        {
                            Description = Path.GetFileNameWithoutExtension(fileName);
                            dirty = true;
                        }
                        
                        // When the new value matched the stored one nothing is written, and the
                        // method returns false even though the column was recognised.
                        if (!dirty) return false;

                        // The creation time is read before the write and set back after it, so a
                        // successful write leaves the file's creation time as it was.
                        DateTime dt = File.GetCreationTime(fileName);
                        if (wave)
                        {
                            // The WAV path opens the file again for writing; unlike Save it does
                            // not pass the RIFF write flags to the writer.
                            using (var idwriter = new ID3RiffWriter())
                            {
                                if (!idwriter.Open(fileName))
                                {
                                    Utils.SetMark("ID3 Error 1:");
                                    Utils.LogWrite(LogEventType.Error, $"ID3ChunkWriter Error 1 : Cannot open file {Path.GetFileName(fileName)}");
                                    return false;
                                }
                                if (!idwriter.Write(id3v2))
                                {
                                    Utils.SetMark("ID3 Error 2:");
                                    Utils.LogWrite(LogEventType.Error, $"ID3ChunkWriter Error 2: Cannot write file {Path.GetFileName(fileName)}");
                                    return false;
                                }
                            }
                        }
                        else
                        {
                            // The MP3 path saves the ID3v1 tag along with ID3v2 only when one was
                            // loaded.
                            if (((id3v1 == null) ? id3v2.Save(fileName) : id3v2.Save(fileName, id3v1)) != Result.OK)
                            {
                                Utils.SetMark("ID3 Error 3:");
                                Utils.LogWrite(LogEventType.Error, $"ID3ChunkWriter Error 3: Cannot write file {Path.GetFileName(fileName)}");
                                return false;
                            }
                        }
                        File.SetCreationTime(fileName, dt);
                        return true;
                    }
                }

                return false;
            }
            catch (Exception e)
            {
                // Any exception, including one from the file time calls, is logged with its
                // details and reported as false.
                Utils.LogWrite(LogEventType.Error, string.Format("ID3ChunkWriter : Couldn't set new ID3 value for file {0}: {1}", Path.GetFileName(this.fileName), e.ToString()));
                return false;
            }
        }
        /// <summary>
        /// Copies every non-empty row of a Field/Value table into the properties without saving;
        /// the file kind comes from the table's "filename" row, not from this writer's own file.
        /// </summary>
        public bool FillFromDetails(System.Data.DataTable detailsTable)
        {
            try
            {
                // The table is locked for the whole read, so another thread that locks the same
                // table cannot change it during the two passes.
                lock (detailsTable)
                {
                    // Determine if wave file
                    bool isWave = false;
                    bool isAiff = false;
                    bool isMP3 = false;
                    // The first pass stops at the first row named "filename"; with no such row all
                    // three flags stay false and only the fields without a file-type check are
                    // applied.
                    foreach (DataRow row in detailsTable.Rows)
                    {
                        string name = row["Field"].ToString();
                        string value = row["Value"].ToString();

                        if (name.ToLower() == "filename")
                        {
                            string filename = value;
                            isWave = Utils.isWaveFile(filename);
                            isAiff = Utils.isAiffFile(filename);
                            isMP3 = Utils.isMP3File(filename);
                            break;
                        }
                    }

                    foreach (DataRow row in detailsTable.Rows)
                    {
                        string name = row["Field"].ToString();
                        string value = row["Value"].ToString();

                        // Rows with empty values are skipped, so a blank cell never clears an
                        // existing tag field.
                        if (value != string.Empty)
                        {
                            switch (name.ToLower().Replace(" ", "_"))
                            {
                                case "artist":
                                    // Inside the row loop, continue skips to the next row, which
                                    // here has the same effect as break: the field is left alone
                                    // for the wrong file type.
                                    if (!isMP3) continue;
                                    Artist = value;
                                    break;
                                case "cd_title":
                                    CD_Title = value;
                                    break;

                                case "genre":
                                    if (!isMP3) continue;
                                    Genre = value;
                                    break;

                                case "library":
                                    // Library, index and category apply to WAV or AIFF files, and
                                    // artist, genre, cue number, BPM and mood to MP3 files, so
                                    // each pair of routes into Artist, Genre and Index is used for
                                    // only one kind of file.
                                    if (!(isWave || isAiff)) continue;
                                    Artist = value;
                                    break;

                                case "description":
                                    Description = value;
                                    break;

                                case "track_title":
                                    Track_Title = value;
                                    break;

                                case "index":
                                    if (!(isWave || isAiff)) continue;
                                    Index = value;
                                    break;

                                case "composer":
                                    Composer = value;
                                    break;

                                case "category":
                                    if (!(isWave || isAiff)) continue;
                                    Genre = value;
                                    break;

                                case "comments":
                                    Comments = value;
                                    break;

                                case "publisher":
                                    Publisher = value;
                                    break;

                                case "cue_number":
                                    if (!isMP3) continue;
                                    Index = value;
                                    break;

                                case "bpm":
                                    if (!isMP3) continue;
                                    BPM = value;
                                    break;

                                case "mood":
                                    if (!isMP3) continue;
                                    Mood = value;
                                    break;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Utils.LogWrite(LogEventType.Error, string.Format("ID3ChunkWriter : Couldn't fill ID3 from details for file {0}: {1}", Path.GetFileName(this.fileName), e.ToString()));
                return false;
            }
            // True means only that no exception was thrown; it does not show that any field
            // changed, and the caller must still call Save.
            return true;
        }
        /// <summary>
        /// Copies the fields named in the shared rename-batch list from a sound record into the
        /// tags without saving; it has no cases for artist, index, cue number, BPM or mood, so
        /// those are never taken from here.
        /// </summary>
        public bool FillFromSound(Sound sound)
        {
            var filename = sound.filename;
            var isWave = Utils.isWaveFile(filename);
            var isAiff = Utils.isAiffFile(filename);
            var isMP3 = Utils.isMP3File(filename);

            foreach (string fld in GeneralDataService.RenameBatchFiledList)
            {
                // A null field value becomes an empty string and is then skipped, so missing
                // values leave the tag untouched.
                string value = sound.GetValue(fld) == null ? "" : sound.GetValue(fld).ToString();
                if (value != string.Empty)
                {
                    switch (fld.ToLower().Replace(" ", "_"))
                    {
                        case "cd_title":
                            CD_Title = value;
                            break;

                        case "genre":
                            if (!isMP3) continue;
                            Genre = value;
                            break;

                        case "library":
                            if (!(isWave || isAiff)) continue;
                            Artist = value;
                            break;

                        case "description":
                            Description = value;
                            break;

                        case "track_title":
                            Track_Title = value;
                            break;

                        case "composer":
                            Composer = value;
                            break;

                        case "category":
                            if (!(isWave || isAiff)) continue;
                            Genre = value;
                            break;

                        case "comments":
                            Comments = value;
                            break;

                        case "publisher":
                            Publisher = value;
                            break;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Finds the view model whose id matches and applies its fields with the same mapping as
        /// FillFromSound; with no match it changes nothing and still returns true.
        /// </summary>
        public bool FillFromResults(long id, List<SoundViewModel> selectedSounds)
        {
            try
            {
                // The loop does not stop at the first match, so if several sounds share the id,
                // each is applied in list order and the last one's values win.
                for (int i = 0; i < selectedSounds.Count; i++)
                {
                    SoundViewModel sound = selectedSounds[i];
                    if (sound.id == id)
                    {
                        var filename = sound.filename;
                        bool isWave = Utils.isWaveFile(filename);
                        bool isAiff = Utils.isAiffFile(filename);
                        bool isMP3 = Utils.isMP3File(filename);

                        foreach (string fld in GeneralDataService.RenameBatchFiledList)
                        {
                            string value = sound.GetValue(fld) == null ? "" : sound.GetValue(fld).ToString();
                            if (value != string.Empty)
                            {
                                switch (fld.ToLower().Replace(" ", "_"))
                                {
                                    case "cd_title":
                                        CD_Title = value;
                                        break;

                                    case "genre":
                                        if (!isMP3) continue;
                                        Genre = value;
                                        break;

                                    case "library":
                                        if (!(isWave || isAiff)) continue;
                                        Artist = value;
                                        break;

                                    case "description":
                                        Description = value;
                                        break;

                                    case "track_title":
                                        Track_Title = value;
                                        break;

                                    case "composer":
                                        Composer = value;
                                        break;

                                    case "category":
                                        if (!(isWave || isAiff)) continue;
                                        Genre = value;
                                        break;

                                    case "comments":
                                        Comments = value;
                                        break;

                                    case "publisher":
                                        Publisher = value;
                                        break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Utils.LogWrite(LogEventType.Error, "ID3ChunkWriter:Couldn't fill ID3 from results for id = " + id.ToString() + ": " + e.ToString());
                return false;
            }

            return true;

        }

        /// <summary>
        /// Applies a string record to the tags and returns whether this call changed any field,
        /// unlike the other Fill methods, which return true on success.
        /// </summary>
        public bool FillFromRecord(Dictionary<string, string> record)
        {
            // This local flag shadows the field: it reports changes made by this call only, while
            // the property setters still set the field that Save checks.
            bool dirty = false;
            try
            {
                // The record must hold a "filename" key; without it the lookup throws and the
                // method logs and returns false.
                string filename = record["filename"];
                var isWave = Utils.isWaveFile(filename);
                var isAiff = Utils.isAiffFile(filename);
                var isMP3 = Utils.isMP3File(filename);

                foreach (string fld in record.Keys)
                {
                    string value = record[fld];
                    // Unlike the other Fill methods, empty values are applied too, so a record
                    // with an empty "description" clears that field.
                    switch (fld.ToLower().Replace(" ", "_"))
                    {
                        case "cd_title":
                            if (CD_Title != value)
                            {
                                CD_Title = value;
                                dirty = true;
                            }
                            break;

                        case "genre":
                            // Each case compares before assigning, so a value equal to the stored
                            // one neither calls the setter nor counts as a change.
                            if (isMP3 && Genre != value)
                            {
                                Genre = value;
                                dirty = true;
                            }
                            break;

                        case "library":
                            if ((isWave || isAiff) && Artist != value)
                            {
                                Artist = value;
                                dirty = true;
                            }
                            break;

                        case "description":
                            if (Description != value)
                            {
                                Description = value;
                                dirty = true;
                            }
                            break;

                        case "track_title":
                            if (Track_Title != value)
                            {
                                Track_Title = value;
                                dirty = true;
                            }
                            break;

                        case "composer":
                            if (Composer != value)
                            {
                                Composer = value;
                                dirty = true;
                            }
                            break;

                        case "category":
                            if ((isWave || isAiff) && Genre != value)
                            {
                                Genre = value;
                                dirty = true;
                            }
                            break;

                        case "comments":
                            if (Comments != value)
                            {
                                Comments = value;
                                dirty = true;
                            }
                            break;

                        case "publisher":
                            if(Publisher != value)
                            {
                                Publisher = value;
                                dirty = true;
                            }
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                Utils.LogWrite(LogEventType.Error, "ID3ChunkWriter:Couldn't fill ID3 from database for id = " + record["id"].ToString() + ": " + e.ToString());
                return false;
            }

            return dirty;
        }

        /// <summary>
        /// Copies cover art from another file into this writer's ID3v2 tag as a new attached
        /// picture frame; the frame stays in memory until Save is called.
        /// </summary>
        public bool FillCoverArtFromSource(string fileSource)
        {
            string fileext = Path.GetExtension(fileSource).ToLower();
            ID3v2 fromid3v2 = null;
            byte[] pictureData = null;
            string imageType = "";

            // WAV, AIFF and MP3 sources are read through their ID3v2 tag, FLAC through its picture
            // blocks, and any other extension returns false.
            if (fileext == ".wav" || fileext == ".aif" || fileext == ".aiff")
            {
                using (var idreader = new ID3RiffWriter())
                {
                    if (!idreader.Open(fileSource))
                        return false;
                    fromid3v2 = idreader.ID3v2;
                }
            }
            else if (fileext == ".mp3")
            {
                var tw = new ID3TagWrapper(fileSource, true);
                if (tw.HasID3V2)
                    fromid3v2 = tw.ID3v2;
            }
            else if (fileext == ".flac")
            {
                using (var flacFile = new FlacLibSharp.FlacFile(fileSource))
                { 
                    var pictures = flacFile.GetAllPictures();

                    // For FLAC the first picture is used whatever its picture type, and a file
                    // with no pictures returns false.
                    if (pictures != null && pictures.Count > 0)
                    {
                        pictureData = pictures[0].Data;
                        imageType = pictures[0].MIMEType;
                    }
                    else
                        return false;
                }
            }
            else
                return false;

            // A non-FLAC source without an ID3v2 tag has no frames to search.
            if (fromid3v2 == null && fileext != ".flac")
                return false;

            if (fileext != ".flac")
            {
                // Only picture frames whose type equals ID3FrameConsts.PictureTypes[3] are taken;
                // the loop does not stop at a match, so the last matching frame wins.
                foreach (var f in fromid3v2.Frames)
                {
                    if (f is AttachedPictureFrame)
                    {
                        try
                        {
                            if ((f as AttachedPictureFrame).PictureType == ID3FrameConsts.PictureTypes[3])
                            {
                                imageType = (f as AttachedPictureFrame).MIME;
                                pictureData = (f as AttachedPictureFrame).PictureData;
                            }
                        }
                        catch
                        {
                            // An exception while reading a picture frame ends the whole copy with
                            // false.
                            return false;
                        }
                    }
                }
            }

            // Returns false when no matching picture was found, so nothing is added to this tag.
            if (pictureData == null)
                return false;

            // The target must have a tag; after a failed construction there is nothing to add the
            // frame to.
            if (id3v2 == null)
                return false;

            string pictureDescription = "Attached picture frame";
            // A new frame is added beside any pictures this tag already holds, so existing frames
            // are not removed or replaced.
            var frame = new AttachedPictureFrame("APIC", pictureDescription, null, 0);
            frame.MIME = imageType;
            frame.PictureType = ID3FrameConsts.PictureTypes[3];
            frame.PictureData = pictureData;
            id3v2.AddFrameToFrames(frame);
            // Marks the tag as changed so the next Save writes it even if no text field changed.
            dirty = true;

            return true;
        }


        /// <summary>
        /// Writes the in-memory tags to the file; returns false when there is no tag, nothing
        /// changed, the type is unsupported or any step throws.
        /// </summary>
        public bool Save()
        {
            try
            {
                if (id3v2 != null)
                {
                    // Every non-MP3 file with an empty description gets its file name stem, as in
                    // setNewValue, and is marked dirty so it is always written.
                    if (fileExt != ".mp3" && Description.Length == 0)
                    {
                        Description = Path.GetFileNameWithoutExtension(fileName);
                        dirty = true;
                    }
                    if (!dirty) return false;
                    DateTime dt = File.GetCreationTime(fileName);
                    if (fileExt == ".wav" || fileExt == ".aif" || fileExt == ".aiff")
                    {
                        using (var idwriter = new ID3RiffWriter())
                        {
                            if (!idwriter.Open(fileName))
                            {
                                Utils.LogWrite(LogEventType.Error, string.Format("ID3ChunkWriter 1 : Cannot open file {0}", Path.GetFileName(fileName)));
                                return false;
                            }
                            // The RIFF flags must be set on the writer after Open and before Write
                            // so they apply to this write.
                            idwriter.isBextWriteable = isBextWriteable;
                            idwriter.isIxmlWriteable = isIxmlWriteable;
                            if (!idwriter.Write(id3v2))
                            {
                                Utils.LogWrite(LogEventType.Error, string.Format("ID3ChunkWriter 1: Cannot write file {0}", Path.GetFileName(fileName)));
                                return false;
                            }
                        }
                    }
                    else if (fileExt == ".mp3")
                    {
                        if (((id3v1 == null) ? id3v2.Save(fileName) : id3v2.Save(fileName, id3v1)) != Result.OK)
                        {
                            Utils.LogWrite(LogEventType.Error, string.Format("ID3ChunkWriter: Cannot write file {0}", Path.GetFileName(fileName)));
                            return false;
                        }
                    }
                    else
                    {
                        // Extensions other than WAV, AIFF and MP3 reach here only if a tag exists,
                        // which for this class needs the chunk constructor with an unsupported
                        // type.
                        Utils.LogWrite(LogEventType.Error, string.Format("ID3ChunkWriter : Not supported file type {0}", Path.GetFileName(fileName)));
                        return false;
                    }
                    // Setting the creation time back last keeps it as it was before the write; if
                    // the write failed the method has already returned.
                    File.SetCreationTime(fileName, dt);
                    return true;
                }
                return false;
            }
            catch
            {
                // This handler logs only the file name, not the exception, unlike the other
                // handlers in this class.
                Utils.LogWrite(LogEventType.Error, string.Format("ID3ChunkWriter :  Couldn't save ID3 to file {0}", Path.GetFileName(this.fileName)));
                return false;
            }
        }

        /// <summary>
        /// Reports whether any attached picture exists, of any picture type; errors are logged and
        /// give false.
        /// </summary>
        public bool HasCoverArt()
        {
            try
            {
                // WAV and AIFF files are checked in the in-memory tag, so a picture added by
                // FillCoverArtFromSource counts before it is saved.
                if (fileExt == ".wav" || fileExt == ".aif" || fileExt == ".aiff")
                {
                    if (id3v2 != null)
                    {
                        foreach (var f in id3v2.Frames)
                        {
                            if (f as AHD.ID3.Frames.AttachedPictureFrame != null)
                            {
                                return true;
                            }
                        }
                    }
                }
                else if (fileExt == ".mp3")
                {
                    // MP3 files are read again from disk here, so only pictures already saved to
                    // the file are found, not frames added in memory.
                    var tw = new AHD.ID3.ID3TagWrapper(fileName, true);
                    if (tw.HasID3V2)
                    {
                        foreach (var f in tw.ID3v2.Frames)
                        {
                            if (f as AHD.ID3.Frames.AttachedPictureFrame != null)
                            {
                                return true;
                            }
                        }
                    }
                }
                else if (fileExt == ".flac")
                {
                    // FLAC files are checked directly on disk even though this class never loads a
                    // tag for them.
                    using (var flacFile = new FlacLibSharp.FlacFile(fileName))
                    {
                        var pictures = flacFile.GetAllPictures();
                        return pictures != null && pictures.Count > 0;
                    }
                }
            }
            catch (Exception e)
            {
                Utils.LogWrite(LogEventType.Error, $"ID3ChunkWriter: Error checking for cover art in file {Path.GetFileName(fileName)}: {e.ToString()}");
            }
            return false;
        }

        /// <summary>
        /// The finalizer only calls Dispose, which does nothing, so no file handle or tag is
        /// released by either.
        /// </summary>
        ~ID3ChunkWriter()
        {
            Dispose();
        }

        /// <summary>
        /// Has no body; the ID3RiffWriter instances this class creates are disposed by their using
        /// blocks where they are made.
        /// </summary>
        public void Dispose()
        {
        }
    }

}
