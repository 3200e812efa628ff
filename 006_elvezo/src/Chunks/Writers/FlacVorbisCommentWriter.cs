/*
 * Reads and rewrites the Vorbis comment metadata block of a FLAC file through FlacLibSharp,
 * keeping pending tag values in a dictionary keyed by FlacVorbisCommentParameterType. A caller
 * first calls Open, which loads the existing tags from the file, or Create, which only records the
 * file name. Both set the open state that the getters, the setters and Write require. The Fill
 * methods then copy values from a DataTable, a Sound entity or a SoundViewModel into the
 * dictionary, translating database column names through the static db2flaccolumns map. Write
 * copies the file to a temporary path, merges the stored tags into its comment block, saves the
 * copy and copies it back over the original.
 */
using elvezo.Database.Domain.Entities;
using elvezo.Helper;
using elvezo.ViewModels;
using elvezo.ViewModels.Documents;
using FlacLibSharp;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Threading;
using System;

namespace elvezo.Chunks.Writers
{
    /// <summary>
    /// Tag values can only be stored while the instance is open, because every Fill method writes
    /// through SetFlacParameter, which checks the open flag. No FlacFile stays open between calls:
    /// Open and Write each create and dispose their own, so the instance holds only names, flags
    /// and strings.
    /// </summary>
    public class FLACVorbisCommentWriter : IDisposable
    {
        private const int READ_SIZE = 65536 * 3; // Block size to be read with buffer
        /// <summary>
        /// Path given to Open or Create, and empty after Clear. Write uses it both as the source of
        /// the temporary copy and as the target that the copy is written back over.
        /// </summary>
        private string fileName;

        /// <summary>
        /// Used as the prefix of several error messages so they name the writer.
        /// </summary>
        private const string className = "FlacWriter";
        /// <summary>
        /// Block read by Open, or null when the file had none. It is exposed through the
        /// VorbisComment property so a caller can pass it back to Write as the block to start from.
        /// </summary>
        private FlacLibSharp.VorbisComment vorbisComment;

        /// <summary>
        /// Set by Open only when the file already had a Vorbis comment block.
        /// </summary>
        private bool exists;
        /// <summary>
        /// Set by a successful Open or Create and cleared by Clear. GetFlacParameter,
        /// SetFlacParameter and Write refuse to work while it is false.
        /// </summary>
        private bool open;
        /// <summary>
        /// Bitwise OR of every parameter type that has been read or set, with the enum values used
        /// as bit flags. For example, setting ALBUM and then TITLE leaves both of their bits on.
        /// </summary>
        private ulong fields;

        /// <summary>
        /// Pending tag values, one per parameter type. A later set for the same type replaces the
        /// earlier value, and Write skips entries whose value is empty.
        /// </summary>
        private Dictionary<FlacVorbisCommentParameterType, string> flacTags = new Dictionary<FlacVorbisCommentParameterType, string>();
        // Mapping from the Sounds table in the database into the FlacVorbisCommentParameterType enum
        private static Dictionary<string, FlacVorbisCommentParameterType> db2flaccolumns = new Dictionary<string, FlacVorbisCommentParameterType>()
        {
            { "cd_title", FlacVorbisCommentParameterType.ALBUM  },
            { "artist", FlacVorbisCommentParameterType.ARTIST},
            { "description", FlacVorbisCommentParameterType.DESCRIPTION},
            { "original_date", FlacVorbisCommentParameterType.DATE},
            { "originator", FlacVorbisCommentParameterType.CONTACT},
            { "comments", FlacVorbisCommentParameterType.COMMENT},
            { "location", FlacVorbisCommentParameterType.LOCATION},
            { "publisher", FlacVorbisCommentParameterType.PUBLISHER},
            { "track_title", FlacVorbisCommentParameterType.TITLE},
            { "composer", FlacVorbisCommentParameterType.COMPOSER},
            { "genre", FlacVorbisCommentParameterType.GENRE},
            { "episode", FlacVorbisCommentParameterType.VERSION},
            { "copyright", FlacVorbisCommentParameterType.COPYRIGHT},
            { "manufacturer", FlacVorbisCommentParameterType.ORGANIZATION},
            { "notes", FlacVorbisCommentParameterType.LICENSE },
            { "unique_id", FlacVorbisCommentParameterType.ISRC },
            { "cue_number", FlacVorbisCommentParameterType.TRACKNUMBER }
        };

        public string FileName
        {
            get
            {
                return fileName;
            }
        }

        /// <summary>
        /// Open fills this with the block it read. Write does not read the property itself, so a
        /// caller who wants to reuse the block passes it as the vc argument.
        /// </summary>
        public VorbisComment VorbisComment { get => vorbisComment; set => vorbisComment = value; }
        public ulong Fields { get => fields; }

        ////////////////////////// Publics

        // CONSTRUCTORS & SERVICES
        public FLACVorbisCommentWriter() : base()
        {
            // Starts from the same empty, not-open state that Clear gives, so Open or Create must
            // be called before any tag can be set.
            Clear();
        }

        /* Sets chunk to non-open and sets all values to initial   
         * \param 
         * \return 
         */
        public void Clear()
        {
            this.fileName = "";
            this.exists = false;
            this.open = false;
            // Dropping the stored tags means a following Open or Create starts without values left
            // over from an earlier file.
            flacTags.Clear();
        }

        /* Closes chunk (closes internal binary reader and initializes all its values)
         * \param 
         * \return
         */
        public void Close()
        {
            // Nothing is held open between calls, so closing only needs to reset the in-memory
            // state.
            Clear();
        }

        /* Checks if given field name is in the list of supported database columns
         * \param fieldName Name of the field in string
         * \return True if field is in the list
         */
        public static bool CheckFieldInList(string fieldName)
        {
            // Verifying name format (lowercase, changing spaces to underscores)
            String checkName = fieldName.ToLower().Replace(" ", "_");
            bool res = false;

            // The accepted names are the same 17 keys as db2flaccolumns, and both methods
            // normalize a name the same way. For example, "Track Title" becomes "track_title" and
            // returns true, and GetFlacParameterType maps that name to a type other than NONE.
            switch (checkName)
            {
                case "cd_title":
                case "comments":
                case "location":
                case "composer":
                case "artist":
                case "description":
                case "track_title":
                case "original_date":
                case "originator":
                case "cue_number":
                case "publisher":
                case "copyright":
                case "unique_id":
                case "genre":
                case "notes":
                case "episode":
                case "manufacturer":
                    res = true; break;
            }
            return res;
        }

        /* Gets Flac Vorbis comment parameter type by its column (from Database) name
         * \param columnName Column name from Database
         * \return Flac Vorbis comment parameter type if it has equivalent among them, FlacVorbisCommentParameterType.NONE otherwise
         */
        public static ulong GetFlacParameterType(string columnName)
        {
            FlacVorbisCommentParameterType res = FlacVorbisCommentParameterType.NONE;
            // Spaces are replaced before lowercasing, which gives the same key as
            // CheckFieldInList. For example, "Cue Number" becomes "cue_number" and maps to
            // TRACKNUMBER.
            String name = columnName.Replace(" ", "_").ToLower();
            // Unknown names return NONE cast to ulong. Callers compare the result against NONE to
            // skip columns that have no FLAC equivalent, and cast it back to the enum otherwise.
            if (!db2flaccolumns.ContainsKey(name))
            {
                return (ulong)res;
            }
            res = db2flaccolumns[name];
            return (ulong)res;
        }

        /* Gets From Vorbis comment parameter value
         * \param type Flac Vorbis comment parameter type for which we need to know its value
         * \return Parameter value, "" if type not found
         */
        public string GetFlacParameter(FlacVorbisCommentParameterType type)
        {
            string res = "";
            // Reading is refused before Open or Create. An error is logged and an empty string is
            // returned, the same result as for a type with no stored value.
            if (!open)
            {
                Utils.LogWrite(LogEventType.Error, "FlacWriter: try to get Flac Vorbis comment field for not opened file", "");
                return res;
            }
            if (flacTags.ContainsKey(type))
            {
                return flacTags[type];
            }
            return "";
        }

        /* Sets Flac Vorbis comment parameter
         * \param type Flac Vorbis comment parameter type
         * \param value Flac Vorbis comment parameter value
         * \return Operation result
         */
        public bool SetFlacParameter(FlacVorbisCommentParameterType type, string value)
        {
            // Setting is refused before Open or Create, so each Fill method fails on its first
            // non-empty value if the writer is not open.
            if (!open)
            {
                Utils.LogWrite(LogEventType.Error, "FlacWriter: try to set iXML field for not opened file", "");
                return false;
            }
            // The bit is recorded even when the value is empty, so fields tells which types were
            // set rather than which ones hold text.
            fields |= (ulong)type;
            // An existing entry is overwritten, so each type keeps only its latest value.
            if (flacTags.ContainsKey(type))
            {
                flacTags[type] = value;
            }
            else
            {
                flacTags.Add(type, value);
            }
            return true;
        }

        // WRITING ROUTINES

        /* Creates Chunk
         * \param fName Flac file name
         * \return Operation Result
         */

        public bool Create(string fName)
        {
            // Create does not read the file, so the dictionary starts empty. When Write is later
            // called without a vc block, it merges only the values set afterwards into the comment
            // block already in the file.
            Clear();
            // Utils.isFlacFile decides which paths are accepted. On rejection the writer stays
            // cleared and not open.
            if (!Utils.isFlacFile(fName))
                return false;
            this.open = true;
            this.fileName = fName;
            return true;
        }

        /* Opens Chunk and reads its contents
         * \param fName Flac file name
         * \return Operation Result
         */
        public bool Open(string fName)
        {
            // Clearing first means a failed Open leaves the writer not open and without a file
            // name, even if it had been opened on another file before.
            Clear();
            if (!Utils.isFlacFile(fName))
            {
                return false;
            }
            try
            {
                // The FlacFile is used only inside this block, so the file is not held after Open
                // returns.
                using (FlacLibSharp.FlacFile rdr = new FlacLibSharp.FlacFile(fName))
                {
                    VorbisComment vorbisComment = rdr.VorbisComment;
                    // The property is assigned before the null check, so it becomes null when the
                    // file has no comment block.
                    this.VorbisComment = vorbisComment;
                    if (vorbisComment != null)
                    {
                        exists = true;
                        // Each comment field is matched by its upper-cased name, so "title" and
                        // "Title" both fill TITLE. Names not listed in the switch are ignored. The
                        // 17 names handled here are the same types that db2flaccolumns maps to.
                        foreach (KeyValuePair<string, FlacLibSharp.VorbisCommentValues> kv in vorbisComment)
                        {
                            // Updates Flac tag values
                            switch (kv.Key.ToUpper())
                            {
                                case "ALBUM":
                                    // Each case stores the field's values as one string through
                                    // ToString and sets the matching bit in fields, just as
                                    // SetFlacParameter would. The same pattern repeats for every
                                    // case below.
                                    if (flacTags.ContainsKey(FlacVorbisCommentParameterType.ALBUM))
                                        flacTags[FlacVorbisCommentParameterType.ALBUM] = kv.Value.ToString();
                                    else
                                        flacTags.Add(FlacVorbisCommentParameterType.ALBUM, kv.Value.ToString());
                                    fields |= (ulong)FlacVorbisCommentParameterType.ALBUM;
                                    break;
                                case "ARTIST":
                                    if (flacTags.ContainsKey(FlacVorbisCommentParameterType.ARTIST))
                                        flacTags[FlacVorbisCommentParameterType.ARTIST] = kv.Value.ToString();
                                    else
                                        flacTags.Add(FlacVorbisCommentParameterType.ARTIST, kv.Value.ToString());
                                    fields |= (ulong)FlacVorbisCommentParameterType.ARTIST;
                                    break;
                                case "COMMENT":
                                    if (flacTags.ContainsKey(FlacVorbisCommentParameterType.COMMENT))
                                        flacTags[FlacVorbisCommentParameterType.COMMENT] = kv.Value.ToString();
                                    else
                                        flacTags.Add(FlacVorbisCommentParameterType.COMMENT, kv.Value.ToString());
                                    fields |= (ulong)FlacVorbisCommentParameterType.COMMENT;
                                    break;
                                case "COMPOSER":
                                    if (flacTags.ContainsKey(FlacVorbisCommentParameterType.COMPOSER))
                                        flacTags[FlacVorbisCommentParameterType.COMPOSER] = kv.Value.ToString();
                                    else
                                        flacTags.Add(FlacVorbisCommentParameterType.COMPOSER, kv.Value.ToString());
                                    fields |= (ulong)FlacVorbisCommentParameterType.COMPOSER;
                                    break;
                                case "CONTACT":
                                    if (flacTags.ContainsKey(FlacVorbisCommentParameterType.CONTACT))
                                        flacTags[FlacVorbisCommentParameterType.CONTACT] = kv.Value.ToString();
                                    else
                                        flacTags.Add(FlacVorbisCommentParameterType.CONTACT, kv.Value.ToString());
                                    fields |= (ulong)FlacVorbisCommentParameterType.CONTACT;
                                    break;
                                case "COPYRIGHT":
                                    if (flacTags.ContainsKey(FlacVorbisCommentParameterType.COPYRIGHT))
                                        flacTags[FlacVorbisCommentParameterType.COPYRIGHT] = kv.Value.ToString();
                                    else
                                        flacTags.Add(FlacVorbisCommentParameterType.COPYRIGHT, kv.Value.ToString());
                                    fields |= (ulong)FlacVorbisCommentParameterType.COPYRIGHT;
                                    break;
                                case "DATE":
                                    if (flacTags.ContainsKey(FlacVorbisCommentParameterType.DATE))
                                        flacTags[FlacVorbisCommentParameterType.DATE] = kv.Value.ToString();
                                    else
                                        flacTags.Add(FlacVorbisCommentParameterType.DATE, kv.Value.ToString());
                                    fields |= (ulong)FlacVorbisCommentParameterType.DATE;
                                    break;
                                case "DESCRIPTION":
                                    if (flacTags.ContainsKey(FlacVorbisCommentParameterType.DESCRIPTION))
                                        flacTags[FlacVorbisCommentParameterType.DESCRIPTION] = kv.Value.ToString();
                                    else
                                        flacTags.Add(FlacVorbisCommentParameterType.DESCRIPTION, kv.Value.ToString());
                                    fields |= (ulong)FlacVorbisCommentParameterType.DESCRIPTION;
                                    break;
                                case "GENRE":
                                    if (flacTags.ContainsKey(FlacVorbisCommentParameterType.GENRE))
                                        flacTags[FlacVorbisCommentParameterType.GENRE] = kv.Value.ToString();
                                    else
                                        flacTags.Add(FlacVorbisCommentParameterType.GENRE, kv.Value.ToString());
                                    fields |= (ulong)FlacVorbisCommentParameterType.GENRE;
                                    break;
                                // ISRC is the type that the unique_id column maps to. Write treats
                                // it specially when IsChanged is true.
                                case "ISRC":
                                    if (flacTags.ContainsKey(FlacVorbisCommentParameterType.ISRC))
                                        flacTags[FlacVorbisCommentParameterType.ISRC] = kv.Value.ToString();
                                    else
                                        flacTags.Add(FlacVorbisCommentParameterType.ISRC, kv.Value.ToString());
                                    fields |= (ulong)FlacVorbisCommentParameterType.ISRC;
                                    break;
                                // LICENSE is the type filled from the notes column when writing
                                // from the database.
                                case "LICENSE":
                                    if (flacTags.ContainsKey(FlacVorbisCommentParameterType.LICENSE))
                                        flacTags[FlacVorbisCommentParameterType.LICENSE] = kv.Value.ToString();
                                    else
                                        flacTags.Add(FlacVorbisCommentParameterType.LICENSE, kv.Value.ToString());
                                    fields |= (ulong)FlacVorbisCommentParameterType.LICENSE;
                                    break;
                                case "LOCATION":
                                    if (flacTags.ContainsKey(FlacVorbisCommentParameterType.LOCATION))
                                        flacTags[FlacVorbisCommentParameterType.LOCATION] = kv.Value.ToString();
                                    else
                                        flacTags.Add(FlacVorbisCommentParameterType.LOCATION, kv.Value.ToString());
                                    fields |= (ulong)FlacVorbisCommentParameterType.LOCATION;
                                    break;
                                // ORGANIZATION is the type filled from the manufacturer column.
                                case "ORGANIZATION":
                                    if (flacTags.ContainsKey(FlacVorbisCommentParameterType.ORGANIZATION))
                                        flacTags[FlacVorbisCommentParameterType.ORGANIZATION] = kv.Value.ToString();
                                    else
                                        flacTags.Add(FlacVorbisCommentParameterType.ORGANIZATION, kv.Value.ToString());
                                    fields |= (ulong)FlacVorbisCommentParameterType.ORGANIZATION;
                                    break;
                                case "PUBLISHER":
                                    if (flacTags.ContainsKey(FlacVorbisCommentParameterType.PUBLISHER))
                                        flacTags[FlacVorbisCommentParameterType.PUBLISHER] = kv.Value.ToString();
                                    else
                                        flacTags.Add(FlacVorbisCommentParameterType.PUBLISHER, kv.Value.ToString());
                                    fields |= (ulong)FlacVorbisCommentParameterType.PUBLISHER;
                                    break;
                                case "TITLE":
                                    if (flacTags.ContainsKey(FlacVorbisCommentParameterType.TITLE))
                                        flacTags[FlacVorbisCommentParameterType.TITLE] = kv.Value.ToString();
                                    else
                                        flacTags.Add(FlacVorbisCommentParameterType.TITLE, kv.Value.ToString());
                                    fields |= (ulong)FlacVorbisCommentParameterType.TITLE;
                                    break;
                                // TRACKNUMBER is the type filled from the cue_number column.
                                case "TRACKNUMBER":
                                    if (flacTags.ContainsKey(FlacVorbisCommentParameterType.TRACKNUMBER))
                                        flacTags[FlacVorbisCommentParameterType.TRACKNUMBER] = kv.Value.ToString();
                                    else
                                        flacTags.Add(FlacVorbisCommentParameterType.TRACKNUMBER, kv.Value.ToString());
                                    fields |= (ulong)FlacVorbisCommentParameterType.TRACKNUMBER;
                                    break;
                                // VERSION is the type filled from the episode column.
                                case "VERSION":
                                    if (flacTags.ContainsKey(FlacVorbisCommentParameterType.VERSION))
                                        flacTags[FlacVorbisCommentParameterType.VERSION] = kv.Value.ToString();
                                    else
                                        flacTags.Add(FlacVorbisCommentParameterType.VERSION, kv.Value.ToString());
                                    fields |= (ulong)FlacVorbisCommentParameterType.VERSION;
                                    break;
                            }
                        }
                    }
                }
            }
            catch
            {
                // Any read failure is caught here. Because Clear ran first, open stays false and
                // fileName stays empty, so later gets, sets and writes are refused.
                Utils.SetMark("FlacWriter: Read Error!", true, false);
                return false;
            }
            // The writer is marked open only after the whole comment block has been read without
            // an exception.
            open = true;
            this.fileName = fName;
            return true;
        }

        /* Fills Vorbis comment list from details table
         * \param detailsTable DataTable from SearchResults form for sound
         * \return Operation result
         */
        public bool FillFromDetails(DataTable detailsTable)
        {
            try
            {
                // Locking the table keeps other code that locks the same DataTable from running
                // while these rows are read.
                lock (detailsTable)
                {

                    foreach (DataRow row in detailsTable.Rows)
                    {
                        // Each row needs Field and Value columns. A missing column throws, and the
                        // catch below returns false.
                        var column = row["Field"].ToString();
                        var value = row["Value"].ToString();
                        // DBNull converts to an empty string, so null cells are skipped along with
                        // empty ones and never replace a value already stored.
                        if (value == string.Empty)
                        {
                            continue;
                        }
                        // Names such as "Track Title" are normalized by GetFlacParameterType. Rows
                        // with no FLAC equivalent come back as NONE and are skipped without error.
                        var colConst = GetFlacParameterType(column); // maps db parameter type to Flac comment type
                        if (colConst != (ulong)FlacVorbisCommentParameterType.NONE)
                        {
                            fields |= colConst;
                            // A false result here means the writer is not open. Rows handled
                            // before this one keep their values, and processing stops at this row.
                            if (!SetFlacParameter((FlacVorbisCommentParameterType)colConst, value))
                            {
                                Utils.ShowMessage(LogEventType.Error, className
                                        + string.Format(": Couldn't set FLAC Vorbis comment parameter {0} for file", column),
                                                        Path.GetFileName(fileName));
                                return false;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.ShowMessage(LogEventType.Error, "FlacWriter: Couldn't fill FLAC from details for file", Path.GetFileName(fileName), ex.ToString());
                return false;
            }
            return true;
        }

        /* Fills Vorbis comment list from sound
         * \param sound Sound
         * \return Operation result
         */
        public bool FillFromSound(Sound sound)
        {
            try
            {
                // The loop walks every mapped column, so each lookup in GetFlacParameterType
                // succeeds and never yields NONE. The 17 columns map to 17 distinct types, so the
                // iteration order does not change the result.
                foreach (string column in db2flaccolumns.Keys)
                {
                    // Null and empty values are skipped, so a column without data leaves in place
                    // any value already stored, for example one read by Open.
                    var value = sound.GetValue(column) == null ? "" : sound.GetValue(column).ToString();
                    if (value == "")
                    {
                        continue;
                    }
                    var flacconst = GetFlacParameterType(column);
                    fields |= flacconst;
                    // This fails only when the writer is not open. Columns handled earlier keep
                    // their values.
                    if (!SetFlacParameter((FlacVorbisCommentParameterType)flacconst, value))
                    {
                        Utils.ShowMessage(LogEventType.Error, className
                                + string.Format(": Couldn't set FLAC Vorbis comment parameter {0} for file", column),
                                                Path.GetFileName(fileName), null);
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.ShowMessage(LogEventType.Error, className, "Couldn't fill FLAC from Sound entity", ex.ToString());
                return false;
            }
            return true;
        }

        /* Fills Vorbis comment list from results
         * \param id Id
         * \param selectedSounds Selected sounds from ResultsViewModel
         * \return Operation result
         */
        public bool FillFromResults(long id, List<SoundViewModel> selectedSounds)
        {
            // found reports whether the id was present in the list. It becomes the return value
            // when no exception or set failure occurs, so an unknown id gives false.
            bool found = false;
            try
            {
                for (int i = 0; i < selectedSounds.Count; i++)
                {
                    SoundViewModel sound = selectedSounds[i];
                    // Only the first sound with a matching id is used, because the break after its
                    // columns ends the search.
                    if (sound.id == id)
                    {
                        found = true;
                        foreach (string column in db2flaccolumns.Keys)
                        {
                            // Null and empty values are skipped just as in FillFromSound, so
                            // existing tags survive columns that have no data.
                            var value = sound.GetValue(column) == null ? "" : sound.GetValue(column).ToString();
                            if (value == "")
                            {
                                continue;
                            }
                            var flacconst = GetFlacParameterType(column);
                            fields |= flacconst;
                            if (!SetFlacParameter((FlacVorbisCommentParameterType)flacconst, value))
                            {
                                Utils.ShowMessage(LogEventType.Error, className
                                        + string.Format(": Couldn't set FLAC Vorbis comment parameter {0} for file", column),
                                                        Path.GetFileName(fileName));
                                return false;
                            }
                        }
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                // A null list or an exception from GetValue ends here and returns false, keeping
                // any values already set.
                Utils.ShowMessage(LogEventType.Error, className, "Couldn't fill Flac from database for id = " + id,
                                        ex.ToString());
                return false;
            }
            return found;
        }

        /* Fills Vorbis comment list from results
         * \param id Id
         * \return Operation result
         */
        public bool FillFromResults(long id)
        {
            try
            {
                // This overload scans the shared ResultsViewModel table instead of a caller's
                // list. There is no break after a match, so every sound with this id is applied in
                // turn, and a later sound's non-empty values replace earlier ones.
                for (int i = 0; i < ResultsViewModel.Instance.SoundTable.Count; i++)
                {
                    SoundViewModel sound = ResultsViewModel.Instance.SoundTable[i];
                    if (sound.id == id)
                    {
                        foreach (string column in db2flaccolumns.Keys)
                        {
                            // Null and empty values are skipped, so each sound only overrides the
                            // columns it actually has.
                            var value = sound.GetValue(column) == null ? "" : sound.GetValue(column).ToString();
                            if (value == "")
                            {
                                continue;
                            }
                            var flacconst = GetFlacParameterType(column);
                            fields |= flacconst;
                            if (!SetFlacParameter((FlacVorbisCommentParameterType)flacconst, value))
                            {
                                Utils.ShowMessage(LogEventType.Error, className
                                        + string.Format(": Couldn't set FLAC Vorbis comment parameter {0} for file", column),
                                                        Path.GetFileName(fileName));
                                return false;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the shared table or from GetValue are reported with the id and
                // turned into false.
                Utils.ShowMessage(LogEventType.Error, className, "Couldn't fill Flac from database for id = " + id,
                                        ex.ToString());
                return false;
            }
            return true;
        }

        /* Writes Flac Vorbis comment into given Flac file
         * \param mdbs Metadata blocks for Flac file (used if we need to rewrite picture, as its byte array can't be fully stored), null otherwise
         * \param IsChanged True if ISRC field need to be removed
         * \return Operation result
         */
        public bool Write(FlacLibSharp.VorbisComment vc, List<FlacLibSharp.MetadataBlock> mdbs, bool IsChanged)
        {
            // Paths that both Utils.isFlacFile and Utils.isTempFile reject are not written at all,
            // and true is returned for them.
            if (!Utils.isFlacFile(fileName) && !Utils.isTempFile(fileName)) // For renamed .*.tmp file we need to know its real purpose
                return true;

            // Writing needs a prior Open or Create. Without either, the error is shown and no copy
            // is made.
            if (!open)
            {
                Utils.ShowMessage(LogEventType.Error, "FlacWriter: try to write FLAC vorbis comments in not opened file", Path.GetFileName(fileName));
                return false;
            }

            try
            {
                // Securely sets writable attribute for file
                FileInfo fileInfo = new FileInfo(fileName);
                // The read-only flag is cleared up front because overwriting the original later
                // fails on a read-only file on Windows. The flag stays cleared even if
                // the write then fails.
                if (fileInfo.IsReadOnly)
                {
                    fileInfo.IsReadOnly = false;
                }
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, className + String.Format(": Couldn't set writable attribute for file {0}\n{1}", Path.GetFileName(fileName), ex.ToString()));
                return false;
            }

            // The temporary path always ends in .flac, whatever extension Utils.GetTempFileName
            // gives it.
            string temp_fileName = Path.ChangeExtension(Utils.GetTempFileName(), ".flac");
            // Index of the comment block removed from the copy, so that the new block can go back
            // into the same slot. A value of -1 means the block is appended.
            int mdbInd = -1;
            // File.Copy without overwrite throws if the temporary path already exists. That ends
            // in the outer catch, which returns false.
            try
            {
                // Copies original to temp file in the temp directory
                File.Copy(fileName, temp_fileName);

                // The using block has to end before the swap, so the FlacFile no longer holds the
                // copy when it is copied back.
                using (FlacLibSharp.FlacFile flacFile = new FlacLibSharp.FlacFile(temp_fileName))
                {
                    // A caller-supplied block, such as the one read by Open, takes priority over
                    // the copy's own block. When there is neither, an empty block is created and
                    // later appended at the end.
                    VorbisComment newVc = (vc != null) ? vc : flacFile.VorbisComment; // Vorbis comment block from the temp file
                    if (newVc == null)
                        newVc = new VorbisComment();
                    else // Removes existing vorbis comment metadata block
                    {
                        // Only the first block whose runtime type name is VorbisComment is
                        // removed. This also happens when vc was passed in, so the passed block
                        // replaces the file's own block rather than sitting beside it.
                        for (int i = 0; i < flacFile.Metadata.Count; i++)
                        {
                            MetadataBlock mdb = flacFile.Metadata[i];
                            if (mdb.GetType().Name.Equals("VorbisComment")) // Remembers its position for later
                            {
                                // The break right after Remove keeps the loop from reading indexes
                                // that the removal has shifted.
                                flacFile.Metadata.Remove(mdb);
                                mdbInd = i;
                                break;
                            }
                        }
                    }

                    // Only stored tags are applied. Fields already in the block that have no
                    // entry, or whose entry is empty, keep their existing text.
                    foreach (FlacVorbisCommentParameterType type in flacTags.Keys)
                    {
                        string value = flacTags[type];
                        if (value == "")
                        {
                            continue;
                        }
                        switch (type)
                        {
                            // Album, Artist, Date, Genre, Title and TrackNumber go through the
                            // block's typed properties. The other types use Replace when the field
                            // already exists and Add when it does not.
                            case FlacVorbisCommentParameterType.ALBUM:
                                newVc.Album.Value = value;
                                break;
                            case FlacVorbisCommentParameterType.ARTIST:
                                newVc.Artist.Value = value;
                                break;
                            case FlacVorbisCommentParameterType.COMMENT:
                                if (newVc.ContainsField("COMMENT"))
                                    newVc.Replace("COMMENT", value);
                                else
                                    newVc.Add("COMMENT", value);
                                break;
                            case FlacVorbisCommentParameterType.COMPOSER:
                                if (newVc.ContainsField("COMPOSER"))
                                    newVc.Replace("COMPOSER", value);
                                else
                                    newVc.Add("COMPOSER", value);
                                break;
                            case FlacVorbisCommentParameterType.CONTACT:
                                if (newVc.ContainsField("CONTACT"))
                                    newVc.Replace("CONTACT", value);
                                else
                                    newVc.Add("CONTACT", value);
                                break;
                            case FlacVorbisCommentParameterType.COPYRIGHT:
                                if (newVc.ContainsField("COPYRIGHT"))
                                    newVc.Replace("COPYRIGHT", value);
                                else
                                    newVc.Add("COPYRIGHT", value);
                                break;
                            case FlacVorbisCommentParameterType.DATE:
                                newVc.Date.Value = value;
                                break;
                            case FlacVorbisCommentParameterType.DESCRIPTION:
                                if (newVc.ContainsField("DESCRIPTION"))
                                    newVc.Replace("DESCRIPTION", value);
                                else
                                    newVc.Add("DESCRIPTION", value);
                                break;
                            case FlacVorbisCommentParameterType.GENRE:
                                newVc.Genre.Value = value;
                                break;
                            case FlacVorbisCommentParameterType.ISRC:
                                {
                                    // This runs after the empty-value check above, so the ISRC
                                    // handling applies only when a non-empty ISRC was stored. In
                                    // that case the old ISRC text is replaced by an empty value.
                                    if (IsChanged) // External audio editor was used
                                    {
                                        value = "";   // Removes control metadata
                                    }
                                    if (newVc.ContainsField("ISRC"))
                                        newVc.Replace("ISRC", value);
                                    else
                                        newVc.Add("ISRC", value);
                                    break;
                                }
                            case FlacVorbisCommentParameterType.LICENSE:
                                if (newVc.ContainsField("LICENSE"))
                                    newVc.Replace("LICENSE", value);
                                else
                                    newVc.Add("LICENSE", value);
                                break;
                            case FlacVorbisCommentParameterType.LOCATION:
                                if (newVc.ContainsField("LOCATION"))
                                    newVc.Replace("LOCATION", value);
                                else
                                    newVc.Add("LOCATION", value);
                                break;
                            case FlacVorbisCommentParameterType.ORGANIZATION:
                                if (newVc.ContainsField("ORGANIZATION"))
                                    newVc.Replace("ORGANIZATION", value);
                                else
                                    newVc.Add("ORGANIZATION", value);
                                break;
                            case FlacVorbisCommentParameterType.PUBLISHER:
                                if (newVc.ContainsField("PUBLISHER"))
                                    newVc.Replace("PUBLISHER", value);
                                else
                                    newVc.Add("PUBLISHER", value);
                                break;
                            case FlacVorbisCommentParameterType.TITLE:
                                newVc.Title.Value = value;
                                break;
                            case FlacVorbisCommentParameterType.TRACKNUMBER:
                                newVc.TrackNumber.Value = value;
                                break;
                            case FlacVorbisCommentParameterType.VERSION:
                                if (newVc.ContainsField("VERSION"))
                                    newVc.Replace("VERSION", value);
                                else
                                    newVc.Add("VERSION", value);
                                break;
                        }
                    }

                    // When vc was given but the copy had no comment block, mdbInd is still -1, so
                    // the block is appended.
                    if (mdbInd == -1) // If original file didn't have such data block, adds it to the end
                        flacFile.Metadata.Add(newVc);
                    else // Adds it to the old position
                        flacFile.Metadata.Insert(mdbInd, newVc);

                    // Adds any existing picture metadata
                    if (mdbs != null)
                    {
                        // At most one block is appended: the first one whose type name contains
                        // "picture" in any letter case. It goes after every block already in the
                        // copy.
                        foreach (MetadataBlock block in mdbs)
                        {
                            if (block.GetType().Name.ToLower().Contains("picture"))
                            {
                                flacFile.Metadata.Add(block);
                                break;
                            }
                        }
                    }

                    // The changes are saved into the temporary copy opened above. The original
                    // file is not touched until the copy-back below.
                    flacFile.Save();
                }

                // Replaces with changed file
                bool replaceSuccess = false;
                // Up to three attempts are made. With a delay of 50 * retry, the first attempt has
                // no delay, the second waits 50 ms and the third waits 100 ms.
                for (int retry = 0; retry < 3 && !replaceSuccess; retry++)
                {
                    // The filter catches an IOException only on the first two attempts. An
                    // IOException on the third attempt, or any other exception type on any
                    // attempt, goes to the outer catch, which logs it and returns false.
                    try
                    {
                        // Adds delay for retry
                        if (retry > 0)
                        {
                            System.Threading.Thread.Sleep(50 * retry);
                        }

                        // The original is overwritten in place and is not deleted first, so it
                        // is still there when the target cannot be opened.
                        File.Copy(temp_fileName, fileName, true);
                        replaceSuccess = true;
                    }
                    catch (IOException) when (retry < 2)
                    {
                        // Retries on IOException
                        continue;
                    }
                }
                if (!replaceSuccess)
                {
                    throw new IOException("Could not replace file - file is locked: " + fileName);
                }
                // Success is reported only after the copy-back. The finally block still runs
                // afterwards and removes the temporary file.
                return true;
            }
            catch (Exception ex)
            {
                // Failures in copying, opening, saving or the last copy-back attempt end here as a
                // logged warning with a false result.
                Utils.LogWrite(LogEventType.Warning, "FlacWriter: Couldn't add FLAC Vorbis comments to file" + Path.GetFileName(fileName) + "\n" + ex.ToString());
                return false;
            }
            finally
            {
                // This removes the temp copy after both success and failure. A failed delete is
                // logged and does not change the
                // return value.
                if (System.IO.File.Exists(temp_fileName))
                {
                    try
                    {
                        System.IO.File.Delete(temp_fileName);
                    }
                    catch (Exception ex)
                    {
                        Utils.LogWrite(LogEventType.Warning, "FlacWriter: Couldn't delete temp. file " + temp_fileName + "\n" + ex.ToString());
                    }
                }
            }
        }

        /* Releases all managed and unmanaged resources used by the FLACVorbisCommentWriter
         * \param
         * \return
         */
        void IDisposable.Dispose()
        {
            // Disposing only resets the in-memory state through Close, because the instance holds
            // no FlacFile or stream.
            this.Close();
        }
    }

}
